// Stands in for Microsoft Excel's interop Workbook, Workbooks and Sheets (Office is a Windows host
// program that is not available here): in-memory workbooks holding stand-in worksheets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public partial interface _Workbook
    {
        string Name { get; }
        void Activate();
        void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null,
            object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange,
            object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null);
    }

    public partial class Workbook : _Workbook
    {
        internal readonly List<Worksheet> SheetList = new List<Worksheet>();
        internal Worksheet _activeSheet;
        private string _name;

        public Workbook(Application application, string name)
        {
            Application = application;
            _name = name;
            Saved = true;
        }

        public Application Application { get; }
        public dynamic Parent => Application;
        public string Name => _name;
        public string Path { get; internal set; } = "";
        public string FullName => string.IsNullOrEmpty(Path) ? _name : System.IO.Path.Combine(Path, _name);
        public bool Saved { get; set; }
        public bool ReadOnly { get; internal set; }
        public XlFileFormat FileFormat { get; internal set; } = XlFileFormat.xlOpenXMLWorkbook;

        public Sheets Worksheets => new Sheets(this);
        public Sheets Sheets => new Sheets(this);
        public dynamic ActiveSheet => _activeSheet;

        internal Worksheet FindSheet(string name) =>
            SheetList.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        internal string UniqueSheetName(string baseName)
        {
            if (FindSheet(baseName) == null) return baseName;
            for (int i = 2; ; i++)
            {
                string n = baseName + " (" + i + ")";
                if (FindSheet(n) == null) return n;
            }
        }

        internal string NextSheetName()
        {
            for (int i = SheetList.Count + 1; ; i++)
            {
                string n = "Sheet" + i;
                if (FindSheet(n) == null) return n;
            }
        }

        internal Worksheet AddSheet(int position, string name = null)
        {
            var ws = new Worksheet(this, name ?? NextSheetName());
            position = Math.Max(0, Math.Min(position, SheetList.Count));
            SheetList.Insert(position, ws);
            _activeSheet = ws;
            Saved = false;
            return ws;
        }

        public void Activate()
        {
            if (Application == null) return;
            bool changed = Application.Workbooks.Active != this;
            Application.Workbooks.SetActive(this);
            if (changed) Application.RaiseWorkbookActivate(this);
        }

        public void Save()
        {
            // Only marks the workbook saved and writes no file, unlike Excel's Save, which writes
            // the workbook to disk.
            Saved = true;
        }

        public void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null,
            object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange,
            object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            if (!A1.IsMissing(Filename))
            {
                string file = Convert.ToString(Filename, CultureInfo.InvariantCulture);
                Path = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file)) ?? "";
                _name = System.IO.Path.GetFileName(file);
                StubWorkbookFile.Write(this, System.IO.Path.GetFullPath(file));
                Application?.NoteRecentFile(FullName);
            }
            if (!A1.IsMissing(FileFormat)) this.FileFormat = (XlFileFormat)Convert.ToInt32(FileFormat, CultureInfo.InvariantCulture);
            Saved = true;
        }

        public void SaveCopyAs(object Filename = null)
        {
            StubWorkbookFile.Write(this, System.IO.Path.GetFullPath(Convert.ToString(Filename, CultureInfo.InvariantCulture)));
        }

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (Application != null && Application.RaiseWorkbookBeforeClose(this)) return;
            // With SaveChanges omitted, the workbook closes unsaved without asking, whereas Excel
            // prompts the user about unsaved changes.
            if (!A1.IsMissing(SaveChanges) && Convert.ToBoolean(SaveChanges, CultureInfo.InvariantCulture))
            {
                if (!A1.IsMissing(Filename)) SaveAs(Filename);
                else if (!string.IsNullOrEmpty(Path)) StubWorkbookFile.Write(this, FullName);
            }
            Application?.Workbooks.Remove(this);
        }

        public override string ToString() => Name;
    }

    public partial class Workbooks : IEnumerable
    {
        private readonly Application _app;
        internal readonly List<Workbook> List = new List<Workbook>();
        internal Workbook Active;
        private int _counter;

        public Workbooks(Application app) { _app = app; }

        public Application Application => _app;
        public int Count => List.Count;

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Workbook this[object Index]
        {
            get
            {
                if (Index is string s)
                {
                    Workbook wb = List.FirstOrDefault(w => string.Equals(w.Name, s, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(System.IO.Path.GetFileNameWithoutExtension(w.Name), s, StringComparison.OrdinalIgnoreCase));
                    if (wb == null) throw new System.Runtime.InteropServices.COMException("下标越界: " + s);
                    return wb;
                }
                int i = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
                if (i < 1 || i > List.Count) throw new System.Runtime.InteropServices.COMException("下标越界: " + i);
                return List[i - 1];
            }
        }

        public Workbook get_Item(object Index) => this[Index];

        /// <summary>Adds a workbook with one blank sheet (or a copy of a saved workbook given as template).</summary>
        public Workbook Add(object Template = null)
        {
            if (!A1.IsMissing(Template) && Template is string path && File.Exists(path))
            {
                Workbook t = StubWorkbookFile.Read(_app, path);
                t.Path = "";
                List.Add(t);
                SetActive(t);
                return t;
            }
            var wb = new Workbook(_app, "工作簿" + (++_counter));
            wb.AddSheet(0);
            List.Add(wb);
            SetActive(wb);
            _app.RaiseNewWorkbook(wb);
            return wb;
        }

        /// <summary>Opens a workbook the stand-in saved earlier (its own text format); other files open as one blank sheet named after the file.</summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null,
            object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null,
            object Editable = null, object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            string full = System.IO.Path.GetFullPath(Filename);
            Workbook existing = List.FirstOrDefault(w => string.Equals(w.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (existing != null) { SetActive(existing); return existing; }
            if (!File.Exists(full)) throw new System.Runtime.InteropServices.COMException("找不到文件: " + Filename);
            Workbook wb = StubWorkbookFile.Read(_app, full);
            if (!A1.IsMissing(ReadOnly)) wb.ReadOnly = Convert.ToBoolean(ReadOnly, CultureInfo.InvariantCulture);
            List.Add(wb);
            SetActive(wb);
            _app.NoteRecentFile(full);
            _app.RaiseWorkbookOpen(wb);
            return wb;
        }

        public void Close()
        {
            // Drops every open workbook at once with no prompt about unsaved changes, unlike
            // Excel, which asks before closing changed workbooks.
            List.Clear();
            Active = null;
        }

        internal void SetActive(Workbook wb)
        {
            Active = wb;
            if (!List.Contains(wb)) List.Add(wb);
        }

        internal void Remove(Workbook wb)
        {
            List.Remove(wb);
            if (Active == wb) Active = List.LastOrDefault();
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public partial class Sheets : IEnumerable
    {
        private readonly Workbook _wb;
        public Sheets(Workbook wb) { _wb = wb; }

        public Workbook Parent => _wb;
        public Application Application => _wb.Application;
        public int Count => _wb.SheetList.Count;

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public dynamic this[object Index]
        {
            get
            {
                if (Index is string s)
                {
                    Worksheet ws = _wb.FindSheet(s);
                    if (ws == null) throw new System.Runtime.InteropServices.COMException("下标越界: " + s);
                    return ws;
                }
                int i = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
                if (i < 1 || i > _wb.SheetList.Count) throw new System.Runtime.InteropServices.COMException("下标越界: " + i);
                return _wb.SheetList[i - 1];
            }
        }

        public dynamic get_Item(object Index) => this[Index];
        public dynamic Item => new SheetsItem(this);

        /// <summary>Adds Count blank sheets before/after the given sheet (default: before the active one) and returns the last added.</summary>
        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            // Type is never read, so only worksheets are added, while Excel can also add chart and
            // other sheet types.
            int n = A1.IsMissing(Count) ? 1 : Convert.ToInt32(Count, CultureInfo.InvariantCulture);
            int pos;
            if (Before is Worksheet b) pos = _wb.SheetList.IndexOf(b);
            else if (After is Worksheet a) pos = _wb.SheetList.IndexOf(a) + 1;
            else pos = _wb._activeSheet == null ? 0 : _wb.SheetList.IndexOf(_wb._activeSheet);
            Worksheet last = null;
            for (int i = 0; i < n; i++)
            {
                last = _wb.AddSheet(pos);
                _wb.Application?.RaiseWorkbookNewSheet(_wb, last);
            }
            return last;
        }

        public IEnumerator GetEnumerator() => _wb.SheetList.ToList().GetEnumerator();
    }

    public partial class SheetsItem
    {
        private readonly Sheets _s;
        internal SheetsItem(Sheets s) { _s = s; }
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public dynamic this[object Index] => _s[Index];
    }
}
