/*
 * Applies template paragraph styles to the analyzed paragraphs of a Word document in one ordered
 * pass. For each paragraph the code chooses one of four outcomes: skip it, take a fast path when
 * it already carries the target style, run a signature-only path, or fully reapply the style with
 * direct formatting. Apply builds the style maps once and feeds each entry of structure.Paragraphs
 * through ApplySingleParagraph with a running list index and a shared fast-path counter. It then
 * runs STYLEREF reconciliation and instruction-title finalization. A separate trio handles
 * body-list paragraphs when body lists are not being formatted: Capture stores duplicated
 * paragraph formats on each ParagraphAnalysis, Restore writes them back, and Release frees the COM
 * copies and clears the references.
 */
using Miravik.Common;
using Miravik.Word.Common;
using Miravik.Word.Typesetting.AutoFormat.Apply;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Miravik.Word.Typesetting.AutoFormat
{
    public static class ParagraphStyleBatchApplier
    {
        /// <summary>
        /// 在段落样式 pass 开始前快照每个正文列表段的段落格式。
        /// </summary>
        internal static void CaptureBodyListParagraphFormats(
            DocumentStructure structure,
            FormatOptions options)
        {
            // When FormatBodyList is on, body-list paragraphs go through normal styling in
            // ApplySingleParagraph, so nothing is captured; a null structure or paragraph list is
            // also a no-op.
            if (options.FormatBodyList || structure?.Paragraphs == null)
            {
                return;
            }

            foreach (ParagraphAnalysis p in structure.Paragraphs)
            {
                // Called once per paragraph so a long document loop gives the host a chance to
                // process messages, subject to the helper's own timing.
                FormatPipelineSupport.PumpMessagesIfDue();
                // Paragraphs inside containers and those marked to keep their original outline are
                // never snapshotted, so Restore later finds nothing to restore for them.
                if (p == null || p.IsInsideContainer || p.PreserveOriginalOutline)
                {
                    continue;
                }

                // Same body-list test that ApplySingleParagraph uses to decide on font-only
                // formatting, except that here it is evaluated against the analyzed paragraph
                // rather than the live one from the cursor.
                if (p.Role != ParagraphRole.BodyList
                    && !StyleApplier.ShouldPreserveWordListForBodyParagraph(p, p.Paragraph))
                {
                    continue;
                }

                try
                {
                    // Duplicate yields a standalone ParagraphFormat not attached to the paragraph,
                    // so later style writes do not alter the snapshot; a null result is treated as
                    // a failure.
                    p.PreservedBodyListParagraphFormat = p.Paragraph.Format.Duplicate;
                    if (p.PreservedBodyListParagraphFormat == null)
                    {
                        throw new InvalidOperationException("宿主未返回独立段落格式副本。");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure aborts the whole capture as a cancellation so no style writes
                    // proceed on a partially protected document; copies already taken stay on
                    // their ParagraphAnalysis until Release clears them.
                    throw new OperationCanceledException(
                        "未能保存段" + p.Index + "的正文列表格式，已停止后续样式写入。",
                        ex);
                }
            }
        }

        /// <summary>
        /// Writes each stored format copy back to its paragraph; a failure on one paragraph is
        /// logged and recorded in the summary errors, and the loop continues with the next one. The
        /// copies are left in place for Release.
        /// </summary>
        internal static void RestoreBodyListParagraphFormats(
            DocumentStructure structure,
            FormatSummary summary)
        {
            if (structure?.Paragraphs == null)
            {
                return;
            }

            foreach (ParagraphAnalysis p in structure.Paragraphs)
            {
                FormatPipelineSupport.PumpMessagesIfDue();
                if (p?.PreservedBodyListParagraphFormat == null)
                {
                    continue;
                }

                try
                {
                    StyleApplier.RestorePreservedParagraphFormat(
                        p.Paragraph,
                        p.PreservedBodyListParagraphFormat, false);
                }
                catch (Exception ex)
                {
                    LogHelper.Warning(
                        "AutoFormat 恢复正文列表段落格式失败(段" + p.Index + "):" + ex.Message, ex);
                    if (summary != null)
                    {
                        summary.Errors.Add(
                            "段" + p.Index + "的正文列表段落格式未完全保留。");
                    }
                }
            }
        }

        /// <summary>
        /// Frees every stored format copy with Marshal.ReleaseComObject and clears the reference in
        /// finally even when release throws, so calling it twice is harmless and a later Restore
        /// finds nothing to write.
        /// </summary>
        internal static void ReleaseBodyListParagraphFormats(DocumentStructure structure)
        {
            if (structure?.Paragraphs == null)
            {
                return;
            }

            foreach (ParagraphAnalysis p in structure.Paragraphs)
            {
                if (p?.PreservedBodyListParagraphFormat == null)
                {
                    continue;
                }

                try
                {
                    Marshal.ReleaseComObject(p.PreservedBodyListParagraphFormat);
                }
                catch
                {
                }
                finally
                {
                    p.PreservedBodyListParagraphFormat = null;
                }
            }
        }

        /// <summary>
        /// Silently does nothing when the document, structure, template or its style table is
        /// missing; a null options object falls back to defaults.
        /// </summary>
        public static void Apply(
            Document doc,
            DocumentStructure structure,
            FormatTemplate template,
            FormatSummary summary,
            FormatOptions options = null)
        {
            if (doc == null || structure == null || template == null || template.Styles == null)
            {
                return;
            }

            if (options == null)
            {
                options = new FormatOptions();
            }

            // Built once for the whole pass: template keys map to Word Style objects, and from
            // those to local style names that the fast path compares against each paragraph's
            // current style name.
            Dictionary<string, Style> styleMap = StyleApplier.BuildStyleMap(doc, template.Styles);
            Dictionary<string, string> styleLocalNameMap = StyleApplier.BuildStyleLocalNameMap(styleMap);
            bool forceOverride = options.ForceOverrideDirectFormat;
            bool keepOriginalFontColor = StyleApplier.ResolveKeepOriginalFontColor(options, template.GlobalSettings);
            // Heading numbering is unified only when the option is set and the template has
            // numbering that is both present and enabled.
            bool unifyHeadingNumbering = options.UnifyHeadingNumbering
                && template.Numbering != null && template.Numbering.Enabled;
            // Incremented by ApplySingleParagraph through ref each time a paragraph takes the fast
            // path, then logged once after the loop.
            int styleFastPathSkipCount = 0;
            // Every return path of ApplySingleParagraph yields listIndex + 1, including for null
            // entries, so listIndex always equals the entry's position in structure.Paragraphs;
            // for example, the third entry is handled with listIndex 2.
            int listIndex = 0;

            AutoFormatDiagnostics.HeadingPhase(
                "逐段套用样式开始 | UnifyHeadingNumbering=" + unifyHeadingNumbering);
            AutoFormatDiagnostics.LogParagraphFormatSurvey(
                doc,
                structure.Paragraphs,
                template,
                "套用样式前·批量快照");
            AutoFormatDiagnostics.LogTracedParagraphSnapshots(
                doc,
                structure.Paragraphs,
                "套用样式前");

            // One cursor serves the whole pass; ApplySingleParagraph asks it for the live
            // paragraph at p.Index and falls back to the analyzed Paragraph when it returns null.
            StyleApplier.LiveParagraphCursor liveParagraphCursor = new StyleApplier.LiveParagraphCursor(doc);
            foreach (ParagraphAnalysis p in structure.Paragraphs)
            {
                FormatPipelineSupport.PumpMessagesIfDue();
                listIndex = ApplySingleParagraph(
                    doc,
                    liveParagraphCursor,
                    structure,
                    template,
                    summary,
                    options,
                    styleMap,
                    styleLocalNameMap,
                    unifyHeadingNumbering,
                    forceOverride,
                    keepOriginalFontColor,
                    listIndex,
                    p,
                    ref styleFastPathSkipCount);
            }

            LogHelper.Info(
                "[Perf][AutoFormat] 样式快速路径命中(已是目标样式直接跳过) " + styleFastPathSkipCount + " 段");
            AutoFormatDiagnostics.LogParagraphFormatSurvey(
                doc,
                structure.Paragraphs,
                template,
                "套用样式后·批量快照");

            // STYLEREF reconciliation runs only after all paragraphs are styled and only when
            // heading numbering is being unified.
            if (unifyHeadingNumbering)
            {
                StyleApplier.ReconcileParagraphStylesForStyleRef(doc, structure, styleMap, styleLocalNameMap);
                AutoFormatDiagnostics.LogTracedParagraphSnapshots(
                    doc,
                    structure.Paragraphs,
                    "STYLEREF校正后");
            }

            // Runs on every call that gets past the argument checks, whether or not numbering was
            // unified.
            StyleApplier.FinalizeInstructionDocumentTitleListAfterApply(doc, structure);
            AutoFormatDiagnostics.LogTracedParagraphSnapshots(
                doc,
                structure.Paragraphs,
                "套用流水线结束");
        }

        /// <summary>
        /// Decides and performs styling for one paragraph and returns listIndex + 1 on every path.
        /// Skip checks run in a fixed order: null entry, brand page, empty/container/Skip/TOC,
        /// captions when tables and figures are off, front matter, and missing style key or
        /// template entry. Every skip except the null entry increments SkippedParagraphCount.
        /// Paragraphs that are handled count as styled.
        /// </summary>
        private static int ApplySingleParagraph(
            Document doc,
            StyleApplier.LiveParagraphCursor liveParagraphCursor,
            DocumentStructure structure,
            FormatTemplate template,
            FormatSummary summary,
            FormatOptions options,
            Dictionary<string, Style> styleMap,
            Dictionary<string, string> styleLocalNameMap,
            bool unifyHeadingNumbering,
            bool forceOverride,
            bool keepOriginalFontColor,
            int listIndex,
            ParagraphAnalysis p,
            ref int fastPathSkipCount)
        {
            // A null entry still consumes an index but is counted neither as skipped nor as
            // styled.
            if (p == null)
            {
                return listIndex + 1;
            }

            // Brand-page detection works on the list position rather than the paragraph's own
            // index.
            if (BrandPageDetector.ShouldSkipStyleApply(structure, listIndex, p.Role))
            {
                if (summary != null)
                {
                    summary.SkippedParagraphCount++;
                }
                return listIndex + 1;
            }

            if (p.IsEmpty || p.IsInsideContainer
                || p.Role == ParagraphRole.Skip
                || p.Role == ParagraphRole.TableOfContents)
            {
                // Only table-of-contents paragraphs get a diagnostic entry; the manual TOC text is
                // left as it is.
                if (p.Role == ParagraphRole.TableOfContents)
                {
                    AutoFormatDiagnostics.LogTocParagraphSkipped(
                        listIndex,
                        p,
                        "Role=TableOfContents,逐段套用跳过(本版本保留手工目录,不替换为自动TOC)");
                }
                if (summary != null)
                {
                    summary.SkippedParagraphCount++;
                }
                return listIndex + 1;
            }

            // Figure and table captions are restyled only when tables and figures are being
            // processed.
            if (!options.ProcessTablesAndFigures)
            {
                if (p.Role == ParagraphRole.FigureCaption
                    || p.Role == ParagraphRole.TableCaption)
                {
                    if (summary != null)
                    {
                        summary.SkippedParagraphCount++;
                    }
                    return listIndex + 1;
                }
            }

            // Front-matter roles are never restyled by this pass.
            if (p.Role == ParagraphRole.FrontMatterLabel
                || p.Role == ParagraphRole.FrontMatterBody
                || p.Role == ParagraphRole.FrontMatterList
                || p.Role == ParagraphRole.FrontMatterField)
            {
                if (summary != null)
                {
                    summary.SkippedParagraphCount++;
                }
                return listIndex + 1;
            }

            // A role with no style key, or a key that the template does not define, counts as a
            // skip.
            string styleKey = StyleApplier.MapRoleToStyleKey(p.Role);
            if (string.IsNullOrEmpty(styleKey))
            {
                if (summary != null)
                {
                    summary.SkippedParagraphCount++;
                }
                return listIndex + 1;
            }

            FormatStyle config;
            if (!template.Styles.TryGetValue(styleKey, out config))
            {
                if (summary != null)
                {
                    summary.SkippedParagraphCount++;
                }
                return listIndex + 1;
            }

            Style wordStyle;
            // A template style with no matching Word style is tolerated; the later apply calls
            // receive a null wordStyle.
            if (!styleMap.TryGetValue(styleKey, out wordStyle))
            {
                wordStyle = null;
            }

            // Signature roles take their own branch, are never fast-path candidates and never get
            // the direct-format flag.
            bool forceParaOnly = p.Role == ParagraphRole.SignatureName
                || p.Role == ParagraphRole.SignatureDate
                || p.Role == ParagraphRole.SignatureLabel;
            // Font-only layout applies only when this paragraph lies inside the detected signature
            // block and that block uses dual-column or tab-preserving layout.
            bool signatureFontOnly = forceParaOnly
                && ShouldUseSignatureFontOnlyLayout(structure, listIndex);
            bool isCoverRelatedRole = CoverDetector.IsCoverRelatedRole(p.Role);
            bool isHeadingParagraph = StyleApplier.IsHeadingRole(p.Role);
            string expectedLocalName = string.Empty;
            // TryGetValue leaves expectedLocalName null when the key is absent; the IsNullOrEmpty
            // check below covers that case.
            styleLocalNameMap.TryGetValue(styleKey, out expectedLocalName);
            Paragraph livePara = liveParagraphCursor.GetAt(p.Index) ?? p.Paragraph;
            string paraLocalName = DocumentStructureAnalyzer.SafeGetParagraphStyleName(livePara);
            float coverFontSizeBefore = 0f;
            string coverFontBefore = string.Empty;
            // The before-metrics are read only in verbose mode, otherwise they stay 0 and empty;
            // cover preparation itself runs whenever the role is cover-related.
            if (isCoverRelatedRole && livePara != null)
            {
                if (AutoFormatDiagnostics.IsVerbose)
                {
                    StyleApplier.TryReadParagraphFontMetrics(livePara, out coverFontSizeBefore, out coverFontBefore);
                }
                StyleApplier.PrepareCoverParagraphForStyleApply(livePara);
            }
            if (livePara != null
                && (p.Role == ParagraphRole.Title || p.Role == ParagraphRole.Subtitle))
            {
                // Instruction-document titles use a dedicated detach routine that logs under the
                // given label; other titles and subtitles are detached from any list chain
                // directly.
                if (p.Role == ParagraphRole.Title && StyleApplier.IsInstructionDocument(structure))
                {
                    StyleApplier.TryEnsureInstructionDocumentTitleDetachedFromList(
                        doc,
                        listIndex,
                        p,
                        "范本篇名摘链(逐段套用前)");
                }
                else
                {
                    StyleApplier.TryDetachParagraphFromListChainIfPresent(livePara);
                }
            }
            bool canFastPathSkip = false;
            // A fast-path candidate needs a non-signature role, a known target local name equal to
            // the current style name ignoring case, and no role-specific reason to force
            // reapplying the style.
            if (!forceParaOnly && !string.IsNullOrEmpty(expectedLocalName)
                && string.Equals(expectedLocalName, paraLocalName, StringComparison.OrdinalIgnoreCase))
            {
                if (!StyleApplier.ShouldForceParagraphStyleApply(
                    p.Role,
                    paraLocalName,
                    expectedLocalName))
                {
                    canFastPathSkip = true;
                }
            }

            bool shouldReconcileList = unifyHeadingNumbering
                && StyleApplier.ShouldReconcileParagraphListForUnify(p);
            // Cover middle blocks get a resolver-built config, with the CoverProjectName style
            // kept for the long-title check. Other paragraphs are scaled only when FontSizeScale
            // is positive and differs from 1 by more than 1e-6. For example, scale 0.9 yields a
            // clone with scaled font size, while 1.0, 0 or a negative scale leave the config
            // unchanged.
            FormatStyle scaledConfig = config;
            FormatStyle middleConfig = null;
            if (p.Role == ParagraphRole.CoverMiddleBlock)
            {
                template.Styles.TryGetValue("CoverProjectName", out middleConfig);
                scaledConfig = CoverTitleStyleResolver.ResolveCoverMiddleBlockApplyConfig(
                    p,
                    template.Styles,
                    config,
                    livePara);
            }
            else if (p.FontSizeScale > 0 && Math.Abs(p.FontSizeScale - 1.0) > 1e-6)
            {
                scaledConfig = StyleApplier.CloneWithScaledFontSize(config, p.FontSizeScale);
            }
            // Treated as a built-in style when the key is Normal or when the config's StyleId
            // resolves to the built-in Normal style; this flag drives the extra font writes and
            // the local direct-format decision below.
            bool usesBuiltInStyle = styleKey == "Normal"
                || StyleApplier.GetBuiltInStyle(scaledConfig?.StyleId) == WdBuiltinStyle.wdStyleNormal;
            if (usesBuiltInStyle && keepOriginalFontColor)
            {
                // The color is cleared on the object returned by CopyForRun, and scaledConfig is
                // repointed to it, so the template's own entry is not modified through this
                // reference.
                if (!string.IsNullOrWhiteSpace(scaledConfig?.FontColor))
                {
                    scaledConfig = scaledConfig.CopyForRun();
                    scaledConfig.FontColor = null;
                }
            }

            // Captured after scaling and the color change; used only for cover diagnostics and 0
            // when there is no config.
            double effectiveFontSize = scaledConfig != null ? scaledConfig.FontSize : 0;

            if (!options.FormatBodyList)
            {
                // Body-list paragraphs get only the configured font values, plus template color
                // unless the original color is kept; their style and paragraph format are left
                // alone, matching what Capture preserved.
                bool isBodyList = p.Role == ParagraphRole.BodyList
                    || StyleApplier.ShouldPreserveWordListForBodyParagraph(p, livePara);
                if (isBodyList)
                {
                    StyleApplier.ApplyConfiguredFontFormatToRangePreservingUnconfigured(
                        livePara.Range,
                        scaledConfig);
                    if (!keepOriginalFontColor)
                    {
                        StyleApplier.ApplyParagraphFontColorFromTemplate(
                            livePara,
                            scaledConfig,
                            true);
                    }
                    if (summary != null)
                    {
                        summary.StyledParagraphCount++;
                    }
                    return listIndex + 1;
                }
            }

            // Only cover middle blocks are checked, using the paragraph text resolved for cover
            // titles against both the block config and the project-name config.
            bool requiresLongCoverTitleFontOverride = p.Role == ParagraphRole.CoverMiddleBlock
                && CoverTitleStyleResolver.RequiresLongCoverTitleFontOverride(
                    p.Role,
                    CoverTitleStyleResolver.ResolveParagraphTextForCoverTitle(p, livePara),
                    config,
                    middleConfig);

            bool isNumberedInstructionClause = StyleApplier.IsNumberedInstructionBodyClause(p);
            // Numbered instruction clauses get their format gaps filled here and are excluded from
            // all three drift checks below.
            if (livePara != null && isNumberedInstructionClause)
            {
                StyleApplier.TryApplyInstructionBodyFormatGaps(
                    livePara,
                    p,
                    scaledConfig,
                    listIndex);
            }

            // Font drift on built-in-style, non-list paragraphs and on body-list paragraphs are
            // tracked separately, so each can be logged on its own, but either one forces direct
            // formatting and blocks the fast path.
            bool shouldApplyTemplateFontDrift = livePara != null
                && usesBuiltInStyle
                && p.Role != ParagraphRole.BodyList
                && !isNumberedInstructionClause
                && scaledConfig != null
                && StyleApplier.ParagraphBodyFormatDiffersFromTemplate(livePara, scaledConfig);
            bool shouldApplyInstructionBodyListFontDrift = livePara != null
                && p.Role == ParagraphRole.BodyList
                && !isNumberedInstructionClause
                && scaledConfig != null
                && StyleApplier.ParagraphBodyFormatDiffersFromTemplate(livePara, scaledConfig);
            bool shouldApplyTemplateIndentDrift = livePara != null
                && scaledConfig != null
                && usesBuiltInStyle
                && !isNumberedInstructionClause
                && StyleApplier.ParagraphFirstLineIndentDiffersFromTemplate(livePara, scaledConfig);
            // For built-in-style paragraphs the decision is made locally. Direct format applies on
            // forced override, when body lists are formatted and a number pattern was detected, or
            // when any drift was found. Other styles defer to the resolver, and signature roles
            // never get direct format.
            bool numberingNeedsParaFormat = usesBuiltInStyle;
            bool applyDirectFormatForThisParagraph = !forceParaOnly
                && (numberingNeedsParaFormat
                    ? ((forceOverride || (options.FormatBodyList && !string.IsNullOrEmpty(p.DetectedNumberPattern)))
                        || shouldApplyTemplateFontDrift
                        || shouldApplyInstructionBodyListFontDrift
                        || shouldApplyTemplateIndentDrift)
                    : StyleApplier.ResolveApplyDirectFormatForParagraph(
                        p,
                        p.Role,
                        scaledConfig,
                        livePara,
                        forceOverride,
                        options.FormatBodyList));
            // A title or subtitle that needs direct format must also get its style reapplied, so
            // this flag blocks the fast path.
            bool forceStyleApplyForPagination = (p.Role == ParagraphRole.Title
                || p.Role == ParagraphRole.Subtitle)
                && applyDirectFormatForThisParagraph;
            // The fast path is taken only when the paragraph already has the target style and
            // nothing else asks for work: no forced override, list reconciliation, heading role,
            // drift, pagination need or long cover title.
            bool skipStyleApply = canFastPathSkip
                && !forceOverride
                && !shouldReconcileList
                && !isHeadingParagraph
                && !shouldApplyTemplateFontDrift
                && !shouldApplyInstructionBodyListFontDrift
                && !shouldApplyTemplateIndentDrift
                && !forceStyleApplyForPagination
                && !requiresLongCoverTitleFontOverride;
            if (AutoFormatDiagnostics.ShouldLogBodyStyleApplyDetail(p, listIndex))
            {
                AutoFormatDiagnostics.LogApplyStyleParagraphDetail(
                    doc,
                    listIndex,
                    p,
                    styleKey,
                    expectedLocalName,
                    paraLocalName,
                    skipStyleApply,
                    canFastPathSkip,
                    shouldReconcileList,
                    applyDirectFormatForThisParagraph,
                    shouldApplyTemplateFontDrift,
                    shouldApplyInstructionBodyListFontDrift,
                    scaledConfig);
            }
            if (AutoFormatDiagnostics.ShouldTraceParagraph(p))
            {
                AutoFormatDiagnostics.LogApplyStyleDecision(
                    listIndex,
                    p,
                    styleKey,
                    expectedLocalName,
                    paraLocalName,
                    skipStyleApply,
                    canFastPathSkip,
                    shouldReconcileList,
                    applyDirectFormatForThisParagraph,
                    shouldApplyTemplateFontDrift,
                    shouldApplyInstructionBodyListFontDrift);
            }

            bool fastPathSkipped = false;
            // On the fast path the style is not reapplied, but built-in-style paragraphs still get
            // the configured font values, color follows the template unless kept, and cover
            // paragraphs get their format gaps filled before the paragraph counts as styled.
            if (skipStyleApply)
            {
                if (usesBuiltInStyle)
                {
                    StyleApplier.ApplyConfiguredFontFormatToRangePreservingUnconfigured(
                        livePara.Range,
                        scaledConfig);
                }
                if (!keepOriginalFontColor)
                {
                    StyleApplier.ApplyParagraphFontColorFromTemplate(
                        livePara ?? p.Paragraph,
                        scaledConfig,
                        true);
                }
                fastPathSkipCount++;
                fastPathSkipped = true;
                if (isCoverRelatedRole && livePara != null && scaledConfig != null)
                {
                    StyleApplier.TryApplyCoverParagraphFormatGaps(
                        livePara,
                        scaledConfig,
                        p.FontSizeScale,
                        listIndex);
                }
                if (isCoverRelatedRole)
                {
                    LogCoverApplyVerdictAfterFastPath(
                        livePara,
                        p,
                        styleKey,
                        config,
                        paraLocalName,
                        coverFontSizeBefore,
                        coverFontBefore,
                        listIndex);
                }
                AutoFormatDiagnostics.LogApplyStyleOutcome(doc, listIndex, p, styleKey, true);
                if (AutoFormatDiagnostics.ShouldLogBodyStyleApplyDetail(p, listIndex))
                {
                    AutoFormatDiagnostics.LogApplyStyleParagraphDetailAfter(
                        doc,
                        listIndex,
                        p,
                        styleKey,
                        true,
                        scaledConfig);
                }
                if (summary != null)
                {
                    summary.StyledParagraphCount++;
                }
                return listIndex + 1;
            }

            // The list string is read before styling only when it will be compared in the verbose
            // reconcile log.
            string listBefore = shouldReconcileList && AutoFormatDiagnostics.IsVerbose
                ? StyleApplier.TryReadParagraphListString(livePara)
                : null;

            if (forceParaOnly)
            {
                // The style is applied first, then the date paragraph's leading whitespace is
                // removed, then either font-only formatting or full signature direct formatting is
                // written, and finally the template color.
                StyleApplier.ApplyStyleToParagraph(livePara, wordStyle, scaledConfig);
                if (p.Role == ParagraphRole.SignatureDate && livePara != null)
                {
                    TryClearSignatureDateLeadingWhitespace(livePara, p);
                }
                if (signatureFontOnly)
                {
                    StyleApplier.ApplySignatureFontOnly(livePara, scaledConfig);
                }
                else
                {
                    StyleApplier.ApplySignatureParagraphDirectFormat(livePara, scaledConfig);
                }
                if (!keepOriginalFontColor)
                {
                    StyleApplier.ApplyParagraphFontColorFromTemplate(
                        livePara,
                        scaledConfig,
                        true);
                }
            }
            else
            {
                // The returned flag records whether unify reconciliation happened and is used only
                // in the verbose verdict log.
                bool appliedUnifyReconcile = StyleApplier.ApplyParagraphStyleForRole(
                    livePara,
                    p,
                    p.Role,
                    wordStyle,
                    scaledConfig,
                    applyDirectFormatForThisParagraph,
                    canFastPathSkip,
                    unifyHeadingNumbering,
                    listIndex);
                // Runs after the style is applied so the configured font values are the last ones
                // written to the range.
                if (usesBuiltInStyle)
                {
                    StyleApplier.ApplyConfiguredFontFormatToRangePreservingUnconfigured(
                        livePara.Range,
                        scaledConfig);
                }
                if (!keepOriginalFontColor)
                {
                    StyleApplier.ApplyParagraphFontColorFromTemplate(
                        livePara,
                        scaledConfig,
                        true);
                }
                // Long cover titles get their direct paragraph format only when override is not
                // forced.
                if (requiresLongCoverTitleFontOverride
                    && scaledConfig != null
                    && !forceOverride)
                {
                    StyleApplier.ApplyLongCoverTitleParagraphDirectFormat(livePara, scaledConfig);
                }
                if (isCoverRelatedRole && livePara != null && scaledConfig != null)
                {
                    StyleApplier.TryApplyCoverParagraphFormatGaps(
                        livePara,
                        scaledConfig,
                        p.FontSizeScale,
                        listIndex);
                }
                if (shouldReconcileList && AutoFormatDiagnostics.IsVerbose)
                {
                    AutoFormatDiagnostics.LogApplyStyleVerdict(
                        listIndex,
                        p,
                        p.Role,
                        styleKey,
                        paraLocalName,
                        listBefore,
                        StyleApplier.TryReadParagraphListString(livePara),
                        appliedUnifyReconcile);
                }
                AutoFormatDiagnostics.LogApplyStyleOutcome(doc, listIndex, p, styleKey, false);
                if (AutoFormatDiagnostics.ShouldLogBodyStyleApplyDetail(p, listIndex))
                {
                    AutoFormatDiagnostics.LogApplyStyleParagraphDetailAfter(
                        doc,
                        listIndex,
                        p,
                        styleKey,
                        false,
                        scaledConfig);
                }
            }

            // Both the signature branch and the full-apply branch reach this cover diagnostic; the
            // fast path logs its own verdict before returning.
            if (isCoverRelatedRole)
            {
                LogCoverApplyVerdictAfterApply(
                    livePara,
                    p,
                    styleKey,
                    config,
                    effectiveFontSize,
                    paraLocalName,
                    coverFontSizeBefore,
                    coverFontBefore,
                    listIndex,
                    fastPathSkipped,
                    forceOverride,
                    forceParaOnly);
            }

            if (summary != null)
            {
                summary.StyledParagraphCount++;
            }

            return listIndex + 1;
        }

        /// <summary>
        /// Verbose-only log for a cover paragraph that took the fast path; it reports the unscaled
        /// template size as both base and effective size, marks the paragraph as fast-path, and
        /// marks nothing as forced.
        /// </summary>
        private static void LogCoverApplyVerdictAfterFastPath(
            Paragraph livePara,
            ParagraphAnalysis p,
            string styleKey,
            FormatStyle config,
            string liveStyleName,
            float coverFontSizeBefore,
            string coverFontBefore,
            int listIndex)
        {
            if (!AutoFormatDiagnostics.IsVerbose)
            {
                return;
            }
            float fontAfter;
            string fontNameAfter;
            StyleApplier.TryReadParagraphFontMetrics(livePara, out fontAfter, out fontNameAfter);
            AutoFormatDiagnostics.LogCoverApplyVerdict(
                listIndex,
                p,
                styleKey,
                config.FontSize,
                config.FontSize,
                p.FontSizeScale,
                true,
                false,
                liveStyleName,
                coverFontSizeBefore,
                coverFontBefore,
                fontAfter,
                fontNameAfter);
        }

        /// <summary>
        /// Verbose-only log after a full or signature apply; it compares the font size and name
        /// read now against the values captured before styling.
        /// </summary>
        private static void LogCoverApplyVerdictAfterApply(
            Paragraph livePara,
            ParagraphAnalysis p,
            string styleKey,
            FormatStyle config,
            double effectiveFontSize,
            string liveStyleName,
            float coverFontSizeBefore,
            string coverFontBefore,
            int listIndex,
            bool fastPathSkipped,
            bool forceOverride,
            bool isSignatureRole)
        {
            if (!AutoFormatDiagnostics.IsVerbose)
            {
                return;
            }
            float fontAfter;
            string fontNameAfter;
            StyleApplier.TryReadParagraphFontMetrics(livePara, out fontAfter, out fontNameAfter);
            // The signature branch does not pass the override flag into its apply calls, so a
            // forced override is never reported for it.
            bool forceApplied = isSignatureRole ? false : forceOverride;
            AutoFormatDiagnostics.LogCoverApplyVerdict(
                listIndex,
                p,
                styleKey,
                config.FontSize,
                effectiveFontSize,
                p.FontSizeScale,
                fastPathSkipped,
                forceApplied,
                liveStyleName,
                coverFontSizeBefore,
                coverFontBefore,
                fontAfter,
                fontNameAfter);
        }

        /// <summary>
        /// Both ends of the block are inclusive. For example, a block from 10 to 12 matches
        /// listIndex 12 but not 13. A negative start means no block was detected.
        /// </summary>
        private static bool ShouldUseSignatureFontOnlyLayout(
            DocumentStructure structure,
            int listIndex)
        {
            SignatureBlockInfo block = structure != null ? structure.SignatureBlock : null;
            if (block == null || block.StartListIndex < 0)
            {
                return false;
            }
            if (listIndex < block.StartListIndex || listIndex > block.EndListIndex)
            {
                return false;
            }
            return block.LayoutKind == SignatureBlockLayoutKind.DualColumn
                || block.LayoutKind == SignatureBlockLayoutKind.PreserveTabs;
        }

        /// <summary>
        /// Removes whitespace at the start of the date paragraph so alignment comes from formatting
        /// alone, then refreshes the analyzed text. Failures are logged as warnings and never
        /// propagate.
        /// </summary>
        private static void TryClearSignatureDateLeadingWhitespace(
            Paragraph paragraph,
            ParagraphAnalysis analysis)
        {
            if (paragraph == null)
            {
                return;
            }

            Range pr = null;
            Range scan = null;
            Range prefix = null;
            try
            {
                pr = paragraph.Range;
                if (pr == null || pr.End <= pr.Start)
                {
                    return;
                }

                // Works on a copy with the final character dropped so the paragraph mark stays
                // untouched; for example, a range reading two spaces, then ab, then the mark gives
                // a scan of four characters, two of them leading whitespace.
                scan = pr.Duplicate;
                if (scan.End > scan.Start)
                {
                    scan.MoveEnd(WdUnits.wdCharacter, -1);
                }
                if (scan.End <= scan.Start)
                {
                    return;
                }

                string text = scan.Text ?? string.Empty;
                int leadingWs = 0;
                // char.IsWhiteSpace also matches the ideographic full-width space, so full-width
                // indents are removed too.
                while (leadingWs < text.Length && char.IsWhiteSpace(text[leadingWs]))
                {
                    leadingWs++;
                }
                if (leadingWs <= 0)
                {
                    return;
                }

                prefix = scan.Duplicate;
                // The prefix spans exactly the counted leading characters from the scan start; a
                // paragraph that is all whitespace has its whole text before the mark removed.
                prefix.End = prefix.Start + leadingWs;
                if (!WordHelper.TryReplaceRangeText(prefix, string.Empty))
                {
                    return;
                }

                if (analysis != null)
                {
                    string refreshed = DocumentStructureAnalyzer.SafeGetParagraphText(paragraph);
                    // An empty refreshed text does not overwrite the stored text.
                    if (!string.IsNullOrEmpty(refreshed))
                    {
                        analysis.Text = refreshed;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning(
                    "AutoFormat 落款日期清除段首空白失败：" + ex.Message, ex);
            }
            finally
            {
                // Only the two duplicated ranges are released, and release errors are ignored so
                // cleanup cannot mask the result.
                if (prefix != null)
                {
                    try { Marshal.ReleaseComObject(prefix); }
                    catch { }
                }
                if (scan != null)
                {
                    try { Marshal.ReleaseComObject(scan); }
                    catch { }
                }
            }
        }
    }
}
