/*
 * Keeps the anchors that split the front matter from the body: the cover drafting-date paragraph,
 * the first and last paragraphs of a manual table of contents, and the body title. Create takes
 * text and list-index snapshots from the analysed structure. TryRefresh, or the lighter
 * TryRefreshTocAndBodyOnly, then resolves live Word paragraphs and records each one's range start,
 * range end and section index. The check, ensure and cleanup methods read only those recorded
 * values, so a refresh must run before them. FrontMatterPipelineCache holds one anchor set plus
 * cached regions and completion flags for a run. FrontMatterRunScope exposes that cache per thread
 * through Bind and Unbind.
 */
using System;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 前辅文 / 正文分界锚点集：封面编制日期、目录首尾、正文标题独立锚定，
    /// 并跟踪 LiveParagraph + Range Start/End + SectionIndex，供全链路分节符校验使用。
    /// </summary>
    public sealed class FrontMatterAnchorSet
    {
        /// <summary>
        /// Set by Create, which swaps a null argument for a default FormatOptions, so this is null
        /// only when the instance was not built through Create.
        /// </summary>
        private FormatOptions _options;
        /// <summary>
        /// Range snapshots of the four anchors. The clear methods and FromParagraph(null) reset
        /// them to default, so a start, end or section index of zero means no recorded position.
        /// </summary>
        private ParagraphLiveRange _coverDraftingDateRange;
        private ParagraphLiveRange _tocHeaderRange;
        private ParagraphLiveRange _tocLastEntryRange;
        private ParagraphLiveRange _bodyTitleRange;

        /// <summary>封面编制日期锚定文字（分析期快照）。</summary>
        public string CoverDraftingDateExpectedText { get; private set; }

        /// <summary>正文标题锚定文字（分析期快照）。</summary>
        public string BodyTitleExpectedText { get; private set; }

        /// <summary>编制日期段落（封面末分界锚）。</summary>
        public Word.Paragraph CoverDraftingDateParagraph { get; private set; }

        /// <summary>编制日期段 Range（文档坐标）。</summary>
        public int CoverDraftingDateRangeStart => _coverDraftingDateRange.RangeStart;

        public int CoverDraftingDateRangeEnd => _coverDraftingDateRange.RangeEnd;

        /// <summary>
        /// Word section indexes start at 1, so 0 here means the snapshot failed or was cleared; the
        /// different-sections checks treat 0 as unknown.
        /// </summary>
        public int CoverDraftingDateSectionIndex => _coverDraftingDateRange.SectionIndex;

        /// <summary>手工目录标题段落（目录收尾分界前首段）。</summary>
        public Word.Paragraph TocHeaderParagraph { get; private set; }

        public int TocHeaderRangeStart => _tocHeaderRange.RangeStart;

        public int TocHeaderRangeEnd => _tocHeaderRange.RangeEnd;

        public int TocHeaderSectionIndex => _tocHeaderRange.SectionIndex;

        /// <summary>手工目录末条（目录收尾分界锚）。</summary>
        public Word.Paragraph TocLastEntryParagraph { get; private set; }

        public int TocLastEntryRangeStart => _tocLastEntryRange.RangeStart;

        public int TocLastEntryRangeEnd => _tocLastEntryRange.RangeEnd;

        public int TocLastEntrySectionIndex => _tocLastEntryRange.SectionIndex;

        /// <summary>正文标题段落（目录/正文分界锚）。</summary>
        public Word.Paragraph BodyTitleParagraph { get; private set; }

        public int BodyTitleRangeStart => _bodyTitleRange.RangeStart;

        public int BodyTitleRangeEnd => _bodyTitleRange.RangeEnd;

        public int BodyTitleSectionIndex => _bodyTitleRange.SectionIndex;

        /// <summary>封面编制日期段在 Structure 中的列表索引。</summary>
        public int CoverDraftingDateListIndex { get; private set; } = -1;

        /// <summary>
        /// Tests the live paragraph rather than the list index, so it stays false after Create
        /// until a refresh resolves the paragraph.
        /// </summary>
        public bool HasCoverDraftingDate => CoverDraftingDateParagraph != null;

        /// <summary>
        /// Both ends are assigned together by the refresh methods, so a manual TOC counts only when
        /// the search returns a head and a tail.
        /// </summary>
        public bool HasManualToc => TocHeaderParagraph != null && TocLastEntryParagraph != null;

        public bool HasBodyTitle => BodyTitleParagraph != null;

        /// <summary>
        /// Touches only the analysed structure and leaves every live paragraph null. The body-title
        /// text is always taken from a non-null structure, while the cover index is taken only when
        /// DetectCover is on and a cover region resolves.
        /// </summary>
        public static FrontMatterAnchorSet Create(DocumentStructure structure, FormatOptions options)
        {
            var set = new FrontMatterAnchorSet();
            set._options = options ?? new FormatOptions();
            // A null structure gives an empty set: no expected texts, list index -1, and every
            // Has* property false.
            if (structure == null)
            {
                return set;
            }

            // 正文标题锚定。
            set.BodyTitleExpectedText = DocumentSectionBreakHelper.GetStructureBodyTitleAnchorText(structure);

            // The body-title text is stored before this check, so it is kept even when cover
            // detection is off.
            if (!set._options.DetectCover)
            {
                return set;
            }

            if (!DocumentSectionBreakHelper.TryResolveCoverRegionForAnchors(structure, set._options, out var coverStart, out var coverEnd))
            {
                return set;
            }

            // First searches inside the resolved cover region. A negative result falls back to a
            // lookup over the whole structure.
            var draftLi = CoverDetector.ResolveLastCoverDraftingDateIndex(structure, coverStart, coverEnd);
            if (draftLi < 0)
            {
                draftLi = CoverDetector.GetLastCoverDraftingDateListIndex(structure);
            }

            set.CoverDraftingDateListIndex = draftLi;
            // The range check covers a -1 or out-of-range index from either lookup. A blank
            // paragraph leaves the expected text null, and TryValidateCoverDraftingDateAnchor then
            // accepts any live paragraph.
            if (draftLi >= 0 && draftLi < structure.Paragraphs.Count)
            {
                var p = structure.Paragraphs[draftLi];
                if (p != null && !string.IsNullOrWhiteSpace(p.Text))
                {
                    set.CoverDraftingDateExpectedText = p.Text.Trim();
                }
            }

            return set;
        }

        /// <summary>
        /// 从 Word 文档刷新各锚点 LiveParagraph（编排层在每个分节步骤前调用）。
        /// 返回 false 表示没有任何锚点可解析。
        /// </summary>
        /// <param name="refreshStepLabel">
        /// 调试日志用步骤名（如「AutoFormat:ensure-cover-toc-break」「AutoFormat:prologue-cleanup-empty」），
        /// 便于对照 RefreshLive 前后是否丢封面锚。
        /// </param>
        public bool TryRefresh(Word.Document doc, DocumentStructure structure, string refreshStepLabel)
        {
            // Everything is cleared first, so an anchor that no longer resolves reads as absent
            // instead of keeping a stale paragraph or range.
            ClearLiveState();

            if (doc == null)
            {
                return false;
            }

            // Stays null when the structure is missing or the index is out of range; the resolver
            // then gets only the document, structure and index.
            ParagraphAnalysis dateAnalysis = null;
            if (structure != null && CoverDraftingDateListIndex >= 0 && CoverDraftingDateListIndex < structure.Paragraphs.Count)
            {
                dateAnalysis = structure.Paragraphs[CoverDraftingDateListIndex];
            }

            if (_options != null && _options.DetectCover && CoverDraftingDateListIndex >= 0)
            {
                CoverDraftingDateParagraph = DocumentSectionBreakHelper.ResolveCoverDraftingDateLiveParagraph(
                    doc, structure, dateAnalysis, CoverDraftingDateListIndex);
                AssignParagraphSnapshot(CoverDraftingDateParagraph, ref _coverDraftingDateRange);
            }

            // The cover paragraph, which may be null, is the starting point for the manual TOC
            // search.
            var searchAnchor = CoverDraftingDateParagraph;
            if (ManualTableOfContentsDetector.TryLocateManualTocPartsInDocument(doc, searchAnchor, out var tocHead, out var tocTail))
            {
                TocHeaderParagraph = tocHead;
                TocLastEntryParagraph = tocTail;
                AssignParagraphSnapshot(TocHeaderParagraph, ref _tocHeaderRange);
                AssignParagraphSnapshot(TocLastEntryParagraph, ref _tocLastEntryRange);
            }

            // The body title is first looked for after the TOC's last entry.
            if (TocLastEntryParagraph != null)
            {
                BodyTitleParagraph = DocumentSectionBreakHelper.TryResolveBodyTitleParagraphAfterManualTocEnd(
                    doc, structure, TocLastEntryParagraph);
            }

            // A second search with no TOC anchor runs only when the body title is still missing
            // and Create recorded body-title text. Example: no manual TOC found and expected text
            // present, so only this search runs.
            if (BodyTitleParagraph == null && !string.IsNullOrEmpty(BodyTitleExpectedText))
            {
                BodyTitleParagraph = DocumentSectionBreakHelper.TryResolveBodyTitleParagraphAfterManualTocEnd(
                    doc, structure, null);
            }

            if (BodyTitleParagraph != null)
            {
                AssignParagraphSnapshot(BodyTitleParagraph, ref _bodyTitleRange);
            }

            if (structure != null)
            {
                // Copies the live anchor state back into the matching analysis entries, so later
                // steps that read the structure see current positions.
                WriteBackToStructure(structure);
            }

            if (AutoFormatDiagnostics.IsVerbose)
            {
                LogRefreshSnapshot(refreshStepLabel);
            }

            // True when at least one of the three anchors resolved. False means nothing could be
            // found, not that a lookup threw.
            return HasManualToc || HasBodyTitle || HasCoverDraftingDate;
        }

        /// <summary>
        /// 仅重解析目录标题/末条与正文标题锚（封面锚点不变）。
        /// 目录收尾链路在封面末/目录前清理后调用，避免无谓的全文编制日期扫描。
        /// </summary>
        public bool TryRefreshTocAndBodyOnly(Word.Document doc, DocumentStructure structure, string refreshStepLabel)
        {
            if (doc == null)
            {
                return false;
            }

            // 封面编制日期 LiveAnchor 须已由主 Refresh 写入并校验通过
            if (!TryValidateCoverDraftingDateAnchor())
            {
                return TryRefresh(doc, structure, refreshStepLabel + "(封面锚失效·全刷新)");
            }

            // The kept cover paragraph is snapshotted again, so its start, end and section reflect
            // the document now rather than at the last refresh.
            AssignParagraphSnapshot(CoverDraftingDateParagraph, ref _coverDraftingDateRange);
            // Only the TOC and body-title state is reset here; the validated cover paragraph stays
            // in place.
            ClearTocAndBodyLiveState();

            var searchAnchor = CoverDraftingDateParagraph;
            if (ManualTableOfContentsDetector.TryLocateManualTocPartsInDocument(doc, searchAnchor, out var tocHead, out var tocTail))
            {
                TocHeaderParagraph = tocHead;
                TocLastEntryParagraph = tocTail;
                AssignParagraphSnapshot(TocHeaderParagraph, ref _tocHeaderRange);
                AssignParagraphSnapshot(TocLastEntryParagraph, ref _tocLastEntryRange);
            }

            if (TocLastEntryParagraph != null)
            {
                BodyTitleParagraph = DocumentSectionBreakHelper.TryResolveBodyTitleParagraphAfterManualTocEnd(
                    doc, structure, TocLastEntryParagraph);
            }

            if (BodyTitleParagraph == null && !string.IsNullOrEmpty(BodyTitleExpectedText))
            {
                BodyTitleParagraph = DocumentSectionBreakHelper.TryResolveBodyTitleParagraphAfterManualTocEnd(
                    doc, structure, null);
            }

            if (BodyTitleParagraph != null)
            {
                AssignParagraphSnapshot(BodyTitleParagraph, ref _bodyTitleRange);
            }

            if (structure != null)
            {
                WriteBackToStructure(structure);
            }

            if (AutoFormatDiagnostics.IsVerbose)
            {
                LogRefreshSnapshot((refreshStepLabel ?? string.Empty) + "·目录/正文");
            }

            return HasManualToc || HasBodyTitle || HasCoverDraftingDate;
        }

        /// <summary>
        /// 目录段起点 ≥ 编制日期段止点（封面边界已生效）。
        /// </summary>
        public bool IsTocHeaderRangeAfterCoverDate()
        {
            // A missing anchor returns true, so the absence of a cover or TOC is not reported as
            // an ordering problem. Example: date [120,150) and TOC header [150,158) give 150 >=
            // 150, which is true.
            if (!HasCoverDraftingDate || TocHeaderParagraph == null)
            {
                return true;
            }

            return TocHeaderRangeStart >= CoverDraftingDateRangeEnd;
        }

        /// <summary>
        /// 正文标题起点 ≥ 手工目录末条止点（目录收尾边界已生效）。
        /// </summary>
        public bool IsBodyTitleRangeAfterTocLastEntry()
        {
            // Unlike the cover/TOC check, missing anchors return false here, which makes
            // TryEnsureTocToBodySectionBreak skip.
            if (!HasManualToc || !HasBodyTitle)
            {
                return false;
            }

            return BodyTitleRangeStart >= TocLastEntryRangeEnd;
        }

        public bool IsCoverAndTocAlreadyInDifferentSections()
        {
            if (!HasCoverDraftingDate || TocHeaderParagraph == null)
            {
                return false;
            }

            // Both indexes must be known (greater than 0) and differ. Example: sections 1 and 2
            // give true; 0 and 2 give false, so the caller goes on to ensure a break.
            if (CoverDraftingDateSectionIndex > 0 &&
                TocHeaderSectionIndex > 0 &&
                CoverDraftingDateSectionIndex != TocHeaderSectionIndex)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The decision is made by the helper from the live paragraphs, not from the recorded
        /// section indexes.
        /// </summary>
        public bool IsTocEndAndBodyAlreadyInDifferentSections(Word.Document doc)
        {
            if (!HasManualToc || !HasBodyTitle)
            {
                return false;
            }

            return DocumentSectionBreakHelper.IsManualTocEndSectionBreakAlreadySatisfied(
                doc, BodyTitleParagraph, TocLastEntryParagraph);
        }

        /// <summary>
        /// 在封面编制日期与目录标题之间确保单一分节符。
        /// </summary>
        public bool TryEnsureCoverToTocSectionBreak(Word.Document doc, DocumentStructure structure, out bool inserted)
        {
            // Every early exit leaves inserted false.
            inserted = false;
            if (doc == null || !HasCoverDraftingDate || TocHeaderParagraph == null)
            {
                return false;
            }

            // Example: date [120,150) with the TOC header starting at 140 fails this check; both
            // ranges are logged and no break is attempted.
            if (!IsTocHeaderRangeAfterCoverDate())
            {
                AutoFormatDiagnostics.CoverSectionBreakInfo("中止 | tocStart<dateEnd");
                AutoFormatDiagnostics.TocDetail(
                    "封面末分节·跳过 | 原因=目录标题Range未在编制日期段之后 | date=[" +
                    CoverDraftingDateRangeStart + "," + CoverDraftingDateRangeEnd + ") | toc=[" +
                    TocHeaderRangeStart + "," + TocHeaderRangeEnd + ")");
                return false;
            }

            // May be null when the list index is out of range. The body side of this boundary
            // always passes null analysis.
            var dateAnalysis = ResolveCoverDraftingDateAnalysis(structure);
            if (!DocumentSectionBreakHelper.EnsureSingleSectionBreakAtBoundary(
                    doc, CoverDraftingDateParagraph, TocHeaderParagraph, dateAnalysis, null, "封面编制日期→目录", out inserted))
            {
                AutoFormatDiagnostics.CoverSectionBreakInfo("失败 | 封面→目录分界分节未成功");
                AutoFormatDiagnostics.LogTocSectionBreakInsertResult(
                    false, DocumentSectionBreakHelper.SafeTrimParagraphTextPublic(CoverDraftingDateParagraph));
                return false;
            }

            // A true result with inserted false means the helper succeeded without adding a break.
            if (inserted)
            {
                AutoFormatDiagnostics.CoverSectionBreakInfo("成功 | 已在封面末补全分节符");
                AutoFormatDiagnostics.LogTocSectionBreakInsertResult(
                    true, DocumentSectionBreakHelper.SafeTrimParagraphTextPublic(CoverDraftingDateParagraph));
            }

            return true;
        }

        /// <summary>
        /// 无目录时在封面编制日期与正文标题之间确保单一分节符。
        /// </summary>
        public bool TryEnsureCoverToBodySectionBreak(Word.Document doc, DocumentStructure structure, out bool inserted)
        {
            inserted = false;
            if (doc == null || !HasCoverDraftingDate || !HasBodyTitle)
            {
                return false;
            }

            // Here, already-separate sections give false with inserted false, whereas the
            // cover-to-TOC path returns true whenever the helper succeeds.
            if (IsCoverAndBodyAlreadyInDifferentSections())
            {
                AutoFormatDiagnostics.TocDetail("封面末分节·跳过 | 原因=编制日期与正文标题已在不同节");
                return false;
            }

            var dateAnalysis = ResolveCoverDraftingDateAnalysis(structure);
            var bodyAnalysis = ResolveBodyTitleAnalysis(structure);
            if (!DocumentSectionBreakHelper.EnsureSingleSectionBreakAtBoundary(
                    doc, CoverDraftingDateParagraph, BodyTitleParagraph, dateAnalysis, bodyAnalysis, "封面编制日期→正文", out inserted))
            {
                AutoFormatDiagnostics.CoverSectionBreakInfo("失败 | 封面→正文分界分节未成功");
                return false;
            }

            if (inserted)
            {
                AutoFormatDiagnostics.CoverSectionBreakInfo("成功 | 已在封面末补全分节符(无目录)");
            }

            return true;
        }

        /// <summary>
        /// Same rule as the cover/TOC check, applied to the recorded cover and body-title section
        /// indexes.
        /// </summary>
        public bool IsCoverAndBodyAlreadyInDifferentSections()
        {
            if (!HasCoverDraftingDate || !HasBodyTitle)
            {
                return false;
            }

            if (CoverDraftingDateSectionIndex > 0 &&
                BodyTitleSectionIndex > 0 &&
                CoverDraftingDateSectionIndex != BodyTitleSectionIndex)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 在手工目录末条与正文标题之间确保单一分节符（存在自动目录时跳过）。
        /// </summary>
        public bool TryEnsureTocToBodySectionBreak(Word.Document doc, DocumentStructure structure, out bool inserted)
        {
            inserted = false;
            if (doc == null || !HasManualToc || !HasBodyTitle)
            {
                return false;
            }

            // Any Word-generated table of contents makes this return false without looking at the
            // manual TOC anchors.
            if (doc.TablesOfContents != null && doc.TablesOfContents.Count > 0)
            {
                return false;
            }

            // The log carries both positions. Example: last entry end 900 and body start 880 means
            // a skip.
            if (!IsBodyTitleRangeAfterTocLastEntry())
            {
                LogHelper.Info(
                    "[AutoFormat.TOC] 正文标题不在手工目录末条之后,跳过目录末分节 | 末条End=" + TocLastEntryRangeEnd +
                    " | 正文Start=" + BodyTitleRangeStart);
                return false;
            }

            var bodyAnalysis = ResolveBodyTitleAnalysis(structure);
            if (!DocumentSectionBreakHelper.EnsureSingleSectionBreakAtBoundary(
                    doc, TocLastEntryParagraph, BodyTitleParagraph, null, bodyAnalysis, "目录末→正文", out inserted))
            {
                LogHelper.Warning("[AutoFormat.TOC] 手工目录末分界分节未成功");
                AutoFormatDiagnostics.LogTocSectionBreakInsertResult(
                    false, DocumentSectionBreakHelper.SafeTrimParagraphTextPublic(TocLastEntryParagraph));
                return false;
            }

            if (inserted)
            {
                LogHelper.Info(
                    "[AutoFormat.TOC] 已在手工目录末补全分节符 | 末条=" +
                    AutoFormatDiagnostics.PreviewText(DocumentSectionBreakHelper.SafeTrimParagraphTextPublic(TocLastEntryParagraph), 40));
                AutoFormatDiagnostics.LogTocSectionBreakInsertResult(
                    true, DocumentSectionBreakHelper.SafeTrimParagraphTextPublic(TocLastEntryParagraph));
            }

            return true;
        }

        /// <summary>
        /// Returns the helper's count. It returns 0 without calling the helper when there is no
        /// body-title paragraph or the lower bound is not positive.
        /// </summary>
        public int CleanupEmptyParagraphsAboveAnchor(int exclusiveMinRangeStart, string stepLabel)
        {
            if (BodyTitleParagraph == null || exclusiveMinRangeStart <= 0)
            {
                return 0;
            }

            return DocumentSectionBreakHelper.CleanupEmptyParagraphsAboveAnchorFromMinStart(
                BodyTitleParagraph, exclusiveMinRangeStart, stepLabel);
        }

        /// <summary>
        /// 编制日期末 ▶ 目录标题段 Start 之间的段落级清理（目录收尾分界链路）。
        /// </summary>
        public int CleanupEmptyBetweenCoverDateAndTocHeader(string stepLabel)
        {
            if (!HasCoverDraftingDate || TocHeaderParagraph == null)
            {
                return 0;
            }

            // An end of zero means the cover snapshot is missing, so no lower bound exists for the
            // cleanup.
            if (CoverDraftingDateRangeEnd <= 0)
            {
                return 0;
            }

            return DocumentSectionBreakHelper.CleanupEmptyParagraphsAboveAnchorFromMinStart(
                TocHeaderParagraph, CoverDraftingDateRangeEnd, stepLabel);
        }

        /// <summary>
        /// 将正文标题锚定刷新到当前解析到的正文标题 LiveParagraph，并回写 Structure.BodyContentRangeStart。
        /// </summary>
        public void SyncBodyTitleLiveAnchorToStructure(DocumentStructure structure)
        {
            if (structure == null || BodyTitleParagraph == null)
            {
                return;
            }

            // Blank live text leaves the structure unchanged.
            var live = DocumentSectionBreakHelper.SafeTrimParagraphTextPublic(BodyTitleParagraph);
            if (string.IsNullOrWhiteSpace(live))
            {
                return;
            }

            structure.BodyTitleLiveAnchorText = live;
            // Reads the start directly from Word. If that COM call throws, the recorded snapshot
            // start is used instead.
            try
            {
                structure.BodyTitleLiveAnchorRangeStart = BodyTitleParagraph.Range.Start;
            }
            catch
            {
                structure.BodyTitleLiveAnchorRangeStart = BodyTitleRangeStart;
            }

            // Only a positive snapshot start is copied, so a failed or cleared snapshot (0) does
            // not overwrite a known body start.
            if (BodyTitleRangeStart > 0)
            {
                structure.BodyContentRangeStart = BodyTitleRangeStart;
            }
        }

        /// <summary>
        /// Returns null instead of throwing for a missing list or an out-of-range index.
        /// </summary>
        private ParagraphAnalysis ResolveCoverDraftingDateAnalysis(DocumentStructure structure)
        {
            if (structure?.Paragraphs == null ||
                CoverDraftingDateListIndex < 0 ||
                CoverDraftingDateListIndex >= structure.Paragraphs.Count)
            {
                return null;
            }

            return structure.Paragraphs[CoverDraftingDateListIndex];
        }

        /// <summary>
        /// Linear scan that returns the first non-empty entry whose trimmed text equals the
        /// expected text ordinally and whose role is Title; with duplicates, the earliest one wins.
        /// </summary>
        private ParagraphAnalysis ResolveBodyTitleAnalysis(DocumentStructure structure)
        {
            if (structure?.Paragraphs == null || string.IsNullOrWhiteSpace(BodyTitleExpectedText))
            {
                return null;
            }

            for (var i = 0; i < structure.Paragraphs.Count; i++)
            {
                var p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty)
                {
                    continue;
                }

                if (string.Equals(p.Text?.Trim(), BodyTitleExpectedText, StringComparison.Ordinal) &&
                    p.Role == ParagraphRole.Title)
                {
                    return p;
                }
            }

            return null;
        }

        /// <summary>
        /// The full reset also clears the cover anchor, which ClearTocAndBodyLiveState keeps.
        /// </summary>
        private void ClearLiveState()
        {
            CoverDraftingDateParagraph = null;
            ClearTocAndBodyLiveState();
            _coverDraftingDateRange = default;
        }

        private void ClearTocAndBodyLiveState()
        {
            TocHeaderParagraph = null;
            TocLastEntryParagraph = null;
            BodyTitleParagraph = null;
            _tocHeaderRange = default;
            _tocLastEntryRange = default;
            _bodyTitleRange = default;
        }

        /// <summary>
        /// 校验封面编制日期 LiveAnchor（TOC/正文刷新时快速失败，避免误触全刷新）。
        /// </summary>
        private bool TryValidateCoverDraftingDateAnchor()
        {
            // No live paragraph counts as invalid, which makes the caller run a full refresh.
            if (CoverDraftingDateParagraph == null)
            {
                return false;
            }

            // With no expected text there is nothing to compare, so any live paragraph is
            // accepted.
            if (string.IsNullOrEmpty(CoverDraftingDateExpectedText))
            {
                return true;
            }

            // Blank text or an exception while reading the paragraph counts as invalid, so a
            // broken COM reference also leads to a full refresh.
            try
            {
                var actual = DocumentSectionBreakHelper.SafeTrimParagraphTextPublic(CoverDraftingDateParagraph);
                if (string.IsNullOrWhiteSpace(actual))
                {
                    return false;
                }

                return string.Equals(
                    actual.Trim(),
                    CoverDraftingDateExpectedText.Trim(),
                    StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        private static void AssignParagraphSnapshot(Word.Paragraph paragraph, ref ParagraphLiveRange target)
        {
            target = ParagraphLiveRange.FromParagraph(paragraph);
        }

        /// <summary>
        /// Only two entries are synced: the cover-date entry at its list index, and the body title
        /// into the entry at TitleParagraphIndex, which is not necessarily the entry
        /// ResolveBodyTitleAnalysis would return.
        /// </summary>
        private void WriteBackToStructure(DocumentStructure structure)
        {
            if (structure?.Paragraphs == null)
            {
                return;
            }

            if (CoverDraftingDateListIndex >= 0 && CoverDraftingDateListIndex < structure.Paragraphs.Count &&
                CoverDraftingDateParagraph != null)
            {
                DocumentSectionBreakHelper.SyncParagraphAnalysisFromLiveParagraph(
                    structure.Paragraphs[CoverDraftingDateListIndex], CoverDraftingDateParagraph);
            }

            if (structure.TitleParagraphIndex >= 0 &&
                structure.TitleParagraphIndex < structure.Paragraphs.Count &&
                BodyTitleParagraph != null)
            {
                DocumentSectionBreakHelper.SyncParagraphAnalysisFromLiveParagraph(
                    structure.Paragraphs[structure.TitleParagraphIndex], BodyTitleParagraph);
            }
        }

        /// <summary>
        /// Writes one diagnostic line. Ranges are printed as half-open [start,end) together with
        /// the section and a short text preview, and missing anchors are shown as a placeholder.
        /// </summary>
        private void LogRefreshSnapshot(string stepLabel)
        {
            AutoFormatDiagnostics.TocDetail(
                "前辅文锚点·Refresh | Step=" + (stepLabel ?? "-") +
                " | 编制日期=" +
                (HasCoverDraftingDate
                    ? "[" + CoverDraftingDateRangeStart + "," + CoverDraftingDateRangeEnd + ") Sec=" + CoverDraftingDateSectionIndex +
                    " " + AutoFormatDiagnostics.PreviewText(CoverDraftingDateExpectedText, 16)
                    : "(无)") +
                " | 目录标题=" +
                (TocHeaderParagraph != null
                    ? "[" + TocHeaderRangeStart + "," + TocHeaderRangeEnd + ") Sec=" + TocHeaderSectionIndex
                    : "(无)") +
                " | 目录末条=" +
                (TocLastEntryParagraph != null
                    ? "[" + TocLastEntryRangeStart + "," + TocLastEntryRangeEnd + ") Sec=" + TocLastEntrySectionIndex +
                    " " + AutoFormatDiagnostics.PreviewText(
                        DocumentSectionBreakHelper.SafeTrimParagraphTextPublic(TocLastEntryParagraph), 20)
                    : "(无)") +
                " | 正文标题=" +
                (HasBodyTitle
                    ? "[" + BodyTitleRangeStart + "," + BodyTitleRangeEnd + ") Sec=" + BodyTitleSectionIndex +
                    " " + AutoFormatDiagnostics.PreviewText(BodyTitleExpectedText, 24)
                    : "(无)"));
        }

        /// <summary>
        /// 段落 Range 快照（文档坐标 + 段落所在 SectionIndex）。
        /// </summary>
        private struct ParagraphLiveRange
        {
            public int RangeStart;
            public int RangeEnd;
            public int SectionIndex;

            /// <summary>
            /// A null paragraph gives all zeros. An exception keeps whatever was read before it: if
            /// Sections throws after Start and End were read, the positions stay and SectionIndex
            /// stays 0.
            /// </summary>
            public static ParagraphLiveRange FromParagraph(Word.Paragraph paragraph)
            {
                var snap = new ParagraphLiveRange();
                if (paragraph == null)
                {
                    return snap;
                }

                try
                {
                    var rng = paragraph.Range;
                    snap.RangeStart = rng.Start;
                    snap.RangeEnd = rng.End;
                    // Word collections are 1-based, so this is the first section the paragraph's
                    // range touches.
                    snap.SectionIndex = rng.Sections[1].Index;
                }
                catch
                {
                }

                return snap;
            }
        }
    }

    /// <summary>
    /// 前辅文流水线缓存：同一次 Format 内在各调用方之间共享已解析的封面/目录/锚点范围，
    /// 避免对同一区段重复执行 COM 扫描。
    /// </summary>
    public sealed class FrontMatterPipelineCache
    {
        /// <summary>
        /// Created on the first GetOrCreateAnchors call and reused for the rest of the cache's
        /// life.
        /// </summary>
        private FrontMatterAnchorSet _anchors;
        /// <summary>
        /// Set only when a stored region has end &gt; start, so an empty or inverted region counts
        /// as not cached.
        /// </summary>
        private bool _hasCachedCoverRegion;
        private int _coverStart = -1;
        private int _coverEnd = -1;

        private bool _hasCachedBodyTitleTop;
        private Word.Paragraph _cachedBodyTitleParagraph;
        private int _cachedBodyListIndex = -1;
        /// <summary>
        /// Only positive values are ever written, so -1 means no body start has been recorded.
        /// </summary>
        private int _bodyContentRangeStart = -1;

        private int _autoTocRangeStart;
        private int _autoTocRangeEndExclusive;
        /// <summary>
        /// Set only when the stored end is positive.
        /// </summary>
        private bool _hasCachedAutoTocRange;

        /// <summary>是否已完成分节与正文标题空行收尾（后续阶段可跳过）。</summary>
        public bool SectionAndCleanupCompleted { get; private set; }

        public string CompletedStepLabel { get; private set; }

        /// <summary>正文标题上方空行收尾是否已执行（避免重复）。</summary>
        public bool BodyTitleEmptyCleanupDone { get; private set; }

        public int BodyContentRangeStart => _bodyContentRangeStart;

        /// <summary>
        /// Later calls return the same instance and ignore the structure and options passed to
        /// them.
        /// </summary>
        public FrontMatterAnchorSet GetOrCreateAnchors(DocumentStructure structure, FormatOptions options)
        {
            if (_anchors == null)
            {
                _anchors = FrontMatterAnchorSet.Create(structure, options);
            }

            return _anchors;
        }

        /// <summary>
        /// Example: StoreCoverRegion(3, 8) then gives true with (3, 8); StoreCoverRegion(5, 5)
        /// leaves the flag false, so this returns false with (-1, -1).
        /// </summary>
        public bool TryGetCachedCoverRegion(out int coverStart, out int coverEnd)
        {
            if (!_hasCachedCoverRegion)
            {
                coverStart = -1;
                coverEnd = -1;
                return false;
            }

            coverStart = _coverStart;
            coverEnd = _coverEnd;
            return coverEnd > coverStart;
        }

        public void StoreCoverRegion(int coverStart, int coverEnd)
        {
            _coverStart = coverStart;
            _coverEnd = coverEnd;
            _hasCachedCoverRegion = coverEnd > coverStart;
        }

        /// <summary>
        /// The cached paragraph is checked against the live document on every call. A failed check
        /// drops the cache, so later calls return false until StoreBodyTitleTop runs again.
        /// </summary>
        public bool TryGetCachedBodyTitleTop(Word.Document doc, DocumentStructure structure, FormatOptions options,
            out Word.Paragraph topParagraph, out int topListIndex)
        {
            topParagraph = null;
            topListIndex = -1;
            if (!_hasCachedBodyTitleTop || doc == null || structure == null)
            {
                return false;
            }

            topParagraph = _cachedBodyTitleParagraph;
            if (topParagraph == null ||
                !DocumentSectionBreakHelper.IsCachedBodyTitleTopStillValid(doc, structure, topParagraph))
            {
                _hasCachedBodyTitleTop = false;
                topParagraph = null;
                return false;
            }

            topListIndex = _cachedBodyListIndex;
            return true;
        }

        public void StoreBodyTitleTop(Word.Paragraph topParagraph, int topListIndex, int bodyContentRangeStart)
        {
            _cachedBodyTitleParagraph = topParagraph;
            _cachedBodyListIndex = topListIndex;
            // A null paragraph clears the cached-top flag, while a positive body start is still
            // recorded.
            _hasCachedBodyTitleTop = topParagraph != null;
            if (bodyContentRangeStart > 0)
            {
                _bodyContentRangeStart = bodyContentRangeStart;
            }
        }

        public void StoreBodyContentRangeStart(int bodyContentRangeStart)
        {
            if (bodyContentRangeStart > 0)
            {
                _bodyContentRangeStart = bodyContentRangeStart;
            }
        }

        /// <summary>
        /// The out value is the stored end even when the method returns false.
        /// </summary>
        public bool TryGetCachedAutoTocEndExclusive(out int endExclusive)
        {
            endExclusive = _autoTocRangeEndExclusive;
            return _hasCachedAutoTocRange && endExclusive > 0;
        }

        public void StoreAutoTocRange(int rangeStart, int endExclusive)
        {
            _autoTocRangeStart = rangeStart;
            _autoTocRangeEndExclusive = endExclusive;
            _hasCachedAutoTocRange = endExclusive > 0;
        }

        public void MarkBodyTitleEmptyCleanupDone()
        {
            BodyTitleEmptyCleanupDone = true;
        }

        public void MarkSectionAndCleanupCompleted(string stepLabel, int bodyContentRangeStart)
        {
            SectionAndCleanupCompleted = true;
            CompletedStepLabel = stepLabel;
            if (bodyContentRangeStart > 0)
            {
                _bodyContentRangeStart = bodyContentRangeStart;
            }
        }

        /// <summary>
        /// Skips only when TOC processing is enabled and MarkSectionAndCleanupCompleted has run; a
        /// null options value never skips.
        /// </summary>
        public bool ShouldSkipFooterFrontMatterCleanup(FormatOptions options)
        {
            return options != null && options.ProcessTableOfContents && SectionAndCleanupCompleted;
        }
    }

    /// <summary>
    /// 线程内前辅文缓存作用域。
    /// </summary>
    internal static class FrontMatterRunScope
    {
        /// <summary>
        /// Each thread has its own slot: a binding made on one thread is not seen on another, and a
        /// thread that never binds reads null.
        /// </summary>
        [ThreadStatic]
        private static FrontMatterPipelineCache _cache;

        public static FrontMatterPipelineCache Cache => _cache;

        public static void Bind(FormatSummary summary)
        {
            // A null summary, or one without front-matter data, leaves the slot null, the same as
            // Unbind.
            _cache = summary?.FrontMatter;
        }

        public static void Unbind()
        {
            _cache = null;
        }
    }
}
