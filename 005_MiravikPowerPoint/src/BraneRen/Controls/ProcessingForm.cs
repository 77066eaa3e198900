/*
 * Shows a fixed 300×80 dialog with one centred label asking the user to wait; it is centred on
 * screen, kept above other windows and out of the taskbar, and has no control box, so only code
 * can close it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BraneRen.Controls
{
    /// <summary>
    /// 处理中提示窗：生成打印版等耗时操作期间显示，操作结束后由调用方关闭并释放。
    /// </summary>
    public class ProcessingForm : Form
    {
        private readonly Label lblMessage;

        public ProcessingForm()
        {
            Text = "易演示";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(300, 80);

            lblMessage = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "正在处理，请稍候..."
            };
            Controls.Add(lblMessage);
        }
    }
}
