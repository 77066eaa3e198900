// Stands in for Microsoft Excel's check of custom-formula data validation (Office is a Windows host
// program that is not available here). The stand-in has no formula engine; the one custom rule the
// add-ins write, =COUNTIF(range,cell)<op>number (010 ScreeningComponent: circle duplicates), is counted
// here, with the rule's relative references shifted from the top-left cell of the validated range.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    internal static class StubCustomValidation
    {
        private static readonly Regex CountIfRule = new Regex(
            @"^=?\s*COUNTIF\(\s*(?<range>[$A-Za-z0-9:]+)\s*,\s*(?<cell>[$A-Za-z0-9]+)\s*\)\s*(?<op><=|>=|<>|=|<|>)\s*(?<n>-?[0-9.]+)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static bool IsValid(ValidationData d, Worksheet ws, int r, int c)
        {
            // The rule was written for the top-left cell of the range it was added to: the cells that
            // share this rule object.
            var ruleCells = ws._cells.Where(kv => kv.Value.Props.TryGetValue("Validation", out object v) && ReferenceEquals(v, d))
                .Select(kv => new { Row = Worksheet.KeyRow(kv.Key), Column = Worksheet.KeyCol(kv.Key) }).ToList();
            int anchorRow = ruleCells.Min(x => x.Row);
            int anchorColumn = ruleCells.Where(x => x.Row == anchorRow).Min(x => x.Column);
            string formula = d.Formula1.StartsWith("=") ? d.Formula1 : "=" + d.Formula1;
            Match m = CountIfRule.Match(StubFormula.ShiftRelative(formula, r - anchorRow, c - anchorColumn));
            if (!m.Success || !A1.TryParseArea(m.Groups["range"].Value, out XlRect area) || !A1.TryParseArea(m.Groups["cell"].Value, out XlRect criteria))
                throw new COMException("此 Excel 替身没有公式引擎，无法检查自定义公式的数据验证: " + d.Formula1);
            object wanted = ws.TryGetCell(criteria.R1, criteria.C1)?.Value;
            int count = ws.StoredCellsIn(area).Count(kv => SameValue(kv.Value.Value, wanted));
            double n = double.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture);
            switch (m.Groups["op"].Value)
            {
                case "=": return count == n;
                case "<>": return count != n;
                case "<": return count < n;
                case ">": return count > n;
                case "<=": return count <= n;
                default: return count >= n;
            }
        }

        /// <summary>COUNTIF's match: numbers by value, text without regard to case.</summary>
        private static bool SameValue(object a, object b)
        {
            if (a == null || b == null) return false;
            if (a is double x && b is double y) return x == y;
            if (a is double || b is double) return false;
            return string.Equals(Convert.ToString(a, CultureInfo.CurrentCulture), Convert.ToString(b, CultureInfo.CurrentCulture), StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
