/*
 * Applies add, subtract, multiply or divide with one operand to the editable numeric cells of a
 * single contiguous visible selection. Results are written back in place, or into a new column to
 * the right of the used range, either as rounded values or as ROUND formulas. PerformCalculation
 * reads values and formulas into matrices, masks them down to editable number cells, and computes
 * new matrices. It then snapshots the output range for undo before writing, and on failure commits
 * or aborts that undo session. ExcelAppContext wraps the work, switching off screen updating,
 * events, alerts and automatic calculation and restoring them afterwards.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Miravik.Common;
using Miravik.Mix.Common;

using Miravik.Excel;

namespace Miravik.Excel.RangeEngine
{
    /// <summary>
    /// 数值运算服务
    /// </summary>
    public static partial class NumberCalculator
    {
        /// <summary>
        /// Only a logging threshold: a selection above this count gets an info line and is still
        /// processed.
        /// </summary>
        private const long MaxCalculationCells = 100000;

        /// <summary>
        /// 执行批量运算
        /// </summary>
        public static CalculatorResult PerformCalculation(
            Application app,
            Range target,
            string operation,
            double operand,
            bool useFormula = false,
            int precision = 2,
            string resultDisplay = "replace",
            bool strictProtection = false)
        {
            // Declared outside the try so the catch can tell whether an undo session exists and
            // whether cells may already have been written.
            string token = null;
            bool undoWritten = false;
            bool undoCommitted = false;

            try
            {
                LogHelper.WriteLog("=== NumberCalculator.PerformCalculation 开始处理 ===");
                LogHelper.WriteLog($"参数: operation={operation}, operand={operand}, useFormula={useFormula}, precision={precision}, resultDisplay={resultDisplay}");

                var result = new CalculatorResult
                {
                    Success = true,
                    ProcessedCells = 0,
                    Message = "运算完成"
                };

                // All Excel work runs inside this context, so screen updating, events, alerts and
                // calculation mode are restored when the block exits, by early return or exception
                // as well.
                using (new ExcelAppContext(app))
                {
                    var visible = ExcelUtil.TryVisible(target, 0L);
                    if (visible == null)
                    {
                        result.Success = false;
                        result.Message = "无法获取可见范围";
                        return result;
                    }

                    // A filtered selection that splits into several blocks is rejected, because
                    // the matrices below are mapped onto one rectangle.
                    if (!HasSingleArea(visible))
                    {
                        result.Success = false;
                        result.Message = "数值运算暂不支持筛选后的不连续选区，请取消筛选或选择连续区域后再执行";
                        return result;
                    }

                    var cellCount = RangeMetrics.GetRangeCellCount(visible);
                    if (cellCount > MaxCalculationCells)
                    {
                        LogHelper.Info($"数值运算选区包含 {cellCount:N0} 个单元格，超过提示阈值 {MaxCalculationCells:N0}，将继续处理。");
                    }

                    var ws = visible.Worksheet;
                    var reader = new RangeReader(ws);
                    var values = reader.ReadValues(visible);
                    var formulas = reader.ReadFormulas(visible);
                    // Null cells count as numbers in this mask, but TryConvertToDouble rejects
                    // null, so an editable blank cell is neither counted nor given a value.
                    var numberMask = MaskComposer.IsNumber(values, includeNullAsZero: true);
                    // A cell is processed only when it is both a number and editable;
                    // strictProtection and the sampling probe decide editability.
                    var editableMask = EditabilityMask.Build(visible, strictProtection, new SamplingLockedProbe(16));
                    var editableNumberMask = MaskComposer.And(numberMask, editableMask);

                    // Both output matrices share the shape of values, so index [i, j] always
                    // refers to the same cell of visible.
                    var newValues = new object[values.GetLength(0), values.GetLength(1)];
                    var newFormulas = new object[values.GetLength(0), values.GetLength(1)];

                    // 仅对可编辑的数值单元格执行运算，其余单元格保持原值。
                    for (int i = 0; i < values.GetLength(0); i++)
                    {
                        for (int j = 0; j < values.GetLength(1); j++)
                        {
                            if (editableNumberMask[i, j])
                            {
                                object cellValue = values[i, j];
                                if (TryConvertToDouble(cellValue, out double numericValue))
                                {
                                    // An unknown operation throws ArgumentException, which the
                                    // outer catch turns into a failed result.
                                    double calculatedValue = PerformOperation(numericValue, operand, operation);

                                    // In formula mode newValues keeps the unrounded result and
                                    // newFormulas holds the ROUND text; in value mode only
                                    // newValues is filled, with the rounded number.
                                    if (useFormula)
                                    {
                                        string formula = BuildFormula(cellValue, operand, operation, precision);
                                        newFormulas[i, j] = formula;
                                        newValues[i, j] = calculatedValue;
                                    }
                                    else
                                    {
                                        newValues[i, j] = RoundToPrecision(calculatedValue, precision);
                                    }

                                    result.ProcessedCells++;
                                }
                            }
                            else
                            {
                                // 保持原值
                                newValues[i, j] = values[i, j];
                                newFormulas[i, j] = formulas[i, j];
                            }
                        }
                    }

                    // With nothing processed the sheet is left untouched and no undo session is
                    // opened.
                    if (result.ProcessedCells > 0)
                    {
                        Range outputRange = visible;
                        Range resultRange = null;
                        try
                        {
                            if (resultDisplay == "newColumn")
                            {
                                // 新列显示
                                var usedWs = visible.Worksheet;
                                int dataTopRow = visible.Row;
                                // The header goes one row above the data, so data starting in row
                                // 1 leaves no room for it. The exception reaches the outer catch
                                // before any undo token exists.
                                if (dataTopRow <= 1)
                                    throw new InvalidOperationException("新列显示需要在数据区域上方保留标题行");
                                int dataBottomRow = dataTopRow + newValues.GetLength(0) - 1;
                                // The result column is the first one right of the used range: a
                                // used range starting at column B with 3 columns gives 2+3-1=4, so
                                // column 5. resultRange runs from the header row to the last data
                                // row, so the snapshot covers the header cell too.
                                int resultColumn = GetCalculatorUsedColumnCount(usedWs) + 1;
                                resultRange = GetCalculatorWorksheetRange(
                                    usedWs,
                                    dataTopRow - 1,
                                    resultColumn,
                                    dataBottomRow,
                                    resultColumn);
                                outputRange = resultRange;
                            }

                            // The session begins only once the output range is known, so the
                            // snapshot covers exactly the cells about to change. The token is also
                            // stored on UnDoManager.token.
                            token = UnDoManager.Begin("IxmeZo");
                            UnDoManager.token = token;
                            UnDoManager.SnapshotRangeLite(
                                token,
                                outputRange.Worksheet.Name,
                                outputRange,
                                UnDoOperationType.单元格操作);
                            UnDoManager.SnapshotWindowView(token, app);
                            // If the snapshot cannot restore exactly, the write is refused before
                            // anything changes; undoWritten is still false, so the catch aborts
                            // the session.
                            if (!UnDoManager.CanRestoreExactly(token, out var restoreBlocker))
                            {
                                throw new InvalidOperationException(
                                    $"无法创建完整的数值运算撤销快照：{restoreBlocker}");
                            }
                            // From here on cells may be modified, so a failure must commit the
                            // partial snapshot rather than abort it.
                            undoWritten = true;

                            // 写入结果
                            if (resultDisplay == "newColumn")
                            {
                                // WriteToNewColumn recomputes the column from the used range; it
                                // lands on resultRange because nothing is written between the two
                                // calculations.
                                WriteToNewColumn(app, visible, newValues, newFormulas, useFormula, operation);
                            }
                            else
                            {
                                var writer = new RangeWriter(visible.Worksheet);
                                if (useFormula)
                                {
                                    // WriteByMask writes only where editableNumberMask is true, so
                                    // locked or non-numeric cells keep their content in replace
                                    // mode.
                                    writer.WriteByMask(visible, editableNumberMask, newFormulas);
                                }
                                else
                                {
                                    writer.WriteByMask(visible, editableNumberMask, newValues);
                                }
                            }

                            UnDoManager.Commit(token, "撤销 加减乘除 操作");
                            undoCommitted = true;
                            // Clearing token after the commit makes the catch skip undo handling
                            // if anything later throws.
                            token = null;
                        }
                        finally
                        {
                            // Only the range created for the new column is released; outputRange
                            // may be visible itself and is left alone.
                            if (resultRange != null && System.Runtime.InteropServices.Marshal.IsComObject(resultRange))
                            {
                                RangeEngineer.ReleaseComObject(resultRange);
                            }
                        }
                    }
                }

                // Also reached when every masked cell failed conversion, for example a selection
                // of blanks.
                if (result.ProcessedCells == 0)
                {
                    result.Success = false;
                    result.Message = "未处理任何单元格，请确认选区包含可编辑的普通数值单元格";
                }
                else
                {
                    result.Message = $"运算完成，共处理 {result.ProcessedCells} 个单元格";
                }

                LogHelper.WriteLog("NumberCalculator.PerformCalculation 完成: " + result.Message);
                return result;
            }
            catch (Exception ex)
            {
                // No token means the failure came before the session began or after it was
                // committed, so there is nothing to finish.
                if (!string.IsNullOrEmpty(token))
                {
                    // If cells may already have changed, committing under its own label lets the
                    // user undo the partial write; otherwise the session is discarded.
                    if (undoWritten && !undoCommitted)
                    {
                        UnDoManager.Commit(token, "撤销 未完成的加减乘除 操作");
                    }
                    else
                    {
                        UnDoManager.Abort(token);
                    }
                }
                LogHelper.Error($"数值运算失败: {ex.Message}", ex);

                // ProcessedCells is reported as 0 on failure even if some cells were counted
                // before the exception.
                return new CalculatorResult
                {
                    Success = false,
                    Message = $"运算失败: {ex.Message}",
                    ProcessedCells = 0
                };
            }
        }

        /// <summary>
        /// 运算结果结构
        /// </summary>
        public class CalculatorResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int ProcessedCells { get; set; }
        }

        /// <summary>
        /// 运算设置
        /// </summary>
        public class CalculatorSettings
        {
            public bool UseFormula { get; set; }
            public int Precision { get; set; } = 2;
            public string ResultDisplay { get; set; } = "replace"; // replace or newColumn
        }

        /// <summary>
        /// 执行运算
        /// </summary>
        private static double PerformOperation(double value, double operand, string operation)
        {
            // Operation names match regardless of case through ToLower, so "Divide" works.
            // Dividing by zero returns the value unchanged: 8 / 0 yields 8.
            switch (operation.ToLower())
            {
                case "add":
                    return value + operand;
                case "subtract":
                    return value - operand;
                case "multiply":
                    return value * operand;
                case "divide":
                    if (operand == 0)
                        return value;
                    return value / operand;
                default:
                    throw new ArgumentException($"不支持的运算类型: {operation}");
            }
        }

        /// <summary>
        /// 构建公式
        /// </summary>
        private static string BuildFormula(
            object originalValue,
            double operand,
            string operation,
            int precision)
        {
            // The cell value is embedded as literal text, not as a cell reference: value 12.5,
            // operand 3, "multiply", precision 2 gives =ROUND(12.5*3,2).
            string valueStr = originalValue.ToString();

            // 构建运算符
            string symbol;
            switch (operation.ToLower())
            {
                case "add":
                    symbol = "+";
                    break;
                case "subtract":
                    symbol = "-";
                    break;
                case "multiply":
                    symbol = "*";
                    break;
                case "divide":
                    symbol = "/";
                    break;
                default:
                    throw new ArgumentException($"不支持的运算类型: {operation}");
            }

            return $"=ROUND({valueStr}{symbol}{operand},{precision})";
        }

        /// <summary>
        /// 保留指定小数位
        /// </summary>
        private static double RoundToPrecision(double value, int precision)
        {
            // Math.Round rejects negative digit counts, so a negative precision returns the value
            // unrounded. AwayFromZero rounds 2.5 at precision 0 to 3, where banker's rounding
            // would give 2.
            if (precision < 0)
                return value;

            return Math.Round(value, precision, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// 将任意值尝试转换为 double
        /// </summary>
        private static bool TryConvertToDouble(object value, out double result)
        {
            // Handles boxed double, int, float and decimal, and parses strings with the current
            // culture's number format. Any other type, null included, gives false with result left
            // at 0.
            result = 0;

            if (value == null)
                return false;

            if (value is double)
            {
                result = (double)value;
                return true;
            }

            if (value is int)
            {
                result = (int)value;
                return true;
            }

            if (value is float)
            {
                result = (float)value;
                return true;
            }

            if (value is decimal)
            {
                result = (double)(decimal)value;
                return true;
            }

            if (value is string)
            {
                if (double.TryParse((string)value, out result))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only for a non-null range made of exactly one area.
        /// </summary>
        private static bool HasSingleArea(Range range)
        {
            Areas areas = null;
            if (range == null) return false;
            areas = range.Areas;
            return areas != null && areas.Count == 1;
        }

        private static int GetCalculatorUsedColumnCount(Worksheet worksheet)
        {
            Range usedRange = null;
            Range usedColumns = null;
            // Returns the number of the last used column, or 0 when UsedRange is null: a used
            // range starting at column C with 4 columns gives 3+4-1=6.
            usedRange = ((_Worksheet)worksheet).UsedRange;
            if (usedRange == null)
            {
                return 0;
            }

            usedColumns = usedRange.Columns;
            return usedRange.Column + usedColumns.Count - 1;
        }

        private static Range GetCalculatorWorksheetCell(Worksheet worksheet, int row, int column)
        {
            return ((_Worksheet)worksheet).Cells[row, column] as Range;
        }

        private static Range GetCalculatorWorksheetRange(
            Worksheet worksheet,
            int startRow,
            int startColumn,
            int endRow,
            int endColumn)
        {
            // Builds an A1 address and resolves it through get_Range: rows 4 to 10 in column 5
            // give "E4:E10".
            string address = BuildCalculatorCellAddress(startRow, startColumn)
                             + ":"
                             + BuildCalculatorCellAddress(endRow, endColumn);
            return ((_Worksheet)worksheet).get_Range(address);
        }

        private static string BuildCalculatorCellAddress(int row, int column)
        {
            return BuildCalculatorColumnAddress(column) + row.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This is bijective base 26: decrementing before the remainder maps 26 to Z and 27 to AA.
        /// Tracing 28: 27%26=1 gives B and 27/26=1, then 0%26=0 gives A, so "AB". Column 0 or less
        /// gives an empty string.
        /// </summary>
        private static string BuildCalculatorColumnAddress(int column)
        {
            string address = string.Empty;
            var currentColumn = column;
            while (currentColumn > 0)
            {
                currentColumn--;
                address = ((char)('A' + (currentColumn % 26))).ToString() + address;
                currentColumn /= 26;
            }
            return address;
        }

        /// <summary>
        /// 写入到新列
        /// </summary>
        private static void WriteToNewColumn(
            Application app,
            Range originalRange,
            object[,] values,
            object[,] formulas,
            bool useFormula,
            string operation)
        {
            Range newRange = null;
            try
            {
                Worksheet ws = originalRange.Worksheet;
                // Column and rows are derived the same way as resultRange in PerformCalculation,
                // so this writes into the snapshotted cells, with the header at firstDataRow - 1.
                int usedLastColumn = GetCalculatorUsedColumnCount(ws);
                int firstDataRow = originalRange.Row;
                int lastDataRow = originalRange.Row + values.GetLength(0) - 1;
                int resultColumn = usedLastColumn + 1;

                newRange = GetCalculatorWorksheetRange(
                    ws,
                    firstDataRow,
                    resultColumn,
                    lastDataRow,
                    resultColumn);

                var headerCell = GetCalculatorWorksheetCell(ws, firstDataRow - 1, resultColumn);
                headerCell.set_Value(Type.Missing, $"运算结果({operation})");

                // 写入值或公式
                if (useFormula)
                {
                    // The whole matrix is assigned in one call; unprocessed entries carry the
                    // original values or formulas copied in the caller's loop.
                    newRange.Formula = formulas;
                }
                else
                {
                    newRange.Value2 = values;
                }

                // 选中新列
                newRange.Select();
            }
            catch (Exception ex)
            {
                LogHelper.Error($"写入新列失败: {ex.Message}", ex);
                // Rethrown after logging so PerformCalculation's catch can commit the undo session
                // for a partial write.
                throw;
            }
            finally
            {
                if (newRange != null)
                    RangeEngineer.ReleaseComObject(newRange);
            }
        }
    }

    internal static partial class RangeEngineCom
    {
        /// <summary>
        /// Release errors are swallowed so cleanup never replaces the caller's own result or
        /// exception.
        /// </summary>
        internal static void ReleaseComObject(object comObject)
        {
            if (comObject == null) return;

            try
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(comObject))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
                // 释放失败不影响主流程。
            }
        }

        internal static string GetSafeRangeAddress(
            Range range,
            bool removeDollar = true,
            bool includeWorksheet = false,
            string fallback = "")
        {
            // A null range, or a failure reading the address, yields fallback, with a null
            // fallback turned into an empty string.
            if (range == null) return fallback ?? string.Empty;

            try
            {
                var address = range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1);
                if (address != null)
                {
                    var value = Convert.ToString(address);
                    if (includeWorksheet)
                    {
                        var sheetName = range.Worksheet?.Name;
                        if (!string.IsNullOrWhiteSpace(sheetName))
                        {
                            // Embedded apostrophes are doubled inside the quotes: a sheet named
                            // It's gives 'It''s'!$A$1, which becomes 'It''s'!A1 when removeDollar
                            // is set.
                            value = "'" + sheetName.Replace("'", "''") + "'!" + value;
                        }
                    }

                    return removeDollar ? value.Replace("$", string.Empty) : value;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("RangeEngine 获取区域地址失败，使用兜底地址: " + ex.Message);
            }

            return fallback ?? string.Empty;
        }
    }

    /// <summary>
    /// Captures four application settings in the constructor and restores them in Dispose.
    /// Stopwatch starts at construction and stops on dispose, so it times the guarded block.
    /// </summary>
    public sealed class ExcelAppContext : IDisposable
    {
        private readonly Application _app;
        private readonly bool _oldScreenUpdating;
        private readonly bool _oldEnableEvents;
        private readonly XlCalculation _oldCalc;
        private readonly bool _oldDisplayAlerts;
        public readonly System.Diagnostics.Stopwatch Stopwatch = System.Diagnostics.Stopwatch.StartNew();

        public ExcelAppContext(Application app)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _oldScreenUpdating = _app.ScreenUpdating;
            _oldEnableEvents = _app.EnableEvents;
            _oldCalc = _app.Calculation;
            _oldDisplayAlerts = _app.DisplayAlerts;

            _app.ScreenUpdating = false;
            _app.EnableEvents = false;
            _app.DisplayAlerts = false;
            // Calculation is written only when it is not already manual.
            if (_app.Calculation != XlCalculation.xlCalculationManual)
                _app.Calculation = XlCalculation.xlCalculationManual;
        }

        public void Dispose()
        {
            try
            {
                // The restore runs inside try so the stopwatch stops even if a setter throws; such
                // an exception still propagates.
                _app.ScreenUpdating = _oldScreenUpdating;
                _app.EnableEvents = _oldEnableEvents;
                _app.DisplayAlerts = _oldDisplayAlerts;
                _app.Calculation = _oldCalc;
            }
            finally
            {
                Stopwatch.Stop();
            }
        }
    }

    /// <summary>
    /// The constructor orders the corners so R1&lt;=R2 and C1&lt;=C2: Rect(5,3,2,7) covers rows 2
    /// to 5 and columns 3 to 7, with Rows 4 and Cols 5. IsValid can be false only when fields are
    /// assigned directly.
    /// </summary>
    public struct Rect
    {
        public int R1, C1, R2, C2;

        public Rect(int r1, int c1, int r2, int c2)
        {
            R1 = Math.Min(r1, r2);
            C1 = Math.Min(c1, c2);
            R2 = Math.Max(r1, r2);
            C2 = Math.Max(c1, c2);
        }

        public int Rows => R2 - R1 + 1;
        public int Cols => C2 - C1 + 1;
        public bool IsValid => R1 <= R2 && C1 <= C2;

        public override string ToString()
            => $"[{R1},{C1}]..[{R2},{C2}]";
    }
}
