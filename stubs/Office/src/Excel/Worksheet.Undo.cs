// Stands in for Microsoft Excel's interop Worksheet (Office is a Windows host program that is not available
// here): the standard row height and column width, which UnDoManager (018) uses to reset rows and columns
// when it restores a whole worksheet.
namespace Microsoft.Office.Interop.Excel
{
    public partial class Worksheet
    {
        public double StandardHeight => DefaultRowHeight;

        public double StandardWidth { get; set; } = DefaultColumnWidth;
    }
}
