/*
 * Shows the OCR web pages in a borderless form with rounded corners and moves recognized tables
 * from the page into Excel or the clipboard. Load lays out the toolbar, starts
 * InitializeCoreWebView2Async through RunOnOcrUiAsync and keeps that task in _webViewReady, which
 * OpenOcrPageAsync awaits before it navigates to an OcrPages entry. When _unified is set, the
 * navigation, frame, popup, permission and download handlers admit only OCR pages, OCR output
 * documents, account pages and accepted downloads, and ExecuteOcrScriptAsync wraps each page
 * script in a check on the document address. The counters _navigationRequest, _documentRevision
 * and _allowanceRequest let a late async result see that it has been superseded, and _closing,
 * which ReleaseOcrWebView sets once, stops every handler. PollingTimer checks an order state every
 * three seconds and, on state "2", reopens the recognition page and refreshes the allowance label.
 */
using Miravik.Common;
using Miravik.Controls.Excel;
using Miravik.License;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Controls.OCR
{
    public partial class MiravikOCR : System.Windows.Forms.Form
    {
        /// <summary>
        /// The position in this array is the pageIndex used throughout: LoadOCR opens 0,
        /// LoadRecords opens 1 and LoadRecharge opens 2. Insert and copy are enabled only below 2,
        /// and polling never runs on 1.
        /// </summary>
        private static readonly string[] OcrPages = {
            "admin/miravik/ocr/OCRTextIn.aspx",
            "admin/miravik/ocr/OCRRecords.aspx",
            "admin/miravik/ocr/OCRRecharge.aspx"
        };
        /// <summary>
        /// Created in the constructor and placed in pnlTitle; after that, only GetUserOCRTotalAsync
        /// changes its text.
        /// </summary>
        private readonly System.Windows.Forms.Label _ocrAllowanceLabel;
        /// <summary>
        /// Each GetUserOCRTotalAsync call increments this value and keeps its own copy. A result is
        /// written only if the copy still matches, so an older query that finishes late cannot
        /// overwrite a newer one.
        /// </summary>
        private int _allowanceRequest;
        /// <summary>
        /// Time the current page was opened. PollingTimer_Tick sends it as qrDate.
        /// </summary>
        private System.DateTime dtPolling;
        /// <summary>
        /// OpenOcrPageAsync resets this to empty. PollingTimer_Tick then replaces it with the
        /// trade_no from each successful poll response and sends it back on the next poll.
        /// </summary>
        private string trade_no;
        private UserInfo userInfo;
        private Microsoft.Web.WebView2.WinForms.WebView2 webView21;
        private System.Windows.Forms.Timer timer;
        /// <summary>
        /// PollingTimer_Tick checks this first and stops the timer when it is false. Stopping the
        /// polling therefore always clears this flag as well as stopping the timer.
        /// </summary>
        private bool pollingStarted;
        /// <summary>
        /// Index of the active OcrPages entry. The insert and script paths refuse to run when it is
        /// above 1.
        /// </summary>
        private int pageIndex;
        /// <summary>
        /// Stays null until Load runs, so an OpenOcrPageAsync call before Load returns without
        /// navigating.
        /// </summary>
        private Task _webViewReady;
        /// <summary>
        /// The core that carries this form's handlers. ReleaseOcrWebView clears it so that later
        /// callbacks see null.
        /// </summary>
        private CoreWebView2 _ocrCore;
        /// <summary>
        /// Captured once in InitializeCoreWebView2Async. HasCurrentCenter compares the auth base
        /// reported now against this snapshot.
        /// </summary>
        private Uri _authBase;
        /// <summary>
        /// Fixed for the form's lifetime by InitializeCoreWebView2Async. It selects the guarded
        /// navigation and script path over the plain URL path.
        /// </summary>
        private bool _unified;
        private bool _closing;
        /// <summary>
        /// Incremented by each OpenOcrPageAsync and by ReleaseOcrWebView. A step that resumes after
        /// an await and finds a different value gives up.
        /// </summary>
        private int _navigationRequest;
        /// <summary>
        /// Incremented on every top-level NavigationStarting, including cancelled ones.
        /// ExecuteOcrScriptAsync rejects a result if this value changed while the script ran.
        /// </summary>
        private int _documentRevision;
        /// <summary>
        /// Folder under the current directory, created on Load if it does not exist.
        /// </summary>
        private string outpath = Path.Combine(Environment.CurrentDirectory, "out");
        /// <summary>
        /// 初始化窗体实例。
        /// </summary>
        public MiravikOCR(int pageIndex = 0)
        {
            // Must run first because the allowance label's width is taken from pnlTitle. At the
            // designed width of 1287 the label is 1287 - 220 = 1067 pixels wide, and Math.Max
            // keeps a narrow panel from giving a negative width.
            InitializeComponent();
            _ocrAllowanceLabel = new System.Windows.Forms.Label
            {
                Text = "请登录查看 OCR 剩余次数",
                Location = new System.Drawing.Point(170, 14),
                Size = new System.Drawing.Size(Math.Max(0, pnlTitle.ClientSize.Width - 220), 20),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoEllipsis = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            pnlTitle.Controls.Add(_ocrAllowanceLabel);
            this.pageIndex = pageIndex;
            // One-shot timer that clears the info label five seconds after a successful recharge.
            // Timer_Tick clears the label and stops the timer.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 5000;
            timer.Tick += Timer_Tick;
            // The WebView is created here and docked into pnlContent. Its core is created later,
            // when Load starts InitializeCoreWebView2Async.
            webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
            webView21.Dock = System.Windows.Forms.DockStyle.Fill;
            pnlContent.Controls.Add(webView21);
            // Three events all call ReleaseOcrWebView. It returns at once once _closing is set, so
            // only the first event does the release.
            FormClosed += (sender, args) => ReleaseOcrWebView();
            FormClosing += (sender, args) => ReleaseOcrWebView();
            Disposed += (sender, args) => ReleaseOcrWebView();
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            // Rectangular region for the first display. Each Paint replaces it with the rounded
            // path.
            this.Region = new Region(new Rectangle(0, 0, this.Width, this.Height));
            this.Paint += MiravikOCR_Paint;
        }
        private void MiravikOCR_Paint(object sender, PaintEventArgs e)
        {
            // Rebuilds a rounded rectangle on every paint from four 20-pixel arc boxes, running
            // clockwise from the top-left corner, and clips the form to it. At width 1327 the
            // top-right arc box starts at x = 1307.
            GraphicsPath path = new GraphicsPath();
            int radius = 20;
            path.AddArc(0, 0, radius, radius, 180, 90);
            path.AddArc(this.Width - radius, 0, radius, radius, 270, 90);
            path.AddArc(this.Width - radius, this.Height - radius, radius, radius, 0, 90);
            path.AddArc(0, this.Height - radius, radius, radius, 90, 90);
            path.CloseAllFigures();

            this.Region = new Region(path);

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

        }


        /// <summary>
        /// Point, in panel coordinates, where the left button went down. The designer wires these
        /// handlers to pnlTitle and pnlTools, so either strip can drag the form.
        /// </summary>
        private Point mouseOffset;
        private void MiravikOCR_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                mouseOffset = new Point(e.X, e.Y);
            }
        }

        private void MiravikOCR_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // The panel moves with the form, so e.X - mouseOffset.X is the cursor's travel
                // since the last move. Grabbing at (100,20) and moving to (110,25) shifts the form
                // 10 right and 5 down, and the cursor is then back at (100,20) in panel
                // coordinates.
                this.Location = new Point(this.Left + e.X - mouseOffset.X, this.Top + e.Y - mouseOffset.Y);
            }
        }

        /// <summary>
        /// Load subscribes this handler before initialization starts. It suppresses the context
        /// menu only when initialization succeeded and the form is still open.
        /// </summary>
        private void WebView21_CoreWebView2InitializationCompleted(
            object sender,
            CoreWebView2InitializationCompletedEventArgs e)
        {
            if (_closing || IsDisposed || Disposing || !e.IsSuccess)
            {
                return;
            }

            webView21.CoreWebView2.ContextMenuRequested += CoreWebView2_ContextMenuRequested;
        }


         // 禁用菜单
        private void CoreWebView2_ContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            e.Handled = true; // 阻止显示
        }

        /// <summary>
        /// Each await is followed by a closing check, because the form can be closed while the
        /// environment or core is still being created, and a closed form must not attach handlers.
        /// Exceptions that escape this method reach RunOnOcrUiAsync, which logs them and shows an
        /// error.
        /// </summary>
        private async Task InitializeCoreWebView2Async()
        {
            _unified = BrowserIdentityHandoff.TryGetAuthBase(out _authBase);
            // An account center that is configured but cannot supply an auth base is treated as an
            // error, so the form never falls back to the plain URL path in that case.
            if (!_unified && BrowserIdentityPolicy.IsAccountCenterConfigured)
            {
                throw new InvalidOperationException("统一账号中心配置无效。");
            }

            string userDataFolder = MiravikInfo.WebViewUserDataFolder;
            if (!Directory.Exists(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }

            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            if (_closing || IsDisposed || Disposing || webView21.IsDisposed)
            {
                return;
            }
            try
            {
                // If the custom user-data environment is rejected, the default environment is
                // tried once. A failure there propagates to RunOnOcrUiAsync.
                await webView21.EnsureCoreWebView2Async(env);
            }
            catch (Exception exception)
            {
                if (_closing || IsDisposed || Disposing || webView21.IsDisposed)
                {
                    return;
                }

                LogHelper.Warn("MiravikOCR WebView2 指定环境失败，回退默认环境：" + exception.Message);
                await webView21.EnsureCoreWebView2Async();
            }
            if (_closing || IsDisposed || Disposing || webView21.IsDisposed)
            {
                return;
            }

            _ocrCore = webView21.CoreWebView2;
            // Host objects are blocked, so page script cannot reach .NET objects.
            _ocrCore.Settings.AreHostObjectsAllowed = false;
            // NavigationCompleted is attached in both modes but acts only when _unified is set.
            // The filtering handlers below are attached only in unified mode.
            _ocrCore.NavigationCompleted += OcrNavigationCompleted;
            if (_unified)
            {
                _ocrCore.NavigationStarting += OcrNavigationStarting;
                _ocrCore.FrameNavigationStarting += OcrFrameNavigationStarting;
                _ocrCore.NewWindowRequested += OcrNewWindowRequested;
                _ocrCore.PermissionRequested += OcrPermissionRequested;
                _ocrCore.DownloadStarting += OcrDownloadStarting;
            }
            // Attached after _ocrCore is set, because the handler reads _ocrCore.Source.
            webView21.SourceChanged += WebView21_SourceChanged;
        }

        /// <summary>
        /// True only while the form is open and the auth base reported now is the same application
        /// as the one captured at initialization. Every unified-mode gate calls this, so a
        /// configuration change during the session stops navigation, scripts and polling.
        /// </summary>
        private bool HasCurrentCenter()
        {
            Uri current;
            return !_closing && !IsDisposed && !Disposing
                && BrowserIdentityHandoff.TryGetAuthBase(out current)
                && BrowserIdentityPolicy.SameApplication(_authBase, current);
        }

        /// <summary>
        /// Accepts raw only if index is valid, raw matches the business page URI built from
        /// _authBase for that entry according to IsPage, raw parses as absolute and raw has no
        /// fragment. With no _authBase, as in non-unified mode, the result is always false.
        /// </summary>
        private bool IsOcrPage(string raw, int index)
        {
            Uri top;
            return _authBase != null && index >= 0 && index < OcrPages.Length
                && BusinessWebViewCorePolicy.IsPage(
                    BrowserIdentityPolicy.GetBusinessPageUri(_authBase, OcrPages[index]), raw)
                && Uri.TryCreate(raw, UriKind.Absolute, out top)
                && string.IsNullOrEmpty(top.Fragment);
        }

        /// <summary>
        /// Accepts only an absolute, same-origin URI with no user info, no fragment, no backslash
        /// and no percent sign in the path, under Output/ocr/, in exactly three segments: eight
        /// digits, a positive integer, and a GUID followed by .html, with a query of exactly ?id=
        /// and that GUID. A sequence segment of 0 or -1 fails.
        /// </summary>
        private bool IsOcrOutput(string raw)
        {
            Uri uri;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out uri)
                || !BrowserIdentityPolicy.SameOrigin(_authBase, uri)
                || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)
                || raw.IndexOf('\\') >= 0 || uri.AbsolutePath.IndexOf('%') >= 0)
            {
                return false;
            }

            // Resolved relative to _authBase by standard URI rules. A base path of /app/ gives
            // /app/Output/ocr/, while /app without a trailing slash gives /Output/ocr/.
            string prefix = new Uri(_authBase, "Output/ocr/").AbsolutePath;
            if (!uri.AbsolutePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A trailing slash adds an empty fourth segment and fails the count of three.
            string[] parts = uri.AbsolutePath.Substring(prefix.Length).Split('/');
            int sequence;
            if (parts.Length != 3 || !Regex.IsMatch(parts[0], "^[0-9]{8}$")
                || !int.TryParse(parts[1], out sequence) || sequence <= 0
                || !parts[2].EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Guid document;
            // Strips the five characters of ".html". The GUID may be hyphenated (D) or 32 plain
            // hex digits (N), and the query must repeat exactly the same text, compared ignoring
            // case.
            string id = parts[2].Substring(0, parts[2].Length - 5);
            return (Guid.TryParseExact(id, "D", out document) || Guid.TryParseExact(id, "N", out document))
                && string.Equals(uri.Query, "?id=" + id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The recharge page is excluded, so scripts and the allowance refresh after navigation
        /// never run there.
        /// </summary>
        private bool IsReadableOcrSource(string raw)
        {
            return IsOcrPage(raw, 0) || IsOcrPage(raw, 1) || IsOcrOutput(raw);
        }

        private void OcrNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (args.IsSuccess && _unified && HasCurrentCenter()
                && IsReadableOcrSource(_ocrCore?.Source))
            {
                // Refreshes the allowance after each successful unified navigation to a readable
                // page. The task is discarded because the method catches its own query failures.
                _ = GetUserOCRTotalAsync();
            }
        }

        private void OcrNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            _documentRevision++;
            // Allowed only while the center is current, and only for an OcrPages entry, an OCR
            // output document or an account page. Anything else is cancelled.
            args.Cancel = !HasCurrentCenter() || (!Enumerable.Range(0, OcrPages.Length)
                .Any(index => IsOcrPage(args.Uri, index)) && !IsOcrOutput(args.Uri)
                && !BrowserIdentityPolicy.IsAccountPage(_authBase, args.Uri));
            // Account pages have no table to read, so insert and copy are turned off while one
            // loads.
            if (!args.Cancel && BrowserIdentityPolicy.IsAccountPage(_authBase, args.Uri))
            {
                btnInsert.Enabled = false;
                btnCopy.Enabled = false;
            }
        }

        private void OcrFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // Subframes may load only while the top document is the records page (index 1), and
            // only for OCR output documents. These are the iframes that the index-1 insert script
            // reads.
            args.Cancel = !HasCurrentCenter() || _ocrCore == null
                || !IsOcrPage(_ocrCore.Source, 1) || !IsOcrOutput(args.Uri);
        }

        private void OcrNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // Marking the request handled without supplying a window means no popup opens.
            args.Handled = true;
        }

        private void OcrPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs args)
        {
            args.State = CoreWebView2PermissionState.Deny;
        }

        private void OcrDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs args)
        {
            Uri uri;
            // A download proceeds only when TryGetDownloadUri accepts its URI relative to
            // _authBase, and only while the center is current.
            args.Cancel = !HasCurrentCenter()
                || !BusinessWebViewCorePolicy.TryGetDownloadUri(
                    _authBase, args.DownloadOperation.Uri, out uri);
        }

        /// <summary>
        /// Runs action on the UI thread, posting it with BeginInvoke when called from another
        /// thread. The returned task completes with true on success and with false when the form is
        /// closed, has no handle or the action throws. It never faults, so callers can discard it.
        /// </summary>
        private Task RunOnOcrUiAsync(Func<Task> action)
        {
            // Continuations run asynchronously, so an awaiting caller does not resume inline
            // inside runner.
            var completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // BeginInvoke needs a window handle. Before the handle exists the call reports false
            // at once.
            if (_closing || IsDisposed || Disposing || !IsHandleCreated)
            {
                completion.TrySetResult(false);
                return completion.Task;
            }

            Action runner = async () =>
            {
                try
                {
                    if (_closing || IsDisposed || Disposing)
                    {
                        completion.TrySetResult(false);
                        return;
                    }
                    // A thread other than STA throws here, and the catch below turns that into the
                    // error message. Clipboard access in CopyTableAsync requires an STA thread.
                    if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                    {
                        throw new InvalidOperationException(
                            "图片识别窗口的 STA 宿主尚未就绪。");
                    }

                    // If the thread has no synchronization context, a
                    // WindowsFormsSynchronizationContext is installed only while action() runs its
                    // synchronous part. Awaits inside the action capture that context, so they
                    // resume on the UI thread, and the slot is then set back to null.
                    SynchronizationContext previous = SynchronizationContext.Current;
                    Task task;
                    try
                    {
                        if (previous == null)
                        {
                            SynchronizationContext.SetSynchronizationContext(
                                new WindowsFormsSynchronizationContext());
                        }
                        task = action();
                    }
                    finally
                    {
                        if (previous == null)
                        {
                            SynchronizationContext.SetSynchronizationContext(previous);
                        }
                    }
                    // ConfigureAwait(false) affects only runner's own continuation. The action's
                    // inner awaits have already captured their context.
                    await task.ConfigureAwait(false);
                    completion.TrySetResult(true);
                }
                catch (Exception exception)
                {
                    // Only the exception type name is logged.
                    LogHelper.Warn("图片 OCR 窗口操作未完成：" + exception.GetType().Name);
                    if (!_closing && !IsDisposed && !Disposing)
                    {
                        try
                        {
                            // ShowError can throw InvalidOperationException when the handle goes
                            // away between the checks, and that case is ignored so the completion
                            // is still set.
                            ShowError("图片识别页面无法打开，请检查统一登录服务与网络连接。");
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }
                    completion.TrySetResult(false);
                }
            };

            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(runner);
                }
                else
                {
                    runner();
                }
            }
            catch (InvalidOperationException)
            {
                completion.TrySetResult(false);
            }

            return completion.Task;
        }

        /// <summary>
        /// Runs once, guarded by _closing. It bumps _navigationRequest so pending page opens give
        /// up, stops both timers, disposes the one-shot timer and detaches every handler this form
        /// added.
        /// </summary>
        private void ReleaseOcrWebView()
        {
            if (_closing)
            {
                return;
            }
            _closing = true;
            _navigationRequest++;
            pollingStarted = false;
            PollingTimer.Stop();
            timer.Stop();
            timer.Tick -= Timer_Tick;
            timer.Dispose();
            if (webView21 != null)
            {
                webView21.SourceChanged -= WebView21_SourceChanged;
                webView21.CoreWebView2InitializationCompleted -= WebView21_CoreWebView2InitializationCompleted;
            }
            // _ocrCore is cleared before the handlers are removed, so any callback that runs
            // during removal sees null.
            CoreWebView2 core = _ocrCore;
            _ocrCore = null;
            if (core == null)
            {
                return;
            }
            RemoveOcrHandler(() => core.NavigationStarting -= OcrNavigationStarting);
            RemoveOcrHandler(() => core.NavigationCompleted -= OcrNavigationCompleted);
            RemoveOcrHandler(() => core.FrameNavigationStarting -= OcrFrameNavigationStarting);
            RemoveOcrHandler(() => core.NewWindowRequested -= OcrNewWindowRequested);
            RemoveOcrHandler(() => core.PermissionRequested -= OcrPermissionRequested);
            RemoveOcrHandler(() => core.DownloadStarting -= OcrDownloadStarting);
            RemoveOcrHandler(() => core.ContextMenuRequested -= CoreWebView2_ContextMenuRequested);
        }

        /// <summary>
        /// Removing a handler from a core that is already gone can throw. InvalidOperationException
        /// and COMException are swallowed so the remaining removals still run.
        /// </summary>
        private static void RemoveOcrHandler(Action remove)
        {
            try
            {
                remove();
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
        }

        private void MiravikOCR_Load(object sender, EventArgs e)
        {
            // Pins the × button to the title bar's right edge. The toolbar buttons are then laid
            // out right to left with 10-pixel gaps. At the designed width of 1287 with 100-pixel
            // buttons, close lands at 1187, then insert at 1077, the chart button at 967, copy at
            // 857, history at 747 and recharge at 637, all at close's y of 5 because p is reused.
            Point p = btnClose2.Location;
            p.X = pnlTitle.Width - btnClose2.Width;
            btnClose2.Location = p;

            p = btnClose.Location;
            p.X = pnlTools.Width - btnClose.Width;
            btnClose.Location = p;

            p.X = p.X - btnInsert.Width - 10;
            btnInsert.Location = p;

            p.X = p.X - btnClear.Width - 10;
            btnClear.Location = p;

            p.X = p.X - btnCopy.Width - 10;
            btnCopy.Location = p;

            p.X = p.X - btnHistory.Width - 10;
            btnHistory.Location = p;

            p.X = p.X - btnRecharg.Width - 10;
            btnRecharg.Location = p;

            if (!Directory.Exists(outpath))
            {
                Directory.CreateDirectory(outpath);
            }
            // Subscribed before initialization starts so that the completion event cannot be
            // missed.
            webView21.CoreWebView2InitializationCompleted += WebView21_CoreWebView2InitializationCompleted;
            webView21.Dock = System.Windows.Forms.DockStyle.Fill;
            userInfo = UserSession.CurrentUser;
            // _webViewReady is assigned before LoadActivePage, so the first page open waits for
            // initialization.
            _webViewReady = RunOnOcrUiAsync(InitializeCoreWebView2Async);
            if (userInfo != null)
            {
                _ = GetUserOCRTotalAsync();
            }
            LoadActivePage();
        }

        /// <summary>
        /// Reads the user id, treating no user as 0, and returns when the id is not positive or the
        /// form is closing. The blocking service call runs on the thread pool. The result is
        /// dropped if the form is closing, a newer query started, the form's user or the session
        /// user changed, or the unified center changed. An empty message means success.
        /// </summary>
        private async Task GetUserOCRTotalAsync()
        {
            int requestId = ++_allowanceRequest;
            int userId = userInfo?.Id ?? 0;
            if (userId <= 0 || _closing || IsDisposed || Disposing)
            {
                return;
            }
            _ocrAllowanceLabel.Text = "正在查询 OCR 剩余次数…";
            try
            {
                // Task.Run keeps the blocking call off the caller's thread. The await has no
                // ConfigureAwait, so the label update resumes on the caller's context.
                var result = await Task.Run(() =>
                {
                    string message = Users.GetUserOCRTotal(userId, out var total);
                    return (message, total);
                });
                if (_closing || IsDisposed || Disposing || requestId != _allowanceRequest
                    || userInfo?.Id != userId || UserSession.CurrentUser?.Id != userId
                    || (_unified && !HasCurrentCenter()))
                {
                    return;
                }
                _ocrAllowanceLabel.Text = string.IsNullOrEmpty(result.message)
                    ? FormatOcrAllowance(result.total)
                    : "OCR 剩余次数暂未获取，请稍后重新打开页面。";
            }
            catch (Exception exception)
            {
                if (!_closing && !IsDisposed && !Disposing && requestId == _allowanceRequest)
                {
                    _ocrAllowanceLabel.Text = "OCR 剩余次数暂未获取，请稍后重新打开页面。";
                }
                LogHelper.Warn("查询 OCR 剩余次数失败：" + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Null yields a placeholder. Each remaining count is total minus used, computed in long so
        /// the subtraction cannot overflow and clamped at zero: purchased 100 with 130 used gives
        /// 0, and free 5 with 2 used gives 3.
        /// </summary>
        private static string FormatOcrAllowance(UserOCRTotal total)
        {
            if (total == null)
            {
                return "OCR 剩余次数暂未获取。";
            }
            long purchasedRemaining = Math.Max(
                0L, (long)total.purchasedTotal - (long)total.purchasedUsed);
            long freeRemaining = Math.Max(0L, (long)total.freeTotal - (long)total.freeUsed);
            return string.Format("剩余 OCR 次数：购买 {0} 次；今日免费 {1} 次",
                purchasedRemaining, freeRemaining);
        }
        private void WebView21_SourceChanged(object sender,
            CoreWebView2SourceChangedEventArgs e)
        {
            if (_closing || IsDisposed || Disposing)
            {
                return;
            }
            if (_unified)
            {
                // An output document counts as page 0. FirstOrDefault also gives 0 when no page
                // matches, and in that case IsOcrPage(source, 0) is false, so current stays false
                // and the buttons turn off.
                bool output = IsOcrOutput(_ocrCore?.Source);
                int visible = output ? 0 : Enumerable.Range(0, OcrPages.Length)
                    .FirstOrDefault(index => IsOcrPage(_ocrCore?.Source, index));
                bool current = HasCurrentCenter()
                    && (output || IsOcrPage(_ocrCore?.Source, visible));
                // Traced: the records page gives visible 1, so the buttons are on and polling is
                // off. The recharge page gives visible 2, so the buttons are off and polling is
                // on. An output document gives visible 0, so the buttons are on and polling is
                // off.
                btnInsert.Enabled = current && visible < 2;
                btnCopy.Enabled = current && visible < 2;
                if (current)
                {
                    pageIndex = visible;
                }
                pollingStarted = current && !output && visible != 1 && userInfo != null;
                if (pollingStarted)
                {
                    PollingTimer.Start();
                }
                else
                {
                    PollingTimer.Stop();
                }
                return;
            }

            // The plain path matches page names as substrings. The recharge page disables the
            // buttons and returns. Any other address enables them, and an address that names
            // neither page keeps the previous pageIndex.
            string url = webView21.Source.ToString();
            if (url.Contains("OCRRecharge.aspx"))
            {
                this.pageIndex = 2;
                btnInsert.Enabled = false;
                btnCopy.Enabled = false;
                return;
            }
            else
            {
                btnInsert.Enabled = true;
                btnCopy.Enabled = true;
            }

            if (url.Contains("OCRTextIn.aspx"))
            {
                this.pageIndex = 0;
            }
            else if (url.Contains("OCRRecords.aspx"))
            {
                this.pageIndex = 1;
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Stopping in its own tick makes this timer fire only once per Start.
            ShowInfo("");
            timer.Stop();
        }

        /// <summary>
        /// 加载活动页(上次选择时)
        /// </summary>
        public void LoadActivePage(int pageIndex)
        {
            // Reloads only when the index differs, so asking for the current page does nothing.
            if (this.pageIndex != pageIndex)
            {
                this.pageIndex = pageIndex;
                LoadActivePage();
            }
        }

        /// <summary>
        /// 点击转换按钮,将图片转化为表格
        /// </summary>
        private void btnInsert_Click(object sender, EventArgs e)
        {
            // Polling stops before the insert, which runs through RunOnOcrUiAsync so that failures
            // end up in the info label.
            pollingStarted = false;
            PollingTimer.Stop();
            _ = RunOnOcrUiAsync(InsertTableAsync);
        }

        /// <summary>
        /// Copies the page's tables, or the htmlContent markup when there are none, to the
        /// clipboard inside the page with execCommand, then pastes the clipboard into the Excel
        /// selection. Page 1 gathers content from each iframe inside .iframe-container.
        /// </summary>
        private async Task InsertTableAsyncV2()
        {
            if (pageIndex > 1)
                return;
            try
            {
                if (webView21 == null || webView21.CoreWebView2 == null)
                {
                    MessageBox.Show("WebView2尚未初始化，请先加载网页", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                string script = string.Empty;
                // 获取Html内容
                if (pageIndex == 0)
                {
                    script = @"// 获取表格或htmlContent内容
var tables = document.getElementsByTagName('table');
var tableData = '';

for (var i = 0; i < tables.length; i++) {
    tableData += tables[i].outerHTML;
    tableData += '\n';
}

// 如果没有表格，获取htmlContent的内容
if (!tableData) {
    var htmlContent = document.getElementById('htmlContent');
    if (htmlContent) {
        tableData = htmlContent.innerHTML;
    }
}

// 创建临时容器并设置内容
var tempContainer = document.createElement('div');
tempContainer.style.position = 'absolute';
tempContainer.style.left = '-9999px';
tempContainer.innerHTML = tableData;
document.body.appendChild(tempContainer);

// 选中容器内的内容
var range = document.createRange();
range.selectNodeContents(tempContainer);
var selection = window.getSelection();
selection.removeAllRanges();
selection.addRange(range);

// 执行复制命令
var success = false;
try {
    success = document.execCommand('copy');
} catch (err) {
    console.error('复制失败:', err);
}

// 清理
selection.removeAllRanges();
document.body.removeChild(tempContainer);

// 返回结果
success;
        ";
                }
                else if (pageIndex == 1)
                {
                    script = "var iframes = document.querySelectorAll('.iframe-container iframe');\r\nvar tableData = '';\r\n\r\nfor (var i = 0; i < iframes.length; i++) {\r\n    var iframeDoc = iframes[i].contentDocument || iframes[i].contentWindow.document;\r\n    var tables = iframeDoc.getElementsByTagName('table');\r\n    \r\n    // 收集当前iframe中的所有表格\r\n    for (var j = 0; j < tables.length; j++) {\r\n        tableData += tables[j].outerHTML;\r\n        tableData += '\\n';\r\n    }\r\n    \r\n    // 如果当前iframe中没有表格，则获取htmlContent的内容\r\n    if (tables.length === 0) {\r\n        var htmlContent = iframeDoc.getElementById('htmlContent');\r\n        if (htmlContent) {\r\n            tableData += htmlContent.innerHTML;\r\n            tableData += '\\n';\r\n        }\r\n    }\r\n}\r\n\r\n// 创建临时容器并设置内容\r\nvar tempContainer = document.createElement('div');\r\ntempContainer.style.position = 'absolute';\r\ntempContainer.style.left = '-9999px';\r\ntempContainer.innerHTML = tableData;\r\ndocument.body.appendChild(tempContainer);\r\n\r\n// 选中容器内的内容\r\nvar range = document.createRange();\r\nrange.selectNodeContents(tempContainer);\r\nvar selection = window.getSelection();\r\nselection.removeAllRanges();\r\nselection.addRange(range);\r\n\r\n// 执行复制命令\r\nvar success = false;\r\ntry {\r\n    success = document.execCommand('copy');\r\n} catch (err) {\r\n    console.error('复制失败:', err);\r\n}\r\n\r\n// 清理\r\nselection.removeAllRanges();\r\ndocument.body.removeChild(tempContainer);\r\n\r\n// 返回结果\r\nsuccess;";
                }
                else
                {
                    return;
                }

                // 执行脚本并返回结果
                string result = await ExecuteOcrScriptAsync(script);

                // 判断是否复制成功
                if (result?.Trim().ToLower() == "true")
                {
                    // The paste target must be exactly one area of exactly one cell.
                    // GetRangeCellCount returns long.MaxValue when counting fails, which also
                    // fails this check.
                    var range = ExcelHandler.Instance.xlApp.Selection as Microsoft.Office.Interop.Excel.Range;
                    Microsoft.Office.Interop.Excel.Areas areas = null;
                    if (range != null)
                    {
                        areas = range.Areas;
                    }
                    if (range == null || areas == null || areas.Count != 1
                        || GetRangeCellCount(range, "paste target") != 1L)
                    {
                        MessageBox.Show("请先选择一个单元格作为粘贴起点", "提示",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    range.PasteSpecial(
                        Microsoft.Office.Interop.Excel.XlPasteType.xlPasteAll,
                        Microsoft.Office.Interop.Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone,
                        System.Type.Missing,
                        System.Type.Missing);
                    MessageBox.Show("内容已成功粘贴到Excel", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("无法获取或复制内容", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"发生错误: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Tries CountLarge first because it can report counts beyond int range, then falls back to
        /// Count. If both fail it returns long.MaxValue so callers treat the range as too large. A
        /// null range counts as 0.
        /// </summary>
        private static long GetRangeCellCount(Microsoft.Office.Interop.Excel.Range range, string rangeName)
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                return Convert.ToInt64(range.CountLarge);
            }
            catch (Exception exception)
            {
                LogHelper.Info($"MiravikOCR CountLarge failed for {rangeName}, try Count: {exception.Message}");
            }

            try
            {
                return Convert.ToInt64(range.Count);
            }
            catch (Exception exception)
            {
                LogHelper.Info($"MiravikOCR Count failed for {rangeName}, treat as large range: {exception.Message}");
                return long.MaxValue;
            }
        }

        /// <summary>
        /// 插入表格
        /// </summary>
        /// <returns></returns>
        private async Task InsertTableAsync()
        {
            // Only pages 0 and 1 have readable content.
            if (pageIndex > 1)
                return;
            try
            {
                // 获取表格或htmlContent内容的JavaScript
                string script = string.Empty;

                if (pageIndex==0)
                {
                     // Joins the outerHTML of every table with newlines. When the page has no
                     // table, it falls back to the markup inside the htmlContent element, and the
                     // last expression, tableData, becomes the script's value.
                     script = @"// 获取表格或htmlContent内容
var tables = document.getElementsByTagName('table');
var tableData = '';

for (var i = 0; i < tables.length; i++) {
    tableData += tables[i].outerHTML;
    tableData += '\n';
}

// 如果没有表格，获取htmlContent的内容
if (!tableData) {
    var htmlContent = document.getElementById('htmlContent');
    if (htmlContent) {
        tableData = htmlContent.innerHTML;
    }
}
tableData
        ";
                }
                else if (pageIndex == 1)
                {
                    // For each iframe inside .iframe-container, adds every table, or the
                    // htmlContent markup when that frame has no table. The results of all frames
                    // are concatenated.
                    script = @"var iframes = document.querySelectorAll('.iframe-container iframe');
var tableData = '';

for (var i = 0; i < iframes.length; i++) {
    var iframeDoc = iframes[i].contentDocument || iframes[i].contentWindow.document;
    var tables = iframeDoc.getElementsByTagName('table');
    
    // 收集当前iframe中的所有表格
    for (var j = 0; j < tables.length; j++) {
        tableData += tables[j].outerHTML;
        tableData += '\n';
    }
    
    // 如果当前iframe中没有表格，则获取htmlContent的内容
    if (tables.length === 0) {
        var htmlContent = iframeDoc.getElementById('htmlContent');
        if (htmlContent) {
            tableData += htmlContent.innerHTML;
            tableData += '\n';
        }
    }
}

tableData";
                }
                else
                {
                    return;
                }
             
                // 在WebView2中执行JavaScript并获取返回值
                string result = await ExecuteOcrScriptAsync(script);

                // result可能会带引号
                result = result.Trim('"').Replace("\\\"", "\"");

                result = Regex.Unescape(result);

                // Table markup goes to InsertTableIntoExcel. Anything else is handed to
                // InsertHtmlContent, and if that also fails the user is told no table was found.
                if (result.Contains("<table"))
                {
                    if (ExcelInsertHelper.InsertTableIntoExcel(result, false))
                    {
                        ShowInfo("插入完成");
                    }
                }
                else
                {
                    if (ExcelInsertHelper.InsertHtmlContent(result))
                    {
                        ShowInfo("插入完成");
                    }
                    else
                    {
                        ShowError("未检测到表格，请先识别表格图片！");
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches the InvalidOperationException that ExecuteOcrScriptAsync
                // throws when the page is not ready or changed during the script, and shows its
                // message.
                ShowError("读取页面内容时出错: " + ex.Message);
            }
        }

        /// <summary>
        /// 点击复制按钮,复制表格
        /// </summary>
        private void btnCopy_Click(object sender, EventArgs e)
        {
            pollingStarted = false;
            PollingTimer.Stop();
            _ = RunOnOcrUiAsync(CopyTableAsync);
        }

        /// <summary>
        /// 复制表格
        /// </summary>
        /// <returns></returns>
        private async Task CopyTableAsync()
        {
            try
            {
                // 获取表格内容的JavaScript
                string script = @"
                    var tables = document.getElementsByTagName('table');
                    var tableData = '';
                    for (var i = 0; i < tables.length; i++) {
                        tableData += tables[i].outerHTML;
                        tableData += '\n';
                    }
                    tableData;
                ";

                // 在WebView2中执行JavaScript并获取返回值
                string result = await ExecuteOcrScriptAsync(script);

                // result可能会带引号
                result = result.Trim('"').Replace("\\\"", "\"");

                result = Regex.Unescape(result);

                if (result.Contains("<table"))
                {
                    // Clipboard access needs an STA thread, which RunOnOcrUiAsync checks before
                    // running this method.
                    Clipboard.SetText(result);
                    ShowInfo("表格内容已复制到剪贴板，可以粘贴到 Excel 中。");
                }
                else
                {
                    ShowError("未检测到表格，请先识别表格图片！");
                }
            }
            catch (Exception ex)
            {
                ShowError("读取页面内容时出错: " + ex.Message);
            }
        }

        /// <summary>
        /// Posts the update with BeginInvoke so any thread can call it, and shows the text in
        /// black. Nothing happens before lbInfo has a handle.
        /// </summary>
        private void ShowInfo(string msg)
        {
            if (_closing || IsDisposed || Disposing)
            {
                return;
            }
            if (lbInfo.IsHandleCreated)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    try
                    {
                        lbInfo.Text = msg;
                        lbInfo.ForeColor = System.Drawing.Color.Black;
                    }
                    catch (Exception exception)
                    {
                        LogHelper.Info("OCR 窗口更新提示文本失败，已忽略: " + exception.Message);
                    }
                }));
            }
        }

        /// <summary>
        /// Same as ShowInfo but in red. It checks the form's handle rather than the label's before
        /// posting.
        /// </summary>
        private void ShowError(string msg)
        {
            if (_closing || IsDisposed || Disposing || !IsHandleCreated)
            {
                return;
            }
            BeginInvoke(new MethodInvoker(() =>
            {
                try
                {
                    lbInfo.Text = msg;
                    lbInfo.ForeColor = System.Drawing.Color.Red;
                }
                catch (Exception exception)
                {
                    LogHelper.Info("OCR 窗口更新错误提示失败，已忽略: " + exception.Message);
                }
            }));
        }
        /// <summary>
        /// 点击关闭
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            pollingStarted = false;
            PollingTimer.Stop();
            // Close raises FormClosing, which runs ReleaseOcrWebView.
            this.Close();
        }


        /// <summary>
        /// 点击页签的底部页
        /// </summary>
        private void btnClear_Click(object sender, EventArgs e)
        {
            // Stops polling, clears the info text and reopens the recognition page (index 0).
            this.pollingStarted = false;
            PollingTimer.Stop();
            lbInfo.Text = "";
            this.LoadOCR();
        }

        private void btnHistory_Click(object sender, EventArgs e)
        {
            this.LoadRecords();
        }
        private void btnRecharg_Click(object sender, EventArgs e)
        {
            this.LoadRecharge();
        }

        /// <summary>
        /// 加载活动页
        /// </summary>
        private void LoadActivePage()
        {
            // Only indexes 0, 1 and 2 load a page. Any other value does nothing.
            switch (this.pageIndex)
            {
                case 0:
                    this.LoadOCR();
                    break;
                case 1:
                    this.LoadRecords();
                    break;
                case 2:
                    this.LoadRecharge();
                    break;
            }
        }


        /// <summary>
        /// 加载ocr图片识别网页
        /// </summary>
        private void LoadOCR()
        {
            _ = OpenOcrPageAsync(0);
        }

        /// <summary>
        /// 加载历史识别记录
        /// </summary>
        private void LoadRecords()
        {
            _ = OpenOcrPageAsync(1);
        }

        /// <summary>
        /// 加载ocr图片识别充值网页
        /// </summary>
        private void LoadRecharge()
        {
            _ = OpenOcrPageAsync(2);
        }

        /// <summary>
        /// Runs through RunOnOcrUiAsync. It returns before Load or for an invalid index. It takes a
        /// request number, stops polling and disables the buttons while it waits for the web view,
        /// and after each await gives up if a newer open or a close has happened.
        /// </summary>
        private Task OpenOcrPageAsync(int index)
        {
            return RunOnOcrUiAsync(async () =>
            {
                if (_webViewReady == null || index < 0 || index >= OcrPages.Length)
                {
                    return;
                }
                int request = ++_navigationRequest;
                pollingStarted = false;
                PollingTimer.Stop();
                btnInsert.Enabled = false;
                btnCopy.Enabled = false;
                await _webViewReady;
                if (_closing || IsDisposed || Disposing || request != _navigationRequest)
                {
                    return;
                }
                if (_ocrCore == null)
                {
                    throw new InvalidOperationException("图片识别 WebView 尚未就绪。");
                }
                Uri target;
                if (_unified)
                {
                    if (!HasCurrentCenter())
                    {
                        throw new InvalidOperationException("统一账号中心配置已变化。");
                    }
                    // In unified mode the address comes from PrepareBusinessPageAsync. The center
                    // is checked before and after that call, because configuration can change
                    // while it runs.
                    var launch = await BrowserIdentityHandoff.PrepareBusinessPageAsync(
                        OcrPages[index], true);
                    if (_closing || IsDisposed || Disposing || request != _navigationRequest)
                    {
                        return;
                    }
                    if (!HasCurrentCenter())
                    {
                        throw new InvalidOperationException("统一账号中心配置已变化。");
                    }
                    target = launch.Address;
                }
                else
                {
                    if (BrowserIdentityPolicy.IsAccountCenterConfigured)
                    {
                        throw new InvalidOperationException("统一账号中心配置已变化，请重新打开窗口。");
                    }
                    // The plain path reloads the session and requires a logged-in user. It builds
                    // the address by trimming a trailing slash from Domain, so exactly one slash
                    // comes before the page path, and appends the user id as a query value.
                    UserSession.ReLoad();
                    userInfo = UserSession.CurrentUser;
                    if (userInfo == null)
                    {
                        throw new InvalidOperationException("请先登录插件。");
                    }
                    target = new Uri(MiravikInfo.Domain.TrimEnd('/') + "/" + OcrPages[index]
                        + "?userId=" + userInfo.Id);
                }
                pageIndex = index;
                lbInfo.Text = "";
                // The polling state is reset before navigating, so the next order check starts
                // fresh for this page.
                dtPolling = System.DateTime.Now;
                trade_no = string.Empty;
                webView21.Source = target;
                // In unified mode, WebView21_SourceChanged sets the buttons and polling once the
                // loaded address is confirmed. The plain path sets them here: buttons for pages 0
                // and 1, polling for pages 0 and 2.
                if (!_unified)
                {
                    btnInsert.Enabled = index < 2;
                    btnCopy.Enabled = index < 2;
                    pollingStarted = index != 1;
                    if (pollingStarted)
                    {
                        PollingTimer.Start();
                    }
                }
            });
        }

        /// <summary>
        /// The plain path runs the script unchanged. The unified path records the source, request
        /// number and revision, and requires a readable page with pageIndex at most 1. After the
        /// script returns, a change in any of those values or a null result throws instead of
        /// returning stale content.
        /// </summary>
        private async Task<string> ExecuteOcrScriptAsync(string script)
        {
            if (_closing || IsDisposed || Disposing || _ocrCore == null)
            {
                throw new InvalidOperationException("图片识别页面尚未就绪。");
            }
            if (!_unified)
            {
                if (BrowserIdentityPolicy.IsAccountCenterConfigured)
                {
                    throw new InvalidOperationException("统一账号中心配置已变化。");
                }
                return await webView21.ExecuteScriptAsync(script);
            }
            string source = _ocrCore.Source;
            int request = _navigationRequest;
            int revision = _documentRevision;
            if (!HasCurrentCenter() || pageIndex > 1 || !IsReadableOcrSource(source))
            {
                throw new InvalidOperationException("请在已登录的图片识别或历史页面执行此操作。");
            }
            // The wrapper returns null unless it runs in the top window at exactly the recorded
            // address, checked both before and after the script. SerializeObject produces a
            // quoted, escaped JavaScript string literal, and because the script's var declarations
            // become locals of the function, typeof can read tableData or success at the end.
            string guarded = "(function(){"
                + "if(window.top!==window||location.href!==" + JsonConvert.SerializeObject(source) + ")return null;\n"
                + script
                + "\nif(window.top!==window||location.href!==" + JsonConvert.SerializeObject(source)
                + ")return null;return typeof tableData==='string'?tableData:(typeof success==='boolean'?success:null);})()";
            string result = await webView21.ExecuteScriptAsync(guarded);
            if (!HasCurrentCenter() || request != _navigationRequest
                || revision != _documentRevision
                || !string.Equals(source, _ocrCore.Source, StringComparison.Ordinal)
                || !IsReadableOcrSource(_ocrCore.Source) || result == "null")
            {
                throw new InvalidOperationException("识别页面已变化，请重新执行。");
            }
            return result;
        }
        /// <summary>
        /// Runs every three seconds while pollingStarted is set. In unified mode it reloads the
        /// session and stops unless the center is current, the same user is signed in, and the top
        /// page is the recognition or recharge page.
        /// </summary>
        private async void PollingTimer_Tick(object sender, EventArgs e)
        {
            if (!pollingStarted)
            {
                PollingTimer.Stop();
                return;
            }
            if (_unified)
            {
                UserSession.ReLoad();
                if (!HasCurrentCenter() || userInfo == null
                    || UserSession.CurrentUser?.Id != userInfo.Id
                    || !(IsOcrPage(_ocrCore?.Source, 0) || IsOcrPage(_ocrCore?.Source, 2)))
                {
                    pollingStarted = false;
                    PollingTimer.Stop();
                    return;
                }
            }
            else if (BrowserIdentityPolicy.IsAccountCenterConfigured)
            {
                pollingStarted = false;
                PollingTimer.Stop();
                return;
            }
            string url = "/admin/EvvoTecWeb/Pay/order_ajax.ashx?action=get_order_qr_state_v2";
            string data = $"param={userInfo.Id}&qrDate={dtPolling}&out_trade_no={trade_no}";
            // The request is synchronous and runs on the Forms timer's thread, which is the UI
            // thread. The response's trade_no is kept and sent back on the next poll.
            string retData = CloundUrlMethod.SetClound(url, data);
            if (!string.IsNullOrWhiteSpace(retData))
            {
                JObject json = JObject.Parse(retData);
                if (json["code"].ToString() == "1")
                {
                    string state = json["state"].ToString();
                    trade_no = json["trade_no"].ToString();
                    // State "2" stops polling, reopens the recognition page, refreshes the
                    // allowance, shows the success message and starts the five-second timer that
                    // clears it.
                    if (state == "2")
                    {
                        this.pollingStarted = false;
                        PollingTimer.Stop();
                        await OpenOcrPageAsync(0);
                        await this.GetUserOCRTotalAsync();
                        this.ShowInfo("充值成功!");
                        this.timer.Start();
                    }
                }
            }
        }
    }
}
