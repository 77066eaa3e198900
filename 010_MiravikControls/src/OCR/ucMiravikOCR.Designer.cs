namespace Miravik.Controls.OCR
{
    partial class ucMiravikOCR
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

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.uiPnlContainer = new Sunny.UI.UIPanel();
            this.uiPnlContent = new Sunny.UI.UIPanel();
            this.uiPnlImage = new Sunny.UI.UIPanel();
            this.uiPnlControls = new Sunny.UI.UIPanel();
            this.uiBtnFill = new Sunny.UI.UIButton();
            this.uiTableLayoutPanel1 = new Sunny.UI.UITableLayoutPanel();
            this.uiRichContent = new Sunny.UI.UIRichTextBox();
            this.uiBtnCopy = new Sunny.UI.UIButton();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.uiBtnClear = new Sunny.UI.UIButton();
            this.uiPnlContainer.SuspendLayout();
            this.uiPnlContent.SuspendLayout();
            this.uiPnlControls.SuspendLayout();
            this.uiTableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // uiPnlContainer
            // 
            this.uiPnlContainer.Controls.Add(this.uiTableLayoutPanel1);
            this.uiPnlContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uiPnlContainer.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiPnlContainer.Location = new System.Drawing.Point(0, 0);
            this.uiPnlContainer.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.uiPnlContainer.MinimumSize = new System.Drawing.Size(1, 1);
            this.uiPnlContainer.Name = "uiPnlContainer";
            this.uiPnlContainer.Size = new System.Drawing.Size(406, 821);
            this.uiPnlContainer.TabIndex = 2;
            this.uiPnlContainer.TextAlignment = System.Drawing.ContentAlignment.MiddleCenter;
            this.uiPnlContainer.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            // 
            // uiPnlContent
            // 
            this.uiPnlContent.Controls.Add(this.uiRichContent);
            this.uiPnlContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uiPnlContent.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiPnlContent.Location = new System.Drawing.Point(4, 215);
            this.uiPnlContent.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.uiPnlContent.MinimumSize = new System.Drawing.Size(1, 1);
            this.uiPnlContent.Name = "uiPnlContent";
            this.uiPnlContent.Size = new System.Drawing.Size(398, 546);
            this.uiPnlContent.TabIndex = 4;
            this.uiPnlContent.TextAlignment = System.Drawing.ContentAlignment.MiddleCenter;
            this.uiPnlContent.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            // 
            // uiPnlImage
            // 
            this.uiPnlImage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uiPnlImage.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiPnlImage.Location = new System.Drawing.Point(4, 5);
            this.uiPnlImage.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.uiPnlImage.MinimumSize = new System.Drawing.Size(1, 1);
            this.uiPnlImage.Name = "uiPnlImage";
            this.uiPnlImage.Size = new System.Drawing.Size(398, 200);
            this.uiPnlImage.TabIndex = 3;
            this.uiPnlImage.Text = "粘贴 ( Ctrl + V )，或 双击浏览本地文件";
            this.uiPnlImage.TextAlignment = System.Drawing.ContentAlignment.MiddleCenter;
            this.uiPnlImage.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.uiPnlImage.Click += new System.EventHandler(this.uiPnlImage_Click);
            // 
            // uiPnlControls
            // 
            this.uiPnlControls.Controls.Add(this.uiBtnClear);
            this.uiPnlControls.Controls.Add(this.uiBtnCopy);
            this.uiPnlControls.Controls.Add(this.uiBtnFill);
            this.uiPnlControls.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uiPnlControls.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiPnlControls.Location = new System.Drawing.Point(4, 771);
            this.uiPnlControls.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.uiPnlControls.MinimumSize = new System.Drawing.Size(1, 1);
            this.uiPnlControls.Name = "uiPnlControls";
            this.uiPnlControls.Size = new System.Drawing.Size(398, 45);
            this.uiPnlControls.TabIndex = 5;
            this.uiPnlControls.TextAlignment = System.Drawing.ContentAlignment.MiddleCenter;
            this.uiPnlControls.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            // 
            // uiBtnFill
            // 
            this.uiBtnFill.Cursor = System.Windows.Forms.Cursors.Hand;
            this.uiBtnFill.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiBtnFill.Location = new System.Drawing.Point(12, 6);
            this.uiBtnFill.MinimumSize = new System.Drawing.Size(1, 1);
            this.uiBtnFill.Name = "uiBtnFill";
            this.uiBtnFill.Size = new System.Drawing.Size(100, 35);
            this.uiBtnFill.TabIndex = 0;
            this.uiBtnFill.Text = "填充单元格";
            this.uiBtnFill.TipsFont = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiBtnFill.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.uiBtnFill.Click += new System.EventHandler(this.uiBtnFill_Click);
            // 
            // uiTableLayoutPanel1
            // 
            this.uiTableLayoutPanel1.ColumnCount = 1;
            this.uiTableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.uiTableLayoutPanel1.Controls.Add(this.uiPnlControls, 0, 2);
            this.uiTableLayoutPanel1.Controls.Add(this.uiPnlImage, 0, 0);
            this.uiTableLayoutPanel1.Controls.Add(this.uiPnlContent, 0, 1);
            this.uiTableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uiTableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.uiTableLayoutPanel1.Name = "uiTableLayoutPanel1";
            this.uiTableLayoutPanel1.RowCount = 3;
            this.uiTableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 210F));
            this.uiTableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.uiTableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 55F));
            this.uiTableLayoutPanel1.Size = new System.Drawing.Size(406, 821);
            this.uiTableLayoutPanel1.TabIndex = 1;
            this.uiTableLayoutPanel1.TagString = null;
            // 
            // uiRichContent
            // 
            this.uiRichContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uiRichContent.FillColor = System.Drawing.Color.White;
            this.uiRichContent.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiRichContent.Location = new System.Drawing.Point(0, 0);
            this.uiRichContent.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.uiRichContent.MinimumSize = new System.Drawing.Size(1, 1);
            this.uiRichContent.Name = "uiRichContent";
            this.uiRichContent.Padding = new System.Windows.Forms.Padding(2);
            this.uiRichContent.ShowText = false;
            this.uiRichContent.Size = new System.Drawing.Size(398, 546);
            this.uiRichContent.TabIndex = 0;
            this.uiRichContent.Text = "uiRichTextBox1";
            this.uiRichContent.TextAlignment = System.Drawing.ContentAlignment.MiddleCenter;
            this.uiRichContent.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            // 
            // uiBtnCopy
            // 
            this.uiBtnCopy.Cursor = System.Windows.Forms.Cursors.Hand;
            this.uiBtnCopy.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiBtnCopy.Location = new System.Drawing.Point(129, 5);
            this.uiBtnCopy.MinimumSize = new System.Drawing.Size(1, 1);
            this.uiBtnCopy.Name = "uiBtnCopy";
            this.uiBtnCopy.Size = new System.Drawing.Size(100, 35);
            this.uiBtnCopy.TabIndex = 1;
            this.uiBtnCopy.Text = "拷贝内容";
            this.uiBtnCopy.TipsFont = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiBtnCopy.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.uiBtnCopy.Click += new System.EventHandler(this.uiBtnCopy_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // uiBtnClear
            // 
            this.uiBtnClear.Cursor = System.Windows.Forms.Cursors.Hand;
            this.uiBtnClear.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiBtnClear.Location = new System.Drawing.Point(246, 5);
            this.uiBtnClear.MinimumSize = new System.Drawing.Size(1, 1);
            this.uiBtnClear.Name = "uiBtnClear";
            this.uiBtnClear.Size = new System.Drawing.Size(100, 35);
            this.uiBtnClear.TabIndex = 2;
            this.uiBtnClear.Text = "粘贴图片";
            this.uiBtnClear.TipsFont = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.uiBtnClear.ZoomScaleRect = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.uiBtnClear.Click += new System.EventHandler(this.uiBtnClear_Click);
            // 
            // ucMiravikOCR
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.uiPnlContainer);
            this.Name = "ucMiravikOCR";
            this.Size = new System.Drawing.Size(406, 821);
            this.uiPnlContainer.ResumeLayout(false);
            this.uiPnlContent.ResumeLayout(false);
            this.uiPnlControls.ResumeLayout(false);
            this.uiTableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private Sunny.UI.UIPanel uiPnlContainer;
        private Sunny.UI.UITableLayoutPanel uiTableLayoutPanel1;
        private Sunny.UI.UIPanel uiPnlControls;
        private Sunny.UI.UIButton uiBtnFill;
        private Sunny.UI.UIPanel uiPnlImage;
        private Sunny.UI.UIPanel uiPnlContent;
        private Sunny.UI.UIRichTextBox uiRichContent;
        private Sunny.UI.UIButton uiBtnCopy;
        private Sunny.UI.UIButton uiBtnClear;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
    }
}
