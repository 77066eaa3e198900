/*
 * Resolves which Excel cells a number operation works on, then runs round-up, round-down,
 * banker's-rounding and decimal operations on them inside a manual undo session. Each public
 * Process method checks the decimal count and gets its target from ResolveTargetRange: an explicit
 * address or the current selection, with whole rows or columns clipped to the used range. It
 * rejects targets over 200000 cells, snapshots the target, checks that the snapshot can be
 * restored, hands the range to NumberProcessor and commits. On an exception,
 * CloseParameterUndoOnException commits or aborts the open session depending on whether writing
 * had begun. The caller owns the range ResolveTargetRange returns and releases it in its finally
 * block; intermediate ranges are released according to an address comparison.
 */
using System;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Excel.RangeEngine;
using Miravik.Mix.Common;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Miravik.Excel.Controls
{
    public static partial class RFunction
    {
        /// <summary>
        /// Returns the range to work on, or null when there is no application or nothing usable. A
        /// blank address means the current selection. A given address is parsed, and a parse
        /// failure or a null result becomes an InvalidOperationException. With preserveSingleCell,
        /// a one-cell range is returned as is and no clipping runs. Otherwise whole rows or columns
        /// are clipped to the used range. A result over 200000 cells is returned unshrunk so that
        /// callers can reject it; smaller ones go through ExcelCommon.UsedVisibleRange with the
        /// same cap.
        /// </summary>
        private static Range ResolveTargetRange(Application app, string rangeAddress, bool preserveSingleCell = false)
        {
            if (app == null)
            {
                return null;
            }

            Range parameterRange = null;
            Range targetRange = null;
            Range tooLargeFallbackRange = null;
            bool parameterRangeOwnedBySelection = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(rangeAddress))
                {
                    try
                    {
                        parameterRange = ExcelRangeHelper.GetRangeFromAddress(app, rangeAddress);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException("无法解析指定区域，请检查工作表名称和单元格地址。", ex);
                    }

                    if (parameterRange == null)
                    {
                        throw new InvalidOperationException("指定区域无效，请检查工作表名称和单元格地址。");
                    }
                }
                else
                {
                    parameterRange = app.Selection as Range;
                    // Marks a range taken from app.Selection; the finally block below never
                    // releases such a range.
                    parameterRangeOwnedBySelection = parameterRange != null;
                }

                if (preserveSingleCell && parameterRange != null && GetRangeCellCount(parameterRange) == 1)
                {
                    tooLargeFallbackRange = parameterRange;
                    return tooLargeFallbackRange;
                }

                targetRange = LimitFullRowOrColumnRange(app, parameterRange);
                if (targetRange == null)
                {
                    return null;
                }
                if (GetRangeCellCount(targetRange) > 200000L)
                {
                    // When an oversized target has the same address as a selection-sourced range,
                    // the result is app.Intersect of the target with itself, the same cells from a
                    // further call, rather than the targetRange object.
                    tooLargeFallbackRange = parameterRangeOwnedBySelection && ParameterRangesReferToSameAddress(targetRange, parameterRange)
                        ? app.Intersect(targetRange, targetRange)
                        : targetRange;
                    return tooLargeFallbackRange;
                }
                // Only ranges of at most 200000 cells reach this call.
                tooLargeFallbackRange = ExcelCommon.UsedVisibleRange(targetRange, 200000L);
                return tooLargeFallbackRange;
            }
            finally
            {
                // Ownership is decided by comparing workbook, sheet and address. targetRange is
                // released unless it matches the parameter range or the returned range. The
                // parameter range is released unless it is the selection or matches the returned
                // range. Example: for one cell A1 with preserveSingleCell, targetRange stays null
                // and the returned range is the parameter itself, so nothing is released.
                bool targetOwnsParameterRange = ParameterRangesReferToSameAddress(targetRange, parameterRange);
                bool tooLargeOwnsParameterRange = ParameterRangesReferToSameAddress(targetRange, tooLargeFallbackRange);
                bool tooLargeOwnsOwnedSelection = ParameterRangesReferToSameAddress(parameterRange, tooLargeFallbackRange);
                if (targetRange != null && !targetOwnsParameterRange && !tooLargeOwnsParameterRange)
                {
                    ReleaseComObject(targetRange);
                }
                if (parameterRange != null && !parameterRangeOwnedBySelection && !tooLargeOwnsOwnedSelection)
                {
                    ReleaseComObject(parameterRange);
                }
            }
        }

        /// <summary>
        /// True when both are the same object or their workbook|sheet|address keys match, ignoring
        /// case. A null on either side, a blank left key, or any failure while building the keys
        /// counts as different.
        /// </summary>
        private static bool ParameterRangesReferToSameAddress(Range left, Range right)
        {
            if (left == null || right == null)
            {
                return false;
            }
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            try
            {
                string leftKey = BuildParameterRangeIdentityKey(left);
                string rightKey = BuildParameterRangeIdentityKey(right);
                return !string.IsNullOrWhiteSpace(leftKey) &&
                       string.Equals(leftKey, rightKey, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                LogHelper.Info("参数化操作 Range 等价判断失败，按不同区域处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a key from the workbook's full name (or its plain name when the full name is
        /// blank), the sheet name and the address without dollar signs, e.g. Book1|Sheet1|A1:B3. If
        /// reading the workbook or sheet fails, those parts stay empty and the key still carries
        /// the address.
        /// </summary>
        private static string BuildParameterRangeIdentityKey(Range range)
        {
            if (range == null)
            {
                return null;
            }

            Workbook workbook = null;
            string workbookKey = string.Empty;
            string worksheetKey = string.Empty;
            try
            {
                Worksheet worksheet = range.Worksheet;
                workbook = worksheet?.Parent as Workbook;
                workbookKey = workbook?.FullName;
                if (string.IsNullOrWhiteSpace(workbookKey))
                {
                    workbookKey = workbook?.Name ?? string.Empty;
                }

                worksheetKey = worksheet?.Name ?? string.Empty;
            }
            catch (Exception ex)
            {
                LogHelper.Info("参数化操作读取 Range 工作簿/工作表信息失败: " + ex.Message);
            }

            string address = GetSafeRangeAddressForAi(range);
            return workbookKey + "|" + worksheetKey + "|" + address;
        }
        /// <summary>
        /// Clips a selection of whole rows or whole columns to the sheet's UsedRange and returns
        /// any other range unchanged. A range counts as whole rows when its row count reaches the
        /// sheet's row count, and likewise for columns. Example: all of column B with UsedRange
        /// A1:D50 intersects to B1:B50; with no overlap, Intersect yields null. It returns null,
        /// which callers treat as no target, when the area check fails, any dimension is not
        /// positive, or an exception occurs.
        /// </summary>
        private static Range LimitFullRowOrColumnRange(Application app, Range range)
        {
            Worksheet worksheet = null;
            Range sheetRows = null;
            Range sheetColumns = null;
            Range selectedRows = null;
            Range selectedColumns = null;
            Range usedRange = null;
            try
            {
                if (app == null || range == null)
                {
                    return range;
                }
                if (!HasSupportedParameterAreaCount(range))
                {
                    LogHelper.Info(string.Format("参数化操作选区碎片过多，已跳过整行整列范围收缩。当前上限为 {0} 个区域。",
                        1000));
                    return null;
                }

                worksheet = range.Worksheet;
                if (worksheet == null)
                {
                    return range;
                }

                sheetRows = worksheet.Rows;
                sheetColumns = worksheet.Columns;
                selectedRows = range.Rows;
                selectedColumns = range.Columns;
                long selectedRowCount = GetRangeDimensionCount(
                    selectedRows,
                    "选区行数",
                    long.MaxValue);
                long selectedColumnCount = GetRangeDimensionCount(
                    selectedColumns,
                    "选区列数",
                    long.MaxValue);
                long sheetRowCount = GetRangeDimensionCount(sheetRows, "工作表行数", 0L);
                long sheetColumnCount = GetRangeDimensionCount(sheetColumns, "工作表列数", 0L);
                if (selectedRowCount <= 0 || selectedColumnCount <= 0 || sheetRowCount <= 0 || sheetColumnCount <= 0)
                {
                    LogHelper.Info("参数化操作选区或工作表维度不可用，已按无有效选区处理。");
                    return null;
                }
                bool selectsWholeRows = selectedRowCount >= sheetRowCount;
                bool selectsWholeColumns = selectedColumnCount >= sheetColumnCount;
                if (!selectsWholeRows && !selectsWholeColumns)
                {
                    return range;
                }

                usedRange = worksheet.UsedRange;
                return usedRange == null ? range : app.Intersect(range, usedRange);
            }
            catch (Exception ex)
            {
                LogHelper.Error("收缩整行整列选区失败，按无有效选区处理: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// True only when reading Areas works and gives at least one area. A null range, zero areas
        /// or an exception all give false, and LimitFullRowOrColumnRange then returns null.
        /// </summary>
        private static bool HasSupportedParameterAreaCount(Range range)
        {
            if (range == null)
            {
                return false;
            }

            Microsoft.Office.Interop.Excel.Areas areas = null;
            try
            {
                areas = range.Areas;
                return (areas == null ? 0 : areas.Count) > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("参数化操作统计选区 Area 失败，按超碎片范围处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Shows a message and returns true only when the cell count exceeds 200000; exactly 200000
        /// cells still passes. Callers return before opening any undo session when this is true.
        /// </summary>
        private static bool IsParameterTargetTooLarge(Range range, string actionName)
        {
            if (GetRangeCellCount(range) <= 200000L)
            {
                return false;
            }

            MessageBox.Show(
                string.Format("{0}目标区域过大，已跳过处理。当前上限为 {1} 个单元格。",
                    actionName,
                    200000L),
                "提示",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return true;
        }

        /// <summary>
        /// Throws, quoting the reason, when UnDoManager reports that the session in
        /// UnDoManager.token cannot be restored exactly. Callers run it after the snapshot and
        /// before setting workbookWriteStarted, so a failure here makes the session abort rather
        /// than commit.
        /// </summary>
        private static void EnsureParameterUndoReady()
        {
            string reason;
            if (!UnDoManager.CanRestoreExactly(UnDoManager.token, out reason))
            {
                throw new InvalidOperationException("无法创建完整撤销快照：" + reason);
            }
        }

        /// <summary>
        /// Closes an undo session left open by an exception. If no session was started, it does
        /// nothing. Once writing has started it commits under a title marked as an unfinished
        /// operation; otherwise it aborts the session. Failures while closing are only logged, so
        /// the caller's own error handling still runs.
        /// </summary>
        private static void CloseParameterUndoOnException(bool undoStarted, bool workbookWriteStarted, string actionName)
        {
            if (!undoStarted)
            {
                return;
            }
            try
            {
                if (workbookWriteStarted)
                {
                    UnDoPack.Commit("撤销 未完成的" + actionName + " 操作");
                }
                else
                {
                    UnDoPack.Abort();
                }
            }
            catch (Exception closeEx)
            {
                LogHelper.Error(actionName + "异常收尾撤销会话失败: " + closeEx.Message, closeEx);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the five type keys, so callers trim and lower-case
        /// the type first.
        /// </summary>
        private static bool IsSupportedRandomDataType(string dataType)
        {
            return dataType == "name" ||
                   dataType == "phone" ||
                   dataType == "id" ||
                   dataType == "province" ||
                   dataType == "education";
        }

        /// <summary>
        /// Normalises the type (null becomes empty, trimmed, lower-cased) and asks GetHeaderByType
        /// only for supported types. Anything else gets the generic header, so error paths can pass
        /// the raw input.
        /// </summary>
        private static string GetSafeRandomDataHeader(string dataType)
        {
            string normalizedDataType = (dataType ?? string.Empty).Trim().ToLowerInvariant();
            return IsSupportedRandomDataType(normalizedDataType)
                ? GetHeaderByType(normalizedDataType)
                : "数据";
        }

        /// <summary>
        /// 向上舍入
        /// </summary>
        public static void ProcessCeil(int decimalPlaces = 2, string rangeAddress = null)
        {
            // undoStarted is true from Begin until Commit, and workbookWriteStarted from the
            // passed readiness check onward. The catch block uses the pair to decide between
            // commit and abort.
            bool undoStarted = false;
            bool workbookWriteStarted = false;
            Range selectedRange = null;

            try
            {
                // 验证小数位数
                if (decimalPlaces < 0 || decimalPlaces > 10)
                {
                    // Values outside 0 to 10 inclusive, e.g. 11, are rejected here before any
                    // range is resolved.
                    MessageBox.Show("请输入0-10之间的有效数字", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var app = ExcelHandler.Instance.xlApp;
                // Without an address this uses the current selection, with whole rows or columns
                // clipped to the used range.
                selectedRange = ResolveTargetRange(app, rangeAddress, false);

                // Null also arises when the selection is not a range or when whole rows or columns
                // do not overlap the used range.
                if (selectedRange == null)
                {
                    MessageBox.Show("请先选择一个单元格范围", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (IsParameterTargetTooLarge(selectedRange, "向上舍入"))
                {
                    return;
                }

                // 手动撤销：先创建会话，只有真正写入目标区域时才 Commit。
                UnDoManager.token = UnDoManager.Begin("IxmeZo");
                undoStarted = true;
                // The target is snapshotted before any value changes, and EnsureParameterUndoReady
                // then confirms the snapshot can be restored exactly.
                SnapshotTargetRange(selectedRange, false, true);
                EnsureParameterUndoReady();
                workbookWriteStarted = true;

                NumberProcessor.ProcessCeil(app, selectedRange, decimalPlaces, false, true);
                UnDoPack.Commit("撤销 向上舍入 操作");
                // Cleared after Commit so that an exception while logging does not close the
                // already committed session again.
                undoStarted = false;

                LogHelper.Info(string.Format("向上舍入处理完成，保留{0}位小数", decimalPlaces));
            }
            catch (Exception ex)
            {
                CloseParameterUndoOnException(undoStarted, workbookWriteStarted, "向上舍入");
                LogHelper.Info("操作：  ProcessCeil");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace ?? string.Empty);
                MessageBox.Show("处理失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 释放资源
                if (selectedRange != null)
                    ReleaseComObject(selectedRange);
            }
        }

        /// <summary>
        /// 向下舍入
        /// </summary>
        public static void ProcessFloor(int decimalPlaces = 2, string rangeAddress = null)
        {
            // Same flow as ProcessCeil; only the NumberProcessor call and the operation name in
            // messages and undo titles differ.
            bool undoStarted = false;
            bool workbookWriteStarted = false;
            Range selectedRange = null;

            try
            {
                // 验证小数位数
                if (decimalPlaces < 0 || decimalPlaces > 10)
                {
                    MessageBox.Show("请输入0-10之间的有效数字", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var app = ExcelHandler.Instance.xlApp;
                selectedRange = ResolveTargetRange(app, rangeAddress, false);

                if (selectedRange == null)
                {
                    MessageBox.Show("请先选择一个单元格范围", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (IsParameterTargetTooLarge(selectedRange, "向下舍入"))
                {
                    return;
                }

                // 手动撤销：先创建会话，只有真正写入目标区域时才 Commit。
                UnDoManager.token = UnDoManager.Begin("IxmeZo");
                undoStarted = true;
                SnapshotTargetRange(selectedRange, false, true);
                EnsureParameterUndoReady();
                workbookWriteStarted = true;

                NumberProcessor.ProcessFloor(app, selectedRange, decimalPlaces, false, true);
                UnDoPack.Commit("撤销 向下舍入 操作");
                undoStarted = false;

                LogHelper.Info(string.Format("向下舍入处理完成，保留{0}位小数", decimalPlaces));
            }
            catch (Exception ex)
            {
                CloseParameterUndoOnException(undoStarted, workbookWriteStarted, "向下舍入");
                LogHelper.Info("操作：  ProcessFloor");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace ?? string.Empty);
                MessageBox.Show("处理失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 释放资源
                if (selectedRange != null)
                    ReleaseComObject(selectedRange);
            }
        }

        /// <summary>
        /// 银行家舍入
        /// </summary>
        public static void ProcessBankersRounding(int decimalPlaces = 2, string rangeAddress = null)
        {
            // Same flow as ProcessCeil; only the NumberProcessor call and the operation name
            // differ.
            bool undoStarted = false;
            bool workbookWriteStarted = false;
            Range selectedRange = null;

            try
            {
                // 验证小数位数
                if (decimalPlaces < 0 || decimalPlaces > 10)
                {
                    MessageBox.Show("请输入0-10之间的有效数字", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var app = ExcelHandler.Instance.xlApp;
                selectedRange = ResolveTargetRange(app, rangeAddress, false);

                if (selectedRange == null)
                {
                    MessageBox.Show("请先选择一个单元格范围", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (IsParameterTargetTooLarge(selectedRange, "银行家舍入"))
                {
                    return;
                }

                // 手动撤销
                UnDoManager.token = UnDoManager.Begin("IxmeZo");
                undoStarted = true;
                SnapshotTargetRange(selectedRange, false, true);
                EnsureParameterUndoReady();
                workbookWriteStarted = true;

                NumberProcessor.ProcessBankersRounding(app, selectedRange, decimalPlaces, false, true);
                UnDoPack.Commit("撤销 银行家舍入 操作");
                undoStarted = false;

                LogHelper.Info(string.Format("银行家舍入处理完成，保留{0}位小数", decimalPlaces));
            }
            catch (Exception ex)
            {
                CloseParameterUndoOnException(undoStarted, workbookWriteStarted, "银行家舍入");
                LogHelper.Info("操作：  ProcessBankersRounding");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace ?? string.Empty);
                MessageBox.Show("处理失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 释放资源
                if (selectedRange != null)
                    ReleaseComObject(selectedRange);
            }
        }

        /// <summary>
        /// 取小数操作
        /// </summary>
        public static void ProcessDecimal(int decimalPlaces = 2, string rangeAddress = null)
        {
            // Same flow as ProcessCeil, except that NumberProcessor.ProcessDecimal takes one flag
            // argument fewer than the rounding calls.
            bool undoStarted = false;
            bool workbookWriteStarted = false;
            Range selectedRange = null;

            try
            {
                // 验证小数位数
                if (decimalPlaces < 0 || decimalPlaces > 10)
                {
                    MessageBox.Show("请输入0-10之间的有效数字", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var app = ExcelHandler.Instance.xlApp;
                selectedRange = ResolveTargetRange(app, rangeAddress, false);

                if (selectedRange == null)
                {
                    MessageBox.Show("请先选择一个单元格范围", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (IsParameterTargetTooLarge(selectedRange, "取小数"))
                {
                    return;
                }

                // 手动撤销：先创建会话，只有真正写入目标区域时才 Commit。
                UnDoManager.token = UnDoManager.Begin("IxmeZo");
                undoStarted = true;
                SnapshotTargetRange(selectedRange, false, true);
                EnsureParameterUndoReady();
                workbookWriteStarted = true;

                NumberProcessor.ProcessDecimal(app, selectedRange, decimalPlaces, false);
                UnDoPack.Commit("撤销 取小数 操作");
                undoStarted = false;

                LogHelper.Info(string.Format("取小数处理完成，保留{0}位小数", decimalPlaces));
            }
            catch (Exception ex)
            {
                CloseParameterUndoOnException(undoStarted, workbookWriteStarted, "取小数");
                LogHelper.Info("操作：  ProcessDecimal");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace ?? string.Empty);
                MessageBox.Show("处理失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 释放资源
                if (selectedRange != null)
                    ReleaseComObject(selectedRange);
            }
        }
    }
}
