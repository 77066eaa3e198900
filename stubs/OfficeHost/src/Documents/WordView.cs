// Part of OfficeHost, the stand-in for Microsoft Word (a Windows-only host program): shows the active
// document — each paragraph in its font, size, boldness and alignment, its first-line indent as
// leading spaces and its style name in grey before it, tables as rows of cells — and the selection. Selecting text in the view selects it
// in the document; the box below adds a paragraph as the script command "type" does.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OfficeHost.Script;
using Word = Microsoft.Office.Interop.Word;

namespace OfficeHost.Documents
{
    internal sealed class WordView : Panel
    {
        private readonly WordDocument _doc;
        private readonly RichTextBox _text = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, WordWrap = true, HideSelection = false };
        private readonly TextBox _input = new TextBox { Dock = DockStyle.Fill };
        private readonly Label _info = new Label { Dock = DockStyle.Top, Height = 20, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Timer _poll = new Timer { Interval = 500 };
        // For each shown paragraph: where it starts in the view and in the document, and the length of its list number.
        private readonly List<(int viewStart, int docStart, int label, int length)> _map = new List<(int, int, int, int)>();
        private string _shown;
        private bool _syncing;

        public WordView(WordDocument doc)
        {
            _doc = doc;
            Dock = DockStyle.Fill;
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 26 };
            var add = new Button { Text = "添加段落", Dock = DockStyle.Right, Width = 90 };
            add.Click += (s, e) => AddParagraph();
            _input.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    AddParagraph();
                }
            };
            bottom.Controls.Add(_input);
            bottom.Controls.Add(add);
            Controls.Add(_text);
            Controls.Add(_info);
            Controls.Add(bottom);
            _text.SelectionChanged += OnViewSelectionChanged;
            // An add-in may change the document from a pane or a timer: the view catches up when its text changes.
            // A worker thread may be editing the document meanwhile: a read that fails is retried on the next tick.
            _poll.Tick += (s, e) =>
            {
                try { if (Signature() != _shown) RefreshFromDocument(); }
                catch (Exception) { _shown = null; }
            };
            _poll.Start();
            RefreshFromDocument();
        }

        private void AddParagraph()
        {
            if (_input.Text.Length == 0) return;
            WordCommands.TypeParagraph(_doc.App.ActiveDocument, _input.Text);
            _input.Clear();
            RefreshFromDocument();
        }

        private string Signature()
        {
            try
            {
                Word.Document d = _doc.App.ActiveDocument;
                return d.Name + "\n" + d.Content.Text;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return "";
            }
        }

        private static FontStyle StyleOf(Word.Font f)
        {
            FontStyle s = FontStyle.Regular;
            if (f.Bold == -1) s |= FontStyle.Bold;
            if (f.Italic == -1) s |= FontStyle.Italic;
            return s;
        }

        private static HorizontalAlignment AlignOf(Word.WdParagraphAlignment a)
        {
            return a == Word.WdParagraphAlignment.wdAlignParagraphCenter ? HorizontalAlignment.Center
                : a == Word.WdParagraphAlignment.wdAlignParagraphRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }

        /// <summary>Re-reads the document: paragraphs with their format, tables as rows, style names, selection.</summary>
        public void RefreshFromDocument()
        {
            if (IsDisposed) return;
            _syncing = true;
            try
            {
                Word.Document d = _doc.App.ActiveDocument;
                _shown = Signature();
                _text.Clear();
                _map.Clear();
                var tables = new List<Word.Table>();
                foreach (Word.Table t in d.Tables) tables.Add(t);
                var done = new HashSet<int>();
                int index = 0;
                foreach (Word.Paragraph p in d.Paragraphs)
                {
                    index++;
                    Word.Range r = p.Range;
                    int tableNo = tables.FindIndex(t => r.Start >= t.Range.Start && r.Start < t.Range.End);
                    if (tableNo >= 0)
                    {
                        if (done.Add(tableNo)) AppendTable(tables[tableNo], index);
                        continue;
                    }
                    AppendParagraph(p, index);
                }
                Word.Selection sel = _doc.App.Selection;
                int viewStart = ToView(sel.Start), viewEnd = ToView(sel.End);
                _text.Select(viewStart, Math.Max(0, viewEnd - viewStart));
                _info.Text = "  " + d.Name + " — " + d.Paragraphs.Count + " 段, " + tables.Count + " 个表格;  选区 " + sel.Start + "–" + sel.End;
            }
            catch (Exception ex)
            {
                _shown = null;
                _info.Text = "  " + ex.Message;
            }
            finally
            {
                _syncing = false;
            }
        }

        private void AppendParagraph(Word.Paragraph p, int index)
        {
            Word.Range r = p.Range;
            Word.Font f = r.Font;
            Word.ParagraphFormat pf = p.Format;
            float size = f.Size > 0 && f.Size < 400 ? f.Size : 10.5f;
            string tag = "¶" + index + " " + ((p.Style as Word.Style)?.NameLocal ?? "") + "  ";
            float first = Math.Abs(pf.FirstLineIndent) < 1000 ? pf.FirstLineIndent : 0;
            string indent = first > 0 ? new string('\u3000', (int)Math.Round(first / size)) : "";
            string label = r.ListFormat.ListString;
            if (label.Length > 0) label += " ";
            string text = (r.Text ?? "").TrimEnd('\r').Replace('\v', '\u21B5').Replace('\f', '\u2913').Replace('\u0001', '\u25A3');
            string name = f.NameFarEast.Length > 0 ? f.NameFarEast : "SimSun";
            int start = _text.TextLength;
            _text.AppendText(tag + indent + label + text + "\n");
            _text.Select(start, tag.Length);
            _text.SelectionFont = new System.Drawing.Font(FontFamily.GenericSansSerif, 8f);
            _text.SelectionColor = Color.Gray;
            _text.Select(start + tag.Length, indent.Length + label.Length + text.Length + 1);
            _text.SelectionColor = Color.Black;
            try
            {
                _text.SelectionFont = new System.Drawing.Font(name, size * 1.2f, StyleOf(f), GraphicsUnit.Point);
            }
            catch (ArgumentException)
            {
                _text.SelectionFont = new System.Drawing.Font(FontFamily.GenericSansSerif, size * 1.2f, StyleOf(f));
            }
            // Runs of the text that are bold or italic where the paragraph as a whole is not.
            int textAt = start + tag.Length + indent.Length + label.Length;
            Word.Document d = _doc.App.ActiveDocument;
            // Unlike Word, which shows each run in its own font and size, only bold and italic are
            // applied character by character here, and only when the paragraph mixes them; the
            // font name and size always come from the paragraph as a whole.
            for (int i = 0; i < text.Length && (f.Bold != -1 || f.Italic != -1) && (f.Bold != 0 || f.Italic != 0); i++)
            {
                Word.Font cf = d.Range(r.Start + i, r.Start + i + 1).Font;
                FontStyle style = StyleOf(cf);
                if (style == FontStyle.Regular) continue;
                _text.Select(textAt + i, 1);
                _text.SelectionFont = new System.Drawing.Font(_text.SelectionFont ?? Font, style);
            }
            _text.Select(start, _text.TextLength - start);
            _text.SelectionAlignment = AlignOf(pf.Alignment);
            float left = pf.LeftIndent < 1000 ? pf.LeftIndent : 0;
            _text.SelectionIndent = (int)Math.Max(0, left * 96f / 72f);
            _map.Add((start, r.Start, tag.Length + indent.Length + label.Length, text.Length));
        }

        private void AppendTable(Word.Table t, int index)
        {
            foreach (Word.Row row in t.Rows)
            {
                foreach (Word.Cell c in row.Cells)
                {
                    int start = _text.TextLength;
                    string text = (c.Range.Text ?? "").Replace("\r\a", "").Replace('\r', ' ');
                    string lead = c.ColumnIndex == 1 ? (row.Index == 1 ? "¶" + index + " 表格 " : "") + "│ " : "";
                    _text.AppendText(lead + text + " │" + (c.ColumnIndex == t.Columns.Count ? "\n" : " "));
                    _text.Select(start, _text.TextLength - start);
                    _text.SelectionFont = new System.Drawing.Font(FontFamily.GenericSansSerif, 10f, c.Range.Font.Bold == -1 ? FontStyle.Bold : FontStyle.Regular);
                    _text.SelectionAlignment = HorizontalAlignment.Left;
                    _text.SelectionIndent = 0;
                    _map.Add((start + lead.Length, c.Range.Start, 0, text.Length));
                }
            }
        }

        private int ToView(int docPos)
        {
            foreach (var m in _map)
            {
                if (docPos >= m.docStart && docPos <= m.docStart + m.length) return m.viewStart + m.label + (docPos - m.docStart);
            }
            return docPos >= (_map.Count > 0 ? _map[_map.Count - 1].docStart : 0) ? _text.TextLength : 0;
        }

        private int ToDocument(int viewPos)
        {
            (int viewStart, int docStart, int label, int length) hit = _map.LastOrDefault(m => m.viewStart <= viewPos);
            if (_map.Count == 0) return 0;
            int offset = Math.Max(0, Math.Min(hit.length, viewPos - hit.viewStart - hit.label));
            return hit.docStart + offset;
        }

        private void OnViewSelectionChanged(object sender, EventArgs e)
        {
            if (_syncing) return;
            try
            {
                int start = ToDocument(_text.SelectionStart), end = ToDocument(_text.SelectionStart + _text.SelectionLength);
                _doc.App.Selection.SetRange(start, Math.Max(start, end));
                _info.Text = "  选区 " + start + "–" + Math.Max(start, end);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _poll.Dispose();
            base.Dispose(disposing);
        }
    }
}
