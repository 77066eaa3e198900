// Stand-in for the event-argument types and enums of the WebView2 SDK (Microsoft.Web.WebView2.Core).
// The real browser runtime needs Windows; these plain classes carry the same members the callers
// read and set, so the page bridge and the navigation/permission/download policies run under Mono.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState
    {
        Default = 0,
        Allow = 1,
        Deny = 2
    }

    public enum CoreWebView2HostResourceAccessKind
    {
        Deny = 0,
        Allow = 1,
        DenyCors = 2
    }

    public partial class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(Exception initializationException)
        {
            InitializationException = initializationException;
        }

        public bool IsSuccess => InitializationException == null;

        public Exception InitializationException { get; }
    }

    public partial class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool isUserInitiated, ulong navigationId)
        {
            Uri = uri;
            IsUserInitiated = isUserInitiated;
            NavigationId = navigationId;
        }

        public string Uri { get; }

        public bool IsUserInitiated { get; }

        public ulong NavigationId { get; }

        public bool Cancel { get; set; }
    }

    public partial class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, ulong navigationId)
        {
            IsSuccess = isSuccess;
            NavigationId = navigationId;
        }

        public bool IsSuccess { get; }

        public ulong NavigationId { get; }
    }

    public partial class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        internal CoreWebView2SourceChangedEventArgs(bool isNewDocument)
        {
            IsNewDocument = isNewDocument;
        }

        public bool IsNewDocument { get; }
    }

    public partial class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _asString;

        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson, string asString)
        {
            Source = source;
            WebMessageAsJson = webMessageAsJson;
            _asString = asString;
        }

        public string Source { get; }

        public string WebMessageAsJson { get; }

        /// <summary>As in WebView2: the text when the page posted a string, otherwise ArgumentException.</summary>
        public string TryGetWebMessageAsString()
        {
            if (_asString == null)
            {
                throw new ArgumentException("The message posted by the page is not a string.");
            }
            return _asString;
        }
    }

    // The events below are raised by a page's own actions (a link opening a window, a permission
    // prompt, a download, a right-click). No page runs here, so nothing raises them; the callers
    // subscribe and unsubscribe.
    public partial class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }

        public bool IsUserInitiated { get; internal set; }

        public bool Handled { get; set; }
    }

    public partial class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public partial class CoreWebView2DownloadOperation
    {
        public string Uri { get; internal set; }

        public string MimeType { get; internal set; }

        public ulong? TotalBytesToReceive { get; internal set; }
    }

    public partial class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }

        public string ResultFilePath { get; set; }

        public bool Cancel { get; set; }
    }

    public partial class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }
}
