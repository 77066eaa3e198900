/*
 * Splits the text of a contract signing area into left and right column pairs, such as each
 * party's name, signer and date, so they can be laid out side by side. TryParseLines first cleans
 * the lines and splits them at soft returns, then tries a stacked layout where the 甲方 block sits
 * above the 乙方 block. If that fails, it splits each single line at a second party label, a second
 * date placeholder, a repeated field label or a wide gap near the middle. IsReliablePairSet gives
 * the final verdict for both routes. The other public helpers classify single lines or tidy date
 * placeholders, using the same compiled patterns.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    public static class SigningBlockTextParser
    {
        /// <summary>
        /// Matches filled-in dates, either in the 年/月/日 form such as "2024年3月5日" or with -, / or .
        /// separators such as "2024-03-05".
        /// </summary>
        private static readonly Regex ActualDateRegex = new Regex(
            @"(?:\d{4}\s*年\s*\d{1,2}\s*月\s*\d{1,2}\s*日)|(?:\d{4}[-/.]\d{1,2}[-/.]\d{1,2})",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches a blank date placeholder: whitespace is required between 年 and 月 and between 月
        /// and 日, so a filled date like "2024年3月5日" does not match.
        /// </summary>
        private static readonly Regex DatePlaceholderRegex = new Regex(
            @"年\s+月\s+日",
            RegexOptions.Compiled);
        /// <summary>
        /// Anchored to the whole string: an optional 2 to 4 digit year, month and day around 年, 月
        /// and 日, so both "年 月 日" and "2024年3月5日" match, but not text that has anything else on the
        /// line.
        /// </summary>
        private static readonly Regex SigningDatePlaceholderRegex = new Regex(
            @"^\s*(?<year>\d{2,4})?\s*年\s*(?<month>\d{1,2})?\s*月\s*(?<day>\d{1,2})?\s*日\s*$",
            RegexOptions.Compiled);
        /// <summary>
        /// A column gap is one or more tabs, or at least six ASCII or ideographic (U+3000) spaces;
        /// shorter space runs are treated as ordinary spacing.
        /// </summary>
        private static readonly Regex WideSeparatorRegex = new Regex(
            @"(?:\t+|[ \u3000]{6,})",
            RegexOptions.Compiled);
        /// <summary>
        /// Any party label, signer or role label, signature or seal word, or blank date placeholder
        /// counts as evidence that a line belongs to a signing block.
        /// </summary>
        private static readonly Regex SigningKeywordRegex = new Regex(
            @"甲\s*方|乙\s*方|丙\s*方|丁\s*方|联系人|法定代表人|授权代表|委托代理人|经办人|签字|签章|盖章|公章|年\s+月\s+日",
            RegexOptions.Compiled);
        /// <summary>
        /// Recognises clause numbering at the start of a line: "（一）" or "(3)", "一、", "第3条", or "1."
        /// and "2）".
        /// </summary>
        private static readonly Regex NumberedClauseRegex = new Regex(
            @"^\s*(?:[（(]\s*[一二三四五六七八九十百千万\d]+\s*[）)]|[一二三四五六七八九十百千万]+[、.．]|第[一二三四五六七八九十百千万\d]+条|\d+(?:[.．、]|\s*[）)]))",
            RegexOptions.Compiled);
        /// <summary>
        /// True when a line opens with a party or role label, optionally followed by a colon, as in
        /// "甲方：" or "法定代表人:".
        /// </summary>
        private static readonly Regex SigningStartRegex = new Regex(
            @"^\s*(?:甲\s*方|乙\s*方|丙\s*方|丁\s*方|委托方|受托方|发包方|承包方|建设单位|施工单位|采购方|供应方|供方|需方|买方|卖方|出租方|承租方|出让方|受让方|转让方|受让人|出借方|借款方|贷款方|保证方|担保方|用人单位|劳动者|联系人|法定代表人|授权代表|委托代理人|经办人|签字|签章|盖章|公章)\s*[：:]?",
            RegexOptions.Compiled);

        /// <summary>
        /// Returns false on null input, and also when the pairs found do not pass
        /// IsReliablePairSet, so callers should check the result before using pairs.
        /// </summary>
        public static bool TryParseLines(
            IEnumerable<string> lines,
            out List<SigningBlockLinePair> pairs)
        {
            pairs = new List<SigningBlockLinePair>();
            if (lines == null)
            {
                return false;
            }

            // Each input line may hold several soft-returned lines. After cleaning, blank pieces
            // are dropped so that later index-based scans see only lines with content.
            List<string> normalized = new List<string>();
            foreach (string raw in lines)
            {
                foreach (string part in SplitSoftReturnLines(raw))
                {
                    string cleaned = NormalizeLine(part);
                    if (!string.IsNullOrWhiteSpace(cleaned))
                    {
                        normalized.Add(cleaned);
                    }
                }
            }
            // The stacked layout is tried first because it uses whole blocks of lines. Per-line
            // splitting is the fallback, for layouts where both columns already share each line.
            if (TryParseStackedPartyBlocks(normalized, out pairs))
            {
                return true;
            }

            foreach (string line in normalized)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                SigningBlockLinePair pair;
                if (TryParsePairedLine(line, out pair))
                {
                    pairs.Add(pair);
                }
            }

            return IsReliablePairSet(pairs);
        }

        /// <summary>
        /// Lazy iterator: null yields nothing. CRLF and lone CR become LF first, so each kind of
        /// break splits only once. Empty pieces are kept (StringSplitOptions.None), and the caller
        /// discards them.
        /// </summary>
        public static IEnumerable<string> SplitSoftReturnLines(string text)
        {
            if (text == null)
            {
                yield break;
            }

            string[] parts = text
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split(new[] { '\n', '\v', '\x0B' }, StringSplitOptions.None);
            foreach (string part in parts)
            {
                yield return part;
            }
        }

        /// <summary>
        /// Needs at least three lines: a 甲方 line, then a later 乙方 line. Lines from the first marker
        /// up to the second make the left column, and lines from the second marker onward make the
        /// right column. The columns are then paired row by row.
        /// </summary>
        private static bool TryParseStackedPartyBlocks(
            IList<string> lines,
            out List<SigningBlockLinePair> pairs)
        {
            pairs = new List<SigningBlockLinePair>();
            if (lines == null || lines.Count < 3)
            {
                return false;
            }

            int firstPartyLineIndex = FindPartyLine(lines, "甲", 0);
            if (firstPartyLineIndex < 0)
            {
                return false;
            }
            int secondPartyLineIndex = FindPartyLine(lines, "乙", firstPartyLineIndex + 1);
            if (secondPartyLineIndex <= firstPartyLineIndex)
            {
                return false;
            }

            List<string> left = ExtractStackedSideFields(lines, firstPartyLineIndex, secondPartyLineIndex);
            List<string> right = ExtractStackedSideFields(lines, secondPartyLineIndex, lines.Count);
            if (left.Count == 0 || right.Count == 0)
            {
                return false;
            }

            return TryPairExistingColumns(left, right, out pairs);
        }

        private static int FindLineContaining(
            IList<string> lines,
            string marker,
            int startIndex)
        {
            for (int index = Math.Max(0, startIndex); index < lines.Count; index++)
            {
                if ((lines[index] ?? string.Empty).IndexOf(marker, StringComparison.Ordinal) >= 0)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// The party line is split off first, because a date at the far end of that line is moved
        /// to the end of the list. There it lines up as the last row, opposite the other side's
        /// date.
        /// </summary>
        private static List<string> ExtractStackedSideFields(
            IList<string> lines,
            int startIndex,
            int endIndex)
        {
            List<string> values = new List<string>();
            if (lines == null || startIndex < 0 || startIndex >= lines.Count)
            {
                return values;
            }

            string trailingDate = string.Empty;
            string firstValue;
            SplitPartyLineAndTrailingDate(lines[startIndex], out firstValue, out trailingDate);
            if (!string.IsNullOrWhiteSpace(firstValue))
            {
                values.Add(firstValue);
            }

            for (int index = startIndex + 1;
                 index < endIndex && index < lines.Count;
                 index++)
            {
                string value = NormalizeCellText(lines[index]);
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }
                // Stops at the next party label, such as a 丙方 block after 乙方, so that a third
                // party's lines do not join this column.
                if (ContainsPartyMarker(value))
                {
                    break;
                }
                values.Add(value);
            }

            if (!string.IsNullOrWhiteSpace(trailingDate))
            {
                values.Add(trailingDate);
            }
            return values;
        }

        /// <summary>
        /// Only splits when a date comes after the party text and a wide gap lies before it. For
        /// example, "甲方：X\t\t2024年1月1日" gives party text "甲方：X" and date "2024年1月1日". With no gap,
        /// the whole line stays as party text.
        /// </summary>
        private static void SplitPartyLineAndTrailingDate(
            string line,
            out string partyText,
            out string dateText)
        {
            partyText = NormalizeCellText(line);
            dateText = string.Empty;
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            Match lastDate = FindLastDateLikeMatch(line);
            // A date at index 0 leaves no party text to keep, so the line is left whole.
            if (!lastDate.Success || lastDate.Index <= 0)
            {
                return;
            }

            string left = line.Substring(0, lastDate.Index);
            if (!WideSeparatorRegex.IsMatch(left))
            {
                return;
            }

            partyText = NormalizeCellText(left);
            dateText = NormalizeCellText(lastDate.Value);
        }

        /// <summary>
        /// Placeholders are scanned first, and a filled date replaces the current result only if it
        /// starts later. The result is the rightmost date-like match, or Match.Empty (Success
        /// false) when there is none.
        /// </summary>
        private static Match FindLastDateLikeMatch(string line)
        {
            Match last = Match.Empty;
            foreach (Match match in DatePlaceholderRegex.Matches(line ?? string.Empty))
            {
                last = match;
            }
            foreach (Match match in ActualDateRegex.Matches(line ?? string.Empty))
            {
                if (!last.Success || match.Index > last.Index)
                {
                    last = match;
                }
            }
            return last;
        }

        /// <summary>
        /// Needs at least two lines with signing keywords and at least one with a party label.
        /// Lines are not split at soft returns here: NormalizeLine deletes vertical tabs, so a
        /// soft-returned cell counts as one line.
        /// </summary>
        public static bool LooksLikeSigningBlock(IEnumerable<string> lines)
        {
            if (lines == null)
            {
                return false;
            }

            int keywordLines = 0;
            int partyLines = 0;
            foreach (string raw in lines)
            {
                string line = NormalizeLine(raw);
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                if (SigningKeywordRegex.IsMatch(line))
                {
                    keywordLines++;
                }
                if (ContainsPartyMarker(line))
                {
                    partyLines++;
                }
            }

            return keywordLines >= 2 && partyLines >= 1;
        }

        /// <summary>
        /// The text is trimmed before matching, so leading indentation does not hide the numbering.
        /// Blank or null text gives false.
        /// </summary>
        public static bool IsNumberedClauseLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            return NumberedClauseRegex.IsMatch(text.Trim());
        }

        public static bool IsSigningBlockStartLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            return SigningStartRegex.IsMatch(text.Trim());
        }

        /// <summary>
        /// Pads missing parts so blank dates keep room for handwriting: a missing year becomes four
        /// spaces, and a missing month or day two. For example, "2024年 月 日" becomes "2024年  月  日",
        /// and "年 月 日" becomes "    年  月  日". Text that is not a date placeholder is only trimmed.
        /// </summary>
        public static string NormalizeSigningDatePlaceholder(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            Match match = SigningDatePlaceholderRegex.Match(text);
            if (!match.Success)
            {
                return text.Trim();
            }

            string year = match.Groups["year"].Value;
            string month = match.Groups["month"].Value;
            string day = match.Groups["day"].Value;
            return (string.IsNullOrEmpty(year) ? "    " : year) + "年" +
                   (string.IsNullOrEmpty(month) ? "  " : month) + "月" +
                   (string.IsNullOrEmpty(day) ? "  " : day) + "日";
        }

        /// <summary>
        /// Pairs by index up to the shorter list's length, so extra rows on the longer side are
        /// dropped. A row is skipped only when both cells are blank; a row with one blank cell is
        /// kept.
        /// </summary>
        public static bool TryPairExistingColumns(
            IList<string> leftLines,
            IList<string> rightLines,
            out List<SigningBlockLinePair> pairs)
        {
            pairs = new List<SigningBlockLinePair>();
            if (leftLines == null || rightLines == null)
            {
                return false;
            }

            int rows = Math.Min(leftLines.Count, rightLines.Count);
            for (int index = 0; index < rows; index++)
            {
                string left = NormalizeCellText(leftLines[index]);
                string right = NormalizeCellText(rightLines[index]);
                if (string.IsNullOrWhiteSpace(left) && string.IsNullOrWhiteSpace(right))
                {
                    continue;
                }
                pairs.Add(new SigningBlockLinePair
                {
                    LeftText = left,
                    RightText = right
                });
            }

            return IsReliablePairSet(pairs);
        }

        /// <summary>
        /// The strategies are tried from most to least specific: a second party label, a second
        /// date placeholder, a repeated field label, then a wide gap near the middle. The first one
        /// that finds a split point decides the split.
        /// </summary>
        private static bool TryParsePairedLine(
            string line,
            out SigningBlockLinePair pair)
        {
            pair = null;

            int rightPartyStart = FindRightPartyStart(line);
            if (rightPartyStart > 0)
            {
                return BuildPairByIndex(line, rightPartyStart, out pair);
            }

            if (TryParseRepeatedDatePlaceholder(line, out pair))
            {
                return true;
            }

            int rightFieldStart = FindRepeatedFieldStart(line);
            if (rightFieldStart > 0)
            {
                return BuildPairByIndex(line, rightFieldStart, out pair);
            }

            int separatorStart = FindWideSeparatorNearMiddle(line);
            if (separatorStart > 0)
            {
                return BuildPairByIndex(line, separatorStart, out pair);
            }

            return false;
        }

        private static bool TryParseRepeatedDatePlaceholder(
            string line,
            out SigningBlockLinePair pair)
        {
            pair = null;
            // For example, "年  月  日        年  月  日" splits at the start of the second placeholder,
            // giving one placeholder on each side.
            MatchCollection matches = DatePlaceholderRegex.Matches(line);
            if (matches.Count < 2)
            {
                return false;
            }

            Match second = matches[1];
            string left = line.Substring(0, second.Index);
            string right = line.Substring(second.Index);
            pair = new SigningBlockLinePair
            {
                LeftText = NormalizeCellText(left),
                RightText = NormalizeCellText(right)
            };
            return !string.IsNullOrWhiteSpace(pair.LeftText) &&
                   !string.IsNullOrWhiteSpace(pair.RightText);
        }

        /// <summary>
        /// Picks the earliest 乙, 丙 or 丁 label after the start of the line. Index 0 is skipped,
        /// because a label at the very start would leave the left side empty.
        /// </summary>
        private static int FindRightPartyStart(string line)
        {
            int found = -1;
            foreach (string token in new[] { "乙", "丙", "丁" })
            {
                int index = FindPartyMarkerIndex(line, token);
                if (index <= 0)
                {
                    continue;
                }
                if (found < 0 || index < found)
                {
                    found = index;
                }
            }
            return found;
        }

        /// <summary>
        /// Candidates are checked in the listed order, and the first one that appears twice wins.
        /// The split falls at its second occurrence, as in "法定代表人：    法定代表人：", which splits where
        /// the second label starts.
        /// </summary>
        private static int FindRepeatedFieldStart(string line)
        {
            string[] candidates = new[]
            {
                "法定代表人",
                "授权代表签字",
                "授权代表",
                "委托代理人",
                "经办人",
                "联系人",
                "签字",
                "签章",
                "盖章"
            };

            foreach (string candidate in candidates)
            {
                int first = line.IndexOf(candidate, StringComparison.Ordinal);
                if (first < 0)
                {
                    continue;
                }
                int second = line.IndexOf(candidate, first + candidate.Length, StringComparison.Ordinal);
                if (second > first)
                {
                    return second;
                }
            }
            return -1;
        }

        /// <summary>
        /// Gaps at the very start or touching the end are ignored. The closest remaining gap to the
        /// middle wins. For example, in a 20-character line (middle 10), gaps at 3 and 12 have
        /// distances 7 and 2, so the split is at 12.
        /// </summary>
        private static int FindWideSeparatorNearMiddle(string line)
        {
            MatchCollection matches = WideSeparatorRegex.Matches(line);
            if (matches.Count == 0)
            {
                return -1;
            }

            int middle = line.Length / 2;
            Match best = null;
            int bestDistance = int.MaxValue;
            foreach (Match match in matches)
            {
                // A gap that starts at 0 or runs to the end of the line would leave one side
                // empty.
                if (match.Index == 0 || match.Index + match.Length >= line.Length)
                {
                    continue;
                }
                int distance = Math.Abs(match.Index - middle);
                if (distance < bestDistance)
                {
                    best = match;
                    bestDistance = distance;
                }
            }

            return best == null ? -1 : best.Index;
        }

        private static bool BuildPairByIndex(
            string line,
            int rightStart,
            out SigningBlockLinePair pair)
        {
            pair = null;
            // A split point at 0 or at the end would leave one side empty. Both halves must also
            // still have text after normalizing.
            if (rightStart <= 0 || rightStart >= line.Length)
            {
                return false;
            }

            string left = NormalizeCellText(line.Substring(0, rightStart));
            string right = NormalizeCellText(line.Substring(rightStart));
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            pair = new SigningBlockLinePair
            {
                LeftText = left,
                RightText = right
            };
            return true;
        }

        /// <summary>
        /// Needs at least two pairs. The set is accepted if any row holds 甲方 together with 乙方, 丙方
        /// or 丁方, or if at least two rows hold a signing keyword or a filled date.
        /// </summary>
        private static bool IsReliablePairSet(IList<SigningBlockLinePair> pairs)
        {
            if (pairs == null || pairs.Count < 2)
            {
                return false;
            }

            int partyRows = 0;
            int signingRows = 0;
            foreach (SigningBlockLinePair pair in pairs)
            {
                string joined = (pair.LeftText ?? string.Empty) + " " + (pair.RightText ?? string.Empty);
                if (ContainsPartyMarker(joined, "甲") &&
                    ContainsAnyPartyMarker(joined, new[] { "乙", "丙", "丁" }))
                {
                    partyRows++;
                }
                if (SigningKeywordRegex.IsMatch(joined) || ActualDateRegex.IsMatch(joined))
                {
                    signingRows++;
                }
            }

            return partyRows >= 1 || signingRows >= 2;
        }

        /// <summary>
        /// Removes CR, bell and vertical tab characters and trims only the end, so leading
        /// indentation is kept for the regex checks that trim for themselves.
        /// </summary>
        private static string NormalizeLine(string text)
        {
            if (text == null)
            {
                return string.Empty;
            }
            return text.Replace("\r", string.Empty)
                .Replace("\a", string.Empty)
                .Replace("\v", string.Empty)
                .TrimEnd();
        }

        /// <summary>
        /// Produces text for one cell: tabs become spaces, runs of two or more spaces shrink to
        /// one, and spaced party labels are joined. For example, "乙  方：  X" becomes "乙方： X".
        /// </summary>
        private static string NormalizeCellText(string text)
        {
            if (text == null)
            {
                return string.Empty;
            }

            string normalized = text
                .Replace("\t", " ")
                .Replace("\r", string.Empty)
                .Replace("\a", string.Empty)
                .Replace("\v", string.Empty)
                .Trim();
            normalized = Regex.Replace(normalized, @"[ \u3000]{2,}(?=\S)", " ");
            normalized = NormalizeKnownLabelSpacing(normalized);

            // The date check uses the raw text, not the collapsed version. When the whole cell is
            // a date placeholder, the padded placeholder from NormalizeSigningDatePlaceholder is
            // returned instead, so its handwriting gaps survive the space collapsing.
            string normalizedDate = NormalizeSigningDatePlaceholder(text);
            if (!string.IsNullOrEmpty(normalizedDate) &&
                normalizedDate.Contains("年") &&
                normalizedDate.Contains("月") &&
                normalizedDate.Contains("日") &&
                SigningDatePlaceholderRegex.IsMatch(text.Trim()))
            {
                return normalizedDate;
            }

            return normalized;
        }

        /// <summary>
        /// Returns the index of the first line at or after startIndex that has the party label, or
        /// -1. A bare 甲 without 方 does not count.
        /// </summary>
        private static int FindPartyLine(
            IList<string> lines,
            string partyChar,
            int startIndex)
        {
            for (int index = Math.Max(0, startIndex); index < lines.Count; index++)
            {
                if (FindPartyMarkerIndex(lines[index], partyChar) >= 0)
                {
                    return index;
                }
            }
            return -1;
        }

        private static bool ContainsPartyMarker(string text)
        {
            return ContainsAnyPartyMarker(text, new[] { "甲", "乙", "丙", "丁" });
        }

        private static bool ContainsPartyMarker(string text, string partyChar)
        {
            return FindPartyMarkerIndex(text, partyChar) >= 0;
        }

        private static bool ContainsAnyPartyMarker(string text, string[] partyChars)
        {
            if (partyChars == null)
            {
                return false;
            }
            foreach (string partyChar in partyChars)
            {
                if (ContainsPartyMarker(text, partyChar))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a pattern for the character followed by 方 and an optional colon, allowing
        /// whitespace between them, as in "甲 方：". It returns where the character starts, or -1 for
        /// empty text or when there is no label.
        /// </summary>
        private static int FindPartyMarkerIndex(string text, string partyChar)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(partyChar))
            {
                return -1;
            }
            Match match = Regex.Match(
                text,
                Regex.Escape(partyChar) + @"\s*方\s*[：:]?");
            return match.Success ? match.Index : -1;
        }

        /// <summary>
        /// Joins party and contact labels written with spaces between their characters, so that
        /// later matching and display see one form, for example "联 系 人" becomes "联系人".
        /// </summary>
        private static string NormalizeKnownLabelSpacing(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            string result = text;
            result = Regex.Replace(result, @"甲\s+方", "甲方");
            result = Regex.Replace(result, @"乙\s+方", "乙方");
            result = Regex.Replace(result, @"丙\s+方", "丙方");
            result = Regex.Replace(result, @"丁\s+方", "丁方");
            result = Regex.Replace(result, @"联\s+系\s+人", "联系人");
            return result;
        }
    }
}
