/*
 * Produces a row-by-column map of which cells in a range are locked, using as few COM reads as it
 * can. It first reads Locked for the whole range. If that is not a single bool, it halves the rows
 * recursively, and a single mixed row is then halved by columns down to one cell. A block whose
 * Locked reads as one bool is filled in one step, and a single cell that can't be read as false
 * counts as locked.
 */
using Miravik.Common;
using System;
using System.Globalization;
namespace Miravik.Excel.RangeEngine
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// 二分递归检测区域中的锁定单元格：
    /// - 若区域内全为锁定 → 整块标记 locked = true
    /// - 若区域内全为未锁定 → 整块标记 locked = false
    /// - 混合时继续二分，直到 1×1，以块尾递归兜底。
    /// 当前仅作为兼容保留；默认严格模式下不会调用。
    /// </summary>
    public sealed class SamplingLockedProbe : ILockedProbe
    {
        /// <summary>
        /// 保留参数以兼容旧调用，实际采样步长已改为按区域大小动态计算。
        /// </summary>
        /// <param name="step">历史遗留参数。</param>
        public SamplingLockedProbe(int step = 16) { }

        private static Excel.Range GetWorksheetRange(
            Excel.Worksheet worksheet,
            int row,
            int firstColumn,
            int lastColumn)
        {
            // Builds a one-row A1 address such as B3:D3 and returns that range.
            string address = BuildCellAddress(row, firstColumn) + ":" + BuildCellAddress(row, lastColumn);
            return ((Excel._Worksheet)worksheet).get_Range(address);
        }

        private static string BuildCellAddress(int row, int column)
        {
            // Invariant culture keeps the row number as plain ASCII digits inside the address.
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        private static string BuildColumnAddress(int column)
        {
            // Same bijective base-26 conversion as in MergeGuard. For 52, the decrement gives 51,
            // which yields 'Z', then the remaining 1 yields 'A', so "AZ".
            string address = string.Empty;
            while (column > 0)
            {
                column--;
                address = (char)('A' + (column % 26)) + address;
                column /= 26;
            }

            return address;
        }

        /// <summary>
        /// 获取锁定地图。
        /// </summary>
        /// <param name="rng">目标区域。</param>
        /// <returns>布尔二维数组，true 表示锁定。</returns>
        public bool[,] GetLockedMap(Excel.Range rng)
        {
            if (rng == null)
                throw new ArgumentNullException(nameof(rng));

            Excel.Range rows = null;
            Excel.Range cols = null;
            rows = rng.Rows; cols = rng.Columns;

            int rowCount = ExcelRangeMetrics.GetRowCount(rows);
            int colCount = ExcelRangeMetrics.GetColumnCount(cols);
            // New bool arrays are all false, so only locked cells need writing, and a uniformly
            // unlocked range returns the map unchanged.
            var map = new bool[rowCount, colCount];

            bool? uniformLocked = TryReadUniformLocked(rng);
            if (uniformLocked.HasValue)
            {
                if (uniformLocked.Value)
                    for (int i = 0; i < rowCount; i++)
                        for (int j = 0; j < colCount; j++)
                            map[i, j] = true;

                return map;
            }

            var ws = rng.Worksheet;
            int r0 = rng.Row;
            int c0 = rng.Column;
            // The row offset starts at 0 and colBase equals the first column, so map indices are
            // relative to the range's top-left cell.
            FillRowsLocked(ws, r0, c0, rowCount, colCount, map, 0, c0);
            return map;
        }

        private static void FillRowsLocked(
            Excel.Worksheet ws,
            int r0,
            int c0,
            int rows,
            int cols,
            bool[,] map,
            int rowOffset,
            int colBase)
        {
            // An empty block, which the halving can produce, does nothing.
            if (rows <= 0 || cols <= 0) return;

            Excel.Range rect = null;
            try
            {
                rect = GetWorksheetRect(ws, r0, c0, r0 + rows - 1, c0 + cols - 1);
                bool? uniformLocked = TryReadUniformLocked(rect);
                if (uniformLocked.HasValue)
                {
                    if (uniformLocked.Value)
                        for (int i = 0; i < rows; i++)
                            for (int j = 0; j < cols; j++)
                                map[rowOffset + i, j] = true;
                    return;
                }
                if (rows == 1)
                {
                    FillRowLocked(rect, map, rowOffset, colBase);
                    return;
                }

                // Rows split into rows / 2 and the rest. For example, 5 rows become 2 rows at
                // offset 0 and 3 rows at offset 2, so each map row is filled exactly once.
                int half = rows / 2;
                FillRowsLocked(ws, r0, c0, half, cols, map, rowOffset, colBase);
                FillRowsLocked(ws, r0 + half, c0, rows - half, cols, map, rowOffset + half, colBase);
            }
            finally
            {
                // Each block's range is released once its own recursion has finished.
                if (rect != null)
                    RangeEngineCom.ReleaseComObject(rect);
            }
        }

        private static Excel.Range GetWorksheetRect(
            Excel.Worksheet ws,
            int r1,
            int c1,
            int r2,
            int c2)
        {
            string address = BuildCellAddress(r1, c1) + ":" + BuildCellAddress(r2, c2);
            return ((Excel._Worksheet)ws).get_Range(address);
        }

        private static bool? TryReadUniformLocked(Excel.Range rng)
        {
            try
            {
                object locked = rng.Locked;
                // Excel gives a bool only when every cell in the range shares the same Locked
                // value. A mixed block, or a failed read, returns null and the caller subdivides
                // further.
                return locked is bool ? ((bool)locked) : (bool?)null;
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取区域锁定状态失败，按混合状态处理: " + ex.Message);
                return null;
            }
        }

        private static void FillRowLocked(Excel.Range rowRng, bool[,] map, int rowIdx, int colBase)
        {
            int cols = ExcelRangeMetrics.GetColumnCount(rowRng.Columns);
            int c = rowRng.Column;
            // c - colBase turns the row's first sheet column into a map column offset; when called
            // from FillRowsLocked it is always 0.
            FillSegmentLocked(rowRng.Worksheet, rowRng.Row, c, cols, map, rowIdx, c - colBase);
        }

        private static void FillSegmentLocked(
            Excel.Worksheet ws,
            int row,
            int colStart,
            int cols,
            bool[,] map,
            int rowIdx,
            int colOffset)
        {
            if (cols <= 0) return;

            Excel.Range seg = null;
            try
            {
                seg = GetWorksheetRange(ws, row, colStart, colStart + cols - 1);
                bool? uniformLocked = TryReadUniformLocked(seg);
                if (uniformLocked.HasValue)
                {
                    if (uniformLocked.Value)
                        for (int i = 0; i < cols; i++)
                            map[rowIdx, colOffset + i] = true;
                    return;
                }
                if (cols == 1)
                {
                    // 用单格访问确认
                    try
                    {
                        object v = seg.Locked;
                        // Only an explicit false counts as unlocked; true or any non-bool value is
                        // taken as locked.
                        map[rowIdx, colOffset] = !(v is bool && (bool)v == false);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("读取单元格锁定状态失败，按锁定处理: " + ex.Message);
                        map[rowIdx, colOffset] = true;
                    }
                    return;
                }

                // Columns halve the same way as rows. For example, 7 columns become 3 starting at
                // colOffset and 4 starting at colOffset + 3.
                int half = cols / 2;
                FillSegmentLocked(ws, row, colStart, half, map, rowIdx, colOffset);
                FillSegmentLocked(ws, row, colStart + half, cols - half, map, rowIdx, colOffset + half);
            }
            finally
            {
                if (seg != null)
                    RangeEngineCom.ReleaseComObject(seg);
            }
        }
    }
}
