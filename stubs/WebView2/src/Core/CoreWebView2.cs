// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2, the browser core of the WebView2 SDK.
// The real one is the Edge (Chromium) runtime, which exists only on Windows. This one renders and
// runs nothing: it keeps the page address, raises the navigation events a navigation raises,
// queues what C# posts to the page (PostedMessages, read by OfficeHost and tests), answers
// ExecuteScriptAsync with "null" (no script runs), and raises WebMessageReceived when the host
// posts a message as the page would (SimulateWebMessage / SimulateWebMessageAsString).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public partial class CoreWebView2
    {
        private readonly object _gate = new object();
        private readonly List<string> _postedMessages = new List<string>();
        private readonly List<string> _documentCreatedScripts = new List<string>();
        private readonly Dictionary<string, string> _virtualHosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> _hostObjects = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly SynchronizationContext _uiContext;
        private ulong _navigationId;
        private string _source = "about:blank";

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
            _uiContext = SynchronizationContext.Current;
        }

        internal CoreWebView2Environment Environment { get; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        /// <summary>The address of the current page.</summary>
        public string Source
        {
            get { lock (_gate) { return _source; } }
        }

        /// <summary>Always false: no page runs, so no element is ever full screen.</summary>
        public bool ContainsFullScreenElement => false;

        /// <summary>Host side: what C# posted to the page, oldest first (JSON text, or the plain string).</summary>
        public IReadOnlyList<string> PostedMessages
        {
            get { lock (_gate) { return _postedMessages.ToArray(); } }
        }

        /// <summary>Host side: the scripts C# asked to run in each new document.</summary>
        public IReadOnlyList<string> DocumentCreatedScripts
        {
            get { lock (_gate) { return _documentCreatedScripts.ToArray(); } }
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        /// <summary>Goes to the address: NavigationStarting (may cancel), then SourceChanged and NavigationCompleted.</summary>
        public void Navigate(string uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }
            Uri parsed;
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out parsed))
            {
                throw new ArgumentException("The URI is not absolute: " + uri, nameof(uri));
            }
            StartNavigation(parsed.AbsoluteUri, PageExists(parsed));
        }

        /// <summary>Shows an HTML text as the page; its address becomes about:blank.</summary>
        public void NavigateToString(string htmlContent)
        {
            if (htmlContent == null)
            {
                throw new ArgumentNullException(nameof(htmlContent));
            }
            StartNavigation("about:blank", true);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (_gate) { _postedMessages.Add(webMessageAsJson); }
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            lock (_gate) { _postedMessages.Add(webMessageAsString); }
        }

        /// <summary>No script engine runs here, so every script answers "null" (JSON for no value).</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult("null");
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            lock (_gate)
            {
                _documentCreatedScripts.Add(javaScript);
                return Task.FromResult("script" + _documentCreatedScripts.Count);
            }
        }

        public void AddHostObjectToScript(string name, object rawObject)
        {
            lock (_gate) { _hostObjects[name] = rawObject; }
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            lock (_gate) { _virtualHosts[hostName] = folderPath; }
        }

        /// <summary>Host side: the page posts an object or value (window.chrome.webview.postMessage(obj)).</summary>
        public void SimulateWebMessage(string webMessageAsJson)
        {
            DeliverWebMessage(webMessageAsJson, null);
        }

        /// <summary>Host side: the page posts a string (window.chrome.webview.postMessage(text)).</summary>
        public void SimulateWebMessageAsString(string webMessageAsString)
        {
            DeliverWebMessage(QuoteJson(webMessageAsString), webMessageAsString);
        }

        private void DeliverWebMessage(string json, string asString)
        {
            if (!Settings.IsWebMessageEnabled)
            {
                return;
            }
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json, asString));
        }

        private void StartNavigation(string uri, bool found)
        {
            ulong id;
            lock (_gate) { id = ++_navigationId; }
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, false, id);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, id)));
                return;
            }
            bool newDocument;
            lock (_gate)
            {
                newDocument = !string.Equals(_source, uri, StringComparison.Ordinal);
                _source = uri;
            }
            // As in WebView2, the completion events arrive after Navigate returns, on the UI thread.
            Raise(() =>
            {
                SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs(newDocument));
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(found, id));
            });
        }

        private void Raise(Action action)
        {
            if (_uiContext != null)
            {
                _uiContext.Post(_ => action(), null);
            }
            else
            {
                action();
            }
        }

        /// <summary>A file page (or one under a virtual host mapped to a folder) loads only if the file exists.</summary>
        private bool PageExists(Uri uri)
        {
            if (uri.IsFile)
            {
                return File.Exists(uri.LocalPath);
            }
            string folder;
            lock (_gate)
            {
                if (!_virtualHosts.TryGetValue(uri.Host, out folder))
                {
                    return true;
                }
            }
            string relative = System.Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            return File.Exists(Path.Combine(folder, relative));
        }

        private static string QuoteJson(string text)
        {
            var sb = new System.Text.StringBuilder("\"");
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
