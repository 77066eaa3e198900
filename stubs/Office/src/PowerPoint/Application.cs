// Stands in for Microsoft PowerPoint's interop Application (PowerPoint is a Windows host program that
// is not available here): holds in-memory presentations, the active window, the clipboard of copied
// shapes, slides and text, the format painter, the selection-change event the host raises, and the
// built-in commands Refresh and Undo (the presentation's undo record), and Activate (the window comes to the front).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate void EApplication_WindowSelectionChangeEventHandler(Selection Sel);
    public delegate void EApplication_SlideSelectionChangedEventHandler(SlideRange SldRange);
    public delegate void EApplication_AfterNewPresentationEventHandler(Presentation Pres);
    public delegate void EApplication_PresentationCloseEventHandler(Presentation Pres);
    public delegate void EApplication_WindowActivateEventHandler(Presentation Pres, DocumentWindow Wn);

    public partial class Application : _Application
    {
        public Application()
        {
            Presentations = new Presentations(this);
            CommandBars.Commands["Refresh"] = () => { if (Presentations.Active?.Window != null) RaiseSelectionChange(Presentations.Active.Window); };
            CommandBars.Commands["Undo"] = () => Presentations.Active?.Undo();
        }

        public Presentations Presentations { get; }
        public Presentation ActivePresentation => Presentations.Active ?? throw new System.Runtime.InteropServices.COMException("没有活动的演示文稿。");
        public string Name { get; set; } = "Microsoft PowerPoint";
        public string Version { get; set; } = "16.0";
        public string Build => "16.0";
        public string Caption { get; set; } = "PowerPoint";
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public PpWindowState WindowState { get; set; } = PpWindowState.ppWindowMaximized;
        public PpAlertLevel DisplayAlerts { get; set; } = PpAlertLevel.ppAlertsAll;
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; } = 1280;
        public float Height { get; set; } = 800;
        /// <summary>The host window's handle, set by the host when it shows the presentation.</summary>
        public int HWND { get; set; }
        public Microsoft.Vbe.Interop.VBE VBE { get; } = new Microsoft.Vbe.Interop.VBE();
        public CommandBars CommandBars { get; } = new CommandBars();

        /// <summary>The active presentation's window.</summary>
        public DocumentWindow ActiveWindow => Presentations.Active?.Window ?? throw new System.Runtime.InteropServices.COMException("没有活动的窗口。");

        public DocumentWindows Windows => new DocumentWindows(Presentations.List.Where(p => p.Window != null).Select(p => p.Window).ToList());

        public event EApplication_WindowSelectionChangeEventHandler WindowSelectionChange;
        public event EApplication_SlideSelectionChangedEventHandler SlideSelectionChanged;
        public event EApplication_AfterNewPresentationEventHandler AfterNewPresentation;
        public event EApplication_PresentationCloseEventHandler PresentationClose;
        public event EApplication_WindowActivateEventHandler WindowActivate;

        internal void RaiseSelectionChange(DocumentWindow window)
        {
            WindowSelectionChange?.Invoke(window.Selection);
            SlideSelectionChanged?.Invoke(window.Selection.SlideRange);
        }

        internal void RaiseNewPresentation(Presentation p) => AfterNewPresentation?.Invoke(p);
        internal void RaisePresentationClose(Presentation p) => PresentationClose?.Invoke(p);

        /// <summary>The stand-in has no VBA engine: running a macro always fails.</summary>
        public dynamic Run(string MacroName, params object[] safeArrayOfParams)
        {
            throw new System.Runtime.InteropServices.COMException("无法运行宏“" + MacroName + "”：此 PowerPoint 替身没有 VBA 运行环境。");
        }

        public void Quit() => Presentations.List.ToList().ForEach(p => p.Close());

        /// <summary>Brings PowerPoint's window to the front: the host gives it the keyboard (WindowActivate).</summary>
        public void Activate()
        {
            Presentation p = Presentations.Active;
            if (p?.Window != null) WindowActivate?.Invoke(p, p.Window);
        }
    }

    public partial class Presentations : IEnumerable
    {
        private readonly Application _app;
        internal readonly List<Presentation> List = new List<Presentation>();
        internal Presentation Active;
        private int _counter;

        internal Presentations(Application app) { _app = app; }

        public Application Application => _app;
        public int Count => List.Count;

        /// <summary>A new presentation with the default design (no slides), shown in a window unless WithWindow is false.</summary>
        public Presentation Add(MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            var p = new Presentation(_app, "演示文稿" + (++_counter));
            Register(p, WithWindow);
            _app.RaiseNewPresentation(p);
            return p;
        }

        internal void Register(Presentation p, MsoTriState withWindow)
        {
            List.Add(p);
            if (withWindow != MsoTriState.msoFalse)
            {
                p.Window = new DocumentWindow(p);
                Active = p;
            }
            else if (Active == null)
            {
                Active = p;
            }
        }

        /// <summary>Opens a presentation saved by this stand-in (see PresentationFile).</summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse, MsoTriState Untitled = MsoTriState.msoFalse, MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            Presentation p = PresentationFile.Read(_app, FileName);
            p.ReadOnly = ReadOnly;
            Register(p, WithWindow);
            return p;
        }

        [IndexerName("_Default")]
        public Presentation this[object Index] => Item(Index);

        public Presentation Item(object Index)
        {
            Presentation p = Index is string s
                ? List.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase) || string.Equals(x.FullName, s, StringComparison.OrdinalIgnoreCase))
                : List.ElementAtOrDefault(Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1);
            if (p == null) throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
            return p;
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }
}
