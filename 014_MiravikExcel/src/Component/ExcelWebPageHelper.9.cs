/*
 * Routes requests from the embedded web page for two features, a data sort and a row/column
 * transpose, by switching on an action string. Both handlers follow the same path. Selection
 * requests read the active Excel selection, reduced to its used visible cells, and send the
 * address back to the page. Execute requests check the payload fields and resolve the address to a
 * COM Range. They open an undo token, snapshot the cells that will be written, run the operation,
 * then commit or abort the token depending on the result. Every Range the handlers acquire for the
 * source area is released before the case ends.
 */
using Miravik.Common;
using Miravik.Excel.Component;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Model;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Excel.Component
{
    /// <summary>
    /// WebPage事件处理类
    /// </summary>
    public partial class ExcelWebPageHelper
    {

        /// <summary>
        /// 处理数据排序相关操作
        /// </summary>
        /// <param name="action">操作类型</param>
        /// <param name="payload">操作参数</param>
        /// <returns>操作结果</returns>
        private static async Task<JToken> HandleDataSortAction(string action, JObject payload, string id, Mix.WebViewUserControl form)
        {
            // The outer catch turns any exception that escapes the switch into a failed
            // "SortResponse" message, including a null payload dereferenced in ExecuteSort.
            // Because of this, the page gets a reply instead of the awaited task faulting.
            try
            {
                switch (action)
                {
                    // The page sends this when it opens. Only a non-empty address is pushed back;
                    // a missing or unusable selection is silently ignored, so the form starts with
                    // no range filled in.
                    case "InitializeWithRange":
                        LogHelper.WriteLog("=== InitializeWithRange 开始处理 ===");
                        try
                        {
                            // The 100000L argument is the cell cap passed to the
                            // used-visible-range lookup. The same cap is used again for
                            // ExecuteSort below, so a selection accepted here is sized
                            // consistently with what the sort will accept.
                            string address = GetCurrentUsedVisibleSelectionAddress(ExcelHandler.Instance.xlApp, 100000L);
                            if (!string.IsNullOrEmpty(address))
                            {
                                LogHelper.Info($"初始化获取选区地址: {address}");
                                // 发送选区信息到前端
                                form.SendSafeMessage("RangeSelected", new { location = address });
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"初始化获取选区失败: {ex.Message}", ex);
                        }
                        break;

                    // Unlike InitializeWithRange, an explicit pick reports an empty address to the
                    // user through a NotifyMessage, so the button never appears to do nothing.
                    case "SelectRange":
                        LogHelper.WriteLog("=== SelectRange 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");
                        try
                        {
                            string address = GetCurrentUsedVisibleSelectionAddress(ExcelHandler.Instance.xlApp, 100000L);
                            if (string.IsNullOrEmpty(address))
                            {
                                LogHelper.Error("当前选择不是Range对象");
                                form.SendSafeMessage("NotifyMessage", new { message = "请先选择一个单元格范围" });
                                // This break leaves the switch, not the try, so the method still
                                // reaches the final return null.
                                break;
                            }

                            LogHelper.Info($"获取选区地址: {address}");
                            form.SendSafeMessage("RangeSelected", new { location = address });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"获取选区失败: {ex.Message}", ex);
                            form.SendSafeMessage("NotifyMessage", new { message = $"获取选区失败: {ex.Message}" });
                        }
                        break;

                    // Only the config actions return a value from their helper. Every other branch
                    // falls through to return null, and results reach the page through messages
                    // and dialogs instead.
                    case "LoadConfig":
                        return await HandleLoadDataSortConfig(payload, form);

                    case "SaveConfig":
                        return await HandleSaveDataSortConfig(payload, form);

                    case "ExecuteSort":
                        LogHelper.WriteLog("=== ExecuteSort 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");
                        // A missing key makes the indexer yield null, and the ?? "" turns that
                        // into an empty string. Each field then fails the IsNullOrEmpty checks
                        // below instead of throwing. The four checks run in order, so only the
                        // first missing field is reported.
                        string mergeRange = Convert.ToString(payload["mergeRange"] ?? "");
                        string sortCategory = Convert.ToString(payload["sortCategory"] ?? "");
                        string sortMethod = Convert.ToString(payload["sortMethod"] ?? "");
                        string sortOrder = Convert.ToString(payload["sortOrder"] ?? "");

                        LogHelper.Info($"参数解析: mergeRange={mergeRange}, sortCategory={sortCategory}, sortMethod={sortMethod}, sortOrder={sortOrder}");

                        // Validation failures in the sort path are shown only as a local InfoBox
                        // warning. No response message is sent to the page, unlike the transpose
                        // path.
                        if (string.IsNullOrEmpty(mergeRange))
                        {
                            LogHelper.Error("操作区域为空");
                            InfoBox.ShowWarning("请先选择操作区域");
                            break;
                        }
                        if (string.IsNullOrEmpty(sortCategory))
                        {
                            LogHelper.Error("排序种类为空");
                            InfoBox.ShowWarning("请选择排序种类");
                            break;
                        }
                        if (string.IsNullOrEmpty(sortMethod))
                        {
                            LogHelper.Error("排序方法为空");
                            InfoBox.ShowWarning("请选择排序方法");
                            break;
                        }
                        if (string.IsNullOrEmpty(sortOrder))
                        {
                            LogHelper.Error("排序顺序为空");
                            InfoBox.ShowWarning("请选择排序顺序");
                            break;
                        }

                        // Both ranges are declared outside the try so the finally block can
                        // release whichever of them was obtained. This holds even when a break
                        // inside the inner try or catch leaves the switch early.
                        Microsoft.Office.Interop.Excel.Range targetRange = null;
                        Microsoft.Office.Interop.Excel.Range usedRange = null;
                        try
                        {
                            try
                            {
                                // The address string from the page is resolved against the
                                // application. UsedVisibleRange then trims it to used, visible
                                // cells under the 100000-cell cap; a null result means nothing is
                                // left to sort.
                                targetRange = ExcelHandler.Instance.xlApp.Range[mergeRange, Type.Missing];
                                usedRange = ExcelCommon.UsedVisibleRange(targetRange, 100000L);
                                if (usedRange == null)
                                {
                                    InfoBox.ShowWarning("操作区域没有可处理的可见数据");
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"获取操作区域失败: {ex.Message}", ex);
                                InfoBox.ShowError($"无效的操作区域: {ex.Message}");
                                // Breaking here still runs the outer finally, so a targetRange
                                // obtained before the failure is released.
                                break;
                            }

                            // The sort works on a single rectangular block, so a multi-area range,
                            // such as one split by hidden rows, is refused before any undo history
                            // is opened.
                            if (HasMultipleAreas(usedRange))
                            {
                                InfoBox.ShowWarning("数据排序暂不支持不连续区域，请选择连续区域后再执行");
                                break;
                            }
                            // This second size check counts the cells of the trimmed range itself.
                            // It stops the sort before any snapshot is taken, so an oversized area
                            // neither changes cells nor leaves an undo entry.
                            if (GetRangeCellCount(usedRange) > 100000L)
                            {
                                InfoBox.ShowWarning("排序区域过大，已跳过数据排序");
                                break;
                            }

                            // 数据排序历史用于撤销整个排序操作，快照在批量写入前刷新，避免读取过期单元格数据。
                            string token = UnDoManager.Begin("IxmeZo");
                            // The token is also stored on UnDoManager's shared token field, so the
                            // undo manager holds it as the current operation while the sort runs.
                            UnDoManager.token = token;
                            // This flag separates a failure before the snapshot, where nothing was
                            // recorded and the token is simply aborted, from one after it, where
                            // the sort may have changed cells and the snapshot must be kept as an
                            // undo entry.
                            bool rollbackSnapshotCaptured = false;

                            try
                            {
                                // The snapshot covers usedRange because the sort rewrites cells in
                                // place, within the same area it reads.
                                SnapshotTargetRange(usedRange);
                                rollbackSnapshotCaptured = true;

                                // 执行排序操作
                                DataSortResult result = PerformDataSort(usedRange, sortCategory, sortMethod, sortOrder);

                                // The result picks one of four outcomes. Success with at least one
                                // processed cell commits a normal entry. Success with zero cells
                                // aborts, so an empty undo step is never recorded. Failure with
                                // cells already written, for example ProcessedCells = 12, commits
                                // a "未完成" entry so those 12 writes can be undone. Failure with
                                // zero cells aborts.
                                if (result.Success && result.ProcessedCells > 0)
                                {
                                    UnDoManager.Commit(token, "撤销 数据排序 操作");
                                }
                                else if (result.Success)
                                {
                                    UnDoManager.Abort(token);
                                }
                                else if (result.ProcessedCells > 0)
                                {
                                    UnDoManager.Commit(token, "撤销 未完成的数据排序 操作");
                                }
                                else
                                {
                                    UnDoManager.Abort(token);
                                }

                                LogHelper.Info($"数据排序完成，结果: {JsonConvert.SerializeObject(result)}");

                                // 显示结果
                                if (result.Success)
                                {
                                    // The result message is shown locally in either case. The sort
                                    // path sends nothing back to the page on completion.
                                    InfoBox.ShowInfo(result.Message);
                                }
                                else
                                {
                                    InfoBox.ShowError(result.Message);
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception thrown after SnapshotTargetRange may leave the area
                                // partly rewritten, so the snapshot is committed as an undo entry
                                // for the unfinished sort. An exception before the snapshot aborts
                                // the token, since no cells were touched.
                                if (rollbackSnapshotCaptured)
                                {
                                    UnDoManager.Commit(token, "撤销 未完成的数据排序 操作");
                                }
                                else
                                {
                                    UnDoManager.Abort(token);
                                }
                                LogHelper.Error($"数据排序失败: {ex.Message}", ex);
                                InfoBox.ShowError($"数据排序失败: {ex.Message}");
                            }
                        }
                        finally
                        {
                            // The two ranges are released in the reverse order of how they were
                            // obtained. This finally runs on every exit from the inner try,
                            // including the early breaks above.
                            if (usedRange != null)
                            {
                                ReleaseComObject(usedRange);
                            }
                            if (targetRange != null)
                            {
                                ReleaseComObject(targetRange);
                            }
                        }
                        break;

                    // Unknown actions are only logged, and the method returns null to the caller.
                    default:
                        LogHelper.WriteLog($"未知的数据排序操作请求: {action}");
                        break;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"数据排序操作失败: {ex.Message}", ex);
                form.SendSafeMessage("SortResponse", new { success = false, message = ex.Message });
            }

            // Every non-config action ends here with null, including the failure paths handled by
            // the outer catch.
            return null;
        }

        /// <summary>
        /// 处理行列转置相关操作
        /// </summary>
        /// <param name="action">操作类型</param>
        /// <param name="payload">操作参数</param>
        /// <param name="form">表单实例</param>
        /// <returns>操作结果</returns>
        private static async Task<JToken> HandleRowColumnChangeAction(string action, JObject payload, string id, Mix.WebViewUserControl form)
        {
            // The transpose handler mirrors the sort handler but differs in three ways. It reports
            // every outcome of ExecuteTranspose to the page as a "TransposeResponse". It asks for
            // an output start cell. It snapshots the output area instead of the source.
            try
            {
                switch (action)
                {
                    // The config actions come first here, but since each case is matched by its
                    // string, the order has no effect on dispatch.
                    case "LoadConfig":
                        return await HandleLoadRowColumnChangeConfig(payload, form);

                    case "SaveConfig":
                        return await HandleSaveRowColumnChangeConfig(payload, form);

                    case "InitializeWithRange":
                        LogHelper.WriteLog("=== RowColumnChange InitializeWithRange 开始处理 ===");
                        try
                        {
                            // Unlike the sort handler, this case sends InitializeWithRange even
                            // when the address is empty. The page therefore always receives the
                            // default transposeType and preserveOption values, along with a
                            // location that may be empty.
                            string address = GetCurrentUsedVisibleSelectionAddress(ExcelHandler.Instance.xlApp, 100000L);
                            if (!string.IsNullOrEmpty(address))
                            {
                                LogHelper.Info($"初始化获取选区地址: {address}");
                            }

                            // 发送InitializeWithRange消息给前端
                            form.SendSafeMessage("InitializeWithRange", new
                            {
                                location = address,
                                transposeType = "行列转置",
                                preserveOption = "仅保留数值"
                            });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"初始化获取选区失败: {ex.Message}", ex);
                        }
                        break;

                    case "SelectRange":
                        LogHelper.WriteLog("=== RowColumnChange SelectRange 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");
                        try
                        {
                            string address = GetCurrentUsedVisibleSelectionAddress(ExcelHandler.Instance.xlApp, 100000L);
                            if (string.IsNullOrEmpty(address))
                            {
                                LogHelper.Error("当前选择不是Range对象");
                                form.SendSafeMessage("NotifyMessage", new { message = "请先选择一个单元格范围" });
                                break;
                            }

                            LogHelper.Info($"获取选区地址: {address}");
                            form.SendSafeMessage("RangeSelected", new { location = address });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"获取选区失败: {ex.Message}", ex);
                            form.SendSafeMessage("NotifyMessage", new { message = $"获取选区失败: {ex.Message}" });
                        }
                        break;

                    // Each early exit in this case shows an InfoBox and also sends a failed
                    // TransposeResponse, so the page can clear any pending state.
                    case "ExecuteTranspose":
                        LogHelper.WriteLog("=== RowColumnChange ExecuteTranspose 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");
                        // A missing key becomes an empty string through ?? "", and the three
                        // checks below then report the first absent field and stop.
                        string mergeRange = Convert.ToString(payload["mergeRange"] ?? "");
                        string transposeType = Convert.ToString(payload["transposeType"] ?? "");
                        string preserveOption = Convert.ToString(payload["preserveOption"] ?? "");

                        LogHelper.Info($"参数解析: mergeRange={mergeRange}, transposeType={transposeType}, preserveOption={preserveOption}");

                        if (string.IsNullOrEmpty(mergeRange))
                        {
                            LogHelper.Error("操作区域为空");
                            InfoBox.ShowWarning("请先选择待转置区域");
                            form.SendSafeMessage("TransposeResponse", new { success = false, message = "请先选择待转置区域" });
                            break;
                        }
                        if (string.IsNullOrEmpty(transposeType))
                        {
                            LogHelper.Error("转置种类为空");
                            InfoBox.ShowWarning("请选择转置种类");
                            form.SendSafeMessage("TransposeResponse", new { success = false, message = "请选择转置种类" });
                            break;
                        }
                        if (string.IsNullOrEmpty(preserveOption))
                        {
                            LogHelper.Error("保留选项为空");
                            InfoBox.ShowWarning("请选择保留选项");
                            form.SendSafeMessage("TransposeResponse", new { success = false, message = "请选择保留选项" });
                            break;
                        }

                        // These ranges are declared before two separate try blocks. Only the
                        // second try has a finally, so the first block must release its ranges by
                        // hand on every early break.
                        Microsoft.Office.Interop.Excel.Range targetRange = null;
                        Microsoft.Office.Interop.Excel.Range usedRange = null;
                        Microsoft.Office.Interop.Excel.Range transposeOutputRange = null;
                        // A null token marks that there is no open undo history. It is set back to
                        // null right after each commit or abort, so the catch below never closes
                        // the same token twice.
                        string token = null;
                        bool transposeRollbackSnapshotCaptured = false;
                        try
                        {
                            targetRange = ExcelHandler.Instance.xlApp.Range[mergeRange, Type.Missing];
                            usedRange = ExcelCommon.UsedVisibleRange(targetRange, 100000L);
                            if (usedRange == null)
                            {
                                InfoBox.ShowWarning("待转置区域没有可处理的可见数据");
                                form.SendSafeMessage("TransposeResponse", new { success = false, message = "待转置区域没有可处理的可见数据" });
                                // This release is needed because the finally that frees ranges
                                // belongs to the later try block, which has not been entered yet.
                                if (targetRange != null)
                                {
                                    ReleaseComObject(targetRange);
                                    targetRange = null;
                                }
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"获取操作区域失败: {ex.Message}", ex);
                            InfoBox.ShowError($"无效的操作区域: {ex.Message}");
                            form.SendSafeMessage("TransposeResponse", new { success = false, message = $"无效的操作区域: {ex.Message}" });
                            // After a failed address lookup, either range may or may not have been
                            // obtained. Each is released if present and nulled, so nothing later
                            // touches a released object.
                            if (usedRange != null)
                            {
                                ReleaseComObject(usedRange);
                                usedRange = null;
                            }
                            if (targetRange != null)
                            {
                                ReleaseComObject(targetRange);
                                targetRange = null;
                            }
                            break;
                        }

                        try
                        {
                            // 获取转置输出区域
                            string outputStartCell = GetTransposeStartCell();
                            // An empty start cell means the user cancelled the prompt. The case
                            // ends with an "操作已取消" response, and no undo token is opened.
                            if (string.IsNullOrEmpty(outputStartCell))
                            {
                                LogHelper.Info("用户取消了转置操作");
                                form.SendSafeMessage("TransposeResponse", new { success = false, message = "操作已取消" });
                                break;
                            }

                            LogHelper.Info($"用户选择的起始位置: {outputStartCell}");

                            // The output area is computed from the source size, the transpose type
                            // and the chosen start cell before any history is opened. A null
                            // result stops the operation with no cells changed.
                            transposeOutputRange = GetTransposeOutputRange(usedRange, transposeType, outputStartCell);
                            if (transposeOutputRange == null)
                            {
                                InfoBox.ShowWarning("无法确定转置后的输出区域");
                                form.SendSafeMessage("TransposeResponse", new { success = false, message = "无法确定转置后的输出区域" });
                                break;
                            }

                            // 将转置历史命令加入历史记录管理，以便后续撤销（使用输出范围以保证撤销记录完整）
                            token = UnDoManager.Begin("IxmeZo");
                            // The token is also stored on UnDoManager's shared token field, as in
                            // the sort path.
                            UnDoManager.token = token;
                            // The snapshot covers transposeOutputRange rather than usedRange,
                            // because the transposed values are written at the chosen start cell.
                            // Undo must restore the cells that were overwritten there.
                            SnapshotTargetRange(transposeOutputRange);
                            transposeRollbackSnapshotCaptured = true;

                            // 执行转置操作
                            TransposeResult result = PerformTranspose(usedRange, transposeType, preserveOption, outputStartCell);

                            // The same four-way rule as the sort is applied. Success with cells
                            // written commits. Success with zero cells aborts. Failure with cells
                            // written commits an unfinished entry. Failure with zero cells aborts.
                            // In every branch, token is cleared afterward.
                            if (result.Success && result.ProcessedCells > 0)
                            {
                                UnDoManager.Commit(token, "撤销 行列转置 操作");
                                token = null;
                            }
                            else if (result.Success)
                            {
                                UnDoManager.Abort(token);
                                token = null;
                            }
                            else if (result.ProcessedCells > 0)
                            {
                                UnDoManager.Commit(token, "撤销 未完成的行列转置 操作");
                                token = null;
                            }
                            else
                            {
                                UnDoManager.Abort(token);
                                token = null;
                            }

                            LogHelper.Info($"行列转置完成，结果: {JsonConvert.SerializeObject(result)}");

                            // 显示结果
                            if (result.Success)
                            {
                                // The InfoBox and the TransposeResponse below report the same
                                // Success and Message. The response also carries ProcessedCells as
                                // transposeCount.
                                InfoBox.ShowInfo(result.Message);
                            }
                            else
                            {
                                InfoBox.ShowError(result.Message);
                            }

                            // 发送成功响应
                            form.SendSafeMessage("TransposeResponse", new { success = result.Success, message = result.Message, transposeCount = result.ProcessedCells });
                        }
                        catch (Exception ex)
                        {
                            // A non-empty token means the exception came while history was still
                            // open. If the output snapshot had been taken, it is committed as an
                            // unfinished transpose so any partial writes can be undone; otherwise
                            // the token is aborted. If the token is already null, it was closed
                            // before the exception and is left alone.
                            if (!string.IsNullOrEmpty(token))
                            {
                                if (transposeRollbackSnapshotCaptured)
                                {
                                    UnDoManager.Commit(token, "撤销 未完成的行列转置 操作");
                                }
                                else
                                {
                                    UnDoManager.Abort(token);
                                }
                            }
                            LogHelper.Error($"行列转置失败: {ex.Message}", ex);
                            InfoBox.ShowError($"行列转置失败: {ex.Message}");
                            form.SendSafeMessage("TransposeResponse", new { success = false, message = $"行列转置失败: {ex.Message}" });
                        }
                        finally
                        {
                            // This finally releases the source ranges on every exit from the
                            // second try, including the cancel and null-output breaks.
                            if (usedRange != null)
                            {
                                ReleaseComObject(usedRange);
                            }
                            if (targetRange != null)
                            {
                                ReleaseComObject(targetRange);
                            }
                        }
                        break;

                    default:
                        LogHelper.WriteLog($"未知的行列转置操作请求: {action}");
                        break;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"行列转置操作失败: {ex.Message}", ex);
                // Exceptions that escape the switch, such as one from a null payload, are reported
                // as a failed TransposeResponse, so the page is not left waiting.
                form.SendSafeMessage("TransposeResponse", new { success = false, message = ex.Message });
            }

            // Only the config actions return their helper's result; everything else returns null.
            return null;
        }
    }
}
