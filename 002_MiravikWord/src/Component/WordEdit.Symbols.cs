/*
 * Lists a fixed table of special-symbol categories and inserts chosen symbols at the Word
 * selection. SplitSymbols cuts each category string into text elements, and both the category
 * listing and the keyword search use it, so a symbol made of several code units stays whole. The
 * two insert methods check their input and then call InsertAtSelection. InsertAtSelection works on
 * a duplicate of the selection range, places the text according to the mode, moves the caret after
 * it and releases the duplicate. UserDataManager keeps the recent-symbol list, and this code only
 * passes through to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miravik.Common;
using Miravik.Word.Common;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    public static partial class WordEdit
    {
        /// <summary>
        /// 特殊符号分类：分类名与该类的符号（每个字符一个符号）。
        /// </summary>
        private static readonly (string Name, string Symbols)[] SpecialSymbolCategories =
        {
            ("常用标点", "，。、；：？！“”‘’（）【】《》〈〉「」『』〔〕…—～·"),
            ("数学符号", "＋－×÷＝≠≈≡≤≥＜＞±∞∑∏√∫∮∠⊥∥∵∴∈∉⊂⊃∪∩∧∨°′″"),
            ("单位符号", "℃℉％‰㎜㎝㎞㎡㎎㎏㏄㎥㏕Ω№"),
            ("序号", "①②③④⑤⑥⑦⑧⑨⑩⑪⑫⑬⑭⑮⑯⑰⑱⑲⑳⑴⑵⑶⑷⑸⑹⑺⑻⑼⑽ⅠⅡⅢⅣⅤⅥⅦⅧⅨⅩ㈠㈡㈢㈣㈤㈥㈦㈧㈨㈩"),
            ("箭头", "←↑→↓↖↗↘↙↔↕⇐⇑⇒⇓⇔➔➜➤"),
            ("几何图形", "□■○●△▲▽▼◇◆☆★◎◯▪▫"),
            ("货币符号", "￥＄€£¢₩"),
            ("希腊字母", "αβγδεζηθικλμνξοπρστυφχψωΑΒΓΔΕΖΗΘΛΞΠΣΦΨΩ"),
            ("其他", "√×✓✔✗✘※§¶†‡♀♂☑☒")
        };

        /// <summary>
        /// 在选区插入一个符号：insertMode 为 replace 时替换选中内容，为 after 时插在选区之后，为 before 时插在选区之前。
        /// 光标移到插入内容之后。成功返回 true。
        /// </summary>
        public static bool InsertSpecialSymbol(string symbol, string insertMode)
        {
            // A null or empty symbol is rejected before Word is touched, so no empty insertion and
            // no caret move happens.
            if (string.IsNullOrEmpty(symbol))
            {
                return false;
            }

            return InsertAtSelection(symbol, insertMode);
        }

        /// <summary>
        /// 在选区插入多个符号，符号之间用 separator 连接；插入方式同 InsertSpecialSymbol。
        /// </summary>
        public static bool InsertMultipleSpecialSymbols(string[] symbols, string separator, string insertMode)
        {
            // A null or empty array returns false without touching Word. A single-element array
            // inserts just that symbol with no separator.
            if (symbols == null || symbols.Length == 0)
            {
                return false;
            }

            // A null separator is treated as empty. For example, {"①","②"} gives "①②" with null
            // and "①、②" with "、".
            return InsertAtSelection(string.Join(separator ?? string.Empty, symbols), insertMode);
        }

        /// <summary>
        /// 全部符号分类：[{ name, symbols: [..] }]。
        /// </summary>
        public static List<object> GetSpecialSymbolCategories()
        {
            // Each category becomes an anonymous object whose symbols list comes from
            // SplitSymbols. The list is rebuilt on every call, so callers get their own copy.
            return SpecialSymbolCategories
                .Select(c => (object)new { name = c.Name, symbols = SplitSymbols(c.Symbols) })
                .ToList();
        }

        /// <summary>
        /// 按关键词查找符号：关键词是分类名的一部分时返回该类全部符号，否则返回与关键词中任一字符相同的符号。
        /// 结果为 [{ symbol, category }]。
        /// </summary>
        public static List<object> SearchSpecialSymbols(string keyword)
        {
            var results = new List<object>();
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return results;
            }

            // The keyword is trimmed so surrounding spaces do not break the category-name test.
            string key = keyword.Trim();
            foreach (var category in SpecialSymbolCategories)
            {
                // This is a case-insensitive substring test on the category name. For example, key
                // "数学" matches "数学符号", so every symbol in that category is returned.
                bool categoryMatch = category.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
                foreach (string symbol in SplitSymbols(category.Symbols))
                {
                    // Otherwise a symbol is returned when it occurs inside the key, so key "≤≥"
                    // returns both symbols. √ and × appear in both 数学符号 and 其他, so each yields one
                    // entry per category.
                    if (categoryMatch || key.Contains(symbol))
                    {
                        results.Add(new { symbol, category = category.Name });
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// 记入最近使用的符号（与插入器共用用户数据中的最近使用列表）。
        /// </summary>
        public static void AddToRecentSymbols(string symbol, string category)
        {
            UserDataManager.AddRecentSymbol(symbol);
        }

        /// <summary>
        /// 最近使用的符号，最近的在前。
        /// </summary>
        public static List<string> GetRecentSymbols()
        {
            return UserDataManager.GetRecentSymbols();
        }

        /// <summary>
        /// Splitting by StringInfo text elements rather than by char keeps a surrogate pair or a
        /// base plus combining mark as one entry. An empty string gives an empty list.
        /// </summary>
        private static List<string> SplitSymbols(string symbols)
        {
            var list = new List<string>();
            var e = System.Globalization.StringInfo.GetTextElementEnumerator(symbols);
            while (e.MoveNext())
            {
                list.Add(e.GetTextElement());
            }
            return list;
        }

        /// <summary>
        /// Returns false when there is no document or the active document is protected, without
        /// showing any message. The user's selection changes only at the final Select.
        /// </summary>
        private static bool InsertAtSelection(string text, string insertMode)
        {
            var app = WordStaHandler.Instance.GetApplication();
            if (app == null || app.Documents.Count == 0)
            {
                return false;
            }

            if (app.ActiveDocument.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                return false;
            }

            Word.Selection selection = app.Selection;
            // Collapsing works on a duplicate, so the live selection is not disturbed if the
            // replacement fails.
            Word.Range range = selection.Range.Duplicate;
            try
            {
                // Any mode other than "after" or "before", including null and "replace", leaves
                // the range uncollapsed, so the text replaces the selected content. With only a
                // caret this amounts to inserting at the caret.
                if (insertMode == "after")
                {
                    range.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                }
                else if (insertMode == "before")
                {
                    range.Collapse(Word.WdCollapseDirection.wdCollapseStart);
                }

                if (!WordHelper.TryReplaceRangeText(range, text))
                {
                    return false;
                }

                // After a successful replacement the range spans the new text. Collapsing it to
                // its end and selecting it puts the caret right after the insertion; for example,
                // inserting "①、②" leaves the caret after ②.
                range.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                range.Select();
                return true;
            }
            finally
            {
                // The duplicate is released in finally, so this also happens on a false return or
                // an exception. The selection object itself is not released here.
                Release(range);
            }
        }
    }
}
