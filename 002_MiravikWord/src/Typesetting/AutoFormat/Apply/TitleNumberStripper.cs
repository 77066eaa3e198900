/*
 * Removes plain-text numbering typed at the start of heading paragraphs once Word's own list
 * numbering is active on them, so the number is not shown twice. The driver walks the analysed
 * paragraphs and picks Heading1 to Heading4 paragraphs outside containers that carry a
 * DetectedNumberLiteral. It maps each role to a list level and passes the paragraph to
 * TryStripOneParagraphLeadingLiteral. That method measures the exact leading match with
 * ComputeLeadingMatchLength and confirms native numbering at the expected level with
 * HasActualNativeNumbering. Only then does it delete that many characters from the paragraph
 * start.
 */
using System;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Models = Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 剥离标题正文字符串开头的纯文本手工编号。
    ///
    /// 背景：模板只配置 ListTemplate 多级编号、不设默认段落样式里的 Heading1-4。段落原样式继承
    /// Heading3 等（RuleBeautifier 直写 1.1.1 风格）时，标题实际样式里的 ListTemplate 一旦被
    /// ApplyListTemplateToHeadingParagraphs 清掉，原始纯文本编号会和 Word 自动编号同时显示，
    /// 形成 2.1.1、3.1.2 等双重编号。本类在样式重建后独立调用，只删正文字符串编号，不碰自动编号。
    /// </summary>
    public static class TitleNumberStripper
    {
        /// <summary>
        /// 对所有标题段剥离开头的纯文本手工编号（按 DetectedNumberLiteral 边界删除）。
        /// 仅处理 Heading1-4，跳过表格、图注、引文等容器内的段落。
        /// </summary>
        public static void StripManualNumbersFromHeadings(Models.DocumentStructure structure)
        {
            StripManualNumbersFromHeadings(structure, null);
        }

        /// <summary>
        /// 对所有标题段剥离开头的纯文本手工编号；无法确认原生编号时保留原段并写 Summary。
        /// </summary>
        public static void StripManualNumbersFromHeadings(Models.DocumentStructure structure, Models.FormatSummary summary)
        {
            if (structure == null || structure.Paragraphs == null)
            {
                return;
            }

            if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.StripDetail("===== 开始剥离 Heading 手工编号 =====");
            }

            int stripped = 0;
            foreach (Models.ParagraphAnalysis paragraph in structure.Paragraphs)
            {
                // This runs on every iteration, including paragraphs that are skipped below.
                FormatPipelineSupport.PumpMessagesIfDue();
                if (paragraph == null || !IsHeadingRole(paragraph.Role) || paragraph.IsInsideContainer)
                {
                    continue;
                }

                // Headings whose preserved original outline level is deeper than 4 are left
                // untouched.
                if (paragraph.PreserveOriginalOutline && paragraph.OriginalOutlineLevel > 4)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(paragraph.DetectedNumberLiteral))
                {
                    continue;
                }

                AutoFormatDiagnostics.StripDetail(
                    "剥离 | WordIdx=" + paragraph.Index + " | Role=" + paragraph.Role +
                    " | Literal=" + Common.AutoFormatDiagnostics.PreviewText(paragraph.DetectedNumberLiteral, 24) +
                    " | Text=" + AutoFormatDiagnostics.PreviewText(paragraph.Text, 56));

                // IsHeadingRole above limits roles to Heading1 through Heading4, so the final
                // branch means Heading4.
                int expectedLevel = paragraph.Role == Models.ParagraphRole.Heading1 ? 1
                    : paragraph.Role == Models.ParagraphRole.Heading2 ? 2
                    : paragraph.Role == Models.ParagraphRole.Heading3 ? 3
                    : 4;
                if (TryStripOneParagraphLeadingLiteral(paragraph.Paragraph, paragraph.DetectedNumberLiteral, expectedLevel, paragraph.Index, summary))
                {
                    stripped++;
                }
            }

            if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.StripDetail("完成 | 共剥离 " + stripped + " 段");
            }
        }

        public static bool IsHeadingRole(Models.ParagraphRole role)
        {
            return role == Models.ParagraphRole.Heading1
                || role == Models.ParagraphRole.Heading2
                || role == Models.ParagraphRole.Heading3
                || role == Models.ParagraphRole.Heading4;
        }

        /// <summary>
        /// 对单段按「正文起始（去掉前导空白）必须以 literal 开头」的严格规则删除手工编号。
        /// 不做反向推导，不再用已删前缀在文本里 FindLiteralToken，避免误删末尾「5、」类括号编号。
        /// </summary>
        public static void StripOneParagraphLeadingLiteral(Word.Paragraph paragraph, string literal)
        {
            // Passes level 0, so HasActualNativeNumbering accepts any list level from 1 to 9. No
            // summary is given, so warnings go only to the log.
            TryStripOneParagraphLeadingLiteral(paragraph, literal, 0, 0, null);
        }

        private static bool TryStripOneParagraphLeadingLiteral(Word.Paragraph paragraph, string literal, int expectedLevel, int paragraphIndex, Models.FormatSummary summary)
        {
            if (paragraph == null || string.IsNullOrEmpty(literal))
            {
                return false;
            }

            Word.Range paraRange = null;
            Word.Range deleteRange = null;
            try
            {
                paraRange = paragraph.Range;
                if (paraRange == null)
                {
                    return false;
                }

                // The paragraph's live text is matched, not the analysed Text, so edits made after
                // analysis are taken into account.
                string actualText = paraRange.Text ?? string.Empty;
                int matchLength = ComputeLeadingMatchLength(actualText, literal);
                if (matchLength <= 0)
                {
                    return false;
                }

                // Deletion is refused when no native number would take the literal's place, so a
                // heading never loses its only visible number.
                if (!HasActualNativeNumbering(paraRange, expectedLevel))
                {
                    string warning = "段" + paragraphIndex + "没有已生效的标题原生编号，已保留手工编号前缀。";
                    LogHelper.Warning("AutoFormat " + warning);
                    if (summary != null)
                    {
                        summary.Warnings.Add(warning);
                    }
                    return false;
                }

                // A duplicate is narrowed to the match so that paraRange itself is not moved. With
                // matchLength 4, the range [Start, Start+4) is deleted.
                deleteRange = paraRange.Duplicate;
                deleteRange.End = deleteRange.Start + matchLength;
                deleteRange.Delete(Type.Missing, Type.Missing);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 剥离手工编号失败：" + ex.Message, ex);
                if (summary != null)
                {
                    summary.Warnings.Add("段" + paragraphIndex + "的手工编号剥离未完成，请检查该段编号。");
                }
                return false;
            }
            finally
            {
                // Only the duplicate range is released here. A failure while releasing is
                // swallowed so it cannot replace the method's result.
                if (deleteRange != null)
                {
                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(deleteRange);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// 段落是否已有生效的原生编号（简单或多级列表、编号串非空、级别 1-9；expectedLevel 非 0 时级别须一致）。
        /// </summary>
        internal static bool HasActualNativeNumbering(Word.Range range, int expectedLevel)
        {
            if (range == null)
            {
                return false;
            }

            try
            {
                // Bullets and other list types fail the type check, and an empty or whitespace
                // ListString also counts as not numbered.
                Word.ListFormat listFormat = range.ListFormat;
                Word.WdListType listType = listFormat.ListType;
                if (listType != Word.WdListType.wdListSimpleNumbering
                    && listType != Word.WdListType.wdListOutlineNumbering)
                {
                    return false;
                }

                string listString = listFormat.ListString;
                if (string.IsNullOrWhiteSpace(listString))
                {
                    return false;
                }

                int actualLevel = listFormat.ListLevelNumber;
                return actualLevel >= 1 && actualLevel <= 9 && (expectedLevel == 0 || actualLevel == expectedLevel);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 返回应当被一次性删除的字符数：只有当文本前段正好是「可选空白 + literal」时才非零。
        /// 不做反向推导 / 不取 min，避免把最后面的合法括号编号错误删除。
        /// </summary>
        public static int ComputeLeadingMatchLength(string actualText, string literal)
        {
            if (string.IsNullOrEmpty(actualText) || string.IsNullOrEmpty(literal))
            {
                return 0;
            }

            // 当去编号预览会把编号误当标题而把正文内容当成编号时(如 Heading2 段「威胁情报种类【情境】...」,
            // 预览 literal="3." 与原生编号实际激活的 literal="威胁情报种类【情境】" 不同),
            // 前缀匹配会继续 Duplicate(Start, Start+literal.Length)+Delete — 把正文首字删掉一段
            // ("威胁情报..." 变成 "胁情报..."。此处拒绝删除。
            if (NumberingPatternMatcher.Match(actualText).HasAmbiguousContentPrefix)
            {
                return 0;
            }

            // An exact prefix match is tried first. Otherwise leading whitespace is skipped on
            // both sides. Example: text "  1.2 标题" with literal "1.2 " fails StartsWith, gives
            // lead 2 and rest "1.2 标题", and returns 2 + 4 = 6.
            if (actualText.StartsWith(literal))
            {
                return literal.Length;
            }

            int lead = CountLeadingWhitespace(actualText);
            // TrimStart with an empty array removes the same char.IsWhiteSpace characters that
            // CountLeadingWhitespace counts, so lead equals the number of characters removed from
            // rest.
            string rest = actualText.TrimStart(new char[] { });
            // The literal's own leading whitespace is dropped, so only the trimmed literal's
            // length is added to lead.
            string restLiteral = literal.TrimStart(new char[] { });
            if (rest.StartsWith(restLiteral))
            {
                return lead + restLiteral.Length;
            }

            return 0;
        }

        public static int CountLeadingWhitespace(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            int i = 0;
            // char.IsWhiteSpace also covers Unicode space separators such as the full-width
            // ideographic space.
            while (i < text.Length && char.IsWhiteSpace(text[i]))
            {
                i++;
            }

            return i;
        }
    }
}
