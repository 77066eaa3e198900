/*
 * Queues Excel work so it runs on the thread that called Initialize. The InvokeAsync overloads
 * wrap each delegate in a Func<Task> that completes a TaskCompletionSource, and they hand that
 * task back to the caller. Two pumps drain the shared queue on the owning thread: the WinForms
 * Application.Idle handler empties it completely, and a 200 ms thread-pool timer posts
 * ProcessQueueOnce through a hidden control, which runs up to 20 jobs. The _isRunning flag keeps
 * the two pumps from overlapping, and the counters only feed log lines written when IsTestMode
 * finds the diagnostics file.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;
using Action = System.Action;

namespace Miravik.Common
{
	public sealed class ExcelStaDispatcher
	{
		private static ExcelStaDispatcher _instance;
		private readonly ConcurrentQueue<Func<Task>> _queue = new ConcurrentQueue<Func<Task>>();
		private readonly Application _excelApp;
		/// <summary>
		/// Set while either pump is draining. Both pumps check it before they start, and the timer
		/// reads it from a thread-pool thread so it can skip posting.
		/// </summary>
		private bool _isRunning;
		/// <summary>
		/// Hidden control whose handle is created in the constructor, so a BeginInvoke from the
		/// timer runs on the thread that called Initialize.
		/// </summary>
		private readonly Control _invoker;
		private readonly System.Threading.Timer _pumpTimer;
		private int _idleTicks;
		private int _timerTicks;
		private int _enqueuedCount;
		private int _dequeuedCount;
		private readonly int _initThreadId;
		private readonly ApartmentState _initApartment;
		private readonly DateTime _initAt;

		public static ExcelStaDispatcher Instance => _instance ?? throw new InvalidOperationException("ExcelStaDispatcher 未初始化，请先调用 Initialize");
		/// <summary>
		/// True only on the thread that ran the constructor, compared by managed thread id.
		/// </summary>
		public bool IsOnDispatcherThread => Thread.CurrentThread.ManagedThreadId == _initThreadId;

		private ExcelStaDispatcher(Application app)
		{
			_excelApp = app ?? throw new ArgumentNullException(nameof(app));
			_initAt = DateTime.Now;
			_initThreadId = Thread.CurrentThread.ManagedThreadId;
			_initApartment = Thread.CurrentThread.GetApartmentState();

			// 驱动方式1：WinForms 消息循环空闲时泵送
			System.Windows.Forms.Control invokerHost = new System.Windows.Forms.Control();
			_invoker = invokerHost; // 确保句柄在 UI/STA 线程上创建
			// Reading Handle creates the window now and binds it to this thread, because
			// BeginInvoke throws on a control that has no handle yet.
			_ = _invoker.Handle; // 强制创建句柄绑定到当前线程
			System.Windows.Forms.Application.Idle += OnWinFormsIdle;

			// 驱动方式2：轻量定时器兜底（避免无 Idle 时队列滞留）
			// 200ms 周期，仅当队列非空时才 BeginInvoke
			_pumpTimer = new System.Threading.Timer(_ =>
			{
				try
				{
					// The timer callback runs on a thread-pool thread. An empty queue returns
					// before any counter changes, so _timerTicks counts only ticks that found
					// pending work.
					if (_queue.IsEmpty)
						return;
					Interlocked.Increment(ref _timerTicks);
					// 已有泵在运行则跳过
					if (_isRunning)
						return;
					// ProcessQueueOnce is posted rather than called, so the jobs execute on the
					// control's thread instead of the pool thread.
					_invoker.BeginInvoke(new Action(ProcessQueueOnce));
				}
				catch
				{
					// 忽略定时器期间的控件状态异常
				}
			}, null, 200, 200);

			// Diagnostic log on initialization (enabled only in test mode)
			if (IsTestMode())
			{
				LogHelper.Info($"[ExcelStaDispatcher][Diag] Initialized at {_initAt:HH:mm:ss.fff}, thread={_initThreadId}, apt={_initApartment}");
			}
		}

		public static void Initialize(Application app)
		{
			// Later calls return without effect, so the first app and the first caller's thread
			// stay bound for the life of the process.
			if (_instance != null) return;
			_instance = new ExcelStaDispatcher(app);
		}

		public Task InvokeAsync(Action action)
		{
			if (action == null) throw new ArgumentNullException(nameof(action));
			// The wrapper completes this task itself, with SetResult after action returns or
			// SetException if it throws, so the caller sees the job's exception when awaiting.
			var tcs = new TaskCompletionSource<bool>();
			Interlocked.Increment(ref _enqueuedCount);
			// 将 Action 包装为 Func<Task> 并入队，统一调度
			_queue.Enqueue(() =>
			{
				try
				{
					action();
					tcs.SetResult(true);
				}
				catch (Exception ex)
				{
					tcs.SetException(ex);
				}
				// The wrapper is synchronous and returns an already completed task, so a pump that
				// awaits it continues at once.
				return Task.CompletedTask;
			});
			if (IsTestMode())
			{
				LogHelper.Info($"[ExcelStaDispatcher][Diag] Enqueue(Action) qlen~={_queue.Count}, enq={_enqueuedCount}, deq={_dequeuedCount}, idle={_idleTicks}, timer={_timerTicks}");
			}
			return tcs.Task;
		}

		public Task<T> InvokeAsync<T>(Func<T> func)
		{
			if (func == null) throw new ArgumentNullException(nameof(func));
			// Same scheme as the Action overload, except that func's return value becomes the task
			// result.
			var tcs = new TaskCompletionSource<T>();
			Interlocked.Increment(ref _enqueuedCount);
			_queue.Enqueue(() =>
			{
				try
				{
					tcs.SetResult(func());
				}
				catch (Exception ex)
				{
					tcs.SetException(ex);
				}
				return Task.CompletedTask;
			});
			if (IsTestMode())
			{
				LogHelper.Info($"[ExcelStaDispatcher][Diag] Enqueue(Func<T>) qlen~={_queue.Count}, enq={_enqueuedCount}, deq={_dequeuedCount}, idle={_idleTicks}, timer={_timerTicks}");
			}
			return tcs.Task;
		}

		public Task<T> InvokeTaskAsync<T>(Func<Task<T>> func)
		{
			if (func == null) throw new ArgumentNullException(nameof(func));
			// RunContinuationsAsynchronously stops the caller's continuations from running inline
			// inside the pump loop when SetResult or SetException is called.
			var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			Interlocked.Increment(ref _enqueuedCount);
			_queue.Enqueue(async () =>
			{
				try
				{
					// func may yield here. The queued Func<Task> completes only when func's task
					// does, so the Idle pump awaits it before it dequeues the next job.
					var r = await func();
					tcs.SetResult(r);
				}
				catch (Exception ex)
				{
					tcs.SetException(ex);
				}
			});
			if (IsTestMode())
			{
				LogHelper.Info($"[ExcelStaDispatcher][Diag] Enqueue(Func<Task<T>>) qlen~={_queue.Count}, enq={_enqueuedCount}, deq={_dequeuedCount}, idle={_idleTicks}, timer={_timerTicks}");
			}
			return tcs.Task;
		}

		/// <summary>
		/// Drains the whole queue in order with no budget, awaiting each job. Jobs built by the
		/// InvokeAsync methods catch their own exceptions, so the await does not throw for them.
		/// </summary>
		private async void OnWinFormsIdle(object sender, EventArgs e)
		{
			Interlocked.Increment(ref _idleTicks);
			if (_isRunning)
				return;

			_isRunning = true;
			try
			{
				while (_queue.TryDequeue(out var job))
				{
					Interlocked.Increment(ref _dequeuedCount);
					await job();
				}
			}
			finally
			{
				// Cleared in finally, so a job that throws cannot leave both pumps refusing to
				// start.
				_isRunning = false;
			}
		}

		private async void ProcessQueueOnce()
		{
			if (_isRunning)
				return;

			_isRunning = true;
			try
			{
				// With 50 jobs queued, one pass runs 20 and leaves 30 for later timer ticks or
				// Idle events.
				int budget = 20; // 限制一次泵送的任务数量，避免长时间占用 UI
				while (budget-- > 0 && _queue.TryDequeue(out var job))
				{
					Interlocked.Increment(ref _dequeuedCount);
					// Any exception a job throws is swallowed here and does not end the pass.
					try { await job(); } catch { }
				}

				// Logs only when the running dequeue total is a multiple of 10, for example at 20
				// or 30 but not at 25.
				if (IsTestMode() && _dequeuedCount % 10 == 0)
				{
					LogHelper.Info($"[ExcelStaDispatcher][Diag] Pumped: qlen~={_queue.Count}, enq={_enqueuedCount}, deq={_dequeuedCount}, idle={_idleTicks}, timer={_timerTicks}, thread={Thread.CurrentThread.ManagedThreadId}, apt={Thread.CurrentThread.GetApartmentState()}");
				}
			}
			finally
			{
				_isRunning = false;
			}
		}

		/// <summary>
		/// Reads the file again on every call, including each enqueue, and any I/O error counts as
		/// not being in test mode.
		/// </summary>
		private static bool IsTestMode()
		{
			try
			{
				var diagPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "AI", "AiDiagnostics.json");
				if (!File.Exists(diagPath))
					return false;
				var json = File.ReadAllText(diagPath);
				if (string.IsNullOrWhiteSpace(json))
					return false;
				// 简单检测是否存在 "mode": "test"（允许不同的大小写与空白）
				return json.IndexOf("\"mode\"", StringComparison.OrdinalIgnoreCase) >= 0 && json.IndexOf("test", StringComparison.OrdinalIgnoreCase) >= 0;
			}
			catch
			{
				return false;
			}
		}

		// 可选：暴露应用实例
		public Application GetApplication() => _excelApp;
	}
}
