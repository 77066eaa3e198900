/*
 * Finds the paragraph that ends the table of contents ahead of the body title, so a next-page
 * section break can be placed there, and re-finds body-title and other paragraphs after compound
 * edits have made old references stale. TryResolveTocEndParagraphBeforeBody tries several sources
 * in a fixed order: the structure cache, the range of Word's automatic TOC field, a backward walk
 * from the body title, and then weaker fallbacks. Each success is reported through
 * LogTocSectionBreakResolved. The remaining helpers read and edit page-break characters ('\f') and
 * the PageBreakBefore flag, delete empty paragraphs, and write each edited paragraph's new range
 * back into its cached ParagraphAnalysis so that later lookups by RangeStart stay in step. Many
 * Word COM reads sit inside empty catches, so a failure turns into -1, null or false instead of an
 * exception.
 */
using System;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Miravik.Word.Common;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 目录 / 首尾页 / 两栏分节入口。
    /// </summary>
    public static partial class DocumentSectionBreakHelper
    {
        /// <summary>
        /// 正文标题前为目录/声明等，解析目录末段作为分节锚点。
        /// </summary>
        private static Word.Paragraph TryResolveTocEndParagraphBeforeBody(
            Word.Document doc,
            DocumentStructure structure,
            Word.Paragraph bodyTitle,
            int bodyListIndex)
        {
            // A null body title gives null at once. Otherwise the order is: a plausible cache hit,
            // then the TOC-field tail when the body start lies inside the TOC field, then the
            // TOC-field tail before the narrowed anchor, then the backward walk, then the
            // TOC-field tail before the title, then a stashed TOC header, and last the unchecked
            // cache hit.
            if (bodyTitle == null)
            {
                return null;
            }

            // This may be the trusted live anchor's start rather than bodyTitle's own start. It is
            // -1 when the range cannot be read, and the searches below turn that into
            // int.MaxValue, meaning no upper bound.
            int bodyTitleRangeStart = ResolveBodyTitleRangeStartForTocEnd(doc, structure, bodyTitle);
            bool bodyTitleTrustedLiveAnchor = IsTrustedBodyTitleLiveAnchor(doc, structure, bodyTitle);
            // This is the exclusive end of the automatic TOC field. Values of 0 or below are
            // treated as "no TOC field" throughout this method.
            int autoTocEnd = GetAutoTableOfContentsEndExclusive(doc);

            // An unknown body start is passed as int.MaxValue, so the cache lookup is unbounded.
            // The result is kept even when it is not accepted here, because it is the last
            // fallback at the end of the method.
            Word.Paragraph fromCache = TryResolveTocEndParagraphFromStructureCache(
                doc,
                structure,
                bodyTitleRangeStart > 0 ? bodyTitleRangeStart : int.MaxValue,
                bodyListIndex,
                autoTocEnd);
            // The short-circuit needs both a known body start and a passing plausibility check. An
            // unchecked cache hit is only used after every other source has failed.
            if (fromCache != null && bodyTitleRangeStart > 0
                && IsPlausibleTocEndBeforeBody(doc, fromCache, bodyTitleRangeStart, autoTocEnd))
            {
                LogTocSectionBreakResolved("结构·正文前目录末(短路)", fromCache, doc, bodyTitleRangeStart);
                return fromCache;
            }

            // Example: BodyStart=1200 and AutoTocEnd=1500 with an untrusted anchor. The detected
            // title position falls inside the TOC field, so the body start cannot bound the
            // search, and autoTocEnd is used as the bound instead.
            if (!bodyTitleTrustedLiveAnchor && autoTocEnd > 0 && bodyTitleRangeStart > 0
                && bodyTitleRangeStart < autoTocEnd)
            {
                AutoFormatDiagnostics.TocDetail(
                    "分节·正文起点在目录域内 | BodyStart=" + bodyTitleRangeStart
                    + " | AutoTocEnd=" + autoTocEnd + " | 改用目录域末段锚点");
                Word.Paragraph embedded = TryResolveTocEndParagraphFromAutoTocRange(
                    doc, structure, autoTocEnd, bodyListIndex);
                if (embedded != null)
                {
                    LogTocSectionBreakResolved("目录域内正文兜底·AutoToc末段", embedded, doc, bodyTitleRangeStart);
                    return embedded;
                }
            }

            // The search bound narrows to the live anchor start when that anchor is trusted or
            // lies earlier. Example: body start 2000 and anchor 1800 gives 1800; an untrusted
            // anchor at 2200 keeps 2000.
            int searchBeforeBodyStart = bodyTitleRangeStart > 0 ? bodyTitleRangeStart : int.MaxValue;
            if (structure != null && structure.BodyTitleLiveAnchorRangeStart >= 0)
            {
                if (bodyTitleTrustedLiveAnchor || structure.BodyTitleLiveAnchorRangeStart < searchBeforeBodyStart)
                {
                    searchBeforeBodyStart = structure.BodyTitleLiveAnchorRangeStart;
                }
            }

            // This step is skipped when there is no TOC field, or when neither the body start nor
            // an anchor gives a bound.
            if (autoTocEnd > 0 && searchBeforeBodyStart < int.MaxValue)
            {
                Word.Paragraph preferred = TryResolveTocEndParagraphFromAutoTocRange(
                    doc, structure, searchBeforeBodyStart, bodyListIndex);
                if (preferred != null)
                {
                    LogTocSectionBreakResolved(
                        bodyTitleTrustedLiveAnchor ? "活锚点前·AutoToc末段" : "自动目录域末段(优先)",
                        preferred,
                        doc,
                        bodyTitleRangeStart);
                    return preferred;
                }
            }

            // 兜底：活文档正文标题向前回溯
            Word.Paragraph tocTitleFallback = null;
            // This walks backward through the live document. Removable empty paragraphs and the
            // document title are passed over. The first paragraph inside a TOC field, or the first
            // manual TOC list item, is returned. A TOC header is stashed and the walk goes on. Any
            // other paragraph ends the walk.
            Word.Paragraph walkPrev = bodyTitle.Previous();
            int walkIndex = 0;
            while (walkPrev != null)
            {
                walkIndex++;
                string walkText = SafeTrimParagraphText(walkPrev);
                if (IsRemovableEmptyParagraph(walkPrev))
                {
                    AutoFormatDiagnostics.LogTocEndWalkStep(walkIndex, "跳过空段", walkText, -1, -1, false, false, false);
                    walkPrev = walkPrev.Previous();
                    continue;
                }

                // The title is passed over either when it is the trusted live anchor, or when it
                // has a title style and its trimmed text equals the cached title text exactly
                // (ordinal comparison).
                if (IsTrustedBodyTitleLiveAnchor(doc, structure, walkPrev)
                    || (DocumentStructureAnalyzer.IsDocumentTitleStyleName(SafeGetParagraphStyleNameLocal(walkPrev))
                        && structure != null && structure.TitleParagraphIndex >= 0
                        && string.Equals(
                            SafeTrimParagraphText(walkPrev),
                            GetStructureTitleText(structure),
                            StringComparison.Ordinal)))
                {
                    AutoFormatDiagnostics.LogTocEndWalkStep(
                        walkIndex, "跳过正文标题·继续回溯", walkText, -1, -1, false, false, false);
                    walkPrev = walkPrev.Previous();
                    continue;
                }

                // These positions only feed the diagnostics. They stay at -1 if the range cannot
                // be read.
                int candidateStart = -1;
                int candidateEnd = -1;
                try
                {
                    candidateStart = walkPrev.Range.Start;
                    candidateEnd = walkPrev.Range.End;
                }
                catch
                {
                }

                // These three flags are computed for the current paragraph; only insideDocToc and
                // isTocEntry can end the walk with a result.
                bool insideDocToc = IsParagraphInsideDocumentToc(doc, walkPrev);
                bool isTocEntry = ManualTableOfContentsDetector.LooksLikeFangYuanManualTocListItem(
                    SafeTrimParagraphText(walkPrev),
                    SafeRawParagraphText(walkPrev));
                bool isTocTitle = ManualTableOfContentsDetector.IsFangYuanTocTitleParagraph(walkPrev)
                    || ManualTableOfContentsDetector.IsManualTocHeader(SafeTrimParagraphText(walkPrev));

                // Because the walk runs backward, the first hit is the TOC paragraph nearest to
                // the body title.
                if (insideDocToc || isTocEntry)
                {
                    AutoFormatDiagnostics.LogTocEndWalkStep(
                        walkIndex, "命中·距正文最近", walkText, candidateStart, candidateEnd,
                        insideDocToc, isTocEntry, isTocTitle);
                    LogTocSectionBreakResolved("活文档·距正文最近", walkPrev, doc, bodyTitleRangeStart);
                    return walkPrev;
                }

                // A header alone is kept as a weaker fallback. It is used only if the TOC-field
                // search after the walk also finds nothing.
                if (isTocTitle)
                {
                    tocTitleFallback = walkPrev;
                    AutoFormatDiagnostics.LogTocEndWalkStep(
                        walkIndex, "暂存目录标题·继续回溯", walkText, -1, -1, false, false, true);
                    walkPrev = walkPrev.Previous();
                    continue;
                }

                AutoFormatDiagnostics.LogTocEndWalkStep(
                    walkIndex, "终止·非目录", walkText, -1, -1, false, false, false);
                break;
            }

            // This bound comes from bodyTitleRangeStart alone, without the live-anchor narrowing
            // applied earlier.
            int fallbackBeforeBodyStart = bodyTitleRangeStart > 0 ? bodyTitleRangeStart : int.MaxValue;
            Word.Paragraph autoTocFallback = TryResolveTocEndParagraphFromAutoTocRange(
                doc, structure, fallbackBeforeBodyStart, bodyListIndex);
            if (autoTocFallback != null)
            {
                LogTocSectionBreakResolved("自动目录域末段", autoTocFallback, doc, bodyTitleRangeStart);
                return autoTocFallback;
            }

            if (tocTitleFallback != null)
            {
                LogTocSectionBreakResolved("活文档·仅目录标题", tocTitleFallback, doc, bodyTitleRangeStart);
                return tocTitleFallback;
            }

            // 最后才退回结构缓存
            if (fromCache != null)
            {
                LogTocSectionBreakResolved("结构缓存·目录末", fromCache, doc, bodyTitleRangeStart);
                return fromCache;
            }

            // The TOC end is read again for the log, since earlier steps touched the document only
            // through reads.
            AutoFormatDiagnostics.LogTocSectionBreakUnresolved(
                bodyTitleRangeStart,
                GetAutoTableOfContentsEndExclusive(doc));
            return null;
        }

        private static string GetStructureTitleText(DocumentStructure structure)
        {
            // Returns null when there is no cache, the title index is out of range, or the cached
            // text is blank. Otherwise it returns the trimmed text used for the ordinal comparison
            // in the walk above.
            if (structure?.Paragraphs == null
                || structure.TitleParagraphIndex < 0
                || structure.TitleParagraphIndex >= structure.Paragraphs.Count)
            {
                return null;
            }

            ParagraphAnalysis title = structure.Paragraphs[structure.TitleParagraphIndex];
            if (title == null || string.IsNullOrWhiteSpace(title.Text))
            {
                return null;
            }

            return title.Text.Trim();
        }

        /// <summary>
        /// 目录末段插分节前的正文起点：可信活锚点优先，否则取正文标题段落 Start。
        /// </summary>
        private static int ResolveBodyTitleRangeStartForTocEnd(
            Word.Document doc,
            DocumentStructure structure,
            Word.Paragraph bodyTitle)
        {
            // The cached anchor start wins only when it is set and trusted for this bodyTitle. -1
            // means the start is unknown, and callers read that as "no bound".
            if (structure != null && structure.BodyTitleLiveAnchorRangeStart >= 0
                && IsTrustedBodyTitleLiveAnchor(doc, structure, bodyTitle))
            {
                return structure.BodyTitleLiveAnchorRangeStart;
            }

            if (bodyTitle == null)
            {
                return -1;
            }

            try
            {
                return bodyTitle.Range.Start;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// 按正文标题段落起点，在自动目录域内解析目录末段。
        /// </summary>
        private static Word.Paragraph TryResolveTocEndParagraphFromAutoTocRange(
            Word.Document doc,
            Word.Paragraph bodyTitleParagraph)
        {
            // This overload passes no structure and list index -1, so only the live
            // bodyTitleParagraph start bounds the search.
            if (doc == null || bodyTitleParagraph == null)
            {
                return null;
            }

            int bodyTitleRangeStart;
            try
            {
                bodyTitleRangeStart = bodyTitleParagraph.Range.Start;
            }
            catch
            {
                return null;
            }

            return TryResolveTocEndParagraphFromAutoTocRange(doc, null, bodyTitleRangeStart, -1);
        }

        private static Word.Paragraph TryResolveTocEndParagraphFromAutoTocRange(
            Word.Document doc,
            DocumentStructure structure,
            int bodyStartExclusive,
            int bodyListIndex = -1)
        {
            // A bound of 0 or below is treated as unknown, and the method gives up rather than
            // scan without an upper limit.
            if (doc == null || bodyStartExclusive <= 0)
            {
                return null;
            }

            int autoTocEnd = GetAutoTableOfContentsEndExclusive(doc);
            if (autoTocEnd <= 0)
            {
                return null;
            }

            // The cache lookup runs first, bounded by both the body start and the TOC end. A live
            // scan happens only when the cache gives nothing.
            Word.Paragraph cached = TryResolveTocEndParagraphFromStructureCache(
                doc, structure, bodyStartExclusive, bodyListIndex, autoTocEnd);
            if (cached != null)
            {
                return cached;
            }

            // The floor is the start of the last TOC in Word's 1-based collection, so index Count
            // selects it. It stays 0 when there is no TOC or the read fails, and then overlapsToc
            // accepts any paragraph starting before autoTocEnd.
            int tocScanFloor = 0;
            try
            {
                if (doc.TablesOfContents != null && doc.TablesOfContents.Count > 0)
                {
                    tocScanFloor = doc.TablesOfContents[doc.TablesOfContents.Count].Range.Start;
                }
            }
            catch
            {
            }

            Word.Paragraph best = null;
            int bestScore = -1;
            try
            {
                // This is a linear scan of every paragraph that keeps the one with the largest
                // End. Example: floor=100, autoTocEnd=900, body=1000. A paragraph [850,880)
                // overlaps the TOC and wins, while [920,950) starts past 900 and is skipped unless
                // it lies inside a TOC field.
                foreach (Word.Paragraph p in doc.Paragraphs)
                {
                    if (IsRemovableEmptyParagraph(p) || IsTrustedBodyTitleLiveAnchor(doc, structure, p))
                    {
                        continue;
                    }

                    int candStart;
                    int candEnd;
                    try
                    {
                        candStart = p.Range.Start;
                        candEnd = p.Range.End;
                    }
                    catch
                    {
                        continue;
                    }

                    // Any paragraph whose End reaches or passes the body start is excluded,
                    // including one whose End equals it exactly.
                    if (candEnd >= bodyStartExclusive)
                    {
                        continue;
                    }

                    bool insideDocToc = IsParagraphInsideDocumentToc(doc, p);
                    bool overlapsToc = candEnd > tocScanFloor && candStart < autoTocEnd;
                    if (!insideDocToc && !overlapsToc)
                    {
                        continue;
                    }
                    // A strict greater-than keeps the earlier paragraph on ties. An exception
                    // during enumeration ends the scan and keeps the best found so far.
                    if (candEnd > bestScore)
                    {
                        bestScore = candEnd;
                        best = p;
                    }
                }
            }
            catch
            {
            }

            return best;
        }

        private static void LogTocSectionBreakResolved(
            string resolveSource,
            Word.Paragraph anchor,
            Word.Document doc,
            int bodyTitleRangeStart)
        {
            // When logging is not verbose, the method returns before any COM reads are made.
            if (!AutoFormatDiagnostics.IsVerbose || anchor == null)
            {
                return;
            }

            // These defaults stay in place if any read inside the try fails partway through.
            int a = -1;
            int b = -1;
            string text = SafeTrimParagraphText(anchor);
            bool inDocToc = false;
            bool isTocTitle = false;
            try
            {
                a = anchor.Range.Start;
                b = anchor.Range.End;
                inDocToc = IsParagraphInsideDocumentToc(doc, anchor);
                isTocTitle = ManualTableOfContentsDetector.IsFangYuanTocTitleParagraph(anchor)
                    || ManualTableOfContentsDetector.IsManualTocHeader(text);
            }
            catch
            {
            }

            AutoFormatDiagnostics.LogTocSectionBreakAnchor(
                resolveSource,
                a,
                b,
                text,
                inDocToc,
                isTocTitle,
                bodyTitleRangeStart,
                GetAutoTableOfContentsEndExclusive(doc));
        }

        private static Word.Paragraph TryFindTocTitleParagraphBeforeBodyTitle(
            Word.Document doc,
            Word.Paragraph bodyTitleParagraph)
        {
            if (doc == null || bodyTitleParagraph == null)
            {
                return null;
            }

            try
            {
                // Walking backward, the first TOC header found is returned. Paragraphs inside a
                // TOC field and manual TOC list items are passed over. Any other paragraph ends
                // the walk with null, and so does a COM failure.
                Word.Paragraph p = bodyTitleParagraph.Previous();
                while (p != null)
                {
                    if (ManualTableOfContentsDetector.IsFangYuanTocTitleParagraph(p)
                        || ManualTableOfContentsDetector.IsManualTocHeader(SafeTrimParagraphText(p)))
                    {
                        return p;
                    }

                    if (doc.TablesOfContents != null && doc.TablesOfContents.Count > 0
                        && IsParagraphInsideDocumentToc(doc, p))
                    {
                        p = p.Previous();
                        continue;
                    }

                    if (!ManualTableOfContentsDetector.LooksLikeFangYuanManualTocListItem(
                            SafeTrimParagraphText(p),
                            SafeRawParagraphText(p)))
                    {
                        break;
                    }

                    p = p.Previous();
                }
            }
            catch
            {
            }

            return null;
        }

        private static bool IsParagraphInsideDocumentToc(Word.Document doc, Word.Paragraph paragraph)
        {
            if (doc == null || paragraph == null)
            {
                return false;
            }

            try
            {
                // Only the paragraph's start is tested against each TOC's half-open range [Start,
                // End). Word collections are 1-based, hence the loop from 1 to Count.
                int start = paragraph.Range.Start;
                if (doc.TablesOfContents == null || doc.TablesOfContents.Count == 0)
                {
                    return false;
                }

                for (int i = 1; i <= doc.TablesOfContents.Count; i++)
                {
                    Word.TableOfContents toc = doc.TablesOfContents[i];
                    if (toc != null && start >= toc.Range.Start && start < toc.Range.End)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// 复合操作里段落可能被删空/合并，用「标题锚点文本 + 缓存下标」在当前活文档重新定位正文标题段落。
        /// </summary>
        private static Word.Paragraph ReFindBodyTitleTopParagraph(
            Word.Document doc,
            DocumentStructure structure,
            string anchorText,
            int approximateStart,
            int minRangeStartAfterFrontMatter)
        {
            // There are three tiers. First, the cached live anchor, if its current text still
            // matches and it starts at or after the front-matter bound. Second, the structure
            // title index, moved up over Title/Subtitle entries. Third, a text search near
            // approximateStart.
            if (structure != null
                && structure.BodyTitleLiveAnchorRangeStart >= 0
                && !string.IsNullOrWhiteSpace(structure.BodyTitleLiveAnchorText))
            {
                Word.Paragraph liveAnchor = TryGetParagraphAtRangeStart(doc, structure.BodyTitleLiveAnchorRangeStart);
                if (liveAnchor != null
                    && string.Equals(
                        SafeTrimParagraphText(liveAnchor),
                        structure.BodyTitleLiveAnchorText.Trim(),
                        StringComparison.Ordinal)
                    && (minRangeStartAfterFrontMatter <= 0
                        || liveAnchor.Range.Start >= minRangeStartAfterFrontMatter))
                {
                    return liveAnchor;
                }
            }

            if (structure != null && structure.Paragraphs != null && structure.TitleParagraphIndex >= 0)
            {
                int anchorIdx = structure.TitleParagraphIndex;
                // Example: TitleParagraphIndex=7, entry 6 empty, entry 5 Subtitle, entry 4 body
                // text. i=6 is skipped, i=5 sets anchorIdx=5, and i=4 breaks, giving 5. Empty
                // entries never move the anchor, and a null entry stops the loop.
                for (int i = anchorIdx - 1; i >= 0; i--)
                {
                    ParagraphAnalysis prev = structure.Paragraphs[i];
                    if (prev == null)
                    {
                        break;
                    }

                    if (prev.Role == ParagraphRole.Title || prev.Role == ParagraphRole.Subtitle)
                    {
                        anchorIdx = i;
                        continue;
                    }

                    if (!prev.IsEmpty)
                    {
                        break;
                    }
                }

                if (anchorIdx >= 0 && anchorIdx < structure.Paragraphs.Count)
                {
                    Word.Paragraph fromStructure = ResolveLiveParagraph(doc, structure.Paragraphs[anchorIdx]);
                    if (fromStructure != null)
                    {
                        // A bound of 0 or below disables the front-matter check. If the start
                        // cannot be read, the paragraph is still returned rather than falling
                        // through to the text search.
                        if (minRangeStartAfterFrontMatter <= 0)
                        {
                            return fromStructure;
                        }

                        try
                        {
                            if (fromStructure.Range.Start >= minRangeStartAfterFrontMatter)
                            {
                                return fromStructure;
                            }
                        }
                        catch
                        {
                            return fromStructure;
                        }
                    }
                }
            }

            // The text search is the last resort. It returns null when anchorText is blank.
            return ReFindBodyTitleParagraph(doc, anchorText, approximateStart, minRangeStartAfterFrontMatter);
        }

        private static Word.Paragraph ReFindBodyTitleParagraph(
            Word.Document doc,
            string anchorText,
            int approximateStart,
            int minRangeStartAfterFrontMatter)
        {
            if (doc == null || string.IsNullOrWhiteSpace(anchorText))
            {
                return null;
            }

            // Candidates need an exact ordinal match on trimmed text, a start at or after the
            // front-matter bound, and either a title style or a title-like text. The one nearest
            // approximateStart wins, and ties keep the earlier paragraph.
            Word.Paragraph best = null;
            int bestDistance = int.MaxValue;
            string anchor = anchorText.Trim();
            try
            {
                foreach (Word.Paragraph p in doc.Paragraphs)
                {
                    string t = SafeTrimParagraphText(p);
                    if (!string.Equals(t, anchor, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    int startIdx;
                    try
                    {
                        startIdx = p.Range.Start;
                    }
                    catch
                    {
                        continue;
                    }

                    if (minRangeStartAfterFrontMatter > 0 && startIdx < minRangeStartAfterFrontMatter)
                    {
                        continue;
                    }

                    string style = SafeGetParagraphStyleNameLocal(p);
                    bool isTitleLike = DocumentStructureAnalyzer.IsDocumentTitleStyleName(style)
                        && DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(t);
                    // Inside a TOC field a paragraph needs both the style and the candidate test,
                    // so a TOC entry that repeats the title text is passed over.
                    if (IsParagraphInsideDocumentToc(doc, p) && !isTitleLike)
                    {
                        continue;
                    }

                    if (!DocumentStructureAnalyzer.IsDocumentTitleStyleName(style)
                        && !DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(t))
                    {
                        continue;
                    }

                    // Example: approximateStart=500 with matches at 120 and 640 gives distances
                    // 380 and 140, so the paragraph at 640 wins.
                    int dist = Math.Abs(startIdx - approximateStart);
                    if (dist < bestDistance)
                    {
                        bestDistance = dist;
                        best = p;
                    }
                }
            }
            catch
            {
            }

            return best;
        }

        /// <summary>
        /// 复合操作（完全去页边距、目录+封面分节等）后单段引用可能失效，按锚点文本+位置重查子段落。
        /// 免仅靠 index 行号，避免删空段/目录后错位。
        /// </summary>
        private static Word.Paragraph ReFindParagraphByAnchor(Word.Document doc, Word.Paragraph original)
        {
            if (doc == null || original == null)
            {
                return null;
            }

            // This returns the first paragraph in document order with the same trimmed text whose
            // start lies within TrailingBlankMaxParagraphDeletesPerPass characters of the old
            // start. When nothing matches or a read fails, the original reference is returned, so
            // non-null inputs never yield null.
            try
            {
                string origText = SafeTrimParagraphText(original);
                int approxStart = original.Range.Start;
                foreach (Word.Paragraph p in doc.Paragraphs)
                {
                    if (string.Equals(SafeTrimParagraphText(p), origText, StringComparison.Ordinal)
                        && Math.Abs(p.Range.Start - approxStart) < TrailingBlankMaxParagraphDeletesPerPass)
                    {
                        return p;
                    }
                }
            }
            catch
            {
            }

            return original;
        }

        private static Word.Paragraph GetFirstNonRemovableParagraphAfter(Word.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return null;
            }

            // Removable empty paragraphs are skipped. The result is null at the end of the
            // document.
            Word.Paragraph next = paragraph.Next();
            while (next != null && IsRemovableEmptyParagraph(next))
            {
                next = next.Next();
            }

            return next;
        }

        private static Word.Paragraph ResolveLiveParagraph(Word.Document doc, ParagraphAnalysis analysis)
        {
            if (analysis == null)
            {
                return null;
            }

            // A start of 0 skips the range lookup and falls to the index lookup. The cached
            // Paragraph reference is the last resort and may be stale.
            if (analysis.RangeStart > 0)
            {
                Word.Paragraph byRange = TryGetParagraphAtRangeStart(doc, analysis.RangeStart);
                if (byRange != null)
                {
                    return byRange;
                }
            }

            return StyleApplier.TryGetLiveParagraph(doc, analysis.Index)
                ?? analysis.Paragraph;
        }

        private static int FindPreviousScannableListIndex(DocumentStructure structure, int fromListIndex)
        {
            if (structure?.Paragraphs == null)
            {
                return -1;
            }

            // This scans back for the nearest earlier entry that is non-empty and not inside a
            // container. It returns -1 when there is none.
            for (int i = fromListIndex - 1; i >= 0; i--)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p != null && !p.IsEmpty && !p.IsInsideContainer)
                {
                    return i;
                }
            }

            return -1;
        }

        private static void ReplacePageBreakWithSectionBreakAtParagraphEnd(
            Word.Paragraph paragraph,
            ParagraphAnalysis cached)
        {
            if (paragraph == null)
            {
                return;
            }

            // Any existing trailing page-break character is removed first, so the paragraph does
            // not carry both a manual page break and the new section break.
            RemoveTrailingPageBreakChar(paragraph);

            // Duplicate keeps the paragraph's own range from being moved by the collapse, so the
            // break goes in at the paragraph's end position.
            Word.Range range = paragraph.Range.Duplicate;
            object collapseEnd = Word.WdCollapseDirection.wdCollapseEnd;
            range.Collapse(ref collapseEnd);
            object nextPage = Word.WdBreakType.wdSectionBreakNextPage;
            range.InsertBreak(ref nextPage);

            // Inserting the break shifts positions, so the cached flags and range are refreshed to
            // keep later RangeStart lookups valid.
            if (cached != null)
            {
                cached.HasPageBreakAfter = false;
                cached.PageBreakFlagsResolved = true;
                RefreshCachedRangeOnParagraph(cached, paragraph);
            }
        }

        private static void ClearPageBreakBeforeOnBodyParagraph(
            Word.Paragraph paragraph,
            ParagraphAnalysis cached)
        {
            if (paragraph == null)
            {
                return;
            }

            try
            {
                if (paragraph.Format != null)
                {
                    // PageBreakBefore is an integer flag in Word's interop, and 0 clears it.
                    paragraph.Format.PageBreakBefore = 0;
                }
            }
            catch
            {
            }

            // The flag is cleared before the leading '\f' is removed, so both page-break sources
            // are gone before the cache is refreshed.
            RemoveLeadingPageBreakChar(paragraph);
            if (cached != null)
            {
                cached.HasPageBreakBefore = false;
                cached.PageBreakFlagsResolved = true;
                RefreshCachedRangeOnParagraph(cached, paragraph);
            }
        }

        private static bool ParagraphHasTrailingPageBreak(Word.Paragraph paragraph)
        {
            try
            {
                // In Range.Text a section break also shows as '\f', so ending with a section break
                // is excluded in order to report only true page breaks.
                return DocumentStructureAnalyzer.HasTrailingPageBreakChar(paragraph.Range.Text ?? string.Empty)
                    && !ParagraphEndsWithSectionBreak(paragraph);
            }
            catch
            {
                return false;
            }
        }

        private static void RemoveTrailingPageBreakChar(Word.Paragraph paragraph)
        {
            if (paragraph == null || ParagraphEndsWithSectionBreak(paragraph))
            {
                return;
            }

            Word.Range range = paragraph.Range;
            if (range == null)
            {
                return;
            }

            string raw;
            try
            {
                raw = range.Text ?? string.Empty;
            }
            catch
            {
                return;
            }

            // This trims trailing paragraph and cell marks, line breaks, spaces and tabs; '\f' is
            // not in that set, so it stops the loop. Example: raw "Text\f\r" of length 6: end
            // drops to 5, raw[4] is '\f', and the single character at Start+4 is deleted.
            int end = raw.Length;
            while (end > 0)
            {
                char c = raw[end - 1];
                if (c != '\r' && c != '\n' && c != '\a'
                    && c != '\v' && c != ' ' && c != '\t')
                {
                    break;
                }

                end--;
            }

            if (end <= 0 || raw[end - 1] != '\f')
            {
                return;
            }

            try
            {
                // The offset assumes that characters in Range.Text map one-to-one to document
                // positions inside the range.
                int charStart = range.Start + (end - 1);
                Word.Range br = range.Document.Range(charStart, charStart + 1);
                br.Delete();
            }
            catch
            {
            }
        }

        private static void RemoveLeadingPageBreakChar(Word.Paragraph paragraph)
        {
            if (paragraph == null || ParagraphEndsWithSectionBreak(paragraph))
            {
                return;
            }

            Word.Range range = paragraph.Range;
            if (range == null)
            {
                return;
            }

            string raw;
            try
            {
                raw = range.Text ?? string.Empty;
            }
            catch
            {
                return;
            }

            // Only spaces and tabs may come before a leading '\f'. Any other first character
            // leaves the paragraph unchanged.
            int i = 0;
            while (i < raw.Length && (raw[i] == ' ' || raw[i] == '\t'))
            {
                i++;
            }

            if (i >= raw.Length || raw[i] != '\f')
            {
                return;
            }

            try
            {
                int charStart = range.Start + i;
                Word.Range br = range.Document.Range(charStart, charStart + 1);
                br.Delete();
            }
            catch
            {
            }
        }

        private static void RefreshCachedRangeOnParagraph(ParagraphAnalysis analysis, Word.Paragraph paragraph)
        {
            if (analysis == null || paragraph == null)
            {
                return;
            }

            try
            {
                Word.Range range = paragraph.Range;
                if (range == null)
                {
                    return;
                }

                // Edits shift later document positions, so the cache is rewritten from the live
                // range, and the paragraph reference is stored too.
                analysis.RangeStart = range.Start;
                analysis.RangeEnd = range.End;
                analysis.Paragraph = paragraph;
            }
            catch
            {
            }
        }

        private static bool TryDeleteEmptyParagraph(
            Word.Document doc,
            Word.Paragraph paragraph,
            string operation)
        {
            if (paragraph == null)
            {
                return false;
            }

            // Only paragraphs that pass the removability rules are deleted. true means Delete did
            // not throw.
            if (!IsRemovableEmptyParagraph(paragraph))
            {
                return false;
            }

            // Diagnostics record the paragraph before deletion, because afterwards its range no
            // longer exists.
            FloatingShapeAnchorDiagnostics.LogBeforeEmptyParagraphDelete(doc, paragraph, operation);

            try
            {
                Word.Range range = paragraph.Range;
                object empty = Type.Missing;
                object unit = Type.Missing;
                // With Type.Missing for both unit and count, the whole paragraph range is deleted.
                range.Delete(ref empty, ref unit);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warning(
                    "AutoFormat 删除空段失败(" + (operation ?? "-") + "):" + ex.Message,
                    ex);
                return false;
            }
        }

        private static bool IsRemovableEmptyParagraph(Word.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return false;
            }

            // A removable paragraph is outside any table, visually empty, has no PageBreakBefore
            // and no leading or trailing page-break character, is not a protected front-matter
            // boundary, and does not anchor a floating shape that must be kept. Failed format
            // reads count as "no break".
            if (WordHelper.IsRangeInTable(paragraph.Range))
            {
                return false;
            }

            if (!IsParagraphTextVisuallyEmpty(paragraph))
            {
                return false;
            }

            try
            {
                if (paragraph.Format.PageBreakBefore != 0)
                {
                    return false;
                }
            }
            catch
            {
            }

            try
            {
                // The raw trailing check here is not limited by the section-break test, unlike
                // ParagraphHasTrailingPageBreak.
                if (ParagraphHasTrailingPageBreak(paragraph))
                {
                    return false;
                }

                string raw = paragraph.Range.Text ?? string.Empty;
                if (DocumentStructureAnalyzer.HasLeadingPageBreakChar(raw))
                {
                    return false;
                }
                if (DocumentStructureAnalyzer.HasTrailingPageBreakChar(raw))
                {
                    return false;
                }
            }
            catch
            {
            }

            if (IsProtectedFrontMatterSectionBoundaryParagraph(paragraph))
            {
                return false;
            }

            if (FloatingShapeAnchorDiagnostics.ShouldPreserveEmptyParagraphAnchor(
                    FloatingShapeAnchorDiagnostics.TryGetDocument(paragraph),
                    paragraph,
                    "IsRemovableEmptyParagraph"))
            {
                return false;
            }

            return true;
        }

        private static bool IsSkippableFrontMatterBreakCarrierParagraph(
            Word.Document doc,
            Word.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return false;
            }

            if (!IsParagraphTextVisuallyEmpty(paragraph))
            {
                return false;
            }

            // In documents with at least three sections, the first paragraph of section 2 is never
            // skippable. Otherwise the result is true only for a visually empty paragraph that
            // carries some break signal.
            if (doc != null
                && doc.Sections != null
                && doc.Sections.Count >= 3
                && IsFirstParagraphOfDocumentSection(paragraph, 2))
            {
                return false;
            }

            bool hasBreakSignal = false;
            try
            {
                // Each signal is checked in its own try, so a failed format read does not hide a
                // break character found later.
                if (paragraph.Format.PageBreakBefore != 0)
                {
                    hasBreakSignal = true;
                }
            }
            catch
            {
            }

            try
            {
                if (ParagraphHasTrailingPageBreak(paragraph))
                {
                    hasBreakSignal = true;
                }

                if (DocumentStructureAnalyzer.HasLeadingPageBreakChar(paragraph.Range.Text ?? string.Empty))
                {
                    hasBreakSignal = true;
                }

                if (ParagraphEndsWithSectionBreak(paragraph))
                {
                    hasBreakSignal = true;
                }
            }
            catch
            {
            }

            return hasBreakSignal;
        }

        private static bool TryClearRedundantPageBreakAtNewSectionParagraph(Word.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return false;
            }

            // A paragraph ending with a section break is left untouched, because its trailing '\f'
            // is the section break itself.
            if (ParagraphEndsWithSectionBreak(paragraph))
            {
                return false;
            }

            bool changed = false;
            try
            {
                if (paragraph.Format.PageBreakBefore != 0)
                {
                    paragraph.Format.PageBreakBefore = 0;
                    changed = true;
                }
            }
            catch
            {
            }

            // changed reports that a removal was attempted. The Remove helpers swallow their own
            // failures, so it does not prove that a character was deleted.
            if (ParagraphHasTrailingPageBreak(paragraph))
            {
                RemoveTrailingPageBreakChar(paragraph);
                changed = true;
            }

            // The raw text is read again here, after any trailing removal above has already
            // changed the paragraph.
            if (DocumentStructureAnalyzer.HasLeadingPageBreakChar(SafeRawParagraphText(paragraph)))
            {
                RemoveLeadingPageBreakChar(paragraph);
                changed = true;
            }

            if (changed && AutoFormatDiagnostics.IsVerbose)
            {
                int start = -1;
                try
                {
                    start = paragraph.Range.Start;
                }
                catch
                {
                }

                AutoFormatDiagnostics.TocDetail(
                    "新节首剥除分页符 | Start=" + start);
            }

            return changed;
        }
    }
}
