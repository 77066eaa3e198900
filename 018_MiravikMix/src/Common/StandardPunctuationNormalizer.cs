/*
 * Builds a plan of one-character punctuation replacements and exponent superscript ranges for a
 * text, without changing the text itself. CreatePlan works on a copy of the characters.
 * MarkParentheses first converts matched parenthesis pairs, then a left-to-right pass converts the
 * other half-width marks according to their neighbours. The differences from the original string
 * become Edits. Superscripts come from a regex run on the original text. The plan and result
 * classes are plain carriers that callers fill and read.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Miravik.Mix.Common
{
    /// <summary>一处文字替换：Start/Length 为原文中从 0 开始的位置。</summary>
    public class StandardTextEdit
    {
        public int Start { get; set; }
        public int Length { get; set; }
        public string Replacement { get; set; }
    }

    /// <summary>一处需设为上标的文字（如 m2 中的 2）。</summary>
    public class StandardSuperscriptRange
    {
        public int Start { get; set; }
        public int Length { get; set; }
    }

    /// <summary>标点规范计划：按顺序应用 Edits，再应用 Superscripts。</summary>
    public class StandardPunctuationPlan
    {
        /// <summary>
        /// Filled in ascending Start order, one entry per changed character.
        /// </summary>
        public List<StandardTextEdit> Edits { get; } = new List<StandardTextEdit>();
        public List<StandardSuperscriptRange> Superscripts { get; } = new List<StandardSuperscriptRange>();
        /// <summary>
        /// True when there is anything to apply; null or empty input gives an empty plan, so this
        /// is false.
        /// </summary>
        public bool HasChanges => Edits.Count > 0 || Superscripts.Count > 0;
    }

    /// <summary>标点规范执行结果计数。</summary>
    public class StandardPunctuationResult
    {
        public int ReplacementCount { get; set; }
        public int SuperscriptCount { get; set; }
        public int SkippedCount { get; set; }
        public int FailedCount { get; set; }

        public string ToSummaryText()
        {
            string text = $"标点规范完成：替换标点 {ReplacementCount} 处，设置上标 {SuperscriptCount} 处，跳过 {SkippedCount} 处";
            // The failure count is appended only when it is non-zero.
            return FailedCount > 0 ? text + $"，失败 {FailedCount} 处。" : text + "。";
        }
    }

    /// <summary>
    /// 标点规范：中文语境中的半角标点 , . ; : ? ! ( ) 改为全角；面积/体积单位 m2、m3 等的指数设为上标。
    /// 每处替换都是一个字符换一个字符，所以各 Edit 与上标的位置在替换后仍然有效。
    /// </summary>
    public static class StandardPunctuationNormalizer
    {
        /// <summary>
        /// Half-width to full-width pairs; the parentheses are listed here but converted only
        /// through MarkParentheses.
        /// </summary>
        private static readonly Dictionary<char, char> FullWidth = new Dictionary<char, char>
        {
            { ',', '，' }, { '.', '。' }, { ';', '；' }, { ':', '：' }, { '?', '？' }, { '!', '！' }, { '(', '（' }, { ')', '）' }
        };

        // 单位 m、mm、cm、dm、km 后紧跟的 2/3，前面不能是字母（避免 item2），后面不能是字母数字（避免 m25）。
        private static readonly Regex UnitExponentRegex = new Regex(@"(?<![A-Za-z])(?:[kcdm]?m)([23])(?![0-9A-Za-z])", RegexOptions.Compiled);

        public static StandardPunctuationPlan CreatePlan(string text)
        {
            var plan = new StandardPunctuationPlan();
            if (string.IsNullOrEmpty(text)) return plan;

            char[] chars = text.ToCharArray();
            // Parentheses go first so that a converted （ or ） already counts as Chinese context
            // for the marks next to it in the main pass.
            MarkParentheses(chars);

            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                // Half-width parentheses still left here were not paired with Chinese and stay
                // unchanged.
                if (c == '(' || c == ')' || !FullWidth.ContainsKey(c)) continue;
                char prev = i > 0 ? chars[i - 1] : '\0';
                char next = i + 1 < chars.Length ? chars[i + 1] : '\0';
                bool convert;
                if (c == '.')
                {
                    // 句号只跟在中文后面才改，保留 3.5、1. 之类的数字写法。
                    convert = IsChineseContext(prev);
                }
                else
                {
                    // The pass writes into chars as it goes, so a converted mark makes the next
                    // one Chinese context as well: in 好,,a both commas convert. A digit before the
                    // mark blocks next-side conversion, so 1,中 keeps its comma while a,中 converts
                    // it.
                    convert = IsChineseContext(prev) || (IsChineseContext(next) && !char.IsDigit(prev));
                }
                if (convert) chars[i] = FullWidth[c];
            }

            // Comparing against the untouched text turns every changed character into a length-1
            // edit at its index.
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] != text[i])
                {
                    plan.Edits.Add(new StandardTextEdit { Start = i, Length = 1, Replacement = chars[i].ToString() });
                }
            }

            // For example, 面积10m2 gives a superscript at the index of the 2, while item2 and m25
            // give none.
            foreach (Match m in UnitExponentRegex.Matches(text))
            {
                Group exponent = m.Groups[1];
                plan.Superscripts.Add(new StandardSuperscriptRange { Start = exponent.Index, Length = exponent.Length });
            }

            return plan;
        }

        /// <summary>成对的半角括号：括号内含中文或紧邻中文时两边一起改为全角。</summary>
        private static void MarkParentheses(char[] chars)
        {
            // Indices of still-open ( characters are kept on a stack, so nested pairs match
            // innermost first. A ) with no open partner, and any ( left on the stack, is ignored.
            var open = new Stack<int>();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] == '(')
                {
                    open.Push(i);
                }
                else if (chars[i] == ')' && open.Count > 0)
                {
                    int start = open.Pop();
                    // A pair counts as Chinese when the character just outside either side is
                    // Chinese context, which includes pairs converted earlier, or when any
                    // character inside is a CJK ideograph. So (x)中 and (中) both convert, while (x)
                    // alone does not.
                    bool chinese = (start > 0 && IsChineseContext(chars[start - 1])) ||
                        (i + 1 < chars.Length && IsChineseContext(chars[i + 1]));
                    for (int k = start + 1; k < i && !chinese; k++)
                    {
                        chinese = IsCjk(chars[k]);
                    }
                    if (chinese)
                    {
                        chars[start] = '（';
                        chars[i] = '）';
                    }
                }
            }
        }

        private static bool IsCjk(char c)
        {
            return (c >= '\u4e00' && c <= '\u9fff') || (c >= '\u3400' && c <= '\u4dbf');
        }

        /// <summary>汉字或全角标点（如已规范的 “）”）都算中文语境。</summary>
        private static bool IsChineseContext(char c)
        {
            // Covers the CJK ideograph blocks, CJK symbols and punctuation from U+3000, and the
            // full-width marks U+FF01–FF0F and U+FF1A–FF1F; the full-width digits in between are
            // excluded.
            return IsCjk(c) || (c >= '\u3000' && c <= '\u303f') || (c >= '\uff01' && c <= '\uff0f') ||
                (c >= '\uff1a' && c <= '\uff1f');
        }
    }
}
