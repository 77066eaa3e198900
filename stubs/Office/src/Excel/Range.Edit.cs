// Stands in for Microsoft Excel's interop Range editing members (Office is a Windows host program that is
// not available here): insert, delete, copy/paste, characters, grouping and the like on stand-in cells.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Worksheet
    {
        /// <summary>Moves every stored cell matched by <paramref name="moves"/> by (dr, dc); cells pushed off the sheet are dropped.</summary>
        internal void MoveCells(Func<int, int, bool> moves, int dr, int dc)
        {
            var moved = new List<KeyValuePair<long, StubCell>>();
            foreach (var kv in _cells.ToList())
            {
                int r = KeyRow(kv.Key), c = KeyCol(kv.Key);
                if (!moves(r, c)) continue;
                _cells.Remove(kv.Key);
                int nr = r + dr, nc = c + dc;
                if (nr >= 1 && nr <= A1.MaxRows && nc >= 1 && nc <= A1.MaxColumns)
                    moved.Add(new KeyValuePair<long, StubCell>(Key(nr, nc), kv.Value));
            }
            foreach (var kv in moved) _cells[kv.Key] = kv.Value;
            for (int i = 0; i < _merges.Count; i++)
            {
                XlRect m = _merges[i];
                if (moves(m.R1, m.C1) && moves(m.R2, m.C2))
                    _merges[i] = new XlRect(m.R1 + dr, m.C1 + dc, m.R2 + dr, m.C2 + dc);
            }
        }

        internal static Dictionary<int, T> ShiftKeys<T>(Dictionary<int, T> map, int from, int by)
        {
            var result = new Dictionary<int, T>();
            foreach (var kv in map)
            {
                if (kv.Key < from) result[kv.Key] = kv.Value;
                else if (kv.Key + by >= from) result[kv.Key + by] = kv.Value;
            }
            return result;
        }

        internal static HashSet<int> ShiftSet(HashSet<int> set, int from, int by) =>
            new HashSet<int>(set.Where(x => x < from || x + by >= from).Select(x => x < from ? x : x + by));

        internal void ShiftRowProperties(int from, int by)
        {
            var heights = ShiftKeys(_rowHeights, from, by);
            _rowHeights.Clear();
            foreach (var kv in heights) _rowHeights[kv.Key] = kv.Value;
            var hidden = ShiftSet(_hiddenRows, from, by);
            _hiddenRows.Clear();
            _hiddenRows.UnionWith(hidden);
        }

        internal void ShiftColumnProperties(int from, int by)
        {
            var widths = ShiftKeys(_columnWidths, from, by);
            _columnWidths.Clear();
            foreach (var kv in widths) _columnWidths[kv.Key] = kv.Value;
            var hidden = ShiftSet(_hiddenColumns, from, by);
            _hiddenColumns.Clear();
            _hiddenColumns.UnionWith(hidden);
        }
    }

    public partial class Range
    {
        private bool IsWholeRows => _kind == RangeKind.Rows && First.IsEntireRows || First.IsEntireRows && !First.IsEntireColumns;
        private bool IsWholeColumns => _kind == RangeKind.Columns && First.IsEntireColumns || First.IsEntireColumns && !First.IsEntireRows;

        /// <summary>Inserts blank cells (whole rows/columns, or shifting cells down/right) in place of the range.</summary>
        public dynamic Insert(object Shift = null, object CopyOrigin = null)
        {
            // CopyOrigin is ignored, so inserted cells stay blank, whereas Excel by default gives
            // them the formatting of the cells above or to the left. Formulas elsewhere are not
            // rewritten either, unlike Excel, which adjusts references to the shifted cells.
            if (IsWholeRows && InsertCutRows()) return true;
            foreach (XlRect a in _areas.OrderByDescending(x => x.R1).ThenByDescending(x => x.C1))
            {
                if (IsWholeRows)
                {
                    _ws.MoveCells((r, c) => r >= a.R1, a.RowCount, 0);
                    _ws.ShiftRowProperties(a.R1, a.RowCount);
                    continue;
                }
                if (IsWholeColumns)
                {
                    _ws.MoveCells((r, c) => c >= a.C1, 0, a.ColumnCount);
                    _ws.ShiftColumnProperties(a.C1, a.ColumnCount);
                    continue;
                }
                bool down = A1.IsMissing(Shift) ? a.ColumnCount >= a.RowCount : Convert.ToInt32(Shift, CultureInfo.InvariantCulture) == (int)XlInsertShiftDirection.xlShiftDown;
                if (down) _ws.MoveCells((r, c) => r >= a.R1 && c >= a.C1 && c <= a.C2, a.RowCount, 0);
                else _ws.MoveCells((r, c) => c >= a.C1 && r >= a.R1 && r <= a.R2, 0, a.ColumnCount);
            }
            MarkDirty();
            return true;
        }

        /// <summary>With whole rows of this sheet cut, inserts them here (Excel's "Insert Cut Cells"): the rows between move to close the gap.</summary>
        private bool InsertCutRows()
        {
            Range cut = Application?._clipboard;
            // Only whole rows cut on the same sheet are moved here. A cut of other cells, or from
            // another sheet, falls through to a blank insert, whereas Excel inserts those cut
            // cells too.
            if (cut == null || cut._ws != _ws || !(Application.CutCopyMode is int mode) || mode != (int)XlCutCopyMode.xlCut || !cut.First.IsEntireRows) return false;
            XlRect s = cut.First;
            int n = s.RowCount, t = First.R1;
            Application.CutCopyMode = 0;
            if (t >= s.R1 && t <= s.R2 + 1) return true;
            _ws.MoveCells((r, c) => r >= t, n, 0);
            _ws.ShiftRowProperties(t, n);
            int from = t < s.R1 ? s.R1 + n : s.R1;
            _ws.MoveCells((r, c) => r >= from && r < from + n, t - from, 0);
            _ws.MoveCells((r, c) => r >= from + n, -n, 0);
            _ws.ShiftRowProperties(from + n, -n);
            MarkDirty();
            return true;
        }

        /// <summary>Deletes the cells (whole rows/columns, or shifting the rest up/left).</summary>
        public dynamic Delete(object Shift = null)
        {
            // Formula references are left as they are after a delete in this stub, whereas Excel
            // shifts them and turns references to deleted cells into #REF!.
            foreach (XlRect a in _areas.OrderByDescending(x => x.R1).ThenByDescending(x => x.C1))
            {
                if (IsWholeRows)
                {
                    _ws.MoveCells((r, c) => r >= a.R1 && r <= a.R2, A1.MaxRows, 0);
                    _ws._merges.RemoveAll(m => m.R1 >= a.R1 && m.R2 <= a.R2);
                    _ws.MoveCells((r, c) => r > a.R2, -a.RowCount, 0);
                    for (int r = a.R1; r <= a.R2; r++) { _ws._rowHeights.Remove(r); _ws._hiddenRows.Remove(r); }
                    _ws.ShiftRowProperties(a.R2 + 1, -a.RowCount);
                    continue;
                }
                if (IsWholeColumns)
                {
                    _ws.MoveCells((r, c) => c >= a.C1 && c <= a.C2, 0, A1.MaxColumns);
                    _ws._merges.RemoveAll(m => m.C1 >= a.C1 && m.C2 <= a.C2);
                    _ws.MoveCells((r, c) => c > a.C2, 0, -a.ColumnCount);
                    for (int c = a.C1; c <= a.C2; c++) { _ws._columnWidths.Remove(c); _ws._hiddenColumns.Remove(c); }
                    _ws.ShiftColumnProperties(a.C2 + 1, -a.ColumnCount);
                    continue;
                }
                bool up = A1.IsMissing(Shift) ? a.ColumnCount >= a.RowCount : Convert.ToInt32(Shift, CultureInfo.InvariantCulture) == (int)XlDeleteShiftDirection.xlShiftUp;
                foreach (var kv in _ws.StoredCellsIn(a).ToList()) _ws._cells.Remove(kv.Key);
                _ws._merges.RemoveAll(m => a.Contains(m));
                if (up) _ws.MoveCells((r, c) => r > a.R2 && c >= a.C1 && c <= a.C2, -a.RowCount, 0);
                else _ws.MoveCells((r, c) => c > a.C2 && r >= a.R1 && r <= a.R2, 0, -a.ColumnCount);
            }
            MarkDirty();
            return true;
        }

        /// <summary>Copies values, formulas (relative references shifted), formats and merges to Destination; without one, to the stand-in clipboard.</summary>
        public dynamic Copy(object Destination = null)
        {
            if (A1.IsMissing(Destination))
            {
                if (Application != null)
                {
                    Application._clipboard = this;
                    Application._shapeClipboardList = null;
                    Application.CutCopyMode = XlCutCopyMode.xlCopy;
                }
                return true;
            }
            Range dest = Destination as Range;
            if (dest == null) throw new COMException("Copy 的目标必须是区域。");
            CopyTo(dest, XlPasteType.xlPasteAll, false, false);
            return true;
        }

        public dynamic Cut(object Destination = null)
        {
            if (A1.IsMissing(Destination))
            {
                if (Application != null)
                {
                    Application._clipboard = this;
                    Application.CutCopyMode = XlCutCopyMode.xlCut;
                }
                return true;
            }
            Range dest = (Range)Destination;
            // In this stub a cut to a Destination is a copy followed by clearing the source cells
            // outside the destination. Moved formulas are therefore written the way Copy writes
            // them, and formulas elsewhere that point at the moved cells keep their old targets.
            // Excel instead keeps a moved formula's references fixed and redirects references to
            // the moved cells.
            CopyTo(dest, XlPasteType.xlPasteAll, false, false);
            foreach (XlRect a in _areas)
                foreach (var kv in _ws.StoredCellsIn(a).ToList())
                    if (!dest._areas.Any(d => d.Contains(Worksheet.KeyRow(kv.Key), Worksheet.KeyCol(kv.Key)))) _ws._cells.Remove(kv.Key);
            return true;
        }

        /// <summary>Pastes what was copied with Copy() (no argument) onto this range.</summary>
        public dynamic PasteSpecial(XlPasteType Paste = XlPasteType.xlPasteAll, XlPasteSpecialOperation Operation = XlPasteSpecialOperation.xlPasteSpecialOperationNone,
            object SkipBlanks = null, object Transpose = null)
        {
            Range source = Application?._clipboard;
            if (source == null) throw new COMException("剪贴板中没有可粘贴的区域。");
            // Operation is ignored here, so xlPasteSpecialOperationAdd and the other operations
            // paste like none, whereas Excel combines the copied values arithmetically with the
            // destination's values.
            bool skip = !A1.IsMissing(SkipBlanks) && Convert.ToBoolean(SkipBlanks, CultureInfo.InvariantCulture);
            bool transpose = !A1.IsMissing(Transpose) && Convert.ToBoolean(Transpose, CultureInfo.InvariantCulture);
            source.CopyTo(this, Paste, skip, transpose);
            return true;
        }

        internal void CopyTo(Range dest, XlPasteType paste, bool skipBlanks, bool transpose)
        {
            XlRect s = First;
            // Only the first area is copied, and only once, at the top-left cell of the
            // destination. Excel repeats the copy to fill a destination that is a multiple of the
            // source size.
            int tr = dest.First.R1, tc = dest.First.C1;
            var snapshot = new List<(int r, int c, StubCell cell)>();
            for (int r = s.R1; r <= s.R2 && r - s.R1 < 100000; r++)
                for (int c = s.C1; c <= s.C2; c++)
                    snapshot.Add((r, c, _ws.TryGetCell(r, c)?.Clone()));
            // xlPasteComments, xlPasteValidation and other types not listed here copy nothing in
            // this stub beyond creating the target cells, whereas Excel pastes the named part.
            bool values = paste == XlPasteType.xlPasteAll || paste == XlPasteType.xlPasteValues || paste == XlPasteType.xlPasteFormulas
                || paste == XlPasteType.xlPasteValuesAndNumberFormats || paste == XlPasteType.xlPasteFormulasAndNumberFormats
                || paste == XlPasteType.xlPasteAllExceptBorders || paste == XlPasteType.xlPasteAllUsingSourceTheme || paste == XlPasteType.xlPasteAllMergingConditionalFormats;
            bool formulas = values && paste != XlPasteType.xlPasteValues && paste != XlPasteType.xlPasteValuesAndNumberFormats;
            bool formats = paste == XlPasteType.xlPasteAll || paste == XlPasteType.xlPasteFormats || paste == XlPasteType.xlPasteAllExceptBorders
                || paste == XlPasteType.xlPasteAllUsingSourceTheme || paste == XlPasteType.xlPasteAllMergingConditionalFormats;
            bool numberFormats = formats || paste == XlPasteType.xlPasteValuesAndNumberFormats || paste == XlPasteType.xlPasteFormulasAndNumberFormats;
            Worksheet dws = dest._ws;
            foreach (var item in snapshot)
            {
                int dr = item.r - s.R1, dc = item.c - s.C1;
                int r = transpose ? tr + dc : tr + dr, c = transpose ? tc + dr : tc + dc;
                StubCell src = item.cell;
                if (skipBlanks && (src == null || !src.HasContent)) continue;
                if (paste == XlPasteType.xlPasteColumnWidths) continue;
                StubCell target = dws.GetOrCreateCell(r, c);
                if (values)
                {
                    target.Value = src?.Value;
                    target.Formula = formulas && src?.Formula != null ? StubFormula.ShiftRelative(src.Formula, r - item.r, c - item.c) : null;
                    if (!formulas && src?.Formula != null) target.Value = src.Value;
                }
                if (formats)
                {
                    target.Props.Clear();
                    if (src != null)
                        foreach (var kv in src.Props)
                            if (paste != XlPasteType.xlPasteAllExceptBorders || !kv.Key.StartsWith("B")) target.Props[kv.Key] = kv.Value;
                }
                else if (numberFormats)
                {
                    if (src != null && src.Props.TryGetValue("NumberFormat", out object nf)) target.Props["NumberFormat"] = nf;
                    else target.Props.Remove("NumberFormat");
                }
            }
            if (paste == XlPasteType.xlPasteColumnWidths || paste == XlPasteType.xlPasteAll && (s.IsEntireColumns))
                for (int c = s.C1; c <= s.C2; c++)
                    if (_ws._columnWidths.TryGetValue(c, out double w)) dws._columnWidths[tc + c - s.C1] = w;
            if (formats)
                foreach (XlRect m in _ws._merges.Where(m => s.Contains(m)).ToList())
                {
                    XlRect moved = transpose
                        ? new XlRect(tr + m.C1 - s.C1, tc + m.R1 - s.R1, tr + m.C2 - s.C1, tc + m.R2 - s.R1)
                        : new XlRect(tr + m.R1 - s.R1, tc + m.C1 - s.C1, tr + m.R2 - s.R1, tc + m.C2 - s.C1);
                    dws._merges.RemoveAll(x => x.Overlaps(moved));
                    dws._merges.Add(moved);
                }
            dest.MarkDirty();
            dws.Application?.RaiseSheetChange(dws, dest);
        }

        /// <summary>
        /// This does nothing in the stub, whereas Excel recalculates the formulas in the range.
        /// </summary>
        public void Calculate() { }

        /// <summary>
        /// This returns the same text as get_Address, whereas Excel writes the address in the
        /// user's language settings.
        /// </summary>
        public string get_AddressLocal(object RowAbsolute = null, object ColumnAbsolute = null,
            XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
            => get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo);

        // ---- characters ----
        public RangeCharactersAccessor Characters => new RangeCharactersAccessor(this);
        public Characters get_Characters(object Start = null, object Length = null) => new Characters(this, Start, Length);

        // ---- outline ----
        public dynamic Group(object Start = null, object End = null, object By = null, object Periods = null)
        {
            bool columns = IsWholeColumns || _kind == RangeKind.Columns;
            foreach (XlRect a in _areas)
            {
                if (columns)
                    for (int c = a.C1; c <= a.C2; c++) _ws._columnOutline[c] = Math.Min(8, (_ws._columnOutline.TryGetValue(c, out int l) ? l : 0) + 1);
                else
                    for (int r = a.R1; r <= a.R2; r++) _ws._rowOutline[r] = Math.Min(8, (_ws._rowOutline.TryGetValue(r, out int l) ? l : 0) + 1);
            }
            MarkDirty();
            return true;
        }

        public dynamic Ungroup()
        {
            bool columns = IsWholeColumns || _kind == RangeKind.Columns;
            foreach (XlRect a in _areas)
            {
                var map = columns ? _ws._columnOutline : _ws._rowOutline;
                for (int i = columns ? a.C1 : a.R1; i <= (columns ? a.C2 : a.R2); i++)
                {
                    if (!map.TryGetValue(i, out int l)) continue;
                    if (l <= 1) map.Remove(i); else map[i] = l - 1;
                }
            }
            MarkDirty();
            return true;
        }

        public dynamic OutlineLevel
        {
            get
            {
                bool columns = IsWholeColumns || _kind == RangeKind.Columns;
                int i = columns ? First.C1 : First.R1;
                return (columns ? _ws._columnOutline : _ws._rowOutline).TryGetValue(i, out int l) ? l + 1 : 1;
            }
            set
            {
                int level = Convert.ToInt32((object)value, CultureInfo.InvariantCulture) - 1;
                bool columns = IsWholeColumns || _kind == RangeKind.Columns;
                var map = columns ? _ws._columnOutline : _ws._rowOutline;
                foreach (XlRect a in _areas)
                    for (int i = columns ? a.C1 : a.R1; i <= (columns ? a.C2 : a.R2); i++)
                        if (level <= 0) map.Remove(i); else map[i] = level;
            }
        }
    }

    public partial class Worksheet
    {
        internal readonly Dictionary<int, int> _rowOutline = new Dictionary<int, int>();
        internal readonly Dictionary<int, int> _columnOutline = new Dictionary<int, int>();
    }

    public partial class Application
    {
        internal Range _clipboard;
        private XlCutCopyMode _cutCopyMode;

        /// <summary>Copy mode; setting it to false (0) empties the stand-in clipboard.</summary>
        public dynamic CutCopyMode
        {
            get => _clipboard == null ? (object)false : (int)_cutCopyMode;
            set
            {
                object v = value;
                if (v is bool b ? !b : Convert.ToInt32(v, CultureInfo.InvariantCulture) == 0) { _clipboard = null; _cutCopyMode = 0; }
                else _cutCopyMode = (XlCutCopyMode)Convert.ToInt32(v is bool ? 1 : v, CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>Indexed property `Characters[Start, Length]` of a Range.</summary>
    public partial class RangeCharactersAccessor
    {
        private readonly Range _r;
        internal RangeCharactersAccessor(Range r) { _r = r; }
        [IndexerName("_Default")]
        public Characters this[object Start = null, object Length = null] => new Characters(_r, Start, Length);
    }

    /// <summary>Part of a cell's text; its Font is stored per character run (whole text → the cell font).</summary>
    public partial class Characters
    {
        private readonly Range _r;
        private readonly int _start;
        private readonly int _length;
        private readonly Func<string> _getText;
        private readonly Action<string> _setText;
        private readonly Dictionary<string, object> _bag;

        /// <summary>Characters of a shape's text (TextFrame.Characters); the font is the shape's.</summary>
        internal Characters(Func<string> getText, Action<string> setText, Dictionary<string, object> bag, object start, object length)
            : this(null, start, length)
        {
            _getText = getText;
            _setText = setText;
            _bag = bag;
        }

        internal Characters(Range r, object start, object length)
        {
            _r = r;
            _start = A1.IsMissing(start) ? 1 : Convert.ToInt32(start, CultureInfo.InvariantCulture);
            _length = A1.IsMissing(length) ? -1 : Convert.ToInt32(length, CultureInfo.InvariantCulture);
        }

        private string CellText => _getText != null ? _getText() ?? "" : Convert.ToString((object)_r.Text, CultureInfo.CurrentCulture) ?? "";
        private bool Whole => _start <= 1 && (_length < 0 || _length >= CellText.Length);

        public int Count => Text.Length;

        public string Text
        {
            get
            {
                string t = CellText;
                int s = Math.Max(0, _start - 1);
                if (s >= t.Length) return "";
                int len = _length < 0 ? t.Length - s : Math.Min(_length, t.Length - s);
                return t.Substring(s, len);
            }
            set
            {
                string t = CellText;
                int s = Math.Min(Math.Max(0, _start - 1), t.Length);
                int len = _length < 0 ? t.Length - s : Math.Min(_length, t.Length - s);
                string text = t.Substring(0, s) + value + t.Substring(s + len);
                if (_setText != null) _setText(text); else _r.Value = text;
            }
        }

        public dynamic Caption { get => Text; set => Text = value; }

        public Font Font => _bag != null ? new Font(_bag) : Whole ? new Font(_r, "Font.") : new Font(_r, "Chars." + _start + "." + _length + ".Font.", "Font.");

        public dynamic Insert(string String)
        {
            Text = String;
            return true;
        }

        public dynamic Delete()
        {
            Text = "";
            return true;
        }
    }

    public partial class Font
    {
        private readonly string _fallback;
        internal Font(Range r, string prefix, string fallback) : this(r, prefix) { _fallback = fallback; }
    }
}
