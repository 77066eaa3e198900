/*
 * Injects a style element that hides sidebar and bottom-bar elements on a documentation page,
 * matching them by parts of their class names.
 */
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Miravik.Mix
{
    public static partial class WebViewJsToolkit
    {
        /// <summary>
        /// 在帮助文档页（语雀）中隐藏外层侧栏和/或正文底部的操作栏，只留正文。
        /// 页面未就绪时什么也不做。
        /// </summary>
        public static Task<string> HideYuequePageAsync(CoreWebView2 core, bool hideOuterSidebar = true, bool hideMarkdownBottomBar = true)
        {
            // Returns a null result without running any script when there is no core or nothing to
            // hide.
            if (core == null || (!hideOuterSidebar && !hideMarkdownBottomBar))
            {
                return Task.FromResult<string>(null);
            }

            var css = new System.Text.StringBuilder();
            if (hideOuterSidebar)
            {
                css.Append("aside,[class*='sidebar'],[class*='Sidebar'],[class*='side-nav']{display:none !important;}");
            }
            if (hideMarkdownBottomBar)
            {
                css.Append("[class*='bottom-bar'],[class*='BottomBar'],[class*='doc-footer'],[class*='DocFooter']{display:none !important;}");
            }

            // JsonConvert.ToString turns the CSS into a quoted, escaped JavaScript string literal;
            // the style goes into head, or into the root element when there is no head.
            string script = "(function(d){var s=d.createElement('style');s.textContent=" +
                Newtonsoft.Json.JsonConvert.ToString(css.ToString()) +
                ";(d.head||d.documentElement).appendChild(s);})(document);";
            return core.ExecuteScriptAsync(script);
        }
    }
}
