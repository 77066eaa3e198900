// Stands in for Excel-DNA's registration attributes (ExcelDna.Integration, not served here):
// the host reads them to list a method under its Name and Category.
using System;

namespace ExcelDna.Integration
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Name;
        public string Description;
        public string Category;
        public string HelpTopic;
        public bool IsVolatile;
        public bool IsThreadSafe;
        public bool IsExceptionSafe;
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ExcelArgumentAttribute : Attribute
    {
        public string Name;
        public string Description;
        public bool AllowReference;
    }

    /// <summary>Excel-DNA calls AutoOpen after registering the functions and AutoClose when unloading.</summary>
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }
}
