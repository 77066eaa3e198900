/*
 * Forces one font name, size, bold state and RGB colour onto the text of PowerPoint shapes. The
 * group method walks nested groups recursively and hands each non-group child to the shape method.
 * The shape method styles a plain text frame, each SmartArt node with text, and every table cell
 * with text. Both methods catch and discard any exception, so a failure leaves earlier changes in
 * place and reports nothing.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using System;

namespace Miravik.PowerPoint.Controls
{
    public partial class TextStyleLibrarySidebar : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// The try wraps the whole loop, so an exception on one child stops the remaining siblings
        /// from being styled.
        /// </summary>
        private static void ForceApplyTemplateToGroup(Shape groupShape, string fontName, int fontSize, bool isBold, int[] rgbColor)
        {
            try
            {
                foreach (Shape childShape in groupShape.GroupItems)
                {
                    if (childShape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                    {
                        // Recursion reaches groups nested at any depth before their leaf shapes
                        // are styled.
                        ForceApplyTemplateToGroup(childShape, fontName, fontSize, isBold, rgbColor);
                    }
                    else
                    {
                        ForceApplyTemplateToShape(childShape, fontName, fontSize, isBold, rgbColor);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static void ForceApplyTemplateToShape(Shape shape, string fontName, int fontSize, bool isBold, int[] rgbColor)
        {
            try
            {
                // Checking HasText as well as HasTextFrame leaves empty placeholders without the
                // forced formatting.
                if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue)
                {
                    var textRange = shape.TextFrame.TextRange;
                    textRange.Font.Name = fontName;
                    textRange.Font.NameFarEast = fontName;
                    textRange.Font.Size = fontSize;
                    textRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                    // Packs red into the low byte, then green and blue, e.g. {0, 0, 255} gives
                    // 0xFF0000 (16711680); rgbColor needs at least three entries, or the exception
                    // is swallowed after the font is already changed.
                    textRange.Font.Color.RGB = rgbColor[0] | rgbColor[1] << 8 | rgbColor[2] << 16;
                }

                if (shape.HasSmartArt == MsoTriState.msoTrue)
                {
                    var smartArt = shape.SmartArt;
                    if (smartArt != null)
                    {
                        foreach (dynamic node in smartArt.AllNodes)
                        {
                            // SmartArt nodes expose TextFrame2, so the colour goes through
                            // Fill.ForeColor instead of Font.Color.
                            if (node.TextFrame2 != null && node.TextFrame2.HasText == MsoTriState.msoTrue)
                            {
                                node.TextFrame2.TextRange.Font.Name = fontName;
                                node.TextFrame2.TextRange.Font.NameFarEast = fontName;
                                node.TextFrame2.TextRange.Font.Size = fontSize;
                                node.TextFrame2.TextRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                node.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = rgbColor[0] | rgbColor[1] << 8 | rgbColor[2] << 16;
                            }
                        }
                    }
                }

                if (shape.HasTable == MsoTriState.msoTrue)
                {
                    dynamic table = shape.Table;
                    // Table rows and columns are indexed from 1, hence the inclusive bounds.
                    for (int r = 1; r <= (int)table.Rows.Count; r++)
                    {
                        for (int c = 1; c <= (int)table.Columns.Count; c++)
                        {
                            dynamic cell = table.Cell(r, c);
                            if (cell.Shape.HasTextFrame == MsoTriState.msoTrue && cell.Shape.TextFrame.HasText == MsoTriState.msoTrue)
                            {
                                var tr = cell.Shape.TextFrame.TextRange;
                                tr.Font.Name = fontName;
                                tr.Font.NameFarEast = fontName;
                                tr.Font.Size = fontSize;
                                tr.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                tr.Font.Color.RGB = rgbColor[0] | rgbColor[1] << 8 | rgbColor[2] << 16;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
