/*
 * Shows one page in a standalone window by wrapping a WebViewBridge with the form as its owner;
 * the form's public members forward to the bridge. When the page sends dragWindow, the form starts
 * a native title-bar move through two user32 calls. The bridge is closed when closing is not
 * canceled and again on disposal, where the repeated call does nothing.
 */
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Model;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Mix
{
    /// <summary>
    /// 承载一个 HTML 页面的独立窗口，消息约定与 WebViewUserControl 相同（见 WebViewBridge）。
    /// </summary>
    public partial class WebViewForm : Form
    {
        private readonly WebViewBridge bridge;
        /// <summary>
        /// Checked on every drag request, so a page cannot move a window that was created with
        /// draggable false.
        /// </summary>
        private readonly bool draggable;

        /// <param name="url">页面地址或路径</param>
        /// <param name="size">窗口大小</param>
        /// <param name="maximizeBox">显示最大化按钮</param>
        /// <param name="sizable">可调整大小</param>
        /// <param name="draggable">页面可请求拖动窗口（dragWindow）</param>
        public WebViewForm(string url, Size size, bool maximizeBox, bool sizable, bool draggable,
            Func<string, string, bool> allowMessage = null, Action<CoreWebView2> configureCore = null)
        {
            this.draggable = draggable;
            // Falls back to an empty title when the product name is null.
            Text = MiravikInfo.ProductName ?? string.Empty;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = size;
            MaximizeBox = maximizeBox;
            MinimizeBox = true;
            // A non-sizable window gets a fixed single border.
            FormBorderStyle = sizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle;
            ShowInTaskbar = true;
            if (MiravikInfo.logo != null)
            {
                Icon = MiravikInfo.logo;
            }
            // The bridge adds its WebView2 to this form and starts loading at once.
            bridge = new WebViewBridge(this, url, allowMessage, configureCore);
            // The bridge raises DragRequested when the page sends dragWindow.
            bridge.DragRequested += OnDragRequested;
        }

        /// <param name="url">页面地址或路径</param>
        /// <param name="size">窗口尺寸类型（WindowSizeHelper.GetBaseWindowSize）</param>
        public WebViewForm(string url, WindowSizeType size, bool maximizeBox, bool sizable, bool draggable)
            : this(url, WindowSizeHelper.GetBaseWindowSize(size), maximizeBox, sizable, draggable)
        {
            // The base size set by the chained constructor still applies when the window is later
            // restored.
            if (size == WindowSizeType.最大化)
            {
                WindowState = FormWindowState.Maximized;
            }
        }

        /// <summary>页面地址（绝对地址）。</summary>
        public string Url => bridge.Url;

        /// <summary>内部的 WebView2 控件。</summary>
        public WebView2 WebView => bridge.WebView;

        /// <summary>页面是否已报告就绪。</summary>
        public bool IsPageReady => bridge.IsReady;

        public void RegisterHandler(Func<string, JObject, string, Task<JToken>> handler)
        {
            bridge.RegisterHandler(handler);
        }

        public Task SendSafeMessage(string type, object payload)
        {
            return bridge.SendSafeMessage(type, payload);
        }

        public Task AddOnReadyActionAsync(Func<CoreWebView2, Task> action)
        {
            return bridge.AddOnReadyActionAsync(action);
        }

        public void SetOnClosingCallback(Action<WebView2> onClosing)
        {
            bridge.SetOnClosingCallback(onClosing);
        }

        public Task<string> SafeExecuteScriptAsync(string script)
        {
            return bridge.SafeExecuteScriptAsync(script);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base call runs first so FormClosing handlers can cancel; the bridge is closed
            // only when closing goes ahead.
            base.OnFormClosing(e);
            if (!e.Cancel)
            {
                bridge.Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Closing here also covers a form disposed without being closed; the bridge
                // ignores a second Close.
                bridge.Close();
            }
            base.Dispose(disposing);
        }

        private void OnDragRequested()
        {
            // No drag while maximized or when the window was created with draggable false.
            if (!draggable || WindowState == FormWindowState.Maximized)
            {
                return;
            }
            try
            {
                // 与标题栏拖动相同：松开左键后交给系统移动窗口。
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                LogHelper.Warn("当前环境不支持拖动窗口: " + ex.Message);
            }
        }

        /// <summary>
        /// Win32 message for a left button press in the non-client area, paired with HTCAPTION, the
        /// hit-test code for the title bar.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
