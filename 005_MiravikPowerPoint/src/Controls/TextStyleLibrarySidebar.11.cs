/*
 * Forces one font name, size, bold state and RGB color onto the text of a single PowerPoint slide.
 * It walks the slide's shapes by 1-based index and runs four independent checks on each one: plain
 * text frames, SmartArt nodes, table cells and groups, so one shape can pass through more than one
 * branch. In each text case the whole range is formatted first, and then each character whose
 * first UTF-16 code unit is above 127 is formatted again on its own. Group shapes are passed to
 * ForceApplyTemplateToGroup with the same arguments. Errors inside a branch are caught there so
 * the loop goes on; errors raised outside those blocks reach the caller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Miravik.Common;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using TextFrame = Microsoft.Office.Interop.PowerPoint.TextFrame;

namespace Miravik.PowerPoint.Controls
{
    /// <summary>
    /// 文本格式库右侧栏控件
    /// </summary>
    public partial class TextStyleLibrarySidebar : UserControl
    {
        /// <summary>
        /// rgbColor is read as red, green and blue at indexes 0, 1 and 2, so it needs at least
        /// three entries. A component outside 0–255 spills into the bits of the neighbouring
        /// channel when the value is packed.
        /// </summary>
        private static void ForceApplyTemplateToAllText(Slide slide, string fontName, int fontSize, bool isBold, int[] rgbColor)
        {
            try
            {
                // The count goes up once per character in the plain-text and table branches, once
                // per SmartArt node and once per group.
                var appliedCount = 0;
                var shapes = slide.Shapes;

                // PowerPoint collections are 1-based, so the loop runs from 1 through Count
                // inclusive.
                for (int i = 1; i <= shapes.Count; i++)
                {
                    var shape = shapes[i];

                    // Shapes without a text frame skip this block. The SmartArt, table and group
                    // checks below still run for them.
                    if (shape.HasTextFrame == MsoTriState.msoTrue)
                    {
                        if (shape.TextFrame.HasText == MsoTriState.msoTrue)
                        {
                            try
                            {
                                // The whole range is set first so that every run in the frame gets
                                // the template in one pass, including Latin text.
                                var textRange = shape.TextFrame.TextRange;
                                var oldFontName = textRange.Font.Name;

                                textRange.Font.Name = fontName;
                                // NameFarEast is set as well as Name so that East Asian characters
                                // use the chosen font and are not left on a separate far-east
                                // font.
                                textRange.Font.NameFarEast = fontName;
                                textRange.Font.Size = fontSize;
                                textRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                // Office stores RGB with red in the low byte, so rgbColor[0] (red) goes there.
                                textRange.Font.Color.RGB = rgbColor[0] | (rgbColor[1] << 8) | (rgbColor[2] << 16);

                                // The second pass walks the text one character at a time.
                                // Characters(j, 1) is 1-based, so j runs from 1 through Length.
                                var textLength = textRange.Length;
                                for (int j = 1; j <= textLength; j++)
                                {
                                    // A failure on one character is caught here, so the remaining
                                    // characters in the frame are still formatted.
                                    try
                                    {
                                        var charRange = textRange.Characters(j, 1);
                                        var charText = charRange.Text;

                                        // Only characters above the ASCII range are formatted
                                        // again. For example, in "AB中" only the third character
                                        // passes this test. The Length check keeps an empty Text
                                        // from being indexed.
                                        if (charText.Length > 0 && charText[0] > 127)
                                        {
                                            charRange.Font.Name = fontName;
                                            charRange.Font.NameFarEast = fontName;
                                            charRange.Font.Size = fontSize;
                                            charRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                            charRange.Font.Color.RGB = rgbColor[0] | (rgbColor[1] << 8) | (rgbColor[2] << 16);
                                        }
                                    }
                                    catch (Exception ex)
                                    {

                                    }

                                    appliedCount++;
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }

                    // SmartArt text is reached through each node, not through the shape's own text
                    // frame.
                    if (shape.HasSmartArt == MsoTriState.msoTrue)
                    {
                        try
                        {
                            var smartArt = shape.SmartArt;
                            if (smartArt != null)
                            {
                                // The nodes are used through dynamic late binding, so member names
                                // are resolved at run time and a wrong member throws inside this
                                // try.
                                foreach (dynamic node in smartArt.AllNodes)
                                {
                                    if (node.TextFrame2 != null && node.TextFrame2.HasText == MsoTriState.msoTrue)
                                    {
                                        try
                                        {
                                            // TextFrame2 gives an Office Core text range. Its
                                            // color is set through Font.Fill.ForeColor rather than
                                            // Font.Color.
                                            dynamic textRange = node.TextFrame2.TextRange;
                                            var oldFontName = textRange.Font.Name;
                                            dynamic font = textRange.Font;
                                            font.Name = fontName;
                                            font.NameFarEast = fontName;
                                            font.Size = fontSize;
                                            font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                            // Packing example: rgbColor {255, 128, 0} gives 255 |
                                            // (128 << 8) | (0 << 16) = 255 + 32768 = 33023.
                                            font.Fill.ForeColor.RGB = rgbColor[0] | (rgbColor[1] << 8) | (rgbColor[2] << 16);
                                            var textLength = textRange.Length;
                                            // This is the same per-character pass as for plain
                                            // text frames, carried out on the late-bound range.
                                            for (int j = 1; j <= textLength; j++)
                                            {
                                                try
                                                {
                                                    dynamic charRange = textRange.Characters(j, 1);
                                                    string charText = charRange.Text;
                                                    if (charText.Length > 0 && charText[0] > 127)
                                                    {
                                                        dynamic charFont = charRange.Font;
                                                        charFont.Name = fontName;
                                                        charFont.NameFarEast = fontName;
                                                        charFont.Size = fontSize;
                                                        charFont.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                                        charFont.Fill.ForeColor.RGB = rgbColor[0] | (rgbColor[1] << 8) | (rgbColor[2] << 16);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {

                                                }
                                            }

                                            // For SmartArt the count goes up once per node, after
                                            // its characters are done, not once per character.
                                            appliedCount++;
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                    }

                    // Table text sits in each cell's own shape, so each cell is formatted the same
                    // way as a plain text frame.
                    if (shape.HasTable == MsoTriState.msoTrue)
                    {
                        try
                        {
                            var table = shape.Table;
                            // Rows and columns are 1-based. Row and column counts are read again
                            // on each loop test.
                            for (int row = 1; row <= table.Rows.Count; row++)
                            {
                                for (int col = 1; col <= table.Columns.Count; col++)
                                {
                                    var cell = table.Cell(row, col);
                                    var cellShape = cell.Shape;

                                    // Both checks must pass. Cells with no text frame or with
                                    // empty text are skipped.
                                    if (cellShape.HasTextFrame == MsoTriState.msoTrue && cellShape.TextFrame.HasText == MsoTriState.msoTrue)
                                    {
                                        try
                                        {
                                            var textRange = cellShape.TextFrame.TextRange;
                                            var oldFontName = textRange.Font.Name;

                                            textRange.Font.Name = fontName;
                                            textRange.Font.NameFarEast = fontName;
                                            textRange.Font.Size = fontSize;
                                            textRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                            textRange.Font.Color.RGB = rgbColor[0] | (rgbColor[1] << 8) | (rgbColor[2] << 16);

                                            var textLength = textRange.Length;
                                            // This is the per-character pass for one cell. An
                                            // error here only skips that character.
                                            for (int j = 1; j <= textLength; j++)
                                            {
                                                try
                                                {
                                                    var charRange = textRange.Characters(j, 1);
                                                    var charText = charRange.Text;

                                                    if (charText.Length > 0 && charText[0] > 127)
                                                    {
                                                        charRange.Font.Name = fontName;
                                                        charRange.Font.NameFarEast = fontName;
                                                        charRange.Font.Size = fontSize;
                                                        charRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                                        charRange.Font.Color.RGB = rgbColor[0] | (rgbColor[1] << 8) | (rgbColor[2] << 16);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                }
                                            }

                                            appliedCount++;
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                    }

                    // Groups are handed off as a whole rather than opened up here, and any error
                    // from the call is caught so the following shapes still run.
                    if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                    {
                        try
                        {
                            ForceApplyTemplateToGroup(shape, fontName, fontSize, isBold, rgbColor);
                            appliedCount++;
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The bare throw sends errors from outside the per-branch handlers, such as
                // reading Shapes or a shape's properties, back to the caller with the original
                // stack trace.
                throw;
            }
        }
    }
}
