using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Miravik.Controls
{
    /// <summary>
    /// http://pinvoke.net/
    /// </summary>
    public class WindowsApiHelper
    {
        /// <summary>
        /// 常量定义
        /// </summary>
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MOVE = 0xF010;
        private const int HTCAPTION = 0x0002;

        /// <summary>
        /// 解除捕获鼠标
        /// 如果调用非系统线程失败
        /// </summary>
        /// <returns></returns>
        [DllImport("user32.dll")]
        static extern bool ReleaseCapture();

        /// <summary>
        /// 窗口发送事件
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="Msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        [DllImport("user32.dll")]
        static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// 拖动窗口
        /// </summary>
        /// <param name="form"></param>
        public static void MoveForm(Form form)
        {
            // The call is queued with BeginInvoke so the drag starts after the current mouse event
            // finishes, and the marshalling makes it legal from other threads too.
            form.BeginInvoke(new MethodInvoker(() =>
            {
                form.Activate();
                // Capture is released first; otherwise the form keeps the mouse and the system
                // move does not start.
                ReleaseCapture();
                // SC_MOVE + HTCAPTION (0xF012) asks the system to move the window as if its
                // caption bar were being dragged.
                SendMessage(form.Handle, WM_SYSCOMMAND, SC_MOVE + HTCAPTION, 0);
            }));
        }
    }
}
