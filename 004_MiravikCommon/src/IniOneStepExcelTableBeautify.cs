/*
 * Formats an Excel table found from the user's selection: it colours the header and body,
 * optionally adds column and row stripes, sets each column's alignment and number format, and
 * optionally auto-fits. Run reads the selection and trims a whole-row or whole-column selection to
 * the used range. It rejects multi-area or oversized selections, finds the header from the first
 * non-empty row and the first and last non-empty columns, and extends the header down over
 * vertically merged rows. Colours come from the "TableBeautiful" INI section. The static delegate
 * properties are hooks that every caller shares. The public step methods let callers apply column
 * formats and auto-fit separately, using explicit row numbers.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Common
{
    /// <summary>
    /// 一键美化：表头/表身配色与列格式。
    /// </summary>
    public static class IniOneStepExcelTableBeautify
    {
        /// <summary>
        /// Cell cap applied to the normalized selection, the header scans and the per-cell loops.
        /// Counts are requested with MaxBeautifyCells + 1 as the value to use when counting throws,
        /// so a region whose size cannot be read is treated as too large: 200,000 cells pass,
        /// 200,001 or an unreadable count do not.
        /// </summary>
        private const long MaxBeautifyCells = 200000L;
        /// <summary>
        /// AutoFitTableBlock skips the fit when either the row span or the column span exceeds this
        /// value, even if the other span is small.
        /// </summary>
        private const int MaxAutoFitRowsOrColumns = 10000;
        /// <summary>
        /// TableTitleConfirm looks at no more than this many rows, counted from the first header
        /// row, so the header can grow to at most seven rows.
        /// </summary>
        private const int MaxHeaderScanRows = 7;

        /// <summary>
        /// Used by the short Run overload and by the oversize warning in
        /// NormalizeBeautifySelection; the five-argument Run uses its own caption argument for its
        /// other messages.
        /// </summary>
        public static string MessageBoxCaption { get; set; } = "提示";

        /// <summary>美化配置来源；为 null 时使用默认配置。</summary>
        public static Func<BeautifulTableConfig> GetBeautifulTableConfig { get; set; }

        /// <summary>美化成功且需显示结果时调用。</summary>
        public static Action OnBeautifySuccess { get; set; }

        /// <summary>
        /// When set, the short Run overload passes showResultBox to this delegate and returns
        /// without touching the workbook; the five-argument Run never reads it.
        /// </summary>
        public static Action<bool> ConfiguredBeautifyOverride { get; set; }

        public static Action<string> AdaptCellOverride { get; set; }

        public static void Run(Excel.Application xlApp, bool showResultBox = true)
        {
            // Copied to a local first, so the null check and the call use the same delegate even
            // if the property is reassigned in between.
            Action<bool> configuredBeautifyOverride = ConfiguredBeautifyOverride;
            if (configuredBeautifyOverride != null)
            {
                configuredBeautifyOverride(showResultBox);
                return;
            }

            Run(xlApp, GetBeautifulTableConfig, OnBeautifySuccess, showResultBox, MessageBoxCaption);
        }

        /// <param name="getBeautifulTableConfig">为 null 时使用 BeautifulTableConfig.CreateDefault()。</param>
        public static void Run(
            Excel.Application xlApp,
            Func<BeautifulTableConfig> getBeautifulTableConfig,
            Action onBeautifySuccess,
            bool showResultBox,
            string messageBoxCaption)
        {
            // A null application is reported and the method returns before the config factory is
            // called.
            if (xlApp == null)
            {
                MessageBox.Show("Excel 未初始化", messageBoxCaption ?? "提示");
                return;
            }

            // Both a null factory and a factory that returns null end with the default config, so
            // beautifulCfg is never null after this point.
            BeautifulTableConfig beautifulCfg = getBeautifulTableConfig != null ? getBeautifulTableConfig() : BeautifulTableConfig.CreateDefault();
            if (beautifulCfg == null)
                beautifulCfg = BeautifulTableConfig.CreateDefault();

            // ownsNormalizedSelection becomes true only when normalization created a new Intersect
            // range; the outer finally releases only that object and never the raw selection
            // returned by Excel.
            Excel.Range rawSelection = null;
            Excel.Range normalizedSelection = null;
            bool ownsNormalizedSelection = false;
            try
            {
                // Header and body ranges are built on the active sheet, while the row and column
                // numbers come from the normalized selection.
                Excel.Worksheet sh = (Excel.Worksheet)xlApp.ActiveSheet;
                rawSelection = xlApp.Selection as Excel.Range;
                normalizedSelection = NormalizeBeautifySelection(xlApp, rawSelection, out ownsNormalizedSelection);

                // 使用显式 selRange 跑自动美化; 如果没有手动选择则提示
                if (normalizedSelection == null || normalizedSelection.Rows.Count < 3 || normalizedSelection.Columns.Count < 2)
                {
                    MessageBox.Show("请手动选择要美化的单元格，再继续执行该操作", messageBoxCaption ?? "提示");
                    return;
                }

                // Only a selection of at least 3 rows and 2 columns gets here. Last row of the
                // table: a selection that starts at row 5 and has 20 rows gives 5 + 20 - 1 = 24.
                int numRowEnd = normalizedSelection.Row + normalizedSelection.Rows.Count - 1;
                // Returns the first selection row holding any non-blank value; null when every
                // cell is blank or the range fails the size or area checks.
                Excel.Range firstRow = FindFirstNonEmptyRow(normalizedSelection);
                if (firstRow == null)
                {
                    MessageBox.Show("无法找到对应表头可使用行间隔颜色处理区域", messageBoxCaption ?? "提示");
                    return;
                }

                // Because a non-empty row was found in the same range, both column searches find a
                // non-empty column here; together they set the left and right bounds of the header
                // and body.
                int numColumnTableHeadStart = FindFirstNonEmptyColumn(normalizedSelection).Column;
                int numColumnTableHeadEnd = FindLastNonEmptyColumn(normalizedSelection).Column;

                // The palette is read only after the selection checks pass, so the INI file is
                // seeded with defaults only when a usable table was found.
                BeautifyPalette palette = LoadBeautifyPaletteFromIni();

                // The header starts as the single first non-empty row; TableTitleConfirm may move
                // its end row down.
                int numRowTableHeadStart = firstRow.Row;
                int numRowTableHeadEnd = firstRow.Row;
                Excel.Range tableHeadRange = sh.Range[
                    sh.Cells[numRowTableHeadStart, numColumnTableHeadStart],
                    sh.Cells[numRowTableHeadEnd, numColumnTableHeadEnd]];
                // Only numRowTableHeadEnd can change here; the other ref arguments come back
                // unchanged. The header range is rebuilt only when the header grew beyond one row.
                bool titleMatch = TableTitleConfirm(sh, ref numColumnTableHeadStart, ref numRowTableHeadStart, ref numColumnTableHeadEnd, ref numRowTableHeadEnd, numRowEnd);
                if (titleMatch)
                {
                    tableHeadRange = sh.Range[
                        sh.Cells[numRowTableHeadStart, numColumnTableHeadStart],
                        sh.Cells[numRowTableHeadEnd, numColumnTableHeadEnd]];
                }

                // The previous ScreenUpdating and DisplayAlerts values are restored in the finally
                // block even if a formatting call throws.
                var prevScreen = xlApp.ScreenUpdating;
                var prevAlert = xlApp.DisplayAlerts;
                xlApp.ScreenUpdating = false;
                xlApp.DisplayAlerts = false;
                try
                {
                    tableHeadRange.Interior.Color = palette.TableTitleInteriorColor;
                    tableHeadRange.Borders.Color = palette.TableTitleBordersColor;
                    tableHeadRange.Font.Color = palette.TableTitleFontColor;
                    tableHeadRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                    tableHeadRange.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;

                    // The body runs from the row below the possibly extended header to the last
                    // selected row, across the same columns as the header.
                    Excel.Range range = sh.Range[
                        sh.Cells[numRowTableHeadEnd + 1, numColumnTableHeadStart],
                        sh.Cells[numRowEnd, numColumnTableHeadEnd]];
                    // Any existing fill pattern is cleared before the body colour is set.
                    range.Interior.Pattern = Excel.XlPattern.xlPatternNone;
                    range.Interior.Color = palette.RangeInteriorColor;
                    range.Borders.Color = palette.RangeBordersColor;
                    range.Font.Color = palette.RangeFontColor;

                    // Stripes are painted after the base body fill so they overwrite it, and
                    // before alignment and number formats, which do not change colours.
                    ApplyOfficePlusStripeIfNeeded(
                        sh,
                        palette,
                        numRowTableHeadEnd,
                        numRowEnd,
                        numColumnTableHeadStart,
                        numColumnTableHeadEnd);

                    range.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                    range.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;

                    // The extended header end is used here, so rows covered by a merged header are
                    // not sampled or formatted as data.
                    ApplySmartColumnFormats(sh, beautifulCfg, numRowTableHeadStart, numRowTableHeadEnd, numRowEnd, numColumnTableHeadStart, numColumnTableHeadEnd);

                    // The auto-fit block covers the header and the body together.
                    if (beautifulCfg.AutoFitAfterBeautify)
                        AutoFitTableBlock(sh, numRowTableHeadStart, numRowEnd, numColumnTableHeadStart, numColumnTableHeadEnd);
                }
                finally
                {
                    xlApp.ScreenUpdating = prevScreen;
                    xlApp.DisplayAlerts = prevAlert;
                }

                // The success callback runs only when showResultBox is true; with false, nothing
                // is reported even on success.
                if (showResultBox)
                {
                    if (onBeautifySuccess != null)
                        onBeautifySuccess();
                }
            }
            finally
            {
                if (ownsNormalizedSelection)
                {
                    ReleaseComObject(normalizedSelection);
                }
            }
        }

        /// <summary>
        /// Returns the range to format, or null for a null input, a multi-area selection, a range
        /// with no worksheet, an empty intersection, an oversized region or any exception.
        /// ownsTarget is true only when the returned range is a new Intersect result that the
        /// caller must release.
        /// </summary>
        private static Excel.Range NormalizeBeautifySelection(Excel.Application app, Excel.Range selection, out bool ownsTarget)
        {
            ownsTarget = false;

            if (app == null || selection == null)
            {
                return null;
            }

            Excel.Areas areas = null;
            Excel.Worksheet sheet = null;
            Excel.Range selectedRows = null;
            Excel.Range selectedColumns = null;
            Excel.Range worksheetRows = null;
            Excel.Range worksheetColumns = null;
            Excel.Range usedRange = null;
            Excel.Range normalized = null;
            // Tells the finally block to release normalized. It is cleared just before the
            // successful return, so ownership of the range passes to the caller instead.
            bool normalizedOwnsComRef = false;

            try
            {
                areas = selection.Areas;
                if (areas == null || areas.Count != 1)
                {
                    return null;
                }

                sheet = selection.Worksheet;
                if (sheet == null)
                {
                    return null;
                }

                selectedRows = selection.Rows;
                selectedColumns = selection.Columns;
                worksheetRows = sheet.Rows;
                worksheetColumns = sheet.Columns;

                long selectedRowCount = ExcelRangeMetrics.GetDimensionCount(selectedRows, "行数", long.MaxValue);
                long selectedColumnCount = ExcelRangeMetrics.GetDimensionCount(selectedColumns, "列数", long.MaxValue);
                long sheetRowCount = ExcelRangeMetrics.GetDimensionCount(worksheetRows, "行数", long.MaxValue);
                long sheetColumnCount = ExcelRangeMetrics.GetDimensionCount(worksheetColumns, "列数", long.MaxValue);

                // A selection counts as whole rows or columns when its count reaches the sheet's
                // count in either direction. For example, selecting columns A:C gives a row count
                // equal to the sheet's row count.
                bool selectsRowsOrColumns = selectedRowCount >= sheetRowCount || selectedColumnCount >= sheetColumnCount;

                normalized = selection;
                if (selectsRowsOrColumns)
                {
                    usedRange = sheet.UsedRange;
                    // Intersecting with UsedRange trims a whole-row or whole-column selection to
                    // the cells that hold content; the result is null when they do not overlap.
                    // The remaining optional interop parameters are filled with Type.Missing.
                    normalized = app.Intersect(selection, usedRange,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing) as Excel.Range;
                    normalizedOwnsComRef = normalized != null;
                }

                if (normalized == null)
                {
                    return null;
                }

                // A region above the cap is refused with a message; a failed count also exceeds
                // the cap through the fallback value and is refused.
                if (GetRangeCellCount(normalized, "一键美化目标区域", MaxBeautifyCells + 1L) > MaxBeautifyCells)
                {
                    MessageBox.Show($"当前美化区域过大，请缩小到 {MaxBeautifyCells} 个单元格以内后再执行。", MessageBoxCaption ?? "提示");
                    return null;
                }

                // The caller takes ownership only of an Intersect result; a plain selection is
                // returned with ownsTarget false.
                ownsTarget = normalizedOwnsComRef;
                normalizedOwnsComRef = false;
                return normalized;
            }
            catch (Exception ex)
            {
                // Any COM failure is logged and treated as having no usable selection; the finally
                // block still releases an intersection created before the failure.
                LogHelper.Info("一键美化收缩整行整列选区失败，按无有效选区处理: " + ex.Message);
                ownsTarget = false;
                return null;
            }
            finally
            {
                if (normalizedOwnsComRef)
                {
                    ReleaseComObject(normalized);
                }
            }
        }

        /// <summary>
        /// Builds the colour set from the INI file. When the Style key is empty, it writes Style
        /// "1" and a full set of default colours first. Every colour is then read back from the
        /// file and parsed as an integer, so the values assigned in the seeding branch are replaced
        /// by what the file returns.
        /// </summary>
        private static BeautifyPalette LoadBeautifyPaletteFromIni()
        {
            var p = new BeautifyPalette();
            p.Style = IniFunction.getString("TableBeautiful", "Style", "", IniFunction.FileName).ToString();
            if (string.IsNullOrEmpty(p.Style))
            {
                p.Style = "1";
                IniFunction.writeString("TableBeautiful", "Style", p.Style, IniFunction.FileName);
                p.TableTitleInteriorColor = 13998939;
                IniFunction.writeString("TableBeautiful", "TableTitleInteriorColor", p.TableTitleInteriorColor.ToString(), IniFunction.FileName);
                p.TableTitleBordersColor = 12632256;
                IniFunction.writeString("TableBeautiful", "TableTitleBordersColor", p.TableTitleBordersColor.ToString(), IniFunction.FileName);
                p.TableTitleFontColor = 16777215;
                IniFunction.writeString("TableBeautiful", "TableTitleFontColor", p.TableTitleFontColor.ToString(), IniFunction.FileName);
                p.RangeInteriorColor = 16777215;
                IniFunction.writeString("TableBeautiful", "RangeInteriorColor", p.RangeInteriorColor.ToString(), IniFunction.FileName);
                p.RangeBordersColor = 16760576;
                IniFunction.writeString("TableBeautiful", "RangeBordersColor", p.RangeBordersColor.ToString(), IniFunction.FileName);
                p.RangeFontColor = 0;
                IniFunction.writeString("TableBeautiful", "RangeFontColor", p.RangeFontColor.ToString(), IniFunction.FileName);
                IniFunction.writeString("TableBeautiful", "RangeInteriorFirstColumnColor", "16777215", IniFunction.FileName);
                IniFunction.writeString("TableBeautiful", "RangeInteriorEvenColumnColor", "16777215", IniFunction.FileName);
                IniFunction.writeString("TableBeautiful", "RangeInteriorEvenRowColor", "16777215", IniFunction.FileName);
            }
            p.TableTitleInteriorColor = Int32.Parse(IniFunction.getString("TableBeautiful", "TableTitleInteriorColor", "", IniFunction.FileName));
            p.TableTitleBordersColor = Int32.Parse(IniFunction.getString("TableBeautiful", "TableTitleBordersColor", "", IniFunction.FileName));
            p.TableTitleFontColor = Int32.Parse(IniFunction.getString("TableBeautiful", "TableTitleFontColor", "", IniFunction.FileName));
            p.RangeInteriorColor = Int32.Parse(IniFunction.getString("TableBeautiful", "RangeInteriorColor", "", IniFunction.FileName));
            p.RangeBordersColor = Int32.Parse(IniFunction.getString("TableBeautiful", "RangeBordersColor", "", IniFunction.FileName));
            p.RangeFontColor = Int32.Parse(IniFunction.getString("TableBeautiful", "RangeFontColor", "", IniFunction.FileName));
            // These three keys fall back to the same value as their seeded default when absent,
            // while the six keys above have an empty default.
            p.RangeInteriorFirstColumnColor = Int32.Parse(IniFunction.getString("TableBeautiful", "RangeInteriorFirstColumnColor", "16777215", IniFunction.FileName));
            p.RangeInteriorEvenColumnColor = Int32.Parse(IniFunction.getString("TableBeautiful", "RangeInteriorEvenColumnColor", "16777215", IniFunction.FileName));
            p.RangeInteriorEvenRowColor = Int32.Parse(IniFunction.getString("TableBeautiful", "RangeInteriorEvenRowColor", "16777215", IniFunction.FileName));
            return p;
        }

        /// <summary>
        /// Applies extra borders and stripes to the body only when Style is one of the strings "9"
        /// to "20"; any other value leaves the body unchanged. Column stripes are painted before
        /// row stripes, so row stripes overwrite column stripes where they cross.
        /// </summary>
        private static void ApplyOfficePlusStripeIfNeeded(
            Excel.Worksheet sh,
            BeautifyPalette p,
            int numRowTableHeadEnd,
            int numRowEnd,
            int numColumnTableHeadStart,
            int numColumnTableHeadEnd)
        {
            string s = p.Style;
            if (s != "9" && s != "10" && s != "11" && s != "12" && s != "13" && s != "14" && s != "15" && s != "16" && s != "17" && s != "18" && s != "19" && s != "20")
                return;

            Excel.Range body = sh.Range[
                sh.Cells[numRowTableHeadEnd + 1, numColumnTableHeadStart],
                sh.Cells[numRowEnd, numColumnTableHeadEnd]];

            // Outer left and right edges get continuous lines, and the inner horizontal and
            // vertical lines are dashed; the top and bottom edges are not set here.
            body.Borders[Excel.XlBordersIndex.xlEdgeLeft].LineStyle = Excel.XlLineStyle.xlContinuous;
            body.Borders[Excel.XlBordersIndex.xlEdgeRight].LineStyle = Excel.XlLineStyle.xlContinuous;
            body.Borders[Excel.XlBordersIndex.xlInsideHorizontal].LineStyle = Excel.XlLineStyle.xlDash;
            body.Borders[Excel.XlBordersIndex.xlInsideVertical].LineStyle = Excel.XlLineStyle.xlDash;

            // Column stripes take priority: when the even-column colour differs from the base
            // colour, the first-column colour is not applied at all.
            if (p.RangeInteriorColor != p.RangeInteriorEvenColumnColor)
            {
                // Columns whose parity differs from the first table column are painted. With a
                // first column of 3, the parity is 1, so columns 4, 6 and 8 are painted: every
                // second column, starting with the second one.
                int colParity = numColumnTableHeadStart % 2;
                for (int i = numColumnTableHeadStart; i <= numColumnTableHeadEnd; i++)
                {
                    if (i % 2 != colParity)
                    {
                        Excel.Range strip = sh.Range[
                            sh.Cells[numRowTableHeadEnd + 1, i],
                            sh.Cells[numRowEnd, i]];
                        strip.Interior.Color = p.RangeInteriorEvenColumnColor;
                    }
                }
            }
            else if (p.RangeInteriorColor != p.RangeInteriorFirstColumnColor)
            {
                Excel.Range first = sh.Range[
                    sh.Cells[numRowTableHeadEnd + 1, numColumnTableHeadStart],
                    sh.Cells[numRowEnd, numColumnTableHeadStart]];
                first.Interior.Color = p.RangeInteriorFirstColumnColor;
            }

            if (p.RangeInteriorColor != p.RangeInteriorEvenRowColor)
            {
                // Parity is taken from the first body row. With a header ending at row 4, body row
                // 5 gives parity 1, so rows 6, 8 and 10 are painted: every second body row,
                // starting with the second one.
                int rowParity = (numRowTableHeadEnd + 1) % 2;
                for (int r = numRowTableHeadEnd + 1; r <= numRowEnd; r++)
                {
                    if (r % 2 != rowParity)
                    {
                        // The test looks at the first-column colour itself, not at which column
                        // branch ran. Whenever that colour differs from the base colour, row
                        // stripes start at the second column.
                        if (p.RangeInteriorColor != p.RangeInteriorFirstColumnColor)
                        {
                            Excel.Range rowStrip = sh.Range[
                                sh.Cells[r, numColumnTableHeadStart + 1],
                                sh.Cells[r, numColumnTableHeadEnd]];
                            rowStrip.Interior.Color = p.RangeInteriorEvenRowColor;
                        }
                        else
                        {
                            Excel.Range rowStrip = sh.Range[
                                sh.Cells[r, numColumnTableHeadStart],
                                sh.Cells[r, numColumnTableHeadEnd]];
                            rowStrip.Interior.Color = p.RangeInteriorEvenRowColor;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Auto-fits column widths first and then row heights for the block. Reversed bounds do
        /// nothing. The spans are computed in long to avoid overflow. A span above the limit, such
        /// as 12,000 rows by 5 columns, is logged and skipped. Failures are logged and never
        /// thrown.
        /// </summary>
        public static void AutoFitTableBlock(Excel.Worksheet sh, int rowStart, int rowEnd, int colStart, int colEnd)
        {
            if (rowEnd < rowStart || colEnd < colStart)
                return;

            long rowCount = (long)rowEnd - rowStart + 1L;
            long colCount = (long)colEnd - colStart + 1L;
            if (rowCount > MaxAutoFitRowsOrColumns || colCount > MaxAutoFitRowsOrColumns)
            {
                LogHelper.Info($"一键美化 AutoFit 区域跨度过大，已跳过：{rowCount} 行 x {colCount} 列，当前上限为 {MaxAutoFitRowsOrColumns} 行或列。");
                return;
            }
            try
            {
                Excel.Range r = sh.Range[sh.Cells[rowStart, colStart], sh.Cells[rowEnd, colEnd]];
                r.Columns.AutoFit();
                r.Rows.AutoFit();
            }
            catch (Exception ex)
            {
                LogHelper.Info("一键美化 AutoFit 跳过: " + ex.Message);
            }
        }

        /// <summary>
        /// Samples numeric cells from the top of the data to decide on a thousands separator. It
        /// returns true when at least needMagBig values are numeric and either one of them has an
        /// absolute value of at least thMinAbs or there are at least orNumericCount numeric values.
        /// With the defaults, 12, 35 and 1500 give true, five small numbers give false, and six
        /// small numbers give true.
        /// </summary>
        private static bool ColumnSampleSuggestsThousands(Excel.Worksheet sh, int col, int dataStartRow, int dataEndRow, BeautifulTableConfig cfg)
        {
            int numericCount = 0;
            int magBigCount = 0;
            // Zero or negative config values, or a null config, fall back to the built-in defaults
            // of 200 rows, 1000, 2 and 6.
            int sampleLimit = cfg != null && cfg.SampleMaxRows > 0 ? cfg.SampleMaxRows : 200;
            double thMinAbs = cfg != null && cfg.ThousandsMinAbs > 0 ? cfg.ThousandsMinAbs : 1000;
            int needMagBig = cfg != null && cfg.ThousandsMinNumericCount > 0 ? cfg.ThousandsMinNumericCount : 2;
            int orNumericCount = cfg != null && cfg.ThousandsOrNumericCountThreshold > 0 ? cfg.ThousandsOrNumericCountThreshold : 6;

            // The sample window starts at the first data row: from row 5 with a limit of 200, it
            // ends at row 204, or earlier if the data ends earlier.
            int endRow = Math.Min(dataEndRow, dataStartRow + sampleLimit - 1);
            for (int r = dataStartRow; r <= endRow; r++)
            {
                var cell = (Excel.Range)sh.Cells[r, col];
                try
                {
                    // Only the top-left cell of a merged block is read, so a merged block counts
                    // once.
                    if (!IsMergeAnchor(cell))
                        continue;
                    object v = cell.Value2;
                    if (v == null)
                        continue;
                    if (v is string && string.IsNullOrWhiteSpace((string)v))
                        continue;
                    double d;
                    if (!TryGetNumericValue(v, out d))
                        continue;

                    numericCount++;
                    if (Math.Abs(d) >= thMinAbs)
                        magBigCount++;
                }
                catch { }
            }

            return numericCount >= needMagBig &&
                   (magBigCount >= 1 || numericCount >= orNumericCount);
        }

        /// <summary>
        /// Returns true as soon as a sampled numeric cell has a fractional part larger than 1e-9.
        /// For example, 2.5 gives true, while 3.0 or a difference of only 1e-10 does not; text and
        /// blank cells are skipped.
        /// </summary>
        private static bool ColumnSampleHasDecimals(Excel.Worksheet sh, int col, int dataStartRow, int dataEndRow, BeautifulTableConfig cfg)
        {
            int sampleLimit = cfg != null && cfg.SampleMaxRows > 0 ? cfg.SampleMaxRows : 200;
            int endRow = Math.Min(dataEndRow, dataStartRow + sampleLimit - 1);
            for (int r = dataStartRow; r <= endRow; r++)
            {
                var cell = (Excel.Range)sh.Cells[r, col];
                try
                {
                    if (!IsMergeAnchor(cell))
                        continue;
                    object v = cell.Value2;
                    if (v == null)
                        continue;
                    double d;
                    if (!TryGetNumericValue(v, out d))
                        continue;
                    if (Math.Abs(d - Math.Round(d, 0)) > 1e-9)
                        return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// True for an unmerged cell, and for a merged cell only when it is the top-left cell of
        /// its merge area.
        /// </summary>
        private static bool IsMergeAnchor(Excel.Range cell)
        {
            if (!(bool)cell.MergeCells)
                return true;
            Excel.Range area = null;
            area = cell.MergeArea;
            return cell.Row == area.Row && cell.Column == area.Column;
        }

        /// <summary>
        /// Builds the decimal suffix of a quantity or inferred-numeric format. A fixed place count
        /// from the config wins: 3 gives ".000" and 0 gives an empty suffix. Without one, ".00" is
        /// used only if the sample contains a fractional value.
        /// </summary>
        private static string BuildQuantityOrInferredDecimalPart(Excel.Worksheet sh, int col, int dataStartRow, int dataEndRow, BeautifulTableConfig cfg)
        {
            if (cfg != null && cfg.NumericFixedDecimalPlaces.HasValue)
            {
                // The place count is clamped to 0..15: 20 becomes 15, and -1 becomes 0, which
                // gives an empty suffix.
                int nq = Math.Max(0, Math.Min(15, cfg.NumericFixedDecimalPlaces.Value));
                if (nq <= 0)
                    return "";
                return "." + new string('0', nq);
            }

            if (!ColumnSampleHasDecimals(sh, col, dataStartRow, dataEndRow, cfg))
                return "";
            return ".00";
        }

        /// <summary>
        /// Runs only when AmountUseRoundFormula is set, and visits every data row, not just a
        /// sample. An existing formula "=A1*B1" with 2 places becomes "=ROUND((A1*B1),2)". A
        /// numeric constant 1234.5 becomes "=ROUND(1234.5,2)". Text, blank and non-anchor merged
        /// cells are left unchanged.
        /// </summary>
        private static void ApplyAmountColumnRoundFormula(Excel.Worksheet sh, int col, int dataStartRow, int dataEndRow, BeautifulTableConfig cfg)
        {
            if (cfg == null || !cfg.AmountUseRoundFormula)
                return;
            int nd = Math.Max(0, Math.Min(15, cfg.AmountRoundDecimalPlaces));
            for (int r = dataStartRow; r <= dataEndRow; r++)
            {
                var cell = (Excel.Range)sh.Cells[r, col];
                try
                {
                    if (!IsMergeAnchor(cell))
                        continue;

                    string curF = null;
                    try
                    {
                        // If reading Formula throws, the cell is treated as having no formula and
                        // goes on to the constant path.
                        curF = cell.Formula != null ? cell.Formula.ToString() : null;
                    }
                    catch { curF = null; }
                    if (!string.IsNullOrEmpty(curF) && curF.StartsWith("=", StringComparison.Ordinal))
                    {
                        string expr = curF.Substring(1).Trim();
                        // A formula that is only "=" with nothing after it is left unchanged.
                        if (expr.Length == 0)
                            continue;
                        // A cell formatted as text would store the new formula as a literal
                        // string, so the text format is reset first.
                        EnsureFormulaWritableFormat(cell);
                        cell.Formula = "=ROUND((" + expr + ")," + nd + ")";
                        continue;
                    }

                    double d;
                    if (!TryGetNumericValue(cell.Value2, out d))
                        continue;
                    EnsureFormulaWritableFormat(cell);
                    // The invariant culture always writes "." as the decimal separator, which the
                    // English formula syntax of Range.Formula expects whatever the machine's
                    // locale.
                    cell.Formula = "=ROUND(" + d.ToString(CultureInfo.InvariantCulture) + "," + nd + ")";
                }
                catch (Exception ex)
                {
                    // A failing cell is logged with its row and column and skipped, so one bad
                    // cell does not stop the column.
                    LogHelper.Info($"一键美化 金额列公式写入跳过 R{r}C{col}: {ex.Message}");
                }
            }
        }

        private static void EnsureFormulaWritableFormat(Excel.Range cell)
        {
            try
            {
                // Only a format that is exactly "@" is reset. A value that is not a string, such
                // as the result for a range with mixed formats, becomes null here and the format
                // is left unchanged.
                string nf = cell.NumberFormat as string;
                if (nf != null && nf == "@")
                    cell.NumberFormat = "General";
            }
            catch (Exception ex)
            {
                LogHelper.Info("一键美化 重置文本格式失败，继续尝试写公式: " + ex.Message);
            }
        }

        /// <summary>
        /// Visits cells by linear index from 1 to the cell count using a single-index Cells lookup,
        /// calling the action once per cell.
        /// </summary>
        private static void ApplyToEachCell(Excel.Range range, Action<Excel.Range> action)
        {
            Excel.Range cells = null;
            cells = range.Cells;
            long cellCount = GetRangeCellCount(cells, "一键美化逐格处理区域", MaxBeautifyCells + 1L);
            for (long i = 1; i <= cellCount; i++)
            {
                Excel.Range c = null;
                c = (Excel.Range)cells[i, Type.Missing];
                action(c);
            }
        }

        /// <summary>
        /// Sets the alignment on the whole range in one call when it has no merged cells. When it
        /// has merged cells, or when reading MergeCells or the range-wide write throws, the
        /// alignment is set cell by cell.
        /// </summary>
        private static void ApplyHorizontalAlignmentSafe(Excel.Range columnRange, Excel.XlHAlign align)
        {
            try
            {
                if (!(bool)columnRange.MergeCells)
                    columnRange.HorizontalAlignment = align;
                else
                    ApplyToEachCell(columnRange, rg => { rg.HorizontalAlignment = align; });
            }
            catch (Exception)
            {
                ApplyToEachCell(columnRange, rg => { rg.HorizontalAlignment = align; });
            }
        }

        /// <summary>
        /// Works the same way as the alignment helper, but writes the number format, first in one
        /// call and then cell by cell as a fallback.
        /// </summary>
        private static void ApplyNumberFormatSafe(Excel.Range columnRange, string numberFormat)
        {
            try
            {
                if (!(bool)columnRange.MergeCells)
                    columnRange.NumberFormat = numberFormat;
                else
                    ApplyToEachCell(columnRange, rg => { rg.NumberFormat = numberFormat; });
            }
            catch (Exception)
            {
                ApplyToEachCell(columnRange, rg => { rg.NumberFormat = numberFormat; });
            }
        }

        /// <summary>
        /// 列格式: header 优先, 兜底样本推断.
        /// </summary>
        public static void ApplySmartColumnFormats(Excel.Worksheet sh, BeautifulTableConfig beautifulCfg,
            int numRowTableHeadStart, int numRowTableHeadEnd, int numRowEnd,
            int numColumnTableHeadStart, int numColumnTableHeadEnd)
        {
            // A null config is replaced by the default, so callers may pass null.
            BeautifulTableConfig cfg = beautifulCfg ?? BeautifulTableConfig.CreateDefault();

            int headerLastRow = numRowTableHeadEnd;
            int dataStartRow = numRowTableHeadEnd + 1;
            // Number of rows used to infer the column type when the header does not decide it;
            // this is separate from SampleMaxRows, which the thousands and decimal checks use.
            int inferRows = cfg.InferColumnSampleRows > 0 ? cfg.InferColumnSampleRows : 10;

            for (int colIdx = numColumnTableHeadStart; colIdx <= numColumnTableHeadEnd; colIdx++)
            {
                // --- 1) 读表头文本(从表头首行到本列表头区底部，取最后一个非空值)
                string headerText = "";
                // The target range covers only the data rows of this column; header cells never
                // get the column's alignment or number format.
                Excel.Range columnRange = sh.Range[
                    sh.Cells[dataStartRow, colIdx],
                    sh.Cells[numRowEnd, colIdx]];
                // The header text is the last non-empty value down the header rows. With header
                // rows 3 to 4 holding "Sales" and "Amount", the text is "Amount"; if row 4 is
                // blank, it stays "Sales".
                for (int r = numRowTableHeadStart; r <= headerLastRow; r++)
                {
                    Excel.Range hc = (Excel.Range)sh.Cells[r, colIdx];
                    if (hc != null && hc.get_Value(Type.Missing) != null && !string.IsNullOrEmpty(hc.get_Value(Type.Missing).ToString()))
                        headerText = hc.get_Value(Type.Missing).ToString().Trim();
                }

                BeautifulTableColumnKind orderedKind;
                // The classifier decides from the header text first; only when it finds no match
                // is the column type inferred from data.
                if (!BeautifulTableColumnHeaderClassifier.TryClassifyByHeader(headerText, cfg, out orderedKind))
                {
                    // --- 2) 表头无命中 -> 样本推断
                    int sampleRowEnd = Math.Min(numRowEnd, dataStartRow + inferRows - 1);
                    Excel.Range sampleRange = sh.Range[
                        sh.Cells[dataStartRow, colIdx],
                        sh.Cells[sampleRowEnd, colIdx]];
                    bool allNumeric = true;
                    bool nonEmpty = false;
                    try
                    {
                        int sampleRowCount = sampleRowEnd - dataStartRow + 1;
                        // Value2 of a single cell is a scalar rather than an array, and
                        // ToZeroBasedMatrix handles both, so a one-row sample is read the same
                        // way.
                        object[,] colValues = ToZeroBasedMatrix(sampleRange.Value2, sampleRowCount, 1);
                        for (int i = 0; i < sampleRowCount; i++)
                        {
                            object v = colValues[i, 0];
                            // The first non-blank value that is not numeric marks the column as
                            // text. A sample with only blank cells is also treated as text.
                            if (v != null && !string.IsNullOrEmpty(v.ToString()))
                            {
                                nonEmpty = true;
                                if (!IsNumericValue(v))
                                {
                                    allNumeric = false;
                                    break;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Only the sample range is released here; columnRange and the header cells
                        // are not released.
                        ReleaseComObject(sampleRange);
                    }

                    orderedKind = !nonEmpty
                        ? BeautifulTableColumnKind.InferredText
                        : (allNumeric ? BeautifulTableColumnKind.InferredNumeric : BeautifulTableColumnKind.InferredText);
                }

                // Ignore, TextLeft and InferredText are left-aligned; SerialCenter and TextCenter
                // are centred. All five use General. Amount, quantity and inferred-numeric columns
                // are right-aligned with numeric formats.
                switch (orderedKind)
                {
                    case BeautifulTableColumnKind.Ignore:
                        ApplyHorizontalAlignmentSafe(columnRange, Excel.XlHAlign.xlHAlignLeft);
                        ApplyNumberFormatSafe(columnRange, "General");
                        continue;
                    case BeautifulTableColumnKind.SerialCenter:
                    case BeautifulTableColumnKind.TextCenter:
                        ApplyHorizontalAlignmentSafe(columnRange, Excel.XlHAlign.xlHAlignCenter);
                        ApplyNumberFormatSafe(columnRange, "General");
                        continue;
                    case BeautifulTableColumnKind.AmountMoney:
                        ApplyAmountColumnRoundFormula(sh, colIdx, dataStartRow, numRowEnd, cfg);
                        ApplyHorizontalAlignmentSafe(columnRange, Excel.XlHAlign.xlHAlignRight);
                        // A blank or whitespace-only AmountNumberFormat falls back to "#,##0.00";
                        // otherwise the trimmed config value is used.
                        ApplyNumberFormatSafe(columnRange, string.IsNullOrWhiteSpace(cfg.AmountNumberFormat) ? "#,##0.00" : cfg.AmountNumberFormat.Trim());
                        continue;
                    case BeautifulTableColumnKind.QuantityNumeric:
                        {
                            // The format joins the thousands part and the decimal part. Thousands
                            // with decimals gives "#,##0.00", and no thousands with 3 fixed places
                            // gives "0.000". The plain "0" case is changed to General, so integer
                            // columns without thousands keep the General format.
                            bool roundThousands = ColumnSampleSuggestsThousands(sh, colIdx, dataStartRow, numRowEnd, cfg);
                            string decPart = BuildQuantityOrInferredDecimalPart(sh, colIdx, dataStartRow, numRowEnd, cfg);
                            string qFmt = (roundThousands ? "#,##0" : "0") + decPart;
                            if (qFmt == "0")
                                qFmt = "General";
                            ApplyHorizontalAlignmentSafe(columnRange, Excel.XlHAlign.xlHAlignRight);
                            ApplyNumberFormatSafe(columnRange, qFmt);
                        }
                        continue;
                    case BeautifulTableColumnKind.TextLeft:
                        ApplyHorizontalAlignmentSafe(columnRange, Excel.XlHAlign.xlHAlignLeft);
                        ApplyNumberFormatSafe(columnRange, "General");
                        continue;
                    case BeautifulTableColumnKind.InferredNumeric:
                        // Inferred numeric columns also get ROUND formulas when this is
                        // configured. Unlike amount columns, their format is inferred from the
                        // samples instead of taken from AmountNumberFormat.
                        if (cfg.AmountUseRoundFormula)
                        {
                            ApplyAmountColumnRoundFormula(sh, colIdx, dataStartRow, numRowEnd, cfg);
                        }
                        {
                            bool roundThousands = ColumnSampleSuggestsThousands(sh, colIdx, dataStartRow, numRowEnd, cfg);
                            string decPart = BuildQuantityOrInferredDecimalPart(sh, colIdx, dataStartRow, numRowEnd, cfg);
                            string iFmt = (roundThousands ? "#,##0" : "0") + decPart;
                            if (iFmt == "0")
                                iFmt = "General";
                            ApplyHorizontalAlignmentSafe(columnRange, Excel.XlHAlign.xlHAlignRight);
                            ApplyNumberFormatSafe(columnRange, iFmt);
                        }
                        continue;
                    case BeautifulTableColumnKind.InferredText:
                        ApplyHorizontalAlignmentSafe(columnRange, Excel.XlHAlign.xlHAlignLeft);
                        ApplyNumberFormatSafe(columnRange, "General");
                        // break here ends the switch just as continue does, because this is the
                        // last step of the loop body.
                        break;
                }
            }
        }

        /// <summary>
        /// 与一键美化等价：表体列格式 + AutoFit（须 AutoFitAfterBeautify）。演示「清除」可分别调用。
        /// </summary>
        public static void ApplyBeautifulTableColumnRulesAndAutoFit(Excel.Worksheet sh, BeautifulTableConfig cfg,
            int selectionFirstRow, int selectionLastRow, bool styleHeaderEnabled,
            int partitionHeaderStartRow, int partitionHeaderEndRow,
            int partitionDataStartRow,
            int colStart, int colEnd)
        {
            // Column formats run first and auto-fit second. The auto-fit step needs only the top
            // row of the header, so partitionHeaderEndRow is not passed to it.
            ApplyBeautifulTableColumnFormatsOnly(sh, cfg, selectionFirstRow, selectionLastRow: selectionLastRow,
                styleHeaderEnabled: styleHeaderEnabled, partitionHeaderStartRow: partitionHeaderStartRow,
                partitionHeaderEndRow: partitionHeaderEndRow, partitionDataStartRow: partitionDataStartRow, colStart: colStart, colEnd: colEnd);
            ApplyBeautifulTableAutoFitOnly(sh, cfg, selectionFirstRow,
                selectionLastRow: selectionLastRow, styleHeaderEnabled: styleHeaderEnabled,
                partitionHeaderStartRow: partitionHeaderStartRow,
                partitionDataStartRow: partitionDataStartRow,
                colStart: colStart, colEnd: colEnd);
        }

        /// <summary>表体列格式(文本/数值·千分位·小数位与金额圆整公式等)。与 AutoFit 在逻辑上可分开调。</summary>
        public static void ApplyBeautifulTableColumnFormatsOnly(Excel.Worksheet sh, BeautifulTableConfig cfg,
            int selectionFirstRow, int selectionLastRow, bool styleHeaderEnabled,
            int partitionHeaderStartRow, int partitionHeaderEndRow,
            int partitionDataStartRow, int colStart, int colEnd)
        {
            try
            {
                // Invalid arguments return silently with nothing logged, and any exception below
                // is logged and not rethrown.
                if (sh == null || cfg == null) return;
                if (colStart <= 0 || colEnd < colStart) return;
                if (selectionLastRow < selectionFirstRow) return;
                int dataEndRow = selectionLastRow;

                int hStart, hEnd;
                // When header styling is off, the data start row itself is treated as a one-row
                // header, so formatting begins on the row below it.
                if (!TryResolveBeautifulTableHeaderRows(styleHeaderEnabled,
                        partitionHeaderStartRow, partitionHeaderEndRow,
                        partitionDataStartRow, out hStart, out hEnd))
                    return;

                // At least one data row must lie below the header. With header rows 3 to 4 and a
                // last selected row of 4, the formatting is skipped and only logged.
                if (hEnd + 1 <= dataEndRow)
                {
                    LogHelper.Info(string.Format("BeautifulTable 列格式推断: 表头行 {0}-{1}, 数据至 {2}, 列 {3}-{4}",
                        hStart, hEnd, dataEndRow, colStart, colEnd));
                    ApplySmartColumnFormats(sh, cfg, hStart, hEnd, dataEndRow, colStart, colEnd);
                }
                else
                    LogHelper.Info("跳过列格式推断：表头下无数据行");
            }
            catch (Exception ex)
            {
                LogHelper.Error("BeautifulTable 列格式失败: " + ex.Message, ex);
            }
        }

        /// <summary>仅行列自适应 AutoFit(独立于列格式, 适合演示分步)。</summary>
        public static void ApplyBeautifulTableAutoFitOnly(Excel.Worksheet sh, BeautifulTableConfig cfg,
            int selectionFirstRow, int selectionLastRow, bool styleHeaderEnabled,
            int partitionHeaderStartRow, int partitionDataStartRow,
            int colStart, int colEnd)
        {
            try
            {
                // Does nothing unless the config asks for auto-fit;
                // ApplyBeautifulTableAutoFitBlock below runs the same logic without this check.
                if (sh == null || cfg == null || !cfg.AutoFitAfterBeautify) return;
                if (colStart <= 0 || colEnd < colStart) return;
                if (selectionLastRow < selectionFirstRow) return;

                int rowEnd = selectionLastRow;
                // Top row of the fit: the header start when header styling is on and that row is
                // positive, otherwise the data start row. If that is still zero or negative, the
                // first selected row is used. With header styling off, a data start of 0 and a
                // selection of rows 2 to 30, rows 2 to 30 are fitted.
                int fitTop = styleHeaderEnabled && partitionHeaderStartRow > 0 ? partitionHeaderStartRow : partitionDataStartRow;
                if (fitTop <= 0) fitTop = selectionFirstRow;
                int fitBottom = rowEnd;
                if (fitBottom >= fitTop)
                {
                    LogHelper.Info(string.Format("BeautifulTable 行列自适应: {0}-{1} 行, {2}-{3} 列",
                        fitTop, fitBottom, colStart, colEnd));
                    AutoFitTableBlock(sh, fitTop, fitBottom, colStart, colEnd);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("BeautifulTable 自适应失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 强制行列自适应：不看 AutoFitAfterBeautify 配置，直接对表头起至选区末行执行 AutoFit。
        /// </summary>
        public static void ApplyBeautifulTableAutoFitBlock(Excel.Worksheet sh,
            int selectionFirstRow, int selectionLastRow, bool styleHeaderEnabled,
            int partitionHeaderStartRow, int partitionDataStartRow,
            int colStart, int colEnd)
        {
            try
            {
                if (sh == null) return;
                if (colStart <= 0 || colEnd < colStart) return;
                if (selectionLastRow < selectionFirstRow) return;

                int rowEnd = selectionLastRow;
                // Same choice of top row as in ApplyBeautifulTableAutoFitOnly, but it runs
                // whatever the AutoFitAfterBeautify setting is and needs no config.
                int fitTop = styleHeaderEnabled && partitionHeaderStartRow > 0 ? partitionHeaderStartRow : partitionDataStartRow;
                if (fitTop <= 0) fitTop = selectionFirstRow;
                int fitBottom = rowEnd;
                if (fitBottom >= fitTop)
                {
                    LogHelper.Info(string.Format("BeautifulTable 行列自适应(强制): {0}-{1} 行, {2}-{3} 列",
                        fitTop, fitBottom, colStart, colEnd));
                    AutoFitTableBlock(sh, fitTop, fitBottom, colStart, colEnd);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("BeautifulTable 自适应(强制)失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Resolves header rows. With header styling on and a positive start, the header is start
        /// to end, or start to start when the end is not positive: (true, 3, 0, 5) gives rows 3 to
        /// 3. Otherwise the data start row is used alone: (false, 3, 4, 5) gives 5 to 5. A data
        /// start of 0 or less gives false.
        /// </summary>
        private static bool TryResolveBeautifulTableHeaderRows(bool styleHeaderEnabled,
            int partitionHeaderStartRow, int partitionHeaderEndRow, int partitionDataStartRow,
            out int hStart, out int hEnd)
        {
            if (styleHeaderEnabled && partitionHeaderStartRow > 0)
            {
                hStart = partitionHeaderStartRow;
                hEnd = partitionHeaderEndRow > 0 ? partitionHeaderEndRow : partitionHeaderStartRow;
                return true;
            }

            if (partitionDataStartRow <= 0)
            {
                hStart = hEnd = 0;
                return false;
            }

            hStart = hEnd = partitionDataStartRow;
            return true;
        }

        /// <summary>
        /// x1 and x2 are the header columns, y1 is the first header row and y2 is set to the new
        /// last header row. Rows are scanned downward while they contain a cell whose merge area
        /// spans more than one row. The scan stops at the first row without one, and that row is
        /// kept as the last header row.
        /// </summary>
        public static bool TableTitleConfirm(Excel.Worksheet sh,
            ref int x1, ref int y1, ref int x2, ref int y2, int maxRow)
        {
            int check2Row = y1;
            // With y1 = 3 and maxRow = 40, rows 3 to 9 can be scanned; when maxRow is below y1,
            // the clamp below still scans y1 alone.
            int scanEnd = Math.Min(check2Row + MaxHeaderScanRows - 1, maxRow);
            if (scanEnd < check2Row)
                scanEnd = check2Row;
            int fin = check2Row;
            for (int row = check2Row; row <= scanEnd; row++)
            {
                fin = row;
                bool hasMerge = false;
                Excel.Range rowRange = null;
                try
                {
                    rowRange = sh.Range[sh.Cells[row, x1], sh.Cells[row, x2]];
                    long rowCellCount = GetRangeCellCount(rowRange, "一键美化表头逐行扫描", MaxBeautifyCells + 1L);
                    for (long cellIndex = 1; cellIndex <= rowCellCount; cellIndex++)
                    {
                        Excel.Range c = null;
                        c = (Excel.Range)rowRange.Cells[cellIndex, Type.Missing];
                        // Row 4 inside a block merged over rows 3 to 4 also counts, because its
                        // merge area has two rows. So rows 3 and 4 both match, row 5 stops the
                        // scan, and the header becomes rows 3 to 5.
                        if ((bool)c.MergeCells && c.MergeArea.Rows.Count > 1)
                        {
                            hasMerge = true;
                            break;
                        }
                    }
                }
                finally
                {
                    // Each row range is released after its scan, including when reading a cell
                    // throws.
                    ReleaseComObject(rowRange);
                }

                if (!hasMerge) break;
            }

            // fin is the last row scanned: the first row with no vertical merge, or the end of the
            // scan window when every row matched.
            y2 = fin;
            // True only when the header grew beyond its first row; when y1 has no vertical merge,
            // y2 equals y1 and the caller keeps its single-row header.
            return fin > check2Row;
        }

        /// <summary>返回选区中第一个非空行。</summary>
        public static Excel.Range FindFirstNonEmptyRow(Excel.Range selRange)
        {
            // Reads all values with one Value2 call and scans them in memory instead of making one
            // COM call per cell. A value counts as blank when it is null or its text is empty
            // after trimming. The result is that row of the selection, counted from 1 within the
            // selection.
            if (!IsSupportedHeaderSearchRange(selRange))
                return null;

            int rowCount = GetRangeDimensionCount(selRange, true, "一键美化首个非空列行数");
            int colCount = GetRangeDimensionCount(selRange, false, "一键美化首个非空列列数");
            object[,] values = ToZeroBasedMatrix(selRange.Value2, rowCount, colCount);
            Excel.Range result = null;
            for (int row = 0; row < rowCount; row++)
            {
                bool empty = true;
                for (int col = 0; col < colCount; col++)
                {
                    object v = values[row, col];
                    if (v != null && !string.IsNullOrEmpty(v.ToString().Trim()))
                    {
                        empty = false;
                        break;
                    }
                }
                if (!empty)
                {
                    result = (Excel.Range)selRange.Rows[row + 1, System.Type.Missing];
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Scans columns left to right with the same blank rule and returns the first column that
        /// holds any non-blank value, or null.
        /// </summary>
        public static Excel.Range FindFirstNonEmptyColumn(Excel.Range selRange)
        {
            if (!IsSupportedHeaderSearchRange(selRange))
                return null;

            int rowCount = GetRangeDimensionCount(selRange, true, "一键美化末个非空列行数");
            int colCount = GetRangeDimensionCount(selRange, false, "一键美化末个非空列列数");
            object[,] values = ToZeroBasedMatrix(selRange.Value2, rowCount, colCount);
            Excel.Range result = null;
            for (int col = 0; col < colCount; col++)
            {
                bool empty = true;
                for (int row = 0; row < rowCount; row++)
                {
                    object v = values[row, col];
                    if (v != null && !string.IsNullOrEmpty(v.ToString().Trim()))
                    {
                        empty = false;
                        break;
                    }
                }
                if (!empty)
                {
                    result = (Excel.Range)selRange.Columns[col + 1, System.Type.Missing];
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Scans columns right to left, so the rightmost column holding a non-blank value is
        /// returned; null when every column is blank or the range fails the checks.
        /// </summary>
        public static Excel.Range FindLastNonEmptyColumn(Excel.Range selRange)
        {
            if (!IsSupportedHeaderSearchRange(selRange))
                return null;

            int rowCount = GetRangeDimensionCount(selRange, true, "一键美化末个非空行行数");
            int colCount = GetRangeDimensionCount(selRange, false, "一键美化末个非空行列数");
            object[,] values = ToZeroBasedMatrix(selRange.Value2, rowCount, colCount);
            Excel.Range result = null;
            for (int col = colCount - 1; col >= 0; col--)
            {
                bool empty = true;
                for (int row = 0; row < rowCount; row++)
                {
                    object v = values[row, col];
                    if (v != null && !string.IsNullOrEmpty(v.ToString().Trim()))
                    {
                        empty = false;
                        break;
                    }
                }
                if (!empty)
                {
                    result = (Excel.Range)selRange.Columns[col + 1, System.Type.Missing];
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Copies Value2 into a zero-based array of the requested size. Value2 of a multi-cell
        /// range is an array that may not start at 0; here source[1,1] lands in copied[0,0]. A
        /// scalar from a single cell goes into [0,0]. When the array is smaller than requested, the
        /// missing cells stay null and the mismatch is logged.
        /// </summary>
        private static object[,] ToZeroBasedMatrix(object value, int rows, int columns)
        {
            object[,] copied = new object[rows, columns];
            object[,] source = value as object[,];
            if (source == null)
            {
                if (rows > 0 && columns > 0)
                    copied[0, 0] = value;
                return copied;
            }

            int sourceLowerRow = source.GetLowerBound(0);
            int sourceLowerCol = source.GetLowerBound(1);
            int sourceRows = source.GetLength(0);
            int sourceCols = source.GetLength(1);
            int copyRows = Math.Min(rows, sourceRows);
            int copyCols = Math.Min(columns, sourceCols);
            if (copyRows != rows || copyCols != columns)
            {
                LogHelper.Info($"一键美化表头扫描 Value2 尺寸与选区不一致，选区={rows}x{columns}，数组={sourceRows}x{sourceCols}，按可用数组范围读取。");
            }

            for (int row = 0; row < copyRows; row++)
                for (int col = 0; col < copyCols; col++)
                    copied[row, col] = source[sourceLowerRow + row, sourceLowerCol + col];

            return copied;
        }

        /// <summary>
        /// Header scans accept only a single-area range within the cell cap. A null range, several
        /// areas, an oversized range or an exception while checking all give false.
        /// </summary>
        private static bool IsSupportedHeaderSearchRange(Excel.Range range)
        {
            if (range == null)
            {
                return false;
            }
            Excel.Areas areas = null;
            try
            {
                areas = range.Areas;
                if (areas == null || areas.Count != 1)
                {
                    return false;
                }
                if (GetRangeCellCount(range, "一键美化表头扫描区域", MaxBeautifyCells + 1L) > MaxBeautifyCells)
                {
                    LogHelper.Info($"一键美化表头扫描区域过大，已跳过。当前上限为 {MaxBeautifyCells} 个单元格。");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("一键美化表头扫描区域校验失败，已跳过: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A null range counts as 0 cells. If counting throws, the fallback value is returned, and
        /// the callers here pass one more than the cap.
        /// </summary>
        private static long GetRangeCellCount(Excel.Range range, string rangeName, long fallback)
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("IniOneStepExcelTableBeautify.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return fallback;
            }
        }

        private static int GetRangeDimensionCount(Excel.Range range, bool rows, string rangeName)
        {
            long n = ExcelRangeMetrics.GetDimensionCount(rows ? (range != null ? range.Rows : null) : (range != null ? range.Columns : null),
                rows ? "行数" : "列数", 0L);
            // Counts larger than int.MaxValue are clamped so the narrowing cast cannot wrap to a
            // negative value.
            return n > int.MaxValue ? int.MaxValue : (int)n;
        }

        private static bool IsNumericValue(object value)
        {
            double number;
            return TryGetNumericValue(value, out number);
        }

        /// <summary>
        /// Only boxed numeric types count. Strings, including numeric-looking text such as "123",
        /// and booleans are rejected, as are NaN and infinity. Value2 returns dates as doubles, so
        /// date cells count as numeric.
        /// </summary>
        private static bool TryGetNumericValue(object value, out double number)
        {
            number = 0;
            if (value == null || value is string || value is bool)
                return false;
            try
            {
                TypeCode tc = Type.GetTypeCode(value.GetType());
                if (tc == TypeCode.Byte || tc == TypeCode.SByte || tc == TypeCode.Int16 || tc == TypeCode.UInt16
                    || tc == TypeCode.Int32 || tc == TypeCode.UInt32 || tc == TypeCode.Int64 || tc == TypeCode.UInt64
                    || tc == TypeCode.Single || tc == TypeCode.Double || tc == TypeCode.Decimal)
                {
                    number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    return !double.IsNaN(number) && !double.IsInfinity(number);
                }
                return false;
            }
            catch
            {
                number = 0;
                return false;
            }
        }

        /// <summary>
        /// Null and non-COM objects are ignored, and any release error is swallowed, so cleanup
        /// never throws.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            try
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                    Marshal.ReleaseComObject(comObject);
            }
            catch { }
        }

        /// <summary>
        /// Colours are stored as integers and assigned directly to Excel Color properties; Style is
        /// a string compared against "9" to "20" to decide on striping.
        /// </summary>
        private struct BeautifyPalette
        {
            public string Style;
            public int TableTitleInteriorColor;
            public int TableTitleBordersColor;
            public int TableTitleFontColor;
            public int RangeInteriorColor;
            public int RangeBordersColor;
            public int RangeFontColor;
            public int RangeInteriorFirstColumnColor;
            public int RangeInteriorEvenColumnColor;
            public int RangeInteriorEvenRowColor;
        }
    }
}
