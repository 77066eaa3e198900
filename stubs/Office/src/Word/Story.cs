// Stands in for the text engine inside Microsoft Word (a Windows host program that is not available
// here): a story (the main text, a header, a footer, a text box) is a string of characters with the
// formatting of each character beside it, as Word keeps it. A paragraph ends with '\r' (its mark
// holds the paragraph's style and format), a table cell ends with '\a' (the end-of-cell mark, which
// also ends the cell's last paragraph; Range.Text shows it as "\r\a"), a section ends with '\f' that
// carries the section's page setup (a manual page break is a '\f' without one), and an inline
// picture is one '\u0001'. Ranges handed out are kept up to date when text is inserted or deleted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>Direct character formatting; a null member is taken from the paragraph's style.</summary>
    internal sealed class CharFormat
    {
        internal string Name;
        internal string NameFarEast;
        internal float? Size;
        internal int? Bold;
        internal int? Italic;
        internal int? Superscript;
        internal int? Subscript;
        internal WdColor? Color;
        internal WdUnderline? Underline;
        internal WdEmphasisMark? EmphasisMark;
        internal float? Spacing;
        internal int? Hidden;
        internal int? StrikeThrough;

        internal CharFormat Clone() => (CharFormat)MemberwiseClone();

        /// <summary>Copies the members set here onto <paramref name="target"/>.</summary>
        internal void CopySetTo(CharFormat target)
        {
            if (Name != null) target.Name = Name;
            if (NameFarEast != null) target.NameFarEast = NameFarEast;
            if (Size.HasValue) target.Size = Size;
            if (Bold.HasValue) target.Bold = Bold;
            if (Italic.HasValue) target.Italic = Italic;
            if (Superscript.HasValue) target.Superscript = Superscript;
            if (Subscript.HasValue) target.Subscript = Subscript;
            if (Color.HasValue) target.Color = Color;
            if (Underline.HasValue) target.Underline = Underline;
            if (EmphasisMark.HasValue) target.EmphasisMark = EmphasisMark;
            if (Spacing.HasValue) target.Spacing = Spacing;
            if (Hidden.HasValue) target.Hidden = Hidden;
            if (StrikeThrough.HasValue) target.StrikeThrough = StrikeThrough;
        }

        internal bool IsEmpty => Name == null && NameFarEast == null && !Size.HasValue && !Bold.HasValue && !Italic.HasValue
            && !Superscript.HasValue && !Subscript.HasValue && !Color.HasValue && !Underline.HasValue && !EmphasisMark.HasValue
            && !Spacing.HasValue && !Hidden.HasValue && !StrikeThrough.HasValue;
    }

    /// <summary>Paragraph formatting kept on a paragraph mark (or in a style); null members come from the style.</summary>
    internal sealed class ParaFormat
    {
        internal Style Style;
        internal WdParagraphAlignment? Alignment;
        internal float? LeftIndent;
        internal float? RightIndent;
        internal float? FirstLineIndent;
        internal float? CharacterUnitLeftIndent;
        internal float? CharacterUnitRightIndent;
        internal float? CharacterUnitFirstLineIndent;
        internal WdLineSpacing? LineSpacingRule;
        internal float? LineSpacing;
        internal float? SpaceBefore;
        internal float? SpaceAfter;
        internal int? SpaceBeforeAuto;
        internal float? LineUnitBefore;
        internal WdOutlineLevel? OutlineLevel;
        internal int? PageBreakBefore;
        internal int? KeepWithNext;
        internal int? KeepTogether;
        internal int? WidowControl;
        internal BorderSet Borders;
        internal WdColor? Shading;
        /// <summary>The numbered list of the paragraph (ListData.None: numbering taken off), level 1-9.</summary>
        internal ListData List;
        internal int ListLevel = 1;

        internal ParaFormat Clone()
        {
            var c = (ParaFormat)MemberwiseClone();
            c.Borders = Borders?.Clone();
            return c;
        }

        internal void CopySetTo(ParaFormat target)
        {
            if (Alignment.HasValue) target.Alignment = Alignment;
            if (LeftIndent.HasValue) target.LeftIndent = LeftIndent;
            if (RightIndent.HasValue) target.RightIndent = RightIndent;
            if (FirstLineIndent.HasValue) target.FirstLineIndent = FirstLineIndent;
            if (CharacterUnitLeftIndent.HasValue) target.CharacterUnitLeftIndent = CharacterUnitLeftIndent;
            if (CharacterUnitRightIndent.HasValue) target.CharacterUnitRightIndent = CharacterUnitRightIndent;
            if (CharacterUnitFirstLineIndent.HasValue) target.CharacterUnitFirstLineIndent = CharacterUnitFirstLineIndent;
            if (LineSpacingRule.HasValue) target.LineSpacingRule = LineSpacingRule;
            if (LineSpacing.HasValue) target.LineSpacing = LineSpacing;
            if (SpaceBefore.HasValue) target.SpaceBefore = SpaceBefore;
            if (SpaceAfter.HasValue) target.SpaceAfter = SpaceAfter;
            if (SpaceBeforeAuto.HasValue) target.SpaceBeforeAuto = SpaceBeforeAuto;
            if (LineUnitBefore.HasValue) target.LineUnitBefore = LineUnitBefore;
            if (OutlineLevel.HasValue) target.OutlineLevel = OutlineLevel;
            if (PageBreakBefore.HasValue) target.PageBreakBefore = PageBreakBefore;
            if (KeepWithNext.HasValue) target.KeepWithNext = KeepWithNext;
            if (KeepTogether.HasValue) target.KeepTogether = KeepTogether;
            if (WidowControl.HasValue) target.WidowControl = WidowControl;
            if (Shading.HasValue) target.Shading = Shading;
            if (Borders != null) target.Borders = Borders.Clone();
        }
    }

    /// <summary>One line of a border: style, width and colour.</summary>
    internal sealed class BorderLine
    {
        internal WdLineStyle LineStyle = WdLineStyle.wdLineStyleNone;
        internal WdLineWidth LineWidth = WdLineWidth.wdLineWidth050pt;
        internal WdColor Color = WdColor.wdColorAutomatic;

        internal BorderLine Clone() => (BorderLine)MemberwiseClone();
    }

    /// <summary>The borders of a paragraph, a cell or a table, by WdBorderType.</summary>
    internal sealed class BorderSet
    {
        internal readonly Dictionary<WdBorderType, BorderLine> Lines = new Dictionary<WdBorderType, BorderLine>();

        internal BorderLine this[WdBorderType type]
        {
            get
            {
                if (!Lines.TryGetValue(type, out BorderLine line)) Lines[type] = line = new BorderLine();
                return line;
            }
        }

        internal BorderSet Clone()
        {
            var c = new BorderSet();
            foreach (var kv in Lines) c.Lines[kv.Key] = kv.Value.Clone();
            return c;
        }
    }

    /// <summary>What Word keeps beside one character of a story.</summary>
    internal sealed class CharInfo
    {
        internal CharFormat Font;
        /// <summary>Paragraph formatting, on paragraph marks ('\r') and end-of-cell marks ('\a').</summary>
        internal ParaFormat Para;
        /// <summary>The table cell the character stands in, or null.</summary>
        internal CellData Cell;
        /// <summary>The section ended here (on a section break '\f'), or null.</summary>
        internal SectionData Section;
        /// <summary>The inline picture ('\u0001'), or null.</summary>
        internal InlineShapeData Picture;
        internal HyperlinkData Link;
        internal FieldData Field;

        internal CharInfo CloneForText()
        {
            return new CharInfo { Font = Font, Cell = Cell, Link = Link };
        }
    }

    internal sealed class TableData
    {
        internal readonly BorderSet Borders = new BorderSet();
        /// <summary>A table style's conditional format (first row…): font and shading.</summary>
        internal readonly CharFormat Font = new CharFormat();
        internal WdColor Shading = WdColor.wdColorAutomatic;
        internal Style Style;
        internal WdRowAlignment Alignment = WdRowAlignment.wdAlignRowLeft;
        internal bool AllowAutoFit = true;
        internal WdAutoFitBehavior AutoFit = WdAutoFitBehavior.wdAutoFitFixed;
        internal float PreferredWidth;
        internal WdPreferredWidthType PreferredWidthType = WdPreferredWidthType.wdPreferredWidthAuto;
        internal readonly List<RowData> Rows = new List<RowData>();
        internal readonly List<ColumnData> Columns = new List<ColumnData>();
    }

    internal sealed class RowData
    {
        internal float Height;
        internal WdRowHeightRule HeightRule = WdRowHeightRule.wdRowHeightAuto;
        internal int HeadingFormat;
        internal int AllowBreakAcrossPages = -1;
    }

    internal sealed class ColumnData
    {
        internal float Width = 100f;
        internal float PreferredWidth;
        internal WdPreferredWidthType PreferredWidthType = WdPreferredWidthType.wdPreferredWidthAuto;
    }

    internal sealed class CellData
    {
        internal TableData Table;
        internal RowData Row;
        internal ColumnData Column;
        internal readonly BorderSet Borders = new BorderSet();
        internal WdColor Shading = WdColor.wdColorAutomatic;
        internal WdCellVerticalAlignment VerticalAlignment = WdCellVerticalAlignment.wdCellAlignVerticalTop;
        internal float? Width;
        internal float TopPadding, BottomPadding, LeftPadding = 5.4f, RightPadding = 5.4f;
    }

    /// <summary>A story: text, the information of each character, and the ranges to keep up to date.</summary>
    internal sealed class Story
    {
        private readonly List<WeakReference<Range>> _live = new List<WeakReference<Range>>();
        private int _sinceSweep;

        internal Story(Document doc, WdStoryType type)
        {
            Doc = doc;
            Type = type;
            Text.Append('\r');
            Info.Add(new CharInfo { Font = new CharFormat(), Para = new ParaFormat { Style = doc?.Styles.Normal } });
        }

        internal Document Doc { get; }
        internal WdStoryType Type { get; }
        internal readonly StringBuilder Text = new StringBuilder();
        internal readonly List<CharInfo> Info = new List<CharInfo>();

        /// <summary>Raised after every change, so a window can redraw.</summary>
        internal int Version { get; private set; }

        internal int Length => Text.Length;

        /// <summary>The whole story as a range.</summary>
        internal Range Whole() => new Range(this, 0, Length);

        /// <summary>Ranges are made on any thread (a host's view reads while an add-in's thread edits), so the list is locked.</summary>
        internal void Register(Range r)
        {
            lock (_live)
            {
                _live.Add(new WeakReference<Range>(r));
                if (++_sinceSweep > 512)
                {
                    _sinceSweep = 0;
                    _live.RemoveAll(w => !w.TryGetTarget(out _));
                }
            }
        }

        internal static bool IsParagraphEnd(char c) => c == '\r' || c == '\a';

        /// <summary>True for a character that ends a paragraph: '\r', '\a', or a section break (which Word counts as a paragraph mark).</summary>
        internal bool IsMark(int i) => IsParagraphEnd(Text[i]) || (Text[i] == '\f' && Info[i].Section != null);

        /// <summary>Index of the paragraph mark that ends the paragraph holding <paramref name="pos"/>.</summary>
        internal int ParagraphEndAt(int pos)
        {
            pos = Math.Max(0, Math.Min(pos, Length - 1));
            for (int i = pos; i < Length; i++)
            {
                if (IsMark(i)) return i;
            }
            return Length - 1;
        }

        /// <summary>First character of the paragraph holding <paramref name="pos"/>.</summary>
        internal int ParagraphStartAt(int pos)
        {
            pos = Math.Max(0, Math.Min(pos, Length - 1));
            for (int i = pos - 1; i >= 0; i--)
            {
                if (IsMark(i)) return i + 1;
            }
            return 0;
        }

        internal ParaFormat ParaAt(int pos) => Info[ParagraphEndAt(pos)].Para;

        /// <summary>The paragraph marks of the paragraphs touching [start, end).</summary>
        internal List<int> ParagraphEnds(int start, int end)
        {
            var list = new List<int>();
            int first = ParagraphEndAt(start);
            list.Add(first);
            for (int i = first + 1; i < Length && i < end; i++)
            {
                if (IsMark(i)) list.Add(i);
            }
            if (end > start && list.Count > 1 && ParagraphStartAt(list[list.Count - 1]) >= end) list.RemoveAt(list.Count - 1);
            return list;
        }

        /// <summary>The formatting chain of a character: its own, then its paragraph style's, down to the defaults.</summary>
        internal IEnumerable<CharFormat> FontChain(int pos)
        {
            pos = Math.Max(0, Math.Min(pos, Length - 1));
            yield return Info[pos].Font;
            Style style = ParaAt(pos).Style;
            for (Style s = style; s != null; s = s.BaseStyleData)
            {
                yield return s.CharData;
            }
            if (Doc != null) yield return Doc.Styles.DefaultFont;
        }

        internal IEnumerable<ParaFormat> ParaChain(int markPos)
        {
            // A paragraph whose mark was deleted meanwhile reads the paragraph now standing there.
            ParaFormat p = Info[markPos].Para ?? ParaAt(markPos);
            yield return p;
            for (Style s = p.Style; s != null; s = s.BaseStyleData)
            {
                yield return s.ParaData;
            }
            if (Doc != null) yield return Doc.Styles.DefaultPara;
        }

        /// <summary>
        /// Inserts text at <paramref name="pos"/>. A '\r' splits the paragraph (both halves keep its
        /// format); "\r\n" and '\n' become paragraph marks, '\a' is dropped. Returns the length inserted.
        /// </summary>
        internal int Insert(int pos, string text, CharFormat font = null)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            text = text.Replace("\r\n", "\r").Replace('\n', '\r').Replace("\a", "");
            if (text.Length == 0) return 0;
            // Nothing follows the story's last paragraph mark: text put after it goes before it.
            pos = Math.Max(0, Math.Min(pos, Length - 1));
            CharInfo next = Info[pos];
            CharInfo before = pos > 0 && !IsMark(pos - 1) ? Info[pos - 1] : null;
            CharFormat runFont = font ?? (before ?? next).Font;
            ParaFormat paraOfHere = Info[ParagraphEndAt(pos)].Para;
            var infos = new List<CharInfo>(text.Length);
            foreach (char c in text)
            {
                var ci = new CharInfo { Font = runFont, Cell = next.Cell, Link = before != null && before.Link == next.Link ? next.Link : null };
                if (c == '\r') ci.Para = paraOfHere.Clone();
                infos.Add(ci);
            }
            bool atMark = IsMark(pos);
            Text.Insert(pos, text);
            Info.InsertRange(pos, infos);
            // New paragraphs put at the end of a paragraph come after it: the paragraph keeps its
            // mark (and so stays the same Paragraph), the new ones get the new marks.
            int firstNew = text.IndexOf('\r');
            if (atMark && firstNew >= 0)
            {
                int old = pos + text.Length;
                CharInfo kept = Info[old];
                Info[old] = Info[pos + firstNew];
                Info[pos + firstNew] = kept;
            }
            Shift(pos, text.Length);
            Changed();
            return text.Length;
        }

        /// <summary>Inserts characters with their information as given (a pasted fragment); returns the count.</summary>
        internal int InsertRaw(int pos, string text, List<CharInfo> infos)
        {
            pos = Math.Max(0, Math.Min(pos, Length - 1));
            Text.Insert(pos, text);
            Info.InsertRange(pos, infos);
            Shift(pos, text.Length);
            Changed();
            return text.Length;
        }

        /// <summary>Inserts one special character (a section break, a picture) with its information.</summary>
        internal void InsertSpecial(int pos, char c, CharInfo info)
        {
            pos = Math.Max(0, Math.Min(pos, Length - 1));
            CharInfo next = Info[pos];
            if (info.Font == null) info.Font = pos > 0 ? Info[pos - 1].Font : next.Font;
            if (info.Cell == null) info.Cell = next.Cell;
            if (info.Section != null && info.Para == null) info.Para = ParaAt(pos).Clone();
            Text.Insert(pos, c);
            Info.Insert(pos, info);
            Shift(pos, 1);
            Changed();
        }

        /// <summary>
        /// Deletes [start, end). The story's last paragraph mark stays; end-of-cell marks stay unless
        /// the range holds whole tables, which then go with their cells.
        /// </summary>
        internal int Delete(int start, int end)
        {
            start = Math.Max(0, start);
            end = Math.Min(end, Length - 1);
            if (end <= start) return 0;
            var wholeTables = new HashSet<TableData>();
            foreach (TableData t in TablesIn(start, end))
            {
                int ts = TableStart(t), te = TableEnd(t);
                if (ts >= start && te <= end) wholeTables.Add(t);
            }
            int removed = 0;
            for (int i = end - 1; i >= start; i--)
            {
                CharInfo ci = Info[i];
                if (Text[i] == '\a' && (ci.Cell == null || !wholeTables.Contains(ci.Cell.Table))) continue;
                Text.Remove(i, 1);
                Info.RemoveAt(i);
                Shift(i, -1);
                removed++;
            }
            if (removed > 0) Changed();
            return removed;
        }

        /// <summary>Moves the live ranges after an insertion (delta &gt; 0) or a one-character deletion (delta = -1) at pos.</summary>
        private void Shift(int pos, int delta)
        {
            lock (_live)
            foreach (WeakReference<Range> w in _live)
            {
                if (!w.TryGetTarget(out Range r)) continue;
                if (delta > 0)
                {
                    if (r.StartPos > pos || (r.StartPos == pos && r.EndPos > pos)) r.StartPos += delta;
                    if (r.EndPos > pos || (r.EndPos == pos && r.Growing)) r.EndPos += delta;
                    if (r.StartPos > r.EndPos) r.StartPos = r.EndPos;
                }
                else
                {
                    if (r.StartPos > pos) r.StartPos--;
                    if (r.EndPos > pos) r.EndPos--;
                }
            }
        }

        private void Changed()
        {
            Version++;
            if (Doc != null) Doc.Saved = false;
        }

        /// <summary>Marks a formatting change (no text moved).</summary>
        internal void Touch() => Changed();

        internal string Slice(int start, int end, bool showCellEnds = true)
        {
            start = Math.Max(0, start);
            end = Math.Min(end, Length);
            if (end <= start) return "";
            string s = Text.ToString(start, end - start);
            return showCellEnds ? s.Replace("\a", "\r\a") : s;
        }

        // ---- tables ----

        internal IEnumerable<TableData> TablesIn(int start, int end)
        {
            var seen = new HashSet<TableData>();
            int from = Math.Max(0, start), to = Math.Min(Length, Math.Max(end, start + 1));
            for (int i = from; i < to; i++)
            {
                CellData c = Info[i].Cell;
                if (c != null && seen.Add(c.Table)) yield return c.Table;
            }
        }

        internal int TableStart(TableData t)
        {
            for (int i = 0; i < Length; i++) if (Info[i].Cell?.Table == t) return i;
            return -1;
        }

        internal int TableEnd(TableData t)
        {
            for (int i = Length - 1; i >= 0; i--) if (Info[i].Cell?.Table == t) return i + 1;
            return -1;
        }

        internal int CellEnd(CellData c)
        {
            for (int i = 0; i < Length; i++) if (Text[i] == '\a' && Info[i].Cell == c) return i;
            return -1;
        }

        internal int CellStart(CellData c)
        {
            int e = CellEnd(c);
            if (e < 0) return -1;
            int s = e;
            while (s > 0 && Info[s - 1].Cell == c) s--;
            return s;
        }

        /// <summary>The cells of a table in document order (row by row).</summary>
        internal List<CellData> CellsOf(TableData t)
        {
            var list = new List<CellData>();
            for (int i = 0; i < Length; i++)
            {
                if (Text[i] == '\a' && Info[i].Cell?.Table == t) list.Add(Info[i].Cell);
            }
            return list;
        }

        /// <summary>Inserts a rows × columns table before the paragraph at pos; returns it.</summary>
        internal TableData InsertTable(int pos, int rows, int columns, float totalWidth)
        {
            var table = new TableData();
            for (int c = 0; c < columns; c++) table.Columns.Add(new ColumnData { Width = totalWidth / Math.Max(1, columns) });
            for (int r = 0; r < rows; r++) table.Rows.Add(new RowData());
            pos = ParagraphStartAt(pos);
            ParaFormat para = ParaAt(pos).Clone();
            para.List = null;
            CharFormat font = Info[pos].Font;
            var text = new StringBuilder();
            var infos = new List<CharInfo>();
            foreach (RowData row in table.Rows)
            {
                foreach (ColumnData col in table.Columns)
                {
                    var cell = new CellData { Table = table, Row = row, Column = col };
                    text.Append('\a');
                    infos.Add(new CharInfo { Font = font, Para = para.Clone(), Cell = cell });
                }
            }
            Text.Insert(pos, text.ToString());
            Info.InsertRange(pos, infos);
            Shift(pos, text.Length);
            Changed();
            return table;
        }

        /// <summary>Adds a row of empty cells to a table, before <paramref name="beforeRow"/> or at the end.</summary>
        internal RowData InsertRow(TableData t, RowData beforeRow)
        {
            List<CellData> cells = CellsOf(t);
            RowData template = beforeRow ?? t.Rows.Last();
            List<CellData> templateCells = cells.Where(c => c.Row == template).ToList();
            int pos = beforeRow != null ? CellStart(templateCells[0]) : TableEnd(t);
            var row = new RowData { Height = template.Height, HeightRule = template.HeightRule };
            int index = beforeRow != null ? t.Rows.IndexOf(beforeRow) : t.Rows.Count;
            t.Rows.Insert(index, row);
            var text = new StringBuilder();
            var infos = new List<CharInfo>();
            foreach (CellData tc in templateCells)
            {
                var cell = new CellData { Table = t, Row = row, Column = tc.Column, Shading = tc.Shading, VerticalAlignment = tc.VerticalAlignment };
                foreach (var kv in tc.Borders.Lines) cell.Borders.Lines[kv.Key] = kv.Value.Clone();
                int mark = CellEnd(tc);
                text.Append('\a');
                infos.Add(new CharInfo { Font = Info[mark].Font, Para = Info[mark].Para.Clone(), Cell = cell });
            }
            Text.Insert(pos, text.ToString());
            Info.InsertRange(pos, infos);
            Shift(pos, text.Length);
            Changed();
            return row;
        }

        internal void DeleteRow(TableData t, RowData row)
        {
            List<CellData> cells = CellsOf(t).Where(c => c.Row == row).ToList();
            if (cells.Count == 0) return;
            int s = CellStart(cells[0]), e = CellEnd(cells[cells.Count - 1]) + 1;
            t.Rows.Remove(row);
            for (int i = e - 1; i >= s; i--)
            {
                Text.Remove(i, 1);
                Info.RemoveAt(i);
                Shift(i, -1);
            }
            Changed();
        }

        /// <summary>Adds a column of empty cells at the end of each row.</summary>
        internal ColumnData AddColumn(TableData t)
        {
            var col = new ColumnData { Width = t.Columns.Count > 0 ? t.Columns.Last().Width : 100f };
            t.Columns.Add(col);
            foreach (RowData row in t.Rows)
            {
                CellData last = CellsOf(t).LastOrDefault(c => c.Row == row);
                if (last == null) continue;
                int pos = CellEnd(last) + 1;
                var cell = new CellData { Table = t, Row = row, Column = col };
                Text.Insert(pos, '\a');
                Info.Insert(pos, new CharInfo { Font = Info[pos - 1].Font, Para = Info[pos - 1].Para.Clone(), Cell = cell });
                Shift(pos, 1);
            }
            Changed();
            return col;
        }

        internal void DeleteColumn(TableData t, ColumnData col)
        {
            foreach (CellData cell in CellsOf(t).Where(c => c.Column == col).ToList())
            {
                int s = CellStart(cell), e = CellEnd(cell) + 1;
                for (int i = e - 1; i >= s; i--)
                {
                    Text.Remove(i, 1);
                    Info.RemoveAt(i);
                    Shift(i, -1);
                }
            }
            t.Columns.Remove(col);
            Changed();
        }
    }
}
