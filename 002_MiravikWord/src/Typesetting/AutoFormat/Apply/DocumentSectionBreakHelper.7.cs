/*
 * Finds the last table-of-contents paragraph and the last cover paragraph, which serve as the
 * anchors for section breaks between the cover, the contents and the body. The contents end is
 * resolved only from the cached DocumentStructure paragraph list, by Role and list index, and
 * ResolveLiveParagraph maps each cached entry to a live Word paragraph. The auto TOC field's end
 * position is used as a second anchor and as a bound on how far past it a candidate may lie. Every
 * candidate must end strictly before the body anchor's start position. Failures give null and a -1
 * index, and Word COM exceptions are caught and turned into null or false.
 */
using System;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Structure = Miravik.Word.Typesetting.AutoFormat.Models.DocumentStructure;
using Analysis = Miravik.Word.Typesetting.AutoFormat.Models.ParagraphAnalysis;
using Role = Miravik.Word.Typesetting.AutoFormat.Models.ParagraphRole;
using Options = Miravik.Word.Typesetting.AutoFormat.Models.FormatOptions;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 前辅文分节：封面与自动目录须各占一节（封面→目录→正文）。
    /// </summary>
    public static partial class DocumentSectionBreakHelper
    {
        /// <summary>
        /// 仅通过已缓存的文档树 + ListIndex 解析目录范围，禁止为定界启动扫描目录文本。
        /// </summary>
        private static Word.Paragraph TryBindTocEndParagraphOnce(
            Word.Document doc,
            Structure structure,
            int bodyListIndex,
            int bodyAnchorStart,
            int autoTocEndExclusive,
            out int tocEndListIndex)
        {
            // Reset first so that every early return leaves the caller with -1.
            tocEndListIndex = -1;
            if (doc == null || structure == null || bodyAnchorStart <= 0)
                return null;

            // Prefer the TOC run directly above the body, and fall back to the last TOC-role
            // paragraph before the analyzer's contents end index.
            tocEndListIndex = FindLastStructureTocListIndexBeforeBody(structure, bodyListIndex);
            if (tocEndListIndex < 0)
                tocEndListIndex = FindLastStructureTocListIndexInRegion(structure);

            if (tocEndListIndex >= 0 && tocEndListIndex < structure.Paragraphs.Count)
            {
                var live = ResolveLiveParagraph(doc, structure.Paragraphs[tocEndListIndex]);
                // A cached candidate is accepted only if its live range passes the position and
                // text checks, otherwise the field-end path below is tried.
                if (IsPlausibleTocEndBeforeBody(doc, live, bodyAnchorStart, autoTocEndExclusive))
                {
                    // The log source label records whether a field end position was also known
                    // when the structure index matched.
                    LogTocEndBindResolved(autoTocEndExclusive > 0 ? "Bind·ListIdx+域End" : "Bind·结构ListIdx", live, doc, bodyAnchorStart, autoTocEndExclusive);
                    return live;
                }
            }

            if (autoTocEndExclusive > 0)
            {
                var byField = TryGetParagraphAtAutoTocFieldEnd(doc, autoTocEndExclusive, bodyAnchorStart);
                if (byField != null)
                {
                    // Maps the field-derived paragraph back to a cached index so the out value
                    // matches the returned paragraph.
                    tocEndListIndex = FindClosestParagraphListIndex(structure, byField);
                    LogTocEndBindResolved("Bind·域End单点", byField, doc, bodyAnchorStart, autoTocEndExclusive);
                    return byField;
                }
            }

            // Both paths failed; tocEndListIndex may still hold a structure index that was
            // rejected as implausible, even though null is returned.
            LogHelper.Warning(
                "[AutoFormat][前辅文] Bind.TocEnd 未命中(已禁止慢路径) | BodyStart=" + bodyAnchorStart +
                " | AutoTocEnd=" + autoTocEndExclusive + " | TocListIdx=" + tocEndListIndex);
            return null;
        }

        private static Word.Paragraph TryBindCoverEndParagraphOnce(
            Word.Document doc,
            Structure structure,
            Options options,
            int coverStart,
            int coverEnd,
            out int coverEndListIndex)
        {
            coverEndListIndex = -1;
            if (doc == null || structure == null || options == null || !options.DetectCover)
                return null;

            // The cached drafting-date index is tried first, and only a miss triggers resolution
            // within the coverStart..coverEnd range.
            coverEndListIndex = CoverDetector.GetLastCoverDraftingDateListIndex(structure);
            if (coverEndListIndex < 0)
                coverEndListIndex = CoverDetector.ResolveLastCoverDraftingDateIndex(structure, coverStart, coverEnd);
            if (coverEndListIndex < 0 || coverEndListIndex >= structure.Paragraphs.Count)
                return null;

            return ResolveLiveParagraph(doc, structure.Paragraphs[coverEndListIndex]);
        }
        /// <summary>
        /// Holds the resolved front-matter anchors; each list index of -1 means that anchor was not
        /// resolved.
        /// </summary>
        private sealed class FrontMatterBoundaries
        {
            public Word.Paragraph BodyTitle;// 锚点
            public Analysis BodyAnalysis;
            public string BodyAnchorText;
            public int BodyAnchorStart;
            public int BodyListIndex = -1;
            public Word.Paragraph TocEndParagraph;// 目录尾
            public int TocEndListIndex = -1;
            public Word.Paragraph CoverEndParagraph;// 封面尾
            public int CoverEndListIndex = -1;
            public bool HasToc;
            public bool HasCover;
            /// <summary>
            /// Character position just past the auto TOC field; 0 or less means no field end is
            /// known.
            /// </summary>
            public int AutoTocEndExclusive;// 自动目录段末尾
        }

        /// <summary>
        /// Walks backwards from the paragraph above the body, skipping nulls and non-TOC paragraphs
        /// until a TOC one is seen, then stops at the first non-TOC paragraph after that run.
        /// </summary>
        private static int FindLastStructureTocListIndexBeforeBody(Structure structure, int bodyListIndex)
        {
            if (structure?.Paragraphs == null || bodyListIndex <= 0)
                return -1;

            int last = -1;
            for (int i = bodyListIndex - 1; i >= 0; i--)
            {
                var p = structure.Paragraphs[i];
                if (p == null)
                    continue;
                if (p.Role == Role.TableOfContents)
                    last = i;
                else if (last >= 0)
                    break;
            }

            return last;
        }

        /// <summary>
        /// Returns the highest TOC-role index below the analyzer's exclusive contents end, or -1
        /// when that end is 0 or less or no TOC paragraph lies below it.
        /// </summary>
        private static int FindLastStructureTocListIndexInRegion(Structure structure)
        {
            if (structure?.Paragraphs == null)
                return -1;

            int tocEndExclusive = DocumentStructureAnalyzer.GetTableOfContentsEndExclusiveIndex(structure);
            if (tocEndExclusive <= 0)
                return -1;

            for (int i = tocEndExclusive - 1; i >= 0; i--)
            {
                var p = structure.Paragraphs[i];
                if (p != null && p.Role == Role.TableOfContents)
                    return i;
            }

            return -1;
        }

        private static Word.Paragraph TryGetParagraphAtAutoTocFieldEnd(Word.Document doc, int autoTocEndExclusive, int bodyStartExclusive)
        {
            // Requires a field end above 1 so the anchor character is at position 1 or later, and
            // a body start after the field end.
            if (doc == null || autoTocEndExclusive <= 1 || bodyStartExclusive <= autoTocEndExclusive)
                return null;

            try
            {
                // Takes the one-character range just before the field end; for example, a field
                // end of 500 gives range 499..500 and the paragraph containing it.
                int anchor = autoTocEndExclusive - 1;
                Word.Paragraph p = doc.Range(anchor, anchor + 1).Paragraphs[1];
                // Checks at most four paragraphs moving backwards; Previous() returning null ends
                // the loop early.
                for (int step = 0; step < 4 && p != null; step++)
                {
                    int end = p.Range.End;
                    if (end > 0 && end < bodyStartExclusive)
                    {
                        // Blank paragraphs are skipped unless they lie inside the document TOC.
                        if (!string.IsNullOrEmpty(SafeTrimParagraphText(p)) || IsParagraphInsideDocumentToc(doc, p))
                            return p;
                    }

                    p = p.Previous();
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Rules out a candidate at or past the body, and one that is blank unless it lies within
        /// the slack past the field end.
        /// </summary>
        private static bool IsPlausibleTocEndBeforeBody(
            Word.Document doc,
            Word.Paragraph tocEnd,
            int bodyStartExclusive,
            int autoTocEndExclusive)
        {
            if (tocEnd == null || bodyStartExclusive <= 0)
                return false;

            try
            {
                int end = tocEnd.Range.End;
                if (end <= 0 || end >= bodyStartExclusive)
                    return false;

                if (autoTocEndExclusive > 0)
                {
                    // With a field end F and slack N (TrailingBlankPageCleanupMaxIterations), an
                    // end beyond F+N is rejected unless the paragraph lies inside the document
                    // TOC.
                    if (end > autoTocEndExclusive + TrailingBlankPageCleanupMaxIterations
                        && !IsParagraphInsideDocumentToc(doc, tocEnd))
                        return false;
                    // An end at or below F+N passes even when blank; beyond it, the paragraph also
                    // needs non-blank text.
                    return end <= autoTocEndExclusive + TrailingBlankPageCleanupMaxIterations ||
                           !string.IsNullOrEmpty(SafeTrimParagraphText(tocEnd));
                }

                // Without a field end, non-blank text is the only content check.
                return !string.IsNullOrEmpty(SafeTrimParagraphText(tocEnd));
            }
            catch
            {
                return false;
            }
        }

        private static void LogTocEndBindResolved(
            string source,
            Word.Paragraph anchor,
            Word.Document doc,
            int bodyStart,
            int autoTocEnd)
        {
            if (anchor == null)
                return;

            // In verbose mode the fuller section-break logger replaces the one-line summary.
            if (AutoFormatDiagnostics.IsVerbose)
            {
                LogTocSectionBreakResolved(source, anchor, doc, bodyStart);
                return;
            }

            string text = SafeTrimParagraphText(anchor);
            LogHelper.Info(
                "[Perf][AutoFormat][前辅文] TocEnd锚点 | 来源=" + source +
                " | BodyStart=" + bodyStart +
                " | AutoTocEnd=" + autoTocEnd +
                " | Text=" + AutoFormatDiagnostics.PreviewText(text, 24));
        }

        /// <summary>
        /// Works in two passes and returns the candidate with the greatest Range.End before the
        /// body start.
        /// </summary>
        private static Word.Paragraph TryResolveTocEndParagraphFromStructureCache(
            Word.Document doc,
            Structure structure,
            int bodyStartExclusive,
            int bodyListIndex = -1,
            int autoTocEndExclusive = 0)
        {
            if (doc == null || structure?.Paragraphs == null || bodyStartExclusive <= 0)
                return null;

            Word.Paragraph best = null;
            int bestEnd = -1;

            // First pass: scans the TOC run nearest above the body, applying the field-end slack
            // filter unless the paragraph is inside the document TOC.
            if (bodyListIndex > 0 && bodyListIndex <= structure.Paragraphs.Count)
            {
                for (int i = bodyListIndex - 1; i >= 0; i--)
                {
                    var p = structure.Paragraphs[i];
                    if (p == null)
                        continue;
                    // Non-TOC paragraphs are skipped until a candidate has been accepted, after
                    // which the first one ends the scan.
                    if (p.Role != Role.TableOfContents)
                    {
                        if (best != null)
                            break;
                        continue;
                    }

                    var live = ResolveLiveParagraph(doc, p);
                    if (live == null)
                        continue;

                    int end;
                    try
                    {
                        end = live.Range.End;
                    }
                    catch
                    {
                        // A paragraph whose range cannot be read through COM is skipped instead of
                        // aborting the search.
                        continue;
                    }

                    if (end >= bodyStartExclusive)
                        continue;

                    if (autoTocEndExclusive > 0 &&
                        end > autoTocEndExclusive + TrailingBlankPageCleanupMaxIterations &&
                        !IsParagraphInsideDocumentToc(doc, live))
                        continue;

                    if (end > bestEnd)
                    {
                        bestEnd = end;
                        best = live;
                    }
                }

                // Only when the first pass accepts nothing does the wider second pass run, with
                // bestEnd still at -1.
                if (best != null)
                    return best;
            }

            int tocEndInclusiveExclusive = DocumentStructureAnalyzer.GetTableOfContentsEndExclusiveIndex(structure);
            // When the analyzer reports no contents end (0 or less), every cached paragraph is
            // scanned.
            int scan = tocEndInclusiveExclusive > 0 ? tocEndInclusiveExclusive : structure.Paragraphs.Count;

            // Second pass: considers any TOC-role paragraph below the scan limit, with no
            // field-end slack filter, and keeps the greatest end before the body.
            for (int i = scan - 1; i >= 0; i--)
            {
                var p = structure.Paragraphs[i];
                if (p == null || p.Role != Role.TableOfContents)
                    continue;

                var live = ResolveLiveParagraph(doc, p);
                if (live == null)
                    continue;

                int end;
                try
                {
                    end = live.Range.End;
                }
                catch
                {
                    continue;
                }

                if (end >= bodyStartExclusive)
                    continue;

                if (end > bestEnd)
                {
                    bestEnd = end;
                    best = live;
                }
            }

            return best;
        }
    }
}
