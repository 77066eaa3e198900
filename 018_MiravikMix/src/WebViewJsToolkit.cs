using System.Threading.Tasks;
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
            return webView.ExecuteScriptAsync(
                "(function(d){d.querySelectorAll('video,audio').forEach(function(m){try{m.pause();}catch(e){}});" +
                "d.querySelectorAll('iframe').forEach(function(f){try{f.contentDocument.querySelectorAll('video,audio').forEach(function(m){m.pause();});}catch(e){}});})(document);");
        }
    }
}
