// Stand-in for Microsoft Office's Office Core interop (a host program that cannot run here): the classic
// command bars (right-click menus such as "Cell") to which 001 IxmeZo adds its 录入公式 button. Only the
// members the add-ins call; buttons live in memory and are clicked through CommandBarButton.Execute.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public enum MsoControlType
    {
        msoControlButton = 1
    }

    /// <summary>A control on a command bar (the base of CommandBarButton).</summary>
    public partial class CommandBarControl
    {
    }

    public partial class CommandBarButton : CommandBarControl
    {
    }

    /// <summary>The command bars of the host, found by name (e.g. "Cell" = the cell right-click menu).</summary>
    public partial class CommandBars : IEnumerable
    {
        private readonly Dictionary<string, CommandBar> _bars = new Dictionary<string, CommandBar>(StringComparer.OrdinalIgnoreCase);

        public CommandBar this[object Index]
        {
            get
            {
                string name = Convert.ToString(Index);
                if (!_bars.TryGetValue(name, out CommandBar bar))
                {
                    bar = new CommandBar(name);
                    _bars[name] = bar;
                }
                return bar;
            }
        }

        public int Count => _bars.Count;

        public IEnumerator GetEnumerator() => _bars.Values.GetEnumerator();
    }

    public partial class CommandBar
    {
        internal CommandBar(string name)
        {
            Name = name;
            Controls = new CommandBarControls();
        }

        public string Name { get; }
        public CommandBarControls Controls { get; }
    }

    /// <summary>The controls of one command bar, in menu order.</summary>
    public partial class CommandBarControls : IEnumerable
    {
        private readonly List<CommandBarControl> _controls = new List<CommandBarControl>();

        public int Count => _controls.Count;

        /// <summary>Adds a control; Before is the 1-based position (missing = at the end). Only buttons exist here.</summary>
        public CommandBarControl Add(object Type = null, object Id = null, object Parameter = null, object Before = null, object Temporary = null)
        {
            CommandBarControl control = new CommandBarButton();
            int index = _controls.Count;
            if (Before is int before && before >= 1 && before <= _controls.Count + 1) index = before - 1;
            _controls.Insert(index, control);
            return control;
        }

        public IEnumerator GetEnumerator() => _controls.GetEnumerator();
    }
}
