/*
 * Opens the highway scheme cost page in an Office custom task pane that hosts a WebView2, and only
 * through the unified account center. Show checks the auth base and dispatcher, prepares a handoff
 * address without blocking the UI thread, confirms the configuration has not changed, and then, on
 * the dispatcher, asks WindowTask for a right-docked pane whose control comes from CreateControl.
 * CreateControl checks the launch address, attaches a BusinessWebViewPolicy, answers only
 * GetAppSource, and lets through downloads that AllowsBlobDownload approves. The closing callback
 * detaches the download handler and disposes the policy.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Model;
using Microsoft.Office.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
    /// <summary>打开公路方案测算任务窗格。</summary>
    public static class HighwaySchemeCost
    {
        /// <summary>
        /// Used both to prepare the handoff and to recognize the current page when authorizing
        /// downloads.
        /// </summary>
        internal const string RelativePage = "user/highway-scheme-cost.html";

        /// <summary>
        /// async void: every failure is caught and logged, and reported through the dispatcher when
        /// it is still usable.
        /// </summary>
        public static async void Show()
        {
            Control dispatcher = WindowTask.UiInvoker;
            try
            {
                Uri authBase;
                if (!BrowserIdentityHandoff.TryGetAuthBase(out authBase))
                {
                    throw new InvalidOperationException("统一登录服务地址无效。");
                }
                if (dispatcher == null || dispatcher.IsDisposed || !dispatcher.IsHandleCreated)
                {
                    throw new InvalidOperationException("任务窗格的宿主线程尚未就绪。");
                }
                // ConfigureAwait(false) may resume off the UI thread, so the pane is created later
                // through RunBusinessUiAsync.
                BrowserIdentityLaunch launch = await BrowserIdentityHandoff.PrepareBusinessPageAsync(RelativePage, true).ConfigureAwait(false);
                Uri currentAuthBase;
                // Aborts if the auth base changed during the await, because the pane and its
                // policy are built from the authBase captured before it.
                if (!BrowserIdentityHandoff.TryGetAuthBase(out currentAuthBase) || !BrowserIdentityPolicy.SameApplication(authBase, currentAuthBase))
                {
                    throw new InvalidOperationException("统一登录服务配置已变化。");
                }
                await WebPageHelper.RunBusinessUiAsync(dispatcher, delegate
                {
                    // 执行前再次确认宿主未变化。
                    if (!ReferenceEquals(dispatcher, WindowTask.UiInvoker))
                    {
                        throw new InvalidOperationException("任务窗格的宿主已变化。");
                    }
                    WindowTask.Show("公路方案测算", () => CreateControl(authBase, launch.Address), TaskPaneSizeType.Large_Size,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                    return Task.CompletedTask;
                }).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                LogHelper.Warn("公路方案测算无法打开：" + exception.GetType().Name);
                // Without a usable dispatcher there is no thread to show a box on, so the failure
                // is only logged.
                if (dispatcher == null || dispatcher.IsDisposed || !dispatcher.IsHandleCreated)
                {
                    return;
                }
                try
                {
                    await WebPageHelper.RunBusinessUiAsync(dispatcher, delegate
                    {
                        InfoBox.ShowError("公路方案测算无法打开，请检查统一登录服务与网络连接后重试。");
                        return Task.CompletedTask;
                    }).ConfigureAwait(false);
                }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// The launch address must be the cost page or an account page of the auth base, since the
        /// handoff may land on a login page first. configuredCore is null until the WebView calls
        /// back and after close, so the download handler re-enables nothing outside that window of
        /// time.
        /// </summary>
        private static WebViewUserControl CreateControl(Uri authBase, Uri launch)
        {
            if (!BusinessWebViewPolicy.IsPage(BrowserIdentityPolicy.GetBusinessPageUri(authBase, RelativePage), launch.AbsoluteUri) &&
                !BrowserIdentityPolicy.IsAccountPage(authBase, launch.AbsoluteUri))
            {
                throw new InvalidOperationException("公路方案测算登录交接地址无效。");
            }
            BusinessWebViewPolicy policy = new BusinessWebViewPolicy(authBase, RelativePage, string.IsNullOrEmpty,
                "TASK_PANE_ACTIVE", "MIRAVIK_FOCUS_WEBVIEW", "GetAppSource");
            CoreWebView2 configuredCore = null;
            // 页面以 blob URI 下载 JSON 或 Excel 文件。仅当 blob 来自当前受信任页面、
            // 位于当前认证源下，且文件扩展名与 MIME 一致时才解除取消。
            EventHandler<CoreWebView2DownloadStartingEventArgs> allowPageDownload = delegate(object sender, CoreWebView2DownloadStartingEventArgs args)
            {
                // This handler only ever sets Cancel to false, and it is subscribed after
                // policy.AttachCore. Errors while reading the download arguments leave the
                // download as it already was.
                try
                {
                    if (configuredCore != null && AllowsBlobDownload(
                        authBase,
                        configuredCore.Source,
                        args.DownloadOperation.Uri,
                        args.ResultFilePath,
                        args.DownloadOperation.MimeType))
                    {
                        args.Cancel = false;
                    }
                }
                catch (InvalidOperationException) { }
                catch (System.Runtime.InteropServices.COMException) { }
            };
            WebViewUserControl view = new WebViewUserControl(launch.AbsoluteUri, policy.AllowsMessage, core =>
            {
                configuredCore = core;
                policy.AttachCore(core);
                core.DownloadStarting += allowPageDownload;
            }, true);
            // Answers "cost" for GetAppSource and null for any other action.
            view.RegisterHandler(delegate(string action, JObject payload, string id)
            {
                return Task.FromResult<JToken>(action == "GetAppSource" ? (JToken)new JValue("cost") : null);
            });
            // Detaches the download handler, ignoring errors from a core that is already gone, and
            // disposes the policy.
            view.SetOnClosingCallback(delegate(WebView2 webView)
            {
                if (configuredCore != null)
                {
                    try
                    {
                        configuredCore.DownloadStarting -= allowPageDownload;
                    }
                    catch (InvalidOperationException) { }
                    catch (System.Runtime.InteropServices.COMException) { }
                }
                policy.Dispose();
                configuredCore = null;
            });
            return view;
        }

        /// <summary>授权当前受信任页面创建的 blob 下载。空格、控制字符和百分号编码
        /// 一律拒绝；只允许 JSON 或 xlsx 文件。</summary>
        internal static bool AllowsBlobDownload(Uri authBase, string source, string raw, string resultPath, string mimeType)
        {
            // Plain string checks run before any parsing: a length cap, the "blob:" prefix, and no
            // backslash or '%', so no percent-encoded form can slip past the later comparisons.
            if (authBase == null || string.IsNullOrWhiteSpace(raw) || raw.Length > 2048 ||
                !raw.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) ||
                raw.IndexOf('\\') >= 0 || raw.IndexOf('%') >= 0)
            {
                return false;
            }
            foreach (char value in raw)
            {
                if (char.IsControl(value) || char.IsWhiteSpace(value)) { return false; }
            }
            Uri sourceUri, blobUri;
            // The current page must be the cost page with no fragment. The URI after "blob:" must
            // share the auth base's origin and carry no user info, query or fragment.
            if (!BusinessWebViewPolicy.IsPage(BrowserIdentityPolicy.GetBusinessPageUri(authBase, RelativePage), source) ||
                !Uri.TryCreate(source, UriKind.Absolute, out sourceUri) || !string.IsNullOrEmpty(sourceUri.Fragment) ||
                // blob 的来源必须是当前认证源，且不得带 user info、query 或 fragment。
                !Uri.TryCreate(raw.Substring(5), UriKind.Absolute, out blobUri) ||
                !BrowserIdentityPolicy.SameOrigin(authBase, blobUri) ||
                !string.IsNullOrEmpty(blobUri.UserInfo) || !string.IsNullOrEmpty(blobUri.Query) || !string.IsNullOrEmpty(blobUri.Fragment))
            {
                return false;
            }
            Guid browserToken;
            // The path must be exactly "/" plus a GUID in D format (36 characters, so a path of
            // 37). The text after "blob:" must then equal the rebuilt form (GetLeftPart(Authority)
            // + "/" + guid), ignoring case, which rejects any form that Uri would normalize. For
            // example, GetLeftPart omits a default port, so an explicit ":443" on an https origin
            // does not match.
            if (!Guid.TryParseExact(blobUri.AbsolutePath.TrimStart('/'), "D", out browserToken) ||
                blobUri.AbsolutePath.Length != 37 ||
                !string.Equals(raw.Substring(5), blobUri.GetLeftPart(UriPartial.Authority) + "/" + browserToken.ToString("D"), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(resultPath) || string.IsNullOrWhiteSpace(mimeType))
            {
                return false;
            }
            // 冒号只允许作为盘符出现。
            if (resultPath.IndexOf(':') >= 0)
            {
                // A colon is allowed only at index 1, as a drive letter. "C:\out\a.json" passes,
                // "C:\a.json:x" fails on its second colon, and "report.json:x" fails because index
                // 1 is not a colon.
                if (resultPath.Length < 3 || (resultPath[1] != ':') || resultPath.IndexOf(':', 2) >= 0)
                {
                    return false;
                }
            }
            try
            {
                // GetFileName may throw ArgumentException for invalid path characters; the catch
                // below turns that into a refusal.
                string fileName = Path.GetFileName(resultPath);
                if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return false;
                }
                string extension = Path.GetExtension(fileName);
                // MIME parameters are dropped, so "application/json; charset=utf-8" compares as
                // "application/json".
                string mime = mimeType.Split(';')[0].Trim();
                // Extension and MIME type must match as a pair: .json with application/json, or
                // .xlsx with the spreadsheet type. Any other combination is refused.
                return (string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(mime, "application/json", StringComparison.OrdinalIgnoreCase)) ||
                       (string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(mime, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", StringComparison.OrdinalIgnoreCase));
            }
            catch (ArgumentException) { return false; }
        }
    }

}
