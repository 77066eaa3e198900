/*
 * Recognises a numbering prefix at the start of a paragraph's text and fills a NumberingMatch with
 * its kind, literal, remaining text, parsed number parts and a heading level. The prefix can be a
 * chapter marker, a Chinese numeral, a parenthesised number or a dotted Arabic number. Match tries
 * the TryMatch* recognisers in a fixed order, and the first success wins. Each success goes
 * through FillResult, which takes the heading level from a preset patternId map. Other helpers
 * tidy prefix spacing or merge a list label with paragraph text before matching. The only shared
 * state is read-only compiled regexes and that map.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    /// <summary>编号模式识别器</summary>
    public static class NumberingPatternMatcher
    {
        /// <summary>
        /// The order of attempts is the precedence. For example, "1)" is refused by the nested
        /// matcher (one level, no separator) and only reaches the trailing matcher at the end.
        /// </summary>
        public static NumberingMatch Match(string text)
        {
            // 返回 IsMatch=false 的空 NumberingMatch 对象，而不是对空文本 return null
            // 调用方可直接访问 nm.IsMatch 而无需检查 nm 本身是否为 null
            var result = new NumberingMatch { IsMatch = false, Kind = NumberingPatternKind.None };
            // Null, empty or whitespace-only text returns the non-match unchanged.
            if (string.IsNullOrWhiteSpace(text))
            {
                return result;
            }
            if (TryMatchChapterSection(text, result)) return result;
            if (TryMatchChineseParenthesized(text, result)) return result;
            if (TryMatchArabicParenthesized(text, result)) return result;
            if (TryMatchArabicNested(text, result)) return result;
            if (TryMatchChineseIdeographic(text, result)) return result;
            // The last attempt's bool is not needed, because result already holds either its fill
            // or the untouched non-match.
            TryMatchArabicTrailing(text, result);
            return result;
        }

        /// <summary>1.2 / 1.2.3 / 1.2.3.4 等阿拉伯数字多级编号</summary>
        public static bool TryMatchArabicNested(string text, NumberingMatch result)
        {
            string t = text ?? string.Empty;
            // These vetoes run first. Text that opens like "10 20", a "2024年" year or a "1.5倍"
            // value is refused, so the later recognisers can still try it.
            if (MultiArabicSpaceChainRegex.IsMatch(t) ||
                ArabicValuePrefixRegex.IsMatch(t))
            {
                return false;
            }
            var m = ArabicNestedRegex.Match(t);
            if (!m.Success)
            {
                return false;
            }
            // Full-width dots become ASCII so that Split counts levels, e.g. "1．2．3" becomes
            // "1.2.3" and gives lv 3.
            string numText = m.Groups["num"].Value.Replace('．', '.');
            int lv = numText.Split('.').Length;

            // A single number needs a separator. "12abc" is refused, but "12 abc" is accepted
            // because the separator group also takes whitespace.
            if (lv == 1 && m.Groups["separator"].Length == 0)
            {
                return false;
            }

            // The regex is anchored at index 0, so m.Length is exactly the prefix to cut off.
            var restText = t.Substring(m.Length);
            // Refuses cases like "1..": the separator takes one dot and a leftover dot would start
            // the rest.
            if (restText.StartsWith(".") || restText.StartsWith("．"))
            {
                return false;
            }
            FillResult(
                result,
                NumberingPatternKind.ArabicNested,
                m.Value,
                lv,
                "arabic_nested_" + lv,
                restText,
                numText);
            // This must follow FillResult, which resets the flag to false. Example: "3.5米" gives
            // num "3.5", an empty separator and rest "米", so the flag is set. "2004.1.13" sets it
            // through the date regex.
            result.HasAmbiguousContentPrefix =
                DottedDatePrefixRegex.IsMatch(t) ||
                (m.Groups["separator"].Value.Trim().Length == 0 && ContentUnitPrefixRegex.IsMatch(restText));
            return true;
        }

        /// <summary>一、 二、 等中文序号</summary>
        public static bool TryMatchChineseIdeographic(string text, NumberingMatch result)
        {
            // Fallback level 1. The numeral text, e.g. "十二", is handed on to be parsed as a value.
            var m = ChineseIdeographicRegex.Match(text ?? string.Empty);
            if (!m.Success) return false;
            FillResult(result, NumberingPatternKind.ChineseIdeographic, m.Value, 1,
                "chinese_ideographic", (text ?? string.Empty).Substring(m.Length), m.Groups["num"].Value);
            return true;
        }

        /// <summary>（一） 中文带括号</summary>
        public static bool TryMatchChineseParenthesized(string text, NumberingMatch result)
        {
            var m = ChineseParenthesizedRegex.Match(text ?? string.Empty);
            if (!m.Success) return false;
            // Fallback level 2, e.g. "（三）".
            FillResult(result, NumberingPatternKind.ChineseParenthesized, m.Value, 2,
                "chinese_parenthesized", (text ?? string.Empty).Substring(m.Length), m.Groups["num"].Value);
            return true;
        }

        /// <summary>(1) 阿拉伯数字带括号</summary>
        public static bool TryMatchArabicParenthesized(string text, NumberingMatch result)
        {
            var m = ArabicParenthesizedRegex.Match(text ?? string.Empty);
            if (!m.Success) return false;
            // Fallback level 3, e.g. "(3)".
            FillResult(result, NumberingPatternKind.ArabicParenthesized, m.Value, 3,
                "arabic_parenthesized", (text ?? string.Empty).Substring(m.Length), m.Groups["num"].Value);
            return true;
        }

        /// <summary>第 X 章/节/篇/部/条</summary>
        public static bool TryMatchChapterSection(string text, NumberingMatch result)
        {
            var m = ChapterSectionRegex.Match(text ?? string.Empty);
            if (!m.Success) return false;
            // The unit joins the patternId. "第二节" gives "chapter_节", which the map turns into
            // effective level 2, while 章 maps to 1.
            var unit = m.Groups["unit"].Value;
            FillResult(result, NumberingPatternKind.ChapterSection, m.Value, 1,
                "chapter_" + unit, (text ?? string.Empty).Substring(m.Length), m.Groups["num"].Value);
            return true;
        }

        /// <summary>
        /// Covers "3)", "3）" or "3、". It is tried last, after the nested matcher has refused these
        /// single numbers without dots.
        /// </summary>
        public static bool TryMatchArabicTrailing(string text, NumberingMatch result)
        {
            var m = ArabicTrailingRegex.Match(text ?? string.Empty);
            if (!m.Success) return false;
            FillResult(result, NumberingPatternKind.ArabicTrailing, m.Value, 1, "arabic_trailing",
                (text ?? string.Empty).Substring(m.Length), m.Groups["num"].Value);
            return true;
        }

        /// <summary>
        /// Sets each of these result fields on every call, so a reused result keeps none of them
        /// from an earlier match. A null numberToken leaves NumberParts null.
        /// </summary>
        private static void FillResult(
            NumberingMatch result,
            NumberingPatternKind kind,
            string literal,
            int level,
            string patternId,
            string restText,
            string numberToken = null)
        {
            result.IsMatch = true;
            result.HasAmbiguousContentPrefix = false;
            result.Kind = kind;
            result.Literal = literal;
            result.Level = level;
            result.PatternId = patternId;
            result.RestText = restText ?? string.Empty;
            result.NumberParts = BuildNumberParts(kind, numberToken);
            // The explicit level is only the fallback. Every patternId built in this class has a
            // map entry.
            result.EffectiveHeadingLevel = GetDefaultLevelForPattern(patternId, level);
        }

        /// <summary>从正文匹配的编号结果中取出编号数组。</summary>
        public static bool TryExtractNumberParts(string text, out int[] parts)
        {
            parts = null;
            // Spacing is tightened first so prefixes like "1.  项目" are seen the same way as
            // "1.项目".
            var normalizedText = NormalizeNumberingPrefixSpacing(text);
            var m = Match(normalizedText);
            // A match can still lack parts when its number does not parse, for example an
            // overflowing digit run, so this reports false.
            if (!m.IsMatch || m.NumberParts == null || m.NumberParts.Length == 0)
            {
                return false;
            }
            parts = m.NumberParts;
            return true;
        }

        /// <summary>
        /// 去除编号前缀右侧的空白，使正文直接紧贴编号
        /// 例：「一、  市政专业」→「一、市政专业」；
        ///    「（一）  项目范围」→「（一）项目范围」；
        ///    「1.  项目投资」→「1.项目投资」
        /// </summary>
        public static string NormalizeNumberingPrefixSpacing(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Null becomes empty, and empty is returned as is.
                return text ?? string.Empty;
            }
            // The three passes handle Chinese ideographic, Chinese parenthesised and Arabic
            // prefixes in turn. Each removes only whitespace right after the prefix.
            var t = Regex.Replace(text, @"^(\s*(?:[一二三四五六七八九十百零]+)[、\.。．])\s+", "$1");
            t = Regex.Replace(t, @"^(\s*[（(][一二三四五六七八九十百零]+[）)])\s+", "$1");
            // The lookahead stops "1.  2" from becoming "1.2", which would then read as a nested
            // number. Backtracking \s+ cannot dodge it, since any shorter run is still followed by
            // whitespace.
            t = Regex.Replace(t, @"^(\s*\d+(?:[.．]\d+)*[.．、)）])\s+(?![\s\d])", "$1");
            return t;
        }

        /// <summary>
        /// Whitespace or null tokens yield null, and so does any kind not listed below.
        /// </summary>
        private static int[] BuildNumberParts(NumberingPatternKind kind, string numberToken)
        {
            if (string.IsNullOrWhiteSpace(numberToken))
            {
                return null;
            }
            switch (kind)
            {
                case NumberingPatternKind.ArabicNested:
                    // The token here is the dot-normalised numText, so splitting on ASCII dots
                    // suffices.
                    return ParseDotSeparatedArabicParts(numberToken);
                case NumberingPatternKind.ChineseIdeographic:
                case NumberingPatternKind.ChineseParenthesized:
                case NumberingPatternKind.ChapterSection:
                    {
                        // Chapter numbers may be Arabic ("第3章") or Chinese ("第三章"), hence the
                        // combined parser.
                        if (!TryParseChineseOrArabicNumber(numberToken.Trim(), out int v))
                        {
                            return null;
                        }
                        return new[] { v };
                    }
                case NumberingPatternKind.ArabicParenthesized:
                case NumberingPatternKind.ArabicTrailing:
                    {
                        if (!int.TryParse(numberToken.Trim(), out int v))
                        {
                            return null;
                        }
                        return new[] { v };
                    }
            }
            return null;
        }

        private static int[] ParseDotSeparatedArabicParts(string numberToken)
        {
            if (string.IsNullOrWhiteSpace(numberToken))
            {
                return null;
            }
            var segments = numberToken.Split('.');
            var vals = new int[segments.Length];
            for (int i = 0; i < segments.Length; i++)
            {
                // One unparsable or overflowing segment discards the whole array rather than
                // returning partial parts.
                if (!int.TryParse(segments[i].Trim(), out vals[i]))
                {
                    return null;
                }
            }
            return vals;
        }

        private static bool TryParseChineseOrArabicNumber(string token, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(token)) return false;
            // Arabic digits are tried before the Chinese reading.
            if (int.TryParse(token.Trim(), out value)) return true;
            return TryParseChineseNumber(token.Trim(), out value);
        }

        private static bool TryParseChineseNumber(string text, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            text = text.Trim();
            // A lone "零" is handled here because it would otherwise fail the final check with a
            // value of 0 and no unit.
            if (text == "零")
            {
                value = 0;
                return true;
            }
            // digit holds the pending digit, and a unit multiplies it into total. A unit with no
            // pending digit counts as one, so "十二" gives 10 then plus 2, which is 12.
            int total = 0;
            int digit = 0;
            bool hadUnit = false;
            foreach (char ch in text)
            {
                int d2 = ChineseDigitValue(ch);
                if (d2 >= 0)
                {
                    digit = d2;
                    continue;
                }
                int unitValue = ChineseUnitValue(ch);
                if (unitValue > 0)
                {
                    hadUnit = true;
                    if (digit == 0)
                    {
                        digit = 1;
                    }
                    total += digit * unitValue;
                    digit = 0;
                    continue;
                }
                // Any character that is neither digit nor unit fails the whole parse.
                return false;
            }
            // Trace of "一百零五": 100 is added at 百, 零 sets digit to 0, 五 sets digit to 5, giving
            // 105. Text made only of several "零" ends at 0 with no unit and returns false.
            value = total + digit;
            return value > 0 || hadUnit;
        }

        /// <summary>
        /// Returns -1 for a non-digit, because 0 is a valid digit value.
        /// </summary>
        private static int ChineseDigitValue(char c)
        {
            switch (c)
            {
                case '零': return 0;
                case '一': return 1;
                case '二': return 2;
                case '三': return 3;
                case '四': return 4;
                case '五': return 5;
                case '六': return 6;
                case '七': return 7;
                case '八': return 8;
                case '九': return 9;
            }
            return -1;
        }

        /// <summary>
        /// Returns -1 for a non-unit. The caller tests for values above 0.
        /// </summary>
        private static int ChineseUnitValue(char c)
        {
            switch (c)
            {
                case '十': return 10;
                case '百': return 100;
            }
            return -1;
        }

        /// <summary>
        /// Keys are compared case-insensitively. The nested entries stop at 6 because the nested
        /// regex allows at most six segments.
        /// </summary>
        private static Dictionary<string, int> BuildDefaultPatternToLevelMap()
        {
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                { "chapter_章", 1 },
                { "chapter_篇", 1 },
                { "chapter_部", 1 },
                { "chapter_条", 1 },
                { "chapter_节", 2 },
                { "chinese_ideographic", 1 },
                { "chinese_parenthesized", 2 },
                { "arabic_nested_1", 2 },
                { "arabic_nested_2", 2 },
                { "arabic_nested_3", 3 },
                { "arabic_nested_4", 4 },
                { "arabic_nested_5", 4 },
                { "arabic_nested_6", 4 },
                { "arabic_parenthesized", 3 },
                { "arabic_trailing", 3 }
            };
        }

        /// <summary>按预设映射查层级；未找到时回退到 <paramref name="fallbackLevel"/>。</summary>
        public static int GetDefaultLevelForPattern(string patternId, int fallbackLevel)
        {
            // Null or empty ids, and ids missing from the map, use the caller's fallback.
            if (string.IsNullOrEmpty(patternId)) return fallbackLevel;
            if (DefaultPatternToLevelMap.TryGetValue(patternId, out var level))
            {
                return level;
            }
            return fallbackLevel;
        }

        /// <summary>预设正则-层级映射副本（Key 为 patternId，键大小写不敏感）</summary>
        public static Dictionary<string, int> GetDefaultPatternToLevelMapCopy()
        {
            // Hands out a new dictionary, so a caller that edits it leaves the shared map
            // unchanged.
            return new Dictionary<string, int>(DefaultPatternToLevelMap, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>将启发式标签（如 1.1）规范为与正文手动编号相同的「数字 + 点号 + 空格」。</summary>
        public static string NormalizeListLabelPrefixForMatch(string listLabel)
        {
            var label = (listLabel ?? string.Empty).Trim();
            if (string.Empty.Equals(label))
            {
                return label;
            }
            // A multi-level label gains a trailing dot and space, so "1.1" becomes "1.1. ".
            if (Regex.IsMatch(label, @"^\d+(?:[.．]\d+)+$"))
            {
                return label + ". ";
            }
            // "1" becomes "1. " and "1." becomes "1. ", so both end with one dot and a space.
            if (Regex.IsMatch(label, @"^\d+[.．]?$"))
            {
                if (!label.EndsWith(".") && !label.EndsWith("．"))
                {
                    return label + ". ";
                }
                return label + " ";
            }
            // Other labels, e.g. "(1)" or "一、", pass through unchanged.
            return label;
        }

        /// <summary>
        /// 若段落正文已自带同一前缀则只使用段落正文；否则将标签规范后与正文拼接。
        /// </summary>
        public static string BuildTextForNumberingMatchFromListLabel(string listLabel, string paragraphText)
        {
            string lab = (listLabel ?? string.Empty).Trim();
            // TrimStart with an empty array trims leading whitespace.
            var para = (paragraphText ?? string.Empty).TrimStart(Array.Empty<char>());
            if (string.IsNullOrEmpty(lab))
            {
                return NormalizeNumberingPrefixSpacing(para);
            }
            // If the paragraph already begins with the label, e.g. label "1.1" with paragraph "1.1
            // 范围", only the paragraph is used so the prefix is not doubled.
            if (!string.IsNullOrEmpty(para) && para.StartsWith(lab, StringComparison.Ordinal))
            {
                return NormalizeNumberingPrefixSpacing(para);
            }
            var normalized = NormalizeListLabelPrefixForMatch(lab);
            if (string.IsNullOrEmpty(para))
            {
                // With no paragraph text, the normalised label keeps its trailing space, e.g. "1.
                // ".
                return normalized;
            }
            // Example: label "1.1" with paragraph "项目" gives "1.1. 项目", which is then tightened to
            // "1.1.项目".
            return NormalizeNumberingPrefixSpacing(normalized + para);
        }

        // 使用原子组与层级上限，避免编号被回溯拆分。
        private static readonly Regex ArabicNestedRegex = new Regex(
            @"^\s*(?<num>(?>\d+(?:[.．]\d+){0,5}))(?![.．]\d)(?<separator>[.．]?\s*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Feeds the veto in the nested matcher, catching two digit runs split by whitespace.
        /// </summary>
        private static readonly Regex MultiArabicSpaceChainRegex = new Regex(
            @"^\s*\d+\s+\d+", RegexOptions.Compiled);
        /// <summary>
        /// The value alternative needs end of text, whitespace or punctuation after the unit, so
        /// "1.5倍数" is not vetoed here.
        /// </summary>
        private static readonly Regex ArabicValuePrefixRegex = new Regex(
            @"^\s*(?:\d{4}\s*年|\d+[.．]\d+\s*(?:倍|[%％‰])(?=$|[\s，,。；;：:]))",
            RegexOptions.Compiled);
        /// <summary>
        /// Applied to the text after a nested number. The Latin units need a non-letter next, so
        /// "5max" does not count as metres.
        /// </summary>
        private static readonly Regex ContentUnitPrefixRegex = new Regex(
            @"^(?:倍|[%％‰]|万元|亿元|元|毫米|厘米|千米|米|版|(?:mm|cm|km|m)(?=$|[^A-Za-z]))",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // 2004.1.13 等点分日期前缀，匹配时标记为可能是正文内容。
        private static readonly Regex DottedDatePrefixRegex = new Regex(
            @"^\s*(?:19|20)\d{2}[.．](?:0?[1-9]|1[0-2])[.．](?:0?[1-9]|[12]\d|3[01])(?!\d)",
            RegexOptions.Compiled);
        /// <summary>
        /// Requires punctuation after the numeral, so a bare "一" at the start of a sentence is not
        /// a prefix.
        /// </summary>
        private static readonly Regex ChineseIdeographicRegex = new Regex(
            @"^\s*(?<num>[一二三四五六七八九十百零]+)[、\.。．]\s*",
            RegexOptions.Compiled);
        private static readonly Regex ChineseParenthesizedRegex = new Regex(
            @"^\s*[（(](?<num>[一二三四五六七八九十百零]+)[）)]\s*",
            RegexOptions.Compiled);
        private static readonly Regex ArabicParenthesizedRegex = new Regex(
            @"^\s*[（(](?<num>\d+)[）)]\s*",
            RegexOptions.Compiled);
        /// <summary>
        /// Trailing punctuation and spaces are swallowed into the literal, e.g. "第一章、 " up to the
        /// title.
        /// </summary>
        private static readonly Regex ChapterSectionRegex = new Regex(
            @"^\s*第(?<num>[0-9零一二三四五六七八九十百千]+)(?<unit>[章节篇部条])[、\.。．\s]*",
            RegexOptions.Compiled);
        /// <summary>
        /// Single numbers closed by a bracket or 、. Dotted forms are left to the nested matcher.
        /// </summary>
        private static readonly Regex ArabicTrailingRegex = new Regex(
            @"^\s*(?<num>\d+)[\)）、]\s*",
            RegexOptions.Compiled);
        /// <summary>
        /// Declared after the regexes and built once during type initialisation, then only read.
        /// </summary>
        private static readonly Dictionary<string, int> DefaultPatternToLevelMap =
            BuildDefaultPatternToLevelMap();
    }
}
