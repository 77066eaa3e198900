using System;
using System.Drawing;
using System.Windows.Forms;

namespace Miravik.Mix
{
    /// <summary>
    /// 长时间操作的进度窗口：标题、进度条与当前步骤说明。
    /// </summary>
    public partial class ProgressForm : Form
    {
        private readonly ProgressBar progressBar;
        private readonly Label messageLabel;

        public ProgressForm(string title, string message)
        {
            Text = title ?? string.Empty;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(420, 96);

            messageLabel = new Label
            {
                Text = message ?? string.Empty,
                AutoSize = false,
                Location = new Point(16, 14),
                Size = new Size(388, 24)
            };
            progressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Location = new Point(16, 48),
                Size = new Size(388, 22)
            };
            Controls.Add(messageLabel);
            Controls.Add(progressBar);
        }

        /// <summary>进度（0–100，超出范围时取边界值）与当前步骤说明。</summary>
        public void UpdateProgress(int percent, string message)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateProgress(percent, message)));
                return;
            }

            progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, percent));
            if (message != null)
            {
                messageLabel.Text = message;
            }
            Refresh();
        }
    }
}
