// Part of OfficeHost, the stand-in for Microsoft Office (a Windows-only host program): the Office window
// has the keyboard when it is shown, as Windows gives it to a window that comes to the front, so keys an
// add-in sends with SendKeys (Ctrl+Z) reach it. Mono's WinForms sends keys to the X input focus (or the
// window manager's active window); under Xvfb there is no window manager to give the window that focus,
// so the host takes it here.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OfficeHost.Host
{
    internal static class InputFocus
    {
        private const int RevertToParent = 2;

        [DllImport("libX11", EntryPoint = "XSetInputFocus")]
        private static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);

        /// <summary>Gives the form's X window the keyboard; false when this is not Mono's X11 driver.</summary>
        public static bool Take(Form form)
        {
            Assembly winforms = typeof(Control).Assembly;
            Type x11 = winforms.GetType("System.Windows.Forms.XplatUIX11");
            Type hwndType = winforms.GetType("System.Windows.Forms.Hwnd");
            object display = x11?.GetField("DisplayHandle", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
            object hwnd = hwndType?.GetMethod("ObjectFromHandle", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(null, new object[] { form.Handle });
            object window = hwnd == null ? null : hwndType.GetProperty("WholeWindow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(hwnd);
            if (!(display is IntPtr d) || d == IntPtr.Zero || !(window is IntPtr w) || w == IntPtr.Zero) return false;
            try
            {
                XSetInputFocus(d, w, RevertToParent, IntPtr.Zero);
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            // The window's focused control takes the keys at once (X's FocusIn reaches WinForms only later).
            (form.ActiveControl ?? form).Focus();
            return true;
        }
    }
}
