// Stands in for Microsoft Excel's interop object model (Office is a Windows host program that is not
// available here): the in-memory cell storage behind the stand-in Worksheet and Range classes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>A rectangle of cells, 1-based and inclusive.</summary>
    public struct XlRect : IEquatable<XlRect>
    {
        public int R1, C1, R2, C2;

        public XlRect(int r1, int c1, int r2, int c2)
        {
            R1 = Math.Min(r1, r2); R2 = Math.Max(r1, r2);
            C1 = Math.Min(c1, c2); C2 = Math.Max(c1, c2);
        }

        public int RowCount => R2 - R1 + 1;
        public int ColumnCount => C2 - C1 + 1;
        public long CellCount => (long)RowCount * ColumnCount;
        public bool IsEntireRows => C1 == 1 && C2 == A1.MaxColumns;
        public bool IsEntireColumns => R1 == 1 && R2 == A1.MaxRows;
        public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
        public bool Contains(XlRect o) => o.R1 >= R1 && o.R2 <= R2 && o.C1 >= C1 && o.C2 <= C2;
        public bool Overlaps(XlRect o) => o.R1 <= R2 && o.R2 >= R1 && o.C1 <= C2 && o.C2 >= C1;

        public XlRect? Intersect(XlRect o)
        {
            if (!Overlaps(o)) return null;
            return new XlRect(Math.Max(R1, o.R1), Math.Max(C1, o.C1), Math.Min(R2, o.R2), Math.Min(C2, o.C2));
        }

        public XlRect Union(XlRect o) => new XlRect(Math.Min(R1, o.R1), Math.Min(C1, o.C1), Math.Max(R2, o.R2), Math.Max(C2, o.C2));
        public bool Equals(XlRect o) => R1 == o.R1 && C1 == o.C1 && R2 == o.R2 && C2 == o.C2;
        public override bool Equals(object obj) => obj is XlRect r && Equals(r);
        public override int GetHashCode() => (R1 * 31 + C1) * 31 + R2 * 7 + C2;
        public override string ToString() => A1.Address(this, true, true);
    }

    /// <summary>One stored cell: value, formula text and formatting properties by name.</summary>
    public partial class StubCell
    {
        public object Value;
        public string Formula;
        public readonly Dictionary<string, object> Props = new Dictionary<string, object>();

        public bool HasContent => Formula != null || (Value != null && !(Value is string s && s.Length == 0));

        /// <summary>Default of each formatting property of an untouched cell.</summary>
        public static readonly Dictionary<string, object> Defaults = new Dictionary<string, object>
        {
            { "NumberFormat", "General" },
            { "HorizontalAlignment", 1 },
            { "VerticalAlignment", -4107 },
            { "WrapText", false },
            { "ShrinkToFit", false },
            { "IndentLevel", 0 },
            { "Orientation", -4128 },
            { "Locked", true },
            { "FormulaHidden", false },
            { "Font.Name", "等线" },
            { "Font.Size", 11.0 },
            { "Font.Bold", false },
            { "Font.Italic", false },
            { "Font.Underline", -4142 },
            { "Font.Strikethrough", false },
            { "Font.Superscript", false },
            { "Font.Subscript", false },
            { "Font.Color", 0.0 },
            { "Font.ColorIndex", 1 },
            { "Font.ThemeColor", 2 },
            { "Font.TintAndShade", 0.0 },
            { "Font.FontStyle", "常规" },
            { "Interior.Color", 16777215.0 },
            { "Interior.ColorIndex", -4142 },
            { "Interior.Pattern", -4142 },
            { "Interior.PatternColor", 0.0 },
            { "Interior.PatternColorIndex", -4105 },
            { "Interior.TintAndShade", 0.0 },
            { "Interior.ThemeColor", 0 },
        };

        public static object DefaultOf(string key)
        {
            object v;
            if (Defaults.TryGetValue(key, out v)) return v;
            int dot = key.LastIndexOf('.');
            string last = dot >= 0 ? key.Substring(dot + 1) : key;
            if (key.StartsWith("B", StringComparison.Ordinal) && dot > 0)
            {
                // Border edges: no line until one is set.
                switch (last)
                {
                    case "LineStyle": return -4142;
                    case "Weight": return 2;
                    case "Color": return 0.0;
                    case "ColorIndex": return -4105;
                    case "TintAndShade": return 0.0;
                    case "ThemeColor": return 0;
                }
            }
            return null;
        }

        /// <summary>Brings a value given by a caller into the form Excel hands back (COM variants).</summary>
        public static object NormalizeProp(string key, object value)
        {
            if (value == null || value is Missing) return null;
            if (value is Enum) value = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            if (key.EndsWith("ColorIndex", StringComparison.Ordinal) || key.EndsWith("LineStyle", StringComparison.Ordinal)
                || key.EndsWith("Weight", StringComparison.Ordinal) || key.EndsWith("Alignment", StringComparison.Ordinal)
                || key.EndsWith("Pattern", StringComparison.Ordinal) || key.EndsWith("Underline", StringComparison.Ordinal)
                || key.EndsWith("IndentLevel", StringComparison.Ordinal) || key.EndsWith("ThemeColor", StringComparison.Ordinal)
                || key.EndsWith("Orientation", StringComparison.Ordinal))
            {
                if (value is bool b) return b ? 2 : -4142;
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            if (key.EndsWith("Color", StringComparison.Ordinal) || key.EndsWith("Size", StringComparison.Ordinal) || key.EndsWith("TintAndShade", StringComparison.Ordinal))
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (key.EndsWith("Bold", StringComparison.Ordinal) || key.EndsWith("Italic", StringComparison.Ordinal)
                || key.EndsWith("WrapText", StringComparison.Ordinal) || key.EndsWith("Strikethrough", StringComparison.Ordinal)
                || key.EndsWith("Locked", StringComparison.Ordinal) || key.EndsWith("ShrinkToFit", StringComparison.Ordinal)
                || key.EndsWith("script", StringComparison.Ordinal) || key.EndsWith("Hidden", StringComparison.Ordinal))
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            return value;
        }

        public object GetProp(string key)
        {
            object v;
            return Props.TryGetValue(key, out v) ? v : DefaultOf(key);
        }

        public bool HasFormatting => Props.Count > 0;
    }

    /// <summary>A1 address helpers.</summary>
    public static class A1
    {
        public const int MaxRows = 1048576;
        public const int MaxColumns = 16384;

        public static string ColumnName(int column)
        {
            var sb = new StringBuilder();
            while (column > 0)
            {
                int m = (column - 1) % 26;
                sb.Insert(0, (char)('A' + m));
                column = (column - 1) / 26;
            }
            return sb.ToString();
        }

        public static int ColumnNumber(string letters)
        {
            int n = 0;
            foreach (char ch in letters.ToUpperInvariant()) n = n * 26 + (ch - 'A' + 1);
            return n;
        }

        public static string Address(XlRect r, bool rowAbs, bool colAbs, bool r1c1 = false)
        {
            string rd = rowAbs ? "$" : "", cd = colAbs ? "$" : "";
            // In R1C1 mode rowAbs and colAbs are ignored, so every part comes out absolute, as in
            // R2C3 or C1:C3. Excel's Address writes the relative parts as R[n]C[n], counted from
            // its RelativeTo cell.
            if (r1c1)
            {
                string one(int row, int col) => "R" + row + "C" + col;
                if (r.IsEntireColumns) return r.C1 == r.C2 ? "C" + r.C1 : "C" + r.C1 + ":C" + r.C2;
                if (r.IsEntireRows) return r.R1 == r.R2 ? "R" + r.R1 : "R" + r.R1 + ":R" + r.R2;
                return r.CellCount == 1 ? one(r.R1, r.C1) : one(r.R1, r.C1) + ":" + one(r.R2, r.C2);
            }
            if (r.IsEntireColumns && !r.IsEntireRows)
                return cd + ColumnName(r.C1) + ":" + cd + ColumnName(r.C2);
            if (r.IsEntireRows && !r.IsEntireColumns)
                return rd + r.R1 + ":" + rd + r.R2;
            // A rect that covers all rows and all columns falls through to the cell form here,
            // giving $A$1:$XFD$1048576 when both flags are set. Excel's Range.Address gives
            // $1:$1048576 for the whole sheet.
            string a = cd + ColumnName(r.C1) + rd + r.R1;
            if (r.CellCount == 1) return a;
            return a + ":" + cd + ColumnName(r.C2) + rd + r.R2;
        }

        private static readonly Regex CellRef = new Regex(@"^\$?(?<c>[A-Za-z]{1,3})?\$?(?<r>[0-9]{1,7})?$", RegexOptions.CultureInvariant);
        private static readonly Regex R1C1Ref = new Regex(@"^R(?<r>[0-9]+)C(?<c>[0-9]+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>Parses one area such as "A1", "$A$1:$B$3", "A:C", "2:5" (no sheet name).</summary>
        public static bool TryParseArea(string text, out XlRect rect)
        {
            rect = default(XlRect);
            if (string.IsNullOrWhiteSpace(text)) return false;
            string[] parts = text.Trim().Split(':');
            if (parts.Length > 2) return false;
            int r1, c1, r2, c2;
            if (!TryParseCell(parts[0], out r1, out c1)) return false;
            if (parts.Length == 2)
            {
                if (!TryParseCell(parts[1], out r2, out c2)) return false;
            }
            else { r2 = r1; c2 = c1; }
            if ((r1 == 0) != (r2 == 0) || (c1 == 0) != (c2 == 0)) return false;
            if (r1 == 0 && c1 == 0) return false;
            if (parts.Length == 1 && (r1 == 0 || c1 == 0)) return false;
            if (r1 == 0) { r1 = 1; r2 = MaxRows; }
            if (c1 == 0) { c1 = 1; c2 = MaxColumns; }
            rect = new XlRect(r1, c1, r2, c2);
            return true;
        }

        private static bool TryParseCell(string s, out int row, out int col)
        {
            row = col = 0;
            Match m = R1C1Ref.Match(s.Trim());
            if (m.Success)
            {
                row = int.Parse(m.Groups["r"].Value, CultureInfo.InvariantCulture);
                col = int.Parse(m.Groups["c"].Value, CultureInfo.InvariantCulture);
                return row >= 1 && row <= MaxRows && col >= 1 && col <= MaxColumns;
            }
            m = CellRef.Match(s.Trim());
            if (!m.Success) return false;
            if (m.Groups["c"].Success) col = ColumnNumber(m.Groups["c"].Value);
            if (m.Groups["r"].Success) row = int.Parse(m.Groups["r"].Value, CultureInfo.InvariantCulture);
            if (row == 0 && col == 0) return false;
            return row <= MaxRows && col <= MaxColumns && (m.Groups["r"].Success ? row >= 1 : true);
        }

        /// <summary>Splits "Sheet1!A1:B2" into sheet name and address (sheet name null when absent).</summary>
        public static void SplitSheet(string text, out string sheet, out string address)
        {
            sheet = null;
            address = text;
            int bang = text.LastIndexOf('!');
            if (bang < 0) return;
            sheet = text.Substring(0, bang).Trim();
            if (sheet.StartsWith("=")) sheet = sheet.Substring(1);
            if (sheet.StartsWith("'") && sheet.EndsWith("'") && sheet.Length >= 2) sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");
            int rb = sheet.LastIndexOf(']');
            if (rb >= 0) sheet = sheet.Substring(rb + 1);
            address = text.Substring(bang + 1);
        }

        internal static bool IsMissing(object o) => o == null || o is Missing;
    }
}
