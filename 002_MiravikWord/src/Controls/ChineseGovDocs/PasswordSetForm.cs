/*
 * A modal dialog that asks for a password twice and closes with DialogResult.OK only when the
 * first entry is not blank and both entries match exactly. The caller reads Password after
 * ShowDialog returns OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Miravik.Word.Controls.ChineseGovDocs
{
    /// <summary>密码设置对话框（带确认输入）</summary>
    public class PasswordSetForm : Form
    {
        private Label lblInfo;
        private Label lblConfirm;
        private TextBox txtPassword;
        private TextBox txtPasswordConfirm;
        private Button btnOK;
        private Button btnCancel;
        private string _title;
        private string _prompt;

        public string Password
        {
            // Returns the first box's raw text, including any surrounding spaces.
            get { return txtPassword.Text; }
        }

        public PasswordSetForm(string title, string prompt)
        {
            // Both fields must be set before InitializeComponent, which reads them for the caption
            // and prompt.
            _title = title;
            _prompt = prompt;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            lblInfo = new Label();
            lblConfirm = new Label();
            txtPassword = new TextBox();
            txtPasswordConfirm = new TextBox();
            btnOK = new Button();
            btnCancel = new Button();

            this.Text = _title;
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(360, 200);
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;

            // 提示文本
            lblInfo.AutoSize = true;
            lblInfo.Text = _prompt;
            lblInfo.Location = new Point(20, 20);
            lblInfo.Width = 300;

            // 密码输入框
            txtPassword.Location = new Point(20, 50);
            txtPassword.Width = 310;
            txtPassword.PasswordChar = '*';

            // 确认密码标签
            lblConfirm.AutoSize = true;
            lblConfirm.Text = "确认密码：";
            lblConfirm.Location = new Point(20, 80);
            lblConfirm.Width = 300;

            // 确认密码输入框
            txtPasswordConfirm.Location = new Point(20, 110);
            txtPasswordConfirm.Width = 310;
            txtPasswordConfirm.PasswordChar = '*';

            // 确定按钮
            btnOK.Text = "确定";
            btnOK.Location = new Point(170, 150);
            btnOK.Click += new EventHandler(btnOK_Click);

            // 取消按钮
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(255, 150);
            btnCancel.Click += new EventHandler(btnCancel_Click);

            this.Controls.Add(lblInfo);
            this.Controls.Add(txtPassword);
            this.Controls.Add(lblConfirm);
            this.Controls.Add(txtPasswordConfirm);
            this.Controls.Add(btnOK);
            this.Controls.Add(btnCancel);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // 验证密码是否为空
            if (string.IsNullOrWhiteSpace(txtPassword.Text))
            {
                MessageBox.Show("请输入密码！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 验证两次密码是否一致
            if (txtPassword.Text != txtPasswordConfirm.Text)
            {
                MessageBox.Show("两次输入的密码不一致，请重新输入！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Both boxes are cleared, so the user must type the password twice again.
                txtPassword.Clear();
                txtPasswordConfirm.Clear();
                txtPassword.Focus();
                return;
            }

            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Esc also lands here because this button is the form's CancelButton.
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }
    }
}
