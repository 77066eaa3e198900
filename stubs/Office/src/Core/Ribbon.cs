// Stands in for Microsoft.Office.Core (office.dll, part of the Office host program, not available
// here): the ribbon callback interfaces that add-ins implement or receive; the stand-in host implements them.
namespace Microsoft.Office.Core
{
    public partial interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
        void InvalidateControlMso(string ControlID);
        void ActivateTab(string ControlID);
        void ActivateTabMso(string ControlID);
        void ActivateTabQ(string ControlID, string Namespace);
    }

    public partial interface IRibbonControl
    {
        string Id { get; }
        dynamic Context { get; }
        string Tag { get; }
    }

    public partial interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public enum MsoTriState
    {
        msoCTrue = 1,
        msoFalse = 0,
        msoTriStateMixed = -2,
        msoTriStateToggle = -3,
        msoTrue = -1
    }
}
