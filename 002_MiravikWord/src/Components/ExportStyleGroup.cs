/*
 * Captures the formatting of a document as a style group template: global settings plus one
 * paragraph style per paragraph type. ExtractStyleGroupFromDocument parses the document into typed
 * paragraph structures and takes global settings from StyleTuningHelper. It then passes both the
 * structures and the valid Word paragraphs to ExtractStyleParametersFromDocument. That method
 * picks a representative paragraph per type and reads its font, alignment, indent and spacing.
 * Types with no paragraph are filled from the body style, and failures are logged and yield null
 * or a partial dictionary instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miravik.Common;
using Miravik.Word.Common;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Components
{
    /// <summary>
    /// 导出样式组，将当前文档的样式导出为样式组模板
    /// </summary>
    public static class ExportStyleGroup
    {
        /// <summary>
        /// 从文档提取样式组信息
        /// </summary>
        /// <param name="doc">Word文档对象</param>
        /// <returns>样式组参数</returns>
        public static AutoFormatHandler.TemplateParams ExtractStyleGroupFromDocument(Document doc)
        {
            // A null document, a parse with no paragraphs, or any exception gives null, so callers
            // must handle a missing template.
            if (doc == null)
            {
                return null;
            }

            try
            {
                // 1. 解析文档结构，获取段落信息
                var (paragraphs, _, validParagraphs) = AutoFormatHandler.ParseParagraphsFromWord(doc, 7);

                // The validParagraphs list from the parse is passed on so Word paragraphs are not
                // collected twice. If it is null, the extractor rebuilds it.
                if (paragraphs == null || paragraphs.Count == 0)
                {
                    return null;
                }

                // 2. 获取全局设置（字体、行距、页边距等）
                var globalSettings = StyleTuningHelper.GetCurrentGlobalSettings(doc);

                // 3. 从文档中提取各段落类型的样式参数（传入预解析的段落列表以提高性能）
                var styles = ExtractStyleParametersFromDocument(doc, paragraphs, validParagraphs);

                return new AutoFormatHandler.TemplateParams
                {
                    globalSettings = globalSettings,
                    styles = styles
                };
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"提取样式组失败：{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 从文档中提取样式参数
        /// </summary>
        /// <param name="doc">Word文档对象</param>
        /// <param name="paragraphs">段落结构列表</param>
        /// <param name="validParagraphs">有效段落范围列表（可为null，此时内部会重新解析）</param>
        /// <returns>样式参数字典</returns>
        private static Dictionary<string, AutoFormatHandler.ParagraphStyleParam> ExtractStyleParametersFromDocument(
            Document doc,
            List<AutoFormatHandler.ParagraphStructure> paragraphs,
            List<Paragraph> validParagraphs)
        {
            // extractedTypes records only types whose style was read successfully. So only the
            // first paragraph of each type is used, and a type whose extraction returned null is
            // tried again at its next occurrence.
            var styles = new Dictionary<string, AutoFormatHandler.ParagraphStyleParam>();
            var extractedTypes = new HashSet<string>();

            try
            {
                // 未传入有效段落列表时重新获取
                if (validParagraphs == null)
                {
                    // The rebuilt list applies the table, field, hidden and blank filters of
                    // GetValidParagraphs. Its positions are then matched to the structure list by
                    // index.
                    validParagraphs = GetValidParagraphs(doc);
                }

                // 为每种段落类型选择代表段落并提取样式
                foreach (var paraInfo in paragraphs)
                {
                    if (extractedTypes.Contains(paraInfo.Type))
                    {
                        continue; // 已提取过该类型的样式
                    }

                    // Maps a structure to a Word paragraph by position: targetType walks the
                    // structure list from index 0 in step with validParagraphs, and the Word
                    // paragraph at the first matching index is chosen. For types [标题, 正文, 标题 1],
                    // the 标题 1 entry walks indexes 0, 1 and 2 and takes validParagraphs[2]. If
                    // validParagraphs runs out first, nothing is chosen and the type is left to
                    // the fill-in below.
                    Paragraph targetParagraph = null;
                    int count = 0;
                    int targetType = 0;

                    // 找到该类型第一个出现的段落
                    foreach (var para in validParagraphs)
                    {
                        // 跳过该类型在此之前已出现的次数
                        if (count < paragraphs.Count(p => p.Type == paraInfo.Type && paragraphs.IndexOf(p) < paragraphs.IndexOf(paraInfo)))
                        {
                            // Reached only for a repeated type whose earlier extraction failed.
                            // One valid paragraph is skipped for each earlier entry of that type,
                            // which moves the chosen paragraph forward by that count.
                            count++;
                            continue;
                        }

                        // Stops when the structure list is exhausted, which can only happen after
                        // skipped paragraphs have lengthened the walk.
                        if (targetType >= paragraphs.Count)
                        {
                            break;
                        }

                        if (paragraphs[targetType].Type == paraInfo.Type)
                        {
                            targetParagraph = para;
                            break;
                        }

                        targetType++;
                    }

                    if (targetParagraph != null)
                    {
                        var styleParam = ExtractStyleParameterFromParagraph(targetParagraph);
                        if (styleParam != null)
                        {
                            styles[paraInfo.Type] = styleParam;
                            extractedTypes.Add(paraInfo.Type);
                        }
                    }
                }

                // 确保至少有"正文"类型的样式
                if (!styles.ContainsKey("正文"))
                {
                    // 尝试从其他段落提取正文样式
                    Paragraph bodyParagraph = null;
                    // Fallback search for the first body paragraph, using the same positional
                    // matching as above. It runs only when the main loop stored no body style.
                    foreach (var para in paragraphs)
                    {
                        if (para.Type == "正文")
                        {
                            int type = 0;
                            int count = 0;
                            foreach (var p in validParagraphs)
                            {
                                if (count < paragraphs.Count(par => par.Type == "正文" && paragraphs.IndexOf(par) < paragraphs.IndexOf(para)))
                                {
                                    count++;
                                    continue;
                                }

                                if (type >= paragraphs.Count)
                                {
                                    break;
                                }

                                if (paragraphs[type].Type == "正文")
                                {
                                    bodyParagraph = p;
                                    break;
                                }

                                type++;
                            }
                            break;
                        }
                    }

                    // With no body paragraph found, a fixed default body style is used so the
                    // missing types below have values to copy.
                    if (bodyParagraph != null)
                    {
                        styles["正文"] = ExtractStyleParameterFromParagraph(bodyParagraph);
                    }
                    else
                    {
                        // 如果找不到正文段落，创建默认正文样式
                        styles["正文"] = CreateDefaultBodyStyle();
                    }
                }

                // 确保包含所有段落类型，缺失的类型以正文样式补全
                string[] allTypes = { "标题", "副标题", "标题 1", "标题 2", "标题 3", "标题 4", "标题 5", "标题 6", "标题 7", "正文" };
                // Each missing type gets its own object holding the body values, so the types
                // never share one instance.
                var defaultStyle = styles.ContainsKey("正文") ? styles["正文"] : CreateDefaultBodyStyle();

                foreach (var type in allTypes)
                {
                    if (!styles.ContainsKey(type))
                    {
                        styles[type] = new AutoFormatHandler.ParagraphStyleParam
                        {
                            FontName = defaultStyle.FontName,
                            FontSize = defaultStyle.FontSize,
                            FontColor = defaultStyle.FontColor,
                            Bold = defaultStyle.Bold,
                            Italic = defaultStyle.Italic,
                            Alignment = defaultStyle.Alignment,
                            FirstLineIndentChars = defaultStyle.FirstLineIndentChars,
                            SpaceBefore = defaultStyle.SpaceBefore,
                            SpaceAfter = defaultStyle.SpaceAfter,
                            LineSpacing = defaultStyle.LineSpacing,
                            LineSpacingRule = defaultStyle.LineSpacingRule
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the caller receives whatever styles
                // were collected before the failure.
                LogHelper.Warn($"从文档提取样式参数失败：{ex.Message}");
            }

            return styles;
        }

        /// <summary>
        /// 从段落中提取样式参数
        /// </summary>
        /// <param name="paragraph">段落对象</param>
        /// <returns>样式参数</returns>
        private static AutoFormatHandler.ParagraphStyleParam ExtractStyleParameterFromParagraph(Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return null;
            }

            try
            {
                // Word reports true as -1 for Bold and Italic, so a paragraph with mixed bold or
                // italic text reads as false.
                var styleParam = new AutoFormatHandler.ParagraphStyleParam
                {
                    // 字体设置
                    FontName = paragraph.Range.Font.Name,
                    FontSize = (float)paragraph.Range.Font.Size,
                    FontColor = GetFontColorString(paragraph.Range.Font),
                    Bold = paragraph.Range.Font.Bold == -1, // -1 = wdTrue
                    Italic = paragraph.Range.Font.Italic == -1
                };

                // 段落格式设置
                var paraFormat = paragraph.Range.ParagraphFormat;
                styleParam.Alignment = GetAlignmentString(paraFormat.Alignment);
                // Converts points using a fixed 12 points per unit, whatever the actual font size.
                // For example, a 24 pt first-line indent gives 2 characters, and 6 pt space before
                // gives 0.5 lines.
                styleParam.FirstLineIndentChars = paraFormat.FirstLineIndent / 12f; // 转字符数（约12磅/字符）
                styleParam.SpaceBefore = paraFormat.SpaceBefore / 12f; // 转行数（假设1行=12磅）
                styleParam.SpaceAfter = paraFormat.SpaceAfter / 12f;

                // 行距设置
                var (spacing, rule) = GetNormalizedLineSpacing(paraFormat);
                styleParam.LineSpacing = spacing;
                styleParam.LineSpacingRule = rule;

                return styleParam;
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"从段落提取样式参数失败：{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 获取文档中的有效段落
        /// </summary>
        /// <param name="doc">Word文档对象</param>
        /// <returns>有效段落列表</returns>
        private static List<Paragraph> GetValidParagraphs(Document doc)
        {
            // Excludes paragraphs in tables, paragraphs with any field, fully hidden paragraphs,
            // and paragraphs whose text is only whitespace, which includes a bare paragraph mark.
            // Document order is kept.
            var validParagraphs = new List<Paragraph>();

            foreach (Paragraph para in doc.Content.Paragraphs)
            {
                // 排除表格内的段落
                if (WordHelper.IsRangeInTable(para.Range))
                {
                    continue;
                }

                // 排除域内的段落
                if (para.Range.Fields.Count > 0)
                {
                    continue;
                }

                // 排除隐藏文本
                if (para.Range.Font.Hidden == -1)
                {
                    continue;
                }

                // 排除空段落
                if (string.IsNullOrWhiteSpace(para.Range.Text))
                {
                    continue;
                }

                validParagraphs.Add(para);
            }

            return validParagraphs;
        }

        /// <summary>
        /// 获取对齐方式字符串
        /// </summary>
        /// <param name="alignment">Word对齐方式枚举</param>
        /// <returns>对齐方式字符串</returns>
        private static string GetAlignmentString(WdParagraphAlignment alignment)
        {
            // Distributed and any other alignments fall back to left, the same as explicit left.
            switch (alignment)
            {
                case WdParagraphAlignment.wdAlignParagraphLeft:
                    return "left";
                case WdParagraphAlignment.wdAlignParagraphCenter:
                    return "center";
                case WdParagraphAlignment.wdAlignParagraphRight:
                    return "right";
                case WdParagraphAlignment.wdAlignParagraphJustify:
                    return "justify";
                default:
                    return "left";
            }
        }

        /// <summary>
        /// 获取行距设置（规范化为multiple或exactly）
        /// </summary>
        /// <param name="paraFormat">段落格式对象</param>
        /// <returns>(行距值, 行距规则)</returns>
        private static (float spacing, string rule) GetNormalizedLineSpacing(ParagraphFormat paraFormat)
        {
            // The single, 1.5 and double rules map to preset multiples. For the multiple rule Word
            // gives the value in points, so 18 pt becomes 1.5 lines. At-least and exactly both
            // become exactly with the point value kept, and zero values fall back to 1.5 lines or
            // 12 pt.
            var ruleEnum = (WdLineSpacing)paraFormat.LineSpacingRule;
            float spacingValue = paraFormat.LineSpacing;

            switch (ruleEnum)
            {
                case WdLineSpacing.wdLineSpaceSingle:
                    return (1.0f, "multiple");
                case WdLineSpacing.wdLineSpace1pt5:
                    return (1.5f, "multiple");
                case WdLineSpacing.wdLineSpaceDouble:
                    return (2.0f, "multiple");
                case WdLineSpacing.wdLineSpaceMultiple:
                    // 磅值转为倍数（12磅=1倍）
                    return (spacingValue > 0 ? spacingValue / 12f : 1.5f, "multiple");
                case WdLineSpacing.wdLineSpaceExactly:
                case WdLineSpacing.wdLineSpaceAtLeast:
                    // 固定值保持磅值
                    return (spacingValue > 0 ? spacingValue : 12f, "exactly");
                default:
                    return (1.5f, "multiple");
            }
        }

        /// <summary>
        /// 获取字体颜色字符串
        /// </summary>
        /// <param name="wordFont">Word字体对象</param>
        /// <returns>颜色字符串</returns>
        private static string GetFontColorString(Font wordFont)
        {
            // Uses StyleTuningHelper's color formatting instead of a separate copy of it.
            return Components.StyleTuningHelper.GetFontColorString(wordFont);
        }

        /// <summary>
        /// 创建默认正文样式
        /// </summary>
        /// <returns>默认正文样式参数</returns>
        private static AutoFormatHandler.ParagraphStyleParam CreateDefaultBodyStyle()
        {
            // Fallback used when no body paragraph exists, and the source for missing types: 12 pt
            // black regular text, left aligned, with a two-character first-line indent and 1.5
            // line spacing.
            return new AutoFormatHandler.ParagraphStyleParam
            {
                FontName = "宋体",
                FontSize = 12.0f,
                FontColor = "RGB(0,0,0)",
                Bold = false,
                Italic = false,
                Alignment = "left",
                FirstLineIndentChars = 2.0f,
                SpaceBefore = 0f,
                SpaceAfter = 0f,
                LineSpacing = 1.5f,
                LineSpacingRule = "multiple"
            };
        }
    }
}
