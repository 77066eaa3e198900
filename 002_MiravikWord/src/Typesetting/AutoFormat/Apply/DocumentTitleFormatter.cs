/*
 * Formats only article titles and subtitles. It loads the merged template config, resolves the
 * template named in the options and analyzes the document structure. If at least one Title or
 * Subtitle paragraph is found, it writes the template's style definitions and reapplies paragraph
 * styles for just those two roles. A missing document, a missing template or no titles return a
 * failed result with a message. Exceptions are logged and turned into a failed result.
 */
using System;
using System.Linq;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Miravik.Word.Typesetting.AutoFormat.Template;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    public static class DocumentTitleFormatter
    {
        public static StructureDetectionFormatResult Apply(Microsoft.Office.Interop.Word.Document doc, FormatOptions options)
        {
            try
            {
                if (doc == null)
                {
                    return StructureDetectionFormatResult.Fail("未检测到活动 Word 文档。");
                }

                // A null options object is replaced with defaults, so template lookup and analysis
                // always get an instance.
                options = options ?? new FormatOptions();
                var template = FormatTemplateLoader.ResolveTemplate(
                    FormatTemplateLoader.LoadMergedConfig(),
                    options.TemplateName);
                if (template == null)
                {
                    return StructureDetectionFormatResult.Fail("未找到一键排版样式组。");
                }

                var structure = DocumentStructureAnalyzer.Analyze(doc, options);
                var titleCount = CountRole(structure, ParagraphRole.Title);
                var subtitleCount = CountRole(structure, ParagraphRole.Subtitle);
                // Nothing is written to the document when neither role is found, so styles stay
                // unchanged.
                if (titleCount + subtitleCount == 0)
                {
                    return new StructureDetectionFormatResult { Success = false, Message = "未识别到文章题目。" };
                }

                // Style definitions are written first so the role-based reapplication below can
                // use the template's styles.
                StyleApplier.ApplyStyleDefinitions(doc, template.Styles, template.GlobalSettings);
                StyleApplier.ReapplyParagraphStylesForRoles(
                    doc,
                    structure,
                    template,
                    options,
                    ParagraphRole.Title,
                    ParagraphRole.Subtitle);

                return new StructureDetectionFormatResult
                {
                    Success = true,
                    TitleCount = titleCount,
                    SubtitleCount = subtitleCount,
                    Message = "识别文章题目完成：题目 " + titleCount + " 段，副标题 " + subtitleCount + " 段。"
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error("识别文章题目失败", ex);
                return StructureDetectionFormatResult.FromException("识别文章题目", ex);
            }
        }

        /// <summary>
        /// Returns 0 for a missing structure or paragraph list and skips null entries, so a partial
        /// analysis still gives a count.
        /// </summary>
        private static int CountRole(DocumentStructure structure, ParagraphRole role)
        {
            if (structure == null || structure.Paragraphs == null)
            {
                return 0;
            }

            return structure.Paragraphs.Count(p => p != null && p.Role == role);
        }
    }
}
