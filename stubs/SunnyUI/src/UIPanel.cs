// Stand-in for SunnyUI's UIPanel (SunnyUI is not served on NuGet for this build): a plain WinForms
// Panel that keeps the members the code sets; the fill colour is the back colour. No themed drawing.
using System.Drawing;
using System.Windows.Forms;

namespace Sunny.UI
{
    public partial class UIPanel : Panel
    {
        public Color FillColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        public Color RectColor { get; set; }

        public UIStyle Style { get; set; } = UIStyle.Custom;

        public ContentAlignment TextAlignment { get; set; } = ContentAlignment.MiddleCenter;

        public Rectangle ZoomScaleRect { get; set; }
    }
}
