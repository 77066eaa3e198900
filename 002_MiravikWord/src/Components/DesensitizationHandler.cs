/*
 * Finds sensitive text in a Word document's body with regular expressions and holds the hits as a
 * shared preview for a later replace step. RefreshPreviewDict reads the body once and runs the
 * basic rules, then the review rules, through Scan. Both scans share one list of claimed spans. It
 * then swaps both result dictionaries and a document key in under Gate. Callers read copies
 * through GetPreviewDict and check IsPreviewForDocument before using the stored positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Miravik.Word.Component;

namespace Miravik.Word.Components
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 文档脱敏：扫描正文中的敏感信息，给出预览（基础项：手机号、身份证号、银行卡号、邮箱、座机、城市/区县名；
    /// 待复核项：“姓名：”后的人名），确认后由任务窗格按位置替换。
    /// 预览项的值为 (起点, 终点, 原文, 脱敏后文字)；城市名的脱敏值为标记 “XX_CITY”，替换时写作 “XX”。
    /// </summary>
    public static class DesensitizationHandler
    {
        private sealed class Rule
        {
            public string Label;
            public Regex Regex;
            public Func<string, string> Mask;
        }

        private static readonly Rule[] BasicRules =
        {
            new Rule { Label = "身份证号", Regex = new Regex(@"(?<!\d)\d{17}[\dXx](?!\d)"), Mask = v => v.Substring(0, 6) + new string('*', 8) + v.Substring(14) },
            new Rule { Label = "手机号", Regex = new Regex(@"(?<!\d)1[3-9]\d{9}(?!\d)"), Mask = v => v.Substring(0, 3) + "****" + v.Substring(7) },
            new Rule { Label = "银行卡号", Regex = new Regex(@"(?<!\d)\d{16,19}(?!\d)"), Mask = v => v.Substring(0, 4) + new string('*', v.Length - 8) + v.Substring(v.Length - 4) },
            new Rule { Label = "邮箱", Regex = new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}"), Mask = MaskEmail },
            new Rule { Label = "座机", Regex = new Regex(@"(?<!\d)0\d{2,3}-\d{7,8}(?!\d)"), Mask = v => v.Substring(0, v.Length - 4) + "****" },
            // 城市名不以标签、动词的末字开头（住址、家住、住在、所在地、现居、籍贯、来到、前往），免得吞掉地名前的一个字。
            new Rule { Label = "城市", Regex = new Regex(@"(?![址住在地居贯到往])[\u4e00-\u9fa5]{2,3}(?:省|市|区|县)"), Mask = v => "XX_CITY" },
        };

        /// <summary>
        /// A name is found only right after one of the listed labels and a full- or half-width
        /// colon. The lookbehind keeps the label out of the match, so 张三丰 masks to 张**.
        /// </summary>
        private static readonly Rule[] ReviewRules =
        {
            new Rule { Label = "人名", Regex = new Regex(@"(?<=(?:姓名|联系人|负责人|经办人|申请人)[:：]\s*)[\u4e00-\u9fa5]{2,4}"), Mask = v => v.Substring(0, 1) + new string('*', v.Length - 1) },
        };

        /// <summary>
        /// Gate guards the three fields below. The dictionaries are replaced whole rather than
        /// edited, so a copy taken under the lock is consistent.
        /// </summary>
        private static readonly object Gate = new object();
        private static Dictionary<string, Tuple<int, int, string, string>> _basicDict = new Dictionary<string, Tuple<int, int, string, string>>();
        private static Dictionary<string, Tuple<int, int, string, string>> _reviewDict = new Dictionary<string, Tuple<int, int, string, string>>();
        /// <summary>
        /// Holds the document name plus the body end position at the last refresh. It is null after
        /// ClearReviewDict, which makes IsPreviewForDocument return false.
        /// </summary>
        private static string _previewDocumentKey;

        /// <summary>
        /// 重新扫描文档正文，替换当前预览。
        /// </summary>
        public static void RefreshPreviewDict(Word.Document doc)
        {
            if (doc == null)
            {
                throw new ArgumentNullException(nameof(doc));
            }

            Word.Range content = doc.Content;
            // 单元格结束符在 Text 中读作 "\r\a"，在文档中只占一个位置；写作一个字符，使下标与位置一一对应。
            string text = (content.Text ?? string.Empty).Replace("\r\a", "\a");
            // Content.Start is added to each match index, so the stored start and end are document
            // positions rather than string indexes.
            int offset = content.Start;

            // Both scans share this list, so a review-rule match that overlaps an already found
            // basic item is skipped.
            var taken = new List<Tuple<int, int>>();
            var basic = Scan(text, offset, BasicRules, taken);
            var review = Scan(text, offset, ReviewRules, taken);

            // The scans run outside the lock and only the swap of all three fields is locked, so
            // readers see either the whole old preview or the whole new one.
            lock (Gate)
            {
                _basicDict = basic;
                _reviewDict = review;
                _previewDocumentKey = DocumentKey(doc);
            }
        }

        /// <summary>
        /// 当前预览（基础项, 待复核项）的副本。
        /// </summary>
        public static (Dictionary<string, Tuple<int, int, string, string>> basicDict, Dictionary<string, Tuple<int, int, string, string>> reviewDict) GetPreviewDict()
        {
            lock (Gate)
            {
                return (new Dictionary<string, Tuple<int, int, string, string>>(_basicDict),
                    new Dictionary<string, Tuple<int, int, string, string>>(_reviewDict));
            }
        }

        /// <summary>
        /// 当前预览是否由 doc 生成（同一文档，且正文长度未变）。
        /// </summary>
        public static bool IsPreviewForDocument(Word.Document doc)
        {
            lock (Gate)
            {
                return doc != null && _previewDocumentKey != null && _previewDocumentKey == DocumentKey(doc);
            }
        }

        public static void ClearBasicDict()
        {
            lock (Gate)
            {
                // The document key is kept, so IsPreviewForDocument can still be true while the
                // basic preview is empty.
                _basicDict = new Dictionary<string, Tuple<int, int, string, string>>();
            }
        }

        public static void ClearReviewDict()
        {
            lock (Gate)
            {
                _reviewDict = new Dictionary<string, Tuple<int, int, string, string>>();
                _previewDocumentKey = null;
            }
        }

        /// <summary>
        /// 清空全部页眉与页脚的内容（页眉页脚中的姓名、电话不在正文扫描范围内）。
        /// </summary>
        public static void RemoveHeadersAndFooters(Word.Document doc)
        {
            Cleaner.ClearHeadersAndFooters(doc);
        }

        /// <summary>
        /// 按规则顺序扫描；与已找到的匹配重叠的跳过（身份证号先于银行卡号）。
        /// 键为 “类别：原文”，同一原文再次出现时加 “（第 n 处）”。
        /// </summary>
        private static Dictionary<string, Tuple<int, int, string, string>> Scan(string text, int offset, Rule[] rules, List<Tuple<int, int>> taken)
        {
            var result = new Dictionary<string, Tuple<int, int, string, string>>();
            foreach (Rule rule in rules)
            {
                foreach (Match m in rule.Regex.Matches(text))
                {
                    int start = offset + m.Index;
                    int end = start + m.Length;
                    // Spans are half-open: [10,21) and [21,25) touch but do not overlap, so both
                    // are kept.
                    if (taken.Any(t => start < t.Item2 && end > t.Item1))
                    {
                        continue;
                    }

                    taken.Add(Tuple.Create(start, end));
                    string key = rule.Label + "：" + m.Value;
                    // A repeated value gets the first free suffix. The second occurrence of a
                    // phone number V is keyed 手机号：V（第2处）, and the third finds that key taken too
                    // and gets （第3处）.
                    for (int n = 2; result.ContainsKey(key); n++)
                    {
                        key = rule.Label + "：" + m.Value + "（第" + n + "处）";
                    }
                    result[key] = Tuple.Create(start, end, m.Value, rule.Mask(m.Value));
                }
            }
            return result;
        }

        private static string MaskEmail(string email)
        {
            int at = email.IndexOf('@');
            return email.Substring(0, 1) + "***" + email.Substring(at);
        }

        private static string DocumentKey(Word.Document doc)
        {
            Word.Range content = doc.Content;
            // Adding Content.End makes the key change whenever the body length changes, so a
            // preview taken before an insertion or deletion no longer matches.
            return (doc.FullName ?? doc.Name) + "|" + content.End;
        }
    }
}
