/*
 * Stops a window from drawing while a block of edits runs, then repaints it once at the end. The
 * constructor turns drawing off with WM_SETREDRAW and keeps the handle only when that call did not
 * throw. If freezing was skipped, Dispose therefore has nothing to undo.
 */
using System;
using System.Runtime.InteropServices;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 冻结 Office 窗口的重绘（WM_SETREDRAW），释放时解冻并整窗重绘；用 using 包住逐格修改，避免看到逐格刷新。
    /// 句柄为零或系统没有 user32 时什么也不做。
    /// </summary>
    public sealed class OfficeRedrawGuard : IDisposable
    {
        private const int WM_SETREDRAW = 0x000B;
        private const uint RDW_INVALIDATE = 0x0001;
        private const uint RDW_ERASE = 0x0004;
        private const uint RDW_ALLCHILDREN = 0x0080;
        private const uint RDW_UPDATENOW = 0x0100;

        private IntPtr hwnd;

        public OfficeRedrawGuard(IntPtr hwnd)
        {
            if (hwnd != IntPtr.Zero && SetRedraw(hwnd, false))
            {
                this.hwnd = hwnd;
            }
        }

        public void Dispose()
        {
            if (hwnd == IntPtr.Zero)
            {
                return;
            }
            IntPtr frozen = hwnd;
            // The handle is cleared before drawing is turned back on, so a second Dispose does
            // nothing.
            hwnd = IntPtr.Zero;
            if (SetRedraw(frozen, true))
            {
                try
                {
                    // Invalidates, erases and updates all child windows so everything changed
                    // while frozen is painted at once.
                    RedrawWindow(frozen, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW);
                }
                catch (Exception)
                {
                    // 重绘失败不影响已完成的修改。
                }
            }
        }

        private static bool SetRedraw(IntPtr window, bool redraw)
        {
            try
            {
                // Success here only means the call did not throw; the message's return value is
                // not checked.
                SendMessage(window, WM_SETREDRAW, new IntPtr(redraw ? 1 : 0), IntPtr.Zero);
                return true;
            }
            catch (Exception)
            {
                // 没有 user32（非 Windows）：不冻结。
                return false;
            }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);
    }
}
