/*
 * Manages page and section boundaries in a Word document through Interop. It detects whether a
 * paragraph ends its section, strips page breaks that duplicate a following section break, and
 * trims blank paragraphs and breaks at the document end to pull content back onto fewer pages. It
 * also runs a front-matter pass that places section breaks between cover, table of contents and
 * body. That pass binds the body title, TOC end and cover end into one FrontMatterBoundaries
 * object, which the TOC-to-body step and then the cover step share and update. Anchors are rebound
 * after each change, because paragraph objects and offsets shift when text is inserted or deleted.
 * Most COM reads sit in try/catch, so a failed property read falls back to a default instead of
 * ending the pass.
 */
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Miravik.Common;
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    public static partial class DocumentSectionBreakHelper
    {
        /// <summary>
        /// Clears a page break that would sit directly in front of a section break. It acts only
        /// when the next paragraph ends its section. It then turns off PageBreakBefore and removes
        /// a trailing or a leading page-break character from this paragraph. If Next() throws, next
        /// stays null and the method returns without changing anything.
        /// </summary>
        private static void TryStripRedundantPageBreakBeforeFollowingSectionBreak(Paragraph pageBreakParagraph)
        {
            if (pageBreakParagraph == null)
            {
                return;
            }

            Paragraph next = null;
            try
            {
                next = pageBreakParagraph.Next();
            }
            catch
            {
            }

            // A paragraph not followed by a section-ending paragraph keeps its page break, because
            // here that break is the only break between the two paragraphs.
            if (next == null || !ParagraphEndsWithSectionBreak(next))
            {
                return;
            }

            bool changed = false;
            try
            {
                // PageBreakBefore is an int in the interop, so any nonzero value counts as set and
                // 0 clears it.
                if (pageBreakParagraph.Format.PageBreakBefore != 0)
                {
                    pageBreakParagraph.Format.PageBreakBefore = 0;
                    changed = true;
                }
            }
            catch
            {
            }

            // Trailing and leading page-break characters are checked separately, so a paragraph
            // carrying either form loses it. Each removal sets changed for the verbose log.
            if (ParagraphHasTrailingPageBreak(pageBreakParagraph))
            {
                RemoveTrailingPageBreakChar(pageBreakParagraph);
                changed = true;
            }

            if (DocumentStructureAnalyzer.HasLeadingPageBreakChar(SafeRawParagraphText(pageBreakParagraph)))
            {
                RemoveLeadingPageBreakChar(pageBreakParagraph);
                changed = true;
            }

            if (changed && AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.TocDetail(
                    "删空·剥除分节符前冗余分页符 | Start=" + pageBreakParagraph.Range.Start);
            }
        }

        /// <summary>
        /// Reports whether a paragraph is a section boundary that front-matter cleanup must keep. A
        /// null paragraph gives false. A non-null paragraph gives true when it ends its section.
        /// That includes a paragraph opening section 2 of a document with three or more sections
        /// that also ends its section. If reading the document throws, doc stays null and only the
        /// plain section-end test is made.
        /// </summary>
        private static bool IsProtectedFrontMatterSectionBoundaryParagraph(Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return false;
            }

            Document doc = null;
            try
            {
                doc = paragraph.Range.Document;
            }
            catch
            {
            }

            if (doc != null && doc.Sections != null && doc.Sections.Count >= 3 &&
                IsFirstParagraphOfDocumentSection(paragraph, 2) && ParagraphEndsWithSectionBreak(paragraph))
            {
                return true;
            }

            if (ParagraphEndsWithSectionBreak(paragraph))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tests whether the paragraph starts no later than one position past the start of the
        /// given 1-based section. For example, a section starting at 120 accepts paragraph starts
        /// up to 121. Only this upper bound is checked, so a paragraph starting earlier in the
        /// document also yields true. An index below 1, an index above the section count, or a COM
        /// error gives false.
        /// </summary>
        private static bool IsFirstParagraphOfDocumentSection(Paragraph paragraph, int oneBasedSectionIndex)
        {
            if (paragraph == null || oneBasedSectionIndex < 1)
            {
                return false;
            }

            try
            {
                Document doc = paragraph.Range.Document;
                if (doc?.Sections == null || doc.Sections.Count < oneBasedSectionIndex)
                {
                    return false;
                }

                int nodeStart = doc.Sections[oneBasedSectionIndex].Range.Start;
                return paragraph.Range.Start <= nodeStart + 1;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Thin alias, so callers in this class share the one section-end rule below.
        /// </summary>
        private static bool ParagraphEndsWithSectionBreak(Paragraph paragraph)
        {
            return ParagraphRangeEndsWithSectionBreak(paragraph);
        }

        /// <summary>
        /// 段落所在 Range 在末尾若含「下一节起始」标记，Word 会将其计入前一小节。
        /// Paragraph.Next 沿正文流，封面末与目录末并列小节时易跳过真实分界。
        /// 这里以本段 Range.End 是否触达<b>所在小节</b> Range.End 为准；非正文 Story 与文档最后一节一律视为无分节符。
        /// </summary>
        public static bool ParagraphRangeEndsWithSectionBreak(Paragraph paragraph)
        {
            if (paragraph == null) return false;

            try
            {
                Range range = paragraph.Range;
                // An empty or inverted range cannot contain a paragraph mark, let alone a section
                // mark.
                if (range == null || range.End <= range.Start) return false;
                // 只有正文 Story 才有合法的节分界；脚注/批注/页眉等 Story 内段落的
                // Range.Sections(1) 会对齐到正文 Story 的节末，此处直接排除。
                if (range.StoryType != WdStoryType.wdMainTextStory) return false;

                // Sections[1] is the first section the range touches, and its Index is 1-based.
                Section section = range.Sections[1];
                // Index equal to Count is the last section. That section ends with the document's
                // final paragraph mark rather than a section break, so it reports false.
                if (section.Index >= range.Document.Sections.Count)
                {
                    return false;
                }

                // A paragraph whose end reaches the section's end is that section's final
                // paragraph, and its mark is the section break. For example, a section range 0–500
                // and a paragraph range 480–500 give true, while 300–480 gives false.
                int sectionBodyEnd = section.Range.End;
                return range.End >= sectionBodyEnd;
            }
            catch
            {
                // Any COM error reports true, so every caller in this class treats an unreadable
                // paragraph as one that ends its section.
                return true;
            }
        }

        /// <summary>
        /// Decides whether a paragraph shows no visible text, and treats null as empty. A non-empty
        /// trimmed text from the analyzer returns false at once. Otherwise the raw Range.Text is
        /// scanned, skipping only paragraph marks, line feeds, cell marks, manual line breaks, page
        /// breaks, spaces, tabs, no-break spaces, zero-width spaces and BOM. For example, raw text
        /// "\f\r" contains only skipped characters and yields true, while "\f x\r" yields false.
        /// </summary>
        private static bool IsParagraphTextVisuallyEmpty(Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return true;
            }

            string trimmed = SafeTrimParagraphText(paragraph);
            if (!string.IsNullOrEmpty(trimmed))
            {
                return false;
            }

            try
            {
                string raw = paragraph.Range.Text ?? string.Empty;
                if (string.IsNullOrEmpty(raw))
                {
                    return true;
                }

                for (int i = 0; i < raw.Length; i++)
                {
                    char ch = raw[i];
                    if (ch == '\r' || ch == '\n' || ch == '\a' || ch == '\v' || ch == '\f' ||
                        ch == ' ' || ch == '\t' || ch == '\u00A0' || ch == '\u200B' ||
                        ch == '\uFEFF')
                    {
                        continue;
                    }

                    return false;
                }

                return true;
            }
            catch
            {
                // This point is reached only with an empty trimmed text, so a COM error during the
                // raw scan returns true.
                return string.IsNullOrEmpty(trimmed);
            }
        }

        /// <summary>
        /// Returns the page number of the range's active end, which for a paragraph range is its
        /// end, so a paragraph spanning pages 3–4 reports 4. Information returns an object, hence
        /// the cast. Null input or a COM error gives -1.
        /// </summary>
        private static int ReadParagraphPageNumber(Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return -1;
            }

            try
            {
                return (int)paragraph.Range.Information[WdInformation.wdActiveEndPageNumber];
            }
            catch
            {
                return -1;
            }
        }

        private static string SafeTrimParagraphText(Paragraph paragraph)
        {
            return DocumentStructureAnalyzer.SafeGetParagraphText(paragraph);
        }

        /// <summary>
        /// Unlike SafeTrimParagraphText, this returns Range.Text as is, including control
        /// characters such as a leading page-break character that HasLeadingPageBreakChar looks
        /// for. A null paragraph, a null range or a COM error gives an empty string.
        /// </summary>
        private static string SafeRawParagraphText(Paragraph paragraph)
        {
            try
            {
                return paragraph?.Range?.Text ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string SafeGetParagraphStyleNameLocal(Paragraph paragraph)
        {
            return DocumentStructureAnalyzer.SafeGetParagraphStyleName(paragraph);
        }

        /// <summary>
        /// 将溢出到额外物理页的末尾内容压回固定页数（默认 1 页），用于论文等需严禁溢页的场景。
        /// 多页文档（页数大于 2）：不再反复 Repaginate；仅执行文末清理。
        /// </summary>
        /// <returns>压页造成的变更步数（用于把 IsDirty 传出 Execute）。</returns>
        public static int RemoveTrailingBlankPages(Document doc)
        {
            if (doc == null)
            {
                return 0;
            }

            // A failed count leaves 0, which keeps the document below the large-document threshold
            // and sends it down the page-count path.
            int totalParagraphCount = 0;
            try
            {
                totalParagraphCount = doc.Paragraphs.Count;
            }
            catch
            {
            }

            if (totalParagraphCount > TrailingBlankLargeDocumentParagraphThreshold)
            {
                // 大文档：避免多轮 Repaginate 长时间占用 COM
                LogHelper.Info(
                    "[AutoFormat][末尾空白页] 大文档(段数=" + totalParagraphCount + ") | 跳过重排,仅一轮文末清理");
                // Large documents return after this single pass; no page count is read for them.
                int fastCleanup = RunTrailingEndCleanupPass(doc);
                LogHelper.Info("[AutoFormat][末尾空白页] 大文档模式结束 | 清理操作=" + fastCleanup);
                return fastCleanup;
            }

            // ComputeStatistics reports the page count Word currently holds without forcing a
            // repaginate. A failure gives 0, which enters the short-document loop, where the first
            // page check ends it at once.
            int pagesWithoutRepaginate = TryReadDocumentPageCountWithoutRepaginate(doc);
            LogHelper.Info(
                "[AutoFormat][末尾空白页] 入口 | 段数=" + totalParagraphCount
                + " | 页数(未 Repaginate)=" + pagesWithoutRepaginate);

            int totalCleanupOperations = 0;
            // Three or more pages get one cleanup pass and return. For example, 5 pages leads to
            // one RunTrailingEndCleanupPass whose count is returned.
            if (pagesWithoutRepaginate > 2)
            {
                // 多页正文：每轮都 Repaginate 极易卡死或抛 COM，仅做一轮无 Repaginate 的文末清理。
                totalCleanupOperations = RunTrailingEndCleanupPass(doc);
                LogHelper.Info(
                    "[AutoFormat][末尾空白页] 多页模式结束 | 清理操作=" + totalCleanupOperations +
                    " (未调用 Repaginate)");
                return totalCleanupOperations;
            }

            // One or two pages alternate cleanup and Repaginate up to
            // TrailingBlankPageCleanupMaxIterations rounds. The loop stops when the count reaches
            // one page or a pass removes nothing. For example, 2 pages, a pass removing 3 items,
            // then a repaginated count of 1 ends the loop and returns 3.
            for (int iteration = 0; iteration < TrailingBlankPageCleanupMaxIterations; iteration++)
            {
                int pageCountBeforeCleanup = TryReadDocumentPageCountWithoutRepaginate(doc);
                if (pageCountBeforeCleanup <= 1)
                {
                    LogHelper.Info(
                        "[AutoFormat][末尾空白页] 短文档已达 1 页,轮次=" + (iteration + 1));
                    break;
                }

                LogHelper.Info(
                    "[AutoFormat][末尾空白页] 短文档轮次 " + (iteration + 1)
                    + " | 页数(未 Repaginate)=" + pageCountBeforeCleanup);

                int cleanupOperations = RunTrailingEndCleanupPass(doc);
                totalCleanupOperations += cleanupOperations;

                // A pass with no removals leaves the layout as it was, so another Repaginate could
                // not lower the page count.
                if (cleanupOperations == 0)
                {
                    LogHelper.Info(
                        "[AutoFormat][末尾空白页] 短文档无更多可清理项,轮次=" + (iteration + 1));
                    break;
                }

                // The variable is reused for the post-Repaginate count, and only this value
                // decides whether another round runs.
                pageCountBeforeCleanup = ReadDocumentPageCountWithRepaginate(doc);
                LogHelper.Info("[AutoFormat][末尾空白页] 短文档 Repaginate 后页数=" + pageCountBeforeCleanup);
                if (pageCountBeforeCleanup <= 1)
                {
                    break;
                }
            }

            LogHelper.Info(
                "[AutoFormat][末尾空白页] 短文档模式结束 | 清理操作=" + totalCleanupOperations);
            return totalCleanupOperations;
        }

        /// <summary>
        /// 轻量压页：仅文末清理，<b>不调用 Repaginate</b>（避免 AutoFrontMatter 等冗余二次排版）。
        /// </summary>
        public static int RemoveTrailingBlankPagesLightweight(Document doc)
        {
            if (doc == null)
            {
                return 0;
            }

            // The paragraph count is read only for the log line. Unlike RemoveTrailingBlankPages,
            // this path neither branches on size nor loops.
            int totalParagraphCount = 0;
            try
            {
                totalParagraphCount = doc.Paragraphs.Count;
            }
            catch
            {
            }

            LogHelper.Info("[AutoFormat][末尾空白页] 轻量入口 | 段数=" + totalParagraphCount + " | 不执行短文档压页循环");
            int cleanupOperations = RunTrailingEndCleanupPass(doc);
            LogHelper.Info("[AutoFormat][末尾空白页] 轻量模式结束 | 清理操作=" + cleanupOperations);
            return cleanupOperations;
        }

        /// <summary>
        /// Runs one end-of-document pass. It first deletes trailing removable empty paragraphs,
        /// then strips page-break settings and characters from the last and penultimate paragraphs.
        /// The order lets break stripping act on whatever paragraph remains last after the
        /// deletions. Returns the sum of both counts, which the public callers pass on as their
        /// change count.
        /// </summary>
        private static int RunTrailingEndCleanupPass(Document doc)
        {
            int removedEmpty = RemoveTrailingEmptyParagraphsAtEnd(doc);
            int strippedPageBreaks = TryStripTrailingBreaksOnDocumentEnd(doc);
            if (removedEmpty > 0 || strippedPageBreaks > 0)
            {
                LogHelper.Info(
                    "[AutoFormat][末尾空白页] 本轮删空段=" + removedEmpty
                    + " | 剥分页=" + strippedPageBreaks);
            }

            return removedEmpty + strippedPageBreaks;
        }

        /// <summary>
        /// 删除文档末尾连续的「可删空白段」。
        /// Word 删除末段后可能自动重建空段，每次删除后复核段落数以避免死循环。
        /// </summary>
        private static int RemoveTrailingEmptyParagraphsAtEnd(Document doc)
        {
            int totalRemoved = 0;

            // totalRemoved is the loop counter. It is incremented only when an iteration
            // completes, that is after a delete that lowered the paragraph count, so any break
            // leaves it equal to the completed deletions.
            for (; totalRemoved < TrailingBlankMaxParagraphDeletesPerPass; totalRemoved++)
            {
                int paragraphCountBeforeDelete;
                try
                {
                    paragraphCountBeforeDelete = doc.Paragraphs.Count;
                }
                catch
                {
                    break;
                }

                // A Word document keeps at least one paragraph, so deletion stops at one.
                if (paragraphCountBeforeDelete <= 1)
                {
                    break;
                }

                Paragraph last;
                try
                {
                    last = doc.Paragraphs.Last;
                }
                catch
                {
                    break;
                }

                if (!IsRemovableEmptyParagraph(last))
                {
                    break;
                }

                // Holds the pre-delete count; a delete counts as effective only if fewer
                // paragraphs than this remain.
                int expectedParagraphCountAfterDelete = paragraphCountBeforeDelete;

                if (!TryDeleteEmptyParagraph(doc, last, "RemoveTrailingEmptyParagraphsAtEnd"))
                {
                    break;
                }

                int paragraphCountAfterDelete;
                try
                {
                    paragraphCountAfterDelete = doc.Paragraphs.Count;
                }
                catch
                {
                    break;
                }

                // If Word recreates a final empty paragraph, the count does not fall. Stopping
                // here keeps the loop from deleting and recreating the same paragraph until the
                // cap.
                if (paragraphCountAfterDelete >= expectedParagraphCountAfterDelete)
                {
                    LogHelper.Warning(
                        "[AutoFormat][末尾空白页] 文末空段删除未减少段落数,已中止以防 Word 末段重建导致循环");
                    break;
                }
            }

            // Reaching the cap means every allowed delete succeeded and the next last paragraph
            // was never examined; a later pass may continue from there.
            if (totalRemoved >= TrailingBlankMaxParagraphDeletesPerPass)
            {
                LogHelper.Warning(
                    "[AutoFormat][末尾空白页] 删空段达到上限 " + TrailingBlankMaxParagraphDeletesPerPass + ",已中止以防死循环");
            }

            return totalRemoved;
        }

        /// <summary>
        /// Strips break formatting from the document end. When the last paragraph shows no visible
        /// text, PageBreakBefore and a leading page-break character are removed from it. A trailing
        /// page-break character is then removed from the last paragraph and from the penultimate
        /// one. Each change adds one to the returned count, so the result ranges from 0 to 4.
        /// </summary>
        private static int TryStripTrailingBreaksOnDocumentEnd(Document doc)
        {
            int strippedCount = 0;
            int paragraphCount;
            try
            {
                paragraphCount = doc.Paragraphs.Count;
            }
            catch
            {
                return 0;
            }

            if (paragraphCount < 1)
            {
                return 0;
            }

            Paragraph last;
            try
            {
                // Paragraphs is 1-based, so paragraphCount indexes the last paragraph.
                last = doc.Paragraphs[paragraphCount];
            }
            catch
            {
                return 0;
            }

            if (last == null)
            {
                return 0;
            }

            // The final paragraph lies in the last section, for which the check reports false.
            // This early return therefore happens when the range cannot be read and the check
            // falls back to true.
            if (ParagraphEndsWithSectionBreak(last))
            {
                return 0;
            }

            // PageBreakBefore and a leading break are stripped only from a visually empty
            // paragraph; a paragraph with text keeps them and still starts on its new page.
            if (IsParagraphTextVisuallyEmpty(last))
            {
                try
                {
                    if (last.Format != null && last.Format.PageBreakBefore != 0)
                    {
                        last.Format.PageBreakBefore = 0;
                        strippedCount++;
                    }
                }
                catch
                {
                }

                if (DocumentStructureAnalyzer.HasLeadingPageBreakChar(SafeRawParagraphText(last)))
                {
                    RemoveLeadingPageBreakChar(last);
                    strippedCount++;
                }
            }

            // A trailing page-break character on the last paragraph is removed whether or not the
            // paragraph has text, since no content follows it.
            if (ParagraphHasTrailingPageBreak(last))
            {
                RemoveTrailingPageBreakChar(last);
                strippedCount++;
            }

            // A trailing break on the penultimate paragraph would push the last paragraph onto a
            // new page, so that break is removed as well.
            if (paragraphCount >= 2)
            {
                Paragraph penultimate;
                try
                {
                    penultimate = doc.Paragraphs[paragraphCount - 1];
                }
                catch
                {
                    penultimate = null;
                }

                if (penultimate != null && ParagraphHasTrailingPageBreak(penultimate))
                {
                    RemoveTrailingPageBreakChar(penultimate);
                    strippedCount++;
                }
            }

            return strippedCount;
        }

        private static int TryReadDocumentPageCountWithoutRepaginate(Document doc)
        {
            if (doc == null)
            {
                return 0;
            }

            try
            {
                // Type.Missing fills the optional IncludeFootnotesAndEndnotes argument of the
                // interop call.
                return doc.ComputeStatistics(WdStatistic.wdStatisticPages, Type.Missing);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Forces a repaginate, then reads the page count. Pagination is switched on first and the
        /// earlier setting is restored in finally. paginationWasChanged is set only after the
        /// original value has been read, so a failed read skips the restore instead of writing the
        /// default.
        /// </summary>
        private static int ReadDocumentPageCountWithRepaginate(Document doc)
        {
            if (doc == null)
            {
                return 0;
            }

            Application app = null;
            bool paginationWasChanged = false;
            bool paginationOriginal = true;
            try
            {
                app = doc.Application;
            }
            catch
            {
            }

            if (app != null)
            {
                try
                {
                    paginationOriginal = app.Options.Pagination;
                    paginationWasChanged = true;
                    // 后台压缩时关闭 Pagination 会抛 COM（「无法实现指定的操作」）且无法恢复，
                    // 固定保持开启分页，直接做 Repaginate。
                    app.Options.Pagination = true;
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("[AutoFormat][末尾空白页] 临时打开 Pagination 失败:" + ex.Message, ex);
                }
            }

            try
            {
                try
                {
                    doc.Repaginate();
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("[AutoFormat][末尾空白页] Repaginate 失败:" + ex.Message, ex);
                }

                // Reached even when Repaginate failed, so the result is whatever page count Word
                // holds at that moment, or 0 on a read failure.
                return TryReadDocumentPageCountWithoutRepaginate(doc);
            }
            finally
            {
                // A failed restore is ignored, so the page count read above is still returned.
                if (app != null && paginationWasChanged)
                {
                    try
                    {
                        app.Options.Pagination = paginationOriginal;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Runs the front-matter pass once. It binds the body title, TOC end and cover end, then
        /// applies the TOC-to-body boundary. When a cover was found and options.DetectCover is set,
        /// it re-resolves the cover and TOC anchors and applies the cover boundary.
        /// mutationFromRange starts at int.MaxValue and drops to the lowest start touched by an
        /// insert, which the cover rebind receives. Returns the count of empty-paragraph cleanups,
        /// and the out flags report whether each boundary got a new section break.
        /// </summary>
        private static int ApplyAutoTocFrontMatterPipelineOnce(
            Document doc,
            DocumentStructure structure,
            FormatOptions options,
            out bool coverSectionInserted,
            out bool tocEndSectionInserted,
            string stepLabel)
        {
            coverSectionInserted = false;
            tocEndSectionInserted = false;
            if (doc == null || structure == null)
            {
                return 0;
            }

            if (options == null)
            {
                // A null options argument is replaced by a default FormatOptions, so the steps
                // below can read it without null checks.
                options = new FormatOptions();
            }

            string pipelineStep = stepLabel ?? "前辅文";
            var pipelineTotal = Stopwatch.StartNew();
            var bindTimer = Stopwatch.StartNew();
            FrontMatterBoundaries bounds;
            // Without a resolved body title neither boundary has an anchor, so the pass returns 0
            // with both flags false.
            if (!TryBindFrontMatterBoundaries(doc, structure, options, out bounds))
            {
                bindTimer.Stop();
                LogHelper.Info("[Perf][AutoFormat][前辅文] Bind 失败 耗时 " + bindTimer.ElapsedMilliseconds + " ms | Step=" + pipelineStep);
                return 0;
            }
            bindTimer.Stop();
            LogHelper.Info("[Perf][AutoFormat][前辅文] Bind 耗时 " + bindTimer.ElapsedMilliseconds
                + " ms | Step=" + pipelineStep
                + " | HasToc=" + bounds.HasToc
                + " | HasCover=" + bounds.HasCover
                + " | AutoTocEnd=" + bounds.AutoTocEndExclusive);

            int totalTrim = 0;
            // int.MaxValue stands for no mutation recorded; RecordMutationFrom lowers it to the
            // earliest changed start.
            int mutationFromRange = int.MaxValue;

            var tocTimer = Stopwatch.StartNew();
            bool tocBoundaryInserted;
            totalTrim += ApplyFrontMatterTocToBodyBoundary(
                doc,
                structure,
                options,
                bounds,
                pipelineStep,
                ref mutationFromRange,
                out tocBoundaryInserted);
            tocEndSectionInserted = tocBoundaryInserted;
            tocTimer.Stop();
            LogHelper.Info("[Perf][AutoFormat][前辅文] TocToBody 耗时 " + tocTimer.ElapsedMilliseconds
                + " ms | Step=" + pipelineStep + " | 删空=" + totalTrim + " | 插分节=" + tocBoundaryInserted);

            // The TOC step may have inserted a section break, so the cover and TOC paragraphs are
            // re-resolved from the structure list first. The body anchor stays as the TOC step
            // last set it.
            if (bounds.HasCover && options.DetectCover && bounds.CoverEndParagraph != null)
            {
                RebindFrontMatterAnchorsAfterMutation(
                    doc,
                    structure,
                    options,
                    bounds,
                    mutationFromRange,
                    rebindCover: true,
                    rebindToc: true,
                    rebindBody: false);

                var coverTimer = Stopwatch.StartNew();
                bool coverBoundaryInserted;
                int coverCleanup = ApplyFrontMatterCoverToTocOrBodyBoundary(
                    doc,
                    structure,
                    options,
                    bounds,
                    pipelineStep,
                    out coverBoundaryInserted);
                totalTrim += coverCleanup;
                coverSectionInserted = coverBoundaryInserted;
                coverTimer.Stop();
                LogHelper.Info("[Perf][AutoFormat][前辅文] CoverToToc 耗时 " + coverTimer.ElapsedMilliseconds
                    + " ms | Step=" + pipelineStep
                    + " | 删空=" + coverCleanup
                    + " | 插分节=" + coverBoundaryInserted);
            }

            // Marks in the run cache that the body-title empty cleanup has run; the
            // null-conditional skips this when Cache is null.
            FrontMatterRunScope.Cache?.MarkBodyTitleEmptyCleanupDone();
            pipelineTotal.Stop();
            LogHelper.Info("[Perf][AutoFormat][前辅文] Pipeline 合计 耗时 " + pipelineTotal.ElapsedMilliseconds
                + " ms | Step=" + pipelineStep + " | 已删空段=" + totalTrim);
            return totalTrim;
        }

        /// <summary>
        /// Fills a fresh FrontMatterBoundaries from the live document and the analyzed structure.
        /// The body title must resolve or binding fails. After it, TOC presence, the cover region
        /// and the automatic TOC end position are read. The TOC end and cover end paragraphs are
        /// bound only when their parts were detected.
        /// </summary>
        private static bool TryBindFrontMatterBoundaries(
            Document doc,
            DocumentStructure structure,
            FormatOptions options,
            out FrontMatterBoundaries bounds)
        {
            bounds = new FrontMatterBoundaries();

            Paragraph bodyTitle;
            int bodyListIndex;
            if (!TryResolveBodyTitleTopForCleanup(doc, structure, options, out bodyTitle, out bodyListIndex) || bodyTitle == null)
            {
                AutoFormatDiagnostics.BodyTitleDetail("前辅文Pipeline·Bind 中止 | 未解析正文标题");
                return false;
            }

            bounds.BodyTitle = bodyTitle;
            bounds.BodyListIndex = bodyListIndex;
            // BodyAnalysis is the structure entry at the body list index, or null when that index
            // falls outside the list.
            bounds.BodyAnalysis = bodyListIndex >= 0 && bodyListIndex < structure.Paragraphs.Count
                ? structure.Paragraphs[bodyListIndex]
                : null;
            bounds.BodyAnchorText = SafeTrimParagraphText(bodyTitle);
            try
            {
                bounds.BodyAnchorStart = bodyTitle.Range.Start;
            }
            catch
            {
                // If the live range cannot be read, the start recorded in the analysis is used;
                // with neither, BodyAnchorStart keeps its initial value.
                if (bounds.BodyAnalysis != null)
                {
                    bounds.BodyAnchorStart = bounds.BodyAnalysis.RangeStart;
                }
            }

            // The body title goes into the run cache for later rebinds, and the content start is
            // stored only when positive.
            StoreBodyTitleTopInRunCache(FrontMatterRunScope.Cache, bodyTitle, bodyListIndex);
            if (bounds.BodyAnchorStart > 0)
            {
                FrontMatterRunScope.Cache?.StoreBodyContentRangeStart(bounds.BodyAnchorStart);
            }

            bounds.HasToc = DocumentHasTocForSectionBreaksFast(doc, structure);

            int coverTitleIndex, coverEndIndex;
            bounds.HasCover = TryResolveCoverRegion(structure, options, out coverTitleIndex, out coverEndIndex);
            // Read before the TOC end is bound, because TryBindTocEndParagraphOnce takes it along
            // with the body index and body start.
            bounds.AutoTocEndExclusive = GetAutoTableOfContentsEndExclusive(doc);

            if (bounds.HasToc)
            {
                var tocEndTimer = Stopwatch.StartNew();
                bounds.TocEndParagraph = TryBindTocEndParagraphOnce(
                    doc,
                    structure,
                    bounds.BodyListIndex,
                    bounds.BodyAnchorStart,
                    bounds.AutoTocEndExclusive,
                    out bounds.TocEndListIndex);
                tocEndTimer.Stop();
                LogHelper.Info("[Perf][AutoFormat][前辅文] Bind.TocEnd 耗时 " + tocEndTimer.ElapsedMilliseconds
                    + " ms | 命中=" + (bounds.TocEndParagraph != null ? "是" : "否")
                    + " | ListIdx=" + bounds.TocEndListIndex
                    + " | AutoTocEnd=" + bounds.AutoTocEndExclusive);
            }

            if (bounds.HasCover)
            {
                var coverEndTimer = Stopwatch.StartNew();
                bounds.CoverEndParagraph = TryBindCoverEndParagraphOnce(
                    doc,
                    structure,
                    options,
                    coverTitleIndex,
                    coverEndIndex,
                    out bounds.CoverEndListIndex);
                coverEndTimer.Stop();
                LogHelper.Info("[Perf][AutoFormat][前辅文] Bind.CoverEnd 耗时 " + coverEndTimer.ElapsedMilliseconds
                    + " ms | 命中=" + (bounds.CoverEndParagraph != null ? "是" : "否")
                    + " | ListIdx=" + bounds.CoverEndListIndex);
            }

            return true;
        }

        /// <summary>
        /// Gives the body its own section. When a TOC end is bound and the manual-break check is
        /// not met, one section break is ensured at the TOC end. When the check is met, a redundant
        /// page break is normalized and empty paragraphs at the new section's start are removed.
        /// Empty paragraphs above the body title are then cleaned and the title is re-found. If it
        /// still neither opens a section nor is separated otherwise, a break is inserted before it.
        /// An exception is logged and the count so far is returned.
        /// </summary>
        private static int ApplyFrontMatterTocToBodyBoundary(
            Document doc,
            DocumentStructure structure,
            FormatOptions options,
            FrontMatterBoundaries bounds,
            string stepLabel,
            ref int mutationFromRange,
            out bool tocBoundaryInserted)
        {
            tocBoundaryInserted = false;
            if (bounds?.BodyTitle == null)
            {
                return 0;
            }

            int cleanupOperations = 0;
            // Captured before any change, so a body that already started a section on entry never
            // receives the fallback break below.
            bool bodyAlreadyAtSectionStart = IsRangeAtNewSectionStart(bounds.BodyTitle, doc);
            bool usedSectionInsertPath = false;

            string step = stepLabel ?? "前辅文";
            try
            {
                if (bounds.HasToc && bounds.TocEndParagraph != null)
                {
                    if (!IsManualTocEndSectionBreakAlreadySatisfied(doc, bounds.BodyTitle, bounds.TocEndParagraph))
                    {
                        bool inserted;
                        if (EnsureSingleSectionBreakAtBoundary(
                                doc,
                                bounds.TocEndParagraph,
                                bounds.BodyTitle,
                                null,
                                bounds.BodyAnalysis,
                                "目录末→正文",
                                out inserted))
                        {
                            tocBoundaryInserted = inserted;
                            usedSectionInsertPath = inserted;
                            if (inserted)
                            {
                                LogHelper.Info("[AutoFormat] 已在目录末补全分节符 | 目录末→正文");
                                // Records the TOC end's start as the earliest changed position for
                                // the rebinds that follow.
                                RecordMutationFrom(ref mutationFromRange, bounds.TocEndParagraph);
                            }
                        }
                    }
                    else
                    {
                        // The existing break is kept. Only a redundant page break before it and
                        // the empty paragraphs opening the next section are cleaned.
                        TryNormalizeRedundantPageBreakBeforeSectionBreak(doc, bounds.TocEndParagraph);
                        cleanupOperations += CleanupLeadingEmptyParagraphsAfterSectionBreak(
                            doc,
                            bounds.TocEndParagraph,
                            "目录末→正文(已有分节·新节首)");
                    }
                }

                // After an insert, offsets past the TOC end have shifted, so the TOC end and body
                // title are re-resolved before cleanup uses them.
                if (usedSectionInsertPath)
                {
                    RebindFrontMatterAnchorsAfterMutation(
                        doc,
                        structure,
                        options,
                        bounds,
                        mutationFromRange,
                        rebindCover: false,
                        rebindToc: true,
                        rebindBody: true);
                }

                // With a cover but no TOC, empty paragraphs above the body are cleaned by the
                // cover step, which works relative to the cover end.
                bool stopBeforeBodyTitleEarly = !bounds.HasToc && bounds.HasCover && bounds.CoverEndParagraph != null;
                if (!stopBeforeBodyTitleEarly)
                {
                    cleanupOperations += CleanupBodyTitleEmptyParagraphsAbove(
                        doc,
                        bounds.BodyTitle,
                        bounds.CoverEndParagraph,
                        bounds.TocEndParagraph,
                        step);
                }

                // Cleanup may have shifted or replaced the title paragraph, so it is re-found by
                // anchor text and start. The search gets a minimum start derived from the cover
                // and TOC ends.
                int exclusiveMin = TryGetExclusiveMinRangeStartAfterFrontMatter(
                    doc,
                    bounds.CoverEndParagraph,
                    bounds.TocEndParagraph,
                    null);
                var refreshedTitle = ReFindBodyTitleTopParagraph(
                    doc,
                    structure,
                    bounds.BodyAnchorText,
                    bounds.BodyAnchorStart,
                    exclusiveMin);
                if (refreshedTitle != null)
                {
                    bounds.BodyTitle = refreshedTitle;
                }

                if (bounds.BodyTitle != null)
                {
                    try
                    {
                        bounds.BodyAnchorStart = bounds.BodyTitle.Range.Start;
                    }
                    catch
                    {
                    }
                }

                // Fallback for a body that was not at a section start on entry and still is not
                // now.
                if (!bodyAlreadyAtSectionStart && bounds.BodyTitle != null && !IsRangeAtNewSectionStart(bounds.BodyTitle, doc))
                {
                    // A break already before the body (including a continuous one), or a body
                    // already at a new section start, as judged here, suppresses the fallback.
                    if (IsBodyTitleAlreadySeparatedFromFrontMatter(doc, bounds.BodyTitle))
                    {
                        if (AutoFormatDiagnostics.IsVerbose)
                        {
                            AutoFormatDiagnostics.CoverSectionBreakInfo("跳过兜底插入 | 正文前已有分节(含连续)或正文在新节首");
                        }
                    }
                    else
                    {
                        int storyEnd = bounds.BodyAnchorStart;
                        BodySectionBreakOutcome bodyBreakOutcome;
                        if (TryLegacyInsertBeforeBodyParagraph(
                                doc,
                                structure,
                                bounds.BodyTitle,
                                bounds.BodyAnalysis,
                                bounds.BodyListIndex,
                                ref storyEnd,
                                out bodyBreakOutcome))
                        {
                            // The mutation start is recorded whenever the fallback reports
                            // success, whatever outcome value it returns.
                            RecordMutationFrom(ref mutationFromRange, bounds.BodyTitle);
                            if (bodyBreakOutcome == BodySectionBreakOutcome.InsertedBeforeBodyParagraph)
                            {
                                usedSectionInsertPath = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("[AutoFormat][前辅文] TocToBody 失败:" + ex.Message, ex);
            }

            return cleanupOperations;
        }

        /// <summary>
        /// Ensures a section break after the cover. The far side is the first non-removable
        /// paragraph after the cover when a TOC exists, falling back to the TOC end, or the body
        /// title otherwise. With a TOC, empty paragraphs between the cover break and the TOC start
        /// are removed; when no break was inserted, so are empty paragraphs opening the existing
        /// next section. Without a TOC, empty paragraphs above the body title are removed, and the
        /// title is re-found and cached again. Errors are logged and the count so far is returned.
        /// </summary>
        private static int ApplyFrontMatterCoverToTocOrBodyBoundary(
            Document doc,
            DocumentStructure structure,
            FormatOptions options,
            FrontMatterBoundaries bounds,
            string stepLabel,
            out bool coverBoundaryInserted)
        {
            coverBoundaryInserted = false;
            if (bounds?.CoverEndParagraph == null)
            {
                return 0;
            }

            int cleanupOperations = 0;
            try
            {
                // The stored cover paragraph is looked up again in the live document; the old
                // object is kept if no match is found.
                bounds.CoverEndParagraph = ReFindParagraphByAnchor(doc, bounds.CoverEndParagraph)
                    ?? bounds.CoverEndParagraph;
                Paragraph nextAfterCover = bounds.HasToc
                    ? GetFirstNonRemovableParagraphAfter(bounds.CoverEndParagraph)
                    : bounds.BodyTitle;
                string boundaryLabel = bounds.HasToc ? "封面末→目录" : "封面末→正文";
                // If nothing non-removable follows the cover, the bound TOC end serves as the far
                // side of the boundary.
                if (nextAfterCover == null && bounds.HasToc)
                {
                    nextAfterCover = bounds.TocEndParagraph;
                }

                bool inserted;
                if (EnsureSingleSectionBreakAtBoundary(
                        doc,
                        bounds.CoverEndParagraph,
                        nextAfterCover,
                        null,
                        null,
                        boundaryLabel,
                        out inserted))
                {
                    coverBoundaryInserted = inserted;
                    if (inserted)
                    {
                        LogHelper.Info("[AutoFormat] 已在封面末补全分节符 | " + boundaryLabel);
                    }
                }

                if (bounds.HasToc && bounds.CoverEndParagraph != null)
                {
                    // Looked up again because the section-break call above may have changed the
                    // paragraphs around the cover end.
                    bounds.CoverEndParagraph = ReFindParagraphByAnchor(doc, bounds.CoverEndParagraph)
                        ?? bounds.CoverEndParagraph;
                    Paragraph tocFirstAfterCover = GetFirstNonRemovableParagraphAfter(bounds.CoverEndParagraph)
                        ?? nextAfterCover;
                    if (tocFirstAfterCover != null)
                    {
                        tocFirstAfterCover = ReFindParagraphByAnchor(doc, tocFirstAfterCover) ?? tocFirstAfterCover;
                    }

                    // The cover paragraph's end marks where its break sits, and a non-positive
                    // value skips the cleanup between cover and TOC.
                    int coverBreakStart = TryGetParagraphRangeEnd(bounds.CoverEndParagraph);
                    if (tocFirstAfterCover != null && coverBreakStart > 0)
                    {
                        cleanupOperations += CleanupEmptyParagraphsAboveAnchorFromMinStart(
                            tocFirstAfterCover,
                            coverBreakStart,
                            stepLabel + "(封面末→目录)");
                    }

                    // Only when no break was inserted here are the empty paragraphs at the start
                    // of the existing following section cleaned.
                    if (!coverBoundaryInserted)
                    {
                        cleanupOperations += CleanupLeadingEmptyParagraphsAfterSectionBreak(
                            doc,
                            bounds.CoverEndParagraph,
                            stepLabel + "(封面末→目录·已有分节·新节首)");
                    }
                }

                if (!bounds.HasToc && bounds.BodyTitle != null)
                {
                    cleanupOperations += CleanupBodyTitleEmptyParagraphsAbove(
                        doc,
                        bounds.BodyTitle,
                        bounds.CoverEndParagraph,
                        null,
                        stepLabel + "(封面末→正文)");
                    // The minimum start comes from the cover end alone, since this branch has no
                    // TOC.
                    int exclusiveMin = TryGetExclusiveMinRangeStartAfterFrontMatter(doc, bounds.CoverEndParagraph, null, null);
                    var refreshedTitle = ReFindBodyTitleTopParagraph(
                        doc,
                        structure,
                        bounds.BodyAnchorText,
                        bounds.BodyAnchorStart,
                        exclusiveMin);
                    if (refreshedTitle != null)
                    {
                        bounds.BodyTitle = refreshedTitle;
                    }

                    if (bounds.BodyTitle != null)
                    {
                        try
                        {
                            bounds.BodyAnchorStart = bounds.BodyTitle.Range.Start;
                        }
                        catch
                        {
                        }

                        // Cached again so later rebinds pick up the title found after this
                        // cleanup.
                        StoreBodyTitleTopInRunCache(FrontMatterRunScope.Cache, bounds.BodyTitle, bounds.BodyListIndex);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("[AutoFormat][前辅文] CoverToToc 失败:" + ex.Message, ex);
            }

            return cleanupOperations;
        }

        /// <summary>
        /// Refreshes the paragraph objects in bounds after a document change. Cover and TOC ends
        /// are re-resolved from their stored structure list indexes when those are in range,
        /// keeping the old object when resolution fails. The body title is taken from the run cache
        /// when it holds one, with its list index. Otherwise it is re-found by anchor text and
        /// start, passing invalidateFromRange, with int.MaxValue (nothing recorded) turned into 0.
        /// For example, 1532 is passed as 1532, while a value never lowered is passed as 0.
        /// </summary>
        private static void RebindFrontMatterAnchorsAfterMutation(
            Document doc,
            DocumentStructure structure,
            FormatOptions options,
            FrontMatterBoundaries bounds,
            int invalidateFromRange,
            bool rebindCover,
            bool rebindToc,
            bool rebindBody)
        {
            if (doc == null || bounds == null || structure?.Paragraphs == null)
            {
                return;
            }

            if (rebindCover && bounds.CoverEndListIndex >= 0 && bounds.CoverEndListIndex < structure.Paragraphs.Count)
            {
                Paragraph refreshedCover = ResolveLiveParagraph(doc, structure.Paragraphs[bounds.CoverEndListIndex]);
                if (refreshedCover != null)
                {
                    bounds.CoverEndParagraph = refreshedCover;
                }
            }

            if (rebindToc && bounds.TocEndListIndex >= 0 && bounds.TocEndListIndex < structure.Paragraphs.Count)
            {
                Paragraph refreshedToc = ResolveLiveParagraph(doc, structure.Paragraphs[bounds.TocEndListIndex]);
                if (refreshedToc != null)
                {
                    bounds.TocEndParagraph = refreshedToc;
                }
            }

            if (rebindBody)
            {
                Paragraph cachedTitle;
                int cachedListIndex;
                // When the cached title is used, its list index replaces BodyListIndex too; the
                // re-find path keeps the old index.
                if (FrontMatterRunScope.Cache != null &&
                    FrontMatterRunScope.Cache.TryGetCachedBodyTitleTop(doc, structure, options, out cachedTitle, out cachedListIndex) &&
                    cachedTitle != null)
                {
                    bounds.BodyTitle = cachedTitle;
                    bounds.BodyListIndex = cachedListIndex;
                }
                else
                {
                    int invalidateFromValue = invalidateFromRange < int.MaxValue ? invalidateFromRange : 0;
                    Paragraph refreshedTitle = ReFindBodyTitleTopParagraph(
                        doc,
                        structure,
                        bounds.BodyAnchorText,
                        bounds.BodyAnchorStart,
                        invalidateFromValue);
                    if (refreshedTitle != null)
                    {
                        bounds.BodyTitle = refreshedTitle;
                    }
                }

                // Any title found updates BodyAnchorStart and is written back to the cache, so the
                // next rebind starts from it.
                if (bounds.BodyTitle != null)
                {
                    try
                    {
                        bounds.BodyAnchorStart = bounds.BodyTitle.Range.Start;
                    }
                    catch
                    {
                    }

                    StoreBodyTitleTopInRunCache(FrontMatterRunScope.Cache, bounds.BodyTitle, bounds.BodyListIndex);
                }
            }
        }

        /// <summary>
        /// Lowers mutationFromRange to the anchor's current start when that start is non-negative
        /// and smaller, so it tracks the earliest position changed so far. For example,
        /// int.MaxValue with an anchor at 840 becomes 840, and a later anchor at 1200 leaves it at
        /// 840. A null anchor or a COM error leaves it unchanged.
        /// </summary>
        private static void RecordMutationFrom(ref int mutationFromRange, Paragraph anchor)
        {
            if (anchor == null)
            {
                return;
            }

            try
            {
                int start = anchor.Range.Start;
                if (start >= 0 && start < mutationFromRange)
                {
                    mutationFromRange = start;
                }
            }
            catch
            {
            }
        }
    }
}
