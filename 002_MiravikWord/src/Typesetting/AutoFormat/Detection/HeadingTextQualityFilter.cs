/*
 * Holds the shared text-quality rules that stop body sentences, list items, contact details and
 * signature lines from being taken as numbered headings. TryGetNonTitleTextReason applies the
 * rules in a fixed order and names the first one that fires. A short numbered clause that ends in
 * a full stop is exempt through IsShortNumberedHeadingWithSentenceTerminator.
 * LastQualityDemotionContext records the role, pattern id and number parts of a paragraph.
 * IsNextInSameLevelSequence compares such a record with the next paragraph to tell whether the two
 * form a consecutive same-level run, such as 1. → 2. → 3. The small ending and colon predicates
 * are public and are reused by other detection rules.
 */
using System;
using System.Text.RegularExpressions;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    /// <summary>
    /// Snapshot of one paragraph used for sequence checks. BuildDemotionContext fills it, and
    /// IsNextInSameLevelSequence reads it.
    /// </summary>
    public sealed class LastQualityDemotionContext
    {
        public ParagraphRole Role { get; set; }

        public string Text { get; set; }

        public string PatternId { get; set; }

        /// <summary>
        /// Parsed numbering digits, for example {2, 3} for "2.3". A null or empty array makes every
        /// sequence check with this context return false.
        /// </summary>
        public int[] NumberParts { get; set; }
    }

    /// <summary>
    /// 编号标题文本质量过滤（公共模块）。
    /// 标题不应以句号等句子结束符收尾，避免把正文句首编号（如「1.实行…」）识别为章节标题。
    /// </summary>
    public static class HeadingTextQualityFilter
    {
        public const int DefaultMaxTitleCharLength = 35;

        /// <summary>
        /// 编号起始、且后文中仅含少量中文字符（≤18）时，允许使用句号/句点收尾——
        /// 通常为 "1.术语定义。" 这种条款式小标题，而非正文句首。
        /// </summary>
        public const int ShortNumberedHeadingSentenceChineseCharLimit = 18;

        /// <summary>
        /// Keywords for obligation or duty wording. They only take effect in
        /// IsObligationStatementText, which also needs a length above 20 characters.
        /// </summary>
        private static readonly Regex ObligationKeywordRegex = new Regex(
            @"(承诺|应当|不得|必须|按照本协议|根据本协议|双方|甲方应|乙方应|违约责任|权利义务)",
            RegexOptions.Compiled);

        private static readonly Regex SigningHeadingRegex = new Regex(
            @"(公章|（公章）|\(公章\)|法定代表人|委托代理人|经办人|授权代表|签字|签章)",
            RegexOptions.Compiled);

        /// <summary>
        /// 11-digit mobile number, not part of a longer digit run.
        /// </summary>
        private static readonly Regex MobilePhoneRegex = new Regex(@"(?<!\d)1[3-9]\d{9}(?!\d)", RegexOptions.Compiled);

        /// <summary>
        /// Unanchored, so any 15 consecutive digits match.
        /// </summary>
        private static readonly Regex IdCardRegex = new Regex(@"\d{17}[\dXx]|\d{15}", RegexOptions.Compiled);

        public static bool IsLikelyNonTitleText(
            string text,
            string patternId,
            int maxTitleCharLength = DefaultMaxTitleCharLength)
        {
            string reason;
            return TryGetNonTitleTextReason(text, patternId, maxTitleCharLength, out reason);
        }

        /// <summary>
        /// Null or whitespace returns false with a null reason, so empty text is not reported as
        /// non-title here. Checks run in order on the trimmed text, and the first hit wins. The
        /// "TooLong" reason carries both numbers, for example "TooLong(40&gt;35)".
        /// </summary>
        public static bool TryGetNonTitleTextReason(
            string text,
            string patternId,
            int maxTitleCharLength,
            out string reasonCode)
        {
            reasonCode = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();

            if (EndsWithListPunctuation(trimmed))
            {
                reasonCode = "EndsWithListPunctuation";
                return true;
            }

            // "1.术语定义。" ends in a full stop but is exempt. "1.实行本办法的单位应当遵守以下规定。" has more than 18
            // CJK characters after the numbering, so it is rejected.
            if (EndsWithSentenceTerminator(trimmed) && !IsShortNumberedHeadingWithSentenceTerminator(trimmed))
            {
                reasonCode = "EndsWithSentenceTerminator";
                return true;
            }

            if (EndsWithComma(trimmed))
            {
                reasonCode = "EndsWithComma";
                return true;
            }

            // Any trailing colon rejects the text here, even with strong numbering. The length
            // check only runs when no ending-punctuation rule has fired.
            if (EndsWithColon(trimmed))
            {
                reasonCode = "EndsWithColon";
                return true;
            }

            if (trimmed.Length > maxTitleCharLength)
            {
                reasonCode = "TooLong(" + trimmed.Length + ">" + maxTitleCharLength + ")";
                return true;
            }

            if (IsNonTitleDueToColonWithoutLeadingNumbering(trimmed))
            {
                reasonCode = "ColonWithoutLeadingNumbering";
                return true;
            }

            if (IsObligationStatementText(trimmed))
            {
                reasonCode = "ObligationStatement";
                return true;
            }

            if (IsSensitiveInfoLine(trimmed))
            {
                reasonCode = "SensitiveInfo";
                return true;
            }

            if (IsSignatureRelatedHeadingText(trimmed))
            {
                reasonCode = "SignatureLine";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Needs more than 20 characters and an obligation keyword. The text must then either end
        /// in a terminator or colon, or exceed 28 characters. Example: a 25-character clause
        /// containing 双方 with no ending punctuation returns false, but at 29 characters it returns
        /// true.
        /// </summary>
        public static bool IsObligationStatementText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            if (trimmed.Length <= 20)
            {
                return false;
            }

            if (!ObligationKeywordRegex.IsMatch(trimmed))
            {
                return false;
            }

            return EndsWithSentenceTerminator(trimmed)
                || EndsWithColon(trimmed)
                || trimmed.Length > 28;
        }

        /// <summary>
        /// Flags a mobile number, a 15- or 18-digit ID-like run, the phrase 联系电话, or an amount
        /// followed by a currency unit. The first matching check returns true.
        /// </summary>
        public static bool IsSensitiveInfoLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            if (MobilePhoneRegex.IsMatch(trimmed))
            {
                return true;
            }

            if (IdCardRegex.IsMatch(trimmed))
            {
                return true;
            }

            if (trimmed.IndexOf("联系电话", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            if (trimmed.IndexOf("联系人", StringComparison.Ordinal) >= 0 && MobilePhoneRegex.IsMatch(trimmed))
            {
                return true;
            }

            if (Regex.IsMatch(trimmed, @"\d+(\.\d+)?\s*(元|万元|亿元)"))
            {
                return true;
            }

            return false;
        }

        public static bool IsSignatureRelatedHeadingText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            return SigningHeadingRegex.IsMatch(trimmed);
        }

        /// <summary>
        /// Only considers text of 25 characters or fewer. It accepts a date recognised by
        /// SignatureDetector, or a blank date template made of the three date characters with
        /// optional spaces.
        /// </summary>
        public static bool IsLikelyStandaloneDateLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            if (trimmed.Length > 25)
            {
                return false;
            }

            if (SignatureDetector.IsLikelyDate(trimmed))
            {
                return true;
            }

            return Regex.IsMatch(trimmed, @"^年\s*月\s*日\s*$");
        }

        /// <summary>
        /// 当前段落是否紧接在「上一段落」之后的同级连续编号（例如 1.实行 → 2.实行 → 3.实行）。
        /// 需要角色相同、patternId 相同、编号层级数相同、且只有末段数字 +1。
        /// </summary>
        public static bool IsNextInSameLevelSequence(
            LastQualityDemotionContext previous,
            ParagraphRole currentRole,
            string currentText,
            string currentPatternId)
        {
            // Sequence rules: the roles must be equal, the pattern ids equal ignoring case, and
            // the number part counts equal. Every part except the last must match, and the last
            // must be exactly the previous last plus 1.
            if (previous == null)
            {
                return false;
            }

            if (previous.NumberParts == null || previous.NumberParts.Length == 0)
            {
                return false;
            }

            if (previous.Role != currentRole)
            {
                return false;
            }

            if (!string.Equals(previous.PatternId, currentPatternId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            int[] currentParts;
            if (!NumberingPatternMatcher.TryExtractNumberParts(currentText, out currentParts) || currentParts == null)
            {
                return false;
            }

            if (currentParts.Length != previous.NumberParts.Length)
            {
                return false;
            }

            // Example: previous {2, 3} and current {2, 4} returns true. {2, 5} fails the +1 test,
            // and {3, 1} fails here on the first part.
            for (int index = 0; index < previous.NumberParts.Length - 1; index++)
            {
                if (currentParts[index] != previous.NumberParts[index])
                {
                    return false;
                }
            }

            int previousLast = previous.NumberParts[previous.NumberParts.Length - 1];
            return currentParts[currentParts.Length - 1] == previousLast + 1;
        }

        /// <summary>
        /// 锚点段落是否为其前一段落之后的同级连续编号，例如：
        ///   前一段落 "2.省执行"
        ///   锚点段落 "3.事业"             ← 编号 +1，为同级标题
        /// 以前一段落构造上下文后交由 <see cref="IsNextInSameLevelSequence"/> 判断。
        /// </summary>
        public static bool IsImmediatelyBeforeInSameLevelSequence(
            ParagraphRole anchorRole,
            string anchorText,
            string anchorPatternId,
            ParagraphRole previousRole,
            string previousText,
            string previousPatternId)
        {
            // The previous paragraph becomes the context and the anchor plays the "current" role.
            // The question is therefore whether the anchor continues the previous paragraph's
            // numbering.
            LastQualityDemotionContext anchorContext = BuildDemotionContext(
                previousRole,
                previousText,
                previousPatternId);
            return IsNextInSameLevelSequence(anchorContext, anchorRole, anchorText, anchorPatternId);
        }

        public static LastQualityDemotionContext BuildDemotionContext(
            ParagraphRole roleBeforeDemotion,
            string text,
            string patternId)
        {
            int[] numberParts;
            // The return value of the extraction is ignored. Whatever the out parameter holds is
            // stored, and IsNextInSameLevelSequence later rejects a null or empty array.
            NumberingPatternMatcher.TryExtractNumberParts(text, out numberParts);
            return new LastQualityDemotionContext
            {
                Role = roleBeforeDemotion,
                Text = text,
                PatternId = patternId,
                NumberParts = numberParts
            };
        }

        /// <summary>
        /// 标题禁止以「；」「;」「、」收尾。
        /// </summary>
        public static bool EndsWithListPunctuation(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            char last = text[text.Length - 1];
            return last == ';' || last == '；' || last == '、';
        }

        /// <summary>
        /// 以中文句号「。」或「.」收尾（前一字符为数字时不算）。
        /// </summary>
        public static bool EndsWithSentenceTerminator(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            char last = text[text.Length - 1];
            if (last != '。' && last != '.')
            {
                return false;
            }

            // A lone "。" or "." is not counted as a sentence ending.
            if (text.Length < 2)
            {
                return false;
            }

            char before = text[text.Length - 2];
            // A digit before the final dot means a number such as "2.0." or "3." and not a
            // sentence end. Example: "版本2.0." returns false.
            if (before >= '0' && before <= '9')
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 编号起始的「小标题式」句末收尾：
        ///   - 带编号（1.xxx、一、xxx、1. xxx 等）
        ///   - 以句号或 . 收尾
        ///   - 后文（去编号、去句号）中 CJK 字符数 ≤ ShortNumberedHeadingSentenceChineseCharLimit
        /// 命中时不应被「句末标点」拒识。这种写法常见于条款列表的小标题
        /// （如「1.术语定义。」「2.权利义务。」），与正文句首不同。
        /// </summary>
        public static bool IsShortNumberedHeadingWithSentenceTerminator(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            if (!EndsWithSentenceTerminator(trimmed))
            {
                return false;
            }

            // The numbering must be recognised by NumberingPatternMatcher, and RestText is then
            // the part after the numbering.
            NumberingMatch nm = NumberingPatternMatcher.Match(trimmed);
            if (nm == null || !nm.IsMatch)
            {
                return false;
            }

            string rest = (nm.RestText ?? string.Empty).Trim();
            rest = TrimSentenceTerminator(rest);
            if (rest.Length == 0)
            {
                return false;
            }

            // Only characters in U+4E00–U+9FFF are counted. "1.ABC。" therefore has 0 CJK
            // characters and returns false, while "1.术语定义。" counts 4 and returns true.
            int chineseCount = CountChineseCharacters(rest);
            return chineseCount > 0 && chineseCount <= ShortNumberedHeadingSentenceChineseCharLimit;
        }

        /// <summary>
        /// Loops so that repeated endings such as "定义。。" or "定义. 。" are all removed, leaving "定义".
        /// </summary>
        private static string TrimSentenceTerminator(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            string result = text.Trim();
            while (result.Length > 0)
            {
                char last = result[result.Length - 1];
                if (last != '。' && last != '.')
                {
                    break;
                }

                result = result.Substring(0, result.Length - 1).TrimEnd();
            }

            return result;
        }

        private static int CountChineseCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            int count = 0;
            foreach (char c in text)
            {
                if (c >= 0x4E00 && c <= 0x9FFF)
                {
                    count++;
                }
            }

            return count;
        }

        public static bool EndsWithComma(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            char last = text[text.Length - 1];
            return last == ',' || last == '，';
        }

        /// <summary>
        /// 无起始编号但含冒号（全角或半角）的文本视为「非规范标题」。
        /// </summary>
        public static bool IsNonTitleDueToColonWithoutLeadingNumbering(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Text with recognised numbering is never rejected by this rule, even if it contains a
            // colon.
            if (StartsWithTitleNumbering(text))
            {
                return false;
            }

            return ContainsColon(text);
        }

        public static bool StartsWithTitleNumbering(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return NumberingPatternMatcher.Match(text.Trim()).IsMatch;
        }

        public static bool ContainsColon(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            return text.IndexOf('：') >= 0 || text.IndexOf(':') >= 0;
        }

        /// <summary>
        /// 文本末尾是否以中文全角冒号「：」（或英文「:」）结尾。
        /// 用于压制「4.确定评估目的：」这类带编号的小标题提示栏。
        /// </summary>
        public static bool EndsWithColon(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Trims only the end, so leading whitespace does not affect the result.
            string trimmed = text.TrimEnd();
            if (trimmed.Length == 0)
            {
                return false;
            }

            char last = trimmed[trimmed.Length - 1];
            return last == '：' || last == ':';
        }
    }
}
