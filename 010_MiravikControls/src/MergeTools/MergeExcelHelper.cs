/*
 * Drives Excel through COM interop to merge and split worksheets and workbooks. MergeWorkspaces
 * finds the header rows that the active sheet shares with another sheet and copies them to a new
 * result sheet. It then appends the data rows of every sheet with that header, adding a column
 * with each row's source sheet name. SplitWorkspace and SplitWorkspaceByElement break the active
 * sheet into new sheets, by row count or by the values of a chosen tag column, and copy the header
 * into each new sheet. MergeXlsxFiles copies the sheets of chosen files into a new workbook on its
 * own STA thread, and SplitXlsxFile saves each sheet as a separate .xlsx file. Private helpers
 * measure used ranges, build names Excel and the file system accept, copy row blocks and release
 * COM references.
 */
using Miravik.Common;
using Miravik.Model;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Miravik.Controls.MergeTools
{
    using Excel = Microsoft.Office.Interop.Excel;
    /// <summary>
    /// 合并工具
    /// </summary>
    public class MergeExcelHelper
    {
        /// <summary>
        /// The Excel application every operation works on. Public methods read ActiveSheet and
        /// ActiveWorkbook from it when they run, so the outcome depends on what is active at call
        /// time.
        /// </summary>
        private Excel.Application xlApp;

        public MergeExcelHelper(Excel.Application App)
        {
            xlApp = App;
        }

        /// <summary>
        /// These four size thresholds stop nothing: MergeWorkspaces and IsMergeSourceTooLarge only
        /// write a log line when a sheet or the running total goes past them, and processing
        /// continues.
        /// </summary>
        private const long MaxMergeWorksheetCells = 200000;
        private const long MaxMergeWorksheetRows = 50000;
        private const long MaxMergeResultCells = 500000;
        private const long MaxMergeResultRows = 200000;
        /// <summary>
        /// Hard upper bound on the sheets SplitWorkspace and SplitWorkspaceByElement may create;
        /// SplitXlsxFile only logs when a workbook has more sheets than this.
        /// </summary>
        private const int MaxGeneratedSplitWorksheets = 200;
        /// <summary>
        /// MergeXlsxFiles rejects a selection with more files than this before starting its worker
        /// thread.
        /// </summary>
        private const int MaxMergeWorkbookFiles = 50;
        /// <summary>
        /// DeleteEmptyCells refuses to delete when the rows above or columns left of the used range
        /// exceed these counts.
        /// </summary>
        private const int MaxLeadingBlankRowsToDelete = 50000;
        private const int MaxLeadingBlankColumnsToDelete = 1000;
        /// <summary>
        /// MergeWorkspaces refuses to move the finished table when the chosen start cell lies
        /// further than this many rows or columns from A1.
        /// </summary>
        private const int MaxOutputStartRowOffset = 5000;
        private const int MaxOutputStartColumnOffset = 1000;

        /// <summary>
        /// Builds a name Excel accepts for a sheet. Blank input becomes "Sheet", each of the seven
        /// characters Excel forbids in sheet names becomes '_', and the base is cut so that base
        /// plus the "-n" suffix fits in 31 characters. Example: a 40-character name with
        /// suffixIndex 3 gets suffix "-3", the base is cut to 29 characters, and the result is 31
        /// characters long. A suffixIndex of 0 adds no suffix.
        /// </summary>
        private static string BuildSafeWorksheetName(string name, int suffixIndex = 0)
        {
            string baseName = string.IsNullOrWhiteSpace(name) ? "Sheet" : name.Trim();
            foreach (char invalidChar in new[] { ':', '\\', '/', '?', '*', '[', ']' })
            {
                baseName = baseName.Replace(invalidChar, '_');
            }

            string suffix = suffixIndex > 0 ? "-" + suffixIndex.ToString() : string.Empty;
            // Math.Max keeps at least one base character even if the suffix alone would use up the
            // 31-character limit.
            int maxBaseLength = Math.Max(1, 31 - suffix.Length);
            if (baseName.Length > maxBaseLength)
            {
                baseName = baseName.Substring(0, maxBaseLength);
            }

            return baseName + suffix;
        }

        /// <summary>
        /// Assigning a name that another sheet in the workbook already uses throws. The method
        /// therefore tries the plain name first and then the suffixes "-1" through "-999". It
        /// returns false for a null sheet or when all 1000 attempts fail, and in that case the
        /// sheet keeps its current name.
        /// </summary>
        private static bool TrySetWorksheetName(Worksheet worksheet, string desiredName)
        {
            if (worksheet == null)
            {
                return false;
            }

            // Any exception from the assignment is swallowed so that the loop moves on to the next
            // suffix.
            for (int attempt = 0; attempt <= 999; attempt++)
            {
                try
                {
                    worksheet.Name = BuildSafeWorksheetName(desiredName, attempt);
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Makes a text fragment usable in a file name. Characters from
        /// Path.GetInvalidFileNameChars become '_', the result is capped at 80 characters, and
        /// blank input falls back to "Sheet". SplitXlsxFile uses it for both the workbook prefix
        /// and the sheet part of each saved file name.
        /// </summary>
        private static string BuildSafeFileNamePart(string name)
        {
            string safeName = string.IsNullOrWhiteSpace(name) ? "Sheet" : name.Trim();
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                safeName = safeName.Replace(invalidChar, '_');
            }

            // The 80-character cap keeps "<workbook>-<sheet>.xlsx" short, since both parts pass
            // through here.
            if (safeName.Length > 80)
            {
                safeName = safeName.Substring(0, 80);
            }

            return string.IsNullOrWhiteSpace(safeName) ? "Sheet" : safeName;
        }

        /// <summary>
        /// Row and column numbers are 1-based, as in Excel's Cells indexer. get_Range with the two
        /// corner cells yields the whole rectangle. Callers release the returned range through
        /// ReleaseComObject, usually in a finally block.
        /// </summary>
        private static Range GetRangeByCells(Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            Range startCell = null;
            Range endCell = null;
            Range cells = worksheet.Cells;

            startCell = cells[startRow, startColumn] as Range;
            endCell = cells[endRow, endColumn] as Range;
            return worksheet.get_Range(startCell, endCell);
        }

        /// <summary>
        /// Reads the cell's displayed Text rather than Value2, so the number format takes part in
        /// comparisons: the same value shown as "1" and "1.00" does not match. Convert.ToString
        /// turns a null into an empty string, so callers can call Equals on the result without a
        /// null check.
        /// </summary>
        private static string ReadCellText(Worksheet worksheet, int row, int column)
        {
            return System.Convert.ToString((worksheet.Cells[row, column] as Range)?.Text);
        }

        /// <summary>
        /// Writes through Value2 and does nothing when the indexer does not yield a Range.
        /// </summary>
        private static void SetCellValue(Worksheet worksheet, int row, int column, object value)
        {
            Range cell = null;
            cell = worksheet.Cells[row, column] as Range;
            if (cell != null)
            {
                cell.Value2 = value;
            }
        }

        /// <summary>
        /// 把当前工作簿中的所有格式相同的表合并到一个新表中，并在最后一列加上工作表名称
        /// </summary>
        public void MergeWorkspaces()
        {
            //使用input框让用户选择合并后表格的起始单元格
            //注意可能会选中多个单元格
            Excel.Range rng = xlApp.InputBox("请选择合并后表格的起始单元格", MiravikInfo.ProductName, System.Type.Missing,
                            System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, 8) as Excel.Range;
            // The start cell for the finished table on the result sheet. It stays "A1" when the
            // InputBox is cancelled (the False it returns is not a Range, so rng is null) or when
            // the address contains '!'.
            string yourTitleCell = "A1";  //起始单元格

            //判断是否有正确的选区
            if (rng != null)
            {
                //获取选区的名称
                string cellName = rng.get_Address(
                    System.Type.Missing,
                    System.Type.Missing,
                    Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1,
                    System.Type.Missing,
                    System.Type.Missing);

                //判断名称是否包括!号
                //如果名称中包含!则说明选择了其他工作表的单元格
                if (!cellName.Contains("!"))
                {
                    //判断名称是否为单个单元格
                    if (IsSingleCell(rng))
                    {
                        //去掉绝对引用符
                        yourTitleCell = rng.get_Address(
                            System.Type.Missing,
                            System.Type.Missing,
                            Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1,
                            System.Type.Missing,
                            System.Type.Missing).Replace("$", "");
                    }
                    else//如果不是单个单元格，则返回
                    {
                        // A selection of more than one cell ends the merge before anything is
                        // created.
                        MessageBox.Show("请选择一个单元格！", MiravikInfo.ProductName);
                        return;
                    }
                }
            }

            //判断当前工作表是否被保护了
            //如果工作表被保护了，则终止书写工作
            if (xlApp.ActiveSheet.ProtectContents) //false -- not protected
            {
                // The protection check runs before any sheet is added, so a protected active sheet
                // leaves the workbook untouched.
                MessageBox.Show("工作表已保护,本程序拒绝执行！", "提示");
                return;
            }

            // DisplayAlerts: turn off the alert message
            bool sta = xlApp.DisplayAlerts;
            Microsoft.Office.Interop.Excel.Sheets xlSheets = null;

            // Alerts are switched off so that Excel's confirmation prompts during copy, insert and
            // delete do not block the run. The previous value saved in sta is restored in the
            // outer finally on every exit path, including the early returns.
            xlApp.DisplayAlerts = false;

            try
            {
                //获得active sheet
                Microsoft.Office.Interop.Excel.Worksheet xlActiveSht = (Microsoft.Office.Interop.Excel.Worksheet)xlApp.ActiveSheet;

                // get all the sheets in the workbook
                xlSheets = xlApp.ActiveWorkbook.Worksheets; //所有表格

                //当工作薄签中只有1页时
                if (xlSheets.Count == 1)
                {
                    // At least two worksheets are needed, because the header is found by comparing
                    // the active sheet with another one.
                    MessageBox.Show("工作簿中只有一个工作表，无需合并！", "提示");
                    return;
                }

                // A pre-scan measures every worksheet's used range before the result sheet exists.
                // If any sheet cannot be measured, the whole merge stops with nothing created.
                // Large sheets or a large running total only produce log entries.
                long totalCells = 0;
                long totalRows = 0;
                int xlSheetsCount = xlSheets.Count;
                for (int i = 1; i <= xlSheetsCount; i++)
                {
                    Excel.Worksheet sourceSheet = xlSheets[i] as Excel.Worksheet;
                    if (sourceSheet == null)
                        continue;
                    // TryGetMergeSourceMetrics fails only when reading UsedRange or its Rows
                    // throws, so this message appears only for sheets Excel cannot describe.
                    if (!TryGetMergeSourceMetrics(sourceSheet, out long sourceCells, out long sourceRows))
                    {
                        MessageBox.Show($"无法统计工作表“{sourceSheet.Name}”的数据区域，无法安全合并。", MiravikInfo.ProductName);
                        return;
                    }

                    if (sourceCells > MaxMergeWorksheetCells || sourceRows > MaxMergeWorksheetRows)
                    {
                        LogHelper.Info(string.Format(
                            "工作表“{0}”数据区域较大（{1:N0} 行、{2:N0} 单元格），将继续合并。",
                            sourceSheet.Name,
                            sourceRows,
                            sourceCells));
                    }

                    totalCells += sourceCells;
                    totalRows += sourceRows;
                    if (totalCells > MaxMergeResultCells || totalRows > MaxMergeResultRows)
                    {
                        LogHelper.Info(string.Format(
                            "合并后的数据总量较大（{0:N0} 行、{1:N0} 单元格），将继续按工作表顺序合并。",
                            totalRows,
                            totalCells));
                    }
                }

                //定义要合并结果的工作表
                Microsoft.Office.Interop.Excel.Worksheet resultSheet = (Microsoft.Office.Interop.Excel.Worksheet)xlSheets.Add(System.Type.Missing, System.Type.Missing, 1, Microsoft.Office.Interop.Excel.XlSheetType.xlWorksheet);
                // xlActiveSht was read before the Add call, so it still refers to the originally
                // active sheet even though Excel activates the new sheet. If the fixed name is
                // taken, the fallback uses Count + 1 after the add; with three original sheets
                // that gives "Sheet5".
                try
                {
                    resultSheet.Name = "合并结果";
                }
                catch
                {
                    //默认名称    =原活动的工作表数目+1
                    int n = xlSheets.Count + 1;
                    resultSheet.Name = "Sheet" + (n).ToString();
                }

                //定义每个表的行数及列数
                int sheetRows = 0;
                // After the header search, emptyRows holds the number of rows found identical
                // between the active sheet and its partner sheet xlOrinSht1. Those rows become the
                // header copied to the result sheet.
                int sheetRowsResult = 0;
                int sheetRowsMin = 0, sheetColMin = 0;
                int emptyRows = 0;
                Excel.Worksheet xlOrinSht1 = null;

                // This loop looks for a partner sheet. It skips the result sheet and the active
                // sheet, compares each remaining sheet row by row with the active sheet, and stops
                // at the first one that matches on at least one row.
                for (int i = 1; i <= xlSheets.Count; i++)
                {
                    Excel.Worksheet sourceSheet = xlSheets[i] as Excel.Worksheet;
                    if (sourceSheet == null)
                        continue;

                    // exclude the new created sheet and active sheet
                    if ((!sourceSheet.Name.Equals(resultSheet.Name))
                        && (!sourceSheet.Name.Equals(xlActiveSht.Name)))
                    {
                        if (sourceSheet.Name != xlActiveSht.Name)
                        {
                            xlOrinSht1 = sourceSheet;
                        }
                        //获取工作表中的前导空行数
                        //获得当前活动工作表的数据区域开始的行数
                        int xlActRowsStart = GetEmptyRow(xlActiveSht);
                        //获得工作表1的数据区域开始的行数
                        int xlOrinSht1RowsStart = GetEmptyRow(xlOrinSht1);
                        //获得当前活动工作表的数据区域开始的列数
                        int xlActColsStart = GetEmptyColumn(xlActiveSht);
                        //获得工作表1的数据区域开始的列数
                        int xlOrinSht1ColsStart = GetEmptyColumn(xlOrinSht1);

                        //获取工作表行与列
                        sheetRows = GetUsedRangeDimension(xlActiveSht, true); //当前活动工作表的行数,当前活动工作表在循环中要保持不变
                        // These are row and column counts of the used ranges, not last indexes;
                        // the lines below add the leading blank offsets to turn them into absolute
                        // indexes.
                        sheetRowsResult = GetUsedRangeDimension(xlOrinSht1, true); //符合合并条件的工作表的行数
                        int sheetColsdataEndIdx = GetUsedRangeDimension(xlActiveSht, false); //当前活动工作表数据区域最后一列的下标
                        int sheetColsdataEndIdx2 = GetUsedRangeDimension(xlOrinSht1, false); //工作表1数据区域最后一列的下标

                        //将前导空白行加进去
                        sheetRows = sheetRows + xlActRowsStart;
                        // Example: a used range of B3:D10 gives 8 rows plus 2 leading blank rows,
                        // so the last row is 10, and 3 columns plus 1 leading blank column, so the
                        // last column is 4.
                        sheetRowsResult = sheetRowsResult + xlOrinSht1RowsStart;
                        sheetColsdataEndIdx = sheetColsdataEndIdx + xlActColsStart;
                        sheetColsdataEndIdx2 = sheetColsdataEndIdx2 + xlOrinSht1ColsStart;

                        //筛选出行数的最小值，和行数对应的工作表
                        if (sheetRows > sheetRowsResult)
                        {
                            sheetRowsMin = sheetRowsResult;
                        }
                        else
                        {
                            sheetRowsMin = sheetRows;
                        }

                        //筛选出列数的最小值，和列数对应的工作表
                        if (sheetColsdataEndIdx > sheetColsdataEndIdx2)
                        {
                            sheetColMin = sheetColsdataEndIdx2;
                        }
                        else
                        {
                            sheetColMin = sheetColsdataEndIdx;
                        }

                        // sheetRowsMin and sheetColMin limit the comparison to cells both sheets
                        // reach, so the sheet with the shorter extent bounds the header search.
                        // emptyRows is reset here so that a failed candidate does not carry over a
                        // count.
                        emptyRows = 0;

                        //逐行比较各行的数据是否一致，如果一致，则将该行数据复制到新创建的合并结果工作表中，遇到不一致的行即结束
                        for (int iRows = 1 + xlActRowsStart; iRows <= sheetRowsMin; iRows++)
                        {
                            // Rows are compared from the active sheet's first used row, at the
                            // same row and column indexes on both sheets. A row counts as header
                            // only if every cell from the active sheet's first used column to
                            // sheetColMin has the same displayed text, and the first mismatch ends
                            // the scan. If that column range is empty, every row in range counts
                            // as matching. Example: two sheets that share two header rows and
                            // differ in the third give emptyRows = 2.
                            bool splitFlag = true;
                            for (int jCol = 1 + xlActColsStart; jCol <= sheetColMin; jCol++)
                            {
                                string strActInfo = null;
                                string strOrinInfo = null;
                                strActInfo = ReadCellText(xlActiveSht, iRows, jCol);
                                strOrinInfo = ReadCellText(xlOrinSht1, iRows, jCol);

                                //判断是否相等，相等则继续判断下一个单元格，不相等则结束
                                if (!(strActInfo.Equals(strOrinInfo)))
                                {
                                    splitFlag = false;
                                    break;
                                }
                            }
                            if (!splitFlag)
                            {
                                break;
                            }

                            emptyRows++; //获得两个表重复的行数
                            // The scan starts at 1 + xlActRowsStart and only counts rows without
                            // gaps, so writeRows equals iRows. Each matching row lands at the same
                            // row on the result sheet and is copied from column 1, which brings
                            // any leading blank columns along.
                            int writeRows = emptyRows + xlActRowsStart;
                            Excel.Range rangeActInfo = null;
                            Excel.Range rangeResultInfo = null;
                            try
                            {
                                rangeActInfo = GetRangeByCells(xlActiveSht, iRows, 1, iRows, sheetColMin);
                                rangeResultInfo = GetRangeByCells(resultSheet, writeRows, 1, writeRows, sheetColMin);
                                // Range.Copy with a destination copies values, formulas and
                                // formats in one call.
                                rangeActInfo.Copy(rangeResultInfo);
                            }
                            finally
                            {
                                if (rangeResultInfo != null)
                                    ReleaseComObject(rangeResultInfo);
                                if (rangeActInfo != null)
                                    ReleaseComObject(rangeActInfo);
                            }
                        }

                        // The first partner that shares at least one row ends the search.
                        // Otherwise the next sheet is tried and emptyRows starts again from zero.
                        if (emptyRows > 0)
                        {
                            break;
                        }
                    }
                }

                // When no partner shares a header, the method returns here and the result sheet
                // added above stays in the workbook.
                if (emptyRows == 0)
                {
                    MessageBox.Show("不存在含同样表头的表！" + emptyRows.ToString());
                    return;
                }

                //在表头末行后加上来源列
                SetCellValue(resultSheet, emptyRows + GetEmptyRow(xlActiveSht), sheetColMin + 1, "来源");
                if (xlOrinSht1 == null)
                {
                    return;
                }

                //定义要写入的行
                int writerowIdx = emptyRows + 1 + GetEmptyRow(resultSheet);
                //符合合并条件的工作表数
                int mergedSheetCount = 0;

                //循环所有工作表，把表头一致的工作表数据写入结果工作表
                for (int i = 1; i <= xlSheets.Count; i++)
                {
                    // Every sheet except the result sheet is checked, including the active sheet
                    // and the partner, so their data is appended as well. writerowIdx starts just
                    // below the copied header, at emptyRows + 1 + the result sheet's leading blank
                    // rows, and grows by each copied block's row count.
                    Excel.Worksheet sourceSheet = xlSheets[i] as Excel.Worksheet;
                    if (sourceSheet == null)
                        continue;

                    //排除结果工作表
                    if ((sourceSheet.Name != resultSheet.Name))
                    {
                        //判断表头是否与结果工作表中的表头相符
                        bool sameTitle = true;
                        // The header check compares rows 1 to titleRowsEnd and columns 1 to
                        // sheetColMin of each sheet with the result sheet, by displayed text at
                        // the same absolute positions. A sheet whose header is shifted by a
                        // different number of leading blank rows or columns therefore does not
                        // match. The source label written after the header lies outside the
                        // compared columns.
                        int titleRowsEnd = emptyRows + GetEmptyRow(xlActiveSht);
                        for (int iRows = 1; iRows <= titleRowsEnd && sameTitle; iRows++)
                        {
                            for (int jCol = 1; jCol <= sheetColMin; jCol++)
                            {
                                if (!ReadCellText(sourceSheet, iRows, jCol).Equals(ReadCellText(resultSheet, iRows, jCol)))
                                {
                                    sameTitle = false;
                                    break;
                                }
                            }
                        }

                        if (sameTitle)
                        {
                            //取表头的下一行作为读取的起始行
                            int readStartRow = emptyRows + 1 + GetEmptyRow(sourceSheet);
                            //取工作表的实际最后一行
                            int readEndRow = GetUsedRangeDimension(sourceSheet, true) + GetEmptyRow(sourceSheet);
                            // Data runs from the row below this sheet's own header to its last
                            // used row. Example: one leading blank row, a two-row header and a
                            // used range of 10 rows give a read of rows 4 to 11. A sheet with a
                            // matching header but no data rows copies nothing and is still counted
                            // in mergedSheetCount.
                            if (readStartRow <= readEndRow)
                            {
                                Excel.Range rangeReadInfo = null;
                                Excel.Range rangeWriteInfo = null;
                                Excel.Range rangeSheetNameInfo = null;
                                try
                                {
                                    rangeReadInfo = GetRangeByCells(sourceSheet, readStartRow, 1, readEndRow, sheetColMin);
                                    // The destination block's height is taken from the read range,
                                    // so source and destination always have the same shape.
                                    int readRows = GetRangeDimension(rangeReadInfo, true);
                                    rangeWriteInfo = GetRangeByCells(resultSheet, writerowIdx, 1, writerowIdx + readRows - 1, sheetColMin);
                                    rangeReadInfo.Copy(rangeWriteInfo);
                                    rangeSheetNameInfo = GetRangeByCells(resultSheet, writerowIdx, sheetColMin + 1, writerowIdx + readRows - 1, sheetColMin + 1);
                                    // A rowCount x 1 array fills the whole source-name column in
                                    // one COM call instead of one call per cell.
                                    rangeSheetNameInfo.Value2 = CreateSourceNameValues(sourceSheet.Name, readRows);
                                    writerowIdx += readRows;
                                }
                                finally
                                {
                                    if (rangeSheetNameInfo != null)
                                        ReleaseComObject(rangeSheetNameInfo);
                                    if (rangeWriteInfo != null)
                                        ReleaseComObject(rangeWriteInfo);
                                    if (rangeReadInfo != null)
                                        ReleaseComObject(rangeReadInfo);
                                }
                            }
                            mergedSheetCount++;
                        }
                    }
                }

                // DeleteEmptyCells first strips the rows above and the columns left of the used
                // range so that the table begins at A1. The inserts below then shift it to the
                // chosen start cell. Example: "C4" gives Row 4 and Column 3, so 3 rows are
                // inserted above and 2 columns to the left, and the table begins at C4.
                DeleteEmptyCells(resultSheet);
                Excel.Range rg = resultSheet.get_Range(yourTitleCell);
                int rowEmpty = rg.Row;
                int colEmpty = rg.Column;
                int rowEmptyCount = rowEmpty - 1;
                int colEmptyCount = colEmpty - 1;
                // When the offset is too large, the method returns with the table already merged
                // at A1 and shows no completion message.
                if (rowEmptyCount > MaxOutputStartRowOffset || colEmptyCount > MaxOutputStartColumnOffset)
                {
                    MessageBox.Show(
                        $"合并输出起点距离 A1 过远，最多支持前置 {MaxOutputStartRowOffset} 行和 {MaxOutputStartColumnOffset} 列。",
                        MiravikInfo.ProductName);
                    return;
                }
                if (rowEmptyCount > 0)
                {
                    Excel.Range rangeTitleSetInfo = null;
                    try
                    {
                        // EntireRow.Insert on rows 1 to rowEmptyCount pushes all existing content
                        // down by that many rows.
                        rangeTitleSetInfo = GetRangeByCells(resultSheet, 1, 1, rowEmptyCount, 1);
                        rangeTitleSetInfo.EntireRow.Insert(System.Type.Missing, System.Type.Missing);
                    }
                    finally
                    {
                        if (rangeTitleSetInfo != null)
                            ReleaseComObject(rangeTitleSetInfo);
                    }
                }
                if (colEmptyCount > 0)
                {
                    Excel.Range rangecolSetInfo = null;
                    try
                    {
                        rangecolSetInfo = GetRangeByCells(resultSheet, 1, 1, 1, colEmptyCount);
                        rangecolSetInfo.EntireColumn.Insert(System.Type.Missing, System.Type.Missing);
                    }
                    finally
                    {
                        if (rangecolSetInfo != null)
                            ReleaseComObject(rangecolSetInfo);
                    }
                }
                System.Windows.Forms.MessageBox.Show($"合并完成！共{mergedSheetCount}张符合合并条件的工作表", "提示");

                resultSheet.Activate();
            }
            finally
            {
                // Restores the DisplayAlerts value saved before the merge, whatever path was
                // taken.
                xlApp.DisplayAlerts = sta;
            }
        }

        /// <summary>
        /// Returns true only when TryGetMergeSourceMetrics fails. Sizes over the thresholds are
        /// logged and still return false, so callers go on processing those sheets.
        /// </summary>
        private static bool IsMergeSourceTooLarge(Worksheet worksheet)
        {
            if (!TryGetMergeSourceMetrics(worksheet, out long cellCount, out long rowCount))
            {
                return true;
            }

            if (cellCount > MaxMergeWorksheetCells || rowCount > MaxMergeWorksheetRows)
            {
                LogHelper.Info(string.Format(
                    "合并工作表源区域较大（{0:N0} 行、{1:N0} 单元格），将继续按顺序处理。",
                    rowCount,
                    cellCount));
            }

            return false;
        }

        /// <summary>
        /// Counts all cells of UsedRange and the rows of UsedRange.Rows. GetRangeCellCount never
        /// throws, because it returns long.MaxValue when both counts fail, so false comes only from
        /// UsedRange or Rows access throwing.
        /// </summary>
        private static bool TryGetMergeSourceMetrics(Worksheet worksheet, out long cellCount, out long rowCount)
        {
            cellCount = 0;
            rowCount = 0;
            Range usedRange = null;
            try
            {
                usedRange = worksheet.UsedRange;
                cellCount = GetRangeCellCount(usedRange, "used range");
                Range usedRows = null;
                usedRows = usedRange.Rows;
                rowCount = GetRangeCellCount(usedRows, "used rows");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("统计合并工作表区域失败，按超大区域处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the row or column count of UsedRange, not its last index. A null sheet gives 0.
        /// Callers add GetEmptyRow or GetEmptyColumn to get absolute positions.
        /// </summary>
        private static int GetUsedRangeDimension(Worksheet worksheet, bool rowsDimension)
        {
            if (worksheet == null)
            {
                return 0;
            }

            return GetRangeDimension(worksheet.UsedRange, rowsDimension);
        }

        /// <summary>
        /// Counts the Rows or Columns collection of the range and clamps the result to
        /// int.MaxValue. A failed count, which GetRangeCellCount reports as long.MaxValue,
        /// therefore reaches callers as int.MaxValue.
        /// </summary>
        private static int GetRangeDimension(Range range, bool rowsDimension)
        {
            if (range == null)
            {
                return 0;
            }

            long dimension = GetRangeCellCount(rowsDimension ? range.Rows : range.Columns, rowsDimension ? "rows" : "columns");
            return dimension > int.MaxValue ? int.MaxValue : Convert.ToInt32(dimension);
        }

        /// <summary>
        /// Value2 accepts a 2-D array whose shape matches the target range, so the array is
        /// rowCount rows by a single column, with every element set to the same sheet name.
        /// </summary>
        private static object[,] CreateSourceNameValues(string sourceName, int rowCount)
        {
            object[,] values = new object[rowCount, 1];
            for (int i = 0; i < rowCount; i++)
            {
                values[i, 0] = sourceName;
            }

            return values;
        }

        /// <summary>
        /// The selection counts as a single cell only when its count is exactly 1. A failed count
        /// yields long.MaxValue and an exception yields false, so in both cases the selection is
        /// treated as multiple cells.
        /// </summary>
        private static bool IsSingleCell(Range range)
        {
            try
            {
                return range != null && GetRangeCellCount(range, "single cell range") == 1;
            }
            catch (Exception ex)
            {
                LogHelper.Info("统计合并工具选区大小失败，按多单元格处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Prefers CountLarge because it is typed as object and can hold counts beyond int range. A
        /// full .xlsx grid has 1,048,576 x 16,384 = 17,179,869,184 cells, which does not fit in an
        /// int. If CountLarge throws, the method falls back to Count.
        /// </summary>
        private static long GetRangeCellCount(Range range, string rangeName)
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
                LogHelper.Info("MergeWorkspaces CountLarge failed for " + rangeName + ", try Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(range.Count);
            }
            catch (Exception fallbackEx)
            {
                LogHelper.Info("MergeWorkspaces Count failed for " + rangeName + ", treat as large range: " + fallbackEx.Message);
                // long.MaxValue makes an unknown size compare as larger than any threshold.
                return long.MaxValue;
            }
        }

        /// <summary>
        /// 把当前工作表（表头格式相同）按输入的行列数拆分成多个表
        /// </summary>
        public void SplitWorkspace()
        {
            // The protection check comes before any input, so a protected sheet never opens the
            // dialog.
            if (xlApp.ActiveSheet.ProtectContents) //false -- not protected
            {
                //如果工作表被保护了，则终止书写工作
                MessageBox.Show("工作表已保护,本程序拒绝执行！", "提示");
                return;
            }
            //消除获得确认框
            bool sta = xlApp.DisplayAlerts;
            // Prompts are suppressed while new sheets are added and filled; the finally below
            // restores the saved value.
            xlApp.DisplayAlerts = false;

            try
            {
                // TableRowsNum is the number of rows per output sheet including the header,
                // TablerowsCount the number of data rows per sheet, and SheetNum the number of
                // output sheets. indexRest is 1 and only serves as a divisor in the plausibility
                // check. Header rows are counted from absolute row 1, so leading blank rows count
                // as part of the header.
                int TableRowsNum = 0, SheetNum = 0, TitleRowsNum = 1; //每个表格的行数、表格个数、表头的行数
                int TablerowsCount = 0, everySheetRows = 0, dataRows = 0;//每个表格的数据行数
                string sheetNameTemp = "";  //SheetName 临时变量
                int indexRest = 1;
                //获得当前活动工作表
                Excel.Worksheet xlActSht = (Excel.Worksheet)xlApp.ActiveSheet;
                Excel.Workbook wkb = xlApp.ActiveWorkbook;
                // Stops only when the active sheet's used range cannot be measured.
                if (IsMergeSourceTooLarge(xlActSht))
                {
                    MessageBox.Show("无法统计当前工作表的数据区域，无法安全拆分。", MiravikInfo.ProductName);
                    return;
                }
                // This absolute last used column sets the copy width, from column 1 to this
                // column, for both header and data.
                int lastColunmActSht = GetLastUsedColumn(xlActSht); //获得这个sheet的实际列数
                // Default prefix "<active sheet name>-". Each new sheet is named prefix plus its
                // 1-based index, unless the dialog supplies a different prefix.
                sheetNameTemp = xlActSht.Name + "-";

                //输入框
                InputForm input = new InputForm();
                // The dialog is modal, and YesOrNo false means the user cancelled.
                input.ShowDialog();
                if (!input.YesOrNo) //如果取消则清除
                    return;

                TableRowsNum = input.TableRowsNum; //取得输入框中的数值
                SheetNum = input.SheetNum;
                TitleRowsNum = input.TitleRowsNum;
                // A header of at least one row is required and SheetNum must not be negative. In
                // row mode (SheetNum 0), the rows per sheet must exceed the header rows so that
                // each sheet receives at least one data row.
                if (TitleRowsNum < 1 || SheetNum < 0 || (SheetNum == 0 && TableRowsNum <= TitleRowsNum))
                {
                    MessageBox.Show("拆分参数无效：数据行数必须大于表头行数。", MiravikInfo.ProductName);
                    return;
                }
                // This value applies to row mode; sheet-count mode recomputes it below.
                TablerowsCount = TableRowsNum - TitleRowsNum;

                //SheetName临时定义

                if (!string.IsNullOrEmpty(input.SheetName))
                    sheetNameTemp = input.SheetName;

                //拆分操作
                Excel.Worksheet[] aaWkshtsItem;

                //如果指定了分割的表格数量
                if (SheetNum != 0)
                {
                    // Ceiling division of the data rows (absolute last row minus header rows) by
                    // SheetNum. Example: last row 103, 3 header rows and 4 sheets give (103 - 3 +
                    // 4 - 1) / 4 = 25 data rows per sheet, so TableRowsNum becomes 28. In row
                    // mode, last row 103, 3 header rows and 30 rows per sheet give 27 data rows
                    // per sheet and SheetNum = 100 / 27 + 1 = 4.
                    TableRowsNum = (GetUsedRangeDimension(xlActSht, true) + GetEmptyRow(xlActSht) - TitleRowsNum + SheetNum - 1) / SheetNum;
                    TableRowsNum = TableRowsNum + TitleRowsNum;
                    TablerowsCount = TableRowsNum - TitleRowsNum;
                }
                else
                {
                    //获得工作表的行数,包括前导空行
                    int rowSplitCount = GetUsedRangeDimension(xlActSht, true) + GetEmptyRow(xlActSht);
                    //取得工作表要分成的总表格数
                    SheetNum = (rowSplitCount - TitleRowsNum) / TablerowsCount + ((rowSplitCount - TitleRowsNum) % TablerowsCount > 0 ? 1 : 0);
                }

                // Fewer than two or more than MaxGeneratedSplitWorksheets output sheets are
                // refused. A TablerowsCount of zero or less arises when the sheet holds no rows
                // below the header.
                if (TablerowsCount <= 0 || SheetNum <= 1 || SheetNum > MaxGeneratedSplitWorksheets)
                {
                    MessageBox.Show($"拆分后的工作表数量必须在 2 到 {MaxGeneratedSplitWorksheets} 之间。", MiravikInfo.ProductName);
                    return;
                }

                // With indexRest at 1, this requires at least as many data rows per sheet as there
                // are sheets. Example: 100 data rows into 20 sheets give 5 rows per sheet, 5 / 20
                // = 0, so the split is refused.
                if (TablerowsCount / (indexRest) / SheetNum < 1 || SheetNum <= 1)
                {
                    System.Windows.Forms.MessageBox.Show("拆分后的工作表数量不合理，拒绝执行！", "提示");
                    return;
                }

                // One slot per output sheet. The copy loop below fills them in order and never
                // passes SheetNum.
                aaWkshtsItem = new Excel.Worksheet[SheetNum];
                //根据sheet数量加入指定数量的sheet

                int s, h;
                // Sheets.Add without Before or After inserts ahead of the active sheet and
                // activates the new sheet, so the new tabs end up in reverse numeric order in
                // front of the source sheet.
                for (s = 0; s < SheetNum; s++)
                {
                    h = s + 1;
                    //新增工作表并命名
                    aaWkshtsItem[s] = (Excel.Worksheet)wkb.Worksheets.Add(System.Type.Missing,
                        System.Type.Missing, 1, Excel.XlSheetType.xlWorksheet);
                    // Assigning a name already used in the workbook throws. That leaves the method
                    // through the finally, and the sheets added so far remain. Each new sheet then
                    // receives the header rows 1 to TitleRowsNum.
                    aaWkshtsItem[s].Name = sheetNameTemp + h.ToString();

                    //标题复制
                    SetTableTitle(xlActSht, aaWkshtsItem[s], TitleRowsNum, lastColunmActSht);
                }

                // Every block goes into a fresh sheet directly below its copied header, so the
                // destination row is always TitleRowsNum + 1.
                int sheetIndex = 0;
                int indexRowDest = TitleRowsNum + 1;         //用于计数表行,+tableTitleRow是加上原表格的标题行数

                // dataRows is the absolute last used row: the used-range row count plus the
                // leading blank rows.
                int usedRows = GetUsedRangeDimension(xlActSht, true);
                int emptyRowsOffset = GetEmptyRow(xlActSht);
                dataRows = usedRows + emptyRowsOffset; //获得表格实际行数
                for (int indexRows = TitleRowsNum + 1; indexRows <= dataRows; indexRows += everySheetRows)
                {
                    // Each pass copies one block to the next sheet. The step everySheetRows is set
                    // in the body before the loop increment uses it. Because the block size is a
                    // ceiling quotient, the number of passes never exceeds SheetNum. In
                    // sheet-count mode fewer passes can occur: 9 data rows into 4 sheets give 3
                    // rows per sheet and 3 blocks, so the fourth sheet holds only the header.
                    Excel.Worksheet reWorksheet = aaWkshtsItem[sheetIndex];

                    // The last block takes whatever is left. Example: 100 data rows at 27 per
                    // sheet give blocks of 27, 27, 27 and 19.
                    everySheetRows = Math.Min(TablerowsCount, dataRows - indexRows + 1); //本次拷贝的行数

                    //行作为复制的起点和当前工作表中的行起点
                    Excel.Range rg = GetRangeByCells(xlActSht, indexRows, 1, indexRows + everySheetRows - 1, lastColunmActSht);
                    Excel.Range splitRange = GetRangeByCells(reWorksheet, indexRowDest, 1, indexRowDest + everySheetRows - 1, lastColunmActSht);
                    try
                    {
                        rg.Copy(splitRange);
                    }
                    finally
                    {
                        if (splitRange != null)
                            ReleaseComObject(splitRange);
                        if (rg != null)
                            ReleaseComObject(rg);
                    }

                    sheetIndex++;
                    indexRowDest = TitleRowsNum + 1; //改变新sheet的起始行数
                }

            }
            finally
            {
                xlApp.DisplayAlerts = sta;
            }
        }

        /// <summary>
        /// Splits the active sheet by the values of one column. The chosen cell gives both the tag
        /// column and the header's last row. The rows for each distinct non-empty tag are copied,
        /// below a copy of the header, to their own new sheet.
        /// </summary>
        public void SplitWorkspaceByElement()
        {
            // With type 8 the InputBox returns a Range, or False on cancel. Cancel, or an address
            // containing '!', falls through to the closing message at the end of the method.
            var rng = xlApp.InputBox("请选择表头末行中标签列所处单元格", MiravikInfo.ProductName, System.Type.Missing,
                         System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, 8) as Range;
            if (rng != null)
            {
                string cellName = rng.get_Address(
                    System.Type.Missing,
                    System.Type.Missing,
                    Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1,
                    System.Type.Missing,
                    System.Type.Missing);
                if (!cellName.Contains("!"))
                {
                    if (!IsSingleCell(rng))
                    {
                        MessageBox.Show("请选择标签列的一个单元格！", MiravikInfo.ProductName);
                        return;
                    }
                    // Protection is checked only after a valid single-cell selection.
                    if (xlApp.ActiveSheet.ProtectContents) //false -- not protected
                    {
                        //如果工作表被保护了，则终止书写工作
                        MessageBox.Show("工作表已保护,本程序拒绝执行！", "提示");
                        return;
                    }

                    //消除获得确认框
                    bool sta = xlApp.DisplayAlerts;
                    xlApp.DisplayAlerts = false;

                    try
                    {
                        Excel.Worksheet xlActSht = (Excel.Worksheet)xlApp.ActiveSheet;
                        Excel.Workbook wkb = xlApp.ActiveWorkbook;
                        Excel.Range usedRange = null;
                        Excel.Range flagColumn = null;
                        try
                        {
                            usedRange = xlActSht.UsedRange;
                            // Returns only when the used range cannot be measured; large sheets
                            // proceed.
                            if (IsMergeSourceTooLarge(xlActSht))
                            {
                                MessageBox.Show($"当前工作表的数据区域过大，请先缩小到 {MaxMergeWorksheetRows} 行且 {MaxMergeWorksheetCells} 个单元格以内后再拆分。", MiravikInfo.ProductName);
                                return;
                            }
                            int FlagColumnIndex = rng.Column;
                            int HeaderRow = rng.Row;
                            int FirstDataRow = HeaderRow + 1;
                            // Both values are absolute. Example: a used range of B2:F50 gives
                            // lastDataRow = 2 + 49 - 1 = 50 and lastDataColumn = 2 + 5 - 1 = 6.
                            int lastDataRow = usedRange.Row + GetRangeDimension(usedRange, true) - 1;
                            int lastDataColumn = usedRange.Column + GetRangeDimension(usedRange, false) - 1;
                            // The chosen column must lie inside the used range and at least one
                            // row must follow the header.
                            if (FlagColumnIndex < usedRange.Column || FlagColumnIndex > lastDataColumn || FirstDataRow > lastDataRow)
                            {
                                MessageBox.Show("请选择当前已用区域内的表头单元格。", MiravikInfo.ProductName);
                                return;
                            }
                            // Ordinal comparison makes tags that differ only in case separate
                            // groups. Rows are added in ascending order, which lets CopyRows merge
                            // neighbouring rows into blocks.
                            Dictionary<string, List<int>> tagGroups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
                            flagColumn = GetRangeByCells(xlActSht, FirstDataRow, FlagColumnIndex, lastDataRow, FlagColumnIndex);
                            // The whole tag column is read in one call. Value2 returns a scalar
                            // for a single cell and a 1-based object[,] otherwise, which is why
                            // the branch below tests for one row and indexes with zero + 1.
                            object flagValues = flagColumn.Value2;
                            int flagRowCount = lastDataRow - FirstDataRow + 1;
                            for (int zero = 0; zero < flagRowCount; zero++)
                            {
                                // Numeric cells arrive as doubles from Value2, so a cell showing 1
                                // gives the tag "1" through Convert.ToString.
                                string tag = Convert.ToString(flagRowCount == 1 ? flagValues : ((object[,])flagValues)[zero + 1, 1]);
                                // Rows with an empty tag are copied to no sheet.
                                if (string.IsNullOrEmpty(tag)) continue;
                                if (!tagGroups.TryGetValue(tag, out List<int> rows))
                                {
                                    rows = new List<int>();
                                    tagGroups.Add(tag, rows);
                                }
                                rows.Add(FirstDataRow + zero);
                            }
                            // At least two distinct tags are needed, otherwise the result would be
                            // a single copy of the sheet.
                            if (tagGroups.Count <= 1)
                            {
                                MessageBox.Show("可拆分的标签数量不足，无需拆分！", "提示");
                                return;
                            }
                            if (tagGroups.Count > MaxGeneratedSplitWorksheets)
                            {
                                MessageBox.Show($"标签数量过多（{tagGroups.Count}），请缩小范围或筛选到 {MaxGeneratedSplitWorksheets} 个标签以内后再拆分。", MiravikInfo.ProductName);
                                return;
                            }

                            foreach (KeyValuePair<string, List<int>> group in tagGroups)
                            {
                                string tag = group.Key;
                                // The new sheet's name is the tag with a fixed prefix. If Excel
                                // rejects the name (duplicate, too long, or with a character it
                                // does not allow), the method logs, shows a message and returns.
                                // The sheets created for earlier tags stay, and so does the
                                // unnamed new one.
                                Excel.Worksheet newSheet = (Excel.Worksheet)wkb.Sheets.Add(
                                    Type.Missing,
                                    Type.Missing,
                                    1,
                                    Excel.XlSheetType.xlWorksheet);
                                try
                                {
                                    newSheet.Name = "拆分-" + tag;
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Info("拆分工作表命名冲突或失败，tag=" + tag + ": " + ex.Message);
                                    MessageBox.Show("工作表名称冲突！", "提示");
                                    return;
                                }
                                // The header is rows 1 to HeaderRow from column 1 to
                                // lastDataColumn. The tag rows are then packed directly below it.
                                SetTableTitle(xlActSht, newSheet, HeaderRow, lastDataColumn);
                                CopyRows(
                                    xlActSht,
                                    group.Value,
                                    newSheet,
                                    HeaderRow + 1,
                                    lastDataColumn);
                            }
                            MessageBox.Show("工作表拆分完成！", "提示");
                        }
                        finally
                        {
                            if (flagColumn != null)
                                ReleaseComObject(flagColumn);
                            if (usedRange != null)
                                ReleaseComObject(usedRange);
                        }
                    }
                    finally
                    {
                        xlApp.DisplayAlerts = sta;
                    }
                    // Returning here skips the selection message that follows, which is meant only
                    // for the cancel and other-sheet cases.
                    return;
                }
            }
            MessageBox.Show("请选择标签列的一个单元格！", "提示");
        }

        /// <summary>
        /// Applies DeleteEmptyCells to the active sheet: the rows above and columns left of its
        /// used range are removed, subject to the same limits.
        /// </summary>
        public void DeleteEmptyTieleCells()
        {
            DeleteEmptyCells((Excel.Worksheet)xlApp.ActiveSheet);
        }

        /// <summary>
        /// 合并所选的多个工作薄
        /// </summary>
        public void MergeXlsxFiles()
        {
            string sheetNameTemp = "";
            // Captured on the calling thread before the dialog, so the undo snapshot refers to the
            // workbook that was active when the command started.
            Excel.Workbook ownerWorkbook = xlApp.ActiveWorkbook;

            OpenFileDialog openFileDialog = new OpenFileDialog()
            {
                Multiselect = true,             // 允许多选
                Filter = "Excel Files|*.xls;*.xlsx;*.xlsm",  // 设置文件类型     
                Title = "选择要合并的工作薄",              // 设置文件对话框标题
            };

            if (openFileDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            // The file count limit is checked on the calling thread, before any work starts.
            if (openFileDialog.FileNames.Length > MaxMergeWorkbookFiles)
            {
                MessageBox.Show($"一次最多合并 {MaxMergeWorkbookFiles} 个工作簿，请分批处理。", MiravikInfo.ProductName);
                return;
            }

            MessageBox.Show("合并工作薄较慢，请您耐心等待", "提示");

            // The copying runs on a new thread and this method returns right after Start, so the
            // result appears later. The thread reads openFileDialog.FileNames after the dialog has
            // closed.
            Thread regThread = new Thread(delegate ()
            {
                Workbooks workbooks = null;
                Sheets sheets = null;
                Worksheet resultSheet = null;
                Workbook resultWorkbook = null;
                string undoTransactionId = null;
                int resultRow;

                try
                {
                    workbooks = xlApp.Workbooks;
                    // The xlWBATWorksheet template yields a workbook with one worksheet, which
                    // becomes the summary sheet.
                    resultWorkbook = workbooks.Add(XlWBATemplate.xlWBATWorksheet);
                }
                catch (Exception ex)
                {
                    LogHelper.Info("合并工作簿创建结果工作簿失败: " + ex.Message);
                    return;
                }

                try
                {
                    // When no undo transaction can be opened for the new workbook, that workbook
                    // is closed unsaved and nothing is merged.
                    undoTransactionId = ExcelUndoBridge.BeginCreatedWorkbookUndo(
                        ownerWorkbook,
                        resultWorkbook,
                        "撤销 合并工作簿");
                }
                catch (Exception ex)
                {
                    try
                    {
                        resultWorkbook.Close(false);
                    }
                    catch
                    {
                    }
                    LogHelper.Info("合并工作簿无法建立完整撤销快照，已关闭新工作簿: " + ex.Message);
                    return;
                }

                // Excel is hidden while sheets are copied; the finally at the end of the copy loop
                // sets Visible back to true.
                xlApp.Visible = false;
                sheets = resultWorkbook.Sheets;
                resultSheet = sheets[1] as Worksheet;
                if (resultSheet == null)
                {
                    LogHelper.Info("合并工作簿无法获取结果工作表，已中止");
                    return;
                }

                // Summary layout: column 1 holds the sheet name, column 2 the source file, column
                // 3 a note for sheets left out. Data starts in row 2.
                SetCellValue(resultSheet, 1, 1, "工作表名");
                SetCellValue(resultSheet, 1, 2, "来源文件");
                SetCellValue(resultSheet, 1, 3, "被保护导致未合并");
                resultRow = 2;

                try
                {
                    foreach (string file in openFileDialog.FileNames)
                    {
                        Workbook workbook = null;
                        Sheets workbookSheets = null;
                        try
                        {
                            // An exception from Open or from the loop outside the per-sheet catch
                            // reaches the outer catch. That ends the whole merge and closes the
                            // undo transaction as incomplete.
                            workbook = workbooks.Open(file);
                            workbookSheets = workbook.Sheets;
                            int count = workbookSheets.Count;
                            for (int i = 1; i <= count; i++)
                            {
                                Worksheet workSheet = workbookSheets[i] as Worksheet;
                                if (workSheet == null)
                                    continue;
                                // Sheets whose size cannot be measured are listed with a note in
                                // column 3 and not copied.
                                if (IsMergeSourceTooLarge(workSheet))
                                {
                                    SetCellValue(resultSheet, resultRow, 1, workSheet.Name);
                                    SetCellValue(resultSheet, resultRow, 2, Path.GetFileName(file));
                                    SetCellValue(resultSheet, resultRow, 3, "数据区域过大，未合并");
                                    resultRow++;
                                    continue;
                                }
                                // Protected sheets are listed with a marker in column 3 and not
                                // copied.
                                if (workSheet.ProtectContents)
                                {
                                    SetCellValue(resultSheet, resultRow, 1, workSheet.Name);
                                    SetCellValue(resultSheet, resultRow, 2, Path.GetFileName(file));
                                    SetCellValue(resultSheet, resultRow, 3, "是");
                                    resultRow++;
                                    continue;
                                }

                                sheetNameTemp = Path.GetFileNameWithoutExtension(file) + "-" + workSheet.Name;
                                Worksheet newSheet = null;
                                Worksheet lastSheet = null;
                                try
                                {
                                    // The copy goes after the current last sheet of the result
                                    // workbook, so it becomes the new last sheet and is read back
                                    // from index Count.
                                    lastSheet = sheets[sheets.Count] as Worksheet;
                                    object after = lastSheet;
                                    workSheet.Copy(Type.Missing, after);
                                    newSheet = sheets[sheets.Count] as Worksheet;
                                    // On a name clash the copy gets a "-n" suffix, and names are
                                    // cut to fit 31 characters. Failing that, Excel's default name
                                    // stays and only a log line is written.
                                    if (!TrySetWorksheetName(newSheet, sheetNameTemp))
                                    {
                                        LogHelper.Info("合并工作簿设置工作表名称失败，已保留默认名称: " + sheetNameTemp);
                                    }
                                    if (newSheet == null)
                                        continue;
                                    SetCellValue(resultSheet, resultRow, 1, newSheet.Name);
                                    SetCellValue(resultSheet, resultRow, 2, Path.GetFileName(file));
                                    resultRow++;
                                }
                                catch (Exception sheetEx)
                                {
                                    LogHelper.Info("合并工作簿复制工作表失败，已跳过 " + workSheet.Name + ": " + sheetEx.Message);
                                    continue;
                                }
                            }
                            // Each source workbook is closed without saving; the finally releases
                            // its reference even when an exception leaves early.
                            workbook.Close(false);
                        }
                        finally
                        {
                            if (workbook != null)
                                ReleaseComObject(workbook);
                        }
                    }

                    // The summary sheet stays first, with all copied sheets after it.
                    resultSheet.Name = "来源信息";
                    resultSheet.Columns.AutoFit();
                    resultSheet.Activate();
                    // Completing the transaction and clearing the id ensures the catch below does
                    // not complete it a second time.
                    ExcelUndoBridge.CompleteUndo(undoTransactionId, "撤销 合并工作簿", true);
                    undoTransactionId = null;
                }
                catch (Exception ex)
                {
                    // On failure the transaction is still completed, under a label marking the
                    // merge as unfinished.
                    ExcelUndoBridge.CompleteUndo(undoTransactionId, "撤销 未完成的合并工作簿", true);
                    undoTransactionId = null;
                    LogHelper.Info("后台合并工作簿失败，继续恢复 Excel 可见状态: " + ex.Message);
                    return;
                }
                finally
                {
                    // Runs on every exit from the copy phase, so Excel becomes visible again after
                    // an error as well.
                    xlApp.Visible = true;
                }
            });
            // The apartment state must be set before Start; Excel automation and the Forms calls
            // on this thread require an STA thread.
            regThread.SetApartmentState(ApartmentState.STA);
            regThread.Start();
        }

        /// <summary>
        /// 拆分xlsx文件:一个文件中多个页签拆分为多个文件，每个文件单个页面
        /// </summary>
        public void SplitXlsxFile()
        {
            // Splits the workbook that is active when the command runs.
            Excel.Workbook cwb = xlApp.ActiveWorkbook;
            SplitXlsxFile(cwb);
        }

        /// <summary>
        /// Saves each worksheet of the workbook as its own file
        /// "&lt;workbook&gt;-&lt;sheet&gt;.xlsx" in a folder the user picks. Nothing is written
        /// unless the folder exists and holds no files, and every sheet is measured before the
        /// first file is created.
        /// </summary>
        public void SplitXlsxFile(Excel.Workbook workbook)
        {
            //选择需要保存文件的文件路径
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog()
            {
                Description = "选择一个空文件夹存放拆分后的文件"
            };
            if (folderBrowserDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            string filePath = folderBrowserDialog.SelectedPath;
            // The dialog normally returns an existing path; this check guards against a folder
            // removed in the meantime.
            if (!Directory.Exists(filePath))
            {
                MessageBox.Show("文件夹不存在");
                return;
            }

            //判断文件夹是否为空
            string[] files = System.IO.Directory.GetFiles(filePath);
            // GetFiles lists only files at the top level, so a folder that holds only subfolders
            // still counts as empty.
            if (files != null && files.Length != 0)
            {
                MessageBox.Show("文件夹不为空");
                return;
            }

            Excel.Sheets sheets = null;
            Excel.Workbooks workbooks = null;
            sheets = workbook.Sheets;
            int sheetsCount = sheets.Count;
            // Sheets also counts chart sheets, which the `as Excel.Worksheet` casts below turn
            // into null and skip.
            if (sheetsCount <= 1)
            {
                MessageBox.Show("只有一个工作表的工作薄无需拆分");
                return;
            }
            // Exceeding the sheet threshold only produces a log entry here; the split continues.
            if (sheetsCount > MaxGeneratedSplitWorksheets)
            {
                LogHelper.Info($"工作簿包含 {sheetsCount:N0} 张工作表，超过提示阈值 {MaxGeneratedSplitWorksheets:N0}，将继续顺序拆分。");
            }
            // All sheets are checked before any file is created, so an unmeasurable sheet stops
            // the split with the folder still empty.
            for (int i1 = 1; i1 <= sheetsCount; i1++)
            {
                Excel.Worksheet srcWorkSheet = sheets[i1] as Excel.Worksheet;
                if (srcWorkSheet != null && IsMergeSourceTooLarge(srcWorkSheet))
                {
                    MessageBox.Show($"无法统计工作表“{srcWorkSheet.Name}”的数据区域，无法安全拆分。", MiravikInfo.ProductName);
                    return;
                }
            }

            //得到工作薄名称（去掉后缀）
            string workbookName = BuildSafeFileNamePart(Path.GetFileNameWithoutExtension(workbook.FullName));
            // The workbook prefix comes from FullName; for a never-saved workbook that is just its
            // window name.
            workbooks = xlApp.Workbooks;
            //循环子页
            for (int indexSheet = 1; indexSheet <= sheetsCount; indexSheet++)
            {
                Excel.Worksheet srcSheet = sheets[indexSheet] as Excel.Worksheet;
                if (srcSheet != null)
                {
                    //新建一个空白工作薄
                    Excel.Workbook newWorkBook = null;
                    Excel.Worksheet newWorksheet = null;
                    Excel.Worksheet defaultSheet = null;
                    Excel.Sheets newSheets = null;
                    bool defaultSheetIsSecond = false;
                    try
                    {
                        // Each sheet gets a fresh one-sheet workbook. Copy with a Before argument
                        // puts the copy at index 1, ahead of the blank sheet, and newWorksheet
                        // still refers to that blank sheet.
                        newWorkBook = workbooks.Add(XlWBATemplate.xlWBATWorksheet);
                        newSheets = newWorkBook.Sheets;
                        newWorksheet = newSheets[1] as Excel.Worksheet;
                        srcSheet.Copy(newWorksheet, Type.Missing);
                        // The rename applies to newWorksheet, the reference taken before the copy,
                        // not to the copied sheet at index 1.
                        if (!TrySetWorksheetName(newWorksheet, srcSheet.Name))
                        {
                            LogHelper.Info("拆分工作簿设置工作表名称失败，继续保存: " + srcSheet.Name);
                        }

                        Excel.Worksheet firstNewSheet = null;
                        try
                        {
                            // If the sheet at index 1 is named Sheet1, it is taken as the sheet to
                            // delete; otherwise the sheet at index 2 is. defaultSheetIsSecond
                            // records that defaultSheet then refers to the same sheet as
                            // newWorksheet, so the finally releases that reference only once.
                            firstNewSheet = newSheets[1] as Excel.Worksheet;
                            if (string.Equals(firstNewSheet?.Name, "Sheet1", StringComparison.OrdinalIgnoreCase))
                            {
                                defaultSheet = firstNewSheet;
                                firstNewSheet = null;
                            }
                            else
                            {
                                defaultSheet = newSheets[2] as Excel.Worksheet;
                                defaultSheetIsSecond = true;
                            }
                        }
                        finally
                        {
                            if (firstNewSheet != null)
                                ReleaseComObject(firstNewSheet);
                        }
                        // Deleting the extra sheet leaves only the copied sheet in the file being
                        // saved.
                        if (defaultSheet != null)
                        {
                            defaultSheet.Delete();
                        }
                        // Both parts pass through BuildSafeFileNamePart. Example: workbook
                        // "Report.xlsx" and sheet "Q1/Q2" give "Report-Q1_Q2.xlsx".
                        string savedFileName = workbookName + "-" + BuildSafeFileNamePart(srcSheet.Name) + ".xlsx";
                        string fileFullPath = Path.Combine(filePath, savedFileName);
                        newWorkBook.SaveAs(fileFullPath, System.Type.Missing, System.Type.Missing,
                            System.Type.Missing, System.Type.Missing, System.Type.Missing,
                            Excel.XlSaveAsAccessMode.xlNoChange, System.Type.Missing,
                            System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
                        // The new workbook is closed without saving again, since SaveAs has
                        // already written the file.
                        newWorkBook.Close(false);
                    }
                    finally
                    {
                        // ReleaseComObject ignores null, so each reference can be released
                        // unconditionally, even when an exception left it unset.
                        ReleaseComObject(defaultSheet);
                        if (!defaultSheetIsSecond)
                        {
                            ReleaseComObject(newWorksheet);
                        }
                        ReleaseComObject(newSheets);
                        ReleaseComObject(newWorkBook);
                    }
                }
            }

            //打开文件存放的文件夹
            System.Diagnostics.Process.Start("explorer.exe", filePath);


        }

        //设置分割后的表头
        static void SetTableTitle(Excel.Worksheet Sheet, Excel.Worksheet NewSheet, int TitleRows, int lastColumn)
        {
            if (TitleRows <= 0)
            {
                return;
            }

            // Copies rows 1 to TitleRows, columns 1 to lastColumn, to the same positions on the
            // new sheet; a count of zero or less copies nothing.
            CopyRowBlock(Sheet, 1, NewSheet, 1, TitleRows, lastColumn);
        }

        /// <summary>
        /// Copies the listed source rows to consecutive destination rows, one Copy call per run of
        /// neighbouring row numbers. Example: rows [5, 6, 7, 10, 11] with destination start 3 copy
        /// 5-7 to 3-5 and 10-11 to 6-7. Rows that are out of order simply form more, shorter
        /// blocks.
        /// </summary>
        static void CopyRows(Excel.Worksheet sourceSheet, IList<int> sourceRows, Excel.Worksheet destinationSheet, int destinationStartRow, int lastColumn)
        {
            if (sourceRows == null || sourceRows.Count == 0)
                return;

            int blockStart = sourceRows[0];
            int destinationRow = destinationStartRow;
            int blockCount = 1;
            // The loop runs one step past the last index, where continuous is false, so the final
            // block is flushed.
            for (int i = 1; i <= sourceRows.Count; i++)
            {
                bool continuous = i < sourceRows.Count && sourceRows[i] == sourceRows[i - 1] + 1;
                if (continuous)
                {
                    blockCount++;
                    continue;
                }
                CopyRowBlock(sourceSheet, blockStart, destinationSheet, destinationRow, blockCount, lastColumn);
                destinationRow += blockCount;
                if (i < sourceRows.Count)
                {
                    blockStart = sourceRows[i];
                    blockCount = 1;
                }
            }
        }

        /// <summary>
        /// Copies a block of rowCount full-width rows, columns 1 to lastColumn, and releases both
        /// ranges even when Copy throws.
        /// </summary>
        static void CopyRowBlock(Excel.Worksheet sourceSheet, int sourceStartRow, Excel.Worksheet destinationSheet, int destinationStartRow, int rowCount, int lastColumn)
        {
            Excel.Range srcRange = null;
            Excel.Range destRange = null;
            try
            {
                srcRange = GetRangeByCells(sourceSheet, sourceStartRow, 1, sourceStartRow + rowCount - 1, lastColumn);
                destRange = GetRangeByCells(destinationSheet, destinationStartRow, 1, destinationStartRow + rowCount - 1, lastColumn);
                srcRange.Copy(destRange);
            }
            finally
            {
                if (destRange != null)
                    ReleaseComObject(destRange);
                if (srcRange != null)
                    ReleaseComObject(srcRange);
            }
        }

        //获得当前工作表的实际列数
        static int GetLastUsedColumn(Excel.Worksheet worksheet)
        {
            // Absolute index of the last used column. Example: a used range starting in column B
            // that spans 5 columns gives 2 + 5 - 1 = 6.
            Excel.Range usedRange = null;
            usedRange = worksheet.UsedRange;
            return usedRange.Column + GetRangeDimension(usedRange, false) - 1;
        }

        #region 获得指定工作的起始行或起始列数
        /// <summary>
        /// The number of rows above the used range, which is UsedRange.Row - 1. Example: a used
        /// range starting at C5 gives 4 here and 2 from GetEmptyColumn. Excel's UsedRange can
        /// include formatted but empty cells, so such rows do not count as blank here.
        /// </summary>
        static int GetEmptyRow(Excel.Worksheet sheet)
        {
            return GetUsedRangeOffset(sheet, true);
        }

        static int GetEmptyColumn(Excel.Worksheet sheet)
        {
            return GetUsedRangeOffset(sheet, false);
        }

        /// <summary>
        /// On any COM failure this returns 0, so callers then treat the sheet as starting at A1.
        /// </summary>
        private static int GetUsedRangeOffset(Excel.Worksheet worksheet, bool rowOffset)
        {
            Excel.Range usedRange = null;
            try
            {
                usedRange = worksheet.UsedRange;
                int oneBased = rowOffset ? usedRange.Row : usedRange.Column;
                return Math.Max(0, oneBased - 1);
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取工作表已用区域起点失败，使用默认起点: " + ex.Message);
                return 0;
            }
        }
        #endregion
        /// <summary>
        /// 删除空白行和列
        /// </summary>
        static void DeleteEmptyCells(Excel.Worksheet sheet)
        {
            // Deletes the rows above and the columns left of the used range so that its data
            // starts at A1. It returns at once when there are none, and refuses with a message
            // when either count exceeds its limit.
            int intLength1 = GetEmptyRow(sheet); //获得起始行
            int intLength2 = GetEmptyColumn(sheet); //获得起始列
            if (intLength1 == 0 && intLength2 == 0) //不存在空列和空行则返回
            {
                return;
            }

            if (intLength1 > MaxLeadingBlankRowsToDelete || intLength2 > MaxLeadingBlankColumnsToDelete)
            {
                MessageBox.Show("前导空白行列过多，已取消删除以保护当前工作表。", MiravikInfo.ProductName);
                return;
            }

            Excel.Range rangeRow = null;
            Excel.Range rangeCol = null;
            try
            {
                if (intLength1 > 0)
                {
                    // Rows are deleted first and then columns. The column range uses row 1 only to
                    // address whole columns, so the row deletion does not affect it.
                    rangeRow = GetRangeByCells(sheet, 1, 1, intLength1, 1);
                    rangeRow.EntireRow.Delete(System.Type.Missing);
                }
                if (intLength2 > 0)
                {
                    rangeCol = GetRangeByCells(sheet, 1, 1, 1, intLength2);
                    rangeCol.EntireColumn.Delete(System.Type.Missing);
                }
            }
            finally
            {
                if (rangeCol != null)
                    ReleaseComObject(rangeCol);
                if (rangeRow != null)
                    ReleaseComObject(rangeRow);
            }
        }

        /// <summary>
        /// Decrements the interop wrapper's reference count. It tolerates null and non-COM objects
        /// and swallows any exception, so it can be called freely from finally blocks.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            if (comObject == null)
                return;

            try
            {
                if (Marshal.IsComObject(comObject))
                    Marshal.ReleaseComObject(comObject);
            }
            catch
            {
            }
        }
    }
}
