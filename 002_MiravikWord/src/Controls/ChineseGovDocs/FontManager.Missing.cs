/*
 * Retries Word COM work that fails while Word is still starting, and builds the paragraph styles
 * for official documents: body text, title and headings. Each builder fetches or creates a
 * paragraph style by exact local name and copies a System.Drawing.Font onto it through ApplyFont.
 * It then sets alignment, outline level and indents. Calling a builder again re-applies the
 * settings to the existing style.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Office.Interop.Word;
using Miravik.Common;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Controls.ChineseGovDocs
{
    public partial class FontManager
    {
        /// <summary>
        /// 执行 action；Word 刚启动时的 COM 调用失败（被拒绝、对象未就绪）会等待 delayMs 毫秒后重试，
        /// 共尝试 attempts 次，用完次数后抛出最后一次的异常。
        /// </summary>
        private static JToken RetryOnComColdStartFailure(Func<JToken> action, int attempts, int delayMs)
        {
            // attempt counts from 1, and the filter catches a failure only while attempt <
            // attempts. With attempts 3 the action runs up to three times with two sleeps, and the
            // third failure propagates unchanged, as does any failure that is not a cold-start
            // one. An attempts value of 1 or less means no retry.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return action();
                }
                catch (Exception ex) when (attempt < attempts && IsComColdStartFailure(ex))
                {
                    LogHelper.Warn($"Word 调用失败，第 {attempt} 次重试: {ex.Message}");
                    Thread.Sleep(delayMs);
                }
            }
        }

        private static bool IsComColdStartFailure(Exception ex)
        {
            Exception inner = ex;
            // Unwraps wrapper exceptions through InnerException, so a COM error raised inside a
            // reflected call or a task is still recognised. For an AggregateException only its
            // first inner exception is followed.
            while ((inner is AggregateException || inner is System.Reflection.TargetInvocationException) && inner.InnerException != null)
            {
                inner = inner.InnerException;
            }

            // InvalidOperationException and any type derived from it also count as cold-start
            // failures.
            return inner is COMException
                || inner is InvalidComObjectException
                || inner is InvalidOperationException;
        }

        /// <summary>
        /// 公文正文样式“01 公文:正文”：正文字体，两端对齐，首行缩进 2 字，正文大纲级别。
        /// </summary>
        private static void CreateBodyTextStyles(Microsoft.Office.Interop.Word.Document document)
        {
            System.Drawing.Font font = OfficialSettings.NormalFont;
            Style style = GetOrAddParagraphStyle(document, "01 公文:正文");
            ApplyFont(style, font);
            ParagraphFormat format = style.ParagraphFormat;
            format.Alignment = WdParagraphAlignment.wdAlignParagraphJustify;
            format.OutlineLevel = WdOutlineLevel.wdOutlineLevelBodyText;
            format.CharacterUnitFirstLineIndent = 2;
            LogHelper.Info("公文正文样式已创建");
        }

        /// <summary>
        /// 公文标题样式“02 公文:标题”：公文标题字体，居中，大纲 1 级，段前段后不留空。
        /// </summary>
        private static void CreateTitleStyle(Microsoft.Office.Interop.Word.Document document)
        {
            System.Drawing.Font font = OfficialSettings.TitleFont;
            Style style = GetOrAddParagraphStyle(document, "02 公文:标题");
            ApplyFont(style, font);
            ParagraphFormat format = style.ParagraphFormat;
            format.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            format.OutlineLevel = WdOutlineLevel.wdOutlineLevel1;
            format.CharacterUnitFirstLineIndent = 0;
            // Both the character-unit and the point first-line indents are zeroed, so a reused
            // style keeps neither kind.
            format.FirstLineIndent = 0;
            format.SpaceBefore = 0;
            format.SpaceAfter = 0;
            LogHelper.Info("公文标题样式已创建");
        }

        /// <summary>
        /// 各级标题样式：字体、大纲级别、首行缩进（字符数）。numberFormat 非空时为样式挂上一级自动编号
        /// （如 "%1、" 配 numberStyle），为空时标题序号由正文手工输入。
        /// 标题样式的快捷键为 Ctrl+Alt+级别数字。
        /// </summary>
        private static void CreateHeadingStyle(Microsoft.Office.Interop.Word.Document document, string styleName,
            System.Drawing.Font font, WdOutlineLevel outlineLevel, string numberFormat,
            WdListNumberStyle numberStyle, float firstLineIndentChars)
        {
            Style style = GetOrAddParagraphStyle(document, styleName);
            ApplyFont(style, font);
            ParagraphFormat format = style.ParagraphFormat;
            format.Alignment = WdParagraphAlignment.wdAlignParagraphJustify;
            format.OutlineLevel = outlineLevel;
            format.CharacterUnitFirstLineIndent = firstLineIndentChars;
            // -1 is the COM value for true: a heading stays on the same page as the next
            // paragraph.
            format.KeepWithNext = -1;

            if (!string.IsNullOrEmpty(numberFormat))
            {
                // A new list template is added on every call and only its first level is set.
                // wdTrailingNone puts the heading text right after the number, with no tab or
                // space.
                ListTemplate template = document.ListTemplates.Add(false, styleName);
                ListLevel level = template.ListLevels[1];
                level.NumberFormat = numberFormat;
                level.NumberStyle = numberStyle;
                level.TrailingCharacter = WdTrailingCharacter.wdTrailingNone;
                style.LinkToListTemplate(template, 1);
            }

            // The shortcut digit is wdKey0 plus the outline level value, so wdOutlineLevel2 gives
            // Ctrl+Alt+2.
            WdKey digit = (WdKey)((int)WdKey.wdKey0 + (int)outlineLevel);
            SetStyleShortcut(document, styleName, WdKey.wdKeyControl, WdKey.wdKeyAlt, digit);
            LogHelper.Info($"公文标题样式 {styleName} 已创建");
        }

        private static Style GetOrAddParagraphStyle(Microsoft.Office.Interop.Word.Document document, string styleName)
        {
            foreach (Style existing in document.Styles)
            {
                // The name must match NameLocal exactly, including case and spaces.
                if (string.Equals(existing.NameLocal, styleName, StringComparison.Ordinal))
                {
                    return existing;
                }
            }

            return document.Styles.Add(styleName, WdStyleType.wdStyleTypeParagraph);
        }

        private static void ApplyFont(Style style, System.Drawing.Font font)
        {
            if (font == null)
            {
                return;
            }

            Font target = style.Font;
            target.Name = font.Name;
            // The same font name goes to both Latin and East Asian text. Bold and Italic are
            // written as -1 or 0, Word's true and false.
            target.NameFarEast = font.Name;
            target.Size = font.SizeInPoints;
            target.Bold = font.Bold ? -1 : 0;
            target.Italic = font.Italic ? -1 : 0;
        }
    }
}
