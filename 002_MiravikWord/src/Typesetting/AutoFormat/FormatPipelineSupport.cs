/*
 * Wraps each pipeline step with timing, logging, active-document checks and message pumping.
 * Ordinary exceptions become summary errors, while OperationCanceledException is passed on to stop
 * the run. A per-thread pump, set up by InitializeMessagePump and torn down by ResetMessagePump,
 * lets long loops call PumpMessagesIfDue, which runs at most once per quarter second. Each run
 * does a 1 ms COM wait and then dispatches queued timer and paint messages. ValidateTargetDocument
 * compares COM identities and cancels the run if the bound document closed or another document
 * became active.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// Shared pipeline instrumentation that preserves each step's public failure behavior.
    /// </summary>
    internal static class FormatPipelineSupport
    {
        /// <summary>
        /// Call this on the formatting thread before any pumping. It binds the document, starts the
        /// throttle clock so the first pump comes a quarter second later, and creates an event that
        /// nothing in this code ever sets. Its handle gives CoWaitForMultipleHandles something to
        /// wait on until the timeout.
        /// </summary>
        internal static void InitializeMessagePump(Word.Document doc)
        {
            _messagePumpDocument = doc;
            _lastMessagePumpTimestamp = Stopwatch.GetTimestamp();
            _messagePumpActive = false;
            _messagePumpWaitHandle = new System.Threading.ManualResetEvent(false);
            // The raw handle is valid only while the event lives. ResetMessagePump disposes the
            // event and clears this array together.
            _messagePumpHandles = new[] { _messagePumpWaitHandle.SafeWaitHandle.DangerousGetHandle() };
        }

        /// <summary>
        /// Clearing the document turns pumping off, because PumpMessagesIfDue returns at once when
        /// it is null.
        /// </summary>
        internal static void ResetMessagePump()
        {
            _messagePumpDocument = null;
            _lastMessagePumpTimestamp = 0;
            _messagePumpActive = false;
            if (_messagePumpWaitHandle != null)
                _messagePumpWaitHandle.Dispose();
            _messagePumpWaitHandle = null;
            _messagePumpHandles = null;
        }

        internal static void PumpMessagesIfDue()
        {
            // No pumping on other threads, on re-entry from a message dispatched inside the pump,
            // before initialisation, or off Windows (no ole32/user32 to pump with).
            if (Environment.OSVersion.Platform != PlatformID.Win32NT
                || !AutoFormatPipeline.IsCurrentFormatRunThread
                || _messagePumpActive
                || _messagePumpDocument == null)
                return;
            long nowTimestamp = Stopwatch.GetTimestamp();
            // Frequency / 4 ticks is a quarter second. For example, at a frequency of 10,000,000
            // the threshold is 2,500,000 ticks.
            long throttleTimestamp = Stopwatch.Frequency / 4;
            if (nowTimestamp - _lastMessagePumpTimestamp < throttleTimestamp)
                return;

            _lastMessagePumpTimestamp = nowTimestamp;

            // The flag is set before any dispatch, so a pump call reached from inside a dispatched
            // message returns at once.
            _messagePumpActive = true;
            try
            {
                // The document is validated before and after dispatching, because dispatched
                // messages run host code that may close or switch documents.
                ValidateTargetDocument(_messagePumpDocument);
                uint signaledIndex;
                // Flags 0 with a 1 ms timeout. Since the event is never signaled, the wait
                // normally ends by timing out, which is the RPC_S_CALLPENDING result accepted
                // below.
                int waitResult = CoWaitForMultipleHandles(
                    flags: 0,
                    timeout: 1,
                    count: 1,
                    handles: _messagePumpHandles,
                    index: out signaledIndex);
                // RPC_S_CALLPENDING means the wait timed out without the handle being signaled.
                // Any other failure means we can no longer pump the STA safely.
                if (waitResult != 0 && waitResult != unchecked((int)0x80010115))
                    throw new OperationCanceledException(
                        "STA 消息处理失败，本次排版已停止。",
                        new COMException(
                            "CoWaitForMultipleHandles 返回失败。",
                            waitResult));
                DispatchTimerAndPaintMessages();
                ValidateTargetDocument(_messagePumpDocument);
            }
            finally
            {
                // The timestamp is taken again after pumping, so the next quarter second is
                // counted from the end of this pump, not its start.
                _lastMessagePumpTimestamp = Stopwatch.GetTimestamp();
                _messagePumpActive = false;
            }
        }

        private const string LogPrefix = "[Perf][AutoFormat] ";

        /// <summary>
        /// Thread-static, so each thread keeps its own copy. On a thread that never initialised,
        /// the fields read as null, 0 or false.
        /// </summary>
        [ThreadStatic]
        private static Word.Document _messagePumpDocument;

        [ThreadStatic]
        private static long _lastMessagePumpTimestamp;

        [ThreadStatic]
        private static bool _messagePumpActive;

        [ThreadStatic]
        private static System.Threading.ManualResetEvent _messagePumpWaitHandle;

        [ThreadStatic]
        private static IntPtr[] _messagePumpHandles;

        [DllImport("ole32.dll")]
        private static extern int CoWaitForMultipleHandles(
            uint flags,
            uint timeout,
            uint count,
            [In] IntPtr[] handles,
            out uint index);

        [DllImport("user32.dll")]
        private static extern bool PeekMessageW(
            out NativeMessage message,
            IntPtr window,
            uint first,
            uint last,
            uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr DispatchMessageW(ref NativeMessage message);

        [DllImport("user32.dll")]
        private static extern void PostQuitMessage(int exitCode);

        private static void DispatchTimerAndPaintMessages()
        {
            long dispatchStarted = Stopwatch.GetTimestamp();
            // Each call dispatches at most 16 messages and stops after about 25 ms (Frequency / 40
            // ticks).
            const int maximumMessages = 16;
            const uint peekRemove = 0x0001;
            const uint wmPaint = 15;
            const uint wmTimer = 0x0113;
            const uint wmQuit = 0x0012;
            for (int index = 0; index < maximumMessages; index++)
            {
                NativeMessage message;
                // Timer messages are taken first, then paint, each removed from the queue. Other
                // messages stay queued for the host.
                if (!PeekMessageW(out message, IntPtr.Zero, wmTimer, wmTimer, peekRemove)
                    && !PeekMessageW(out message, IntPtr.Zero, wmPaint, wmPaint, peekRemove))
                    break;
                if (message.Id == wmQuit)
                {
                    // The quit message is posted again with its exit code from WParam, so the
                    // host's own loop still receives it. The run is then cancelled.
                    PostQuitMessage(unchecked((int)message.WParam.ToUInt64()));
                    throw new OperationCanceledException("宿主正在退出，本次排版已停止。");
                }
                DispatchMessageW(ref message);
                if (Stopwatch.GetTimestamp() - dispatchStarted >= Stopwatch.Frequency / 40)
                    break;
            }
        }

        /// <summary>
        /// Field order and types must match the native MSG structure, because PeekMessageW writes
        /// into it directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeMessage
        {
            public IntPtr Window;
            public uint Id;
            public UIntPtr WParam;
            public IntPtr LParam;
            public uint Time;
            public int X;
            public int Y;
            public uint Private;
        }

        /// <summary>
        /// On failure this logs a warning and returns null instead of throwing.
        /// </summary>
        public static Word.Application AcquireActiveWordApplication()
        {
            try
            {
                return WordStaDispatcher.Instance.GetApplication();
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 获取 Word Application 失败：" + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// No document is given, so no active-document checks are made.
        /// </summary>
        public static void SafeRun(string stepName, FormatSummary summary, Action action)
        {
            SafeRun(stepName, summary, null, action);
        }

        public static void SafeRun(
            string stepName,
            FormatSummary summary,
            Word.Document doc,
            Action action)
        {
            if (action == null)
                return;
            // This check runs before the try, so a cancellation here skips logging, timing and the
            // summary entry.
            if (doc != null)
                ValidateTargetDocument(doc);

            Stopwatch stopwatch = Stopwatch.StartNew();
            Trace.WriteLine(LogPrefix + stepName + " 开始");
            LogHelper.Info(LogPrefix + stepName + " 开始");
            try
            {
                FloatingShapeAnchorDiagnostics.OnPipelineStepEnter(doc, stepName);
                if (doc != null)
                    ValidateTargetDocument(doc);
                PumpMessagesIfDue();
                action();
                PumpMessagesIfDue();
                if (doc != null)
                    ValidateTargetDocument(doc);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller stops the pipeline. Any other exception
                // is logged and recorded, and the pipeline continues.
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Error(
                    string.Format("AutoFormat 步骤失败: {0}，耗时 {1} ms", stepName, stopwatch.ElapsedMilliseconds),
                    ex);
                if (summary != null)
                {
                    summary.Errors.Add(stepName + " 失败: " + ex.Message);
                }
            }
            finally
            {
                FloatingShapeAnchorDiagnostics.OnPipelineStepExit(doc, stepName);
                stopwatch.Stop();
                if (summary != null)
                {
                    // The indexer overwrites, so a step name run twice keeps only its last timing.
                    // Cancelled steps are timed too.
                    summary.StepElapsedMilliseconds[stepName] = stopwatch.ElapsedMilliseconds;
                }

                string done = LogPrefix + stepName + " 耗时 " + stopwatch.ElapsedMilliseconds + " ms";
                Trace.WriteLine(done);
                LogHelper.Info(done);
            }
        }

        // Ensures the bound document is still the application's active document by comparing IUnknown identities.
        internal static void ValidateTargetDocument(Word.Document doc)
        {
            // Both pointers start at zero, so the finally block releases only references that were
            // actually obtained.
            IntPtr expectedPointer = IntPtr.Zero;
            IntPtr actualPointer = IntPtr.Zero;
            try
            {
                Word.Document activeDocument = doc.Application.ActiveDocument;
                if (activeDocument == null)
                    throw new OperationCanceledException("排版文档已关闭，本次操作已停止。");
                // GetIUnknownForObject adds a reference to each object, which is released in
                // finally. Equal IUnknown pointers mean the same COM object even when the wrappers
                // differ.
                expectedPointer = Marshal.GetIUnknownForObject(doc);
                actualPointer = Marshal.GetIUnknownForObject(activeDocument);
                if (expectedPointer != actualPointer)
                    throw new OperationCanceledException(
                        "活动文档已变化，本次排版已停止，未转向其他文档写入。");
            }
            catch (COMException ex)
            {
                throw new OperationCanceledException("排版文档已关闭或不可访问，本次操作已停止。", ex);
            }
            catch (InvalidComObjectException ex)
            {
                throw new OperationCanceledException("排版文档已失效，本次操作已停止。", ex);
            }
            finally
            {
                if (actualPointer != IntPtr.Zero)
                    Marshal.Release(actualPointer);
                if (expectedPointer != IntPtr.Zero)
                    Marshal.Release(expectedPointer);
            }
        }
    }
}
