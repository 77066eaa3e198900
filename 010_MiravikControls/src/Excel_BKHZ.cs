/*
 * Transposes the selected block of cells on the active sheet into a new block that starts at a
 * cell the user picks. TransposeRange first captures the selection's values, address and size,
 * because GetStartCellFromUser moves the selection to B2. It then asks for a start cell and passes
 * the captured data to PerformTranspose. PerformTranspose writes all values in one assignment,
 * wrapped in an undo record from ExcelUndoBridge. Afterwards the original selection is reselected
 * by its saved address. Each helper releases the COM ranges it creates in finally blocks and turns
 * failures into messages or log lines.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Miravik.Controls
{
    public static class Excel_BKHZ
    {
        /// <summary>
        /// Looked up on each access, so it is null whenever the handler or its Excel application is
        /// missing.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Application XlApp 
            => ExcelHandler.Instance?.xlApp;

        /// <summary>
        /// Only triggers a warning in SaveCurrentSelection; larger selections are still transposed.
        /// </summary>
        private const long MaxTransposeCells = 100000;

        /// <summary>
        /// 执行行列转置功能：转置表格区域
        /// </summary>
        public static void TransposeRange()
        {
            try
            {
                if (XlApp == null)
                {
                    MessageBox.Show("Excel未启动", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }

                // Must run before GetStartCellFromUser, which selects B2 and so changes the
                // current selection.
                SelectionData selectionData = SaveCurrentSelection(XlApp);
                if (selectionData == null) return;
                
                if (selectionData.Rows == 1 && selectionData.Columns == 1)
                {
                    MessageBox.Show("请选择多个单元格进行转置操作！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }

                string startCell = GetStartCellFromUser(XlApp);
                if (string.IsNullOrEmpty(startCell)) return;
                
                PerformTranspose(XlApp, selectionData.OriginalData, startCell, 
                            selectionData.Rows, selectionData.Columns);
                // 转置完成后恢复原始选区
                Range originalSelectionRange = null;
                // Reselection uses the saved address on whatever sheet is now active; if this
                // fails, the failure is only logged and the transpose is kept.
                try
                {
                    var ws = (XlApp.ActiveSheet as Worksheet);
                    originalSelectionRange = ws?.Range[selectionData.OriginalAddress];
                    originalSelectionRange.Select();
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"行列转置恢复原始选区失败，已忽略: {ex.Message}");
                }
                finally
                {
                    if (originalSelectionRange != null) ReleaseComObject(originalSelectionRange);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"行列转置 Process 错误：{ex.Message}");
            }
        }

        /// <summary>
        /// 获取用户输入的起始单元格
        /// </summary>
        private static string GetStartCellFromUser(Microsoft.Office.Interop.Excel.Application xlApp)
        {
            Range defaultRange = null;
            object val = null;
            Range userSelectedRange = null;
            string inputAddress;
            Worksheet ws;
            // Re-prompts until the user picks exactly one cell or cancels, and returns its A1
            // address or an empty string for cancel.
            try
            {
                ws = (xlApp.ActiveWorkbook?.ActiveSheet as Worksheet);
                ws?.Activate();
                defaultRange = ws?.Range["B2"];
                defaultRange.Select();

                while (true)
                {
                    // Type 8 asks Excel for a cell reference, so the result is normally a Range;
                    // the current B2 address is offered as the default.
                    val = xlApp.InputBox(
                        "请选择转置内容存放的起始单元格",
                        MiravikInfo.ProductName,
                        defaultRange.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing],
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, 8);

                    // Cancel makes the InputBox return the boolean False.
                    if (val == null || val is bool)
                    {
                        return string.Empty;
                    }

                    userSelectedRange = val as Range;
                    if (userSelectedRange != null)
                    {
                        if (IsSingleCellRange(userSelectedRange))
                        {
                            return userSelectedRange.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
                        }

                        MessageBox.Show("请选择一个单元格作为转置输出的起始位置。", "提示",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        continue;
                    }

                    // A non-Range result is treated as address text and resolved against the
                    // active sheet.
                    inputAddress = Convert.ToString(val);
                    if (string.IsNullOrEmpty(inputAddress))
                    {
                        return string.Empty;
                    }

                    // Cleared so the finally block releases only the range resolved in this
                    // attempt.
                    userSelectedRange = null;
                    try
                    {
                        userSelectedRange = ws?.Range[inputAddress];
                        if (IsSingleCellRange(userSelectedRange))
                        {
                            return userSelectedRange.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
                        }

                        MessageBox.Show("请选择一个单元格作为转置输出的起始位置。", "提示",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($"行列转置验证起始单元格地址失败: {ex.Message}");
                        MessageBox.Show("请输入有效的单元格地址！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        if (userSelectedRange != null) ReleaseComObject(userSelectedRange);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here, such as having no active workbook, is handled as a cancel.
                LogHelper.Info($"行列转置获取起始单元格失败，按取消处理: {ex.Message}");
                return string.Empty;
            }
            finally
            {
                if (defaultRange != null) ReleaseComObject(defaultRange);
            }
        }

        /// <summary>
        /// 执行转置操作
        /// </summary>
        private static void PerformTranspose(
            Microsoft.Office.Interop.Excel.Application xlApp,
            object[,] originalData,
            string startCell,
            int originalRows,
            int originalCols)
        {
            // The original settings are restored in the finally block, even after an early return
            // or an exception.
            bool screenUpdating = xlApp.ScreenUpdating;
            bool displayAlerts = xlApp.DisplayAlerts;
            string undoToken = null;
            bool undoRecorded = false;
            Microsoft.Office.Interop.Excel.Range startRange = null;
            Microsoft.Office.Interop.Excel.Range endRange = null;
            Microsoft.Office.Interop.Excel.Range resultRange = null;
            Microsoft.Office.Interop.Excel.Worksheet resultSheet = null;
            Microsoft.Office.Interop.Excel.Range worksheetRows = null;
            Microsoft.Office.Interop.Excel.Range worksheetCols = null;

            try
            {
                xlApp.ScreenUpdating = false;
                xlApp.DisplayAlerts = false;

                int dataRows = originalData.GetLength(0); 
                int dataCols = originalData.GetLength(1);  
                
                // The source array must cover at least the requested rows and columns. A wrapped
                // single value has one extra row and column, so it also passes.
                if (originalRows > dataRows || originalCols > dataCols)
                {
                    throw new ArgumentException($"数组维度不匹配：期望 {originalRows}x{originalCols}，实际 {dataRows}x{dataCols}");
                }

                // The source is read from 1-based indices and written into a 0-based array with
                // its dimensions swapped. For a 2x3 source, the value at row 1, column 3 goes to
                // transposedData[2,0].
                object[,] transposedData = new object[originalCols, originalRows];
                
                for (int r = 0; r < originalRows; r++)
                {
                    for (int c = 0; c < originalCols; c++)
                    {
                        if (r + 1 <= dataRows && c + 1 <= dataCols)
                        {
                            transposedData[c, r] = originalData[r + 1, c + 1];
                        }
                        else
                        {
                            transposedData[c, r] = null; // 安全处理越界
                        }
                    }
                }

                startRange = (xlApp.ActiveSheet as Worksheet)?.Range[startCell];
                resultSheet = startRange.Worksheet;
                // The output has as many rows as the source has columns. For example, a 2x3 source
                // starting at C5 gives endRow 7 and endCol 4, so it fills C5:D7.
                int endRow = startRange.Row + originalCols - 1;
                int endCol = startRange.Column + originalRows - 1;
                worksheetRows = resultSheet.Rows;
                worksheetCols = resultSheet.Columns;
                // The bounds are checked before any undo record or write, so a rejected start cell
                // leaves the sheet untouched.
                if (endRow > worksheetRows.Count || endCol > worksheetCols.Count)
                {
                    MessageBox.Show("转置结果超出工作表边界，请选择更靠左上角的起始单元格。", MiravikInfo.ProductName);
                    return;
                }

                endRange = resultSheet.Cells[endRow, endCol] as Range;
                resultRange = resultSheet.Range[startRange, endRange];
                // The undo snapshot covers exactly the target block and is taken before it is
                // overwritten.
                undoToken = ExcelUndoBridge.BeginRangeUndo(resultRange, "撤销 行列转置");
                undoRecorded = true;
                // All cells are written in one COM call rather than one call per cell.
                resultRange.Value = transposedData;
                ExcelUndoBridge.CompleteUndo(undoToken, "撤销 行列转置", true);
                undoToken = null;

                resultRange.Select();
            }
            catch (Exception ex)
            {
                // undoRecorded tells CompleteUndo whether a snapshot was actually begun before the
                // failure.
                ExcelUndoBridge.CompleteUndo(undoToken, "撤销 未完成的行列转置", undoRecorded);
                undoToken = null;
                LogHelper.Error($"行列转置写入错误：{ex.Message}");
            }
            finally
            {
                xlApp.ScreenUpdating = screenUpdating;
                xlApp.DisplayAlerts = displayAlerts;

                if (resultRange != null) ReleaseComObject(resultRange);
                if (startRange != null) ReleaseComObject(startRange);
            }
        }

        /// <summary>
        /// 保存当前选区所有需要的数据（行列数+值）
        /// </summary>
        /// <param name="xlApp">Excel应用实例</param>
        /// <returns>包含选区数据的对象（null表示获取失败）</returns>
        private static SelectionData SaveCurrentSelection(Microsoft.Office.Interop.Excel.Application xlApp)
        {
            Range selectedRange = null;

            try
            {
                // 1. 获取用户实际选择的单元格范围
                selectedRange = NormalizeSelection(xlApp.Selection as Range, xlApp);
                if (selectedRange == null) 
                {
                    MessageBox.Show("请先选择有数据的单元格范围！", "提示", 
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return null;
                }

                if (HasMultipleAreas(selectedRange))
                {
                    MessageBox.Show("行列转置暂不支持不连续选区，请选择一个连续区域。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return null;
                }

                // Only a warning; the user is told the run may be slow, and it continues.
                long cellCountLong = GetCellCount(selectedRange);
                if (cellCountLong > MaxTransposeCells)
                {
                    MessageBox.Show($"当前区域包含 {cellCountLong:N0} 个单元格，转置可能耗时较长。将继续执行。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }

                // Rows and columns are counted on the shrunk range, not on the raw selection.
                var (rowCount, colCount) = GetRangeDimensions(selectedRange);
                // Value2 reads the raw cell values; ToOneBasedArray makes sure the result is
                // always a 2D array.
                var originalData = ToOneBasedArray(selectedRange.Value2, rowCount, colCount);

                return new SelectionData
                {
                    OriginalData = originalData,
                    OriginalAddress = selectedRange.Address[Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing],
                    Rows = rowCount,
                    Columns = colCount
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存选择数据失败：{ex.Message}", "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            finally
            {
                // Runs on every path; ReleaseComObject ignores null.
                ReleaseComObject(selectedRange);
            }
        }

        /// <summary>
        /// 释放COM对象
        /// </summary>
        /// <param name="comObject">需要释放的COM对象</param>
        private static void ReleaseComObject(object comObject)
        {
            try
            {
                // Release failures are swallowed, because cleanup must not hide the result of the
                // operation.
                if (comObject != null && System.Runtime.InteropServices.Marshal.IsComObject(comObject))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
                // 忽略释放异常
            }
        }

        /// <summary>
        /// 选区转置前缩小到实际内容区域，避免整行/整列空选区被写入大量空单元格。
        /// </summary>
        private static Range NormalizeSelection(Range selectedRange, Microsoft.Office.Interop.Excel.Application xlApp)
        {
            if (selectedRange == null || xlApp == null) return null;

            try
            {
                // Any failure while shrinking is treated as if no usable selection existed.
                return ExcelFunction.UsedVisibleRange(selectedRange);
            }
            catch (Exception ex)
            {
                LogHelper.Info("行列转置选区收缩失败，按无有效选区处理: " + ex.Message);
                return null;
            }
        }

        private static bool HasMultipleAreas(Range range)
        {
            // More than one area means a non-contiguous selection, which the transpose does not
            // handle.
            Areas areas = range?.Areas;
            return areas != null && areas.Count > 1;
        }

        private static bool IsSingleCellRange(Range range)
        {
            // A single cell must have a count of 1 and consist of exactly one area.
            if (range == null || GetCellCount(range) != 1)
            {
                return false;
            }

            Areas areas = range.Areas;
            return areas != null && areas.Count == 1;
        }

        private static long GetCellCount(Range range)
        {
            try
            {
                // CountLarge is tried first because Count can overflow on very large ranges. If
                // both fail, long.MaxValue is returned, which is above the warning threshold.
                return Convert.ToInt64(range.CountLarge);
            }
            catch (Exception ex)
            {
                LogHelper.Info("Excel_BKHZ CountLarge failed, try Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(range.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info("Excel_BKHZ Count failed, treat as large range: " + ex.Message);
                return long.MaxValue;
            }
        }

        private static (int Rows, int Columns) GetRangeDimensions(Range range)
        {
            Range rows = range?.Rows;
            Range cols = range?.Columns;
            return (
                rows == null ? 0 : Convert.ToInt32(GetCellCount(rows)),
                cols == null ? 0 : Convert.ToInt32(GetCellCount(cols)));
        }

        /// <summary>
        /// For a multi-cell range, Value2 already gives a 1-based 2D array, which is returned as it
        /// is. A single value is placed at [1,1] of a (rows+1)x(cols+1) array, so callers can index
        /// it the same way.
        /// </summary>
        private static object[,] ToOneBasedArray(object value, int rows, int cols)
        {
            object[,] zeroBased = value as object[,];
            if (zeroBased != null) return zeroBased;

            object[,] wrapped = new object[rows + 1, cols + 1];
            wrapped[1, 1] = value;
            return wrapped;
        }

        #region 内部类
        /// <summary>
        /// 存储选择数据的辅助类
        /// </summary>
        private class SelectionData
        {
            /// <summary>
            /// 原始区域数据（二维数组，索引从1开始）
            /// </summary>
            public object[,] OriginalData { get; set; }

            /// <summary>
            /// 原始选区地址
            /// </summary>
            public string OriginalAddress { get; set; }

            /// <summary>
            /// 原始行数（从Excel直接获取）
            /// </summary>
            public int Rows { get; set; }

            /// <summary>
            /// 原始列数（从Excel直接获取）
            /// </summary>
            public int Columns { get; set; }
        }
        #endregion
    }
}
