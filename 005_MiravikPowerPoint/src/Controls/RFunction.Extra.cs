/*
 * Adds more ribbon handlers to the partial RFunction class. Five of them open a side pane through
 * ShowPane or a window through Run. UnprotectVbaProject checks whether the active presentation's
 * VBA project can be read and, if so, opens the VBA editor. SetDefaultText resets the fonts of
 * selected text, or of all text in the selected shapes, through ResetShapeText and ResetFont, and
 * reports how many text blocks changed.
 */
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Mix.Controls.MiravikSymbols;
using Miravik.Model;
using Miravik.PowerPoint.Common;
using Miravik.PowerPoint.Component;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using System;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Miravik.PowerPoint.Controls
{
    public static partial class RFunction
    {
        /// <summary>特殊符号（侧栏）：符号插入到当前文字或选中的形状，最近使用的记在 Data/RecentMiravikSymbols.Ppt.json</summary>
        public static void ShowMiravikSymbols()
        {
            // A new PptMiravikSymbolsHost is created each time the factory runs, so each pane
            // instance gets its own host.
            ShowPane("特殊符号", () => MiravikSymbolsPane.Create(new PptMiravikSymbolsHost()), "ShowMiravikSymbols");
        }

        /// <summary>快速一键收集内容：我的功能（侧栏）</summary>
        public static void GetFastCollection()
        {
            // Passes the Small size type, unlike the other panes in this file, which use
            // ShowPane's default.
            ShowPane("我的功能", () => FastCollection.GetFastCollection(), "GetFastCollection", TaskPaneSizeType.Small);
        }

        /// <summary>文字朗读（侧栏）</summary>
        public static void ShowReadTexts()
        {
            ShowPane("文字朗读", () => PptTextReader.ShowReadTexts(), "ShowReadTexts");
        }

        /// <summary>美化设置（侧栏）：表格美化的列自适应参数</summary>
        public static void ShowBeautifulTableSettings()
        {
            ShowPane("美化设置", () => BeautifulTableSettingsPane.Create(), "ShowBeautifulTableSettings");
        }

        /// <summary>PDF识别：在窗口中打开识别页面</summary>
        public static void ShowOCRPdf()
        {
            // Opens a window through Run rather than a side pane, sized from the big base window
            // size.
            Run(() => OCRPdf.Show(WindowSizeHelper.GetBaseWindowSize(WindowSizeType.Big)), "ShowOCRPdf", "PDF识别");
        }

        /// <summary>
        /// 解除VBA保护：VBA 工程密码由 VBE 保存，没有移除密码的接口；
        /// 这里检查当前演示文稿的 VBA 工程能否访问，能访问时打开 VBA 编辑器。
        /// </summary>
        public static void UnprotectVbaProject()
        {
            Application app = PptHandler.Instance.pptApp;
            // The Presentations.Count check runs before ActivePresentation is touched.
            if (app == null || app.Presentations.Count == 0)
            {
                InfoBox.ShowWarning("请先打开一个演示文稿");
                return;
            }
            try
            {
                // The project name and its component count are read before the editor is shown. If
                // either read throws, the catch reports the project as inaccessible and the editor
                // stays closed.
                Microsoft.Vbe.Interop.VBProject project = app.ActivePresentation.VBProject;
                int count = project.VBComponents.Count;
                app.VBE.MainWindow.Visible = true;
                InfoBox.ShowInfo($"VBA工程“{project.Name}”可访问（{count} 个模块），已打开VBA编辑器");
            }
            catch (Exception ex)
            {
                LogHelper.Error("访问VBA工程失败", ex);
                InfoBox.ShowWarning("无法访问VBA工程：" + ex.Message);
            }
        }

        /// <summary>
        /// 恢复默认文本：选中的文字（或选中形状、组合、表格里的全部文字）恢复为主题正文字体，取消加粗、倾斜和下划线。
        /// </summary>
        public static void SetDefaultText()
        {
            try
            {
                Application app = PptHandler.Instance.pptApp;
                Selection selection = app.ActiveWindow.Selection;
                int count = 0;
                // A text selection counts as one block, whatever its length.
                if (selection.Type == PpSelectionType.ppSelectionText)
                {
                    ResetFont(selection.TextRange);
                    count = 1;
                }
                else if (PowerPointSelectionGuard.TryGetShapeRange(selection, out ShapeRange range))
                {
                    // Each selected shape adds its own block count. For example, a group of three
                    // text boxes adds 3.
                    for (int i = 1; i <= range.Count; i++) count += ResetShapeText(range[i]);
                }
                else
                {
                    InfoBox.ShowWarning("请先选择文字或形状");
                    return;
                }
                // A zero count can only come from the shape branch, because a text selection
                // always sets 1.
                if (count == 0) InfoBox.ShowWarning("选中的形状中没有文字");
                else InfoBox.ShowInfo($"已恢复 {count} 处文字的默认格式");
            }
            catch (Exception ex)
            {
                LogError("SetDefaultText", "恢复默认文本", ex);
                InfoBox.ShowError("恢复默认文本失败：" + ex.Message);
            }
        }

        /// <summary>返回恢复了格式的文字块个数（组合与表格逐个计数）。</summary>
        private static int ResetShapeText(Shape shape)
        {
            int count = 0;
            if (shape.Type == MsoShapeType.msoGroup)
            {
                for (int i = 1; i <= shape.GroupItems.Count; i++) count += ResetShapeText(shape.GroupItems[i]);
                return count;
            }
            // Every cell counts, including empty ones, so a 2×3 table adds 6 whether or not its
            // cells hold text.
            if (shape.HasTable == MsoTriState.msoTrue)
            {
                Table table = shape.Table;
                for (int r = 1; r <= table.Rows.Count; r++)
                {
                    for (int c = 1; c <= table.Columns.Count; c++)
                    {
                        ResetFont(table.Cell(r, c).Shape.TextFrame.TextRange);
                        count++;
                    }
                }
                return count;
            }
            // Shapes with no text frame, or with an empty one, add nothing to the count.
            if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue)
            {
                ResetFont(shape.TextFrame.TextRange);
                count++;
            }
            return count;
        }

        private static void ResetFont(TextRange textRange)
        {
            // "+mn-lt"/"+mn-ea" 是主题正文字体（西文/东亚文字）的引用名
            textRange.Font.Name = "+mn-lt";
            // The East Asian font name is set separately, so that both Latin and East Asian text
            // fall back to the theme's body fonts.
            textRange.Font.NameFarEast = "+mn-ea";
            // Only bold, italic and underline are cleared. Size, colour and other formatting are
            // left unchanged.
            textRange.Font.Bold = MsoTriState.msoFalse;
            textRange.Font.Italic = MsoTriState.msoFalse;
            textRange.Font.Underline = MsoTriState.msoFalse;
        }
    }
}
