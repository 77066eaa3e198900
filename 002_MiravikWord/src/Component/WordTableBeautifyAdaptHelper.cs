/*
 * Splits a Word table into header rows and data rows using cell text, cell heights and a cache of
 * cell objects, and parses loosely formatted numbers. The cache builders read every cell once
 * through the table range's Cells collection and key the results by row and column index. The row
 * tests can then answer from these dictionaries instead of fresh COM calls. A cell map passed to
 * the header-end methods holds live COM cells, so its creator must hand it to WordReleaseCellMap
 * when done. The text cache holds only strings and needs no release.
 */
using System;
using System.Collections.Generic;
using Miravik.Common;

namespace Miravik.Word.Component
{
    /// <summary>
    /// All row and column indices are 1-based, as in Word's object model, and every range is
    /// inclusive at both ends.
    /// </summary>
    internal static class WordTableBeautifyAdaptHelper
    {
        /// <summary>
        /// Scans rows top to bottom and each row left to right, returning the first row with any
        /// non-whitespace cell; a table that is entirely empty within the range yields 1 rather
        /// than 0.
        /// </summary>
        internal static int WordFindFirstNonEmptyRow(Microsoft.Office.Interop.Word.Table table, int colStart, int colEnd, int rowMax, Dictionary<(int row, int col), string> textCache = null)
        {
            for (int r = 1; r <= rowMax; r++)
            {
                for (int c = colStart; c <= colEnd; c++)
                {
                    string t = WordReadCellTextQuick(table, r, c, textCache);
                    if (!string.IsNullOrWhiteSpace(t))
                        return r;
                }
            }
            return 1;
        }
        internal static int WordEstimateHeaderEndByMergedCellHeight(Microsoft.Office.Interop.Word.Table table, int firstRow, int colStart, int colEnd, int rowMax, Dictionary<(int row, int col), Microsoft.Office.Interop.Word.Cell> cellMap = null)
        {
            // The header always spans at least the first row, even when no cell suggests a taller
            // span.
            int mergeEnd = firstRow;
            float baseH = WordGetRowHeightSafe(table, firstRow);
            // A row height below one point gets the same 18-point fallback that
            // WordGetRowHeightSafe uses when reading fails.
            if (baseH < 1f) baseH = 18f;

            // Without a cell map GetCellsInRow yields nothing, so the result is then just
            // firstRow.
            foreach (var cell in GetCellsInRow(cellMap, firstRow, colStart, colEnd))
            {
                try
                {
                    // Treats a cell taller than the first row as covering several rows; with a
                    // base height of 20 and a cell height of 55, ceil(2.75) gives a span of 3, so
                    // mergeEnd becomes firstRow + 2.
                    int estimatedRowSpan = (int)Math.Ceiling((float)cell.Height / baseH);
                    if (estimatedRowSpan < 1) estimatedRowSpan = 1;
                    // Clamps the span so it cannot run past rowMax; for example, with firstRow 4
                    // and rowMax 5 at most 2 rows are counted.
                    estimatedRowSpan = Math.Min(estimatedRowSpan, rowMax - firstRow + 1);
                    mergeEnd = Math.Max(mergeEnd, firstRow + estimatedRowSpan - 1);
                }
                catch { }
            }
            return Math.Min(mergeEnd, rowMax);
        }
        internal static float WordGetRowHeightSafe(Microsoft.Office.Interop.Word.Table table, int row)
        {
            // Any COM failure reading the row height becomes 18 points, so callers always get a
            // usable divisor.
            try { return (float)table.Rows[row].Height; } catch { return 18f; }
        }
        internal static int WordDetectHeaderEndByMerge(Microsoft.Office.Interop.Word.Table table, int firstRow, int colStart, int colEnd, int rowMax, int maxRows = 10, Dictionary<(int row, int col), Microsoft.Office.Interop.Word.Cell> cellMap = null)
        {
            int headerEnd = firstRow;
            // The loop stops at rowMax - 1, so it never claims the last row. It checks at most
            // maxRows rows; with firstRow 1, maxRows 10 and rowMax 5 it tests rows 1 to 4.
            for (int r = firstRow; r <= Math.Min(rowMax - 1, firstRow + maxRows - 1); r++)
            {
                // Stops at the first row with no tall cell. If firstRow itself has none, the
                // result stays firstRow, so the header is never empty.
                if (!WordRowHasMerge(table, r, colStart, colEnd, cellMap)) break;
                headerEnd = r;
            }
            return headerEnd;
        }
        internal static bool WordRowHasMerge(Microsoft.Office.Interop.Word.Table table, int row, int colStart, int colEnd, Dictionary<(int row, int col), Microsoft.Office.Interop.Word.Cell> cellMap = null)
        {
            // Measures every cell against this row's own height rather than against the first
            // header row.
            float baseH = WordGetRowHeightSafe(table, row);
            if (baseH < 1f) baseH = 18f;
            for (int c = colStart; c <= colEnd; c++)
            {
                Microsoft.Office.Interop.Word.Cell cell;
                if (cellMap != null)
                {
                    if (!cellMap.TryGetValue((row, c), out cell))
                        return true; // 防御性降级：缺少映射时按可能存在合并单元格处理
                }
                else
                {
                    try { cell = table.Cell(row, c); }
                    catch { return true; } // 防御性降级：读取单元格失败按可能存在合并单元格处理
                }

                try
                {
                    // A cell more than 1.3 times the row height counts as merged; with a row
                    // height of 20 the threshold is 26, so a cell 30 high qualifies.
                    if ((float)cell.Height > baseH * 1.3f) return true;
                }
                catch { }
            }
            return false;
        }
        internal static int WordExtendHeaderEndByNonNumericRows(Microsoft.Office.Interop.Word.Table table, int firstRow, int mergeEnd, int colStart, int colEnd, int rowMax, int maxExtraNonMergeRows, Dictionary<(int row, int col), string> textCache = null)
        {
            // Clamps mergeEnd into the range from firstRow to rowMax before extending it.
            int headerEnd = Math.Max(firstRow, Math.Min(mergeEnd, rowMax));
            // With mergeEnd 2, maxExtraNonMergeRows 3 and rowMax 10, only rows 3 to 5 are
            // examined.
            int maxProbe = Math.Min(rowMax, headerEnd + maxExtraNonMergeRows);//控制探测范围，避免过度扩展
            for (int r = headerEnd + 1; r <= maxProbe; r++)
            {
                // An empty row or a mostly numeric row ends the header. These look like a
                // separator or the start of data rather than more header text.
                if (WordRowIsAllEmpty(table, r, colStart, colEnd, textCache))
                    break;
                if (WordRowIsPredominantlyNumeric(table, r, colStart, colEnd, textCache))
                    break;
                headerEnd = r;
            }
            return Math.Min(headerEnd, rowMax);
        }

