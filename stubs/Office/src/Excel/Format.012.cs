// Stands in for Microsoft Excel's interop members used by 012 EvvoTec: the interior's pattern tint (kept with the cell's
// other interior settings; nothing is drawn).
namespace Microsoft.Office.Interop.Excel
{
    public partial class Interior
    {
        public dynamic PatternTintAndShade { get => Get("PatternTintAndShade"); set => Set("PatternTintAndShade", value); }
    }
}
