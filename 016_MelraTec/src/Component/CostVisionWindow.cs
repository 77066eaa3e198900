/*
 * Opens one WebView2 window showing a cost-vision page whose address comes from the account
 * center's configuration endpoint. Show ignores calls made while it is already running and brings
 * back a live window if there is one. Otherwise it fetches api/account/config, reads the address
 * with ReadAddress, checks the auth base again, and builds the form on the UI invoker, where
 * ConfigureCore restricts the browser. The static _window is shared by Show, the FormClosed
 * handler and CloseWindow, which stays hooked to Application.ApplicationExit while the window
 * lives.
 */
using Miravik.License;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
namespace MelraTec.Component
{
    public static class CostVisionWindow
    {
        /// <summary>
        /// The current window or null; the FormClosed handler clears it only while it still refers
        /// to that same form.
        /// </summary>
        private static WebViewForm _window;
        /// <summary>
        /// Stays true for the whole of Show, including the awaited request, so a second call in
        /// that time returns at once instead of opening a second window.
        /// </summary>
        private static bool _opening;

        public static async void Show()
        {
            if (_opening) return;
            var dispatcher = WindowTask.UiInvoker;
            _opening = true;
            try
            {
                if (dispatcher == null || dispatcher.IsDisposed || !dispatcher.IsHandleCreated)
                    throw new InvalidOperationException("造价视界窗口宿主尚未就绪。");
                if (_window != null && !_window.IsDisposed)
                {
                    if (_window.WindowState == FormWindowState.Minimized) _window.WindowState = FormWindowState.Normal;
                    _window.Show(); _window.BringToFront(); _window.Activate();
                    return;
                }
                if (!BrowserIdentityHandoff.TryGetAuthBase(out var authBase))
                    throw new InvalidOperationException("请先配置有效的账号中心地址。");
                Uri address;
                // With redirects off, a 3xx reply fails EnsureSuccessStatusCode instead of being
                // followed. No stored cookies are sent, and a reply body over 64 KiB makes the
                // read fail.
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 65536 })
                using (var response = await client.GetAsync(new Uri(authBase, "api/account/config")).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    address = ReadAddress(JObject.Parse(json));
                }
                // The auth base is read again after the request; if it is gone or no longer the
                // same application, the fetched address is dropped.
                if (!BrowserIdentityHandoff.TryGetAuthBase(out var currentAuthBase) || !BrowserIdentityPolicy.SameApplication(authBase, currentAuthBase))
                    throw new InvalidOperationException("账号中心配置已变化，请重新打开。");
                await WebPageHelper.RunBusinessUiAsync(dispatcher, () =>
                {
                    // If the invoker changed during the await, nothing is opened.
                    if (!ReferenceEquals(dispatcher, WindowTask.UiInvoker)) return Task.CompletedTask;
                    var form = new WebViewForm(
                        address.AbsoluteUri,
                        new Size(1440, 900),
                        false,
                        true,
                        true,
                        (source, action) => false,
                        ConfigureCore)
                    {
                        Text = "易造价 · 造价视界",
                        FormBorderStyle = FormBorderStyle.Sizable,
                        MinimumSize = new Size(900, 600),
                        MaximizeBox = true,
                        MinimizeBox = true,
                        ShowInTaskbar = true
                    };
                    form.FormClosed += (sender, args) =>
                    {
                        if (ReferenceEquals(_window, form)) _window = null;
                        Application.ApplicationExit -= CloseWindow;
                    };
                    _window = form;
                    // Each created form subscribes once; the handler is removed on close or when
                    // Show fails.
                    Application.ApplicationExit += CloseWindow;
                    try
                    {
                        form.Show();
                    }
                    catch
                    {
                        // Undoes the form, the field and the subscription before rethrowing, so
                        // the outer catch reports the failure.
                        form.Dispose();
                        _window = null;
                        Application.ApplicationExit -= CloseWindow;
                        throw;
                    }
                    return Task.CompletedTask;
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                LogHelper.Warn("造价视界窗口无法打开：" + ex.GetType().Name);
                if (dispatcher != null && !dispatcher.IsDisposed && dispatcher.IsHandleCreated)
                {
                    try
                    {
                        // An InvalidOperationException from this UI dispatch is swallowed, so
                        // reporting the error cannot fail the method through that path.
                        await WebPageHelper.RunBusinessUiAsync(dispatcher, () =>
                        {
                            InfoBox.ShowError("造价视界无法打开，请检查账号中心的造价视界地址配置与网络连接。");
                            return Task.CompletedTask;
                        }).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException) { }
                }
            }
            finally
            {
                // Runs on every exit, including the early return for an existing window.
                _opening = false;
            }
        }

        /// <summary>
        /// The response must have "success" as a JSON boolean true and data.costVisionBaseUrl as a
        /// string that TryGetBaseUri accepts; any other shape throws. For example, "success":"true"
        /// fails because that token is a string.
        /// </summary>
        internal static Uri ReadAddress(JObject response)
        {
            var data = response?["data"] as JObject;
            var value = data?["costVisionBaseUrl"];
            if (response == null || response["success"]?.Type != JTokenType.Boolean || !response.Value<bool>("success") ||
                value == null || value.Type != JTokenType.String || !BrowserIdentityPolicy.TryGetBaseUri(value.Value<string>(), BrowserIdentityPolicy.AllowLocalHttpTest, out var address))
                throw new InvalidOperationException("账号中心尚未配置有效的造价视界地址。");
            return address;
        }

        private static void ConfigureCore(CoreWebView2 core)
        {
            // Page script can reach no host objects and post no web messages to the host.
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            // A navigation is cancelled when its URI is not absolute or its scheme and authority
            // fail TryGetBaseUri; |= keeps a cancel set by another handler.
            core.NavigationStarting += (sender, args) =>
                args.Cancel |= !Uri.TryCreate(args.Uri, UriKind.Absolute, out var target) ||
                    !BrowserIdentityPolicy.TryGetBaseUri(target.GetLeftPart(UriPartial.Authority), BrowserIdentityPolicy.AllowLocalHttpTest, out _);
            // Every permission request is denied.
            core.PermissionRequested += (sender, args) => args.State = CoreWebView2PermissionState.Deny;
        }

        private static void CloseWindow(object sender, EventArgs args)
        {
            // Closing raises FormClosed, which clears _window and removes this handler.
            if (_window != null && !_window.IsDisposed) _window.Close();
        }
    }
}
