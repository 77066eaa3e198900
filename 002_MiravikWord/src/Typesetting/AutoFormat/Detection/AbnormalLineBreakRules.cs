/*
 * Pure string rules that decide, for a break between two text lines, whether to merge the lines,
 * turn the break into a paragraph break, or leave it alone. HasLeadingNumberingOrClause,
 * EndsWithSentencePunctuation and IsLikelyTitleOrHeadingLine are the building blocks.
 * LooksLikeOcrMechanicalBreak combines them with length tests to spot breaks that look like
 * fixed-width line wrapping. ShouldMergeText, ShouldConvertToParagraph and IsOcrRunInParagraph
 * then apply the chosen AbnormalLineBreakMode. Callers pass raw segments; the methods trim them
 * and tolerate null.
 */
using System;
using System.Text.RegularExpressions;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    /// <summary>
    /// 异常换行检测与处理规则(纯函数,无 Interop 依赖,可单元测试)。
    /// </summary>
    internal static class AbnormalLineBreakRules
    {
        private const int ShortLineMaxChars = 20;
        private const int OcrLineMinChars = 4;
        private const int OcrLineMaxChars = 48;

        /// <summary>
        /// Matches a leading article/clause/item marker: 第, then Arabic or Chinese numerals, then
        /// 条, 款 or 项, plus any trailing separators. Examples are "第十二条 " and "第3款、".
        /// </summary>
        private static readonly Regex ArticleClauseLeadingRegex = new Regex(
            @"^\s*第[0-9零一二三四五六七八九十百千]+[条款项][、\.。\s]*",
            RegexOptions.Compiled);

        /// <summary>
        /// True when the line ends, ignoring trailing whitespace, in a Chinese full stop,
        /// semicolon, question or exclamation mark, an ellipsis character, or an ASCII period.
        /// </summary>
        private static readonly Regex SentenceEndRegex = new Regex(
            @"[。；？！…\.]\s*$",
            RegexOptions.Compiled);

        public static bool HasLeadingNumberingOrClause(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var trimmed = text.Trim();
            if (ArticleClauseLeadingRegex.IsMatch(trimmed)) return true;
            // Falls back to the shared list-numbering matcher, so both article markers and
            // ordinary list numbering count as leading numbering.
            return NumberingPatternMatcher.Match(trimmed).IsMatch;
        }

        public static bool EndsWithSentencePunctuation(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            return SentenceEndRegex.IsMatch(text.Trim());
        }

        public static bool IsLikelyTitleOrHeadingLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var trimmed = text.Trim();
            // Lines longer than 80 characters are never treated as headings, whatever they start
            // with.
            if (trimmed.Length > 80) return false;
            if (HasLeadingNumberingOrClause(trimmed)) return true;
            if (DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(trimmed)) return true;
            return false;
        }

        /// <summary>连续≥3 行均为短行(&lt;= ShortLineMaxChars,且不以编号/条款开头)。</summary>
        public static bool IsShortLineBlock(string[] segments)
        {
            // The minimum of three counts all segments, blank ones included, so ["a", "", "b"]
            // passes; blank segments are then ignored by the length and numbering tests.
            if (segments == null || segments.Length < 3) return false;
            for (int i = 0; i < segments.Length; i++)
            {
                var s = (segments[i] ?? string.Empty).Trim();
                if (s.Length == 0) continue;
                if (s.Length > ShortLineMaxChars) return false;
                if (HasLeadingNumberingOrClause(s)) return false;
            }
            return true;
        }

        public static bool LooksLikeOcrMechanicalBreak(string lineBefore, string lineAfter)
        {
            var before = (lineBefore ?? string.Empty).Trim();
            var after = (lineAfter ?? string.Empty).Trim();
            if (before.Length == 0 || after.Length == 0) return false;
            // Both trimmed lines must be 4 to 48 characters long.
            if (before.Length < OcrLineMinChars || after.Length < OcrLineMinChars) return false;
            if (before.Length > OcrLineMaxChars || after.Length > OcrLineMaxChars) return false;
            // Any sign of structure means the break carries meaning and is not mechanical. That
            // covers numbering on either line, a sentence end on the first line, a date, or a
            // heading.
            if (HasLeadingNumberingOrClause(after) || HasLeadingNumberingOrClause(before)) return false;
            if (EndsWithSentencePunctuation(before)) return false;
            if (SignatureDetector.IsLikelyDate(after) || SignatureDetector.IsLikelyDate(before)) return false;
            if (IsLikelyTitleOrHeadingLine(after) || IsLikelyTitleOrHeadingLine(before)) return false;

            // Lengths must be similar: the allowed difference is the larger of 8 and half the
            // shorter line. Lines of 30 and 40 chars give a tolerance of 15 and a difference of
            // 10, so true. Lines of 10 and 25 give a tolerance of 8 and a difference of 15, so
            // false.
            int minLen = Math.Min(before.Length, after.Length);
            if (Math.Abs(before.Length - after.Length) <= Math.Max(8, minLen / 2))
                return true;

            return false;
        }

        /// <summary>换行无法合并时,处理为段落分隔。</summary>
        public static bool ShouldConvertToParagraph(
            AbnormalLineBreakMode mode,
            string lineBefore,
            string lineAfter,
            bool inSignatureTailZone)
        {
            var before = (lineBefore ?? string.Empty).Trim();
            var after = (lineAfter ?? string.Empty).Trim();

            // Checks run in priority order, and the mode matters only for the last two; with Off
            // or MergeText only the mode-independent rules can return true.
            if (HasLeadingNumberingOrClause(after)) return true;
            if (IsLikelyTitleOrHeadingLine(after)) return true;
            // Inside the signature tail zone, a date line that follows a short (2–40 chars)
            // non-date line starts its own paragraph.
            if (inSignatureTailZone && SignatureDetector.IsLikelyDate(after) && before.Length >= 2 && before.Length <= 40 && !SignatureDetector.IsLikelyDate(before))
                return true;
            // A numbered or heading line before the break is split from a following line of at
            // least 8 characters.
            if (HasLeadingNumberingOrClause(before) || IsLikelyTitleOrHeadingLine(before))
            {
                if (after.Length >= 8 && !HasLeadingNumberingOrClause(after))
                    return true;
            }
            // ConvertToParagraph splits after a sentence end once the next line has 6+ chars;
            // Smart below is stricter, needing 12+ chars and a next line that is not a heading.
            if (mode == AbnormalLineBreakMode.ConvertToParagraph && EndsWithSentencePunctuation(before)
                && after.Length >= 6 && !HasLeadingNumberingOrClause(after))
                return true;
            if (mode == AbnormalLineBreakMode.Smart && EndsWithSentencePunctuation(before)
                && after.Length >= 12 && !HasLeadingNumberingOrClause(after)
                && !IsLikelyTitleOrHeadingLine(after))
                return true;
            return false;
        }

        public static bool ShouldMergeText(
            AbnormalLineBreakMode mode,
            string lineBefore,
            string lineAfter,
            bool ocrRunContext)
        {
            if (mode == AbnormalLineBreakMode.Off) return false;
            // ocrRunContext lets a pair merge even when it fails the mechanical-break test on its
            // own, for example because the lengths differ too much.
            if (!LooksLikeOcrMechanicalBreak(lineBefore, lineAfter) && !ocrRunContext)
                return false;
            if (mode == AbnormalLineBreakMode.MergeText) return true;
            // ConvertToParagraph never merges; Smart and MergeText merge exactly the same pairs
            // here.
            if (mode == AbnormalLineBreakMode.ConvertToParagraph) return false;
            if (mode == AbnormalLineBreakMode.Smart) return true;
            return false;
        }

        /// <summary>
        /// 是否处于 OCR 连续短行段落中(排除目录行、章节标题块)。
        /// </summary>
        public static bool IsOcrRunInParagraph(string[] segments, int breakIndex)
        {
            if (segments == null || segments.Length < 3 || breakIndex < 1) return false;
            // count starts at 1 for the break at breakIndex, which is not retested. The forward
            // loop checks pairs from (breakIndex, breakIndex+1) on, and the backward loop checks
            // pairs from (breakIndex-2, breakIndex-1) back. Each loop stops at the first
            // non-mechanical pair.
            int count = 1;
            for (int j = breakIndex; j < segments.Length - 1; j++)
            {
                if (!LooksLikeOcrMechanicalBreak(segments[j], segments[j + 1])) break;
                count++;
            }
            for (int j = breakIndex - 1; j >= 1; j--)
            {
                if (!LooksLikeOcrMechanicalBreak(segments[j - 1], segments[j])) break;
                count++;
            }
            // One more mechanical neighbour is enough. With 5 segments and breakIndex 2, if only
            // pair (2,3) passes, count is 2 and the result is true.
            return count >= 2;
        }
    }
}
