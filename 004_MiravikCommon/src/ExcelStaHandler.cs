/*
 * Runs actions on a dedicated background STA thread that loops waiting on an AutoResetEvent. A
 * caller stores a delegate in queuedAction or queuedAsyncAction and signals the event, and the
 * thread runs whichever is set and then clears both. Initialize creates the singleton and its
 * thread on the first call; later calls raise a reference count, which Cleanup lowers, and the
 * thread stops when the count reaches zero. InvokeOnSTA returns at once, InvokeOnSTAAndWait blocks
 * until the action finishes, and InvokeOnSTAAsync returns a task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using System.Runtime.ExceptionServices;
using Action = System.Action;

namespace Miravik.Common
{
	public class ExcelStaHandler
	{
		private static ExcelStaHandler instance;
		private static readonly object locker = new object();
		private Thread staThread;
		private Application excelApp;
		/// <summary>
		/// Number of Initialize calls not yet matched by Cleanup; it starts at 1 for the call that
		/// creates the instance.
		/// </summary>
		private int refCount;
		private Action queuedAction;
		private Func<Task> queuedAsyncAction;
		private bool isRunning;
		/// <summary>
		/// initEvent lets the constructor block until the thread has started. actionEvent wakes the
		/// loop for each posted job and for shutdown.
		/// </summary>
		private readonly AutoResetEvent initEvent = new AutoResetEvent(false);
		private readonly AutoResetEvent actionEvent = new AutoResetEvent(false);

		// 公开属性，供外部获取单例实例
		public static ExcelStaHandler Instance
		{
			get
			{
				lock (locker)
				{
					return instance; // 未初始化时返回 null
				}
			}
		}

		// 私有构造函数（实际创建实例和线程的逻辑）
		private ExcelStaHandler(Application app)
		{
			excelApp = app ?? throw new ArgumentNullException(nameof(app));
			refCount = 1;
			isRunning = true;

			// 初始化STA线程（创建一次，复用）
			staThread = new Thread(RunStaThread)
			{
				IsBackground = true,
				Name = "ExcelStaHandlerThread",
				ApartmentState = ApartmentState.STA
			};
			staThread.Start();
			// Blocks until RunStaThread sets initEvent, so staThread.IsAlive is true by the time
			// Initialize returns.
			initEvent.WaitOne(); // 保证线程初始化完成
		}

		// 公开初始化方法
		public static void Initialize(Application app)
		{
			lock (locker)
			{
				if (instance == null)
				{
					// 首次初始化：创建实例
					instance = new ExcelStaHandler(app);
				}
				else
				{
					// 已初始化：仅增加引用计数
					instance.refCount++;
				}
			}
		}

		// 核心调度方法（复用同一线程）
		public void InvokeOnSTA(Action action)
		{
			if (action == null)
				throw new ArgumentNullException(nameof(action));

			if (staThread == null || !staThread.IsAlive)
				throw new InvalidOperationException("ExcelStaHandler 未初始化或已释放");

			queuedAction = action;
			queuedAsyncAction = null;
			// Fire-and-forget: the thread loop swallows any exception from the action, and it
			// never reaches this caller.
			actionEvent.Set();
		}

		// 同步调度：在 STA 线程执行指定动作，并等待完成后返回
		public void InvokeOnSTAAndWait(Action action)
		{
			if (action == null) throw new ArgumentNullException(nameof(action));
			if (staThread == null || !staThread.IsAlive)
				throw new InvalidOperationException("ExcelStaHandler 未初始化或已释放");

			// 若当前线程已是 STA 线程，直接执行
			if (Thread.CurrentThread.ManagedThreadId == staThread.ManagedThreadId)
			{
				action();
				return;
			}

			using (var done = new ManualResetEventSlim(false))
			{
				ExceptionDispatchInfo edi = null;
				// The wrapper captures any exception and always sets done, so the wait below ends
				// even when action throws.
				Action wrapper = () =>
				{
					try { action(); }
					catch (Exception ex) { edi = ExceptionDispatchInfo.Capture(ex); }
					finally { done.Set(); }
				};

				queuedAction = wrapper;
				queuedAsyncAction = null;
				actionEvent.Set();

				done.Wait();
				if (edi != null)
					edi.Throw();
			}
		}

		public Task InvokeOnSTAAsync(Func<Task> asyncAction)
		{
			if (asyncAction == null)
				throw new ArgumentNullException(nameof(asyncAction));

			if (staThread == null || !staThread.IsAlive)
				throw new InvalidOperationException("ExcelStaHandler 未初始化或已释放");

			var tcs = new TaskCompletionSource<bool>();

			// The result of asyncAction's task is forwarded into tcs, and the STA loop blocks on
			// this wrapper until it completes.
			queuedAsyncAction = async () =>
			{
				try
				{
					await asyncAction();
					tcs.SetResult(true);
				}
				catch (Exception ex)
				{
					tcs.SetException(ex);
				}
			};

			queuedAction = null;
			actionEvent.Set();
			return tcs.Task;
		}

		// 释放资源（不关闭 Excel 实例）
		public void Cleanup()
		{
			lock (locker)
			{
				if (instance == null) return;

				refCount--;
				// Only the last matching Cleanup stops the thread: after two Initialize calls, the
				// first Cleanup only lowers refCount from 2 to 1.
				if (refCount <= 0)
				{
					isRunning = false;
					queuedAction = null;
					queuedAsyncAction = null;
					// isRunning is cleared before the signal, so the loop sees it when it wakes
					// and breaks out.
					actionEvent.Set();

					// 等待线程退出（避免资源泄漏）
					if (staThread != null && staThread.IsAlive)
						staThread.Join(5000);

					// 销毁静态实例，重置为未初始化状态
					staThread = null;
					excelApp = null;
					instance = null;
				}
			}
		}

		// 提供外部访问 Application 实例的方法（切回 STA 线程后使用）
		public Application GetApplication()
		{
			if(excelApp == null)
				throw new InvalidOperationException("ExcelStaHandler 未初始化或已释放");
			return excelApp;
		}

		// STA线程核心循环
		private void RunStaThread()
		{
			initEvent.Set();
			while (isRunning)
			{
				actionEvent.WaitOne();
				// Checks isRunning again after waking, because Cleanup signals the same event to
				// ask the loop to exit.
				if (!isRunning) break;

				try
				{
					queuedAction?.Invoke();
					// 支持执行异步任务（尽量在 STA 上下文中连续await）
					queuedAsyncAction?.Invoke().GetAwaiter().GetResult();
				}
				catch (Exception)
				{
					// 忽略异常
				}
				finally
				{
					queuedAction = null;
					queuedAsyncAction = null;
				}
			}
		}
	}
}
