/*
 * Attaches to an existing window handle through NativeWindow. Each time message 124 arrives, it
 * calls every registered Action and then does the default processing. Handlers are added and
 * removed without locks, and AttachHandle must be called before any message reaches WndProc.
 */
using System;
using System.Threading;
using System.Windows.Forms;

internal sealed class NotifyWindow : NativeWindow
{
	private Action handlers;

	internal void AddHandler(Action handler)
	{
		Action action = this.handlers;
		Action action2;
		// If another thread swapped handlers after the read, CompareExchange returns that newer
		// value and the combine is retried on it, so no concurrent addition is lost.
		do
		{
			action2 = action;
			Action value = (Action)Delegate.Combine(action2, handler);
			action = Interlocked.CompareExchange<Action>(ref this.handlers, value, action2);
		}
		while ((object)action != action2);
	}

	internal void RemoveHandler(Action handler)
	{
		Action action = this.handlers;
		Action action2;
		do
		{
			action2 = action;
			Action value = (Action)Delegate.Remove(action2, handler);
			action = Interlocked.CompareExchange<Action>(ref this.handlers, value, action2);
		}
		while ((object)action != action2);
	}

	internal void AttachHandle(IntPtr handle)
	{
		AssignHandle(handle);
	}

	internal void Detach()
	{
		ReleaseHandle();
	}

	protected override void WndProc(ref Message m)
	{
		if (m.Msg == 124)
		{
			this.handlers?.Invoke();
		}
		// The base call keeps normal processing for every message, including 124.
		base.WndProc(ref m);
	}
}
