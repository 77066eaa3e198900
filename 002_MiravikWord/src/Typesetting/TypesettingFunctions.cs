/*
 * Static entry points that run typesetting commands on the active Word document and report the
 * outcome to the user. Most document-editing commands follow one path: run under a wait cursor,
 * get the Word application from AutoFormatPipeline, stop with a message if there is no active
 * document or it is protected, then call a formatter inside nested WordUndoScope and
 * PerformanceScope blocks and show its result through InfoBox. Saved user preferences are read
 * from the application Settings as a template name plus a JSON options string, and
 * BuildFormatOptionsFromSettings turns them into FormatOptions for the one-click format and the
 * title and heading detectors. The role methods at the end hand a fixed ParagraphRole for the
 * current selection to AutoFormatPipeline.ApplyRoleToCurrentSelection and return its text
 * unchanged.
 */
using System;
using System.Windows.Forms;

using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Model;
using Miravik.Word.Component;
using Miravik.Word.Typesetting.AutoFormat;
using Miravik.Word.Typesetting.AutoFormat.Apply;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Microsoft.Office.Core;

using Application = Microsoft.Office.Interop.Word.Application;

namespace Miravik.Word.Typesetting
{
    /// <summary>
    /// 排版功能类，处理 Word 文档的自动排版和任务窗格管理。
    /// </summary>
    public static class TypesettingFunctions
    {
        /// <summary>
        /// 【一键方式】在当前文档自动排版
        /// </summary>
        public static void ApplyAutoFormatWithUserSettings()
        {
            // Options come from the saved settings, so the selected template and saved switches
            // apply; success is shown as an info box and failure as an error box, both using the
            // brief summary text rather than the full display text.
            RunWithWaitCursor(() =>
            {
                FormatSummary summary = AutoFormatPipeline.Apply(BuildFormatOptionsFromSettings());
                if (summary.Success)
                {
                    InfoBox.ShowInfo(summary.ToUserBriefText());
                }
                else
                {
                    InfoBox.ShowError(summary.ToUserBriefText());
                }
            });
        }

        /// <summary>
        /// Reads the settings afresh on every call. A null or empty template name falls back to
        /// cost_report, but a whitespace-only name is kept as is, whereas
        /// LoadCurrentTableFormatting uses IsNullOrWhiteSpace and would fall back for it.
        /// </summary>
        private static FormatOptions BuildFormatOptionsFromSettings()
        {
            string tmpl = Miravik.Word.Properties.Settings.Default.AutoFormatSelectedTemplate;
            if (string.IsNullOrEmpty(tmpl))
                tmpl = "cost_report";

            // These defaults hold when the JSON is empty, a key is absent, or parsing fails.
            // Values are assigned one at a time, so an exception part way through keeps what was
            // already read: if applyWordTableFormatting parses but unifyHeadingNumbering cannot be
            // converted to bool, maxLevel and applyWordTableFormatting keep their parsed values
            // while the rest stay at these defaults.
            int maxLevel = 4;
            bool applyWordTableFormatting = false;
            bool unifyHeadingNumbering = false;
            bool detectCover = true;
            bool applyPageMargins = true;
            try
            {
                string json = Miravik.Word.Properties.Settings.Default.AutoFormatSettings;
                if (!string.IsNullOrEmpty(json))
                {
                    var obj = Newtonsoft.Json.Linq.JObject.Parse(json);
                    // The value is passed as a string, or as null when the key is missing; how
                    // either case maps to a level is decided by ParseMaxHeadingLevel.
                    maxLevel = FormatOptions.ParseMaxHeadingLevel(obj["maxHeadingLevel"]?.ToString());
                    // A missing key makes the null-conditional yield null, so the coalescing
                    // default applies; two keys default to true and the rest to false.
                    applyWordTableFormatting = obj["applyWordTableFormatting"]?.ToObject<bool>() ?? false;
                    unifyHeadingNumbering = obj["unifyHeadingNumbering"]?.ToObject<bool>() ?? false;
                    detectCover = obj["detectCover"]?.ToObject<bool>() ?? true;
                    applyPageMargins = obj["applyPageMargins"]?.ToObject<bool>() ?? true;
                }
            }
            catch
            {
                // 解析失败使用默认值
            }

            // One saved switch drives both ApplyWordTableFormatting and ProcessTablesAndFigures.
            // Properties not set here keep whatever FormatOptions initialises them to.
            return new FormatOptions
            {
                TemplateName = tmpl,
                MaxHeadingLevel = maxLevel,
                ApplyWordTableFormatting = applyWordTableFormatting,
                ProcessTablesAndFigures = applyWordTableFormatting,
                UnifyHeadingNumbering = unifyHeadingNumbering,
                DetectCover = detectCover,
                ApplyPageMargins = applyPageMargins,
            };
        }

