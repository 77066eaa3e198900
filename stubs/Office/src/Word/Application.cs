// Stands in for Microsoft Word's interop Application (Word is a Windows host program that is not
// available here): holds in-memory documents.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Word
{
    public partial class Application
    {
        public Application() { Documents = new Documents(this); }

        public Documents Documents { get; }
        public Document ActiveDocument => Documents.Active ?? throw new System.Runtime.InteropServices.COMException("没有打开的文档。");
        public string Name { get; set; } = "Microsoft Word";
        public string Version { get; set; } = "16.0";
        public bool Visible { get; set; } = true;
        public bool ScreenUpdating { get; set; } = true;
        public Microsoft.Vbe.Interop.VBE VBE { get; } = new Microsoft.Vbe.Interop.VBE();

        /// <summary>The stand-in has no VBA engine: running a macro always fails.</summary>
        public dynamic Run(string MacroName, object varg1 = null, object varg2 = null, object varg3 = null)
        {
            throw new System.Runtime.InteropServices.COMException("无法运行宏“" + MacroName + "”：此 Word 替身没有 VBA 运行环境。");
        }

        public void Quit(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null) => Documents.List.Clear();
    }

    public partial class Documents : IEnumerable
    {
        private readonly Application _app;
        internal readonly List<Document> List = new List<Document>();
        internal Document Active;
        private int _counter;

        internal Documents(Application app) { _app = app; }

        public Application Application => _app;
        public int Count => List.Count;

        public Document Add(object Template = null, object NewTemplate = null, object DocumentType = null, object Visible = null)
        {
            var doc = new Document(_app, "文档" + (++_counter));
            List.Add(doc);
            Active = doc;
            return doc;
        }

        [IndexerName("_Default")]
        public Document this[object Index]
        {
            get
            {
                Document d = Index is string s
                    ? List.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase))
                    : List.ElementAtOrDefault(Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1);
                if (d == null) throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
                return d;
            }
        }

        internal void Remove(Document d)
        {
            List.Remove(d);
            if (Active == d) Active = List.LastOrDefault();
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public partial class Document
    {
        public Document(Application app, string name)
        {
            Application = app;
            Name = name;
        }

        public Application Application { get; }
        public string Name { get; internal set; }
        public string Path { get; internal set; } = "";
        public string FullName => string.IsNullOrEmpty(Path) ? Name : System.IO.Path.Combine(Path, Name);
        public bool Saved { get; set; } = true;

        private Microsoft.Vbe.Interop.VBProject _vbProject;
        public Microsoft.Vbe.Interop.VBProject VBProject => _vbProject ?? (_vbProject = new Microsoft.Vbe.Interop.VBProject());

        public void Activate() => Application.Documents.Active = this;
        public void Close(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null) => Application.Documents.Remove(this);
    }
}
