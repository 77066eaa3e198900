using System;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace Miravik.PowerPoint.Controls
{
    public partial class TextStyleLibrarySidebar : UserControl
    {
        private static void ApplyTemplateToShape(Microsoft.Office.Interop.PowerPoint.Shape shape, string fontName, int fontSize, bool isBold, int[] rgbColor)
        {
            // Any exception here, including a short rgbColor array, is swallowed, so a failure
            // partway leaves earlier fonts, nodes or cells already changed and skips the rest.
            try
            {
                // 1. 处理常规文本框（匹配 Name, Size, Bold, Color）
                if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue)
                {
                    TextRange tr = shape.TextFrame.TextRange;
                    tr.Font.Name = fontName;               // 对应 Name
                    // The East Asian typeface is set as well, so CJK characters also switch to
                    // fontName.
                    tr.Font.NameFarEast = fontName;        // 对应 NameFarEast (防乱码)
                    tr.Font.Size = fontSize;               // 对应 Size
                    tr.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse; // 对应 Bold
                    // Office stores RGB with red in the low byte: {R, G, B} packs as R | G << 8 | B << 16.
                    // The array needs at least three entries.
                    tr.Font.Color.RGB = rgbColor[0] | rgbColor[1] << 8 | rgbColor[2] << 16; // 对应 ForeColor
                }

                // 2. 处理 SmartArt 
                if (shape.HasSmartArt == MsoTriState.msoTrue)
                {
                    Microsoft.Office.Core.SmartArt smart = shape.SmartArt;
                    if (smart != null)
                    {
                        // Nodes are used through dynamic, so a wrong member name fails only at run
                        // time and lands in the catch.
                        foreach (dynamic node in smart.AllNodes)
                        {
                            // 完整属性链：TextFrame2.TextRange.Font -> Name, NameFarEast, Size, Bold, Fill
                            // 注意：SmartArt 节点必须使用 TextFrame2
                            if (node.TextFrame2 != null && node.TextFrame2.HasText == MsoTriState.msoTrue)
                            {
                                dynamic range = node.TextFrame2.TextRange;
                                range.Font.Name = fontName;                       // 对应 Name
                                range.Font.NameFarEast = fontName;                // 对应 NameFarEast
                                range.Font.Size = fontSize;                       // 对应 Size
                                range.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse; // 对应 Bold
                                range.Font.Fill.ForeColor.RGB = rgbColor[0] | rgbColor[1] << 8 | rgbColor[2] << 16; // 对应 Fill
                            }
                        }
                    }
                }

                // 3. 处理表格样式（修改形状）
                if (shape.HasTable == MsoTriState.msoTrue)
                {
                    Table table = shape.Table;
                    // Interop table rows and columns are 1-based, so the loops run from 1 to Count
                    // inclusive.
                    for (int r = 1; r <= table.Rows.Count; r++)
                    {
                        for (int col = 1; col <= table.Columns.Count; col++)
                        {
                            Cell cell = table.Cell(r, col);
                            // Empty cells are skipped, so they keep their old formatting.
                            if (cell.Shape.HasTextFrame == MsoTriState.msoTrue && cell.Shape.TextFrame.HasText == MsoTriState.msoTrue)
                            {
                                TextRange tr = cell.Shape.TextFrame.TextRange;
                                tr.Font.Name = fontName;                       // 对应 Name
                                tr.Font.NameFarEast = fontName;                // 对应 NameFarEast
                                tr.Font.Size = fontSize;                       // 对应 Size
                                tr.Font.Bold = isBold ? MsoTriState.msoTrue : MsoTriState.msoFalse; // 对应 Bold
                                tr.Font.Color.RGB = rgbColor[0] | rgbColor[1] << 8 | rgbColor[2] << 16; // 对应 ForeColor
                            }
                        }
                    }
                }
            }
            catch (Exception) { /* 忽略不支持的单元素 */ }
        }
    }
}
