/*
 * Handles messages from a web page hosted in a WebViewUserControl, in two separate dispatchers.
 * One serves workbook navigation: it lists or refreshes the open workbooks and activates a
 * workbook or worksheet. The other drives a range-sort pane: it reads the current selection or
 * column, runs a sort, and loads or saves the sort settings. Each dispatcher switches on an action
 * string, logs the request, and answers by returning a JToken with a success flag and a message,
 * by pushing a named message through SendSafeMessage, or by doing both. Exceptions inside either
 * switch become a failure object that carries the exception text. A timer callback stops its timer
 * and then reopens the workbook navigator pane docked on the left.
 */
using Miravik.Common;
using Miravik.Excel.Properties;
using Miravik.Excel.RangeEngine;
using Miravik.Mix;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Application = Microsoft.Office.Interop.Excel.Application;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace Miravik.Excel.Component
{
    public partial class ExcelWebPageHelper
    {
        #region 工作簿导航

        /// <summary>
        /// 处理来自JS的消息
        /// </summary>
        /// <param name="action">操作类型</param>
        /// <param name="payload">消息内容</param>
        /// <param name="id">消息标识</param>
        /// <param name="form">发送响应的 Web 控件</param>
        private static async Task<JToken> ProcessActionMessage(string action, JObject payload, string id, WebViewUserControl form)
        {
            // Wrapping the whole switch means a bad payload or a failed COM call comes back to the
            // caller as { success = false, message } instead of propagating.
            try
            {
                switch (action)
                {
                    // The list reaches the page only as a "WorkbooksDataResponse" message, and the
                    // method returns null, so the caller receives no direct result for this
                    // action.
                    case "GetWorkbooks":
                        LogHelper.WriteLog("=== GetWorkbooks 开始处理 ===");
                        LogHelper.WriteLog("收到的payload: " + JsonConvert.SerializeObject(payload));
                        
                        (List<object> workbooksData, string userName, string userProfile) = GetWorkbooksData();

                        // The anonymous object is serialized as it is sent, so these property
                        // names become the JSON keys the page reads.
                        var response0 = new
                        {
                            success = true,
                            workbooks = workbooksData,
                            userName = userName,
                            userProfile = userProfile
                        };

                        // If workbooksData is null, the ?. and ?? operators make the log show a
                        // count of 0 instead of throwing.
                        LogHelper.Info($"发送工作簿数据响应，数量: {workbooksData?.Count ?? 0}");
                        form.SendSafeMessage("WorkbooksDataResponse", response0);
                        return null;

                    // This case repeats GetWorkbooks step for step and sends under the same
                    // message name, so one listener on the page handles both; only the log text
                    // differs.
                    case "RefreshWorkbooks":
                        LogHelper.WriteLog("=== RefreshWorkbooks 开始处理 ===");
                        LogHelper.WriteLog("收到的payload: " + JsonConvert.SerializeObject(payload));
                        
                        (List<object> refreshedWorkbooksData, string userName1, string userProfile1) = GetWorkbooksData();

                        var response11 = new
                        {
                            success = true,
                            workbooks = refreshedWorkbooksData,
                            userName = userName1,
                            userProfile = userProfile1
                        };

                        LogHelper.Info($"发送刷新后的工作簿数据响应，数量: {refreshedWorkbooksData?.Count ?? 0}");
                        form.SendSafeMessage("WorkbooksDataResponse", response11);
                        return null;

                    case "ActivateWorkbook":
                        LogHelper.WriteLog("=== ActivateWorkbook 开始处理 ===");
                        LogHelper.WriteLog("收到的payload: " + JsonConvert.SerializeObject(payload));
                        
                        // A missing key makes the indexer yield null, and Convert.ToString turns
                        // that into an empty string, which is passed on to ActivateWorkbookById
                        // without a check.
                        string workbookId = Convert.ToString(payload["workbookId"]);
                        
                        var activateWbResult = ActivateWorkbookById(workbookId);
                        
                        LogHelper.Info($"激活工作簿完成: {workbookId}");
                        
                        // Unlike the two list actions, the activation result goes back as the
                        // return value and is not pushed as a message.
                        return JToken.FromObject(activateWbResult);

                    case "ActivateWorksheet":
                        LogHelper.WriteLog("=== ActivateWorksheet 开始处理 ===");
                        LogHelper.WriteLog("收到的payload: " + JsonConvert.SerializeObject(payload));
                        
                        // Both ids are read the same way as in ActivateWorkbook and become empty
                        // strings when the key is absent.
                        string wbId = Convert.ToString(payload["workbookId"]);
                        string wsId = Convert.ToString(payload["worksheetId"]);
                        
                        var activateWsResult = ActivateWorksheetById(wbId, wsId);
                        
                        LogHelper.Info($"激活工作表完成: {wbId}/{wsId}");
                        return JToken.FromObject(activateWsResult);
                        
                    // An unknown action gets an answer instead of an exception, and the answer
                    // includes the action name so the page can see what was rejected.
                    default:
                        LogHelper.WriteLog($"未知的工作簿导航操作请求: {action}");
                        return JToken.FromObject(new { success = false, message = $"未知的操作请求: {action}" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"工作簿导航操作失败: {ex.Message}", ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 定时器触发后恢复工作簿导航任务窗格
        /// </summary>
        /// <param name="timer">触发的定时器</param>
        private static void RestoreWorkbookNavigator(System.Windows.Forms.Timer timer)
        {
            // The timer is stopped and disposed before any other work, which makes this callback
            // run only once even if reopening the pane throws below.
            timer.Stop();
            timer.Dispose();
            try
            {
                // The pane content is passed as a delegate rather than as a built control, which
                // leaves the creation of WorkbookNavigatorUserControl to TriggerAdvancedQuery; the
                // pane is small, docked left, and has no dock restriction.
                Miravik.Mix.Common.WindowTask.TriggerAdvancedQuery(
                    "工作簿导航",
                    () => WorkbookNavigatorUserControl(),
                    Miravik.Model.TaskPaneSizeType.Small,
                    MsoCTPDockPosition.msoCTPDockPositionLeft,
                    MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone,
                    0,
                    false);
            }
            catch (Exception ex)
            {
                // The failure is only logged, so nothing is thrown out of the timer callback.
                LogHelper.Error($"恢复工作簿导航任务窗格失败: {ex.Message}", ex);
            }
        }
        #endregion

        #region 范围排序任务窗格

        /// <summary>
        /// Dispatches the range-sort pane requests. Every case except ExecuteSort reads the current
        /// selection or the stored settings; ExecuteSort parses the payload, trims the target range
        /// to its used visible part, and hands it to RangeSorter.
        /// </summary>
        internal static async Task<JToken> HandleRangeSortMessageAsync(string action, JObject payload, string id, WebViewUserControl form)
        {
            try
            {
                switch (action)
                {
                    case "InitializeWithRange":
                        LogHelper.WriteLog("=== InitializeWithRange 开始处理 ===");
                        LogHelper.WriteLog("收到的payload: " + JsonConvert.SerializeObject(payload));
                        
                        // Takes the address of the used visible part of the current selection,
                        // passing the same 100000L argument that ExecuteSort uses; a null or empty
                        // address is reported as a failure.
                        var currentRange = GetCurrentUsedVisibleSelectionAddress(ExcelHandler.Instance.xlApp, 100000L);
                        
                        if (!string.IsNullOrEmpty(currentRange))
                        {
                            LogHelper.Info($"当前选择区域: {currentRange}");
                            return JToken.FromObject(new { success = true, rangeAddress = currentRange, message = "区域初始化成功" });
                        }
                        return JToken.FromObject(new { success = false, message = "未选择有效区域" });

                    case "SelectRange":
                        LogHelper.WriteLog("=== SelectRange 开始处理 ===");
                        LogHelper.WriteLog("收到的payload: " + JsonConvert.SerializeObject(payload));
                        
                        var currentRange2 = GetCurrentUsedVisibleSelectionAddress(ExcelHandler.Instance.xlApp, 100000L);
                        
                        if (!string.IsNullOrEmpty(currentRange2))
                        {
                            LogHelper.Info($"获取当前选中区域: {currentRange2}");
                            
                            // In addition to what InitializeWithRange does, this case pushes a
                            // "RangeSelected" event, so the page receives the address both as an
                            // event and as the return value.
                            form.SendSafeMessage("RangeSelected", new { rangeAddress = currentRange2 });
                            
                            return JToken.FromObject(new { success = true, rangeAddress = currentRange2, message = "区域获取成功" });
                        }
                        return JToken.FromObject(new { success = false, message = "未选中有效区域" });

                    case "SelectColumn":
                        LogHelper.WriteLog("=== SelectColumn 开始处理 ===");
                        LogHelper.WriteLog("收到的payload: " + JsonConvert.SerializeObject(payload));
                        
                        // When the selection is not a Range, for example a shape or a chart, the
                        // as cast yields null and the failure branch runs instead of throwing.
                        Range selectedRange = ExcelHandler.Instance.xlApp.Selection as Range;
                        if (selectedRange != null)
                        {
                            // Range.Column gives the first column of the selection, so selecting
                            // C2:E9 yields index 3 and ignores D and E.
                            int columnIndex = selectedRange.Column;
                            string columnLetter = GetColumnLetter(columnIndex);
                            LogHelper.Info($"获取当前选中列: {columnIndex} -> {columnLetter}");
                            
                            form.SendSafeMessage("ColumnSelected", new { columnLetter = columnLetter });
                            
                            return JToken.FromObject(new { success = true, columnLetter = columnLetter, message = "列获取成功" });
                        }
                        return JToken.FromObject(new { success = false, message = "未选中有效区域" });

                    case "ExecuteSort":
                        LogHelper.WriteLog("=== ExecuteSort 开始处理 ===");
                        LogHelper.WriteLog("收到的payload: " + JsonConvert.SerializeObject(payload));
                        
                        // If a key is missing, the ?? operator supplies a JValue default, "" here
                        // or "number"/"ascending" below. A key that is present with a JSON null
                        // value is not a C# null, so it becomes "" instead, and the switch and the
                        // order test further down then treat it as ByNumber and Ascending.
                        string sortRange = Convert.ToString(payload["sortRange"] ?? "");
                        string sortColumn = Convert.ToString(payload["sortColumn"] ?? "");
                        string sortType = Convert.ToString(payload["sortType"] ?? "number");
                        string sortOrder = Convert.ToString(payload["sortOrder"] ?? "ascending");

                        LogHelper.Info($"排序参数: sortRange={sortRange}, sortColumn={sortColumn}, sortType={sortType}, sortOrder={sortOrder}");

                        // Only the range and the column are required; sortType and sortOrder
                        // always fall back to a value below.
                        if (string.IsNullOrWhiteSpace(sortRange))
                        {
                            return JToken.FromObject(new { success = false, message = "排序区域不能为空" });
                        }

                        if (string.IsNullOrWhiteSpace(sortColumn))
                        {
                            return JToken.FromObject(new { success = false, message = "排序列不能为空" });
                        }

                        // Both range variables are declared outside the try so that the finally
                        // can release whichever ones were obtained, including on the early
                        // returns.
                        Application xlApp = ExcelHandler.Instance.xlApp;
                        Range range = null;
                        Range usedVisibleRange = null;
                        try
                        {
                            // This inner try separates an unusable address from a failed sort.
                            // When xlApp.Range rejects the address, the exception text is returned
                            // as an invalid-range message. An exception from sorting instead
                            // reaches the outer catch.
                            try
                            {
                                range = xlApp.Range[sortRange];
                                usedVisibleRange = Mix.Common.ExcelCommon.UsedVisibleRange(range, 100000L);

                                // When the helper finds no used visible data, the method returns
                                // here, and the finally still releases range.
                                if (usedVisibleRange == null)
                                {
                                    return JToken.FromObject(new { success = false, message = "排序区域没有可处理的可见数据" });
                                }
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"获取区域失败: {ex.Message}", ex);
                                return JToken.FromObject(new { success = false, message = "无效的排序区域: " + ex.Message });
                            }

                            var options = new SortOptions();
                            
                            LogHelper.WriteLog($"前端传递的sortType: '{sortType}', 转换为小写: '{sortType.ToLower()}'");
                            
                            // Matching goes through ToLower, so "Text" and "ROWCOUNT" both map to
                            // their types, while any other value, including "", falls back to
                            // ByNumber.
                            switch (sortType.ToLower())
                            {
                                case "number":
                                    options.Type = SortType.ByNumber;
                                    LogHelper.WriteLog("映射到 ByNumber");
                                    break;
                                case "text":
                                    options.Type = SortType.ByText;
                                    LogHelper.WriteLog("映射到 ByText");
                                    break;
                                case "time":
                                    options.Type = SortType.ByTime;
                                    LogHelper.WriteLog("映射到 ByTime");
                                    break;
                                case "rowcount":
                                case "rowCount":
                                    options.Type = SortType.ByRowCount;
                                    LogHelper.WriteLog("映射到 ByRowCount");
                                    break;
                                default:
                                    options.Type = SortType.ByNumber;
                                    LogHelper.WriteLog("未匹配到任何类型，使用默认 ByNumber");
                                    break;
                            }

                            // Only "descending", in any letter case, gives Descending; any other
                            // value, such as "desc", sorts ascending.
                            options.Order = sortOrder.ToLower() == "descending" ? 
                                           SortOrder.Descending : SortOrder.Ascending;

                            // The sort runs on the trimmed used visible range rather than on the
                            // raw address, and the column is passed as the string the page sent.
                            var result = RangeSorter.SortRange(xlApp, usedVisibleRange, sortColumn, options);

                            LogHelper.Info($"排序结果: success={result.Success}, processedRows={result.ProcessedRows}, message={result.Message}");

                            // A null Warnings list is replaced with an empty list, so the page
                            // always receives an array.
                            return JToken.FromObject(new { 
                                success = result.Success, 
                                message = result.Message,
                                processedRows = result.ProcessedRows,
                                warnings = result.Warnings ?? new System.Collections.Generic.List<string>()
                            });
                        }
                        finally
                        {
                            // 确保所有COM对象都被正确释放
                            if (usedVisibleRange != null)
                            {
                                // The derived range is released before the range it came from, and
                                // only if it was obtained. These releases run on every exit from
                                // the try above.
                                ReleaseComObject(usedVisibleRange);
                                usedVisibleRange = null;
                            }
                            if (range != null)
                            {
                                ReleaseComObject(range);
                                range = null;
                            }
                        }

                    case "LoadSettings":
                        LogHelper.WriteLog("=== RangeSort LoadSettings 开始处理 ===");
                        LogHelper.WriteLog("收到的payload: " + JsonConvert.SerializeObject(payload));
                        
                        // Unset settings fall back to the same defaults that ExecuteSort uses, so
                        // a new pane opens with number and ascending.
                        string loadSortRange = Settings.Default.btnRangeSortRange ?? "";
                        string loadSortColumn = Settings.Default.btnRangeSortColumn ?? "";
                        string loadSortType = Settings.Default.btnRangeSortType ?? "number";
                        string loadSortOrder = Settings.Default.btnRangeSortOrder ?? "ascending";
                        
                        LogHelper.Info($"读取到的设置: sortRange={loadSortRange}, sortColumn={loadSortColumn}, sortType={loadSortType}, sortOrder={loadSortOrder}");
                        
                        var settingsResult = JToken.FromObject(new { 
                            success = true, 
                            settings = new {
                                sortRange = loadSortRange,
                                sortColumn = loadSortColumn,
                                sortType = loadSortType,
                                sortOrder = loadSortOrder
                            },
                            message = "配置加载成功"
                        });
                        
                        // The same token is both pushed as "LoadSettingsResponse" and returned, so
                        // the page receives it either way.
                        form.SendSafeMessage("LoadSettingsResponse", settingsResult);
                        return settingsResult;

                    case "SaveSettings":
                        LogHelper.WriteLog("=== RangeSort SaveSettings 开始处理 ===");
                        LogHelper.WriteLog("收到的payload: " + JsonConvert.SerializeObject(payload));
                        
                        // If the payload has no "settings" object, settingsToSave is null and the
                        // indexing below throws; the outer catch turns that into a failure reply.
                        var settingsToSave = payload["settings"];
                        string saveSortRange = Convert.ToString(settingsToSave["sortRange"] ?? "");
                        string saveSortColumn = Convert.ToString(settingsToSave["sortColumn"] ?? "");
                        string saveSortType = Convert.ToString(settingsToSave["sortType"] ?? "number");
                        string saveSortOrder = Convert.ToString(settingsToSave["sortOrder"] ?? "ascending");
                        
                        LogHelper.Info($"设置参数: sortRange={saveSortRange}, sortColumn={saveSortColumn}, sortType={saveSortType}, sortOrder={saveSortOrder}");
                        
                        // The values are stored exactly as received, without validation. An
                        // unrecognized sortType is saved as it is and is only mapped to ByNumber
                        // when a sort runs. Save persists all four values so that the next
                        // LoadSettings returns them.
                        Settings.Default.btnRangeSortRange = saveSortRange;
                        Settings.Default.btnRangeSortColumn = saveSortColumn;
                        Settings.Default.btnRangeSortType = saveSortType;
                        Settings.Default.btnRangeSortOrder = saveSortOrder;
                        Settings.Default.Save();
                        
                        LogHelper.Info("范围排序设置保存成功");
                        return JToken.FromObject(new { success = true, message = "设置保存成功" });

                    default:
                        LogHelper.WriteLog($"未知操作: {action}");
                        // An unknown action is reported back with its name instead of being
                        // ignored.
                        return JToken.FromObject(new { success = false, message = $"未知操作: {action}" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理操作失败: {ex.Message}", ex);
                // The full exception goes to the log, while the page receives only its message
                // text.
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }
        #endregion
    }
}
