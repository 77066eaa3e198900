// Stands in for Microsoft Excel's interop interfaces and enums (Office is a Windows host program that is
// not available here): 014's Controls reach Selection/ActiveCell through _Application, Shapes through
// _Worksheet (SmartTextNumberingUserControl, RFunction.9, SlashTableHeaderCreator), and XlReadingOrder
// (CopyPasteManager). The classes already implement these members.
namespace Microsoft.Office.Interop.Excel
{
    public partial interface _Application
    {
        dynamic Selection { get; }
        Range ActiveCell { get; }
    }

    public partial interface _Worksheet
    {
        Shapes Shapes { get; }
    }

    public enum XlReadingOrder
    {
        xlContext = -5002,
        xlLTR = -5003,
        xlRTL = -5004
    }
}

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>`Range.Characters.Count` without arguments: the characters of the whole cell text (RFunction.6).</summary>
    public partial class RangeCharactersAccessor
    {
        public int Count => new Characters(_r, null, null).Count;
    }
}
