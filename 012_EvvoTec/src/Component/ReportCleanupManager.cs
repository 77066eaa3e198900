/*
 * Tidies the active Excel worksheet in place: it drops empty leading columns, clears page-number
 * text, finds the table header, deletes blank and repeated header rows, and formats each data
 * column by the words in its header. When cell B2 holds one of two fixed summary-table titles, the
 * work goes instead to Toone_9, which copies the material and machinery rows into a new sorted
 * sheet laid out as a table. Every Range taken from Excel is released through ReleaseComObject
 * once it has been used. Cell, row and merge counts go through helpers that log a failed COM read
 * and return a fallback, so one unreadable property does not stop the run. The size limits only
 * produce a log entry; processing always continues.
 */
using Miravik.Common;
using Miravik.Controls;
using Beautify = Miravik.Excel.Beautify;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Application = Microsoft.Office.Interop.Excel.Application;
using Font = Microsoft.Office.Interop.Excel.Font;

namespace EvvoTec.Component
{
    /// <summary>
    /// 报表整理：OneClickOrganization、Toone_9 及相关辅助方法
    /// </summary>
    public class ReportCleanupManager
    {
        /// <summary>
        /// Excel instance given to the constructor; the active sheet, workbook and window are all
        /// read from it, so the sheet the user is viewing is the one processed.
        /// </summary>
        private Application xlApp;
        /// <summary>
        /// Cell-count threshold. Going over it only writes an info log line; it never stops or
        /// trims the processing.
        /// </summary>
        private const long MaxReportCleanupCells = 500000L;
        /// <summary>
        /// Row-count threshold used in the same log-only way as the cell threshold.
        /// </summary>
        private const long MaxReportCleanupRows = 5000L;

        /// <summary>
        /// Stores the Application as given, with no null check; the public methods read it later.
        /// </summary>
        public ReportCleanupManager(Application excelApp)
        {
            xlApp = excelApp;
        }

