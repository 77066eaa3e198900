/*
 * Connects a hosted WebView2 page to C# code through JSON web messages. The constructor adds the
 * WebView2 to its owner control and starts initialization, which subscribes to incoming messages
 * and navigates to the resolved address. Each incoming message is moved to the owner's UI thread
 * and parsed. The bridge then either handles it itself or passes it to the registered handler,
 * whose result is posted back as a reply. The first message that parses marks the page ready:
 * queued outgoing messages are sent in order, then queued ready actions run one after another. One
 * lock guards the ready and closed flags and the three queues.
 */
using Miravik.Common;
using Miravik.Mix.Common;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Mix
{
    /// <summary>
    /// 页面与 C# 之间的消息桥（WebViewUserControl、WebViewForm 共用）。
    ///
    /// 约定（所有页面都按此收发）：
    ///   页面 → C#：postMessage({ action, payload, id })。
    ///     action "ready" 表示页面已加载完毕（页面发来的任何消息也同样视为已就绪）；
    ///     "TASK_PANE_ACTIVE"、"MIRAVIK_FOCUS_WEBVIEW"、"dragWindow" 由桥自己处理；
    ///     其余交给 RegisterHandler 注册的处理器，在 UI 线程上调用 handler(action, payload, id)。
    ///   C# → 页面（回复）：{ type: action, id, payload: 处理器返回值 }；返回 null 时只有 { type, id }；
    ///     处理器抛出异常时为 { type, id, error: 错误信息, payload: { success: false, message } }。
    ///   C# → 页面（主动推送，SendSafeMessage）：{ type, payload }；页面就绪前发出的消息先排队，就绪后按顺序发出。
    /// </summary>
    internal sealed class WebViewBridge
    {
        /// <summary>
        /// Compared case-insensitively in HandleMessageAsync, while the other built-in actions need
        /// an exact, case-sensitive match.
        /// </summary>
        public const string ReadyAction = "ready";

        /// <summary>
        /// Control whose thread runs every post, handler call and ready action through OnUi; once
        /// it is disposed, OnUi drops the work.
        /// </summary>
        private readonly Control _owner;
        /// <summary>
        /// Optional filter called with the message source and action; returning false drops the
        /// message, but only after the message has already marked the page ready.
        /// </summary>
        private readonly Func<string, string, bool> _allowMessage;
        /// <summary>
        /// Runs once on the new CoreWebView2, after the message subscription and before the first
        /// navigation.
        /// </summary>
        private readonly Action<CoreWebView2> _configureCore;
        /// <summary>
        /// Guards _ready, _closed and the three lists below.
        /// </summary>
        private readonly object _gate = new object();
        private readonly List<string> _pendingPosts = new List<string>();
        /// <summary>
        /// Filled together with _readyWaiters, so the waiter at index i belongs to the action at
        /// index i; MarkReady relies on this pairing.
        /// </summary>
        private readonly List<Func<CoreWebView2, Task>> _readyActions = new List<Func<CoreWebView2, Task>>();
        private readonly List<TaskCompletionSource<bool>> _readyWaiters = new List<TaskCompletionSource<bool>>();
        /// <summary>
        /// Set and read without the lock; HandleMessageAsync reads it per message, so a later
        /// RegisterHandler call affects only messages not yet dispatched.
        /// </summary>
        private Func<string, JObject, string, Task<JToken>> _handler;
        private Action<WebView2> _onClosing;
        private bool _ready;
        /// <summary>
        /// Once set it is never reset; from then on nothing is queued, posted or handled.
        /// </summary>
        private bool _closed;

        public WebViewBridge(Control owner, string url, Func<string, string, bool> allowMessage = null, Action<CoreWebView2> configureCore = null)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _allowMessage = allowMessage;
            _configureCore = configureCore;
            Url = ResolveUrl(url);
            WebView = new WebView2 { Dock = DockStyle.Fill };
            // Focus on the WebView2 raises PageActivated, the same event the page triggers with
            // TASK_PANE_ACTIVE.
            WebView.GotFocus += (s, e) => PageActivated?.Invoke();
            owner.Controls.Add(WebView);
            // Not awaited; InitializeAsync catches and logs its own exceptions, so this task does
            // not fault from them.
            Initialization = InitializeAsync();
        }

        /// <summary>页面地址（file: 或 http(s): 绝对地址）。</summary>
        public string Url { get; }

        public WebView2 WebView { get; }

        /// <summary>
        /// Null until WebView2 initialization has finished and again once the control is disposed,
        /// so every caller checks it.
        /// </summary>
        public CoreWebView2 Core => WebView.IsDisposed ? null : WebView.CoreWebView2;

        /// <summary>页面是否已报告就绪。</summary>
        public bool IsReady { get { lock (_gate) { return _ready; } } }

        /// <summary>WebView2 创建并开始导航的任务。</summary>
        public Task Initialization { get; }

        /// <summary>页面获得焦点或报告 TASK_PANE_ACTIVE / MIRAVIK_FOCUS_WEBVIEW。</summary>
        public event Action PageActivated;

        /// <summary>页面请求拖动窗口（dragWindow）。</summary>
        public event Action DragRequested;

        /// <summary>
        /// 把 file: URI、绝对路径或相对安装目录的路径统一成绝对地址。
        /// Windows 风格的反斜杠路径在这里也能找到文件（Windows 上结果不变）。
        /// </summary>
        internal static string ResolveUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return "about:blank";
            }
            // Only a scheme longer than one character counts as a URL, so a string whose parsed
            // scheme is a single letter falls through to the path handling below.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri absolute) && !string.IsNullOrEmpty(absolute.Scheme) && absolute.Scheme.Length > 1)
            {
                if (!absolute.IsFile)
                {
                    return absolute.AbsoluteUri;
                }
                // file: URIs still go through LocateFile, so a backslash path inside them can be
                // found on platforms that use '/'.
                return new Uri(LocateFile(absolute.LocalPath)).AbsoluteUri;
            }
            // Relative paths are based on MiravikInfo.CurrentPath, or on the application base
            // directory when that is null.
            string path = Path.IsPathRooted(url) ? url : Path.Combine(MiravikInfo.CurrentPath ?? AppDomain.CurrentDomain.BaseDirectory, url);
            return new Uri(LocateFile(path)).AbsoluteUri;
        }

        private static string LocateFile(string path)
        {
            // The path is returned unchanged if the file exists, if the platform separator is
            // already '\\', or if there is no backslash. For example, on a '/' platform a missing
            // "web\\a.html" is retried as "web/a.html", and if that is missing too the original
            // string comes back.
            if (File.Exists(path) || Path.DirectorySeparatorChar == '\\' || path.IndexOf('\\') < 0)
            {
                return path;
            }
            string native = path.Replace('\\', Path.DirectorySeparatorChar);
            return File.Exists(native) ? native : path;
        }

        private async Task InitializeAsync()
        {
            try
            {
                // After each await, _closed and disposal are checked again, because Close or
                // Dispose can run while initialization is waiting.
                CoreWebView2Environment environment = await WebViewEnvironmentManager.GetEnvironmentAsync();
                if (_closed || WebView.IsDisposed)
                {
                    return;
                }
                await WebView.EnsureCoreWebView2Async(environment);
                CoreWebView2 core = WebView.CoreWebView2;
                if (core == null || _closed)
                {
                    return;
                }
                // Subscribed before Navigate so the page's first message, which marks it ready,
                // cannot arrive unobserved.
                core.WebMessageReceived += OnWebMessageReceived;
                _configureCore?.Invoke(core);
                core.Navigate(Url);
            }
            catch (Exception ex)
            {
                // Only logged: the page never reports ready, so queued messages and ready actions
                // stay queued.
                LogHelper.Error("WebView2 初始化失败: " + Url, ex);
            }
        }

        public void RegisterHandler(Func<string, JObject, string, Task<JToken>> handler)
        {
            _handler = handler;
        }

        public void SetOnClosingCallback(Action<WebView2> onClosing)
        {
            _onClosing = onClosing;
        }

        /// <summary>
        /// 主动推送 { type, payload }；页面就绪前先排队。控件已释放时丢弃。
        /// </summary>
        public Task SendSafeMessage(string type, object payload)
        {
            string json;
            // Serialization happens outside the lock; a payload JToken.FromObject cannot convert
            // is logged and the message is dropped with a completed task.
            try
            {
                var message = new JObject
                {
                    ["type"] = type,
                    ["payload"] = ToToken(payload)
                };
                json = message.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                LogHelper.Error("序列化页面消息失败: " + type, ex);
                return Task.CompletedTask;
            }
            // Readiness is checked under the lock, so a message cannot be queued after MarkReady
            // has already copied and cleared the queue.
            lock (_gate)
            {
                if (_closed)
                {
                    return Task.CompletedTask;
                }
                if (!_ready)
                {
                    // The returned task completes now, not when MarkReady later sends this
                    // message.
                    _pendingPosts.Add(json);
                    return Task.CompletedTask;
                }
            }
            // Sent outside the lock; the task completes once the UI-thread attempt has run.
            return Post(json);
        }

        /// <summary>
        /// 页面就绪后执行（已就绪则立即执行）；返回的任务在动作执行完毕后完成。
        /// </summary>
        public Task AddOnReadyActionAsync(Func<CoreWebView2, Task> action)
        {
            if (action == null)
            {
                return Task.CompletedTask;
            }
            // Completes after the action has run, even when it threw (RunReadyAction logs), and is
            // canceled by Close if the action is still queued.
            var done = new TaskCompletionSource<bool>();
            bool runNow;
            lock (_gate)
            {
                runNow = _ready;
                if (!runNow)
                {
                    _readyActions.Add(action);
                    _readyWaiters.Add(done);
                }
            }
            if (runNow)
            {
                // Already ready, so the action runs on the UI thread right away instead of being
                // queued.
                OnUi(async () => { await RunReadyAction(action); done.TrySetResult(true); });
            }
            return done.Task;
        }

        /// <summary>不抛异常的 ExecuteScriptAsync：未就绪、已释放或脚本失败时返回 null。</summary>
        public async Task<string> SafeExecuteScriptAsync(string script)
        {
            try
            {
                // Core is null before initialization finishes or after disposal; script errors are
                // logged as warnings and give null.
                CoreWebView2 core = Core;
                if (core == null || _closed)
                {
                    return null;
                }
                return await core.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                LogHelper.Warn("执行页面脚本失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>关闭：先调用关闭回调，再停止收发。</summary>
        public void Close()
        {
            lock (_gate)
            {
                // WebViewForm calls Close from both OnFormClosing and Dispose; only the first call
                // gets past this check.
                if (_closed)
                {
                    return;
                }
                _closed = true;
                _pendingPosts.Clear();
                _readyActions.Clear();
                foreach (var waiter in _readyWaiters)
                {
                    // Callers awaiting AddOnReadyActionAsync see a canceled task instead of one
                    // left pending.
                    waiter.TrySetCanceled();
                }
                _readyWaiters.Clear();
            }
            try
            {
                // Runs outside the lock and before the message handler is removed; its exceptions
                // are logged so the unsubscribe below still happens.
                _onClosing?.Invoke(WebView);
            }
            catch (Exception ex)
            {
                LogHelper.Error("WebView 关闭回调失败: " + Url, ex);
            }
            try
            {
                CoreWebView2 core = WebView.IsDisposed ? null : WebView.CoreWebView2;
                if (core != null)
                {
                    // Messages already handed to OnUi before this point are stopped by the _closed
                    // check in HandleMessageAsync.
                    core.WebMessageReceived -= OnWebMessageReceived;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("WebView 解除消息事件失败: " + ex.Message);
            }
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The event args are read on the event's thread, because the work itself runs later
            // through OnUi.
            string json = e.WebMessageAsJson;
            string source = e.Source;
            OnUi(() => HandleMessageAsync(source, json));
        }

        /// <summary>处理一条页面消息（UI 线程）。</summary>
        internal async Task HandleMessageAsync(string source, string json)
        {
            // Discards messages that were already queued on the UI thread when Close ran.
            if (_closed)
            {
                return;
            }
            string action;
            JObject payload;
            string id;
            // An unparsable message is only logged and does not mark the page ready.
            if (!TryParse(json, out action, out payload, out id))
            {
                LogHelper.Warn("无法解析页面消息: " + json);
                return;
            }

            // 页面能发消息，说明已加载完毕。
            MarkReady();

            // The filter runs after MarkReady, so even a rejected message flushes the queue and
            // starts the ready actions.
            if (_allowMessage != null && !_allowMessage(source, action))
            {
                LogHelper.Warn($"页面消息被拒绝: {action} ({source})");
                return;
            }

            // "ready" is acknowledged only when it carries an id; the reply is then just { type,
            // id }.
            if (string.Equals(action, ReadyAction, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(id))
                {
                    await Post(Reply(action, id, null, null));
                }
                return;
            }
            if (action == "TASK_PANE_ACTIVE" || action == "MIRAVIK_FOCUS_WEBVIEW")
            {
                PageActivated?.Invoke();
                return;
            }
            if (action == "dragWindow")
            {
                DragRequested?.Invoke();
                return;
            }

            // Read once into a local so the same handler serves the whole call even if
            // RegisterHandler runs meanwhile.
            var handler = _handler;
            if (handler == null)
            {
                LogHelper.Warn("页面消息没有处理器: " + action + " (" + Url + ")");
                // Without an id the page gets no answer; with one it gets an error reply whose
                // payload has success false.
                if (!string.IsNullOrEmpty(id))
                {
                    await Post(Reply(action, id, null, "页面消息没有处理器：" + action));
                }
                return;
            }

            JToken result = null;
            string error = null;
            try
            {
                Task<JToken> task = handler(action, payload, id);
                // A handler that returns a null task counts as a null result; exceptions thrown
                // directly or from the awaited task both end up in error.
                result = task == null ? null : await task;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理页面消息 {action} 失败: {ex.Message}", ex);
                error = ex.Message;
            }
            // A reply goes out when there is an id, an error or a result. For example, with no id
            // and a result of {"ok":true}, the page gets {"type":action,"payload":{"ok":true}};
            // with no id and a null result, nothing is sent.
            if (!string.IsNullOrEmpty(id) || error != null || result != null)
            {
                await Post(Reply(action, id, result, error));
            }
        }

        private static string Reply(string action, string id, JToken result, string error)
        {
            var reply = new JObject { ["type"] = action };
            if (!string.IsNullOrEmpty(id))
            {
                reply["id"] = id;
            }
            // An error takes precedence; any result is ignored when error is set.
            if (error != null)
            {
                reply["error"] = error;
                reply["payload"] = new JObject { ["success"] = false, ["message"] = error };
            }
            else if (result != null)
            {
                reply["payload"] = result;
            }
            return reply.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// 解析 { action, payload, id }；页面用 JSON.stringify 发来的字符串同样接受。
        /// action 缺省时取 type。payload 缺省为空对象，非对象值包成 { value }。
        /// </summary>
        internal static bool TryParse(string json, out string action, out JObject payload, out string id)
        {
            // Outputs are cleared first, so every false return leaves all three null.
            action = null;
            payload = null;
            id = null;
            JToken token;
            try
            {
                // A null json is parsed as the JSON literal null, which is not an object, so it
                // returns false.
                token = JToken.Parse(json ?? "null");
                // A string token comes from a page that posted JSON.stringify(...): text starting
                // with "{" is parsed once more, and any other text, such as "ready", becomes {
                // action: text } with an empty payload.
                if (token.Type == JTokenType.String)
                {
                    string text = (string)token;
                    string trimmed = text.TrimStart();
                    token = trimmed.StartsWith("{") ? JToken.Parse(text) : new JObject { ["action"] = text };
                }
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // Catches malformed JSON in both the outer message and the inner string.
                return false;
            }
            if (!(token is JObject message))
            {
                return false;
            }
            // "action" wins over "type"; a message with neither is rejected.
            action = (string)(message["action"] ?? message["type"]);
            if (string.IsNullOrEmpty(action))
            {
                return false;
            }
            JToken idToken = message["id"];
            // Any non-null id value is kept as text; a numeric id 7 becomes "7".
            id = idToken == null || idToken.Type == JTokenType.Null ? null : idToken.ToString();
            JToken data = message["payload"];
            if (data is JObject obj)
            {
                payload = obj;
            }
            else if (data == null || data.Type == JTokenType.Null || data.Type == JTokenType.Undefined)
            {
                payload = new JObject();
            }
            else if (data.Type == JTokenType.String && ((string)data).TrimStart().StartsWith("{"))
            {
                try { payload = JObject.Parse((string)data); }
                catch (Newtonsoft.Json.JsonException) { payload = new JObject { ["value"] = data }; }
            }
            else
            {
                // Other values are wrapped; for example, payload 5 becomes { "value": 5 }.
                payload = new JObject { ["value"] = data };
            }
            return true;
        }

        private void MarkReady()
        {
            List<string> posts;
            List<Func<CoreWebView2, Task>> actions;
            List<TaskCompletionSource<bool>> waiters;
            lock (_gate)
            {
                // Only the first successful message does the work below; later calls return at
                // once.
                if (_ready)
                {
                    return;
                }
                _ready = true;
                // The lists are copied under the lock and processed after it is released, so no
                // post or action runs while the lock is held.
                posts = new List<string>(_pendingPosts);
                actions = new List<Func<CoreWebView2, Task>>(_readyActions);
                waiters = new List<TaskCompletionSource<bool>>(_readyWaiters);
                _pendingPosts.Clear();
                _readyActions.Clear();
                _readyWaiters.Clear();
            }
            // Queued posts are dispatched before the ready actions, in the order they were queued.
            foreach (string json in posts)
            {
                _ = Post(json);
            }
            // A single UI work item runs the actions one after another, each awaited before the
            // next; waiters[i] is completed after actions[i] even if that action failed.
            OnUi(async () =>
            {
                for (int i = 0; i < actions.Count; i++)
                {
                    await RunReadyAction(actions[i]);
                    waiters[i].TrySetResult(true);
                }
            });
        }

        private async Task RunReadyAction(Func<CoreWebView2, Task> action)
        {
            try
            {
                // Core can be null here if the control was disposed meanwhile; a null task from
                // the action is allowed.
                Task task = action(Core);
                if (task != null)
                {
                    await task;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("页面就绪动作执行失败: " + Url, ex);
            }
        }

        private Task Post(string json)
        {
            // Completes after the attempt, whether the post succeeded, failed, or was skipped
            // because the bridge was closed or Core was null.
            var done = new TaskCompletionSource<bool>();
            OnUi(() =>
            {
                try
                {
                    CoreWebView2 core = Core;
                    if (!_closed && core != null)
                    {
                        core.PostWebMessageAsJson(json);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("向页面发送消息失败: " + ex.Message);
                }
                done.TrySetResult(true);
                return Task.CompletedTask;
            });
            return done.Task;
        }

        /// <summary>在控件所在线程上执行；控件已释放时不执行。</summary>
        private void OnUi(Func<Task> work)
        {
            // Logs both synchronous exceptions and faulted tasks, so neither escapes onto the UI
            // thread.
            Action run = () =>
            {
                try
                {
                    Task t = work();
                    t?.ContinueWith(x => LogHelper.Error("页面消息处理失败: " + Url, x.Exception), TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("页面消息处理失败: " + Url, ex);
                }
            };
            if (_owner.IsDisposed)
            {
                return;
            }
            // Runs inline when already on the owner's thread or before its handle exists, since
            // BeginInvoke needs a handle; otherwise it is queued with BeginInvoke, which runs
            // items in the order they were queued.
            if (_owner.IsHandleCreated && _owner.InvokeRequired)
            {
                try
                {
                    _owner.BeginInvoke(run);
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    // 控件在排队期间被释放：丢弃。
                }
                return;
            }
            run();
        }

        private static JToken ToToken(object payload)
        {
            if (payload == null)
            {
                // A null payload is sent as JSON null, so the page still sees a payload key.
                return JValue.CreateNull();
            }
            if (payload is JToken token)
            {
                // An existing JToken is used as it is, without going through FromObject.
                return token;
            }
            return JToken.FromObject(payload);
        }
    }
}
