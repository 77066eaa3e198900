/*
 * Applies one font name, size, bold setting and colour to all text inside a shape, walking into
 * groups recursively. ForceApplyStyleToGroup recurses into nested groups and hands every other
 * item to ForceApplyStyleToShape. That method styles the shape's own text frame, then each
 * SmartArt node with text, then each table cell with text. Both methods swallow every exception,
 * so a failure ends that call without telling the caller.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Miravik.PowerPoint.Controls
{
    public partial class TextStyleLibrarySidebar : UserControl
    {
        // 递归钻取组合内部，对每个子形状应用样式
        private static void ForceApplyStyleToGroup(Shape groupShape, string fontName, int fontSize, bool isBold, int[] rgbColor)
        {
            // An exception on one child skips its remaining siblings, but a nested group catches
            // its own errors, so the enclosing group's loop carries on.
            try
            {
                foreach (Shape childShape in groupShape.GroupItems)
                {
                    if (childShape.Type == MsoShapeType.msoGroup)
                    {
                        // 如果组合里还嵌套着组合，继续往里钻（递归）
                        ForceApplyStyleToGroup(childShape, fontName, fontSize, isBold, rgbColor);
                    }
                    else
                    {
                        // 单个形状的样式应用
                        ForceApplyStyleToShape(childShape, fontName, fontSize, isBold, rgbColor);
                    }
                }
            }
            catch (Exception) { }
        }

        // 对单个形状（文本框、SmartArt、表格）应用样式
        private static void ForceApplyStyleToShape(Shape shape, string fontName, int fontSize, bool isBold, int[] rgbColor)
        {
            // One try covers all three branches, so an error in the text-frame step also skips
            // SmartArt and table handling for this shape.
            try
            {
                // 处理普通文本框
                if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue)
                {
                    TextRange textRange = shape.TextFrame.TextRange;
                    textRange.Font.Name = fontName;
                    // NameFarEast is set as well so East Asian characters switch to fontName too,
                    // not only Latin text.
                    textRange.Font.NameFarEast = fontName;
                    textRange.Font.Size = fontSize;
                    textRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                    // Packs the channels as rgbColor[0]*65536 + rgbColor[1]*256 + rgbColor[2];
                    // {255, 128, 0} gives 16711680 + 32768 + 0 = 16744448. Each entry must lie in
                    // 0–255 or it spills into the next channel, and an array shorter than three
                    // throws into the catch.
                    textRange.Font.Color.RGB = (rgbColor[0] << 16) | (rgbColor[1] << 8) | rgbColor[2];
                }

                // 处理 SmartArt
                if (shape.HasSmartArt == MsoTriState.msoTrue)
                {
                    var smartArt = shape.SmartArt;
                    if (smartArt != null)
                    {
                        foreach (dynamic node in smartArt.AllNodes)
                        {
                            if (node.TextFrame2 != null && node.TextFrame2.HasText == MsoTriState.msoTrue)
                            {
                                dynamic nodeRange = node.TextFrame2.TextRange;
                                nodeRange.Font.Name = fontName;
                                nodeRange.Font.NameFarEast = fontName;
                                nodeRange.Font.Size = fontSize;
                                nodeRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                // TextFrame2 fonts take colour through Fill.ForeColor rather than
                                // Color, using the same packed value.
                                nodeRange.Font.Fill.ForeColor.RGB = (rgbColor[0] << 16) | (rgbColor[1] << 8) | rgbColor[2];
                            }
                        }
                    }
                }

                // 处理表格
                if (shape.HasTable == MsoTriState.msoTrue)
                {
                    Table table = shape.Table;
                    // PowerPoint table indexes start at 1, so both loops run from 1 up to Count
                    // inclusive.
                    for (int r = 1; r <= table.Rows.Count; r++)
                    {
                        for (int c = 1; c <= table.Columns.Count; c++)
                        {
                            Cell cell = table.Cell(r, c);
                            // Cells without text are skipped and keep their formatting.
                            if (cell.Shape.HasTextFrame == MsoTriState.msoTrue && cell.Shape.TextFrame.HasText == MsoTriState.msoTrue)
                            {
                                TextRange cellRange = cell.Shape.TextFrame.TextRange;
                                cellRange.Font.Name = fontName;
                                cellRange.Font.NameFarEast = fontName;
                                cellRange.Font.Size = fontSize;
                                cellRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                cellRange.Font.Color.RGB = (rgbColor[0] << 16) | (rgbColor[1] << 8) | rgbColor[2];
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
