// Stand-in for SunnyUI's UIButton (SunnyUI is not served on NuGet for this build): the selected-state
// colours 010's quota browser sets; kept, not drawn.
using System.Drawing;

namespace Sunny.UI
{
    public partial class UIButton
    {
        public Color FillSelectedColor { get; set; }

        public Color RectSelectedColor { get; set; }
    }
}
