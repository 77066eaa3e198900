/*
 * Pulls the text out of the active PowerPoint window's selection and returns it as ordered blocks,
 * with counts of sources read and items skipped. A text selection becomes a single block. A shape
 * selection is sorted by position or kept in selection order, and each shape is walked recursively
 * through groups, tables, text frames and SmartArt nodes, each piece passing through CleanText and
 * CopyTextService.NormalizeText. One result object is passed into every helper, so SourceCount and
 * SkippedCount accumulate across the recursion. Failures in single shapes, cells or nodes are only
 * counted, while any other exception turns the whole call into a failure result.
 */
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.PowerPoint.Common;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Miravik.PowerPoint.Component
{
    public static class PowerPointCopyTextExtractor
    {
        /// <summary>
        /// Returns a Fail result when there is no window, no selection, an unsupported selection
        /// type or no non-blank block; otherwise it returns the filled result with a message giving
        /// the block count.
        /// </summary>
        public static CopyTextExtractionResult Extract(CopyTextOptions options)
        {
            var result = new CopyTextExtractionResult();

            try
            {
                var app = PptHandler.Instance?.pptApp;
                if (app == null || app.ActiveWindow == null)
                    return CopyTextExtractionResult.Fail("无法获取当前 PowerPoint 窗口。");

                var selection = app.ActiveWindow.Selection;
                if (selection == null || selection.Type == PpSelectionType.ppSelectionNone)
                    return CopyTextExtractionResult.Fail("请先选择要复制的文本或对象。");

                // A text selection yields at most one block, with Order 0 and no position, so Top
                // and Left keep their defaults.
                if (selection.Type == PpSelectionType.ppSelectionText && selection.TextRange != null)
                {
                    var text = CleanText(selection.TextRange.Text);
                    text = CopyTextService.NormalizeText(text, options);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        result.SourceCount++;
                        result.Blocks.Add(new CopyTextBlock { Text = text, Order = 0 });
                    }
                }
                else if (selection.Type == PpSelectionType.ppSelectionShapes)
                {
                    var shapes = SortShapes(GetSelectedShapes(selection), options).ToList();
                    // Order is the index after sorting, so it follows the chosen sort mode and
                    // matches the selection order only in "selection" mode.
                    for (int i = 0; i < shapes.Count; i++)
                    {
                        var block = ExtractShapeBlock(shapes[i], options, result);
                        if (!string.IsNullOrWhiteSpace(block))
                        {
                            result.Blocks.Add(new CopyTextBlock
                            {
                                Text = block,
                                Order = i,
                                Top = SafeTop(shapes[i]),
                                Left = SafeLeft(shapes[i])
                            });
                        }
                        else
                        {
                            // A shape that produced no text counts as skipped here, on top of any
                            // skips its helpers already counted.
                            result.SkippedCount++;
                        }
                    }
                }
                else
                {
                    return CopyTextExtractionResult.Fail("请先选择要复制的文本或对象。");
                }

                // A selection whose every block came out blank is reported as a failure, not as an
                // empty success.
                if (result.Blocks.Count == 0)
                    return CopyTextExtractionResult.Fail("选区中没有可复制的文本。");

                result.Message = $"已提取 {result.Blocks.Count} 个文本块。";
                return result;
            }
            catch (Exception ex)
            {
                return CopyTextExtractionResult.Fail("提取 PowerPoint 文本失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Shape ranges are 1-based, hence the loop from 1 to Count inclusive; if the guard cannot
        /// get a range, nothing is yielded and Extract ends with the no-text failure.
        /// </summary>
        private static IEnumerable<Shape> GetSelectedShapes(Selection selection)
        {
            if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out ShapeRange shapeRange))
                yield break;

            for (int i = 1; i <= shapeRange.Count; i++)
            {
                yield return shapeRange[i];
            }
        }

        /// <summary>
        /// A null options object or null mode means "topLeft", and any unrecognised mode also sorts
        /// top-then-left. For example, shapes at (Top 10, Left 200) and (Top 10, Left 50) come out
        /// with the Left 50 one first, while "leftTop" puts (Top 300, Left 20) before (Top 5, Left
        /// 40); OrderBy is stable, so full ties keep selection order.
        /// </summary>
        private static IEnumerable<Shape> SortShapes(IEnumerable<Shape> shapes, CopyTextOptions options)
        {
            string mode = options?.PowerPointSortMode ?? "topLeft";
            if (mode.Equals("selection", StringComparison.OrdinalIgnoreCase))
                return shapes;

            if (mode.Equals("leftTop", StringComparison.OrdinalIgnoreCase))
                return shapes.OrderBy(s => SafeLeft(s)).ThenBy(s => SafeTop(s));

            return shapes.OrderBy(s => SafeTop(s)).ThenBy(s => SafeLeft(s));
        }

        /// <summary>
        /// Joining the non-blank parts with newlines lets a group, or a shape with both a text
        /// frame and SmartArt, become one block.
        /// </summary>
        private static string ExtractShapeBlock(Shape shape, CopyTextOptions options, CopyTextExtractionResult result)
        {
            var parts = new List<string>();
            CollectShapeText(shape, options, result, parts);
            return string.Join(Environment.NewLine, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        private static void CollectShapeText(Shape shape, CopyTextOptions options, CopyTextExtractionResult result, List<string> parts)
        {
            if (shape == null) return;

            try
            {
                // The group adds no text of its own; its 1-based GroupItems are copied, sorted
                // with the same mode as the top level, and recursed into.
                if (shape.Type == MsoShapeType.msoGroup)
                {
                    var children = new List<Shape>();
                    for (int i = 1; i <= shape.GroupItems.Count; i++)
                    {
                        children.Add(shape.GroupItems[i]);
                    }

                    foreach (var child in SortShapes(children, options))
                    {
                        CollectShapeText(child, options, result, parts);
                    }
                    return;
                }

                // The early return means a table shape never reaches the text frame or SmartArt
                // checks.
                if (shape.HasTable == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    var tableText = ExtractTableText(shape.Table, options, result);
                    if (!string.IsNullOrWhiteSpace(tableText))
                        parts.Add(tableText);
                    return;
                }

                if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue &&
                    shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    var text = CleanText(shape.TextFrame.TextRange.Text);
                    text = CopyTextService.NormalizeText(text, options);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        parts.Add(text);
                        result.SourceCount++;
                    }
                }

                // The SmartArt check has no preceding return, so one shape can contribute both
                // text frame text and node text.
                if (shape.HasSmartArt == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    CollectSmartArtText(shape, options, result, parts);
                }
            }
            catch
            {
                // Any error while reading this shape, including inside a group's item list, counts
                // as one skip; parts already added stay in the list.
                result.SkippedCount++;
            }
        }

        /// <summary>
        /// Every cell that reads successfully counts as a source even when it is empty, unlike text
        /// frames, which count only non-blank text. A failing cell adds an empty string so each row
        /// keeps its column count before the grid goes to BuildTableText.
        /// </summary>
        private static string ExtractTableText(Microsoft.Office.Interop.PowerPoint.Table table, CopyTextOptions options, CopyTextExtractionResult result)
        {
            var rows = new List<IList<string>>();
            for (int r = 1; r <= table.Rows.Count; r++)
            {
                var row = new List<string>();
                for (int c = 1; c <= table.Columns.Count; c++)
                {
                    try
                    {
                        var cellText = CleanText(table.Cell(r, c).Shape.TextFrame.TextRange.Text);
                        row.Add(CopyTextService.NormalizeText(cellText, options));
                        result.SourceCount++;
                    }
                    catch
                    {
                        row.Add(string.Empty);
                        result.SkippedCount++;
                    }
                }
                rows.Add(row);
            }

            return CopyTextService.BuildTableText(rows, options);
        }

        private static void CollectSmartArtText(Shape shape, CopyTextOptions options, CopyTextExtractionResult result, List<string> parts)
        {
            try
            {
                // The nodes are read late-bound through dynamic; a failing node is skipped alone,
                // while a failure to reach the node list counts as a single skip.
                foreach (dynamic node in shape.SmartArt.AllNodes)
                {
                    try
                    {
                        if (node.TextFrame2 == null || !(node.TextFrame2.HasText == Microsoft.Office.Core.MsoTriState.msoTrue))
                            continue;

                        string text = CleanText(Convert.ToString(node.TextFrame2.TextRange.Text));
                        text = CopyTextService.NormalizeText(text, options);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            parts.Add(text);
                            result.SourceCount++;
                        }
                    }
                    catch
                    {
                        result.SkippedCount++;
                    }
                }
            }
            catch
            {
                result.SkippedCount++;
            }
        }

        /// <summary>
        /// Replaces each carriage return with Environment.NewLine and trims trailing line breaks;
        /// for example, "A\rB\r" becomes "A\r\nB\r\n" and then "A\r\nB". Null or empty input
        /// returns an empty string.
        /// </summary>
        private static string CleanText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            return text.Replace("\r", Environment.NewLine).TrimEnd('\r', '\n');
        }

        /// <summary>
        /// If reading the position throws, these return 0, so such a shape sorts as if it sat at
        /// the slide's top or left edge.
        /// </summary>
        private static float SafeTop(Shape shape)
        {
            try { return shape.Top; } catch { return 0; }
        }

        private static float SafeLeft(Shape shape)
        {
            try { return shape.Left; } catch { return 0; }
        }
    }
}
