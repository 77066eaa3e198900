/*
 * Starts a dedicated STA thread with its own WinForms message loop and marshals Word and Ribbon
 * calls onto it. Initialize creates that thread, which builds the singleton and a hidden control
 * with a handle, signals threadReady and then runs Application.Run; the caller blocks until the
 * signal and rethrows any startup failure. InvokeOnSTA uses the control's blocking Invoke and
 * InvokeOnSTAAsync uses BeginInvoke, and both run the delegate directly when already on the STA
 * thread. ActivateTab, DoEventsPump and InvokeBatchOnSTAAsync build on these calls. Cleanup posts
 * ExitThread to end the loop, waits up to five seconds and clears the static state so that
 * Initialize can run again.
 */
using Microsoft.Office.Core;
using System;
using Miravik.Common;
using Newtonsoft.Json;
using DataTable = System.Data.DataTable;
using Application = Microsoft.Office.Interop.Word.Application;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data.Common;
using System.Data;
using System.Threading;
using System.Windows.Forms;

namespace Miravik.Common
{
    /// <summary>
    /// Word STA线程处理器
    /// 用于确保所有Word COM对象操作都在STA线程中执行
    /// </summary>
    public class WordStaHandler
    {
        public Application wordApp;  
        /// <summary>
        /// Remains null until SetRibbonUI is called; ActivateTab checks for this and returns false.
        /// </summary>
        private IRibbonUI ribbonUI;


        // 用于同步和管理 STA 线程的变量
        private static Thread staThread;
        /// <summary>
        /// Assigned on the STA thread inside the thread body, before threadReady is set.
        /// </summary>
        private static WordStaHandler instance;
        private static readonly object staLockObj = new object();
        private Control invokerControl;
        /// <summary>
        /// Auto-reset, so a single Set releases exactly one WaitOne in Initialize.
        /// </summary>
        private static readonly AutoResetEvent threadReady = new AutoResetEvent(false);
        private static Exception initException = null;

        /// <summary>
        /// 初始化 WordStaHandler，并预先启动 STA 线程（因为 Ribbon 回调默认为 MTA）
        /// </summary>
        /// <param name="application">传入的 Word.Application 实例</param>
        /// <returns>WordStaHandler 单例实例</returns>
        public static WordStaHandler Initialize(Application application)
        {
            // Double-checked: the outer test skips the lock once an instance exists, and the inner
            // test stops two racing callers from starting two threads.
            if (instance == null)
            {
                lock (staLockObj)
                {
                    if (instance == null)
                    {
                        // 创建并启动STA线程用于处理Word COM操作
                        staThread = new Thread(() =>
                        {
                            try
                            {
                                // The apartment is already set to STA before Start below, so this
                                // branch normally does nothing.
                                if (System.Threading.Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.STA) System.Threading.Thread.CurrentThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                
                                // 创建实例，但不依赖当前线程上下文
                                instance = new WordStaHandler(application);
                                
                                // 创建一个固定在 STA 线程上的 Control 用于 Invoke
                                instance.invokerControl = new System.Windows.Forms.Control();
                                // The handle ties Invoke and BeginInvoke to this thread, which is
                                // the one that later runs Application.Run.
                                _ = instance.invokerControl.Handle; // 强制创建句柄以便 Invoke 可用
                                
                                // 通知主线程初始化已完成
                                threadReady.Set();

                                // 开始消息循环（维持 STA 线程活力以便接收 Invoke）
                                System.Windows.Forms.Application.Run();
                            }
                            catch (Exception ex)
                            {
                                // A failure before the signal is stored here so that the waiting
                                // caller can rethrow it.
                                initException = ex;
                                threadReady.Set();
                            }
                        })
                        {
                            // As a foreground thread it keeps the process alive until its message
                            // loop exits, which Cleanup arranges.
                            Name = "WordStaHandler_STA_Thread",
                            IsBackground = false
                        };

                        // The apartment state has to be set before Start.
                        staThread.SetApartmentState(ApartmentState.STA);
                        staThread.Start();

                        // 等待 STA 线程完成初始化
                        threadReady.WaitOne();
                        if (initException != null)
                        {
                            throw new InvalidOperationException("WordStaHandler STA线程初始化失败", initException);
                        }
                    }
                }
            }
            // On later calls the application argument is ignored and the existing instance is
            // returned.
            return instance;
        }

