/*
 * Finds the signature block near the end of a document (the signer's name or organization and the
 * signing date) and rewrites those paragraphs' roles in the shared DocumentStructure, recording
 * their indexes in SignatureNameIndexes and SignatureDateIndexes. Detect picks a tail window with
 * ResolveSignatureScanStartIndex and walks it bottom-up. It anchors on a paragraph ending in a
 * date and inspects up to three lines above and below it. InvalidateSpuriousSignatureDates later
 * reads those index lists and revokes dates still followed by body text with no name nearby.
 * ApplyInSignatureBlockRange assigns label, date and name roles inside a range the caller
 * supplies.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    public static class SignatureDetector
    {
        /// <summary>
        /// Anchored at the end of the trimmed text, so a line matches only if its last characters
        /// are one of these unit words. It is used through ContainsOrganizationSuffix, which also
        /// accepts the unanchored keyword set below.
        /// </summary>
        private static readonly Regex OrganizationSuffixRegex = new Regex(
            @"(公司|集团|股份|有限|分公司|事务所|工作室|工作组|项目部|项目组|院|所|中心|部|局|处|科|室|站|厂|司|协会|学会|联合会|委员会|办公室)$",
            RegexOptions.Compiled);

        /// <summary>
        /// Unanchored, so a keyword anywhere in the text matches. A unit name followed by further
        /// words still qualifies.
        /// </summary>
        private static readonly Regex OrganizationKeywordRegex = new Regex(
            @"(公司|单位|中心|集团|项目经理部|项目部|事务所|委员会|办公室|协会|学会|联合会|分公司|工作组|工作室|有限公司|股份|学院|研究院|管理处|管理局|管理部)",
            RegexOptions.Compiled);

        /// <summary>
        /// Party, seal and signatory wording of a multi-party signing area. A hit anywhere near a
        /// date makes the date-anchored pass give up. A hit in a single line disqualifies that line
        /// as a name, an organization or an assignable signature line.
        /// </summary>
        private static readonly Regex MultiPartySignatureMarkerRegex = new Regex(
            @"(甲方|乙方|丙方|丁方|盖章|公章|法定代表人|授权代表|委托代理人|委托代理|经办人|签字|签章|签署|代表人)",
            RegexOptions.Compiled);

        /// <summary>
        /// Shared character class for years, months and days written in Chinese numerals, spliced
        /// into the third DateRegex alternative.
        /// </summary>
        private const string ChineseDateNumeralClass = "[一二三四五六七八九零〇十百千]+";

        /// <summary>
        /// Three alternatives. The first is a 2–4 digit year with a month and an optional day
        /// ("2024年5月" or "2024年5月4日", spaces allowed). The second is a four-digit year, month and
        /// day joined by '-', '/' or '.' ("2024/5/4"). The third is the year-month-optional-day
        /// shape in Chinese numerals. The regex is not anchored; each caller decides whether the
        /// match must cover the whole text or only its end.
        /// </summary>
        private static readonly Regex DateRegex = new Regex(
            @"(?:\d{2,4}\s*年\s*\d{1,2}\s*月(?:\s*\d{1,2}\s*日)?)|(?:\d{4}[\-/\.]\d{1,2}[\-/\.]\d{1,2})|(?:" + ChineseDateNumeralClass + @"\s*年\s*" + ChineseDateNumeralClass + @"\s*月\s*(?:" + ChineseDateNumeralClass + @"\s*日)?)",
            RegexOptions.Compiled);

        /// <summary>
        /// Lower bound on where the tail scan may start, as a percentage of the paragraph count.
        /// Worked values are at ResolveSignatureScanStartIndex.
        /// </summary>
        private const int SignatureScanMinTailRatioPercent = 45;

        /// <summary>
        /// Two to four characters from the CJK range and nothing else. A name with a middle dot,
        /// Latin letters or a space fails.
        /// </summary>
        private static readonly Regex ChineseNameRegex = new Regex(
            @"^[一-龥]{2,4}$",
            RegexOptions.Compiled);

        /// <summary>
        /// Anchored at the start. A short Chinese line beginning with one of these section words is
        /// treated as a heading rather than a personal name, even when it is 2–4 Chinese characters
        /// long.
        /// </summary>
        private static readonly Regex MarketingSectionHeadingRegex = new Regex(
            @"^(产品|核心|功能|特点|优势|适用|使用|对象|场景|概述|简介|介绍|定位|愿景|使命|价值|模块|背景|目标|范围|术语|服务|支持|培训|课程)",
            RegexOptions.Compiled);

        /// <summary>
        /// A short Latin label of at most 25 characters starting with a letter. Such lines are also
        /// kept from being read as names.
        /// </summary>
        private static readonly Regex LatinShortLabelRegex = new Regex(
            @"^[A-Za-z][A-Za-z0-9\s\-]{0,24}$",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches only the leading label, an optional seal note in full- or half-width parentheses
        /// and an optional colon. Whatever follows, such as a filled-in value, is allowed.
        /// </summary>
        private static readonly Regex SignatureLabelRegex = new Regex(
            @"^\s*(申请单位|报告单位|编制单位|申请人|联系人|联系电话|签订日期|甲方|乙方|丙方|丁方|法定代表人|委托代理人|经办人|授权代表)(?:\s*[（(]\s*公章\s*[）)])?\s*[：:]?\s*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// One trimmed line gathered around a date anchor. It remembers its paragraph and list
        /// index so a role can later be written back to that paragraph.
        /// </summary>
        private sealed class SignatureCandidateLine
        {
            public SignatureCandidateLine(int listIndex, string text, ParagraphAnalysis paragraph)
            {
                ListIndex = listIndex;
                // Null text becomes empty so the later regex tests never receive null.
                Text = (text ?? string.Empty).Trim();
                Paragraph = paragraph;
            }

            public int ListIndex { get; private set; }
            public string Text { get; private set; }
            public ParagraphAnalysis Paragraph { get; private set; }
        }

        /// <summary>
        /// Entry point of the date-anchored pass. It does nothing for an empty structure or when
        /// DetectSignature is off. A null options object falls back to defaults before that flag is
        /// read.
        /// </summary>
        public static void Detect(DocumentStructure structure, FormatOptions options)
        {
            if (structure == null || structure.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return;
            }

            if (options == null)
            {
                options = new FormatOptions();
            }

            if (!options.DetectSignature)
            {
                return;
            }

            int totalCount = structure.Paragraphs.Count;

            // A non-positive configured window falls back to 30 paragraphs.
            // ResolveSignatureScanStartIndex applies the same fallback on its own.
            int windowSize = options.SignatureScanTailParagraphs > 0 ? options.SignatureScanTailParagraphs : 30;
            int scanStartIndex = ResolveSignatureScanStartIndex(totalCount, windowSize);

            if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.HeadingDetail("落款扫描窗口 | 全文段数=" + totalCount + " | 窗口段数=" + windowSize + " | 起点ListIdx=" + scanStartIndex);
            }

            // The scan covers the computed start through the last paragraph inclusive.
            TryDetectDateAnchoredSignature(structure, scanStartIndex, totalCount - 1);
        }

        /// <summary>
        /// Walks backwards from endIndex and stops at the first paragraph that passes the
        /// candidate, protection and date-at-end checks. Every branch after that point returns, so
        /// at most one date anchor is evaluated per call. An anchor that leads to no assignment
        /// still ends the scan.
        /// </summary>
        private static void TryDetectDateAnchoredSignature(DocumentStructure structure, int startIndex, int endIndex)
        {
            for (int i = endIndex; i >= startIndex; i--)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (!IsSignatureCandidateParagraph(p))
                {
                    continue;
                }

                // Protected paragraphs (numbered, title-like, heading-like) are skipped rather
                // than treated as a stop, so the scan keeps moving upward past them even if they
                // end in a date.
                if (ShouldProtectFromSignatureOverride(structure.Paragraphs, i, p))
                {
                    continue;
                }

                string prefixText;
                bool isStandaloneDate;
                if (!TryGetSignatureDateAtEnd(p, out prefixText, out isStandaloneDate))
                {
                    continue;
                }

                // Up to three lines above and three below, plus the prefix and the whole anchor
                // text, form the neighbourhood checked for multi-party markers.
                List<SignatureCandidateLine> lines = CollectPreviousSignatureCandidateLines(structure, startIndex, i, 3);
                lines.AddRange(CollectFollowingSignatureCandidateLines(structure, i, endIndex, 3));
                if (!string.IsNullOrWhiteSpace(prefixText))
                {
                    lines.Add(new SignatureCandidateLine(i, prefixText.Trim(), p));
                }

                lines.Add(new SignatureCandidateLine(i, p.Text, p));

                // For a multi-party signing area the method returns without assigning anything and
                // without trying any earlier date.
                if (ContainsMultiPartySignatureMarker(lines))
                {
                    AutoFormatDiagnostics.HeadingDetailVerbose("落款跳过 | 多方签署区 | ListIdx=" + i + " | Text=" + AutoFormatDiagnostics.PreviewText(p.Text, 32));
                    return;
                }

                // Same-line form: in "示例科技有限公司 2024年5月4日" the prefix ends in 公司, so the one
                // paragraph gets SignatureName and then SignatureDate. Its final Role is
                // SignatureDate, while its index sits in both lists. A prefix like "XXX合同（门户版）"
                // contains parentheses, fails both tests, and nothing is assigned.
                if (!string.IsNullOrWhiteSpace(prefixText))
                {
                    if (IsLikelySignatureName(prefixText) || IsLikelySignatureOrganization(prefixText))
                    {
                        AssignSignatureName(structure, i, p, "同一行姓名/单位");
                        AssignSignatureDate(structure, i, p, "同一行日期");
                    }

                    return;
                }

                if (!isStandaloneDate)
                {
                    return;
                }

                // Standalone date: the nearest lines above, nearest first, are tried first as a
                // possibly multi-line organization and then as a single personal name.
                List<SignatureCandidateLine> previousLines = CollectPreviousSignatureCandidateLines(structure, startIndex, i, 3);
                List<SignatureCandidateLine> organizationLines = PickOrganizationLines(previousLines);

                // Every picked organization line becomes SignatureName in document order, and then
                // the date paragraph becomes SignatureDate.
                if (organizationLines.Count > 0)
                {
                    foreach (SignatureCandidateLine org in organizationLines)
                    {
                        AssignSignatureName(structure, org.ListIndex, org.Paragraph, "日期上方单位");
                    }

                    AssignSignatureDate(structure, i, p, "日期锚点");
                    return;
                }

                // 允许"上方正好是一个人名 + 随后独立一行日期"的落款组合
                if (previousLines.Count > 0 && IsLikelySignatureName(previousLines[0].Text))
                {
                    // Only the nearest non-blank line above is tried as a name. Blank paragraphs
                    // between it and the date were skipped by the collector and not counted.
                    AssignSignatureName(structure, previousLines[0].ListIndex, previousLines[0].Paragraph, "日期上方姓名");
                    AssignSignatureDate(structure, i, p, "日期锚点");
                }

                return;
            }
        }

        /// <summary>
        /// IsInsideContainer（文本框/画布（艺术字）/内嵌）段不计入落款。
        /// PreserveOriginalOutline 段整体保留，不得改为落款角色。
        /// 目录中的条目（目录角色）与封面相关角色，不计入落款。
        /// </summary>
        private static bool IsSignatureCandidateParagraph(ParagraphAnalysis p)
        {
            if (p == null || p.IsEmpty)
            {
                return false;
            }

            if (p.PreserveOriginalOutline)
            {
                return false;
            }

            if (p.IsInsideContainer)
            {
                return false;
            }

            if (p.Role == ParagraphRole.TableOfContents)
            {
                return false;
            }

            if (CoverDetector.IsCoverRelatedRole(p.Role))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 判定该段文本末尾是否带有日期（支持「2026年3月2日」或「XXX合同（门户版） 2026年3月2日」等同段形式）。
        /// isStandaloneDate = true 表示该段整段就是日期，没有前缀文字。
        /// </summary>
        private static bool TryGetSignatureDateAtEnd(ParagraphAnalysis p, out string prefixText, out bool isStandaloneDate)
        {
            // Outputs are reset first, so every false return leaves an empty prefix and
            // isStandaloneDate false.
            prefixText = string.Empty;
            isStandaloneDate = false;
            // A paragraph with detected or textual numbering is never a date anchor, so a numbered
            // item that ends in a date keeps its list role.
            if (p == null || HasLeadingNumberingForSignatureInference(p))
            {
                return false;
            }

            string text = (p.Text ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return false;
            }

            MatchCollection allMatches = DateRegex.Matches(text);
            if (allMatches.Count == 0)
            {
                return false;
            }

            // 段末的日期：需满足 匹配结束位置 == 文本长度
            Match endMatch = null;
            // Matches from Regex.Matches do not overlap, so at most one can end exactly at the
            // text length. The loop keeps that one.
            foreach (Match m in allMatches)
            {
                if (!m.Success)
                {
                    continue;
                }

                if (m.Index + m.Length == text.Length)
                {
                    endMatch = m;
                }
            }

            if (endMatch == null)
            {
                return false;
            }

            // The whole trimmed text is the date, e.g. "2024年5月4日". It is accepted only if
            // IsLikelyDate also holds, which adds the 25-character limit and the numbering checks.
            if (endMatch.Index == 0 && endMatch.Length == text.Length)
            {
                isStandaloneDate = true;
                return IsLikelyDate(p);
            }

            // After the previous branch, a match starting at 0 cannot reach here. This guard keeps
            // the text[endMatch.Index - 1] access below in range.
            if (endMatch.Index <= 0)
            {
                return false;
            }

            // The date must be separated from the prefix by whitespace or a full-width space. "合同
            // 2024-5-4" qualifies, but "合同2024-5-4" does not.
            char preceding = text[endMatch.Index - 1];
            if (!char.IsWhiteSpace(preceding) && preceding != '　')
            {
                // "20240504" 里的 "0504" 之类尽量避免误拆分
                return false;
            }

            // A true return always carries a non-empty prefix, which the caller must then judge as
            // a name or an organization.
            prefixText = text.Substring(0, endMatch.Index).Trim();
            return prefixText.Length > 0;
        }

        /// <summary>
        /// 收集「日期」上方的候选签字段，自下而上（最近上方的那一行在列表最前面）。
        /// 遇到非候选段或上一个日期就停止，避免把正文一直拉进来。
        /// 受 <see cref="ShouldProtectFromSignatureOverride"/> 保护的段会终止收集，
        /// 但像落款姓名/单位的行仍作为候选保留。
        /// </summary>
        private static List<SignatureCandidateLine> CollectPreviousSignatureCandidateLines(DocumentStructure structure, int startIndex, int dateIndex, int maxCount)
        {
            List<SignatureCandidateLine> lines = new List<SignatureCandidateLine>();

            for (int i = dateIndex - 1; i >= startIndex && lines.Count < maxCount; i--)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                // Blank paragraphs are skipped without counting toward maxCount, so three real
                // lines can be reached across spacing paragraphs.
                if (p == null || p.IsEmpty)
                {
                    continue;
                }

                // A non-candidate (container, preserved outline, table of contents, cover) ends
                // the run instead of being skipped. The collected lines must therefore be
                // contiguous apart from blanks.
                if (!IsSignatureCandidateParagraph(p))
                {
                    break;
                }

                if (IsLikelyDate(p))
                {
                    // 上一个日期就停止，避免把上一份落款区的姓名也收进来
                    break;
                }

                string text = (p.Text ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    continue;
                }

                // A protected line ends the run unless it still reads as a name or an organization
                // part. Organization lines are never protected, because
                // ShouldProtectFromSignatureOverride returns false for them first. This exception
                // therefore lets through a 2–4 character name that was flagged as a title
                // candidate or as fitting the heading rhythm.
                if (ShouldProtectFromSignatureOverride(structure.Paragraphs, i, p)
                    && !IsDateAnchoredSignatureLineCandidate(text))
                {
                    break;
                }

                lines.Add(new SignatureCandidateLine(i, text, p));
            }

            return lines;
        }

        /// <summary>
        /// 收集「落款日期」下方的候选段，自上而下（最近下方的那一行在列表最前面）。
        /// 遇到非候选段就停止。
        /// </summary>
        private static List<SignatureCandidateLine> CollectFollowingSignatureCandidateLines(DocumentStructure structure, int dateIndex, int endIndex, int maxCount)
        {
            List<SignatureCandidateLine> lines = new List<SignatureCandidateLine>();

            // Unlike the upward collector, this does not stop at another date or at protected
            // lines. The lines it returns are used only for the multi-party marker check.
            for (int i = dateIndex + 1; i <= endIndex && lines.Count < maxCount; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty)
                {
                    continue;
                }

                if (!IsSignatureCandidateParagraph(p))
                {
                    break;
                }

                string text = (p.Text ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    continue;
                }

                lines.Add(new SignatureCandidateLine(i, text, p));
            }

            return lines;
        }

        /// <summary>
        /// Takes the unbroken run of organization-like lines nearest the date. Example: paragraphs
        /// "示例集团", then "华东分公司", then the date give ["华东分公司", "示例集团"]. Both pass the line test, the
        /// joined text "示例集团华东分公司" is checked as a whole, and the list is returned reversed into
        /// document order.
        /// </summary>
        private static List<SignatureCandidateLine> PickOrganizationLines(List<SignatureCandidateLine> nearestFirstLines)
        {
            List<SignatureCandidateLine> organizationLines = new List<SignatureCandidateLine>();
            if (nearestFirstLines == null || nearestFirstLines.Count == 0)
            {
                return organizationLines;
            }

            for (int i = 0; i < nearestFirstLines.Count; i++)
            {
                SignatureCandidateLine line = nearestFirstLines[i];
                // The first non-organization line ends the run. Lines above it are not considered
                // even if they look like units.
                if (!IsLikelySignatureOrganizationLinePart(line.Text))
                {
                    break;
                }

                organizationLines.Add(line);
            }

            if (organizationLines.Count == 0)
            {
                return organizationLines;
            }

            // Joins from the farthest line to the nearest so the text reads in document order. The
            // 60-character limit of IsLikelySignatureOrganization then applies to the combined
            // text.
            string joined = string.Empty;
            for (int i = organizationLines.Count - 1; i >= 0; i--)
            {
                joined += organizationLines[i].Text;
            }

            // If the combined text fails, none of the lines is used.
            if (!IsLikelySignatureOrganization(joined))
            {
                organizationLines.Clear();
            }
            else
            {
                organizationLines.Reverse();
            }

            return organizationLines;
        }

        /// <summary>
        /// Accepts only a bare 2–4 character Chinese name. Numbering, multi-party wording, any
        /// listed punctuation, other characters or a section-word start each reject it.
        /// </summary>
        private static bool IsLikelySignatureName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string value = text.Trim();
            if (NumberingPatternMatcher.Match(value).IsMatch)
            {
                return false;
            }

            if (ContainsMultiPartySignatureMarker(value))
            {
                return false;
            }

            if (HasSignaturePunctuation(value))
            {
                return false;
            }

            // 姓名候选只接受「2-4 个汉字」这类纯中文。
            if (!ChineseNameRegex.IsMatch(value))
            {
                return false;
            }

            if (LooksLikeMarketingOrSectionHeading(value))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether a protected line may still join the upward collection.
        /// </summary>
        private static bool IsDateAnchoredSignatureLineCandidate(string text)
        {
            return IsLikelySignatureName(text) || IsLikelySignatureOrganizationLinePart(text);
        }

        /// <summary>
        /// Whole-organization test on at most 60 characters: no listed punctuation, no multi-party
        /// marker, and either an organization ending or a keyword anywhere.
        /// </summary>
        private static bool IsLikelySignatureOrganization(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string value = text.Trim();
            if (value.Length == 0 || value.Length > 60)
            {
                return false;
            }

            if (HasSignaturePunctuation(value))
            {
                return false;
            }

            if (ContainsMultiPartySignatureMarker(value))
            {
                return false;
            }

            return ContainsOrganizationSuffix(value) || OrganizationKeywordRegex.IsMatch(value);
        }

        /// <summary>
        /// Per-line variant with a 40-character limit. A line may be only part of a multi-line unit
        /// name, so PickOrganizationLines checks the joined text separately.
        /// </summary>
        private static bool IsLikelySignatureOrganizationLinePart(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string value = text.Trim();
            if (value.Length == 0 || value.Length > 40)
            {
                return false;
            }

            if (HasSignaturePunctuation(value))
            {
                return false;
            }

            if (ContainsMultiPartySignatureMarker(value))
            {
                return false;
            }

            return OrganizationKeywordRegex.IsMatch(value)
                   || ContainsOrganizationSuffix(value);
        }

        private static bool HasSignaturePunctuation(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Full- and half-width commas, periods, semicolons, enumeration commas, colons,
            // exclamation and question marks, and bracket pairs all count. A line containing any
            // of them is not taken as a name or an organization.
            return Regex.IsMatch(text, @"[，,。；;、：:！？!?（）()\[\]【】《》<>]");
        }

        /// <summary>
        /// Skips preserved-outline paragraphs. Otherwise it overwrites the role whatever it was,
        /// records the index once, and logs the old and new roles with the reason.
        /// </summary>
        private static void AssignSignatureName(DocumentStructure structure, int listIndex, ParagraphAnalysis p, string reason)
        {
            if (p == null || p.PreserveOriginalOutline)
            {
                return;
            }

            ParagraphRole old = p.Role;
            p.Role = ParagraphRole.SignatureName;
            AddIndexIfMissing(structure.SignatureNameIndexes, listIndex);
            AutoFormatDiagnostics.LogSignatureOverride(listIndex, p, old, ParagraphRole.SignatureName, reason);
        }

        /// <summary>
        /// Works like AssignSignatureName but for the date role and date list. When both run on one
        /// paragraph, the later call decides the final Role.
        /// </summary>
        private static void AssignSignatureDate(DocumentStructure structure, int listIndex, ParagraphAnalysis p, string reason)
        {
            if (p == null || p.PreserveOriginalOutline)
            {
                return;
            }

            ParagraphRole old = p.Role;
            p.Role = ParagraphRole.SignatureDate;
            AddIndexIfMissing(structure.SignatureDateIndexes, listIndex);
            AutoFormatDiagnostics.LogSignatureOverride(listIndex, p, old, ParagraphRole.SignatureDate, reason);
        }

        /// <summary>
        /// Keeps the index lists free of duplicates. A null list is ignored.
        /// </summary>
        private static void AddIndexIfMissing(List<int> indexes, int listIndex)
        {
            if (indexes == null)
            {
                return;
            }

            if (!indexes.Contains(listIndex))
            {
                indexes.Add(listIndex);
            }
        }

        /// <summary>
        /// True when any collected line contains a multi-party marker. Null entries are skipped.
        /// </summary>
        private static bool ContainsMultiPartySignatureMarker(List<SignatureCandidateLine> lines)
        {
            if (lines == null)
            {
                return false;
            }

            foreach (SignatureCandidateLine line in lines)
            {
                if (line != null && ContainsMultiPartySignatureMarker(line.Text))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool ContainsMultiPartySignatureMarker(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Unanchored match on the trimmed text, so the marker may be anywhere in the line.
            return MultiPartySignatureMarkerRegex.IsMatch(text.Trim());
        }

        /// <summary>
        /// 落款日期之后至宣传页之前若仍有非空正文段，且日期附近没有落款单位/姓名，则撤销该落款日期。
        /// </summary>
        public static void InvalidateSpuriousSignatureDates(DocumentStructure structure, FormatOptions options)
        {
            if (structure?.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return;
            }

            // Unlike Detect, a null options object disables this pass rather than falling back to
            // defaults.
            if (options == null || !options.DetectSignature)
            {
                return;
            }

            if (structure.SignatureDateIndexes == null || structure.SignatureDateIndexes.Count == 0)
            {
                return;
            }

            // Only paragraphs between the date and the brand page start (or the document end)
            // count as trailing body text.
            int scanBeforeExclusive = ResolveScanBeforeExclusive(structure);
            // Iterates over a sorted copy because RevokeSignatureDateAssignment removes entries
            // from the live list during the loop.
            List<int> dates = new List<int>(structure.SignatureDateIndexes);
            dates.Sort();
            foreach (int idx in dates)
            {
                // Indexes outside the paragraph list are skipped and left in the list.
                if (idx < 0 || idx >= structure.Paragraphs.Count)
                {
                    continue;
                }

                // A date with no non-empty, non-container paragraph after it up to the limit is
                // kept.
                if (!HasNonEmptyParagraphBetween(structure, idx, scanBeforeExclusive))
                {
                    continue;
                }

                // A date followed by body text is kept only if some name index lies up to twelve
                // paragraphs above it. Example: a date at 50 is kept if any SignatureName index
                // falls in 38..50.
                if (HasSignatureUnitNearDate(structure, idx))
                {
                    continue;
                }

                ParagraphAnalysis p = structure.Paragraphs[idx];
                RevokeSignatureDateAssignment(structure, idx, p, "日期后至宣传页前有非空段且无落款单位");
            }
        }

        /// <summary>
        /// Uses BrandPageStartIndex only when it points inside the list; otherwise the scan runs to
        /// the end.
        /// </summary>
        private static int ResolveScanBeforeExclusive(DocumentStructure structure)
        {
            if (structure.BrandPageStartIndex >= 0 && structure.BrandPageStartIndex < structure.Paragraphs.Count)
            {
                return structure.BrandPageStartIndex;
            }

            return structure.Paragraphs.Count;
        }

        /// <summary>
        /// Checks the open interval between the two indexes. With afterExclusive 10 and
        /// beforeExclusive 12, only index 11 is inspected; adjacent bounds return false at once.
        /// </summary>
        private static bool HasNonEmptyParagraphBetween(DocumentStructure structure, int afterExclusive, int beforeExclusive)
        {
            if (structure?.Paragraphs == null || beforeExclusive <= afterExclusive + 1)
            {
                return false;
            }

            for (int i = afterExclusive + 1; i < beforeExclusive; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts a name at the date index itself. This covers the same-line name-and-date case,
        /// where one paragraph is in both lists.
        /// </summary>
        private static bool HasSignatureUnitNearDate(DocumentStructure structure, int dateIdx)
        {
            if (structure.SignatureNameIndexes == null || structure.SignatureNameIndexes.Count == 0)
            {
                return false;
            }

            int lowerBound = dateIdx - 12;
            if (lowerBound < 0)
            {
                lowerBound = 0;
            }

            foreach (int nameIndex in structure.SignatureNameIndexes)
            {
                if (nameIndex >= lowerBound && nameIndex <= dateIdx)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The index is removed from SignatureDateIndexes even when the paragraph's role has
        /// already changed. The role is rolled back only if it is still SignatureDate.
        /// </summary>
        private static void RevokeSignatureDateAssignment(DocumentStructure structure, int listIndex, ParagraphAnalysis p, string reason)
        {
            if (structure.SignatureDateIndexes != null)
            {
                structure.SignatureDateIndexes.Remove(listIndex);
            }

            if (p == null)
            {
                return;
            }

            ParagraphRole prev = p.Role;
            if (p.Role != ParagraphRole.SignatureDate)
            {
                return;
            }

            // A paragraph with a detected numbering pattern and a positive level returns to the
            // heading role TitleDetector maps that level to. Anything else becomes BodyText, not
            // whatever role it had before the date assignment.
            if (!string.IsNullOrEmpty(p.DetectedNumberPattern) && p.DetectedNumberLevel > 0)
            {
                p.Role = TitleDetector.MapLevelToHeadingRole(p.DetectedNumberLevel);
            }
            else
            {
                p.Role = ParagraphRole.BodyText;
            }

            AutoFormatDiagnostics.HeadingDetailVerbose(
                "落款日期撤销 | ListIdx=" + listIndex + " | 原因=" + reason + " | " + prev + "→" + p.Role
                + " | Text=" + AutoFormatDiagnostics.PreviewText(p.Text, 32));
        }

        /// <summary>
        /// 在指定区段内逐段尝试识别落款标签、落款日期与落款单位/姓名。
        /// </summary>
        public static void ApplyInSignatureBlockRange(DocumentStructure structure, int blockStart, int blockEnd)
        {
            if (structure?.Paragraphs == null)
            {
                return;
            }

            if (blockStart < 0 || blockEnd < blockStart)
            {
                return;
            }

            // An end past the list is clamped to the last paragraph. A start past the list leaves
            // the loop empty.
            int n = structure.Paragraphs.Count;
            if (blockEnd >= n)
            {
                blockEnd = n - 1;
            }

            for (int i = blockStart; i <= blockEnd; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                // Same exclusions as IsSignatureCandidateParagraph except preserved outline, which
                // TryAssignSignatureRole checks itself.
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                if (p.Role == ParagraphRole.TableOfContents)
                {
                    continue;
                }

                if (CoverDetector.IsCoverRelatedRole(p.Role))
                {
                    continue;
                }

                ParagraphRole before = p.Role;
                // Logs only when the role actually changed. The SignatureLabel branch adds to
                // neither index list.
                if (TryAssignSignatureRole(structure, i, p) && before != p.Role)
                {
                    AutoFormatDiagnostics.LogSignatureOverride(i, p, before, p.Role, "落款区块强制");
                }
            }
        }

        /// <summary>
        /// Tries roles in a fixed order: label, then date, then name. The multi-party check runs
        /// before the label test, so lines starting with a party or signatory label such as 甲方 or
        /// 法定代表人 return false and keep their role. Labels are assigned before the protection check,
        /// so a label line is relabelled even if it looks like a heading.
        /// </summary>
        private static bool TryAssignSignatureRole(DocumentStructure structure, int listIndex, ParagraphAnalysis p)
        {
            if (p == null)
            {
                return false;
            }

            if (p.PreserveOriginalOutline)
            {
                return false;
            }

            if (ContainsMultiPartySignatureMarker(p.Text))
            {
                return false;
            }

            if (IsSignatureLabelLine(p.Text))
            {
                p.Role = ParagraphRole.SignatureLabel;
                return true;
            }

            if (structure?.Paragraphs != null && ShouldProtectFromSignatureOverride(structure.Paragraphs, listIndex, p))
            {
                return false;
            }

            // Uses the whole-paragraph date test (25-character limit, no numbering), not the
            // end-of-line test of the date-anchored pass.
            if (IsLikelyDate(p))
            {
                p.Role = ParagraphRole.SignatureDate;
                if (!structure.SignatureDateIndexes.Contains(listIndex))
                {
                    structure.SignatureDateIndexes.Add(listIndex);
                }

                return true;
            }

            // Tries the organization test first, capped at 25 characters here. Otherwise it
            // accepts a bare 2–4 character name that is neither a section-style heading nor a
            // document title candidate.
            if (IsLikelyOrganizationOrPersonName(p.Text))
            {
                p.Role = ParagraphRole.SignatureName;
                if (!structure.SignatureNameIndexes.Contains(listIndex))
                {
                    structure.SignatureNameIndexes.Add(listIndex);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the table-of-contents role counts as protected here.
        /// </summary>
        public static bool IsAlreadyClassifiedToProtected(ParagraphRole role)
        {
            return role == ParagraphRole.TableOfContents;
        }

        /// <summary>
        /// Rejects lines over 40 characters and numbered lines, then requires one of the known
        /// labels at the start. "编制单位（公章）：" matches, and so does "申请单位：" followed by a unit name.
        /// </summary>
        public static bool IsSignatureLabelLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string content = text.Trim();
            if (content.Length > 40)
            {
                return false;
            }

            if (NumberingPatternMatcher.Match(content).IsMatch)
            {
                return false;
            }

            return SignatureLabelRegex.IsMatch(content);
        }

        /// <summary>
        /// The paragraph form adds the checks on the paragraph's detected numbering data before the
        /// text test.
        /// </summary>
        public static bool IsLikelyDate(ParagraphAnalysis p)
        {
            if (p == null)
            {
                return false;
            }

            if (HasLeadingNumberingForSignatureInference(p))
            {
                return false;
            }

            return IsLikelyDate(p.Text);
        }

        /// <summary>
        /// Text form: at most 25 trimmed characters, no numbering pattern, and a date anywhere in
        /// the text. Short text around a date, not only a bare date, can therefore pass.
        /// </summary>
        public static bool IsLikelyDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string content = text.Trim();
            if (content.Length > 25)
            {
                return false;
            }

            if (NumberingPatternMatcher.Match(content).IsMatch)
            {
                return false;
            }

            return DateRegex.IsMatch(content);
        }

        /// <summary>
        /// True when the paragraph has a detected number pattern or literal, or when its own text
        /// matches a numbering pattern. It is also true when text built from the list label and the
        /// paragraph text matches.
        /// </summary>
        private static bool HasLeadingNumberingForSignatureInference(ParagraphAnalysis p)
        {
            if (p == null)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(p.DetectedNumberPattern))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(p.DetectedNumberLiteral))
            {
                return true;
            }

            if (NumberingPatternMatcher.Match((p.Text ?? string.Empty).Trim()).IsMatch)
            {
                return true;
            }

            string synth = NumberingPatternMatcher.BuildTextForNumberingMatchFromListLabel(p.DetectedNumberLiteral, p.Text);
            return NumberingPatternMatcher.Match((synth ?? string.Empty).Trim()).IsMatch;
        }

        /// <summary>
        /// 落款扫描窗起始列表下标：短文档整窗；较长文档至少自全文的
        /// <see cref="SignatureScanMinTailRatioPercent"/>% 处起算，
        /// 避免“最后 N 段”把合同正文整段判成落款；两条下限取大。
        /// </summary>
        public static int ResolveSignatureScanStartIndex(int totalParagraphs, int tailScanParagraphs)
        {
            if (totalParagraphs <= 0)
            {
                return 0;
            }

            int window = tailScanParagraphs > 0 ? tailScanParagraphs : 30;
            // Example: 100 paragraphs with window 30 give fromTail 70 and ratioFloor 45, so the
            // scan starts at 70. 40 paragraphs give 10 and 18, so it starts at 18. 20 paragraphs
            // give -10 clamped to 0 and 9, so it starts at 9.
            int fromTail = totalParagraphs - window;
            if (fromTail < 0)
            {
                fromTail = 0;
            }

            // Integer division truncates; 45% of 41 paragraphs is 1845 / 100 = 18.
            int ratioFloor = (totalParagraphs * SignatureScanMinTailRatioPercent) / 100;
            if (ratioFloor < 0)
            {
                ratioFloor = 0;
            }

            return Math.Max(fromTail, ratioFloor);
        }

        /// <summary>
        /// Decides whether a paragraph must keep its current role. Numbered paragraphs are
        /// protected unless they carry an organization word. Dates and organization-worded lines
        /// are never protected. Otherwise it protects numbered body-list items, Title/Subtitle,
        /// document title candidates, lines fitting the unnumbered Heading1 rhythm, and heading
        /// roles with numbering data. A numbered date is therefore caught by the first branch.
        /// </summary>
        private static bool ShouldProtectFromSignatureOverride(List<ParagraphAnalysis> paragraphs, int listIndex, ParagraphAnalysis p)
        {
            if (p == null)
            {
                return false;
            }

            string rawText = p.Text ?? string.Empty;
            string trimmed = rawText.Trim();

            if (HasLeadingNumberingForSignatureInference(p))
            {
                // Tested on the raw text; ContainsOrganizationSuffix trims it itself.
                if (ContainsOrganizationSuffix(rawText))
                {
                    return false;
                }

                return true;
            }

            // 日期段与带单位尾字的段不受保护。
            if (IsLikelyDate(p))
            {
                return false;
            }

            if (ContainsOrganizationSuffix(rawText))
            {
                return false;
            }

            if (p.Role == ParagraphRole.BodyList && !string.IsNullOrEmpty(p.DetectedNumberPattern))
            {
                return true;
            }

            if (p.Role == ParagraphRole.Title || p.Role == ParagraphRole.Subtitle)
            {
                LogSignatureProtect(listIndex, p, "正文标题角色");
                return true;
            }

            if (!string.IsNullOrEmpty(trimmed) && DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(trimmed))
            {
                LogSignatureProtect(listIndex, p, "篇名/标题候选");
                return true;
            }

            if (paragraphs != null && DocumentStructureAnalyzer.MatchesUnnumberedHeading1Rhythm(paragraphs, listIndex))
            {
                LogSignatureProtect(listIndex, p, "无编号章节小节(短+长节律)");
                return true;
            }

            // A heading role without numbering data is not protected, so an unnumbered heading can
            // still become a signature line.
            if (!IsHeadingRole(p.Role))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(p.DetectedNumberPattern))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(p.DetectedNumberLiteral))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes only in detail-verbose mode.
        /// </summary>
        private static void LogSignatureProtect(int listIndex, ParagraphAnalysis p, string reason)
        {
            if (!AutoFormatDiagnostics.IsDetailVerbose || p == null)
            {
                return;
            }

            AutoFormatDiagnostics.HeadingDetail(
                "落款保护 | ListIdx=" + listIndex + " | 保留 " + p.Role
                + " | 原因=" + reason + " | Text=" + AutoFormatDiagnostics.PreviewText(p.Text, 32));
        }

        /// <summary>
        /// Covers heading levels one to four only.
        /// </summary>
        private static bool IsHeadingRole(ParagraphRole role)
        {
            return role == ParagraphRole.Heading1
                   || role == ParagraphRole.Heading2
                   || role == ParagraphRole.Heading3
                   || role == ParagraphRole.Heading4;
        }

        public static bool IsLikelyOrganizationOrPersonName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // A tighter limit than the 60 of IsLikelySignatureOrganization, so an organization
            // line here must fit in 25 characters.
            string content = text.Trim();
            if (content.Length == 0 || content.Length > 25)
            {
                return false;
            }

            if (IsLikelySignatureOrganization(content))
            {
                return true;
            }

            // 姓名判定收紧到「纯 2-4 汉字」，
            // 避免误把紧挨在日期上方的「产品特点」、「客户续费升级指南」这类
            // 章节小标题 / 首部标签 推上落款角色。
            if (!ChineseNameRegex.IsMatch(content))
            {
                return false;
            }

            if (LooksLikeMarketingOrSectionHeading(content))
            {
                return false;
            }

            if (DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(content))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True for a short Latin label or for a Chinese line starting with one of the section
        /// words. Blank text is false.
        /// </summary>
        public static bool LooksLikeMarketingOrSectionHeading(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string content = text.Trim();
            if (LatinShortLabelRegex.IsMatch(content))
            {
                return true;
            }

            if (MarketingSectionHeadingRegex.IsMatch(content))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns every date match in order of appearance, unanchored and without the length or
        /// numbering limits used elsewhere.
        /// </summary>
        public static List<string> ExtractDateLiterals(string text)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return result;
            }

            foreach (Match m in DateRegex.Matches(text))
            {
                if (m.Success)
                {
                    result.Add(m.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// True for an organization word at the end of the trimmed text or an organization keyword
        /// anywhere in it. A line with 公司 in the middle therefore counts too.
        /// </summary>
        public static bool ContainsOrganizationSuffix(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string content = text.Trim();
            return OrganizationSuffixRegex.IsMatch(content) || OrganizationKeywordRegex.IsMatch(content);
        }
    }
}
