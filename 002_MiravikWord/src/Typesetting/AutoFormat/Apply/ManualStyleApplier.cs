/*
 * Applies the template style for one paragraph role to the user's selection, or to the paragraph
 * under the cursor when nothing is selected. The selection entry point refuses protected
 * documents, loads the template from the default configuration, and does nothing when every
 * paragraph in the target lies in a table. The styling runs inside one undo scope, and the
 * original selection bounds are put back afterwards. ApplyRoleToRange does the per-paragraph work:
 * it maps the role to a template style key and, for the cover title, adjusts that style to the
 * paragraph text. It then applies heading roles with their outline level and numbering, applies
 * all other roles as plain paragraph styles, and skips table paragraphs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Miravik.Common;
using Miravik.Word.Common;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Miravik.Word.Typesetting.AutoFormat.Template;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    public static class ManualStyleApplier
    {
        /// <summary>
        /// Returns a user-facing message in every case instead of throwing; exceptions are logged
        /// and their message is returned.
        /// </summary>
        public static string ApplyRoleToSelection(Application app, ParagraphRole role, string templateName = null)
        {
            if (app == null)
                return "未检测到 Word 应用。";

            try
            {
                Document doc = app.ActiveDocument;
                if (doc == null)
                    return "未检测到活动 Word 文档。";

                // This check comes before the template is loaded, so a protected document causes
                // no configuration read.
                if (doc.ProtectionType != WdProtectionType.wdNoProtection)
                    return "文档受保护，无法套用样式。";

                // A null template is passed on as it is, and ApplyRoleToRange returns on it
                // without making changes.
                FormatTemplate template = LoadTemplate(templateName);
                Selection selection = app.Selection;
                if (selection == null)
                    return "未获取到选区或光标所在段落。";

                // The bounds are recorded before any work so the finally block can restore them
                // even when applying the style throws.
                int originalStart = selection.Start;
                int originalEnd = selection.End;
                Range targetRange = CreateSelectionOrCurrentParagraphRange(selection);
                if (targetRange == null)
                    return "未获取到选区或光标所在段落。";

                try
                {
                    if (!ContainsWritableParagraph(targetRange))
                        return "当前范围内没有可套用样式的正文段落；表格内容已跳过。";

                    // The undo entry name is built from the confirmation message by stripping its
                    // prefix and full stop, so Heading2 yields 套用二级标题 as one undo step. A role
                    // with only the generic message yields just 套用.
                    using (new WordUndoScope(app, "套用" + BuildRoleAppliedMessage(role).Replace("已套用样式：", string.Empty).Replace("。", string.Empty)))
                    {
                        ApplyRoleToRange(doc, targetRange, role, template);
                    }
                }
                finally
                {
                    try
                    {
                        selection.SetRange(originalStart, originalEnd);
                    }
                    catch
                    {
                    }

                    try
                    {
                        Marshal.ReleaseComObject(targetRange);
                    }
                    catch
                    {
                    }
                }

                return BuildRoleAppliedMessage(role);
            }
            catch (Exception ex)
            {
                LogHelper.Error("AutoFormat 手动套用样式失败：" + role, ex);
                return "手动套用样式失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Does nothing when any argument is null, the role has no style key, the template lacks
        /// that key, or Word cannot supply the style.
        /// </summary>
        public static void ApplyRoleToRange(Document doc, Range range, ParagraphRole role, FormatTemplate template)
        {
            if (doc == null || range == null || template == null)
                return;

            string styleKey = StyleApplier.MapRoleToStyleKey(role);
            if (string.IsNullOrEmpty(styleKey))
                return;

            FormatStyle templateStyle;
            if (template.Styles == null || !template.Styles.TryGetValue(styleKey, out templateStyle))
                return;

            // The cover title style is rebuilt from the text together with the CoverProjectName
            // style, which may be null. The text is read from the whole range, so a selection
            // spanning several paragraphs passes all of its text.
            if (role == ParagraphRole.CoverMiddleBlock)
            {
                string paragraphText = string.Empty;
                try
                {
                    paragraphText = range != null ? (range.Text ?? string.Empty) : string.Empty;
                }
                catch
                {
                }

                templateStyle = CoverTitleStyleResolver.BuildEffectiveCoverTitleConfig(
                    paragraphText,
                    templateStyle,
                    GetTemplateStyleOrNull(template, "CoverProjectName"),
                    1.0);
            }

            Style wordStyle = StyleApplier.GetWordStyle(doc, styleKey, templateStyle);
            if (wordStyle == null)
                return;

            // Each paragraph and its range are released in finally, including those skipped with
            // continue, so skipped table paragraphs are released too.
            foreach (Paragraph paragraph in EnumerateParagraphs(range))
            {
                Range paragraphRange = null;
                try
                {
                    paragraphRange = paragraph.Range;
                    if (WordHelper.IsRangeInTable(paragraphRange))
                        continue;

                    // Heading roles go through the numbering-preserving path and receive the
                    // outline level of their role. Other roles take the plain paragraph-style
                    // path.
                    if (StyleApplier.IsHeadingRole(role))
                    {
                        StyleApplier.ApplyHeadingStylePreservingNumbering(
                            paragraph,
                            null,
                            wordStyle,
                            StyleApplier.GetOutlineLevelForHeadingRole(role),
                            templateStyle,
                            true);
                        continue;
                    }

                    StyleApplier.ApplyStyleToParagraph(paragraph, wordStyle, templateStyle, true, false);
                }
                finally
                {
                    if (paragraphRange != null)
                    {
                        try
                        {
                            Marshal.ReleaseComObject(paragraphRange);
                        }
                        catch
                        {
                        }
                    }

                    if (paragraph != null)
                    {
                        try
                        {
                            Marshal.ReleaseComObject(paragraph);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// These wrappers fix the role argument and share all checks, undo handling and messages
        /// with ApplyRoleToSelection.
        /// </summary>
        public static string ApplyTitleToSelection(Application app, string templateName = null)
        {
            return ApplyRoleToSelection(app, ParagraphRole.Title, templateName);
        }

        public static string ApplySubtitleToSelection(Application app, string templateName = null)
        {
            return ApplyRoleToSelection(app, ParagraphRole.Subtitle, templateName);
        }

        public static string ApplyHeading1ToSelection(Application app, string templateName = null)
        {
            return ApplyRoleToSelection(app, ParagraphRole.Heading1, templateName);
        }

        public static string ApplyHeading2ToSelection(Application app, string templateName = null)
        {
            return ApplyRoleToSelection(app, ParagraphRole.Heading2, templateName);
        }

        public static string ApplyHeading3ToSelection(Application app, string templateName = null)
        {
            return ApplyRoleToSelection(app, ParagraphRole.Heading3, templateName);
        }

        public static string ApplyHeading4ToSelection(Application app, string templateName = null)
        {
            return ApplyRoleToSelection(app, ParagraphRole.Heading4, templateName);
        }

        public static string ApplyBodyTextToSelection(Application app, string templateName = null)
        {
            return ApplyRoleToSelection(app, ParagraphRole.BodyText, templateName);
        }

        public static string ApplySignatureNameToSelection(Application app, string templateName = null)
        {
            return ApplyRoleToSelection(app, ParagraphRole.SignatureName, templateName);
        }

        public static string ApplySignatureDateToSelection(Application app, string templateName = null)
        {
            return ApplyRoleToSelection(app, ParagraphRole.SignatureDate, templateName);
        }

        /// <summary>
        /// Reads the default configuration, not the merged one that HeadingStructureFormatter
        /// loads, and then picks the template by name.
        /// </summary>
        public static FormatTemplate LoadTemplate(string templateName)
        {
            FormatTemplateConfig config = FormatTemplateLoader.LoadDefaultConfig();
            return FormatTemplateLoader.ResolveTemplate(config, templateName);
        }

        /// <summary>
        /// Returns null instead of throwing for a missing template, style table, key or entry.
        /// </summary>
        private static FormatStyle GetTemplateStyleOrNull(FormatTemplate template, string styleKey)
        {
            if (template?.Styles == null || string.IsNullOrEmpty(styleKey))
                return null;

            FormatStyle style;
            return template.Styles.TryGetValue(styleKey, out style) ? style : null;
        }

        /// <summary>
        /// Works on a duplicate so that expanding it does not change the user's selection. With
        /// only an insertion point, the range grows to the whole paragraph around the cursor; a
        /// real selection is used exactly as selected.
        /// </summary>
        private static Range CreateSelectionOrCurrentParagraphRange(Selection selection)
        {
            try
            {
                if (selection == null || selection.Range == null)
                    return null;

                Range range = selection.Range.Duplicate;
                if (selection.Type == WdSelectionType.wdSelectionIP)
                {
                    object unit = WdUnits.wdParagraph;
                    range.Expand(ref unit);
                }

                return range;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 获取选区失败：" + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Stops at the first paragraph outside a table. Returning from inside the foreach disposes
        /// the enumerator, which runs the finally block of EnumerateParagraphs and releases the
        /// collection.
        /// </summary>
        private static bool ContainsWritableParagraph(Range range)
        {
            foreach (Paragraph paragraph in EnumerateParagraphs(range))
            {
                Range paragraphRange = null;
                try
                {
                    paragraphRange = paragraph.Range;
                    if (!WordHelper.IsRangeInTable(paragraphRange))
                        return true;
                }
                finally
                {
                    if (paragraphRange != null)
                    {
                        try
                        {
                            Marshal.ReleaseComObject(paragraphRange);
                        }
                        catch
                        {
                        }
                    }

                    if (paragraph != null)
                    {
                        try
                        {
                            Marshal.ReleaseComObject(paragraph);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The Paragraphs collection is fetched on the first MoveNext and released when the
        /// enumeration ends or is disposed. The yielded paragraphs are not released here, so each
        /// caller must release them.
        /// </summary>
        public static IEnumerable<Paragraph> EnumerateParagraphs(Range range)
        {
            if (range == null)
                yield break;

            Paragraphs paragraphs = null;
            try
            {
                paragraphs = range.Paragraphs;
                if (paragraphs == null)
                    yield break;

                foreach (Paragraph paragraph in paragraphs)
                    yield return paragraph;
            }
            finally
            {
                if (paragraphs != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(paragraphs);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Maps each role to the confirmation shown to the user. CoverTopBlock shares the
        /// project-name text, CoverBottomBlock shares the drafting-unit text, and any role not
        /// listed gets the generic message. ApplyRoleToSelection derives its undo name from these
        /// strings, so changing the wording also changes that name.
        /// </summary>
        public static string BuildRoleAppliedMessage(ParagraphRole role)
        {
            switch (role)
            {
                case ParagraphRole.Title:
                    return "已套用样式：标题。";
                case ParagraphRole.Subtitle:
                    return "已套用样式：副标题。";
                case ParagraphRole.Heading1:
                    return "已套用样式：一级标题。";
                case ParagraphRole.Heading2:
                    return "已套用样式：二级标题。";
                case ParagraphRole.Heading3:
                    return "已套用样式：三级标题。";
                case ParagraphRole.Heading4:
                    return "已套用样式：四级标题。";
                case ParagraphRole.BodyText:
                    return "已套用样式：正文。";
                case ParagraphRole.SignatureName:
                    return "已套用样式：落款名称。";
                case ParagraphRole.SignatureDate:
                    return "已套用样式：落款日期。";
                case ParagraphRole.CoverProjectName:
                    return "已套用样式：封面-项目名称。";
                case ParagraphRole.CoverTopBlock:
                    return "已套用样式：封面-项目名称。";
                case ParagraphRole.CoverMiddleSecondaryBlock:
                    return "已套用样式：封面-副标题。";
                case ParagraphRole.CoverMiddleBlock:
                    return "已套用样式：封面-封面标题。";
                case ParagraphRole.CoverDocumentType:
                    return "已套用样式：封面-文档类别。";
                case ParagraphRole.CoverDraftingUnit:
                case ParagraphRole.CoverBottomBlock:
                    return "已套用样式：封面-编制单位。";
                case ParagraphRole.CoverDraftingDate:
                    return "已套用样式：封面-编制日期。";
                default:
                    return "已套用样式。";
            }
        }
    }
}
