// Stands in for Microsoft Excel's interop Application extras (Office is a Windows host program that is
// not available here): InputBox as a small modal dialog, Evaluate of addresses and plain arithmetic (no
// other worksheet functions, no recalculation), recent files, options and a record of print jobs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Application
    {
        /// <summary>Excel's error value #NAME? as COM hands it to .NET.</summary>
        public const int ErrName = -2146826259;
        /// <summary>Excel's error value #VALUE!.</summary>
        public const int ErrValue = -2146826273;
        /// <summary>Excel's error value #DIV/0!.</summary>
        public const int ErrDiv0 = -2146826281;

        /// <summary>Set by the host: the value of a formula calling an add-in's worksheet function (sheet, row, column, formula), else null.</summary>
        public Func<Worksheet, int, int, string, object> FormulaValue { get; set; }

        public XlDirection MoveAfterReturnDirection { get; set; } = XlDirection.xlDown;
        public bool MoveAfterReturn { get; set; } = true;

        /// <summary>Print jobs sent by PrintOut (there is no printer).</summary>
        public List<string> PrintLog { get; } = new List<string>();

        private RecentFiles _recentFiles;
        public RecentFiles RecentFiles => _recentFiles ?? (_recentFiles = new RecentFiles(this));

        /// <summary>
        /// Both calculation methods do nothing in this stub, unlike Excel, where they recalculate
        /// the open workbooks; a formula's value is worked out once, when it is written.
        /// </summary>
        public void Calculate() { }
        public void CalculateFull() { }

        /// <summary>
        /// Excel's InputBox: a modal dialog with the prompt and the default text. Type 8 returns the Range the
        /// address names, 1 a number; Cancel returns false.
        /// </summary>
        public dynamic InputBox(string Prompt, object Title = null, object Default = null, object Left = null, object Top = null,
            object HelpFile = null, object HelpContextID = null, object Type = null)
        {
            string title = A1.IsMissing(Title) ? "输入" : Convert.ToString(Title, CultureInfo.CurrentCulture);
            string text = A1.IsMissing(Default) ? "" : Convert.ToString(Default, CultureInfo.CurrentCulture);
            if (text.StartsWith("=")) text = text.Substring(1);
            // Left, Top, HelpFile and HelpContextID are ignored, and the dialog always opens
            // centred on the screen, unlike Excel, which places the box at Left and Top when they
            // are given.
            string answer = StubInputDialog.Ask(title, Prompt, text);
            if (answer == null) return false;
            int type = A1.IsMissing(Type) ? 2 : Convert.ToInt32(Type, CultureInfo.InvariantCulture);
            if ((type & 8) != 0)
            {
                try { return get_Range(answer.TrimStart('=')); }
                catch { return false; }
            }
            if ((type & 1) != 0)
            {
                double d;
                // Text that is not a number makes this stub return false, unlike Excel, which
                // reports the invalid number and keeps the box open.
                return double.TryParse(answer, NumberStyles.Float, CultureInfo.CurrentCulture, out d) ? (object)d : false;
            }
            // Type bits other than 8 and 1 (such as 4 for a logical value) are not checked here,
            // so the typed text comes back as a string.
            return answer;
        }

        /// <summary>
        /// Evaluates an address (returns the Range), a number, or plain arithmetic (+ - * / ^ %, parentheses,
        /// cell references read as numbers, PI()). Anything else gives #NAME?, since the stand-in has no
        /// worksheet functions.
        /// </summary>
        public dynamic Evaluate(object Name)
        {
            string text = Convert.ToString(Name, CultureInfo.InvariantCulture)?.Trim() ?? "";
            if (text.StartsWith("=")) text = text.Substring(1).Trim();
            Worksheet ws = Workbooks.Active?._activeSheet;
            if (ws != null)
            {
                try
                {
                    Range r = ws.ParseAddress(text);
                    if (r != null) return r;
                }
                catch { }
            }
            try
            {
                return new StubArithmetic(text, ws).Parse();
            }
            catch (DivideByZeroException)
            {
                return ErrDiv0;
            }
            catch (FormatException)
            {
                return ErrName;
            }
        }

        public dynamic _Evaluate(object Name) => Evaluate(Name);

        /// <summary>Only GET.DOCUMENT(50) (pages of the active sheet, from its manual page breaks) is known.</summary>
        public dynamic ExecuteExcel4Macro(string String)
        {
            if (Regex.IsMatch(String ?? "", @"^\s*GET\.DOCUMENT\(\s*50\s*\)\s*$", RegexOptions.IgnoreCase))
            {
                Worksheet ws = Workbooks.Active?._activeSheet;
                if (ws == null) return ErrValue;
                return (double)((ws.HPageBreaks.Count + 1) * (ws.VPageBreaks.Count + 1));
            }
            // Every other Excel 4 macro call throws in this stub, unlike Excel, which runs it and
            // returns its result.
            throw new COMException("此 Excel 替身不支持 Excel 4 宏: " + String);
        }

        internal void NoteRecentFile(string fullName)
        {
            RecentFiles.Note(fullName);
        }
    }

    /// <summary>Arithmetic of the stand-in Evaluate: numbers, + - * / ^ %, parentheses, cell references, PI(), ROUND().</summary>
    internal sealed class StubArithmetic
    {
        private readonly string _s;
        private readonly Worksheet _ws;
        private int _i;

        public StubArithmetic(string s, Worksheet ws) { _s = s; _ws = ws; }

        /// <summary>
        /// The value a formula shows when it is written: plain arithmetic of numbers and current cell values is
        /// worked out once (nothing is recalculated later); any other formula has no value (null).
        /// </summary>
        public static object TryValue(string body, Worksheet ws)
        {
            try { return new StubArithmetic(body, ws).Parse(); }
            catch (Exception) { return null; }
        }

        public double Parse()
        {
            if (string.IsNullOrWhiteSpace(_s)) throw new FormatException();
            double v = Sum();
            Skip();
            if (_i != _s.Length) throw new FormatException();
            return v;
        }

        private void Skip() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }
        private bool Eat(char c) { Skip(); if (_i < _s.Length && _s[_i] == c) { _i++; return true; } return false; }

        private double Sum()
        {
            double v = Product();
            while (true)
            {
                if (Eat('+')) v += Product();
                else if (Eat('-')) v -= Product();
                else return v;
            }
        }

        private double Product()
        {
            double v = Power();
            while (true)
            {
                if (Eat('*')) v *= Power();
                else if (Eat('/') || Eat('÷'))
                {
                    double d = Power();
                    if (d == 0) throw new DivideByZeroException();
                    v /= d;
                }
                else return v;
            }
        }

        private double Power()
        {
            double v = Unary();
            while (Eat('^')) v = Math.Pow(v, Unary());
            return v;
        }

        private double Unary()
        {
            if (Eat('-')) return -Unary();
            if (Eat('+')) return Unary();
            double v = Atom();
            while (Eat('%')) v /= 100;
            return v;
        }

        private double Atom()
        {
            Skip();
            if (Eat('('))
            {
                double v = Sum();
                if (!Eat(')')) throw new FormatException();
                return v;
            }
            Match num = Regex.Match(_s.Substring(_i), @"^\d+(\.\d*)?([eE][-+]?\d+)?|^\.\d+");
            if (num.Success)
            {
                _i += num.Length;
                return double.Parse(num.Value, CultureInfo.InvariantCulture);
            }
            Match pi = Regex.Match(_s.Substring(_i), @"^PI\(\s*\)", RegexOptions.IgnoreCase);
            if (pi.Success)
            {
                _i += pi.Length;
                return Math.PI;
            }
            Match round = Regex.Match(_s.Substring(_i), @"^ROUND\(", RegexOptions.IgnoreCase);
            if (round.Success)
            {
                _i += round.Length;
                double x = Sum();
                if (!Eat(',')) throw new FormatException();
                int digits = (int)Sum();
                if (!Eat(')')) throw new FormatException();
                if (digits >= 0) return Math.Round(x, Math.Min(15, digits), MidpointRounding.AwayFromZero);
                double f = Math.Pow(10, -digits);
                return Math.Round(x / f, MidpointRounding.AwayFromZero) * f;
            }
            Match cell = Regex.Match(_s.Substring(_i), @"^\$?[A-Za-z]{1,3}\$?\d{1,7}");
            if (cell.Success && _ws != null)
            {
                _i += cell.Length;
                XlRect at;
                if (!A1.TryParseArea(cell.Value, out at)) throw new FormatException();
                object v = _ws.TryGetCell(at.R1, at.C1)?.Value;
                if (v == null) return 0;
                if (v is DateTime dt) return dt.ToOADate();
                if (v is bool b) return b ? 1 : 0;
                // A text cell that is not a number throws FormatException here, so Evaluate
                // returns #NAME? where Excel gives #VALUE!; TryValue gives null instead.
                return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            }
            throw new FormatException();
        }
    }

    public partial class RecentFile
    {
        private readonly RecentFiles _owner;
        internal RecentFile(RecentFiles owner, string path) { _owner = owner; Path = path; }
        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(Path);
        public int Index => _owner.List.IndexOf(this) + 1;
        public void Delete() => _owner.List.Remove(this);
        public Workbook Open() => _owner.App.Workbooks.Open(Path);
    }

    public partial class RecentFiles : IEnumerable
    {
        internal readonly Application App;
        internal readonly List<RecentFile> List = new List<RecentFile>();
        internal RecentFiles(Application app) { App = app; }
        public int Count => List.Count;
        public int Maximum { get; set; } = 50;

        [IndexerName("_Default")]
        public RecentFile this[int Index]
        {
            get
            {
                if (Index < 1 || Index > List.Count) throw new COMException("下标越界。");
                return List[Index - 1];
            }
        }

        public RecentFile Add(string Name)
        {
            Note(Name);
            return List[0];
        }

        internal void Note(string path)
        {
            List.RemoveAll(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
            List.Insert(0, new RecentFile(this, path));
            while (List.Count > Maximum) List.RemoveAt(List.Count - 1);
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    /// <summary>The modal prompt behind Application.InputBox.</summary>
    public static class StubInputDialog
    {
        public static string Ask(string title, string prompt, string defaultText)
        {
            using (var form = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(360, 130), MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false })
            {
                var label = new Label { Text = prompt, Left = 10, Top = 10, Width = 340, Height = 40 };
                var box = new TextBox { Text = defaultText, Left = 10, Top = 55, Width = 340 };
                var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Left = 190, Top = 90, Width = 75 };
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Left = 275, Top = 90, Width = 75 };
                form.Controls.AddRange(new Control[] { label, box, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog() == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
