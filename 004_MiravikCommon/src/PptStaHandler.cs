using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Miravik.Common
{
	/// <summary>
	/// Runs PowerPoint calls on its own foreground STA thread with a message loop, reached through
	/// a control created on that thread.
	/// </summary>
	public class PptStaHandler
	{
		public  Application pptApp;
		private static Thread staThread;
		private static readonly object staLockObj = new object();
		private static PptStaHandler instance;
		private static readonly AutoResetEvent threadReady = new AutoResetEvent(false);
		private System.Windows.Forms.Control invokerControl;
		private static Exception initException;
		public static PptStaHandler Initialize(Application application)
		{
			if (instance == null)
			{
				lock (staLockObj)
				{
					if (instance == null)
					{
						// The instance and control are created inside the new thread so the
						// control's handle belongs to it.
						staThread = new Thread(() =>
						{
							try
							{
								// 标记线程为STA
								if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) Thread.CurrentThread.SetApartmentState(ApartmentState.STA);
								// 初始化实例
								instance = new PptStaHandler(application);
								// 创建调用控件并绑定当前STA线程
								instance.invokerControl = new System.Windows.Forms.Control();
								// 强制创建控件句柄，确保绑定到当前线程
								_ = instance.invokerControl.Handle;
								// 通知主线程初始化完成
								threadReady.Set();
								// 进入STA消息循环
								System.Windows.Forms.Application.Run();
							}
							catch (Exception ex)
							{
								initException = ex;
								// Signals even on failure so the waiting caller wakes and can
								// rethrow the error.
								threadReady.Set();
							}
						})
						{
							Name = "PowerPointSTAHandler_STA_Thread",
							IsBackground = false
						};
						staThread.SetApartmentState(ApartmentState.STA);
						staThread.Start();

						// 等待初始化完成
						threadReady.WaitOne();
						if (initException != null)
						{
							throw new InvalidOperationException("PowerPointSTAHandler STA线程初始化失败", initException);
						}
					}
				}
			}
			return instance;
		}
		private PptStaHandler(Application application)
		{
			pptApp = application;
		}
		public static PptStaHandler Instance
		{
			get
			{
				if (instance == null)
				{
					throw new InvalidOperationException("PowerPointSTAHandler 未初始化，请先调用 Initialize()！");
				}
				return instance;
			}
		}
		public T InvokeOnSTA<T>(Func<T> action)
		{
			// 检查是否已在STA线程内（避免重复Invoke）
			if (Thread.CurrentThread == staThread)
			{
				return action();
			}
			// 检查invokerControl是否为null
			if (invokerControl == null) 
			{
				throw new InvalidOperationException("invokerControl 未初始化");
			}

			T result = default;
			Exception exception = null;
			AutoResetEvent completed = new AutoResetEvent(false);
			// Invoke already blocks until the delegate finishes, so the event wait that follows
			// returns at once.
			invokerControl.Invoke(new Action(() =>
			{
				try
				{
					result = action();
				}
				catch (Exception ex)
				{
					exception = ex;
				}
				finally
				{
					completed.Set();
				}
			}));
			completed.WaitOne();

			// Rethrowing here replaces the original stack trace with this frame.
			if (exception != null) throw exception;
			return result;
		}

		public void InvokeOnSTA(Action action)
		{
			InvokeOnSTA<object>(() => { action(); return null; });
		}

		public Task<T> InvokeOnSTAAsync<T>(Func<T> action)
		{
			// On the STA thread the result is computed now and returned as a completed task.
			if (Thread.CurrentThread == staThread)
				return Task.FromResult(action());
			if (invokerControl == null) 
				throw new InvalidOperationException("invokerControl 未初始化");

			var tcs = new TaskCompletionSource<T>();
			invokerControl.BeginInvoke(new Action(() =>
			{
				try
				{
					tcs.SetResult(action());
				}
				catch (Exception ex)
				{
					tcs.SetException(ex);
				}
			}));
			return tcs.Task;
		}

		public Task InvokeOnSTAAsync(Action action)
		{
			return InvokeOnSTAAsync<object>(() => { action(); return null; });
		}

		// 外部获取应用实例（必须在STA线程内调用）
		public Application GetApplication() => pptApp;

		/// <summary>当前线程是否就是 PowerPoint 的 STA 线程（在此线程上等 UI 线程会与等它的 UI 线程互锁）。</summary>
		public static bool IsOnStaThread => staThread != null && Thread.CurrentThread == staThread;

		// 释放STA线程（关闭应用时调用）
		public static void Cleanup()
		{
			if (staThread != null && staThread.IsAlive)
			{
				try
				{
					// 向控件句柄发送退出STA消息循环的请求（线程安全）
					instance?.invokerControl?.BeginInvoke(new Action(() =>
					{
						System.Windows.Forms.Application.ExitThread();// 显式退出STA消息循环
					}));
					// 等待STA线程正常退出（最多5秒）
					staThread.Join(5000);
				}
				catch (Exception)
				{
					// 忽略清理异常
				}
				finally
				{
					// The shared state is cleared even when the thread has not exited within 5
					// seconds.
					staThread = null;
					instance = null;
				}
			}
		}
	}
}
