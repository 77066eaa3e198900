/*
 * Applies one font name, size, bold setting and RGB color to the text inside a PowerPoint shape
 * and returns how many text ranges it changed. It styles the shape's own text frame, its SmartArt
 * nodes and its table cells, and calls itself for each member of a group so nested groups are
 * reached at any depth. Errors are swallowed, so a failure shows up only as a lower count.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Button = System.Windows.Forms.Button;
using Convert = System.Convert;
using File = System.IO.File;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Miravik.PowerPoint.Common;

namespace Miravik.PowerPoint.Controls
{
    public partial class TextStyleLibrarySidebar : UserControl
    {
        /// <summary>
        /// The count is the total of text ranges styled across all branches, including the ones
        /// added by recursive calls. A shape with no text, SmartArt, group members or table returns
        /// 0.
        /// </summary>
        private static int ApplyStyleToShapeWithCOM(Shape shape, string fontName, int fontSize,
            bool isBold, int[] rgbColor)
        {
            int count = 0;

            // If any COM call throws, this catch ends work on this shape. Ranges already styled
            // keep their new font, and the count gathered so far is still returned.
            try
            {
                // 处理文本内容
                if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue)
                {
                    // Frames are styled only when they hold text, so empty placeholders add
                    // nothing to the count.
                    TextRange textRange = shape.TextFrame.TextRange;
                    textRange.Font.Name = fontName;
                    // NameFarEast is set as well so East Asian characters use the same font as
                    // Latin ones.
                    textRange.Font.NameFarEast = fontName;
                    textRange.Font.Size = fontSize;
                    textRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                    // rgbColor needs at least three elements, each 0–255, or bits spill into the
                    // next byte. Example: {1, 2, 3} packs to 0x030201 (red in the low byte).
                    textRange.Font.Color.RGB = rgbColor[0] | (rgbColor[1] << 8) | (rgbColor[2] << 16);
                    count++;
                }

                // 处理SmartArt
                if (shape.HasSmartArt == MsoTriState.msoTrue)
                {
                    // This inner catch keeps a SmartArt failure from skipping the group and table
                    // handling below.
                    try
                    {
                        SmartArt smartArt = shape.SmartArt;
                        if (smartArt != null)
                        {
                            // Nodes are late-bound. They expose TextFrame2, so their color is set
                            // through Fill.ForeColor rather than Font.Color.
                            foreach (dynamic node in smartArt.AllNodes)
                            {
                                if (node.TextFrame2 != null && node.TextFrame2.HasText == MsoTriState.msoTrue)
                                {
                                    dynamic textRange = node.TextFrame2.TextRange;
                                    textRange.Font.Name = fontName;
                                    // 设置字体属性
                                    textRange.Font.NameFarEast = fontName;
                                    textRange.Font.Size = fontSize;
                                    textRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                    textRange.Font.Fill.ForeColor.RGB = rgbColor[0] | (rgbColor[1] << 8) | (rgbColor[2] << 16);

                                    count++;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // 递归处理组合形状
                if (shape.Type == MsoShapeType.msoGroup)
                {
                    // Example: a group holding two text boxes with text and one empty box adds 2
                    // to the count.
                    foreach (Shape groupItem in shape.GroupItems)
                    {
                        count += ApplyStyleToShapeWithCOM(groupItem, fontName, fontSize, isBold, rgbColor);
                    }
                }

                // 处理表格
                if (shape.HasTable == MsoTriState.msoTrue)
                {
                    Table table = shape.Table;
                    // COM table indices start at 1, so both loops run from 1 through Count
                    // inclusive.
                    for (int row = 1; row <= table.Rows.Count; row++)
                    {
                        for (int col = 1; col <= table.Columns.Count; col++)
                        {
                            Shape cellShape = table.Cell(row, col).Shape;
                            if (cellShape.HasTextFrame == MsoTriState.msoTrue &&
                                cellShape.TextFrame.HasText == MsoTriState.msoTrue)
                            {
                                TextRange textRange = cellShape.TextFrame.TextRange;
                                textRange.Font.Name = fontName;
                                textRange.Font.NameFarEast = fontName;
                                textRange.Font.Size = fontSize;
                                textRange.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
                                textRange.Font.Color.RGB = rgbColor[0] | (rgbColor[1] << 8) | (rgbColor[2] << 16);
                                count++;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // The caller cannot tell a partial failure from a shape that has less text.
            return count;
        }
    }
}
