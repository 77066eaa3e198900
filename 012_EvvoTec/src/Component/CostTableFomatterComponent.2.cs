/*
 * Tidies cost tables in the active Excel worksheet, one table kind per button. It works through a
 * single switch on the clicked control's id. Most cases read B2, check it against that table's
 * title pattern, and stop with a message if it does not match. They then delete rows that are
 * blank in a key column, delete rows that repeat a column label, remove the first row and some
 * columns, adjust widths, freeze panes and report success. Every case re-reads xlApp.ActiveSheet,
 * so they all act on whichever sheet is active when the button is pressed. One case rebuilds the
 * "出版在此" sheet from the "数据单" sheet instead.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EvvoTec.Component
{
    public partial class CostTableFomatterComponent
    {
        /// <summary>
        /// Dispatches on the control id. An id with no matching case does nothing. The method
        /// returns nothing, and the only early return is when the template input box is cancelled.
        /// </summary>
        private void Toone8(string controlId)
        {
            switch (controlId)
            {
                #region 同望表格数据筛选整理
                // Case for the 02_1 summary table. Rows 1–5 are treated as the title block, and
                // data starts at row 6.
                case "btnTW02_1":
                    string strType2_1 = "";
                    // A null B2 is replaced with "Sorry", so the title check below fails instead
                    // of calling Convert.ToString on null and testing an empty string.
                    if (GetRangeValue(((Worksheet)xlApp.ActiveSheet), "B2") == null)
                    {
                        strType2_1 = "Sorry";
                    }
                    else
                    {
                        strType2_1 = Convert.ToString(GetRangeValue((Worksheet)xlApp.ActiveSheet, "B2"));
                    }

                    // The pattern needs exactly three characters before the title text. "abc"
                    // followed by the title matches, but the title on its own does not.
                    if (!(new Regex("^.{3}人工、主要材料、机械台班数量汇总表.*$")).IsMatch(strType2_1))
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        break;
                    }

                    // Walks from the last used row down to row 6. Deleting a row shifts the rows
                    // below it upward, so going bottom-up means no row is skipped. Rows 1–5 are
                    // never touched.
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 6; i--)
                    {
                        if (IsBlankValue(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 4)))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                    }
                    // The row count is read again because the first pass may have shrunk the
                    // sheet. This pass drops rows whose column C or D holds the label text.
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 6; i--)
                    {
                        if (ValueEqualsText(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 4), "规格名称") || ValueEqualsText(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3), "规格名称"))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                    }
                    // Row 1 is removed only after both passes, because the passes rely on data
                    // starting at row 6. Afterwards every row has moved up by one, so the old row
                    // 6 is now row 5.
                    DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), 1);
                    // Deletes column A and shifts the rest left, so every later column letter
                    // refers to the new layout.
                    DeleteWorksheetRange((Worksheet)xlApp.ActiveSheet, "A:A", Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    FreezeAtRow(xlApp, (Worksheet)xlApp.ActiveSheet, "5:5");
                    MessageBox.Show("02_1表整理完毕！", MiravikInfo.ProductName);
                    break;
                // Case for the 01 table. It has the same shape as above, but column F (6) is the
                // key for both the blank check and the label check.
                case "btnTW01":
                    string strType = "";
                    if (GetRangeValue(((Worksheet)xlApp.ActiveSheet), "B2") == null)
                    {
                        strType = "Sorry";
                    }
                    else
                    {
                        strType = Convert.ToString(GetRangeValue((Worksheet)xlApp.ActiveSheet, "B2"));
                    }
                    // `.{1}` allows exactly one character between the first two title characters.
                    Regex rr0 = new Regex("^总.{1}算表.*$");
                    if (!rr0.IsMatch(strType))
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        break;
                    }
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 6; i--)
                    {
                        if (IsBlankValue(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 6)))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);

                    }
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 6; i--)
                    {
                        if (ValueEqualsText(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 6), "工程或费用名称"))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                    }
                    DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), 1);
                    // Both areas are given in one address, so G names the column as it stands
                    // before A is removed.
                    DeleteWorksheetRange((Worksheet)xlApp.ActiveSheet, "A:A,G:G", Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    FreezeAtRow(xlApp, (Worksheet)xlApp.ActiveSheet, "5:5");
                    MessageBox.Show("01表整理完毕！", MiravikInfo.ProductName);
                    break;
                // Case for the 02 table. Data starts at row 7 here, and column C is the key.
                case "btnTW02":
                    string strType0 = "";
                    if (GetRangeValue(((Worksheet)xlApp.ActiveSheet), "B2") == null)
                    {
                        strType0 = "Sorry";
                    }
                    else
                    {
                        strType0 = Convert.ToString(GetRangeValue((Worksheet)xlApp.ActiveSheet, "B2"));
                    }
                    Regex rr2 = new Regex("^人工、材料、机械台班数量汇总表.*$");
                    if (!rr2.IsMatch(strType0))
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        ((Microsoft.Office.Interop.Excel.Application)xlApp).ScreenUpdating = true;
                        break;
                    }
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 7; i--)
                    {
                        if (IsBlankValue(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3)))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                    }
                    for (int i =GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 7; i--)
                    {
                        if (ValueEqualsText(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3), "规格名称"))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                    }
                    DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), 1);
                    // Five column areas go in one delete call. All the letters refer to the sheet
                    // as it is before the deletion.
                    DeleteWorksheetRange((Worksheet)xlApp.ActiveSheet, "A:A,G:G,M:M,S:S,U:U", Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    // Runs after the deletions, so E:O means the columns as shifted left.
                    SetColumnWidth((Worksheet)xlApp.ActiveSheet, "E:O", 8);
                    // Freezes at 6:6 rather than 5:5, because this table's data began one row
                    // lower.
                    FreezeAtRow(xlApp, (Worksheet)xlApp.ActiveSheet, "6:6");
                    MessageBox.Show("02表整理完毕！", MiravikInfo.ProductName);
                    break;
                // Case for the 03 table. Data starts at row 10, and column C is the key.
                case "btnTW03":
                    string strType10 = "";
                    if (GetRangeValue(((Worksheet)xlApp.ActiveSheet), "B2") == null)
                    {
                        strType10 = "Sorry";
                    }
                    else
                    {
                        strType10 = Convert.ToString(GetRangeValue((Worksheet)xlApp.ActiveSheet, "B2"));
                    }
                    Regex rr10 = new Regex("^建筑安装工程费计算表.*$");
                    if (!rr10.IsMatch(strType10))
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        break;
                    }
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 10; i--)
                    {
                        if (IsBlankValue(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3)))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                    }
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 10; i--)
                    {
                        if (ValueEqualsText(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3), "工程名称"))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                        // Also drops rows whose columns B, C and D read "1", "2" and "3". A null
                        // cell converts to "" and never matches. This check runs in the same
                        // iteration as the label check, so if that row was just deleted, it tests
                        // the row that moved up into position i.
                        if (Convert.ToString(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 2)) == "1" && Convert.ToString(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3)) == "2" && Convert.ToString(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 4)) == "3")
                        {
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                        }
                    }
                    DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), 1);
                    DeleteWorksheetRange((Worksheet)xlApp.ActiveSheet, "A:A,G:G,L:L,P:P,R:R,T:T", Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    SetColumnWidth((Worksheet)xlApp.ActiveSheet, "D:O", 10);
                    // Freezes at 9:9 because row 1 was removed from a table whose data began at
                    // row 10.
                    FreezeAtRow(xlApp, (Worksheet)xlApp.ActiveSheet, "9:9");
                    MessageBox.Show("03表整理完毕！", MiravikInfo.ProductName);
                    break;
                // Case for the 04 rate table, which uses the row-10 layout and key column C like
                // 03.
                case "btnTW04":
                    string strType1 = "";
                    if (GetRangeValue(((Worksheet)xlApp.ActiveSheet), "B2") == null)
                    {
                        strType1 = "Sorry";
                    }
                    else
                    {
                        strType1 = Convert.ToString(GetRangeValue((Worksheet)xlApp.ActiveSheet, "B2"));
                    }
                    Regex rr = new Regex("^其他工程费及间接费综合费率计算表.*$");
                    if (!rr.IsMatch(strType1))
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        break;
                    }
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 10; i--)
                    {
                        if (IsBlankValue(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3)))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                    }
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 10; i--)
                    {
                        if (ValueEqualsText(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3), "工程类别"))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                    }
                    DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), 1);
                    DeleteWorksheetRange((Worksheet)xlApp.ActiveSheet, "A:A,I:I", Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    // The narrow 4.5 width is applied only when A8's font size is exactly 8. Any
                    // other size leaves the widths as they are.
                    if (GetRangeFontSize(((Worksheet)xlApp.ActiveSheet), "A8") == 8)
                        SetColumnWidth((Worksheet)xlApp.ActiveSheet, "C:AA", 4.5);
                    FreezeAtRow(xlApp, (Worksheet)xlApp.ActiveSheet, "9:9");
                    MessageBox.Show("04表整理完毕！", MiravikInfo.ProductName);
                    break;
                // Case for the 04_1 table. It has the same layout as 04, plus the "1/2/3" row
                // removal used in 03.
                case "btnTW04_1":
                    string strType1_1 = "";
                    if (GetRangeValue(((Worksheet)xlApp.ActiveSheet), "B2") == null)
                    {
                        strType1_1 = "Sorry";
                    }
                    else
                    {
                        strType1_1 = Convert.ToString(GetRangeValue((Worksheet)xlApp.ActiveSheet, "B2"));
                    }
                    Regex rr1_1 = new Regex("^其他工程费及间接费费用计算表.*$");
                    if (!rr1_1.IsMatch(strType1_1))
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        break;
                    }
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 10; i--)
                    {
                        if (IsBlankValue(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3)))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                    }
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 10; i--)
                    {
                        if (ValueEqualsText(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3), "项目名称"))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                        if (Convert.ToString(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 2)) == "1" && Convert.ToString(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3)) == "2" && Convert.ToString(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 4)) == "3")
                        {
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                        }
                    }
                    DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), 1);
                    // A, K and AD are removed together, named by their positions before the
                    // deletion.
                    DeleteWorksheetRange((Worksheet)xlApp.ActiveSheet, "A:A,K:K,AD:AD", Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    SetColumnWidth((Worksheet)xlApp.ActiveSheet, "C:AA", 5.71);
                    FreezeAtRow(xlApp, (Worksheet)xlApp.ActiveSheet, "9:9");
                    MessageBox.Show("04_1表整理完毕！", MiravikInfo.ProductName);
                    break;
                // Case for the 06 table. Data starts at row 6 with key column C, and it removes A
                // and the three columns G through I.
                case "btnTW06":
                    string strType2 = "";
                    if (GetRangeValue(((Worksheet)xlApp.ActiveSheet), "B2") == null)
                    {
                        strType2 = "Sorry";
                    }
                    else
                    {
                        strType2 = Convert.ToString(GetRangeValue((Worksheet)xlApp.ActiveSheet, "B2"));
                    }
                    Regex rr2_0 = new Regex("^工程建设其他费用及回收金额计算表.*$");
                    if (!rr2_0.IsMatch(strType2))
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        break;
                    }
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 6; i--)
                    {
                        if (IsBlankValue(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3)))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                    }
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 6; i--)
                    {
                        if (ValueEqualsText(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3), "费用名称及回收金额项目"))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                    }
                    DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), 1);
                    DeleteWorksheetRange((Worksheet)xlApp.ActiveSheet, "A:A,G:I", Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    FreezeAtRow(xlApp, (Worksheet)xlApp.ActiveSheet, "5:5");
                    MessageBox.Show("06表整理完毕！", MiravikInfo.ProductName);
                    break;
                // The 07 table is handled by OrganizeToone9Table07 with false as its second
                // argument, rather than inline.
                case "btnTW07":
                    OrganizeToone9Table07(xlApp, false);
                    break;
                // Case for comparison tables. The title pattern accepts the text anywhere in B2,
                // and B2's prefix then picks one of two layouts.
                case "btnTW16":
                    string strType2_2 = "";
                    if (GetRangeValue(((Worksheet)xlApp.ActiveSheet), "B2") == null)
                    {
                        strType2_2 = "Sorry";
                    }
                    else
                    {
                        strType2_2 = Convert.ToString(GetRangeValue((Worksheet)xlApp.ActiveSheet, "B2"));
                    }
                    Regex rr2_2 = new Regex("^.*对比表.*$");
                    if (!rr2_2.IsMatch(strType2_2))
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        break;
                    }
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 6; i--)
                    {
                        // Chooses the key column from B2's prefix: column C for one layout, column
                        // F for the other. B2 is read on every pass, but it cannot change here
                        // because rows above row 6 are never deleted.
                        if (StartsWithText(GetCellValue(((Worksheet)xlApp.ActiveSheet), 2, 2), "清单对比表"))
                        {
                            if (IsBlankValue(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3)))
                                DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                        }
                        else
                        {
                            if (IsBlankValue(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 6)))
                                DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                        }
                    }
                    // The second pass picks the label to remove using the same B2 test, together
                    // with the matching key column.
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 6; i--)
                    {
                        if (StartsWithText(GetCellValue(((Worksheet)xlApp.ActiveSheet), 2, 2), "清单对比表"))
                        {
                            if (ValueEqualsText(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3), "细目名称"))
                                DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                        }
                        else
                        {
                            if (ValueEqualsText(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 6), "工程或费用名称"))
                                DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                        }
                    }
                    // Deleting row 1 moves the old B2 to B1, which is why the next check reads row
                    // 1, column 2.
                    DeleteWorksheetRange((Worksheet)xlApp.ActiveSheet, "1:1");
                    // The two layouts need different column sets removed. Each set is one address,
                    // so its letters refer to the positions before the deletion.
                    if (StartsWithText(GetCellValue(((Worksheet)xlApp.ActiveSheet), 1, 2), "清单对比表"))
                        DeleteWorksheetRange((Worksheet)xlApp.ActiveSheet, "A:A,F:F,K:K,M:M,O:O,Q:R", Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    else
                        DeleteWorksheetRange((Worksheet)xlApp.ActiveSheet, "A:A,I:I,N:N,P:P,R:R,T:U", Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    // Column A has just been deleted, so the title that started in B2 is now in
                    // A1. That is why this check reads column 1 and not column 2.
                    if (StartsWithText(GetCellValue(((Worksheet)xlApp.ActiveSheet), 1, 1), "清单对比表"))
                        SetColumnWidth((Worksheet)xlApp.ActiveSheet, "D:K", 12);
                    else
                        SetColumnWidth((Worksheet)xlApp.ActiveSheet, "G:N", 12);
                    FreezeAtRow(xlApp, (Worksheet)xlApp.ActiveSheet, "5:5");
                    MessageBox.Show("16表整理完毕！", MiravikInfo.ProductName);
                    break;
                #endregion
                #region 标表
                // Case for the 【标表2】 bill-of-quantities table. It checks two cells: B2 for the
                // title and B5 for a column label.
                case "btnTWBiaobiao2":
                    #region 【标表2】工程量清单表整理
                    string strType3 = "";
                    if (GetRangeValue(((Worksheet)xlApp.ActiveSheet), "B2") == null)
                    {
                        strType3 = "Sorry";
                    }
                    else
                    {
                        strType3 = Convert.ToString(GetRangeValue((Worksheet)xlApp.ActiveSheet, "B2"));
                    }

                    string strType4 = "";
                    if (GetRangeValue(((Worksheet)xlApp.ActiveSheet), "B5") == null)
                    {
                        strType4 = "Sorry";
                    }
                    else
                    {
                        strType4 = Convert.ToString(GetRangeValue((Worksheet)xlApp.ActiveSheet, "B5"));
                    }
                    Regex rr3 = new Regex("^工程量清单表.*$");
                    // B5 must end with the given text, and anything may come before it.
                    Regex rr4 = new Regex(@"(.*)目号$");
                    if (!rr3.IsMatch(strType3) || !rr4.IsMatch(strType4))
                    {
                        MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                        break;
                    }

                    // Blank rows are judged by column C from row 6 down. The label pass then also
                    // drops rows carrying either of two alternative label texts.
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 6; i--)
                    {
                        if (IsBlankValue(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3)))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                    }
                    for (int i = GetUsedRangeRowCount((Worksheet)xlApp.ActiveSheet); i >= 6; i--)
                    {
                        if (ValueEqualsText(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3), "细目名称") || ValueEqualsText(GetCellValue(((Worksheet)xlApp.ActiveSheet), i, 3), "子目名称"))
                            DeleteWorksheetRow(((Worksheet)xlApp.ActiveSheet), i);
                    }
                    DeleteWorksheetRange((Worksheet)xlApp.ActiveSheet, "H:I");
                    DeleteWorksheetRange((Worksheet)xlApp.ActiveSheet, "A:A");
                    DeleteWorksheetRange((Worksheet)xlApp.ActiveSheet, "4:4");
                    DeleteWorksheetRange((Worksheet)xlApp.ActiveSheet, "1:1");
                    // Declared outside the try block so the finally block can release it even when
                    // formatting throws.
                    Range range = null;
                    try
                    {
                        // 使用 Worksheet 对象的 UsedRange 属性获取
                        Worksheet activeSheet = (Worksheet)xlApp.ActiveSheet;
                        // Everything below acts on the used range as it stands after the row and
                        // column deletions.
                        range = activeSheet?.UsedRange;

                        // Sizes each column to fit the contents that remain.
                        range.Columns.AutoFit();

                        // Diagonal lines are cleared first, so only the grid set below shows.
                        range.Borders[XlBordersIndex.xlDiagonalDown].LineStyle = XlLineStyle.xlLineStyleNone;
                        range.Borders[XlBordersIndex.xlDiagonalUp].LineStyle = XlLineStyle.xlLineStyleNone;

                        // The next blocks give all four outer edges, and the inside lines in both
                        // directions, the same thin continuous style, which draws a full grid over
                        // the used range.
                        range.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous;
                        range.Borders[XlBordersIndex.xlEdgeBottom].ColorIndex = 0;
                        range.Borders[XlBordersIndex.xlEdgeBottom].TintAndShade = 0;
                        range.Borders[XlBordersIndex.xlEdgeBottom].Weight = XlBorderWeight.xlThin;

                        range.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = XlLineStyle.xlContinuous;
                        range.Borders[XlBordersIndex.xlEdgeLeft].ColorIndex = 0;
                        range.Borders[XlBordersIndex.xlEdgeLeft].TintAndShade = 0;
                        range.Borders[XlBordersIndex.xlEdgeLeft].Weight = XlBorderWeight.xlThin;

                        range.Borders[XlBordersIndex.xlEdgeRight].LineStyle = XlLineStyle.xlContinuous;
                        range.Borders[XlBordersIndex.xlEdgeRight].ColorIndex = 0;
                        range.Borders[XlBordersIndex.xlEdgeRight].TintAndShade = 0;
                        range.Borders[XlBordersIndex.xlEdgeRight].Weight = XlBorderWeight.xlThin;

                        range.Borders[XlBordersIndex.xlEdgeTop].LineStyle = XlLineStyle.xlContinuous;
                        range.Borders[XlBordersIndex.xlEdgeTop].ColorIndex = 0;
                        range.Borders[XlBordersIndex.xlEdgeTop].TintAndShade = 0;
                        range.Borders[XlBordersIndex.xlEdgeTop].Weight = XlBorderWeight.xlThin;

                        range.Borders[XlBordersIndex.xlInsideVertical].LineStyle = XlLineStyle.xlContinuous;
                        range.Borders[XlBordersIndex.xlInsideVertical].ColorIndex = 0;
                        range.Borders[XlBordersIndex.xlInsideVertical].TintAndShade = 0;
                        range.Borders[XlBordersIndex.xlInsideVertical].Weight = XlBorderWeight.xlThin;

                        range.Borders[XlBordersIndex.xlInsideHorizontal].LineStyle = XlLineStyle.xlContinuous;
                        range.Borders[XlBordersIndex.xlInsideHorizontal].ColorIndex = 0;
                        range.Borders[XlBordersIndex.xlInsideHorizontal].TintAndShade = 0;
                        range.Borders[XlBordersIndex.xlInsideHorizontal].Weight = XlBorderWeight.xlThin;
                    }
                    finally
                    {
                        // 最后释放引用
                        ReleaseComObject(range);
                    }
                    // Two rows above the data were removed, so the freeze now sits at row 4.
                    FreezeAtRow(xlApp, (Worksheet)xlApp.ActiveSheet, "4:4");
                    MessageBox.Show("【标表2】工程量清单表整理完毕！", MiravikInfo.ProductName);
                    break;
                #endregion
                // Rebuilds the "出版在此" sheet from the "数据单" sheet. The user chooses either to clear
                // and refill it, or only to clear it.
                case "btnTWClearTemplate":
                    #region 整理同望El模板
                    // Defaults to mode 1. It is replaced only by a valid 1 or 2 from the input
                    // box.
                    byte IntputType = 1;         //选择复制方式
                    // Output row cursor for the target sheet. It starts at 2, so row 1 is kept,
                    // and it moves down only when a row is copied.
                    int i1 = 2;
                    string strinput = "false";
                    try
                    {
                        // Excel's InputBox with Type 1 asks for a number, and it returns False
                        // when cancelled. Converted to text, that becomes "False".
                        strinput = Convert.ToString(xlApp.InputBox("输入1：清空内容并重新写入；" + Environment.NewLine + "输入2：仅清空内容。", "整理同望El模板", 1, Type: 1));
                        // A cancel leaves the whole method with return, not just the switch case.
                        if (strinput == "False" || strinput == "false")
                        { return; }
                        if (Convert.ToDouble(strinput) == 1 || Convert.ToDouble(strinput) == 2)
                            IntputType = Convert.ToByte(strinput);
                        else
                        {
                            MessageBox.Show("输入有误.请重新输入操作选项" + Environment.NewLine + "只能输入1或者2.");
                            break;
                        }
                    }
                    catch
                    {
                        MessageBox.Show("输入有误.请重新输入操作选项" + Environment.NewLine + "只能输入1或者2.");
                        break;
                    }
                    // Both sheets are looked up by name in the active workbook. If either one is
                    // missing, nothing is changed.
                    Workbook workbook = xlApp.ActiveWorkbook;

                    Worksheet worksheet = GetWorksheetByName(workbook, "出版在此");
                    Worksheet worksheet2 = GetWorksheetByName(workbook, "数据单");
                    if (worksheet == null || worksheet2 == null)
                    {
                        MessageBox.Show("当前工作簿缺少“数据单”或“出版在此”工作表。", MiravikInfo.ProductName);
                        break;
                    }
                    // Clears A2:Z2000 of the target in both modes and leaves row 1. In mode 2 the
                    // case ends here.
                    ClearWorksheetRange(worksheet, "A2:Z2000");
                    if (IntputType == 2)
                    {
                        break;
                    }
                    // The count of non-empty cells in column G of the source sheet is used as the
                    // last source row to read, starting from row 2.
                    int count = CountNonEmptyInColumnByValue2(worksheet2, "G");
                    // Only shows a message if H2 of the target still holds a value after clearing.
                    // It does not stop the copy.
                    if ((GetCellValue(worksheet, 2, 8)) != null)
                    { MessageBox.Show("请先清空"); }
                    for (int i = 2; i <= count; ++i)
                    {
                        if (Convert.ToString(GetCellValue(worksheet2, i, 9)) != "" && Convert.ToDouble(GetCellValue(worksheet2, i, 9)) != 0)
                        {
                            // Copies columns A through N (1–14) one cell at a time.
                            for (int i2 = 1; i2 <= 14; i2++)
                            { SetCellValue(worksheet, i1, i2, GetCellValue(worksheet2, i, i2)); }
                            i1++;
                        }
                    }
                    // Activates the target sheet so that the rebuilt table is what the user sees.
                    worksheet.Select();
                    MessageBox.Show("导入成功！", MiravikInfo.ProductName);

                    break;

                    #endregion
                #endregion
            }
        }

    }
}
