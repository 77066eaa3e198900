/*
 * Queues PowerPoint work to run on the thread that called Initialize. InvokeAsync wraps an Action
 * or a Func<T> in a Func<Task> that completes a TaskCompletionSource, then enqueues it. The
 * WinForms Idle handler drains the whole queue. A 200 ms thread-pool timer posts ProcessQueueOnce
 * through a hidden control whose handle belongs to the initializing thread, and _isRunning keeps
 * the two pumps from overlapping. Diagnostic counters are logged only when IsTestMode finds the
 * diagnostics file.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Task = System.Threading.Tasks.Task;

namespace Miravik.Common
{
	public sealed class PptStaDispatcher
	{
		private static PptStaDispatcher _instance;
		private readonly ConcurrentQueue<Func<Task>> _queue = new ConcurrentQueue<Func<Task>>();
		private readonly Application _pptApp;
		private bool _isRunning;
		private readonly Control _invoker;
		private readonly System.Threading.Timer _pumpTimer;
		private int _idleTicks;
		private int _timerTicks;
		private int _enqueuedCount;
		private int _dequeuedCount;
		private readonly int _initThreadId;
		private readonly ApartmentState _initApartment;
		private readonly DateTime _initAt;

		/// <summary>
		/// Throws until Initialize has run, and nothing here resets it afterwards.
		/// </summary>
		public static PptStaDispatcher Instance => _instance ?? throw new InvalidOperationException("PptStaDispatcher 未初始化，请先调用 Initialize");

		private PptStaDispatcher(Application app)
		{
			_pptApp = app ?? throw new ArgumentNullException(nameof(app));
			_initAt = DateTime.Now;
			_initThreadId = Thread.CurrentThread.ManagedThreadId;
			_initApartment = Thread.CurrentThread.GetApartmentState();

			// 驱动方式1：WinForms 消息循环空闲时泵送
			System.Windows.Forms.Control invokerHost = new System.Windows.Forms.Control();
			_invoker = invokerHost; // 确保句柄在 UI/STA 线程上创建
			// Reading Handle creates the window now, so BeginInvoke targets this thread and does
			// not fail for want of a handle.
			_ = _invoker.Handle; // 强制创建句柄绑定到当前线程
			System.Windows.Forms.Application.Idle += OnWinFormsIdle;

			// 驱动方式2：轻量定时器兜底（避免无 Idle 时队列滞留）
			// 200ms 周期，仅当队列非空时才 BeginInvoke
			_pumpTimer = new System.Threading.Timer(_ =>
			{
				try
				{
					// An empty queue returns before any counting, so _timerTicks counts only ticks
					// that had pending work.
					if (_queue.IsEmpty)
						return;
					Interlocked.Increment(ref _timerTicks);
					// 已有泵在运行则跳过
					if (_isRunning)
						return;
					// ProcessQueueOnce is posted, not run, so the jobs execute on the control's
					// thread.
					_invoker.BeginInvoke(new Action(ProcessQueueOnce));
				}
				catch
				{
					// 忽略定时器期间的控件状态异常
				}
			}, null, 200, 200);

			if (IsTestMode())
			{
				LogHelper.Info($"[PptStaDispatcher][Diag] Initialized at {_initAt:HH:mm:ss.fff}, thread={_initThreadId}, apt={_initApartment}");
			}
		}

		public static void Initialize(Application app)
		{
			// Only the first call has any effect, and the first app and calling thread stay bound.
			if (_instance != null) return;
			_instance = new PptStaDispatcher(app);
		}

		public Task InvokeAsync(Action action)
		{
			if (action == null) throw new ArgumentNullException(nameof(action));
			var tcs = new TaskCompletionSource<bool>();
			Interlocked.Increment(ref _enqueuedCount);
			// The wrapper runs action synchronously and settles the task with SetResult or
			// SetException, so the caller sees the job's exception when awaiting.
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
				return Task.CompletedTask;
			});
			if (IsTestMode())
			{
				LogHelper.Info($"[PptStaDispatcher][Diag] Enqueue(Action) qlen~={_queue.Count}, enq={_enqueuedCount}, deq={_dequeuedCount}, idle={_idleTicks}, timer={_timerTicks}");
			}
			return tcs.Task;
		}

		public Task<T> InvokeAsync<T>(Func<T> func)
		{
			if (func == null) throw new ArgumentNullException(nameof(func));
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
				LogHelper.Info($"[PptStaDispatcher][Diag] Enqueue(Func<T>) qlen~={_queue.Count}, enq={_enqueuedCount}, deq={_dequeuedCount}, idle={_idleTicks}, timer={_timerTicks}");
			}
			return tcs.Task;
		}

		/// <summary>
		/// Drains every queued job in order with no budget, and clears the flag in finally.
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
				_isRunning = false;
			}
		}

		/// <summary>
		/// A synchronous pass of at most 20 jobs. Both InvokeAsync wrappers finish their work
		/// before they return a completed task, so calling job() without awaiting still runs each
		/// job fully.
		/// </summary>
		private void ProcessQueueOnce()
		{
			if (_isRunning)
				return;

			_isRunning = true;
			try
			{
				// With 45 jobs queued, one pass runs 20, the next tick 20 more and a third the
				// last 5, unless an Idle event drains them first.
				int budget = 20;
				while (budget-- > 0 && _queue.TryDequeue(out var job))
				{
					Interlocked.Increment(ref _dequeuedCount);
					try { job(); } catch { }
				}

				// Logs only when the dequeue total is a multiple of 10.
				if (IsTestMode() && _dequeuedCount % 10 == 0)
				{
					LogHelper.Info($"[PptStaDispatcher][Diag] Pumped: qlen~={_queue.Count}, enq={_enqueuedCount}, deq={_dequeuedCount}, idle={_idleTicks}, timer={_timerTicks}, thread={Thread.CurrentThread.ManagedThreadId}, apt={Thread.CurrentThread.GetApartmentState()}");
				}
			}
			finally
			{
				_isRunning = false;
			}
		}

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
				// True if the text contains the quoted word mode and, anywhere, the word test,
				// ignoring case; any read error gives false.
				return json.IndexOf("\"mode\"", StringComparison.OrdinalIgnoreCase) >= 0 && json.IndexOf("test", StringComparison.OrdinalIgnoreCase) >= 0;
			}
			catch
			{
				return false;
			}
		}

		public Application GetApplication() => _pptApp;
	}
}
