/*
 * Helpers for Excel COM ranges: column letters and A1 addresses, clipping a rectangle to a base
 * range, reading merge state, and formula evaluation that falls back from the worksheet to the
 * application and then to a temporary workbook. TryVisible first checks that the range has areas
 * and shrinks whole-row or whole-column selections to the used range. It then refuses ranges above
 * a cell limit and asks for the visible cells. If that request fails, it returns the range itself
 * only when no row or column is hidden. Ranges created along the way are released in finally
 * blocks unless they are handed to the caller, who then owns them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miravik.Common;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.RangeEngine
{
    internal static class ExcelUtil
    {
        /// <summary>
        /// Cell-count ceiling used by the one-argument TryVisible; larger targets return null
        /// instead of enumerating visible cells.
        /// </summary>
        private const long MaxVisibleRangeCells = 200000;
        /// <summary>
        /// Area count above which HasSupportedAreaCount logs a slowness note; it never rejects the
        /// range on this count.
        /// </summary>
        private const int LargeVisibleRangeWarningAreas = 1000;
        /// <summary>
        /// Most rows or columns per area that RangeDimensionHasHidden inspects one by one; beyond
        /// this the area counts as hidden.
        /// </summary>
        private const int MaxHiddenDimensionScan = 5000;

        /// <summary>
        /// Bijective base-26: subtracting one before each digit makes 26 map to Z rather than A0.
        /// Example: 28 becomes 27, which gives B; then 1 becomes 0, which gives A; the result is
        /// AB. Zero or negative input throws.
        /// </summary>
        public static string ColLetters(int col)
        {
            if (col <= 0) throw new ArgumentOutOfRangeException(nameof(col));
            var s = new System.Text.StringBuilder();
            while (col > 0)
            {
                col -= 1;
                s.Insert(0, (char)('A' + (col % 26)));
                col /= 26;
            }
            return s.ToString();
        }

        public static string RectToA1(Rect rc)
        {
            // Builds a fully absolute address, e.g. R1=2, C1=1, R2=5, C2=3 gives $A$2:$C$5.
            return "$" + ColLetters(rc.C1) + "$" + rc.R1 + ":$" + ColLetters(rc.C2) + "$" + rc.R2;
        }

        public static Microsoft.Office.Interop.Excel.Range TryVisible(this Microsoft.Office.Interop.Excel.Range rng)
        {
            // Extension form that applies the default ceiling of 200000 cells.
            return TryVisible(rng, MaxVisibleRangeCells);
        }

        public static Microsoft.Office.Interop.Excel.Range TryVisible(Microsoft.Office.Interop.Excel.Range rng, long maxCells)
        {
            if (rng == null) return null;

            Microsoft.Office.Interop.Excel.Range normalized = null;
            Microsoft.Office.Interop.Excel.Range returned = null;
            // ownsNormalized is set only when the used-range intersection produced a new Range, so
            // the finally block does not release the caller's own input through normalized.
            bool ownsNormalized = false;
            // Set just before a successful return; until then the finally block treats returned as
            // a leftover and releases it.
            bool returnedToCaller = false;
            try
            {
                if (!HasSupportedAreaCount(rng))
                {
                    LogHelper.Info("获取可见单元格时原始选区无有效区域，已跳过 UsedRange 求交。");
                    return null;
                }

                // From here on rng is the possibly shrunk range; null means the selection was
                // unusable or missed the used range.
                normalized = LimitFullRowOrColumnToUsedRange(rng, out ownsNormalized);
                rng = normalized;
                if (rng == null) return null;

                // A failed count falls back to long.MaxValue, which exceeds any positive maxCells,
                // so an unreadable size is treated as too large; a maxCells of zero or less turns
                // the limit off.
                if (maxCells > 0 && GetRangeCellCount(rng, "获取可见单元格", long.MaxValue) > maxCells)
                {
                    LogHelper.Info("获取可见单元格时目标区域过大，已跳过 SpecialCells 枚举。当前上限为 "
                        + maxCells + " 个单元格");
                    return null;
                }

                // Checked again because the used-range intersection can have different areas from
                // the input.
                if (!HasSupportedAreaCount(rng))
                {
                    LogHelper.Info("获取可见单元格时选区无有效区域，已跳过 SpecialCells 枚举。");
                    return null;
                }

                try
                {
                    returned = ExcelFunction.SpecialCellsWithin(ResolveHostApplication(), rng, XlCellType.xlCellTypeVisible);
                    // Visible cells are requested only within rng; a null or area-less result ends
                    // in null rather than an empty range.
                    if (!HasSupportedAreaCount(returned))
                    {
                        LogHelper.Info("可见单元格选区无有效区域，已跳过后续处理。");
                        return null;
                    }

                    returnedToCaller = true;
                    return returned;
                }
                catch (Exception ex)
                {
                    LogHelper.Info("获取可见单元格失败，尝试WPS兼容回退: " + ex.Message);
                    // Fallback for when visible-cell enumeration throws. The whole range may stand
                    // in for its visible cells only if no row or column is hidden. Uncertainty
                    // counts as hidden, so the result is then null.
                    if (HasHiddenRowsOrColumns(rng, "获取可见单元格"))
                    {
                        LogHelper.Info("获取可见单元格失败且存在隐藏行列，已保守返回空区域。");
                        return null;
                    }

                    // An owned normalized range is handed over directly; otherwise Intersect(rng,
                    // rng) supplies a separate Range for the caller to release.
                    returned = ownsNormalized ? rng : DuplicateRangeForReturn(rng);
                    if (returned == null) return null;

                    // Clearing normalized and ownsNormalized transfers ownership to the caller, so
                    // the finally block does not release the object being returned.
                    if (ownsNormalized)
                    {
                        normalized = null;
                        ownsNormalized = false;
                    }

                    returnedToCaller = true;
                    return returned;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("获取可见单元格失败或无可见匹配: " + ex.Message);
                return null;
            }
            finally
            {
                // Releases a result that was obtained but not handed to the caller, and any
                // normalized range still owned at this point.
                if (!returnedToCaller && returned != null)
                    RangeEngineCom.ReleaseComObject(returned);

                if (ownsNormalized && normalized != null)
                    RangeEngineCom.ReleaseComObject(normalized);
            }
        }

        /// <summary>
        /// Intersecting a range with itself yields a new Range over the same cells; a missing
        /// Application or a COM failure gives null.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range DuplicateRangeForReturn(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null) return null;

            try
            {
                var app = ResolveHostApplication();
                return app?.Intersect(range, range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("复制可见区域回退 Range 失败，已返回空区域: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns true, meaning treat as hidden, on null input and on any failure, so the
        /// visible-cells fallback is skipped whenever hidden state is unknown.
        /// </summary>
        private static bool HasHiddenRowsOrColumns(
            Microsoft.Office.Interop.Excel.Range range,
            string context)
        {
            if (range == null) return true;

            Microsoft.Office.Interop.Excel.Areas areas = null;
            try
            {
                areas = range.Areas;
                var areaCount = areas == null ? 0 : areas.Count;
                // COM areas are 1-based; rows are checked before columns, and the first hidden one
                // ends the scan.
                for (var areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                {
                    Microsoft.Office.Interop.Excel.Range area = null;
                    area = areas[areaIndex];
                    if (RangeDimensionHasHidden(area, true, context))
                        return true;
                    if (RangeDimensionHasHidden(area, false, context))
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Info(context + "检测隐藏行列失败，保守跳过WPS可见区域回退: " + ex.Message);
                return true;
            }
        }

        private static bool RangeDimensionHasHidden(
            Microsoft.Office.Interop.Excel.Range area,
            bool rows,
            string context)
        {
            Microsoft.Office.Interop.Excel.Range dimension = null;
            try
            {
                if (area == null) return true;

                dimension = rows ? area.Rows : area.Columns;
                if (dimension == null) return true;

                // A failed count returns long.MaxValue, which, like a count above 5000, makes the
                // area count as hidden without reading any Hidden flag.
                long count = GetDimensionCount(dimension, rows ? "行数" : "列数", long.MaxValue);
                if (count == long.MaxValue || count > MaxHiddenDimensionScan)
                {
                    LogHelper.Info(context + "检测隐藏" + (rows ? "行" : "列")
                        + "数量过大，保守跳过WPS可见区域回退。");
                    return true;
                }

                // Each row or column is fetched by 1-based index; a missing item or an unreadable
                // Hidden value counts as hidden.
                for (var index = 1; index <= count; index++)
                {
                    Microsoft.Office.Interop.Excel.Range item = null;
                    item = dimension[index, Type.Missing] as Microsoft.Office.Interop.Excel.Range;
                    if (item == null || ReadComBool(item.Hidden, true))
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Info(context + "检测隐藏" + (rows ? "行" : "列")
                    + "失败，保守跳过WPS可见区域回退: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Null, or any value Convert.ToBoolean rejects, yields defaultValue instead of an
        /// exception.
        /// </summary>
        private static bool ReadComBool(object value, bool defaultValue)
        {
            try
            {
                if (value == null) return defaultValue;
                return Convert.ToBoolean(value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Null or zero areas mean there is no usable range; a very large area count is only logged
        /// and still passes.
        /// </summary>
        private static bool HasSupportedAreaCount(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null) return false;
            var areaCount = range.Areas.Count;
            if (areaCount > LargeVisibleRangeWarningAreas)
                LogHelper.Info("选区包含 " + areaCount + " 个不连续区域，将按区域顺序处理，执行时间可能较长。");
            return areaCount > 0;
        }

        /// <summary>
        /// Returns the input unchanged and not owned when the worksheet is unavailable or the
        /// selection spans neither every row nor every column.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range LimitFullRowOrColumnToUsedRange(
            Microsoft.Office.Interop.Excel.Range range,
            out bool ownsRange)
        {
            ownsRange = false;
            if (range == null) return null;

            Microsoft.Office.Interop.Excel.Worksheet ws = null;
            Microsoft.Office.Interop.Excel.Range worksheetRows = null;
            Microsoft.Office.Interop.Excel.Range worksheetColumns = null;
            Microsoft.Office.Interop.Excel.Range rowsRange = null;
            Microsoft.Office.Interop.Excel.Range columnsRange = null;
            Microsoft.Office.Interop.Excel.Range usedRange = null;
            Microsoft.Office.Interop.Excel.Range returned = null;

            ws = range.Worksheet;
            if (ws == null) return range;

            worksheetRows = ws.Rows;
            worksheetColumns = ws.Columns;
            rowsRange = range.Rows;
            columnsRange = range.Columns;
            // Selection counts fall back to long.MaxValue and sheet counts to 0. An unreadable
            // sheet size therefore ends in null, while an unreadable selection size counts as
            // covering the whole sheet and is shrunk below.
            var rowCount = GetDimensionCount(rowsRange, "选区行数", long.MaxValue);
            var columnCount = GetDimensionCount(columnsRange, "选区列数", long.MaxValue);
            var sheetRows = GetDimensionCount(worksheetRows, "工作表行数", 0);
            var sheetColumns = GetDimensionCount(worksheetColumns, "工作表列数", 0);
            if (rowCount <= 0 || columnCount <= 0 || sheetRows <= 0 || sheetColumns <= 0)
            {
                LogHelper.Info("获取可见单元格时选区或工作表维度不可用，已按无有效选区处理。");
                return null;
            }

            // Example: all of column A has as many rows as the sheet, so with a UsedRange of
            // A1:D20 the intersection is A1:A20.
            var coversAllRows = rowCount >= sheetRows;
            var coversAllColumns = columnCount >= sheetColumns;
            if (!coversAllRows && !coversAllColumns) return range;

            usedRange = ws.UsedRange;
            if (usedRange == null) return null;

            // Intersect yields null when the selection misses the used range; only a non-null
            // result is marked as owned.
            returned = ResolveHostApplication()?.Intersect(range, usedRange);
            ownsRange = returned != null;
            if (returned != null)
                LogHelper.Info("获取可见单元格前已将整行整列选区收缩到已用区域。");
            return returned;
        }

        /// <summary>
        /// A null dimension or a failed count returns the caller's fallback, so each caller decides
        /// how an unknown size is treated.
        /// </summary>
        private static long GetDimensionCount(
            Microsoft.Office.Interop.Excel.Range dimensionRange,
            string dimensionName,
            long fallback)
        {
            if (dimensionRange == null) return fallback;

            try
            {
                return ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info("获取可见单元格时统计" + dimensionName + " Count失败，按兜底值处理: " + ex.Message);
                return fallback;
            }
        }

        /// <summary>
        /// A null range gives a null dimension and hence the fallback.
        /// </summary>
        internal static long GetRangeDimensionCount(
            Microsoft.Office.Interop.Excel.Range range,
            bool rows,
            string dimensionName,
            long fallback)
        {
            return GetDimensionCount(rows ? range?.Rows : range?.Columns, dimensionName, fallback);
        }

        /// <summary>
        /// A null range or a failed count returns fallback; TryVisible passes long.MaxValue so that
        /// an unknown size reads as too large.
        /// </summary>
        internal static long GetRangeCellCount(Microsoft.Office.Interop.Excel.Range range, string operationName, long fallback)
        {
            if (range == null) return fallback;

            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("RangeEngine.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return fallback;
            }
        }

        /// <summary>
        /// This is an iterator, so the area check and its logging run on the first enumeration
        /// rather than at the call.
        /// </summary>
        public static IEnumerable<Microsoft.Office.Interop.Excel.Range> AsAreasOrEmpty(Microsoft.Office.Interop.Excel.Range rng)
        {
            if (!HasSupportedAreaCount(rng))
            {
                LogHelper.Info("枚举选区分块时未取得有效区域，已跳过后续处理。");
                yield break;
            }

            var areas = rng.Areas;
            var areaCount = areas.Count;
            for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
            {
                // Areas are indexed from 1; null entries are skipped.
                var item = areas[areaIndex];
                if (item != null) yield return item;
            }
        }

        /// <summary>
        /// Tries Worksheet.Evaluate, then Application.Evaluate, then a formula written into a
        /// temporary workbook; a scalar result is wrapped as a 1x1 array.
        /// </summary>
        public static object[,] EvaluateArray(Microsoft.Office.Interop.Excel.Worksheet ws, string formula)
        {
            if (ws == null) throw new ArgumentNullException(nameof(ws));
            object v = null;

            try
            {
                v = ws.Evaluate(formula);
            }
            catch (Exception ex)
            {
                LogHelper.Info("Worksheet.Evaluate failed, try Application.Evaluate for WPS compatibility: " + ex.Message);
                var app = ResolveHostApplication();
                // Without an Application, the original worksheet exception is rethrown with its
                // stack intact.
                if (app == null) throw;
                try
                {
                    v = app.Evaluate(formula);
                }
                catch (Exception applicationEx)
                {
                    LogHelper.Info("Application.Evaluate failed, try temporary workbook formula calculation: " + applicationEx.Message);
                    v = EvaluateFormulaInTemporaryWorkbook(app, formula);
                }
            }

            // Array results keep whatever lower bounds the COM call used, so callers read them
            // through GetLowerBound, as RangeReader.ToBoolMask does.
            if (v is object[,] arr) return arr;
            return new object[,] { { v } };
        }

        /// <summary>
        /// Null when the handler instance is absent or reading it throws.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Application ResolveHostApplication()
        {
            try
            {
                return ExcelHandler.Instance?.xlApp;
            }
            catch
            {
                return null;
            }
        }

        private static object EvaluateFormulaInTemporaryWorkbook(Microsoft.Office.Interop.Excel.Application app, string formula)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (string.IsNullOrWhiteSpace(formula)) throw new ArgumentException("Formula cannot be empty.", nameof(formula));

            Microsoft.Office.Interop.Excel.Workbook wb = null;
            Microsoft.Office.Interop.Excel.Worksheet ws = null;
            Microsoft.Office.Interop.Excel.Range cell = null;

            // Both flags are saved first and restored in finally, after the temporary workbook is
            // closed, even if evaluation throws.
            bool displayAlerts = app.DisplayAlerts;
            bool screenUpdating = app.ScreenUpdating;
            try
            {
                app.DisplayAlerts = false;
                app.ScreenUpdating = false;

                wb = app.Workbooks.Add(Microsoft.Office.Interop.Excel.XlWBATemplate.xlWBATWorksheet);
                ws = wb.Worksheets[1] as Microsoft.Office.Interop.Excel.Worksheet;
                cell = ws?.get_Range("A1");
                if (cell == null) throw new InvalidOperationException("Temporary formula cell creation failed.");

                // A missing leading = is added, so SUM(A1:A3) and =SUM(A1:A3) behave the same.
                cell.Formula = formula.StartsWith("=")
                    ? formula
                    : "=" + formula;

                try
                {
                    // If calculating the single cell fails, the whole application is recalculated
                    // instead.
                    cell.Calculate();
                }
                catch
                {
                    app.Calculate();
                }

                // Value2 is read before the finally block closes the workbook.
                return cell.Value2;
            }
            finally
            {
                if (cell != null) RangeEngineCom.ReleaseComObject(cell);
                if (ws != null) RangeEngineCom.ReleaseComObject(ws);
                try
                {
                    // Closed without saving the temporary workbook.
                    wb?.Close(false);
                }
                catch
                {
                    // Ignore cleanup failures and still release COM references.
                }
                if (wb != null) RangeEngineCom.ReleaseComObject(wb);

                try
                {
                    app.DisplayAlerts = displayAlerts;
                }
                catch
                {
                    // Ignore cleanup failures.
                }

                try
                {
                    app.ScreenUpdating = screenUpdating;
                }
                catch
                {
                    // Ignore cleanup failures.
                }
            }
        }

        /// <summary>
        /// Clips rc to the bounds of baseRange, taken from its first cell plus its row and column
        /// counts. The result is a relative A1 range on ws, or null when nothing overlaps. Example:
        /// base B2:D4 with rc rows 1..10 and column 3 gives C2:C4. A null baseRange throws at the
        /// first property read.
        /// </summary>
        public static Microsoft.Office.Interop.Excel.Range MakeSubRange(Microsoft.Office.Interop.Excel.Worksheet ws, Microsoft.Office.Interop.Excel.Range baseRange, Rect rc)
        {
            Microsoft.Office.Interop.Excel.Range baseRows = null;
            Microsoft.Office.Interop.Excel.Range baseColumns = null;
            int baseRow = baseRange.Row;
            int baseCol = baseRange.Column;
            baseRows = baseRange.Rows;
            baseColumns = baseRange.Columns;
            int baseLastRow = baseRow + ExcelRangeMetrics.GetRowCount(baseRows) - 1;
            int baseLastCol = baseCol + ExcelRangeMetrics.GetColumnCount(baseColumns) - 1;
            int r1 = Math.Max(rc.R1, baseRow);
            int c1 = Math.Max(rc.C1, baseCol);
            int r2 = Math.Min(rc.R2, baseLastRow);
            int c2 = Math.Min(rc.C2, baseLastCol);

            if (r1 > r2 || c1 > c2) return null;

            string addr1 = BuildCellAddress(r1, c1);
            string addr2 = BuildCellAddress(r2, c2);
            string rangeAddress = addr1 + ":" + addr2;
            return ws.get_Range(rangeAddress);
        }

        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the same bijective base-26 scheme as ColLetters, but a column of zero or less
        /// returns an empty string instead of throwing.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            var name = string.Empty;
            while (column > 0)
            {
                column -= 1;
                name = (char)('A' + (column % 26)) + name;
                column /= 26;
            }

            return name;
        }

        /// <summary>
        /// Skips null before delegating to the shared release helper.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            if (comObject == null) return;
            RangeEngineCom.ReleaseComObject(comObject);
        }

        public static bool IsMerged(Microsoft.Office.Interop.Excel.Range r)
        {
            try
            {
                // A null result, or one that cannot be cast to bool, gives false; the failed cast
                // is caught and logged.
                return r.MergeCells != null && (bool)r.MergeCells;
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取合并状态失败: " + ex.Message);
                return false;
            }
        }

        public static Microsoft.Office.Interop.Excel.Range MergeAreaOrSelf(Microsoft.Office.Interop.Excel.Range r)
        {
            try
            {
                // For a cell inside a merged block this is the whole block; if reading it fails,
                // the original range is returned, so a read failure does not propagate.
                return r.MergeArea;
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取合并区域失败，已回退原单元格: " + ex.Message);
                return r;
            }
        }
    }
}
