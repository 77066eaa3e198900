namespace Miravik.Controls.OCR
{
    partial class MiravikOCR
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
            this.components = new System.ComponentModel.Container();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.pnlTools = new System.Windows.Forms.Panel();
            this.btnRecharg = new Sunny.UI.UIButton();
            this.btnHistory = new Sunny.UI.UIButton();
            this.btnClear = new Sunny.UI.UIButton();
            this.lbInfo = new System.Windows.Forms.Label();
            this.btnCopy = new Sunny.UI.UIButton();
            this.btnClose = new Sunny.UI.UIButton();
            this.btnInsert = new Sunny.UI.UIButton();
            this.pnlContent = new Sunny.UI.UIPanel();
            this.pnlTitle = new System.Windows.Forms.Panel();
            this.btnClose2 = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.PollingTimer = new System.Windows.Forms.Timer(this.components);
            this.tableLayoutPanel1.SuspendLayout();
            this.pnlTools.SuspendLayout();
            this.pnlTitle.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.pnlTools, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.pnlContent, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.pnlTitle, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(1327, 786);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // pnlTools
            // 
            this.pnlTools.Controls.Add(this.btnRecharg);
            this.pnlTools.Controls.Add(this.btnHistory);
            this.pnlTools.Controls.Add(this.btnClear);
            this.pnlTools.Controls.Add(this.lbInfo);
            this.pnlTools.Controls.Add(this.btnCopy);
            this.pnlTools.Controls.Add(this.btnClose);
            this.pnlTools.Controls.Add(this.btnInsert);
            this.pnlTools.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlTools.Location = new System.Drawing.Point(20, 739);
            this.pnlTools.Margin = new System.Windows.Forms.Padding(20, 3, 20, 3);
            this.pnlTools.Name = "pnlTools";
            this.pnlTools.Size = new System.Drawing.Size(1287, 44);
            this.pnlTools.TabIndex = 0;
            this.pnlTools.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MiravikOCR_MouseDown);
            this.pnlTools.MouseMove += new System.Windows.Forms.MouseEventHandler(this.MiravikOCR_MouseMove);
            // 
            // btnRecharg
            // 
            this.btnRecharg.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnRecharg.Font = new System.Drawing.Font("宋体", 9F);
            this.btnRecharg.Location = new System.Drawing.Point(258, 3);
            this.btnRecharg.MinimumSize = new System.Drawing.Size(1, 1);
            this.btnRecharg.Name = "btnRecharg";
            this.btnRecharg.RectColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.btnRecharg.Size = new System.Drawing.Size(100, 35);
            this.btnRecharg.Style = Sunny.UI.UIStyle.Custom;
            this.btnRecharg.TabIndex = 13;
            this.btnRecharg.Text = "充值购买";
            this.btnRecharg.TipsFont = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btnRecharg.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.btnRecharg.Click += new System.EventHandler(this.btnRecharg_Click);
            // 
            // btnHistory
            // 
            this.btnHistory.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnHistory.FillColor = System.Drawing.SystemColors.Control;
            this.btnHistory.Font = new System.Drawing.Font("宋体", 9F);
            this.btnHistory.ForeColor = System.Drawing.Color.Black;
            this.btnHistory.Location = new System.Drawing.Point(364, 3);
            this.btnHistory.MinimumSize = new System.Drawing.Size(1, 1);
            this.btnHistory.Name = "btnHistory";
            this.btnHistory.RectColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.btnHistory.Size = new System.Drawing.Size(100, 35);
            this.btnHistory.Style = Sunny.UI.UIStyle.Custom;
            this.btnHistory.TabIndex = 12;
            this.btnHistory.Text = "识别记录";
            this.btnHistory.TipsFont = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btnHistory.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.btnHistory.Click += new System.EventHandler(this.btnHistory_Click);
            // 
            // btnClear
            // 
            this.btnClear.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnClear.FillColor = System.Drawing.SystemColors.Control;
            this.btnClear.Font = new System.Drawing.Font("宋体", 9F);
            this.btnClear.ForeColor = System.Drawing.Color.Black;
            this.btnClear.Location = new System.Drawing.Point(576, 5);
            this.btnClear.MinimumSize = new System.Drawing.Size(1, 1);
            this.btnClear.Name = "btnClear";
            this.btnClear.RectColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.btnClear.Size = new System.Drawing.Size(100, 35);
            this.btnClear.Style = Sunny.UI.UIStyle.Custom;
            this.btnClear.TabIndex = 11;
            this.btnClear.Text = "识别图表";
            this.btnClear.TipsFont = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btnClear.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
            // 
            // lbInfo
            // 
            this.lbInfo.AutoSize = true;
            this.lbInfo.Location = new System.Drawing.Point(3, 16);
            this.lbInfo.Name = "lbInfo";
            this.lbInfo.Size = new System.Drawing.Size(0, 12);
            this.lbInfo.TabIndex = 10;
            // 
            // btnCopy
            // 
            this.btnCopy.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnCopy.Font = new System.Drawing.Font("宋体", 9F);
            this.btnCopy.Location = new System.Drawing.Point(470, 3);
            this.btnCopy.MinimumSize = new System.Drawing.Size(1, 1);
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.RectColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.btnCopy.Size = new System.Drawing.Size(100, 35);
            this.btnCopy.Style = Sunny.UI.UIStyle.Custom;
            this.btnCopy.TabIndex = 9;
            this.btnCopy.Text = "复制";
            this.btnCopy.TipsFont = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btnCopy.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.btnCopy.Click += new System.EventHandler(this.btnCopy_Click);
            // 
            // btnClose
            // 
            this.btnClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnClose.FillColor = System.Drawing.SystemColors.Control;
            this.btnClose.Font = new System.Drawing.Font("宋体", 9F);
            this.btnClose.ForeColor = System.Drawing.Color.Black;
            this.btnClose.Location = new System.Drawing.Point(790, 5);
            this.btnClose.MinimumSize = new System.Drawing.Size(1, 1);
            this.btnClose.Name = "btnClose";
            this.btnClose.RectColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.btnClose.Size = new System.Drawing.Size(100, 35);
            this.btnClose.Style = Sunny.UI.UIStyle.Custom;
            this.btnClose.TabIndex = 8;
            this.btnClose.Text = "关闭";
            this.btnClose.TipsFont = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btnClose.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // btnInsert
            // 
            this.btnInsert.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnInsert.Font = new System.Drawing.Font("宋体", 9F);
            this.btnInsert.Location = new System.Drawing.Point(682, 5);
            this.btnInsert.MinimumSize = new System.Drawing.Size(1, 1);
            this.btnInsert.Name = "btnInsert";
            this.btnInsert.RectColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.btnInsert.Size = new System.Drawing.Size(100, 35);
            this.btnInsert.Style = Sunny.UI.UIStyle.Custom;
            this.btnInsert.TabIndex = 3;
            this.btnInsert.Text = "插入";
            this.btnInsert.TipsFont = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btnInsert.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.btnInsert.Click += new System.EventHandler(this.btnInsert_Click);
            // 
            // pnlContent
            // 
            this.pnlContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlContent.FillColor = System.Drawing.Color.White;
            this.pnlContent.Font = new System.Drawing.Font("宋体", 9F);
            this.pnlContent.Location = new System.Drawing.Point(20, 55);
            this.pnlContent.Margin = new System.Windows.Forms.Padding(20, 5, 20, 5);
            this.pnlContent.MinimumSize = new System.Drawing.Size(1, 1);
            this.pnlContent.Name = "pnlContent";
            this.pnlContent.RectColor = System.Drawing.Color.FromArgb(((int)(((byte)(225)))), ((int)(((byte)(223)))), ((int)(((byte)(221)))));
            this.pnlContent.Size = new System.Drawing.Size(1287, 676);
            this.pnlContent.Style = Sunny.UI.UIStyle.Custom;
            this.pnlContent.TabIndex = 1;
            this.pnlContent.Text = null;
            this.pnlContent.TextAlignment = System.Drawing.ContentAlignment.MiddleCenter;
            this.pnlContent.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            // 
            // pnlTitle
            // 
            this.pnlTitle.Controls.Add(this.btnClose2);
            this.pnlTitle.Controls.Add(this.label4);
            this.pnlTitle.Controls.Add(this.pictureBox1);
            this.pnlTitle.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlTitle.Location = new System.Drawing.Point(20, 3);
            this.pnlTitle.Margin = new System.Windows.Forms.Padding(20, 3, 20, 3);
            this.pnlTitle.Name = "pnlTitle";
            this.pnlTitle.Size = new System.Drawing.Size(1287, 44);
            this.pnlTitle.TabIndex = 2;
            this.pnlTitle.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MiravikOCR_MouseDown);
            this.pnlTitle.MouseMove += new System.Windows.Forms.MouseEventHandler(this.MiravikOCR_MouseMove);
            // 
            // btnClose2
            // 
            this.btnClose2.BackColor = System.Drawing.Color.Transparent;
            this.btnClose2.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnClose2.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
            this.btnClose2.FlatAppearance.BorderSize = 0;
            this.btnClose2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnClose2.Location = new System.Drawing.Point(967, 4);
            this.btnClose2.Margin = new System.Windows.Forms.Padding(2);
            this.btnClose2.Name = "btnClose2";
            this.btnClose2.Size = new System.Drawing.Size(33, 34);
            this.btnClose2.TabIndex = 6;
            this.btnClose2.Text = "×";
            this.btnClose2.UseVisualStyleBackColor = false;
            this.btnClose2.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("宋体", 14F, System.Drawing.FontStyle.Bold);
            this.label4.Location = new System.Drawing.Point(36, 14);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(109, 19);
            this.label4.TabIndex = 2;
            this.label4.Text = "图片转表格";
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackgroundImage = global::Miravik.Controls.Properties.Resources.Users;
            this.pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.pictureBox1.Location = new System.Drawing.Point(1, 6);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(32, 32);
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            // 
            // PollingTimer
            // 
            this.PollingTimer.Interval = 3000;
            this.PollingTimer.Tick += new System.EventHandler(this.PollingTimer_Tick);
            // 
            // MiravikOCR
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1327, 786);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "MiravikOCR";
            this.Text = "MiravikOCR";
            this.Load += new System.EventHandler(this.MiravikOCR_Load);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.pnlTools.ResumeLayout(false);
            this.pnlTools.PerformLayout();
            this.pnlTitle.ResumeLayout(false);
            this.pnlTitle.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Panel pnlTools;
        private Sunny.UI.UIPanel pnlContent;
        private Sunny.UI.UIButton btnInsert;
        private Sunny.UI.UIButton btnCopy;
        private Sunny.UI.UIButton btnClose;
        private System.Windows.Forms.Panel pnlTitle;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button btnClose2;
        private Sunny.UI.UIButton btnClear;
        private System.Windows.Forms.Label lbInfo;
        private Sunny.UI.UIButton btnRecharg;
        private Sunny.UI.UIButton btnHistory;
        private System.Windows.Forms.Timer PollingTimer;
    }
}
