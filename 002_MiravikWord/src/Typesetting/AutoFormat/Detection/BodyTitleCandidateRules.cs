/*
 * Decides whether a short, unnumbered line is likely a document title, such as the name of a
 * contract or an agreement. IsLikelyBodyTitleCandidate first runs TryGetHardExcludeReason, an
 * ordered chain of rejections that reports the first rule to fire as a reason code. A line that
 * survives is scored by ComputePositiveScore and accepted at MinPositiveScore or above. The
 * rejection chain relies on DocumentStructureAnalyzer and HeadingTextQualityFilter for numbering,
 * punctuation, field-label, narrative and date checks, and adds its own regexes for signing words,
 * phone numbers, ID numbers and amounts. Separate public helpers recognise nearby contract parts:
 * party field lines, preamble sentences and evaluation-report title lines.
 */
using System.Text.RegularExpressions;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    /// <summary>
    /// 文档篇名易误判场景共用规则：排除强特征→短文本正向强特征得分。
    /// </summary>
    public static class BodyTitleCandidateRules
    {
        /// <summary>正向得分阈值：至少 2 项强特征。</summary>
        public const int MinPositiveScore = 2;

        /// <summary>篇名正文最大长度。</summary>
        public const int MaxTitleCharLength = 40;

        /// <summary>
        /// Matches a line that holds only a party label, with an optional full- or half-width colon
        /// and nothing after it.
        /// </summary>
        private static readonly Regex PartyLabelOnlyRegex = new Regex(
            @"^\s*(甲方|乙方|丙方|丁方|委托方|受托方|发包方|承包方)\s*[：:]?\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches only at the start of the line and needs a colon after the label, so text may
        /// follow, as in "甲方：某单位". It accepts two more labels than PartyLabelOnlyRegex.
        /// </summary>
        private static readonly Regex PartyFieldLeadingRegex = new Regex(
            @"^\s*(甲方|乙方|丙方|丁方|委托方|受托方|发包方|承包方|建设方|监理方)\s*[：:]",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches a line that starts with 经 and has a negotiation or signing word within the next
        /// 0 to 40 characters.
        /// </summary>
        private static readonly Regex ContractPreambleRegex = new Regex(
            @"^经.{0,40}(协商|约定|签订)",
            RegexOptions.Compiled);

        private static readonly Regex SigningKeywordRegex = new Regex(
            @"(公章|（公章）|\(公章\)|法定代表人|委托代理人|经办人|授权代表|签字|签章|用印)",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches an 11-digit number that starts with 1 and then a digit from 3 to 9. The
        /// lookarounds stop a match inside a longer run of digits.
        /// </summary>
        private static readonly Regex MobilePhoneRegex = new Regex(@"(?<!\d)1[3-9]\d{9}(?!\d)", RegexOptions.Compiled);

        /// <summary>
        /// Has no anchors or digit lookarounds, so any run of 15 consecutive digits anywhere in the
        /// line counts as a match.
        /// </summary>
        private static readonly Regex IdCardRegex = new Regex(@"\d{17}[\dXx]|\d{15}", RegexOptions.Compiled);

        /// <summary>
        /// Matches a number, with an optional decimal part, followed by one of three currency
        /// units, for example "3.5 万元".
        /// </summary>
        private static readonly Regex AmountRegex = new Regex(@"\d+(\.\d+)?\s*(元|万元|亿元)", RegexOptions.Compiled);

        private static readonly Regex EvaluationReportTitleKeywordRegex = new Regex(
            @"(训前测评|测评报告|培训班|培训报告|评估报告|测试报告|结业报告)",
            RegexOptions.Compiled);

        /// <summary>
        /// Gives a cheap rejection first, then the score. Diagnostic text is built only when
        /// verbose detail logging is on, so nothing is logged in normal runs.
        /// </summary>
        public static bool IsLikelyBodyTitleCandidate(string text)
        {
            string excludeReason;
            if (TryGetHardExcludeReason(text, out excludeReason))
            {
                if (AutoFormatDiagnostics.IsDetailVerbose)
                {
                    AutoFormatDiagnostics.BodyTitleDetail(
                        "篇名否决 | " + excludeReason + " | Text=" + AutoFormatDiagnostics.PreviewText(text, MaxTitleCharLength));
                }

                return false;
            }

            int score = ComputePositiveScore(text);
            bool pass = score >= MinPositiveScore;
            if (AutoFormatDiagnostics.IsDetailVerbose)
            {
                AutoFormatDiagnostics.BodyTitleDetail(
                    "篇名得分 | Score=" + score + " | Pass=" + pass + " | Text=" + AutoFormatDiagnostics.PreviewText(text, MaxTitleCharLength));
            }

            return pass;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first hit sets reasonCode and returns true.
        /// Reordering the checks changes which code is reported but not the true/false result. Null
        /// or whitespace returns true with "Empty". Every other check uses the trimmed text.
        /// </summary>
        public static bool TryGetHardExcludeReason(string text, out string reasonCode)
        {
            reasonCode = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                reasonCode = "Empty";
                return true;
            }

            string trimmed = text.Trim();
            if (trimmed.Length > MaxTitleCharLength)
            {
                reasonCode = "TooLong";
                return true;
            }

            // Any heading-style numbering rejects the line outright, so a title accepted here has
            // no numbering prefix.
            if (DocumentStructureAnalyzer.StartsWithBodyHeadingNumbering(trimmed))
            {
                reasonCode = "HeadingNumbering";
                return true;
            }

            if (DocumentStructureAnalyzer.StartsWithNonHeadingListPrefix(trimmed))
            {
                reasonCode = "ListPrefix";
                return true;
            }

            if (HeadingTextQualityFilter.ContainsColon(trimmed))
            {
                reasonCode = "ContainsColon";
                return true;
            }

            // An enumeration comma anywhere in the line rejects it, not only at the end as in
            // EndsWithListPunctuation.
            if (trimmed.IndexOf('、') >= 0)
            {
                reasonCode = "Contains顿号";
                return true;
            }

            if (HeadingTextQualityFilter.EndsWithListPunctuation(trimmed))
            {
                reasonCode = "ListPunct";
                return true;
            }

            if (HeadingTextQualityFilter.EndsWithSentenceTerminator(trimmed))
            {
                reasonCode = "SentenceEnd";
                return true;
            }

            if (HeadingTextQualityFilter.EndsWithComma(trimmed))
            {
                reasonCode = "CommaEnd";
                return true;
            }

            if (DocumentStructureAnalyzer.IsFieldLabelLine(trimmed))
            {
                reasonCode = "FieldLabel";
                return true;
            }

            if (PartyLabelOnlyRegex.IsMatch(trimmed))
            {
                reasonCode = "PartyLabelOnly";
                return true;
            }

            if (DocumentStructureAnalyzer.LooksLikeBodyNarrativeSentence(trimmed))
            {
                reasonCode = "Narrative";
                return true;
            }

            if (SigningKeywordRegex.IsMatch(trimmed))
            {
                reasonCode = "Signing";
                return true;
            }

            if (MobilePhoneRegex.IsMatch(trimmed))
            {
                reasonCode = "Phone";
                return true;
            }

            if (IdCardRegex.IsMatch(trimmed))
            {
                reasonCode = "IdCard";
                return true;
            }

            if (AmountRegex.IsMatch(trimmed))
            {
                reasonCode = "Amount";
                return true;
            }

            // The date check in HeadingTextQualityFilter only treats lines of 25 characters or
            // fewer as standalone dates.
            if (HeadingTextQualityFilter.IsLikelyStandaloneDateLine(trimmed))
            {
                reasonCode = "DateLine";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each satisfied feature adds one point, for a maximum of 5. Example: "技术服务合同" (6
        /// characters, not narrative, no terminator) scores 1+1+1+1+1 = 5. A 35-character plain
        /// line without 合同 or 协议 fails the ≤30 check and scores 3.
        /// </summary>
        public static int ComputePositiveScore(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            string trimmed = text.Trim();
            int score = 0;

            if (trimmed.Length <= 30)
            {
                score++;
            }

            if (trimmed.Length <= MaxTitleCharLength)
            {
                score++;
            }

            if (!DocumentStructureAnalyzer.LooksLikeBodyNarrativeSentence(trimmed))
            {
                score++;
            }

            if (!HeadingTextQualityFilter.EndsWithSentenceTerminator(trimmed))
            {
                score++;
            }

            if (LooksLikeContractDocumentTitle(trimmed))
            {
                score++;
            }

            return score;
        }

        /// <summary>
        /// Requires a length of 4 to 40 characters after trimming and an ordinal substring match of
        /// 协议 or 合同. "合同" alone has only 2 characters and returns false.
        /// </summary>
        public static bool LooksLikeContractDocumentTitle(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            if (trimmed.Length < 4 || trimmed.Length > MaxTitleCharLength)
            {
                return false;
            }

            return trimmed.IndexOf("协议", System.StringComparison.Ordinal) >= 0
                || trimmed.IndexOf("合同", System.StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Removes field labels, cover drafting dates, dates and numbered headings before the
        /// keyword test. A numbered line such as "一、培训报告" is therefore false even though it
        /// contains a keyword.
        /// </summary>
        public static bool LooksLikeEvaluationReportTitleLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            if (DocumentStructureAnalyzer.IsFieldLabelLine(trimmed))
            {
                return false;
            }

            if (CoverDetector.LooksLikeCoverDraftingDate(trimmed))
            {
                return false;
            }

            if (SignatureDetector.IsLikelyDate(trimmed))
            {
                return false;
            }

            if (DocumentStructureAnalyzer.StartsWithBodyHeadingNumbering(trimmed))
            {
                return false;
            }

            return EvaluationReportTitleKeywordRegex.IsMatch(trimmed);
        }

        /// <summary>
        /// Returns true in three cases: a bare party label; a leading label followed by a colon; or
        /// a field-label line that starts with one of the first four party labels.
        /// </summary>
        public static bool IsContractPartyFieldLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            if (PartyLabelOnlyRegex.IsMatch(trimmed))
            {
                return true;
            }

            if (PartyFieldLeadingRegex.IsMatch(trimmed))
            {
                return true;
            }

            return DocumentStructureAnalyzer.IsFieldLabelLine(trimmed)
                && (trimmed.StartsWith("甲方", System.StringComparison.Ordinal)
                    || trimmed.StartsWith("乙方", System.StringComparison.Ordinal)
                    || trimmed.StartsWith("丙方", System.StringComparison.Ordinal)
                    || trimmed.StartsWith("丁方", System.StringComparison.Ordinal));
        }

        /// <summary>
        /// Accepts 8 to 120 trimmed characters. The line must either start with 经 and reach a
        /// negotiation word within 40 characters, or start with 鉴于.
        /// </summary>
        public static bool LooksLikeContractPreambleLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            if (trimmed.Length < 8 || trimmed.Length > 120)
            {
                return false;
            }

            if (ContractPreambleRegex.IsMatch(trimmed))
            {
                return true;
            }

            return trimmed.StartsWith("鉴于", System.StringComparison.Ordinal);
        }
    }
}
