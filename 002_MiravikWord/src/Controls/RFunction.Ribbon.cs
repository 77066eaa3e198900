/*
 * Implements ribbon features directly against the Word object model rather than through a
 * component manager: simplified/traditional Chinese conversion, a VBA project access check and
 * absolute centering, plus task panes and warning-only commands. The conversion and centering
 * methods share one pattern: RunAsync wraps work sent to Word's STA thread through WordStaHandler,
 * which fetches the Application, warns and returns when no document is open, opens a custom undo
 * record, performs the edit, then closes the record and releases COM objects in finally blocks.
 * The VBA check shares the thread hop and document check but records no undo. Pane commands pass
 * ShowPane a title, a control factory, a size type and an identifier.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Mix.Controls.MiravikSymbols;
using Miravik.Model;
using Miravik.Word.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using WordApplication = Microsoft.Office.Interop.Word.Application;
using WordParagraphs = Microsoft.Office.Interop.Word.Paragraphs;
using WordParagraphFormat = Microsoft.Office.Interop.Word.ParagraphFormat;
using WordRange = Microsoft.Office.Interop.Word.Range;
using WdParagraphAlignment = Microsoft.Office.Interop.Word.WdParagraphAlignment;
using WdTCSCConverterDirection = Microsoft.Office.Interop.Word.WdTCSCConverterDirection;

namespace Miravik.Word.Controls
{
    /// <summary>
    /// 功能区按钮直接调用、Word 组件中没有现成入口的功能：简繁转换、VBA 工程、绝对居中、
    /// 保存与关闭、特殊符号、我的功能、帮助文档等。
    /// </summary>
    public static partial class RFunction
    {
        #region 简繁转换

        /// <summary>简转繁：选中内容（没有选中时为全文）由 Word 的中文简繁转换处理。</summary>
        public static Task ConvertSimplifiedToTraditional()
        {
            // The SCTC direction converts simplified to traditional; the module string doubles as
            // the undo record name and the start of the completion message.
            return ConvertChinese(WdTCSCConverterDirection.wdTCSCConverterDirectionSCTC, "简转繁");
        }

        /// <summary>繁转简：选中内容（没有选中时为全文）由 Word 的中文简繁转换处理。</summary>
        public static Task ConvertTraditionalToSimplified()
        {
            return ConvertChinese(WdTCSCConverterDirection.wdTCSCConverterDirectionTCSC, "繁转简");
        }

        /// <summary>
        /// The error code is "Convert" plus the enum value's name, so the two directions get
        /// distinct codes, for example "ConvertwdTCSCConverterDirectionSCTC".
        /// </summary>
        private static Task ConvertChinese(WdTCSCConverterDirection direction, string module)
        {
            return RunAsync("Convert" + direction, module, () => WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                WordApplication app = WordStaHandler.Instance.GetApplication();
                // Documents.Count is checked before ActiveDocument is read further down, so with
                // no open document the method warns and returns before any undo record is opened.
                if (app == null || app.Documents.Count == 0)
                {
                    InfoBox.ShowWarning("未检测到活动 Word 文档。");
                    return;
                }

                // When WordOperators.HasRealSelection accepts the selection, only that range is
                // converted; otherwise the whole ActiveDocument content is, so a bare caret
                // converts the entire document.
                WordRange range = WordOperators.HasRealSelection(app.Selection) ? app.Selection.Range : app.ActiveDocument.Content;
                bool undoStarted = false;
                try
                {
                    // Opening the undo record is best effort: if it throws, conversion still runs,
                    // and undoStarted stays false so EndCustomRecord is never called for a record
                    // that did not open.
                    try { app.UndoRecord.StartCustomRecord(module); undoStarted = true; } catch { }
                    // The two flags are Word's CommonTerms (true) and UseVariants (false)
                    // arguments of TCSCConverter.
                    range.TCSCConverter(direction, true, false);
                    // Reached only if conversion returned normally; an exception skips this
                    // message, runs the finally block and propagates out of the STA delegate.
                    InfoBox.ShowInfo(module + "完成");
                }
                finally
                {
                    if (undoStarted)
                    {
                        try { app.UndoRecord.EndCustomRecord(); } catch { }
                    }
                    // The range is released whether or not conversion succeeded, and a failing
                    // release is swallowed so it cannot mask a conversion exception.
                    try { Marshal.ReleaseComObject(range); } catch { }
                }
            }));
        }

        #endregion

        #region VBA 工程

        /// <summary>
        /// VBA工程解密：VBA 工程密码由 VBE 保存，编辑器没有移除密码的接口；
        /// 这里检查当前文档的 VBA 工程能否访问，能访问时打开 VBA 编辑器。
        /// </summary>
        public static Task UnprotectVbaProject()
        {
            // Unlike the conversion and centering commands, this one opens no undo record, because
            // it only reads the project and shows the editor.
            return RunAsync("UnprotectVbaProject", "VBA工程解密", () => WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                WordApplication app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.Documents.Count == 0)
                {
                    InfoBox.ShowWarning("请先打开一个文档");
                    return;
                }
                try
                {
                    // Reading VBProject and VBComponents.Count is the access test: any exception
                    // from these reads or from showing the editor goes to the catch, which logs it
                    // and shows its message instead of letting it reach RunAsync.
                    Microsoft.Vbe.Interop.VBProject project = app.ActiveDocument.VBProject;
                    int count = project.VBComponents.Count;
                    // The editor window is shown only after both reads succeeded, so the success
                    // message always names a project and module count that were actually read.
                    app.VBE.MainWindow.Visible = true;
                    InfoBox.ShowInfo($"VBA工程“{project.Name}”可访问（{count} 个模块），已打开VBA编辑器");
                }
                catch (Exception ex)
                {
                    LogHelper.Error("访问VBA工程失败", ex);
                    InfoBox.ShowWarning("无法访问VBA工程：" + ex.Message);
                }
            }));
        }

        #endregion

        #region 段落

        /// <summary>
        /// 绝对居中：选中的段落（没有选中内容时为光标所在段落）清除首行、左、右缩进后居中，作为一步撤销。
        /// </summary>
        public static Task AbsoluteCenter()
        {
            return RunAsync("AbsoluteCenter", "绝对居中", () => WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                WordApplication app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.Documents.Count == 0)
                {
                    InfoBox.ShowWarning("未检测到活动 Word 文档。");
                    return;
                }

                // GetTargetParagraphs supplies the selected paragraphs, or the caret's paragraph;
                // a null or empty result ends with a warning before any undo record is opened.
                WordParagraphs paragraphs = WordOperators.GetTargetParagraphs(app.Selection);
                if (paragraphs == null || paragraphs.Count == 0)
                {
                    InfoBox.ShowWarning("未获取到选区或光标所在段落。");
                    return;
                }

                bool undoStarted = false;
                try
                {
                    try { app.UndoRecord.StartCustomRecord("绝对居中"); undoStarted = true; } catch { }
                    // Count is read once before the loop, and Word collections are 1-based, hence
                    // i runs from 1 to count inclusive.
                    int count = paragraphs.Count;
                    for (int i = 1; i <= count; i++)
                    {
                        // One ParagraphFormat is fetched per paragraph and released in the inner
                        // finally, even when one of the setters throws.
                        WordParagraphFormat format = paragraphs[i].Range.ParagraphFormat;
                        try
                        {
                            // 字符单位的缩进优先于磅值，两者都清零才不会留下缩进
                            format.CharacterUnitFirstLineIndent = 0;
                            format.CharacterUnitLeftIndent = 0;
                            format.CharacterUnitRightIndent = 0;
                            format.FirstLineIndent = 0;
                            format.LeftIndent = 0;
                            format.RightIndent = 0;
                            // Alignment is set only after all six indents are zero, so a paragraph
                            // with, for example, a 2-character first-line indent ends up centred
                            // on the full text width rather than shifted right.
                            format.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                        }
                        finally
                        {
                            try { Marshal.ReleaseComObject(format); } catch { }
                        }
                    }
                }
                finally
                {
                    if (undoStarted)
                    {
                        try { app.UndoRecord.EndCustomRecord(); } catch { }
                    }
                }
            }));
        }

        /// <summary>静态编号</summary>
        public static void ShowStaticNumbering()
        {
            // ShowStaticNumbering only shows a warning and does not touch the document;
            // ShowSetOutlineLevels and ShowBeautifulTableSettings behave the same way.
            InfoBox.ShowWarning("当前版本暂不提供静态编号。");
        }

        /// <summary>设置大纲级别</summary>
        public static void ShowSetOutlineLevels()
        {
            InfoBox.ShowWarning("当前版本暂不提供设置大纲级别。");
        }

        #endregion

        #region 文件与工具

        /// <summary>打开右侧任务窗格，展示“保存与关闭”面板（Word 中打开的全部文档）。</summary>
        public static void ShowSaveAndClose()
        {
            // The factory is a lambda, so the save-and-close control is built only when ShowPane
            // invokes it; SaveAndCloseHost.Word selects the Word host for the shared panel.
            ShowPane("保存与关闭", () => SaveAndCloseTaskPaneFactory.Create(SaveAndCloseHost.Word), TaskPaneSizeType.SelectSmall, "ShowSaveAndClose");
        }

        /// <summary>特殊符号：点击把符号插入光标处，最近使用的记在 Word 设置 RecentMiravikSymbols。</summary>
        public static void ShowMiravikSymbols()
        {
            // A new WordMiravikSymbolsHost is created each time the factory runs; this pane uses
            // the Wide size, while save-and-close uses SelectSmall.
            ShowPane("特殊符号", () => MiravikSymbolsPane.Create(new WordMiravikSymbolsHost()), TaskPaneSizeType.Wide, "MiravikSymbols");
        }

        /// <summary>美化设置</summary>
        public static void ShowBeautifulTableSettings()
        {
            InfoBox.ShowWarning("当前版本暂不提供 Word 表格美化设置。");
        }

        /// <summary>帮助文档</summary>
        public static void ShowHelpDocument()
        {
            PublicHelperLink.ShowPublicHelperLinkForm();
        }

        #endregion

        #region 我的功能

        /// <summary>
        /// 我的功能：列出收藏的功能（PublishHtml/FastCollection.html），按名称反射执行本类的成员，或移出收藏。
        /// </summary>
        public static void GetFastCollection()
        {
            // CreateFastCollection is passed as a method group factory, so the page is built only
            // when ShowPane calls it.
            ShowPane("我的功能", CreateFastCollection, TaskPaneSizeType.Small, "FastCollection");
        }

        private static UserControl CreateFastCollection()
        {
            // FastCollectionPage receives a runner that invokes each feature delegate
            // synchronously and wraps its result in Task.FromResult, so the feature has finished
            // on the calling thread before the Task is returned.
            return FastCollectionPage.Create(feature => Task.FromResult(feature()));
        }

        #endregion
    }
}
