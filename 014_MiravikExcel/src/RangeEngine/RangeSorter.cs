using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Globalization;
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using Miravik.Mix.Common;

namespace Miravik.Excel.RangeEngine
{
    /// <summary>
    /// 范围排序器（合并单元格感知）
    /// 专为 Excel VSTO/COM 设计，处理合并单元格
    /// </summary>
    public static class RangeSorter
    {
        /// <summary>
        /// Cell cap used twice: it is passed to ExcelUtil.TryVisible, and the visible cell count is
        /// checked against it before any values are read.
        /// </summary>
        private const long MAX_SORT_CELLS = 100000;
        private const int MAX_SORT_AREAS = 1000;

        /// <summary>
        /// Returns the row and column counts of a range as ints, or (0, 0) for a null range; the
        /// checked cast throws OverflowException if a count exceeds int.MaxValue, and failures from
        /// ExcelRangeMetrics are not caught here.
        /// </summary>
        private static (int Rows, int Cols) GetRangeDimensions(Range range)
        {
            Range rows = range?.Rows;
            Range columns = range?.Columns;
            int rowCount = rows == null ? 0 : checked((int)ExcelRangeMetrics.GetDimensionCount(rows, "行数"));
            int colCount = columns == null ? 0 : checked((int)ExcelRangeMetrics.GetDimensionCount(columns, "列数"));
            return (rowCount, colCount);
        }

