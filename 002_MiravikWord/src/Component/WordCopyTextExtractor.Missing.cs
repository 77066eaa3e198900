/*
 * Pulls readable text out of floating shapes for the copy-text extractor. TryAddSelectedShapes
 * acts only when the Word selection is itself a shape selection. It turns each selected shape's
 * text into a WordEntry placed by its anchor position, and releases the ShapeRange COM object when
 * done. CollectShapeText walks one shape recursively, going into group members and reading plain
 * text frames, and adds cleaned, non-blank text to a list the caller supplies. A failure on a
 * single shape is counted in result.SkippedCount, and the walk goes on.
 */
using System.Collections.Generic;
using Microsoft.Office.Core;
using Miravik.Mix.Common;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Component
{
    public static partial class WordCopyTextExtractor
    {
        /// <summary>
        /// 直接选中的浮动图形（选区类型为图形时）按锚点位置加入 entries。
        /// 只要选中了至少一个图形就返回 true，即使图形里没有文字。
        /// 文字选区中锚定的图形由 AddAnchoredShapeEntries 收集，这里不重复。
        /// </summary>
        private static bool TryAddSelectedShapes(Selection selection, CopyTextOptions options, List<WordEntry> entries, CopyTextExtractionResult result)
        {
            ShapeRange shapeRange = null;
            try
            {
                if (selection.Type != WdSelectionType.wdSelectionShape)
                {
                    return false;
                }

                shapeRange = selection.ShapeRange;
                // COM collections are 1-based, so the loop runs from 1 up to and including Count.
                int count = shapeRange.Count;
                for (int i = 1; i <= count; i++)
                {
                    Shape shape = shapeRange[i];
                    try
                    {
                        string text = ExtractShapeText(shape, options, result);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            int start = 0;
                            // A shape whose anchor cannot be read still gets an entry, placed at
                            // position 0.
                            try { start = shape.Anchor.Start; } catch { }
                            // Order is the entry's insertion index, which tells apart entries that
                            // share the same Start.
                            entries.Add(new WordEntry { Text = text, Start = start, Order = entries.Count });
                        }
                    }
                    catch
                    {
                        result.SkippedCount++;
                    }
                }

                // Reaching here means the selection was a shape selection, so the result depends
                // only on how many shapes it held, not on whether any text was found.
                return count > 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (shapeRange != null)
                {
                    try { System.Runtime.InteropServices.Marshal.ReleaseComObject(shapeRange); } catch { }
                }
            }
        }

        /// <summary>
        /// 收集图形中的文字：组合图形逐个子图形收集，其他图形取文本框内容。
        /// 读不出的子图形计入跳过数。
        /// </summary>
        private static void CollectShapeText(Shape shape, CopyTextOptions options, List<string> parts, CopyTextExtractionResult result)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                // A group contributes only through its members; its own text frame is not read.
                if (shape.Type == MsoShapeType.msoGroup)
                {
                    GroupShapes items = shape.GroupItems;
                    int count = items.Count;
                    for (int i = 1; i <= count; i++)
                    {
                        // Each member is handled by its own call with its own catch, so a member
                        // that fails adds one skip and the other members are still read.
                        CollectShapeText(items[i], options, parts, result);
                    }
                    return;
                }

                TextFrame frame = shape.TextFrame;
                // HasText is a COM integer flag; any non-zero value means the frame holds text.
                if (frame != null && frame.HasText != 0)
                {
                    string text = CleanWordText(frame.TextRange.Text);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        parts.Add(text);
                    }
                }
            }
            catch
            {
                result.SkippedCount++;
            }
        }
    }
}
