/*
 * Tidies cost report worksheets in the active Excel workbook. Toone9 maps a button id to one
 * report layout, checks a marker cell to confirm the active sheet is that report, then clears two
 * header cells, hands the sheet to CleanToone9Table and freezes panes below the header. Toone11
 * checks that the sheet looks like a table, deletes unwanted rows from the bottom up, resizes
 * columns and reports the elapsed time. Most of the file is small cell and range helpers that open
 * a COM Range, read or write it, and pass it to ReleaseComObject in a finally block so the
 * reference is let go even when the call throws.
 */
using System;
using MelraTec;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Controls;
using Miravik.SQLite;
using Miravik.Excel;
using Newtonsoft.Json.Linq;

namespace EvvoTec.Component
{
    public partial class CostTableFomatterComponent
    {
        /// <summary>
        /// Picks the report layout from controlId, which matches one of the case labels; any other
        /// id does nothing. Every case except btnTW9-07 first compares the text of one marker cell
        /// (row, column) to an exact label and shows an error box when it differs, so a sheet is
        /// only changed when it is the expected report. The project name always comes from row 2,
        /// column 2 and is passed on to CleanToone9Table.
        /// </summary>
        private void Toone9(string controlId)
        {
            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;
            // A chart sheet or no active sheet gives null from the as cast, and that case stops
            // here before any cell is read.
            Microsoft.Office.Interop.Excel.Worksheet workSheet = app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
            if (workSheet == null)
            {
                MessageBox.Show("未检测到可整理的工作表。", MiravikInfo.ProductName);
                return;
            }

            string projectName = "";
            switch (controlId)
            {
                case "btnTW9-01_1":
                    //判断是不是正确的表格
                    if (GetCellText(workSheet, 3, 14).Equals("01-1表"))
                    {
                        projectName = GetCellText(workSheet, 2, 2);
                        // Clears the two header cells next to the marker before the table is
                        // processed; which two cells are cleared differs per report.
                        ClearCellValue(workSheet, 3, 11);
                        ClearCellValue(workSheet, 3, 12);
                        CleanToone9Table(workSheet, projectName, "项次", 2, "合计", 10, 0, false, null, 0, null, false, "建设项目名称：", null, true);
                        // The pane freeze comes last because FreezeAtRow selects a row, and that
                        // selection decides where the freeze starts.
                        FreezeAtRow(app, workSheet, "5:5");
                    }
                    else
                    {
                        MessageBox.Show("表格错误，请选择正确的表格", "错误");
                    }
                    break;
                case "btnTW9-01":
                    if (GetCellText(workSheet, 4, 14).Equals("01表"))
                    {
                        projectName = GetCellText(workSheet, 2, 2);
                        ClearCellValue(workSheet, 4, 12);
                        ClearCellValue(workSheet, 4, 13);
                        CleanToone9Table(workSheet, projectName, "项", 2, null, 0, 0, true, null, 0, null, false, "建设项目名称：", null, true);
                        FreezeAtRow(app, workSheet, "5:5");
                    }
                    else
                    {
                        MessageBox.Show("表格错误，请选择正确的表格", "错误");
                    }
                    break;
                case "btnTW9-02_1":
                    if (GetCellText(workSheet, 3, 15).Equals("02-1表"))
                    {
                        projectName = GetCellText(workSheet, 2, 2);
                        ClearCellValue(workSheet, 3, 13);
                        ClearCellValue(workSheet, 3, 14);
                        CleanToone9Table(workSheet, projectName, "序号", 2, null, 0, 1, false, null, 0, null, false, "建设项目名称：", null, true);
                        FreezeAtRow(app, workSheet, "5:5");
                    }
                    else
                    {
                        MessageBox.Show("表格错误，请选择正确的表格", "错误");
                    }
                    break;
                case "btnTW9-02":
                    if (GetCellText(workSheet, 4, 23).Equals("02表"))
                    {
                        projectName = GetCellText(workSheet, 2, 2);
                        ClearCellValue(workSheet, 4, 20);
                        ClearCellValue(workSheet, 4, 21);
                        CleanToone9Table(workSheet, projectName, "序号", 2, null, 0, 1, true, null, 0, null, false, "建设项目名称：", null, true);
                        FreezeAtRow(app, workSheet, "5:5");
                    }
                    else
                    {
                        MessageBox.Show("表格错误，请选择正确的表格", "错误");
                    }
                    break;
                case "btnTW9-03":
                    if (GetCellText(workSheet, 4, 16).Equals("03表"))
                    {
                        projectName = GetCellText(workSheet, 2, 2);
                        ClearCellValue(workSheet, 4, 14);
                        ClearCellValue(workSheet, 4, 15);
                        CleanToone9Table(workSheet, projectName, "序号", 2, null, 0, 3, true, null, 0, null, false, "建设项目名称：", null, true);
                        // This layout has a taller header, so rows above row 8 stay frozen instead
                        // of rows above row 5.
                        FreezeAtRow(app, workSheet, "8:8");
                    }
                    else
                    {
                        MessageBox.Show("表格错误，请选择正确的表格", "错误");
                    }
                    break;
                case "btnTW9-04_1":
                    // The 04_1 and 04 cases read the same marker cell, row 4, column 29, and only
                    // the exact label tells them apart.
                    if (GetCellText(workSheet, 4, 29).Equals("04_1表"))
                    {
                        projectName = GetCellText(workSheet, 2, 2);
                        ClearCellValue(workSheet, 4, 24);
                        ClearCellValue(workSheet, 4, 27);
                        CleanToone9Table(workSheet, projectName, "序号", 2, null, 0, 4, true, "复核：", 19, null, false, "建设项目名称：", null, true);
                        FreezeAtRow(app, workSheet, "9:9");
                    }
                    else
                    {
                        MessageBox.Show("表格错误，请选择正确的表格", "错误");
                    }
                    break;
                case "btnTW9-04":
                    if (GetCellText(workSheet, 4, 29).Equals("04表"))
                    {
                        projectName = GetCellText(workSheet, 2, 2);
                        ClearCellValue(workSheet, 4, 25);
                        ClearCellValue(workSheet, 4, 27);
                        CleanToone9Table(workSheet, projectName, "序号", 2, null, 0, 4, true, "复核：", 19, null, false, "建设项目名称：", null, true);
                        FreezeAtRow(app, workSheet, "9:9");
                    }
                    else
                    {
                        MessageBox.Show("表格错误，请选择正确的表格", "错误");
                    }
                    break;
                case "btnTW9-06":
                    //判断是不是正确的表格
                    if (GetCellText(workSheet, 4, 8).Equals("06表"))
                    {
                        projectName = GetCellText(workSheet, 2, 2);
                        ClearCellValue(workSheet, 4, 6);
                        ClearCellValue(workSheet, 4, 7);
                        CleanToone9Table(workSheet, projectName, "序号", 2, null, 0, 0, true, null, 0, null, false, "建设项目名称：", null, true);
                        FreezeAtRow(app, workSheet, "5:5");
                    }
                    else
                    {
                        MessageBox.Show("表格错误，请选择正确的表格", "错误");
                    }
                    break;
                case "btnTW9-07":
                    // The 07 report is handed straight to OrganizeToone9Table07 without a marker
                    // check here, so it has to validate the sheet itself.
                    OrganizeToone9Table07(app, true);
                    break;
                case "btnTW9-08_1":
                    if (GetCellText(workSheet, 4, 20).Equals("08-1表"))
                    {
                        projectName = GetCellText(workSheet, 2, 2);
                        ClearCellValue(workSheet, 4, 16);
                        ClearCellValue(workSheet, 4, 18);
                        CleanToone9Table(workSheet, projectName, "项的", 2, null, 0, 0, false, null, 0, "路线或桥梁长度(km)：", true, "建设项目名称：", null, true);
                        FreezeAtRow(app, workSheet, "5:5");
                    }
                    else
                    {
                        MessageBox.Show("表格错误，请选择正确的表格", "错误");
                    }
                    break;
                case "btnTW9-16":
                    if (GetCellText(workSheet, 3, 15).Equals("16表"))
                    {
                        projectName = GetCellText(workSheet, 2, 2);
                        // The 16 report clears no header cells before cleaning, unlike the cases
                        // above.
                        CleanToone9Table(workSheet, projectName, "项", 2, null, 0, 1, true, null, 0, null, false, "建设项目名称：", null, true);
                        FreezeAtRow(app, workSheet, "4:4");
                    }
                    else
                    {
                        MessageBox.Show("表格错误，请选择正确的表格", "错误");
                    }
                    break;
                case "btnTW9-B2":
                    if (GetCellText(workSheet, 3, 7).Equals("标表2"))
                    {
                        projectName = GetCellText(workSheet, 2, 2);
                        // The B2 layout is the only one here that passes an array of strings and
                        // false as the last argument, and the only one that shows a completion
                        // message after it finishes.
                        CleanToone9Table(workSheet, projectName, "子目号", 2, null, 0, 0, false, null, 0, null, true, "合同段：", new string[] { "第", "清单" }, false);
                        FreezeAtRow(app, workSheet, "3:3");
                        MessageBox.Show("【标表2】工程量清单表整理完毕！", MiravikInfo.ProductName);
                    }
                    else
                    {
                        MessageBox.Show("表格错误，请选择正确的表格", "错误");
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns the cell's displayed text (Range.Text), so a number comes back formatted as
        /// shown in the sheet, not as its raw value. An invalid position gives a null range, and
        /// the result is then an empty string.
        /// </summary>
        private static string GetCellText(Microsoft.Office.Interop.Excel.Worksheet sheet, int row, int column)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = GetWorksheetCell(sheet, row, column);
                return Convert.ToString(range?.Text) ?? string.Empty;
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Returns the raw Range.Value, such as a double, string or null, for one cell, or null
        /// when the position is invalid.
        /// </summary>
        private static object GetCellValue(Microsoft.Office.Interop.Excel.Worksheet sheet, int row, int column)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = GetWorksheetCell(sheet, row, column);
                return range?.Value;
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Row and column are 1-based. A null sheet, or a row or column of zero or less, returns
        /// null instead of throwing, and every per-cell helper relies on this to skip bad input.
        /// The address is Beautify.IntToString(column) joined with the row number.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetWorksheetCell(Microsoft.Office.Interop.Excel.Worksheet sheet, int row, int column)
        {
            if (sheet == null || row <= 0 || column <= 0)
            {
                return null;
            }

            return sheet.Range[Beautify.IntToString(column) + row];
        }

        /// <summary>
        /// Reads the value of any A1-style address, such as "A1" or "B2:C3". A null sheet gives
        /// null. A bad address string throws from Excel and is not caught here.
        /// </summary>
        private static object GetRangeValue(Microsoft.Office.Interop.Excel.Worksheet sheet, string address)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = sheet?.Range[address];
                return range?.Value;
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
        /// Only a null value triggers the fallback. An empty cell whose value is an empty string
        /// returns an empty string, not the fallback.
        /// </summary>
        private static string GetRangeTextOrFallback(Microsoft.Office.Interop.Excel.Worksheet sheet, string address, string fallback = "Sorry")
        {
            object value = GetRangeValue(sheet, address);
            return value == null ? fallback : Convert.ToString(value);
        }

        /// <summary>
        /// A blank name or null workbook returns null. Indexing Worksheets by a name that does not
        /// exist throws, and the catch turns that into null, so callers only need a null check.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Worksheet GetWorksheetByName(Microsoft.Office.Interop.Excel.Workbook workbook, string sheetName)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(sheetName))
            {
                return null;
            }

            try
            {
                return workbook.Worksheets[sheetName] as Microsoft.Office.Interop.Excel.Worksheet;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// ClearContents removes values and formulas but keeps formatting and merges. A null sheet
        /// makes this a no-op.
        /// </summary>
        private static void ClearWorksheetRange(Microsoft.Office.Interop.Excel.Worksheet sheet, string address)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = sheet?.Range[address];
                if (range == null)
                {
                    return;
                }

                range.ClearContents();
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
        /// Writes value into one cell. An invalid position or null sheet silently writes nothing.
        /// </summary>
        private static void SetCellValue(Microsoft.Office.Interop.Excel.Worksheet sheet, int row, int column, object value)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = GetWorksheetCell(sheet, row, column);
                if (range != null)
                {
                    range.Value = value;
                }
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        private static void SetRangeValue(Microsoft.Office.Interop.Excel.Worksheet sheet, string address, object value)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = sheet?.Range[address];
                if (range != null)
                {
                    range.Value = value;
                }
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Writing Value back onto itself replaces each formula in the range with its current
        /// computed result, so the cells keep their numbers but lose their formulas.
        /// </summary>
        private static void RewriteRangeValue(Microsoft.Office.Interop.Excel.Worksheet sheet, string address)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = sheet?.Range[address];
                if (range != null)
                {
                    range.Value = range.Value;
                }
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        private static double GetRangeFontSize(Microsoft.Office.Interop.Excel.Worksheet sheet, string address)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = sheet?.Range[address];
                if (range == null)
                {
                    return 0;
                }

                object fontSize = null;
                try
                {
                    fontSize = range.Font?.Size;
                }
                catch
                {
                    object font = range.Font;
                    fontSize = font?.GetType().InvokeMember("Size", System.Reflection.BindingFlags.GetProperty, null, font, null);
                }
                return fontSize == null ? 0 : Convert.ToDouble(fontSize);
            }
            catch (Exception ex)
            {
                LogHelper.Info("同望报表整理读取字体大小失败，已按0处理: " + address + ", " + ex.Message);
                return 0;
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
        /// Whitespace-only text counts as not blank, because only null or an exact empty string
        /// match.
        /// </summary>
        private static bool IsBlankValue(object value)
        {
            return value == null || Convert.ToString(value) == string.Empty;
        }

        /// <summary>
        /// Convert.ToString turns null into an empty string, so a null value equals the text "".
        /// </summary>
        private static bool ValueEqualsText(object value, string text)
        {
            return Convert.ToString(value) == text;
        }

        /// <summary>
        /// Reads MergeCells for one cell. A failure is logged and treated as not merged, so a scan
        /// over many rows keeps going.
        /// </summary>
        private static bool IsMergedCell(Microsoft.Office.Interop.Excel.Worksheet sheet, int row, int column)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = GetWorksheetCell(sheet, row, column);
                if (range == null)
                {
                    return false;
                }

                object mergeValue = range.MergeCells;
                return mergeValue != null && Convert.ToBoolean(mergeValue);
            }
            catch (Exception ex)
            {
                LogHelper.Info("同望报表整理读取合并单元格状态失败，已按未合并处理: " + "R" + row + "C" + column + ", " + ex.Message);
                return false;
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Returns how many columns the merge area of the range at address spans.
        /// </summary>
        private static int GetMergeAreaColumnCount(Microsoft.Office.Interop.Excel.Worksheet sheet, string address)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = sheet?.Range[address];
                return GetMergeAreaColumnCount(range);
            }
            finally
            {
                if (range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        private static int GetMergeAreaColumnCount(Microsoft.Office.Interop.Excel.Worksheet sheet, int row, int column)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = GetWorksheetCell(sheet, row, column);
                return GetMergeAreaColumnCount(range);
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// An unmerged cell's MergeArea is the cell itself, so it counts as 1. For example, a title
        /// merged across A1:F1 gives 6. Zero means a null range or a read failure, which is logged.
        /// </summary>
        private static int GetMergeAreaColumnCount(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                return Convert.ToInt32(range.MergeArea?.Columns.Count ?? 0);
            }
            catch (Exception ex)
            {
                LogHelper.Info("同望报表整理读取合并区域列数失败，已按0处理: " + ex.Message);
                return 0;
            }
        }

        private static int GetMergeAreaCellCount(Microsoft.Office.Interop.Excel.Worksheet sheet, string address)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = sheet?.Range[address];
                return GetMergeAreaCellCount(range);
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
        /// Counts every cell in the merge area. A block merged over A3:C4 gives 6, a single cell
        /// gives 1, and 0 means a null range or a failure.
        /// </summary>
        private static int GetMergeAreaCellCount(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                return Convert.ToInt32(range.MergeArea?.Count ?? 0);
            }
            catch (Exception ex)
            {
                LogHelper.Info("同望报表整理读取合并区域单元格数失败，已按0处理: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Writes an empty string instead of calling ClearContents; the cell's formatting is left
        /// as it is.
        /// </summary>
        private static void ClearCellValue(Microsoft.Office.Interop.Excel.Worksheet sheet, int row, int column)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = GetWorksheetCell(sheet, row, column);
                if (range != null)
                {
                    range.Value = string.Empty;
                }
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Excel freezes the panes above and to the left of the selection. Selecting a whole row
        /// such as "5:5" therefore keeps rows 1 to 4 in view. The sheet is activated first because
        /// Select only works on the active sheet, and FreezePanes acts on the active window.
        /// </summary>
        private static void FreezeAtRow(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Worksheet sheet, string rowAddress)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                sheet?.Activate();
                range = sheet?.Range[rowAddress];
                range?.Select();
                if (app?.ActiveWindow != null)
                {
                    app.ActiveWindow.FreezePanes = true;
                }
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Failures are logged and swallowed, so the tidy-up can still finish when the window state
        /// cannot be changed.
        /// </summary>
        private static void ClearFreezePanes(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            try
            {
                sheet?.Activate();
                if (app?.ActiveWindow != null)
                {
                    app.ActiveWindow.FreezePanes = false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("同望报表整理取消冻结窗口失败，已继续处理: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike Toone9, this does not check for a marker label and does not branch on controlId.
        /// It only checks that the sheet looks like a table, then removes rows and resizes columns.
        /// The direct cast throws if the active sheet is not a worksheet.
        /// </summary>
        private void Toone11(string controlId)
        {
            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;
            Microsoft.Office.Interop.Excel.Worksheet workSheet = (Microsoft.Office.Interop.Excel.Worksheet)app.ActiveSheet;
            int i;

            string projectName = string.Empty;

            DateTime begin_dt;
            DateTime finish_dt;
            projectName = Convert.ToString(GetRangeValue(workSheet, "A1"));
            begin_dt = DateTime.Now;
            begin_dt = DateTime.Now;
            int total_rows = GetUsedRangeRowCount(workSheet);
            int total_clms = GetUsedRangeColumnCount(workSheet);
            // The title in A1 has to be merged across more than three columns. Together with the
            // used-range size checks, this rejects sheets that are clearly not the expected report
            // before any row is deleted.
            int firstColumn = GetMergeAreaColumnCount(workSheet, "A1");
            if (total_rows <= 3 || total_clms <= 3 || firstColumn <= 3)
            {
                MessageBox.Show("未检测到表格！请使用正确的表格式", MiravikInfo.ProductName);
                return;
            }

            ////第二阶段处理底部多余数据
            Microsoft.Office.Interop.Excel.Worksheet worksheetDeleter = workSheet;
            // The column letter comes from the column count taken before any deletion, and it
            // later sets how far the autofit reaches.
            string lastColumnLetter = Beautify.IntToString(total_clms);

            // Runs from the last used row up to row 6, so rows 1 to 5 are never touched. Going
            // bottom-up matters because deleting a row shifts the rows below it up; the rows not
            // yet visited are all above it and keep their indexes.
            for (i = GetUsedRangeRowCount(worksheetDeleter); i >= 6; i--)//从底部向上删除空行及多余行
            {
                try
                {
                    string boldText = Convert.ToString(GetCellValue(worksheetDeleter, i, 1));
                    string serialText = Convert.ToString(GetCellValue(worksheetDeleter, i, 2));
                    //A和B都为空，直接删除行！
                    if (string.IsNullOrWhiteSpace(boldText) && string.IsNullOrWhiteSpace(serialText))
                    {
                        // Row i is deleted when columns A and B are both empty or whitespace.
                        DeleteWorksheetRow(worksheetDeleter, i);
                    }
                    else if(GetMergeAreaColumnCount(worksheetDeleter, i, 1) >= 3 || GetMergeAreaColumnCount(worksheetDeleter, i, 4) >= 3)
                    {
                        // Row i is also deleted when the merge at column A or at column D is at
                        // least three columns wide, such as A20:C20.
                        DeleteWorksheetRow(worksheetDeleter, i);
                    }
                    else if (!string.IsNullOrWhiteSpace(boldText) && boldText.IndexOf("序") >= 0)
                    {
                        // Row i is also deleted when column A contains the character 序 anywhere in
                        // its text.
                        DeleteWorksheetRow(worksheetDeleter, i);
                    }
                }
                catch (Exception ex)
                {
                    // The first error shows its message and ends the whole run. Rows already
                    // deleted stay deleted, and the column sizing and timing message below are
                    // skipped.
                    MessageBox.Show(ex.Message);
                    return;
                }
            }

            GetLastDataRowByColumn(worksheetDeleter, "A", 1);
            // Autofit runs after the deletions so that widths follow only the remaining rows.
            // Column A is then fixed at width 12, overriding the width the autofit gave it.
            AutoFitWorksheetColumns(worksheetDeleter, "A:" + lastColumnLetter);
            SetColumnWidth(worksheetDeleter, "A:A", 12);

            GetMergeAreaCellCount(worksheetDeleter, "A3");
            ClearFreezePanes(app, worksheetDeleter);

            finish_dt = DateTime.Now;
            finish_dt = DateTime.Now;
            // The elapsed time covers the checks, the deletions and the sizing, and is shown in
            // seconds with two decimals, for example 3.47.
            TimeSpan totaltime = finish_dt.Subtract(begin_dt);
            MessageBox.Show(projectName + string.Format("整理完毕！\r\n总共花费{0}s.", totaltime.TotalSeconds.ToString("f2")),
                MiravikInfo.ProductName);
        }
    }
}
