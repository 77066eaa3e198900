/*
 * Forces one font onto the text of a PowerPoint slide through Office interop, covering plain text
 * frames, SmartArt nodes, grouped shapes and table cells. For each text body it sets both the
 * Latin and East Asian font names on the whole range. It then walks the range character by
 * character and sets them again on each character whose code is above 127. Grouped shapes are
 * passed to ForceApplyFontToShape, and its return value is added to a running count. Exceptions
 * are caught at several nesting levels, so a failing character, text range or SmartArt shape is
 * skipped while the loop goes on.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Miravik.PowerPoint.Controls
{
    public partial class TextStyleLibrarySidebar : UserControl
    {
        /// <summary>
        /// Static and touches no instance state. The slide's Shapes are walked once in collection
        /// order. Each of the four branches below is a separate if, so one shape can pass through
        /// more than one of them.
        /// </summary>
        private static void ForceApplyFontToAllText(Microsoft.Office.Interop.PowerPoint.Slide slide, string fontName)
        {
            try
            {
                // Goes up by one for each text range that finishes without an exception. It also
                // adds the value ForceApplyFontToShape returns for each grouped member.
                int appliedCount = 0;
                foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
                {
                    // 1. 普通文本框
                    if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        // Only frames that hold text are changed, so an empty text frame is
                        // skipped entirely.
                        if (shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                        {
                            try
                            {
                                Microsoft.Office.Interop.PowerPoint.TextRange textRange = shape.TextFrame.TextRange;
                                string currentFont = textRange.Font.Name;
                                // Setting NameFarEast as well as Name puts the font in both the
                                // Latin and the East Asian font slot of the range.
                                textRange.Font.Name = fontName;
                                textRange.Font.NameFarEast = fontName;
                                // Office text ranges are 1-based, so the loop runs from 1 to
                                // Length inclusive, and Characters(charIndex, 1) yields a
                                // one-character range.
                                for (int charIndex = 1; charIndex <= textRange.Length; charIndex++)
                                {
                                    // A failure on one character is swallowed so the rest of the
                                    // range is still processed.
                                    try
                                    {
                                        Microsoft.Office.Interop.PowerPoint.TextRange charRange = textRange.Characters(charIndex, 1);
                                        string charText = charRange.Text;
                                        // Only characters above 127 get the font set a second
                                        // time. For example, a Chinese character, whose code is
                                        // far above 127, is revisited, while 'A' (65) keeps the
                                        // range-wide setting. The Length check stops an empty Text
                                        // from being indexed.
                                        if (charText.Length > 0 && charText[0] > 127)
                                        {
                                            charRange.Font.Name = fontName;
                                            charRange.Font.NameFarEast = fontName;
                                        }
                                    }
                                    catch { }
                                }
                                appliedCount++;
                            }
                            catch { }
                        }
                    }

                    // 2. SmartArt图形
                    if (shape.HasSmartArt == Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        try
                        {
                            // SmartArt is reached through dynamic late binding, so member names
                            // below are resolved at run time. A missing member raises an exception
                            // that the surrounding try catches, skipping this shape's SmartArt.
                            dynamic smartArtDyn = shape.SmartArt;
                            if (smartArtDyn != null)
                            {
                                foreach (dynamic node in smartArtDyn.AllNodes)
                                {
                                    // Nodes expose TextFrame2 rather than TextFrame. The null test
                                    // comes first, so HasText is only read on a frame that exists.
                                    if (node.TextFrame2 != null && node.TextFrame2.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                                    {
                                        try
                                        {
                                            dynamic textRange = node.TextFrame2.TextRange;
                                            string currentFont = textRange.Font.Name;
                                            textRange.Font.Name = fontName;
                                            textRange.Font.NameFarEast = fontName;
                                            // Same whole-range-then-per-character pass as for
                                            // plain text frames, done here on the late-bound
                                            // TextFrame2 range.
                                            for (int charIndex = 1; charIndex <= textRange.Length; charIndex++)
                                            {
                                                try
                                                {
                                                    dynamic charRange = textRange.Characters(charIndex, 1);
                                                    string charText = charRange.Text;
                                                    if (charText.Length > 0 && charText[0] > 127)
                                                    {
                                                        charRange.Font.Name = fontName;
                                                        charRange.Font.NameFarEast = fontName;
                                                    }
                                                }
                                                catch { }
                                            }
                                            appliedCount++;
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    // 3. 组合形状
                    if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                    {
                        // Group members are passed one by one to ForceApplyFontToShape. This
                        // branch has no try of its own, so an exception here reaches the outermost
                        // catch and ends processing of the remaining shapes on the slide.
                        foreach (Microsoft.Office.Interop.PowerPoint.Shape groupedShape in shape.GroupItems)
                        {
                            appliedCount += ForceApplyFontToShape(groupedShape, fontName);
                        }
                    }

                    // 4. 表格
                    if (shape.HasTable == Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        try
                        {
                            Microsoft.Office.Interop.PowerPoint.Table table = shape.Table;
                            // Table rows and columns are 1-based. A 3x2 table, for example, visits
                            // cells (1,1), (1,2), (2,1) and so on through (3,2).
                            for (int row = 1; row <= table.Rows.Count; row++)
                            {
                                for (int col = 1; col <= table.Columns.Count; col++)
                                {
                                    // Cell access sits outside the inner try, so if it throws, the
                                    // table-level catch ends the walk for the rest of this table.
                                    Microsoft.Office.Interop.PowerPoint.Shape cellShape = table.Cell(row, col).Shape;
                                    if (cellShape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                                    {
                                        if (cellShape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                                        {
                                            try
                                            {
                                                // Each cell's text gets the same treatment as a
                                                // plain text frame: the whole range first, then
                                                // every character above 127.
                                                Microsoft.Office.Interop.PowerPoint.TextRange textRange = cellShape.TextFrame.TextRange;
                                                string currentFont = textRange.Font.Name;
                                                textRange.Font.Name = fontName;
                                                textRange.Font.NameFarEast = fontName;
                                                for (int charIndex = 1; charIndex <= textRange.Length; charIndex++)
                                                {
                                                    try
                                                    {
                                                        Microsoft.Office.Interop.PowerPoint.TextRange charRange = textRange.Characters(charIndex, 1);
                                                        string charText = charRange.Text;
                                                        if (charText.Length > 0 && charText[0] > 127)
                                                        {
                                                            charRange.Font.Name = fontName;
                                                            charRange.Font.NameFarEast = fontName;
                                                        }
                                                    }
                                                    catch { }
                                                }
                                                appliedCount++;
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
    }
}
