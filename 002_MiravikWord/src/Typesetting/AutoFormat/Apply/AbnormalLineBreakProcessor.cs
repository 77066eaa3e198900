/*
 * Finds manual line breaks (U+000B) in a whole Word document or in one range, decides for each one
 * whether to keep it, turn it into a paragraph break or delete it so the two lines merge, and then
 * makes those edits. The work runs in three phases. The scan phase builds a SoftBreakSite for each
 * candidate, holding the text on both sides and some context flags. The decide phase gives each
 * site a BreakAction. The apply phase edits the document from the last position back to the first.
 * Screen updating is off during the run and is restored in finally. The counts of kept, converted
 * and merged breaks go to the log and to the returned result, which also updates the optional
 * FormatSummary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Miravik.Common;
using Miravik.Word.Common;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 异常换行符检测与处置：统一复用段内软换行定位与段落切分。
    /// </summary>
    public static class AbnormalLineBreakProcessor
    {
        /// <summary>
        /// Vertical tab is the character Word stores for a manual line break (Shift+Enter); it is
        /// used both to detect breaks in paragraph text and to split that text into lines.
        /// </summary>
        private const char SoftBreakChar = '\u000B';

        /// <summary>
        /// Number of leading paragraphs treated as the cover zone when options give no positive
        /// CoverScanHeadParagraphs. SignatureScanStart also uses it as the default tail length.
        /// </summary>
        private const int DefaultCoverHeadParagraphs = 30;
        private const string PerfLogPrefix = "[Perf][AutoFormat][异常换行] ";

        /// <summary>
        /// Outcome chosen for one break; ConvertToParagraph and Merge edit the document, and
        /// Preserve leaves it as is.
        /// </summary>
        private enum BreakAction
        {
            Preserve = 0,
            ConvertToParagraph = 1,
            Merge = 2
        }

        /// <summary>
        /// One candidate break plus the context captured during the scan, so DecideAction works
        /// only from these fields.
        /// </summary>
        private sealed class SoftBreakSite
        {
            public Word.Paragraph Paragraph;
            /// <summary>
            /// Absolute character position of the break in the document. It sets the apply order
            /// and marks the one-character range that gets deleted.
            /// </summary>
            public int AbsoluteStart;
            /// <summary>
            /// Text segment just before the break; LineAfter is the segment right after it, both
            /// taken from the same split of the paragraph text.
            /// </summary>
            public string LineBefore;
            public string LineAfter;
            public bool InTable;
            public bool InCoverZone;
            public bool InSignatureTailZone;
            /// <summary>
            /// Set when AbnormalLineBreakRules.IsShortLineBlock judges all the paragraph's segments
            /// together; DecideAction then keeps every break in that paragraph.
            /// </summary>
            public bool ShortLineBlockParagraph;
            /// <summary>
            /// Per-break flag from IsOcrRunInParagraph at this line index, passed to
            /// ShouldMergeText.
            /// </summary>
            public bool OcrRunContext;
        }

        public static AbnormalLineBreakResult ProcessDocument(
            Word.Document doc,
            AbnormalLineBreakMode mode,
            FormatSummary summary = null,
            FormatOptions options = null)
        {
            // -1, -1 tells CollectSoftBreakSites to scan the whole document content rather than a
            // sub-range.
            return ProcessInternal(doc, mode, summary, options, -1, -1);
        }

        /// <summary>多级分段等：仅处理指定区间内的段落（与全文档整理共用位点扫描逻辑）。</summary>
        public static AbnormalLineBreakResult ProcessRange(
            Word.Range range,
            AbnormalLineBreakMode mode,
            FormatOptions options = null)
        {
            // A null range or Off mode returns an empty result without touching the document.
            if (range == null || mode == AbnormalLineBreakMode.Off)
            {
                return new AbnormalLineBreakResult();
            }

            Word.Document parentDoc;
            // Reading range.Document is a COM call that can throw; on failure the result is empty
            // instead of an exception.
            try
            {
                parentDoc = range.Document;
            }
            catch
            {
                return new AbnormalLineBreakResult();
            }

            if (parentDoc == null)
            {
                return new AbnormalLineBreakResult();
            }

            // The range bounds limit only which breaks are found. Paragraph indexes, cover zone
            // and signature tail are still computed over the whole document. No summary is passed,
            // so range runs do not update a FormatSummary.
            return ProcessInternal(
                parentDoc,
                mode,
                null,
                options,
                range.Start,
                range.End);
        }

        /// <summary>
        /// rangeStartInclusive/rangeEndExclusive of -1 mean the whole document. Exceptions other
        /// than cancellation are logged and swallowed, so the caller still gets whatever counts
        /// were reached before the failure.
        /// </summary>
        private static AbnormalLineBreakResult ProcessInternal(
            Word.Document doc,
            AbnormalLineBreakMode mode,
            FormatSummary summary,
            FormatOptions options,
            int rangeStartInclusive,
            int rangeEndExclusive)
        {
            var result = new AbnormalLineBreakResult();
            if (doc == null || mode == AbnormalLineBreakMode.Off)
            {
                return result;
            }

            // Timings for each phase are kept so LogPerfSummary can report them, even on the early
            // return when no sites are found.
            var wall = Stopwatch.StartNew();
            long scanMs = 0, decideMs = 0, applyMs = 0;
            var siteCount = 0;

            List<SoftBreakSite> sites = null;
            // Defaults to true so that, if the current value can't be read, the finally block
            // turns screen updating back on.
            bool screenUpdating = true;
            try
            {
                try
                {
                    screenUpdating = doc.Application.ScreenUpdating;
                }
                catch
                {
                }

                try
                {
                    // Turning off screen updating is best effort; a COM failure here does not stop
                    // the run.
                    doc.Application.ScreenUpdating = false;
                }
                catch
                {
                }

                // ---------- [1] 扫描模块 ----------
                var scanWatch = Stopwatch.StartNew();
                // preservedBreaks counts breaks found but dropped during the scan, for example in
                // tables, in paragraphs that could not be resolved, or without matching text
                // segments.
                sites = CollectSoftBreakSites(
                    doc,
                    options,
                    rangeStartInclusive,
                    rangeEndExclusive,
                    out var preservedBreaks);
                result.Preserved = preservedBreaks;
                scanWatch.Stop();
                scanMs = scanWatch.ElapsedMilliseconds;
                // Reported site count covers every break found, both those dropped in the scan and
                // those kept as candidates.
                siteCount = sites.Count + preservedBreaks;

                // With no candidates, the method logs, updates the summary and returns here; the
                // finally block still restores screen updating.
                if (sites.Count == 0)
                {
                    decideMs = 0;
                    applyMs = 0;
                    LogPerfSummary(scanMs, decideMs, applyMs, siteCount, result);
                    result.ApplyToSummary(summary);
                    return result;
                }

                // ---------- [2] 判定模块：按位置从后往前统一判定 ----------
                sites.Sort((a, b) => b.AbsoluteStart.CompareTo(a.AbsoluteStart));

                // Sites are now ordered by descending AbsoluteStart. All decisions are made before
                // any edit, so LineBefore/LineAfter still describe the text as it was before this
                // run.
                var decideWatch = Stopwatch.StartNew();
                var actions = new BreakAction[sites.Count];
                for (var i = 0; i < sites.Count; i++)
                {
                    // Called on every iteration of each loop here, including the long scan and
                    // apply loops.
                    FormatPipelineSupport.PumpMessagesIfDue();
                    actions[i] = DecideAction(mode, sites[i]);
                    if (actions[i] == BreakAction.Preserve)
                    {
                        result.Preserved++;
                    }
                }

                decideWatch.Stop();
                decideMs = decideWatch.ElapsedMilliseconds;

                // ---------- [3] 应用模块：批量改写 ----------
                var applyWatch = Stopwatch.StartNew();
                // Edits go from the highest position down. Deleting or inserting at a later
                // position does not shift earlier characters, so each stored AbsoluteStart is
                // still correct when its turn comes. For example, with sites at 120 and 40, the
                // merge at 120 is done first, and position 40 is unchanged.
                for (var i = 0; i < sites.Count; i++)
                {
                    FormatPipelineSupport.PumpMessagesIfDue();
                    if (actions[i] == BreakAction.Preserve)
                    {
                        continue;
                    }

                    // A site whose edit is refused or fails counts as preserved, so Preserved +
                    // ConvertedToParagraph + Merged still covers every decided site.
                    if (!TryApplyAction(sites[i], actions[i]))
                    {
                        result.Preserved++;
                        continue;
                    }

                    if (actions[i] == BreakAction.ConvertToParagraph)
                    {
                        result.ConvertedToParagraph++;
                    }
                    else
                    {
                        result.Merged++;
                    }
                }

                applyWatch.Stop();
                applyMs = applyWatch.ElapsedMilliseconds;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller can stop the pipeline; it is not logged
                // as a failure.
                throw;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(PerfLogPrefix + "失败: " + ex);
                LogHelper.Warning("AutoFormat 清理异常换行符失败:" + ex.Message, ex);
            }
            finally
            {
                try
                {
                    // Restores the value read at the start (or true), whether the run succeeded,
                    // failed or returned early.
                    doc.Application.ScreenUpdating = screenUpdating;
                }
                catch
                {
                }
            }

            wall.Stop();
            LogPerfSummary(scanMs, decideMs, applyMs, siteCount, result);
            // The detailed diagnostic line is written only in verbose mode and only when at least
            // one break was handled.
            if (AutoFormatDiagnostics.IsVerbose && result.TotalProcessed > 0)
            {
                AutoFormatDiagnostics.HeadingDetail(
                    "[异常换行] 结束 | 保留=" + result.Preserved +
                    " | 转段落=" + result.ConvertedToParagraph +
                    " | 合并=" + result.Merged +
                    " | 总ms=" + wall.ElapsedMilliseconds);
            }

            result.ApplyToSummary(summary);
            return result;
        }

        /// <summary>
        /// Writes one info line per run with the phase timings in milliseconds and the three result
        /// counts.
        /// </summary>
        private static void LogPerfSummary(
            long scanMs,
            long decideMs,
            long applyMs,
            int siteCount,
            AbnormalLineBreakResult result)
        {
            LogHelper.Info(
                PerfLogPrefix + "扫描 " + scanMs + " ms | 判定 " + decideMs + " ms | 改写 " + applyMs +
                " ms | 位点 " + siteCount +
                " | 保留 " + result.Preserved +
                " | 转段 " + result.ConvertedToParagraph +
                " | 合并 " + result.Merged);
        }

        /// <summary>
        /// 用段内软换行定位器收集候选位点，按段落归属分组后逐段判定；
        /// 表内段落整体保留。
        /// </summary>
        private static List<SoftBreakSite> CollectSoftBreakSites(
            Word.Document doc,
            FormatOptions options,
            int rangeStartInclusive,
            int rangeEndExclusive,
            out int preservedBreaks)
        {
            // Scan flow: first find break positions in the scope, then map each one to its
            // paragraph through a sorted start index, then group the breaks by paragraph and turn
            // each into a site with its neighbouring text segments.
            preservedBreaks = 0;
            var sites = new List<SoftBreakSite>();
            if (doc == null)
            {
                return sites;
            }

            Word.Range scope = null;
            try
            {
                // Uses an explicit document range only for a valid, non-empty span; otherwise it
                // uses a duplicate of the whole content so the Range released in finally is a
                // separate object.
                if (rangeStartInclusive >= 0 && rangeEndExclusive > rangeStartInclusive)
                {
                    object rs = rangeStartInclusive;
                    object re = rangeEndExclusive;
                    scope = doc.Range(ref rs, ref re);
                }
                else
                {
                    scope = doc.Content.Duplicate;
                }
            }
            catch
            {
                return sites;
            }

            if (scope == null)
            {
                return sites;
            }

            try
            {
                // The out count from the finder is the starting value of preservedBreaks, and
                // later drops in this method add to it.
                var positions = FindSoftBreakPositions(scope, out preservedBreaks);
                if (positions.Count == 0)
                {
                    return sites;
                }

                // A non-positive CoverScanHeadParagraphs in options falls back to the default of
                // 30 paragraphs.
                int coverHead = DefaultCoverHeadParagraphs;
                if (options != null && options.CoverScanHeadParagraphs > 0)
                {
                    coverHead = options.CoverScanHeadParagraphs;
                }

                int totalParagraphs = 0;
                try
                {
                    // If the paragraph count can't be read it becomes 0, and SignatureScanStart
                    // works from that.
                    totalParagraphs = doc.Paragraphs.Count;
                }
                catch
                {
                    totalParagraphs = 0;
                }

                var signatureScanStart = SignatureScanStart(totalParagraphs, options);

                // 按段落 Range.Start 做 O(log P) 归属解析
                BuildParagraphStartIndex(doc, out var startToIndex, out var sortedStarts);

                // Groups positions by the start of their paragraph, so each paragraph is fetched
                // and split only once, however many breaks it has.
                var positionsByParagraph = new Dictionary<int, List<int>>();
                foreach (var pos in positions)
                {
                    FormatPipelineSupport.PumpMessagesIfDue();
                    // Finds the greatest paragraph start that is at or before the position. With
                    // starts [0, 50, 130], position 72 maps to 50. The result is -1 only when no
                    // start is at or before the position, and such a break is kept.
                    var paraStart = ResolveParagraphStartFromSortedStarts(sortedStarts, pos);
                    if (paraStart < 0)
                    {
                        preservedBreaks++;
                        continue;
                    }

                    if (!positionsByParagraph.TryGetValue(paraStart, out var list))
                    {
                        list = new List<int>();
                        positionsByParagraph[paraStart] = list;
                    }

                    list.Add(pos);
                }

                var paraTextCache = new Dictionary<int, string>();
                var paraInTableCache = new Dictionary<int, bool>();

                foreach (var kv in positionsByParagraph)
                {
                    FormatPipelineSupport.PumpMessagesIfDue();
                    var paraStart = kv.Key;
                    var posList = kv.Value;

                    Word.Paragraph para;
                    try
                    {
                        // Exceptions from GetParagraphAt are caught here, and all breaks of that
                        // paragraph are counted as kept.
                        para = GetParagraphAt(doc, paraStart);
                    }
                    catch
                    {
                        preservedBreaks += posList.Count;
                        continue;
                    }

                    if (para == null)
                    {
                        preservedBreaks += posList.Count;
                        continue;
                    }

                    // 表格：段级缓存，只读判定
                    if (!paraInTableCache.TryGetValue(paraStart, out var inTable))
                    {
                        inTable = IsInTable(para);
                        paraInTableCache[paraStart] = inTable;
                    }

                    // Every break in a table paragraph is kept and counted, without building
                    // sites.
                    if (inTable)
                    {
                        preservedBreaks += posList.Count;
                        continue;
                    }

                    // Paragraph indexes start at 1. A missing key leaves paraIndex at 0, which
                    // fails both tests below, so such a paragraph is in neither the cover zone nor
                    // the signature tail.
                    startToIndex.TryGetValue(paraStart, out var paraIndex);
                    // The cover zone needs both conditions: the paragraph is among the first
                    // coverHead paragraphs and it is center-aligned.
                    var inCoverZone = paraIndex > 0 && paraIndex <= coverHead && IsCoverStyleParagraph(para);
                    var inSignatureTail = paraIndex > 0 && paraIndex >= signatureScanStart;

                    if (!paraTextCache.TryGetValue(paraStart, out var paraText))
                    {
                        paraText = para.Range.Text ?? string.Empty;
                        paraTextCache[paraStart] = paraText;
                    }

                    // Breaks are kept if the paragraph text read now has no U+000B, which means
                    // the found positions and the text disagree.
                    if (paraText.IndexOf(SoftBreakChar) < 0)
                    {
                        preservedBreaks += posList.Count;
                        continue;
                    }

                    // Splits only on U+000B; \r and \a become \n so the paragraph or cell mark
                    // stays in the last segment. For example, "AB\vCD\r" gives ["AB", "CD\n"].
                    var lines = SplitSoftBreakSegments(paraText);
                    if (lines.Length < 2)
                    {
                        preservedBreaks += posList.Count;
                        continue;
                    }

                    var shortLineBlockParagraph = AbnormalLineBreakRules.IsShortLineBlock(lines);
                    // Ascending order makes item idx the (idx+1)th collected break, counted from
                    // the paragraph's first collected break.
                    posList.Sort();
                    Word.Range parentRange = para.Range.Duplicate;
                    int manualLineCountBefore;
                    try
                    {
                        // Counts the manual breaks between the paragraph start and the first
                        // collected position. This gives the offset into lines when the scope
                        // begins partway through the paragraph.
                        parentRange.SetRange(paraStart, posList[0]);
                        manualLineCountBefore = LineBreakToParagraphConverter.CountManualLineBreaks(parentRange.Text);
                    }
                    finally
                    {
                        ReleaseOwnedComObject(parentRange);
                    }

                    for (var idx = 0; idx < posList.Count; idx++)
                    {
                        FormatPipelineSupport.PumpMessagesIfDue();
                        // Break N in the paragraph separates lines[N-1] and lines[N]. For example,
                        // if one break comes before the scope, the first collected break has
                        // lineIndex 2 and sits between lines[1] and lines[2].
                        var lineIndex = manualLineCountBefore + idx + 1;
                        // A position with no following segment cannot be judged, so it is kept.
                        if (lineIndex >= lines.Length)
                        {
                            preservedBreaks++;
                            continue;
                        }

                        sites.Add(new SoftBreakSite
                        {
                            Paragraph = para,
                            AbsoluteStart = posList[idx],
                            LineBefore = lines[lineIndex - 1],
                            LineAfter = lines[lineIndex],
                            InTable = false,
                            InCoverZone = inCoverZone,
                            InSignatureTailZone = inSignatureTail,
                            ShortLineBlockParagraph = shortLineBlockParagraph,
                            OcrRunContext = AbnormalLineBreakRules.IsOcrRunInParagraph(lines, lineIndex)
                        });
                    }
                }
            }
            finally
            {
                ReleaseOwnedComObject(scope);
            }

            return sites;
        }

        private static List<int> FindSoftBreakPositions(
            Word.Range scope,
            out int preservedTableBreaks)
        {
            return LineBreakToParagraphConverter.FindManualLineBreakPositions(
                scope,
                out preservedTableBreaks);
        }

        /// <summary>
        /// Builds a map from paragraph start to its 1-based index and a list of starts. Paragraphs
        /// enumerate in document order, so the starts are added in ascending order, which the
        /// binary search needs. A duplicate start keeps its first index.
        /// </summary>
        private static void BuildParagraphStartIndex(
            Word.Document doc,
            out Dictionary<int, int> startToIndex,
            out List<int> sortedStarts)
        {
            startToIndex = new Dictionary<int, int>();
            sortedStarts = new List<int>();
            if (doc == null)
            {
                return;
            }

            Word.Paragraphs paras;
            try
            {
                paras = doc.Paragraphs;
            }
            catch
            {
                return;
            }

            if (paras == null)
            {
                return;
            }

            var index = 0;
            foreach (Word.Paragraph para in paras)
            {
                FormatPipelineSupport.PumpMessagesIfDue();
                // The index goes up before the try, so a paragraph whose Range fails still uses
                // its number and later indexes stay in step with document paragraph numbers.
                index++;
                try
                {
                    var start = para.Range.Start;
                    if (!startToIndex.ContainsKey(start))
                    {
                        startToIndex[start] = index;
                        sortedStarts.Add(start);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>段落 Start 有序数组上 O(log P) 归属解析，无 COM 交互。</summary>
        private static int ResolveParagraphStartFromSortedStarts(List<int> sortedStarts, int absolutePosition)
        {
            if (sortedStarts == null || sortedStarts.Count == 0)
            {
                return -1;
            }

            // Binary search that keeps the last start not greater than the position; the loop ends
            // after about log2(P) steps.
            var lo = 0;
            var hi = sortedStarts.Count - 1;
            var best = -1;
            while (lo <= hi)
            {
                var mid = lo + (hi - lo) / 2;
                if (sortedStarts[mid] <= absolutePosition)
                {
                    best = sortedStarts[mid];
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            return best;
        }

        private static int SignatureScanStart(int totalParagraphs, FormatOptions options)
        {
            // The signature tail also defaults to 30 paragraphs when options give no positive
            // SignatureScanTailParagraphs.
            var tail = DefaultCoverHeadParagraphs;
            if (options != null && options.SignatureScanTailParagraphs > 0)
            {
                tail = options.SignatureScanTailParagraphs;
            }

            return SignatureDetector.ResolveSignatureScanStartIndex(totalParagraphs, tail);
        }

        /// <summary>
        /// A COM failure counts as "not in a table", so that break goes on to normal judgement.
        /// </summary>
        private static bool IsInTable(Word.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return false;
            }

            try
            {
                return WordHelper.IsRangeInTable(paragraph.Range);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Center alignment is the only test for a cover-style paragraph; a failed format read
        /// means not cover style.
        /// </summary>
        private static bool IsCoverStyleParagraph(Word.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return false;
            }

            try
            {
                return paragraph.Format.Alignment == Word.WdParagraphAlignment.wdAlignParagraphCenter;
            }
            catch
            {
            }

            return false;
        }

        private static string[] SplitSoftBreakSegments(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return Array.Empty<string>();
            }

            return raw
                .Replace('\r', '\n')
                .Replace('\a', '\n')
                .Split(new[] { SoftBreakChar }, StringSplitOptions.None);
        }

        /// <summary>
        /// Checks run in a fixed order. Kept zones and short-line blocks come first, then
        /// conversion, then merging, and only MergeText mode has the extra OCR-break merge. If a
        /// break qualifies for both conversion and merging, conversion wins.
        /// </summary>
        private static BreakAction DecideAction(
            AbnormalLineBreakMode mode,
            SoftBreakSite site)
        {
            if (site.InTable || site.InCoverZone || site.ShortLineBlockParagraph)
            {
                return BreakAction.Preserve;
            }

            if (AbnormalLineBreakRules.ShouldConvertToParagraph(
                mode,
                site.LineBefore,
                site.LineAfter,
                site.InSignatureTailZone))
            {
                return BreakAction.ConvertToParagraph;
            }

            if (AbnormalLineBreakRules.ShouldMergeText(
                mode,
                site.LineBefore,
                site.LineAfter,
                site.OcrRunContext))
            {
                return BreakAction.Merge;
            }

            // 合并模式：明显 OCR 机械断行可合并，避免把 OCR 换行误当段落边界
            if (mode == AbnormalLineBreakMode.MergeText &&
                AbnormalLineBreakRules.LooksLikeOcrMechanicalBreak(site.LineBefore, site.LineAfter))
            {
                return BreakAction.Merge;
            }

            return BreakAction.Preserve;
        }

        private static bool TryApplyAction(SoftBreakSite site, BreakAction action)
        {
            if (site?.Paragraph == null)
            {
                return false;
            }

            // Paragraph splits are refused in paragraphs that StyleApplier reports as part of a
            // Word list. Merges in those paragraphs are still allowed.
            if (action == BreakAction.ConvertToParagraph &&
                StyleApplier.ParagraphParticipatesInWordList(site.Paragraph))
            {
                return false;
            }

            Word.Range breakRange = null;
            try
            {
                breakRange = site.Paragraph.Range.Duplicate;
                // Narrows a copy of the paragraph range to exactly the break character at
                // AbsoluteStart.
                breakRange.SetRange(site.AbsoluteStart, site.AbsoluteStart + 1);

                // 仅当命中字符区间含域或超链接对象时跳过（普通正文允许）
                if (WordHelper.RangeContainsFieldsOrHyperlinks(breakRange))
                {
                    return false;
                }

                // Merge just deletes the break, joining LineBefore and LineAfter with nothing
                // between them.
                if (action == BreakAction.Merge)
                {
                    breakRange.Delete();
                    return true;
                }

                // Convert deletes the break, collapses to the deletion point and inserts a
                // paragraph mark there, so the text after the break starts a new paragraph.
                breakRange.Delete();
                breakRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                breakRange.InsertParagraphAfter();
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 应用异常换行处置失败:" + ex.Message, ex);
                return false;
            }
            finally
            {
                ReleaseOwnedComObject(breakRange);
            }
        }

        /// <summary>
        /// Returns the first paragraph of a one-character range at the position. COM exceptions are
        /// not caught here and reach the caller.
        /// </summary>
        private static Word.Paragraph GetParagraphAt(Word.Document doc, int position)
        {
            Word.Range searchRange = null;
            try
            {
                object start = position;
                object end = position + 1;
                searchRange = doc.Range(ref start, ref end);
                return searchRange.Paragraphs[1];
            }
            finally
            {
                ReleaseOwnedComObject(searchRange);
            }
        }

        /// <summary>释放 doc.Range() / Paragraph.Range 等产生的 COM RCW。</summary>
        private static void ReleaseOwnedComObject(object value)
        {
            // Each Range this class creates is released here. Release failures are ignored so
            // cleanup never hides the result.
            if (value == null)
            {
                return;
            }

            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
            }
            catch
            {
            }
        }
    }
}
