/*
 * Runs heading detection on a Word document and restyles only the paragraphs identified as heading
 * levels 1 to 4. The template is resolved by the option's template name from the merged
 * configuration. The document is then analyzed, and per-level counts are taken before anything is
 * changed. When no heading is found, the document is left unmodified and a failed result is
 * returned. Otherwise the template's style definitions are written into the document first, and
 * then the heading-role paragraphs are reapplied; any exception is logged and turned into a
 * failure result.
 */
using System;
using System.Linq;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Miravik.Word.Typesetting.AutoFormat.Template;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    public static class HeadingStructureFormatter
    {
        public static StructureDetectionFormatResult Apply(Document doc, FormatOptions options)
        {
            try
            {
                if (doc == null)
                    return StructureDetectionFormatResult.Fail("未检测到活动 Word 文档。");

                // A missing options object falls back to defaults instead of failing.
                if (options == null)
                    options = new FormatOptions();

                FormatTemplateConfig config = FormatTemplateLoader.LoadMergedConfig();
                FormatTemplate template = FormatTemplateLoader.ResolveTemplate(config, options.TemplateName);
                if (template == null)
                    return StructureDetectionFormatResult.Fail("未找到一键排版样式组。");

                DocumentStructure structure = DocumentStructureAnalyzer.Analyze(doc, options);
                StructureDetectionFormatResult result = BuildResult(structure);
                // This check happens before any style is touched, so a document with no detected
                // headings keeps its formatting.
                if (result.HeadingCount == 0)
                {
                    result.Success = false;
                    result.Message = "未识别到标题结构。";
                    return result;
                }

                StyleApplier.ApplyStyleDefinitions(doc, template.Styles, template.GlobalSettings);
                StyleApplier.ReapplyParagraphStylesForRoles(
                    doc,
                    structure,
                    template,
                    options,
                    ParagraphRole.Heading1,
                    ParagraphRole.Heading2,
                    ParagraphRole.Heading3,
                    ParagraphRole.Heading4);

                result.Success = true;
                result.Message = "识别标题结构完成：一级 " + result.Heading1Count + " 段，二级 " +
                                 result.Heading2Count + " 段，三级 " + result.Heading3Count +
                                 " 段，四级 " + result.Heading4Count + " 段。";
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Error("识别标题结构失败", ex);
                return StructureDetectionFormatResult.FromException("识别标题结构", ex);
            }
        }

        /// <summary>
        /// Fills only the four per-level counts; the caller sets Success and Message afterwards.
        /// </summary>
        private static StructureDetectionFormatResult BuildResult(DocumentStructure structure)
        {
            return new StructureDetectionFormatResult
            {
                Heading1Count = CountRole(structure, ParagraphRole.Heading1),
                Heading2Count = CountRole(structure, ParagraphRole.Heading2),
                Heading3Count = CountRole(structure, ParagraphRole.Heading3),
                Heading4Count = CountRole(structure, ParagraphRole.Heading4)
            };
        }

        /// <summary>
        /// Null entries in the paragraph list are skipped, and a null structure or list counts as
        /// zero, so building the result does not throw on an empty analysis.
        /// </summary>
        private static int CountRole(DocumentStructure structure, ParagraphRole role)
        {
            if (structure == null || structure.Paragraphs == null)
                return 0;

            return structure.Paragraphs.Count(p => p != null && p.Role == role);
        }
    }
}
