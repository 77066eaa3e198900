/*
 * Rebuilds the active Excel worksheet as a fixed six-column bill-of-quantities table, driven by
 * actions that a web-view task pane sends. FormatActiveWorksheet first finds the sheet's real
 * content bounds, then finds the header row, reads the coded rows and, if the options ask for it,
 * drops rows without a quantity while keeping their ancestor codes. It then clears the old area,
 * writes the new table from A1 and styles it, all inside one undo transaction. Large sheets are
 * read, cleared, written and styled in blocks of RowBlockSize rows, and every Excel range that is
 * fetched is released after use. Options are read from and saved to the application settings as
 * JSON.
 */
using Miravik.Common;
using MelraTec.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrawingColor = System.Drawing.Color;
using DrawingColorTranslator = System.Drawing.ColorTranslator;
using ExcelApplication = Microsoft.Office.Interop.Excel.Application;
using ExcelFont = Microsoft.Office.Interop.Excel.Font;
using ExcelInterior = Microsoft.Office.Interop.Excel.Interior;
using ExcelRange = Microsoft.Office.Interop.Excel.Range;
using ExcelWorksheet = Microsoft.Office.Interop.Excel.Worksheet;
using ExcelXlFindLookIn = Microsoft.Office.Interop.Excel.XlFindLookIn;
using ExcelXlHAlign = Microsoft.Office.Interop.Excel.XlHAlign;
using ExcelXlLineStyle = Microsoft.Office.Interop.Excel.XlLineStyle;
using ExcelXlBorderWeight = Microsoft.Office.Interop.Excel.XlBorderWeight;
using ExcelXlLookAt = Microsoft.Office.Interop.Excel.XlLookAt;
using ExcelXlSearchDirection = Microsoft.Office.Interop.Excel.XlSearchDirection;
using ExcelXlSearchOrder = Microsoft.Office.Interop.Excel.XlSearchOrder;
using ExcelXlVAlign = Microsoft.Office.Interop.Excel.XlVAlign;
using ExcelBorders = Microsoft.Office.Interop.Excel.Borders;

namespace MelraTec.Component
{
    /// <summary>
    /// Static entry point that holds the task-pane factory, the action dispatcher and the whole
    /// format pipeline, together with its parsing helpers and private data types.
    /// </summary>
    public class HighwayTooneBoqFormatter
    {
        /// <summary>
        /// The same identifier is passed both as the feature id and as the star-toggle id in the
        /// help actions.
        /// </summary>
        private const string FeatureId = "btnHighwayTooneBoqFormat";
        private const string FeatureName = "\u540c\u671b\u6e05\u5355\u683c\u5f0f";
        private const string HtmlFileName = "HighwayTooneBoqFormat.html";
        /// <summary>
        /// Rows per COM transfer when reading, clearing, writing, styling and auto-fitting, so that
        /// no single Value2 array or range call covers the whole sheet.
        /// </summary>
        private const int RowBlockSize = 5000;
        /// <summary>
        /// TryGetContentBounds rejects a content area with more cells than this, counted as rows
        /// times columns of the bounding box.
        /// </summary>
        private const long MaxSourceCells = 1200000;
        private const long MaxSourceRows = 200000;
        /// <summary>
        /// Only a logging threshold: an output above it is still written, in blocks.
        /// </summary>
        private const long MaxOutputCells = 1200000;
        /// <summary>
        /// Column order of the output table; BuildOutputValues, WriteOutputValuesInBlocks and the
        /// styling in ApplyTooneStyle all rely on this index order (0 code, 1 name, 2 unit, 3
        /// quantity, 4 price, 5 amount).
        /// </summary>
        private static readonly string[] OutputHeaders = new string[] { "清单编号", "名称", "单位", "数量", "单价", "合价" };

