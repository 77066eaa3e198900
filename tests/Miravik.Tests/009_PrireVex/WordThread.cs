using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;

namespace Miravik.Tests.PrireVex
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>The process's Word on WordStaHandler's STA thread, as the Word tests use it.</summary>
    internal static class WordThread
    {
        /// <summary>
        /// The process's Word (the one WordStaHandler holds), its STA thread running. Under Mono that thread's message loop
        /// sometimes ends in this process when another thread's message box closes (cause not found), and its next call
        /// would wait forever: it is then started again (a start may meet Mono's window list changing on another thread,
        /// so it is tried three times).
        /// </summary>
        internal static Word.Application StartedWord()
        {
            const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
            FieldInfo staThread = typeof(WordStaHandler).GetField("staThread", Static);
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (!(staThread.GetValue(null) is Thread thread) || !thread.IsAlive)
                    {
                        FieldInfo instance = typeof(WordStaHandler).GetField("instance", Static);
                        Word.Application app = ((WordStaHandler)instance.GetValue(null))?.wordApp ?? new Word.Application();
                        instance.SetValue(null, null);
                        typeof(WordStaHandler).GetField("initException", Static).SetValue(null, null);
                        WordStaHandler.Initialize(app);
                        ((Thread)staThread.GetValue(null)).IsBackground = true;
                    }
                    return WordStaHandler.Instance.GetApplication();
                }
                catch (InvalidOperationException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>Pumps this thread's messages until the worker ends (its notices are answered here); 30 s at most.</summary>
        internal static void Pump(Task task)
        {
            DateTime limit = DateTime.UtcNow.AddSeconds(30);
            while (!task.Wait(10))
            {
                if (DateTime.UtcNow > limit) throw new TimeoutException("the Word worker did not finish");
                Application.DoEvents();
            }
        }
    }
}
