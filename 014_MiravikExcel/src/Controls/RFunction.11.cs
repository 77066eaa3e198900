/*
 * Runs spreadsheet edits on a target range and reports the outcome as a status string instead of
 * throwing. The edits are sorting, transposing, marking equal values, adjusting row heights,
 * inserting blank rows, filling blanks from the row above, extracting characters and deleting rows
 * by condition. Most methods follow one path: take the Excel application from ExcelHandler,
 * resolve the range from an address or the selection, narrow it to its used visible part and
 * validate it. They then call EnsureUndoToken and SnapshotTargetRange before changing anything,
 * run the change, and call UnDoPack.Commit afterward. Exceptions become the returned message, and
 * each finally block releases the COM range references. It compares their addresses so that a
 * range shared by two variables is handled only once.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Excel.Component;
using Miravik.Mix.Common;
using Newtonsoft.Json.Linq;

namespace Miravik.Excel.Controls
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static partial class RFunction
    {
        /// <summary>
        /// 快捷表格数据排序功能 - 直接执行排序
        /// </summary>
        /// <param name="sortCategory">排序类型：区域排序或行排序</param>
        /// <param name="sortMethod">排序依据：数值、时间、笔画或字母</param>
        /// <param name="sortOrder">排序顺序：升序或降序</param>
        /// <returns>执行结果消息</returns>
        public static string DataSortExecute(string sortCategory = "区域排序", string sortMethod = "数值", string sortOrder = "升序", string rangeAddress = null)
        {
            // Both references are declared outside the try so the finally block can release
            // whichever of them were assigned before a return or exception.
            Excel.Range dataRange = null;
            Excel.Range usableRange = null;
            try
            {
                Excel.Application xlApp = global::Miravik.Common.ExcelHandler.Instance.xlApp;
                if (xlApp == null) return "Excel应用程序未初始化";

                // A null rangeAddress leaves ResolveTargetRange to choose the range, and either
                // way a null result stops here with a prompt to select cells.
                dataRange = ResolveTargetRange(xlApp, rangeAddress);
                if (dataRange == null) return "请先选择一个单元格范围";
                // Sorting acts on the used, visible part of the target rather than the raw
                // selection, so a whole-column selection does not reach the sort at full sheet
                // size.
                usableRange = global::Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(dataRange);
                if (usableRange == null) return "请先选择一个单元格范围";
                // Sorting needs one contiguous block, so a used visible range that splits into
                // several areas, for example around hidden rows, is rejected before anything is
                // changed.
                if (HasMultipleAreas(usableRange)) return "数据排序暂不支持不连续区域，请选择连续区域后再执行";

                // The sort routine is found by reflection as a non-public static method of
                // ExcelWebPageHelper, and if it cannot be found the method returns a message
                // naming it instead of throwing.
                MethodInfo method = typeof(ExcelWebPageHelper).GetMethod("PerformDataSort",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (method == null) return "执行失败：未找到 PerformDataSort";
                // The undo token must exist and the target must be snapshotted before the sort
                // runs, because Commit after the call records the difference from this snapshot.
                EnsureUndoToken();
                SnapshotTargetRange(usableRange);
                object result = method.Invoke(null, new object[] {
                    usableRange, sortCategory, sortMethod, sortOrder
                });

                // Commit runs as soon as the call returns, before its result is read, so even a
                // sort that reports failure leaves an undo entry.
                global::Miravik.Mix.Common.UnDoPack.Commit("撤销 数据排序 操作");

                // The reflected call returns object; anything that is not a DataSortResult,
                // including null, is reported as a plain failure.
                ExcelWebPageHelper.DataSortResult r = result as ExcelWebPageHelper.DataSortResult;
                if (r == null) return "执行失败";
                return r.Success ? "执行成功" : (r.Message ?? "执行失败");
            }
            catch (Exception ex)
            {
                // When the sort throws partway through, the cells it already changed are still
                // committed, under a label marking the operation as unfinished, so they can be
                // undone.
                global::Miravik.Mix.Common.UnDoPack.Commit("撤销 未完成的数据排序 操作");
                return ex.Message;
            }
            finally
            {
                // When the resolved range and the used visible range have the same address,
                // neither one is released here; the two references are released only when their
                // addresses differ.
                bool usableOwnsDataRange = AiRangesReferToSameAddress(dataRange, usableRange);
                if (dataRange != null && !usableOwnsDataRange)
                {
                    ReleaseComObject(dataRange);
                }
                if (usableRange != null && !usableOwnsDataRange)
                {
                    ReleaseComObject(usableRange);
                }
            }
        }

        /// <summary>
        /// 表格行列转置 - 直接执行行列转换
        /// </summary>
        /// <param name="transposeType">转换类型：行列转置或列行转置</param>
        /// <param name="preserveOption">保留选项：默认、仅保留数值、仅保留格式、仅保留文本</param>
        /// <returns>执行结果消息</returns>
        public static string RowColumnChangeExecute(string transposeType = "行列转置",
                                                 string preserveOption = "仅保留数值",
                                                 string startCellAddress = null,
                                                 string rangeAddress = null)
        {

            // Six range references can point to overlapping areas, so each one is tracked so the
            // finally block can decide what to release.
            Excel.Range dataRange = null;
            Excel.Range receiver = null;
            Excel.Range usableRange = null;
            Excel.Range visibleRange = null;
            Excel.Range selectableRange = null;
            Excel.Range transposeOutputRange = null;
            try
            {
                // 直接获取Excel应用程序，避免调用RibbonButtons

                Excel.Application xlApp = global::Miravik.Common.ExcelHandler.Instance.xlApp;
                if (xlApp == null) return "Excel应用程序未初始化";

                dataRange = ResolveTargetRange(xlApp, rangeAddress);
                if (dataRange == null) return "请先选择一个单元格范围";
                usableRange = global::Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(dataRange);
                if (usableRange == null) return "请先选择一个单元格范围";
                // selectableRange starts as the used range and is replaced only when the visible
                // cells form exactly one area, so the contiguity check below sees the narrowest
                // usable block.
                selectableRange = usableRange;
                // TryVisible may return null, and in that case the used range is kept as the
                // source.
                visibleRange = global::Miravik.Excel.RangeEngine.ExcelUtil.TryVisible(usableRange);
                if (visibleRange != null)
                {
                    Excel.Range singleVisibleRange = GetSingleArea(visibleRange);
                    if (singleVisibleRange != null)
                    {
                        selectableRange = singleVisibleRange;
                    }
                }
                // A transpose source must be one block; a range that still has several areas after
                // narrowing is rejected.
                if (HasMultipleAreas(selectableRange)) return "行列转置暂不支持不连续区域";

                // With no destination given, the active cell's address is used, and B2 is passed
                // as the fallback when that address cannot be read safely.
                if (string.IsNullOrWhiteSpace(startCellAddress))
                {
                    receiver = xlApp.ActiveCell;
                    startCellAddress = GetSafeRangeAddressForAi(receiver, "B2");
                }

                MethodInfo method = typeof(ExcelWebPageHelper).GetMethod("PerformTranspose",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (method == null) return "执行失败：未找到 PerformTranspose";
                EnsureUndoToken();
                // The destination is computed before the transpose so that the cells about to be
                // overwritten can be snapshotted for undo.
                transposeOutputRange = GetTransposeOutputRange(xlApp, selectableRange, transposeType, startCellAddress);
                // When the destination cannot be computed, the source range is snapshotted
                // instead, so undo still covers the cells that are certain to be touched.
                SnapshotTargetRange(transposeOutputRange ?? selectableRange);
                // The arguments must match the reflected PerformTranspose parameters in order:
                // source range, transpose type, preserve option, start cell address.
                object result = method.Invoke(null, new object[] { selectableRange, transposeType, preserveOption, startCellAddress });

                global::Miravik.Mix.Common.UnDoPack.Commit("撤销 行列转置 操作");

                ExcelWebPageHelper.TransposeResult r = result as ExcelWebPageHelper.TransposeResult;
                if (r == null) return "执行失败";
                return r.Success ? "执行成功" : (r.Message ?? "执行失败");
            }
            catch (Exception ex)
            {
                // An exception after the snapshot still commits the partial change under an
                // unfinished label, and the exception text becomes the result.
                global::Miravik.Mix.Common.UnDoPack.Commit("撤销 未完成的行列转置 操作");
                return ex.Message;
            }
            finally
            {
                // Each flag records whether two of the tracked ranges share an address. A variable
                // is released only when it shares an address with none of the others that the
                // checks below pair it with.
                bool selectableOwnsDataRange = AiRangesReferToSameAddress(selectableRange, transposeOutputRange);
                bool selectableOwnsStart = AiRangesReferToSameAddress(selectableRange, receiver);
                bool selectableOwnsReceiver = AiRangesReferToSameAddress(selectableRange, dataRange);
                bool visibleOwnsSelectable = AiRangesReferToSameAddress(visibleRange, selectableRange);
                bool visibleOwnsReceiver = AiRangesReferToSameAddress(visibleRange, dataRange);
                bool visibleOwnsOutput = AiRangesReferToSameAddress(visibleRange, transposeOutputRange);
                bool visibleOwnsStart = AiRangesReferToSameAddress(visibleRange, receiver);
                bool usableOwnsSelectable = AiRangesReferToSameAddress(usableRange, selectableRange);
                bool usableOwnsVisible = AiRangesReferToSameAddress(usableRange, visibleRange);
                bool usableOwnsReceiver = AiRangesReferToSameAddress(usableRange, dataRange);
                bool usableOwnsOutput = AiRangesReferToSameAddress(usableRange, transposeOutputRange);
                bool usableOwnsStart = AiRangesReferToSameAddress(usableRange, receiver);
                bool receiverOwnsSelectable = AiRangesReferToSameAddress(dataRange, selectableRange);
                bool receiverOwnsVisible = AiRangesReferToSameAddress(dataRange, visibleRange);
                bool receiverOwnsUsable = AiRangesReferToSameAddress(dataRange, usableRange);
                bool receiverOwnsOutput = AiRangesReferToSameAddress(dataRange, transposeOutputRange);
                bool receiverOwnsStart = AiRangesReferToSameAddress(dataRange, receiver);
                // dataRange is released only when its address differs from every other tracked
                // range, including the destination and the active-cell receiver.
                if (dataRange != null && !receiverOwnsSelectable && !receiverOwnsVisible && !receiverOwnsUsable && !receiverOwnsOutput && !receiverOwnsStart)
                {
                    ReleaseComObject(dataRange);
                }
                if (usableRange != null && !usableOwnsSelectable && !usableOwnsVisible && !usableOwnsReceiver && !usableOwnsOutput && !usableOwnsStart)
                {
                    ReleaseComObject(usableRange);
                }
                if (visibleRange != null && !visibleOwnsSelectable && !visibleOwnsReceiver && !visibleOwnsOutput && !visibleOwnsStart)
                {
                    ReleaseComObject(visibleRange);
                }
                // selectableRange is checked against dataRange, the destination and the receiver,
                // but not against usableRange or visibleRange, which it may have been assigned
                // from.
                if (selectableRange != null && !selectableOwnsReceiver && !selectableOwnsDataRange && !selectableOwnsStart)
                {
                    ReleaseComObject(selectableRange);
                }
            }
        }

        /// <summary>
        /// Compute the worksheet range that Excel uses as the output destination for a TRANSPOSE formula.
        /// </summary>
        private static Excel.Range GetTransposeOutputRange(Excel.Application app, Excel.Range source, string transposeType, string startCell)
        {
            // These references are declared outside the try so that a failure while building the
            // destination returns null rather than propagating.
            Excel.Worksheet sheet = null;
            Excel.Range start = null;
            Excel.Range rows = null;
            Excel.Range columns = null;
            try
            {
                sheet = app.ActiveSheet as Excel.Worksheet;
                // Without an active worksheet, a source or a start cell there is no destination to
                // compute, and null tells the caller to snapshot the source instead.
                if (sheet == null || source == null || string.IsNullOrWhiteSpace(startCell)) return null;

                var dimensions = GetAreaDimensions(source);
                int sourceRows = dimensions.Item1;
                int sourceCols = dimensions.Item2;
                // A source with zero rows or columns yields no destination.
                if (sourceRows <= 0 || sourceCols <= 0) return null;

                // Only "行列转置" swaps the dimensions; any other type keeps the source shape. For a
                // 3-row by 5-column source the swapped output is 5 rows by 3 columns.
                int outputRows = transposeType == "行列转置" ? sourceCols : sourceRows;
                int outputCols = transposeType == "行列转置" ? sourceRows : sourceCols;

                start = sheet.Range[startCell];
                rows = sheet.Rows;
                columns = sheet.Columns;
                long rowLimit = GetRangeDimensionCountForAi(rows, "转置目标工作表行数");
                long colLimit = GetRangeDimensionCountForAi(columns, "转置目标工作表列数");
                // The end cell is counted from the start cell, inclusive. With start B2 (row 2,
                // column 2) and a 5 by 3 output, endRow = 2 + 5 - 1 = 6 and endCol = 2 + 3 - 1 =
                // 4, which gives B2:D6.
                long endRow = (long)start.Row + outputRows - 1L;
                long endCol = (long)start.Column + outputCols - 1L;
                // The arithmetic is done in long, so an output that would pass the sheet's last
                // row or column, or int range, is detected and returns null instead of overflowing
                // the cast below.
                if (rowLimit <= 0L || colLimit <= 0L || endRow > rowLimit || endCol > colLimit || endRow > int.MaxValue || endCol > int.MaxValue)
                {
                    return null;
                }

                // Both end values have been bounded above, so the casts to int cannot overflow
                // here.
                return CreateAiTaskPaneWorksheetRange(sheet, start, (int)endRow, (int)endCol);
            }
            catch (Exception ex)
            {
                // Any COM or parse failure is logged at info level and treated as "no
                // destination", which the transpose caller handles by snapshotting the source.
                LogHelper.Info("AI 转置计算输出区域失败，按无效输出范围处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 表格相同数值功能 - 直接查找相同数值并处理
        /// </summary>
        /// <param name="operationMode">操作模式：mark或clear</param>
        /// <param name="highlightColor">高亮颜色</param>
        /// <param name="noMarkWhenNotFound">未找到时是否不标记</param>
        /// <param name="ignoreSpaces">是否忽略空格</param>
        /// <returns>执行结果消息</returns>
        public static string FocusSameValueExecute(string operationMode = "mark",
                                                string highlightColor = "#90EE90",
                                                bool noMarkWhenNotFound = false,
                                                bool ignoreSpaces = true,
                                                string targetCellAddress = null)
        {
            // targetUsesActiveCell marks whether targetRange came from xlApp.ActiveCell. That
            // decides whether the finally block releases it.
            Excel.Range targetRange = null;
            bool targetUsesActiveCell = false;

            try
            {
                // 直接获取Excel应用程序和当前Sheet，避免调用RibbonButtons
                Excel.Application xlApp = global::Miravik.Common.ExcelHandler.Instance.xlApp;
                if (xlApp == null) return "Excel应用程序未初始化";

                // An explicit address must resolve to exactly one cell; a multi-cell address is
                // rejected rather than narrowed.
                if (!string.IsNullOrWhiteSpace(targetCellAddress))
                {
                    targetRange = global::Miravik.Excel.RangeEngine.ExcelRangeHelper.GetRangeFromAddress(xlApp, targetCellAddress);
                    if (!IsSingleCellRange(targetRange))
                    {
                        return "目标位置必须是单个单元格";
                    }
                }

                // The active cell is used only when no address was given or the address resolved
                // to null.
                if (targetRange == null)
                {
                    targetRange = xlApp.ActiveCell;
                    targetUsesActiveCell = true;
                }
                // This second check covers the active-cell fallback, for example when there is no
                // active cell.
                if (!IsSingleCellRange(targetRange)) return "未找到有效的活动单元格";

                FocusSameValueResult result = FocusSameValueHelper.ProcessFocusSameValue(
                    xlApp, targetRange, operationMode, highlightColor, noMarkWhenNotFound, ignoreSpaces);

                return result.Success ? "执行成功" : (result.Message ?? "执行失败");
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                // Only a range resolved from an address is released; the active-cell reference is
                // left as is.
                if (targetRange != null && !targetUsesActiveCell)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        /// <summary>
        /// 行高调整功能 - 直接执行自动行高调整
        /// </summary>
        /// <returns>执行结果消息</returns>
        public static string RowHeightAdjustmentExecute(string action = "AutoHeight",
                                                        int height = 0,
                                                        string rangeAddress = null)
        {
            // 优先由 action/height 对应到现有的自动行高与指定行高菜单

            Excel.Range dataRange = null;
            // The narrowed and visible ranges are tracked separately from dataRange so the finally
            // block can release each distinct one.
            Excel.Range usableRange = null;
            Excel.Range usableVisibleRange = null;
            Excel.Range selected = null;
            try
            {
                Excel.Application xlApp = global::Miravik.Common.ExcelHandler.Instance.xlApp;
                if (xlApp == null) return "Excel应用程序未初始化";

                dataRange = ResolveTargetRange(xlApp, rangeAddress);
                if (dataRange == null) return "请先选择一个单元格范围";

                // 行高调整属于纯行尺寸操作：保留目标区域的完整行范围。不要套用“区域/表”的
                // 左上角空白单元格探测或表格实际范围收缩，否则会截断本应调整高度的行。
                usableRange = GetUsedSelectionScopeForAi(xlApp, dataRange);
                if (usableRange == null) return "请先选择一个单元格范围";
                // The 20000-row threshold only writes a log entry; the adjustment still runs
                // however many rows are targeted.
                long usableRows = GetRangeAreaRowCountForAi(usableRange);
                if (usableRows > 20000L)
                {
                    LogHelper.Info(string.Format("行高调整目标行数超过提示阈值 {0:N0}，将继续执行。", 20000L));
                }

                // Hidden rows are removed after the row scope is taken, so only visible rows are
                // resized, and their count is logged against the same threshold.
                usableVisibleRange = global::Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(usableRange);

                if (usableVisibleRange == null) return "请先选择一个单元格范围";
                long visibleRows = GetRangeAreaRowCountForAi(usableVisibleRange);
                if (visibleRows > 20000L)
                {
                    LogHelper.Info(string.Format("行高调整可见目标行数超过提示阈值 {0:N0}，将继续执行。", 20000L));
                }
                // A protected sheet is refused before any selection change, so the user's
                // selection is left untouched.
                Excel.Worksheet adjustmentSheet = usableVisibleRange.Worksheet as Excel.Worksheet;
                if (adjustmentSheet != null && adjustmentSheet.ProtectContents) return "工作表已保护，无法调整行高";

                MethodInfo method = typeof(ExcelWebPageHelper).GetMethod("RowHeightAdjustment",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (method == null) return "执行失败：未找到 RowHeightAdjustment";

                // The current selection is recorded as an address string, and a failure to read it
                // is only logged.
                selected = xlApp.Selection as Excel.Range;
                string originalSelection = null;
                try
                {
                    originalSelection = GetSafeRangeAddressForAi(selected);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("记录行高调整原选区失败: " + ex.Message, ex);
                }

                try
                {
                    // The target is selected first, then undo is prepared, then the reflected call
                    // runs with action, height and range in that order.
                    usableVisibleRange.Select();
                    EnsureUndoToken();
                    SnapshotTargetRange(usableVisibleRange);
                    method.Invoke(null, new object[] { action, height, usableVisibleRange });
                    global::Miravik.Mix.Common.UnDoPack.Commit("撤销 行高调整 的操作");
                }
                finally
                {
                    // The earlier selection is restored by address on the active sheet, even when
                    // the adjustment threw. A failure to restore is logged and does not change the
                    // result.
                    if (!string.IsNullOrWhiteSpace(originalSelection))
                    {
                        Excel.Range restoreRange = null;
                        try
                        {
                            restoreRange = GetActiveSheetRange(xlApp, originalSelection);
                            restoreRange.Select();
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("恢复行高调整原选区失败: " + ex.Message, ex);
                        }
                        finally
                        {
                            if (restoreRange != null) ReleaseComObject(restoreRange);
                        }
                    }
                }

                // Success is reported without inspecting anything returned by the reflected call,
                // so only an exception produces a failure message.
                return "执行成功";
            }
            catch (Exception ex)
            {
                // A partial adjustment is committed under an unfinished label so it can still be
                // undone.
                global::Miravik.Mix.Common.UnDoPack.Commit("撤销 未完成的行高调整 操作");
                return ex.Message;
            }
            finally
            {
                // Three pairwise address checks decide the releases: each range is released only
                // when its address differs from the other two.
                bool sameAddressOwnsUsable = AiRangesReferToSameAddress(dataRange, usableRange);
                bool sameAddressOwnsVisible = AiRangesReferToSameAddress(dataRange, usableVisibleRange);
                bool usableOwnsVisible = AiRangesReferToSameAddress(usableRange, usableVisibleRange);
                if (dataRange != null && !sameAddressOwnsUsable && !sameAddressOwnsVisible) ReleaseComObject(dataRange);
                if (usableRange != null && !sameAddressOwnsUsable && !usableOwnsVisible) ReleaseComObject(usableRange);
                if (usableVisibleRange != null && !sameAddressOwnsVisible && !usableOwnsVisible) ReleaseComObject(usableVisibleRange);
            }
        }

        /// <summary>
        /// 新增空白行功能 - 批量增加行
        /// </summary>
        /// <param name="rowCount">增加行数（0-100）</param>
        /// <param name="position">位置：本行上方(above)或下方(below)</param>
        /// <returns>执行结果消息</returns>
        public static string BatchAddRowsExecute(int rowCount = 1, string position = "below", string rangeAddress = null)
        {
            // 传入选区进行批量插入

            Excel.Range dataRange = null;
            // These are declared outside the try for release in the finally block, like the other
            // methods.
            Excel.Range usableRange = null;
            Excel.Range usableVisibleRange = null;
            try
            {
                Excel.Application xlApp = global::Miravik.Common.ExcelHandler.Instance.xlApp;
                if (xlApp == null) return "Excel应用程序未初始化";

                // Counts from 0 to 100 pass. A count of 0 passes here but returns "未插入新行" later,
                // after the target and protection checks.
                if (rowCount < 0 || rowCount > 100)
                {
                    return "插入行数必须在0-100之间";
                }

                dataRange = ResolveTargetRange(xlApp, rangeAddress);
                if (dataRange == null) return "请先选择一个单元格范围";

                // 批量增加行保留目标区域的完整行范围。Excel Range.Rows 暴露的是行轴，插入行时没有
                // “从区域或表左侧第一个空白单元格起排”的语义，因此不再使用 UsedRange/ListObject 收缩。
                usableRange = GetUsedSelectionScopeForAi(xlApp, dataRange);
                if (usableRange == null) return "请先选择一个单元格范围";

                // The estimate is target rows times rowCount; for example 3 rows with rowCount 4
                // gives 12 inserted rows. Passing 5000 target rows or 10000 inserted rows only
                // logs.
                long targetRows = GetRangeAreaRowCountForAi(usableRange);
                long estimatedInsertedRows = targetRows * rowCount;
                if (targetRows > 5000L || estimatedInsertedRows > 10000L)
                {
                    LogHelper.Info(string.Format(
                        "批量增加空白行将处理 {0:N0} 行、插入 {1:N0} 行，超过提示阈值，将继续执行。",
                        targetRows,
                        estimatedInsertedRows));
                }

                // Hidden rows are dropped after the full row scope is taken, so rows are inserted
                // only around visible rows.
                usableVisibleRange = global::Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(usableRange);

                if (usableVisibleRange == null) return "请先选择一个单元格范围";

                Excel.Worksheet sheet = usableVisibleRange.Worksheet as Excel.Worksheet;
                if (sheet != null && sheet.ProtectContents) return "工作表已保护，无法新增行";
                // This check comes after the protection check, so a protected sheet is reported
                // first even when rowCount is 0.
                if (rowCount <= 0) return "未插入新行";

                // The estimate is recomputed on the visible rows, because this range, not the
                // earlier scope, is what gets passed to the insert.
                targetRows = GetRangeAreaRowCountForAi(usableVisibleRange);
                estimatedInsertedRows = targetRows * rowCount;
                if (targetRows > 5000L || estimatedInsertedRows > 10000L)
                {
                    LogHelper.Info(string.Format(
                        "批量增加空白行实际目标为 {0:N0} 行、插入 {1:N0} 行，超过提示阈值，将继续执行。",
                        targetRows,
                        estimatedInsertedRows));
                }

                // BatchAddRows is looked up only after all validation, so a missing method is
                // reported only for otherwise valid requests.
                MethodInfo method = typeof(ExcelWebPageHelper).GetMethod("BatchAddRows",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (method == null) return "执行失败：未找到 BatchAddRows";

                string originalSelection = null;
                try
                {
                    // 记录原始选区地址（只记录。即使 xlApp.Selection 不可用，仍继续执行）
                    originalSelection = GetCurrentSelectionAddress(xlApp);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("记录批量增加空白行原选区失败: " + ex.Message, ex);
                }

                // The order is select, prepare undo, insert, commit. The finally below restores
                // the earlier selection even when the insert throws.
                try
                {
                    usableVisibleRange.Select();
                    EnsureUndoToken();
                    SnapshotTargetRange(usableVisibleRange);
                    method.Invoke(null, new object[] { rowCount, position, usableVisibleRange });
                    global::Miravik.Mix.Common.UnDoPack.Commit("撤销 批量添加行 的操作");
                }
                finally
                {
                    // 恢复原始选区（尝试恢复）
                    if (!string.IsNullOrWhiteSpace(originalSelection))
                    {
                        Excel.Range restoreRange = null;
                        try
                        {
                            restoreRange = GetActiveSheetRange(xlApp, originalSelection);
                            restoreRange.Select();
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("恢复批量增加空白行原选区失败: " + ex.Message, ex);
                        }
                        finally
                        {
                            if (restoreRange != null) ReleaseComObject(restoreRange);
                        }
                    }
                }

                // The reflected call's return value is not read, so any completed call reports
                // success.
                return "执行成功";
            }
            catch (Exception ex)
            {
                // A failure during insertion commits whatever was inserted under an unfinished
                // label.
                global::Miravik.Mix.Common.UnDoPack.Commit("撤销 未完成的批量增加空白行 操作");
                return ex.Message;
            }
            finally
            {
                // This uses the same pairwise address rule as the row-height method: each range is
                // released only when it shares an address with neither of the others.
                bool sameAddressOwnsUsable = AiRangesReferToSameAddress(dataRange, usableRange);
                bool sameAddressOwnsVisible = AiRangesReferToSameAddress(dataRange, usableVisibleRange);
                bool usableOwnsVisible = AiRangesReferToSameAddress(usableRange, usableVisibleRange);
                if (dataRange != null && !sameAddressOwnsUsable && !sameAddressOwnsVisible) ReleaseComObject(dataRange);
                if (usableRange != null && !sameAddressOwnsUsable && !usableOwnsVisible) ReleaseComObject(usableRange);
                if (usableVisibleRange != null && !sameAddressOwnsVisible && !usableOwnsVisible) ReleaseComObject(usableVisibleRange);
            }
        }

        /// <summary>
        /// 批量增加数据 - 从上一行填充选中区域内的空白单元格
        /// </summary>
        /// <returns>执行结果消息</returns>
        public static string BatchAddDataExecute(string rangeAddress = null)
        {

            // dataRange is not released in the finally block; only fillRange is, and only when its
            // address differs from dataRange.
            Excel.Range dataRange = null;
            Excel.Range fillRange = null;
            try
            {
                // 直接获取Excel应用和选区地址（只读取）

                Excel.Application xlApp = global::Miravik.Common.ExcelHandler.Instance.xlApp;
                if (xlApp == null) return "Excel应用程序未初始化";

                dataRange = ResolveTargetRange(xlApp, rangeAddress);
                if (dataRange == null) return "请先选择一个单元格范围";

                // 批量增加数据只补空格，不插入/删除行列；实际范围超过安全规模时跳过处理。
                const long maximumRealScopeCellCount = 50000L;
                // The 50000-cell limit is passed to UsedVisibleRange and checked again after the
                // protection test, so an oversized area is skipped rather than filled.
                fillRange = global::Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(dataRange, maximumRealScopeCellCount);
                if (fillRange == null) return "未选择有效区域";

                Excel.Worksheet fillSheet = fillRange.Worksheet as Excel.Worksheet;
                if (fillSheet != null && fillSheet.ProtectContents) return "工作表已保护，无法批量增加数据";

                // An area larger than the limit returns a skip message, and no snapshot or undo
                // entry is made for it.
                if (IsRangeTooLarge(fillRange, maximumRealScopeCellCount))
                {
                    return "目标区域过大，已跳过批量增加数据";
                }

                // The snapshot comes before the fill so that any filled cell can be reverted by
                // the commit below.
                EnsureUndoToken();
                SnapshotTargetRange(fillRange);

                int filledCount;
                // The fill runs inside an ExcelAppContext scope that is disposed right after it,
                // even if it throws.
                using (var appSwitches = new global::Miravik.Excel.RangeEngine.ExcelAppContext(xlApp))
                {
                    filledCount = FillBlankCellsFromPreviousRow(xlApp, fillRange);
                }
                // An undo entry is committed only when at least one cell was filled; with zero
                // fills the result is still reported as success, with the count 0.
                if (filledCount > 0)
                {
                    global::Miravik.Mix.Common.UnDoPack.Commit("撤销 批量增加数据 的操作");
                }

                return string.Format("执行成功，已填充 {0} 个空白单元格", filledCount);
            }
            catch (Exception ex)
            {
                global::Miravik.Mix.Common.UnDoPack.Commit("撤销 未完成的批量增加数据 操作");
                return ex.Message;
            }
            finally
            {
                // fillRange is kept when its address equals dataRange's.
                bool sameAddressOwnsRange = AiRangesReferToSameAddress(dataRange, fillRange);
                if (fillRange != null && !sameAddressOwnsRange)
                {
                    ReleaseComObject(fillRange);
                }
            }
        }

        /// <summary>
        /// 字符提取功能 - 按规则从源区域提取字符并写入目标区域
        /// </summary>
        /// <param name="originalRangeAddress">原始数值区域地址</param>
        /// <param name="targetRangeAddress">导出数值区域地址</param>
        /// <param name="ruleJson">字符提取规则，包含 type 和 index 字段</param>
        /// <returns>执行结果消息</returns>
        public static string CharacterExtractionExecute(string originalRangeAddress = null,
                                                         string targetRangeAddress = null,
                                                         string ruleJson = "{\"type\":\"common\",\"index\":1}")
        {

            // Three ranges are tracked: the requested source, its used visible part and the sized
            // output.
            Excel.Range originalRange = null;
            Excel.Range usableOriginalRange = null;
            Excel.Range targetRange = null;
            try
            {
                Excel.Application xlApp = global::Miravik.Common.ExcelHandler.Instance.xlApp;
                if (xlApp == null) return "Excel应用程序未初始化";

                originalRange = ResolveTargetRange(xlApp, originalRangeAddress);
                if (originalRange == null) return "请先选择一个单元格范围";
                // The source is narrowed with a 200000-cell cap, and the size is checked again
                // below so an oversized source is skipped before any write.
                usableOriginalRange = global::Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(originalRange, 200000L);
                if (usableOriginalRange == null) return "请先选择一个单元格范围";
                if (HasMultipleAreas(usableOriginalRange)) return "字符提取暂不支持不连续区域";
                if (IsRangeTooLarge(usableOriginalRange, 200000L)) return "源区域过大，已跳过字符提取";

                // The service works from address strings, so the narrowed source is turned into an
                // address here.
                string originalRangeAddressForExtraction = GetSafeRangeAddressForAi(usableOriginalRange);
                // The output range is sized from the source, starting at targetRangeAddress when
                // one is given.
                targetRange = GetSizedOutputRange(xlApp, usableOriginalRange, targetRangeAddress);

                if (targetRange == null) return "无法确定目标区域";
                // Sheet names are compared without regard to case, and a missing worksheet on
                // either side counts as a null name, so a write to another sheet is refused.
                if (!string.Equals(usableOriginalRange.Worksheet?.Name, targetRange.Worksheet?.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return "字符提取暂不支持跨工作表写入";
                }

                // Only the top-left cell of the output is passed on, built from its row and
                // column.
                string targetCellAddress = BuildAiCellAddress(targetRange.Row, targetRange.Column);

                // A blank rule becomes an empty JObject; malformed JSON throws here, before the
                // snapshot, and is returned as the message.
                JObject rule = string.IsNullOrWhiteSpace(ruleJson) ? new JObject() : JObject.Parse(ruleJson);
                EnsureUndoToken();
                SnapshotTargetRange(targetRange);
                // The source sheet is activated before the call, since the service receives only
                // address strings.
                usableOriginalRange.Worksheet?.Activate();
                CharacterExtractionService service = new CharacterExtractionService();
                dynamic execution = service.ExecuteExtraction(originalRangeAddressForExtraction, targetCellAddress, rule);
                // The result is dynamic; its success flag decides the undo label and the returned
                // text.
                try
                {
                    bool success = (bool)execution.success;
                    UnDoPack.Commit(success ? "撤销 字符提取 的操作" : "撤销 未完成的字符提取 操作");
                    return success ? "执行成功" : (execution.message?.ToString() ?? "执行失败");
                }
                catch (Exception ex)
                {
                    // When the success flag cannot be read as a bool, the run is logged and
                    // treated as a success, and undo is committed under the normal label.
                    LogHelper.Info("AI 字符提取解析执行结果失败，保留历史成功兜底: " + ex.Message);
                    UnDoPack.Commit("撤销 字符提取 的操作");
                    return "执行成功";
                }
            }
            catch (Exception ex)
            {
                // Any earlier exception commits under the unfinished label. This includes a failed
                // snapshot or service call, and also rule parsing, which happens before the
                // snapshot.
                UnDoPack.Commit("撤销 未完成的字符提取 操作");
                return ex.Message;
            }
            finally
            {
                // Each of the three ranges is released only when its address differs from the
                // other two.
                bool sameAddressOwnsUsable = AiRangesReferToSameAddress(originalRange, usableOriginalRange);
                bool sameAddressOwnsTarget = AiRangesReferToSameAddress(originalRange, targetRange);
                bool usableOwnsTarget = AiRangesReferToSameAddress(usableOriginalRange, targetRange);
                if (originalRange != null && !sameAddressOwnsUsable && !sameAddressOwnsTarget)
                {
                    ReleaseComObject(originalRange);
                }
                if (usableOriginalRange != null && !sameAddressOwnsUsable && !usableOwnsTarget)
                {
                    ReleaseComObject(usableOriginalRange);
                }
                if (targetRange != null && !sameAddressOwnsTarget && !usableOwnsTarget)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        /// <summary>
        /// 删除行功能 - 根据条件删除表格行
        /// </summary>
        /// <param name="condition">删除条件：3=指定值，5=前缀，6=后缀</param>
        /// <param name="inputValue">输入的值（用于条件3、5、6）</param>
        /// <returns>执行结果消息</returns>
        public static string DeleteRowExecute(int condition = 0, string inputValue = "", string rangeAddress = null)
        {
            // condition=3（指定值）、5（前缀匹配）、6（后缀匹配）需要输入值

            string undoToken = null;
            // This method manages its own undoToken rather than using EnsureUndoToken, so it can
            // abort the undo session when nothing is deleted.
            Excel.Range dataRange = null;
            Excel.Range usableRange = null;
            try
            {
                Excel.Application xlApp = global::Miravik.Common.ExcelHandler.Instance.xlApp;
                if (xlApp == null) return "Excel应用程序未初始化";

                // Protection is checked on the active sheet before the target is resolved, so a
                // protected sheet returns before any range is read.
                Excel.Worksheet deleteRowsActive = xlApp.ActiveSheet as Excel.Worksheet;
                if (deleteRowsActive != null && deleteRowsActive.ProtectContents) return "工作表已保护";

                // ResolveTargetRange is called here with an extra false argument, unlike the other
                // methods.
                dataRange = ResolveTargetRange(xlApp, rangeAddress, false);
                if (dataRange == null) return "请先选择一个单元格范围";
                // Rows are judged by the used visible part of the first column, capped at 20000,
                // and a null result is reported as a blank column.
                usableRange = ExcelWebPageHelper.GetFirstColumnUsedVisible(xlApp, dataRange, 20000);
                if (usableRange == null) return "请不要选择空白列";

                // Conditions 3, 5 and 6 compare against inputValue, so an empty value is rejected
                // for them; every other condition code skips this check.
                switch (condition)
                {
                    case 3: // 指定值
                    case 5: // 前缀匹配
                    case 6: // 后缀匹配
                        if (string.IsNullOrEmpty(inputValue))
                        {
                            return "请输入要删除的值";
                        }
                        break;
                    default:
                        break;
                }

                // An undo session is opened with a fixed key and stored as the shared UnDoManager
                // token before any row is deleted.
                undoToken = global::Miravik.Mix.Common.UnDoManager.Begin("IxmeZo");
                global::Miravik.Mix.Common.UnDoManager.token = undoToken;

                // Calculation is switched to manual for the deletion and set back in the finally
                // below to its earlier mode, even if deletion throws.
                Excel.XlCalculation previousCalculation = xlApp.Calculation;
                xlApp.Calculation = Excel.XlCalculation.xlCalculationManual;
                ExcelWebPageHelper.DeleteRowResult result;
                try
                {
                    result = ExcelWebPageHelper.DeleteRowsByCondition(xlApp, usableRange, condition, inputValue);
                }
                finally
                {
                    RestoreCalculationState(xlApp, previousCalculation, "AI 删除行");
                }

                // A failed deletion aborts the undo session and returns the helper's message. The
                // token is cleared so the catch block does not commit it again.
                if (!result.Success)
                {
                    global::Miravik.Mix.Common.UnDoManager.Abort(undoToken);
                    undoToken = null;
                    return result.Message;
                }

                // Undo is committed only when rows were actually deleted; zero deletions abort the
                // session but still report success with count 0.
                if (result.DeletedCount > 0)
                {
                    global::Miravik.Mix.Common.UnDoManager.Commit(undoToken, "撤销 删除行 的操作");
                    undoToken = null;
                }
                else
                {
                    global::Miravik.Mix.Common.UnDoManager.Abort(undoToken);
                    undoToken = null;
                }
                return string.Format("执行成功，共删除 {0} 行", result.DeletedCount);
            }
            catch (Exception ex)
            {
                // After an exception the session is committed, not aborted, so rows already
                // deleted remain undoable; a cleared token means nothing is left to close.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    global::Miravik.Mix.Common.UnDoManager.Commit(undoToken, "撤销 未完成的删除行 操作");
                    undoToken = null;
                }
                return ex.Message;
            }
            finally
            {
                // When dataRange and usableRange share an address, neither is released; otherwise
                // both are.
                bool sameAddressOwnsUsable = AiRangesReferToSameAddress(dataRange, usableRange);
                if (usableRange != null && !sameAddressOwnsUsable)
                {
                    ReleaseComObject(usableRange);
                }
                if (dataRange != null && !sameAddressOwnsUsable)
                {
                    ReleaseComObject(dataRange);
                }
            }
        }
    }
}
