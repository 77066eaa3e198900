/*
 * Builds one Regex from the user's options and uses it to count matches, record match locations
 * with surrounding context, or replace text. Each public method returns early when the text, the
 * options or the find text is null or empty: it returns 0, records nothing, or returns the
 * unchanged text. Each one also skips zero-length matches. Literal and wildcard input is escaped
 * so that only the chosen mode's syntax takes effect.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 批量替换的文本匹配：按选项（原样/通配符/正则，区分大小写，整词）计数、列出与替换。
    /// </summary>
    public static class BatchTextReplaceFileService
    {
        /// <summary>每个文档最多列出的匹配位置数。</summary>
        public const int MaxMatchesPerItem = 200;

        /// <summary>
        /// Number of characters kept on each side of a match when its context snippet is built.
        /// </summary>
        private const int ContextLength = 12;
        /// <summary>
        /// Passed to every Regex built here. Matching that runs longer than this throws
        /// RegexMatchTimeoutException to the caller instead of running on.
        /// </summary>
        private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(2);

        public static int CountMatches(string text, BatchTextReplaceOptions options)
        {
            if (string.IsNullOrEmpty(text) || options == null || string.IsNullOrEmpty(options.FindText))
            {
                return 0;
            }
            // 长度为零的匹配（如只有 * 的通配符）不计。
            int count = 0;
            foreach (Match match in CreateRegex(options).Matches(text))
            {
                if (match.Length > 0) count++;
            }
            return count;
        }

        /// <summary>把 text 中的匹配记到 item.Matches（location 为所在位置，如 "Sheet1!B3"）。</summary>
        public static void PopulateMatches(BatchTextReplaceItem item, string text, BatchTextReplaceOptions options, string location)
        {
            if (item == null || string.IsNullOrEmpty(text) || options == null || string.IsNullOrEmpty(options.FindText))
            {
                return;
            }
            foreach (Match match in CreateRegex(options).Matches(text))
            {
                // The cap counts entries already in item.Matches, so repeated calls for one
                // document (for example, one per cell) share a single limit of MaxMatchesPerItem.
                if (item.Matches.Count >= MaxMatchesPerItem)
                {
                    return;
                }
                if (match.Length == 0)
                {
                    continue;
                }
                // Example: a 5-character match at index 20 in a 100-character text takes the slice
                // from 8 to 37. An ellipsis is added at the front because 8 > 0 and at the end
                // because 37 < 100.
                int start = Math.Max(0, match.Index - ContextLength);
                int end = Math.Min(text.Length, match.Index + match.Length + ContextLength);
                item.Matches.Add(new BatchTextReplaceMatch
                {
                    Location = location,
                    Text = match.Value,
                    Context = (start > 0 ? "…" : "") + text.Substring(start, end - start) + (end < text.Length ? "…" : "")
                });
            }
        }

        public static string Replace(string text, BatchTextReplaceOptions options)
        {
            if (string.IsNullOrEmpty(text) || options == null || string.IsNullOrEmpty(options.FindText))
            {
                return text;
            }
            // A null ReplaceText is treated as empty, so the matched text is deleted.
            string replacement = options.ReplaceText ?? string.Empty;
            bool regex = IsMode(options, "regex");
            // 正则模式下可用 $1 等引用分组；其它模式替换文字原样写入。长度为零的匹配不替换。
            return CreateRegex(options).Replace(text, match => match.Length == 0 ? match.Value
                : regex ? match.Result(replacement) : replacement);
        }

        /// <summary>按选项生成匹配用的正则；正则无效时抛出 ArgumentException。</summary>
        internal static Regex CreateRegex(BatchTextReplaceOptions options)
        {
            string pattern;
            // Mode names are compared case-insensitively. Any other value, including null, falls
            // through to literal escaping.
            if (IsMode(options, "regex"))
            {
                pattern = options.FindText;
            }
            else if (IsMode(options, "wildcard"))
            {
                pattern = WildcardToPattern(options.FindText);
            }
            else
            {
                pattern = Regex.Escape(options.FindText);
            }
            if (options.MatchWholeWord)
            {
                // The non-capturing group keeps alternations such as a|b inside the boundary test.
                // The lookarounds reject a letter, digit or underscore of any script on either
                // side, so "cat" matches neither inside "cats" nor inside "猫cat".
                pattern = @"(?<![\p{L}\p{N}_])(?:" + pattern + @")(?![\p{L}\p{N}_])";
            }
            RegexOptions regexOptions = RegexOptions.CultureInvariant;
            if (!options.MatchCase)
            {
                regexOptions |= RegexOptions.IgnoreCase;
            }
            try
            {
                return new Regex(pattern, regexOptions, MatchTimeout);
            }
            catch (ArgumentException ex)
            {
                // The task-pane Run calls this before touching any document and relies on this
                // exception to reject the find text.
                throw new ArgumentException("查找内容不是有效的正则表达式：" + ex.Message, ex);
            }
        }

        private static bool IsMode(BatchTextReplaceOptions options, string mode)
        {
            return string.Equals(options.MatchMode, mode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>* 任意个字符（尽量少），? 一个字符，~* ~? ~~ 为字面字符。</summary>
        private static string WildcardToPattern(string text)
        {
            var builder = new StringBuilder();
            for (int index = 0; index < text.Length; index++)
            {
                char character = text[index];
                // A tilde escapes only *, ? or another tilde; any other tilde is literal. For
                // example, "a~*b*" becomes a\*b.*?.
                if (character == '~' && index + 1 < text.Length && "*?~".IndexOf(text[index + 1]) >= 0)
                {
                    builder.Append(Regex.Escape(text[++index].ToString()));
                }
                else if (character == '*')
                {
                    // The lazy form makes "a*b" stop at the first b after the a. Because no
                    // Singleline option is set, a wildcard never spans a line break.
                    builder.Append(".*?");
                }
                else if (character == '?')
                {
                    builder.Append('.');
                }
                else
                {
                    builder.Append(Regex.Escape(character.ToString()));
                }
            }
            return builder.ToString();
        }
    }
}
