// Stand-in for SunnyUI's UITreeView (SunnyUI is not served on NuGet for this build): a plain WinForms
// TreeView that keeps the members the code sets; the fill colour is the back colour.
using System.Drawing;
using System.Windows.Forms;

namespace Sunny.UI
{
    public partial class UITreeView : TreeView
    {
        public Color FillColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        public Color FillColor2 { get; set; }
        public Color RectColor { get; set; }
        public bool ShowText { get; set; }
        public UIStyle Style { get; set; } = UIStyle.Custom;
        public ContentAlignment TextAlignment { get; set; } = ContentAlignment.MiddleCenter;
        public Rectangle ZoomScaleRect { get; set; }
    }
}
