// Stands in for Microsoft Excel's interop Range (Office is a Windows host program that is not available
// here): a rectangular area (or areas) of a stand-in worksheet, read and written in memory. COM
// indexed properties (Range[..], Cells[r, c], Offset[..], Resize[..], Address[..]) are emulated with
// small accessor objects so that call sites written against the interop assembly compile unchanged.
// There is no calculation engine: a formula keeps its text, and only plain arithmetic gets a value
// when it is written (StubArithmetic).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Range holds a worksheet, a list of rectangles and a kind, and every read and write goes
    /// through the worksheet's stored cells. Rows and Columns reuse the same rectangles and change
    /// only how Count, single-index lookup and enumeration step through them. Writes mark the
    /// workbook unsaved, and value and formula writes also raise the application's sheet-change
    /// event. Areas larger than DenseLimit cells are read from the stored cells only, and formats
    /// are written only into the used part of the sheet.
    /// </summary>
    internal enum RangeKind { Cells, Rows, Columns }

    public partial class Range : IEnumerable
    {
        internal readonly Worksheet _ws;
        internal readonly List<XlRect> _areas;
        internal readonly RangeKind _kind;

        internal Range(Worksheet ws, List<XlRect> areas, RangeKind kind = RangeKind.Cells)
        {
            if (areas == null || areas.Count == 0) throw new ArgumentException("A range needs at least one area.");
            _ws = ws;
            _areas = areas;
            _kind = kind;
        }

        internal XlRect First => _areas[0];

        public Worksheet Worksheet => _ws;
        public dynamic Parent => _ws;
        public Application Application => _ws.Application;

        public int Row => First.R1;
        public int Column => First.C1;

        public int Count
        {
            get
            {
                switch (_kind)
                {
                    case RangeKind.Rows: return First.RowCount;
                    case RangeKind.Columns: return First.ColumnCount;
                    default: return checked((int)_areas.Sum(a => a.CellCount));
                }
            }
        }

        public dynamic CountLarge
        {
            get
            {
                switch (_kind)
                {
                    case RangeKind.Rows: return (double)First.RowCount;
                    case RangeKind.Columns: return (double)First.ColumnCount;
                    default: return (double)_areas.Sum(a => a.CellCount);
                }
            }
        }

        public Range Rows => new Range(_ws, _areas, RangeKind.Rows);
        public Range Columns => new Range(_ws, _areas, RangeKind.Columns);
        public Range Cells => new Range(_ws, _areas, RangeKind.Cells);
        public Range EntireRow => new Range(_ws, _areas.Select(a => new XlRect(a.R1, 1, a.R2, A1.MaxColumns)).ToList(), RangeKind.Rows);
        public Range EntireColumn => new Range(_ws, _areas.Select(a => new XlRect(1, a.C1, A1.MaxRows, a.C2)).ToList(), RangeKind.Columns);
        public Areas Areas => new Areas(this);

        // ---- indexers ----
        [IndexerName("_Default")]
        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get => ItemRange(RowIndex, ColumnIndex);
            set => ItemRange(RowIndex, ColumnIndex).Value = value;
        }

        public RangeItemAccessor Item => new RangeItemAccessor(this);

        internal Range ItemRange(object rowIndex, object colIndex)
        {
            XlRect f = First;
            if (A1.IsMissing(colIndex))
            {
                if (rowIndex is string s)
                {
                    Range rel = _ws.ParseAddress(s);
                    if (rel == null) throw new COMException("无效的区域地址: " + s);
                    return new Range(_ws, rel._areas.Select(a => Shift(a, f.R1 - 1, f.C1 - 1)).ToList());
                }
                long i = Convert.ToInt64(rowIndex, CultureInfo.InvariantCulture);
                switch (_kind)
                {
                    case RangeKind.Rows:
                        return new Range(_ws, new List<XlRect> { new XlRect(f.R1 + (int)i - 1, f.C1, f.R1 + (int)i - 1, f.C2) });
                    case RangeKind.Columns:
                        return new Range(_ws, new List<XlRect> { new XlRect(f.R1, f.C1 + (int)i - 1, f.R2, f.C1 + (int)i - 1) });
                    default:
                        int cols = f.ColumnCount;
                        int r = f.R1 + (int)((i - 1) / cols);
                        int c = f.C1 + (int)((i - 1) % cols);
                        return Cell(r, c);
                }
            }
            long ri = Convert.ToInt64(rowIndex, CultureInfo.InvariantCulture);
            long ci = colIndex is string letters ? A1.ColumnNumber(letters) : Convert.ToInt64(colIndex, CultureInfo.InvariantCulture);
            return Cell(f.R1 + (int)ri - 1, f.C1 + (int)ci - 1);
        }

        private Range Cell(int r, int c)
        {
            if (r < 1 || c < 1 || r > A1.MaxRows || c > A1.MaxColumns) throw new COMException("单元格超出工作表范围。");
            return new Range(_ws, new List<XlRect> { new XlRect(r, c, r, c) });
        }

        private static XlRect Shift(XlRect a, int dr, int dc)
        {
            int r1 = a.R1 + dr, r2 = a.R2 + dr, c1 = a.C1 + dc, c2 = a.C2 + dc;
            if (r1 < 1 || c1 < 1 || r2 > A1.MaxRows || c2 > A1.MaxColumns) throw new COMException("区域超出工作表范围。");
            return new XlRect(r1, c1, r2, c2);
        }

        public RangeOffsetAccessor Offset => new RangeOffsetAccessor(this);
        public Range get_Offset(object RowOffset = null, object ColumnOffset = null)
        {
            int dr = A1.IsMissing(RowOffset) ? 0 : Convert.ToInt32(RowOffset, CultureInfo.InvariantCulture);
            int dc = A1.IsMissing(ColumnOffset) ? 0 : Convert.ToInt32(ColumnOffset, CultureInfo.InvariantCulture);
            return new Range(_ws, _areas.Select(a => Shift(a, dr, dc)).ToList(), _kind);
        }

        public RangeResizeAccessor Resize => new RangeResizeAccessor(this);
        public Range get_Resize(object RowSize = null, object ColumnSize = null)
        {
            XlRect f = First;
            int rows = A1.IsMissing(RowSize) ? f.RowCount : Convert.ToInt32(RowSize, CultureInfo.InvariantCulture);
            int cols = A1.IsMissing(ColumnSize) ? f.ColumnCount : Convert.ToInt32(ColumnSize, CultureInfo.InvariantCulture);
            if (rows < 1 || cols < 1) throw new COMException("Resize 的行列数必须大于 0。");
            return new Range(_ws, new List<XlRect> { new XlRect(f.R1, f.C1, f.R1 + rows - 1, f.C1 + cols - 1) });
        }

        public RangeEndAccessor End => new RangeEndAccessor(this);

        /// <summary>Ctrl+arrow from the top-left cell: to the edge of the current block of filled cells, or the next filled cell, or the sheet edge.</summary>
        public Range get_End(XlDirection Direction)
        {
            int r = First.R1, c = First.C1;
            int dr = 0, dc = 0;
            switch (Direction)
            {
                case XlDirection.xlUp: dr = -1; break;
                case XlDirection.xlDown: dr = 1; break;
                case XlDirection.xlToLeft: dc = -1; break;
                default: dc = 1; break;
            }
            bool vertical = dr != 0;
            int step = vertical ? dr : dc;
            int pos = vertical ? r : c;
            int max = vertical ? A1.MaxRows : A1.MaxColumns;
            // Filled positions along the line, sorted.
            var filled = new SortedSet<int>(_ws._cells.Where(kv => kv.Value.HasContent &&
                (vertical ? Worksheet.KeyCol(kv.Key) == c : Worksheet.KeyRow(kv.Key) == r))
                .Select(kv => vertical ? Worksheet.KeyRow(kv.Key) : Worksheet.KeyCol(kv.Key)));
            Func<int, bool> has = p => filled.Contains(p);
            int next = pos + step;
            if (next < 1 || next > max) return Cell(r, c);
            if (has(pos) && has(next))
            {
                while (next + step >= 1 && next + step <= max && has(next + step)) next += step;
                pos = next;
            }
            else
            {
                IEnumerable<int> ahead = step > 0 ? filled.Where(p => p > pos) : filled.Where(p => p < pos).Reverse();
                int found = ahead.DefaultIfEmpty(step > 0 ? max : 1).First();
                pos = found;
            }
            return vertical ? Cell(pos, c) : Cell(r, pos);
        }

        // ---- address ----
        public RangeAddress Address => new RangeAddress(this);

        /// <summary>
        /// RelativeTo is accepted but ignored in this stub, so relative R1C1 addresses are not
        /// measured from another cell, unlike Excel, which uses RelativeTo as the reference cell
        /// for relative R1C1 references.
        /// </summary>
        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null,
            XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            bool ra = A1.IsMissing(RowAbsolute) || Convert.ToBoolean(RowAbsolute, CultureInfo.InvariantCulture);
            bool ca = A1.IsMissing(ColumnAbsolute) || Convert.ToBoolean(ColumnAbsolute, CultureInfo.InvariantCulture);
            bool r1c1 = ReferenceStyle == XlReferenceStyle.xlR1C1;
            string text = string.Join(",", _areas.Select(a => A1.Address(a, ra, ca, r1c1)));
            if (!A1.IsMissing(External) && Convert.ToBoolean(External, CultureInfo.InvariantCulture))
            {
                string book = _ws.Workbook?.Name ?? "";
                text = "[" + book + "]" + _ws.Name + "!" + text;
                if (_ws.Name.IndexOfAny(new[] { ' ', '-', '(', ')' }) >= 0) text = "'[" + book + "]" + _ws.Name + "'!" + string.Join(",", _areas.Select(a => A1.Address(a, ra, ca, r1c1)));
            }
            return text;
        }

        /// <summary>
        /// This stub takes no arguments and returns the same text as Address, unlike Excel, whose
        /// AddressLocal takes the same parameters as Address and gives the address in the user's
        /// language.
        /// </summary>
        public string AddressLocal => get_Address();

        // ---- enumeration ----
        internal IEnumerable<(int r, int c)> Positions()
        {
            foreach (XlRect a in _areas)
                for (int r = a.R1; r <= a.R2; r++)
                    for (int c = a.C1; c <= a.C2; c++)
                        yield return (r, c);
        }

        public IEnumerator GetEnumerator()
        {
            switch (_kind)
            {
                case RangeKind.Rows:
                    foreach (XlRect a in _areas)
                        for (int r = a.R1; r <= a.R2; r++)
                            yield return new Range(_ws, new List<XlRect> { new XlRect(r, a.C1, r, a.C2) });
                    break;
                case RangeKind.Columns:
                    foreach (XlRect a in _areas)
                        for (int c = a.C1; c <= a.C2; c++)
                            yield return new Range(_ws, new List<XlRect> { new XlRect(a.R1, c, a.R2, c) });
                    break;
                default:
                    foreach (var p in Positions())
                        yield return Cell(p.r, p.c);
                    break;
            }
        }

        // ---- generic per-cell properties ----
        private const long DenseLimit = 200000;

        /// <summary>Value of a per-cell property: the common value, or DBNull when the cells differ (as Excel's mixed state).</summary>
        internal object GetProp(string key)
        {
            object def = StubCell.DefaultOf(key);
            bool any = false;
            object result = null;
            foreach (object v in PropValues(key, def))
            {
                if (!any) { result = v; any = true; }
                else if (!Equals(result, v)) return DBNull.Value;
            }
            return any ? result : def;
        }

        private IEnumerable<object> PropValues(string key, object def)
        {
            foreach (XlRect a in _areas)
            {
                if (a.CellCount <= DenseLimit)
                {
                    for (int r = a.R1; r <= a.R2; r++)
                        for (int c = a.C1; c <= a.C2; c++)
                        {
                            StubCell cell = _ws.TryGetCell(r, c);
                            yield return cell == null ? def : cell.GetProp(key);
                        }
                }
                else
                {
                    long stored = 0;
                    foreach (var kv in _ws.StoredCellsIn(a))
                    {
                        stored++;
                        yield return kv.Value.GetProp(key);
                    }
                    if (stored < a.CellCount) yield return def;
                }
            }
        }

        /// <summary>Rectangles to write a format into: huge areas (whole rows/columns) are cut to the used part of the sheet.</summary>
        internal IEnumerable<XlRect> WritableAreas()
        {
            // Areas over DenseLimit cells, such as whole rows or columns, are cut to the used
            // range here, so cells filled later outside that range stay unformatted, unlike Excel,
            // which applies the format to the whole area.
            XlRect? used = _ws.UsedRect();
            foreach (XlRect a in _areas)
            {
                if (a.CellCount <= DenseLimit) { yield return a; continue; }
                int r2 = Math.Max(a.R1, used.HasValue ? Math.Min(a.R2, used.Value.R2) : a.R1);
                int c2 = Math.Max(a.C1, used.HasValue ? Math.Min(a.C2, used.Value.C2) : a.C1);
                yield return new XlRect(a.R1, a.C1, r2, c2);
            }
        }

        internal void SetProp(string key, object value)
        {
            object v = StubCell.NormalizeProp(key, value);
            foreach (XlRect a in WritableAreas())
                for (int r = a.R1; r <= a.R2; r++)
                    for (int c = a.C1; c <= a.C2; c++)
                    {
                        StubCell cell = _ws.GetOrCreateCell(r, c);
                        if (v == null) cell.Props.Remove(key); else cell.Props[key] = v;
                    }
            MarkDirty();
        }

        internal void MarkDirty()
        {
            if (_ws.Workbook != null) _ws.Workbook.Saved = false;
        }

        // ---- values ----
        internal object CellValue(int r, int c, bool value2)
        {
            StubCell cell = _ws.TryGetCell(r, c);
            if (cell == null) return null;
            object v = cell.Value;
            if (value2)
            {
                if (v is DateTime d) return d.ToOADate();
                return v;
            }
            // Only date formats change the type read back in this stub, so a currency-formatted
            // number stays a double, unlike Excel's Value, which returns such a cell as a Currency
            // value.
            if (v is double dbl && StubNumberFormat.IsDateFormat(cell.GetProp("NumberFormat") as string))
            {
                try { return DateTime.FromOADate(dbl); } catch { return v; }
            }
            return v;
        }

        internal void SetCellValue(int r, int c, object v)
        {
            if (v is System.Reflection.Missing) v = null;
            StubCell cell = _ws.GetOrCreateCell(r, c);
            if (v is string s)
            {
                if (s.Length > 1 && s[0] == '=')
                {
                    cell.Formula = s;
                    cell.Value = NormalizeValue(_ws.Application?.FormulaValue?.Invoke(_ws, r, c, s)) ?? StubArithmetic.TryValue(s.Substring(1), _ws);
                    return;
                }
                cell.Formula = null;
                if (s.Length > 0 && s[0] == '\'') { cell.Value = s.Length == 1 ? null : s.Substring(1); return; } // Excel: a leading apostrophe keeps the rest as text and is not part of the value
                string nf = cell.GetProp("NumberFormat") as string;
                double num;
                // Only plain invariant-culture numbers become doubles in this stub, so text such
                // as a date or a percentage is stored as a string, unlike Excel, which converts
                // such text to a number when it is written.
                if (nf != "@" && s.Length > 0 && s.Trim() == s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out num))
                    cell.Value = num;
                else
                    cell.Value = s.Length == 0 ? null : s;
                return;
            }
            cell.Formula = null;
            cell.Value = NormalizeValue(v);
        }

        internal static object NormalizeValue(object v)
        {
            if (v == null || v is DBNull) return null;
            if (v is bool || v is DateTime || v is double || v is string) return v;
            if (v is Enum) return Convert.ToDouble(Convert.ToInt64(v, CultureInfo.InvariantCulture));
            if (v is IConvertible conv)
            {
                switch (conv.GetTypeCode())
                {
                    case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
                    case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                    case TypeCode.Single: case TypeCode.Decimal:
                        return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    case TypeCode.Char:
                        return v.ToString();
                }
            }
            return v;
        }

        private object ReadMatrix(Func<int, int, object> read)
        {
            XlRect f = First;
            if (f.CellCount == 1) return read(f.R1, f.C1);
            var arr = (object[,])Array.CreateInstance(typeof(object), new[] { f.RowCount, f.ColumnCount }, new[] { 1, 1 });
            for (int r = f.R1; r <= f.R2; r++)
                for (int c = f.C1; c <= f.C2; c++)
                    arr[r - f.R1 + 1, c - f.C1 + 1] = read(r, c);
            return arr;
        }

        private void WriteMatrix(object value, Action<int, int, object> write)
        {
            if (value is Array arr && !(value is string))
            {
                foreach (XlRect a in _areas)
                {
                    if (arr.Rank == 2)
                    {
                        int lr = arr.GetLowerBound(0), lc = arr.GetLowerBound(1);
                        int rows = Math.Min(a.RowCount, arr.GetLength(0)), cols = Math.Min(a.ColumnCount, arr.GetLength(1));
                        for (int i = 0; i < rows; i++)
                            for (int j = 0; j < cols; j++)
                                write(a.R1 + i, a.C1 + j, arr.GetValue(lr + i, lc + j));
                    }
                    else
                    {
                        int l = arr.GetLowerBound(0);
                        int cols = Math.Min(a.ColumnCount, arr.GetLength(0));
                        for (int r = a.R1; r <= a.R2; r++)
                            for (int j = 0; j < cols; j++)
                                write(r, a.C1 + j, arr.GetValue(l + j));
                    }
                }
            }
            else
            {
                foreach (XlRect a in WritableAreas())
                    for (int r = a.R1; r <= a.R2; r++)
                        for (int c = a.C1; c <= a.C2; c++)
                            write(r, c, value);
            }
            MarkDirty();
            _ws.Application?.RaiseSheetChange(_ws, this);
        }

        /// <summary>Value of the first area: a scalar for one cell, else object[,] with lower bounds 1.</summary>
        public dynamic Value
        {
            get => ReadMatrix((r, c) => CellValue(r, c, false));
            set => WriteMatrix((object)value, SetCellValue);
        }

        /// <summary>
        /// RangeValueDataType is ignored in this stub, and the plain Value is returned, unlike
        /// Excel, which can return other forms of the data for some values of this argument.
        /// </summary>
        public dynamic get_Value(object RangeValueDataType = null) => Value;
        public void set_Value(object RangeValueDataType, object value) => Value = value;

        public dynamic Value2
        {
            get => ReadMatrix((r, c) => CellValue(r, c, true));
            set => WriteMatrix((object)value, SetCellValue);
        }

        public dynamic Formula
        {
            get => ReadMatrix(FormulaText);
            set => WriteFormula((object)value);
        }

        public dynamic FormulaLocal
        {
            // This stub reads and writes the same text as Formula, unlike Excel, which translates
            // function names and separators to the user's language in FormulaLocal.
            get => Formula;
            set => Formula = value;
        }

        internal string FormulaText(int r, int c)
        {
            StubCell cell = _ws.TryGetCell(r, c);
            if (cell == null) return "";
            if (cell.Formula != null) return cell.Formula;
            object v = cell.Value;
            if (v == null) return "";
            if (v is DateTime d) return d.ToString("yyyy/M/d", CultureInfo.InvariantCulture);
            if (v is bool b) return b ? "TRUE" : "FALSE";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private void WriteFormula(object value)
        {
            if (value is Array || !(value is string))
            {
                WriteMatrix(value, SetCellValue);
                return;
            }
            string f = (string)value;
            XlRect first = First;
            foreach (XlRect a in WritableAreas())
                for (int r = a.R1; r <= a.R2; r++)
                    for (int c = a.C1; c <= a.C2; c++)
                        SetCellValue(r, c, StubFormula.ShiftRelative(f, r - first.R1, c - first.C1));
            MarkDirty();
            _ws.Application?.RaiseSheetChange(_ws, this);
        }

        public dynamic HasFormula
        {
            get
            {
                bool any = false, all = true;
                foreach (var p in Positions())
                {
                    bool h = _ws.TryGetCell(p.r, p.c)?.Formula != null;
                    any |= h; all &= h;
                }
                if (all) return true;
                if (!any) return false;
                return DBNull.Value;
            }
        }

        /// <summary>Displayed text of the cell(s): the common text, or DBNull when cells differ.</summary>
        public dynamic Text
        {
            get
            {
                string text = null;
                // This stub compares only the first DenseLimit cells and never shows "####",
                // unlike Excel, whose Text shows "####" when a number does not fit the column
                // width.
                foreach (var p in Positions().Take((int)Math.Min(DenseLimit, long.MaxValue)))
                {
                    string t = CellText(p.r, p.c);
                    if (text == null) text = t;
                    else if (text != t) return DBNull.Value;
                }
                return text ?? "";
            }
        }

        internal string CellText(int r, int c)
        {
            StubCell cell = _ws.TryGetCell(r, c);
            if (cell == null || cell.Value == null) return "";
            return StubNumberFormat.Format(cell.Value, cell.GetProp("NumberFormat") as string);
        }

        // ---- formats ----
        public dynamic NumberFormat { get => GetProp("NumberFormat"); set => SetNumberFormats(value); }
        /// <summary>
        /// This stub neither translates the format code nor runs the write through SetNumberFormats
        /// as NumberFormat does, unlike Excel, which reads and writes NumberFormatLocal in the
        /// user's language.
        /// </summary>
        public dynamic NumberFormatLocal { get => GetProp("NumberFormat"); set => SetProp("NumberFormat", value); }
        public dynamic HorizontalAlignment { get => GetProp("HorizontalAlignment"); set => SetProp("HorizontalAlignment", value); }
        public dynamic VerticalAlignment { get => GetProp("VerticalAlignment"); set => SetProp("VerticalAlignment", value); }
        public dynamic WrapText { get => GetProp("WrapText"); set => SetProp("WrapText", value); }
        public dynamic ShrinkToFit { get => GetProp("ShrinkToFit"); set => SetProp("ShrinkToFit", value); }
        public dynamic IndentLevel { get => GetProp("IndentLevel"); set => SetProp("IndentLevel", value); }
        public dynamic Orientation { get => GetProp("Orientation"); set => SetProp("Orientation", value); }
        public dynamic Locked { get => GetProp("Locked"); set => SetProp("Locked", value); }
        public dynamic FormulaHidden { get => GetProp("FormulaHidden"); set => SetProp("FormulaHidden", value); }

        public Font Font => new Font(this, "Font.");
        public Interior Interior => new Interior(this);
        public Borders Borders => new Borders(this);

        // ---- merge ----
        public dynamic MergeCells
        {
            get
            {
                long total = 0, covered = 0;
                foreach (XlRect a in _areas)
                {
                    total += a.CellCount;
                    foreach (XlRect m in _ws._merges)
                    {
                        XlRect? x = a.Intersect(m);
                        if (x.HasValue) covered += x.Value.CellCount;
                    }
                }
                if (covered == 0) return false;
                if (covered == total) return true;
                return DBNull.Value;
            }
            set
            {
                if (Convert.ToBoolean((object)value, CultureInfo.InvariantCulture)) Merge(); else UnMerge();
            }
        }

        public Range MergeArea
        {
            get
            {
                XlRect f = First;
                XlRect? m = _ws.MergeAt(f.R1, f.C1);
                if (m.HasValue && (f.CellCount == 1 || m.Value.Contains(f))) return _ws.RangeOf(m.Value);
                return this;
            }
        }

        public void Merge(object Across = null)
        {
            bool across = !A1.IsMissing(Across) && Convert.ToBoolean(Across, CultureInfo.InvariantCulture);
            foreach (XlRect a in _areas)
            {
                IEnumerable<XlRect> parts = across
                    ? Enumerable.Range(a.R1, a.RowCount).Select(r => new XlRect(r, a.C1, r, a.C2))
                    : new[] { a };
                foreach (XlRect p in parts)
                {
                    XlRect target = p;
                    foreach (XlRect m in _ws._merges.Where(m => m.Overlaps(p)).ToList())
                    {
                        target = target.Union(m);
                        _ws._merges.Remove(m);
                    }
                    if (target.CellCount <= 1) continue;
                    // Excel keeps only the upper-left value of the merged block.
                    foreach (var kv in _ws.StoredCellsIn(target).ToList())
                    {
                        if (Worksheet.KeyRow(kv.Key) == target.R1 && Worksheet.KeyCol(kv.Key) == target.C1) continue;
                        kv.Value.Value = null;
                        kv.Value.Formula = null;
                    }
                    _ws._merges.Add(target);
                }
            }
            MarkDirty();
        }

        public void UnMerge()
        {
            _ws._merges.RemoveAll(m => _areas.Any(a => a.Overlaps(m)));
            MarkDirty();
        }

        // ---- rows and columns ----
        private bool ActsOnColumns => _kind == RangeKind.Columns || (_kind == RangeKind.Cells && First.IsEntireColumns && !First.IsEntireRows);

        public dynamic Hidden
        {
            get
            {
                long total = 0, hidden = 0;
                foreach (XlRect a in _areas)
                {
                    if (ActsOnColumns)
                    {
                        total += a.ColumnCount;
                        hidden += _ws._hiddenColumns.Count(c => c >= a.C1 && c <= a.C2);
                    }
                    else
                    {
                        total += a.RowCount;
                        hidden += _ws._hiddenRows.Count(r => r >= a.R1 && r <= a.R2);
                    }
                }
                if (hidden == 0) return false;
                if (hidden == total) return true;
                return DBNull.Value;
            }
            set
            {
                bool h = Convert.ToBoolean((object)value, CultureInfo.InvariantCulture);
                foreach (XlRect a in _areas)
                {
                    // In this stub, a range that is not whole columns hides or shows its rows,
                    // unlike Excel, which raises an error when Hidden is set on a range that is
                    // not whole rows or whole columns.
                    if (ActsOnColumns)
                        for (int c = a.C1; c <= a.C2; c++) { if (h) _ws._hiddenColumns.Add(c); else _ws._hiddenColumns.Remove(c); }
                    else
                        for (int r = a.R1; r <= a.R2; r++) { if (h) _ws._hiddenRows.Add(r); else _ws._hiddenRows.Remove(r); }
                }
                MarkDirty();
            }
        }

        internal double ColumnWidthOf(int c)
        {
            if (_ws._hiddenColumns.Contains(c)) return 0;
            double w;
            return _ws._columnWidths.TryGetValue(c, out w) ? w : Worksheet.DefaultColumnWidth;
        }

        internal double RowHeightOf(int r)
        {
            if (_ws._hiddenRows.Contains(r)) return 0;
            double h;
            return _ws._rowHeights.TryGetValue(r, out h) ? h : Worksheet.DefaultRowHeight;
        }

        public dynamic ColumnWidth
        {
            get
            {
                object result = null;
                foreach (XlRect a in _areas)
                    for (int c = a.C1; c <= a.C2; c++)
                    {
                        double w = ColumnWidthOf(c);
                        if (result == null) result = w;
                        else if (!result.Equals(w)) return DBNull.Value;
                    }
                return result;
            }
            set
            {
                double w = Convert.ToDouble((object)value, CultureInfo.InvariantCulture);
                if (w < 0 || w > 255) throw new COMException("列宽必须在 0 到 255 之间。");
                foreach (XlRect a in _areas)
                    for (int c = a.C1; c <= a.C2; c++) _ws._columnWidths[c] = w;
                MarkDirty();
            }
        }

        public dynamic RowHeight
        {
            get
            {
                object result = null;
                foreach (XlRect a in _areas)
                {
                    if (a.RowCount > DenseLimit)
                    {
                        bool uniform = _ws._rowHeights.Count == 0 && _ws._hiddenRows.Count == 0;
                        if (!uniform) return DBNull.Value;
                        if (result == null) result = Worksheet.DefaultRowHeight;
                        continue;
                    }
                    for (int r = a.R1; r <= a.R2; r++)
                    {
                        double h = RowHeightOf(r);
                        if (result == null) result = h;
                        else if (!result.Equals(h)) return DBNull.Value;
                    }
                }
                return result;
            }
            set
            {
                double h = Convert.ToDouble((object)value, CultureInfo.InvariantCulture);
                if (h < 0 || h > 409) throw new COMException("行高必须在 0 到 409 之间。");
                foreach (XlRect a in _areas)
                    for (int r = a.R1; r <= a.R2; r++) _ws._rowHeights[r] = h;
                MarkDirty();
            }
        }

        /// <summary>Column width in characters to points (Excel's default font: 7 px per character + 5 px padding, 0.75 pt per px).</summary>
        internal static double WidthToPoints(double chars) => chars <= 0 ? 0 : Math.Round((chars * 7 + 5) * 0.75, 2);

        public dynamic Width => Enumerable.Range(First.C1, First.ColumnCount).Sum(c => WidthToPoints(ColumnWidthOf(c)));
        public dynamic Height => First.RowCount > DenseLimit ? First.RowCount * Worksheet.DefaultRowHeight : Enumerable.Range(First.R1, First.RowCount).Sum(r => RowHeightOf(r));
        public dynamic Left => Enumerable.Range(1, First.C1 - 1).Sum(c => WidthToPoints(ColumnWidthOf(c)));
        public dynamic Top => Enumerable.Range(1, First.R1 - 1).Sum(r => RowHeightOf(r));

        /// <summary>Fits column widths to the longest text (CJK characters count double) and row heights to the font size and line count.</summary>
        public dynamic AutoFit()
        {
            bool rows = _kind == RangeKind.Rows || (_kind == RangeKind.Cells && First.IsEntireRows && !First.IsEntireColumns);
            foreach (XlRect a in _areas)
            {
                var stored = _ws.StoredCellsIn(a).ToList();
                if (rows)
                {
                    foreach (var g in stored.GroupBy(kv => Worksheet.KeyRow(kv.Key)))
                    {
                        double best = 0;
                        foreach (var kv in g)
                        {
                            int r = Worksheet.KeyRow(kv.Key), c = Worksheet.KeyCol(kv.Key);
                            if (_ws.MergeAt(r, c).HasValue) continue;
                            string text = CellText(r, c);
                            if (text.Length == 0) continue;
                            double size = Convert.ToDouble(kv.Value.GetProp("Font.Size"), CultureInfo.InvariantCulture);
                            int lines = text.Split('\n').Length;
                            if (Equals(kv.Value.GetProp("WrapText"), true))
                            {
                                double width = ColumnWidthOf(c);
                                if (width > 0) lines = Math.Max(lines, (int)Math.Ceiling(StubNumberFormat.TextWidth(text) * size / 11.0 / width));
                            }
                            best = Math.Max(best, Math.Round(size * 1.3, 2) * lines);
                        }
                        _ws._rowHeights[g.Key] = best > 0 ? Math.Min(409, Math.Max(best, Worksheet.DefaultRowHeight)) : Worksheet.DefaultRowHeight;
                    }
                }
                else
                {
                    foreach (var g in stored.GroupBy(kv => Worksheet.KeyCol(kv.Key)))
                    {
                        double best = 0;
                        foreach (var kv in g)
                        {
                            int r = Worksheet.KeyRow(kv.Key), c = Worksheet.KeyCol(kv.Key);
                            if (_ws.MergeAt(r, c).HasValue) continue;
                            string text = CellText(r, c);
                            if (text.Length == 0) continue;
                            double size = Convert.ToDouble(kv.Value.GetProp("Font.Size"), CultureInfo.InvariantCulture);
                            double longest = text.Split('\n').Max(line => StubNumberFormat.TextWidth(line));
                            best = Math.Max(best, longest * size / 11.0 + 1);
                        }
                        if (best > 0) _ws._columnWidths[g.Key] = Math.Min(255, Math.Round(best, 2));
                    }
                }
            }
            MarkDirty();
            return true;
        }

        // ---- special cells ----
        /// <summary>Visible, constant, formula, blank and last cells like Excel; one cell searches the whole used range. Throws when nothing is found.</summary>
        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            List<XlRect> scope = _areas;
            XlRect? used = _ws.UsedRect();
            if (Type == XlCellType.xlCellTypeLastCell)
                return _ws.RangeOf(used.HasValue ? new XlRect(used.Value.R2, used.Value.C2, used.Value.R2, used.Value.C2) : new XlRect(1, 1, 1, 1));
            if (_areas.Count == 1 && First.CellCount == 1)
                scope = new List<XlRect> { used ?? new XlRect(1, 1, 1, 1) };

            int valueMask = A1.IsMissing(Value) ? 1 | 2 | 4 | 16 : Convert.ToInt32(Value, CultureInfo.InvariantCulture);
            var hits = new HashSet<long>();
            foreach (XlRect a0 in scope)
            {
                if (Type == XlCellType.xlCellTypeVisible) continue;
                XlRect a = a0;
                if (used.HasValue)
                {
                    XlRect? clipped = a0.Intersect(used.Value);
                    if (!clipped.HasValue) continue;
                    a = clipped.Value;
                }
                else continue;
                if (Type == XlCellType.xlCellTypeBlanks)
                {
                    for (int r = a.R1; r <= a.R2; r++)
                        for (int c = a.C1; c <= a.C2; c++)
                        {
                            StubCell cell = _ws.TryGetCell(r, c);
                            if (cell == null || !cell.HasContent) hits.Add(Worksheet.Key(r, c));
                        }
                    continue;
                }
                foreach (var kv in _ws.StoredCellsIn(a))
                {
                    StubCell cell = kv.Value;
                    bool match;
                    switch (Type)
                    {
                        case XlCellType.xlCellTypeConstants:
                            match = cell.Formula == null && cell.Value != null && (ValueClass(cell.Value) & valueMask) != 0;
                            break;
                        case XlCellType.xlCellTypeFormulas:
                            match = cell.Formula != null && (A1.IsMissing(Value) || (ValueClass(cell.Value) & valueMask) != 0);
                            break;
                        case XlCellType.xlCellTypeComments:
                            match = cell.Props.ContainsKey("Comment");
                            break;
                        case XlCellType.xlCellTypeAllValidation:
                        // The Same variants match every cell that has a rule in this stub, unlike
                        // Excel, which keeps only cells whose rule is the same as the active
                        // cell's.
                        case XlCellType.xlCellTypeSameValidation:
                            match = cell.Props.ContainsKey("Validation");
                            break;
                        case XlCellType.xlCellTypeAllFormatConditions:
                        case XlCellType.xlCellTypeSameFormatConditions:
                            match = cell.Props.ContainsKey("FormatConditions");
                            break;
                        default:
                            match = false;
                            break;
                    }
                    if (match) hits.Add(kv.Key);
                }
            }
            if (Type == XlCellType.xlCellTypeVisible)
            {
                var parts = scope.SelectMany(VisibleParts).ToList();
                if (parts.Count == 0) throw new COMException("没有找到单元格。");
                return _ws.RangeOf(parts);
            }
            if (hits.Count == 0) throw new COMException("没有找到单元格。");
            return _ws.RangeOf(RectsOf(hits));
        }

        private static int ValueClass(object v)
        {
            if (v == null) return 0;
            if (v is bool) return 4;
            if (v is string) return 2;
            if (v is int err && err < 0) return 16;
            return 1;
        }

        /// <summary>Splits an area into rectangles of visible rows × visible columns.</summary>
        internal IEnumerable<XlRect> VisibleParts(XlRect a)
        {
            List<(int, int)> rowRuns = Runs(a.R1, a.R2, _ws._hiddenRows);
            List<(int, int)> colRuns = Runs(a.C1, a.C2, _ws._hiddenColumns);
            foreach (var rr in rowRuns)
                foreach (var cr in colRuns)
                    yield return new XlRect(rr.Item1, cr.Item1, rr.Item2, cr.Item2);
        }

        private static List<(int, int)> Runs(int from, int to, HashSet<int> hidden)
        {
            var runs = new List<(int, int)>();
            var cuts = hidden.Where(h => h >= from && h <= to).OrderBy(h => h).ToList();
            int start = from;
            foreach (int h in cuts)
            {
                if (h > start) runs.Add((start, h - 1));
                start = h + 1;
            }
            if (start <= to) runs.Add((start, to));
            return runs;
        }

        /// <summary>Groups single cells into rectangles: runs along each row, joined down where the runs match.</summary>
        internal static List<XlRect> RectsOf(IEnumerable<long> keys)
        {
            var byRow = keys.GroupBy(Worksheet.KeyRow).OrderBy(g => g.Key);
            var open = new List<XlRect>();
            var done = new List<XlRect>();
            foreach (var g in byRow)
            {
                int r = g.Key;
                var cols = g.Select(Worksheet.KeyCol).OrderBy(c => c).ToList();
                var runs = new List<(int, int)>();
                int s = cols[0], p = cols[0];
                foreach (int c in cols.Skip(1))
                {
                    if (c == p + 1) { p = c; continue; }
                    runs.Add((s, p)); s = p = c;
                }
                runs.Add((s, p));
                var next = new List<XlRect>();
                foreach (var run in runs)
                {
                    int idx = open.FindIndex(o => o.R2 == r - 1 && o.C1 == run.Item1 && o.C2 == run.Item2);
                    if (idx >= 0) { XlRect o = open[idx]; open.RemoveAt(idx); next.Add(new XlRect(o.R1, o.C1, r, o.C2)); }
                    else next.Add(new XlRect(r, run.Item1, r, run.Item2));
                }
                done.AddRange(open);
                open = next;
            }
            done.AddRange(open);
            return done.OrderBy(x => x.R1).ThenBy(x => x.C1).ToList();
        }

        // ---- selection ----
        public dynamic Select()
        {
            _ws.Activate();
            _ws._selectedObject = null;
            _ws._selection = new Range(_ws, _areas);
            _ws._activeCell = new XlRect(First.R1, First.C1, First.R1, First.C1);
            _ws.Application?.RaiseSheetSelectionChange(_ws, this);
            return true;
        }

        public dynamic Activate()
        {
            Range sel = _ws._selection;
            bool inside = sel != null && First.CellCount == 1 && sel._areas.Any(a => a.Contains(First));
            if (!inside) return Select();
            _ws.Activate();
            _ws._activeCell = new XlRect(First.R1, First.C1, First.R1, First.C1);
            return true;
        }

        // ---- clearing ----
        public dynamic Clear()
        {
            // This stub raises no sheet-change event for Clear, unlike ClearContents, whereas
            // Excel raises its Change event for both.
            foreach (XlRect a in _areas)
                foreach (var kv in _ws.StoredCellsIn(a).ToList()) _ws._cells.Remove(kv.Key);
            UnMerge();
            MarkDirty();
            return true;
        }

        public dynamic ClearContents()
        {
            foreach (XlRect a in _areas)
                foreach (var kv in _ws.StoredCellsIn(a).ToList())
                {
                    kv.Value.Value = null;
                    kv.Value.Formula = null;
                }
            MarkDirty();
            _ws.Application?.RaiseSheetChange(_ws, this);
            return true;
        }

        public dynamic ClearFormats()
        {
            foreach (XlRect a in _areas)
                foreach (var kv in _ws.StoredCellsIn(a).ToList())
                    foreach (string key in kv.Value.Props.Keys.Where(k => k != "Comment" && k != "Validation" && k != "Hyperlink").ToList())
                        kv.Value.Props.Remove(key);
            MarkDirty();
            return true;
        }

        /// <summary>
        /// This stub returns the relative A1 address, unlike the real COM object, whose ToString
        /// gives only its type name.
        /// </summary>
        public override string ToString() => get_Address(false, false);
    }

    /// <summary>Indexed property `Item[RowIndex, ColumnIndex]` of a Range.</summary>
    public partial class RangeItemAccessor
    {
        private readonly Range _r;
        internal RangeItemAccessor(Range r) { _r = r; }
        [IndexerName("_Default")]
        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get => _r.ItemRange(RowIndex, ColumnIndex);
            set => _r.ItemRange(RowIndex, ColumnIndex).Value = value;
        }
    }

    /// <summary>Indexed property `Offset[RowOffset, ColumnOffset]` of a Range.</summary>
    public partial class RangeOffsetAccessor
    {
        private readonly Range _r;
        internal RangeOffsetAccessor(Range r) { _r = r; }
        [IndexerName("_Default")]
        public Range this[object RowOffset = null, object ColumnOffset = null] => _r.get_Offset(RowOffset, ColumnOffset);
    }

    /// <summary>Indexed property `Resize[RowSize, ColumnSize]` of a Range.</summary>
    public partial class RangeResizeAccessor
    {
        private readonly Range _r;
        internal RangeResizeAccessor(Range r) { _r = r; }
        [IndexerName("_Default")]
        public Range this[object RowSize = null, object ColumnSize = null] => _r.get_Resize(RowSize, ColumnSize);
    }

    /// <summary>Indexed property `End[Direction]` of a Range.</summary>
    public partial class RangeEndAccessor
    {
        private readonly Range _r;
        internal RangeEndAccessor(Range r) { _r = r; }
        [IndexerName("_Default")]
        public Range this[XlDirection Direction] => _r.get_End(Direction);
    }

    /// <summary>Indexed property `Address[RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo]`; reads as the plain address string.</summary>
    public partial class RangeAddress
    {
        private readonly Range _r;
        internal RangeAddress(Range r) { _r = r; }

        [IndexerName("_Default")]
        public string this[object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1,
            object External = null, object RelativeTo = null]
            => _r.get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo);

        public override string ToString() => _r.get_Address();
        public static implicit operator string(RangeAddress a) => a?.ToString();
        public static bool operator ==(RangeAddress a, RangeAddress b) => (string)a == (string)b;
        public static bool operator !=(RangeAddress a, RangeAddress b) => (string)a != (string)b;
        public static bool operator ==(RangeAddress a, string b) => (string)a == b;
        public static bool operator !=(RangeAddress a, string b) => (string)a != b;
        public static bool operator ==(string a, RangeAddress b) => a == (string)b;
        public static bool operator !=(string a, RangeAddress b) => a != (string)b;
        public override bool Equals(object obj) => obj is RangeAddress o ? (string)this == (string)o : obj is string s && (string)this == s;
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public partial class Areas : IEnumerable
    {
        private readonly Range _r;
        internal Areas(Range r) { _r = r; }
        public int Count => _r._areas.Count;
        [IndexerName("_Default")]
        public Range this[int Index]
        {
            get
            {
                if (Index < 1 || Index > _r._areas.Count) throw new COMException("下标越界。");
                return new Range(_r._ws, new List<XlRect> { _r._areas[Index - 1] });
            }
        }
        public Range get_Item(int Index) => this[Index];
        public IEnumerator GetEnumerator()
        {
            for (int i = 1; i <= Count; i++) yield return this[i];
        }
    }
}