        /// <summary>
        /// 【任务窗格方式-模版及设置】加载一键排版设置任务窗格
        /// </summary>
        public static void ShowAutoFormatSettings()
        {
            // The pane content is produced by the lambda passed to WindowTask.Show, so
            // AutoFormatUIController.ShowSettingsPane runs when WindowTask invokes it, not before
            // the call.
            WindowTask.Show("模板与设置", () => AutoFormatUIController.ShowSettingsPane(), TaskPaneSizeType.Wide, MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 480, false);
        }

        /// <summary>
        /// 【按钮方式-全文表格排版】对全文表格执行排版
        /// </summary>
        public static void FormatAllTablesInDocument()
        {
            RunWithWaitCursor(() =>
            {
                Application wordApplication = AutoFormatPipeline.AcquireActiveWordApplication();
                // The null-conditional covers both a null application and an application with no
                // active document in one test.
                if (wordApplication?.ActiveDocument == null)
                {
                    InfoBox.ShowError("未检测到活动 Word 文档。");
                    return;
                }

                // Any protection type other than none ends the command before the document is
                // touched.
                if (wordApplication.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    InfoBox.ShowWarning("文档受保护，无法执行表格排版。");
                    return;
                }

                // Because the usings are nested, the PerformanceScope is disposed before the
                // WordUndoScope, and both are disposed even if the formatter throws; the exception
                // then reaches RunWithWaitCursor, which restores the cursor and lets it propagate.
                using (new WordUndoScope(wordApplication, "表格排版"))
                using (new PerformanceScope(wordApplication))
                {
                    // The table settings may be null when the template cannot be resolved, has no
                    // table section, or loading failed; WordTableFormatter receives that null as
                    // is.
                    WordTableFormatResult result = WordTableFormatter.FormatAllTables(wordApplication.ActiveDocument, LoadCurrentTableFormatting());
                    if (result.Success)
                    {
                        InfoBox.ShowInfo(result.Message);
                    }
                    else
                    {
                        InfoBox.ShowWarning(result.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Resolves the table formatting of the selected template by loading the merged template
        /// configuration and looking the template up by name. Any exception is logged as a warning
        /// and turned into null, so callers never see a loading failure; a null template from
        /// ResolveTemplate also yields null.
        /// </summary>
        private static FormatTableFormatting LoadCurrentTableFormatting()
        {
            try
            {
                string templateName = Miravik.Word.Properties.Settings.Default.AutoFormatSelectedTemplate;
                if (string.IsNullOrWhiteSpace(templateName))
                    templateName = "cost_report";

                FormatTemplateConfig config = Miravik.Word.Typesetting.AutoFormat.Template.FormatTemplateLoader.LoadMergedConfig();
                FormatTemplate template = Miravik.Word.Typesetting.AutoFormat.Template.FormatTemplateLoader.ResolveTemplate(config, templateName);
                return template?.TableFormatting;
            }
            catch (Exception ex)
            {
                // The exception message goes into the log text and the exception object is passed
                // as well.
                LogHelper.Warning("读取一键排版表格配置失败，使用默认表格排版参数：" + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// 【任务窗格方式-模版详解】加载模板详解任务窗格
        /// </summary>
        public static void ShowAutoFormatTemplateDetail()
        {
            // Unlike ShowAutoFormatSettings, no task pane parameters are chosen here; the
            // controller decides how the detail view is shown for the current selection.
            AutoFormatUIController.ShowTemplateDetailForCurrentSelection();
        }

        /// <summary>
        /// Runs the action synchronously on the calling thread. A null action returns at once
        /// without touching the cursor. Exceptions from the action are not caught here, only the
        /// cursor restore in finally is guaranteed.
        /// </summary>
        private static void RunWithWaitCursor(Action action)
        {
            if (action == null) return;
            Cursor previous = Cursor.Current;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                action();
            }
            finally
            {
                // If no cursor was recorded, the default cursor is used instead of leaving the
                // wait cursor in place.
                Cursor.Current = previous ?? Cursors.Default;
            }
        }

        /// <summary>
        /// 【底层方式】在当前文档自动排版（全量，修改文档）
        /// </summary>
        public static string ApplyAutoFormat()
        {
            // The lambda runs synchronously, so result is assigned before the return unless
            // ApplyDefault or ToDisplayText throws, in which case the exception escapes and
            // nothing is returned.
            string result = null;
            RunWithWaitCursor(() =>
            {
                // No dialog is shown; the full display text is returned for the caller to present.
                var summary = AutoFormatPipeline.ApplyDefault();
                result = summary.ToDisplayText();
            });
            return result;
        }

        /// <summary>
        /// 【底层方式】对当前选区或全文应用指定模板（全量，修改文档）
        /// </summary>
        public static string ApplyAutoFormatWithTemplate(string templateName)
        {
            string result = null;
            RunWithWaitCursor(() =>
            {
                // Only the template name is set and it is passed through without the cost_report
                // fallback, so a null or empty name reaches the pipeline unchanged; all other
                // options are FormatOptions defaults rather than saved settings.
                var summary = AutoFormatPipeline.Apply(new FormatOptions { TemplateName = templateName });
                result = summary.ToDisplayText();
            });
            return result;
        }

        /// <summary>
        /// 【任务窗格方式-一键排版执行】执行当前设置并显示完整统计
        /// </summary>
        public static void ApplyAutoFormatAndShow()
        {
            RunWithWaitCursor(() =>
            {
                // Fixed options independent of the saved settings: table and figure processing are
                // off, a manual table of contents may be replaced, an existing automatic one is
                // not updated, and signature detection and layout are on. TemplateName is not set,
                // so it stays at the FormatOptions default.
                var options = new FormatOptions
                {
                    ProcessTablesAndFigures = false,
                    ApplyWordTableFormatting = false,
                    AllowManualTocReplacement = true,
                    UpdateExistingAutoToc = false,
                    DetectDualSignatureColumns = true,
                    ApplySignatureBlockLayout = true
                };
                var summary = AutoFormatPipeline.Apply(options);
                // The full text goes to the log while the user sees only the brief text; failure
                // is logged as a warning.
                string text = summary.ToDisplayText();
                if (summary.Success)
                {
                    LogHelper.Info("[AutoFormat] " + text);
                    InfoBox.ShowInfo(summary.ToUserBriefText());
                }
                else
                {
                    LogHelper.Warning("[AutoFormat] " + text);
                    InfoBox.ShowError(summary.ToUserBriefText());
                }
            });
        }

        /// <summary>
        /// 【按钮方式-清理异常换行】清理硬换行、不可见控制符和未知控制符
        /// </summary>
        public static string CleanAbnormalLineBreaksInDocument()
        {
            // Unlike the other button commands this one uses no wait cursor and shows no dialog;
            // every outcome, including the guard failures, is returned as a message string for the
            // caller to display.
            Application wordApplication = AutoFormatPipeline.AcquireActiveWordApplication();
            if (wordApplication?.ActiveDocument == null)
            {
                return "未检测到活动 Word 文档。";
            }

            if (wordApplication.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
            {
                return "文档受保护，无法清理异常换行。";
            }

            AbnormalLineBreakResult result;
            using (new WordUndoScope(wordApplication, "清理异常换行"))
            using (new PerformanceScope(wordApplication))
            {
                // Uses Smart mode and a fresh FormatOptions, so saved user settings do not
                // influence this cleanup.
                result = AbnormalLineBreakProcessor.ProcessDocument(
                    wordApplication.ActiveDocument,
                    AbnormalLineBreakMode.Smart,
                    null,
                    new FormatOptions());
            }

            // The reported count adds paragraph conversions and merges: 3 converted plus 2 merged
            // gives the message with 5.
            return "已清理异常换行 " + (result.ConvertedToParagraph + result.Merged) + " 处。";
        }

        /// <summary>
        /// 【按钮方式-换行符转回车】将主正文普通段落中的真实换行符转换为段落
        /// </summary>
        public static void ConvertLineBreaksToParagraphsInDocument()
        {
            RunWithWaitCursor(() =>
            {
                Application wordApplication = AutoFormatPipeline.AcquireActiveWordApplication();
                if (wordApplication?.ActiveDocument == null)
                {
                    InfoBox.ShowError("未检测到活动 Word 文档。");
                    return;
                }

                if (wordApplication.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    InfoBox.ShowWarning("文档受保护，无法将换行符转换为回车。");
                    return;
                }

                AbnormalLineBreakResult result;
                using (new WordUndoScope(wordApplication, "换行符转回车"))
                using (new PerformanceScope(wordApplication))
                {
                    // The message below reports only ConvertedToParagraph from the returned
                    // result.
                    result = LineBreakToParagraphConverter.ConvertDocumentMainParagraphs(wordApplication.ActiveDocument, null);
                }

                InfoBox.ShowInfo("已将主正文普通段落中的 " + result.ConvertedToParagraph + " 个换行符转为回车。表格、文本框等对象未处理。");
            });
        }

        /// <summary>
        /// 【按钮方式-清理末尾空白页】移除正文末尾的连续空白页
        /// </summary>
        public static void CleanTrailingBlankPagesInDocument()
        {
            RunWithWaitCursor(() =>
            {
                Application wordApplication = AutoFormatPipeline.AcquireActiveWordApplication();
                if (wordApplication?.ActiveDocument == null)
                {
                    InfoBox.ShowError("未检测到活动 Word 文档。");
                    return;
                }

                if (wordApplication.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    InfoBox.ShowWarning("文档受保护，无法清理末尾空白页。");
                    return;
                }

                string message;
                using (new WordUndoScope(wordApplication, "清理末尾空白页"))
                using (new PerformanceScope(wordApplication))
                {
                    // The cleaner builds the user message itself, and it is always shown as info,
                    // whatever it reports.
                    message = TrailingBlankPageCleaner.CleanAndBuildMessage(wordApplication.ActiveDocument);
                }

                InfoBox.ShowInfo(message);
            });
        }

        /// <summary>
        /// 【按钮方式-落款排版】标准化中文落款的姓名日期或印章日期格式
        /// </summary>
        public static void FormatSignatureInDocument()
        {
            RunWithWaitCursor(() =>
            {
                Application wordApplication = AutoFormatPipeline.AcquireActiveWordApplication();
                if (wordApplication?.ActiveDocument == null)
                {
                    InfoBox.ShowError("未检测到活动 Word 文档。");
                    return;
                }

                if (wordApplication.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    InfoBox.ShowWarning("文档受保护，无法进行落款排版。");
                    return;
                }

                using (new WordUndoScope(wordApplication, "落款排版"))
                using (new PerformanceScope(wordApplication))
                {
                    // Both the document and the current selection are passed, so the formatter can
                    // work from the selection or detect the signature itself; a failed result is
                    // shown as a warning rather than an error.
                    SignatureFormatResult result = SignatureFormatter.FormatSelectionOrDetect(
                        wordApplication.ActiveDocument,
                        wordApplication.Selection);

                    if (result.Success)
                    {
                        InfoBox.ShowInfo(result.Message);
                    }
                    else
                    {
                        InfoBox.ShowWarning(result.Message);
                    }
                }
            });
        }

        /// <summary>
        /// 【按钮方式-签署区分栏】为双位置落款启动双列横向排版和行级对齐
        /// </summary>
        public static void FormatSigningBlockColumnsInDocument()
        {
            RunWithWaitCursor(() =>
            {
                Application wordApplication = AutoFormatPipeline.AcquireActiveWordApplication();
                if (wordApplication?.ActiveDocument == null)
                {
                    InfoBox.ShowError("未检测到活动 Word 文档。");
                    return;
                }

                if (wordApplication.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    InfoBox.ShowWarning("文档受保护，无法进行签署区分栏。");
                    return;
                }

                using (new WordUndoScope(wordApplication, "签署区分栏"))
                using (new PerformanceScope(wordApplication))
                {
                    // Same guard, scope and reporting pattern as the signature command, with the
                    // signing-block column formatter receiving the document and selection.
                    SigningBlockColumnFormatResult result = SigningBlockColumnFormatter.FormatSelectionOrDetect(
                        wordApplication.ActiveDocument,
                        wordApplication.Selection);

                    if (result.Success)
                    {
                        InfoBox.ShowInfo(result.Message);
                    }
                    else
                    {
                        InfoBox.ShowWarning(result.Message);
                    }
                }
            });
        }

        /// <summary>
        /// 【按钮方式-识别文章题目】识别并格式化文章标题候选段落
        /// </summary>
        public static void DetectDocumentTitleInDocument()
        {
            RunWithWaitCursor(() =>
            {
                Application wordApplication = AutoFormatPipeline.AcquireActiveWordApplication();
                if (wordApplication?.ActiveDocument == null)
                {
                    InfoBox.ShowError("未检测到活动 Word 文档。");
                    return;
                }

                if (wordApplication.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    InfoBox.ShowWarning("文档受保护，无法识别文章题目。");
                    return;
                }

                using (new WordUndoScope(wordApplication, "识别文章题目"))
                using (new PerformanceScope(wordApplication))
                {
                    // Settings are read inside the undo and performance scopes, so the saved
                    // template and heading options apply to title detection just as they do to the
                    // one-click format.
                    StructureDetectionFormatResult result = DocumentTitleFormatter.Apply(
                        wordApplication.ActiveDocument,
                        BuildFormatOptionsFromSettings());

                    if (result.Success)
                    {
                        InfoBox.ShowInfo(result.Message);
                    }
                    else
                    {
                        InfoBox.ShowWarning(result.Message);
                    }
                }
            });
        }

        /// <summary>
        /// 【按钮方式-识别标题结构】识别一级和二级标题候选段落
        /// </summary>
        public static void DetectHeadingStructureInDocument()
        {
            RunWithWaitCursor(() =>
            {
                Application wordApplication = AutoFormatPipeline.AcquireActiveWordApplication();
                if (wordApplication?.ActiveDocument == null)
                {
                    InfoBox.ShowError("未检测到活动 Word 文档。");
                    return;
                }

                if (wordApplication.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    InfoBox.ShowWarning("文档受保护，无法识别标题结构。");
                    return;
                }

                using (new WordUndoScope(wordApplication, "识别标题结构"))
                using (new PerformanceScope(wordApplication))
                {
                    // Uses the same saved-settings options as title detection; only the formatter
                    // differs.
                    StructureDetectionFormatResult result = HeadingStructureFormatter.Apply(
                        wordApplication.ActiveDocument,
                        BuildFormatOptionsFromSettings());

                    if (result.Success)
                    {
                        InfoBox.ShowInfo(result.Message);
                    }
                    else
                    {
                        InfoBox.ShowWarning(result.Message);
                    }
                }
            });
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为文章标题
        /// </summary>
        public static string ApplyTitle()
        {
            // Each role method passes a fixed ParagraphRole with null as the second argument and
            // returns the pipeline's string unchanged; this layer adds no wait cursor, document
            // check or protection check.
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.Title, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为副标题
        /// </summary>
        public static string ApplySubtitle()
        {
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.Subtitle, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为一级标题
        /// </summary>
        public static string ApplyHeading1()
        {
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.Heading1, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为二级标题
        /// </summary>
        public static string ApplyHeading2()
        {
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.Heading2, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为三级标题
        /// </summary>
        public static string ApplyHeading3()
        {
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.Heading3, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为四级标题
        /// </summary>
        public static string ApplyHeading4()
        {
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.Heading4, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为正文
        /// </summary>
        public static string ApplyBodyText()
        {
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.BodyText, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为落款姓名段
        /// </summary>
        public static string ApplySignatureName()
        {
            // The signature roles assigned here and by ApplySignatureDate mark paragraphs one at a
            // time, unlike FormatSignatureInDocument, which formats or detects a whole signature
            // block.
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.SignatureName, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为落款日期段
        /// </summary>
        public static string ApplySignatureDate()
        {
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.SignatureDate, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为封面项目名称
        /// </summary>
        public static string ApplyCoverProjectName()
        {
            // The cover roles from here through ApplyCoverDraftingDate each label one selected
            // paragraph; no cover detection setting is read.
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.CoverProjectName, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为封面文档类型
        /// </summary>
        public static string ApplyCoverDocumentType()
        {
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.CoverDocumentType, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为封面编制单位
        /// </summary>
        public static string ApplyCoverDraftingUnit()
        {
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.CoverDraftingUnit, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为封面编制日期
        /// </summary>
        public static string ApplyCoverDraftingDate()
        {
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.CoverDraftingDate, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为图题说明
        /// </summary>
        public static string ApplyFigureCaption()
        {
            // Caption roles are applied to the selection even though the one-click commands may
            // leave table and figure processing off.
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.FigureCaption, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为表题说明
        /// </summary>
        public static string ApplyTableCaption()
        {
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.TableCaption, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为封面上区功能块
        /// </summary>
        public static string ApplyCoverTopBlock()
        {
            // The cover block roles that follow differ from one another only in the ParagraphRole
            // value passed to the pipeline.
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.CoverTopBlock, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为封面中区功能块
        /// </summary>
        public static string ApplyCoverMiddleBlock()
        {
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.CoverMiddleBlock, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为封面中区附加文字
        /// </summary>
        public static string ApplyCoverMiddleSecondaryBlock()
        {
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.CoverMiddleSecondaryBlock, null);
        }

        /// <summary>
        /// 【底层方式】将当前选中段落设置为封面下区功能块
        /// </summary>
        public static string ApplyCoverBottomBlock()
        {
            // Like every role method above, any message about the selection or document state
            // comes from the pipeline's return value, not from this class.
            return AutoFormatPipeline.ApplyRoleToCurrentSelection(ParagraphRole.CoverBottomBlock, null);
        }
    }
}
