// Stand-in for SunnyUI's UIComboBox (SunnyUI is not served on NuGet for this build): a plain WinForms
// ComboBox that keeps the members the code sets; its drop-down style maps onto ComboBoxStyle.
using System.Drawing;
using System.Windows.Forms;

namespace Sunny.UI
{
    public partial class UIComboBox : ComboBox
    {
        public new UIDropDownStyle DropDownStyle
        {
            get => base.DropDownStyle == ComboBoxStyle.DropDownList ? UIDropDownStyle.DropDownList : UIDropDownStyle.DropDown;
            set => base.DropDownStyle = value == UIDropDownStyle.DropDownList ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
        }

        public Color FillColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        public Color FillColor2 { get; set; }
        public Color ItemHoverColor { get; set; }
        public Color ItemRectColor { get; set; }
        public Color ItemSelectBackColor { get; set; }
        public Color ItemSelectForeColor { get; set; }
        public Color RectColor { get; set; }
        public UIStyle Style { get; set; } = UIStyle.Custom;
        public ContentAlignment TextAlignment { get; set; } = ContentAlignment.MiddleLeft;
        public string Watermark { get; set; }
        public Rectangle ZoomScaleRect { get; set; }
    }
}
