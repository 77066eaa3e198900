/*
 * Hosts a WebView2 browser that fills the control, loads a quota query page under the configured
 * domain, and passes selections made in that page to the ShowSearchUI callback. The constructor
 * starts the asynchronous setup without awaiting it and then stores the callback. When an identity
 * handoff base is available, navigation is limited to the trusted page or account pages, popups
 * and permission requests are refused, and a prepared launch address is loaded; otherwise the
 * plain page URL is loaded. Web messages are accepted only from the trusted page's origin and
 * path, then dispatched by their action field.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json;
using Miravik.Common;
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace Miravik.Controls.Search
{
    public partial class RoadDEGLJQueryHelpHtml : UserControl
    {
        // Action委托，用于传递给WebView2，以执行C#的后续操作
        public Action<string, int, string> ShowSearchUI { get; set; }
        /// <summary>
        /// Assigned before the message handler is subscribed, so the handler always compares
        /// against the page set here.
        /// </summary>
        private Uri _trustedPage;

        public RoadDEGLJQueryHelpHtml(Action<string, int, string> showSearchUI)
        {
            InitializeComponent();
            // This async void method returns at its first await, so ShowSearchUI is assigned right
            // after; its exceptions are caught inside because the caller cannot observe them.
            InitializeWebView();
            this.ShowSearchUI = showSearchUI; //Action委托，用于传递给WebView2，以执行C#的后续操作
        }

        private async void InitializeWebView()
        {
            webView21.Dock = DockStyle.Fill;

            try
            {
                string localPagePath = MiravikInfo.Domain.TrimEnd('/') + "/admin/EvvoTecWeb/QuotaQuery.aspx";
                // The browser environment stores its profile here, so the folder is created first
                // if it does not exist.
                string userDataFolder = MiravikInfo.WebViewUserDataFolder;
                if (!Directory.Exists(userDataFolder))
                    Directory.CreateDirectory(userDataFolder);

                try
                {
                    var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                    try
                    {
                        // If the custom environment is rejected, the default environment is used
                        // so the page can still load.
                        await webView21.EnsureCoreWebView2Async(environment);
                    }
                    catch (Exception environmentEx)
                    {
                        LogHelper.Warn("RoadDEGLJQueryHelpHtml WebView2 指定环境失败，回退默认环境：" + environmentEx.Message);
                        await webView21.EnsureCoreWebView2Async();
                    }

                    // 设置源
                    _trustedPage = new Uri(localPagePath);
                    if (Miravik.License.BrowserIdentityHandoff.TryGetAuthBase(out Uri authBase))
                    {
                        webView21.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                        // A target passes only if it is absolute, has the trusted page's origin,
                        // has no user info and has the same path ignoring case, with any query
                        // allowed. For example, /ADMIN/evvotectweb/quotaquery.aspx?x=1 on the same
                        // host passes, while /admin/other.aspx is cancelled unless it is an
                        // account page.
                        webView21.CoreWebView2.NavigationStarting += (o, args) =>
                        {
                            Uri target;
                            bool trusted = Uri.TryCreate(args.Uri, UriKind.Absolute, out target) &&
                                Miravik.Common.BrowserIdentityPolicy.SameOrigin(_trustedPage, target) &&
                                string.IsNullOrEmpty(target.UserInfo) &&
                                string.Equals(_trustedPage.AbsolutePath, target.AbsolutePath, StringComparison.OrdinalIgnoreCase);
                            if (!trusted && !Miravik.Common.BrowserIdentityPolicy.IsAccountPage(authBase, args.Uri))
                                args.Cancel = true;
                        };
                        webView21.CoreWebView2.NewWindowRequested += (o, args) => args.Handled = true;
                        webView21.CoreWebView2.PermissionRequested += (o, args) =>
                            args.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
                        var launch = await Miravik.License.BrowserIdentityHandoff.PrepareBusinessPageAsync(
                                         "admin/EvvoTecWeb/QuotaQuery.aspx", true);
                        // The control may have been disposed while the launch address was being
                        // prepared, so the source is set only if it is still alive.
                        if (!this.IsDisposed && !this.Disposing)
                            webView21.Source = launch.Address;
                    }
                    else
                    {
                        // When an account center is configured but no auth base is available, the
                        // code raises an error instead of loading the page without the handoff.
                        if (Miravik.Common.BrowserIdentityPolicy.IsAccountCenterConfigured)
                            throw new InvalidOperationException("统一登录中心地址无效。");
                        webView21.Source = _trustedPage;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("加载失败，请重试或联系技术人员处理！");
                    LogHelper.Info("随机数据 加载页面异常：" + ex.Message);
                    // Returning here skips the message subscription, so a page that failed to load
                    // can never call back into C#.
                    return;
                }

                // 接收从HTML页面发出的消息
                webView21.CoreWebView2.WebMessageReceived += webView21_WebMessageReceived;
            }
            catch (Exception ex)
            {
                MessageBox.Show("WebView2初始化失败，请重试或联系技术人员处理！");
                LogHelper.Info("随机数据 初始化异常：" + ex.Message);
            }
        }

        private void webView21_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                Uri senderUri;
                // The same origin, user info and path rule as in navigation is applied, so
                // messages from any other page are silently dropped.
                if (!Uri.TryCreate(e.Source, UriKind.Absolute, out senderUri) ||
                    !Miravik.Common.BrowserIdentityPolicy.SameOrigin(this._trustedPage, senderUri) ||
                    !string.IsNullOrEmpty(senderUri.UserInfo) ||
                    !string.Equals(this._trustedPage?.AbsolutePath, senderUri.AbsolutePath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Members are bound at runtime, so a binding or conversion failure on the payload
                // throws into the catch below.
                dynamic msg = JsonConvert.DeserializeObject<MessageData>(e.WebMessageAsJson);
                LogHelper.WriteLog("msg.msg：" + msg.msg);
                LogHelper.WriteLog("msg.action：" + msg.action);

                switch (msg.action)
                {
                    // This is the only action acted on; its three data fields are passed on
                    // unchanged.
                    case "uiButton1_Click":
                        string TransformedCode = msg.data.TransformedCode;
                        int FileID = msg.data.FileID;
                        string DEZMName = msg.data.DEZMName;
                        uiButton1_Click(TransformedCode, FileID, DEZMName);
                        break;
                    default:
                        LogHelper.WriteLog("未知操作请求: " + msg.action + "," + msg.data);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("消息处理出错: " + ex.Message);
                LogHelper.Error(ex.Message);
            }
        }

        /// <summary>
        /// Passes the page's values to the callback supplied to the constructor.
        /// </summary>
        private void uiButton1_Click(string TransformedCode, int FileID, string DEZMName)
        {
            //HTML页面数据传给 C#
            ShowSearchUI(TransformedCode, FileID, DEZMName);
        }
    }
}
