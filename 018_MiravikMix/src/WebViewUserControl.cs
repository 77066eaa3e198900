/*
 * Hosts a page inside a UserControl, for use in a task pane or a form, by wrapping a WebViewBridge
 * owned by the control; its public members forward to the bridge. Page activation sets
 * TaskPaneWasActive, and disposal closes the bridge.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Mix
{
    /// <summary>
    /// 承载一个本地/网站 HTML 页面的用户控件（任务窗格或窗体内使用），消息约定见 WebViewBridge。
    /// </summary>
    public partial class WebViewUserControl : UserControl
    {
        /// <summary>
        /// 页面获得过焦点（TASK_PANE_ACTIVE / MIRAVIK_FOCUS_WEBVIEW / WebView2 获得焦点）；
        /// 宿主通过反射读取并复位，用来把键盘焦点还给工作表。
        /// </summary>
        public bool TaskPaneWasActive;

        /// <summary>
        /// Created once in the constructor; it adds its WebView2 to this control and begins loading
        /// immediately.
        /// </summary>
        private readonly WebViewBridge bridge;

        /// <param name="url">file: 地址、绝对路径或相对安装目录的路径，或网站地址</param>
        public WebViewUserControl(string url, Func<string, string, bool> allowMessage = null, Action<CoreWebView2> configureCore = null, bool business = false)
        {
            bridge = new WebViewBridge(this, url, allowMessage, configureCore);
            // Only sets the flag; nothing in this class clears it.
            bridge.PageActivated += () => TaskPaneWasActive = true;
        }

        /// <summary>页面地址（绝对地址）。</summary>
        public string Url => bridge.Url;

        /// <summary>内部的 WebView2 控件。</summary>
        public WebView2 WebView => bridge.WebView;

        /// <summary>页面是否已报告就绪。</summary>
        public bool IsPageReady => bridge.IsReady;

        /// <summary>注册页面消息处理器；返回值作为对该消息 id 的回复发回页面。</summary>
        public void RegisterHandler(Func<string, JObject, string, Task<JToken>> handler)
        {
            bridge.RegisterHandler(handler);
        }

        /// <summary>向页面推送 { type, payload }；页面就绪前排队。</summary>
        public Task SendSafeMessage(string type, object payload)
        {
            return bridge.SendSafeMessage(type, payload);
        }

        /// <summary>页面就绪后执行（已就绪则立即执行）。</summary>
        public Task AddOnReadyActionAsync(Func<CoreWebView2, Task> action)
        {
            return bridge.AddOnReadyActionAsync(action);
        }

        /// <summary>释放 WebView2 之前调用（停止媒体、释放 COM 对象等）。</summary>
        public void SetOnClosingCallback(Action<WebView2> onClosing)
        {
            bridge.SetOnClosingCallback(onClosing);
        }

        /// <summary>不抛异常的脚本执行；失败时返回 null。</summary>
        public Task<string> SafeExecuteScriptAsync(string script)
        {
            return bridge.SafeExecuteScriptAsync(script);
        }

        /// <summary>
        /// The bridge is closed first, so pending ready actions are canceled and the closing
        /// callback runs before base.Dispose disposes the child WebView2.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                bridge.Close();
            }
            base.Dispose(disposing);
        }
    }
}
