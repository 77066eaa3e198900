using Miravik.Common;
using Miravik.Mix.Common;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Miravik.Mix.Controls
{
    /// <summary>
    /// 提示框：信息/警告/错误消息框、自动关闭的彩色提示条、是/否确认框。
    /// 可从任何线程调用（转到 UI 线程显示），不抛异常。
    /// </summary>
    public static class InfoBox
    {
        /// <summary>提示条默认显示时长（毫秒）。</summary>
        public const int DefaultDurationMs = 3000;

        public static void ShowInfo(string message)
        {
            ShowMessage(message, MessageBoxIcon.Information);
        }

        public static void ShowWarning(string message)
        {
            ShowMessage(message, MessageBoxIcon.Warning);
        }

        public static void ShowError(string message)
        {
            ShowMessage(message, MessageBoxIcon.Error);
        }

        /// <summary>自动关闭的提示条。</summary>
        /// <param name="color">blue / yellow / red / orange / green</param>
        public static void ShowInfoBox(string message, string color)
        {
            ShowInfoBox(message, color, DefaultDurationMs);
        }

        /// <summary>自动关闭的提示条，durationMs 毫秒后关闭。</summary>
        public static void ShowInfoBox(string message, string color, int durationMs)
        {
            RunOnUi(() =>
            {
                var toast = new NoticeForm(message ?? string.Empty, ParseColor(color), durationMs > 0 ? durationMs : DefaultDurationMs);
                toast.Show();
                return true;
            }, false);
        }

        /// <summary>是/否确认框，选“是”返回 true。</summary>
        public static bool ShowConfirmDialog(string message, string title)
        {
            return RunOnUi(() => MessageBox.Show(message ?? string.Empty,
                string.IsNullOrEmpty(title) ? Caption : title,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes, false);
        }

        private static string Caption => string.IsNullOrEmpty(MiravikInfo.ProductName) ? "提示" : MiravikInfo.ProductName;

        private static void ShowMessage(string message, MessageBoxIcon icon)
        {
            RunOnUi(() =>
            {
                MessageBox.Show(message ?? string.Empty, Caption, MessageBoxButtons.OK, icon);
                return true;
            }, false);
        }

        /// <summary>
        /// 在 UI 线程上执行（WindowTask.UiInvoker），未设置时或在 PptStaHandler 的线程上
        /// （它有自己的消息循环，UI 线程正等它返回）在当前线程执行。
        /// 异常只记日志，返回 fallback。
        /// </summary>
        private static T RunOnUi<T>(Func<T> show, T fallback)
        {
            try
            {
                Control invoker = WindowTask.UiInvoker;
                if (invoker != null && !invoker.IsDisposed && invoker.IsHandleCreated && invoker.InvokeRequired
                    && !PptStaHandler.IsOnStaThread)
                {
                    return (T)invoker.Invoke(show);
                }
                return show();
            }
            catch (Exception ex)
            {
                LogHelper.Error("显示提示框失败: " + ex.Message, ex);
                return fallback;
            }
        }

        private static Color ParseColor(string color)
        {
            switch ((color ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "red": return Color.FromArgb(220, 53, 69);
                case "yellow": return Color.FromArgb(230, 170, 0);
                case "orange": return Color.FromArgb(245, 124, 0);
                case "green": return Color.FromArgb(40, 167, 69);
                default: return Color.FromArgb(0, 120, 215);
            }
        }

        /// <summary>屏幕右下角的提示条，到时自动关闭，点击立即关闭。</summary>
        private sealed class NoticeForm : Form
        {
            private readonly System.Windows.Forms.Timer timer;

            public NoticeForm(string message, Color color, int durationMs)
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                TopMost = true;
                StartPosition = FormStartPosition.Manual;
                BackColor = color;
                Text = Caption;
                var label = new Label
                {
                    Text = message,
                    ForeColor = Color.White,
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Padding = new Padding(12)
                };
                label.Click += (s, e) => Close();
                Controls.Add(label);
                Size = new Size(360, 80);
                Rectangle area = WindowSizeHelper.WorkingArea();
                Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16);
                timer = new System.Windows.Forms.Timer { Interval = durationMs };
                timer.Tick += (s, e) => Close();
                timer.Start();
            }

            protected override bool ShowWithoutActivation => true;

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    timer.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
