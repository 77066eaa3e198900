/*
 * Forces one font name, size, bold state and colour onto the text on a single PowerPoint slide.
 * The one static method walks slide.Shapes once and runs four independent checks on each shape: a
 * plain text frame, SmartArt nodes, a table's cells and a group. A shape that matches several
 * checks is styled by each of them. Each text range first gets the style as a whole, then each
 * non-ASCII character gets it again one at a time. Failures are caught per character, per text
 * unit and per shape kind, so one bad range leaves the rest to be styled.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;

namespace Miravik.PowerPoint.Controls
{
    public partial class TextStyleLibrarySidebar : UserControl
    {
        #region AI搜边文字
        /// <summary>
        /// rgbColor is read at indexes 0, 1 and 2 as red, green and blue. With fewer entries the
        /// indexing throws, and the shape-level catch absorbs it. Nothing is returned, because all
        /// changes are made in place on the slide's COM objects.
        /// </summary>
        private static void ForceApplyStyleToAllText(Slide slide, string fontName, int fontSize, bool isBold, int[] rgbColor)
        {
            try
            {
                int count = 0;

                // The HasTextFrame/HasText test below sits outside the shape-level try. An
                // exception raised while reading it falls to the outer catch and stops the walk
                // over the remaining shapes.
                foreach (Shape shape in slide.Shapes)
                {
                    // 处理常规文本形状
                    if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue)
                    {
                        try
                        {
                            TextRange textRange = shape.TextFrame.TextRange;

                            // 记录原始字体名称
                            string originalFont = textRange.Font.Name;

                            // 应用基本字体设置
                            textRange.Font.Name = fontName;
                            // NameFarEast sets the East Asian font slot. Setting only Name would
                            // leave CJK text in its previous font.
                            textRange.Font.NameFarEast = fontName;
                            textRange.Font.Size = fontSize;
                            textRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                            // Packs the three components into one int. Because << binds tighter
                            // than |, {255, 128, 0} gives 255*65536 + 128*256 + 0 = 16744448.
                            textRange.Font.Color.RGB = rgbColor[0] << 16 | rgbColor[1] << 8 | rgbColor[2];

                            // 处理所有中文字符
                            for (int i = 1; i <= textRange.Length; i++)
                            {
                                try
                                {
                                    // Characters is 1-based, and the loop bound re-reads
                                    // textRange.Length on each pass. A character that throws is
                                    // skipped by the catch below, and the loop moves on to the
                                    // next index.
                                    TextRange charRange = textRange.Characters(i, 1);
                                    string charText = charRange.Text;

                                    // Any UTF-16 code unit above 127 counts, not only Chinese. '中'
                                    // (20013) and 'é' (233) are restyled, while 'A' (65) is not.
                                    // The same values already set on the whole range are applied
                                    // again to that single character.
                                    if (charText.Length > 0 && charText[0] > 127) // 中文字符
                                    {
                                        charRange.Font.Name = fontName;
                                        charRange.Font.NameFarEast = fontName;
                                        charRange.Font.Size = fontSize;
                                        charRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                        charRange.Font.Color.RGB = rgbColor[0] << 16 | rgbColor[1] << 8 | rgbColor[2];
                                    }
                                }
                                catch (Exception)
                                {
                                    // 忽略单个字符的处理错误
                                }
                            }

                            // Reached when the whole-range styling succeeded. Per-character
                            // failures do not prevent it.
                            count++;
                        }
                        catch (Exception)
                        {
                            // 忽略形状级别的错误
                        }
                    }

                    // 处理SmartArt中的文本
                    if (shape.HasSmartArt == MsoTriState.msoTrue)
                    {
                        try
                        {
                            SmartArt smartArt = shape.SmartArt;
                            if (smartArt != null)
                            {
                                // Nodes are late-bound through dynamic, so the member names below
                                // are resolved at run time. A missing member raises an exception
                                // that the surrounding catches absorb.
                                foreach (dynamic node in smartArt.AllNodes) // 明确使用dynamic类型
                                {
                                    // This check is outside the per-node try. An exception here
                                    // abandons the remaining nodes of this SmartArt through the
                                    // SmartArt-level catch.
                                    if (node.TextFrame2 != null && node.TextFrame2.HasText == MsoTriState.msoTrue)
                                    {
                                        try
                                        {
                                            dynamic nodeRange = node.TextFrame2.TextRange;

                                            // 记录原始字体名称
                                            var originalFont = nodeRange.Font.Name;

                                            // 应用基本字体设置
                                            nodeRange.Font.Name = fontName;
                                            nodeRange.Font.NameFarEast = fontName;
                                            nodeRange.Font.Size = fontSize;
                                            nodeRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                            // TextFrame2 ranges expose colour through
                                            // Font.Fill.ForeColor rather than Font.Color, so the
                                            // packed value is written there.
                                            nodeRange.Font.Fill.ForeColor.RGB = rgbColor[0] << 16 | rgbColor[1] << 8 | rgbColor[2];

                                            // 处理每个字符
                                            for (int i = 1; i <= nodeRange.Length; i++)
                                            {
                                                try
                                                {
                                                    dynamic charRange = nodeRange.Characters(i, 1);
                                                    var charText = charRange.Text;

                                                    // charText is dynamic, so the (int) cast makes the
                                                    // comparison numeric. The test and the 127 threshold
                                                    // match the plain text-frame loop.
                                                    if (charText.Length > 0 && (int)charText[0] > 127) // 中文字符
                                                    {
                                                        charRange.Font.Name = fontName;
                                                        charRange.Font.NameFarEast = fontName;
                                                        charRange.Font.Size = fontSize;
                                                        charRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                                        charRange.Font.Fill.ForeColor.RGB = rgbColor[0] << 16 | rgbColor[1] << 8 | rgbColor[2];
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    // 忽略单个字符的处理错误
                                                }
                                            }
                                            count++;
                                        }
                                        catch (Exception)
                                        {
                                            // 忽略无效节点
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // 忽略SmartArt级别的错误
                        }
                    }

                    // 处理表格中的文本
                    if (shape.HasTable == MsoTriState.msoTrue)
                    {
                        try
                        {
                            Table table = shape.Table;
                            // Rows and columns are 1-based, and their counts are read from the
                            // table on each pass. Each cell's own Shape carries its text frame.
                            for (int row = 1; row <= table.Rows.Count; row++)
                            {
                                for (int col = 1; col <= table.Columns.Count; col++)
                                {
                                    Cell cell = table.Cell(row, col);
                                    // The text test is outside the cell-level try. An exception
                                    // here ends styling for the rest of this table through the
                                    // table-level catch.
                                    if (cell.Shape.HasTextFrame == MsoTriState.msoTrue &&
                                        cell.Shape.TextFrame.HasText == MsoTriState.msoTrue)
                                    {
                                        try
                                        {
                                            TextRange cellRange = cell.Shape.TextFrame.TextRange;

                                            // 记录原始字体名称
                                            string originalFont = cellRange.Font.Name;

                                            // 应用基本字体设置
                                            cellRange.Font.Name = fontName;
                                            cellRange.Font.NameFarEast = fontName;
                                            cellRange.Font.Size = fontSize;
                                            cellRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                            cellRange.Font.Color.RGB = rgbColor[0] << 16 | rgbColor[1] << 8 | rgbColor[2];

                                            // 处理每个字符
                                            for (int i = 1; i <= cellRange.Length; i++)
                                            {
                                                try
                                                {
                                                    // This is the same per-character pass as for text
                                                    // frames, applied to the cell's range. Failures skip
                                                    // only the one character.
                                                    TextRange charRange = cellRange.Characters(i, 1);
                                                    string charText = charRange.Text;

                                                    if (charText.Length > 0 && charText[0] > 127) // 中文字符
                                                    {
                                                        charRange.Font.Name = fontName;
                                                        charRange.Font.NameFarEast = fontName;
                                                        charRange.Font.Size = fontSize;
                                                        charRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                                        charRange.Font.Color.RGB = rgbColor[0] << 16 | rgbColor[1] << 8 | rgbColor[2];
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    // 忽略单个字符的处理错误
                                                }
                                            }

                                            count++;
                                        }
                                        catch (Exception)
                                        {
                                            // 忽略单元格级别的错误
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // 忽略表格级别的错误
                        }
                    }

                    // 处理组合形状
                    if (shape.Type == MsoShapeType.msoGroup)
                    {
                        try
                        {
                            // The group's member shapes are handed to ForceApplyStyleToGroup.
                            // count is raised only if that call returns without throwing.
                            ForceApplyStyleToGroup(shape, fontName, fontSize, isBold, rgbColor);
                            count++;
                        }
                        catch (Exception)
                        {
                            // 忽略组级别的错误
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace. Errors from iterating slide.Shapes or
                // from the unguarded checks reach the caller, while those inside the inner try
                // blocks stay absorbed.
                throw;
            }
        }
        #endregion
    }
}
