/*
 * Applies one text style (font name for both Latin and East Asian text, point size, bold flag and
 * a packed colour) to a PowerPoint shape, covering the shape's own text, each SmartArt node that
 * has text, and each table cell that has text. The three parts run in order inside a single try
 * block, so an exception in one part ends the remaining parts for that shape and is not passed to
 * the caller. The method is static and keeps no state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Miravik.Common;
using PPT = Microsoft.Office.Interop.PowerPoint;

namespace Miravik.PowerPoint.Controls
{
    public partial class TextStyleLibrarySidebar : UserControl
    {
        #region 共享样式应用方法

        /// <summary>
        /// 将样式应用到单个元素（包括元素本身的文本、表格内每个单元格的文本框、SmartArt 节点）
        /// </summary>
        private static void ApplyStyleToShape(PPT.Shape shape, string fontName, int fontSize, bool isBold, int[] rgbColor)
        {
            try
            {
                // 1. 处理元素本身的文本
                if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue
                    && shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    // Only frames that report text are styled, so empty placeholders are left
                    // alone.
                    var tr = shape.TextFrame.TextRange;
                    tr.Font.Name = fontName;
                    tr.Font.NameFarEast = fontName; // 中文字体也应用
                    tr.Font.Size = (float)fontSize;
                    tr.Font.Bold = isBold ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
                    // The first array entry goes to the high byte, e.g. {1, 2, 3} gives 0x010203 =
                    // 66051; fewer than three entries throws and ends this shape's styling, and
                    // entries above 255 spill into the neighbouring byte.
                    tr.Font.Color.RGB = (rgbColor[0] << 16) | (rgbColor[1] << 8) | rgbColor[2];
                }

                // 2. 处理智能艺术图形(SmartArt)
                if (shape.HasSmartArt == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    var smartArt = shape.SmartArt;
                    if (smartArt != null)
                    {
                        // Nodes are late-bound, and their TextFrame2 font sets colour through
                        // Fill.ForeColor rather than Color.RGB.
                        foreach (dynamic node in smartArt.AllNodes)
                        {
                            if (node.TextFrame2 != null && node.TextFrame2.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                var nodeRange = node.TextFrame2.TextRange;
                                nodeRange.Font.Name = fontName;
                                nodeRange.Font.NameFarEast = fontName;
                                // No cast here because the dynamic call converts the int at run
                                // time.
                                nodeRange.Font.Size = fontSize;
                                nodeRange.Font.Bold = isBold ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
                                nodeRange.Font.Fill.ForeColor.RGB = (rgbColor[0] << 16) | (rgbColor[1] << 8) | rgbColor[2];
                            }
                        }
                    }
                }

                // 3. 处理表格(Table)：遍历所有行列，逐格应用样式
                if (shape.HasTable == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    var table = shape.Table;
                    // Table rows and columns are 1-based, so both loops run from 1 through Count
                    // inclusive.
                    for (int rowIdx = 1; rowIdx <= table.Rows.Count; rowIdx++)
                    {
                        for (int colIdx = 1; colIdx <= table.Columns.Count; colIdx++)
                        {
                            // Each cell's own shape is checked, so empty cells are skipped without
                            // stopping the loop.
                            var cell = table.Cell(rowIdx, colIdx);
                            if (cell.Shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue
                                && cell.Shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                var tr = cell.Shape.TextFrame.TextRange;
                                tr.Font.Name = fontName;
                                tr.Font.NameFarEast = fontName;
                                tr.Font.Size = (float)fontSize;
                                tr.Font.Bold = isBold ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
                                tr.Font.Color.RGB = (rgbColor[0] << 16) | (rgbColor[1] << 8) | rgbColor[2];
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 忽略单个元素失败，不中断批量操作
            }
        }

        #endregion

    }
}
