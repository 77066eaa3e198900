// Part of OfficeHost, the stand-in for Microsoft Excel and Excel-DNA's loader (both Windows-only):
// an Excel-DNA add-in (011 ClipWiseUDF with stubs/ExcelDna) is started differently from a VSTO one:
// Excel-DNA registers its [ExcelFunction] methods and calls IExcelAddIn.AutoOpen, and a cell formula
// then calls a registered function. EXTENSION POINT, not done yet: Run() is where AutoOpen, the
// function table and an `eval <cell> =Function(args)` script command (through
// IHostDocument.TryRun) will go.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace OfficeHost.AddIns
{
    internal static class ExcelDnaAddIn
    {
        /// <summary>An assembly with a type implementing ExcelDna.Integration.IExcelAddIn is an Excel-DNA add-in.</summary>
        public static bool IsExcelDna(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            return types.Any(t => t.GetInterfaces().Any(i => i.FullName == "ExcelDna.Integration.IExcelAddIn"));
        }

        public static int Run(Assembly assembly, TextWriter output)
        {
            output.WriteLine("! " + assembly.GetName().Name + " 是 Excel-DNA 加载项: OfficeHost 尚未支持 (AutoOpen 与公式求值待实现)");
            return 2;
        }
    }
}
