// Stands in for Microsoft PowerPoint's interop Application (PowerPoint is a Windows host program that
// is not available here): holds in-memory presentations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public partial class Application
    {
        public Application() { Presentations = new Presentations(this); }

        public Presentations Presentations { get; }
        public Presentation ActivePresentation => Presentations.Active ?? throw new System.Runtime.InteropServices.COMException("没有活动的演示文稿。");
        public string Name { get; set; } = "Microsoft PowerPoint";
        public string Version { get; set; } = "16.0";
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public Microsoft.Vbe.Interop.VBE VBE { get; } = new Microsoft.Vbe.Interop.VBE();

        /// <summary>The stand-in has no VBA engine: running a macro always fails.</summary>
        public dynamic Run(string MacroName, params object[] safeArrayOfParams)
        {
            throw new System.Runtime.InteropServices.COMException("无法运行宏“" + MacroName + "”：此 PowerPoint 替身没有 VBA 运行环境。");
        }

        public void Quit() => Presentations.List.Clear();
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

        public Presentation Add(MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            var p = new Presentation(_app, "演示文稿" + (++_counter));
            List.Add(p);
            Active = p;
            return p;
        }

        [IndexerName("_Default")]
        public Presentation this[object Index]
        {
            get
            {
                Presentation p = Index is string s
                    ? List.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase))
                    : List.ElementAtOrDefault(Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1);
                if (p == null) throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
                return p;
            }
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public partial class Presentation
    {
        public Presentation(Application app, string name)
        {
            Application = app;
            Name = name;
        }

        public Application Application { get; }
        public string Name { get; internal set; }
        public string Path { get; internal set; } = "";
        public string FullName => string.IsNullOrEmpty(Path) ? Name : System.IO.Path.Combine(Path, Name);

        private Microsoft.Vbe.Interop.VBProject _vbProject;
        public Microsoft.Vbe.Interop.VBProject VBProject => _vbProject ?? (_vbProject = new Microsoft.Vbe.Interop.VBProject());

        public void Close() => Application.Presentations.List.Remove(this);
    }
}
