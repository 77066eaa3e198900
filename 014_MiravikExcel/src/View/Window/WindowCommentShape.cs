/*
 * A small dialog listing fifteen comment shape names; confirming with the button, Enter or a
 * double-click stores the selected position as a one-based shape number when the form closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Miravik.Excel.View.Window
{
    /// <summary>
    /// 选择批注形状：ShapeType 为 ExcelPlus.GetCorrectShapeType 的编号（1-15）
    /// </summary>
    public class WindowCommentShape : Form
    {
        /// <summary>
        /// Order matters: a name's index plus one is the shape number returned, so reordering or
        /// inserting entries changes the numbers.
        /// </summary>
        private static readonly string[] ShapeNames =
        {
            "存储器", "折纸", "线箭头", "对话", "铭牌", "菱形", "星星", "云图",
            "椭圆", "六角形", "八边形", "圆柱体", "笑脸", "心形", "8点星"
        };

        private readonly ListBox list = new ListBox { Dock = DockStyle.Fill };

        /// <summary>选中的形状编号，未选时为 null</summary>
        public int? ShapeType { get; private set; }

        public WindowCommentShape()
        {
            Text = "批注形状";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(240, 320);
            list.Items.AddRange(ShapeNames);
            var ok = new Button { Text = "确定", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            Controls.Add(list);
            Controls.Add(ok);
            AcceptButton = ok;
            list.DoubleClick += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            FormClosing += (s, e) =>
            {
                // Only an OK close sets ShapeType, to null when no item is selected; closing any
                // other way leaves it unchanged.
                if (DialogResult == DialogResult.OK)
                    ShapeType = list.SelectedIndex >= 0 ? list.SelectedIndex + 1 : (int?)null;
            };
        }
    }
}
