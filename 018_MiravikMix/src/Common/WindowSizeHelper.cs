using Miravik.Model;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 窗体尺寸：按尺寸类型给出基准大小，且不超过主屏工作区。
    /// </summary>
    public static class WindowSizeHelper
    {
        public static Size GetBaseWindowSize(WindowSizeType type)
        {
            Rectangle area = WorkingArea();
            Size size;
            switch (type)
            {
                case WindowSizeType.Standard: size = new Size(800, 560); break;
                case WindowSizeType.Medium:
                case WindowSizeType.Middle: size = new Size(1000, 680); break;
                case WindowSizeType.Big: size = new Size(1200, 780); break;
                case WindowSizeType.Large: size = new Size(1280, 820); break;
                case WindowSizeType.XLarge: size = new Size(1440, 900); break;
                case WindowSizeType.ExtraLargerScreen: size = new Size(1600, 960); break;
                case WindowSizeType.FiftyPercent:
                case WindowSizeType.HalfScreen: size = new Size(area.Width / 2, area.Height / 2); break;
                case WindowSizeType.Size80_80: size = new Size(area.Width * 8 / 10, area.Height * 8 / 10); break;
                case WindowSizeType.最大化: size = area.Size; break;
                default: size = new Size(1000, 680); break;
            }
            return new Size(Math.Min(size.Width, area.Width), Math.Min(size.Height, area.Height));
        }

        internal static Rectangle WorkingArea()
        {
            try
            {
                Screen screen = Screen.PrimaryScreen;
                if (screen != null && screen.WorkingArea.Width > 0 && screen.WorkingArea.Height > 0)
                {
                    return screen.WorkingArea;
                }
            }
            catch (Exception)
            {
                // 无显示器时按 1920×1040 计算。
            }
            return new Rectangle(0, 0, 1920, 1040);
        }
    }
}
