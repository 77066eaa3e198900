/*
 * Extension and static helpers that run fixed JavaScript in a page through ExecuteScriptAsync;
 * each returns a null result without running anything when there is no usable WebView2 or nothing
 * to do.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Microsoft.Web.WebView2.WinForms;

namespace Miravik.Mix
{
    /// <summary>对页面执行的常用脚本。</summary>
    public static partial class WebViewJsToolkit
    {
        /// <summary>暂停页面（含同源 iframe）中的音视频。</summary>
        public static Task<string> StopAllMediaAsync(this WebView2 webView)
        {
            if (webView == null || webView.IsDisposed || webView.CoreWebView2 == null) return Task.FromResult<string>(null);
            // Reading an iframe document from another origin throws; each iframe has its own
            // try/catch, so the failing one is skipped and the others are still paused.
            return webView.ExecuteScriptAsync(
                "(function(d){d.querySelectorAll('video,audio').forEach(function(m){try{m.pause();}catch(e){}});" +
                "d.querySelectorAll('iframe').forEach(function(f){try{f.contentDocument.querySelectorAll('video,audio').forEach(function(m){m.pause();});}catch(e){}});})(document);");
        }

        /// <summary>
        /// 页面中每个（同源）iframe 加载后，隐藏其中匹配 selectors 的元素（如 "header"、"footer"）；之后加入的 iframe 同样处理。
        /// </summary>
        public static Task<string> SetupDefaultIframeListenerAsync(CoreWebView2 webView, List<string> selectors)
        {
            if (webView == null || selectors == null || selectors.Count == 0) return Task.FromResult<string>(null);
            // The selectors become one CSS selector list sent as a JavaScript string, e.g.
            // ["header","footer"] becomes "header,footer".
            string list = JsonConvert.SerializeObject(string.Join(",", selectors));
            // __miravikHook marks iframes already hooked, so the MutationObserver, which rescans
            // on every DOM change in the document, adds only one load listener per iframe; hide
            // runs at once and again after every later load.
            return webView.ExecuteScriptAsync(
                "(function(sel){function hide(f){try{f.contentDocument.querySelectorAll(sel).forEach(function(e){e.style.display='none';});}catch(e){}}" +
                "function hook(f){if(f.__miravikHook)return;f.__miravikHook=true;f.addEventListener('load',function(){hide(f);});hide(f);}" +
                "document.querySelectorAll('iframe').forEach(hook);" +
                "new MutationObserver(function(){document.querySelectorAll('iframe').forEach(hook);}).observe(document.documentElement,{childList:true,subtree:true});})(" + list + ");");
        }
    }
}
