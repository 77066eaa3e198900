/*
 * Two helpers for heading numbering. One links a heading style to one level of a list template, so
 * that headings in that style take that level's number. The other checks whether a second
 * formatting pass can treat heading numbering as already applied. It walks the analysed paragraphs
 * and requires every heading on a numbered level to carry a matching, non-blank Word list number.
 */
using System;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    public static partial class MultiLevelNumberingBuilder
    {
        /// <summary>
        /// 把列表模板的第 level 级链接到内置标题样式（样式为该标题的段落随即带上该级编号）。
        /// </summary>
        private static void BindOneHeadingLevel(Word.Document doc, Word.ListTemplate template, Word.WdBuiltinStyle headingStyle, int level)
        {
            try
            {
                // Word's Styles collection is indexed by object, so the built-in enum is boxed
                // before the lookup.
                object id = headingStyle;
                Word.Style style = doc.Styles[id];
                style.LinkToListTemplate(template, level);
            }
            catch (Exception ex)
            {
                // The failure is only logged, so a level that cannot be bound does not raise an
                // exception to the caller.
                LogHelper.Warning("AutoFormat 标题" + level + "级绑定编号失败：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// 标题多级编号是否已生效（二次排版）：方案中有编号的各级标题段全部已挂 Word 列表编号、
        /// 列表级别与标题级别一致且编号文字不为空。没有需要编号的标题时返回 false。
        /// </summary>
        public static bool IsHeadingNumberingAlreadyApplied(DocumentStructure structure, FormatNumberingScheme numbering)
        {
            if (structure?.Paragraphs == null || numbering == null || !numbering.Enabled)
            {
                return false;
            }

            int checkedCount = 0;
            foreach (ParagraphAnalysis analysis in structure.Paragraphs)
            {
                if (analysis == null || analysis.IsEmpty || analysis.IsInsideContainer || analysis.Paragraph == null
                    || !TitleNumberStripper.IsHeadingRole(analysis.Role))
                {
                    continue;
                }

                // The outline level is cast to int and compared directly with the list level read
                // below. For example, a role mapped to wdOutlineLevel2 needs list level 2.
                int level = (int)StyleApplier.GetOutlineLevelForHeadingRole(analysis.Role);
                if (!HasNumberedLevel(numbering, level))
                {
                    continue;
                }

                // One numbered heading that cannot be read, has no list, sits on another list
                // level or shows blank number text makes the whole check fail at once.
                if (!StyleApplier.TryReadParagraphListState(analysis.Paragraph, out string listString, out int listLevel, out bool hasList)
                    || !hasList || listLevel != level || string.IsNullOrWhiteSpace(listString))
                {
                    return false;
                }

                checkedCount++;
            }

            // With no qualifying heading there is nothing to confirm, so false is returned rather
            // than true.
            return checkedCount > 0;
        }
    }
}