        /// <summary>
        /// Releases a COM reference and ignores null, non-COM objects and any error from the
        /// release, so it can be called freely in finally blocks.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the web-view pane that loads the local HTML page and routes its messages to
        /// HandleWebAction; on failure it logs, shows an error and returns null, so callers must
        /// handle a null pane.
        /// </summary>
        public static UserControl CreateTaskPane()
        {
            try
            {
                WebViewUserControl webView = new WebViewUserControl(
                    MiravikInfo.GetLocalUrl("CostHtml\\" + HtmlFileName));

                webView.RegisterHandler(HandleWebAction);

                return webView;
            }
            catch (Exception ex)
            {
                LogHelper.Error("创建同望清单格式任务窗格失败", ex);
                InfoBox.ShowError("打开同望清单格式失败：" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Maps each pane action to a task holding a JSON reply with a success flag. Only FormatBoq
        /// runs on the Excel STA dispatcher; all other actions finish synchronously. Exceptions
        /// thrown while the task is being built become a reply with success false and the exception
        /// message, and an unknown action name gets success false as well.
        /// </summary>
        private static Task<JToken> HandleWebAction(string action, JObject payload, string id)
        {
            try
            {
                switch (action)
                {
                    case "LoadConfig":
                        return Task.FromResult<JToken>(JToken.FromObject(new
                        {
                            success = true,
                            options = LoadConfig()
                        }));

                    case "SaveConfig":
                        return Task.FromResult<JToken>(JToken.FromObject(SaveConfig(payload)));

                    case "FormatBoq":
                        // Options come from the payload, or from saved settings when the payload
                        // is null, and the anonymous result object is turned into JSON.
                        return RunOnExcelStaAsync(() => JToken.FromObject(FormatActiveWorksheet(LoadOptions(payload))));

                    case "OpenCalculationFeedback":
                        return Task.FromResult<JToken>(JToken.FromObject(
                            CostCalculationHelpActions.OpenFeedback(FeatureId, FeatureName)));

                    case "ToggleCalculationStar":
                        return Task.FromResult<JToken>(JToken.FromObject(
                            CostCalculationHelpActions.ToggleStar(FeatureId, FeatureName, "btnHighwayTooneBoqFormat_Click", FeatureId, HtmlFileName)));

                    case "OpenCalculationHelp":
                        return Task.FromResult<JToken>(JToken.FromObject(
                            CostCalculationHelpActions.OpenHelp(FeatureId, FeatureName, null)));

                    default:
                        LogHelper.WriteLog("未知的同望清单格式操作: " + action);
                        return Task.FromResult<JToken>(JToken.FromObject(new
                        {
                            success = false,
                            message = "未知操作：" + action
                        }));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("同望清单格式处理异常: action=" + action + ", error=" + ex.Message, ex);
                return Task.FromResult<JToken>(JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message
                }));
            }
        }

        /// <summary>
        /// Resolves the Excel application, formats its active sheet and always hands the
        /// application back to the resolver together with the flag it returned, so the release
        /// matches however the instance was obtained.
        /// </summary>
        private static object FormatActiveWorksheet(HighwayTooneBoqFormatterOptions options)
        {
            ExcelApplication xlApp = null;
            bool shouldRelease = false;
            try
            {
                xlApp = ExcelApplicationResolver.GetApplication(out shouldRelease);
                return FormatActiveWorksheet(xlApp, options);
            }
            finally
            {
                ExcelApplicationResolver.ReleaseApplication(xlApp, shouldRelease);
            }
        }

        /// <summary>
        /// Runs the operation directly when already on the dispatcher thread, which avoids queuing
        /// work on the thread that would have to process it; otherwise it queues it on the
        /// dispatcher. If getting the dispatcher throws InvalidOperationException, the operation
        /// runs synchronously on the calling thread and a warning is logged.
        /// </summary>
        private static Task<T> RunOnExcelStaAsync<T>(Func<T> operation)
        {
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }

            try
            {
                ExcelStaDispatcher dispatcher = ExcelStaDispatcher.Instance;
                return dispatcher.IsOnDispatcherThread ? Task.FromResult(operation()) : dispatcher.InvokeAsync(operation);
            }
            catch (InvalidOperationException ex)
            {
                LogHelper.Warning("ExcelStaDispatcher 未初始化，同望清单格式整理回退到当前线程: " + ex.Message);
                return Task.FromResult(operation());
            }
        }

        /// <summary>
        /// Runs the whole pipeline on the active worksheet and returns an anonymous object with
        /// success and message, plus counts on success. Each early exit shows a warning box and
        /// returns success false before anything has been changed. Once writing starts, any
        /// exception goes to the catch block, which closes the undo transaction with
        /// CommitIncomplete.
        /// </summary>
        public static object FormatActiveWorksheet(ExcelApplication xlApp, HighwayTooneBoqFormatterOptions options)
        {
            if (xlApp == null)
            {
                InfoBox.ShowWarning("未找到当前Excel应用。");
                return new { success = false, message = "未找到当前Excel应用。" };
            }

            ExcelWorksheet worksheet = xlApp.ActiveWorkbook?.ActiveSheet as ExcelWorksheet;
            if (worksheet == null)
            {
                InfoBox.ShowWarning("请先打开需要整理的工程量清单工作表。");
                return new { success = false, message = "请先打开需要整理的工程量清单工作表。" };
            }

            // Saved so the finally block can restore both flags on every return path, including
            // the early warnings.
            bool originalScreenUpdating = xlApp.ScreenUpdating;
            bool originalDisplayAlerts = xlApp.DisplayAlerts;
            ExcelRange fullDataRange = null;
            ExcelRange outputRange = null;
            ExcelUndoTransaction transaction = null;

            try
            {
                xlApp.ScreenUpdating = false;
                xlApp.DisplayAlerts = false;
                // Recalculates first so that the Value2 reads below see current formula results.
                worksheet.Calculate();

                ContentBounds contentBounds;
                string contentBoundsError;
                if (!TryGetContentBounds(worksheet, out contentBounds, out contentBoundsError))
                {
                    // A null error means the sheet has no content at all, so a generic message is
                    // shown; a size-limit or lookup failure brings its own message.
                    string message = contentBoundsError ?? "当前工作表没有可整理的清单数据。";
                    InfoBox.ShowWarning(message);
                    return new { success = false, message = message };
                }

                HeaderMap headers = FindHeaderMap(worksheet, contentBounds);
                if (!headers.IsValid)
                {
                    InfoBox.ShowWarning("未识别到“清单编号/子目号、名称、单位、数量”等表头，请确认当前工作表是工程量清单。");
                    return new { success = false, message = "未识别到必要表头。" };
                }

                List<BoqRow> allRows = ReadRows(worksheet, headers);
                List<BoqRow> outputRows = FilterRows(allRows, options);
                if (outputRows.Count == 0)
                {
                    InfoBox.ShowWarning("未找到可保留的有效清单行。");
                    return new { success = false, message = "未找到可保留的有效清单行。" };
                }

                ExcelRange rows = null;
                rows = worksheet.Rows;
                // The output needs Count + 1 rows including the header, so equality is rejected
                // too. If the row count cannot be read, the fallback of 0 makes this check stop
                // the run.
                if (outputRows.Count >= GetWorksheetRowCount(rows))
                {
                    InfoBox.ShowWarning("可输出的清单行数超出工作表最大行数。");
                    return new { success = false, message = "可输出的清单行数超出工作表最大行数。" };
                }

                // Example: 10,000 kept rows give (10,000 + 1) × 6 = 60,006 cells, far below the
                // threshold.
                long outputCells = (long)(outputRows.Count + 1) * OutputHeaders.Length;
                if (outputCells > MaxOutputCells)
                {
                    LogHelper.Info($"同望清单整理将输出 {outputCells:N0} 个单元格，超过提示阈值 {MaxOutputCells:N0}，将分块写入。");
                }

                fullDataRange = GetRange(worksheet, contentBounds.FirstRow, contentBounds.FirstColumn, contentBounds.LastRow, contentBounds.LastColumn);
                outputRange = GetRange(worksheet, 1, 1, outputRows.Count + 1, OutputHeaders.Length);
                // The undo scope is the union of the old content area and the new output area,
                // because the output starts at A1 and can reach rows or columns outside the source
                // bounds.
                transaction = ExcelUndoTransaction.BeginRange(xlApp.Union(fullDataRange, outputRange), "整理同望工程量清单格式");

                // Order matters: clearing comes first so that leftover source cells outside the
                // new table are emptied, and it also removes old formatting before the new style
                // is applied.
                ClearRangeInBlocks(worksheet, contentBounds);
                WriteOutputValuesInBlocks(worksheet, outputRows);
                // The last row is the kept row count plus the header row.
                ApplyTooneStyle(worksheet, outputRows.Count + 1);
                GetRange(worksheet, 1, 1, 1, 1).Select();

                transaction.Commit();

                // Rows skipped in ReadRows (invalid code or empty name) are not in allRows, so
                // this counts only the rows removed by FilterRows.
                int removedRows = allRows.Count - outputRows.Count;
                string successMessage = $"同望清单格式整理完成：保留 {outputRows.Count} 行，删除 {removedRows} 行。";
                InfoBox.ShowInfo(successMessage);
                return new { success = true, message = successMessage, retainedRows = outputRows.Count, removedRows = removedRows };
            }
            catch (Exception ex)
            {
                transaction?.CommitIncomplete();
                InfoBox.ShowError("同望清单格式整理失败：" + ex.Message);
                return new { success = false, message = ex.Message };
            }
            finally
            {
                xlApp.DisplayAlerts = originalDisplayAlerts;
                xlApp.ScreenUpdating = originalScreenUpdating;
            }
        }

        /// <summary>
        /// Reports true when the range is null, when counting throws, or when either the cell count
        /// or the row count is above its limit. Because of the long.MaxValue fallbacks, a count
        /// that cannot be read also counts as over the limit.
        /// </summary>
        private static bool IsRangeOverLimit(ExcelRange range, long maxCells, long maxRows)
        {
            if (range == null)
            {
                return true;
            }

            ExcelRange rows = null;
            try
            {
                rows = range.Rows;
                long cellCount = GetRangeCellCount(range, long.MaxValue);
                long rowCount = GetRangeDimensionCount(rows, "已用区域行数", long.MaxValue);
                return cellCount > maxCells || rowCount > maxRows;
            }
            catch (Exception ex)
            {
                LogHelper.Info("统计同望清单已用区域失败，按超大区域处理: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Tries CountLarge first and falls back to Count when that property fails, then returns
        /// the fallback if both fail.
        /// </summary>
        private static long GetRangeCellCount(ExcelRange range, long fallback)
        {
            if (range == null)
            {
                return fallback;
            }

            try
            {
                return Convert.ToInt64(range.CountLarge);
            }
            catch (Exception ex)
            {
                LogHelper.Info("统计同望清单区域单元格数 CountLarge失败，尝试WPS兼容Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(range.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info("统计同望清单区域单元格数失败，按兜底值处理: " + ex.Message);
                return fallback;
            }
        }

        /// <summary>
        /// Returns 0 when the row count cannot be read; FormatActiveWorksheet then treats the
        /// output as too long.
        /// </summary>
        private static long GetWorksheetRowCount(ExcelRange worksheetRows)
        {
            return GetRangeDimensionCount(worksheetRows, "工作表最大行数", 0);
        }

        /// <summary>
        /// Same two-step CountLarge then Count lookup as GetRangeCellCount; the dimension name is
        /// used only in the log messages.
        /// </summary>
        private static long GetRangeDimensionCount(ExcelRange dimensionRange, string dimensionName, long fallback)
        {
            if (dimensionRange == null)
            {
                return fallback;
            }

            try
            {
                return Convert.ToInt64(dimensionRange.CountLarge);
            }
            catch (Exception ex)
            {
                LogHelper.Info("统计同望清单" + dimensionName + " CountLarge失败，尝试WPS兼容Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(dimensionRange.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info("统计同望清单" + dimensionName + "失败，按兜底值处理: " + ex.Message);
                return fallback;
            }
        }

        /// <summary>
        /// Accepts two to four leading digits followed by any number of hyphen segments made of
        /// letters or digits. Example: "203", "203-1" and "203-1-a" pass, while "2", "12345",
        /// "203-" and "203 1" fail.
        /// </summary>
        internal static bool IsValidBoqCode(string value)
        {
            string text = NormalizeText(value);
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            return Regex.IsMatch(text, @"^\d{2,4}(-[A-Za-z0-9]+)*$");
        }

        /// <summary>
        /// Walks one level up a code: it drops the last hyphen segment, or maps a bare three-digit
        /// code to its hundred chapter code. Example: "203-1-a" gives "203-1", then "203", then
        /// "200", then empty, because "200" ends in "00". Codes of two or four digits without a
        /// hyphen have no parent.
        /// </summary>
        internal static string GetParentCode(string code)
        {
            string value = NormalizeText(code);
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            int segmentIndex = value.LastIndexOf('-');
            // A hyphen at index 0 is not treated as a separator, so no empty parent is produced.
            if (segmentIndex > 0)
            {
                return value.Substring(0, segmentIndex);
            }

            if (Regex.IsMatch(value, @"^\d{3}$") && !value.EndsWith("00", StringComparison.Ordinal))
            {
                return value.Substring(0, 1) + "00";
            }

            return string.Empty;
        }

        /// <summary>
        /// Treats null, blank text and numbers within 1e-7 of zero as empty. Example: "0" and
        /// "0.00" are empty, while "12.5" and "m3" count as content. Parsing uses the current
        /// culture.
        /// </summary>
        internal static bool HasMeaningfulContent(object value)
        {
            if (value == null)
            {
                return false;
            }

            string text = NormalizeText(value.ToString());
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            if (double.TryParse(text, out double number) && Math.Abs(number) < 0.0000001)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Trims the unit and rewrites the squared and cubed metre spellings listed below to the
        /// ASCII forms m2 and m3, so the same unit always comes out in one form.
        /// </summary>
        internal static string NormalizeUnit(string value)
        {
            string unit = NormalizeText(value);
            if (string.IsNullOrEmpty(unit))
            {
                return string.Empty;
            }

            return unit
                .Replace("m²", "m2")
                .Replace("m³", "m3")
                .Replace("㎡", "m2")
                .Replace("平方米", "m2")
                .Replace("立方米", "m3");
        }

        /// <summary>
        /// Payload properties bind to the options type by name; a null payload falls back to the
        /// saved settings, or to defaults.
        /// </summary>
        private static HighwayTooneBoqFormatterOptions LoadOptions(JToken payload)
        {
            return payload?.ToObject<HighwayTooneBoqFormatterOptions>() ?? LoadConfig();
        }

        /// <summary>
        /// Saves the options as JSON in the application settings and returns them, so the page can
        /// show what was actually stored; with no payload it saves the current configuration again.
        /// </summary>
        private static object SaveConfig(JToken payload)
        {
            HighwayTooneBoqFormatterOptions options = LoadOptions(payload);
            MelraTec.Properties.Settings.Default.HighwayTooneBoqFormatterConfig = JsonConvert.SerializeObject(options);
            MelraTec.Properties.Settings.Default.Save();
            return new { success = true, options = options };
        }

        /// <summary>
        /// Falls back to a new options object, with deletion of quantity-less rows on, when the
        /// setting is blank, deserializes to null or throws.
        /// </summary>
        private static HighwayTooneBoqFormatterOptions LoadConfig()
        {
            try
            {
                string json = MelraTec.Properties.Settings.Default.HighwayTooneBoqFormatterConfig;
                if (!string.IsNullOrWhiteSpace(json))
                {
                    HighwayTooneBoqFormatterOptions options = JsonConvert.DeserializeObject<HighwayTooneBoqFormatterOptions>(json);
                    if (options != null)
                    {
                        return options;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取同望清单格式配置失败，使用默认配置: " + ex.Message);
            }

            return new HighwayTooneBoqFormatterOptions();
        }

        /// <summary>
        /// Looks for the header row among the first 41 content rows at most. Each candidate row
        /// keeps the first column that matches each field label, and a cell fills at most one field
        /// because of the else-if chain. Columns are read in blocks of 100; after each block the
        /// first valid candidate in row order is returned, so optional price or amount headers
        /// placed in a later column block stay unmapped. If no row is valid, an empty, invalid map
        /// is returned.
        /// </summary>
        private static HeaderMap FindHeaderMap(ExcelWorksheet worksheet, ContentBounds contentBounds)
        {
            ExcelRange rangeOne = null;
            try
            {
                int dataStart = contentBounds.FirstRow;
                int firstDataColumn = contentBounds.FirstColumn;
                int lastDataRow = contentBounds.LastRow;
                int lastDataColumn = contentBounds.LastColumn;
                // Example: content starting at row 3 with 500 rows scans rows 3 to 43.
                int lastHeaderScanRow = Math.Min(lastDataRow, dataStart + 40);
                HeaderMap[] candidates = new HeaderMap[lastHeaderScanRow - dataStart + 1];
                for (int row = dataStart; row <= lastHeaderScanRow; row++)
                {
                    candidates[row - dataStart] = new HeaderMap { HeaderRow = row, LastRow = lastDataRow };
                }

                for (int blockStartColumn = firstDataColumn; blockStartColumn <= lastDataColumn; blockStartColumn += 100)
                {
                    int blockEndColumn = Math.Min(lastDataColumn, blockStartColumn + 100 - 1);
                    rangeOne = GetRange(worksheet, dataStart, blockStartColumn, lastHeaderScanRow, blockEndColumn);
                    object matrixValue = rangeOne.Value2;

                    for (int row = dataStart; row <= lastHeaderScanRow; row++)
                    {
                        HeaderMap candidate = candidates[row - dataStart];
                        for (int column = blockStartColumn; column <= blockEndColumn; column++)
                        {
                            // Matrix offsets are 1-based relative to the block: sheet row
                            // dataStart and column blockStartColumn map to (1, 1).
                            string text = NormalizeHeader(ToCellText(GetMatrixValue(matrixValue, row - dataStart + 1, column - blockStartColumn + 1)));
                            if (string.IsNullOrEmpty(text))
                            {
                                continue;
                            }

                            if (candidate.CodeColumn == 0 && (text == "清单编号" || text == "子目号"))
                            {
                                candidate.CodeColumn = column;
                            }
                            else if (candidate.NameColumn == 0 && (text == "名称" || text == "子目名称" || text == "清单名称"))
                            {
                                candidate.NameColumn = column;
                            }
                            else if (candidate.UnitColumn == 0 && text == "单位")
                            {
                                candidate.UnitColumn = column;
                            }
                            else if (candidate.QuantityColumn == 0 && (text == "数量" || text == "工程量"))
                            {
                                candidate.QuantityColumn = column;
                            }
                            else if (candidate.PriceColumn == 0 && text == "单价")
                            {
                                candidate.PriceColumn = column;
                            }
                            else if (candidate.AmountColumn == 0 && text == "合价")
                            {
                                candidate.AmountColumn = column;
                            }
                        }
                    }

                    ReleaseComObject(rangeOne);
                    rangeOne = null;

                    foreach (HeaderMap candidate in candidates)
                    {
                        if (candidate.IsValid)
                        {
                            return candidate;
                        }
                    }
                }

                return new HeaderMap();
            }
            finally
            {
                if (rangeOne != null)
                {
                    ReleaseComObject(rangeOne);
                }
            }
        }

        /// <summary>
        /// Reads the rows below the header, in blocks of RowBlockSize, over only the column span
        /// from the leftmost to the rightmost mapped column. A row is kept only if its code passes
        /// IsValidBoqCode and its name is not empty, so titles, subtotals and blank lines drop out
        /// here. Quantity, price and amount keep their raw Value2 objects, and a price or amount
        /// column of 0 gives null.
        /// </summary>
        private static List<BoqRow> ReadRows(ExcelWorksheet worksheet, HeaderMap headers)
        {
            List<BoqRow> rows = new List<BoqRow>();
            // A header on the last content row leaves no data rows, and an empty list is returned.
            int firstDataRow = headers.HeaderRow + 1;
            if (firstDataRow > headers.LastRow)
            {
                return rows;
            }

            int startColumn = GetMinPositiveColumn(headers.CodeColumn, headers.NameColumn, headers.UnitColumn, headers.QuantityColumn, headers.PriceColumn, headers.AmountColumn);
            // Code, name, unit and quantity are always positive because the map is valid; an
            // unmapped price or amount column is 0 and cannot raise the maximum.
            int endColumn = Math.Max(Math.Max(Math.Max(headers.CodeColumn, headers.NameColumn), Math.Max(headers.UnitColumn, headers.QuantityColumn)), Math.Max(headers.PriceColumn, headers.AmountColumn));
            ExcelRange rangeOne = null;

            try
            {
                for (int blockStartRow = firstDataRow; blockStartRow <= headers.LastRow; blockStartRow += RowBlockSize)
                {
                    int blockEndRow = Math.Min(headers.LastRow, blockStartRow + RowBlockSize - 1);
                    rangeOne = GetRange(worksheet, blockStartRow, startColumn, blockEndRow, endColumn);
                    object matrixValue = rangeOne.Value2;

                    for (int row = blockStartRow; row <= blockEndRow; row++)
                    {
                        int rowOffset = row - blockStartRow + 1;
                        // ToCellText turns a numeric code such as 203.0 into "203" before
                        // validation.
                        string code = NormalizeText(ToCellText(GetMatrixValue(matrixValue, rowOffset, headers.CodeColumn - startColumn + 1)));
                        if (!IsValidBoqCode(code))
                        {
                            continue;
                        }

                        string name = NormalizeName(code, ToCellText(GetMatrixValue(matrixValue, rowOffset, headers.NameColumn - startColumn + 1)));
                        if (string.IsNullOrEmpty(name))
                        {
                            continue;
                        }

                        object quantity = GetMatrixValue(matrixValue, rowOffset, headers.QuantityColumn - startColumn + 1);
                        string unit = NormalizeUnit(ToCellText(GetMatrixValue(matrixValue, rowOffset, headers.UnitColumn - startColumn + 1)));
                        rows.Add(new BoqRow
                        {
                            Code = code,
                            Name = name,
                            Unit = unit,
                            Quantity = quantity,
                            Price = headers.PriceColumn > 0 ? GetMatrixValue(matrixValue, rowOffset, headers.PriceColumn - startColumn + 1) : null,
                            Amount = headers.AmountColumn > 0 ? GetMatrixValue(matrixValue, rowOffset, headers.AmountColumn - startColumn + 1) : null,
                            HasUnit = HasMeaningfulContent(unit),
                            HasQuantity = HasMeaningfulContent(quantity)
                        });
                    }

                    ReleaseComObject(rangeOne);
                    rangeOne = null;
                }
            }
            finally
            {
                if (rangeOne != null)
                {
                    ReleaseComObject(rangeOne);
                }
            }

            return rows;
        }

        /// <summary>
        /// Returns the smallest column above zero, or 1 when none is positive.
        /// </summary>
        private static int GetMinPositiveColumn(params int[] columns)
        {
            int min = int.MaxValue;
            foreach (int column in columns)
            {
                if (column > 0 && column < min)
                {
                    min = column;
                }
            }

            return min == int.MaxValue ? 1 : min;
        }

        /// <summary>
        /// With deletion off or no options, every read row is returned. Otherwise a row is kept if
        /// it has a quantity, or if its code is an ancestor of some row that has one. Example: a
        /// quantity on "203-1-a" keeps "203-1", "203" and "200" even when they have none, while a
        /// quantity-less "204-2" with no such descendant is dropped. Codes are compared
        /// case-insensitively and the original order is kept.
        /// </summary>
        private static List<BoqRow> FilterRows(List<BoqRow> allRows, HighwayTooneBoqFormatterOptions options)
        {
            if (options == null || !options.DeleteNoQuantityItems)
            {
                return allRows;
            }

            HashSet<string> keepParentCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BoqRow row in allRows)
            {
                if (!row.HasQuantity)
                {
                    continue;
                }

                string parentCode = GetParentCode(row.Code);
                while (!string.IsNullOrEmpty(parentCode))
                {
                    keepParentCodes.Add(parentCode);
                    parentCode = GetParentCode(parentCode);
                }
            }

            List<BoqRow> filteredRows = new List<BoqRow>();
            foreach (BoqRow row in allRows)
            {
                if (row.HasQuantity || keepParentCodes.Contains(row.Code))
                {
                    filteredRows.Add(row);
                }
            }

            return filteredRows;
        }

        /// <summary>
        /// Builds the whole output as one array, with the header in row 0 and one row per item
        /// below, using the same column layout as WriteOutputValuesInBlocks.
        /// </summary>
        private static object[,] BuildOutputValues(List<BoqRow> rows)
        {
            object[,] values = new object[rows.Count + 1, OutputHeaders.Length];
            for (int column = 0; column < OutputHeaders.Length; column++)
            {
                values[0, column] = OutputHeaders[column];
            }

            for (int index = 0; index < rows.Count; index++)
            {
                BoqRow row = rows[index];
                values[index + 1, 0] = row.Code;
                values[index + 1, 1] = row.Name;
                values[index + 1, 2] = row.Unit;
                values[index + 1, 3] = NormalizeOutputNumber(row.Quantity);
                values[index + 1, 4] = NormalizeOutputNumber(row.Price);
                values[index + 1, 5] = NormalizeOutputNumber(row.Amount);
            }

            return values;
        }

        /// <summary>
        /// Writes the table block by block: the first block carries the header, so it starts at
        /// sheet row 1 and holds one extra row. Later blocks start at sourceStart + 2. Example with
        /// 12,000 rows: rows 1–5001, 5002–10001, then 10002–12001, which is 12,001 rows in total
        /// with no gap or overlap.
        /// </summary>
        private static void WriteOutputValuesInBlocks(ExcelWorksheet worksheet, List<BoqRow> rows)
        {
            for (int sourceStart = 0; sourceStart < rows.Count; sourceStart += RowBlockSize)
            {
                int sourceCount = Math.Min(RowBlockSize, rows.Count - sourceStart);
                int outputFirstRow = sourceStart == 0 ? 1 : sourceStart + 2;
                int outputRowCount = sourceCount + (sourceStart == 0 ? 1 : 0);
                object[,] values = new object[outputRowCount, OutputHeaders.Length];
                int valueRow = 0;
                if (sourceStart == 0)
                {
                    for (int column = 0; column < OutputHeaders.Length; column++)
                    {
                        values[valueRow, column] = OutputHeaders[column];
                    }

                    valueRow++;
                }

                for (int sourceIndex = sourceStart; sourceIndex < sourceStart + sourceCount; sourceIndex++)
                {
                    BoqRow row = rows[sourceIndex];
                    values[valueRow, 0] = row.Code;
                    values[valueRow, 1] = row.Name;
                    values[valueRow, 2] = row.Unit;
                    values[valueRow, 3] = NormalizeOutputNumber(row.Quantity);
                    values[valueRow, 4] = NormalizeOutputNumber(row.Price);
                    values[valueRow, 5] = NormalizeOutputNumber(row.Amount);
                    valueRow++;
                }

                ExcelRange rangeOne = null;
                try
                {
                    rangeOne = GetRange(worksheet, outputFirstRow, 1, outputFirstRow + outputRowCount - 1, OutputHeaders.Length);
                    rangeOne.Value2 = values;
                }
                finally
                {
                    if (rangeOne != null)
                    {
                        ReleaseComObject(rangeOne);
                    }
                }
            }
        }

        /// <summary>
        /// Clears values and formats over the whole content box in row blocks, releasing each
        /// block's range before the next one.
        /// </summary>
        private static void ClearRangeInBlocks(ExcelWorksheet worksheet, ContentBounds bounds)
        {
            for (int blockStartRow = bounds.FirstRow; blockStartRow <= bounds.LastRow; blockStartRow += RowBlockSize)
            {
                ExcelRange rangeOne = null;
                try
                {
                    int blockEndRow = Math.Min(bounds.LastRow, blockStartRow + RowBlockSize - 1);
                    rangeOne = GetRange(worksheet, blockStartRow, bounds.FirstColumn, blockEndRow, bounds.LastColumn);
                    rangeOne.Clear();
                }
                finally
                {
                    if (rangeOne != null)
                    {
                        ReleaseComObject(rangeOne);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the smallest box that holds all non-empty cells inside UsedRange, since UsedRange
        /// can include formatted but empty cells. It returns false with a null message when nothing
        /// is found, false with a message when the box is too large or the lookup throws, and true
        /// otherwise.
        /// </summary>
        private static bool TryGetContentBounds(ExcelWorksheet worksheet, out ContentBounds bounds, out string errorMessage)
        {
            bounds = default(ContentBounds);
            errorMessage = null;
            ExcelRange usedRange = null;
            ExcelRange firstRow = null;
            ExcelRange lastRow = null;
            ExcelRange firstColumn = null;
            ExcelRange lastColumn = null;

            try
            {
                usedRange = GetWorksheetUsedRange(worksheet);
                if (usedRange == null)
                {
                    return false;
                }

                // Searching forward by rows gives the first used row, and backward by rows gives
                // the last used row; searching by columns gives the first and last used columns,
                // so all four edges come from independent searches.
                firstRow = FindContentCell(usedRange, ExcelXlSearchOrder.xlByRows, ExcelXlSearchDirection.xlNext);
                lastRow = FindContentCell(usedRange, ExcelXlSearchOrder.xlByRows, ExcelXlSearchDirection.xlPrevious);
                firstColumn = FindContentCell(usedRange, ExcelXlSearchOrder.xlByColumns, ExcelXlSearchDirection.xlNext);
                lastColumn = FindContentCell(usedRange, ExcelXlSearchOrder.xlByColumns, ExcelXlSearchDirection.xlPrevious);

                // Find returns null when no cell matches, which means the sheet is empty.
                if (firstRow == null || lastRow == null || firstColumn == null || lastColumn == null)
                {
                    return false;
                }

                bounds = new ContentBounds(firstRow.Row, firstColumn.Column, lastRow.Row, lastColumn.Column);
                // The cell count is a bounding-box product computed in long. Example: 1,000 rows ×
                // 30 columns is 30,000 cells, well within both limits.
                long cellCount = (long)bounds.RowCount * bounds.ColumnCount;
                if (bounds.RowCount > MaxSourceRows || cellCount > MaxSourceCells)
                {
                    errorMessage = $"当前清单有效数据区域过大（{bounds.RowCount:N0} 行、{cellCount:N0} 个单元格），请缩小清单范围后再整理。";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("定位同望清单实际数据边界失败: " + ex.Message);
                errorMessage = "无法识别当前工作表的实际数据范围，请确认工作表未被保护且包含清单数据。";
                return false;
            }
            finally
            {
                if (firstRow != null)
                {
                    ReleaseComObject(firstRow);
                }

                if (lastRow != null)
                {
                    ReleaseComObject(lastRow);
                }

                if (firstColumn != null)
                {
                    ReleaseComObject(firstColumn);
                }

                if (lastColumn != null)
                {
                    ReleaseComObject(lastColumn);
                }
            }
        }

        /// <summary>
        /// A wildcard match over formulas finds any cell that holds a constant or a formula. With
        /// xlPrevious the search wraps from the start to the last matching cell.
        /// </summary>
        private static ExcelRange FindContentCell(ExcelRange range, ExcelXlSearchOrder searchOrder, ExcelXlSearchDirection direction)
        {
            return range.Find(
                What: "*",
                LookIn: ExcelXlFindLookIn.xlFormulas,
                LookAt: ExcelXlLookAt.xlPart,
                SearchOrder: searchOrder,
                SearchDirection: direction,
                MatchCase: false,
                SearchFormat: false);
        }

        /// <summary>
        /// Applies the base style to the whole table, then the header row (bold white text on a
        /// fixed fill, centred), fixed widths for columns A to F, text format for codes, alignment
        /// per column and a two-decimal number format for quantity, price and amount. Auto-fit
        /// starts at row 2 so the fixed header height is kept; the caller always passes lastRow of
        /// at least 2, so that range is valid.
        /// </summary>
        private static void ApplyTooneStyle(ExcelWorksheet worksheet, int lastRow)
        {
            ExcelRange rangeOne = null;

            try
            {
                ApplyBaseStyleInBlocks(worksheet, lastRow);

                rangeOne = GetRange(worksheet, 1, 1, 1, 6);
                WithFont(rangeOne, font =>
                {
                    font.Bold = true;
                    font.Color = DrawingColorTranslator.ToOle(DrawingColor.White);
                });
                WithInterior(rangeOne, interior => interior.Color = DrawingColorTranslator.ToOle(DrawingColor.FromArgb(68, 39, 19)));
                rangeOne.HorizontalAlignment = ExcelXlHAlign.xlHAlignCenter;

                SetColumnWidth(worksheet, 1, 14.5);
                SetColumnWidth(worksheet, 2, 23.375);
                SetColumnWidth(worksheet, 3, 5.25);
                SetColumnWidth(worksheet, 4, 10.25);
                SetColumnWidth(worksheet, 5, 7);
                SetColumnWidth(worksheet, 6, 8.5);

                SetNumberFormat(worksheet, 1, 1, lastRow, 1, "@");
                SetHorizontalAlignment(worksheet, 1, 2, lastRow, 2, ExcelXlHAlign.xlHAlignLeft);
                SetHorizontalAlignment(worksheet, 1, 3, lastRow, 3, ExcelXlHAlign.xlHAlignCenter);
                SetHorizontalAlignment(worksheet, 1, 4, lastRow, 6, ExcelXlHAlign.xlHAlignRight);
                SetNumberFormat(worksheet, 1, 4, lastRow, 6, "#,##0.00");
                SetRowHeight(worksheet, 1, 25.5);

                AutoFitRows(worksheet, 2, 1, lastRow, 6);
            }
            finally
            {
                if (rangeOne != null)
                {
                    ReleaseComObject(rangeOne);
                }
            }
        }

        /// <summary>
        /// Sets the font, wrapping, vertical centring and thin black borders on columns A to F in
        /// row blocks, up to lastRow.
        /// </summary>
        private static void ApplyBaseStyleInBlocks(ExcelWorksheet worksheet, int lastRow)
        {
            for (int blockStartRow = 1; blockStartRow <= lastRow; blockStartRow += RowBlockSize)
            {
                ExcelRange rangeOne = null;
                try
                {
                    int blockEndRow = Math.Min(lastRow, blockStartRow + RowBlockSize - 1);
                    rangeOne = GetRange(worksheet, blockStartRow, 1, blockEndRow, 6);
                    WithFont(rangeOne, font =>
                    {
                        font.Name = "宋体";
                        font.Size = 10.5;
                    });
                    rangeOne.WrapText = true;
                    rangeOne.VerticalAlignment = ExcelXlVAlign.xlVAlignCenter;
                    WithBorders(rangeOne, borders =>
                    {
                        borders.LineStyle = ExcelXlLineStyle.xlContinuous;
                        borders.Weight = ExcelXlBorderWeight.xlThin;
                        borders.Color = DrawingColorTranslator.ToOle(DrawingColor.Black);
                    });
                }
                finally
                {
                    if (rangeOne != null)
                    {
                        ReleaseComObject(rangeOne);
                    }
                }
            }
        }

        /// <summary>
        /// Passes the range's Font object to the action.
        /// </summary>
        private static void WithFont(ExcelRange range, Action<ExcelFont> action)
        {
            ExcelFont font = null;
            font = range.Font;
            action(font);
        }

        private static void WithInterior(ExcelRange range, Action<ExcelInterior> action)
        {
            ExcelInterior interior = null;
            interior = range.Interior;
            action(interior);
        }

        private static void WithBorders(ExcelRange range, Action<ExcelBorders> action)
        {
            ExcelBorders borders = null;
            borders = range.Borders;
            action(borders);
        }

        /// <summary>
        /// Prefixes a chapter marker to names on hundred codes such as "100" or "200" unless the
        /// name already starts with the chapter character. Example: code "200" with name N becomes
        /// "第200章    N". An empty name stays empty, and ReadRows then drops the row.
        /// </summary>
        private static string NormalizeName(string code, string name)
        {
            string normalized = NormalizeText(name);
            if (string.IsNullOrEmpty(normalized))
            {
                return string.Empty;
            }

            if (Regex.IsMatch(code, @"^\d00$") && !normalized.StartsWith("第", StringComparison.Ordinal))
            {
                return $"第{code}章    {normalized}";
            }

            return normalized;
        }

        /// <summary>
        /// Values that HasMeaningfulContent treats as empty, such as blank cells or zero, are
        /// written as empty strings, so zero quantities and prices show as blank cells.
        /// </summary>
        private static object NormalizeOutputNumber(object value)
        {
            return HasMeaningfulContent(value) ? value : string.Empty;
        }

        /// <summary>
        /// Whole numbers lose their decimal part before matching. Example: 203.0 becomes "203",
        /// while 2.5 and text stay as ToString gives them. Values within 1e-7 of an integer count
        /// as whole.
        /// </summary>
        private static string ToCellText(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            string text = value.ToString();
            if (double.TryParse(text, out double number) && Math.Abs(number - Math.Round(number)) < 0.0000001)
            {
                return ((long)Math.Round(number)).ToString();
            }

            return text;
        }

        /// <summary>
        /// Reads one cell from a Value2 result using 1-based offsets. A single-cell range returns a
        /// scalar instead of an array, so offset (1, 1) returns that scalar and any other offset
        /// gives null. The array's own lower bounds are added, and offsets past the upper bounds
        /// give null.
        /// </summary>
        private static object GetMatrixValue(object values, int rowOffset, int columnOffset)
        {
            object[,] array = values as object[,];
            if (array == null)
            {
                return rowOffset == 1 && columnOffset == 1 ? values : null;
            }

            int row = array.GetLowerBound(0) + rowOffset - 1;
            int column = array.GetLowerBound(1) + columnOffset - 1;
            if (row > array.GetUpperBound(0) || column > array.GetUpperBound(1))
            {
                return null;
            }

            return array[row, column];
        }

        /// <summary>
        /// Builds an A1-style address such as "B3:F20" with invariant digits and rejects zero,
        /// negative or reversed coordinates with an exception.
        /// </summary>
        private static ExcelRange GetRange(ExcelWorksheet worksheet, int row1, int col1, int row2, int col2)
        {
            if (worksheet == null)
            {
                throw new ArgumentNullException(nameof(worksheet));
            }
            if (row1 < 1 || col1 < 1 || row2 < row1 || col2 < col1)
            {
                throw new ArgumentOutOfRangeException(nameof(row1), "Excel区域行列参数无效。");
            }

            string address = GetColumnLetters(col1) + row1.ToString(CultureInfo.InvariantCulture)
                + ":" + GetColumnLetters(col2) + row2.ToString(CultureInfo.InvariantCulture);
            return worksheet.get_Range(address);
        }

        /// <summary>
        /// Converts a 1-based column number to bijective base-26 letters. Example: 28 becomes 27,
        /// giving 'B', then 27 / 26 = 1 becomes 0, giving 'A', so the result is "AB"; 26 gives "Z".
        /// Zero or negative input gives an empty string.
        /// </summary>
        private static string GetColumnLetters(int column)
        {
            string result = string.Empty;
            while (column > 0)
            {
                column--;
                result = (char)('A' + (column % 26)) + result;
                column /= 26;
            }

            return result;
        }

        private static ExcelRange GetWorksheetUsedRange(ExcelWorksheet worksheet)
        {
            if (worksheet == null)
            {
                return null;
            }

            return worksheet.UsedRange;
        }

        private static void SetHorizontalAlignment(ExcelWorksheet worksheet, int row1, int col1, int row2, int col2, ExcelXlHAlign alignment)
        {
            ExcelRange rangeOne = null;
            try
            {
                rangeOne = GetRange(worksheet, row1, col1, row2, col2);
                rangeOne.HorizontalAlignment = alignment;
            }
            finally
            {
                if (rangeOne != null)
                {
                    ReleaseComObject(rangeOne);
                }
            }
        }

        private static void SetNumberFormat(ExcelWorksheet worksheet, int row1, int col1, int row2, int col2, string numberFormat)
        {
            ExcelRange rangeOne = null;
            try
            {
                rangeOne = GetRange(worksheet, row1, col1, row2, col2);
                rangeOne.NumberFormat = numberFormat;
            }
            finally
            {
                if (rangeOne != null)
                {
                    ReleaseComObject(rangeOne);
                }
            }
        }

        /// <summary>
        /// Fetches the whole column by index and sets its width.
        /// </summary>
        private static void SetColumnWidth(ExcelWorksheet worksheet, int column, double width)
        {
            ExcelRange rangeOne = null;
            var Columns = (ExcelRange)worksheet.Columns[column];
            rangeOne = Columns as ExcelRange;
            if (rangeOne != null)
            {
                rangeOne.ColumnWidth = width;
            }
        }

        private static void SetRowHeight(ExcelWorksheet worksheet, int row, double height)
        {
            ExcelRange rangeOne = null;
            var Rows = (ExcelRange)worksheet.Rows[row];
            rangeOne = Rows as ExcelRange;
            if (rangeOne != null)
            {
                rangeOne.RowHeight = height;
            }
        }

        /// <summary>
        /// Auto-fits row heights in row blocks over the given columns.
        /// </summary>
        private static void AutoFitRows(ExcelWorksheet worksheet, int row1, int col1, int row2, int col2)
        {
            for (int blockStartRow = row1; blockStartRow <= row2; blockStartRow += RowBlockSize)
            {
                ExcelRange rangeOne = null;
                try
                {
                    int blockEndRow = Math.Min(row2, blockStartRow + RowBlockSize - 1);
                    rangeOne = GetRange(worksheet, blockStartRow, col1, blockEndRow, col2);
                    rangeOne.Rows.AutoFit();
                }
                finally
                {
                    if (rangeOne != null)
                    {
                        ReleaseComObject(rangeOne);
                    }
                }
            }
        }

        /// <summary>
        /// Also removes ASCII and ideographic spaces and line breaks, so a header split or spaced
        /// inside its cell still matches the exact labels in FindHeaderMap.
        /// </summary>
        private static string NormalizeHeader(string value)
        {
            return NormalizeText(value)
                .Replace(" ", string.Empty)
                .Replace("\u3000", string.Empty)
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty);
        }

        /// <summary>
        /// Treats null as empty and trims surrounding whitespace.
        /// </summary>
        private static string NormalizeText(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Options bound from the pane payload and saved as JSON; when DeleteNoQuantityItems is
        /// true, FilterRows drops items without a quantity that are not ancestors of items with
        /// one.
        /// </summary>
        public class HighwayTooneBoqFormatterOptions
        {
            public bool DeleteNoQuantityItems { get; set; } = true;
        }

        /// <summary>
        /// Inclusive 1-based bounds of the content box. Example: rows 5 to 104 give a RowCount of
        /// 100.
        /// </summary>
        private struct ContentBounds
        {
            public ContentBounds(int firstRow, int firstColumn, int lastRow, int lastColumn)
            {
                FirstRow = firstRow;
                FirstColumn = firstColumn;
                LastRow = lastRow;
                LastColumn = lastColumn;
            }

            public int FirstRow { get; }
            public int FirstColumn { get; }
            public int LastRow { get; }
            public int LastColumn { get; }
            public int RowCount => LastRow - FirstRow + 1;
            public int ColumnCount => LastColumn - FirstColumn + 1;
        }

        /// <summary>
        /// Header row, the last content row and 1-based sheet columns for each field, where 0 means
        /// not found. Only code, name, unit and quantity are required; price and amount are
        /// optional.
        /// </summary>
        private class HeaderMap
        {
            public int HeaderRow { get; set; }
            public int LastRow { get; set; }
            public int CodeColumn { get; set; }
            public int NameColumn { get; set; }
            public int UnitColumn { get; set; }
            public int QuantityColumn { get; set; }
            public int PriceColumn { get; set; }
            public int AmountColumn { get; set; }
            public bool IsValid => CodeColumn > 0 && NameColumn > 0 && UnitColumn > 0 && QuantityColumn > 0;
        }

        /// <summary>
        /// One kept row. Quantity, price and amount hold raw cell values, and HasQuantity decides
        /// what FilterRows keeps.
        /// </summary>
        private class BoqRow
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public string Unit { get; set; }
            public object Quantity { get; set; }
            public object Price { get; set; }
            public object Amount { get; set; }
            public bool HasUnit { get; set; }
            public bool HasQuantity { get; set; }
        }
    }
}
