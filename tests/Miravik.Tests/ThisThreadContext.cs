using System.Threading;
using System.Windows.Forms;

namespace Miravik.Tests
{
    /// <summary>
    /// A synchronization context that posts to a control made on the thread that made it, as a WinForms UI thread's context
    /// does on Windows (Mono's WindowsFormsSynchronizationContext posts to one control made on whichever thread first used
    /// it). Kept per thread for the thread's life: a notice's timer may come back to it after the reply.
    /// </summary>
    internal sealed class ThisThreadContext : SynchronizationContext
    {
        [System.ThreadStatic]
        private static ThisThreadContext _current;

        private readonly Control _anchor = new Control();

        private ThisThreadContext() => _anchor.CreateControl();

        internal static ThisThreadContext ForThisThread => _current ?? (_current = new ThisThreadContext());

        public override void Post(SendOrPostCallback d, object state) => _anchor.BeginInvoke(d, state);
    }
}
