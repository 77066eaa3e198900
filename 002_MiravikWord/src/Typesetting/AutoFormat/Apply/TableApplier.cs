/*
 * Applies template table and caption formatting. ApplyTableAndFigureStyles first runs
 * WordTableFormatter over all tables when the options and template both ask for it, adding its
 * counts to the summary. It then styles paragraphs whose role is a figure or table caption, using
 * StyleApplier's map and live paragraph cursor. The three public per-table helpers set borders,
 * layout and a minimum row height, each replacing a null setting object with defaults.
 */
using System;
using System.Collections.Generic;
using Miravik.Common;
using Miravik.Word.Common;
using Miravik.Word.Component;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 表格与图/表题注的模板适配：表格边框、版式、行高，题注段套用题注样式。
    /// </summary>
    public static class TableApplier
    {
        /// <summary>范围是否位于表格内。</summary>
        public static bool IsRangeInsideTable(Word.Range range)
        {
            return WordHelper.IsRangeInTable(range);
        }

        /// <summary>
        /// 一键排版的“套用表格与图题样式”步骤：模板启用表格格式且选项要求时按模板排版全部表格；
        /// 再给识别为图题、表题的段落套用 FigureCaption / TableCaption 样式。
        /// </summary>
        public static void ApplyTableAndFigureStyles(Word.Document doc, DocumentStructure structure, FormatTemplate template,
            FormatOptions options, FormatSummary summary)
        {
            if (doc == null || structure == null || template == null)
            {
                return;
            }

            // Null options skip table formatting, but captions are still styled below.
            if (options != null && options.ApplyWordTableFormatting
                && template.TableFormatting != null && template.TableFormatting.Enabled)
            {
                WordTableFormatResult result = WordTableFormatter.FormatAllTables(doc, template.TableFormatting);
                if (summary != null)
                {
                    // Counts are added to the summary, so repeated calls accumulate.
                    summary.TablesFormattedCount += result.FormattedTables;
                    if (result.FailedTables > 0)
                    {
                        summary.Warnings.Add("有 " + result.FailedTables + " 个表格未能套用表格格式。");
                    }
                }
            }

            // Caption styling needs template styles and analysed paragraphs; table formatting
            // above does not.
            if (template.Styles == null || structure.Paragraphs == null)
            {
                return;
            }

            Dictionary<string, Word.Style> styleMap = StyleApplier.BuildStyleMap(doc, template.Styles);
            var cursor = new StyleApplier.LiveParagraphCursor(doc);
            foreach (ParagraphAnalysis analysis in structure.Paragraphs)
            {
                FormatPipelineSupport.PumpMessagesIfDue();
                // Unlike ReapplyParagraphStylesForRoles, there is no IsInsideContainer test, so
                // captions inside containers are styled too.
                if (analysis == null || analysis.IsEmpty
                    || (analysis.Role != ParagraphRole.FigureCaption && analysis.Role != ParagraphRole.TableCaption))
                {
                    continue;
                }

                string key = StyleApplier.MapRoleToStyleKey(analysis.Role);
                if (key == null || !styleMap.TryGetValue(key, out Word.Style style))
                {
                    continue;
                }

                Word.Paragraph paragraph = cursor.GetAt(analysis.Index);
                if (paragraph == null)
                {
                    continue;
                }

                template.Styles.TryGetValue(key, out FormatStyle config);
                try
                {
                    // Default arguments apply: Style is always assigned and the template
                    // formatting is written as direct formatting.
                    StyleApplier.ApplyStyleToParagraph(paragraph, style, config);
                    if (summary != null)
                    {
                        // A paragraph is counted only when styling raised no exception.
                        summary.StyledParagraphCount++;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("AutoFormat 题注套用样式失败(段" + analysis.Index + ")：" + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// 表格边框：内外框线为单线，线宽取模板磅值；CloseLeftRight 为 false 时左右两侧不画线（开口表）。
        /// </summary>
        public static void ApplyTableBorders(Word.Table table, FormatTableBorders borders)
        {
            if (table == null)
            {
                return;
            }

            borders = borders ?? new FormatTableBorders();
            Word.Borders tableBorders = table.Borders;
            // Borders are enabled before line styles and widths are set on them.
            tableBorders.Enable = 1;
            tableBorders.InsideLineStyle = Word.WdLineStyle.wdLineStyleSingle;
            tableBorders.InsideLineWidth = HeaderFooterApplier.ConvertLineWidthPtToEnum(borders.InsideWidthPt);
            tableBorders.OutsideLineStyle = Word.WdLineStyle.wdLineStyleSingle;
            tableBorders.OutsideLineWidth = HeaderFooterApplier.ConvertLineWidthPtToEnum(borders.OutsideWidthPt);

            // The left and right edges are cleared after the outside borders are set, because the
            // outside setting would otherwise draw them again.
            if (!borders.CloseLeftRight)
            {
                tableBorders[Word.WdBorderType.wdBorderLeft].LineStyle = Word.WdLineStyle.wdLineStyleNone;
                tableBorders[Word.WdBorderType.wdBorderRight].LineStyle = Word.WdLineStyle.wdLineStyleNone;
            }
        }

        /// <summary>
        /// 表格版式：对齐方式、按页面可用宽度百分比设首选宽度、是否允许跨页断行、表格段落段前段后。
        /// </summary>
        public static void ApplyTableLayout(Word.Table table, FormatTableLayout layout)
        {
            if (table == null)
            {
                return;
            }

            layout = layout ?? new FormatTableLayout();
            Word.Rows rows = table.Rows;
            // Values are trimmed and lower-cased, so " Center" matches. Blank or unknown values
            // leave row alignment unchanged.
            switch ((layout.TableAlignment ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "left":
                    rows.Alignment = Word.WdRowAlignment.wdAlignRowLeft;
                    break;
                case "right":
                    rows.Alignment = Word.WdRowAlignment.wdAlignRowRight;
                    break;
                case "center":
                    rows.Alignment = Word.WdRowAlignment.wdAlignRowCenter;
                    break;
            }

            // A zero or negative percent leaves the preferred width untouched; values above 100
            // are clamped, so 120 becomes 100.
            if (layout.PreferredWidthPercent > 0)
            {
                table.PreferredWidthType = Word.WdPreferredWidthType.wdPreferredWidthPercent;
                table.PreferredWidth = Math.Min(100f, layout.PreferredWidthPercent);
            }

            if (layout.AllowBreakAcrossPages.HasValue)
            {
                // Word takes −1 for true and 0 for false in this property.
                rows.AllowBreakAcrossPages = layout.AllowBreakAcrossPages.Value ? -1 : 0;
            }

            // The range's paragraph format is fetched only when at least one spacing value is set.
            if (layout.SpaceBeforePt.HasValue || layout.SpaceAfterPt.HasValue)
            {
                Word.ParagraphFormat format = table.Range.ParagraphFormat;
                if (layout.SpaceBeforePt.HasValue)
                {
                    format.SpaceBefore = (float)layout.SpaceBeforePt.Value;
                }
                if (layout.SpaceAfterPt.HasValue)
                {
                    format.SpaceAfter = (float)layout.SpaceAfterPt.Value;
                }
            }
        }

        /// <summary>
        /// 行高：每行至少为模板最小行高（厘米）。
        /// </summary>
        public static void ApplyTableRowHeight(Word.Table table, FormatTableLayout layout)
        {
            if (table == null)
            {
                return;
            }

            layout = layout ?? new FormatTableLayout();
            // A zero or negative minimum turns the row-height step off.
            if (layout.RowHeightMinCm <= 0)
            {
                return;
            }

            Word.Rows rows = table.Rows;
            // The "at least" rule lets rows with taller content still grow; the centimetre value
            // is converted to points.
            rows.HeightRule = Word.WdRowHeightRule.wdRowHeightAtLeast;
            rows.Height = StyleApplier.CentimetersToPoints(layout.RowHeightMinCm);
        }
    }
}
