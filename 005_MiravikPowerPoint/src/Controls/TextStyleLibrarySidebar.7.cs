/*
 * Sets one font name, as both the Latin and East Asian font, on every piece of text a PowerPoint
 * shape holds and returns how many text areas it changed. It handles the shape's own text frame,
 * each SmartArt node, each table cell and, by calling itself, each member of a group. After
 * setting the whole range, it walks the text one character at a time and sets the font again on
 * each character whose code is above 127. Errors are swallowed at several levels, so a failure
 * cuts the work short but still returns the count reached.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;

namespace Miravik.PowerPoint.Controls
{
    public partial class TextStyleLibrarySidebar : UserControl
    {
        #region COM幻灯片应用方法

        /// <summary>
        /// 应用字体到形状（COM方式）
        /// </summary>
        private static int ApplyFontToShapeWithCOM(Microsoft.Office.Interop.PowerPoint.Shape shape, string fontName)
        {
            // Counts text areas, not characters: a shape with text plus a group of two text boxes
            // returns 1 + 2 = 3.
            int count = 0;
            // Any exception outside the inner guards ends processing here, and the count reached
            // so far is still returned.
            try
            {
                // 文本框
                if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue && shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    // The checks are separate ifs rather than else-ifs, so one shape can add to
                    // the count from several branches in turn.
                    var textRange = shape.TextFrame.TextRange;
                    textRange.Font.Name = fontName;
                    textRange.Font.NameFarEast = fontName;
                    
                    // 再逐字对非ASCII字符应用字体
                    for (int i = 1; i <= textRange.Length; i++)
                    {
                        // The per-character guard lets one failing character be skipped without
                        // stopping the rest of the range.
                        try
                        {
                            // Characters uses 1-based positions, which is why the loop runs from 1
                            // to Length inclusive.
                            var charRange = textRange.Characters(i, 1);
                            string charText = charRange.Text;
                            // 检查是否为非ASCII字符（char值大于127）
                            if (charText.Length > 0 && (int)charText[0] > 127)
                            {
                                charRange.Font.Name = fontName;
                                charRange.Font.NameFarEast = fontName;
                            }
                        }
                        catch { }
                    }
                    // Incremented once per text frame, however many characters were changed
                    // individually.
                    count++;
                }

                // 智能图形（SmartArt）
                if (shape.HasSmartArt == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    // The SmartArt branch has its own guard, so a failure here still lets the
                    // group and table branches run.
                    try
                    {
                        var smartArt = shape.SmartArt;
                        if (smartArt != null)
                        {
                            // Nodes are dynamic, so member lookups such as TextFrame2 are resolved
                            // at run time and fail only when executed.
                            foreach (dynamic node in smartArt.AllNodes)
                            {
                                // Nodes with no text frame or no text are skipped and not counted.
                                if (node.TextFrame2 != null && node.TextFrame2.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                                {
                                    var nodeTextRange = node.TextFrame2.TextRange;
                                    nodeTextRange.Font.Name = fontName;
                                    nodeTextRange.Font.NameFarEast = fontName;
                                    
                                    // 再逐字对非ASCII字符应用字体
                                    for (int i = 1; i <= nodeTextRange.Length; i++)
                                    {
                                        try
                                        {
                                            var charRange = nodeTextRange.Characters(i, 1);
                                            var charText = charRange.Text;
                                            if (charText.Length > 0 && (int)charText[0] > 127)
                                            {
                                                charRange.Font.Name = fontName;
                                                charRange.Font.NameFarEast = fontName;
                                            }
                                        }
                                        catch { }
                                    }
                                    // Each SmartArt node with text adds one, so three text nodes
                                    // add 3.
                                    count++;
                                }
                            }
                        }
                    }
                    catch { }
                }

                // 组合形状
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    foreach (Microsoft.Office.Interop.PowerPoint.Shape groupItem in shape.GroupItems)
                    {
                        // Each child's call has its own catch, so a failing child returns its
                        // partial count and the remaining children are still processed.
                        count += ApplyFontToShapeWithCOM(groupItem, fontName);
                    }
                }

                // 表格
                if (shape.HasTable == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    var table = shape.Table;
                    // Rows and columns are 1-based; a 2 by 3 table visits six cells.
                    for (int row = 1; row <= table.Rows.Count; row++)
                    {
                        for (int col = 1; col <= table.Columns.Count; col++)
                        {
                            // Every cell is reached through its own Shape, and only cells whose
                            // shape reports text are changed.
                            var cell = table.Cell(row, col).Shape;
                            if (cell.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue && cell.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                var cellTextRange = cell.TextFrame.TextRange;
                                cellTextRange.Font.Name = fontName;
                                cellTextRange.Font.NameFarEast = fontName;
                                
                                // 再逐字对非ASCII字符应用字体
                                for (int i = 1; i <= cellTextRange.Length; i++)
                                {
                                    try
                                    {
                                        var charRange = cellTextRange.Characters(i, 1);
                                        string charText = charRange.Text;
                                        if (charText.Length > 0 && charText[0] > 127)
                                        {
                                            charRange.Font.Name = fontName;
                                            charRange.Font.NameFarEast = fontName;
                                        }
                                    }
                                    catch { }
                                }
                                // One per cell with text: in a 2 by 3 table where four cells hold
                                // text, the count rises by 4.
                                count++;
                            }
                        }
                    }
                }
            }
            catch { }
            // Zero means no text area was changed, or an exception came before the first one.
            return count;
        }
        #endregion
    }
}
