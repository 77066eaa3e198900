// Part of OfficeHost, the stand-in for Microsoft Excel (a Windows-only host program): creates the
// stand-in Excel Application of stubs/Office with one blank workbook, applies the user's edits
// (script put/select/sheet, or typing in the grid) through the same object model an add-in uses,
// and prints the active sheet's cells.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OfficeHost.Script;
using Excel = Microsoft.Office.Interop.Excel;

namespace OfficeHost.Documents
{
    internal sealed class ExcelDocument : IHostDocument
    {
        private SheetView _view;

        public ExcelDocument(Excel.Application application)
        {
            App = application;
            if (App.Workbooks.Count == 0)
            {
                App.Workbooks.Add();
            }
        }

        public Excel.Application App { get; }

        public object Application => App;

        /// <summary>
        /// The ribbon context is always null here, unlike Excel, where IRibbonControl.Context is
        /// the Window that the ribbon belongs to.
        /// </summary>
        public object ActiveWindow => null;

        public Excel.Worksheet ActiveSheet => App.ActiveSheet as Excel.Worksheet;

        public Control CreateView()
        {
            _view = new SheetView(this);
            return _view;
        }

        public void RefreshView()
        {
            _view?.RefreshFromWorkbook();
        }

        public bool TryRun(string command, string rest, TextWriter output)
        {
            List<string> words = ScriptValues.Split(rest);
            switch (command)
            {
                case "put":
                    {
                        // put A1 text…: the rest of the line after the address is the typed text.
                        string address = words.FirstOrDefault() ?? throw new ArgumentException("用法: put A1 值");
                        string text = rest.TrimStart().Substring(address.Length).Trim();
                        if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\"")) text = words[1];
                        Put(address, text);
                        output.WriteLine("  " + address + " ← " + text);
                        return true;
                    }
                case "select":
                    {
                        string address = words.FirstOrDefault() ?? throw new ArgumentException("用法: select A1:B3");
                        App.get_Range(address).Select();
                        string selected = App.Selection is Excel.Range sel ? sel.get_Address(false, false) : "";
                        output.WriteLine("  选中 " + ActiveSheet.Name + "!" + selected);
                        return true;
                    }
                case "sheet":
                    {
                        string name = rest.Trim();
                        if (name.Length == 0) throw new ArgumentException("用法: sheet 名称");
                        ActivateOrAddSheet(name);
                        output.WriteLine("  活动工作表: " + ActiveSheet.Name);
                        return true;
                    }
                case "fill":
                    {
                        // fill A1:B2 #RRGGBB (or "none")
                        Excel.Range r = App.get_Range(words[0]);
                        if (string.Equals(words[1], "none", StringComparison.OrdinalIgnoreCase)) r.Interior.ColorIndex = -4142;
                        else r.Interior.Color = FromHex(words[1]);
                        return true;
                    }
                case "numfmt":
                    App.get_Range(words[0]).NumberFormat = rest.TrimStart().Substring(words[0].Length).Trim();
                    return true;
                case "merge":
                    App.get_Range(words[0]).Merge();
                    return true;
                case "copy":
                    ((Excel.Range)App.Selection).Copy();
                    output.WriteLine("  已复制 " + ((Excel.Range)App.Selection).get_Address(false, false));
                    return true;
                case "paste":
                    ActiveSheet.Paste();
                    output.WriteLine("  已粘贴到 " + ((Excel.Range)App.Selection).get_Address(false, false));
                    return true;
                case "saveas":
                    {
                        // saveas <path>: File > Save As for the active workbook (jobs that write beside it need a saved one).
                        string path = Path.GetFullPath(rest.Trim().Trim('"'));
                        App.ActiveWorkbook.SaveAs(path);
                        output.WriteLine("  已保存 " + path);
                        return true;
                    }
                default:
                    return false;
            }
        }

        /// <summary>What typing into a cell does: "=…" becomes a formula, a number a number (in a cell formatted as text "@" it stays as typed), other text stays text ('007 is handed on as Excel takes it: text 007).</summary>
        public void Put(string address, string text)
        {
            Excel.Range r = App.get_Range(address);
            if (text.StartsWith("=", StringComparison.Ordinal))
            {
                r.Formula = text;
            }
            else
            {
                r.Value2 = text.Length == 0 ? null : text.StartsWith("'", StringComparison.Ordinal) || "@".Equals(r.NumberFormat as string) ? text : ScriptValues.ParseLiteral(text);
            }
        }

        public void ActivateOrAddSheet(string name)
        {
            Excel.Workbook wb = App.ActiveWorkbook;
            foreach (object s in wb.Worksheets)
            {
                if (s is Excel.Worksheet ws && string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    ws.Activate();
                    return;
                }
            }
            Excel.Worksheet last = null;
            foreach (object s in wb.Worksheets)
            {
                last = s as Excel.Worksheet ?? last;
            }
            Excel.Worksheet added = (Excel.Worksheet)wb.Worksheets.Add(After: last);
            added.Name = name;
            added.Activate();
        }

        public object Resolve(string reference)
        {
            string r = reference.TrimStart('@');
            switch (r.ToLowerInvariant())
            {
                case "app":
                case "application":
                    return App;
                case "workbook":
                    return App.ActiveWorkbook;
                case "sheet":
                    return ActiveSheet;
                case "selection":
                    return App.Selection;
                case "activecell":
                    return App.ActiveCell;
                default:
                    return App.get_Range(r);
            }
        }

        public void Print(TextWriter output)
        {
            Excel.Worksheet ws = ActiveSheet;
            if (ws == null)
            {
                output.WriteLine("  (没有活动工作表)");
                return;
            }
            Excel.Range used = ws.UsedRange;
            int r1 = used.Row, c1 = used.Column;
            int r2 = r1 + used.Rows.Count - 1, c2 = c1 + used.Columns.Count - 1;
            string selection = App.Selection is Excel.Range sel ? sel.get_Address(false, false) : "";
            output.WriteLine("  工作表 " + ws.Name + "  已用区域 " + used.get_Address(false, false) + "  选区 " + selection);
            int printed = 0;
            for (int r = r1; r <= r2; r++)
            {
                for (int c = c1; c <= c2; c++)
                {
                    string line = Describe(ws, r, c);
                    if (line != null)
                    {
                        output.WriteLine("  " + line);
                        printed++;
                    }
                }
            }
            if (printed == 0)
            {
                output.WriteLine("  (空)");
            }
        }

        /// <summary>One cell: address, value, shown text, formula, number format, merge, fill, bold; null for an untouched cell.</summary>
        internal static string Describe(Excel.Worksheet ws, int r, int c)
        {
            string address = Excel.A1.ColumnName(c) + r;
            Excel.Range cell = ws.get_Range(address);
            Excel.Range mergeArea = cell.MergeArea;
            object mergeCells = cell.MergeCells;
            bool merged = mergeCells is bool m && m;
            if (merged && (mergeArea.Row != r || mergeArea.Column != c))
            {
                return null;
            }
            var parts = new List<string>();
            object value = cell.Value2;
            if (value != null)
            {
                parts.Add("value=" + ShowValue(value));
                string text = Convert.ToString((object)cell.Text, CultureInfo.InvariantCulture);
                if (text != ScriptValues.Show(value)) parts.Add("text=\"" + text + "\"");
            }
            object hasFormula = cell.HasFormula;
            if (hasFormula is bool hf && hf)
            {
                parts.Add("formula=" + cell.Formula);
            }
            string format = Convert.ToString((object)cell.NumberFormat, CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(format) && format != "General")
            {
                parts.Add("format=" + format);
            }
            if (merged)
            {
                parts.Add("merge=" + mergeArea.get_Address(false, false));
            }
            int colorIndex = Convert.ToInt32((object)cell.Interior.ColorIndex, CultureInfo.InvariantCulture);
            if (colorIndex != -4142)
            {
                parts.Add("fill=" + ToHex(Convert.ToDouble((object)cell.Interior.Color, CultureInfo.InvariantCulture)));
            }
            object isBold = cell.Font.Bold;
            if (isBold is bool bold && bold)
            {
                parts.Add("bold");
            }
            return parts.Count == 0 ? null : address.PadRight(6) + " " + string.Join("  ", parts);
        }

        private static string ShowValue(object value)
        {
            if (value is string s) return "\"" + s + "\"";
            return ScriptValues.Show(value);
        }

        internal static string ToHex(double bgr)
        {
            int v = (int)bgr;
            return "#" + (v & 0xFF).ToString("X2") + ((v >> 8) & 0xFF).ToString("X2") + ((v >> 16) & 0xFF).ToString("X2");
        }

        internal static System.Drawing.Color ToColor(double bgr)
        {
            int v = (int)bgr;
            return System.Drawing.Color.FromArgb(v & 0xFF, (v >> 8) & 0xFF, (v >> 16) & 0xFF);
        }

        private static double FromHex(string hex)
        {
            int rgb = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int red = (rgb >> 16) & 0xFF, green = (rgb >> 8) & 0xFF, blue = rgb & 0xFF;
            return red | (green << 8) | (blue << 16);
        }
    }
}
