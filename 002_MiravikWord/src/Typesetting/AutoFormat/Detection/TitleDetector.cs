/*
 * Classifies analyzed paragraphs as heading candidates (roles Heading1–Heading4) or as body text,
 * working mainly from each paragraph's leading numbering. Detect runs a fixed pipeline over one
 * shared list of ParagraphAnalysis objects and changes Role and the DetectedNumber* fields in
 * place. The order is: keep existing outline levels, match numbering and assign levels, demote
 * candidates that end in a colon, demote numbered items that follow a colon-ended body paragraph
 * (rule C), demote text that reads as non-title (rule A), re-resolve levels, then cap levels. None
 * of the demotion steps here changes a paragraph flagged PreserveOriginalOutline. Each stage logs
 * a diagnostics snapshot of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miravik.Word.Typesetting.AutoFormat.Apply;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Microsoft.Office.Interop.Word;
namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    /// <summary>
    /// Holds no state of its own; everything lives on the ParagraphAnalysis objects passed in. A
    /// caller that runs the public stages one by one must keep Detect's order, because later stages
    /// read the roles and flags that earlier stages write.
    /// </summary>
    public static class TitleDetector
    {
        /// <summary>
        /// Written into every seed from both the colon-ending demotion and the text-quality filter.
        /// Seeds from the two steps therefore share one rule id and differ only by ReasonCode.
        /// </summary>
        public const string RuleIdNonTitleText = "A_NonTitleText";
        public const string RuleIdConsecutiveNumbering = "B_ConsecutiveNumbering";
        public const string RuleIdColonIntroducedList = "C_ColonIntroducedList";
        /// <summary>
        /// Returns at once for a null or empty list, and replaces null options with defaults. Every
        /// stage after PreserveExistingOutline reads the PreserveOriginalOutline flag that it
        /// resets, so that call has to come first.
        /// </summary>
        public static void Detect(List<ParagraphAnalysis> paragraphs, FormatOptions options,
            int numberingScanStartIndex = 0)
        {
            if (paragraphs == null || paragraphs.Count == 0)
            {
                return;
            }
            if (options == null)
            {
                options = new FormatOptions();
            }
            PreserveExistingOutline(paragraphs, options);
            // The start index is clamped to [0, Count]. For example, -3 becomes 0, and 500 on a
            // 120-paragraph list becomes 120, so only preserved paragraphs get numbering matched.
            int scanStart = numberingScanStartIndex < 0 ? 0 : numberingScanStartIndex;
            if (scanStart > paragraphs.Count)
            {
                scanStart = paragraphs.Count;
            }
            AutoFormatDiagnostics.LogHeadingDetectBegin(options);
            if (scanStart > 0)
            {
                AutoFormatDiagnostics.HeadingDetail(
                    "编号标题推断 | 扫描起点 ListIdx=" + scanStart + " | 此前段落不参与编号匹配与层级分配");
            }
            MarkCandidateHeadingsByNumbering(paragraphs, options, scanStart);
            AutoFormatDiagnostics.LogHeadingParagraphSnapshot(paragraphs, "①编号推断+层级分配后");
            DemoteColonEndingCandidates(paragraphs);
            AutoFormatDiagnostics.LogHeadingParagraphSnapshot(paragraphs, "①b段末冒号标题降级后");
            ApplyColonIntroducedListDemotion(paragraphs);
            AutoFormatDiagnostics.LogHeadingParagraphSnapshot(paragraphs, "②规则C冒号引导列表降级后");
            // The returned seeds are used here only for their count in the snapshot label.
            List<HeadingQualityDemotionSeed> qualitySeeds =
                ApplyHeadingTextQualityFilter(paragraphs, options);
            AutoFormatDiagnostics.LogHeadingParagraphSnapshot(paragraphs,
                "③逐段质量过滤后(降级数=" + qualitySeeds.Count + ")");
            // The level map is inferred again from the list as it stands after the three demotion
            // steps, and every surviving non-preserved candidate has its level resolved against
            // this new map.
            var levelMap = DocumentLevelMapInferrer.InferLevelMap(paragraphs);
            for (int i = 0; i < paragraphs.Count; i++)
            {
                var p = paragraphs[i];
                if (p == null || p.PreserveOriginalOutline || !IsHeadingCandidate(p))
                {
                    continue;
                }
                int resolvedLevel = DocumentLevelMapInferrer.ResolveHeadingLevel(paragraphs, i, levelMap);
                p.DetectedNumberLevel = resolvedLevel;
                // DetectedNumberLevel keeps the full resolved level, while Role is capped at
                // Heading4. For example, a resolved level of 5 gives Heading4 with
                // DetectedNumberLevel 5, and ApplyMaxHeadingLevelCap then reads the 5 and demotes
                // the paragraph when maxLevel is below 5.
                p.Role = MapLevelToHeadingRole(Math.Min(resolvedLevel, 4));
                AutoFormatDiagnostics.LogLevelAssignment(i, p, resolvedLevel);
            }
            AutoFormatDiagnostics.LogHeadingParagraphSnapshot(paragraphs, "④过滤后层级重算");
            // The option is clamped to 1–4 inside the cap step, so any configured value works
            // here.
            ApplyMaxHeadingLevelCap(paragraphs, options.MaxHeadingLevel);
            AutoFormatDiagnostics.LogHeadingParagraphSnapshot(paragraphs, "⑤MaxHeadingLevel封顶后(最终)");
            AutoFormatDiagnostics.HeadingPhase("TitleDetector 结束");
        }
        /// <summary>
        /// Overload that matches numbering from the first paragraph onward.
        /// </summary>
        public static void MarkCandidateHeadingsByNumbering(List<ParagraphAnalysis> paragraphs, FormatOptions options)
        {
            MarkCandidateHeadingsByNumbering(paragraphs, options, 0);
        }
        /// <summary>
        /// Marks paragraphs that already carry an outline level (1–9) as preserved and gives them a
        /// role from that level. Later stages skip these paragraphs or treat them as boundaries. A
        /// null options object counts as analysis being enabled.
        /// </summary>
        public static void PreserveExistingOutline(List<ParagraphAnalysis> paragraphs, FormatOptions options)
        {
            if (paragraphs == null)
            {
                return;
            }
            foreach (var p in paragraphs)
            {
                if (p == null)
                {
                    continue;
                }
                // The flag is cleared before the option check, so with AnalyzeExistingOutline off,
                // no paragraph stays preserved from an earlier run.
                p.PreserveOriginalOutline = false;
                if (options != null && !options.AnalyzeExistingOutline)
                {
                    continue;
                }
                if (p.IsEmpty || p.IsInsideContainer ||
                    p.Role == ParagraphRole.TableOfContents)
                {
                    continue;
                }
                int level = p.OriginalOutlineLevel;
                // When the stored level is outside 1–9, the built-in heading style name is tried
                // as a second source of the level.
                if (level < 1 || level > 9)
                {
                    // fallback：根据样式名识别(Word默认"标题 3"/"Heading 3"等)
                    int styleLevel;
                    if (StyleApplier.TryGetBuiltInHeadingLevelFromStyleLocalName(
                        p.OriginalStyleName, out styleLevel))
                    {
                        level = styleLevel;
                    }
                }
                if (level >= 1 && level <= 9)
                {
                    // The style-derived level is written back so that
                    // MarkCandidateHeadingsByNumbering, which copies OriginalOutlineLevel into
                    // DetectedNumberLevel for preserved paragraphs, sees it.
                    p.OriginalOutlineLevel = level;
                    p.PreserveOriginalOutline = true;
                    p.DetectedNumberLevel = level;
                    // Levels 1–4 map to Heading1–Heading4. Levels 5–9 get
                    // DefinitionDocAnalysisHeadingCandidate, which IsHeadingCandidate does not
                    // accept. Such a paragraph stays preserved but is not counted as a heading
                    // candidate by the checks in this class.
                    p.Role = level <= 4
                        ? MapLevelToHeadingRole(level)
                        : ParagraphRole.DefinitionDocAnalysisHeadingCandidate;
                }
            }
        }
        /// <param name="numberingScanStartIndex">
        /// 冒号引导段（如「至少包括：」）所在段落下标；从该段之后开始编号匹配与层级分配。
        /// 此前「第一条 法律责任」等条款项保持正文，避免误判为编号标题。
        /// </param>
        public static void MarkCandidateHeadingsByNumbering(List<ParagraphAnalysis> paragraphs, FormatOptions options,
            int numberingScanStartIndex)
        {
            if (paragraphs == null)
            {
                return;
            }
            if (options == null)
            {
                options = new FormatOptions();
            }
            int scanStart = numberingScanStartIndex < 0 ? 0 : numberingScanStartIndex;
            if (scanStart > paragraphs.Count)
            {
                scanStart = paragraphs.Count;
            }
            // First pass: records pattern, literal, level and number parts for every paragraph
            // whose numbering matches. Its only Role change is setting empty paragraphs to Skip.
            // The second pass below turns the matches into heading roles.
            for (int i = 0; i < paragraphs.Count; i++)
            {
                var p = paragraphs[i];
                if (p == null)
                {
                    continue;
                }
                // Paragraphs before the scan start are left untouched unless they are preserved.
                // Preserved paragraphs still get their numbering recorded, so that sequence checks
                // can read their pattern and parts.
                if (i < scanStart && !p.PreserveOriginalOutline)
                {
                    continue;
                }
                if (p.IsEmpty)
                {
                    p.Role = ParagraphRole.Skip;
                    continue;
                }
                if (p.IsInsideContainer)
                {
                    continue;
                }
                if (p.Role == ParagraphRole.TableOfContents)
                {
                    continue;
                }
                if (IsExcludedFromHeadingNumbering(p.Role))
                {
                    continue;
                }
                // Only paragraphs that are Unknown, already heading candidates, or preserved are
                // matched. A paragraph an earlier detector set to BodyText, for example, keeps its
                // role and gets no numbering data.
                if (!p.PreserveOriginalOutline &&
                    p.Role != ParagraphRole.Unknown &&
                    !IsHeadingCandidate(p))
                {
                    continue;
                }
                NumberingMatch numberingMatch;
                string wordListLabel;
                // The paragraph text is tried first, then the Word list label. A match through the
                // label is the only case that returns a non-empty wordListLabel.
                if (!TryMatchParagraphNumbering(p, out numberingMatch, out wordListLabel))
                {
                    continue;
                }
                p.DetectedNumberPattern = numberingMatch.PatternId;
                p.DetectedNumberLiteral = numberingMatch.Literal;
                // A preserved paragraph keeps its outline level instead of the level implied by
                // its numbering pattern.
                p.DetectedNumberLevel = p.PreserveOriginalOutline
                    ? p.OriginalOutlineLevel
                    : numberingMatch.Level;
                p.DetectedNumberParts = numberingMatch.NumberParts;
                // Both branches only choose which diagnostic to log; the recorded fields are the
                // same either way.
                if (!string.IsNullOrEmpty(wordListLabel))
                {
                    string numberingMatchText =
                        NumberingPatternMatcher.BuildTextForNumberingMatchFromListLabel(
                            wordListLabel, p.Text);
                    AutoFormatDiagnostics.LogNumberingMatchViaWordList(i, p, wordListLabel,
                        numberingMatch.PatternId, numberingMatch.Literal, numberingMatch.Level,
                        numberingMatchText, numberingMatch);
                    continue;
                }
                AutoFormatDiagnostics.LogNumberingMatch(i, p, numberingMatch.PatternId, numberingMatch.Literal);
            }
            LogSuspectNumberingMisses(paragraphs);
            // The map is inferred only after every paragraph's numbering has been recorded, so
            // each ResolveHeadingLevel call sees the whole document.
            var levelMap = DocumentLevelMapInferrer.InferLevelMap(paragraphs);
            for (int i = 0; i < paragraphs.Count; i++)
            {
                var p = paragraphs[i];
                if (p == null)
                {
                    continue;
                }
                if (i < scanStart)
                {
                    continue;
                }
                if (p.PreserveOriginalOutline)
                {
                    continue;
                }
                if (IsExcludedFromHeadingNumbering(p.Role))
                {
                    continue;
                }
                // An Unknown paragraph with no matched pattern stays Unknown. Only matched
                // paragraphs receive a heading role, with its level resolved against the document
                // map.
                if (p.Role == ParagraphRole.Unknown ||
                    IsHeadingCandidate(p))
                {
                    if (string.IsNullOrEmpty(p.DetectedNumberPattern))
                    {
                        continue;
                    }
                    int resolvedLevel = DocumentLevelMapInferrer.ResolveHeadingLevel(
                        paragraphs, i, levelMap);
                    p.DetectedNumberLevel = resolvedLevel;
                    p.Role = MapLevelToHeadingRole(Math.Min(resolvedLevel, 4));
                    AutoFormatDiagnostics.LogLevelAssignment(i, p, resolvedLevel);
                }
            }
        }
        /// <summary>
        /// 已被识别为标题的段落若文字末尾是冒号 (ASCII `:` 或中文 `：`)，
        /// 除符合冒号标题保留规则者外，视为非标题文本 (规则 A 变体)，降级为正文 (BodyText)。
        /// </summary>
        public static List<HeadingQualityDemotionSeed> DemoteColonEndingCandidates(List<ParagraphAnalysis> paragraphs)
        {
            // Collects one seed for each demoted paragraph. Unlike rules A and C, this step
            // demotes to BodyText, and it changes only Role, leaving the DetectedNumber* fields as
            // they were.
            var seeds = new List<HeadingQualityDemotionSeed>();
            if (paragraphs == null)
            {
                return seeds;
            }
            for (int i = 0; i < paragraphs.Count; i++)
            {
                var p = paragraphs[i];
                if (p == null || p.PreserveOriginalOutline || !IsHeadingCandidate(p))
                {
                    continue;
                }
                // The colon test runs on the text rebuilt from the detected literal and the
                // paragraph text, so paragraphs numbered through a Word list label are judged with
                // their number. When that text is blank, the raw Text is used.
                string text = GetEffectiveNumberingText(p);
                if (string.IsNullOrWhiteSpace(text))
                {
                    text = p.Text;
                }
                if (!HeadingTextQualityFilter.EndsWithColon(text))
                {
                    continue;
                }
                // Text that is clearly body (an obligation statement, a sensitive-information line
                // or signature-related text) is demoted even if the colon-heading keep rule would
                // accept it.
                if (!IsClearlyBodyNumberedText(text)
                    && HeadingColonRule.ShouldKeepColonEndingHeading(
                        text, p.DetectedNumberPattern, p.DetectedNumberLevel))
                {
                    continue;
                }
                var origRole = p.Role;
                int[] seedParts;
                // Parts may stay null when they cannot be read or extracted; the seed is still
                // added with null NumberParts.
                TryGetParagraphNumberParts(p, out seedParts);
                seeds.Add(new HeadingQualityDemotionSeed
                {
                    ParagraphIndex = i,
                    RuleId = RuleIdNonTitleText,
                    HeadingRole = origRole,
                    PatternId = p.DetectedNumberPattern,
                    NumberParts = seedParts,
                    ReasonCode = "EndsWithColon"
                });
                p.Role = ParagraphRole.BodyText;
                AutoFormatDiagnostics.LogColonEndingHeadingDemotion(i, p, origRole, text);
            }
            return seeds;
        }
        /// <summary>
        /// 规则 C：
        /// 1) 冒号引导的「列表前正文」段落（末尾 : 或 ：，未被识别为标题，
        ///    且不是 Skip/列表/目录/标题等角色）；
        /// 2) 其后紧邻的段中，凡能与冒号段建立锚点关系的编号标题：
        ///    - 同级后续项（如 2.2.2.5 之后的 2.2.2.6）→ 纳入降级链；
        ///    - 更深层级子标题 → 纳入降级链。
        /// </summary>
        public static void ApplyColonIntroducedListDemotion(List<ParagraphAnalysis> paragraphs)
        {
            if (paragraphs == null || paragraphs.Count == 0)
            {
                return;
            }
            // The index is advanced by hand. Each pass either moves one paragraph ahead or jumps
            // past the whole closure it just demoted, so demoted items are not evaluated again as
            // starts.
            for (int i = 0; i < paragraphs.Count;)
            {
                var intro = paragraphs[i];
                // Here "intro" is the first numbered item of a possible list. The colon paragraph
                // that introduces it is found at prevIdx below.
                if (intro == null || intro.PreserveOriginalOutline ||
                    !IsHeadingCandidate(intro))
                {
                    i++;
                    continue;
                }
                // Empty paragraphs between the colon paragraph and the item are ignored. For
                // example, with colon-ended body text at 10, an empty paragraph at 11 and a
                // Heading3 "(1)" at 12, prevIdx is 10 and the chain starts at 12.
                int prevIdx = FindPreviousNonEmptyParagraphIndex(paragraphs, i);
                if (prevIdx < 0)
                {
                    i++;
                    continue;
                }
                var introPrev = paragraphs[prevIdx];
                if (!IsColonIntroducedListPrecedingBody(introPrev))
                {
                    i++;
                    continue;
                }
                // The level of the first item is the anchor. Items at this level must form one
                // increasing sequence, and deeper items join the chain only as nested children.
                int anchorLevel = intro.DetectedNumberLevel;
                // A level-1 Chinese-numeral or chapter-style item whose text reads as a title is
                // left as a real heading, even directly after a colon paragraph.
                if (IsStrongMainClauseHeadingAfterColon(intro))
                {
                    i++;
                    continue;
                }
                int closureEndExclusive;
                // The colon paragraph's index is passed so that the 80-paragraph scan window is
                // measured from it, not from the first item.
                List<int> chain = CollectColonIntroducedClosureDemotionIndices(
                    paragraphs, prevIdx, i, anchorLevel, out closureEndExclusive);
                if (chain.Count == 0)
                {
                    i++;
                    continue;
                }
                AutoFormatDiagnostics.LogRuleCChainSummary(prevIdx, paragraphs[prevIdx], chain);
                AutoFormatDiagnostics.LogColonIntroducedListClosure(
                    prevIdx, closureEndExclusive, anchorLevel, chain);
                AutoFormatDiagnostics.LogColonIntroducedListDemotion(chain);
                foreach (int idx in chain)
                {
                    var p = paragraphs[idx];
                    // Each index is checked again before demotion;
                    // DemoteHeadingCandidateToBodyList itself also skips preserved paragraphs.
                    if (p == null || !IsHeadingCandidate(p))
                    {
                        continue;
                    }
                    var from = p.Role;
                    DemoteHeadingCandidateToBodyList(p);
                    AutoFormatDiagnostics.LogHeadingRoleChange(idx, p, from, p.Role, "规则C");
                }
                // Resumes at the closure end, which can lie past trailing body paragraphs the tail
                // step accepted. If the closure end did not move past i, it resumes after the
                // highest chain index instead. Example: i = 12 and closure end 20 give i = 20.
                i = closureEndExclusive > i ? closureEndExclusive : chain[chain.Count - 1] + 1;
            }
        }
        /// <summary>
        /// 收集冒号段之后的引导性降级链，允许在冒号段与 (1) 段之间出现非标题正文段。
        /// </summary>
        private static List<int> CollectColonIntroducedClosureDemotionIndices(
            List<ParagraphAnalysis> paragraphs,
            int introIdx,
            int chainStartIdx,
            int anchorLevel,
            out int closureEndExclusive)
        {
            // A set is used because the main walk, the back-fill loop and the tail extension can
            // each add the same index.
            var demote = new HashSet<int>();
            closureEndExclusive = chainStartIdx;
            if (paragraphs == null || chainStartIdx < 0 || chainStartIdx >= paragraphs.Count)
            {
                return new List<int>();
            }
            // A value one below the chain start means nothing has been collected yet; the
            // terminator test only compares sequences once lastCollected reaches the chain start.
            int lastCollected = chainStartIdx - 1;
            int idx = chainStartIdx;
            // The scan is limited to 80 paragraphs after the colon paragraph. Example: colon at 10
            // in a 200-paragraph list gives scanLimit 91, and neither this walk nor the tail
            // extension looks at index 91 or beyond.
            int scanLimit = Math.Min(paragraphs.Count, introIdx + 1 + 80);
            while (idx < scanLimit)
            {
                while (idx < scanLimit && !IsNonEmptyParagraph(paragraphs[idx]))
                {
                    idx++;
                }
                if (idx >= scanLimit ||
                    IsColonClosureTerminatorHeading(
                    paragraphs, idx, chainStartIdx, anchorLevel, lastCollected))
                {
                    break;
                }
                var q = paragraphs[idx];
                // For a body paragraph in the chain, the walk may skip up to two body paragraphs
                // to reach the next item; otherwise the chain ends here.
                if (!IsHeadingCandidate(q))
                {
                    int nextHeadingIdx;
                    if (!TrySkipBodyGapBeforeNextListItem(
                        paragraphs, idx, scanLimit, chainStartIdx, anchorLevel, lastCollected,
                        out nextHeadingIdx))
                    {
                        break;
                    }
                    idx = nextHeadingIdx;
                    continue;
                }
                if (q.DetectedNumberLevel < anchorLevel)
                {
                    break;
                }
                // A deeper item is taken directly, because the terminator test above has already
                // confirmed it nests under a shallower candidate inside the closure.
                if (q.DetectedNumberLevel > anchorLevel)
                {
                    demote.Add(idx);
                    lastCollected = idx;
                    idx++;
                    continue;
                }
                // A same-level item starts a run of consecutive siblings; the run follows the
                // whole list and may include nested items it skipped over.
                List<int> narrower = CollectColonIntroducedNumberingChain(paragraphs, idx);
                if (narrower.Count == 0)
                {
                    break;
                }
                // The run is not bounded by the window, so indexes past scanLimit are dropped
                // here. lastCollected can then lie beyond the limit, which ends the loop.
                foreach (int j in narrower)
                {
                    if (j < scanLimit)
                    {
                        demote.Add(j);
                    }
                }
                lastCollected = narrower[narrower.Count - 1];
                idx = lastCollected + 1;
            }
            // Back-fill: every deeper candidate between the chain start and the last collected
            // index is added, including nested children that CollectColonIntroducedNumberingChain
            // skipped.
            for (int k = chainStartIdx; k <= lastCollected && k < scanLimit; k++)
            {
                var pk = paragraphs[k];
                if (pk == null || !IsHeadingCandidate(pk))
                {
                    continue;
                }
                if (pk.DetectedNumberLevel > anchorLevel)
                {
                    demote.Add(k);
                }
            }
            // The tail step can add more indexes to the same set, and it returns the exclusive end
            // of the closure.
            closureEndExclusive = ExtendColonClosureTail(
                paragraphs, chainStartIdx, anchorLevel, lastCollected, scanLimit, demote);
            // This guarantees an end past the chain start, so the caller's loop always moves
            // forward.
            if (closureEndExclusive <= chainStartIdx)
            {
                closureEndExclusive = Math.Max(chainStartIdx + 1, lastCollected + 1);
            }
            // Sorted ascending so that the caller's chain[chain.Count - 1] is the highest demoted
            // index.
            var result = new List<int>(demote);
            result.Sort();
            return result;
        }
        private static bool IsColonClosureTerminatorHeading(
            List<ParagraphAnalysis> paragraphs, int index,
            int chainStartIdx, int anchorLevel, int lastCollectedIdx)
        {
            // Returns true when the paragraph at index ends the colon-introduced chain. The checks
            // run in a fixed order: boundary, body, chain start, shallower level, foreign strong
            // pattern, orphaned deeper item, then sequence continuity.
            if (paragraphs == null || index < 0 || index >= paragraphs.Count)
            {
                return false;
            }
            var p = paragraphs[index];
            // A boundary is a preserved paragraph, a paragraph inside a container, or one whose
            // role is neither Unknown, BodyText, BodyList nor a heading (for example Skip or
            // TableOfContents). Callers skip empty paragraphs before calling this.
            if (IsColonListBoundary(p))
            {
                return true;
            }
            // A body paragraph never ends the chain here; callers decide on their own how many
            // body paragraphs they allow.
            if (p == null || !IsHeadingCandidate(p))
            {
                return false;
            }
            // 冒号链起始锚点就是编号项（常见：「……委员会应当具备：」后第一条即为 a.）
            // 不能按「level 已回到 anchorLevel」终止，否则 a. 之后的 b./c./(1) 永远无法进链。
            if (index == chainStartIdx)
            {
                return false;
            }
            int level = p.DetectedNumberLevel;
            if (level < anchorLevel)
            {
                return true;
            }
            var start = paragraphs[chainStartIdx];
            // A Chinese-numeral or chapter-style item with a different pattern from the chain
            // start ends the chain, even if it sits at the anchor level.
            if (IsStrongMainClausePattern(p.DetectedNumberPattern) &&
                !string.Equals(
                    p.DetectedNumberPattern,
                    start.DetectedNumberPattern,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // 更深层级的编号标题：链内找不到可嵌套的父候选时终止链。
            if (level > anchorLevel && !HasColonParentWithinClosure(paragraphs, index, chainStartIdx))
            {
                return true;
            }
            // An item that directly continues the last collected one always stays in the chain.
            if (lastCollectedIdx >= chainStartIdx &&
                IsNextConsecutiveNumberingParagraph(paragraphs, lastCollectedIdx, index))
            {
                return false;
            }
            // 同级编号：与已收集的链尾比较，不属于同一递增序列时终止。
            if (lastCollectedIdx >= chainStartIdx &&
                lastCollectedIdx < index &&
                level == anchorLevel)
            {
                // Example: after [2,2,4], the item [2,3,1] ends the chain because the prefix
                // differs, and [2,2,3] ends it because 3 is not greater than 4. [2,2,7] passes
                // this check and reaches the group test below. When the part counts differ, this
                // numeric check is skipped.
                var prev = paragraphs[lastCollectedIdx];
                // 严格校验编号数值连续性：前缀必须一致、末项必须大于链尾末项。
                int[] prevParts;
                int[] indexParts;
                if (prev != null &&
                    TryGetParagraphNumberParts(prev, out prevParts) &&
                    TryGetParagraphNumberParts(p, out indexParts) &&
                    prevParts.Length == indexParts.Length)
                {
                    for (int k = 0; k < indexParts.Length - 1; k++)
                    {
                        if (prevParts[k] != indexParts[k])
                        {
                            return true;
                        }
                    }
                    if (indexParts[indexParts.Length - 1] <=
                        prevParts[prevParts.Length - 1])
                    {
                        return true;
                    }
                }
                // An item that is not in the same group (same level and pattern, with parts on
                // both sides) and does not directly follow the chain tail ends the chain.
                if (prev != null &&
                    !IsSameNumberingSequenceGroup(prev, p) &&
                    !IsNextConsecutiveNumberingParagraph(paragraphs, lastCollectedIdx, index))
                {
                    return true;
                }
            }
            return false;
        }
        private static bool IsColonListBoundary(ParagraphAnalysis paragraph)
        {
            // Returns false for null, so callers treat a null entry as a body gap, not as a
            // boundary.
            return paragraph != null &&
                   (paragraph.PreserveOriginalOutline ||
                    paragraph.IsInsideContainer ||
                    (paragraph.Role != ParagraphRole.Unknown &&
                     paragraph.Role != ParagraphRole.BodyText &&
                     paragraph.Role != ParagraphRole.BodyList &&
                     !IsHeadingCandidate(paragraph)));
        }
        /// <summary>
        /// 判定冒号段之后，位置 index 的更深层级编号标题是否仍属于「冒号段下的列表链」：
        /// 向前找到层级更浅的候选标题，且当前段可视为其下的嵌套子项时才属于。
        /// </summary>
        private static bool HasColonParentWithinClosure(
            List<ParagraphAnalysis> paragraphs, int index, int chainStartIdx)
        {
            // Walks back toward the chain start. The first candidate shallower than the item
            // decides, through the nesting rule. Meeting a boundary first, or finding no shallower
            // candidate, means the item has no parent and ends the chain.
            ParagraphAnalysis candidate = paragraphs[index];
            for (int k = index - 1; k >= chainStartIdx; k--)
            {
                var q = paragraphs[k];
                if (IsColonListBoundary(q))
                {
                    return false;
                }
                if (q == null || !IsHeadingCandidate(q))
                {
                    continue;
                }
                if (q.DetectedNumberLevel < candidate.DetectedNumberLevel)
                {
                    return IsRuleCNestedSubHeadingToSkip(q, candidate);
                }
            }
            return false;
        }
        /// <summary>
        /// 收尾链中允许跳过的非编号正文段：从 gap 起向后扫 ≤3 个非空段；
        /// 遇到不终止链、且层级不低于锚点的编号标题时，
        /// 输出 <paramref name="nextHeadingIdx"/> 并返回 true；否则返回 false。
        /// </summary>
        private static bool TrySkipBodyGapBeforeNextListItem(
            List<ParagraphAnalysis> paragraphs, int bodyIdx, int scanLimit,
            int chainStartIdx, int anchorLevel, int lastCollectedIdx, out int nextHeadingIdx)
        {
            // Looks ahead from the first body paragraph, allowing at most two non-empty body
            // paragraphs. Example: body at 15 and 16 with an item at 17 returns 17. Body at 15, 16
            // and 17 with an item at 18 returns false.
            nextHeadingIdx = -1;
            if (paragraphs == null)
            {
                return false;
            }
            int look = bodyIdx;
            int gapSteps = 0;
            while (look < scanLimit && gapSteps <= 2)
            {
                while (look < scanLimit && !IsNonEmptyParagraph(paragraphs[look]))
                {
                    look++;
                }
                if (look >= scanLimit)
                {
                    return false;
                }
                if (IsColonListBoundary(paragraphs[look]))
                {
                    return false;
                }
                if (IsHeadingCandidate(paragraphs[look]))
                {
                    if (IsColonClosureTerminatorHeading(
                        paragraphs, look, chainStartIdx, anchorLevel, lastCollectedIdx))
                    {
                        return false;
                    }
                    // An item at the anchor level or deeper is accepted. A shallower item returns
                    // false, although the terminator test normally catches it first.
                    if (paragraphs[look].DetectedNumberLevel >= anchorLevel)
                    {
                        nextHeadingIdx = look;
                        return true;
                    }
                    return false;
                }
                gapSteps++;
                look++;
            }
            return false;
        }
        /// <summary>
        /// 冒号链收尾后的尾部填充：向后继续吸纳深层级编号与同级连续编号，
        /// 直到遇到终止标题、连续 3 个非标题段或其他层级的标题。
        /// </summary>
        private static int ExtendColonClosureTail(
            List<ParagraphAnalysis> paragraphs, int chainStartIdx, int anchorLevel,
            int lastCollectedIdx, int scanLimit, HashSet<int> demoteSet)
        {
            // When nothing was collected, lastCollectedIdx is the chain start minus one, so the
            // tail starts scanning at the chain start itself.
            if (paragraphs == null || lastCollectedIdx < 0 || demoteSet == null)
            {
                return lastCollectedIdx + 1;
            }
            int j = lastCollectedIdx + 1;
            int tailRun = 0;
            int guard = 0;
            // At most 30 iterations run, and empty paragraphs do not count toward the body run.
            while (j < scanLimit && guard++ < 30)
            {
                while (j < scanLimit && !IsNonEmptyParagraph(paragraphs[j])) { j++; }
                if (j >= scanLimit) { break; }
                if (IsColonClosureTerminatorHeading(
                    paragraphs, j, chainStartIdx, anchorLevel, lastCollectedIdx))
                {
                    break;
                }
                var q = paragraphs[j];
                if (!IsHeadingCandidate(q))
                {
                    tailRun++;
                    // A third body paragraph in a row ends the tail, and j is left pointing at it.
                    // Example: body paragraphs at 30, 31 and 32 with nothing else between give an
                    // end of 32, so the caller resumes at 32.
                    if (tailRun > 2) { break; }
                    j++;
                    continue;
                }
                tailRun = 0;
                // Deeper items are absorbed without a parent search here, because the terminator
                // test has already checked their nesting.
                if (q.DetectedNumberLevel > anchorLevel)
                {
                    demoteSet.Add(j);
                    lastCollectedIdx = j;
                    j++;
                    continue;
                }
                if (q.DetectedNumberLevel != anchorLevel)
                {
                    break;
                }
                List<int> narrower = CollectColonIntroducedNumberingChain(paragraphs, j);
                if (narrower.Count == 0)
                {
                    break;
                }
                foreach (int idx in narrower)
                {
                    if (idx < scanLimit)
                    {
                        demoteSet.Add(idx);
                    }
                }
                lastCollectedIdx = narrower[narrower.Count - 1];
                j = lastCollectedIdx + 1;
            }
            // Returns the larger of the scan position and one past the last collected index, so
            // the closure covers at least everything demoted.
            return Math.Max(j, lastCollectedIdx + 1);
        }
        /// <summary>
        /// 规则 A：从全部「编号标题候选」中按非标题文本质量过滤剔除。
        /// 判定使用 HeadingTextQualityFilter.TryGetNonTitleTextReason；
        /// 命中者降级为 BodyList，并记录降级种子。
        /// </summary>
        public static List<HeadingQualityDemotionSeed> ApplyHeadingTextQualityFilter(
            List<ParagraphAnalysis> paragraphs, FormatOptions options)
        {
            // Rule A: each non-preserved heading candidate is judged on the text rebuilt from its
            // literal. Candidates judged non-title are demoted to BodyList, and a seed is recorded
            // for each one.
            var seeds = new List<HeadingQualityDemotionSeed>();
            if (paragraphs == null)
            {
                return seeds;
            }
            AutoFormatDiagnostics.HeadingPhase("规则A逐段判定");
            for (int i = 0; i < paragraphs.Count; i++)
            {
                var p = paragraphs[i];
                if (p == null || p.IsEmpty)
                {
                    continue;
                }
                if (p.PreserveOriginalOutline)
                {
                    continue;
                }
                if (!IsHeadingCandidate(p))
                {
                    continue;
                }
                string originalText = p.Text ?? string.Empty;
                string reasonDecisionText = GetEffectiveNumberingText(p);
                // Text that is clearly body disables both exceptions below: the colon-heading keep
                // rule and the keep for long headings with siblings.
                bool clearlyBodyNumbered = IsClearlyBodyNumberedText(reasonDecisionText);
                // 符合冒号标题保留规则的编号标题直接保留为标题。
                if (!clearlyBodyNumbered
                    && HeadingColonRule.ShouldKeepColonEndingHeading(
                        reasonDecisionText, p.DetectedNumberPattern, p.DetectedNumberLevel))
                {
                    AutoFormatDiagnostics.LogRuleAQualityVerdict(
                        i, p, originalText, reasonDecisionText, false,
                        "KeepColonEndingNumberedHeading");
                    continue;
                }
                string reasonCode;
                // The value 35 is passed unchanged to the filter, and the same value is used in
                // HasStableSameParentHeading and IsStrongMainClauseHeadingAfterColon, so all three
                // judgments use the same setting.
                bool isNonTitle = HeadingTextQualityFilter.TryGetNonTitleTextReason(
                    reasonDecisionText,
                    p.DetectedNumberPattern,
                    35,
                    out reasonCode);
                // 仅因过长被判为非标题、但有同父级连续兄弟标题的段落，保留为标题。
                if (isNonTitle
                    && !clearlyBodyNumbered
                    && reasonCode.StartsWith("TooLong(", StringComparison.Ordinal)
                    && HasStableSameParentHeading(paragraphs, i))
                {
                    isNonTitle = false;
                    reasonCode = "KeepLongHeadingWithSameParentSequence";
                }
                AutoFormatDiagnostics.LogRuleAQualityVerdict(
                    i, p, originalText, reasonDecisionText, isNonTitle, reasonCode);
                if (!isNonTitle)
                {
                    continue;
                }
                var origRole = p.Role;
                int[] seedParts;
                TryGetParagraphNumberParts(p, out seedParts);
                seeds.Add(new HeadingQualityDemotionSeed
                {
                    ParagraphIndex = i,
                    RuleId = RuleIdNonTitleText,
                    HeadingRole = origRole,
                    PatternId = p.DetectedNumberPattern,
                    NumberParts = seedParts,
                    ReasonCode = reasonCode
                });
                AutoFormatDiagnostics.LogQualitySeed(i, p, RuleIdNonTitleText, reasonCode);
                // Demotes to BodyList, not to BodyText as the colon-ending step does.
                DemoteHeadingCandidateToBodyList(p);
                AutoFormatDiagnostics.LogHeadingRoleChange(i, p, origRole, p.Role, "规则A");
            }
            return seeds;
        }
        private static bool IsClearlyBodyNumberedText(string text)
        {
            // True when any one of the three body-text tests matches.
            return HeadingTextQualityFilter.IsObligationStatementText(text)
                || HeadingTextQualityFilter.IsSensitiveInfoLine(text)
                || HeadingTextQualityFilter.IsSignatureRelatedHeadingText(text);
        }
        private static bool HasStableSameParentHeading(
            List<ParagraphAnalysis> paragraphs, int index)
        {
            // Searches backward, then forward, at most 128 paragraphs away. In each direction the
            // first candidate at the same or a shallower level decides. It counts only if it is in
            // the same group, has the same prefix and a last part that differs by exactly 1, is
            // not clearly body text, and is either judged a title or rejected only for TooLong.
            // Example: [3,2] with a neighbour [3,1] returns true.
            var p = paragraphs[index];
            int[] parts;
            if (!TryGetParagraphNumberParts(p, out parts))
            {
                return false;
            }
            foreach (int step in new[] { -1, 1 })
            {
                for (int j = index + step; j >= 0 && j < paragraphs.Count; j += step)
                {
                    if (Math.Abs(j - index) > 128)
                    {
                        break;
                    }
                    var other = paragraphs[j];
                    if (other == null || other.IsEmpty)
                    {
                        continue;
                    }
                    // A body paragraph is skipped, but a preserved non-candidate (such as an
                    // outline level 5–9 paragraph) stops the search in that direction.
                    if (!IsHeadingCandidate(other))
                    {
                        if (!other.PreserveOriginalOutline)
                        {
                            continue;
                        }
                        break;
                    }
                    // Deeper candidates are children of p or of a sibling, so they are passed
                    // over.
                    if (other.DetectedNumberLevel > p.DetectedNumberLevel)
                    {
                        continue;
                    }
                    if (other.DetectedNumberLevel < p.DetectedNumberLevel ||
                        !IsSameNumberingSequenceGroup(p, other))
                    {
                        break;
                    }
                    int[] otherParts;
                    if (!TryGetParagraphNumberParts(other, out otherParts) ||
                        parts.Length != otherParts.Length)
                    {
                        break;
                    }
                    bool prefixSame = true;
                    for (int k = 0; k < parts.Length - 1; k++)
                    {
                        if (parts[k] != otherParts[k])
                        {
                            prefixSame = false;
                        }
                    }
                    if (!prefixSame ||
                        Math.Abs(parts[parts.Length - 1] - otherParts[otherParts.Length - 1]) != 1)
                    {
                        break;
                    }
                    string otherText = GetEffectiveNumberingText(other);
                    if (IsClearlyBodyNumberedText(otherText))
                    {
                        break;
                    }
                    string reason;
                    if (HeadingTextQualityFilter.TryGetNonTitleTextReason(
                            otherText, other.DetectedNumberPattern,
                            35, out reason) &&
                        !reason.StartsWith("TooLong(", StringComparison.Ordinal))
                    {
                        break;
                    }
                    return true;
                }
            }
            return false;
        }
        public static void ApplyConsecutiveNumberingQualityDemotion(
            List<ParagraphAnalysis> paragraphs,
            List<HeadingQualityDemotionSeed> qualitySeeds)
        {
            ApplyColonIntroducedListDemotion(paragraphs);
        }
        private static int FindPreviousNonEmptyParagraphIndex(
            List<ParagraphAnalysis> paragraphs, int index)
        {
            // Returns -1 when index is 0 or when every earlier paragraph is null or empty.
            if (paragraphs == null || index <= 0)
            {
                return -1;
            }
            for (int i = index - 1; i >= 0; i--)
            {
                if (IsNonEmptyParagraph(paragraphs[i]))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// 规则 C 的「引入列表」：末尾为冒号、未识别为编号标题的正文段落。
        /// </summary>
        private static bool IsColonIntroducedListPrecedingBody(ParagraphAnalysis p)
        {
            // Allows Unknown, BodyText and other unlisted roles. A colon-ended BodyList paragraph
            // therefore never introduces a rule C list.
            if (p == null || p.IsEmpty || p.PreserveOriginalOutline)
            {
                return false;
            }
            if (IsHeadingCandidate(p))
            {
                return false;
            }
            if (p.Role == ParagraphRole.Skip ||
                p.Role == ParagraphRole.BodyList)
            {
                return false;
            }
            if (p.Role == ParagraphRole.TableOfContents)
            {
                return false;
            }
            if (p.Role == ParagraphRole.Title || p.Role == ParagraphRole.Subtitle)
            {
                return false;
            }
            return HeadingTextQualityFilter.EndsWithColon(p.Text);
        }
        /// <summary>
        /// 冒号段后的一级强主条款标题（中文数字 / 章节类编号、非冒号结尾、文本像标题）不作为列表链起点。
        /// </summary>
        private static bool IsStrongMainClauseHeadingAfterColon(ParagraphAnalysis paragraph)
        {
            // All four conditions must hold: level 1, a strong pattern, text that does not end
            // with a colon, and text the filter does not judge likely non-title.
            if (paragraph == null || paragraph.DetectedNumberLevel != 1)
            {
                return false;
            }
            if (!IsStrongMainClausePattern(paragraph.DetectedNumberPattern))
            {
                return false;
            }
            string text = (paragraph.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text) || HeadingTextQualityFilter.EndsWithColon(text))
            {
                return false;
            }
            return !HeadingTextQualityFilter.IsLikelyNonTitleText(text, paragraph.DetectedNumberPattern, 35);
        }
        /// <summary>
        /// 强主条款编号：中文数字编号（chinese_ideographic）与章节类编号（chapter_*）。
        /// </summary>
        private static bool IsStrongMainClausePattern(string patternId)
        {
            // Case-insensitive: "chinese_ideographic" exactly, or any id starting with "chapter_".
            if (string.IsNullOrWhiteSpace(patternId))
            {
                return false;
            }
            if (string.Equals(patternId, "chinese_ideographic",
                StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (patternId.StartsWith("chapter_", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 从起始段向后收集连续「编号递增」标题（中间允许穿插非编号、非空正文段落与嵌套子标题）。
        /// </summary>
        private static List<int> CollectColonIntroducedNumberingChain(
            List<ParagraphAnalysis> paragraphs, int startIndex)
        {
            // The walk is not limited by the closure's window, and it skips any number of body
            // paragraphs. Example: (1) at 20, body at 21, nested (a) at 22 and (2) at 23 give [20,
            // 23]; a following (4) at 25 ends the walk.
            var list = new List<int>();
            if (paragraphs == null || startIndex < 0 || startIndex >= paragraphs.Count)
            {
                return list;
            }
            if (!IsHeadingCandidate(paragraphs[startIndex]))
            {
                return list;
            }
            list.Add(startIndex);
            int prevNumberedIdx = startIndex;
            int look = startIndex + 1;
            while (look < paragraphs.Count)
            {
                while (look < paragraphs.Count && !IsNonEmptyParagraph(paragraphs[look]))
                {
                    look++;
                }
                if (look >= paragraphs.Count)
                {
                    break;
                }
                var lk = paragraphs[look];
                if (IsColonListBoundary(lk))
                {
                    break;
                }
                if (!IsHeadingCandidate(lk))
                {
                    AutoFormatDiagnostics.LogRuleCSkipBody(
                        look, paragraphs[look], startIndex);
                    look++;
                    continue;
                }
                var prevInChain = paragraphs[prevNumberedIdx];
                // Nesting is judged against the latest item in the chain, not against the start,
                // so children under (2) are tested against (2).
                if (IsRuleCNestedSubHeadingToSkip(prevInChain, lk))
                {
                    // 规则 C 引导链内的更深层级编号标题（如 (1) 下的 (a)(b)(c)）：
                    // 视为父项下方的嵌套项，跳过而不打断链。
                    AutoFormatDiagnostics.LogRuleCSkipNestedHeading(look, lk, startIndex, prevNumberedIdx);
                    look++;
                    continue;
                }
                if (!IsSameNumberingSequenceGroup(prevInChain, lk))
                {
                    break;
                }
                if (!IsNextConsecutiveNumberingParagraph(paragraphs, prevNumberedIdx, look))
                {
                    break;
                }
                list.Add(look);
                prevNumberedIdx = look;
                look++;
            }
            return list;
        }
        /// <summary>
        /// 规则 C 链内：把更深层级编号标题视为「嵌套在父项下方的子项」而不是新链起点。
        /// 判定：候选 cur 与链尾 prev 不同组、层级深于 prev、非强主条款编号；
        /// 若两者均为阿拉伯多级编号，则 cur 须以 prev 的编号为前缀。
        /// </summary>
        private static bool IsRuleCNestedSubHeadingToSkip(
            ParagraphAnalysis chainLast, ParagraphAnalysis candidate)
        {
            // Example: chain tail [2,1] (Arabic depth 2) with candidate [2,1,3] returns true,
            // while candidate [2,2,1] returns false. A deeper candidate that is not Arabic-nested,
            // or has depth 1, counts as nested without any prefix check.
            if (chainLast == null || candidate == null)
            {
                return false;
            }
            // 同组（同 Pattern + 同级）直接接续，不进入嵌套语义。
            if (IsSameNumberingSequenceGroup(chainLast, candidate))
            {
                return false;
            }
            if (candidate.DetectedNumberLevel <= chainLast.DetectedNumberLevel)
            {
                return false;
            }
            if (candidate.PreserveOriginalOutline)
            {
                return false;
            }
            if (IsStrongMainClausePattern(candidate.DetectedNumberPattern))
            {
                return false;
            }
            int depth;
            if (!DocumentLevelMapInferrer.IsArabicNested(candidate.DetectedNumberPattern, out depth))
            {
                return true;
            }
            if (depth <= 1)
            {
                return true;
            }
            int prevDepth;
            if (!DocumentLevelMapInferrer.IsArabicNested(chainLast.DetectedNumberPattern, out prevDepth) ||
                !TryGetParagraphNumberParts(chainLast, out int[] prevParts) ||
                !TryGetParagraphNumberParts(candidate, out int[] candidateParts) ||
                prevParts.Length >= candidateParts.Length)
            {
                return false;
            }
            for (int k = 0; k < prevParts.Length; k++)
            {
                if (prevParts[k] != candidateParts[k])
                {
                    return false;
                }
            }
            return true;
        }
        private static bool IsNonEmptyParagraph(ParagraphAnalysis p)
        {
            return p != null && !p.IsEmpty;
        }
        private static bool IsSameNumberingSequenceGroup(ParagraphAnalysis a, ParagraphAnalysis b)
        {
            // The values of the parts are not compared. Two paragraphs are in the same group when
            // they have the same level, the same pattern ignoring case, and non-empty parts on
            // both sides.
            if (a == null || b == null)
            {
                return false;
            }
            if (a.DetectedNumberLevel != b.DetectedNumberLevel)
            {
                return false;
            }
            if (!string.Equals(a.DetectedNumberPattern, b.DetectedNumberPattern,
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            int[] aParts;
            if (!TryGetParagraphNumberParts(a, out aParts))
            {
                return false;
            }
            int[] bParts;
            if (!TryGetParagraphNumberParts(b, out bParts))
            {
                return false;
            }
            return aParts != null && bParts != null &&
                   aParts.Length > 0 && bParts.Length > 0;
        }
        /// <summary>
        /// current 是否直接紧跟 previous（同级、pattern 相同、前缀一致、末位恰好 +1）。
        /// </summary>
        private static bool IsNextConsecutiveNumberingParagraph(
            List<ParagraphAnalysis> paragraphs, int previousIndex, int currentIndex)
        {
            // The indexes must be valid, since they are used without bounds checks. Example: [1,4]
            // followed by [1,5] gives true, [1,4] followed by [2,1] gives false, and [3] followed
            // by [4] gives true.
            var previous = paragraphs[previousIndex];
            var current = paragraphs[currentIndex];
            if (previous == null || current == null)
            {
                return false;
            }
            if (previous.DetectedNumberLevel != current.DetectedNumberLevel)
            {
                return false;
            }
            if (!string.Equals(previous.DetectedNumberPattern, current.DetectedNumberPattern,
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            int[] previousParts;
            if (!TryGetParagraphNumberParts(previous, out previousParts))
            {
                return false;
            }
            int[] currentParts;
            if (!TryGetParagraphNumberParts(current, out currentParts))
            {
                return false;
            }
            if (previousParts == null || currentParts == null ||
                previousParts.Length == 0 || currentParts.Length == 0)
            {
                return false;
            }
            if (previousParts.Length != currentParts.Length)
            {
                return false;
            }
            for (int i = 0; i < previousParts.Length - 1; i++)
            {
                if (previousParts[i] != currentParts[i])
                {
                    return false;
                }
            }
            return currentParts[currentParts.Length - 1] == previousParts[previousParts.Length - 1] + 1;
        }
        /// <summary>
        /// 取段落编号 parts：优先 DetectedNumberParts，
        /// 否则从文本经 NumberingPatternMatcher 提取。
        /// </summary>
        private static bool TryGetParagraphNumberParts(ParagraphAnalysis p, out int[] parts)
        {
            // Stored parts are preferred. Otherwise the parts are extracted from the text rebuilt
            // from the literal, which lets paragraphs numbered through a Word list label be
            // compared too.
            parts = null;
            if (p == null)
            {
                return false;
            }
            if (p.DetectedNumberParts != null && p.DetectedNumberParts.Length > 0)
            {
                parts = p.DetectedNumberParts;
                return true;
            }
            return NumberingPatternMatcher.TryExtractNumberParts(GetEffectiveNumberingText(p), out parts);
        }
        /// <summary>
        /// 标题候选降级为正文列表段落（BodyList）；保留原大纲的段落不变。
        /// </summary>
        private static void DemoteHeadingCandidateToBodyList(ParagraphAnalysis p)
        {
            if (p == null || p.PreserveOriginalOutline)
            {
                return;
            }
            p.Role = ParagraphRole.BodyList;
        }
        public static ParagraphRole MapLevelToHeadingRole(int level)
        {
            // Any level outside 1–4, including 0 or a negative value, maps to BodyText. Callers in
            // this class pass Math.Min(level, 4), so in practice only a non-positive level reaches
            // the default here.
            switch (level)
            {
                case 1: return ParagraphRole.Heading1;
                case 2: return ParagraphRole.Heading2;
                case 3: return ParagraphRole.Heading3;
                case 4: return ParagraphRole.Heading4;
                default: return ParagraphRole.BodyText;
            }
        }
        /// <summary>
        /// 内部名保留，实际执行规则 C（冒号引导列表降级）。
        /// </summary>
        public static void DemoteConsecutiveSamePatternCandidates(List<ParagraphAnalysis> paragraphs)
        {
            ApplyColonIntroducedListDemotion(paragraphs);
        }
        public static bool IsHeadingCandidate(ParagraphAnalysis p)
        {
            // Only Heading1–Heading4 count. Title, Subtitle and the outline-level 5–9 role do not.
            return p != null &&
                   (p.Role == ParagraphRole.Heading1 ||
                    p.Role == ParagraphRole.Heading2 ||
                    p.Role == ParagraphRole.Heading3 ||
                    p.Role == ParagraphRole.Heading4);
        }
        /// <summary>
        /// Cover-related roles are delegated to CoverDetector; the other excluded roles are listed
        /// explicitly.
        /// </summary>
        public static bool IsExcludedFromHeadingNumbering(ParagraphRole role)
        {
            if (role == ParagraphRole.Title || role == ParagraphRole.Subtitle)
            {
                return true;
            }
            if (role == ParagraphRole.TableOfContents)
            {
                return true;
            }
            if (role == ParagraphRole.BrandPage)
            {
                return true;
            }
            return CoverDetector.IsCoverRelatedRole(role);
        }
        public static bool HasBodyBetween(List<ParagraphAnalysis> paragraphs, int startIndex, int endIndex)
        {
            // Both bounds are exclusive: start 3 and end 7 check 4, 5 and 6. Any non-empty
            // paragraph that is not a heading candidate, including an Unknown one, counts as body.
            if (paragraphs == null)
            {
                return false;
            }
            for (int k = startIndex + 1; k < endIndex; k++)
            {
                var mid = paragraphs[k];
                if (mid == null || mid.IsEmpty)
                {
                    continue;
                }
                if (!IsHeadingCandidate(mid))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 对识别出的标题候选做封顶：超过 maxLevel 的降级为正文（BodyText）。
        /// 层级优先使用编号识别结果 DetectedNumberLevel，无法判定时回退到角色映射。
        /// </summary>
        public static void ApplyMaxHeadingLevelCap(List<ParagraphAnalysis> paragraphs, int maxLevel)
        {
            // maxLevel is clamped to 1–4. The level comes from DetectedNumberLevel when it is
            // positive, otherwise from the role. Example: maxLevel 3 with DetectedNumberLevel 5 on
            // a Heading4 paragraph sets BodyText.
            if (paragraphs == null)
            {
                return;
            }
            if (maxLevel < 1)
            {
                maxLevel = 1;
            }
            if (maxLevel > 4)
            {
                maxLevel = 4;
            }
            for (int i = 0; i < paragraphs.Count; i++)
            {
                var p = paragraphs[i];
                if (p == null)
                {
                    continue;
                }
                if (p.PreserveOriginalOutline)
                {
                    continue;
                }
                if (!IsHeadingCandidate(p))
                {
                    continue;
                }
                int level = p.DetectedNumberLevel > 0
                    ? p.DetectedNumberLevel
                    : GetHeadingLevel(p.Role);
                if (level > maxLevel)
                {
                    AutoFormatDiagnostics.LogMaxLevelCap(i, p, maxLevel);
                    p.Role = ParagraphRole.BodyText;
                }
            }
        }
        /// <summary>
        /// Returns 0 for any non-heading role, so a candidate without a numbering level is never
        /// demoted by the cap.
        /// </summary>
        public static int GetHeadingLevel(ParagraphRole role)
        {
            switch (role)
            {
                case ParagraphRole.Heading1: return 1;
                case ParagraphRole.Heading2: return 2;
                case ParagraphRole.Heading3: return 3;
                case ParagraphRole.Heading4: return 4;
                default: return 0;
            }
        }
        private static void LogSuspectNumberingMisses(List<ParagraphAnalysis> paragraphs)
        {
            // Runs only in verbose mode. It counts unmatched paragraphs that either carry Word
            // list numbering or have a heading-like original style name, without changing any
            // paragraph.
            if (!AutoFormatDiagnostics.IsVerbose || paragraphs == null)
            {
                return;
            }
            AutoFormatDiagnostics.HeadingPhase("编号未命中排查");
            int suspects = 0;
            for (int i = 0; i < paragraphs.Count; i++)
            {
                var p = paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(p.DetectedNumberPattern))
                {
                    continue;
                }
                // Role 已被明确排除条例（如 TOC/标题/封面）的段落属于正常行为，不算可疑
                if (p.Role == ParagraphRole.TableOfContents
                    || IsExcludedFromHeadingNumbering(p.Role))
                {
                    continue;
                }
                string wordListLabel;
                if (TryReadWordListLabel(p, out wordListLabel))
                {
                    AutoFormatDiagnostics.LogNumberingMissSuspect(
                        i, p, "WordListLabel", string.IsNullOrEmpty(wordListLabel) ? "(空)" : wordListLabel);
                    suspects++;
                    continue;
                }
                // 样式名包含「标题/Heading」但编号未匹配 Pattern
                var origStyle = p.OriginalStyleName ?? string.Empty;
                if (origStyle.IndexOf("标题", StringComparison.Ordinal) >= 0
                    || origStyle.IndexOf("Heading", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AutoFormatDiagnostics.LogNumberingMissSuspect(
                        i, p, "OrigStyleHeading", origStyle);
                    suspects++;
                }
            }
            AutoFormatDiagnostics.HeadingDetail(
                "编号未命中排查共 " + suspects + " 段");
        }
        private static bool TryMatchParagraphNumbering(
            ParagraphAnalysis p, out NumberingMatch match, out string wordListLabel)
        {
            // The text match is tried first. On the list-label path, match is overwritten with the
            // result for the rebuilt text, and wordListLabel is set only when that second match
            // succeeds.
            match = NumberingPatternMatcher.Match(p.Text ?? string.Empty);
            wordListLabel = null;
            if (match.IsMatch)
            {
                return true;
            }
            string listLabel;
            if (!TryReadWordListLabel(p, out listLabel) ||
                string.IsNullOrWhiteSpace(listLabel))
            {
                return false;
            }
            string textFromLabel = NumberingPatternMatcher.BuildTextForNumberingMatchFromListLabel(
                listLabel, p.Text);
            match = NumberingPatternMatcher.Match(textFromLabel);
            if (!match.IsMatch)
            {
                return false;
            }
            wordListLabel = listLabel.Trim();
            return true;
        }
        private static string GetEffectiveNumberingText(ParagraphAnalysis p)
        {
            if (p == null)
            {
                return string.Empty;
            }
            // The detected literal is combined with the paragraph text, so judgments on numbered
            // text see the same number the matcher used.
            return NumberingPatternMatcher.BuildTextForNumberingMatchFromListLabel(
                p.DetectedNumberLiteral, p.Text);
        }
        private static bool TryReadWordListLabel(ParagraphAnalysis p, out string listLabel)
        {
            listLabel = null;
            if (p == null || p.Paragraph == null)
            {
                return false;
            }
            // Calls into the Word object model can throw. A failure anywhere reads as "not
            // list-numbered", except for a failure on ListString alone, which still returns true
            // with a placeholder label that is then fed to the matcher.
            try
            {
                var listFormat = p.Paragraph.Range.ListFormat;
                if (listFormat == null || listFormat.ListType == WdListType.wdListNoNumbering)
                {
                    return false;
                }
                try
                {
                    listLabel = listFormat.ListString;
                }
                catch
                {
                    listLabel = "(ListString不可用)";
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        public static void DemoteHeadingCandidateToBodyText(ParagraphAnalysis p, int listIndex)
        {
            // Besides setting BodyText, this clears pattern, literal and level, so sequence and
            // nesting checks no longer treat the paragraph as numbered. listIndex is used only for
            // the log entry.
            if (p == null || p.PreserveOriginalOutline)
            {
                return;
            }
            if (!IsHeadingCandidate(p))
            {
                return;
            }
            var origRole = p.Role;
            p.Role = ParagraphRole.BodyText;
            p.DetectedNumberPattern = null;
            p.DetectedNumberLiteral = null;
            p.DetectedNumberLevel = 0;
            AutoFormatDiagnostics.LogHeadingRoleChange(
                listIndex, p, origRole, ParagraphRole.BodyText, "落款区收尾");
        }
    }
}
