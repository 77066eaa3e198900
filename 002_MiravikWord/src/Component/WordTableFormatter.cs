/*
 * Formats every table in a Word document from a template configuration, taking the tables one at a
 * time and collecting counts in a WordTableFormatResult. For each table it sets borders, layout,
 * row height and font, detects a block of header rows, applies the optional beautify style, and
 * then runs a protective pass. That pass sets vertical centering, clears indents, marks header
 * rows to repeat with bold, centered text and header colors, and draws a full outer frame. Header
 * detection builds a map from (row, column) to live Cell objects, reads cell text through it, and
 * releases every mapped Cell when it finishes. Each COM object fetched along the way is released
 * in a finally block, and most steps log their own failures so that one table or one row does not
 * stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Apply;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;
using WordApp = Microsoft.Office.Interop.Word.Application;
using WordTable = Microsoft.Office.Interop.Word.Table;

namespace Miravik.Word.Component
{
    /// <summary>
    /// Applies Word table formatting from saved template JSON.
    /// </summary>
    public static class WordTableFormatter
    {
        /// <summary>
        /// Upper bound on header rows, counted from the first row with text. If the first content
        /// is in row 2, the header can end no later than row 6.
        /// </summary>
        private const int MAX_HEADER_ROWS = 5;
        /// <summary>
        /// Number of rows past a merged header block that may still join the header when they are
        /// non-empty and not mostly numeric.
        /// </summary>
        private const int EXTRA_NON_MERGE_HEADER_ROWS = 2;

        /// <summary>
        /// One-based, inclusive row span of the detected header. The default value has both fields
        /// at 0 and means no header.
        /// </summary>
        private struct HeaderRange
        {
            public int StartRow;
            public int EndRow;

            /// <summary>
            /// True only for a start of at least 1 and an end not before the start. Empty and
            /// Create(3, 2) both report false.
            /// </summary>
            public bool HasHeader => StartRow > 0 && EndRow >= StartRow;
            public static HeaderRange Empty => new HeaderRange();
            public static HeaderRange Create(int startRow, int endRow) => new HeaderRange { StartRow = startRow, EndRow = endRow };
        }

        /// <summary>
        /// Runs the per-table pipeline on each table and returns the tallies. A null document gives
        /// an unsuccessful result with a message, and zero tables gives Success true. A table that
        /// comes back null or throws counts as failed and the loop moves on. For example, 5 tables
        /// with one exception yield FormattedTables 4, FailedTables 1 and Success false.
        /// </summary>
        public static WordTableFormatResult FormatAllTables(Document doc, FormatTableFormatting config)
        {
            var result = new WordTableFormatResult();
            if (doc == null)
            {
                result.Message = "未检测到活动 Word 文档。";
                return result;
            }

            // Fills in missing sub-sections so later steps can read Borders, Layout, CellText,
            // CellParagraph and HeaderRow without null checks. When config is not null, the passed
            // object itself is changed.
            config = EnsureConfig(config);

            int tableCount = 0;
            try
            {
                // The count is read once here, and tables are then fetched by one-based index from
                // 1 up to this count.
                tableCount = doc.Tables.Count;
            }
            catch (Exception ex)
            {
                LogHelper.Error("读取 Word 表格集合失败：" + ex.Message, ex);
                result.Message = "读取 Word 表格集合失败：" + ex.Message;
                return result;
            }

            result.TotalTables = tableCount;
            if (tableCount <= 0)
            {
                result.Success = true;
                result.Message = "当前文档未检测到可排版的 Word 表格。";
                return result;
            }

            for (int i = 1; i <= tableCount; i++)
            {
                Table table = null;
                try
                {
                    table = doc.Tables[i];
                    if (table == null)
                    {
                        result.FailedTables++;
                        continue;
                    }

                    // Basic formatting runs before header detection, so detection reads row
                    // heights, cell heights and text from the table as formatted by this step.
                    ApplyBasicTableFormat(table, config);
                    // Detection runs only when both header options are on. Otherwise the empty
                    // range leaves the header counters untouched and makes the protective pass
                    // skip header formatting.
                    HeaderRange headerRange = IsHeaderFormattingEnabled(config)
                        ? DetectHeaderRange(table)
                        : HeaderRange.Empty;

                    if (headerRange.HasHeader)
                    {
                        result.TablesWithHeader++;
                        // The span is inclusive, so rows 2 through 4 add 3.
                        result.HeaderRowsTotal += (headerRange.EndRow - headerRange.StartRow + 1);
                    }

                    // The beautify style is applied before the protective pass. Where both set the
                    // same property, the protective values are the ones left on the table.
                    ApplyConfiguredBeautifyStyle(table, config);
                    ApplyProtectiveTableFormat(table, config, headerRange);
                    // Wide-table detection only increments a counter and does not change the
                    // table.
                    if (IsWideTable(table, config))
                    {
                        result.WideTables++;
                    }

                    result.FormattedTables++;
                }
                catch (Exception ex)
                {
                    // A failure anywhere in the pipeline for this table lands here, and the
                    // warning with the one-based table index is both stored in the result and
                    // logged.
                    result.FailedTables++;
                    string warning = "表格 " + i + " 排版失败：" + ex.Message;
                    result.AddWarning(warning);
                    LogHelper.Warning(warning, ex);
                }
                finally
                {
                    // The table reference from doc.Tables[i] is released here whether the table
                    // succeeded or failed.
                    if (table != null)
                    {
                        try { Marshal.ReleaseComObject(table); } catch { }
                    }
                }
            }

            // Success depends only on failures, so a document whose tables all formatted, with or
            // without headers, is successful.
            result.Success = result.FailedTables == 0;
            result.Message = result.BuildMessage();
            return result;
        }

        /// <summary>
        /// Returns a config in which every section that later steps dereference is present. It
        /// creates a default FormatTableFormatting for a null input and a default object for each
        /// null section. BeautifyStyle is not filled in, so later code still checks it for null.
        /// </summary>
        private static FormatTableFormatting EnsureConfig(FormatTableFormatting config)
        {
            if (config == null)
            {
                config = new FormatTableFormatting();
            }

            if (config.Borders == null)
            {
                config.Borders = new FormatTableBorders();
            }

            if (config.Layout == null)
            {
                config.Layout = new FormatTableLayout();
            }

            if (config.CellText == null)
            {
                config.CellText = new FormatTableCellText();
            }

            if (config.CellParagraph == null)
            {
                config.CellParagraph = new FormatTableCellParagraph();
            }

            if (config.HeaderRow == null)
            {
                config.HeaderRow = new FormatTableHeaderRow();
            }

            return config;
        }

        /// <summary>
        /// Borders, layout and row height are handed to TableApplier. Borders pass through
        /// CreateFullOuterFrameBorders first, so the left and right edges are closed whatever the
        /// template says.
        /// </summary>
        private static void ApplyBasicTableFormat(WordTable table, FormatTableFormatting config)
        {
            TableApplier.ApplyTableBorders(table, CreateFullOuterFrameBorders(config.Borders));
            TableApplier.ApplyTableLayout(table, config.Layout);
            TableApplier.ApplyTableRowHeight(table, config.Layout);
            ApplyTableTextFormat(table, config.CellText);
        }

        /// <summary>
        /// Applies the beautify style only when a beautify section exists, is enabled, has
        /// ApplyVisualStyle set and carries a StyleConfig. If any of these is missing, the table is
        /// left as it is. ApplyColumnRules is passed straight through to OneClickBeautification.
        /// </summary>
        private static void ApplyConfiguredBeautifyStyle(WordTable table, FormatTableFormatting config)
        {
            FormatTableBeautifyStyle beautifyStyle = config == null ? null : config.BeautifyStyle;
            if (table == null || beautifyStyle == null)
            {
                return;
            }

            if (!beautifyStyle.Enabled || !beautifyStyle.ApplyVisualStyle || beautifyStyle.StyleConfig == null)
            {
                return;
            }

            OneClickBeautification.ApplyStyleConfigToTable(
                table,
                beautifyStyle.StyleConfig,
                beautifyStyle.ApplyColumnRules);
        }

        /// <summary>
        /// Sets vertical centering and clears paragraph indents for all cells. When header
        /// formatting is on and a header was found, it then sets header repeat, bold and centering,
        /// followed by header colors. The outer frame comes last and is drawn when there is no
        /// config, no beautify section, or ForceFullOuterFrame is set.
        /// </summary>
        private static void ApplyProtectiveTableFormat(
            WordTable table,
            FormatTableFormatting config,
            HeaderRange headerRange)
        {
            ApplyAllCellVerticalAlignment(table, config == null ? null : config.CellParagraph);
            ClearAllCellParagraphIndents(table);

            if (IsHeaderFormattingEnabled(config) && headerRange.HasHeader)
            {
                ApplyHeaderFormat(table, headerRange);
                ApplyHeaderVisualStyle(table, config, headerRange);
            }

            if (config == null || config.BeautifyStyle == null || config.BeautifyStyle.ForceFullOuterFrame)
            {
                ApplyFullOuterFrame(table, config);
            }
        }

        /// <summary>
        /// Header handling needs both TreatFirstRowAsHeader and RepeatOnEachPage. If either is
        /// false, detection and header formatting are both off.
        /// </summary>
        private static bool IsHeaderFormattingEnabled(FormatTableFormatting config)
        {
            FormatTableHeaderRow headerOptions = config == null ? null : config.HeaderRow;
            return headerOptions != null && headerOptions.TreatFirstRowAsHeader && headerOptions.RepeatOnEachPage;
        }

        /// <summary>
        /// Sets the top, bottom, left and right edges to single lines in the configured width and
        /// color. Without a borders section the width is 1.5 pt before conversion to a WdLineWidth.
        /// Failures are logged and not thrown.
        /// </summary>
        private static void ApplyFullOuterFrame(WordTable table, FormatTableFormatting config)
        {
            if (table == null)
            {
                return;
            }

            FormatTableBorders borders = config == null ? null : config.Borders;
            WdLineWidth outerWidth = HeaderFooterApplier.ConvertLineWidthPtToEnum(borders == null ? 1.5 : borders.OutsideWidthPt);
            WdColor outerColor = GetConfiguredOuterBorderColor(config);

            try
            {
                // The Borders collection and each Border taken from it are separate COM
                // references. Each Border is released inside SetOuterBorder, and the collection is
                // released in the finally below.
                Borders tableBorders = null;
                try
                {
                    tableBorders = table.Borders;
                    SetOuterBorder(tableBorders[WdBorderType.wdBorderTop], outerWidth, outerColor);
                    SetOuterBorder(tableBorders[WdBorderType.wdBorderBottom], outerWidth, outerColor);
                    SetOuterBorder(tableBorders[WdBorderType.wdBorderLeft], outerWidth, outerColor);
                    SetOuterBorder(tableBorders[WdBorderType.wdBorderRight], outerWidth, outerColor);
                }
                finally
                {
                    try
                    {
                        if (tableBorders != null)
                        {
                            Marshal.ReleaseComObject(tableBorders);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("设置表格完整外框线失败：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Takes ownership of the Border passed in and releases it after use, so callers pass a
        /// freshly fetched reference and must not touch it afterwards. A null border is skipped.
        /// </summary>
        private static void SetOuterBorder(Border border, WdLineWidth width, WdColor color)
        {
            try
            {
                if (border == null)
                {
                    return;
                }

                border.LineStyle = WdLineStyle.wdLineStyleSingle;
                border.LineWidth = width;
                border.Color = color;
            }
            finally
            {
                try
                {
                    if (border != null)
                    {
                        Marshal.ReleaseComObject(border);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Fills header rows with the style's headerFillColor as row shading and sets
        /// headerFontColor, black by default, as the text color. It does nothing without a
        /// StyleConfig. Each row has its own try, so a failing row is logged and the next row is
        /// still colored.
        /// </summary>
        private static void ApplyHeaderVisualStyle(
            WordTable table,
            FormatTableFormatting config,
            HeaderRange headerRange)
        {
            if (table == null || config == null || config.BeautifyStyle == null || config.BeautifyStyle.StyleConfig == null || !headerRange.HasHeader)
            {
                return;
            }

            // Both colors are resolved once before the loop and reused for every header row.
            WdColor fillColor = HexToWdColor(ReadStyleString(config, "headerFillColor", null));
            WdColor fontColor = HexToWdColor(ReadStyleString(config, "headerFontColor", "#000000"));

            for (int rowIndex = headerRange.StartRow; rowIndex <= headerRange.EndRow; rowIndex++)
            {
                try
                {
                    Row row = null;
                    Range rowRange = null;
                    Shading rowShading = null;
                    Font rowFont = null;
                    try
                    {
                        row = table.Rows[rowIndex];
                        rowShading = row.Shading;
                        rowShading.BackgroundPatternColor = fillColor;

                        rowRange = row.Range;
                        rowFont = rowRange.Font;
                        rowFont.Color = fontColor;
                    }
                    finally
                    {
                        // References are released in reverse of how they were obtained: font,
                        // shading, range, then the row they came from.
                        try
                        {
                            if (rowFont != null)
                            {
                                Marshal.ReleaseComObject(rowFont);
                            }
                        }
                        catch { }

                        try
                        {
                            if (rowShading != null)
                            {
                                Marshal.ReleaseComObject(rowShading);
                            }
                        }
                        catch { }

                        try
                        {
                            if (rowRange != null)
                            {
                                Marshal.ReleaseComObject(rowRange);
                            }
                        }
                        catch { }

                        try
                        {
                            if (row != null)
                            {
                                Marshal.ReleaseComObject(row);
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("设置表头视觉样式失败(行 " + rowIndex + ")：" + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// The frame color comes from the style's outerBorderColor key, or black when that key is
        /// absent or blank.
        /// </summary>
        private static WdColor GetConfiguredOuterBorderColor(FormatTableFormatting config)
        {
            return HexToWdColor(ReadStyleString(config, "outerBorderColor", "#000000"));
        }

        /// <summary>
        /// Reads a string value by key from the beautify StyleConfig. A missing config, missing
        /// key, null token or whitespace value returns the fallback, and so does any exception
        /// while indexing the token.
        /// </summary>
        private static string ReadStyleString(FormatTableFormatting config, string key, string fallback)
        {
            try
            {
                if (config == null ||
                    config.BeautifyStyle == null ||
                    config.BeautifyStyle.StyleConfig == null)
                {
                    return fallback;
                }

                // A token that is not a plain string is turned into text with ToString before the
                // blank check.
                JToken token = config.BeautifyStyle.StyleConfig[key];
                string value = token == null ? null : token.ToString();
                return string.IsNullOrWhiteSpace(value) ? fallback : value;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Converts an RRGGBB hex string, with or without a leading '#', to a WdColor. Word packs
        /// red in the low byte and blue in the high byte, so '#FF8000' gives r=255, g=128, b=0 and
        /// 255 + (128 &lt;&lt; 8) + (0 &lt;&lt; 16) = 33023. Null or blank input, a length other
        /// than six after trimming, or an unparsable pair returns black.
        /// </summary>
        private static WdColor HexToWdColor(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return WdColor.wdColorBlack;
            }

            string text = hex.Trim().TrimStart('#');
            if (text.Length != 6)
            {
                return WdColor.wdColorBlack;
            }

            int r;
            int g;
            int b;
            if (!int.TryParse(text.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r) ||
                !int.TryParse(text.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g) ||
                !int.TryParse(text.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
            {
                return WdColor.wdColorBlack;
            }

            int oleColor = r + (g << 8) + (b << 16);
            return (WdColor)oleColor;
        }

        /// <summary>
        /// Builds a new borders object and leaves the template's object unchanged. Only the inside
        /// and outside widths are copied, and CloseLeftRight is forced to true. A null input yields
        /// the default widths.
        /// </summary>
        private static FormatTableBorders CreateFullOuterFrameBorders(FormatTableBorders borders)
        {
            borders = borders ?? new FormatTableBorders();

            return new FormatTableBorders
            {
                InsideWidthPt = borders.InsideWidthPt,
                OutsideWidthPt = borders.OutsideWidthPt,
                CloseLeftRight = true
            };
        }

        /// <summary>
        /// Sets fonts over the whole table range in one call. FontName goes to the East Asian font
        /// and FontNameLatin to the Latin font, each only when non-blank, and the size is set only
        /// when greater than zero. Errors are logged, and the range and font are released.
        /// </summary>
        private static void ApplyTableTextFormat(WordTable table, FormatTableCellText cellText)
        {
            if (table == null || cellText == null)
            {
                return;
            }

            Range tableRange = null;
            Font tableFont = null;
            try
            {
                tableRange = table.Range;
                tableFont = tableRange.Font;
                if (tableFont == null)
                {
                    return;
                }

                if (!string.IsNullOrWhiteSpace(cellText.FontName))
                {
                    tableFont.NameFarEast = cellText.FontName;
                }

                if (!string.IsNullOrWhiteSpace(cellText.FontNameLatin))
                {
                    tableFont.Name = cellText.FontNameLatin;
                }

                if (cellText.FontSize > 0f)
                {
                    tableFont.Size = cellText.FontSize;
                }

                // The color is set unconditionally, so all table text turns black here.
                // ApplyHeaderVisualStyle runs later and recolors header rows when a style config
                // is present.
                tableFont.Color = WdColor.wdColorBlack;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("设置表内文字格式失败：" + ex.Message, ex);
            }
            finally
            {
                if (tableFont != null) { try { Marshal.ReleaseComObject(tableFont); } catch { } }
                if (tableRange != null) { try { Marshal.ReleaseComObject(tableRange); } catch { } }
            }
        }

        /// <summary>
        /// Vertically centers every cell, but only when the paragraph settings say "center",
        /// compared without case. Any other value, or no settings, leaves cell alignment alone.
        /// Cells are walked through the range's Cells collection, and a cell that rejects the
        /// setting is skipped silently.
        /// </summary>
        private static void ApplyAllCellVerticalAlignment(WordTable table, FormatTableCellParagraph cellParagraph)
        {
            if (table == null)
            {
                return;
            }

            if (cellParagraph == null || !string.Equals(cellParagraph.VerticalAlignment, "center", StringComparison.OrdinalIgnoreCase))
            {
                return;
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
                    try
                    {
                        cell = cells[i];
                        cell.VerticalAlignment = WdCellVerticalAlignment.wdCellAlignVerticalCenter;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        try
                        {
                            if (cell != null)
                            {
                                Marshal.ReleaseComObject(cell);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("设置表格单元格垂直居中失败：" + ex.Message, ex);
            }
            finally
            {
                if (cells != null) { try { Marshal.ReleaseComObject(cells); } catch { } }
                if (tableRange != null) { try { Marshal.ReleaseComObject(tableRange); } catch { } }
            }
        }

        /// <summary>
        /// Zeros the paragraph indents across the table's whole range through a single
        /// ParagraphFormat. Failures are logged.
        /// </summary>
        private static void ClearAllCellParagraphIndents(WordTable table)
        {
            if (table == null)
            {
                return;
            }

            Range tableRange = null;
            ParagraphFormat paragraphFormat = null;
            try
            {
                tableRange = table.Range;
                paragraphFormat = tableRange.ParagraphFormat;
                ClearParagraphIndent(paragraphFormat);
            }
            catch (Exception ex)
            {
                LogHelper.Warning("清除表格段落缩进失败：" + ex.Message, ex);
            }
            finally
            {
                if (paragraphFormat != null) { try { Marshal.ReleaseComObject(paragraphFormat); } catch { } }
                if (tableRange != null) { try { Marshal.ReleaseComObject(tableRange); } catch { } }
            }
        }

        /// <summary>
        /// Each indent sits in its own try, so one rejected property does not stop the others. Both
        /// point-based and character-unit indents are zeroed.
        /// </summary>
        private static void ClearParagraphIndent(ParagraphFormat format)
        {
            if (format == null)
            {
                return;
            }

            try { format.LeftIndent = 0f; } catch { }
            try { format.RightIndent = 0f; } catch { }
            try { format.FirstLineIndent = 0f; } catch { }
            try { format.CharacterUnitLeftIndent = 0f; } catch { }
            try { format.CharacterUnitRightIndent = 0f; } catch { }
            try { format.CharacterUnitFirstLineIndent = 0f; } catch { }
        }

        /// <summary>
        /// Finds the header as a row span that starts at the first row with text. Rows already
        /// marked as repeating headings take priority, capped at MAX_HEADER_ROWS. Otherwise the
        /// span grows over consecutive rows that show merged cells. When at least two rows merged,
        /// it may also take up to two following rows that are non-empty and not mostly numeric. A
        /// table with no rows, no readable cells or no text has no header, while a table with
        /// content always gets at least its first content row.
        /// </summary>
        private static HeaderRange DetectHeaderRange(WordTable table)
        {
            HeaderRange result = HeaderRange.Empty;
            if (table == null)
            {
                return result;
            }

            int rowCount;
            try
            {
                rowCount = table.Rows.Count;
            }
            catch
            {
                return result;
            }

            if (rowCount <= 0)
            {
                return result;
            }

            // The map holds live Cell references, and the finally below releases all of them on
            // every return path.
            var cellsByPosition = CreateTableCellMap(table);
            try
            {
                // The column count is the highest ColumnIndex seen, so when rows differ in cell
                // count the widest row decides.
                int colMax = 0;
                foreach (KeyValuePair<ValueTuple<int, int>, Cell> item in cellsByPosition)
                {
                    colMax = Math.Max(colMax, item.Key.Item2);
                }

                if (colMax <= 0)
                {
                    return result;
                }

                // FindFirstNonEmptyRow returns 1 when no row has text, so the emptiness check
                // right after is what catches an all-blank table.
                int contentStartRow = FindFirstNonEmptyRow(cellsByPosition, 1, colMax, rowCount);
                if (RowIsAllEmpty(cellsByPosition, contentStartRow, 1, colMax))
                {
                    return result;
                }

                // This returns 0 when the first content row is not already a repeating heading,
                // and 0 fails the test below because contentStartRow is at least 1.
                int existingHeadingEnd = DetectExistingHeadingFormatEnd(table, contentStartRow, rowCount);
                if (existingHeadingEnd >= contentStartRow)
                {
                    return HeaderRange.Create(contentStartRow, Math.Min(existingHeadingEnd, contentStartRow + MAX_HEADER_ROWS - 1));
                }

                // A one-row table uses its only row as the header.
                if (rowCount == 1)
                {
                    return HeaderRange.Create(contentStartRow, contentStartRow);
                }

                // hardCap is the last row the header may reach. With 10 rows and content starting
                // in row 2, hardCap = min(10, 2 + 5 - 1) = 6.
                int hardCap = Math.Min(rowCount, contentStartRow + MAX_HEADER_ROWS - 1);
                // The merge scan starts at contentStartRow and returns at least that row, even
                // when that row has no merge.
                int mergeEnd = DetectHeaderEndByMerge(
                    table,
                    cellsByPosition,
                    contentStartRow,
                    1,
                    colMax,
                    hardCap,
                    MAX_HEADER_ROWS);
                int resolvedEnd = mergeEnd;

                // Extension only follows a merged block of two or more rows. In the example,
                // merges in rows 2 and 3 give mergeEnd 3, and rows 4 and 5 are then tested as text
                // header rows.
                if (mergeEnd > contentStartRow)
                {
                    resolvedEnd = ExtendHeaderEndByNonNumericRows(
                        cellsByPosition,
                        contentStartRow,
                        mergeEnd,
                        1,
                        colMax,
                        hardCap,
                        EXTRA_NON_MERGE_HEADER_ROWS);
                }

                // These clamps keep the result within contentStartRow to hardCap.
                if (resolvedEnd < contentStartRow)
                {
                    resolvedEnd = contentStartRow;
                }

                resolvedEnd = Math.Min(resolvedEnd, hardCap);
                return HeaderRange.Create(contentStartRow, resolvedEnd);
            }
            finally
            {
                ReleaseTableCellMap(cellsByPosition);
            }
        }

        /// <summary>
        /// Maps each cell's (RowIndex, ColumnIndex) to its Cell by walking the range's Cells
        /// collection. A cell with a non-positive coordinate, or one that throws while being read,
        /// is released and left out. If two cells report the same coordinates, the earlier one is
        /// released and the later one kept. The kept cells stay live, so the caller owns them and
        /// must pass the map to ReleaseTableCellMap.
        /// </summary>
        private static Dictionary<ValueTuple<int, int>, Cell> CreateTableCellMap(WordTable table)
        {
            var result = new Dictionary<ValueTuple<int, int>, Cell>();
            if (table == null)
            {
                return result;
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
                    // This flag is set only after the cell is stored. The finally uses it to
                    // release cells skipped by the continue or by an exception.
                    bool keepInMap = false;
                    try
                    {
                        cell = cells[i];
                        int rowIndex = cell.RowIndex;
                        int colIndex = cell.ColumnIndex;
                        if (rowIndex <= 0 || colIndex <= 0)
                        {
                            continue;
                        }

                        var key = new ValueTuple<int, int>(rowIndex, colIndex);
                        Cell previousCell;
                        if (result.TryGetValue(key, out previousCell) && previousCell != null)
                        {
                            try { Marshal.ReleaseComObject(previousCell); } catch { }
                        }

                        result[key] = cell;
                        keepInMap = true;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning("读取表格单元格坐标失败，已跳过该单元格：" + ex.Message, ex);
                    }
                    finally
                    {
                        if (!keepInMap)
                        {
                            try
                            {
                                if (cell != null)
                                {
                                    Marshal.ReleaseComObject(cell);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("读取表格单元格集合失败：" + ex.Message, ex);
            }
            finally
            {
                if (cells != null) { try { Marshal.ReleaseComObject(cells); } catch { } }
                if (tableRange != null) { try { Marshal.ReleaseComObject(tableRange); } catch { } }
            }

            return result;
        }

        /// <summary>
        /// Releases every Cell in the map, then empties the map so it holds no released references.
        /// </summary>
        private static void ReleaseTableCellMap(Dictionary<ValueTuple<int, int>, Cell> cellsByPosition)
        {
            if (cellsByPosition == null)
            {
                return;
            }

            foreach (KeyValuePair<ValueTuple<int, int>, Cell> item in cellsByPosition)
            {
                if (item.Value == null)
                {
                    continue;
                }

                try { Marshal.ReleaseComObject(item.Value); } catch { }
            }

            cellsByPosition.Clear();
        }

        /// <summary>
        /// Returns the first row from 1 to rowMax that has non-blank text in the column span, or 1
        /// when no row has any.
        /// </summary>
        private static int FindFirstNonEmptyRow(
            Dictionary<ValueTuple<int, int>, Cell> cellsByPosition,
            int colStart,
            int colEnd,
            int rowMax)
        {
            for (int rowIndex = 1; rowIndex <= rowMax; rowIndex++)
            {
                for (int col = colStart; col <= colEnd; col++)
                {
                    if (!string.IsNullOrWhiteSpace(ReadCellTextQuick(cellsByPosition, rowIndex, col)))
                    {
                        return rowIndex;
                    }
                }
            }

            return 1;
        }

        /// <summary>
        /// Extends the header end row by row from firstRow while each row shows a merge, and stops
        /// at the first row without one. The scan ends at rowMax - 1 or at firstRow + maxRows - 1,
        /// whichever is lower. With firstRow 2, rowMax 6 and maxRows 5, rows 2 to 5 are checked,
        /// and if only rows 2 and 3 merge the result is 3. When firstRow has no merge, the result
        /// is still firstRow.
        /// </summary>
        private static int DetectHeaderEndByMerge(
            WordTable table,
            Dictionary<ValueTuple<int, int>, Cell> cellsByPosition,
            int firstRow,
            int colStart,
            int colEnd,
            int rowMax,
            int maxRows)
        {
            int end = firstRow;
            int hardEnd = Math.Min(rowMax - 1, firstRow + maxRows - 1);
            for (int rowIndex = firstRow; rowIndex <= hardEnd; rowIndex++)
            {
                if (!RowHasMerge(table, cellsByPosition, rowIndex, colStart, colEnd))
                {
                    break;
                }

                end = rowIndex;
            }

            return Math.Min(end, rowMax);
        }

        /// <summary>
        /// Extends the end past mergeEnd by at most maxExtraNonMergeRows rows, never beyond rowMax.
        /// It stops at the first row that is blank or mostly numeric. From end 3 with a limit of 2
        /// and rowMax 6, rows 4 and 5 are tested, and a numeric row 4 keeps the end at 3.
        /// </summary>
        private static int ExtendHeaderEndByNonNumericRows(
            Dictionary<ValueTuple<int, int>, Cell> cellsByPosition,
            int firstRow,
            int mergeEnd,
            int colStart,
            int colEnd,
            int rowMax,
            int maxExtraNonMergeRows)
        {
            int end = Math.Max(firstRow, Math.Min(mergeEnd, rowMax));
            int hardEnd = Math.Min(rowMax, end + maxExtraNonMergeRows);
            for (int rowIndex = end + 1; rowIndex <= hardEnd; rowIndex++)
            {
                if (RowIsAllEmpty(cellsByPosition, rowIndex, colStart, colEnd))
                {
                    break;
                }

                if (RowIsPredominantlyNumeric(cellsByPosition, rowIndex, colStart, colEnd))
                {
                    break;
                }

                end = rowIndex;
            }

            return Math.Min(end, rowMax);
        }

        /// <summary>
        /// Reports a merge when some column in the span has no cell at this row, as in a row with
        /// fewer cells than the widest row. It also reports one when a cell is taller than 1.3
        /// times the row height, which is taken as a cell spanning rows. Row heights under 1 pt are
        /// treated as 18 pt, which puts the threshold at 23.4 pt. A cell whose height cannot be
        /// read does not count.
        /// </summary>
        private static bool RowHasMerge(
            WordTable table,
            Dictionary<ValueTuple<int, int>, Cell> cellsByPosition,
            int row,
            int colStart,
            int colEnd)
        {
            float rowHeight = GetRowHeightSafe(table, row);
            if (rowHeight < 1f)
            {
                rowHeight = 18f;
            }

            for (int col = colStart; col <= colEnd; col++)
            {
                ValueTuple<int, int> key = new ValueTuple<int, int>(row, col);
                Cell cell;
                if (!cellsByPosition.TryGetValue(key, out cell) || cell == null)
                {
                    return true;
                }

                try
                {
                    if ((float)cell.Height > rowHeight * 1.3f)
                    {
                        return true;
                    }
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Returns the row height in points, or 18 when the row or its height cannot be read.
        /// </summary>
        private static float GetRowHeightSafe(WordTable table, int row)
        {
            Row rowObj = null;
            try
            {
                rowObj = table.Rows[row];
                return (float)rowObj.Height;
            }
            catch
            {
                return 18f;
            }
            finally
            {
                try
                {
                    if (rowObj != null)
                    {
                        Marshal.ReleaseComObject(rowObj);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// True when every column in the span has blank text. A cell missing from the map counts as
        /// blank.
        /// </summary>
        private static bool RowIsAllEmpty(
            Dictionary<ValueTuple<int, int>, Cell> cellsByPosition,
            int row,
            int colStart,
            int colEnd)
        {
            for (int col = colStart; col <= colEnd; col++)
            {
                if (!string.IsNullOrWhiteSpace(ReadCellTextQuick(cellsByPosition, row, col)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when at least half of the non-blank cells parse as numbers. With 4 non-blank cells,
        /// 2 numeric gives 2 * 2 &gt;= 4 and counts, while 1 numeric does not. A row with no text
        /// returns false.
        /// </summary>
        private static bool RowIsPredominantlyNumeric(
            Dictionary<ValueTuple<int, int>, Cell> cellsByPosition,
            int row,
            int colStart,
            int colEnd)
        {
            int nonEmptyCount = 0;
            int numericCount = 0;

            for (int col = colStart; col <= colEnd; col++)
            {
                string text = ReadCellTextQuick(cellsByPosition, row, col);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                nonEmptyCount++;
                double parsed;
                if (TryParseLooseNumber(text, out parsed))
                {
                    numericCount++;
                }
            }

            return nonEmptyCount > 0 && numericCount * 2 >= nonEmptyCount;
        }

        /// <summary>
        /// Reads a cell's text through the map. It returns empty for a missing cell or for any COM
        /// error while reading.
        /// </summary>
        private static string ReadCellTextQuick(
            Dictionary<ValueTuple<int, int>, Cell> cellsByPosition,
            int row,
            int col)
        {
            try
            {
                Cell cell;
                if (cellsByPosition == null || !cellsByPosition.TryGetValue(new ValueTuple<int, int>(row, col), out cell) || cell == null)
                {
                    return string.Empty;
                }

                Range cellRange = null;
                try
                {
                    cellRange = cell.Range;
                    string raw = cellRange.Text;
                    if (string.IsNullOrEmpty(raw))
                    {
                        return string.Empty;
                    }

                    // Word ends cell text with a carriage return and a bell character as the
                    // end-of-cell mark, so these are stripped before the ordinary trim.
                    return raw.TrimEnd('\r', '\n', '\u0007', '\u0007').Trim();
                }
                finally
                {
                    if (cellRange != null)
                    {
                        try { Marshal.ReleaseComObject(cellRange); } catch { }
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Removes non-breaking spaces, spaces and percent signs, and strips leading dollar or yuan
        /// signs, then hands the rest to TableTools.TryParseTableDecimal. For example, '¥ 1,234 %'
        /// becomes '1,234' before parsing. Text that is empty after stripping is not a number.
        /// </summary>
        private static bool TryParseLooseNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalized = text
                .Trim()
                .Replace("\u00A0", " ")
                .Replace(" ", "");

            normalized = normalized.Replace("%", "");
            normalized = normalized.TrimStart('$', '¥', '￥');
            if (normalized.Length == 0)
            {
                return false;
            }

            decimal numericValue;
            if (TableTools.TryParseTableDecimal(normalized, out numericValue))
            {
                value = (double)numericValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// 检测当前表格里已经存在的重复标题行格式。
        /// </summary>
        private static int DetectExistingHeadingFormatEnd(WordTable table, int firstRow, int rowCount)
        {
            // Walks rows from firstRow while Word reports HeadingFormat as -1, its COM value for
            // true, for at most MAX_HEADER_ROWS rows, and returns the last such row. It returns 0
            // when firstRow itself is not marked, and stops at the first unmarked or unreadable
            // row.
            int existingHeadingEnd = 0;
            int hardEnd = Math.Min(rowCount, firstRow + MAX_HEADER_ROWS - 1);
            for (int rowIndex = firstRow; rowIndex <= hardEnd; rowIndex++)
            {
                try
                {
                    Row row = null;
                    try
                    {
                        row = table.Rows[rowIndex];
                        if (row.HeadingFormat == -1)
                        {
                            existingHeadingEnd = rowIndex;
                            continue;
                        }

                        break;
                    }
                    finally
                    {
                        try
                        {
                            if (row != null)
                            {
                                Marshal.ReleaseComObject(row);
                            }
                        }
                        catch { }
                    }
                }
                catch
                {
                    break;
                }
            }

            return existingHeadingEnd;
        }

        /// <summary>
        /// Visits every row of the table. Rows inside the header range get HeadingFormat -1, so
        /// Word repeats them at the top of each page, along with bold text, centered paragraphs and
        /// cleared indents. All other rows get HeadingFormat 0, which removes any earlier repeat
        /// mark.
        /// </summary>
        private static void ApplyHeaderFormat(WordTable table, HeaderRange headerRange)
        {
            if (table == null || !headerRange.HasHeader)
            {
                return;
            }

            // Rows.Count is read outside the per-row try, so a failure here reaches
            // FormatAllTables and marks the table as failed.
            int rowsCount = table.Rows.Count;
            for (int rowIndex = 1; rowIndex <= rowsCount; rowIndex++)
            {
                try
                {
                    Row row = null;
                    Range rowRange = null;
                    Font rowFont = null;
                    ParagraphFormat paragraphFormat = null;
                    try
                    {
                        row = table.Rows[rowIndex];
                        bool isHeaderRow = rowIndex >= headerRange.StartRow && rowIndex <= headerRange.EndRow;
                        row.HeadingFormat = isHeaderRow ? -1 : 0;
                        // The continue for body rows still runs the finally below, so the row is
                        // released.
                        if (!isHeaderRow)
                        {
                            continue;
                        }

                        rowRange = row.Range;
                        rowFont = rowRange.Font;
                        rowFont.Bold = -1;
                        paragraphFormat = rowRange.ParagraphFormat;
                        paragraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                        ClearParagraphIndent(paragraphFormat);
                    }
                    finally
                    {
                        try
                        {
                            if (paragraphFormat != null)
                            {
                                Marshal.ReleaseComObject(paragraphFormat);
                            }
                        }
                        catch { }

                        try
                        {
                            if (rowFont != null)
                            {
                                Marshal.ReleaseComObject(rowFont);
                            }
                        }
                        catch { }

                        try
                        {
                            if (rowRange != null)
                            {
                                Marshal.ReleaseComObject(rowRange);
                            }
                        }
                        catch { }

                        try
                        {
                            if (row != null)
                            {
                                Marshal.ReleaseComObject(row);
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("设置表头行失败(行 " + rowIndex + ")：" + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Counts columns as the highest ColumnIndex among all cells, and reports the table as wide
        /// when that exceeds the threshold. The threshold is WideTableColumnHintThreshold when
        /// positive, otherwise 8. With the default, a 9-column table is wide and an 8-column one is
        /// not. Any error returns false.
        /// </summary>
        private static bool IsWideTable(WordTable table, FormatTableFormatting config)
        {
            if (table == null)
            {
                return false;
            }

            int threshold = config != null && config.WideTableColumnHintThreshold > 0
                ? config.WideTableColumnHintThreshold
                : 8;

            try
            {
                int columns = 0;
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
                        try
                        {
                            cell = cells[i];
                            columns = Math.Max(columns, cell.ColumnIndex);
                        }
                        finally
                        {
                            try
                            {
                                if (cell != null)
                                {
                                    Marshal.ReleaseComObject(cell);
                                }
                            }
                            catch { }
                        }
                    }
                }
                finally
                {
                    if (cells != null)
                    {
                        try { Marshal.ReleaseComObject(cells); } catch { }
                    }

                    if (tableRange != null)
                    {
                        try { Marshal.ReleaseComObject(tableRange); } catch { }
                    }
                }

                return columns > threshold;
            }
            catch
            {
                return false;
            }
        }

    }
}
