/*
 * Exposes one-click typesetting, its step-by-step parts and manual style application. The
 * one-click and step commands pass TypesettingFunctions methods straight to Run. Role styles for
 * the title, subtitle, headings one to four and body text go through ApplyRoleStyle, which turns
 * the message returned by the template function into an info or warning box. Levels five to seven
 * have no template role, so ApplyBuiltinHeadingStyle applies Word's built-in heading styles on
 * Word's STA thread, inside one custom undo record, to the selected paragraphs or the caret's
 * paragraph.
 */
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.Word.Common;
using Miravik.Word.Typesetting;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WordApplication = Microsoft.Office.Interop.Word.Application;
using WordParagraphs = Microsoft.Office.Interop.Word.Paragraphs;
using WordRange = Microsoft.Office.Interop.Word.Range;
using WdBuiltinStyle = Microsoft.Office.Interop.Word.WdBuiltinStyle;

namespace Miravik.Word.Controls
{
    /// <summary>
    /// 一键排版、分步排版与手动套用样式（Typesetting/TypesettingFunctions）。
    /// </summary>
    public static partial class RFunction
    {
        #region 一键排版

        /// <summary>一键排版</summary>
        public static void ApplyAutoFormatWithUserSettings()
        {
            // Every one-click and step command in this region is synchronous: Run receives the
            // TypesettingFunctions method directly and nothing is returned to await.
            Run("ApplyAutoFormatWithUserSettings", "一键排版", TypesettingFunctions.ApplyAutoFormatWithUserSettings);
        }

        /// <summary>排版设置</summary>
        public static void ShowAutoFormatSettings()
        {
            Run("ShowAutoFormatSettings", "排版设置", TypesettingFunctions.ShowAutoFormatSettings);
        }

        /// <summary>模板详情</summary>
        public static void ShowAutoFormatTemplateDetail()
        {
            Run("ShowAutoFormatTemplateDetail", "模板详情", TypesettingFunctions.ShowAutoFormatTemplateDetail);
        }

        /// <summary>清理末尾空白页</summary>
        public static void CleanTrailingBlankPagesInDocument()
        {
            // Each step command here is a separate TypesettingFunctions entry, so a step can be
            // run alone without the one-click sequence.
            Run("CleanTrailingBlankPagesInDocument", "清理末尾空白页", TypesettingFunctions.CleanTrailingBlankPagesInDocument);
        }

        /// <summary>识别文档标题</summary>
        public static void DetectDocumentTitleInDocument()
        {
            Run("DetectDocumentTitleInDocument", "识别文档标题", TypesettingFunctions.DetectDocumentTitleInDocument);
        }

        /// <summary>识别标题层级</summary>
        public static void DetectHeadingStructureInDocument()
        {
            Run("DetectHeadingStructureInDocument", "识别标题层级", TypesettingFunctions.DetectHeadingStructureInDocument);
        }

        /// <summary>落款排版</summary>
        public static void FormatSignatureInDocument()
        {
            Run("FormatSignatureInDocument", "落款排版", TypesettingFunctions.FormatSignatureInDocument);
        }

        /// <summary>签署区分栏</summary>
        public static void FormatSigningBlockColumnsInDocument()
        {
            Run("FormatSigningBlockColumnsInDocument", "签署区分栏", TypesettingFunctions.FormatSigningBlockColumnsInDocument);
        }

        /// <summary>表格排版</summary>
        public static void FormatAllTablesInDocument()
        {
            Run("FormatAllTablesInDocument", "表格排版", TypesettingFunctions.FormatAllTablesInDocument);
        }

        #endregion

        #region 手动套用样式

        /// <summary>文档标题</summary>
        public static void ApplyTitleStyle()
        {
            // Every role wrapper passes its own method name as the error code; ApplyRoleStyle
            // supplies the same module name, 手动套用样式, for all of them.
            ApplyRoleStyle("ApplyTitleStyle", TypesettingFunctions.ApplyTitle);
        }

        /// <summary>副标题</summary>
        public static void ApplySubtitleStyle()
        {
            ApplyRoleStyle("ApplySubtitleStyle", TypesettingFunctions.ApplySubtitle);
        }

        /// <summary>一级标题</summary>
        public static void ApplyHeading1Style()
        {
            ApplyRoleStyle("ApplyHeading1Style", TypesettingFunctions.ApplyHeading1);
        }

        /// <summary>二级标题</summary>
        public static void ApplyHeading2Style()
        {
            ApplyRoleStyle("ApplyHeading2Style", TypesettingFunctions.ApplyHeading2);
        }

