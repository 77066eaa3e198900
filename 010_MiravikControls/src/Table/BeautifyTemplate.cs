/*
 * Builds a table-beautify picker as a docked three-row layout whose bottom row is a scrolling flow
 * of sixteen template thumbnails. Each thumbnail carries a hidden apply button that appears on
 * hover. Thumbnail dimensions are scaled once in the constructor by the screen factor, then
 * refitted to the panel width whenever the control resizes. Clicking an apply button passes the
 * tile's dictionary key as a string to IniTable.SetCurrentTableBeautify and, if that succeeds,
 * runs TableBeautiful.OneStepBeautiful, guarded by the isApply flag. The three spacing buttons
 * start disabled and are enabled once an apply finishes without an exception.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Miravik.Controls.Table
{
    /// <summary>
    /// 表格美化弹框
    /// </summary>
    public class BeautifyTemplate : UserControl
    {

        /// <summary>
        /// Excel应用程序
        /// </summary>
        private Microsoft.Office.Interop.Excel.Application excelApp;

        /// <summary>
        /// 表格美化
        /// </summary>
        private Miravik.Controls.Table.TableBeautiful YiJianMeiHua;

        private System.Windows.Forms.TableLayoutPanel topPanel;

        private System.Windows.Forms.Button btnTight;
        private System.Windows.Forms.Button btnMedium;
        private System.Windows.Forms.Button btnLoose;
        private System.Windows.Forms.Panel secondPanel;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel;
        /// <summary>
        /// Maps template number (1–16) to its thumbnail; the key becomes the apply button's Tag and
        /// later the template id string.
        /// </summary>
        private Dictionary<int, System.Drawing.Bitmap> DictBeautifyImages;

        /// <summary>
        /// Base sizes before screen scaling; after the constructor they hold the scaled values,
        /// which AdjustImageSizes treats as the minimum tile size.
        /// </summary>
        private int imageWidth = 142;  //PictureBox宽度
        private int imageHeight = 89; //PictureBox高度

        //判断是否正在应用模板，防止连续点击多次
        private bool isApply;

        /// <summary>
        ///  处理特殊屏幕适配
        /// </summary>
        private decimal factor = 1.00m;


        public BeautifyTemplate(Microsoft.Office.Interop.Excel.Application excelApp)
        {
            this.excelApp = excelApp;

            InitializeComponent();
            this.Text = "表格美化";
            // Width ratio against a 405-unit reference; it must be computed before the two
            // AdapterSpecialScreen calls below, which read it. For example, a StandardWidth of 486
            // gives 1.2, turning 142×89 into 171×107.
            factor = new decimal(Local.StandardWidth) / 405;
            imageWidth = AdapterSpecialScreen(imageWidth);
            imageHeight = AdapterSpecialScreen(imageHeight);

            DictBeautifyImages = new Dictionary<int, System.Drawing.Bitmap>
            {
                {1,Properties.Resources.TableBeautiful1 },
                {2,Properties.Resources.TableBeautiful2 },
                {3,Properties.Resources.TableBeautiful3 },
                {4,Properties.Resources.TableBeautiful4 },
                {5,Properties.Resources.TableBeautiful5 },
                {6,Properties.Resources.TableBeautiful6 },
                {7,Properties.Resources.TableBeautiful7 },
                {8,Properties.Resources.TableBeautiful8 },
                {9,Properties.Resources.TableBeautiful9 },
                {10,Properties.Resources.TableBeautiful10 },
                {11,Properties.Resources.TableBeautiful11 },
                {12,Properties.Resources.TableBeautiful12 },
                {13,Properties.Resources.TableBeautiful13 },
                {14,Properties.Resources.TableBeautiful14 },
                {15,Properties.Resources.TableBeautiful15 },
                {16,Properties.Resources.TableBeautiful16 },
            };



            // Row 0 holds topPanel at 10px, row 1 the "主题：" label panel at 20px, and row 2 the
            // thumbnail flow filling the remaining height.
            tableLayoutPanel = new TableLayoutPanel();
            tableLayoutPanel.ColumnCount = 1;
            tableLayoutPanel.RowCount = 3;
            tableLayoutPanel.Margin = new Padding(0);
            tableLayoutPanel.Padding = new Padding(0);
            tableLayoutPanel.Dock = DockStyle.Fill;

            topPanel = new System.Windows.Forms.TableLayoutPanel();

            topPanel.Dock = System.Windows.Forms.DockStyle.Fill;

            topPanel.ColumnCount = 3;
            topPanel.RowCount = 1;



             btnTight = new System.Windows.Forms.Button { Text = "紧凑", Width = 80 ,Enabled=false};
            btnTight.Click += btnTight_Click;

             btnMedium = new System.Windows.Forms.Button { Text = "适中", Width = 80,Enabled=false };
            btnMedium.Click += btnMedium_Click;
             btnLoose = new System.Windows.Forms.Button { Text = "宽松", Width = 80,Enabled=false };
            btnLoose.Click += btnLoose_Click;

            //第一行添加样式

            tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 10));

            tableLayoutPanel.Controls.Add(topPanel, 0, 0);
            secondPanel = new Panel();
            secondPanel.Dock = DockStyle.Fill;
            secondPanel.Margin = new Padding(6,0,6,0);
            secondPanel.Controls.Add(new System.Windows.Forms.Label { Text = "主题：", AutoSize=true, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
            secondPanel.Margin = new Padding(6, 0, 6, 0);
            tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20));
            tableLayoutPanel.Controls.Add(secondPanel, 0, 1);

            flowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            flowLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;

            // AutoScroll lets the wrapped tiles scroll vertically when there are more rows than
            // fit.
            flowLayoutPanel.AutoScroll = true;
            tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100));

            tableLayoutPanel.Margin = new Padding(0);

            flowLayoutPanel.Padding = new Padding(0);
            tableLayoutPanel.Margin = new Padding(0);

             tableLayoutPanel.HorizontalScroll.Visible = false;
            tableLayoutPanel.Controls.Add(flowLayoutPanel, 0, 2);

            this.Controls.Add(tableLayoutPanel);

            // Must run after flowLayoutPanel exists and the image sizes are scaled, because
            // LoadImages builds the tiles from both.
            LoadImages();

        }

        /// <summary>
        /// Rebuilds the flow panel from scratch: it clears existing tiles, then for each dictionary
        /// entry creates a stretched PictureBox with an embedded hidden button tagged with the
        /// entry key, wires the hover handlers, and finally calls AdjustImageSizes so the tiles fit
        /// the current width.
        /// </summary>
        private void LoadImages()
        {
            if (DictBeautifyImages == null) return;

            flowLayoutPanel.Controls.Clear();

            foreach (var item in DictBeautifyImages)
            {
                System.Windows.Forms.PictureBox pictureBox = new System.Windows.Forms.PictureBox();
                pictureBox.Size = new System.Drawing.Size(imageWidth, imageHeight);
                pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;


                // If the assignment throws, the message is shown and the tile is still added, just
                // without an image.
                try
                {
                    pictureBox.Image = item.Value;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("无法加载图片: " + ex.Message);
                }

                // 创建按钮
                System.Windows.Forms.Button btnReference = new System.Windows.Forms.Button();
                btnReference.Text = "立即应用";
                btnReference.Size = new System.Drawing.Size(80, 30);
                btnReference.BackColor = System.Drawing.Color.WhiteSmoke;
                btnReference.Visible = false; // 初始时隐藏按钮  


                // The int key; BtnReference_Click turns it back into a string such as "3" for
                // ApplyBeautify.
                btnReference.Tag = item.Key; // Set an identifier or any additional information
                btnReference.Click += BtnReference_Click;

                // 设置按钮的位置
                btnReference.Location = new System.Drawing.Point((imageWidth - btnReference.Width) / 2, imageHeight - btnReference.Height - 10);

                // 将按钮添加到PictureBox中
                pictureBox.Controls.Add(btnReference);

                var currentPictureBox = pictureBox;
                var currentButton = btnReference;

                // 当鼠标进入PictureBox时显示按钮
                pictureBox.MouseEnter += (object sender, EventArgs e) =>
                {

                    var temp = sender as System.Windows.Forms.Button;
                    // Hides any apply buttons still visible so that, after the next line, only the
                    // hovered tile shows one.
                    HideAllButtonsExcept(temp); // 隐藏其他按钮


                    btnReference.Visible = true;
                };

                // 当鼠标离开PictureBox时隐藏按钮
                pictureBox.MouseLeave += (sender, e) =>
                {
                    // 只有当鼠标离开按钮时才隐藏按钮
                    if (!currentButton.Bounds.Contains(
                        currentPictureBox.PointToClient(Control.MousePosition)))
                    {
                        // Moving onto the embedded button also raises the picture box's
                        // MouseLeave, so the button is hidden only when the cursor, in tile client
                        // coordinates, lies outside the button's bounds.
                        currentButton.Visible = false;
                    }
                };

                // 当鼠标进入按钮时显示按钮
                btnReference.MouseEnter += (sender, e) =>
                {
                    // Keeps the button visible while it is hovered, covering the case where the
                    // tile's MouseLeave fired on entering it.
                    currentButton.Visible = true;
                };

                // 当鼠标离开按钮时隐藏按钮
                btnReference.MouseLeave += (sender, e) =>
                {
                    // Tests the cursor, converted to the tile's client coordinates, against the
                    // tile's Bounds rectangle; the button is hidden only when that test fails.
                    if (!currentPictureBox.Bounds.Contains(
                        currentPictureBox.PointToClient(Control.MousePosition)))
                    {
                        currentButton.Visible = false;
                    }
                };



                flowLayoutPanel.Controls.Add(pictureBox);
            }
            AdjustImageSizes();
        }
        /// <summary>
        /// Scales value by factor and rounds any fractional part up, so 89 × 1.2 = 106.8 returns
        /// 107, while an exact product such as 142 × 1.0 returns 142 unchanged. It is also used for
        /// the 37-unit margin in AdjustImageSizes.
        /// </summary>
        public int AdapterSpecialScreen(decimal value)
        {
            var nowValue = value * factor;
            var temp = (int)nowValue;
            if ((nowValue - Math.Floor(nowValue)) > 0) return temp + 1;
            return (int)temp;
        }

        /// <summary>
        /// Spreads the panel's spare width across the tiles of one row. Columns are counted as
        /// clientWidth / (imageWidth + 8), and the remainder is divided equally and added to each
        /// tile, with height kept in proportion. Example with 142×89 tiles and a 500px usable
        /// width: 3 columns, remainder 50, 50/3 = 16, so each tile becomes 166 wide and 89×166/142
        /// = 104 high. Sizes are always derived from the unchanged imageWidth and imageHeight, so
        /// repeated resizes do not accumulate.
        /// </summary>
        private void AdjustImageSizes()
        {
            // Resize is wired in InitializeComponent, before the constructor creates
            // flowLayoutPanel, so this handler can run while it is still null.
            if (flowLayoutPanel == null) return;


            int scrollBarWidth = SystemInformation.VerticalScrollBarWidth;

            int clientWidth = flowLayoutPanel.ClientSize.Width - AdapterSpecialScreen(37);

            int rma = clientWidth / (imageWidth + 8);
            int adjustedWidth = 0;
            int adjustedHeight = 0;
            // When the width is less than one tile plus spacing, the scaled base size is kept
            // instead of dividing by zero.
            if (rma == 0)
            {
                adjustedWidth = imageWidth;
                adjustedHeight = imageHeight;
            }
            else
            {
                // The 8px spacing is folded into the tile width itself, so a tile is at least
                // imageWidth + 8 wide whenever one or more columns fit.
                adjustedWidth = imageWidth + 8 + clientWidth % (imageWidth + 8) / rma;
                adjustedHeight = imageHeight * adjustedWidth / imageWidth;
            }


            foreach (System.Windows.Forms.Control control in flowLayoutPanel.Controls)
            {
                if (control is System.Windows.Forms.PictureBox pictureBox)
                {
                    pictureBox.Width = adjustedWidth;
                    pictureBox.Height = adjustedHeight;

                    foreach (System.Windows.Forms.Control child in pictureBox.Controls)
                    {
                        if (child is System.Windows.Forms.Button btnReference)
                        {
                            // 设置按钮的位置
                            btnReference.Location = new System.Drawing.Point((adjustedWidth - btnReference.Width) / 2, adjustedHeight - btnReference.Height - 10);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 应用所点击的模板
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnReference_Click(object sender, EventArgs e)
        {
            // Acts only on a button that carries a Tag, and ignores clicks while isApply shows an
            // apply still in progress.
            var temp = sender as System.Windows.Forms.Button;
            if (temp != null && temp.Tag != null && !isApply)
            {
                ApplyBeautify(temp.Tag.ToString());
            }
        }



        /// <summary>
        /// An empty or null key reapplies beautification with the current settings; otherwise the
        /// key is first stored as the current template, and beautification runs only if that
        /// succeeds. The TableBeautiful instance is created on first use and reused afterward.
        /// </summary>
        private void ApplyBeautify(string key)
        {
            isApply = true;
            if (YiJianMeiHua == null) YiJianMeiHua = new TableBeautiful();


            try
            {



                if (!string.IsNullOrEmpty(key))
                {
                    //修改主题样式
                    if (IniTable.SetCurrentTableBeautify(key))
                    {
                        YiJianMeiHua.OneStepBeautiful(true);
                    }
                    else
                    {
                        // On a failed template switch the message is shown, but the spacing
                        // buttons below are still enabled and isApply is cleared.
                        MessageBox.Show("应用模板失败！");
                    }
                }
                else
                {
                    YiJianMeiHua.OneStepBeautiful(true);
                }
                // Reached after any outcome without an exception, so the spacing buttons become
                // usable after the first apply attempt.
                btnTight.Enabled = true;
                btnMedium.Enabled = true;
                btnLoose.Enabled = true;
                isApply = false;
            }
            catch (Exception ex)
            {
                // Errors are logged rather than shown; isApply is cleared so a new apply can be
                // tried, but the spacing buttons keep their previous Enabled state.
                LogHelper.Error($"表格美化 异常：{ex.Message}");
                LogHelper.Error(ex.StackTrace.ToString());
                isApply = false;
            }

        }

        private void btnTight_Click(object sender, EventArgs e)
        {
            MessageBox.Show("开发中...");
        }

        private void btnMedium_Click(object sender, EventArgs e)
        {
            MessageBox.Show("开发中...");
        }

        private void btnLoose_Click(object sender, EventArgs e)
        {
            MessageBox.Show("开发中...");
        }

        /// <summary>
        /// 隐藏除当前按钮外的所有按钮
        /// </summary>
        /// <param name="currentButton"></param>
        private void HideAllButtonsExcept(System.Windows.Forms.Button currentButton)
        {
            // Walks every tile's children and hides each Button that is not the given one; passing
            // null hides them all.
            foreach (System.Windows.Forms.Control control in flowLayoutPanel.Controls)
            {
                if (control is System.Windows.Forms.PictureBox pictureBox)
                {
                    foreach (System.Windows.Forms.Control child in pictureBox.Controls)
                    {
                        if (child is System.Windows.Forms.Button btnReference)
                        {
                            if (btnReference != currentButton)
                                btnReference.Visible = false;
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Only names the control and wires Resize to refit the tiles; the constructor builds every
        /// other control in code afterwards.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Name = "BeautifyTemplate";
            this.Resize += new System.EventHandler(this.BeautifyTemplate_Resize);
            this.ResumeLayout(false);

        }

        private void BeautifyTemplate_Resize(object sender, EventArgs e)
        {
            AdjustImageSizes();
        }
    }
}
