/*
 * Reads values, formulas and number formats from an Excel range into zero-based arrays sized by
 * the range's row and column counts. It also slices such arrays by absolute rectangles and turns
 * formula results into boolean masks. Ensure2D is the common step: it copies a COM array whatever
 * its lower bounds, pads or truncates it to the target size, and repeats a scalar to every cell.
 * EvaluateMask puts the range address into a formula and evaluates it on the constructor's
 * worksheet. On failure it recomputes only ISNUMBER in managed code.
 */
using System;
using Miravik.Common;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.RangeEngine
{

    public sealed class RangeReader
    {
        private readonly Microsoft.Office.Interop.Excel.Worksheet _ws;

        public RangeReader(Microsoft.Office.Interop.Excel.Worksheet ws)
        {
            _ws = ws ?? throw new ArgumentNullException(nameof(ws));
        }

        private static (int rows, int cols) GetRangeDimensions(Microsoft.Office.Interop.Excel.Range range)
        {
            // A null range gives a 0x0 size.
            var rows = range?.Rows;
            var cols = range?.Columns;
            return (rows == null ? 0 : ExcelRangeMetrics.GetRowCount(rows),
                cols == null ? 0 : ExcelRangeMetrics.GetColumnCount(cols));
        }

        public object[,] ReadValues(Microsoft.Office.Interop.Excel.Range rng)
        {
            // Value2 of a single cell is a scalar, which Ensure2D repeats into a 1x1 array.
            object v = rng.Value2;
            var dimensions = GetRangeDimensions(rng);
            return Ensure2D(v, dimensions.rows, dimensions.cols);
        }
        /// <summary>
        /// full[0,0] is the cell at (baseRow, baseCol), and cells of rcAbs outside full stay null.
        /// Example: base (5,2) with rcAbs starting at row 6, column 2 copies from full[1,0] onward.
        /// </summary>
        public static object[,] SliceFromCached(object[,] full, int baseRow, int baseCol, Rect rcAbs)
        {
            if (full == null) throw new ArgumentNullException(nameof(full));
            int fr = full.GetLength(0), fc = full.GetLength(1);

            int r0 = rcAbs.R1 - baseRow;
            int c0 = rcAbs.C1 - baseCol;
            int rows = rcAbs.Rows;
            int cols = rcAbs.Cols;

            var piece = new object[rows, cols];
            for (int r = 0; r < rows; r++)
            {
                int fr_i = r0 + r;
                if (fr_i < 0 || fr_i >= fr) continue;
                for (int c = 0; c < cols; c++)
                {
                    int fc_i = c0 + c;
                    if (fc_i < 0 || fc_i >= fc) continue;
                    piece[r, c] = full[fr_i, fc_i];
                }
            }
            return piece;
        }


        public object[,] ReadFormulas(Microsoft.Office.Interop.Excel.Range rng)
        {
            object v = rng.Formula;
            var dimensions = GetRangeDimensions(rng);
            return Ensure2D(v, dimensions.rows, dimensions.cols);
        }

        public object[,] ReadNumberFormats(Microsoft.Office.Interop.Excel.Range rng)
        {
            // When the range reports one value instead of an array, that value is repeated to
            // every cell.
            object v = rng.NumberFormat;
            var dimensions = GetRangeDimensions(rng);
            return Ensure2D(v, dimensions.rows, dimensions.cols);
        }

        public object[,] Ensure2D(object source, int rows, int cols)
        {
            if (source is object[,] arr)
            {
                int lb0 = arr.GetLowerBound(0);
                int lb1 = arr.GetLowerBound(1);
                int srcRows = arr.GetLength(0);
                int srcCols = arr.GetLength(1);
                var normalizedRows = Math.Max(0, rows);
                var normalizedCols = Math.Max(0, cols);
                var normalized = new object[normalizedRows, normalizedCols];
                var copyRows = Math.Min(srcRows, normalizedRows);
                var copyCols = Math.Min(srcCols, normalizedCols);
                // A size mismatch is only logged; extra source cells are dropped and missing ones
                // stay null. Example: a 1-based 3x2 array for a 2x2 target copies arr[1..2,1..2].
                if (srcRows != normalizedRows || srcCols != normalizedCols)
                {
                    LogHelper.Info(string.Format(
                        "RangeReader 读取数组尺寸与目标区域不一致，已按目标区域归一化: 数组={0}x{1}，区域={2}x{3}",
                        srcRows, srcCols, normalizedRows, normalizedCols));
                }

                for (int r = 0; r < copyRows; r++)
                    for (int c = 0; c < copyCols; c++)
                        normalized[r, c] = arr[lb0 + r, lb1 + c];
                return normalized;
            }

            var singleValueArray = new object[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    singleValueArray[r, c] = source;
            return singleValueArray;
        }


        public bool[,] EvaluateMask(Microsoft.Office.Interop.Excel.Range rng, string formulaOverRange)
        {
            string addr = RangeEngineCom.GetSafeRangeAddress(rng, true, false, "");
            // An empty or blank address gives an all-false mask sized to the range.
            if (string.IsNullOrWhiteSpace(addr))
            {
                var dimensions = GetRangeDimensions(rng);
                return new bool[dimensions.rows, dimensions.cols];
            }
            // formulaOverRange must be non-null because Replace runs before the try; every {0}
            // becomes the address.
            string f = formulaOverRange.Replace("{0}", addr);
            try
            {
                return ToBoolMask(ExcelUtil.EvaluateArray(_ws, f));
            }
            catch (Exception ex)
            {
                LogHelper.Info("Evaluate 计算区域掩码失败，尝试WPS兼容托管侧回退: " + ex.Message);
                // Only the exact ISNUMBER template, trimmed and compared case-insensitively, gets
                // a managed recomputation; any other failing formula yields an all-false mask.
                if (formulaOverRange != null
                    && formulaOverRange.Trim().Equals("=ISNUMBER({0})", StringComparison.OrdinalIgnoreCase))
                {
                    return MaskComposer.FromPredicate(ReadValues(rng), IsNumericValue);
                }

                var dimensions = GetRangeDimensions(rng);
                return new bool[dimensions.rows, dimensions.cols];
            }
        }

        /// <summary>
        /// Any boxed CLR numeric type counts; text, even numeric text, does not, as with ISNUMBER.
        /// </summary>
        private static bool IsNumericValue(object value)
        {
            if (value == null) return false;
            return value is byte || value is sbyte ||
                   value is short || value is ushort ||
                   value is int || value is uint ||
                   value is long || value is ulong ||
                   value is float || value is double || value is decimal;
        }


        /// <summary>
        /// Reads through the array's lower bounds so 1-based COM arrays work, and returns a
        /// zero-based mask. Example: true, 0.0, null, "x" and 2.5 map to true, false, false, true
        /// and true.
        /// </summary>
        public static bool[,] ToBoolMask(object[,] arr)
        {
            int lb0 = arr.GetLowerBound(0);
            int lb1 = arr.GetLowerBound(1);
            int rows = arr.GetLength(0);
            int cols = arr.GetLength(1);

            var mask = new bool[rows, cols];

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    object v = arr[lb0 + r, lb1 + c];

                    if (v == null) mask[r, c] = false;
                    else if (v is bool b) mask[r, c] = b;
                    else if (v is double d) mask[r, c] = Math.Abs(d) > double.Epsilon;
                    else mask[r, c] = true; // 文本/错误：兜底
                }
            }

            return mask;
        }

    }
}
