/*
 * Runs an action once after a delay through a WinForms timer, whose Tick fires on the thread that
 * started it.
 */
using System;
using System.Windows.Forms;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 一次性 UI 定时器：在当前 UI 线程上延时执行一次。
    /// </summary>
    public static class TimerOnceHelper
    {
        public static void Once(int ms, Action action)
        {
            if (action == null) return;
            var timer = new Timer { Interval = Math.Max(1, ms) };
            timer.Tick += (s, e) =>
            {
                // Stopping and disposing before the action runs keeps the timer from firing again,
                // even if the action throws.
                timer.Stop();
                timer.Dispose();
                action();
            };
            timer.Start();
        }
    }
}
