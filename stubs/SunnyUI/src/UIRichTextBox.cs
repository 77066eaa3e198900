// Stand-in for SunnyUI's UIRichTextBox (SunnyUI is not served on NuGet for this build): a plain
// WinForms RichTextBox that keeps the members the code sets; the fill colour is the back colour.
using System.Drawing;
using System.Windows.Forms;

namespace Sunny.UI
{
    public partial class UIRichTextBox : RichTextBox
    {
        public Color FillColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        public bool ShowText { get; set; }

        public ContentAlignment TextAlignment { get; set; } = ContentAlignment.MiddleCenter;

        public Rectangle ZoomScaleRect { get; set; }
    }
}
