/*
 * Rounds the numbers in an Excel range in one of several modes. ProcessNumbers maps the mode name
 * to a mode method. Each mode method gives Process a value function and, where Excel has a
 * matching function, a formula pattern with {0} for the operand. Process turns off screen
 * updating, runs ProcessArea on each area and then restores the earlier setting. ProcessArea reads
 * formulas and values in bulk, builds an output array from the existing formulas, and writes it
 * back in one assignment only when some cell changed.
 */
using System;
using System.Globalization;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 对选区中的数字做舍入：四舍五入、向上/向下舍入、银行家舍入、取整、取小数。
    /// keepEdit 为 true 时常量改写为等价公式（如 =ROUND(3.14159,2)），便于以后修改位数；
    /// includeFormula 为 true 时公式单元格外包一层舍入函数，否则保持不变。非数字单元格不动。
    /// </summary>
    public static class NumberProcessor
    {
        /// <summary>processingType: round（四舍五入）、ceil（向上舍入）、floor（向下舍入）、bankers（银行家舍入）、truncate（取整）、decimal（取小数）。</summary>
        public static void ProcessNumbers(Excel.Application app, Excel.Range range, string processingType, int decimalPlaces, bool keepEdit, bool includeFormula)
        {
            // Mode names are trimmed and matched without case; null becomes empty and so throws as
            // unknown.
            switch ((processingType ?? "").Trim().ToLowerInvariant())
            {
                case "round":
                    // Example: decimalPlaces 2 gives the pattern ROUND({0},2).
                    Process(app, range, keepEdit, includeFormula, v => RoundHalfAwayFromZero(v, decimalPlaces), "ROUND({0}," + decimalPlaces + ")");
                    break;
                case "ceil":
                case "ceiling":
                case "roundup":
                    ProcessCeil(app, range, decimalPlaces, keepEdit, includeFormula);
                    break;
                case "floor":
                case "rounddown":
                    ProcessFloor(app, range, decimalPlaces, keepEdit, includeFormula);
                    break;
                case "bankers":
                    ProcessBankersRounding(app, range, decimalPlaces, keepEdit, includeFormula);
                    break;
                case "truncate":
                case "int":
                    // truncate and int ignore decimalPlaces, and they always leave formula cells
                    // as they are.
                    ProcessTruncate(app, range, keepEdit);
                    break;
                case "decimal":
                    ProcessDecimal(app, range, decimalPlaces, keepEdit);
                    break;
                default:
                    throw new ArgumentException("未知的处理类型: " + processingType);
            }
        }

        /// <summary>银行家舍入（四舍六入五成双）。Excel 没有对应函数，公式单元格与 keepEdit 都写入结果值。</summary>
        public static void ProcessBankersRounding(Excel.Application app, Excel.Range range, int decimalPlaces, bool keepEdit, bool includeFormula)
        {
            // No pattern is passed, so keepEdit writes the value and formula cells get their
            // rounded result when includeFormula is set. Places are clamped, so -2 rounds to whole
            // numbers. Values outside the decimal range throw OverflowException.
            Process(app, range, keepEdit, includeFormula, v => (double)Math.Round((decimal)v, Clamp(decimalPlaces), MidpointRounding.ToEven), null);
        }

        /// <summary>向上舍入（远离零，同 ROUNDUP）。</summary>
        public static void ProcessCeil(Excel.Application app, Excel.Range range, int decimalPlaces, bool keepEdit, bool includeFormula)
        {
            Process(app, range, keepEdit, includeFormula, v => Directed(v, decimalPlaces, true), "ROUNDUP({0}," + decimalPlaces + ")");
        }

        /// <summary>向下舍入（趋向零，同 ROUNDDOWN）。</summary>
        public static void ProcessFloor(Excel.Application app, Excel.Range range, int decimalPlaces, bool keepEdit, bool includeFormula)
        {
            Process(app, range, keepEdit, includeFormula, v => Directed(v, decimalPlaces, false), "ROUNDDOWN({0}," + decimalPlaces + ")");
        }

        /// <summary>取小数：保留小数部分（按位数四舍五入），公式单元格不动。</summary>
        public static void ProcessDecimal(Excel.Application app, Excel.Range range, int decimalPlaces, bool keepEdit)
        {
            Process(app, range, keepEdit, false, v => RoundHalfAwayFromZero(v - Math.Truncate(v), decimalPlaces),
                "ROUND({0}-TRUNC({0})," + decimalPlaces + ")");
        }

        /// <summary>取整：去掉小数部分（同 TRUNC），公式单元格不动。</summary>
        public static void ProcessTruncate(Excel.Application app, Excel.Range range, bool keepEdit)
        {
            Process(app, range, keepEdit, false, Math.Truncate, "TRUNC({0})");
        }

        private static int Clamp(int decimalPlaces)
        {
            // Example: 20 becomes 15 and -1 becomes 0.
            return Math.Max(0, Math.Min(15, decimalPlaces));
        }

        private static double RoundHalfAwayFromZero(double v, int decimalPlaces)
        {
            // Non-negative places round through decimal so binary midpoints round as written:
            // 2.675 to 2 places gives 2.68.
            if (decimalPlaces >= 0)
                return (double)Math.Round((decimal)v, Clamp(decimalPlaces), MidpointRounding.AwayFromZero);
            // Negative places round to tens, hundreds and so on: 1234.5 with -2 gives 1234.5/100 =
            // 12.345, which rounds to 12, so the result is 1200.
            double factor = Math.Pow(10, -decimalPlaces);
            return Math.Round(v / factor, MidpointRounding.AwayFromZero) * factor;
        }

        /// <summary>
        /// Scales by 10^|places| (at most 15 factors of ten), truncates toward zero, and when
        /// awayFromZero adds one unit in the value's sign if anything was cut off. Example: 3.141
        /// with 2 places gives 314.1, then 314, then 315, so the result is 3.15. With -1 places,
        /// 123 gives 12.3, then 13, so the result is 130.
        /// </summary>
        private static double Directed(double v, int decimalPlaces, bool awayFromZero)
        {
            decimal factor = 1m;
            for (int i = 0; i < Math.Abs(decimalPlaces) && i < 15; i++) factor *= 10m;
            decimal d = (decimal)v;
            decimal scaled = decimalPlaces >= 0 ? d * factor : d / factor;
            decimal t = Math.Truncate(scaled);
            if (awayFromZero && t != scaled) t += Math.Sign(scaled);
            return (double)(decimalPlaces >= 0 ? t / factor : t * factor);
        }

        private static void Process(Excel.Application app, Excel.Range range, bool keepEdit, bool includeFormula,
            Func<double, double> compute, string formulaPattern)
        {
            if (range == null) throw new ArgumentNullException(nameof(range));
            // Starts as true so that a failed read still leaves updating switched on afterwards.
            bool screenUpdating = true;
            if (app != null)
            {
                // Failures to read or set ScreenUpdating are ignored so the rounding still runs.
                try { screenUpdating = app.ScreenUpdating; app.ScreenUpdating = false; } catch { }
            }
            try
            {
                foreach (Excel.Range area in range.Areas)
                {
                    ProcessArea(area, keepEdit, includeFormula, compute, formulaPattern);
                }
            }
            finally
            {
                if (app != null)
                {
                    try { app.ScreenUpdating = screenUpdating; } catch { }
                }
            }
        }

        private static void ProcessArea(Excel.Range area, bool keepEdit, bool includeFormula,
            Func<double, double> compute, string formulaPattern)
        {
            object formulasObj = area.Formula;
            object valuesObj = area.Value2;
            object[,] formulas = formulasObj as object[,];
            object[,] values = valuesObj as object[,];
            // A single-cell area returns scalars, not arrays; they are wrapped in 1x1 arrays so
            // one loop handles both cases.
            if (formulas == null)
            {
                formulas = new object[1, 1];
                formulas[0, 0] = formulasObj;
                values = new object[1, 1];
                values[0, 0] = valuesObj;
            }

            // Bounds are read from the arrays instead of assumed; output uses zero-based indexes.
            int r0 = formulas.GetLowerBound(0), c0 = formulas.GetLowerBound(1);
            int vr0 = values.GetLowerBound(0), vc0 = values.GetLowerBound(1);
            int rows = formulas.GetLength(0), cols = formulas.GetLength(1);
            var output = new object[rows, cols];
            bool changed = false;
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    object formula = formulas[r0 + i, c0 + j];
                    object value = values[vr0 + i, vc0 + j];
                    // Starts from the existing formula or constant so unchanged cells are written
                    // back as they were.
                    output[i, j] = formula;
                    // Only double values count as numbers; text, blanks and other values are
                    // skipped.
                    if (!(value is double)) continue;
                    double number = (double)value;
                    string text = formula as string;
                    bool isFormula = text != null && text.StartsWith("=", StringComparison.Ordinal);
                    if (isFormula)
                    {
                        if (!includeFormula) continue;
                        // With a pattern the old formula is wrapped, so =A1*2 under ROUND with 2
                        // places becomes =ROUND((A1*2),2). Without one, the cell gets the computed
                        // value of its current result.
                        output[i, j] = formulaPattern != null
                            ? "=" + string.Format(CultureInfo.InvariantCulture, formulaPattern, "(" + text.Substring(1) + ")")
                            : (object)compute(number);
                    }
                    else if (keepEdit && formulaPattern != null)
                    {
                        // The round-trip format keeps the constant in full; 3.14159 under ROUNDUP
                        // with 1 place becomes =ROUNDUP(3.14159,1).
                        output[i, j] = "=" + string.Format(CultureInfo.InvariantCulture, formulaPattern, number.ToString("R", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        output[i, j] = compute(number);
                    }
                    changed = true;
                }
            }

            // No write happens when no cell changed.
            if (!changed) return;
            if (rows == 1 && cols == 1)
                area.Formula = output[0, 0];
            else
                area.Formula = output;
        }
    }
}
