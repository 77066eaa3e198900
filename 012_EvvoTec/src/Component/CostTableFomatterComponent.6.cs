/*
 * Tidies cost tables exported into the active Excel worksheet, picking the table type from the
 * control id passed to SmartCost. Most branches check a title pattern in A1 (the bill branch
 * checks A4 and A1), show a warning and stop if it fails, then walk the rows from the bottom up.
 * On the way they delete blank rows, repeated header rows and rows starting with "编制:", freeze the
 * panes below the header and report completion. The "btnZH07" branch instead copies two
 * side-by-side blocks of the source into a new sheet, orders them by a helper column and then
 * deletes that column. All cell reads, writes and deletions go through helper methods of this
 * partial class.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace EvvoTec.Component
{
    public partial class CostTableFomatterComponent
    {
        /// <summary>
        /// Runs the tidy-up for one table type, chosen by controlId; an id matching no case falls
        /// out of the switch and changes nothing.
        /// </summary>
        public void SmartCost(string controlId)
        {
            // When IsLegacyFormatterRangeSupported returns false, the method returns before
            // touching any sheet or showing any message.
            if (!IsLegacyFormatterRangeSupported())
            {
                return;
            }

            switch (controlId)
            {
                case "btnZH02_1":
                {
                    var application = Globals.ThisAddIn.Application;
                    Excel.Worksheet worksheet = application.ActiveSheet as Excel.Worksheet;
                    // The "Sorry" fallback is returned when A1 yields no text; it cannot match the
                    // title pattern, so the branch stops at the warning.
                    string rangeTextOrFallback = GetRangeTextOrFallback(worksheet, "A1", "Sorry");
                    // The leading ".*" lets the title sit anywhere in A1; the "btnZH02" branch
                    // anchors the same title at the start instead.
                    Regex regex = new Regex("^.*人工、主要材料、机械台班数量汇总表.*$");
                    Regex regex2 = new Regex("^编制:.*$");
                    if (!regex.IsMatch(rangeTextOrFallback))
                    {
                        MessageBox.Show("请选择正确的表格！", Miravik.Common.MiravikInfo.ProductName);
                        return;
                    }
                    bool flag = false;
                    // Rows are visited from the last used row upward, so deleting row i shifts
                    // only rows already checked. Rows 1 to 5 are never tested, which keeps the
                    // title and header block.
                    for (int i = GetUsedRangeRowCount(worksheet); i >= 6; i--)
                    {
                        object cellValue = GetCellValue(worksheet, i, 2);
                        if (cellValue != null)
                        {
                            // The footer flag is recomputed only when column B is non-null, so a
                            // null cell leaves the value from the row below.
                            flag = regex2.IsMatch(Convert.ToString(cellValue));
                        }
                        if (IsBlankValue(cellValue) || ValueEqualsText(cellValue, "规格名称") || flag)
                        {
                            // A row is removed if column B is blank, repeats the "规格名称" header
                            // text, or starts with "编制:".
                            DeleteWorksheetRow(worksheet, i);
                        }
                    }
                    // Freezing at row 5 keeps the title and header rows visible while scrolling.
                    FreezeAtRow(application, worksheet, "5:5");
                    MessageBox.Show("02-1表整理完毕！", Miravik.Common.MiravikInfo.ProductName);
                    return;
                }
                case "btnZH01":
                {
                    var application5 = Globals.ThisAddIn.Application;
                    Excel.Worksheet worksheet5 = application5.ActiveSheet as Excel.Worksheet;
                    string rangeTextOrFallback5 = GetRangeTextOrFallback(worksheet5, "A1", "Sorry");
                    // Spaces are removed from A1 before matching, and ".{1}" accepts any single
                    // character between "总" and "算".
                    Regex regex9 = new Regex("^总.{1}算表.*$");
                    Regex regex10 = new Regex("^编制:.*$");
                    if (!regex9.IsMatch(rangeTextOrFallback5.Replace(" ", "")))
                    {
                        MessageBox.Show("请选择正确的表格！", Miravik.Common.MiravikInfo.ProductName);
                        return;
                    }
                    // Finds which of columns 2 to 6 in header row 4 holds "工程或费用名称". It defaults
                    // to column 5, and the last match wins. For example, a header in column 3
                    // makes the row tests below read column C.
                    int num = 5;
                    for (int m = 2; m <= 6; m++)
                    {
                        if (ValueEqualsText(GetCellValue(worksheet5, 4, m), "工程或费用名称"))
                        {
                            num = m;
                        }
                    }
                    bool flag7 = false;
                    // Rows from the last used row down to row 5 are tested on the detected column;
                    // blank cells, repeated headers and "编制:" lines are deleted.
                    for (int n = GetUsedRangeRowCount(worksheet5); n >= 5; n--)
                    {
                        object cellValue5 = GetCellValue(worksheet5, n, num);
                        if (cellValue5 != null)
                        {
                            flag7 = regex10.IsMatch(Convert.ToString(cellValue5));
                        }
                        if (IsBlankValue(cellValue5) || ValueEqualsText(cellValue5, "工程或费用名称") || flag7)
                        {
                            DeleteWorksheetRow(worksheet5, n);
                        }
                    }
                    FreezeAtRow(application5, worksheet5, "5:5");
                    MessageBox.Show("01表整理完毕！", Miravik.Common.MiravikInfo.ProductName);
                    return;
                }
                case "btnZH01_1":
                {
                    var application10 = Globals.ThisAddIn.Application;
                    Excel.Worksheet worksheet13 = application10.ActiveSheet as Excel.Worksheet;
                    string rangeTextOrFallback10 = GetRangeTextOrFallback(worksheet13, "A1", "Sorry");
                    // Same steps as the "btnZH01" branch, but the A1 title must match the
                    // summary-table pattern instead.
                    Regex regex20 = new Regex("^总.{1}算汇总表.*$");
                    Regex regex21 = new Regex("^编制:.*$");
                    if (!regex20.IsMatch(rangeTextOrFallback10.Replace(" ", "")))
                    {
                        MessageBox.Show("请选择正确的表格！", Miravik.Common.MiravikInfo.ProductName);
                        return;
                    }
                    // Detects the header column in row 4 exactly as the "btnZH01" branch does,
                    // defaulting to column 5.
                    int num10 = 5;
                    for (int num11 = 2; num11 <= 6; num11++)
                    {
                        if (ValueEqualsText(GetCellValue(worksheet13, 4, num11), "工程或费用名称"))
                        {
                            num10 = num11;
                        }
                    }
                    bool flag9 = false;
                    for (int num12 = GetUsedRangeRowCount(worksheet13); num12 >= 5; num12--)
                    {
                        object cellValue12 = GetCellValue(worksheet13, num12, num10);
                        if (cellValue12 != null)
                        {
                            flag9 = regex21.IsMatch(Convert.ToString(cellValue12));
                        }
                        if (IsBlankValue(cellValue12) || ValueEqualsText(cellValue12, "工程或费用名称") || flag9)
                        {
                            DeleteWorksheetRow(worksheet13, num12);
                        }
                    }
                    FreezeAtRow(application10, worksheet13, "5:5");
                    MessageBox.Show("01-1表整理完毕！", Miravik.Common.MiravikInfo.ProductName);
                    return;
                }
                case "btnZH02":
                {
                    var application4 = Globals.ThisAddIn.Application;
                    Excel.Worksheet worksheet4 = application4.ActiveSheet as Excel.Worksheet;
                    string rangeTextOrFallback4 = GetRangeTextOrFallback(worksheet4, "A1", "Sorry");
                    // Unlike "btnZH02_1", the title must begin A1, and no spaces are stripped
                    // before matching.
                    Regex regex7 = new Regex("^人工、主要材料、机械台班数量汇总表.*$");
                    Regex regex8 = new Regex("^编制:.*$");
                    if (!regex7.IsMatch(rangeTextOrFallback4))
                    {
                        MessageBox.Show("请选择正确的表格！", Miravik.Common.MiravikInfo.ProductName);
                        return;
                    }
                    bool flag6 = false;
                    // Only rows 6 and below are tested, and the freeze below is at row 6, which
                    // matches a header block one row taller than in "btnZH02_1".
                    for (int l = GetUsedRangeRowCount(worksheet4); l >= 6; l--)
                    {
                        object cellValue4 = GetCellValue(worksheet4, l, 2);
                        if (cellValue4 != null)
                        {
                            flag6 = regex8.IsMatch(Convert.ToString(cellValue4));
                        }
                        if (IsBlankValue(cellValue4) || ValueEqualsText(cellValue4, "规格名称") || flag6)
                        {
                            DeleteWorksheetRow(worksheet4, l);
                        }
                    }
                    FreezeAtRow(application4, worksheet4, "6:6");
                    MessageBox.Show("02表整理完毕！", Miravik.Common.MiravikInfo.ProductName);
                    return;
                }
                case "btnZH03":
                {
                    var application2 = Globals.ThisAddIn.Application;
                    Excel.Worksheet worksheet2 = application2.ActiveSheet as Excel.Worksheet;
                    string rangeTextOrFallback2 = GetRangeTextOrFallback(worksheet2, "A1", "Sorry");
                    Regex regex3 = new Regex("^建筑安装工程费计算表.*$");
                    Regex regex4 = new Regex("^编制:.*$");
                    // Spaces in A1 are removed before matching, so a spaced-out title still
                    // passes.
                    if (!regex3.IsMatch(rangeTextOrFallback2.Replace(" ", "")))
                    {
                        MessageBox.Show("请选择正确的表格！", Miravik.Common.MiravikInfo.ProductName);
                        return;
                    }
                    bool flag2 = false;
                    bool flag3 = false;
                    // Rows 1 to 8 form the header block here and are never tested.
                    for (int j = GetUsedRangeRowCount(worksheet2); j >= 9; j--)
                    {
                        object cellValue2 = GetCellValue(worksheet2, j, 2);
                        if (cellValue2 != null)
                        {
                            flag2 = regex4.IsMatch(Convert.ToString(cellValue2));
                        }
                        if (cellValue2 != null)
                        {
                            // A row whose columns A, B and C read "1", "2" and "3" is treated as a
                            // column-numbering row and marked for deletion. As with the footer
                            // flag, it is recomputed only when column B is non-null.
                            if (ValueEqualsText(GetCellValue(worksheet2, j, 1), "1") && ValueEqualsText(cellValue2, "2") && ValueEqualsText(GetCellValue(worksheet2, j, 3), "3"))
                            {
                                flag3 = true;
                            }
                            else
                            {
                                flag3 = false;
                            }
                        }
                        // The header text is compared with its internal spaces, so it must match
                        // the cell exactly as written.
                        if (IsBlankValue(cellValue2) || ValueEqualsText(cellValue2, "工 程 名 称") || flag2 || flag3)
                        {
                            DeleteWorksheetRow(worksheet2, j);
                        }
                    }
                    FreezeAtRow(application2, worksheet2, "9:9");
                    MessageBox.Show("03表整理完毕！", Miravik.Common.MiravikInfo.ProductName);
                    return;
                }
                case "btnZH04_1":
                {
                    var application3 = Globals.ThisAddIn.Application;
                    Excel.Worksheet worksheet3 = application3.ActiveSheet as Excel.Worksheet;
                    string rangeTextOrFallback3 = GetRangeTextOrFallback(worksheet3, "A1", "Sorry");
                    Regex regex5 = new Regex("^其他工程费及间接费综合费用计算表.*$");
                    Regex regex6 = new Regex("^编制:.*$");
                    if (!regex5.IsMatch(rangeTextOrFallback3.Replace(" ", "")))
                    {
                        MessageBox.Show("请选择正确的表格！", Miravik.Common.MiravikInfo.ProductName);
                        return;
                    }
                    bool flag4 = false;
                    bool flag5 = false;
                    // Same bottom-up sweep as the "btnZH03" branch, stopping at row 9; only the
                    // header text that triggers deletion differs.
                    for (int k = GetUsedRangeRowCount(worksheet3); k >= 9; k--)
                    {
                        object cellValue3 = GetCellValue(worksheet3, k, 2);
                        if (cellValue3 != null)
                        {
                            flag4 = regex6.IsMatch(Convert.ToString(cellValue3));
                        }
                        if (cellValue3 != null)
                        {
                            if (ValueEqualsText(GetCellValue(worksheet3, k, 1), "1") && ValueEqualsText(cellValue3, "2") && ValueEqualsText(GetCellValue(worksheet3, k, 3), "3"))
                            {
                                flag5 = true;
                            }
                            else
                            {
                                flag5 = false;
                            }
                        }
                        // Deletes blank rows, repeated "工程类别" header rows, "编制:" lines and
                        // column-numbering rows.
                        if (IsBlankValue(cellValue3) || ValueEqualsText(cellValue3, "工程类别") || flag4 || flag5)
                        {
                            DeleteWorksheetRow(worksheet3, k);
                        }
                    }
                    FreezeAtRow(application3, worksheet3, "9:9");
                    MessageBox.Show("04_1表整理完毕！", Miravik.Common.MiravikInfo.ProductName);
                    return;
                }
                case "btnZH07":
                {
                    var application9 = Globals.ThisAddIn.Application;
                    Excel.Workbook workbook = application9.ActiveWorkbook;
                    Excel.Worksheet worksheet10 = (Excel.Worksheet)application9.ActiveSheet;
                    Excel.Worksheet worksheet11 = worksheet10;
                    string rangeTextOrFallback9 = GetRangeTextOrFallback(worksheet11, "A1", "Sorry");
                    Regex regex19 = new Regex("^人工、材料、机械台班单价汇总表.*$");
                    // The explicit "Sorry" check and the title test both lead to the same warning,
                    // which here is shown without a caption.
                    if (rangeTextOrFallback9 == "Sorry" || !regex19.IsMatch(rangeTextOrFallback9))
                    {
                        MessageBox.Show("请选择正确的表格！");
                        return;
                    }
                    // The new sheet receives the output; the source sheet is read but never
                    // modified.
                    Excel.Worksheet worksheet12 = (Excel.Worksheet)workbook.Worksheets.Add(Type.Missing, Type.Missing, 1, Excel.XlSheetType.xlWorksheet);
                    worksheet12.Name = "07表";
                    int num5 = GetUsedRangeRowCount(worksheet10);
                    // The whole source block A1 to L(last row) is read once, and later cells are
                    // taken from this value rather than from the sheet.
                    object rangeValue = GetRangeValue(worksheet10, "A1:L" + num5);
                    List<object[]> list = new List<object[]>();
                    // First pass over the left block (columns 1 to 6): only rows whose column 1 is
                    // a non-empty numeric value are kept.
                    for (int num6 = 5; num6 <= num5; num6++)
                    {
                        object tooneCellValue = GetTooneCellValue(rangeValue, num6, 1);
                        if (!IsTooneCellEmpty(tooneCellValue) && Miravik.Common.FormatterHelper.IsNumeric(Convert.ToString(tooneCellValue)))
                        {
                            // Each output row is laid out as columns 4, 2, 3, 5, 6, an empty slot,
                            // then the numeric column-1 value, which goes to column G as the sort
                            // key.
                            list.Add(new object[]
                            {
                                GetTooneCellValue(rangeValue, num6, 4),
                                GetTooneCellValue(rangeValue, num6, 2),
                                GetTooneCellValue(rangeValue, num6, 3),
                                GetTooneCellValue(rangeValue, num6, 5),
                                GetTooneCellValue(rangeValue, num6, 6),
                                null,
                                tooneCellValue
                            });
                        }
                    }
                    // Second pass over the right block (columns 7 to 12) with the same layout. Its
                    // rows are appended after all left-block rows, so only the later sort
                    // interleaves them.
                    for (int num7 = 5; num7 <= num5; num7++)
                    {
                        object tooneCellValue2 = GetTooneCellValue(rangeValue, num7, 7);
                        if (!IsTooneCellEmpty(tooneCellValue2) && Miravik.Common.FormatterHelper.IsNumeric(Convert.ToString(tooneCellValue2)))
                        {
                            list.Add(new object[]
                            {
                                GetTooneCellValue(rangeValue, num7, 10),
                                GetTooneCellValue(rangeValue, num7, 8),
                                GetTooneCellValue(rangeValue, num7, 9),
                                GetTooneCellValue(rangeValue, num7, 11),
                                GetTooneCellValue(rangeValue, num7, 12),
                                null,
                                tooneCellValue2
                            });
                        }
                    }
                    // Four extra rows hold three title lines and one header row. For example, 10
                    // left and 8 right entries give 18 rows plus 4, a 22 by 7 array written to
                    // A1:G22.
                    object[,] array = new object[list.Count + 4, 7];
                    // The first three rows copy A1 to A3 of the source.
                    array[0, 0] = GetTooneCellValue(rangeValue, 1, 1);
                    array[1, 0] = GetTooneCellValue(rangeValue, 2, 1);
                    array[2, 0] = GetTooneCellValue(rangeValue, 3, 1);
                    // Row 4 gets the column labels for A to E; F and G stay unlabeled.
                    array[3, 0] = "代号";
                    array[3, 1] = "名称";
                    array[3, 2] = "单位";
                    array[3, 3] = "预算价格";
                    array[3, 4] = "备注";
                    // Data rows start at array index 4, which is sheet row 5, directly under the
                    // labels.
                    for (int num8 = 0; num8 < list.Count; num8++)
                    {
                        object[] array2 = list[num8];
                        for (int num9 = 0; num9 < array2.Length; num9++)
                        {
                            array[num8 + 4, num9] = array2[num9];
                        }
                    }
                    // The whole array is written in a single call to A1:G(count + 4).
                    SetRangeValue(worksheet12, "A1:G" + (list.Count + 4), array);
                    // The data rows from row 5 down are ordered using column G, which holds the
                    // numeric value from column 1 or 7 of the source.
                    SortTooneOutputByHelperColumn(worksheet12, 5, "A", "G", "B", "G");
                    // Column G is removed after sorting, so the numeric key serves only to order
                    // the rows.
                    DeleteWorksheetRange(worksheet12, "G:G");
                    AutoFitWorksheetColumns(worksheet12, "B:E");
                    FreezeAtRow(application9, worksheet12, "5:5");
                    MessageBox.Show("纵横造价软件07表整理完毕！", Miravik.Common.MiravikInfo.ProductName);
                    return;
                }
                case "btnZHBiaobiao2":
                {
                    var application6 = Globals.ThisAddIn.Application;
                    Excel.Worksheet worksheet6 = application6.ActiveSheet as Excel.Worksheet;
                    // This bill table is recognised by A4 ending in "目号" together with A1 equal to
                    // "工程量清单".
                    string rangeTextOrFallback6 = GetRangeTextOrFallback(worksheet6, "A4", "Sorry");
                    Regex regex11 = new Regex("^(.*)目号$");
                    Regex regex12 = new Regex("^清单(.*)人民币(.*)$");
                    if (!regex11.IsMatch(rangeTextOrFallback6) || !ValueEqualsText(GetRangeValue(worksheet6, "A1"), "工程量清单"))
                    {
                        MessageBox.Show("请选择正确的表格！", Miravik.Common.MiravikInfo.ProductName);
                        return;
                    }
                    Excel.Worksheet worksheet7 = worksheet6;
                    // The sweep starts at the row returned by GetLastDataRowByColumn for column A,
                    // counting from row 5, and moves upward.
                    for (int num2 = Convert.ToInt32(GetLastDataRowByColumn(worksheet7, "A", 5)); num2 >= 5; num2--)
                    {
                        object cellValue6 = GetCellValue(worksheet7, num2, 2);
                        if (cellValue6 == null || Convert.ToString(cellValue6) == "")
                        {
                            // Only rows with an empty column B are deleted here. Each deletion
                            // shifts the row below into position num2, and that row was already
                            // visited.
                            DeleteWorksheetRow(worksheet7, num2);
                            object cellValue7 = GetCellValue(worksheet7, num2, 2);
                            // The row that moved up is also deleted if it is a repeated header
                            // ("单位" in C and "数量" in D) or a summary line matching the "清单…人民币…"
                            // pattern. For example, blank row 40 is deleted, header row 41 moves
                            // to 40, and it is then deleted too. A header not directly below a
                            // blank-B row is kept.
                            if (cellValue7 != null && ((ValueEqualsText(GetCellValue(worksheet7, num2, 3), "单位") && ValueEqualsText(GetCellValue(worksheet7, num2, 4), "数量")) || regex12.IsMatch(Convert.ToString(cellValue7))))
                            {
                                DeleteWorksheetRow(worksheet7, num2);
                            }
                        }
                    }
                    FreezeAtRow(application6, worksheet7, "5:5");
                    MessageBox.Show("纵横造价软件标表B整理完毕！", Miravik.Common.MiravikInfo.ProductName);
                    return;
                }
                case "btnZH08_1":
                {
                    var application7 = Globals.ThisAddIn.Application;
                    Excel.Worksheet worksheet8 = application7.ActiveSheet as Excel.Worksheet;
                    string rangeTextOrFallback7 = GetRangeTextOrFallback(worksheet8, "A1", "Sorry");
                    Regex regex13 = new Regex("^建筑安装工程费计算数据表.*$");
                    Regex regex14 = new Regex("^路线或桥梁长度(.*)$");
                    Regex regex15 = new Regex("^建设项目名称(.*)$");
                    Regex regex16 = new Regex("^编制:(.*)$");
                    if (!regex13.IsMatch(rangeTextOrFallback7))
                    {
                        MessageBox.Show("请选择正确的表格！", Miravik.Common.MiravikInfo.ProductName);
                        return;
                    }
                    // Rows from the last used row up to row 5 are tested against several deletion
                    // conditions at once.
                    for (int num3 = GetUsedRangeRowCount(worksheet8); num3 >= 5; num3--)
                    {
                        object cellValue8 = GetCellValue(worksheet8, num3, 1);
                        object cellValue9 = GetCellValue(worksheet8, num3, 2);
                        object cellValue10 = GetCellValue(worksheet8, num3, 3);
                        // A row is deleted when A:Q holds no value, when column A is the "项的代号"
                        // header or a repeated title, length or project-name line, or when column
                        // B or C starts with "编制:".
                        if (!HasAnyValueByValue2(worksheet8.get_Range("A" + num3 + ":Q" + num3)) || (cellValue8 != null && (ValueEqualsText(cellValue8, "项的代号") || regex13.IsMatch(Convert.ToString(cellValue8)) || regex14.IsMatch(Convert.ToString(cellValue8)) || regex15.IsMatch(Convert.ToString(cellValue8)))) || (cellValue9 != null && regex16.IsMatch(Convert.ToString(cellValue9))) || (cellValue10 != null && regex16.IsMatch(Convert.ToString(cellValue10))))
                        {
                            DeleteWorksheetRow(worksheet8, num3);
                        }
                    }
                    // All four columns are deleted in one union range, so the letters refer to the
                    // original layout. Deleting them one at a time would shift later columns left
                    // and remove the wrong ones.
                    DeleteWorksheetRange(worksheet8, "B:B,D:D,F:F,I:I", Excel.XlDeleteShiftDirection.xlShiftToLeft);
                    FreezeAtRow(application7, worksheet8, "5:5");
                    MessageBox.Show("纵横造价软件08_1表整理完毕！", Miravik.Common.MiravikInfo.ProductName);
                    return;
                }
                case "btnZH06":
                {
                    var application8 = Globals.ThisAddIn.Application;
                    Excel.Worksheet worksheet9 = application8.ActiveSheet as Excel.Worksheet;
                    string rangeTextOrFallback8 = GetRangeTextOrFallback(worksheet9, "A1", "Sorry");
                    Regex regex17 = new Regex("^工程建设其他费用及回收金额计算表.*$");
                    Regex regex18 = new Regex("^编制:.*$");
                    if (!regex17.IsMatch(rangeTextOrFallback8.Replace(" ", "")))
                    {
                        MessageBox.Show("请选择正确的表格！", Miravik.Common.MiravikInfo.ProductName);
                        return;
                    }
                    bool flag8 = false;
                    // Rows are tested from row 9 down, yet the freeze below is at row 5, so header
                    // rows 6 to 8 are neither tested nor frozen.
                    for (int num4 = GetUsedRangeRowCount(worksheet9); num4 >= 9; num4--)
                    {
                        object cellValue11 = GetCellValue(worksheet9, num4, 2);
                        if (cellValue11 != null)
                        {
                            flag8 = regex18.IsMatch(Convert.ToString(cellValue11));
                        }
                        // Deletes blank rows, repeated "费用名称及回收金额项目" header rows and "编制:" lines,
                        // all judged on column B.
                        if (IsBlankValue(cellValue11) || ValueEqualsText(cellValue11, "费用名称及回收金额项目") || flag8)
                        {
                            DeleteWorksheetRow(worksheet9, num4);
                        }
                    }
                    FreezeAtRow(application8, worksheet9, "5:5");
                    MessageBox.Show("06表整理完毕！", Miravik.Common.MiravikInfo.ProductName);
                    return;
                }
            }
        }
    }
}
