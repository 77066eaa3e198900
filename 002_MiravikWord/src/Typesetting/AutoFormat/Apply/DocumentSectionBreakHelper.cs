using System;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    public static partial class DocumentSectionBreakHelper
    {
        private const int TrailingBlankGhostPageMaxPages = 2;
        /// <summary>
        /// Used here as the length limit passed to LogParagraphChainAfterCoverDraftingDate when the
        /// verbose chain after the cover drafting date is logged.
        /// </summary>
        private const int TrailingBlankPageCleanupMaxIterations = 16;

        private const int TrailingBlankMaxParagraphDeletesPerPass = 200;

        private const int TrailingBlankLargeDocumentParagraphThreshold = 400;

        /// <summary>
        /// Returns true when the body title ends up at a section start, when a break was inserted,
        /// or when the legacy fallback succeeds. It returns false on null input, when processing
        /// can be skipped, when no body title is resolved, or on an exception.
        /// </summary>
        public static bool EnsureFrontMatterSectionBreaks(
            Word.Document doc,
            DocumentStructure structure,
            FormatOptions options,
            out int bodyContentRangeStart,
            out BodySectionBreakOutcome outcome)
        {
            // Both outputs are set before any early return, so a caller that gets false without an
            // exception sees -1 and NotApplicable.
            bodyContentRangeStart = -1;
            outcome = BodySectionBreakOutcome.NotApplicable;

            if (doc == null || structure == null || structure.Paragraphs == null)
            {
                return false;
            }

            // A null options is replaced only in this local parameter. The default FormatOptions
            // drives the skip check, the body title lookup and the cover lookup below.
            if (options == null)
            {
                options = new FormatOptions();
            }

            if (CanSkipFrontMatterProcessing(doc, structure, options))
            {
                return false;
            }

            // Without a body title paragraph there is no boundary to separate front matter from,
            // so the method stops before touching the document.
            if (!TryResolveBodyTitleTopForCleanup(
                    doc,
                    structure,
                    options,
                    out Word.Paragraph bodyTitleTop,
                    out int bodyListIndex))
            {
                AutoFormatDiagnostics.BodyTitleDetail(
                    "EnsureFrontMatterSectionBreaks 中止 | 未解析到正文标题首行");
                return false;
            }

            // When bodyListIndex is -1 or past the list, bodyAnalysis is null. It then serves
            // neither as the range-start fallback nor as an argument to the TOC-end boundary
            // insertion.
            ParagraphAnalysis bodyAnalysis = bodyListIndex >= 0 && bodyListIndex < structure.Paragraphs.Count
                ? structure.Paragraphs[bodyListIndex]
                : null;

            // Reading Range through COM can throw. The structure's recorded RangeStart is then
            // used instead, and if that is unavailable too the value stays -1.
            try
            {
                bodyContentRangeStart = bodyTitleTop.Range.Start;
            }
            catch
            {
                if (bodyAnalysis != null)
                {
                    bodyContentRangeStart = bodyAnalysis.RangeStart;
                }
            }

            // The resolved body title is cached for the rest of the run. Only a positive start is
            // stored, so a start of 0 or the -1 fallback is never cached.
            StoreBodyTitleTopInRunCache(FrontMatterRunScope.Cache, bodyTitleTop, bodyListIndex);
            if (bodyContentRangeStart > 0)
            {
                FrontMatterRunScope.Cache?.StoreBodyContentRangeStart(bodyContentRangeStart);
            }

            // Both presence checks run once, before any insertion, and their results stay fixed
            // for the rest of the method even though the document changes.
            bool hasToc = DocumentHasTocForSectionBreaks(doc, structure);

            bool hasCover = TryResolveCoverRegion(
                structure,
                options,
                out int coverStart,
                out int coverEnd);

            Word.Paragraph coverEndParagraph = hasCover
                ? TryResolveCoverEndParagraph(doc, structure, options, coverStart, coverEnd)
                : null;

            // Only the cover end is considered here (tocEndParagraph is null). The value is
            // computed before any edit and is later passed to ReFindBodyTitleTopParagraph as the
            // minimum start for the re-find.
            int bodyAnchorMinStart = TryGetExclusiveMinRangeStartAfterFrontMatter(
                doc,
                coverEndParagraph,
                tocEndParagraph: null);
            // Text, original start and section-start state are captured before any edit, so the
            // body title can be located again after insertions move its range, and so the outcome
            // can credit a section start that already existed.
            string bodyTitleText = SafeTrimParagraphText(bodyTitleTop);
            int bodyTitleStart = bodyContentRangeStart;
            bool wasAtSectionStart = IsRangeAtNewSectionStart(bodyTitleTop, doc);
            bool insertedInAnyShape = false;

            try
            {
                // At the cover boundary, the paragraph after the cover end is the first
                // non-removable paragraph after it when a TOC exists, since the TOC begins there.
                // Otherwise it is the body title itself.
                if (coverEndParagraph != null && hasCover)
                {
                    // The cover end paragraph is re-found by anchor before being used as a
                    // boundary, so the stored COM reference matches the live document.
                    coverEndParagraph = ReFindParagraphByAnchor(doc, coverEndParagraph);
                    Word.Paragraph nextAfterCoverEnd = hasToc
                        ? GetFirstNonRemovableParagraphAfter(coverEndParagraph)
                        : bodyTitleTop;
                    string coverBodyContext = hasToc
                        ? "封面末→目录"
                        : "封面末→正文";
                    if (EnsureSingleSectionBreakAtBoundary(
                            doc,
                            coverEndParagraph,
                            nextAfterCoverEnd,
                            null,
                            null,
                            coverBodyContext,
                            out bool coverInserted))
                    {
                        // EnsureSingleSectionBreakAtBoundary can succeed without inserting
                        // anything. Only an actual insertion sets insertedInAnyShape, which later
                        // selects InsertedAtEndOfFrontMatter.
                        if (coverInserted)
                        {
                            insertedInAnyShape = true;
                            LogHelper.Info("[AutoFormat] 已在封面末补全分节符 | " + coverBodyContext);
                        }
                    }
                }

                // The body title is re-bound after the cover break. The ?? keeps the previous
                // reference when the re-find returns null, so the TOC step below still has a
                // paragraph to work with.
                bodyTitleTop = ReFindBodyTitleTopParagraph(
                        doc,
                        structure,
                        bodyTitleText,
                        bodyTitleStart,
                        bodyAnchorMinStart)
                    ?? bodyTitleTop;

                if (hasToc && bodyTitleTop != null)
                {
                    Word.Paragraph tocEndParagraph = TryResolveTocEndParagraphBeforeBody(
                        doc,
                        structure,
                        bodyTitleTop,
                        bodyListIndex);

                    // Verbose-only plan logging. Reading the section count is guarded so a COM
                    // failure here cannot abort the insertion.
                    if (AutoFormatDiagnostics.IsVerbose)
                    {
                        int diagSectionCount = 0;
                        try
                        {
                            diagSectionCount = doc.Sections != null ? doc.Sections.Count : 0;
                        }
                        catch
                        {
                        }

                        AutoFormatDiagnostics.LogTocSectionBreakInsertPlan(
                            "目录末分节",
                            tocEndParagraph != null,
                            !IsRangeAtNewSectionStart(bodyTitleTop, doc),
                            diagSectionCount);
                    }

                    // A break is inserted at the TOC end only when the manual TOC end break is not
                    // already satisfied. If it is already satisfied, the else branch normalizes a
                    // redundant page break before that section break and removes empty paragraphs
                    // at the start of the new section instead.
                    if (tocEndParagraph != null && !IsManualTocEndSectionBreakAlreadySatisfied(doc, bodyTitleTop, tocEndParagraph))
                    {
                        if (EnsureSingleSectionBreakAtBoundary(
                                doc,
                                tocEndParagraph,
                                bodyTitleTop,
                                null,
                                bodyAnalysis,
                                "目录末→正文",
                                out bool tocInserted))
                        {
                            if (tocInserted)
                            {
                                insertedInAnyShape = true;
                                LogHelper.Info("[AutoFormat] 已在目录末补全分节符 | 目录末→正文");
                            }

                            if (AutoFormatDiagnostics.IsVerbose)
                            {
                                AutoFormatDiagnostics.LogTocSectionBreakInsertResult(tocInserted, SafeTrimParagraphText(tocEndParagraph));
                            }
                        }
                    }
                    else if (tocEndParagraph != null)
                    {
                        TryNormalizeRedundantPageBreakBeforeSectionBreak(doc, tocEndParagraph);
                        CleanupLeadingEmptyParagraphsAfterSectionBreak(
                            doc,
                            tocEndParagraph,
                            "目录末→正文(已有分节·新节首)");
                    }
                }
                else if (!hasToc && coverEndParagraph != null && bodyTitleTop != null)
                {
                    IsRangeAtNewSectionStart(bodyTitleTop, doc);
                }

                // 目录插入可能让正文标题 Range 变化，再次重绑
                bodyTitleTop = ReFindBodyTitleTopParagraph(
                        doc,
                        structure,
                        bodyTitleText,
                        bodyTitleStart,
                        bodyAnchorMinStart)
                    ?? bodyTitleTop;
                // After the re-bind, the out start is updated from the live paragraph. If reading
                // the range fails, the earlier value is kept.
                try
                {
                    bodyContentRangeStart = bodyTitleTop.Range.Start;
                }
                catch
                {
                }

                // Either section-start check is enough. For example, a title that began a section
                // before any edit and received no insertion reports AlreadyAtSectionStart. A title
                // that reached a section start through a new cover break reports
                // InsertedAtEndOfFrontMatter.
                if (wasAtSectionStart || IsRangeAtNewSectionStart(bodyTitleTop, doc))
                {
                    outcome = insertedInAnyShape
                        ? BodySectionBreakOutcome.InsertedAtEndOfFrontMatter
                        : BodySectionBreakOutcome.AlreadyAtSectionStart;
                    return true;
                }

                // An insertion that did not leave the title at a section start, for example a
                // break only after the cover while the TOC still shares the title's section, is
                // still reported as inserted.
                if (insertedInAnyShape)
                {
                    outcome = BodySectionBreakOutcome.InsertedAtEndOfFrontMatter;
                    return true;
                }

                // This check covers a body title already separated from the front matter by a
                // break, including a continuous one, so that the legacy fallback does not insert a
                // second break.
                if (IsBodyTitleAlreadySeparatedFromFrontMatter(doc, bodyTitleTop))
                {
                    outcome = BodySectionBreakOutcome.AlreadyAtSectionStart;
                    if (AutoFormatDiagnostics.IsVerbose)
                    {
                        AutoFormatDiagnostics.CoverSectionBreakInfo(
                            "跳过兜底插入 | 正文前已有分节(含连续)或正文在新节首");
                    }

                    return true;
                }

                // This is the last resort. It may move bodyContentRangeStart through ref and
                // decides the outcome itself.
                return TryLegacyInsertBeforeBodyParagraph(
                    doc,
                    structure,
                    bodyTitleTop,
                    bodyAnalysis,
                    bodyListIndex,
                    ref bodyContentRangeStart,
                    out outcome);
            }
            catch (Exception ex)
            {
                // If an exception occurs, outcome stays NotApplicable, while bodyContentRangeStart
                // may already hold a start read earlier in the method.
                LogHelper.Warning("AutoFormat 前辅文分节失败:" + ex.Message, ex);
                return false;
            }
        }

        public static bool EnsureBodySectionBreakBeforeHeaderFooter(
            Word.Document doc,
            DocumentStructure structure,
            FormatOptions options,
            out int bodyContentRangeStart,
            out BodySectionBreakOutcome outcome)
        {
            // Same behaviour as EnsureFrontMatterSectionBreaks, exposed under the name used by the
            // header/footer step.
            return EnsureFrontMatterSectionBreaks(doc, structure, options, out bodyContentRangeStart, out outcome);
        }

        public static bool EnsureBodySectionBreakBeforeHeaderFooter(
            Word.Document doc,
            DocumentStructure structure,
            FormatOptions options,
            out int bodyContentRangeStart)
        {
            // This overload drops the outcome for callers that only need the body start.
            return EnsureBodySectionBreakBeforeHeaderFooter(
                doc,
                structure,
                options,
                out bodyContentRangeStart,
                out _);
        }

        /// <summary>
        /// Returns true only when processing is not skippable, a body title resolves, and a cover
        /// or a TOC is present. It reads the document but inserts nothing.
        /// </summary>
        public static bool TryShouldRunFrontMatterSectionAndCleanup(
            Word.Document doc,
            DocumentStructure structure,
            FormatOptions options)
        {
            if (doc == null || structure == null)
            {
                return false;
            }

            if (options == null)
            {
                options = new FormatOptions();
            }

            if (CanSkipFrontMatterProcessing(doc, structure, options))
            {
                return false;
            }

            if (!TryResolveBodyTitleTopForCleanup(
                    doc,
                    structure,
                    options,
                    out _,
                    out _))
            {
                return false;
            }

            bool hasCover = TryResolveCoverRegion(
                structure,
                options,
                out _,
                out _);
            // The fast TOC check runs first. The full DocumentHasTocForSectionBreaks check runs
            // only when the fast one returns false.
            bool hasToc = DocumentHasTocForSectionBreaksFast(doc, structure)
                || DocumentHasTocForSectionBreaks(doc, structure);

            return hasCover || hasToc;
        }

        // 插入封面末/目录末分节后删空
        public static int EnsureFrontMatterSectionsAndCleanupEmptyLines(
            Word.Document doc,
            DocumentStructure structure,
            FormatOptions options,
            out bool coverSectionInserted,
            out bool tocEndSectionInserted,
            string stepLabel)
        {
            // Both flags are reset before the gate, so a skipped run returns 0 removed paragraphs
            // with no insertion reported.
            coverSectionInserted = false;
            tocEndSectionInserted = false;

            if (!TryShouldRunFrontMatterSectionAndCleanup(doc, structure, options))
            {
                LogHelper.Info(
                    "[AutoFormat][前辅文] 跳过 | 未识别正文标题,或既无封面也无目录 | Step=" + (stepLabel ?? "-"));
                return 0;
            }

            // The gate built its own default options internally. This assignment gives the rest of
            // the method a non-null instance as well.
            if (options == null)
            {
                options = new FormatOptions();
            }

            string label = stepLabel ?? "前辅文分节删空";
            int totalRemoved = 0;

            // Records whether Word's field-based TOC collection has any entries. A COM failure
            // leaves the value false, which leans toward the manual path when the structure shows
            // a TOC region.
            bool hasAutoTocCollection = false;
            try
            {
                if (doc.TablesOfContents != null)
                {
                    hasAutoTocCollection = doc.TablesOfContents.Count > 0;
                }
            }
            catch
            {
            }

            // A non-negative exclusive end index means the structure analysis found a typed-in TOC
            // region.
            bool hasStructureManualTocRegion = structure != null
                                               && DocumentStructureAnalyzer.GetTableOfContentsEndExclusiveIndex(structure) >= 0;

            // The manual path runs only when Word has no TOC fields and the structure has a TOC
            // region. Every other combination, including a document with neither, goes to the
            // auto-TOC pipeline.
            if (!hasAutoTocCollection && hasStructureManualTocRegion)
            {
                ApplyManualFrontMatterSectionBreaks(
                    doc,
                    structure,
                    options,
                    out coverSectionInserted,
                    out tocEndSectionInserted);

                // On the manual path, the body-title empty-line cleanup runs as a follow-up pass.
                // Inside it, the run-cache flag can turn this call into a no-op.
                totalRemoved += CleanupFrontMatterEmptyLinesAroundBodyTitle(
                    doc,
                    structure,
                    options,
                    label + "(补删)");
            }
            else
            {
                totalRemoved += ApplyAutoTocFrontMatterPipelineOnce(
                    doc,
                    structure,
                    options,
                    out coverSectionInserted,
                    out tocEndSectionInserted,
                    label);
            }

            // The body start is taken from the structure first. It is resolved from the live body
            // title only when the stored value is 0 or negative, and a COM failure leaves it at
            // that value.
            int bodyContentRangeStart = structure?.BodyContentRangeStart ?? -1;
            if (bodyContentRangeStart <= 0
                && TryResolveBodyTitleTopForCleanup(
                    doc,
                    structure,
                    options,
                    out Word.Paragraph bodyTitle,
                    out _)
                && bodyTitle != null)
            {
                try
                {
                    bodyContentRangeStart = bodyTitle.Range.Start;
                }
                catch
                {
                }
            }

            // Records this step as complete in the run cache together with the body start, which
            // can still be -1.
            FrontMatterRunScope.Cache?.MarkSectionAndCleanupCompleted(label, bodyContentRangeStart);

            LogHelper.Info(
                "[AutoFormat][前辅文] 结束 | Step=" + label
                + " | 自动TOC=" + hasAutoTocCollection
                + " | 结构目录区=" + hasStructureManualTocRegion
                + " | 封面末分节=" + coverSectionInserted
                + " | 目录末分节=" + tocEndSectionInserted
                + " | 已删空段=" + totalRemoved);
            // The return value counts removed empty paragraphs, not inserted breaks. Callers read
            // insertions through the two out flags.
            return totalRemoved;
        }

        /// <summary>
        /// Returns true when either the cover break or the TOC-end break was inserted in this call.
        /// False covers null input, a failed anchor refresh, an exception, or breaks that were
        /// already in place.
        /// </summary>
        public static bool ApplyManualFrontMatterSectionBreaks(
            Word.Document doc,
            DocumentStructure structure,
            FormatOptions options,
            out bool coverSectionInserted,
            out bool tocEndSectionInserted)
        {
            coverSectionInserted = false;
            tocEndSectionInserted = false;
            if (doc == null || structure == null)
            {
                return false;
            }

            if (options == null)
            {
                options = new FormatOptions();
            }

            try
            {
                // Section counts before and after are read only for diagnostics. A COM failure
                // leaves them at 0.
                int sectionCountBefore = 0;
                try
                {
                    if (doc.Sections != null)
                    {
                        sectionCountBefore = doc.Sections.Count;
                    }
                }
                catch
                {
                }

                AutoFormatDiagnostics.CoverSectionBreakInfo(
                    "前辅文分节·开始 | 文档节数=" + sectionCountBefore);

                // Within one run, the cached anchor set is reused, so anchors refreshed by an
                // earlier step carry over. Without a run scope, a fresh set is built from the
                // structure.
                FrontMatterPipelineCache runCache = FrontMatterRunScope.Cache;
                FrontMatterAnchorSet anchors = runCache != null
                    ? runCache.GetOrCreateAnchors(structure, options)
                    : FrontMatterAnchorSet.Create(structure, options);
                int coverTocEmptyCleaned = 0;
                int bodyEmptyCleaned = 0;

                // A full refresh must succeed before any insertion. On failure, both out flags
                // stay false.
                if (!anchors.TryRefresh(doc, structure, "分节前"))
                {
                    AutoFormatDiagnostics.CoverSectionBreakInfo("前辅文分节·中止 | 活锚点Refresh失败");
                    return false;
                }

                // Cover breaks are considered only with DetectCover on and a drafting-date anchor
                // found. If a TOC header exists, the break goes from cover to TOC. Otherwise, when
                // there is no manual TOC and a body title exists, it goes from cover to body.
                if (options.DetectCover && anchors.HasCoverDraftingDate)
                {
                    if (anchors.TocHeaderParagraph != null)
                    {
                        if (AutoFormatDiagnostics.IsVerbose)
                        {
                            ParagraphAnalysis dateListItem = null;
                            if (anchors.CoverDraftingDateListIndex >= 0
                                && anchors.CoverDraftingDateListIndex < structure.Paragraphs.Count)
                            {
                                dateListItem = structure.Paragraphs[anchors.CoverDraftingDateListIndex];
                            }

                            LogCoverDraftingDateLiveVsStructure(
                                doc,
                                dateListItem,
                                anchors.CoverDraftingDateParagraph,
                                anchors.CoverDraftingDateListIndex);
                            LogParagraphChainAfterCoverDraftingDate(
                                anchors.CoverDraftingDateParagraph,
                                TrailingBlankPageCleanupMaxIterations);
                        }

                        // TOC and body anchors are refreshed and the cover-date-to-TOC gap is
                        // emptied only after a fresh insertion, because the new break moves every
                        // later range.
                        bool coverCleanupContext = anchors.TryEnsureCoverToTocSectionBreak(doc, structure, out coverSectionInserted);
                        if (coverCleanupContext && coverSectionInserted)
                        {
                            anchors.TryRefreshTocAndBodyOnly(doc, structure, "封面末分节后");
                            coverTocEmptyCleaned = anchors.CleanupEmptyBetweenCoverDateAndTocHeader(
                                "封面编制日期→目录(活Range区间)");
                            if (AutoFormatDiagnostics.IsVerbose)
                            {
                                AutoFormatDiagnostics.LogBodyTitleEmptyCleanupResult(
                                    "封面编制日期→目录(活Range区间)",
                                    coverTocEmptyCleaned,
                                    anchors.CoverDraftingDateRangeEnd,
                                    null);
                            }
                        }
                    }
                    else if (!anchors.HasManualToc
                        && anchors.HasBodyTitle
                        && anchors.TryEnsureCoverToBodySectionBreak(doc, structure, out coverSectionInserted)
                        && coverSectionInserted)
                    {
                        anchors.TryRefreshTocAndBodyOnly(doc, structure, "封面末→正文分节后");
                    }
                }

                // Refreshed unconditionally, since the cover step may have changed positions even
                // without reporting an insertion.
                anchors.TryRefreshTocAndBodyOnly(doc, structure, "目录末分节前");
                if (anchors.HasManualToc && anchors.HasBodyTitle)
                {
                    bool tocBreakOk = anchors.TryEnsureTocToBodySectionBreak(doc, structure, out tocEndSectionInserted);
                    if (tocBreakOk && tocEndSectionInserted)
                    {
                        anchors.TryRefreshTocAndBodyOnly(doc, structure, "目录末分节后");
                    }
                }
                else if (!anchors.HasManualToc)
                {
                    LogHelper.Info("[Perf][AutoFormat.TOC] 未定位手工目录末条,跳过目录末分节");
                }
                else if (!anchors.HasBodyTitle)
                {
                    LogHelper.Warning("[AutoFormat.TOC] 未定位正文标题,无法在手工目录末插入分节符");
                }

                // Empty paragraphs are also removed at the start of sections created by breaks
                // that already existed. The two insertion flags go to the parameters that the
                // later call at 858 names skipCoverBecauseJustInserted and
                // skipTocBecauseJustInserted.
                int newSectionCleanup = CleanupLeadingEmptyAtExistingFrontMatterSectionBreaks(
                    doc,
                    anchors,
                    structure,
                    options,
                    coverSectionInserted,
                    tocEndSectionInserted);
                if (newSectionCleanup > 0)
                {
                    anchors.TryRefreshTocAndBodyOnly(doc, structure, "已有分节·新节首删空后");
                }

                anchors.TryRefreshTocAndBodyOnly(doc, structure, "正文标题上删空前");

                // The TOC end is the last entry's end when positive, otherwise the TOC header's
                // end. For example, a last-entry end of 0 with a header end of 1200 uses 1200. If
                // both are 0, the cleanup above the body title is skipped.
                int tocEndExclusive = anchors.TocLastEntryRangeEnd > 0
                    ? anchors.TocLastEntryRangeEnd
                    : anchors.TocHeaderRangeEnd;
                if (tocEndExclusive > 0 && anchors.HasBodyTitle)
                {
                    bodyEmptyCleaned = anchors.CleanupEmptyParagraphsAboveAnchor(
                        tocEndExclusive,
                        "手工目录末→正文标题(活Range)");
                    if (AutoFormatDiagnostics.IsVerbose)
                    {
                        AutoFormatDiagnostics.LogBodyTitleEmptyCleanupResult(
                            "手工目录末→正文标题(活Range)",
                            bodyEmptyCleaned,
                            tocEndExclusive,
                            null);
                    }
                }

                // Writes the refreshed body title position back into the structure, so later steps
                // reading the structure see the post-edit location.
                anchors.SyncBodyTitleLiveAnchorToStructure(structure);

                int sectionCountAfter = 0;
                try
                {
                    if (doc.Sections != null)
                    {
                        sectionCountAfter = doc.Sections.Count;
                    }
                }
                catch
                {
                }

                AutoFormatDiagnostics.CoverSectionBreakInfo(
                    "前辅文分节·结束 | 文档节数=" + sectionCountAfter
                    + " | 封面末=" + coverSectionInserted + " | 目录末=" + tocEndSectionInserted
                    + " | 已有分节新节首删空=" + newSectionCleanup);
                AutoFormatDiagnostics.LogFrontMatterApplySummary(
                    coverSectionInserted,
                    tocEndSectionInserted,
                    coverTocEmptyCleaned,
                    bodyEmptyCleaned,
                    sectionCountAfter,
                    anchors.HasCoverDraftingDate,
                    anchors.CoverDraftingDateRangeStart,
                    anchors.CoverDraftingDateRangeEnd,
                    anchors.CoverDraftingDateSectionIndex,
                    anchors.TocHeaderParagraph != null,
                    anchors.TocHeaderRangeStart,
                    anchors.TocHeaderSectionIndex,
                    anchors.TocLastEntryParagraph != null,
                    anchors.TocLastEntryRangeEnd,
                    anchors.TocLastEntrySectionIndex,
                    anchors.HasBodyTitle,
                    anchors.BodyTitleRangeStart,
                    anchors.BodyTitleSectionIndex);

                // Cleanup counts do not affect the return value. Only insertions do.
                return coverSectionInserted || tocEndSectionInserted;
            }
            catch (Exception ex)
            {
                AutoFormatDiagnostics.CoverSectionBreakInfo("前辅文分节·异常 | " + ex.Message);
                LogHelper.Warning("[AutoFormat.TOC] 手工目录前辅文分节失败:" + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Handles only the cover-to-manual-TOC boundary. It returns false with DetectCover off or
        /// when Word has any TOC field, and it builds its own anchor set rather than using the run
        /// cache.
        /// </summary>
        public static bool EnsureCoverDraftingDateSectionBreakBeforeManualToc(
            Word.Document doc,
            DocumentStructure structure,
            FormatOptions options)
        {
            if (doc == null || structure == null)
            {
                return false;
            }

            if (options == null)
            {
                options = new FormatOptions();
            }

            if (!options.DetectCover)
            {
                return false;
            }

            try
            {
                if (doc.TablesOfContents != null && doc.TablesOfContents.Count > 0)
                {
                    return false;
                }

                FrontMatterAnchorSet anchors = FrontMatterAnchorSet.Create(structure, options);
                if (!anchors.TryRefresh(doc, structure, "封面末分节"))
                {
                    return false;
                }

                if (!anchors.HasCoverDraftingDate || anchors.TocHeaderParagraph == null)
                {
                    return false;
                }

                // After a fresh insertion, TOC and body anchors are refreshed before the
                // cover-date-to-TOC gap is emptied, and true is returned.
                if (anchors.TryEnsureCoverToTocSectionBreak(doc, structure, out bool insertedNow) && insertedNow)
                {
                    anchors.TryRefreshTocAndBodyOnly(doc, structure, "封面末分节后");
                    anchors.CleanupEmptyBetweenCoverDateAndTocHeader("封面编制日期→目录(活Range区间)");
                    return true;
                }

                // When cover and TOC already sit in different sections, only empty paragraphs at
                // the start of the new section are removed. True is returned only if at least one
                // was deleted.
                if (anchors.IsCoverAndTocAlreadyInDifferentSections() && anchors.CoverDraftingDateParagraph != null)
                {
                    int removed = CleanupLeadingEmptyParagraphsAfterSectionBreak(
                        doc,
                        anchors.CoverDraftingDateParagraph,
                        "已有封面末分节·新节首删空");
                    if (removed > 0)
                    {
                        anchors.TryRefreshTocAndBodyOnly(doc, structure, "已有封面末分节·新节首删空后");
                        anchors.CleanupEmptyBetweenCoverDateAndTocHeader("封面编制日期→目录(活Range区间)");
                    }

                    return removed > 0;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("[AutoFormat.TOC] 封面末分节(封面→手工目录)失败:" + ex.Message, ex);
            }

            return false;
        }

        public static bool TryCleanupFrontMatterEmptyLinesAfterTocProcessing(
            Word.Document doc,
            DocumentStructure structure,
            FormatOptions options)
        {
            return false;
        }

        /// <summary>
        /// The checks run in a fixed order, and the first failure sets skipReason: cover, TOC, body
        /// title, at least two sections, body title at a section start, TOC title found, and then,
        /// only when a cover drafting date index exists, the TOC title at a section start.
        /// </summary>
        private static bool TryValidateFrontMatterSectionBreaksForEmptyLineCleanup(
            Word.Document doc,
            DocumentStructure structure,
            FormatOptions options,
            out Word.Paragraph bodyTitleTop,
            out int bodyListIndex,
            out Word.Paragraph tocTitleParagraph,
            out string skipReason)
        {
            bodyTitleTop = null;
            bodyListIndex = -1;
            tocTitleParagraph = null;
            skipReason = null;

            if (!TryResolveCoverRegion(structure, options, out int coverStart, out int coverEnd))
            {
                skipReason = "无封面";
                return false;
            }

            if (!DocumentHasTocForSectionBreaks(doc, structure))
            {
                skipReason = "无目录";
                return false;
            }

            if (!TryResolveBodyTitleTopForCleanup(doc, structure, options, out bodyTitleTop, out bodyListIndex)
                || bodyTitleTop == null)
            {
                skipReason = "未定位正文标题";
                return false;
            }

            if (SafeGetDocumentSectionCount(doc) < 2)
            {
                skipReason = "节数<2(目录与正文未分节)";
                return false;
            }

            if (!IsRangeAtNewSectionStart(bodyTitleTop, doc))
            {
                skipReason = "正文标题未在新节起始(目录末应有分节)";
                return false;
            }

            tocTitleParagraph = TryFindTocTitleParagraphBeforeBodyTitle(doc, bodyTitleTop);
            if (tocTitleParagraph == null)
            {
                skipReason = "未定位目录标题段";
                return false;
            }

            int coverLastDateIdx = Miravik.Word.Typesetting.AutoFormat.Detection.CoverDetector
                .ResolveLastCoverDraftingDateIndex(structure, coverStart, coverEnd);
            if (coverLastDateIdx >= 0 && !IsRangeAtNewSectionStart(tocTitleParagraph, doc))
            {
                skipReason = "目录标题未在新节起始(封面编制日期后应有分节)";
                return false;
            }

            return true;
        }

        /// <summary>
        /// 正文标题上方、封面末/目录末之后的空白行删空
        /// 不做「前辅文后有分节才跳过」的短路(避免误判后整次不删)
        /// </summary>
        public static int CleanupFrontMatterEmptyLinesAroundBodyTitle(
            Word.Document doc,
            DocumentStructure structure,
            FormatOptions options,
            string stepLabel)
        {
            // The summary above states the no-short-circuit rule. In addition, the run-cache flag
            // lets this body-title cleanup run only once per run, and the flag is set after the
            // first call even if it removed nothing.
            if (doc == null || structure == null)
            {
                return 0;
            }

            if (options == null)
            {
                options = new FormatOptions();
            }

            FrontMatterPipelineCache runCache = FrontMatterRunScope.Cache;
            if (runCache != null && runCache.BodyTitleEmptyCleanupDone)
            {
                LogHelper.Info(
                    "[Perf][AutoFormat] 跳过重复正文标题删空 | Step=" + (stepLabel ?? "-")
                    + " | 原因=本次运行已在目录步骤处理");
                return 0;
            }

            if (!TryResolveBodyTitleTopForCleanup(
                    doc,
                    structure,
                    options,
                    out Word.Paragraph bodyTitleTop,
                    out int bodyListIndex))
            {
                AutoFormatDiagnostics.BodyTitleDetail(
                    "CleanupFrontMatter 中止 | 未解析到正文标题首行 | Step=" + (stepLabel ?? "-"));
                LogHelper.Info(
                    "[AutoFormat] 正文标题上方删空·中止 | 未解析到正文标题 | Step=" + (stepLabel ?? "-"));
                return 0;
            }

            // The cover end is resolved only when a cover region exists. The TOC end is resolved
            // only when the document has a TOC, so either can be null when passed on.
            bool hasCover = TryResolveCoverRegion(structure, options, out int coverStart, out int coverEnd);
            Word.Paragraph resolvedCoverEndParagraph = hasCover
                ? TryResolveCoverEndParagraph(doc, structure, options, coverStart, coverEnd)
                : null;

            Word.Paragraph tocEndParagraph = null;
            if (DocumentHasTocForSectionBreaks(doc, structure))
            {
                tocEndParagraph = TryResolveTocEndParagraphBeforeBody(
                    doc,
                    structure,
                    bodyTitleTop,
                    bodyListIndex);
            }

            // 不短路；分节未插入时节数仅诊断，区间删空与 MinStart 结构边界仍执行
            int result = CleanupBodyTitleEmptyParagraphsAbove(
                doc,
                bodyTitleTop,
                resolvedCoverEndParagraph,
                tocEndParagraph,
                stepLabel);
            runCache?.MarkBodyTitleEmptyCleanupDone();
            return result;
        }

        private static int ApplyFrontMatterEmptyLineCleanupAfterSectionBreaks(
            Word.Document doc,
            DocumentStructure structure,
            FormatOptions options,
            string stepLabel)
        {
            // Post-break cleanup in two layers. First the live-anchor cleanup runs at existing
            // breaks and above the body title, then the COM-based body-title cleanup runs unless
            // the run already did it. An exception is logged, and the count gathered so far is
            // still returned.
            if (doc == null || structure == null)
            {
                return 0;
            }

            if (options == null)
            {
                options = new FormatOptions();
            }

            int total = 0;
            string label = stepLabel ?? "前辅文删空";

            try
            {
                FrontMatterPipelineCache runCache = FrontMatterRunScope.Cache;
                FrontMatterAnchorSet anchors = runCache != null
                    ? runCache.GetOrCreateAnchors(structure, options)
                    : FrontMatterAnchorSet.Create(structure, options);
                // The lighter TOC-and-body refresh is tried first. The full refresh runs only if
                // that fails, and with neither refreshed the anchor cleanups are skipped.
                bool refreshed = anchors.TryRefreshTocAndBodyOnly(doc, structure, label);
                if (!refreshed)
                {
                    refreshed = anchors.TryRefresh(doc, structure, label);
                }

                if (refreshed)
                {
                    // Both skip flags are true here, so the cover and TOC boundaries are treated
                    // as just inserted when cleaning existing breaks.
                    total += CleanupLeadingEmptyAtExistingFrontMatterSectionBreaks(
                        doc,
                        anchors,
                        structure,
                        options,
                        skipCoverBecauseJustInserted: true,
                        skipTocBecauseJustInserted: true);
                    if (anchors.HasManualToc && anchors.HasBodyTitle)
                    {
                        int tocEndExclusive = anchors.TocLastEntryRangeEnd > 0
                            ? anchors.TocLastEntryRangeEnd
                            : anchors.TocHeaderRangeEnd;
                        if (tocEndExclusive > 0)
                        {
                            total += anchors.CleanupEmptyParagraphsAboveAnchor(
                                tocEndExclusive,
                                label + "(活锚点)");
                        }
                    }
                }

                if (runCache == null || !runCache.BodyTitleEmptyCleanupDone)
                {
                    total += CleanupFrontMatterEmptyLinesAroundBodyTitle(doc, structure, options, label + "(COM)");
                }
                else
                {
                    LogHelper.Info(
                        "[Perf][AutoFormat] 跳过重复正文标题删空 | Step=" + label + "(COM)"
                        + " | 原因=本次运行已删空");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("[AutoFormat][前辅文] 删空失败:" + ex.Message, ex);
            }

            LogHelper.Info("[AutoFormat][前辅文] 正文标题上方删空·结束 | Step=" + label + " | 已删空段=" + total);

            return total;
        }

        /// <summary>
        /// Two phases are summed. The first empties paragraphs between minStart and the body title.
        /// The second empties paragraphs directly above the title, in a mode chosen by section
        /// state. Returns 0 at once for a null title.
        /// </summary>
        private static int CleanupBodyTitleEmptyParagraphsAbove(
            Word.Document doc,
            Word.Paragraph bodyTitleTop,
            Word.Paragraph coverEndParagraph,
            Word.Paragraph tocEndParagraph,
            string stepLabel)
        {
            if (bodyTitleTop == null)
            {
                return 0;
            }

            AutoFormatDiagnostics.LogBodyTitleCleanupStart(
                stepLabel,
                coverEndParagraph != null,
                tocEndParagraph != null,
                SafeGetDocumentSectionCount(doc));

            int coverEndExclusive = TryGetParagraphRangeEnd(coverEndParagraph);
            int tocEndExclusive = TryGetParagraphRangeEnd(tocEndParagraph);
            int autoTocEndExclusive = GetAutoTableOfContentsEndExclusive(doc);
            // Passing the body title as anchor lets the min-start calculation ignore a cover end
            // that lies past the title.
            int minStart = TryGetExclusiveMinRangeStartAfterFrontMatter(
                doc,
                coverEndParagraph,
                tocEndParagraph,
                bodyTitleTop);
            AutoFormatDiagnostics.LogBodyTitleCleanupRange(
                stepLabel,
                minStart,
                coverEndExclusive,
                tocEndExclusive,
                autoTocEndExclusive);

            int removed = 0;
            // A minStart of 0 means no front-matter end was found, so the interval phase is
            // skipped and only the above-title phase runs.
            if (minStart > 0)
            {
                removed = RemoveEmptyParagraphsBetweenRangeAndAnchor(
                    bodyTitleTop,
                    minStart,
                    stepLabel + "(前辅文后区间)");
            }
            else if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.LogBodyTitleEmptyCleanupResult(
                    stepLabel + "(前辅文后区间)",
                    0,
                    0,
                    "MinStart<=0,跳过区间删空");
            }

            string aboveMode;
            int abovePageRemoved;
            // The manual TOC-end check runs only when a TOC end paragraph exists. It lets the
            // section-based mode apply even when the title is not literally at a new section
            // start.
            bool manualTocEndBreakDone = tocEndParagraph != null
                && IsManualTocEndSectionBreakAlreadySatisfied(doc, bodyTitleTop, tocEndParagraph);

            // With a non-empty title that is at a section start or after a satisfied manual TOC
            // break, a section-start mode applies: new-section-start when IsRangeAtNewSectionStart
            // holds, TOC-end-already-split otherwise. Any other case, including an empty title,
            // uses the same-page removal.
            if (doc != null && !string.IsNullOrEmpty(SafeTrimParagraphText(bodyTitleTop))
                && (IsRangeAtNewSectionStart(bodyTitleTop, doc) || manualTocEndBreakDone))
            {
                if (IsRangeAtNewSectionStart(bodyTitleTop, doc))
                {
                    abovePageRemoved = RemoveEmptyParagraphsAboveWhenAtSectionStart(
                        doc,
                        bodyTitleTop,
                        minStart,
                        stepLabel + "(新节起始)");
                    aboveMode = "新节起始";
                }
                else
                {
                    abovePageRemoved = RemoveEmptyParagraphsAboveBodyTitleAfterManualTocBreaks(
                        doc,
                        bodyTitleTop,
                        tocEndParagraph,
                        minStart,
                        stepLabel + "(目录末已分节)");
                    aboveMode = "目录末已分节";
                }
            }
            else
            {
                abovePageRemoved = RemoveEmptyParagraphsAboveOnSamePage(
                    doc,
                    bodyTitleTop,
                    stepLabel + "(同页)");
                aboveMode = "同页";
            }

            // The log reports the split between interval and above-title removals together with
            // minStart and the mode, so a zero result can be traced in the verbose output.
            int totalRemoved = removed + abovePageRemoved;
            if (totalRemoved > 0)
            {
                LogHelper.Info(
                    "[AutoFormat] " + (stepLabel ?? "正文标题上删空") + " 已删空段 " + totalRemoved + " 个 | 区间="
                    + removed + " | 标题上(" + aboveMode + ")=" + abovePageRemoved + " | MinStart=" + minStart);
            }
            else
            {
                LogHelper.Info(
                    "[AutoFormat] " + (stepLabel ?? "正文标题上删空")
                    + " 未删空段 | MinStart=" + minStart + " | 模式=" + aboveMode
                    + " | 详情见Verbose「正文标题上删空·受阻」");
            }

            if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.LogBodyTitleEmptyCleanupResult(
                    stepLabel + "(前辅文后区间)",
                    removed,
                    minStart,
                    null);
                AutoFormatDiagnostics.LogBodyTitleEmptyCleanupResult(
                    stepLabel + "(" + aboveMode + ")",
                    abovePageRemoved,
                    minStart,
                    "AnchorPage=" + ReadParagraphPageNumber(bodyTitleTop));
            }

            return totalRemoved;
        }

        /// <summary>
        /// Returns the largest of the manual TOC end, the auto TOC end and the cover end, or 0 when
        /// none is positive. For example, a TOC end of 800, no auto TOC and a cover end of 300 give
        /// 800. A COM failure on one paragraph drops only that term.
        /// </summary>
        private static int TryGetExclusiveMinRangeStartAfterFrontMatter(
            Word.Document doc,
            Word.Paragraph coverEndParagraph,
            Word.Paragraph tocEndParagraph,
            Word.Paragraph bodyTitleAnchor = null)
        {
            int minStart = 0;

            if (tocEndParagraph != null)
            {
                try
                {
                    int tocEnd = tocEndParagraph.Range.End;
                    if (tocEnd > minStart)
                    {
                        minStart = tocEnd;
                    }
                }
                catch
                {
                }
            }

            int autoTocEndExclusive = GetAutoTableOfContentsEndExclusive(doc);
            if (autoTocEndExclusive > minStart)
            {
                minStart = autoTocEndExclusive;
            }

            // The cover-end guard applies only when anchorStart is positive.
            int anchorStart = TryGetParagraphRangeStart(bodyTitleAnchor);

            if (coverEndParagraph != null)
            {
                try
                {
                    int coverEnd = coverEndParagraph.Range.End;
                    // A cover end past the body title's start is logged and ignored. For example,
                    // coverEnd 5000 with anchorStart 4000 leaves minStart from the TOC terms.
                    // Otherwise the cover end can raise minStart.
                    if (anchorStart > 0 && coverEnd > anchorStart)
                    {
                        if (AutoFormatDiagnostics.IsVerbose)
                        {
                            AutoFormatDiagnostics.BodyTitleDetail(
                                "MinStart·忽略封面末 | coverEnd=" + coverEnd + " | anchorStart=" + anchorStart);
                        }
                    }
                    else if (coverEnd > minStart)
                    {
                        minStart = coverEnd;
                    }
                }
                catch
                {
                }
            }

            return minStart;
        }
    }
}
