/*
 * Finds the live Word paragraph where the body title starts after the cover and table-of-contents
 * front matter, and checks whether section breaks already separate those regions. Title resolution
 * tries, in order, the paragraph after an automatic TOC, the paragraph after a manual TOC header,
 * and a forward scan that begins past the automatic TOC end and the last non-empty cover
 * paragraph. Each hit is then widened upward by ExpandBodyTitleBlockTopParagraph so that a
 * multi-line title is taken from its first line. Structure-side helpers read the cached
 * DocumentStructure list (Index, RangeStart, Role), while live-side helpers query Word ranges and
 * wrap COM access in try/catch, so failures become null, 0, -1 or false. Code that inserts a
 * paragraph must shift the cached Word indices with IncrementWordParagraphIndicesFrom.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    public static partial class DocumentSectionBreakHelper
    {
        /// <summary>
        /// Returns the top line of the body title block, or null, and reports in resolveSource
        /// which strategy succeeded.
        /// </summary>
        private static Word.Paragraph TryResolveLiveBodyTitleTopFromDocument(Word.Document doc, DocumentStructure structure, out string resolveSource)
        {
            // Assigned before any return so the out value is always set; it keeps this fallback
            // label unless an earlier strategy succeeds.
            resolveSource = "LiveScanAfterFrontMatter";
            if (doc == null)
            {
                return null;
            }

            // When an automatic TOC exists, the manual-header strategy is never tried; if the TOC
            // strategy finds nothing, control falls through to the forward scan.
            bool hadAutoToc = doc.TablesOfContents != null && doc.TablesOfContents.Count > 0;

            if (hadAutoToc)
            {
                Word.Paragraph fromToc = TryResolveBodyTitleAfterAutoToc(doc, structure);
                if (fromToc != null)
                {
                    resolveSource = "LiveAfterAutoToc";
                    return ExpandBodyTitleBlockTopParagraph(doc, fromToc);
                }
            }
            else
            {
                // All four conditions must hold: a header paragraph exists, the detector finds the
                // paragraph after it, that paragraph is non-null, and it passes the body-title
                // plausibility check.
                Word.Paragraph manualTocHeader = TryFindManualTocHeaderParagraphInDocument(doc, structure);
                if (manualTocHeader != null
                    && ManualTableOfContentsDetector.TryFindBodyTitleParagraphForTocReplace(doc, manualTocHeader, structure, out Word.Paragraph afterToc)
                    && afterToc != null
                    && IsLiveParagraphPlausibleBodyTitleTop(doc, structure, afterToc))
                {
                    resolveSource = "LiveTocHeaderScan";
                    return ExpandBodyTitleBlockTopParagraph(doc, afterToc);
                }
            }

            // The forward scan starts no earlier than the position this helper returns for the
            // automatic TOC end.
            int searchFromStart = GetAutoTableOfContentsEndExclusive(doc);

            int coverStart;
            int coverEnd;
            // Cover bounds are read with default FormatOptions; coverEnd is treated as exclusive,
            // and the Count check keeps coverEnd - 1 a valid list index.
            if (structure != null
                && TryResolveCoverRegion(structure, new FormatOptions(), out coverStart, out coverEnd)
                && coverEnd > coverStart
                && coverEnd <= structure.Paragraphs.Count)
            {
                // Walks the cover backward to its last non-empty paragraph that maps to a live
                // one; its Range.End only ever moves the start forward, so a TOC end of 80 with a
                // cover ending at 350 gives 350.
                for (int i = coverEnd - 1; i >= coverStart; i--)
                {
                    ParagraphAnalysis analysis = structure.Paragraphs[i];
                    if (analysis == null || analysis.IsEmpty)
                    {
                        continue;
                    }

                    Word.Paragraph live = ResolveLiveParagraph(doc, analysis);
                    if (live != null)
                    {
                        try
                        {
                            if (live.Range.End > searchFromStart)
                            {
                                searchFromStart = live.Range.End;
                            }
                        }
                        catch
                        {
                        }

                        // Stops at the first resolved paragraph even if reading its range threw,
                        // so an earlier cover paragraph is never consulted.
                        break;
                    }
                }
            }

            Word.Paragraph found = null;
            try
            {
                // Filters run in order: unreadable range, before the start point, blank text,
                // inside an automatic TOC, then manual TOC title, header or list-item lines.
                foreach (Word.Paragraph paragraph in doc.Paragraphs)
                {
                    int start;
                    try
                    {
                        start = paragraph.Range.Start;
                    }
                    catch
                    {
                        continue;
                    }

                    // Paragraphs starting before the computed position belong to the cover or the
                    // TOC and are passed over.
                    if (start < searchFromStart)
                    {
                        continue;
                    }

                    string text = SafeTrimParagraphText(paragraph);
                    if (string.IsNullOrEmpty(text))
                    {
                        continue;
                    }

                    if (IsParagraphInsideDocumentToc(doc, paragraph))
                    {
                        continue;
                    }

                    if (ManualTableOfContentsDetector.IsFangYuanTocTitleParagraph(paragraph)
                        || ManualTableOfContentsDetector.IsManualTocHeader(text)
                        || ManualTableOfContentsDetector.LooksLikeFangYuanManualTocListItem(text, SafeRawParagraphText(paragraph)))
                    {
                        continue;
                    }

                    // A numbered body heading means the body has begun without a recognizable
                    // title, so the scan ends and the method returns null.
                    if (DocumentStructureAnalyzer.StartsWithBodyHeadingNumbering(text))
                    {
                        break;
                    }

                    // A paragraph qualifies by title-like text or by a title style name; the first
                    // such paragraph wins.
                    if (DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(text)
                        || DocumentStructureAnalyzer.IsDocumentTitleStyleName(SafeGetParagraphStyleNameLocal(paragraph)))
                    {
                        found = paragraph;
                        break;
                    }
                }
            }
            catch
            {
            }

            // Failures inside the enumeration are swallowed, so found may be null because of a COM
            // error as well as because nothing matched.
            if (found == null)
            {
                return null;
            }

            return ExpandBodyTitleBlockTopParagraph(doc, found);
        }

        /// <summary>
        /// Always writes one summary Trace line; the detailed record is produced only in verbose
        /// mode.
        /// </summary>
        private static void LogBodyTitleAnchorDiagnostics(
            Word.Document doc,
            DocumentStructure structure,
            Word.Paragraph paragraph,
            int listIndex,
            string resolveSource)
        {
            Trace.WriteLine("[AutoFormat][前辅文锚点] 来源=" + resolveSource
                + " | ListIdx=" + listIndex
                + " | TitleIdx=" + (structure?.TitleParagraphIndex ?? -1));

            // The detailed record needs both verbose logging and a paragraph to describe.
            if (!AutoFormatDiagnostics.IsVerbose || paragraph == null)
            {
                return;
            }

            // Start and end stay 0 when the paragraph range cannot be read.
            int start = 0;
            int end = 0;
            try
            {
                start = paragraph.Range.Start;
                end = paragraph.Range.End;
            }
            catch
            {
            }

            // Role stays "-" when listIndex is negative or beyond the list, for example -1 from
            // FindClosestParagraphListIndex.
            string role = "-";
            if (listIndex >= 0 && structure?.Paragraphs != null && listIndex < structure.Paragraphs.Count)
            {
                ParagraphAnalysis analysis = structure.Paragraphs[listIndex];
                if (analysis != null)
                {
                    role = analysis.Role.ToString();
                }
            }

            AutoFormatDiagnostics.LogBodyTitleAnchorResolved(
                resolveSource,
                listIndex,
                structure != null ? structure.TitleParagraphIndex : -1,
                start,
                end,
                role,
                SafeGetParagraphStyleNameLocal(paragraph),
                SafeTrimParagraphText(paragraph));
        }

        /// <summary>
        /// Logs why empty-paragraph cleanup above the title was not done, with the preceding
        /// paragraph's start, page and text.
        /// </summary>
        private static void LogBodyTitleEmptyCleanupBlockedVerbose(
            string stepLabel,
            string reason,
            Word.Paragraph prevParagraph,
            int prevRangeStart)
        {
            // Nothing is logged unless verbose mode is on and the preceding paragraph exists.
            if (!AutoFormatDiagnostics.IsVerbose || prevParagraph == null)
            {
                return;
            }

            AutoFormatDiagnostics.LogBodyTitleEmptyCleanupBlocked(
                stepLabel,
                reason,
                prevRangeStart,
                ReadParagraphPageNumber(prevParagraph),
                SafeTrimParagraphText(prevParagraph));
        }

        /// <summary>
        /// Returns 0 for a null paragraph or a failed range read, which callers cannot tell apart
        /// from a range ending at 0.
        /// </summary>
        private static int TryGetParagraphRangeEnd(Word.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return 0;
            }

            try
            {
                return paragraph.Range.End;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns 0 for a null document, a null Sections collection or a failed COM call.
        /// </summary>
        private static int SafeGetDocumentSectionCount(Word.Document doc)
        {
            if (doc == null)
            {
                return 0;
            }

            try
            {
                return doc.Sections != null ? doc.Sections.Count : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Looks through the cached structure first, then falls back to walking every live
        /// paragraph.
        /// </summary>
        private static Word.Paragraph TryFindManualTocHeaderParagraphInDocument(Word.Document doc, DocumentStructure structure)
        {
            if (structure?.Paragraphs != null)
            {
                for (int i = 0; i < structure.Paragraphs.Count; i++)
                {
                    ParagraphAnalysis analysis = structure.Paragraphs[i];
                    // Container, empty and null entries are skipped, so a header inside a
                    // container is not matched in this pass.
                    if (analysis == null || analysis.IsInsideContainer || analysis.IsEmpty)
                    {
                        continue;
                    }

                    string text = (analysis.Text ?? string.Empty).Trim();
                    // Matches either manual TOC header text or an exact ordinal match on the
                    // FangYuan TOC title display text.
                    if (ManualTableOfContentsDetector.IsManualTocHeader(text)
                        || string.Equals(text, ManualTableOfContentsDetector.BuildFangYuanTocTitleDisplayText(), StringComparison.Ordinal))
                    {
                        // A structure match counts only if it maps to a live paragraph; otherwise
                        // the loop goes on to later entries.
                        Word.Paragraph live = ResolveLiveParagraph(doc, analysis);
                        if (live != null)
                        {
                            return live;
                        }
                    }
                }
            }

            try
            {
                // The live pass checks the FangYuan title style or header text; exceptions during
                // enumeration end in null.
                foreach (Word.Paragraph paragraph in doc.Paragraphs)
                {
                    if (ManualTableOfContentsDetector.IsFangYuanTocTitleParagraph(paragraph)
                        || ManualTableOfContentsDetector.IsManualTocHeader(SafeTrimParagraphText(paragraph)))
                    {
                        return paragraph;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Public wrapper over TryGetStructureBodyTitleAnchorText; returns null when no title text
        /// can be found.
        /// </summary>
        public static string GetStructureBodyTitleAnchorText(DocumentStructure structure)
        {
            return TryGetStructureBodyTitleAnchorText(structure);
        }

        /// <summary>
        /// Public wrapper exposing the cover region bounds to anchor-placement code.
        /// </summary>
        public static bool TryResolveCoverRegionForAnchors(
            DocumentStructure structure,
            FormatOptions options,
            out int coverStart,
            out int coverEnd)
        {
            return TryResolveCoverRegion(structure, options, out coverStart, out coverEnd);
        }

        /// <summary>
        /// Public wrapper over TryResolveCoverDraftingDateLiveParagraph.
        /// </summary>
        public static Word.Paragraph ResolveCoverDraftingDateLiveParagraph(
            Word.Document doc,
            DocumentStructure structure,
            ParagraphAnalysis dateAnalysis,
            int lastDateListIndex)
        {
            return TryResolveCoverDraftingDateLiveParagraph(doc, structure, dateAnalysis, lastDateListIndex);
        }

        /// <summary>重建锚段后与 Word 活段落对齐结构统计。</summary>
        public static void SyncParagraphAnalysisFromLiveParagraph(ParagraphAnalysis analysis, Word.Paragraph paragraph)
        {
            RefreshCachedRangeOnParagraph(analysis, paragraph);
        }

        /// <summary>
        /// Public wrapper so other classes trim paragraph text the same way as this class.
        /// </summary>
        public static string SafeTrimParagraphTextPublic(Word.Paragraph paragraph)
        {
            return SafeTrimParagraphText(paragraph);
        }

        /// <summary>
        /// Public wrapper over RemoveEmptyParagraphsBetweenRangeAndAnchor, passing the arguments
        /// unchanged.
        /// </summary>
        public static int CleanupEmptyParagraphsAboveAnchorFromMinStart(
            Word.Paragraph anchorParagraph,
            int exclusiveMinRangeStart,
            string stepLabel)
        {
            return RemoveEmptyParagraphsBetweenRangeAndAnchor(
                anchorParagraph,
                exclusiveMinRangeStart,
                stepLabel);
        }

        /// <summary>
        /// Gets title text from the cached structure without touching the live document.
        /// </summary>
        private static string TryGetStructureBodyTitleAnchorText(DocumentStructure structure)
        {
            if (structure?.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return null;
            }

            // The recorded title index is preferred when it is in range, has a Title or Subtitle
            // role and has non-blank text.
            if (structure.TitleParagraphIndex >= 0 && structure.TitleParagraphIndex < structure.Paragraphs.Count)
            {
                ParagraphAnalysis titleAnalysis = structure.Paragraphs[structure.TitleParagraphIndex];
                if (titleAnalysis != null
                    && (titleAnalysis.Role == ParagraphRole.Title || titleAnalysis.Role == ParagraphRole.Subtitle)
                    && !string.IsNullOrWhiteSpace(titleAnalysis.Text))
                {
                    return titleAnalysis.Text.Trim();
                }
            }

            // Fallback: the first non-empty Title or Subtitle entry whose text also passes the
            // title-candidate check; null if none does.
            for (int i = 0; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis analysis = structure.Paragraphs[i];
                if (analysis == null || analysis.IsEmpty)
                {
                    continue;
                }

                if (analysis.Role != ParagraphRole.Title && analysis.Role != ParagraphRole.Subtitle)
                {
                    continue;
                }

                if (DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(analysis.Text)
                    && !string.IsNullOrWhiteSpace(analysis.Text))
                {
                    return analysis.Text.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// 命中单行段后，向上吸收相邻标题行。
        /// </summary>
        private static Word.Paragraph ExpandBodyTitleBlockTopParagraph(Word.Document doc, Word.Paragraph bodyTitleLine)
        {
            if (bodyTitleLine == null)
            {
                return null;
            }

            string lineText = SafeTrimParagraphText(bodyTitleLine);
            // A blank hit is returned unchanged, since there is no title text to extend.
            if (string.IsNullOrEmpty(lineText))
            {
                return bodyTitleLine;
            }

            Word.Paragraph top = bodyTitleLine;
            Word.Paragraph cursor = top;
            object missing = Type.Missing;

            // Walks backward; removable empty paragraphs move the cursor but not top, so for title
            // line A, an empty line, then hit B, the result is A.
            while (cursor != null)
            {
                Word.Paragraph prev = cursor.Previous(ref missing);
                if (prev == null)
                {
                    break;
                }

                if (IsRemovableEmptyParagraph(prev))
                {
                    cursor = prev;
                    continue;
                }

                string prevText = SafeTrimParagraphText(prev);
                // The walk stops at blank but non-removable text, TOC content, a numbered body
                // heading, or a line that is neither title-like by text nor by style.
                if (string.IsNullOrEmpty(prevText)
                    || IsParagraphInsideDocumentToc(doc, prev)
                    || ManualTableOfContentsDetector.IsFangYuanTocTitleParagraph(prev)
                    || ManualTableOfContentsDetector.IsManualTocHeader(prevText)
                    || ManualTableOfContentsDetector.LooksLikeFangYuanManualTocListItem(
                        prevText,
                        SafeRawParagraphText(prev))
                    || DocumentStructureAnalyzer.StartsWithBodyHeadingNumbering(prevText)
                    || (!DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(prevText)
                        && !DocumentStructureAnalyzer.IsDocumentTitleStyleName(SafeGetParagraphStyleNameLocal(prev))))
                {
                    break;
                }

                top = prev;
                cursor = prev;
            }

            // Logs only when the merge actually moved the top above the hit line.
            if (AutoFormatDiagnostics.IsVerbose
                && top != null
                && bodyTitleLine != null)
            {
                try
                {
                    if (top.Range.Start != bodyTitleLine.Range.Start)
                    {
                        AutoFormatDiagnostics.BodyTitleDetail(
                            "多行标题向上合并首行 | TopStart=" + top.Range.Start
                            + " | LineStart=" + bodyTitleLine.Range.Start
                            + " | TopText=" + AutoFormatDiagnostics.PreviewText(SafeTrimParagraphText(top), 48)
                            + " | LineText=" + AutoFormatDiagnostics.PreviewText(SafeTrimParagraphText(bodyTitleLine), 48));
                    }
                }
                catch
                {
                }
            }

            // Guards against returning a blank top by falling back to the original hit line.
            return string.IsNullOrEmpty(SafeTrimParagraphText(top)) ? bodyTitleLine : top;
        }

        /// <summary>
        /// Maps a live paragraph to the cached entry whose RangeStart is nearest its Range.Start,
        /// or -1.
        /// </summary>
        private static int FindClosestParagraphListIndex(DocumentStructure structure, Word.Paragraph paragraph)
        {
            if (structure?.Paragraphs == null || paragraph == null)
            {
                return -1;
            }

            int liveStart;
            try
            {
                liveStart = paragraph.Range.Start;
            }
            catch
            {
                return -1;
            }

            int bestIndex = -1;
            int bestDelta = int.MaxValue;
            for (int i = 0; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis analysis = structure.Paragraphs[i];
                if (analysis == null)
                {
                    continue;
                }

                // Entries with RangeStart of 0 or less never match; with live start 500 and cached
                // starts 480 and 530, deltas are 20 and 30, so the 480 entry wins, and ties keep
                // the earlier index.
                int delta = analysis.RangeStart > 0 ? Math.Abs(analysis.RangeStart - liveStart) : int.MaxValue;
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Finds the list index of the first title line; the out value is 0 whenever false is
        /// returned.
        /// </summary>
        public static bool TryResolveBodyTitleTopParagraphIndex(
            DocumentStructure structure,
            FormatOptions options,
            out int paragraphIndex)
        {
            paragraphIndex = 0;
            if (structure?.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return false;
            }

            if (structure.TitleParagraphIndex >= 0 && structure.TitleParagraphIndex < structure.Paragraphs.Count)
            {
                paragraphIndex = structure.TitleParagraphIndex;

                // From the recorded title, moves up over Title and Subtitle entries, crosses empty
                // ones without moving the index, and stops at a null or other non-empty entry:
                // title at 6, empty at 5, Title at 4, text at 3 gives 4.
                for (int upward = paragraphIndex - 1; upward >= 0; upward--)
                {
                    ParagraphAnalysis prev = structure.Paragraphs[upward];
                    if (prev == null)
                    {
                        break;
                    }

                    if (prev.Role == ParagraphRole.Title || prev.Role == ParagraphRole.Subtitle)
                    {
                        paragraphIndex = upward;
                        continue;
                    }

                    if (!prev.IsEmpty)
                    {
                        break;
                    }
                }

                return true;
            }

            int searchStart;
            // With no recorded title, the analyzer supplies where a title search should begin;
            // failure there returns false.
            if (!DocumentStructureAnalyzer.TryResolveDocumentTitleSearchStartIndex(structure, options, out searchStart))
            {
                return false;
            }

            // SkipToFirstScannableParagraph returns the start unchanged when nothing follows, so
            // an in-range start yields true even if only empty entries follow.
            paragraphIndex = SkipToFirstScannableParagraph(structure, searchStart);
            return paragraphIndex >= 0 && paragraphIndex < structure.Paragraphs.Count;
        }

        /// <summary>
        /// Returns the first index at or after startIndex that is non-null, non-empty and outside
        /// containers, else startIndex itself.
        /// </summary>
        public static int SkipToFirstScannableParagraph(DocumentStructure structure, int startIndex)
        {
            if (structure?.Paragraphs == null)
            {
                return startIndex;
            }

            for (int i = startIndex; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis analysis = structure.Paragraphs[i];
                if (analysis == null || analysis.IsEmpty || analysis.IsInsideContainer)
                {
                    continue;
                }

                return i;
            }

            return startIndex;
        }

        /// <summary>
        /// True when the paragraph starts at its section start or one character after it.
        /// </summary>
        public static bool IsRangeAtNewSectionStart(Word.Paragraph paragraph, Word.Document doc)
        {
            if (paragraph == null || doc == null)
            {
                return false;
            }

            try
            {
                Word.Range paragraphRange = paragraph.Range;
                // Sections[1] is the first section the paragraph range touches; with that section
                // starting at 1000, starts of 1000 or 1001 pass and 1002 fails.
                Word.Range sectionRange = paragraphRange.Sections[1].Range;
                return paragraphRange.Start <= sectionRange.Start + 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the Word section index of the paragraph's first section, or -1 when it cannot be
        /// read.
        /// </summary>
        private static int TryGetParagraphSectionIndex(Word.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return -1;
            }

            try
            {
                return paragraph.Range.Sections[1].Index;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Tries three ways in order, each guarded by the same plausibility check, and logs which
        /// one succeeded or that all failed.
        /// </summary>
        private static Word.Paragraph TryResolveCoverDraftingDateLiveParagraph(
            Word.Document doc,
            DocumentStructure structure,
            ParagraphAnalysis dateAnalysis,
            int lastDateListIndex)
        {
            if (doc == null || dateAnalysis == null)
            {
                return null;
            }

            string expectedText = (dateAnalysis.Text ?? string.Empty).Trim();
            // A non-positive cached start becomes 0, so distances are then measured from the
            // document start.
            int hintStart = dateAnalysis.RangeStart > 0 ? dateAnalysis.RangeStart : 0;
            Word.Paragraph textMatch = null;
            int textMatchDelta = int.MaxValue;

            try
            {
                // Keeps the plausible match nearest the hint: with hint 900 and matches at 870 and
                // 950, 870 wins, and a tie keeps the earlier paragraph.
                foreach (Word.Paragraph paragraph in doc.Paragraphs)
                {
                    if (!IsLiveParagraphPlausibleCoverDraftingDate(paragraph, expectedText))
                    {
                        continue;
                    }

                    int rangeStart;
                    try
                    {
                        rangeStart = paragraph.Range.Start;
                    }
                    catch
                    {
                        continue;
                    }

                    int delta = Math.Abs(rangeStart - hintStart);
                    if (delta < textMatchDelta)
                    {
                        textMatchDelta = delta;
                        textMatch = paragraph;
                    }
                }
            }
            catch
            {
            }

            if (textMatch != null)
            {
                AutoFormatDiagnostics.CoverSectionBreakInfo("活文档编制日期 | 解析=文本匹配 | 期望Text="
                    + AutoFormatDiagnostics.PreviewText(expectedText, 24)
                    + " | hintStart=" + hintStart + " | 距离=" + textMatchDelta);
                return textMatch;
            }

            if (structure?.Paragraphs != null
                && lastDateListIndex >= 0
                && lastDateListIndex < structure.Paragraphs.Count)
            {
                ParagraphAnalysis analysis = structure.Paragraphs[lastDateListIndex];
                // Word paragraph indices are 1-based, so an Index of 0 or less is not used for
                // lookup.
                if (analysis != null && analysis.Index > 0)
                {
                    Word.Paragraph byIndex = StyleApplier.TryGetLiveParagraph(doc, analysis.Index);
                    if (byIndex != null && IsLiveParagraphPlausibleCoverDraftingDate(byIndex, expectedText))
                    {
                        AutoFormatDiagnostics.CoverSectionBreakInfo("活文档编制日期 | 解析=WordIdx | WordIdx=" + analysis.Index);
                        return byIndex;
                    }
                }
            }

            // Last resort: the paragraph at the cached start position, still required to pass the
            // text check.
            if (dateAnalysis.RangeStart > 0)
            {
                Word.Paragraph byRange = TryGetParagraphAtRangeStart(doc, dateAnalysis.RangeStart);
                if (byRange != null && IsLiveParagraphPlausibleCoverDraftingDate(byRange, expectedText))
                {
                    AutoFormatDiagnostics.CoverSectionBreakInfo("活文档编制日期 | 解析=RangeStart邻近 | RangeStart=" + dateAnalysis.RangeStart);
                    return byRange;
                }
            }

            AutoFormatDiagnostics.CoverSectionBreakInfo("活文档编制日期 | 解析=失败 | 期望Text="
                + AutoFormatDiagnostics.PreviewText(expectedText, 24)
                + " | 结构RangeStart=" + dateAnalysis.RangeStart
                + " | 结构WordIdx=" + dateAnalysis.Index);
            return null;
        }

        /// <summary>
        /// True only for non-blank text that is not a TOC header or entry, looks like a drafting
        /// date, and equals expectedText exactly when expectedText is non-empty.
        /// </summary>
        private static bool IsLiveParagraphPlausibleCoverDraftingDate(Word.Paragraph paragraph, string expectedText)
        {
            if (paragraph == null)
            {
                return false;
            }

            string liveText = SafeTrimParagraphText(paragraph);
            if (string.IsNullOrEmpty(liveText))
            {
                return false;
            }

            if (ManualTableOfContentsDetector.IsManualTocHeader(liveText)
                || ManualTableOfContentsDetector.IsManualTocEntry(liveText))
            {
                return false;
            }

            if (!CoverDetector.LooksLikeCoverDraftingDate(liveText))
            {
                return false;
            }

            // An empty expectedText accepts any date-like line, so the first strategy can then
            // match the nearest date anywhere.
            if (!string.IsNullOrEmpty(expectedText) && !string.Equals(liveText, expectedText, StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Logs the cached and live views of the drafting date side by side, with a warning when
        /// their start positions differ.
        /// </summary>
        private static void LogCoverDraftingDateLiveVsStructure(
            Word.Document doc,
            ParagraphAnalysis dateAnalysis,
            Word.Paragraph liveDateParagraph,
            int listIndex)
        {
            if (liveDateParagraph == null)
            {
                return;
            }

            int liveStart = 0;
            int liveEnd = 0;
            // Section index is -1 and positions 0 when the live range cannot be read.
            int liveSec = TryGetParagraphSectionIndex(liveDateParagraph);
            try
            {
                liveStart = liveDateParagraph.Range.Start;
                liveEnd = liveDateParagraph.Range.End;
            }
            catch
            {
            }

            AutoFormatDiagnostics.CoverSectionBreakInfo("结构编制日期 | ListIdx=" + listIndex
                + " | WordIdx=" + (dateAnalysis != null ? dateAnalysis.Index.ToString() : "-")
                + " | Role=" + (dateAnalysis != null ? dateAnalysis.Role.ToString() : "-")
                + " | RangeStart=" + (dateAnalysis != null ? dateAnalysis.RangeStart.ToString() : "-")
                + " | Text=" + AutoFormatDiagnostics.PreviewText(dateAnalysis != null ? dateAnalysis.Text : null, 32));
            AutoFormatDiagnostics.CoverSectionBreakInfo("活文档编制日期 | Sec=" + liveSec
                + " | Range=[" + liveStart + "," + liveEnd + ")"
                + " | Text=" + AutoFormatDiagnostics.PreviewText(SafeTrimParagraphText(liveDateParagraph), 32));

            // The mismatch warning is skipped when the cached start is not positive, since there
            // is nothing to compare.
            if (dateAnalysis != null && dateAnalysis.RangeStart > 0 && liveStart != dateAnalysis.RangeStart)
            {
                AutoFormatDiagnostics.CoverSectionBreakInfo("警告 | 活文档编制日期Range.Start与结构RangeStart不一致 | 结构="
                    + dateAnalysis.RangeStart + " | 活文档=" + liveStart);
            }
        }

        /// <summary>Q9/Q15 诊断：活文档上沿日期尾段之后的前辅段落（活段落，非结构 WordIndex）。</summary>
        private static void LogParagraphChainAfterCoverDraftingDate(Word.Paragraph draftingDateParagraph, int maxSteps)
        {
            // Logs up to maxSteps paragraphs following the drafting date; nothing is logged for a
            // non-positive limit.
            if (draftingDateParagraph == null || maxSteps <= 0)
            {
                return;
            }

            int draftingEnd;
            try
            {
                draftingEnd = draftingDateParagraph.Range.End;
            }
            catch
            {
                return;
            }

            AutoFormatDiagnostics.CoverSectionBreakInfo("===== 编制日期后段落链(最多" + maxSteps + "段) =====");
            Word.Paragraph next = draftingDateParagraph.Next(Type.Missing);
            int n = 0;
            while (next != null && n < maxSteps)
            {
                n++;
                string text = SafeTrimParagraphText(next);
                int start = 0;
                int end = 0;
                int sec = TryGetParagraphSectionIndex(next);
                try
                {
                    start = next.Range.Start;
                    end = next.Range.End;
                }
                catch
                {
                }

                bool isToc = ManualTableOfContentsDetector.IsManualTocHeader(text);
                bool empty = string.IsNullOrWhiteSpace(text);
                // A gap of 0 means the paragraph starts right where the date paragraph ends; with
                // an unreadable range, start stays 0 and the gap goes negative.
                int gap = start - draftingEnd;
                AutoFormatDiagnostics.CoverSectionBreakInfo("  Next#" + n
                    + " | Sec=" + sec
                    + " | [" + start + "," + end + ")"
                    + " | start-anchorEnd=" + gap
                    + " | 空段=" + empty
                    + " | 目录标题=" + isToc
                    + " | Text=" + AutoFormatDiagnostics.PreviewText(text, 28));
                next = next.Next(Type.Missing);
            }
        }

        /// <summary>
        /// Adds one to every cached Word index at or above the given index, for one paragraph
        /// inserted there; inserting at 5 turns indices 4, 5 and 9 into 4, 6 and 10.
        /// </summary>
        public static void IncrementWordParagraphIndicesFrom(DocumentStructure structure, int fromWordIndexInclusive)
        {
            // Indices below 1 are not valid Word paragraph indices, so the call does nothing.
            if (structure?.Paragraphs == null || fromWordIndexInclusive < 1)
            {
                return;
            }

            foreach (ParagraphAnalysis analysis in structure.Paragraphs)
            {
                if (analysis != null && analysis.Index >= fromWordIndexInclusive)
                {
                    analysis.Index++;
                }
            }
        }

        /// <summary>
        /// Returns the same result as HasAnySectionBreakAfterParagraph.
        /// </summary>
        public static bool HasNextPageSectionBreakAfterParagraph(Word.Paragraph anchorParagraph, Word.Document doc)
        {
            return HasAnySectionBreakAfterParagraph(anchorParagraph, doc);
        }

        /// <summary>
        /// True when the anchor ends with a section break or a following paragraph shows one before
        /// real content.
        /// </summary>
        public static bool HasAnySectionBreakAfterParagraph(Word.Paragraph anchorParagraph, Word.Document doc)
        {
            if (anchorParagraph == null)
            {
                return false;
            }

            if (ParagraphEndsWithSectionBreak(anchorParagraph))
            {
                return true;
            }

            if (doc == null)
            {
                return false;
            }

            try
            {
                int anchorSection = TryGetParagraphSectionIndex(anchorParagraph);
                // Without a readable section index for the anchor, section comparison is
                // impossible, so false is returned.
                if (anchorSection <= 0)
                {
                    return false;
                }

                Word.Paragraph next = anchorParagraph;
                // Examines at most 12 following paragraphs, so a break further away is not found.
                for (int skip = 0; skip < 12; skip++)
                {
                    next = next.Next(Type.Missing);
                    if (next == null)
                    {
                        break;
                    }

                    if (ParagraphEndsWithSectionBreak(next))
                    {
                        return true;
                    }

                    int nextSection = TryGetParagraphSectionIndex(next);
                    // A following paragraph in a higher-numbered section proves a break lies
                    // between it and the anchor.
                    if (nextSection > anchorSection)
                    {
                        return true;
                    }

                    if (IsRangeAtNewSectionStart(next, doc) && nextSection > anchorSection)
                    {
                        return true;
                    }

                    // Scanning continues only across empty, visually empty or skippable
                    // break-carrier paragraphs; the first real paragraph ends it.
                    if (!IsRemovableEmptyParagraph(next)
                        && !IsParagraphTextVisuallyEmpty(next)
                        && !IsSkippableFrontMatterBreakCarrierParagraph(doc, next))
                    {
                        break;
                    }
                }
            }
            catch
            {
                // 最坏情况静默返回 false
            }

            return false;
        }

        /// <summary>
        /// 摘要后空段的「分节符」常在标题段末尾（ParagraphEndsWithSectionBreak），
        /// 节序号会早于摘要（如摘要=2、正文标题=3），不能当作「标题之前已分页」。
        /// </summary>
        public static bool IsBodyTitleAlreadySeparatedFromFrontMatter(Word.Document doc, Word.Paragraph bodyTitle)
        {
            // Both arguments are needed; a null either way means not separated.
            if (doc == null || bodyTitle == null)
            {
                return false;
            }

            if (IsRangeAtNewSectionStart(bodyTitle, doc))
            {
                return true;
            }

            // An unreadable section index means no section comparison can be made.
            int bodySection = TryGetParagraphSectionIndex(bodyTitle);
            if (bodySection <= 0)
            {
                return false;
            }

            Word.Paragraph prev = bodyTitle;
            // Walks back at most TrailingBlankPageCleanupMaxIterations paragraphs; a body title in
            // section 3 preceded by an empty paragraph in section 2 returns true.
            for (int i = 0; i < TrailingBlankPageCleanupMaxIterations && prev != null; i++)
            {
                Word.Paragraph before = prev.Previous(Type.Missing);
                if (before == null)
                {
                    break;
                }

                if (ParagraphEndsWithSectionBreak(before))
                {
                    return true;
                }

                int beforeSection = TryGetParagraphSectionIndex(before);
                if (beforeSection > 0 && bodySection > beforeSection)
                {
                    return true;
                }

                // Also counts a break found by the forward check from the preceding paragraph,
                // which covers breaks on empty paragraphs after it.
                if (HasAnySectionBreakAfterParagraph(before, doc))
                {
                    return true;
                }

                // The backward walk stops at the first substantive paragraph, so breaks before
                // real front matter text are not counted.
                if (!IsRemovableEmptyParagraph(before)
                    && !IsParagraphTextVisuallyEmpty(before)
                    && !IsSkippableFrontMatterBreakCarrierParagraph(doc, before))
                {
                    break;
                }

                prev = before;
            }

            return false;
        }

        /// <summary>
        /// True when the later region starts in a higher-numbered section than the earlier region
        /// ends in; before 2 and after 3 gives true.
        /// </summary>
        private static bool AreFrontMatterRegionsAlreadySeparated(
            Word.Paragraph beforeRegionEnd,
            Word.Paragraph afterRegionStart,
            Word.Document doc)
        {
            if (beforeRegionEnd == null || afterRegionStart == null)
            {
                return false;
            }

            int beforeSection = TryGetParagraphSectionIndex(beforeRegionEnd);
            int afterSection = TryGetParagraphSectionIndex(afterRegionStart);

            // A section index of -1 on either side leaves the regions treated as not separated.
            if (beforeSection > 0 && afterSection > 0 && afterSection > beforeSection)
            {
                return true;
            }

            if (IsRangeAtNewSectionStart(afterRegionStart, doc) && afterSection > beforeSection && beforeSection > 0)
            {
                return true;
            }

            return false;
        }
    }
}