        private WordStaHandler(Application application)
        {
            wordApp = application;
            // ribbonUI 会在 Ribbon 初始化时通过 SetRibbonUI 赋值
        }


        public static WordStaHandler Instance
        {
            get
            {
                if (instance == null)
                {
                    throw new InvalidOperationException("WordStaHandler 未初始化，请先调用 Initialize() 进行初始化！");
                }
                return instance;
            }
        }

        /// <summary>
        /// 在STA线程上执行操作
        /// </summary>
        /// <typeparam name="T">返回值类型</typeparam>
        /// <param name="action">要执行的操作</param>
        /// <returns>操作的返回值</returns>
        public T InvokeOnSTA<T>(Func<T> action)
        {
            // On the STA thread itself the delegate runs directly, with no marshaling.
            if (Thread.CurrentThread == staThread)
            {
                return action();
            }

            // 使用固定在 STA 线程上的 Control
            if (invokerControl == null)
                throw new InvalidOperationException("invokerControl 未初始化");

            T result = default(T);
            Exception exception = null;
            AutoResetEvent completed = new AutoResetEvent(false);

            // Invoke blocks until the delegate has finished on the STA thread, so completed is
            // already set when WaitOne is reached.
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
            // An exception captured on the STA thread is thrown again on the calling thread.
            if (exception != null)
                throw exception;
            return result;
        }

        /// <summary>
        /// 在STA线程上执行操作（无返回值）
        /// </summary>
        /// <param name="action">要执行的操作</param>
        public void InvokeOnSTA(Action action)
        {
            // Wraps the Action as a Func returning null so that it can reuse the generic path.
            InvokeOnSTA(() => { action(); return (object)null; });
        }

