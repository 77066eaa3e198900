/*
 * Narrows a per-cell write mask before a range is written, dropping cells whose new value is null
 * or whose target cell already holds a value, as the two flags ask.
 */
using Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.RangeEngine
{
    public sealed partial class RangeWriter
    {
        /// <summary>
        /// overwrite=false leaves cells that already hold a value; clearContentsIfNull=false leaves
        /// cells whose new value is null. Both true keep the mask as given.
        /// </summary>
        private static bool[,] ApplyWriteOptions(Range target, bool[,] writeMask, object[,] newValues, bool overwrite, bool clearContentsIfNull)
        {
            // With both flags on nothing is filtered, and the caller's own array is returned
            // rather than a copy.
            if (overwrite && clearContentsIfNull)
                return writeMask;
            int rows = writeMask.GetLength(0), cols = writeMask.GetLength(1);
            int r0 = newValues.GetLowerBound(0), c0 = newValues.GetLowerBound(1);
            var mask = (bool[,])writeMask.Clone();
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    if (!mask[r, c]) continue;
                    // Mask indices start at zero and newValues at its own lower bound; a position
                    // past the end of newValues counts as null.
                    object value = r + r0 <= newValues.GetUpperBound(0) && c + c0 <= newValues.GetUpperBound(1) ? newValues[r + r0, c + c0] : null;
                    if (!clearContentsIfNull && value == null)
                        mask[r, c] = false;
                    else if (!overwrite && ((Range)target.Cells[r + 1, c + 1]).Value2 != null)
                        mask[r, c] = false;
                }
            return mask;
        }
    }
}
