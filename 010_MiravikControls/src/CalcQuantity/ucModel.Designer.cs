namespace Miravik.Controls.CalcQuantity
{
    partial class ucModel
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel pnlModel;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.Label lbName;
        private System.Windows.Forms.TextBox txtImg;
        private System.Windows.Forms.Label lbImg;
        private System.Windows.Forms.TextBox txtUnit;
        private System.Windows.Forms.Label lbUnit;
        private System.Windows.Forms.TextBox txtFormula;
        private System.Windows.Forms.Label lbFormula;
        private System.Windows.Forms.Label lbResult;
        private System.Windows.Forms.Label lbResultTag;
        private System.Windows.Forms.TextBox txtResult;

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
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlModel = new System.Windows.Forms.Panel();
            this.txtName = new System.Windows.Forms.TextBox();
            this.lbName = new System.Windows.Forms.Label();
            this.txtImg = new System.Windows.Forms.TextBox();
            this.lbImg = new System.Windows.Forms.Label();
            this.txtUnit = new System.Windows.Forms.TextBox();
            this.lbUnit = new System.Windows.Forms.Label();
            this.txtFormula = new System.Windows.Forms.TextBox();
            this.lbFormula = new System.Windows.Forms.Label();
            this.lbResult = new System.Windows.Forms.Label();
            this.lbResultTag = new System.Windows.Forms.Label();
            this.txtResult = new System.Windows.Forms.TextBox();
            this.pnlModel.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlModel
            // 
            this.pnlModel.Controls.Add(this.txtResult);
            this.pnlModel.Controls.Add(this.txtName);
            this.pnlModel.Controls.Add(this.lbName);
            this.pnlModel.Controls.Add(this.txtImg);
            this.pnlModel.Controls.Add(this.lbImg);
            this.pnlModel.Controls.Add(this.txtUnit);
            this.pnlModel.Controls.Add(this.lbUnit);
            this.pnlModel.Location = new System.Drawing.Point(3, 3);
            this.pnlModel.Name = "pnlModel";
            this.pnlModel.Size = new System.Drawing.Size(311, 82);
            this.pnlModel.TabIndex = 1;
            // 
            // txtName
            // 
            this.txtName.Location = new System.Drawing.Point(52, 3);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(153, 21);
            this.txtName.TabIndex = 6;
            // 
            // lbName
            // 
            this.lbName.AutoSize = true;
            this.lbName.Location = new System.Drawing.Point(11, 6);
            this.lbName.Name = "lbName";
            this.lbName.Size = new System.Drawing.Size(41, 12);
            this.lbName.TabIndex = 23;
            this.lbName.Text = "名称：";
            // 
            // txtImg
            // 
            this.txtImg.Location = new System.Drawing.Point(52, 58);
            this.txtImg.Name = "txtImg";
            this.txtImg.Size = new System.Drawing.Size(250, 21);
            this.txtImg.TabIndex = 10;
            // 
            // lbImg
            // 
            this.lbImg.AutoSize = true;
            this.lbImg.Location = new System.Drawing.Point(11, 61);
            this.lbImg.Name = "lbImg";
            this.lbImg.Size = new System.Drawing.Size(41, 12);
            this.lbImg.TabIndex = 21;
            this.lbImg.Text = "图例：";
            // 
            // txtUnit
            // 
            this.txtUnit.Location = new System.Drawing.Point(248, 3);
            this.txtUnit.Name = "txtUnit";
            this.txtUnit.Size = new System.Drawing.Size(54, 21);
            this.txtUnit.TabIndex = 7;
            // 
            // lbUnit
            // 
            this.lbUnit.AutoSize = true;
            this.lbUnit.Location = new System.Drawing.Point(208, 6);
            this.lbUnit.Name = "lbUnit";
            this.lbUnit.Size = new System.Drawing.Size(41, 12);
            this.lbUnit.TabIndex = 19;
            this.lbUnit.Text = "单位：";
            // 
            // txtFormula
            // 
            this.txtFormula.Location = new System.Drawing.Point(55, 144);
            this.txtFormula.Name = "txtFormula";
            this.txtFormula.Size = new System.Drawing.Size(153, 21);
            this.txtFormula.TabIndex = 8;
            // 
            // lbFormula
            // 
            this.lbFormula.AutoSize = true;
            this.lbFormula.Location = new System.Drawing.Point(14, 147);
            this.lbFormula.Name = "lbFormula";
            this.lbFormula.Size = new System.Drawing.Size(41, 12);
            this.lbFormula.TabIndex = 15;
            this.lbFormula.Text = "公式：";
            // 
            // lbResult
            // 
            this.lbResult.AutoSize = true;
            this.lbResult.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbResult.Location = new System.Drawing.Point(52, 116);
            this.lbResult.Name = "lbResult";
            this.lbResult.Size = new System.Drawing.Size(55, 16);
            this.lbResult.TabIndex = 26;
            this.lbResult.Text = "结果：";
            // 
            // lbResultTag
            // 
            this.lbResultTag.AutoSize = true;
            this.lbResultTag.Location = new System.Drawing.Point(14, 117);
            this.lbResultTag.Name = "lbResultTag";
            this.lbResultTag.Size = new System.Drawing.Size(41, 12);
            this.lbResultTag.TabIndex = 27;
            this.lbResultTag.Text = "结果：";
            // 
            // txtResult
            // 
            this.txtResult.Location = new System.Drawing.Point(248, 31);
            this.txtResult.Name = "txtResult";
            this.txtResult.Size = new System.Drawing.Size(54, 21);
            this.txtResult.TabIndex = 9;
            // 
            // ucModel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lbResult);
            this.Controls.Add(this.lbResultTag);
            this.Controls.Add(this.pnlModel);
            this.Controls.Add(this.lbFormula);
            this.Controls.Add(this.txtFormula);
            this.Name = "ucModel";
            this.Size = new System.Drawing.Size(375, 289);
            this.pnlModel.ResumeLayout(false);
            this.pnlModel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
