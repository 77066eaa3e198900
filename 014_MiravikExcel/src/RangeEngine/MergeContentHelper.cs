/*
 * Merges, splits and regroups the contents of Excel cells in a selected block, working only on one
 * contiguous visible area that passes size limits. Each public entry point first narrows its
 * input. GetContinuousRange does this by intersecting whole-row or whole-column selections with
 * the used range, and the other entry points use GetSupportedVisibleRange. Any refusal shows an
 * information box and returns null or returns early. Cell values are then read into a zero-based
 * object array, joined or split in memory with the separator helpers, and written back. Merges are
 * applied block by block through A1 addresses built by BuildTextMergeCellAddress, and the main
 * working ranges are released in finally blocks unless they are handed back to the caller.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Miravik.Excel.RangeEngine
{
    public static class MergeContentHelper
    {
        /// <summary>
        /// Cell limit used by MergeContent, UnmergeContent and GetContinuousRange. Because
        /// UnmergeContent keeps rows times columns within this bound, its cast of the dimensions to
        /// int cannot overflow.
        /// </summary>
        private const long MaxMergeContentCells = 100000;
        /// <summary>
        /// Lower cell limit used by MergeSameCells and MergeSameCellsByCondition, which issue one
        /// Merge call per run of equal values.
        /// </summary>
        private const long MaxMergeSameCells = 50000;
        /// <summary>
        /// Row and column caps are checked on top of the cell cap, so a 1 x 50000 strip passes the
        /// cell test but fails the column test.
        /// </summary>
        private const long MaxMergeContentRows = 10000;
        private const long MaxMergeContentColumns = 1000;
        private const int MaxContinuousRangeAreas = 1000;

        /// <summary>
        /// 获取当前选区中可安全处理的可见区域。
        /// </summary>
        /// <param name="inputRange">用户选择的工作表区域。</param>
        /// <param name="operationName">操作名称，用于提示。</param>
        /// <param name="maxCells">允许处理的最大单元格数。</param>
        /// <returns>可见区域；无法处理时返回 <c>null</c>。</returns>
        private static Microsoft.Office.Interop.Excel.Range GetSupportedVisibleRange(Microsoft.Office.Interop.Excel.Range inputRange, string operationName, long maxCells = MaxMergeContentCells)
        {
            // The same maxCells limit is passed to the visible-cell lookup. A null result means
            // that lookup already refused the range, so this method returns without a message of
            // its own.
            var potentialRange = ExcelUtil.TryVisible(inputRange, maxCells);
            if (potentialRange == null)
            {
                return null;
            }

            // Set to true only on the success path. The finally block releases potentialRange only
            // while this is false, so ownership of the returned range passes to the caller.
            var shouldReleaseRange = false;
            Microsoft.Office.Interop.Excel.Areas areas = null;
            try
            {
                areas = potentialRange.Areas;
                // Callers write rectangular arrays and build block addresses from Row and Column,
                // so a visible range split into several areas, for example by hidden filter rows,
                // is rejected.
                if (areas == null || areas.Count != 1)
                {
                    MessageBox.Show(operationName + @"暂不支持不连续可见区域，请先取消筛选或选择连续区域。", @"提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return null;
                }

                // The cell count of the single visible area is checked again against maxCells
                // before it is handed out.
                if (RangeMetrics.GetRangeCellCount(potentialRange) <= maxCells)
                {
                    shouldReleaseRange = true;
                    return potentialRange;
                }

                MessageBox.Show($@"{operationName}区域过大，请缩小到 {maxCells} 个单元格以内后再执行。", @"提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            catch (Exception ex)
            {
                // Any COM failure while reading Areas or counting cells is logged, shown to the
                // user as a size problem, and turned into a null return.
                LogHelper.Info($"RangeEngineer {operationName}统计区域失败，已跳过: {ex.Message}");
                MessageBox.Show($@"无法统计{operationName}区域大小，请缩小选区后重试。", @"提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            finally
            {
                // Runs on every exit path: the early returns, the size refusal and the exception
                // path all release the range, while the successful return keeps it alive.
                if (!shouldReleaseRange)
                {
                    RangeEngineer.ReleaseComObject(potentialRange);
                }
            }
        }

        /// <summary>
        /// Returns the row and column counts of a range through ExcelRangeMetrics with no upper
        /// limit. A null range or a null Rows/Columns collection yields 0 for that dimension
        /// instead of throwing.
        /// </summary>
        private static (long rowCount, long columnCount) GetRangeDimensions(Microsoft.Office.Interop.Excel.Range range)
        {
            Microsoft.Office.Interop.Excel.Range rows = null;
            Microsoft.Office.Interop.Excel.Range columns = null;
            rows = range?.Rows;
            columns = range?.Columns;
            return (
                rows == null ? 0 : ExcelRangeMetrics.GetDimensionCount(rows, @"行数", long.MaxValue),
                columns == null ? 0 : ExcelRangeMetrics.GetDimensionCount(columns, @"列数", long.MaxValue));
        }

        /// <summary>
        /// 获取当前选择的连续区域，并在需要时与已用区域求交。
        /// </summary>
        /// <param name="app">Excel 应用对象。</param>
        /// <returns>连续区域；无法处理时返回 <c>null</c>。</returns>
        public static Microsoft.Office.Interop.Excel.Range GetContinuousRange(Microsoft.Office.Interop.Excel.Application app)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));

            Microsoft.Office.Interop.Excel.Range selection = null;
            Microsoft.Office.Interop.Excel.Range used = null;
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            Microsoft.Office.Interop.Excel.Range rows = null;
            var usedRangeCreated = false;

            try
            {
                // Selection can be something other than a Range, such as a shape or chart, in
                // which case the as cast yields null and the user is told nothing usable is
                // selected.
                selection = app.Selection as Microsoft.Office.Interop.Excel.Range;
                if (selection == null)
                {
                    MessageBox.Show(@"未选择有效单元格区域。", @"提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return null;
                }

                // Only rejects selections with no readable areas. Multi-area selections pass here
                // and are refused later by HasSingleArea, after any used-range intersection.
                if (!HasSupportedContinuousRangeAreaCount(selection))
                {
                    MessageBox.Show(@"所选区域过于碎片化，请取消筛选或选择连续区域后再试。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return null;
                }

                worksheet = selection.Worksheet;
                if (worksheet == null)
                {
                    MessageBox.Show(@"未选择有效工作表区域。", @"提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return null;
                }

                // The selection's row and column counts are compared with the full sheet size to
                // detect whole-row or whole-column selections.
                var selectionDimensions = GetRangeDimensions(selection);
                long selectionRows = selectionDimensions.rowCount;
                long selectionColumns = selectionDimensions.columnCount;

                // Sheet size is taken from the Rows and Columns collections of the sheet, so the
                // test does not depend on a fixed row or column maximum.
                rows = worksheet.Rows;
                var columns = worksheet.Columns;
                var worksheetRowsDimensions = GetRangeDimensions(rows);
                var worksheetColumnsDimensions = GetRangeDimensions(columns);
                long worksheetRows = worksheetRowsDimensions.rowCount;
                long worksheetColumns = worksheetColumnsDimensions.columnCount;

                // A selection spanning every row (a whole column) or every column (a whole row),
                // or a sheet whose size cannot be read, is cut down to the used range. For
                // example, selecting column C on a sheet whose used range is A1:F40 leaves C1:C40.
                if (worksheetRows <= 0 || worksheetColumns <= 0 ||
                    selectionRows >= worksheetRows ||
                    selectionColumns >= worksheetColumns)
                {
                    used = worksheet.UsedRange;
                    // Intersect returns null when the selection lies entirely outside the used
                    // range, such as an entire empty column; that case is reported below.
                    selection = app.Intersect(selection, used);
                    // Marks the selection as an intersection result created here, which the
                    // finally block must release. The plain application selection is never
                    // released by this method.
                    usedRangeCreated = selection != null;

                    if (selection == null)
                    {
                        MessageBox.Show(@"整行或整列选区没有可处理的已用单元格。",
                            @"提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return null;
                    }
                }

                // Limits are checked after the intersection, so a whole-column pick is judged by
                // its used part rather than by the full sheet height.
                long selectedCellCount = RangeMetrics.GetRangeCellCount(selection);
                var selectedDimensions = GetRangeDimensions(selection);
                long selectedRows = selectedDimensions.rowCount;
                long selectedColumns = selectedDimensions.columnCount;
                if (selectedCellCount > MaxMergeContentCells || selectedRows > MaxMergeContentRows || selectedColumns > MaxMergeContentColumns)
                {
                    MessageBox.Show($@"合并内容区域过大，请缩小到 {MaxMergeContentCells} 个单元格、{MaxMergeContentRows} 行、{MaxMergeContentColumns} 列以内后再执行。", @"提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return null;
                }

                // Only a single-area result is returned. A separate reference is produced because
                // the intersected selection may be released in the finally block.
                if (HasSingleArea(selection))
                {
                    var duplicated = DuplicateRangeForReturn(selection);
                    if (duplicated == null)
                    {
                        MessageBox.Show(@"当前选区无法在当前表格程序中稳定处理，请缩小选区后再试。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return null;
                    }

                    return duplicated;
                }

                MessageBox.Show(@"所选区域不连续，请选择一个连续区域后再试。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            catch (Exception ex)
            {
                // Any COM exception during these checks is logged and reported to the user as a
                // discontinuous selection.
                LogHelper.Info($@"RangeEngineer check selection areas failed, treat as discontinuous selection: {ex.Message}");
                MessageBox.Show(@"所选区域不连续，请选择一个连续区域后再试。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            finally
            {
                // Releases only the range produced by Intersect. The duplicated range already
                // returned is a separate reference, so it stays valid for the caller.
                if (usedRangeCreated && selection != null)
                {
                    RangeEngineer.ReleaseComObject(selection);
                }
            }
        }

        /// <summary>
        /// Produces a second Range reference to the same cells by intersecting the range with
        /// itself through the shared application object. Returns null when that application object
        /// is unavailable or the call fails.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range DuplicateRangeForReturn(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return null;
            }

            try
            {
                return ExcelHandler.Instance?.xlApp?.Intersect(range, range);
            }
            catch (Exception ex)
            {
                LogHelper.Info($@"RangeEngineer duplicate range for return failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Accepts any non-null range with at least one area. Errors while reading Areas are logged
        /// and treated as unsupported, which cancels the merge operation.
        /// </summary>
        private static bool HasSupportedContinuousRangeAreaCount(Microsoft.Office.Interop.Excel.Range range)
        {
            try
            {
                return range != null && range.Areas.Count > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info($@"RangeEngineer 统计连续选区 Area 失败，已取消合并操作: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// True only for a non-null range made of exactly one area, the shape that the
        /// address-based writes assume.
        /// </summary>
        private static bool HasSingleArea(Microsoft.Office.Interop.Excel.Range range)
        {
            Microsoft.Office.Interop.Excel.Areas areas = null;
            if (range == null)
            {
                return false;
            }

            areas = range.Areas;
            return areas != null && areas.Count == 1;
        }

        // ------------------------------------------------------------
        // 合并内容（单个确定模式：ByRow / ByColumn / All）
        // ------------------------------------------------------------
        public static void MergeContent(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Range inputRange, MergeOptions opt)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (inputRange == null) { MessageBox.Show(@"未选择有效区域。", @"提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // A missing options object falls back to default MergeOptions, so the mode, order and
            // separator come from its defaults.
            if (opt == null) opt = new MergeOptions();

            // The separator is resolved once, before any Excel access, and is never null. See
            // BuildSeparator.
            var separator = BuildSeparator(opt);

            using (new ExcelAppContext(app))
            {
                Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
                Microsoft.Office.Interop.Excel.Range range = null;
                try
                {
                    worksheet = inputRange.Worksheet;
                    // Narrows the input to one visible area of at most MaxMergeContentCells cells.
                    // The user has already been told why when this returns null.
                    range = GetSupportedVisibleRange(inputRange, @"合并单元格内容", MaxMergeContentCells);
                    if (range == null) return;

                    // Row and column caps are checked separately from the cell cap, which
                    // GetSupportedVisibleRange has already enforced.
                    var rangeDimensions = GetRangeDimensions(range);
                    if (rangeDimensions.rowCount > MaxMergeContentRows || rangeDimensions.columnCount > MaxMergeContentColumns)
                    {
                        MessageBox.Show($@"合并单元格内容的行列范围过大，请缩小到 {MaxMergeContentRows} 行和 {MaxMergeContentColumns} 列以内后再执行。", @"提示",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // The values are read before UnMerge and before any write, so joining uses the
                    // content as it stood before the operation.
                    var reader = new RangeReader(worksheet);
                    var values = reader.ReadValues(range);
                    var rows = values.GetLength(0);
                    var cols = values.GetLength(1);

                    // The top-left coordinates are saved before any change and serve as the base
                    // for every per-row or per-column address built below.
                    var startRow = range.Row;
                    var startColumn = range.Column;

                    try
                    {
                        // Clears existing merges so the new merges are not blocked by overlaps. A
                        // failure is only logged, and the operation continues on the range as it
                        // is.
                        range.UnMerge();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($@"RangeEngineer unmerge before split failed, continue with current range: {ex.Message}");
                    }

                    // mask flags which cells receive a value, and mergedValues holds the value for
                    // each flagged cell. Only the first cell of each output block is flagged.
                    var mask = new bool[rows, cols];
                    var mergedValues = new object[rows, cols];

                    switch (opt.Mode)
                    {
                        case MergeMode.All:
                        {
                            // All cells are joined into one string in the order set by opt.Order,
                            // placed in the top-left cell, and then the whole visible range is
                            // merged into one block.
                            var text = JoinAll(values, opt, separator);
                            mask[0, 0] = true; mergedValues[0, 0] = text;
                            new RangeWriter(worksheet).WriteByMask(range, mask, mergedValues);

                            // 写完后再 Merge（轻量操作），Merge 本身有独立保护
                            try { range.Merge(); } catch (Exception mergeEx) { LogHelper.Info($@"RangeEngineer merge visible area failed, continue next area: {mergeEx.Message}"); }
                            break;
                        }
                        case MergeMode.ByRow:
                        {
                            // Each row is joined left to right. Its text goes to the first column
                            // of that row, and the row's cells from startColumn to startColumn +
                            // cols - 1 are merged. A failed merge is logged and the next row still
                            // runs.
                            for (var r = 0; r < rows; r++)
                            {
                                var text = JoinLine(values, r, 0, cols, true, opt, separator);
                                mask[r, 0] = true; mergedValues[r, 0] = text;
                                // Absolute sheet coordinates are formed from the saved origin plus
                                // offsets. For a range starting at B3 with three columns, offset 1
                                // gives B4:D4.
                                var rowRange = GetUnmergeWorksheetRange(worksheet, startRow + r, startColumn, startRow + r, startColumn + cols - 1);
                                try { rowRange.Merge(); }
                                catch (Exception mergeEx) { LogHelper.Error($@"RangeEngineer merge row range failed, continue. Row offset: {r}, error: {mergeEx.Message}", mergeEx); }
                                finally { if (rowRange != null) { RangeEngineer.ReleaseComObject(rowRange); } }
                            }
                            // All joined row texts are written in one pass after every row merge
                            // has been attempted.
                            new RangeWriter(worksheet).WriteByMask(range, mask, mergedValues);
                            break;
                        }
                        case MergeMode.ByColumn:
                        {
                            for (var c = 0; c < cols; c++)
                            {
                                // Each column is joined top to bottom. Its text goes to the first
                                // row of that column, and that column's cells over all rows are
                                // merged.
                                var text = JoinLine(values, 0, c, rows, false, opt, separator);
                                mask[0, c] = true; mergedValues[0, c] = text;
                                var colRange = GetUnmergeWorksheetRange(worksheet, startRow, startColumn + c, startRow + rows - 1, startColumn + c);
                                try { colRange.Merge(); }
                                catch (Exception mergeEx) { LogHelper.Error($@"RangeEngineer merge column range failed, continue. Column offset: {c}, error: {mergeEx.Message}", mergeEx); }
                                finally { if (colRange != null) { RangeEngineer.ReleaseComObject(colRange); } }
                            }
                            new RangeWriter(worksheet).WriteByMask(range, mask, mergedValues);
                            break;
                        }
                        // Any other mode leaves the method after the unmerge above, without
                        // writing values or merging.
                        default:
                            return;
                    }
                }
                finally
                {
                    if (range != null) RangeEngineer.ReleaseComObject(range);
                }
            }
        }

        // ------------------------------------------------------------
        // 取消合并并分配内容（把每个合并块文本，切分后写到合并块内）
        // ------------------------------------------------------------

        /// <summary>
        /// 取消合并单元格，并将原内容按分隔符分配到各个子单元格中。
        /// </summary>
        public static void UnmergeContent(
            Microsoft.Office.Interop.Excel.Application app,
            Microsoft.Office.Interop.Excel.Range inputRange,
            string orderOption,        // "rowFirst" 或 "colFirst"
            string separatorOption,    // "Empty", "Space", "NewLine", "Custom"
            string customSeparator,
            bool ignoreBlank)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (inputRange == null)
            {
                MessageBox.Show(@"未选择有效区域。", @"提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (new ExcelAppContext(app))
            {
                Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
                Microsoft.Office.Interop.Excel.Range range = null; // 非 using：COM 时序安全
                try
                {
                    worksheet = inputRange.Worksheet;
                    // Same visible single-area check as MergeContent, with its own operation name
                    // in the user messages.
                    range = GetSupportedVisibleRange(inputRange, @"取消合并并分配内容", MaxMergeContentCells);
                    if (range == null) return;

                    // 获取片区行列规模
                    var rangeDims = GetRangeDimensions(range);
                    // The casts to int are within range because the visible range holds at most
                    // MaxMergeContentCells cells.
                    int rows = (int)rangeDims.rowCount;
                    int cols = (int)rangeDims.columnCount;
                    int startRow = range.Row;
                    int startColumn = range.Column;

                    // 1. 先取消合并片区
                    try { range.UnMerge(); }
                    catch (Exception ex) { LogHelper.Info($@"RangeEngineer unmerge before split to cells failed, continue with current range: {ex.Message}"); }

                    // After UnMerge, the former merged content remains in the top-left cell, so
                    // only that cell is read as the text to split.
                    var firstCell = GetUnmergeWorksheetCell(worksheet, startRow, startColumn);
                    // An empty or null cell becomes an empty string, which produces no parts, so
                    // every cell in the block is filled with an empty string.
                    string originalText = firstCell?.Value2?.ToString() ?? string.Empty;

                    // 3. 解析原始字符串为 parts
                    string separatorString = BuildUnmergeSeparator(separatorOption, customSeparator);
                    // Example with separator Space and text "a b c" over a 2 x 2 block, rowFirst:
                    // the parts are a, b, c, which are padded to a, b, c, "" and then written as
                    // row 1: a b, row 2: c and empty.
                    var parts = SplitContent(originalText, separatorString, separatorOption, ignoreBlank);

                    // Every cell of the block is a target, so the part list is stretched or folded
                    // to exactly this count.
                    int totalCells = rows * cols;
                    var distributedParts = DistributeParts(parts, totalCells);

                    // 按顺序填充
                    FillCellsByOrder(worksheet, startRow, startColumn, rows, cols, distributedParts, orderOption);
                }
                finally
                {
                    if (range != null) RangeEngineer.ReleaseComObject(range);
                }
            }
        }

        /// <summary>
        /// Maps the option text to the separator string by exact, case-sensitive match. Custom uses
        /// customSeparator, or an empty string when it is null, and any unknown option falls back
        /// to an empty string, which means per-character splitting.
        /// </summary>
        private static string BuildUnmergeSeparator(string separatorOption, string customSeparator)
        {
            switch (separatorOption)
            {
                case @"Space": return " ";
                case @"NewLine": return "\n";
                case @"Custom": return customSeparator ?? string.Empty;
                case @"Empty":
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Returns one cell through the sheet's Cells collection using 1-based sheet coordinates.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetUnmergeWorksheetCell(
            Microsoft.Office.Interop.Excel.Worksheet worksheet,
            int row,
            int column)
        {
            var cells = worksheet.Cells;
            return cells[row, column] as Microsoft.Office.Interop.Excel.Range;
        }

        /// <summary>
        /// Builds an A1-style address such as "B3:D3" and resolves it with get_Range, avoiding
        /// Cells-based corner references.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetUnmergeWorksheetRange(
            Microsoft.Office.Interop.Excel.Worksheet worksheet,
            int startRow,
            int startColumn,
            int endRow,
            int endColumn)
        {
            // Both corners use the same column-letter conversion, so callers pass absolute 1-based
            // sheet rows and columns.
            var address = BuildTextMergeCellAddress(startRow, startColumn) + @":" + BuildTextMergeCellAddress(endRow, endColumn);
            return worksheet.get_Range(address);
        }

        /// <summary>
        /// Column letters are followed by the row number formatted with the invariant culture, so
        /// the address does not depend on the current locale. For example, (12, 3) gives "C12".
        /// </summary>
        private static string BuildTextMergeCellAddress(int row, int column)
        {
            return BuildTextMergeColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters using bijective base 26. Zero or negative
        /// input returns an empty string.
        /// </summary>
        private static string BuildTextMergeColumnAddress(int column)
        {
            string columnAddress = string.Empty;
            while (column > 0)
            {
                // Subtracting 1 first makes 26 map to Z rather than carrying. For 28: 27 % 26 = 1
                // gives B and 27 / 26 = 1; then 0 % 26 = 0 gives A, so the result is "AB". For 26:
                // 25 gives Z and 25 / 26 = 0, so the result is "Z".
                column -= 1;
                columnAddress = (char)(@"A"[0] + (column % 26)) + columnAddress;
                column /= 26;
            }

            return columnAddress;
        }

        /// <summary>
        /// 按分隔符将原始文本拆分为多个部分。
        /// </summary>
        private static List<string> SplitContent(string content, string separator, string separatorOption, bool ignoreBlank)
        {
            var parts = new List<string>();
            // An empty separator splits the text into single characters. For example, "ab c" gives
            // a, b, space, c, or a, b, c when ignoreBlank is set.
            if (string.IsNullOrEmpty(separator))
            {
                // Empty：逐字符拆分
                foreach (char ch in content)
                {
                    // With ignoreBlank set, only space, tab, CR and LF characters are dropped.
                    // Other whitespace characters are kept as parts.
                    if (!ignoreBlank || ch != ' ' && ch != '\t' && ch != '\r' && ch != '\n')
                        parts.Add(ch.ToString());
                }
            }
            else
            {
                // For NewLine, CRLF, LF and CR line breaks all split the text, with "\r\n" listed
                // first so a Windows line break yields one split rather than an empty part between
                // CR and LF.
                var splitSeparators = string.Equals(separatorOption, @"NewLine", StringComparison.OrdinalIgnoreCase)
                    ? new[] { "\r\n", "\n", "\r" }
                    : new[] { separator };
                // StringSplitOptions.None keeps empty pieces, so "a,,b" with "," gives a, empty,
                // b. The ignoreBlank test below decides whether empty pieces survive.
                var rawParts = content.Split(splitSeparators, StringSplitOptions.None);
                foreach (var rawPart in rawParts)
                {
                    // Normalization runs before the blank test, so under NewLine a line holding
                    // only spaces or tabs becomes empty.
                    string p = NormalizeUnmergePart(rawPart, separatorOption);
                    if (!ignoreBlank || !string.IsNullOrWhiteSpace(p))
                        parts.Add(p);
                }
            }
            return parts;
        }

        /// <summary>
        /// Only the NewLine option trims parts, and only spaces and tabs at both ends. Other
        /// options return the part unchanged, with null turned into an empty string.
        /// </summary>
        private static string NormalizeUnmergePart(string part, string separatorOption)
        {
            if (!string.Equals(separatorOption, @"NewLine", StringComparison.OrdinalIgnoreCase))
            {
                return part ?? string.Empty;
            }

            return (part ?? string.Empty).Trim(' ', '\t');
        }

        /// <summary>
        /// 将拆分出的部分平均分配到所有子单元格中。
        /// </summary>
        private static List<string> DistributeParts(List<string> parts, int totalCells)
        {
            // Always returns exactly totalCells entries when totalCells is at least 1.
            var result = new List<string>();
            // No parts means every cell is written as an empty string, which blanks the whole
            // block.
            if (parts.Count == 0)
            {
                for (int i = 0; i < totalCells; i++)
                    result.Add(string.Empty);
            }
            else if (parts.Count > totalCells)
            {
                // 超出的部分拼接到最后一个
                for (int i = 0; i < totalCells - 1; i++)
                    result.Add(parts[i]);
                // Surplus parts are folded into the last cell with no separator between them. For
                // example, parts a, b, c, d, e over 3 cells give a, b and "cde".
                var lastPart = string.Join(string.Empty, parts.Skip(totalCells - 1));
                result.Add(lastPart);
            }
            else if (parts.Count < totalCells)
            {
                // 不够的部分补空
                result.AddRange(parts);
                // A shortfall is padded with empty strings. For example, 2 parts over 4 cells give
                // p1, p2, "", "".
                for (int i = parts.Count; i < totalCells; i++)
                    result.Add(string.Empty);
            }
            else
            {
                // An exact match returns the input list itself rather than a copy.
                result = parts;
            }
            return result;
        }

        /// <summary>
        /// 根据顺序选项填充单元格。
        /// </summary>
        private static void FillCellsByOrder(Microsoft.Office.Interop.Excel.Worksheet ws, int r0, int c0, int R, int C,
                                               List<string> parts, string orderOption)
        {
            int pIndex = 0;
            // Cells not reached by the loops stay null in the array. Because DistributeParts
            // supplies exactly R x C parts, every cell receives a value in practice.
            var arr = new object[R, C];

            // Only the exact text "rowFirst" fills across rows first; any other value, including
            // null, fills down columns first. For example, parts a to f in a 2 x 3 block give a b
            // c / d e f for rowFirst, and a c e / b d f otherwise.
            if (orderOption == @"rowFirst")
            {
                for (int r = 0; r < R && pIndex < parts.Count; r++)
                {
                    for (int c = 0; c < C && pIndex < parts.Count; c++)
                    {
                        arr[r, c] = parts[pIndex++];
                    }
                }
            }
            else
            {
                for (int c = 0; c < C && pIndex < parts.Count; c++)
                {
                    for (int r = 0; r < R && pIndex < parts.Count; r++)
                    {
                        arr[r, c] = parts[pIndex++];
                    }
                }
            }

            // 赋值
            Microsoft.Office.Interop.Excel.Range newRange = null;
            try
            {
                // The target address spans R rows and C columns from (r0, c0), matching the
                // array's shape.
                var address = BuildTextMergeCellAddress(r0, c0) + @":" + BuildTextMergeCellAddress(r0 + R - 1, c0 + C - 1);
                newRange = ws.get_Range(address);
                // The whole block is written in one Value2 assignment instead of one call per
                // cell.
                newRange.Value2 = arr;
            }
            finally
            {
                if (newRange != null) RangeEngineer.ReleaseComObject(newRange);
            }
        }

        /// <summary>
        /// Turns the options into the separator used for joining. None and unknown kinds produce
        /// null, which the final coalesce turns into an empty string, so those cases join with no
        /// separator.
        /// </summary>
        private static string BuildSeparator(MergeOptions opt)
        {
            string sep;
            switch (opt.Separator)
            {
                case SeparatorKind.None: sep = null; break;
                case SeparatorKind.Empty: sep = string.Empty; break;
                case SeparatorKind.Space: sep = " "; break;
                case SeparatorKind.NewLine: sep = "\n"; break;
                // For example, seven three-byte UTF-8 characters (21 bytes) are cut to six
                // characters (18 bytes).
                case SeparatorKind.Custom: sep = SafeTruncateUtf8(opt.CustomSeparator ?? string.Empty, 20); break; // VBA 行为限制为 20 字节
                default: sep = null; break;
            }
            return sep ?? string.Empty;
        }

        /// <summary>
        /// Joins every cell of the array in row-major order when opt.Order is RowMajor, and column
        /// by column otherwise. For the grid [a b; c d] this gives "abcd" or "acbd" with no
        /// separator.
        /// </summary>
        private static string JoinAll(object[,] values, MergeOptions opt, string sep)
        {
            var rows = values.GetLength(0);
            var cols = values.GetLength(1);
            var sb = new StringBuilder();
            bool first = true;

            if (opt.Order == TraverseOrder.RowMajor)
            {
                for (var r = 0; r < rows; r++)
                    for (var c = 0; c < cols; c++)
                        AppendOne(sb, values[r, c], ref first, sep, opt.IgnoreBlank);
            }
            else
            {
                for (var c = 0; c < cols; c++)
                    for (var r = 0; r < rows; r++)
                        AppendOne(sb, values[r, c], ref first, sep, opt.IgnoreBlank);
            }

            return sb.ToString();
        }

        /// <summary>
        /// When isRow is true, sRowOrCol is the row index and fixedIdx is unused. When it is false,
        /// fixedIdx is the column and sRowOrCol is unused. len is the number of cells to read in
        /// either case.
        /// </summary>
        private static string JoinLine(object[,] values, int sRowOrCol, int fixedIdx, int len, bool isRow, MergeOptions opt, string sep)
        {
            var sb = new StringBuilder();
            bool first = true;
            if (isRow)
            {
                for (var c = 0; c < len; c++)
                    AppendOne(sb, values[sRowOrCol, c], ref first, sep, opt.IgnoreBlank);
            }
            else
            {
                for (var r = 0; r < len; r++)
                    AppendOne(sb, values[r, fixedIdx], ref first, sep, opt.IgnoreBlank);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A separator is added before every kept value except the first. first only changes after
        /// something is appended, so skipped blanks never produce a leading or doubled separator.
        /// </summary>
        private static void AppendOne(StringBuilder sb, object v, ref bool first, string sep, bool ignoreBlank)
        {
            string text = ToDisplayText(v);
            // With ignoreBlank, empty and whitespace-only cells are dropped. Without it they still
            // take a slot, so "a", null, "b" joined with "," gives "a,,b" instead of "a,b".
            if (ignoreBlank && string.IsNullOrWhiteSpace(text))
                return;
            if (!first && sep.Length > 0)
                sb.Append(sep);
            sb.Append(text);
            first = false;
        }

        /// <summary>
        /// null becomes an empty string, and any other value uses its own ToString.
        /// </summary>
        private static string ToDisplayText(object v)
        {
            if (v == null) return string.Empty;
            // 直接 ToString（数字/日期均可转字符串，尽量避免二次格式化）
            return v.ToString();
        }

        /// <summary>
        /// 将字符串安全截断为最大字节数，避免多字节字符被截断破坏。
        /// </summary>
        private static string SafeTruncateUtf8(string s, int maxBytes)
        {
            // Returns the input unchanged when it already fits, and an empty string for null or
            // empty input.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var enc = Encoding.UTF8;
            var bytes = enc.GetBytes(s);
            if (bytes.Length <= maxBytes) return s;
            // bytes[cut] is the first byte that would be dropped. While it is a UTF-8 continuation
            // byte (bit pattern 10xxxxxx), the cut steps back so the last character is kept whole
            // or dropped whole.
            int cut = maxBytes;
            // safety: don't split multi-byte characters
            while (cut > 0 && (bytes[cut] & 0xC0) == 0x80) cut--;
            return enc.GetString(bytes, 0, cut);
        }

        // ------------------------------------------------------------
        // 合并相同单元格
        // 方向："row"（横向）或 "column"（纵向）
        // ------------------------------------------------------------
        public static void MergeSameCells(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Range target, string direction)
        {
            // A null target returns silently, with no message.
            if (target == null) return;

            // The size check runs before ExcelAppContext is entered, using the smaller
            // MaxMergeSameCells limit.
            var range = GetSupportedVisibleRange(target, @"合并相同单元格", MaxMergeSameCells);
            if (range == null) return;

            try
            {
                using (new ExcelAppContext(app))
                {
                    Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
                    worksheet = range.Worksheet;
                    var reader = new RangeReader(worksheet);
                    // Run detection works on values read once into memory. Only the Merge calls go
                    // back to Excel.
                    var values = reader.ReadValues(range);
                    var rows = values.GetLength(0);
                    var cols = values.GetLength(1);

                    // Only the exact strings "column" and "row" are handled. Any other direction
                    // reads the values but merges nothing.
                    if (direction == @"column")
                    {
                        // 按列取片区：遍历每一列
                        for (var c = 0; c < cols; c++)
                        {
                            var startR = 0;
                            while (startR < rows)
                            {
                                var endR = startR;
                                // A run starts at startR and grows while the next cell is non-null
                                // and Equals the first. A null start cell never forms a run. For
                                // example, x, x, y, null, null merges rows 0 to 1 only.
                                var baseVal = values[startR, c];
                                // Comparison uses Equals on the boxed cell values, so the number 1
                                // and the text "1" do not match.
                                while (endR + 1 < rows && values[endR + 1, c] != null && values[endR + 1, c].Equals(baseVal))
                                    endR++;

                                // Single-cell runs are skipped, so only runs of two or more cells
                                // are merged.
                                if (endR > startR)
                                {
                                    Microsoft.Office.Interop.Excel.Range block = null;
                                    try
                                    {
                                        // Offsets in the array are shifted by the range's first
                                        // row and column to form absolute sheet addresses.
                                        var address = BuildTextMergeCellAddress(range.Row + startR, range.Column + c)
                                                      + @":"
                                                      + BuildTextMergeCellAddress(range.Row + endR, range.Column + c);
                                        block = worksheet.get_Range(address);
                                        block.Merge();
                                    }
                                    finally
                                    {
                                        if (block != null) RangeEngineer.ReleaseComObject(block);
                                    }
                                }
                                // Scanning resumes right after the run, so each cell belongs to
                                // exactly one run and the loop always advances.
                                startR = endR + 1;
                            }
                        }
                    }
                    else if (direction == @"row")
                    {
                        // 按行取片区：遍历每一行
                        for (var r = 0; r < rows; r++)
                        {
                            var startC = 0;
                            while (startC < cols)
                            {
                                var endC = startC;
                                // Same run logic as the column branch, applied across each row.
                                // Each horizontal run of equal, non-null values becomes one merged
                                // block.
                                var baseVal = values[r, startC];
                                while (endC + 1 < cols && values[r, endC + 1] != null && values[r, endC + 1].Equals(baseVal))
                                    endC++;

                                if (endC > startC)
                                {
                                    Microsoft.Office.Interop.Excel.Range block = null;
                                    try
                                    {
                                        var address = BuildTextMergeCellAddress(range.Row + r, range.Column + startC)
                                                      + @":"
                                                      + BuildTextMergeCellAddress(range.Row + r, range.Column + endC);
                                        block = worksheet.get_Range(address);
                                        block.Merge();
                                    }
                                    finally
                                    {
                                        if (block != null) RangeEngineer.ReleaseComObject(block);
                                    }
                                }
                                startC = endC + 1;
                            }
                        }
                    }
                }
            }
            finally
            {
                // The visible range obtained before the try block is released even when no merge
                // happens.
                if (range != null) RangeEngineer.ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Returns a cell of the given range using 1-based offsets relative to that range.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetRangeCell(
            Microsoft.Office.Interop.Excel.Range range,
            int row,
            int column)
        {
            return range.Cells[row, column] as Microsoft.Office.Interop.Excel.Range;
        }


        // ------------------------------------------------------------
        // 按条件合并相同单元格
        // ------------------------------------------------------------
        public static void MergeSameCellsByCondition(
            Microsoft.Office.Interop.Excel.Application app,
            Microsoft.Office.Interop.Excel.Range targetColumn,
            Microsoft.Office.Interop.Excel.Range targetRange)
        {
            // Groups are taken from the first column of targetColumn. For each group, a column of
            // targetRange is merged over the group's rows only when all its values in those rows
            // are equal.
            if (targetColumn == null || targetRange == null) return;

            try
            {
                // Both parameters are replaced by their visible single-area ranges. These
                // replacement ranges are what the finally block releases.
                targetColumn = GetSupportedVisibleRange(targetColumn, @"按条件合并的分组列", MaxMergeSameCells);
                targetRange = GetSupportedVisibleRange(targetRange, @"按条件合并的目标区域", MaxMergeSameCells);
                if (targetColumn == null || targetRange == null) return;

                using (new ExcelAppContext(app))
                {
                    Microsoft.Office.Interop.Excel.Worksheet columnWorksheet = null;
                    Microsoft.Office.Interop.Excel.Worksheet targetWorksheet = null;
                    columnWorksheet = targetColumn.Worksheet;
                    targetWorksheet = targetRange.Worksheet;
                    // The two ranges must belong to the same worksheet, because the merge
                    // addresses below are resolved on one sheet.
                    if (columnWorksheet == null || targetWorksheet != columnWorksheet)
                    {
                        MessageBox.Show(@"分组列和待合并区域必须位于同一工作表。", @"提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Rows are paired by position: row i of targetColumn goes with row i of
                    // targetRange, and only as many rows as the shorter range has are scanned.
                    int rows = (int)Math.Min(
                        GetRangeDimensions(targetColumn).rowCount,
                        GetRangeDimensions(targetRange).rowCount);
                    int cols = (int)GetRangeDimensions(targetRange).columnCount;
                    if (rows <= 0 || cols <= 0) return;

                    var reader = new RangeReader(columnWorksheet);
                    var columnValues = reader.ReadValues(targetColumn);
                    var targetValues = reader.ReadValues(targetRange);

                    // 使用索引扫描代替迭代器，避免 COM 对象跨循环持有
                    int i = 0;
                    while (i < rows)
                    {
                        int startRow = i;
                        int endRow = i;
                        // GetRangeCell is 1-based, so array row i maps to cell i + 1 in the first
                        // column of targetColumn.
                        var mergeArea = ExcelUtil.MergeAreaOrSelf(GetRangeCell(targetColumn, i + 1, 1));
                        var mergeDimensions = GetRangeDimensions(mergeArea);
                        int existingMergeRows = (int)mergeDimensions.rowCount;

                        // 分组列已有合并区域时保留现有分组，避免把用户明确合并的显示单元格拆开。
                        if (existingMergeRows > 1)
                        {
                            // An existing vertical merge in the grouping column defines the group,
                            // capped at the last scanned row. For example, a 3-row merge starting
                            // at row 8 of a 9-row scan is clamped to rows 8 and 9.
                            endRow = Math.Min(rows - 1, i + existingMergeRows - 1);
                        }
                        else
                        {
                            // Without an existing merge, the group extends while the following
                            // grouping values are non-null and Equal to this one, the same rule
                            // MergeSameCells uses.
                            var baseVal = columnValues[i, 0];
                            // 获取组范围
                            while (endRow + 1 < rows && columnValues[endRow + 1, 0] != null && columnValues[endRow + 1, 0].Equals(baseVal))
                                endRow++;
                        }

                        // 对每一列数据进行合并
                        for (int j = 0; j < cols; j++)
                        {
                            // 检查组内该列的值是否都相同
                            bool allSame = true;
                            // Within a group, two nulls count as equal here, unlike the grouping
                            // test. A null followed by a non-null value, or two unequal values,
                            // stops the check.
                            object firstValue = null;
                            for (int k = startRow; k <= endRow; k++)
                            {
                                var currentValue = targetValues[k, j];
                                if (k == startRow)
                                {
                                    firstValue = currentValue;
                                }
                                else if ((firstValue == null && currentValue != null) || (firstValue != null && !firstValue.Equals(currentValue)))
                                {
                                    allSame = false;
                                    break;
                                }
                            }

                            // 如果值都相同且有多行，则合并
                            if (allSame && endRow > startRow)
                            {
                                Microsoft.Office.Interop.Excel.Range mergeRange = null;
                                try
                                {
                                    // Group offsets are applied to targetRange's own first row and
                                    // column, so a group spanning offsets 2 to 4 in column j
                                    // merges those three cells of target column j.
                                    var address = BuildTextMergeCellAddress(targetRange.Row + startRow, targetRange.Column + j) + @":" + BuildTextMergeCellAddress(targetRange.Row + endRow, targetRange.Column + j);
                                    mergeRange = columnWorksheet.get_Range(address);
                                    mergeRange.Merge();
                                }
                                finally
                                {
                                    if (mergeRange != null && Marshal.IsComObject(mergeRange)) RangeEngineer.ReleaseComObject(mergeRange);
                                }
                            }
                        }

                        // Advances past the whole group, including an existing merge taken from
                        // the grouping column, so every row is visited exactly once.
                        i = endRow + 1; // 移动到下一个组
                    }
                }
            }
            finally
            {
                // Releases the visible ranges produced above. Because the parameters were
                // reassigned, these are not the caller's original range objects.
                if (targetRange != null) RangeEngineer.ReleaseComObject(targetRange);
                if (targetColumn != null) RangeEngineer.ReleaseComObject(targetColumn);
            }
        }
    }
}
