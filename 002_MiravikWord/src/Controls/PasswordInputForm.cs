/*
 * Asks for a document protection password in a fixed-size modal dialog whose title shows the
 * attempt number out of the maximum passed in. Enter and Esc act as OK and Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Miravik.Word.Controls
{
    /// <summary>
    /// 解除文档保护时输入密码的对话框，标题中显示第几次尝试。
    /// </summary>
    public class PasswordInputForm : Form
    {
        private Label lblInfo;
        private TextBox txtPassword;
        private Button btnOK;
        private Button btnCancel;
        private readonly int _attempt;
        private readonly int _maxAttempt;

        /// <summary>
        /// 输入的密码；只在 ShowDialog 返回 OK 后使用。
        /// </summary>
        public string Password
        {
            // The text is read straight from the box without trimming, so leading or trailing
            // spaces are part of the password.
            get { return txtPassword.Text; }
        }

        public PasswordInputForm(int attempt, int maxAttempt)
        {
            _attempt = attempt;
            _maxAttempt = maxAttempt;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            lblInfo = new Label();
            txtPassword = new TextBox();
            btnOK = new Button();
            btnCancel = new Button();

            this.Text = string.Format("解除文档保护（第 {0}/{1} 次）", _attempt, _maxAttempt);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(360, 140);
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;

            // 提示文本
            lblInfo.AutoSize = true;
            lblInfo.Text = "请输入文档保护密码：";
            lblInfo.Location = new Point(20, 20);
            lblInfo.Width = 300;

            // 密码输入框
            txtPassword.Location = new Point(20, 50);
            txtPassword.Width = 310;
            txtPassword.PasswordChar = '*';

            // 确定按钮
            btnOK.Text = "确定";
            btnOK.Location = new Point(170, 90);
            btnOK.Click += new EventHandler(btnOK_Click);

            // 取消按钮
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(255, 90);
            btnCancel.Click += new EventHandler(btnCancel_Click);

            this.Controls.Add(lblInfo);
            this.Controls.Add(txtPassword);
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // An empty box shows a warning and leaves the dialog open instead of returning OK.
            if (string.IsNullOrEmpty(txtPassword.Text))
            {
                MessageBox.Show("请输入密码！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }
    }
}
