/*
 * Opens the bid pricing business page in a single WebView window on the host UI dispatcher,
 * bringing an existing window forward instead of opening a second one. Show resolves the unified
 * login base address, prepares the launch address and then resolves the base address again, and
 * gives up if the two do not belong to the same application. The new form receives a PageSession,
 * whose policy filters page messages and whose core hook cancels every download except small
 * same-origin JSON blobs accepted by AllowsJsonDownload. The session is disposed when the form
 * closes or the application exits, and any failure in Show is logged by exception type and
 * reported in an error box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Miravik.Common;
using Miravik.Excel;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Region = System.Drawing.Region;
using Directory = System.IO.Directory;
using DirectoryInfo = System.IO.DirectoryInfo;
using File = System.IO.File;
using FileInfo = System.IO.FileInfo;
using StreamReader = System.IO.StreamReader;
using Window = System.Drawing.Rectangle;
using Path = System.IO.Path;
using Environment = System.Environment;
using Microsoft.Win32;
using Data = System.Data;
using DataList = System.Collections.Generic.List<System.Data.DataRow>;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;
using Rect = System.Drawing.Rectangle;

namespace MelraTec.Component
{
    public static class BidPricingWindow
    {
        /// <summary>
        /// The same relative path builds the launch address in Show and the page URI and policy in
        /// PageSession, so both must point at the same page.
        /// </summary>
        private const string RELATIVE_PAGE = "apps/bid-pricing/index.html";
        /// <summary>
        /// 2097152 is 2 × 1024 × 1024, so a JSON download may be at most 2 MiB.
        /// </summary>
        private const ulong MAX_JSON_BYTES = 2097152UL;
        /// <summary>
        /// The open form, if any; the FormClosed handler clears it only while it still refers to
        /// the same form, so an older form closing late cannot clear a newer one.
        /// </summary>
        private static Miravik.Mix.WebViewForm _window;
        /// <summary>
        /// Set for the whole of Show, across its awaits, so a second call made before the first
        /// finishes returns at once; the finally block resets it.
        /// </summary>
        private static bool _opening;
        /// <summary>
        /// Every exception is caught inside the method, so nothing escapes to the caller of this
        /// async void method.
        /// </summary>
        public static async void Show()
        {
            // Captured once so the later UI steps can tell whether the host's invoker was replaced
            // during the awaits.
            var dispatcher = Miravik.Mix.Common.WindowTask.UiInvoker;
            if (_opening) return;
            _opening = true;
            try
            {
                if (dispatcher == null || dispatcher.IsDisposed || !dispatcher.IsHandleCreated)
                {
                    throw new InvalidOperationException("投标报价窗口宿主尚未就绪。");
                }
                var alreadyOpen = false;
                // The existing form is checked and restored on the UI thread; alreadyOpen is set
                // inside the delegate and read after the await.
                await Miravik.Mix.WebPageHelper.RunBusinessUiAsync(dispatcher, () =>
                {
                    if (_window != null && !_window.IsDisposed)
                    {
                        if (_window.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                        {
                            _window.WindowState = System.Windows.Forms.FormWindowState.Normal;
                        }
                        _window.Show(); _window.BringToFront(); _window.Activate(); alreadyOpen = true;
                    }
                    return Task.CompletedTask;
                }).ConfigureAwait(false);
                if (alreadyOpen) return;
                // This first base address is what the window's session and policy are built from.
                if (!Miravik.License.BrowserIdentityHandoff.TryGetAuthBase(out Uri authBase))
                {
                    throw new InvalidOperationException("统一登录服务地址无效。");
                }
                // 初始 URL 只作为候选地址；真正加载前再次解析一次统一登录地址，
                // 防止配置已变化却仍使用过期的入口。
                Miravik.License.BrowserIdentityLaunch launch = await Miravik.License.BrowserIdentityHandoff
                    .PrepareBusinessPageAsync(RELATIVE_PAGE, true).ConfigureAwait(false);
                // The base address is resolved again after the await, and opening stops if it no
                // longer matches the application of the first one.
                if (!Miravik.License.BrowserIdentityHandoff.TryGetAuthBase(out Uri currentAuthBase)
                    || !Miravik.Common.BrowserIdentityPolicy.SameApplication(authBase, currentAuthBase))
                {
                    throw new InvalidOperationException("统一登录配置已变化，请重新打开。");
                }
                await Miravik.Mix.WebPageHelper.RunBusinessUiAsync(dispatcher, () =>
                {
                    // If the host replaced its UI invoker while the launch was being prepared,
                    // nothing is opened and no error is raised.
                    if (!ReferenceEquals(dispatcher, Miravik.Mix.Common.WindowTask.UiInvoker))
                    {
                        return Task.CompletedTask;
                    }
                    // The session is created before the form because its message policy and
                    // AttachCore are passed to the form's constructor.
                    var session = new PageSession(authBase);
                    Miravik.Mix.WebViewForm form = null;
                    try
                    {
                        form = new Miravik.Mix.WebViewForm(launch.Address.AbsoluteUri, new Size(1380, 850), false, true, true, session.Policy.AllowsMessage, session.AttachCore)
                        {
                            Text = "易造价·投标报价测算",
                            FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable,
                            MaximizeBox = true,
                            MinimizeBox = true,
                            MinimumSize = new Size(800, 560),
                            ShowInTaskbar = true
                        };
                        _window = form;
                        session.Form = form;
                        // Closing disposes the session first, which detaches the download handler;
                        // FormClosed then releases the static reference.
                        form.SetOnClosingCallback(_ => session.Dispose());
                        form.FormClosed += (sender, args) =>
                        {
                            if (ReferenceEquals(_window, form))
                            {
                                _window = null;
                            }
                        };
                        form.Show();
                    }
                    catch
                    {
                        // On a failed construction or Show, the form, the session and the static
                        // reference are all cleaned up before the exception goes to the outer
                        // catch.
                        form?.Dispose();
                        session.Dispose();
                        _window = null;
                        throw;
                    }
                    return Task.CompletedTask;
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged, not its message.
                LogHelper.Warn("投标报价窗口无法打开：" + ex.GetType().Name);
                // The error box is shown only while the dispatcher can still be used; an
                // InvalidOperationException from invoking a host that has closed is ignored.
                if (dispatcher != null && !dispatcher.IsDisposed && dispatcher.IsHandleCreated)
                {
                    try
                    {
                        await Miravik.Mix.WebPageHelper.RunBusinessUiAsync(dispatcher, () =>
                        {
                            Miravik.Mix.Controls.InfoBox.ShowError(
                                "投标报价测算无法打开，请检查统一登录服务与网络连接。");
                            return Task.CompletedTask;
                        }).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException)
                    {
                        // 宿主已经关闭。
                    }
                }
            }
            finally
            {
                _opening = false;
            }
        }

        /// <summary>只允许业务页自身生成且经过下载安全检查的小型 JSON 文件。</summary>
        internal static bool AllowsJsonDownload(Uri page, string source, string downloadUri,
            string mimeType, string filePath, ulong? totalBytes)
        {
            if (!Miravik.Mix.BusinessWebViewPolicy.IsPage(page, source)
                || !Uri.TryCreate(source, UriKind.Absolute, out Uri currentPage)
                || !string.IsNullOrEmpty(currentPage.Fragment)
                || string.IsNullOrEmpty(downloadUri)
                || !downloadUri.StartsWith("blob:", StringComparison.Ordinal)
                || downloadUri.Length > 2048
                || !Uri.TryCreate(downloadUri.Substring(5), UriKind.Absolute, out Uri blobResource)
                || !Miravik.Common.BrowserIdentityPolicy.SameOrigin(page, blobResource)
                || !string.IsNullOrEmpty(blobResource.UserInfo)
                || !string.IsNullOrEmpty(blobResource.Query)
                || !string.IsNullOrEmpty(blobResource.Fragment)
                || !Guid.TryParseExact(blobResource.AbsolutePath.TrimStart('/'), "D", out Guid blobId)
                || !string.Equals(mimeType, "application/json", StringComparison.OrdinalIgnoreCase)
                || !totalBytes.HasValue || totalBytes.Value == 0
                || totalBytes.Value > MAX_JSON_BYTES)
            {
                return false;
            }
            try
            {
                // A null file path yields a null extension and so fails the comparison;
                // Path.GetExtension can throw ArgumentException on malformed paths, and that is
                // treated as a refusal.
                return string.Equals(Path.GetExtension(filePath), ".json", StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>WebViewForm 会话的显式释放边界。</summary>
        private sealed class PageSession : IDisposable
        {
            /// <summary>
            /// The business page URI built from the first login base address; DownloadStarting
            /// passes it to AllowsJsonDownload to check the origin of each download.
            /// </summary>
            private readonly Uri _page;
            private Microsoft.Web.WebView2.Core.CoreWebView2 _core;
            private bool _disposed;
            internal Miravik.Mix.BusinessWebViewPolicy Policy { get; }
            internal Miravik.Mix.WebViewForm Form { get; set; }
            /// <summary>
            /// The policy's fragment predicate accepts only an empty fragment. Subscribing to
            /// ApplicationExit here is paired with the unsubscribe in Dispose.
            /// </summary>
            internal PageSession(Uri authBase)
            {
                _page = Miravik.Common.BrowserIdentityPolicy.GetBusinessPageUri(
                    authBase, RELATIVE_PAGE);
                Policy = new Miravik.Mix.BusinessWebViewPolicy(
                    authBase,
                    RELATIVE_PAGE,
                    fragment => string.IsNullOrEmpty(fragment),
                    Array.Empty<string>());
                System.Windows.Forms.Application.ApplicationExit += ApplicationExit;
            }

            /// <summary>
            /// Ignored after disposal, so a core that arrives late is never hooked to a dead
            /// session.
            /// </summary>
            internal void AttachCore(Microsoft.Web.WebView2.Core.CoreWebView2 core)
            {
                if (_disposed) return;
                _core = core;
                Policy.AttachCore(core);
                core.DownloadStarting += DownloadStarting;
            }

            private void DownloadStarting(object sender,
                Microsoft.Web.WebView2.Core.CoreWebView2DownloadStartingEventArgs args)
            {
                // Cancelled first, so an early return or an exception leaves the download blocked;
                // only a passing check below allows it.
                args.Cancel = true;
                if (_disposed || _core == null) return;
                try
                {
                    var operation = args.DownloadOperation;
                    args.Cancel = !AllowsJsonDownload(_page, _core.Source, operation.Uri,
                        operation.MimeType, args.ResultFilePath, operation.TotalBytesToReceive);
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("投标报价 JSON 保存未通过安全检查：" + ex.GetType().Name);
                }
            }

            /// <summary>
            /// Closes the form if it is still alive, then disposes; the _disposed guard makes the
            /// second Dispose call from the closing callback harmless.
            /// </summary>
            private void ApplicationExit(object sender, EventArgs args)
            {
                if (Form != null && !Form.IsDisposed) Form.Close();
                Dispose();
            }

            public void Dispose()
            {
                if (_disposed) return;
                // Marked disposed before cleanup so AttachCore and DownloadStarting stop acting
                // straight away.
                _disposed = true;
                System.Windows.Forms.Application.ApplicationExit -= ApplicationExit;
                // The core is copied out and the field cleared, so DownloadStarting sees null even
                // if detaching fails.
                var core = _core;
                _core = null;
                Form = null;
                try
                {
                    if (core != null) core.DownloadStarting -= DownloadStarting;
                }
                // 取消订阅失败时只记录，不再升级为 UI 异常。
                catch (Exception ex)
                {
                    LogHelper.Info("投标报价窗口关闭时跳过已失效事件：" + ex.GetType().Name);
                }
                // The policy is disposed last, after the download handler has been detached.
                Policy.Dispose();
            }
        }
    }
}
