// Stand-in for SunnyUI's UILabel (SunnyUI is not served on NuGet for this build): a plain WinForms
// Label that keeps the members the code sets.
using System.Drawing;
using System.Windows.Forms;

namespace Sunny.UI
{
    public partial class UILabel : Label
    {
        public Rectangle ZoomScaleRect { get; set; }
    }
}
