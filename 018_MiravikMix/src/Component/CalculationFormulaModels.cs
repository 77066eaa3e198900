/*
 * Defines the data that moves through a calculation-sheet run. Each input row carries an
 * expression, a code and the current value of its result cell, and it maps to one result with a
 * state, an optional number, a message and the value to write. A batch collects the results in
 * input order. Static helpers on the result compare the existing cell value with the output, so an
 * unchanged cell can be recognised.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Miravik.Mix.Component
{
    /// <summary>
    /// 计算稿一行的值状态。
    /// </summary>
    public enum CalculationValueState
    {
        /// <summary>计算公式为空（或只有注释）：结果格保持原样，原有数值可被其它行按代号引用。</summary>
        Empty,
        /// <summary>已算出数值。</summary>
        Value,
        /// <summary>含单元格引用或函数，需由 Excel 计算，而本次未提供宿主计算（预览）。</summary>
        HostReference,
        /// <summary>
        /// 无法由计算式及其引用得出数值：计算式有误、代号未定义/重复/循环引用、被引用行有错误、
        /// 除数为零或 Excel 无法计算。结果格清空。
        /// </summary>
        DependencyError
    }

    /// <summary>
    /// 计算稿的一行输入：计算公式文本、代号与结果格现有的值。
    /// </summary>
    public class CalculationFormulaRow
    {
        /// <summary>工作表行号。</summary>
        public int Row { get; set; }

        /// <summary>代号（代号列的文本，已去掉首尾空白）。</summary>
        public string Code { get; set; }

        /// <summary>计算公式列的原文（可含 [注释]、×÷ 等）。</summary>
        public string Expression { get; set; }

        /// <summary>结果格现有的值（Value2）。</summary>
        public object ExistingResult { get; set; }

        /// <summary>结果格地址，如 "F5"。</summary>
        public string ResultAddress { get; set; }
    }

    /// <summary>
    /// 一行的计算结果。
    /// </summary>
    public class CalculationFormulaResult
    {
        public int Row { get; set; }

        public CalculationValueState State { get; set; }

        /// <summary>State 为 Value 时的数值。</summary>
        public double? Value { get; set; }

        /// <summary>错误或提示信息；正常时为 null。</summary>
        public string Error { get; set; }

        /// <summary>应写入结果格的值：数值，或 null（清空）。</summary>
        public object OutputValue { get; set; }

        /// <summary>OutputValue 与结果格现有的值不同，需要写入。</summary>
        public bool NeedsWrite { get; set; }

        /// <summary>
        /// Compares a computed output with the cell's current value. A null output matches only a
        /// blank cell. A numeric output matches only when the cell reads as the same double, so 5.0
        /// matches the text "5" but matches neither true nor an empty cell.
        /// </summary>
        internal static bool SameValue(object existing, object output)
        {
            if (output == null)
            {
                return IsBlank(existing);
            }
            double number;
            // Any non-null output that is not a boxed double, such as a boxed int, never counts as
            // the same. The comparison is exact double equality, with no tolerance.
            return output is double expected && TryGetNumber(existing, out number) && number == expected;
        }

        internal static bool IsBlank(object value)
        {
            // Whitespace-only text such as " " is not blank here, because only zero-length strings
            // qualify.
            return value == null || value is DBNull || (value is string text && text.Length == 0);
        }

        /// <summary>结果格的值能否当作数值（数值或可按当前/固定区域解析的文本）。</summary>
        internal static bool TryGetNumber(object value, out double number)
        {
            number = 0;
            // Booleans never count as numbers, even though Excel cells can hold them.
            if (value == null || value is bool || value is DBNull)
            {
                return false;
            }
            if (value is double d) { number = d; }
            else if (value is float f) { number = f; }
            else if (value is int i) { number = i; }
            else if (value is long l) { number = l; }
            else if (value is decimal m) { number = (double)m; }
            else if (value is short s) { number = s; }
            else
            {
                // Any other type, including strings, is turned into invariant-culture text and
                // trimmed. Empty text fails.
                string text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
                // Invariant parsing is tried before the current culture, and NumberStyles.Float
                // allows no thousands separator. So "1.5" gives 1.5 in every culture, while "1,5"
                // succeeds only when the current culture uses a comma as its decimal mark.
                if (string.IsNullOrEmpty(text)
                    || !(double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                        || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number)))
                {
                    return false;
                }
            }
            // NaN and infinities fail even when they arrive as a double or as parsed text. In that
            // case number keeps the value but the method returns false.
            return !double.IsNaN(number) && !double.IsInfinity(number);
        }
    }

    /// <summary>
    /// 一次计算的全部结果（顺序与输入行相同）。
    /// </summary>
    public class CalculationFormulaBatch
    {
        public CalculationFormulaBatch()
        {
            Results = new List<CalculationFormulaResult>();
        }

        /// <summary>
        /// The list is get-only and created once in the constructor, so results are added to it
        /// rather than replacing it.
        /// </summary>
        public List<CalculationFormulaResult> Results { get; }

        /// <summary>有计算式含单元格引用或函数，需由 Excel 计算（来源变化时要重新计算）。</summary>
        public bool HasHostReferences { get; internal set; }

        /// <summary>有行处于 DependencyError。</summary>
        public bool HasErrors
        {
            // Recomputed by scanning Results on every read, so it also reflects rows added after
            // an earlier check.
            get { return Results.Any(r => r.State == CalculationValueState.DependencyError); }
        }
    }
}
