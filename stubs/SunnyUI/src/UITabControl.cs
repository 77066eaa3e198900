// Stand-in for SunnyUI's UITabControl (SunnyUI is not served on NuGet for this build): a plain
// WinForms TabControl that keeps the members the code sets (tab colours and tips are not drawn).
using System.Drawing;
using System.Windows.Forms;

namespace Sunny.UI
{
    public partial class UITabControl : TabControl
    {
        public object Frame { get; set; }
        public string MainPage { get; set; }
        public UIMenuStyle MenuStyle { get; set; } = UIMenuStyle.Custom;
        public UIStyle Style { get; set; } = UIStyle.Custom;
        public Color TabBackColor { get; set; }
        public Color TabSelectedColor { get; set; }
        public Color TabSelectedForeColor { get; set; }
        public Color TabSelectedHighColor { get; set; }
        public Color TabUnSelectedForeColor { get; set; }
        public Font TipsFont { get; set; }
        public Color TipsForeColor { get; set; }
        public Rectangle ZoomScaleRect { get; set; }
    }
}
