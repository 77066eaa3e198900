// Stands in for Microsoft Excel's interop Worksheet (Office is a Windows host program that is not
// available here): a sheet of in-memory cells with formats, merges, sizes and hidden rows/columns.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public partial interface _Worksheet
    {
        string Name { get; set; }
        Range Cells { get; }
        Range UsedRange { get; }
        Range get_Range(object Cell1, object Cell2 = null);
        void Activate();
    }

    public partial class Worksheet : _Worksheet
    {
        internal readonly Dictionary<long, StubCell> _cells = new Dictionary<long, StubCell>();
        internal readonly Dictionary<int, double> _columnWidths = new Dictionary<int, double>();
        internal readonly Dictionary<int, double> _rowHeights = new Dictionary<int, double>();
        internal readonly HashSet<int> _hiddenRows = new HashSet<int>();
        internal readonly HashSet<int> _hiddenColumns = new HashSet<int>();
        internal readonly List<XlRect> _merges = new List<XlRect>();
        internal Range _selection;
        internal XlRect _activeCell = new XlRect(1, 1, 1, 1);
        private string _name;

        public const double DefaultColumnWidth = 8.43;
        public const double DefaultRowHeight = 14.25;

        public Worksheet(Workbook parent, string name)
        {
            Workbook = parent;
            _name = name;
            Visible = XlSheetVisibility.xlSheetVisible;
        }

        /// <summary>The workbook that holds the sheet (Parent in Excel).</summary>
        public Workbook Workbook { get; internal set; }
        public dynamic Parent => Workbook;
        public Application Application => Workbook?.Application;

        public string Name
        {
            get => _name;
            set
            {
                if (string.IsNullOrWhiteSpace(value) || value.Length > 31 || value.IndexOfAny(new[] { ':', '\\', '/', '?', '*', '[', ']' }) >= 0)
                    throw new System.Runtime.InteropServices.COMException("工作表名称无效: " + value);
                if (Workbook != null && Workbook.SheetList.Any(s => s != this && string.Equals(s.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new System.Runtime.InteropServices.COMException("工作表名称已存在: " + value);
                _name = value;
            }
        }

        /// <summary>
        /// Returns the current sheet name, so it follows renames, unlike Excel's CodeName, which is
        /// the sheet's fixed code-module name.
        /// </summary>
        public string CodeName => _name;
        public int Index => Workbook == null ? 1 : Workbook.SheetList.IndexOf(this) + 1;
        /// <summary>
        /// The setter accepts any value, whereas Excel refuses to hide the last visible sheet.
        /// </summary>
        public XlSheetVisibility Visible { get; set; }

        // ---- cell storage ----
        internal static long Key(int row, int col) => ((long)row << 15) | (long)col;
        internal static int KeyRow(long key) => (int)(key >> 15);
        internal static int KeyCol(long key) => (int)(key & 0x7FFF);

        internal StubCell TryGetCell(int row, int col)
        {
            StubCell c;
            return _cells.TryGetValue(Key(row, col), out c) ? c : null;
        }

        internal StubCell GetOrCreateCell(int row, int col)
        {
            long k = Key(row, col);
            StubCell c;
            if (!_cells.TryGetValue(k, out c))
            {
                c = new StubCell();
                _cells[k] = c;
            }
            return c;
        }

        internal IEnumerable<KeyValuePair<long, StubCell>> StoredCellsIn(XlRect r)
        {
            if (r.CellCount <= _cells.Count)
            {
                for (int row = r.R1; row <= r.R2; row++)
                    for (int col = r.C1; col <= r.C2; col++)
                    {
                        StubCell c = TryGetCell(row, col);
                        if (c != null) yield return new KeyValuePair<long, StubCell>(Key(row, col), c);
                    }
                yield break;
            }
            foreach (var kv in _cells.ToList())
                if (r.Contains(KeyRow(kv.Key), KeyCol(kv.Key))) yield return kv;
        }

        /// <summary>Bounding rectangle of cells holding content or formats, or null when the sheet is blank.</summary>
        internal XlRect? UsedRect()
        {
            bool any = false;
            int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
            foreach (var kv in _cells)
            {
                if (!kv.Value.HasContent && !kv.Value.HasFormatting) continue;
                int r = KeyRow(kv.Key), c = KeyCol(kv.Key);
                any = true;
                if (r < r1) r1 = r; if (r > r2) r2 = r;
                if (c < c1) c1 = c; if (c > c2) c2 = c;
            }
            foreach (var m in _merges)
            {
                any = true;
                r1 = Math.Min(r1, m.R1); c1 = Math.Min(c1, m.C1); r2 = Math.Max(r2, m.R2); c2 = Math.Max(c2, m.C2);
            }
            if (!any) return null;
            return new XlRect(r1, c1, r2, c2);
        }

        internal XlRect? MergeAt(int row, int col)
        {
            foreach (var m in _merges) if (m.Contains(row, col)) return m;
            return null;
        }

        internal Range RangeOf(XlRect r, RangeKind kind = RangeKind.Cells) => new Range(this, new List<XlRect> { r }, kind);
        internal Range RangeOf(IEnumerable<XlRect> rects, RangeKind kind = RangeKind.Cells) => new Range(this, rects.ToList(), kind);

        // ---- Excel members ----
        public Range Cells => RangeOf(new XlRect(1, 1, A1.MaxRows, A1.MaxColumns));
        public Range Rows => RangeOf(new XlRect(1, 1, A1.MaxRows, A1.MaxColumns), RangeKind.Rows);
        public Range Columns => RangeOf(new XlRect(1, 1, A1.MaxRows, A1.MaxColumns), RangeKind.Columns);

        public Range UsedRange
        {
            get
            {
                XlRect? u = UsedRect();
                return RangeOf(u ?? new XlRect(1, 1, 1, 1));
            }
        }

        private RangeAccessor _rangeAccessor;
        public RangeAccessor Range => _rangeAccessor ?? (_rangeAccessor = new RangeAccessor(ResolveRange));

        public Range get_Range(object Cell1, object Cell2 = null) => ResolveRange(Cell1, Cell2);

        internal Range ResolveRange(object cell1, object cell2)
        {
            Range a = ResolveOne(cell1);
            if (A1.IsMissing(cell2)) return a;
            Range b = ResolveOne(cell2);
            XlRect box = a._areas[0];
            foreach (XlRect r in a._areas) box = box.Union(r);
            foreach (XlRect r in b._areas) box = box.Union(r);
            return RangeOf(box);
        }

        private Range ResolveOne(object cell)
        {
            if (cell is Range r)
            {
                if (r.Worksheet != this) throw new System.Runtime.InteropServices.COMException("区域不在同一工作表。");
                return r;
            }
            string text = Convert.ToString(cell, System.Globalization.CultureInfo.InvariantCulture);
            Range parsed = ParseAddress(text);
            if (parsed == null) throw new System.Runtime.InteropServices.COMException("无效的区域地址: " + text);
            return parsed;
        }

        /// <summary>Parses an address (areas separated by commas, optional sheet names) or a defined name.</summary>
        internal Range ParseAddress(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var rects = new List<XlRect>();
            Worksheet target = this;
            foreach (string part in text.Split(','))
            {
                string sheetName, address;
                A1.SplitSheet(part.Trim(), out sheetName, out address);
                Worksheet ws = this;
                if (sheetName != null)
                {
                    ws = Workbook?.FindSheet(sheetName);
                    if (ws == null) return null;
                    target = ws;
                }
                XlRect rect;
                if (A1.TryParseArea(address, out rect))
                {
                    rects.Add(rect);
                    continue;
                }
                Range named = Workbook?.ResolveName(address.Trim(), ws);
                if (named == null) return null;
                target = named.Worksheet;
                rects.AddRange(named._areas);
            }
            return target.RangeOf(rects);
        }

        public void Activate()
        {
            if (Workbook != null)
            {
                Workbook.Activate();
                bool changed = Workbook._activeSheet != this;
                Workbook._activeSheet = this;
                if (changed) Application?.RaiseSheetActivate(this);
            }
        }

        public event DocEvents_ChangeEventHandler Change;
        public event DocEvents_SelectionChangeEventHandler SelectionChange;
        internal void RaiseChange(Range target) => Change?.Invoke(target);
        internal void RaiseSelectionChange(Range target) => SelectionChange?.Invoke(target);

        /// <summary>
        /// Replace is ignored and the sheet is only activated, while Excel with Replace false adds
        /// the sheet to the current group selection.
        /// </summary>
        public void Select(object Replace = null) => Activate();

        public void Delete()
        {
            if (Workbook == null) return;
            // Counts hidden sheets too, while Excel refuses the delete whenever this is the last
            // visible sheet.
            if (Workbook.SheetList.Count <= 1)
                throw new System.Runtime.InteropServices.COMException("工作簿至少须含有一张可视工作表。");
            int idx = Workbook.SheetList.IndexOf(this);
            Workbook.SheetList.Remove(this);
            if (Workbook._activeSheet == this)
                Workbook._activeSheet = Workbook.SheetList[Math.Max(0, Math.Min(idx, Workbook.SheetList.Count) - 1)];
            Workbook = null;
        }

        /// <summary>Copies the sheet with all its cells before or after another sheet (or into a new workbook).</summary>
        public void Copy(object Before = null, object After = null)
        {
            Workbook targetBook;
            Worksheet anchor = (Before as Worksheet) ?? (After as Worksheet);
            if (anchor != null) targetBook = anchor.Workbook;
            else if (!A1.IsMissing(Before) || !A1.IsMissing(After)) throw new System.Runtime.InteropServices.COMException("Copy 的位置必须是工作表。");
            else targetBook = Application.Workbooks.Add();
            var copy = new Worksheet(targetBook, targetBook.UniqueSheetName(Name));
            foreach (var kv in _cells) copy._cells[kv.Key] = kv.Value.Clone();
            foreach (var kv in _columnWidths) copy._columnWidths[kv.Key] = kv.Value;
            foreach (var kv in _rowHeights) copy._rowHeights[kv.Key] = kv.Value;
            copy._hiddenRows.UnionWith(_hiddenRows);
            copy._hiddenColumns.UnionWith(_hiddenColumns);
            copy._merges.AddRange(_merges);
            if (anchor == null)
            {
                targetBook.SheetList.Clear();
                targetBook.SheetList.Add(copy);
            }
            else
            {
                int i = targetBook.SheetList.IndexOf(anchor);
                targetBook.SheetList.Insert(Before is Worksheet ? i : i + 1, copy);
            }
            targetBook._activeSheet = copy;
            targetBook.Activate();
        }

        public void Move(object Before = null, object After = null)
        {
            Worksheet anchor = (Before as Worksheet) ?? (After as Worksheet);
            // With neither Before nor After given, nothing happens here, whereas Excel moves the
            // sheet into a new workbook.
            if (anchor == null || anchor == this) return;
            Workbook.SheetList.Remove(this);
            Workbook = anchor.Workbook;
            int i = Workbook.SheetList.IndexOf(anchor);
            Workbook.SheetList.Insert(!A1.IsMissing(Before) ? i : i + 1, this);
        }

        /// <summary>
        /// An empty body: no formulas are recalculated, unlike Excel.
        /// </summary>
        public void Calculate() { }

        public override string ToString() => Name;
    }

    public partial class StubCell
    {
        public StubCell Clone()
        {
            var c = new StubCell { Value = Value, Formula = Formula };
            foreach (var kv in Props) c.Props[kv.Key] = kv.Value;
            return c;
        }
    }

    /// <summary>Indexed property `Range[Cell1, Cell2]` of a Worksheet or Application.</summary>
    public partial class RangeAccessor
    {
        private readonly Func<object, object, Range> _resolve;
        public RangeAccessor(Func<object, object, Range> resolve) { _resolve = resolve; }
        public Range this[object Cell1, object Cell2 = null] => _resolve(Cell1, Cell2);
    }
}
