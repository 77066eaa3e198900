/*
 * Builds a web-view task pane for looking up highway quota materials and answers its messages.
 * Statistics, categories, paged searches and single details come from MaterialSearch, and the
 * insert action writes selected rows into the active Excel sheet. Insert requests are checked on
 * the calling thread before the COM work moves onto the shared Excel STA dispatcher. There one
 * value array is built, an undo transaction is opened on the target block, the block is written in
 * one assignment and then auto-fitted. Payload values are read through helpers that fall back to
 * defaults or clamp to ranges instead of throwing.
 */
using Miravik.Common;
using MelraTec.Common;
using Miravik.Mix;
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace MelraTec.Controls
{
    /// <summary>
    /// 公路定额材料查表功能
    /// 提供公路定额材料的查询、搜索、插入等功能
    /// </summary>
    public class HighwayDEMaterial
    {
        /// <summary>
        /// 单次从插件写入工作簿的最大 Excel 单元格数。
        /// 超过阈值时仍继续写入，同时写日志提醒潜在风险。
        /// </summary>
        private const long MaxInsertCells = 200000L;

        /// <summary>
        /// 单次材料搜索允许请求的最大分页大小。
        /// </summary>
        private const int MaxSearchPageSize = 5000;

        /// <summary>
        /// 安全释放插件自己创建或持有的 Excel COM 对象。
        /// 不释放当前活动的 Application/Workbook，避免关闭用户工作表。
        /// </summary>
        private static void ReleaseComObjectSafely(object comObject)
        {
            // Null and anything that is not a runtime-callable wrapper are skipped, because
            // Marshal.ReleaseComObject only accepts COM objects.
            if (comObject == null || !Marshal.IsComObject(comObject))
            {
                return;
            }

            // A failed release is logged and swallowed, so cleanup in a finally block never
            // replaces the real result or exception.
            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch (Exception ex)
            {
                LogHelper.Info("公路定额材料释放临时 COM 对象失败，已忽略: " + ex.Message);
            }
        }

        /// <summary>
        /// 创建公路定额材料查表页面
        /// 页面包含材料搜索功能和Excel插入功能
        /// </summary>
        /// <returns>返回包含公路定额材料查表页面的UserControl</returns>
        public static System.Windows.Forms.UserControl HighwayDEMaterialView()
        {
            try
            {
                LogHelper.Info("HighwayDEMaterialView: 开始创建公路定额材料查询任务窗格");
                // The page is loaded from a local path resolved by MiravikInfo; the handler
                // registered below is how it reaches the search layer and Excel.
                string url = Miravik.Common.MiravikInfo.GetLocalUrl("CostHtml\\HighwayDEMateriaViewV2.html");
                LogHelper.Info("HighwayDEMaterialView: 页面URL = " + url);
                WebViewUserControl view = new WebViewUserControl(url);
                LogHelper.Info("HighwayDEMaterialView: WebViewUserControl 创建完成");

                // Each message from the page arrives with an action name, a JSON payload and a
                // request id; the returned token is the reply, and null is returned for unknown
                // actions.
                view.RegisterHandler(async (string action, JObject payload, string id) =>
                {
                    LogHelper.Info("收到前端消息: action=" + action + ", id=" + id);
                    try
                    {
                        switch (action)
                        {
                            case "GetStatistics":
                                LogHelper.Info("获取数据库统计信息");
                                var stats = MaterialSearch.GetStatistics();
                                return JToken.FromObject(stats);
                            case "GetCategories":
                                LogHelper.Info("获取分类信息");
                                var allCategories = MaterialSearch.GetCategories();
                                return JToken.FromObject(allCategories);
                            case "SearchMaterials":
                                LogHelper.Info("搜索材料");
                                
                                // Missing filter fields are passed on as empty strings rather than
                                // null.
                                string keyword = (payload["keyword"])?.ToString() ?? "";
                                string category = (payload["category"])?.ToString() ?? "";
                                string subCategory = (payload["subCategory"])?.ToString() ?? "";
                                // Paging values are clamped, not rejected: pageIndex -3 becomes 0,
                                // pageSize 0 becomes 1 and pageSize 99999 becomes 5000, while
                                // non-numeric text falls back to 0 and 1000.
                                int pageIndex = ReadPayloadInt(payload, "pageIndex", 0, 0, int.MaxValue);
                                int pageSize = ReadPayloadInt(payload, "pageSize", 1000, 1, MaxSearchPageSize);
                                LogHelper.Info($"搜索参数: keyword='{keyword}', category='{category}', subCategory='{subCategory}', pageIndex={pageIndex}, pageSize={pageSize}");
                                
                                var result = MaterialSearch.SearchMaterials(keyword, category, subCategory, pageIndex, pageSize);
                                // The record count is read by reflection from a "materials"
                                // property and its Count, since the result's type is not known
                                // here; if either is absent the log shows an empty count.
                                LogHelper.Info($"搜索结果: 找到 {result.GetType().GetProperty("materials")?.GetValue(result)?.GetType().GetProperty("Count")?.GetValue(result.GetType().GetProperty("materials")?.GetValue(result))} 条记录");
                                return JToken.FromObject(result);

                            case "GetMaterialDetail":
                                LogHelper.Info("获取材料详情");
                                // Unlike paging, an id outside 1..int.MaxValue is rejected, so 0,
                                // negatives, decimals and text return a failure object without
                                // calling MaterialSearch.
                                if (!TryReadPayloadIntInRange(payload, "id", 1, int.MaxValue, out int materialId))
                                {
                                    return JToken.FromObject(new { success = false, message = "材料编号无效。" });
                                }
                                var detail = MaterialSearch.GetMaterialDetail(materialId);
                                return JToken.FromObject(detail);

                            case "InsertMaterialsToExcel":
                                LogHelper.Info("插入材料列表到Excel");
                                // Awaited so the COM write can run on the Excel STA thread;
                                // failures inside the write come back as a success=false object
                                // rather than an exception.
                                var insertResult = await InsertMaterialsToExcelAsync(payload);
                                return JToken.FromObject(insertResult);

                            default:
                                LogHelper.WriteLog($"未知的公路定额材料查询操作: {action}");
                                return null;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("公路定额材料查询处理异常: action=" + action + ", error=" + ex.Message);
                        // Rethrown after logging, so the failure still reaches the
                        // WebViewUserControl that invoked the handler.
                        throw;
                    }
                });

                return view;
            }
            catch (Exception ex)
            {
                LogHelper.Error("创建公路定额材料查询页面失败: " + ex.Message);
                // A null return instead of an exception leaves the handling of a missing pane to
                // the caller.
                return null;
            }
        }

        /// <summary>
        /// 将选中的材料插入到Excel中
        /// </summary>
        /// <param name="payload">包含材料数据的JSON对象</param>
        /// <returns>返回插入结果</returns>
        private static async System.Threading.Tasks.Task<object> InsertMaterialsToExcelAsync(JToken payload)
        {
            try
            {
                // Validation happens before any thread switch, so malformed requests never touch
                // Excel.
                JToken rowsToken = payload?["rows"];
                if (rowsToken == null || rowsToken.Type != JTokenType.Array)
                {
                    return new { success = false, message = "rows 不能为空" };
                }

                JArray rows = (JArray)rowsToken;
                if (rows.Count == 0)
                {
                    return new { success = false, message = "未选择任何行" };
                }

                // The header row is on by default; "false", "0" or 0 turn it off.
                bool includeHeader = ReadPayloadBool(payload, "includeHeader", true);
                // ConfigureAwait(false) lets the continuation resume on any thread, since nothing
                // after the await touches COM or UI objects.
                return await RunOnExcelStaAsync(() => InsertMaterialsToExcelOnSta(rows, includeHeader)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Error("插入材料到Excel失败", ex);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// 在 Excel STA 线程上访问 COM 对象执行实际写入。
        /// </summary>
        private static object InsertMaterialsToExcelOnSta(JArray rows, bool includeHeader)
        {
            // All references start as null so the finally block can run whichever step failed.
            ExcelUndoTransaction undoTransaction = null;
            Application excelApp = null;
            Workbook workbook = null;
            Worksheet worksheet = null;
            Range startCell = null;
            Range writeRange = null;
            bool releaseExcelApp = false;

            try
            {
                // releaseExcelApp records whether the resolver handed out a reference this method
                // must give back; it is passed unchanged to ReleaseApplication.
                excelApp = ExcelApplicationResolver.GetApplication(out releaseExcelApp);
                workbook = excelApp.ActiveWorkbook;
                // With no open workbook there is no sheet or cell to write to, so the request ends
                // with a message instead of an exception.
                if (workbook == null)
                {
                    return new { success = false, message = "请先打开一个工作簿后再插入材料设备。" };
                }

                // The "as" cast yields null when the active sheet is not a worksheet, for example
                // a chart sheet, and that case shares the message for a missing active cell.
                worksheet = workbook.ActiveSheet as Worksheet;
                startCell = excelApp.ActiveCell;
                if (worksheet == null || startCell == null)
                {
                    return new { success = false, message = "无法获取当前工作表或活动单元格" };
                }

                // The column order here must match the field order in the row loop below.
                string[] headers = new string[] { "代号", "材料设备名称", "规格", "单位", "单位质量(kg)", "损耗(%)", "基价" };
                // With a header, data rows shift down by one: 10 selected materials give 11 rows ×
                // 7 columns = 77 cells.
                int headerRowCount = includeHeader ? 1 : 0;
                int totalRows = rows.Count + headerRowCount;
                int totalCols = headers.Length;
                // Multiplying as long keeps the cell count exact even for very large row counts.
                long totalCells = (long)totalRows * totalCols;
                if (totalCells > MaxInsertCells)
                {
                    LogHelper.Info($"公路定额材料插入 {totalCells:N0} 个单元格，超过提示阈值 {MaxInsertCells:N0}，将继续写入。");
                }

                // The bounds check runs before the values array is allocated, so an oversized
                // block fails without building it.
                if (!CanWriteRect(worksheet, startCell, totalRows, totalCols, out string boundsError))
                {
                    return new { success = false, message = boundsError };
                }

                // One 2-D array is filled and assigned in a single Value2 write instead of cell by
                // cell, costing one COM call for the whole block.
                object[,] values = new object[totalRows, totalCols];
                if (includeHeader)
                {
                    for (int c = 0; c < totalCols; c++)
                    {
                        values[0, c] = headers[c];
                    }
                }

                for (int r = 0; r < rows.Count; r++)
                {
                    // A row that is not a JSON object yields null, and every field of that row is
                    // then written as an empty string; missing keys likewise become empty cells.
                    JObject obj = rows[r] as JObject;
                    int rowIndex = r + headerRowCount;

                    values[rowIndex, 0] = obj?["Id"]?.ToString() ?? "";
                    values[rowIndex, 1] = obj?["Name"]?.ToString() ?? "";
                    values[rowIndex, 2] = obj?["Specification"]?.ToString() ?? "";
                    values[rowIndex, 3] = obj?["Unit"]?.ToString() ?? "";
                    values[rowIndex, 4] = obj?["UnitMass"]?.ToString() ?? "";
                    values[rowIndex, 5] = obj?["OperationLossRate"]?.ToString() ?? "";
                    values[rowIndex, 6] = obj?["BasePrice"]?.ToString() ?? "";
                }

                writeRange = GetWriteRange(worksheet, startCell, totalRows, totalCols);

                // The undo transaction is opened on the target range before Value2 is assigned, so
                // it starts while the cells still hold their old contents.
                undoTransaction = ExcelUndoTransaction.BeginRange(writeRange, "插入材料设备");
                writeRange.Value2 = values;
                // Column fitting runs inside the transaction, before Commit.
                ExcelInsertBlockAutoFit.RunAfterInsertOnSta(worksheet, writeRange, includeHeader);
                undoTransaction.Commit();
                return new { success = true, message = $"已插入 {rows.Count} 条材料到Excel" };
            }
            catch
            {
                // Once the transaction has begun, any failure closes it as incomplete and
                // rethrows, so InsertMaterialsToExcelAsync can turn the exception into a failure
                // message.
                undoTransaction?.CommitIncomplete();
                throw;
            }
            finally
            {
                // Only the range this method created is released; the workbook, sheet and active
                // cell are left alone, and the application is released only when the resolver's
                // flag asks for it.
                ReleaseComObjectSafely(writeRange);
                ExcelApplicationResolver.ReleaseApplication(excelApp, releaseExcelApp);
            }
        }

        /// <summary>
        /// Runs Excel COM API calls on the shared STA dispatcher.
        /// </summary>
        private static System.Threading.Tasks.Task<T> RunOnExcelStaAsync<T>(Func<T> operation)
        {
            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            try
            {
                ExcelStaDispatcher dispatcher = ExcelStaDispatcher.Instance;
                // When already on the dispatcher thread, the operation runs inline and its result
                // is wrapped in a completed task instead of being queued to the same thread.
                if (dispatcher.IsOnDispatcherThread)
                {
                    return System.Threading.Tasks.Task.FromResult(operation());
                }

                // From any other thread the work is marshalled onto the STA thread that owns Excel
                // COM access.
                return dispatcher.InvokeAsync(operation);
            }
            catch (InvalidOperationException ex)
            {
                // On InvalidOperationException the operation is logged and then run on the current
                // thread as a fallback.
                LogHelper.Warning("ExcelStaDispatcher 未初始化，公路定额材料插入回退到当前线程: " + ex.Message);
                return System.Threading.Tasks.Task.FromResult(operation());
            }
        }

        /// <summary>
        /// 检查目标矩形区域是否完全位于工作表边界内。
        /// </summary>
        private static bool CanWriteRect(Worksheet worksheet, Range startCell, int rowCount, int colCount, out string errorMsg)
        {
            errorMsg = "";
            // Zero or negative sizes are refused outright, so an empty block is never written.
            if (worksheet == null || startCell == null || rowCount <= 0 || colCount <= 0)
            {
                errorMsg = "插入区域无效。";
                return false;
            }

            Range rowsRange = null;
            Range columnsRange = null;

            rowsRange = worksheet.Rows;
            columnsRange = worksheet.Columns;

            // End coordinates are computed as long so start plus size cannot overflow int. For
            // example, starting at row 1,048,570 with 11 rows gives end row 1,048,580, beyond a
            // 1,048,576-row sheet, so the write is refused.
            long endRow = (long)startCell.Row + rowCount - 1L;
            long endColumn = (long)startCell.Column + colCount - 1L;
            // A failed count comes back as 0, which every end row exceeds, so a sheet that cannot
            // be measured is treated as unwritable.
            long maxRows = GetWorksheetDimensionCount(rowsRange, "行");
            long maxColumns = GetWorksheetDimensionCount(columnsRange, "列");

            if (endRow > maxRows || endColumn > maxColumns)
            {
                errorMsg = $"插入区域超出工作表边界，请选择更靠左上方的起点。需要 {rowCount} 行 x {colCount} 列。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// WPS 的 Rows/Columns Range 可能没有 CountLarge 属性。
        /// 优先使用 CountLarge，不可用时退回到兼容的 Count。
        /// </summary>
        private static long GetWorksheetDimensionCount(Range dimensionRange, string dimensionName)
        {
            // A null range counts as zero, which CanWriteRect treats as no room to write.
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
                // The failure is only logged; control falls through to the plain Count property.
                LogHelper.Info("统计公路定额材料插入工作表" + dimensionName + "数 CountLarge失败，尝试WPS兼容Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(dimensionRange.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Warning("统计公路定额材料插入工作表" + dimensionName + "数失败，按不可写区域处理: " + ex.Message);
                return 0L;
            }
        }

        /// <summary>
        /// Reads an optional integer and clamps it into minValue..maxValue. Absent, null or
        /// non-integer tokens give defaultValue, so "12.5" or "abc" return the default, while "-5"
        /// with a minimum of 0 returns 0.
        /// </summary>
        private static int ReadPayloadInt(JToken payload, string key, int defaultValue, int minValue, int maxValue)
        {
            JToken token = payload?[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            try
            {
                // 使用 long 先做范围判断，避免超大整数直接转 int 变成非预期值。
                string rawValue = Convert.ToString(token, CultureInfo.InvariantCulture);
                if (!long.TryParse(rawValue, out long parsedValue))
                {
                    return defaultValue;
                }

                if (parsedValue < minValue)
                {
                    return minValue;
                }

                if (parsedValue > maxValue)
                {
                    return maxValue;
                }

                // The range checks above guarantee the value fits, so this conversion cannot
                // overflow.
                return Convert.ToInt32(parsedValue);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"读取材料查询参数 {key} 失败，使用默认值 {defaultValue}: {ex.Message}");
                return defaultValue;
            }
        }

        /// <summary>
        /// Reads an optional flag from true/false text in any letter case, or from an integer where
        /// any non-zero value is true; anything else, such as "yes", gives defaultValue.
        /// </summary>
        private static bool ReadPayloadBool(JToken payload, string key, bool defaultValue)
        {
            JToken token = payload?[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            try
            {
                string rawValue = Convert.ToString(token, CultureInfo.InvariantCulture);
                if (bool.TryParse(rawValue, out bool parsedBool))
                {
                    return parsedBool;
                }

                if (int.TryParse(rawValue, out int parsedInt))
                {
                    return parsedInt != 0;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"读取材料查询参数 {key} 失败，使用默认值 {defaultValue}: {ex.Message}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Strict counterpart of ReadPayloadInt: out-of-range values are rejected rather than
        /// clamped, and result stays 0 whenever false is returned.
        /// </summary>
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
                string rawValue = Convert.ToString(token, CultureInfo.InvariantCulture);
                if (!long.TryParse(rawValue, out long parsedValue))
                {
                    return false;
                }

                if (parsedValue < minValue || parsedValue > maxValue)
                {
                    return false;
                }

                result = Convert.ToInt32(parsedValue);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取材料查询参数 " + key + " 失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 获取从 startCell 开始、大小为 rowCount x colCount 的 Excel Range。
        /// </summary>
        private static Range GetWriteRange(Worksheet worksheet, Range startCell, int rowCount, int colCount)
        {
            // Coordinates are computed as long and checked against int.MaxValue, because the
            // address helpers below take int arguments.
            long endRow = (long)startCell.Row + rowCount - 1L;
            long endCol = (long)startCell.Column + colCount - 1L;
            if (endRow > int.MaxValue || endCol > int.MaxValue)
            {
                throw new InvalidOperationException("插入区域超出工作表边界，请选择更靠左上方的起点。");
            }

            // The range is addressed in A1 notation: start C5 with 11 rows and 7 columns gives
            // "C5:I15".
            string startAddress = GetColumnLetters(startCell.Column) + startCell.Row.ToString(CultureInfo.InvariantCulture);
            string endAddress = GetColumnLetters((int)endCol) + endRow.ToString(CultureInfo.InvariantCulture);
            return worksheet.get_Range(startAddress + ":" + endAddress);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. The decrement before
        /// each step makes 26 map to "Z" and 28 to "AB" instead of leaving a zero digit, and zero
        /// or negative input gives an empty string.
        /// </summary>
        private static string GetColumnLetters(int column)
        {
            string result = string.Empty;
            while (column > 0)
            {
                column--;
                result = ((char)('A' + (column % 26))) + result;
                column /= 26;
            }

            return result;
        }
    }


}
