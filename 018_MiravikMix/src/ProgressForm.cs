using System;
using System.Drawing;
using System.Windows.Forms;

namespace Miravik.Mix
{
    /// <summary>非模态进度窗口：标题、提示文字和进度条。</summary>
    public class ProgressForm : Form
    {
        private readonly Label _messageLabel;
        private readonly ProgressBar _progressBar;

        public ProgressForm() : this("处理中", "")
        {
        }

        public ProgressForm(string title, string message)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(420, 90);
            _messageLabel = new Label { Text = message ?? "", Location = new Point(12, 12), Size = new Size(396, 24) };
            _progressBar = new ProgressBar { Location = new Point(12, 48), Size = new Size(396, 24), Minimum = 0, Maximum = 100 };
            Controls.Add(_messageLabel);
            Controls.Add(_progressBar);
        }

        /// <summary>更新进度（0–100）和提示文字；从后台线程调用时转到窗口线程。</summary>
        public void UpdateProgress(int percent, string message = null)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => UpdateProgress(percent, message)));
                return;
            }
            _progressBar.Value = Math.Max(0, Math.Min(100, percent));
            if (message != null) _messageLabel.Text = message;
            Refresh();
        }
    }
}
