/*
 * Writes test-mode diagnostic lines for the AutoFormat pipeline through LogHelper.Info: heading
 * inference, number stripping, cover, table of contents, body title and paragraph formatting, each
 * line prefixed by one of the tag constants. Every public logging method begins with a check of
 * IsVerbose or IsDetailVerbose, directly or through a filter predicate, and returns without
 * building any string when test mode is off. Callers pass ParagraphAnalysis objects with their
 * position in the analysis list; lines pair that ListIdx with p.Index (WordIdx), which is also the
 * index used to fetch the live Word paragraph through StyleApplier. Predicates such as
 * ShouldTraceParagraph and ShouldLogBodyStyleApplyDetail choose which paragraphs get per-paragraph
 * detail, and PreviewText flattens every quoted text onto one line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Common
{
    /// <summary>
    /// AutoFormat 测试/开发模式分段日志工具类。
    /// 目标：把标题识别阶段的推断逻辑按段落粒度输出，便于定位问题。
    /// 开关：AiDiagnostics.IsTestMode() / mode=test；段落格式明细与快照与之同源。
    /// </summary>
    public static class AutoFormatDiagnostics
    {
        /// <summary>
        /// Each tag constant prefixes every line written by its family of methods, so one family
        /// can be picked out of the shared LogHelper output by searching for the tag; the
        /// style-application, rule and STYLEREF lines also carry HeadingTag because they are
        /// written through HeadingDetail.
        /// </summary>
        public const string HeadingTag = "[AutoFormat][标题推理]";
        public const string StripTag = "[AutoFormat][编号剥离]";
        public const string CoverTag = "[AutoFormat][封面]";
        public const string TocTag = "[AutoFormat][目录]";
        public const string BodyTitleTag = "[AutoFormat][正文标题]";
        public const string CoverSectionBreakTag = "[AutoFormat][封面末分节]";
        public const string ParagraphFormatTag = "[AutoFormat][段落格式]";

        /// <summary>是否需要输出详细日志（与 AiDiagnostics.IsTestMode 同源：mode=test 关键步骤）。</summary>
        public static bool IsVerbose => AiDiagnostics.IsTestMode();

        /// <summary>逐段明细与列表格式快照（与 IsVerbose 同源）。</summary>
        public static bool IsDetailVerbose => IsVerbose;

        /// <summary>明细日志（如 StyleRef 校正）。</summary>
        public static void HeadingDetailVerbose(string message)
        {
            // HeadingDetail repeats the IsVerbose check; IsDetailVerbose currently equals
            // IsVerbose, so both gates pass or fail together, and this outer check is where a
            // narrower detail switch would take effect.
            if (!IsDetailVerbose) return;
            HeadingDetail(message);
        }

        /// <summary>
        /// Writes one cover-section-break line; LogFrontMatterApplySummary routes its summary
        /// through here, so that summary also carries CoverSectionBreakTag.
        /// </summary>
        public static void CoverSectionBreakInfo(string message)
        {
            if (!IsVerbose) return;
            // Tag and message are joined by a single space; all the detail methods in this class
            // share this tag-space-message layout.
            LogHelper.Info(CoverSectionBreakTag + " " + (message ?? string.Empty));
        }

        /// <summary>
        /// Collapses the front-matter anchoring outcome into one line: section count, whether the
        /// cover and TOC trailing section breaks were inserted, how many empty paragraphs were
        /// removed in each gap, then four anchors. Each anchor prints its range start (the cover
        /// date a half-open [start,end) range) with its section number, or (无) when its has* flag
        /// is false, in which case its numeric arguments are not printed.
        /// </summary>
        public static void LogFrontMatterApplySummary(bool coverSectionInserted, bool tocEndSectionInserted, int coverGapEmptyRemoved, int bodyAboveEmptyRemoved, int documentSectionCount, bool hasCoverDate, int coverDateRangeStart, int coverDateRangeEnd, int coverDateSec, bool hasTocHeader, int tocHeaderRangeStart, int tocHeaderSec, bool hasTocLast, int tocLastRangeEnd, int tocLastSec, bool hasBodyTitle, int bodyTitleRangeStart, int bodyTitleSec)
        {
            // Checked here as well as in CoverSectionBreakInfo so the long concatenation below is
            // never built outside test mode. Example: hasCoverDate true with 120, 135 and section
            // 1 prints "编制日期=[120,135) Sec=1".
            if (!IsVerbose) return;
            CoverSectionBreakInfo(
                "前辅文锚点·汇总 | 文档节数=" + documentSectionCount
                + " | 封面末分节=" + coverSectionInserted
                + " | 目录末分节=" + tocEndSectionInserted
                + " | 封面→目录删空=" + coverGapEmptyRemoved
                + " | 目录末→正文删空=" + bodyAboveEmptyRemoved
                + " | 编制日期=" + (hasCoverDate ? "[" + coverDateRangeStart + "," + coverDateRangeEnd + ") Sec=" + coverDateSec : "(无)")
                + " | 目录标题=" + (hasTocHeader ? "Start=" + tocHeaderRangeStart + " Sec=" + tocHeaderSec : "(无)")
                + " | 目录末条End=" + (hasTocLast ? tocLastRangeEnd + " Sec=" + tocLastSec : "(无)")
                + " | 正文标题=" + (hasBodyTitle ? "Start=" + bodyTitleRangeStart + " Sec=" + bodyTitleSec : "(无)"));
        }

        /// <summary>
        /// Phase lines wrap the title in ===== markers so phase boundaries stand out among detail
        /// lines; a null title leaves an empty gap between the markers.
        /// </summary>
        public static void HeadingPhase(string phaseTitle)
        {
            if (!IsVerbose) return;
            LogHelper.Info(HeadingTag + " ===== " + phaseTitle + " =====");
        }

        /// <summary>
        /// Every heading-phase detail goes through here, including the style-application, rule
        /// A/B/C, level-map and live-state lines.
        /// </summary>
        public static void HeadingDetail(string message)
        {
            if (!IsVerbose) return;
            LogHelper.Info(HeadingTag + " " + message);
        }

        /// <summary>
        /// Lines about stripping numbers from paragraph text carry StripTag; no other method in
        /// this class writes with it.
        /// </summary>
        public static void StripDetail(string message)
        {
            if (!IsVerbose) return;
            LogHelper.Info(StripTag + " " + message);
        }

        /// <summary>
        /// Unlike HeadingPhase, a null title is printed as "-".
        /// </summary>
        public static void ParagraphFormatPhase(string phaseTitle)
        {
            if (!IsDetailVerbose) return;
            LogHelper.Info(ParagraphFormatTag + " ===== " + (phaseTitle ?? "-") + " =====");
        }

        /// <summary>
        /// Format-detail lines from LogParagraphFormatSurvey and LogParagraphFormatSnapshot come
        /// through here under ParagraphFormatTag.
        /// </summary>
        public static void ParagraphFormatDetail(string message)
        {
            if (!IsDetailVerbose) return;
            LogHelper.Info(ParagraphFormatTag + " " + (message ?? string.Empty));
        }

        /// <summary>
        /// Logs which style key a paragraph received; ListIdx is the caller's list position and
        /// WordIdx is p.Index, so the two numbers identify the same paragraph in different
        /// numberings and can differ. The list strings before and after are capped at 16
        /// characters.
        /// </summary>
        public static void LogApplyStyleVerdict(
            int listIndex,
            ParagraphAnalysis p,
            ParagraphRole role,
            string styleKey,
            string liveStyleBefore,
            string listStringBefore,
            string listStringAfter,
            bool removedOldList)
        {
            // A null paragraph suppresses the whole line instead of printing placeholder fields.
            if (!IsDetailVerbose || p == null) return;
            HeadingDetail(
                "套用样式 | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | Role=" + role
                + " | StyleKey=" + (styleKey ?? "-")
                + " | 原Word样式=" + (liveStyleBefore ?? "-")
                + " | 清除旧列表=" + removedOldList
                + " | ListString前=" + PreviewText(listStringBefore, 16)
                + " | ListString后=" + PreviewText(listStringAfter, 16)
                + " | Text=" + PreviewText(p.Text));
        }

        /// <summary>
        /// Records a role rewrite made by signature (落款) handling as before→after with the reason;
        /// the detected pattern prints as "-" when none was found.
        /// </summary>
        public static void LogSignatureOverride(
            int listIndex,
            ParagraphAnalysis p,
            ParagraphRole roleBefore,
            ParagraphRole roleAfter,
            string reason)
        {
            if (!IsDetailVerbose || p == null) return;
            HeadingDetail(
                "落款覆盖 | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | " + roleBefore + "→" + roleAfter
                + " | 原因=" + (reason ?? "-")
                + " | Pattern=" + (p.DetectedNumberPattern ?? "-")
                + " | Text=" + PreviewText(p.Text));
        }

        /// <summary>
        /// A null options object is replaced by a fresh FormatOptions, so the line then shows
        /// default option values rather than failing.
        /// </summary>
        public static void LogHeadingDetectBegin(FormatOptions options)
        {
            if (!IsVerbose) return;
            if (options == null) options = new FormatOptions();
            HeadingPhase("开始 TitleDetector");
            // The current AiDiagnostics mode is printed alongside the options that shape heading
            // detection.
            HeadingDetail(
                "MaxHeadingLevel=" + options.MaxHeadingLevel
                + " | UnifyHeadingNumbering=" + options.UnifyHeadingNumbering
                + " | AnalyzeExistingOutline=" + options.AnalyzeExistingOutline
                + " | AiDiagnostics.mode=" + AiDiagnostics.GetMode());
        }

        /// <summary>
        /// Prints two views of the pattern-to-level map: the ordered chain of pattern ids with
        /// their levels, then one line per map entry. Example: ordered ids [a, b] with map {a→1}
        /// give "a(L1) → b(L0)", because TryGetValue yields 0 for a missing id.
        /// </summary>
        public static void LogInferredLevelMap(Dictionary<string, int> levelMap, IList<string> orderedPatternIds)
        {
            if (!IsVerbose) return;
            HeadingPhase("DocumentLevelMapInferrer 结果");
            // The chain is built only for a non-empty id list; a null or empty list goes straight
            // to the map listing.
            if (orderedPatternIds != null && orderedPatternIds.Count > 0)
            {
                StringBuilder chain = new StringBuilder();
                for (int i = 0; i < orderedPatternIds.Count; i++)
                {
                    if (i > 0) chain.Append(" → ");
                    string pid = orderedPatternIds[i];
                    // Declared inside the loop, so with a null map every id shows L0 and no
                    // earlier id's level carries over.
                    int lv = 0;
                    if (levelMap != null) levelMap.TryGetValue(pid, out lv);
                    chain.Append(pid).Append("(L").Append(lv).Append(')');
                }
                HeadingDetail("占槽顺序: " + chain);
            }
            // The chain is printed even when the map is empty; this branch then notes that no
            // numbered pattern id exists and skips the per-entry listing.
            if (levelMap == null || levelMap.Count == 0)
            {
                HeadingDetail("(无编号 PatternId)");
                return;
            }
            // Entries come out in the dictionary's enumeration order, which is not tied to
            // orderedPatternIds; the chain above is the one that shows slot order.
            foreach (KeyValuePair<string, int> kv in levelMap)
            {
                HeadingDetail("  PatternId=" + kv.Key + " → L" + kv.Value);
            }
        }

        /// <summary>
        /// Makes two passes with the same ShouldLogHeadingParagraph filter, the first counting and
        /// the second printing, so the closing total always equals the number of paragraph lines
        /// written. The loop index is the ListIdx shown in each line.
        /// </summary>
        public static void LogHeadingParagraphSnapshot(IList<ParagraphAnalysis> paragraphs, string phaseLabel)
        {
            if (!IsVerbose || paragraphs == null) return;
            int snapshotCount = CountHeadingSnapshotParagraphs(paragraphs);
            HeadingPhase("段落快照 · " + phaseLabel);
            for (int i = 0; i < paragraphs.Count; i++)
            {
                ParagraphAnalysis p = paragraphs[i];
                if (!ShouldLogHeadingParagraph(p)) continue;
                HeadingDetail(FormatHeadingParagraphLine(i, p));
            }
            HeadingDetail("本快照共 " + snapshotCount + " 段(含段首编号或标题/列表角色)");
        }

        /// <summary>
        /// reason is printed as the stage (阶段) label with no fallback, so a null reason leaves that
        /// field empty.
        /// </summary>
        public static void LogHeadingRoleChange(int listIndex, ParagraphAnalysis p, ParagraphRole roleBefore, ParagraphRole roleAfter, string reason)
        {
            if (!IsDetailVerbose || p == null) return;
            HeadingDetail(
                "变更 | 阶段=" + reason
                + " | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | " + roleBefore + "→" + roleAfter
                + " | Pattern=" + (p.DetectedNumberPattern ?? "-")
                + " | L=" + p.DetectedNumberLevel
                + " | Text=" + PreviewText(p.Text));
        }

        /// <summary>
        /// ruleId is printed as given; only the reason code and pattern fall back to "-".
        /// </summary>
        public static void LogQualitySeed(int listIndex, ParagraphAnalysis p, string ruleId, string reasonCode)
        {
            if (!IsDetailVerbose || p == null) return;
            HeadingDetail(
                "规则A种子 | ListIdx=" + listIndex
                + " | RuleId=" + ruleId
                + " | Reason=" + (reasonCode ?? "-")
                + " | Pattern=" + (p.DetectedNumberPattern ?? "-")
                + " | Text=" + PreviewText(p.Text));
        }

        /// <summary>规则A判定过程：无论降级与否都打一行，便于排查「文前调度印发文号 + 示例文本」类误杀。</summary>
        public static void LogRuleAQualityVerdict(int listIndex, ParagraphAnalysis p, string rawText, string effectiveText, bool demote, string reasonCode)
        {
            // Written for both outcomes, so every paragraph rule A examines leaves one line;
            // demote selects between "降级" with its reason code and "保留". Raw and effective texts
            // are shown side by side so a difference between them is visible.
            if (!IsDetailVerbose || p == null) return;
            string verdict = demote ? "降级 | Reason=" + (reasonCode ?? "-") : "保留";
            HeadingDetail(
                "规则A判定 | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | " + verdict
                + " | Role=" + p.Role
                + " | Pattern=" + (p.DetectedNumberPattern ?? "-")
                + " | Literal=" + PreviewText(p.DetectedNumberLiteral, 12)
                + " | RawText=" + PreviewText(rawText)
                + " | EffectiveText=" + PreviewText(effectiveText));
        }

        /// <summary>
        /// Marks the first paragraph seen for a pattern id, with its original style for comparison.
        /// </summary>
        public static void LogPatternFirstSight(string patternId, int listIndex, ParagraphAnalysis p)
        {
            if (!IsDetailVerbose || p == null) return;
            HeadingDetail(
                "占槽首次出现 | Pattern=" + patternId
                + " | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | OrigStyle=" + (p.OriginalStyleName ?? "-")
                + " | Text=" + PreviewText(p.Text));
        }

        /// <summary>
        /// Records a paragraph that looked numbered but matched no pattern; kind and detail are
        /// free text from the caller.
        /// </summary>
        public static void LogNumberingMissSuspect(int listIndex, ParagraphAnalysis p, string suspectKind, string extraDetail)
        {
            if (!IsDetailVerbose || p == null) return;
            HeadingDetail(
                "编号未命中·疑似 | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | Kind=" + suspectKind
                + " | Detail=" + (extraDetail ?? "-")
                + " | OrigStyle=" + (p.OriginalStyleName ?? "-")
                + " | Text=" + PreviewText(p.Text));
        }

        /// <summary>
        /// Rule B and rule C skip lines share this shape; chainStartListIdx locates the chain the
        /// skipped body paragraph sits inside.
        /// </summary>
        public static void LogRuleBSkipBody(int bodyListIdx, ParagraphAnalysis bodyPara, int chainStartListIdx)
        {
            if (!IsDetailVerbose || bodyPara == null) return;
            HeadingDetail(
                "规则B跳过正文 | BodyListIdx=" + bodyListIdx
                + " | WordIdx=" + bodyPara.Index
                + " | 链起点ListIdx=" + chainStartListIdx
                + " | Text=" + PreviewText(bodyPara.Text));
        }

        /// <summary>
        /// Gated by IsVerbose rather than IsDetailVerbose and silent for an empty chain. Example:
        /// chain [3,4,5], seeds [4], demoted true gives "段下标=[3,4,5] | 链内种子=[4] | 是否批量降级=True";
        /// with no seeds the seed list reads "-".
        /// </summary>
        public static void LogRuleBChainSummary(IList<int> chainIndices, IList<int> seedIndicesInChain, bool demoted)
        {
            if (!IsVerbose || chainIndices == null || chainIndices.Count == 0) return;
            StringBuilder chain = new StringBuilder();
            for (int i = 0; i < chainIndices.Count; i++)
            {
                if (i > 0) chain.Append(',');
                chain.Append(chainIndices[i]);
            }
            string seed = "-";
            if (seedIndicesInChain != null && seedIndicesInChain.Count > 0)
            {
                StringBuilder ss = new StringBuilder();
                for (int i = 0; i < seedIndicesInChain.Count; i++)
                {
                    if (i > 0) ss.Append(',');
                    ss.Append(seedIndicesInChain[i]);
                }
                seed = ss.ToString();
            }
            HeadingDetail(
                "规则B编号链 | 段下标=[" + chain + "]"
                + " | 链内种子=[" + seed + "]"
                + " | 是否批量降级=" + demoted);
        }

        /// <summary>候选序列 runCount&lt;3 未降级、保留为标题（极少日志才有价值，避免噪声）。</summary>
        public static void LogSamePatternKept(string patternId, int runCount, int fromListIdx, int toListIdx, string reason = "中间有正文穿插")
        {
            // Both a null and an empty reason fall back to the default text, because the parameter
            // default only covers an omitted argument.
            if (!IsVerbose) return;
            HeadingDetail(
                "连续同模式保留 | Pattern=" + patternId
                + " | 连续=" + runCount
                + " | ListIdx=" + fromListIdx + "~" + toListIdx
                + " | 原因=" + (string.IsNullOrEmpty(reason) ? "中间有正文穿插" : reason));
        }

        /// <summary>已触发同模式连号批量降级，输出命中区间与种子数。</summary>
        public static void LogConsecutiveDemotionRun(string ruleId, IList<int> listIndices, int seedCount)
        {
            // Indices are comma-joined; nothing is written for a null or empty index list, even
            // when seedCount is non-zero.
            if (!IsVerbose || listIndices == null || listIndices.Count == 0) return;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < listIndices.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(listIndices[i]);
            }
            HeadingDetail(
                "规则B批量降级 | " + ruleId
                + " | 段下标=[" + sb + "]"
                + " | 命中种子数=" + seedCount);
        }

        /// <summary>
        /// Rule C counterpart of LogRuleBSkipBody with the same fields.
        /// </summary>
        public static void LogRuleCSkipBody(int bodyListIdx, ParagraphAnalysis bodyPara, int chainStartListIdx)
        {
            if (!IsDetailVerbose || bodyPara == null) return;
            HeadingDetail(
                "规则C跳过正文 | BodyListIdx=" + bodyListIdx
                + " | WordIdx=" + bodyPara.Index
                + " | 链起点ListIdx=" + chainStartListIdx
                + " | Text=" + PreviewText(bodyPara.Text));
        }

        /// <summary>
        /// Printed when rule C steps over a nested numbered paragraph between the chain start and
        /// the last same-level member; the nested paragraph's own pattern and level are shown.
        /// </summary>
        public static void LogRuleCSkipNestedHeading(int nestedListIdx, ParagraphAnalysis nestedPara,
            int chainStartListIdx, int chainLastListIdx)
        {
            if (!IsDetailVerbose || nestedPara == null) return;
            HeadingDetail(
                "规则C跳过子编号 | NestedListIdx=" + nestedListIdx
                + " | WordIdx=" + nestedPara.Index
                + " | Pattern=" + (nestedPara.DetectedNumberPattern ?? "-")
                + " | L=" + nestedPara.DetectedNumberLevel
                + " | 链起点=" + chainStartListIdx
                + " | 链末同级=" + chainLastListIdx
                + " | Text=" + PreviewText(nestedPara.Text));
        }

        /// <summary>
        /// The intro paragraph may be null; its WordIdx then prints "-" and its text "(空)" through
        /// PreviewText, while the chain must still be non-empty for anything to be written.
        /// </summary>
        public static void LogRuleCChainSummary(int introListIdx, ParagraphAnalysis introPara, IList<int> chainIndices)
        {
            if (!IsVerbose || chainIndices == null || chainIndices.Count == 0) return;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < chainIndices.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(chainIndices[i]);
            }
            HeadingDetail(
                "规则C编号链 | 引言ListIdx=" + introListIdx
                + " | WordIdx=" + (introPara != null ? introPara.Index.ToString() : "-")
                + " | 段下标=[" + sb + "]"
                + " | 引言=" + PreviewText(introPara != null ? introPara.Text : null));
        }

        /// <summary>
        /// Lists the indices demoted by rule C; a null or empty list writes nothing.
        /// </summary>
        public static void LogColonIntroducedListDemotion(IList<int> listIndices)
        {
            if (!IsVerbose || listIndices == null || listIndices.Count == 0) return;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < listIndices.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(listIndices[i]);
            }
            HeadingDetail("规则C批量降级 | 段下标=[" + sb + "]");
        }

        /// <summary>
        /// closureEndExclusive is an exclusive upper bound and anchorLevel the level the closure is
        /// measured against; nothing is logged when no paragraph was demoted.
        /// </summary>
        public static void LogColonIntroducedListClosure(int introListIdx, int closureEndExclusive,
            int anchorLevel, IList<int> demoteIndices)
        {
            if (!IsVerbose || demoteIndices == null || demoteIndices.Count == 0) return;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < demoteIndices.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(demoteIndices[i]);
            }
            HeadingDetail(
                "规则C+列举闭包 | 引言ListIdx=" + introListIdx
                + " | 闭包上界=" + closureEndExclusive
                + " | anchorL=" + anchorLevel
                + " | 降级段下标=[" + sb + "]");
        }

        /// <summary>
        /// The target role is always written as BodyText, and the effective text is shown before
        /// the raw text.
        /// </summary>
        public static void LogColonEndingHeadingDemotion(int listIndex, ParagraphAnalysis p,
            ParagraphRole roleBefore, string effectiveText)
        {
            if (!IsDetailVerbose || p == null) return;
            HeadingDetail(
                "段末冒号降级 | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | " + roleBefore + "→BodyText"
                + " | EffectiveText=" + PreviewText(effectiveText)
                + " | RawText=" + PreviewText(p.Text));
        }

        /// <summary>已触发连续同模式降级，与日志解读文档中的语义对齐。</summary>
        public static void LogSamePatternDemotion(string patternId, int runCount, int fromListIdx, int toListIdx)
        {
            // The fixed 条件 text records the run condition: same pattern, with the last number part
            // increasing by one from paragraph to paragraph.
            if (!IsVerbose) return;
            HeadingDetail(
                "连续同模式降级 | Pattern=" + patternId
                + " | 连续=" + runCount
                + " | ListIdx=" + fromListIdx + "~" + toListIdx
                + " | 条件=同Pattern且末位序号逐段+1");
        }

        /// <summary>
        /// The text asserts L &gt; max and the move to BodyText without comparing the numbers, so
        /// the line is only accurate when called after the cap was applied.
        /// </summary>
        public static void LogMaxLevelCap(int listIndex, ParagraphAnalysis p, int maxLevel)
        {
            if (!IsDetailVerbose || p == null) return;
            HeadingDetail(
                "MaxHeadingLevel封顶 | ListIdx=" + listIndex
                + " | L=" + p.DetectedNumberLevel + " > max=" + maxLevel
                + " → BodyText | Text=" + PreviewText(p.Text));
        }

        /// <summary>
        /// The matched literal is capped at 20 characters, the paragraph text at the default 56.
        /// </summary>
        public static void LogNumberingMatch(int listIndex, ParagraphAnalysis p, string patternId, string literal)
        {
            if (!IsDetailVerbose || p == null) return;
            HeadingDetail(
                "编号命中 | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | Pattern=" + patternId
                + " | Literal=" + PreviewText(literal, 20)
                + " | OrigStyle=" + (p.OriginalStyleName ?? "-")
                + " | Text=" + PreviewText(p.Text));
        }

        /// <summary>Word 编号列表（ListFormat）参与的判定：与短文 Analyzer 日志解读一致，用于排查「(01.2版)」误判、CatOriginal 转 1./2./3. 等。</summary>
        public static void LogNumberingMatchViaWordList(int listIndex, ParagraphAnalysis p, string listLabel,
            string patternId, string literal, int regexLevel, string combinedForMatch, NumberingMatch match)
        {
            // Adds Word list details to the match line: the list label with its dot count, the
            // combined string the matcher saw, regex level beside the match's effective heading
            // level, and the number parts. Example: label "4.1" counts 1 dot; with literal "4."
            // and RegexLevel 1 the extra trace line flags that the level map may raise the
            // paragraph to Heading1.
            if (!IsDetailVerbose || p == null) return;
            // parts stays "-" when there is no match or the match carries no number parts.
            string parts = "-";
            if (match != null && match.NumberParts != null && match.NumberParts.Length > 0)
                parts = string.Join(",", match.NumberParts);
            int labelDepthDots = CountLabelDepthDots(listLabel);
            HeadingDetail(
                "编号命中(Word列表) | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | ListLabel=" + PreviewText(listLabel, 16)
                + " | LabelDepthDots=" + labelDepthDots
                + " | Combined=" + PreviewText(combinedForMatch, 40)
                + " | Pattern=" + patternId
                + " | RegexLevel=" + regexLevel
                + " | EffectiveHeadingLevel=" + (match != null ? match.EffectiveHeadingLevel.ToString() : "-")
                + " | Parts=[" + parts + "]"
                + " | Literal=" + PreviewText(literal, 20)
                + " | OrigStyle=" + (p.OriginalStyleName ?? "-")
                + " | Text=" + PreviewText(p.Text));
            // Traced paragraphs get a second, explanatory line after the main one.
            if (ShouldTraceParagraph(p))
            {
                HeadingDetail("编号命中(Word列表)·追踪 | ListIdx=" + listIndex
                    + " | 若 ListLabel 为 4.1 但 Literal=4./RegexLevel=1,后续 DocumentLevelMap 可能把本段抬为 Heading1");
            }
        }

        /// <summary>规则B/C 遍历中链被截断（换关键词、换 PatternId、遇非编号、降级模式变化等）。</summary>
        public static void LogRuleBChainTerminate(int listIndex, ParagraphAnalysis current, string reason,
            ParagraphAnalysis lastInChain, string extraNote)
        {
            // Only IsDetailVerbose is checked; a null current paragraph still produces a line with
            // "-" fields, and the previous-paragraph fields and extra note are appended only when
            // present.
            if (!IsDetailVerbose) return;
            string s = "规则B链终止 | ListIdx=" + listIndex
                + " | 原因=" + (reason ?? "-")
                + " | CurRole=" + (current != null ? current.Role.ToString() : "-")
                + " | CurPattern=" + (current != null ? (current.DetectedNumberPattern ?? "-") : "-")
                + " | CurL=" + (current != null ? current.DetectedNumberLevel.ToString() : "-")
                + " | Text=" + PreviewText(current != null ? current.Text : null, 48);
            if (lastInChain != null)
            {
                s += " | PrevListIdx角色=" + lastInChain.Role
                    + " | PrevPattern=" + (lastInChain.DetectedNumberPattern ?? "-")
                    + " | PrevL=" + lastInChain.DetectedNumberLevel;
            }
            if (!string.IsNullOrEmpty(extraNote)) s += " | " + extraNote;
            HeadingDetail(s);
        }

        /// <summary>
        /// Decides whether a paragraph is followed through every tracing hook: true for text
        /// containing one of four fixed phrases, text starting with "（1）" (full-width) or "(1)", or
        /// a keyword hit. Always false outside detail mode.
        /// </summary>
        public static bool ShouldTraceParagraph(ParagraphAnalysis p)
        {
            if (!IsDetailVerbose || p == null) return false;
            // Null text is treated as empty, so it fails every check here; the start-of-text
            // checks run on the untrimmed text, so leading spaces before "(1)" prevent that match.
            string t = p.Text ?? string.Empty;
            if (t.IndexOf("培训课程授课方式和内容调整建议", StringComparison.Ordinal) >= 0) return true;
            if (t.IndexOf("专业内容调整建议", StringComparison.Ordinal) >= 0) return true;
            if (t.IndexOf("授课方式与培训安排调整意见", StringComparison.Ordinal) >= 0) return true;
            if (t.IndexOf("四、培训课程", StringComparison.Ordinal) >= 0) return true;
            if (t.StartsWith("（1）", StringComparison.Ordinal) || t.StartsWith("(1)", StringComparison.Ordinal)) return true;
            if (ShouldLogParagraphFormatByKeyword(p)) return true;
            return false;
        }

        /// <summary>按正文关键词追踪。</summary>
        public static bool ShouldLogParagraphFormatByKeyword(ParagraphAnalysis p)
        {
            // Not gated by verbosity, so it answers the same in any mode; it matches four fixed
            // keywords case-sensitively anywhere in the text, and null text counts as no match.
            if (p == null) return false;
            string t = p.Text ?? string.Empty;
            if (t.IndexOf("大眼夹", StringComparison.Ordinal) >= 0) return true;
            if (t.IndexOf("产品定位", StringComparison.Ordinal) >= 0) return true;
            if (t.IndexOf("Office", StringComparison.Ordinal) >= 0) return true;
            if (t.IndexOf("WPS", StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Filter for format-detail lines: empty, in-container, Skip and TableOfContents paragraphs
        /// are never logged; traced or keyword paragraphs always are; the rest only when listIndex
        /// is 40 or below or 930 or above. Example: a body paragraph at listIndex 500 without a
        /// keyword is skipped.
        /// </summary>
        public static bool ShouldLogParagraphFormatDetail(ParagraphAnalysis p, int listIndex)
        {
            if (!IsDetailVerbose || p == null) return false;
            if (p.IsEmpty || p.IsInsideContainer) return false;
            if (p.Role == ParagraphRole.Skip || p.Role == ParagraphRole.TableOfContents) return false;
            if (ShouldTraceParagraph(p) || ShouldLogParagraphFormatByKeyword(p)) return true;
            if (listIndex <= 40) return true;
            if (listIndex >= 930) return true;
            return false;
        }

        /// <summary>
        /// 正文套用明细：正文段与列项段中的追踪段、关键词段、开头与末尾段、带编号的列项段及 (1) 类段号样本。
        /// </summary>
        public static bool ShouldLogBodyStyleApplyDetail(ParagraphAnalysis p, int listIndex)
        {
            // Same pattern for the body-style application hooks, limited to BodyText and BodyList
            // roles. Example: BodyText at listIndex 500 with pattern arabic_parenthesized is
            // logged, BodyList at 500 with any detected pattern is logged, BodyText at 500 with no
            // pattern or keyword is not.
            if (!IsDetailVerbose || p == null) return false;
            if (p.Role != ParagraphRole.BodyText && p.Role != ParagraphRole.BodyList) return false;
            if (ShouldTraceParagraph(p)) return true;
            if (ShouldLogParagraphFormatByKeyword(p)) return true;
            if (listIndex <= 40) return true;
            // Any BodyList paragraph with a detected pattern is logged wherever it sits in the
            // list.
            if (p.Role == ParagraphRole.BodyList && !string.IsNullOrEmpty(p.DetectedNumberPattern)) return true;
            // The arabic_parenthesized pattern is sampled in either body role, not only BodyList.
            if (string.Equals(p.DetectedNumberPattern, "arabic_parenthesized", StringComparison.Ordinal)) return true;
            return listIndex >= 930;
        }

        /// <summary>
        /// Visits the paragraphs from the start of the list up to maxListIndexInclusive, looks up
        /// each eligible paragraph's template style by its role's style key, writes one snapshot
        /// per paragraph, then a count line. Example: with 100 paragraphs and the default 40,
        /// indices 0..40 are visited; with 10 paragraphs only 0..9.
        /// </summary>
        public static void LogParagraphFormatSurvey(Microsoft.Office.Interop.Word.Document doc, IList<ParagraphAnalysis> paragraphs,
            FormatTemplate template, string phase, int maxListIndexInclusive = 40)
        {
            if (!IsDetailVerbose || doc == null || paragraphs == null) return;
            ParagraphFormatPhase(phase ?? "-");
            int count = 0;
            // Bounded by both the list length and the inclusive limit; a negative limit makes the
            // loop run zero times.
            int maxListExclusive = Math.Min(paragraphs.Count, maxListIndexInclusive + 1);
            for (int listIndex = 0; listIndex < maxListExclusive; listIndex++)
            {
                // Null paragraphs are skipped like empty ones and do not count toward the total.
                ParagraphAnalysis p = paragraphs[listIndex];
                if (p == null || p.IsEmpty || p.IsInsideContainer) continue;
                if (p.Role == ParagraphRole.Skip || p.Role == ParagraphRole.TableOfContents) continue;
                // A role with no style key or no template entry leaves templateConfig null, and
                // the snapshot is then taken without a template to compare against.
                string styleKey = Apply.StyleApplier.MapRoleToStyleKey(p.Role);
                FormatStyle templateConfig = null;
                if (template != null && template.Styles != null && !string.IsNullOrEmpty(styleKey))
                    template.Styles.TryGetValue(styleKey, out templateConfig);
                LogParagraphFormatSnapshot(doc, phase, listIndex, p, templateConfig);
                count++;
            }
            // The printed range is the requested 0..limit even when the list is shorter; 输出段数 is
            // the number of lines actually written.
            ParagraphFormatDetail("阶段=" + (phase ?? "-") + " | ListIdx范围=0.." + maxListIndexInclusive + " | 输出段数=" + count);
        }

        /// <summary>
        /// With a document the live paragraph is fetched by p.Index; without one the Paragraph
        /// object stored on the analysis is used.
        /// </summary>
        public static void LogParagraphFormatSnapshot(Microsoft.Office.Interop.Word.Document doc, string phase, int listIndex,
            ParagraphAnalysis p, FormatStyle templateConfig)
        {
            if (!IsDetailVerbose || p == null) return;
            Microsoft.Office.Interop.Word.Paragraph live = doc != null
                ? Apply.StyleApplier.TryGetLiveParagraph(doc, p.Index)
                : p.Paragraph;
            ParagraphFormatSnapshot snap;
            // Success is reported apart from the snapshot, so the line is written either way, with
            // "格式快照=失败" in place of the format fields on failure.
            bool ok = ParagraphFormatDiagnostics.TryCapture(live, templateConfig, out snap);
            ParagraphFormatDetail(
                "快照·" + (phase ?? "-") + " | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | Role=" + p.Role
                + " | Pattern=" + (p.DetectedNumberPattern ?? "-")
                + " | " + (ok ? ParagraphFormatDiagnostics.FormatFullLine(snap) : "格式快照=失败")
                + " | Text=" + PreviewText(p.Text));
        }

        /// <summary>
        /// Records the path that keeps a body paragraph's Word list, with list strings before and
        /// after and the two decision flags.
        /// </summary>
        public static void LogBodyListPreserveApply(int listIndex, ParagraphAnalysis p, string listStringBefore,
            string listStringAfter, bool currentStyleAlreadyMatches, bool applyDirectFormat)
        {
            if (!IsDetailVerbose || p == null) return;
            HeadingDetail(
                "正文套用·保留列表 | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | Role=" + p.Role
                + " | Pattern=" + (p.DetectedNumberPattern ?? "-")
                + " | 样式名已匹配=" + currentStyleAlreadyMatches
                + " | 写直接格式=" + applyDirectFormat
                + " | ListString前=" + PreviewText(listStringBefore, 16)
                + " | ListString后=" + PreviewText(listStringAfter, 16)
                + " | Text=" + PreviewText(p.Text, 48));
        }

        /// <summary>
        /// Logs the state of a body paragraph just before a style is applied: the caller's decision
        /// flags plus values read here from the live paragraph, namely font metrics, list state,
        /// template comparisons and a format snapshot. The gate is ShouldLogBodyStyleApplyDetail,
        /// which also covers detail mode, a null paragraph and the body roles.
        /// </summary>
        public static void LogApplyStyleParagraphDetail(Microsoft.Office.Interop.Word.Document doc, int listIndex,
            ParagraphAnalysis p, string styleKey, string expectedLocalName, string liveStyleBefore, bool fastPathWillSkip,
            bool currentStyleMatches, bool needsListReconcile, bool applyDirectFormat,
            bool bodyTextFormatDiffers, bool bodyListFormatDiffers, FormatStyle templateConfig)
        {
            if (!ShouldLogBodyStyleApplyDetail(p, listIndex)) return;
            // The live paragraph may be null; the reads below are guarded by that, so a missing
            // paragraph leaves the defaults in the line.
            Microsoft.Office.Interop.Word.Paragraph live = Apply.StyleApplier.TryGetLiveParagraph(doc, p.Index);

            // These defaults survive only when live is null, because the out parameters of
            // TryReadParagraphFontMetrics are assigned by that call whenever it returns; a size of
            // 0 prints as "-".
            float liveFontSize = 0f;
            string liveFontName = "-";
            string liveLatinFontName = "-";
            if (live != null)
            {
                Apply.StyleApplier.TryReadParagraphFontMetrics(live, out liveFontSize, out liveFontName);
                // Range.Font.Name is a COM property read that may throw; any exception is
                // swallowed and the name logged as "-".
                try { liveLatinFontName = live.Range.Font.Name ?? "-"; } catch { liveLatinFontName = "-"; }
            }

            // The out parameters overwrite these defaults when a live paragraph exists; without
            // one the line shows list "N", level 0 and string "-".
            string listStringBefore = "-";
            int listLevelBefore = 0;
            bool listFormatted = false;
            if (live != null)
            {
                Apply.StyleApplier.TryReadParagraphListState(live, out listStringBefore, out listLevelBefore, out listFormatted);
            }

            // Each template comparison needs both a live paragraph and a template style; with
            // either missing it is logged as False.
            bool directFormatDiffers = live != null
                && templateConfig != null
                && Apply.StyleApplier.ParagraphDirectFormatDiffersFromTemplate(live, templateConfig);
            bool latinDiffers = live != null
                && templateConfig != null
                && Apply.StyleApplier.ParagraphLatinFontDiffersFromTemplate(live, templateConfig);
            // preserveList is False without a live paragraph; with one, StyleApplier decides from
            // the analysis and the live paragraph.
            bool preserveList = live != null && Apply.StyleApplier.ShouldPreserveWordListForBodyParagraph(p, live);
            ParagraphFormatSnapshot beforeSnap;
            // Taken before the apply step and reported in the 套用前格式 field; a failed capture prints
            // "快照失败".
            bool snapOk = ParagraphFormatDiagnostics.TryCapture(live, templateConfig, out beforeSnap);

            // 缩进相关提示（保留）：判定是否走主路径会因为「缩进与模板不同」而强制转为主路径写直接格式；
            // 对有基线的段落以数值对比判定，与 ParagraphFirstLineIndentDiffersFromTemplate 口径一致。
            bool fastPathIndentDiffers = live != null
                && templateConfig != null
                && Apply.StyleApplier.ParagraphFirstLineIndentDiffersFromTemplate(live, templateConfig);
            // 正文与列项段均按缩进差判定，编号指令条款除外。
            bool indentBlocksFastPath = fastPathIndentDiffers
                && (p.Role == ParagraphRole.BodyText || p.Role == ParagraphRole.BodyList)
                && !Apply.StyleApplier.IsNumberedInstructionBodyClause(p);

            // Template size prints with at most one decimal, so 10.5 gives "10.5" and 12 gives
            // "12"; a zero or negative size, like a missing template, shows "-".
            string tplFont = templateConfig != null ? (templateConfig.FontName ?? "-") : "-";
            string tplSize = templateConfig != null && templateConfig.FontSize > 0f
                ? templateConfig.FontSize.ToString("0.#") : "-";
            HeadingDetail(
                "正文套用·套用前 | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | Role=" + p.Role
                + " | Pattern=" + (p.DetectedNumberPattern ?? "-")
                + " | StyleKey=" + (styleKey ?? "-")
                + " | 期望样式=" + (expectedLocalName ?? "-")
                + " | 套用前样式=" + (liveStyleBefore ?? "-")
                + " | 保留列表路径=" + preserveList
                + " | 快速路径=" + fastPathWillSkip
                + " | 样式名已匹配=" + currentStyleMatches
                + " | 统一标题编号=" + needsListReconcile
                + " | 写直接格式=" + applyDirectFormat
                + " | BodyText格式差=" + bodyTextFormatDiffers
                + " | BodyList格式差=" + bodyListFormatDiffers
                + " | 首行缩进与模板差=" + fastPathIndentDiffers
                + " | 首行缩进阻止快速路径=" + indentBlocksFastPath
                + " | 直接格式差=" + directFormatDiffers
                + " | 西文格式差=" + latinDiffers
                + " | 套用前格式 | " + (snapOk ? ParagraphFormatDiagnostics.FormatFullLine(beforeSnap) : "快照失败")
                + " | 模板字体/号=" + PreviewText(tplFont, 10) + "/" + tplSize
                + " | 活字体/号=" + PreviewText(liveFontName, 14) + "/" + (liveFontSize > 0f ? liveFontSize.ToString("0.#") : "-")
                + " | 活西文=" + PreviewText(liveLatinFontName, 14)
                + " | 列表=" + (listFormatted ? "Y" : "N")
                + " | ListLevel=" + listLevelBefore
                + " | ListString=" + PreviewText(listStringBefore, 16)
                + " | Text=" + PreviewText(p.Text, 56));
        }

        /// <summary>
        /// Counterpart after application: shows the style name, fonts, format snapshot and list
        /// state found once the apply step has run, plus which path was used.
        /// </summary>
        public static void LogApplyStyleParagraphDetailAfter(Microsoft.Office.Interop.Word.Document doc, int listIndex,
            ParagraphAnalysis p, string styleKey, bool usedFastPath, FormatStyle templateConfig)
        {
            if (!ShouldLogBodyStyleApplyDetail(p, listIndex)) return;
            // The paragraph is looked up again by p.Index rather than reusing an object from the
            // before-hook.
            Microsoft.Office.Interop.Word.Paragraph live = Apply.StyleApplier.TryGetLiveParagraph(doc, p.Index);

            string styleLocal = "-";
            float liveFontSize = 0f;
            string liveFontName = "-";
            string liveLatinFontName = "-";
            if (live != null)
            {
                // The style name falls back to "-" when the safe getter returns null.
                styleLocal = DocumentStructureAnalyzer.SafeGetParagraphStyleName(live) ?? "-";
                Apply.StyleApplier.TryReadParagraphFontMetrics(live, out liveFontSize, out liveFontName);
                try { liveLatinFontName = live.Range.Font.Name ?? "-"; } catch { liveLatinFontName = "-"; }
            }

            // The 仍与模板字体差 flag comes from ParagraphBodyFormatDiffersFromTemplate, not from the
            // Latin-font comparison used in the before line.
            bool latinStillDiffers = live != null
                && templateConfig != null
                && Apply.StyleApplier.ParagraphBodyFormatDiffersFromTemplate(live, templateConfig);

            // 套用后一次性拍快照（缩进 + 西文 + 编号/样式）
            ParagraphFormatSnapshot afterSnap;
            // A failed capture prints "快照失败" and also makes the indent-difference flag False.
            bool afterSnapOk = ParagraphFormatDiagnostics.TryCapture(live, templateConfig, out afterSnap);
            string listStringAfter = "-";
            int listLevelAfter = 0;
            bool listFormattedAfter = false;
            if (live != null)
            {
                // As in the before-hook, the out parameters replace the defaults whenever a live
                // paragraph exists.
                Apply.StyleApplier.TryReadParagraphListState(live, out listStringAfter, out listLevelAfter, out listFormattedAfter);
            }
            bool preserveList = live != null && Apply.StyleApplier.ShouldPreserveWordListForBodyParagraph(p, live);

            HeadingDetail(
                "正文套用·套用后 | ListIdx=" + listIndex
                + " | Role=" + p.Role
                + " | 路径=" + (usedFastPath ? "快速路径" : "主路径")
                + " | 保留列表路径=" + preserveList
                + " | StyleKey=" + (styleKey ?? "-")
                + " | 活样式=" + styleLocal
                + " | 活字体/号=" + PreviewText(liveFontName, 14) + "/" + (liveFontSize > 0f ? liveFontSize.ToString("0.#") : "-")
                + " | 活西文=" + PreviewText(liveLatinFontName, 14)
                + " | 仍与模板字体差=" + latinStillDiffers
                + " | 套用后格式 | " + (afterSnapOk ? ParagraphFormatDiagnostics.FormatFullLine(afterSnap) : "快照失败")
                + " | 套用后首行仍与模板差=" + (afterSnapOk && afterSnap.IndentDiffersFromTemplate)
                + " | 列表=" + (listFormattedAfter ? "Y" : "N")
                + " | ListLevel=" + listLevelAfter
                + " | ListString=" + PreviewText(listStringAfter, 16)
                + " | Text=" + PreviewText(p.Text, 56));
        }

        /// <summary>
        /// Writes the live-state line for each traced paragraph in list order and closes with an
        /// end marker only if at least one paragraph was traced.
        /// </summary>
        public static void LogTracedParagraphSnapshots(Microsoft.Office.Interop.Word.Document doc, IList<ParagraphAnalysis> paragraphs, string phase)
        {
            if (!IsDetailVerbose || paragraphs == null) return;
            bool any = false;
            for (int i = 0; i < paragraphs.Count; i++)
            {
                // Null entries fail ShouldTraceParagraph and are skipped.
                if (!ShouldTraceParagraph(paragraphs[i])) continue;
                any = true;
                LogParagraphLiveState(doc, phase, i, paragraphs[i]);
            }
            if (any)
                HeadingPhase("追踪段快照·" + (phase ?? "-") + " 结束");
        }

        /// <summary>
        /// Puts the structural view (role, pattern, level, number parts, literal) beside the live
        /// Word paragraph (style, outline level, list string, font, indent and Latin-text summary)
        /// on one line, ending with a role-versus-style hint.
        /// </summary>
        public static void LogParagraphLiveState(Microsoft.Office.Interop.Word.Document doc, string phase, int listIndex, ParagraphAnalysis p)
        {
            if (!IsDetailVerbose || p == null) return;
            string liveStyle = "-";
            int liveLevel = -1;
            string listStr = "-";
            string fontName = "-";
            float fontSize = 0f;
            string fmtDetail = "-";
            Microsoft.Office.Interop.Word.Paragraph live = null;
            // A p.Index of zero or less is treated as having no live paragraph, in line with
            // Word's one-based paragraph numbering; the live fields then keep their defaults.
            if (doc != null && p.Index > 0)
                live = Apply.StyleApplier.TryGetLiveParagraph(doc, p.Index);
            if (live != null)
            {
                liveStyle = DocumentStructureAnalyzer.SafeGetParagraphStyleName(live) ?? "-";
                // A null list string is shown as "(无)", distinct from "-", which means no live
                // paragraph.
                listStr = Apply.StyleApplier.TryReadParagraphListString(live) ?? "(无)";
                // Outline level is read from a COM property inside try/catch; a failure leaves -1,
                // the same value as when no live paragraph exists.
                try { liveLevel = (int)live.Format.OutlineLevel; } catch { liveLevel = -1; }
                Apply.StyleApplier.TryReadParagraphFontMetrics(live, out fontSize, out fontName);
                ParagraphFormatSnapshot snap;
                // Captured without a template, so the detail carries only the indent line and the
                // Latin summary; on failure it stays "-".
                if (ParagraphFormatDiagnostics.TryCapture(live, null, out snap))
                    fmtDetail = ParagraphFormatDiagnostics.FormatIndentLine(snap) + " | " + snap.LatinTextSummary;
            }
            string parts = FormatNumberPartsForLog(p);
            // liveStyle is "-" when no live paragraph was found, so for heading and body roles the
            // hint then reads "待核对:-" rather than "无活段落".
            string alignHint = DescribeRoleVsLiveStyle(p.Role, liveStyle);
            HeadingDetail(
                "活文档对照·" + (phase ?? "-")
                + " | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | 结构Role=" + p.Role
                + " | Pattern=" + (p.DetectedNumberPattern ?? "-")
                + " | 结构L=" + p.DetectedNumberLevel
                + " | Parts=[" + parts + "]"
                + " | Literal=" + PreviewText(p.DetectedNumberLiteral, 12)
                + " | 活样式=" + liveStyle
                + " | 活大纲=" + liveLevel
                + " | 活ListString=" + PreviewText(listStr, 16)
                + " | 活字体=" + PreviewText(fontName, 12) + "/" + (fontSize > 0f ? fontSize.ToString("0.#") : "-")
                + " | 段落格式=" + fmtDetail
                + " | Role与样式=" + alignHint
                + " | Text=" + PreviewText(p.Text, 56));
        }

        /// <summary>
        /// Logs only traced paragraphs, so output appears just for the phrases and keywords
        /// ShouldTraceParagraph matches.
        /// </summary>
        public static void LogApplyStyleDecision(
            int listIndex,
            ParagraphAnalysis p,
            string styleKey,
            string expectedLocalName,
            string liveStyleBefore,
            bool fastPathWillSkip,
            bool currentStyleMatches,
            bool needsListReconcile,
            bool applyDirectFormat,
            bool bodyTextFormatDiffers,
            bool bodyListFormatDiffers)
        {
            // ShouldTraceParagraph repeats the detail-mode check, so the first line only adds the
            // null guard.
            if (!IsDetailVerbose || p == null) return;
            if (!ShouldTraceParagraph(p)) return;
            HeadingDetail(
                "套用决策·追踪 | ListIdx=" + listIndex
                + " | 结构Role=" + p.Role
                + " | StyleKey=" + (styleKey ?? "-")
                + " | 期望样式名=" + (expectedLocalName ?? "-")
                + " | 套用前样式=" + (liveStyleBefore ?? "-")
                + " | 快速路径=" + fastPathWillSkip
                + " | 样式名已匹配=" + currentStyleMatches
                + " | 统一标题编号=" + needsListReconcile
                + " | 写直接格式=" + applyDirectFormat
                + " | BodyText格式差=" + bodyTextFormatDiffers
                + " | BodyList格式差=" + bodyListFormatDiffers
                + " | Text=" + PreviewText(p.Text));
        }

        /// <summary>
        /// Writes the full live-state line first, with a phase label naming the path used, then a
        /// short result line with the target style key and path.
        /// </summary>
        public static void LogApplyStyleOutcome(
            Microsoft.Office.Interop.Word.Document doc,
            int listIndex,
            ParagraphAnalysis p,
            string styleKey,
            bool usedFastPath)
        {
            if (!IsDetailVerbose || p == null) return;
            if (!ShouldTraceParagraph(p)) return;
            LogParagraphLiveState(doc, usedFastPath ? "套用后(快速路径)" : "套用后", listIndex, p);
            string sk = styleKey ?? "-";
            HeadingDetail(
                "套用结果·追踪 | ListIdx=" + listIndex
                + " | 结构Role=" + p.Role
                + " | 目标StyleKey=" + sk
                + " | 路径=" + (usedFastPath ? "快速路径" : "主路径"));
        }

        /// <summary>
        /// Also limited to traced paragraphs; the outline values before and after are printed as
        /// the caller passes them.
        /// </summary>
        public static void LogStyleRefReconcile(
            int listIndex,
            ParagraphAnalysis p,
            string liveStyleBefore,
            int outlineBefore,
            string targetStyleLocalName,
            int targetOutline,
            string action)
        {
            if (!IsDetailVerbose || p == null || !ShouldTraceParagraph(p)) return;
            HeadingDetail(
                "STYLEREF校正 | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | 结构Role=" + p.Role
                + " | 校正前样式=" + (liveStyleBefore ?? "-")
                + " | 校正前大纲=" + outlineBefore
                + " | 目标样式=" + (targetStyleLocalName ?? "-")
                + " | 目标大纲=" + targetOutline
                + " | 动作=" + (action ?? "-")
                + " | Text=" + PreviewText(p.Text));
        }

        /// <summary>listLabel 形如 1. / 2.1. / 03. 时，统计其中的点数。</summary>
        private static int CountLabelDepthDots(string listLabel)
        {
            // Counts every "." in the trimmed label after dropping trailing closing parentheses,
            // spaces and tabs; a trailing dot is kept and counted. Examples: "1." gives 1, "2.1."
            // gives 2, "(1)" gives 0, a blank label gives 0.
            if (string.IsNullOrWhiteSpace(listLabel)) return 0;
            string t = listLabel.Trim().TrimEnd(')', '）', ' ', '\t');
            int dots = 0;
            for (int i = 0; i < t.Length; i++)
            {
                if (t[i] == '.') dots++;
            }
            return dots;
        }

        /// <summary>
        /// Rebuilds the text the number parser sees: if the detected literal is not already at the
        /// start of the left-trimmed text, it is put in front, so parts can be read even when the
        /// text no longer begins with its number. Example: literal "3.2" and text " 概述" become
        /// "3.2概述".
        /// </summary>
        private static string FormatNumberPartsForLog(ParagraphAnalysis p)
        {
            if (p == null) return "-";
            string source = p.Text ?? string.Empty;
            if (!string.IsNullOrEmpty(p.DetectedNumberLiteral))
            {
                string lit = p.DetectedNumberLiteral.Trim();
                string trimmed = source.TrimStart();
                if (!trimmed.StartsWith(lit))
                    source = lit + trimmed;
            }
            int[] nums;
            // Parts are comma-joined; a failed or empty parse gives "-".
            if (NumberingPatternMatcher.TryExtractNumberParts(source, out nums) && nums != null && nums.Length > 0)
                return string.Join(",", nums);
            return "-";
        }

        /// <summary>
        /// Roughly checks structural role against the live style name by substring: Heading1 and
        /// Heading2 look for "标题 n" or an exact case-insensitive "Heading n", testing their own
        /// level before the other; body roles accept names containing "正文" or equal to "Normal" and
        /// flag any name containing "标题". Other roles return "—". Example: Heading2 with live "标题
        /// 1" gives "不一致:结构Heading2但活样式像标题1".
        /// </summary>
        private static string DescribeRoleVsLiveStyle(ParagraphRole role, string liveStyleName)
        {
            // An empty or null name returns "无活段落" before any role check.
            if (string.IsNullOrEmpty(liveStyleName)) return "无活段落";
            string L = liveStyleName ?? string.Empty;
            switch (role)
            {
                case ParagraphRole.Heading1:
                    if (L.IndexOf("标题 1", StringComparison.Ordinal) >= 0 || L.Equals("Heading 1", StringComparison.OrdinalIgnoreCase))
                        return "一致(标题1)";
                    if (L.IndexOf("标题 2", StringComparison.Ordinal) >= 0 || L.Equals("Heading 2", StringComparison.OrdinalIgnoreCase))
                        return "不一致:结构Heading1但活样式像标题2";
                    return "待核对:" + L;
                case ParagraphRole.Heading2:
                    if (L.IndexOf("标题 2", StringComparison.Ordinal) >= 0 || L.Equals("Heading 2", StringComparison.OrdinalIgnoreCase))
                        return "一致(标题2)";
                    if (L.IndexOf("标题 1", StringComparison.Ordinal) >= 0 || L.Equals("Heading 1", StringComparison.OrdinalIgnoreCase))
                        return "不一致:结构Heading2但活样式像标题1";
                    return "待核对:" + L;
                case ParagraphRole.BodyText:
                case ParagraphRole.BodyList:
                    if (L.IndexOf("正文", StringComparison.Ordinal) >= 0 || L.Equals("Normal", StringComparison.OrdinalIgnoreCase))
                        return "一致(正文)";
                    // Tested after the body-name check, so a name containing both "正文" and "标题"
                    // counts as consistent.
                    if (L.IndexOf("标题", StringComparison.Ordinal) >= 0)
                        return "不一致:结构正文但活样式为标题";
                    return "待核对:" + L;
                default:
                    return "—";
            }
        }


        /// <summary>
        /// 阶段 3 末/阶段 4 末输出「层级分配」统计。
        /// </summary>
        public static void LogLevelAssignment(int listIndex, ParagraphAnalysis p, int assignedLevel)
        {
            // assignedLevel is shown next to the pattern and can differ from
            // p.DetectedNumberLevel, which this line does not print.
            if (!IsDetailVerbose || p == null) return;
            HeadingDetail(
                "层级分配 | ListIdx=" + listIndex
                + " | Pattern=" + (p.DetectedNumberPattern ?? "-")
                + " → L" + assignedLevel
                + " | Role=" + p.Role
                + " | Text=" + PreviewText(p.Text));
        }

        /// <summary>
        /// Uses the same predicate as the printing loop so the snapshot total matches the lines
        /// written; a null list counts 0.
        /// </summary>
        private static int CountHeadingSnapshotParagraphs(IList<ParagraphAnalysis> paragraphs)
        {
            if (paragraphs == null) return 0;
            int n = 0;
            for (int i = 0; i < paragraphs.Count; i++)
            {
                if (ShouldLogHeadingParagraph(paragraphs[i])) n++;
            }
            return n;
        }

        /// <summary>快照只输出「像编号段落」的段：有号码、或标题/列表角色，避免打满空段和正文。</summary>
        private static bool ShouldLogHeadingParagraph(ParagraphAnalysis p)
        {
            // Empty paragraphs are excluded even when they carry a pattern; any paragraph with a
            // pattern or a Heading1–4 role qualifies, while a BodyList paragraph needs a detected
            // literal.
            if (p == null || p.IsEmpty) return false;
            if (!string.IsNullOrEmpty(p.DetectedNumberPattern)) return true;
            if (IsHeadingRole(p.Role)) return true;
            if (p.Role == ParagraphRole.BodyList && !string.IsNullOrEmpty(p.DetectedNumberLiteral))
                return true;
            return false;
        }

        /// <summary>
        /// Only levels 1 to 4 count as heading roles here.
        /// </summary>
        private static bool IsHeadingRole(ParagraphRole role)
        {
            return role == ParagraphRole.Heading1
                || role == ParagraphRole.Heading2
                || role == ParagraphRole.Heading3
                || role == ParagraphRole.Heading4;
        }

        /// <summary>
        /// Applies the same literal-prefixing step as FormatNumberPartsForLog before parsing number
        /// parts, then prints the parsed parts next to the structural level and the literal (capped
        /// at 16 characters) so a level can be checked against the actual numbers.
        /// </summary>
        private static string FormatHeadingParagraphLine(int listIndex, ParagraphAnalysis p)
        {
            int[] nums;
            string parts = "-";
            string source = p.Text ?? string.Empty;
            if (!string.IsNullOrEmpty(p.DetectedNumberLiteral))
            {
                string lit = p.DetectedNumberLiteral.Trim();
                string trimmed = source.TrimStart();
                if (!trimmed.StartsWith(lit))
                    source = lit + trimmed;
            }
            if (NumberingPatternMatcher.TryExtractNumberParts(source, out nums) && nums != null && nums.Length > 0)
                parts = string.Join(",", nums);

            return "ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | Role=" + p.Role
                + " | Pattern=" + (p.DetectedNumberPattern ?? "-")
                + " | L=" + p.DetectedNumberLevel
                + " | Parts=[" + parts + "]"
                + " | Literal=" + PreviewText(p.DetectedNumberLiteral, 16)
                + " | OrigStyle=" + (p.OriginalStyleName ?? "-")
                + " | Text=" + PreviewText(p.Text);
        }

        /// <summary>
        /// Cover, TOC and body-title lines each use their own phase/detail pair with a separate
        /// tag, all gated by IsVerbose.
        /// </summary>
        public static void CoverPhase(string phaseTitle)
        {
            if (!IsVerbose) return;
            LogHelper.Info(CoverTag + " ===== " + phaseTitle + " =====");
        }

        public static void CoverDetail(string message)
        {
            if (!IsVerbose) return;
            LogHelper.Info(CoverTag + " " + message);
        }

        public static void TocPhase(string phaseTitle)
        {
            if (!IsVerbose) return;
            LogHelper.Info(TocTag + " ===== " + phaseTitle + " =====");
        }

        public static void TocDetail(string message)
        {
            if (!IsVerbose) return;
            LogHelper.Info(TocTag + " " + message);
        }

        // ====== 结构识别阶段日志 ======

        /// <summary>CoverDetector 识别结果：封面区间 + 副标题/单位/日期/密级候选段表。</summary>
        public static void LogCoverDetectSummary(DocumentStructure structure, int coverStartIndex, int coverEndIndex)
        {
            // The cover range is half-open [start,end) and clipped to the paragraph count;
            // coverStartIndex is used directly as a list index, so it must be non-negative
            // whenever the range is non-empty. Each block index list is printed only when present
            // and non-empty.
            if (!IsVerbose || structure?.Paragraphs == null) return;
            CoverPhase("CoverDetector 识别结果");
            CoverDetail("封面区间 ListIdx=[" + coverStartIndex + "," + coverEndIndex + ")");
            if (structure.CoverTopBlockIndexes != null && structure.CoverTopBlockIndexes.Count > 0)
                CoverDetail("TopBlockIndexes=" + string.Join(",", structure.CoverTopBlockIndexes));
            if (structure.CoverMiddleBlockIndexes != null && structure.CoverMiddleBlockIndexes.Count > 0)
                CoverDetail("MiddleBlockIndexes=" + string.Join(",", structure.CoverMiddleBlockIndexes));
            if (structure.CoverMiddleSecondaryBlockIndexes != null && structure.CoverMiddleSecondaryBlockIndexes.Count > 0)
                CoverDetail("MiddleSecondaryIndexes=" + string.Join(",", structure.CoverMiddleSecondaryBlockIndexes));
            if (structure.CoverBottomBlockIndexes != null && structure.CoverBottomBlockIndexes.Count > 0)
                CoverDetail("BottomBlockIndexes=" + string.Join(",", structure.CoverBottomBlockIndexes));
            if (structure.CoverDraftingUnitIndexes != null && structure.CoverDraftingUnitIndexes.Count > 0)
                CoverDetail("DraftingUnitIndexes=" + string.Join(",", structure.CoverDraftingUnitIndexes));
            if (structure.CoverDraftingDateIndexes != null && structure.CoverDraftingDateIndexes.Count > 0)
                CoverDetail("DraftingDateIndexes=" + string.Join(",", structure.CoverDraftingDateIndexes));
            for (int i = coverStartIndex; i < coverEndIndex && i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                // Null and empty paragraphs inside the range are skipped without a placeholder
                // line.
                if (p == null || p.IsEmpty) continue;
                // FontSizeScale prints up to three decimals, so 1.25 gives "1.25" and 1.3333 gives
                // "1.333".
                CoverDetail("ListIdx=" + i
                    + " | WordIdx=" + p.Index
                    + " | Role=" + p.Role
                    + " | FontSizeScale=" + p.FontSizeScale.ToString("0.###")
                    + " | OrigStyle=" + (p.OriginalStyleName ?? "-")
                    + " | Text=" + PreviewText(p.Text));
            }
        }

        /// <summary>
        /// 套用阶段封面段是否「跟着目标 Word 样式走」的判定结果：
        /// StyleApplier 走快速路径时封面特别注意的「SKIP 跟内置样式走」很容易被忽略，
        /// 这条日志把 skipFastPath 的结果直接打出来，避免排查时只看到「跳过」二字却不知道为什么。
        /// </summary>
        public static void LogCoverApplyVerdict(int listIndex, ParagraphAnalysis p, string styleKey,
            double templateFontSize, double effectiveFontSize, double fontSizeScale,
            bool fastPathSkipped, bool applyDirectFormat,
            string liveStyleBefore, float fontSizeBefore, string fontBefore,
            float fontSizeAfter, string fontAfter)
        {
            // Template and effective sizes use default double formatting while the scale is
            // limited to three decimals; fonts before and after print as name/size pairs.
            if (!IsDetailVerbose || p == null) return;
            CoverDetail("套用 | ListIdx=" + listIndex
                + " | WordIdx=" + p.Index
                + " | Role=" + p.Role
                + " | StyleKey=" + (styleKey ?? "-")
                + " | 模板字号=" + templateFontSize
                + " | 有效字号=" + effectiveFontSize
                + " | FontSizeScale=" + fontSizeScale.ToString("0.###")
                + " | 快速路径跳过=" + fastPathSkipped
                + " | 写直接格式=" + applyDirectFormat
                + " | 原Word样式=" + (liveStyleBefore ?? "-")
                + " | 字体前=" + (fontBefore ?? "-") + "/" + fontSizeBefore
                + " | 字体后=" + (fontAfter ?? "-") + "/" + fontSizeAfter
                + " | Text=" + PreviewText(p.Text));
        }

        /// <summary>TocParagraphDetector：命中「手工目录」前置跳过标题 / 注释。</summary>
        public static void LogManualTocFrontMatterSkip(string text, string reason)
        {
            // reason is printed with no fallback; a null reason leaves the field empty.
            if (!IsVerbose) return;
            TocDetail("跳过前辅文(保留) | Text=" + PreviewText(text, 40) + " | 原因=" + reason);
        }

        /// <summary>TocParagraphDetector：手工目录条目快照。</summary>
        public static void LogManualTocEntryList(IList<string> entryTexts)
        {
            // The header line is always written; a null or empty list then writes "(无条目)" instead
            // of entries and a count.
            if (!IsVerbose) return;
            TocPhase("手工目录条目列表");
            if (entryTexts == null || entryTexts.Count == 0)
            {
                TocDetail("(无条目)");
                return;
            }
            // Each entry is shown with its zero-based position and text capped at 48 characters.
            for (int i = 0; i < entryTexts.Count; i++)
            {
                TocDetail("  [" + i + "] " + PreviewText(entryTexts[i], 48));
            }
            TocDetail("共 " + entryTexts.Count + " 条");
        }

        /// <summary>TocParagraphDetector：被判定为「非目录内容」的候选段决策。</summary>
        public static void LogTocParagraphSkipped(int listIndex, ParagraphAnalysis p, string reason)
        {
            if (!IsVerbose || p == null) return;
            TocDetail("跳过套用 | ListIdx=" + listIndex + " | WordIdx=" + p.Index
                + " | 原因=" + (reason ?? "-")
                + " | OrigStyle=" + (p.OriginalStyleName ?? "-")
                + " | Text=" + PreviewText(p.Text));
        }

        /// <summary>TocParagraphDetector：定位手工目录范围结果。</summary>
        public static void LogManualTocLocate(
            string headerText, int headerRangeStart, int headerRangeEnd,
            string lastEntryText, int lastEntryRangeStart, int lastEntryRangeEnd,
            string stopReason)
        {
            // Both ranges are half-open [start,end), and the stop reason records why the scan for
            // entries ended.
            if (!IsVerbose) return;
            TocPhase("手工目录定位");
            TocDetail("标题段 Text=" + PreviewText(headerText, 56) + " | Range=[" + headerRangeStart + "," + headerRangeEnd + ")");
            TocDetail("最后条目 Text=" + PreviewText(lastEntryText, 56) + " | Range=[" + lastEntryRangeStart + "," + lastEntryRangeEnd + ") | 扫描终止=" + (stopReason ?? "-"));
        }

        /// <summary>TocGenerator：替换目录过程中每个关键步骤的活段落状态。</summary>
        public static void LogManualTocReplaceStep(string step, string detail)
        {
            if (!IsVerbose) return;
            TocDetail("替换步骤·" + (step ?? "-") + " | " + (detail ?? "-"));
        }

        /// <summary>TocGenerator：替换过程中关键段落的活状态快照。</summary>
        public static void LogLiveParagraphSnapshot(string label, int rangeStart, int rangeEnd, string styleName, string text)
        {
            if (!IsVerbose) return;
            TocDetail("段落快照·" + (label ?? "-") + " | Range=[" + rangeStart + "," + rangeEnd + ") | Style=" + (styleName ?? "-") + " | Text=" + PreviewText(text, 56));
        }

        /// <summary>TocGenerator：最终分支判定——为什么走（手工化 / 重建自动 / 跳过）。</summary>
        public static void LogTocRebuildDecision(int autoTocCount, bool allowManualReplacement, bool updateExistingAutoToc,
            bool hasLikelyManualToc, bool manualRangeLocated, int manualStart, int manualEnd,
            bool anyUpdated, string branch)
        {
            // One line records the inputs that chose the branch; ManualRange prints even when
            // manualRangeLocated is false, so it must be read together with that flag.
            if (!IsVerbose) return;
            TocPhase("TableOfContentsBuilder 决策");
            TocDetail("分支=" + (branch ?? "-")
                + " | 自动目录数=" + autoTocCount
                + " | AllowManualTocReplacement=" + allowManualReplacement
                + " | UpdateExistingAutoToc=" + updateExistingAutoToc
                + " | 疑似手工目录=" + hasLikelyManualToc
                + " | 定位手工范围=" + manualRangeLocated
                + " | ManualRange=[" + manualStart + "," + manualEnd + ")"
                + " | 已更新=" + anyUpdated);
        }

        // ====== BodyTitleInserter（正文标题插入/删除空段）阶段日志 ======

        public static void BodyTitlePhase(string phaseTitle)
        {
            if (!IsVerbose) return;
            LogHelper.Info(BodyTitleTag + " ===== " + phaseTitle + " =====");
        }

        public static void BodyTitleDetail(string message)
        {
            if (!IsVerbose) return;
            LogHelper.Info(BodyTitleTag + " " + message);
        }

        /// <summary>test 模式：StructureRecognitionPipeline 末尾摘要，仅记日志，不参与 BodyTitleInserter 锚点计算。</summary>
        public static void LogStructureSignatureSummary(DocumentStructure structure)
        {
            // Computes BodyTitleScore only when TitleParagraphIndex lies inside the paragraph list
            // and the title text is not blank, otherwise -1. structure.Paragraphs is read only
            // once the index is non-negative, so it must be non-null in that case.
            if (!IsVerbose || structure == null) return;
            int guideScore = -1;
            if (structure.TitleParagraphIndex >= 0 && structure.TitleParagraphIndex < structure.Paragraphs.Count)
            {
                ParagraphAnalysis tp = structure.Paragraphs[structure.TitleParagraphIndex];
                if (tp != null && !string.IsNullOrWhiteSpace(tp.Text))
                    guideScore = BodyTitleCandidateRules.ComputePositiveScore(tp.Text);
            }
            string sigKind = "None";
            int sigFrom = -1;
            int sigTo = -1;
            // A signature block counts as present only with a non-negative StartListIndex;
            // otherwise the line shows "-1..-1|None".
            if (structure.SignatureBlock != null && structure.SignatureBlock.StartListIndex >= 0)
            {
                sigKind = structure.SignatureBlock.LayoutKind.ToString();
                sigFrom = structure.SignatureBlock.StartListIndex;
                sigTo = structure.SignatureBlock.EndListIndex;
            }
            BodyTitleDetail(
                "Test摘要 | BodyTitleScore=" + guideScore
                + " | TitleParagraphIndex=" + structure.TitleParagraphIndex
                + " | IsContractAgreement=" + structure.IsContractAgreementDocument
                + " | HasCoverPage=" + structure.HasCoverPage
                + " | SignatureBlock=" + sigFrom + ".." + sigTo + "|" + sigKind);
        }

        /// <summary>明细：开始清理空段时记录标志位与节数（test 输出）。</summary>
        public static void LogBodyTitleCleanupStart(string stepLabel, bool hasCover, bool hasToc, int documentSectionCount)
        {
            if (!IsVerbose) return;
            BodyTitlePhase("清理本页上方空段 · " + (stepLabel ?? "-"));
            BodyTitleDetail("HasCover=" + hasCover + " | HasToc=" + hasToc + " | 文档节数=" + documentSectionCount + " | AiDiagnostics.mode=" + AiDiagnostics.GetMode());
        }

        /// <summary>明细：解析正文标题锚点（来源/索引/范围）（test 输出）。</summary>
        public static void LogBodyTitleAnchorResolved(string resolveSource, int listIndex, int structureTitleParagraphIndex,
            int rangeStart, int rangeEnd, string structureRole, string styleNameLocal, string anchorText)
        {
            // The anchor text is allowed 80 characters, more than other previews, and the
            // structure's title index is printed beside the resolved ListIdx.
            if (!IsVerbose) return;
            BodyTitleDetail("锚点 | 来源=" + (resolveSource ?? "-")
                + " | ListIdx=" + listIndex
                + " | Structure.TitleParagraphIndex=" + structureTitleParagraphIndex
                + " | Range=[" + rangeStart + "," + rangeEnd + ")"
                + " | StructureRole=" + (structureRole ?? "-")
                + " | Style=" + (styleNameLocal ?? "-")
                + " | Text=" + PreviewText(anchorText, 80));
        }

        /// <summary>明细：本次正文标题位置附近“可删除/不可删除”判定的区间边界（test 输出）。</summary>
        public static void LogBodyTitleCleanupRange(string stepLabel, int minStartExclusive, int coverEnd,
            int tocParagraphEnd, int autoTocEnd)
        {
            // MinStart is the exclusive lower bound for deleting empty paragraphs, printed next to
            // the cover end and both TOC end positions.
            if (!IsVerbose) return;
            BodyTitleDetail("区间·" + (stepLabel ?? "-")
                + " | MinStart(删空下界)=" + minStartExclusive
                + " | CoverEnd=" + coverEnd
                + " | TocParagraphEnd=" + tocParagraphEnd
                + " | AutoTocEnd=" + autoTocEnd);
        }

        /// <summary>明细：本次清理结果（删了几段、停在什麽地方）（test 输出）。</summary>
        public static void LogBodyTitleEmptyCleanupResult(string stepLabel, int removed, int minStart, string note)
        {
            if (!IsVerbose) return;
            // The note is appended only when non-empty.
            BodyTitleDetail("结果·" + (stepLabel ?? "-") + " | 已删空段=" + removed + " | MinStart=" + minStart
                + (string.IsNullOrEmpty(note) ? string.Empty : " | " + note));
        }

        /// <summary>明细：因上一段非空或护栏阻止而终止回溯（test 输出）。</summary>
        public static void LogBodyTitleEmptyCleanupBlocked(string stepLabel, string reason, int prevRangeStart,
            int prevPage, string prevTextPreview)
        {
            // Records the paragraph that stopped the backward walk: its range start, page and a
            // 40-character preview.
            if (!IsVerbose) return;
            BodyTitleDetail("未删·" + (stepLabel ?? "-") + " | 原因=" + (reason ?? "-")
                + " | PrevStart=" + prevRangeStart + " | PrevPage=" + prevPage
                + " | PrevText=" + PreviewText(prevTextPreview, 40));
        }

        /// <summary>debug：记录末尾回溯过程每一步的判重走向（INSIDE-TOC / 手工项 / 目录标题等）。</summary>
        public static void LogTocEndWalkStep(int stepIndex, string verdict, string textPreview,
            int rangeStart, int rangeEnd, bool insideAutoToc, bool isManualTocItem, bool isTocTitle)
        {
            // A negative rangeStart prints the range as "-", for steps that carry no paragraph
            // range.
            if (!IsVerbose) return;
            TocDetail("分节·回溯 #" + stepIndex + " | " + (verdict ?? "-")
                + " | Range=" + (rangeStart >= 0 ? "[" + rangeStart + "," + rangeEnd + ")" : "-")
                + " | InsideToc=" + insideAutoToc
                + " | ManualItem=" + isManualTocItem
                + " | TocTitle=" + isTocTitle
                + " | Text=" + PreviewText(textPreview, 48));
        }

        /// <summary>输出"锚点命中"日志。</summary>
        public static void LogTocSectionBreakAnchor(string resolveSource, int anchorRangeStart, int anchorRangeEnd,
            string anchorTextPreview, bool anchorInsideAutoToc, bool anchorIsTocTitle,
            int bodyTitleRangeStart, int autoTocEndExclusive)
        {
            // Shows whether the resolved anchor sits inside an automatic TOC or is the TOC title,
            // next to the body start and TOC end positions.
            if (!IsVerbose) return;
            TocDetail("分节·锚点 | 来源=" + (resolveSource ?? "-")
                + " | Anchor=[" + anchorRangeStart + "," + anchorRangeEnd + ")"
                + " | InsideToc=" + anchorInsideAutoToc
                + " | IsTocTitle=" + anchorIsTocTitle
                + " | BodyStart=" + bodyTitleRangeStart
                + " | AutoTocEnd=" + autoTocEndExclusive
                + " | Text=" + PreviewText(anchorTextPreview, 56));
        }

        /// <summary>输出"锚点未解析"日志。</summary>
        public static void LogTocSectionBreakUnresolved(int bodyTitleRangeStart, int autoTocEndExclusive)
        {
            if (!IsVerbose) return;
            TocDetail("分节·锚点未解析 | BodyStart=" + bodyTitleRangeStart + " | AutoTocEnd=" + autoTocEndExclusive);
        }

        public static void LogTocSectionBreakInsertPlan(string phase, bool hasAnchor,
            bool bodyNotAtSectionStart, int documentSectionCount)
        {
            if (!IsVerbose) return;
            TocDetail("分节·计划·" + (phase ?? "-") + " | HasAnchor=" + hasAnchor
                + " | BodyNotAtSectionStart=" + bodyNotAtSectionStart
                + " | 文档节数=" + documentSectionCount);
        }

        public static void LogTocSectionBreakInsertResult(bool inserted, string anchorTextPreview)
        {
            if (!IsVerbose) return;
            TocDetail("分节·插入" + (inserted ? "成功" : "失败") + " | 锚点Text=" + PreviewText(anchorTextPreview, 56));
        }

        /// <summary>
        /// Flattens text onto one log line with a length cap; null or empty input gives "(空)".
        /// Example: "a", CR, LF, two spaces, "b" becomes "a b".
        /// </summary>
        public static string PreviewText(string text, int maxLen = 56)
        {
            if (string.IsNullOrEmpty(text)) return "(空)";
            // CR, LF and tab become spaces before trimming, and the loop below collapses runs of
            // spaces by repeated replacement; whitespace-only input ends up as an empty string,
            // not "(空)".
            string s = text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            while (s.IndexOf("  ") >= 0) s = s.Replace("  ", " ");
            if (s.Length <= maxLen) return s;
            // Cut at maxLen characters with "…" added after, so a shortened result is maxLen + 1
            // characters long.
            return s.Substring(0, maxLen) + "…";
        }
    }
}
