/*
 * Backs the Excel add-in's web page commands with shared helpers. It keeps at most one batch text
 * replace dialog open and reads payload values from JSON, falling back to defaults or clamping
 * them. Range sizes are measured so that a failed read becomes long.MaxValue, which makes every
 * MAX_ cap reject the range. Target ranges are worked out from the selection, the used range or
 * the active cell. Helpers return ranges re-fetched by address, so their intermediate COM objects
 * can be released in finally blocks. Comment edits run inside an undo transaction that is
 * snapshotted and checked before any change and committed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Miravik.Common;
using Miravik.Excel.Properties;
using Miravik.Mix.Common;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace Miravik.Excel.Component
{
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// Holds the single live batch replace dialog; the FormClosed handler resets it to null, so
        /// the next ShowBatchTextReplace call builds a new dialog instead of reusing a closed one.
        /// </summary>
        private static global::Miravik.Mix.WebViewForm _batchTextReplaceDialog;
        /// <summary>
        /// Caps in rows, cells, areas or counts that sizes measured by the helpers below are
        /// compared against; here MAX_BATCH_ADD_ROW_AREAS only triggers a log line in
        /// GetRangeAreaRowCount and never stops the count.
        /// </summary>
        private const long MAX_VALUE_SCREENINGER_ROWS = 100000L;
        private const long MAX_ROW_HEIGHT_ADJUSTMENT_ROWS = 20000L;
        private const long MAX_ROW_HEIGHT_ADJUSTMENT_CELLS = 200000L;
        private const long MAX_BATCH_ADD_ROW_SOURCE_ROWS = 5000L;
        private const long MAX_BATCH_ADD_ROW_INSERTIONS = 10000L;
        private const int MAX_BATCH_ADD_ROW_AREAS = 1000;
        private const int MAX_BATCH_ADD_ROW_RESELECT_AREAS = 100;
        private const long MAX_DELETE_ROW_SOURCE_ROWS = 20000L;
        private const int MAX_DELETE_ROW_COUNT = 20000;
        private const long MAX_DEFAULT_VISIBLE_SELECTION_CELLS = 200000L;
        private const long MAX_TRANSPOSE_CELLS = 100000L;
        private const long MAX_LINK_CONVERSION_SHEET_CELLS = 200000L;
        private const long MAX_STYLE_CLEAR_SHEET_CELLS = 200000L;
        private const long MAX_DATA_SORT_CELLS = 100000L;
        private const long MAX_NUMBER_TO_DECIMAL_CELLS = 100000L;
        private const long MAX_ROUNDING_CELLS = 100000L;
        private const long MAX_TEXT_EXTRACT_FILTER_CELLS = 100000L;
        private const long MAX_ZERO_VALUE_CELLS = 200000L;
        private const long MAX_COMMENT_FORMAT_CELLS = 200000L;
        private const long MAX_COMMENT_INSERT_CELLS = 50000L;
        private const long MAX_BEAUTIFY_ADAPT_ROWS_OR_COLUMNS = 2000L;
        private const int MAX_INSERT_INTERVAL = 100;
        private const int MAX_DECIMAL_PLACES = 10;
        private const int MAX_COMMENT_SHAPE_TYPE = 22;
        /// <summary>特殊单元格选择区域数量上限</summary>
        private const int MAX_SPECIAL_CELLS_AREAS = 1000;
        private const string RetryTransposeStartCellSelection = "\x0001";

        /// <summary>
        /// Brings an existing, undisposed dialog to the front instead of opening a second one;
        /// otherwise creates it with a loader that turns a missing saved config into an empty
        /// string and a saver that writes the JSON back to user settings.
        /// </summary>
        public static void ShowBatchTextReplace()
        {
            if (_batchTextReplaceDialog != null && !_batchTextReplaceDialog.IsDisposed)
            {
                _batchTextReplaceDialog.Activate();
                return;
            }

            _batchTextReplaceDialog = BatchTextReplaceTaskPaneFactory.CreateDialog(
                "Excel",
                new BatchTextReplaceHost(),
                () => Settings.Default.BatchTextReplaceConfig ?? string.Empty,
                json =>
                {
                    // Saving right away on each callback keeps the latest config even if the
                    // add-in closes without another save.
                    Settings.Default.BatchTextReplaceConfig = json;
                    Settings.Default.Save();
                });
            // Clearing the field here means the IsDisposed test above only matters if the form is
            // disposed without raising FormClosed.
            _batchTextReplaceDialog.FormClosed += (sender, args) => _batchTextReplaceDialog = null;
            _batchTextReplaceDialog.Show();
        }

        /// <summary>
        /// Only real COM wrappers are released, so a plain .NET object or null passes through
        /// untouched; any exception is swallowed so cleanup in a finally block cannot replace the
        /// result or exception already in flight.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            try
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Produces a relative address with every $ removed, for example "A1:B3". If reading
        /// Address throws, it falls back to the top-left cell built from Row and Column, so a range
        /// B2:D5 degrades to "B2". If that also fails, the fallback is returned, with null turned
        /// into an empty string.
        /// </summary>
        private static string GetSafeRangeAddress(Range range, string fallback = "")
        {
            if (range == null)
            {
                return fallback ?? string.Empty;
            }

            try
            {
                var address = range.Address[false, false];
                if (address != null)
                {
                    return Convert.ToString(address).Replace("$", string.Empty);
                }
            }
            catch (Exception addressEx)
            {
                LogHelper.Info("ExcelWebPageHelper 获取区域地址失败，使用行列兜底: " + addressEx.Message);
            }

            try
            {
                return BuildCellAddress(range.Row, range.Column);
            }
            catch
            {
                return fallback ?? string.Empty;
            }
        }

        /// <summary>
        /// Joins the column letters with the row number, formatted invariantly so digits never
        /// depend on the user's locale; for example row 12, column 3 gives "C12".
        /// </summary>
        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. The decrement before
        /// the modulo makes 26 give "Z" and 27 give "AA". Tracing 28: column becomes 27, 27 % 26 =
        /// 1 gives 'B', and 27 / 26 = 1. Then column becomes 0, giving 'A', for a result of "AB".
        /// Zero or a negative number returns an empty string.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            var result = string.Empty;
            while (column > 0)
            {
                column--;
                result = ((char)('A' + column % 26)) + result;
                column /= 26;
            }

            return result;
        }
        /// <summary>
        /// Asks the STA handler first, then ExcelHandler, logging and moving on when either throws.
        /// Both fallbackHost branches return null, as does the final line, so the result is null
        /// whenever neither handler yields an application.
        /// </summary>
        private static Application GetHostApplication(object fallbackHost = null)
        {
            try
            {
                var application = ExcelStaHandler.Instance?.GetApplication();
                if (application != null)
                {
                    return application;
                }
            }
            catch (Exception staEx)
            {
                LogHelper.Info("ExcelWebPageHelper 通过 ExcelStaHandler 获取宿主失败: " + staEx.Message);
            }

            try
            {
                var application = ExcelHandler.Instance?.xlApp;
                if (application != null)
                {
                    return application;
                }
            }
            catch (Exception handlerEx)
            {
                LogHelper.Info("ExcelWebPageHelper 通过 ExcelHandler 获取宿主失败: " + handlerEx.Message);
            }

            try
            {
                if (fallbackHost is Worksheet)
                {
                    return null;
                }

                if (fallbackHost is Workbook)
                {
                    return null;
                }
            }
            catch (Exception fallbackEx)
            {
                LogHelper.Info("ExcelWebPageHelper 通过回退对象获取宿主失败: " + fallbackEx.Message);
            }

            return null;
        }

        /// <summary>
        /// A null application is a no-op, and failures are logged rather than thrown, so this can
        /// run from a finally block without hiding the original error.
        /// </summary>
        private static void RestoreCalculationState(Application app, XlCalculation calculation, string context)
        {
            try
            {
                if (app == null)
                {
                    return;
                }

                app.Calculation = calculation;
            }
            catch (Exception ex)
            {
                LogHelper.Error("恢复" + context + "计算模式失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Puts back both calculation mode and screen updating with the same null and failure rules
        /// as RestoreCalculationState; calculation is assigned first, so if that assignment throws,
        /// screen updating is left as it was.
        /// </summary>
        private static void RestoreExcelState(Application app, bool screenUpdating, XlCalculation calculation, string context)
        {
            try
            {
                if (app == null)
                {
                    return;
                }

                app.Calculation = calculation;
                app.ScreenUpdating = screenUpdating;
            }
            catch (Exception ex)
            {
                LogHelper.Error("恢复" + context + " Excel 状态失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// A null range counts as 0 rows, but a failed read returns long.MaxValue, so any later
        /// comparison with a MAX_ row cap treats an unreadable range as too large.
        /// </summary>
        private static long GetRangeRowCount(Range range)
        {
            if (range == null)
            {
                return 0L;
            }

            try
            {
                return ExcelRangeMetrics.GetDimensionCount(range.Rows, "行数");
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取范围行数失败，按超大区域处理: " + ex.Message, ex);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Column counterpart of GetRangeRowCount: null gives 0, and a failure gives long.MaxValue
        /// so size caps reject the range.
        /// </summary>
        private static long GetRangeColumnCount(Range range)
        {
            if (range == null)
            {
                return 0L;
            }

            try
            {
                return ExcelRangeMetrics.GetDimensionCount(range.Columns, "列数");
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取范围列数失败，按超大区域处理: " + ex.Message, ex);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Guards the cast to int used for array sizes: zero, negative values and anything above
        /// int.MaxValue throw, so a long.MaxValue from a failed count stops the operation instead
        /// of wrapping to a negative size.
        /// </summary>
        private static int ToArrayDimension(long count, string dimensionName)
        {
            if (count <= 0L || count > int.MaxValue)
            {
                throw new InvalidOperationException(dimensionName + "超出可处理范围，已停止操作。");
            }

            return (int)count;
        }

        /// <summary>
        /// Reads an integer and clamps it into [minValue, maxValue]; with min 0 and max 10, a
        /// payload of 15 gives 10 and -3 gives 0. The default also passes through the clamp when
        /// the field is missing.
        /// </summary>
        private static int ReadBoundedInt(JToken payload, string name, int defaultValue, int minValue, int maxValue)
        {
            var value = ReadInt(payload, name, defaultValue);
            if (value < minValue)
            {
                return minValue;
            }

            if (value > maxValue)
            {
                return maxValue;
            }

            return value;
        }

        /// <summary>
        /// Only whole integer text parses, so "3.5", "abc" or a value beyond int range all return
        /// the default. An exception while indexing the payload is logged as a warning and also
        /// yields the default.
        /// </summary>
        private static int ReadInt(JToken payload, string name, int defaultValue)
        {
            try
            {
                var value = payload == null ? null : payload[name];
                if (value != null && value.Type != JTokenType.Null && int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning(string.Format("读取{0}参数失败，使用默认值{1}: {2}", name, defaultValue, ex.Message));
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns true with the default when the field is missing or JSON null. It returns false
        /// for blank text, text that will not parse, NaN or infinity, so callers should use value
        /// only when the result is true. NumberStyles.Float accepts "1e3" as 1000 but rejects
        /// "1,000", since thousands separators are not allowed.
        /// </summary>
        private static bool TryReadFiniteDouble(JToken payload, string name, double defaultValue, out double value)
        {
            value = defaultValue;
            var token = payload == null ? null : payload[name];
            if (token == null || token.Type == JTokenType.Null)
            {
                return true;
            }

            var text = Convert.ToString(token, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }

            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Accepts "true" or "false" in any case, including JSON booleans that convert to "True".
        /// Integers are also accepted, where any nonzero value is true, so 2 gives true and 0 gives
        /// false; other text such as "yes" falls back to the default.
        /// </summary>
        private static bool ReadBool(JToken payload, string name, bool defaultValue)
        {
            var value = payload == null ? null : payload[name];
            if (value == null || value.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            if (bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var result))
            {
                return result;
            }

            if (int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric))
            {
                return numeric != 0;
            }

            return defaultValue;
        }

        /// <summary>
        /// Applies the same rules to COM property values, which may arrive as a boxed bool, a
        /// number or text. A conversion exception is logged at info level and the default returned.
        /// </summary>
        private static bool ReadComBool(object value, bool defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }

            if (value is bool boolValue)
            {
                return boolValue;
            }

            try
            {
                var text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (bool.TryParse(text, out var result))
                {
                    return result;
                }

                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric))
                {
                    return numeric != 0;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info(string.Format("ExcelWebPageHelper读取布尔COM属性失败，使用默认值 {0}: {1}", defaultValue, ex.Message));
            }

            return defaultValue;
        }

        /// <summary>
        /// Collects worksheet names case-insensitively, matching Excel's rule that two sheet names
        /// cannot differ only by case. The out count is the total number of Worksheets entries and
        /// is left at 0 when the workbook or its sheets are null.
        /// </summary>
        private static HashSet<string> GetWorksheetNameSet(Workbook workbook, out int worksheetCount)
        {
            worksheetCount = 0;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Sheets worksheets = null;
            worksheets = workbook?.Worksheets;
            if (worksheets == null)
            {
                return names;
            }

            worksheetCount = worksheets.Count;
            for (var index = 1; index <= worksheetCount; index++)
            {
                var worksheet = worksheets[index] as Worksheet;
                if (worksheet != null)
                {
                    names.Add(worksheet.Name);
                }
            }

            return names;
        }

        /// <summary>
        /// Paired with GetWorksheetNameSet: take the names and count before adding a sheet, then
        /// call this to find the new one. It returns null unless the count has grown, and otherwise
        /// the first name in tab order missing from namesBefore; with a null set that is the first
        /// worksheet.
        /// </summary>
        private static string FindAddedWorksheetName(Workbook workbook, HashSet<string> namesBefore, int worksheetCountBefore)
        {
            Sheets worksheets = null;
            worksheets = workbook?.Worksheets;
            if (worksheets == null || worksheets.Count <= worksheetCountBefore)
            {
                return null;
            }

            var worksheetCount = worksheets.Count;
            for (var index = 1; index <= worksheetCount; index++)
            {
                var worksheet = worksheets[index] as Worksheet;
                if (worksheet == null)
                {
                    continue;
                }

                var name = worksheet.Name;
                if (namesBefore == null || !namesBefore.Contains(name))
                {
                    return name;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike GetRangeRowCount, a failure here maps to 0 and negative counts are clamped to 0,
        /// so this variant treats an unreadable dimension as empty, not oversized.
        /// </summary>
        private static long GetWorksheetDimensionCount(Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
            {
                return 0L;
            }

            try
            {
                var count = ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName);
                return count > 0L ? count : 0L;
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取工作表" + dimensionName + "失败: " + ex.Message, ex);
                return 0L;
            }
        }

        /// <summary>
        /// Sums the rows of each area separately, so overlapping areas are counted twice: A1:A3
        /// plus A2:A5 gives 3 + 4 = 7. A sum that goes negative is read as overflow and returned as
        /// long.MaxValue, the same value any failure produces.
        /// </summary>
        private static long GetRangeAreaRowCount(Range range)
        {
            if (range == null)
            {
                return 0L;
            }

            Areas areas = null;
            try
            {
                long totalRows = 0;
                areas = range.Areas;
                var areaCount = areas.Count;
                if (areaCount > MAX_BATCH_ADD_ROW_AREAS)
                {
                    LogHelper.Info(string.Format("批量新增行选区包含 {0} 个不连续区域，将按区域顺序统计，执行时间可能较长。", areaCount));
                }

                for (var areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                {
                    Range areaRows = null;
                    areaRows = areas[areaIndex].Rows;
                    totalRows += ExcelRangeMetrics.GetDimensionCount(areaRows, "行数");
                    if (totalRows < 0L)
                    {
                        return long.MaxValue;
                    }
                }

                return totalRows;
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取多区域行数失败，按超大范围处理: " + ex.Message, ex);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// The area-count check runs before any cell counting, so a selection that is too
        /// fragmented is reported as long.MaxValue without asking Excel for its size; a failed
        /// count also gives long.MaxValue.
        /// </summary>
        private static long GetRangeCellCount(Range range)
        {
            if (range == null)
            {
                return 0L;
            }

            if (!HasSupportedAreaCount(range))
            {
                return long.MaxValue;
            }

            try
            {
                return ReadRangeCountWithFallback(range);
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取范围单元格数量失败，按超大区域处理: " + ex.Message, ex);
                return long.MaxValue;
            }
        }

        private static long ReadRangeCountWithFallback(Range range)
        {
            if (range == null)
            {
                return 0L;
            }

            return ExcelRangeMetrics.GetCellCount(range);
        }

        /// <summary>
        /// Passes the current selection to ExcelCommon.UsedVisibleRange with the cell cap; when a
        /// shape or chart is selected, the as-cast hands it null. Any exception is logged and
        /// turned into null.
        /// </summary>
        private static Range GetCurrentUsedVisibleSelection(Application app, long maxCells = MAX_DEFAULT_VISIBLE_SELECTION_CELLS)
        {
            try
            {
                return ExcelCommon.UsedVisibleRange(app?.Selection as Range, maxCells);
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取当前已用可见选区失败: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Narrows the selection to the sheet's used range, so selecting all of column C when
        /// A1:E50 is in use yields C1:C50. Both the selection and the intersection must pass the
        /// area-count check, and either failing returns null.
        /// </summary>
        private static Range GetCurrentUsedSelectionScope(Application app)
        {
            Range selection = null;
            Worksheet worksheet = null;
            Range usedRange = null;
            Range scopedRange = null;

            try
            {
                selection = app?.Selection as Range;
                if (!HasSupportedAreaCount(selection))
                {
                    LogHelper.Info(string.Format("获取当前已用选区时区域过于碎片化，已跳过。当前上限为 {0} 个区域", MAX_SPECIAL_CELLS_AREAS));
                    return null;
                }
                worksheet = selection?.Worksheet;
                usedRange = worksheet?.UsedRange;
                scopedRange = selection != null && usedRange != null
                    ? app.Intersect(selection, usedRange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing)
                    : null;
                if (!HasSupportedAreaCount(scopedRange))
                {
                    ReleaseComObject(scopedRange);
                    scopedRange = null;
                    LogHelper.Info(string.Format("当前已用选区求交结果过于碎片化，已跳过。当前上限为 {0} 个区域", MAX_SPECIAL_CELLS_AREAS));
                    return null;
                }

                // Returning a fresh Range fetched by address lets the finally block release
                // scopedRange without invalidating what the caller receives.
                return DuplicateRangeForReturn(scopedRange);
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取当前已用选区失败: " + ex.Message, ex);
                return null;
            }
            finally
            {
                if (scopedRange != null)
                {
                    ReleaseComObject(scopedRange);
                }
            }
        }

        /// <summary>
        /// Keeps a partial selection as it is, but when the selection covers every row or every
        /// column of the sheet, it is intersected with the used range. For example, with A1:F20 in
        /// use, selecting the whole of row 5 gives A5:F5, which keeps row height work off unused
        /// cells.
        /// </summary>
        private static Range GetCurrentRowHeightAdjustmentScope(Application app)
        {
            Range selection = null;
            Worksheet worksheet = null;
            Range sheetRows = null;
            Range sheetColumns = null;
            Range selectedRows = null;
            Range selectedColumns = null;
            Range usedRange = null;
            Range scopedRange = null;

            try
            {
                selection = app?.Selection as Range;
                if (!HasSupportedAreaCount(selection))
                {
                    LogHelper.Info(string.Format("获取行高调整选区时区域过于碎片化，已跳过。当前上限为 {0} 个区域", MAX_SPECIAL_CELLS_AREAS));
                    return null;
                }
                worksheet = selection.Worksheet;
                if (worksheet == null)
                {
                    return null;
                }

                sheetRows = worksheet.Rows;
                sheetColumns = worksheet.Columns;
                selectedRows = selection.Rows;
                selectedColumns = selection.Columns;
                var sheetRowCount = ExcelRangeMetrics.GetDimensionCount(sheetRows, "行数");
                var sheetColumnCount = ExcelRangeMetrics.GetDimensionCount(sheetColumns, "列数");
                var selectedRowCount = ExcelRangeMetrics.GetDimensionCount(selectedRows, "行数");
                var selectedColumnCount = ExcelRangeMetrics.GetDimensionCount(selectedColumns, "列数");
                // The > 0 guards stop a failed or zero sheet count from marking every selection as
                // full-sheet.
                var selectAllRows = sheetRowCount > 0 && selectedRowCount >= sheetRowCount;
                var selectAllColumns = sheetColumnCount > 0 && selectedColumnCount >= sheetColumnCount;
                if (!selectAllRows && !selectAllColumns)
                {
                    return DuplicateRangeForReturn(selection);
                }

                usedRange = worksheet.UsedRange;
                scopedRange = usedRange == null
                    ? null
                    : app.Intersect(selection, usedRange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                if (!HasSupportedAreaCount(scopedRange))
                {
                    return null;
                }

                return DuplicateRangeForReturn(scopedRange);
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取行高调整选区失败: " + ex.Message, ex);
                return null;
            }
            finally
            {
                if (scopedRange != null)
                {
                    ReleaseComObject(scopedRange);
                }
            }
        }

        /// <summary>
        /// Rebuilds the range on the same worksheet from its relative address. It returns null when
        /// the address is blank or the worksheet is null. Because GetSafeRangeAddress can fall back
        /// to the top-left cell, the copy may be smaller than the input when reading Address fails.
        /// </summary>
        private static Range DuplicateRangeForReturn(Range range)
        {
            if (range == null)
            {
                return null;
            }

            Worksheet worksheet = null;
            worksheet = range.Worksheet;

            var rangeAddress = GetSafeRangeAddress(range);
            if (string.IsNullOrWhiteSpace(rangeAddress))
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(rangeAddress))
            {
                if (worksheet == null)
                {
                    return null;
                }

                return worksheet.Range[rangeAddress, Type.Missing];
            }

            return null;
        }

        /// <summary>
        /// Yields an empty string both when no usable visible selection exists and when reading it
        /// throws.
        /// </summary>
        private static string GetCurrentUsedVisibleSelectionAddress(Application app, long maxCells = MAX_DEFAULT_VISIBLE_SELECTION_CELLS)
        {
            try
            {
                return GetSafeRangeAddress(GetCurrentUsedVisibleSelection(app, maxCells));
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取当前已用可见选区地址失败: " + ex.Message, ex);
                return "";
            }
        }

        /// <summary>
        /// Matches scope case-sensitively. "currentSheet" gives the active sheet's used range, and
        /// "allSheets" gives only the first worksheet's used range; both return null when over
        /// maxCells instead of dropping to the active cell. Any other scope, including a missing
        /// one, uses the visible selection, then the active cell when that is null.
        /// </summary>
        private static Range ResolveCommentToolTargetRange(Application app, JToken payload, long maxCells = MAX_COMMENT_FORMAT_CELLS)
        {
            try
            {
                if (app == null)
                {
                    return null;
                }

                var scopeToken = payload == null ? null : payload["scope"];
                if (scopeToken == null)
                {
                    scopeToken = "currentSelection";
                }
                var scope = Convert.ToString(scopeToken);
                switch (scope)
                {
                    case "currentSheet":
                        return GetBoundedCommentUsedRange(app.ActiveSheet as Worksheet, "当前工作表", maxCells);
                    case "allSheets":
                        return GetBoundedCommentUsedRange(app.Worksheets[1] as Worksheet, "首个工作表", maxCells);
                    default:
                    {
                        var selection = GetCurrentUsedVisibleSelection(app, maxCells);
                        if (selection != null)
                        {
                            return selection;
                        }

                        break;
                    }
                }

                return app.ActiveCell;
            }
            catch (Exception ex)
            {
                LogHelper.Error("解析批注工具目标范围失败: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Checks the size before duplicating the range, so an oversized used range is skipped with
        /// an info log rather than an error; any failure likewise counts as no range.
        /// </summary>
        private static Range GetBoundedCommentUsedRange(Worksheet worksheet, string scopeName, long maxCells)
        {
            if (worksheet == null)
            {
                return null;
            }

            Range usedRange = null;
            try
            {
                usedRange = worksheet.UsedRange;
                if (usedRange == null)
                {
                    return null;
                }

                if (GetRangeCellCount(usedRange) > maxCells)
                {
                    LogHelper.Info(string.Format("{0}批注范围过大，已跳过。当前上限为 {1} 个单元格。", scopeName, maxCells));
                    return null;
                }

                return DuplicateRangeForReturn(usedRange);
            }
            catch (Exception ex)
            {
                LogHelper.Info("获取" + scopeName + "批注范围失败，按无有效范围处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Finds the comment cells inside the range. The flag is set just before returning, so the
        /// finally block keeps the returned object alive, while a fragmented or failed result is
        /// released. It never releases the caller's own range when the same object comes back.
        /// Having no comments lands in the catch block and returns null.
        /// </summary>
        private static Range GetCommentCells(Range range)
        {
            Range commentCells = null;
            var suppressReleaseOnException = false;
            try
            {
                commentCells = ExcelFunction.SpecialCellsWithin(GetHostApplication(range), range, XlCellType.xlCellTypeComments, null);
                if (!HasSupportedAreaCount(commentCells))
                {
                    return null;
                }
                suppressReleaseOnException = true;
                return commentCells;
            }
            catch (Exception ex)
            {
                LogHelper.Info("获取批注单元格失败或没有批注: " + ex.Message);
                return null;
            }
            finally
            {
                if (!suppressReleaseOnException && commentCells != null && !ReferenceEquals(commentCells, range))
                {
                    ReleaseComObject(commentCells);
                }
            }
        }

        /// <summary>
        /// Opens an undo transaction, stores its token in UnDoManager.token and snapshots what the
        /// comment edit may touch. "allSheets" or "currentWorkbook", matched case-insensitively,
        /// snapshot every worksheet's used range in the active workbook. "currentSheet" snapshots
        /// the active sheet's used range, and any other scope snapshots fallbackRange, then the
        /// selection, then the active cell.
        /// </summary>
        private static string BeginCommentMutationUndo(Application app, JToken payload, Range fallbackRange)
        {
            if (app == null)
            {
                return null;
            }

            var token = UnDoManager.Begin("IxmeZo");
            UnDoManager.token = token;
            var scopeToken = payload == null ? null : payload["scope"];
            if (scopeToken == null)
            {
                scopeToken = "currentSelection";
            }
            var scope = Convert.ToString(scopeToken);
            if (string.Equals(scope, "allSheets", StringComparison.OrdinalIgnoreCase)
                || string.Equals(scope, "currentWorkbook", StringComparison.OrdinalIgnoreCase))
            {
                var worksheets = app.ActiveWorkbook?.Worksheets;
                if (worksheets != null)
                {
                    var count = worksheets.Count;
                    for (var index = 1; index <= count; index++)
                    {
                        if (!(worksheets[index] is Worksheet worksheet))
                        {
                            continue;
                        }

                        var usedRange = worksheet.UsedRange;
                        UnDoManager.SnapshotRange(
                            token,
                            worksheet.Name,
                            usedRange,
                            UnDoOperationType.SetExactRange,
                            null, false, true, true, true, true, true, false, false, false, true, true, false, false, false);
                    }
                }
            }
            else
            {
                Range targetRange = null;
                Worksheet targetWorksheet = null;
                var releaseTargetRange = false;
                try
                {
                    if (string.Equals(scope, "currentSheet", StringComparison.OrdinalIgnoreCase))
                    {
                        targetRange = (app.ActiveSheet as Worksheet)?.UsedRange;
                        releaseTargetRange = false;
                    }
                    else
                    {
                        // The as-cast binds tighter than ??, so this takes fallbackRange, else the
                        // selection when it is a Range, else the active cell.
                        targetRange = fallbackRange ?? app.Selection as Range ?? app.ActiveCell;
                    }

                    if (targetRange != null)
                    {
                        targetWorksheet = targetRange.Worksheet;
                        UnDoManager.SnapshotRange(
                            token,
                            targetWorksheet.Name,
                            targetRange,
                            UnDoOperationType.SetExactRange,
                            null, false, true, true, true, true, true, false, false, false, true, true, false, false, false);
                    }
                }
                finally
                {
                    if (releaseTargetRange && targetRange != null)
                    {
                        ReleaseComObject(targetRange);
                    }
                }
            }

            return token;
        }

        /// <summary>
        /// Order matters here. The snapshot is taken and checked for exact restore before the
        /// action runs, so an unsupported snapshot aborts the transaction and throws with nothing
        /// changed. After the action, the transaction is committed with a normal or "unfinished"
        /// label depending on succeeded, and a null predicate counts as success. An exception still
        /// commits as unfinished before rethrowing, so partial changes stay undoable.
        /// </summary>
        private static T ExecuteCommentMutationWithUndo<T>(
            Application app,
            JToken payload,
            Range fallbackRange,
            string description,
            Func<T> action,
            Func<T, bool> succeeded)
        {
            var token = BeginCommentMutationUndo(app, payload, fallbackRange);
            string unsupportedReason;
            if (!UnDoManager.CanRestoreExactly(token, out unsupportedReason))
            {
                UnDoManager.Abort(token);
                throw new InvalidOperationException("无法建立完整批注撤销快照，已取消操作：" + unsupportedReason);
            }
            try
            {
                var result = action();
                var success = succeeded == null || succeeded(result);
                UnDoManager.Commit(token, success ? "撤销 " + description + " 操作" : "撤销 未完成的" + description + " 操作");
                return result;
            }
            catch
            {
                UnDoManager.Commit(token, "撤销 未完成的" + description + " 操作");
                throw;
            }
        }

        /// <summary>
        /// Reads the current selection, null when it is not a Range, and hands it to
        /// GetFirstColumnUsedVisible along with the cell cap.
        /// </summary>
        private static Range GetFirstSelectedColumnUsedVisible(Application app, long maxCells)
        {
            Range selection = null;
            selection = app?.Selection as Range;
            return GetFirstColumnUsedVisible(app, selection, maxCells);
        }

    }
}
