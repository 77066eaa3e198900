namespace Miravik.Controls.MergeTools
{
    partial class InputForm
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            IsTitleRow_s = new System.Windows.Forms.CheckBox();
            button1 = new System.Windows.Forms.Button();
            button2 = new System.Windows.Forms.Button();
            label1 = new System.Windows.Forms.Label();
            TitleRows = new System.Windows.Forms.TextBox();
            label2 = new System.Windows.Forms.Label();
            TableRows = new System.Windows.Forms.TextBox();
            checkBox1 = new System.Windows.Forms.CheckBox();
            panel1 = new System.Windows.Forms.Panel();
            label3 = new System.Windows.Forms.Label();
            textBox1 = new System.Windows.Forms.TextBox();
            button3 = new System.Windows.Forms.Button();
            label4 = new System.Windows.Forms.Label();
            label5 = new System.Windows.Forms.Label();
            textBox2 = new System.Windows.Forms.TextBox();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // IsTitleRow_s
            // 
            IsTitleRow_s.AutoSize = true;
            IsTitleRow_s.Location = new System.Drawing.Point(92, 93);
            IsTitleRow_s.Name = "IsTitleRow_s";
            IsTitleRow_s.Size = new System.Drawing.Size(89, 19);
            IsTitleRow_s.TabIndex = 0;
            IsTitleRow_s.Text = "多行表头";
            IsTitleRow_s.UseVisualStyleBackColor = true;
            IsTitleRow_s.CheckedChanged += IsTitleRow_s_CheckedChanged;
            // 
            // button1
            // 
            button1.BackColor = System.Drawing.Color.FromArgb(54, 191, 116);
            button1.Font = new System.Drawing.Font("宋体", 13.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 134);
            button1.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            button1.Location = new System.Drawing.Point(92, 194);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(180, 58);
            button1.TabIndex = 1;
            button1.Text = "拆分";
            button1.UseVisualStyleBackColor = false;
            button1.Click += button1_Click;
            // 
            // button2
            // 
            button2.BackColor = System.Drawing.Color.FromArgb(54, 191, 116);
            button2.Font = new System.Drawing.Font("宋体", 13.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 134);
            button2.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            button2.Location = new System.Drawing.Point(292, 194);
            button2.Name = "button2";
            button2.Size = new System.Drawing.Size(178, 58);
            button2.TabIndex = 2;
            button2.Text = "取消";
            button2.UseVisualStyleBackColor = false;
            button2.Click += button2_Click;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(256, 94);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(105, 15);
            label1.TabIndex = 3;
            label1.Text = "表头所在末行:";
            label1.Visible = false;
            // 
            // TitleRows
            // 
            TitleRows.Location = new System.Drawing.Point(381, 91);
            TitleRows.Name = "TitleRows";
            TitleRows.Size = new System.Drawing.Size(89, 25);
            TitleRows.TabIndex = 4;
            TitleRows.Visible = false;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(19, 16);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(142, 15);
            label2.TabIndex = 5;
            label2.Text = "拆分后每张表的行数";
            // 
            // TableRows
            // 
            TableRows.Location = new System.Drawing.Point(191, 13);
            TableRows.Name = "TableRows";
            TableRows.Size = new System.Drawing.Size(132, 25);
            TableRows.TabIndex = 6;
            // 
            // checkBox1
            // 
            checkBox1.AutoSize = true;
            checkBox1.Location = new System.Drawing.Point(92, 130);
            checkBox1.Name = "checkBox1";
            checkBox1.Size = new System.Drawing.Size(149, 19);
            checkBox1.TabIndex = 8;
            checkBox1.Text = "按工作表数量拆分";
            checkBox1.UseVisualStyleBackColor = true;
            checkBox1.CheckedChanged += checkBox1_CheckedChanged;
            // 
            // panel1
            // 
            panel1.Controls.Add(TableRows);
            panel1.Controls.Add(label2);
            panel1.Location = new System.Drawing.Point(92, 33);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(369, 43);
            panel1.TabIndex = 9;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(256, 131);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(112, 15);
            label3.TabIndex = 10;
            label3.Text = "拆成多少张表：";
            label3.Visible = false;
            // 
            // textBox1
            // 
            textBox1.Location = new System.Drawing.Point(381, 128);
            textBox1.Name = "textBox1";
            textBox1.Size = new System.Drawing.Size(89, 25);
            textBox1.TabIndex = 11;
            textBox1.Visible = false;
            // 
            // button3
            // 
            button3.BackColor = System.Drawing.SystemColors.ButtonFace;
            button3.FlatAppearance.BorderColor = System.Drawing.Color.White;
            button3.FlatAppearance.BorderSize = 0;
            button3.Location = new System.Drawing.Point(470, 12);
            button3.Name = "button3";
            button3.Size = new System.Drawing.Size(89, 31);
            button3.TabIndex = 12;
            button3.Text = "功能说明";
            button3.UseVisualStyleBackColor = false;
            button3.Click += button3_Click;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(209, 9);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(127, 15);
            label4.TabIndex = 13;
            label4.Text = "自定义工作表拆分";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new System.Drawing.Point(89, 167);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(188, 15);
            label5.TabIndex = 14;
            label5.Text = "拆分后的表名前缀(选填)：";
            // 
            // textBox2
            // 
            textBox2.Location = new System.Drawing.Point(381, 163);
            textBox2.Name = "textBox2";
            textBox2.Size = new System.Drawing.Size(89, 25);
            textBox2.TabIndex = 15;
            // 
            // InputForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.WhiteSmoke;
            BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            ClientSize = new System.Drawing.Size(575, 276);
            Controls.Add(textBox2);
            Controls.Add(label5);
            Controls.Add(label4);
            Controls.Add(button3);
            Controls.Add(IsTitleRow_s);
            Controls.Add(textBox1);
            Controls.Add(TitleRows);
            Controls.Add(label3);
            Controls.Add(panel1);
            Controls.Add(label1);
            Controls.Add(checkBox1);
            Controls.Add(button2);
            Controls.Add(button1);
            Name = "InputForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "InputForm";
            Load += InputForm_Load;
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
        private System.Windows.Forms.CheckBox IsTitleRow_s;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox TitleRows;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox TableRows;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox textBox2;
    }
}
