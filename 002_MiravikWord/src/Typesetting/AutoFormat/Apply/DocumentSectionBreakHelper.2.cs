using System;
using System.Diagnostics;
using System.Linq;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 封面→前辅文→自动目录（域）→正文(独立节)的分节与版式。
    /// <para>
    /// <b>先分节、后落版（设计约定）</b>：整篇异步流水线须保证 <see cref="AllowBodySectionLayoutForPipeline"/>
    /// 为 true 后，再执行版式相关逻辑（如 <see cref="CentralizeStandaloneFigureBlocks"/>、
    /// <see cref="ApplyBodyPageSetup(Word.Document,int,int)"/>）。手工目录及需稳定分节的按钮路径须自行维持等价顺序。
    /// </para>
    /// </summary>
    public static partial class DocumentSectionBreakHelper
    {
        #region 锚点定位与段落删除工具

        /// <summary>
        /// Returns -1 for a null paragraph or when reading its Range throws, so callers can treat
        /// any negative value as "position unknown".
        /// </summary>
        private static int TryGetParagraphRangeStart(Word.Paragraph paragraph)
        {
            if (paragraph == null) return -1;
            try { return paragraph.Range.Start; } catch { return -1; }
        }

        /// <summary>
        /// Uses the value cached for the current run when one exists. Otherwise it computes the
        /// value, which also fills the cache. The result is 0 when the document has no TOC field.
        /// </summary>
        private static int GetAutoTableOfContentsEndExclusive(Word.Document doc)
        {
            var runCache = FrontMatterRunScope.Cache;
            if (runCache != null && runCache.TryGetCachedAutoTocEndExclusive(out var cached))
                return cached;
            return ComputeAutoTableOfContentsEndExclusive(doc);
        }

        /// <summary>
        /// Reads only the first TOC, because Word collections are 1-based. It reports success only
        /// for a non-empty range, so a zero-length TOC counts as absent.
        /// </summary>
        private static bool TryGetPrimaryAutoTocRange(Word.Document doc, out int rangeStart, out int rangeEndExclusive)
        {
            rangeStart = 0;
            rangeEndExclusive = 0;
            if (doc?.TablesOfContents == null || doc.TablesOfContents.Count == 0) return false;
            try
            {
                var toc = doc.TablesOfContents[1];
                if (toc == null) return false;
                rangeStart = toc.Range.Start;
                rangeEndExclusive = toc.Range.End;
                return rangeEndExclusive > rangeStart;
            }
            catch { return false; }
        }

        /// <summary>
        /// With exactly one TOC, that TOC's end is returned directly. With several, every TOC is
        /// scanned and the one reaching furthest into the document wins. For example, TOCs ending
        /// at 500 and 1200 give 1200, with the start of the second TOC stored alongside it.
        /// </summary>
        private static int ComputeAutoTableOfContentsEndExclusive(Word.Document doc)
        {
            if (doc?.TablesOfContents == null || doc.TablesOfContents.Count == 0) return 0;

            var runCache = FrontMatterRunScope.Cache;
            if (TryGetPrimaryAutoTocRange(doc, out var primaryStart, out var primaryEnd))
            {
                // Stored even when more TOCs follow, so that the cache holds something; the
                // multi-TOC path below then overwrites it with the furthest range.
                runCache?.StoreAutoTocRange(primaryStart, primaryEnd);
                if (doc.TablesOfContents.Count == 1)
                    return primaryEnd;
            }

            var fallbackEnd = 0;
            var fallbackStart = 0;
            try
            {
                for (var i = 1; i <= doc.TablesOfContents.Count; i++)
                {
                    var toc = doc.TablesOfContents[i];
                    if (toc == null) continue;
                    var end = toc.Range.End;
                    // The comparison is strict, so a later TOC ending at the same position does
                    // not replace the start recorded for the earlier one.
                    if (end <= fallbackEnd) continue;
                    fallbackEnd = end;
                    fallbackStart = toc.Range.Start;
                }
            }
            catch
            {
                // ignore enumeration failures
            }

            // If enumeration failed before any TOC was read, this stores and returns (0, 0), which
            // callers treat as "no TOC bound".
            runCache?.StoreAutoTocRange(fallbackStart, fallbackEnd);
            return fallbackEnd;
        }

        /// <summary>
        /// 正文「1.引言」借光段等：只删除「段首 &gt; MinRangeStart」起的连续空段，不碰自动目录块。
        /// </summary>
        private static int RemoveEmptyParagraphsBetweenRangeAndAnchor(Word.Paragraph anchorParagraph, int exclusiveMinRangeStart, string stepLabel)
        {
            Word.Document doc = null;
            // If the document cannot be read from the anchor, doc stays null. That disables
            // skipping of break-carrier paragraphs, which requires a document, and makes each
            // deletion look up the document from the paragraph itself.
            try { doc = anchorParagraph?.Range?.Document; } catch { }
            return RemoveEmptyParagraphsWalkingUpFromAnchor(doc, anchorParagraph, exclusiveMinRangeStart, stepLabel,
                skipFrontMatterBreakCarriers: true);
        }

        /// <summary>
        /// 仅当锚点已位于节首时删除上方空段；同页正文首段不删。
        /// </summary>
        private static int RemoveEmptyParagraphsAboveWhenAtSectionStart(
            Word.Document doc,
            Word.Paragraph anchorParagraph,
            int exclusiveMinRangeStart,
            string stepLabel)
        {
            // Cleanup only happens when the anchor already opens a new section and has non-blank
            // text; otherwise nothing is deleted and 0 is returned.
            if (doc == null || anchorParagraph == null) return 0;
            if (!IsRangeAtNewSectionStart(anchorParagraph, doc)) return 0;
            if (string.IsNullOrEmpty(SafeTrimParagraphText(anchorParagraph))) return 0;
            return RemoveEmptyParagraphsWalkingUpFromAnchor(doc, anchorParagraph, exclusiveMinRangeStart, stepLabel,
                skipFrontMatterBreakCarriers: true);
        }

        /// <summary>
        /// 手工目录最末条与正文标题之间已有分页分节时，与「节首紧贴」相同处理：删上方连续空段。
        /// </summary>
        private static int RemoveEmptyParagraphsAboveBodyTitleAfterManualTocBreaks(
            Word.Document doc,
            Word.Paragraph bodyTitleParagraph,
            Word.Paragraph tocLastEntryParagraph,
            int exclusiveMinRangeStart,
            string stepLabel)
        {
            if (doc == null || bodyTitleParagraph == null || tocLastEntryParagraph == null) return 0;
            // A non-positive bound returns 0 at once, so cleanup never runs without a known
            // front-matter boundary.
            if (exclusiveMinRangeStart <= 0) return 0;
            if (string.IsNullOrEmpty(SafeTrimParagraphText(bodyTitleParagraph))) return 0;
            // Empty paragraphs are removed only once a section break already separates the last
            // manual TOC entry from the title. This keeps the break and its carrier paragraphs
            // intact while the break is still missing.
            if (!IsManualTocEndSectionBreakAlreadySatisfied(doc, bodyTitleParagraph, tocLastEntryParagraph)) return 0;
            return RemoveEmptyParagraphsWalkingUpFromAnchor(doc, bodyTitleParagraph, exclusiveMinRangeStart, stepLabel,
                skipFrontMatterBreakCarriers: true);
        }

        /// <summary>
        /// Walks upward from the anchor. Removable empty paragraphs are deleted, and front-matter
        /// break-carrier paragraphs are stepped over so that empties above them can still be
        /// removed. The walk stops at any other paragraph, at a paragraph starting before the
        /// bound, or when a delete fails. The return value is the number of paragraphs deleted.
        /// </summary>
        private static int RemoveEmptyParagraphsWalkingUpFromAnchor(
            Word.Document doc,
            Word.Paragraph anchorParagraph,
            int exclusiveMinRangeStart,
            string stepLabel,
            bool skipFrontMatterBreakCarriers)
        {
            if (anchorParagraph == null) return 0;
            // Without a positive lower bound the walk could reach the cover and front matter, so
            // it does nothing instead.
            if (exclusiveMinRangeStart <= 0) return 0;
            var removed = 0;
            try
            {
                var prev = anchorParagraph.Previous();
                while (prev != null)
                {
                    int ps;
                    try { ps = prev.Range.Start; } catch { break; }
                    // Only paragraphs starting strictly before the bound stop the walk. With a
                    // bound of 1200, a paragraph starting at 1200 is still examined and may be
                    // deleted.
                    if (ps < exclusiveMinRangeStart)
                    {
                        LogBodyTitleEmptyCleanupBlockedVerbose(stepLabel, "上一段已在 MinStart 之前(前辅文边界)", prev, ps);
                        break;
                    }
                    if (IsRemovableEmptyParagraph(prev))
                    {
                        // The previous paragraph is fetched before deleting, because the deleted
                        // paragraph's handle can no longer be used to step further up.
                        var toDelete = prev;
                        prev = prev.Previous();
                        // A failed delete ends the walk, so paragraphs above a stuck one are never
                        // touched.
                        if (!TryDeleteEmptyParagraph(doc ?? FloatingShapeAnchorDiagnostics.TryGetDocument(toDelete), toDelete, stepLabel + "(向上删空段)"))
                            break;
                        removed++;
                        continue;
                    }

                    // Break carriers are only recognised when the document is known. With a null
                    // doc, a carrier paragraph ends the walk instead of being stepped over.
                    if (skipFrontMatterBreakCarriers && doc != null && IsSkippableFrontMatterBreakCarrierParagraph(doc, prev))
                    {
                        // Redundant page breaks before a following section break are stripped from
                        // the carrier, so skipping it does not leave an extra blank page.
                        TryStripRedundantPageBreakBeforeFollowingSectionBreak(prev);
                        if (AutoFormatDiagnostics.IsVerbose)
                            AutoFormatDiagnostics.TocDetail("删空·跳过分页分节承载段 | " + (stepLabel ?? "-") + " | Start=" + ps);
                        prev = prev.Previous();
                        continue;
                    }

                    LogBodyTitleEmptyCleanupBlockedVerbose(stepLabel, "上一段非可删空段", prev, ps);
                    break;
                }
                // Only a non-zero count is logged.
                if (removed > 0)
                    Miravik.Common.LogHelper.Info("[AutoFormat] " + stepLabel + " 已删空段 " + removed + " 个 | MinStart=" + exclusiveMinRangeStart);
            }
            catch { /* ignore */ }

            return removed;
        }

        /// <summary>
        /// 删除锚点同页上方的连续空段。
        /// </summary>
        public static int RemoveEmptyParagraphsAboveOnSamePage(Word.Document doc, Word.Paragraph anchorParagraph, string stepLabel)
        {
            if (anchorParagraph == null) return 0;
            // Holds the anchor's page number. When it is not positive (page unknown), the page
            // check is skipped entirely and the walk is limited only by removability. For example,
            // with the anchor on page 3, empty paragraphs on page 3 are deleted and the first
            // paragraph reported on page 2 stops the walk.
            var du = ReadParagraphPageNumber(anchorParagraph);
            var removed = 0;
            try
            {
                var prev = anchorParagraph.Previous();
                while (prev != null)
                {
                    if (du > 0)
                    {
                        var p2 = ReadParagraphPageNumber(prev);
                        // An unreadable page (≤ 0) on the previous paragraph does not stop the
                        // walk; only a known, different page does.
                        if (p2 > 0 && p2 != du)
                        {
                            int psx;
                            try { psx = prev.Range.Start; } catch { psx = -1; }
                            AutoFormatDiagnostics.LogBodyTitleEmptyCleanupBlocked(
                                stepLabel, "同页规则:上一段页码不同", psx, p2, SafeTrimParagraphText(prev));
                            break;
                        }
                    }
                    // Unlike the bounded walker, this path does not step over break-carrier
                    // paragraphs; any non-removable paragraph ends it.
                    if (!IsRemovableEmptyParagraph(prev))
                    {
                        int psx;
                        try { psx = prev.Range.Start; } catch { psx = -1; }
                        LogBodyTitleEmptyCleanupBlockedVerbose(stepLabel, "同页规则:上一段非可删空段", prev, psx);
                        break;
                    }
                    var toDelete = prev;
                    // Step up before deleting, for the same handle reason as in the bounded
                    // walker.
                    prev = prev.Previous();
                    if (!TryDeleteEmptyParagraph(FloatingShapeAnchorDiagnostics.TryGetDocument(toDelete), toDelete, stepLabel + "(同页向上删空段)"))
                        break;
                    removed++;
                }
                if (removed > 0)
                {
                    var psx = du > 0 ? du.ToString() : "?";
                    Miravik.Common.LogHelper.Info("[AutoFormat] " + stepLabel + " 已删同页空段 " + removed + " 个 | Page=" + psx);
                }
            }
            catch { /* ignore */ }
            return removed;
        }

        /// <summary>
        /// 正文目录替换阶段用于节首边界的正文段起点（正文标题首行的结构下标）。
        /// </summary>
        public static bool TryResolveBodyContentStartParagraphIndex(
            DocumentStructure structure,
            FormatOptions options,
            out int paragraphIndex)
        {
            // Uses the same index as body-title-top resolution, so the TOC replacement phase and
            // the section-start phase agree on where the body begins.
            return TryResolveBodyTitleTopParagraphIndex(structure, options, out paragraphIndex);
        }

        /// <summary>缓存正文标题语义段在活文档上仍有效（节首分节用）。</summary>
        public static bool IsCachedBodyTitleTopStillValid(Word.Document doc, DocumentStructure structure, Word.Paragraph paragraph)
        {
            // A null paragraph is never valid; otherwise the same plausibility checks as fresh
            // resolution apply.
            return paragraph != null && IsLiveParagraphPlausibleBodyTitleTop(doc, structure, paragraph);
        }

        /// <summary>
        /// 解析正文标题首行的结构下标与活段落（目录替换在删目录前调用）。
        /// </summary>
        public static bool TryResolveBodyTitleTopForCleanup(
            Word.Document doc,
            DocumentStructure structure,
            FormatOptions options,
            out Word.Paragraph topParagraph,
            out int topListIndex)
        {
            // Outputs are reset first, so every false return leaves a null paragraph and -1.
            topParagraph = null;
            topListIndex = -1;
            if (doc == null || structure == null)
                return false;
            // A null options object is replaced by defaults rather than failing.
            if (options == null)
                options = new FormatOptions();

            var runCache = FrontMatterRunScope.Cache;
            // A cache hit returns at once, without repeating the live plausibility check.
            if (runCache != null && runCache.TryGetCachedBodyTitleTop(doc, structure, options, out topParagraph, out topListIndex))
            {
                Trace.WriteLine("[AutoFormat][前辅文锚点] 来源=RunCache | ListIdx=" + topListIndex);
                return true;
            }

            // 优先以结构标题文本在自动目录末段之后重定位活文档正文标题段落。
            var structureTitleAnchorText = TryGetStructureBodyTitleAnchorText(structure);
            if (!string.IsNullOrEmpty(structureTitleAnchorText))
            {
                // The stored start of the structure title paragraph is used as a search hint; it
                // stays 0 when the index is out of range or the start is not positive.
                var titleHintStart = 0;
                if (structure.TitleParagraphIndex >= 0 && structure.TitleParagraphIndex < structure.Paragraphs.Count)
                {
                    var hintMeta = structure.Paragraphs[structure.TitleParagraphIndex];
                    if (hintMeta != null && hintMeta.RangeStart > 0)
                        titleHintStart = hintMeta.RangeStart;
                }
                // The search is bounded by the auto TOC end, so a TOC entry repeating the title
                // text is not mistaken for the title itself.
                var minTocExclusive = GetAutoTableOfContentsEndExclusive(doc);
                topParagraph = ReFindBodyTitleParagraph(doc, structureTitleAnchorText, titleHintStart, minTocExclusive);
                if (topParagraph != null && IsLiveParagraphPlausibleBodyTitleTop(doc, structure, topParagraph))
                {
                    // The list index reported is the structure paragraph closest to the live one,
                    // which can differ from structure.TitleParagraphIndex.
                    topListIndex = FindClosestParagraphListIndex(structure, topParagraph);
                    LogBodyTitleAnchorDiagnostics(doc, structure, topParagraph, topListIndex, "StructureTitleText");
                    StoreBodyTitleTopInRunCache(runCache, topParagraph, topListIndex);
                    return true;
                }
            }

            // Second strategy: map the structure's resolved index onto a live paragraph. An
            // out-of-range index gives null metadata and therefore no paragraph.
            if (TryResolveBodyTitleTopParagraphIndex(structure, options, out topListIndex))
            {
                var titleMeta = topListIndex >= 0 && topListIndex < structure.Paragraphs.Count ? structure.Paragraphs[topListIndex] : null;
                topParagraph = ResolveLiveParagraph(doc, titleMeta);
                if (topParagraph != null && IsLiveParagraphPlausibleBodyTitleTop(doc, structure, topParagraph))
                {
                    LogBodyTitleAnchorDiagnostics(doc, structure, topParagraph, topListIndex, "StructureTitleIndex");
                    StoreBodyTitleTopInRunCache(runCache, topParagraph, topListIndex);
                    return true;
                }

                AutoFormatDiagnostics.BodyTitleDetail("结构下标锚点未通过活文档校验 | ListIdx=" + topListIndex + " | Structure.TitleParagraphIndex=" + structure.TitleParagraphIndex);
            }
            else
                AutoFormatDiagnostics.BodyTitleDetail("TryResolveBodyTitleTopParagraphIndex 失败 | TitleParagraphIndex=" + structure.TitleParagraphIndex);

            // 回退：结构活锚点，或自动目录之后的标题样式段落
            if (TryResolveBodyTitleFromLiveAnchor(doc, structure, out topParagraph, out topListIndex))
            {
                LogBodyTitleAnchorDiagnostics(doc, structure, topParagraph, topListIndex, "TocReplaceLiveAnchor");
                StoreBodyTitleTopInRunCache(runCache, topParagraph, topListIndex);
                return true;
            }

            // Last resort: a document-wide search that also reports which source it used, for the
            // diagnostics line.
            topParagraph = TryResolveLiveBodyTitleTopFromDocument(doc, structure, out var anchorSource);
            if (topParagraph == null)
            {
                AutoFormatDiagnostics.BodyTitleDetail("活文档兜底未定位到正文标题首行");
                return false;
            }

            topListIndex = FindClosestParagraphListIndex(structure, topParagraph);
            LogBodyTitleAnchorDiagnostics(doc, structure, topParagraph, topListIndex, anchorSource);
            StoreBodyTitleTopInRunCache(runCache, topParagraph, topListIndex);
            return true;
        }

        private static void StoreBodyTitleTopInRunCache(FrontMatterPipelineCache runCache, Word.Paragraph topParagraph, int topListIndex)
        {
            if (runCache == null || topParagraph == null) return;
            int start = -1;
            // When the title's Range cannot be read, -1 is cached as its start.
            try { start = topParagraph.Range.Start; } catch { }
            runCache.StoreBodyTitleTop(topParagraph, topListIndex, start);
        }

        /// <summary>
        /// 正文目录替换阶段：在手工目录最末条之后重新定位正文标题活段落（删目录后句柄可能失效）。
        /// </summary>
        public static Word.Paragraph TryResolveBodyTitleParagraphAfterManualTocEnd(
            Word.Document doc,
            DocumentStructure structure,
            Word.Paragraph lastManualTocEntryParagraph)
        {
            if (doc == null) return null;

            // The lower bound is the later of the last manual entry's end and the auto TOC end.
            // For example, an entry ending at 900 with no auto TOC gives 900; an auto TOC ending
            // at 1500 raises it to 1500.
            var minRangeStart = 0;
            if (lastManualTocEntryParagraph != null)
            {
                // If the entry's range cannot be read, the bound stays 0, which
                // IsParagraphRangeAfterExclusive treats as "no bound".
                try { minRangeStart = lastManualTocEntryParagraph.Range.End; } catch { }
            }

            // 自动目录末段更靠后时以其为下限
            var autoTocEnd = GetAutoTableOfContentsEndExclusive(doc);
            if (autoTocEnd > minRangeStart)
                minRangeStart = autoTocEnd;

            var titleAnchorText = TryGetStructureBodyTitleAnchorText(structure);
            var titleHintStart = 0;
            if (structure != null
                && structure.TitleParagraphIndex >= 0
                && structure.TitleParagraphIndex < structure.Paragraphs.Count)
            {
                var hintMeta = structure.Paragraphs[structure.TitleParagraphIndex];
                if (hintMeta != null && hintMeta.RangeStart > 0)
                    titleHintStart = hintMeta.RangeStart;
            }

            if (!string.IsNullOrEmpty(titleAnchorText))
            {
                // The title text is searched from the hint but only after the bound. The bound is
                // checked again below, because the result must also start strictly after it.
                var viaTitle = ReFindBodyTitleParagraph(doc, titleAnchorText, titleHintStart, minRangeStart);
                if (viaTitle != null
                    && IsLiveParagraphPlausibleBodyTitleTop(doc, structure, viaTitle)
                    && IsParagraphRangeAfterExclusive(viaTitle, minRangeStart))
                {
                    if (AutoFormatDiagnostics.IsVerbose)
                        AutoFormatDiagnostics.TocDetail("正文标题活定位 | 来源=StructureTitleText | minAfter=" + minRangeStart + " | Text=" + AutoFormatDiagnostics.PreviewText(titleAnchorText, 32));
                    return viaTitle;
                }
            }

            // Fresh default options are used rather than the caller's. The cleanup resolver may
            // return a cached paragraph, so its position and plausibility are rechecked here.
            var opts = new FormatOptions();
            if (TryResolveBodyTitleTopForCleanup(doc, structure, opts, out var titleTopPara, out var titleListIdx)
                && titleTopPara != null
                && IsParagraphRangeAfterExclusive(titleTopPara, minRangeStart)
                && IsLiveParagraphPlausibleBodyTitleTop(doc, structure, titleTopPara))
            {
                if (AutoFormatDiagnostics.IsVerbose)
                    AutoFormatDiagnostics.TocDetail("正文标题活定位 | 来源=BodyTitleTopForCleanup | ListIdx=" + titleListIdx + " | minAfter=" + minRangeStart);
                return titleTopPara;
            }

            // Third strategy: find the manual TOC header in the live document and scan from it for
            // the body title.
            if (ManualTableOfContentsDetector.TryLocateManualTocPartsInDocument(doc, out var tocHeader, out Word.Paragraph tocLast)
                && tocHeader != null
                && ManualTableOfContentsDetector.TryFindBodyTitleParagraphForTocReplace(doc, tocHeader, structure, out var titleAfterScan)
                && titleAfterScan != null
                && IsParagraphRangeAfterExclusive(titleAfterScan, minRangeStart)
                && IsLiveParagraphPlausibleBodyTitleTop(doc, structure, titleAfterScan))
            {
                if (AutoFormatDiagnostics.IsVerbose)
                    AutoFormatDiagnostics.TocDetail("正文标题活定位 | 来源=TocHeaderScan | minAfter=" + minRangeStart);
                return titleAfterScan;
            }

            if (AutoFormatDiagnostics.IsVerbose)
                AutoFormatDiagnostics.TocDetail("正文标题活定位 | 失败 | minAfter=" + minRangeStart + " | StructureTitle=" + AutoFormatDiagnostics.PreviewText(titleAnchorText, 24));

            // All three strategies failed, or none of their results lay after the bound.
            return null;
        }

        /// <summary>
        /// 活文档上「目录末段 → 正文标题」之间是否已有分页分节（手工防溢出目录等）。
        /// 有则不再插入第二道本节目录尾节，避免生成空白页。
        /// </summary>
        public static bool IsManualTocEndSectionBreakAlreadySatisfied(
            Word.Document doc,
            Word.Paragraph bodyTitleParagraph,
            Word.Paragraph lastManualTocEntryParagraph)
        {
            // When both section indices are readable and the title's section is later, the break
            // already exists. For example, title in section 3 and last entry in section 2 gives
            // true.
            if (doc == null || bodyTitleParagraph == null || lastManualTocEntryParagraph == null)
                return false;

            int titleSec = TryGetParagraphSectionIndex(bodyTitleParagraph);
            int lastEntrySec = TryGetParagraphSectionIndex(lastManualTocEntryParagraph);
            if (titleSec > 0 && lastEntrySec > 0 && titleSec > lastEntrySec)
                return true;

            int titleStart;
            int lastEntryEnd;
            try
            {
                titleStart = bodyTitleParagraph.Range.Start;
                lastEntryEnd = lastManualTocEntryParagraph.Range.End;
            }
            catch
            {
                return false;
            }

            // A title that does not start after the last entry's end cannot be separated from it
            // by a break.
            if (titleStart <= lastEntryEnd)
                return false;

            // Same readable section means no break lies between the two paragraphs.
            if (titleSec > 0 && lastEntrySec > 0 && titleSec == lastEntrySec)
                return false;

            // Reached when a section index could not be read. Whether the title opens a new
            // section then decides the result.
            if (IsRangeAtNewSectionStart(bodyTitleParagraph, doc))
                return true;

            return false;
        }

        private static bool IsParagraphRangeAfterExclusive(Word.Paragraph paragraph, int minRangeStartExclusive)
        {
            if (paragraph == null) return false;
            // A non-positive bound accepts any paragraph; otherwise the start must be strictly
            // greater than the bound.
            if (minRangeStartExclusive <= 0) return true;
            try
            {
                return paragraph.Range.Start > minRangeStartExclusive;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 排除手工目录正文行、空行等误锚。
        /// </summary>
        private static bool IsLiveParagraphPlausibleBodyTitleTop(Word.Document doc, DocumentStructure structure, Word.Paragraph paragraph)
        {
            if (paragraph == null) return false;
            // A trusted live anchor passes immediately and skips all later text checks.
            if (IsTrustedBodyTitleLiveAnchor(doc, structure, paragraph))
                return true;

            var text = SafeTrimParagraphText(paragraph);
            if (string.IsNullOrEmpty(text)) return false;
            // Paragraphs inside a TOC field, or shaped like manual TOC list lines, are rejected
            // before the style is consulted.
            if (IsParagraphInsideDocumentToc(doc, paragraph)) return false;
            if (ManualTableOfContentsDetector.LooksLikeFangYuanManualTocListItem(text, SafeRawParagraphText(paragraph)))
                return false;

            var style = SafeGetParagraphStyleNameLocal(paragraph);
            if (DocumentStructureAnalyzer.IsDocumentTitleStyleName(style))
                return true;

            // Without a title style, the text must look like a document title and must not begin
            // with body heading numbering, so numbered section headings are rejected.
            return DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(text)
                   && !DocumentStructureAnalyzer.StartsWithBodyHeadingNumbering(text);
        }

        private static bool IsTrustedBodyTitleLiveAnchor(
            Word.Document doc,
            DocumentStructure structure,
            Word.Paragraph paragraph)
        {
            if (structure == null || paragraph == null)
                return false;
            // Every check must hold: non-blank stored text, exact ordinal match after trimming
            // both sides, a title style, and, when a start is stored, a position within 8
            // characters of it.
            if (string.IsNullOrWhiteSpace(structure.BodyTitleLiveAnchorText))
                return false;
            if (!string.Equals(SafeTrimParagraphText(paragraph), structure.BodyTitleLiveAnchorText.Trim(), StringComparison.Ordinal))
                return false;
            var style = SafeGetParagraphStyleNameLocal(paragraph);
            if (!DocumentStructureAnalyzer.IsDocumentTitleStyleName(style))
                return false;
            if (structure.BodyTitleLiveAnchorRangeStart >= 0)
            {
                try
                {
                    // The 8-character tolerance allows small shifts from earlier edits. A stored
                    // start of 1200 accepts a live start of 1205 but rejects 1210. A negative
                    // stored start skips this position check.
                    if (Math.Abs(paragraph.Range.Start - structure.BodyTitleLiveAnchorRangeStart) > 8)
                        return false;
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        private static bool TryResolveBodyTitleFromLiveAnchor(
            Word.Document doc,
            DocumentStructure structure,
            out Word.Paragraph topParagraph,
            out int topListIndex)
        {
            topParagraph = null;
            topListIndex = -1;
            if (doc == null || structure == null) return false;

            var autoTocEnd = GetAutoTableOfContentsEndExclusive(doc);

            // 结构活锚点 + 标题样式
            if (!string.IsNullOrWhiteSpace(structure.BodyTitleLiveAnchorText))
            {
                // Tries the paragraph nearest the stored position first, since it is the cheapest
                // exact match.
                if (structure.BodyTitleLiveAnchorRangeStart >= 0)
                {
                    var byStart = TryGetParagraphAtRangeStart(doc, structure.BodyTitleLiveAnchorRangeStart);
                    if (byStart != null && IsTrustedBodyTitleLiveAnchor(doc, structure, byStart))
                    {
                        topParagraph = byStart;
                        topListIndex = FindClosestParagraphListIndex(structure, topParagraph);
                        return true;
                    }
                }

                // The hint and the lower bound are the same value: the stored start, else the auto
                // TOC end, else 0.
                var hintStart = structure.BodyTitleLiveAnchorRangeStart >= 0
                    ? structure.BodyTitleLiveAnchorRangeStart
                    : (autoTocEnd > 0 ? autoTocEnd : 0);
                var minExclusive = structure.BodyTitleLiveAnchorRangeStart >= 0
                    ? structure.BodyTitleLiveAnchorRangeStart
                    : (autoTocEnd > 0 ? autoTocEnd : 0);
                topParagraph = ReFindBodyTitleParagraph(doc, structure.BodyTitleLiveAnchorText, hintStart, minExclusive);
                if (topParagraph != null && IsLiveParagraphPlausibleBodyTitleTop(doc, structure, topParagraph))
                {
                    topListIndex = FindClosestParagraphListIndex(structure, topParagraph);
                    return true;
                }

                if (AutoFormatDiagnostics.IsVerbose)
                    AutoFormatDiagnostics.BodyTitleDetail("活锚点未命中 | AnchorText=" + AutoFormatDiagnostics.PreviewText(structure.BodyTitleLiveAnchorText, 24)
                        + " | AnchorStart=" + structure.BodyTitleLiveAnchorRangeStart
                        + " | AutoTocEnd=" + autoTocEnd
                        + " | ReFind=" + (topParagraph != null ? "有段但未通过校验" : "null"));
            }

            // 自动目录之后的首个正文标题段落
            topParagraph = TryResolveBodyTitleAfterAutoToc(doc, structure);
            if (topParagraph == null) return false;
            topListIndex = FindClosestParagraphListIndex(structure, topParagraph);
            return true;
        }

        /// <summary>
        /// 扫描活段落：返回首个晚于自动目录末段且具备标题样式的正文标题。
        /// </summary>
        private static Word.Paragraph TryResolveBodyTitleAfterAutoToc(Word.Document doc, DocumentStructure structure)
        {
            if (doc == null) return null;

            var tocEnd = GetAutoTableOfContentsEndExclusive(doc);
            // Without an automatic TOC there is no bound to scan from, so nothing is returned.
            if (tocEnd <= 0)
                return null;

            if (structure != null
                && structure.BodyTitleLiveAnchorRangeStart >= 0
                && !string.IsNullOrWhiteSpace(structure.BodyTitleLiveAnchorText))
            {
                // A trusted anchor at its stored position is used before any scan.
                var trusted = TryGetParagraphAtRangeStart(doc, structure.BodyTitleLiveAnchorRangeStart);
                if (trusted != null && IsTrustedBodyTitleLiveAnchor(doc, structure, trusted))
                    return ExpandBodyTitleBlockTopParagraph(doc, trusted);
            }

            try
            {
                // Returns the first paragraph in document order at or after the TOC end that
                // survives the TOC filters and has a title style.
                foreach (Word.Paragraph para in doc.Paragraphs)
                {
                    int start;
                    try { start = para.Range.Start; } catch { continue; }
                    if (start < tocEnd) continue;
                    if (IsParagraphInsideDocumentToc(doc, para)) continue;

                    var text = SafeTrimParagraphText(para);
                    if (string.IsNullOrEmpty(text)) continue;
                    if (ManualTableOfContentsDetector.IsFangYuanTocTitleParagraph(para)) continue;
                    if (ManualTableOfContentsDetector.IsManualTocHeader(text)) continue;
                    if (ManualTableOfContentsDetector.LooksLikeFangYuanManualTocListItem(text, SafeRawParagraphText(para)))
                        continue;

                    var style = SafeGetParagraphStyleNameLocal(para);
                    if (!DocumentStructureAnalyzer.IsDocumentTitleStyleName(style))
                        continue;

                    // Every successful path in this method expands the match to the top of its
                    // title block before returning it.
                    return ExpandBodyTitleBlockTopParagraph(doc, para);
                }
            }
            catch { /* ignore */ }

            // 未扫描到标题样式段：以结构标题文本在 TocEnd 之后重定位
            string titleText = null;
            if (structure?.Paragraphs != null
                && structure.TitleParagraphIndex >= 0
                && structure.TitleParagraphIndex < structure.Paragraphs.Count)
            {
                var titleMeta = structure.Paragraphs[structure.TitleParagraphIndex];
                // Only a structure paragraph with the Title role and non-blank text supplies
                // search text.
                if (titleMeta != null && titleMeta.Role == ParagraphRole.Title
                    && !string.IsNullOrWhiteSpace(titleMeta.Text))
                {
                    titleText = titleMeta.Text.Trim();
                }
            }
            if (string.IsNullOrEmpty(titleText))
                return null;

            var searchFrom = structure != null && structure.BodyTitleLiveAnchorRangeStart >= 0
                ? structure.BodyTitleLiveAnchorRangeStart
                : tocEnd;
            // The search start and the lower bound are both the stored anchor start when present,
            // else the TOC end.
            var located = ReFindBodyTitleParagraph(doc, titleText, searchFrom, searchFrom);
            if (located == null) return null;
            return ExpandBodyTitleBlockTopParagraph(doc, located);
        }

        private static Word.Paragraph TryGetParagraphAtRangeStart(Word.Document doc, int rangeStart)
        {
            // Picks the paragraph whose start is nearest the target within ±8 characters. For a
            // target of 1200 with paragraphs at 1195 and 1203, 1203 wins (delta 3). Ties keep the
            // earlier paragraph because the comparison is strict. The whole document is scanned on
            // every call.
            if (doc == null || rangeStart < 0) return null;
            Word.Paragraph best = null;
            var bestDelta = int.MaxValue;
            try
            {
                foreach (Word.Paragraph para in doc.Paragraphs)
                {
                    int start;
                    try { start = para.Range.Start; } catch { continue; }
                    var delta = Math.Abs(start - rangeStart);
                    if (delta <= 8 && delta < bestDelta)
                    {
                        bestDelta = delta;
                        best = para;
                    }
                }
            }
            catch { /* ignore */ }
            return best;
        }

        #endregion

    }
}
