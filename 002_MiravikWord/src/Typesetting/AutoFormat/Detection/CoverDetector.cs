/*
 * Decides whether a Word document opens with a cover and, if so, assigns cover roles and font
 * scales to paragraphs of a shared DocumentStructure. Detect runs the existence gate once per
 * structure: it collects first-page paragraph indices, builds a title block, locates the body
 * start, scores evidence, applies deny rules and writes a CoverDecision and index ranges back. The
 * region steps read those fields, so the gate must run first. A same-page cover block gets light
 * labelling; a cover page is split into blocks at empty paragraphs, given roles by block count,
 * overlaid with field roles, cut after its last drafting date and font-scaled.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Word;
using Miravik.Word.Common;
using Miravik.Word.Typesetting.AutoFormat.Apply;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    /// <summary>
    /// 封面识别(结构化版)。
    ///
    /// 调用顺序:
    /// 0. EnsureCoverPageGateEvaluated —— 存在性门控:裁决为 StandaloneCover / PossibleCover / CoverBlock / None
    /// 1. Detect 首步 TryLocateCoverRegion —— 先定扫描区:
    ///    跳过开头空段,遇到章标题、目录、分页符或扫描上限(默认 30 段)截止
    /// 2. Detect 第二步 SplitIntoBlocksByEmptyGaps —— 在区间内按「非空段落」
    ///    切块,块之间的空段被视为分隔符,不计入封面角色
    /// 3. AssignBlockRolesByCount —— 按块数推断封面角色:
    ///    1 块 → CoverMiddleBlock(居中标题)
    ///    2 块 → CoverMiddleBlock + CoverBottomBlock
    ///    ≥ 3 块 → CoverTopBlock(首块) + CoverMiddleBlock(中间各块合并) + CoverBottomBlock(末块)
    /// 4. RunSemanticOverlay —— 对每段做字段词典匹配,命中则覆盖为
    ///    CoverProjectName/CoverDocumentType/CoverDraftingUnit/CoverDraftingDate 等语义角色
    /// 5. ApplyAdaptiveFontSize —— 各块段落数超过阈值时按比例缩字
    ///
    /// 设计原则:
    /// - 不依赖固定词表/固定位置来"判定"封面;词表仅用于语义 overlay
    /// - 空段落作为天然分隔符,无手工维护规则
    /// </summary>
    public static class CoverDetector
    {
        /// <summary>首页字数上限。</summary>
        public const int MaxCoverFirstPageWordCount = 800;

        /// <summary>
        /// 封面存在性得分阈值:Standalone/CoverBlock 裁决时总分至少提升到此值;评分兜底也以此为门槛。
        /// </summary>
        public const double CoverPageExistenceScoreThreshold = 50d;

        /// <summary>
        /// 长正文段判据(≥ 该字数即视为正文)。
        /// 取 100 是为了避免封面副标题(年月日 / 编制单位等短文本)被误判为正文。
        /// </summary>
        public const int MinLongBodyParagraphCharsForSinglePage = 100;

        /// <summary>
        /// 产品介绍子项短段(≤ 该字数)常为段落编号+标签,如「1.3项目挑战与关键」。
        /// </summary>
        public const int MaxProductIntroSectionLabelChars = 48;

        /// <summary>封面顶块段落数阈值。</summary>
        public const int CoverTopMaxParagraphs = 5;

        /// <summary>封面中部块段落数阈值。</summary>
        public const int CoverMiddleMaxParagraphs = 2;

        /// <summary>封面底部块段落数阈值。</summary>
        public const int CoverBottomMaxParagraphs = 4;

        /// <summary>缩字倍率下限。</summary>
        public const double MinFontSizeScale = 0.5;

        /// <summary>
        /// 单标题块直接放行的字数上限。
        /// </summary>
        private const int TitleBlockDirectMaxChars = 80;

        /// <summary>
        /// 扩展标题块:放宽到 ≤120 以覆盖带副标题的工程封面;过长叙事段仍被 IsNarrativeParagraph 挡住。
        /// </summary>
        private const int TitleBlockExtendedMaxChars = 120;

        /// <summary>
        /// 工程长题名/副标题上限:超过此长度的多为正文叙事,
        /// 此时即便含「工程/项目」也须满足更严条件才进标题块。
        /// </summary>
        private const int TitleBlockAbsoluteMaxChars = 120;

        private const int MinBodyExpansionParagraphChars = 100;

        private const int MinContentCategoriesForScore = 2;

        private const bool CoverLayoutScoreEnabled = false;

        /// <summary>
        /// 将角色为篇名(Title)的段落从各封面索引集合中移除。
        /// </summary>
        public static void ExcludeTitleLinesFromCoverMetadata(DocumentStructure structure)
        {
            if (structure == null || structure.Paragraphs == null)
            {
                return;
            }

            // The cover index lists store positions in structure.Paragraphs, so the loop index is
            // the value to remove. Only the index lists change here; the paragraph keeps its Title
            // role.
            for (int i = 0; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.Role != ParagraphRole.Title)
                {
                    continue;
                }

                // Each call removes at most one occurrence of i from one list, and a missing list
                // is skipped inside RemoveCoverIndex.
                RemoveCoverIndex(structure.CoverTopBlockIndexes, i);
                RemoveCoverIndex(structure.CoverMiddleBlockIndexes, i);
                RemoveCoverIndex(structure.CoverMiddleSecondaryBlockIndexes, i);
                RemoveCoverIndex(structure.CoverDraftingUnitIndexes, i);
                RemoveCoverIndex(structure.CoverDraftingDateIndexes, i);
            }
        }

        /// <summary>
        /// Removes only the first occurrence of the index. A null list is ignored, so callers can
        /// pass every cover list without checking each one first.
        /// </summary>
        private static void RemoveCoverIndex(List<int> list, int index)
        {
            if (list == null)
            {
                return;
            }

            // IndexOf returns -1 when the index is absent, which leaves the list unchanged.
            int j = list.IndexOf(index);
            if (j >= 0)
            {
                list.RemoveAt(j);
            }
        }

        /// <summary>封面常见文档类别关键词(命中则不视为产品介绍标题)。</summary>
        private static readonly string[] CoverPageKeywords = new string[]
        {
            "报告", "方案", "设计", "合同", "论文", "说明书", "计划", "规划", "标书", "招标", "投标",
            "施工", "监理", "采购", "建设", "管理", "技术", "项目", "工程", "文件", "文档", "总结", "分析", "研究"
        };

        /// <summary>封面语义字段正则。</summary>
        private static readonly Regex ProjectNameLabelRegex = new Regex(
            @"^\s*(项目名称|课题名称|工程名称)(?:\s*[：:]\s*|\s+)(?<value>.+)$",
            RegexOptions.Compiled);

        /// <summary>
        /// A colon, full-width or ASCII, is required after the label. Without one the line does not
        /// count as a document-type field, and only the keyword pattern below can still match it.
        /// </summary>
        private static readonly Regex DocumentTypeLabelRegex = new Regex(
            @"^\s*(文档类别|文件类别|报告类别|类别)\s*[：:]\s*(?<value>.+)$",
            RegexOptions.Compiled);

        /// <summary>
        /// The leading and trailing ".*" put the whole line into the value group, so any line that
        /// merely contains one of these deliverable phrases matches. For example, a line naming
        /// some project followed by a feasibility-study-report phrase matches, with the whole
        /// trimmed line as its value.
        /// </summary>
        private static readonly Regex DocumentTypeKeywordRegex = new Regex(
            @"^\s*(?<value>.*(可行性研究报告|咨询报告|招标文件|投标文件|预算报告|结算报告|审计报告|评估报告|审核报告|实施方案|施工方案|设计文件|技术文件|项目建议书|初步设计|工程预算|工程估算|总价合同|总价文件|编制说明书|工程量清单|工程量清单编制|招标控制价|预算书|结算书|咨询报告|投标书).*)\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// The value group uses ".*", so a bare label followed by a colon with nothing after it
        /// still matches. Callers that need a name must check the value themselves, as
        /// ExtractOrganizationDisplayName does.
        /// </summary>
        private static readonly Regex DraftingUnitLabelRegex = new Regex(
            @"^\s*(编制单位|编制\s*单位|审核单位|送审单位|建设单位|咨询单位|施工单位|主编单位|报告编制|测评企业)\s*[：:]\s*(?<value>.*)$",
            RegexOptions.Compiled);

        /// <summary>编制/报告日期行(冒号可选)。</summary>
        private static readonly Regex DraftingDateLabelRegex = new Regex(
            @"^\s*(编制日期|编制\s*日期|编制时间|报告编制时间|完成日期|出版日期|发布日期)\s*[：:]?\s*(?<value>.+)$",
            RegexOptions.Compiled);

        /// <summary>
        /// 封面底部负责人短行,独立小段,可进 BottomBlock。
        /// </summary>
        private static readonly Regex CoverResponsiblePersonLabelRegex = new Regex(
            @"^\s*(建设单位负责人|建设单位财务负责人|项目负责人|财务负责人)\s*[：:]\s*(?<value>.+)$",
            RegexOptions.Compiled);

        /// <summary>
        /// 标题块保留:「第X标段」「第X分部」「G/S 线路号」等(不作为章级边界)。
        /// </summary>
        private static readonly Regex TitleBlockAllowListRegex = new Regex(
            @"(第[一二三四五六七八九十\d]+标段|第[一二三四五六七八九十\d]+分部|G\d+线|S\d+线)",
            RegexOptions.Compiled);

        /// <summary>从封面行提取机构名(字段行取冒号后的值,否则整行清洗)。</summary>
        public static string ExtractOrganizationDisplayName(string text)
        {
            // Blank input yields an empty string, never null, so callers can concatenate or
            // compare the result directly.
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            string trimmed = text.Trim();
            // A known unit label is tried first; its value wins when it is non-blank. A bare label
            // such as a drafting-unit label with only a colon has an empty value, so control falls
            // through to the colon split below.
            Match m = DraftingUnitLabelRegex.Match(trimmed);
            if (m.Success)
            {
                Group valueGroup = m.Groups["value"];
                if (valueGroup != null && valueGroup.Success && !string.IsNullOrWhiteSpace(valueGroup.Value))
                {
                    return TrimLeadingLabelPunctuation(valueGroup.Value);
                }
            }

            // A full-width colon is looked for first, and only when there is none is an ASCII
            // colon tried. A line with both is therefore split at its first full-width colon, even
            // when an ASCII colon comes earlier.
            int colon = trimmed.IndexOf('：');
            if (colon < 0)
            {
                colon = trimmed.IndexOf(':');
            }

            // colon > 0 needs a non-empty prefix and colon < Length - 1 needs at least one
            // character after it. A line such as a supervising-unit label not in the regex list,
            // followed by a colon and a name, is split here because its prefix contains the unit
            // word, and the name after the colon is returned.
            if (colon > 0 && colon < trimmed.Length - 1)
            {
                string prefix = trimmed.Substring(0, colon).Trim();
                if (prefix.IndexOf("单位", StringComparison.Ordinal) >= 0
                    || prefix.IndexOf("建设单位", StringComparison.Ordinal) >= 0)
                {
                    return TrimLeadingLabelPunctuation(trimmed.Substring(colon + 1));
                }
            }

            // Lines that are not unit fields are returned whole, with only leading colons and
            // spaces stripped.
            return TrimLeadingLabelPunctuation(trimmed);
        }

        /// <summary>去掉行首悬空「：」及空白。</summary>
        public static string TrimLeadingLabelPunctuation(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Trim first, then strip any run of leading colons, spaces and tabs one character at a
            // time. For example, a full-width colon, an ASCII colon and a space before a name all
            // go, leaving just the name.
            string s = text.Trim();
            while (s.Length > 0)
            {
                char c = s[0];
                if (c == '\uFF1A' || c == ':' || c == ' ' || c == '\t')
                {
                    // TrimStart after each removed character also drops other leading whitespace,
                    // so mixed runs are consumed in one pass of the loop.
                    s = s.Substring(1).TrimStart();
                    continue;
                }

                break;
            }

            return s;
        }

        /// <summary>封面项目名称(字段行优先,否则复用机构清洗)。</summary>
        public static string ExtractProjectDisplayName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            string trimmed = text.Trim();
            // The project-name pattern accepts either a colon or plain whitespace after the label,
            // so a label followed by a space and a road-project name yields just the project name.
            Match m = ProjectNameLabelRegex.Match(trimmed);
            if (m.Success)
            {
                Group valueGroup = m.Groups["value"];
                if (valueGroup != null && valueGroup.Success && !string.IsNullOrWhiteSpace(valueGroup.Value))
                {
                    return TrimLeadingLabelPunctuation(valueGroup.Value);
                }
            }

            // Non-labelled lines go through the organization cleaner, which also splits "...unit:
            // value" lines and strips leading colons.
            return ExtractOrganizationDisplayName(trimmed);
        }

        /// <summary>
        /// 封面主入口。
        /// 识别过程写入 AutoFormatDiagnostics 日志。
        /// </summary>
        public static void Detect(Microsoft.Office.Interop.Word.Document doc, DocumentStructure structure, FormatOptions options)
        {
            // An empty paragraph list has nothing to classify, and the gate is not run in that
            // case.
            if (structure == null || structure.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return;
            }
            // A missing options object means defaults, the same rule the gate and region helpers
            // follow.
            if (options == null) options = new FormatOptions();
            if (!options.DetectCover)
            {
                return;
            }

            // The gate is idempotent per structure; if an earlier stage already ran it, this call
            // returns at once and the stored decision is reused.
            EnsureCoverPageGateEvaluated(doc, structure, options);
            // A cover block shares its page with body text, so it gets only the light in-place
            // labelling and none of the block splitting or font scaling below.
            if (structure.HasCoverBlock)
            {
                DetectCoverBlockLight(structure, options);
                AutoFormatDiagnostics.CoverDetail(
                    "存在性门控: CoverBlock, 已轻量识别"
                    + " | 得分=" + (structure.CoverPageScore >= 0 ? structure.CoverPageScore.ToString("F1") : "—"));
                return;
            }

            // HasCoverPage is false for None, and for PossibleCover when TreatPossibleCoverAsCover
            // is off, so those documents stop here.
            if (!structure.HasCoverPage)
            {
                AutoFormatDiagnostics.CoverDetail(
                    "存在性门控: 判定无封面, 跳过区块识别"
                    + " | 得分=" + (structure.CoverPageScore >= 0 ? structure.CoverPageScore.ToString("F1") : "—")
                    + " | Decision=" + structure.CoverDecision.ToString());
                return;
            }

            int startIndex;
            int endIndex;
            // The region can still fail after a positive gate, for example when the first content
            // paragraph is a preserved-outline chapter heading.
            if (!TryLocateCoverRegion(structure, options, out startIndex, out endIndex))
            {
                return;
            }

            // The blocks hold list indices of non-empty paragraphs only; the empty paragraphs
            // between them act purely as separators.
            List<List<int>> blocks = SplitIntoBlocksByEmptyGaps(structure, startIndex, endIndex);
            if (blocks.Count == 0)
            {
                return;
            }

            // The order matters. Block roles come first; the title block then overrides them; the
            // overlay only touches paragraphs that hold block roles; promotion reads the
            // document-type roles the overlay set; the trim reads the date list the overlay
            // filled; and font scaling comes last because it skips field roles.
            AssignBlockRolesByCount(structure, blocks);
            ApplyTitleBlockAsCoverMiddleBlockRoles(structure);
            RunSemanticOverlay(structure, startIndex, endIndex);
            PromoteDocumentTypeAsCoverTitleWhenSoleMainVisual(structure, startIndex, endIndex);
            // This is the second trim of the region. The first, inside TryLocateCoverRegion, ran
            // before the overlay filled CoverDraftingDateIndexes, so this is where a cut after the
            // last date line can take effect.
            TrimCoverEndAfterDraftingDate(structure, ref startIndex, ref endIndex);
            ApplyAdaptiveFontSize(structure);
            AutoFormatDiagnostics.LogCoverDetectSummary(structure, startIndex, endIndex);
        }

        public static void MarkImplicitCoverFrontMatter(DocumentStructure structure, FormatOptions options)
        {
        }

        /// <summary>
        /// 从 fromIndex 起查找第一个正文章标题(保留原大纲级别或带正文标题编号)的下标;无则 -1。
        /// </summary>
        public static int FindFirstBodyChapterHeadingListIndex(DocumentStructure structure, int fromIndex)
        {
            if (structure?.Paragraphs == null)
            {
                return -1;
            }

            // Math.Max clamps a negative start to 0, so callers may pass any value.
            for (int i = Math.Max(0, fromIndex); i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                // Empty, container and TOC paragraphs never count as the first chapter, even when
                // they carry heading numbering.
                if (p == null || p.IsEmpty || p.IsInsideContainer || p.Role == ParagraphRole.TableOfContents)
                {
                    continue;
                }

                // A paragraph that keeps its original outline level is treated as a chapter start
                // without any text test.
                if (p.PreserveOriginalOutline)
                {
                    return i;
                }

                if (DocumentStructureAnalyzer.HasBodyHeadingNumberingIncludingWordList(p))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// 封面/前置元信息结束(右开区间):最后一个封面相关角色段之后;
        /// 其后遇到正文标题编号即停止扫描。
        /// </summary>
        public static int GetFrontCoverMetaEndExclusiveIndex(DocumentStructure structure)
        {
            if (structure?.Paragraphs == null)
            {
                return 0;
            }

            // Holds the last index with a cover-related role seen so far; -1 means none yet.
            int lastCoverRolIdx = -1;
            for (int i = 0; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty)
                {
                    continue;
                }

                // Cover-role paragraphs extend the range even when they come after other content,
                // so the result is always one past the last cover role met before the scan stops.
                if (IsCoverRelatedRole(p.Role))
                {
                    lastCoverRolIdx = i;
                    continue;
                }

                // A numbered body heading stops the scan only after at least one cover role has
                // been seen. For example, with cover roles at 0 to 4 and a heading at 6, the
                // result is 5; a heading at 0 is simply passed over.
                if (lastCoverRolIdx >= 0 && DocumentStructureAnalyzer.HasBodyHeadingNumberingIncludingWordList(p))
                {
                    break;
                }
            }

            // The end is exclusive, and 0 means no front cover metadata was found.
            if (lastCoverRolIdx >= 0) return lastCoverRolIdx + 1;
            return 0;
        }

        /// <summary>
        /// 封面元信息段下标集合结束（右开区间）。
        /// 依次取:最后编制日期行、最后编制单位行、前置封面角色段、CoverBlock 末端、CoverPage 末端。
        /// </summary>
        public static int ResolveCoverMetadataEndExclusiveIndex(DocumentStructure structure)
        {
            if (structure == null)
            {
                return 0;
            }

            // Sources are tried in priority order and the first hit wins: last drafting date, then
            // last drafting unit, then the last cover role, then the cover block end, then the
            // cover page end. For example, a date at 7 and a unit at 9 give 8, because the date is
            // checked first.
            int listEndExcl = GetLastCoverDraftingDateListIndex(structure);
            if (listEndExcl >= 0)
            {
                return listEndExcl + 1;
            }

            int draftEndExcl = GetLastCoverDraftingUnitListIndex(structure);
            if (draftEndExcl >= 0)
            {
                return draftEndExcl + 1;
            }

            // GetFrontCoverMetaEndExclusiveIndex returns 0 when nothing was found, so only a
            // positive value is accepted here.
            int frontEndExcl = GetFrontCoverMetaEndExclusiveIndex(structure);
            if (frontEndExcl > 0)
            {
                return frontEndExcl;
            }

            // The stored end fields are already exclusive, so they are returned unchanged.
            if (structure.HasCoverBlock && structure.CoverBlockEndIndex > 0)
            {
                return structure.CoverBlockEndIndex;
            }

            if (structure.HasCoverPage && structure.CoverEndIndex > 0)
            {
                return structure.CoverEndIndex;
            }

            return 0;
        }

        /// <summary>编制单位最后一行下标。</summary>
        public static int GetLastCoverDraftingUnitListIndex(DocumentStructure structure)
        {
            // A missing or empty list gives -1, which callers read as no drafting-unit line.
            if (structure?.CoverDraftingUnitIndexes == null || structure.CoverDraftingUnitIndexes.Count == 0)
            {
                return -1;
            }

            // The maximum is computed instead of taking the last element, so the result does not
            // depend on the order in which indices were added.
            int max = -1;
            foreach (int idx in structure.CoverDraftingUnitIndexes)
            {
                if (idx > max)
                {
                    max = idx;
                }
            }

            return max;
        }

        /// <summary>
        /// Implicit cover main title (evaluation report / training class report lines).
        /// </summary>
        public static bool LooksLikeImplicitCoverMainTitle(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Evaluation-report title lines return false here; callers that accept them, such as
            // HasObviousCoverTitleOnFirstPage, test LooksLikeEvaluationReportTitleLine separately
            // with an OR.
            if (BodyTitleCandidateRules.LooksLikeEvaluationReportTitleLine(text))
            {
                return false;
            }

            string t = text.Trim();
            // Field lines, lines containing a colon and lines that start with body heading
            // numbering are all ruled out before any keyword test, so a keyword inside a field
            // value never makes a line a title.
            if (DocumentStructureAnalyzer.IsFieldLabelLine(t))
            {
                return false;
            }

            // 含冒号:多为字段汇总行
            if (HeadingTextQualityFilter.ContainsColon(t))
            {
                return false;
            }

            if (DocumentStructureAnalyzer.StartsWithBodyHeadingNumbering(t))
            {
                return false;
            }

            // Lines over 40 characters are decided by the keyword helper first; shorter lines, and
            // long lines the helper rejects, fall through to the same keyword tests below.
            if (t.Length > 40 && LooksLikeImplicitCoverLongTitleKeywords(t))
            {
                return true;
            }

            // Either evaluation phrase anywhere in the line is enough on its own.
            if (t.IndexOf("训前测评", StringComparison.Ordinal) >= 0
                || t.IndexOf("测评报告", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            // The training-class word alone is not enough; it must appear together with a report,
            // company or limited-company word.
            if (t.IndexOf("培训班", StringComparison.Ordinal) >= 0)
            {
                if (t.IndexOf("报告", StringComparison.Ordinal) >= 0
                    || t.IndexOf("公司", StringComparison.Ordinal) >= 0
                    || t.IndexOf("有限", StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool LooksLikeImplicitCoverLongTitleKeywords(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Applies the same two keyword rules as the tail of LooksLikeImplicitCoverMainTitle,
            // on the untrimmed text.
            if (text.IndexOf("训前测评", StringComparison.Ordinal) >= 0
                || text.IndexOf("测评报告", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            if (text.IndexOf("培训班", StringComparison.Ordinal) >= 0)
            {
                if (text.IndexOf("报告", StringComparison.Ordinal) >= 0
                    || text.IndexOf("公司", StringComparison.Ordinal) >= 0
                    || text.IndexOf("有限", StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 存在性门控唯一入口(每份结构只评估一次)。
        /// - StandaloneCover:HasCoverPage=true。
        /// - PossibleCover:HasCoverPage 由 TreatPossibleCoverAsCover 决定。
        /// - CoverBlock / None:HasCoverPage=false。
        /// </summary>
        public static void EnsureCoverPageGateEvaluated(Microsoft.Office.Interop.Word.Document doc, DocumentStructure structure, FormatOptions options)
        {
            if (structure == null)
            {
                return;
            }

            // The flag makes the gate run once per structure; later calls, including those from
            // Detect and TryLocateCoverRegion, read the stored result.
            if (structure.CoverPageEvaluated)
            {
                return;
            }

            if (options == null)
            {
                options = new FormatOptions();
            }

            // The flag is set before evaluating, so even the options-off branch below counts as
            // evaluated and is never retried with other options.
            structure.CoverPageEvaluated = true;

            // With cover detection off, every cover field is forced to its negative value, so
            // later stages see a definite no-cover state instead of unset fields.
            if (!options.DetectCover)
            {
                structure.HasCoverPage = false;
                structure.HasCoverBlock = false;
                structure.CoverDecision = CoverDecision.None;
                structure.CoverPageScore = 0;
                return;
            }

            double score;
            // TryConfirmCoverPageExists has already written the decision, ranges and HasCoverBlock
            // into the structure through ApplyCoverExistenceToStructure; only the boolean and the
            // score are set again here.
            structure.HasCoverPage = TryConfirmCoverPageExists(doc, structure, options, out score);
            structure.CoverPageScore = score;

            // The diagnostics read structure fields, so they report the final written values,
            // including any supplemental deny.
            AutoFormatDiagnostics.CoverPhase("存在性门控");
            AutoFormatDiagnostics.CoverDetail(
                "CoverDecision=" + structure.CoverDecision.ToString()
                + " | HasCoverPage=" + structure.HasCoverPage.ToString()
                + " | HasCoverBlock=" + structure.HasCoverBlock.ToString()
                + " | Score=" + score.ToString("F1")
                + " | Rule=" + (structure.CoverMainRuleName ?? "—")
                + " | Evidence=" + (structure.CoverEvidenceSummary ?? "—")
                + " | Threshold=" + CoverPageExistenceScoreThreshold.ToString("F0"));
        }

        /// <summary>
        /// 首页须同时出现「明显标题」与「封面元信息」(日期、编制单位、项目名称、文档类别等)。
        /// </summary>
        public static bool MeetsMandatoryCoverExistenceRequirements(
            DocumentStructure structure,
            List<int> firstPageListIndices)
        {
            // Both checks look at the same first-page list, and the metadata scan is skipped when
            // no title is found.
            return HasObviousCoverTitleOnFirstPage(structure, firstPageListIndices)
                && HasCoverMetadataOnFirstPage(structure, firstPageListIndices);
        }

        /// <summary>是否存在「明显标题」(居中大字、评估报告题名、隐式封面题名等)。</summary>
        public static bool HasObviousCoverTitleOnFirstPage(
            DocumentStructure structure,
            List<int> firstPageListIndices)
        {
            if (structure == null || firstPageListIndices == null)
            {
                return false;
            }

            // Out-of-range indices are skipped instead of failing, so a list built against another
            // paragraph list cannot throw here.
            foreach (int idx in firstPageListIndices)
            {
                if (idx < 0 || idx >= structure.Paragraphs.Count)
                {
                    continue;
                }

                ParagraphAnalysis p = structure.Paragraphs[idx];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                string t = (p.Text ?? string.Empty).Trim();
                if (t.Length == 0)
                {
                    continue;
                }

                // Product-introduction and instruction titles are passed over before any positive
                // test, so a centred large product brochure heading never counts as a cover title.
                if (LooksLikeProductIntroDocumentTitle(t)
                    || LooksLikeDocumentInstructionTitle(t))
                {
                    continue;
                }

                // Text rules come before the visual rule; one matching line is enough to return
                // true.
                if (BodyTitleCandidateRules.LooksLikeEvaluationReportTitleLine(t)
                    || LooksLikeImplicitCoverMainTitle(t))
                {
                    return true;
                }

                // Visual rule: font size at least 16 points, 6 to 99 characters after trimming,
                // and centred alignment. Font and alignment come from the per-paragraph cache, so
                // Word is queried at most once per paragraph.
                if (SafeGetParagraphFontSize(p) >= 16f
                    && t.Length > 5
                    && t.Length < 100
                    && SafeGetParagraphAlignment(p) == WdParagraphAlignment.wdAlignParagraphCenter)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 是否存在常规封面元信息段(日期、编制单位、项目名称、文档类别、交付物题名、机构名等)。
        /// </summary>
        public static bool HasCoverMetadataOnFirstPage(
            DocumentStructure structure,
            List<int> firstPageListIndices)
        {
            if (structure == null || firstPageListIndices == null)
            {
                return false;
            }

            // The first line that matches any metadata rule ends the scan; the order of the tests
            // only decides which rule is hit first.
            foreach (int idx in firstPageListIndices)
            {
                if (idx < 0 || idx >= structure.Paragraphs.Count)
                {
                    continue;
                }

                ParagraphAnalysis p = structure.Paragraphs[idx];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                string t = (p.Text ?? string.Empty).Trim();
                if (t.Length == 0)
                {
                    continue;
                }

                // 日期:如「20xx年x月x日」「编制日期：」
                if (LooksLikeCoverDraftingDate(t))
                {
                    return true;
                }

                // 编制单位·建设单位等
                if (DraftingUnitLabelRegex.IsMatch(t))
                {
                    return true;
                }

                // 项目名称等
                if (ProjectNameLabelRegex.IsMatch(t))
                {
                    return true;
                }

                // 文档类别·报告类别·建议书等
                if (DocumentTypeLabelRegex.IsMatch(t) || DocumentTypeKeywordRegex.IsMatch(t))
                {
                    return true;
                }

                // 工程报告/预算书等交付物题名
                if (LooksLikeEngineeringDeliverableLine(t))
                {
                    return true;
                }

                // 有限公司等机构名
                if (t.Length <= 40
                    && SignatureDetector.ContainsOrganizationSuffix(t)
                    && !DocumentStructureAnalyzer.IsFieldLabelLine(t))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 单页文档:存在长正文段或正文标题信号时判为无封面。
        /// </summary>
        public static bool TryQuickDenySinglePageNonCoverDocument(
            Microsoft.Office.Interop.Word.Document doc,
            DocumentStructure structure,
            List<int> firstPageListIndices,
            out string reason)
        {
            // reason stays null unless this returns true; it then carries the counts used for the
            // diagnostics log.
            reason = null;
            if (structure == null || structure.Paragraphs == null || firstPageListIndices == null)
            {
                return false;
            }

            // This deny only applies to one-page documents; multi-page documents return false at
            // once and are judged by the other rules.
            if (!IsEffectivelySinglePageDocument(doc, structure, firstPageListIndices))
            {
                return false;
            }

            int longBodyCount = 0;
            int productIntroSignal = 0;
            string firstHead = null;

            // For a single-page document the whole paragraph list is scanned, not just the
            // first-page list.
            for (int i = 0; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                string t = (p.Text ?? string.Empty).Trim();
                if (t.Length == 0)
                {
                    continue;
                }

                if (firstHead == null)
                {
                    firstHead = t;
                }

                // Any paragraph of 100 or more trimmed characters counts as body text.
                if (IsLongBodyParagraph(p))
                {
                    longBodyCount++;
                }

                // 短标签行或正文章标题行
                if (IsLikelyProductIntroSectionLabel(p)
                    || IsLikelyBodyChapterHeadingParagraph(p))
                {
                    productIntroSignal++;
                }
            }

            // The first content line adds one more signal when it reads as a product-introduction
            // title.
            if (LooksLikeProductIntroDocumentTitle(firstHead))
            {
                productIntroSignal++;
            }

            // One signal of either kind is enough to deny the cover.
            if (longBodyCount > 0 || productIntroSignal > 0)
            {
                reason = "单页否定: 存在长正文或正文标题,按无封面"
                    + " | 长正文段=" + longBodyCount + " | 正文标题信号=" + productIntroSignal;
                return true;
            }

            return false;
        }

        /// <summary>
        /// 是否正文长段(去空白后字数 ≥ MinLongBodyParagraphCharsForSinglePage)。
        /// </summary>
        public static bool IsLongBodyParagraph(ParagraphAnalysis p)
        {
            if (p == null)
            {
                return false;
            }

            // Only leading and trailing whitespace is removed; spaces inside the text still count
            // toward the 100-character limit.
            string text = (p.Text ?? string.Empty).Trim();
            return text.Length >= MinLongBodyParagraphCharsForSinglePage;
        }

        /// <summary>
        /// 无编号的短标签行(非字段行、非日期、非长段)。
        /// </summary>
        public static bool IsLikelyProductIntroSectionLabel(ParagraphAnalysis p)
        {
            if (p == null)
            {
                return false;
            }

            string text = (p.Text ?? string.Empty).Trim();
            // Lines shorter than 2 or longer than 48 characters after trimming are never labels.
            if (text.Length < 2 || text.Length > MaxProductIntroSectionLabelChars)
            {
                return false;
            }

            if (DocumentStructureAnalyzer.IsFieldLabelLine(text))
            {
                return false;
            }

            if (LooksLikeCoverDraftingDate(text))
            {
                return false;
            }

            if (IsLongBodyParagraph(p))
            {
                return false;
            }

            // Any recognized numbering pattern rejects the line, so only unnumbered short lines
            // pass; numbered headings are caught by IsLikelyBodyChapterHeadingParagraph instead.
            NumberingMatch m = NumberingPatternMatcher.Match(text);
            if (m != null && m.IsMatch)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 物理页数为 1 时为单页;页数不可得时,以首页集合是否覆盖全部内容段判断。
        /// </summary>
        private static bool IsEffectivelySinglePageDocument(
            Microsoft.Office.Interop.Word.Document doc,
            DocumentStructure structure,
            List<int> firstPageListIndices)
        {
            // SafeGetDocumentPageCount returns 0 when the count is unknown, so 0 falls through to
            // the paragraph-based check below.
            int physical = SafeGetDocumentPageCount(doc);
            if (physical == 1)
            {
                return true;
            }

            if (physical > 1)
            {
                return false;
            }

            if (structure?.Paragraphs == null || firstPageListIndices == null)
            {
                return false;
            }

            // Counts non-empty paragraphs outside containers across the whole document.
            int totalContentParagraphs = 0;
            for (int i = 0; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p != null && !p.IsEmpty && !p.IsInsideContainer)
                {
                    totalContentParagraphs++;
                }
            }

            // The first-page list can include empty paragraphs while the total excludes them, so
            // the test compares counts, not membership. A document with no content paragraphs is
            // never called single-page.
            return totalContentParagraphs > 0
                && firstPageListIndices.Count >= totalContentParagraphs;
        }

        /// <summary>
        /// Returns 0 for a null document or a failed COM call, which callers read as an unknown
        /// page count.
        /// </summary>
        private static int SafeGetDocumentPageCount(Microsoft.Office.Interop.Word.Document doc)
        {
            if (doc == null)
            {
                return 0;
            }

            try
            {
                object missing = Type.Missing;
                // ComputeStatistics takes its second argument by reference, hence the local
                // holding Type.Missing.
                return doc.ComputeStatistics(WdStatistic.wdStatisticPages, ref missing);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 依语义锚点肯定同页封面。
        ///
        /// 判据(全部满足):
        /// - 不是范本说明、产品介绍、合同/协议文档
        /// - 存在正文章标题,且距文首 ≥ 3 段(扫描上限 45 段)
        /// - 章标题之前有编制日期,且有编制单位/字段行/机构名/明显题头之一
        /// - 首段不是说明书或产品介绍题头
        /// </summary>
        public static bool TryAffirmSamePageCoverBySemanticAnchors(
            DocumentStructure structure,
            List<int> firstPageListIndices)
        {
            // An empty structure has no anchors, so there is nothing to affirm.
            if (structure == null || structure.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return false;
            }

            int instructionClauseBlockCount;
            // The three quick denies run first; any one of them rules out a same-page cover before
            // the anchors are looked for.
            if (TryQuickDenyNumberedInstructionDocument(structure, firstPageListIndices, out instructionClauseBlockCount))
            {
                return false;
            }

            int productIntroCount;
            if (TryQuickDenyProductIntroBrochure(structure, firstPageListIndices, out productIntroCount))
            {
                return false;
            }

            int contractChapters;
            if (TryQuickDenyContractAgreementDocument(structure, firstPageListIndices, out contractChapters))
            {
                return false;
            }

            // 须找到首个正文章标题，否则不视为封面页
            int firstChapterIndex = FindFirstBodyChapterHeadingListIndex(structure, 0);
            // Without a first chapter heading there is no anchor to measure the front matter
            // against.
            if (firstChapterIndex < 0)
            {
                return false;
            }

            // 章题距文首 ≥3 段;过近的章题不是封面
            int gapBeforeFirstChapter = firstChapterIndex;
            // The scan covers at most the first 45 paragraphs. For example, a chapter at index 60
            // scans 0 to 44; a chapter at index 2 fails the at-least-3 check below.
            if (gapBeforeFirstChapter > 45)
            {
                gapBeforeFirstChapter = 45;
            }

            if (gapBeforeFirstChapter < 3)
            {
                return false;
            }

            bool hasDrafting = false;
            bool hasOrgOrLabel = false;
            string firstHead = null;

            // Each paragraph is classified once, in priority order: date, then organization or
            // field line, then title line, then visual title.
            for (int i = 0; i < gapBeforeFirstChapter; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                string t = (p.Text ?? string.Empty).Trim();
                if (t.Length == 0)
                {
                    continue;
                }

                if (firstHead == null)
                {
                    firstHead = t;
                }

                // A date line only sets the date flag, so it cannot also count as the organization
                // evidence.
                if (LooksLikeCoverDraftingDate(t))
                {
                    hasDrafting = true;
                    continue;
                }

                // 「XX 单位：」「项目名称：」或机构名
                if (DraftingUnitLabelRegex.IsMatch(t)
                    || DocumentStructureAnalyzer.IsFieldLabelLine(t)
                    || SignatureDetector.ContainsOrganizationSuffix(t))
                {
                    hasOrgOrLabel = true;
                    continue;
                }

                // 兜底:明显题头(居中 16pt+ 或 评估报告)
                ParagraphAnalysis head = p;
                if (BodyTitleCandidateRules.LooksLikeEvaluationReportTitleLine(t)
                    || LooksLikeImplicitCoverMainTitle(t))
                {
                    hasOrgOrLabel = true;
                    continue;
                }

                // Visual fallback: font size at least 16 points, centred, and more than 5
                // characters.
                float sz = SafeGetParagraphFontSize(head);
                if (sz >= 16f
                    && SafeGetParagraphAlignment(head) == WdParagraphAlignment.wdAlignParagraphCenter
                    && t.Length > 5)
                {
                    hasOrgOrLabel = true;
                }
            }

            // 否定门:题头像说明书/产品介绍
            if (firstHead != null)
            {
                // The negative gate is applied after the scan, so even full anchor evidence is
                // overridden by an instruction or product-introduction first line.
                if (LooksLikeDocumentInstructionTitle(firstHead))
                {
                    return false;
                }

                if (LooksLikeProductIntroDocumentTitle(firstHead))
                {
                    return false;
                }
            }

            // Both a date and at least one organization, field or title line are required.
            return hasDrafting && hasOrgOrLabel;
        }

        public static bool TryQuickAffirmCoverPage(
            DocumentStructure structure,
            List<int> firstPageListIndices,
            int totalWordCount)
        {
            // An empty first-page list can never be affirmed.
            if (structure == null || firstPageListIndices == null || firstPageListIndices.Count == 0)
            {
                return false;
            }

            // 文档体量极小才走快速肯定
            if (totalWordCount >= 300)
            {
                return false;
            }

            bool hasPageBreakAfterAny = false;
            bool hasObviousTitle = false;

            // Two flags are gathered in one pass: any listed paragraph with a page break after it,
            // and any centred 16-point line of 6 to 99 characters.
            foreach (int idx in firstPageListIndices)
            {
                if (idx < 0 || idx >= structure.Paragraphs.Count)
                {
                    continue;
                }

                ParagraphAnalysis p = structure.Paragraphs[idx];
                if (p == null || p.IsEmpty)
                {
                    continue;
                }

                // Page-break flags are resolved lazily, so they must be resolved before
                // HasPageBreakAfter is read.
                DocumentStructureAnalyzer.EnsurePageBreakFlagsResolved(p);
                if (p.HasPageBreakAfter)
                {
                    hasPageBreakAfterAny = true;
                }

                string textTrim = (p.Text ?? string.Empty).Trim();
                if (textTrim.Length > 5
                    && textTrim.Length < 100
                    && SafeGetParagraphFontSize(p) >= 16f
                    && SafeGetParagraphAlignment(p) == WdParagraphAlignment.wdAlignParagraphCenter)
                {
                    hasObviousTitle = true;
                }
            }

            // A page break and a visual title are both needed before the more expensive text
            // checks run.
            if (!hasPageBreakAfterAny || !hasObviousTitle)
            {
                return false;
            }

            // 首页含明显标题 + 编制/日期元信息
            if (!HasObviousCoverTitleOnFirstPage(structure, firstPageListIndices)
                || !HasCoverMetadataOnFirstPage(structure, firstPageListIndices))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 封面否定闸:范本说明文档,或首页前 8 个非空段中出现章标题(≥2 个,或 1 个且无封面元信息)时认为没有封面。
        /// </summary>
        public static bool TryQuickDenyCoverPage(
            DocumentStructure structure,
            List<int> firstPageListIndices)
        {
            if (structure == null || firstPageListIndices == null)
            {
                return false;
            }

            int instructionClauseCount;
            // An instruction or template document is denied before any heading counting.
            if (TryQuickDenyNumberedInstructionDocument(structure, firstPageListIndices, out instructionClauseCount))
            {
                return true;
            }

            int firstPageCount = 0;
            int obviousHits = 0;
            bool hasMetadata = false;
            // Only the first 8 non-empty first-page paragraphs are examined; the ninth ends the
            // loop.
            foreach (int listIndex in firstPageListIndices)
            {
                if (listIndex < 0 || listIndex >= structure.Paragraphs.Count)
                {
                    continue;
                }

                ParagraphAnalysis p = structure.Paragraphs[listIndex];
                if (p == null || p.IsEmpty)
                {
                    continue;
                }

                firstPageCount++;
                if (firstPageCount > 8)
                {
                    break;
                }

                string text = (p.Text ?? string.Empty).Trim();
                // A line counts as metadata, or as a heading, but never both. The if-else order
                // means a numbered line that is also centred at 16 points or more is taken as
                // metadata, not as a chapter heading.
                if (LooksLikeCoverDraftingDate(text)
                    || DraftingUnitLabelRegex.IsMatch(text)
                    || SignatureDetector.ContainsOrganizationSuffix(text))
                {
                    hasMetadata = true;
                }
                else if (SafeGetParagraphFontSize(p) >= 16f
                    && SafeGetParagraphAlignment(p) == WdParagraphAlignment.wdAlignParagraphCenter
                    && text.Length > 5
                    && text.Length < 100)
                {
                    hasMetadata = true;
                }
                else if (IsLikelyBodyChapterHeadingParagraph(p))
                {
                    obviousHits++;
                }
            }

            // 多章节 → 不是封面
            if (obviousHits >= 2)
            {
                return true;
            }

            // 只有章头且无封面元信息 → 章题同页,不是封面
            if (obviousHits >= 1 && !hasMetadata)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 合同 / 协议 / 补偿协议等模板:
        /// 合同篇名 + (甲方/乙方 或 鉴于 或 章题) = 不是封面。
        /// </summary>
        public static bool TryQuickDenyContractAgreementDocument(
            DocumentStructure structure,
            List<int> firstPageListIndices,
            out int chapterHeadingCount)
        {
            // chapterHeadingCount is always assigned, so callers can log it even when the method
            // returns false.
            chapterHeadingCount = 0;
            if (structure == null || structure.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return false;
            }

            // 找篇名
            string title = null;
            int titleIdx = -1;
            // The first non-empty paragraph outside containers is taken as the document title; the
            // contract check applies to it alone.
            for (int i = 0; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                string t = (p.Text ?? string.Empty).Trim();
                if (t.Length == 0)
                {
                    continue;
                }

                titleIdx = i;
                title = t;
                break;
            }

            if (titleIdx < 0 || !BodyTitleCandidateRules.LooksLikeContractDocumentTitle(title))
            {
                return false;
            }

            bool hasContractParty = false;
            bool hasPreamble = false;
            // Scans at most the 29 paragraphs after the title, or fewer near the end of the list.
            int scanEnd = Math.Min(structure.Paragraphs.Count, titleIdx + 30);
            for (int j = titleIdx + 1; j < scanEnd; j++)
            {
                ParagraphAnalysis p = structure.Paragraphs[j];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                string t = (p.Text ?? string.Empty).Trim();
                if (BodyTitleCandidateRules.IsContractPartyFieldLine(t))
                {
                    hasContractParty = true;
                }

                if (BodyTitleCandidateRules.LooksLikeContractPreambleLine(t))
                {
                    hasPreamble = true;
                }

                if (IsLikelyBodyChapterHeadingParagraph(p))
                {
                    chapterHeadingCount++;
                }
            }

            // A contract-style title with any party line, any preamble line or at least one
            // chapter heading in that window is treated as a contract, which has no cover.
            return hasContractParty || hasPreamble || chapterHeadingCount >= 1;
        }

        /// <summary>
        /// 产品介绍型文档:首段为产品介绍类标题,且其后(前 30 段内)有 ≥ 2 段章节标签或任一长正文段时判为无封面。
        /// </summary>
        public static bool TryQuickDenyProductIntroBrochure(
            DocumentStructure structure,
            List<int> firstPageListIndices,
            out int sectionHeadingCount)
        {
            // sectionHeadingCount is set on every path, so callers can log it even on false.
            sectionHeadingCount = 0;

            if (structure == null || structure.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return false;
            }

            int firstContentIndex = -1;
            string firstContentText = null;
            // The first non-empty paragraph outside containers must be a product-introduction
            // title before anything else is counted.
            for (int i = 0; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                string t = (p.Text ?? string.Empty).Trim();
                if (t.Length == 0)
                {
                    continue;
                }

                firstContentIndex = i;
                firstContentText = t;
                break;
            }

            if (firstContentIndex < 0 || !LooksLikeProductIntroDocumentTitle(firstContentText))
            {
                return false;
            }

            // The limit is an absolute index of 30, not 30 paragraphs after the title. For
            // example, a title at index 3 scans indices 4 to 29.
            int scanEnd = structure.Paragraphs.Count;
            if (scanEnd > 30)
            {
                scanEnd = 30;
            }

            int longBodyCount = 0;
            for (int i = firstContentIndex + 1; i < scanEnd; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                // Short unnumbered labels count as section headings here too, so two short lines
                // after the title are enough to deny.
                if (IsLikelyBodyChapterHeadingParagraph(p) || IsLikelyProductIntroSectionLabel(p))
                {
                    sectionHeadingCount++;
                }

                if (IsLongBodyParagraph(p))
                {
                    longBodyCount++;
                }
            }

            // At least two headings or labels, or one long paragraph, deny the cover.
            return sectionHeadingCount >= 2 || longBodyCount >= 1;
        }

        public static bool LooksLikeProductIntroDocumentTitle(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Lines over 40 characters are never product-introduction titles.
            string trimmed = text.Trim();
            if (trimmed.Length > 40)
            {
                return false;
            }

            // Field lines, instruction titles and implicit cover titles are excluded first, so the
            // product test below only sees other short lines.
            if (DocumentStructureAnalyzer.IsFieldLabelLine(trimmed))
            {
                return false;
            }

            if (LooksLikeDocumentInstructionTitle(trimmed))
            {
                return false;
            }

            if (LooksLikeImplicitCoverMainTitle(trimmed))
            {
                return false;
            }

            // Any cover keyword, such as a report, plan, project or engineering word, rules the
            // line out, so a line that names an engineering introduction is still not a product
            // brochure title.
            foreach (string kw in CoverPageKeywords)
            {
                if (trimmed.IndexOf(kw, StringComparison.Ordinal) >= 0)
                {
                    return false;
                }
            }

            // Two positive forms: the line ends with the introduction word, or it contains the
            // product-introduction phrase anywhere, for example a product-introduction manual
            // title that does not end with that word.
            if (trimmed.EndsWith("介绍", StringComparison.Ordinal))
            {
                return true;
            }

            if (trimmed.IndexOf("产品介绍", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 判断是否为范本/使用说明文档而非真封面:
        /// 首段为「使用说明」/「XX 范本…说明」类题头,后跟「二、三…」条款或多段说明正文。
        /// </summary>
        public static bool TryQuickDenyNumberedInstructionDocument(
            DocumentStructure structure,
            List<int> firstPageListIndices,
            out int instructionClauseCount)
        {
            // instructionClauseCount is always assigned so callers can log it.
            instructionClauseCount = 0;
            if (structure == null || structure.Paragraphs == null || firstPageListIndices == null)
            {
                return false;
            }

            string firstTitle = null;
            // The first non-empty first-page paragraph becomes the candidate title; clauses are
            // counted over every non-empty first-page paragraph, the title included.
            foreach (int idx in firstPageListIndices)
            {
                if (idx < 0 || idx >= structure.Paragraphs.Count)
                {
                    continue;
                }

                ParagraphAnalysis p = structure.Paragraphs[idx];
                if (p == null || p.IsEmpty)
                {
                    continue;
                }

                string text = (p.Text ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    continue;
                }

                if (firstTitle == null)
                {
                    firstTitle = text;
                }

                if (IsInstructionClauseParagraph(p, text))
                {
                    instructionClauseCount++;
                }
            }

            if (instructionClauseCount >= 2 && LooksLikeDocumentInstructionTitle(firstTitle))
            {
                return true;
            }

            // 首页题头+单条条款
            if (instructionClauseCount >= 1 && LooksLikeDocumentInstructionTitle(firstTitle))
            {
                return true;
            }

            // With no clause lines at all, two long explanatory lines after the title are enough.
            // The out count is raised to at least 2 so logs show the deny had clause-level weight.
            if (LooksLikeDocumentInstructionTitle(firstTitle)
                && CountInstructionBodyParagraphsAfterTitle(structure, firstPageListIndices, firstTitle) >= 2)
            {
                instructionClauseCount = Math.Max(instructionClauseCount, 2);
                return true;
            }

            return false;
        }

        private static bool IsInstructionClauseParagraph(ParagraphAnalysis p, string trimmedText)
        {
            // Either a Chinese ordinal clause or one of the fixed template sentence openings makes
            // a clause.
            if (IsChineseOrdinalClauseParagraph(p))
            {
                return true;
            }

            return LooksLikeTemplateInstructionClause(trimmedText);
        }

        /// <summary>
        /// 「二、合同条款及格式」等中文序数条款。
        /// 除正文硬编码序号外,也兼容 Word 自动列表生成的序号。
        /// </summary>
        public static bool IsChineseOrdinalClauseParagraph(ParagraphAnalysis p)
        {
            if (p == null)
            {
                return false;
            }

            // Numbering typed into the text is tested first.
            if (IsChineseOrdinalClauseParagraph((p.Text ?? string.Empty).Trim()))
            {
                return true;
            }

            // 条款序号由 Word 列表生成、正文本身无编号
            return DocumentStructureAnalyzer.HasBodyHeadingNumberingIncludingWordList(p);
        }

        public static bool IsChineseOrdinalClauseParagraph(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Only the pattern id named chinese_ideographic qualifies; other numbering styles in
            // the text return false.
            NumberingMatch m = NumberingPatternMatcher.Match(text.Trim());
            return m != null
                && m.IsMatch
                && string.Equals(m.PatternId, "chinese_ideographic", StringComparison.Ordinal);
        }

        public static bool LooksLikeTemplateInstructionClause(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string t = text.Trim();
            // Lines shorter than 12 characters are never template clauses, even when they start
            // with a listed opening.
            if (t.Length < 12)
            {
                return false;
            }

            // Three fixed openings are recognized; matching is ordinal and at the start of the
            // trimmed text only.
            if (t.StartsWith("本范本", StringComparison.Ordinal))
            {
                return true;
            }

            if (t.StartsWith("上传合同", StringComparison.Ordinal))
            {
                return true;
            }

            if (t.StartsWith("若在合同", StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }

        private static int CountInstructionBodyParagraphsAfterTitle(
            DocumentStructure structure,
            List<int> firstPageListIndices,
            string titleText)
        {
            // An empty title means there is nothing to find after, so the count is 0.
            if (structure == null || firstPageListIndices == null || string.IsNullOrEmpty(titleText))
            {
                return 0;
            }

            int count = 0;
            bool sawTitle = false;
            string tt = titleText.Trim();
            foreach (int idx in firstPageListIndices)
            {
                if (idx < 0 || idx >= structure.Paragraphs.Count)
                {
                    continue;
                }

                ParagraphAnalysis p = structure.Paragraphs[idx];
                if (p == null || p.IsEmpty)
                {
                    continue;
                }

                string text = (p.Text ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    continue;
                }

                // Paragraphs before the first one whose text equals the title are skipped; the
                // title itself is not counted.
                if (!sawTitle)
                {
                    if (text == tt)
                    {
                        sawTitle = true;
                    }

                    continue;
                }

                // Date, unit and organization lines are cover metadata, not explanatory text, so
                // they are never counted.
                if (LooksLikeCoverDraftingDate(text)
                    || DraftingUnitLabelRegex.IsMatch(text)
                    || SignatureDetector.ContainsOrganizationSuffix(text))
                {
                    continue;
                }

                // Only lines of 15 or more trimmed characters count as explanatory body text.
                if (text.Length >= 15)
                {
                    count++;
                }
            }

            return count;
        }

        public static bool LooksLikeDocumentInstructionTitle(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string t = text.Trim();
            // The usage-instructions phrase anywhere is enough; otherwise both the template word
            // and the explanation word must appear somewhere in the line.
            if (t.IndexOf("使用说明", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            if (t.IndexOf("范本", StringComparison.Ordinal) >= 0
                && t.IndexOf("说明", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            return false;
        }

        public static bool IsLikelyBodyChapterHeadingParagraph(ParagraphAnalysis p)
        {
            // Null or whitespace-only text is never a heading, even when the paragraph keeps an
            // outline level.
            if (p == null || string.IsNullOrWhiteSpace(p.Text))
            {
                return false;
            }

            // 保留原大纲级别的段落视为章级
            if (p.PreserveOriginalOutline)
            {
                return true;
            }

            // Word list numbering counts here as well as numbering typed into the text.
            if (DocumentStructureAnalyzer.HasBodyHeadingNumberingIncludingWordList(p))
            {
                return true;
            }

            string t = p.Text.Trim();
            // The 80-character limit applies only to the text and style tests below; the outline
            // and numbering tests above accept any length.
            if (t.Length > TitleBlockDirectMaxChars)
            {
                return false;
            }

            // Only numbering at heading level 1 or 2 counts as a chapter; deeper levels do not.
            NumberingMatch m = NumberingPatternMatcher.Match(t);
            if (m != null && m.IsMatch && m.EffectiveHeadingLevel <= 2)
            {
                return true;
            }

            // The Chinese style name is matched ordinally and the English one case-insensitively;
            // matching is by substring.
            string styleName = p.OriginalStyleName ?? string.Empty;
            if (styleName.IndexOf("标题 1", StringComparison.Ordinal) >= 0
                || styleName.IndexOf("Heading 1", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 首页收集遇分页标记时是否继续:仅当前面不远处有分节符,
        /// 且当前段为空段、目录段或手动目录行时继续,保留原大纲的章头一律截止。
        /// </summary>
        internal static bool ShouldContinueFirstPageCollectionPastPageBreakMarker(
            DocumentStructure structure,
            int previousListIndex,
            int currentListIndex)
        {
            if (structure?.Paragraphs == null)
            {
                return false;
            }

            // Without a section break at or just above the previous paragraph, every page-break
            // marker ends the first page.
            int sectionAnchorIdx = FindFrontMatterSectionBreakAnchorIndex(
                structure, previousListIndex);
            if (sectionAnchorIdx < 0)
            {
                return false;
            }

            // An out-of-range or null current paragraph lets collection continue; the caller then
            // handles it.
            if (currentListIndex < 0 || currentListIndex >= structure.Paragraphs.Count)
            {
                return true;
            }

            ParagraphAnalysis current = structure.Paragraphs[currentListIndex];
            if (current == null)
            {
                return true;
            }
            // A preserved-outline chapter heading always stops collection, even right after a
            // section break.
            if (current.PreserveOriginalOutline)
            {
                return false;
            }

            // 分节符后的空白段落
            if (current.IsEmpty)
            {
                return true;
            }

            if (current.Role == ParagraphRole.TableOfContents)
            {
                return true;
            }

            string text = (current.Text ?? string.Empty).Trim();
            if (ManualTableOfContentsDetector.IsManualTocHeader(text))
            {
                return true;
            }

            if (ManualTableOfContentsDetector.IsManualTocEntry(text))
            {
                return true;
            }

            if (ManualTableOfContentsDetector.LooksLikeFangYuanManualTocListItem(text, null))
            {
                return true;
            }

            if (ManualTableOfContentsDetector.IsPlainManualTocEntry(text))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 从 fromListIndex 向上(至多 4 段)查找以分节符结尾的段落;遇非空段仍未找到即停止。
        /// </summary>
        private static int FindFrontMatterSectionBreakAnchorIndex(
            DocumentStructure structure,
            int fromListIndex)
        {
            if (structure?.Paragraphs == null)
            {
                return -1;
            }

            // An out-of-range start means no anchor.
            if (fromListIndex < 0 || fromListIndex >= structure.Paragraphs.Count)
            {
                return -1;
            }

            const int maxLookBack = 4;
            // Looks at fromListIndex and up to four paragraphs above it. For example, from 10 it
            // checks 10, 9, 8, 7 and 6, but the first non-empty paragraph without a section break
            // stops the search.
            for (int k = fromListIndex; k >= 0 && k >= fromListIndex - maxLookBack; k--)
            {
                ParagraphAnalysis p = structure.Paragraphs[k];
                // Paragraphs without a Word paragraph object are skipped and do not stop the
                // search.
                if (p?.Paragraph == null)
                {
                    continue;
                }

                if (DocumentSectionBreakHelper.ParagraphRangeEndsWithSectionBreak(p.Paragraph))
                {
                    return k;
                }

                // 遇到非空正文仍未找到时停止往上翻
                if (!p.IsEmpty)
                {
                    break;
                }
            }

            return -1;
        }

        /// <summary>
        /// 将标题块 [TitleBlockStartIndex, TitleBlockEndIndex] 内的段落标为 CoverMiddleBlock(居中标题)。
        /// </summary>
        public static void ApplyTitleBlockAsCoverMiddleBlockRoles(DocumentStructure structure)
        {
            if (structure?.Paragraphs == null)
            {
                return;
            }

            // A missing or inverted title block leaves roles untouched.
            if (structure.TitleBlockStartIndex < 0 || structure.TitleBlockEndIndex < structure.TitleBlockStartIndex)
            {
                return;
            }

            // TitleBlockEndIndex is inclusive, hence the <= bound.
            for (int i = structure.TitleBlockStartIndex; i <= structure.TitleBlockEndIndex; i++)
            {
                ApplyCoverMiddleBlockRoleAtIndex(structure, i);
            }
        }

        /// <summary>将单个段落标为 CoverMiddleBlock,并从其他封面块集合中移除。</summary>
        public static void ApplyCoverMiddleBlockRoleAtIndex(DocumentStructure structure, int index)
        {
            // The index is bounds-checked, so callers may pass any value.
            if (structure == null || index < 0 || index >= structure.Paragraphs.Count)
            {
                return;
            }
            ParagraphAnalysis p = structure.Paragraphs[index];
            // Empty, container and preserved-outline paragraphs keep their roles.
            if (p == null || p.IsEmpty || p.IsInsideContainer)
            {
                return;
            }
            if (p.PreserveOriginalOutline)
            {
                return;
            }

            // A paragraph already in the role is left alone, so its list entry is not duplicated.
            if (p.Role == ParagraphRole.CoverMiddleBlock)
            {
                return;
            }

            ParagraphRole prevRole = p.Role;
            p.Role = ParagraphRole.CoverMiddleBlock;
            // The scale is reset to 1.0 so that earlier block scaling cannot shrink a title line.
            p.FontSizeScale = 1.0;
            // Removing the index from the other block lists keeps each index in one block list;
            // the drafting-unit and drafting-date lists are not touched here.
            structure.CoverTopBlockIndexes.Remove(index);
            structure.CoverMiddleSecondaryBlockIndexes.Remove(index);
            structure.CoverBottomBlockIndexes.Remove(index);
            if (!structure.CoverMiddleBlockIndexes.Contains(index))
            {
                structure.CoverMiddleBlockIndexes.Add(index);
            }

            if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.CoverDetail(
                    "TitleBlock→CoverMiddleBlock | ListIdx=" + index + " | 原Role=" + prevRole
                    + " | Text=" + TrimForLog(p.Text));
            }
        }

        public static List<int> CollectFirstPageListIndices(DocumentStructure structure)
        {
            List<int> indices = new List<int>();
            if (structure == null || structure.Paragraphs == null)
            {
                return indices;
            }

            int count = structure.Paragraphs.Count;
            int startIndex = -1;
            // Collection starts at the first non-empty paragraph that is outside containers and
            // not a TOC paragraph.
            for (int i = 0; i < count; i++)
            {
                ParagraphAnalysis analysis = structure.Paragraphs[i];
                if (analysis != null && !analysis.IsEmpty && !analysis.IsInsideContainer && analysis.Role != ParagraphRole.TableOfContents)
                {
                    startIndex = i;
                    break;
                }
            }

            if (startIndex < 0)
            {
                return indices;
            }

            // The first line decides two exemptions applied below: instruction documents may keep
            // clause rows, and product-introduction documents may keep any numbered row.
            string firstContentText = (structure.Paragraphs[startIndex]?.Text ?? string.Empty).Trim();
            bool instructionTitle = LooksLikeDocumentInstructionTitle(firstContentText);
            bool productIntroTitle = LooksLikeProductIntroDocumentTitle(firstContentText);

            indices.Add(startIndex);
            for (int i = startIndex + 1; i < count; i++)
            {
                ParagraphAnalysis current = structure.Paragraphs[i];
                if (current == null)
                {
                    continue;
                }

                DocumentStructureAnalyzer.EnsurePageBreakFlagsResolved(current);
                // A page break before this paragraph, or after the previous one, ends the page
                // unless the section-break continuation rule allows skipping it.
                if (current.HasPageBreakBefore && !ShouldContinueFirstPageCollectionPastPageBreakMarker(structure, i - 1, i))
                {
                    break;
                }

                ParagraphAnalysis previous = structure.Paragraphs[i - 1];
                if (previous != null)
                {
                    DocumentStructureAnalyzer.EnsurePageBreakFlagsResolved(previous);
                    if (previous.HasPageBreakAfter && !ShouldContinueFirstPageCollectionPastPageBreakMarker(structure, i - 1, i))
                    {
                        break;
                    }
                }

                // 保留原大纲的章头: 收入后停止,扫描不跨章
                if (current.PreserveOriginalOutline)
                {
                    indices.Add(i);
                    break;
                }

                // A numbered body heading ends the list without being added, unless it is a clause
                // row of an instruction document or the document is a product introduction.
                if (!current.IsEmpty
                    && !current.IsInsideContainer
                    && DocumentStructureAnalyzer.HasBodyHeadingNumberingIncludingWordList(current))
                {
                    string mbody = (current.Text ?? string.Empty).Trim();
                    bool isClauseRow = instructionTitle
                        && IsInstructionClauseParagraph(current, mbody);
                    // 产品介绍文档的编号行不挡住首页收集
                    if (!isClauseRow && !productIntroTitle)
                    {
                        // 正文章号: 停止首页扫描
                        break;
                    }
                }

                // The list is capped at 50 entries; a very long first page is truncated.
                if (indices.Count >= 50)
                {
                    break;
                }

                // Empty and container paragraphs are added too, so callers must filter them when
                // they need content only.
                indices.Add(i);
            }

            return indices;
        }

        /// <summary>
        /// 物理第 1 页段落下标集合(遇分页符止,至多 50 段)。
        /// </summary>
        public static List<int> CollectPhysicalFirstPageListIndices(DocumentStructure structure)
        {
            List<int> indices = new List<int>();
            if (structure == null || structure.Paragraphs == null)
            {
                return indices;
            }

            int count = structure.Paragraphs.Count;
            int startIndex = -1;
            // Same start rule as CollectFirstPageListIndices.
            for (int i = 0; i < count; i++)
            {
                ParagraphAnalysis analysis = structure.Paragraphs[i];
                if (analysis != null && !analysis.IsEmpty && !analysis.IsInsideContainer && analysis.Role != ParagraphRole.TableOfContents)
                {
                    startIndex = i;
                    break;
                }
            }

            if (startIndex < 0)
            {
                return indices;
            }

            indices.Add(startIndex);
            for (int i = startIndex + 1; i < count; i++)
            {
                ParagraphAnalysis current = structure.Paragraphs[i];
                if (current == null)
                {
                    continue;
                }

                // Same page-break rules as the gate list, but headings never end this list; the
                // two lists differ only where the gate list stopped at a chapter heading.
                DocumentStructureAnalyzer.EnsurePageBreakFlagsResolved(current);
                if (current.HasPageBreakBefore && !ShouldContinueFirstPageCollectionPastPageBreakMarker(structure, i - 1, i))
                {
                    break;
                }

                ParagraphAnalysis previous = structure.Paragraphs[i - 1];
                if (previous != null)
                {
                    DocumentStructureAnalyzer.EnsurePageBreakFlagsResolved(previous);
                    if (previous.HasPageBreakAfter && !ShouldContinueFirstPageCollectionPastPageBreakMarker(structure, i - 1, i))
                    {
                        break;
                    }
                }

                // Same 50-entry cap as the gate list.
                if (indices.Count >= 50)
                {
                    break;
                }

                indices.Add(i);
            }

            return indices;
        }

        public static int ResolveFirstPageWordCount(
            Microsoft.Office.Interop.Word.Document doc,
            DocumentStructure structure,
            List<int> firstPageListIndices)
        {
            if (doc != null)
            {
                try
                {
                    // Word's own first-page count is used when it is positive; an exception or 0
                    // falls through to the paragraph fallback.
                    int wordCount = WordHelper.GetFirstPageWordCount(doc);
                    if (wordCount > 0)
                    {
                        return wordCount;
                    }
                }
                catch
                {
                }
            }

            int total = 0;
            if (firstPageListIndices == null || structure?.Paragraphs == null)
            {
                return total;
            }

            // The fallback sums trimmed character counts of non-empty listed paragraphs, so it
            // counts characters, not words.
            foreach (int idx in firstPageListIndices)
            {
                if (idx < 0 || idx >= structure.Paragraphs.Count)
                {
                    continue;
                }
                ParagraphAnalysis p = structure.Paragraphs[idx];
                if (p == null || p.IsEmpty) continue;
                total += (p.Text ?? string.Empty).Trim().Length;
            }
            return total;
        }

        /// <summary>首节无页眉页脚时得 10 分,否则 0。</summary>
        public static double EvaluateNoHeaderFooterScore(Microsoft.Office.Interop.Word.Document doc)
        {
            if (doc == null) return 0;
            try
            {
                // 仅参考 section 1 的主页眉页脚是否非空白,是弱信号.
                bool hasHeader = false;
                bool hasFooter = false;
                try
                {
                    // Sections and Headers are 1-based COM collections; paragraph marks and form
                    // feeds are removed so a header holding only those counts as blank.
                    hasHeader = !string.IsNullOrWhiteSpace(doc.Sections[1].Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Range?.Text?
                        .Replace("\r", "").Replace("\f", ""));
                }
                catch { }
                // Each read has its own try, so a failed header read counts as no header and the
                // footer is still checked.
                try
                {
                    hasFooter = !string.IsNullOrWhiteSpace(doc.Sections[1].Footers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Range?.Text?
                        .Replace("\r", "").Replace("\f", ""));
                }
                catch { }
                // 10 only when both the primary header and footer are blank; any failure in the
                // outer try gives 0.
                return (!hasHeader && !hasFooter) ? 10 : 0;
            }
            catch { return 0; }
        }

        private static void EnsureFontAlignmentResolved(ParagraphAnalysis analysis)
        {
            if (analysis == null || analysis.FontAlignmentResolved)
            {
                return;
            }

            // The flag is set before the COM reads, so a failed read is not retried and the cache
            // keeps whatever value it already held.
            analysis.FontAlignmentResolved = true;
            Microsoft.Office.Interop.Word.Paragraph p = analysis.Paragraph;
            if (p == null)
            {
                return;
            }

            try
            {
                // Size is read from the whole paragraph range, so mixed sizes yield whatever Word
                // reports for the range.
                analysis.CachedFontSize = p.Range.Font.Size;
            }
            catch
            {
            }

            try
            {
                analysis.CachedAlignment = p.Alignment;
            }
            catch
            {
            }
        }

        private static float SafeGetParagraphFontSize(ParagraphAnalysis analysis)
        {
            if (analysis == null)
            {
                return 0;
            }

            // Every size read goes through the cache, so repeated rule checks on the same
            // paragraph cost one COM call.
            EnsureFontAlignmentResolved(analysis);
            return analysis.CachedFontSize;
        }

        private static WdParagraphAlignment SafeGetParagraphAlignment(ParagraphAnalysis analysis)
        {
            if (analysis == null)
            {
                // A null analysis is treated as left-aligned, which never passes the centred-title
                // tests.
                return WdParagraphAlignment.wdAlignParagraphLeft;
            }

            EnsureFontAlignmentResolved(analysis);
            return analysis.CachedAlignment;
        }

        /// <summary>
        /// 在结构化段落数组上确定封面区间。
        /// 起点 = 第一个非空、非目录段;
        /// 终点 = 命中章标题、目录行、分页符或扫描上限。
        /// 失败返回 false(文档没有可识别的封面区段)。
        /// </summary>
        public static bool TryLocateCoverRegion(
            DocumentStructure structure,
            FormatOptions options,
            out int startIndex,
            out int endIndex)
        {
            // Both outs are -1 on every failure path.
            startIndex = -1;
            endIndex = -1;

            if (structure == null || structure.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return false;
            }
            if (options == null) options = new FormatOptions();
            if (!options.DetectCover)
            {
                // 用户关闭封面识别,直接跳过.
                return false;
            }
            // A gate already run with a negative result ends the search; without a gate result,
            // the region is still located.
            if (structure.CoverPageEvaluated
                && !structure.HasCoverPage
                && !structure.HasCoverBlock)
            {
                return false;
            }

            int total = structure.Paragraphs.Count;
            for (int i = 0; i < total; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer || p.Role == ParagraphRole.TableOfContents)
                {
                    continue;
                }
                // If the first content paragraph is a preserved-outline chapter, the document
                // starts with body text and has no region.
                if (p.PreserveOriginalOutline)
                {
                    // 首个有效段即为保留原大纲的章头: 无封面区
                    return false;
                }

                startIndex = i;
                break;
            }

            if (startIndex < 0)
            {
                return false;
            }

            // The scan window defaults to 30 paragraphs from the start. For example, start 2 gives
            // a hard end of 32, cut to 20 when the document has 20 paragraphs.
            int hardCap = options.CoverScanHeadParagraphs > 0 ? options.CoverScanHeadParagraphs : 30;
            int scanHardEnd = startIndex + hardCap;
            if (scanHardEnd > total)
            {
                scanHardEnd = total;
            }
            // 门控已确定正文起点时,扫描不越过正文起点
            if (structure.CoverPageEvaluated && structure.BodyStartIndex > startIndex)
            {
                scanHardEnd = Math.Min(scanHardEnd, structure.BodyStartIndex);
            }

            endIndex = DetectCoverEndBoundary(structure, startIndex, scanHardEnd);
            // The trim only shortens the region when the date list already holds an index inside
            // it.
            if (endIndex > startIndex)
            {
                TrimCoverEndAfterDraftingDate(structure, ref startIndex, ref endIndex);
            }

            // Success needs at least one paragraph in the half-open range.
            return endIndex > startIndex;
        }

        private static int DetectCoverEndBoundary(DocumentStructure structure, int startIndex, int hardEnd)
        {
            // Defaults to the hard end, so a scan with no stop signal spans the whole window.
            int boundary = hardEnd;
            // 最近一处编制日期行之后的下标(日期行 + 1)
            int dateCutoffIndex = -1;
            // The start paragraph is never tested; a page break or heading on it cannot end the
            // region.
            for (int i = startIndex + 1; i < hardEnd; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null) continue;

                // 分页符截止
                DocumentStructureAnalyzer.EnsurePageBreakFlagsResolved(p);
                // A page break before paragraph i, or after paragraph i-1, puts the boundary at i,
                // so the paragraph after the break is excluded.
                if (p.HasPageBreakBefore)
                {
                    boundary = i;
                    break;
                }
                if (i > startIndex)
                {
                    ParagraphAnalysis previous0 = structure.Paragraphs[i - 1];
                    if (previous0 != null)
                    {
                        DocumentStructureAnalyzer.EnsurePageBreakFlagsResolved(previous0);
                        if (previous0.HasPageBreakAfter)
                        {
                            boundary = i;
                            break;
                        }
                    }
                }

                if (p.PreserveOriginalOutline || p.Role == ParagraphRole.Heading1)
                {
                    // 章标题前已有编制日期时,截止在日期行之后
                    if (dateCutoffIndex > startIndex && i > dateCutoffIndex)
                    {
                        boundary = dateCutoffIndex;
                        break;
                    }
                    boundary = i;
                    break;
                }
                if (p.Role == ParagraphRole.TableOfContents)
                {
                    boundary = i;
                    break;
                }
                if (ManualTableOfContentsDetector.IsManualTocHeader(p.Text))
                {
                    boundary = i;
                    break;
                }
                // Each new date line moves the cutoff, so the last date seen before any stop is
                // used.
                if (!p.IsEmpty && LooksLikeCoverDraftingDate(p.Text))
                {
                    dateCutoffIndex = i + 1;
                }
            }
            // With no stop signal at all, the region still ends right after the last date instead
            // of at the hard end.
            if (boundary == hardEnd && dateCutoffIndex > startIndex)
            {
                boundary = dateCutoffIndex;
            }
            AutoFormatDiagnostics.CoverDetail(
                "封面区间 | Start=" + startIndex
                + " | End=" + boundary
                + " | HardEnd=" + hardEnd
                + (dateCutoffIndex >= 0 ? " | 编制日期截止=" + dateCutoffIndex : ""));
            return boundary;
        }

        /// <summary>
        /// 按块阈值(顶块 5 / 中部 2 / 底部 4)对每个封面块应用缩字倍率。
        /// </summary>
        public static void ApplyAdaptiveFontSize(DocumentStructure structure)
        {
            if (structure == null) return;

            // The literal thresholds 5, 2 and 4 are the CoverTopMaxParagraphs,
            // CoverMiddleMaxParagraphs and CoverBottomMaxParagraphs values.
            ScaleDownBlockIfOverflow(structure, structure.CoverTopBlockIndexes, 5);

            // Primary and secondary middle lines are scaled as one group, so a title with many
            // subtitle lines shrinks as a whole.
            List<int> middle = new List<int>();
            if (structure.CoverMiddleBlockIndexes != null) middle.AddRange(structure.CoverMiddleBlockIndexes);
            if (structure.CoverMiddleSecondaryBlockIndexes != null) middle.AddRange(structure.CoverMiddleSecondaryBlockIndexes);
            ScaleDownBlockIfOverflow(structure, middle, 2);

            ScaleDownBlockIfOverflow(structure, structure.CoverBottomBlockIndexes, 4);
        }

        /// <summary>
        /// 单块段落数 &gt; threshold 时按 <c>threshold / count</c> 比例缩字;
        /// 最低不小于 0.5;语义字段段与底部块段不缩。
        /// </summary>
        public static void ScaleDownBlockIfOverflow(DocumentStructure structure, List<int> indexes, int threshold)
        {
            if (structure == null || indexes == null || indexes.Count == 0) return;
            if (threshold <= 0) return;

            // The count is the size of the index list, so duplicate entries in it raise the count.
            int count = indexes.Count;
            if (count <= threshold)
            {
                // 未超阈值,整块不缩
                return;
            }

            // Scale is threshold / count, clamped at 0.5. For example, 6 middle lines give 2/6 =
            // 0.33, raised to 0.5; 6 top lines give 5/6 = 0.83.
            double scale = (double)threshold / count;
            if (scale < 0.5) scale = 0.5;

            foreach (int idx in indexes)
            {
                if (idx < 0 || idx >= structure.Paragraphs.Count) continue;
                ParagraphAnalysis p = structure.Paragraphs[idx];
                if (p == null) continue;
                // Preserved outlines, field roles and bottom-block paragraphs keep their size even
                // when listed in the block.
                if (p.PreserveOriginalOutline) continue;
                if (IsSemanticCoverFieldRole(p.Role)) continue;
                if (p.Role == ParagraphRole.CoverBottomBlock) continue;
                p.FontSizeScale = scale;
            }
        }

        /// <summary>
        /// 在 [startIndex, endIndex) 内按空段落切块。
        /// 连续非空段落构成一个块;块之间被任意个空段落隔开。
        /// </summary>
        public static List<List<int>> SplitIntoBlocksByEmptyGaps(DocumentStructure structure, int startIndex, int endIndex)
        {
            List<List<int>> blocks = new List<List<int>>();
            List<int> current = null;
            for (int i = startIndex; i < endIndex; i++)
            {
                // No bounds check is done; callers pass an end no larger than the paragraph count.
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null)
                {
                    continue;
                }
                // Container paragraphs are skipped without splitting, so a block can run across
                // them.
                if (p.IsInsideContainer)
                {
                    continue;
                }
                if (p.PreserveOriginalOutline)
                {
                    // 保留原大纲的章头不属于封面区间,切块到此停止
                    break;
                }
                // A TOC paragraph is skipped without splitting, so it does not separate blocks
                // either.
                if (p.Role == ParagraphRole.TableOfContents)
                {
                    // 目录段不计入封面块
                    continue;
                }
                // Any number of consecutive empty paragraphs closes the current block once. For
                // example, text at 0 and 1, empties at 2 and 3, and text at 4 give [[0,1],[4]].
                if (p.IsEmpty)
                {
                    if (current != null && current.Count > 0)
                    {
                        blocks.Add(current);
                        current = null;
                    }
                }
                else
                {
                    if (current == null) current = new List<int>();
                    current.Add(i);
                }
            }
            // The last open block is flushed after the loop.
            if (current != null && current.Count > 0)
            {
                blocks.Add(current);
            }
            return blocks;
        }

        /// <summary>
        /// 按块数推断每块的封面角色。
        /// 块数==1: 居中标题
        /// 块数==2: 居中标题 + 底部
        /// 块数&gt;=3: 顶部 + 居中 + 底部(末块视作 Bottom)
        /// </summary>
        public static void AssignBlockRolesByCount(DocumentStructure structure, List<List<int>> blocks)
        {
            // Assumes a non-null structure; only the block count is checked.
            int n = blocks.Count;
            if (n == 0) return;

            if (n == 1)
            {
                // 单块:仅视为居中标题
                MarkMiddleBlockWithGradient(structure, blocks[0]);
                return;
            }

            if (n == 2)
            {
                // With two blocks the first is the centred title and the second the bottom; there
                // is no top block.
                MarkMiddleBlockWithGradient(structure, blocks[0]);
                MarkAllAs(structure, blocks[1], ParagraphRole.CoverBottomBlock);
                return;
            }

            // n>=3:顶部 + 居中(中间所有块合并) + 底部
            MarkAllAs(structure, blocks[0], ParagraphRole.CoverTopBlock);
            MarkAllAs(structure, blocks[n - 1], ParagraphRole.CoverBottomBlock);

            // 中间块合并为一组
            List<int> middle = new List<int>();
            for (int i = 1; i < n - 1; i++) middle.AddRange(blocks[i]);
            if (middle.Count > 0)
            {
                MarkMiddleBlockWithGradient(structure, middle);
            }
        }

        /// <summary>
        /// 把一个块的段落按梯度标记:首段 CoverMiddleBlock,其余 CoverMiddleSecondaryBlock。
        /// </summary>
        public static void MarkMiddleBlockWithGradient(DocumentStructure structure, List<int> blockIndexes)
        {
            if (blockIndexes == null) return;
            bool first = true;
            // Only the first eligible paragraph becomes the primary title; every later one is
            // secondary.
            foreach (int idx in blockIndexes)
            {
                if (idx < 0 || idx >= structure.Paragraphs.Count) continue;
                ParagraphAnalysis p = structure.Paragraphs[idx];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }
                // A preserved-outline chapter ends marking for the rest of the block.
                if (p.PreserveOriginalOutline)
                {
                    // 遇保留原大纲的章头即停止标记
                    return;
                }
                if (p.Role == ParagraphRole.TableOfContents)
                {
                    continue;
                }
                if (!first)
                {
                    p.Role = ParagraphRole.CoverMiddleSecondaryBlock;
                    // Indices are added without a Contains check, so marking the same block twice
                    // would duplicate list entries.
                    structure.CoverMiddleSecondaryBlockIndexes.Add(idx);
                    continue;
                }
                p.Role = ParagraphRole.CoverMiddleBlock;
                structure.CoverMiddleBlockIndexes.Add(idx);
                // first is cleared only after a paragraph is actually marked, so skipped leading
                // paragraphs do not use up the primary slot.
                first = false;
            }
        }

        public static void MarkAllAs(DocumentStructure structure, List<int> blockIndexes, ParagraphRole role)
        {
            if (blockIndexes == null) return;
            foreach (int idx in blockIndexes)
            {
                if (idx < 0 || idx >= structure.Paragraphs.Count) continue;
                ParagraphAnalysis p = structure.Paragraphs[idx];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }
                // As in MarkMiddleBlockWithGradient, a preserved-outline chapter ends marking for
                // the rest of the block.
                if (p.PreserveOriginalOutline)
                {
                    return;
                }
                if (p.Role == ParagraphRole.TableOfContents)
                {
                    continue;
                }
                // The role is set for any value passed, but only the four block roles are recorded
                // in an index list.
                p.Role = role;
                switch (role)
                {
                case ParagraphRole.CoverTopBlock:
                    structure.CoverTopBlockIndexes.Add(idx);
                    break;
                case ParagraphRole.CoverMiddleBlock:
                    structure.CoverMiddleBlockIndexes.Add(idx);
                    break;
                case ParagraphRole.CoverMiddleSecondaryBlock:
                    structure.CoverMiddleSecondaryBlockIndexes.Add(idx);
                    break;
                case ParagraphRole.CoverBottomBlock:
                    structure.CoverBottomBlockIndexes.Add(idx);
                    break;
                }
            }
        }

        /// <summary>
        /// 字段类语义 overlay:对封面块段落依次匹配项目名称、文档类别、编制单位、负责人、编制日期,
        /// 命中则用语义角色覆盖块级角色。
        /// 字段须有明确的标签词或特征,没有特征的短文本留在原块保留字号梯度。
        /// </summary>
        public static void RunSemanticOverlay(DocumentStructure structure, int startIndex, int endIndex)
        {
            // The range is half-open; callers pass the region bounds.
            for (int i = startIndex; i < endIndex; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer) continue;
                if (p.PreserveOriginalOutline)
                {
                    // 遇保留原大纲的章头即停止
                    break;
                }
                // Only paragraphs holding a block role are examined, so paragraphs reset by
                // trimming or marked otherwise keep their roles.
                if (!IsCoverBlockRole(p.Role)) continue;

                // The first match wins, in this order: project name, document type, drafting unit,
                // responsible person, date. For example, a project-name label whose value ends in
                // a budget-book phrase becomes CoverProjectName, not CoverDocumentType.
                if (TryMatchProjectName(p, structure, i)) continue;
                if (TryMatchDocumentType(p, structure, i)) continue;
                if (TryMatchDraftingUnit(p, structure, i)) continue;
                if (TryMatchCoverResponsiblePerson(p, structure, i)) continue;
                if (TryMatchDraftingDate(p, structure, i)) continue;
            }
        }

        public static bool IsCoverBlockRole(ParagraphRole role)
        {
            // The four roles assigned by block position, before any field overlay.
            return role == ParagraphRole.CoverTopBlock
                || role == ParagraphRole.CoverMiddleBlock
                || role == ParagraphRole.CoverMiddleSecondaryBlock
                || role == ParagraphRole.CoverBottomBlock;
        }

        /// <summary>封面相关段落角色(块角色 + 语义字段覆盖角色).</summary>
        public static bool IsCoverRelatedRole(ParagraphRole role)
        {
            // Block roles plus the four field roles; a responsible-person line holds
            // CoverBottomBlock, so it is covered by the block part.
            return IsCoverBlockRole(role) || IsSemanticCoverFieldRole(role);
        }

        public static bool IsSemanticCoverFieldRole(ParagraphRole role)
        {
            return role == ParagraphRole.CoverProjectName
                || role == ParagraphRole.CoverDocumentType
                || role == ParagraphRole.CoverDraftingUnit
                || role == ParagraphRole.CoverDraftingDate;
        }

        public static bool TryMatchProjectName(ParagraphAnalysis p, DocumentStructure structure, int index)
        {
            if (p == null || p.PreserveOriginalOutline)
            {
                return false;
            }

            // The text is not trimmed, because the label pattern allows leading whitespace itself.
            string text = p.Text;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            if (!ProjectNameLabelRegex.IsMatch(text))
            {
                return false;
            }

            p.Role = ParagraphRole.CoverProjectName;
            // Only the first project-name line is recorded; later matches get the role but leave
            // the stored index alone.
            if (structure.CoverProjectNameIndex < 0)
            {
                structure.CoverProjectNameIndex = index;
            }
            return true;
        }

        /// <summary>
        /// 封面区间内若没有非文档类别的居中题名段,则将所有文档类别行提升为 CoverMiddleBlock。
        /// 已有真题名段时不启动。
        /// </summary>
        public static void PromoteDocumentTypeAsCoverTitleWhenSoleMainVisual(
            DocumentStructure structure,
            int startIndex,
            int endIndex)
        {
            if (structure == null || structure.Paragraphs == null)
            {
                return;
            }

            // An empty or inverted range has nothing to promote.
            if (endIndex <= startIndex)
            {
                return;
            }

            List<int> docTypeRows = new List<int>();
            bool hasIdentityTitle = false;

            for (int i = startIndex; i < endIndex; i++)
            {
                if (i < 0 || i >= structure.Paragraphs.Count)
                {
                    continue;
                }

                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                // Every document-type row in the range is collected, not only the one in
                // CoverDocumentTypeIndex.
                if (p.Role == ParagraphRole.CoverDocumentType)
                {
                    docTypeRows.Add(i);
                }

                // A primary middle line counts as a real title only when it is not itself
                // document-type text; rows the overlay turned into CoverDocumentType no longer
                // hold the middle role.
                if (p.Role == ParagraphRole.CoverMiddleBlock
                    && !IsDocumentTypeOnlyText(p.Text))
                {
                    hasIdentityTitle = true;
                }
            }

            if (docTypeRows.Count == 0)
            {
                return;
            }

            // When a real title exists, the document-type rows stay as fields.
            if (hasIdentityTitle)
            {
                return;
            }

            foreach (int idx in docTypeRows)
            {
                PromoteOneDocumentTypeToCoverTitle(structure, idx);
            }
        }

        public static bool IsDocumentTypeOnlyText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Only trimmed lines of 30 characters or fewer qualify; a 31-character line never
            // counts, even with a label.
            string trimmed = text.Trim();
            if (trimmed.Length > 30)
            {
                return false;
            }

            return DocumentTypeLabelRegex.IsMatch(trimmed)
                || DocumentTypeKeywordRegex.IsMatch(trimmed);
        }

        public static void PromoteOneDocumentTypeToCoverTitle(DocumentStructure structure, int index)
        {
            if (structure == null || index < 0 || index >= structure.Paragraphs.Count)
            {
                return;
            }

            ParagraphAnalysis p = structure.Paragraphs[index];
            // Only rows still holding CoverDocumentType are promoted, so a second call does
            // nothing.
            if (p == null || p.PreserveOriginalOutline || p.Role != ParagraphRole.CoverDocumentType)
            {
                return;
            }

            p.Role = ParagraphRole.CoverMiddleBlock;
            // The scale is reset so that earlier secondary-block scaling does not shrink the
            // promoted title.
            p.FontSizeScale = 1.0;

            if (!structure.CoverMiddleBlockIndexes.Contains(index))
            {
                structure.CoverMiddleBlockIndexes.Add(index);
            }

            structure.CoverMiddleSecondaryBlockIndexes.Remove(index);
            structure.CoverTopBlockIndexes.Remove(index);

            // The stored document-type index is cleared only when it pointed at this row; another
            // document-type row is not recorded in its place.
            if (structure.CoverDocumentTypeIndex == index)
            {
                structure.CoverDocumentTypeIndex = -1;
            }

            AutoFormatDiagnostics.CoverDetail(
                "文档类别提升为封面标题 | ListIdx=" + index + " | Text=" + TrimForLog(p.Text));
        }

        private static string TrimForLog(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Log text is trimmed and cut to 40 characters with an ellipsis.
            string t = text.Trim();
            if (t.Length > 40)
            {
                return t.Substring(0, 40) + "…";
            }

            return t;
        }

        public static bool TryMatchDocumentType(ParagraphAnalysis p, DocumentStructure structure, int index)
        {
            if (p == null || p.PreserveOriginalOutline) return false;
            string text = p.Text;
            if (string.IsNullOrEmpty(text)) return false;

            // The same 30-character rule as IsDocumentTypeOnlyText applies.
            if (!IsDocumentTypeOnlyText(text)) return false;

            p.Role = ParagraphRole.CoverDocumentType;
            // Only the first document-type line is recorded; later matches still get the role.
            if (structure.CoverDocumentTypeIndex < 0) structure.CoverDocumentTypeIndex = index;
            return true;
        }

        public static bool TryMatchDraftingUnit(ParagraphAnalysis p, DocumentStructure structure, int index)
        {
            if (p == null || p.PreserveOriginalOutline) return false;
            string text = p.Text;
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.Trim();

            // Responsible-person lines are left for TryMatchCoverResponsiblePerson, so a person
            // line is never taken as an organization.
            if (CoverResponsiblePersonLabelRegex.IsMatch(t))
            {
                // 负责人行单独成行,不当机构名
                return false;
            }

            bool hasLabelPrefix = DraftingUnitLabelRegex.IsMatch(t);
            if (!hasLabelPrefix)
            {
                // 标题块首段不当作编制单位;有「编制单位：」等前缀时仍交由下方字段匹配。
                if (index == structure.TitleBlockStartIndex)
                {
                    return false;
                }
            }

            // Labelled lines may be up to 80 characters; unlabelled ones at most 30.
            int maxLen = hasLabelPrefix
                ? TitleBlockDirectMaxChars
                : 30;
            if (t.Length > maxLen)
            {
                return false;
            }

            // An unlabelled line also needs an organization suffix as recognized by
            // SignatureDetector.ContainsOrganizationSuffix.
            bool hasStrongFeature = hasLabelPrefix;
            if (!hasStrongFeature)
            {
                if (SignatureDetector.ContainsOrganizationSuffix(t))
                {
                    hasStrongFeature = true;
                }
            }
            if (!hasStrongFeature)
            {
                return false;
            }

            p.Role = ParagraphRole.CoverDraftingUnit;
            // The scale is reset and the paragraph leaves every block list, so block scaling never
            // reaches a drafting-unit line.
            p.FontSizeScale = 1.0;
            DetachCoverBlockIndexMembership(structure, index);
            // The Contains check keeps the unit list free of duplicates when the overlay runs more
            // than once.
            if (!structure.CoverDraftingUnitIndexes.Contains(index))
                structure.CoverDraftingUnitIndexes.Add(index);
            if (AutoFormatDiagnostics.IsDetailVerbose)
            {
                AutoFormatDiagnostics.CoverDetail(
                    "语义overlay·编制单位 | ListIdx=" + index + " | Text=" + TrimForLog(t));
            }

            return true;
        }

        private static void DetachCoverBlockIndexMembership(DocumentStructure structure, int index)
        {
            if (structure == null)
            {
                return;
            }

            // Removes the index from the four block lists; the field lists are not touched.
            structure.CoverTopBlockIndexes.Remove(index);
            structure.CoverMiddleBlockIndexes.Remove(index);
            structure.CoverMiddleSecondaryBlockIndexes.Remove(index);
            structure.CoverBottomBlockIndexes.Remove(index);
        }

        /// <summary>是否为封面负责人行(「项目负责人：」等)。</summary>
        public static bool LooksLikeCoverResponsiblePersonLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // The text is trimmed before matching; blank text is never a person line.
            return CoverResponsiblePersonLabelRegex.IsMatch(text.Trim());
        }

        public static bool TryMatchCoverResponsiblePerson(
            ParagraphAnalysis p,
            DocumentStructure structure,
            int index)
        {
            if (p == null || p.PreserveOriginalOutline || string.IsNullOrEmpty(p.Text))
            {
                return false;
            }

            if (!LooksLikeCoverResponsiblePersonLine(p.Text))
            {
                return false;
            }

            // The role becomes CoverBottomBlock, but the index lists are left as they were.
            p.Role = ParagraphRole.CoverBottomBlock;
            if (AutoFormatDiagnostics.IsDetailVerbose)
            {
                AutoFormatDiagnostics.CoverDetail(
                    "语义overlay·封面负责人 | ListIdx=" + index + " | Text=" + TrimForLog(p.Text.Trim()));
            }

            return true;
        }

        public static bool TryMatchDraftingDate(ParagraphAnalysis p, DocumentStructure structure, int index)
        {
            if (p == null || p.PreserveOriginalOutline) return false;
            string text = p.Text;
            if (string.IsNullOrEmpty(text)) return false;

            // The date test uses the untrimmed text, which LooksLikeCoverDraftingDate trims
            // itself.
            if (!LooksLikeCoverDraftingDate(text))
            {
                return false;
            }

            p.Role = ParagraphRole.CoverDraftingDate;
            // The paragraph stays in its block lists; only the role and the date list change.
            if (!structure.CoverDraftingDateIndexes.Contains(index))
                structure.CoverDraftingDateIndexes.Add(index);
            if (AutoFormatDiagnostics.IsDetailVerbose)
            {
                AutoFormatDiagnostics.CoverDetail(
                    "语义overlay·编制日期 | ListIdx=" + index + " | Text=" + TrimForLog(text.Trim()));
            }

            return true;
        }

        public static bool LooksLikeCoverDraftingDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string t = text.Trim();
            // Lines over 40 characters are never date lines.
            if (t.Length > 40)
            {
                // 较长段并非日期行
                return false;
            }

            if (DraftingDateLabelRegex.IsMatch(t))
            {
                return true;
            }

            // Without a label, only lines of 25 characters or fewer that
            // SignatureDetector.IsLikelyDate accepts count.
            return t.Length <= 25 && SignatureDetector.IsLikelyDate(t);
        }

        /// <summary>
        /// 最后一处编制日期的索引落在封面末端之外时无需缩短;落在封面内时,在其后 +1 截止。
        /// </summary>
        public static void TrimCoverEndAfterDraftingDate(DocumentStructure structure, ref int coverStartIndex, ref int coverEndIndex)
        {
            if (structure == null || coverEndIndex <= coverStartIndex)
            {
                return;
            }

            // Only date lines inside the current region are considered.
            int lastDateIdx = ResolveLastCoverDraftingDateIndex(structure, coverStartIndex, coverEndIndex);
            if (lastDateIdx < 0)
            {
                return;
            }

            // For example, a region 0 to 12 with its last date at 7 gives a cut of 8; paragraphs 8
            // to 11 lose their cover roles and the end becomes 8. A last date at 11 gives 12, so
            // nothing changes.
            int cut = lastDateIdx + 1;
            if (cut >= coverEndIndex)
            {
                return;
            }

            for (int j = cut; j < coverEndIndex; j++)
            {
                // ClearCoverAssignment only touches paragraphs with cover roles, so other
                // paragraphs in the cut range keep their roles.
                ClearCoverAssignment(structure, j);
            }

            coverEndIndex = cut;
        }

        public static int ResolveLastCoverDraftingDateIndex(DocumentStructure structure, int coverStartIndex, int coverEndIndex)
        {
            if (structure == null || structure.CoverDraftingDateIndexes == null)
            {
                return -1;
            }

            int maxInRange = -1;
            foreach (int idx in structure.CoverDraftingDateIndexes)
            {
                // Picks the largest listed index within [start, end); -1 when none falls inside.
                if (idx >= coverStartIndex && idx < coverEndIndex && idx > maxInRange)
                {
                    maxInRange = idx;
                }
            }

            return maxInRange;
        }

        /// <summary>编制日期最后一行下标。</summary>
        public static int GetLastCoverDraftingDateListIndex(DocumentStructure structure)
        {
            if (structure?.CoverDraftingDateIndexes == null || structure.CoverDraftingDateIndexes.Count == 0)
            {
                return -1;
            }

            int max = -1;
            // Uses the whole date list, with no range limit.
            foreach (int idx in structure.CoverDraftingDateIndexes)
            {
                if (idx > max)
                {
                    max = idx;
                }
            }

            return max;
        }

        public static void ClearCoverAssignment(DocumentStructure structure, int index)
        {
            if (structure == null || index < 0 || index >= structure.Paragraphs.Count)
            {
                return;
            }

            ParagraphAnalysis p = structure.Paragraphs[index];
            if (p == null)
            {
                return;
            }

            // Paragraphs without a cover role are left unchanged, including their font scale.
            if (!IsCoverRelatedRole(p.Role))
            {
                return;
            }

            // Resets the role to Unknown and the scale to 1.0, then removes the index from all six
            // cover lists and both single-index fields, so no list keeps a stale entry.
            p.Role = ParagraphRole.Unknown;
            p.FontSizeScale = 1.0;
            structure.CoverTopBlockIndexes.Remove(index);
            structure.CoverMiddleBlockIndexes.Remove(index);
            structure.CoverMiddleSecondaryBlockIndexes.Remove(index);
            structure.CoverBottomBlockIndexes.Remove(index);
            structure.CoverDraftingUnitIndexes.Remove(index);
            structure.CoverDraftingDateIndexes.Remove(index);
            if (structure.CoverProjectNameIndex == index)
            {
                structure.CoverProjectNameIndex = -1;
            }
            if (structure.CoverDocumentTypeIndex == index)
            {
                structure.CoverDocumentTypeIndex = -1;
            }
        }

        public static bool TryConfirmCoverPageExists(Microsoft.Office.Interop.Word.Document doc, DocumentStructure structure, out double score)
        {
            // Defaults are used for the options.
            return TryConfirmCoverPageExists(doc, structure, null, out score);
        }

        /// <summary>
        /// 判定首页是否应作为封面分区(CoverPage)输出。
        ///
        /// 裁决等级:
        /// - StandaloneCover:HasCoverPage=true
        /// - PossibleCover:HasCoverPage 取 TreatPossibleCoverAsCover
        /// - CoverBlock:无 CoverPage,封面块与正文同页
        /// - None:无封面
        ///
        /// 裁决结果与正文开始段索引写回 structure。
        /// </summary>
        public static bool TryConfirmCoverPageExists(Microsoft.Office.Interop.Word.Document doc, DocumentStructure structure, FormatOptions options, out double score)
        {
            score = 0;
            if (structure == null || structure.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return false;
            }
            if (options == null) options = new FormatOptions();

            // The evaluation is computed on a separate object and then copied into the structure
            // in one step.
            CoverExistenceEvaluation eval = EvaluateCoverExistence(doc, structure, options);
            ApplyCoverExistenceToStructure(structure, eval, options);

            score = eval.TotalScore;
            // HasCoverPage can differ from the evaluated decision, because
            // TreatPossibleCoverAsCover and the supplemental physical-page deny are applied during
            // the copy.
            return structure.HasCoverPage;
        }

        private static CoverExistenceEvaluation EvaluateCoverExistence(Microsoft.Office.Interop.Word.Document doc, DocumentStructure structure, FormatOptions options)
        {
            CoverExistenceEvaluation eval = new CoverExistenceEvaluation();

            // An empty gate list means no content paragraphs; the evaluation returns with its
            // decision left at the enum default and a score of 0.
            List<int> firstPageListIndices = CollectFirstPageListIndices(structure);
            eval.FirstPageListIndices = firstPageListIndices;
            if (firstPageListIndices.Count == 0)
            {
                eval.MainRuleName = "EmptyDocument";
                return eval;
            }

            // The physical list and its body start are computed before the title block exists, so
            // the physical body start never skips title lines.
            List<int> physicalFirstPageListIndices = CollectPhysicalFirstPageListIndices(structure);
            eval.PhysicalFirstPageListIndices = physicalFirstPageListIndices;
            eval.PhysicalFirstPageBodyStartIndex = FindFirstBodyStartOnPhysicalFirstPage(
                structure,
                physicalFirstPageListIndices,
                out eval.PhysicalBodyStartHitReason);

            int firstPageComprehensiveCount = ResolveFirstPageWordCount(doc, structure, firstPageListIndices);

            // The title block is built and then released again if it contains or precedes
            // chapter-level body text.
            TryBuildTitleBlock(structure, firstPageListIndices, eval);
            ValidateAndReleaseTitleBlock(structure, eval);

            // BodyStart 先在门控首页集合内扫描
            eval.BodyStartIndex = FindBodyStartIndex(
                structure,
                firstPageListIndices,
                eval,
                out eval.BodyStartHitReason);
            // When nothing was found in the gate list, the physical first page is scanned next,
            // still skipping the title block.
            if (eval.BodyStartIndex < 0
                && physicalFirstPageListIndices != null
                && physicalFirstPageListIndices.Count > 0)
            {
                // 门控集合未命中时退回物理第一页扫描
                eval.BodyStartIndex = FindBodyStartIndex(
                    structure,
                    physicalFirstPageListIndices,
                    eval,
                    out eval.BodyStartHitReason);
            }

            // As a last fallback, the physical body start found without title skipping is used,
            // with its reason prefixed for the log.
            if (eval.BodyStartIndex < 0 && eval.PhysicalFirstPageBodyStartIndex >= 0)
            {
                eval.BodyStartIndex = eval.PhysicalFirstPageBodyStartIndex;
                if (string.IsNullOrEmpty(eval.BodyStartHitReason))
                {
                    eval.BodyStartHitReason = "FallbackPhysical|"
                        + (eval.PhysicalBodyStartHitReason ?? "—");
                }
            }

            // Alignment uses the body start found above, so it must follow the body-start search.
            AlignCoverGateFirstPageLists(structure, eval);

            // Passing false means lines after the body start still add categories.
            ComputeContentEvidence(structure, firstPageListIndices, eval, false);
            ComputeStructureScore(structure, firstPageListIndices, firstPageComprehensiveCount, eval);
            // 版式评分停用
            eval.LayoutScore = 0;
            // The penalty runs after the content score because it may cap ContentScore at 40.
            ComputeBodyPenalty(structure, firstPageListIndices, eval);

            int instructionClauseCount;
            // The quick denials run in a fixed order, and the first hit ends the evaluation with
            // decision None and a total of 0; the scores already computed stay on the evaluation
            // for logging.
            if (TryQuickDenyNumberedInstructionDocument(structure, firstPageListIndices, out instructionClauseCount))
            {
                eval.Decision = CoverDecision.None;
                eval.MainRuleName = "QuickDenyInstruction";
                eval.TotalScore = 0;
                AutoFormatDiagnostics.CoverDetail("v1 强否定: 范本/使用说明 | 条款=" + instructionClauseCount);
                return eval;
            }

            int contractChapters;
            if (TryQuickDenyContractAgreementDocument(structure, firstPageListIndices, out contractChapters))
            {
                // The contract flag is written to the structure directly, and the title block is
                // cleared so that no contract heading is reported as a cover title.
                structure.IsContractAgreementDocument = true;
                eval.Decision = CoverDecision.None;
                eval.MainRuleName = "QuickDenyContract";
                eval.TotalScore = 0;
                eval.TitleBlockStartIndex = -1;
                eval.TitleBlockEndIndex = -1;
                eval.TitleBlockText = null;
                AutoFormatDiagnostics.CoverDetail("v1 强否定: 合同/协议 | 章节=" + contractChapters);
                return eval;
            }

            if (TryQuickDenyCoverPage(structure, firstPageListIndices))
            {
                eval.Decision = CoverDecision.None;
                eval.MainRuleName = "QuickDenyChapterOnFirstPage";
                eval.TotalScore = 0;
                AutoFormatDiagnostics.CoverDetail("v1 强否定: 首页多章节");
                return eval;
            }

            int introSignals;
            if (TryQuickDenyProductIntroBrochure(structure, firstPageListIndices, out introSignals))
            {
                eval.Decision = CoverDecision.None;
                eval.MainRuleName = "QuickDenyProductIntro";
                eval.TotalScore = 0;
                return eval;
            }

            string singlePageReason;
            if (TryQuickDenySinglePageNonCoverDocument(doc, structure, firstPageListIndices, out singlePageReason))
            {
                eval.Decision = CoverDecision.None;
                eval.MainRuleName = "QuickDenySinglePage";
                eval.TotalScore = 0;
                AutoFormatDiagnostics.CoverDetail(singlePageReason);
                return eval;
            }

            // 同页封面块:标题块后紧接正文
            if (TryDecideCoverBlock(structure, firstPageListIndices, eval))
            {
                FinalizeCoverIndices(structure, firstPageListIndices, eval);
                // TotalScore has not been computed yet at this point, so it is 0 and becomes
                // exactly 50; the decision itself is already made.
                eval.TotalScore = Math.Max(eval.TotalScore, CoverPageExistenceScoreThreshold);
                AutoFormatDiagnostics.CoverDetail(
                    "v1 CoverBlock | BodyStart=" + eval.BodyStartIndex
                    + " | Block=[" + eval.CoverBlockStartIndex + "," + eval.CoverBlockEndIndex + ")");
                return eval;
            }

            // 独立封面须有首页分页符或封皮前辅文证据
            bool hasStandalonePhysicalCoverEvidence =
                HasPageBreakAfterOnFirstPage(structure, firstPageListIndices)
                || HasCoverBlockFrontMatterEvidence(structure, eval);
            // A standalone cover needs a page break or front-matter evidence, and no body start on
            // the gate or physical first page.
            if (hasStandalonePhysicalCoverEvidence && !HasSamePageBodyExpansion(eval, firstPageListIndices))
            {
                if (AutoFormatDiagnostics.IsVerbose)
                {
                    // The rule self-check is only built in verbose mode, because it repeats the
                    // rule tests.
                    eval.StandaloneRuleCheckSummary = BuildStandaloneCoverRuleCheckSummary(
                        doc,
                        structure,
                        firstPageListIndices,
                        firstPageComprehensiveCount,
                        eval);
                }

                if (TryDecideStandaloneCover(doc, structure, firstPageListIndices, firstPageComprehensiveCount, eval))
                {
                    FinalizeCoverIndices(structure, firstPageListIndices, eval);
                    // Same floor as for a cover block: a standalone decision always reports a
                    // score of at least 50.
                    eval.TotalScore = Math.Max(eval.TotalScore, CoverPageExistenceScoreThreshold);
                    AutoFormatDiagnostics.CoverDetail(
                        "v1 StandaloneCover | Rule=" + eval.MainRuleName
                        + " | TitleBlock=[" + eval.TitleBlockStartIndex + "," + eval.TitleBlockEndIndex + "]");
                    return eval;
                }
            }
            else
            {
                eval.StandaloneRuleCheckSummary = !hasStandalonePhysicalCoverEvidence
                    ? "跳过StandaloneCover: 缺少独立封面证据"
                    : "跳过StandaloneCover: HasSamePageBodyExpansion=true | BodyStart=" + eval.BodyStartIndex;
            }

            // Total = structure + content - penalty. For example, project, deliverable and date
            // categories give 60; a title, fewer than 300 words and a page break give 65; with no
            // penalty the total is 125.
            eval.TotalScore = eval.StructureScore + eval.ContentScore - eval.BodyPenalty;
            // The fallback needs standalone evidence, a total of at least 50, at least two
            // categories and a penalty under 25. A same-page body start alone adds 35, so it
            // always blocks this fallback.
            if (hasStandalonePhysicalCoverEvidence
                && eval.TotalScore >= CoverPageExistenceScoreThreshold
                && CountContentCategories(eval.ContentCategories) >= 2
                && eval.BodyPenalty < 25d)
            {
                // With organization or date evidence the fallback is standalone; otherwise it is
                // only a possible cover.
                if (HasOrganizationOrDateCategory(eval.ContentCategories))
                {
                    eval.Decision = CoverDecision.StandaloneCover;
                    eval.MainRuleName = "ScoreFallbackStandalone";
                    FinalizeCoverIndices(structure, firstPageListIndices, eval);
                    AutoFormatDiagnostics.CoverDetail(
                        "v1 评分兜底→Standalone | Total=" + eval.TotalScore.ToString("F1"));
                    return eval;
                }

                eval.Decision = CoverDecision.PossibleCover;
                eval.MainRuleName = "ScoreFallbackPossible";
                FinalizeCoverIndices(structure, firstPageListIndices, eval);
                AutoFormatDiagnostics.CoverDetail(
                    "v1 评分兜底→Possible | Total=" + eval.TotalScore.ToString("F1"));
                return eval;
            }

            // The last positive rule: a title block with project or deliverable wording but no
            // organization or date, and no body on the first page.
            if (TryDecidePossibleCoverMinimal(structure, firstPageListIndices, eval))
            {
                FinalizeCoverIndices(structure, firstPageListIndices, eval);
                AutoFormatDiagnostics.CoverDetail(
                    "v1 PossibleCover | Rule=" + eval.MainRuleName);
                return eval;
            }

            eval.Decision = CoverDecision.None;
            eval.MainRuleName = "None";
            // The total is clamped at 0, since a penalty can push it negative.
            eval.TotalScore = Math.Max(0, eval.TotalScore);
            AutoFormatDiagnostics.CoverDetail(
                "v1 None | Total=" + eval.TotalScore.ToString("F1")
                + " | ContentCats=" + eval.ContentCategories);
            return eval;
        }

        /// <summary>
        /// 将存在性评估结果写回 structure,并按裁决设定 HasCoverPage。
        /// </summary>
        private static void ApplyCoverExistenceToStructure(
            DocumentStructure structure,
            CoverExistenceEvaluation eval,
            FormatOptions options)
        {
            if (structure == null || eval == null)
            {
                return;
            }

            // Defaults are used for the options, so TreatPossibleCoverAsCover has its default
            // value when none are given.
            if (options == null)
            {
                options = new FormatOptions();
            }

            structure.CoverDecision = eval.Decision;
            // The two flags mirror the decision; HasCoverBlock is never true for any other
            // decision.
            structure.IsPossibleCover = eval.Decision == CoverDecision.PossibleCover;
            structure.HasCoverBlock = eval.Decision == CoverDecision.CoverBlock;
            structure.TitleBlockStartIndex = eval.TitleBlockStartIndex;
            structure.TitleBlockEndIndex = eval.TitleBlockEndIndex;
            structure.BodyStartIndex = eval.BodyStartIndex;
            structure.CoverTitleText = eval.TitleBlockText;
            structure.CoverMainRuleName = eval.MainRuleName;
            structure.CoverContentScore = eval.ContentScore;
            structure.CoverStructureScore = eval.StructureScore;
            structure.CoverLayoutScore = eval.LayoutScore;
            structure.CoverBodyPenalty = eval.BodyPenalty;
            structure.CoverPageScore = eval.TotalScore;
            structure.CoverEvidenceSummary = BuildCoverEvidenceSummary(eval, options);
            structure.CoverStartIndex = eval.CoverStartIndex;
            structure.CoverEndIndex = eval.CoverEndIndex;
            structure.CoverBlockStartIndex = eval.CoverBlockStartIndex;
            structure.CoverBlockEndIndex = eval.CoverBlockEndIndex;
            structure.DocumentTitleCandidateStartIndex = eval.DocumentTitleCandidateStartIndex;

            // Only StandaloneCover always yields a cover page; PossibleCover depends on the
            // option; CoverBlock and None never do.
            switch (eval.Decision)
            {
            case CoverDecision.StandaloneCover:
                structure.HasCoverPage = true;
                break;
            case CoverDecision.PossibleCover:
                structure.HasCoverPage = options.TreatPossibleCoverAsCover;
                break;
            case CoverDecision.CoverBlock:
                structure.HasCoverPage = false;
                break;
            default:
                structure.HasCoverPage = false;
                break;
            }

            // The supplemental deny must follow the switch, since it only acts when HasCoverPage
            // is already true.
            ApplySupplementalPhysicalFirstPageBodyDeny(structure, eval);
            LogCoverExistenceDecisionBasis(structure, eval, true);

            // Without a cover page or block, the title-candidate start and body start are cleared,
            // so later stages do not treat the front of the document as front matter. This
            // includes a possible cover when the option is off.
            if (!structure.HasCoverPage && !structure.HasCoverBlock)
            {
                structure.DocumentTitleCandidateStartIndex = -1;
                structure.BodyStartIndex = -1;
            }
        }

        /// <summary>
        /// 补充否定:已判为封面页,但物理第 1 页内已出现正文起点时,撤销封面裁决。
        /// </summary>
        private static void ApplySupplementalPhysicalFirstPageBodyDeny(
            DocumentStructure structure,
            CoverExistenceEvaluation eval)
        {
            if (structure == null || eval == null)
            {
                return;
            }

            // Nothing to check when the physical first page had no body start.
            if (eval.PhysicalFirstPageBodyStartIndex < 0)
            {
                return;
            }

            // Only a confirmed cover page is revoked; cover blocks and negative decisions are left
            // as they are.
            if (!structure.HasCoverPage)
            {
                return;
            }

            string originalRule = eval.MainRuleName ?? "—";
            structure.HasCoverPage = false;
            structure.CoverDecision = CoverDecision.None;
            structure.IsPossibleCover = false;
            eval.Decision = CoverDecision.None;
            eval.MainRuleName = "QuickDenyBodyOnPhysicalFirstPage";
            // The stored rule name keeps the original rule after the separator, for the log.
            structure.CoverMainRuleName = eval.MainRuleName + "|原=" + originalRule;
            structure.DocumentTitleCandidateStartIndex = -1;

            // The preview is only for the log; a missing paragraph prints a dash.
            ParagraphAnalysis bodyParagraph = GetParagraphSafe(structure, eval.PhysicalFirstPageBodyStartIndex);
            string preview = bodyParagraph != null
                ? AutoFormatDiagnostics.PreviewText(bodyParagraph.Text, TitleBlockDirectMaxChars)
                : "—";
            AutoFormatDiagnostics.CoverDetail(
                "v1 补充否定: 物理首页含正文 | BodyStart=" + eval.PhysicalFirstPageBodyStartIndex
                + " | 命中=" + (eval.PhysicalBodyStartHitReason ?? "—") + " | 段Text=\"" + preview + "\""
                + " | 原裁决=" + originalRule);
        }

        /// <summary>从首页首段起收集连续的标题候选行,遇元信息行、目录或非候选行截止。</summary>
        private static void TryBuildTitleBlock(
            DocumentStructure structure,
            List<int> firstPageListIndices,
            CoverExistenceEvaluation eval)
        {
            if (structure?.Paragraphs == null || firstPageListIndices == null || firstPageListIndices.Count == 0)
            {
                return;
            }

            int titleStart = -1;
            int titleEnd = -1;
            List<string> lines = new List<string>();

            // Lines are taken in first-page order; empty and container paragraphs are skipped
            // without ending the block.
            foreach (int idx in firstPageListIndices)
            {
                if (idx < 0 || idx >= structure.Paragraphs.Count)
                {
                    continue;
                }

                ParagraphAnalysis p = structure.Paragraphs[idx];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                // A preserved-outline chapter or a TOC paragraph ends the block.
                if (p.PreserveOriginalOutline)
                {
                    break;
                }

                if (p.Role == ParagraphRole.TableOfContents)
                {
                    break;
                }

                string text = (p.Text ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    continue;
                }

                // A metadata line ends the block. For example, a project line, an empty line, a
                // construction-organization-plan line and then a drafting-unit line give a block
                // of the first three indices, with the two texts joined by a newline.
                if (IsCoverMetadataBoundaryLine(text))
                {
                    break;
                }

                if (!IsTitleBlockCandidateLine(text))
                {
                    break;
                }

                // The start is the first accepted line, which need not be the first first-page
                // index if earlier lines were empty.
                if (titleStart < 0)
                {
                    titleStart = idx;
                }

                titleEnd = idx;
                // The end is inclusive; skipped empty lines inside the range are not in the joined
                // text.
                lines.Add(text);
            }

            if (titleStart < 0 || titleEnd < titleStart)
            {
                return;
            }

            eval.TitleBlockStartIndex = titleStart;
            eval.TitleBlockEndIndex = titleEnd;
            eval.TitleBlockText = string.Join("\n", lines);
        }

        /// <summary>
        /// 标题块内含正文章标题,或块末为章标题且其后紧跟长正文段时,释放标题块。
        /// </summary>
        private static void ValidateAndReleaseTitleBlock(
            DocumentStructure structure,
            CoverExistenceEvaluation eval)
        {
            if (eval.TitleBlockStartIndex < 0 || eval.TitleBlockEndIndex < eval.TitleBlockStartIndex)
            {
                return;
            }

            // Any chapter-level line inside the block releases it, unless its text is on the allow
            // list, such as a section or segment number.
            for (int i = eval.TitleBlockStartIndex; i <= eval.TitleBlockEndIndex; i++)
            {
                if (i < 0 || i >= structure.Paragraphs.Count)
                {
                    continue;
                }

                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null)
                {
                    continue;
                }

                string text = (p.Text ?? string.Empty).Trim();
                if (IsLikelyBodyChapterHeadingParagraph(p) && !IsTitleBlockNumberingAllowListLine(text))
                {
                    eval.TitleBlockStartIndex = -1;
                    eval.TitleBlockEndIndex = -1;
                    eval.TitleBlockText = null;
                    return;
                }
            }

            // An allow-listed last line passes the loop above, so this second test releases the
            // block when that line is followed directly by a long body paragraph.
            int afterTitle = eval.TitleBlockEndIndex + 1;
            if (afterTitle < structure.Paragraphs.Count)
            {
                ParagraphAnalysis next = structure.Paragraphs[afterTitle];
                if (next != null && !next.IsEmpty
                    && IsLongBodyParagraph(next)
                    && IsLikelyBodyChapterHeadingParagraph(structure.Paragraphs[eval.TitleBlockEndIndex]))
                {
                    eval.TitleBlockStartIndex = -1;
                    eval.TitleBlockEndIndex = -1;
                    eval.TitleBlockText = null;
                }
            }
        }

        private static bool IsTitleBlockCandidateLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string t = text.Trim();
            // Product-introduction and instruction titles are never title-block lines.
            if (LooksLikeProductIntroDocumentTitle(t) || LooksLikeDocumentInstructionTitle(t))
            {
                return false;
            }

            // 叙事句一律不进标题块
            if (IsNarrativeParagraph(t))
            {
                return false;
            }

            int len = t.Length;
            // Lines of up to 80 characters are accepted once they pass the filters above.
            if (len <= TitleBlockDirectMaxChars)
            {
                return true;
            }

            // 81~120 字：须含工程/项目提示或为交付物题名
            if (len <= TitleBlockAbsoluteMaxChars)
            {
                return ContainsProjectEngineeringHint(t) || LooksLikeEngineeringDeliverableLine(t);
            }

            // 超过 120 字：须含工程提示、标点不密集,且为交付物题名或长项目名
            if (len > TitleBlockAbsoluteMaxChars)
            {
                if (IsNarrativeParagraph(t))
                {
                    return false;
                }
                // Over 120 characters a line needs an engineering hint, fewer than 3 punctuation
                // marks, and a deliverable name or a long project-name hint.
                return ContainsProjectEngineeringHint(t)
                       && !HasDensePunctuation(t)
                       && (LooksLikeEngineeringDeliverableLine(t)
                           || ContainsLongProjectNameHint(t));
            }

            return false;
        }

        /// <summary>
        /// 标题块内带标段/分部/线路号等编号的行,不按章级标题处理。
        /// </summary>
        private static bool IsTitleBlockNumberingAllowListLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string t = text.Trim();
            // The regex covers segment and section numbers such as a third-segment marker, and G
            // or S route numbers.
            if (TitleBlockAllowListRegex.IsMatch(t))
            {
                return true;
            }

            if (t.IndexOf("工程量清单", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            if (t.IndexOf("编制说明书", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            // The route character counts only together with a highway or segment word.
            if (t.IndexOf("线", StringComparison.Ordinal) >= 0
                && (t.IndexOf("公路", StringComparison.Ordinal) >= 0
                    || t.IndexOf("标段", StringComparison.Ordinal) >= 0))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 封面元信息行(合同当事方、鉴于、日期、负责人、编制单位、项目名称、文档类别),标题块遇此终止。
        /// </summary>
        private static bool IsCoverMetadataBoundaryLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Contract lines are boundaries too, so a contract title block ends before its party
            // lines.
            if (BodyTitleCandidateRules.IsContractPartyFieldLine(text))
            {
                return true;
            }

            if (BodyTitleCandidateRules.LooksLikeContractPreambleLine(text))
            {
                return true;
            }

            if (LooksLikeCoverDraftingDate(text))
            {
                return true;
            }

            if (LooksLikeCoverResponsiblePersonLine(text))
            {
                return true;
            }

            if (DraftingUnitLabelRegex.IsMatch(text))
            {
                return true;
            }

            if (ProjectNameLabelRegex.IsMatch(text))
            {
                return true;
            }

            // Only the labelled document-type form is a boundary; a bare deliverable phrase such
            // as a feasibility-study report does not end the title block.
            if (DocumentTypeLabelRegex.IsMatch(text))
            {
                return true;
            }

            return false;
        }

        private static bool IsNarrativeParagraph(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // ASCII periods also count as sentence ends, so decimal points add to this count.
            int sentenceEnds = CountChar(text, '。') + CountChar(text, '.');
            int semicolons = CountChar(text, '；') + CountChar(text, ';');
            int commas = CountChar(text, '，') + CountChar(text, ',');

            // Rule 1: at least 80 characters with one sentence end and two commas.
            if (text.Length >= TitleBlockDirectMaxChars && sentenceEnds >= 1 && commas >= 2)
            {
                return true;
            }

            // Rule 2: at least 100 characters with two or more sentence ends or semicolons
            // combined.
            if (text.Length >= MinLongBodyParagraphCharsForSinglePage && (sentenceEnds + semicolons) >= 2)
            {
                return true;
            }

            return false;
        }

        private static bool HasDensePunctuation(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Three or more of these marks in total, full-width or ASCII, make the text dense.
            return (CountChar(text, '。') + CountChar(text, '.')
                    + CountChar(text, '；') + CountChar(text, ';')
                    + CountChar(text, '，') + CountChar(text, ',')) >= 3;
        }

        private static int CountChar(string text, char c)
        {
            int n = 0;
            foreach (char ch in text)
            {
                if (ch == c)
                {
                    n++;
                }
            }

            return n;
        }

        private static int FindBodyStartIndex(
            DocumentStructure structure,
            List<int> firstPageListIndices,
            CoverExistenceEvaluation eval,
            out string hitReason)
        {
            hitReason = null;
            if (structure?.Paragraphs == null || firstPageListIndices == null)
            {
                return -1;
            }

            // The scan starts just after the title block when there is one, otherwise at the first
            // gate index.
            int scanFrom = eval.TitleBlockEndIndex >= 0
                ? eval.TitleBlockEndIndex + 1
                : firstPageListIndices[0];

            // A set gives constant-time membership tests during the scan.
            HashSet<int> pageSet = new HashSet<int>(firstPageListIndices);
            return FindFirstBodyStartInPageSet(
                structure,
                pageSet,
                scanFrom,
                eval.TitleBlockStartIndex >= 0,
                eval.TitleBlockStartIndex,
                eval.TitleBlockEndIndex,
                out hitReason);
        }

        /// <summary>在物理第 1 页集合内查找第一个正文起点。</summary>
        private static int FindFirstBodyStartOnPhysicalFirstPage(
            DocumentStructure structure,
            List<int> physicalFirstPageListIndices,
            out string hitReason)
        {
            hitReason = null;
            if (structure?.Paragraphs == null
                || physicalFirstPageListIndices == null
                || physicalFirstPageListIndices.Count == 0)
            {
                return -1;
            }

            HashSet<int> pageSet = new HashSet<int>(physicalFirstPageListIndices);
            // The physical scan starts at the first index and never skips title lines.
            int scanFrom = physicalFirstPageListIndices[0];
            return FindFirstBodyStartInPageSet(
                structure,
                pageSet,
                scanFrom,
                false,
                -1,
                -1,
                out hitReason);
        }

        private static int FindFirstBodyStartInPageSet(
            DocumentStructure structure,
            HashSet<int> pageSet,
            int scanFrom,
            bool skipTitleBlockRange,
            int titleBlockStart,
            int titleBlockEnd,
            out string hitReason)
        {
            hitReason = null;
            if (structure?.Paragraphs == null || pageSet == null || pageSet.Count == 0)
            {
                return -1;
            }

            // The scan stops at the first index not in the page set, so only the contiguous run
            // from scanFrom is examined. A start outside the set gives -1 immediately.
            for (int i = scanFrom; i < structure.Paragraphs.Count; i++)
            {
                if (!pageSet.Contains(i))
                {
                    break;
                }

                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                // A preserved-outline paragraph is a body start whatever its text.
                if (p.PreserveOriginalOutline)
                {
                    hitReason = BuildBodyStartHitReason("OriginalOutline", i, p, p.Text);
                    return i;
                }

                // A TOC paragraph also counts as the body start, since the cover ends before it.
                if (p.Role == ParagraphRole.TableOfContents)
                {
                    hitReason = "TableOfContents | ListIdx=" + i;
                    return i;
                }

                string text = (p.Text ?? string.Empty).Trim();

                // 封面元信息行不是正文
                if (IsCoverMetadataBoundaryLine(text))
                {
                    continue;
                }

                // 标题块范围内的段不作正文起点
                if (skipTitleBlockRange
                    && titleBlockStart >= 0
                    && i >= titleBlockStart
                    && i <= titleBlockEnd)
                {
                    continue;
                }

                // A chapter heading counts unless it is an allow-listed segment, section or
                // deliverable line.
                if (IsLikelyBodyChapterHeadingParagraph(p)
                    && !IsTitleBlockNumberingAllowListLine(text))
                {
                    hitReason = BuildBodyStartHitReason("ChapterHeading", i, p, text);
                    return i;
                }

                // Long paragraphs count unless they are deliverable names, such as a long project
                // report title.
                if (IsLongBodyParagraph(p)
                    && !LooksLikeEngineeringDeliverableLine(text))
                {
                    hitReason = BuildBodyStartHitReason("LongBodyParagraph", i, p, text);
                    return i;
                }

                string weakLabelReason;
                // Weak section labels count only when a long paragraph follows later on the same
                // page.
                if (IsWeakBodySectionLabelWithExpansion(structure, i, pageSet, out weakLabelReason))
                {
                    hitReason = BuildBodyStartHitReason(
                        "WeakSectionLabel+Expansion",
                        i,
                        p,
                        text,
                        weakLabelReason);
                    return i;
                }
            }

            return -1;
        }

        private static string BuildBodyStartHitReason(
            string kind,
            int listIdx,
            ParagraphAnalysis p,
            string text,
            string extra = null)
        {
            // Missing style or number values print as a dash; the text preview is limited to 72
            // characters.
            string style = p?.OriginalStyleName ?? "—";
            string listValue = p?.DetectedNumberLiteral ?? "—";
            string preview = AutoFormatDiagnostics.PreviewText(text, 72);
            string reason = kind
                + " | ListIdx=" + listIdx
                + " | Len=" + (text ?? string.Empty).Length
                + " | Style=" + style
                + " | ListString=" + listValue
                + " | Text=\"" + preview + "\"";
            if (!string.IsNullOrEmpty(extra))
            {
                reason += " | " + extra;
            }

            return reason;
        }

        /// <summary>
        /// 短弱章节标题(「项目概况」「编制依据」「工程概况」「审核依据」): 其后同页有长正文段时才视为正文起点。
        /// </summary>
        private static bool IsWeakBodySectionLabelWithExpansion(
            DocumentStructure structure,
            int index,
            HashSet<int> firstPageSet,
            out string reason)
        {
            reason = null;
            ParagraphAnalysis p = structure.Paragraphs[index];
            if (p == null)
            {
                return false;
            }

            string text = (p.Text ?? string.Empty).Trim();
            // Lines over 40 characters are never weak labels.
            if (text.Length > 40)
            {
                return false;
            }

            if (!IsWeakBodySectionLabel(text))
            {
                return false;
            }

            // Scans every later paragraph on the same page, not just the next one. For example, a
            // project-overview label at 10 and a long paragraph at 13 give true, provided 11 to 13
            // are in the set.
            for (int j = index + 1; j < structure.Paragraphs.Count && firstPageSet.Contains(j); j++)
            {
                ParagraphAnalysis next = structure.Paragraphs[j];
                if (next != null && !next.IsEmpty && IsLongBodyParagraph(next))
                {
                    reason = "NextLongBody ListIdx=" + j + " Text=\""
                        + AutoFormatDiagnostics.PreviewText(
                            next.Text,
                            MaxProductIntroSectionLabelChars)
                        + "\"";
                    return true;
                }
            }

            return false;
        }

        private static bool IsWeakBodySectionLabelWithExpansion(
            DocumentStructure structure,
            int index,
            HashSet<int> firstPageSet)
        {
            string dummy;
            return IsWeakBodySectionLabelWithExpansion(structure, index, firstPageSet, out dummy);
        }

        private static bool IsWeakBodySectionLabel(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string t = text.Trim();
            // Four fixed overview and basis phrases, matched anywhere in the trimmed line.
            return t.IndexOf("项目概况", StringComparison.Ordinal) >= 0
                || t.IndexOf("编制依据", StringComparison.Ordinal) >= 0
                || t.IndexOf("工程概况", StringComparison.Ordinal) >= 0
                || t.IndexOf("审核依据", StringComparison.Ordinal) >= 0;
        }

        private static bool HasSamePageBodyExpansion(
            CoverExistenceEvaluation eval,
            List<int> firstPageListIndices)
        {
            int bodyStart = eval.BodyStartIndex;
            if (bodyStart < 0)
            {
                return false;
            }

            // The body start counts as on the same page when it is in the gate list or in the
            // physical first-page list.
            if (firstPageListIndices != null && firstPageListIndices.Contains(bodyStart))
            {
                return true;
            }

            if (eval.PhysicalFirstPageListIndices != null
                && eval.PhysicalFirstPageListIndices.Contains(bodyStart))
            {
                if (AutoFormatDiagnostics.IsVerbose)
                {
                    AutoFormatDiagnostics.CoverDetail(
                        "SamePageExpansion=物理首页含BodyStart | BodyStart=" + bodyStart
                        + " | GateList末段=" + (firstPageListIndices != null && firstPageListIndices.Count > 0
                            ? firstPageListIndices[firstPageListIndices.Count - 1].ToString()
                            : "—"));
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// 物理首页比门控集合更长时,把门控末段之后、BodyStart 之前的合格段并入门控集合。
        /// </summary>
        private static void AlignCoverGateFirstPageLists(
            DocumentStructure structure,
            CoverExistenceEvaluation eval)
        {
            if (structure?.Paragraphs == null || eval == null)
            {
                return;
            }

            if (eval.FirstPageListIndices == null || eval.PhysicalFirstPageListIndices == null)
            {
                return;
            }

            if (eval.PhysicalFirstPageListIndices.Count == 0)
            {
                return;
            }

            // An empty gate list gives -1, so every physical index is past the gate end.
            int gateLast = eval.FirstPageListIndices.Count > 0
                ? eval.FirstPageListIndices[eval.FirstPageListIndices.Count - 1]
                : -1;
            int physicalLast = eval.PhysicalFirstPageListIndices[eval.PhysicalFirstPageListIndices.Count - 1];

            // Nothing to do when the physical page does not reach past the gate list.
            if (physicalLast <= gateLast)
            {
                return;
            }

            // Indices are merged only up to the body start; without one, up to the end of the
            // physical list.
            int bodyFrom = eval.BodyStartIndex >= 0
                ? eval.BodyStartIndex
                : physicalLast + 1;

            List<int> merged = new List<int>(eval.FirstPageListIndices);
            HashSet<int> mergedSet = new HashSet<int>(merged);
            bool changed = false;

            foreach (int idx in eval.PhysicalFirstPageListIndices)
            {
                if (idx <= gateLast)
                {
                    continue;
                }

                if (idx >= bodyFrom)
                {
                    break;
                }

                // The first ineligible paragraph ends the merge, so only a contiguous run is
                // added. For example, gate 0 to 7, physical 0 to 11, body start 10, with 8 empty
                // and 9 a field line, makes the gate 0 to 9.
                if (!IsCoverGateFirstPageExtensionEligible(structure, idx))
                {
                    break;
                }

                if (!mergedSet.Add(idx))
                {
                    continue;
                }

                merged.Add(idx);
                changed = true;
            }

            if (!changed)
            {
                return;
            }

            // Sorting keeps the list ascending; the merged indices all follow the old last one.
            merged.Sort();
            eval.FirstPageListIndices = merged;

            if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.CoverDetail(
                    "GateList对齐物理首页 | 原末段=" + gateLast
                    + " | 对齐后末段=" + merged[merged.Count - 1]
                    + " | BodyStart=" + eval.BodyStartIndex);
            }
        }

        /// <summary>
        /// 可并入门控集合的段:空段、目录段、手动目录行、封面元信息行、字段行。
        /// </summary>
        private static bool IsCoverGateFirstPageExtensionEligible(
            DocumentStructure structure,
            int listIndex)
        {
            if (structure?.Paragraphs == null
                || listIndex < 0
                || listIndex >= structure.Paragraphs.Count)
            {
                return false;
            }

            ParagraphAnalysis p = structure.Paragraphs[listIndex];
            if (p == null)
            {
                return false;
            }

            // Preserved-outline and container paragraphs are never merged; empty and TOC
            // paragraphs always are.
            if (p.PreserveOriginalOutline)
            {
                return false;
            }

            if (p.IsInsideContainer)
            {
                return false;
            }

            if (p.IsEmpty)
            {
                return true;
            }

            if (p.Role == ParagraphRole.TableOfContents)
            {
                return true;
            }

            string text = (p.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }

            if (ManualTableOfContentsDetector.IsManualTocHeader(text))
            {
                return true;
            }

            if (ManualTableOfContentsDetector.IsManualTocEntry(text))
            {
                return true;
            }

            if (ManualTableOfContentsDetector.LooksLikeFangYuanManualTocListItem(text, null))
            {
                return true;
            }

            if (ManualTableOfContentsDetector.IsPlainManualTocEntry(text))
            {
                return true;
            }

            if (IsCoverMetadataBoundaryLine(text))
            {
                return true;
            }

            if (DocumentStructureAnalyzer.IsFieldLabelLine(text))
            {
                return true;
            }

            return false;
        }

        private static void ComputeContentEvidence(
            DocumentStructure structure,
            List<int> firstPageListIndices,
            CoverExistenceEvaluation eval,
            bool stopBeforeBodyStart)
        {
            if (structure?.Paragraphs == null || firstPageListIndices == null)
            {
                return;
            }

            // Categories are combined with OR across lines, so each category counts once however
            // many lines show it.
            foreach (int idx in firstPageListIndices)
            {
                // With stopBeforeBodyStart set, lines at or after the body start are ignored.
                if (stopBeforeBodyStart && eval.BodyStartIndex >= 0 && idx >= eval.BodyStartIndex)
                {
                    break;
                }

                if (idx < 0 || idx >= structure.Paragraphs.Count)
                {
                    continue;
                }

                ParagraphAnalysis p = structure.Paragraphs[idx];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                string text = (p.Text ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    continue;
                }

                ApplyContentCategoryForLine(text, eval);
            }

            // The score is recomputed from the combined categories, so repeated calls do not add
            // up.
            eval.ContentScore = ScoreContentCategories(eval.ContentCategories);
        }

        private static void ApplyContentCategoryForLine(string text, CoverExistenceEvaluation eval)
        {
            // One line can set several categories; for example, an engineering feasibility-study
            // report line sets both the project and the deliverable category.
            if (ContainsProjectEngineeringHint(text))
            {
                eval.ContentCategories |= CoverContentCategory.ProjectEngineering;
            }

            if (LooksLikeEngineeringDeliverableLine(text)
                || DocumentTypeLabelRegex.IsMatch(text)
                || DocumentTypeKeywordRegex.IsMatch(text))
            {
                eval.ContentCategories |= CoverContentCategory.DeliverableDocument;
            }

            // An organization counts through a unit label, or a bare name of 40 characters or
            // fewer that is not a field line.
            if (DraftingUnitLabelRegex.IsMatch(text)
                || (text.Length <= 40
                    && SignatureDetector.ContainsOrganizationSuffix(text)
                    && !DocumentStructureAnalyzer.IsFieldLabelLine(text)))
            {
                eval.ContentCategories |= CoverContentCategory.Organization;
            }

            // IsLikelyDate is also tried here without the length limits of
            // LooksLikeCoverDraftingDate.
            if (LooksLikeCoverDraftingDate(text) || SignatureDetector.IsLikelyDate(text))
            {
                eval.ContentCategories |= CoverContentCategory.Date;
            }

            if (ProjectNameLabelRegex.IsMatch(text)
                || DocumentStructureAnalyzer.IsFieldLabelLine(text))
            {
                eval.ContentCategories |= CoverContentCategory.FieldLabel;
            }

            // Version or volume markers: the version word, an uppercase V followed by a digit, or
            // a volume number.
            if (Regex.IsMatch(text, @"(版本|V\d|第\s*[一二三四五六七八九十\d]+\s*册)", RegexOptions.None))
            {
                eval.ContentCategories |= CoverContentCategory.NumberVersion;
            }
        }

        private static double ScoreContentCategories(CoverContentCategory categories)
        {
            // Weights: project 20, deliverable 25, organization 15, date 15, version 8, field
            // label 15; all six together give 98.
            double score = 0;
            if ((categories & CoverContentCategory.ProjectEngineering) != 0)
            {
                score += 20;
            }
            if ((categories & CoverContentCategory.DeliverableDocument) != 0)
            {
                score += 25;
            }
            if ((categories & CoverContentCategory.Organization) != 0)
            {
                score += 15;
            }
            if ((categories & CoverContentCategory.Date) != 0)
            {
                score += 15;
            }
            if ((categories & CoverContentCategory.NumberVersion) != 0)
            {
                score += 8;
            }
            if ((categories & CoverContentCategory.FieldLabel) != 0)
            {
                score += 15;
            }

            return score;
        }

        private static int CountContentCategories(CoverContentCategory categories)
        {
            int n = 0;
            // Each non-None flag is a single bit, so counting set flags gives the number of
            // distinct categories.
            foreach (CoverContentCategory c in Enum.GetValues(typeof(CoverContentCategory)))
            {
                if (c == CoverContentCategory.None)
                {
                    continue;
                }

                if ((categories & c) != 0)
                {
                    n++;
                }
            }

            return n;
        }

        private static bool HasOrganizationOrDateCategory(CoverContentCategory categories)
        {
            return (categories & CoverContentCategory.Organization) != 0
                || (categories & CoverContentCategory.Date) != 0;
        }

        private static bool ContainsProjectEngineeringHint(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // The construction word counts only on lines of 80 characters or fewer; the other
            // words count at any length.
            return text.IndexOf("项目", StringComparison.Ordinal) >= 0
                || text.IndexOf("工程", StringComparison.Ordinal) >= 0
                || text.IndexOf("标段", StringComparison.Ordinal) >= 0
                || text.IndexOf("分部", StringComparison.Ordinal) >= 0
                || text.IndexOf("公路", StringComparison.Ordinal) >= 0
                || (text.IndexOf("建设", StringComparison.Ordinal) >= 0 && text.Length <= TitleBlockDirectMaxChars);
        }

        private static bool ContainsLongProjectNameHint(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // The route character needs at least 15 characters, the project word at least 20.
            return (text.IndexOf("线", StringComparison.Ordinal) >= 0 && text.Length >= 15)
                || (text.IndexOf("项目", StringComparison.Ordinal) >= 0 && text.Length >= 20);
        }

        internal static bool LooksLikeEngineeringDeliverableLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string t = text.Trim();
            // Either the deliverable keyword pattern or one of five fixed phrases is enough.
            if (DocumentTypeKeywordRegex.IsMatch(t))
            {
                return true;
            }

            return t.IndexOf("编制说明书", StringComparison.Ordinal) >= 0
                || t.IndexOf("工程量清单", StringComparison.Ordinal) >= 0
                || t.IndexOf("招标控制价", StringComparison.Ordinal) >= 0
                || t.IndexOf("预算书", StringComparison.Ordinal) >= 0
                || t.IndexOf("结算书", StringComparison.Ordinal) >= 0;
        }

        private static bool HasEngineeringStrongCombo(CoverContentCategory categories)
        {
            bool project = (categories & CoverContentCategory.ProjectEngineering) != 0;
            bool doc = (categories & CoverContentCategory.DeliverableDocument) != 0;
            bool meta = (categories & CoverContentCategory.Organization) != 0
                || (categories & CoverContentCategory.Date) != 0;
            // Needs project wording, a deliverable name, and an organization or a date.
            return project && doc && meta;
        }

        private static void ComputeStructureScore(
            DocumentStructure structure,
            List<int> firstPageListIndices,
            int totalWordCount,
            CoverExistenceEvaluation eval)
        {
            double score = 0;
            bool hasPageBreakAfter = false;
            // Only a page break after a non-empty first-page paragraph counts here, not a break
            // before the next paragraph.
            foreach (int idx in firstPageListIndices)
            {
                if (idx < 0 || idx >= structure.Paragraphs.Count)
                {
                    continue;
                }

                ParagraphAnalysis p = structure.Paragraphs[idx];
                if (p == null || p.IsEmpty)
                {
                    continue;
                }

                DocumentStructureAnalyzer.EnsurePageBreakFlagsResolved(p);
                if (p.HasPageBreakAfter)
                {
                    hasPageBreakAfter = true;
                }
            }

            // Points: title block 25; under 300 words 20; under 100 words a further 15; page break
            // 20. For example, an 80-word page with a title and a break scores 80.
            if (eval.TitleBlockStartIndex >= 0)
            {
                score += 25;
            }

            if (totalWordCount < 300)
            {
                score += 20;
            }

            if (totalWordCount < 100)
            {
                score += 15;
            }

            if (hasPageBreakAfter)
            {
                score += 20;
            }

            eval.StructureScore = score;
        }

        private static void ComputeBodyPenalty(
            DocumentStructure structure,
            List<int> firstPageListIndices,
            CoverExistenceEvaluation eval)
        {
            double penalty = 0;

            // A body start on either first-page list costs 35.
            if (HasSamePageBodyExpansion(eval, firstPageListIndices))
            {
                penalty += 35;
            }

            int longBody = 0;
            foreach (int idx in firstPageListIndices)
            {
                if (idx < 0 || idx >= structure.Paragraphs.Count)
                {
                    continue;
                }

                ParagraphAnalysis p = structure.Paragraphs[idx];
                if (p != null && IsLongBodyParagraph(p))
                {
                    longBody++;
                }
            }

            // Two or more long paragraphs cost 20, one costs 10; empty paragraphs never count as
            // long.
            if (longBody >= 2)
            {
                penalty += 20;
            }
            else if (longBody == 1)
            {
                penalty += 10;
            }

            eval.BodyPenalty = penalty;
            // With a penalty of 20 or more, the content score is capped at 40. For example,
            // content 60 with penalty 45 becomes 40.
            if (penalty >= 20 && eval.ContentScore > 40d)
            {
                eval.ContentScore = 40d;
            }
        }

        private static bool TryDecideCoverBlock(
            DocumentStructure structure,
            List<int> firstPageListIndices,
            CoverExistenceEvaluation eval)
        {
            // A cover block needs body text on the same page, either found directly or inferred
            // from a TOC anchor after the title.
            if (!HasSamePageBodyExpansion(eval, firstPageListIndices)
                && !TryInferSamePageBodyExpansionFromTitleAndToc(structure, eval))
            {
                return false;
            }

            // Inference may have just set the body start, so the gate list is aligned again
            // against it.
            if (eval.BodyStartIndex >= 0)
            {
                AlignCoverGateFirstPageLists(structure, eval);
            }

            bool hasTitle = eval.TitleBlockStartIndex >= 0;
            bool hasFields = CountContentCategories(eval.ContentCategories) >= 2;
            // Needs a title block or at least two content categories.
            if (!hasTitle && !hasFields)
            {
                return false;
            }

            if (eval.TitleBlockStartIndex >= 0
                && eval.TitleBlockStartIndex < structure.Paragraphs.Count)
            {
                // A contract heading as the first title line rules out a cover block.
                string titleText = (structure.Paragraphs[eval.TitleBlockStartIndex]?.Text ?? string.Empty).Trim();
                if (BodyTitleCandidateRules.LooksLikeContractDocumentTitle(titleText))
                {
                    AutoFormatDiagnostics.CoverDetail("CoverBlock否定: 合同/协议篇名");
                    return false;
                }
            }

            // Without front-matter evidence the page is taken as plain body text.
            if (!HasCoverBlockFrontMatterEvidence(structure, eval))
            {
                AutoFormatDiagnostics.CoverDetail(
                    "CoverBlock否定: 缺少编制单位/日期/目录等封皮前辅文");
                return false;
            }

            eval.Decision = CoverDecision.CoverBlock;
            eval.MainRuleName = "CoverBlockSamePage";
            return true;
        }

        /// <summary>
        /// 封面块须有明显封皮前辅文（编制单位/日期/项目名称/目录等）。
        /// </summary>
        private static bool HasCoverBlockFrontMatterEvidence(
            DocumentStructure structure,
            CoverExistenceEvaluation eval)
        {
            if (structure?.Paragraphs == null || eval == null)
            {
                return false;
            }

            // A TOC anchor as body start is evidence on its own.
            if (eval.BodyStartIndex >= 0 && IsCoverBlockBodyStartAnchor(structure, eval.BodyStartIndex))
            {
                return true;
            }

            if (eval.TitleBlockStartIndex >= 0 && eval.TitleBlockEndIndex > eval.TitleBlockStartIndex)
            {
                // Because TryBuildTitleBlock ends the block at metadata lines, this loop over the
                // second and later title lines mostly finds deliverable-name lines.
                for (int i = eval.TitleBlockStartIndex + 1; i <= eval.TitleBlockEndIndex; i++)
                {
                    if (i < 0 || i >= structure.Paragraphs.Count)
                    {
                        continue;
                    }

                    ParagraphAnalysis p = structure.Paragraphs[i];
                    if (p == null || p.IsEmpty)
                    {
                        continue;
                    }

                    string t = (p.Text ?? string.Empty).Trim();
                    if (t.Length == 0)
                    {
                        continue;
                    }

                    if (BodyTitleCandidateRules.IsContractPartyFieldLine(t)
                        || BodyTitleCandidateRules.LooksLikeContractPreambleLine(t))
                    {
                        continue;
                    }

                    if (IsCoverMetadataBoundaryLine(t)
                        || LooksLikeEngineeringDeliverableLine(t))
                    {
                        return true;
                    }
                }
            }

            int scanStart = eval.TitleBlockStartIndex >= 0
                ? eval.TitleBlockStartIndex + 1
                : 0;
            // The window runs from after the title, or from 0, to the body start, or to at most 30
            // paragraphs when no body start is known.
            int scanEnd = eval.BodyStartIndex >= 0
                ? eval.BodyStartIndex
                : Math.Min(structure.Paragraphs.Count, scanStart + 30);

            for (int i = scanStart; i < scanEnd; i++)
            {
                if (i < 0 || i >= structure.Paragraphs.Count)
                {
                    continue;
                }

                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                string t = (p.Text ?? string.Empty).Trim();
                if (t.Length == 0)
                {
                    continue;
                }

                // Contract party and preamble lines are skipped, so they never count as cover
                // evidence.
                if (BodyTitleCandidateRules.IsContractPartyFieldLine(t)
                    || BodyTitleCandidateRules.LooksLikeContractPreambleLine(t))
                {
                    continue;
                }

                if (p.Role == ParagraphRole.TableOfContents)
                {
                    return true;
                }

                if (ManualTableOfContentsDetector.IsManualTocHeader(t))
                {
                    return true;
                }

                if (IsCoverMetadataBoundaryLine(t))
                {
                    return true;
                }

                if (LooksLikeCoverDraftingDate(t))
                {
                    return true;
                }

                if (DraftingUnitLabelRegex.IsMatch(t))
                {
                    return true;
                }

                if (ProjectNameLabelRegex.IsMatch(t))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 标题块之后(至多 40 个非空段)出现目录锚点时,推断为同页封面 + 正文。
        /// </summary>
        private static bool TryInferSamePageBodyExpansionFromTitleAndToc(
            DocumentStructure structure,
            CoverExistenceEvaluation eval)
        {
            if (structure?.Paragraphs == null || eval == null)
            {
                return false;
            }

            if (eval.TitleBlockStartIndex < 0)
            {
                return false;
            }

            // A TOC anchor already at the body start is enough.
            if (eval.BodyStartIndex >= 0
                && IsCoverBlockBodyStartAnchor(structure, eval.BodyStartIndex))
            {
                if (AutoFormatDiagnostics.IsVerbose)
                {
                    AutoFormatDiagnostics.CoverDetail(
                        "SamePageExpansion=BodyStart目录锚点 | BodyStart=" + eval.BodyStartIndex);
                }

                return true;
            }

            // Scans up to 40 non-empty paragraphs after the title block; a container paragraph or
            // a chapter heading stops the scan.
            int scanStart = eval.TitleBlockEndIndex + 1;
            int advanced = 0;
            const int maxScan = 40;

            for (int i = scanStart; i < structure.Paragraphs.Count && advanced < maxScan; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsInsideContainer)
                {
                    break;
                }

                if (p.IsEmpty)
                {
                    continue;
                }

                // Whitespace-only paragraphs that are not flagged empty still use up one of the 40
                // steps.
                advanced++;
                string text = (p.Text ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }

                if (IsCoverBlockBodyStartAnchor(structure, i))
                {
                    // The first TOC anchor found becomes the body start only when none was set
                    // before.
                    if (eval.BodyStartIndex < 0)
                    {
                        eval.BodyStartIndex = i;
                    }

                    if (AutoFormatDiagnostics.IsVerbose)
                    {
                        AutoFormatDiagnostics.CoverDetail(
                            "SamePageExpansion=TitleBlock后目录推断 | BodyStart=" + i + " | Text="
                            + AutoFormatDiagnostics.PreviewText(text, 32));
                    }

                    return true;
                }

                // A chapter heading before any TOC means the body starts without a TOC, so no
                // expansion is inferred; TOC-style list items do not stop the scan.
                if (IsLikelyBodyChapterHeadingParagraph(p)
                    && !ManualTableOfContentsDetector.LooksLikeFangYuanManualTocListItem(text, null))
                {
                    break;
                }
            }

            return false;
        }

        private static bool IsCoverBlockBodyStartAnchor(DocumentStructure structure, int listIndex)
        {
            if (structure?.Paragraphs == null || listIndex < 0 || listIndex >= structure.Paragraphs.Count)
            {
                return false;
            }

            ParagraphAnalysis p = structure.Paragraphs[listIndex];
            if (p == null || p.IsEmpty)
            {
                return false;
            }

            // Only a TOC paragraph or a manual TOC header counts as an anchor.
            if (p.Role == ParagraphRole.TableOfContents)
            {
                return true;
            }

            string text = (p.Text ?? string.Empty).Trim();
            return ManualTableOfContentsDetector.IsManualTocHeader(text);
        }

        private static bool TryDecideStandaloneCover(
            Microsoft.Office.Interop.Word.Document doc,
            DocumentStructure structure,
            List<int> firstPageListIndices,
            int totalWordCount,
            CoverExistenceEvaluation eval)
        {
            // Rules are tried in order and the first hit names the decision: engineering combo,
            // complete fields, short page with break, then the visual title with metadata test.
            if (eval.TitleBlockStartIndex >= 0 && HasEngineeringStrongCombo(eval.ContentCategories))
            {
                eval.Decision = CoverDecision.StandaloneCover;
                eval.MainRuleName = "StandaloneEngineeringStrongCombo";
                return true;
            }

            // 规则 C:字段完整封面(标题块 + 机构 + 日期)
            if (eval.TitleBlockStartIndex >= 0
                && (eval.ContentCategories & CoverContentCategory.Organization) != 0
                && (eval.ContentCategories & CoverContentCategory.Date) != 0)
            {
                eval.Decision = CoverDecision.StandaloneCover;
                eval.MainRuleName = "StandaloneFieldComplete";
                return true;
            }

            // The short-page rule needs under 300 words, a page break, a title block, and an
            // organization or a date.
            if (totalWordCount < 300
                && HasPageBreakAfterOnFirstPage(structure, firstPageListIndices)
                && eval.TitleBlockStartIndex >= 0
                && HasOrganizationOrDateCategory(eval.ContentCategories))
            {
                eval.Decision = CoverDecision.StandaloneCover;
                eval.MainRuleName = "StandaloneStructureA";
                return true;
            }

            if (HasObviousCoverTitleOnFirstPage(structure, firstPageListIndices)
                && HasCoverMetadataOnFirstPage(structure, firstPageListIndices))
            {
                eval.Decision = CoverDecision.StandaloneCover;
                eval.MainRuleName = "StandaloneLegacyObviousTitle";
                return true;
            }

            return false;
        }

        private static bool TryDecidePossibleCoverMinimal(
            DocumentStructure structure,
            List<int> firstPageListIndices,
            CoverExistenceEvaluation eval)
        {
            if (eval.TitleBlockStartIndex < 0)
            {
                return false;
            }

            // Project or deliverable wording with no organization and no date at all.
            bool hasDocType = (eval.ContentCategories & CoverContentCategory.DeliverableDocument) != 0
                || (eval.ContentCategories & CoverContentCategory.ProjectEngineering) != 0;
            bool noOrgDate =
                (eval.ContentCategories & CoverContentCategory.Organization) == 0
                && (eval.ContentCategories & CoverContentCategory.Date) == 0;

            if (hasDocType && noOrgDate && !HasSamePageBodyExpansion(eval, firstPageListIndices))
            {
                eval.Decision = CoverDecision.PossibleCover;
                eval.MainRuleName = "PossibleMinimalProjectDoc";
                return true;
            }

            return false;
        }

        private static bool HasPageBreakAfterOnFirstPage(
            DocumentStructure structure,
            List<int> firstPageListIndices)
        {
            // Any listed paragraph with a page break after it is enough.
            foreach (int idx in firstPageListIndices)
            {
                if (idx >= 0 && idx < structure.Paragraphs.Count)
                {
                    ParagraphAnalysis p = structure.Paragraphs[idx];
                    if (p != null)
                    {
                        DocumentStructureAnalyzer.EnsurePageBreakFlagsResolved(p);
                        if (p.HasPageBreakAfter)
                        {
                            return true;
                        }
                    }
                }
            }

            // 首页集合后的下一段带段前分页时同样视为首页有分页
            int nextAfterPage = firstPageListIndices.Count > 0
                ? firstPageListIndices[firstPageListIndices.Count - 1] + 1
                : -1;
            if (nextAfterPage >= 0 && nextAfterPage < structure.Paragraphs.Count)
            {
                ParagraphAnalysis next = structure.Paragraphs[nextAfterPage];
                if (next != null)
                {
                    DocumentStructureAnalyzer.EnsurePageBreakFlagsResolved(next);
                    if (next.HasPageBreakBefore)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static void FinalizeCoverIndices(
            DocumentStructure structure,
            List<int> firstPageListIndices,
            CoverExistenceEvaluation eval)
        {
            // Without a title block the cover starts at the first listed index and initially
            // covers just that line.
            int firstListIdx = firstPageListIndices.Count > 0 ? firstPageListIndices[0] : 0;
            int titleEnd = eval.TitleBlockEndIndex >= 0 ? eval.TitleBlockEndIndex : firstListIdx;

            int scanFrom = eval.TitleBlockEndIndex >= 0 ? eval.TitleBlockEndIndex + 1 : firstListIdx;
            // The cover end grows over the contiguous first-page lines after the title that are
            // metadata, deliverable or field lines; empty lines are skipped without stopping.
            for (int i = scanFrom; i < structure.Paragraphs.Count; i++)
            {
                if (!firstPageListIndices.Contains(i))
                {
                    break;
                }

                if (eval.BodyStartIndex >= 0 && i >= eval.BodyStartIndex)
                {
                    break;
                }

                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                if (p.PreserveOriginalOutline)
                {
                    break;
                }

                string text = (p.Text ?? string.Empty).Trim();
                if (!IsCoverMetadataBoundaryLine(text)
                    && !LooksLikeEngineeringDeliverableLine(text)
                    && !DocumentStructureAnalyzer.IsFieldLabelLine(text))
                {
                    break;
                }

                titleEnd = i;
            }

            int coverListEnd = titleEnd + 1;
            // The exclusive end never reaches past the body start.
            if (eval.BodyStartIndex >= 0 && eval.BodyStartIndex < coverListEnd)
            {
                coverListEnd = eval.BodyStartIndex;
            }

            // A cover block records its range in the block fields and starts title candidates
            // right after it.
            if (eval.Decision == CoverDecision.CoverBlock)
            {
                eval.CoverBlockStartIndex = firstListIdx;
                eval.CoverBlockEndIndex = coverListEnd;
                eval.DocumentTitleCandidateStartIndex = coverListEnd;
            }
            else if (eval.Decision == CoverDecision.StandaloneCover
                || eval.Decision == CoverDecision.PossibleCover)
            {
                eval.CoverStartIndex = firstListIdx;
                eval.CoverEndIndex = coverListEnd;
                if (eval.Decision == CoverDecision.StandaloneCover)
                {
                    eval.DocumentTitleCandidateStartIndex = coverListEnd;
                }
                else
                {
                    // For a possible cover, title candidates start at the body start when one is
                    // known, since the cover may really be body front matter.
                    eval.DocumentTitleCandidateStartIndex = eval.BodyStartIndex >= 0
                        ? eval.BodyStartIndex
                        : coverListEnd;
                }
            }
        }

        private static string BuildCoverEvidenceSummary(CoverExistenceEvaluation eval, FormatOptions options)
        {
            if (eval == null)
            {
                return string.Empty;
            }

            if (options == null) options = new FormatOptions();
            List<string> parts = new List<string>();
            if (eval.ContentCategories != CoverContentCategory.None)
            {
                parts.Add("Cats=" + eval.ContentCategories);
            }
            parts.Add("Content=" + eval.ContentScore.ToString("F0"));
            parts.Add("Structure=" + eval.StructureScore.ToString("F0"));
            // The layout part is always reported as paused, since LayoutScore is held at 0.
            parts.Add("Layout=paused");
            if (eval.BodyPenalty > 0)
            {
                parts.Add("BodyPenalty=" + eval.BodyPenalty.ToString("F0"));
            }
            if (!string.IsNullOrEmpty(eval.MainRuleName))
            {
                parts.Add("Rule=" + eval.MainRuleName);
            }

            return string.Join("; ", parts);
        }

        private static void LogCoverExistenceDecisionBasis(
            DocumentStructure structure,
            CoverExistenceEvaluation eval,
            bool logFinalOutcome = false)
        {
            // Nothing is logged unless verbose diagnostics are on.
            if (!AutoFormatDiagnostics.IsVerbose || structure == null || eval == null)
            {
                return;
            }

            AutoFormatDiagnostics.CoverPhase("存在性门控·判定依据");

            AutoFormatDiagnostics.CoverDetail(
                "首页集合 | GateListCount=" + (eval.FirstPageListIndices?.Count ?? 0)
                + " | PhysicalListCount=" + (eval.PhysicalFirstPageListIndices?.Count ?? 0)
                + " | GateOnlyStopAtChapter=" + FormatIndexListDiff(eval.FirstPageListIndices, eval.PhysicalFirstPageListIndices));
            LogCoverPageParagraphInventory(structure, "物理首页段落", eval.PhysicalFirstPageListIndices);
            // The gate list is listed separately only when it differs from the physical list.
            if (!IndexListsEqual(eval.FirstPageListIndices, eval.PhysicalFirstPageListIndices))
            {
                LogCoverPageParagraphInventory(structure, "门控首页段落(GateList)", eval.FirstPageListIndices);
            }

            string titlePreview = AutoFormatDiagnostics.PreviewText(eval.TitleBlockText, 100);
            AutoFormatDiagnostics.CoverDetail(
                "TitleBlock | Range=[" + eval.TitleBlockStartIndex + "," + eval.TitleBlockEndIndex
                + "] | Text=\"" + titlePreview + "\"");
            AutoFormatDiagnostics.CoverDetail(
                "BodyStart | Index=" + eval.BodyStartIndex + " | Hit=" + (eval.BodyStartHitReason ?? "—"));
            AutoFormatDiagnostics.CoverDetail(
                "PhysicalBodyStart | Index=" + eval.PhysicalFirstPageBodyStartIndex
                + " | Hit=" + (eval.PhysicalBodyStartHitReason ?? "—")
                + " | SamePageExpansion=" + HasSamePageBodyExpansion(eval, eval.FirstPageListIndices));

            AutoFormatDiagnostics.CoverDetail(
                "评分 | Content=" + eval.ContentScore.ToString("F1")
                + " | Structure=" + eval.StructureScore.ToString("F1")
                + " | Layout=" + eval.LayoutScore.ToString("F1")
                + " | BodyPenalty=" + eval.BodyPenalty.ToString("F1")
                + " | Total=" + eval.TotalScore.ToString("F1")
                + " | Cats=" + eval.ContentCategories);
            if (!string.IsNullOrEmpty(eval.StandaloneRuleCheckSummary))
            {
                AutoFormatDiagnostics.CoverDetail(eval.StandaloneRuleCheckSummary);
            }
            AutoFormatDiagnostics.CoverDetail(
                "v1裁决 | Decision=" + eval.Decision + " | Rule=" + (eval.MainRuleName ?? "—"));

            if (logFinalOutcome)
            {
                // The supplemental-deny flag is read back from the rule name, which holds that
                // rule's marker after a revoke.
                AutoFormatDiagnostics.CoverDetail(
                    "最终写回 | HasCoverPage=" + structure.HasCoverPage
                    + " | HasCoverBlock=" + structure.HasCoverBlock
                    + " | CoverDecision=" + structure.CoverDecision
                    + " | MainRule=" + (structure.CoverMainRuleName ?? "—")
                    + " | 补充否定=" + ((structure.CoverMainRuleName ?? string.Empty)
                        .IndexOf("QuickDenyBodyOnPhysicalFirstPage", StringComparison.Ordinal) >= 0
                        ? "Y(物理首页含正文)"
                        : "N"));
            }
        }

        private static void LogCoverPageParagraphInventory(
            DocumentStructure structure,
            string label,
            List<int> listIndices)
        {
            // A missing or empty list is logged as a single empty line.
            if (structure?.Paragraphs == null || listIndices == null || listIndices.Count == 0)
            {
                AutoFormatDiagnostics.CoverDetail(label + " | (空)");
                return;
            }

            AutoFormatDiagnostics.CoverDetail(
                label + " | Count=" + listIndices.Count + " | ListIdx=" + string.Join(",", listIndices));
            foreach (int idx in listIndices)
            {
                ParagraphAnalysis p = GetParagraphSafe(structure, idx);
                if (p == null)
                {
                    continue;
                }

                string text = (p.Text ?? string.Empty).Trim();
                string preview = string.IsNullOrEmpty(text)
                    ? "(空段)"
                    : AutoFormatDiagnostics.PreviewText(text, 64);
                AutoFormatDiagnostics.CoverDetail(
                    "  [" + idx + "] Role=" + p.Role
                    + " | Len=" + text.Length
                    + " | Style=" + (p.OriginalStyleName ?? "—")
                    + " | ListString=" + (p.DetectedNumberLiteral ?? "—")
                    + " | Text=\"" + preview + "\"");
            }
        }

        private static bool IndexListsEqual(List<int> a, List<int> b)
        {
            // Equal only with the same elements in the same order; two null lists are equal.
            if (a == null && b == null)
            {
                return true;
            }

            if (a == null || b == null || a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static string FormatIndexListDiff(List<int> gateList, List<int> physicalList)
        {
            if (gateList == null || physicalList == null)
            {
                return "—";
            }

            // With equal lengths the first differing position is shown; otherwise the lengths and
            // last elements are shown.
            if (gateList.Count == physicalList.Count)
            {
                for (int i = 0; i < gateList.Count; i++)
                {
                    if (gateList[i] != physicalList[i])
                    {
                        return "DiffAt[" + i + "] Gate=" + gateList[i] + " Physical=" + physicalList[i];
                    }
                }

                return "Same";
            }

            return "Gate=" + gateList.Count + " Physical=" + physicalList.Count
                + " | GateLast=" + gateList[gateList.Count - 1]
                + " PhysicalLast=" + physicalList[physicalList.Count - 1];
        }

        /// <summary>
        /// Mutable evaluation state passed between the gate helpers. The members are fields because
        /// they are passed as out arguments, which C# does not allow for properties. -1 means not
        /// found.
        /// </summary>
        private sealed class CoverExistenceEvaluation
        {
            public CoverDecision Decision;
            public string MainRuleName;
            public double TotalScore;
            public double ContentScore;
            public double StructureScore;
            public double LayoutScore;
            public double BodyPenalty;
            public CoverContentCategory ContentCategories;
            public string TitleBlockText;
            public string BodyStartHitReason;
            public string PhysicalBodyStartHitReason;
            public List<int> FirstPageListIndices;
            public List<int> PhysicalFirstPageListIndices;
            public string StandaloneRuleCheckSummary;
            public int TitleBlockStartIndex = -1;
            public int TitleBlockEndIndex = -1;
            public int BodyStartIndex = -1;
            public int CoverStartIndex = -1;
            public int CoverEndIndex = -1;
            public int CoverBlockStartIndex = -1;
            public int CoverBlockEndIndex = -1;
            public int DocumentTitleCandidateStartIndex = -1;
            /// <summary>物理第 1 页内第一个正文起点段落下标。</summary>
            public int PhysicalFirstPageBodyStartIndex = -1;
        }

        /// <summary>
        /// Each category is one bit, so categories combine with OR and are counted bit by bit.
        /// </summary>
        [Flags]
        private enum CoverContentCategory
        {
            None = 0,
            ProjectEngineering = 1 << 0,
            DeliverableDocument = 1 << 1,
            Organization = 1 << 2,
            Date = 1 << 3,
            NumberVersion = 1 << 4,
            FieldLabel = 1 << 5
        }

        public static void DetectCoverBlockLight(
            DocumentStructure structure,
            FormatOptions options)
        {
            // Only runs for a structure the gate marked as a cover block.
            if (structure == null || structure.Paragraphs == null || !structure.HasCoverBlock)
            {
                return;
            }

            if (options == null)
            {
                options = new FormatOptions();
            }

            // The range comes from the gate; when its end is missing or not after the start, a
            // 30-paragraph window is used instead.
            int start = structure.CoverBlockStartIndex >= 0 ? structure.CoverBlockStartIndex : 0;
            int end = structure.CoverBlockEndIndex > start
                ? structure.CoverBlockEndIndex
                : Math.Min(structure.Paragraphs.Count, start + (options.CoverScanHeadParagraphs > 0
                    ? options.CoverScanHeadParagraphs
                    : 30));

            for (int i = start; i < end; i++)
            {
                // The first preserved-outline chapter in the range shortens the block to end there
                // and pulls the body start back to it.
                if (structure.Paragraphs[i]?.PreserveOriginalOutline == true)
                {
                    end = i;
                    structure.CoverBlockEndIndex = end;
                    structure.BodyStartIndex = structure.BodyStartIndex < 0
                        ? i
                        : Math.Min(structure.BodyStartIndex, i);
                    break;
                }
            }

            // An empty range revokes the cover block and puts the front-matter end at the start.
            if (end <= start)
            {
                structure.HasCoverBlock = false;
                structure.CoverDecision = CoverDecision.None;
                structure.CoverBlockStartIndex = -1;
                structure.CoverBlockEndIndex = -1;
                structure.FrontMatterEndIndex = start;
                structure.DocumentTitleCandidateStartIndex = start;
                return;
            }

            for (int i = start; i < end; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                // Only Unknown and Skip paragraphs are labelled, so roles from earlier stages are
                // kept.
                if (p.Role != ParagraphRole.Unknown && p.Role != ParagraphRole.Skip)
                {
                    continue;
                }

                string text = (p.Text ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    continue;
                }

                // Title-block lines become the primary middle role, but are not added to the
                // middle index list here.
                if (structure.TitleBlockStartIndex >= 0
                    && i >= structure.TitleBlockStartIndex
                    && i <= structure.TitleBlockEndIndex)
                {
                    p.Role = ParagraphRole.CoverMiddleBlock;
                    continue;
                }

                if (TryMatchDraftingUnit(p, structure, i))
                {
                    continue;
                }

                if (TryMatchDraftingDate(p, structure, i))
                {
                    continue;
                }

                if (TryMatchCoverResponsiblePerson(p, structure, i))
                {
                    continue;
                }

                // Field lines go to the bottom role and deliverable lines to the secondary middle
                // role, again without index-list entries.
                if (DocumentStructureAnalyzer.IsFieldLabelLine(text))
                {
                    p.Role = ParagraphRole.CoverBottomBlock;
                    continue;
                }

                if (LooksLikeEngineeringDeliverableLine(text))
                {
                    p.Role = ParagraphRole.CoverMiddleSecondaryBlock;
                    continue;
                }
            }

            // The overlay examines only block roles, so lines labelled here get a second
            // field-matching pass.
            RunSemanticOverlay(structure, start, end);
            // Front matter ends at the body start when one is known, otherwise at the block end.
            structure.FrontMatterEndIndex = structure.BodyStartIndex >= 0
                ? structure.BodyStartIndex
                : end;

            AutoFormatDiagnostics.CoverDetail(
                "CoverBlock 轻量识别 | Block=[" + start + "," + end
                + ") | BodyStart=" + structure.BodyStartIndex
                + " | Title=" + (structure.CoverTitleText ?? "—"));

            AutoFormatDiagnostics.LogCoverDetectSummary(structure, start, end);
        }

        private static ParagraphAnalysis GetParagraphSafe(DocumentStructure structure, int listIdx)
        {
            // Returns null for a missing list or an index out of range.
            if (structure?.Paragraphs == null || listIdx < 0 || listIdx >= structure.Paragraphs.Count)
            {
                return null;
            }

            return structure.Paragraphs[listIdx];
        }

        private static string BuildStandaloneCoverRuleCheckSummary(
            Microsoft.Office.Interop.Word.Document doc,
            DocumentStructure structure,
            List<int> firstPageListIndices,
            int totalWordCount,
            CoverExistenceEvaluation eval)
        {
            // Recomputes the four standalone rule tests in the same order and with the same inputs
            // as TryDecideStandaloneCover, for the log only; the decision is not changed.
            bool hasTitle = eval.TitleBlockStartIndex >= 0;
            bool hasOrg = (eval.ContentCategories & CoverContentCategory.Organization) != 0;
            bool hasDate = (eval.ContentCategories & CoverContentCategory.Date) != 0;
            bool ruleB = hasTitle && HasEngineeringStrongCombo(eval.ContentCategories);
            bool ruleC = hasTitle && hasOrg && hasDate;
            bool ruleA = totalWordCount < 300
                && HasPageBreakAfterOnFirstPage(structure, firstPageListIndices)
                && hasTitle
                && HasOrganizationOrDateCategory(eval.ContentCategories);
            bool ruleLegacy = HasObviousCoverTitleOnFirstPage(structure, firstPageListIndices)
                && HasCoverMetadataOnFirstPage(structure, firstPageListIndices);

            return "Standalone规则自检"
                + " | B工程强组合=" + (ruleB ? "Y" : "N")
                + " | C字段完整(Title+Org+Date)=" + (ruleC ? "Y" : "N")
                + " | A结构短首页+分页=" + (ruleA ? "Y" : "N")
                + " | Legacy隐式标题+元信息=" + (ruleLegacy ? "Y" : "N")
                + " | TitleBlock=[" + eval.TitleBlockStartIndex + "," + eval.TitleBlockEndIndex + "]"
                + " | Cats=" + eval.ContentCategories
                + " | FirstPageWords=" + totalWordCount;
        }
    }
}
