/*
 * Opens one WebView2 window for the engineering model library page and limits what that page may
 * do. EngineeringModelPolicy works out the page address, from the unified account center when it
 * yields an auth base and otherwise from a fixed fallback that is used only when no account center
 * is configured. It also decides whether a URI is that page and rebuilds preference JSON into four
 * fixed keys. EngineeringModelWindow.Show either brings back the open window or prepares the
 * address and builds the form, on the UI dispatcher when an await happened first. Each form gets
 * its own ModelSession, which wires WebView2 events in AttachCore and answers the two preference
 * messages; closing the form disposes the session, and FormClosed clears the shared _window field.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Controls;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
    /// <summary>工程模型页面的地址校验与偏好清洗。</summary>
    public static class EngineeringModelPolicy
    {
        /// <summary>
        /// The only two message actions the page may send; IsPreferencesAction and both session
        /// checks accept nothing else.
        /// </summary>
        public const string GET_PREFERENCES = "EngineeringModelGetPreferences";
        public const string SAVE_PREFERENCES = "EngineeringModelSavePreferences";

        /// <summary>
        /// Evaluated on every read, so it follows configuration changes. When an account center is
        /// configured but no auth base can be obtained, it throws instead of falling back, so a
        /// broken setup never silently points at the fallback address.
        /// </summary>
        public static string MODEL_LIBRARY_URL
        {
            get
            {
                Uri authBase;
                if (BrowserIdentityHandoff.TryGetAuthBase(out authBase))
                {
                    return BrowserIdentityPolicy.GetBusinessPageUri(authBase, "apps/models/index.html").AbsoluteUri;
                }
                if (BrowserIdentityPolicy.IsAccountCenterConfigured)
                {
                    throw new InvalidOperationException("统一账号中心配置无效，请检查客户端设置。");
                }
                return "http://models.example:88/ModelLibrary/";
            }
        }

        /// <summary>
        /// Parses MODEL_LIBRARY_URL on each access and so passes on the same
        /// InvalidOperationException; IsOwnPage catches it.
        /// </summary>
        private static Uri ModelLibraryAddress
        {
            get { return new Uri(MODEL_LIBRARY_URL); }
        }

        /// <summary>
        /// Cheap rejections come before parsing: null, empty, over 2048 characters, any backslash,
        /// or not an absolute URI. A match then needs the same scheme, port and IDN host (host
        /// compared case-insensitively), no user info, a query that IsViewerQuery accepts, and the
        /// same normalized path. The fragment is never compared.
        /// </summary>
        public static bool IsOwnPage(string source)
        {
            Uri actual;
            if (string.IsNullOrEmpty(source) || source.Length > 2048 || source.IndexOf('\\') >= 0 || !Uri.TryCreate(source, UriKind.Absolute, out actual))
            {
                return false;
            }
            Uri expected;
            // If the address cannot be resolved, no URI counts as the model page, so every
            // navigation is cancelled and every message is refused.
            try { expected = ModelLibraryAddress; }
            catch (InvalidOperationException) { return false; }
            return actual.Scheme == expected.Scheme && actual.Port == expected.Port && actual.IdnHost.Equals(expected.IdnHost, StringComparison.OrdinalIgnoreCase) &&
                   string.IsNullOrEmpty(actual.UserInfo) && IsViewerQuery(actual.Query) && PagePath(actual) == PagePath(expected);
        }

        /// <summary>
        /// Accepts an empty query, or parts in any order made of at most one exact "embed=1" and at
        /// most one "model=" whose value is a lowercase letter followed by up to 99 lowercase
        /// letters, digits, underscores or hyphens. For example "?model=bridge_01&amp;embed=1"
        /// passes. "?embed=1&amp;embed=1" fails because the second part is neither a first embed
        /// nor a model. A trailing "&amp;" leaves an empty part, which also fails.
        /// </summary>
        private static bool IsViewerQuery(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return true;
            }
            bool embed = false;
            bool model = false;
            // Query keeps its leading '?', which Substring(1) drops before splitting.
            foreach (string part in query.Substring(1).Split('&'))
            {
                if (part == "embed=1" && !embed)
                {
                    embed = true;
                }
                else if (!model && part.StartsWith("model=", StringComparison.Ordinal) &&
                         Regex.IsMatch(part.Substring(6), @"\A[a-z][a-z0-9_-]{0,99}\z", RegexOptions.CultureInvariant))
                {
                    model = true;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Normalizes so that a folder URL, its index.html and the same path without a trailing
        /// slash compare equal. "/ModelLibrary/index.html" becomes "/ModelLibrary/",
        /// "/ModelLibrary" becomes "/ModelLibrary/", and "/a/view.html" stays as it is. IsOwnPage
        /// compares the results ordinally, so case differences in the path do not match.
        /// </summary>
        private static string PagePath(Uri uri)
        {
            string path = uri.AbsolutePath;
            if (path.EndsWith("/index.html", StringComparison.Ordinal))
            {
                path = path.Substring(0, path.Length - "index.html".Length);
            }
            // Looks for a dot only in the last segment, after the final '/'; a segment without one
            // is treated as a folder and gets a slash.
            if (!path.EndsWith("/", StringComparison.Ordinal) && path.IndexOf('.', path.LastIndexOf('/') + 1) < 0)
            {
                path += "/";
            }
            return path;
        }

        public static bool IsPreferencesAction(string action)
        {
            return action == GET_PREFERENCES || action == SAVE_PREFERENCES;
        }

        /// <summary>
        /// Builds a new object rather than filtering the input, so unknown keys can never pass
        /// through. theme is "dark" only for the exact JSON string "dark" and "light" for anything
        /// else. Null input gives light and three false flags.
        /// </summary>
        public static JObject CleanPreferences(JObject input)
        {
            input = input ?? new JObject();
            JObject clean = new JObject();
            clean["theme"] = input["theme"] != null && input["theme"].Type == JTokenType.String &&
                             (string)input["theme"] == "dark" ? "dark" : "light";
            clean["labels"] = ReadBoolean(input, "labels");
            clean["grid"] = ReadBoolean(input, "grid");
            clean["ground"] = ReadBoolean(input, "ground");
            return clean;
        }

        /// <summary>
        /// Only a real JSON boolean counts; the string "true" or the number 1 reads as false, as
        /// does a missing key.
        /// </summary>
        private static bool ReadBoolean(JObject input, string name)
        {
            return input[name] != null && input[name].Type == JTokenType.Boolean && (bool)input[name];
        }
    }

    /// <summary>
    /// Static state shared by every call to Show: at most one tracked window, plus the flag that
    /// blocks overlapping opens.
    /// </summary>
    public static class EngineeringModelWindow
    {
        private static WebViewForm _window;
        /// <summary>
        /// Set just before the first possible await and cleared in finally, so a second Show during
        /// preparation returns at once. The reuse path never sets it.
        /// </summary>
        private static bool _opening;

        /// <summary>
        /// async void, so nothing above can observe failures; every exception is caught here and
        /// ends in a log entry and, where a UI thread is reachable, an error box.
        /// </summary>
        public static async void Show(Func<string> loadPreferences, Action<string> savePreferences)
        {
            if (_opening)
            {
                return;
            }
            // Captured before any await because ConfigureAwait(false) may resume on a pool thread,
            // and the form must be created on this control's thread.
            Control dispatcher = WindowTask.UiInvoker;
            try
            {
                // An existing window is restored from minimized and focused; no new session or
                // navigation is created.
                if (_window != null && !_window.IsDisposed)
                {
                    if (_window.WindowState == FormWindowState.Minimized)
                    {
                        _window.WindowState = FormWindowState.Normal;
                    }
                    _window.Show();
                    _window.BringToFront();
                    _window.Activate();
                    return;
                }
                _opening = true;
                // Can throw when an account center is configured but invalid; the catch below
                // turns that into the error message.
                string launchUrl = EngineeringModelPolicy.MODEL_LIBRARY_URL;
                Uri authBase;
                bool unified = BrowserIdentityHandoff.TryGetAuthBase(out authBase);
                if (unified)
                {
                    // Checked before the handoff await because the form is later marshalled to
                    // this dispatcher; failing here avoids waiting on a host that cannot show
                    // anything.
                    if (dispatcher == null || dispatcher.IsDisposed || !dispatcher.IsHandleCreated)
                    {
                        throw new InvalidOperationException("工程模型窗口宿主尚未就绪。");
                    }
                    // The prepared handoff address replaces the plain page address as the URL the
                    // window first loads.
                    BrowserIdentityLaunch launch = await BrowserIdentityHandoff.PrepareBusinessPageAsync("apps/models/index.html", true).ConfigureAwait(false);
                    launchUrl = launch.Address.AbsoluteUri;
                    Uri currentAuthBase;
                    // Configuration is read again after the await. If the auth base disappeared or
                    // now points to a different application, the open is aborted, because the
                    // session would otherwise be bound to the authBase captured before the await.
                    if (!BrowserIdentityHandoff.TryGetAuthBase(out currentAuthBase) || !BrowserIdentityPolicy.SameApplication(authBase, currentAuthBase))
                    {
                        throw new InvalidOperationException("统一账号中心配置已变化。");
                    }
                }

                // Builds one ModelSession per form. Its AcceptsMessage and AttachCore are passed
                // to the form. Form is assigned afterwards because the session needs the form only
                // later, for full-screen handling.
                Action show = delegate
                {
                    ModelSession session = new ModelSession(loadPreferences, savePreferences, authBase);
                    WebViewForm form = new WebViewForm(launchUrl, new Size(1280, 820), false, true, true, session.AcceptsMessage, session.AttachCore)
                    {
                        Text = "工程模型",
                        FormBorderStyle = FormBorderStyle.Sizable,
                        MaximizeBox = true,
                        MinimizeBox = true,
                        MinimumSize = new Size(800, 560),
                        ShowInTaskbar = true
                    };
                    // Stored before Show so that a later call finds and reuses this window.
                    _window = form;
                    session.Form = form;
                    form.RegisterHandler(session.HandleMessageAsync);
                    form.SetOnClosingCallback(delegate { session.Dispose(); });
                    // Cleared only if the field still holds this form, so a late close event from
                    // an old window cannot drop the reference to a newer one.
                    form.FormClosed += delegate
                    {
                        if (_window == form)
                        {
                            _window = null;
                        }
                    };
                    form.Show();
                };
                // Only the unified path has awaited, so only it may be off the UI thread and needs
                // marshalling; the other path is still on the calling thread and builds the form
                // directly.
                if (unified)
                {
                    await WebPageHelper.RunBusinessUiAsync(dispatcher, delegate
                    {
                        show();
                        return Task.CompletedTask;
                    }).ConfigureAwait(false);
                }
                else
                {
                    show();
                }
            }
            catch (Exception exception)
            {
                // Only the exception type name is logged, not its message.
                LogHelper.Warn("打开工程模型失败：" + exception.GetType().Name);
                // The error box goes through the dispatcher when it is usable; a failure to
                // marshal it is ignored. Without a dispatcher the box is shown directly only on an
                // STA thread, and otherwise the failure is only logged.
                if (dispatcher != null && !dispatcher.IsDisposed && dispatcher.IsHandleCreated)
                {
                    try
                    {
                        await WebPageHelper.RunBusinessUiAsync(dispatcher, delegate
                        {
                            InfoBox.ShowError("工程模型无法打开，请检查统一登录服务与网络连接。");
                            return Task.CompletedTask;
                        }).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException) { }
                }
                else if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                {
                    InfoBox.ShowError("工程模型无法打开，请检查统一登录服务与网络连接。");
                }
            }
            finally
            {
                _opening = false;
            }
        }

        /// <summary>
        /// Per-window state. _fullScreen, _normalBounds and _previousState hold the window layout
        /// saved while the page shows a full-screen element.
        /// </summary>
        private sealed class ModelSession : IDisposable
        {
            private readonly Func<string> _loadPreferences;
            private readonly Action<string> _savePreferences;
            private readonly Uri _authBase;
            private CoreWebView2 _core;
            private IDisposable _sessionBinding;
            private bool _disposed;
            private bool _fullScreen;
            private Rectangle _normalBounds;
            private FormWindowState _previousState;
            public WebViewForm Form { get; set; }

            public ModelSession(Func<string> loadPreferences, Action<string> savePreferences, Uri authBase)
            {
                _loadPreferences = loadPreferences;
                _savePreferences = savePreferences;
                _authBase = authBase;
            }

            /// <summary>
            /// Ignored after Dispose. The session binding is created only when an auth base exists.
            /// Host objects are turned off, and a single NavigationStarting handler serves both
            /// top-level and frame navigations.
            /// </summary>
            public void AttachCore(CoreWebView2 core)
            {
                if (_disposed) { return; }
                _core = core;
                if (_authBase != null) { _sessionBinding = new BusinessWebViewSessionBinding(core, _authBase); }
                core.Settings.AreHostObjectsAllowed = false;
                core.NavigationStarting += NavigationStarting;
                core.FrameNavigationStarting += NavigationStarting;
                core.NewWindowRequested += NewWindowRequested;
                core.PermissionRequested += PermissionRequested;
                core.DownloadStarting += DownloadStarting;
                core.ContainsFullScreenElementChanged += FullScreenChanged;
            }

            /// <summary>
            /// Both the message's source and the WebView's current top-level source must be the
            /// model page, and the action must be one of the two preference actions. Before
            /// AttachCore and after Dispose nothing is accepted.
            /// </summary>
            public bool AcceptsMessage(string source, string action)
            {
                return !_disposed && _core != null && EngineeringModelPolicy.IsPreferencesAction(action) &&
                       EngineeringModelPolicy.IsOwnPage(source) && EngineeringModelPolicy.IsOwnPage(_core.Source);
            }

            /// <summary>
            /// Action and id (1 to 80 characters) are checked again here, outside the try, so these
            /// rejections throw without showing the user an error box. The result is always an
            /// already completed task.
            /// </summary>
            public Task<JToken> HandleMessageAsync(string action, JObject payload, string id)
            {
                if (_disposed || string.IsNullOrEmpty(id) || id.Length > 80 || !EngineeringModelPolicy.IsPreferencesAction(action))
                {
                    throw new InvalidOperationException("不支持的工程模型消息。");
                }
                try
                {
                    JObject clean;
                    if (action == EngineeringModelPolicy.SAVE_PREFERENCES)
                    {
                        // preferences must be a JSON object; anything else becomes an
                        // ArgumentException, which the catch below logs and reports.
                        JObject raw = payload["preferences"] as JObject;
                        if (raw == null) { throw new ArgumentException("偏好格式不正确。"); }
                        clean = EngineeringModelPolicy.CleanPreferences(raw);
                        // Only the cleaned compact JSON is saved, for example
                        // {"theme":"light","labels":false,"grid":true,"ground":false}. The same
                        // cleaned object is sent back, so the page sees exactly what was stored.
                        _savePreferences(clean.ToString(Formatting.None));
                    }
                    else
                    {
                        // 已保存的 JSON 只是历史偏好缓存；忽略其中任何其他字段并重建为固定白名单。
                        string existing = _loadPreferences();
                        JObject parsed = null;
                        // Empty or whitespace input gives defaults. Input that does not parse as a
                        // JSON object (including an array) raises JsonException, which is logged
                        // before defaults are used.
                        if (!string.IsNullOrWhiteSpace(existing))
                        {
                            try { parsed = JObject.Parse(existing); }
                            catch (JsonException exception)
                            {
                                LogHelper.Warn("工程模型旧偏好格式无效，使用默认值：" + exception.Message);
                            }
                        }
                        clean = EngineeringModelPolicy.CleanPreferences(parsed);
                    }
                    // Both actions return the same shape: success, host, schemaVersion 1, and the
                    // cleaned preferences.
                    return Task.FromResult<JToken>(new JObject
                    {
                        ["success"] = true,
                        ["host"] = "MelraTec",
                        ["schemaVersion"] = 1,
                        ["preferences"] = clean
                    });
                }
                catch (Exception exception)
                {
                    // Any read or save failure is logged, shown to the user, and rethrown as a
                    // generic InvalidOperationException that keeps the original as its inner
                    // exception.
                    LogHelper.Error("工程模型偏好读写失败", exception);
                    InfoBox.ShowError("工程模型偏好未保存或无法读取：" + exception.Message);
                    throw new InvalidOperationException("工程模型偏好读写失败，请重试。", exception);
                }
            }

            /// <summary>
            /// A user-initiated jump to the user center is diverted first. After that, anything
            /// other than the model page or an account page of this session's auth base is
            /// cancelled, in the top frame and in subframes alike.
            /// </summary>
            private void NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
            {
                if (TryOpenUserCenter(e.Uri, e.IsUserInitiated))
                {
                    e.Cancel = true;
                    return;
                }
                if (!EngineeringModelPolicy.IsOwnPage(e.Uri) && !BrowserIdentityPolicy.IsAccountPage(_authBase, e.Uri))
                {
                    e.Cancel = true;
                }
            }

            /// <summary>
            /// Diverts only when the session is live, has an auth base and a core, the click came
            /// from the user, and the current page is the model page. The target must be the user
            /// center page and carry no fragment. That page opens in the separate business web
            /// view, and true makes the caller cancel the navigation.
            /// </summary>
            private bool TryOpenUserCenter(string raw, bool userInitiated)
            {
                if (_disposed || _authBase == null || _core == null || !userInitiated || !EngineeringModelPolicy.IsOwnPage(_core.Source))
                {
                    return false;
                }
                if (!BusinessWebViewPolicy.IsPage(BrowserIdentityPolicy.GetBusinessPageUri(_authBase, "user/index.html"), raw) ||
                    !string.IsNullOrEmpty(new Uri(raw).Fragment))
                {
                    return false;
                }
                WebPageHelper.ShowBusinessWebAsync("user/index.html");
                return true;
            }

            /// <summary>
            /// Handled is always set, so no popup window is ever created. The only possible effect
            /// is opening the user center.
            /// </summary>
            private void NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
            {
                e.Handled = true;
                TryOpenUserCenter(e.Uri, e.IsUserInitiated);
            }

            /// <summary>
            /// Every permission request (camera, location, notifications and so on) is denied.
            /// </summary>
            private void PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
            {
                e.State = CoreWebView2PermissionState.Deny;
            }

            /// <summary>
            /// Every download from this window is cancelled.
            /// </summary>
            private void DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
            {
                e.Cancel = true;
            }

            /// <summary>
            /// Follows the page's full-screen element. Repeated events with an unchanged state are
            /// ignored. Entering saves the window state and normal bounds, then makes the form a
            /// borderless Normal window covering its current screen. Leaving restores the border,
            /// then the bounds, then the saved state.
            /// </summary>
            private void FullScreenChanged(object sender, object args)
            {
                if (_disposed || Form == null || Form.IsDisposed)
                {
                    return;
                }
                bool next = _core.ContainsFullScreenElement;
                if (next == _fullScreen)
                {
                    return;
                }
                _fullScreen = next;
                if (next)
                {
                    _previousState = Form.WindowState;
                    // RestoreBounds is used when the window is maximized or minimized, because
                    // Bounds would then hold the maximized or minimized rectangle rather than the
                    // size to return to.
                    _normalBounds = Form.WindowState == FormWindowState.Normal ? Form.Bounds : Form.RestoreBounds;
                    // The form is set to Normal before the bounds are changed, since a maximized
                    // form would not take the screen rectangle.
                    Form.WindowState = FormWindowState.Normal;
                    Form.FormBorderStyle = FormBorderStyle.None;
                    Form.Bounds = Screen.FromControl(Form).Bounds;
                }
                else
                {
                    Form.FormBorderStyle = FormBorderStyle.Sizable;
                    Form.Bounds = _normalBounds;
                    Form.WindowState = _previousState;
                }
            }

            /// <summary>
            /// Idempotent. _core is cleared before the handlers are removed, so AcceptsMessage and
            /// TryOpenUserCenter refuse any work still in flight. Each removal is wrapped on its
            /// own because the core may already be torn down.
            /// </summary>
            public void Dispose()
            {
                if (_disposed) { return; }
                _disposed = true;
                if (_sessionBinding != null) { _sessionBinding.Dispose(); _sessionBinding = null; }
                CoreWebView2 core = _core;
                _core = null;
                if (core == null) { return; }
                TryRemoveHandler(delegate { core.NavigationStarting -= NavigationStarting; });
                TryRemoveHandler(delegate { core.FrameNavigationStarting -= NavigationStarting; });
                TryRemoveHandler(delegate { core.NewWindowRequested -= NewWindowRequested; });
                TryRemoveHandler(delegate { core.PermissionRequested -= PermissionRequested; });
                TryRemoveHandler(delegate { core.DownloadStarting -= DownloadStarting; });
                TryRemoveHandler(delegate { core.ContainsFullScreenElementChanged -= FullScreenChanged; });
            }

            /// <summary>
            /// Logs at Info level and carries on, so one failing removal does not skip the ones
            /// after it.
            /// </summary>
            private static void TryRemoveHandler(Action remove)
            {
                try
                {
                    remove();
                }
                catch (Exception exception)
                {
                    LogHelper.Info("工程模型关闭时跳过已失效的 WebView2 事件解绑：" + exception.Message);
                }
            }
        }
    }
}
