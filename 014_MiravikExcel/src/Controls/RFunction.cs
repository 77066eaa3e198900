/*
 * Shared range helpers and the basic formatting commands of the static RFunction class. Each
 * public command resolves a target range from an address or the current selection and trims it
 * through ExcelCommon.UsedVisibleRange. It then takes an undo snapshot through UnDoManager,
 * applies the change inside an ExcelAppContext scope and commits with UnDoPack.Commit. On failure
 * the command commits the work as an incomplete operation so partial edits stay undoable, logs the
 * error and returns the message instead of throwing. Most size checks only log when a threshold is
 * passed; they block when a range is missing, has no areas, cannot be counted or overflows.
 * Several helpers release intermediate COM ranges in finally blocks, using reference checks so the
 * caller's range and the returned range are kept.
 */
using Miravik.Common;
using Miravik.Excel.RangeEngine;
using Miravik.Mix.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Globalization;


namespace Miravik.Excel.Controls
{
    public static partial class RFunction
    {
        /// <summary>
        /// Default cell cap. The one-argument GetTargetRange passes it to
        /// ExcelCommon.UsedVisibleRange, and IsRangeTooLarge uses it as its default; in
        /// IsRangeTooLarge, going past it only writes a log entry.
        /// </summary>
        private const long MAX_BASIC_OPS_TARGET_CELLS = 200000L;
        /// <summary>
        /// Hard cap for ForEachBoundedCell. A range with more cells than this, or one whose count
        /// fails, is skipped entirely rather than partly processed.
        /// </summary>
        private const long MAX_BASIC_OPS_LOOP_CELLS = 50000L;
        /// <summary>
        /// GetRangeAreaRowCount stops summing once its running total passes this value. Any row
        /// count above 20000 is therefore a partial sum, not an exact total.
        /// </summary>
        private const long MAX_BASIC_OPS_AUTOFIT_ROWS = 20000L;
        /// <summary>
        /// Row limit checked by IsStructureOperationTooLarge. Exceeding it writes a log entry and
        /// does not stop the operation.
        /// </summary>
        private const long MAX_BASIC_OPS_STRUCTURE_ROWS = 10000L;
        /// <summary>
        /// Column limit in IsStructureOperationTooLarge, which only logs when it is passed.
        /// GetRangeAreaColumnCount also stops summing once its total passes this, so larger column
        /// counts are partial sums.
        /// </summary>
        private const long MAX_BASIC_OPS_STRUCTURE_COLUMNS = 1000L;
        /// <summary>
        /// Threshold for rows or columns multiplied by the repeat count in
        /// IsStructureOperationTooLarge. Going past it only logs.
        /// </summary>
        private const long MAX_BASIC_OPS_STRUCTURE_TOTAL_UNITS = 10000L;
        /// <summary>
        /// When a range has more separate areas than this, the row and column counters log that
        /// counting may be slow, then still walk every area.
        /// </summary>
        private const int MAX_BASIC_OPS_AREAS = 1000;
        private const string Tip = "展示该自定义函数的用法、参数、帮助文件及在Excel表格中快速插入自定义函数";
        private const long MAX_BINARY_CONTROL_INSERT_CELLS = 5000L;
        private const long MAX_BINARY_CONTROL_DELETE_CELLS = 200000L;
        private const long MAX_FORMULA_TO_NUMERIC_CELLS = 50000L;
        private const long MAX_FORMULA_TO_NUMERIC_TEXT_CELLS = 100000L;
        private const long MAX_TEXT_TO_NUMBER_CELLS = 50000L;
        private const long MAX_NUMBER_TO_TEXT_CELLS = 100000L;
        private const long MAX_WAN_FORMAT_CELLS = 50000L;
        private const long MAX_UNMERGE_FILL_CELLS = 50000L;
        private const long MAX_TRUNCATE_CELLS = 100000L;
        private const long MAX_LEGACY_MERGE_CONTENT_CELLS = 100000L;
        private const long MAX_LEGACY_ITERATIVE_MERGE_CELLS = 50000L;
        private const int MAX_MOVE_WHOLE_LINE_ROWS = 500;
        private const long MAX_AUTOFIT_MERGE_SCAN_CELLS = 5000L;
        private const long MAX_SELECTION_SUM_CELLS = 100000L;
        private const int MAX_SELECTION_SUM_FORMULA_LENGTH = 8000;
        private const long MAX_RANDOM_DATA_TARGET_CELLS = 200000L;
        private const long MAX_PARAMETER_TARGET_CELLS = 200000L;
        private const int MAX_PARAMETER_TARGET_AREAS = 1000;
        private const long MaxAiTextProcessCells = 100000L;
        private const long MAX_MERGE_CONTENT_CELLS = 100000L;
        private const long MAX_MERGE_SAME_CELLS = 50000L;
        private const long MAX_NUMERIC_OPERATION_CELLS = 100000L;
        private const long MAX_NUMBER_DECIMAL_CELLS = 100000L;
        private const long MAX_ROW_HEIGHT_ADJUSTMENT_ROWS = 20000L;
        private const long MAX_ROW_HEIGHT_ADJUSTMENT_CELLS = 200000L;
        private const long MAX_BATCH_ADD_ROW_SOURCE_ROWS = 5000L;
        private const long MAX_BATCH_ADD_ROW_INSERTIONS = 10000L;
        private const long MAX_BATCH_ADD_ROW_CELLS = 200000L;
        private const long MAX_DELETE_ROW_SOURCE_ROWS = 20000L;
        private const long MAX_VALUE_SCREENINGER_ROWS = 100000L;
        private const long MAX_SUMMARY_CELLS = 200000L;
        private const long MAX_ROW_SUMMARY_ROWS = 10000L;
        private const long MAX_COLUMN_SUMMARY_COLUMNS = 5000L;
        private const int MAX_AI_SELECTION_AREAS = 1000;

