/*
 * Tallies how many text items in a PowerPoint shape carry an expected font name, size and bold
 * state. One shape goes through four independent checks: its own text frame, each SmartArt node,
 * each grouped child by recursion, and each table cell. Every item with text adds one to the
 * returned checked count, and every matching item adds one to the caller's verified counter passed
 * by reference. Because verified totals build up across calls while checked counts are returned, a
 * caller can walk many shapes, sum the returns and compare that sum with the shared verified
 * count.
 */
using System;
using System.Windows.Forms;

using Microsoft.Office.Interop.PowerPoint;

namespace Miravik.PowerPoint.Controls
{
    public partial class TextStyleLibrarySidebar : UserControl
    {
        /// <summary>
        /// Returns the number of items checked in this shape and its group children; matches go
        /// into verifiedCount, which the caller must initialize and which this method never resets.
        /// </summary>
        private static int VerifyShapeStyle(Microsoft.Office.Interop.PowerPoint.Shape shape, string expectedFontName, int expectedFontSize, bool expectedBold, ref int verifiedCount)
        {
            int checkedCount = 0;

            try
            {
                // 检查形状本身是否有文本
                if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue && shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    checkedCount++;
                    Microsoft.Office.Interop.PowerPoint.TextRange tr = shape.TextFrame.TextRange;

                    // All three properties must match: the name is compared case-insensitively,
                    // the size is compared with the int widened, so a 12.5 point font never equals
                    // 12, and bold must be msoTrue when expected and msoFalse otherwise.
                    if (tr.Font.Name.Equals(expectedFontName, StringComparison.OrdinalIgnoreCase) &&
                        tr.Font.Size == expectedFontSize &&
                        tr.Font.Bold == (expectedBold ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse))
                    {
                        verifiedCount++;
                    }
                }

                // 检查是否是SmartArt
                if (shape.HasSmartArt == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    // This inner catch keeps a SmartArt failure from skipping the group and table
                    // checks that follow.
                    try
                    {
                        Microsoft.Office.Core.SmartArt smartArt = shape.SmartArt;
                        if (smartArt != null)
                        {
                            // Nodes are dynamic, so their TextFrame2 members are resolved at
                            // runtime; each node with text counts once.
                            foreach (dynamic node in smartArt.AllNodes)
                            {
                                if (node.TextFrame2 != null && node.TextFrame2.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                                {
                                    checkedCount++;
                                    var tr = node.TextFrame2.TextRange;

                                    if (tr.Font.Name.Equals(expectedFontName, StringComparison.OrdinalIgnoreCase) &&
                                        tr.Font.Size == expectedFontSize &&
                                        tr.Font.Bold == (expectedBold ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse))
                                    {
                                        verifiedCount++;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }

                // 组合形状（递归检查）
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    foreach (Microsoft.Office.Interop.PowerPoint.Shape groupedShape in shape.GroupItems)
                    {
                        // Each child's checked count is added here, while its matches update
                        // verifiedCount directly through the shared reference.
                        checkedCount += VerifyShapeStyle(groupedShape, expectedFontName, expectedFontSize, expectedBold, ref verifiedCount);
                    }
                }

                // 表格
                if (shape.HasTable == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    Microsoft.Office.Interop.PowerPoint.Table table = shape.Table;
                    // Table rows and columns are 1-based in PowerPoint's object model, so a 2x3
                    // table visits cells (1,1) through (2,3), six cells in all.
                    for (int r = 1; r <= table.Rows.Count; r++)
                    {
                        for (int c = 1; c <= table.Columns.Count; c++)
                        {
                            Microsoft.Office.Interop.PowerPoint.Shape cellShape = table.Cell(r, c).Shape;
                            if (cellShape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue && cellShape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                checkedCount++;
                                Microsoft.Office.Interop.PowerPoint.TextRange tr = cellShape.TextFrame.TextRange;

                                if (tr.Font.Name.Equals(expectedFontName, StringComparison.OrdinalIgnoreCase) &&
                                    tr.Font.Size == expectedFontSize &&
                                    tr.Font.Bold == (expectedBold ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse))
                                {
                                    verifiedCount++;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // An exception outside the SmartArt block ends checking early; the count gathered so
            // far is still returned, and matches already added to verifiedCount remain.
            return checkedCount;
        }
    }
}
