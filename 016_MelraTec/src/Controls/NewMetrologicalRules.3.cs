/*
 * Writes a list of rule records into the active Excel sheet below a one-cell start point and
 * reports progress to an optional progress form. ProcessBatchDataWithRangeEngineAndProgress gets
 * the Excel application and switches off screen updating, events, alerts, recalculation and print
 * communication. It then writes the header and chooses a single write for up to 1000 rows or a
 * batched write for more, and applies the table format only if the write succeeded. The settings
 * switched off at the start are saved in the shared static _originalSettings, and
 * RestoreExcelSettings reads them back in the finally block. The helpers check that a selection is
 * exactly one cell and that the target block stays inside the sheet's bounds. They build A1
 * addresses from row and column numbers and release each temporary COM range once it has been
 * used.
 */
using Miravik.Common;
using Miravik.Excel.RangeEngine;
using MelraTec.Common;
using Miravik.Mix;
using Newtonsoft.Json;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MelraTec.Controls
{
    /// <summary>
    /// 新-计量规则
    /// </summary>
    public partial class NewMetrologicalRules
    {
        #region   数据生成处理
        /// <summary>
        /// 带进度窗体的RangeEngine异步处理方法
        /// </summary>
        /// <param name="selectRange">选择的范围</param>
        /// <param name="orderedList">数据列表</param>
        /// <param name="progressForm">进度窗体</param>
        /// <returns>处理结果</returns>
        private static async System.Threading.Tasks.Task<bool> ProcessBatchDataWithRangeEngineAndProgress(Range selectRange, List<object> orderedList , ProgressForm progressForm)
        {
            // ownsApplication records whether the resolver created the Excel instance, so
            // ReleaseApplication in the outer finally can decide how to let it go. The body has no
            // await, so it runs to completion on the caller's thread and the returned task is
            // already complete.
            bool ownsApplication = false;
            var xlApp = ExcelApplicationResolver.GetApplication(out ownsApplication);
            try
            {
                using (new ExcelAppContext(xlApp))
                {
                    try
                    {
                        // 应用高级Excel优化设置
                        ApplyAdvancedExcelOptimizations(xlApp);

                        int totalRows = orderedList.Count;
                        // totalAllRows counts the header row as well, so ApplyTableFormatting
                        // covers header plus data. For example, 250 records give 251 rows.
                        int totalAllRows = totalRows + 1;

                        progressForm?.UpdateProgress(45, "正在写入表头...");

                        // 写入表头
                        WriteTableHeader(selectRange, xlApp);

                        progressForm?.UpdateProgress(50, "正在准备数据...");

                        bool batchSuccess;

                        // 根据数据量选择最优的写入策略
                        if (totalRows <= 1000)
                        {
                            // 小数据量：一次性写入所有数据
                            progressForm?.UpdateProgress(55, "正在一次性写入数据...");
                            // With 1000 rows or fewer, the whole block, header row included, goes
                            // out in one array write.
                            batchSuccess = WriteAllDataAtOnceWithProgress(selectRange, orderedList, xlApp, progressForm );
                        }
                        else
                        {
                            // 大数据量：分批次优化写入
                            progressForm?.UpdateProgress(55, "正在分批次写入数据...");
                            // With more than 1000 rows, the records are split into chunks whose
                            // size comes from GetOptimalBatchSize. The Excel status bar is updated
                            // between chunks.
                            batchSuccess = WriteDataInOptimizedBatchesWithProgress(selectRange, orderedList, xlApp, progressForm );
                        }

                        // Formatting and the 100% "done" message run only on success. A failed
                        // writer has already posted its own message or logged its exception.
                        if (batchSuccess)
                        {
                            progressForm?.UpdateProgress(90, "正在应用表格格式...");

                            // 应用表格格式
                            ApplyTableFormatting(selectRange, xlApp, totalAllRows);

                            progressForm?.UpdateProgress(100, $"生成完成！共处理 {orderedList.Count} 条数据");

                            // 记录性能统计
                            LogHelper.Info($"高性能批量生成规则成功，共处理 {orderedList.Count} 条数据");
                        }

                        // A false result here means either the bounds check failed or the write
                        // threw inside the writer. Neither case goes through the catch below.
                        return batchSuccess;
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are caught rather than rethrown, so the caller only sees
                        // false. The progress form still reaches 100 with the error text.
                        LogHelper.Error("RangeEngine高性能处理失败: " + ex.Message, ex);
                        progressForm?.UpdateProgress(100, $"处理失败: {ex.Message}");
                        return false;
                    }
                    finally
                    {
                        // 使用保存的优化设置进行恢复
                        RestoreExcelSettings(xlApp);
                    }
                }
            }
            finally
            {
                // This runs after RestoreExcelSettings and after the ExcelAppContext is disposed,
                // so settings go back on the same instance before it is released.
                ExcelApplicationResolver.ReleaseApplication(xlApp, ownsApplication);
            }
        }

        /// <summary>
        /// 应用高级Excel优化设置
        /// </summary>
        private static void ApplyAdvancedExcelOptimizations(Microsoft.Office.Interop.Excel.Application xlApp)
        {
            // The current values are saved into the shared static field before anything is
            // changed. If reading them throws, nothing is switched off and _originalSettings keeps
            // whatever it held before.
            try
            {
                // 保存并设置原始设置
                _originalSettings = new ExcelOptimizationSettings
                {
                    ScreenUpdating = xlApp.ScreenUpdating,
                    EnableEvents = xlApp.EnableEvents,
                    DisplayAlerts = xlApp.DisplayAlerts,
                    Calculation = xlApp.Calculation,
                    PrintCommunication = xlApp.PrintCommunication,
                    StatusBar = (bool)xlApp.StatusBar
                };

                // 应用优化
                xlApp.ScreenUpdating = false;
                xlApp.EnableEvents = false;
                xlApp.DisplayAlerts = false;
                xlApp.Calculation = XlCalculation.xlCalculationManual;
                xlApp.PrintCommunication = false;
                // Setting StatusBar to false hands the status bar back to Excel. The batched
                // writer later puts its own text there.
                xlApp.StatusBar = false;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("应用Excel优化设置失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 恢复Excel设置
        /// </summary>
        private static void RestoreExcelSettings(Microsoft.Office.Interop.Excel.Application xlApp)
        {
            try
            {
                // If no settings were ever saved, there is nothing to restore and the application
                // is left as it is.
                if (_originalSettings != null)
                {
                    xlApp.ScreenUpdating = _originalSettings.ScreenUpdating;
                    xlApp.EnableEvents = _originalSettings.EnableEvents;
                    xlApp.DisplayAlerts = _originalSettings.DisplayAlerts;
                    xlApp.Calculation = _originalSettings.Calculation;
                    xlApp.PrintCommunication = _originalSettings.PrintCommunication;
                    xlApp.StatusBar = _originalSettings.StatusBar;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("恢复Excel设置失败: " + ex.Message);
            }
        }

        private static Range ResolveInsertStartCell(Range selectedRange, out string errorMsg)
        {
            // Every exit sets errorMsg: empty on success, a user-facing message on each rejection
            // path.
            errorMsg = "";
            if (selectedRange == null)
            {
                errorMsg = "请选择一个单元格作为插入起点。";
                return null;
            }

            // A multi-area selection is rejected before the cell count is taken, so "A1,C3" gets
            // the discontiguous-range message rather than the single-cell one.
            Areas selectedAreas = null;
            try
            {
                selectedAreas = selectedRange.Areas;
                if (selectedAreas != null && selectedAreas.Count > 1)
                {
                    errorMsg = "插入位置不支持不连续区域，请选择一个单元格作为起点。";
                    return null;
                }

                // GetRangeCellCount returns long.MaxValue on failure, so a selection whose size
                // cannot be read also fails this test.
                if (GetRangeCellCount(selectedRange) != 1L)
                {
                    errorMsg = "插入位置必须是单个单元格，请重新选择。";
                    return null;
                }

                // A new range is built for the selection's top-left cell on the same worksheet,
                // and that range is what gets returned.
                return CreateWorksheetRange(
                    selectedRange.Worksheet,
                    selectedRange.Row,
                    selectedRange.Column,
                    selectedRange.Row,
                    selectedRange.Column);
            }
            catch (Exception ex)
            {
                errorMsg = "解析插入起点失败：" + ex.Message;
                return null;
            }
        }

        private static long GetRangeCellCount(Range range)
        {
            if (range == null)
            {
                // long.MaxValue stands for "unknown". No caller comparing against 1 can accept it.
                return long.MaxValue;
            }

            try
            {
                // CountLarge is tried first because Count is an int and cannot hold the cell count
                // of very large selections such as whole-sheet ones.
                return Convert.ToInt64(range.CountLarge);
            }
            catch (Exception ex)
            {
                LogHelper.Info("计量规则插入位置 CountLarge失败，尝试WPS兼容Count：" + ex.Message);
            }

            try
            {
                // If CountLarge is not available, the plain Count property is tried before giving
                // up.
                return Convert.ToInt64(range.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Warning("计量规则插入位置单元格数量统计失败，已按无效选区处理：" + ex.Message);
                return long.MaxValue;
            }
        }

        private static int GetWorksheetDimensionCount(Range dimensionRange, string dimensionName, int fallback)
        {
            if (dimensionRange == null)
            {
                return fallback;
            }

            try
            {
                // The checked cast throws OverflowException for counts above int.MaxValue. That
                // exception lands in the catch, which then tries Count.
                return ToValidWorksheetDimensionCount(
                    checked((int)ExcelWorksheetDimension.GetCount(dimensionRange, dimensionName)),
                    dimensionName,
                    fallback);
            }
            catch (Exception ex)
            {
                LogHelper.Info("计量规则工作表" + dimensionName + "数读取失败，尝试兼容 Count：" + ex.Message);
            }

            try
            {
                // The second path also goes through ToValidWorksheetDimensionCount, so zero,
                // negative or oversized counts still turn into the fallback.
                return ToValidWorksheetDimensionCount(Convert.ToInt64(dimensionRange.Count), dimensionName, fallback);
            }
            catch (Exception ex)
            {
                LogHelper.Warning("计量规则工作表" + dimensionName + "数统计失败，已按无效区域处理：" + ex.Message);
                return fallback;
            }
        }

        private static int ToValidWorksheetDimensionCount(long count, string dimensionName, int fallback)
        {
            // A count is usable only in the range 1 to int.MaxValue. Anything else returns the
            // caller's fallback instead of throwing.
            if (count <= 0L || count > int.MaxValue)
            {
                LogHelper.Warning(string.Format("计量规则工作表{0}数超出可处理范围，已按无效区域处理：{1}", dimensionName, count));
                return fallback;
            }

            return (int)count;
        }

        private static bool CanWriteRect(Worksheet worksheet, int startRow, int startColumn, int rowCount, int columnCount, out string errorMsg)
        {
            errorMsg = "";
            // Zero or negative origins or sizes are rejected before any COM call.
            if (worksheet == null || startRow <= 0 || startColumn <= 0 || rowCount <= 0 || columnCount <= 0)
            {
                errorMsg = "插入区域无效。";
                return false;
            }

            try
            {
                Range rows = null;
                Range columns = null;
                rows = worksheet.Rows;
                columns = worksheet.Columns;
                // The fallback is 0, so a sheet dimension that cannot be read makes every end row
                // or column exceed the limit, and the write is refused.
                int maxRows = GetWorksheetDimensionCount(rows, "行", 0);
                int maxColumns = GetWorksheetDimensionCount(columns, "列", 0);

                // The arithmetic is done in long so that start plus size cannot overflow int
                // before being compared. For example, start row 1048570 with 10 rows gives end row
                // 1048579, which exceeds a 1,048,576-row sheet and is refused.
                long endRow = (long)startRow + rowCount - 1L;
                long endColumn = (long)startColumn + columnCount - 1L;
                if (endRow > int.MaxValue || endColumn > int.MaxValue || endRow > maxRows || endColumn > maxColumns)
                {
                    errorMsg = string.Format("插入区域超出工作表边界，请选择更靠左上方的起点。需要 {0} 行 x {1} 列。", rowCount, columnCount);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMsg = "检查插入区域失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 使用调用方传入的 Worksheet 创建区域。
        /// </summary>
        private static Range CreateWorksheetRange(Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            // Unlike the check helpers, this one throws on bad input instead of returning an error
            // message.
            if (worksheet == null)
            {
                throw new ArgumentNullException("worksheet");
            }

            // Rows and columns are 1-based and the end must not come before the start, so every
            // address it builds is non-empty and in order.
            if (startRow < 1 || startColumn < 1 || endRow < startRow || endColumn < startColumn)
            {
                throw new ArgumentOutOfRangeException("startRow", "Excel区域行列参数无效。");
            }

            // The address is built with the invariant culture so digit formatting cannot vary by
            // locale. For example, rows 3 to 5 and columns 2 to 7 give "B3:G5".
            string address = GetColumnLetters(startColumn)
                + startRow.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ":"
                + GetColumnLetters(endColumn)
                + endRow.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return worksheet.Range[address];
        }

        private static string GetColumnLetters(int column)
        {
            string letters = string.Empty;
            // This is base 26 with no zero digit: subtracting one before each step maps 1 to A and
            // 26 to Z. For example, 28 becomes 27, which gives 'B' with 1 left over; that 1
            // becomes 0, which gives 'A', so the result is "AB". Zero or a negative number gives
            // an empty string.
            while (column > 0)
            {
                column--;
                letters = ((char)('A' + (column % 26))) + letters;
                column /= 26;
            }

            return letters;
        }

        private static void SetWorksheetRangeValue(Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn, object value)
        {
            // The range is released in finally, so it is released even when CreateWorksheetRange
            // throws or assigning Value2 fails.
            Range range = null;
            try
            {
                range = CreateWorksheetRange(worksheet, startRow, startColumn, endRow, endColumn);
                range.Value2 = value;
            }
            finally
            {
                ReleaseExcelComObject(range);
            }
        }

        private static void InsertWorksheetRows(Worksheet worksheet, int startRow, int endRow)
        {
            // An empty or reversed row span inserts nothing.
            if (endRow < startRow)
            {
                return;
            }

            Range range = null;
            try
            {
                // A row-only address such as "5:7" selects whole rows 5 to 7.
                range = worksheet.Range[
                    startRow.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ":"
                    + endRow.ToString(System.Globalization.CultureInfo.InvariantCulture)];
                // The rows are pushed downward, and the new rows take their formatting from the
                // row above.
                range.Insert(XlInsertShiftDirection.xlShiftDown, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
            }
            finally
            {
                ReleaseExcelComObject(range);
            }
        }

        /// <summary>
        /// 释放 Excel COM 对象
        /// </summary>
        /// <param name="comObject">要释放的 COM 对象</param>
        private static void ReleaseExcelComObject(object comObject)
        {
            // Null and non-COM objects are skipped, so callers can pass a range variable that was
            // never assigned.
            if (comObject == null)
            {
                return;
            }

            // 只释放 COM 对象，不释放托管对象
            if (!Marshal.IsComObject(comObject))
            {
                return;
            }

            try
            {
                // A failed release is logged at Info level and never rethrown. This keeps it from
                // masking an earlier exception in a caller's finally block.
                Marshal.ReleaseComObject(comObject);
            }
            catch (Exception ex)
            {
                LogHelper.Info("计量规则释放临时 COM 对象失败，已忽略：" + ex.Message);
            }
        }

        /// <summary>
        /// 获取当前选区地址，避免把流程编排区域 COM 对象泄漏到调用方上下文。
        /// </summary>
        private static string GetCurrentSelectionAddress(Microsoft.Office.Interop.Excel.Application xlApp)
        {
            // Selection is not a Range when something like a shape is selected. The result is then
            // null, and so is the address returned.
            Range selection = xlApp?.Selection as Range;
            return selection?.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
        }

        /// <summary>
        /// 一次性写入所有数据（小数据量优化版）
        /// </summary>
        private static bool WriteAllDataAtOnceWithProgress(Range selectRange, List<object> orderedList, Microsoft.Office.Interop.Excel.Application xlApp, ProgressForm progressForm)
        {
            Worksheet targetWorksheet = null;
            Range targetRange = null;
            Range codeRange = null;
            try
            {
                progressForm?.UpdateProgress(60, "正在准备数据数组...");

                // The array is built before the bounds check, so a refused write still pays for
                // building it.
                object[,] allDataArray = PrepareFullDataArray(orderedList);

                progressForm?.UpdateProgress(70, "正在写入数据到Excel...");

                int dataRows = orderedList.Count;
                // The rectangle is six columns wide and dataRows + 1 tall. The array and the mask
                // must match that size, header row included.
                int writeRows = dataRows + 1; // 表头+数据行

                targetWorksheet = selectRange.Worksheet;
                string insertGuardErrorMsg;
                // The bounds check covers the full header-plus-data rectangle starting at the
                // selection's row and column.
                if (!CanWriteRect(targetWorksheet, selectRange.Row, selectRange.Column, writeRows, 6, out insertGuardErrorMsg))
                {
                    LogHelper.Warning(insertGuardErrorMsg);
                    progressForm?.UpdateProgress(100, insertGuardErrorMsg);
                    return false;
                }
                targetRange = CreateWorksheetRange(
                    targetWorksheet,
                    selectRange.Row,
                    selectRange.Column,
                    selectRange.Row + writeRows - 1,
                    selectRange.Column + 5);
                // 子目号列先设为文本格式，否则 "010101003" 会被转成数字 10101003，丢掉前导 0。
                codeRange = CreateWorksheetRange(targetWorksheet, selectRange.Row + 1, selectRange.Column, selectRange.Row + writeRows - 1, selectRange.Column);
                // The text format is applied only to the data rows of the first column. The header
                // cell keeps its format, and the format is set before the values are written.
                codeRange.NumberFormat = "@";

                // 🚀 使用Eredge.Excel安全掩码处理写入
                var writer = new RangeWriter(targetWorksheet);

                // 创建完整的写入掩码（包括表头和数据）
                bool[,] allWriteMask = CreateWriteMask(writeRows, 6);

                // 使用安全掩码处理写入
                writer.WriteByMask(targetRange, allWriteMask, allDataArray, true);

                progressForm?.UpdateProgress(85, "数据写入完成");
                return true;
            }
            catch (Exception writeEx)
            {
                LogHelper.Error("一次性写入数据失败: " + writeEx.Message, writeEx);
                return false;
            }
            finally
            {
                // Only the two ranges created here are released. The worksheet reference is not
                // released.
                ReleaseExcelComObject(codeRange);
                ReleaseExcelComObject(targetRange);
            }
        }

        /// <summary>
        /// 智能分批次写入数据（大数据量）
        /// </summary>
        private static bool WriteDataInOptimizedBatchesWithProgress(Range selectRange, List<object> orderedList, Microsoft.Office.Interop.Excel.Application xlApp, ProgressForm progressForm)
        {
            Worksheet targetWorksheet = null;
            try
            {
                int totalRows = orderedList.Count;
                targetWorksheet = selectRange.Worksheet;
                string insertGuardErrorMsg;
                // The bounds check covers the whole table before any chunk is written, so a table
                // too large for the sheet leaves no partial rows behind.
                if (!CanWriteRect(targetWorksheet, selectRange.Row, selectRange.Column, totalRows + 1, 6, out insertGuardErrorMsg))
                {
                    LogHelper.Warning(insertGuardErrorMsg);
                    progressForm?.UpdateProgress(100, insertGuardErrorMsg);
                    return false;
                }

                int batchSize = GetOptimalBatchSize(totalRows);
                // The number of chunks is rounded up. For example, 2500 rows in chunks of 1000
                // make 3 chunks, and the last one holds 500 rows.
                int totalBatches = (int)Math.Ceiling((double)totalRows / batchSize);

                xlApp.StatusBar = "正在写入数据... 0/" + totalBatches + " 批次完成";
                for (int batchIndex = 0; batchIndex < totalBatches; batchIndex++)
                {
                    int startIndex = batchIndex * batchSize;
                    // currentBatchSize trims the last chunk to what remains. In the example above,
                    // chunk index 2 starts at 2000 and holds 2500 − 2000 = 500 rows.
                    int currentBatchSize = Math.Min(startIndex + batchSize, totalRows) - startIndex;

                    // Chunk progress fills the 55 to 85 band of the progress form. Chunk index 2
                    // of 3 reports 55 + 20 = 75.
                    int batchProgress = 55 + (int)((double)batchIndex / totalBatches * 30);
                    progressForm?.UpdateProgress(batchProgress, "正在写入第 " + (batchIndex + 1) + "/" + totalBatches + " 批次数据...");
                    xlApp.StatusBar = "正在写入数据... " + (batchIndex + 1) + "/" + totalBatches +
                        " 批次完成 (" + Math.Round((double)(batchIndex + 1) / totalBatches * 100, 1) + "%)";

                    // GetRange takes a slice of the list, so each array holds only the current
                    // chunk's records.
                    var batchData = orderedList.GetRange(startIndex, currentBatchSize);
                    object[,] batchArray = PrepareBatchDataArray(batchData, currentBatchSize, 6);

                    // 🚀 应用Eredge.Excel安全掩码优化
                    int startRow = startIndex + 2; // +2因为第1行是表头，数据从第2行开始
                    // startRow and endRow are 1-based positions inside the table, with the header
                    // at position 1. In the example, chunk index 2 covers positions 2002 to 2501.
                    int endRow = startRow + currentBatchSize - 1;
                    Range batchRange = null;
                    Range codeRange = null;
                    try
                    {
                        // Position p maps to sheet row selectRange.Row + p − 1. Data therefore
                        // starts on the row just below the selected start cell, where the header
                        // sits.
                        batchRange = CreateWorksheetRange(
                            targetWorksheet,
                            selectRange.Row + startRow - 1,
                            selectRange.Column,
                            selectRange.Row + endRow - 1,
                            selectRange.Column + 5);
                        // 子目号列先设为文本格式，保留 "010101003" 这样的前导 0。
                        codeRange = CreateWorksheetRange(targetWorksheet, selectRange.Row + startRow - 1, selectRange.Column, selectRange.Row + endRow - 1, selectRange.Column);
                        codeRange.NumberFormat = "@";

                        var writer = new RangeWriter(targetWorksheet);

                        // 创建完整的写入掩码（全部为true，因为批量数据不包含公式）
                        bool[,] batchWriteMask = CreateWriteMask(currentBatchSize, 6);

                        // 使用安全掩码处理写入
                        writer.WriteByMask(batchRange, batchWriteMask, batchArray, true);
                    }
                    finally
                    {
                        // Each chunk's ranges are released before the next chunk starts, so COM
                        // references do not pile up across the loop.
                        ReleaseExcelComObject(codeRange);
                        ReleaseExcelComObject(batchRange);
                    }

                    // 批次间延迟（适用于大数据量）
                    if (batchIndex < totalBatches - 1 && currentBatchSize >= 500)
                    {
                        // The pause applies only between chunks of 500 rows or more and is skipped
                        // after the last one. It blocks the calling thread for 10 ms each time.
                        System.Threading.Thread.Sleep(10); // 延迟10ms
                    }
                }

                // This status text stays only until RestoreExcelSettings puts back the saved
                // StatusBar value.
                xlApp.StatusBar = "数据写入完成！共处理 " + totalRows + " 行数据";
                progressForm?.UpdateProgress(85, "所有数据写入完成");
                return true;
            }
            catch (Exception batchEx)
            {
                LogHelper.Error("智能分批次写入数据失败: " + batchEx.Message, batchEx);
                // On failure, the progress form is not updated here. The caller only gets false
                // and writes the log entry and the status text.
                xlApp.StatusBar = "数据写入失败";
                return false;
            }
        }
        #endregion
    }
}
