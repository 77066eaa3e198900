/*
 * Finds, creates and restarts multi-level numbering for Word headings, recognizing a heading by
 * its localized style name "标题 N". AddDocListByLevel reuses a list already attached to a heading
 * of the requested level, or applies a new outline template to the first such heading.
 * ShouldResetNumbering walks backward over earlier paragraphs to decide whether a heading starts a
 * new run. SetRangeForParagraphNumbering then restarts numbering at a given paragraph.
 */
using System;
using Miravik.Common;

namespace Miravik.Word.Common
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 文档列表（多级编号）的查找、创建与重新编号。列表按名称 “miravik_{级别}” 识别。
    /// </summary>
    public static class DocHelper
    {
        /// <summary>
        /// 文档中是否已有名为 listName 的列表。
        /// </summary>
        public static bool DocListExists(Word.Document doc, string listName)
        {
            if (doc == null || string.IsNullOrEmpty(listName))
            {
                return false;
            }

            try
            {
                // Any exception from the lookup by name, including one for an unknown name, is
                // reported as false.
                return doc.Lists[listName] != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 取得 level 级标题（样式“标题 {level}”）所在的列表：已有编号的标题段落直接取其列表；
        /// 否则新建名为 miravik_{level} 的多级列表模板套用到第一个该级标题上。没有该级标题时返回 null。
        /// callerName 只用于日志。
        /// </summary>
        public static Word.List AddDocListByLevel(Word.Document doc, string callerName, int level)
        {
            if (doc == null)
            {
                return null;
            }

            string styleName = $"标题 {level}";
            Word.Paragraph first = null;
            // Returns the list of the first matching heading that has one, even when earlier
            // headings of that level have none. The earliest matching heading is remembered as the
            // target for a new list.
            foreach (Word.Paragraph paragraph in doc.Paragraphs)
            {
                if (!(paragraph.Range.Style is Word.Style style) || style.NameLocal != styleName)
                {
                    continue;
                }

                Word.List existing = paragraph.Range.ListFormat.List;
                if (existing != null)
                {
                    return existing;
                }

                if (first == null)
                {
                    first = paragraph;
                }
            }

            if (first == null)
            {
                LogHelper.Warning($"{callerName}：文档中没有“{styleName}”段落，无法建立第 {level} 级列表。");
                return null;
            }

            // Example: level 2 looks for style "标题 2" and creates an outline-numbered template
            // named miravik_2, applied at list level 2 to the whole list that the first such
            // heading belongs to.
            Word.ListTemplate template = doc.ListTemplates.Add(true, $"miravik_{level}");
            Word.ListFormat listFormat = first.Range.ListFormat;
            listFormat.ApplyListTemplateWithLevel(template, false, Word.WdListApplyTo.wdListApplyToWholeList,
                Word.WdDefaultListBehavior.wdWord10ListBehavior, level);
            LogHelper.Info($"{callerName}：已为第 {level} 级标题建立列表 miravik_{level}");
            return listFormat.List;
        }

        /// <summary>
        /// 该标题段落是否应从 1 重新编号：向前找到同级标题，且两者之间出现过更高级别（级别数更小）的标题。
        /// </summary>
        public static bool ShouldResetNumbering(Word.Paragraph paragraph, Word.Document doc, int level)
        {
            // Level 1 has no higher heading level, so it never resets; a null paragraph or
            // document also returns false.
            if (paragraph == null || doc == null || level < 2)
            {
                return false;
            }

            // Covers everything from the document start up to this paragraph, scanned from its
            // last paragraph backward. Example: for headings 2, 1, 2 the scan from the last 2
            // meets the 1 and then the 2, so it returns true. For 2, 2 it returns false. With no
            // earlier heading of the same level the result is false.
            Word.Paragraphs before = doc.Range(0, paragraph.Range.Start).Paragraphs;
            bool higherSeen = false;
            for (int i = before.Count; i >= 1; i--)
            {
                int previousLevel = HeadingLevel(before[i]);
                if (previousLevel == level)
                {
                    return higherSeen;
                }
                if (previousLevel > 0 && previousLevel < level)
                {
                    higherSeen = true;
                }
            }
            return false;
        }

        /// <summary>
        /// 从该段落起重新开始编号（沿用其列表模板与级别）。
        /// </summary>
        public static void SetRangeForParagraphNumbering(Word.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return;
            }

            Word.ListFormat listFormat = paragraph.Range.ListFormat;
            Word.ListTemplate template = listFormat.ListTemplate;
            if (template == null)
            {
                return;
            }

            // Applying the paragraph's own template with continuePrevious false from this point
            // forward restarts the count here, at the paragraph's current list level.
            listFormat.ApplyListTemplateWithLevel(template, false, Word.WdListApplyTo.wdListApplyToThisPointForward,
                Word.WdDefaultListBehavior.wdWord10ListBehavior, listFormat.ListLevelNumber);
        }

        /// <summary>段落的标题级别（样式“标题 N”），非标题为 0。</summary>
        private static int HeadingLevel(Word.Paragraph paragraph)
        {
            try
            {
                // Substring(3) skips the prefix "标题 ", so "标题 3" gives 3. A non-numeric suffix, a
                // non-heading style or a failed read gives 0.
                if (paragraph.Range.Style is Word.Style style && style.NameLocal.StartsWith("标题 ", StringComparison.Ordinal)
                    && int.TryParse(style.NameLocal.Substring(3), out int level))
                {
                    return level;
                }
            }
            catch
            {
            }
            return 0;
        }
    }
}
