/*
 * Tells whether text contains a date in Chinese, numeric or English form by trying a fixed list of
 * regular expressions for each form. IsDate tests the requested forms in the order Chinese,
 * numeric, English and stops at the first hit. The list overload joins its strings with spaces and
 * tests the joined text once. No pattern is anchored, so a date anywhere inside the text counts.
 * The three logging flags are static and shared by all instances: each form is logged at most once
 * until ResetTaskDiagnostics clears them.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Miravik.Common
{
    /// <summary>
    /// 通用日期格式匹配器
    /// </summary>
    public sealed class DateMatcher
    {
        /// <summary>
        /// Each flag is set the first time its form matches with logging requested, and is cleared
        /// only by ResetTaskDiagnostics.
        /// </summary>
        private static bool _loggedChineseFormatThisTask;
        private static bool _loggedNumericFormatThisTask;
        private static bool _loggedEnglishFormatThisTask;

        /// <summary>
        /// 中文日期正则表达式
        /// </summary>
        private static readonly string[] ChineseDatePatterns = new[]
        {
            @"[一二三四五六七八九〇零]{4}年[一二三四五六七八九〇零\d]{1,2}月[一二三四五六七八九〇零\d]{1,2}日",
            @"\d{4}年\d{1,2}月\d{1,2}日",
            @"[一二三四五六七八九〇零]{4}年[一二三四五六七八九〇零\d]{1,2}月",
            @"\d{4}年\d{1,2}月",
            @"[一二三四五六七八九〇零]{4}年",
            @"\d{4}年"
        };

        /// <summary>
        /// 数字日期正则表达式
        /// </summary>
        private static readonly string[] NumericDatePatterns = new[]
        {
            @"\d{4}[-/.]\d{2}[-/.]\d{2}",
            @"\d{8}",
            @"\d{4}[-/.]\d{2}"
        };

        /// <summary>
        /// 英文日期正则表达式
        /// </summary>
        private static readonly string[] EnglishDatePatterns = new[]
        {
            @"(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec|January|February|March|April|May|June|July|August|September|October|November|December)\s+\d{1,2}[,]\s*\d{4}",
            @"\d{1,2}\s+(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec|January|February|March|April|May|June|July|August|September|October|November|December)\s+\d{4}",
            @"(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec|January|February|March|April|May|June|July|August|September|October|November|December)\s+\d{4}"
        };

        /// <summary>
        /// 判断字符串是否符合中文日期格式
        /// </summary>
        /// <param name="text">待判断的字符串</param>
        /// <returns>符合返回true，否则返回false</returns>
        public bool IsChineseDate(string text)
        {
            // Because the list contains a bare four-digit year followed by 年, text such as "2024年"
            // already counts; the longer patterns never change the result.
            return IsMatch(text, ChineseDatePatterns, RegexOptions.None);
        }

        /// <summary>
        /// 判断字符串是否符合数字日期格式
        /// </summary>
        /// <param name="text">待判断的字符串</param>
        /// <returns>符合返回true，否则返回false</returns>
        public bool IsNumericDate(string text)
        {
            // Any eight consecutive digits match, as do four digits, a separator and two more
            // digits, so "1234.56" counts as a date.
            return IsMatch(text, NumericDatePatterns, RegexOptions.None);
        }

        /// <summary>
        /// 判断字符串是否符合英文日期格式
        /// </summary>
        /// <param name="text">待判断的字符串</param>
        /// <returns>符合返回true，否则返回false</returns>
        public bool IsEnglishDate(string text)
        {
            // Matching ignores case, so "may 2024" matches the month-and-year pattern; the
            // month-first full form requires a comma after the day.
            return IsMatch(text, EnglishDatePatterns, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// 判断字符串是否符合日期格式
        /// </summary>
        /// <param name="text">待判断的字符串</param>
        /// <param name="matchTypes">日期匹配类型（默认匹配所有类型）</param>
        /// <returns>符合返回true，否则返回false</returns>
        public bool IsDate(string text, DateMatchType matchTypes = DateMatchType.All, bool logMatchedFormatDiagnostic = false)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // The order of the forms matters only for which message is logged: text matching both
            // the Chinese and the numeric form logs the Chinese message.
            if (matchTypes.HasFlag(DateMatchType.Chinese) && IsChineseDate(text))
            {
                // A message is written only when the caller asks for it and the shared flag is
                // still unset, so repeated matches within one task log once per form.
                if (logMatchedFormatDiagnostic && !_loggedChineseFormatThisTask)
                {
                    LogHelper.Info("[DateMatcher] 匹配到中文日期");
                    _loggedChineseFormatThisTask = true;
                }
                return true;
            }
            if (matchTypes.HasFlag(DateMatchType.Numeric) && IsNumericDate(text))
            {
                if (logMatchedFormatDiagnostic && !_loggedNumericFormatThisTask)
                {
                    LogHelper.Info("[DateMatcher] 匹配到数字日期");
                    _loggedNumericFormatThisTask = true;
                }
                return true;
            }
            if (matchTypes.HasFlag(DateMatchType.English) && IsEnglishDate(text))
            {
                if (logMatchedFormatDiagnostic && !_loggedEnglishFormatThisTask)
                {
                    LogHelper.Info("[DateMatcher] 匹配到英文日期");
                    _loggedEnglishFormatThisTask = true;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Call this at the start of each task so that the once-per-form messages can appear again.
        /// </summary>
        public static void ResetTaskDiagnostics()
        {
            _loggedChineseFormatThisTask = false;
            _loggedNumericFormatThisTask = false;
            _loggedEnglishFormatThisTask = false;
        }

        /// <summary>
        /// 判断字符串列表是否符合日期格式（连接后判断）
        /// </summary>
        /// <param name="texts">待判断的字符串列表</param>
        /// <param name="matchTypes">日期匹配类型（默认匹配中文和数字，不匹配英文）</param>
        /// <returns>符合返回true，否则返回false</returns>
        public bool IsDate(System.Collections.Generic.IEnumerable<string> texts, DateMatchType matchTypes = DateMatchType.ChineseAndNumeric, bool logMatchedFormatDiagnostic = false)
        {
            // An empty sequence returns false before joining; null elements join as empty strings,
            // so all-null input fails the blank check in the string overload.
            if (texts == null || !texts.Any())
                return false;

            // Joining with spaces lets the English patterns, which allow whitespace, span items
            // such as "May" and "2024" when the English form is requested; the default set leaves
            // English out.
            var combinedText = string.Join(" ", texts);
            return IsDate(combinedText, matchTypes, logMatchedFormatDiagnostic);
        }

        /// <summary>
        /// 使用指定的正则表达式模式匹配文本
        /// </summary>
        /// <param name="text">待匹配的文本</param>
        /// <param name="patterns">正则表达式模式列表</param>
        /// <param name="options">正则表达式选项</param>
        /// <returns>匹配成功返回true，否则返回false</returns>
        private bool IsMatch(string text, string[] patterns, RegexOptions options)
        {
            // Returns false for blank text or an empty pattern list; the first matching pattern
            // ends the search.
            if (string.IsNullOrWhiteSpace(text) || patterns == null || patterns.Length == 0)
                return false;

            foreach (var pattern in patterns)
            {
                if (Regex.IsMatch(text, pattern, options))
                    return true;
            }

            return false;
        }
    }
}
