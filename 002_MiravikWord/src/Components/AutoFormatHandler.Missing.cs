/*
 * Applies a named style group to a Word document. The main method looks up the group among custom
 * or preset templates and writes each entry's font and paragraph parameters into the matching Word
 * style. It then clears manual heading numbers that automatic numbering would duplicate, and
 * finally calls ApplyStylesToParagraphs. Style-group keys pass through TemplateStyleAliases, so
 * English aliases and native Word style names both resolve. The paragraph list, the skipped count
 * and paraList must come from the same parse so their indexes line up.
 */
using System;
using System.Collections.Generic;
using Miravik.Common;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Components
{
    public static partial class AutoFormatHandler
    {
        /// <summary>
        /// 模板样式键（英文别名）对应的 Word 样式名；其他键本身就是 Word 样式名（如“标题 1”“正文”）。
        /// 文档标题段落套用“标题 8”（见 GetStyleLevel），所以 title 写入“标题 8”。
        /// </summary>
        private static readonly Dictionary<string, string> TemplateStyleAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["title"] = "标题 8",
            ["subtitle"] = "副标题",
            ["heading1"] = "标题 1",
            ["heading2"] = "标题 2",
            ["heading3"] = "标题 3",
            ["heading4"] = "标题 4",
            ["heading5"] = "标题 5",
            ["heading6"] = "标题 6",
            ["heading7"] = "标题 7",
            ["normal"] = "正文",
            ["body"] = "正文"
        };

        /// <summary>
        /// 用样式组 templateName（isCustom 时为自定义样式组，否则为预置样式组）排版文档：
        /// 先把样式组中的各级样式写入文档的 Word 样式，再应用页面设置并给各段落套用层级样式与编号。
        /// paragraphs / imageParaCount / paraList 是 ParseParagraphsFromWord(doc, maxLevels) 的结果。
        /// </summary>
        public static void ApplyGlobalAndParagraphStyles(Microsoft.Office.Interop.Word.Document doc, List<ParagraphStructure> paragraphs,
            string templateName, bool isCustom, int maxLevels, int imageParaCount, List<Microsoft.Office.Interop.Word.Paragraph> paraList)
        {
            // A null document throws at once, before any template lookup or logging.
            if (doc == null)
            {
                throw new ArgumentNullException(nameof(doc));
            }

            // An empty name and an unknown name both return null, so both produce the same
            // "样式组不存在" error.
            TemplateParams template = FindTemplate(templateName, isCustom);
            if (template == null)
            {
                throw new InvalidOperationException($"样式组不存在：{templateName}");
            }

            LogHelper.Info($"应用样式组 {templateName}（自定义={isCustom}，最多 {maxLevels} 级），共 {paragraphs?.Count ?? 0} 个段落");
            // Word styles are rewritten before any paragraph is styled, and manual numbers are
            // cleared before automatic numbering is applied.
            ApplyTemplateStylesToWordStyles(doc, template);
            ClearReplacedManualNumbering(paragraphs, imageParaCount, paraList);
            ApplyStylesToParagraphs(doc, paragraphs, template, imageParaCount, paraList);
        }

        /// <summary>
        /// 标题将由列表自动编号：编号类型不在 PreserveManualNumberingTypes 中的标题段落先去掉手动编号（如“一、”“（一）”），
        /// 以免与自动编号重复。段落 i 对应 paraList[i + skipped]。
        /// </summary>
        private static void ClearReplacedManualNumbering(List<ParagraphStructure> paragraphs, int skipped, List<Microsoft.Office.Interop.Word.Paragraph> paraList)
        {
            if (paragraphs == null || paraList == null) return;
            // Paragraph i maps to paraList[i + skipped]; for example, with skipped = 2, paragraph
            // 0 is paraList[2]. The loop stops when either list runs out, and a null list skips
            // the step.
            for (int i = 0; i < paragraphs.Count && i + skipped < paraList.Count; i++)
            {
                string type = paragraphs[i].NumberingType;
                // An empty NumberingType means the paragraph has no manual number. Types listed in
                // PreserveManualNumberingTypes keep their text.
                if (!string.IsNullOrEmpty(type) && !PreserveManualNumberingTypes.Contains(type))
                {
                    ClearManualNumbering(paraList[i + skipped]);
                }
            }
        }

        private static TemplateParams FindTemplate(string templateName, bool isCustom)
        {
            if (string.IsNullOrEmpty(templateName))
            {
                return null;
            }

            if (isCustom)
            {
                // Custom templates are fetched on every lookup, and an unknown name gives null.
                var custom = GetCustomTemplates();
                return custom.TryGetValue(templateName, out var found) ? found : null;
            }

            // Preset templates are loaded lazily, on the first lookup that needs them.
            if (_presetTemplates == null)
            {
                LoadParams();
            }
            return _presetTemplates.TryGetValue(templateName, out var preset) ? preset : null;
        }

        /// <summary>
        /// 把样式组中每一级的字体与段落参数写入同名（或别名对应）的 Word 样式；文档中没有的样式跳过。
        /// </summary>
        private static void ApplyTemplateStylesToWordStyles(Microsoft.Office.Interop.Word.Document doc, TemplateParams template)
        {
            if (template.styles == null)
            {
                return;
            }

            foreach (var entry in template.styles)
            {
                // The alias lookup ignores case, so "Heading1" maps to "标题 1". A key with no
                // alias, such as "正文", is used as the style name as it stands.
                string styleName = TemplateStyleAliases.TryGetValue(entry.Key, out var alias) ? alias : entry.Key;
                Style style = FindStyle(doc, styleName);
                // A style missing from the document, or an entry with null parameters, is skipped
                // silently.
                if (style == null || entry.Value == null)
                {
                    continue;
                }

                // A failure on one style is logged as a warning, and the loop moves on to the
                // remaining styles.
                try
                {
                    ApplyParamToStyle(style, entry.Value);
                }
                catch (Exception ex)
                {
                    LogHelper.Warning($"写入样式 {styleName} 失败：{ex.Message}");
                }
            }
        }

        private static Style FindStyle(Microsoft.Office.Interop.Word.Document doc, string styleName)
        {
            foreach (Style style in doc.Styles)
            {
                // The comparison is exact and case-sensitive against the localized name, so the
                // key must match names such as "正文". All styles are scanned on each call.
                if (style.NameLocal == styleName)
                {
                    return style;
                }
            }
            return null;
        }

        /// <summary>
        /// 与 ApplyStyleToParagraph 相同的参数含义，写到样式上（首行缩进按字号换算为磅）。
        /// </summary>
        private static void ApplyParamToStyle(Style style, ParagraphStyleParam param)
        {
            Font font = style.Font;
            if (!string.IsNullOrEmpty(param.FontName))
            {
                font.Name = param.FontName;
                // The same font is set for both Latin and East Asian text.
                font.NameFarEast = param.FontName;
            }
            // A size of 0 or less keeps the style's existing size.
            if (param.FontSize > 0)
            {
                font.Size = param.FontSize;
            }
            // Bold and italic are always overwritten, so an entry that leaves them false clears
            // them on the style.
            font.Bold = param.Bold ? 1 : 0;
            font.Italic = param.Italic ? 1 : 0;
            ApplyFontColor(font, param.FontColor);

            ParagraphFormat format = style.ParagraphFormat;
            format.Alignment = ConvertAlignment(param.Alignment);
            if (param.FirstLineIndentChars > 0)
            {
                // Indent in points equals font size times character count, using 12 pt when no
                // size is given. For example, 16 pt × 2 chars = 32 pt, and no size with 2 chars =
                // 24 pt.
                float charWidth = param.FontSize > 0 ? param.FontSize : 12f;
                format.FirstLineIndent = charWidth * param.FirstLineIndentChars;
            }
            else
            {
                format.FirstLineIndent = 0;
            }
            // Negative spacing values are written as 0.
            format.SpaceBefore = param.SpaceBefore >= 0 ? param.SpaceBefore : 0;
            format.SpaceAfter = param.SpaceAfter >= 0 ? param.SpaceAfter : 0;
            if (param.LineSpacing > 0)
            {
                // Rule names map as follows: 固定值 to exact, 多倍行距 to multiple, 最小值 to at least, and
                // anything else to single. When LineSpacing is 0 or less, neither the rule nor the
                // spacing is changed.
                format.LineSpacingRule =
                    param.LineSpacingRule == "固定值" ? WdLineSpacing.wdLineSpaceExactly :
                    param.LineSpacingRule == "多倍行距" ? WdLineSpacing.wdLineSpaceMultiple :
                    param.LineSpacingRule == "最小值" ? WdLineSpacing.wdLineSpaceAtLeast :
                    WdLineSpacing.wdLineSpaceSingle;
                format.LineSpacing = param.LineSpacing;
            }
        }
    }
}
