/*
 * Runs each fixed auto-format stage as a static method that returns early on null inputs or
 * disabled options and otherwise hands off to a detector, converter or applier. AnalyzeDocument
 * builds the DocumentStructure that most later stages take as input, and copies its counts and
 * cover verdicts into the FormatSummary. All steps share the document, template, options and
 * summary objects passed in, and the summary collects counts, warnings and flags along the way.
 * Some steps depend on call order: StripHeadingManualNumbers needs heading numbering already
 * applied, and the footer step may apply the title styles again after inserting a section break.
 */
using System;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Apply;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 自动排版固定流水线步骤。
    /// </summary>
    public static class FormatPipelineSteps
    {
        /// <summary>
        /// 删除尾部空白页（保守，不删除有效内容或图片页）。
        /// </summary>
        public static void RemoveTrailingBlankPages(Word.Document doc)
        {
            DocumentSectionBreakHelper.RemoveTrailingBlankPagesLightweight(doc);
        }

        /// <summary>
        /// 将中文编辑习惯的换行（0x0B Shift+Enter 或回车）转换为标准段落（0x0D）。
        /// 解决换行符不能使用中文段落缩进的问题。
        /// </summary>
        public static void ConvertLineBreaksToParagraphs(Word.Document doc, FormatSummary summary)
        {
            LineBreakToParagraphConverter.ConvertDocumentMainParagraphs(doc, summary);
        }

        /// <summary>
        /// 处理文档中异常的手动换行（0x0B vertical tab / shift+enter）。
        /// 根据 options.AbnormalLineBreakMode 决定处理方式；未启用时直接跳过。
        /// </summary>
        public static void ProcessAbnormalLineBreaks(Word.Document doc, FormatOptions options, FormatSummary summary)
        {
            if (doc == null || options == null)
                return;

            // Mode None skips the step entirely. Any other mode is passed on, along with the whole
            // options object, so the processor can read further settings.
            if (options.AbnormalLineBreakMode == AbnormalLineBreakMode.None)
                return;

            AbnormalLineBreakProcessor.ProcessDocument(doc, options.AbnormalLineBreakMode, summary, options);
        }

        /// <summary>
        /// 分析文档结构，返回段落角色列表。
        /// </summary>
        public static DocumentStructure AnalyzeDocument(Word.Document doc, FormatOptions options, FormatSummary summary)
        {
            if (doc == null)
                return null;

            // A null options is replaced by defaults only for this call, so the analyzer always
            // gets an options object. The caller's reference is not changed.
            if (options == null)
                options = new FormatOptions();

            DocumentStructure structure = DocumentStructureAnalyzer.Analyze(doc, options);
            // If the analyzer returns null, that null is passed back and the summary is left
            // untouched. The summary is filled only when both objects exist.
            if (summary != null && structure != null)
            {
                summary.ProcessedParagraphCount = structure.Paragraphs.Count;
                summary.HeadingCount = structure.HeadingCount;
                summary.BodyCount = structure.BodyCount;
                // These signature counts are the sizes of the index lists. For example, two
                // detected signature-name paragraphs give SignatureNameCount 2.
                summary.SignatureNameCount = structure.SignatureNameIndexes.Count;
                summary.SignatureDateCount = structure.SignatureDateIndexes.Count;
                summary.HasCoverPage = structure.HasCoverPage;
                summary.CoverPageScore = structure.CoverPageScore;
                summary.CoverDecision = structure.CoverDecision;
                summary.HasCoverBlock = structure.HasCoverBlock;
                summary.IsPossibleCover = structure.IsPossibleCover;
                // The two warnings exclude each other, and the cover-block case wins. A possible
                // cover adds a warning only when it was not also confirmed as a cover page.
                // IsPossibleCover true with HasCoverPage true adds no warning.
                if (structure.HasCoverBlock)
                {
                    summary.Warnings.Add("检测到首页封面区块（封面与正文同页），已轻量识别封面字段，未按独立封面页处理。");
                }
                else if (structure.IsPossibleCover && !structure.HasCoverPage)
                {
                    summary.Warnings.Add("检测到疑似封面，证据不足，未套用完整封面样式。");
                }
            }

            return structure;
        }

        /// <summary>
        /// 将模板样式定义应用到 Word 段落样式（用于样式面板可见效果）。
        /// </summary>
        public static void ApplyStyleDefinitions(Word.Document doc, FormatTemplate template)
        {
            if (doc == null || template == null)
                return;

            // Only the style table and global settings are passed, so this changes the Word style
            // definitions. Per-paragraph formatting is left to ApplyParagraphStyles.
            StyleApplier.ApplyStyleDefinitions(doc, template.Styles, template.GlobalSettings);
        }

        /// <summary>
        /// 将封面 Title/Subtitle 与摘要、关键词的段落样式从模板写入 Word 正文。
        /// </summary>
        public static void ApplyFrontMatterStyles(Word.Document doc, DocumentStructure structure, FormatTemplate template)
        {
            if (doc == null || structure == null || template == null)
                return;

            FrontMatterStyleApplier.Apply(doc, structure, template);
        }

        /// <summary>
        /// 在多级列表编号前按原文档形态路由带符号列表段落，确保其不被后续逐段样式接管。
        /// </summary>
        public static void PrepareInstructionDocumentList(Word.Document doc, DocumentStructure structure)
        {
            if (doc == null || structure == null)
                return;

            StyleApplier.PrepareInstructionDocumentListBeforeApply(doc, structure);
        }

        /// <summary>
        /// 统一编号生成旧版多级列表，并同步真实标题大纲级别。
        /// </summary>
        public static void ApplyHeadingNumbering(
            Word.Document doc,
            FormatTemplate template,
            FormatOptions options,
            DocumentStructure structure)
        {
            // This overload passes a null summary, so numbering compliance is not recorded.
            ApplyHeadingNumbering(doc, template, options, structure, null);
        }

        /// <summary>
        /// 统一编号生成旧版多级列表，并同步真实标题大纲级别；记录编号域/手动正文符合率。
        /// </summary>
        public static void ApplyHeadingNumbering(
            Word.Document doc,
            FormatTemplate template,
            FormatOptions options,
            DocumentStructure structure,
            FormatSummary summary)
        {
            if (doc == null || template == null || structure == null)
                return;
            if (options == null)
                options = new FormatOptions();

            // Any one failing condition leaves the document unchanged. The heading check stops a
            // multi-level list from being built for a document that has no headings.
            if (!options.UnifyHeadingNumbering
                || template.Numbering == null
                || !template.Numbering.Enabled
                || !StyleApplier.DocumentHasHeadingParagraphs(structure))
                return;

            // Only the template's Numbering section reaches the builder, not its paragraph styles.
            MultiLevelNumberingBuilder.ApplyHeadingNumbering(
                doc, template.Numbering, structure, summary);
        }

        /// <summary>
        /// 将正文锚定浮动图片转为内联图。
        /// </summary>
        public static void ConvertBodyFloatingPicturesToInline(
            Word.Document doc,
            DocumentStructure structure,
            FormatOptions options,
            FormatSummary summary)
        {
            if (doc == null || structure == null)
                return;

            // Options and summary are not checked here and may reach the inliner as null.
            BodyFloatingPictureInliner.ConvertBodyFloatingPicturesToInline(doc, structure, options, summary);
        }

        /// <summary>
        /// 让曾是浮动图片承载段的段落重新获得水平居中。
        /// </summary>
        public static void RecenterBodyFloatingPictureParagraphs(
            DocumentStructure structure,
            FormatSummary summary)
        {
            if (structure == null)
                return;

            // Works from the structure alone and takes no document, re-centring paragraphs that
            // held floating pictures now made inline.
            BodyFloatingPictureInliner.RecenterConvertedBodyFloatingPictureParagraphs(structure, summary);
        }

        /// <summary>
        /// 用 Word 段落属性批处理应用模板样式。
        /// </summary>
        public static void ApplyParagraphStyles(Word.Document doc, DocumentStructure structure, FormatTemplate template, FormatSummary summary, FormatOptions options)
        {
            if (structure == null)
                return;

            // Only the structure is checked. The document, template, summary and options are all
            // passed through as they are.
            ParagraphStyleBatchApplier.Apply(doc, structure, template, summary, options);
        }

        /// <summary>
        /// 识别并适配正文末段的文件落款布局。
        /// </summary>
        public static void ApplySignatureBlockLayout(
            Word.Document doc,
            DocumentStructure structure,
            FormatTemplate template,
            FormatOptions options)
        {
            if (doc == null || structure == null || template == null)
                return;

            Apply.SignatureBlockApplier.TryApplySignatureBlockLayout(doc, structure, template, options);
        }

        /// <summary>
        /// 格式化识别到的文件签发块；未处理任何行时尝试单一落款文本块的居中对齐。
        /// </summary>
        public static void ApplySignatureGeometry(Word.Document doc, DocumentStructure structure)
        {
            if (doc == null || structure == null)
                return;

            // The formatter returns how many signature lines it filled. For example, 3 ends the
            // step. 0 falls back to centring a single signature text block.
            int filledLines = SignatureFormatter.FormatDetectedSignatureBlock(doc, structure);
            if (filledLines > 0)
                return;

            SignatureGeometryAligner.TryApplySingleSignatureTextBlockCenterAlignment(doc, structure);
        }

        /// <summary>
        /// 格式化识别到的落款姓名/职务分栏块。
        /// </summary>
        public static void ApplySigningBlockColumns(
            Word.Document doc,
            DocumentStructure structure,
            FormatSummary summary)
        {
            if (doc == null)
                return;

            // Unlike most steps, a null structure is not rejected here; it is passed to the
            // formatter.
            SigningBlockColumnFormatter.FormatDetectedSigningBlock(doc, structure, summary);
        }

        /// <summary>
        /// 剥离标题中原有的手动编号。
        /// 必须在编号应用完成后执行。
        /// </summary>
        public static void StripHeadingManualNumbers(
            DocumentStructure structure,
            FormatTemplate template,
            FormatOptions options)
        {
            // This overload passes a null summary.
            StripHeadingManualNumbers(structure, template, options, null);
        }

        /// <summary>
        /// Overload with a summary. It applies numbering to heading paragraphs, strips manual
        /// numbers if the template asks for it, then reapplies the heading style's direct
        /// formatting and corrects the outline level on each heading that really carries native
        /// numbering.
        /// </summary>
        public static void StripHeadingManualNumbers(
            DocumentStructure structure,
            FormatTemplate template,
            FormatOptions options,
            FormatSummary summary)
        {
            if (structure == null || template == null)
                return;

            if (options == null)
                options = new FormatOptions();

            // Same gate as ApplyHeadingNumbering, without the heading-presence check. In verbose
            // mode the skip is logged with the flags that decided it, including
            // StripOriginalManualNumber.
            if (!options.UnifyHeadingNumbering
                || template.Numbering == null
                || !template.Numbering.Enabled)
            {
                if (AutoFormatDiagnostics.IsVerbose)
                {
                    AutoFormatDiagnostics.StripDetail(
                        "跳过剥离 | UnifyHeadingNumbering=" + options.UnifyHeadingNumbering
                        + " | numbering.enabled=" + (template.Numbering != null && template.Numbering.Enabled)
                        + " | stripOriginalManualNumber="
                        + (template.Numbering != null && template.Numbering.StripOriginalManualNumber));
                }
                return;
            }

            // If numbering could not be applied to the heading paragraphs, no stripping or
            // reformatting happens.
            if (!MultiLevelNumberingBuilder.ApplyToHeadingParagraphs(
                    template.Numbering, structure, summary))
                return;

            // Stripping has its own switch. When StripOriginalManualNumber is false, the
            // reformatting loop below still runs.
            if (template.Numbering.StripOriginalManualNumber)
                TitleNumberStripper.StripManualNumbersFromHeadings(structure, summary);

            foreach (ParagraphAnalysis para in structure.Paragraphs)
            {
                // Gives the host a chance to process timer and paint messages during a long loop.
                // It may throw OperationCanceledException if the target document is closed or no
                // longer active.
                FormatPipelineSupport.PumpMessagesIfDue();
                if (para == null || para.IsEmpty)
                    continue;
                if (para.IsInsideContainer)
                    continue;
                if (!TitleNumberStripper.IsHeadingRole(para.Role))
                    continue;
                // A heading that keeps its original outline level deeper than 4 is left as it is.
                // For example, OriginalOutlineLevel 5 is skipped and 4 is processed.
                if (para.PreserveOriginalOutline && para.OriginalOutlineLevel > 4)
                    continue;

                FormatStyle headingStyle;
                // A role with no matching style key in the template is skipped instead of failing.
                if (template.Styles == null
                    || !template.Styles.TryGetValue(
                        StyleApplier.MapRoleToStyleKey(para.Role),
                        out headingStyle))
                    continue;

                Word.Range paraRange = para.Paragraph != null ? para.Paragraph.Range : null;
                int requiredOutlineLevel =
                    (int)StyleApplier.GetOutlineLevelForHeadingRole(para.Role);
                // Only main-story paragraphs outside tables that really carry native numbering at
                // the role's outline level are touched. Text-only numbers do not qualify.
                if (paraRange == null
                    || paraRange.StoryType != Word.WdStoryType.wdMainTextStory
                    || TableApplier.IsRangeInsideTable(paraRange)
                    || !TitleNumberStripper.HasActualNativeNumbering(
                        paraRange, requiredOutlineLevel))
                    continue;

                // Direct formatting from the heading style is written again. The outline level is
                // then written only when it differs, which avoids a needless COM write.
                StyleApplier.ApplyDirectFormatOverride(para.Paragraph, headingStyle);
                if ((int)paraRange.ParagraphFormat.OutlineLevel != requiredOutlineLevel)
                    paraRange.ParagraphFormat.OutlineLevel =
                        (Word.WdOutlineLevel)requiredOutlineLevel;
            }
        }

        /// <summary>
        /// 表格与图片题注统一适配（见 <see cref="Apply.TableApplier"/>）。
        /// </summary>
        public static void ApplyTableAndFigureStyles(
            Word.Document doc,
            DocumentStructure structure,
            FormatTemplate template,
            FormatOptions options,
            FormatSummary summary)
        {
            if (doc == null || structure == null || template == null)
                return;

            // Here a null options counts as disabled, unlike earlier steps, which fall back to
            // defaults.
            if (options == null || !options.ProcessTablesAndFigures)
                return;

            TableApplier.ApplyTableAndFigureStyles(doc, structure, template, options, summary);
        }

        /// <summary>
        /// 按模板全局设置应用页面边距（见 <see cref="Apply.PageSetupApplier"/>）。
        /// </summary>
        public static void ApplyPageMargins(
            Word.Document doc,
            FormatTemplate template,
            FormatSummary summary,
            FormatOptions options)
        {
            if (doc == null || template == null)
                return;

            // A null options also disables margins here.
            if (options == null || !options.ApplyPageMargins)
                return;

            PageSetupApplier.ApplyGlobalSettings(
                doc, template.GlobalSettings, true, summary);
            // The flag is set only after the margins call returns normally.
            if (summary != null)
                summary.PageMarginsApplied = true;
        }

        /// <summary>
        /// 重建/更新已有目录。
        /// </summary>
        public static void RebuildTableOfContents(
            Word.Document doc,
            FormatTemplate template,
            DocumentStructure structure,
            FormatOptions options,
            FormatSummary summary)
        {
            // The summary is required because the rebuild result is stored on it. A null summary
            // skips the whole step.
            if (doc == null || template == null || summary == null)
                return;

            if (options == null || !options.ProcessTableOfContents)
                return;

            summary.TocUpdated = Apply.TableOfContentsBuilder.RebuildExistingTableOfContents(
                doc, template, structure, options, summary);
        }

        /// <summary>
        /// 居中数字页码页脚。
        /// </summary>
        public static void ApplyCenteredPageNumberFooter(
            Word.Document doc,
            DocumentStructure structure,
            FormatTemplate template,
            FormatOptions options)
        {
            // This overload passes a null summary.
            ApplyCenteredPageNumberFooter(doc, structure, template, options, null);
        }

        /// <summary>
        /// 居中数字页码页脚；若在正文段落前插入了分节符，则重新应用封面标题样式。
        /// </summary>
        public static void ApplyCenteredPageNumberFooter(
            Word.Document doc,
            DocumentStructure structure,
            FormatTemplate template,
            FormatOptions options,
            FormatSummary summary)
        {
            if (doc == null || template == null)
                return;
            if (options == null || !options.ApplyHeaderFooterPlan)
                return;

            // The out value reports what the footer step did with the body section break.
            Apply.BodySectionBreakOutcome footerSectionOutcome;
            Apply.HeaderFooterApplier.ApplySimpleCenteredPageNumberFooter(
                doc, structure, options, summary, out footerSectionOutcome);

            // Only when a break was inserted before a body paragraph are the Title and Subtitle
            // paragraphs restyled. This also needs a non-null structure, because the reapply reads
            // roles from it.
            if (structure != null
                && footerSectionOutcome
                    == Apply.BodySectionBreakOutcome.InsertedBeforeBodyParagraph)
            {
                Apply.StyleApplier.ReapplyParagraphStylesForRoles(
                    doc,
                    structure,
                    template,
                    options,
                    new[] { ParagraphRole.Title, ParagraphRole.Subtitle });
            }
        }

        /// <summary>
        /// 确保识别到的品牌页位于独立页面。
        /// </summary>
        public static void SeparateBrandPage(
            Word.Document doc,
            DocumentStructure structure,
            FormatOptions options)
        {
            if (doc == null || structure == null)
                return;
            if (options == null || !options.DetectAppendixAndTailPage)
                return;
            // A negative start index means no brand page was detected, so there is nothing to
            // separate.
            if (structure.BrandPageStartIndex < 0)
                return;

            Apply.BrandPageSeparator.EnsureBrandPageOnSeparatePage(doc, structure);
        }
    }
}
