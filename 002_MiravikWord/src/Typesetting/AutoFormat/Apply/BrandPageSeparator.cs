/*
 * Puts the brand section on a page of its own by inserting a manual page break in front of its
 * first paragraph. The analyzed structure supplies the brand start as an index into its paragraph
 * list, and that entry's Index gives the Word paragraph number. The public method first looks for
 * a break character directly before that paragraph. It then compares the page numbers Word reports
 * for the paragraph and the one before it, and inserts a break only when the brand paragraph is
 * not already on a later page. Errors from the Word calls are logged as warnings and do not
 * propagate.
 */
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Miravik.Word.Typesetting.AutoFormat.Template;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    /// <summary>
    /// 宣传区独立成页:宣传区段首前如果直接接在正文最后一段之后,则在两者之间
    /// 插入分页符,使宣传区从新的一页开始。
    /// </summary>
    public static class BrandPageSeparator
    {
        public static void EnsureBrandPageOnSeparatePage(Document doc, DocumentStructure structure)
        {
            // A negative start index means no brand section was detected, so there is nothing to
            // separate.
            if (doc == null || structure == null || structure.BrandPageStartIndex < 0)
            {
                return;
            }

            if (structure.Paragraphs == null ||
                structure.BrandPageStartIndex >= structure.Paragraphs.Count)
            {
                return;
            }

            ParagraphAnalysis firstBrand = structure.Paragraphs[structure.BrandPageStartIndex];
            // Word paragraph numbers are 1-based. When the analysis has no positive Index, the
            // 0-based list position is shifted by one, so list position 40 maps to Word paragraph
            // 41.
            int firstBrandWordIndex = firstBrand != null && firstBrand.Index > 0
                ? firstBrand.Index
                : structure.BrandPageStartIndex + 1;

            // Paragraph 1 has no preceding paragraph to separate from.
            if (firstBrandWordIndex <= 1)
            {
                return;
            }

            try
            {
                int totalParagraphs = doc.Paragraphs != null ? doc.Paragraphs.Count : 0;
                if (totalParagraphs <= 0 || firstBrandWordIndex > totalParagraphs)
                {
                    return;
                }

                // This check runs first so that a second break is not stacked on one that is
                // already in the document.
                if (HasPageBreakBeforeParagraph(doc, firstBrandWordIndex))
                {
                    LogHelper.Info("[AutoFormat][宣传页] 宣传首段前已有分页/分节,跳过独立成页 | WordIdx=" +
                        firstBrandWordIndex);
                    return;
                }

                int previousWordIndex = firstBrandWordIndex - 1;
                int firstBrandPageNumber = TryGetActiveEndPageNumber(doc, firstBrandWordIndex);
                int previousParagraphPageNumber = TryGetActiveEndPageNumber(doc, previousWordIndex);

                bool shouldInsertBreak;
                // The helper returns 0 when Word cannot report a page, and the comparison decides
                // only when both pages are known. If the brand paragraph is on the same page as
                // the previous paragraph or an earlier one, the two share a page. Otherwise the
                // fallback inserts a break whenever the brand paragraph is among the last 30
                // paragraphs or later. With 200 paragraphs, index 170 or later qualifies and 169
                // does not.
                if (firstBrandPageNumber > 0 && previousParagraphPageNumber > 0)
                {
                    shouldInsertBreak = firstBrandPageNumber <= previousParagraphPageNumber;
                }
                else
                {
                    shouldInsertBreak = firstBrandWordIndex >= totalParagraphs - 30;
                }

                if (!shouldInsertBreak)
                {
                    LogHelper.Info("[AutoFormat][宣传页] 宣传首段已在独立物理页,无需插入分页 | WordIdx=" +
                        firstBrandWordIndex + " | 宣传页码=" + firstBrandPageNumber + " | 前段页码=" + previousParagraphPageNumber);
                    return;
                }

                // Collapsing to the start places the break before the paragraph's first character
                // instead of replacing its text.
                Range firstBrandRange = doc.Paragraphs[firstBrandWordIndex].Range;
                object collapseStart = WdCollapseDirection.wdCollapseStart;
                firstBrandRange.Collapse(ref collapseStart);
                object wdBreakPage = WdBreakType.wdPageBreak;
                firstBrandRange.InsertBreak(ref wdBreakPage);

                LogHelper.Info("[AutoFormat][宣传页] 已插入分页符使宣传区独立成页 | WordIdx=" +
                    firstBrandWordIndex + " | 前段WordIdx=" + previousWordIndex);
            }
            catch (System.Exception ex)
            {
                LogHelper.Warning("[AutoFormat][宣传页] 独立成页失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Reports whether the single character just before the paragraph is control character 12
        /// or 14, which the caller's log treats as an existing page or section break. It returns
        /// false at the start of the document and on any Word error, so a failed check leads to the
        /// page-number comparison and not to an abort.
        /// </summary>
        private static bool HasPageBreakBeforeParagraph(Document doc, int wordParagraphIndex)
        {
            try
            {
                Range paraRange = doc.Paragraphs[wordParagraphIndex].Range;
                if (paraRange == null)
                {
                    return false;
                }

                // The check works on a duplicate so the paragraph's own range is untouched while
                // the copy is collapsed and widened by one character backwards.
                Range beforeRange = paraRange.Duplicate;
                object collapseStart = WdCollapseDirection.wdCollapseStart;
                beforeRange.Collapse(ref collapseStart);
                if (beforeRange.Start <= 0)
                {
                    return false;
                }
                object charUnit = WdUnits.wdCharacter;
                object oneCharBack = -1;
                beforeRange.MoveStart(ref charUnit, ref oneCharBack);

                string beforeText = beforeRange.Text ?? string.Empty;
                return beforeText.IndexOf((char)12) >= 0
                    || beforeText.IndexOf((char)14) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the page number Word reports for the end of the paragraph's range. It returns 0
        /// for an index below 1, a missing paragraph or any exception, and callers read 0 as
        /// unknown.
        /// </summary>
        private static int TryGetActiveEndPageNumber(Document doc, int wordParagraphIndex)
        {
            try
            {
                if (doc == null || wordParagraphIndex <= 0)
                    return 0;

                Paragraph paragraph = doc.Paragraphs[wordParagraphIndex];
                if (paragraph == null || paragraph.Range == null)
                    return 0;

                return (int)paragraph.Range.get_Information(WdInformation.wdActiveEndPageNumber);
            }
            catch
            {
                return 0;
            }
        }
    }
}
