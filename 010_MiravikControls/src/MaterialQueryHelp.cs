/*
 * Shows a dialog whose embedded WebView2 browser opens a material price query page, optionally
 * with a search term filled in. The constructor starts WebView2 setup at once in a shared user
 * data folder. The Load handler awaits that setup, then takes one of three routes: a handoff
 * business page guarded by a policy object, an error when the account center is configured but no
 * auth base is available, or a direct URL carrying the term and user id. On the handoff route,
 * each completed navigation runs ApplyInitialSearch, which pushes the term into the page's script
 * state until one attempt succeeds.
 */
using Miravik.Common;
using Miravik.License;
using Miravik.Model;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Miravik.Controls
{
    public class MaterialQueryHelp : Form
    {
        /// <summary>
        /// Never null after construction; an empty or blank value turns off the injected search.
        /// </summary>
        private string strSearch;
        private const string MaterialPage = "admin/EvvoTecWeb/EJSerchPriceWeb.aspx";
        /// <summary>
        /// Started by the constructor and awaited by Load, so CoreWebView2 exists before Load
        /// touches it.
        /// </summary>
        private readonly Task _initialization;
        /// <summary>
        /// Set only on the handoff route; the Disposed handler and ApplyInitialSearch depend on
        /// that.
        /// </summary>
        private BusinessWebViewCorePolicy _businessPolicy;
        private Uri _businessPage;
        /// <summary>
        /// Set once the script reports success, so later navigations don't search again.
        /// </summary>
        private bool _initialSearchApplied;
        /// <summary>
        /// Set while a run is between awaits, so an overlapping NavigationCompleted cannot start a
        /// second run.
        /// </summary>
        private bool _applyingInitialSearch;
        private IContainer components = null;
        private Panel panel1;
        private Microsoft.Web.WebView2.WinForms.WebView2 webView21;

        public MaterialQueryHelp()
            : this(string.Empty)
        {
        }

        public MaterialQueryHelp(string strSearch)
        {
            this.strSearch = strSearch ?? string.Empty;
            InitializeComponent();
            this.Size = Local.AdapterDialogSize();
            Text = "易造价生产资料价格查询";
            // Setup begins before the form is shown; its exceptions surface only where Load awaits
            // this task.
            _initialization = InitializeCoreWebView2Async();
            // Null-conditional, because the direct and failing routes never create a policy.
            Disposed += (sender, args) => _businessPolicy?.Dispose();
        }

        private void WebView21_CoreWebView2InitializationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                webView21.CoreWebView2.ContextMenuRequested += CoreWebView2_ContextMenuRequested;
            }
        }

        private void CoreWebView2_ContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            // Marking the event handled stops the browser from showing its right-click menu.
            e.Handled = true;
        }

        /// <summary>
        /// Being async void, it must catch everything itself, so every failure here ends in one log
        /// line and one message box.
        /// </summary>
        private async void MaterialQueryHelp_Load(object sender, EventArgs e)
        {
            try
            {
                await _initialization;
                // The user may close the form while setup is awaited.
                if (IsDisposed || Disposing)
                {
                    return;
                }

                if (BrowserIdentityHandoff.TryGetAuthBase(out var authBase))
                {
                    _businessPage = BrowserIdentityPolicy.GetBusinessPageUri(authBase, MaterialPage);
                    _businessPolicy = new BusinessWebViewCorePolicy(authBase, MaterialPage, Array.Empty<string>());
                    _businessPolicy.AttachCore(webView21.CoreWebView2);
                    // Subscribed before Source is set, so the first completed navigation is not
                    // missed.
                    webView21.CoreWebView2.NavigationCompleted += ApplyInitialSearch;
                    var launch = await BrowserIdentityHandoff.PrepareBusinessPageAsync(MaterialPage, true);
                    if (!IsDisposed && !Disposing)
                    {
                        webView21.Source = launch.Address;
                    }
                    return;
                }
                // An account center with no usable auth base is an error that goes to the catch
                // block; it never falls back to the direct URL.
                if (BrowserIdentityPolicy.IsAccountCenterConfigured)
                {
                    throw new InvalidOperationException("统一登录中心配置无效，请检查业务应用地址。");
                }
                // When not connected, no page is loaded and no message is shown.
                if (CloundUrlMethod.isConnected())
                {
                    UserInfo userInfo = UserSession.CurrentUser;
                    if (userInfo == null)
                    {
                        throw new InvalidOperationException("获取不到用户信息，请先登录。");
                    }

                    // TrimEnd stops a Domain ending in '/' from producing "//admin"; the term is
                    // escaped as query data.
                    webView21.Source = new Uri(MiravikInfo.Domain.TrimEnd('/') + "/admin/EvvoTecWeb/EJSerchPriceWeb.aspx?strSearch=" + Uri.EscapeDataString(strSearch) + "&uid=" + userInfo.Id.ToString());
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged.
                LogHelper.Warn("材料价格查询页面无法打开：" + ex.GetType().Name);
                if (!IsDisposed && !Disposing)
                {
                    MessageBox.Show("材料价格查询无法打开，请检查登录服务与网络连接。");
                }
            }
        }

        private async void ApplyInitialSearch(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            // Runs only after a successful navigation that is still on the business page, with a
            // non-blank term and no earlier or running success.
            if (!args.IsSuccess || _initialSearchApplied || _applyingInitialSearch
                || string.IsNullOrWhiteSpace(strSearch) || !BusinessWebViewCorePolicy.IsPage(_businessPage, webView21.CoreWebView2.Source))
            {
                return;
            }
            _applyingInitialSearch = true;
            try
            {
                string escapedSearch = JsonConvert.SerializeObject(strSearch, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
                string escapedPath = JsonConvert.SerializeObject(_businessPage.AbsolutePath);
                // The script returns false if the path changed or the app's Vue instance or its
                // onSearch is not ready yet, so a caller can retry; otherwise it sets the input,
                // runs the search and returns true.
                string script = "(function(){if(location.pathname!==" + escapedPath + ")return false;var element=document.getElementById('app'),vm=element&&element.__vue__;if(!vm||typeof vm.onSearch!=='function')return false;vm.input=" + escapedSearch + ";vm.onSearch();return true;})()";
                // At most 30 tries 100 ms apart, about three seconds plus script time, for the
                // page's scripts to finish mounting.
                for (int attempt = 0; attempt < 30 && !IsDisposed && !Disposing; attempt++)
                {
                    if (!BusinessWebViewCorePolicy.IsPage(_businessPage, webView21.CoreWebView2.Source)) return;
                    // ExecuteScriptAsync returns the result as JSON, so a boolean true comes back
                    // as the text "true".
                    if (string.Equals(await webView21.CoreWebView2.ExecuteScriptAsync(script), "true", StringComparison.Ordinal))
                    {
                        _initialSearchApplied = true;
                        break;
                    }
                    await Task.Delay(100);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("材料价格查询初始搜索未完成：" + ex.GetType().Name);
            }
            finally
            {
                // Cleared even after failure, so a later navigation may try again if no success
                // was recorded.
                _applyingInitialSearch = false;
            }
        }

        private async Task InitializeCoreWebView2Async()
        {
            string userDataFolder = MiravikInfo.WebViewUserDataFolder;
            if (!System.IO.Directory.Exists(userDataFolder)) { System.IO.Directory.CreateDirectory(userDataFolder); }

            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
            // Stops if the form or control went away during environment creation.
            if (IsDisposed || Disposing || webView21 == null || webView21.IsDisposed) return;

            try
            {
                await webView21.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                if (IsDisposed || Disposing || webView21 == null || webView21.IsDisposed) return;
                LogHelper.Warn("MaterialQueryHelp WebView2 指定环境失败，回退默认环境：" + ex.Message);
                // This fallback uses the default user data folder, so it does not share the
                // profile in MiravikInfo.WebViewUserDataFolder.
                await webView21.EnsureCoreWebView2Async();
            }
            // Menu suppression is attached here because nothing else in this form subscribes to
            // initialization completion.
            if (!IsDisposed && !Disposing && !webView21.IsDisposed && webView21.CoreWebView2 != null)
                webView21.CoreWebView2.ContextMenuRequested += CoreWebView2_ContextMenuRequested;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Builds a panel that fills the form, with the WebView2 filling the panel, and wires Load.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MaterialQueryHelp));
            panel1 = new Panel();
            webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
            panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(webView21)).BeginInit();
            SuspendLayout();
            panel1.Controls.Add(webView21);
            panel1.Dock = DockStyle.Fill;
            panel1.Location = new Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new Size(992, 621);
            panel1.TabIndex = 0;
            // 
            // webView21
            // 
            webView21.AllowExternalDrop = true;
            webView21.BackColor = Color.White;
            webView21.CreationProperties = null;
            webView21.DefaultBackgroundColor = Color.White;
            webView21.Dock = DockStyle.Fill;
            webView21.Location = new Point(0, 0);
            webView21.Margin = new Padding(6);
            webView21.Name = "webView21";
            webView21.Size = new Size(992, 621);
            webView21.TabIndex = 6;
            webView21.ZoomFactor = 1D;
            // 
            // MaterialQueryHelp
            // 
            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(992, 621);
            Controls.Add(panel1);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Name = "MaterialQueryHelp";
            StartPosition = FormStartPosition.CenterScreen;
            Load += new EventHandler(MaterialQueryHelp_Load);
            panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(webView21)).EndInit();
            ResumeLayout(false);
        }
    }
}
