/*
 * Converts number, percentage, date and money notations in the active Word document, each as a
 * preview that returns samples without editing and as an operation that rewrites text. Every
 * operation picks a compiled regex, limits it to the selection or the whole content through
 * GetSelectionOrContent, and hands a per-match converter to ReplaceMatchesInRange or
 * CollectMatches. Converters return null for a match they cannot convert, and the previews drop
 * those matches. The percentage tools also work cell by cell when whole table cells are selected.
 * Range and cell COM objects taken here are released in finally blocks, and the edits run inside a
 * named WithUndo step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Word.Common;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    public static partial class WordEdit
    {
        /// <summary>预览最多列出的数值个数。</summary>
        private const int PreviewLimit = 20;

        /// <summary>
        /// Matches a number that may be negative and may have thousands groups and decimals, but is
        /// not part of a longer number and not followed by a percent sign. The lookahead skips over
        /// digits and dots, so in "12.5%" none of "12.5", "12" or "1" is taken.
        /// </summary>
        private static readonly Regex PlainNumberRegex = new Regex(@"(?<![\d.])-?\d+(?:,\d{3})*(?:\.\d+)?(?![\d.]*[%％])", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 captures the number in front of an ASCII or full-width percent sign, with
        /// optional whitespace between them.
        /// </summary>
        private static readonly Regex PercentNumberRegex = new Regex(@"(?<![\d.])(-?\d+(?:,\d{3})*(?:\.\d+)?)\s*[%％]", RegexOptions.Compiled);
        /// <summary>
        /// Groups 1–3 are year, month and day, separated by 年/月, a hyphen, a slash or a dot, with
        /// an optional trailing 日. The digit lookarounds keep the year and day from being cut out
        /// of longer digit runs.
        /// </summary>
        private static readonly Regex DateRegex = new Regex(@"(?<!\d)(\d{4})\s*(?:年|-|/|\.)\s*(\d{1,2})\s*(?:月|-|/|\.)\s*(\d{1,2})\s*日?(?!\d)", RegexOptions.Compiled);
        /// <summary>
        /// Indexed by digit value, so ChineseDigits[3] is 三 and index 0 is 〇.
        /// </summary>
        private const string ChineseDigits = "〇一二三四五六七八九";

        #region 百分比转换

        /// <summary>
        /// 百分比转换（无界面）：mode 为 number2percent 时把数值乘/除 100 后加上符号，为 percent2number 时去掉百分号后乘/除 100。
        /// divideBy100 为 true 时除以 100，否则乘以 100；position 为 before 时在数值前加 prefix，为 after 时在数值后加 suffix。
        /// 选中了完整单元格时逐格转换，否则转换选区（无选区时全文）中的数值。返回 { success, message }。
        /// </summary>
        public static Task<JToken> ConvertToPercentageNoUiAsync(string mode, string position, string prefix, string suffix,
            int decimalPlaces, bool divideBy100, bool showMessage = false, bool invokeOnSta = true)
        {
            return RunNoUi(invokeOnSta, () =>
            {
                var app = GetEditableApplication(out string error);
                if (app == null)
                {
                    return Result(false, error, showMessage);
                }

                // Any mode other than "percent2number", including null, converts numbers to
                // percentages.
                bool toPercent = mode != "percent2number";
                Regex regex = toPercent ? PlainNumberRegex : PercentNumberRegex;
                Func<string, string> convert = text => ConvertPercentageText(text, toPercent, position, prefix, suffix, decimalPlaces, divideBy100);
                int count = 0;

                // When whole cells are selected, only those cells are converted and the rest of
                // the selection is ignored.
                List<Word.Cell> cells = WordHelper.GetCompleteSelectedTableCells(app.Selection);
                try
                {
                    WithUndo(app, "百分比转换", () =>
                    {
                        if (cells.Count > 0)
                        {
                            foreach (Word.Cell cell in cells)
                            {
                                // Cell text ends with Word's end-of-cell marks. They are trimmed
                                // here so the regex can be required to cover the whole remaining
                                // text.
                                string cellText = (cell.Range.Text ?? string.Empty).TrimEnd('\r', '\a').Trim();
                                Match m = regex.Match(cellText);
                                // A cell is converted only when its whole text is one number, so a
                                // cell holding "12 apples" is left as it is.
                                if (!m.Success || m.Length != cellText.Length)
                                {
                                    continue;
                                }

                                string converted = convert(m.Value);
                                if (converted != null && WordHelper.TryReplaceCellText(cell, converted))
                                {
                                    count++;
                                }
                            }
                        }
                        else
                        {
                            Word.Range scope = GetSelectionOrContent(app);
                            count = ReplaceMatchesInRange(app.ActiveDocument, scope, regex, m => convert(m.Value));
                        }
                    });
                }
                finally
                {
                    // Cells returned by GetCompleteSelectedTableCells are released here even if
                    // the undo action throws.
                    WordHelper.ReleaseOwnedTableCells(cells);
                }

                // A run that changes nothing is reported as a failure, with a message naming what
                // was searched for.
                return count > 0
                    ? Result(true, $"百分比转换完成，共转换 {count} 处。", showMessage)
                    : Result(false, toPercent ? "未找到可转换的数值。" : "未找到带百分号的数值。", showMessage);
            });
        }

        /// <summary>
        /// 百分比转换预览：选区（无选区时全文）中前若干个数值的 { original, converted }。
        /// </summary>
        public static List<object> GetPercentageConversionPreview(string mode, string position, string prefix, string suffix,
            int decimalPlaces, bool divideBy100)
        {
            var result = new List<object>();
            var app = WordStaHandler.Instance.GetApplication();
            if (app == null || app.Documents.Count == 0)
            {
                return result;
            }

            bool toPercent = mode != "percent2number";
            Regex regex = toPercent ? PlainNumberRegex : PercentNumberRegex;
            // Like the conversion: selected whole cells are previewed cell by cell.
            foreach (Word.Cell cell in WordHelper.GetCompleteSelectedTableCells(app.Selection))
            {
                // Same trimming and whole-text rule as the conversion, so the preview rows match
                // the cells that would really change.
                string cellText = (cell.Range.Text ?? string.Empty).TrimEnd('\r', '\a').Trim();
                Match m = regex.Match(cellText);
                // Once PreviewLimit rows exist, further cells are still visited but add nothing.
                string converted = m.Success && m.Length == cellText.Length && result.Count < PreviewLimit
                    ? ConvertPercentageText(cellText, toPercent, position, prefix, suffix, decimalPlaces, divideBy100) : null;
                if (converted != null)
                {
                    result.Add(new { original = cellText, converted });
                }
            }
            // The document scan is a fallback, used only when no cell gave a preview row.
            if (result.Count > 0)
            {
                return result;
            }

            Word.Range scope = GetSelectionOrContent(app);
            try
            {
                // CollectMatches stops at PreviewLimit matches, and matches that fail to convert
                // are dropped afterwards, so the preview can hold fewer than 20 rows.
                foreach (Match m in CollectMatches(app.ActiveDocument, scope, regex, PreviewLimit))
                {
                    string converted = ConvertPercentageText(m.Value, toPercent, position, prefix, suffix, decimalPlaces, divideBy100);
                    if (converted != null)
                    {
                        result.Add(new { original = m.Value, converted });
                    }
                }
            }
            finally
            {
                Release(scope);
            }

            return result;
        }

        /// <summary>
        /// 转换一处数值文字；无法解析时返回 null。
        /// </summary>
        internal static string ConvertPercentageText(string text, bool toPercent, string position, string prefix, string suffix,
            int decimalPlaces, bool divideBy100)
        {
            // Commas and both percent signs are stripped before parsing, so "1,234" and "45％"
            // reach TryParse as "1234" and "45". The invariant culture keeps '.' as the decimal
            // point whatever Word's locale is.
            string digits = (text ?? string.Empty).Replace(",", string.Empty).Replace("%", string.Empty).Replace("％", string.Empty).Trim();
            if (!decimal.TryParse(digits, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
            {
                return null;
            }

            // Example: "0.125" with divideBy100 false becomes 12.5; "45%" with divideBy100 true
            // becomes 0.45.
            value = divideBy100 ? value / 100m : value * 100m;
            // decimalPlaces is clamped to 0–15 for both the rounding and the F format. With 1
            // place, 12.5 stays "12.5"; with 0 places it rounds away from zero to "13".
            string number = Math.Round(value, Math.Max(0, Math.Min(15, decimalPlaces)), MidpointRounding.AwayFromZero)
                .ToString("F" + Math.Max(0, Math.Min(15, decimalPlaces)), CultureInfo.InvariantCulture);
            if (!toPercent)
            {
                // Converting back to a plain number adds neither a prefix nor a suffix.
                return number;
            }

            // Only the exact string "before" puts the prefix in front; anything else appends the
            // suffix. A null suffix falls back to "%", and a null prefix becomes empty.
            return position == "before"
                ? (prefix ?? string.Empty) + number
                : number + (suffix ?? "%");
        }

        #endregion

        #region 日期大写

        /// <summary>
        /// 日期转大写预览：{ success, data: [{ original, converted }] }。
        /// </summary>
        public static JToken PreviewDateConversion(string zeroFormat)
        {
            try
            {
                return JToken.FromObject(new { success = true, data = GetDateConversionPreview(zeroFormat) });
            }
            catch (Exception ex)
            {
                // Any exception while reading the document becomes { success = false, message }
                // instead of reaching the caller.
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 选区（无选区时全文）中前若干个日期及其大写写法。
        /// </summary>
        public static List<object> GetDateConversionPreview(string zeroFormat)
        {
            var result = new List<object>();
            var app = WordStaHandler.Instance.GetApplication();
            if (app == null || app.Documents.Count == 0)
            {
                return result;
            }

            // The zero character is resolved once and reused for every match.
            char zero = ResolveZeroChar(zeroFormat);
            Word.Range scope = GetSelectionOrContent(app);
            try
            {
                foreach (Match m in CollectMatches(app.ActiveDocument, scope, DateRegex, PreviewLimit))
                {
                    string converted = ConvertDateMatch(m, zero);
                    if (converted != null)
                    {
                        result.Add(new { original = m.Value, converted });
                    }
                }
            }
            finally
            {
                Release(scope);
            }

            return result;
        }

        /// <summary>
        /// 把选区（无选区时全文）中的日期写成中文大写，如 2024年3月15日 → 二〇二四年三月十五日；
        /// zeroFormat 决定年份中的 0 写作“〇”还是“零”。返回 { success, message }。
        /// </summary>
        public static Task<JToken> ConvertDateToUppercaseNoUiAsync(string zeroFormat, bool showMessage = false, bool invokeOnSta = true)
        {
            return RunNoUi(invokeOnSta, () =>
            {
                var app = GetEditableApplication(out string error);
                if (app == null)
                {
                    return Result(false, error, showMessage);
                }

                char zero = ResolveZeroChar(zeroFormat);
                int count = 0;
                // scope is released after the undo action, even if it throws.
                Word.Range scope = GetSelectionOrContent(app);
                try
                {
                    WithUndo(app, "日期转大写", () =>
                    {
                        count = ReplaceMatchesInRange(app.ActiveDocument, scope, DateRegex, m => ConvertDateMatch(m, zero));
                    });
                }
                finally
                {
                    Release(scope);
                }

                return count > 0
                    ? Result(true, $"日期大写转换完成，共转换 {count} 处。", showMessage)
                    : Result(false, "未找到可转换的日期。", showMessage);
            });
        }

        /// <summary>
        /// zeroFormat 取第一个选项（如 "零|〇" 取“零”）；含“〇”而不含“零”时为“〇”。
        /// </summary>
        private static char ResolveZeroChar(string zeroFormat)
        {
            // Only the text before the first '|' counts. "〇|零" gives 〇, while "零|〇", null or any
            // other first option gives 零.
            string first = (zeroFormat ?? "零").Split('|')[0].Trim();
            return first == "〇" ? '〇' : '零';
        }

        private static string ConvertDateMatch(Match m, char zero)
        {
            int month = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            int day = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // Month 13 or day 0 returns null, so that date stays as written; day 31 is accepted
            // for every month.
            if (month < 1 || month > 12 || day < 1 || day > 31)
            {
                return null;
            }

            var year = new StringBuilder();
            foreach (char c in m.Groups[1].Value)
            {
                // Each year digit is mapped on its own: "2024" becomes 二〇二四, or 二零二四 when zero is
                // 零.
                year.Append(c == '0' ? zero : ChineseDigits[c - '0']);
            }

            // For 2024-3-15 with 〇 this yields 二〇二四年三月十五日.
            return year + "年" + ChineseSmallNumber(month) + "月" + ChineseSmallNumber(day) + "日";
        }

        /// <summary>1–99 的中文小写读法：10 → 十，15 → 十五，21 → 二十一。</summary>
        private static string ChineseSmallNumber(int n)
        {
            // Callers pass 1–31; a value below 10 is a single digit.
            if (n < 10)
            {
                return ChineseDigits[n].ToString();
            }

            int tens = n / 10;
            int ones = n % 10;
            // Example: 10 gives tens 1 and ones 0, so "十"; 21 gives 二 + 十 + 一; 30 gives 三十. For
            // 10–19 the leading 一 is left off.
            return (tens == 1 ? string.Empty : ChineseDigits[tens].ToString()) + "十" + (ones == 0 ? string.Empty : ChineseDigits[ones].ToString());
        }

        #endregion

        #region 金额大写

        /// <summary>
        /// An unsigned number with thousands groups and decimals, not inside a longer run of digits
        /// and dots.
        /// </summary>
        private static readonly Regex AmountNumberRegex = new Regex(@"(?<![\d.])\d+(?:,\d{3})*(?:\.\d+)?(?![\d.])", RegexOptions.Compiled);
        /// <summary>
        /// An optional ¥/￥ before the number and an optional 万元/元 after it are captured as named
        /// groups. Both are optional, so bare numbers also match; ConvertAmountMatch filters them
        /// out.
        /// </summary>
        private static readonly Regex AmountWithUnitRegex = new Regex(@"(?:(?<pre>[¥￥])\s*)?(?<![\d.])(?<num>\d+(?:,\d{3})*(?:\.\d+)?)(?![\d.])(?:\s*(?<unit>万元|元))?", RegexOptions.Compiled);
        /// <summary>
        /// An upper-case amount ending in 元 or 圆, with optional 角 and 分 digits and an optional 整.
        /// </summary>
        private static readonly Regex UpperAmountRegex = new Regex(@"[零壹贰叁肆伍陆柒捌玖拾佰仟万亿]+[元圆](?:[零壹贰叁肆伍陆柒捌玖]角)?(?:[零壹贰叁肆伍陆柒捌玖]分)?整?", RegexOptions.Compiled);
        /// <summary>
        /// Needs at least two upper-case numeral characters, so a lone 零 or 壹 in ordinary text is
        /// not taken, followed by an optional 点 fraction.
        /// </summary>
        private static readonly Regex UpperNumberRegex = new Regex(@"[零壹贰叁肆伍陆柒捌玖拾佰仟万亿]{2,}(?:点[零壹贰叁肆伍陆柒捌玖]+)?", RegexOptions.Compiled);
        private const string UpperDigits = "零壹贰叁肆伍陆柒捌玖";

        /// <summary>
        /// 金额转换：conversionType 为 numberToUpper 时把数字转为大写（isAmount 时为人民币金额写法，language 为 en 时为英文），
        /// 为 upperToNumber 时把大写金额/数字转回阿拉伯数字。mode 为 insert 时把结果加上 prefix/suffix 插在原文前（position = before）
        /// 或后，为 replace 时替换原文。onlyWithUnit 时只处理带 ¥/元/万元 的数值。处理选区（无选区时全文），返回处理处数。
        /// 调用方已在 STA 线程并建立撤销记录。
        /// </summary>
        public static int ConvertAmountInDocument(string conversionType, string language, string mode, string position,
            string prefix, string suffix, bool onlyWithUnit, bool isAmount)
        {
            var app = WordStaHandler.Instance.GetApplication();
            if (app == null || app.Documents.Count == 0)
            {
                // Unlike the NoUi methods, a missing application or document is reported by
                // throwing.
                throw new InvalidOperationException("Word 应用程序或文档未初始化");
            }

            Word.Range scope = GetSelectionOrContent(app);
            try
            {
                Regex regex = SelectAmountRegex(conversionType, onlyWithUnit, isAmount);
                // The replacement applies to m.Value, which for AmountWithUnitRegex includes the ¥
                // sign and the unit, so replace mode swaps them out together with the number.
                return ReplaceMatchesInRange(app.ActiveDocument, scope, regex,
                    m => ApplyAmountMode(m.Value, ConvertAmountMatch(m, conversionType, language, onlyWithUnit, isAmount), mode, position, prefix, suffix));
            }
            finally
            {
                Release(scope);
            }
        }

        /// <summary>
        /// 按当前参数转换页面给出的示例数值（不改文档），与 originals 一一对应；不能转换的项为空字符串。
        /// </summary>
        public static List<string> GetConversionPreviewForSamples(List<string> originals, string conversionType, string language,
            string mode, string position, string prefix, string suffix, bool onlyWithUnit, bool isAmount)
        {
            var result = new List<string>();
            Regex regex = SelectAmountRegex(conversionType, onlyWithUnit, isAmount);
            // A null list gives an empty result; each output slot lines up with one input slot.
            foreach (string original in originals ?? new List<string>())
            {
                string text = original ?? string.Empty;
                // Only the first match within each sample is converted.
                Match m = regex.Match(text);
                string converted = m.Success ? ConvertAmountMatch(m, conversionType, language, onlyWithUnit, isAmount) : null;
                // ApplyAmountMode receives m.Value, not the whole sample, so text around the match
                // is not carried into the output.
                result.Add(converted == null ? string.Empty : ApplyAmountMode(m.Value, converted, mode, position, prefix, suffix));
            }
            return result;
        }

        private static Regex SelectAmountRegex(string conversionType, bool onlyWithUnit, bool isAmount)
        {
            // Only the exact string "upperToNumber" selects the reverse direction; everything else
            // converts digits to words.
            if (conversionType == "upperToNumber")
            {
                return isAmount ? UpperAmountRegex : UpperNumberRegex;
            }
            return onlyWithUnit ? AmountWithUnitRegex : AmountNumberRegex;
        }

        /// <summary>转换一处匹配；不满足条件（如只处理带单位而没有单位）时返回 null。</summary>
        private static string ConvertAmountMatch(Match m, string conversionType, string language, bool onlyWithUnit, bool isAmount)
        {
            try
            {
                if (conversionType == "upperToNumber")
                {
                    return isAmount ? ParseUpperAmount(m.Value) : ParseUpperNumber(m.Value);
                }

                string number = m.Value;
                if (onlyWithUnit)
                {
                    // With onlyWithUnit the regex also matches bare numbers, and those are
                    // rejected here.
                    bool hasUnit = m.Groups["pre"].Success || m.Groups["unit"].Success;
                    if (!hasUnit)
                    {
                        return null;
                    }
                    // Only the digits are converted; the currency sign and the unit are left out
                    // of the words.
                    number = m.Groups["num"].Value;
                    if (m.Groups["unit"].Value == "万元")
                    {
                        // "3万元" becomes 3 × 10000 = "30000" before conversion, so the words name
                        // the full yuan amount.
                        number = (decimal.Parse(number.Replace(",", string.Empty), CultureInfo.InvariantCulture) * 10000m).ToString(CultureInfo.InvariantCulture);
                    }
                }

                number = number.Replace(",", string.Empty);
                if (language == "en")
                {
                    // isAmount selects the currency wording; otherwise RMBHelper gives plain
                    // number words.
                    return isAmount ? ToEnglishAmount(number) : RMBHelper.GetEnString(number);
                }
                return isAmount ? ToChineseAmount(number) : RMBHelper.GetCnString(number);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                return null;
            }
        }

        /// <summary>insert：按位置把 prefix+结果+suffix 接在原文前或后；replace：结果替换原文。</summary>
        private static string ApplyAmountMode(string original, string converted, string mode, string position, string prefix, string suffix)
        {
            // Null passes through, so a skipped match stays skipped in both modes.
            if (converted == null)
            {
                return null;
            }

            if (mode == "replace")
            {
                return converted;
            }

            string inserted = (prefix ?? string.Empty) + converted + (suffix ?? string.Empty);
            // Example: mode insert, position "after", prefix "（" and suffix "）" turn "100" into
            // "100（" + converted + "）".
            return position == "before" ? inserted + original : original + inserted;
        }

        /// <summary>人民币大写金额：1234.5 → 壹仟贰佰叁拾肆元伍角；100 → 壹佰元整。</summary>
        internal static string ToChineseAmount(string number)
        {
            // The value is rounded to cents, half away from zero, before being split into yuan, 角
            // and 分: 1234.567 becomes 1234.57.
            decimal value = Math.Round(decimal.Parse(number, NumberStyles.Number, CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero);
            bool negative = value < 0;
            value = Math.Abs(value);
            decimal integer = Math.Floor(value);
            // After rounding, cents is 0–99. For example, 1234.57 gives integer 1234, cents 57,
            // jiao 5 and fen 7.
            int cents = (int)((value - integer) * 100m);
            int jiao = cents / 10;
            int fen = cents % 10;

            var sb = new StringBuilder(negative ? "负" : string.Empty);
            if (integer > 0)
            {
                // The integer part is spelled by RMBHelper.GetCnString; a zero integer part writes
                // no 元 here.
                sb.Append(RMBHelper.GetCnString(integer.ToString(CultureInfo.InvariantCulture))).Append('元');
            }

            if (jiao == 0 && fen == 0)
            {
                // 0 or 0.00 gives 零元整.
                if (integer == 0)
                {
                    sb.Append("零元");
                }
                return sb.Append('整').ToString();
            }

            if (jiao > 0)
            {
                sb.Append(UpperDigits[jiao]).Append('角');
            }
            else if (integer > 0)
            {
                // A zero 角 between yuan and 分 is written as 零, so 1200.05 ends in 元零伍分. With no
                // yuan, 0.05 gives just 伍分.
                sb.Append('零');
            }

            if (fen > 0)
            {
                sb.Append(UpperDigits[fen]).Append('分');
            }
            else
            {
                // When 分 is zero, 整 closes the amount, so 1234.5 ends in 元伍角整.
                sb.Append('整');
            }
            return sb.ToString();
        }

        /// <summary>英文金额：1234.56 → One Thousand Two Hundred Thirty-Four and Cents Fifty-Six Only。</summary>
        private static string ToEnglishAmount(string number)
        {
            decimal value = Math.Round(decimal.Parse(number, NumberStyles.Number, CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero);
            // The sign is removed for spelling and written as "Minus "; a zero integer part is
            // still spelled by GetEnString.
            decimal integer = Math.Floor(Math.Abs(value));
            int cents = (int)((Math.Abs(value) - integer) * 100m);
            string words = (value < 0 ? "Minus " : string.Empty) + RMBHelper.GetEnString(integer.ToString(CultureInfo.InvariantCulture));
            if (cents > 0)
            {
                // Cents are spelled as a whole number after "and Cents". No cents part is added
                // when cents rounds to 0.
                words += " and Cents " + RMBHelper.GetEnString(cents.ToString(CultureInfo.InvariantCulture));
            }
            return words + " Only";
        }

        /// <summary>壹仟贰佰叁拾肆元伍角陆分 → 1234.56。</summary>
        internal static string ParseUpperAmount(string text)
        {
            // A trailing 整 is removed first, so only 角/分 pairs remain after the unit.
            text = text.TrimEnd('整');
            // Text before the first 元 or 圆 is the integer part; text after it holds the 角/分 pairs.
            int unitIndex = text.IndexOfAny(new[] { '元', '圆' });
            string integerPart = unitIndex >= 0 ? text.Substring(0, unitIndex) : text;
            string rest = unitIndex >= 0 ? text.Substring(unitIndex + 1) : string.Empty;
            long integer = integerPart.Length == 0 ? 0 : RMBHelper.ConvertChineseNumberToLong(integerPart);

            int jiao = 0;
            int fen = 0;
            // Each upper digit directly followed by 角 or 分 sets that place. In "元零伍分", 零 is
            // followed by 伍, so it sets nothing.
            for (int i = 0; i + 1 < rest.Length; i++)
            {
                int digit = UpperDigits.IndexOf(rest[i]);
                if (digit < 0)
                {
                    continue;
                }
                if (rest[i + 1] == '角') jiao = digit;
                if (rest[i + 1] == '分') fen = digit;
            }

            decimal value = integer + jiao / 10m + fen / 100m;
            // Whole amounts print without decimals (壹佰元整 gives "100"); any 角 or 分 forces two
            // places (壹佰元伍角 gives "100.50").
            return value.ToString(jiao == 0 && fen == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>壹佰贰拾叁点肆伍 → 123.45。</summary>
        private static string ParseUpperNumber(string text)
        {
            // Text before 点 goes to RMBHelper.ConvertChineseNumberToLong; characters after it are
            // read one by one as digits.
            int dot = text.IndexOf('点');
            string integerPart = dot >= 0 ? text.Substring(0, dot) : text;
            long integer = RMBHelper.ConvertChineseNumberToLong(integerPart);
            if (dot < 0)
            {
                return integer.ToString(CultureInfo.InvariantCulture);
            }

            var fraction = new StringBuilder();
            foreach (char c in text.Substring(dot + 1))
            {
                int digit = UpperDigits.IndexOf(c);
                if (digit >= 0)
                {
                    // Each digit is written from its index in UpperDigits, so 肆伍 gives "45";
                    // characters not in UpperDigits are ignored.
                    fraction.Append((char)('0' + digit));
                }
            }
            return integer.ToString(CultureInfo.InvariantCulture) + (fraction.Length > 0 ? "." + fraction : string.Empty);
        }

        #endregion
    }
}
