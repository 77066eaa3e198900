/*
 * Lets a form without a title bar be dragged by the mouse. MoveForm queues a step that activates
 * the form, releases mouse capture and sends a system move command to its window.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Miravik.PowerPoint.Common
{
    public class WindowsApiHelper
    {
        #region 移动窗体
        /// <summary>
        /// 发送消息
        /// 让没有标题栏的窗体可以移动
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="Msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        [DllImport("user32.dll")]
        static extern bool ReleaseCapture();

        /// <summary>
        /// The same call is used to send the system move command to the form's window.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int SendMessage(System.IntPtr hWnd, int Msg, int wParam, int lParam);
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MOVE = 0xF010;
        /// <summary>
        /// MoveForm sends SC_MOVE + HTCAPTION (0xF012) as wParam, which has the system move the
        /// window as if its caption were dragged.
        /// </summary>
        private const int HTCAPTION = 0x0002;


        /// <summary>
        /// The work is queued with BeginInvoke, so the form's handle must already exist.
        /// </summary>
        public static void MoveForm(Form form)
        {
            // 使用BeginInvoke确保控制在鼠标事件处理完成后执行,避免冲突
            form.BeginInvoke(new MethodInvoker(() =>
            {
                // 先激活窗体,确保窗口获得焦点
                form.Activate();
                // 释放捕获,让系统准备处理拖动
                ReleaseCapture();
                // 发送拖动消息
                WindowsApiHelper.SendMessage(form.Handle, WM_SYSCOMMAND, SC_MOVE + HTCAPTION, 0);
            }));
        }

        #endregion
    }
}