        #region 颜色解析工具

        /// <summary>
        /// Converts an HTML-style colour string to the OLE colour integer that Excel's Color
        /// properties take. For example, "#FF0000" gives 255, because OLE stores red in the low
        /// byte.
        /// </summary>
        private static int ToOleColorFromHex(string hex, string fallbackHex = "#000000")
        {
            try
            {
                // Blank input does not reach the parser and takes the fallback directly, so
                // callers can pass null to get the default colour.
                if (string.IsNullOrWhiteSpace(hex))
                {
                    hex = fallbackHex;
                }

                System.Drawing.Color color = System.Drawing.ColorTranslator.FromHtml(hex);
                return System.Drawing.ColorTranslator.ToOle(color);
            }
            catch (Exception ex)
            {
                // The first parse failed. The fallback is tried next; if that also fails, black is
                // used, so the method never throws to its caller.
                LogHelper.Error($"解析颜色失败，尝试使用备用颜色。颜色: {hex}, 备用: {fallbackHex}, 错误: {ex.Message}", ex);
                try
                {
                    return System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml(fallbackHex));
                }
                catch (Exception fallbackEx)
                {
                    LogHelper.Error($"解析备用颜色失败，已使用黑色。备用: {fallbackHex}, 错误: {fallbackEx.Message}", fallbackEx);
                    return System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.Black);
                }
            }
        }

        #endregion
        #region 辅助方法

        /// <summary>
        /// 获取目标范围（优先使用指定的区域地址，如果没有则使用当前选区）
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetTargetRange(string rangeAddress)
        {
            // Uses the default cap of 200000 cells for the trimming done in the two-argument
            // overload.
            return GetTargetRange(rangeAddress, MAX_BASIC_OPS_TARGET_CELLS);
        }

        /// <summary>
        /// Returns null when there is no Excel application, when a given address cannot be parsed,
        /// or when nothing usable is selected. Otherwise it returns the range produced by
        /// ExcelCommon.UsedVisibleRange for the chosen range and maxCells.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetTargetRange(string rangeAddress, long maxCells)
        {
            var app = ExcelHandler.Instance.xlApp;
            if (app == null) return null;

            Microsoft.Office.Interop.Excel.Range initialRange = null;
            bool initialRangeIsSelection = false;

            if (!string.IsNullOrWhiteSpace(rangeAddress))
            {
                try
                {
                    initialRange = ExcelRangeHelper.GetRangeFromAddress(app, rangeAddress);
                }
                catch (Exception ex)
                {
                    // A non-blank address that fails to parse returns null right away, instead of
                    // falling back to the selection. This keeps a command from acting on cells
                    // other than the ones named.
                    LogHelper.Info("解析目标区域失败，按无有效选区处理: " + ex.Message);
                    return null;
                }
            }

            if (initialRange == null)
            {
                // The selection is used when no address is given or the address resolves to null.
                // If shapes or charts are selected, the cast yields null, and the method returns
                // null.
                initialRange = app.Selection as Microsoft.Office.Interop.Excel.Range;
                initialRangeIsSelection = initialRange != null;
            }

            if (initialRange == null)
            {
                return null;
            }

            try
            {
                return ExcelCommon.UsedVisibleRange(initialRange, maxCells);
            }
            finally
            {
                // Only a range that this method resolved from an address is released here. The
                // Selection object is not released by this method.
                if (initialRange != null && !initialRangeIsSelection)
                {
                    ReleaseComObject(initialRange);
                }
            }
        }

        /// <summary>
        /// Wraps ExcelFunction.SpecialCellsWithin and returns null when no cells match or the
        /// lookup throws. Ownership of a non-null result passes to the caller.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range TrySpecialCells(
            Microsoft.Office.Interop.Excel.Range range,
            Microsoft.Office.Interop.Excel.XlCellType cellType,
            object valueType = null)
        {
            if (range == null)
            {
                return null;
            }

            Microsoft.Office.Interop.Excel.Range specialRange = null;
            try
            {
                specialRange = ExcelFunction.SpecialCellsWithin(ExcelHandler.Instance.xlApp, range, cellType, valueType);
                // Clearing the local before returning stops the finally block from releasing the
                // range that is being handed back.
                if (HasSupportedAreaCount(specialRange))
                {
                    var result = specialRange;
                    specialRange = null;
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Excel's SpecialCells raises an error when no cells of the requested type exist.
                // That case is treated as "no match", not as a failure.
                LogHelper.Info("基础操作读取特殊单元格失败，按无匹配区域处理: " + ex.Message);
            }
            finally
            {
                // A returned range that is the caller's own input object is not released, so the
                // caller's reference stays valid.
                if (specialRange != null && !ReferenceEquals(specialRange, range))
                {
                    ReleaseComObject(specialRange);
                }
            }

            return null;
        }

        /// <summary>
        /// Narrows a range to its cells holding constants or formulas of any value type, meaning
        /// text, numbers, logical values and errors. The result is null when neither kind exists.
        /// Null arguments return the input range unchanged.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetNonEmptyCellsRange(
            Microsoft.Office.Interop.Excel.Application app,
            Microsoft.Office.Interop.Excel.Range range)
        {
            if (app == null || range == null)
            {
                return range;
            }

            Microsoft.Office.Interop.Excel.Range constantsRange = null;
            Microsoft.Office.Interop.Excel.Range formulasRange = null;
            Microsoft.Office.Interop.Excel.Range combined = null;
            Microsoft.Office.Interop.Excel.Range result = null;

            try
            {
                constantsRange = TrySpecialCells(
                    range,
                    Microsoft.Office.Interop.Excel.XlCellType.xlCellTypeConstants,
                    (int)(Microsoft.Office.Interop.Excel.XlSpecialCellsValue.xlTextValues
                        | Microsoft.Office.Interop.Excel.XlSpecialCellsValue.xlNumbers
                        | Microsoft.Office.Interop.Excel.XlSpecialCellsValue.xlLogical
                        | Microsoft.Office.Interop.Excel.XlSpecialCellsValue.xlErrors));

                formulasRange = TrySpecialCells(
                    range,
                    Microsoft.Office.Interop.Excel.XlCellType.xlCellTypeFormulas,
                    (int)(Microsoft.Office.Interop.Excel.XlSpecialCellsValue.xlTextValues
                        | Microsoft.Office.Interop.Excel.XlSpecialCellsValue.xlNumbers
                        | Microsoft.Office.Interop.Excel.XlSpecialCellsValue.xlLogical
                        | Microsoft.Office.Interop.Excel.XlSpecialCellsValue.xlErrors));

                // If only one kind of cell is present, that range is returned as it is and no
                // Union is needed. When both are null the result is null.
                if (constantsRange == null)
                {
                    result = formulasRange;
                    return result;
                }

                if (formulasRange == null)
                {
                    result = constantsRange;
                    return result;
                }

                try
                {
                    // Both kinds exist, so they are joined with Application.Union. A failed or
                    // empty union throws instead of returning one half, so callers never act on
                    // only the constants or only the formulas.
                    combined = app.Union(constantsRange, formulasRange);
                    if (!HasSupportedAreaCount(combined))
                    {
                        throw new InvalidOperationException("合并后的非空选区无效或区域过多，已取消操作。");
                    }

                    result = combined;
                    return result;
                }
                catch (Exception ex)
                {
                    LogHelper.Error("基础操作合并区域失败，已取消操作: " + ex.Message, ex);
                    throw new InvalidOperationException("无法完整获取选区内的常量和公式单元格，已取消操作。", ex);
                }
            }
            finally
            {
                // Each intermediate range is released unless it is the caller's input, the
                // returned result, or an object already covered by an earlier check. This prevents
                // a double release when Union or SpecialCellsWithin returns an object that is
                // already held.
                if (combined != null && !ReferenceEquals(combined, range) && !ReferenceEquals(combined, result))
                {
                    ReleaseComObject(combined);
                }
                if (formulasRange != null && !ReferenceEquals(formulasRange, range) && !ReferenceEquals(formulasRange, result) && !ReferenceEquals(formulasRange, combined))
                {
                    ReleaseComObject(formulasRange);
                }
                if (constantsRange != null && !ReferenceEquals(constantsRange, range) && !ReferenceEquals(constantsRange, result) && !ReferenceEquals(constantsRange, combined) && !ReferenceEquals(constantsRange, formulasRange))
                {
                    ReleaseComObject(constantsRange);
                }
            }
        }

        /// <summary>
        /// Sums the row counts of each area in turn. For example, A1:A10 plus C5:C7 gives 10 + 3 =
        /// 13. Overlapping areas are counted once per area.
        /// </summary>
        private static long GetRangeAreaRowCount(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return 0;
            }

            Microsoft.Office.Interop.Excel.Areas areas = null;
            try
            {
                long total = 0;
                areas = range.Areas;
                int count = areas == null ? 0 : areas.Count;
                if (count > MAX_BASIC_OPS_AREAS)
                {
                    LogHelper.Info($"基础操作选区包含 {count} 个不连续区域，将按区域顺序统计，执行时间可能较长。");
                }
                for (int i = 1; i <= count; i++)
                {
                    Microsoft.Office.Interop.Excel.Range area = null;
                    area = areas[i].Rows;
                    total += ExcelRangeMetrics.GetDimensionCount(area, "行数", long.MaxValue);
                    // Stops early once the total passes MAX_BASIC_OPS_AUTOFIT_ROWS. The value
                    // returned is then only known to be above 20000.
                    if (total > MAX_BASIC_OPS_AUTOFIT_ROWS)
                    {
                        return total;
                    }
                }
                return total;
            }
            catch (Exception ex)
            {
                LogHelper.Error("基础操作统计选区行数失败，按超大选区处理: " + ex.Message, ex);
                // A failed count returns long.MaxValue, so callers comparing against a limit treat
                // the range as oversized.
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Works the same way as GetRangeAreaRowCount, but over columns. It stops summing once the
        /// total passes MAX_BASIC_OPS_STRUCTURE_COLUMNS, and returns long.MaxValue on failure.
        /// </summary>
        private static long GetRangeAreaColumnCount(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return 0;
            }

            Microsoft.Office.Interop.Excel.Areas areas = null;
            try
            {
                long total = 0;
                areas = range.Areas;
                int count = areas == null ? 0 : areas.Count;
                if (count > MAX_BASIC_OPS_AREAS)
                {
                    LogHelper.Info($"基础操作选区包含 {count} 个不连续区域，将按区域顺序统计，执行时间可能较长。");
                }
                for (int i = 1; i <= count; i++)
                {
                    Microsoft.Office.Interop.Excel.Range area = null;
                    area = areas[i].Columns;
                    total += ExcelRangeMetrics.GetDimensionCount(area, "列数", long.MaxValue);
                    if (total > MAX_BASIC_OPS_STRUCTURE_COLUMNS)
                    {
                        return total;
                    }
                }
                return total;
            }
            catch (Exception ex)
            {
                LogHelper.Error("基础操作统计选区列数失败，按超大选区处理: " + ex.Message, ex);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Returns true only when the row or column count is zero or negative, or when multiplying
        /// it by the repeat count overflows. Going past the size thresholds only logs, and the
        /// method returns false.
        /// </summary>
        private static bool IsStructureOperationTooLarge(Microsoft.Office.Interop.Excel.Range range, bool isColumnOperation, int repeatCount)
        {
            long dimensionCount = isColumnOperation
                ? GetRangeAreaColumnCount(range)
                : GetRangeAreaRowCount(range);
            long limit = isColumnOperation ? MAX_BASIC_OPS_STRUCTURE_COLUMNS : MAX_BASIC_OPS_STRUCTURE_ROWS;

            // Zero means there is no range or no areas, so the operation is treated as not
            // runnable.
            if (dimensionCount <= 0)
            {
                return true;
            }

            if (dimensionCount > limit)
            {
                LogHelper.Info($"基础结构操作包含 {dimensionCount:N0} 个{(isColumnOperation ? "列" : "行")}，超过提示阈值 {limit:N0}，将继续执行。");
            }

            try
            {
                // A repeat count below 1 is treated as 1. For example, 3 columns repeated 5 times
                // gives 15 units. A failed count of long.MaxValue with repeatCount 2 overflows,
                // and the method returns true.
                long totalUnits = checked(dimensionCount * Math.Max(1, repeatCount));
                if (totalUnits > MAX_BASIC_OPS_STRUCTURE_TOTAL_UNITS)
                {
                    LogHelper.Info($"基础结构操作将影响 {totalUnits:N0} 个行列单元，超过提示阈值 {MAX_BASIC_OPS_STRUCTURE_TOTAL_UNITS:N0}，将继续执行。");
                }
                return false;
            }
            catch (OverflowException)
            {
                return true;
            }
        }

        /// <summary>
        /// Returns true for a null range, for a range with no areas, or when counting throws. A
        /// large cell count is only logged, so size alone never blocks the command.
        /// </summary>
        private static bool IsRangeTooLarge(Microsoft.Office.Interop.Excel.Range range, long maxCells = MAX_BASIC_OPS_TARGET_CELLS)
        {
            try
            {
                if (range == null)
                {
                    return true;
                }

                long cellCount = GetBasicOpsRangeCellCount(range);
                if (cellCount > maxCells)
                {
                    LogHelper.Info($"基础操作区域包含 {cellCount:N0} 个单元格，超过提示阈值 {maxCells:N0}，将继续按分段/顺序路径执行。");
                }

                return !HasSupportedAreaCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Error("基础操作统计区域大小失败，按超大区域处理: " + ex.Message, ex);
                return true;
            }
        }

        /// <summary>
        /// A null range counts as long.MaxValue, so it fails every "too many cells" comparison.
        /// </summary>
        private static long GetBasicOpsRangeCellCount(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return long.MaxValue;
            }

            return GetBasicOpsRangeCellCountWithFallback(range, "区域大小", long.MaxValue);
        }

        /// <summary>
        /// Returns ExcelRangeMetrics.GetCellCount for the range. If that call throws, or the range
        /// is null, it returns the caller's fallback instead.
        /// </summary>
        private static long GetBasicOpsRangeCellCountWithFallback(Microsoft.Office.Interop.Excel.Range range, string rangeName, long fallback)
        {
            if (range == null)
            {
                return fallback;
            }

            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("RFunction.BasicExcelOps.GetBasicOpsRangeCellCountWithFallback 读取选区大小失败，按保护值处理: " + ex.Message);
                return fallback;
            }
        }

        /// <summary>
        /// Returns true when the range has one or more areas. No upper bound on the number of areas
        /// is applied here.
        /// </summary>
        private static bool HasSupportedAreaCount(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return false;
            }

            Microsoft.Office.Interop.Excel.Areas areas = null;
            areas = range.Areas;
            return (areas == null ? 0 : areas.Count) > 0;
        }

        /// <summary>
        /// 遍历范围内的所有单元格
        /// </summary>
        private static void ForEachBoundedCell(Microsoft.Office.Interop.Excel.Range range, Action<Microsoft.Office.Interop.Excel.Range> action)
        {
            if (range == null || action == null)
            {
                return;
            }

            Microsoft.Office.Interop.Excel.Range cells = null;
            cells = range.Cells;
            // The count is taken from range.Cells. A failed count comes back as long.MaxValue and
            // is caught by the upper-bound check below.
            long cellCount = GetBasicOpsRangeCellCount(cells);
            if (cellCount <= 0 || cellCount > MAX_BASIC_OPS_LOOP_CELLS)
            {
                LogHelper.Info($"基础操作逐格处理区域过大或无法统计，已跳过。当前上限为 {MAX_BASIC_OPS_LOOP_CELLS} 个单元格。");
                return;
            }

            // Visits cells by single index in Excel's row-by-row order from the top-left cell. For
            // a single area A1:B2, index 3 is A2. Each cell object is passed to the action and is
            // not released here.
            for (long index = 1; index <= cellCount; index++)
            {
                Microsoft.Office.Interop.Excel.Range cell = null;
                cell = (Microsoft.Office.Interop.Excel.Range)cells[index, Type.Missing];
                action(cell);
            }
        }

        /// <summary>
        /// Builds an A1-style address from ExcelUtil.ColLetters and the row number, joined by a
        /// colon. The invariant culture keeps the row digits free of locale formatting.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range CreateBasicOpsWorksheetRange(
            Microsoft.Office.Interop.Excel.Worksheet worksheet,
            int startRow,
            int startColumn,
            int endRow,
            int endColumn)
        {
            string startAddress = ExcelUtil.ColLetters(startColumn) + startRow.ToString(CultureInfo.InvariantCulture);
            string endAddress = ExcelUtil.ColLetters(endColumn) + endRow.ToString(CultureInfo.InvariantCulture);
            return worksheet.Range[startAddress + ":" + endAddress];
        }

        /// <summary>
        /// Returns 0 for a null range or an unusable count, because of the null-conditional access
        /// and the checks in GetBasicOpsRangeDimensionCount.
        /// </summary>
        private static int GetBasicOpsRangeColumnCount(Microsoft.Office.Interop.Excel.Range range)
        {
            return GetBasicOpsRangeDimensionCount(range?.Columns, "列");
        }

        private static int GetBasicOpsRangeRowCount(Microsoft.Office.Interop.Excel.Range range)
        {
            return GetBasicOpsRangeDimensionCount(range?.Rows, "行");
        }

        /// <summary>
        /// Works out the last row and column as Row + rows - 1 and Column + columns - 1. For
        /// example, a range starting at row 3 with 4 rows ends at row 6.
        /// </summary>
        private static bool TryGetBasicOpsRangeEnd(Microsoft.Office.Interop.Excel.Range range, out int lastRow, out int lastColumn)
        {
            lastRow = 0;
            lastColumn = 0;
            if (range == null)
            {
                return false;
            }

            int rows = GetBasicOpsRangeRowCount(range);
            int columns = GetBasicOpsRangeColumnCount(range);

            // The sums are done in long so that an int overflow cannot wrap them. Results that are
            // not positive or do not fit an int make the method return false, with both outputs
            // left at 0.
            long safeLastRow = (long)range.Row + rows - 1;
            long safeLastColumn = (long)range.Column + columns - 1;
            if (rows <= 0 || columns <= 0 || safeLastRow <= 0 || safeLastColumn <= 0 || safeLastRow > int.MaxValue || safeLastColumn > int.MaxValue)
            {
                return false;
            }

            lastRow = (int)safeLastRow;
            lastColumn = (int)safeLastColumn;
            return true;
        }

        /// <summary>
        /// Converts a dimension count to int. It returns 0, with a log entry, when the count is
        /// zero or negative, larger than int.MaxValue, or throws. Callers therefore only need to
        /// check for 0.
        /// </summary>
        private static int GetBasicOpsRangeDimensionCount(Microsoft.Office.Interop.Excel.Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
            {
                return 0;
            }

            try
            {
                long count = ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName, 0L);
                if (count <= 0 || count > int.MaxValue)
                {
                    LogHelper.Info($"基础操作统计区域{dimensionName}数超出可处理范围，按不可用区域处理: {count}");
                    return 0;
                }
                return (int)count;
            }
            catch (Exception ex)
            {
                LogHelper.Info("基础操作统计区域" + dimensionName + "数失败，按不可用区域处理: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Unlike GetBasicOpsRangeDimensionCount, this version has no try block, so exceptions from
        /// ExcelRangeMetrics reach the caller. The count stays a long.
        /// </summary>
        private static long GetBasicOpsWorksheetDimensionCount(Microsoft.Office.Interop.Excel.Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
            {
                return 0L;
            }

            return ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName, 0L);
        }

        /// <summary>
        /// The column index is 1-based and relative to the range. The result is null if the range
        /// or the indexed item is missing or is not a Range.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetBasicOpsRangeColumn(Microsoft.Office.Interop.Excel.Range range, int column)
        {
            Microsoft.Office.Interop.Excel.Range columns = range?.Columns;
            return columns?[column] as Microsoft.Office.Interop.Excel.Range;
        }

        /// <summary>
        /// Row and column are 1-based offsets from the range's top-left cell, read through
        /// range.Cells.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetBasicOpsRangeCell(Microsoft.Office.Interop.Excel.Range range, int row, int column)
        {
            Microsoft.Office.Interop.Excel.Range cells = range?.Cells;
            return cells?[row, column] as Microsoft.Office.Interop.Excel.Range;
        }

        /// <summary>
        /// Looks up two corner cells relative to the range, reads their addresses through
        /// GetSafeRangeAddressForAi, and rebuilds the block between them on the range's worksheet.
        /// It returns null if either cell, either address or the worksheet is missing.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range CreateBasicOpsRangeFromRangeCells(
            Microsoft.Office.Interop.Excel.Range range,
            int startRow,
            int startColumn,
            int endRow,
            int endColumn)
        {
            Microsoft.Office.Interop.Excel.Range startCell = null;
            Microsoft.Office.Interop.Excel.Range endCell = null;
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            startCell = GetBasicOpsRangeCell(range, startRow, startColumn);
            endCell = GetBasicOpsRangeCell(range, endRow, endColumn);
            if (startCell == null || endCell == null)
            {
                return null;
            }

            worksheet = range.Worksheet;
            string startAddress = GetSafeRangeAddressForAi(startCell, "");
            string endAddress = GetSafeRangeAddressForAi(endCell, "");
            if (string.IsNullOrWhiteSpace(startAddress) || string.IsNullOrWhiteSpace(endAddress))
            {
                return null;
            }

            if (worksheet == null)
            {
                return null;
            }

            return worksheet.Range[startAddress + ":" + endAddress];
        }

        /// <summary>
        /// Records an undo snapshot of the range before it is edited. It must run before any
        /// change, because it throws when an exact restore is not possible, and the calling command
        /// then stops without editing.
        /// </summary>
        private static void SnapshotTargetRange(Microsoft.Office.Interop.Excel.Range range, bool needRestoreConditionalFormatting = false, bool lite = false)
        {
            if (range == null)
            {
                return;
            }

            var ws = range.Worksheet;
            if (ws == null)
            {
                throw new InvalidOperationException("无法获取当前工作表，请重新选择单元格后重试。");
            }
            // Ensures an undo token exists before the snapshot, because both snapshot calls below
            // read UnDoManager.token.
            EnsureUndoToken();

            if (lite)
            {
                UnDoManager.SnapshotRangeLite(UnDoManager.token, ws.Name, range, UnDoOperationType.Modify, null, false, false);
            }
            else
            {
                // The full snapshot passes the conditional-formatting choice plus a fixed set of
                // flags. The lite path passes false for conditional formatting whatever the caller
                // asked for.
                UnDoManager.SnapshotRange(
                    UnDoManager.token,
                    ws.Name,
                    range,
                    UnDoOperationType.Modify,
                    null,
                    needRestoreConditionalFormatting,
                    true, true, true, true, true,
                    false, false, false,
                    true, true,
                    false, false, false);
            }

            string reason;
            if (!UnDoManager.CanRestoreExactly(UnDoManager.token, out reason))
            {
                // The current token is aborted, and UnDoManager.token is cleared only if it still
                // holds that same token. This way, a different token set in the meantime is not
                // discarded.
                string abortToken = UnDoManager.token;
                UnDoManager.Abort(abortToken);
                if (UnDoManager.token == abortToken)
                {
                    UnDoManager.token = null;
                }
                throw new InvalidOperationException("无法创建完整的基础操作撤销快照：" + reason);
            }
        }

        /// <summary>
        /// Commits whatever undo record exists for a command that failed partway, so edits already
        /// made can still be undone. An error during this commit is logged and swallowed, so the
        /// caller can still return the original error message.
        /// </summary>
        private static void CommitIncompleteBasicOperation(string operationName)
        {
            try
            {
                UnDoPack.Commit("撤销 未完成的" + operationName + " 操作");
            }
            catch (Exception ex)
            {
                LogHelper.Error("提交未完成的" + operationName + "撤销事务失败", ex);
            }
        }

        #endregion
        #region 样式/格式化工具

        /// <summary>
        /// 设置字体样式
        /// </summary>
        /// <param name="fontName">字体名称</param>
        /// <param name="fontSize">字体大小</param>
        /// <param name="bold">是否加粗</param>
        /// <param name="italic">是否倾斜</param>
        /// <param name="underline">下划线类型</param>
        /// <param name="rangeAddress">目标区域地址，如 "A1:B10"，为空则使用当前选区</param>
        public static string SetFont(
            string fontName = null,
            double? fontSize = null,
            bool? bold = null,
            bool? italic = null,
            int? underline = null,
            string rangeAddress = null)
        {
            // Each property is changed only when its argument is supplied. Empty font names and
            // sizes of zero or below are ignored. Commands report results as returned strings
            // instead of exceptions.
            Microsoft.Office.Interop.Excel.Range r = null;
            try
            {
                r = GetTargetRange(rangeAddress);
                if (r == null) return "请先选择一个单元格范围";
                // A true result here means no areas or a failed count. A large but countable range
                // still continues.
                if (IsRangeTooLarge(r)) return "目标区域过大，已跳过操作";

                // The snapshot comes before the ExcelAppContext scope and before any edit. If it
                // throws, the catch commits and returns the message without changing the cells.
                SnapshotTargetRange(r, needRestoreConditionalFormatting: false);

                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    var font = r.Font;

                    if (!string.IsNullOrWhiteSpace(fontName))
                        font.Name = fontName;
                    if (fontSize.HasValue && fontSize.Value > 0)
                        font.Size = fontSize.Value;
                    if (bold.HasValue)
                        font.Bold = bold.Value;
                    if (italic.HasValue)
                        font.Italic = italic.Value;
                    // The integer goes straight to Font.Underline, so it must be a value Excel
                    // accepts as an underline style. Other values make Excel throw, which is
                    // caught below.
                    if (underline.HasValue)
                        font.Underline = underline.Value;
                }
                UnDoPack.Commit($"撤销 设置字体");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置字体");
                LogHelper.Error("SetFont失败", ex);
                return ex.Message;
            }
            finally { if (r != null) ReleaseComObject(r); }
        }

        /// <summary>
        /// 设置单元格颜色（填充/字体）
        /// </summary>
        /// <param name="fillHex">填充颜色，16进制，如 "#FF0000"</param>
        /// <param name="fontHex">字体颜色，16进制</param>
        /// <param name="rangeAddress">目标区域地址，如 "A1:B10"，为空则使用当前选区</param>
        public static string SetColors(
            string fillHex = null,
            string fontHex = null,
            string rangeAddress = null)
        {
            Microsoft.Office.Interop.Excel.Range r = null;
            try
            {
                r = GetTargetRange(rangeAddress);
                if (r == null) return "请先选择一个单元格范围";
                if (IsRangeTooLarge(r)) return "目标区域过大，已跳过操作";

                // Both colours are parsed before the snapshot. A fallback only takes effect when a
                // non-blank string fails to parse, because blank arguments skip the assignments
                // below.
                int fillColor = ToOleColorFromHex(fillHex, "#FFFFFF");
                int fontColor = ToOleColorFromHex(fontHex, "#000000");

                SnapshotTargetRange(r, needRestoreConditionalFormatting: false);

                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    // If fillHex is non-blank but cannot be parsed, the error is logged and the
                    // fallback white is applied, not the colour that was asked for.
                    if (!string.IsNullOrWhiteSpace(fillHex))
                        r.Interior.Color = fillColor;

                    if (!string.IsNullOrWhiteSpace(fontHex))
                        r.Font.Color = fontColor;
                }
                UnDoPack.Commit($"撤销 设置颜色");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置颜色");
                LogHelper.Error("SetColors失败", ex);
                return ex.Message;
            }
            finally { if (r != null) ReleaseComObject(r); }
        }

        /// <summary>
        /// 设置对齐方式
        /// </summary>
        /// <param name="horizontal">水平对齐：left/center/right</param>
        /// <param name="vertical">垂直对齐：top/center/bottom</param>
        /// <param name="wrapText">是否自动换行</param>
        /// <param name="rangeAddress">目标区域地址，如 "A1:B10"，为空则使用当前选区</param>
        public static string SetAlignment(
            string horizontal = null,
            string vertical = null,
            bool? wrapText = null,
            string rangeAddress = null)
        {
            Microsoft.Office.Interop.Excel.Range r = null;
            try
            {
                r = GetTargetRange(rangeAddress);
                if (r == null) return "请先选择一个单元格范围";
                if (IsRangeTooLarge(r)) return "目标区域过大，已跳过操作";

                SnapshotTargetRange(r, needRestoreConditionalFormatting: false);

                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    if (!string.IsNullOrWhiteSpace(horizontal))
                    {
                        // Matching ignores surrounding spaces and letter case. English words,
                        // single letters and Chinese characters are all accepted. Unrecognised
                        // values leave the alignment unchanged, and the command still reports
                        // success.
                        switch (horizontal.Trim().ToLowerInvariant())
                        {
                            case "left": case "l": case "左":
                                r.HorizontalAlignment = XlHAlign.xlHAlignLeft;
                                break;
                            case "center": case "c": case "中":
                                r.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                                break;
                            case "right": case "r": case "右":
                                r.HorizontalAlignment = XlHAlign.xlHAlignRight;
                                break;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(vertical))
                    {
                        switch (vertical.Trim().ToLowerInvariant())
                        {
                            case "top": case "t": case "上":
                                r.VerticalAlignment = XlVAlign.xlVAlignTop;
                                break;
                            case "center": case "c": case "中":
                                r.VerticalAlignment = XlVAlign.xlVAlignCenter;
                                break;
                            case "bottom": case "b": case "下":
                                r.VerticalAlignment = XlVAlign.xlVAlignBottom;
                                break;
                        }
                    }

                    // wrapText is applied on its own, so a call can change only wrapping and leave
                    // both alignments as they are.
                    if (wrapText.HasValue)
                        r.WrapText = wrapText.Value;
                }
                UnDoPack.Commit($"撤销 设置对齐");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置对齐");
                LogHelper.Error("SetAlignment失败", ex);
                return ex.Message;
            }
            finally { if (r != null) ReleaseComObject(r); }
        }

        /// <summary>解析水平对齐方式，无法识别时返回默认值</summary>
        private static XlHAlign ParseHAlignOrDefault(string align, XlHAlign fallback)
        {
            // Accepts the same spellings as SetAlignment, plus "居中". For example, " Right " gives
            // xlHAlignRight, and "justify" gives the fallback.
            if (string.IsNullOrWhiteSpace(align)) return fallback;
            switch (align.Trim().ToLowerInvariant())
            {
                case "left": case "l": case "左":   return XlHAlign.xlHAlignLeft;
                case "center": case "居中": case "c": case "中": return XlHAlign.xlHAlignCenter;
                case "right": case "r": case "右":  return XlHAlign.xlHAlignRight;
                default: return fallback;
            }
        }

        /// <summary>判断标题是否像金额列</summary>
        private static bool HeaderLooksLikeMoney(string header)
        {
            // A plain substring test on the trimmed header, so "价" alone already matches any
            // header containing it, such as "单价（元）". The later checks for "单价" and "总价" never
            // change the result.
            if (string.IsNullOrWhiteSpace(header)) return false;
            string h = header.Trim();
            return h.Contains("金额") || h.Contains("价") || h.Contains("费用") ||
                   h.Contains("单价") || h.Contains("合计") || h.Contains("小计") || h.Contains("总价");
        }

        private static bool HeaderLooksLikePercent(string header)
        {
            if (string.IsNullOrWhiteSpace(header)) return false;
            // Any header containing "%" or "率" counts as a percent column, for example "增长率".
            string h = header.Trim();
            return h.Contains("百分比") || h.Contains("占比") || h.Contains("比例") ||
                   h.Contains("%") || h.Contains("率");
        }

        private static bool HeaderLooksLikeDate(string header)
        {
            if (string.IsNullOrWhiteSpace(header)) return false;
            string h = header.Trim();
            // The single character "日" matches any header that contains it, so this test is broad.
            return h.Contains("日期") || h.Contains("时间") || h.Contains("年月") || h.Contains("日");
        }

        private static bool HeaderLooksLikeQuantity(string header)
        {
            if (string.IsNullOrWhiteSpace(header)) return false;
            string h = header.Trim();
            // Checks quantity keywords by substring. Because "合计量" contains "计量", the two checks
            // overlap.
            return h.Contains("数量") || h.Contains("工程量") || h.Contains("计量") ||
                   h.Contains("合计量") || h.Contains("件数") || h.Contains("总量");
        }
        #endregion

    }
}
