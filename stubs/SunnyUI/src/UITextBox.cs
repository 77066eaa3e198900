// Stand-in for SunnyUI's UITextBox (SunnyUI is not served on NuGet for this build): a plain WinForms
// TextBox that keeps the members the code sets (button, border and scroll-bar colours are not drawn).
using System.Drawing;
using System.Windows.Forms;

namespace Sunny.UI
{
    public partial class UITextBox : TextBox
    {
        public Color ButtonFillColor { get; set; }
        public Color ButtonFillHoverColor { get; set; }
        public Color ButtonFillPressColor { get; set; }
        public Color ButtonRectColor { get; set; }
        public Color ButtonRectHoverColor { get; set; }
        public Color ButtonRectPressColor { get; set; }
        public Color FillColor2 { get; set; }
        public Color RectColor { get; set; }
        public Color ScrollBarColor { get; set; }

        public bool ShowScrollBar
        {
            get => ScrollBars != ScrollBars.None;
            set => ScrollBars = value ? ScrollBars.Vertical : ScrollBars.None;
        }

        public bool ShowText { get; set; }
        public UIStyle Style { get; set; } = UIStyle.Custom;
        public ContentAlignment TextAlignment { get; set; } = ContentAlignment.MiddleLeft;
        public string Watermark { get; set; }
        public Rectangle ZoomScaleRect { get; set; }
    }
}
