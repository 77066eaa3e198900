/*
 * Turns the active Excel selection into text blocks for copying, one block per contiguous area.
 * Extract first narrows the selection with UsedVisibleRange and checks its size and area count.
 * For each area, it then builds rows of normalised display text, optionally leaving out hidden
 * rows and columns, and joins them with CopyTextService.BuildTableText. The result counts copied
 * and skipped cells, and any exception becomes a failed result. The selection and Areas COM
 * objects are released in finally blocks.
 */
using System;
using System.Collections.Generic;
using Miravik.Common;
using Miravik.Mix.Common;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Component
{
    /// <summary>
    /// 从当前 Excel 选区提取“复制文本”结果。
    /// </summary>
    public static class ExcelCopyTextExtractor
    {
        /// <summary>
        /// Passed to UsedVisibleRange and IsRangeTooLarge. Going over it only writes a log line in
        /// IsRangeTooLarge.
        /// </summary>
        private const long MaxCopyTextCells = 100000;
        /// <summary>
        /// Going over this only writes a log line. It does not stop the extraction.
        /// </summary>
        private const int MaxCopyTextAreas = 1000;

        /// <summary>
        /// Rejects counts of zero or below and counts above int.MaxValue, so the per-area arrays
        /// sized count + 1 and the 1-based loops stay valid.
        /// </summary>
        private static int GetDimensionCount(Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
            {
                throw new InvalidOperationException("无法获取选区" + dimensionName + "。");
            }

            long count = Miravik.Common.ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName);
            if (count <= 0 || count > int.MaxValue)
            {
                throw new InvalidOperationException("选区" + dimensionName + "无效。");
            }
            return (int)count;
        }

        /// <summary>
        /// 读取 Excel 当前选区文本，可按选项跳过隐藏行/列。
        /// </summary>
        public static CopyTextExtractionResult Extract(CopyTextOptions options)
        {
            var result = new CopyTextExtractionResult();
            // Only areas that produce non-blank text take a number. If area 1 is blank and area 2
            // has text, area 2 gets Order 0.
            int order = 0;
            Range selection = null;

            try
            {
                var xlApp = ExcelHandler.Instance?.xlApp;
                if (xlApp == null)
                {
                    return CopyTextExtractionResult.Fail("无法获取当前 Excel 窗口。");
                }
                // The selection is null when it is not a Range, and also when UsedVisibleRange
                // returns nothing usable, in which case the user is asked to select cells.
                selection = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(xlApp.Selection as Range, MaxCopyTextCells);
                if (selection == null)
                {
                    return CopyTextExtractionResult.Fail("请先选择要复制的单元格区域。");
                }

                // Given IsRangeTooLarge, this fails only when counting the cells throws, since a
                // large count is just logged.
                if (IsRangeTooLarge(selection, MaxCopyTextCells))
                {
                    return CopyTextExtractionResult.Fail("选区过大，已跳过复制文本。");
                }
                if (!HasSupportedAreaCount(selection))
                {
                    return CopyTextExtractionResult.Fail("选区包含过多不连续区域，请缩小选区后再复制文本。");
                }

                Areas areas = null;
                try
                {
                    areas = selection.Areas;
                    int areaCount = areas.Count;
                    // COM collections are 1-based, so areas run from 1 to areaCount.
                    for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                    {
                        Range rows = null;
                        Range columns = null;
                        Range cells = null;
                        var area = areas[areaIndex];
                        rows = area.Rows;
                        columns = area.Columns;
                        cells = area.Cells;

                        var rowItems = new List<IList<string>>();
                        // An invalid row or column count throws here, and the outer catch fails
                        // the whole extraction, not just this area.
                        int rowCount = GetDimensionCount(rows, "行数");
                        int colCount = GetDimensionCount(columns, "列数");
                        bool[] hiddenRows = null;
                        bool[] hiddenColumns = null;

                        if (!options.IncludeHiddenRowsColumns)
                        {
                            // The arrays have one extra slot so 1-based indices map directly,
                            // leaving index 0 unused.
                            hiddenRows = new bool[rowCount + 1];
                            for (int rowIndex = 1; rowIndex <= rowCount; rowIndex++)
                            {
                                Range row = null;
                                try
                                {
                                    // A row's hidden state is read from the entire sheet row of
                                    // the area's first cell in that row. A null row or a read
                                    // error counts as hidden, so its cells are skipped rather than
                                    // copied.
                                    row = (cells[rowIndex, 1] as Range)?.EntireRow;
                                    hiddenRows[rowIndex] = row == null || ReadComBool(row.Hidden, true);
                                }
                                catch (Exception ex)
                                {
                                    hiddenRows[rowIndex] = true;
                                    LogHelper.Info($"页面回调读取隐藏行状态失败，已跳过该行: {ex.Message}");
                                }
                            }

                            hiddenColumns = new bool[colCount + 1];
                            for (int colIndex = 1; colIndex <= colCount; colIndex++)
                            {
                                Range col = null;
                                try
                                {
                                    // Columns follow the same rule, taken from the area's first
                                    // row.
                                    col = (cells[1, colIndex] as Range)?.EntireColumn;
                                    hiddenColumns[colIndex] = col == null || ReadComBool(col.Hidden, true);
                                }
                                catch (Exception ex)
                                {
                                    hiddenColumns[colIndex] = true;
                                    LogHelper.Info($"页面回调读取隐藏列状态失败，已跳过该列: {ex.Message}");
                                }
                            }
                        }

                        for (int rowIndex = 1; rowIndex <= rowCount; rowIndex++)
                        {
                            var colItems = new List<string>();
                            bool rowHasContent = false;
                            for (int colIndex = 1; colIndex <= colCount; colIndex++)
                            {
                                Microsoft.Office.Interop.Excel.Range cell = cells[rowIndex, colIndex] as Microsoft.Office.Interop.Excel.Range;
                                // A null cell is dropped without being counted as copied or
                                // skipped.
                                if (cell == null)
                                {
                                    continue;
                                }

                                // hiddenRows is non-null only when hidden cells are excluded, and
                                // hiddenColumns is always filled in that same branch.
                                if (hiddenRows != null && (hiddenRows[rowIndex] || hiddenColumns[colIndex]))
                                {
                                    // Counts each hidden cell. In a 3×3 area with one hidden row,
                                    // 3 cells are skipped and 6 are copied.
                                    result.SkippedCount++;
                                    continue;
                                }

                                rowHasContent = true;
                                result.SourceCount++;
                                // cell.Text gives the displayed, formatted text, so numbers keep
                                // their on-screen format.
                                colItems.Add(CopyTextService.NormalizeText(Convert.ToString(cell.Text), options));
                            }

                            // A row whose cells are all hidden or null is dropped entirely, while
                            // hidden columns only shorten the rows.
                            if (rowHasContent)
                            {
                                rowItems.Add(colItems);
                            }
                        }

                        string sourceText = CopyTextService.BuildTableText(rowItems, options);
                        // An area whose joined text is blank adds no block and takes no order
                        // number.
                        if (!string.IsNullOrWhiteSpace(sourceText))
                        {
                            result.Blocks.Add(new CopyTextBlock { Text = sourceText, Order = order++ });
                        }
                    }
                }
                finally
                {
                    // Areas is released here even when an area throws partway through.
                    if (areas != null && System.Runtime.InteropServices.Marshal.IsComObject(areas))
                    {
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(areas);
                    }
                }

                // Fails when every area came out blank, even if SourceCount is above zero.
                if (result.Blocks.Count == 0)
                {
                    return CopyTextExtractionResult.Fail("选区中没有可复制的文本。");
                }

                result.Message = $"已提取 {result.SourceCount} 个单元格。";
                return result;
            }
            catch (Exception ex)
            {
                return CopyTextExtractionResult.Fail($"提取 Excel 文本失败：{ex.Message}");
            }
            finally
            {
                if (selection != null && System.Runtime.InteropServices.Marshal.IsComObject(selection))
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(selection);
                }
            }
        }

        /// <summary>
        /// Returns true only for a null range or when counting throws. A count over maxCells is
        /// logged, and false is returned.
        /// </summary>
        private static bool IsRangeTooLarge(Range range, long maxCells)
        {
            try
            {
                if (range == null)
                {
                    return true;
                }

                long cellCount = ReadRangeCountWithFallback(range);
                if (cellCount > maxCells)
                {
                    LogHelper.Info($"页面回调选区包含 {cellCount:N0} 个单元格，超过提示阈值 {maxCells:N0}，将继续按分段/顺序路径执行。");
                }
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"页面回调统计区域大小失败，按超大区域处理: {ex.Message}");
                return true;
            }
        }

        private static long ReadRangeCountWithFallback(Range range)
        {
            if (range == null)
            {
                return 0;
            }

            return Miravik.Common.ExcelRangeMetrics.GetCellCount(range);
        }

        /// <summary>
        /// Returns false when there are no areas or when reading them fails. A count above
        /// MaxCopyTextAreas is only logged.
        /// </summary>
        private static bool HasSupportedAreaCount(Range range)
        {
            if (range == null)
            {
                return false;
            }

            Areas areas = null;
            try
            {
                areas = range.Areas;
                int count = areas == null ? 0 : areas.Count;
                if (count > MaxCopyTextAreas)
                {
                    LogHelper.Info($"复制文本选区包含 {count} 个不连续区域，将按区域顺序处理，执行时间可能较长。");
                }
                return count > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Error("统计复制文本选区的 Area 数量失败，已取消复制", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads a COM value as a bool: it takes a real bool, the text "True" or "False", or
        /// integer text where any non-zero value is true. For example, -1 gives true and 0 gives
        /// false. Null, other text and conversion errors return defaultValue, which is true for the
        /// hidden checks above.
        /// </summary>
        private static bool ReadComBool(object value, bool defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }

            if (value is bool)
            {
                return (bool)value;
            }

            try
            {
                string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                if (bool.TryParse(text, out bool boolValue))
                {
                    return boolValue;
                }

                if (int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int intValue))
                {
                    return intValue != 0;
                }
            }
            catch
            {
                return defaultValue;
            }

            return defaultValue;
        }
    }
}
