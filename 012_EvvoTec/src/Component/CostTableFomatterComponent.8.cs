/*
 * Static helpers for a cost-table formatter that works on Excel worksheets through Interop. They
 * read cell values from Value2 results, count and test non-empty cells, find the last data row in
 * a column, sort by a key column, delete rows, columns and ranges, and apply formatting by A1
 * address. Value2 gives an object[,] for a multi-cell range and a scalar for a single cell, so
 * each reader has a scalar branch. Most formatting helpers log and swallow Excel errors so later
 * steps still run, and they release their Range in a finally block through ReleaseComObject.
 * Deletion and sorting let errors reach the caller, while the checking helpers turn errors into a
 * fixed answer.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Miravik.Common;
using Miravik.Controls;
using Beautify = Miravik.Excel.Beautify;


namespace EvvoTec.Component
{
    public partial class CostTableFomatterComponent
    {
        /// <summary>
        /// Size limits for the used range checked by IsLegacyFormatterRangeSupported. Going over
        /// any of them is only logged and does not stop formatting.
        /// </summary>
        private const long MaxLegacyFormatterCells = 200000L;
        private const long MaxLegacyFormatterRows = 5000L;
        private const long MaxLegacyFormatterColumns = 1000L;

        /// <summary>
        /// Reads one cell from a Value2 result by the matrix's own indices, which are 1-based for
        /// arrays Excel returns. A non-array value means Value2 came from a single cell, so it is
        /// returned only for position (1,1). Any other position gives null; for example, scalar 5
        /// read at (2,1) gives null.
        /// </summary>
        private static object GetTooneCellValue(object values, int row, int column)
        {
            var matrix = values as object[,];
            if (matrix != null) return matrix[row, column];
            return row == 1 && column == 1 ? values : null;
        }

        /// <summary>
        /// Null or missing cells become an empty string, so callers can call string methods without
        /// null checks.
        /// </summary>
        private static string GetTooneCellText(object values, int row, int column)
        {
            return Convert.ToString(GetTooneCellValue(values, row, column)) ?? string.Empty;
        }

        /// <summary>
        /// Takes a 1-based column number; columns to the right shift left after the deletion.
        /// </summary>
        private static void DeleteTooneColumn(Excel.Worksheet sheet, int column)
        {
            DeleteWorksheetColumn(sheet, column);
        }

        /// <summary>
        /// Rows below the deleted row move up, so row numbers computed before the call are off by
        /// one afterwards.
        /// </summary>
        private static void DeleteTooneRow(Excel.Worksheet sheet, int row)
        {
            DeleteWorksheetRow(sheet, row);
        }

        /// <summary>
        /// Autofits every column of the used range in one call. Unlike the address-based helpers it
        /// has no error handling, so an Excel failure reaches the caller.
        /// </summary>
        private static void AutoFitTooneUsedRange(Excel.Worksheet sheet)
        {
            sheet.UsedRange.Columns.AutoFit();
        }
        /// <summary>
        /// Returns false only when there is no active worksheet (including when the add-in or
        /// application is unavailable) or when reading the used range throws. An oversized range is
        /// logged and still returns true. For example, 300000 cells in 2000 rows by 150 columns
        /// exceeds only the cell limit, so the three counts are logged and the formatter runs
        /// anyway.
        /// </summary>
        private static bool IsLegacyFormatterRangeSupported()
        {
            try
            {
                var app = Globals.ThisAddIn?.Application;
                var sheet = app?.ActiveSheet as Excel.Worksheet;
                if (sheet == null)
                {
                    MessageBox.Show("请先打开需要整理的工作表。", MiravikInfo.ProductName);
                    return false;
                }

                Excel.Range usedRange = sheet.UsedRange;
                // Each fallback is one above its limit, so a count that cannot be read is treated
                // as over the limit and logged rather than blocking.
                long cellCount = GetRangeCellCount(usedRange, "旧版同望报表整理已用区域", MaxLegacyFormatterCells + 1L);
                long rowCount = GetRangeDimensionCount(usedRange, true, "旧版同望报表整理已用行数", MaxLegacyFormatterRows + 1L);
                long columnCount = GetRangeDimensionCount(usedRange, false, "旧版同望报表整理已用列数", MaxLegacyFormatterColumns + 1L);
                if (cellCount > MaxLegacyFormatterCells || rowCount > MaxLegacyFormatterRows || columnCount > MaxLegacyFormatterColumns)
                {
                    LogHelper.Info(string.Format("Legacy formatter range is large ({0} cells, {1} rows, {2} columns); continuing with the existing sequential formatter.", cellCount, rowCount, columnCount));
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("统计旧版报表整理已用区域失败，已取消执行", ex);
                MessageBox.Show("无法识别当前工作表的已用区域，请先缩小数据范围后再整理。", MiravikInfo.ProductName);
                return false;
            }
        }

        /// <summary>
        /// 将指定 Range 的所有单元格 Value2 转成 object[,] 的文本（int/double 等数字也转 string，
        /// 便于后续 StartsWith / 精确字符串比较）。
        /// </summary>
        private static void ConvertRangeValuesToText(Excel.Range range)
        {
            if (range == null) return;
            var raw = range.Value2;
            var matrix = raw as object[,];
            if (matrix == null)
            {
                // 单格结果可能不是 object[,]，直接写一次字符串。
                range.Value2 = Convert.ToString(raw);
                return;
            }
            // Bounds come from the array rather than being assumed to be 1. Values are converted
            // in memory and written back in one Value2 assignment instead of one COM call per
            // cell; a number such as 3 becomes the text "3".
            int top = matrix.GetLowerBound(0);
            int bottom = matrix.GetUpperBound(0);
            int left = matrix.GetLowerBound(1);
            int right = matrix.GetUpperBound(1);
            for (int r = top; r <= bottom; r++)
            {
                for (int c = left; c <= right; c++)
                {
                    matrix[r, c] = Convert.ToString(matrix[r, c]);
                }
            }
            range.Value2 = matrix;
        }

        /// <summary>
        /// 判断一组单元格是否含有非空值（任一非空即 true）；基于 Value2 扫描，
        /// 避免 Range.Text 在空格/换行/格式不一致时返回的不稳定字符串。
        /// </summary>
        private static bool HasAnyValueByValue2(Excel.Range range)
        {
            // Releases the passed range in finally, so callers must not use that Range object
            // after the call.
            if (range == null) return false;
            try
            {
                var raw = range.Value2;
                var matrix = raw as object[,];
                if (matrix == null)
                {
                    // 单格：直接判空。
                    return !IsTooneCellEmpty(raw);
                }
                for (int r = matrix.GetLowerBound(0); r <= matrix.GetUpperBound(0); r++)
                {
                    for (int c = matrix.GetLowerBound(1); c <= matrix.GetUpperBound(1); c++)
                    {
                        // Returns at the first non-empty cell, so a large range with data near its
                        // start is answered quickly.
                        if (!IsTooneCellEmpty(matrix[r, c])) return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                // 出错时按"非空"处理，避免把整条单位行误判为可删。
                LogHelper.Info("同望报表整理 Value2 判断空白区域失败，按非空处理: " + ex.Message);
                return true;
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// A null or empty prefix matches every value, even null. Otherwise the value's text must
        /// start with the prefix under an ordinal, case-sensitive comparison, so a null or empty
        /// value returns false.
        /// </summary>
        private static bool StartsWithText(object value, string prefix)
        {
            if (string.IsNullOrEmpty(prefix)) return true;
            string text = Convert.ToString(value);
            return !string.IsNullOrEmpty(text) && text.StartsWith(prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// 设置列宽。
        /// </summary>
        private static void SetColumnWidth(Excel.Worksheet worksheet, string columnAddress, double width)
        {
            // Shared pattern of the address-based formatting helpers. A null worksheet or range
            // skips the change, any Excel error is logged at info level and swallowed so later
            // formatting still runs, and the temporary Range is released in finally.
            Excel.Range columnRange = null;
            try
            {
                columnRange = worksheet?.get_Range(columnAddress);
                if (columnRange != null) columnRange.ColumnWidth = width;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"同望报表整理设置列宽失败，已继续处理: {columnAddress}, {ex.Message}");
            }
            finally
            {
                ReleaseComObject(columnRange);
            }
        }

        private static void AutoFitWorksheetColumns(Excel.Worksheet worksheet, string columnAddress)
        {
            // Same pattern as SetColumnWidth. AutoFit sizes the columns to the content present at
            // the time of the call.
            Excel.Range columnRange = null;
            try
            {
                columnRange = worksheet?.get_Range(columnAddress);
                columnRange?.AutoFit();
            }
            catch (Exception ex)
            {
                LogHelper.Info($"同望报表整理自动调整列宽失败，已继续处理: {columnAddress}, {ex.Message}");
            }
            finally
            {
                ReleaseComObject(columnRange);
            }
        }

        /// <summary>
        /// 设置列自动换行（WrapText，兼容多行文本显示）。
        /// </summary>
        private static void SetColumnWrapText(Excel.Worksheet worksheet, string columnAddress, bool wrapText)
        {
            // Same pattern; passing false turns wrapping off for every cell the address covers.
            Excel.Range columnRange = null;
            try
            {
                columnRange = worksheet?.get_Range(columnAddress);
                if (columnRange != null) columnRange.WrapText = wrapText;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"同望报表整理设置列自动换行失败，已继续处理: {columnAddress}, {ex.Message}");
            }
            finally
            {
                ReleaseComObject(columnRange);
            }
        }

        /// <summary>
        /// 合并单元格
        /// </summary>
        private static void MergeWorksheetRange(Excel.Worksheet worksheet, string address)
        {
            // Merging a range that holds several values keeps only the upper-left value, as Excel
            // does. A merge error is logged and the remaining formatting continues.
            Excel.Range targetRange = null;
            try
            {
                targetRange = worksheet?.get_Range(address);
                targetRange?.Merge();
            }
            catch (Exception ex)
            {
                LogHelper.Info($"同望报表整理合并区域失败，已继续处理: {address}, {ex.Message}");
            }
            finally
            {
                ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// 设置单元格水平对齐（如居左、居中、填充等）。
        /// </summary>
        private static void SetRangeHorizontalAlignment(Excel.Worksheet worksheet, string address,
            Excel.XlHAlign alignment)
        {
            Excel.Range cellRange = null;
            try
            {
                cellRange = worksheet?.get_Range(address);
                if (cellRange != null) cellRange.HorizontalAlignment = alignment;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"同望报表整理设置水平对齐失败，已继续处理: {address}, {ex.Message}");
            }
            finally
            {
                ReleaseComObject(cellRange);
            }
        }

        /// <summary>
        /// 设置单元格字号（主要用于报头/标题）。
        /// </summary>
        private static void SetRangeFontSize(Excel.Worksheet worksheet, string address, double fontSize)
        {
            Excel.Range cellRange = null;
            try
            {
                cellRange = worksheet?.get_Range(address);
                if (cellRange != null) cellRange.Font.Size = fontSize;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"同望报表整理设置字号失败，已继续处理: {address}, {ex.Message}");
            }
            finally
            {
                ReleaseComObject(cellRange);
            }
        }
        /// <summary>
        /// 固定设置指定行高
        /// </summary>
        private static void SetRowHeight(Excel.Worksheet worksheet, string rowAddress, double rowHeight)
        {
            // rowAddress is an A1 row address such as "3:3" or "1:2"; every row it covers gets the
            // same height in points.
            Excel.Range rowRange = null;
            try
            {
                rowRange = worksheet?.get_Range(rowAddress);
                if (rowRange != null) rowRange.RowHeight = rowHeight;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"同望报表整理设置行高失败，已继续处理: {rowAddress}, {ex.Message}");
            }
            finally
            {
                ReleaseComObject(rowRange);
            }
        }

        /// <summary>
        /// 设置区域数字格式（NumberFormatLocal）。
        /// </summary>
        private static void SetRangeNumberFormatLocal(Excel.Worksheet worksheet, string address,
            string numberFormatLocal)
        {
            Excel.Range numberRange = null;
            try
            {
                numberRange = worksheet?.get_Range(address);
                // NumberFormatLocal takes format codes in the syntax of Excel's UI language,
                // unlike NumberFormat, which takes English codes.
                if (numberRange != null) numberRange.NumberFormatLocal = numberFormatLocal;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"同望报表整理设置数字格式失败，已继续处理: {address}, {ex.Message}");
            }
            finally
            {
                ReleaseComObject(numberRange);
            }
        }

        /// <summary>
        /// 设置区域边框粗细（XlBorderWeight 粗细：XlHairline/Thin/Medium/Thick）。
        /// </summary>
        private static void SetRangeBorderWeight(Excel.Worksheet worksheet, string address,
            Excel.XlBorderWeight weight, params Excel.XlBordersIndex[] borders)
        {
            Excel.Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                // A null borders array changes nothing, and an empty one loops zero times. Edges
                // are set in the given order, and an error on one edge jumps to the catch, so the
                // edges after it keep their previous weight.
                if (range == null || borders == null) return;
                foreach (Excel.XlBordersIndex border in borders)
                {
                    range.Borders[border].Weight = weight;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"同望报表整理设置边框失败，已继续处理: {address}, {ex.Message}");
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// 设置区域边框线型（XlLineStyle 线型）
        /// </summary>
        private static void SetRangeBorderLineStyle(Excel.Worksheet worksheet, string address,
            Excel.XlLineStyle lineStyle, params Excel.XlBordersIndex[] borders)
        {
            Excel.Range range = null;
            try
            {
                range = worksheet?.get_Range(address);
                // Same per-edge loop as SetRangeBorderWeight; line style and weight are separate
                // properties, so callers set each through its own helper.
                if (range == null || borders == null) return;
                foreach (Excel.XlBordersIndex border in borders)
                {
                    range.Borders[border].LineStyle = lineStyle;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"同望报表整理设置边框线型失败，已继续处理: {address}, {ex.Message}");
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Applies the alignment to the whole used range of the worksheet instead of an address; a
        /// failure is logged and ignored.
        /// </summary>
        private static void SetWorksheetVerticalAlignment(Excel.Worksheet worksheet, 
            Excel.XlHAlign alignment)
        {
            Excel.Range usedRange = null;
            try
            {
                usedRange = worksheet?.UsedRange;
                if (usedRange != null) usedRange.VerticalAlignment = alignment;
            }
            catch (Exception ex)
            {
                LogHelper.Info("同望报表整理设置已用区域垂直对齐失败，已继续处理: " + ex.Message);
            }
        }

        /// <summary>
        /// 基于 Value2 统计范围内非空单元格数量，避免 Count 不稳定。
        /// </summary>
        private static int CountNonEmptyInRangeByValue2(Excel.Range range)
        {
            // A failure counts as zero, which is the opposite choice from HasAnyValueByValue2,
            // where a failure reports non-empty. Like that method, this one releases the passed
            // range.
            if (range == null) return 0;
            try
            {
                var raw = range.Value2;
                var matrix = raw as object[,];
                if (matrix == null)
                {
                    // A single-cell range counts as 0 or 1.
                    return IsTooneCellEmpty(raw) ? 0 : 1;
                }
                int n = 0;
                for (int r = matrix.GetLowerBound(0); r <= matrix.GetUpperBound(0); r++)
                    for (int c = matrix.GetLowerBound(1); c <= matrix.GetUpperBound(1); c++)
                        if (!IsTooneCellEmpty(matrix[r, c])) n++;
                return n;
            }
            catch (Exception ex)
            {
                LogHelper.Info("同望报表整理 Value2 统计非空单元格失败，按 0 处理: " + ex.Message);
                return 0;
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// 按指定列统计已用区域内非空单元格数量。
        /// </summary>
        private static int CountNonEmptyInColumnByValue2(Excel.Worksheet sheet, string columnName)
        {
            // A null sheet or blank column name returns 0 without calling Excel.
            if (sheet == null || string.IsNullOrWhiteSpace(columnName)) return 0;
            Excel.Range usedRange = null;
            Excel.Range usedRows = null;
            Excel.Range columnRange = null;
            try
            {
                usedRange = sheet.UsedRange;
                usedRows = usedRange.Rows;
                int firstRow = usedRange.Row;
                // The column slice covers exactly the used rows. For example, a used range
                // starting at row 3 with 10 rows gives B3:B12 for column B, and rows above the
                // used range are not counted.
                int lastRow = usedRange.Row + usedRows.Count - 1;
                columnRange = sheet.get_Range($"{columnName}{firstRow}:{columnName}{lastRow}");
                // The slice is released inside CountNonEmptyInRangeByValue2.
                return CountNonEmptyInRangeByValue2(columnRange);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"同望报表整理 Value2 统计 {columnName} 列非空失败，按 0 处理: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// A null range returns 0, not the fallback. CountLarge is tried first because Count can
        /// overflow on very large ranges. If CountLarge throws, Count is tried, and if that also
        /// throws the caller's fallback is returned, so this method does not throw.
        /// </summary>
        private static long GetRangeCellCount(Excel.Range range, string rangeName, long fallback)
        {
            if (range == null) return 0L;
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
                LogHelper.Info($"{rangeName} Count失败，按 {fallback} 处理: {ex.Message}");
                return fallback;
            }
        }

        private static long GetRangeDimensionCount(Excel.Range range, bool rows, string rangeName, long fallback)
        {
            // Counts rows or columns by taking the cell count of the Rows or Columns collection;
            // for a 10-by-4 range, rows=true gives 10 and false gives 4.
            return GetRangeCellCount(rows ? range?.Rows : range?.Columns, rangeName, fallback);
        }

        /// <summary>
        /// Finds the last non-empty cell in a column by starting at the sheet's bottom cell and
        /// moving up, like Ctrl+Up. For example, data in C down to row 120 with minimumRow 3 gives
        /// 120, while an empty column stops at row 1 and returns 3. On success the result is never
        /// below minimumRow.
        /// </summary>
        private static int GetLastDataRowByColumn(Excel.Worksheet worksheet, string columnName, int minimumRow)
        {
            if (worksheet == null || string.IsNullOrWhiteSpace(columnName))
            {
                return Math.Max(1, minimumRow);
            }

            Excel.Range column = null;
            Excel.Range lastCell = null;
            try
            {
                int lastRow;
                try
                {
                    lastRow = Convert.ToInt32(worksheet.Rows.Count);
                }
                catch
                {
                    // If the sheet's row count cannot be read, 65536 is used as the bottom row,
                    // which is the row limit of the older .xls grid.
                    lastRow = 65536;
                }
                column = worksheet.get_Range($"{columnName}{lastRow}");
                lastCell = column.get_End(Excel.XlDirection.xlUp);
                int row = lastCell?.Row ?? minimumRow;
                return Math.Max(row, minimumRow);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"同望报表整理定位 {columnName} 列末行失败，按最小行 {minimumRow} 处理: {ex.Message}");
                return Math.Max(1, minimumRow);
            }
            finally
            {
                ReleaseComObject(lastCell);
                ReleaseComObject(column);
            }
        }
        /// <summary>
        /// 按 Toone 风格辅助列排序（单向排序）
        /// </summary>
        private static void SortTooneOutputByHelperColumn(Excel.Worksheet worksheet, int firstDataRow,
            string firstColumn, string lastColumn, string lastRowProbeColumn, string keyColumn)
        {
            // Sorts rows from firstDataRow to the end row, across firstColumn to lastColumn,
            // ascending by keyColumn. The end row is found from lastRowProbeColumn, so rows that
            // have data only in other columns below that point are left out of the sort.
            if (worksheet == null)
            {
                return;
            }

            int lastRow = GetLastDataRowByColumn(worksheet, lastRowProbeColumn, firstDataRow);
            if (lastRow < firstDataRow)
            {
                return;
            }

            Excel.Range sortRange = null;
            Excel.Range keyRange = null;
            try
            {
                sortRange = worksheet.get_Range($"{firstColumn}{firstDataRow}:{lastColumn}{lastRow}");
                keyRange = worksheet.get_Range($"{keyColumn}{firstDataRow}");
                // Only Key1 is given. Header xlGuess lets Excel decide whether the first row is a
                // header to keep in place, and xlPinYin orders Chinese text by pinyin. There is no
                // catch, so a sort error reaches the caller after both ranges are released.
                sortRange.Sort(
                    Key1: keyRange,
                    Order1: Excel.XlSortOrder.xlAscending,
                    Order2: Excel.XlSortOrder.xlAscending,
                    Order3: Excel.XlSortOrder.xlAscending,
                    Header: Excel.XlYesNoGuess.xlGuess,
                    OrderCustom: 1,
                    MatchCase: false,
                    Orientation: Excel.XlSortOrientation.xlSortColumns,
                    SortMethod: Excel.XlSortMethod.xlPinYin,
                    DataOption1: Excel.XlSortDataOption.xlSortNormal,
                    DataOption2: Excel.XlSortDataOption.xlSortNormal,
                    DataOption3: Excel.XlSortDataOption.xlSortNormal
                );
            }
            finally
            {
                ReleaseComObject(keyRange);
                ReleaseComObject(sortRange);
            }
        }

        /// <summary>
        /// Returns the last used row number, not the number of rows; a used range starting at row 4
        /// with 7 rows gives 10. A null worksheet or a row count that cannot be read (fallback 0)
        /// gives 0, and the result is clamped to int.MaxValue.
        /// </summary>
        private static int GetUsedRangeRowCount(Excel.Worksheet worksheet)
        {
            Excel.Range usedRange = null;
            usedRange = worksheet?.UsedRange;
            long rowCount = GetRangeDimensionCount(usedRange, true, "已用区域行数", 0L);
            if (usedRange == null || rowCount <= 0L)
            {
                return 0;
            }

            long lastRow = (long)usedRange.Row + rowCount - 1L;
            if (lastRow <= int.MaxValue)
            {
                return Convert.ToInt32(lastRow);
            }

            return int.MaxValue;
        }

        /// <summary>
        /// Column counterpart: returns the last used column number; a used range starting at column
        /// 3 and spanning 5 columns gives 7.
        /// </summary>
        private static int GetUsedRangeColumnCount(Excel.Worksheet worksheet)
        {
            Excel.Range usedRange = null;
            usedRange = worksheet?.UsedRange;
            long columnCount = GetRangeDimensionCount(usedRange, false, "已用区域列数", 0L);
            if (usedRange == null || columnCount <= 0L)
            {
                return 0;
            }

            long lastColumn = (long)usedRange.Column + columnCount - 1L;
            if (lastColumn <= int.MaxValue)
            {
                return Convert.ToInt32(lastColumn);
            }

            return int.MaxValue;
        }
        /// <summary>
        /// Turns the address into a ListObject whose first row is the header, then names it and
        /// applies a table style. Any failure, such as a style name unknown to the running Excel,
        /// falls back to plain borders and shading on the same range. If the address itself cannot
        /// be resolved, tableRange stays null and the fallback does nothing.
        /// </summary>
        private static void ApplyListObjectStyleWithFallback(Excel.Worksheet worksheet,
            string rangeAddress, string tableName, string tableStyleName)
        {
            Excel.Range tableRange = null;
            try
            {
                tableRange = worksheet.get_Range(rangeAddress);
                Excel.ListObject table = worksheet.ListObjects.Add(
                    Excel.XlListObjectSourceType.xlSrcRange,
                    tableRange,
                    Type.Missing,
                    Excel.XlYesNoGuess.xlYes);
                table.Name = tableName;
                table.TableStyle = tableStyleName;
            }
            catch (Exception ex)
            {
                // ListObject 的样式名称依赖当前 Excel 版本，失败后降级为普通格式以保证功能不失效。
                LogHelper.Error("ListObject样式应用失败，已退回普通区域样式", ex);
                ApplyPlainTableStyle(tableRange);
            }
        }

        /// <summary>
        /// Gives thin continuous borders on all cells, a bold light-blue header on the first row,
        /// and light shading on every second row after it. For example, a table at A5:D9 has
        /// rowCount 5, header A5:D5, and shaded rows 6 and 8.
        /// </summary>
        private static void ApplyPlainTableStyle(Excel.Range tableRange)
        {
            if (tableRange == null) return;

            Excel.Worksheet worksheet = null;
            Excel.Range headerRange = null;
            Excel.Range alternateRowRange = null;
            try
            {
                tableRange.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                tableRange.Borders.Weight = Excel.XlBorderWeight.xlThin;
                worksheet = tableRange.Worksheet;
                // If the row count cannot be read it falls back to 1, so only the header is
                // styled. A column-count fallback of 1 limits the header and shading to the first
                // column.
                int rowCount = Convert.ToInt32(GetRangeDimensionCount(tableRange, true, "ListObject回退区域行数", 1L));
                int colCount = Convert.ToInt32(GetRangeDimensionCount(tableRange, false, "ListObject回退区域列数", 1L));
                string startCol = Beautify.IntToString(tableRange.Column);
                string endCol = Beautify.IntToString(tableRange.Column + colCount - 1);
                headerRange = worksheet?.get_Range($"{startCol}{tableRange.Row}:{endCol}{tableRange.Row}");
                if (headerRange == null) return;
                headerRange.Font.Bold = true;
                headerRange.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(217, 225, 242));
                if (rowCount <= 1) return;

                for (int row = 2; row <= rowCount; row += 2)
                {
                    int excelRow = tableRange.Row + row - 1;
                    alternateRowRange = worksheet?.get_Range($"{startCol}{excelRow}:{endCol}{excelRow}");
                    if (alternateRowRange != null)
                    {
                        alternateRowRange.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(242, 246, 252));
                        // Each row's Range is released inside the loop and then nulled, so the
                        // finally block does not release it a second time.
                        ReleaseComObject(alternateRowRange);
                        alternateRowRange = null;
                    }
                }
            }
            finally
            {
                ReleaseComObject(alternateRowRange);
                ReleaseComObject(headerRange);
            }
        }

        /// <summary>
        /// 释放单个 COM RCW（Marshal.ReleaseComObject），避免多余的全局 GC.Collect。
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            // Null and non-COM objects are ignored, and any release error is swallowed. Once the
            // last reference is released, further calls through that wrapper fail, so callers must
            // not use the object afterwards.
            if (comObject == null) return;
            try
            {
                if (Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
                // 释放失败不影响流程，保持静默即可
            }
        }

        #region 工作表单行/单列/区域删除

        /// <summary>
        /// 直接按 1-based 行号删除指定整行；纯 API 删除，不依赖 UI 暂停/恢复。
        /// </summary>
        private static void DeleteWorksheetRow(Excel.Worksheet worksheet, int row)
        {
            // A null sheet or a non-positive row is ignored. An error from Delete reaches the
            // caller after the range is released.
            if (worksheet == null || row <= 0) return;

            Excel.Range rowRange = null;
            try
            {
                rowRange = worksheet.get_Range($"{row}:{row}");
                if (rowRange == null) return;
                rowRange.Delete();
            }
            finally
            {
                ReleaseComObject(rowRange);
            }
        }

        /// <summary>
        /// 按 1-based 列号删除指定整列；内部把列号转成列字母后转发给 <see cref="DeleteWorksheetRange"/>。
        /// 纯 API 删除，不依赖 UI 暂停/恢复。
        /// </summary>
        private static void DeleteWorksheetColumn(Excel.Worksheet worksheet, int column)
        {
            // A null sheet or a non-positive column is ignored before any address is built.
            if (worksheet == null || column <= 0) return;

            string columnAddress = Beautify.IntToString(column);
            DeleteWorksheetRange(worksheet, $"{columnAddress}:{columnAddress}",
                Excel.XlDeleteShiftDirection.xlShiftToLeft);
        }

        /// <summary>
        /// 按 A1 地址删除任意区域；整行/整列地址可带 shiftDirection（向左/向上）调整位移方向。
        /// </summary>
        private static void DeleteWorksheetRange(Excel.Worksheet worksheet, string address,
            Excel.XlDeleteShiftDirection? shiftDirection = null)
        {
            // Without shiftDirection, Delete() lets Excel choose the shift from the range's shape;
            // with it, cells move left or up as requested. Errors reach the caller after the range
            // is released.
            if (worksheet == null || string.IsNullOrWhiteSpace(address)) return;

            Excel.Range range = null;
            try
            {
                range = worksheet.get_Range(address);
                if (shiftDirection.HasValue)
                {
                    if (range == null) return;
                    range.Delete(shiftDirection.Value);
                    return;
                }

                if (range == null) return;
                range.Delete();
            }
            finally
            {
                ReleaseComObject(range);
            }
        }
        #endregion
    }
}
