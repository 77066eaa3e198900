// Stands in for the VSTO runtime's Microsoft.Office.Tools (a Windows-only part of the Office host):
// the add-in base class and custom task panes. The stand-in host (stubs/OfficeHost) creates the add-in,
// calls its start-up members and docks the panes held here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    public partial class CustomTaskPane : IDisposable
    {
        private bool _visible;
        private MsoCTPDockPosition _dock = MsoCTPDockPosition.msoCTPDockPositionRight;

        public CustomTaskPane(UserControl control, string title, object window = null)
        {
            Control = control;
            Title = title;
            Window = window;
        }

        public UserControl Control { get; }
        public string Title { get; set; }
        public dynamic Window { get; }
        /// <summary>
        /// Width and Height are only stored in this stub; in VSTO, setting Height on a pane docked
        /// left or right, or Width on one docked top or bottom, throws.
        /// </summary>
        public int Width { get; set; } = 320;
        public int Height { get; set; } = 200;
        public MsoCTPDockPositionRestrict DockPositionRestrict { get; set; } = MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone;
        public bool IsDisposed { get; private set; }

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public MsoCTPDockPosition DockPosition
        {
            get => _dock;
            set
            {
                if (_dock == value) return;
                _dock = value;
                DockPositionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler VisibleChanged;
        public event EventHandler DockPositionChanged;

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            _visible = false;
            Control?.Dispose();
        }
    }

    public partial class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>, IDisposable
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        public int Count => _panes.Count;

        [IndexerName("_Default")]
        public CustomTaskPane this[int index] => _panes[index];

        /// <summary>
        /// The pane gets no window here (Window stays null), unlike VSTO, where this overload ties
        /// the new pane to the application's active window.
        /// </summary>
        public CustomTaskPane Add(UserControl control, string title) => Add(control, title, null);

        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            var pane = new CustomTaskPane(control, title, window);
            _panes.Add(pane);
            Changed?.Invoke(this, EventArgs.Empty);
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            bool removed = _panes.Remove(customTaskPane);
            customTaskPane?.Dispose();
            if (removed) Changed?.Invoke(this, EventArgs.Empty);
            return removed;
        }

        public void RemoveAt(int index) => Remove(_panes[index]);

        /// <summary>Raised when a pane is added or removed, so the host can dock it.</summary>
        public event EventHandler Changed;

        public IEnumerator<CustomTaskPane> GetEnumerator() => _panes.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            foreach (CustomTaskPane p in _panes.ToList()) p.Dispose();
            _panes.Clear();
        }
    }

    /// <summary>VSTO's factory handed to the add-in's constructor; it makes the task pane collection.</summary>
    public partial interface Factory
    {
        CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object host, string primaryCookie, string identifier, object containerComponent);
    }

    /// <summary>
    /// Base of a VSTO add-in (ThisAddIn). The host calls Initialize, FinishInitialization (InternalStartup
    /// of the designer part, then Startup), CreateRibbonExtensibilityObject, and OnShutdown at the end.
    /// </summary>
    public abstract partial class AddInBase : IDisposable
    {
        private readonly IServiceProvider _serviceProvider;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            FactoryObject = factory;
            _serviceProvider = serviceProvider;
            PrimaryCookie = primaryCookie;
            Identifier = identifier;
        }

        protected Factory FactoryObject { get; }
        public string PrimaryCookie { get; }
        public string Identifier { get; }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected virtual void Initialize() { }
        protected virtual void InitializeDataBindings() { }

        protected virtual void FinishInitialization()
        {
            OnStartup();
        }

        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        /// <summary>The host object (the Office Application) the VSTO runtime hands over.</summary>
        protected T GetHostItem<T>(Type type, string cookie)
        {
            // The cookie argument is ignored, and the item is looked up by type alone; VSTO's
            // runtime hands the cookie to its host item provider to pick the host object.
            object item = _serviceProvider?.GetService(type);
            return item is T t ? t : default(T);
        }

        protected virtual object RequestComAddInAutomationService() => null;
        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        protected virtual object RequestService(Guid serviceGuid)
        {
            if (serviceGuid == typeof(IRibbonExtensibility).GUID) return CreateRibbonExtensibilityObject();
            return null;
        }

        public virtual void Dispose() { }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    /// <summary>VSTO's factory for Excel add-ins.</summary>
    public partial interface ApplicationFactory : Microsoft.Office.Tools.Factory
    {
    }

    public partial class StubApplicationFactory : ApplicationFactory
    {
        public Microsoft.Office.Tools.CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object host,
            string primaryCookie, string identifier, object containerComponent) => new Microsoft.Office.Tools.CustomTaskPaneCollection();
    }
}

namespace Microsoft.Office.Core
{
    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft = 0,
        msoCTPDockPositionTop = 1,
        msoCTPDockPositionRight = 2,
        msoCTPDockPositionBottom = 3,
        msoCTPDockPositionFloating = 4
    }

    public enum MsoCTPDockPositionRestrict
    {
        msoCTPDockPositionRestrictNone = 0,
        msoCTPDockPositionRestrictNoChange = 1,
        msoCTPDockPositionRestrictNoHorizontal = 2,
        msoCTPDockPositionRestrictNoVertical = 3
    }
}
