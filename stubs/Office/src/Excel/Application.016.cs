// Stands in for Microsoft Excel's interop members used by 016 MelraTec: centimetre conversion, PrintCommunication,
// the workbook's structure protection and chart sheets (never created here, so never in Sheets).
namespace Microsoft.Office.Interop.Excel
{
    public partial class Application
    {
        public double CentimetersToPoints(double centimeters) => centimeters * 72.0 / 2.54;

        /// <summary>Page-setup communication with the printer; nothing is printed here, the flag is only kept.</summary>
        public bool PrintCommunication { get; set; } = true;
    }

    public partial class Workbook
    {
        public bool ProtectStructure { get; set; }
    }

    public class Chart
    {
        public string Name { get; set; }
    }
}
