// Stands in for Microsoft Word's formatted copy and paste (Word is a Windows host program that is not
// available here): a fragment is a copied stretch of a story with its formatting and tables, pasted
// into any story (styles are matched by name in the target document). The system clipboard gets the
// plain text; pasting takes the fragment while the clipboard still holds its text, else that text.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    internal sealed class Fragment
    {
        internal string Text = "";
        internal List<CharInfo> Infos = new List<CharInfo>();

        internal static Fragment Copy(Story s, int start, int end)
        {
            start = Math.Max(0, start);
            end = Math.Min(end, s.Length);
            var f = new Fragment();
            if (end <= start) return f;
            f.Text = s.Text.ToString(start, end - start);
            for (int i = start; i < end; i++)
            {
                CharInfo c = s.Info[i];
                f.Infos.Add(new CharInfo
                {
                    Font = c.Font,
                    Para = c.Para?.Clone(),
                    Cell = c.Cell,
                    Section = c.Section?.CloneSetup(),
                    Picture = c.Picture,
                    Link = c.Link,
                    Field = c.Field
                });
            }
            return f;
        }

        /// <summary>A plain-text fragment: paragraphs, no formatting of its own.</summary>
        internal static Fragment FromText(string text)
        {
            var f = new Fragment();
            text = (text ?? "").Replace("\r\n", "\r").Replace('\n', '\r');
            f.Text = text;
            foreach (char c in text) f.Infos.Add(new CharInfo { Para = c == '\r' ? new ParaFormat() : null });
            return f;
        }

        /// <summary>
        /// Inserts the fragment at pos; returns the characters inserted. Tables get fresh cells (a
        /// fragment inside a cell is pasted as text), styles are taken by name from the target
        /// document, paragraphs without a style take the one of the paragraph pasted into.
        /// </summary>
        internal int PasteInto(Story target, int pos)
        {
            if (Text.Length == 0) return 0;
            pos = Math.Max(0, Math.Min(pos, target.Length - 1));
            CharInfo next = target.Info[pos];
            bool intoCell = next.Cell != null;
            ParaFormat here = target.ParaAt(pos);
            CharFormat hereFont = pos > 0 && !target.IsMark(pos - 1) ? target.Info[pos - 1].Font : next.Font;
            var tables = new Dictionary<TableData, TableData>();
            var rows = new Dictionary<RowData, RowData>();
            var cols = new Dictionary<ColumnData, ColumnData>();
            var cells = new Dictionary<CellData, CellData>();
            var text = new System.Text.StringBuilder();
            var infos = new List<CharInfo>();
            // A table pasted inside a paragraph starts on a paragraph of its own, as in Word.
            if (!intoCell && Infos[0].Cell != null && pos > 0 && !target.IsMark(pos - 1))
            {
                text.Append('\r');
                infos.Add(new CharInfo { Font = hereFont, Para = here.Clone() });
            }
            for (int i = 0; i < Text.Length; i++)
            {
                char c = Text[i];
                CharInfo src = Infos[i];
                if (c == '\a' && (intoCell || src.Cell == null)) c = '\r';
                var ci = new CharInfo { Font = src.Font ?? hereFont, Picture = src.Picture, Link = src.Link, Field = src.Field };
                if (src.Cell != null && !intoCell) ci.Cell = MapCell(src.Cell, tables, rows, cols, cells);
                else ci.Cell = next.Cell;
                if (c == '\r' || c == '\a' || (c == '\f' && src.Section != null))
                {
                    ParaFormat p = src.Para?.Clone() ?? here.Clone();
                    p.Style = MapStyle(p.Style, target.Doc) ?? here.Style;
                    ci.Para = p;
                }
                if (c == '\f' && src.Section != null && target == target.Doc?.MainStory) ci.Section = src.Section.CloneSetup();
                text.Append(c);
                infos.Add(ci);
            }
            return target.InsertRaw(pos, text.ToString(), infos);
        }

        private static Style MapStyle(Style s, Document doc)
        {
            if (s == null || doc == null) return null;
            if (s.Parent == doc) return s;
            try
            {
                return doc.Styles.Resolve(s.NameLocal);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                Style added = doc.Styles.Add(s.NameLocal, s.Type);
                s.CharData.CopySetTo(added.CharData);
                s.ParaData.CopySetTo(added.ParaData);
                return added;
            }
        }

        private static CellData MapCell(CellData c, Dictionary<TableData, TableData> tables, Dictionary<RowData, RowData> rows,
            Dictionary<ColumnData, ColumnData> cols, Dictionary<CellData, CellData> cells)
        {
            if (cells.TryGetValue(c, out CellData mapped)) return mapped;
            if (!tables.TryGetValue(c.Table, out TableData t))
            {
                t = new TableData
                {
                    Style = c.Table.Style, Alignment = c.Table.Alignment, AllowAutoFit = c.Table.AllowAutoFit, AutoFit = c.Table.AutoFit,
                    PreferredWidth = c.Table.PreferredWidth, PreferredWidthType = c.Table.PreferredWidthType
                };
                foreach (var kv in c.Table.Borders.Lines) t.Borders.Lines[kv.Key] = kv.Value.Clone();
                tables[c.Table] = t;
            }
            if (!rows.TryGetValue(c.Row, out RowData r))
            {
                r = new RowData { Height = c.Row.Height, HeightRule = c.Row.HeightRule, HeadingFormat = c.Row.HeadingFormat };
                rows[c.Row] = r;
                t.Rows.Add(r);
            }
            if (!cols.TryGetValue(c.Column, out ColumnData col))
            {
                col = new ColumnData { Width = c.Column.Width, PreferredWidth = c.Column.PreferredWidth, PreferredWidthType = c.Column.PreferredWidthType };
                cols[c.Column] = col;
                t.Columns.Add(col);
            }
            var cell = new CellData
            {
                Table = t, Row = r, Column = col, Shading = c.Shading, VerticalAlignment = c.VerticalAlignment, Width = c.Width,
                TopPadding = c.TopPadding, BottomPadding = c.BottomPadding, LeftPadding = c.LeftPadding, RightPadding = c.RightPadding
            };
            foreach (var kv in c.Borders.Lines) cell.Borders.Lines[kv.Key] = kv.Value.Clone();
            cells[c] = cell;
            return cell;
        }
    }

    /// <summary>Word's clipboard: the last copied fragment, with its text on the system clipboard.</summary>
    internal static class WordClipboard
    {
        private static Fragment _fragment;
        private static string _text;

        internal static void Copy(Story s, int start, int end)
        {
            _fragment = Fragment.Copy(s, start, end);
            _text = s.Slice(start, end).Replace("\r\a", "\t").Replace("\r", Environment.NewLine);
            try
            {
                if (_text.Length > 0) System.Windows.Forms.Clipboard.SetText(_text);
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException || ex is System.Threading.ThreadStateException)
            {
                // No system clipboard here: the copy stays within the stand-in.
            }
        }

        internal static string PlainText()
        {
            try
            {
                if (System.Windows.Forms.Clipboard.ContainsText()) return System.Windows.Forms.Clipboard.GetText();
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException || ex is System.Threading.ThreadStateException)
            {
            }
            return _text ?? "";
        }

        internal static Fragment Current(Document doc)
        {
            string system = PlainText();
            if (_fragment != null && (system == _text || string.IsNullOrEmpty(system))) return _fragment;
            return Fragment.FromText(system);
        }
    }
}
