/*
 * Cleans up Excel worksheets of cost tables exported from estimating software, working on the
 * active workbook through Excel interop. XJTW picks one routine by control id; most routines check
 * fixed header text, delete unwanted rows from the bottom up, freeze panes and report with a
 * message box. Two routines, the XJTW 07 branch and OrganizeToone9Table07, read the sheet as one
 * array, turn its two side-by-side column groups into rows, sort them and write them to a new
 * sheet named "07表". The write branch copies priced rows from one named sheet to another.
 * CleanToone9Table first marks empty columns and repeated heading rows, then deletes them from the
 * highest index down so pending indexes do not shift.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Miravik.Common;
using Miravik.Excel;
using Microsoft.Office.Interop.Excel;
using WinForms = System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace EvvoTec.Component
{
    /// <summary>
    /// 表格整理
    /// </summary>
    public partial class CostTableFomatterComponent
    {
        /// <summary>
        /// XJTW表单整理( XJTW.XJTW_ExcelVB)
        /// </summary>
        /// <param name="controlId"></param>
        public void XJTW(string controlId)
        {
            // When this check fails the method returns at once, with no message and no change to
            // the sheet.
            if (!IsLegacyFormatterRangeSupported())
            {
                return;
            }

            // Each case stands alone and reads the active sheet at the moment it runs. An id that
            // matches no case falls to default and does nothing.
            switch (controlId)
            {
                case "btnXJTW01":
                    {
                        var xLApplication = Globals.ThisAddIn.Application;
                        var tiaojiaSheet = xLApplication.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                        Regex regexTaitou1 = new Regex("^项$");
                        Regex regexTaitou2 = new Regex("^目$");
                        Regex regexTaitou3 = new Regex("^节$");
                        Regex regexBzChaoSong1 = new Regex(@"^编制：(.*)$");

                        // All three heading cells must hold exactly the single characters shown.
                        // The fallback text "Sorry" matches none of the anchored patterns, so a
                        // cell whose text cannot be read fails the check.
                        if (!(
                            regexTaitou1.IsMatch(GetRangeTextOrFallback(tiaojiaSheet, "A4", "Sorry"))
                            && regexTaitou2.IsMatch(GetRangeTextOrFallback(tiaojiaSheet, "B4", "Sorry"))
                            && regexTaitou3.IsMatch(GetRangeTextOrFallback(tiaojiaSheet, "C4", "Sorry"))))
                        {
                            WinForms.MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                            return;
                        }

                        // The row count is used as the last row. The loop runs upward so that
                        // deleting row i moves only rows already visited, and it stops at row 5,
                        // so rows 1–4 are never deleted.
                        var usedRangeLastRow = GetUsedRangeRowCount(tiaojiaSheet);
                        for (int i = usedRangeLastRow; i >= 5; i--)
                        {
                            // The name in column E is read once, before any deletion. All three
                            // tests therefore check the value the row had at the start of this
                            // pass.
                            var cLong = GetCellValue(tiaojiaSheet, i, 5);
                            if (IsBlankValue(cLong))
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                            if (ValueEqualsText(cLong, "工程或费用名称"))
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                            if (regexBzChaoSong1.IsMatch(System.Convert.ToString(cLong)))
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                        }

                        // Row 5 is the same row as the loop's lower bound, which is the first data
                        // row.
                        FreezeAtRow(xLApplication, tiaojiaSheet, "5:5");
                        WinForms.MessageBox.Show("XJTW2008软件01表整理完毕！", MiravikInfo.ProductName);
                        break;
                    }
                case "btnXJTW02":
                    {
                        var xLApplication = Globals.ThisAddIn.Application;
                        var tiaojiaSheet = xLApplication.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                        Regex regexTaitou1 = new Regex("^人工、主要材料、机械台班数量汇总表$");
                        if (!regexTaitou1.IsMatch(GetRangeTextOrFallback(tiaojiaSheet, "A1", "Sorry")))
                        {
                            WinForms.MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                            return;
                        }

                        var usedRangeLastRow = GetUsedRangeRowCount(tiaojiaSheet);
                        // In this table data starts at row 8, and column B decides which rows go:
                        // blank names and repeated column-heading rows.
                        for (int i = usedRangeLastRow; i >= 8; i--)
                        {
                            var cLong = GetCellValue(tiaojiaSheet, i, 2);
                            if (IsBlankValue(cLong))
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                            if (ValueEqualsText(cLong, "材料规格名称"))
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                        }

                        FreezeAtRow(xLApplication, tiaojiaSheet, "8:8");
                        WinForms.MessageBox.Show("XJTW2008软件02表整理完毕！", MiravikInfo.ProductName);
                        break;
                    }
                case "btnXJTW03":
                    {
                        var xLApplication = Globals.ThisAddIn.Application;
                        var tiaojiaSheet = xLApplication.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                        Regex regexTaitou1 = new Regex("^建筑安装工程费计算表$");
                        if (!regexTaitou1.IsMatch(GetRangeTextOrFallback(tiaojiaSheet, "A1", "Sorry")))
                        {
                            WinForms.MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                            return;
                        }

                        var usedRangeLastRow = GetUsedRangeRowCount(tiaojiaSheet);
                        // Data starts at row 10 here. Apart from blank and repeated heading rows,
                        // the loop also removes the row that only numbers the columns, where A to
                        // D read 1, 2, 3, 4.
                        for (int i = usedRangeLastRow; i >= 10; i--)
                        {
                            var cLong = GetCellValue(tiaojiaSheet, i, 2);
                            if (IsBlankValue(cLong))
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                            if (ValueEqualsText(GetCellValue(tiaojiaSheet, i, 1), "1")
                            && ValueEqualsText(cLong, "2")
                            && ValueEqualsText(GetCellValue(tiaojiaSheet, i, 3), "3")
                            && ValueEqualsText(GetCellValue(tiaojiaSheet, i, 4), "4"))
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                            if (ValueEqualsText(cLong, "工程名称"))
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                        }

                        FreezeAtRow(xLApplication, tiaojiaSheet, "10:10");
                        WinForms.MessageBox.Show("XJTW2008软件03表整理完毕！", MiravikInfo.ProductName);
                        break;
                    }
                case "btnXJTW04_1":
                    {
                        var xLApplication = Globals.ThisAddIn.Application;
                        var tiaojiaSheet = xLApplication.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                        Regex regexTaitou1 = new Regex("^其他工程费、间接费综合费用计算表$");
                        if (!regexTaitou1.IsMatch(GetRangeTextOrFallback(tiaojiaSheet, "A1", "Sorry")))
                        {
                            WinForms.MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                            return;
                        }

                        var usedRangeLastRow = GetUsedRangeRowCount(tiaojiaSheet);
                        // This layout starts data at row 11 and numbers its columns in A, B, E and
                        // F, so a row is removed only when those four cells read 1, 2, 3, 4.
                        for (int i = usedRangeLastRow; i >= 11; i--)
                        {
                            var cLong = GetCellValue(tiaojiaSheet, i, 2);
                            if (IsBlankValue(cLong))
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                            if (ValueEqualsText(GetCellValue(tiaojiaSheet, i, 1), "1")
                            && ValueEqualsText(cLong, "2")
                            && ValueEqualsText(GetCellValue(tiaojiaSheet, i, 5), "3")
                            && ValueEqualsText(GetCellValue(tiaojiaSheet, i, 6), "4"))
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                            if (ValueEqualsText(cLong, "工程名称"))
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                        }
                        FreezeAtRow(xLApplication, tiaojiaSheet, "11:11");
                        WinForms.MessageBox.Show("XJTW2008软件04_1表整理完毕！", MiravikInfo.ProductName);
                        break;
                    }
                case "btnXJTW06":
                    {
                        var xLApplication = Globals.ThisAddIn.Application;
                        var tiaojiaSheet = xLApplication.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                        Regex regexTaitou1 = new Regex("^工程建设其他费用及回收金额计算表$");
                        Regex regexBzChaoSong1 = new Regex(@"^编制：(.*)$");

                        if (!regexTaitou1.IsMatch(GetRangeTextOrFallback(tiaojiaSheet, "A1", "Sorry")))
                        {
                            WinForms.MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                            return;
                        }

                        var usedRangeLastRow = GetUsedRangeRowCount(tiaojiaSheet);
                        // Column B decides each row here. Rows with an empty B, a repeated
                        // heading, or a line starting with 编制： are deleted.
                        for (int i = usedRangeLastRow; i >= 5; i--)
                        {
                            var cLong = GetCellValue(tiaojiaSheet, i, 2);
                            if (IsBlankValue(cLong))
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                            if (ValueEqualsText(cLong, "费用名称及回收金额项目"))
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                            if (regexBzChaoSong1.IsMatch(System.Convert.ToString(cLong)))
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                        }

                        FreezeAtRow(xLApplication, tiaojiaSheet, "5:5");
                        WinForms.MessageBox.Show("XJTW2008软件06表整理完毕！", MiravikInfo.ProductName);
                        break;
                    }
                case "btnXJTW07":
                    {
                        var xLApplication = Globals.ThisAddIn.Application;
                        var xLWorkbook = xLApplication.ActiveWorkbook;
                        // This branch uses a direct cast, so a non-worksheet active sheet throws
                        // InvalidCastException instead of yielding null.
                        var tiaojiaSheet = (Microsoft.Office.Interop.Excel.Worksheet)xLApplication.ActiveSheet;
                        Regex regexTaitou1 = new Regex("^人工、材料、机械台班单价汇总表$");
                        Regex regexTaitou2 = new Regex("^序号$");

                        if (!(
                            regexTaitou1.IsMatch(GetRangeTextOrFallback(tiaojiaSheet, "A1", "Sorry"))
                            && regexTaitou2.IsMatch(GetRangeTextOrFallback(tiaojiaSheet, "A4", "Sorry"))))
                        {
                            WinForms.MessageBox.Show("请选择正确的表格！");
                            return;
                        }

                        // With both position arguments missing, Excel inserts the new sheet before
                        // the active sheet. Excel rejects a name that another sheet in the
                        // workbook already uses, so a second run needs the old "07表" sheet removed
                        // or renamed first.
                        var tempSheet = (Microsoft.Office.Interop.Excel.Worksheet)xLWorkbook.Worksheets.Add(Missing.Value, Missing.Value, 1, Excel.XlSheetType.xlWorksheet);
                        tempSheet.Name = "07表";
                        var usedRangeLastRow = GetUsedRangeRowCount(tiaojiaSheet);
                        // Reading A1:M in one call gives an array whose row i and column j are
                        // sheet row i and column j. All later reads come from memory instead of
                        // per-cell calls.
                        object sourceValues = GetRangeValue(tiaojiaSheet, "A1:M" + usedRangeLastRow);

                        var rows = new List<object[]>();

                        // The source lists items in two blocks side by side, A–F on the left and
                        // H–M on the right. Only rows whose first-column value is a positive
                        // number qualify, so blanks, text headings and zeros are skipped. For
                        // example, a row with A6 = 3 becomes [D6, B6, C6, E6, F6, null, 3].
                        for (int i = 5; i <= usedRangeLastRow; i++)
                        {
                            var length = GetTooneCellValue(sourceValues, i, 1);
                            if (IsPositiveNumericValue(length))
                            {
                                rows.Add(new[] {
                                    GetTooneCellValue(sourceValues, i, 4),
                                    GetTooneCellValue(sourceValues, i, 2),
                                    GetTooneCellValue(sourceValues, i, 3),
                                    GetTooneCellValue(sourceValues, i, 5),
                                    GetTooneCellValue(sourceValues, i, 6),
                                    null,
                                    length
                                });
                            }
                        }

                        // Items from the right-hand block are added after all left-hand items.
                        // Their order is only settled by the sort that follows.
                        for (int i = 5; i <= usedRangeLastRow; i++)
                        {
                            var length = GetTooneCellValue(sourceValues, i, 8);
                            if (IsPositiveNumericValue(length))
                            {
                                rows.Add(new[] {
                                    GetTooneCellValue(sourceValues, i, 11),
                                    GetTooneCellValue(sourceValues, i, 9),
                                    GetTooneCellValue(sourceValues, i, 10),
                                    GetTooneCellValue(sourceValues, i, 12),
                                    GetTooneCellValue(sourceValues, i, 13),
                                    null,
                                    length
                                });
                            }
                        }

                        // The array has four rows more than there are items. Rows 0–2 copy the
                        // three title lines from A1:A3 and row 3 holds the fixed labels. Columns F
                        // and G of the label row stay empty.
                        var outputValues = new object[rows.Count + 4, 7];
                        outputValues[0, 0] = GetTooneCellValue(sourceValues, 1, 1);
                        outputValues[1, 0] = GetTooneCellValue(sourceValues, 2, 1);
                        outputValues[2, 0] = GetTooneCellValue(sourceValues, 3, 1);
                        outputValues[3, 0] = "代号";
                        outputValues[3, 1] = "名称";
                        outputValues[3, 2] = "单位";
                        outputValues[3, 3] = "预算价格";
                        outputValues[3, 4] = "备注";

                        // Item k goes to array row k + 4, which is sheet row k + 5. Each item
                        // array has seven entries, the same as the output width.
                        for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                        {
                            var values = rows[rowIndex];
                            for (int columnIndex = 0; columnIndex < values.Length; columnIndex++)
                            {
                                outputValues[rowIndex + 4, columnIndex] = values[columnIndex];
                            }
                        }

                        // The address matches the array size exactly; for example, 10 items give
                        // A1:G14.
                        SetRangeValue(tempSheet, "A1:G" + (rows.Count + 4), outputValues);
                        // Column G exists only to carry each item's source serial into this sort
                        // call. Deleting it afterwards leaves the six columns A–F.
                        SortTooneOutputByHelperColumn(tempSheet, 5, "A", "G", "B", "G");
                        DeleteWorksheetRange(tempSheet, "G:G");
                        AutoFitWorksheetColumns(tempSheet, "B:E");
                        FreezeAtRow(xLApplication, tempSheet, "5:5");
                        WinForms.MessageBox.Show("XJTW2008软件07表整理完毕！", MiravikInfo.ProductName);
                        break;
                    }
                case "btnXJTW08_1":
                    {
                        var xLApplication = Globals.ThisAddIn.Application;
                        var tiaojiaSheet = xLApplication.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                        // The groups between characters let the title contain spacing characters
                        // between its letters. The second accepted title is checked by a plain
                        // string comparison.
                        Regex regexTaitou1 = new Regex(@"^建(.*)筑(.*)安(.*)装(.*)工(.*)程(.*)费(.*)计(.*)算(.*)数(.*)据(.*)表$");
                        Regex regexBzChaoSong1 = new Regex(@"^路线或桥梁长度(.*)$");
                        Regex regexBzChaoSong2 = new Regex(@"^建设项目名称(.*)$");
                        Regex regexBzChaoSong3 = new Regex(@"^(编制：.*)$");

                        var titleText = GetRangeTextOrFallback(tiaojiaSheet, "A1", "Sorry");
                        if (!regexTaitou1.IsMatch(titleText) && titleText != "工程量清单计算数据表")
                        {
                            WinForms.MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                            return;
                        }
                        var usedRangeLastRow = GetUsedRangeRowCount(tiaojiaSheet);
                        // Rows from 6 down are kept unless one of these holds: the whole row A:O
                        // is empty; column A repeats a heading, the title or a project-info line;
                        // or column D or E starts with 编制：.
                        for (int i = usedRangeLastRow; i >= 6; i--)
                        {
                            var cLong = GetCellValue(tiaojiaSheet, i, 1);
                            var cBzChaosong1 = GetCellValue(tiaojiaSheet, i, 4);
                            var cBzChaosong2 = GetCellValue(tiaojiaSheet, i, 5);

                            if (!HasAnyValueByValue2(tiaojiaSheet.Range["A" + i + ":O" + i])
                            || (cLong != null
                                && (ValueEqualsText(cLong, "项的")
                                || ValueEqualsText(cLong, "代号")
                                || regexTaitou1.IsMatch(System.Convert.ToString(cLong))
                                || ValueEqualsText(cLong, "工程量清单计算数据表")
                                || regexBzChaoSong1.IsMatch(System.Convert.ToString(cLong))
                                || regexBzChaoSong2.IsMatch(System.Convert.ToString(cLong))))
                            || (cBzChaosong1 != null && regexBzChaoSong3.IsMatch(System.Convert.ToString(cBzChaosong1)))
                            || (cBzChaosong2 != null && regexBzChaoSong3.IsMatch(System.Convert.ToString(cBzChaosong2)))
                            )
                            {
                                DeleteWorksheetRow(tiaojiaSheet, i);
                            }
                        }
                        DeleteWorksheetRange(tiaojiaSheet, "B:B,D:D,F:F,I:I", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                        SetColumnWidth(tiaojiaSheet, "A:E", 3.75);
                        FreezeAtRow(xLApplication, tiaojiaSheet, "6:6");
                        WinForms.MessageBox.Show("XJTW2008软件08_1表整理完毕！", MiravikInfo.ProductName);
                        break;
                    }
                case "btnXJTWBiaobiao2":
                    {
                        var xLApplication = Globals.ThisAddIn.Application;
                        var tiaojiaSheet = xLApplication.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                        // The sheet counts as a 标表 only when A5 ends with 目号.
                        var cTaitou1 = GetRangeTextOrFallback(tiaojiaSheet, "A5", "Sorry");

                        Regex regexTaitou1 = new Regex(@"(.*)目号$");

                        if (!regexTaitou1.IsMatch(cTaitou1))
                        {
                            WinForms.MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                            return;
                        }
                        var sheet = tiaojiaSheet;
                        //删除空白行
                        int hang1 = Convert.ToInt32(GetLastDataRowByColumn(sheet, "A", 5));
                        for (int hang = hang1; hang >= 5; hang--)
                        {
                            object aStr = GetCellValue(sheet, hang, 2);
                            if (aStr == null || System.Convert.ToString(aStr) == "")
                            {
                                // After a deletion, the row that was below moves up to index hang.
                                // If its B text has 目名称 at characters 2–4, as in 项目名称, it is the
                                // rest of a split repeated heading and is deleted too. The length
                                // check keeps Substring(1, 3) in range.
                                DeleteWorksheetRow(sheet, hang);
                                //判断一下删除这半行之后，是不是还有一行完整的重复标题
                                object cs1 = GetCellValue(sheet, hang, 2);
                                if (cs1 != null)
                                {
                                    string str = System.Convert.ToString(cs1);
                                    if (str.Length >= 4)
                                    {
                                        if (str.Substring(1, 3) == "目名称")
                                        {
                                            DeleteWorksheetRow(sheet, hang);
                                        }
                                    }
                                }
                            }
                        }
                        FreezeAtRow(xLApplication, sheet, "6:6");
                        WinForms.MessageBox.Show("XJTW2008软件标表B整理完毕！", MiravikInfo.ProductName);
                        break;
                    }
                case "btnXJTWWrite":
                    {
                        var app = Globals.ThisAddIn.Application;
                        // flag defaults to 1. start is both the first source row to read and the
                        // next target row to write, and it only advances when a row is copied.
                        byte flag = 1;
                        int lastRow = 0;
                        int start = 2;
                        string excelMark = "false";
                        try
                        {
                            // Excel's InputBox with Type 1 accepts only numbers and returns the
                            // boolean False on Cancel. Convert.ToString turns that into "False",
                            // which the next test treats as a silent cancel.
                            excelMark = System.Convert.ToString(app.InputBox(
                                "输入1：清空内容并重新写入；" + Environment.NewLine + "输入2：仅清空内容。",
                                "写入xjtw2008文件(E1-xjtw2008)", 1, Type: 1));
                            if (excelMark == "False" || excelMark == "false")
                            {
                                return;
                            }
                            else if (System.Convert.ToDouble(excelMark) == 1 || System.Convert.ToDouble(excelMark) == 2)
                            {
                                flag = System.Convert.ToByte(excelMark);
                            }
                            else
                            {
                                WinForms.MessageBox.Show("输入有误.请重新输入操作选项" + Environment.NewLine + "只能输入1或者2.");
                                return;
                            }
                        }
                        catch
                        {
                            WinForms.MessageBox.Show("输入有误.请重新输入操作选项" + Environment.NewLine + "只能输入1或者2.");
                            return;
                        }

                        Microsoft.Office.Interop.Excel.Workbook wb = app.ActiveWorkbook;
                        Microsoft.Office.Interop.Excel.Worksheet sheet_2008 = GetWorksheetByName(wb, "出版在此");
                        Microsoft.Office.Interop.Excel.Worksheet sheet_09 = GetWorksheetByName(wb, "数据单");
                        // Work goes on only when both lookups return a sheet: "出版在此" is the target
                        // and "数据单" is the source.
                        if (sheet_2008 == null || sheet_09 == null)
                        {
                            WinForms.MessageBox.Show("当前工作簿缺少“数据单”或“出版在此”工作表。", MiravikInfo.ProductName);
                            return;
                        }

                        // Both modes clear A2:Z2000 and keep row 1. Mode 2 stops right after the
                        // clear.
                        ClearWorksheetRange(sheet_2008, "A2:Z2000");
                        if (flag == 2) { return; }

                        // The count of non-empty cells in column G is used as the last source row.
                        // It equals the real last row only when G is filled from row 1 down with
                        // no gaps.
                        lastRow = CountNonEmptyInColumnByValue2(sheet_09, "G");
                        if (GetCellValue(sheet_2008, 2, 8) != null)
                        {
                            WinForms.MessageBox.Show("请先清空");
                        }

                        for (int i = start; i <= lastRow; i++)
                        {
                            object sheet09JPrice = GetCellValue(sheet_09, i, 9);
                            if (sheet09JPrice != null && System.Convert.ToString(sheet09JPrice) != "" && System.Convert.ToDouble(sheet09JPrice) != 0)
                            {
                                // Columns A through N are copied one cell at a time.
                                for (int column = 1; column <= 14; column++)
                                {
                                    SetCellValue(sheet_2008, start, column, GetCellValue(sheet_09, i, column));
                                }
                                start++;
                            }
                        }

                        // Selecting the target sheet brings it into view after the import.
                        sheet_2008.Select(Missing.Value);
                        WinForms.MessageBox.Show("导入成功！", MiravikInfo.ProductName);

                        break;
                    }
                default:
                    break;
            }
        }
        /// <summary>
        /// Validates the title in B2, reads A1:Q into memory, builds items from two column groups,
        /// and writes headers plus items sorted by serial to a new "07表" sheet. When
        /// removeZeroSerialRows is true, items whose serial was missing, non-numeric or zero are
        /// left out, because all of these are stored as 0.
        /// </summary>
        private void OrganizeToone9Table07(Microsoft.Office.Interop.Excel.Application application, bool removeZeroSerialRows = true)
        {
            Microsoft.Office.Interop.Excel.Workbook workbook = null;
            Microsoft.Office.Interop.Excel.Worksheet sourceSheet = null;
            Microsoft.Office.Interop.Excel.Worksheet tempSheet = null;

            workbook = application.ActiveWorkbook;
            sourceSheet = application.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
            if (workbook == null || sourceSheet == null)
            {
                WinForms.MessageBox.Show("未检测到可整理的工作表。", MiravikInfo.ProductName);
                return;
            }
            // Unlike the XJTW 07 branch, this layout keeps its title in B2, and the pattern allows
            // any text after the title.
            if (!Regex.IsMatch(
                System.Convert.ToString(GetRangeValue(sourceSheet, "B2")) ?? string.Empty,
                "^人工、材料、机械台班单价汇总表.*$"))
            {
                WinForms.MessageBox.Show("请选择正确的表格！", MiravikInfo.ProductName);
                return;
            }

            int lastRow = GetUsedRangeRowCount(sourceSheet);
            // Data items start at row 6, so a sheet with fewer rows has nothing to arrange.
            if (lastRow < 6)
            {
                WinForms.MessageBox.Show("未检测到可整理的数据行。", MiravikInfo.ProductName);
                return;
            }

            // The range reaches column Q because the right-hand group keeps its remark in column
            // 17.
            object sourceValues = GetRangeValue(sourceSheet, "A1:Q" + lastRow);
            List<Toone_07Dto> items = GetToone9Table07Items(sourceValues, lastRow);
            tempSheet = workbook.Worksheets.Add(
                Missing.Value,
                Missing.Value,
                1,
                Excel.XlSheetType.xlWorksheet) as Microsoft.Office.Interop.Excel.Worksheet;
            tempSheet.Name = "07表";

            // The header array is 4×6, matching A1:F4 exactly.
            SetRangeValue(tempSheet, "A1:F4", CreateToone9Table07Headers(sourceValues));

            IEnumerable<Toone_07Dto> outputSource = items;
            if (removeZeroSerialRows)
            {
                // OrderBy is a stable sort, so items with equal serials keep their list order. For
                // example, serials 3, 1, 0, 2 come out as 1, 2, 3 with the 0 removed, or as 0, 1,
                // 2, 3 when zeros are kept.
                outputSource = outputSource.Where(item => item.SrNo != 0);
            }
            var sortedItems = outputSource.OrderBy(item => item.SrNo).ToList();
            // With no items the address would be A5:F4, which Excel reads as rows 4–5 and would
            // reach into the header row, so the write is skipped.
            if (sortedItems.Count > 0)
            {
                SetRangeValue(tempSheet, "A5:F" + (sortedItems.Count + 4), CreateToone9Table07Output(sortedItems));
            }

            AutoFitWorksheetColumns(tempSheet, "B:E");
            FreezeAtRow(application, tempSheet, "5:5");
            WinForms.MessageBox.Show("07表整理完毕！", MiravikInfo.ProductName);
        }

        /// <summary>
        /// Each sheet row from 6 on can yield up to two items, left group first and then right
        /// group, so the list alternates between the groups row by row. Left columns: serial B,
        /// name C, unit D, code E, price F, remark G. Right columns: serial I, name K, unit L, code
        /// M, price O, remark Q.
        /// </summary>
        private static List<Toone_07Dto> GetToone9Table07Items(
            object sourceValues,
            int lastRow)
        {
            var items = new List<Toone_07Dto>();

            for (int row = 6; row <= lastRow; row++)
            {
                AddToone9Table07Item(items, sourceValues, row, 2, 3, 4, 5, 6, 7);
                AddToone9Table07Item(items, sourceValues, row, 9, 11, 12, 13, 15, 17);
            }

            return items;
        }

        /// <summary>
        /// A cell with a blank name or the literal heading 名称 adds no item. A serial or price that
        /// fails the numeric test is stored as 0; for example, the serial text "序号" gives SrNo 0.
        /// </summary>
        private static void AddToone9Table07Item(
            System.Collections.Generic.ICollection<Toone_07Dto> items,
            object sourceValues,
            int row,
            int serialColumn,
            int nameColumn,
            int unitColumn,
            int codeColumn,
            int priceColumn,
            int remarkColumn)
        {
            var name = System.Convert.ToString(GetTooneCellValue(sourceValues, row, nameColumn));
            if (string.IsNullOrWhiteSpace(name) || string.Equals(name, "名称", StringComparison.Ordinal))
            {
                return;
            }

            var serial = GetTooneCellValue(sourceValues, row, serialColumn);
            var price = GetTooneCellValue(sourceValues, row, priceColumn);
            items.Add(new Toone_07Dto
            {
                SrNo = FormatterHelper.IsNumeric(serial) ? System.Convert.ToDecimal(serial) : 0,
                Code = System.Convert.ToString(GetTooneCellValue(sourceValues, row, codeColumn)),
                Name = name,
                Unit = System.Convert.ToString(GetTooneCellValue(sourceValues, row, unitColumn)),
                BudgetedPrice = FormatterHelper.IsNumeric(price) ? System.Convert.ToDecimal(price) : 0,
                Remark = System.Convert.ToString(GetTooneCellValue(sourceValues, row, remarkColumn))
            });
        }

        /// <summary>
        /// The first three lines copy the title rows B2:B4 of the source into A1:A3. The fourth row
        /// holds the column labels, in the same order as the data columns written by
        /// CreateToone9Table07Output.
        /// </summary>
        private static object[,] CreateToone9Table07Headers(object sourceValues)
        {
            var headers = new object[4, 6];
            headers[0, 0] = GetTooneCellValue(sourceValues, 2, 2);
            headers[1, 0] = GetTooneCellValue(sourceValues, 3, 2);
            headers[2, 0] = GetTooneCellValue(sourceValues, 4, 2);
            headers[3, 0] = "序号";
            headers[3, 1] = "代号";
            headers[3, 2] = "名称";
            headers[3, 3] = "单位";
            headers[3, 4] = "预算价格";
            headers[3, 5] = "备注";
            return headers;
        }

        /// <summary>
        /// Writes one row per item in header order: serial, code, name, unit, price, remark. The
        /// array size matches the address "A5:F" + (count + 4) used by the caller.
        /// </summary>
        private static object[,] CreateToone9Table07Output(
            System.Collections.Generic.IList<Toone_07Dto> items)
        {
            var values = new object[items.Count, 6];
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                values[i, 0] = item.SrNo;
                values[i, 1] = item.Code;
                values[i, 2] = item.Name;
                values[i, 3] = item.Unit;
                values[i, 4] = item.BudgetedPrice;
                values[i, 5] = item.Remark;
            }

            return values;
        }

        /// <summary>
        /// Same layout as the 07 output, except the code gets a leading apostrophe. This makes
        /// Excel store it as text, so codes with leading zeros or digits only are not turned into
        /// numbers. A null code becomes a lone apostrophe.
        /// </summary>
        private static object[,] CreateToone10Table09Output(
            System.Collections.Generic.IList<Toone_07Dto> items)
        {
            var values = new object[items.Count, 6];
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                values[i, 0] = item.SrNo;
                values[i, 1] = "'" + item.Code;
                values[i, 2] = item.Name;
                values[i, 3] = item.Unit;
                values[i, 4] = item.BudgetedPrice;
                values[i, 5] = item.Remark;
            }

            return values;
        }

        /// <summary>
        /// Scans the used range once as an array, then deletes columns that are empty throughout
        /// and rows that are blank or repeat a page heading. For most heading kinds the first
        /// occurrence is kept and later ones are removed. Prefix rules listed in
        /// alwaysRemoveRowPrefixes, the trailing-row rule and the 编制： rule remove every match.
        /// Passing null or an empty string for an optional prefix turns that rule off.
        /// </summary>
        private void CleanToone9Table(
            Microsoft.Office.Interop.Excel.Worksheet sheet,
            string title,
            string serialHeader,
            int serialColumn,
            string totalHeader,
            int totalColumn,
            int serialContinuationRows,
            bool removeScopeRows,
            string trailingRowPrefix = null,
            int trailingRowColumn = 0,
            string duplicateSubtitlePrefix = null,
            bool serialHeaderUsesPrefix = false,
            string projectNamePrefix = "建设项目名称：",
            string[] alwaysRemoveRowPrefixes = null,
            bool removeCompilationRows = true)
        {
            var usedRange = sheet.UsedRange;
            int firstRow = usedRange.Row;
            int firstColumn = usedRange.Column;
            int rowCount = Convert.ToInt32(GetRangeDimensionCount(usedRange, true, "已用区域行数", 0));
            int columnCount = Convert.ToInt32(GetRangeDimensionCount(usedRange, false, "已用区域列数", 0));
            // Array indexes are relative to the used range. The loops below convert them to sheet
            // numbers by adding firstRow - 1 or firstColumn - 1.
            object values = usedRange.Value2;

            var emptyColumns = new List<int>();
            var invalidRows = new HashSet<int>();
            bool titleSeen = false;
            bool projectNameSeen = false;
            bool scopeSeen = false;
            bool duplicateSubtitleSeen = false;
            bool serialHeaderSeen = false;
            bool totalHeaderSeen = false;

            // A column counts as empty only when every cell is null, DBNull, or text that is empty
            // or whitespace.
            for (int column = 1; column <= columnCount; column++)
            {
                bool allEmpty = true;
                for (int row = 1; row <= rowCount; row++)
                {
                    if (!IsTooneCellEmpty(GetTooneCellValue(values, row, column)))
                    {
                        allEmpty = false;
                        break;
                    }
                }

                if (allEmpty)
                {
                    emptyColumns.Add(firstColumn + column - 1);
                }
            }

            // The else-if chain gives each row at most one classification, tried in this order.
            // The title, project-name, scope, subtitle, always-remove and compilation tests all
            // read the second column of the used range.
            for (int row = 1; row <= rowCount; row++)
            {
                int actualRow = firstRow + row - 1;
                if (IsTooneRowEmpty(values, row, columnCount))
                {
                    invalidRows.Add(actualRow);
                    continue;
                }

                var cellText = GetTooneCellText(values, row, 2);
                if (string.Equals(cellText, title, StringComparison.Ordinal))
                {
                    if (titleSeen)
                    {
                        invalidRows.Add(actualRow);
                    }
                    else
                    {
                        titleSeen = true;
                    }
                }
                else if (!string.IsNullOrEmpty(projectNamePrefix)
                    && cellText.StartsWith(projectNamePrefix, StringComparison.Ordinal))
                {
                    if (projectNameSeen)
                    {
                        invalidRows.Add(actualRow);
                    }
                    else
                    {
                        projectNameSeen = true;
                    }
                }
                else if (removeScopeRows && cellText.StartsWith("编制范围：", StringComparison.Ordinal))
                {
                    if (scopeSeen)
                    {
                        invalidRows.Add(actualRow);
                    }
                    else
                    {
                        scopeSeen = true;
                    }
                }
                else if (!string.IsNullOrEmpty(duplicateSubtitlePrefix)
                    && cellText.StartsWith(duplicateSubtitlePrefix, StringComparison.Ordinal))
                {
                    if (duplicateSubtitleSeen)
                    {
                        invalidRows.Add(actualRow);
                    }
                    else
                    {
                        duplicateSubtitleSeen = true;
                    }
                }
                else if (HasTooneRowPrefix(cellText, alwaysRemoveRowPrefixes))
                {
                    invalidRows.Add(actualRow);
                }
                else if (IsTooneSerialHeader(
                    GetTooneCellText(values, row, serialColumn),
                    serialHeader,
                    serialHeaderUsesPrefix))
                {
                    if (serialHeaderSeen)
                    {
                        AddTooneRows(invalidRows, actualRow, serialContinuationRows, firstRow + rowCount - 1);
                    }
                    else
                    {
                        serialHeaderSeen = true;
                    }
                }
                else if (!string.IsNullOrEmpty(totalHeader)
                    && string.Equals(GetTooneCellText(values, row, totalColumn), totalHeader, StringComparison.Ordinal))
                {
                    if (totalHeaderSeen)
                    {
                        invalidRows.Add(actualRow);
                    }
                    else
                    {
                        totalHeaderSeen = true;
                    }
                }
                else if (!string.IsNullOrEmpty(trailingRowPrefix)
                    && GetTooneCellText(values, row, trailingRowColumn).StartsWith(trailingRowPrefix, StringComparison.Ordinal))
                {
                    invalidRows.Add(actualRow);
                }
                else if (removeCompilationRows && cellText.StartsWith("编制：", StringComparison.Ordinal))
                {
                    invalidRows.Add(actualRow);
                }
            }

            // Columns go first, from right to left, so no pending column number moves; deleting
            // columns leaves row numbers as they were. Rows then go from the bottom up. The
            // HashSet keeps a row marked by two rules from being deleted twice.
            foreach (var column in emptyColumns.OrderByDescending(item => item))
            {
                DeleteTooneColumn(sheet, column);
            }
            foreach (var row in invalidRows.OrderByDescending(item => item))
            {
                DeleteTooneRow(sheet, row);
            }

            AutoFitTooneUsedRange(sheet);
        }

        /// <summary>
        /// Adds startRow through startRow + continuationRows inclusive, but never past lastRow. A
        /// value of 0 marks only the heading row, and a negative value marks none.
        /// </summary>
        private static void AddTooneRows(ISet<int> rows, int startRow, int continuationRows, int lastRow)
        {
            for (int offset = 0; offset <= continuationRows && startRow + offset <= lastRow; offset++)
            {
                rows.Add(startRow + offset);
            }
        }

        /// <summary>
        /// Chooses between a prefix test and an exact match, both using ordinal comparison.
        /// </summary>
        private static bool IsTooneSerialHeader(string text, string serialHeader, bool usesPrefix)
        {
            return usesPrefix
                ? text.StartsWith(serialHeader, StringComparison.Ordinal)
                : string.Equals(text, serialHeader, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns false for a null list. Empty prefixes are skipped because every string starts
        /// with the empty string, which would otherwise mark every row.
        /// </summary>
        private static bool HasTooneRowPrefix(string text, IEnumerable<string> prefixes)
        {
            return prefixes != null && prefixes.Any(prefix => !string.IsNullOrEmpty(prefix)
                && text.StartsWith(prefix, StringComparison.Ordinal));
        }

        /// <summary>
        /// A row is empty when all of its columns 1..columnCount pass IsTooneCellEmpty. With
        /// columnCount 0 it counts as empty.
        /// </summary>
        private static bool IsTooneRowEmpty(object values, int row, int columnCount)
        {
            for (int column = 1; column <= columnCount; column++)
            {
                if (!IsTooneCellEmpty(GetTooneCellValue(values, row, column)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Whitespace-only text counts as empty, the same as null and DBNull.
        /// </summary>
        private static bool IsTooneCellEmpty(object value)
        {
            return value == null
                || value == DBNull.Value
                || string.IsNullOrWhiteSpace(Convert.ToString(value));
        }

        /// <summary>
        /// Both FormatterHelper.IsNumeric and decimal.TryParse must accept the text, and the value
        /// must be above zero. So "12.5" passes, while "0", "-3" and "" fail. decimal.TryParse uses
        /// the current culture and does not allow exponents, so a value whose text looks like
        /// "1E-05" fails.
        /// </summary>
        private static bool IsPositiveNumericValue(object value)
        {
            if (IsTooneCellEmpty(value))
            {
                return false;
            }

            string text = Convert.ToString(value);
            return FormatterHelper.IsNumeric(text)
                && decimal.TryParse(text, out var numericValue)
                && numericValue > 0;
        }
    }
}
