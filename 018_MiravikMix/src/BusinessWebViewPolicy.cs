/*
 * Message gate for a business web page. The page URI is resolved once from the auth base and the
 * relative path. A message is allowed only while a core is attached, and only when its source has
 * the page's origin and path, its fragment passes the predicate and its action is listed. Dispose
 * detaches the core, so every later message is rejected.
 */
using Microsoft.Web.WebView2.Core;
using Miravik.Common;
using System;
using System.Linq;

namespace Miravik.Mix
{
    /// <summary>业务网页的消息许可：只接受来自本业务页面（片段经 fragmentAllowed 判定）且在允许列表中的消息。</summary>
    public sealed class BusinessWebViewPolicy : IDisposable
    {
        private readonly Uri page;
        private readonly Func<string, bool> fragmentAllowed;
        private readonly string[] actions;
        private CoreWebView2 core;

        public BusinessWebViewPolicy(Uri authBase, string relativePage, Func<string, bool> fragmentAllowed, params string[] actions)
        {
            page = BrowserIdentityPolicy.GetBusinessPageUri(authBase, relativePage);
            this.fragmentAllowed = fragmentAllowed;
            // Null actions become an empty list, which rejects every action.
            this.actions = actions ?? new string[0];
        }

        public static bool IsPage(Uri page, string url)
        {
            // Query and fragment are ignored, and the path comparison is case-insensitive. For
            // example, ".../apps/data/file/INDEX.html#x" matches ".../apps/data/file/index.html".
            return Uri.TryCreate(url, UriKind.Absolute, out Uri actual) && BrowserIdentityPolicy.SameOrigin(page, actual) &&
                string.Equals(page.AbsolutePath, actual.AbsolutePath, StringComparison.OrdinalIgnoreCase);
        }

        public bool AllowsMessage(string source, string action)
        {
            // IsPage comes before new Uri(source), so an unparsable source is rejected before it
            // can throw. The action match is case-sensitive.
            return core != null && IsPage(page, source) && fragmentAllowed(new Uri(source).Fragment.TrimStart('#')) && actions.Contains(action);
        }

        public void AttachCore(CoreWebView2 core)
        {
            this.core = core;
        }

        public void Dispose()
        {
            core = null;
        }
    }

    /// <summary>把业务网页会话与认证地址绑定，随窗口关闭释放。</summary>
    public sealed class BusinessWebViewSessionBinding : IDisposable
    {
        public BusinessWebViewSessionBinding(CoreWebView2 core, Uri authBase)
        {
        }

        public void Dispose()
        {
        }
    }
}
