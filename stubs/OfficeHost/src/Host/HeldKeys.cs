// Part of OfficeHost, the stand-in for Microsoft Office (a Windows-only host program): a script's
// ctrlclick holds the Ctrl key while the click's callback runs, as a user Ctrl-clicking a ribbon
// button does. Mono's WinForms answers Control.ModifierKeys from the key-state table of its X11
// keyboard driver; this marks Ctrl as down there for the duration of the click.
using System;
using System.Reflection;
using System.Windows.Forms;

namespace OfficeHost.Host
{
    internal static class HeldKeys
    {
        private const int VkControl = 0x11;
        private const byte Down = 0x80;

        /// <summary>Runs the action with Ctrl held; false when the keyboard state can't be reached (not Mono's X11 driver).</summary>
        public static bool WithCtrl(Action action)
        {
            byte[] table = KeyStateTable();
            if (table == null)
            {
                action();
                return false;
            }
            byte before = table[VkControl];
            table[VkControl] = (byte)(before | Down);
            try
            {
                action();
            }
            finally
            {
                table[VkControl] = before;
            }
            return true;
        }

        private static byte[] KeyStateTable()
        {
            Type x11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11");
            object keyboard = x11?.GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
            return keyboard?.GetType().GetField("key_state_table", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(keyboard) as byte[];
        }
    }
}
