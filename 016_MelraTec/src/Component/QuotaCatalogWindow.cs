/*
 * Opens a single shared WebView2 window over a local HTML page for browsing quota catalogs, and
 * answers each action the page posts through a per-window Session. Show either brings an existing
 * live window to the front or builds a new form, then wires in the Session's message filter, core
 * setup, async handler and closing disposal. For each request, Session picks where a catalog's
 * data comes from: a full local package, a lighter local index, or the online API. That choice
 * uses remote catalog rows and presentation settings, which are held in memory under a lock and
 * persisted through a disk cache. Downloads, installs and catalog refreshes are serialized by
 * semaphores and a lock, and closing the window cancels downloads and stops further replies to the
 * page.
 */
using System;
using MelraTec.Component;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.License;
using Miravik.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace MelraTec.Component
{
    /// <summary>
    /// 中心化定额查询窗口。
    /// </summary>
    public static class QuotaCatalogWindow
    {
        /// <summary>
        /// Guards _window, so concurrent Show calls and the FormClosed handler all see one
        /// consistent reference.
        /// </summary>
        private static readonly object WindowGate = new object();
        /// <summary>
        /// The one open window, or null. Only the FormClosed handler of that same form sets it back
        /// to null.
        /// </summary>
        private static WebViewForm _window;

        /// <summary>
        /// Opens or re-focuses the query window. The two callbacks pass through to the Session for
        /// reading and writing the layout/config JSON string. Failures are logged and shown in an
        /// error box instead of reaching the caller.
        /// </summary>
        public static void Show(Func<string> loadConfig, Action<string> saveConfig)
        {
            try
            {
                lock (WindowGate)
                {
                    // A live window is reused: it is restored from minimized, shown and focused,
                    // and the method returns without creating a second Session.
                    if (_window != null && !_window.IsDisposed)
                    {
                        if (_window.WindowState == FormWindowState.Minimized) _window.WindowState = FormWindowState.Normal;
                        _window.Show();
                        _window.BringToFront();
                        _window.Activate();
                        return;
                    }
                    // The page must sit under the plugin's CostHtml folder. A missing file throws
                    // here, and the catch below turns that into an error box.
                    var pagePath = Path.Combine(MiravikInfo.CurrentPath, "CostHtml", "QuotaCatalog.html");
                    if (!File.Exists(pagePath)) throw new FileNotFoundException("定额查询界面未随插件发布。", pagePath);
                    // Logs where the page and the two assemblies were loaded from, which helps
                    // when several installed copies could be picked up.
                    LogHelper.Warn("[QuotaCatalog] 加载目录=" + MiravikInfo.CurrentPath
                        + "；业务程序集=" + typeof(QuotaCatalogWindow).Assembly.Location
                        + "；授权程序集=" + typeof(SecureStorageSQLite).Assembly.Location);
                    // The Session is built before the form because the form constructor needs its
                    // AcceptsMessage filter and AttachCore hook. The file URI built from pagePath
                    // resolves to the same full path that IsOwnPage later compares against.
                    var session = new Session(pagePath, loadConfig, saveConfig);
                    var form = new WebViewForm(
                        new Uri(pagePath).AbsoluteUri,
                        new Size(1390, 850),
                        false,
                        true,
                        true,
                        session.AcceptsMessage,
                        session.AttachCore)
                    {
                        Text = "易造价 · 定额查询",
                        FormBorderStyle = FormBorderStyle.Sizable,
                        MinimumSize = new Size(760, 540),
                        MaximizeBox = true,
                        MinimizeBox = true,
                        ShowInTaskbar = true
                    };
                    // Assigned while WindowGate is still held, so a concurrent Show waits and then
                    // finds this form instead of building another one.
                    _window = form;
                    // The Session needs the form to push replies and progress. It is set before
                    // the handler is registered, so no message is handled while Form is still
                    // null.
                    session.Form = form;
                    form.RegisterHandler(session.HandleAsync);
                    // Disposing the Session on closing cancels in-flight downloads and detaches
                    // the WebView2 event handlers before the form goes away.
                    form.SetOnClosingCallback(_ => session.Dispose());
                    form.FormClosed += (_, __) =>
                    {
                        // Takes the same lock as Show, so clearing the field cannot interleave
                        // with a new window being assigned.
                        lock (WindowGate)
                        {
                            // The reference check keeps a late FormClosed event from an older form
                            // from clearing a newer window that has since replaced it.
                            if (ReferenceEquals(_window, form)) _window = null;
                        }
                    };
                    form.Show();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开定额查询窗口失败", ex);
                InfoBox.ShowError("定额查询无法打开：" + ex.Message);
            }
        }

        /// <summary>
        /// Holds all per-window state: the local full-package store, the local index store, the
        /// metadata cache and the API client, plus the in-memory remote catalog view and the flags
        /// that stop work once the window closes. HandleAsync is its single entry point for page
        /// actions.
        /// </summary>
        private sealed class Session : IDisposable
        {
            /// <summary>
            /// The source a catalog is read from. None means neither local copy fits, so data can
            /// only come from the online API, and only when the user has opted in.
            /// </summary>
            private enum CatalogReadSource
            {
                None,
                Full,
                Index
            }

            private readonly string _pagePath;
            private readonly Func<string> _loadConfig;
            private readonly Action<string> _saveConfig;
            /// <summary>
            /// Store for full installed packages; it also keeps previous copies that Rollback can
            /// restore.
            /// </summary>
            private readonly QuotaLocalStore _local = new QuotaLocalStore();
            /// <summary>
            /// Store for lighter per-catalog indexes. These can answer chapters, tree items, group
            /// items and searches, but details still go online.
            /// </summary>
            private readonly QuotaLightIndexStore _index = new QuotaLightIndexStore();
            /// <summary>
            /// On-disk cache of the last remote catalog list and presentation settings, so the
            /// window can start from it before any network call.
            /// </summary>
            private readonly QuotaCatalogMetadataCache _catalogCache = new QuotaCatalogMetadataCache();
            private readonly QuotaApiClient _api = new QuotaApiClient();
            /// <summary>
            /// Allows one package download at a time. It is taken with a zero timeout, so a second
            /// request is refused at once instead of queued.
            /// </summary>
            private readonly SemaphoreSlim _downloadGate = new SemaphoreSlim(1, 1);
            /// <summary>
            /// Same single-download rule for index downloads, kept separate so one index and one
            /// package can download in parallel.
            /// </summary>
            private readonly SemaphoreSlim _indexDownloadGate = new SemaphoreSlim(1, 1);
            /// <summary>
            /// Cancelled by Dispose. Downloads and catalog synchronization observe it, so closing
            /// the window stops network work.
            /// </summary>
            private readonly CancellationTokenSource _downloadCancellation = new CancellationTokenSource();
            /// <summary>
            /// Orders installs against Dispose: an install checks the closing flags inside this
            /// lock, and Dispose marks _disposed inside it. An install therefore never starts after
            /// disposal, and disposal waits for a running install to finish.
            /// </summary>
            private readonly object _installGate = new object();
            /// <summary>
            /// Protects _hiddenCatalogs, _presentation, _remoteCatalogRows, _remoteCatalogs and
            /// _explicitOnlineCatalogs, which request threads and background refreshes read and
            /// replace.
            /// </summary>
            private readonly object _catalogGate = new object();
            private readonly object _searchCountGate = new object();
            /// <summary>
            /// Caches per-catalog hit counts for searches. The key holds catalog, source kind,
            /// version and the normalized query, so a newly installed version never reuses an old
            /// count.
            /// </summary>
            private readonly Dictionary<string, int> _searchCountCache = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Remote catalog rows keyed by catalog id, deep-cloned from the latest list.
            /// ChooseSource and ExportAsync use them to look up the current release.
            /// </summary>
            private readonly Dictionary<Guid, JObject> _remoteCatalogs = new Dictionary<Guid, JObject>();
            /// <summary>
            /// Serializes catalog synchronization. Unlike the download gates, it is awaited, so a
            /// second refresh runs after the first instead of being refused.
            /// </summary>
            private readonly SemaphoreSlim _catalogRefreshGate = new SemaphoreSlim(1, 1);
            /// <summary>
            /// Installs the bundled catalogs and indexes at most once per session. It runs when the
            /// first data action needs it, not in the constructor.
            /// </summary>
            private readonly Lazy<Task<bool>> _seedTask;
            /// <summary>
            /// Replaced as a whole under _catalogGate, never changed in place, so a reader that has
            /// the reference sees one consistent set.
            /// </summary>
            private HashSet<Guid> _hiddenCatalogs = new HashSet<Guid>();
            private JObject _presentation = new JObject();
            /// <summary>
            /// Catalogs the user may browse online: added when a request carries allowOnline, or
            /// when an all-scope online search returns rows from that catalog.
            /// </summary>
            private readonly HashSet<Guid> _explicitOnlineCatalogs = new HashSet<Guid>();
            private JArray _remoteCatalogRows = new JArray();
            /// <summary>
            /// Set from 0 to 1 with Interlocked.Exchange, so the warning about incomplete seeding
            /// appears once per session.
            /// </summary>
            private int _seedWarningShown;
            private CoreWebView2 _core;
            /// <summary>
            /// Set first in Dispose, without a lock, so running handlers stop sending messages and
            /// showing boxes as soon as closing starts.
            /// </summary>
            private volatile bool _closingRequested;
            private volatile bool _disposed;
            private bool _onlineAvailable;
            /// <summary>
            /// Set when the disk cache cannot be read. While it is set, IsCatalogHidden treats
            /// every catalog as hidden, until a successful synchronization clears it.
            /// </summary>
            private volatile bool _presentationCacheInvalid;
            /// <summary>
            /// Set on a 401/403 from the catalog service. HandleAsync then refuses all but config
            /// and catalog list actions, until a refresh succeeds.
            /// </summary>
            private volatile bool _remotePermissionDenied;

            /// <summary>
            /// The window the Session replies to. Show assigns it right after the form is built.
            /// </summary>
            internal WebViewForm Form { get; set; }

            /// <summary>
            /// Stores the normalized page path and callbacks, prepares lazy seeding, and restores
            /// the last cached remote catalog list so LoadCatalog can answer before any network
            /// call.
            /// </summary>
            internal Session(string pagePath, Func<string> loadConfig, Action<string> saveConfig)
            {
                // Normalized once so IsOwnPage can compare full paths directly.
                _pagePath = Path.GetFullPath(pagePath);
                _loadConfig = loadConfig;
                _saveConfig = saveConfig;
                QuotaRetiredCatalogs.EnsureLoaded();
                // Both seeding steps are attempted even if the first throws. The task yields true
                // only when both report success, and that decides whether the warning is shown.
                _seedTask = new Lazy<Task<bool>>(() => Task.Run(() =>
                {
                    var installed = false;
                    var indexed = false;
                    try { installed = _local.SeedBundledCatalogs(); }
                    catch (Exception ex) { LogHelper.Error("安装预置定额库失败", ex); }
                    try { indexed = _index.SeedBundledIndexes(); }
                    catch (Exception ex) { LogHelper.Error("安装预置定额目录失败", ex); }
                    return installed && indexed;
                }));
                try
                {
                    // Cached rows are restored with persist:false, so they are not written back to
                    // disk.
                    var cached = _catalogCache.Read(out var cachedPresentation);
                    RememberRemoteCatalogs(cached, cachedPresentation, persist: false);
                }
                catch (InvalidDataException)
                {
                    // Only InvalidDataException is absorbed here. Any other exception leaves the
                    // constructor and reaches Show's catch, so the window does not open.
                    _presentationCacheInvalid = true;
                }
            }

            /// <summary>
            /// Gate for incoming page messages. A message is accepted only while the Session is
            /// open, only from the page's own file URL, and only for the actions that HandleAsync
            /// dispatches.
            /// </summary>
            internal bool AcceptsMessage(string source, string action)
            {
                if (_closingRequested || _disposed || !IsOwnPage(source)) return false;
                switch (action)
                {
                    case "LoadQuotaConfig":
                    case "LoadQuotaDetail":
                    case "SaveQuotaConfig":
                    case "LoadQuotaCatalog":
                    case "ExportQuotaGroup":
                    case "RefreshQuotaCatalog":
                    case "LoadQuotaChapters":
                    case "ExportQuotaSingle":
                    case "LoadQuotaTreeItems":
                    case "DownloadQuotaIndex":
                    case "SearchQuota":
                    case "DownloadQuotaPackage":
                    case "RollbackQuotaPackage":
                    case "QuotaHelp":
                    case "QuotaFeedback":
                    case "QuotaFavorite":
                        return true;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Called once the WebView2 core exists. It disables host objects and hooks navigation,
            /// popup, permission and download events; Dispose removes these handlers.
            /// </summary>
            internal void AttachCore(CoreWebView2 core)
            {
                _core = core;
                core.Settings.AreHostObjectsAllowed = false;
                core.NavigationStarting += NavigationStarting;
                core.NewWindowRequested += NewWindowRequested;
                core.PermissionRequested += PermissionRequested;
                core.DownloadStarting += DownloadStarting;
            }

            /// <summary>
            /// True only for an absolute file URI whose full local path equals the page path,
            /// compared case-insensitively. http, https and other schemes are rejected.
            /// </summary>
            private bool IsOwnPage(string url)
            {
                return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    && uri.IsFile
                    && string.Equals(Path.GetFullPath(uri.LocalPath), _pagePath, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Cancels any navigation away from the query page, so the view cannot load other
            /// content.
            /// </summary>
            private void NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
            {
                if (!IsOwnPage(e.Uri)) e.Cancel = true;
            }

            /// <summary>
            /// Marking the request handled without supplying a new window means no popup is opened.
            /// </summary>
            private void NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
            {
                e.Handled = true;
            }

            /// <summary>
            /// Every permission prompt, such as camera or location, is denied automatically.
            /// </summary>
            private void PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
            {
                e.State = CoreWebView2PermissionState.Deny;
            }

            /// <summary>
            /// Downloads started from page content are cancelled. Package downloads go through the
            /// API client instead.
            /// </summary>
            private void DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
            {
                e.Cancel = true;
            }

            /// <summary>
            /// Single dispatcher for page actions. It checks closing, entitlement and permission
            /// state, rejects hidden catalogs, waits for seeding where data is needed, and runs the
            /// action. Errors become failure results, the reply is decorated with request
            /// identifiers and pushed to the page, and a successful catalog load starts a
            /// background refresh. The same result is also returned to the caller.
            /// </summary>
            internal async Task<JToken> HandleAsync(string action, JObject payload, string id)
            {
                if (_closingRequested || _disposed) return Result(false, "窗口已关闭。");
                JToken result;
                try
                {
                    // Config actions skip the entitlement check, so the page can restore its
                    // layout for a user without query rights.
                    if (action != "LoadQuotaConfig" && action != "SaveQuotaConfig" && !HasLocalEntitlement())
                        throw new UnauthorizedAccessException("当前账户没有有效的易造价查询权限。");
                    // After a 401/403 from the service, only config and the catalog list or
                    // refresh are allowed. A refresh is the path that can clear
                    // _remotePermissionDenied.
                    if (_remotePermissionDenied && action != "LoadQuotaConfig" && action != "SaveQuotaConfig"
                        && action != "LoadQuotaCatalog" && action != "RefreshQuotaCatalog")
                        throw new UnauthorizedAccessException("定额服务登录或查询权限已失效，请重新登录后刷新。");
                    // Runs before seeding so that a hidden or retired catalog is refused without
                    // waiting for bundled installs.
                    RejectRetiredCatalogRequest(action, payload);
                    // Data actions wait for bundled seeding to finish. Exchange returns the old
                    // flag value, so only the first caller that sees a failed seed shows the
                    // warning.
                    if (action == "LoadQuotaCatalog" || action == "RefreshQuotaCatalog" || action == "LoadQuotaChapters"
                        || action == "LoadQuotaTreeItems" || action == "SearchQuota" || action == "LoadQuotaDetail"
                        || action == "DownloadQuotaPackage" || action == "DownloadQuotaIndex"
                        || action == "RollbackQuotaPackage" || action == "ExportQuotaSingle"
                        || action == "ExportQuotaGroup")
                    {
                        var ready = await _seedTask.Value.ConfigureAwait(false);
                        if (!ready && Interlocked.Exchange(ref _seedWarningShown, 1) == 0)
                            InfoBox.ShowWarning("部分预置定额资料未能安装。已安装的定额库仍可查询，请检查易造价安装文件。");
                    }

                    switch (action)
                    {
                        case "LoadQuotaConfig": result = LoadConfig(); break;
                        case "SaveQuotaConfig": result = SaveConfig(payload); break;
                        case "LoadQuotaCatalog": result = LoadCatalog(); break;
                        case "RefreshQuotaCatalog": result = await RefreshCatalogAsync().ConfigureAwait(false); break;
                        case "LoadQuotaChapters": result = await LoadChaptersAsync(payload).ConfigureAwait(false); break;
                        case "LoadQuotaTreeItems": result = await LoadTreeItemsAsync(payload).ConfigureAwait(false); break;
                        case "SearchQuota": result = await SearchAsync(payload).ConfigureAwait(false); break;
                        case "LoadQuotaDetail": result = await LoadDetailAsync(payload).ConfigureAwait(false); break;
                        case "DownloadQuotaPackage": result = await DownloadAsync(payload).ConfigureAwait(false); break;
                        case "DownloadQuotaIndex": result = await DownloadIndexAsync(payload).ConfigureAwait(false); break;
                        case "RollbackQuotaPackage": result = Rollback(payload); break;
                        case "ExportQuotaSingle": result = await ExportAsync(payload, false).ConfigureAwait(false); break;
                        case "ExportQuotaGroup": result = await ExportAsync(payload, true).ConfigureAwait(false); break;
                        case "QuotaHelp": result = JToken.FromObject(CostCalculationHelpActions.OpenHelp("btnSearchDE", "定额查询", null)); break;
                        case "QuotaFeedback": result = JToken.FromObject(CostCalculationHelpActions.OpenFeedback("btnSearchDE", "定额查询")); break;
                        case "QuotaFavorite": result = JToken.FromObject(CostCalculationHelpActions.ToggleStar("btnSearchDE", "定额查询", "btnSearch_Click", "btnSearchDE", "QuotaCatalog.html")); break;
                        default: result = Result(false, "未知操作。"); break;
                    }
                }
                catch (OperationCanceledException) when
                    (_closingRequested && (action == "DownloadQuotaPackage" || action == "DownloadQuotaIndex"))
                {
                    result = Result(false, "窗口已关闭，下载已取消。");
                }
                catch (Exception ex)
                {
                    // All other failures are logged. The user sees an error box only while the
                    // window is still open, and the message goes back in the result.
                    LogHelper.Error("定额查询操作失败：" + action, ex);
                    if (!_closingRequested && !_disposed)
                        InfoBox.ShowError("定额查询操作失败：" + ex.Message);
                    result = Result(false, ex.Message);
                }
                // The page's requestId is echoed as an integer so it can match replies to
                // requests. Chapter and tree replies, including failure results, also get
                // catalogId and chapterId copied from the request when the handler did not set
                // them.
                if (result is JObject response && payload != null)
                {
                    if (int.TryParse(payload["requestId"]?.ToString(), out var requestId))
                        response["requestId"] = requestId;
                    if (action == "LoadQuotaChapters" && response["catalogId"] == null && payload["catalogId"] != null)
                        response["catalogId"] = payload["catalogId"].DeepClone();
                    if (action == "LoadQuotaTreeItems")
                    {
                        if (response["catalogId"] == null && payload["catalogId"] != null)
                            response["catalogId"] = payload["catalogId"].DeepClone();
                        if (response["chapterId"] == null && payload["chapterId"] != null)
                            response["chapterId"] = payload["chapterId"].DeepClone();
                    }
                }
                // SaveQuotaConfig gets no pushed reply. Every other action's result is sent as the
                // action name plus "Response" while the form is alive.
                if (!_closingRequested && !_disposed && Form != null && !Form.IsDisposed
                    && action != "SaveQuotaConfig")
                    Form.SendSafeMessage(action + "Response", result);
                // The first LoadQuotaCatalog reply comes from cached data. This refresh is not
                // awaited here, and it later sends a second LoadQuotaCatalogResponse with the same
                // requestId when the online list arrives.
                if (action == "LoadQuotaCatalog" && result is JObject catalogResult
                    && catalogResult.Value<bool?>("success") == true)
                {
                    RefreshCatalogInBackgroundAsync(payload?.Value<int?>("requestId"));
                }
                return result;
            }

            /// <summary>
            /// Local rights check. The user must be logged in, hold the query permission, not be in
            /// an unexpired experience session, and have an authority. For the three listed group
            /// codes the authority must also not have expired; any other group passes without an
            /// expiry check.
            /// </summary>
            private static bool HasLocalEntitlement()
            {
                Miravik.License.License.productKey = StorageKey.CAO;
                if (!UserSession.IsLoggedIn || !UserSession.HasPermission("易造价查询")) return false;
                bool licenseExpired;
                string statusText;
                if (UserSession.IsExperience(out licenseExpired, out statusText) && !licenseExpired)
                    return false;
                var authority = UserSession.CurrentAuthority;
                if (authority == null) return false;
                var groupCode = authority.GroupCode;
                return groupCode == "FFYH" || groupCode == "ZYYH" || groupCode == "TYYH"
                    ? authority.ExpireTime >= DateTime.Now
                    : true;
            }

            /// <summary>
            /// Refuses actions that target one catalog, including SearchQuota unless its scope is
            /// "all", when that catalog is hidden or retired. A missing or malformed catalogId
            /// throws ArgumentException from RequiredGuid. Actions not listed return with no check.
            /// </summary>
            private void RejectRetiredCatalogRequest(string action, JObject payload)
            {
                switch (action)
                {
                    case "LoadQuotaChapters":
                    case "ExportQuotaSingle":
                    case "LoadQuotaTreeItems":
                    case "DownloadQuotaIndex":
                    case "DownloadQuotaPackage":
                    case "RollbackQuotaPackage":
                    case "LoadQuotaDetail":
                    case "ExportQuotaGroup":
                    case "SearchQuota" when payload?.Value<string>("scope") != "all":
                        break;
                    default:
                        return;
                }
                if (IsCatalogHidden(RequiredGuid(payload, "catalogId")))
                    throw new InvalidOperationException("该定额库已隐藏或停用。");
            }

            /// <summary>
            /// A catalog counts as hidden if the presentation cache could not be read, if the
            /// retired list contains it, or if the latest presentation marks it hidden.
            /// </summary>
            private bool IsCatalogHidden(Guid id)
            {
                if (_presentationCacheInvalid) return true;
                if (QuotaRetiredCatalogs.Contains(id)) return true;
                lock (_catalogGate) return _hiddenCatalogs.Contains(id);
            }

            /// <summary>
            /// Returns the stored config as an object. A null callback reads as "{}", and an
            /// unparsable string yields an empty object, so this action always reports success.
            /// </summary>
            private JToken LoadConfig()
            {
                JObject config;
                try { config = JObject.Parse(_loadConfig?.Invoke() ?? "{}"); }
                catch { config = new JObject(); }
                return new JObject { ["success"] = true, ["config"] = config };
            }

            /// <summary>
            /// Rebuilds the config from known fields only before saving, so unexpected keys from
            /// the page are dropped. For example, leftWidth 900 is clamped to 650, a non-integer
            /// leftWidth falls back to 300, and topRatio 10 becomes 25. A malformed catalogId is
            /// stored as null.
            /// </summary>
            private JToken SaveConfig(JObject payload)
            {
                var config = payload?["config"] as JObject;
                if (config == null) return Result(false, "配置格式错误。");
                var scope = config.Value<string>("scope") == "all" ? "all" : "current";
                var hasCatalog = Guid.TryParse(config.Value<string>("catalogId"), out var catalogId);
                var normalized = new JObject
                {
                    ["layoutVersion"] = 3,
                    ["scope"] = scope,
                    ["catalogId"] = hasCatalog ? (JToken)catalogId.ToString("D") : JValue.CreateNull(),
                    ["showAdvanced"] = config.Value<bool?>("showAdvanced") ?? false,
                    ["includeResourceMatches"] = config.Value<bool?>("includeResourceMatches") ?? false,
                    ["leftWidth"] = BoundedInt(config, "leftWidth", 300, 180, 650),
                    ["topRatio"] = BoundedInt(config, "topRatio", 56, 25, 75)
                };
                var collapsed = config["collapsed"] as JObject;
                // Without a collapsed object the stored value is an empty object. With one, each
                // known panel flag gets its own default: components, chapterNotes and help start
                // collapsed, and the others start expanded.
                normalized["collapsed"] = collapsed == null ? new JObject() : new JObject
                {
                    new JProperty("chapters", collapsed.Value<bool?>("chapters") ?? false),
                    new JProperty("resources", collapsed.Value<bool?>("resources") ?? false),
                    new JProperty("components", collapsed.Value<bool?>("components") ?? true),
                    new JProperty("resourceCompositions", collapsed.Value<bool?>("resourceCompositions") ?? false),
                    new JProperty("chapterNotes", collapsed.Value<bool?>("chapterNotes") ?? true),
                    new JProperty("help", collapsed.Value<bool?>("help") ?? true)
                };
                _saveConfig?.Invoke(normalized.ToString(Formatting.None));
                return Result(true);
            }

            /// <summary>
            /// Builds the catalog list in priority order: remote rows first, then full local
            /// packages missing from the remote list, then catalogs that only have a previous
            /// package, then index-only catalogs. The handled set keeps each catalog id to one
            /// entry, and hidden catalogs are skipped at every stage.
            /// </summary>
            private JToken LoadCatalog()
            {
                var localRows = _local.ReadAllInstalled();
                var indexRows = _index.ReadAllInstalled();
                // localById holds the index store's rows keyed by catalog id. The last row wins if
                // an id repeats.
                var localById = new Dictionary<Guid, JObject>();
                foreach (var row in indexRows)
                {
                    if (Guid.TryParse(row.Value<string>("catalogId"), out var id)) localById[id] = row;
                }
                var previousRows = _local.ReadAllPrevious();
                JArray remoteRows;
                JObject presentation;
                lock (_catalogGate)
                {
                    // Cloned under the lock, so the loop below does not race a refresh replacing
                    // the array.
                    remoteRows = (JArray)_remoteCatalogRows.DeepClone();
                }
                var list = new JArray();
                var handled = new HashSet<Guid>();
                if (remoteRows != null)
                {
                    foreach (var row in remoteRows.OfType<JObject>())
                    {
                        if (!Guid.TryParse(row.Value<string>("catalogId"), out var id) || IsCatalogHidden(id)) continue;
                        // Each remote entry is matched to its local full package and index row to
                        // report installed revisions. Update flags are set when the remote
                        // revision is higher according to CompareRevision.
                        var local = localRows.FirstOrDefault(x => Guid.TryParse(x.Value<string>("catalogId"), out var candidate) && candidate == id);
                        localById.TryGetValue(id, out var indexedRow);
                        var canRollback = previousRows.Any(x => Guid.TryParse(x.Value<string>("catalogId"), out var previous) && previous == id);
                        var item = (JObject)row.DeepClone();
                        item["title"] = item.Value<string>("name");
                        item["hasLocal"] = local != null;
                        item["localRevision"] = local?.Value<string>("revision");
                        item["localReleaseId"] = local?.Value<string>("versionId");
                        item["hasIndex"] = indexedRow != null;
                        item["indexRevision"] = indexedRow?.Value<string>("revision");
                        item["indexReleaseId"] = indexedRow?.Value<string>("versionId");
                        // Example: remote revision "1.10.0" against index "1.9.0" compares as
                        // versions, so the index update flag is true.
                        item["indexUpdateAvailable"] = indexedRow != null
                            && CompareRevision(item.Value<string>("revision"), indexedRow.Value<string>("revision")) > 0;
                        // A null request applies ChooseSource's default preference. None is
                        // reported as "online", with the remote releaseId as the active release.
                        var selectedSource = ChooseSource(id, local, indexedRow, null);
                        item["activeSource"] = selectedSource == CatalogReadSource.Index ? "index"
                            : selectedSource == CatalogReadSource.Full ? "full" : "online";
                        item["activeReleaseId"] = selectedSource == CatalogReadSource.Index
                            ? indexedRow?.Value<string>("versionId")
                            : selectedSource == CatalogReadSource.Full ? local?.Value<string>("versionId")
                            : item.Value<string>("releaseId");
                        item["canRollback"] = canRollback;
                        // Marks a catalog whose current full package is gone but a previous one
                        // remains, so the page can offer to restore it.
                        item["needsRecovery"] = local == null && canRollback;
                        item["updateAvailable"] = local != null && CompareRevision(item.Value<string>("revision"), local.Value<string>("revision")) > 0;
                        list.Add(item);
                        handled.Add(id);
                    }
                }
                // Full local packages unknown to the remote list. Their metadata comes from the
                // local row's capitalized Name, Industry, Year and Region fields, and no update
                // can be reported without a remote revision.
                foreach (var row in localRows)
                {
                    if (!Guid.TryParse(row.Value<string>("catalogId"), out var id) || handled.Contains(id)) continue;
                    if (IsCatalogHidden(id)) continue;
                    localById.TryGetValue(id, out var indexedRow);
                    var selectedSource = ChooseSource(id, row, indexedRow, null);
                    list.Add(new JObject
                    {
                        ["catalogId"] = id.ToString("D"),
                        ["catalogCode"] = row.Value<string>("catalogCode"),
                        ["name"] = row.Value<string>("Name"),
                        ["title"] = row.Value<string>("Name"),
                        ["industry"] = row.Value<string>("Industry"),
                        ["year"] = row["Year"],
                        ["region"] = row.Value<string>("Region"),
                        ["releaseId"] = selectedSource == CatalogReadSource.Index
                            ? indexedRow.Value<string>("versionId") : row.Value<string>("versionId"),
                        ["revision"] = selectedSource == CatalogReadSource.Index
                            ? indexedRow.Value<string>("revision") : row.Value<string>("revision"),
                        ["localRevision"] = row.Value<string>("revision"),
                        ["localReleaseId"] = row.Value<string>("versionId"),
                        ["hasLocal"] = true,
                        ["updateAvailable"] = false,
                        ["hasIndex"] = indexedRow != null,
                        ["indexRevision"] = indexedRow?.Value<string>("revision"),
                        ["indexReleaseId"] = indexedRow?.Value<string>("versionId"),
                        ["indexUpdateAvailable"] = false,
                        ["activeSource"] = selectedSource == CatalogReadSource.Index ? "index" : "full",
                        ["activeReleaseId"] = selectedSource == CatalogReadSource.Index
                            ? indexedRow.Value<string>("versionId") : row.Value<string>("versionId"),
                        ["canRollback"] = previousRows.Any(x => Guid.TryParse(x.Value<string>("catalogId"), out var previous) && previous == id),
                        ["needsRecovery"] = false
                    });
                    handled.Add(id);
                }
                // Catalogs that exist only as a previous package. They are always offered for
                // rollback and flagged for recovery, and are read from the index if one exists,
                // otherwise online.
                foreach (var row in previousRows)
                {
                    if (!Guid.TryParse(row.Value<string>("catalogId"), out var id) || handled.Contains(id)) continue;
                    if (IsCatalogHidden(id)) continue;
                    localById.TryGetValue(id, out var indexedRow);
                    list.Add(new JObject
                    {
                        ["catalogId"] = id.ToString("D"),
                        ["catalogCode"] = row.Value<string>("catalogCode"),
                        ["name"] = row.Value<string>("Name"),
                        ["title"] = row.Value<string>("Name"),
                        ["industry"] = row.Value<string>("Industry"),
                        ["year"] = row["Year"],
                        ["region"] = row.Value<string>("Region"),
                        ["releaseId"] = row.Value<string>("versionId"),
                        ["revision"] = row.Value<string>("revision"),
                        ["hasLocal"] = false,
                        ["updateAvailable"] = false,
                        ["canRollback"] = true,
                        ["needsRecovery"] = true,
                        ["hasIndex"] = indexedRow != null,
                        ["indexRevision"] = indexedRow?.Value<string>("revision"),
                        ["indexReleaseId"] = indexedRow?.Value<string>("versionId"),
                        ["indexUpdateAvailable"] = false,
                        ["activeSource"] = indexedRow == null ? "online" : "index",
                        ["activeReleaseId"] = indexedRow?.Value<string>("versionId") ?? row.Value<string>("versionId")
                    });
                    handled.Add(id);
                }
                // Whatever remains is known only from an index, so it is read from the index and
                // cannot be rolled back.
                foreach (var entry in localById)
                {
                    if (handled.Contains(entry.Key) || IsCatalogHidden(entry.Key)) continue;
                    var indexedRow = entry.Value;
                    list.Add(new JObject
                    {
                        ["catalogId"] = entry.Key.ToString("D"),
                        ["catalogCode"] = indexedRow.Value<string>("catalogCode"),
                        ["name"] = indexedRow.Value<string>("Name"),
                        ["title"] = indexedRow.Value<string>("Name"),
                        ["industry"] = indexedRow.Value<string>("Industry"),
                        ["year"] = indexedRow["Year"]?.DeepClone() ?? JValue.CreateNull(),
                        ["region"] = indexedRow.Value<string>("Region"),
                        ["releaseId"] = indexedRow.Value<string>("versionId"),
                        ["revision"] = indexedRow.Value<string>("revision"),
                        ["hasLocal"] = false,
                        ["updateAvailable"] = false,
                        ["canRollback"] = false,
                        ["needsRecovery"] = false,
                        ["hasIndex"] = true,
                        ["indexRevision"] = indexedRow.Value<string>("revision"),
                        ["indexReleaseId"] = indexedRow.Value<string>("versionId"),
                        ["indexUpdateAvailable"] = false,
                        ["activeSource"] = "index",
                        ["activeReleaseId"] = indexedRow.Value<string>("versionId")
                    });
                }
                lock (_catalogGate)
                {
                    // The presentation settings are cloned under the same lock, so the page gets a
                    // copy that later refreshes cannot change.
                    presentation = (JObject)_presentation.DeepClone();
                }
                return new JObject
                {
                    ["success"] = true,
                    ["catalogs"] = list,
                    ["presentation"] = presentation,
                    ["onlineAvailable"] = _onlineAvailable
                };
            }

            /// <summary>
            /// Synchronizes with the server and then rebuilds the list, so the reply shows the
            /// fresh rows. Failures propagate to the caller.
            /// </summary>
            private async Task<JToken> RefreshCatalogAsync()
            {
                await SynchronizeCatalogAsync(_downloadCancellation.Token).ConfigureAwait(false);
                return LoadCatalog();
            }

            /// <summary>
            /// Fetches the remote catalog list and the presentation settings in parallel and
            /// commits both together. A 401/403 sets _remotePermissionDenied and is rethrown;
            /// success clears the permission and cache-invalid flags and marks the service as
            /// reachable.
            /// </summary>
            private async Task SynchronizeCatalogAsync(CancellationToken cancellationToken)
            {
                await _catalogRefreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    var catalogsTask = _api.CatalogsAsync(cancellationToken);
                    var presentationTask = _api.PresentationAsync("quota", cancellationToken);
                    try
                    {
                        await Task.WhenAll(catalogsTask, presentationTask).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Task.WhenAll surfaces only one exception. This search looks through both
                        // tasks for a 401/403 so it is rethrown even if the other task failed
                        // first, and the permission catch below then sees it.
                        var permissionDenied = new[] { catalogsTask, presentationTask }
                            .Where(task => task.IsFaulted)
                            .SelectMany(task => task.Exception.Flatten().InnerExceptions)
                            .OfType<QuotaApiException>()
                            .FirstOrDefault(error => error.StatusCode == HttpStatusCode.Unauthorized
                                || error.StatusCode == HttpStatusCode.Forbidden);
                        if (permissionDenied != null) throw permissionDenied;
                        throw;
                    }
                    // A non-array list or an invalid presentation throws before anything is
                    // stored. Cancellation is checked once more so a closing window does not
                    // persist a late result.
                    var catalogs = catalogsTask.Result as JArray;
                    var presentation = presentationTask.Result as JObject;
                    if (catalogs == null) throw new InvalidDataException("服务器返回的定额目录无效。");
                    QuotaCatalogMetadataCache.ValidatePresentation(presentation);
                    cancellationToken.ThrowIfCancellationRequested();
                    RememberRemoteCatalogs(catalogs, presentation, persist: true);
                    _presentationCacheInvalid = false;
                    _remotePermissionDenied = false;
                    _onlineAvailable = true;
                }
                catch (QuotaApiException ex) when (
                    ex.StatusCode == HttpStatusCode.Unauthorized || ex.StatusCode == HttpStatusCode.Forbidden)
                {
                    _remotePermissionDenied = true;
                    throw;
                }
                finally
                {
                    _catalogRefreshGate.Release();
                }
            }

            /// <summary>
            /// Background follow-up to LoadQuotaCatalog. When the network is unavailable or the
            /// refresh is cancelled, it only records offline state and keeps the cached list. Any
            /// other failure is logged and sent to the page as a failed LoadQuotaCatalogResponse.
            /// </summary>
            private async Task RefreshCatalogInBackgroundAsync(int? requestId)
            {
                try
                {
                    var result = (JObject)await RefreshCatalogAsync().ConfigureAwait(false);
                    if (requestId.HasValue) result["requestId"] = requestId.Value;
                    if (!_closingRequested && !_disposed && Form != null && !Form.IsDisposed)
                        Form.SendSafeMessage("LoadQuotaCatalogResponse", result);
                }
                catch (Exception ex) when (IsOnlineUnavailable(ex) || ex is OperationCanceledException)
                {
                    _onlineAvailable = false;
                    LogHelper.Warning("定额展示设置同步失败，沿用上次状态：" + ex.Message);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("定额展示设置同步失败", ex);
                    var result = Result(false, ex.Message);
                    if (requestId.HasValue) result["requestId"] = requestId.Value;
                    if (!_closingRequested && !_disposed && Form != null && !Form.IsDisposed)
                        Form.SendSafeMessage("LoadQuotaCatalogResponse", result);
                }
            }

            /// <summary>
            /// Replaces the in-memory remote view from a list and presentation. Null inputs become
            /// empty, and a non-empty presentation is validated first. Retired catalogs are
            /// removed, the result is optionally saved to disk, and then all shared state is
            /// swapped in one locked block.
            /// </summary>
            private void RememberRemoteCatalogs(JArray rows, JObject presentation, bool persist)
            {
                rows = rows ?? new JArray();
                presentation = presentation ?? new JObject();
                if (presentation.HasValues) QuotaCatalogMetadataCache.ValidatePresentation(presentation);
                // Guid.Parse throws on an item id that is not a GUID. In that case the method
                // leaves before any shared state or the disk cache changes.
                var hidden = new HashSet<Guid>(((presentation["items"] as JArray) ?? new JArray())
                    .OfType<JObject>()
                    .Where(row => row.Value<bool?>("hidden") == true)
                    .Select(row => Guid.Parse(row.Value<string>("id"))));
                var activeRows = QuotaRetiredCatalogs.Exclude(rows);

                // The disk cache is written before the in-memory swap. If saving throws, memory
                // keeps the previous view.
                if (persist) _catalogCache.Save(activeRows, presentation);
                lock (_catalogGate)
                {
                    _presentation = (JObject)presentation.DeepClone();
                    _hiddenCatalogs = hidden;
                    _remoteCatalogRows = activeRows;
                    _remoteCatalogs.Clear();
                    foreach (var row in activeRows.OfType<JObject>())
                    {
                        if (Guid.TryParse(row.Value<string>("catalogId"), out var id))
                            _remoteCatalogs[id] = (JObject)row.DeepClone();
                    }
                }
            }

            /// <summary>
            /// Returns a catalog's chapter list from the chosen source. When no local copy fits and
            /// the request lacks allowOnline, it returns an empty list flagged
            /// requiresUserSelection so the page can ask first. An allowOnline request also records
            /// the catalog as browsable online for later tree and detail calls.
            /// </summary>
            private async Task<JToken> LoadChaptersAsync(JObject payload)
            {
                var catalogId = RequiredGuid(payload, "catalogId");
                if (payload?.Value<bool?>("allowOnline") == true)
                    lock (_catalogGate) _explicitOnlineCatalogs.Add(catalogId);
                var local = _local.ReadInstalled(catalogId);
                var indexed = _index.ReadInstalled(catalogId);
                var source = ChooseSource(catalogId, local, indexed, payload);
                JArray chapters;
                if (source == CatalogReadSource.Full) chapters = _local.Chapters(catalogId);
                else if (source == CatalogReadSource.Index) chapters = _index.Chapters(catalogId);
                else
                {
                    if (payload?.Value<bool?>("allowOnline") != true)
                        return new JObject
                        {
                            ["success"] = true,
                            ["catalogId"] = catalogId.ToString("D"),
                            ["chapters"] = new JArray(),
                            ["requiresUserSelection"] = true
                        };
                    chapters = await _api.ChaptersAsync(catalogId).ConfigureAwait(false) as JArray ?? new JArray();
                    // Online chapters carry only "name", so "title" is filled in to match the
                    // shape of local rows.
                    foreach (var chapter in chapters.OfType<JObject>()) chapter["title"] = chapter.Value<string>("name");
                }
                // 编码为 internal 的章节及其全部下级章节不在树中显示。
                var hidden = new HashSet<string>(chapters.OfType<JObject>()
                    .Where(x => string.Equals(x.Value<string>("code"), "internal", StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.Value<string>("chapterId")), StringComparer.OrdinalIgnoreCase);
                // Spreads the hidden set down the tree until a pass adds nothing, so the order of
                // rows does not matter. Example: internal chapter A, B under A, and C under B
                // listed before B. The first pass adds B, the second adds C, and the third adds
                // nothing and ends the loop.
                bool added;
                do
                {
                    added = false;
                    foreach (var chapter in chapters.OfType<JObject>())
                    {
                        if (!hidden.Contains(chapter.Value<string>("parentChapterId"))) continue;
                        if (hidden.Add(chapter.Value<string>("chapterId"))) added = true;
                    }
                } while (added);
                return new JObject
                {
                    ["success"] = true,
                    ["catalogId"] = catalogId.ToString("D"),
                    ["chapters"] = new JArray(chapters.OfType<JObject>()
                        .Where(x => !hidden.Contains(x.Value<string>("chapterId"))))
                };
            }

            /// <summary>
            /// Returns one page of items for a chapter. Page index is clamped to 1..100000 and page
            /// size to 1..100. Online paging needs both the online opt-in and a releaseId in the
            /// request.
            /// </summary>
            private async Task<JToken> LoadTreeItemsAsync(JObject payload)
            {
                var catalogId = RequiredGuid(payload, "catalogId");
                var chapterId = RequiredGuid(payload, "chapterId");
                var pageIndex = BoundedInt(payload, "pageIndex", 1, 1, 100000);
                var pageSize = BoundedInt(payload, "pageSize", 50, 1, 100);
                var local = _local.ReadInstalled(catalogId);
                var indexed = _index.ReadInstalled(catalogId);
                var source = ChooseSource(catalogId, local, indexed, payload);
                JObject response;
                if (source == CatalogReadSource.Full)
                    response = _local.ChapterItems(catalogId, chapterId, pageIndex, pageSize);
                else if (source == CatalogReadSource.Index)
                    response = _index.ChapterItems(catalogId, chapterId, pageIndex, pageSize);
                else
                {
                    if (!MayBrowseOnline(catalogId)) return Result(false, "请先选择该定额库。");
                    var releaseId = RequiredGuid(payload, "releaseId");
                    response = await _api.ChapterItemsAsync(chapterId, releaseId, pageIndex, pageSize).ConfigureAwait(false) as JObject;
                    if (response == null) throw new InvalidDataException("服务器返回的子目分页数据无效。");
                }
                // Replies are normalized to the same shape whatever the source, with ids in
                // canonical form and an empty items array when absent.
                response["success"] = true;
                response["catalogId"] = catalogId.ToString("D");
                response["chapterId"] = chapterId.ToString("D");
                if (response["items"] == null) response["items"] = new JArray();
                // hasMore is derived when the source omits it. Example: page 3 of size 50 with
                // totalCount 160 gives 150 < 160, so true; a missing totalCount counts as 0, which
                // gives false.
                if (response["hasMore"] == null)
                    response["hasMore"] = (long)pageIndex * pageSize < response.Value<int?>("totalCount").GetValueOrDefault();
                return response;
            }

            /// <summary>
            /// Searches one catalog ("current") or all catalogs. The "all" scope tries the server
            /// first and, if that succeeds, returns only cloud results. Local results are paged
            /// across catalogs, and for the current scope they may be swapped for online results
            /// when the catalog may be browsed online.
            /// </summary>
            private async Task<JToken> SearchAsync(JObject payload)
            {
                var scope = payload?.Value<string>("scope") == "all" ? "all" : "current";
                var catalogId = scope == "current" ? RequiredGuid(payload, "catalogId") : Guid.Empty;
                var size = BoundedInt(payload, "pageSize", 20, 1, 100);
                var localPage = BoundedInt(payload, "localPageIndex", 1, 1, 100000);
                var cloudPage = BoundedInt(payload, "cloudPageIndex", 1, 1, 100000);
                var query = CleanSearch(payload);
                // includeResourceMatches is added to the query only for the all scope, so it also
                // becomes part of the count cache key for offline all-scope searches.
                if (scope == "all") query["includeResourceMatches"] = payload?.Value<bool?>("includeResourceMatches") ?? false;
                if (scope == "all")
                {
                    var request = (JObject)query.DeepClone();
                    request["catalogId"] = JValue.CreateNull();
                    request["chapterId"] = JValue.CreateNull();
                    request["pageIndex"] = cloudPage;
                    request["pageSize"] = size;
                    request["excludeReleaseIds"] = new JArray();
                    request["includeResourceMatches"] = payload?.Value<bool?>("includeResourceMatches") ?? false;
                    try
                    {
                        var online = await _api.SearchAsync(request).ConfigureAwait(false) as JObject;
                        var onlineRows = online?["items"] as JArray;
                        if (onlineRows == null) throw new InvalidDataException("服务器返回的定额搜索数据无效。");
                        // Every catalog that appears in online all-scope hits becomes browsable
                        // online, so opening one of those hits can load its details without
                        // another opt-in.
                        lock (_catalogGate)
                        {
                            foreach (var row in onlineRows.OfType<JObject>())
                            {
                                if (Guid.TryParse(row.Value<string>("catalogId"), out var searchedCatalogId))
                                    _explicitOnlineCatalogs.Add(searchedCatalogId);
                            }
                        }
                        _onlineAvailable = true;
                        return new JObject
                        {
                            ["success"] = true,
                            ["local"] = new JObject { ["data"] = new JArray(), ["totalCount"] = 0 },
                            ["cloud"] = new JObject
                            {
                                ["data"] = onlineRows,
                                ["totalCount"] = online.Value<int?>("totalCount") ?? onlineRows.Count
                            },
                            ["onlineAvailable"] = true
                        };
                    }
                    catch (Exception ex) when (IsOnlineUnavailable(ex))
                    {
                        _onlineAvailable = false;
                        LogHelper.Warning("定额全库在线搜索失败，改用已下载资料：" + ex.Message);
                    }
                }
                var localRows = new JArray();
                var localTotal = 0;
                var localById = new Dictionary<Guid, JObject>();
                foreach (var row in _local.ReadAllInstalled())
                    if (Guid.TryParse(row.Value<string>("catalogId"), out var rowId)) localById[rowId] = row;
                var indexedById = new Dictionary<Guid, JObject>();
                foreach (var row in _index.ReadAllInstalled())
                    if (Guid.TryParse(row.Value<string>("catalogId"), out var rowId)) indexedById[rowId] = row;
                // Tuple items: catalog id, true for a full package, the ordinal sort key, the
                // version id, and the index's item count when reading from an index.
                var sources = new List<Tuple<Guid, bool, string, string, int?>>();
                foreach (var id in localById.Keys.Union(indexedById.Keys))
                {
                    if (IsCatalogHidden(id)) continue;
                    if (scope == "current" && id != catalogId) continue;
                    localById.TryGetValue(id, out var full);
                    indexedById.TryGetValue(id, out var indexed);
                    var source = ChooseSource(id, full, indexed, scope == "current" ? payload : null);
                    if (source == CatalogReadSource.Full)
                        sources.Add(Tuple.Create(id, true, full.Value<string>("catalogCode") ?? full.Value<string>("Name") ?? string.Empty,
                            full.Value<string>("versionId"), (int?)null));
                    else if (source == CatalogReadSource.Index)
                        sources.Add(Tuple.Create(id, false, indexed.Value<string>("Name") ?? string.Empty,
                            indexed.Value<string>("versionId"), indexed.Value<int?>("itemCount")));
                }
                // Local paging runs across catalogs in sort-key order. Example: page 2 of size 20
                // gives skip 20. A first catalog with 12 hits leaves skip 8; a second with 30 hits
                // then supplies 20 rows starting at offset 8. Later catalogs are still counted
                // into the total. checked makes an overflowing offset throw instead of wrapping.
                var skip = checked((localPage - 1) * size);
                foreach (var source in sources.OrderBy(x => x.Item3, StringComparer.Ordinal))
                {
                    var id = source.Item1;
                    int count;
                    // True when every text field is empty and there is no chapter filter. For an
                    // index source the stored item count then is the hit count, so no count query
                    // runs.
                    var hasCategoryFilter = query.Value<string>("keyword") == string.Empty
                        && query.Value<string>("code") == string.Empty
                        && query.Value<string>("name") == string.Empty
                        && query.Value<string>("resourceCode") == string.Empty
                        && query.Value<string>("resourceName") == string.Empty
                        && string.IsNullOrWhiteSpace(query.Value<string>("chapterId"));
                    if (hasCategoryFilter && !source.Item2 && source.Item5.HasValue) count = source.Item5.Value;
                    else
                    {
                        // The key includes the version id and the normalized query text, so a
                        // reinstalled catalog or any change in filters misses the cache.
                        var cacheKey = id.ToString("D") + ":" + (source.Item2 ? "full" : "index") + ":" + source.Item4 + ":"
                            + query.ToString(Formatting.None);
                        lock (_searchCountGate)
                        {
                            if (!_searchCountCache.TryGetValue(cacheKey, out count)) count = -1;
                        }
                        if (count < 0)
                        {
                            // A one-row query is issued only to read totalCount; the rows it
                            // returns are not used.
                            count = (int)(source.Item2 ? _local.SearchOffset(id, query, 0, 1)
                                : _index.SearchOffset(id, query, 0, 1)).Value<int>("totalCount");
                            lock (_searchCountGate)
                            {
                                // 达到上限时整体清空，避免缓存无界增长。
                                if (_searchCountCache.Count >= 4096) _searchCountCache.Clear();
                                _searchCountCache[cacheKey] = count;
                            }
                        }
                    }
                    localTotal += count;
                    if (skip >= count)
                    {
                        skip -= count;
                        continue;
                    }
                    // Once the page is full, the loop keeps going only to add each catalog's count
                    // to localTotal.
                    var take = size - localRows.Count;
                    if (take <= 0) continue;
                    // 只把必要页读入托管内存，避免跨所有离线库组装全部命中的大 JSON 数组。
                    var page = source.Item2 ? _local.SearchOffset(id, query, skip, take)
                        : _index.SearchOffset(id, query, skip, take);
                    foreach (var item in (JArray)page["items"]) localRows.Add(item);
                    skip = 0;
                }
                var cloudRows = new JArray();
                var cloudTotal = 0;
                // For the current scope, the server is queried only when the full package is not
                // the chosen source and the request either allows online access or has no local
                // copy for a catalog the user already opted into.
                var chosen = scope == "current" ? ChooseSource(catalogId, localById.TryGetValue(catalogId, out var currentFull) ? currentFull : null,
                    indexedById.TryGetValue(catalogId, out var currentIndexed) ? currentIndexed : null, payload) : CatalogReadSource.None;
                if (scope == "current" && chosen != CatalogReadSource.Full
                    && (payload?.Value<bool?>("allowOnline") == true
                        || (chosen == CatalogReadSource.None && MayBrowseOnline(catalogId))))
                {
                    var request = (JObject)query.DeepClone();
                    // This branch runs only for the current scope, so the catalog id is always set
                    // here.
                    request["catalogId"] = scope == "current" ? new JValue(catalogId.ToString("D")) : JValue.CreateNull();
                    request["pageIndex"] = cloudPage;
                    request["pageSize"] = size;
                    request["excludeReleaseIds"] = new JArray();
                    try
                    {
                        indexedById.TryGetValue(catalogId, out var indexedRow);
                        // If the selected index chapter cannot be mapped to a server chapter, no
                        // online search runs and the local results stay, though the service still
                        // counts as reachable.
                        if (await MapOnlineChapterAsync(catalogId, chosen == CatalogReadSource.Index ? indexedRow : null,
                            request).ConfigureAwait(false))
                        {
                            var online = await _api.SearchAsync(request).ConfigureAwait(false) as JObject;
                            cloudRows = online?["items"] as JArray ?? new JArray();
                            cloudTotal = online?.Value<int?>("totalCount") ?? 0;
                            // A successful online search replaces the local results completely, so
                            // the page never mixes the two sources.
                            localRows = new JArray();
                            localTotal = 0;
                        }
                        _onlineAvailable = true;
                    }
                    catch (Exception ex) when (IsOnlineUnavailable(ex))
                    {
                        _onlineAvailable = false;
                        LogHelper.Warning("定额在线搜索失败，保留本地结果：" + ex.Message);
                    }
                }
                return new JObject
                {
                    ["success"] = true,
                    ["local"] = new JObject { ["data"] = localRows, ["totalCount"] = localTotal },
                    ["cloud"] = new JObject { ["data"] = cloudRows, ["totalCount"] = cloudTotal },
                    ["onlineAvailable"] = _onlineAvailable
                };
            }

            /// <summary>
            /// Makes a chapter filter taken from a local index usable on the server. It returns
            /// true without changes when there is no catalog, no chapter filter or no index row. A
            /// chapter id the server also has is kept as is. Otherwise the local chapter's code is
            /// matched on the server, with the name breaking ties, and the request's chapterId is
            /// rewritten. It returns false when no single match exists.
            /// </summary>
            private async Task<bool> MapOnlineChapterAsync(Guid catalogId, JObject indexed, JObject request)
            {
                if (catalogId == Guid.Empty || !Guid.TryParse(request.Value<string>("chapterId"), out var selected) || indexed == null)
                    return true;
                var localChapter = _index.Chapters(catalogId).OfType<JObject>()
                    .FirstOrDefault(x => string.Equals(x.Value<string>("chapterId"), selected.ToString("D"), StringComparison.OrdinalIgnoreCase));
                if (localChapter == null) return false;
                var remoteChapters = await _api.ChaptersAsync(catalogId).ConfigureAwait(false) as JArray;
                if (remoteChapters == null) return false;
                if (remoteChapters.OfType<JObject>().Any(x => string.Equals(x.Value<string>("chapterId"), selected.ToString("D"), StringComparison.OrdinalIgnoreCase)))
                    return true;
                var code = localChapter.Value<string>("code");
                if (string.IsNullOrWhiteSpace(code)) return false;
                var byCode = remoteChapters.OfType<JObject>()
                    .Where(x => string.Equals(x.Value<string>("code"), code, StringComparison.OrdinalIgnoreCase)).ToList();
                // Example: two server chapters share a code. Only the one whose name, or title,
                // equals the local chapter's title is kept; if none or several remain, mapping
                // fails.
                if (byCode.Count > 1)
                    byCode = byCode.Where(x => string.Equals(x.Value<string>("name") ?? x.Value<string>("title"), localChapter.Value<string>("title"), StringComparison.Ordinal)).ToList();
                var mapped = byCode.Count == 1 ? byCode[0].Value<string>("chapterId") : null;
                if (string.IsNullOrWhiteSpace(mapped)) return false;
                request["chapterId"] = mapped;
                return true;
            }

            /// <summary>
            /// Validates the three ids, fetches the detail and reshapes it for display. A missing
            /// detail is reported as a failure result instead of an exception.
            /// </summary>
            private async Task<JToken> LoadDetailAsync(JObject payload)
            {
                var catalogId = RequiredGuid(payload, "catalogId");
                var releaseId = RequiredGuid(payload, "releaseId");
                var itemId = RequiredGuid(payload, "itemId");
                var detail = await GetDetailAsync(catalogId, releaseId, itemId).ConfigureAwait(false);
                if (detail == null) return Result(false, "没有找到该定额子目。");
                return new JObject { ["success"] = true, ["detail"] = AdaptDetail(detail) };
            }

            /// <summary>
            /// Reads a full local detail only when the installed package has exactly the requested
            /// release. Otherwise it goes to the API; that is allowed when the index has the
            /// requested release or the user opted into online browsing. An index never serves
            /// details itself.
            /// </summary>
            private async Task<JObject> GetDetailAsync(Guid catalogId, Guid releaseId, Guid itemId)
            {
                if (IsCatalogHidden(catalogId)) throw new InvalidOperationException("该定额库已隐藏或停用。");
                var local = _local.ReadInstalled(catalogId);
                if (local != null && Guid.TryParse(local.Value<string>("versionId"), out var localRelease) && localRelease == releaseId)
                    return _local.Detail(catalogId, itemId, releaseId);
                var indexed = _index.ReadInstalled(catalogId);
                if ((indexed == null || !Guid.TryParse(indexed.Value<string>("versionId"), out var indexedRelease) || indexedRelease != releaseId)
                    && !MayBrowseOnline(catalogId))
                    throw new InvalidOperationException("请先选择该定额库。");
                return await _api.DetailAsync(itemId, releaseId).ConfigureAwait(false) as JObject;
            }

            /// <summary>
            /// True only for catalogs added to the opt-in set by an allowOnline request or by
            /// all-scope online search hits.
            /// </summary>
            private bool MayBrowseOnline(Guid catalogId)
            {
                lock (_catalogGate) return _explicitOnlineCatalogs.Contains(catalogId);
            }

            /// <summary>
            /// Chooses the copy to read. browseReleaseId, or else releaseId, pins an exact release,
            /// and no match means None. Without a pin: index only gives Index; no index, or the
            /// same versionId, gives Full. Otherwise the copy matching the current remote release
            /// wins, and then the higher revision, with ties going to Full. Example: full "2.0" and
            /// index "2.1" with no remote row gives Index.
            /// </summary>
            private CatalogReadSource ChooseSource(Guid catalogId, JObject full, JObject index, JObject request)
            {
                var requested = request?.Value<string>("browseReleaseId") ?? request?.Value<string>("releaseId");
                if (Guid.TryParse(requested, out var releaseId))
                {
                    if (MatchesRelease(full, releaseId)) return CatalogReadSource.Full;
                    if (MatchesRelease(index, releaseId)) return CatalogReadSource.Index;
                    return CatalogReadSource.None;
                }
                if (full == null) return index == null ? CatalogReadSource.None : CatalogReadSource.Index;
                if (index == null || string.Equals(full.Value<string>("versionId"), index.Value<string>("versionId"), StringComparison.OrdinalIgnoreCase))
                    return CatalogReadSource.Full;
                JObject remote;
                lock (_catalogGate) _remoteCatalogs.TryGetValue(catalogId, out remote);
                if (remote != null && Guid.TryParse(remote.Value<string>("releaseId"), out var remoteRelease))
                {
                    if (MatchesRelease(index, remoteRelease)) return CatalogReadSource.Index;
                    if (MatchesRelease(full, remoteRelease)) return CatalogReadSource.Full;
                }
                return CompareRevision(index.Value<string>("revision"), full.Value<string>("revision")) > 0
                    ? CatalogReadSource.Index : CatalogReadSource.Full;
            }

            /// <summary>
            /// Compares versionId as a parsed GUID, so letter case and formatting differences in
            /// the stored string do not matter.
            /// </summary>
            private static bool MatchesRelease(JObject row, Guid releaseId)
            {
                return row != null && Guid.TryParse(row.Value<string>("versionId"), out var rowRelease) && rowRelease == releaseId;
            }

            /// <summary>
            /// Compares revisions as versions when both parse, so "1.10" is greater than "1.9".
            /// Otherwise it falls back to a case-insensitive ordinal string comparison, with null
            /// treated as empty.
            /// </summary>
            private static int CompareRevision(string a, string b)
            {
                Version left;
                Version right;
                return Version.TryParse(a, out left) && Version.TryParse(b, out right)
                    ? left.CompareTo(right) : StringComparer.OrdinalIgnoreCase.Compare(a ?? string.Empty, b ?? string.Empty);
            }

            /// <summary>
            /// Turns a raw detail into the display shape. It works on a deep copy and leaves the
            /// input untouched. It joins each consumption with its price, copies source expressions
            /// and remarks, fills item texts from source JSON when the plain fields are blank, and
            /// splits chapter notes. It also derives resources merged across components, which the
            /// page shows in place of plain resources when any exist.
            /// </summary>
            private static JObject AdaptDetail(JObject detail)
            {
                var adapted = (JObject)detail.DeepClone();
                var item = adapted["item"] as JObject;
                var itemSource = SourceObject(item?.Value<string>("sourceText"));
                var consumptions = adapted["consumptions"] as JArray ?? new JArray();
                var prices = adapted["prices"] as JArray ?? new JArray();
                var resources = new JArray();
                foreach (var row in consumptions.OfType<JObject>())
                {
                    var resource = (JObject)row.DeepClone();
                    // The first price row with the same resourceId, compared case-insensitively,
                    // supplies the price. Without one, price is null and the price text fields are
                    // empty.
                    var price = prices.OfType<JObject>().FirstOrDefault(x => string.Equals(
                        x.Value<string>("resourceId"), row.Value<string>("resourceId"), StringComparison.OrdinalIgnoreCase));
                    resource["price"] = price?["price"]?.DeepClone() ?? JValue.CreateNull();
                    resource["pricePeriodName"] = price?.Value<string>("pricePeriodName");
                    resource["priceSourceText"] = price?.Value<string>("sourceText");
                    ApplyExpression(resource, SourceObject(row.Value<string>("sourceText")), "Quantity", "quantity");
                    ApplyExpression(resource, SourceObject(price?.Value<string>("sourceText")), "Price", "price");
                    // Example: quantity text "0.5*2" and no price expression give "消耗量：0.5*2".
                    // Both present are joined with a blank line, and identical strings appear
                    // once.
                    resource["originalExpression"] = JoinExpression(resource,
                        "消耗量", "quantity", "价格", "price");
                    resource["sourceRemarksText"] = JoinDistinct(
                        resource.Value<string>("quantitySourceRemarksText"), resource.Value<string>("priceSourceRemarksText"));
                    resources.Add(resource);
                }
                if (item != null)
                {
                    item["hasSourceExpressions"] = itemSource?["expressions"] is JObject;
                    ApplyExpression(item, itemSource, "BasePrice", "basePrice");
                    ApplyExpression(item, itemSource, "UnitFactor", "unitFactor");
                    // Each text prefers the item's own field turned into plain text. Only when
                    // that is null does it fall back to the source JSON: the single-key lookups
                    // take the first non-blank key, and the note lookup joins every distinct
                    // matching value.
                    item["scopeText"] = PlainText(item.Value<string>("scopeText")) ?? SourceText(itemSource, "DE_FANWEI", "适用范围");
                    item["workContentText"] = PlainText(item.Value<string>("workContentText")) ?? SourceText(itemSource, "DE_NEIRONG", "workContent", "工作内容", "定额内容");
                    item["methodText"] = PlainText(item.Value<string>("methodText")) ?? SourceText(itemSource, "施工方法");
                    item["noteText"] = PlainText(item.Value<string>("noteText")) ?? SourceTexts(itemSource, "附注", "注", "备注", "REMARK", "description", "notes", "Notes");
                    // Uses the first non-blank period name among the detail's prices for the item
                    // as a whole.
                    item["pricePeriodName"] = prices.OfType<JObject>()
                        .Select(x => x.Value<string>("pricePeriodName"))
                        .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
                    item["sourceRuleText"] = item.Value<string>("sourceText");
                }
                var chapterNotes = new JArray();
                JObject targetChapter = null;
                // Keeps only notes that have a description or notes text after cleanup. Notes text
                // equal to the description is dropped to avoid showing it twice. The note whose
                // chapterId matches the item's chapter becomes the source of the chapter sections
                // below.
                foreach (var note in (adapted["chapterNotes"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    var source = SourceObject(note.Value<string>("sourceText"));
                    var description = SourceTexts(source, "description", "章节说明", "REAMRK")
                        ?? PlainText(note.Value<string>("descriptionText"));
                    var bidNote = SourceTexts(source, "附注", "注", "备注", "REMARK", "notes", "Notes")
                        ?? PlainText(note.Value<string>("notesText")) ?? PlainText(note.Value<string>("notes"));
                    if (string.IsNullOrWhiteSpace(description) && string.IsNullOrWhiteSpace(bidNote)) continue;
                    var split = (JObject)note.DeepClone();
                    split["descriptionText"] = description;
                    split["notesText"] = string.Equals(bidNote, description, StringComparison.Ordinal) ? null : bidNote;
                    chapterNotes.Add(split);
                    if (item != null && string.Equals(note.Value<string>("chapterId"), item.Value<string>("chapterId"), StringComparison.OrdinalIgnoreCase))
                        targetChapter = split;
                }
                adapted["chapterNotes"] = chapterNotes;
                string chapterWorkContent = null;
                string chapterNote = null;
                string chapterTitle = null;
                if (targetChapter != null)
                {
                    // The chapter title is set only when a work-content or note section was found,
                    // so an empty block gets no heading.
                    ExtractChapterSections(targetChapter.Value<string>("descriptionText"), out chapterWorkContent, out chapterNote);
                    if (!string.IsNullOrWhiteSpace(chapterWorkContent) || !string.IsNullOrWhiteSpace(chapterNote))
                        chapterTitle = (targetChapter.Value<string>("code") + " " + targetChapter.Value<string>("name")).Trim();
                }
                adapted["chapterWorkContentText"] = chapterWorkContent;
                adapted["chapterNoteText"] = chapterNote;
                adapted["chapterSourceTitle"] = chapterTitle;
                adapted["resources"] = resources;
                // Guarantees an array, so the page can iterate it without a null check.
                if (!(adapted["resourceCompositions"] is JArray)) adapted["resourceCompositions"] = new JArray();
                var composedResources = ComposeResources(adapted["itemComponents"] as JArray ?? new JArray());
                adapted["composedResources"] = composedResources;
                adapted["displayResources"] = composedResources.Count > 0 ? composedResources : resources;
                return adapted;
            }

            /// <summary>
            /// Copies one source expression into fields named after the prefix. For example, prefix
            /// "quantity" writes quantityOriginalText, quantitySourceRemarksText and
            /// quantityVerificationRemark. The original text is kept only when valueKind is
            /// "source_expression". Nothing is written if the expression is absent.
            /// </summary>
            private static void ApplyExpression(JObject target, JObject source, string field, string prefix)
            {
                var expression = source?["expressions"]?[field] as JObject;
                if (expression == null) return;
                target[prefix + "OriginalText"] = expression.Value<string>("valueKind") == "source_expression"
                    ? expression.Value<string>("originalText") : null;
                target[prefix + "SourceRemarksText"] = JoinDistinct(((expression["sourceRemarks"] as JArray) ?? new JArray())
                    .OfType<JObject>().Select(x => x.Value<string>("text")).ToArray());
                target[prefix + "VerificationRemark"] = expression.Value<string>("verificationRemark");
            }

            /// <summary>
            /// Drops blank values and repeated values, compared exactly, keeping first-seen order,
            /// and joins the rest with a blank line. No values yields an empty string, not null.
            /// </summary>
            private static string JoinDistinct(params string[] values)
            {
                return string.Join("\n\n", values.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal));
            }

            /// <summary>
            /// Labels each side's original expression text and joins them. A side without text is
            /// left out, so one present side gives just that labeled line.
            /// </summary>
            private static string JoinExpression(JObject row, string firstLabel, string first, string secondLabel, string second)
            {
                var left = row.Value<string>(first + "OriginalText");
                var right = row.Value<string>(second + "OriginalText");
                return JoinDistinct(
                    string.IsNullOrEmpty(left) ? null : firstLabel + "：" + left,
                    string.IsNullOrEmpty(right) ? null : secondLabel + "：" + right);
            }

            /// <summary>
            /// Copies a chapter and gives each appendix price a decimal price parsed from
            /// numericValue, or null when that does not parse, plus its source expression fields.
            /// </summary>
            private static JObject AdaptChapter(JObject chapter)
            {
                var adapted = (JObject)chapter.DeepClone();
                foreach (var row in adapted["appendixPrices"] as JArray ?? new JArray())
                {
                    if (row is JObject item)
                    {
                        decimal price;
                        item["price"] = TryDecimal(item["numericValue"], out price) ? new JValue(price) : JValue.CreateNull();
                        ApplyExpression(item, SourceObject(item.Value<string>("sourceText")), "Price", "price");
                    }
                }
                return adapted;
            }

            /// <summary>
            /// Merges consumptions from all components into one row per resource, summing quantity
            /// times component factor. Example: factor 2 with quantity 1.5 plus factor 0.5 with
            /// quantity 4 for the same resource gives 3 + 2, shown as "5". Each consumption also
            /// gets its own effectiveQuantity. Rows keep first-seen order.
            /// </summary>
            private static JArray ComposeResources(JArray components)
            {
                var mergedRows = new Dictionary<string, JObject>(StringComparer.Ordinal);
                var totals = new Dictionary<string, decimal>(StringComparer.Ordinal);
                var unavailable = new HashSet<string>(StringComparer.Ordinal);
                var order = new List<string>();
                foreach (var component in components.OfType<JObject>())
                {
                    var multiplier = TryDecimal(component["factor"], out var factorValue);
                    foreach (var consumption in (component["consumptions"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        var resourceId = consumption.Value<string>("resourceId");
                        // Resource rows are merged by id, code, name and raw unit joined with a
                        // control separator. A consumption without a resourceId gets a key unique
                        // to its composition and consumption, so it is never merged with another.
                        var key = string.IsNullOrWhiteSpace(resourceId)
                            ? "missing:" + component.Value<string>("compositionId") + ":" + (consumption.Value<string>("consumptionId") ?? order.Count.ToString(CultureInfo.InvariantCulture))
                            : "resource:" + string.Join("\u001F", resourceId, consumption.Value<string>("resourceCode"), consumption.Value<string>("resourceName"), consumption.Value<string>("unitRaw"));
                        // The first consumption for a key supplies the display fields. Price and
                        // quantity are cleared, so a total appears only if it can be computed.
                        if (!mergedRows.ContainsKey(key))
                        {
                            var resource = (JObject)consumption.DeepClone();
                            resource["price"] = JValue.CreateNull();
                            resource["quantity"] = JValue.CreateNull();
                            resource["compositionQuantity"] = true;
                            mergedRows.Add(key, resource);
                            totals.Add(key, 0M);
                            order.Add(key);
                        }
                        decimal quantity;
                        // A missing or unparsable component factor marks every consumption of that
                        // component as unavailable, not only the one with a bad quantity.
                        if (!multiplier || !TryDecimal(consumption["quantity"], out quantity))
                        {
                            // 不把不可计算的项当作 0，避免掩盖丢失的构件系数或消耗量。
                            consumption["effectiveQuantity"] = JValue.CreateNull();
                            unavailable.Add(key);
                            continue;
                        }
                        // Decimal multiplication and addition throw OverflowException rather than
                        // wrapping, so an overflowing product or running total also marks the row
                        // as unavailable.
                        try
                        {
                            var effective = quantity * factorValue;
                            consumption["effectiveQuantity"] = DecimalString(effective);
                            totals[key] = totals[key] + effective;
                        }
                        catch (OverflowException)
                        {
                            consumption["effectiveQuantity"] = JValue.CreateNull();
                            unavailable.Add(key);
                        }
                    }
                }
                var merged = new JArray();
                foreach (var key in order)
                {
                    var resource = mergedRows[key];
                    // 只显示全部构件共同解析出的合计；任一部分无法解析时整项不得显示部分合计。
                    if (!unavailable.Contains(key)) resource["quantity"] = DecimalString(totals[key]);
                    merged.Add(resource);
                }
                return merged;
            }

            /// <summary>
            /// Parses a JSON number or string as a decimal using the invariant culture. Exponents
            /// are accepted, so "1e-3" gives 0.001, but thousands separators are not, so "1,000"
            /// fails. Null and undefined tokens return false.
            /// </summary>
            private static bool TryDecimal(JToken token, out decimal value)
            {
                value = 0M;
                if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                    return false;
                var raw = token as JValue;
                return decimal.TryParse(raw != null ? Convert.ToString(raw.Value, CultureInfo.InvariantCulture) : token.ToString(Formatting.None),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }

            /// <summary>
            /// Rounds to 12 decimal places, away from zero, and drops trailing zeros. For example,
            /// 2.50 gives "2.5", and a 13th-place 5 rounds up to 0.000000000001.
            /// </summary>
            private static string DecimalString(decimal value)
            {
                return Math.Round(value, 12, MidpointRounding.AwayFromZero)
                    .ToString("0.############", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Parses an embedded source-text JSON object. Blank text or anything that is not a
            /// JSON object, including an array, yields null instead of an exception.
            /// </summary>
            private static JObject SourceObject(string sourceText)
            {
                if (string.IsNullOrWhiteSpace(sourceText)) return null;
                try { return JObject.Parse(sourceText); } catch (JsonException) { return null; }
            }

            /// <summary>
            /// Returns the first key, in argument order, whose value is non-blank after plain-text
            /// cleanup.
            /// </summary>
            private static string SourceText(JObject source, params string[] keys)
            {
                if (source == null) return null;
                foreach (var key in keys)
                {
                    var text = PlainText(source[key]?.ToString());
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
                return null;
            }

            /// <summary>
            /// Collects every listed key present in the object, in the object's property order,
            /// removes duplicate texts and joins them with a blank line. It returns null when none
            /// has text.
            /// </summary>
            private static string SourceTexts(JObject source, params string[] keys)
            {
                if (source == null) return null;
                var wanted = new HashSet<string>(keys, StringComparer.Ordinal);
                var values = new List<string>();
                foreach (var property in source.Properties())
                {
                    if (!wanted.Contains(property.Name)) continue;
                    var text = PlainText(property.Value?.ToString());
                    if (!string.IsNullOrWhiteSpace(text) && !values.Contains(text, StringComparer.Ordinal)) values.Add(text);
                }
                return values.Count == 0 ? null : string.Join("\n\n", values);
            }

            /// <summary>
            /// Turns HTML into plain text. br tags and closing p, div, li and tr tags become line
            /// breaks, other tags are removed, entities are decoded, non-breaking spaces become
            /// spaces and line endings are normalized. Runs of spaces collapse, and there is at
            /// most one blank line. Example: "a&lt;br&gt;b&amp;amp;c" gives "a\nb&amp;c".
            /// </summary>
            private static string PlainText(string value)
            {
                if (string.IsNullOrWhiteSpace(value)) return null;
                var text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(value, @"(?i)<\s*br\b[^>]*>|</\s*(?:p|div|li|tr)\s*>", "\n"), @"<[^>]*>", string.Empty))
                    .Replace('\u00A0', ' ').Replace("\r\n", "\n").Replace('\r', '\n');
                return Regex.Replace(Regex.Replace(Regex.Replace(text, @"[\t ]+", " "), @" *\n *", "\n"), @"\n{3,}", "\n\n").Trim();
            }

            /// <summary>
            /// Cuts a chapter description into the block that starts at a work-content heading and
            /// the block that starts at a note heading. Each runs to the other heading if that
            /// comes later, otherwise to the end. Example: "工作内容：挖土\n注：不含运输" yields the two lines
            /// as separate sections, headings included.
            /// </summary>
            private static void ExtractChapterSections(string description, out string workContent, out string note)
            {
                workContent = null;
                note = null;
                // A heading counts only at the start of a line, with optional spaces and either a
                // half-width or full-width colon, because of the Multiline anchors.
                if (string.IsNullOrWhiteSpace(description)) return;
                var workMatch = Regex.Match(description, @"^[ \t]*(?:工程内容|工作内容)[ \t]*[:：]", RegexOptions.Multiline);
                var noteMatch = Regex.Match(description, @"^[ \t]*注[ \t]*[:：]", RegexOptions.Multiline);
                if (workMatch.Success)
                {
                    var end = noteMatch.Success && noteMatch.Index > workMatch.Index ? noteMatch.Index : description.Length;
                    workContent = description.Substring(workMatch.Index, end - workMatch.Index).Trim();
                }
                if (noteMatch.Success)
                {
                    var end = workMatch.Success && workMatch.Index > noteMatch.Index ? workMatch.Index : description.Length;
                    note = description.Substring(noteMatch.Index, end - noteMatch.Index).Trim();
                }
            }

            /// <summary>
            /// Downloads and installs one full package. It refuses a second concurrent download,
            /// re-synchronizes so only the current remote release can be installed, and streams to
            /// a temp file with progress pushed to the page. It installs under _installGate unless
            /// closing has begun, and always deletes the temp file and releases the gate.
            /// </summary>
            private async Task<JToken> DownloadAsync(JObject payload)
            {
                var catalogId = RequiredGuid(payload, "catalogId");
                var releaseId = RequiredGuid(payload, "releaseId");
                var cancellationToken = _downloadCancellation.Token;
                // WaitAsync throws once the token is cancelled. That happens before the try block,
                // so the gate is released only on paths where it was actually acquired.
                if (!await _downloadGate.WaitAsync(0, cancellationToken).ConfigureAwait(false)) return Result(false, "已有定额包正在下载。");
                string temp = null;
                try
                {
                    await SynchronizeCatalogAsync(cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    JArray catalogs;
                    lock (_catalogGate) catalogs = (JArray)_remoteCatalogRows.DeepClone();
                    if (IsCatalogHidden(catalogId)) throw new InvalidOperationException("该定额库已隐藏或停用。");
                    var catalog = catalogs.OfType<JObject>().FirstOrDefault(x =>
                        string.Equals(x.Value<string>("catalogId"), catalogId.ToString("D"), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(x.Value<string>("releaseId"), releaseId.ToString("D"), StringComparison.OrdinalIgnoreCase));
                    // The requested catalog and release pair must still be in the freshly
                    // synchronized list, so a stale page cannot install an outdated release.
                    if (catalog == null) throw new InvalidOperationException("所选发布版本已更新，请刷新目录后重试。");
                    temp = _local.CreateDownloadPath();
                    SendProgress(catalogId, 0, "准备资料");
                    // The expected size comes from the remote row's packageBytes and is passed
                    // along with a callback that forwards download progress to the page.
                    await _api.DownloadAsync(releaseId, temp, catalog.Value<long>("packageBytes"),
                        progress => SendProgress(catalogId, progress, "准备资料"), cancellationToken).ConfigureAwait(false);
                    SendProgress(catalogId, 99, "校验");
                    // Closing is checked inside the lock that Dispose also takes, so an install
                    // cannot begin after the Session is marked disposed.
                    lock (_installGate)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (_closingRequested || _disposed) throw new OperationCanceledException(cancellationToken);
                        _local.Install(temp, catalog);
                    }
                    SendProgress(catalogId, 100, "完成");
                    if (!_closingRequested && !_disposed)
                        InfoBox.ShowInfo("定额资料已更新。");
                    return Result(true);
                }
                finally
                {
                    // A failed delete is only logged, so it cannot hide the real result or keep
                    // the gate from being released.
                    if (temp != null && File.Exists(temp)) { try { File.Delete(temp); } catch (IOException ex) { LogHelper.Warning("清理定额临时下载包失败：" + ex.Message); } }
                    _downloadGate.Release();
                }
            }

            /// <summary>
            /// Index counterpart of DownloadAsync, with its own gate and progress message. The API
            /// returns the index's revision, which is recorded at install time alongside the
            /// catalog and release ids.
            /// </summary>
            private async Task<JToken> DownloadIndexAsync(JObject payload)
            {
                var catalogId = RequiredGuid(payload, "catalogId");
                var releaseId = RequiredGuid(payload, "releaseId");
                var cancellationToken = _downloadCancellation.Token;
                if (!await _indexDownloadGate.WaitAsync(0, cancellationToken).ConfigureAwait(false)) return Result(false, "已有定额目录正在下载。");
                string temp = null;
                try
                {
                    await SynchronizeCatalogAsync(cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    JArray catalogs;
                    lock (_catalogGate) catalogs = (JArray)_remoteCatalogRows.DeepClone();
                    if (IsCatalogHidden(catalogId)) throw new InvalidOperationException("该定额库已隐藏或停用。");
                    if (!catalogs.OfType<JObject>().Any(x =>
                        string.Equals(x.Value<string>("catalogId"), catalogId.ToString("D"), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(x.Value<string>("releaseId"), releaseId.ToString("D"), StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidOperationException("所选目录已有新版本，请检查更新后重试。");
                    temp = _index.CreateDownloadPath();
                    SendIndexProgress(catalogId, 0, "准备目录");
                    var revision = await _api.DownloadIndexAsync(catalogId, releaseId, temp,
                        progress => SendIndexProgress(catalogId, progress, "下载目录"), cancellationToken).ConfigureAwait(false);
                    SendIndexProgress(catalogId, 99, "校验目录");
                    lock (_installGate)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (_closingRequested || _disposed) throw new OperationCanceledException(cancellationToken);
                        _index.Install(temp, catalogId, releaseId, revision);
                    }
                    SendIndexProgress(catalogId, 100, "完成");
                    if (!_closingRequested && !_disposed)
                        InfoBox.ShowInfo("定额目录已更新。");
                    return Result(true);
                }
                finally
                {
                    if (temp != null && File.Exists(temp))
                    {
                        try { File.Delete(temp); } catch (IOException ex) { LogHelper.Warning("清理定额目录临时文件失败：" + ex.Message); }
                    }
                    _indexDownloadGate.Release();
                }
            }

            /// <summary>
            /// Restores the previous full package. The box text depends on whether the store
            /// reports a switch. The action always returns success and leaves reloading the list to
            /// the page.
            /// </summary>
            private JToken Rollback(JObject payload)
            {
                var catalogId = RequiredGuid(payload, "catalogId");
                var restored = _local.Rollback(catalogId);
                InfoBox.ShowInfo(restored ? "已切换到上一份定额资料。" : "定额资料已恢复。");
                return Result(true);
            }

            /// <summary>
            /// Exports one item, or every item sharing its groupId for comparison, to an Excel
            /// sheet. Catalog metadata comes from the remote row when known, otherwise from the
            /// local package, and the local release fields are added when a package is installed.
            /// </summary>
            private async Task<JToken> ExportAsync(JObject payload, bool comparison)
            {
                var catalogId = RequiredGuid(payload, "catalogId");
                var releaseId = RequiredGuid(payload, "releaseId");
                var itemId = RequiredGuid(payload, "itemId");
                var detail = await GetDetailAsync(catalogId, releaseId, itemId).ConfigureAwait(false);
                if (detail == null) throw new InvalidOperationException("定额子目不存在。");
                detail = AdaptDetail(detail);
                JObject catalog;
                lock (_catalogGate)
                {
                    _remoteCatalogs.TryGetValue(catalogId, out catalog);
                }
                catalog = catalog == null ? (_local.ReadInstalled(catalogId) ?? new JObject()) : (JObject)catalog.DeepClone();
                var localSnapshot = _local.ReadInstalled(catalogId);
                if (localSnapshot != null)
                {
                    catalog["localReleaseId"] = localSnapshot.Value<string>("versionId");
                    catalog["localRevision"] = localSnapshot.Value<string>("revision");
                }
                // Local rows use a capitalized "Name". Copying it keeps the exporter's "name"
                // filled for catalogs known only locally.
                if (catalog["name"] == null) catalog["name"] = catalog.Value<string>("Name");
                QuotaExcelExportResult exported;
                if (!comparison)
                {
                    exported = await QuotaExcelExporter.ExportItemAsync(detail, catalog).ConfigureAwait(false);
                }
                else
                {
                    var groupId = RequiredGuid(detail["item"] as JObject, "groupId");
                    var details = new List<JObject>();
                    var page = 1;
                    while (true)
                    {
                        // The source is re-resolved on every page: the full package when it has
                        // the release, else an index with the release, else the API.
                        var local = _local.ReadInstalled(catalogId);
                        var isLocalRelease = local != null && Guid.TryParse(local.Value<string>("versionId"), out var localRelease) && localRelease == releaseId;
                        var indexed = isLocalRelease ? null : _index.ReadInstalled(catalogId);
                        var isIndexedRelease = indexed != null && Guid.TryParse(indexed.Value<string>("versionId"), out var indexedRelease) && indexedRelease == releaseId;
                        JObject group;
                        if (isLocalRelease) group = _local.GroupItems(catalogId, groupId, releaseId, page, 200);
                        else if (isIndexedRelease) group = _index.GroupItems(catalogId, groupId, releaseId, page, 200);
                        else group = await _api.GroupItemsAsync(groupId, releaseId, page, 200).ConfigureAwait(false) as JObject;
                        var total = group?.Value<int?>("totalCount") ?? 0;
                        // Limits the comparison size: more than 1000 items is always refused, and
                        // more than 30 is refused unless the full package holds the release.
                        if (total > 1000) throw new InvalidOperationException("同项目子目超过 1000 条，请缩小范围后再输出。");
                        if (!isLocalRelease && total > 30) throw new InvalidOperationException("同项目子目较多，请先获取完整资料后再输出对照。");
                        var rows = group?["items"] as JArray ?? new JArray();
                        foreach (var row in rows.OfType<JObject>())
                        {
                            var itemIdForRow = RequiredGuid(row, "itemId");
                            // Each sibling, including the selected item itself, is fetched through
                            // GetDetailAsync, so hidden-catalog and online opt-in rules apply to
                            // every row.
                            var sibling = await GetDetailAsync(catalogId, releaseId, itemIdForRow).ConfigureAwait(false);
                            if (sibling != null) details.Add(AdaptDetail(sibling));
                        }
                        // Paging stops on an empty page or once enough details are collected.
                        // Details that return null do not count toward the total, so in that case
                        // only an empty page ends the loop.
                        if (rows.Count == 0 || details.Count >= total) break;
                        page++;
                    }
                    exported = await QuotaExcelExporter.ExportComparisonAsync(details, catalog, itemId).ConfigureAwait(false);
                }
                if (exported.Success)
                    InfoBox.ShowInfo("已生成 Excel 工作表：" + exported.SheetName);
                else
                    InfoBox.ShowError("输出定额到 Excel 失败：" + exported.Message);
                return new JObject { ["success"] = exported.Success, ["message"] = exported.Message };
            }

            /// <summary>
            /// Pushes package download progress while the form is alive. After closing, progress is
            /// silently dropped.
            /// </summary>
            private void SendProgress(Guid catalogId, int percent, string stage)
            {
                if (!_closingRequested && !_disposed && Form != null && !Form.IsDisposed)
                    Form.SendSafeMessage("QuotaDownloadProgress", new { catalogId = catalogId.ToString("D"), percent = percent, stage = stage });
            }

            /// <summary>
            /// Same as SendProgress but under the index progress message name, so the page can
            /// track both downloads separately.
            /// </summary>
            private void SendIndexProgress(Guid catalogId, int percent, string stage)
            {
                if (!_closingRequested && !_disposed && Form != null && !Form.IsDisposed)
                    Form.SendSafeMessage("QuotaIndexDownloadProgress",
                        new { catalogId = catalogId.ToString("D"), percent = percent, stage = stage });
            }

            /// <summary>
            /// Normalizes the search filters. Each text field is trimmed and cut to its first 150
            /// characters, and a missing field becomes an empty string, which SearchAsync relies on
            /// when checking for filter-free searches. chapterId is kept only as a canonical GUID.
            /// </summary>
            private static JObject CleanSearch(JObject payload)
            {
                return new JObject
                {
                    ["keyword"] = (payload?.Value<string>("keyword") ?? string.Empty).Trim().Substring(0,
                        Math.Min(150, (payload?.Value<string>("keyword") ?? string.Empty).Trim().Length)),
                    ["code"] = (payload?.Value<string>("code") ?? string.Empty).Trim().Substring(0,
                        Math.Min(150, (payload?.Value<string>("code") ?? string.Empty).Trim().Length)),
                    ["name"] = (payload?.Value<string>("name") ?? string.Empty).Trim().Substring(0,
                        Math.Min(150, (payload?.Value<string>("name") ?? string.Empty).Trim().Length)),
                    ["resourceCode"] = (payload?.Value<string>("resourceCode") ?? string.Empty).Trim().Substring(0,
                        Math.Min(150, (payload?.Value<string>("resourceCode") ?? string.Empty).Trim().Length)),
                    ["resourceName"] = (payload?.Value<string>("resourceName") ?? string.Empty).Trim().Substring(0,
                        Math.Min(150, (payload?.Value<string>("resourceName") ?? string.Empty).Trim().Length)),
                    ["chapterId"] = Guid.TryParse(payload?.Value<string>("chapterId"), out var chapterId)
                        ? (JToken)chapterId.ToString("D") : JValue.CreateNull()
                };
            }

            /// <summary>
            /// Parses an integer and clamps it to min..max. A missing value or a non-integer one
            /// such as "300.5" returns the fallback unchanged.
            /// </summary>
            private static int BoundedInt(JObject obj, string name, int fallback, int min, int max)
            {
                return int.TryParse(obj?[name]?.ToString(), out var value) ? Math.Max(min, Math.Min(max, value)) : fallback;
            }

            /// <summary>
            /// Throws ArgumentException naming the field when it is missing or not a GUID.
            /// HandleAsync shows that message to the user.
            /// </summary>
            private static Guid RequiredGuid(JObject obj, string name)
            {
                if (!Guid.TryParse(obj?[name]?.ToString(), out var value)) throw new ArgumentException("无效的 " + name);
                return value;
            }

            /// <summary>
            /// Standard reply shape; message stays null on success unless one is given.
            /// </summary>
            private static JObject Result(bool success, string message = null)
            {
                return new JObject { ["success"] = success, ["message"] = message };
            }

            /// <summary>
            /// Classifies errors that mean the server cannot be reached: transport failures,
            /// timeouts, cancellation via TaskCanceledException, 404, 408 and any 5xx. A 401/403
            /// and other client errors are not included, so they propagate.
            /// </summary>
            private static bool IsOnlineUnavailable(Exception ex)
            {
                if (ex is HttpRequestException || ex is TaskCanceledException || ex is WebException
                    || ex is IOException) return true;
                var api = ex as QuotaApiException;
                return api != null && (api.StatusCode == HttpStatusCode.NotFound
                    || api.StatusCode == HttpStatusCode.RequestTimeout || (int)api.StatusCode >= 500);
            }

            /// <summary>
            /// Marks closing before taking the lock so running handlers stop replying at once, and
            /// cancels downloads. Inside _installGate it marks disposal, which waits for an install
            /// in progress. A second call returns early. The WebView2 event handlers are then
            /// detached.
            /// </summary>
            public void Dispose()
            {
                _closingRequested = true;
                _downloadCancellation.Cancel();
                lock (_installGate)
                {
                    if (_disposed) return;
                    _disposed = true;
                }
                var core = _core;
                _core = null;
                if (core != null)
                {
                    core.NavigationStarting -= NavigationStarting;
                    core.NewWindowRequested -= NewWindowRequested;
                    core.PermissionRequested -= PermissionRequested;
                    core.DownloadStarting -= DownloadStarting;
                }
            }
        }
    }
}