        internal static bool WordRowIsAllEmpty(Microsoft.Office.Interop.Word.Table table, int row, int colStart, int colEnd, Dictionary<(int row, int col), string> textCache = null)
        {
            for (int c = colStart; c <= colEnd; c++)
            {
                string t = WordReadCellTextQuick(table, row, c, textCache);
                if (!string.IsNullOrWhiteSpace(t)) return false;
            }
            return true;
        }

        internal static bool WordRowIsPredominantlyNumeric(Microsoft.Office.Interop.Word.Table table, int row, int colStart, int colEnd, Dictionary<(int row, int col), string> textCache = null)
        {
            // Only non-blank cells count toward the ratio, so blank cells neither help nor hurt.
            int nonEmpty = 0, numericLike = 0;
            for (int c = colStart; c <= colEnd; c++)
            {
                string t = WordReadCellTextQuick(table, row, c, textCache);
                if (string.IsNullOrWhiteSpace(t)) continue;
                nonEmpty++;
                if (WordTryParseLooseNumber(t, out _)) numericLike++;
            }
            // A row with no text at all is not called numeric, so callers must test emptiness
            // separately.
            if (nonEmpty == 0) return false;
            // Uses integer arithmetic for the half-way test; 2 numeric cells out of 4 non-empty
            // give 4 >= 4, so the row counts as numeric.
            return (numericLike * 2 >= nonEmpty); // >=50%
        }

