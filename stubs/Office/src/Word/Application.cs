// Stands in for Microsoft Word's interop Application (Word is a Windows host program that is not
// available here): holds in-memory documents, the selection of the active one, the undo record,
// unit conversions, and the host-side settings the add-ins touch (status bar, alerts, task panes,
// key bindings, built-in dialogs, which this stand-in does not have).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Word
{
    public interface _Application
    {
        Selection Selection { get; }
        float CentimetersToPoints(float Centimeters);
    }

    public partial class Application : _Application
    {
        public Application()
        {
            Documents = new Documents(this);
            UndoRecord = new UndoRecord(this);
            Options = new Options();
            TaskPanes = new TaskPanes();
            KeyBindings = new KeyBindings();
        }

        public Documents Documents { get; }
        public Document ActiveDocument => Documents.Active ?? throw new System.Runtime.InteropServices.COMException("没有打开的文档。");
        public string Name { get; set; } = "Microsoft Word";
        public string Version { get; set; } = "16.0";
        public bool Visible { get; set; } = true;
        public bool ScreenUpdating { get; set; } = true;
        public WdAlertLevel DisplayAlerts { get; set; } = WdAlertLevel.wdAlertsAll;
        public bool ShowStylePreviews { get; set; }
        public Microsoft.Vbe.Interop.VBE VBE { get; } = new Microsoft.Vbe.Interop.VBE();
        public UndoRecord UndoRecord { get; }
        public Options Options { get; }
        public TaskPanes TaskPanes { get; }
        public KeyBindings KeyBindings { get; }
        public Dialogs Dialogs => new Dialogs(this);

        /// <summary>The text of Word's status bar (kept; the host shows it).</summary>
        public string StatusBar { get; set; } = "";

        /// <summary>The selection of the active document's window.</summary>
        public Selection Selection => ActiveDocument.SelectionObject;

        public Window ActiveWindow => ActiveDocument.ActiveWindow;

        /// <summary>
        /// Does nothing here. Word's Activate brings Word's window to the front.
        /// </summary>
        public void Activate() { }

        internal void SelectRange(Range r)
        {
            Document doc = r.Document;
            if (doc == null) return;
            doc.Activate();
            doc.SelectionObject.Set(r);
        }

        internal void SelectShape(Document doc, ShapeData shape)
        {
            doc.Activate();
            doc.SelectionObject.Set(new Range(doc.MainStory, 0, 0));
            doc.SelectionObject.SelectedShape = shape;
        }

        public float CentimetersToPoints(float Centimeters) => Centimeters * 72f / 2.54f;

        public float PointsToCentimeters(float Points) => Points * 2.54f / 72f;

        /// <summary>Screen pixels (96 per inch) to points.</summary>
        public float PixelsToPoints(float Pixels, object fVertical = null) => Pixels * 72f / 96f;

        /// <summary>
        /// Like the overload above, this ignores fVertical and always assumes 96 pixels per inch.
        /// Word's conversion uses the screen's vertical or horizontal resolution, as fVertical
        /// chooses.
        /// </summary>
        public float PixelsToPoints(float Pixels, ref object fVertical) => PixelsToPoints(Pixels, fVertical);

        /// <summary>Word's key code of a combination: the keys' codes added (modifiers are bit flags).</summary>
        public int BuildKeyCode(WdKey Arg1, object Arg2 = null, object Arg3 = null, object Arg4 = null)
        {
            int code = (int)Arg1;
            foreach (object a in new[] { Arg2, Arg3, Arg4 })
            {
                if (a != null && !(a is Missing)) code += Convert.ToInt32(a);
            }
            return code;
        }

        /// <summary>The stand-in has no VBA engine: running a macro always fails.</summary>
        public dynamic Run(string MacroName, object varg1 = null, object varg2 = null, object varg3 = null, object varg4 = null, object varg5 = null,
            object varg6 = null, object varg7 = null, object varg8 = null, object varg9 = null, object varg10 = null, object varg11 = null,
            object varg12 = null, object varg13 = null, object varg14 = null, object varg15 = null, object varg16 = null, object varg17 = null,
            object varg18 = null, object varg19 = null, object varg20 = null, object varg21 = null, object varg22 = null, object varg23 = null,
            object varg24 = null, object varg25 = null, object varg26 = null, object varg27 = null, object varg28 = null, object varg29 = null,
            object varg30 = null)
        {
            throw new System.Runtime.InteropServices.COMException("无法运行宏“" + MacroName + "”：此 Word 替身没有 VBA 运行环境。");
        }

        public dynamic Run(string MacroName,
            ref object varg1, ref object varg2, ref object varg3, ref object varg4, ref object varg5, ref object varg6,
            ref object varg7, ref object varg8, ref object varg9, ref object varg10, ref object varg11, ref object varg12,
            ref object varg13, ref object varg14, ref object varg15, ref object varg16, ref object varg17, ref object varg18,
            ref object varg19, ref object varg20, ref object varg21, ref object varg22, ref object varg23, ref object varg24,
            ref object varg25, ref object varg26, ref object varg27, ref object varg28, ref object varg29, ref object varg30)
            => Run(MacroName,
                varg1, varg2, varg3, varg4, varg5, varg6, varg7, varg8, varg9, varg10,
                varg11, varg12, varg13, varg14, varg15, varg16, varg17, varg18, varg19, varg20,
                varg21, varg22, varg23, varg24, varg25, varg26, varg27, varg28, varg29, varg30);

        /// <summary>
        /// Ignores every argument and drops all open documents without saving them; Word stays as
        /// it is. Word's Quit saves, discards or prompts according to SaveChanges, and then closes
        /// Word.
        /// </summary>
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
            // Every argument is ignored, so the new document is always empty and always shown.
            // Word bases it on Template (Normal when omitted), and can create a template or a
            // hidden document.
            var doc = new Document(_app, "文档" + (++_counter));
            List.Add(doc);
            Active = doc;
            return doc;
        }

        public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible)
            => Add(Template, NewTemplate, DocumentType, Visible);

        /// <summary>Opens a file this stand-in can read (.docx it wrote, .txt, .html) as a new document.</summary>
        public Document Open(object FileName, object ConfirmConversions = null, object ReadOnly = null, object AddToRecentFiles = null,
            object PasswordDocument = null, object PasswordTemplate = null, object Revert = null, object WritePasswordDocument = null,
            object WritePasswordTemplate = null, object Format = null, object Encoding = null, object Visible = null)
        {
            string path = System.IO.Path.GetFullPath(Convert.ToString(FileName));
            Document open = List.FirstOrDefault(d => string.Equals(d.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                Active = open;
                return open;
            }
            var doc = new Document(_app, System.IO.Path.GetFileName(path)) { Path = System.IO.Path.GetDirectoryName(path) };
            DocumentFiles.Load(doc, path);
            doc.ReadOnly = ReadOnly is bool ro && ro;
            doc.Saved = true;
            List.Add(doc);
            Active = doc;
            return doc;
        }

        public Document Open(ref object FileName, ref object ReadOnly, ref object Visible) => Open(FileName, ReadOnly: ReadOnly, Visible: Visible);

        [IndexerName("_Default")]
        public Document this[object Index]
        {
            get
            {
                Document d = Index is string s
                    ? List.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase) || string.Equals(x.FullName, s, StringComparison.OrdinalIgnoreCase))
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

        public void Close(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null)
        {
            // Saves only when SaveChanges is wdSaveChanges. Omitted or any other value closes
            // without saving. With SaveChanges omitted, Word asks the user whether to save a
            // changed document.
            if (SaveChanges != null && !(SaveChanges is Missing) && Convert.ToInt32(SaveChanges) == (int)WdSaveOptions.wdSaveChanges && !Saved) Save();
            Application.Documents.Remove(this);
        }

        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) => Close(SaveChanges, OriginalFormat, RouteDocument);
    }

    /// <summary>Word's undo record: one named undo step around several changes (nested records join the outer one).</summary>
    public partial class UndoRecord
    {
        private readonly Application _app;

        internal UndoRecord(Application app) { _app = app; }

        public bool IsRecordingCustomRecord => CustomRecordLevel > 0;

        public string CustomRecordName { get; private set; } = "";

        public int CustomRecordLevel { get; private set; }

        /// <summary>Names of the finished records of this session, newest last (the steps Word's undo list would show).</summary>
        internal readonly List<string> Finished = new List<string>();

        public void StartCustomRecord(object Name = null)
        {
            if (CustomRecordLevel == 0) CustomRecordName = Convert.ToString(Name) ?? "";
            CustomRecordLevel++;
        }

        public void EndCustomRecord()
        {
            if (CustomRecordLevel == 0) return;
            CustomRecordLevel--;
            if (CustomRecordLevel == 0)
            {
                Finished.Add(CustomRecordName);
                CustomRecordName = "";
            }
        }
    }

    public partial class Options
    {
        /// <summary>Background repagination (the stand-in lays pages out on demand either way).</summary>
        public bool Pagination { get; set; } = true;

        public bool CheckSpellingAsYouType { get; set; } = true;
        public bool CheckGrammarAsYouType { get; set; } = true;
    }

    public partial class TaskPanes
    {
        private readonly Dictionary<WdTaskPanes, TaskPane> _panes = new Dictionary<WdTaskPanes, TaskPane>();

        [IndexerName("_Default")]
        public TaskPane this[WdTaskPanes Index]
        {
            get
            {
                if (!_panes.TryGetValue(Index, out TaskPane p)) _panes[Index] = p = new TaskPane();
                return p;
            }
        }
    }

    /// <summary>One of Word's own task panes; the stand-in keeps whether it is shown.</summary>
    public partial class TaskPane
    {
        public bool Visible { get; set; }
    }

    public partial class KeyBindings
    {
        internal readonly Dictionary<int, string> Bindings = new Dictionary<int, string>();

        /// <summary>Binds a key code to a command, style or macro (kept; the host has no keyboard hook for it).</summary>
        public KeyBinding Add(WdKeyCategory KeyCategory, string Command, int KeyCode, object KeyCode2 = null, object CommandParameter = null)
        {
            // Keeps one command per key code. KeyCode2 (the second key of a two-key sequence),
            // CommandParameter and the category are not stored in Bindings. Word binds the whole
            // sequence and passes the parameter to the command.
            Bindings[KeyCode] = Command;
            return new KeyBinding(KeyCategory, Command, KeyCode);
        }
    }

    public partial class KeyBinding
    {
        internal KeyBinding(WdKeyCategory category, string command, int code)
        {
            KeyCategory = category;
            Command = command;
            KeyCode = code;
        }

        public WdKeyCategory KeyCategory { get; }
        public string Command { get; }
        public int KeyCode { get; }
    }

    public partial class Dialogs
    {
        private readonly Application _app;

        internal Dialogs(Application app) { _app = app; }

        [IndexerName("_Default")]
        public Dialog this[WdWordDialog Index] => new Dialog(Index, _app);
    }

    /// <summary>
    /// Word's built-in dialogs are part of Word's window, which this stand-in has not. The protection
    /// and security dialogs are plain forms (password boxes, OK and Cancel) that do to the active
    /// document what Word's do; Show returns -1 for OK and 0 for Cancel, as Word's.
    /// </summary>
    public partial class Dialog
    {
        private readonly WdWordDialog _type;
        private readonly Application _app;

        internal Dialog(WdWordDialog type, Application app)
        {
            _type = type;
            _app = app;
        }

        public int Show(object TimeOut = null)
        {
            // TimeOut is ignored, so the form stays open until the user answers. In Word, a dialog
            // shown with TimeOut closes by itself when that time runs out.
            bool protect = _type == WdWordDialog.wdDialogToolsProtectDocument;
            if (!protect && _type != WdWordDialog.wdDialogToolsOptionsSecurity)
            {
                throw new System.Runtime.InteropServices.COMException("此 Word 替身没有内置对话框 (" + _type + ")。");
            }
            Document doc = _app.ActiveDocument;
            using (var form = new System.Windows.Forms.Form { Text = protect ? "限制编辑" : "安全性", Width = 360, Height = 190 })
            {
                var open = new System.Windows.Forms.TextBox { Name = "password", PasswordChar = '*', Left = 110, Top = 15, Width = 200 };
                var write = new System.Windows.Forms.TextBox { Name = "writePassword", PasswordChar = '*', Left = 110, Top = 45, Width = 200, Visible = !protect };
                var ok = new System.Windows.Forms.Button { Text = "确定", DialogResult = System.Windows.Forms.DialogResult.OK, Left = 150, Top = 90 };
                var cancel = new System.Windows.Forms.Button { Text = "取消", DialogResult = System.Windows.Forms.DialogResult.Cancel, Left = 235, Top = 90 };
                form.Controls.AddRange(new System.Windows.Forms.Control[]
                {
                    new System.Windows.Forms.Label { Text = protect ? "保护密码：" : "打开密码：", Left = 15, Top = 18, Width = 90 }, open,
                    new System.Windows.Forms.Label { Text = "修改密码：", Left = 15, Top = 48, Width = 90, Visible = !protect }, write, ok, cancel
                });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK) return 0;
                if (protect)
                {
                    doc.Protect(WdProtectionType.wdAllowOnlyReading, Password: open.Text);
                }
                else
                {
                    doc.Password = open.Text;
                    doc.WritePassword = write.Text;
                }
                return -1;
            }
        }

        public int Show(ref object TimeOut) => Show(TimeOut);
    }
}
