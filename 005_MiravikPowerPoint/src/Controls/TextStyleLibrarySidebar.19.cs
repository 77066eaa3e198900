/*
 * Checks whether a slide's shapes carry an expected font name, size and boldness, summing
 * per-shape counts from a helper and passing when at least half of the counted shapes match; any
 * exception yields false.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Slide = Microsoft.Office.Interop.PowerPoint.Slide;
using TextFrame = Microsoft.Office.Interop.PowerPoint.TextFrame;

namespace Miravik.PowerPoint.Controls
{
    // 文本样式库侧边栏控件
    public partial class TextStyleLibrarySidebar : UserControl
    {
        #region 辅助方法
        // 验证样式是否已应用
        private static bool VerifyStyleApplication(Slide slide, string expectedFontName, int expectedFontSize, bool expectedBold)
        {
            try
            {
                var totalShapes = 0;
                var styledShapes = 0;

                foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
                {
                    // The helper's return value is added to the total, while styledShapes is
                    // updated through the ref argument.
                    var shapeResult = VerifyShapeStyle(shape, expectedFontName, expectedFontSize, expectedBold, ref styledShapes);
                    totalShapes += shapeResult;
                }

                // The zero check short-circuits before dividing, and the double cast avoids
                // integer division; for example, 3 of 5 gives 0.6 and passes, while 2 of 5 gives
                // 0.4 and fails.
                return totalShapes > 0 && (double)styledShapes / totalShapes >= 0.5; // 至少50%的形状有正确的样式
            }
            catch (Exception)
            {
                // Any exception during enumeration or checking reports the style as not applied.
                return false;
            }
        }
        #endregion
    }
}