        /// <summary>
        /// Runs the whole clean-up on the active sheet in fixed phases: reset the scroll, send
        /// summary tables to Toone_9, delete empty columns, detect the header while clearing page
        /// text, delete rows, then format columns. Each phase reads the used range again, because
        /// the phase before it may have deleted rows or columns. Any exception is logged and shown
        /// as one generic message box.
        /// </summary>
        public void OneClickOrganization()
        {
            Range rr = null;
            Range r = null;
            Range TitleRow = null;
            try
            {
                Worksheet ActSht = (Worksheet)xlApp.ActiveSheet;
                Workbook ActBk = xlApp.ActiveWorkbook;
                // Scrolls the window back to A1 so the user sees the top of the sheet, whichever
                // branch follows.
                Window objWindow = xlApp?.ActiveWindow;
                if (objWindow != null)
                {
                    objWindow.ScrollRow = 1;
                    objWindow.ScrollColumn = 1;
                }
                DateTime begintime = System.DateTime.Now;
                string type = string.Empty;
                int TileEnter = 0, SheetCol = 0;//已识别标题行数，已用行数
                int titlCol = 0, titleHeight = 0, titleLeng = 0;//表头起始行，表头高，表头宽合计
                TitleRow = null;
                // The displayed text of B2 decides the path. An exact match with either
                // summary-table title hands the sheet and workbook to Toone_9 and ends this
                // method.
                type = GetRangeText(ActSht, "B2");
                if (type == "表A.0.2-14 人工、材料、施工机械台班单价汇总表" || type == "人工、材料、施工机械台班单价汇总表")
                {
                    Toone_9(ActSht, ActBk);
                    return;
                }
                
                type = "";
                // Selects B2 before the used range is read. The selection is not used again in
                // this method.
                SelectRange(ActSht, "B2");
                // Reuses r, the variable that held the used range earlier in this method.
                r = ActSht.UsedRange;
                // The limit plus one is the fallback, so a count that cannot be read is logged as
                // over the limit.
                long usedCellCount = GetRangeCellCount(r, "报表整理已用区域", MaxReportCleanupCells + 1L);
                SheetCol = r.Row + Convert.ToInt32(GetRangeDimensionCount(r, true, "报表整理已用行数", 0)) - 1;
                titleLeng = r.Column + Convert.ToInt32(GetRangeDimensionCount(r, false, "报表整理已用列数", 0)) - 1;
                // A last row and last column of 1 or less means the used range is at most cell A1,
                // so there is nothing to tidy.
                if (SheetCol <= 1 && titleLeng <= 1)
                {
                    MessageBox.Show("未检测到表格！", MiravikInfo.ProductName);
                    return;
                }

                if (usedCellCount > MaxReportCleanupCells || SheetCol > MaxReportCleanupRows)
                {
                    LogHelper.Info(string.Format(
                        "报表整理已用区域较大（{0} 个单元格，{1} 行），将继续按现有顺序处理。",
                        usedCellCount,
                        SheetCol));
                }

                // Every scan below covers at most 100 columns, however wide the sheet is.
                if (titleLeng > 100)
                {
                    titleLeng = 100;
                }

                // Column label for the right edge, used when building A1-style addresses. It is
                // set again after the columns are cleaned.
                string end1 = Beautify.IntToString(titleLeng);
                //首行判定
                if (string.IsNullOrEmpty(GetRangeText(ActSht, "A1")))
                {
                    // Only one empty top row is removed, and only when A1 displays no text. Rows 2
                    // and below are not checked here.
                    DeleteWorksheetRows(ActSht, 1, 1);
                }

                //删除空白列
                for (int i = titleLeng; i >= 1; i--)
                {
                    // Counts how many of the top 10 cells in this column are empty. The column is
                    // deleted only when all 10 are empty.
                    int notNullSum = 0;
                    for (int j = 1; j <= 10; j++)
                    {
                        Range singleCell = null;
                        try
                        {
                            // Goes cell by cell through COM because the merge state of each cell
                            // is needed, which a bulk Value2 read does not give.
                            singleCell = ActSht.get_Range(Beautify.IntToString(i) + j.ToString());
                            int mergeColumns = GetMergeAreaDimensionCount(singleCell, false, "报表整理列清理合并区域列数", 1);
                            if (mergeColumns > 1)
                            {
                                // A merged block wider than one column is never deleted. Moving i
                                // back by the extra width makes the outer loop skip those columns;
                                // for example, a 3-column merge found at column 9 leads next to
                                // column 6.
                                i -= (mergeColumns - 1);
                                break;
                            }

                            if (singleCell.Value2 == null || singleCell.Value2.ToString() == "")
                            {
                                notNullSum++;
                            }
                            else
                            {
                                // The first non-empty cell ends the check early, so notNullSum
                                // stays under 10 and the column is kept.
                                break;
                            }
                        }
                        finally
                        {
                            if (singleCell != null)
                            {
                                ReleaseComObject(singleCell);
                            }
                        }
                    }

                    if (notNullSum >= 10)
                    {
                        // The loop runs from right to left, so deleting this column does not
                        // change the numbers of the columns still to be visited.
                        DeleteWorksheetColumn(ActSht, i);
                    }
                }

                // Reads the used range again after the columns were deleted. The scan width is
                // again limited to 100 columns.
                r = ActSht.UsedRange;
                SheetCol = r.Row + Convert.ToInt32(GetRangeDimensionCount(r, true, "报表整理重算已用行数", 0)) - 1;
                titleLeng = Math.Min(
                    r.Column + Convert.ToInt32(GetRangeDimensionCount(r, false, "报表整理重算已用列数", 0)) - 1,
                    100);
                // Multiplied as long so a large rows × columns product cannot overflow int before
                // it is compared.
                long rangeReadChunk = (long)SheetCol * titleLeng;
                if (SheetCol > MaxReportCleanupRows || rangeReadChunk > MaxReportCleanupCells)
                {
                    LogHelper.Info(string.Format(
                        "报表整理扫描区域较大（约 {0} 个单元格，{1} 行），将继续按现有顺序处理。",
                        rangeReadChunk,
                        SheetCol));
                }
                end1 = Beautify.IntToString(titleLeng);
                int emptyCol = 0;
                // The range starts at A1, so element [c, l] of the Value2 array is sheet row c,
                // column l. This lets the scan index the array with sheet coordinates.
                rr = ActSht.get_Range($"A1:{end1}{SheetCol}");
                // One bulk read of the whole area. A one-cell area returns a single value, and
                // GetTooneSourceValue handles that case.
                var dataArray = rr.Value2;
                for (int c = 1; c <= SheetCol; c++)
                {
                    for (int l = 1; l <= titleLeng; l++)
                    {
                        string currentText = TooneText(GetTooneSourceValue(dataArray, c, l));
                        string next2NotNull = l + 1 <= titleLeng ? TooneText(GetTooneSourceValue(dataArray, c, l + 1)) : string.Empty;
                        string next3NotNull = l + 2 <= titleLeng ? TooneText(GetTooneSourceValue(dataArray, c, l + 2)) : string.Empty;
                        string next4NotNull = l + 3 <= titleLeng ? TooneText(GetTooneSourceValue(dataArray, c, l + 3)) : string.Empty;

                        if (!string.IsNullOrEmpty(currentText))
                        {
                            //判断是否行中含有‘页’字段,判断是否是页码
                            if (TileEnter != 0)
                            {
                                for (int s = 1; s < titleLeng; s++)
                                {
                                    string valueOfS = TooneText(GetTooneSourceValue(dataArray, c, s));
                                    if (!string.IsNullOrEmpty(valueOfS) && valueOfS.IndexOf("页") > -1)
                                    {
                                        Range rt = null;
                                        try
                                        {
                                            rt = ActSht.get_Range(Beautify.IntToString(s) + c.ToString());
                                            // Clears the cell on the sheet that contains the page
                                            // character.
                                            rt.set_Value(System.Type.Missing, "");
                                        }
                                        finally
                                        {
                                            if (rt != null)
                                            {
                                                ReleaseComObject(rt);
                                            }
                                        }
                                        // Clears the cached array cell too, so reads of this row
                                        // later in the scan see the cell as empty.
                                        if (dataArray is object[,])
                                        {
                                            ((object[,])dataArray)[c, s] = string.Empty;
                                        }
                                    }

                                    Range singleCell = null;
                                    try
                                    {
                                        singleCell = ActSht.get_Range(Beautify.IntToString(s) + c.ToString());
                                        int mergeColumns = GetMergeAreaDimensionCount(singleCell, false, "报表整理页码扫描合并区域列数", 1);
                                        if (mergeColumns > 1)
                                        {
                                            // Skips the rest of a horizontally merged block,
                                            // because only its top-left cell holds the value.
                                            s += (mergeColumns - 1);
                                        }
                                    }
                                    finally
                                    {
                                        if (singleCell != null)
                                        {
                                            ReleaseComObject(singleCell);
                                        }
                                    }
                                }
                            }

                            // TileEnter counts the rows recognised so far. At 0, the first
                            // non-empty cell is taken as the report title. Its text goes into
                            // type, which the final message shows, and the scan moves to the next
                            // row.
                            if (TileEnter == 0)//判断是否是项目名称
                            {
                                Beautify.IntToString(l);
                                type = GetRangeText(ActSht, Beautify.IntToString(l) + c.ToString());
                                l = titleLeng; TileEnter += 1;
                                break;
                            }
                            else if (TileEnter == 1)//判断是否是单位名称
                            {
                                // The second recognised row is accepted only when row 3 has text
                                // in the same column. Otherwise the cell falls through to the
                                // header checks below.
                                if (!string.IsNullOrEmpty(GetRangeText(ActSht, Beautify.IntToString(l) + 3.ToString())))
                                {
                                    GetRangeText(ActSht, Beautify.IntToString(l) + c.ToString());
                                    l = titleLeng;
                                    TileEnter += 1;
                                    break;
                                }
                            }
                            else if (TileEnter == 2)//判断是否是表头
                            {
                                // Because && binds tighter than ||, this reads as ((next two both
                                // empty) or (third one empty)) and not the serial-number word. A
                                // cell containing the scope keyword is accepted in any case.
                                if (currentText.Contains("编制范围") ||
                                    ((next2NotNull == "" && next3NotNull == "" || next4NotNull == "") && currentText != "序号"))
                                {
                                    GetRangeText(ActSht, Beautify.IntToString(l) + c.ToString());
                                    l = titleLeng;
                                    TileEnter += 1;
                                    break;
                                }
                            }

                            Range lr = null, hr = null;
                            try
                            {
                                lr = ActSht.get_Range(Beautify.IntToString(l) + c.ToString());
                                // A merged block spanning at least half the scan width is treated
                                // as a banner and ends this row. Integer division is used: 9
                                // columns give 4.
                                if (GetMergeAreaDimensionCount(lr, false, "报表整理表头识别合并区域列数", 1) >= titleLeng / 2)
                                {
                                    break;
                                }

                                hr = ActSht.get_Range(Beautify.IntToString(l) + c.ToString());
                                Convert.ToString(hr.Text);
                                // The first cell after the three recognised rows whose merge spans
                                // 5 columns or fewer becomes the header anchor. Its row is the
                                // header start, and its merge-area cell count becomes the header
                                // height.
                                if (GetMergeAreaDimensionCount(hr, false, "报表整理标题合并区域列数", 1) <= 5)//获取表头列数(合并)
                                {
                                    TitleRow = ActSht.get_Range(Beautify.IntToString(l) + c.ToString());
                                    titlCol = TitleRow.Row;
                                    // This is a cell count, so it equals the header height in rows
                                    // only when the merge is one column wide. An unmerged anchor
                                    // gives a height of 1.
                                    titleHeight = Convert.ToInt32(GetMergeAreaCellCount(TitleRow, "报表整理标题合并区域单元格数", 1L)); //获取表头高
                                    // Setting both counters to their limits ends both loops once
                                    // the loop steps run, which stops the scan at the first header
                                    // found.
                                    c = SheetCol;
                                    l = titleLeng;
                                }
                            }
                            finally
                            {
                                if (hr != null)
                                {
                                    ReleaseComObject(hr);
                                }
                                if (lr != null)
                                {
                                    ReleaseComObject(lr);
                                }
                            }
                            // Non-empty cells skip the empty-cell counter below.
                            continue;
                        }
                        // emptyCol is not reset when a new row starts, only when it reaches the
                        // limit. Empty cells from earlier rows therefore count towards ending the
                        // current row. With 10 columns, the fifth empty cell counted ends the row.
                        emptyCol += 1;
                        if (emptyCol >= titleLeng / 2)
                        {
                            emptyCol = 0;
                            break;
                        }
                    }

                }
                // With no header found, the method stops here. Column and page-text changes
                // already made stay on the sheet.
                if (TitleRow == null)
                {
                    MessageBox.Show("未识别到可整理的报表表头。", MiravikInfo.ProductName);
                    return;
                }

                List<int> rowsToDelete = new List<int>();
                Range sourceData = null;
                Range titleProbe = null;
                try
                {
                    // The row tests use only columns A to E, read in one bulk call starting at A1
                    // so array rows match sheet rows.
                    sourceData = ActSht.get_Range("A1:E" + SheetCol);
                    var eValues = sourceData.Value2;
                    titleProbe = ActSht.get_Range(Beautify.IntToString(4) + titlCol);
                    // Displayed text of column D in the header's first row. One keyword there
                    // changes which columns count when deciding whether a row is kept.
                    string start1 = titleProbe.Text + "";
                    string titleName = TitleRow.Text + "";
                    // First row after the header; rows from here to the last used row are
                    // candidates for deletion.
                    int titleEndRow = titlCol + titleHeight;
                    bool trustedUniformRows = false;
                    if (SheetCol >= titleEndRow)
                    {
                        Range candidateRows = null;
                        try
                        {
                            candidateRows = ActSht.get_Range(Beautify.IntToString(1) + titleEndRow + ":" + Beautify.IntToString(1) + SheetCol);
                            bool? uniformMergeRows = TryReadUniformMergeCells(candidateRows);
                            // MergeCells on a multi-cell range gives true, false or null for
                            // mixed. Only false, meaning no cell in column A below the header is
                            // merged, skips the per-row merge check below and uses a width of 1
                            // for every row.
                            trustedUniformRows = uniformMergeRows == false;
                        }
                        finally
                        {
                            if (candidateRows != null)
                            {
                                ReleaseComObject(candidateRows);
                            }
                        }
                    }

                    // Rows are tested from the bottom up, so rowsToDelete comes out in descending
                    // order. DeleteRowsInGroups relies on that order.
                    for (int c = SheetCol; c >= titlCol + titleHeight; c--)
                    {
                        Range currentRowProbe = null;
                        try
                        {
                            int cellMerge;
                            if (!trustedUniformRows)
                            {
                                currentRowProbe = ActSht.get_Range(Beautify.IntToString(1) + c);
                                cellMerge = GetMergeAreaDimensionCount(currentRowProbe, false, "报表整理删除行判断合并区域列数", 1);
                            }
                            else
                            {
                                cellMerge = 1;
                            }

                            string value1 = TooneText(GetTooneSourceValue(eValues, c, 1));
                            string value2 = TooneText(GetTooneSourceValue(eValues, c, 2));
                            string value3 = TooneText(GetTooneSourceValue(eValues, c, 3));
                            string value4 = TooneText(GetTooneSourceValue(eValues, c, 4));
                            string value5 = TooneText(GetTooneSourceValue(eValues, c, 5));

                            // A row has leading content only when its A cell is not merged across
                            // columns and A or B holds text.
                            bool hasLeadingValue = (cellMerge <= 1) && (!string.IsNullOrEmpty(value1) || !string.IsNullOrEmpty(value2));
                            // A row is marked for deletion when it has no leading content, or when
                            // A is "1" and B is "2". Such a row still repeats the header's first
                            // two column numbers.
                            bool emptyExceptABC = !hasLeadingValue || (value1 == "1" && value2 == "2");

                            // A row whose A or B text equals the header anchor text is a repeated
                            // header, for example one left by page breaks. It is deleted only when
                            // the header is under 6 cells high.
                            bool duplicateTitle = ((titleName == value1) || (titleName == value2)) && titleHeight < 6;
                            // When column D of the header holds that keyword, text in any of C to
                            // E keeps the row, even if A and B are empty.
                            if (!duplicateTitle && start1 == "细目")
                            {
                                if (!string.IsNullOrEmpty(value3) || !string.IsNullOrEmpty(value4) || !string.IsNullOrEmpty(value5))
                                {
                                    emptyExceptABC = false;
                                }
                            }

                            if (emptyExceptABC || duplicateTitle)
                            {
                                rowsToDelete.Add(c);
                            }
                        }
                        finally
                        {
                            if (currentRowProbe != null)
                            {
                                ReleaseComObject(currentRowProbe);
                            }
                        }
                    }
                }
                finally
                {
                    if (titleProbe != null)
                    {
                        ReleaseComObject(titleProbe);
                    }
                    if (sourceData != null)
                    {
                        ReleaseComObject(sourceData);
                    }
                }
                // Deletion is done after the scan, so row numbers collected bottom-up stay valid.
                DeleteRowsInGroups(ActSht, rowsToDelete);

                //格式调整
                int dataStartRow = titlCol + titleHeight;
                r = ActSht.UsedRange;
                SheetCol = r.Row + Convert.ToInt32(GetRangeDimensionCount(r, true, "报表整理刷新已用行数", 0)) - 1;
                // end1 is not recomputed here; the addresses built below still use the right edge
                // found before the rows were deleted.
                titleLeng = r.Column + Convert.ToInt32(GetRangeDimensionCount(r, false, "报表整理刷新已用列数", 0)) - 1;
                // Comma-separated keyword lists, split at each use. A header that contains any
                // keyword matches its group.
                string sumwords = "合计,单价,金额";//求和字符
                string words = "合计,单价,金额,数量,经济,比例,章,率,费,价,元";//格式为数值型
                string units = "单位";
                string codes = "代号,分项编号";
                for (int j = 1; j <= titleHeight; j++)
                {
                    for (int c = 1; c <= titleLeng; c++)
                    {
                        Range rowData1 = null, cellTitle = null, dataCell = null, widthCell = null;
                        try
                        {
                            rowData1 = ActSht.get_Range("A" + titlCol + ":" + end1 + Convert.ToString(titlCol + titleHeight - 1));
                            cellTitle = ActSht.get_Range(Beautify.IntToString(c) + Convert.ToString(titlCol + j - 1));
                            // Width of the header cell's merge. A header merged over several
                            // columns applies its format to the data under all of them.
                            int cellMerge = GetMergeAreaDimensionCount(cellTitle, false, "报表整理标题格式合并区域列数", 1);
                            string columnTitle = Beautify.IntToString(c);
                            dataCell = ActSht.get_Range(columnTitle + (titlCol + titleHeight).ToString() + ":" + columnTitle + SheetCol);
                            string titleName1 = cellTitle.Text + "";
                            // Column 1 and headers without text go to the code-keyword branch
                            // instead.
                            if (!string.IsNullOrEmpty(titleName1) && c != 1)
                            {
                                if (cellMerge > 1)
                                {
                                    string startColumn = Beautify.IntToString(c);
                                    string endColumn = Beautify.IntToString(c + cellMerge - 1);
                                    if (dataCell != null)
                                    {
                                        ReleaseComObject(dataCell);
                                        dataCell = null;
                                    }
                                    dataCell = ActSht.get_Range(startColumn + (titlCol + titleHeight).ToString() + ":" + endColumn + SheetCol);
                                    // Moves c to the last merged column, so the loop next visits
                                    // the column after the merged block.
                                    c += cellMerge - 1;
                                }
                                // Spaces are removed only for this test, so a header with spaces
                                // between the characters of a keyword still gets two-decimal
                                // accounting format.
                                if (sumwords.Split(',').Any(keyword => titleName1.Replace(" ", "").Contains(keyword)))//合计金额类保留两位小数型
                                {
                                    dataCell.NumberFormatLocal = @"_(* #,##0.00_);_(* (#,##0.00);_(* ""-""??_);_(@_)";
                                    dataCell.HorizontalAlignment = XlHAlign.xlHAlignRight;
                                }

                                // Numeric-type keywords, excluding headers that contain the number
                                // character, have each value written back onto itself and a width
                                // of 12.
                                if (words.Split(',').Any(keyword => titleName1.Contains(keyword)) && !titleName1.Contains("号"))//金额类单元格设置列宽
                                {
                                    // Writes the range's value back onto the same range; Value is
                                    // passed through unchanged.
                                    dataCell.set_Value(System.Type.Missing, dataCell.get_Value(System.Type.Missing));
                                    if (cellMerge > 1)
                                    {
                                        // c has already been moved past the merge, so the width
                                        // goes on the last column of the block. For example, a
                                        // header merged over D:F sets the width of F.
                                        string targetColumn = Beautify.IntToString(c);
                                        widthCell = ActSht.get_Range(targetColumn + (titlCol + titleHeight).ToString() + ":" + targetColumn + SheetCol);
                                        widthCell.ColumnWidth = 12;
                                    }
                                    else
                                    {
                                        dataCell.ColumnWidth = 12;
                                    }
                                }
                                else if (units.Split(',').Any(keyword => titleName1.Contains(keyword)))//单位类左对齐
                                {
                                    dataCell.HorizontalAlignment = XlHAlign.xlHAlignLeft;
                                }
                                else
                                {
                                    dataCell.HorizontalAlignment = XlHAlign.xlHAlignLeft;
                                }

                            }
                            else if (codes.Split(',').Any(keyword => titleName1.Contains(keyword)))//设置代号自动宽，居中
                            {
                                // Autofits column A itself, whichever column holds the code
                                // header, and centres that column's data.
                                AutoFitRange(ActSht, "A:A");
                                dataCell.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                            }
                        }
                        finally
                        {
                            if (widthCell != null)
                            {
                                ReleaseComObject(widthCell);
                            }
                            if (dataCell != null)
                            {
                                ReleaseComObject(dataCell);
                            }
                            if (cellTitle != null)
                            {
                                ReleaseComObject(cellTitle);
                            }
                            if (rowData1 != null)
                            {
                                ReleaseComObject(rowData1);
                            }
                        }
                    }
                }

                // Autofits the header area from row 1 down to the first data row, using the column
                // edge held in end1.
                AutoFitRange(ActSht, $"A1:{end1}{dataStartRow}");
                if (titleHeight < 6)
                {
                    Range rtop = null;
                    try
                    {
                        // Selecting the first data row's A cell and then turning freeze off and on
                        // freezes the panes above it. This is done only for headers under 6 cells
                        // high.
                        rtop = ActSht.get_Range("A" + dataStartRow);
                        rtop.Select();
                    }
                    finally
                    {
                        if (rtop != null)
                        {
                            ReleaseComObject(rtop);
                        }
                    }
                    xlApp.ActiveWindow.FreezePanes = false;
                    xlApp.ActiveWindow.FreezePanes = true;
                }
                xlApp.ActiveWindow.Zoom = 120;
                DateTime endtime = System.DateTime.Now;
                TimeSpan ts = endtime.Subtract(begintime);
                // type holds the title text taken when the first row was recognised; the elapsed
                // time is shown in seconds to two decimals.
                MessageBox.Show($"{type}整理完毕！\n总共花费{ts.TotalSeconds.ToString("f2")}s.", MiravikInfo.ProductName);
            }
            catch (Exception ex)
            {
                // All failures, including COM errors, end up here. The exception is logged with a
                // fixed error code and module name before the generic message box is shown.
                ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "OneClickOrganization",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "报表整理"
                });
                MessageBox.Show("很遗憾，整理任务未能顺利进行。由于这份 E1 表格的数据格式暂未在系统适配范围内，导致此次操作无法完成，还请谅解。");
            }
            finally
            {
                // Only the header anchor and the scan range are released here; ranges from the
                // other phases were released in their own finally blocks.
                if (TitleRow != null) ReleaseComObject(TitleRow);
                if (rr != null) ReleaseComObject(rr);
            }
        }

        /// <summary>
        /// Builds a new sheet from a two-block summary table. Each source row may yield one item
        /// from its left block and one from its right block. Items are sorted by serial number and
        /// written with a header, fixed widths and a table style. A source sheet that ends at
        /// column 23 or later gets the seven-column layout with an extra price column; narrower
        /// sheets get six columns.
        /// </summary>
        public void Toone_9(Worksheet sh, Workbook ActBk)
        {
            Range sourceData = null;
            try
            {
                // Checks first that the used range can be read at all. A failure here is logged
                // and cancels the method before the new sheet is added.
                sourceData = sh != null ? sh.UsedRange : null;
                if (sourceData == null)
                {
                    MessageBox.Show("未检测到可整理的数据。", MiravikInfo.ProductName);
                    return;
                }

                // Limit-plus-one fallbacks make counts that cannot be read show as over the limit
                // in the log.
                long sourceRows = GetRangeDimensionCount(sourceData, true, "报表整理已用行数", MaxReportCleanupRows + 1L);
                long sourceEndRow = sourceData.Row + sourceRows - 1;
                if (GetRangeCellCount(sourceData, "报表整理数据区域", MaxReportCleanupCells + 1L) > MaxReportCleanupCells ||
                    sourceRows > MaxReportCleanupRows ||
                    sourceEndRow > MaxReportCleanupRows)
                {
                    LogHelper.Info(string.Format(
                        "报表整理数据区域较大（{0} 行），将继续按现有顺序处理。",
                        sourceRows));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("读取同望汇总表已用区域失败：" + ex.Message, ex);
                MessageBox.Show("无法读取当前工作表的已用区域，已取消报表整理。", MiravikInfo.ProductName);
                return;
            }

            // The new worksheet is added before any rows are read. Its name depends on the last
            // used column of the source.
            Worksheet newSheet = (Worksheet)ActBk.Worksheets.Add(Type.Missing, Type.Missing, 1, XlSheetType.xlWorksheet);
            // Reads the used range again for the row and column bounds. Dimension reads that fail
            // fall back to 0 here.
            sourceData = sh.UsedRange;
            int SheetRow = sourceData.Row + Convert.ToInt32(GetRangeDimensionCount(sourceData, true, "09表整理已用行数", 0)) - 1;
            int SheetCol = sourceData.Column + Convert.ToInt32(GetRangeDimensionCount(sourceData, false, "09表整理已用列数", 0)) - 1;
            if (SheetCol >= 23)
            {
                newSheet.Name = "工料机整理表（09-1表）";
            }
            else
            {
                newSheet.Name = "工料机整理表（09表）";
            }

            // Items collected from both blocks of every source row, before filtering and sorting.
            List<Toone_07Dto> lBox = new List<Toone_07Dto>();

            {
                Range rangeData = null;
                try
                {
                    // Data starts at row 6; a sheet that ends earlier yields no items, and only
                    // the header rows are written.
                    if (SheetRow >= 6)
                    {
                        // The range starts at B6, so array column k is sheet column k + 1 and
                        // array row 1 is sheet row 6.
                        rangeData = sh.get_Range("B6:R" + SheetRow);
                        object range = rangeData.Value2;
                        for (int i = 6; i <= SheetRow; i++)
                        {
                            // Converts the sheet row to the 1-based array row. For example, sheet
                            // row 10 is array row 5.
                            int row = i - 5;
                            // The left block's name is at array column 2 (sheet C). An empty name,
                            // or a repeated name-column heading, skips the block.
                            object labor = GetTooneSourceValue(range, row, 2);
                            if (labor != null && Convert.ToString(labor) != "" && Convert.ToString(labor) != "名称")
                            {
                                // Left-block fields: serial number from array column 1, unit from
                                // 3, code from 4, then prices and remark from 5 to 7 in the wide
                                // layout or 5 to 6 otherwise.
                                lBox.Add(new Toone_07Dto
                                {
                                    SrNo = TooneDecimal(GetTooneSourceValue(range, row, 1)),
                                    Code = TooneText(GetTooneSourceValue(range, row, 4)),
                                    Name = TooneText(labor),
                                    Unit = TooneText(GetTooneSourceValue(range, row, 3)),
                                    QuotaPrice = SheetCol >= 23 ? TooneDecimal(GetTooneSourceValue(range, row, 5)) : 0,
                                    BudgetedPrice = SheetCol >= 23 ? TooneDecimal(GetTooneSourceValue(range, row, 6)) : TooneDecimal(GetTooneSourceValue(range, row, 5)),
                                    Remark = SheetCol >= 23 ? TooneText(GetTooneSourceValue(range, row, 7)) : TooneText(GetTooneSourceValue(range, row, 6))
                                });
                            }

                            // The right block is present when array column 10 (sheet K) has text
                            // other than the name heading.
                            object machinery = GetTooneSourceValue(range, row, 10);
                            if (machinery != null && Convert.ToString(machinery) != "" && Convert.ToString(machinery) != "名称")
                            {
                                // In the wide layout the right block's serial number, name, unit
                                // and code are read two array columns further right; the prices
                                // and remark use fixed columns 14, 15 and 17, or 14 and 16.
                                int extraOffset = SheetCol >= 23 ? 2 : 0;
                                lBox.Add(new Toone_07Dto
                                {
                                    SrNo = TooneDecimal(GetTooneSourceValue(range, row, 8 + extraOffset)),
                                    Code = TooneText(GetTooneSourceValue(range, row, 12 + extraOffset)),
                                    Name = TooneText(GetTooneSourceValue(range, row, 10 + extraOffset)),
                                    Unit = TooneText(GetTooneSourceValue(range, row, 11 + extraOffset)),
                                    QuotaPrice = SheetCol >= 23 ? TooneDecimal(GetTooneSourceValue(range, row, 14)) : 0,
                                    BudgetedPrice = SheetCol >= 23 ? TooneDecimal(GetTooneSourceValue(range, row, 15)) : TooneDecimal(GetTooneSourceValue(range, row, 14)),
                                    Remark = SheetCol >= 23 ? TooneText(GetTooneSourceValue(range, row, 17)) : TooneText(GetTooneSourceValue(range, row, 16))
                                });
                            }
                        }
                    }
                }
                finally
                {
                    if (rangeData != null)
                    {
                        ReleaseComObject(rangeData);
                    }
                }
            }

            // The first three header lines of the source, B2 to B4, are copied to A1 to A3 of the
            // new sheet.
            SetRangeValue(newSheet, "A1", GetRangeValue(sh, "B2"));
            SetRangeValue(newSheet, "A2", GetRangeValue(sh, "B3"));
            SetRangeValue(newSheet, "A3", GetRangeValue(sh, "B4"));
            SetRangeValue(newSheet, "A4", "序号");
            SetRangeValue(newSheet, "B4", "代号");
            SetRangeValue(newSheet, "C4", "名称");
            SetRangeValue(newSheet, "D4", "单位");
            if (SheetCol >= 23)
            {
                SetRangeValue(newSheet, "E4", "定额单价");
                SetRangeValue(newSheet, "F4", "预算单价");
                SetRangeValue(newSheet, "G4", "备注");
            }
            else
            {
                SetRangeValue(newSheet, "E4", "预算单价");
                SetRangeValue(newSheet, "F4", "备注");
            }

            // Items whose serial number is not numeric become 0 through TooneDecimal and are
            // dropped. OrderBy is stable, so equal serial numbers keep their read order.
            lBox = lBox.Where(d => d.SrNo != 0).OrderBy(d => d.SrNo).ToList();
            int colCount = SheetCol >= 23 ? 7 : 6;
            if (lBox.Count > 0)
            {
                // A single two-dimensional array is written in one Value2 assignment instead of
                // cell by cell. Its width matches the layout.
                object[,] array = new object[lBox.Count, colCount];
                for (int i = 0; i < lBox.Count; i++)
                {
                    array[i, 0] = lBox[i].SrNo;
                    // The leading apostrophe makes Excel store the code as text, so codes keep
                    // leading zeros and are not read as numbers.
                    array[i, 1] = "'" + lBox[i].Code;
                    array[i, 2] = lBox[i].Name;
                    array[i, 3] = lBox[i].Unit;
                    if (SheetCol >= 23)
                    {
                        array[i, 4] = lBox[i].QuotaPrice;
                        array[i, 5] = lBox[i].BudgetedPrice;
                        array[i, 6] = lBox[i].Remark;
                    }
                    else
                    {
                        array[i, 4] = lBox[i].BudgetedPrice;
                        array[i, 5] = lBox[i].Remark;
                    }
                }
                // Target rows start at 5. For example, 3 items with 7 columns fill A5:G7.
                Range target = newSheet.get_Range("A5:" + Beautify.IntToString(colCount) + (lBox.Count + 4));
                try
                {
                    target.Value2 = array;
                }
                finally
                {
                    ReleaseComObject(target);
                }
            }

            AutoFitRange(newSheet, "B:E");
            // Selecting row 5 and freezing keeps the four header rows in view.
            SelectRange(newSheet, "5:5");
            xlApp.ActiveWindow.FreezePanes = true;
            MergeRange(newSheet, "A1:G1");
            SetRangeHorizontalAlignment(newSheet, "A1:G1", XlHAlign.xlHAlignCenter);
            SetRangeFontSize(newSheet, "A1", 18);
            SetRangeHorizontalAlignment(newSheet, "A4:G4", XlHAlign.xlHAlignCenter);
            // At least 5, so the formatting ranges below stay valid when no items were written.
            int lastUsedRow = Math.Max(5, GetLastUsedRowInColumn(newSheet, 1));
            SetRangeHorizontalAlignment(newSheet, "A5:B" + lastUsedRow, XlHAlign.xlHAlignCenter);
            SetRangeHorizontalAlignment(newSheet, "D5:D" + lastUsedRow, XlHAlign.xlHAlignCenter);
            SetRangeColumnWidth(newSheet, "A:A", 6.5d);
            SetRangeColumnWidth(newSheet, "B:B", 18d);
            SetRangeColumnWidth(newSheet, "C:C", 48d);
            SetRangeRowHeight(newSheet, "4:4", 24d);
            SetRangeWrapText(newSheet, "C:C", true);
            // Only column E gets the two-decimal format. In the wide layout that is the quota
            // price; otherwise it is the budget price.
            SetRangeNumberFormatLocal(newSheet, "E5:E" + lastUsedRow, "0.00_ ");
            SetRangeVerticalAlignment(newSheet, "A:G", XlVAlign.xlVAlignCenter);
            // The table always covers A to G, whichever layout was used.
            ApplyListObjectStyleWithFallback(newSheet, $"A4:G{lastUsedRow}", "工料机表111", "TableStyleMedium3");
            // A source ending exactly at column 20 loses column G of the new sheet after the table
            // has been styled.
            if (SheetCol == 20)
            {
                DeleteRange(newSheet, "G:G");
            }
        }

        /// <summary>
        /// Reads one cell from a Value2 result. Multi-cell ranges give a 1-based object[,], while a
        /// single cell gives a plain value. That value is returned only for position (1, 1), and
        /// every other position gives null.
        /// </summary>
        private static object GetTooneSourceValue(object sourceData, int row, int column)
        {
            if (sourceData is object[,] values)
            {
                return values[row, column];
            }
            return row == 1 && column == 1 ? sourceData : null;
        }

        /// <summary>
        /// Non-numeric values, including null, give 0. Toone_9 treats a serial number of 0 as a row
        /// to drop.
        /// </summary>
        private static decimal TooneDecimal(object value)
        {
            return FormatterHelper.IsNumeric(value) ? Convert.ToDecimal(value) : 0;
        }

        /// <summary>
        /// Keeps null for empty cells instead of turning them into an empty string, so callers can
        /// tell an empty cell from a cell holding an empty string.
        /// </summary>
        private static string TooneText(object value)
        {
            return value == null ? null : Convert.ToString(value);
        }

        /// <summary>
        /// Finds the last non-empty row in a column by starting at the sheet's bottom row and
        /// moving up with End(xlUp). A column with no data ends at row 1, and 1 is returned.
        /// </summary>
        private static int GetLastUsedRowInColumn(Worksheet worksheet, int column)
        {
            if (worksheet == null)
            {
                return 1;
            }

            Range currentRegion = null;
            Range cellAddress = null;
            try
            {
                int bottomRow = 1048576;
                try
                {
                    // The bottom row comes from the sheet's own row count; if that read fails,
                    // 65536 is used instead.
                    bottomRow = Convert.ToInt32(worksheet.Rows.Count);
                }
                catch
                {
                    bottomRow = 65536;
                }
                currentRegion = worksheet.get_Range(Beautify.IntToString(column) + bottomRow);
                cellAddress = currentRegion != null ? currentRegion.get_End(XlDirection.xlUp) : null;
                return cellAddress == null ? 1 : cellAddress.Row;
            }
            finally
            {
                if (cellAddress != null) ReleaseComObject(cellAddress);
                if (currentRegion != null) ReleaseComObject(currentRegion);
            }
        }

        /// <summary>
        /// Deletes the given rows in runs of consecutive numbers, one COM call per run. The list
        /// must be in descending order. Runs are then deleted bottom-up, so the numbers still
        /// queued stay valid. For example, [20, 19, 18, 15, 14] deletes 18:20 and then 14:15.
        /// </summary>
        private static void DeleteRowsInGroups(Worksheet worksheet, List<int> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                return;
            }

            int lastRow = rows[0];
            int firstRow = rows[0];
            for (int index = 1; index < rows.Count; index++)
            {
                // The next number directly above the current run extends it upwards; any other
                // number closes the run.
                if (rows[index] == firstRow - 1)
                {
                    firstRow = rows[index];
                    continue;
                }

                DeleteWorksheetRows(worksheet, firstRow, lastRow);
                firstRow = rows[index];
                lastRow = rows[index];
            }

            // Deletes the last run, which is still open when the loop ends.
            DeleteWorksheetRows(worksheet, firstRow, lastRow);
        }

        /// <summary>
        /// Deletes whole rows from startRow to endRow using an address such as "5:9". A null sheet,
        /// a non-positive start or a reversed pair does nothing.
        /// </summary>
        private static void DeleteWorksheetRows(Worksheet worksheet, int startRow, int endRow)
        {
            if (worksheet == null || startRow <= 0 || endRow < startRow)
            {
                return;
            }

            Range rowsRange = null;
            try
            {
                rowsRange = worksheet.get_Range(startRow + ":" + endRow);
                rowsRange.Delete(System.Type.Missing);
            }
            finally
            {
                if (rowsRange != null) ReleaseComObject(rowsRange);
            }
        }

        /// <summary>
        /// Deletes one whole column using an address of the form "X:X" built from the column label.
        /// A null sheet or a non-positive column does nothing.
        /// </summary>
        private static void DeleteWorksheetColumn(Worksheet worksheet, int column)
        {
            if (worksheet == null || column <= 0)
            {
                return;
            }

            Range columnRange = null;
            try
            {
                string address = Beautify.IntToString(column);
                columnRange = worksheet.get_Range(address + ":" + address);
                columnRange.Delete(System.Type.Missing);
            }
            finally
            {
                if (columnRange != null) ReleaseComObject(columnRange);
            }
        }

        /// <summary>
        /// True only when no cell in the range holds non-whitespace text. A failed read counts as
        /// non-empty, so this returns false.
        /// </summary>
        bool CheckRangAllEmpty(Range rang)
        {
            return !RangeHasValueByValue2(rang);
        }

        /// <summary>
        /// Returns the cell's displayed text, not its raw value. A null sheet, a missing range or a
        /// failed read gives an empty string; the failure is logged at info level.
        /// </summary>
        static string GetRangeText(Worksheet worksheet, string address)
        {
            Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                return Convert.ToString(range?.Text) ?? string.Empty;
            }
            catch (Exception ex)
            {
                LogHelper.Info("报表整理读取单元格文本失败，按空处理: " + address + ", " + ex.Message);
                return string.Empty;
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Returns the raw Value2, or null for a null sheet. There is no catch, so COM errors reach
        /// the caller.
        /// </summary>
        private static object GetRangeValue(Worksheet worksheet, string address)
        {
            Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                return range?.Value2;
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Writes Value2. A null sheet makes the call do nothing.
        /// </summary>
        private static void SetRangeValue(Worksheet worksheet, string address, object value)
        {
            Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                if (range != null)
                {
                    range.Value2 = value;
                }
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        /// <summary>
        /// This helper and the setters below it share one pattern: take the range, apply one
        /// operation, and release the range in finally. A null sheet makes the call do nothing.
        /// </summary>
        private static void AutoFitRange(Worksheet worksheet, string address)
        {
            Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                if (range == null)
                {
                    return;
                }
                range.AutoFit();
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        private static void SelectRange(Worksheet worksheet, string address)
        {
            Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                if (range == null)
                {
                    return;
                }
                range.Select();
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        private static void MergeRange(Worksheet worksheet, string address)
        {
            Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                if (range == null)
                {
                    return;
                }
                range.Merge();
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Sets the font size through the range's Font object. Only the range is released in
        /// finally.
        /// </summary>
        private static void SetRangeFontSize(Worksheet worksheet, string address, double fontSize)
        {
            Range range = null;
            Font font = null;
            try
            {
                range = worksheet?.get_Range(address);
                font = range?.Font;
                if (font != null)
                {
                    font.Size = fontSize;
                }
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        private static void SetRangeColumnWidth(Worksheet worksheet, string address, double width)
        {
            Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                if (range != null)
                {
                    range.ColumnWidth = width;
                }
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        private static void SetRangeRowHeight(Worksheet worksheet, string address, double height)
        {
            Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                if (range != null)
                {
                    range.RowHeight = height;
                }
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        private static void SetRangeNumberFormatLocal(Worksheet worksheet, string address, string numberFormatLocal)
        {
            Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                if (range != null)
                {
                    range.NumberFormatLocal = numberFormatLocal;
                }
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        private static void SetRangeVerticalAlignment(Worksheet worksheet, string address, XlVAlign alignment)
        {
            Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                if (range != null)
                {
                    range.VerticalAlignment = alignment;
                }
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        private static void SetRangeHorizontalAlignment(Worksheet worksheet, string address, XlHAlign alignment)
        {
            Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                if (range != null)
                {
                    range.HorizontalAlignment = alignment;
                }
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        private static void SetRangeWrapText(Worksheet worksheet, string address, bool wrapText)
        {
            Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                if (range != null)
                {
                    range.WrapText = wrapText;
                }
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Deletes the range using Excel's default shift direction.
        /// </summary>
        private static void DeleteRange(Worksheet worksheet, string address)
        {
            Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                if (range == null)
                {
                    return;
                }
                range.Delete();
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Whitespace-only cells count as empty. A single-cell range is checked on its plain value.
        /// Any exception returns true, so the range is treated as holding data.
        /// </summary>
        private static bool RangeHasValueByValue2(Range range)
        {
            if (range == null)
            {
                return false;
            }
            try
            {
                object data = range.Value2;
                if (!(data is object[,] array))
                {
                    return data != null && !string.IsNullOrWhiteSpace(Convert.ToString(data));
                }
                // Takes the bounds from the array itself instead of assuming they start at 1.
                int rowLower = array.GetLowerBound(0), rowUpper = array.GetUpperBound(0);
                int colLower = array.GetLowerBound(1), colUpper = array.GetUpperBound(1);
                for (int r = rowLower; r <= rowUpper; r++)
                {
                    for (int c = colLower; c <= colUpper; c++)
                    {
                        object cell = array[r, c];
                        if (cell != null && !string.IsNullOrWhiteSpace(Convert.ToString(cell)))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("报表整理空白检测 Value2失败，按非空处理: " + ex.Message);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries CountLarge first, then Count, and returns the fallback only if both fail. A null
        /// range gives 0, not the fallback, so callers may get 0 from a missing range.
        /// </summary>
        private static long GetRangeCellCount(Range range, string rangeName, long fallback)
        {
            if (range == null)
            {
                return 0;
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
        /// Counts rows or columns by taking the range's Rows or Columns collection and passing it
        /// to GetRangeCellCount.
        /// </summary>
        private static long GetRangeDimensionCount(Range range, bool rows, string rangeName, long fallback)
        {
            return GetRangeCellCount(rows ? (range != null ? range.Rows : null) : (range != null ? range.Columns : null), rangeName, fallback);
        }

        /// <summary>
        /// Returns the range's MergeCells flag when Excel reports a single true or false. A mixed
        /// result, a null range or an exception gives null; callers then check each row.
        /// </summary>
        private static bool? TryReadUniformMergeCells(Range rng)
        {
            try
            {
                object mergeValue = rng != null ? rng.MergeCells : null;
                if (mergeValue is bool mergeFlag)
                {
                    return mergeFlag;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取合并单元格状态失败，按混合状态处理: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Width or height of the merge block holding the cell. An unmerged cell's merge area is
        /// the cell itself, so the result is 1. A null range or an error gives the fallback.
        /// </summary>
        private static int GetMergeAreaDimensionCount(Range range, bool rows, string rangeName, int fallback)
        {
            try
            {
                if (range == null)
                {
                    return fallback;
                }
                return Convert.ToInt32(GetRangeDimensionCount(range.MergeArea, rows, rangeName, fallback));
            }
            catch (Exception ex)
            {
                LogHelper.Info(string.Format("{0} 读取失败，按 {1} 处理: {2}", rangeName, fallback, ex.Message));
                return fallback;
            }
        }

        /// <summary>
        /// Total number of cells in the merge block holding the cell, with the same fallback rules
        /// as the dimension version.
        /// </summary>
        private static long GetMergeAreaCellCount(Range range, string rangeName, long fallback)
        {
            try
            {
                if (range == null)
                {
                    return fallback;
                }
                return GetRangeCellCount(range.MergeArea, rangeName, fallback);
            }
            catch (Exception ex)
            {
                LogHelper.Info(string.Format("{0} 读取失败，按 {1} 处理: {2}", rangeName, fallback, ex.Message));
                return fallback;
            }
        }

        /// <summary>
        /// Turns the range into a table with its first row as the header, then sets the table's
        /// name and style. Any exception from creating, naming or styling is logged, and plain
        /// borders and shading are applied instead.
        /// </summary>
        private static void ApplyListObjectStyleWithFallback(
            Worksheet worksheet,
            string rangeAddress,
            string tableName,
            string tableStyleName)
        {
            Range tableRange = null;
            try
            {
                tableRange = worksheet.get_Range(rangeAddress);
                ListObject table = worksheet.ListObjects.Add(
                    XlListObjectSourceType.xlSrcRange,
                    tableRange,
                    Type.Missing,
                    XlYesNoGuess.xlYes,
                    Type.Missing);
                table.Name = tableName;
                table.TableStyle = tableStyleName;
            }
            catch (Exception ex)
            {
                LogHelper.Error("ListObject样式应用失败，已退回普通区域样式", ex);
                ApplyPlainTableStyle(tableRange);
            }
        }

        /// <summary>
        /// Releases one reference to a COM wrapper. Other values and null are ignored, and
        /// exceptions from the release are swallowed so cleanup code in finally blocks cannot
        /// throw.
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
            }
        }

        /// <summary>
        /// Approximates a table look without a table: thin borders on all cells, a bold tinted
        /// header row, and tint on every second row after the header.
        /// </summary>
        private static void ApplyPlainTableStyle(Range tableRange)
        {
            if (tableRange == null)
            {
                return;
            }

            Worksheet worksheet = null;
            Range headerRow = null;
            Range shadedRow = null;
            try
            {
                tableRange.Borders.LineStyle = XlLineStyle.xlContinuous;
                tableRange.Borders.Weight = XlBorderWeight.xlThin;
                worksheet = tableRange.Worksheet;
                int rowCount = Convert.ToInt32(GetRangeDimensionCount(tableRange, true, "ListObject回退区域行数", 1));
                int columnCount = Convert.ToInt32(GetRangeDimensionCount(tableRange, false, "ListObject回退区域列数", 1));
                string firstColumn = Beautify.IntToString(tableRange.Column);
                string lastColumn = Beautify.IntToString(tableRange.Column + columnCount - 1);
                headerRow = worksheet != null
                    ? worksheet.get_Range(firstColumn + tableRange.Row + ":" + lastColumn + tableRange.Row)
                    : null;
                if (headerRow == null)
                {
                    return;
                }
                headerRow.Font.Bold = true;
                headerRow.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(217, 225, 242));

                if (rowCount <= 1)
                {
                    return;
                }

                // Offsets 2, 4, 6… shade the first, third and later data rows. For a table
                // starting at row 4 with 5 rows, rows 5 and 7 are shaded.
                for (int rowOffset = 2; rowOffset <= rowCount; rowOffset += 2)
                {
                    int rowNumber = tableRange.Row + rowOffset - 1;
                    shadedRow = worksheet != null
                        ? worksheet.get_Range(firstColumn + rowNumber + ":" + lastColumn + rowNumber)
                        : null;
                    if (shadedRow != null)
                    {
                        shadedRow.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(242, 246, 252));
                        // Each shaded row is released straight away; the finally block covers only
                        // a row left over when an exception occurs.
                        ReleaseComObject(shadedRow);
                        shadedRow = null;
                    }
                }
            }
            finally
            {
                if (shadedRow != null) ReleaseComObject(shadedRow);
                if (headerRow != null) ReleaseComObject(headerRow);
            }
        }
    }
}
