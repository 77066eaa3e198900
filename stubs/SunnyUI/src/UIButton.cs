// Stand-in for SunnyUI's UIButton (SunnyUI is not served on NuGet for this build): a plain
// WinForms Button that keeps the members the code sets and shows the fill, border and text
// colours through the Button's own flat style. No rounded drawing, no theming.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sunny.UI
{
    public partial class UIButton : Button
    {
        private Color fillColor = Color.FromArgb(80, 160, 255);
        private Color foreColor = Color.White;
        private Color foreHoverColor = Color.White;
        private Color forePressColor = Color.White;

        public UIButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 1;
            base.BackColor = fillColor;
            base.ForeColor = foreColor;
            MouseEnter += (sender, args) => base.ForeColor = foreHoverColor;
            MouseLeave += (sender, args) => base.ForeColor = foreColor;
            MouseDown += (sender, args) => base.ForeColor = forePressColor;
            MouseUp += (sender, args) => base.ForeColor = ClientRectangle.Contains(PointToClient(MousePosition)) ? foreHoverColor : foreColor;
        }

        public int Radius { get; set; } = 5;

        /// <summary>
        /// Only stored here, so setting it applies no theme colours, unlike SunnyUI, where choosing
        /// a style recolours the button.
        /// </summary>
        public UIStyle Style { get; set; } = UIStyle.Custom;

        public Color FillColor
        {
            get => fillColor;
            set { fillColor = value; base.BackColor = value; }
        }

        public Color FillColor2 { get; set; }

        public Color FillHoverColor
        {
            get => FlatAppearance.MouseOverBackColor;
            set => FlatAppearance.MouseOverBackColor = value;
        }

        public Color FillPressColor
        {
            get => FlatAppearance.MouseDownBackColor;
            set => FlatAppearance.MouseDownBackColor = value;
        }

        public Color RectColor
        {
            get => FlatAppearance.BorderColor;
            set => FlatAppearance.BorderColor = value;
        }

        /// <summary>
        /// Kept but never applied: the border stays RectColor on hover and press, whereas SunnyUI
        /// draws it in RectHoverColor and RectPressColor.
        /// </summary>
        public Color RectHoverColor { get; set; }

        public Color RectPressColor { get; set; }

        public override Color ForeColor
        {
            get => foreColor;
            set { foreColor = value; base.ForeColor = value; }
        }

        public Color ForeHoverColor
        {
            get => foreHoverColor;
            set => foreHoverColor = value;
        }

        public Color ForePressColor
        {
            get => forePressColor;
            set => forePressColor = value;
        }

        public Font TipsFont { get; set; }

        public Rectangle ZoomScaleRect { get; set; }
    }
}
