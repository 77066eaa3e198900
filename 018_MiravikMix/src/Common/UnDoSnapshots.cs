/*
 * Base types and Excel helpers for undo snapshots. UnDoItem is the contract each snapshot fulfils:
 * it names its workbook and writes its captured state back in Restore. UnDoSheetRef finds a sheet
 * again, first by its object and then by name. UnDoExcel holds sheet lookup, content writing that
 * keeps text from being converted, and rectangle arithmetic on {firstRow, firstColumn, lastRow,
 * lastColumn} arrays with 1-based numbers. UnDoCellProperty lists the format properties and border
 * edges a range snapshot reads and writes, where a null read means the cells differ.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 一项撤销快照：记录改动前的状态，撤销时 Restore 写回。
    /// </summary>
    internal abstract class UnDoItem
    {
        /// <summary>快照所属的工作簿（IsOperationCommitted 按它判断）。</summary>
        internal Workbook Workbook { get; set; }

        /// <summary>日志与失败提示中的名称。</summary>
        internal abstract string Describe { get; }

        /// <summary>
        /// Writes the captured state back; implementations may throw InvalidOperationException when
        /// part of it cannot be restored.
        /// </summary>
        internal abstract void Restore();
    }

    /// <summary>
    /// 工作表的引用：对象仍在原工作簿中时用对象（改名后也能找到），否则按名称重新查找。
    /// </summary>
    internal sealed class UnDoSheetRef
    {
        private readonly Worksheet _sheet;

        internal UnDoSheetRef(Worksheet sheet, string name)
        {
            _sheet = sheet;
            // A null or empty name falls back to the sheet's current name.
            Name = string.IsNullOrEmpty(name) ? sheet.Name : name;
            // The workbook is taken once from the sheet's parent, so it stays the lookup target
            // even after the sheet object is gone.
            Workbook = sheet.Parent as Workbook;
        }

        internal string Name { get; }

        internal Workbook Workbook { get; }

        internal Worksheet Resolve()
        {
            try
            {
                // The object is used only while its parent is still the captured workbook;
                // touching a deleted sheet throws, and that exception is swallowed here.
                if (_sheet != null && UnDoExcel.SameWorkbook(_sheet.Parent as Workbook, Workbook)) return _sheet;
            }
            catch (Exception)
            {
                // 已删除的工作表对象不能再访问，按名称查找。
            }
            Worksheet byName = UnDoExcel.FindSheet(Workbook, Name);
            if (byName != null) return byName;
            throw new InvalidOperationException("找不到工作表“" + Name + "”");
        }
    }

    /// <summary>撤销快照用到的 Excel 小工具。</summary>
    internal static class UnDoExcel
    {
        /// <summary>
        /// Compared with Interior.Pattern and Border.LineStyle to detect the "none" state, which
        /// carries no colour or weight.
        /// </summary>
        internal const int XlNone = -4142;

        internal static bool IsMixed(object value)
        {
            // Null or DBNull is what a multi-cell range returns for a property whose value differs
            // across its cells.
            return value == null || value is DBNull;
        }

        internal static int ToInt(object value)
        {
            // Invariant culture, so COM values that arrive as strings or doubles convert the same
            // way in every locale.
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        internal static Range Cell(Worksheet ws, int row, int column)
        {
            return (Range)ws.Cells[row, column];
        }

        internal static Range Block(Worksheet ws, int r1, int c1, int r2, int c2)
        {
            // Both corners are included: Block(ws, 2, 1, 4, 3) is A2:C4.
            return ws.Range[Cell(ws, r1, c1), Cell(ws, r2, c2)];
        }

        internal static Range Row(Worksheet ws, int row)
        {
            return Cell(ws, row, 1).EntireRow;
        }

        internal static Range Column(Worksheet ws, int column)
        {
            return Cell(ws, 1, column).EntireColumn;
        }

        /// <summary>多单元格读取得到从 1 开始的二维数组，单个单元格得到标量。</summary>
        internal static object At(object matrix, int row, int column)
        {
            // row and column are zero-based offsets, so At(m, 0, 0) is the first element whatever
            // the array's lower bound; a scalar answers only (0, 0) and gives null elsewhere.
            if (matrix is object[,] m) return m[m.GetLowerBound(0) + row, m.GetLowerBound(1) + column];
            return row == 0 && column == 0 ? matrix : null;
        }

        internal static bool SameWorkbook(Workbook a, Workbook b)
        {
            if (a == null || b == null) return false;
            if (ReferenceEquals(a, b)) return true;
            try
            {
                // Distinct COM wrappers of one workbook compare equal through FullName,
                // case-insensitively; any exception, such as from a closed workbook, counts as
                // different.
                return string.Equals(a.FullName, b.FullName, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static Worksheet FindSheet(Workbook workbook, string name)
        {
            // Returns null for a null workbook, an empty name, no case-insensitive match, or an
            // exception while enumerating.
            if (workbook == null || string.IsNullOrEmpty(name)) return null;
            try
            {
                foreach (object sheet in workbook.Worksheets)
                {
                    if (sheet is Worksheet ws && string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase)) return ws;
                }
            }
            catch (Exception)
            {
                // 工作簿已关闭
            }
            return null;
        }

        internal static List<Worksheet> Sheets(Workbook workbook)
        {
            var list = new List<Worksheet>();
            // Chart sheets are skipped. Unlike FindSheet, this method lets an exception from a
            // closed workbook propagate.
            foreach (object sheet in workbook.Worksheets)
            {
                if (sheet is Worksheet ws) list.Add(ws);
            }
            return list;
        }

        /// <summary>Value2 中的错误值（COM 错误码）写回时用错误文本。</summary>
        internal static object ErrorText(int code)
        {
            switch (code)
            {
                case -2146826281: return "#DIV/0!";
                case -2146826246: return "#N/A";
                case -2146826259: return "#NAME?";
                case -2146826288: return "#NULL!";
                case -2146826252: return "#NUM!";
                case -2146826265: return "#REF!";
                case -2146826273: return "#VALUE!";
                // Codes not in the table are returned unchanged as the int.
                default: return code;
            }
        }

        /// <summary>写回时 Excel 会把它转换成数字、日期、逻辑值或公式的文本。</summary>
        internal static bool NeedsTextGuard(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.Trim();
            if (t.Length == 0) return false;
            // The first character is taken from the untrimmed text, so a leading space stops the
            // sign check: " -5" is not guarded here.
            char first = text[0];
            if (first == '=' || first == '+' || first == '-' || first == '\'' || first == '@') return true;
            // Text with leading or trailing spaces is written as plain text from here on.
            if (t != text) return false;
            if (string.Equals(t, "TRUE", StringComparison.OrdinalIgnoreCase) || string.Equals(t, "FALSE", StringComparison.OrdinalIgnoreCase)) return true;
            string number = t.TrimEnd('%');
            double d;
            // A number in either the invariant or the current culture's format counts. Example:
            // "007" parses, and "12%" does once the % is stripped, so both are guarded.
            if (double.TryParse(number, NumberStyles.Any, CultureInfo.InvariantCulture, out d)
                || double.TryParse(number, NumberStyles.Any, CultureInfo.CurrentCulture, out d)) return true;
            DateTime dt;
            return DateTime.TryParse(t, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt);
        }

        /// <summary>把文本原样写入单元格：先设为文本格式再写入，随后恢复原数字格式。</summary>
        internal static void WriteText(Range cell, string text)
        {
            object format = cell.NumberFormat;
            // The text format makes Excel store the string as typed. The old format is put back
            // afterwards, unless it was mixed across the range.
            cell.NumberFormat = "@";
            cell.Value2 = text;
            if (!IsMixed(format)) cell.NumberFormat = format;
        }

        /// <summary>写回一个单元格的公式或值。</summary>
        internal static void WriteContent(Range cell, object content)
        {
            if (content is string s)
            {
                // Example: "=A1" becomes a formula, while a lone "=" reaches NeedsTextGuard, whose
                // = check writes it as text.
                if (s.Length > 1 && s[0] == '=') cell.Formula = s;
                else if (NeedsTextGuard(s)) WriteText(cell, s);
                else cell.Value2 = s;
                return;
            }
            // Non-string values, including numbers, booleans, dates and null, go straight to
            // Value2.
            cell.Value2 = content;
        }

        /// <summary>area 减去 inner 后剩下的至多四个矩形。</summary>
        internal static List<int[]> Subtract(int[] area, int[] inner)
        {
            // With no inner rectangle the whole area is returned. The top and bottom bands span
            // the full width, and the left and right bands only the inner rows. Example: area
            // {1,1,10,10} minus {3,3,5,5} gives {1,1,2,10}, {6,1,10,10}, {3,1,5,2} and {3,6,5,10}.
            // inner is expected to lie within area.
            var parts = new List<int[]>();
            if (inner == null)
            {
                parts.Add(area);
                return parts;
            }
            if (inner[0] > area[0]) parts.Add(new[] { area[0], area[1], inner[0] - 1, area[3] });
            if (inner[2] < area[2]) parts.Add(new[] { inner[2] + 1, area[1], area[2], area[3] });
            if (inner[1] > area[1]) parts.Add(new[] { inner[0], area[1], inner[2], inner[1] - 1 });
            if (inner[3] < area[3]) parts.Add(new[] { inner[0], inner[3] + 1, inner[2], area[3] });
            return parts;
        }

        internal static int[] Intersect(int[] a, int[] b)
        {
            int r1 = Math.Max(a[0], b[0]), c1 = Math.Max(a[1], b[1]), r2 = Math.Min(a[2], b[2]), c2 = Math.Min(a[3], b[3]);
            // Example: {1,1,5,5} and {3,3,8,8} give {3,3,5,5}; rectangles that do not overlap give
            // null.
            return r1 <= r2 && c1 <= c2 ? new[] { r1, c1, r2, c2 } : null;
        }

        internal static int[] RectOf(Range range)
        {
            int r1 = range.Row, c1 = range.Column;
            // Example: B2:D5 gives {2,2,5,4}.
            return new[] { r1, c1, r1 + range.Rows.Count - 1, c1 + range.Columns.Count - 1 };
        }

        internal static string Address(int[] rect)
        {
            // {1,1,1,1} gives "A1", and {2,1,5,3} gives "A2:C5".
            return ColumnName(rect[1]) + rect[0] + (rect[0] == rect[2] && rect[1] == rect[3] ? "" : ":" + ColumnName(rect[3]) + rect[2]);
        }

        internal static string ColumnName(int column)
        {
            string name = "";
            while (column > 0)
            {
                // Bijective base 26: 28 gives m = 1 ('B') and then column 1, m = 0 ('A'), so "AB".
                // Zero or negative input gives "".
                int m = (column - 1) % 26;
                name = (char)('A' + m) + name;
                column = (column - 1) / 26;
            }
            return name;
        }
    }

    /// <summary>区域快照的选项（由 SnapshotRange / SnapshotRangeLite 的参数得出）。</summary>
    internal sealed class UnDoRangeOptions
    {
        internal bool ValuesOnly;
        internal bool IncludeMerges;
        internal bool IncludeComments;
        internal bool IncludeHyperlinks;
        internal bool IncludeValidation;
        internal bool IncludeSizes;
        internal bool RestoreHiddenRows;
        internal bool RestoreHiddenColumns;
        internal bool UseSimpleRangeMirrorFallback;
        internal bool PersistSavedState;
        internal bool SelectAfterRestore;
        internal bool ActivateSheetAfterRestore;

        /// <summary>文本长度上限（0 = 不限）：超过的单元格记为无法精确恢复。</summary>
        internal int TextMaxChars;
    }

    /// <summary>单元格格式属性：读取区域时 null/DBNull 表示各单元格不一致。</summary>
    internal sealed class UnDoCellProperty
    {
        /// <summary>
        /// Pairs a property name with its getter and setter, so snapshot code can read and write
        /// each format through one loop over Formats.
        /// </summary>
        internal UnDoCellProperty(string name, Func<Range, object> get, Action<Range, object> set)
        {
            Name = name;
            Get = get;
            Set = set;
        }

        internal string Name { get; }
        internal Func<Range, object> Get { get; }
        internal Action<Range, object> Set { get; }

        /// <summary>
        /// 写回顺序有意义：缩进在水平对齐之前（设置缩进会改对齐），填充先设颜色再设图案。
        /// </summary>
        internal static readonly UnDoCellProperty[] Formats =
        {
            new UnDoCellProperty("IndentLevel", r => r.IndentLevel, (r, v) => r.IndentLevel = v),
            new UnDoCellProperty("HorizontalAlignment", r => r.HorizontalAlignment, (r, v) => r.HorizontalAlignment = v),
            new UnDoCellProperty("VerticalAlignment", r => r.VerticalAlignment, (r, v) => r.VerticalAlignment = v),
            new UnDoCellProperty("WrapText", r => r.WrapText, (r, v) => r.WrapText = v),
            new UnDoCellProperty("ShrinkToFit", r => r.ShrinkToFit, (r, v) => r.ShrinkToFit = v),
            new UnDoCellProperty("Orientation", r => r.Orientation, (r, v) => r.Orientation = v),
            new UnDoCellProperty("NumberFormat", r => r.NumberFormat, (r, v) => r.NumberFormat = v),
            new UnDoCellProperty("Locked", r => r.Locked, (r, v) => r.Locked = v),
            new UnDoCellProperty("FormulaHidden", r => r.FormulaHidden, (r, v) => r.FormulaHidden = v),
            new UnDoCellProperty("Font.Name", r => r.Font.Name, (r, v) => r.Font.Name = v),
            new UnDoCellProperty("Font.Size", r => r.Font.Size, (r, v) => r.Font.Size = v),
            new UnDoCellProperty("Font.Bold", r => r.Font.Bold, (r, v) => r.Font.Bold = v),
            new UnDoCellProperty("Font.Italic", r => r.Font.Italic, (r, v) => r.Font.Italic = v),
            new UnDoCellProperty("Font.Underline", r => r.Font.Underline, (r, v) => r.Font.Underline = v),
            new UnDoCellProperty("Font.Strikethrough", r => r.Font.Strikethrough, (r, v) => r.Font.Strikethrough = v),
            new UnDoCellProperty("Font.Superscript", r => r.Font.Superscript, (r, v) => r.Font.Superscript = v),
            new UnDoCellProperty("Font.Subscript", r => r.Font.Subscript, (r, v) => r.Font.Subscript = v),
            new UnDoCellProperty("Font.Color", r => r.Font.Color, (r, v) => r.Font.Color = v),
            new UnDoCellProperty("Interior", GetInterior, SetInterior),
        };

        /// <summary>单元格自身的六条边（对角线与四边），逐格记录边框时使用。</summary>
        internal static readonly XlBordersIndex[] CellBorders =
        {
            XlBordersIndex.xlDiagonalDown, XlBordersIndex.xlDiagonalUp, XlBordersIndex.xlEdgeLeft,
            XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeRight
        };

        /// <summary>区域整体一致时记录的八条边（含内部横线、竖线）。</summary>
        internal static readonly XlBordersIndex[] AreaBorders =
        {
            XlBordersIndex.xlDiagonalDown, XlBordersIndex.xlDiagonalUp, XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeTop,
            XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlInsideVertical, XlBordersIndex.xlInsideHorizontal
        };

        private static object GetInterior(Range range)
        {
            Interior interior = range.Interior;
            object pattern = interior.Pattern;
            // Null means the cells differ. With no fill, only the pattern matters and the colour
            // is stored as null. Otherwise both pattern and colour must be uniform.
            if (UnDoExcel.IsMixed(pattern)) return null;
            if (UnDoExcel.ToInt(pattern) == UnDoExcel.XlNone) return new object[] { pattern, null };
            object color = interior.Color;
            if (UnDoExcel.IsMixed(color)) return null;
            return new object[] { pattern, color };
        }

        private static void SetInterior(Range range, object value)
        {
            var parts = (object[])value;
            Interior interior = range.Interior;
            // For no fill, only the pattern is written and the stored null colour is ignored.
            if (UnDoExcel.ToInt(parts[0]) == UnDoExcel.XlNone)
            {
                interior.Pattern = UnDoExcel.XlNone;
                return;
            }
            // Colour is written before pattern, so the recorded pattern is the value written last.
            interior.Color = parts[1];
            interior.Pattern = parts[0];
        }

        internal static object GetBorder(Range range, XlBordersIndex index)
        {
            Border border = range.Borders[index];
            object lineStyle = border.LineStyle;
            // Same scheme as GetInterior: null when mixed, {lineStyle, null, null} for no line,
            // otherwise {lineStyle, weight, colour} only when all three are uniform.
            if (UnDoExcel.IsMixed(lineStyle)) return null;
            if (UnDoExcel.ToInt(lineStyle) == UnDoExcel.XlNone) return new object[] { lineStyle, null, null };
            object weight = border.Weight;
            object color = border.Color;
            if (UnDoExcel.IsMixed(weight) || UnDoExcel.IsMixed(color)) return null;
            return new object[] { lineStyle, weight, color };
        }

        internal static void SetBorder(Range range, XlBordersIndex index, object value)
        {
            var parts = (object[])value;
            Border border = range.Borders[index];
            if (UnDoExcel.ToInt(parts[0]) == UnDoExcel.XlNone)
            {
                // For no line, only the line style is written and the null weight and colour are
                // not applied.
                border.LineStyle = UnDoExcel.XlNone;
                return;
            }
            border.LineStyle = parts[0];
            border.Weight = parts[1];
            border.Color = parts[2];
        }
    }
}
