/*
 * Merges cells of the active Excel worksheet's current selection in several ways, and copies the
 * selection's joined text to the clipboard, all through COM interop on the Application passed to
 * the constructor. Each public command gets its target through TryGetMergeTarget. That method
 * reads the selection, rejects ranges with more than one area and warns about large sizes. Most
 * commands then read the cell values in one call and do their merging inside
 * ExecuteWithAlertsSuppressed, so Excel's merge prompts do not stop the loop. Cell addresses are
 * rebuilt as A1 text from row and column numbers, and the ranges a command holds are released with
 * ReleaseRange in finally blocks. UnionAndCenter and the two DataAdd commands first refuse to run
 * on a protected sheet.
 */
using Miravik.Common;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Controls
{
    public class MergeComponent
    {
        /// <summary>
        /// Cell-count limit passed as maxCells by the DataAdd commands, and used as the bound for
        /// the direction a row-wise or column-wise loop does not iterate over.
        /// </summary>
        private const long MAX_MERGE_TARGET_CELLS = 200000;
        /// <summary>
        /// Row bound given to ExceedsMergeLoopLimit by the commands that loop once per row:
        /// ConbinSameCell, ConbinByRow and ConbinByRowDataAdd.
        /// </summary>
        private const long MAX_ROW_WISE_MERGE_ROWS = 10000;
        /// <summary>
        /// Column bound given to ExceedsMergeLoopLimit by ConbinByColumn and ConbinByColumnDataAdd,
        /// which loop once per column.
        /// </summary>
        private const long MAX_COLUMN_WISE_MERGE_COLUMNS = 1000;
        /// <summary>
        /// Excel application whose active sheet and selection every command works on; it is set
        /// only in the constructor.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Application xlApp;
        public MergeComponent(Microsoft.Office.Interop.Excel.Application ExcelApp)
        {
            xlApp = ExcelApp;
        }

        /// <summary>
        /// Returns the number of cells in a range, and 0 for null. CountLarge is tried first
        /// because Count is an int and cannot hold the cell count of very large ranges. If both
        /// calls fail, the method returns long.MaxValue, so size checks treat the range as
        /// oversized rather than empty.
        /// </summary>
        private static long GetRangeCellCount(Microsoft.Office.Interop.Excel.Range range)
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
                LogHelper.Info("MergeComponent CountLarge failed, try Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(range.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info("MergeComponent Count failed, treat as large range: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Releases the runtime callable wrapper of a COM range so the reference to Excel is not
        /// held until garbage collection. Null and non-COM objects are ignored, and any failure is
        /// swallowed, so it can be called from finally blocks without throwing.
        /// </summary>
        private static void ReleaseRange(Microsoft.Office.Interop.Excel.Range range)
        {
            try
            {
                if (range != null && System.Runtime.InteropServices.Marshal.IsComObject(range))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(range);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds an A1-style address; for example, row 5 and column 28 give "AB5".
        /// </summary>
        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. The decrement before
        /// each digit makes 26 map to "Z" and 27 to "AA": for 27, the loop gives 26 % 26 = 0, so
        /// "A", and 26 / 26 = 1; then 1 - 1 = 0, so "A" again. A column of 0 or less yields an
        /// empty string.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            string address = string.Empty;
            while (column > 0)
            {
                column--;
                address = (char)('A' + column % 26) + address;
                column /= 26;
            }

            return address;
        }

        /// <summary>
        /// Returns the active sheet as a Worksheet, or null when there is no application or the
        /// active sheet is not a worksheet, such as a chart sheet.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Worksheet GetActiveWorksheet()
        {
            return xlApp?.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
        }

        /// <summary>
        /// Returns true when the range has more than one area. A failure while reading Areas also
        /// returns true, so the caller rejects the range instead of working on a shape it could not
        /// check.
        /// </summary>
        private static bool HasMultipleAreas(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return false;
            }

            try
            {
                return range.Areas.Count > 1;
            }
            catch (Exception ex)
            {
                LogHelper.Info("MergeComponent 读取选区分块失败，按不支持处理: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Clamps a count to int. Values of 0 or less give 0. Values above int.MaxValue give
        /// int.MaxValue with a log entry; this includes the long.MaxValue that GetRangeCellCount
        /// returns when both counts fail.
        /// </summary>
        private static int ToSafeDimension(long value, string dimensionName)
        {
            if (value <= 0)
            {
                return 0;
            }

            if (value > int.MaxValue)
            {
                LogHelper.Info(string.Format("MergeComponent {0} 过大，已按 int.MaxValue 处理: {1}", dimensionName, value));
                return int.MaxValue;
            }

            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Returns the row and column counts of a range, taken from the counts of its Rows and
        /// Columns collections and clamped to int; a null range gives (0, 0). For example, a 3-row
        /// by 4-column range gives (3, 4).
        /// </summary>
        private static (int rows, int columns) GetRangeDimensions(Microsoft.Office.Interop.Excel.Range range)
        {
            Microsoft.Office.Interop.Excel.Range rows = null;
            Microsoft.Office.Interop.Excel.Range columns = null;
            rows = range == null ? null : range.Rows;
            columns = range == null ? null : range.Columns;

            return
            (
                rows == null ? 0 : ToSafeDimension(GetRangeCellCount(rows), "行数"),
                columns == null ? 0 : ToSafeDimension(GetRangeCellCount(columns), "列数")
            );
        }

        /// <summary>
        /// Returns true only when an active worksheet exists and its contents are not protected. A
        /// protected sheet shows a message and returns false. A missing worksheet returns false
        /// without a message. A failure while reading the protection state is logged, shown to the
        /// user, and also returns false.
        /// </summary>
        private bool CanModifyActiveSheet()
        {
            try
            {
                var worksheet = GetActiveWorksheet();
                if (worksheet != null && Convert.ToBoolean(worksheet.ProtectContents))
                {
                    MessageBox.Show("工作表已保护,本程序拒绝执行！", MiravikInfo.ProductName);
                    return false;
                }
                return worksheet != null;
            }
            catch (Exception ex)
            {
                LogHelper.Info("MergeComponent 读取工作表保护状态失败，已拒绝执行: " + ex.Message);
                MessageBox.Show("无法确认当前工作表保护状态，本程序已停止执行。", MiravikInfo.ProductName);
                return false;
            }
        }

        /// <summary>
        /// Reads the displayed, formatted Text of one cell on the active sheet, or an empty string
        /// when there is no worksheet; the one-cell range is released before returning.
        /// </summary>
        private string GetCellText(int row, int column)
        {
            Microsoft.Office.Interop.Excel.Range cell = null;
            try
            {
                cell = GetActiveWorksheet()?.Range[BuildCellAddress(row, column)];
                if (cell == null)
                {
                    return string.Empty;
                }

                return Convert.ToString(cell.Text);
            }
            finally
            {
                ReleaseRange(cell);
            }
        }

        /// <summary>
        /// Merges the rectangle between two corner cells on the active sheet; when there is no
        /// active worksheet it does nothing.
        /// </summary>
        private void MergeCells(int startRow, int startColumn, int endRow, int endColumn)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                var worksheet = GetActiveWorksheet();
                if (worksheet == null)
                {
                    return;
                }

                var address = BuildCellAddress(startRow, startColumn) + ":" + BuildCellAddress(endRow, endColumn);
                range = worksheet.Range[address];
                range.Merge();
            }
            finally
            {
                ReleaseRange(range);
            }
        }

        /// <summary>
        /// Passes the current selection to ExcelFunction.UsedVisibleRange. The as-cast means a
        /// selection that is not cells, such as a shape, arrives there as null.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Range GetUsedVisibleSelection(long maxCells = 200000)
        {
            return ExcelFunction.UsedVisibleRange(xlApp.Selection as Microsoft.Office.Interop.Excel.Range, 0);
        }

        /// <summary>
        /// Shows an informational message when the range holds more than maxCells cells and lets
        /// the command continue; the return value is true only for a null range.
        /// </summary>
        private bool IsTooLarge(Microsoft.Office.Interop.Excel.Range range, string actionName, long maxCells = 200000)
        {
            long count = GetRangeCellCount(range);
            if (count > maxCells)
            {
                MessageBox.Show($"目标区域包含 {count:N0} 个单元格，{actionName}可能耗时较长。将继续执行。", MiravikInfo.ProductName);
            }
            return range == null;
        }

        /// <summary>
        /// Shows a warning when the range has more rows than maxRows or more columns than
        /// maxColumns, but still returns false. Only an exception while measuring the range returns
        /// true, and callers treat that as a reason to stop.
        /// </summary>
        private bool ExceedsMergeLoopLimit(Microsoft.Office.Interop.Excel.Range range, string actionName, long maxRows, long maxColumns)
        {
            try
            {
                var dimensions = GetRangeDimensions(range);
                var rows = dimensions.rows;
                var columns = dimensions.columns;
                if (rows > maxRows || columns > maxColumns)
                {
                    MessageBox.Show($"{actionName}包含 {rows:N0} 行、{columns:N0} 列，可能耗时较长。将继续执行。", MiravikInfo.ProductName);
                }
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"统计合并循环范围失败，已跳过处理: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// Gets the selection a command will work on. On true, range holds a single-area range that
        /// the caller must release. On false, range is null, and for a missing or multi-area
        /// selection the user has already been told why.
        /// </summary>
        private bool TryGetMergeTarget(string actionName, out Microsoft.Office.Interop.Excel.Range range, long maxCells = 200000)
        {
            range = GetUsedVisibleSelection(maxCells);
            if (range == null)
            {
                MessageBox.Show("未选择有效单元格区域", MiravikInfo.ProductName);
                return false;
            }

            if (HasMultipleAreas(range))
            {
                MessageBox.Show("暂不支持不连续区域，请选择连续区域后再执行", MiravikInfo.ProductName);
                ReleaseRange(range);
                range = null;
                return false;
            }

            if (IsTooLarge(range, actionName, maxCells))
            {
                ReleaseRange(range);
                range = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs action with Application.DisplayAlerts turned off, so Excel does not prompt, for
        /// instance with its warning that merging keeps only the upper-left value. The previous
        /// setting is restored afterwards, even if action throws. If the setting cannot be read or
        /// changed, the action still runs, and the restore is attempted only when the original
        /// value was read.
        /// </summary>
        private void ExecuteWithAlertsSuppressed(System.Action action)
        {
            bool previousDisplayAlerts = true;
            bool restoreDisplayAlerts = false;
            try
            {
                previousDisplayAlerts = xlApp.DisplayAlerts;
                restoreDisplayAlerts = true;
                xlApp.DisplayAlerts = false;
            }
            catch (Exception ex)
            {
                LogHelper.Info("MergeComponent 设置 DisplayAlerts 失败，继续执行: " + ex.Message);
            }

            try
            {
                action();
            }
            finally
            {
                if (restoreDisplayAlerts)
                {
                    try
                    {
                        xlApp.DisplayAlerts = previousDisplayAlerts;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("MergeComponent 还原 DisplayAlerts 失败: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Reads a 0-based row and column from the object that Range.Value or Value2 returned. A
        /// multi-cell range returns an object[,] whose bounds start at 1, so the lower bounds are
        /// added: row 0, column 2 reads array[1, 3]. A single cell returns a plain value, which
        /// this method returns for every index.
        /// </summary>
        private static object GetCellValue(object values, int row, int column)
        {
            if (values is object[,] array)
            {
                return array[array.GetLowerBound(0) + row, array.GetLowerBound(1) + column];
            }

            return values;
        }

        /// <summary>
        /// Adds one cell value to a running sum. Nulls (empty cells) and blank strings are ignored.
        /// Values of type double, int, decimal or float are added. Any other string is added when
        /// double.TryParse accepts it under the current culture; otherwise it sets
        /// hasNonNumericValue. Values of other types, such as bool, are ignored.
        /// </summary>
        private static void AccumulateValue(object cellValue, ref double sum, ref bool hasNumericValue, ref bool hasNonNumericValue)
        {
            if (cellValue == null)
            {
                return;
            }

            if (cellValue is double || cellValue is int || cellValue is decimal || cellValue is float)
            {
                sum += Convert.ToDouble(cellValue);
                hasNumericValue = true;
                return;
            }

            if (!(cellValue is string text))
            {
                return;
            }

            text = text.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            if (double.TryParse(text, out double numericValue))
            {
                sum += numericValue;
                hasNumericValue = true;
                return;
            }

            hasNonNumericValue = true;
        }

        /// <summary>
        /// 强力合并
        /// </summary>
        public void UnionAndCenter(long maxCells = 200000)
        {
            // Protection is checked before any selection work, so a protected sheet is refused
            // before anything is read.
            if (!CanModifyActiveSheet())
            {
                return;
            }

            if (!TryGetMergeTarget("加强合并", out Microsoft.Office.Interop.Excel.Range rng, maxCells))
            {
                return;
            }

            try
            {
                // The values are read in one call, then joined row by row, left to right, with no
                // separator; a null cell adds nothing. For a 2x2 block of a, b / c, d the text is
                // "abcd".
                var vales = rng.Value;
                var dimensions = GetRangeDimensions(rng);
                int rowsCount = dimensions.rows;
                int columnsCount = dimensions.columns;
                StringBuilder content = new StringBuilder();
                for (int ii = 0; ii < rowsCount; ii++)
                {
                    for (int jj = 0; jj < columnsCount; jj++)
                    {
                        content.Append(GetCellValue(vales, ii, jj));
                    }
                }
                // The text is gathered before merging because the merge keeps only the upper-left
                // value, and alerts are turned off so Excel does not ask about discarding the
                // others. Because the text is written through Formula, joined text that starts
                // with = is entered as a formula.
                ExecuteWithAlertsSuppressed(() =>
                {
                    rng.MergeCells = true;
                    rng.HorizontalAlignment = Constants.xlCenter;
                    rng.VerticalAlignment = Constants.xlCenter;
                    rng.Formula = content.ToString();
                });
            }
            finally
            {
                ReleaseRange(rng);
            }
        }

        /// <summary>
        /// 行合并后采用剪贴板横纵合并
        /// </summary>
        public void UnionCopy(long maxCells = 200000)
        {
            // The clipboard is cleared first, so it is also left empty when the command stops
            // early or is cancelled.
            Clipboard.Clear();
            if (TryGetMergeTarget("条件合并复制", out Microsoft.Office.Interop.Excel.Range rng, maxCells))
            {
                try
                {
                    var dimensions = GetRangeDimensions(rng);
                    int rows = dimensions.rows;
                    int columns = dimensions.columns;

                    // A single cell has nothing to join, so the command stops there.
                    if (GetRangeCellCount(rng) == 1)
                    {
                        MessageBox.Show("所选区域无合并数据，请重新选择", MiravikInfo.ProductName);
                        return;
                    }
                    string select = string.Empty;
                    StringBuilder Content = new StringBuilder();
                    var values = rng.Value;
                    // A single column is joined vertically ("2") and a single row horizontally
                    // ("1"); the user is asked only when the block has several rows and several
                    // columns.
                    if (columns == 1 && rows > 1)
                    {
                        select = "2";
                    }
                    else if (rows == 1 && columns > 1)
                    {
                        select = "1";
                    }
                    else
                    {
                        // Application.InputBox with Type 2 asks for text. Cancel returns the
                        // boolean False, whose ToString is "False", and that string ends the
                        // command.
                        string inputResult = xlApp.InputBox("输入1：横向合并\r输入2：纵向合并", "复制所选数据至剪贴板", "1", Type.Missing, Type.Missing, Type.Missing, Type.Missing, 2).ToString();
                        if (inputResult != "False")
                        {
                            select = inputResult;
                        }
                        else
                        {
                            return;
                        }
                    }

                    if (select == "2")
                    {
                        // Vertical order reads each column from top to bottom, then the next
                        // column, so the 2x2 block a, b / c, d gives "acbd". Here jj counts from
                        // 1, so GetCellValue receives jj - 1.
                        for (int jj = 1; jj <= columns; jj++)
                        {
                            for (int ii = 0; ii < rows; ii++)
                            {
                                Content.Append(GetCellValue(values, ii, jj - 1));
                            }
                        }
                    }
                    else if (select == "1")
                    {
                        // Horizontal order reads each row from left to right, so the same block
                        // gives "abcd".
                        for (int ii = 0; ii < rows; ii++)
                        {
                            for (int jj = 0; jj < columns; jj++)
                            {
                                Content.Append(GetCellValue(values, ii, jj));
                            }
                        }
                    }
                    Clipboard.SetText(Content.ToString());
                    
                    MessageBox.Show("已将结果复制到剪贴板", MiravikInfo.ProductName);
                }
                finally
                {
                    ReleaseRange(rng);
                }
            }
        }


        /// <summary>
        /// 合并相同单元格
        /// </summary>
        public void ConbinSameCell(long maxCells = 200000)
        {
            if (TryGetMergeTarget("合并相似单元格", out Microsoft.Office.Interop.Excel.Range rng, maxCells))
            {
                try
                {
                    var dimensions = GetRangeDimensions(rng);
                    // Only a selection of one or two columns with at least two rows is accepted,
                    // because ConbinSameCellCore handles exactly those two shapes.
                    if (dimensions.columns > 2 || dimensions.rows < 2)
                    {
                        MessageBox.Show("至少选择两行，最多选择两列，请重新选择", MiravikInfo.ProductName);
                        return;
                    }

                    // The column bound is 2 because the shape check above already rejects anything
                    // wider.
                    if (ExceedsMergeLoopLimit(rng, "合并相同单元格", MAX_ROW_WISE_MERGE_ROWS, 2))
                    {
                        return;
                    }

                    ExecuteWithAlertsSuppressed(() => ConbinSameCellCore(rng));
                }
                finally
                {
                    ReleaseRange(rng);
                }
            }
        }

        /// <summary>
        /// Merges runs of equal displayed text going down the selection. With one column, each
        /// maximal run of equal text is merged. With two columns, a row continues a run only while
        /// both columns equal the previous row. Only the second column is merged, and only over
        /// runs of at least two rows; the first column is left as it is.
        /// </summary>
        private void ConbinSameCellCore(Microsoft.Office.Interop.Excel.Range rng)
        {
            Microsoft.Office.Interop.Excel.Range cel1 = null;
            try
            {
                // The top-left cell is built from the range's own Row and Column, while the later
                // cells are read through GetCellText, which uses the active sheet.
                cel1 = rng.Worksheet?.Range[BuildCellAddress(rng.Row, rng.Column)];
                if (cel1 == null)
                {
                    return;
                }

                var startRow = cel1.Row;
                var col = cel1.Column;
                var dimensions = GetRangeDimensions(rng);
                var rowCounts = dimensions.rows;

                int columnCount = dimensions.columns;
                if (columnCount == 1)
                {
                    //选择单列合并
                    var mergeFirstRow = startRow;
                    // Displayed Text is compared instead of values, so an empty cell compares as
                    // an empty string, and numbers compare by how they are formatted.
                    string last_txt = (string)(object)cel1.Text;
                    // The loop keeps mergeFirstRow as the first row of the current run and
                    // last_txt as its text; when the text changes, the finished run ends at the
                    // row above. For example, rows 2 to 6 reading a, a, b, b, b: at l = 2, rows 2
                    // to 3 merge and the run restarts at row 4, and after the loop rows 4 to 6
                    // merge.
                    for (int l = 1; l <= rowCounts - 1; l++)
                    {
                        string current_txt = GetCellText(startRow + l, col);
                        if (last_txt != current_txt)
                        {
                            MergeCells(mergeFirstRow, col, startRow + l - 1, col);
                            mergeFirstRow = startRow + l;
                            last_txt = current_txt;
                        }
                    }
                    // The last run is merged after the loop; a one-row run is passed on as a
                    // one-cell range.
                    MergeCells(mergeFirstRow, col, startRow + rowCounts - 1, col);
                }
                else if (columnCount == 2)
                {
                    //选择双列合并
                    var mergeFirstRow = startRow;
                    string last_txt = (string)(object)cel1.Text;
                    string last_txt2 = GetCellText(startRow, col + 1);
                    for (int l = 1; l <= rowCounts - 1; l++)
                    {
                        string current_txt = GetCellText(startRow + l, col);
                        string current_txt2 = GetCellText(startRow + l, col + 1);
                        // A change in either column ends the run, so the second column never
                        // merges across a boundary in the first.
                        if (!last_txt.Equals(current_txt) || !last_txt2.Equals(current_txt2))
                        {
                            int mergeLastRow = startRow + l - 1;
                            // One-row runs are skipped here, unlike in the single-column branch.
                            if (mergeLastRow > mergeFirstRow)
                            {
                                MergeCells(mergeFirstRow, col + 1, mergeLastRow, col + 1);
                            }
                            mergeFirstRow = startRow + l;
                        }
                        last_txt = current_txt;
                        last_txt2 = current_txt2;
                    }
                    // The final run ends at the last selected row.
                    var lastMergeRow = startRow + rowCounts - 1;
                    if (lastMergeRow > mergeFirstRow)
                    {
                        MergeCells(mergeFirstRow, col + 1, lastMergeRow, col + 1);
                    }
                }
            }
            finally
            {
                ReleaseRange(cel1);
            }
        }

        /// <summary>
        /// Merges each column of the selection into one cell centred both ways; the warning appears
        /// above MAX_COLUMN_WISE_MERGE_COLUMNS columns or MAX_MERGE_TARGET_CELLS rows.
        /// </summary>
        public void ConbinByColumn(long maxCells = 200000)
        {
            if (TryGetMergeTarget("按列合并单元格", out Microsoft.Office.Interop.Excel.Range rng, maxCells))
            {
                try
                {
                    if (ExceedsMergeLoopLimit(rng, "按列合并单元格", MAX_MERGE_TARGET_CELLS, MAX_COLUMN_WISE_MERGE_COLUMNS))
                    {
                        return;
                    }

                ExecuteWithAlertsSuppressed(() =>
                {
                    // The dimensions are re-read inside the action. rng.Columns[c] is 1-based, so
                    // c runs from 1 to the column count.
                    var dimensions = GetRangeDimensions(rng);
                    int c_count = dimensions.columns;

                    for (int c = 1; c <= c_count; c++)
                    {
                        Microsoft.Office.Interop.Excel.Range cel1 = (Microsoft.Office.Interop.Excel.Range)(rng.Columns[c]);
                        cel1.HorizontalAlignment = Constants.xlCenter;
                        cel1.VerticalAlignment = Constants.xlCenter;
                        // The alignment is set on the whole column range before the merge.
                        cel1.MergeCells = true;
                    }
                });
                }
                finally
                {
                    ReleaseRange(rng);
                }
            }
        }

        /// <summary>
        /// Merges each row of the selection into one cell and centres it horizontally only;
        /// vertical alignment is not changed.
        /// </summary>
        public void ConbinByRow(long maxCells = 200000)
        {
            if (TryGetMergeTarget("按行合并单元格", out Microsoft.Office.Interop.Excel.Range rng, maxCells))
            {
                try
                {
                    if (ExceedsMergeLoopLimit(rng, "按行合并单元格", MAX_ROW_WISE_MERGE_ROWS, MAX_MERGE_TARGET_CELLS))
                    {
                        return;
                    }

                ExecuteWithAlertsSuppressed(() =>
                {
                    var dimensions = GetRangeDimensions(rng);
                    int r_count = dimensions.rows;

                    // rng.Rows[r] is 1-based, and each row is merged on its own, so a 3x4
                    // selection becomes three merged cells, each four columns wide.
                    for (int r = 1; r <= r_count; r++)
                    {
                        Microsoft.Office.Interop.Excel.Range row1 = (Microsoft.Office.Interop.Excel.Range)(rng.Rows[r]);
                        row1.MergeCells = true;
                        row1.HorizontalAlignment = Constants.xlCenter;
                    }
                });
                }
                finally
                {
                    ReleaseRange(rng);
                }
            }
        }

        /// <summary>
        /// 按行合并单元格，并相加
        /// </summary>
        public void ConbinByRowDataAdd(bool skipNonNumeric = false)
        {
            // rng is declared outside the try so the finally block can release it whichever step
            // returns or throws.
            Microsoft.Office.Interop.Excel.Range rng = null;
            try
            {
                if (!CanModifyActiveSheet())
                {
                    return;
                }

                if (!TryGetMergeTarget("运算合并", out rng, MAX_MERGE_TARGET_CELLS))
                {
                    return;
                }

                if (ExceedsMergeLoopLimit(rng, "按行运算合并", MAX_ROW_WISE_MERGE_ROWS, MAX_MERGE_TARGET_CELLS))
                {
                    return;
                }

                var dimensions = GetRangeDimensions(rng);
                int rows = dimensions.rows;
                int columns = dimensions.columns;
                // Value2 is read once, before any merge, because merging keeps only the upper-left
                // value. Value2 gives dates as numbers, so dates are summed as serial numbers.
                object values = rng.Value2;

                ExecuteWithAlertsSuppressed(() =>
                {
                    // Each row is summed on its own. For example, a row of 1, "2" and an empty
                    // cell sums to 3 and becomes one merged cell holding 3.
                    for (int row = 0; row < rows; row++)
                    {
                        double result = 0;
                        bool hasNumericValue = false;
                        bool hasNonNumericValue = false;
                        for (int column = 0; column < columns; column++)
                        {
                            AccumulateValue(GetCellValue(values, row, column), ref result, ref hasNumericValue, ref hasNonNumericValue);
                        }
                        // Unless skipNonNumeric is true, a row containing any text that does not
                        // parse is left unmerged and unchanged. With skipNonNumeric, that text is
                        // ignored, so a row of 1 and "x" gives 1.
                        if (!skipNonNumeric && hasNonNumericValue)
                        {
                            continue;
                        }

                        Microsoft.Office.Interop.Excel.Range row1 = (Microsoft.Office.Interop.Excel.Range)(rng.Rows[row + 1]);
                        row1.MergeCells = true;
                        row1.HorizontalAlignment = Constants.xlCenter;
                        row1.VerticalAlignment = Constants.xlCenter;
                        // A row with no numeric cells that reaches this point, such as an
                        // all-blank row, is still merged and set to an empty string.
                        row1.Value2 = hasNumericValue ? (object)result : string.Empty;
                    }
                });
            }
            catch (Exception ex)
            {
                // Any COM or conversion error stops the remaining rows, and rows merged before the
                // error stay merged.
                MessageBox.Show("合并行数据相加时发生错误：" + ex.Message, MiravikInfo.ProductName);
            }
            finally
            {
                ReleaseRange(rng);
            }
        }

        /// <summary>
        /// 按列合并单元格 并相加
        /// </summary>
        public void ConbinByColumnDataAdd(bool skipNonNumeric = false)
        {
            Microsoft.Office.Interop.Excel.Range rng = null;
            try
            {
                if (!CanModifyActiveSheet())
                {
                    return;
                }

                if (!TryGetMergeTarget("运算合并", out rng, MAX_MERGE_TARGET_CELLS))
                {
                    return;
                }

                // Same flow as ConbinByRowDataAdd with rows and columns swapped:
                // MAX_MERGE_TARGET_CELLS bounds the rows and MAX_COLUMN_WISE_MERGE_COLUMNS bounds
                // the columns.
                if (ExceedsMergeLoopLimit(rng, "按列运算合并", MAX_MERGE_TARGET_CELLS, MAX_COLUMN_WISE_MERGE_COLUMNS))
                {
                    return;
                }

                var dimensions = GetRangeDimensions(rng);
                int rows = dimensions.rows;
                int columns = dimensions.columns;
                object values = rng.Value2;

                ExecuteWithAlertsSuppressed(() =>
                {
                    // Each column is summed from top to bottom and merged into one cell; a column
                    // with text that does not parse is skipped unless skipNonNumeric is true.
                    for (int column = 0; column < columns; column++)
                    {
                        double result = 0;
                        bool hasNumericValue = false;
                        bool hasNonNumericValue = false;
                        for (int row = 0; row < rows; row++)
                        {
                            AccumulateValue(GetCellValue(values, row, column), ref result, ref hasNumericValue, ref hasNonNumericValue);
                        }
                        if (!skipNonNumeric && hasNonNumericValue)
                        {
                            continue;
                        }

                        Microsoft.Office.Interop.Excel.Range col1 = (Microsoft.Office.Interop.Excel.Range)(rng.Columns[column + 1]);
                        col1.MergeCells = true;
                        col1.HorizontalAlignment = Constants.xlCenter;
                        col1.VerticalAlignment = Constants.xlCenter;
                        // A column with no numeric cells that reaches this point is merged and set
                        // to an empty string.
                        col1.Value2 = hasNumericValue ? (object)result : string.Empty;
                    }
                });
            }
            catch (Exception ex)
            {
                // Columns merged before the error keep their merge.
                MessageBox.Show("合并列数据相加时发生错误：" + ex.Message, MiravikInfo.ProductName);
            }
            finally
            {
                ReleaseRange(rng);
            }
        }
    }

}
