// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2Settings of the WebView2 SDK: the switches
// the callers set on the (Windows-only) browser. IsWebMessageEnabled is honoured by the stand-in
// CoreWebView2 (no page message is delivered when it is off); the others only keep their value.
namespace Microsoft.Web.WebView2.Core
{
    public partial class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;

        public bool AreDefaultContextMenusEnabled { get; set; } = true;

        public bool IsWebMessageEnabled { get; set; } = true;
    }
}
