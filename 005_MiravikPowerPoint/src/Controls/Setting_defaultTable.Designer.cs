namespace Miravik.PowerPoint.Controls {
    partial class Setting_defaultTable {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ColorDialog colorDialogFontColor;
        private System.Windows.Forms.GroupBox groupBoxTextSettings;
        internal System.Windows.Forms.ComboBox comboBoxFonts;
        private System.Windows.Forms.Label labelFontName;
        internal System.Windows.Forms.NumericUpDown numericUpDownFontSize;
        private System.Windows.Forms.Label labelFontColor;
        private System.Windows.Forms.Label labelFontSize;
        private System.Windows.Forms.Button buttonFontColor;
        private System.Windows.Forms.GroupBox groupBoxTableSettings;
        private System.Windows.Forms.Button buttonHeaderFontColor;
        private System.Windows.Forms.Label labelHeaderFontColor;
        private System.Windows.Forms.Button buttonHeaderBgColor;
        private System.Windows.Forms.Label labelHeaderBgColor;
        private System.Windows.Forms.Button buttonCellBgColor;
        private System.Windows.Forms.Label labelCellBgColor;
        private System.Windows.Forms.Button buttonGridLineColor;
        private System.Windows.Forms.Label labelGridLineColor;
        internal System.Windows.Forms.Panel panelFontColor;
        internal System.Windows.Forms.Panel panelCellBgColor;
        internal System.Windows.Forms.Panel panelGridLineColor;
        internal System.Windows.Forms.Panel panelHeaderBgColor;
        internal System.Windows.Forms.Panel panelHeaderFontColor;
        private System.Windows.Forms.ColorDialog colorDialog;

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
        /// 设计器支持所需的方法 - 不要使用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.colorDialogFontColor = new System.Windows.Forms.ColorDialog();
            this.groupBoxTextSettings = new System.Windows.Forms.GroupBox();
            this.panelFontColor = new System.Windows.Forms.Panel();
            this.buttonFontColor = new System.Windows.Forms.Button();
            this.numericUpDownFontSize = new System.Windows.Forms.NumericUpDown();
            this.comboBoxFonts = new System.Windows.Forms.ComboBox();
            this.labelFontColor = new System.Windows.Forms.Label();
            this.labelFontSize = new System.Windows.Forms.Label();
            this.labelFontName = new System.Windows.Forms.Label();
            this.groupBoxTableSettings = new System.Windows.Forms.GroupBox();
            this.panelCellBgColor = new System.Windows.Forms.Panel();
            this.panelGridLineColor = new System.Windows.Forms.Panel();
            this.panelHeaderBgColor = new System.Windows.Forms.Panel();
            this.panelHeaderFontColor = new System.Windows.Forms.Panel();
            this.buttonCellBgColor = new System.Windows.Forms.Button();
            this.labelCellBgColor = new System.Windows.Forms.Label();
            this.buttonGridLineColor = new System.Windows.Forms.Button();
            this.labelGridLineColor = new System.Windows.Forms.Label();
            this.buttonHeaderFontColor = new System.Windows.Forms.Button();
            this.labelHeaderFontColor = new System.Windows.Forms.Label();
            this.buttonHeaderBgColor = new System.Windows.Forms.Button();
            this.labelHeaderBgColor = new System.Windows.Forms.Label();
            this.colorDialog = new System.Windows.Forms.ColorDialog();
            this.groupBoxTextSettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownFontSize)).BeginInit();
            this.groupBoxTableSettings.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxTextSettings
            // 
            this.groupBoxTextSettings.Controls.Add(this.panelFontColor);
            this.groupBoxTextSettings.Controls.Add(this.buttonFontColor);
            this.groupBoxTextSettings.Controls.Add(this.numericUpDownFontSize);
            this.groupBoxTextSettings.Controls.Add(this.comboBoxFonts);
            this.groupBoxTextSettings.Controls.Add(this.labelFontColor);
            this.groupBoxTextSettings.Controls.Add(this.labelFontSize);
            this.groupBoxTextSettings.Controls.Add(this.labelFontName);
            this.groupBoxTextSettings.Location = new System.Drawing.Point(10, 10);
            this.groupBoxTextSettings.Name = "groupBoxTextSettings";
            this.groupBoxTextSettings.Size = new System.Drawing.Size(320, 111);
            this.groupBoxTextSettings.TabIndex = 0;
            this.groupBoxTextSettings.TabStop = false;
            this.groupBoxTextSettings.Text = "文本设置";
            // 
            // panelFontColor
            // 
            this.panelFontColor.Location = new System.Drawing.Point(99, 75);
            this.panelFontColor.Name = "panelFontColor";
            this.panelFontColor.Size = new System.Drawing.Size(25, 25);
            this.panelFontColor.TabIndex = 4;
            // 
            // buttonFontColor
            // 
            this.buttonFontColor.Location = new System.Drawing.Point(130, 78);
            this.buttonFontColor.Name = "buttonFontColor";
            this.buttonFontColor.Size = new System.Drawing.Size(180, 23);
            this.buttonFontColor.TabIndex = 3;
            this.buttonFontColor.Text = "选择颜色";
            this.buttonFontColor.UseVisualStyleBackColor = true;
            // 
            // numericUpDownFontSize
            // 
            this.numericUpDownFontSize.Location = new System.Drawing.Point(90, 48);
            this.numericUpDownFontSize.Name = "numericUpDownFontSize";
            this.numericUpDownFontSize.Size = new System.Drawing.Size(220, 21);
            this.numericUpDownFontSize.TabIndex = 2;
            this.numericUpDownFontSize.Value = new decimal(new int[] {
            20,
            0,
            0,
            0});
            // 
            // comboBoxFonts
            // 
            this.comboBoxFonts.FormattingEnabled = true;
            this.comboBoxFonts.Location = new System.Drawing.Point(90, 18);
            this.comboBoxFonts.Name = "comboBoxFonts";
            this.comboBoxFonts.Size = new System.Drawing.Size(220, 20);
            this.comboBoxFonts.TabIndex = 1;
            // 
            // labelFontColor
            // 
            this.labelFontColor.AutoSize = true;
            this.labelFontColor.Location = new System.Drawing.Point(6, 80);
            this.labelFontColor.Name = "labelFontColor";
            this.labelFontColor.Size = new System.Drawing.Size(65, 12);
            this.labelFontColor.TabIndex = 0;
            this.labelFontColor.Text = "字体颜色：";
            // 
            // labelFontSize
            // 
            this.labelFontSize.AutoSize = true;
            this.labelFontSize.Location = new System.Drawing.Point(6, 50);
            this.labelFontSize.Name = "labelFontSize";
            this.labelFontSize.Size = new System.Drawing.Size(65, 12);
            this.labelFontSize.TabIndex = 0;
            this.labelFontSize.Text = "字体大小：";
            // 
            // labelFontName
            // 
            this.labelFontName.AutoSize = true;
            this.labelFontName.Location = new System.Drawing.Point(6, 20);
            this.labelFontName.Name = "labelFontName";
            this.labelFontName.Size = new System.Drawing.Size(65, 12);
            this.labelFontName.TabIndex = 0;
            this.labelFontName.Text = "字体名称：";
            // 
            // groupBoxTableSettings
            // 
            this.groupBoxTableSettings.Controls.Add(this.panelCellBgColor);
            this.groupBoxTableSettings.Controls.Add(this.panelGridLineColor);
            this.groupBoxTableSettings.Controls.Add(this.panelHeaderBgColor);
            this.groupBoxTableSettings.Controls.Add(this.panelHeaderFontColor);
            this.groupBoxTableSettings.Controls.Add(this.buttonCellBgColor);
            this.groupBoxTableSettings.Controls.Add(this.labelCellBgColor);
            this.groupBoxTableSettings.Controls.Add(this.buttonGridLineColor);
            this.groupBoxTableSettings.Controls.Add(this.labelGridLineColor);
            this.groupBoxTableSettings.Controls.Add(this.buttonHeaderFontColor);
            this.groupBoxTableSettings.Controls.Add(this.labelHeaderFontColor);
            this.groupBoxTableSettings.Controls.Add(this.buttonHeaderBgColor);
            this.groupBoxTableSettings.Controls.Add(this.labelHeaderBgColor);
            this.groupBoxTableSettings.Location = new System.Drawing.Point(10, 147);
            this.groupBoxTableSettings.Name = "groupBoxTableSettings";
            this.groupBoxTableSettings.Size = new System.Drawing.Size(320, 140);
            this.groupBoxTableSettings.TabIndex = 1;
            this.groupBoxTableSettings.TabStop = false;
            this.groupBoxTableSettings.Text = "表格设置";
            // 
            // panelCellBgColor
            // 
            this.panelCellBgColor.Location = new System.Drawing.Point(99, 106);
            this.panelCellBgColor.Name = "panelCellBgColor";
            this.panelCellBgColor.Size = new System.Drawing.Size(25, 25);
            this.panelCellBgColor.TabIndex = 6;
            // 
            // panelGridLineColor
            // 
            this.panelGridLineColor.Location = new System.Drawing.Point(99, 76);
            this.panelGridLineColor.Name = "panelGridLineColor";
            this.panelGridLineColor.Size = new System.Drawing.Size(25, 25);
            this.panelGridLineColor.TabIndex = 6;
            // 
            // panelHeaderBgColor
            // 
            this.panelHeaderBgColor.Location = new System.Drawing.Point(99, 16);
            this.panelHeaderBgColor.Name = "panelHeaderBgColor";
            this.panelHeaderBgColor.Size = new System.Drawing.Size(25, 25);
            this.panelHeaderBgColor.TabIndex = 5;
            // 
            // panelHeaderFontColor
            // 
            this.panelHeaderFontColor.Location = new System.Drawing.Point(99, 46);
            this.panelHeaderFontColor.Name = "panelHeaderFontColor";
            this.panelHeaderFontColor.Size = new System.Drawing.Size(25, 25);
            this.panelHeaderFontColor.TabIndex = 6;
            // 
            // buttonCellBgColor
            // 
            this.buttonCellBgColor.Location = new System.Drawing.Point(130, 108);
            this.buttonCellBgColor.Name = "buttonCellBgColor";
            this.buttonCellBgColor.Size = new System.Drawing.Size(180, 23);
            this.buttonCellBgColor.TabIndex = 7;
            this.buttonCellBgColor.Text = "选择颜色";
            this.buttonCellBgColor.UseVisualStyleBackColor = true;
            // 
            // labelCellBgColor
            // 
            this.labelCellBgColor.AutoSize = true;
            this.labelCellBgColor.Location = new System.Drawing.Point(6, 110);
            this.labelCellBgColor.Name = "labelCellBgColor";
            this.labelCellBgColor.Size = new System.Drawing.Size(89, 12);
            this.labelCellBgColor.TabIndex = 6;
            this.labelCellBgColor.Text = "表格填充颜色：";
            // 
            // buttonGridLineColor
            // 
            this.buttonGridLineColor.Location = new System.Drawing.Point(130, 78);
            this.buttonGridLineColor.Name = "buttonGridLineColor";
            this.buttonGridLineColor.Size = new System.Drawing.Size(180, 23);
            this.buttonGridLineColor.TabIndex = 5;
            this.buttonGridLineColor.Text = "选择颜色";
            this.buttonGridLineColor.UseVisualStyleBackColor = true;
            // 
            // labelGridLineColor
            // 
            this.labelGridLineColor.AutoSize = true;
            this.labelGridLineColor.Location = new System.Drawing.Point(6, 80);
            this.labelGridLineColor.Name = "labelGridLineColor";
            this.labelGridLineColor.Size = new System.Drawing.Size(77, 12);
            this.labelGridLineColor.TabIndex = 4;
            this.labelGridLineColor.Text = "表格线颜色：";
            // 
            // buttonHeaderFontColor
            // 
            this.buttonHeaderFontColor.Location = new System.Drawing.Point(130, 48);
            this.buttonHeaderFontColor.Name = "buttonHeaderFontColor";
            this.buttonHeaderFontColor.Size = new System.Drawing.Size(180, 23);
            this.buttonHeaderFontColor.TabIndex = 3;
            this.buttonHeaderFontColor.Text = "选择颜色";
            this.buttonHeaderFontColor.UseVisualStyleBackColor = true;
            // 
            // labelHeaderFontColor
            // 
            this.labelHeaderFontColor.AutoSize = true;
            this.labelHeaderFontColor.Location = new System.Drawing.Point(6, 50);
            this.labelHeaderFontColor.Name = "labelHeaderFontColor";
            this.labelHeaderFontColor.Size = new System.Drawing.Size(89, 12);
            this.labelHeaderFontColor.TabIndex = 2;
            this.labelHeaderFontColor.Text = "表头字体颜色：";
            // 
            // buttonHeaderBgColor
            // 
            this.buttonHeaderBgColor.Location = new System.Drawing.Point(130, 18);
            this.buttonHeaderBgColor.Name = "buttonHeaderBgColor";
            this.buttonHeaderBgColor.Size = new System.Drawing.Size(180, 23);
            this.buttonHeaderBgColor.TabIndex = 1;
            this.buttonHeaderBgColor.Text = "选择颜色";
            this.buttonHeaderBgColor.UseVisualStyleBackColor = true;
            // 
            // labelHeaderBgColor
            // 
            this.labelHeaderBgColor.AutoSize = true;
            this.labelHeaderBgColor.Location = new System.Drawing.Point(6, 20);
            this.labelHeaderBgColor.Name = "labelHeaderBgColor";
            this.labelHeaderBgColor.Size = new System.Drawing.Size(89, 12);
            this.labelHeaderBgColor.TabIndex = 0;
            this.labelHeaderBgColor.Text = "表头背景颜色：";
            // 
            // Setting_defaultTable
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBoxTableSettings);
            this.Controls.Add(this.groupBoxTextSettings);
            this.Name = "Setting_defaultTable";
            this.Size = new System.Drawing.Size(345, 353);
            this.groupBoxTextSettings.ResumeLayout(false);
            this.groupBoxTextSettings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownFontSize)).EndInit();
            this.groupBoxTableSettings.ResumeLayout(false);
            this.groupBoxTableSettings.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
