/*
 * Collects the parameters for splitting a worksheet and exposes them as read-only properties that
 * the caller reads after the form closes. Two checkboxes switch which inputs are shown: rows per
 * sheet versus number of sheets, and an optional header end row. The split button validates and
 * parses the visible inputs, then sets YesOrNo to true and closes. Cancel sets YesOrNo to false.
 */
using System;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Controls.MergeTools;

namespace Miravik.Controls.MergeTools
{

    public partial class InputForm : Form
    {
        public InputForm()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Rows per output sheet; set to 0 when splitting by sheet count.
        /// </summary>
        public int TableRowsNum { get; private set; } = 0;
        public int TitleRowsNum { get; private set; } = 1;//标题行默认为1
        public int SheetNum { get; private set; } = 0;
        /// <summary>
        /// Becomes true only after the split button passes every check.
        /// </summary>
        public bool YesOrNo { get; private set; } = false;
        public bool DeleteEmptyCells { get; private set; } = false;

        /// <summary>
        /// Name prefix for output sheets; stays null when the prefix box is blank.
        /// </summary>
        public string SheetName { get; private set; }

        private void IsTitleRow_s_CheckedChanged(object sender, EventArgs e)
        {
            if (IsTitleRow_s.Checked == false)
            {
                TitleRows.Visible = false;
                label1.Visible = false;
            }
            else
            {
                TitleRows.Visible = true;
                label1.Visible = true;
                // Checking the box resets the header end row to 1 until the split button parses
                // the box.
                TitleRowsNum = 1;
            }
        }
        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
                if (checkBox1.Checked == false)
                {
                    // Blank input skips both parsing and the size check, leaving TableRowsNum at
                    // its earlier value, which is 0 at first.
                    string a = TableRows.Text.Trim();
                    if (!string.IsNullOrEmpty(a))
                    {
                        TableRowsNum = int.Parse(a);
                        // Each sheet needs the header rows plus at least two more. With
                        // TitleRowsNum 1, a value of 2 is rejected and 3 passes. TitleRowsNum is
                        // read here before the header box is parsed below.
                        if (TableRowsNum < TitleRowsNum+2)
                        {
                            MessageBox.Show("表格行数太少");
                            return;
                        }

                    }
                }
                else
                {
                    string b = textBox1.Text.Trim();
                    if (!string.IsNullOrEmpty(b))
                    {
                        SheetNum = int.Parse(b);

                    }
                    // This check also runs on blank input, so a blank box fails unless an earlier
                    // count was kept.
                    if (SheetNum < 2)
                    {
                        MessageBox.Show("拆分数量太少");
                        return;
                    }
                    TableRowsNum = 0;
                }
                if (IsTitleRow_s.Checked)
                {
                    string c = TitleRows.Text.Trim();
                    if (!string.IsNullOrEmpty(c))
                    {
                        TitleRowsNum = int.Parse(c);
                    }
                }
                if (!string.IsNullOrEmpty(textBox2.Text.Trim()))
                {
                    SheetName = textBox2.Text.Trim();
                }
                YesOrNo = true;
                Close();
            }
            catch (Exception ex)
            {
                // int.Parse throws on non-numeric or out-of-range text, and the form then stays
                // open.
                LogHelper.Info($"合并工作簿参数输入解析失败: {ex.Message}");
                // 如果转换失败，可能是因为用户输入了非数字的值 
                MessageBox.Show("请输入正确的数字");
            }

        }
        private void button2_Click(object sender, EventArgs e)
        {
            YesOrNo = false;
            Close();
        }
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox1.Checked == true)
            {
                panel1.Visible = false;
                label3.Visible = true;
                textBox1.Visible = true;
            }
            else
            {
                // Clears the count so that row mode carries no stale sheet number.
                SheetNum = 0;
                panel1.Visible = true;
                label3.Visible = false;
                textBox1.Visible = false;
            }
        }

        private void button3_Click(object sender, EventArgs e)
        {
            // The help window is shown non-modally, so the input form stays usable.
            HelpFormSplit helpForm = new HelpFormSplit();
            helpForm.Show();
        }

        private void InputForm_Load(object sender, EventArgs e)
        {

        }

        private void InputForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            button2_Click(sender,e);
        }
    }
}
