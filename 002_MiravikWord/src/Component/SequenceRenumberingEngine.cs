/*
 * Rewrites numbering prefixes at the start of text lines, such as chapter and section headings,
 * bracketed, circled, Roman, Chinese, Arabic and letter markers, so each kind counts up from its
 * start value. Each caller passes the set of enabled rule keys, BuildRules filters the static rule
 * table in its declared order, and FindRule uses the first rule whose regex matches the line. A
 * SequenceRenumberingCounter hands out the next number per rule group, so rules sharing a group
 * continue one sequence. The matched prefix is replaced by the rule's formatter output while
 * leading whitespace and the rest of the line are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Miravik.Word.Component
{
    /// <summary>
    /// Settings read by RenumberLines and the counter-based TryRenumberPrefix. With no enabled
    /// formats, no line is changed.
    /// </summary>
    public sealed class SequenceRenumberingOptions
    {
        public SequenceRenumberingOptions()
        {
            // StartNumber is used only by the "arabic_plain" group, and values below 1 are raised
            // to 1 by callers.
            StartNumber = 1;
            EnabledFormats = new List<string>();
            CustomPrefix = string.Empty;
            CustomSuffix = string.Empty;
        }

        public int StartNumber { get; set; }

        /// <summary>
        /// Rule keys matched case-insensitively against the table, plus "custom_number" to enable
        /// the prefix/suffix rule.
        /// </summary>
        public List<string> EnabledFormats { get; set; }

        /// <summary>
        /// Literal text placed before the number in the custom rule, escaped before it goes into
        /// the regex; the rule is built only if prefix or suffix is non-empty.
        /// </summary>
        public string CustomPrefix { get; set; }

        public string CustomSuffix { get; set; }
    }

    public sealed class SequenceRenumberingResult
    {
        public SequenceRenumberingResult()
        {
            Lines = new List<string>();
        }

        public List<string> Lines { get; set; }

        /// <summary>
        /// Counts lines where a rule matched and was rewritten, even if the new text equals the
        /// old.
        /// </summary>
        public int ChangedCount { get; set; }
    }

    /// <summary>
    /// Keeps a separate running number per group key, compared case-insensitively. Reusing one
    /// instance across calls continues sequences; a fresh instance restarts them all.
    /// </summary>
    public sealed class SequenceRenumberingCounter
    {
        private readonly Dictionary<string, int> _nextNumbers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the current number for the group and stores the next one. A null or empty key
        /// shares the "default" sequence. Example with startNumber 5: first "arabic_plain" call
        /// gives 5, the next gives 6, while a first "chapter" call gives 1.
        /// </summary>
        public int GetNext(string groupKey, int startNumber)
        {
            string key = string.IsNullOrEmpty(groupKey) ? "default" : groupKey;
            int next;
            if (!_nextNumbers.TryGetValue(key, out next))
            {
                // Only the plain Arabic group honours the start number; every other group begins
                // at 1.
                next = string.Equals(key, "arabic_plain", StringComparison.OrdinalIgnoreCase) ? Math.Max(1, startNumber) : 1;
            }

            _nextNumbers[key] = next + 1;
            return next;
        }
    }

    public static class SequenceRenumberingEngine
    {
        /// <summary>
        /// One numbering style: Key is what callers enable, GroupKey selects the shared counter,
        /// and Format builds the new prefix from the number and the original match.
        /// </summary>
        private sealed class NumberFormatRule
        {
            public string Key { get; set; }
            public string GroupKey { get; set; }
            public Regex Regex { get; set; }
            /// <summary>
            /// The formatter gets the match so a rule can copy details from the old prefix, such as
            /// bracket style or digit style.
            /// </summary>
            public Func<int, Match, string> Format { get; set; }
        }

        /// <summary>
        /// Order matters: FindRule takes the first matching enabled rule, so earlier entries win
        /// when patterns overlap. Group 1 of every pattern captures leading whitespace so it can be
        /// preserved.
        /// </summary>
        private static readonly List<NumberFormatRule> Rules = new List<NumberFormatRule>
        {
            Rule("chapter_chinese", "chapter", @"^(\s*)第[一二三四五六七八九十百千万零〇]+章(?=\s|$)", n => "第" + ToChineseNumber(n) + "章"),
            Rule("chapter_arabic", "chapter", @"^(\s*)第\d+章(?=\s|$)", n => "第" + n + "章"),
            Rule("section_chinese", "section", @"^(\s*)第[一二三四五六七八九十百千万零〇]+节(?=\s|$)", n => "第" + ToChineseNumber(n) + "节"),
            Rule("section_arabic", "section", @"^(\s*)第\d+节(?=\s|$)", n => "第" + n + "节"),
            Rule("chinese_bracket", "chinese_bracket", @"^(\s*)（[一二三四五六七八九十百千万零〇]+）", n => "（" + ToChineseNumber(n) + "）"),
            Rule("chinese_square", "chinese_square", @"^(\s*)【[一二三四五六七八九十百千万零〇]+】", n => "【" + ToChineseNumber(n) + "】"),
            Rule("arabic_square", "arabic_square", @"^(\s*)【\d+】", n => "【" + n + "】"),
            RuleWithMatch("arabic_bracket", "arabic_bracket", @"^(\s*)(?<open>\(|（)\d+(?<close>\)|）)", (n, match) =>
            {
                // The close bracket follows the open one, so a mixed "(3）" becomes "(1)" and "（3)"
                // becomes "（1）".
                string open = match != null && match.Groups["open"].Success ? match.Groups["open"].Value : "(";
                string close = open == "（" ? "）" : ")";
                return open + n + close;
            }),
            Rule("parenthesis_numbers", "parenthesis", @"^(\s*)[⑴⑵⑶⑷⑸⑹⑺⑻⑼⑽⑾⑿⒀⒁⒂⒃⒄⒅⒆⒇]", ToParenthesizedNumber),
            Rule("circle_numbers", "circle", @"^(\s*)[①②③④⑤⑥⑦⑧⑨⑩⑪⑫⑬⑭⑮⑯⑰⑱⑲⑳]", ToCircleNumber),
            Rule("roman_dot", "roman", @"^(\s*)[ⅠⅡⅢⅣⅤⅥⅦⅧⅨⅩⅪⅫⅬⅭⅮⅯ]+\.", n => ToRomanNumber(n) + "."),
            Rule("chinese_comma", "chinese_plain", @"^(\s*)[一二三四五六七八九十百千万零〇]+、", n => ToChineseNumber(n) + "、"),
            Rule("chinese_dot", "chinese_plain", @"^(\s*)[一二三四五六七八九十百千万零〇]+\.", n => ToChineseNumber(n) + "."),
            Rule("arabic_comma", "arabic_plain", @"^(\s*)\d+、", n => n + "、"),
            Rule("arabic_dot", "arabic_plain", @"^(\s*)\d+\.?(?=\s|$)", n => n + "."),
            Rule("arabic_dash", "arabic_plain", @"^(\s*)\d+-", n => n + "-"),
            Rule("alpha_bracket", "alpha", @"^(\s*)[A-Za-z]\)", ToAlphaBracket),
            Rule("alpha_dot", "alpha", @"^(\s*)[A-Za-z]\.?(?=\s|$)", ToAlphaDot)
        };

        /// <summary>
        /// Renumbers a whole list in order with one counter, so each group continues across the
        /// lines. A null list yields an empty result, and null entries are output as empty strings.
        /// </summary>
        public static SequenceRenumberingResult RenumberLines(IEnumerable<string> lines, SequenceRenumberingOptions options)
        {
            SequenceRenumberingResult result = new SequenceRenumberingResult();
            // A null options object or a start below 1 gives a start of 1.
            int start = Math.Max(1, options == null ? 1 : options.StartNumber);
            var counter = new SequenceRenumberingCounter();
            var enabled = new HashSet<string>(options == null || options.EnabledFormats == null ? new List<string>() : options.EnabledFormats,
                StringComparer.OrdinalIgnoreCase);
            var activeRules = BuildRules(enabled, options);

            foreach (string original in lines ?? Enumerable.Empty<string>())
            {
                string current = original ?? string.Empty;
                Match match;
                var rule = FindRule(current, activeRules, out match);
                if (rule != null && match != null)
                {
                    int number = counter.GetNext(rule.GroupKey, start);
                    // Rebuilds the line as indent, new prefix, then the text after the match. With
                    // arabic_dot enabled, "  7 Item" becomes "  1. Item" because the dot is
                    // optional in the pattern but always written.
                    current = (match.Groups[1].Success ? match.Groups[1].Value : string.Empty) + rule.Format(number, match) + current.Substring(match.Length);
                    result.ChangedCount++;
                }

                result.Lines.Add(current);
            }

            return result;
        }

        /// <summary>
        /// Renumbers a single line with a number chosen by the caller instead of a counter. Numbers
        /// below 1 become 1, and the custom rule is never available because no options are passed.
        /// </summary>
        public static bool TryRenumberLine(string line, int number, IEnumerable<string> enabledFormats, out string newLine)
        {
            // On no match the line is returned unchanged, except that null becomes an empty
            // string.
            newLine = line ?? string.Empty;
            var activeRules = BuildRules(new HashSet<string>(enabledFormats ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase), null);
            Match match;
            var rule = FindRule(newLine, activeRules, out match);
            if (rule == null || match == null)
            {
                return false;
            }

            string indent = match.Groups[1].Success ? match.Groups[1].Value : string.Empty;
            newLine = indent + rule.Format(Math.Max(1, number), match) + newLine.Substring(match.Length);
            return true;
        }

        /// <summary>
        /// Like TryRenumberLine but returns only the replacement prefix and the length of the old
        /// one, so the caller can splice it into its own text. Both outputs are 0 and empty when no
        /// rule matches.
        /// </summary>
        public static bool TryRenumberPrefix(string line, int number, IEnumerable<string> enabledFormats, out int oldPrefixLength, out string newPrefix)
        {
            oldPrefixLength = 0;
            newPrefix = string.Empty;
            string source = line ?? string.Empty;
            var activeRules = BuildRules(new HashSet<string>(enabledFormats ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase), null);
            Match match;
            var rule = FindRule(source, activeRules, out match);
            if (rule == null || match == null)
            {
                return false;
            }

            string indent = match.Groups[1].Success ? match.Groups[1].Value : string.Empty;
            // The old length covers the indent too, and the new prefix includes it again, so
            // replacing exactly that many characters keeps the indentation.
            oldPrefixLength = match.Length;
            newPrefix = indent + rule.Format(Math.Max(1, number), match);
            return true;
        }

        /// <summary>
        /// Counter-driven variant: the number comes from the shared counter and options, so
        /// repeated calls with the same counter continue each group's sequence.
        /// </summary>
        public static bool TryRenumberPrefix(string line, SequenceRenumberingOptions options, SequenceRenumberingCounter counter, out int oldPrefixLength, out string newPrefix)
        {
            oldPrefixLength = 0;
            newPrefix = string.Empty;
            string source = line ?? string.Empty;
            int start = Math.Max(1, options == null ? 1 : options.StartNumber);
            var activeRules = BuildRules(new HashSet<string>(options != null && options.EnabledFormats != null ? options.EnabledFormats : Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase), options);
            Match match;
            var rule = FindRule(source, activeRules, out match);
            if (rule == null || match == null)
            {
                return false;
            }

            string indent = match.Groups[1].Success ? match.Groups[1].Value : string.Empty;
            // Without a counter, a throwaway one is used, so every call gets the group's first
            // number.
            int number = (counter ?? new SequenceRenumberingCounter()).GetNext(rule.GroupKey, start);
            oldPrefixLength = match.Length;
            newPrefix = indent + rule.Format(number, match);
            return true;
        }

        /// <summary>
        /// Returns the first rule whose regex matches the line, with its match; an empty line or
        /// empty rule list gives null.
        /// </summary>
        private static NumberFormatRule FindRule(string line, List<NumberFormatRule> rules, out Match match)
        {
            match = null;
            if (string.IsNullOrEmpty(line) || rules == null || rules.Count == 0)
            {
                return null;
            }

            foreach (var rule in rules)
            {
                Match candidate = rule.Regex.Match(line);
                if (candidate.Success)
                {
                    match = candidate;
                    return rule;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the active rules for one call by keeping table order and filtering by enabled
        /// keys. An empty or null set yields no rules, which makes every renumbering call a no-op.
        /// </summary>
        private static List<NumberFormatRule> BuildRules(HashSet<string> enabled, SequenceRenumberingOptions options)
        {
            var activeRules = new List<NumberFormatRule>();
            if (enabled == null || enabled.Count == 0)
            {
                return activeRules;
            }

            foreach (var r in Rules)
            {
                if (enabled.Contains(r.Key))
                {
                    activeRules.Add(r);
                }
            }

            // The custom rule is appended after all built-in rules, so a built-in pattern that
            // also matches the line takes precedence.
            if (enabled.Contains("custom_number"))
            {
                string customPrefix = options == null ? string.Empty : (options.CustomPrefix ?? string.Empty);
                string customSuffix = options == null ? string.Empty : (options.CustomSuffix ?? string.Empty);
                if (!string.IsNullOrEmpty(customPrefix) || !string.IsNullOrEmpty(customSuffix))
                {
                    activeRules.Add(CreateCustomRule(customPrefix, customSuffix));
                }
            }

            return activeRules;
        }

        /// <summary>
        /// Builds a rule for the caller's prefix and suffix around Arabic or Chinese digits. The
        /// group key embeds prefix and suffix, so different custom styles count separately.
        /// </summary>
        private static NumberFormatRule CreateCustomRule(string prefix, string suffix)
        {
            string pattern = "^(\\s*)" + Regex.Escape(prefix ?? string.Empty) + @"(?<num>\d+|[一二三四五六七八九十百千万零〇]+)" + Regex.Escape(suffix ?? string.Empty) + @"(?=\s|$)";
            return new NumberFormatRule
            {
                Key = "custom_number",
                GroupKey = "custom:" + (prefix ?? string.Empty) + "|" + (suffix ?? string.Empty),
                Regex = new Regex(pattern, RegexOptions.Compiled),
                Format = (number, match) =>
                {
                    string oldNumber = match != null && match.Groups["num"].Success ? match.Groups["num"].Value : string.Empty;
                    // The old digit style is kept: "第三条" with prefix "第" and suffix "条" is
                    // rewritten in Chinese numerals, while "第3条" stays Arabic.
                    bool chineseStyle = !string.IsNullOrEmpty(oldNumber) && !Regex.IsMatch(oldNumber, @"^\d+$");
                    string numberText = chineseStyle ? ToChineseNumber(number) : number.ToString();
                    return (prefix ?? string.Empty) + numberText + (suffix ?? string.Empty);
                }
            };
        }

        /// <summary>
        /// Wraps a formatter that needs only the number, ignoring the match.
        /// </summary>
        private static NumberFormatRule Rule(string key, string groupKey, string pattern, Func<int, string> formatter)
        {
            return new NumberFormatRule
            {
                Key = key,
                GroupKey = groupKey,
                Regex = new Regex(pattern, RegexOptions.Compiled),
                Format = (number, match) => formatter(number)
            };
        }

        private static NumberFormatRule RuleWithMatch(string key, string groupKey, string pattern, Func<int, Match, string> formatter)
        {
            return new NumberFormatRule
            {
                Key = key,
                GroupKey = groupKey,
                Regex = new Regex(pattern, RegexOptions.Compiled),
                Format = formatter
            };
        }

        private static string ToAlphaDot(int number)
        {
            return ToAlpha(number) + ".";
        }

        private static string ToAlphaBracket(int number)
        {
            return ToAlpha(number) + ")";
        }

        /// <summary>
        /// Converts to letters as a base-26 count with no zero digit: 1 is "a", 26 is "z", 27 is
        /// "aa". Output is always lowercase, even if the line had an uppercase letter.
        /// </summary>
        private static string ToAlpha(int number)
        {
            int n = Math.Max(1, number);
            Stack<char> chars = new Stack<char>();
            while (n > 0)
            {
                // Decrementing first maps 1..26 onto 0..25. Trace for 27: 26 gives 'a' and leaves
                // 1, then 0 gives 'a', giving "aa".
                n--;
                chars.Push((char)('a' + (n % 26)));
                n /= 26;
            }

            // Digits are pushed least significant first, and the stack's array lists the last
            // pushed first, so they come out in reading order.
            return new string(chars.ToArray());
        }

        /// <summary>
        /// Only 1 to 20 have circled characters; other numbers fall back to plain digits.
        /// </summary>
        private static string ToCircleNumber(int number)
        {
            string[] circled = { "①", "②", "③", "④", "⑤", "⑥", "⑦", "⑧", "⑨", "⑩", "⑪", "⑫", "⑬", "⑭", "⑮", "⑯", "⑰", "⑱", "⑲", "⑳" };
            if (number < 1 || number > circled.Length)
            {
                return number.ToString();
            }

            return circled[number - 1];
        }

        /// <summary>
        /// Only 1 to 20 have single parenthesized characters; other numbers are written as "(n)".
        /// </summary>
        private static string ToParenthesizedNumber(int number)
        {
            string[] parenthesized = { "⑴", "⑵", "⑶", "⑷", "⑸", "⑹", "⑺", "⑻", "⑼", "⑽", "⑾", "⑿", "⒀", "⒁", "⒂", "⒃", "⒄", "⒅", "⒆", "⒇" };
            if (number < 1 || number > parenthesized.Length)
            {
                return "(" + number + ")";
            }

            return parenthesized[number - 1];
        }

        /// <summary>
        /// Greedy Roman conversion using the Unicode Roman numeral characters, so its output
        /// matches the roman_dot pattern. Example: 14 appends Ⅹ then Ⅳ.
        /// </summary>
        private static string ToRomanNumber(int number)
        {
            var parts = new[]
            {
                new { Value = 1000, Text = "Ⅿ" },
                new { Value = 900, Text = "ⅭⅯ" },
                new { Value = 500, Text = "Ⅾ" },
                new { Value = 400, Text = "ⅭⅮ" },
                new { Value = 100, Text = "Ⅽ" },
                new { Value = 90, Text = "ⅩⅭ" },
                new { Value = 50, Text = "Ⅼ" },
                new { Value = 40, Text = "ⅩⅬ" },
                new { Value = 10, Text = "Ⅹ" },
                new { Value = 9, Text = "Ⅸ" },
                new { Value = 5, Text = "Ⅴ" },
                new { Value = 4, Text = "Ⅳ" },
                new { Value = 1, Text = "Ⅰ" }
            };

            // Numbers below 1 are written as Ⅰ.
            int n = Math.Max(1, number);
            var sb = new StringBuilder();
            foreach (var part in parts)
            {
                while (n >= part.Value)
                {
                    sb.Append(part.Text);
                    n -= part.Value;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes Chinese numerals. Zero or negative gives "零"; from 10000 upward the value is
        /// split into a 万 part and a remainder, each written by ToChineseBelowTenThousand.
        /// </summary>
        private static string ToChineseNumber(int number)
        {
            if (number <= 0)
            {
                return "零";
            }

            if (number < 10000)
            {
                return ToChineseBelowTenThousand(number);
            }

            int wan = number / 10000;
            int remainder = number % 10000;
            if (remainder == 0)
            {
                return ToChineseBelowTenThousand(wan) + "万";
            }

            return ToChineseBelowTenThousand(wan) + "万" + ToChineseBelowTenThousand(remainder);
        }

        /// <summary>
        /// Walks thousands, hundreds, tens and ones. Example: 105 skips the empty thousands, writes
        /// "一百", notes the zero tens, then writes "零五", giving "一百零五".
        /// </summary>
        private static string ToChineseBelowTenThousand(int number)
        {
            string[] digits = { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九" };
            string[] units = { "", "十", "百", "千" };
            var sb = new StringBuilder();
            bool needZero = false;
            int divisor = 1000;

            for (int i = 3; i >= 0; i--)
            {
                int digit = number / divisor;
                number %= divisor;
                divisor /= 10;

                if (digit == 0)
                {
                    // A zero is recorded only between written digits and a later non-zero digit,
                    // so trailing zeros, as in 200 → "二百", add nothing.
                    if (sb.Length > 0 && number > 0)
                    {
                        needZero = true;
                    }
                    continue;
                }

                if (needZero)
                {
                    sb.Append("零");
                    needZero = false;
                }

                // A leading ten drops its "一", so 10 is "十" and 15 is "十五", while 110 keeps it as
                // "一百一十".
                if (!(digit == 1 && i == 1 && sb.Length == 0))
                {
                    sb.Append(digits[digit]);
                }
                sb.Append(units[i]);
            }

            return sb.Length == 0 ? "零" : sb.ToString();
        }
    }
}
