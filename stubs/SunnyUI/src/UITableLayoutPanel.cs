// Stand-in for SunnyUI's UITableLayoutPanel (SunnyUI is not served on NuGet for this build): a plain
// WinForms TableLayoutPanel that keeps the members the code sets.
using System.Windows.Forms;

namespace Sunny.UI
{
    public partial class UITableLayoutPanel : TableLayoutPanel
    {
        public string TagString { get; set; }
    }
}