        /// <summary>
        /// Like GetRangeDimensions but returns a long, turns negative counts into 0 and logs and
        /// swallows any exception as 0; in SortRange a 0 sheet size sends the selection through the
        /// used-range trim.
        /// </summary>
        private static long GetRangeDimensionCount(Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
            {
                return 0;
            }

            try
            {
                long count = ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName);
                return count > 0 ? count : 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"RangeEngineer 统计维度失败，按0处理: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// 排序指定范围（合并单元格感知）
        /// </summary>
        /// <param name="sortColumn">排序指定列 excel列index（如 A、B、C）</param>
        /// <param name="targetRange">指定排序范围</param>
        public static SortResult SortRange(Microsoft.Office.Interop.Excel.Application app, Range targetRange, string sortColumn, SortOptions options = null)
        {
            // These checks sit outside the try block, so bad arguments reach the caller as
            // exceptions instead of a failed SortResult.
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (targetRange == null) throw new ArgumentNullException(nameof(targetRange));
            if (string.IsNullOrWhiteSpace(sortColumn)) throw new ArgumentException("排序列不能为空", nameof(sortColumn));

            options = options ?? new SortOptions();
            // Undo state for the catch block: undoToken is set once Begin returns, undoStarted
            // only after the snapshot is confirmed restorable, and undoClosed after Commit or
            // Abort, so the token is closed exactly once.
            string undoToken = null;
            bool undoStarted = false;
            bool undoClosed = false;
            Worksheet ws = null;
            // Both ranges are created inside the try and released in finally on every exit path,
            // including early returns.
            Range trimmedValuesRange = null;
            Range visible = null;
            try
            {
                LogHelper.WriteLog("=== RangeSorter.SortRange 开始处理 ===");
                LogHelper.WriteLog($"目标范围: {targetRange.Address}, 排序列: {sortColumn}, 排序类型: {options.Type}, 排序顺序: {options.Order}");

                // 排序结果
                SortResult result = new SortResult
                {
                    Success = true,
                    Message = "排序完成",
                    ProcessedRows = 0
                };

                // A selection whose Areas cannot be read, or which reports no areas, is refused
                // before anything touches the sheet.
                if (!HasSupportedAreaCount(targetRange))
                {
                    result.Success = false;
                    result.Message = "排序选区过于碎片化，请取消筛选或缩小选区后再执行";
                    return result;
                }

                // Every read and write of the sheet happens inside this using scope, which is
                // disposed on each early return and when an exception leaves it.
                using (new ExcelAppContext(app))
                {
                    
                     ws = targetRange.Worksheet;
                    var wsRows = ws.Rows;
                    var wsColumns = ws.Columns;
                    var targetDims = GetRangeDimensions(targetRange);
                    long wsRowCount = GetRangeDimensionCount(wsRows, "行数");
                    long wsColumnCount = GetRangeDimensionCount(wsColumns, "列数");
                    // When the sheet size cannot be read, or the selection spans every row or
                    // every column (for example whole columns A:X), the target is cut down to its
                    // overlap with UsedRange so empty cells beyond the data are not processed; no
                    // overlap ends the sort.
                    if (wsRowCount <= 0 ||
                        wsColumnCount <= 0 ||
                        targetDims.Rows >= wsRowCount ||
                        targetDims.Cols >= wsColumnCount)
                    {
                        var usedRange = ws.UsedRange;
                        trimmedValuesRange = app.Intersect(targetRange, usedRange) as Range;
                        if (trimmedValuesRange == null)
                        {
                            result.Success = false;
                            result.Message = "当前选区没有可排序的已用单元格";
                            return result;
                        }
                    }

                    // The trimmed range is used when one was made, otherwise the original target.
                    visible = ExcelUtil.TryVisible(trimmedValuesRange ?? (Range)targetRange, MAX_SORT_CELLS);

                    if (visible == null)
                    {
                        result.Success = false;
                        result.Message = "没有可见的单元格";
                        return result;
                    }

                    // The later steps treat visible as one rectangle that begins at its Row and
                    // Column and has the dimensions of GetRangeDimensions, so a range made of
                    // several areas is refused.
                    bool hasMultipleAreas = HasMultipleAreas(visible);
                    if (hasMultipleAreas)
                    {
                        result.Success = false;
                        result.Message = "合并单元格排序暂不支持不连续区域";
                        return result;
                    }

                    // 合并单元格排序会把目标区每一格转成 object 数组；
                    // 很大的源范围（如 A:X）会被先解释成海量格子，必须在读值前阻断。
                    var visibleCellCount = RangeMetrics.GetRangeCellCount(visible);
                    // This guard runs before CollectSortRows, whose RangeReader and per-cell
                    // arrays scale with rows times columns.
                    if (visibleCellCount > MAX_SORT_CELLS)
                    {
                        result.Success = false;
                        result.Message = "排序区域过大，已跳过合并单元格排序";
                        return result;
                    }

                    // 解析排序列索引
                    int sortColIndex = ParseColumnIndex(sortColumn);
                    // ParseColumnIndex returns -1 for any character outside A to Z, so "A1" or "1"
                    // is rejected here.
                    if (sortColIndex < 0)
                    {
                        result.Success = false;
                        result.Message = $"无效的列标识: {sortColumn}";
                        return result;
                    }

                    // 确保排序列在目标范围内
                    int visibleStartColumn = visible.Column;
                    // sortColIndex is an absolute sheet column number, so it is compared with the
                    // visible rectangle's own span: for C5:F20 the start is 3 and the end is 3 + 4
                    // - 1 = 6, so "E" (5) passes and "B" (2) fails.
                    int visibleEndColumn = visibleStartColumn + GetRangeDimensions(visible).Cols - 1;
                    if (sortColIndex < visibleStartColumn || sortColIndex > visibleEndColumn)
                    {
                        result.Success = false;
                        result.Message = $"排序列 {sortColumn} 不在目标范围内";
                        return result;
                    }

                    // 1. 收集并拆解原始数据（合并单元格影子化）
                    List<SortRowData> sortRows = CollectSortRows(ws, visible, sortColIndex, options);
                    // A visible range with at least one row yields one SortRowData per row, so
                    // this catches a range whose dimensions read as zero.
                    if (sortRows.Count == 0)
                    {
                        result.Success = false;
                        result.Message = "没有可排序的数据";
                        return result;
                    }

                    // 2. 排序数据
                    SortRows(sortRows, options);

                    // 3. 写回已排序数据（重建合并单元格）
                    undoToken = UnDoManager.Begin("IxmeZo");
                    UnDoManager.token = undoToken;
                    // The snapshot covers the whole visible rectangle that WriteSortedData will
                    // unmerge, clear and rewrite, and it is taken before any of those changes.
                    UnDoManager.SnapshotRange(
                        undoToken,
                        visible.Worksheet.Name,
                        visible,
                        UnDoOperationType.Format,
                        null,
                        false,
                        true,
                        true,
                        true,
                        true,
                        true,
                        false,
                        false,
                        false,
                        true,
                        true,
                        false,
                        false,
                        false);
                    // A snapshot that cannot be restored exactly stops the sort before the sheet
                    // is changed; because undoStarted is still false, the catch block aborts the
                    // token instead of committing it.
                    if (!UnDoManager.CanRestoreExactly(undoToken, out var undoMessage))
                    {
                        throw new InvalidOperationException($"无法创建完整撤销快照：{undoMessage}");
                    }
                    undoStarted = true;

                    SortResult writeResult = WriteSortedData(app, ws, visible, sortRows, options);

                    // 更新结果
                    result.ProcessedRows = writeResult.ProcessedRows;
                    result.Warnings.AddRange(writeResult.Warnings);
                    // A failed write is still committed, because WriteSortedData may already have
                    // unmerged, cleared or partly rewritten the range, and the commit keeps an
                    // undo entry for that partial change.
                    if (!writeResult.Success)
                    {
                        UnDoManager.Commit(undoToken, "撤销 未完成的合并单元格排序 操作");
                        undoClosed = true;
                        result.Success = false;
                        result.Message = writeResult.Message;
                        return result;
                    }

                    UnDoManager.Commit(undoToken, "撤销 合并单元格排序 操作");
                    undoClosed = true;
                }

                // The success message is replaced with a row count taken from the write step.
                result.Message = $"排序完成，共处理 {result.ProcessedRows} 行数据";
                LogHelper.WriteLog($"RangeSorter.SortRange 完成: {result.Message}");
                return result;
            }
            catch (Exception ex)
            {
                // With a token open, an exception after the snapshot commits it, because the sheet
                // may already be changed, and an exception before the snapshot aborts it; a
                // failure before Begin leaves undoToken null and nothing to close.
                if (!undoClosed && !string.IsNullOrEmpty(undoToken))
                {
                    if (undoStarted)
                    {
                        UnDoManager.Commit(undoToken, "撤销 未完成的合并单元格排序 操作");
                    }
                    else
                    {
                        UnDoManager.Abort(undoToken);
                    }
                    undoClosed = true;
                }
                LogHelper.Error($"范围排序失败: {ex.Message}", ex);
                // The failure result starts fresh, so warnings and the processed row count
                // gathered so far are not returned.
                return new SortResult
                {
                    Success = false,
                    Message = $"排序失败: {ex.Message}",
                    ProcessedRows = 0
                };
            }
            finally
            {
                if (visible != null) RangeEngineer.ReleaseComObject(visible);
                if (trimmedValuesRange != null) RangeEngineer.ReleaseComObject(trimmedValuesRange);
            }
        }

        /// <summary>
        /// Returns true when the range reports at least one area; a null range or an exception
        /// reading Areas returns false.
        /// </summary>
        private static bool HasSupportedAreaCount(Range range)
        {
            Areas areas = null;
            try
            {
                if (range == null)
                {
                    return false;
                }

                areas = range.Areas;
                return areas != null && areas.Count > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"RangeSorter 统计选区 Area 失败，已跳过排序: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Cells takes 1-based sheet row and column numbers.
        /// </summary>
        private static Range GetWorksheetCell(Worksheet worksheet, int row, int column)
        {
            return worksheet.Cells[row, column] as Range;
        }

        /// <summary>
        /// Builds an A1-style address and resolves it on the sheet, for example (5, 3, 20, 6) gives
        /// "C5:F20".
        /// </summary>
        private static Range GetWorksheetRange(Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            var address = BuildSortRangeCellAddress(startRow, startColumn) + ":" +
                          BuildSortRangeCellAddress(endRow, endColumn);
            return worksheet.Range[address];
        }

        private static string BuildSortRangeCellAddress(int row, int column)
        {
            return BuildSortRangeColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26: for 28, 27 % 26 = 1
        /// gives "B", 27 / 26 = 1, then 0 % 26 gives "A", producing "AB"; zero or a negative number
        /// gives an empty string.
        /// </summary>
        private static string BuildSortRangeColumnAddress(int column)
        {
            var address = string.Empty;
            while (column > 0)
            {
                column -= 1;
                address = char.ConvertFromUtf32(65 + (column % 26)) + address;
                column /= 26;
            }
            return address;
        }

        /// <summary>
        /// Only more than one area counts as multiple; a null range returns false.
        /// </summary>
        private static bool HasMultipleAreas(Range range)
        {
            Areas areas = null;
            if (range == null)
            {
                return false;
            }

            areas = range.Areas;
            return areas != null && areas.Count > 1;
        }

        /// <summary>
        /// 解析列标识为列索引
        /// </summary>
        private static int ParseColumnIndex(string column)
        {
            if (string.IsNullOrWhiteSpace(column))
                return -1;

            // Letters are read as bijective base 26, the reverse of BuildSortRangeColumnAddress:
            // "ab" becomes "AB" and 1 * 26 + 2 = 28.
            column = column.Trim().ToUpper();
            int result = 0;

            foreach (char c in column)
            {
                if (c < 'A' || c > 'Z')
                    return -1;
                result = result * 26 + (c - 'A' + 1);
            }
            return result;
        }

        /// <summary>
        /// 收集排序行数据（处理合并单元格）
        /// </summary>
        private static List<SortRowData> CollectSortRows(Worksheet ws, Range targetRange, int sortColIndex, SortOptions options)
        {
            var targetDims = GetRangeDimensions(targetRange);
            int rowCount = targetDims.Rows;
            int colCount = targetDims.Cols;
            int startRow = targetRange.Row;
            int startCol = targetRange.Column;

            LogHelper.WriteLog($"CollectSortRows开始: 目标范围={targetRange.Address}, 行数={rowCount}, 列数={colCount}, 排序列={sortColIndex}");

            // 读取目标范围数据（一次I/O）
            var reader = new RangeReader(ws);
            // DisassembleMergedData indexes this array from [0, 0] by row and column offset within
            // targetRange, so it must have the same shape as the range.
            object[,] targetValues = reader.ReadValues(targetRange);

            // 【步骤1】识别范围内所有合并单元格
            var mergedCellMap = IdentifyMergedCells(ws, targetRange);

            // 【步骤2】解散合并单元格并复制影子数据
            List<SortRowData> sortRows = DisassembleMergedData(ws, targetRange, targetValues, mergedCellMap, sortColIndex);

            LogHelper.WriteLog($"CollectSortRows完成: 识别了{mergedCellMap.Count}个合并单元格，收集了{sortRows.Count}行数据");
            for (int i = 0; i < Math.Min(3, sortRows.Count); i++)
            {
                var row = sortRows[i];
                var values = new List<object>();
                for (int c = 0; c < Math.Min(3, colCount); c++)
                {
                    values.Add(row.RowValues[0, c] ?? "null");
                }
                LogHelper.WriteLog($"行{i}: 数据=[{string.Join(", ", values)}], 排序键={row.SortKey ?? "null"}");
            }

            return sortRows;
        }

        /// <summary>
        /// Reads Range.MergeCells in one call: true or false when the whole range agrees, and null
        /// both for a non-bool value, as Excel gives for a mixed range, and for any exception.
        /// </summary>
        private static bool? TryReadUniformMergeCells(Range rng)
        {
            try
            {
                var value = rng.MergeCells;
                if (value is bool merged)
                {
                    return merged;
                }

                return null;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"读取合并单元格状态失败，按混合状态处理: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 识别范围内所有合并单元格
        /// </summary>
        private static Dictionary<string, MergedCellInfo> IdentifyMergedCells(Worksheet ws, Range targetRange)
        {
            var mergedCellMap = new Dictionary<string, MergedCellInfo>();
            var identifiedMergeKeys = new HashSet<string>();
            var targetDims = GetRangeDimensions(targetRange);
            int rowCount = targetDims.Rows;
            int colCount = targetDims.Cols;
            int startRow = targetRange.Row;
            int startCol = targetRange.Column;


            LogHelper.WriteLog("开始识别合并单元格...");
            var uniformMergeState = TryReadUniformMergeCells(targetRange);
            // Only a definite false skips the cell-by-cell scan; true and null both scan every
            // cell.
            if (uniformMergeState == false)
            {
                LogHelper.WriteLog("目标范围内没有合并单元格，跳过逐格扫描");
                return mergedCellMap;
            }

            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    int actualRow = startRow + r;
                    int actualCol = startCol + c;
                    Range cell = null;
                    Range mergeArea = null;
                    cell = GetWorksheetCell(ws, actualRow, actualCol);
                    if (!ExcelUtil.IsMerged(cell))
                    {
                        continue;
                    }

                    mergeArea = ExcelUtil.MergeAreaOrSelf(cell);
                    var dims = GetRangeDimensions(mergeArea);
                    // The key is the merge area's top-left row and column plus its row and column
                    // span, for example B3:C5 gives "3,2,3,2"; DisassembleMergedData rebuilds the
                    // same string to look blocks up, so both formats must stay identical.
                    string mergeKey = $"{mergeArea.Row},{mergeArea.Column},{dims.Rows},{dims.Cols}";

                    // Every cell of a block leads to the same merge area, so the block is recorded
                    // only on the first cell found.
                    if (identifiedMergeKeys.Contains(mergeKey))
                    {
                        continue;
                    }

                    identifiedMergeKeys.Add(mergeKey);
                    // The value comes from the merge area's top-left cell, which can lie outside
                    // the target range when the block extends past it.
                    object mergedValue = GetWorksheetCell(ws, mergeArea.Row, mergeArea.Column).Value2;

                    var mergedCellInfo = new MergedCellInfo
                    {
                        IsMerged = true,
                        Value = mergedValue,
                        OriginalRect = new Rect(mergeArea.Row, mergeArea.Column,
                                        mergeArea.Row + dims.Rows - 1, mergeArea.Column + dims.Cols - 1),
                        RowSpan = dims.Rows,
                        ColSpan = dims.Cols,
                        MergeBlockId = mergeKey
                    };

                    mergedCellMap[mergeKey] = mergedCellInfo;

                    LogHelper.WriteLog($"识别合并单元格: {mergeKey}, 值={mergedValue}, 尺寸={dims.Rows}x{dims.Cols}");
                }
            }

            LogHelper.WriteLog($"识别完成: 共{mergedCellMap.Count}个合并单元格");
            return mergedCellMap;
        }


        /// <summary>
        /// 解散合并单元格并复制影子数据
        /// </summary>
        private static List<SortRowData> DisassembleMergedData(Worksheet ws, Range targetRange,
                                                              object[,] targetValues,
                                                              Dictionary<string, MergedCellInfo> mergedCellMap,
                                                              int sortColIndex)
        {
            // Builds one SortRowData per target row; cells inside a known merged block take the
            // block's value, so with A2:A4 merged holding "X", rows 2, 3 and 4 all carry "X" in
            // column A instead of blanks.
            var sortRows = new List<SortRowData>();
            var targetDims = GetRangeDimensions(targetRange);
            int rowCount = targetDims.Rows;
            int colCount = targetDims.Cols;
            int startRow = targetRange.Row;
            int startCol = targetRange.Column;


            LogHelper.WriteLog("开始解散合并单元格数据...");

            // With no merged blocks found, the per-cell COM lookups are skipped and the values
            // come straight from targetValues.
            bool hasMergedCells = mergedCellMap.Count > 0;
            for (int r = 0; r < rowCount; r++)
            {
                var rowData = new SortRowData
                {
                    OriginalRowIndex = r,
                    RowValues = new object[1, colCount]
                };

                int actualRow = startRow + r;
                MergedCellInfo rowSortMergedCell = null;

                // 遍历行内的每个单元格
                for (int c = 0; c < colCount; c++)
                {
                    int actualCol = startCol + c;
                    object cellValue = targetValues[r, c];

                    if (hasMergedCells)
                    {
                        Range cell = null;
                        Range mergeArea = null;
                        cell = GetWorksheetCell(ws, actualRow, actualCol);

                        if (ExcelUtil.IsMerged(cell))
                        {
                            mergeArea = ExcelUtil.MergeAreaOrSelf(cell);
                            var dims = GetRangeDimensions(mergeArea);
                            string mergeKey = $"{mergeArea.Row},{mergeArea.Column},{dims.Rows},{dims.Cols}";

                            if (mergedCellMap.TryGetValue(mergeKey, out MergedCellInfo mergedInfo))
                            {
                                cellValue = mergedInfo.Value;

                                // The block's first column attaches the merge info once on every
                                // row it covers, so ReassembleMergedCells can see where all of
                                // the block's rows landed after sorting.
                                if (mergeArea.Column == actualCol)
                                {
                                    rowData.MergedCells.Add(mergedInfo);
                                }

                                // When the sort column cell is merged, the row's sort key comes
                                // from the block, so every row the block covers gets the same key.
                                if (actualCol == sortColIndex)
                                {
                                    rowSortMergedCell = mergedInfo;
                                }
                            }
                        }
                    }

                    rowData.RowValues[0, c] = cellValue;
                }

                // 设置排序键
                if (rowSortMergedCell != null)
                {
                    // An anonymous object whose properties are read by name through reflection in
                    // TryGetValueFromSortKey, GetRowCountFromSortKey and
                    // GetOriginalValueFromSortKey; RowCount is the block's row span here and 1 for
                    // an unmerged cell.
                    rowData.SortKey = new
                    {
                        Value = rowSortMergedCell.Value,
                        RowCount = rowSortMergedCell.RowSpan,
                        OriginalValue = rowSortMergedCell.Value
                    };
                }
                else
                {
                    // Converts the absolute sort column to an offset in the row, for example start
                    // column 3 and sort column "E" (5) give index 2; SortRange has already checked
                    // that the column lies in the range.
                    object sortValue = targetValues[r, sortColIndex - startCol];
                    rowData.SortKey = new
                    {
                        Value = sortValue,
                        RowCount = 1,
                        OriginalValue = sortValue
                    };
                }

                sortRows.Add(rowData);
            }
            LogHelper.WriteLog($"解散完成: 共{sortRows.Count}行数据");
            return sortRows;
        }

        //以下方法不再使用


        /// <summary>
        /// 取出合并块并按尺寸降序排序（用于写回）
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="targetRange"></param>
        /// <param name="sortColIndex"></param>
        /// <returns></returns>
        private static List<MergeBlockInfo> IdentifyMergeBlocks(Worksheet ws, Range targetRange, int sortColIndex)
        {
            var mergeBlocks = new List<MergeBlockInfo>();
            var mergedCellMap = new Dictionary<string, MergedCellInfo>();
            var identifiedMergeKeys = new HashSet<string>();
            var targetDims = GetRangeDimensions(targetRange);
            int rowCount = targetDims.Rows;
            int colCount = targetDims.Cols;
            int startRow = targetRange.Row;
            int startCol = targetRange.Column;


            // 识别所有合并单元格
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    int actualRow = startRow + r;
                    int actualCol = startCol + c;
                    Range cell = null;
                    Range mergeArea = null;
                    cell = GetWorksheetCell(ws, actualRow, actualCol);

                    if (ExcelUtil.IsMerged(cell))
                    {
                        mergeArea = ExcelUtil.MergeAreaOrSelf(cell);
                        var dims = GetRangeDimensions(mergeArea);
                        string mergeKey = $"{mergeArea.Row},{mergeArea.Column},{dims.Rows},{dims.Cols}";

                        if (identifiedMergeKeys.Contains(mergeKey))
                        {
                            continue;
                        }

                        identifiedMergeKeys.Add(mergeKey);
                        object mergedValue = GetWorksheetCell(ws, mergeArea.Row, mergeArea.Column).Value2;

                        var mergedCellInfo = new MergedCellInfo
                        {
                            IsMerged = true,
                            Value = mergedValue,
                            OriginalRect = new Rect(mergeArea.Row, mergeArea.Column,
                                                   mergeArea.Row + dims.Rows - 1, mergeArea.Column + dims.Cols - 1),
                            RowSpan = dims.Rows,
                            ColSpan = dims.Cols
                        };

                        mergedCellMap[mergeKey] = mergedCellInfo;

                        LogHelper.WriteLog($"识别合并单元格: {mergeKey}, 值={mergedValue}, 尺寸={dims.Rows}x{dims.Cols}");
                    }
                }
            }

            // Ties in area are broken by top row, so two 2x2 blocks at rows 8 and 3 are ordered
            // row 3 first.
            var sortedMergedCells = mergedCellMap.Values.OrderByDescending(m => m.RowSpan * m.ColSpan).ThenBy(m => m.OriginalRect.R1).ToList();
            for (int i = 0; i < sortedMergedCells.Count; i++)
            {
                var mergedCell = sortedMergedCells[i];
                // A block starts at its own index and moves to j + 1 when an earlier, larger block
                // contains it: with A1:B3 (area 6), A5:B6 (4) and A1:A2 (2), the last one sits in
                // the first and gets level 1, the same as A5:B6, so both fall into one group.
                mergedCell.MergeLevel = i;

                // 检查是否被更高层级的合并区域包含
                for (int j = 0; j < i; j++)
                {
                    var higherLevelCell = sortedMergedCells[j];
                    if (IsContainedIn(mergedCell.OriginalRect, higherLevelCell.OriginalRect))
                    {
                        mergedCell.MergeLevel = j + 1;
                        break;
                    }
                }

                // This id form "Block_level_row_col" differs from the "row,col,rows,cols" key used
                // by DisassembleMergedData; GroupRowsByMergeBlocks matches blocks by rebuilding
                // the key from OriginalRect and spans, not by this id.
                mergedCell.MergeBlockId = $"Block_{mergedCell.MergeLevel}_{mergedCell.OriginalRect.R1}_{mergedCell.OriginalRect.C1}";
            }

            // 创建合并块
            foreach (var levelGroup in sortedMergedCells.GroupBy(m => m.MergeLevel))
            {
                var mergeBlock = new MergeBlockInfo
                {
                    BlockId = $"Level_{levelGroup.Key}",
                    MergeLevel = levelGroup.Key,
                    MergedCells = levelGroup.ToList()
                };

                // 设置排序键（基于该层级第一个合并单元格的值）
                var firstCell = levelGroup.First();
                // The group's key is the value of its first block, that is the largest block at
                // that level with the lowest top row.
                mergeBlock.SortKey = firstCell.Value;

                // 计算合并块矩形
                mergeBlock.BlockRect = CalculateBlockRect(mergeBlock.MergedCells);

                mergeBlocks.Add(mergeBlock);

                LogHelper.WriteLog($"创建合并块: {mergeBlock.BlockId}, 层级={mergeBlock.MergeLevel}, 排序键={mergeBlock.SortKey}");
            }

            return mergeBlocks;
        }

        /// <summary>
        /// 检查矩形A是否包含在矩形B中
        /// </summary>
        private static bool IsContainedIn(Rect rectA, Rect rectB)
        {
            return rectA.R1 >= rectB.R1 && rectA.R2 <= rectB.R2 &&
                   rectA.C1 >= rectB.C1 && rectA.C2 <= rectB.C2;
        }

        /// <summary>
        /// 计算合并块的矩形
        /// </summary>
        private static Rect CalculateBlockRect(List<MergedCellInfo> mergedCells)
        {
            if (mergedCells.Count == 0)
                return new Rect(0, 0, 0, 0);

            int minR1 = mergedCells.Min(m => m.OriginalRect.R1);
            int maxR2 = mergedCells.Max(m => m.OriginalRect.R2);
            int minC1 = mergedCells.Min(m => m.OriginalRect.C1);
            int maxC2 = mergedCells.Max(m => m.OriginalRect.C2);

            return new Rect(minR1, minC1, maxR2, maxC2);
        }

        /// <summary>
        /// 将原始行按合并块分组
        /// </summary>
        private static List<MergeRowData> GroupRowsByMergeBlocks(Worksheet ws, Range targetRange, List<MergeBlockInfo> mergeBlocks)
        {
            var mergeRows = new List<MergeRowData>();
            var targetDims = GetRangeDimensions(targetRange);
            int rowCount = targetDims.Rows;
            int colCount = targetDims.Cols;
            int startRow = targetRange.Row;
            int startCol = targetRange.Column;


            for (int r = 0; r < rowCount; r++)
            {
                var rowData = new MergeRowData
                {
                    OriginalRowIndex = r,
                    RowValues = new object[1, colCount]
                };

                int actualRow = startRow + r;

                // 读取行数据
                for (int c = 0; c < colCount; c++)
                {
                    int actualCol = startCol + c;
                    Range cell = null;
                    cell = GetWorksheetCell(ws, actualRow, actualCol);
                    rowData.RowValues[0, c] = cell.Value2;
                }

                // 确定该行所属的合并块
                rowData.ParentBlockId = DetermineParentBlock(actualRow, mergeBlocks);

                // 检查该行是否包含合并单元格
                for (int c = 0; c < colCount; c++)
                {
                    int actualCol = startCol + c;
                    Range cell = null;
                    Range mergeArea = null;
                    cell = GetWorksheetCell(ws, actualRow, actualCol);

                    if (ExcelUtil.IsMerged(cell))
                    {
                        mergeArea = ExcelUtil.MergeAreaOrSelf(cell);
                        var dims = GetRangeDimensions(mergeArea);
                        string mergeKey = $"{mergeArea.Row},{mergeArea.Column},{dims.Rows},{dims.Cols}";

                        // 查找该合并单元格
                        var mergedCell = mergeBlocks.SelectMany(b => b.MergedCells)
                            .FirstOrDefault(m =>
                            {
                                string key = $"{m.OriginalRect.R1},{m.OriginalRect.C1},{m.RowSpan},{m.ColSpan}";
                                return key == mergeKey;
                            });

                        if (mergedCell != null)
                        {
                            rowData.RowMergedCells.Add(mergedCell);
                        }
                    }
                }

                mergeRows.Add(rowData);
            }

            // 将行分配到对应的合并块
            foreach (var rowData in mergeRows)
            {
                var parentBlock = mergeBlocks.FirstOrDefault(b => b.BlockId == rowData.ParentBlockId);
                if (parentBlock != null)
                {
                    parentBlock.Rows.Add(rowData);
                }
            }

            return mergeRows;
        }


        /// <summary>
        /// 确定一行属于哪个合并块
        /// </summary>
        private static string DetermineParentBlock(int actualRow, List<MergeBlockInfo> mergeBlocks)
        {
            // 找到范围最小的、包含该行的合并块
            foreach (var block in mergeBlocks.OrderBy(b => b.MergeLevel))
            {
                if (actualRow >= block.BlockRect.R1 && actualRow <= block.BlockRect.R2)
                {
                    return block.BlockId;
                }
            }

            // 如果没有找到，返回默认块ID
            return "NoBlock";
        }

        /// <summary>
        /// 将原始行数据转换为排序行数据（扁平化处理）
        /// </summary>
        private static List<SortRowData> ConvertToSortRowData(List<MergeRowData> mergeRows)
        {
            var sortRows = new List<SortRowData>();

            foreach (var mergeRow in mergeRows)
            {
                var sortRow = new SortRowData
                {
                    OriginalRowIndex = mergeRow.OriginalRowIndex,
                    RowValues = mergeRow.RowValues,
                    MergedCells = mergeRow.RowMergedCells,
                    SortKey = mergeRow.ParentBlockId // 使用合并块ID作为排序键
                };

                sortRows.Add(sortRow);
            }

            return sortRows;
        }



        /// <summary>
        /// 排序行数据
        /// </summary>
        private static void SortRows(List<SortRowData> sortRows, SortOptions options)
        {
            LogHelper.WriteLog($"SortRows开始: 共{sortRows.Count}行数据，排序类型={options.Type}");

            switch (options.Type)
            {
                case SortType.ByRowCount:
                    LogHelper.WriteLog($"调用SortByRowCount方法");
                    SortByRowCount(sortRows, options);
                    break;
                case SortType.ByNumber:
                    LogHelper.WriteLog($"调用SortByValue方法 - 按数值排序");
                    SortByValue(sortRows, options);
                    break;
                case SortType.ByText:
                    LogHelper.WriteLog($"调用SortByValue方法 - 按文本排序");
                    SortByValue(sortRows, options);
                    break;
                case SortType.ByTime:
                    LogHelper.WriteLog($"调用SortByValue方法 - 按时间排序");
                    SortByValue(sortRows, options);
                    break;
                default:
                    LogHelper.WriteLog($"调用SortByValue方法 - 默认排序");
                    SortByValue(sortRows, options);
                    break;
            }

            LogHelper.WriteLog($"SortRows完成: 排序后共{sortRows.Count}行");
        }

        /// <summary>
        /// 按值排序 - 修正版本
        /// </summary>
        private static void SortByValue(List<SortRowData> sortRows, SortOptions options)
        {
            // 1. 首先按合并块分组
            var blocks = new Dictionary<string, List<SortRowData>>();

            foreach (var row in sortRows)
            {
                // A null Value becomes "" like a missing key, and the number 1 and the text "1"
                // share the text "1", so such rows fall into the same group.
                string blockId = GetOriginalValueFromSortKey(row.SortKey);
                if (!blocks.ContainsKey(blockId))
                {
                    blocks[blockId] = new List<SortRowData>();
                }
                blocks[blockId].Add(row);
            }

            LogHelper.WriteLog($"识别到{blocks.Count}个合并块");

            // 2. 对每个合并块内部按原始顺序排序（保持显示顺序）
            foreach (var block in blocks)
            {
                var blockRows = block.Value;
                LogHelper.WriteLog($"处理合并块 {block.Key}: 包含{blockRows.Count}行");

                // 按原始行索引排序，保持合并块内部的显示顺序
                blockRows.Sort((x, y) => x.OriginalRowIndex.CompareTo(y.OriginalRowIndex));
            }

            // 3. 对合并块整体进行排序
            var sortedBlocks = blocks.OrderBy(block =>
            {
                var firstRow = block.Value.FirstOrDefault();
                return firstRow?.SortKey ?? block.Key;
            }, new SortKeyComparer(options)).ToList();

            // 4. 重新构建排序后的行列表
            sortRows.Clear();
            foreach (var block in sortedBlocks)
            {
                sortRows.AddRange(block.Value);
                LogHelper.WriteLog($"合并块 {block.Key} 排序后位置: {sortRows.Count - block.Value.Count + 1} 到 {sortRows.Count}");
            }

            // 5. 更新OriginalRowIndex为排序后的显示位置
            for (int i = 0; i < sortRows.Count; i++)
            {
                sortRows[i].OriginalRowIndex = i;
            }
        }




        /// <summary>
        /// 按行数排序（特殊方法）- 修正版本
        /// </summary>
        private static void SortByRowCount(List<SortRowData> sortRows, SortOptions options)
        {
            var blocks = new Dictionary<string, List<SortRowData>>();

            // 1. 按合并块分组
            foreach (var row in sortRows)
            {
                string blockId = GetOriginalValueFromSortKey(row.SortKey);
                if (!blocks.ContainsKey(blockId))
                {
                    blocks[blockId] = new List<SortRowData>();
                }
                blocks[blockId].Add(row);
            }

            LogHelper.WriteLog($"识别到{blocks.Count}个合并块");

            // 2. 对每个合并块内部按原始顺序排序
            foreach (var block in blocks)
            {
                var blockRows = block.Value;
                LogHelper.WriteLog($"处理合并块 {block.Key}: 包含{blockRows.Count}行");

                // 保持合并块内部的原始顺序
                blockRows.Sort((x, y) => x.OriginalRowIndex.CompareTo(y.OriginalRowIndex));
            }

            // 3. 按行数对合并块排序
            IOrderedEnumerable<KeyValuePair<string, List<SortRowData>>> sortedBlocks = blocks.OrderBy(block =>
            {
                var firstRow = block.Value.FirstOrDefault();
                // LINQ defers the key selectors, so they and this log line run when ToList
                // enumerates the ordering.
                int rowCount = GetRowCountFromSortKey(firstRow?.SortKey);
                LogHelper.WriteLog($"合并块 {block.Key} 行数: {rowCount}");
                return rowCount;
            });

            // 4. 根据排序顺序调整
            LogHelper.WriteLog($"排序顺序: {options.Order}");
            if (options.Order == SortOrder.Descending)
            {
                LogHelper.WriteLog($"使用降序排序");
                // OrderByDescending replaces the earlier ascending order instead of refining it,
                // so the result is ordered only by row count, descending; LINQ ordering is stable,
                // so groups with equal counts keep their enumeration order.
                sortedBlocks = sortedBlocks.OrderByDescending(block =>
                {
                    var firstRow = block.Value.FirstOrDefault();
                    return GetRowCountFromSortKey(firstRow?.SortKey);

                });
            }
            else
            {
                LogHelper.WriteLog($"使用升序排序");
            }

            // 5. 重新构建排序后的行列表
            var orderedBlocks = sortedBlocks.ToList();
            sortRows.Clear();

            foreach (var block in orderedBlocks)
            {
                sortRows.AddRange(block.Value);
                LogHelper.WriteLog($"合并块 {block.Key} 排序后位置: {sortRows.Count - block.Value.Count + 1} 到 {sortRows.Count}");
            }

            // 6. 更新OriginalRowIndex
            for (int i = 0; i < sortRows.Count; i++)
            {
                sortRows[i].OriginalRowIndex = i;
            }
        }






        /// <summary>
        /// 比较两个排序键
        /// </summary>
        private static int CompareSortKeys(object key1, object key2, SortOptions options)
        {
            if (key1 == null && key2 == null)
                return 0;
            if (key1 == null)
                return -1;
            if (key2 == null)
                return 1;

            switch (options.Type)
            {
                case SortType.ByNumber:
                    return CompareAsNumbers(key1, key2, options);
                case SortType.ByText:
                    return CompareAsText(key1, key2, options);
                case SortType.ByTime:
                    return CompareAsTime(key1, key2);
                case SortType.ByRowCount:
                    return CompareAsRowCount(key1, key2);
                default:
                    return CompareAsText(key1, key2, options);
            }
        }

        /// <summary>
        /// 按数字比较
        /// </summary>
        private static int CompareAsNumbers(object key1, object key2, SortOptions options)
        {
            if (!TryGetValueFromSortKey(key1, out var num1))
                num1 = double.MinValue;

            if (!TryGetValueFromSortKey(key2, out var num2))
                num2 = double.MinValue;

            return num1.CompareTo(num2);
        }


        /// <summary>
        /// 从排序键中提取值
        /// </summary>
        private static bool TryGetValueFromSortKey(object sortKey, out double result)
        {
            result = 0;

            if (sortKey == null)
                return false;

            var valueProp = sortKey.GetType().GetProperty("Value");
            if (valueProp != null)
            {
                return TryConvertToNumber(valueProp.GetValue(sortKey), true, out result);
            }

            return TryConvertToNumber(sortKey, true, out result);
        }


        /// <summary>
        /// 按文本比较
        /// </summary>
        private static int CompareAsText(object key1, object key2, SortOptions options)
        {
            string text1 = key1?.ToString() ?? "";
            string text2 = key2?.ToString() ?? "";

            // Both branches compare ordinally; OrdinalIgnoreCase folds case without culture rules.
            if (options.CaseSensitive)
            {
                return string.Compare(text1, text2, StringComparison.Ordinal);
            }
            else
            {
                return string.Compare(text1, text2, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// 按时间比较
        /// </summary>
        private static int CompareAsTime(object key1, object key2)
        {
            if (!TryConvertToDateTime(key1, out var time1))
                time1 = DateTime.MinValue;

            if (!TryConvertToDateTime(key2, out var time2))
                time2 = DateTime.MinValue;

            return time1.CompareTo(time2);
        }

        /// <summary>
        /// 按行数比较
        /// </summary>
        private static int CompareAsRowCount(object key1, object key2)
        {
            int count1 = GetRowCountFromSortKey(key1);
            int count2 = GetRowCountFromSortKey(key2);
            return count1.CompareTo(count2);
        }

        /// <summary>
        /// 从排序键获取行数
        /// </summary>
        private static int GetRowCountFromSortKey(object sortKey)
        {
            if (sortKey == null)
                return 0;

            var rowCountProp = sortKey.GetType().GetProperty("RowCount");
            if (rowCountProp != null)
            {
                var obj = rowCountProp.GetValue(sortKey);
                if (obj is int rowCount)
                    return rowCount;
            }
            return 1; // 默认为1行
        }

        /// <summary>
        /// 从排序键获取原始值
        /// </summary>
        private static string GetOriginalValueFromSortKey(object sortKey)
        {
            if (sortKey == null)
                return "";

            var originalValueProp = sortKey.GetType().GetProperty("OriginalValue");
            if (originalValueProp != null)
            {
                return originalValueProp.GetValue(sortKey)?.ToString() ?? "";
            }
            return sortKey.ToString() ?? "";
        }

        /// <summary>
        /// 将行列索引转换为Excel地址
        /// </summary>
        private static string GetExcelAddress(int row, int col)
        {
            string colLetter = "";
            while (col > 0)
            {
                int digit = (col - 1) % 26;
                colLetter = (char)('A' + digit) + colLetter;
                col = (col - 1) / 26;
            }
            return $"{colLetter}{row}";
        }

        /// <summary>
        /// Accepts double, int, float and decimal directly, and strings through double.TryParse
        /// with the current culture when the flag is set; any other type, such as long, bool or
        /// DateTime, returns false.
        /// </summary>
        private static bool TryConvertToNumber(object value, bool treatNumericTextAsNumber, out double result)
        {
            result = 0;

            if (value == null)
                return false;

            // 直接支持各种数字类型
            if (value is double d) { result = d; return true; }
            if (value is int i) { result = i; return true; }
            if (value is float f) { result = f; return true; }
            if (value is decimal dec) { result = (double)dec; return true; }

            // 支持文本格式的数字
            if (treatNumericTextAsNumber && value is string s)
            {
                if (double.TryParse(s, out double parsed))
                {
                    result = parsed;
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// 尝试将值转换为DateTime
        /// </summary>
        private static bool TryConvertToDateTime(object value, out DateTime result)
        {
            result = DateTime.MinValue;

            if (value == null)
                return false;

            if (value is DateTime dt)
            {
                result = dt;
                return true;
            }

            // 支持Excel日期序列值
            if (value is double d && d > 0)
            {
                result = DateTime.FromOADate(d);
                return true;
            }

            // 支持文本格式的时间
            if (value is string s)
            {
                if (DateTime.TryParse(s, out DateTime parsed))
                {
                    result = parsed;
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// 写回排序数据（重建合并单元格）
        /// </summary>
        private static SortResult WriteSortedData(Microsoft.Office.Interop.Excel.Application app, Worksheet ws, Range targetRange, List<SortRowData> sortRows, SortOptions options)
        {
            var result = new SortResult
            {
                Success = true,
                Message = "数据写入完成",
                ProcessedRows = sortRows.Count
            };

            try
            {
                var targetDims = GetRangeDimensions(targetRange);
                int colCount = targetDims.Cols;
                int rowCount = sortRows.Count;

                LogHelper.WriteLog($"WriteSortedData开始: 目标范围={targetRange.Address}, 排序行数={rowCount}, 列数={colCount}");

                // 1. 取消原有合并并清空目标范围（旧合并不拆会遮住写到其下的行）
                targetRange.UnMerge();
                // ClearContents removes values and formulas but leaves formatting, so cell formats
                // stay in place while the values move.
                targetRange.ClearContents();

                // 2. 批量写入已排序的数据
                if (rowCount > 0 && colCount > 0)
                {
                    // 准备写入数据
                    object[,] writeValues = new object[rowCount, colCount];

                    for (int r = 0; r < rowCount; r++)
                    {
                        var sortedRow = sortRows[r];
                        for (int c = 0; c < colCount; c++)
                        {
                            writeValues[r, c] = sortedRow.RowValues[0, c];
                        }
                    }

                    // 写入目标范围
                    Range outputRange = null;
                    try
                    {
                        // The written block is rowCount by colCount from the target's top-left
                        // cell; rowCount equals the target's row count because
                        // DisassembleMergedData made one entry per row.
                        outputRange = GetWorksheetRange(
                            ws,
                            targetRange.Row,
                            targetRange.Column,
                            targetRange.Row + rowCount - 1,
                            targetRange.Column + colCount - 1);
                        // A single Value2 assignment writes the whole 2D array in one COM call.
                        outputRange.Value2 = writeValues;
                    }
                    finally
                    {
                        if (outputRange != null) RangeEngineer.ReleaseComObject(outputRange);
                    }
                }

                // 3. 重建合并单元格
                int restoredCount = ReassembleMergedCells(ws, targetRange, sortRows);

                result.Success = true;
                result.Message = $"成功写入 {result.ProcessedRows} 行数据，重新组合了 {restoredCount} 个合并单元格";

                LogHelper.WriteLog($"WriteSortedData完成: 处理了{result.ProcessedRows}行，重新组合了{restoredCount}个合并单元格");
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"写入数据失败: {ex.Message}";
                result.ProcessedRows = 0;
                LogHelper.WriteLog($"WriteSortedData异常: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// 重新组合合并单元格
        /// </summary>
        private static int ReassembleMergedCells(Worksheet ws, Range targetRange, List<SortRowData> sortRows)
        {
            int restoredCount = 0;
            var targetDims = GetRangeDimensions(targetRange);
            int colCount = targetDims.Cols;
            int startRow = targetRange.Row;
            int startCol = targetRange.Column;
            LogHelper.WriteLog($"开始重新组合合并单元格...");

            // 按合并单元格ID分组
            var mergedCellGroups = new Dictionary<string, List<SortRowData>>();
            foreach (var row in sortRows)
            {
                // Each block is attached to every row it covers, so a group holds the block's
                // rows inside the target range.
                foreach (var mergedCell in row.MergedCells)
                {
                    // MergeBlockId is the "row,col,rows,cols" key set in IdentifyMergedCells, so
                    // rows of the same block share a group.
                    string key = mergedCell.MergeBlockId;
                    if (!mergedCellGroups.ContainsKey(key))
                    {
                        mergedCellGroups[key] = new List<SortRowData>();
                    }
                    mergedCellGroups[key].Add(row);
                }
            }


            LogHelper.WriteLog($"识别到{mergedCellGroups.Count}个需要重新组合的合并单元格组");

            // 重新组合每个合并单元格组
            foreach (var group in mergedCellGroups)
            {
                string mergeKey = group.Key;
                var rows = group.Value;

                if (rows.Count == 0)
                {
                    continue;
                }

                // 获取合并信息（从第一行）
                var firstRowMergedCell = rows[0].MergedCells.FirstOrDefault(m => m.MergeBlockId == mergeKey);
                if (firstRowMergedCell == null) continue;

                // 按原始顺序排序这些行
                rows.Sort((x, y) => x.OriginalRowIndex.CompareTo(y.OriginalRowIndex));

                // 检查这些行是否在排序后是连续的（不能跨组合并）
                // A block reaching outside the target range has fewer rows here than its span.
                bool isContiguous = rows.Count == firstRowMergedCell.RowSpan;
                for (int i = 1; i < rows.Count; i++)
                {
                    if (rows[i].OriginalRowIndex != rows[i - 1].OriginalRowIndex + 1)
                    {
                        isContiguous = false;
                        break;
                    }
                }

                if (!isContiguous)
                {
                    LogHelper.WriteLog($"合并单元格组 {mergeKey} 行不连续，跳过重新组合");
                    continue;
                }

                // 计算合并范围（现在相对于目标范围）
                int mergeStartRow = startRow + rows[0].OriginalRowIndex;
                // startCol equals targetRange.Column, so the start column is the block's original
                // C1: blocks keep their columns and only move between rows; a block starting left
                // of the target never reaches here, because DisassembleMergedData attaches a block
                // only at its own first column.
                int mergeStartCol = startCol + (firstRowMergedCell.OriginalRect.C1 - targetRange.Column);
                int mergeEndRow = mergeStartRow + firstRowMergedCell.RowSpan - 1;
                int mergeEndCol = mergeStartCol + firstRowMergedCell.ColSpan - 1;

                LogHelper.WriteLog($"合并单元格组 {mergeKey}: 行数={rows.Count}, 起始行={mergeStartRow}, 结束行={mergeEndRow}, 列跨度={firstRowMergedCell.ColSpan}");

                // 检查范围是否有效
                if (mergeEndRow < startRow + sortRows.Count && mergeEndCol < startCol + colCount)
                {
                    Range mergeRange = null;

                    try
                    {
                        mergeRange = GetWorksheetRange(ws, mergeStartRow, mergeStartCol, mergeEndRow, mergeEndCol);

                        LogHelper.WriteLog($"合并前range地址: {mergeRange.Address}");

                        // 1. 首先确保范围没有合并
                        try
                        {
                            // UnMerge failures are only logged, so the merge is still attempted.
                            mergeRange.UnMerge();
                            LogHelper.WriteLog($"取消合并后range地址: {mergeRange.Address}");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog($"取消合并失败（可能本来就没有合并）: {ex.Message}");
                        }

                        // 2. 执行合并
                        try
                        {
                            mergeRange.Merge();
                            LogHelper.WriteLog($"合并后range地址: {mergeRange.Address}");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog($"合并时出错: {ex.Message}");
                        }

                        // 3. 设置合并单元格的值
                        try
                        {
                            // The value is set from the block's captured value after merging,
                            // whatever Merge left in the top-left cell.
                            mergeRange.Value2 = firstRowMergedCell.Value;
                            LogHelper.WriteLog($"设置值后range地址: {mergeRange.Address}");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog($"设置合并单元格值失败: {ex.Message}");
                            // 尝试直接设置，重新获取range
                            Range valueRange = null;
                            try
                            {
                                valueRange = GetWorksheetRange(ws, mergeStartRow, mergeStartCol, mergeEndRow, mergeEndCol);
                                valueRange.Value2 = firstRowMergedCell.Value;
                                LogHelper.WriteLog($"使用新range设置值成功: {valueRange.Address}");
                            }
                            catch (Exception ex2)
                            {
                                LogHelper.WriteLog($"使用新range设置值也失败: {ex2.Message}");
                            }
                            finally
                            {
                                if (valueRange != null) RangeEngineer.ReleaseComObject(valueRange);
                            }
                        }

                        // The count increases once the range is resolved, even when the inner
                        // Merge or value step failed and was only logged.
                        restoredCount++;

                        // 计算单元格地址
                        string startColLetter = GetExcelAddress(mergeStartRow, mergeStartCol);
                        string endColLetter = GetExcelAddress(mergeEndRow, mergeEndCol);
                        string location = (startColLetter == endColLetter) ? startColLetter : $"{startColLetter}:{endColLetter}";

                        LogHelper.WriteLog($"重新组合合并单元格: {mergeKey}, 位置={location}, 值={firstRowMergedCell.Value}");


                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteLog($"重新组合合并单元格失败 {mergeKey}: {ex.Message}");
                    }
                    finally
                    {
                        if (mergeRange != null) RangeEngineer.ReleaseComObject(mergeRange);
                    }
                }
                else
                {
                    LogHelper.WriteLog($"合并单元格 {mergeKey} 超出范围，跳过重新组合");
                }
            }

            LogHelper.WriteLog($"重新组合完成: 共创建了{restoredCount}个合并单元格");
            return restoredCount;
        }

        /// <summary>
        /// 按数值升序排序
        /// </summary>
        public static SortResult SortByNumberAscending(Microsoft.Office.Interop.Excel.Application app, Range targetRange,
                                                       string sortColumn)
        {
            // Each wrapper below fixes Type and Order in a new SortOptions and passes it to
            // SortRange.
            var options = new SortOptions
            {
                Type = SortType.ByNumber,
                Order = SortOrder.Ascending
            };
            return SortRange(app, targetRange, sortColumn, options);
        }

        /// <summary>
        /// 按数值降序排序
        /// </summary>
        public static SortResult SortByNumberDescending(Microsoft.Office.Interop.Excel.Application app, Range targetRange,
                                                        string sortColumn)
        {
            var options = new SortOptions
            {
                Type = SortType.ByNumber,
                Order = SortOrder.Descending
            };
            return SortRange(app, targetRange, sortColumn, options);
        }

        /// <summary>
        /// 按文本升序排序
        /// </summary>
        public static SortResult SortByTextAscending(Microsoft.Office.Interop.Excel.Application app, Range targetRange,
                                                     string sortColumn, bool caseSensitive = false)
        {
            // CaseSensitive only changes the comparison in CompareAsText.
            var options = new SortOptions
            {
                Type = SortType.ByText,
                Order = SortOrder.Ascending,
                CaseSensitive = caseSensitive
            };
            return SortRange(app, targetRange, sortColumn, options);
        }

        /// <summary>
        /// 按文本降序排序
        /// </summary>
        public static SortResult SortByTextDescending(Microsoft.Office.Interop.Excel.Application app, Range targetRange,
                                                      string sortColumn, bool caseSensitive = false)
        {
            var options = new SortOptions
            {
                Type = SortType.ByText,
                Order = SortOrder.Descending,
                CaseSensitive = caseSensitive
            };
            return SortRange(app, targetRange, sortColumn, options);
        }

        /// <summary>
        /// 按时间升序排序
        /// </summary>
        public static SortResult SortByTimeAscending(Microsoft.Office.Interop.Excel.Application app,Range targetRange,
                                                     string sortColumn)
        {
            var options = new SortOptions
            {
                Type = SortType.ByTime,
                Order = SortOrder.Ascending
            };
            return SortRange(app, targetRange, sortColumn, options);
        }

        /// <summary>
        /// 按时间降序排序
        /// </summary>
        public static SortResult SortByTimeDescending(Microsoft.Office.Interop.Excel.Application app,Range targetRange,
                                                      string sortColumn)
        {
            var options = new SortOptions
            {
                Type = SortType.ByTime,
                Order = SortOrder.Descending
            };
            return SortRange(app, targetRange, sortColumn, options);
        }

        /// <summary>
        /// 自定义排序键比较器
        /// </summary>
        private class SortKeyComparer : IComparer<object>
        {
            private readonly SortOptions _options;

            public SortKeyComparer(SortOptions options)
            {
                _options = options;
            }

            /// <summary>
            /// Descending order negates the ascending comparison, which also moves null keys from
            /// first to last.
            /// </summary>
            public int Compare(object x, object y)
            {
                int result = CompareSortKeys(x, y, _options);
                return _options.Order == SortOrder.Descending ? -result : result;
            }
        }
    }
}
