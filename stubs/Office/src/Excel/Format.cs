// Stands in for Microsoft Excel's interop Font, Interior, Borders and Border (Office is a Windows host
// program that is not available here): they read and write the stand-in cells' format properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Font
    {
        private readonly Range _r;
        private readonly string _p;
        internal Font(Range r, string prefix) { _r = r; _p = prefix; }

        private readonly Dictionary<string, object> _bag;
        internal Font(Dictionary<string, object> bag) { _bag = bag; _p = "Font."; }

        internal object Get(string name)
        {
            if (_bag != null) return _bag.TryGetValue(_p + name, out object b) ? b : StubCell.DefaultOf(_p + name);
            object v = _r.GetProp(_p + name);
            if (v == null && _fallback != null) v = _r.GetProp(_fallback + name);
            return v;
        }

        internal void Set(string name, object v)
        {
            if (_bag != null) { _bag[_p + name] = StubCell.NormalizeProp(_p + name, v); return; }
            _r.SetProp(_p + name, v);
        }

        /// <summary>
        /// A font built on a bag has no range, so Application and Parent give null in this stub.
        /// Excel's Font always returns its Application and its parent object.
        /// </summary>
        public Application Application => _r?.Application;
        public dynamic Parent => _r;
        public dynamic Name { get => Get("Name"); set => Set("Name", value); }
        public dynamic Size { get => Get("Size"); set => Set("Size", value); }
        public dynamic Bold { get => Get("Bold"); set => Set("Bold", value); }
        public dynamic Italic { get => Get("Italic"); set => Set("Italic", value); }
        public dynamic Underline { get => Get("Underline"); set => Set("Underline", value); }
        public dynamic Strikethrough { get => Get("Strikethrough"); set => Set("Strikethrough", value); }
        public dynamic Superscript { get => Get("Superscript"); set => Set("Superscript", value); }
        public dynamic Subscript { get => Get("Subscript"); set => Set("Subscript", value); }
        public dynamic FontStyle { get => Get("FontStyle"); set => Set("FontStyle", value); }
        public dynamic TintAndShade { get => Get("TintAndShade"); set => Set("TintAndShade", value); }
        public dynamic ThemeColor { get => Get("ThemeColor"); set => Set("ThemeColor", value); }

        public dynamic Color
        {
            get => Get("Color");
            set
            {
                Set("Color", value);
                Set("ColorIndex", StubPalette.NearestIndex(Convert.ToDouble((object)value, CultureInfo.InvariantCulture)));
            }
        }

        public dynamic ColorIndex
        {
            get => Get("ColorIndex");
            set
            {
                // Any whole number is taken here. An index of 0 or less stores Color 0, and an
                // index above 56 also gets 0 through ColorOf. Excel accepts only 1 to 56 and its
                // Automatic and None constants, and raises an error for any other index.
                int i = Convert.ToInt32((object)value, CultureInfo.InvariantCulture);
                Set("ColorIndex", i);
                Set("Color", i > 0 ? StubPalette.ColorOf(i) : 0.0);
            }
        }
    }

    public partial class Interior
    {
        private readonly Range _r;
        internal Interior(Range r) { _r = r; }

        internal object Get(string name)
        {
            if (_bag != null) return _bag.TryGetValue("Interior." + name, out object b) ? b : StubCell.DefaultOf("Interior." + name);
            return _r.GetProp("Interior." + name);
        }

        internal void Set(string name, object v)
        {
            if (_bag != null)
            {
                object n = StubCell.NormalizeProp("Interior." + name, v);
                if (n == null) _bag.Remove("Interior." + name); else _bag["Interior." + name] = n;
                return;
            }
            _r.SetProp("Interior." + name, v);
        }

        public Application Application => _r?.Application;
        public dynamic Parent => _r;
        public dynamic TintAndShade { get => Get("TintAndShade"); set => Set("TintAndShade", value); }
        public dynamic PatternColor { get => Get("PatternColor"); set => Set("PatternColor", value); }
        public dynamic PatternColorIndex { get => Get("PatternColorIndex"); set => Set("PatternColorIndex", value); }

        /// <summary>Setting a colour makes the fill solid, as in Excel.</summary>
        public dynamic Color
        {
            get => Get("Color");
            set
            {
                double c = Convert.ToDouble((object)value, CultureInfo.InvariantCulture);
                Set("Color", c);
                Set("ColorIndex", StubPalette.NearestIndex(c));
                Set("Pattern", (int)XlPattern.xlPatternSolid);
            }
        }

        public dynamic ColorIndex
        {
            get => Get("ColorIndex");
            set
            {
                // Apart from None and Automatic, any index is stored and one outside 1 to 56 gets
                // Color 0 from ColorOf. Excel raises an error for such an index instead.
                int i = Convert.ToInt32((object)value, CultureInfo.InvariantCulture);
                if (i == (int)XlColorIndex.xlColorIndexNone || i == (int)XlColorIndex.xlColorIndexAutomatic)
                {
                    Set("ColorIndex", null);
                    Set("Color", null);
                    Set("Pattern", null);
                    Set("ThemeColor", null);
                    return;
                }
                Set("ColorIndex", i);
                Set("Color", StubPalette.ColorOf(i));
                Set("Pattern", (int)XlPattern.xlPatternSolid);
            }
        }

        public dynamic Pattern
        {
            get => Get("Pattern");
            set
            {
                int p = Convert.ToInt32((object)value, CultureInfo.InvariantCulture);
                if (p == (int)XlPattern.xlPatternNone)
                {
                    Set("Pattern", null);
                    Set("ColorIndex", null);
                    Set("Color", null);
                    return;
                }
                Set("Pattern", p);
            }
        }

        public dynamic ThemeColor
        {
            get => Get("ThemeColor");
            set
            {
                Set("ThemeColor", value);
                Set("Pattern", (int)XlPattern.xlPatternSolid);
            }
        }
    }

    /// <summary>
    /// Borders are stored on each cell's own edges (keys BT/BB/BL/BR/BDD/BDU + "." + property); a line set
    /// on one side of two neighbouring cells is read from either side.
    /// </summary>
    public partial class Borders : IEnumerable
    {
        private readonly Range _r;
        internal Borders(Range r) { _r = r; }

        private static readonly XlBordersIndex[] Outline =
        {
            XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeRight,
            XlBordersIndex.xlInsideHorizontal, XlBordersIndex.xlInsideVertical
        };

        public Application Application => _r.Application;
        public dynamic Parent => _r;
        public int Count => 6;

        [IndexerName("_Default")]
        public Border this[XlBordersIndex Index] => new Border(_r, Index);
        public Border get_Item(XlBordersIndex Index) => this[Index];

        private object Get(string prop)
        {
            object result = null;
            bool any = false;
            foreach (XlBordersIndex i in Outline)
            {
                Border b = this[i];
                if (!b.HasTargets) continue;
                object v = b.Get(prop);
                if (!any) { result = v; any = true; }
                else if (!Equals(result, v)) return DBNull.Value;
            }
            return any ? result : StubCell.DefaultOf("BT." + prop);
        }

        private void Set(string prop, object v)
        {
            foreach (XlBordersIndex i in Outline) this[i].Set(prop, v);
        }

        public dynamic LineStyle { get => Get("LineStyle"); set => Set("LineStyle", value); }
        public dynamic Value { get => Get("LineStyle"); set => Set("LineStyle", value); }
        public dynamic Weight { get => Get("Weight"); set => Set("Weight", value); }
        public dynamic Color { get => Get("Color"); set => Set("Color", value); }
        public dynamic ColorIndex { get => Get("ColorIndex"); set => Set("ColorIndex", value); }
        public dynamic ThemeColor { get => Get("ThemeColor"); set => Set("ThemeColor", value); }
        public dynamic TintAndShade { get => Get("TintAndShade"); set => Set("TintAndShade", value); }

        public IEnumerator GetEnumerator()
        {
            foreach (XlBordersIndex i in Outline) yield return this[i];
        }
    }

    public partial class Border
    {
        private readonly Range _r;
        private readonly XlBordersIndex _index;
        internal Border(Range r, XlBordersIndex index) { _r = r; _index = index; }

        public Application Application => _r.Application;
        public dynamic Parent => _r;

        /// <summary>(cells, own key, neighbour row/column step, neighbour key) for each edge the border covers.</summary>
        private IEnumerable<(XlRect cells, string key, int dr, int dc, string other)> Targets()
        {
            foreach (XlRect a in _r.WritableAreas())
            {
                switch (_index)
                {
                    case XlBordersIndex.xlEdgeTop: yield return (new XlRect(a.R1, a.C1, a.R1, a.C2), "BT", -1, 0, "BB"); break;
                    case XlBordersIndex.xlEdgeBottom: yield return (new XlRect(a.R2, a.C1, a.R2, a.C2), "BB", 1, 0, "BT"); break;
                    case XlBordersIndex.xlEdgeLeft: yield return (new XlRect(a.R1, a.C1, a.R2, a.C1), "BL", 0, -1, "BR"); break;
                    case XlBordersIndex.xlEdgeRight: yield return (new XlRect(a.R1, a.C2, a.R2, a.C2), "BR", 0, 1, "BL"); break;
                    case XlBordersIndex.xlInsideHorizontal:
                        if (a.RowCount > 1)
                        {
                            yield return (new XlRect(a.R1, a.C1, a.R2 - 1, a.C2), "BB", 1, 0, "BT");
                            yield return (new XlRect(a.R1 + 1, a.C1, a.R2, a.C2), "BT", -1, 0, "BB");
                        }
                        break;
                    case XlBordersIndex.xlInsideVertical:
                        if (a.ColumnCount > 1)
                        {
                            yield return (new XlRect(a.R1, a.C1, a.R2, a.C2 - 1), "BR", 0, 1, "BL");
                            yield return (new XlRect(a.R1, a.C1 + 1, a.R2, a.C2), "BL", 0, -1, "BR");
                        }
                        break;
                    case XlBordersIndex.xlDiagonalDown: yield return (a, "BDD", 0, 0, null); break;
                    case XlBordersIndex.xlDiagonalUp: yield return (a, "BDU", 0, 0, null); break;
                }
            }
        }

        internal bool HasTargets => Targets().Any();

        private static bool HasLine(StubCell c, string key) =>
            c != null && !Equals(c.GetProp(key + ".LineStyle"), (int)XlLineStyle.xlLineStyleNone);

        internal object Get(string prop)
        {
            Worksheet ws = _r.Worksheet;
            object result = null;
            bool any = false;
            foreach (var t in Targets())
                for (int r = t.cells.R1; r <= t.cells.R2; r++)
                    for (int c = t.cells.C1; c <= t.cells.C2; c++)
                    {
                        StubCell own = ws.TryGetCell(r, c);
                        object v;
                        if (HasLine(own, t.key)) v = own.GetProp(t.key + "." + prop);
                        else
                        {
                            StubCell n = t.other == null ? null : ws.TryGetCell(r + t.dr, c + t.dc);
                            v = HasLine(n, t.other) ? n.GetProp(t.other + "." + prop) : StubCell.DefaultOf(t.key + "." + prop);
                        }
                        if (!any) { result = v; any = true; }
                        else if (!Equals(result, v)) return DBNull.Value;
                    }
            return any ? result : StubCell.DefaultOf("BT." + prop);
        }

        internal void Set(string prop, object value)
        {
            Worksheet ws = _r.Worksheet;
            object v = StubCell.NormalizeProp(prop, value);
            bool removing = prop == "LineStyle" && Equals(v, (int)XlLineStyle.xlLineStyleNone);
            foreach (var t in Targets())
                for (int r = t.cells.R1; r <= t.cells.R2; r++)
                    for (int c = t.cells.C1; c <= t.cells.C2; c++)
                    {
                        StubCell cell = ws.GetOrCreateCell(r, c);
                        if (removing)
                        {
                            foreach (string k in cell.Props.Keys.Where(k => k.StartsWith(t.key + ".", StringComparison.Ordinal)).ToList())
                                cell.Props.Remove(k);
                            StubCell n = t.other == null ? null : ws.TryGetCell(r + t.dr, c + t.dc);
                            if (n != null)
                                foreach (string k in n.Props.Keys.Where(k => k.StartsWith(t.other + ".", StringComparison.Ordinal)).ToList())
                                    n.Props.Remove(k);
                            continue;
                        }
                        if (v == null) cell.Props.Remove(t.key + "." + prop); else cell.Props[t.key + "." + prop] = v;
                        // Giving a colour or weight to an edge without a line draws a thin continuous line, as Excel does.
                        if (prop != "LineStyle" && !HasLine(cell, t.key))
                            cell.Props[t.key + ".LineStyle"] = (int)XlLineStyle.xlContinuous;
                        if (prop == "Color") cell.Props[t.key + ".ColorIndex"] = StubPalette.NearestIndex(Convert.ToDouble(v, CultureInfo.InvariantCulture));
                        if (prop == "ColorIndex" && v is int ci && ci > 0) cell.Props[t.key + ".Color"] = StubPalette.ColorOf(ci);
                    }
            _r.MarkDirty();
        }

        public dynamic LineStyle { get => Get("LineStyle"); set => Set("LineStyle", value); }
        public dynamic Value { get => Get("LineStyle"); set => Set("LineStyle", value); }
        public dynamic Weight { get => Get("Weight"); set => Set("Weight", value); }
        public dynamic Color { get => Get("Color"); set => Set("Color", value); }
        public dynamic ColorIndex { get => Get("ColorIndex"); set => Set("ColorIndex", value); }
        public dynamic ThemeColor { get => Get("ThemeColor"); set => Set("ThemeColor", value); }
        public dynamic TintAndShade { get => Get("TintAndShade"); set => Set("TintAndShade", value); }
    }

    /// <summary>Excel's default 56-colour palette (ColorIndex 1..56) as BGR values.</summary>
    public static class StubPalette
    {
        private static readonly int[] Rgb =
        {
            0x000000, 0xFFFFFF, 0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0xFF00FF, 0x00FFFF,
            0x800000, 0x008000, 0x000080, 0x808000, 0x800080, 0x008080, 0xC0C0C0, 0x808080,
            0x9999FF, 0x993366, 0xFFFFCC, 0xCCFFFF, 0x660066, 0xFF8080, 0x0066CC, 0xCCCCFF,
            0x000080, 0xFF00FF, 0xFFFF00, 0x00FFFF, 0x800080, 0x800000, 0x008080, 0x0000FF,
            0x00CCFF, 0xCCFFFF, 0xCCFFCC, 0xFFFF99, 0x99CCFF, 0xFF99CC, 0xCC99FF, 0xFFCC99,
            0x3366FF, 0x33CCCC, 0x99CC00, 0xFFCC00, 0xFF9900, 0xFF6600, 0x666699, 0x969696,
            0x003366, 0x339966, 0x003300, 0x333300, 0x993300, 0x993366, 0x333399, 0x333333
        };

        private static int ToBgr(int rgb) => ((rgb & 0xFF) << 16) | (rgb & 0xFF00) | ((rgb >> 16) & 0xFF);

        /// <summary>
        /// Indices always map through this fixed default palette. In Excel they go through the
        /// workbook's palette, which Workbook.Colors can change, so with a custom palette Excel
        /// gives other colours for the same index, and NearestIndex can differ too.
        /// </summary>
        public static double ColorOf(int index) => index >= 1 && index <= 56 ? ToBgr(Rgb[index - 1]) : 0.0;

        public static int NearestIndex(double color)
        {
            int c = (int)color;
            int best = 1;
            long bestDist = long.MaxValue;
            for (int i = 0; i < Rgb.Length; i++)
            {
                int p = ToBgr(Rgb[i]);
                long dr = (c & 0xFF) - (p & 0xFF), dg = ((c >> 8) & 0xFF) - ((p >> 8) & 0xFF), db = ((c >> 16) & 0xFF) - ((p >> 16) & 0xFF);
                long d = dr * dr + dg * dg + db * db;
                if (d < bestDist) { bestDist = d; best = i + 1; }
            }
            return best;
        }
    }
}
