/*
 * Shows a white placeholder that fills its parent, with a "正在加载……" label centered in a single-cell
 * TableLayoutPanel. The constructor applies the designer settings first, then builds the label and
 * its container in InitializeControl2.
 */
using Miravik.Common;
using System.Windows.Forms;

namespace Miravik.Controls.Template
{
    /// <summary>
    /// 模板的空白用户控件
    /// </summary>
    public class BlankUserControl : UserControl
    {
        private Label loadingLabel;
        private System.ComponentModel.IContainer components;

        public BlankUserControl()
        {
            this.InitializeComponent();
            this.BackColor = System.Drawing.Color.White;
            this.Dock = System.Windows.Forms.DockStyle.Fill;
            InitializeControl2();
        }
        private void InitializeControl2()
        {
            // 将窗体的Dock属性设置为填充整个父容器
            this.Dock = DockStyle.Fill;

            // 创建一个Label控件用于显示文本
            loadingLabel = new Label();
            loadingLabel.Text = "正在加载……";
            loadingLabel.AutoSize = true;
            loadingLabel.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));

            // 创建一个TableLayoutPanel作为容器
            TableLayoutPanel container = new TableLayoutPanel();
            container.Dock = DockStyle.Fill;
            container.ColumnCount = 1;
            container.RowCount = 1;

            // 设置列和行的样式
            container.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            container.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // 将Label添加到TableLayoutPanel中
            container.Controls.Add(loadingLabel, 0, 0);
            container.SetCellPosition(loadingLabel, new TableLayoutPanelCellPosition(0, 0));
            container.SetColumnSpan(loadingLabel, 1);
            container.SetRowSpan(loadingLabel, 1);

            // 设置背景为白色，
            container.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
            container.BackColor = System.Drawing.Color.White;
            // FixedSize keeps the panel at exactly one cell, so adding a second control throws
            // instead of growing a new row.
            container.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            // 将Label在其单元格中居中
            loadingLabel.Anchor = AnchorStyles.None;

            // 将TableLayoutPanel添加到Form中
            this.Controls.Add(container);

        }

        /// <summary>
        /// Disposes the components container when managed resources are being released, then lets
        /// the base class release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(18F, 36F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "BlankUserControl";
            this.ResumeLayout(false);
        }
    }
}
