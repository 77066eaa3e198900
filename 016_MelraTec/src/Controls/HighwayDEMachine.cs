/*
 * Builds a WebView2 user control for searching highway quota machine-shift records and copies rows
 * the page selects into the active Excel worksheet. The control's single message handler sends
 * each of five actions either to MachineSearch or to the insert path. Numeric and boolean payload
 * fields are read through tolerant helpers that fall back to defaults, clamp, or reject. An insert
 * moves onto the Excel STA dispatcher thread when one is available. It then lays out a 13-column
 * value array, checks the sheet bounds, writes the whole block in one assignment inside an undo
 * transaction, auto-fits it, and releases the Excel objects. Insert failures come back as
 * success=false objects; failures in the other actions are logged and rethrown.
 */
using Miravik.Common;
using MelraTec.Common;
using Miravik.Mix;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelraTec.Controls
{
    public class HighwayDEMachine
    {
        /// <summary>
        /// Going over this cell count only logs a message; the insert still proceeds.
        /// </summary>
        private const long MaxInsertCells = 200000L;
        /// <summary>
        /// This is the upper clamp for a requested search page size.
        /// </summary>
        private const int MaxSearchPageSize = 5000;

        /// <summary>
        /// Null and non-COM values are ignored, and a failed release is logged and swallowed so
        /// cleanup never throws.
        /// </summary>
        private static void ReleaseComObjectSafely(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch (Exception ex)
            {
                LogHelper.Info("公路定额机械台班释放临时 COM 对象失败，已忽略: " + ex.Message);
            }
        }

        public static UserControl HighwayDEMachineView()
        {
            try
            {
                LogHelper.Info("HighwayDEMachineView: 开始创建公路定额机械台班查询任务窗格");
                string url = MiravikInfo.GetLocalUrl(@"CostHtml\HighwayDEMachineViewV2.html");
                LogHelper.Info("HighwayDEMachineView: 页面URL = " + url);

                WebViewUserControl webView = new WebViewUserControl(url);
                LogHelper.Info("HighwayDEMachineView: WebViewUserControl 创建完成");

                // Each request is logged with its action and id; an unrecognised action returns
                // null instead of failing.
                webView.RegisterHandler(async (action, payload, id) =>
                {
                    LogHelper.Info($"收到前端消息: action={action}, id={id}");
                    try
                    {
                        switch (action)
                        {
                            case "GetStatistics":
                                LogHelper.Info("获取数据库统计信息");
                                return JToken.FromObject(MachineSearch.GetStatistics());

                            case "GetCategories":
                                LogHelper.Info("获取分类信息");
                                var categories = MachineSearch.GetCategories();
                                return JToken.FromObject(categories);

                            case "SearchMachines":
                                LogHelper.Info("搜索机械台班");
                                string keyword = payload["keyword"]?.ToString() ?? "";
                                string category = payload["category"]?.ToString() ?? "";
                                string subCategory = payload["subCategory"]?.ToString() ?? "";
                                // Page values are clamped rather than rejected: pageIndex "-3"
                                // becomes 0, pageSize "99999" becomes 5000, and a missing pageSize
                                // becomes 1000.
                                int pageIndex = ReadPayloadInt(payload, "pageIndex", 0, 0, int.MaxValue);
                                int pageSize = ReadPayloadInt(payload, "pageSize", 1000, 1, MaxSearchPageSize);

                                LogHelper.Info($"搜索参数: keyword='{keyword}', category='{category}', subCategory='{subCategory}', pageIndex={pageIndex}, pageSize={pageSize}");
                                object result = MachineSearch.SearchMachines(keyword, category, subCategory, pageIndex, pageSize);
                                // Reflection reads the Count of the result's machines property for
                                // this log line only; if either property is absent, the count
                                // prints as empty.
                                LogHelper.Info($"搜索结果: 找到 {result.GetType().GetProperty("machines")?.GetValue(result)?.GetType().GetProperty("Count")?.GetValue(result.GetType().GetProperty("machines")?.GetValue(result))} 条记录");

                                return JToken.FromObject(result);

                            case "GetMachineDetail":
                                LogHelper.Info("获取机械台班详情");
                                // Unlike search paging, an id outside 1..int.MaxValue (such as "0"
                                // or "abc") is rejected with an error object instead of being
                                // clamped.
                                if (!TryReadPayloadIntInRange(payload, "id", 1, int.MaxValue, out int machineId))
                                {
                                    return JToken.FromObject(new { success = false, error = "机械台班编号无效。" });
                                }
                                return JToken.FromObject(MachineSearch.GetMachineDetail(machineId));

                            case "InsertMachinesToExcel":
                                LogHelper.Info("插入机械台班列表到Excel");
                                // Insert failures are already turned into result objects, so this
                                // branch does not normally reach the rethrow below.
                                var result2 = await InsertMachinesToExcelAsync(payload);
                                return JToken.FromObject(result2);

                            default:
                                LogHelper.WriteLog("未知的公路定额机械台班查询操作: " + action);
                                return null;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"公路定额机械台班查询处理异常: action={action}, error={ex.Message}");
                        // Any exception is logged and then rethrown to the WebView handler.
                        throw;
                    }
                });

                return webView;
            }
            catch (Exception ex)
            {
                LogHelper.Error("创建公路定额机械台班查询页面失败: " + ex.Message);
                // Callers receive null when the control cannot be built and must check for it.
                return null;
            }
        }

        private static async Task<object> InsertMachinesToExcelAsync(JToken payload)
        {
            try
            {
                var rows = payload?["rows"];
                // rows must be a JSON array; a missing field, a null or a scalar value gets the
                // same error.
                if (rows == null || rows.Type != JTokenType.Array)
                    return new { success = false, error = "rows 不能为空" };

                var rowArray = (JArray)rows;
                if (rowArray.Count == 0)
                    return new { success = false, error = "未选择任何行" };

                // The header row is included unless the payload says false or 0.
                bool includeHeader = ReadPayloadBool(payload, "includeHeader", true);

                // The Excel work runs on the dispatcher's STA thread, and ConfigureAwait(false)
                // lets the rest of the method continue without returning to the caller's context.
                var result = await RunOnExcelStaAsync(() =>
                {
                    return InsertMachinesToExcelOnSta(rowArray, includeHeader);
                }).ConfigureAwait(false);

                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Error("插入机械台班到Excel失败", ex);
                return new { success = false, error = ex.Message };
            }
        }

        private static object InsertMachinesToExcelOnSta(JArray rows, bool includeHeader)
        {
            // These are declared outside the try so the finally block can release them whatever
            // path is taken.
            ExcelUndoTransaction transaction = null;
            Microsoft.Office.Interop.Excel.Application app = null;
            Microsoft.Office.Interop.Excel.Workbook wb = null;
            Microsoft.Office.Interop.Excel.Worksheet ws = null;
            Microsoft.Office.Interop.Excel.Range cell = null;
            Microsoft.Office.Interop.Excel.Range writeRange = null;
            bool appManaged = false;
            try
            {
                // appManaged is handed back to ReleaseApplication in the finally block, which
                // decides how the application reference is let go.
                app = ExcelApplicationResolver.GetApplication(out appManaged);
                wb = app.ActiveWorkbook;
                if (wb == null)
                    return new { success = false, error = "请先打开一个工作簿后再插入机械台班。" };

                ws = wb.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                cell = app.ActiveCell;
                if (ws == null || cell == null)
                    return new { success = false, error = "无法获取当前工作表或活动单元格" };

                // The header order matches, index for index, the JSON fields copied into each data
                // row below.
                string[] headers = new[] { "代号", "机械名称", "规格型号", "折旧费", "检修费", "维护费", "安拆费", "不变费用小计", "人工", "汽油", "柴油", "可变费用小计", "定额基价" };
                int headerRows = includeHeader ? 1 : 0;
                int startRow = cell.Row;
                int startCol = cell.Column;
                int dataRows = rows.Count;
                int totalRows = dataRows + headerRows;
                int colCount = headers.Length;
                // The product is computed as long so it cannot overflow; for example, 200,000 rows
                // plus a header gives 200,001 × 13 = 2,600,013 cells, which is logged and then
                // written anyway.
                long totalCells = (long)totalRows * colCount;
                if (totalCells > MaxInsertCells)
                {
                    LogHelper.Info($"公路定额机械台班插入 {totalCells:N0} 个单元格，超过提示阈值 {MaxInsertCells:N0}，将继续写入。");
                }

                string boundsError;
                // The bounds check runs before the array is built, so an oversized request fails
                // without touching the sheet.
                if (!CanWriteRect(ws, cell, totalRows, colCount, out boundsError))
                {
                    return new { success = false, error = boundsError };
                }

                // Row 0 holds the headers when includeHeader is set, and data rows are shifted
                // down by headerRows.
                object[,] values = new object[totalRows, colCount];
                if (includeHeader)
                {
                    for (int col = 0; col < colCount; col++)
                        values[0, col] = headers[col];
                }

                for (int i = 0; i < rows.Count; i++)
                {
                    // An element that is not a JSON object produces a row of empty strings, and a
                    // missing field yields "".
                    var row = rows[i] as JObject;
                    int targetRow = i + headerRows;
                    values[targetRow, 0] = row?["Id"]?.ToString() ?? "";
                    values[targetRow, 1] = row?["Name"]?.ToString() ?? "";
                    values[targetRow, 2] = row?["Specification"]?.ToString() ?? "";
                    values[targetRow, 3] = row?["Depreciation"]?.ToString() ?? "";
                    values[targetRow, 4] = row?["RepairFee"]?.ToString() ?? "";
                    values[targetRow, 5] = row?["MaintenanceFee"]?.ToString() ?? "";
                    values[targetRow, 6] = row?["InstallationFee"]?.ToString() ?? "";
                    values[targetRow, 7] = row?["FixedFeeSubtotal"]?.ToString() ?? "";
                    values[targetRow, 8] = row?["Labor"]?.ToString() ?? "";
                    values[targetRow, 9] = row?["Gasoline"]?.ToString() ?? "";
                    values[targetRow, 10] = row?["Diesel"]?.ToString() ?? "";
                    values[targetRow, 11] = row?["VariableFeeSubtotal"]?.ToString() ?? "";
                    values[targetRow, 12] = row?["BasePrice"]?.ToString() ?? "";
                }

                // The undo transaction is opened on the exact target range before the write, so
                // the whole block can be undone as one step.
                writeRange = GetWriteRange(ws, cell, totalRows, colCount);
                transaction = ExcelUndoTransaction.BeginRange(writeRange, "插入机械台班");
                // Assigning the 2D array in one call writes every cell in a single COM round trip.
                writeRange.Value2 = values;
                ExcelInsertBlockAutoFit.RunAfterInsertOnSta(ws, writeRange, includeHeader);
                // The transaction is committed only after the write and auto-fit both succeed.
                transaction.Commit();

                return new { success = true, message = $"已插入 {rows.Count} 条机械台班到Excel" };
            }
            catch
            {
                if (transaction != null)
                {
                    // On any failure, the partly applied transaction is committed as incomplete
                    // and the exception is rethrown; the caller turns it into an error result.
                    transaction.CommitIncomplete();
                }
                throw;
            }
            finally
            {
                ReleaseComObjectSafely(writeRange);
                // Only the write range is released here; the application reference is passed back
                // with its appManaged flag.
                ExcelApplicationResolver.ReleaseApplication(app, appManaged);
            }
        }

        private static Task<T> RunOnExcelStaAsync<T>(Func<T> operation)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));

            try
            {
                var dispatcher = ExcelStaDispatcher.Instance;
                // Already on the dispatcher thread, the operation runs inline instead of being
                // queued to its own thread.
                if (dispatcher.IsOnDispatcherThread) return Task.FromResult(operation());
                return dispatcher.InvokeAsync<T>(operation);
            }
            catch (InvalidOperationException ex)
            {
                // When the dispatcher instance throws InvalidOperationException, the insert runs
                // on the calling thread.
                LogHelper.Warning("ExcelStaDispatcher 未初始化，公路定额机械台班插入回退到当前线程: " + ex.Message);
                return Task.FromResult(operation());
            }
        }

        private static bool CanWriteRect(Microsoft.Office.Interop.Excel.Worksheet worksheet, Microsoft.Office.Interop.Excel.Range startCell, int rowCount, int colCount, out string errorMsg)
        {
            errorMsg = "";
            if (worksheet == null || startCell == null || rowCount <= 0 || colCount <= 0)
            {
                errorMsg = "插入区域无效。";
                return false;
            }

            Microsoft.Office.Interop.Excel.Range rows = null;
            Microsoft.Office.Interop.Excel.Range columns = null;
            rows = worksheet.Rows;
            columns = worksheet.Columns;
            // Last row and column are computed as long; on a sheet of 1,048,576 rows, starting at
            // row 1,048,570 with 13 rows ends at 1,048,582 and is refused.
            long lastRow = (long)startCell.Row + rowCount - 1L;
            long lastCol = (long)startCell.Column + colCount - 1L;
            long maxRows = GetWorksheetDimensionCount(rows, "行");
            long maxCols = GetWorksheetDimensionCount(columns, "列");
            if (lastRow > maxRows || lastCol > maxCols)
            {
                errorMsg = $"插入区域超出工作表边界，请选择更靠左上方的起点。需要 {rowCount} 行 x {colCount} 列。";
                return false;
            }
            return true;
        }

        /// <summary>
        /// This tries ExcelWorksheetDimension.GetCount first, then the range's plain Count. If both
        /// fail it returns 0, which makes the bounds check refuse every write.
        /// </summary>
        private static long GetWorksheetDimensionCount(Microsoft.Office.Interop.Excel.Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
            {
                return 0L;
            }

            try
            {
                return ExcelWorksheetDimension.GetCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info("统计公路定额机械台班插入工作表" + dimensionName + "数 CountLarge失败，尝试WPS兼容Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(dimensionRange.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Warning("统计公路定额机械台班插入工作表" + dimensionName + "数失败，按不可写区域处理: " + ex.Message);
                return 0L;
            }
        }

        private static int ReadPayloadInt(JToken payload, string key, int defaultValue, int minValue, int maxValue)
        {
            // A missing or JSON-null key falls back to the default.
            JToken token = payload?[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            try
            {
                string text = Convert.ToString(token, CultureInfo.InvariantCulture);
                long number;
                // Parsing as long keeps out-of-int values intact before clamping; a non-integer
                // text such as "12.5" returns the default.
                if (!long.TryParse(text, out number))
                {
                    return defaultValue;
                }

                if (number < minValue)
                {
                    return minValue;
                }
                if (number > maxValue)
                {
                    return maxValue;
                }

                return Convert.ToInt32(number);
            }
            catch (Exception ex)
            {
                LogHelper.Info(string.Format("读取机械台班查询参数 {0} 失败，使用默认值 {1}: {2}", key, defaultValue, ex.Message));
                return defaultValue;
            }
        }

        private static bool ReadPayloadBool(JToken payload, string key, bool defaultValue)
        {
            JToken token = payload?[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            try
            {
                // bool.TryParse accepts "true"/"false" in any case; otherwise an integer is
                // accepted, with non-zero meaning true, and anything else gives the default.
                string text = Convert.ToString(token, CultureInfo.InvariantCulture);
                bool boolValue;
                if (bool.TryParse(text, out boolValue))
                {
                    return boolValue;
                }

                int intValue;
                if (int.TryParse(text, out intValue))
                {
                    return intValue != 0;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info(string.Format("读取机械台班查询参数 {0} 失败，使用默认值 {1}: {2}", key, defaultValue, ex.Message));
            }

            return defaultValue;
        }

        private static bool TryReadPayloadIntInRange(JToken payload, string key, int minValue, int maxValue, out int result)
        {
            result = 0;
            JToken token = payload?[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return false;
            }

            try
            {
                long number;
                if (!long.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), out number))
                {
                    return false;
                }
                // Out-of-range values make this return false instead of being clamped, and result
                // stays 0.
                if (number < minValue || number > maxValue)
                {
                    return false;
                }

                result = Convert.ToInt32(number);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取机械台班查询参数 " + key + " 失败: " + ex.Message);
                return false;
            }
        }

        private static Microsoft.Office.Interop.Excel.Range GetWriteRange(Microsoft.Office.Interop.Excel.Worksheet worksheet, Microsoft.Office.Interop.Excel.Range startCell, int rowCount, int colCount)
        {
            // The end coordinates are computed as long and checked against int.MaxValue before the
            // column is cast to int.
            long endRow = (long)startCell.Row + rowCount - 1L;
            long endCol = (long)startCell.Column + colCount - 1L;
            if (endRow > int.MaxValue || endCol > int.MaxValue)
            {
                throw new InvalidOperationException("插入区域超出工作表边界，请选择更靠左上方的起点。");
            }

            // This builds an A1-style address; for example, a start at C5 with 3 rows and 13
            // columns gives "C5:O7".
            string address = GetColumnLetters(startCell.Column)
                + startCell.Row.ToString(CultureInfo.InvariantCulture)
                + ":"
                + GetColumnLetters((int)endCol)
                + endRow.ToString(CultureInfo.InvariantCulture);
            return worksheet.get_Range(address, Type.Missing);
        }

        private static string GetColumnLetters(int column)
        {
            string letters = string.Empty;
            // The number is converted to bijective base-26 by subtracting 1 before each digit: 28
            // gives "AB" and 26 gives "Z". Zero or a negative column gives an empty string.
            while (column > 0)
            {
                column -= 1;
                letters = ((char)('A' + (column % 26))).ToString() + letters;
                column /= 26;
            }
            return letters;
        }

    }
}
