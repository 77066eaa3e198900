/*
 * Shows a fixed-size modal prompt with a text box filled with a default value. Enter triggers OK
 * and Esc triggers Cancel through AcceptButton and CancelButton.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Miravik.Word.Controls
{
    /// <summary>
    /// 单行输入对话框：提示文字、标题与默认值，确定后从 UserInput 取输入。
    /// </summary>
    public class InputForm : Form
    {
        private Label lblPrompt;
        private TextBox txtInput;
        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// 输入的文字（去掉首尾空白）；只在 ShowDialog 返回 OK 后使用。
        /// </summary>
        public string UserInput { get; private set; } = string.Empty;

        public InputForm(string prompt, string title, string defaultValue)
        {
            InitializeComponent(prompt, title, defaultValue);
        }

        private void InitializeComponent(string prompt, string title, string defaultValue)
        {
            lblPrompt = new Label();
            txtInput = new TextBox();
            btnOK = new Button();
            btnCancel = new Button();

            this.Text = title ?? string.Empty;
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(360, 140);
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;

            // 提示文本
            lblPrompt.AutoSize = true;
            lblPrompt.Text = prompt ?? string.Empty;
            lblPrompt.Location = new Point(20, 20);
            lblPrompt.Width = 300;

            // 输入框
            txtInput.Location = new Point(20, 50);
            txtInput.Width = 310;
            txtInput.Text = defaultValue ?? string.Empty;

            // 确定按钮
            btnOK.Text = "确定";
            btnOK.Location = new Point(170, 90);
            btnOK.Click += new EventHandler(btnOK_Click);

            // 取消按钮
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(255, 90);
            btnCancel.DialogResult = DialogResult.Cancel;

            this.Controls.Add(lblPrompt);
            this.Controls.Add(txtInput);
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Only the OK path stores text, so after Cancel UserInput stays empty.
            UserInput = txtInput.Text.Trim();
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
