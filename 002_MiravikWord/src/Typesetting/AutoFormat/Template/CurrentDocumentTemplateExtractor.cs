/*
 * Builds a FormatTemplate by sampling the open Word document through COM Interop rather than
 * reading its style definitions. For each template key, one finder walks document.Paragraphs and
 * takes the first usable paragraph matching its own rule, or the last one for signatures.
 * ExtractFromParagraph turns that paragraph's font and paragraph format into a FormatStyle. Add
 * stores the result under the key and drops keys with no sample. Page margins and the first
 * section's header come from PageSetup. Numbering levels come from outline-level paragraphs that
 * carry list formatting, and table formatting comes from the first table only. Many COM reads sit
 * in catch-all blocks, so a failed read leaves that value unset instead of stopping extraction.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Miravik.Word.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Template
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// Extracts a conservative, reusable template from the currently open Word document.
    /// It captures direct paragraph/font/page settings and leaves values unknown when the document is inconsistent.
    /// </summary>
    internal static class CurrentDocumentTemplateExtractor
    {
        /// <summary>
        /// Word reports lengths in points; 72 points per inch over 2.54 cm per inch gives this
        /// factor, so 72 pt becomes 2.54 cm.
        /// </summary>
        private const float PointsPerCentimeter = 28.346457f;

        /// <summary>
        /// The display name is returned through the out parameter and also stored on the template.
        /// Each Add call below scans the paragraph collection again, so the cost grows with
        /// paragraphs times keys.
        /// </summary>
        internal static FormatTemplate Extract(global::Microsoft.Office.Interop.Word.Document document, out string displayName)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));

            displayName = GetDocumentDisplayName(document);

            FormatTemplate template = new FormatTemplate
            {
                DisplayName = displayName,
                GlobalSettings = ExtractGlobalSettings(document),
                Styles = new System.Collections.Generic.Dictionary<string, FormatStyle>()
            };

            // A key whose finder finds no matching paragraph is left out of Styles entirely rather
            // than stored with empty values.
            Add(template, "Normal", ExtractNormal(document));
            Add(template, "Title", ExtractNamedStyle(document, "Title", "标题", "封面标题"));
            Add(template, "Subtitle", ExtractNamedStyle(document, "Subtitle", "副标题", "封面副标题"));
            Add(template, "BodyDocumentTitle", ExtractBodyDocumentTitle(document));
            Add(template, "TocTitle", ExtractNamedStyle(document, "TOC Heading", "目录", "目录标题"));
            Add(template, "Heading 1", ExtractHeading(document, 1));
            Add(template, "Heading 2", ExtractHeading(document, 2));
            Add(template, "Heading 3", ExtractHeading(document, 3));
            Add(template, "Heading 4", ExtractHeading(document, 4));
            Add(template, "SignatureName", ExtractSignatureName(document));
            Add(template, "SignatureDate", ExtractSignatureDate(document));
            Add(template, "FigureCaption", ExtractCaption(document, "图"));
            Add(template, "TableCaption", ExtractCaption(document, "表"));
            Add(template, "CoverTitle", ExtractNamedStyle(document, "CoverTitle", "封面标题"));
            Add(template, "CoverSubtitle", ExtractNamedStyle(document, "CoverSubtitle", "封面副标题"));
            Add(template, "CoverProjectName", ExtractNamedStyle(document, "CoverProjectName", "项目名称"));
            Add(template, "CoverDocumentType", ExtractNamedStyle(document, "CoverDocumentType", "文档类别"));
            Add(template, "CoverDraftingUnit", ExtractNamedStyle(document, "CoverDraftingUnit", "编制单位"));
            Add(template, "CoverDraftingDate", ExtractNamedStyle(document, "CoverDraftingDate", "编制日期"));
            // Either of these may be null: no numbered heading in levels 1–4, or no tables at all.
            template.Numbering = ExtractNumbering(document);
            template.TableFormatting = ExtractTableFormatting(document);

            return template;
        }

        /// <summary>
        /// StyleId is forced to the template key, while StyleName keeps the readable name from the
        /// extractor. For example, ExtractHeading(document, 1) yields StyleName "标题 1" and StyleId
        /// "Heading 1".
        /// </summary>
        private static void Add(FormatTemplate template, string key, FormatStyle style) {
            if (style == null)
                return;

            style.StyleId = key;
            if (string.IsNullOrWhiteSpace(style.StyleName))
                style.StyleName = key;
            template.Styles[key] = style;
        }

        /// <summary>
        /// Strips any extension from the document name, so "报告.docx" becomes "报告". A blank name or
        /// blank result falls back to the untitled label.
        /// </summary>
        private static string GetDocumentDisplayName(Word.Document document) {
            string name = document.Name;
            if (string.IsNullOrWhiteSpace(name))
                return "未命名文档";

            string fileName = Path.GetFileNameWithoutExtension(name);
            return string.IsNullOrWhiteSpace(fileName) ? "未命名文档" : fileName;
        }

        /// <summary>
        /// Only the first section's primary header is read, and the plan stays disabled whatever is
        /// found. If the section or header read throws, the plan is returned with no font settings.
        /// </summary>
        private static FormatGlobalSettings ExtractGlobalSettings(Word.Document document) {
            Word.PageSetup pageSetup = document.PageSetup;
            HeaderFooterPlan headerFooterPlan = new HeaderFooterPlan
            {
                Enabled = false
            };

            try {
                Word.HeaderFooter header = document.Sections[1].Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                if (header != null && header.Exists) {
                    headerFooterPlan.TextFontName = header.Range.Font.NameFarEast;
                    // A non-positive reported size is replaced with 10.5 pt.
                    headerFooterPlan.FontSize = header.Range.Font.Size > 0 ? header.Range.Font.Size : 10.5;
                }
            }
            catch {
            }

            // Each distance is divided from points into centimetres, e.g. a 90 pt top margin
            // becomes about 3.175 cm.
            return new FormatGlobalSettings
            {
                TopMarginCM = pageSetup.TopMargin / PointsPerCentimeter,
                BottomMarginCM = pageSetup.BottomMargin / PointsPerCentimeter,
                LeftMarginCM = pageSetup.LeftMargin / PointsPerCentimeter,
                RightMarginCM = pageSetup.RightMargin / PointsPerCentimeter,
                HeaderCM = pageSetup.HeaderDistance / PointsPerCentimeter,
                FooterCM = pageSetup.FooterDistance / PointsPerCentimeter,
                HeaderFooterPlan = headerFooterPlan
            };
        }

        private static FormatStyle ExtractNormal(Word.Document document) {
            // Takes the first body-text paragraph outside tables in document order, so an early
            // cover line can become the Normal sample.
            Word.Paragraph paragraph = document.Paragraphs.Cast<Word.Paragraph>()
                .FirstOrDefault(p => IsUsable(p) && p.OutlineLevel == Word.WdOutlineLevel.wdOutlineLevelBodyText);
            return ExtractFromParagraph(paragraph, "正文");
        }

        private static FormatStyle ExtractHeading(Word.Document document, int level) {
            // The level is cast straight to Word's outline enum, where level 1 to 4 match
            // wdOutlineLevel1 to wdOutlineLevel4.
            Word.WdOutlineLevel outline = (Word.WdOutlineLevel)level;
            Word.Paragraph paragraph = document.Paragraphs.Cast<Word.Paragraph>()
                .FirstOrDefault(p => IsUsable(p) && p.OutlineLevel == outline);
            return ExtractFromParagraph(paragraph, "标题 " + level);
        }

        private static FormatStyle ExtractBodyDocumentTitle(Word.Document document) {
            // A body-text paragraph counts as the body document title only when it is centred and
            // at least 16 pt. The first such paragraph wins, so a 16 pt centred line at 14 pt does
            // not qualify, but one at 18 pt does.
            Word.Paragraph paragraph = document.Paragraphs.Cast<Word.Paragraph>()
                .FirstOrDefault(p => IsUsable(p)
                    && p.OutlineLevel == Word.WdOutlineLevel.wdOutlineLevelBodyText
                    && p.Range.ParagraphFormat.Alignment == Word.WdParagraphAlignment.wdAlignParagraphCenter
                    && p.Range.Font.Size >= 16);
            return ExtractFromParagraph(paragraph, "正文标题");
        }

        private static FormatStyle ExtractNamedStyle(Word.Document document, params string[] candidates) {
            // Matches are substrings of the paragraph's style name, compared case-insensitively,
            // so the candidate "Title" also matches any style name that contains it. The first
            // paragraph whose style contains any candidate is used.
            Word.Paragraph paragraph = document.Paragraphs.Cast<Word.Paragraph>()
                .FirstOrDefault(p => IsUsable(p) && candidates.Any(candidate =>
                    GetStyleName(p).IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0));
            // The fallback style name is the last candidate, e.g. ("Title", "标题", "封面标题") gives
            // "封面标题".
            return ExtractFromParagraph(paragraph, candidates.LastOrDefault());
        }

        private static FormatStyle ExtractCaption(Word.Document document, string prefix) {
            // Caption samples are the first paragraph whose cleaned text begins with the prefix,
            // using an ordinal comparison.
            Word.Paragraph paragraph = document.Paragraphs.Cast<Word.Paragraph>()
                .FirstOrDefault(p => IsUsable(p) && CleanText(p).StartsWith(prefix, StringComparison.Ordinal));
            return ExtractFromParagraph(paragraph, prefix == "图" ? "图题" : "表题");
        }

        private static FormatStyle ExtractSignatureName(Word.Document document) {
            // Reverse buffers every usable paragraph first, so the search effectively starts from
            // the document's end. It picks the last right-aligned paragraph whose text is not
            // date-like.
            Word.Paragraph paragraph = document.Paragraphs.Cast<Word.Paragraph>()
                .Where(IsUsable)
                .Reverse()
                .FirstOrDefault(p => p.Range.ParagraphFormat.Alignment == Word.WdParagraphAlignment.wdAlignParagraphRight
                    && !LooksLikeDate(CleanText(p)));
            return ExtractFromParagraph(paragraph, "落款名称");
        }

        private static FormatStyle ExtractSignatureDate(Word.Document document) {
            // This is the mirror of the name search: the last right-aligned paragraph that does
            // look like a date.
            Word.Paragraph paragraph = document.Paragraphs.Cast<Word.Paragraph>()
                .Where(IsUsable)
                .Reverse()
                .FirstOrDefault(p => p.Range.ParagraphFormat.Alignment == Word.WdParagraphAlignment.wdAlignParagraphRight
                    && LooksLikeDate(CleanText(p)));
            return ExtractFromParagraph(paragraph, "落款日期");
        }

        /// <summary>
        /// Returns null for a missing sample so that Add skips the key.
        /// </summary>
        private static FormatStyle ExtractFromParagraph(Word.Paragraph paragraph, string styleName) {
            if (paragraph == null)
                return null;

            Word.Font font = paragraph.Range.Font;
            Word.ParagraphFormat format = paragraph.Range.ParagraphFormat;

            // Word reports Bold and Italic as -1 for true, so 0 and any other value map to false.
            // The first-line indent is stored in characters: 24 pt of indent at 12 pt font gives
            // 2. Spacing is divided by 12, so 6 pt before becomes 0.5. Body text maps to outline
            // level 10 and headings keep their numeric level. Math.Max keeps a zero font size from
            // dividing by zero.
            return new FormatStyle
            {
                StyleName = styleName,
                FontName = font.NameFarEast,
                FontNameLatin = font.Name,
                FontSize = font.Size,
                Bold = font.Bold == -1,
                Italic = font.Italic == -1,
                FontColor = ToRgb(font.Color),
                Alignment = ToAlignment(format.Alignment),
                FirstLineIndentChars = format.FirstLineIndent / Math.Max(font.Size, 1),
                SpaceBefore = format.SpaceBefore / 12.0,
                SpaceAfter = format.SpaceAfter / 12.0,
                LineSpacing = GetLineSpacing(format, font.Size),
                OutlineLevel = paragraph.OutlineLevel == Word.WdOutlineLevel.wdOutlineLevelBodyText ? 10 : (int)paragraph.OutlineLevel
            };
        }

        private static FormatNumberingScheme ExtractNumbering(Word.Document document) {
            var levels = new System.Collections.Generic.List<FormatNumberingLevel>();
            // A level is recorded only when some usable paragraph at that outline level has any
            // list formatting. Every recorded level gets the fixed format "%n" in arabic style,
            // whatever the document's actual numbering looks like.
            for (int level = 1; level <= 4; level++) {
                Word.Paragraph sample = document.Paragraphs.Cast<Word.Paragraph>()
                    .FirstOrDefault(p => IsUsable(p) && (int)p.OutlineLevel == level && p.Range.ListFormat.ListType != Word.WdListType.wdListNoNumbering);
                if (sample != null) {
                    levels.Add(new FormatNumberingLevel {
                        Level = level,
                        Format = "%" + level,
                        Style = "arabic"
                    });
                }
            }

            // Null, not an empty scheme, when no level qualified.
            return levels.Count == 0 ? null : new FormatNumberingScheme { Enabled = true, Levels = levels };
        }

        private static FormatTableFormatting ExtractTableFormatting(Word.Document document) {
            if (document.Tables.Count == 0)
                return null;

            // Only the first table is sampled, yet the result is marked to apply to all tables.
            Word.Table table = document.Tables[1];
            FormatTableLayout layout = new FormatTableLayout();
            FormatTableCellText cellText = new FormatTableCellText();
            FormatTableCellParagraph cellParagraph = new FormatTableCellParagraph();
            FormatTableHeaderRow headerRow = new FormatTableHeaderRow();
            Word.Range range = table.Range;

            // Each group of reads has its own catch, so one failing property leaves only its own
            // group at defaults.
            try {
                // Alignment values other than left, centre or right leave TableAlignment unset.
                Word.WdRowAlignment rowAlignment = table.Rows.Alignment;
                if (rowAlignment == Word.WdRowAlignment.wdAlignRowLeft)
                    layout.TableAlignment = "left";
                else if (rowAlignment == Word.WdRowAlignment.wdAlignRowCenter)
                    layout.TableAlignment = "center";
                else if (rowAlignment == Word.WdRowAlignment.wdAlignRowRight)
                    layout.TableAlignment = "right";
            } catch {
            }

            try {
                float pref = table.PreferredWidth;
                // Only a percent-type preferred width is kept, and only within (0, 100].
                if (table.PreferredWidthType == Word.WdPreferredWidthType.wdPreferredWidthPercent &&
                    IsReliableTableNumber(pref, false, 100))
                    layout.PreferredWidthPercent = pref;
            } catch {
            }

            try {
                Word.Rows rows = table.Rows;
                float height = rows.Height;
                // The height is kept only for an at-least rule and a value in (0, 1584] pt, then
                // converted to cm, e.g. 28.35 pt is about 1 cm.
                if (rows.HeightRule == Word.WdRowHeightRule.wdRowHeightAtLeast &&
                    IsReliableTableNumber(height, false, 1584))
                    layout.RowHeightMinCm = height / PointsPerCentimeter;

                // Word returns -1 for true and 0 for false; any other value, such as a mixed
                // setting, leaves the field unset.
                int allowBreak = rows.AllowBreakAcrossPages;
                if (allowBreak == 0 || allowBreak == -1)
                    layout.AllowBreakAcrossPages = allowBreak == -1;

                // A value of 0 across all rows sets no-repeat first; the first-row check below can
                // still turn it on.
                if (rows.HeadingFormat == 0)
                    headerRow.RepeatOnEachPage = false;

                // When the first row is marked as a heading row, repeating and treating it as the
                // header are both enabled.
                int firstRowHeadingFormat = rows[1].HeadingFormat;
                if (firstRowHeadingFormat == -1) {
                    headerRow.RepeatOnEachPage = true;
                    headerRow.TreatFirstRowAsHeader = true;
                } else if (firstRowHeadingFormat == 0) {
                    headerRow.TreatFirstRowAsHeader = false;
                }
            } catch {
            }

            try {
                // The font is read from the whole table range, so names stay unset when Word
                // reports blank for the range.
                Word.Font font = range.Font;
                if (!string.IsNullOrWhiteSpace(font.NameFarEast))
                    cellText.FontName = font.NameFarEast;
                if (!string.IsNullOrWhiteSpace(font.Name))
                    cellText.FontNameLatin = font.Name;
                // The size is kept only in (0, 1638] pt.
                if (IsReliableTableNumber(font.Size, false, 1638))
                    cellText.FontSize = font.Size;
                // Bold is set only for a definite -1 or 0, so a mixed bold state leaves it unset.
                if (font.Bold == -1 || font.Bold == 0)
                    cellText.Bold = font.Bold == -1;
            } catch {
            }

            try {
                // Vertical alignment comes from all cells of the range together; values other than
                // top, centre or bottom are ignored.
                Word.WdCellVerticalAlignment valign = range.Cells.VerticalAlignment;
                if (valign == Word.WdCellVerticalAlignment.wdCellAlignVerticalTop)
                    cellParagraph.VerticalAlignment = "top";
                else if (valign == Word.WdCellVerticalAlignment.wdCellAlignVerticalCenter)
                    cellParagraph.VerticalAlignment = "center";
                else if (valign == Word.WdCellVerticalAlignment.wdCellAlignVerticalBottom)
                    cellParagraph.VerticalAlignment = "bottom";

                Word.ParagraphFormat format = range.ParagraphFormat;
                Word.WdParagraphAlignment alignment = format.Alignment;
                if (alignment == Word.WdParagraphAlignment.wdAlignParagraphLeft)
                    cellParagraph.Alignment = "left";
                else if (alignment == Word.WdParagraphAlignment.wdAlignParagraphCenter)
                    cellParagraph.Alignment = "center";
                else if (alignment == Word.WdParagraphAlignment.wdAlignParagraphRight)
                    cellParagraph.Alignment = "right";
                else if (alignment == Word.WdParagraphAlignment.wdAlignParagraphJustify)
                    cellParagraph.Alignment = "justify";
                // Unlike sizes, spacing accepts zero, so 0 pt before is recorded while 2000 pt is
                // dropped.
                if (IsReliableTableNumber(format.SpaceBefore, true, 1584))
                    cellParagraph.SpaceBeforePt = format.SpaceBefore;
                if (IsReliableTableNumber(format.SpaceAfter, true, 1584))
                    cellParagraph.SpaceAfterPt = format.SpaceAfter;
            } catch {
            }

            return new FormatTableFormatting {
                Enabled = true,
                ApplyToAllTables = true,
                Layout = layout,
                CellText = cellText,
                CellParagraph = cellParagraph,
                HeaderRow = headerRow
            };
        }

        /// <summary>
        /// NaN and infinities are always rejected. Zero passes only when allowZero is true, e.g.
        /// (0, false, 100) gives false and (0, true, 1584) gives true.
        /// </summary>
        private static bool IsReliableTableNumber(double value, bool allowZero, double maximum) {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return false;
            return (allowZero ? value >= 0 : value > 0) && value <= maximum;
        }

        /// <summary>
        /// A paragraph is usable only when it exists, has non-blank cleaned text, and is not inside
        /// a table, so table cells never become style samples.
        /// </summary>
        private static bool IsUsable(Word.Paragraph paragraph) {
            return paragraph != null
                && !string.IsNullOrWhiteSpace(CleanText(paragraph))
                && !WordHelper.IsRangeInTable(paragraph.Range);
        }

        private static string CleanText(Word.Paragraph paragraph) {
            // Removes paragraph marks and the table cell marker \a before trimming, so a paragraph
            // holding only its mark reads as empty.
            return (paragraph.Range.Text ?? string.Empty).Replace("\r", string.Empty).Replace("\a", string.Empty).Trim();
        }

        private static string GetStyleName(Word.Paragraph paragraph) {
            // Any exception while reading the style yields an empty name, which no candidate
            // substring can match.
            try {
                return Convert.ToString(paragraph.Range.Style) ?? string.Empty;
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Any 年, 月 or hyphen counts as a date, so a right-aligned name that contains a hyphen is
        /// treated as the date line, not the name.
        /// </summary>
        private static bool LooksLikeDate(string value) {
            return value.IndexOf("年", StringComparison.Ordinal) >= 0
                || value.IndexOf("月", StringComparison.Ordinal) >= 0
                || value.IndexOf("-", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Single spacing is reported as 1. Any other rule divides the LineSpacing points by the
        /// font size and rounds to two places, e.g. exactly 28 pt with a 14 pt font gives 2.
        /// </summary>
        private static double GetLineSpacing(Word.ParagraphFormat format, float fontSize) {
            if (format.LineSpacingRule != Word.WdLineSpacing.wdLineSpaceSingle)
                return Math.Round(format.LineSpacing / Math.Max(fontSize, 1), 2);
            return 1;
        }

        /// <summary>
        /// Justify, right and centre map by name; every other alignment, including distributed,
        /// becomes "left".
        /// </summary>
        private static string ToAlignment(Word.WdParagraphAlignment value) {
            switch (value) {
                case Word.WdParagraphAlignment.wdAlignParagraphJustify:
                    return "justify";
                case Word.WdParagraphAlignment.wdAlignParagraphRight:
                    return "right";
                case Word.WdParagraphAlignment.wdAlignParagraphCenter:
                    return "center";
                default:
                    return "left";
            }
        }

        /// <summary>
        /// The Word colour is read as an OLE colour, whose low byte is red, so 255 becomes
        /// RGB(255,0,0). A conversion failure falls back to black.
        /// </summary>
        private static string ToRgb(Word.WdColor color) {
            try {
                Color converted = ColorTranslator.FromOle((int)color);
                return string.Format("RGB({0},{1},{2})", converted.R, converted.G, converted.B);
            } catch {
                return "RGB(0,0,0)";
            }
        }
    }
}
