using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Mix
{
    public static partial class WebPageHelper
    {
        /// <summary>在宿主界面线程上执行业务页面的界面操作（无宿主或已在界面线程时直接执行）。</summary>
        public static Task RunBusinessUiAsync(Control dispatcher, Func<Task> action)
        {
            if (dispatcher == null || dispatcher.IsDisposed || !dispatcher.IsHandleCreated || !dispatcher.InvokeRequired)
                return action();
            var done = new TaskCompletionSource<bool>();
            dispatcher.BeginInvoke(new Action(async () =>
            {
                try { await action(); done.SetResult(true); }
                catch (Exception ex) { done.SetException(ex); }
            }));
            return done.Task;
        }
    }
}
