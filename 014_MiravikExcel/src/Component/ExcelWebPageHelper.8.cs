/*
 * Handles requests from the web page for three Excel tools: merging worksheets by a chosen header
 * row, rounding the numbers in the current selection, and clearing styles or content from cells.
 * Each tool has one shared handler that switches on the action string. Small wrappers marked with
 * TagHelp forward their requests to it. Before any tool writes to the workbook, it opens an
 * UnDoManager session with Begin and stores the token in UnDoManager.token. It then snapshots what
 * it will change, and either commits or aborts once the outcome is known, so partial writes can
 * still be undone. The merge and clear handlers reply through form.SendSafeMessage, while the
 * number handler returns its reply as a JToken.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Excel.RangeEngine;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Interop.Excel;
using Miravik.Excel.Properties;
using Exception = System.Exception;

namespace Miravik.Excel.Component
{
    public partial class ExcelWebPageHelper
    {
        #region 合并工作表plus
        /// <summary>
        /// Both merge wrappers pass the action string through unchanged, so each PostAction value
        /// must equal a case label in MergeWorksheetsPlus's switch.
        /// </summary>
        [TagHelp(PostAction = "SelectHeaderRange", ChinaName = "选择表头区域", Channel = WebChannel.Excel)]
        private static Task<JToken> SelectHeaderRange(string action, JObject payload, string id)
        {
            return MergeWorksheetsPlus(action, payload, id);
        }

        [TagHelp(PostAction = "StartMerge", ChinaName = "开始合并", Channel = WebChannel.Excel)]
        private static Task<JToken> StartMerge(string action, JObject payload, string id)
        {
            return MergeWorksheetsPlus(action, payload, id);
        }

        /// <summary>
        /// The two known actions send their result to the page with form.SendSafeMessage under the
        /// action's name, then fall through to return null. Only unknown actions and caught
        /// exceptions produce a returned JToken, so a null return means the reply has already been
        /// sent.
        /// </summary>
        private static async Task<JToken> MergeWorksheetsPlus(string action, JObject payload, string id)
        {
            try
            {
                switch (action)
                {
                    case "SelectHeaderRange":
                        Range targetRange = null;
                        LogHelper.WriteLog("=== SelectHeaderRange 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");
                        // A null result means there is no usable cell range, so the page gets a
                        // failure reply and nothing else runs.
                        targetRange = GetCurrentUsedSelectionScope(ExcelHandler.Instance.xlApp);
                        if (targetRange == null)
                        {
                            LogHelper.Error("当前选择不是Range对象");
                            form.SendSafeMessage("SelectHeaderRange", new { success = false, message = "请先选择一个单元格范围" });
                            break;
                        }

                        LogHelper.Info($"选中范围: {targetRange.get_Address(System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing)}");
                        // An empty or null header array is treated as failure. The reply asks for
                        // a single-row selection.
                        var headerData = MergeWorksheetsByHeader.GetHeaderDataFromSelection(ExcelHandler.Instance.xlApp, targetRange);
                        if (headerData == null || headerData.Length == 0)
                        {
                            LogHelper.Error("获取表头数据失败");
                            form.SendSafeMessage("SelectHeaderRange", new { success = false, message = "获取表头数据失败，请确保选择的是单行区域" });
                            break;
                        }

                        LogHelper.Info($"成功获取表头数据，数量: {headerData.Length}");
                        // The A1 address sent here can come back from the page as headerRange in a
                        // later StartMerge request.
                        form.SendSafeMessage("SelectHeaderRange", new
                        {
                            success = true,
                            range = targetRange.get_Address(System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing),
                            headers = headerData,
                            message = "表头数据获取成功"
                        });
                        break;
                    case "StartMerge":
                        Range headerRange = null;
                        LogHelper.WriteLog("=== StartMerge 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");
                        // A missing headerRange key gives an empty string through the ?? fallback,
                        // so the IsNullOrEmpty check below catches it. A null payload throws and
                        // ends in the outer catch.
                        var rangeAddress = Convert.ToString(payload["headerRange"] ?? "");
                        var headerColumns = payload["headerColumns"];
                        LogHelper.Info($"参数解析: headerRange='{rangeAddress}', headerColumns={JsonConvert.SerializeObject(headerColumns)}");
                        if (string.IsNullOrEmpty(rangeAddress))
                        {
                            LogHelper.Error("表头区域为空");
                            form.SendSafeMessage("StartMerge", new
                            {
                                success = false,
                                message = "表头区域不能为空"
                            });
                            break;
                        }

                        //// 从地址获取Range对象
                        headerRange = ExcelRangeHelper.GetRangeFromAddress(ExcelHandler.Instance.xlApp, rangeAddress);
                        // A null range means the address could not be resolved. The reply reuses
                        // the message that asks for a cell range.
                        if (headerRange == null)
                        {
                            LogHelper.Error("当前选择不是Range对象");
                            form.SendSafeMessage("StartMerge", new { success = false, message = "请先选择一个单元格范围" });
                            break;
                        }

                        // The header values are read again from the sheet at that address. The
                        // page's headerColumns value is only written to the log and never passed
                        // to the merge.
                        var headerData1 = MergeWorksheetsByHeader.GetHeaderDataFromSelection(ExcelHandler.Instance.xlApp, headerRange);
                        if (headerData1 == null || headerData1.Length == 0)
                        {
                            LogHelper.Error("获取表头数据失败");
                            form.SendSafeMessage("StartMerge", new
                            {
                                success = false,
                                message = "获取表头数据失败"
                            });
                            break;
                        }

                        LogHelper.Info("开始调用MergeAllWorksheets进行合并");
                        var app = ExcelHandler.Instance.xlApp;
                        // The undo session opens before any sheet is changed, so the snapshots
                        // below describe the workbook as it was before merging.
                        string token = UnDoManager.Begin("IxmeZo");
                        UnDoManager.token = token;
                        try
                        {
                            // The worksheet collection is snapshotted first so that undo can deal
                            // with sheets the merge adds or changes.
                            UnDoManager.SnapshotWorksheetCollection(token, false);
                            Sheets sheets = null;
                            sheets = (app.ActiveWorkbook as Workbook)?.Worksheets;
                            if (sheets != null)
                            {
                                var count = sheets.Count;
                                // Excel COM collections are 1-based, so the loop runs from 1 to
                                // Count inclusive.
                                for (int i = 1; i <= count; i++)
                                {
                                    var sheet = sheets[i] as Worksheet;
                                    if (sheet != null)
                                    {
                                        Range usedRange = null;
                                        // Only a sheet named 合并结果 (case-insensitive) gets a cell
                                        // snapshot. The loop stops at the first match, so in a
                                        // workbook with Sheet1, Sheet2 and 合并结果 only the used
                                        // range of 合并结果 is captured, with exact restore required.
                                        if (string.Equals(sheet.Name, "合并结果", StringComparison.OrdinalIgnoreCase))
                                        {
                                            usedRange = sheet.UsedRange;
                                            UnDoManager.SnapshotRange(token, sheet.Name, usedRange, UnDoOperationType.SelectedRange,
                                                                      requireExactRestore: true);
                                            break;
                                        }
                                    }
                                }
                            }
                            // The commit label depends on Success == true, so a null result or a
                            // false Success is labelled as an unfinished merge. The session is
                            // committed either way, so whatever was written can be undone.
                            var mergeResult = MergeWorksheetsByHeader.MergeAllWorksheets(app, headerData1);
                            UnDoManager.Commit(token, mergeResult?.Success == true ? "撤销 合并工作表Plus 操作" : "撤销 未完成的合并工作表Plus 操作");
                            LogHelper.Info($"MergeAllWorksheets完成，结果: {JsonConvert.SerializeObject(mergeResult)}");
                            form.SendSafeMessage("StartMerge", new
                            {
                                success = mergeResult?.Success ?? false,
                                message = mergeResult?.Message ?? "合并未返回结果"
                            });
                        }
                        catch
                        {
                            // If the merge throws, the session is still committed so partial
                            // writes stay undoable. The rethrow reaches the outer catch, which
                            // returns an error JToken instead of sending a page message.
                            UnDoManager.Commit(token, "撤销 未完成的合并工作表Plus 操作");
                            throw;
                        }
                       
                        break;
                    default:
                        LogHelper.WriteLog($"未知的合并工作表plus操作请求: {action}");
                        return JToken.FromObject(new { success = false, message = $"未知的操作请求: {action}" });
                }
            }
            catch (Exception ex)
            {
                // Exceptions from either branch end here. The error returns to the caller as a
                // JToken with the exception message.
                LogHelper.Error($"合并工作表plus操作失败: {ex.Message}", ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }

            return null;
        }

        #endregion

        #region 数字处理
        /// <summary>
        /// Builds the rounding settings from a base JObject, overlaid with the JSON saved in the
        /// btnRoundingIncludeFormula setting. When nothing is saved, or the saved JSON cannot be
        /// parsed, the base is returned as it was.
        /// </summary>
        private static JObject BuildFullSettingsJObject()
        {
            var all = JObject.FromObject(p);
            try
            {
                string savedJson = Settings.Default.btnRoundingIncludeFormula ?? "";
                if (string.IsNullOrWhiteSpace(savedJson))
                {
                    return all;
                }

                // With these merge settings, saved values replace base values, arrays are replaced
                // whole, and saved nulls are skipped. For example, base {decimalPlaces:2,
                // includeFormula:true} merged with saved {decimalPlaces:4, includeFormula:null}
                // gives {decimalPlaces:4, includeFormula:true}.
                JObject saved = JObject.Parse(savedJson);
                all.Merge(saved, new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Replace,
                    MergeNullValueHandling = MergeNullValueHandling.Ignore
                });
                return all;
            }
            catch (Exception ex)
            {
                // JObject.Parse throws before Merge runs, so on a parse error the returned object
                // holds only the base values.
                LogHelper.Error("读取/解析 btnRoundingIncludeFormula(JSON) 失败: " + ex.Message, ex);
                return all;
            }
        }

        /// <summary>
        /// LoadConfig is handled by the same method as ProcessNumbers, so it goes through the same
        /// selection checks before its switch case.
        /// </summary>
        [TagHelp(PostAction = "LoadConfig", ChinaName = "加载配置", Channel = WebChannel.Excel)]
        private static Task<JToken> LoadConfig(string action, JObject payload, string id)
        {
            return ProcessNumbersAsync(action, payload, id);
        }

        [TagHelp(PostAction = "ProcessNumbers", ChinaName = "处理数字", Channel = WebChannel.Excel)]
        private static async Task<JToken> ProcessNumbersAsync(string action, JObject payload, string id)
        {
            // The two flags tell the catch block what state the undo session is in. If it is open
            // but nothing was written, it is aborted. If processing has started, it is committed
            // so partial changes can be undone.
            Range targetRange = null;
            Range processingRange = null;
            bool processingTransactionOpen = false;
            bool processingExecutionStarted = false;
            string transactionToken = null;
            try
            {
                // The as-cast gives null when the selection is not cells, for example a shape or
                // chart.
                targetRange = ExcelHandler.Instance.xlApp.Selection as Range;  
                if (targetRange == null)
                {
                    LogHelper.Error("当前选择不是Range对象");
                    return JToken.FromObject(new { success = false, message = "请先选择一个单元格范围" });
                }

                // A null result is read as "no visible cells", as after filtering or hiding rows.
                // The 100000 argument matches the cell limit checked next.
                processingRange = ExcelCommon.UsedVisibleRange(targetRange, 100000);
                if (processingRange == null)
                {
                    LogHelper.Info($"选中范围无可见单元格: {targetRange.get_Address(System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing)}");
                    return JToken.FromObject(new { success = false, message = "选中范围内没有可见单元格，请检查筛选/隐藏状态" });
                }

                // Oversized areas are refused before any undo session opens. For example, 400 rows
                // by 300 columns is 120000 cells, which is over the limit and gets skipped.
                if (GetRangeCellCount(processingRange) > 100000)
                {
                    return JToken.FromObject(new { success = false, message = "目标区域过大，已跳过四舍五入处理" });
                }

                LogHelper.Info($"选中范围: {targetRange.get_Address(System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing)}, 可见范围: {processingRange.get_Address(System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing)}");
                // Every action, including LoadConfig and CancelProcessing, reaches this switch
                // only after the selection checks above have passed.
                switch (action)
                {
                    case "LoadConfig":
                        JObject all = BuildFullSettingsJObject();
                        // processingType is passed through without checks. A missing key gives a
                        // null token, which Convert.ToString turns into an empty string.
                        string processingType = Convert.ToString(all["processingType"]);
                        // Decimal places are read with the same ReadBoundedInt bounds that
                        // ProcessNumbers uses, so saved and requested values share limits.
                        int decimalPlaces = ReadBoundedInt(all, "decimalPlaces", 2, 0, MAX_DECIMAL_PLACES);
                        bool includeFormula = ReadBool(all, "includeFormula", true);
                        return JToken.FromObject(new
                        {
                            success = true,
                            config = new
                            {
                                processingType = processingType,
                                decimalPlaces = decimalPlaces,
                                includeFormula = includeFormula
                            },
                            message = "配置加载成功"
                        });

                    case "ProcessNumbers":
                        var stopwatch = Stopwatch.StartNew();
                        // The request sends the processing type under the key "type", not
                        // "processingType" as in the saved settings.
                        string processingType1 = Convert.ToString(payload["type"] ?? "");
                        int decimalPlaces1 = ReadBoundedInt(payload, "decimalPlaces", 2, 0, MAX_DECIMAL_PLACES);
                        bool includeFormula1 = ReadBool(payload, "includeFormula", true);
                        bool keepEdit1 = false;
                        // An empty type is rejected before Begin, so there is no session to close
                        // on this path.
                        if (string.IsNullOrEmpty(processingType1))
                        {
                            InfoBox.ShowWarning("处理类型不能为空");
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = "处理类型不能为空"
                            });
                        }
                        transactionToken = UnDoManager.Begin("IxmeZo");
                        UnDoManager.token = transactionToken;
                        processingTransactionOpen = true;
                        var phaseWatch = Stopwatch.StartNew();
                        Worksheet processingWorksheet = null;
                        // The snapshot is taken of the worksheet that owns the visible processing
                        // range, not the active sheet.
                        processingWorksheet = processingRange.Worksheet;
                        if (processingWorksheet == null)
                            throw new InvalidOperationException("无法获取当前工作表，请重新选择单元格后重试。");
                        // The lite snapshot is taken without requiring exact restore, so
                        // CanRestoreExactly checks it afterwards and blocks the write if undo
                        // could not fully roll it back.
                        UnDoManager.SnapshotRangeLite(transactionToken, processingWorksheet.Name,
                            processingRange, UnDoOperationType.SelectedRange, requireExactRestore: false);
                        if (!UnDoManager.CanRestoreExactly(transactionToken, out string rollbackFailureReason))
                        {
                            // The session is aborted and both state fields are cleared before
                            // throwing, so the catch block does not try to close the same token
                            // again.
                            UnDoManager.Abort(transactionToken);
                            processingTransactionOpen = false;
                            transactionToken = null;
                            throw new InvalidOperationException($"无法创建完整撤销快照：{rollbackFailureReason}");
                        }
                        var snapshotTime = phaseWatch.ElapsedMilliseconds;
                        phaseWatch.Restart();
                        UpdateProcessingFeedback(processingType1, decimalPlaces1, includeFormula1);
                        var feedbackTime = phaseWatch.ElapsedMilliseconds;
                        phaseWatch.Restart();
                        // This flag is set just before the first write. From here on, a failure
                        // commits the partial result instead of aborting it.
                        processingExecutionStarted = true;
                        NumberProcessor.ProcessNumbers(ExcelHandler.Instance.xlApp, processingRange, processingType1, decimalPlaces1, keepEdit1, includeFormula1);
                        var processTime = phaseWatch.ElapsedMilliseconds;
                        phaseWatch.Restart();
                        // After Commit the token is cleared, so an exception from the info box
                        // below leaves the finished session alone.
                        UnDoManager.Commit(transactionToken, "撤销 四舍五入 操作");
                        processingTransactionOpen = false;
                        transactionToken = null;
                        var commitTime = phaseWatch.ElapsedMilliseconds;
                        stopwatch.Stop();
                        InfoBox.ShowInfo("处理完成");
                        return JToken.FromObject(new
                        {
                            success = true,
                            message = "处理完成"
                        });

                    // Cancel shows a notice and disposes the form. The reply is still returned to
                    // the caller as a JToken.
                    case "CancelProcessing":
                        InfoBox.ShowInfo("已取消");
                        // 关闭窗体
                        form.Dispose();
                        return JToken.FromObject(new
                        {
                            success = true,
                            message = "已取消数字处理操作"
                        });

                    default:
                        LogHelper.WriteLog($"未知的数字处理操作请求: {action}");
                        return JToken.FromObject(new { success = false, message = $"未知的操作请求: {action}" });
                }
            }
            catch (Exception ex)
            {
                // The session is closed only if it is still open with a token. A failure while
                // closing is logged and not rethrown, so the original error still reaches the
                // caller.
                if (processingTransactionOpen && !string.IsNullOrEmpty(transactionToken))
                {
                    try
                    {
                        if (processingExecutionStarted)
                            UnDoManager.Commit(transactionToken, "撤销 未完成的四舍五入 操作");
                        else
                            UnDoManager.Abort(transactionToken);
                        processingTransactionOpen = false;
                        transactionToken = null;
                    }
                    catch (Exception closeEx)
                    {
                        LogHelper.Error($"四舍五入异常收尾撤销会话失败: {closeEx.Message}", closeEx);
                    }
                }
                LogHelper.Error($"数字处理操作失败: {ex.Message}", ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
            finally
            {
                // The finally block runs on every exit once processingRange is set, including the
                // early returns for oversized areas and LoadConfig, so that COM reference is
                // always released.
                if (processingRange != null)
                {
                    ReleaseComObject(processingRange);
                }
            }
        }


        #endregion

        #region 表格清洗

        /// <summary>
        /// The clear tool is registered under PostAction ExecuteClear. Its result goes to the page
        /// as a ClearResponse message, and the method then returns null.
        /// </summary>
        [TagHelp(PostAction = "ExecuteClear", ChinaName = "执行清理", Channel = WebChannel.Excel)]
        private static async Task<JToken> TableStyleClearAnalysis(string action, JObject payload, string id)
        {
            try
            {
                LogHelper.WriteLog($"=== TableStyleClear {action} 开始处理 ===");
                LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                switch (action)
                {
                    case "ExecuteClear":
                        // When no range key is sent, the clear targets "current".
                        string rangeType = Convert.ToString(payload["range"] ?? "current");
                        var options = payload["options"];
                        LogHelper.Info($"参数解析: range={rangeType}, options={JsonConvert.SerializeObject(options)}");

                        if (options == null)
                        {
                            LogHelper.Error("清理选项为空");
                            form.SendSafeMessage("ClearResponse", new { success = false, message = "清理选项不能为空" });
                            break;
                        }

                        // Each option that is missing from the request reads as false, so only
                        // options the page turns on are applied.
                        var styleClearOptions = new StyleClearOptions
                        {
                            RemoveFormulas = ReadBool(options, "removeFormulas", false),
                            RemoveComments = ReadBool(options, "removeComments", false),
                            RemoveRangeColor = ReadBool(options, "removeRangeColor", false),
                            RemoveTextColor = ReadBool(options, "removeTextColor", false),
                            RemoveFormatting = ReadBool(options, "removeFormatting", false),
                            TextToNumber = ReadBool(options, "textToNumber", false),
                            RemoveEnter = ReadBool(options, "removeEnter", false)
                        };
                        LogHelper.Info($"清理选项解析完成: {JsonConvert.SerializeObject(styleClearOptions)}");
                        // When no option is enabled, the reply is a success, and no undo session
                        // opens because nothing will be written.
                        if (!HasStyleClearOperation(styleClearOptions))
                        {
                            form.SendSafeMessage("ClearResponse", new { success = true, message = "未选择需要清理的内容" });
                            break;
                        }
                        // The session opens before ExecuteStyleClear so its snapshots come before
                        // any change to the cells.
                        string token = UnDoManager.Begin("IxmeZo");
                        UnDoManager.token = token;
                        var result = ExecuteStyleClear(rangeType, styleClearOptions);
                        LogHelper.Info($"样式清理完成，结果: {JsonConvert.SerializeObject(result)}");

                        // The page is told the result before the session is committed or aborted.
                        form.SendSafeMessage("ClearResponse", new
                        {
                            success = result.Success,
                            message = result.Message
                        });
                        // Commit or abort follows from the outcome. Success with 5 processed cells
                        // commits normally, and success with 0 aborts. A failure that may have
                        // written, or that processed any cells, commits as unfinished, and any
                        // other failure aborts.
                        if (result.Success && result.ProcessedCells > 0)
                        {
                            UnDoManager.Commit(token, "撤销 表格清洗 操作");
                        }
                        else if (result.Success)
                        {
                            UnDoManager.Abort(token);
                        }
                        else if (result.MayHaveWritten || result.ProcessedCells > 0)
                        {
                            UnDoManager.Commit(token, "撤销 未完成的表格清洗 操作");
                        }
                        else
                        {
                            UnDoManager.Abort(token);
                        }
                        break;

                    default:
                        LogHelper.WriteLog($"未知的样式清理操作请求: {action}");
                        return JToken.FromObject(new { success = false, message = $"未知的操作请求: {action}" });
                }
            }
            catch (Exception ex)
            {
                // Errors are both sent as a ClearResponse message and returned as a JToken, so the
                // page and the caller each get the failure.
                LogHelper.Error($"样式清理操作失败: {ex.Message}", ex);
                form.SendSafeMessage("ClearResponse", new { success = false, message = ex.Message });
                return JToken.FromObject(new { success = false, message = ex.Message });
            }

            return null;
        }


        #endregion
    }
}
