/*
 * Paints a PowerPoint interop fill with one opaque color by trying three approaches in order and
 * stopping at the first that throws nothing: a solid fill, a one-color gradient, then a 1x1 PNG of
 * the color applied as a picture fill. Exceptions from each attempt are swallowed, and the method
 * returns nothing either way.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Miravik.Component
{
    public static class CellFillHelper
    {
        public static void SetCellBackgroundRobust(Microsoft.Office.Interop.PowerPoint.FillFormat fill, Color color)
        {
            int r = color.R, g = color.G, b = color.B;
            // Office RGB puts red in the low byte and blue in the high byte, so red (255,0,0)
            // packs to 0x0000FF.
            int rgb = r + (g << 8) + (b << 16);

            // Try 1: Solid fill with explicit ForeColor and BackColor
            try
            {
                fill.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                fill.Solid();
                fill.ForeColor.RGB = rgb;
                fill.BackColor.RGB = rgb;
                fill.Transparency = 0.0f;
                return; // success
            }
            catch { }

            // Try 2: OneColorGradient
            try
            {
                fill.OneColorGradient(
                    Microsoft.Office.Core.MsoGradientStyle.msoGradientHorizontal,
                    1, 0.0f);
                fill.ForeColor.RGB = rgb;
                fill.Transparency = 0.0f;
                return; // success
            }
            catch { }

            // Try 3: UserPicture with a 1x1 PNG (last resort for WPS)
            try
            {
                string tempPath = Path.Combine(Path.GetTempPath(),
                    string.Format("wps_fill_{0:X6}.png", rgb));
                if (!File.Exists(tempPath))
                {
                    using (var bmp = new Bitmap(1, 1))
                    {
                        bmp.SetPixel(0, 0, color);
                        bmp.Save(tempPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                fill.UserPicture(tempPath);
                fill.Transparency = 0.0f;
            }
            catch { }
        }
    }
}
