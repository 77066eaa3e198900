/*
 * Reformats the active Excel worksheet into a fixed layout, one exported cost table at a time,
 * with the table chosen by the control id passed to Toone10. Each table case saves the heading
 * text from B2 (most also from B3 and B4) and stops unless B2 holds the expected title. It then
 * deletes filler rows from the bottom up and surplus columns from right to left, writes the saved
 * headings back into A1:A3 in most cases, and sets widths, number formats, frozen panes and zoom
 * before showing the elapsed seconds. The 09 case instead merges the two side-by-side halves of a
 * price table into one sorted list on a new sheet. The two data-sheet cases copy a quantity sheet
 * and drop rows whose quantity is zero or unusable, and all cases share the host application, the
 * sheet active on entry and locals declared once in the switch scope.
 */
using Miravik.Common;
using Miravik.Controls;
using Miravik.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace EvvoTec.Component
{
    public partial class CostTableFomatterComponent
    {

        //路基路面施工图预算编制办法 格式3得到的文档转化为Toone的格式
        private void Toone10(string controlId)
        {
            // All work goes through the add-in's host application. oSheet is the sheet that is
            // active when the button is pressed, and every table case edits that sheet in place,
            // so the user must activate the exported table before clicking. Only the
            // btnTW10-shuju1 case later points oSheet at a sheet looked up by name.
            Excel.Application excelAppli2 = Globals.ThisAddIn.Application;
              Worksheet oSheet = (Worksheet)excelAppli2.ActiveSheet;
            // End row for the btnTW10-01 case only; every other case keeps its own end-row local
            // inside its section.
            int intKK;
            // Holds the sheet name found or fixed by the two data-sheet cases. It is used to index
            // wb.Worksheets, so it must be the exact sheet name.
            string strSheetName = string.Empty;
            // Each case handles one button id; an id with no case falls through to the final
            // return and leaves the sheet untouched. A switch body is a single scope in C#, so
            // locals declared in an earlier section (date1, text0, text1, recordp01, date2, ts,
            // wb, sheets, worksheetCount, wSheet) are reused by later sections, which assign them
            // before reading them.
            switch (controlId)
            {
                case "btnTW10-01":
                    #region 局部变量
                    DateTime date1;             //记录开始时间
                    string recordp01 = "";       //pattern
                    string text0 = string.Empty;
                    string text1 = string.Empty;
                    string text2 = string.Empty;
                    #endregion
                    #region ArrageData总概（预）算表（表A.0.2-5  / 01表）（2018-2-17）
                    recordp01 = "";
                    // B2 to B4 are read before any row or column is deleted, because the deletions
                    // below remove column B and row 1 and so move or destroy these cells. The
                    // saved strings are written back into A1:A3 once the layout has shifted.
                    text0 = System.Convert.ToString(GetRangeValue(oSheet, "B2")); //"项目名称 " B2
                    text1 = System.Convert.ToString(GetRangeValue(oSheet, "B3")); //"建设单位 " B3
                    text2 = System.Convert.ToString(GetRangeValue(oSheet, "B4")); //"工程名称 " B4
                    // The start time is taken after the headings are read, so the reported
                    // duration covers validation, deletions and formatting.
                    date1 = DateTime.Now;
                    if (text0 == null)
                    {
                        recordp01 = "Sorry";
                    }
                    else
                    {
                        recordp01 = System.Convert.ToString(text0);
                    }
                    // The pattern fixes the table number and lets exactly one character after 总
                    // vary, so both title forms named in the region heading pass; anything may
                    // follow the 算表 ending. A B2 that does not match stops the method before any
                    // change is made.
                    string recordpattern2 = @"^表A\.0\.2-5 总.{1}算表.*$";
                    Regex my2 = new Regex(recordpattern2);
                    bool yn2 = my2.IsMatch(recordp01);
                    if (!yn2)
                    {
                        // Returning here leaves the sheet exactly as it was, since nothing has
                        // been deleted or written yet; the message asks the user to select the
                        // correct table.
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n > 6; n--)
                    {

                        // Rows are walked from the last used row upward and the walk stops above
                        // row 7, so rows 1 to 6 are never touched. Going bottom-up means a
                        // deletion only shifts rows already visited, so no row is skipped. A row
                        // is removed when columns C, D and F are all blank; the second test then
                        // removes a row whose column D repeats the column heading of a continued
                        // page.
                        if (IsBlankValue(GetCellValue(oSheet, n, 4))
                            && IsBlankValue(GetCellValue(oSheet, n, 3))
                            && IsBlankValue(GetCellValue(oSheet, n, 6)))
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                        if (ValueEqualsText(GetCellValue(oSheet, n, 4), "工程或费用名称"))
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    // Columns A and B are removed together so the table starts in column A, which
                    // is why B2 to B4 had to be saved first. Deleting row 1 afterwards lifts the
                    // old rows 2 to 4 up to rows 1 to 3, where the saved strings go.
                    DeleteWorksheetRange(oSheet, "A:B", XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRow(oSheet, 1);
                    SetRangeValue(oSheet, "A1", text0);
                    SetRangeValue(oSheet, "A2", text1);
                    SetRangeValue(oSheet, "A3", text2);
                    // Clears row 3 from column E to column N (columns 5 through 14), leaving the
                    // project text written into A3 as the only content on that row.
                    for (int i = 5; i < 15; i++)
                    {
                        SetCellValue(oSheet, 3, i, "");
                    }

                    // Only D:G is auto-fitted; the other columns keep the widths they had after
                    // the deletions.
                    AutoFitWorksheetColumns(oSheet, "D:G");
                    //重新赋值
                    intKK = GetLastDataRowByColumn(oSheet, "A", 5);

                    // intKK comes from GetLastDataRowByColumn with column A and start row 5 and is
                    // the end row of every range below. For example, a result of 120 gives D2:G120
                    // and A5:A120 for the rewrite calls and A2:H120 for the font size.
                    RewriteRangeValue(oSheet, "D2:G" + intKK.ToString());
                    RewriteRangeValue(oSheet, "A5:A" + intKK.ToString());
                    SetRangeFontSize(oSheet, "A2:H" + intKK.ToString(), 10.5);
                    // A row height of 18 is applied only from row 5 down. The accounting format
                    // that follows on column E shows whole numbers with thousands separators,
                    // negatives in parentheses and zero as a dash.
                    SetRowHeight(oSheet, "A5:H" + intKK.ToString(), 18);
                    //设置字体、列宽、正数格式
                    SetRangeNumberFormatLocal(oSheet, "E5:E" + intKK.ToString(), @"_(* #,##0_);_(* (#,##0);_(* ""-""??_);_(@_)");
                    // FreezeAtRow receives the active sheet, which is still oSheet because nothing
                    // in this case activates another sheet, and row 5 as the freeze row.
                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "5:5");
                    //执行消耗时间
                    DateTime date2 = DateTime.Now;
                    // TimeSpan.TotalSeconds formatted with f2 gives two decimals, so a run of
                    // 3.456 seconds is reported as 3.46.
                    TimeSpan ts = date2.Subtract(date1);
                    MessageBox.Show(string.Format("总概（预）算表（表A.0.2-5 / 01表 ）整理完毕！\n总共花费{0}s.", ts.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                case "btnTW10-01_1":
                    #region 局部变量
                    DateTime date11;             //记录开始时间
                    string recordp11 = "";       //pattern
                    string text10 = string.Empty;
                    string text11 = string.Empty;
                    string text12 = string.Empty;
                    #endregion
                    #region Ⅰ.ArrageData总预算汇总表（表A.0.2-3  / 01-1表）（2018-2-17）
                    recordp11 = "";
                    // Same capture-first order as the btnTW10-01 case: the three heading strings
                    // survive the column and row deletions below and are rewritten into A1:A3.
                    text10 = System.Convert.ToString(GetRangeValue(oSheet, "B2")); //A1 "项目名称 " B2
                    text11 = System.Convert.ToString(GetRangeValue(oSheet, "B3")); //A2 "建设单位 " B3
                    text12 = System.Convert.ToString(GetRangeValue(oSheet, "B4")); //A3 "工程名称 " B4
                    date11 = DateTime.Now;
                    if (text10 == null)
                    {
                        recordp11 = "Sorry";
                    }
                    else
                    {
                        recordp11 = System.Convert.ToString(text10);
                    }
                    // As with the btnTW10-01 pattern, one character after 总 may vary and anything
                    // may follow the fixed ending; a non-matching title returns before any change.
                    string recordpattern3 = @"^表A\.0\.2-3 总.{1}算汇总表.*$";
                    Regex my3 = new Regex(recordpattern3);
                    bool yn3 = my3.IsMatch(recordp11);
                    if (!yn3)
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 6; n--)
                    {
                        // Scans from the last used row up to row 6 inclusive. A row is removed
                        // when columns C, D and E all convert to empty strings, or when column C
                        // repeats the column heading of a continued page.
                        string sZ = Convert.ToString(GetCellValue(oSheet, n, 3));
                        string s1 = Convert.ToString(GetCellValue(oSheet, n, 4));
                        string s2 = Convert.ToString(GetCellValue(oSheet, n, 5));
                        if ((string.IsNullOrEmpty(sZ) && string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2)) || sZ == "工程或费用名称")
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    // Column deletions run strictly right to left (S, Q, O, J, H, A), so each
                    // letter still names the exported column when its turn comes. Deleting A first
                    // would shift S to R, and every later call would then remove the wrong column.
                    DeleteWorksheetRange(oSheet, "S:S", XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "Q:Q", XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "O:O", XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "J:J", XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "H:H", XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "A:A", XlDeleteShiftDirection.xlShiftToLeft);

                    // Row 1 is removed only after the column work, which moves the old rows 2 to 4
                    // up to rows 1 to 3 for the saved headings.
                    DeleteWorksheetRow(oSheet, 1);

                    SetRangeValue(oSheet, "A1", text10);
                    SetRangeValue(oSheet, "A2", text11);
                    SetRangeValue(oSheet, "A3", text12);
                    // Clears row 3 from column F to column O (columns 6 through 15).
                    for (int n = 6; n < 16; n++)
                    {
                        SetCellValue(oSheet, 3, n, "");
                    }
                    // These widths use letters of the new layout after the six column deletions,
                    // not of the exported sheet.
                    SetColumnWidth(oSheet, "E:E", 8.88);
                    SetColumnWidth(oSheet, "H:H", 8.88);
                    SetColumnWidth(oSheet, "F:F", 9.75);
                    SetColumnWidth(oSheet, "K:K", 9.75);
                    SetColumnWidth(oSheet, "I:I", 9.75);
                    SetColumnWidth(oSheet, "G:G", 9.63);
                    SetColumnWidth(oSheet, "J:J", 9.63);

                    //重新赋值
                    int t01;
                    t01 = GetLastDataRowByColumn(oSheet, "A", 5);
                    RewriteRangeValue(oSheet, "D5:M" + t01.ToString());
                    //设置正数格式
                    SetRangeNumberFormatLocal(oSheet, "F5:F" + t01.ToString(), @"_(* #,##0_);_(* (#,##0);_(* ""-""??_);_(@_)");
                    SetRangeNumberFormatLocal(oSheet, "I5:I" + t01.ToString(), @"_(* #,##0_);_(* (#,##0);_(* ""-""??_);_(@_)");
                    SetRangeNumberFormatLocal(oSheet, "K5:K" + t01.ToString(), @"_(* #,##0_);_(* (#,##0);_(* ""-""??_);_(@_)");
                    // Both the freeze and the 120 percent zoom act on the active window, which
                    // still shows oSheet.
                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "5:5");
                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);

                    //执行消耗时间
                    DateTime date22 = DateTime.Now;
                    TimeSpan ts11 = date22.Subtract(date11);
                    MessageBox.Show(string.Format("总预算汇总表(表A.0.2-3  / 01-1表)整理完毕！\r\n\r\n总共花费{0}s.", ts11.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                case "btnTW10-02":
                    #region 局部变量
                    DateTime date20;             //记录开始时间
                    string recordp02 = "";       //pattern
                    string text20 = string.Empty;
                    string text21 = string.Empty;
                    string text22 = string.Empty;
                    #endregion
                    #region Ⅱ.ArrageData人工、主要材料、施工机械台班数量汇总表（表A.0.2-6 / 02表）（2018-2-17）
                    recordp02 = "";
                    text20 = System.Convert.ToString(GetRangeValue(oSheet, "B2"));
                    text21 = System.Convert.ToString(GetRangeValue(oSheet, "B3")); //"建设单位 " B3
                    text22 = System.Convert.ToString(GetRangeValue(oSheet, "B4")); //"工程名称 " B4
                    date20 = DateTime.Now;
                    if (text20 == null)
                    {
                        recordp02 = "Sorry";
                    }
                    else
                    {
                        recordp02 = System.Convert.ToString(text20);
                    }
                    // From this case on, most titles are compared with one exact string instead of
                    // a pattern, so any extra space or different wording in B2 stops the method
                    // with the same message.
                    if (text20 != "表A.0.2-6 人工、主要材料、施工机械台班数量汇总表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 7; n--)
                    {
                        // Rows 7 and below are removed when columns C, D and E are all empty, or
                        // when column C repeats its column heading on a continued page.
                        string sZ = Convert.ToString(GetCellValue(oSheet, n, 3));
                        string s1 = Convert.ToString(GetCellValue(oSheet, n, 4));
                        string s2 = Convert.ToString(GetCellValue(oSheet, n, 5));
                        if ((string.IsNullOrEmpty(sZ) && string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2)) || sZ == "规格名称")
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    // Column A is removed before the blank-column scan, so the scan's column
                    // numbers refer to the layout without it.
                    DeleteWorksheetRange(oSheet, "A:A", XlDeleteShiftDirection.xlShiftToLeft);

                    // Columns W back to F (23 down to 6) are deleted when their cell in row 6 is
                    // blank. Walking right to left means each deletion only shifts columns already
                    // checked, so the remaining numbers stay valid.
                    for (int n = 23; n >= 6; n--)
                    {
                        if (IsBlankValue(GetCellValue(oSheet, 6, n)))
                        {
                            DeleteWorksheetColumn(oSheet, n);
                        }
                    }
                    // Row 1 is removed only after the column scan, because the scan addresses row
                    // 6 by its number before this deletion.
                    DeleteWorksheetRow(oSheet, 1);
                    SetRangeValue(oSheet, "A1", text20);
                    SetRangeValue(oSheet, "A2", text21);
                    SetRangeValue(oSheet, "A3", text22);
                    // Clears row 3 from column E to column W (columns 5 through 23).
                    for (int n = 5; n < 24; n++)
                    {
                        SetCellValue(oSheet, 3, n, "");
                    }

                    AutoFitWorksheetColumns(oSheet, "D:S");
                    SetColumnWidth(oSheet, "A:A", 12);
                    //重新赋值
                    int t02 = GetLastDataRowByColumn(oSheet, "A", 6);
                    // t02 is measured from row 6 in column A. D6:Z down to it is passed to
                    // RewriteRangeValue, and the freeze row is 6, one lower than in the two
                    // summary tables.
                    RewriteRangeValue(oSheet, "D6:Z" + t02.ToString());
                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "6:6");
                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);
                    //执行消耗时间
                    DateTime date02 = DateTime.Now;
                    TimeSpan ts02 = date02.Subtract(date20);
                    MessageBox.Show(string.Format("人工、主要材料、施工机械台班数量汇总表(表A.0.2-6 / 02表)整理完毕！\r\n总共花费{0}s.", ts02.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                case "btnTW10-03":
                    #region 局部变量
                    DateTime date31;             //记录开始时间
                    string recordp31 = "";       //pattern
                    string text310 = string.Empty;
                    string text311 = string.Empty;
                    string text312 = string.Empty;
                    #endregion
                    #region ArrageData建筑安装工程费计算表（表A.0.2-7 / 03表）
                    recordp31 = "";
                    text310 = System.Convert.ToString(GetRangeValue(oSheet, "B2"));
                    text311 = System.Convert.ToString(GetRangeValue(oSheet, "B3")); //"建设单位 " B3
                    text312 = System.Convert.ToString(GetRangeValue(oSheet, "B4")); //"工程名称 " B4
                    date31 = DateTime.Now;
                    if (text310 == null)
                    {
                        recordp31 = "Sorry";
                    }
                    else
                    {
                        recordp31 = System.Convert.ToString(text310);
                    }
                    if (text310 != "表A.0.2-7 建筑安装工程费计算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 8; n--)
                    {
                        // Rows 8 and below go when columns C, D and E are empty or column D
                        // repeats the project-name heading. A second, separate test removes the
                        // column-number row whose B, C and D read 1, 2 and 3.
                        string sZ = Convert.ToString(GetCellValue(oSheet, n, 3));
                        string s1 = Convert.ToString(GetCellValue(oSheet, n, 4));
                        string s2 = Convert.ToString(GetCellValue(oSheet, n, 5));
                        if ((string.IsNullOrEmpty(sZ) && string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2)) || s1 == "工程名称")
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                        if (ValueEqualsText(GetCellValue(oSheet, n, 2), "1")
                            && ValueEqualsText(GetCellValue(oSheet, n, 3), "2")
                            && ValueEqualsText(GetCellValue(oSheet, n, 4), "3"))
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    // Only column A is removed before row 1, and the saved B2 to B4 texts are then
                    // written into A1:A3.
                    DeleteWorksheetRange(oSheet, "A:A", XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRow(oSheet, 1);
                    SetRangeValue(oSheet, "A1", text310);
                    SetRangeValue(oSheet, "A2", text311);
                    SetRangeValue(oSheet, "A3", text312);
                    // Clears row 3 from column H to column W (columns 8 through 23).
                    for (int n = 8; n < 24; n++)
                    {
                        SetCellValue(oSheet, 3, n, "");
                    }
                    AutoFitWorksheetColumns(oSheet, "E:S");
                    SetColumnWidth(oSheet, "A:A", 5);
                    SetColumnWidth(oSheet, "B:B", 8);
                    //重新赋值
                    int t31 = GetLastDataRowByColumn(oSheet, "A", 6);
                    // For this table the rewrite starts at A6 and covers the full width to Z,
                    // while the freeze is placed at row 7.
                    RewriteRangeValue(oSheet, "A6:Z" + t31.ToString());
                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "7:7");
                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);
                    //执行消耗时间
                    DateTime date031 = DateTime.Now;
                    TimeSpan ts031 = date031.Subtract(date31);
                    MessageBox.Show(string.Format("建筑安装工程费计算表(表A.0.2-7  03表)整理完毕！\r\n\n总共花费{0}s.", ts031.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                case "btnTW10-04":
                    #region 局部变量
                    DateTime date32;             //记录开始时间
                    string recordp32 = "";       //pattern
                    string text320 = string.Empty;
                    string text321 = string.Empty;
                    string text322 = string.Empty;
                    #endregion
                    #region ArrageData综合费率计算表（表A.0.2-8 / 04表）
                    recordp32 = "";
                    text320 = System.Convert.ToString(GetRangeValue(oSheet, "B2"));
                    text321 = System.Convert.ToString(GetRangeValue(oSheet, "B3")); //"建设单位 " B3
                    text322 = System.Convert.ToString(GetRangeValue(oSheet, "B4")); //"工程名称 " B4
                    date32 = DateTime.Now;
                    if (text320 == null)
                    {
                        recordp32 = "Sorry";
                    }
                    else
                    {
                        recordp32 = System.Convert.ToString(text320);
                    }
                    if (text320 != "表A.0.2-8 综合费率计算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 9; n--)
                    {
                        // This table drops only fully blank rows (C, D and E empty) from row 9
                        // down, with no repeated-heading test.
                        string sZ = Convert.ToString(GetCellValue(oSheet, n, 3));
                        string s1 = Convert.ToString(GetCellValue(oSheet, n, 4));
                        string s2 = Convert.ToString(GetCellValue(oSheet, n, 5));
                        if (string.IsNullOrEmpty(sZ) && string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    DeleteWorksheetRange(oSheet, "A:A", XlDeleteShiftDirection.xlShiftToLeft);
                    // Columns AD back to D (30 down to 4) are deleted when their row 8 cell is
                    // blank. The scan runs right to left so that the columns still to be checked
                    // keep their numbers.
                    for (int n = 30; n >= 4; n--)
                    {
                        if (IsBlankValue(GetCellValue(oSheet, 8, n)))
                        {
                            DeleteWorksheetColumn(oSheet, n);
                        }
                    }
                    DeleteWorksheetRow(oSheet, 1);
                    SetRangeValue(oSheet, "A1", text320);
                    SetRangeValue(oSheet, "A2", text321);
                    SetRangeValue(oSheet, "A3", text322);
                    // Clears row 3 from column H to column AD (columns 8 through 30).
                    for (int n = 8; n < 31; n++)
                    {
                        SetCellValue(oSheet, 3, n, "");
                    }
                    // After the blank-column pass, the remaining columns C through AB share a
                    // narrow width of 4; t32 is then measured from row 6 in column A.
                    SetColumnWidth(oSheet, "C:AB", 4);
                    //重新赋值
                    int t32 = GetLastDataRowByColumn(oSheet, "A", 6);
                    RewriteRangeValue(oSheet, "B6:AB" + t32.ToString());
                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "8:8");
                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);
                    //执行消耗时间
                    DateTime date032 = DateTime.Now;
                    TimeSpan ts032 = date032.Subtract(date32);
                    MessageBox.Show(string.Format("综合费率计算表(表A.0.2-8  04表)整理完毕！\r\n\r\n总共花费{0}s.", ts032.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                case "btnTW10-04_1":
                    #region 局部变量
                    DateTime date33;             //记录开始时间
                    string recordp33 = "";       //pattern
                    string text330 = string.Empty;
                    string text331 = string.Empty;
                    string text332 = string.Empty;
                    #endregion
                    #region ArrageData综合费计算表（表A.0.2-9 / 04-1表）
                    recordp33 = "";
                    text330 = System.Convert.ToString(GetRangeValue(oSheet, "B2"));
                    text331 = System.Convert.ToString(GetRangeValue(oSheet, "B3")); //"建设单位 " B3
                    text332 = System.Convert.ToString(GetRangeValue(oSheet, "B4")); //"工程名称 " B4
                    date33 = DateTime.Now;
                    if (text330 == null)
                    {
                        recordp33 = "Sorry";
                    }
                    else
                    {
                        recordp33 = System.Convert.ToString(text330);
                    }
                    if (text330 != "表A.0.2-9 综合费计算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 9; n--)
                    {
                        // Three separate tests run on each row from 9 down. The first removes rows
                        // with blank C, D and E or a repeated heading in C, the second a row whose
                        // column D holds one fixed fee label, and the third the numbering row
                        // whose C, D and E read 2, 3 and 4.
                        string sZ = Convert.ToString(GetCellValue(oSheet, n, 3));
                        string s1 = Convert.ToString(GetCellValue(oSheet, n, 4));
                        string s2 = Convert.ToString(GetCellValue(oSheet, n, 5));
                        if ((string.IsNullOrEmpty(sZ) && string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2)) || sZ == "工程名称")
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                        if (ValueEqualsText(GetCellValue(oSheet, n, 4), "冬季施工增加费"))
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                        if (ValueEqualsText(GetCellValue(oSheet, n, 3), "2")
                            && ValueEqualsText(GetCellValue(oSheet, n, 4), "3")
                            && ValueEqualsText(GetCellValue(oSheet, n, 5), "4"))
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    DeleteWorksheetRange(oSheet, "A:A", XlDeleteShiftDirection.xlShiftToLeft);
                    // Columns AA back to D (27 down to 4) are removed when blank in row 8, again
                    // right to left so that the unchecked numbers do not shift.
                    for (int n = 27; n >= 4; n--)
                    {
                        if (IsBlankValue(GetCellValue(oSheet, 8, n)))
                        {
                            DeleteWorksheetColumn(oSheet, n);
                        }
                    }
                    // Row 1 is removed through the range form with address 1:1, after the column
                    // pass and before A1:A3 are rewritten.
                    DeleteWorksheetRange(oSheet, "1:1");
                    SetRangeValue(oSheet, "A1", text330);
                    SetRangeValue(oSheet, "A2", text331);
                    SetRangeValue(oSheet, "A3", text332);
                    // Clears row 3 from column E to column AA (columns 5 through 27).
                    for (int n = 5; n < 28; n++)
                    {
                        SetCellValue(oSheet, 3, n, "");
                    }
                    //重新赋值
                    int t33 = GetLastDataRowByColumn(oSheet, "A", 7);
                    // t33 is measured from row 7 in column A. The rewrite covers A7:Z, the width
                    // of 6 is applied to C:AA afterwards, and the freeze row is 8.
                    RewriteRangeValue(oSheet, "A7:Z" + t33.ToString());
                    SetColumnWidth(oSheet, "C:AA", 6);
                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "8:8");
                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);
                    //执行消耗时间
                    DateTime date033 = DateTime.Now;
                    TimeSpan ts033 = date033.Subtract(date33);
                    MessageBox.Show(string.Format("综合费计算表(表A.0.2-9 / 04-1表)整理完毕！\r\n总共花费{0}s.", ts033.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                case "btnTW10-21-1":
                    #region 局部变量
                    DateTime date3;             //记录开始时间
                    string recordp03 = "";       //pattern
                    string text30 = string.Empty;
                    string text31 = string.Empty;
                    string text32 = string.Empty;
                    #endregion
                    #region Ⅲ.ArrageData 分项工程预算计算数据表（表A.0.3-1 / 21-1表）（2018-2-17）
                    recordp03 = "";
                    text30 = System.Convert.ToString(GetRangeValue(oSheet, "B2")); //A1 "项目名称 " B2
                    text31 = System.Convert.ToString(GetRangeValue(oSheet, "B3")); //A2 "建设单位 " B3
                    text32 = System.Convert.ToString(GetRangeValue(oSheet, "B4")); //A3 "工程名称 " B4
                    date3 = DateTime.Now;
                    if (text30 == null)
                    {
                        recordp03 = "Sorry";
                    }
                    else
                    {
                        recordp03 = System.Convert.ToString(text30);
                    }
                    if (text30 != "表A.0.3-1 分项工程预算计算数据表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 6; n--)
                    {
                        // Rows 6 and below are removed when columns C, D and E are empty or when
                        // column C repeats the heading of a continued page.
                        string sZ = Convert.ToString(GetCellValue(oSheet, n, 3));
                        string s1 = Convert.ToString(GetCellValue(oSheet, n, 4));
                        string s2 = Convert.ToString(GetCellValue(oSheet, n, 5));
                        if ((string.IsNullOrEmpty(sZ) && string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2)) || sZ == "项目、定额或工料机的名称")
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    // The two-column blocks M:N and G:H, then A, are removed right to left, so G:H
                    // still names its exported columns after M:N is gone.
                    DeleteWorksheetRange(oSheet, "M:N", XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "G:H", XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "A:A", XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRow(oSheet, 1);

                    SetRangeValue(oSheet, "A1", text30);
                    SetRangeValue(oSheet, "A2", text31);
                    SetRangeValue(oSheet, "A3", text32);
                    // Clears row 3 from column C to column N (columns 3 through 14).
                    for (int n = 3; n < 15; n++)
                    {
                        SetCellValue(oSheet, 3, n, "");
                    }
                    SetColumnWidth(oSheet, "B:B", 24);
                    //重新赋值
                    int t03 = GetLastDataRowByColumn(oSheet, "A", 5);

                    // t03 comes from row 5 in column A. Only E5:G goes through RewriteRangeValue,
                    // and only G receives the accounting format.
                    RewriteRangeValue(oSheet, "E5:G" + t03.ToString());

                    SetRangeNumberFormatLocal(oSheet, "G5:G" + t03.ToString(), @"_(* #,##0_);_(* (#,##0);_(* ""-""??_);_(@_)");

                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "5:5");
                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);
                    //执行消耗时间
                    DateTime date03 = DateTime.Now;
                    TimeSpan ts03 = date03.Subtract(date3);
                    MessageBox.Show(string.Format("分项工程预算计算数据表(表A.0.3-1 / 21-1表)整理完毕！\r\n\r\n总共花费{0}s.", ts03.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                case "btnTW10-21-2":
                    #region 局部变量
                    DateTime date4;             //记录开始时间
                    string recordp04 = "";       //pattern
                    string text40 = string.Empty;
                    #endregion
                    #region Ⅳ.分项工程预算表（表A.0.3-2  / 21-2表）（2018-2-17）
                    recordp04 = "";
                    // This table keeps only its B2 title for validation. B3 and B4 are not read,
                    // and the title is not written back after the deletions.
                    text40 = System.Convert.ToString(GetRangeValue(oSheet, "B2")); //A1 "项目名称 " B2
                    date4 = DateTime.Now;
                    if (text40 == null)
                    {
                        recordp04 = "Sorry";
                    }
                    else
                    {
                        recordp04 = System.Convert.ToString(text40);
                    }
                    if (text40 != "表A.0.3-2 分项工程预算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    try
                    {
                        // First pass, from the last used row up to row 11. The names are offset
                        // from the letters: sC is column B, sD column C, sE column D and sF column
                        // E. A row goes when C, D and E are empty, or when B is empty and C is
                        // empty or one of the fixed subtotal labels listed. Any exception is shown
                        // and the method continues with the second pass.
                        for (int n = GetUsedRangeRowCount(oSheet); n >= 11; n--)
                        {
                            string sC = Convert.ToString(GetCellValue(oSheet, n, 2));
                            string sD = Convert.ToString(GetCellValue(oSheet, n, 3));
                            string sE = Convert.ToString(GetCellValue(oSheet, n, 4));
                            string sF = Convert.ToString(GetCellValue(oSheet, n, 5));
                            if ((string.IsNullOrEmpty(sD) && string.IsNullOrEmpty(sE) && string.IsNullOrEmpty(sF))
                                || (string.IsNullOrEmpty(sC) && (sD == "金额合计" || sD == "税金" || sD == "利润" || sD == "规费" || sD == "企业管理费" || sD == "措施费"
                                    || string.IsNullOrEmpty(sD) || sD == "直接费")))
                            {
                                DeleteWorksheetRow(oSheet, n);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    try
                    {
                        // Second pass, over the sheet already shortened by the first. Rows 11 and
                        // below whose column B text contains the item-number heading are removed,
                        // which clears the heading repeated on each page. The null check guards
                        // the IndexOf call.
                        for (int n = GetUsedRangeRowCount(oSheet); n >= 11; n--)
                        {
                            string s2 = Convert.ToString(GetCellValue(oSheet, n, 2));
                            if (s2 != null && s2.IndexOf("分项编号") != -1)
                            {
                                DeleteWorksheetRow(oSheet, n);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    // Columns are removed one call at a time, each to the left of the previous one
                    // (AB, Y:Z, U, R, P, M:N, J, A). Every address therefore still refers to the
                    // exported layout.
                    DeleteWorksheetRange(oSheet, "AB:AB", Excel.XlDeleteShiftDirection.xlShiftToLeft);

                    DeleteWorksheetRange(oSheet, "Y:Z", Excel.XlDeleteShiftDirection.xlShiftToLeft);


                    DeleteWorksheetRange(oSheet, "U:U", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "R:R", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "P:P", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "M:N", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "J:J", Excel.XlDeleteShiftDirection.xlShiftToLeft);

                    DeleteWorksheetRange(oSheet, "A:A", Excel.XlDeleteShiftDirection.xlShiftToLeft);

                    // The fixed width of 7.38 over A:Z is applied after the auto-fit, so the fixed
                    // width is what remains.
                    AutoFitWorksheetColumns(oSheet, "A:Z");
                    SetColumnWidth(oSheet, "A:Z", 7.38);
                    //重新赋值
                    int t04 = GetLastDataRowByColumn(oSheet, "A", 7);

                    // t04 is measured from row 7 in column A, and F7:R down to it is passed to
                    // RewriteRangeValue. This case sets no frozen pane and writes no headings
                    // back.
                    RewriteRangeValue(oSheet, "F7:R" + t04.ToString());

                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);

                    //执行消耗时间
                    DateTime date04 = DateTime.Now;
                    TimeSpan ts04 = date04.Subtract(date4);
                    MessageBox.Show(string.Format("分项工程预算表(表A.0.3-2  / 21-2表)整理完毕！\r\n\r\n总共花费{0}s.", ts04.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                case "btnTW10-22":
                    #region 局部变量
                    DateTime date5;             //记录开始时间
                    string recordp05 = "";       //pattern
                    string text50 = string.Empty;
                    string text51 = string.Empty;
                    string text52 = string.Empty;
                    #endregion
                    #region Ⅴ.ArrageData材料预算单价计算表（表A.0.3-3 / 22表）（2018-2-17）
                    recordp05 = "";
                    text50 = System.Convert.ToString(GetRangeValue(oSheet, "B2")); //A1 "项目名称 " B2
                    text51 = System.Convert.ToString(GetRangeValue(oSheet, "B3")); //A2 "建设单位 " B3
                    text52 = System.Convert.ToString(GetRangeValue(oSheet, "B4")); //A3 "工程名称 " B4
                    date5 = DateTime.Now;
                    if (text50 == null)
                    {
                        recordp05 = "Sorry";
                    }
                    else
                    {
                        recordp05 = System.Convert.ToString(text50);
                    }
                    if (text50 != "表A.0.3-3 材料预算单价计算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 8; n--)
                    {
                        // Rows 8 and below are removed when blank in C, D and E or when column C
                        // repeats its heading on a continued page.
                        string sZ = Convert.ToString(GetCellValue(oSheet, n, 3));
                        string s1 = Convert.ToString(GetCellValue(oSheet, n, 4));
                        string s2 = Convert.ToString(GetCellValue(oSheet, n, 5));
                        if ((string.IsNullOrEmpty(sZ) && string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2)) || sZ == "规格名称")
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    DeleteWorksheetRange(oSheet, "I:I", XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "A:A", XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRow(oSheet, 1);

                    SetRangeValue(oSheet, "A1", text50);
                    SetRangeValue(oSheet, "A2", text51);
                    SetRangeValue(oSheet, "A3", text52);
                    // Clears row 3 from column E to column Q (columns 5 through 17).
                    for (int n = 5; n < 18; n++)
                    {
                        SetCellValue(oSheet, 3, n, "");
                    }
                    SetColumnWidth(oSheet, "A:A", 8.75);
                    SetColumnWidth(oSheet, "G:G", 6.88);
                    //重新赋值
                    int t05 = GetLastDataRowByColumn(oSheet, "A", 7);

                    // Column D, column G and the block I:O go to RewriteRangeValue separately, so
                    // columns E, F and H between them are left as they are. D and O then get a
                    // fixed three-decimal format, so 2.5 shows as 2.500.
                    RewriteRangeValue(oSheet, "D7:D" + t05.ToString());
                    RewriteRangeValue(oSheet, "G7:G" + t05.ToString());
                    RewriteRangeValue(oSheet, "I7:O" + t05.ToString());

                    SetRangeNumberFormatLocal(oSheet, "D7:D" + t05.ToString(), @"0.000");

                    SetRangeNumberFormatLocal(oSheet, "O7:O" + t05.ToString(), @"0.000");

                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "7:7");

                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);

                    //执行消耗时间
                    DateTime date05 = DateTime.Now;
                    TimeSpan ts05 = date05.Subtract(date5);
                    MessageBox.Show(string.Format("材料预算单价计算表(表A.0.3-3 / 22表)整理完毕！\r\n\r\n总共花费{0}s.", ts05.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                case "btnTW10-24":
                    #region 局部变量
                    DateTime date6;             //记录开始时间
                    string recordp06 = "";       //pattern
                    string text60 = string.Empty;
                    string text61 = string.Empty;
                    string text62 = string.Empty;
                    #endregion
                    #region Ⅶ.ArrageData 施工机械台班单价（2018-2-17）
                    //Ⅶ.施工机械台班单价 （表A.0.3-6 / 24表）
                    recordp06 = "";
                    text60 = System.Convert.ToString(GetRangeValue(oSheet, "B2")); //A1 "项目名称 " B2
                    text61 = System.Convert.ToString(GetRangeValue(oSheet, "B3")); //A2 "建设单位 " B3
                    text62 = System.Convert.ToString(GetRangeValue(oSheet, "B4")); //A3 "工程名称 " B4
                    date6 = DateTime.Now;
                    if (text60 == null)
                    {
                        recordp06 = "Sorry";
                    }
                    else
                    {
                        recordp06 = System.Convert.ToString(text60);
                    }
                    if (text60 != "表A.0.3-6 施工机械台班单价计算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 10; n--)
                    {
                        // This case tests the raw cell objects with IsBlankValue and
                        // ValueEqualsText instead of converting them to strings. Rows 10 and below
                        // are removed when C, D and E are blank or when D repeats its column
                        // heading.
                        object sZ = GetCellValue(oSheet, n, 3);
                        object s1 = GetCellValue(oSheet, n, 4);
                        object s2 = GetCellValue(oSheet, n, 5);
                        if ((IsBlankValue(sZ) && IsBlankValue(s1) && IsBlankValue(s2))
                            || ValueEqualsText(s1, "机械名称"))
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    // AA, then N, then A are removed right to left, so the later letters are not
                    // shifted by the earlier deletions.
                    DeleteWorksheetRange(oSheet, "AA:AA", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "N:N", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "A:A", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRow(oSheet, 1);

                    SetRangeValue(oSheet, "A1", text60);
                    SetRangeValue(oSheet, "A2", text61);
                    SetRangeValue(oSheet, "A3", text62);
                    // Clears row 3 from column O to column Z (columns 15 through 26).
                    for (int n = 15; n < 27; n++)
                    {
                        SetCellValue(oSheet, 3, n, "");
                    }
                    // Columns E to X share a narrow width of 4.63. t06 is measured from row 9 in
                    // column A, and both the rewrite D9:X and the freeze start at row 9.
                    SetColumnWidth(oSheet, "E:X", 4.63);
                    //重新赋值
                    int t06 = GetLastDataRowByColumn(oSheet, "A", 9);
                    RewriteRangeValue(oSheet, "D9:X" + t06.ToString());

                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "9:9");

                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);

                    //执行消耗时间
                    DateTime date06 = DateTime.Now;
                    TimeSpan ts06 = date06.Subtract(date6);
                    MessageBox.Show(string.Format("施工机械台班单价计算表(表A.0.3-6  / 24表)整理完毕！\r\n\r\n总共花费{0}s.", ts06.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                case "btnTW10-B1":
                    #region 局部变量
                    // No new locals are declared here. date1, recordp01 and text0 belong to the
                    // btnTW10-01 section and are only reassigned, and date2 and ts at the end are
                    // reused the same way.
                    date1 = DateTime.Now;             //记录开始时间
                    recordp01 = "";       //pattern
                    text0 = string.Empty;
                    #endregion
                    #region ArrageData投标报价汇总表（表B1）（2018-2-17）
                    recordp01 = "";
                    text0 = System.Convert.ToString(GetRangeValue(oSheet, "B2")); //"项目名称 " B2

                    date1 = DateTime.Now;
                    if (text0 == null)
                    {
                        recordp01 = "Sorry";
                    }
                    else
                    {
                        recordp01 = System.Convert.ToString(text0);
                    }
                    // Only B2 is compared, with an exact title, and neither B3 nor B4 is kept for
                    // this table.
                    if (text0 != "投标报价汇总表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 6; n--)
                    {
                        // Rows 6 and below are removed only when C, D and E are all blank; this
                        // table has no heading test.
                        object sZ = GetCellValue(oSheet, n, 3);
                        object s1 = GetCellValue(oSheet, n, 4);
                        object s2 = GetCellValue(oSheet, n, 5);
                        if ((IsBlankValue(sZ) && IsBlankValue(s1) && IsBlankValue(s2))
                           )
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    // G, E and A are removed in that right-to-left order, so each letter refers to
                    // the exported column.
                    DeleteWorksheetRange(oSheet, "G:G", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "E:E", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "A:A", Excel.XlDeleteShiftDirection.xlShiftToLeft);

                    // Row 4 is deleted before row 1 on purpose. Deleting row 1 first would move
                    // the original row 4 up to row 3, and the second call would then remove the
                    // original row 5 instead.
                    DeleteWorksheetRow(oSheet, 4);
                    DeleteWorksheetRow(oSheet, 1);
                    //重新赋值
                    int tf1 = GetLastDataRowByColumn(oSheet, "A", 4);
                    // tf1 is measured from row 4 in column A, and columns A and D from row 4 down
                    // to it go through RewriteRangeValue.
                    RewriteRangeValue(oSheet, "A4:A" + tf1.ToString());
                    RewriteRangeValue(oSheet, "D4:D" + tf1.ToString());

                    // After D gets the accounting format, the border call for A3:D down to tf1
                    // passes a thin weight and only the left, right, top and bottom edge indices;
                    // no inside-line index is among them.
                    SetRangeNumberFormatLocal(oSheet, "D4:D" + tf1.ToString(), @"_(* #,##0_);_(* (#,##0);_(* ""-""??_);_(@_)");

                    //设置边框
                    SetRangeBorderWeight(oSheet, "A3:D" + tf1.ToString(),
                        Excel.XlBorderWeight.xlThin, Excel.XlBordersIndex.xlEdgeLeft, Excel.XlBordersIndex.xlEdgeRight,
                        Excel.XlBordersIndex.xlEdgeTop, Excel.XlBordersIndex.xlEdgeBottom);
                    SetColumnWidth(oSheet, "C:C", 38.25);
                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);
                    //执行消耗时间
                    date2 = DateTime.Now;
                    ts = date2.Subtract(date1);
                    MessageBox.Show(string.Format("投标报价汇总表(标表1)整理完毕！\r\n\r\n总共花费{0}s.", ts.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                case "btnTW10-B2":
                    #region 局部变量
                    DateTime date18;             //记录开始时间
                    // text0, text1 and recordp01 come from the btnTW10-01 section and are
                    // reassigned here; only date18 is declared in this section.
                    text0 = string.Empty;
                    text1 = string.Empty;
                    #endregion
                    #region ArrageData工程量清单表（表B2）（2018-2-17）
                    text0 = System.Convert.ToString(GetRangeValue(oSheet, "B2")); //"项目名称 " B2
                    text1 = System.Convert.ToString(GetRangeValue(oSheet, "B3"));
                    
                    date18 = DateTime.Now;
                    if (text0 == null)
                    {
                        recordp01 = "Sorry";
                    }
                    else
                    {
                        recordp01 = System.Convert.ToString(text0);
                    }
                    if (text0 != "工程量清单表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 8; n--)
                    {
                        // Rows 8 and below are removed when columns B and C are both blank, when
                        // column B repeats its item-number heading, or when IsMergedCell reports
                        // the column B cell as merged.
                        object sZ = GetCellValue(oSheet, n, 2);
                        object s1 = GetCellValue(oSheet, n, 3);
                        if ((IsBlankValue(sZ) && IsBlankValue(s1)
                           ) || ValueEqualsText(sZ, "子目号") || IsMergedCell(oSheet, n, 2))
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    // H goes before A so its letter still names the exported column, and row 1 is
                    // then removed with the 1:1 range form. The title is not written back for this
                    // table.
                    DeleteWorksheetRange(oSheet, "H:H", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "A:A", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(oSheet, "1:1");

                    SetColumnWidth(oSheet, "A:A", 8.75);

                    //重新赋值
                    int t18 = GetLastDataRowByColumn(oSheet, "A", 4);

                    // t18 comes from row 4 in column A. D4:F is rewritten, F gets the accounting
                    // format, A3:F gets thin outer edges and the freeze row is 4.
                    RewriteRangeValue(oSheet, "D4:F" + t18.ToString());

                    SetRangeNumberFormatLocal(oSheet, "F4:F" + t18.ToString(), @"_(* #,##0_);_(* (#,##0);_(* ""-""??_);_(@_)");

                    SetRangeBorderWeight(oSheet, "A3:F" + t18.ToString(),
                        Excel.XlBorderWeight.xlThin, Excel.XlBordersIndex.xlEdgeLeft, Excel.XlBordersIndex.xlEdgeRight,
                        Excel.XlBordersIndex.xlEdgeTop, Excel.XlBordersIndex.xlEdgeBottom);
                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "4:4");
                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);

                    //执行消耗时间
                    DateTime date018 = DateTime.Now;
                    TimeSpan ts018 = date018.Subtract(date18);
                    MessageBox.Show(string.Format("工程量清单表(标表2)整理完毕！\r\n\r\n总共花费{0}s.", ts018.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                case "btnTW10-09":
                    #region 局部变量
                    DateTime date7;             //记录开始时间
                    string recordp07 = "";       //pattern
                    string text70 = string.Empty;
                    #endregion
                    #region Ⅷ.ArrageData 工料机表
                    recordp07 = "";
                    text70 = System.Convert.ToString(GetRangeValue(oSheet, "B2")); //表A0.2-14 "项目名称 " B2
                    // The workbook is captured before the output sheet is added: oSheet stays the
                    // source, and the output goes to a new sheet in the same workbook.
                    var wb07 = excelAppli2.ActiveWorkbook;
                    date7 = DateTime.Now;
                    if (text70 == null)
                    {
                        recordp07 = "Sorry";
                    }
                    else
                    {
                        recordp07 = System.Convert.ToString(text70);
                    }

                    if (text70 != "表A.0.2-14 人工、材料、施工机械台班单价汇总表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    // Add without a Before or After argument inserts one worksheet ahead of the
                    // active sheet and makes it active. The later calls that pass ActiveSheet
                    // (auto-fit B:E and the freeze) therefore act on ws, not on oSheet.
                    Worksheet ws = (Worksheet)wb07.Worksheets.Add(Type.Missing, Type.Missing, 1, XlSheetType.xlWorksheet);
                    // Sheet names are unique within a workbook, so assigning this fixed name
                    // throws if a sheet already carries it.
                    ws.Name = "工料机整理表（09表）";
                    int lastRow01 = GetUsedRangeRowCount(oSheet);
                    List<Toone_07Dto> dataList = new List<Toone_07Dto>();
                    // The whole block A1:Q down to the last used row is read once into vals.
                    // GetTooneCellValue then indexes it with the same row and column numbers the
                    // sheet uses, so each field needs no separate cell read.
                    object vals = GetRangeValue(oSheet, "A1:Q" + lastRow01.ToString());
                    for (int i = 6; i <= lastRow01; i++)
                    {
                        // Left half of each row from row 6: name from C, serial from B, unit from
                        // D, code from E, price from F and remark from G. A row is taken only when
                        // its name is non-empty and is not the repeated name heading, and a serial
                        // or price that FormatterHelper.IsNumeric rejects becomes 0.
                        var name = Convert.ToString(GetTooneCellValue(vals, i, 3));
                        if (!string.IsNullOrEmpty(name) && name != "名称")
                        {
                            object srNo = GetTooneCellValue(vals, i, 2);
                            object price = GetTooneCellValue(vals, i, 6);
                            Toone_07Dto td = new Toone_07Dto();
                            td.SrNo = FormatterHelper.IsNumeric(srNo) ? Convert.ToDecimal(srNo) : 0;
                            td.Code = Convert.ToString(GetTooneCellValue(vals, i, 5));
                            td.Name = name;
                            td.Unit = Convert.ToString(GetTooneCellValue(vals, i, 4));
                            td.BudgetedPrice = FormatterHelper.IsNumeric(price) ? Convert.ToDecimal(price) : 0;
                            td.Remark = Convert.ToString(GetTooneCellValue(vals, i, 7));
                            dataList.Add(td);
                        }
                    }
                    for (int i = 6; i <= lastRow01; i++)
                    {
                        // The right half of the same rows holds a parallel list: serial in I, name
                        // in K, unit in L, code in M, price in O and remark in Q. Its items are
                        // appended after all left-half items, and the sort below interleaves them.
                        var name = Convert.ToString(GetTooneCellValue(vals, i, 11));
                        if (!string.IsNullOrEmpty(name) && name != "名称")
                        {
                            object srNo = GetTooneCellValue(vals, i, 9);
                            object price = GetTooneCellValue(vals, i, 15);
                            Toone_07Dto td = new Toone_07Dto();
                            td.SrNo = FormatterHelper.IsNumeric(srNo) ? Convert.ToDecimal(srNo) : 0;
                            td.Code = Convert.ToString(GetTooneCellValue(vals, i, 13));
                            td.Name = name;
                            td.Unit = Convert.ToString(GetTooneCellValue(vals, i, 12));
                            td.BudgetedPrice = FormatterHelper.IsNumeric(price) ? Convert.ToDecimal(price) : 0;
                            td.Remark = Convert.ToString(GetTooneCellValue(vals, i, 17));
                            dataList.Add(td);
                        }
                    }
                    // The four header rows are built from the same vals block, so they come from
                    // the source sheet and are written before any data rows.
                    SetRangeValue(ws, "A1:F4", CreateToone9Table07Headers(vals));
                    // Items with serial 0 are dropped, including every serial that was not
                    // numeric, and the rest are ordered by serial. For example, left-half serials
                    // 1 to 3 and right-half serials 4 and 5 become one list 1 to 5. Equal serials
                    // keep their read order because OrderBy is stable.
                    dataList = dataList.Where(d => d.SrNo != 0).OrderBy(d => d.SrNo).ToList();
                    // Data starts at row 5 under the four header rows, so 37 items fill A5:F41.
                    // With no items the write is skipped and only the headers remain.
                    if (dataList.Count > 0)
                        SetRangeValue(ws, "A5:F" + (dataList.Count + 4).ToString(), CreateToone10Table09Output(dataList));
                    // The sort helper is given start row 5 and the letters A, G, B and G. Column G
                    // is deleted right after it, so nothing in G remains in the finished sheet.
                    SortTooneOutputByHelperColumn(ws, 5, "A", "G", "B", "G");
                    DeleteWorksheetRange(ws, "G:G");
                    AutoFitWorksheetColumns(excelAppli2.ActiveSheet as Worksheet, "B:E");
                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "5:5");
                    // Title formatting: A1:F1 is merged and centred with an 18-point font in A1,
                    // and the row 4 headings are centred; row 4 later gets a height of 24.
                    MergeWorksheetRange(ws, "A1:F1");
                    SetRangeHorizontalAlignment(ws, "A1:F1", Excel.XlHAlign.xlHAlignCenter);
                    SetRangeFontSize(ws, "A1", 18);
                    SetRangeHorizontalAlignment(ws, "A4:F4", Excel.XlHAlign.xlHAlignCenter);
                    // lastDataRow is measured on ws from row 5 in column A. Columns A:B and D are
                    // centred down to it, and column E shows two decimals followed by a
                    // space-width pad, so 12.5 displays as 12.50.
                    int lastDataRow = GetLastDataRowByColumn(ws, "A", 5);
                    SetRangeHorizontalAlignment(ws, "A5:B" + lastDataRow.ToString(), Excel.XlHAlign.xlHAlignCenter);
                    SetRangeHorizontalAlignment(ws, "D5:D" + lastDataRow.ToString(), Excel.XlHAlign.xlHAlignCenter);
                    SetColumnWidth(ws, "A:A", 6.5);
                    SetColumnWidth(ws, "B:B", 18);
                    SetColumnWidth(ws, "C:C", 48);
                    SetRowHeight(ws, "4:4", 24);
                    SetColumnWrapText(ws, "C:C", true);
                    SetRangeNumberFormatLocal(ws, "E5:E" + lastDataRow.ToString(), "0.00_ ");
                    SetWorksheetVerticalAlignment(ws, XlHAlign.xlHAlignCenter);
                    // The range handed to the list-object call starts at row 4, one row above the
                    // data, and its end row is measured again from row 4. A table name and a
                    // built-in style name are passed with it.
                    ApplyListObjectStyleWithFallback(ws, "A4:F" + GetLastDataRowByColumn(ws, "A", 4).ToString(), "工料机表111", "TableStyleMedium3");

                    //执行消耗时间
                    DateTime date07 = DateTime.Now;
                    TimeSpan ts07 = date07.Subtract(date7);
                    MessageBox.Show(string.Format("人工、材料、施工机械台班单价汇总表(表A.0.2-14 / 09表)整理完毕！\r\n\r\n总共花费{0}s.", ts07.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                #region 设备费
                case "btnTW10-05":
                    #region 局部变量
                    DateTime date8;             //记录开始时间
                    string recordp08 = "";       //pattern
                    string text80 = string.Empty;
                    string text81 = string.Empty;
                    string text82 = string.Empty;
                    #endregion
                    #region Ⅸ.ArrageData设备费计算表
                    //Ⅸ.ArrageData设备费计算表（表A.0.2-10）
                    recordp08 = "";
                    text80 = System.Convert.ToString(GetRangeValue(oSheet, "B2")); //"项目名称 " B2
                    text81 = System.Convert.ToString(GetRangeValue(oSheet, "B3")); //A2 "建设单位 " B3
                    text82 = System.Convert.ToString(GetRangeValue(oSheet, "B4")); //A3 "工程名称 " B4
                    date8 = DateTime.Now;
                    if (text80 == null)
                    {
                        recordp08 = "Sorry";
                    }
                    else
                    {
                        recordp08 = System.Convert.ToString(text80);
                    }

                    if (text80 != "表A.0.2-10 设备费计算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 6; n--)
                    {
                        // Rows 6 and below are removed when C, D and E are empty or when column C
                        // repeats the equipment-name heading.
                        string sZ = Convert.ToString(GetCellValue(oSheet, n, 3));
                        string s1 = Convert.ToString(GetCellValue(oSheet, n, 4));
                        string s2 = Convert.ToString(GetCellValue(oSheet, n, 5));
                        if ((string.IsNullOrEmpty(sZ) && string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2)) || sZ == "设备名称")
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    DeleteWorksheetRange(oSheet, "A:A", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    // Columns Q back to D (17 down to 4) are deleted when their row 5 cell is
                    // blank, right to left so that each check uses an unshifted number.
                    for (int n = 17; n >= 4; n--)
                    {
                        if (IsBlankValue(GetCellValue(oSheet, 5, n)))
                        {
                            DeleteWorksheetColumn(oSheet, n);
                        }
                    }
                    DeleteWorksheetRow(oSheet, 1);
                    SetRangeValue(oSheet, "A1", text80);
                    SetRangeValue(oSheet, "A2", text81);
                    SetRangeValue(oSheet, "A3", text82);
                    // Clears row 3 from column E to column W (columns 5 through 23).
                    for (int i = 5; i < 24; i++)
                    {
                        SetCellValue(oSheet, 3, i, "");
                    }
                    SetColumnWidth(oSheet, "F:P", 12);

                    //重新赋值
                    int t08 = GetLastDataRowByColumn(oSheet, "A", 5) + 1;
                    // t08 is one more than the row GetLastDataRowByColumn returns, so the rewrite
                    // and the accounting format on G:P reach one extra row. For example, a
                    // returned 40 gives E5:P41 and G5:P41.
                    RewriteRangeValue(oSheet, "E5:P" + t08.ToString());
                    SetRangeNumberFormatLocal(oSheet, "G5:P" + t08.ToString(), @"_(* #,##0_);_(* (#,##0);_(* ""-""??_);_(@_)");
                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "5:5");
                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);
                    //执行消耗时间
                    DateTime date08 = DateTime.Now;
                    TimeSpan ts08 = date08.Subtract(date8);
                    MessageBox.Show(string.Format("设备费计算表(表A.0.2-10 / 05表)整理完毕！\r\n总共花费{0}s.", ts08.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                #endregion
                #region 分项设备费计算表
                case "btnTW10-05-1":
                    #region 局部变量
                    DateTime date88;             //记录开始时间
                    string recordp88 = "";       //pattern
                    string text880 = string.Empty;
                    string text881 = string.Empty;
                    string text882 = string.Empty;
                    #endregion
                    #region Ⅹ.ArrageData分项设备费计算表
                    recordp88 = "";
                    text880 = System.Convert.ToString(GetRangeValue(oSheet, "B2")); //"项目名称 " B2
                    text881 = System.Convert.ToString(GetRangeValue(oSheet, "B3")); //A2 "建设单位 " B3
                    text882 = System.Convert.ToString(GetRangeValue(oSheet, "B4")); //A3 "工程名称 " B4
                    date88 = DateTime.Now;
                    if (text880 == null)
                    {
                        recordp88 = "Sorry";
                    }
                    else
                    {
                        recordp88 = System.Convert.ToString(text880);
                    }

                    // Unlike the other cost tables, the expected title here has no table-number
                    // prefix.
                    if (text880 != "分项设备费计算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 6; n--)
                    {
                        // Rows 6 and below are removed when C, D and E are empty or when column C
                        // repeats the combined item and equipment heading.
                        string sZ = Convert.ToString(GetCellValue(oSheet, n, 3));
                        string s1 = Convert.ToString(GetCellValue(oSheet, n, 4));
                        string s2 = Convert.ToString(GetCellValue(oSheet, n, 5));
                        if ((string.IsNullOrEmpty(sZ) && string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2)) || sZ == "分项名称/设备名称")
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    DeleteWorksheetRange(oSheet, "A:A", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    // Columns Q back to D are checked against row 5 exactly as in the btnTW10-05
                    // case.
                    for (int n = 17; n >= 4; n--)
                    {
                        if (IsBlankValue(GetCellValue(oSheet, 5, n)))
                        {
                            DeleteWorksheetColumn(oSheet, n);
                        }
                    }
                    DeleteWorksheetRow(oSheet, 1);
                    SetRangeValue(oSheet, "A1", text880);
                    SetRangeValue(oSheet, "A2", text881);
                    SetRangeValue(oSheet, "A3", text882);
                    for (int i = 5; i < 24; i++)
                    {
                        SetCellValue(oSheet, 3, i, "");
                    }
                    SetColumnWidth(oSheet, "E:P", 13.5);

                    //重新赋值
                    int t88 = GetLastDataRowByColumn(oSheet, "A", 5);
                    // Here the rewrite stops at t88, but the accounting format reaches t88 + 1;
                    // with t88 = 40 that is E5:P40 and G5:P41. FreezeAtRow is given oSheet
                    // directly instead of the active sheet.
                    RewriteRangeValue(oSheet, "E5:P" + t88.ToString());
                    SetRangeNumberFormatLocal(oSheet, "G5:P" + (t88 + 1).ToString(), @"_(* #,##0_);_(* (#,##0);_(* ""-""??_);_(@_)");
                    FreezeAtRow(excelAppli2, oSheet, "5:5");
                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);
                    //执行消耗时间
                    DateTime date088 = DateTime.Now;
                    TimeSpan ts088 = date088.Subtract(date88);
                    MessageBox.Show(string.Format("分项设备费计算表 / 05-1表)整理完毕！\r\n总共花费{0}s.", ts088.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                #endregion
                #region 专项费用
                case "btnTW10-06":
                    #region 局部变量
                    DateTime date9;             //记录开始时间
                    string recordp09 = "";       //pattern
                    string text90 = string.Empty;
                    string text91 = string.Empty;
                    string text92 = string.Empty;
                    #endregion
                    #region Ⅺ.ArrageData专项费用计算表 
                    //Ⅺ.ArrageData专项费用计算表 （表A.0.2-11）
                    recordp09 = "";
                    text90 = System.Convert.ToString(GetRangeValue(oSheet, "B2")); //"项目名称 " B2
                    text91 = System.Convert.ToString(GetRangeValue(oSheet, "B3")); //A2 "建设单位 " B3
                    text92 = System.Convert.ToString(GetRangeValue(oSheet, "B4")); //A3 "工程名称 " B4
                    date9 = DateTime.Now;
                    if (text90 == null)
                    {
                        recordp09 = "Sorry";
                    }
                    else
                    {
                        recordp09 = System.Convert.ToString(text90);
                    }

                    if (text90 != "表A.0.2-11 专项费用计算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 6; n--)
                    {
                        // Rows 6 and below go when C, D and E are empty or when column C repeats
                        // the cost-name heading.
                        string sZ = Convert.ToString(GetCellValue(oSheet, n, 3));
                        string s1 = Convert.ToString(GetCellValue(oSheet, n, 4));
                        string s2 = Convert.ToString(GetCellValue(oSheet, n, 5));
                        if ((string.IsNullOrEmpty(sZ) && string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2)) || sZ == "工程或费用名称")
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    DeleteWorksheetRange(oSheet, "A:A", Excel.XlDeleteShiftDirection.xlShiftToLeft);

                    for (int n = 9; n >= 4; n--)
                    {
                        if (IsBlankValue(GetCellValue(oSheet, 5, n)))
                        {
                            DeleteWorksheetColumn(oSheet, n);
                        }
                    }
                    DeleteWorksheetRow(oSheet, 1);
                    SetRangeValue(oSheet, "A1", text90);
                    SetRangeValue(oSheet, "A2", text91);
                    SetRangeValue(oSheet, "A3", text92);
                    // Clears row 3 from column E to column I (columns 5 through 9).
                    for (int i = 5; i < 10; i++)
                    {
                        SetCellValue(oSheet, 3, i, "");
                    }

                    AutoFitWorksheetColumns(oSheet, "C:I");
                    //重新赋值
                    int t09 = GetLastDataRowByColumn(oSheet, "A", 5) + 1;
                    // t09 also runs one row past the returned value. D5:E is rewritten and column
                    // D is formatted.
                    RewriteRangeValue(oSheet, "D5:E" + t09.ToString());
                    SetRangeNumberFormatLocal(oSheet, "D5:D" + t09.ToString(), @"_(* #,##0_);_(* (#,##0);_(* ""-""??_);_(@_)");
                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "5:5");
                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);

                    //执行消耗时间
                    DateTime date09 = DateTime.Now;
                    TimeSpan ts09 = date09.Subtract(date9);
                    MessageBox.Show(string.Format("专项费用计算表(表A.0.2-11 / 06表)整理完毕！\r\n总共花费{0}s.", ts09.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                #endregion
                #region 土地使用及拆迁补偿费用
                case "btnTW10-07":
                    #region 局部变量
                    DateTime date99;             //记录开始时间
                    string recordp99 = "";       //pattern
                    string text910 = string.Empty;
                    string text911 = string.Empty;
                    string text912 = string.Empty;
                    #endregion
                    #region  土地使用及拆迁补偿费用计算表 
                    //Ⅺ.ArrageData土地使用及拆迁补偿费用计算表 （表A.0.2-12）
                    recordp99 = "";
                    text910 = System.Convert.ToString(GetRangeValue(oSheet, "B2")); //"项目名称 " B2
                    text911 = System.Convert.ToString(GetRangeValue(oSheet, "B3")); //A2 "建设单位 " B3
                    text912 = System.Convert.ToString(GetRangeValue(oSheet, "B4")); //A3 "工程名称 " B4
                    date99 = DateTime.Now;
                    if (text910 == null)
                    {
                        recordp99 = "Sorry";
                    }
                    else
                    {
                        recordp99 = System.Convert.ToString(text910);
                    }

                    if (text910 != "表A.0.2-12 土地使用及拆迁补偿费计算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 6; n--)
                    {
                        // Rows 6 and below are dropped when blank in C, D and E or when column C
                        // repeats the fee-name heading.
                        string sZ = Convert.ToString(GetCellValue(oSheet, n, 3));
                        string s1 = Convert.ToString(GetCellValue(oSheet, n, 4));
                        string s2 = Convert.ToString(GetCellValue(oSheet, n, 5));
                        if ((string.IsNullOrEmpty(sZ) && string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2)) || sZ == "费用名称")
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                    }
                    DeleteWorksheetRange(oSheet, "A:A", Excel.XlDeleteShiftDirection.xlShiftToLeft);

                    // Columns O back to D (15 down to 4) are checked against row 5, right to left.
                    for (int n = 15; n >= 4; n--)
                    {
                        if (IsBlankValue(GetCellValue(oSheet, 5, n)))
                        {
                            DeleteWorksheetColumn(oSheet, n);
                        }
                    }
                    DeleteWorksheetRow(oSheet, 1);
                    SetRangeValue(oSheet, "A1", text910);
                    SetRangeValue(oSheet, "A2", text911);
                    SetRangeValue(oSheet, "A3", text912);
                    for (int i = 5; i < 24; i++)
                    {
                        SetCellValue(oSheet, 3, i, "");
                    }
                    SetColumnWidth(oSheet, "D:E", 12);
                    SetColumnWidth(oSheet, "F:F", 14);
                    //重新赋值
                    int t99 = GetLastDataRowByColumn(oSheet, "A", 5) + 1;
                    // t99 is one past the returned row. D5:F is rewritten, and E:F get the
                    // accounting format.
                    RewriteRangeValue(oSheet, "D5:F" + t99.ToString());
                    SetRangeNumberFormatLocal(oSheet, "E5:F" + t99.ToString(), @"_(* #,##0_);_(* (#,##0);_(* ""-""??_);_(@_)");
                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "5:5");
                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);

                    //执行消耗时间
                    DateTime date099 = DateTime.Now;
                    TimeSpan ts099 = date099.Subtract(date99);
                    MessageBox.Show(string.Format("土地使用及拆迁补偿费计算表(表A.0.2-12 / 07表)整理完毕！\r\n总共花费{0}s.", ts099.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                #endregion

                #region 工程建设其他费用
                case "btnTW10-08":
                    #region 局部变量
                    DateTime date90;             //记录开始时间
                    string recordp90 = "";       //pattern
                    string text900 = string.Empty;
                    string text901 = string.Empty;
                    string text902 = string.Empty;
                    #endregion
                    #region  工程建设其他费用计算表
                    //Ⅻ.ArrageData工程建设其他费用计算表 （表A.0.2-13）
                    recordp90 = "";
                    text900 = System.Convert.ToString(GetRangeValue(oSheet, "B2")); //"项目名称 " B2
                    text901 = System.Convert.ToString(GetRangeValue(oSheet, "B3")); //A2 "建设单位 " B3
                    text902 = System.Convert.ToString(GetRangeValue(oSheet, "B4")); //A3 "工程名称 " B4
                    date90 = DateTime.Now;
                    if (text900 == null)
                    {
                        recordp90 = "Sorry";
                    }
                    else
                    {
                        recordp90 = System.Convert.ToString(text900);
                    }

                    if (text900 != "表A.0.2-13 工程建设其他费计算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //删除无效行
                    for (int n = GetUsedRangeRowCount(oSheet); n >= 6; n--)
                    {
                        // Column B is read only for the else branch. A row not already removed by
                        // the blank-or-heading test is removed when its B text starts with the
                        // fixed prefix checked below, so at most one deletion happens per
                        // iteration.
                        string sC = Convert.ToString(GetCellValue(oSheet, n, 2));
                        string sZ = Convert.ToString(GetCellValue(oSheet, n, 3));
                        string s1 = Convert.ToString(GetCellValue(oSheet, n, 4));
                        string s2 = Convert.ToString(GetCellValue(oSheet, n, 5));
                        if ((string.IsNullOrEmpty(sZ) && string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2)) || sZ == "费用名称及项目")
                        {
                            DeleteWorksheetRow(oSheet, n);
                        }
                        else if (!string.IsNullOrEmpty(sC))
                        {
                            if (sC.StartsWith("编制："))
                            {
                                DeleteWorksheetRow(oSheet, n);
                            }
                        }
                    }
                    DeleteWorksheetRange(oSheet, "A:A", Excel.XlDeleteShiftDirection.xlShiftToLeft);

                    // Columns K back to D (11 down to 4) are checked against row 5, right to left.
                    for (int n = 11; n >= 4; n--)
                    {
                        if (IsBlankValue(GetCellValue(oSheet, 5, n)))
                        {
                            DeleteWorksheetColumn(oSheet, n);
                        }
                    }
                    DeleteWorksheetRow(oSheet, 1);
                    SetRangeValue(oSheet, "A1", text900);
                    SetRangeValue(oSheet, "A2", text901);
                    SetRangeValue(oSheet, "A3", text902);

                    for (int i = 5; i < 24; i++)
                    {
                        SetCellValue(oSheet, 3, i, "");
                    }
                    SetColumnWidth(oSheet, "C:C", 33.42);
                    SetColumnWidth(oSheet, "D:D", 14);
                    SetColumnWidth(oSheet, "F:F", 35);
                    //重新赋值
                    int t90 = GetLastDataRowByColumn(oSheet, "A", 5) + 1;
                    // t90 is one past the returned row. Only column D is rewritten and given the
                    // accounting format.
                    RewriteRangeValue(oSheet, "D5:D" + t90.ToString());
                    SetRangeNumberFormatLocal(oSheet, "D5:D" + t90.ToString(), @"_(* #,##0_);_(* (#,##0);_(* ""-""??_);_(@_)");
                    FreezeAtRow(excelAppli2, excelAppli2.ActiveSheet as Worksheet, "5:5");
                    ((Worksheet)excelAppli2.ActiveWindow.ActiveSheet).Application.ActiveWindow.Zoom = Convert.ToDouble(120);

                    //执行消耗时间
                    DateTime date090 = DateTime.Now;
                    TimeSpan ts090 = date090.Subtract(date90);
                    MessageBox.Show(string.Format("工程建设其他费计算表(表A.0.2-13  / 07表)整理完毕！\r\n总共花费{0}s.", ts090.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                #endregion
                #region 路基路面数据单整理
                case "btnTW10-shuju":
                    #region 遍历SHEET与判断变量

                    strSheetName = "";
                    // The workbook is searched for a sheet whose name contains any one of these
                    // comma-separated fragments, and empty fragments are skipped by the
                    // IsNullOrEmpty test.
                    string[] arrSheetNames = "第300章  路面,桥梁涵洞工程,路面工程".Split(',');
                    Worksheet oWorkSheetSource = null;
                    Workbook wb = excelAppli2.ActiveWorkbook;
                    bool done = false;
                    Sheets sheets = null;
                    sheets = wb.Sheets;
                    int worksheetCount = sheets == null ? 0 : sheets.Count;
                    // Sheets are scanned in tab order and the first match wins. The break ends the
                    // fragment loop, and done ends the sheet loop at the next sheet. A sheet that
                    // is not a Worksheet fails the cast and is skipped.
                    for (int j = 1; j <= worksheetCount; j++)
                    {
                        Worksheet source = sheets[j] as Worksheet;
                        if (source != null)
                        {
                            if (done)
                            {
                                break;
                            }
                            foreach (var sn in arrSheetNames)
                            {
                                if (source.Name.Contains(sn) && !string.IsNullOrEmpty(sn))
                                {
                                    try
                                    {
                                        done = true;
                                        strSheetName = source.Name;
                                        oWorkSheetSource = source;
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                                        return;
                                    }
                                    break;
                                }

                            }
                        }
                    }
                    // When no name matched, nothing has been changed and the method stops.
                    if (!done)
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    var recordp23 = oWorkSheetSource.Name;
                    #endregion
                    #region 当前工作表-另存数据单
                    // The copy is saved to the current user's desktop under the matched sheet name
                    // followed by a fixed suffix and .xlsx.
                    string strSaveName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory) + "\\" + strSheetName + "数据单整理.xlsx";
                    DateTime date230 = DateTime.Now;
                    // The row and column counts are taken from the source sheet before copying and
                    // serve as the bounds for the copy.
                    int intRow23 = GetUsedRangeRowCount(oWorkSheetSource);
                    int intCol23 = GetUsedRangeColumnCount(oWorkSheetSource);
                    ((Worksheet)(wb.Worksheets[strSheetName])).Visible = (XlSheetVisibility)1;
                    ((Worksheet)(wb.Worksheets[strSheetName])).Select();
                    ((Worksheet)(wb.Worksheets[strSheetName])).Copy();
                    ((Worksheet)(wb.Worksheets[strSheetName])).Visible = XlSheetVisibility.xlSheetVeryHidden;
                    // The matched sheet has just been made visible, selected and copied with no
                    // destination, which places the copy in a new workbook that becomes active.
                    // The source sheet is then very hidden in its own workbook. woBook and wSheet
                    // therefore refer to the new workbook and its copied sheet.
                    Workbook woBook = excelAppli2.ActiveWorkbook;
                    Worksheet wSheet = excelAppli2.ActiveSheet as Worksheet;
                    int id123 = 0; //当前工作表工程量1列序号
                    // Header row 1 is scanned for the first-quantity column, with or without a
                    // space in the heading; setting i to the column count ends the loop after a
                    // match. Reaching the last column without a match shows the error and returns.
                    for (int i = 1; i <= intCol23; i++)
                    {
                        string printstr = Convert.ToString(GetCellValue(wSheet, 1, i));
                        if (printstr == "工程量1" || printstr == "工程量 1")
                        {
                            id123 = i;
                            i = intCol23;
                        }
                        else if (i == intCol23)
                        {
                            System.Windows.Forms.MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                            return;
                        }
                    }

                    ((Worksheet)(woBook.Worksheets[strSheetName])).Tab.Color = 5287936;
                    Excel.Range woUsedRange = ((Worksheet)wSheet).UsedRange;
                    // All used cells of the copy are given text format before
                    // ConvertRangeValuesToText, so the filter below reads each quantity as a
                    // string.
                    woUsedRange.NumberFormatLocal = "@"; // 设定单元格格式为文本
                    ConvertRangeValuesToText(woUsedRange);  //另存的数据单文本化数据
                    // The column number becomes the column part of a cell address and is joined
                    // with each row number below, as in F12 for column F and row 12.
                    string strid123 = Beautify.IntToString(id123);
                    // Rows are filtered bottom-up from the last used row to row 2, which keeps
                    // header row 1. A quantity that ExcelFunction.isInteger accepts is parsed, and
                    // its row is deleted when it is 0 or below. Other non-null text stays only if
                    // it contains a slash, and a null value deletes the row. For example 15 stays,
                    // while 0 and text without a slash go.
                    for (int i = intRow23; i >= 2; i--)
                    {
                        string strTemp = Convert.ToString(GetRangeValue(wSheet, strid123 + i.ToString()));
                        if (strTemp != null)
                        {
                            if (Miravik.Common.ExcelFunction.isInteger(strTemp))
                            {
                                if (Decimal.Parse(strTemp) <= 0)
                                {
                                    DeleteWorksheetRow(wSheet, i);
                                }
                            }
                            else
                            {
                                if (!strTemp.Contains("/"))
                                {
                                    DeleteWorksheetRow(wSheet, i);
                                }
                            }

                        }
                        else
                        {
                            DeleteWorksheetRow(wSheet, i);
                        }
                    }
                    // SaveCopyAs writes the new workbook to the desktop path without changing the
                    // workbook's own path. Alerts are switched off so no prompt interrupts the
                    // save, and the finally block restores the user's setting even if saving
                    // throws.
                    bool displayAlerts = excelAppli2.DisplayAlerts;
                    try
                    {
                        excelAppli2.DisplayAlerts = false;
                        woBook.SaveCopyAs(strSaveName);
                    }
                    finally
                    {
                        excelAppli2.DisplayAlerts = displayAlerts;
                    }

                    // The reported time starts after the sheet search, at the moment the save path
                    // was built.
                    DateTime date23 = DateTime.Now;
                    TimeSpan ts23 = date23.Subtract(date230);
                    MessageBox.Show("数据单整理完毕！\r\n\r\n文件已存放在桌面\r\n\r\n" + strSaveName + "\r\n\r\n"
                        + string.Format("总共花费{0}s.", ts23.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    #endregion
                    break;
                #endregion
                #region 路面数据单整理
                case "btnTW10-shuju1":
                    // This case works on one fixed sheet name. wb is the local declared in the
                    // btnTW10-shuju section and is only reassigned here.
                    strSheetName = "第300章  路面";
                    wb = excelAppli2.ActiveWorkbook;
                    try
                    {
                        // Indexing Worksheets with a missing name throws, which is caught and
                        // reported with the workbook unchanged. On success oSheet points at the
                        // named sheet rather than the active one.
                        oSheet = (Worksheet)wb.Worksheets[strSheetName];
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("当前工作簿不存在" + strSheetName + ",请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    DateTime date24 = DateTime.Now;
                    var recordp24 = oSheet.Name;
                    int intRow24 = GetUsedRangeRowCount(oSheet);
                    int intCol24 = GetUsedRangeColumnCount(oSheet);
                    int id124 = 0; //当前工作表工程量1列序号
                    // Same header search as the btnTW10-shuju case: id124 keeps the first column
                    // whose row 1 reads the quantity heading, with or without a space.
                    for (int i = 1; i <= intCol24; i++)
                    {
                        string printstr = Convert.ToString(GetCellValue(oSheet, 1, i));
                        if (printstr == "工程量1" || printstr == "工程量 1")
                        {
                            id124 = i;
                            i = intCol24;
                        }
                        else if (i == intCol24)
                        {
                            System.Windows.Forms.MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                            return;
                        }
                    }

                    ((Worksheet)(wb.Worksheets[strSheetName])).Visible = (XlSheetVisibility)1;//另存前取消隐藏国标表
                    // Copying with the same sheet as the Before argument places the copy in this
                    // workbook just ahead of the original. Excel names the copy with the suffix
                    // (2), which is looked up below.
                    oSheet.Copy(wb.Worksheets[strSheetName]);

                    // An older sheet with the target name is deleted first, because the copy is
                    // renamed to that name and sheet names must be unique. Alerts are off so
                    // Delete does not ask for confirmation, and the finally block restores the
                    // previous setting.
                    bool displayAlerts11 = excelAppli2.DisplayAlerts;
                    sheets = null;
                    try
                    {
                        excelAppli2.DisplayAlerts = false;
                        sheets = wb.Sheets;
                        worksheetCount = sheets == null ? 0 : sheets.Count;
                        for (int j = 1; j <= worksheetCount; j++)
                        {
                            Worksheet sheet = sheets[j] as Worksheet;
                            if (sheet != null)
                            {
                                if (sheet.Name.Equals("数据单整理"))
                                {
                                    sheet.Delete();
                                    break;
                                }
                            }
                        }

                    }
                    finally
                    {
                        excelAppli2.DisplayAlerts = displayAlerts11;
                    }
                    // The copy's default name is the source name, a space and (2). It is renamed,
                    // given a tab colour and made visible, and the source sheet is then set very
                    // hidden.
                    string strWorkSheetName = strSheetName + " (2)";
                    ((Worksheet)(wb.Worksheets[strWorkSheetName])).Name = "数据单整理";
                    ((Worksheet)(wb.Worksheets["数据单整理"])).Tab.Color = 5287936;
                    wSheet = excelAppli2.ActiveSheet as Worksheet;//活动工作表
                    // wSheet is first set to the active sheet and then replaced by the renamed
                    // copy, so the filter below always runs on the copy.
                    wSheet = (Worksheet)(wb.Worksheets["数据单整理"]);
                    string textstr3850 = string.Empty;
                    textstr3850 = Miravik.Excel.Beautify.IntToString(intCol24) + intRow24;
                    ((Worksheet)(wb.Worksheets["数据单整理"])).Visible = XlSheetVisibility.xlSheetVisible;
                    ((Worksheet)(wb.Worksheets[strSheetName])).Visible = XlSheetVisibility.xlSheetVeryHidden;//隐藏国标表
                    var recordp240 = wSheet.Name;
                    // Rows are deleted bottom-up from the source's last used row to row 1 when the
                    // quantity cell's string is exactly 0 or 0.00. Other spellings such as 0.0,
                    // and empty cells, are kept, and row 1 survives because it holds the heading
                    // text.
                    for (int i = intRow24; i > 0; i--)
                    {
                        var strTemp = Convert.ToString(GetCellValue(wSheet, i, id124));
                        if (strTemp == "0" || strTemp == "0.00")
                            DeleteWorksheetRow(wSheet, i);
                    }
                    DateTime date241 = DateTime.Now;
                    TimeSpan ts241 = date241.Subtract(date24);
                    MessageBox.Show(string.Format("数据单整理完毕！\r\n\r\n总共花费{0}s.", ts241.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);

                    break;
                #endregion
            }
            return;
        }
    }
}
