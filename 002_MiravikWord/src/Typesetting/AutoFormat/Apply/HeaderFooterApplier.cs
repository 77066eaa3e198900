/*
 * This class numbers pages in the footers and protects custom footers during one-click formatting.
 * CanFormatSimpleFooter is the test used throughout: a footer passes if it holds only page-number
 * fields and page-number wording. Before formatting, Capture saves a duplicate of every paragraph
 * format in footers that fail the test. After formatting, Restore writes those formats back, and
 * Release frees the saved COM objects and empties the list, so the calls go Capture, formatting,
 * Restore, Release. ApplySimpleCenteredPageNumberFooter may first ensure a section break before
 * the body. It then restarts numbering at the body section and writes a centred PAGE field into
 * each simple primary footer from there on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 页脚页码与页脚保护：正文节起插入居中页码；已有自定义内容的页脚（文字、图形或非页码域）不改，
    /// 其段落格式在一键排版前后保存与还原。
    /// </summary>
    public static class HeaderFooterApplier
    {
        /// <summary>页码页脚中允许出现的文字：数字、连接号、空白与“第/页/共”。</summary>
        private static readonly Regex PageNumberOnlyText = new Regex(@"^[\d\s\-—–第页共/\u00A0]*$", RegexOptions.Compiled);

        /// <summary>
        /// These are the three footer kinds Capture scans. The numbering step touches only the
        /// primary footer.
        /// </summary>
        private static readonly Word.WdHeaderFooterIndex[] FooterIndexes =
        {
            Word.WdHeaderFooterIndex.wdHeaderFooterPrimary,
            Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage,
            Word.WdHeaderFooterIndex.wdHeaderFooterEvenPages
        };

        /// <summary>
        /// 磅值线宽换为 Word 线宽档位（取不小于该值的最近一档，超过 6 磅取 6 磅）。
        /// </summary>
        public static Word.WdLineWidth ConvertLineWidthPtToEnum(double widthPt)
        {
            // The result is the nearest width at or above the input. For example, 1.2 pt gives 1.5
            // pt, 0 or a negative width gives 0.25 pt, and 7 pt gives 6 pt.
            if (widthPt <= 0.25) return Word.WdLineWidth.wdLineWidth025pt;
            if (widthPt <= 0.5) return Word.WdLineWidth.wdLineWidth050pt;
            if (widthPt <= 0.75) return Word.WdLineWidth.wdLineWidth075pt;
            if (widthPt <= 1.0) return Word.WdLineWidth.wdLineWidth100pt;
            if (widthPt <= 1.5) return Word.WdLineWidth.wdLineWidth150pt;
            if (widthPt <= 2.25) return Word.WdLineWidth.wdLineWidth225pt;
            if (widthPt <= 3.0) return Word.WdLineWidth.wdLineWidth300pt;
            if (widthPt <= 4.5) return Word.WdLineWidth.wdLineWidth450pt;
            return Word.WdLineWidth.wdLineWidth600pt;
        }

        /// <summary>
        /// 页脚可以按“简单页脚”处理：为空，或只有页码域（PAGE/NUMPAGES/SECTIONPAGES）和页码修饰文字，
        /// 且没有表格与图形。checkLinkToPrevious 时，链接到前一节的页脚不单独处理（返回 false）。
        /// 读取失败时返回 false（按自定义页脚保留）。
        /// </summary>
        public static bool CanFormatSimpleFooter(Word.HeaderFooter footer, bool checkLinkToPrevious)
        {
            if (footer == null)
            {
                return false;
            }

            try
            {
                // A linked footer shows the previous section's content, so it is left to that
                // section.
                if (checkLinkToPrevious && footer.LinkToPrevious)
                {
                    return false;
                }

                // A footer that does not exist has nothing to protect and counts as simple.
                if (!footer.Exists)
                {
                    return true;
                }

                Word.Range range = footer.Range;
                // Any table, floating shape or inline picture marks the footer as custom.
                if (range.Tables.Count > 0 || range.ShapeRange.Count > 0 || range.InlineShapes.Count > 0)
                {
                    return false;
                }

                // A single field of any other type, such as a DATE field, marks the footer as
                // custom.
                foreach (Word.Field field in range.Fields)
                {
                    Word.WdFieldType type = field.Type;
                    if (type != Word.WdFieldType.wdFieldPage
                        && type != Word.WdFieldType.wdFieldNumPages
                        && type != Word.WdFieldType.wdFieldSectionPages)
                    {
                        return false;
                    }
                }

                // Paragraph marks and cell markers are removed before matching. "第 3 页 共 10 页" and
                // "- 3 -" pass, "Page 3" fails on its letters, and empty text passes.
                string text = (range.Text ?? string.Empty).Replace("\r", string.Empty).Replace("\a", string.Empty);
                return PageNumberOnlyText.IsMatch(text);
            }
            catch
            {
                // Any exception while reading the footer makes it count as custom, so it is kept
                // unchanged.
                return false;
            }
        }

        /// <summary>
        /// 一键排版前保存各节自定义页脚（不能按简单页脚处理的）中每个段落的格式副本。
        /// </summary>
        public static List<KeyValuePair<Word.Paragraph, Word.ParagraphFormat>> CaptureProtectedFooterParagraphFormats(Word.Document doc)
        {
            var result = new List<KeyValuePair<Word.Paragraph, Word.ParagraphFormat>>();
            if (doc == null)
            {
                return result;
            }

            try
            {
                foreach (Word.Section section in doc.Sections)
                {
                    foreach (Word.WdHeaderFooterIndex index in FooterIndexes)
                    {
                        Word.HeaderFooter footer = section.Footers[index];
                        // From section 2 onward, linked footers are skipped here because their
                        // content belongs to the previous section. Section 1 has nothing to link
                        // to.
                        if (footer == null || !footer.Exists || CanFormatSimpleFooter(footer, section.Index > 1))
                        {
                            continue;
                        }

                        foreach (Word.Paragraph paragraph in footer.Range.Paragraphs)
                        {
                            // Duplicate makes a standalone copy, so later formatting of the
                            // paragraph does not change the saved value. The paragraph itself is
                            // kept as the key for restoring.
                            result.Add(new KeyValuePair<Word.Paragraph, Word.ParagraphFormat>(paragraph, paragraph.Format.Duplicate));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If an error occurs partway, whatever was collected so far is still returned.
                LogHelper.Warning("AutoFormat 保存自定义页脚格式失败：" + ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// 一键排版后把自定义页脚段落的格式还原为排版前保存的副本；还原失败的段落计入警告。
        /// </summary>
        public static void RestoreProtectedFooterParagraphFormats(List<KeyValuePair<Word.Paragraph, Word.ParagraphFormat>> formats,
            FormatOptions options, FormatSummary summary)
        {
            if (formats == null || formats.Count == 0)
            {
                return;
            }

            int failed = 0;
            foreach (KeyValuePair<Word.Paragraph, Word.ParagraphFormat> item in formats)
            {
                try
                {
                    // Each paragraph is restored separately, so one failure does not stop the
                    // rest.
                    item.Key.Format = item.Value;
                }
                catch (Exception ex)
                {
                    failed++;
                    LogHelper.Warning("AutoFormat 还原自定义页脚段落格式失败：" + ex.Message, ex);
                }
            }

            if (failed > 0 && summary != null)
            {
                summary.Warnings.Add("有 " + failed + " 个自定义页脚段落的格式未能还原。");
            }
        }

        /// <summary>
        /// 释放保存的段落与格式副本并清空列表。
        /// </summary>
        public static void ReleaseProtectedFooterParagraphFormats(List<KeyValuePair<Word.Paragraph, Word.ParagraphFormat>> formats)
        {
            if (formats == null)
            {
                return;
            }

            foreach (KeyValuePair<Word.Paragraph, Word.ParagraphFormat> item in formats)
            {
                // Both the format copy and the paragraph reference are released. The list is then
                // cleared, so it cannot be restored a second time.
                Release(item.Value);
                Release(item.Key);
            }
            formats.Clear();
        }

        /// <summary>
        /// 正文起另起一节（需要时插入分节符，outcome 说明插入方式），从正文节开始页码从 1 起，
        /// 各节能按简单页脚处理的主页脚写入居中的 PAGE 域；封面/目录节的页脚不受影响。
        /// </summary>
        public static void ApplySimpleCenteredPageNumberFooter(Word.Document doc, DocumentStructure structure,
            FormatOptions options, FormatSummary summary, out BodySectionBreakOutcome outcome)
        {
            // outcome stays NotApplicable whenever the section-break step does not run.
            outcome = BodySectionBreakOutcome.NotApplicable;
            if (doc == null)
            {
                return;
            }

            // A null options object is replaced by defaults.
            options = options ?? new FormatOptions();
            int bodyStart = -1;
            if (options.InsertBodySectionBreakForHeaderFooter && structure != null)
            {
                DocumentSectionBreakHelper.EnsureBodySectionBreakBeforeHeaderFooter(doc, structure, options, out bodyStart, out outcome);
            }

            // If the break step is skipped, bodyStart stays -1 and numbering covers the document
            // from section 1 with no unlinking. If the lookup fails, section 1 is used as well.
            int bodySectionIndex = 1;
            if (bodyStart >= 0)
            {
                try
                {
                    bodySectionIndex = doc.Range(bodyStart, bodyStart).Sections[1].Index;
                }
                catch
                {
                    bodySectionIndex = 1;
                }
            }

            int formatted = 0;
            int preserved = 0;
            int sectionCount = doc.Sections.Count;
            for (int i = bodySectionIndex; i <= sectionCount; i++)
            {
                Word.Section section = doc.Sections[i];
                Word.HeaderFooter footer = section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                // The body footer is unlinked and restarted only when sections come before it.
                // When the body starts in section 1, nothing is unlinked and numbering is not
                // restarted.
                if (i == bodySectionIndex && i > 1)
                {
                    // The body footer stops following the cover/TOC footer and counts pages from 1.
                    footer.LinkToPrevious = false;
                    footer.PageNumbers.RestartNumberingAtSection = true;
                    footer.PageNumbers.StartingNumber = 1;
                }

                // The body section itself is never skipped here. For example, with the body in
                // section 3 of 5, section 3 restarts at 1, and sections 4 and 5 are skipped if
                // they are still linked to it.
                bool linkedToPrevious = i > bodySectionIndex && footer.LinkToPrevious;
                if (linkedToPrevious)
                {
                    continue;
                }

                // false is passed because links were already handled above.
                if (!CanFormatSimpleFooter(footer, false))
                {
                    preserved++;
                    continue;
                }

                WriteCenteredPageField(footer);
                formatted++;
            }

            if (preserved > 0 && summary != null)
            {
                summary.Warnings.Add("有 " + preserved + " 个自定义页脚已保留，未写入页码。");
            }
            LogHelper.Info("[AutoFormat] 页脚页码：正文自第 " + bodySectionIndex + " 节起，写入 " + formatted + " 节，保留 " + preserved + " 节");
        }

        /// <summary>
        /// The footer text is cleared, the paragraph is centred with no first-line indent, and a
        /// PAGE field is added at the collapsed start, so the footer holds only that field.
        /// </summary>
        private static void WriteCenteredPageField(Word.HeaderFooter footer)
        {
            Word.Range range = footer.Range;
            range.Text = string.Empty;
            range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
            range.ParagraphFormat.FirstLineIndent = 0;
            range.ParagraphFormat.CharacterUnitFirstLineIndent = 0;
            range.Collapse(Word.WdCollapseDirection.wdCollapseStart);
            range.Fields.Add(range, Word.WdFieldType.wdFieldPage);
        }

        /// <summary>
        /// Null and non-COM objects are ignored. Release errors are swallowed so cleanup continues
        /// with the next item.
        /// </summary>
        private static void Release(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch
            {
            }
        }
    }
}
