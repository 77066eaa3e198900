/*
 * Serves a WebView2 panel that manages the worksheets of the active Excel workbook.
 * GetSheetManager builds the web control and registers one handler; every message goes through
 * RunOnExcelStaAsync to HandleWebMessageOnSta, which picks a handler by action name: add, copy,
 * rename, hide, sort, directory, save-as or list. Each handler reads payload options with
 * defaults, checks counts and index ranges, takes an undo snapshot before changing the workbook
 * and commits it afterwards. It answers twice, with a SheetManagerResponse message and a returned
 * JSON token. Range helpers collect the non-empty visible cell texts of a user-picked range and
 * release the COM ranges they create along the way.
 */
using Miravik.Common; 
using Miravik.License; 
using Miravik.Mix; 
using Miravik.Mix.Common; 
using Miravik.Mix.Controls; 
using Microsoft.Office.Interop.Excel; 
using Microsoft.Web.WebView2.Core; 
using Newtonsoft.Json.Linq; 
using System; 
using System.Collections; 
using System.Collections.Generic; 
using System.Data; 
using System.IO; 
using System.Linq; 
using System.Runtime.InteropServices; 
using System.Threading.Tasks; 
using System.Windows.Forms; 
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Miravik.Excel.Controls
{
    internal partial class SheetManager
    {
        /// <summary>
        /// Holds the host window handle read when the panel is created, or 0 when it could not be
        /// read. OnSheetChange compares the current handle with it and only logs changes that come
        /// from the same window.
        /// </summary>
        private static int _hwnd;
        private static bool _excelEventsRegistered;
        /// <summary>
        /// Despite its name, this is not a hard limit: HasSupportedAreaCount only logs when a range
        /// has more areas than this and still accepts the range.
        /// </summary>
        private const int MaxDirectorySelectionAreas = 1000;
        /// <summary>
        /// Upper bound for the count option of AddSheets and CopySheets; a request for 101 sheets
        /// is refused before anything in the workbook is changed.
        /// </summary>
        private const int MaxSheetBatchCount = 100;
        /// <summary>
        /// Caps the sheet range of SortSheets and RenameSheets and the number of sheetList entries
        /// HideSheets reads; entries past the 500th are ignored rather than refused.
        /// </summary>
        private const int MaxSortSheetCount = 500;

        /// <summary>
        /// Starts an undo record before a change to the worksheet collection. The token from
        /// UnDoManager.Begin is kept in the shared UnDoManager.token, and the current worksheet
        /// collection is snapshotted under it. Handlers that call this finish with UnDoPack.Commit
        /// instead of passing the token on, so this must run before the first sheet is added,
        /// copied, renamed, hidden or moved.
        /// </summary>
        private static void BeginWorksheetUndo()
        {
            UnDoManager.token = UnDoManager.Begin("IxmeZo");
            UnDoManager.SnapshotWorksheetCollection(UnDoManager.token, false);
        }

        /// <summary>
        /// Releases a range that a helper produced, except when it is the very same object as the
        /// owner range the caller passed in, which stays the caller's to release. The reference
        /// check covers helpers that return their input unchanged.
        /// </summary>
        private static void ReleaseDistinctRange(Range range, Range owner)
        {
            if (range != null && !object.ReferenceEquals(range, owner))
            {
                ReleaseComObjectSafely(range);
            }
        }

        /// <summary>
        /// Supplies the A1 address of the current selection as the default answer for the range
        /// InputBox. It returns null when app is null, nothing is selected, or the selection is not
        /// a Range, such as a selected chart or shape.
        /// </summary>
        private static string GetCurrentSelectionAddress(Application app)
        {
            return app?.Selection is Range selection
                ? selection.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing)
                : null;
        }

        /// <summary>
        /// Narrows input to its visible used cells that hold constants or formulas. It returns null
        /// when the input is missing, has no readable areas, or has more than maxCells visible
        /// cells. When both kinds exist it returns their union, and if the union cannot be built or
        /// counted, or exceeds maxCells, it throws rather than returning only one kind. The
        /// returned range belongs to the caller, who releases it unless it is the input itself;
        /// every intermediate range is released in finally.
        /// </summary>
        private static Range GetVisibleNonEmptyRange(Application app, Range input, int maxCells)
        {
            if (app == null || input == null)
            {
                return null;
            }

            if (!HasSupportedAreaCount(input))
            {
                return null;
            }

            Range visibleRange = null;
            Range constantsRange = null;
            Range formulasRange = null;
            Range combinedRange = null;
            Range nonEmptyRange = null;
            try
            {
                // maxCells is handed to the visible-range helper, but the result is still counted
                // below, so an oversize result is refused here either way.
                visibleRange = ExcelCommon.UsedVisibleRange(input, maxCells);
                if (visibleRange == null)
                {
                    return null;
                }

                if (!HasSupportedAreaCount(visibleRange))
                {
                    return null;
                }

                long visibleCellCount;
                if (!TryGetRangeCellCount(visibleRange, "visible range", out visibleCellCount)
                    || visibleCellCount > maxCells)
                {
                    return null;
                }

                // Both lookups swallow their own errors and return null. A range that holds only
                // constants or only formulas therefore reaches one of the single-kind branches
                // below.
                constantsRange = TrySpecialCells(app, visibleRange, XlCellType.xlCellTypeConstants, 23, "常量");
                formulasRange = TrySpecialCells(app, visibleRange, XlCellType.xlCellTypeFormulas, 23, "公式");
                if (constantsRange != null && formulasRange != null)
                {
                    try
                    {
                        // The throw inside this try is caught by the catch below, together with
                        // any Union failure. The caller therefore always sees one
                        // InvalidOperationException that carries the user-facing message and has
                        // the original error as its inner exception.
                        combinedRange = app.Union(constantsRange, formulasRange);
                        long combinedCellCount;
                        if (!HasSupportedAreaCount(combinedRange)
                            || !TryGetRangeCellCount(combinedRange, "名称输入区域", out combinedCellCount)
                            || combinedCellCount > maxCells)
                        {
                            throw new InvalidOperationException("名称输入区域无法完整读取或超过数量上限。");
                        }
                        // Copying the reference to nonEmptyRange and nulling combinedRange hands
                        // ownership to the caller, so the finally block does not release the range
                        // being returned.
                        nonEmptyRange = combinedRange;
                        combinedRange = null;
                        return nonEmptyRange;
                    }
                    catch (Exception ex)
                    {
                        Miravik.Common.LogHelper.Error("工作表管理器合并常量和公式区域失败，已取消读取: " + ex.Message, ex);
                        throw new InvalidOperationException("无法完整读取选区中的工作表名称，已取消操作。请缩小选区后重试。", ex);
                    }
                }

                if (constantsRange != null && HasSupportedAreaCount(constantsRange))
                {
                    nonEmptyRange = constantsRange;
                    constantsRange = null;
                    return nonEmptyRange;
                }

                if (formulasRange != null && HasSupportedAreaCount(formulasRange))
                {
                    nonEmptyRange = formulasRange;
                    formulasRange = null;
                    return nonEmptyRange;
                }

                return null;
            }
            finally
            {
                // Each local is released only if it is not the returned range, not the caller's
                // input, and not a reference already handled on an earlier line, so no COM object
                // is released twice. Example: when only formulas are found, formulasRange was
                // nulled after being copied to nonEmptyRange, while visibleRange goes through
                // ReleaseDistinctRange, which leaves it alone when it is the input.
                if (!object.ReferenceEquals(combinedRange, nonEmptyRange) && !object.ReferenceEquals(combinedRange, input))
                {
                    ReleaseRange(combinedRange);
                }
                if (!object.ReferenceEquals(constantsRange, nonEmptyRange) && !object.ReferenceEquals(constantsRange, input) && !object.ReferenceEquals(constantsRange, combinedRange))
                {
                    ReleaseRange(constantsRange);
                }
                if (!object.ReferenceEquals(formulasRange, nonEmptyRange) && !object.ReferenceEquals(formulasRange, input) && !object.ReferenceEquals(formulasRange, combinedRange) && !object.ReferenceEquals(formulasRange, constantsRange))
                {
                    ReleaseRange(formulasRange);
                }
                if (!object.ReferenceEquals(visibleRange, nonEmptyRange) && !object.ReferenceEquals(visibleRange, combinedRange) && !object.ReferenceEquals(visibleRange, constantsRange) && !object.ReferenceEquals(visibleRange, formulasRange))
                {
                    ReleaseDistinctRange(visibleRange, input);
                }
            }
        }

        private static void ReleaseRange(Range range)
        {
            if (range != null)
            {
                ReleaseComObjectSafely(range);
            }
        }

        /// <summary>
        /// Wraps ExcelFunction.SpecialCellsWithin so that any failure, and any result with no
        /// areas, becomes null instead of an exception; typeName only labels log lines.
        /// returnSpecialRange records whether ownership passed to the caller. On every other exit
        /// finally releases the range, but never when it is the same object as the searched range.
        /// </summary>
        private static Range TrySpecialCells(Application app, Range range, XlCellType cellType, object valueType, string typeName)
        {
            Range specialRange = null;
            bool returnSpecialRange = false;
            try
            {
                if (range == null)
                {
                    return null;
                }

                specialRange = ExcelFunction.SpecialCellsWithin(app, range, cellType, valueType);
                if (!HasSupportedAreaCount(specialRange))
                {
                    LogHelper.Info("工作表管理器读取" + typeName + "单元格结果过于碎片，已跳过。");
                    return null;
                }

                returnSpecialRange = true;
                return specialRange;
            }
            catch (Exception ex)
            {
                LogHelper.Info("工作表管理器读取" + typeName + "单元格失败，按无" + typeName + "区域处理: " + ex.Message);
                return null;
            }
            finally
            {
                if (!returnSpecialRange)
                {
                    ReleaseDistinctRange(specialRange, range);
                }
            }
        }

        /// <summary>
        /// Builds the address text from numbers, e.g. (3, 2, 7, 3) gives "B3:C7"; the caller owns
        /// and releases the returned range.
        /// </summary>
        private static Range GetWorksheetRange(Worksheet worksheet, int row1, int column1, int row2, int column2)
        {
            string address = BuildWorksheetCellAddress(row1, column1) + ":" + BuildWorksheetCellAddress(row2, column2);
            return worksheet.get_Range(address, Type.Missing);
        }

        private static string BuildWorksheetCellAddress(int row, int column)
        {
            return BuildWorksheetColumnAddress(column) + row.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26; the decrement before
        /// each digit makes 26 map to Z instead of A0. Trace for 28: it becomes 27, 27 % 26 = 1
        /// gives B and 27 / 26 = 1; then 1 becomes 0, giving A, so the result is AB. A zero or
        /// negative column yields an empty string.
        /// </summary>
        private static string BuildWorksheetColumnAddress(int column)
        {
            var columnName = string.Empty;
            while (column > 0)
            {
                column--;
                columnName = ((char)('A' + (column % 26))) + columnName;
                column /= 26;
            }

            return columnName;
        }

        /// <summary>
        /// Turns a sheet name into a file name by replacing each character the platform forbids in
        /// file names with an underscore, then trimming; "Q1/Q2" becomes "Q1_Q2". Null, blank, or a
        /// name that is blank after trimming falls back to "Sheet".
        /// </summary>
        private static string GetSafeFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "Sheet";
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var safeName = new string((fileName.Select(ch => invalidChars.Contains(ch) ? '_' : ch)).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(safeName) ? "Sheet" : safeName;
        }

        private static void ReleaseWorksheetIfDistinct(Worksheet worksheet, params Worksheet[] retainedWorksheets)
        {
        }

        /// <summary>
        /// Indexes worksheet names as a lower-cased prefix plus trailing number, for the
        /// duplicate-name numbering in AddSheets and CopySheets. "Data3" is stored as ("data", 3)
        /// and "Data" as ("data", 0). Chart sheets and other items that are not worksheets are
        /// skipped.
        /// </summary>
        private static List<SheetNameDto> GetExistingSheetNames(Sheets sheets)
        {
            var result = new List<SheetNameDto>();
            if (sheets == null)
            {
                return result;
            }

            var sheetCount = GetSheetCollectionCount(sheets);
            for (var i = 1; i <= sheetCount; i++)
            {
                if (sheets[i] is Worksheet worksheet)
                {
                    var prefix = SplitLastNum(worksheet.Name, out var index);
                    result.Add(new SheetNameDto(prefix.ToLower(), index));
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the value of key in a JSON object as text. It returns defaultValue when the
        /// payload is not an object, the key is missing, or the text is empty or whitespace, so an
        /// explicit blank string behaves like a missing key.
        /// </summary>
        private static string ReadPayloadString(JToken payload, string key, string defaultValue = null)
        {
            var obj = payload as JObject;
            var token = obj?[key];
            if (token == null)
            {
                return defaultValue;
            }

            var value = Convert.ToString(token, System.Globalization.CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        /// <summary>
        /// Parses the value as text with the invariant culture, so both 3 and "3" give 3, while
        /// 3.5, "abc" or a value beyond the int range give defaultValue.
        /// </summary>
        private static int ReadPayloadInt(JToken payload, string key, int defaultValue)
        {
            var obj = payload as JObject;
            var token = obj?[key];
            if (token == null)
            {
                return defaultValue;
            }

            return int.TryParse(Convert.ToString(token, System.Globalization.CultureInfo.InvariantCulture), out var value)
                ? value
                : defaultValue;
        }

        /// <summary>
        /// A JSON true becomes the text "True", which bool.TryParse accepts, as it accepts "true"
        /// or "false" in any letter case. Numbers such as 1 and any other unparsable value give
        /// defaultValue.
        /// </summary>
        private static bool ReadPayloadBool(JToken payload, string key, bool defaultValue)
        {
            var obj = payload as JObject;
            var token = obj?[key];
            if (token == null)
            {
                return defaultValue;
            }

            return bool.TryParse(Convert.ToString(token, System.Globalization.CultureInfo.InvariantCulture), out var value)
                ? value
                : defaultValue;
        }

        /// <summary>
        /// Reads Sheets.Count through a 64-bit conversion and clamps it to the range 0 to
        /// int.MaxValue, so loops over 1..count never run on a bad count. Any read error is logged
        /// and counted as 0 sheets.
        /// </summary>
        private static int GetSheetCollectionCount(Sheets sheets)
        {
            if (sheets == null)
            {
                return 0;
            }

            try
            {
                var count = Convert.ToInt64(sheets.Count, System.Globalization.CultureInfo.InvariantCulture);
                if (count <= 0)
                {
                    return 0;
                }

                return count > int.MaxValue ? int.MaxValue : Convert.ToInt32(count);
            }
            catch (Exception ex)
            {
                LogHelper.Info("工作表管理器读取工作表数量失败: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Accepts an int, a long within int range, a numeric string, or anything Convert.ToInt32
        /// can convert; a zero handle counts as invalid. Examples: 5000000000L is out of range and
        /// gives false, "0" parses but gives false, and a conversion exception is logged and also
        /// gives false with hwnd reset to 0.
        /// </summary>
        private static bool TryConvertHwnd(object value, out int hwnd)
        {
            hwnd = 0;
            if (value == null)
            {
                return false;
            }

            try
            {
                if (value is int intHwnd)
                {
                    hwnd = intHwnd;
                    return hwnd != 0;
                }

                if (value is long longHwnd)
                {
                    if (longHwnd < int.MinValue || longHwnd > int.MaxValue)
                    {
                        return false;
                    }

                    hwnd = (int)longHwnd;
                    return hwnd != 0;
                }

                if (value is string stringHwnd)
                {
                    return int.TryParse(stringHwnd, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out hwnd)
                        && hwnd != 0;
                }

                hwnd = Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
                return hwnd != 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("SheetManager 转换宿主窗口句柄失败，按无效句柄处理: " + ex.Message);
                hwnd = 0;
                return false;
            }
        }

        /// <summary>
        /// Reading Application.Hwnd is a COM call that can throw, so the read is wrapped; hwnd is 0
        /// whenever the result is false.
        /// </summary>
        private static bool TryReadApplicationHwnd(Application app, out int hwnd)
        {
            hwnd = 0;
            if (app == null)
            {
                return false;
            }

            try
            {
                return TryConvertHwnd(app.Hwnd, out hwnd);
            }
            catch (Exception ex)
            {
                LogHelper.Info("SheetManager 读取宿主窗口句柄失败，按无效句柄处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Lists, in tab order, the names of worksheets whose Visible is exactly xlSheetVisible.
        /// Hidden sheets, very hidden sheets and items that are not worksheets are left out.
        /// CreateDirectory writes this list as its table.
        /// </summary>
        private static List<string> GetVisibleSheetNames(Sheets sheets)
        {
            var visibleSheetNames = new List<string>();
            if (sheets == null)
            {
                return visibleSheetNames;
            }

            var sheetCount = GetSheetCollectionCount(sheets);
            for (var sheetIndex = 1; sheetIndex <= sheetCount; sheetIndex++)
            {
                if (sheets[sheetIndex] is Worksheet worksheet
                    && worksheet.Visible.Equals(XlSheetVisibility.xlSheetVisible))
                {
                    visibleSheetNames.Add(worksheet.Name);
                }
            }

            return visibleSheetNames;
        }

        /// <summary>
        /// Refuses a hide request that would leave no visible worksheet. It counts the worksheets
        /// that are visible now and whose name is not in the hide set, comparing names ordinally
        /// and case-sensitively. Only current visibility counts, so a request that hides every
        /// visible sheet while unhiding another is still refused. Example: visible A and B with
        /// hide list [A, B] leaves 0 and returns true. A null or empty set returns false.
        /// </summary>
        private static bool WouldHideEveryVisibleWorksheet(Sheets sheets, IEnumerable<string> sheetNamesToHide)
        {
            if (sheets == null || sheetNamesToHide == null)
            {
                return false;
            }

            var selectedNames = new HashSet<string>(
                sheetNamesToHide.Where(name => !string.IsNullOrWhiteSpace(name)),
                StringComparer.Ordinal);
            if (selectedNames.Count == 0)
            {
                return false;
            }

            var visibleSheetCount = 0;
            foreach (var item in sheets)
            {
                var worksheet = item as Worksheet;
                if (worksheet != null
                    && (int)worksheet.Visible == (int)XlSheetVisibility.xlSheetVisible
                    && !selectedNames.Contains(worksheet.Name))
                {
                    visibleSheetCount++;
                }
            }

            return visibleSheetCount == 0;
        }

        /// <summary>
        /// Returns true when the range has at least one area; large area counts are only logged.
        /// False comes from a null range, zero areas, or an exception while reading Areas, which is
        /// logged as an error.
        /// </summary>
        private static bool HasSupportedAreaCount(Range range)
        {
            if (range == null)
            {
                return false;
            }

            Areas areas = null;
            try
            {
                areas = range.Areas;
                var count = areas?.Count ?? 0;
                if (count > MaxDirectorySelectionAreas)
                {
                    LogHelper.Info($"工作表管理器选区包含 {count} 个不连续区域，将按区域顺序读取，执行时间可能较长。");
                }

                return count > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Error("工作表管理器统计不连续选区失败，已取消读取: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// A directory start cell must be exactly one cell in one area; a failed count or Areas
        /// read counts as not a single cell.
        /// </summary>
        private static bool IsSingleCellRange(Range range)
        {
            if (range == null)
            {
                return false;
            }

            Areas areas = null;
            try
            {
                if (!TryGetRangeCellCount(range, "single-cell check", out var cellCount) || cellCount != 1)
                {
                    return false;
                }

                areas = range.Areas;
                return areas != null && areas.Count == 1;
            }
            catch (Exception ex)
            {
                LogHelper.Info("工作表管理器统计目录输出起点大小失败，按非单元格处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks that a block of rowCount by columnCount cells starting at startCell fits on the
        /// sheet. The end row and end column are computed in long, so a large count cannot overflow
        /// int. Example on a sheet with 1,048,576 rows: start row 1,048,570 with 10 rows ends at
        /// 1,048,579 and is refused. If the row or column count cannot be read it comes back as 0,
        /// so every block is refused with the boundary message.
        /// </summary>
        private static bool CanWriteDirectoryRange(Worksheet worksheet, Range startCell, int rowCount, int columnCount, out string errorMsg)
        {
            errorMsg = string.Empty;
            if (worksheet == null)
            {
                errorMsg = "当前工作表无效，无法建立目录";
                return false;
            }

            if (startCell == null)
            {
                errorMsg = "请选择有效的输出起始单元格";
                return false;
            }

            if (rowCount <= 0 || columnCount <= 0)
            {
                errorMsg = "目录输出范围无效";
                return false;
            }

            Range rows = null;
            Range columns = null;
            rows = worksheet.Rows;
            columns = worksheet.Columns;
            long endRow = startCell.Row + rowCount - 1L;
            long endColumn = startCell.Column + columnCount - 1L;
            long maxRows = GetWorksheetDimensionCount(rows, "行");
            long maxColumns = GetWorksheetDimensionCount(columns, "列");
            if (endRow > maxRows || endColumn > maxColumns)
            {
                errorMsg = "目录输出范围超出工作表边界，请选择更靠左上方的起始单元格";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Failures in ExcelWorksheetDimension.GetCount are logged and return 0, which
        /// CanWriteDirectoryRange turns into an out-of-bounds refusal.
        /// </summary>
        private static long GetWorksheetDimensionCount(Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
            {
                return 0;
            }

            try
            {
                return ExcelWorksheetDimension.GetCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info("工作表管理器统计工作表" + dimensionName + "数失败，按不可写区域处理: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Wraps ReadRangeCountWithFallback so that a COM failure while counting becomes false with
        /// count 0; rangeName only labels the log line.
        /// </summary>
        private static bool TryGetRangeCellCount(Range range, string rangeName, out long count)
        {
            count = 0;
            if (range == null)
            {
                return false;
            }

            try
            {
                count = ReadRangeCountWithFallback(range);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("SheetManager count " + rangeName + " cells failed: " + ex.Message);
                return false;
            }
        }

        private static long ReadRangeCountWithFallback(Range range)
        {
            if (range == null)
            {
                return 0;
            }

            return ExcelRangeMetrics.GetCellCount(range);
        }

        /// <summary>
        /// Returns the non-empty display texts of a picked range in area order. It returns null
        /// when the input is not a Range, holds no constants or formulas, cannot be counted, or
        /// holds more than maxCount cells or texts; the handlers treat null and an empty list the
        /// same way. Text is the formatted display value, so a date cell yields what the cell shows
        /// rather than its stored number.
        /// </summary>
        private static List<string> GetSelectedCellTexts(Application app, object inputResult, int maxCount)
        {
            var selectedRange = inputResult as Range;
            Range nonEmptyRange = null;
            try
            {
                nonEmptyRange = GetVisibleNonEmptyRange(app, selectedRange, maxCount);
                if (nonEmptyRange == null)
                {
                    return null;
                }

                var selectedValues = new List<string>();
                Areas areas = null;
                areas = nonEmptyRange.Areas;
                var areaCount = areas?.Count ?? 0;
                for (var areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                {
                    Range area = null;
                    // Each area is read through Cells and indexed by one linear position, which
                    // Excel walks left to right and then top to bottom within the area.
                    area = areas[areaIndex].Cells;
                    if (!TryGetRangeCellCount(area, "selected area", out var count))
                    {
                        return null;
                    }

                    if (count > maxCount)
                    {
                        return null;
                    }

                    for (long i = 1; i <= count; i++)
                    {
                        string text = ((Range)area[i, Type.Missing]).Text?.ToString();
                        if (!string.IsNullOrEmpty(text))
                        {
                            selectedValues.Add(text);
                            // The test is strictly greater, so exactly maxCount texts are
                            // accepted; one more text aborts the whole read with null.
                            if (selectedValues.Count > maxCount)
                            {
                                return null;
                            }
                        }
                    }
                }

                return selectedValues;
            }
            finally
            {
                // nonEmptyRange came from GetVisibleNonEmptyRange and is released here unless it
                // is the same object as the range the InputBox returned.
                ReleaseDistinctRange(nonEmptyRange, selectedRange);
            }
        }

        /// <summary>
        /// Builds the panel from four parts: a WebViewUserControl for ExcelHtml/SheetManager.html
        /// under the application base directory, the captured host window handle, Excel event
        /// registration, and one message handler. The handler never lets an exception escape to the
        /// web control. On failure it both posts a SheetManagerResponse and returns a failure token
        /// with the exception message.
        /// </summary>
        internal static UserControl GetSheetManager()
        {
            Miravik.Common.LogHelper.Info("开始创建工作表管理器...");
            
            // 加载HTML文件
            var htmlPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "SheetManager.html");
            // AbsoluteUri turns the local path into a file URI string, with characters such as
            // spaces escaped, for the web control to load.
            var uri = new System.Uri(htmlPath).AbsoluteUri;
            
            Miravik.Common.LogHelper.Info($"HTML文件路径: {htmlPath}");
            Miravik.Common.LogHelper.Info($"HTML URI: {uri}");
            
            var webView = new Miravik.Mix.WebViewUserControl(uri);
            Miravik.Common.LogHelper.Info("WebViewUserControl已创建");
            
            try
            {
                // When the handle cannot be read, _hwnd stays 0. OnSheetChange only logs when a
                // successful read equals _hwnd, and a successful read is never 0, so in that case
                // no change is ever logged.
                if (!TryReadApplicationHwnd(ExcelHandler.Instance?.xlApp, out _hwnd))
                {
                    _hwnd = 0;
                }
                Miravik.Common.LogHelper.Info($"Excel应用程序句柄已设置: {_hwnd}");
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error($"获取Excel窗口句柄失败: {ex.Message}", ex);
                _hwnd = 0;
            }

            RegisterExcelEvents();
            Miravik.Common.LogHelper.Info("Excel事件已注册");

            // 处理HTML传递过来的数据
            webView.RegisterHandler(async (string action, JObject payload, string id) =>
            {
                // The action and payload are logged before dispatch, so a failing action still
                // leaves its input in the log.
                Miravik.Common.LogHelper.Info($"注册的处理器被调用 - Action: {action}, ID: {id}");
                Miravik.Common.LogHelper.Info($"处理器接收到的Payload类型: {payload?.GetType().Name ?? "null"}");
                Miravik.Common.LogHelper.Info($"处理器接收到的Payload内容: {payload?.ToString() ?? "null"}");
                try
                {
                    return await HandleWebMessage(action, payload, id, webView);
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Error("工作表管理器操作失败: " + ex.Message, ex);
                    webView.SendSafeMessage("SheetManagerResponse", new { success = false, message = ex.Message });
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });

            return webView;
        }

        /// <summary>
        /// Acts only for a non-null workbook, and only when the current host window handle equals
        /// the one captured in GetSheetManager. A failed handle read skips the event, and every
        /// exception is logged so that none escapes into Excel's event call.
        /// </summary>
        private static void OnSheetChange(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            try
            {
                if (workbook != null)
                {
                    if (!TryReadApplicationHwnd(ExcelHandler.Instance?.xlApp, out var activeHwnd))
                    {
                        LogHelper.Info("SheetManager 工作表变化事件跳过：无法读取宿主窗口句柄");
                        return;
                    }

                    if (activeHwnd == _hwnd)
                    {
                        Miravik.Common.LogHelper.Info("检测到工作表变化，当前工作簿: " + workbook.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("处理工作表变化事件失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Routes every action through RunOnExcelStaAsync, so the Excel COM calls run on the
        /// dispatcher thread whichever thread the web message arrived on.
        /// </summary>
        private static async Task<JToken> HandleWebMessage(string action, JToken payload, string id, Miravik.Mix.WebViewUserControl form)
        {
            return await RunOnExcelStaAsync(() => HandleWebMessageOnSta(action, payload, id, form));
        }

        /// <summary>
        /// Maps each action name to its handler by exact, case-sensitive match. An unknown name
        /// throws, and the handler registered in GetSheetManager turns that into a failure reply.
        /// </summary>
        private static JToken HandleWebMessageOnSta(string action, JToken payload, string id, Miravik.Mix.WebViewUserControl form)
        {
            LogHelper.Info($"收到Web消息 - Action: {action}, ID: {id}");
            LogHelper.Info($"Payload类型: {payload?.GetType().Name ?? "null"}");
            LogHelper.Info($"Payload内容: {payload?.ToString() ?? "null"}");

            switch (action)
            {
                case "AddSheets":
                    return HandleAddSheets(payload, form);
                case "CopySheets":
                    return HandleCopySheets(payload, form);
                case "RenameSheets":
                    return HandleRenameSheets(payload, form);
                case "HideSheets":
                    return HandleHideSheets(payload, form);
                case "SortSheets":
                    return HandleSortSheets(payload, form);
                case "CreateDirectory":
                    return HandleCreateDirectory(payload, form);
                case "SaveAs":
                    return HandleSaveAs(payload, form);
                case "GetSheetList":
                    return HandleGetSheetList(payload, form);
                default:
                    throw new Exception("未知操作: " + action);
            }
        }

        /// <summary>
        /// Adds sheets either count times or once for each non-empty text of a picked range, always
        /// next to the sheet added last, and then reactivates the sheet that was active at the
        /// start. count is checked to lie between 1 and 100 before the method is looked at, even
        /// though only the number method uses it. On error the partial undo record is committed
        /// under the incomplete label, the message is shown and a failure reply is sent.
        /// </summary>
        private static JToken HandleAddSheets(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            Sheets sheets = null;
            Worksheet activeSheet = null;
            Worksheet originalSheet = null;
            try
            {
                var xlApp = ExcelHandler.Instance.xlApp;
                sheets = xlApp.ActiveWorkbook.Sheets;
                activeSheet = xlApp.ActiveSheet as Worksheet;
                originalSheet = activeSheet;

                // 从JToken对象中读取属性
                
                var method = ReadPayloadString(payload, "method");
                // position "front" inserts before; any other value, including a missing one,
                // inserts after.
                var position = ReadPayloadString(payload, "position");
                var count = ReadPayloadInt(payload, "count", 1);
                if (count <= 0)
                {
                    Miravik.Common.LogHelper.Error($"新增工作表数量无效: {count}");
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "AddSheets", message = "新增数量必须大于0" });
                    return JToken.FromObject(new { success = false, message = "新增数量必须大于0" });
                }

                if (count > MaxSheetBatchCount)
                {
                    Miravik.Common.LogHelper.Error($"新增工作表数量过多: {count}");
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "AddSheets", message = "新增数量不能超过100个" });
                    return JToken.FromObject(new { success = false, message = "新增数量不能超过100个" });
                }

                if (method == "number")
                {
                    // 按数量新增
                    BeginWorksheetUndo();

                    // activeSheet is replaced by each new sheet, so the next sheet is placed
                    // relative to it. With "front" each new sheet goes in front of the last one
                    // added; otherwise each follows the last one. Sheets.Add activates the new
                    // sheet, which is why originalSheet is reactivated after the loop.
                    for (int i = 1; i <= count; i++)
                    {
                        Worksheet newSheet;
                        if (position == "front")
                        {
                            newSheet = sheets.Add(activeSheet, Type.Missing, Type.Missing, Type.Missing) as Worksheet;
                        }
                        else
                        {
                            newSheet = sheets.Add(Type.Missing, activeSheet, Type.Missing, Type.Missing) as Worksheet;
                        }

                        ReleaseWorksheetIfDistinct(activeSheet, originalSheet);
                        activeSheet = newSheet;
                    }

                    originalSheet.Activate();
                }
                else if (method == "cell")
                {
                    // 按单元格内容新增
                    var inputResult = xlApp.InputBox("请选择单元格区域", MiravikInfo.ProductName, GetCurrentSelectionAddress(xlApp),
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, 8);

                    // An InputBox of type 8 returns a Range, or false when the user cancels.
                    // Cancelling skips the work and falls through to the commit and success reply
                    // below.
                    if (inputResult is bool)
                    {
                        // 用户取消了操作
                    }
                    else
                    {
                        // At most 255 non-empty texts are read. Null or an empty list shows the
                        // error and returns before any undo record is started.
                        var selectedValues = GetSelectedCellTexts(xlApp, inputResult, 255);
                        if (selectedValues != null && selectedValues.Count > 0)
                        {
                            BeginWorksheetUndo();

                            // Existing names are indexed once before the loop, and each name
                            // handed out here is added to the index, so texts repeated within the
                            // selection also get distinct numbers.
                            var existingSheetNames = GetExistingSheetNames(sheets);

                            foreach (var text in selectedValues)
                            {
                                var name = text;
                                if (!string.IsNullOrEmpty(name))
                                {
                                    Worksheet newSheet;
                                    if (position == "front")
                                    {
                                        newSheet = sheets.Add(activeSheet, Type.Missing, Type.Missing, Type.Missing) as Worksheet;
                                    }
                                    else
                                    {
                                        newSheet = sheets.Add(Type.Missing, activeSheet, Type.Missing, Type.Missing) as Worksheet;
                                    }

                                    ReleaseWorksheetIfDistinct(activeSheet, originalSheet);
                                    activeSheet = newSheet;

                                    // Duplicate numbering compares the lower-cased text with the
                                    // stored prefixes; when any match, the highest stored number
                                    // plus one is appended. Example: with sheets Data and Data3
                                    // present, the text Data becomes Data4 and ("data", 4) is
                                    // recorded, so a second Data in the selection becomes Data5.
                                    // Both sides are lower-cased, so letter case is ignored.
                                    var count1 = existingSheetNames.Where(d => d.Name.Equals(name.ToLower())).Count();
                                    if (count1 > 0)
                                    {
                                        var maxIndex = existingSheetNames.Where(d => d.Name.Equals(name.ToLower()))
                                            .OrderByDescending(d => d.Index).FirstOrDefault();
                                        var newIndex = maxIndex.Index + 1;
                                        existingSheetNames.Add(new SheetNameDto(name.ToLower(), newIndex));

                                        name = name + newIndex.ToString();
                                    }
                                    else
                                    {
                                        existingSheetNames.Add(new SheetNameDto(name.ToLower(), 0));
                                    }

                                    // The rename comes after the insertion, so if Excel rejects
                                    // the name, the new sheet already exists with its default name
                                    // and the catch commits the partial undo record.
                                    activeSheet.Name = name;
                                }
                            }

                            originalSheet.Activate();
                        }
                        else
                        {
                            InfoBox.ShowError("请选择有值并且单元格数小于等于255个的区域");
                            return JToken.FromObject(new { success = false, message = "请选择有值并且单元格数小于等于255个的区域" });
                        }
                    }
                }

                UnDoPack.Commit("撤销 新增工作表 操作");
                InfoBox.ShowInfo("工作表新增成功！");
                form.SendSafeMessage("SheetManagerResponse", new { success = true, action = "AddSheets", message = "工作表新增成功" });
                return JToken.FromObject(new { success = true, message = "工作表新增成功" });
            }
            catch (Exception ex)
            {
                // The undo record is committed under an incomplete label rather than dropped, so
                // the changes made before the failure are recorded.
                UnDoPack.Commit("撤销 未完成的新增工作表 操作");
                Miravik.Common.LogHelper.Error("新增工作表失败: " + ex.Message, ex);
                InfoBox.ShowError("新增工作表失败：" + ex.Message);
                form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "AddSheets", message = ex.Message });
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
            finally
            {
                ReleaseWorksheetIfDistinct(activeSheet, originalSheet);
            }
        }

        /// <summary>
        /// Mirrors HandleAddSheets but duplicates the active sheet with Worksheet.Copy instead of
        /// inserting blank sheets. It keeps the same count limits, InputBox flow, duplicate-name
        /// numbering and undo handling.
        /// </summary>
        private static JToken HandleCopySheets(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            Sheets sheets = null;
            Worksheet activeSheet = null;
            Worksheet originalSheet = null;
            try
            {
                var xlApp = ExcelHandler.Instance.xlApp;
                sheets = xlApp.ActiveWorkbook.Sheets;
                activeSheet = xlApp.ActiveSheet as Worksheet;
                originalSheet = activeSheet;

                // 从JToken对象中读取属性
                
                var method = ReadPayloadString(payload, "method");
                var position = ReadPayloadString(payload, "position");
                var count = ReadPayloadInt(payload, "count", 1);
                if (count <= 0)
                {
                    Miravik.Common.LogHelper.Error($"复制工作表数量无效: {count}");
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "CopySheets", message = "复制数量必须大于0" });
                    return JToken.FromObject(new { success = false, message = "复制数量必须大于0" });
                }
                if (count > MaxSheetBatchCount)
                {
                    Miravik.Common.LogHelper.Error($"复制工作表数量过多: {count}");
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "CopySheets", message = "复制数量不能超过100个" });
                    return JToken.FromObject(new { success = false, message = "复制数量不能超过100个" });
                }

                if (method == "number")
                {
                    // 按数量复制
                    BeginWorksheetUndo();

                    for (int i = 1; i <= count; i++)
                    {
                        Worksheet newSheet;
                        if (position == "front")
                        {
                            // Copying before activeSheet shifts activeSheet one place to the
                            // right, so the copy is found at activeSheet.Index - 1; copying after
                            // it puts the copy at Index + 1. Each copy then becomes the source of
                            // the next, so every copy duplicates the one made before it.
                            activeSheet.Copy(activeSheet);
                            newSheet = sheets[activeSheet.Index - 1] as Worksheet;
                        }
                        else
                        {
                            activeSheet.Copy(Type.Missing, activeSheet);
                            newSheet = sheets[activeSheet.Index + 1] as Worksheet;
                        }

                        ReleaseWorksheetIfDistinct(activeSheet, originalSheet);
                        activeSheet = newSheet;
                    }

                    originalSheet.Activate();
                }
                else if (method == "cell")
                {
                    // 按单元格内容复制
                    var inputResult = xlApp.InputBox("请选择单元格区域", MiravikInfo.ProductName, GetCurrentSelectionAddress(xlApp),
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, 8);

                    // Same cancel fall-through and 255-text limit as in HandleAddSheets.
                    if (inputResult is bool)
                    {
                        // 用户取消了操作
                    }
                    else
                    {
                        var selectedValues = GetSelectedCellTexts(xlApp, inputResult, 255);
                        if (selectedValues != null && selectedValues.Count > 0)
                        {
                            BeginWorksheetUndo();

                            var existingSheetNames = GetExistingSheetNames(sheets);

                            foreach (var text in selectedValues)
                            {
                                var name = text;
                                if (!string.IsNullOrEmpty(name))
                                {
                                    Worksheet newSheet;
                                    if (position == "front")
                                    {
                                        activeSheet.Copy(activeSheet);
                                        newSheet = sheets[activeSheet.Index - 1] as Worksheet;
                                    }
                                    else
                                    {
                                        activeSheet.Copy(Type.Missing, activeSheet);
                                        newSheet = sheets[activeSheet.Index + 1] as Worksheet;
                                    }

                                    ReleaseWorksheetIfDistinct(activeSheet, originalSheet);
                                    activeSheet = newSheet;

                                    var count1 = existingSheetNames.Where(d => d.Name.Equals(name.ToLower())).Count();
                                    if (count1 > 0)
                                    {
                                        var maxIndex = existingSheetNames.Where(d => d.Name.Equals(name.ToLower()))
                                            .OrderByDescending(d => d.Index).FirstOrDefault();
                                        var newIndex = maxIndex.Index + 1;
                                        existingSheetNames.Add(new SheetNameDto(name.ToLower(), newIndex));

                                        name = name + newIndex.ToString();
                                    }
                                    else
                                    {
                                        existingSheetNames.Add(new SheetNameDto(name.ToLower(), 0));
                                    }

                                    activeSheet.Name = name;
                                }
                            }

                            originalSheet.Activate();
                        }
                        else
                        {
                            InfoBox.ShowError("请选择有值并且单元格数小于等于255个的区域");
                            return JToken.FromObject(new { success = false, message = "请选择有值并且单元格数小于等于255个的区域" });
                        }
                    }
                }

                UnDoPack.Commit("撤销 复制工作表 操作");
                InfoBox.ShowInfo("工作表复制成功！");
                form.SendSafeMessage("SheetManagerResponse", new { success = true, action = "CopySheets", message = "工作表复制成功" });
                return JToken.FromObject(new { success = true, message = "工作表复制成功" });
            }
            catch (Exception ex)
            {
                UnDoPack.Commit("撤销 未完成的复制工作表 操作");
                Miravik.Common.LogHelper.Error("复制工作表失败: " + ex.Message, ex);
                InfoBox.ShowError("复制工作表失败：" + ex.Message);
                form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "CopySheets", message = ex.Message });
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
            finally
            {
                ReleaseWorksheetIfDistinct(activeSheet, originalSheet);
            }
        }

        /// <summary>
        /// Renames the sheets at 1-based tab positions startIndex to endIndex. The new text is
        /// either one fixed name (method "input") or the texts of a picked range, matched to the
        /// sheets in order. namingMethod "prefix" puts the new text in front of the old name and
        /// "suffix" puts it after. Any other value, including "replace", uses the text itself with
        /// duplicate numbering. An endIndex past the last sheet is clamped and the skipped count is
        /// reported.
        /// </summary>
        private static JToken HandleRenameSheets(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            Sheets sheets = null;
            try
            {
                var xlApp = ExcelHandler.Instance.xlApp;
                sheets = xlApp.ActiveWorkbook.Sheets;

                // count is read once; sheets are only renamed here, never added or removed, so it
                // stays valid for the loops below.
                var count = GetSheetCollectionCount(sheets);

                // 从JToken对象中读取属性
                
                var startIndex = ReadPayloadInt(payload, "startIndex", 1);
                var endIndex = ReadPayloadInt(payload, "endIndex", 1);
                var method = ReadPayloadString(payload, "method");
                var newName = ReadPayloadString(payload, "newName");
                var namingMethod = ReadPayloadString(payload, "namingMethod");

                if (startIndex < 1)
                {
                    Miravik.Common.LogHelper.Error($"重命名起始索引无效: {startIndex}");
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "RenameSheets", message = "起始索引必须大于0" });
                    return JToken.FromObject(new { success = false, message = "起始索引必须大于0" });
                }

                if (endIndex < startIndex)
                {
                    Miravik.Common.LogHelper.Error($"重命名结束索引无效: {endIndex} < {startIndex}");
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "RenameSheets", message = "结束索引不能小于起始索引" });
                    return JToken.FromObject(new { success = false, message = "结束索引不能小于起始索引" });
                }

                // 确保结束索引不超过工作表总数，但允许用户输入大于工作表总数的值
                int adjustedEndIndex = Math.Min(endIndex, count);

                // 检查起始索引是否有效
                if (startIndex > count || adjustedEndIndex < startIndex)
                {
                    // Reached when startIndex lies past the last sheet. Example with 5 sheets:
                    // startIndex 7 and endIndex 9 clamp to 5, which is below 7, so nothing is
                    // renamed.
                    string errorMessage = "重命名范围超出当前工作表数量";
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "RenameSheets", message = errorMessage });
                    return JToken.FromObject(new { success = false, message = errorMessage });
                }

                // The range size after clamping is limited to 500 sheets, the same cap as for
                // sorting.
                var selectedSheetCount = adjustedEndIndex - startIndex + 1;
                if (selectedSheetCount > MaxSortSheetCount)
                {
                    const string tooManyMessage = "单次重命名工作表数量过多，请缩小范围后重试";
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "RenameSheets", message = tooManyMessage });
                    return JToken.FromObject(new { success = false, message = tooManyMessage });
                }

                // 如果使用单元格输入方式，先准备好名称列表
                List<string> namesFromCell = new List<string>();
                // Any method other than "input" means cell names. The InputBox is shown before the
                // undo record is started, so cancelling or an empty selection returns without
                // touching the undo state. Those two returns give a failure token but post no
                // SheetManagerResponse.
                bool isInputMethod = (method == "input");
                bool? shouldAddPrefix = null;
                if (namingMethod == "prefix")
                {
                    shouldAddPrefix = true;
                }
                else if (namingMethod == "suffix")
                {
                    shouldAddPrefix = false;
                }

                if (!isInputMethod)
                {
                    var inputResult = xlApp.InputBox("请选择单元格区域", MiravikInfo.ProductName, GetCurrentSelectionAddress(xlApp),
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, 8);

                    if (inputResult is bool)
                    {
                        return JToken.FromObject(new { success = false, message = "用户取消了操作" });
                    }
                    else
                    {
                        var selectedValues = GetSelectedCellTexts(xlApp, inputResult, 255);
                        if (selectedValues == null || selectedValues.Count == 0)
                        {
                            return JToken.FromObject(new { success = false, message = "请选择有值并且单元格数小于等于255个的区域" });
                        }

                        namesFromCell = selectedValues;
                    }
                }

                BeginWorksheetUndo();

                // For "replace", the target sheets first get temporary unique names built from the
                // current time and their index. This way a new name equal to another target's
                // current name cannot clash while the sheets are renamed one by one. With cell
                // names, only the sheets that will receive a text get temporary names: startIndex
                // 2 with 3 texts covers sheets 2 to 4.
                if (namingMethod == "replace")
                {
                    // 如果使用单元格输入方式，只重命名"原工作表名称"即可
                    int sheetsToProcess = adjustedEndIndex;
                    if (!isInputMethod)
                    {
                        // 只重命名实际有名称可用的工作表
                        sheetsToProcess = Math.Min(adjustedEndIndex, startIndex + namesFromCell.Count - 1);
                    }

                    for (var i = startIndex; i <= sheetsToProcess; i++)
                    {
                        (sheets[i] as Worksheet).Name = string.Concat("tmp", DateTime.Now.ToString("yyyyMMddHHmmss"), i.ToString(), "a");
                    }
                }

                // The name index is built after the temporary renaming, so the old names of
                // replaced sheets no longer block their reuse.
                var existingSheetNames = new List<SheetNameDto>();
                {
                    var sheetCount = GetSheetCollectionCount(sheets);
                    for (var existingIndex = 1; existingIndex <= sheetCount; existingIndex++)
                    {
                        if (sheets[existingIndex] is Worksheet worksheet)
                        {
                            var prefix = SplitLastNum(worksheet.Name, out var index);
                            existingSheetNames.Add(new SheetNameDto(prefix.ToLower(), index));
                        }
                    }
                }

                int renamedCount = 0;
                for (var i = startIndex; i <= adjustedEndIndex; i++)
                {
                    if (i >= 1 && i <= count)
                    {
                        Worksheet worksheet = null;
                        {
                            worksheet = sheets[i] as Worksheet;
                            var name = string.Empty;

                            // With cell names, sheet i takes text number i - startIndex; sheets
                            // beyond the last text reuse their current name as the text.
                            if (isInputMethod)
                            {
                                name = newName;
                            }
                            else
                            {
                                // 使用单元格内容
                                var cellIndex = i - startIndex;
                                if (cellIndex >= 0 && cellIndex < namesFromCell.Count)
                                {
                                    name = namesFromCell[cellIndex];
                                }
                                else
                                {
                                    // 如果单元格内容不足，跳过
                                    name = worksheet.Name;
                                }
                            }

                            // Prefix and suffix names skip duplicate numbering and are assigned
                            // exactly as built.
                            if (shouldAddPrefix == true)
                            {
                                name = name + worksheet.Name;
                            }
                            else if (shouldAddPrefix == false)
                            {
                                name = worksheet.Name + name;
                            }
                            else
                            {
                                if (existingSheetNames.Where(d => d.Name.Equals(name.ToLower())).Count() > 0)
                                {
                                    var maxIndex = existingSheetNames.Where(d => d.Name.Equals(name.ToLower())).OrderByDescending(d => d.Index).FirstOrDefault();
                                    var newIndex = maxIndex.Index + 1;
                                    existingSheetNames.Add(new SheetNameDto(name.ToLower(), newIndex));

                                    name = name + newIndex.ToString();
                                }
                                else
                                {
                                    existingSheetNames.Add(new SheetNameDto(name.ToLower(), 0));
                                }
                            }

                            worksheet.Name = name;
                        }
                        // renamedCount counts every position in the clamped range, including
                        // sheets that kept their current name.
                        renamedCount++;

                    }
                }

                string resultMessage = $"工作表重命名成功！共重命名了 {renamedCount} 个工作表";
                // Example: 5 sheets with endIndex 8 report 3 skipped sheets.
                if (endIndex > count)
                {
                    resultMessage += $"，跳过了 {endIndex - count} 个超出范围的工作表";
                }

                UnDoPack.Commit("撤销 重命名工作表 操作");
                InfoBox.ShowInfo(resultMessage);
                form.SendSafeMessage("SheetManagerResponse", new { success = true, action = "RenameSheets", message = resultMessage });
                return JToken.FromObject(new { success = true, message = "工作表重命名成功" });
            }
            catch (Exception ex)
            {
                UnDoPack.Commit("撤销 未完成的重命名工作表 操作");
                Miravik.Common.LogHelper.Error("重命名工作表失败: " + ex.Message, ex);
                InfoBox.ShowError("重命名工作表失败：" + ex.Message);
                form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "RenameSheets", message = ex.Message });
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Applies the visible flags of a sheetList payload. Each listed name that exactly matches
        /// a worksheet is shown or hidden, and names that match nothing are ignored. A missing
        /// sheetList is refused, as is any request that would hide every visible worksheet. An
        /// empty sheetList hides every sheet except the active one.
        /// </summary>
        private static JToken HandleHideSheets(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            Sheets sheets = null;
            Worksheet activeSheet = null;
            
            try
            {
                var xlApp = ExcelHandler.Instance.xlApp;
                sheets = xlApp.ActiveWorkbook.Sheets;
                activeSheet = xlApp.ActiveSheet as Worksheet;
                
                LogHelper.Info($"收到隐藏工作表请求，payload类型: {payload?.GetType().Name ?? "null"}");
                LogHelper.Info($"payload内容: {payload?.ToString() ?? "null"}");

                // 从JToken对象中读取属性
                
                // 检查payload是否包含sheetList属性
                var sheetList = new List<object>();
                // Only object entries with a non-empty name are kept. A missing or unparsable
                // visible flag counts as false, so such an entry hides its sheet.
                var payloadObj = payload as JObject;
                var sheetListArray = payloadObj?["sheetList"] as JArray;
                if (sheetListArray != null)
                {
                    LogHelper.Info($"从payload中获取到sheetList，包含 {sheetListArray.Count} 个元素");
                    foreach (var item in sheetListArray.Take(MaxSortSheetCount))
                    {
                        if (item is JObject sheetObj)
                        {
                            var name = ReadPayloadString(sheetObj, "name");
                            var visible = ReadPayloadBool(sheetObj, "visible", false);
                            
                            if (!string.IsNullOrEmpty(name))
                            {
                                var sheetInfo = new { name = name, visible = visible };
                                sheetList.Add(sheetInfo);
                                LogHelper.Info($"解析工作表: {name}, visible: {visible}");
                            }
                        }
                    }
                }
                else
                {
                    LogHelper.Error("payload中未找到sheetList属性");
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "HideSheets", message = "payload中未找到sheetList属性" });
                    return JToken.FromObject(new { success = false, message = "payload中未找到sheetList属性" });
                }

                LogHelper.Info($"解析到 {sheetList.Count} 个工作表");

                // 解析sheetList，获取需要显示/隐藏的工作表
                var sheetNamesToHide = new List<string>();
                // Names marked invisible are collected only to run the keep-one-visible check
                // before any change is made.
                foreach (dynamic item in sheetList)
                {
                    if (item != null && item.name != null && item.name.ToString().Trim().Length > 0 && item.visible == false)
                    {
                        string _name = item.name?.ToString();
                        if (!string.IsNullOrWhiteSpace(_name))
                        {
                            sheetNamesToHide.Add(_name);
                        }
                    }
                }

                if (WouldHideEveryVisibleWorksheet(sheets, sheetNamesToHide))
                {
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "HideSheets", message = "至少需要保留一个可见工作表" });
                    return JToken.FromObject(new { success = false, message = "至少需要保留一个可见工作表" });
                }

                BeginWorksheetUndo();

                // 如果sheetList为空，隐藏所有工作表
                bool hideAll = false;
                // activeSheetIndex is zero-based. It stays 0 when no worksheet matches the active
                // sheet, and then the first sheet is the one left visible.
                int activeSheetIndex = 0;
                if (sheetList.Count == 0)
                {
                    hideAll = true;
                    var sheetCount = GetSheetCollectionCount(sheets);
                    for (var i = 1; i <= sheetCount; i++)
                    {
                        Worksheet worksheet = null;
                        worksheet = sheets[i] as Worksheet;
                        if (activeSheet != null && worksheet != null && worksheet.Name == activeSheet.Name && worksheet.Index == activeSheet.Index)
                        {
                            activeSheetIndex = i - 1;
                        }
                    }
                }

                // 处理每个工作表的显示/隐藏设置
                for (var i = 0; i < sheetList.Count; i++)
                {
                    // Each entry is matched by a new linear search over the collection using
                    // exact, case-sensitive names, so n entries over m sheets cost up to n times m
                    // name reads.
                    dynamic item = sheetList[i];
                    var sheetName = item.name?.ToString();
                    bool shouldShow = item.visible;
                    
                    // 查找对应名称的工作表
                    Worksheet worksheet = null;
                    var sheetCount = GetSheetCollectionCount(sheets);
                    for (var sheetIndex = 1; sheetIndex <= sheetCount; sheetIndex++)
                    {
                        var ws = sheets[sheetIndex] as Worksheet;
                        if (ws != null && ws.Name == sheetName)
                        {
                            worksheet = ws;
                            break;
                        }
                    }
                    
                    if (worksheet != null)
                    {
                        // xlSheetHidden hides a sheet in a way the user can undo from Excel's own
                        // unhide command, unlike very hidden.
                        if (shouldShow)
                        {
                            // 显示工作表
                            worksheet.Visible = XlSheetVisibility.xlSheetVisible;
                        }
                        else
                        {
                            // 隐藏工作表
                            worksheet.Visible = XlSheetVisibility.xlSheetHidden;
                        }
                    }
                }

                // 如果hideAll为true，隐藏除当前工作表外的所有工作表
                if (hideAll)
                {
                    // Hides by position: every index except activeSheetIndex + 1 is set to hidden,
                    // including sheets that were hidden already.
                    for (var i = 1; i <= GetSheetCollectionCount(sheets); i++)
                    {
                        if (i - 1 != activeSheetIndex)
                        {
                            Worksheet worksheetToHide = null;
                            // 首先获取对应索引的工作表对象
                            worksheetToHide = sheets[i] as Worksheet;
                            
                            // 如果找到了对应的工作表对象，再隐藏它
                            if (worksheetToHide != null)
                            {
                                worksheetToHide.Visible = XlSheetVisibility.xlSheetHidden;
                            }
                        }
                    }
                }

                UnDoPack.Commit("撤销 工作表显示状态 操作");
                InfoBox.ShowInfo("工作表隐藏设置成功！");
                form.SendSafeMessage("SheetManagerResponse", new { success = true, action = "HideSheets", message = "工作表隐藏设置成功" });
                return JToken.FromObject(new { success = true, message = "工作表隐藏设置成功" });
            }
            catch (Exception ex)
            {
                UnDoPack.Commit("撤销 未完成的工作表显示状态 操作");
                Miravik.Common.LogHelper.Error("隐藏工作表失败: " + ex.Message, ex);
                InfoBox.ShowError("隐藏工作表失败：" + ex.Message);
                form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "HideSheets", message = ex.Message });
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Sorts the sheets at 1-based positions startIndex to endIndex by name, ascending unless
        /// order is "desc". Unlike rename, an endIndex past the last sheet is refused rather than
        /// clamped. Names are collected first and the sheets are then looked up by name, because
        /// positions change as sheets move.
        /// </summary>
        private static JToken HandleSortSheets(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            Sheets sheets = null;
            try
            {
                var xlApp = ExcelHandler.Instance.xlApp;
                sheets = xlApp.ActiveWorkbook.Sheets;

                // 从JToken对象中读取属性
                
                var startIndex = ReadPayloadInt(payload, "startIndex", 1);
                var endIndex = ReadPayloadInt(payload, "endIndex", 1);
                var order = ReadPayloadString(payload, "order");
                var sheetCount = GetSheetCollectionCount(sheets);

                if (startIndex < 1 || endIndex < startIndex || endIndex > sheetCount)
                {
                    string errorMessage = "排序范围超出当前工作表数量，请重新选择排序范围";
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "SortSheets", message = errorMessage });
                    return JToken.FromObject(new { success = false, message = errorMessage });
                }

                var selectedSheetCount = endIndex - startIndex + 1;
                if (selectedSheetCount > MaxSortSheetCount)
                {
                    const string tooManyMessage = "单次排序工作表数量过多，请缩小范围后重试";
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "SortSheets", message = tooManyMessage });
                    return JToken.FromObject(new { success = false, message = tooManyMessage });
                }

                BeginWorksheetUndo();

                var worksheetNames = new string[selectedSheetCount];
                for (var i = startIndex; i <= endIndex; i++)
                {
                    Worksheet worksheet = null;
                    worksheet = sheets[i] as Worksheet;
                    worksheetNames[i - startIndex] = worksheet.Name;
                }

                // Array.Sort on strings uses the culture-sensitive default comparer, so the order
                // follows the current culture; "desc" is the ascending result reversed.
                Array.Sort(worksheetNames);
                if (order == "desc")
                {
                    Array.Reverse(worksheetNames);
                }

                // For each sorted position i, the sheet named worksheetNames[i] is moved to just
                // after the sheet currently at startIndex + i, unless the two are the same sheet.
                // Move with After places it immediately to the right of the target.
                for (var i = 0; i < worksheetNames.Length; i++)
                {
                    Worksheet sourceWorksheet = null;
                    Worksheet targetWorksheet = null;
                    sourceWorksheet = sheets[worksheetNames[i]] as Worksheet;
                    targetWorksheet = sheets[startIndex + i] as Worksheet;

                    if (sourceWorksheet != null && targetWorksheet != null
                        && !string.Equals(sourceWorksheet.Name, targetWorksheet.Name, StringComparison.Ordinal))
                    {
                        sourceWorksheet.Move(Type.Missing, targetWorksheet);
                    }
                }

                UnDoPack.Commit("撤销 工作表排序 操作");
                InfoBox.ShowInfo("工作表排序成功！");
                form.SendSafeMessage("SheetManagerResponse", new { success = true, action = "SortSheets", message = "工作表排序成功" });
                return JToken.FromObject(new { success = true, message = "工作表排序成功" });
            }
            catch (Exception ex)
            {
                UnDoPack.Commit("撤销 未完成的工作表排序 操作");
                Miravik.Common.LogHelper.Error("排序工作表失败: " + ex.Message, ex);
                InfoBox.ShowError("排序工作表失败：" + ex.Message);
                form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "SortSheets", message = ex.Message });
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Writes a numbered table of visible sheet names, hyperlinked if asked, at a single start
        /// cell chosen through an InputBox. location "current" writes on the active sheet. Any
        /// other value uses a sheet named 工作表目录, which is created in front of the first sheet when
        /// absent. The undo token is begun when that sheet is created, otherwise just before
        /// writing. Early exits commit the token when a sheet was created and abort it otherwise.
        /// </summary>
        private static JToken HandleCreateDirectory(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            string undoToken = null;
            bool createdDirectorySheet = false;
            Range activeCell = null;
            Range tableRange = null;
            Range dataColumnRange = null;
            Sheets sheets = null;
            Worksheet originalSheet = null;
            try
            {
                var xlApp = ExcelHandler.Instance.xlApp;
                var workbook = xlApp.ActiveWorkbook;
                sheets = workbook.Sheets;

                // 从JToken对象中读取属性
                
                var location = ReadPayloadString(payload, "location");
                var createLink = ReadPayloadBool(payload, "createLink", true);

                if (location == "current")
                {
                    // 使用当前工作表
                    originalSheet = workbook.ActiveSheet as Worksheet;
                }
                else
                {
                    // 检查是否存在"工作表目录"工作表
                    bool hasDirectorySheet = false;
                    // Looks for the directory sheet among worksheets only, by exact name.
                    var sheetCount = GetSheetCollectionCount(sheets);
                    for (var i = 1; i <= sheetCount; i++)
                    {
                        var worksheet = sheets[i] as Worksheet;
                        if (worksheet != null && worksheet.Name.Equals("工作表目录"))
                        {
                            hasDirectorySheet = true;
                            break;
                        }
                    }

                    if (!hasDirectorySheet)
                    {
                        // This undo record snapshots the worksheet collection before the directory
                        // sheet is added; the same token later receives the range snapshot too.
                        undoToken = UnDoManager.Begin("IxmeZo");
                        UnDoManager.token = undoToken;
                        UnDoManager.SnapshotWorksheetCollection(undoToken, false);

                        Worksheet firstSheet = null;
                        Worksheet newSheet = null;
                        try
                        {
                            firstSheet = sheets[1] as Worksheet;
                            // Sheets.Add with only Before puts the new sheet first in the tab
                            // order. Only newSheet is released here; the sheet is fetched again by
                            // name below.
                            newSheet = sheets.Add(firstSheet) as Worksheet;
                            newSheet.Name = "工作表目录";
                        }
                        finally
                        {
                            if (newSheet != null)
                            {
                                ReleaseComObjectSafely(newSheet);
                            }
                        }
                        createdDirectorySheet = true;
                    }

                    // 获取"工作表目录"工作表
                    originalSheet = sheets["工作表目录"] as Worksheet;
                }

                // The target sheet is activated before the InputBox so the user picks the start
                // cell on it.
                originalSheet.Activate();

                // 获取用户选择的输出区域
                var inputResult = xlApp.InputBox("请选择单元格区域", MiravikInfo.ProductName, GetCurrentSelectionAddress(xlApp),
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, 8);

                // On cancel, the record for a created sheet is committed so its creation stays
                // undoable. When no sheet was created, nothing has been recorded.
                if (inputResult is bool)
                {
                    if (createdDirectorySheet)
                    {
                        UnDoManager.Commit(undoToken, "撤销 未完成的建立工作表目录 操作");
                    }
                    else if (!string.IsNullOrEmpty(undoToken))
                    {
                        UnDoManager.Abort(undoToken);
                    }
                    return JToken.FromObject(new { success = false, message = "操作已取消" });
                }

                if (!(inputResult is bool))
                {
                    // 获取可见工作表名称
                    var sheetNames = GetVisibleSheetNames(sheets);
                    // Row 0 holds the two headers and rows 1 to n hold serial number and name, so
                    // n visible sheets need an (n + 1) by 2 block. The list is read after any
                    // directory sheet was created, so that sheet is listed too while it is
                    // visible.
                    object[,] sheetList = new object[sheetNames.Count + 1, 2];

                    // 创建标题
                    sheetList[0, 0] = "序号";
                    sheetList[0, 1] = "目录";

                    // 填充工作表信息
                    int rowIndex = 1;
                    foreach (var name in sheetNames)
                    {
                        sheetList[rowIndex, 0] = rowIndex;
                        sheetList[rowIndex, 1] = name;
                        rowIndex++;
                    }

                    activeCell = inputResult as Range;
                    string validationMessage = string.Empty;
                    // Both checks run before any write: the pick must be one cell, and then the
                    // whole block must fit on the sheet. Example: start B3 with 4 visible sheets
                    // needs 5 rows and 2 columns, B3:C7.
                    if (!IsSingleCellRange(activeCell))
                    {
                        validationMessage = "请选择一个单元格作为目录输出的起始位置。";
                    }
                    if (!string.IsNullOrEmpty(validationMessage)
                        || !CanWriteDirectoryRange(originalSheet, activeCell, sheetNames.Count + 1, 2, out validationMessage))
                    {
                        if (createdDirectorySheet)
                        {
                            UnDoManager.Commit(undoToken, "撤销 未完成的建立工作表目录 操作");
                        }
                        else if (!string.IsNullOrEmpty(undoToken))
                        {
                            UnDoManager.Abort(undoToken);
                        }

                        InfoBox.ShowWarning(validationMessage);
                        form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "CreateDirectory", message = validationMessage });
                        return JToken.FromObject(new { success = false, message = validationMessage });
                    }

                    int startRow = activeCell.Row;
                    int startCol = activeCell.Column;

                    // Covers rows startRow to startRow + n and columns startCol to startCol + 1,
                    // the same block checked above.
                    tableRange = GetWorksheetRange(originalSheet, startRow, startCol, startRow + sheetNames.Count, startCol + 1);

                    // Without a created sheet no token exists yet, so one is begun here, right
                    // before the block snapshot.
                    if (string.IsNullOrEmpty(undoToken))
                    {
                        undoToken = UnDoManager.Begin("IxmeZo");
                        UnDoManager.token = undoToken;
                    }
                    // The target block is snapshotted before it is overwritten; the boolean flags
                    // choose what the snapshot records and are passed as they stand.
                    UnDoManager.SnapshotRange(
                        undoToken,
                        originalSheet.Name,
                        tableRange,
                        UnDoOperationType.BeforeClear,
                        null,
                        false,
                        true,
                        true,
                        true,
                        true,
                        true,
                        false,
                        false,
                        false,
                        true,
                        true,
                        false,
                        false,
                        false);

                    string undoCoverageError;
                    // If the snapshot cannot restore the block exactly, the write is skipped
                    // entirely. undoToken is cleared so the outer catch does not commit it again.
                    if (!UnDoManager.CanRestoreExactly(undoToken, out undoCoverageError))
                    {
                        if (createdDirectorySheet)
                        {
                            UnDoManager.Commit(undoToken, "撤销 未完成的建立工作表目录 操作");
                        }
                        else
                        {
                            UnDoManager.Abort(undoToken);
                        }
                        undoToken = null;
                        string failureMessage = "无法建立完整撤销快照，操作已取消：" + undoCoverageError;
                        InfoBox.ShowWarning(failureMessage);
                        return JToken.FromObject(new { success = false, message = failureMessage });
                    }

                    // 写入数据
                    tableRange.Value2 = sheetList;

                    // 设置数据列左对齐
                    dataColumnRange = GetWorksheetRange(originalSheet, startRow, startCol + 1, startRow + sheetNames.Count, startCol + 1);
                    // The 2-D array goes into the block in one Value2 assignment, and the names
                    // column is then left-aligned. The hyperlink step below works on this same
                    // column.
                    dataColumnRange.HorizontalAlignment = XlHAlign.xlHAlignLeft;

                    // Without links, existing hyperlinks in the names column are deleted so none
                    // from earlier content survives on the freshly written names.
                    if (!createLink)
                    {
                        // 如果不创建超链接，则清除可能存在的超链接
                        dataColumnRange.Hyperlinks.Delete();
                    }
                    else
                    {
                        // 添加超链接
                        for (int i = 1; i <= sheetNames.Count; i++)
                        {
                            Range targetCell = null;
                            Hyperlink link = null;
                            try
                            {
                                targetCell = GetWorksheetRange(originalSheet, startRow + i, startCol + 1, startRow + i, startCol + 1);
                                // The link address points to A1 of the named sheet inside this
                                // workbook, with the name quoted and single quotes doubled: a
                                // sheet named Bob's gives #'Bob''s'!A1. Each cell and hyperlink
                                // object is released in finally as soon as it is added.
                                link = (Hyperlink)originalSheet.Hyperlinks.Add(
                                    targetCell,
                                    "#'" + targetCell.get_Value(Type.Missing)?.ToString().Replace("'", "''") + "'!A1",
                                    Type.Missing,
                                    "单击打开：" + targetCell,
                                    targetCell.Text);
                            }
                            finally
                            {
                                if (link != null)
                                {
                                    ReleaseComObjectSafely(link);
                                }
                                ReleaseRange(targetCell);
                            }
                        }
                    }

                    Range serialNumberRange = null;
                    Range tableColumns = null;
                    try
                    {
                        // The serial column is centred and both table columns are auto-fitted to
                        // their new contents.
                        serialNumberRange = GetWorksheetRange(originalSheet, startRow, startCol, startRow + sheetNames.Count, startCol);
                        serialNumberRange.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                        tableColumns = tableRange.Columns;
                        var firstColumn = tableColumns[1, Type.Missing] as Range;
                        var dataColumn = tableColumns[2, Type.Missing] as Range;
                        if (firstColumn != null)
                        {
                            firstColumn.AutoFit();
                        }

                        if (dataColumn != null)
                        {
                            dataColumn.AutoFit();
                        }
                    }
                    finally
                    {
                        ReleaseRange(serialNumberRange);
                    }
                }

                // Reached on success. undoToken is cleared after Commit so the catch below cannot
                // commit it a second time.
                UnDoManager.Commit(undoToken, "撤销 建立工作表目录 操作");
                undoToken = null;
                InfoBox.ShowInfo("工作表目录建立成功！");
                form.SendSafeMessage("SheetManagerResponse", new { success = true, action = "CreateDirectory", message = "工作表目录建立成功" });
                return JToken.FromObject(new { success = true, message = "工作表目录建立成功" });
            }
            catch (Exception ex)
            {
                // A failure after the token was begun still commits it under the incomplete label,
                // so partial writes and a created sheet are recorded.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的建立工作表目录 操作");
                }
                Miravik.Common.LogHelper.Error("建立目录失败: " + ex.Message, ex);
                InfoBox.ShowError("建立目录失败：" + ex.Message);
                form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "CreateDirectory", message = ex.Message });
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
            finally
            {
                if (dataColumnRange != null)
                {
                    ReleaseComObjectSafely(dataColumnRange);
                }
                if (tableRange != null)
                {
                    ReleaseComObjectSafely(tableRange);
                }
            }
        }

        /// <summary>
        /// Saves the active sheet on its own as an .xlsx file named after it, either on the desktop
        /// or beside the active workbook. The sheet is copied into a new one-sheet workbook and the
        /// template sheet is deleted with alerts off. The copy then gets the original name back,
        /// and SaveCopyAs writes the file while the new workbook stays open. An unsaved source
        /// workbook has no folder, so that location is refused with a warning.
        /// </summary>
        private static JToken HandleSaveAs(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            string undoToken = null;
            Workbook sourceWorkbook = null;
            Workbook savedWorkbook = null;
            Sheets workbookSheets = null;
            Worksheet newWorksheet = null;
            Worksheet activeWorksheet = null;
            try
            {
                var xlApp = ExcelHandler.Instance.xlApp;
                activeWorksheet = xlApp.ActiveSheet as Worksheet;
                var activeWorkbook = xlApp.ActiveWorkbook;
                sourceWorkbook = activeWorkbook;
                if (activeWorksheet == null || activeWorkbook == null)
                {
                    throw new InvalidOperationException("当前工作表或工作簿无效，无法另存为。");
                }

                // 从JToken对象中读取属性
                
                var location = ReadPayloadString(payload, "location");
                var sheetName = activeWorksheet.Name;
                var safeSheetName = GetSafeFileName(sheetName);
                var workbookName = activeWorkbook.Name;

                string exportPath;
                // "desktop" uses the user's desktop folder; every other value uses the folder of
                // the active workbook. A sheet named Q1/Q2 is written as Q1_Q2.xlsx.
                if (location == "desktop")
                {
                    // 保存到桌面
                    exportPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + @"\" + safeSheetName + @".xlsx";
                }
                else
                {
                    // 保存到原工作簿目录
                    if (string.IsNullOrWhiteSpace(activeWorkbook.Path))
                    {
                        var warningMessage = "当前工作簿尚未保存，无法保存到原文件所在目录，请先保存工作簿或选择保存到桌面。";
                        InfoBox.ShowWarning(warningMessage);
                        form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "SaveAs", message = warningMessage });
                        return JToken.FromObject(new { success = false, message = warningMessage });
                    }

                    exportPath = activeWorkbook.Path + @"\" + safeSheetName + @".xlsx";
                }

                var startTime = System.DateTime.Now;

                // 创建新工作簿并复制工作表
                savedWorkbook = xlApp.Workbooks.Add(XlWBATemplate.xlWBATWorksheet);
                // xlWBATWorksheet creates a workbook with exactly one worksheet, which serves as
                // the paste target and is then deleted.
                if (savedWorkbook == null)
                {
                    throw new InvalidOperationException("另存文件创建失败，未修改原工作簿。");
                }

                // If the undo snapshot cannot be built, BeginCreatedWorkbookUndo closes the new
                // workbook itself and rethrows. undoToken then stays null, so the catch here does
                // not close it again.
                undoToken = BeginCreatedWorkbookUndo(sourceWorkbook, savedWorkbook, "工作表另存为");

                workbookSheets = savedWorkbook.Worksheets;
                newWorksheet = workbookSheets[1] as Worksheet;
                // Copying before the template sheet puts the copy at index 1, so once the template
                // is deleted, workbookSheets[1] is the copy. That copy is renamed only after the
                // template is gone, because a copied name equal to the template's would have been
                // altered on the copy.
                activeWorksheet.Copy(newWorksheet);

                var displayAlerts = xlApp.DisplayAlerts;
                try
                {
                    // Alerts are switched off because deleting a sheet normally asks for
                    // confirmation. The finally restores the previous setting even if Delete
                    // fails, and a failed delete is only logged.
                    xlApp.DisplayAlerts = false;

                    try
                    {
                        newWorksheet?.Delete();
                        newWorksheet = null;
                    }
                    catch (Exception ex)
                    {
                        Miravik.Common.LogHelper.Error("工作表另存删除临时工作表失败: " + ex.Message, ex);
                    }
                }
                finally
                {
                    RestoreDisplayAlerts(xlApp, displayAlerts, "工作表另存");
                }

                (workbookSheets[1] as Worksheet).Name = sheetName; // 重命名为原工作表名

                // 保存工作簿副本
                savedWorkbook.SaveCopyAs(exportPath);

                // SaveCopyAs writes the file without changing the new workbook's own name or saved
                // state. The undo record is committed only after the file is written.
                UnDoManager.Commit(undoToken, "撤销 工作表另存为 操作");
                undoToken = null;

                var endTime = System.DateTime.Now;
                var span = endTime.Subtract(startTime);

                InfoBox.ShowInfo("另存成功，文件地址：" + exportPath + "！\r\n\r\n"
                                 + $"总共花费{span.TotalSeconds.ToString("f2")}s.");

                form.SendSafeMessage("SheetManagerResponse", new { success = true, action = "SaveAs", message = "另存为成功" });
                return JToken.FromObject(new { success = true, message = "另存为成功" });
            }
            catch (Exception ex)
            {
                // Closes the new workbook without saving, reactivates the source and aborts the
                // undo record, but only while a token is still held.
                AbortCreatedWorkbookUndo(ref undoToken, sourceWorkbook, savedWorkbook);
                Miravik.Common.LogHelper.Error("另存为失败: " + ex.Message, ex);
                InfoBox.ShowError("另存为失败：" + ex.Message);
                form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "SaveAs", message = ex.Message });
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Begins an undo record for a workbook created from ownerWorkbook, snapshotting the
        /// creation and the window view. It refuses to go on unless the record can be restored
        /// exactly. On any failure it closes the created workbook without saving, reactivates the
        /// owner, aborts the token and rethrows, so callers get no token back and need not clean up
        /// themselves.
        /// </summary>
        private static string BeginCreatedWorkbookUndo(Workbook ownerWorkbook, Workbook createdWorkbook, string operationName)
        {
            if (createdWorkbook == null)
            {
                throw new ArgumentNullException(nameof(createdWorkbook));
            }

            string undoToken = UnDoManager.Begin("IxmeZo");
            UnDoManager.token = undoToken;
            try
            {
                UnDoManager.SnapshotCreatedWorkbook(undoToken, ownerWorkbook, createdWorkbook);
                UnDoManager.SnapshotWindowView(undoToken, ExcelHandler.Instance?.xlApp);

                string coverageError;
                if (!UnDoManager.CanRestoreExactly(undoToken, out coverageError))
                {
                    throw new InvalidOperationException("无法创建" + operationName + "的完整撤销快照：" + coverageError);
                }

                return undoToken;
            }
            catch
            {
                try
                {
                    createdWorkbook.Close(false);
                }
                catch
                {
                }

                try
                {
                    ownerWorkbook?.Activate();
                }
                catch
                {
                }

                UnDoManager.Abort(undoToken);
                throw;
            }
        }

        /// <summary>
        /// Cleanup for an operation that failed after BeginCreatedWorkbookUndo succeeded. Each step
        /// is tried on its own, so a failed close does not stop the reactivation or the abort.
        /// undoToken is cleared through ref so it cannot be aborted twice.
        /// </summary>
        private static void AbortCreatedWorkbookUndo(ref string undoToken, Workbook ownerWorkbook, Workbook createdWorkbook)
        {
            if (string.IsNullOrEmpty(undoToken))
            {
                return;
            }

            try
            {
                createdWorkbook?.Close(false);
            }
            catch
            {
            }

            try
            {
                ownerWorkbook?.Activate();
            }
            catch
            {
            }

            UnDoManager.Abort(undoToken);
            undoToken = null;
        }

        /// <summary>
        /// Errors are logged, not thrown, because this runs in a finally where an exception would
        /// replace the one already in flight.
        /// </summary>
        private static void RestoreDisplayAlerts(Application app, bool displayAlerts, string context)
        {
            try
            {
                if (app == null)
                {
                    return;
                }

                app.DisplayAlerts = displayAlerts;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("恢复" + context + "警告状态失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the name and visibility of every worksheet in the active workbook for the panel.
        /// It sends separate failure replies for a missing application, an unreadable or missing
        /// workbook, and unreadable workbook details. A sheet that fails to read is logged and left
        /// out rather than failing the whole list, and items that are not worksheets are skipped.
        /// </summary>
        private static JToken HandleGetSheetList(JToken payload, Miravik.Mix.WebViewUserControl form)
        {
            Sheets sheets = null;
            try
            {
                Miravik.Common.LogHelper.Info("开始获取工作表列表");
                var xlApp = ExcelHandler.Instance.xlApp;

                if (xlApp == null)
                {
                    Miravik.Common.LogHelper.Error("Excel应用程序实例为空");
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "GetSheetList", message = "Excel应用程序实例为空" });
                    return JToken.FromObject(new { success = false, message = "Excel应用程序实例为空" });
                }

                Workbook activeWorkbook = null;
                try
                {
                    activeWorkbook = xlApp.ActiveWorkbook;
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Error("获取活动工作簿失败: " + ex.Message, ex);
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "GetSheetList", message = "获取活动工作簿失败: " + ex.Message });
                    return JToken.FromObject(new { success = false, message = "获取活动工作簿失败: " + ex.Message });
                }

                if (activeWorkbook == null)
                {
                    Miravik.Common.LogHelper.Error("活动工作簿为空");
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "GetSheetList", message = "活动工作簿为空" });
                    return JToken.FromObject(new { success = false, message = "活动工作簿为空" });
                }

                var workbookName = "";
                var sheetCount = 0;
                try
                {
                    workbookName = activeWorkbook.Name;
                    sheets = activeWorkbook.Sheets;
                    sheetCount = GetSheetCollectionCount(sheets);
                    Miravik.Common.LogHelper.Info($"工作簿名称: {workbookName}, 工作表数量: {sheetCount}");
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Error("获取工作簿信息失败: " + ex.Message, ex);
                    form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "GetSheetList", message = "获取工作簿信息失败: " + ex.Message });
                    return JToken.FromObject(new { success = false, message = "获取工作簿信息失败: " + ex.Message });
                }

                var sheetList = new List<object>();
                for (var i = 1; i <= sheetCount; i++)
                {
                    Worksheet worksheet = null;
                    try
                    {
                        worksheet = sheets[i] as Worksheet;
                        if (worksheet == null)
                        {
                            Miravik.Common.LogHelper.Info($"工作表 {i} 为空，已跳过");
                            continue;
                        }

                        var sheetName = worksheet.Name;
                        // visible is true only for xlSheetVisible, so hidden and very hidden
                        // sheets both appear as invisible.
                        var isVisible = (int)worksheet.Visible == (int)XlSheetVisibility.xlSheetVisible;

                        sheetList.Add(new { name = sheetName, visible = isVisible });
                        Miravik.Common.LogHelper.Info($"工作表 {i}: {sheetName}, 可见性: {isVisible}");
                        worksheet = null;
                    }
                    catch (Exception ex)
                    {
                        Miravik.Common.LogHelper.Error($"获取工作表 {i} 信息失败: {ex.Message}", ex);
                    }
                }

                Miravik.Common.LogHelper.Info($"成功获取 {sheetList.Count} 个工作表");
                form.SendSafeMessage("SheetManagerResponse", new { 
                    success = true, 
                    action = "GetSheetList",
                    sheets = sheetList
                });
                return JToken.FromObject(new { success = true, sheets = sheetList });
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("获取工作表列表失败: " + ex.Message, ex);
                form.SendSafeMessage("SheetManagerResponse", new { success = false, action = "GetSheetList", message = ex.Message });
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }


        /// <summary>
        /// Splits a name into the text before its trailing digits and the number those digits form.
        /// Examples: Sheet12 gives Sheet and 12, 123 gives an empty prefix and 123, and abc gives
        /// abc and 0. When the digits overflow int, the prefix is still cut off but index falls
        /// back to 0.
        /// </summary>
        private static string SplitLastNum(string str, out int index)
        {
            index = 0;
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            
            string ret = str;
            int? numIndex = null;
            
            // 从后往前查找第一个非数字字符
            for (int i = str.Length - 1; i >= 0; i--)
            {
                int digit;
                if (!int.TryParse(str[i].ToString(), out digit))
                {
                    break;
                }
                // 更新数字开始位置
                numIndex = i;
            }
            
            // 如果有数字，分离前缀和数字部分
            if (numIndex.HasValue)
            {
                // numIndex ends at the first digit of the trailing run, because the scan moves
                // leftwards and stops at the first non-digit.
                ret = str.Substring(0, Convert.ToInt32(numIndex));
                if (!int.TryParse(str.Substring(Convert.ToInt32(numIndex)), out index))
                {
                    index = 0;
                }
            }
            
            return ret;
        }

        /// <summary>
        /// Runs action inline when already on the Excel dispatcher thread, otherwise queues it with
        /// InvokeAsync. A call made from that thread therefore does not wait on its own queue.
        /// </summary>
        private static Task<JToken> RunOnExcelStaAsync(Func<JToken> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            var dispatcher = ExcelStaDispatcher.Instance;
            if (dispatcher.IsOnDispatcherThread)
            {
                return Task.FromResult(action());
            }

            return dispatcher.InvokeAsync(action);
        }

        /// <summary>
        /// Releases one runtime-callable wrapper reference when the object is a COM object and
        /// ignores anything else. Exceptions are swallowed so cleanup in finally blocks never
        /// throws. The wrapper must not be used afterwards by anything that holds the same
        /// reference.
        /// </summary>
        private static void ReleaseComObjectSafely(object comObject)
        {
            if (comObject == null)
            {
                return;
            }

            try
            {
                if (Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
            }
        }
    }
}
