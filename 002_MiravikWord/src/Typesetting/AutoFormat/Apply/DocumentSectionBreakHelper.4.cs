/*
 * Places one section break at the boundary between front-matter regions (cover, table of contents)
 * and the body of a Word document through Office interop, then tidies the start of the section
 * that follows. EnsureSingleSectionBreakAtBoundary is the central path. It first slides the anchor
 * forward to a nearby paragraph that already carries a break. It returns early when the regions
 * are already separated or a section break already follows. Otherwise it inserts a section break
 * at the anchor's end, updates the cached ParagraphAnalysis flags and deletes empty paragraphs at
 * the top of the new section. Cleanup finds the new section as the anchor's section index plus one
 * and re-reads that section's first paragraph after every deletion. The cover helpers resolve the
 * cover region and its last paragraph from DocumentStructure, sharing results through the
 * FrontMatterRunScope cache. Most COM failures are caught and end the current step quietly.
 */
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Microsoft.Office.Interop.Word;
using System;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    public static partial class DocumentSectionBreakHelper
    {
        /// <summary>
        /// Walks forward at most 12 paragraphs from the anchor and returns the first one whose end
        /// carries a page break or section break. It passes only removable-empty, visually empty or
        /// break-carrier paragraphs, and stops before reaching nextRegionStart. For example, a date
        /// paragraph followed by two blank paragraphs and then a paragraph holding a page break
        /// resolves to that third paragraph. If no such paragraph is found, the original anchor is
        /// returned.
        /// </summary>
        private static Paragraph ResolveFrontMatterBoundaryAnchorParagraph(
            Paragraph anchor,
            Paragraph nextRegionStart,
            Document doc)
        {
            if (anchor == null)
                return null;
            // The anchor already carries a break, so no search is needed.
            if (ParagraphHasTrailingPageBreak(anchor) || ParagraphEndsWithSectionBreak(anchor))
                return anchor;

            // int.MaxValue means no position limit. It stays in force when the next region is null
            // or its start cannot be read.
            int nextStart = int.MaxValue;
            if (nextRegionStart != null)
            {
                try
                {
                    nextStart = nextRegionStart.Range.Start;
                }
                catch
                {
                }
            }

            Paragraph cur = anchor;
            // The 12-step cap bounds how many COM round trips one boundary can cost.
            for (int step = 0; step < 12; step++)
            {
                Paragraph nxt = cur.Next();
                if (nxt == null)
                    break;
                try
                {
                    // A break at or past the next region's start belongs to that region and must
                    // not be adopted as this boundary.
                    if (nextRegionStart != null && nxt.Range.Start >= nextStart)
                        break;
                }
                catch
                {
                    // If the position cannot be read, the scan ends and the original anchor is
                    // returned.
                    break;
                }

                if (ParagraphHasTrailingPageBreak(nxt) || ParagraphEndsWithSectionBreak(nxt))
                    return nxt;

                // Any paragraph with real content ends the scan, so a break lying beyond content
                // is never used.
                if (!IsRemovableEmptyParagraph(nxt)
                    && !IsParagraphTextVisuallyEmpty(nxt)
                    && !IsSkippableFrontMatterBreakCarrierParagraph(doc, nxt))
                    break;

                cur = nxt;
            }

            // The fallback is the original anchor, not the last blank paragraph passed over.
            return anchor;
        }

        /// <summary>
        /// Reports whether a page break separates the two regions, from any of five sources: a
        /// trailing break on the anchor, the cached HasPageBreakAfter, live PageBreakBefore on the
        /// next region's first paragraph, its cached HasPageBreakBefore, or a leading page-break
        /// character in its text. Section breaks are not examined here; the caller has already
        /// handled them.
        /// </summary>
        private static bool BoundaryHasPageBreakWithoutSection(
            Paragraph boundaryAnchor,
            Paragraph nextRegionStart,
            ParagraphAnalysis boundaryCached,
            ParagraphAnalysis nextRegionCached)
        {
            if (boundaryAnchor == null)
                return false;

            if (ParagraphHasTrailingPageBreak(boundaryAnchor))
                return true;

            if (boundaryCached != null && boundaryCached.HasPageBreakAfter)
                return true;

            if (nextRegionStart != null)
            {
                try
                {
                    // PageBreakBefore is an integer in interop, so any nonzero value counts as
                    // set.
                    if (nextRegionStart.Format != null
                        && nextRegionStart.Format.PageBreakBefore != 0)
                    {
                        return true;
                    }
                }
                catch
                {
                }

                // The cached flag is consulted even when the live format read failed or returned
                // zero, so either source is enough.
                if (nextRegionCached != null && nextRegionCached.HasPageBreakBefore)
                    return true;

                try
                {
                    if (DocumentStructureAnalyzer.HasLeadingPageBreakChar(
                        nextRegionStart.Range.Text ?? string.Empty))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Removes a page break that sits right before a section break. The anchor is stripped
        /// first. Then up to 8 following blank or carrier paragraphs are walked, and when one ends
        /// in a section break, the paragraph just before it is stripped too.
        /// </summary>
        private static void TryNormalizeRedundantPageBreakBeforeSectionBreak(
            Document doc,
            Paragraph boundaryAnchor)
        {
            if (boundaryAnchor == null)
                return;

            TryStripRedundantPageBreakBeforeFollowingSectionBreak(boundaryAnchor);

            // Without a document only the anchor-level strip runs, because the carrier test needs
            // the document.
            if (doc == null)
                return;

            Paragraph cur = boundaryAnchor;
            for (int step = 0; step < 8; step++)
            {
                Paragraph nxt;
                try
                {
                    nxt = cur.Next();
                }
                catch
                {
                    break;
                }

                if (nxt == null)
                    break;
                if (ParagraphEndsWithSectionBreak(nxt))
                {
                    // cur is the paragraph directly preceding the one that holds the section
                    // break.
                    TryStripRedundantPageBreakBeforeFollowingSectionBreak(cur);
                    return;
                }

                if (!IsRemovableEmptyParagraph(nxt)
                    && !IsParagraphTextVisuallyEmpty(nxt)
                    && !IsSkippableFrontMatterBreakCarrierParagraph(doc, nxt))
                    break;

                cur = nxt;
            }
        }

        /// <summary>
        /// Inserts a section break at the paragraph end when a page break is already present there.
        /// HasPageBreakAfter in the cache is left untouched, unlike
        /// TryInsertSectionBreakAtParagraphEndOnly. Errors are logged and reported as false.
        /// </summary>
        private static bool TryInsertSectionBreakAfterPageBreakAtParagraphEnd(
            Document doc,
            Paragraph paragraph,
            ParagraphAnalysis cached,
            string stepLabel)
        {
            if (paragraph == null)
                return false;

            try
            {
                // Duplicate gives an independent Range, so collapsing it does not move the
                // paragraph's own range.
                Range insertLoc = paragraph.Range.Duplicate;
                // Collapsing to the end puts the insertion point after the paragraph mark.
                insertLoc.Collapse(WdCollapseDirection.wdCollapseEnd);
                InsertSectionBreakAndNormalizeNewCarrier(doc, insertLoc);

                if (cached != null)
                {
                    // Only the resolved flag and the cached range change after the edit; the
                    // cached page-break flags keep their values.
                    cached.PageBreakFlagsResolved = true;
                    RefreshCachedRangeOnParagraph(cached, paragraph);
                }

                if (AutoFormatDiagnostics.IsVerbose)
                {
                    AutoFormatDiagnostics.CoverSectionBreakInfo(
                        "已插入 | 分页符后补分节 | Step=" + (stepLabel ?? "-"));
                }

                // The anchor is passed on; cleanup derives the new section as the one after the
                // anchor's section.
                CleanupLeadingEmptyParagraphsInNewSectionAfterBreak(
                    doc,
                    paragraph,
                    stepLabel ?? "分页符后分节·新节首");

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 分页符后插入分节失败:" + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Same insertion as the page-break variant, but the cache records that no page break
        /// follows the paragraph.
        /// </summary>
        private static bool TryInsertSectionBreakAtParagraphEndOnly(
            Document doc,
            Paragraph paragraph,
            ParagraphAnalysis cached,
            string stepLabel)
        {
            if (paragraph == null)
                return false;

            try
            {
                Range insertLoc = paragraph.Range.Duplicate;
                insertLoc.Collapse(WdCollapseDirection.wdCollapseEnd);
                InsertSectionBreakAndNormalizeNewCarrier(doc, insertLoc);

                if (cached != null)
                {
                    // The cache now records no page break after this paragraph, while the section
                    // break is the separator.
                    cached.HasPageBreakAfter = false;
                    cached.PageBreakFlagsResolved = true;
                    RefreshCachedRangeOnParagraph(cached, paragraph);
                }

                if (AutoFormatDiagnostics.IsVerbose)
                {
                    AutoFormatDiagnostics.CoverSectionBreakInfo(
                        "已插入 | 段末下一页分节 | Step=" + (stepLabel ?? "-"));
                }

                CleanupLeadingEmptyParagraphsInNewSectionAfterBreak(
                    doc,
                    paragraph,
                    (stepLabel ?? "分节后新节首"));

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 段末插入分节符失败:" + ex.Message, ex);
                return false;
            }
        }

        /// <summary>前辅文分界：分节则跳过；分页则在段末补分节；无断点则段末插入单分节。</summary>
        public static bool EnsureSingleSectionBreakAtBoundary(
            Document doc,
            Paragraph boundaryAnchor,
            Paragraph nextRegionStart,
            ParagraphAnalysis boundaryCached,
            ParagraphAnalysis nextRegionCached,
            string stepLabel,
            out bool inserted)
        {
            // inserted stays false on every path that does not actually insert.
            inserted = false;
            if (boundaryAnchor == null)
                return false;

            string label = stepLabel ?? "前辅文分界";
            // From here on every check and the insertion use the paragraph that may already carry
            // a break, not the one the caller passed.
            boundaryAnchor = ResolveFrontMatterBoundaryAnchorParagraph(
                boundaryAnchor,
                nextRegionStart,
                doc);

            // Already-separated regions need no insertion, but page breaks next to the existing
            // section break are still normalized and the new section's leading blanks removed. The
            // method returns true with inserted false.
            if (nextRegionStart != null
                && AreFrontMatterRegionsAlreadySeparated(boundaryAnchor, nextRegionStart, doc))
            {
                if (AutoFormatDiagnostics.IsVerbose)
                {
                    AutoFormatDiagnostics.CoverSectionBreakInfo(
                        "跳过 | 两区域已在不同节 | Step=" + label);
                }
                TryNormalizeRedundantPageBreakBeforeSectionBreak(doc, boundaryAnchor);
                CleanupLeadingEmptyParagraphsAfterSectionBreak(doc, boundaryAnchor, label + "(已分节)");
                return true;
            }

            // This catches a section break of any kind after the anchor, including a continuous
            // one, so no second break is added.
            if (HasAnySectionBreakAfterParagraph(boundaryAnchor, doc))
            {
                if (AutoFormatDiagnostics.IsVerbose)
                {
                    AutoFormatDiagnostics.CoverSectionBreakInfo(
                        "跳过 | 分界段末或后续已有分节(含连续) | Step=" + label);
                }
                TryNormalizeRedundantPageBreakBeforeSectionBreak(doc, boundaryAnchor);
                CleanupLeadingEmptyParagraphsInNewSectionAfterBreak(doc, boundaryAnchor, label + "(分节已存在·新节首)");
                return true;
            }

            // Flags are resolved before BoundaryHasPageBreakWithoutSection reads the cached
            // page-break values.
            if (boundaryCached != null)
                DocumentStructureAnalyzer.EnsurePageBreakFlagsResolved(boundaryCached);
            if (nextRegionCached != null)
                DocumentStructureAnalyzer.EnsurePageBreakFlagsResolved(nextRegionCached);

            bool pageBreakPresent = BoundaryHasPageBreakWithoutSection(
                boundaryAnchor,
                nextRegionStart,
                boundaryCached,
                nextRegionCached);

            try
            {
                // The variant is picked by pageBreakPresent; the two differ only in how they
                // update the anchor's cached page-break flags.
                if (pageBreakPresent)
                {
                    inserted = TryInsertSectionBreakAfterPageBreakAtParagraphEnd(
                        doc,
                        boundaryAnchor,
                        boundaryCached,
                        label);
                }
                else
                {
                    inserted = TryInsertSectionBreakAtParagraphEndOnly(
                        doc,
                        boundaryAnchor,
                        boundaryCached,
                        label);
                }

                // After an insertion, a page-break-before that the cache records on the next
                // region's first paragraph is cleared.
                if (inserted && nextRegionStart != null
                    && nextRegionCached != null
                    && nextRegionCached.HasPageBreakBefore)
                {
                    ClearPageBreakBeforeOnBodyParagraph(nextRegionStart, nextRegionCached);
                }

                // True means the boundary was handled without an exception here. Callers read
                // inserted to learn whether a break was added; the insert helpers log and return
                // false on their own failures.
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 前辅文分界分节失败:" + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Inserts a section break at the paragraph end with no next region. The already-separated
        /// check is therefore skipped, and the page-break test sees only the paragraph and its
        /// cache. It returns inserted, so it is false when a section break already followed.
        /// </summary>
        public static bool TryInsertNextPageSectionBreakAtParagraphEnd(
            Document doc,
            Paragraph paragraph,
            ParagraphAnalysis cached,
            string cleanupStepLabel = null)
        {
            if (paragraph == null)
                return false;

            bool inserted;
            // The handled/failed return value is discarded; only inserted matters here.
            EnsureSingleSectionBreakAtBoundary(
                doc,
                paragraph,
                nextRegionStart: null,
                cached,
                nextRegionCached: null,
                cleanupStepLabel,
                out inserted);
            return inserted;
        }

        /// <summary>
        /// Public entry to the new-section cleanup; it returns the number of paragraphs deleted.
        /// </summary>
        public static int CleanupLeadingEmptyParagraphsAfterSectionBreak(
            Document doc,
            Paragraph sectionBreakAnchorParagraph,
            string stepLabel)
        {
            return CleanupLeadingEmptyParagraphsInNewSectionAfterBreak(
                doc, sectionBreakAnchorParagraph, stepLabel);
        }

        /// <summary>
        /// Cleans the top of sections that follow section breaks which already existed: first after
        /// the cover's drafting-date paragraph, then after a manual or automatic table of contents.
        /// A skip flag suppresses each part. It returns the total number of deleted paragraphs.
        /// </summary>
        private static int CleanupLeadingEmptyAtExistingFrontMatterSectionBreaks(
            Document doc,
            FrontMatterAnchorSet anchors,
            DocumentStructure structure,
            FormatOptions options,
            bool skipCoverBecauseJustInserted,
            bool skipTocBecauseJustInserted)
        {
            if (doc == null || anchors == null)
                return 0;
            // A default FormatOptions lets the body-title lookup below run without caller options.
            if (options == null)
                options = new FormatOptions();

            int deleted = 0;
            if (!skipCoverBecauseJustInserted
                && anchors.HasCoverDraftingDate
                && anchors.CoverDraftingDateParagraph != null)
            {
                // The cover counts as separated when it is in a different section from the TOC,
                // or, with a body title and no manual TOC, from the body, or when a next-page
                // section break follows the date paragraph.
                bool coverBodyInDifferentSections = anchors.TocHeaderParagraph != null
                    && anchors.IsCoverAndTocAlreadyInDifferentSections();
                if (!coverBodyInDifferentSections
                    && anchors.HasBodyTitle
                    && !anchors.HasManualToc
                    && anchors.IsCoverAndBodyAlreadyInDifferentSections())
                {
                    coverBodyInDifferentSections = true;
                }

                if (!coverBodyInDifferentSections
                    && HasNextPageSectionBreakAfterParagraph(anchors.CoverDraftingDateParagraph, doc))
                {
                    coverBodyInDifferentSections = true;
                }

                if (coverBodyInDifferentSections)
                {
                    deleted += CleanupLeadingEmptyParagraphsAfterSectionBreak(
                        doc,
                        anchors.CoverDraftingDateParagraph,
                        "已有封面末分节·新节首删空");
                }
            }

            // Manual TOC branch: cleanup runs after its last entry, and only when the TOC end and
            // the body are already in different sections.
            if (!skipTocBecauseJustInserted
                && anchors.HasManualToc
                && anchors.HasBodyTitle
                && anchors.IsTocEndAndBodyAlreadyInDifferentSections(doc)
                && anchors.TocLastEntryParagraph != null)
            {
                deleted += CleanupLeadingEmptyParagraphsAfterSectionBreak(
                    doc,
                    anchors.TocLastEntryParagraph,
                    "已有目录末分节·新节首删空");
            }
            else if (!skipTocBecauseJustInserted
                && !anchors.HasManualToc
                && structure != null
                && DocumentHasTocForSectionBreaks(doc, structure)
                && anchors.HasBodyTitle)
            {
                // Automatic TOC branch: the body's top paragraph is resolved from the structure,
                // falling back to the anchors' body title.
                Paragraph autoBodyTop;
                int autoBodyTopListIndex;
                if (!TryResolveBodyTitleTopForCleanup(
                    doc,
                    structure,
                    options,
                    out autoBodyTop,
                    out autoBodyTopListIndex))
                {
                    autoBodyTop = anchors.BodyTitleParagraph;
                }

                // Cleanup only applies when the body top already begins a section. The TOC end
                // paragraph before it then becomes the anchor.
                if (autoBodyTop != null && IsRangeAtNewSectionStart(autoBodyTop, doc))
                {
                    Paragraph tocEndForCleanup = TryResolveTocEndParagraphBeforeBody(
                        doc,
                        structure,
                        autoBodyTop,
                        autoBodyTopListIndex);
                    if (tocEndForCleanup != null)
                    {
                        deleted += CleanupLeadingEmptyParagraphsAfterSectionBreak(
                            doc,
                            tocEndForCleanup,
                            "已有自动目录末分节·新节首删空");
                    }
                }
            }

            return deleted;
        }

        /// <summary>
        /// Deletes empty paragraphs at the top of the section after the anchor's section. For
        /// example, an anchor in section 1 targets section 2, and nothing happens when the document
        /// has only one section. Each pass reads the section's current first paragraph, deletes it
        /// if it is removable, and re-reads. It stops at the first paragraph with text or at any
        /// paragraph it may not remove. The loop is capped at 256 iterations.
        /// </summary>
        private static int CleanupLeadingEmptyParagraphsInNewSectionAfterBreak(
            Document doc,
            Paragraph anchorParagraph,
            string stepLabel)
        {
            if (doc == null || anchorParagraph == null)
                return 0;

            int prevSecIndex;
            try
            {
                prevSecIndex = anchorParagraph.Range.Sections[1].Index;
            }
            catch
            {
                return 0;
            }

            int newSecIndex = prevSecIndex + 1;
            int totalSections = SafeGetDocumentSectionCount(doc);
            // The target section must exist: its index is at least 2 and at most the document's
            // section count.
            if (newSecIndex < 2 || newSecIndex > totalSections)
                return 0;

            int deleted = 0;
            try
            {
                // The section end is read once before any deletion and bounds the walk.
                int secEnd = doc.Sections[newSecIndex].Range.End;
                Paragraph p = TryGetFirstParagraphInDocumentSection(doc, newSecIndex);
                int guard = 0;
                while (p != null && guard++ < 256)
                {
                    int pStart;
                    try
                    {
                        pStart = p.Range.Start;
                    }
                    catch
                    {
                        break;
                    }

                    if (pStart >= secEnd)
                        break;

                    // The first paragraph with visible trimmed text ends the cleanup.
                    if (!string.IsNullOrEmpty(SafeTrimParagraphText(p)))
                        break;

                    // A page break left on an empty paragraph at the new section's top is cleared,
                    // unless that paragraph holds the section break itself.
                    if (!ParagraphEndsWithSectionBreak(p))
                        TryClearRedundantPageBreakAtNewSectionParagraph(p);

                    // After a deletion the section's first paragraph is fetched again, because the
                    // old reference points at removed content.
                    if (IsRemovableLeadingEmptyInNewSection(p))
                    {
                        // The text is captured before the delete so the diagnostic can still
                        // preview it.
                        string previewText = SafeTrimParagraphText(p);
                        if (!TryDeleteEmptyParagraph(doc, p, stepLabel + "(新节首删空)"))
                            break;

                        deleted++;
                        if (AutoFormatDiagnostics.IsVerbose)
                        {
                            AutoFormatDiagnostics.TocDetail(
                                "新节首删空 | " + (stepLabel ?? "-") +
                                " | Sec=" + newSecIndex.ToString() +
                                " | Text=" + AutoFormatDiagnostics.PreviewText(previewText, 16));
                        }

                        p = TryGetFirstParagraphInDocumentSection(doc, newSecIndex);
                        continue;
                    }

                    // A carrier paragraph first has its redundant breaks stripped. It is deleted
                    // if that leaves it removable; otherwise the walk steps past it.
                    if (IsSkippableFrontMatterBreakCarrierParagraph(doc, p))
                    {
                        TryStripRedundantPageBreakBeforeFollowingSectionBreak(p);
                        if (!ParagraphEndsWithSectionBreak(p))
                            TryClearRedundantPageBreakAtNewSectionParagraph(p);

                        if (IsRemovableLeadingEmptyInNewSection(p))
                        {
                            if (!TryDeleteEmptyParagraph(doc, p, stepLabel + "(新节首删分页承载段)"))
                                break;

                            deleted++;
                            p = TryGetFirstParagraphInDocumentSection(doc, newSecIndex);
                        }
                        else
                        {
                            try
                            {
                                p = p.Next();
                            }
                            catch
                            {
                                break;
                            }
                        }

                        continue;
                    }

                    // Any other empty paragraph ends the scan without being deleted.
                    if (!IsProtectedFrontMatterSectionBoundaryParagraph(p))
                        break;

                    break;
                }
            }
            catch
            {
            }

            // A non-zero count is logged at info level; a zero count appears only in verbose
            // diagnostics.
            if (deleted > 0)
            {
                LogHelper.Info("[AutoFormat] " + (stepLabel ?? "分节后新节首") +
                    " 已删新节首空段 " + deleted.ToString() +
                    " 个 | 新节=" + newSecIndex.ToString() +
                    " | 文档节数=" + totalSections.ToString());
            }
            else if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.TocDetail(
                    "新节首删空 | " + (stepLabel ?? "-") +
                    " | 新节=" + newSecIndex.ToString() +
                    " | 已删=0");
            }

            return deleted;
        }

        /// <summary>
        /// Returns the first paragraph of the one-based section, or null when the index is out of
        /// range or any COM call fails.
        /// </summary>
        private static Paragraph TryGetFirstParagraphInDocumentSection(Document doc, int oneBasedSectionIndex)
        {
            if (doc == null || oneBasedSectionIndex < 1)
                return null;

            try
            {
                if (doc.Sections.Count < oneBasedSectionIndex)
                    return null;

                Range sectionRange = doc.Sections[oneBasedSectionIndex]?.Range;
                if (sectionRange == null)
                    return null;

                Paragraphs paragraphs = sectionRange.Paragraphs;
                if (paragraphs == null || paragraphs.Count == 0)
                    return null;

                return paragraphs.First;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// An empty paragraph may be deleted only if it is visually empty and carries no page break
        /// in any form: format flag, trailing break, or leading or trailing break character. It
        /// must also not end with a section break and not anchor a floating shape that must be
        /// kept. A check whose read throws is skipped rather than treated as blocking.
        /// </summary>
        private static bool IsRemovableLeadingEmptyInNewSection(Paragraph paragraph)
        {
            if (paragraph == null)
                return false;

            if (!IsParagraphTextVisuallyEmpty(paragraph))
                return false;

            try
            {
                if (paragraph.Format.PageBreakBefore != 0)
                    return false;
            }
            catch
            {
            }

            try
            {
                if (ParagraphHasTrailingPageBreak(paragraph))
                    return false;

                string paraText = paragraph.Range.Text ?? string.Empty;
                if (DocumentStructureAnalyzer.HasLeadingPageBreakChar(paraText))
                    return false;
                if (DocumentStructureAnalyzer.HasTrailingPageBreakChar(paraText))
                    return false;

                if (ParagraphEndsWithSectionBreak(paragraph))
                {
                    return false;
                }
            }
            catch
            {
            }

            if (FloatingShapeAnchorDiagnostics.ShouldPreserveEmptyParagraphAnchor(
                FloatingShapeAnchorDiagnostics.TryGetDocument(paragraph),
                paragraph,
                "IsRemovableLeadingEmptyInNewSection"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fallback that separates the body from the front matter. If the body title already starts
        /// a section, nothing is done. Otherwise it first tries a section break at the end of the
        /// previous scannable paragraph, then inserts one directly at the body paragraph's start.
        /// outcome reports which case applied, and bodyContentRangeStart receives the body's new
        /// start position.
        /// </summary>
        private static bool TryLegacyInsertBeforeBodyParagraph(Document doc, DocumentStructure structure,
            Paragraph bodyParagraph, ParagraphAnalysis bodyAnalysis, int bodyListIndex,
            ref int bodyContentRangeStart, out BodySectionBreakOutcome outcome)
        {
            outcome = BodySectionBreakOutcome.NotApplicable;
            if (IsBodyTitleAlreadySeparatedFromFrontMatter(doc, bodyParagraph))
            {
                outcome = BodySectionBreakOutcome.AlreadyAtSectionStart;
                return true;
            }

            // Without the body's analysis the paragraph indices cannot be corrected after
            // insertion, so the step is abandoned with outcome NotApplicable.
            if (bodyAnalysis == null)
            {
                LogHelper.Warning(
                    "AutoFormat 正文节前插入分节符跳过:bodyAnalysis 为 null(bodyListIndex 越界),无法安全校正段下标");
                return false;
            }

            int prevListIndex = FindPreviousScannableListIndex(structure, bodyListIndex);
            try
            {
                if (prevListIndex >= 0 && TryInsertSectionBreakAtEndOfPreviousParagraph(doc, structure,
                    bodyParagraph, bodyAnalysis, bodyListIndex, prevListIndex, out bodyContentRangeStart))
                {
                    outcome = BodySectionBreakOutcome.InsertedAtEndOfFrontMatter;
                    LogHelper.Info("[AutoFormat] 兜底:已在正文起点上一段末插入分节符");
                    return true;
                }

                // The body's Word paragraph index is captured before the insertion changes
                // positions.
                int bodyParaIndex = bodyAnalysis.Index;
                Range insertLoc = bodyParagraph.Range.Duplicate;
                // Collapsing to the start places the new section break ahead of the body
                // paragraph. The cached indices from bodyParaIndex on and the body's cached range
                // are updated afterwards.
                insertLoc.Collapse(WdCollapseDirection.wdCollapseStart);
                InsertSectionBreakAndNormalizeNewCarrier(doc, insertLoc);
                IncrementWordParagraphIndicesFrom(structure, bodyParaIndex);
                RefreshCachedRangeOnParagraph(bodyAnalysis, bodyParagraph);
                try
                {
                    bodyContentRangeStart = bodyParagraph.Range.Start;
                }
                catch
                {
                }
                outcome = BodySectionBreakOutcome.InsertedBeforeBodyParagraph;
                LogHelper.Info("[AutoFormat] 兜底:已在正文起点段首插入分节符");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 正文节前插入分节符失败:" + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Inserts the boundary section break at the end of the paragraph at prevListIndex,
        /// treating the body paragraph as the next region. It succeeds only when a break was
        /// actually inserted; an existing break counts as failure, so the caller falls back to
        /// inserting before the body. prevListIndex must lie in [0, bodyListIndex).
        /// </summary>
        private static bool TryInsertSectionBreakAtEndOfPreviousParagraph(Document doc, DocumentStructure structure,
            Paragraph bodyParagraph, ParagraphAnalysis bodyAnalysis, int bodyListIndex, int prevListIndex,
            out int bodyContentRangeStart)
        {
            bodyContentRangeStart = -1;
            if (doc == null || structure?.Paragraphs == null || bodyParagraph == null || bodyAnalysis == null)
                return false;
            if (prevListIndex < 0 || prevListIndex >= bodyListIndex)
                return false;

            ParagraphAnalysis prev = structure.Paragraphs[prevListIndex];
            Paragraph prevParagraph = ResolveLiveParagraph(doc, prev);
            if (prevParagraph == null)
                return false;

            bool inserted;
            // Both a handled-but-not-inserted result and a failed call return false here.
            if (!EnsureSingleSectionBreakAtBoundary(
                    doc,
                    prevParagraph,
                    bodyParagraph,
                    prev,
                    bodyAnalysis,
                    "兜底·正文前一段末",
                    out inserted) || !inserted)
            {
                return false;
            }

            // The body's flags are resolved and any page-break-before on it is cleared, since the
            // new section break now separates the pages.
            DocumentStructureAnalyzer.EnsurePageBreakFlagsResolved(bodyAnalysis);
            if (bodyAnalysis.HasPageBreakBefore)
                ClearPageBreakBeforeOnBodyParagraph(bodyParagraph, bodyAnalysis);

            try
            {
                bodyContentRangeStart = bodyParagraph.Range.Start;
            }
            catch
            {
                // If the live range cannot be read, the cached RangeStart is used instead.
                bodyContentRangeStart = bodyAnalysis.RangeStart;
            }

            return true;
        }

        #region 封面

        /// <summary>
        /// A TOC is present if the fast check finds one, or if a manual TOC range can be located
        /// and is non-empty (end greater than start).
        /// </summary>
        private static bool DocumentHasTocForSectionBreaks(Document doc, DocumentStructure structure)
        {
            if (DocumentHasTocForSectionBreaksFast(doc, structure))
                return true;

            int manualStart;
            int manualEnd;
            if (doc != null
                && ManualTableOfContentsDetector.TryLocateManualTocRangeInDocument(doc, structure, out manualStart, out manualEnd)
                && manualEnd > manualStart)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only when automaticTocCount is zero, the structure has paragraphs, and neither a
        /// TOC end index nor a manual TOC header is found. In addition, cover detection must be
        /// off, or the cover must have been evaluated with no cover page and no cover block.
        /// </summary>
        internal static bool IsKnownWithoutFrontMatter(
            DocumentStructure structure,
            FormatOptions options,
            int automaticTocCount)
        {
            if (automaticTocCount == 0
                && structure?.Paragraphs != null
                && structure.Paragraphs.Count > 0
                && DocumentStructureAnalyzer.GetTableOfContentsEndExclusiveIndex(structure) < 0
                && ManualTableOfContentsDetector.FindManualTocHeaderIndex(structure.Paragraphs, 50) < 0)
            {
                return (options != null && !options.DetectCover)
                    || (structure.CoverPageEvaluated
                        && !structure.HasCoverPage
                        && !structure.HasCoverBlock);
            }
            return false;
        }

        /// <summary>
        /// 常规正文片段、未封面/未目录时跳过扫描与校正；使用前应已有 structure。
        /// </summary>
        private static bool CanSkipFrontMatterProcessing(
            Document doc,
            DocumentStructure structure,
            FormatOptions options)
        {
            // Zero is passed for the automatic TOC count, so the document's real TablesOfContents
            // is checked afterwards. Skipping is allowed only when that collection is readable and
            // empty; a null document yields false.
            if (!IsKnownWithoutFrontMatter(structure, options, 0))
                return false;

            try
            {
                TablesOfContents autoToc = doc?.TablesOfContents;
                return autoToc != null && autoToc.Count == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cheap check: Word TOC fields in the document, or a TOC end index in the analysed
        /// structure.
        /// </summary>
        private static bool DocumentHasTocForSectionBreaksFast(Document doc, DocumentStructure structure)
        {
            if (doc?.TablesOfContents != null && doc.TablesOfContents.Count > 0)
                return true;

            if (structure != null
                && DocumentStructureAnalyzer.GetTableOfContentsEndExclusiveIndex(structure) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves the cover as a list-index range [coverStart, coverEnd), with coverEnd exclusive
        /// as the backward scan in TryResolveCoverEndParagraph shows. It tries the run cache first,
        /// then the structure's cover block, then CoverDetector, and stores any fresh result in the
        /// cache.
        /// </summary>
        private static bool TryResolveCoverRegion(DocumentStructure structure, FormatOptions options,
            out int coverStart, out int coverEnd)
        {
            coverStart = -1;
            coverEnd = -1;
            if (structure == null)
                return false;
            if (options == null)
                options = new FormatOptions();

            FrontMatterPipelineCache cache = FrontMatterRunScope.Cache;
            // A cached region is returned before DetectCover is consulted, so it applies even when
            // detection is off.
            if (cache != null && cache.TryGetCachedCoverRegion(out coverStart, out coverEnd))
                return true;

            if (!options.DetectCover)
                return false;
            // A completed evaluation that found no cover avoids running the detector again.
            if (structure.CoverPageEvaluated && !structure.HasCoverPage && !structure.HasCoverBlock)
                return false;

            if (structure.HasCoverBlock
                && structure.CoverBlockStartIndex >= 0
                && structure.CoverBlockEndIndex > structure.CoverBlockStartIndex)
            {
                coverStart = structure.CoverBlockStartIndex;
                coverEnd = structure.CoverBlockEndIndex;
                cache?.StoreCoverRegion(coverStart, coverEnd);
                return true;
            }

            if (!CoverDetector.TryLocateCoverRegion(structure, options, out coverStart, out coverEnd)
                || coverEnd <= coverStart)
            {
                return false;
            }

            cache?.StoreCoverRegion(coverStart, coverEnd);
            return true;
        }

        /// <summary>
        /// Picks the cover's last paragraph with three strategies in order: the last drafting-date
        /// paragraph if it lies before the title; the last Title paragraph in the run after the
        /// title; or the last non-empty paragraph scanning the cover region backwards. Each
        /// candidate must resolve to a live paragraph, or the next strategy runs.
        /// </summary>
        private static Paragraph TryResolveCoverEndParagraph(Document doc, DocumentStructure structure,
            FormatOptions options, int coverStart, int coverEnd)
        {
            if (structure?.Paragraphs == null || coverEnd <= coverStart)
                return null;

            int bodyTopListIndex = CoverDetector.FindFirstBodyChapterHeadingListIndex(structure, 0);
            // With no body chapter heading, the title run may extend to the end of the list.
            if (bodyTopListIndex < 0)
                bodyTopListIndex = structure.Paragraphs.Count;

            int titleListIndex = structure.TitleParagraphIndex;
            int tocEndExclusive = DocumentStructureAnalyzer.GetTableOfContentsEndExclusiveIndex(structure);

            int lastDraftingDateIdx = CoverDetector.GetLastCoverDraftingDateListIndex(structure);
            if (lastDraftingDateIdx < 0)
            {
                lastDraftingDateIdx = CoverDetector.ResolveLastCoverDraftingDateIndex(structure, coverStart, coverEnd);
            }

            if (lastDraftingDateIdx >= 0 && lastDraftingDateIdx < structure.Paragraphs.Count)
            {
                // When there is no title, any valid drafting-date index qualifies.
                bool draftingBeforeTitle = titleListIndex < 0 || lastDraftingDateIdx < titleListIndex;
                if (draftingBeforeTitle)
                {
                    Paragraph date = ResolveLiveParagraph(doc, structure.Paragraphs[lastDraftingDateIdx]);
                    if (date != null)
                        return date;
                }
            }

            // The title must come before the body top and the TOC end, and at or before the
            // drafting date. For example, with a title at 3, an empty paragraph at 4, a Title at
            // 5, a Subtitle at 6 and body text at 7, the loop stops at 7 and the cover end is
            // paragraph 5.
            if (titleListIndex >= 0 && titleListIndex < bodyTopListIndex
                && (tocEndExclusive < 0 || titleListIndex < tocEndExclusive)
                && (lastDraftingDateIdx < 0 || titleListIndex <= lastDraftingDateIdx))
            {
                int coverEndInclusiveListIndex = titleListIndex;
                for (int i = titleListIndex + 1; i < bodyTopListIndex; i++)
                {
                    ParagraphAnalysis pa = structure.Paragraphs[i];
                    if (pa == null)
                        continue;
                    if (pa.Role == ParagraphRole.Title)
                    {
                        coverEndInclusiveListIndex = i;
                        continue;
                    }
                    if (pa.IsEmpty || pa.Role == ParagraphRole.Subtitle)
                        continue;
                    break;
                }

                Paragraph byTitle = ResolveLiveParagraph(doc, structure.Paragraphs[coverEndInclusiveListIndex]);
                if (byTitle != null)
                    return byTitle;
            }

            // Backward fallback: skips paragraphs that are empty in the cache, cannot be resolved
            // live, or whose live text is only whitespace.
            for (int i = coverEnd - 1; i >= coverStart; i--)
            {
                ParagraphAnalysis pa = structure.Paragraphs[i];
                if (pa == null || pa.IsEmpty)
                    continue;
                Paragraph p = ResolveLiveParagraph(doc, pa);
                if (p == null)
                    continue;
                if (string.IsNullOrWhiteSpace(SafeTrimParagraphText(p)))
                    continue;
                return p;
            }

            return null;
        }

        #endregion
    }
}
