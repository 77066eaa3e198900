/*
 * Adds three cleanup commands for a Word document: removing watermark shapes from section headers,
 * resetting direct character and paragraph formatting, and clearing all headers and footers. The
 * two commands that edit protected content first refuse protected documents with a short notice.
 * They then run their edits through RunWithUndo, which groups the edits into one named undo entry
 * and turns off screen updating for the duration. RunWithUndo restores the previous
 * screen-updating state afterwards. A closing info box reports what changed.
 */
using System;
using Microsoft.Office.Core;
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.Word.Common;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    public static partial class Cleaner
    {
        /// <summary>
        /// 删除水印：各节页眉中名称含 “WaterMark” 的图形（Word 插入水印时的命名）与艺术字图形。
        /// </summary>
        public static void RemoveWatermarks(Word.Document doc)
        {
            if (doc == null)
            {
                return;
            }

            // Protected documents are refused before any undo record is opened, so nothing is
            // recorded for them.
            if (doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法删除水印。", "yellow", 2000);
                return;
            }

            // Each section can have up to three headers, each a separate story with its own
            // anchored shapes, so all three kinds are visited.
            var headerFooterIndexes = new[]
            {
                Word.WdHeaderFooterIndex.wdHeaderFooterPrimary,
                Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage,
                Word.WdHeaderFooterIndex.wdHeaderFooterEvenPages,
            };

            // The counter is captured by the lambda, so the summary message after RunWithUndo sees
            // the total from every section.
            int removed = 0;
            RunWithUndo(doc.Application, "删除水印", () =>
            {
                int sectionCount = doc.Sections.Count;
                for (int s = 1; s <= sectionCount; s++)
                {
                    Word.Section section = doc.Sections[s];
                    foreach (var index in headerFooterIndexes)
                    {
                        Word.HeaderFooter header = section.Headers[index];
                        // First-page and even-page headers that are not turned on report Exists as
                        // false and are skipped.
                        if (header == null || !header.Exists)
                        {
                            continue;
                        }

                        Word.Shapes shapes = header.Shapes;
                        // Walks the shapes backwards because Delete shrinks the collection. For
                        // example, deleting shape 2 of 3 moves the old shape 3 into slot 2, so a
                        // forward loop would skip it.
                        for (int i = shapes.Count; i >= 1; i--)
                        {
                            Word.Shape shape = shapes[i];
                            try
                            {
                                // The shapes of all headers of a document come back together, so
                                // only shapes anchored in this header are looked at.
                                if (shape.Anchor.StoryType != header.Range.StoryType)
                                {
                                    continue;
                                }

                                string name = shape.Name ?? string.Empty;
                                // The name test ignores case. Any text-effect (WordArt) shape is
                                // also removed, whatever its name.
                                if (name.IndexOf("WaterMark", StringComparison.OrdinalIgnoreCase) >= 0
                                    || shape.Type == MsoShapeType.msoTextEffect)
                                {
                                    shape.Delete();
                                    removed++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A shape that throws is logged and skipped, and the remaining
                                // shapes are still processed.
                                LogHelper.Warn("删除水印时跳过一个图形：" + ex.Message);
                            }
                        }
                    }
                }
            });

            InfoBox.ShowInfoBox(removed > 0 ? string.Format("已删除 {0} 个水印。", removed) : "文档中没有找到水印。", "blue", 2000);
        }

        /// <summary>
        /// 清除文字格式：选区（无选区时全文）的字符与段落直接格式恢复为所用样式的格式。
        /// </summary>
        public static void ClearTextFormatting_Click(Word.Document doc, Word.Selection sel)
        {
            if (doc == null)
            {
                return;
            }

            if (doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法清除格式。", "yellow", 2000);
                return;
            }

            // With no real selection, the whole document content is reset instead.
            bool onlySelection = WordOperators.HasRealSelection(sel);
            // Duplicate gives an independent range, so resetting it does not move or change the
            // selection itself.
            Word.Range range = onlySelection ? sel.Range.Duplicate : doc.Content.Duplicate;
            try
            {
                RunWithUndo(doc.Application, "清除格式", () =>
                {
                    range.Font.Reset();
                    range.ParagraphFormat.Reset();
                });
            }
            finally
            {
                // The range is released even when the reset throws. An error from the release
                // itself is ignored.
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(range); } catch { }
            }

            InfoBox.ShowInfoBox(onlySelection ? "已清除选中内容的格式。" : "已清除全文的格式。", "blue", 2000);
        }

        /// <summary>
        /// 清空所有页眉与页脚的内容（一次撤销各一步），返回清空的页眉页脚个数。
        /// </summary>
        internal static int ClearHeadersAndFooters(Word.Document doc)
        {
            // Runs the header pass (true) before the footer pass (false), each under its own undo
            // label, and returns the sum of the two counts.
            return ClearAllHeaderFooters(doc, true, "删除所有页眉") + ClearAllHeaderFooters(doc, false, "删除所有页脚");
        }

        /// <summary>
        /// Runs action inside one named undo record with screen updating off. Each setup call is
        /// wrapped on its own, so if reading ScreenUpdating or starting the record throws, the
        /// action still runs, just without grouping. An exception from action itself propagates
        /// after the finally block has restored state.
        /// </summary>
        private static void RunWithUndo(Word.Application app, string name, Action action)
        {
            bool recordStarted = false;
            bool screenUpdating = true;
            try
            {
                // If reading fails, screenUpdating stays true, so updating is switched back on
                // afterwards.
                try { screenUpdating = app.ScreenUpdating; } catch { }
                try { app.UndoRecord.StartCustomRecord(name); recordStarted = true; } catch { }
                try { app.ScreenUpdating = false; } catch { }
                action();
            }
            finally
            {
                try { app.ScreenUpdating = screenUpdating; } catch { }
                // The record is ended only when starting it succeeded, so no record is closed that
                // was never opened.
                if (recordStarted)
                {
                    try { app.UndoRecord.EndCustomRecord(); } catch { }
                }
            }
        }
    }
}
