// Stands in for Microsoft Excel's interop data commands (Office is a Windows host program that is not
// available here): sort, remove duplicates, replace, auto filter and a few cell options on stand-in cells.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Range
    {
        public dynamic AddIndent { get => GetProp("AddIndent") ?? false; set => SetProp("AddIndent", value); }
        public dynamic ReadingOrder { get => GetProp("ReadingOrder") ?? -5002; set => SetProp("ReadingOrder", value); }

        /// <summary>Writes the formula into every cell (the stand-in keeps no array link between them).</summary>
        public dynamic FormulaArray
        {
            get => Formula;
            set
            {
                string f = Convert.ToString((object)value, CultureInfo.InvariantCulture);
                foreach (XlRect a in WritableAreas())
                    for (int r = a.R1; r <= a.R2; r++)
                        for (int c = a.C1; c <= a.C2; c++)
                        {
                            StubCell cell = _ws.GetOrCreateCell(r, c);
                            cell.Formula = f;
                            cell.Value = null;
                        }
                MarkDirty();
            }
        }

        /// <summary>Draws the outline of the range (top, bottom, left, right edges) with the given line.</summary>
        public dynamic BorderAround(object LineStyle = null, XlBorderWeight Weight = XlBorderWeight.xlThin,
            XlColorIndex ColorIndex = XlColorIndex.xlColorIndexAutomatic, object Color = null, object ThemeColor = null)
        {
            foreach (XlBordersIndex edge in new[] { XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeRight })
            {
                Border b = Borders[edge];
                object style = A1.IsMissing(LineStyle) ? (int)XlLineStyle.xlContinuous : LineStyle;
                b.LineStyle = style;
                if (Convert.ToInt32(style, CultureInfo.InvariantCulture) == (int)XlLineStyle.xlLineStyleNone) continue;
                b.Weight = Weight;
                // ThemeColor is never read in this stub, unlike Excel, which can colour the edges
                // from the theme.
                if (!A1.IsMissing(Color)) b.Color = Color;
                else if (ColorIndex != XlColorIndex.xlColorIndexAutomatic) b.ColorIndex = ColorIndex;
            }
            return true;
        }

        /// <summary>Removes comments/notes of the cells.</summary>
        public void ClearNotes() => ClearComments();

        /// <summary>Replaces What by Replacement in cell texts (whole cell or part, wildcards * and ?); true when something changed.</summary>
        public bool Replace(object What, object Replacement, object LookAt = null, object SearchOrder = null, object MatchCase = null,
            object MatchByte = null, object SearchFormat = null, object ReplaceFormat = null)
        {
            string what = Convert.ToString(What, CultureInfo.CurrentCulture) ?? "";
            string with = Convert.ToString(Replacement, CultureInfo.CurrentCulture) ?? "";
            // When LookAt or MatchCase is missing, this stub matches part of the text without
            // regard to case, whereas Excel reuses the settings saved by its last search.
            // SearchFormat and ReplaceFormat are ignored, and a tilde does not escape * or ? here
            // as it does in Excel.
            bool whole = !A1.IsMissing(LookAt) && Convert.ToInt32(LookAt, CultureInfo.InvariantCulture) == (int)XlLookAt.xlWhole;
            bool matchCase = !A1.IsMissing(MatchCase) && Convert.ToBoolean(MatchCase, CultureInfo.InvariantCulture);
            if (what.Length == 0) return false;
            string pattern = Regex.Escape(what).Replace(@"\*", ".*?").Replace(@"\?", ".");
            var regex = new Regex(whole ? "^" + pattern + "$" : pattern, matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            bool changed = false;
            foreach (XlRect a in _areas)
                foreach (var kv in _ws.StoredCellsIn(a).ToList())
                {
                    StubCell cell = kv.Value;
                    if (!cell.HasContent) continue;
                    int r = Worksheet.KeyRow(kv.Key), c = Worksheet.KeyCol(kv.Key);
                    string text = cell.Formula ?? (cell.Value is string s ? s : FormulaText(r, c));
                    if (!regex.IsMatch(text)) continue;
                    string result = regex.Replace(text, with.Replace("$", "$$"));
                    SetCellValue(r, c, result);
                    changed = true;
                }
            if (changed)
            {
                MarkDirty();
                _ws.Application?.RaiseSheetChange(_ws, this);
            }
            return changed;
        }

        private static int ColumnOf(object key, XlRect area)
        {
            if (key is Range kr) return kr.Column;
            if (key is string s)
            {
                XlRect k;
                if (A1.TryParseArea(s, out k)) return k.C1;
            }
            return area.C1 + Convert.ToInt32(key, CultureInfo.InvariantCulture) - 1;
        }

        /// <summary>Sorts the rows of the range by up to three key columns (numbers before text, blanks last); the header row stays when Header is xlYes.</summary>
        public dynamic Sort(object Key1 = null, XlSortOrder Order1 = XlSortOrder.xlAscending, object Key2 = null, object Type = null,
            XlSortOrder Order2 = XlSortOrder.xlAscending, object Key3 = null, XlSortOrder Order3 = XlSortOrder.xlAscending,
            XlYesNoGuess Header = XlYesNoGuess.xlNo, object OrderCustom = null, object MatchCase = null,
            XlSortOrientation Orientation = XlSortOrientation.xlSortRows, XlSortMethod SortMethod = XlSortMethod.xlPinYin,
            XlSortDataOption DataOption1 = XlSortDataOption.xlSortNormal, XlSortDataOption DataOption2 = XlSortDataOption.xlSortNormal,
            XlSortDataOption DataOption3 = XlSortDataOption.xlSortNormal)
        {
            XlRect a = First;
            // xlGuess counts as no header here, whereas Excel decides for itself whether the first
            // row is a header. RemoveDuplicates treats xlGuess the same way.
            int top = Header == XlYesNoGuess.xlYes ? a.R1 + 1 : a.R1;
            if (top > a.R2) return true;
            bool matchCase = !A1.IsMissing(MatchCase) && Convert.ToBoolean(MatchCase, CultureInfo.InvariantCulture);
            // Orientation, OrderCustom, SortMethod and the DataOption arguments are ignored, so
            // this stub always sorts rows top to bottom. Excel can also sort columns with
            // xlSortColumns and sort by a custom list.
            var keys = new List<(int col, bool desc)>();
            if (!A1.IsMissing(Key1)) keys.Add((ColumnOf(Key1, a), Order1 == XlSortOrder.xlDescending));
            if (!A1.IsMissing(Key2)) keys.Add((ColumnOf(Key2, a), Order2 == XlSortOrder.xlDescending));
            if (!A1.IsMissing(Key3)) keys.Add((ColumnOf(Key3, a), Order3 == XlSortOrder.xlDescending));
            if (keys.Count == 0) keys.Add((a.C1, false));

            var rows = new List<Dictionary<int, StubCell>>();
            for (int r = top; r <= a.R2; r++)
            {
                var row = new Dictionary<int, StubCell>();
                for (int c = a.C1; c <= a.C2; c++)
                {
                    StubCell cell = _ws.TryGetCell(r, c);
                    if (cell != null) row[c] = cell;
                }
                rows.Add(row);
            }
            Comparison<Dictionary<int, StubCell>> compare = (x, y) =>
            {
                foreach (var k in keys)
                {
                    object vx = x.TryGetValue(k.col, out StubCell cx) ? cx.Value : null;
                    object vy = y.TryGetValue(k.col, out StubCell cy) ? cy.Value : null;
                    int d = CompareSortValues(vx, vy, matchCase, k.desc);
                    if (d != 0) return d;
                }
                return 0;
            };
            var sorted = rows.Select((row, i) => (row, i)).ToList();
            sorted.Sort((p, q) => { int d = compare(p.row, q.row); return d != 0 ? d : p.i.CompareTo(q.i); });
            for (int i = 0; i < sorted.Count; i++)
            {
                int r = top + i;
                for (int c = a.C1; c <= a.C2; c++)
                {
                    long key = Worksheet.Key(r, c);
                    if (sorted[i].row.TryGetValue(c, out StubCell cell)) _ws._cells[key] = cell;
                    else _ws._cells.Remove(key);
                }
            }
            MarkDirty();
            _ws.Application?.RaiseSheetChange(_ws, this);
            return true;
        }

        /// <summary>Ascending: numbers, then text, then logical values; blanks always last.</summary>
        internal static int CompareSortValues(object x, object y, bool matchCase, bool descending)
        {
            bool bx = x == null || x is string sx && sx.Length == 0, by = y == null || y is string sy && sy.Length == 0;
            if (bx || by) return bx == by ? 0 : bx ? 1 : -1;
            int rank(object v) => v is string ? 1 : v is bool ? 2 : 0;
            int d = rank(x).CompareTo(rank(y));
            if (d == 0)
            {
                if (x is string tx) d = string.Compare(tx, (string)y, matchCase ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase);
                else if (x is bool lx) d = lx.CompareTo((bool)y);
                else d = ToNumber(x).CompareTo(ToNumber(y));
            }
            return descending ? -d : d;
        }

        private static double ToNumber(object v) => v is DateTime dt ? dt.ToOADate() : Convert.ToDouble(v, CultureInfo.InvariantCulture);

        /// <summary>Deletes rows of the range whose values in the given columns repeat an earlier row; the rows below move up inside the range.</summary>
        public void RemoveDuplicates(object Columns, XlYesNoGuess Header = XlYesNoGuess.xlNo)
        {
            XlRect a = First;
            var cols = new List<int>();
            if (Columns is IEnumerable list && !(Columns is string)) foreach (object o in list) cols.Add(a.C1 + Convert.ToInt32(o, CultureInfo.InvariantCulture) - 1);
            else cols.Add(a.C1 + Convert.ToInt32(Columns, CultureInfo.InvariantCulture) - 1);
            int top = Header == XlYesNoGuess.xlYes ? a.R1 + 1 : a.R1;
            var seen = new HashSet<string>();
            var keep = new List<Dictionary<int, StubCell>>();
            for (int r = top; r <= a.R2; r++)
            {
                string key = string.Join("\u0001", cols.Select(c => Convert.ToString(_ws.TryGetCell(r, c)?.Value, CultureInfo.InvariantCulture)?.ToUpperInvariant() ?? ""));
                var row = new Dictionary<int, StubCell>();
                for (int c = a.C1; c <= a.C2; c++)
                {
                    StubCell cell = _ws.TryGetCell(r, c);
                    if (cell != null) row[c] = cell;
                }
                if (seen.Add(key)) keep.Add(row);
            }
            for (int r = top; r <= a.R2; r++)
                for (int c = a.C1; c <= a.C2; c++)
                {
                    int i = r - top;
                    long k = Worksheet.Key(r, c);
                    if (i < keep.Count && keep[i].TryGetValue(c, out StubCell cell)) _ws._cells[k] = cell;
                    else _ws._cells.Remove(k);
                }
            MarkDirty();
            _ws.Application?.RaiseSheetChange(_ws, this);
        }

        /// <summary>Turns the sheet's filter on for this range (no arguments) or filters a field: rows whose value does not match Criteria1 are hidden.</summary>
        public dynamic AutoFilter(object Field = null, object Criteria1 = null, XlAutoFilterOperator Operator = XlAutoFilterOperator.xlAnd,
            object Criteria2 = null, object VisibleDropDown = null)
        {
            XlRect a = First.CellCount == 1 ? (_ws.UsedRect() ?? First) : First;
            if (A1.IsMissing(Field))
            {
                if (_ws._autoFilter != null) { _ws.ShowAllRows(); _ws._autoFilter = null; }
                else _ws._autoFilter = new AutoFilter(_ws, a);
                return true;
            }
            if (_ws._autoFilter == null) _ws._autoFilter = new AutoFilter(_ws, a);
            XlRect f = _ws._autoFilter.Area;
            int col = f.C1 + Convert.ToInt32(Field, CultureInfo.InvariantCulture) - 1;
            // Operator and Criteria2 are ignored in this stub, so only Criteria1 filters. Excel
            // also combines two criteria and applies top-ten, value-list and colour operators.
            string crit = A1.IsMissing(Criteria1) ? null : Convert.ToString(Criteria1, CultureInfo.CurrentCulture);
            for (int r = f.R1 + 1; r <= f.R2; r++)
            {
                bool show = crit == null || MatchesCriterion(CellText(r, col), crit);
                if (show) _ws._hiddenRows.Remove(r); else _ws._hiddenRows.Add(r);
            }
            return true;
        }

        /// <summary>
        /// Comparison criteria such as "&gt;10" or "&lt;=5" are matched here as literal text
        /// patterns, unlike Excel, which compares the cell values.
        /// </summary>
        private static bool MatchesCriterion(string text, string crit)
        {
            if (crit.StartsWith("<>")) return !string.Equals(text, crit.Substring(2), StringComparison.CurrentCultureIgnoreCase);
            if (crit.StartsWith("=")) crit = crit.Substring(1);
            string pattern = "^" + Regex.Escape(crit).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase);
        }
    }

    public partial class AutoFilter
    {
        internal AutoFilter(Worksheet ws, XlRect area) { _ws = ws; Area = area; }
        private readonly Worksheet _ws;
        internal XlRect Area;
        public Range Range => _ws.RangeOf(Area);
        public bool FilterMode => _ws._hiddenRows.Any(r => r > Area.R1 && r <= Area.R2);
        public void ShowAllData() => _ws.ShowAllRows();
    }

    public partial class Tab
    {
        public dynamic Color { get; set; } = false;
        public dynamic ColorIndex { get; set; } = -4142;
        public dynamic ThemeColor { get; set; }
        public dynamic TintAndShade { get; set; } = 0.0;
    }

    public partial class Worksheet
    {
        internal AutoFilter _autoFilter;
        private Tab _tab;

        public Tab Tab => _tab ?? (_tab = new Tab());
        public AutoFilter AutoFilter => _autoFilter;

        public bool AutoFilterMode
        {
            get => _autoFilter != null;
            set
            {
                if (value) return;
                ShowAllRows();
                _autoFilter = null;
            }
        }

        public bool FilterMode => _autoFilter?.FilterMode ?? false;

        public void ShowAllData()
        {
            if (_autoFilter == null) throw new COMException("工作表没有筛选。");
            ShowAllRows();
        }

        internal void ShowAllRows()
        {
            if (_autoFilter == null) return;
            XlRect f = _autoFilter.Area;
            _hiddenRows.RemoveWhere(r => r > f.R1 && r <= f.R2);
        }
    }

    public partial class ListObject
    {
        public dynamic TableStyle { get; set; } = "TableStyleMedium2";
    }

    public partial class Application
    {
        internal readonly List<object[]> CustomLists = new List<object[]>();

        public void AddCustomList(object ListArray, object ByRow = null)
        {
            // ByRow is ignored in this stub, unlike Excel, which uses it to choose whether a range
            // is read by rows or by columns.
            if (ListArray is Range r) CustomLists.Add(r.Positions().Select(p => r.Worksheet.TryGetCell(p.r, p.c)?.Value).Where(v => v != null).ToArray());
            else if (ListArray is IEnumerable e && !(ListArray is string)) CustomLists.Add(e.Cast<object>().ToArray());
            else throw new COMException("自定义序列必须是数组或区域。");
        }

        public int CustomListCount => CustomLists.Count;

        /// <summary>Changes made by code cannot be undone in Excel either; the stand-in has no undo list at all.</summary>
        public void Undo() => throw new COMException("无法撤消。");

        /// <summary>Selects the reference (a Range or an address), activating its sheet and scrolling to it when asked.</summary>
        public void Goto(object Reference = null, object Scroll = null)
        {
            // This stub resolves a string as an address through get_Range, whereas Excel's Goto
            // reads a string as an R1C1 reference or a procedure name.
            Range r = Reference as Range ?? (A1.IsMissing(Reference) ? null : get_Range(Convert.ToString(Reference, CultureInfo.InvariantCulture)));
            if (r == null) return;
            r.Worksheet.Activate();
            r.Select();
            Window w = r.Worksheet.Workbook?.Window;
            if (w != null && !A1.IsMissing(Scroll) && Convert.ToBoolean(Scroll, CultureInfo.InvariantCulture))
            {
                w.ScrollRow = r.Row;
                w.ScrollColumn = r.Column;
            }
        }
    }

    public partial class Workbook
    {
        /// <summary>PDF/XPS output needs page layout and rendering, which the stand-in has not.</summary>
        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename = null, object Quality = null, object IncludeDocProperties = null,
            object IgnorePrintAreas = null, object From = null, object To = null, object OpenAfterPublish = null, object FixedFormatExtClassPtr = null)
            => throw new COMException("此 Excel 替身不能排版和导出 PDF/XPS。");
    }

    public partial class Worksheet
    {
        /// <summary>
        /// This always throws in the stub, whereas Excel writes the sheet to a PDF or XPS file.
        /// </summary>
        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename = null, object Quality = null, object IncludeDocProperties = null,
            object IgnorePrintAreas = null, object From = null, object To = null, object OpenAfterPublish = null, object FixedFormatExtClassPtr = null)
            => throw new COMException("此 Excel 替身不能排版和导出 PDF/XPS。");
    }
}
