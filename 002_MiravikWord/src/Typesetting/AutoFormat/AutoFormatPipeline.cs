/*
 * Runs one-click typesetting on a Word document as a fixed, ordered list of named steps. Each step
 * reads and writes one shared FormatPipelineContext. Apply finds the active document and resolves
 * its template, then runs the core inside undo and performance scopes; RunFormatPipeline runs the
 * same core for a document and template the caller supplies. A process-wide flag lets only one run
 * proceed at a time and records the owning thread so reentry can be detected. The
 * structure-analysis step fills the context's Structure and captured formats that later steps
 * depend on, and these formats are restored after the steps and released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Miravik.Word.Typesetting.AutoFormat.Apply;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Miravik.Word.Typesetting.AutoFormat.Template;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Common;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Typesetting.AutoFormat
{
    /// <summary>
    /// 一键排版主流程编排：模板加载 → 结构识别 → 批量应用样式 → 后处理。
    /// </summary>
    public static class AutoFormatPipeline
    {
        /// <summary>
        /// 1 while a run holds the pipeline and 0 otherwise; it is claimed only by CompareExchange
        /// in EnterFormatRun and cleared in ExitFormatRun.
        /// </summary>
        private static int _formatRunning;
        /// <summary>
        /// Managed thread id of the run's owner, or 0 when idle; it is written just after the flag
        /// is claimed.
        /// </summary>
        private static int _formatRunThreadId;

        /// <summary>当前线程是否在一键排版执行期间（用于阻止重入调度）。</summary>
        internal static bool IsCurrentFormatRunThread
        {
            get
            {
                // Both conditions must hold, so other threads get false during a run. The owner
                // also gets false in the short gap after the flag is set and before the id is
                // written.
                return Volatile.Read(ref _formatRunning) != 0
                    && Volatile.Read(ref _formatRunThreadId) == Thread.CurrentThread.ManagedThreadId;
            }
        }

        private static void EnterFormatRun()
        {
            // The apartment check comes before the flag is touched, so a call from a non-STA
            // thread throws without leaving the pipeline marked busy.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                throw new InvalidOperationException("一键排版须在宿主 STA 线程执行。");
            // Atomically claims the flag; a concurrent or nested second call throws at once
            // instead of waiting for the first to finish.
            if (Interlocked.CompareExchange(ref _formatRunning, 1, 0) != 0)
                throw new InvalidOperationException("一键排版正在执行，请等待本次操作完成。");
            Volatile.Write(ref _formatRunThreadId, Thread.CurrentThread.ManagedThreadId);
        }

        private static void ExitFormatRun()
        {
            // The message pump is reset while this run still owns the flag.
            FormatPipelineSupport.ResetMessagePump();
            // The id is cleared before the flag is released. A run that claims the flag afterwards
            // therefore writes its own id without this exit overwriting it with 0.
            Volatile.Write(ref _formatRunThreadId, 0);
            Interlocked.Exchange(ref _formatRunning, 0);
        }


        /// <summary>
        /// Matches text that ends in contract, agreement, specification, code of practice, standard
        /// or quota, optionally followed by template or sample. It is tested only against the
        /// leading non-blank paragraphs, to spot document titles whose numbering carries meaning.
        /// </summary>
        private static readonly Regex ContentNumberedDocumentTitle = new Regex(
            "(?:合同|协议书?|规范|规程|标准|定额)(?:范本|样本)?$",
            RegexOptions.Compiled);

        /// <summary>
        /// Returns true when the source numbering should be kept, so unified heading numbering is
        /// skipped. It errs toward true: a null structure, a detected pattern or any failure while
        /// scanning Word stories all yield true. Only cancellation propagates.
        /// </summary>
        private static bool MustKeepSourceNumbering(Document doc, DocumentStructure structure)
        {
            if (structure?.Paragraphs == null) return true;

            // Counts non-blank paragraphs only. A matching title in the sixth non-blank paragraph
            // returns true; one in the seventh is ignored.
            int checkedParagraphs = 0;
            foreach (var p in structure.Paragraphs)
            {
                // Keeps the host responsive during long loops over large documents.
                FormatPipelineSupport.PumpMessagesIfDue();
                if (p == null) continue;
                if (!string.IsNullOrWhiteSpace(p.Text))
                {
                    checkedParagraphs++;
                    if (checkedParagraphs <= 6
                        && ContentNumberedDocumentTitle.IsMatch(p.Text.Trim()))
                        return true;
                }
                // A preserved original outline deeper than level 4 counts as deep structure that
                // renumbering would flatten.
                if (p.PreserveOriginalOutline && p.OriginalOutlineLevel > 4)
                    return true;
                // Any real heading outline level (1–9) on a paragraph inside a container forces
                // keeping the numbering.
                if (p.IsInsideContainer && p.OriginalOutlineLevel >= 1 && p.OriginalOutlineLevel <= 9)
                    return true;

                // The numbering-pattern checks below apply to heading roles only.
                if (!TitleNumberStripper.IsHeadingRole(p.Role))
                    continue;
                var m = NumberingPatternMatcher.Match(p.Text);
                // An ambiguous content prefix or the chapter_条 pattern, found by either the
                // matcher or earlier detection, means the numbers may be content.
                if (m.HasAmbiguousContentPrefix || m.PatternId == "chapter_条" || p.DetectedNumberPattern == "chapter_条")
                    return true;
            }

            try
            {
                // Walks every story collection and follows each linked chain through
                // NextStoryRange. Main-text stories are skipped because the structure loop above
                // covers them. A heading-level outline (1–9, below Word's body-text level) in a
                // header, footer or other story returns true.
                foreach (Range storyStart in doc.StoryRanges)
                {
                    var story = storyStart;
                    while (story != null)
                    {
                        FormatPipelineSupport.PumpMessagesIfDue();
                        if (story.StoryType != WdStoryType.wdMainTextStory)
                        {
                            foreach (Paragraph paragraph in story.Paragraphs)
                            {
                                FormatPipelineSupport.PumpMessagesIfDue();
                                int level = (int)paragraph.Format.OutlineLevel;
                                if (level >= 1 && level <= 9) return true;
                            }
                        }

                        var next = story.NextStoryRange;
                        // If a story links back to itself, the loop would never end, so the scan
                        // stops and keeps the numbering.
                        if (ReferenceEquals(next, story)) return true;
                        story = next;
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { return true; }

            // Reached only when no paragraph and no story gave a reason to keep numbering.
            return false;
        }

        /// <summary>按默认/指定模板执行完整一键排版。</summary>
        public static void RunFormatPipeline(Document doc, FormatTemplate template, FormatOptions options, FormatSummary summary)
        {
            // Null arguments return silently before the flag is claimed. A null options is
            // accepted because the context substitutes defaults.
            if (doc == null || template == null || summary == null) return;
            // Called outside the try, so when it throws (busy or non-STA) the finally does not run
            // and cannot release another run's flag.
            EnterFormatRun();
            try
            {
                RunFormatPipelineCore(doc, template, options, summary);
            }
            finally
            {
                ExitFormatRun();
            }
        }

        private static void RunFormatPipelineCore(Document doc, FormatTemplate template,
            FormatOptions options, FormatSummary summary)
        {
            // Options pass through CopyForRun here, and steps read and change the context's
            // Options rather than the caller's reference.
            var ctx = new FormatPipelineContext(doc, template, options, summary);
            // The pump and front-matter binding are set up before the try. Unbind runs in the
            // finally even when a step or validation throws.
            FormatPipelineSupport.InitializeMessagePump(doc);
            FrontMatterRunScope.Bind(summary);
            try
            {
                FormatPipelineSupport.ValidateTargetDocument(doc);
                FloatingShapeAnchorDiagnostics.LogPipelineBoundary(doc, "流水线开始");

                // Steps run strictly in list order, and each is passed to SafeRun with its display
                // name, the summary and the document.
                foreach (var step in BuildDefaultSteps())
                {
                    FormatPipelineSupport.SafeRun(step.Name, summary, doc, delegate
                    {
                        step.Action(ctx);
                    });
                }

                // The document is validated again after all steps, before captured formats are
                // restored.
                FormatPipelineSupport.ValidateTargetDocument(doc);
                // Restoration runs only if no exception escaped the steps. Release below always
                // runs, even when Structure or the captured list is still null.
                ParagraphStyleBatchApplier.RestoreBodyListParagraphFormats(ctx.Structure, summary);
                HeaderFooterApplier.RestoreProtectedFooterParagraphFormats(
                    ctx.ProtectedFooterParagraphFormats, ctx.Options, summary);
                FloatingShapeAnchorDiagnostics.LogPipelineBoundary(doc, "流水线结束");
            }
            finally
            {
                ParagraphStyleBatchApplier.ReleaseBodyListParagraphFormats(ctx.Structure);
                HeaderFooterApplier.ReleaseProtectedFooterParagraphFormats(ctx.ProtectedFooterParagraphFormats);
                FrontMatterRunScope.Unbind();
            }
        }

        /// <summary>
        /// A new array is built per call. Order matters: structure analysis sets c.Structure before
        /// any step that reads it, style definitions precede per-paragraph styling, and manual
        /// number stripping follows heading numbering and paragraph styling.
        /// </summary>
        private static IReadOnlyList<FormatPipelineStep> BuildDefaultSteps()
        {
            return new[]
            {
                new FormatPipelineStep("清理文档末尾空白页", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.RemoveTrailingBlankPages(c.Document);
                }),
                new FormatPipelineStep("换行符转回车", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.ConvertLineBreaksToParagraphs(c.Document, c.Summary);
                }),
                new FormatPipelineStep("识别文档结构", delegate(FormatPipelineContext c)
                {
                    // The list and footer paragraph formats are captured immediately after
                    // analysis, before any styling step can change them, so they can be restored
                    // at the end.
                    c.Structure = FormatPipelineSteps.AnalyzeDocument(c.Document, c.Options, c.Summary);
                    ParagraphStyleBatchApplier.CaptureBodyListParagraphFormats(c.Structure, c.Options);
                    c.ProtectedFooterParagraphFormats =
                        HeaderFooterApplier.CaptureProtectedFooterParagraphFormats(c.Document);
                    // Source-numbering checks run only when unification is requested and the
                    // template has enabled numbering.
                    if (c.Options.UnifyHeadingNumbering
                        && c.Template.Numbering != null
                        && c.Template.Numbering.Enabled)
                    {
                        // 统一编号是破坏性清洗：若源文件已有可确认的目录/附录编号，
                        // 或正文含深层 OutlineLevel，不能自动关闭其深度判定。
                        if (MustKeepSourceNumbering(c.Document, c.Structure))
                        {
                            // Switching the option off in the context makes the later numbering
                            // and stripping steps see unification as off for the rest of this run.
                            c.Options.UnifyHeadingNumbering = false;
                            c.Summary.Warnings.Add("检测到可能有内容意义的编号、原有深层大纲或正文范围外标题，已保留本次原编号；统一编号设置未更改。");
                        }
                        else if (MultiLevelNumberingBuilder.IsHeadingNumberingAlreadyApplied(
                                     c.Structure, c.Template.Numbering))
                        {
                            // 二次排版：标题多级列表已生效，跳过重复写入列表与 StripNumber。
                            c.Options.UnifyHeadingNumbering = false;
                        }
                    }
                }),
                new FormatPipelineStep("写入样式定义", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.ApplyStyleDefinitions(c.Document, c.Template);
                }),
                new FormatPipelineStep("前辅文区套用样式", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.ApplyFrontMatterStyles(c.Document, c.Structure, c.Template);
                }),
                new FormatPipelineStep("范本篇名摘链", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.PrepareInstructionDocumentList(c.Document, c.Structure);
                }),
                new FormatPipelineStep("应用多级标题自动编号", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.ApplyHeadingNumbering(
                        c.Document, c.Template, c.Options, c.Structure, c.Summary);
                }),
                new FormatPipelineStep("正文区浮动普通图片转嵌入并居中", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.ConvertBodyFloatingPicturesToInline(
                        c.Document, c.Structure, c.Options, c.Summary);
                }),
                new FormatPipelineStep("逐段套用目标样式", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.ApplyParagraphStyles(
                        c.Document, c.Structure, c.Template, c.Summary, c.Options);
                }),
                new FormatPipelineStep("正文区普通图片段居中校正", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.RecenterBodyFloatingPictureParagraphs(c.Structure, c.Summary);
                }),
                new FormatPipelineStep("落款区双栏版式", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.ApplySignatureBlockLayout(
                        c.Document, c.Structure, c.Template, c.Options);
                }),
                new FormatPipelineStep("落款排版", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.ApplySignatureGeometry(c.Document, c.Structure);
                }),
                new FormatPipelineStep("签署区分栏", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.ApplySigningBlockColumns(
                        c.Document, c.Structure, c.Summary);
                }),
                new FormatPipelineStep("剥离标题手工编号", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.StripHeadingManualNumbers(
                        c.Structure, c.Template, c.Options, c.Summary);
                }),
                new FormatPipelineStep("套用表格与图题样式", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.ApplyTableAndFigureStyles(
                        c.Document, c.Structure, c.Template, c.Options, c.Summary);
                }),
                new FormatPipelineStep("应用页面边距与页眉页脚", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.ApplyPageMargins(c.Document, c.Template, c.Summary, c.Options);
                }),
                new FormatPipelineStep("重建/更新目录", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.RebuildTableOfContents(
                        c.Document, c.Template, c.Structure, c.Options, c.Summary);
                }),
                new FormatPipelineStep("应用页脚居中页码", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.ApplyCenteredPageNumberFooter(
                        c.Document, c.Structure, c.Template, c.Options, c.Summary);
                }),
                new FormatPipelineStep("宣传页独立成页", delegate(FormatPipelineContext c)
                {
                    FormatPipelineSteps.SeparateBrandPage(c.Document, c.Structure, c.Options);
                }),
            };
        }

        /// <summary>
        /// Formats the active document with default options.
        /// </summary>
        public static FormatSummary ApplyDefault()
        {
            return Apply(new FormatOptions());
        }

        public static FormatSummary Apply(FormatOptions options)
        {
            // A null options is treated as the defaults.
            if (options == null) options = new FormatOptions();

            // Success starts false and becomes true only if the pipeline finishes without recorded
            // errors.
            var summary = new FormatSummary { Success = false };
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Microsoft.Office.Interop.Word.Application app = null;
            // Records whether this call claimed the flag, so the finally only exits a run it owns.
            // A busy or non-STA failure in EnterFormatRun lands in the catch as an error message.
            bool running = false;
            try
            {
                EnterFormatRun();
                running = true;
                app = AcquireActiveWordApplication();
                // A missing application or no open document produces the same error result.
                var doc = app?.ActiveDocument;
                if (doc == null)
                {
                    summary.Errors.Add("未检测到活动 Word 文档。");
                    return summary;
                }

                // Any protection type other than none stops the run before template loading.
                if (doc.ProtectionType != WdProtectionType.wdNoProtection)
                {
                    summary.Errors.Add("文档受保护，无法执行一键排版。");
                    return summary;
                }

                // The summary records options.TemplateName when it is non-blank, otherwise the
                // config's DefaultTemplate. Example: a blank name with default "X" records "X".
                var config = FormatTemplateLoader.LoadMergedConfig();
                var template = FormatTemplateLoader.ResolveTemplate(config, options.TemplateName);
                summary.TemplateName = !string.IsNullOrWhiteSpace(options.TemplateName)
                    ? options.TemplateName
                    : config.DefaultTemplate;
                summary.TemplateDisplayName = template.DisplayName;

                // One undo entry is named after the template display name, with "一键排版" as the
                // fallback. The performance scope is inner, so it is disposed before the undo
                // scope closes.
                using (new WordUndoScope(app, string.IsNullOrWhiteSpace(template.DisplayName) ? "一键排版" : template.DisplayName))
                using (new PerformanceScope(app))
                {
                    RunFormatPipelineCore(doc, template, options, summary);
                }

                // Errors recorded by steps, even without an exception, leave Success false.
                summary.Success = summary.Errors.Count == 0;
            }
            catch (Exception ex)
            {
                // Exceptions, including the busy or non-STA ones from EnterFormatRun, are logged
                // and turned into a summary error rather than rethrown.
                LogHelper.Error("AutoFormat 主流程异常", ex);
                summary.Errors.Add("一键排版主流程异常：" + ex.Message);
                summary.Success = false;
            }
            finally
            {
                if (running) ExitFormatRun();
                // Elapsed time is recorded on every path, including early returns and failures.
                sw.Stop();
                summary.ElapsedMilliseconds = sw.ElapsedMilliseconds;
                LogHelper.Info("[Perf][AutoFormat] 总耗时 " + summary.ElapsedMilliseconds + " ms");
            }

            return summary;
        }
        /// <summary>
        /// Applies a role to the current selection. It does not claim the run flag and delegates
        /// entirely to ManualStyleApplier.
        /// </summary>
        public static string ApplyRoleToCurrentSelection(
            ParagraphRole role, string templateName = null)
        {
            var app = AcquireActiveWordApplication();
            return ManualStyleApplier.ApplyRoleToSelection(app, role, templateName);
        }

        /// <summary>
        /// 在 STA 宿主线程中解析活动 Word；不执行 UI/DoEvents，供 MiraVik.Ai 等宿主线程调用。
        /// </summary>
        public static Microsoft.Office.Interop.Word.Application AcquireActiveWordApplication()
        {
            return FormatPipelineSupport.AcquireActiveWordApplication();
        }
    }

    /// <summary>一键排版执行上下文。</summary>
    public sealed class FormatPipelineContext
    {
        public FormatPipelineContext(
            Document document, FormatTemplate template,
            FormatOptions options, FormatSummary summary)
        {
            Document = document;
            Template = template;
            // A null options becomes new defaults, and then ProtectNormalStyle is forced on
            // whatever the caller asked for.
            Options = (options ?? new FormatOptions()).CopyForRun();
            // 一键排版不得修改全局 Normal 模板（Save 时会弹「要保存吗？」）
            Options.ProtectNormalStyle = true;
            Summary = summary;
        }

        public Document Document { get; private set; }
        public FormatTemplate Template { get; private set; }
        public FormatOptions Options { get; private set; }
        public FormatSummary Summary { get; private set; }
        /// <summary>
        /// Set by the structure-analysis step and null until then; later steps and the final
        /// restore read it.
        /// </summary>
        public DocumentStructure Structure { get; set; }
        /// <summary>
        /// Paragraph-and-format pairs captured from footers during structure analysis, restored and
        /// then released at the end of the core run.
        /// </summary>
        internal List<KeyValuePair<Paragraph, ParagraphFormat>> ProtectedFooterParagraphFormats { get; set; }
    }

    /// <summary>一键排版流水线中的具名步骤。</summary>
    internal sealed class FormatPipelineStep
    {
        /// <summary>
        /// Pairs a display name, passed to SafeRun, with the action that runs against the shared
        /// context.
        /// </summary>
        public FormatPipelineStep(string name, Action<FormatPipelineContext> action)
        {
            Name = name;
            Action = action;
        }

        public string Name { get; private set; }
        public Action<FormatPipelineContext> Action { get; private set; }
    }
}
