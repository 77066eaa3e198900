/*
 * Sets the paragraph alignment of each column's data cells in a Word table from a column kind, and
 * can then widen the columns. The kind comes from the column's header text, matched by
 * BeautifulTableColumnHeaderClassifier against the config. When the header gives no match, it
 * comes from a sample of data rows: an all-numeric sample gives NumbersGeneric and anything else
 * gives DataTextFallback. Apply and ApplyWithStyleConfig settle the table, header partition and
 * config, then call one core routine. That routine reads every cell text once into a (row, column)
 * cache and keeps the matching Cell COM objects in a map, which it releases in a finally block.
 */
using Miravik.Common;
using Miravik.Word.Common;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Miravik.Word.Component
{
    /// <summary>
    /// 按<b>表头标题命中</b>与<b>数据行样本推断</b>对**列级**应用列内段落对齐（Word）。
    /// 表头文本解析、样式配置等服务自 Miravik.Common <see cref="BeautifulTableColumnHeaderClassifier"/>。
    /// </summary>
    public static class WordTableBeautifyAdaptColumnRulesOnly
    {
        /// <summary>
        /// 未传入表格时取当前选区所在表格；未传入表头分区或配置时自动检测或读取。
        /// </summary>
        public static void Apply(
            Table table = null,
            bool headerEnabledFromStyle = true,
            WordTableBeautifyHeaderPartition partition = null,
            BeautifulTableConfig config = null)
        {
            // releaseTable is true only when the table is fetched here from the selection; a table
            // passed in by the caller is left for the caller to release.
            bool releaseTable = table == null;
            table = table ?? TryGetActiveSelectionTable();
            if (table == null)
            {
                return;
            }

            try
            {
                // A partition is detected only when none is given, and the flatten step then
                // adjusts it for the style's header flag; a partition passed in is used exactly as
                // it is.
                if (partition == null)
                {
                    partition = WordTableBeautifyHeaderDetector.DetectStructural(table, headerEnabledFromStyle);
                    WordTableBeautifyHeaderDetector.ApplyStyleHeaderDisabledFlatten(partition, headerEnabledFromStyle);
                }

                if (config == null)
                {
                    // The config getter is a delegate that may be unset; both a null delegate and
                    // a null result fall back to the default config.
                    config = IniOneStepExcelTableBeautify.GetBeautifulTableConfig != null
                        ? IniOneStepExcelTableBeautify.GetBeautifulTableConfig()
                        : null;
                    if (config == null)
                    {
                        config = BeautifulTableConfig.CreateDefault();
                    }
                }

                ApplyBeautifulTableColumnAdaptCore(table, headerEnabledFromStyle, partition, config);
            }
            finally
            {
                if (releaseTable)
                {
                    try
                    {
                        // This sits in finally so the selection table's COM reference is dropped
                        // even if detection or the core step throws; errors from the release
                        // itself are swallowed.
                        Marshal.ReleaseComObject(table);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// 按样式 JSON 中的 headerEnabled 决定是否使用表头行，再应用列自适应。
        /// </summary>
        public static void ApplyWithStyleConfig(Table table, JToken styleConfig, WordTableBeautifyHeaderPartition partition)
        {
            // All three arguments are required here: unlike Apply, nothing is detected or taken
            // from the selection, and any null argument makes the call do nothing.
            if (table == null || styleConfig == null || partition == null)
            {
                return;
            }

            bool styleHeader = ReadStyleHeaderEnabled(styleConfig);
            BeautifulTableConfig cfg = IniOneStepExcelTableBeautify.GetBeautifulTableConfig != null
                ? IniOneStepExcelTableBeautify.GetBeautifulTableConfig()
                : null;
            if (cfg == null)
            {
                cfg = BeautifulTableConfig.CreateDefault();
            }

            ApplyBeautifulTableColumnAdaptCore(table, styleHeader, partition, cfg);
        }

        /// <summary>
        /// Reads headerEnabled as either an integer, where nonzero means true (1 gives true, 0
        /// gives false), or a value convertible to bool; a missing key or a failed conversion gives
        /// false.
        /// </summary>
        private static bool ReadStyleHeaderEnabled(JToken styleConfig)
        {
            try
            {
                JToken tok = styleConfig["headerEnabled"];
                if (tok == null)
                {
                    return false;
                }

                if (tok.Type == JTokenType.Integer)
                {
                    return tok.ToObject<int>() != 0;
                }

                return tok.ToObject<bool>();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the table that holds the current Word selection, or null when there is no
        /// application or selection, or when any interop call throws.
        /// </summary>
        private static Table TryGetActiveSelectionTable()
        {
            try
            {
                Microsoft.Office.Interop.Word.Selection wdSel = (WordStaHandler.Instance.GetApplication() as Microsoft.Office.Interop.Word._Application)
                    ?.Selection;
                if (wdSel == null)
                {
                    return null;
                }

                return WordHelper.GetCurrentTable(wdSel);
            }
            catch
            {
                return null;
            }
        }

        private static void ApplyBeautifulTableColumnAdaptCore(
            Table table,
            bool headerEnabledFromStyle,
            WordTableBeautifyHeaderPartition hi,
            BeautifulTableConfig cfg)
        {
            // The catch-all around the whole body logs a failure instead of passing it to the
            // caller, so a partial result may remain in the document.
            try
            {
                if (table == null || hi == null || cfg == null)
                {
                    return;
                }

                // Column indexes are 1-based; a start of zero or less, or an end before the start,
                // means there is nothing to process.
                if (hi.StartColumn <= 0 || hi.EndColumn < hi.StartColumn)
                {
                    return;
                }

                int hStart;
                int hEnd;
                // With the header on and present, the partition's header rows are used; otherwise
                // the single row at DataStartRow acts as the header. Example: DataStartRow 2,
                // DataEndRow 10, header off gives hStart = hEnd = 2, so data rows are 3..10.
                if (headerEnabledFromStyle && hi.HasHeader)
                {
                    hStart = hi.HeaderStartRow;
                    hEnd = hi.HeaderEndRow;
                }
                else
                {
                    hStart = hEnd = hi.DataStartRow;
                }

                int dataStartRow = hEnd + 1;
                int dataEndRow = hi.DataEndRow;
                // When the header rows reach the last data row, nothing is left to align or
                // sample, so the column pass and the auto-fit both stop here.
                if (dataStartRow > dataEndRow)
                {
                    LogHelper.Info("Word BeautifulTable：表头下无数据行，跳过列自适应");
                    return;
                }

                // The number of sampled rows for inference defaults to 10 when the config holds
                // zero or a negative value.
                int inferRows = cfg.InferColumnSampleRows > 0 ? cfg.InferColumnSampleRows : 10;
                NumberFormatInfo nfi = WordCreateCommaDecimalNumberFormatInfo();
                // Both the text cache and the cell map cover every row of the table but only the
                // partition's columns; they are keyed by Word's own RowIndex and ColumnIndex.
                Dictionary<ValueTuple<int, int>, string> textCache =
                    WordBuildCellTextCache(table, 1, table.Rows.Count, hi.StartColumn, hi.EndColumn);
                Dictionary<ValueTuple<int, int>, Cell> cellMap =
                    WordBuildActualCellMap(table, 1, table.Rows.Count, hi.StartColumn, hi.EndColumn);
                try
                {
                    BeautifulTableColumnKind kind = default(BeautifulTableColumnKind);
                    for (int col = hi.StartColumn; col <= hi.EndColumn; col++)
                    {
                        string hText = BuildWordHeaderTextForColumn(table, hStart, hEnd, col, textCache);
                        // A header match wins; inference from data runs only when the classifier
                        // finds no kind in the header text.
                        if (!BeautifulTableColumnHeaderClassifier.TryClassifyByHeader(hText, cfg, out kind))
                        {
                            kind = WordInferColumnKindFromSample(
                                table, col, dataStartRow, dataEndRow, inferRows, cfg, textCache);
                        }

                        ApplyWordBeautifulTableColumnKind(
                            table, col, dataStartRow, dataEndRow, kind, cfg, nfi, textCache, cellMap);
                    }

                    // Widening runs after all columns are aligned and uses the same text cache, so
                    // it does not read from Word again.
                    if (cfg.AutoFitAfterBeautify)
                    {
                        TryAutoFitWordTableColumnsRough(table, hi, headerEnabledFromStyle, textCache);
                    }
                }
                finally
                {
                    // The map holds live Cell references, so it is released in finally whether or
                    // not the column loop throws.
                    WordTableBeautifyAdaptHelper.WordReleaseCellMap(cellMap);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("Word BeautifulTable 列自适应失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Copies the invariant number format with comma grouping and a period as the decimal mark;
        /// for example 1234.5 with "#,##0.00" gives "1,234.50".
        /// </summary>
        private static NumberFormatInfo WordCreateCommaDecimalNumberFormatInfo()
        {
            NumberFormatInfo nfi = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            nfi.NumberGroupSeparator = ",";
            nfi.NumberDecimalSeparator = ".";
            return nfi;
        }

        /// <summary>
        /// Enumerates every cell of the table range in order and keys each one by the cell's own
        /// RowIndex and ColumnIndex, so a coordinate that has no cell of its own gets no entry.
        /// </summary>
        private static Dictionary<ValueTuple<int, int>, string> WordBuildCellTextCache(
            Table table,
            int r0,
            int r1,
            int c0,
            int c1)
        {
            // Capacity is the size of the row-by-column rectangle, at least 1 so that an empty or
            // reversed range still gives a valid value; r0=1, r1=5, c0=2, c1=4 gives 15.
            var cache = new Dictionary<ValueTuple<int, int>, string>(
                Math.Max(1, (r1 - r0 + 1) * (c1 - c0 + 1)));
            if (table == null)
            {
                return cache;
            }

            Range tableRange = null;
            Cells cells = null;
            try
            {
                tableRange = table.Range;
                cells = tableRange.Cells;
                int count = cells.Count;
                // Word collections are 1-based, so the loop runs from 1 through Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    Cell cell = null;
                    Range cellRange = null;
                    try
                    {
                        cell = cells[i];
                        int rowIndex = cell.RowIndex;
                        int columnIndex = cell.ColumnIndex;
                        if (rowIndex < r0 || rowIndex > r1 || columnIndex < c0 || columnIndex > c1)
                        {
                            continue;
                        }

                        cellRange = cell.Range;
                        string raw = cellRange.Text ?? string.Empty;
                        // Stored text has trailing CR, LF and U+0007 characters stripped and is
                        // then trimmed of whitespace; a later cell that reports the same
                        // coordinates overwrites the earlier entry.
                        cache[new ValueTuple<int, int>(rowIndex, columnIndex)] =
                            raw.TrimEnd('\r', '\n', '\u0007', '\u0007').Trim();
                    }
                    catch (Exception ex)
                    {
                        // A failing cell is logged and skipped, leaving no entry; readers of the
                        // cache treat a missing entry as empty text.
                        LogHelper.Warn("读取表格列规则文本缓存失败，已跳过单元格: " + ex.Message);
                    }
                    finally
                    {
                        // The cell and its range are released on every iteration, including after
                        // continue, so no per-cell reference is kept past the loop.
                        try
                        {
                            if (cellRange != null)
                            {
                                Marshal.ReleaseComObject(cellRange);
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (cell != null)
                            {
                                Marshal.ReleaseComObject(cell);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    if (cells != null)
                    {
                        Marshal.ReleaseComObject(cells);
                    }
                }
                catch
                {
                }

                try
                {
                    if (tableRange != null)
                    {
                        Marshal.ReleaseComObject(tableRange);
                    }
                }
                catch
                {
                }
            }

            return cache;
        }

        /// <summary>
        /// Walks the cells the same way as the text cache, but keeps the Cell objects themselves;
        /// ownership passes to the caller, which frees them through WordReleaseCellMap.
        /// </summary>
        private static Dictionary<ValueTuple<int, int>, Cell> WordBuildActualCellMap(
            Table table,
            int r0,
            int r1,
            int c0,
            int c1)
        {
            var cellMap = new Dictionary<ValueTuple<int, int>, Cell>();
            if (table == null)
            {
                return cellMap;
            }

            Range tableRange = null;
            Cells cells = null;
            try
            {
                tableRange = table.Range;
                cells = tableRange.Cells;
                int count = cells.Count;
                for (int i = 1; i <= count; i++)
                {
                    Cell cell = null;
                    // retain marks a cell as now owned by the map; every other cell, whether out
                    // of range or failing, is released in finally.
                    bool retain = false;
                    try
                    {
                        cell = cells[i];
                        int rowIndex = cell.RowIndex;
                        int columnIndex = cell.ColumnIndex;
                        if (rowIndex < r0 || rowIndex > r1 || columnIndex < c0 || columnIndex > c1)
                        {
                            continue;
                        }

                        cellMap[new ValueTuple<int, int>(rowIndex, columnIndex)] = cell;
                        retain = true;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn("读取表格列规则单元格坐标失败，已跳过单元格: " + ex.Message);
                    }
                    finally
                    {
                        if (!retain)
                        {
                            try { Marshal.ReleaseComObject(cell); }
                            catch { }
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    if (cells != null)
                    {
                        Marshal.ReleaseComObject(cells);
                    }
                }
                catch
                {
                }

                try
                {
                    if (tableRange != null)
                    {
                        Marshal.ReleaseComObject(tableRange);
                    }
                }
                catch
                {
                }
            }

            return cellMap;
        }

        /// <summary>
        /// Joins the non-blank texts of the header rows in one column with single spaces, top to
        /// bottom; rows "Amount" and "(USD)" give "Amount (USD)", and all-blank rows give an empty
        /// string.
        /// </summary>
        private static string BuildWordHeaderTextForColumn(
            Table table,
            int hStart,
            int hEnd,
            int col,
            Dictionary<ValueTuple<int, int>, string> cache = null)
        {
            var parts = new List<string>();
            for (int r = hStart; r <= hEnd; r++)
            {
                string s = TryGetWordCellPlainText(table, r, col, cache);
                if (!string.IsNullOrWhiteSpace(s))
                {
                    parts.Add(s.Trim());
                }
            }

            return parts.Count == 0 ? string.Empty : string.Join(" ", parts);
        }

        private static string TryGetWordCellPlainText(
            Table table,
            int row,
            int col,
            Dictionary<ValueTuple<int, int>, string> cache = null)
        {
            // With a cache, a coordinate missing from it reads as empty without calling Word;
            // without a cache, the text is read straight from the table through the helper.
            if (cache != null)
            {
                string cached;
                return cache.TryGetValue(new ValueTuple<int, int>(row, col), out cached)
                    ? cached ?? string.Empty
                    : string.Empty;
            }

            return WordTableBeautifyAdaptHelper.WordReadCellTextQuick(table, row, col, null);
        }

        private static BeautifulTableColumnKind WordInferColumnKindFromSample(
            Table table,
            int col,
            int dataStartRow,
            int dataEndRow,
            int inferRows,
            BeautifulTableConfig cfg,
            Dictionary<ValueTuple<int, int>, string> cache = null)
        {
            // Only the first inferRows data rows are sampled; with inferRows 10 and data rows
            // 3..50, rows 3..12 are read, and a shorter table stops at dataEndRow.
            int end = Math.Min(dataEndRow, dataStartRow + inferRows - 1);
            bool anyText = false;
            bool allParse = true;
            for (int r = dataStartRow; r <= end; r++)
            {
                string s = TryGetWordCellPlainText(table, r, col, cache);
                if (string.IsNullOrWhiteSpace(s))
                {
                    continue;
                }

                anyText = true;
                double dummy;
                if (!WordTableBeautifyAdaptHelper.WordTryParseLooseNumber(s, out dummy))
                {
                    allParse = false;
                    // The first non-blank value that does not parse settles the column as text, so
                    // the remaining rows are not read.
                    break;
                }
            }

            // A sample with no non-blank cells also falls back to text; NumbersGeneric needs at
            // least one value, and every non-blank value in the sample must parse.
            if (!anyText)
            {
                return BeautifulTableColumnKind.DataTextFallback;
            }

            if (!allParse)
            {
                return BeautifulTableColumnKind.DataTextFallback;
            }

            return BeautifulTableColumnKind.NumbersGeneric;
        }

        /// <summary>
        /// Counts parsable numbers in up to SampleMaxRows rows (default 200) and how many of them
        /// have an absolute value of at least ThousandsMinAbs (default 1000). The result is true
        /// when at least minPg numbers parsed and either one of them is large or the count reaches
        /// minTh. With defaults, 5, 12 and 1500 give true; 5 and 12 give false.
        /// </summary>
        private static bool WordColumnSampleSuggestsThousands(
            Table table,
            int col,
            int dataStartRow,
            int dataEndRow,
            BeautifulTableConfig cfg,
            Dictionary<ValueTuple<int, int>, string> cache = null)
        {
            int parsed = 0;
            int largeAbs = 0;
            int maxRows = cfg != null && cfg.SampleMaxRows > 0 ? cfg.SampleMaxRows : 200;
            double th = cfg != null && cfg.ThousandsMinAbs > 0 ? cfg.ThousandsMinAbs : 1000d;
            int minPg = cfg != null && cfg.ThousandsMinNumericCount > 0 ? cfg.ThousandsMinNumericCount : 2;
            int minTh = cfg != null && cfg.ThousandsOrNumericCountThreshold > 0 ? cfg.ThousandsOrNumericCountThreshold : 6;
            int end = Math.Min(dataEndRow, dataStartRow + maxRows - 1);
            for (int r = dataStartRow; r <= end; r++)
            {
                string s = TryGetWordCellPlainText(table, r, col, cache);
                double v;
                if (string.IsNullOrWhiteSpace(s))
                {
                    continue;
                }

                if (!WordTableBeautifyAdaptHelper.WordTryParseLooseNumber(s, out v))
                {
                    continue;
                }

                parsed++;
                if (Math.Abs(v) >= th)
                {
                    largeAbs++;
                }
            }

            return parsed >= minPg && (largeAbs >= 1 || parsed >= minTh);
        }

        /// <summary>
        /// Returns true at the first parsable value with a fractional part above 1e-9, such as 3.5;
        /// values such as 4 or 4.0 do not count, and blank or unparsable cells are skipped.
        /// </summary>
        private static bool WordColumnSampleHasDecimals(
            Table table,
            int col,
            int dataStartRow,
            int dataEndRow,
            BeautifulTableConfig cfg,
            Dictionary<ValueTuple<int, int>, string> cache = null)
        {
            int maxRows = cfg != null && cfg.SampleMaxRows > 0 ? cfg.SampleMaxRows : 200;
            int end = Math.Min(dataEndRow, dataStartRow + maxRows - 1);
            for (int r = dataStartRow; r <= end; r++)
            {
                string s = TryGetWordCellPlainText(table, r, col, cache);
                double v;
                if (string.IsNullOrWhiteSpace(s))
                {
                    continue;
                }

                if (WordTableBeautifyAdaptHelper.WordTryParseLooseNumber(s, out v) && Math.Abs(v - Math.Round(v, 0)) > 1e-9)
                {
                    return true;
                }
            }

            return false;
        }

        private static string WordBuildQuantityOrInferredDecimalPart(
            Table table,
            int col,
            int dataStartRow,
            int dataEndRow,
            BeautifulTableConfig cfg,
            Dictionary<ValueTuple<int, int>, string> cache = null)
        {
            // A fixed decimal count in the config wins and is clamped to 0..15: 3 gives ".000", 0
            // or a negative value gives an empty string, and 20 gives fifteen zeros.
            if (cfg != null && cfg.NumericFixedDecimalPlaces.HasValue)
            {
                int f = Math.Max(0, Math.Min(15, cfg.NumericFixedDecimalPlaces.Value));
                if (f <= 0)
                {
                    return string.Empty;
                }

                string fix = "";
                for (int k = 0; k < f; k++)
                {
                    fix += "0";
                }

                return "." + fix;
            }

            // Without a fixed count, the suffix is ".00" when any sampled value has a fraction,
            // and empty otherwise.
            if (!WordColumnSampleHasDecimals(table, col, dataStartRow, dataEndRow, cfg, cache))
            {
                return string.Empty;
            }

            return ".00";
        }

        /// <summary>
        /// Walks the whole table's cells and changes only those in the given column and row span.
        /// It sets the alignment and zeroes the left, first-line and right indents, so no indent
        /// shifts the text away from the chosen edge. A cell whose update throws is left unchanged.
        /// </summary>
        private static void WordSetColumnDataParagraphAlignment(
            Table table,
            int col,
            int rowStart,
            int rowEnd,
            WdParagraphAlignment align)
        {
            if (table == null)
            {
                return;
            }

            Range tableRange = null;
            Cells cells = null;
            try
            {
                tableRange = table.Range;
                cells = tableRange.Cells;
                int n = cells.Count;
                for (int i = 1; i <= n; i++)
                {
                    Cell cell = null;
                    Range cellRange = null;
                    ParagraphFormat pf = null;
                    try
                    {
                        cell = cells[i];
                        if (cell.ColumnIndex != col || cell.RowIndex < rowStart || cell.RowIndex > rowEnd)
                        {
                            continue;
                        }

                        cellRange = cell.Range;
                        pf = cellRange.ParagraphFormat;
                        Microsoft.Office.Interop.Word._ParagraphFormat wdPf =
                            (Microsoft.Office.Interop.Word._ParagraphFormat)pf;
                        wdPf.Alignment = align;
                        wdPf.LeftIndent = 0f;
                        wdPf.FirstLineIndent = 0f;
                        wdPf.RightIndent = 0f;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        try
                        {
                            if (pf != null)
                            {
                                Marshal.ReleaseComObject(pf);
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (cellRange != null)
                            {
                                Marshal.ReleaseComObject(cellRange);
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (cell != null)
                            {
                                Marshal.ReleaseComObject(cell);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    if (cells != null)
                    {
                        Marshal.ReleaseComObject(cells);
                    }
                }
                catch
                {
                }

                try
                {
                    if (tableRange != null)
                    {
                        Marshal.ReleaseComObject(tableRange);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes only to cells present in the map; a missing coordinate or a failed replacement
        /// returns false instead of throwing. The cell stays owned by the map and is not released
        /// here.
        /// </summary>
        private static bool WordTrySetCellPlainText(
            int row,
            int col,
            string text,
            Dictionary<ValueTuple<int, int>, Cell> cellMap)
        {
            Cell cell;
            if (cellMap == null || !cellMap.TryGetValue(new ValueTuple<int, int>(row, col), out cell))
            {
                return false;
            }

            try
            {
                if (!WordHelper.TryReplaceCellText(cell, text ?? string.Empty))
                {
                    // A false result from the replace call is turned into an exception so it is
                    // logged through the same catch as any other failure.
                    throw new InvalidOperationException("无法获取完整的单元格正文范围。");
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info(string.Format(
                    "Word 单元格文本写入跳过 R{0}C{1}: {2}",
                    row,
                    col,
                    ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Maps an Excel format string to a .NET pattern by substring tests, checked in this order.
        /// Blank or General gives an invariant ToString. "#,##" with "0.00" gives two decimals with
        /// grouping; "#,##" with no period gives a grouped integer. A leading "0" with ".00" gives
        /// two decimals; a leading "0" with no period gives an integer. Anything else gives grouped
        /// two decimals. "#,##0.000" matches the first rule, so 1234.5 gives "1,234.50".
        /// </summary>
        private static string FormatWordNumberBySimpleExcelPatterns(double v, string excelFmt, NumberFormatInfo nfi)
        {
            if (string.IsNullOrWhiteSpace(excelFmt) || excelFmt.Trim().Equals("General", StringComparison.OrdinalIgnoreCase))
            {
                return v.ToString(CultureInfo.InvariantCulture);
            }

            string f = excelFmt.Trim();
            if (f.Contains("#,##") && f.Contains("0.00"))
            {
                return v.ToString("#,##0.00", nfi);
            }

            if (f.Contains("#,##") && f.IndexOf('.') < 0)
            {
                return v.ToString("#,##0", nfi);
            }

            if (f.StartsWith("0", StringComparison.Ordinal) && f.Contains(".00"))
            {
                return v.ToString("0.00", nfi);
            }

            if (f.StartsWith("0", StringComparison.Ordinal) && f.IndexOf('.') < 0)
            {
                return v.ToString("0", nfi);
            }

            return v.ToString("#,##0.00", nfi);
        }

        /// <summary>
        /// Combines a decimal suffix from WordBuildQuantityOrInferredDecimalPart with a grouping
        /// flag. An empty suffix without grouping gives an invariant ToString, so 1234.5 stays
        /// "1234.5". A suffix of ".000" with grouping uses "#,##0.000", giving "1,234.500".
        /// </summary>
        private static string FormatWordQuantityOrInferredNumber(double v, bool useThousands, string decPart, NumberFormatInfo nfi)
        {
            if (string.IsNullOrEmpty(decPart) && !useThousands)
            {
                return v.ToString(CultureInfo.InvariantCulture);
            }

            if (decPart == ".00")
            {
                if (useThousands)
                {
                    return v.ToString("#,##0.00", nfi);
                }

                return v.ToString("0.00", nfi);
            }

            if (!string.IsNullOrEmpty(decPart) && decPart.StartsWith(".", StringComparison.Ordinal))
            {
                // nd is the number of zeros after the period: ".0000" gives 4.
                int nd = Math.Max(0, decPart.Length - 1);
                string f2 = "#,##0." + new string('0', nd);
                string f1 = "0." + new string('0', nd);
                return useThousands ? v.ToString(f2, nfi) : v.ToString(f1, nfi);
            }

            // This branch is reached with an empty suffix and grouping on, giving an integer with
            // grouping; 1234.5 gives "1,235".
            return useThousands ? v.ToString("#,##0", nfi) : v.ToString("0", nfi);
        }

        private static void ApplyWordBeautifulTableColumnKind(
            Table table,
            int col,
            int dataStartRow,
            int dataEndRow,
            BeautifulTableColumnKind kind,
            BeautifulTableConfig cfg,
            NumberFormatInfo nfi,
            Dictionary<ValueTuple<int, int>, string> cache = null,
            Dictionary<ValueTuple<int, int>, Cell> cellMap = null)
        {
            // Only data rows are changed, never the header rows. Dates are centred, the three
            // numeric kinds are right-aligned, and Unknown, Text, DataTextFallback and any other
            // value are left-aligned.
            switch (kind)
            {
                case BeautifulTableColumnKind.Unknown:
                    WordSetColumnDataParagraphAlignment(table, col, dataStartRow, dataEndRow, WdParagraphAlignment.wdAlignParagraphLeft);
                    break;

                case BeautifulTableColumnKind.DateYmd:
                case BeautifulTableColumnKind.DateSlash:
                    WordSetColumnDataParagraphAlignment(table, col, dataStartRow, dataEndRow, WdParagraphAlignment.wdAlignParagraphCenter);
                    break;

                case BeautifulTableColumnKind.Text:
                    WordSetColumnDataParagraphAlignment(table, col, dataStartRow, dataEndRow, WdParagraphAlignment.wdAlignParagraphLeft);
                    break;

                case BeautifulTableColumnKind.NumbersWithThousands:
                case BeautifulTableColumnKind.QuantityOrInteger:
                case BeautifulTableColumnKind.NumbersGeneric:
                    WordSetColumnDataParagraphAlignment(table, col, dataStartRow, dataEndRow, WdParagraphAlignment.wdAlignParagraphRight);
                    break;

                case BeautifulTableColumnKind.DataTextFallback:
                default:
                {
                    WordSetColumnDataParagraphAlignment(table, col, dataStartRow, dataEndRow, WdParagraphAlignment.wdAlignParagraphLeft);
                    break;
                }
            }
        }

        /// <summary>
        /// 附加步：按单元格文本长度<b>粗略</b>加宽表格列（只加宽不收窄）。
        /// </summary>
        private static void TryAutoFitWordTableColumnsRough(
            Table table,
            WordTableBeautifyHeaderPartition hi,
            bool headerEnabled,
            Dictionary<ValueTuple<int, int>, string> cache = null)
        {
            // Columns are only ever widened, never narrowed, and a failure in any step is logged
            // at info level instead of thrown.
            try
            {
                if (table == null || hi == null)
                {
                    return;
                }

                // When the header is off, measuring starts at DataStartRow, so the row the core
                // step treats as the header is still counted for width.
                int ts = headerEnabled && hi.HasHeader
                    ? hi.HeaderStartRow
                    : hi.DataStartRow;
                int te = hi.DataEndRow;
                if (te < ts)
                {
                    return;
                }

                for (int col = hi.StartColumn; col <= hi.EndColumn; col++)
                {
                    int maxLen = 0;
                    for (int r = ts; r <= te; r++)
                    {
                        // Length is counted in characters of the cached, trimmed text; empty cells
                        // add nothing to the maximum.
                        string s = TryGetWordCellPlainText(table, r, col, cache);
                        if (string.IsNullOrEmpty(s))
                        {
                            continue;
                        }

                        if (s.Length > maxLen)
                        {
                            maxLen = s.Length;
                        }
                    }

                    try
                    {
                        Column wCol = table.Columns[col];
                        float cur = wCol.Width;
                        // The estimate is 14pt plus 5.6pt per character of the longest text,
                        // capped at 480pt and never below the current width; 20 characters give
                        // 126pt, and 100 characters give 574pt, capped to 480pt.
                        float want = Math.Max(cur, Math.Min(480f, 14f + maxLen * 5.6f));
                        // The width is written only when it grows by more than half a point, so
                        // tiny changes leave the column as it is.
                        if (want > cur + 0.5f)
                        {
                            // The preferred width type is set to points first so the new value is
                            // read as points.
                            wCol.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPoints;
                            wCol.PreferredWidth = want;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("Word 表格列宽粗略自适应跳过: " + ex.Message);
            }
        }
    }
}
