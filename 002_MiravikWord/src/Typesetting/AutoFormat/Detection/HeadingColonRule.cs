/*
 * Decides whether a numbered heading that ends in a colon should still count as a heading line. It
 * does so only when the numbering pattern is one of the strong chapter styles. After the numbering
 * and colon are removed, the remaining title must be 1 to 24 characters long and contain no comma,
 * semicolon, full stop, question mark or exclamation mark. The pattern id and level come from the
 * caller's numbering detection.
 */
using System;
using System.Text.RegularExpressions;

namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    /// <summary>
    /// 数字编号章名末尾「：」保留规则：
    /// 仅当强章节编号（第一章 / 一、 / （一）及阿拉伯嵌套编号）且去掉编号与冒号后无句中/句末标点、≤24 字时为标题行，
    /// 不在尾随「：」处截断。
    /// </summary>
    internal static class HeadingColonRule
    {
        /// <summary>强章节编号下保留「：」时的标题正文最大长度。</summary>
        private const int MaxColonHeadingTextLength = 24;

        /// <summary>
        /// Example: "第一章 总则：" with patternId "chapter_cn" gives "总则" after stripping, which is 2
        /// characters with no punctuation, so the result is true. "1.2 依照本合同，双方约定：" fails on the
        /// comma.
        /// </summary>
        public static bool ShouldKeepColonEndingHeading(
            string effectiveText,
            string patternId,
            int detectedLevel)
        {
            if (string.IsNullOrWhiteSpace(effectiveText))
            {
                return false;
            }

            string trimmed = effectiveText.Trim();
            if (!EndsWithColon(trimmed))
            {
                return false;
            }

            if (!IsStrongHeadingNumberPattern(patternId, detectedLevel))
            {
                return false;
            }

            string title = StripLeadingNumbering(trimmed);
            title = TrimTrailingColon(title).Trim();
            if (string.IsNullOrWhiteSpace(title))
            {
                return false;
            }

            if (title.Length > MaxColonHeadingTextLength)
            {
                return false;
            }

            return !ContainsSentencePunctuation(title);
        }

        /// <summary>
        /// Any "chapter_" prefix and "chinese_ideographic" pass at every level.
        /// "chinese_parenthesized" passes only at levels 1–2, and "arabic_nested_" ids only at
        /// levels 1–4. Ids are compared case-insensitively.
        /// </summary>
        public static bool IsStrongHeadingNumberPattern(string patternId, int detectedLevel)
        {
            if (string.IsNullOrWhiteSpace(patternId))
            {
                return false;
            }

            if (patternId.StartsWith("chapter_", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(patternId, "chinese_ideographic", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(patternId, "chinese_parenthesized", StringComparison.OrdinalIgnoreCase))
            {
                return detectedLevel > 0 && detectedLevel <= 2;
            }

            return patternId.StartsWith("arabic_nested_", StringComparison.OrdinalIgnoreCase)
                && detectedLevel > 0
                && detectedLevel <= 4;
        }

        private static bool EndsWithColon(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.TrimEnd();
            return trimmed.EndsWith("：", StringComparison.Ordinal)
                || trimmed.EndsWith(":", StringComparison.Ordinal);
        }

        private static string TrimTrailingColon(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return Regex.Replace(text.Trim(), @"[:：]\s*$", string.Empty);
        }

        /// <summary>
        /// The four replacements run one after another on the result of the previous one. "第一章 1
        /// 总则" therefore loses both "第一章 " and "1 ", leaving "总则".
        /// </summary>
        private static string StripLeadingNumbering(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            string result = text.Trim();
            result = Regex.Replace(result, @"^第\s*[一二三四五六七八九十百千万零〇\d]+\s*[章节篇部条]\s*[、.．\s]*", string.Empty);
            result = Regex.Replace(result, @"^[一二三四五六七八九十百千万零〇]+\s*[、.．]\s*", string.Empty);
            result = Regex.Replace(result, @"^[（(]\s*[一二三四五六七八九十百千万零〇]+\s*[）)]\s*", string.Empty);
            result = Regex.Replace(result, @"^\d+(?:\.\d+)*\s*[、.．]?\s*", string.Empty);
            return result.Trim();
        }

        /// <summary>
        /// The half-width '.' is included, so a remaining "2.1" in the title counts as punctuation.
        /// </summary>
        private static bool ContainsSentencePunctuation(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return text.IndexOfAny(new[] { '，', ',', '；', ';', '。', '.', '？', '?', '！', '!' }) >= 0;
        }
    }
}