        /// <summary>三级标题</summary>
        public static void ApplyHeading3Style()
        {
            ApplyRoleStyle("ApplyHeading3Style", TypesettingFunctions.ApplyHeading3);
        }

        /// <summary>四级标题</summary>
        public static void ApplyHeading4Style()
        {
            ApplyRoleStyle("ApplyHeading4Style", TypesettingFunctions.ApplyHeading4);
        }

        /// <summary>正文</summary>
        public static void ApplyNormalStyle()
        {
            // Body text uses ApplyBodyText and the same message-based reporting as the headings.
            ApplyRoleStyle("ApplyNormalStyle", TypesettingFunctions.ApplyBodyText);
        }

        /// <summary>五级标题：排版模板只定义到四级标题，套用 Word 内置的“标题 5”。</summary>
        public static Task ApplyHeading5Style()
        {
            // The level number and the built-in style must agree: the level only shapes the error
            // code, module name and messages, while the style is what gets applied. For example,
            // level 5 gives the error code ApplyHeading5Style and the module name 套用5级标题.
            return ApplyBuiltinHeadingStyle(5, WdBuiltinStyle.wdStyleHeading5);
        }

        /// <summary>六级标题：套用 Word 内置的“标题 6”。</summary>
        public static Task ApplyHeading6Style()
        {
            return ApplyBuiltinHeadingStyle(6, WdBuiltinStyle.wdStyleHeading6);
        }

        /// <summary>七级标题：套用 Word 内置的“标题 7”。</summary>
        public static Task ApplyHeading7Style()
        {
            return ApplyBuiltinHeadingStyle(7, WdBuiltinStyle.wdStyleHeading7);
        }

        /// <summary>按模板角色套用样式，结果文字以“已套用样式”开头为成功。</summary>
        private static void ApplyRoleStyle(string errorCode, Func<string> apply)
        {
            Run(errorCode, "手动套用样式", () =>
            {
                // The template function reports its outcome as a string instead of throwing; a
                // null or empty result shows nothing at all.
                string message = apply();
                if (string.IsNullOrEmpty(message)) return;
                // Ordinal prefix check: a message such as 已套用样式：一级标题 is shown as info, while any
                // other non-empty text is shown as a warning.
                if (message.StartsWith("已套用样式", StringComparison.Ordinal)) InfoBox.ShowInfo(message);
                else InfoBox.ShowWarning(message);
            });
        }

        /// <summary>
        /// 选中的段落（没有选中内容时为光标所在段落）套用 Word 内置标题样式，作为一步撤销。
        /// </summary>
        private static Task ApplyBuiltinHeadingStyle(int level, WdBuiltinStyle style)
        {
            // This module string is used both as the RunAsync module name and as the undo record
            // name.
            string module = "套用" + level + "级标题";
            // The rebuilt error code ApplyHeading5Style, ApplyHeading6Style or ApplyHeading7Style
            // matches the public wrapper names for levels 5 to 7.
            return RunAsync("ApplyHeading" + level + "Style", module, () => WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                WordApplication app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.Documents.Count == 0)
                {
                    InfoBox.ShowWarning("未检测到活动 Word 文档。");
                    return;
                }

                // As in AbsoluteCenter, the selected paragraphs or the caret's paragraph are
                // targeted, and a null or empty result warns before any undo record is opened.
                WordParagraphs paragraphs = WordOperators.GetTargetParagraphs(app.Selection);
                if (paragraphs == null || paragraphs.Count == 0)
                {
                    InfoBox.ShowWarning("未获取到选区或光标所在段落。");
                    return;
                }

                bool undoStarted = false;
                try
                {
                    // Best effort, as in the other undo blocks: a failed start leaves undoStarted
                    // false, so no unmatched EndCustomRecord is issued.
                    try { app.UndoRecord.StartCustomRecord(module); undoStarted = true; } catch { }
                    int count = paragraphs.Count;
                    for (int i = 1; i <= count; i++)
                    {
                        // Each paragraph's Range is fetched inside the 1-based loop and released
                        // in the inner finally, even if setting the style throws.
                        WordRange range = paragraphs[i].Range;
                        try
                        {
                            // Passing a WdBuiltinStyle value picks Word's built-in style by its
                            // identifier rather than by a localized style name.
                            range.set_Style(style);
                        }
                        finally
                        {
                            try { Marshal.ReleaseComObject(range); } catch { }
                        }
                    }
                    // Shown only after every paragraph was styled without an exception, and it
                    // starts with 已套用样式, the same prefix ApplyRoleStyle treats as success.
                    InfoBox.ShowInfo("已套用样式：" + level + "级标题。");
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

        #endregion
    }
}
