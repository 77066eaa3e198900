/*
 * Finds every cell in the active sheet's used range whose text equals the active cell's text, then
 * either highlights those cells inside an undo transaction or selects them as one multi-area
 * range. ProcessFocusSameValue drives the whole flow. GetTargetValue reads the key, and
 * FindMatchingCellsWithRangeEngine reads the used range once into an array and builds a boolean
 * mask. That mask and the range it was built from then go together to
 * ApplyHighlightWithRangeEngine or SelectMatchingCellsWithRangeEngine. The mask's cells line up
 * with that range's cells, so the two must come from the same search. The searched range belongs
 * to ProcessFocusSameValue and is released in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Miravik.Common;
using Miravik.Excel.RangeEngine;
using Miravik.Mix.Common;

namespace Miravik.Excel.Component
{
    /// <summary>
    /// 关注相同值功能的静态帮助类
    /// </summary>
    public static class FocusSameValueHelper
    {
        /// <summary>
        /// Upper limit on used-range cells. A larger sheet is not searched, and the search reports
        /// a match count of -1, which the caller turns into a "too large" result.
        /// </summary>
        private const long MAX_FOCUS_SAME_VALUE_CELLS = 200000;
        /// <summary>
        /// Used only for logging. Above this many rectangles the selection still goes ahead; only
        /// an informational line is written.
        /// </summary>
        private const int MAX_FOCUS_SAME_VALUE_SELECTION_AREAS = 1000;

        /// <summary>
        /// Returns 0 for null. If the size cannot be read it returns long.MaxValue, so the size
        /// check in FindMatchingCellsWithRangeEngine treats the range as too large rather than
        /// searching it.
        /// </summary>
        private static long GetRangeCellCount(Range range)
        {
            if (range == null) return 0;
            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("FocusSameValueHelper.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Returns 0 for null or on failure. DuplicateRangeForOwnedRelease treats 0 as "cannot
        /// duplicate".
        /// </summary>
        private static long GetRangeRowCount(Range range)
        {
            Range rows = null;
            try
            {
                rows = (range != null) ? range.Rows : null;
                return rows != null ? ExcelRangeMetrics.GetDimensionCount(rows, "行数", long.MaxValue) : 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("FocusSameValue row count failed, continue without row count: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Works like GetRangeRowCount but counts columns; 0 again means unknown or empty.
        /// </summary>
        private static long GetRangeColumnCount(Range range)
        {
            Range columns = null;
            try
            {
                columns = (range != null) ? range.Columns : null;
                return columns != null ? ExcelRangeMetrics.GetDimensionCount(columns, "列数", long.MaxValue) : 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("FocusSameValue column count failed, continue without column count: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Rebuilds the same rectangle as a fresh Range from an A1 address, giving the caller its
        /// own COM reference to release. Example: a range starting at row 3, column 2 with 4 rows
        /// and 3 columns gives end row 6 and end column 4, so the address is "B3:D6". Returns null
        /// when a count is 0, when an end falls outside int, or on any exception.
        /// </summary>
        private static Range DuplicateRangeForOwnedRelease(Worksheet worksheet, Range range)
        {
            if (worksheet == null || range == null) return null;

            try
            {
                long rowCount = GetRangeRowCount(range);
                long columnCount = GetRangeColumnCount(range);
                if (rowCount <= 0 || columnCount <= 0) return null;

                long endRow = range.Row + rowCount - 1;
                long endColumn = range.Column + columnCount - 1;
                // Checked before the casts to int below so that an out-of-range end cannot wrap
                // into a wrong address.
                if (endRow > int.MaxValue || endColumn > int.MaxValue) return null;

                string address = BuildCellAddress(range.Row, range.Column) + ":" +
                                 BuildCellAddress((int)endRow, (int)endColumn);
                return worksheet.Range[address];
            }
            catch (Exception ex)
            {
                LogHelper.Info($"FocusSameValue duplicate used range failed: {ex.Message}");
                return null;
            }
        }

        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns a 1-based column number into letters. Example with 28: the value drops to 27, 27 %
        /// 26 = 1 gives 'B', and 27 / 26 = 1. That 1 drops to 0, giving 'A', so the result is "AB".
        /// A column of zero or less gives an empty string.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            string address = string.Empty;
            while (column > 0)
            {
                // Stepping to a 0-based digit first makes 26 map to "Z" (25 → 'Z', then 25 / 26 =
                // 0) instead of carrying into an extra letter.
                column--;
                address = ((char)('A' + column % 26)) + address;
                column /= 26;
            }
            return address;
        }

        /// <summary>
        /// 静态方法：处理关注相同值的完整流程
        /// </summary>
        /// <param name="xlApp">Excel应用程序实例</param>
        /// <param name="activeCell">当前激活单元格</param>
        /// <param name="operationMode">操作模式："mark"标记模式，"select"选择模式</param>
        /// <param name="highlightColor">高亮颜色（HTML格式，如"#FFFF00"）</param>
        /// <param name="noMarkWhenNotFound">未找到相同值时是否跳过标记</param>
        /// <param name="ignoreSpaces">是否忽略空格查找</param>
        /// <returns>处理结果</returns>
        public static FocusSameValueResult ProcessFocusSameValue(
            Microsoft.Office.Interop.Excel.Application xlApp,
            Range activeCell,
            string operationMode,
            string highlightColor,
            bool noMarkWhenNotFound,
            bool ignoreSpaces)
        {
            // A non-null undoToken means an undo transaction is open that the catch block must
            // still close.
            string undoToken = null;
            // Set just before formatting is written, so the catch block can tell whether cells may
            // already have changed.
            bool mutationStarted = false;
            Range matchingCells = null;
            Worksheet worksheet = null;
            // The context spans the whole operation, and its Stopwatch supplies the elapsed time
            // for the completion log.
            using (var perfScope = new ExcelAppContext(xlApp))
            {
            try
            {
                LogHelper.Info("开始处理关注相同值设置，模式: " + operationMode);

                // 确定目标值（忽略空格处理）
                string targetValue = GetTargetValue(activeCell, ignoreSpaces);
                // A blank cell, an unreadable value, or (with ignoreSpaces) a value of only spaces
                // ends here before the sheet is scanned.
                if (string.IsNullOrEmpty(targetValue))
                {
                    return new FocusSameValueResult
                    {
                        Success = false,
                        Message = "当前激活单元格没有有效数据",
                        ProcessedCount = 0
                    };
                }

                LogHelper.Info("查找目标值: '" + targetValue + "'");

                // 获取工作表
                worksheet = activeCell.Worksheet;

                // 查找所有匹配的单元格（使用RangeEngine优化）
                var matchResult = FindMatchingCellsWithRangeEngine(worksheet, targetValue, ignoreSpaces);
                // Item1 is the match mask, Item2 is the range it covers (released in finally), and
                // Item3 is the match count, where -1 means the used range was too large.
                bool[,] matchingMask = matchResult.Item1;
                matchingCells = matchResult.Item2;
                int totalMatches = matchResult.Item3;

                if (totalMatches < 0)
                {
                    return new FocusSameValueResult
                    {
                        Success = false,
                        Message = "搜索区域过大，已跳过处理",
                        ProcessedCount = 0
                    };
                }

                // A failed search also reports 0, so it ends up here as "not found".
                // noMarkWhenNotFound decides whether that counts as success.
                if (totalMatches == 0)
                {
                    if (noMarkWhenNotFound) return new FocusSameValueResult
                    {
                        Success = true,
                        Message = "未找到与 '" + targetValue + "' 相同的值，已跳过处理",
                        ProcessedCount = 0
                    };
                    else return new FocusSameValueResult
                    {
                        Success = false,
                        Message = "未找到与 '" + targetValue + "' 相同的值",
                        ProcessedCount = 0
                    };
                }

                // The active cell always matches itself, so a count of one means no other cell
                // shares its value.
                if (totalMatches == 1 && noMarkWhenNotFound)
                {
                    return new FocusSameValueResult
                    {
                        Success = true,
                        Message = "只找到当前单元格本身，已跳过处理",
                        ProcessedCount = 0
                    };
                }

                // 根据操作模式处理
                if (operationMode == "mark")
                {
                    // 标记模式：应用高亮（批量处理优化）
                    undoToken = UnDoManager.Begin("IxmeZo");
                    // Also stores the open token in UnDoManager's static token field, which is
                    // shared with other code that reads it.
                    UnDoManager.token = undoToken;
                    // The snapshot covers the whole searched range, not just the matches, and is
                    // taken before any formatting is written. The positional boolean flags choose
                    // what the snapshot records.
                    UnDoManager.SnapshotRange(
                        undoToken,
                        worksheet.Name,
                        matchingCells,
                        UnDoOperationType.SetFocus,
                        null,
                        false, false, false, false, false,
                        true, false, false, true, false,
                        false, false, false, false);
                    string snapshotIssue;
                    // If the snapshot cannot restore the cells exactly, the transaction is dropped
                    // and the method returns before anything is changed.
                    if (!UnDoManager.CanRestoreExactly(undoToken, out snapshotIssue))
                    {
                        UnDoManager.Abort(undoToken);
                        undoToken = null;
                        return new FocusSameValueResult
                        {
                            Success = false,
                            Message = "无法创建完整撤销快照：" + snapshotIssue,
                            ProcessedCount = 0
                        };
                    }
                    // Set before highlighting so that an exception partway through commits the
                    // partial undo, keeping already-written colors undoable, instead of aborting
                    // it.
                    mutationStarted = true;
                    ApplyHighlightWithRangeEngine(worksheet, matchingCells, matchingMask, highlightColor);
                    UnDoManager.Commit(undoToken, "撤销 关注相同值标记 操作");
                    // Cleared so the catch block cannot close this transaction a second time.
                    undoToken = null;
                }
                else if (operationMode == "select")
                {
                    // 选择模式：选中所有匹配的单元格
                    string selectMessage;
                    // The helper returns false with its own message for every failure path,
                    // including an empty union or a rejected selection.
                    if (!SelectMatchingCellsWithRangeEngine(xlApp, worksheet, matchingCells, matchingMask, out selectMessage))
                    {
                        return new FocusSameValueResult
                        {
                            Success = false,
                            Message = selectMessage,
                            ProcessedCount = 0
                        };
                    }
                }

                // totalMatches counts cells, not the rectangles that were highlighted or selected.
                LogHelper.Info(string.Format("关注相同值处理完成，处理了 {0} 个单元格，耗时: {1}ms",
                    totalMatches, perfScope.Stopwatch.ElapsedMilliseconds));

                return new FocusSameValueResult
                {
                    Success = true,
                    Message = string.Format("成功处理了 {0} 个与 '{1}' 相同的单元格", totalMatches, targetValue),
                    ProcessedCount = totalMatches
                };
            }
            catch (Exception ex)
            {
                // On an exception, any open undo transaction is closed here so it is not left
                // dangling.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    if (mutationStarted)
                    {
                        // Commit rather than abort, because some cells may already be recolored
                        // and must stay undoable.
                        UnDoManager.Commit(undoToken, "撤销 未完成的关注相同值标记 操作");
                    }
                    else
                    {
                        UnDoManager.Abort(undoToken);
                    }
                    undoToken = null;
                }

                LogHelper.Error("处理关注相同值设置失败: " + ex.Message, ex);
                return new FocusSameValueResult
                {
                    Success = false,
                    Message = "处理失败: " + ex.Message,
                    ProcessedCount = 0
                };
            }
            finally
            {
                // Releases the caller-owned duplicate range on every exit path, including early
                // returns.
                if (matchingCells != null && System.Runtime.InteropServices.Marshal.IsComObject(matchingCells))
                {
                    ReleaseComObjectSafely(matchingCells);
                }
            }
            }
        }

        /// <summary>
        /// 获取目标值（处理空格选项）
        /// </summary>
        private static string GetTargetValue(Range activeCell, bool ignoreSpaces)
        {
            // Converts Value2 to text with ToString. CreateTargetValueMask uses the same
            // conversion, so numbers and dates compare in matching text form. Trim removes only
            // leading and trailing whitespace, never inner spaces.
            try
            {
                object cellValue = activeCell.Value2;
                if (cellValue != null)
                {
                    string targetValue = cellValue.ToString();
                    return ignoreSpaces ? targetValue.Trim() : targetValue;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("获取目标值失败: " + ex.Message);
            }
            // Returned for a null value or a read failure; the caller reads it as "no valid data".
            return string.Empty;
        }

        /// <summary>
        /// 查找所有匹配的单元格（使用RangeEngine高性能优化）
        /// </summary>
        private static ValueTuple<bool[,], Range, int> FindMatchingCellsWithRangeEngine(
            Worksheet worksheet, string targetValue, bool ignoreSpaces)
        {
            // The tuple holds the mask, the owned range it covers, and the match count, with -1
            // meaning too large.
            Range usedRange = null;
            try
            {
                // 获取使用的范围
                usedRange = (Range)worksheet.UsedRange;
                // An empty result is reported as zero matches.
                if (usedRange == null)
                    return new ValueTuple<bool[,], Range, int>(new bool[0, 0], null, 0);

                // An unreadable size also lands here, because GetRangeCellCount returns
                // long.MaxValue on failure.
                if (GetRangeCellCount(usedRange) > MAX_FOCUS_SAME_VALUE_CELLS)
                {
                    LogHelper.Warning("关注相同值搜索区域过大，已跳过处理");
                    return new ValueTuple<bool[,], Range, int>(new bool[0, 0], null, -1);
                }

                LogHelper.Info($"搜索区域: {usedRange.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1]}, 行数: {GetRangeRowCount(usedRange)}, 列数: {GetRangeColumnCount(usedRange)}");

                // The mask built below is laid out over this duplicate's cells, and the duplicate
                // is what gets handed back for the later steps.
                Range matchingCells = DuplicateRangeForOwnedRelease(worksheet, usedRange);
                if (matchingCells == null)
                    return new ValueTuple<bool[,], Range, int>(new bool[0, 0], null, 0);

                // 批量读取值
                var rangeReader = new RangeReader(worksheet);
                // One bulk read; the mask takes its dimensions from this array.
                object[,] values = rangeReader.ReadValues(matchingCells);  // 一次性读取

                // 使用纯数组操作高效匹配
                bool[,] matchMask = CreateTargetValueMask(values, targetValue, ignoreSpaces);

                // 统计匹配数量
                int matchCount = CountTrueMask(matchMask);

                LogHelper.Info($"使用RangeEngine找到 {matchCount} 个匹配的单元格");

                return new ValueTuple<bool[,], Range, int>(matchMask, matchingCells, matchCount);
            }
            catch (Exception ex)
            {
                LogHelper.Error("使用RangeEngine查找匹配单元格失败: " + ex.Message, ex);
                // Any failure looks like zero matches to the caller, so it reaches the "not found"
                // branch.
                return new ValueTuple<bool[,], Range, int>(new bool[0, 0], null, 0);
            }
        }

        /// <summary>
        /// Cells are compared ordinally but ignoring case, and are trimmed only when ignoreSpaces
        /// is set. Example: target "abc" matches "ABC" always, and matches " abc " only with
        /// ignoreSpaces. A null cell never matches.
        /// </summary>
        private static bool[,] CreateTargetValueMask(object[,] values, string targetValue, bool ignoreSpaces)
        {
            return MaskComposer.FromPredicate(values, value =>
            {
                if (value == null)
                    return false;
                string stringValue = value.ToString();
                if (ignoreSpaces)
                    stringValue = stringValue.Trim();
                return string.Equals(stringValue, targetValue, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Counts true entries across both dimensions of the mask; an empty 0×0 mask gives 0.
        /// </summary>
        private static int CountTrueMask(bool[,] mask)
        {
            int count = 0;
            int height = mask.GetLength(0);
            int width = mask.GetLength(1);

            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    if (mask[row, column])
                        count++;
                }
            }

            return count;
        }


        /// <summary>
        /// 应用高亮标记（使用RangeEngine高性能优化）
        /// </summary>
        private static void ApplyHighlightWithRangeEngine(
            Worksheet worksheet, Range searchRange, bool[,] matchingMask, string highlightColor)
        {
            // Exceptions, including an unparsable color string, are logged and rethrown, so the
            // caller's catch commits the partial undo.
            try
            {
                // 将HTML颜色转换为Excel颜色值
                Color color = ColorTranslator.FromHtml(highlightColor);
                // Excel expects red in the low byte. Example: "#FF8000" gives R=255, G=128, B=0,
                // so the value is 255 + (128 << 8) = 33023.
                int rgbColor = color.R + (color.G << 8) + (color.B << 16);

                // 使用RangeWriter批量应用高亮格式
                var rangeWriter = new RangeWriter(worksheet);
                // The writer applies the delegate to the cells the mask marks, with the mask
                // positioned over searchRange.
                rangeWriter.ApplyFormatByMask(searchRange, matchingMask, range =>
                {
                    range.Interior.Color = rgbColor;
                }, true);

                LogHelper.Info("使用RangeEngine完成高亮标记");
            }
            catch (Exception ex)
            {
                LogHelper.Error("使用RangeEngine应用高亮失败: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// 选择匹配的单元格（使用RangeEngine优化）
        /// </summary>
        private static bool SelectMatchingCellsWithRangeEngine(
            Microsoft.Office.Interop.Excel.Application xlApp,
            Worksheet worksheet,
            Range searchRange,
            bool[,] matchingMask,
            out string message)
        {
            // Stays null on success; every false return sets a message.
            message = null;
            try
            {
                // 使用RangeEngine压缩掩码为矩形块
                var rectangles = AreaCompactor.Compress(matchingMask, searchRange.Row, searchRange.Column);

                if (rectangles.Count == 0)
                {
                    LogHelper.Warning("没有找到匹配的区域进行选择");
                    message = "没有找到可选中的匹配区域。";
                    return false;
                }

                // Only logged: a large rectangle count does not stop the selection.
                if (rectangles.Count > MAX_FOCUS_SAME_VALUE_SELECTION_AREAS)
                {
                    LogHelper.Info($"相同值匹配区域包含 {rectangles.Count} 个区域块，将继续尝试分段合并选中，执行时间可能较长。");
                }

                // 按合并单元格边界进一步拆分矩形块
                List<Rect> slicedRectangles = MergeGuard.SliceByMerge(worksheet, rectangles);
                // Rectangles are split along merged-cell boundaries before the union is built; the
                // count may therefore grow.
                if (slicedRectangles.Count > MAX_FOCUS_SAME_VALUE_SELECTION_AREAS)
                {
                    LogHelper.Info($"相同值匹配区域经合并单元格拆分后包含 {slicedRectangles.Count} 个区域，将继续尝试分段合并选中，执行时间可能较长。");
                }
                if (slicedRectangles.Count == 0)
                {
                    message = "没有找到可安全选中的匹配区域。";
                    return false;
                }

                // 合并所有安全矩形区域
                Range combinedRange = null;
                // Counts rectangles whose range creation or union threw and were left out of the
                // selection.
                int skippedAreaCount = 0;
                try
                {
                    // The union is built one rectangle at a time. Each step replaces combinedRange
                    // with the new union and releases the old one, so only one union reference is
                    // held at once.
                    foreach (var rect in slicedRectangles)
                    {
                        Range areaRange = null;
                        Range mergedRange = null;
                        try
                        {
                            // 在工作表上下文中创建范围（从保护掩码派生，而不是扫描单元格形成 SAFEARRAY）
                            areaRange = ExcelUtil.MakeSubRange(worksheet, searchRange, rect);
                            // A rectangle that yields no range is skipped without being counted as
                            // an error.
                            if (areaRange == null)
                                continue;

                            if (combinedRange == null)
                            {
                                // The first rectangle becomes the union. areaRange is cleared so
                                // the finally block does not release the reference combinedRange
                                // now holds.
                                combinedRange = areaRange;
                                areaRange = null;
                            }
                            else
                            {
                                // Application.Union takes thirty range slots, so the unused ones
                                // are filled with Type.Missing.
                                mergedRange = xlApp.Union(
                                    combinedRange,
                                    areaRange,
                                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                    Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                                // The previous union is released only after the new one exists, so
                                // a throwing Union leaves combinedRange intact.
                                if (Marshal.IsComObject(combinedRange))
                                    ReleaseComObjectSafely(combinedRange);
                                combinedRange = mergedRange;
                                // Cleared so the finally block leaves the new union alone.
                                mergedRange = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            // combinedRange is unchanged at this point, so the loop continues
                            // building from the last good union.
                            skippedAreaCount++;
                            LogHelper.Warning($"合并选择区域失败: {ExcelUtil.RectToA1(rect)}, 错误: {ex.Message}");
                            continue;
                        }
                        finally
                        {
                            if (mergedRange != null && Marshal.IsComObject(mergedRange))
                                ReleaseComObjectSafely(mergedRange);
                            if (areaRange != null && Marshal.IsComObject(areaRange))
                                ReleaseComObjectSafely(areaRange);
                        }
                    }

                    // 选择合并后的区域
                    if (combinedRange != null)
                    {
                        try
                        {
                            // Selection can be refused for some area combinations; that case
                            // returns false with a message to narrow the range.
                            combinedRange.Select();
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning($"选中相同值区域失败: {ex.Message}");
                            message = "选中匹配区域失败，WPS/Excel 未能接受当前区域组合。请缩小范围后重试。";
                            return false;
                        }
                        LogHelper.Info($"使用RangeEngine完成选择操作，选中了 {slicedRectangles.Count} 个区域块");
                        if (skippedAreaCount > 0)
                        {
                            LogHelper.Info($"关注相同值选中时跳过了 {skippedAreaCount} 个无法合并的区域块。");
                        }
                        return true;
                    }
                    else
                    {
                        // Reached when every rectangle was null or failed to join the union.
                        message = "无法合并匹配区域，已取消选中。";
                        return false;
                    }
                }
                finally
                {
                    // Releasing the COM reference here does not undo the selection already made on
                    // the sheet.
                    if (combinedRange != null && Marshal.IsComObject(combinedRange))
                        ReleaseComObjectSafely(combinedRange);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("使用RangeEngine选中匹配单元格失败: " + ex.Message, ex);
                message = "选中匹配区域失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 安全释放 COM 对象
        /// </summary>
        private static void ReleaseComObjectSafely(object comObject)
        {
            // Null input returns at once. Release failures are swallowed so cleanup in finally
            // blocks never throws.
            if (comObject == null) return;

            try
            {
                if (Marshal.IsComObject(comObject))
                {
                    // Drops this runtime wrapper's reference to the COM object; other references
                    // to the same object are not affected.
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
                // 忽略释放失败
            }
        }
    }

    /// <summary>
    /// 关注相同值处理结果
    /// </summary>
    public class FocusSameValueResult
    {
        /// <summary>
        /// 处理是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 处理结果消息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 处理的单元格数量
        /// </summary>
        public int ProcessedCount { get; set; }
    }
}
