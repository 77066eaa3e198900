/*
 * Applies print-related formatting and printing to the active Excel sheet through a supplied
 * Interop Application. It can draw hairline borders over the usable part of the selection, or thin
 * and medium borders over the print area. It can also print the page that holds the active cell,
 * or print odd pages and then even pages for manual duplex. The public operations read live state
 * from the shared xlApp field (active sheet, window, selection, page setup) each time instead of
 * caching it. The count and lookup helpers log and fall back instead of throwing, so a failed
 * count, page break read or emptiness check becomes a conservative default. COM ranges created
 * inside DefaultPrintBorder and GetUsedSelectionRange are released in finally blocks, but a range
 * returned to a caller is left for that caller.
 */
using Miravik.Common;
using System;
using System.Globalization;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Controls
{
    /// <summary>
    /// 打印功能
    /// </summary>
    public class PrintComponent
    {
        /// <summary>
        /// Cell-count threshold shared by GetUsedSelectionRange and DefaultPrintBorder; going over
        /// it only shows a warning that the work may take long, and the operation then continues.
        /// </summary>
        private const long MaxThinBorderCells = 200000;

        /// <summary>
        /// Application every operation works against; DefaultPrintBorder reads it without a null
        /// check, so that method needs a non-null application, while the other entry points go
        /// through ?. or an emptiness check first.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Application xlApp;
        public PrintComponent(Microsoft.Office.Interop.Excel.Application ExcelApp)
        {
            this.xlApp = ExcelApp;
        }

        /// <summary>
        /// Counts the Rows and Columns collections through GetRangeCellCount and returns both as
        /// ints; a null range gives (0, 0). For a range $A$1:$F$50 the result is (50, 6).
        /// </summary>
        private static (int Rows, int Columns) GetRangeDimensions(Microsoft.Office.Interop.Excel.Range range)
        {
            var rows = range == null ? null : range.Rows;
            var columns = range == null ? null : range.Columns;

            return (
                rows == null ? 0 : Convert.ToInt32(GetRangeCellCount(rows, "rows")),
                columns == null ? 0 : Convert.ToInt32(GetRangeCellCount(columns, "columns")));
        }

        /// <summary>
        /// Narrows the current selection with ExcelFunction.UsedVisibleRange and returns that
        /// narrowed range. It returns null when there is no range selection, nothing usable
        /// remains, the result has several areas, or any step throws (logged). An oversized result
        /// only triggers a warning. The caller takes over the returned range.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range GetUsedSelectionRange()
        {
            Microsoft.Office.Interop.Excel.Range selection = null;
            Microsoft.Office.Interop.Excel.Range usedRange = null;
            // Set only just before the successful return, so the finally block releases usedRange
            // on every early return or exception but leaves the returned range alive for the
            // caller.
            bool ownsUsedRange = false;

            try
            {
                selection = this.xlApp?.Selection as Microsoft.Office.Interop.Excel.Range;
                if (selection == null)
                {
                    return null;
                }

                usedRange = ExcelFunction.UsedVisibleRange(selection, 0);
                if (usedRange == null)
                {
                    return null;
                }

                if (HasMultipleAreas(usedRange))
                {
                    MessageBox.Show("设置细线表格暂不支持不连续区域，请选择连续区域后再执行。", MiravikInfo.ProductName);
                    return null;
                }

                // When the count cannot be read, GetRangeCellCount yields long.MaxValue, so an
                // unreadable count also shows the warning and then proceeds.
                var cellCount = GetRangeCellCount(usedRange, "target");
                if (cellCount > MaxThinBorderCells)
                {
                    MessageBox.Show($"当前选区包含 {cellCount:N0} 个单元格，设置细线表格可能耗时较长。将继续执行。", MiravikInfo.ProductName);
                }

                ownsUsedRange = true;
                return usedRange;
            }
            catch (Exception ex)
            {
                LogHelper.Info("打印功能收缩选区到 UsedRange 失败，已取消设置细线表格: " + ex.Message);
                return null;
            }
            finally
            {
                if (!ownsUsedRange && usedRange != null)
                {
                    ReleaseComObject(usedRange);
                }
            }
        }

        /// <summary>
        /// Public wrapper that resolves the active worksheet's print area; any COM failure is
        /// logged and becomes null, unlike the private overload, which lets exceptions reach its
        /// caller.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range GetPrintAreaRange()
        {
            Microsoft.Office.Interop.Excel.Worksheet sheet = null;
            try
            {
                sheet = this.xlApp?.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                return GetPrintAreaRange(sheet);
            }
            catch (Exception ex)
            {
                LogHelper.Info("打印功能读取打印区域失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads PageSetup.PrintArea as text and resolves it on the same sheet; returns null for a
        /// null sheet or an empty print area. The result can hold several areas, which callers
        /// check with HasMultipleAreas.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Range GetPrintAreaRange(Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            if (sheet == null)
            {
                return null;
            }

            var printArea = Convert.ToString(sheet.PageSetup.PrintArea);
            if (string.IsNullOrEmpty(printArea))
            {
                return null;
            }

            return sheet.Range[printArea, Type.Missing];
        }

        /// <summary>
        /// Returns true only when the range has more than one area; a null range or null Areas
        /// returns false.
        /// </summary>
        private static bool HasMultipleAreas(Microsoft.Office.Interop.Excel.Range range)
        {
            var areas = range == null ? null : range.Areas;
            return areas != null && areas.Count > 1;
        }

        /// <summary>
        /// Treats the sheet as empty when there is no worksheet, no UsedRange, or no cell in
        /// UsedRange with non-empty text. A failure returns false, so the print commands go ahead
        /// rather than refusing.
        /// </summary>
        private bool IsActiveSheetEmpty()
        {
            Microsoft.Office.Interop.Excel.Range usedRange = null;
            try
            {
                var sheet = this.xlApp?.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                usedRange = sheet?.UsedRange;
                return usedRange == null || CountNonEmptyCells(usedRange) == 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("打印功能判断当前工作表是否为空失败，按非空处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 设置默认打印边框
        /// </summary>
        public void DefaultPrintBorder()
        {
            // Works on a single-area print area. It draws thin horizontal inner borders across a
            // band of rows trimmed from the top and bottom, then a medium bottom border on the row
            // above each horizontal page break. The window is switched to page break preview
            // before page breaks are read. The finally block restores the captured view and
            // releases the tracked ranges; exceptions not caught by the helpers reach the caller.
            Microsoft.Office.Interop.Excel.Worksheet sheet = null;
            Microsoft.Office.Interop.Excel.Window window = null;
            // If reading window.View throws after window is assigned, the finally block sets the
            // window to this default normal view.
            Microsoft.Office.Interop.Excel.XlWindowView originalView = Microsoft.Office.Interop.Excel.XlWindowView.xlNormalView;
            Microsoft.Office.Interop.Excel.Range printArea = null;
            Microsoft.Office.Interop.Excel.Range headRows = null;
            Microsoft.Office.Interop.Excel.Range bottomRange = null;
            Microsoft.Office.Interop.Excel.Range targetRange = null;
            Microsoft.Office.Interop.Excel.Range bottomRows = null;
            Microsoft.Office.Interop.Excel.Range intersect = null;

            try
            {
                sheet = this.xlApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                if (sheet == null)
                {
                    return;
                }

                window = this.xlApp.ActiveWindow;
                originalView = window.View;

                // Checked as text first so a missing print area gets its own message before the
                // invalid or multi-area check.
                if (string.IsNullOrEmpty(Convert.ToString(sheet.PageSetup.PrintArea)))
                {
                    MessageBox.Show("还没有设置打印区域", MiravikInfo.ProductName);
                    return;
                }

                printArea = GetPrintAreaRange(sheet);
                if (printArea == null || HasMultipleAreas(printArea))
                {
                    MessageBox.Show("默认打印边框暂不支持无效或不连续的打印区域。", MiravikInfo.ProductName);
                    return;
                }

                if (GetRangeCellCount(printArea, "print area") > MaxThinBorderCells)
                {
                    MessageBox.Show("打印区域较大，设置默认打印边框可能耗时较长。将继续执行。", MiravikInfo.ProductName);
                }

                if (originalView != Microsoft.Office.Interop.Excel.XlWindowView.xlPageBreakPreview)
                {
                    window.View = Microsoft.Office.Interop.Excel.XlWindowView.xlPageBreakPreview;
                }

                // headRowsCount is the number of rows in PageSetup.PrintTitleRows, or 0 when no
                // title rows are set.
                int headRowsCount = 0;
                string printTitleRows = Convert.ToString(sheet.PageSetup.PrintTitleRows);
                if (!string.IsNullOrEmpty(printTitleRows))
                {
                    headRows = sheet.Range[printTitleRows, Type.Missing];
                    headRowsCount = GetRangeDimensions(headRows).Rows;
                }

                var printAreaDimensions = GetRangeDimensions(printArea);
                // Example: a 50-row print area with 2 title rows gives 50 - 2 - 5 = 43; the band
                // is the print area resized to 43 rows and shifted down 2 + 3 = 5 rows, so it
                // covers print-area rows 6 through 48. When the print area has no more than 5 rows
                // beyond the title rows, the thin borders are skipped.
                var bottomRowCount = printAreaDimensions.Rows - headRowsCount - 5;

                if (bottomRowCount > 0)
                {
                    bottomRange = printArea.Resize[bottomRowCount, printAreaDimensions.Columns];
                    targetRange = bottomRange == null ? null : bottomRange.Offset[headRowsCount + 3, 0];
                    if (targetRange == null)
                    {
                        return;
                    }

                    // xlInsideHorizontal sets only the lines between the band's rows, not its top
                    // or bottom edge.
                    targetRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
                }

                // Each page break index is read on its own; an unreadable break is skipped instead
                // of ending the loop.
                int hPageBreakCount = GetHorizontalPageBreakCount(sheet);
                for (int i = 1; i <= hPageBreakCount; i++)
                {
                    if (!TryGetHorizontalPageBreakRow(sheet, i, out var rowIndex))
                    {
                        continue;
                    }

                    // HPageBreak.Location is the first row of the new page, so rowIndex - 1 is the
                    // last row of the previous page; a break at row 41 puts the medium line under
                    // row 40.
                    var zeroBasedBreakRow = rowIndex - 1;
                    try
                    {
                        // Builds an entire-row address such as "40:40" with invariant digits, then
                        // intersects it with the print area so the border stays within the print
                        // area's columns; a row outside the print area gives a null intersection
                        // and is skipped.
                        var rowText = $"{zeroBasedBreakRow.ToString(CultureInfo.InvariantCulture)}:{zeroBasedBreakRow.ToString(CultureInfo.InvariantCulture)}";
                        bottomRows = sheet.Range[rowText, Type.Missing];
                        intersect = this.xlApp.Intersect(printArea, bottomRows, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        if (intersect != null)
                        {
                            intersect.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlMedium;
                        }
                    }
                    finally
                    {
                        // Both per-break ranges are released and reset on each iteration, even
                        // when setting the border throws, so the next break starts with empty
                        // variables.
                        if (intersect != null)
                        {
                            ReleaseComObject(intersect);
                            intersect = null;
                        }

                        if (bottomRows != null)
                        {
                            ReleaseComObject(bottomRows);
                            bottomRows = null;
                        }
                    }
                }
            }
            finally
            {
                // Whenever the window was obtained, it is put back to the view captured on entry,
                // including after the early returns.
                if (window != null)
                {
                    window.View = originalView;
                }

                ReleaseComObject(bottomRange);
                ReleaseComObject(headRows);
                ReleaseComObject(printArea);
            }
        }

        /// <summary>
        /// Releases one COM reference when given a runtime-callable wrapper; null and non-COM
        /// objects are ignored, and any failure is swallowed so cleanup in finally blocks cannot
        /// throw.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            try
            {
                if (comObject != null && System.Runtime.InteropServices.Marshal.IsComObject(comObject))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries CountLarge first, then Count, and returns long.MaxValue when both fail, so callers
        /// comparing against MaxThinBorderCells treat an unreadable count as too large; rangeName
        /// only labels the log lines.
        /// </summary>
        private static long GetRangeCellCount(Microsoft.Office.Interop.Excel.Range range, string rangeName)
        {
            try
            {
                return Convert.ToInt64(range.CountLarge);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"PrintComponent CountLarge failed for {rangeName}, try Count: {ex.Message}");
            }

            try
            {
                return Convert.ToInt64(range.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"PrintComponent Count failed for {rangeName}, treat as large range: {ex.Message}");
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Value2 yields a 2-D object array for a multi-cell range and a single value for one cell.
        /// The array bounds are read instead of assumed, and a cell counts when its value is
        /// non-null with non-empty text. A failure returns 1, so the sheet is treated as non-empty.
        /// </summary>
        private long CountNonEmptyCells(Microsoft.Office.Interop.Excel.Range range)
        {
            try
            {
                object value = range.Value2;
                if (value is object[,] values)
                {
                    long count = 0;
                    int minRow = values.GetLowerBound(0);
                    int maxRow = values.GetUpperBound(0);
                    int minColumn = values.GetLowerBound(1);
                    int maxColumn = values.GetUpperBound(1);

                    for (int row = minRow; row <= maxRow; row++)
                    {
                        for (int column = minColumn; column <= maxColumn; column++)
                        {
                            if (values[row, column] != null && Convert.ToString(values[row, column]) != string.Empty)
                            {
                                count++;
                            }
                        }
                    }

                    return count;
                }

                return value == null || Convert.ToString(value) == string.Empty ? 0 : 1;
            }
            catch (Exception ex)
            {
                LogHelper.Info("PrintComponent Value2 fallback failed, treat as non-empty: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Both page break counters return 0 when the sheet or collection is null or reading fails,
        /// so the callers act as if the sheet had a single page row or page column.
        /// </summary>
        private static int GetHorizontalPageBreakCount(Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            try
            {
                return sheet?.HPageBreaks == null ? 0 : Convert.ToInt32(sheet.HPageBreaks.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info("PrintComponent 获取水平分页符数量失败，按无分页处理: " + ex.Message);
                return 0;
            }
        }

        private static int GetVerticalPageBreakCount(Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            try
            {
                return sheet?.VPageBreaks == null ? 0 : Convert.ToInt32(sheet.VPageBreaks.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info("PrintComponent 获取垂直分页符数量失败，按无分页处理: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Reads the row of the index-th horizontal break (1-based collection index). It returns
        /// false when the break or its Location is missing, the row is not positive, or reading
        /// throws (logged). row starts at 0 so it is set even on an early failure.
        /// </summary>
        private static bool TryGetHorizontalPageBreakRow(Microsoft.Office.Interop.Excel.Worksheet sheet, int index, out int row)
        {
            row = 0;

            try
            {
                var breakLocation = sheet.HPageBreaks[index]?.Location;
                if (breakLocation == null)
                {
                    return false;
                }

                row = Convert.ToInt32(breakLocation.Row);
                return row > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"PrintComponent 读取水平分页符位置失败，已跳过第 {index} 个分页符: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Column counterpart of TryGetHorizontalPageBreakRow with the same failure rules.
        /// </summary>
        private static bool TryGetVerticalPageBreakColumn(Microsoft.Office.Interop.Excel.Worksheet sheet, int index, out int column)
        {
            column = 0;

            try
            {
                var breakLocation = sheet.VPageBreaks[index]?.Location;
                if (breakLocation == null)
                {
                    return false;
                }

                column = Convert.ToInt32(breakLocation.Column);
                return column > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"PrintComponent 读取垂直分页符位置失败，已跳过第 {index} 个分页符: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs an Excel 4 macro through ExecuteExcel4Macro and uses its result as the page count;
        /// a zero or negative result, or any exception, returns false.
        /// </summary>
        private static bool TryGetDocumentPageCount(Microsoft.Office.Interop.Excel.Application app, out int pages)
        {
            pages = 0;

            try
            {
                pages = Convert.ToInt32(app.ExecuteExcel4Macro("GET.DOCUMENT(50)"));
                return pages > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("PrintComponent 获取打印页数失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Prints pages fromPage to toPage of the sheets selected in the active window, one copy;
        /// the fourth PrintOut argument is Preview, passed as true. On failure the user is pointed
        /// to the built-in printing and false is returned, which ManualDoubleSidedPrint uses to
        /// stop.
        /// </summary>
        private bool TryPrintSelectedSheetsPage(int fromPage, int toPage)
        {
            try
            {
                var selectedSheets = this.xlApp?.ActiveWindow?.SelectedSheets;
                if (selectedSheets == null)
                {
                    MessageBox.Show("当前环境无法获取选中的工作表，请使用 Office/WPS 自带打印功能。", "提示");
                    return false;
                }

                selectedSheets.PrintOut(fromPage, toPage, 1, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"PrintComponent 打印选中工作表页码失败 {fromPage}-{toPage}: {ex.Message}");
                MessageBox.Show("当前环境打印指定页失败，请使用 Office/WPS 自带打印功能。", "提示");
                return false;
            }
        }

        /// <summary>
        /// 打印当前页
        /// </summary>
        public void PrintCurrentPage()
        {
            // Works out the page number of the active cell from the sheet's page breaks, asks for
            // confirmation, then prints only that page of the active sheet. An empty sheet stops
            // with a message.
            if (IsActiveSheetEmpty())
            {
                MessageBox.Show("当前工作表为空", "提示");
                return;
            }

            Microsoft.Office.Interop.Excel.Worksheet sheet = null;
            Microsoft.Office.Interop.Excel.Range activeCell = null;

            sheet = this.xlApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
            activeCell = this.xlApp.ActiveCell;

            if (sheet == null || activeCell == null)
            {
                return;
            }

            int hPageBreakCount = GetHorizontalPageBreakCount(sheet);
            int vPageBreakCount = GetVerticalPageBreakCount(sheet);
            int i, j, k, l, pageNum;

            // i ends as the 1-based page row: the index of the first break whose row is greater
            // than the active cell's row, or hPageBreakCount + 1 when none is. A cell on the break
            // row itself belongs to the page that starts there. l is found the same way for page
            // columns.
            i = 1;
            for (; i <= hPageBreakCount; i++)
            {
                if (TryGetHorizontalPageBreakRow(sheet, i, out j) && j > activeCell.Row)
                {
                    break;
                }
            }

            l = 1;
            for (; l <= vPageBreakCount; l++)
            {
                if (TryGetVerticalPageBreakColumn(sheet, l, out k) && k > activeCell.Column)
                {
                    break;
                }
            }

            // Order 1 is xlDownThenOver in XlOrder, which numbers pages down each page column
            // before moving right. Example: with 2 horizontal breaks, 1 vertical break, i = 2 and
            // l = 2, down-then-over gives (2 - 1) * 3 + 2 = 5, and the other order gives (2 - 1) *
            // 2 + 2 = 4.
            if (Convert.ToInt32(sheet.PageSetup.Order) == 1)
            {
                pageNum = (l - 1) * (hPageBreakCount + 1) + i;
            }
            else
            {
                pageNum = (i - 1) * (vPageBreakCount + 1) + l;
            }

            if (MessageBox.Show("当前单元格在本工作表中处于\n" + "第" + pageNum.ToString() + "页\n" + "是否打印当前页？", "提示", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                try
                {
                    // From and To are both pageNum, so only that page is printed; failures are
                    // logged and reported instead of thrown.
                    sheet.PrintOut(pageNum, pageNum, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
                catch (Exception ex)
                {
                    LogHelper.Info("PrintComponent 打印当前页失败: " + ex.Message);
                    MessageBox.Show("当前环境打印当前页失败，请使用 Office/WPS 自带打印功能。", "提示");
                }
            }
        }

        /// <summary>
        /// 手动双面打印
        /// </summary>
        public void ManualDoubleSidedPrint()
        {
            // Prints the odd pages one at a time, asks the user to turn the paper over, then
            // prints the even pages one at a time. The first failed page print ends the method,
            // because TryPrintSelectedSheetsPage has already shown a message.
            if (IsActiveSheetEmpty())
            {
                MessageBox.Show("当前工作表为空", "提示");
                return;
            }

            int iPagesCount;
            int i;
            int j;

            if (!TryGetDocumentPageCount(this.xlApp, out iPagesCount))
            {
                MessageBox.Show("当前环境无法获取打印页数，请使用 Office/WPS 自带打印预览或手动打印。", "提示");
                return;
            }

            // The bound iPagesCount / 2 + 1 can overshoot by one, so the page-number check stops
            // the loop. With 5 pages the odd pass prints 1, 3, 5 and the even pass prints 2, 4,
            // then breaks at 6. With 4 pages it prints 1, 3 and breaks at 5, then 2, 4 and breaks
            // at 6.
            for (i = 1; i <= iPagesCount / 2 + 1; i++)
            {
                var pageNumber = 2 * i - 1;
                if (pageNumber > iPagesCount)
                {
                    break;
                }

                if (!TryPrintSelectedSheetsPage(pageNumber, pageNumber))
                {
                    return;
                }
            }

            // The prompt is shown even for a one-page document, whose even pass then prints
            // nothing.
            MessageBox.Show("请将打印纸反向装入打印机中\n" + "开始打印另一面!", "提示");
            for (j = 1; j <= iPagesCount / 2 + 1; j++)
            {
                var pageNumber = 2 * j;
                if (pageNumber > iPagesCount)
                {
                    break;
                }

                if (!TryPrintSelectedSheetsPage(pageNumber, pageNumber))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// 设置细线表格
        /// </summary>
        public void SetThinBorder()
        {
            // Applies a hairline grid to the range from GetUsedSelectionRange. Top, bottom and
            // inner lines become continuous hairlines with ColorIndex 1, while the diagonals and
            // the left and right edges are removed. A null range ends the method, since the
            // messages were already shown there.
            Microsoft.Office.Interop.Excel.Range rg = GetUsedSelectionRange();
            if (rg == null)
            {
                return;
            }

            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlDiagonalDown].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlDiagonalUp].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].ColorIndex = 1;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].TintAndShade = 0;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlHairline;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].ColorIndex = 1;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].TintAndShade = 0;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlHairline;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].ColorIndex = 1;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].TintAndShade = 0;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlHairline;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].ColorIndex = 1;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].TintAndShade = 0;
            rg.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlHairline;
        }
    }
}
