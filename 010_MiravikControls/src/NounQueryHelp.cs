/*
 * Shows a dialog whose embedded WebView2 browser opens a term query page, passing the search term
 * and the current user's id in the query string. Each constructor starts WebView2 setup in the
 * shared user data folder without keeping the task. The Load handler sets the page address only
 * when connected and a user is found, and first subscribes the handler that suppresses the
 * right-click menu once the browser core is ready.
 */
using Miravik.Common;
using Miravik.Model;
using Microsoft.Web.WebView2.Core;
using MessageBox = System.Windows.Forms.MessageBox;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace Miravik.Controls
{
    public class NounQueryHelp : Form
    {
        /// <summary>
        /// The string constructor may store null here; Load substitutes an empty string when
        /// building the URL.
        /// </summary>
        private string strSearch;

        private Miravik.License.UserInfo userInfo;
        private IContainer components = null;
        private Panel panel1;
        private Microsoft.Web.WebView2.WinForms.WebView2 webView21;

        public NounQueryHelp()
        {
            strSearch = string.Empty;
            this.InitializeComponent();
            this.Size = Local.AdapterDialogSize();
            this.Text = "易造价名词查询";
            // The returned task is neither kept nor awaited, so Load does not wait for setup to
            // finish.
            this.InitializeCoreWebView2Async();
        }

        public NounQueryHelp(string strSearch)
        {
            this.strSearch = strSearch;
            this.InitializeComponent();
            this.Size = Local.AdapterDialogSize();
            this.Text = "易造价名词查询";
            this.InitializeCoreWebView2Async();
        }

        /// <summary>
        /// Subscribed by Load just before Source is set.
        /// </summary>
        private void WebView21_CoreWebView2InitializationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2InitializationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                // 禁用自定义菜单
                webView21.CoreWebView2.ContextMenuRequested += CoreWebView2_ContextMenuRequested;
            }
        }

        private void CoreWebView2_ContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            // 禁止右键菜单
            e.Handled = true;
        }

        /// <summary>
        /// Nothing is loaded and no message is shown when not connected.
        /// </summary>
        private void NounQueryHelp_Load(object sender, EventArgs e)
        {
            if (Miravik.License.CloundUrlMethod.isConnected())
            {
                this.userInfo = Miravik.License.UserSession.CurrentUser;
                if (this.userInfo != null)
                {
                    // Subscribed before Source is set so the completion handler is in place before
                    // navigation.
                    this.webView21.CoreWebView2InitializationCompleted += new EventHandler<CoreWebView2InitializationCompletedEventArgs>(this.WebView21_CoreWebView2InitializationCompleted);
                    // Domain is used as it stands, and the term is escaped as query data.
                    this.webView21.Source = new Uri(MiravikInfo.Domain + "/admin/EvvoTecWeb/EJSerchShuyuWeb.aspx?strSearch=" + Uri.EscapeDataString(this.strSearch ?? string.Empty) + "&uid=" + this.userInfo.Id.ToString());
                    return;
                }
                // Reached only when connected but no current user exists.
                MessageBox.Show("获取不到用户信息，请稍后再试！");
            }
        }

        /// <summary>
        /// Unlike the material dialog, there are no disposal checks between the awaits.
        /// </summary>
        private async Task InitializeCoreWebView2Async()
        {
            string userDataFolder = MiravikInfo.WebViewUserDataFolder;
            if (!System.IO.Directory.Exists(userDataFolder)) { System.IO.Directory.CreateDirectory(userDataFolder); }

            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);

            try
            {
                await webView21.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                LogHelper.Warn("NounQueryHelp WebView2 指定环境失败，回退默认环境：" + ex.Message);
                // Retries with WebView2's default environment when the shared folder's environment
                // fails.
                await webView21.EnsureCoreWebView2Async();
            }
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(NounQueryHelp));
            panel1 = new Panel();
            webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
            panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(webView21)).BeginInit();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.BackColor = Color.White;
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
            webView21.CreationProperties = null;
            webView21.DefaultBackgroundColor = Color.White;
            webView21.Dock = DockStyle.Fill;
            webView21.Location = new Point(0, 0);
            webView21.Name = "webView21";
            webView21.Size = new Size(992, 621);
            webView21.TabIndex = 6;
            webView21.ZoomFactor = 1D;
            // 
            // NounQueryHelp
            // 
            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(992, 621);
            Controls.Add(panel1);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Name = "NounQueryHelp";
            StartPosition = FormStartPosition.CenterScreen;
            Load += new EventHandler(NounQueryHelp_Load);
            panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(webView21)).EndInit();
            ResumeLayout(false);
        }

        #endregion
    }
}
