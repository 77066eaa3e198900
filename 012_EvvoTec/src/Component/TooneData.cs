/*
 * Builds a values-only export of a filled data-sheet template. The command looks in the active,
 * already-saved workbook for the first sheet whose name contains 数据单 and finds its 工程量1 header
 * column. It copies that sheet into a new workbook and turns formulas into values. It then trims
 * trailing rows, deletes data rows judged empty by the quantity test, and saves the copy as a
 * timestamped .xls next to the source. The private helpers wrap Excel COM calls: building A1
 * addresses, reading Value2 arrays, counting with fallbacks, deleting row spans and releasing
 * references.
 */
using System;
using Microsoft.Office.Core;
using Miravik.Common;
using Excel = Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EvvoTec.Component
{
    /// <summary>
    /// Holds no instance state; the public command reads everything from the running Excel
    /// application, and the static helpers take the worksheet or range they act on as arguments.
    /// </summary>
    class TooneData
    {
        /// <summary>
        /// Soft limits: exceeding the cell, row or column counts only raises a Yes/No warning
        /// before work starts, or a log entry later; processing is never refused because of them.
        /// </summary>
        const long MaxTooneDataCells = 500000L;
        const long MaxTooneDataRows = 5000L;
        const long MaxTooneDataColumns = 1000L;

        /// <summary>
        /// 同望数据单
        /// </summary>
        public void TooneSJD()
        {
            // Start point for the elapsed seconds in the final message, so the time includes any
            // wait on the confirmation dialog.
            DateTime startTime = DateTime.Now;
            Excel.Application excelApp = Globals.ThisAddIn.Application;
            // Captured before the try so the outer finally can restore both settings on every
            // exit, including the early returns after a message box.
            bool oldScreenUpdating = excelApp.ScreenUpdating;
            bool oldDisplayAlerts = excelApp.DisplayAlerts;
            try
            {
                #region 免扰初始化：关闭屏幕更新与自动存盘提示
                //关闭屏幕刷新
                excelApp.ScreenUpdating = false;
                //关闭自动存盘提示框
                excelApp.DisplayAlerts = false;
                #endregion
                #region 1. 通用检测区域
                //判断当前激活的工作簿是否存在
                Excel.Workbook sourceWorkbook = excelApp.ActiveWorkbook;
                if (sourceWorkbook == null)
                {
                    MessageBox.Show("未找到当前工作簿。", MiravikInfo.ProductName);
                    return;
                }
                // 判断当前工作簿是否被保存：判断是否存在路径；路径为null则为未保存工作簿
                Excel.Worksheet activeWorksheet = (Excel.Worksheet)excelApp.ActiveSheet;
                // An empty Path means the workbook has never been saved to disk; the result file
                // is written into this folder, so a path is required.
                string sourceWorkbookPath = sourceWorkbook.Path;
                if (string.IsNullOrWhiteSpace(sourceWorkbookPath))
                {
                    MessageBox.Show("请先保存当前工作簿，再生成同望数据单。", MiravikInfo.ProductName);
                    return;
                }
                //判断当前工作簿是否为百事通的数据单，其中sheet名称在含有数据单模板则处置
                bool found = false;
                // Sheets are scanned from index 1, and the first whose name contains 数据单 replaces
                // the active sheet; if none matches, the command stops with a message.
                Excel.Sheets naem = null;
                naem = sourceWorkbook.Sheets;//当前工作表集合
                int count = naem == null ? 0 : naem.Count;
                for (int i = 1; i <= count; i++)
                {
                    Excel.Worksheet ws = naem[(object)i] as Excel.Worksheet;
                    if (ws != null && ws.Name.Contains("数据单"))
                    {
                        found = true;
                        activeWorksheet = ws;
                        break;
                    }
                }
                #endregion
                #region 2. 数据单检测&错误提示
                if (!found)
                {
                    MessageBox.Show("请前往官方下载数据单模板，并填写数据http://www.miravik.com", MiravikInfo.ProductName);
                    return;
                }
                Excel.Range sourceUsedRange = activeWorksheet.UsedRange;
                // Using long.MaxValue as the fallback means an unreadable count is treated as
                // huge, so the size warning appears instead of being skipped.
                long sourceCellCount = GetRangeCellCount(sourceUsedRange, "同望数据单已用区域", long.MaxValue);
                long sourceRowCount = GetRangeDimensionCount(sourceUsedRange, true, "同望数据单已用行数", long.MaxValue);
                long sourceColumnCount = GetRangeDimensionCount(sourceUsedRange, false, "同望数据单已用列数", long.MaxValue);
                // Last used row in sheet coordinates: a used range starting at row 3 with 4998
                // rows ends at row 5000, still within the limit; one more row crosses it.
                long sourceEndRow = sourceUsedRange.Row + sourceRowCount - 1L;
                if (sourceCellCount > MaxTooneDataCells || sourceRowCount > MaxTooneDataRows || sourceColumnCount > MaxTooneDataColumns || sourceEndRow > MaxTooneDataRows)
                {
                    // The default button is No, so pressing Enter cancels; any answer but Yes
                    // returns before anything is copied or changed.
                    if (MessageBox.Show(string.Format("当前数据单将处理约 {0} 个单元格（{1} 行，{2} 列）。数据量较大，执行及撤销可能耗时较长，是否继续？", sourceCellCount, sourceRowCount, sourceColumnCount), MiravikInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    {
                        return;
                    }
                }
                #endregion
                #region 3. 数据单处理注入区域
                //查找单位列是否存在--整个模板列总数（避免一次GetValue过大，降低原始数据读取风险）
                int templateColumnCount = (int)GetRangeDimensionCount(activeWorksheet.UsedRange, false, "同望数据单列数", long.MaxValue);
                if (templateColumnCount <= 0)
                {
                    MessageBox.Show("数据单列数异常，请先清理无效空列后再生成同望数据单。", MiravikInfo.ProductName);
                    return;
                }
                //单位列的起始位置--数据单检测区域列
                int unitColumn = 0;
                //工程量列的起始位置
                int quantityColumn = 0;
                //遍历第1行表头，找到工程量1列后跳出
                Excel.Range headerRange = null;
                try
                {
                    headerRange = GetWorksheetRange(activeWorksheet, 1, 1, 1, templateColumnCount);
                    object headerValues = headerRange.Value2;
                    // Header cells are compared as strings; the first column equal to 工程量1, with
                    // or without a space before the 1, wins.
                    for (int j = 1; j <= templateColumnCount; j++)
                    {
                        string cellValue = Convert.ToString(GetRangeValue(headerValues, 1, templateColumnCount, 1, j));
                        if (cellValue == "工程量1" || cellValue == "工程量 1")
                        {
                            quantityColumn = j;
                            break;
                        }
                    }
                }
                finally
                {
                    // Released in finally so the header range reference is let go even when
                    // reading Value2 throws.
                    if (headerRange != null)
                    {
                        ReleaseComObject(headerRange);
                    }
                }
                if (quantityColumn == 0)
                    {
                        MessageBox.Show("未找到“工程量1”列，请确认当前工作簿为同望数据单模板。", MiravikInfo.ProductName);
                        return;
                    }
                    //判断工程量1的的位置；进而推断从那一列开始被清除 （备注装在第8，11列后）
                    if (quantityColumn == 11)
                    {
                        unitColumn = 8;
                    }
                    else
                    {
                        unitColumn = 7;
                    }
                //复制工作表到新的工作簿
                Excel.Workbooks workbooks = excelApp.Workbooks;
                // Worksheet.Copy with neither Before nor After places the sheet in a new workbook;
                // if the workbook count grew, the last workbook in the collection is taken as the
                // copy, otherwise the active workbook is used.
                int workbookCountBeforeCopy = workbooks == null ? 0 : workbooks.Count;
                activeWorksheet.Copy(System.Type.Missing, System.Type.Missing);
                int workbookCountAfterCopy = workbooks == null ? 0 : workbooks.Count;
                Excel.Workbook workbook = workbookCountAfterCopy > workbookCountBeforeCopy ? workbooks[(object)workbookCountAfterCopy] : excelApp.ActiveWorkbook;
                Excel.Workbook copyWorkbook = workbook as Excel.Workbook;
                Excel.Worksheet resultWorksheet = (copyWorkbook != null ? copyWorkbook.ActiveSheet : null) as Excel.Worksheet;
                if (copyWorkbook == null || resultWorksheet == null)
                {
                    MessageBox.Show("复制数据单工作表失败，请关闭其他占用后重试。", MiravikInfo.ProductName);
                    return;
                }
                // Guard for the fallback path: if the copy resolves to the source workbook, the
                // command stops before any deletion can touch the original.
                if (IsSameWorkbookIdentity(copyWorkbook, sourceWorkbook))
                {
                    MessageBox.Show("复制数据单工作簿异常，已停止处理，未修改原工作簿。", MiravikInfo.ProductName);
                    return;
                }
                //粘贴为数值格式
                resultWorksheet.UsedRange.Copy(System.Reflection.Missing.Value);
                resultWorksheet.UsedRange.PasteSpecial(Excel.XlPasteType.xlPasteValues, Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                Excel.Range usedRange = null;
                Excel.Range scanRange = null;
                // This is the total row count of the sheet grid, not of the used rows; it is the
                // starting point for the upward End search below. The fallback of 0 makes an
                // unreadable count fail the check that follows.
                long rowCount = GetWorksheetRowCount(resultWorksheet);
                if (rowCount <= 0 || rowCount > int.MaxValue)
                {
                    MessageBox.Show("无法读取数据单工作表行数，请关闭其他占用后重试。", MiravikInfo.ProductName);
                    // Closed without saving, so this failure leaves no unsaved copy open.
                    copyWorkbook.Close(false, System.Type.Missing, System.Type.Missing);
                    return;
                }
                //清单处理重新统计行数
                long lastRow = GetWorksheetCell(resultWorksheet, (int)rowCount, unitColumn).get_End(Excel.XlDirection.xlUp).Row;
                if (lastRow < 2)
                {
                    MessageBox.Show("数据单中没有可处理的数据行。", MiravikInfo.ProductName);
                    copyWorkbook.Close(false, System.Type.Missing, System.Type.Missing);
                    return;
                }
                // Only logged; unlike the earlier prompt, processing continues.
                if (lastRow > MaxTooneDataRows)
                {
                    LogHelper.Info(string.Format("同望数据单包含 {0} 行，将继续按现有顺序处理，执行时间可能较长。", lastRow));
                }
                try
                {
                    #region C1: 删除末尾多余的行
                    usedRange = resultWorksheet.UsedRange;
                    // Used rows below the last filled row of the chosen column are deleted as one
                    // span: used rows ending at 120 with lastRow 100 removes rows 101 to 120.
                    int usedRangeEndRow = usedRange.Row + (int)GetRangeDimensionCount(usedRange, true, "同望数据单已用行数", long.MaxValue) - 1;
                    if (usedRangeEndRow > lastRow)
                    {
                        DeleteWorksheetRows(resultWorksheet, (int)lastRow + 1, usedRangeEndRow);
                    }
                    #endregion

                    #region C2: 定义工程量扫描范围
                    // At least three columns are read because the blank test checks columns 1 to 3
                    // as well as the quantity column; with quantity in column 11, the range is A2
                    // through K at lastRow.
                    int scanColumnCount = Math.Max(3, quantityColumn);
                    long scanCellCount = (long)(lastRow - 1L) * scanColumnCount;
                    if (scanCellCount > MaxTooneDataCells)
                    {
                        LogHelper.Info(string.Format("同望数据单扫描区域较大（{0} 个单元格），将继续按现有顺序处理。", scanCellCount));
                    }
                    // The scan starts at sheet row 2, so array row r corresponds to sheet row r +
                    // 1; reading Value2 once avoids one COM call per cell.
                    scanRange = GetWorksheetRange(resultWorksheet, 2, 1, (int)lastRow, scanColumnCount);
                    object scanValues = scanRange.Value2;
                    #endregion

                    #region C3: 清单处理，仅扫描工程量区域并按固定顺序收集待删除行
                    int columnCount = scanColumnCount; //同望清单表必须大于等于3列
                    int i = (int)lastRow - 1; //数据单检测区域行：第1行作为表头排除
                    List<int> deleteRows = new List<int>();
                    // Rows are walked from bottom to top, so deleteRows ends up in descending
                    // order, which DeleteRowsInGroups relies on.
                    for (int j = (int)lastRow; j >= 2; j--)
                    {
                        int i1 = j - 1;
                        string cellValue = Convert.ToString(GetRangeValue(scanValues, i, columnCount, i1, quantityColumn));
                        // By operator precedence this reads (columns 1–3 blank AND quantity is "0"
                        // or a negative integer) OR quantity empty. A row with an empty quantity
                        // is deleted even when columns 1–3 hold text. A value such as -1.5 fails
                        // int parsing, so that row is kept.
                        bool deleteRow = IsBlank(GetRangeValue(scanValues, i, columnCount, i1, 1))
                            && IsBlank(GetRangeValue(scanValues, i, columnCount, i1, 2))
                            && IsBlank(GetRangeValue(scanValues, i, columnCount, i1, 3))
                            && (cellValue == "0" || (int.TryParse(cellValue, out int parsedCellValue) && parsedCellValue < 0))
                            || string.IsNullOrEmpty(cellValue);
                        if (deleteRow)
                        {
                            deleteRows.Add(j);
                        }
                    }
                    // Deleting only after the scan keeps the array indexes aligned with sheet rows
                    // for the whole loop.
                    DeleteRowsInGroups(resultWorksheet, deleteRows);
                    #endregion
                }
                catch (Exception ex)
                {
                    // Errors from trimming, scanning or deleting are shown to the user and end the
                    // command without saving; the outer finally still restores the application
                    // settings.
                    MessageBox.Show(ex.Message, MiravikInfo.ProductName);
                    return;
                }
                finally
                {
                    if (scanRange != null)
                    {
                        ReleaseComObject(scanRange);
                    }
                }
                #endregion
                #region 4. 完场提示
                // 使用XlFileFormat.xlExcel8保存为97-2003格式
                // 按当前时间生成文件名防止文件名重复
                SendKeys.SendWait("^{HOME}");
                // The timestamp runs from year to second in 14 digits; the copy is saved into the
                // source workbook's folder in the Excel 97-2003 .xls format.
                string excelBookName = "同望数据单" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".xls";
                ((Microsoft.Office.Interop.Excel._Workbook)copyWorkbook).SaveAs(sourceWorkbookPath+"\\"+excelBookName, Microsoft.Office.Interop.Excel.XlFileFormat.xlExcel8
                    , System.Reflection.Missing.Value, System.Reflection.Missing.Value
                    , System.Reflection.Missing.Value, System.Reflection.Missing.Value,  Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange
                    , System.Reflection.Missing.Value,System.Reflection.Missing.Value,
                    System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                    System.Reflection.Missing.Value);
                #endregion
                DateTime endTime = DateTime.Now;
                TimeSpan timeSpan = endTime.Subtract(startTime);
                // Elapsed time is shown with two decimals through the "f2" format.
                MessageBox.Show(string.Format("同望数据单整理完毕！\r\n\r\n文件名称：{0}\r\n\r\n文件已经保存在\r\n\r\n{1}\r\n\r\n" + "总共花费{2}s.", excelBookName, sourceWorkbookPath, timeSpan.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
            }
            finally
            {
                excelApp.ScreenUpdating = oldScreenUpdating;
                excelApp.DisplayAlerts = oldDisplayAlerts;
            }
        }

        /// <summary>
        /// Value2 of a single-cell range is the bare value rather than an array, so the 1-by-1 case
        /// returns data itself. Otherwise the code indexes the 1-based object[,], and yields null
        /// when data is not an array.
        /// </summary>
        private static object GetRangeValue(object data, int rowCount, int columnCount, int row, int column)
        {
            if (rowCount == 1 && columnCount == 1)
            {
                return data;
            }
            object[,] values = data as object[,];
            return values != null ? values[row, column] : null;
        }

        /// <summary>
        /// The indexer result is cast with as, so a non-Range result gives null rather than
        /// throwing.
        /// </summary>
        private static Excel.Range GetWorksheetCell(Excel.Worksheet worksheet, int row, int column)
        {
            return worksheet.Cells[(object)row, (object)column] as Excel.Range;
        }

        /// <summary>
        /// Builds an A1-style address such as "A2:K100"; a null worksheet returns null.
        /// </summary>
        private static Excel.Range GetWorksheetRange(Excel.Worksheet worksheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            if (worksheet == null)
            {
                return null;
            }
            return worksheet.get_Range(GetCellAddress(firstRow, firstColumn) + ":" + GetCellAddress(lastRow, lastColumn));
        }

        /// <summary>
        /// Converts a 1-based column to letters in base 26 without a zero digit. For column 28, 27
        /// gives B, then 27/26 = 1 becomes 0 and gives A, so (5, 28) yields "AB5". Zero or negative
        /// input throws.
        /// </summary>
        private static string GetCellAddress(int row, int column)
        {
            if (row <= 0 || column <= 0) throw new ArgumentOutOfRangeException("row/column", "单元格行列号必须大于 0。");
            string columnName = string.Empty;
            for (int columnNumber = column; columnNumber > 0; columnNumber = columnNumber / 26)
            {
                columnNumber--;
                columnName = ((char)('A' + (columnNumber % 26))) + columnName;
            }
            return columnName + row;
        }

        private static long GetWorksheetRowCount(Excel.Worksheet worksheet)
        {
            return GetRangeCellCount(worksheet.Rows, "同望数据单工作表行数", 0L);
        }

        /// <summary>
        /// Null, empty or whitespace-only text counts as blank; numbers, including 0, are not
        /// blank.
        /// </summary>
        private static bool IsBlank(object value)
        {
            return value == null || string.IsNullOrWhiteSpace(Convert.ToString(value));
        }

        /// <summary>
        /// Expects rows in descending order and merges runs of consecutive numbers into one
        /// deletion: [10, 9, 8, 5, 4] deletes 8–10, then 4–5. Spans further down the sheet go
        /// first, so the row numbers of spans above them stay valid.
        /// </summary>
        private static void DeleteRowsInGroups(Excel.Worksheet worksheet, List<int> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                return;
            }
            int groupEnd = rows[0];
            int groupStart = rows[0];
            for (int index = 1; index < rows.Count; index++)
            {
                if (rows[index] == groupStart - 1)
                {
                    groupStart = rows[index];
                    continue;
                }

                DeleteWorksheetRows(worksheet, groupStart, groupEnd);
                groupStart = rows[index];
                groupEnd = rows[index];
            }
            DeleteWorksheetRows(worksheet, groupStart, groupEnd);
        }

        /// <summary>
        /// Builds a whole-row address such as "5:7" with invariant digits; a null sheet, a
        /// non-positive start or an end before the start deletes nothing.
        /// </summary>
        private static void DeleteWorksheetRows(Excel.Worksheet worksheet, int startRow, int endRow)
        {
            if (worksheet == null || startRow <= 0 || endRow < startRow)
            {
                return;
            }
            Excel.Range range = null;
            try
            {
                range = worksheet.get_Range(startRow.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + endRow.ToString(System.Globalization.CultureInfo.InvariantCulture));
                range.Delete(System.Type.Missing);
            }
            finally
            {
                if (range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        /// <summary>
        /// Two nulls count as the same workbook and a single null as different. Full names are
        /// compared case-insensitively when both can be read and are non-blank. Otherwise the short
        /// names are compared, and a failure there is treated as different workbooks.
        /// </summary>
        private static bool IsSameWorkbookIdentity(Excel.Workbook left, Excel.Workbook right)
        {
            if (left == null || right == null)
            {
                return left == right;
            }

            try
            {
                string leftFullName = Convert.ToString(left.FullName);
                string rightFullName = Convert.ToString(right.FullName);
                if (!string.IsNullOrWhiteSpace(leftFullName) && !string.IsNullOrWhiteSpace(rightFullName))
                {
                    return string.Equals(leftFullName, rightFullName, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("同望数据单比较工作簿 FullName 失败，继续使用名称比较: " + ex.Message);
            }

            try
            {
                return string.Equals(Convert.ToString(left.Name), Convert.ToString(right.Name), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                LogHelper.Info("同望数据单比较工作簿名称失败，按不同工作簿处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Tries CountLarge first, then Count if that throws, then returns the fallback, logging
        /// each failure with rangeName. A null range returns 0, not the fallback.
        /// </summary>
        private static long GetRangeCellCount(Excel.Range range, string rangeName, long fallback)
        {
            if (range == null)
            {
                return 0L;
            }

            try
            {
                return Convert.ToInt64(range.CountLarge);
            }
            catch (Exception ex)
            {
                LogHelper.Info(rangeName + " CountLarge失败，尝试WPS兼容Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(range.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info(string.Format("{0} Count失败，按 {1} 处理: {2}", rangeName, fallback, ex.Message));
                return fallback;
            }
        }

        /// <summary>
        /// Counts the range's Rows or Columns collection; a null range passes null through the
        /// null-conditional, so the result is 0.
        /// </summary>
        private static long GetRangeDimensionCount(Excel.Range range, bool rows, string rangeName, long fallback)
        {
            return GetRangeCellCount(rows ? range?.Rows : range?.Columns, rangeName, fallback);
        }

        /// <summary>
        /// Releases the reference only for real COM objects, and swallows errors so cleanup never
        /// interrupts the export.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            if (comObject == null)
            {
                return;
            }

            try
            {
                if (Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
                // COM 释放失败只影响资源管理，不应中断已完成的导出操作。
            }
        }      
    }
}
