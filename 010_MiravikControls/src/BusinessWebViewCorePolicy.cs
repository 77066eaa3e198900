/*
 * The policy stores authBase, the business page Uri (resolved once) and an ordinal set of allowed
 * actions. AttachCore subscribes five CoreWebView2 events, and Detach removes them. Dispose and
 * every re-attach call Detach, so at most one core is hooked at a time. Top-level navigation is
 * allowed only when IsPage matches or BrowserIdentityPolicy reports an account page. Frame
 * navigations and downloads must pass TryGetDownloadUri. New windows are swallowed and permission
 * requests are denied.
 */
using System;
using System.Collections.Generic;
using Miravik.Common;
using Microsoft.Web.WebView2.Core;

namespace Miravik.Controls
{
    /// <summary>
    /// 业务网页的 WebView2 安全策略：只接受统一登录中心下指定业务页发来的、在允许列表中的消息；
    /// 顶层导航只允许该业务页与账号页（登录、交接），子框架只允许本应用下的地址；新窗口与权限请求
    /// 一律拒绝，下载只允许本应用下的文件。
    /// </summary>
    public sealed class BusinessWebViewCorePolicy : IDisposable
    {
        private readonly Uri _authBase;
        private readonly Uri _page;
        /// <summary>
        /// Ordinal comparison makes action names case-sensitive. A null allowedActions array gives
        /// an empty set, so AllowsMessage then always returns false.
        /// </summary>
        private readonly HashSet<string> _allowedActions;
        private CoreWebView2 _core;

        public BusinessWebViewCorePolicy(Uri authBase, string page, string[] allowedActions)
        {
            _authBase = authBase ?? throw new ArgumentNullException(nameof(authBase));
            _page = BrowserIdentityPolicy.GetBusinessPageUri(authBase, page);
            _allowedActions = new HashSet<string>(allowedActions ?? Array.Empty<string>(), StringComparer.Ordinal);
        }

        /// <summary>
        /// 挂接到 WebView2 内核；须在导航开始前调用。
        /// </summary>
        public void AttachCore(CoreWebView2 core)
        {
            if (core == null) throw new ArgumentNullException(nameof(core));
            // Detaching first means that attaching to a new core unhooks the old one, and
            // attaching the same core twice does not double-subscribe.
            Detach();
            _core = core;
            core.NavigationStarting += OnNavigationStarting;
            core.FrameNavigationStarting += OnFrameNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.PermissionRequested += OnPermissionRequested;
            core.DownloadStarting += OnDownloadStarting;
        }

        /// <summary>
        /// 消息来自业务页且动作在允许列表中。
        /// </summary>
        public bool AllowsMessage(string source, string action)
        {
            // Null or empty actions are rejected before the set lookup and the source check.
            return !string.IsNullOrEmpty(action) && _allowedActions.Contains(action) && IsPage(_page, source);
        }

        /// <summary>
        /// source 是否就是 page（同源、同路径，不含账号信息；查询串与片段不参与比较）。
        /// </summary>
        public static bool IsPage(Uri page, string source)
        {
            // Relative or unparsable source strings are rejected.
            if (page == null || string.IsNullOrEmpty(source) || !Uri.TryCreate(source, UriKind.Absolute, out Uri uri))
                return false;
            // The path comparison ignores case, while the query and fragment are ignored
            // altogether. A source with path /app/page?x=1#a matches a page path of /App/Page, but
            // /app/page/ does not, because of the trailing slash.
            return BrowserIdentityPolicy.SameOrigin(page, uri) && string.IsNullOrEmpty(uri.UserInfo)
                && string.Equals(page.AbsolutePath, uri.AbsolutePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 下载地址须为统一登录中心本应用下的文件地址（同源、无账号信息、无片段）。
        /// </summary>
        public static bool TryGetDownloadUri(Uri authBase, string raw, out Uri uri)
        {
            uri = null;
            // Any raw string containing a backslash is refused before Uri parsing can normalise
            // it.
            if (authBase == null || string.IsNullOrEmpty(raw) || raw.IndexOf('\\') >= 0
                || !Uri.TryCreate(raw, UriKind.Absolute, out Uri candidate))
                return false;
            // IsBaseOf keeps the file under authBase's path. With a base path of /app/,
            // /app/files/x.pdf passes and /other/x.pdf fails, even on the same origin.
            if (!BrowserIdentityPolicy.SameOrigin(authBase, candidate) || !string.IsNullOrEmpty(candidate.UserInfo)
                || !string.IsNullOrEmpty(candidate.Fragment) || !authBase.IsBaseOf(candidate))
                return false;
            uri = candidate;
            return true;
        }

        public void Dispose()
        {
            Detach();
        }

        private void Detach()
        {
            // The field is cleared before unhooking, so a second Detach finds null and does
            // nothing.
            CoreWebView2 core = _core;
            _core = null;
            if (core == null) return;
            core.NavigationStarting -= OnNavigationStarting;
            core.FrameNavigationStarting -= OnFrameNavigationStarting;
            core.NewWindowRequested -= OnNewWindowRequested;
            core.PermissionRequested -= OnPermissionRequested;
            core.DownloadStarting -= OnDownloadStarting;
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // Navigation is cancelled unless the target is the business page itself or an account
            // page.
            args.Cancel = !IsPage(_page, args.Uri) && !BrowserIdentityPolicy.IsAccountPage(_authBase, args.Uri);
        }

        private void OnFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // Frames follow the download rule: same origin, under authBase, with no user info or
            // fragment.
            args.Cancel = !TryGetDownloadUri(_authBase, args.Uri, out _);
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // Marking the request handled without supplying a window means no popup is opened.
            args.Handled = true;
        }

        private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs args)
        {
            args.State = CoreWebView2PermissionState.Deny;
        }

        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs args)
        {
            // A missing DownloadOperation gives a null address, which TryGetDownloadUri rejects,
            // so the download is cancelled.
            args.Cancel = !TryGetDownloadUri(_authBase, args.DownloadOperation?.Uri, out _);
        }
    }
}
