// Stand-in for SunnyUI's UIDataGridView (SunnyUI is not served on NuGet for this build): a plain
// WinForms DataGridView that keeps the members the code sets; SelectedIndex selects one row (-1: none).
using System.Drawing;
using System.Windows.Forms;

namespace Sunny.UI
{
    public partial class UIDataGridView : DataGridView
    {
        public Color RectColor { get; set; }
        public Color ScrollBarBackColor { get; set; }
        public Color ScrollBarColor { get; set; }
        public Color ScrollBarRectColor { get; set; }
        public Color StripeOddColor { get; set; }
        public UIStyle Style { get; set; } = UIStyle.Custom;
        public bool StyleCustomMode { get; set; }
        public Rectangle ZoomScaleRect { get; set; }

        public int SelectedIndex
        {
            get => CurrentRow?.Index ?? -1;
            set
            {
                ClearSelection();
                if (value >= 0 && value < Rows.Count) Rows[value].Selected = true;
            }
        }
    }
}
