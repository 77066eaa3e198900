/*
 * Runs batch find-and-replace over PowerPoint presentations, either the one active in the host or
 * files opened by path. All four public entry points pass into Process, which walks every slide or
 * only the selected shapes. Each shape goes to ProcessShape, which recurses into groups, visits
 * table cells or reads a text frame, and ends in ProcessTextRange. BatchTextReplaceFileService
 * does the counting, records the match locations and builds the replacement text; this class only
 * finds text ranges and, when replacing, writes the new text back. One BatchTextReplaceItem is
 * passed down the whole chain and collects the results. The file-based calls close the
 * presentation they opened and ignore any error from Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.PowerPoint.Common;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Miravik.PowerPoint.Component
{
    /// <summary>PowerPoint 宿主实现批量替换接口：文本框、组合内形状与表格单元格中的文字。</summary>
    internal sealed class BatchTextReplaceHost : IBatchTextReplaceHost
    {
        /// <summary>
        /// Scan only. It passes current=true so that the selection scope can apply, and
        /// replace=false so that no text range is changed.
        /// </summary>
        public BatchTextReplaceItem ScanCurrent(BatchTextReplaceOptions options)
        {
            var app = PptHandler.Instance?.pptApp;
            // The Presentations.Count check runs before ActivePresentation is touched, so an empty
            // host returns a failed item instead of throwing.
            if (app == null || app.Presentations.Count == 0) return Failed("当前文件", "未打开 PowerPoint/WPS 演示文稿");
            return Process(app.ActivePresentation, options, "当前演示文稿", true, false);
        }

        /// <summary>
        /// Does the same as ScanCurrent but with replace=true, so matched ranges are rewritten in
        /// place. The active presentation is not saved here.
        /// </summary>
        public BatchTextReplaceItem ReplaceCurrent(BatchTextReplaceOptions options)
        {
            var app = PptHandler.Instance?.pptApp;
            if (app == null || app.Presentations.Count == 0) return Failed("当前文件", "未打开 PowerPoint/WPS 演示文稿");
            return Process(app.ActivePresentation, options, "当前演示文稿", true, true);
        }

        public BatchTextReplaceItem ScanOfficeFile(string path, BatchTextReplaceOptions options)
        {
            // Declared outside the try so that finally can close it even when Process throws. If
            // Open itself fails, it stays null and nothing is closed.
            Presentation presentation = null;
            // 只读打开、不保存关闭，扫描不会改动文件。
            try { presentation = Open(path, true); return Process(presentation, options, Path.GetFileName(path), false, false, path); }
            catch (Exception ex) { return Failed(path, "读取失败：" + ex.Message); }
            finally { if (presentation != null) { try { presentation.Close(); } catch { } } }
        }

        public BatchTextReplaceItem ReplaceOfficeFile(string path, BatchTextReplaceOptions options)
        {
            Presentation presentation = null;
            try
            {
                // Opened writable. Open throws for a file with the read-only attribute, and the
                // catch below turns that into a failed item whose status is the exception message.
                presentation = Open(path, false);
                // Replacements happen only in the opened presentation. The save below also needs
                // CanProcess, which Process sets only after every shape was handled without an
                // exception, so a run that failed partway is never saved.
                var result = Process(presentation, options, Path.GetFileName(path), false, true, path);
                // 没有匹配的文件不保存。
                if (result.CanProcess && result.MatchCount > 0) presentation.Save();
                return result;
            }
            catch (Exception ex) { return Failed(path, "替换失败：" + ex.Message); }
            finally { if (presentation != null) { try { presentation.Close(); } catch { } } }
        }

        /// <summary>
        /// Checks the path before asking the host to open it. A missing file raises
        /// FileNotFoundException. A read-only file is rejected only when opening for writing. Both
        /// exceptions reach the caller's catch and become the item's status.
        /// </summary>
        private static Presentation Open(string path, bool readOnly)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("文件不存在", path);
            if (!readOnly && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0) throw new InvalidOperationException("只读文件，已跳过");
            var app = PptHandler.Instance?.pptApp;
            if (app == null) throw new InvalidOperationException("无法连接 PowerPoint/WPS 宿主");
            // The arguments are ReadOnly, Untitled and WithWindow. Passing msoFalse for WithWindow
            // opens the file without a visible window.
            return app.Presentations.Open(path, readOnly ? MsoTriState.msoTrue : MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);
        }

        /// <summary>
        /// 当前演示文稿在 "selection" 范围下只处理选中的形状，其余情况处理每张幻灯片的全部形状。
        /// </summary>
        private static BatchTextReplaceItem Process(Presentation presentation, BatchTextReplaceOptions options, string name, bool current, bool replace, string path = "")
        {
            // Selected starts true and is recomputed from MatchCount once all shapes were
            // processed.
            var item = new BatchTextReplaceItem { Name = name, Path = path, Kind = "PowerPoint", Selected = true };
            // An empty search text returns before any shape is touched, and CanProcess stays
            // unset.
            if (string.IsNullOrEmpty(options.FindText)) { item.Status = "请先输入查找内容"; return item; }
            try
            {
                // The selection scope applies only to the active presentation. Files opened by
                // path always process every slide because current is false.
                if (current && string.Equals(options.CurrentDocumentScope, "selection", StringComparison.OrdinalIgnoreCase))
                {
                    var selection = presentation.Application.ActiveWindow.Selection;
                    // When no shape range can be taken from the selection, the item is returned
                    // with a prompt status and without CanProcess.
                    if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out ShapeRange range))
                    {
                        item.Status = "请先选择要处理的形状";
                        return item;
                    }
                    // Interop collections are 1-based, so the loop runs from 1 to Count inclusive.
                    for (int i = 1; i <= range.Count; i++) ProcessShape(range[i], options, item, "当前选区", replace);
                }
                else
                {
                    for (int s = 1; s <= presentation.Slides.Count; s++)
                    {
                        Slide slide = presentation.Slides[s];
                        // The location prefix is the slide label plus its 1-based index, so the
                        // third slide gives the label followed by "3". ProcessShape then appends
                        // "!" and the shape name.
                        foreach (Shape shape in slide.Shapes) ProcessShape(shape, options, item, "幻灯片" + s, replace);
                    }
                }
                item.CanProcess = true;
                // Only items that found something stay selected, so a file with 0 matches ends up
                // deselected.
                item.Selected = item.MatchCount > 0;
                item.Status = item.MatchCount == 0 ? "未找到" : (replace ? "已替换" : "已找到");
            }
            catch (Exception ex) { item.Status = (replace ? "替换失败：" : "扫描失败：") + ex.Message; }
            return item;
        }

        private static void ProcessShape(Shape shape, BatchTextReplaceOptions options, BatchTextReplaceItem item, string location, bool replace)
        {
            // A group has no text handled at its own level. Each member is processed with the same
            // location, and nested groups recurse again.
            if (shape.Type == MsoShapeType.msoGroup)
            {
                for (int i = 1; i <= shape.GroupItems.Count; i++) ProcessShape(shape.GroupItems[i], options, item, location, replace);
                return;
            }
            // A table is processed cell by cell. A cell's location adds the shape name and
            // (row,column), so row 2, column 3 of a shape named T gives "…!T(2,3)".
            if (shape.HasTable == MsoTriState.msoTrue)
            {
                Table table = shape.Table;
                for (int r = 1; r <= table.Rows.Count; r++)
                {
                    for (int c = 1; c <= table.Columns.Count; c++)
                    {
                        ProcessTextRange(table.Cell(r, c).Shape.TextFrame.TextRange, options, item, location + "!" + shape.Name + "(" + r + "," + c + ")", replace);
                    }
                }
                return;
            }
            // HasText is checked so that empty text frames are skipped. Shapes that are neither
            // groups, tables nor text frames contribute nothing.
            if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue)
            {
                ProcessTextRange(shape.TextFrame.TextRange, options, item, location + "!" + shape.Name, replace);
            }
        }

        /// <summary>
        /// Counts first and returns on zero, so a range without matches is never written back.
        /// </summary>
        private static void ProcessTextRange(TextRange textRange, BatchTextReplaceOptions options, BatchTextReplaceItem item, string location, bool replace)
        {
            string text = textRange.Text;
            int hits = BatchTextReplaceFileService.CountMatches(text, options);
            if (hits == 0) return;
            // MatchCount is a running total over every range of the item. For example, two hits in
            // one text box and one in a table cell give 3.
            item.MatchCount += hits;
            BatchTextReplaceFileService.PopulateMatches(item, text, options, location);
            if (replace)
            {
                // The replacement is computed from the same text snapshot that was counted, so the
                // reported hits and the written text agree.
                textRange.Text = BatchTextReplaceFileService.Replace(text, options);
            }
        }

        /// <summary>
        /// Builds an item for failures outside Process. It sets neither CanProcess nor Selected.
        /// </summary>
        private static BatchTextReplaceItem Failed(string path, string status) { return new BatchTextReplaceItem { Name = Path.GetFileName(path), Path = path, Kind = "PowerPoint", Status = status }; }
    }
}
