// Stands in for Microsoft Excel's interop members used by 012 EvvoTec: the interior's pattern tint (kept with the cell's
// other interior settings; nothing is drawn); a number format given as an array of the range's shape, one format a cell
// (the chainage formatter writes an area's formats back in one assignment).
namespace Microsoft.Office.Interop.Excel
{
    public partial class Range
    {
        private void SetNumberFormats(object value)
        {
            if (!(value is object[,] formats))
            {
                SetProp("NumberFormat", value);
                return;
            }
            int rows = formats.GetLength(0), columns = formats.GetLength(1);
            foreach (XlRect a in _areas)
                for (int r = 0; r < rows && a.R1 + r <= a.R2; r++)
                    for (int c = 0; c < columns && a.C1 + c <= a.C2; c++)
                        _ws.GetOrCreateCell(a.R1 + r, a.C1 + c).Props["NumberFormat"] =
                            StubCell.NormalizeProp("NumberFormat", formats[formats.GetLowerBound(0) + r, formats.GetLowerBound(1) + c]);
            MarkDirty();
        }
    }

    public partial class Interior
    {
        public dynamic PatternTintAndShade { get => Get("PatternTintAndShade"); set => Set("PatternTintAndShade", value); }
    }
}
