/*
 * Cleans up and formats a report worksheet in Excel, picking a layout from the control ID of the
 * button that was pressed. Each branch reads the title in A1 of the active sheet and stops with a
 * message if it does not match the titles that branch accepts. Most branches then walk the used
 * rows from the bottom up, deleting blank rows and repeated header rows. After that they find a
 * last data row from a key column and use it as the bottom of the ranges that get their values
 * rewritten, a number format, thin borders and a frozen header. Every branch works on the same
 * active sheet through helper methods of the partial class, and ends by showing the elapsed time.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using Miravik.Common;
using Miravik.Excel;
using Miravik.License;
using Miravik.Model;

namespace EvvoTec.Component
{
    public partial class CostTableFomatterComponent
    {
        public void SmartCost2018(string controlID)
        {
            // This check comes before any use of the application or the sheet, so when it fails
            // the method returns without reading or changing anything.
            if (!IsLegacyFormatterRangeSupported()) return;
            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;
            string vCurSheetName = string.Empty;
            string tmpSheetName = string.Empty;
            DateTime dtStart, dtEnd;
            // Every branch reads and edits this one sheet, taken from the active sheet once,
            // before the switch.
            Worksheet objWSheet = (Worksheet)app.ActiveSheet;
            TimeSpan vTimeSpan;
            string borderRange;

            // The control ID picks both the title that A1 must hold and the fixed column letters
            // used below. Any ID that is not listed falls to the default case and does nothing.
            switch (controlID)
            {
                case "btnZH10-01":

                    tmpSheetName = Convert.ToString(GetRangeValue(objWSheet, "A1"));
                    dtStart = DateTime.Now;
                    // Either of the two title variants is accepted, and both are processed the
                    // same way. The start time is taken before this check, so the reported time
                    // covers only runs that pass it.
                    if(tmpSheetName != "表A.0.2-5 总   预   算   表" && tmpSheetName != "表A.0.2-5 总   概   算   表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //loop through rows
                    for (int i = GetUsedRangeRowCount(objWSheet); i >= 5; i--)
                    {
                        object vCellText1 = GetCellValue(objWSheet, i, 2);
                        object vCellText2 = GetCellValue(objWSheet, i, 3);
                        object vCellText3 = GetCellValue(objWSheet, i, 4);
                        object vCellText4 = GetCellValue(objWSheet, i, 5);

                        // A row is deleted if columns 2 to 4 are all blank, or if any of columns 2
                        // to 5 holds the header text. The loop stops at row 5, so the real header
                        // in row 4 and the rows above it are never tested. Rows are walked from
                        // the last used row upward, because deleting a row shifts the rows below
                        // it up, while the indices of the rows still to visit stay valid.
                        if ((IsBlankValue(vCellText1) && IsBlankValue(vCellText2) && IsBlankValue(vCellText3))
                    || ValueEqualsText(vCellText1, "工程或费用名称") || ValueEqualsText(vCellText2, "工程或费用名称") || ValueEqualsText(vCellText3, "工程或费用名称") || ValueEqualsText(vCellText4, "工程或费用名称"))
                        {
                            DeleteWorksheetRow(objWSheet, i);
                        }
                    }
                    // Starts as null so that the border step further down is skipped when none of
                    // B4 to E4 holds the header text.
                    borderRange = null;
                    // The column that holds the header text in row 4 decides how far the layout is
                    // shifted to the right. These checks are separate ifs, not else-ifs, so if
                    // more than one of them matches, the last match sets borderRange. Example:
                    // with the header in C4 and a last row of 40, the second block rewrites
                    // E5:H40, formats F5:F40, clears G3:H3, and borders A4:J40.
                    if (ValueEqualsText(GetRangeValue(objWSheet, "B4"), "工程或费用名称"))
                    {
                        int vMaxRowB = GetLastDataRowByColumn(objWSheet, "B", 5);
                        RewriteRangeValue(objWSheet, "D5:G" + vMaxRowB.ToString());

                        // This Excel accounting format shows whole numbers with thousands
                        // separators, negatives in parentheses and zero as a dash. For example,
                        // 1234567 is shown as 1,234,567, -500 as (500), and 0 as -.
                        SetRangeNumberFormatLocal(objWSheet, "E5:E" + vMaxRowB, "_(* #,##0_);_(* (#,##0);_(* \"-\"??_);_(@_)");
                        borderRange = "A4:I" + vMaxRowB.ToString();

                        ClearWorksheetRange(objWSheet, "F3:G3");
                    }
                    if (ValueEqualsText(GetRangeValue(objWSheet, "C4"), "工程或费用名称"))
                    {
                        int vMaxRowC = GetLastDataRowByColumn(objWSheet, "C", 5);
                        RewriteRangeValue(objWSheet, "E5:H" + vMaxRowC.ToString());

                        SetRangeNumberFormatLocal(objWSheet, "F5:F" + vMaxRowC, "_(* #,##0_);_(* (#,##0);_(* \"-\"??_);_(@_)");
                        borderRange = "A4:J" + vMaxRowC.ToString();

                        ClearWorksheetRange(objWSheet, "G3:H3");
                        
                    }
                    if (ValueEqualsText(GetRangeValue(objWSheet, "D4"), "工程或费用名称"))
                    {
                        int vMaxRowD = GetLastDataRowByColumn(objWSheet, "D", 5);
                        RewriteRangeValue(objWSheet, "F5:I" + vMaxRowD.ToString());
                        SetRangeNumberFormatLocal(objWSheet, "G5:G" + vMaxRowD, "_(* #,##0_);_(* (#,##0);_(* \"-\"??_);_(@_)");
                        borderRange = "A4:K" + vMaxRowD.ToString();


                        ClearWorksheetRange(objWSheet, "H3:I3");
                    }
                    if (ValueEqualsText(GetRangeValue(objWSheet, "E4"), "工程或费用名称"))
                    {
                        int vMaxRowD = GetLastDataRowByColumn(objWSheet, "D", 5);
                        int vMaxRowE = GetLastDataRowByColumn(objWSheet, "E", 5);
                        RewriteRangeValue(objWSheet, "G5:J" + vMaxRowD.ToString());
                        SetRangeNumberFormatLocal(objWSheet, "H5:H" + vMaxRowE, "_(* #,##0_);_(* (#,##0);_(* \"-\"??_);_(@_)");
                        borderRange = "A4:L" + vMaxRowE.ToString();
                        ClearWorksheetRange(objWSheet, "I3:J3");
                    }
                    // Borders are only drawn when one of the header checks matched. Without a
                    // match, the rows have still been deleted, and the freeze and zoom below still
                    // run.
                    if (!string.IsNullOrEmpty(borderRange))
                    {
                        // The same six border edges are used in every branch: the four outer edges
                        // of the range plus the inside horizontal and vertical lines.
                        SetRangeBorderWeight(objWSheet, borderRange, Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin, new XlBordersIndex[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlInsideHorizontal, XlBordersIndex.xlInsideVertical }); //设置框线最粗为细线
                    }
                    // Freezes at row 5, which is the first row the cleanup loop could have kept as
                    // data.
                    FreezeAtRow(app, app.ActiveSheet as Worksheet, "5:5");
                    // Only this branch and the bill-of-quantities branch set the window zoom.
                    app.ActiveWindow.Zoom = 120;
                    dtEnd = DateTime.Now;
                    // The elapsed time is shown in seconds with two decimals, so a run of 3.456 s
                    // is reported as 3.46.
                    vTimeSpan = dtEnd.Subtract(dtStart);
                    MessageBox.Show(string.Format("表A.0.2-5 总概（预）算表（01表）整理完毕！\r\n\r\n总共花费{0}s.", vTimeSpan.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    break;
                case "btnZH10-21-1":
                    tmpSheetName = Convert.ToString(GetRangeValue(objWSheet, "A1"));
                    dtStart = DateTime.Now;
                    if (tmpSheetName != "表A.0.3-1 分 项 工 程 概 算 计 算 数 据 表" && tmpSheetName != "表A.0.3-1 分 项 工 程 预 算 计 算 数 据 表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //loop through rows
                    for (int i = GetUsedRangeRowCount(objWSheet); i >= 6; i--)
                    {
                        object vCellText1 = GetCellValue(objWSheet, i, 2);
                        object vCellText2 = GetCellValue(objWSheet, i, 3);
                        object vCellText3 = GetCellValue(objWSheet, i, 4);
                        object vCellText4 = GetCellValue(objWSheet, i, 5);
                        object vCellText7 = GetCellValue(objWSheet, i, 7);
                        object vCellText10 = GetCellValue(objWSheet, i, 10);

                        // A row is deleted under either of two rules. The first is that columns 2
                        // to 4 are all blank, or that column 10 holds the header text. The second
                        // is that columns 2, 4, 5 and 7 are all blank. Under the second rule, a
                        // row with text only in column 3 is still deleted. vCellText2 is read but
                        // does not take part in that second test.
                        if ((IsBlankValue(vCellText1) && IsBlankValue(vCellText2) && IsBlankValue(vCellText3)) || ValueEqualsText(vCellText10, "定额调整情况或分项算式")
                        )
                        {
                            DeleteWorksheetRow(objWSheet, i);
                        }
                        else if (IsBlankValue(vCellText1) && IsBlankValue(vCellText3) && IsBlankValue(vCellText4) && IsBlankValue(vCellText7))
                        {
                            DeleteWorksheetRow(objWSheet, i);
                        }
                    }
                    ClearWorksheetRange(objWSheet, "J3:K3");
                    // The last row is searched from row 4 in column B and becomes the bottom of
                    // the A4:L border. The locals vMaxRower, vMaxRower1 and so on need different
                    // names because all switch sections share the scope of the switch block.
                    int vMaxRower = GetLastDataRowByColumn(objWSheet, "B", 4);
                    SetRangeBorderWeight(objWSheet, "A4:L" + vMaxRower.ToString(), Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin, new XlBordersIndex[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlInsideHorizontal, XlBordersIndex.xlInsideVertical }); //设置框线最粗为细线
                    FreezeAtRow(app, app.ActiveSheet as Worksheet, "6:6");
                    dtEnd = DateTime.Now;
                    vTimeSpan = dtEnd.Subtract(dtStart);
                    MessageBox.Show(string.Format("表A.0.3-1 分项工程概算计算数据表（21-1表）！\r\n\r\n总共花费{0}s.", vTimeSpan.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    break;
                    
                case "btnZH10-02":
                    tmpSheetName = Convert.ToString(GetRangeValue(objWSheet, "A1"));
                    dtStart = DateTime.Now;
                    if (tmpSheetName != "表A.0.2-6 人工、主要材料、施工机械台班数量汇总表" )
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //loop through rows
                    for (int i = GetUsedRangeRowCount(objWSheet); i >= 6; i--)
                    {
                        object vCellText1 = GetCellValue(objWSheet, i, 2);
                        object vCellText2 = GetCellValue(objWSheet, i, 3);
                        object vCellText3 = GetCellValue(objWSheet, i, 4);

                        // Rows from 6 down are removed when columns 2 to 4 are blank, or when
                        // column 2 holds the repeated header text.
                        if ((IsBlankValue(vCellText1) && IsBlankValue(vCellText2) && IsBlankValue(vCellText3))
                            || ValueEqualsText(vCellText1, "规 格 名 称"))
                        {
                            DeleteWorksheetRow(objWSheet, i);
                        }
                    }
                    // Column M is deleted before column K. Deleting K first would shift the old M
                    // into L, and the second call would then remove the old N instead.
                    DeleteWorksheetRange(objWSheet, "M:M", Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(objWSheet, "K:K", Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    // The columns that end up in J and K after the two deletions get the same
                    // width.
                    SetColumnWidth(objWSheet, "J:K", 9.63);

                    int vMaxRower1 = GetLastDataRowByColumn(objWSheet, "B", 6);
                    // The rewrite and the border both run through column N on the sheet as it is
                    // after the two columns were removed.
                    RewriteRangeValue(objWSheet, "E6:N" + vMaxRower1.ToString());
                    SetRangeBorderWeight(objWSheet, "A4:N" + vMaxRower1.ToString(), Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin, new XlBordersIndex[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlInsideHorizontal, XlBordersIndex.xlInsideVertical }); //设置框线最粗为细线
                    FreezeAtRow(app, objWSheet, "6:6");
                    dtEnd = DateTime.Now;
                    vTimeSpan = dtEnd.Subtract(dtStart);
                    MessageBox.Show(string.Format("表A.0.2-6 人工、主要材料、施工机械台班数量汇总表（02表）整理完毕！\r\n\r\n总共花费{0}s.", vTimeSpan.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    break;

                case "btnZH10-03":
                    tmpSheetName = Convert.ToString(GetRangeValue(objWSheet, "A1"));
                    dtStart = DateTime.Now;
                    if (tmpSheetName != "表A.0.2-7 建筑安装工程费计算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //loop through rows
                    for (int i = GetUsedRangeRowCount(objWSheet); i >= 7; i--)
                    {
                        object vCellText1 = GetCellValue(objWSheet, i, 1);
                        object vCellText2 = GetCellValue(objWSheet, i, 2);
                        object vCellText3 = GetCellValue(objWSheet, i, 3);
                        object vCellText4 = GetCellValue(objWSheet, i, 4);
                        object vCellText7 = GetCellValue(objWSheet, i, 7);

                        // A row is deleted in three cases: columns 2 to 4 are all blank, column 3
                        // holds the header text, or the row is the column-numbering row, with "1",
                        // "2", "3" and "7" in columns 1, 2, 3 and 7.
                        if ((IsBlankValue(vCellText2) && IsBlankValue(vCellText3) && IsBlankValue(vCellText4)) || ValueEqualsText(vCellText3, "工程名称")||
                            (ValueEqualsText(vCellText1, "1") && ValueEqualsText(vCellText2, "2") && ValueEqualsText(vCellText3, "3") && ValueEqualsText(vCellText7, "7")))
                        {
                            DeleteWorksheetRow(objWSheet, i);
                        }
                    }
                    // The title-row cells N3:Q3 are cleared, and the last data row is then found
                    // from column C, starting at row 7.
                    ClearWorksheetRange(objWSheet, "N3:Q3");

                    int vMaxRower2 = GetLastDataRowByColumn(objWSheet, "C", 7);
                    RewriteRangeValue(objWSheet, "E7:S" + vMaxRower2.ToString());
                    // The number format covers F to R only, while the rewritten values and the
                    // borders run through column S.
                    SetRangeNumberFormatLocal(objWSheet, "F7:R" + vMaxRower2, "_(* #,##0_);_(* (#,##0);_(* \"-\"??_);_(@_)");
                    SetRangeBorderWeight(objWSheet, "A4:S" + vMaxRower2.ToString(), Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin, new XlBordersIndex[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlInsideHorizontal, XlBordersIndex.xlInsideVertical }); //设置框线最粗为细线
                    FreezeAtRow(app, objWSheet, "7:7");
                    dtEnd = DateTime.Now;
                    vTimeSpan = dtEnd.Subtract(dtStart);
                    MessageBox.Show(string.Format("表A.0.2-7 建筑安装工程费计算表（03表）整理\r\n\r\n总共花费{0}s.", vTimeSpan.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    break;

                // This branch uses the same deletion rules and ranges as the 03 branch. It differs
                // only in the A1 title it accepts, which has no prefix, and in its message.
                case "btnZH10-03-1":
                    tmpSheetName = Convert.ToString(GetRangeValue(objWSheet, "A1"));
                    dtStart = DateTime.Now;
                    if (tmpSheetName != "建筑安装工程费计算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //loop through rows
                    for (int i = GetUsedRangeRowCount(objWSheet); i >= 7; i--)
                    {
                        object vCellText1 = GetCellValue(objWSheet, i, 1);
                        object vCellText2 = GetCellValue(objWSheet, i, 2);
                        object vCellText3 = GetCellValue(objWSheet, i, 3);
                        object vCellText4 = GetCellValue(objWSheet, i, 4);
                        object vCellText7 = GetCellValue(objWSheet, i, 7);

                        if ((IsBlankValue(vCellText2) && IsBlankValue(vCellText3) && IsBlankValue(vCellText4)) || ValueEqualsText(vCellText3, "工程名称")||
                            (ValueEqualsText(vCellText1, "1") && ValueEqualsText(vCellText2, "2") && ValueEqualsText(vCellText3, "3") && ValueEqualsText(vCellText7, "7")))
                        {
                            DeleteWorksheetRow(objWSheet, i);
                        }
                    }
                    ClearWorksheetRange(objWSheet, "N3:Q3");

                    int vMaxRower21 = GetLastDataRowByColumn(objWSheet, "C", 7);
                    RewriteRangeValue(objWSheet, "E7:S" + vMaxRower21.ToString());
                    SetRangeNumberFormatLocal(objWSheet, "F7:R" + vMaxRower21, "_(* #,##0_);_(* (#,##0);_(* \"-\"??_);_(@_)");
                    SetRangeBorderWeight(objWSheet, "A4:S" + vMaxRower21.ToString(), Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin, new XlBordersIndex[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlInsideHorizontal, XlBordersIndex.xlInsideVertical }); //设置框线最粗为细线
                    FreezeAtRow(app, objWSheet, "7:7");
                    dtEnd = DateTime.Now;
                    vTimeSpan = dtEnd.Subtract(dtStart);
                    MessageBox.Show(string.Format("表建筑安装工程费计算表（03-1表）整理\r\n\r\n总共花费{0}s.", vTimeSpan.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    break;

                // This branch accepts the same A1 title as the 03 branch, so the button that was
                // pressed, not the sheet, decides which layout is applied. Here every range
                // reaches one column further.
                case "btnZH10-03-3":
                    tmpSheetName = Convert.ToString(GetRangeValue(objWSheet, "A1"));
                    dtStart = DateTime.Now;
                    if (tmpSheetName != "表A.0.2-7 建筑安装工程费计算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //loop through rows
                    for (int i = GetUsedRangeRowCount(objWSheet); i >= 7; i--)
                    {
                        object vCellText1 = GetCellValue(objWSheet, i, 1);
                        object vCellText2 = GetCellValue(objWSheet, i, 2);
                        object vCellText3 = GetCellValue(objWSheet, i, 3);
                        object vCellText4 = GetCellValue(objWSheet, i, 4);
                        object vCellText7 = GetCellValue(objWSheet, i, 7);

                        if ((IsBlankValue(vCellText2) && IsBlankValue(vCellText3) && IsBlankValue(vCellText4)) || ValueEqualsText(vCellText3, "工程名称")||
                            (ValueEqualsText(vCellText1, "1") && ValueEqualsText(vCellText2, "2") && ValueEqualsText(vCellText3, "3") && ValueEqualsText(vCellText7, "7")))
                        {
                            DeleteWorksheetRow(objWSheet, i);
                        }
                    }
                    // Compared with the 03 branch, the cleared cells move right by one column, to
                    // O3:R3, and the rewrite, number format and borders run through column T.
                    ClearWorksheetRange(objWSheet, "O3:R3");

                    int vMaxRower3 = GetLastDataRowByColumn(objWSheet, "C", 7);
                    RewriteRangeValue(objWSheet, "E7:T" + vMaxRower3.ToString());
                    SetRangeNumberFormatLocal(objWSheet, "F7:T" + vMaxRower3, "_(* #,##0_);_(* (#,##0);_(* \"-\"??_);_(@_)");
                    SetRangeBorderWeight(objWSheet, "A4:T" + vMaxRower3.ToString(), Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin, new XlBordersIndex[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlInsideHorizontal, XlBordersIndex.xlInsideVertical }); //设置框线最粗为细线
                    FreezeAtRow(app, objWSheet, "7:7");
                    dtEnd = DateTime.Now;
                    vTimeSpan = dtEnd.Subtract(dtStart);
                    MessageBox.Show(string.Format("表A.0.2-7 建筑安装工程费计算表（03-3表）整理\r\n\r\n总共花费{0}s.", vTimeSpan.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    break;

                case "btnZH10-02-1":
                    tmpSheetName = Convert.ToString(GetRangeValue(objWSheet, "A1"));
                    dtStart = DateTime.Now;
                    if (tmpSheetName != "表A.0.2-4 总预算人工、主要材料、施工机械台班数量汇总表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //loop through rows
                    for (int i = GetUsedRangeRowCount(objWSheet); i >= 6; i--)
                    {
                        object vCellText1 = GetCellValue(objWSheet, i, 2);
                        object vCellText2 = GetCellValue(objWSheet, i, 3);
                        object vCellText3 = GetCellValue(objWSheet, i, 4);

                        // The deletion rule and the column removal are the same as in the 02
                        // branch.
                        if ((IsBlankValue(vCellText1) && IsBlankValue(vCellText2) && IsBlankValue(vCellText3))
                            || ValueEqualsText(vCellText1, "规 格 名 称"))
                        {
                            DeleteWorksheetRow(objWSheet, i);
                        }
                    }
                    DeleteWorksheetRange(objWSheet, "M:M", Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    DeleteWorksheetRange(objWSheet, "K:K", Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    SetColumnWidth(objWSheet, "J:K", 9.63);
                    // Unlike the 02 branch, this one also clears J2, and its rewrite and border
                    // stop at column K instead of N.
                    ClearWorksheetRange(objWSheet, "J2:J2");
                    
                    int vMaxRower12 = GetLastDataRowByColumn(objWSheet, "B", 6);
                    RewriteRangeValue(objWSheet, "E6:K" + vMaxRower12.ToString());
                    SetRangeBorderWeight(objWSheet, "A4:K" + vMaxRower12.ToString(), Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin, new XlBordersIndex[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlInsideHorizontal, XlBordersIndex.xlInsideVertical }); //设置框线最粗为细线
                    FreezeAtRow(app, objWSheet, "6:6");
                    dtEnd = DateTime.Now;
                    vTimeSpan = dtEnd.Subtract(dtStart);
                    MessageBox.Show(string.Format("表A.0.2-6 人工、主要材料、施工机械台班数量汇总表（02表）整理完毕！\r\n\r\n总共花费{0}s.", vTimeSpan.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    break;

                case "btnZH10-QD-5.1":
                    tmpSheetName = Convert.ToString(GetRangeValue(objWSheet, "A1"));
                    dtStart = DateTime.Now;
                    if (tmpSheetName != "工程量清单表")
                    {
                        // The message includes the current A1 text, so the user can see which
                        // sheet was found.
                        MessageBox.Show("当前表为：" + tmpSheetName + ";请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    //loop through rows
                    for (int i = GetUsedRangeRowCount(objWSheet); i >= 6; i--)
                    {
                        object vCellText1 = GetCellValue(objWSheet, i, 1);
                        object vCellText2 = GetCellValue(objWSheet, i, 2);
                        object vCellText3 = GetCellValue(objWSheet, i, 3);
                        object vCellText4 = GetCellValue(objWSheet, i, 4);
                        object vCellText5 = GetCellValue(objWSheet, i, 5);

                        // A row is deleted in three cases: columns 1, 4 and 5 are all blank,
                        // column 2 holds the repeated header text, or columns 2 to 4 are all
                        // blank. Rows 1 to 5 are outside the loop.
                        if ((IsBlankValue(vCellText1) && IsBlankValue(vCellText4) && 
                            IsBlankValue(vCellText5)) 
                            || ValueEqualsText(vCellText2, "子  目  名  称")
                            || (IsBlankValue(vCellText2) && IsBlankValue(vCellText3) && IsBlankValue(vCellText4)))
                        {
                            DeleteWorksheetRow(objWSheet, i);
                        }
                    }

                    // Deleting rows 2 and 3 after the loop moves every later row up by two. The
                    // old header in row 4 becomes row 2 and the old row 5 becomes row 3, which is
                    // why every range after this point starts at row 2 or row 3.
                    DeleteWorksheetRange(objWSheet, "2:3");
                    // Two last rows are taken from row 3. The one from column A bounds the rewrite
                    // of D to F. The one from column B bounds the number format and the borders,
                    // so the two ranges can end on different rows.
                    int vMaxRower51A = GetLastDataRowByColumn(objWSheet, "A", 3);
                    int vMaxRower51 = GetLastDataRowByColumn(objWSheet, "B", 3);
                    RewriteRangeValue(objWSheet, "D3:F" + vMaxRower51A.ToString());
                    SetRangeNumberFormatLocal(objWSheet, "F3:F" + vMaxRower51, "_(* #,##0_);_(* (#,##0);_(* \"-\"??_);_(@_)");
                    borderRange = "A2:F" + vMaxRower51.ToString();
                    SetRangeBorderWeight(objWSheet, borderRange, Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin, new XlBordersIndex[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlInsideHorizontal, XlBordersIndex.xlInsideVertical }); //设置框线最粗为细线
                    // Besides the thin weight, this branch also sets a continuous line style on
                    // the same edges. No other branch does this.
                    SetRangeBorderLineStyle(objWSheet, borderRange, Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous, new XlBordersIndex[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlInsideHorizontal, XlBordersIndex.xlInsideVertical });
                    // Freezes at row 3, the first data row after rows 2 and 3 were removed.
                    FreezeAtRow(app, objWSheet, "3:3");
                    app.ActiveWindow.Zoom = 120;
                    dtEnd = DateTime.Now;
                    vTimeSpan = dtEnd.Subtract(dtStart);
                    MessageBox.Show(string.Format("工程量清单表（5.1）！\r\n\r\n总共花费{0}s.", vTimeSpan.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    break;

                case "btnZH10-04":

                    tmpSheetName = Convert.ToString(GetRangeValue(objWSheet, "A1"));
                    dtStart = DateTime.Now;
                    if (tmpSheetName != "表A.0.2-8 综合费率计算表")
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        return;
                    }
                    // This branch has no row-deletion loop. It clears R3:W3, takes the last row
                    // from column B starting at row 8, and uses that row as the bottom of the
                    // rewrite C8:Y and of the A4:Y border.
                    ClearWorksheetRange(objWSheet, "R3:W3");
                    int vMaxRower4 = GetLastDataRowByColumn(objWSheet , "B", 8);
                    RewriteRangeValue(objWSheet, "C8:Y" + vMaxRower4.ToString());
                    SetRangeBorderWeight(objWSheet, "A4:Y" + vMaxRower4.ToString(), Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin, new XlBordersIndex[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlInsideHorizontal, XlBordersIndex.xlInsideVertical }); //设置框线最粗为细线
                    FreezeAtRow(app, objWSheet, "8:8");
                    dtEnd = DateTime.Now;
                    vTimeSpan = dtEnd.Subtract(dtStart);
                    MessageBox.Show(string.Format("表A.0.2-8 综合费率计算表（04表）整理\r\n\r\n总共花费{0}s.", vTimeSpan.TotalSeconds.ToString("f2")), MiravikInfo.ProductName);
                    break;
                // An unmatched control ID exits the switch with the sheet unchanged and no message
                // shown.
                default:
                    break;
            }
        }
    }
}
