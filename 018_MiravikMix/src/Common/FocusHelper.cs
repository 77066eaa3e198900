/*
 * Gives keyboard focus back to the Excel worksheet after the task pane's web view has taken it. It
 * picks a top window by version: the active window above version 14 when one exists, otherwise the
 * application window. It then looks under that window for the XLDESK child and its EXCEL7 grid
 * child. SetFocus goes to the grid, or to the top window when either search finds nothing. Any
 * exception is only logged as a warning.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 任务窗格里的 WebView2 拿走键盘焦点后，把焦点还给工作表。
    /// </summary>
    public static class FocusHelper
    {
        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowTitle);

        public static void FocusBackToExcel(Excel.Application app)
        {
            if (app == null) return;
            try
            {
                IntPtr hwnd = Convert.ToDouble(app.Version, CultureInfo.InvariantCulture) > 14 && app.ActiveWindow != null
                    ? (IntPtr)app.ActiveWindow.Hwnd
                    : (IntPtr)app.Hwnd;
                // 工作表网格是 XLDESK 下的 EXCEL7 子窗口
                IntPtr desk = FindWindowEx(hwnd, IntPtr.Zero, "XLDESK", null);
                IntPtr grid = desk == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(desk, IntPtr.Zero, "EXCEL7", null);
                SetFocus(grid != IntPtr.Zero ? grid : hwnd);
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Warn("焦点返还 Excel 失败: " + ex.Message);
            }
        }
    }
}
