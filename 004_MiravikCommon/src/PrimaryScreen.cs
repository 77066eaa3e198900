/*
 * Reads display metrics of the primary screen through GDI. Each property gets the screen device
 * context with GetDC(IntPtr.Zero), queries one or two GetDeviceCaps indices, and releases the
 * context before returning. ScaleX and ScaleY express the DPI values as ratios to the 96-DPI
 * baseline. GetPositionScale turns the horizontal DPI into a fixed positioning factor. Nothing is
 * cached, so every read reflects the current setting.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Miravik.Common
{
    public static class PrimaryScreen
    {
        [DllImport("user32.dll", EntryPoint = "GetDC")]
        private static extern IntPtr GetDC(IntPtr ptr);
        [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
        private static extern int GetDeviceCaps(
        IntPtr hdc, // handle to DC
        int nIndex // index of capability
       );
        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern IntPtr ReleaseDC(
        IntPtr hWnd, // handle to window
        IntPtr hDc // handle to DC
       );
        /// <summary>
        /// These are GetDeviceCaps indices. HORZRES and VERTRES may report scaled sizes to a
        /// process that is not DPI aware, while DESKTOPHORZRES and DESKTOPVERTRES report physical
        /// pixels.
        /// </summary>
        private const int HORZRES = 8;
        private const int VERTRES = 10;
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;
        private const int DESKTOPVERTRES = 117;
        private const int DESKTOPHORZRES = 118;
        /// <summary>
        /// 获取实际设置的DPI X
        /// </summary>
        public static int DpiX
        {
            get
            {
                IntPtr hdc = GetDC(IntPtr.Zero);
                int x = GetDeviceCaps(hdc, LOGPIXELSX);
                // Each GetDC is paired with a ReleaseDC, so a read leaves no screen context held.
                ReleaseDC(IntPtr.Zero, hdc);
                return x;
            }
        }
        /// <summary>
        /// 获取实际设置的DPI Y
        /// </summary>
        public static int DpiY
        {
            get
            {
                IntPtr hdc = GetDC(IntPtr.Zero);
                int x = GetDeviceCaps(hdc, LOGPIXELSY);
                ReleaseDC(IntPtr.Zero, hdc);
                return x;
            }
        }
        /// <summary>
        /// 获取显示器大小
        /// </summary>
        public static Size Desktop
        {
            get
            {
                IntPtr hdc = GetDC(IntPtr.Zero);
                Size size = new Size();
                size.Width = GetDeviceCaps(hdc, DESKTOPHORZRES);
                size.Height = GetDeviceCaps(hdc, DESKTOPVERTRES);
                ReleaseDC(IntPtr.Zero, hdc);
                return size;
            }
        }
        /// <summary>
        /// 获取工作区面积
        /// </summary>
        public static Size WorkingArea
        {
            get
            {
                IntPtr hdc = GetDC(IntPtr.Zero);
                Size size = new Size();
                size.Width = GetDeviceCaps(hdc, HORZRES);
                size.Height = GetDeviceCaps(hdc, VERTRES);
                ReleaseDC(IntPtr.Zero, hdc);
                return size;
            }
        }
        /// <summary>
        /// 获取X方向缩放
        /// </summary>
        public static float ScaleX
        {
            get
            {
                // 96 DPI is 100% scaling, so 144 DPI yields 1.5.
                return DpiX * 1.0f / 96;
            }
        }
        /// <summary>
        /// 获取Y方向缩放
        /// </summary>
        public static float ScaleY
        {
            get
            {
                return DpiY * 1.0f / 96;
            }
        }

        /// <summary>
        /// 获取定位比例
        /// </summary>
        /// <returns></returns>
        public static float GetPositionScale()
        {
            IntPtr hdc = GetDC(IntPtr.Zero);
            int x = GetDeviceCaps(hdc, LOGPIXELSX);
            ReleaseDC(IntPtr.Zero, hdc);
            // This is the scaling percentage, e.g. 120 DPI gives 125. Convert.ToInt32 rounds it to
            // a whole number before the switch matches it.
            float scale = x * 1.0f / 96 * 100;
            switch (Convert.ToInt32(scale))
            {
                case 125:
                    return 0.8f;
                case 150:
                    return 0.65f;
                case 175:
                    return 0.575f;
                case 200:
                    return 0.5f;
                case 250:
                    return 0.4f;
                case 300:
                    return 0.333f;
                // 100% and any percentage without a case, such as 225, fall through to 1; the
                // other factors are fixed table values, not computed.
                default:
                    return 1;
            }
        }

    }
}
