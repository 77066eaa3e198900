using System.Threading;
using System.Windows.Forms;

namespace System.Runtime.CompilerServices
{
    /// <summary>The compiler's marker for a module initializer (not in .NET Framework 4.8).</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Miravik.Tests
{
    /// <summary>
    /// Under Mono's WinForms, Application.ExitThread on a thread with no main form posts its quit to the first thread that
    /// made a window in the process, ending that thread's message loop. The tests' Word and PowerPoint STA threads must not
    /// be that thread, so a thread of its own makes the first window before any test runs and then only waits.
    /// </summary>
    internal static class FirstUiThread
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Start()
        {
            var made = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try
                {
                    new Control().CreateControl();
                }
                catch (System.Exception)
                {
                    // No display: no window is made anywhere, so there is nothing to keep.
                }
                made.Set();
                Thread.Sleep(Timeout.Infinite);
            })
            { IsBackground = true, Name = "first UI thread" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            made.Wait(10000);
        }
    }
}