        internal static string WordReadCellTextQuick(
            Microsoft.Office.Interop.Word.Table table,
            int row,
            int col,
            Dictionary<(int row, int col), string> textCache = null)
        {
            // When a cache is given it is the only source, and a missing key reads as empty. Cells
            // absent from the Cells enumeration therefore look blank instead of being fetched.
            if (textCache != null)
            {
                if (!textCache.TryGetValue((row, col), out var cachedText))
                    return string.Empty;
                return cachedText ?? string.Empty;
            }

            try
            {
                Microsoft.Office.Interop.Word.Cell cell = null;
                Microsoft.Office.Interop.Word.Range rg = null;
                try
                {
                    cell = table.Cell(row, col);
                    rg = cell.Range;
                    string s = rg.Text;
                    if (string.IsNullOrEmpty(s)) return string.Empty;
                    // 去末尾分段符/换行
                    return s.TrimEnd('\r', '\n', '\a').Trim();
                }
                finally
                {
                    // Releases the range and the cell in the finally block, so no COM references
                    // are left behind on the success path or the failure path.
                    try { if (rg != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(rg); } catch { }
                    try { if (cell != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(cell); } catch { }
                }
            }
            catch
            {
                // Any failure, such as a coordinate that does not address a cell, reads as empty
                // text.
                return string.Empty;
            }
        }

        internal static Dictionary<(int row, int col), string> WordCreateCellTextCache(Microsoft.Office.Interop.Word.Table table)
        {
            var cache = new Dictionary<(int row, int col), string>();
            if (table == null) return cache;

            Microsoft.Office.Interop.Word.Range tableRange = null;
            Microsoft.Office.Interop.Word.Cells cells = null;
            try
            {
                tableRange = table.Range;
                cells = tableRange.Cells;
                int count = cells.Count;
                // Walks the Cells collection of the table range instead of row by column, so each
                // present cell is visited once and keyed by its own RowIndex and ColumnIndex.
                for (int i = 1; i <= count; i++)
                {
                    Microsoft.Office.Interop.Word.Cell cell = null;
                    Microsoft.Office.Interop.Word.Range cellRange = null;
                    try
                    {
                        cell = cells[i];
                        cellRange = cell.Range;
                        // Applies the same trimming as WordReadCellTextQuick, so cached and
                        // uncached reads give identical strings.
                        cache[(cell.RowIndex, cell.ColumnIndex)] = (cellRange.Text ?? string.Empty).TrimEnd('\r', '\n', '\a').Trim();
                    }
                    catch (Exception ex)
                    {
                        // A cell that fails to read is logged and left out of the cache, and
                        // lookups then treat it as empty.
                        LogHelper.Warn("读取表格美化文本缓存失败，已跳过单元格: " + ex.Message);
                    }
                    finally
                    {
                        try { if (cellRange != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(cellRange); } catch { }
                        try { if (cell != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(cell); } catch { }
                    }
                }
            }
            finally
            {
                try { if (cells != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(cells); } catch { }
                try { if (tableRange != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(tableRange); } catch { }
            }

            return cache;
        }

        internal static Dictionary<(int row, int col), Microsoft.Office.Interop.Word.Cell> WordCreateCellMap(Microsoft.Office.Interop.Word.Table table)
        {
            var cellMap = new Dictionary<(int row, int col), Microsoft.Office.Interop.Word.Cell>();
            if (table == null) return cellMap;

            Microsoft.Office.Interop.Word.Range tableRange = null;
            Microsoft.Office.Interop.Word.Cells cells = null;
            try
            {
                tableRange = table.Range;
                cells = tableRange.Cells;
                int count = cells.Count;
                for (int i = 1; i <= count; i++)
                {
                    Microsoft.Office.Interop.Word.Cell cell = null;
                    // The keep flag transfers ownership of a stored cell to the map. Only cells
                    // that never made it in are released here.
                    bool keep = false;
                    try
                    {
                        cell = cells[i];
                        cellMap[(cell.RowIndex, cell.ColumnIndex)] = cell;
                        keep = true;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn("读取表格美化单元格坐标失败，已跳过单元格: " + ex.Message);
                    }
                    finally
                    {
                        if (!keep)
                        {
                            try { if (cell != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(cell); } catch { }
                        }
                    }
                }
            }
            finally
            {
                try { if (cells != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(cells); } catch { }
                try { if (tableRange != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(tableRange); } catch { }
            }

            return cellMap;
        }

        internal static void WordReleaseCellMap(Dictionary<(int row, int col), Microsoft.Office.Interop.Word.Cell> cellMap)
        {
            if (cellMap == null) return;
            // Releases every stored COM cell and clears the map, so the map must not be used for
            // lookups afterwards.
            foreach (var cell in cellMap.Values)
            {
                if (cell != null)
                {
                    try { System.Runtime.InteropServices.Marshal.ReleaseComObject(cell); } catch { }
                }
            }
            cellMap.Clear();
        }

        private static IEnumerable<Microsoft.Office.Interop.Word.Cell> GetCellsInRow(
            Dictionary<(int row, int col), Microsoft.Office.Interop.Word.Cell> cellMap,
            int row,
            int colStart,
            int colEnd)
        {
            // A null map yields an empty sequence, and columns missing from the map are silently
            // skipped.
            if (cellMap == null) yield break;
            for (int col = colStart; col <= colEnd; col++)
            {
                if (cellMap.TryGetValue((row, col), out var cell))
                    yield return cell;
            }
        }

        internal static bool WordTryParseLooseNumber(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Removes both no-break and ordinary spaces, so "1 234.5" becomes "1234.5" before
            // parsing.
            var t = s.Trim().Replace("\u00A0", " ").Replace(" ", "");
            if (t.Length == 0) return false;
            // Strips one leading currency symbol among the three checked, so "$ 12" parses as 12.
            // Digit parsing itself is left to TableTools.TryParseTableDecimal.
            if (t[0] == '\u00A5' || t[0] == '$' || t[0] == '€') t = t.Substring(1).Trim();
            if (TableTools.TryParseTableDecimal(t, out var m))
            {
                value = (double)m;
                return true;
            }
            return false;
        }
    }
}
