// Stand-in for the HotkeyListener library (namespace WK.Libraries.HotkeyListenerNS), which hooks
// the keyboard system-wide through Windows' RegisterHotKey. There is no such hook here, so the
// listener only keeps the keys it registers, and raises HotkeyPressed when the host (OfficeHost's
// `key` command) sends a registered key with HotkeyListener.Press, as Windows would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace WK.Libraries.HotkeyListenerNS
{
    public delegate void HotkeyEventHandler(object sender, HotkeyEventArgs e);

    public partial class HotkeyListener
    {
        private static readonly List<WeakReference<HotkeyListener>> Listeners = new List<WeakReference<HotkeyListener>>();
        private readonly List<Hotkey> _hotkeys = new List<Hotkey>();

        public HotkeyListener()
        {
            lock (Listeners)
            {
                Listeners.Add(new WeakReference<HotkeyListener>(this));
            }
        }

        public event HotkeyEventHandler HotkeyPressed;

        /// <summary>Registers a key; false when it is already registered (Windows refuses a second registration).</summary>
        public bool Add(Hotkey hotkey)
        {
            if (hotkey == null)
            {
                throw new ArgumentNullException(nameof(hotkey));
            }
            lock (Listeners)
            {
                // Only keys held by listeners in this process count as taken here; Windows'
                // RegisterHotKey also refuses a key that another program has already registered.
                if (IsRegistered(hotkey))
                {
                    return false;
                }
                _hotkeys.Add(hotkey);
                return true;
            }
        }

        public void RemoveAll()
        {
            lock (Listeners)
            {
                _hotkeys.Clear();
            }
        }

        /// <summary>Host side: a key is pressed anywhere; every listener that registered it raises HotkeyPressed.</summary>
        public static int Press(string keys)
        {
            var pressed = new Hotkey(keys);
            List<HotkeyListener> targets;
            lock (Listeners)
            {
                Listeners.RemoveAll(w => !w.TryGetTarget(out _));
                targets = Listeners.Select(w => w.TryGetTarget(out HotkeyListener l) ? l : null)
                    .Where(l => l != null && l._hotkeys.Any(h => h.Equals(pressed))).ToList();
            }
            foreach (var listener in targets)
            {
                listener.HotkeyPressed?.Invoke(listener, new HotkeyEventArgs(pressed));
            }
            return targets.Count;
        }

        private static bool IsRegistered(Hotkey hotkey)
        {
            return Listeners.Any(w => w.TryGetTarget(out HotkeyListener l) && l._hotkeys.Any(h => h.Equals(hotkey)));
        }
    }

    public partial class Hotkey
    {
        /// <summary>Parses "Control+Shift+O" (modifiers Control/Ctrl, Shift, Alt, then one key name of Keys).</summary>
        public Hotkey(string hotkey)
        {
            if (string.IsNullOrWhiteSpace(hotkey))
            {
                throw new ArgumentException("No key given.", nameof(hotkey));
            }
            Keys modifiers = Keys.None;
            Keys key = Keys.None;
            foreach (string part in hotkey.Split('+').Select(p => p.Trim()))
            {
                switch (part.ToLowerInvariant())
                {
                    case "control":
                    case "ctrl":
                        modifiers |= Keys.Control;
                        break;
                    case "shift":
                        modifiers |= Keys.Shift;
                        break;
                    case "alt":
                        modifiers |= Keys.Alt;
                        break;
                    default:
                        key = (Keys)Enum.Parse(typeof(Keys), part, true);
                        break;
                }
            }
            Modifiers = modifiers;
            KeyCode = key;
        }

        public Keys Modifiers { get; }

        public Keys KeyCode { get; }

        public override bool Equals(object obj)
        {
            return obj is Hotkey other && other.Modifiers == Modifiers && other.KeyCode == KeyCode;
        }

        public override int GetHashCode()
        {
            return (int)(Modifiers | KeyCode);
        }

        public override string ToString()
        {
            var parts = new List<string>();
            if ((Modifiers & Keys.Control) != 0) parts.Add("Control");
            if ((Modifiers & Keys.Shift) != 0) parts.Add("Shift");
            if ((Modifiers & Keys.Alt) != 0) parts.Add("Alt");
            parts.Add(KeyCode.ToString());
            return string.Join("+", parts);
        }
    }

    public partial class HotkeyEventArgs : EventArgs
    {
        public HotkeyEventArgs(Hotkey hotkey)
        {
            Hotkey = hotkey;
        }

        public Hotkey Hotkey { get; }
    }
}
