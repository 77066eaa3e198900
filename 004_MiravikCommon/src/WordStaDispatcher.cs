/*
 * Queues work from any thread and runs it on the thread that calls Initialize, using that thread's
 * WinForms Idle event and a hidden control as the two ways in. InvokeAsync wraps each delegate in
 * a closure that completes a TaskCompletionSource, enqueues it and returns the task at once, so
 * the caller awaits the outcome. Both drains share the queue and the _isRunning flag: the Idle
 * handler empties the whole queue, while a 200 ms timer posts ProcessQueueOnce through the control
 * to run up to 20 items. Initialize must run before Instance is read, and the counters only feed
 * test-mode log lines.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Application = Microsoft.Office.Interop.Word.Application;

namespace Miravik.Common
{
    /// <summary>
    /// Word 专用 STA 调度器：复用 Word 的主线程消息泵完成所有 Word/Bookmark 操作
    /// 设计要点：
    /// 1) 不单开线程；优先使用 WinForms.Application.Idle 驱动；
    /// 2) 提供 InvokeAsync 统一调度，避免在线程池直接触达 Word/Bookmark；
    /// 3) 增加定时 Pump 兜底，确保无人触发 Idle 时仍能处理队列。
    /// </summary>
    public sealed class WordStaDispatcher
    {
        /// <summary>
        /// Set once by Initialize; until then Instance throws instead of returning null.
        /// </summary>
        private static WordStaDispatcher _instance;
        public static WordStaDispatcher Instance => _instance ?? throw new InvalidOperationException("WordStaDispatcher 未初始化，请先调用 Initialize");

        /// <summary>
        /// Each item is a closure that runs the caller's delegate, completes its task and returns
        /// an already completed Task.
        /// </summary>
        private readonly ConcurrentQueue<Func<Task>> _queue = new ConcurrentQueue<Func<Task>>();
        private readonly Application _wordApp;
        /// <summary>
        /// Shared by the Idle drain and ProcessQueueOnce so that neither starts while the other is
        /// running; both run on the initializing thread.
        /// </summary>
        private bool _isRunning;
        private readonly Control _invoker; // 仅用于 BeginInvoke 跨线程回到 STA
        private readonly System.Threading.Timer _pumpTimer; // 定时触发泵送（防止无 Idle）
        /// <summary>
        /// These four counters are only read when building diagnostic log messages.
        /// </summary>
        private int _idleTicks;             // 诊断：Idle 唤醒次数
        private int _timerTicks;            // 诊断：定时唤醒次数
        private int _enqueuedCount;         // 诊断：入队总数
        private int _dequeuedCount;         // 诊断：出队总数
        private readonly int _initThreadId;                     // 初始化线程ID
        private readonly System.Threading.ApartmentState _initApartment; // 初始化线程Apartment
        private readonly DateTime _initAt;      // 初始化时间

        private WordStaDispatcher(Application app)
        {
            _wordApp = app ?? throw new ArgumentNullException(nameof(app));
            _initAt = DateTime.Now;
            _initThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            _initApartment = System.Threading.Thread.CurrentThread.GetApartmentState();

            // 在任意线程创建 Control，并强制创建窗口句柄，确保可用于 BeginInvoke
            _invoker = new Control();
            // Reading Handle creates the window on this thread, so BeginInvoke has a target and
            // lands here even before any control is shown.
            _ = _invoker.Handle;

            // 首选：在 Word 主线程利用 WinForms Idle 事件驱动处理
            System.Windows.Forms.Application.Idle += OnWinFormsIdle;

            // 增加定时兜底：200ms 触发尝试泵送一轮
            _pumpTimer = new System.Threading.Timer(_ =>
            {
                try
                {
                    // The timer callback runs on a thread-pool thread; with nothing queued it
                    // posts no message.
                    if (_queue.IsEmpty) return;
                    System.Threading.Interlocked.Increment(ref _timerTicks);
                    // While a drain is in progress the tick is skipped, and the next tick 200 ms
                    // later tries again.
                    if (_isRunning) return;
                    // BeginInvoke only posts the call to the control's thread and returns, so the
                    // pool thread never waits for Word work.
                    _invoker.BeginInvoke(new Action(ProcessQueueOnce));
                }
                catch { /* 忽略兜底异常 */ }
            }, null, 200, 200);

            // 诊断输出（仅测试模式）
            if (IsTestMode())
            {
                LogHelper.Info($"[WordStaDispatcher][Diag] Initialized at {_initAt:HH:mm:ss.fff}, thread={_initThreadId}, apt={_initApartment}");
            }
        }

        public static void Initialize(Application app)
        {
            // A later call, even with a different Application, leaves the first instance in place.
            if (_instance != null) return; // 简易幂等
            _instance = new WordStaDispatcher(app);
        }

        /// <summary>
        /// 在 Word STA 线程外调度一个异步动作（实际执行在 Idle/Pump 的线程上）
        /// </summary>
        public Task InvokeAsync(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            // The task completes only when the queued closure runs on the dispatcher thread.
            var tcs = new TaskCompletionSource<bool>();

            System.Threading.Interlocked.Increment(ref _enqueuedCount);
            _queue.Enqueue(() =>
            {
                try
                {
                    action();
                    // Exceptions from the delegate go into the task, so the drains receive only an
                    // already completed Task from this closure.
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
                return Task.CompletedTask;
            });

            if (IsTestMode()) LogHelper.Info($"[WordStaDispatcher][Diag] Enqueue(Action) qlen~={_queue.Count}, enq={_enqueuedCount}, deq={_dequeuedCount}, idle={_idleTicks}, timer={_timerTicks}");
            // Returns before the work has run; awaiting this task is how the caller waits for it.
            return tcs.Task;
        }

        // 异步返回值重载
        public Task<T> InvokeAsync<T>(Func<T> func)
        {
            if (func == null) throw new ArgumentNullException(nameof(func));
            // Same scheme as the Action overload, but the task carries the delegate's return
            // value.
            var tcs = new TaskCompletionSource<T>();

            System.Threading.Interlocked.Increment(ref _enqueuedCount);
            _queue.Enqueue(() =>
            {
                try
                {
                    var result = func();
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
                return Task.CompletedTask;
            });

            if (IsTestMode()) LogHelper.Info($"[WordStaDispatcher][Diag] Enqueue(Func<T>) qlen~={_queue.Count}, enq={_enqueuedCount}, deq={_dequeuedCount}, idle={_idleTicks}, timer={_timerTicks}");
            return tcs.Task;
        }

        /// <summary>
        /// Async void because it is an event handler; it drains every queued item with no limit per
        /// Idle event.
        /// </summary>
        private async void OnWinFormsIdle(object sender, EventArgs e)
        {
            System.Threading.Interlocked.Increment(ref _idleTicks);
            if (_isRunning) return;
            _isRunning = true;
            try
            {
                while (_queue.TryDequeue(out var work))
                {
                    System.Threading.Interlocked.Increment(ref _dequeuedCount);
                    // Closures from InvokeAsync return Task.CompletedTask, so this await continues
                    // at once and items run back to back.
                    await work();
                }
            }
            finally
            {
                _isRunning = false;
            }
        }

        private void ProcessQueueOnce()
        {
            if (_isRunning) return;
            _isRunning = true;
            try
            {
                // Caps one posted call at 20 items; with 45 queued, 20 run now and 25 wait for the
                // next tick or Idle event.
                int LIMIT = 20;
                // LIMIT is tested before TryDequeue, so once 20 items have run no 21st item is
                // taken off the queue.
                while (LIMIT-- > 0 && _queue.TryDequeue(out var work))
                {
                    System.Threading.Interlocked.Increment(ref _dequeuedCount);
                    try
                    {
                        // The returned task is not awaited; for InvokeAsync closures the work has
                        // already finished by this point.
                        var t = work();
                        // 不等待任务，避免阻塞 UI，这里只是触发
                    }
                    catch (Exception ex)
                    {
                        if (IsTestMode()) LogHelper.Error("[WordStaDispatcher][Diag] work() threw: " + ex.Message, ex);
                    }
                }
                // In test mode this logs only when the dequeue total is a multiple of 10, such as
                // 10 or 20.
                if (IsTestMode() && (_dequeuedCount % 10 == 0))
                {
                    LogHelper.Info($"[WordStaDispatcher][Diag] Pumped: qlen~={_queue.Count}, enq={_enqueuedCount}, deq={_dequeuedCount}, idle={_idleTicks}, timer={_timerTicks}, thread={System.Threading.Thread.CurrentThread.ManagedThreadId}, apt={System.Threading.Thread.CurrentThread.GetApartmentState()}");
                }
            }
            finally
            {
                // Cleared in finally so that an exception cannot leave both drains locked out.
                _isRunning = false;
            }
        }

        /// <summary>
        /// 直接获取全局 Word.Application；所有 Word 代码应仅在 Dispatcher 回调内使用它。
        /// </summary>
        public Application GetApplication() => _wordApp;

        // 读取 Resources/AI/AiDiagnostics.json 判断是否测试模式
        public static bool IsTestMode()
        {
            try
            {
                // The file is read again on every call, which includes every enqueue.
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "AI", "AiDiagnostics.json");
                if (!File.Exists(path)) return false;
                var text = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(text)) return false;
                // This is plain text matching rather than JSON parsing: any text containing "mode"
                // in quotes and "test" anywhere, in any case, counts, for example {"mode":"Test"}.
                return text.IndexOf("\"mode\"", StringComparison.OrdinalIgnoreCase) >= 0 && text.IndexOf("test", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }
    }
}
