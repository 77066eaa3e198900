// Stand-in for Microsoft Office's Office Core interop (a host program that cannot run here):
// a command-bar button of the classic right-click menus, only as the add-ins name it.
namespace Microsoft.Office.Core
{
    /// <summary>A command-bar button; Click is raised by the host when the user picks it.</summary>
    public partial class CommandBarButton
    {
        public string Caption { get; set; }
        public string Tag { get; set; }
        public bool Visible { get; set; } = true;

        public event _CommandBarButtonEvents_ClickEventHandler Click;

        public void Execute()
        {
            bool cancel = false;
            Click?.Invoke(this, ref cancel);
        }
    }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);
}