        /// <summary>
        /// 在STA线程上异步执行操作
        /// </summary>
        /// <typeparam name="T">返回类型</typeparam>
        /// <param name="action">要执行的操作</param>
        /// <returns>Task表示异步操作</returns>
        public Task<T> InvokeOnSTAAsync<T>(Func<T> action)
        {
            // 如果当前就在STA线程上，直接同步执行
            if (Thread.CurrentThread == staThread)
            {
                // On this path an exception from the action is thrown synchronously rather than
                // stored in the returned task.
                return Task.FromResult(action());
            }

            if (invokerControl == null)
                throw new InvalidOperationException("invokerControl 未初始化");

            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
            // Returns at once; the task completes later on the STA thread with the result or the
            // exception.
            invokerControl.BeginInvoke(new Action(() =>
            {
                try
                {
                    var res = action();
                    tcs.SetResult(res);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }));

            return tcs.Task;
        }

        /// <summary>
        /// 异步在STA线程上执行操作（无返回类型）
        /// </summary>
        /// <param name="action">要执行的操作</param>
        /// <returns>Task表示异步操作</returns>
        public Task InvokeOnSTAAsync(Action action)
        {
            // Reuses the generic overload with a null result, the same way the synchronous
            // overload does.
            return InvokeOnSTAAsync(() => { action(); return (object)null; });
        }

        /// <summary>
        /// 获取Word.Application对象
        /// </summary>
        /// <returns>Word.Application实例</returns>
        public Application GetApplication()
        {
            return wordApp;
        }
        
        /// <summary>
        /// 设置 Ribbon UI 接口，用于刷新界面
        /// </summary>
        /// <param name="ribbonUI">Ribbon UI 接口</param>
        public void SetRibbonUI(IRibbonUI ribbonUI)
        {
            this.ribbonUI = ribbonUI;
        }
        
        /// <summary>
        /// 根据选项卡ID激活对应的Ribbon选项卡
        /// </summary>
        /// <param name="tabId">选项卡的idMso</param>
        /// <returns>操作是否成功</returns>
        public bool ActivateTab(string tabId)
        {
            // Runs synchronously on the STA thread; returns false and logs a warning when no
            // ribbon is set or activation throws.
            return InvokeOnSTA(() =>
            {
                if (ribbonUI == null)
                {
                    LogHelper.Warn("Ribbon UI未初始化，无法激活选项卡");
                    return false;
                }

                try
                {
                    ribbonUI.ActivateTabMso(tabId);
                    return true;
                }
                catch (Exception ex)
                {
                    LogHelper.Warn($"激活选项卡失败: {ex.Message}");
                    return false;
                }
            });
        }

        /// <summary>
        /// 清理资源，关闭STA线程
        /// </summary>
        public static void Cleanup()
        {
            // Does nothing if no thread was started or it has already ended.
            if (staThread != null && staThread.IsAlive)
            {
                try
                {
                    // 在 STA 线程上停止消息循环
                    var handler = instance;
                    if (handler?.invokerControl != null)
                    {
                        // The delegate is posted to the STA thread, where ExitThread ends the
                        // Application.Run loop.
                        handler.invokerControl.BeginInvoke(new Action(() =>
                        {
                            System.Windows.Forms.Application.ExitThread();
                        }));
                    }
                    // If the thread has not ended within 5000 ms, the static state below is
                    // cleared anyway.
                    staThread.Join(5000); // 等待最多5秒
                }
                catch (Exception)
                {
                    // 忽略清理过程中的异常
                }
                finally
                {
                    // Clearing both fields lets a later Initialize start a new thread and
                    // instance.
                    staThread = null;
                    instance = null;
                }
            }
        }

        /// <summary>
        /// 定期调用 DoEvents 来保持 Word UI 响应性
        /// </summary>
        /// <param name="iteration">当前迭代次数</param>
        /// <param name="frequency">调用频率（默认每50次调用一次）</param>
        public void DoEventsPump(int iteration, int frequency = 50)
        {
            // Pumps on iteration 0 and every frequency-th iteration after it, for example 0, 50
            // and 100 with the default; frequency must not be zero, or the modulo throws.
            if (iteration % frequency == 0)
            {
                // DoEvents processes pending messages only for the current thread, so it must run
                // on the STA thread.
                if (Thread.CurrentThread == staThread)
                {
                    System.Windows.Forms.Application.DoEvents();
                }
                else
                {
                    // 在STA线程中调用DoEvents
                    InvokeOnSTA(() => System.Windows.Forms.Application.DoEvents());
                }
            }
        }

        /// <summary>
        /// 在STA线程上批量执行操作并定期调用DoEvents
        /// </summary>
        /// <typeparam name="T">操作参数类型</typeparam>
        /// <param name="items">要处理的项目集合</param>
        /// <param name="action">处理每个项目的操作</param>
        /// <param name="pumpFrequency">DoEvents调用频率</param>
        /// <returns>Task表示异步操作</returns>
        public Task InvokeBatchOnSTAAsync<T>(IEnumerable<T> items, Action<T, int> action, int pumpFrequency = 50)
        {
            // The whole loop runs as one delegate on the STA thread, so each DoEventsPump call
            // inside it takes the direct DoEvents path.
            return InvokeOnSTAAsync(() =>
            {
                int iteration = 0;
                // items is enumerated on the STA thread; the index passed to action starts at
                // zero.
                foreach (T item in items)
                {
                    action(item, iteration);
                    
                    // 定期调用DoEvents保持响应性
                    DoEventsPump(iteration, pumpFrequency);
                    
                    iteration++;
                }
            });
        }


    }

    public class HotKeyHelper
    {
        /// <summary>
        /// Set by other code; CallRegisterHotKey only forwards to it.
        /// </summary>
        public static Func<bool> RegisterHotKeyCallback;
       
        public static bool CallRegisterHotKey()
        {
            // Returns false when no callback is set and otherwise returns the callback's result.
            return RegisterHotKeyCallback != null && RegisterHotKeyCallback();
        }
    }
}
