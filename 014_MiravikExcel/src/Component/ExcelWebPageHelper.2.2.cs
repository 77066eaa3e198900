/*
 * Handles a group of requests from the hosted web page: undo and apply for the number-precision
 * tool, fixed replies for row adding and deleting, and loading and saving of the data-sort and
 * row/column-transpose settings. Each handler takes the hosting WebView control and a loosely
 * typed payload, catches its own exceptions and returns a JSON result. Several handlers also push
 * that result to the page through SendSafeMessage on a named channel. Apply wraps its cell changes
 * in an UnDoManager transaction, while Cancel reverses through Excel's own undo first. No handler
 * awaits anything, so each one completes synchronously.
 */
using System;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Miravik.Common;
using FormsCtrl = Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Color = System.Drawing.Color;
using Newtonsoft.Json.Linq;
using Miravik.Mix.Common;
using Excel = Microsoft.Office.Interop.Excel;
using Miravik.Model;
using System.Runtime.CompilerServices;
namespace Miravik.Excel.Component
{
    /// <summary>
    /// ExcelWebPage 辅助逻辑。
    /// </summary>
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// 执行 Cancel 请求。
        /// </summary>
        /// <param name="form">参与处理的宿主 WebView 表单。</param>
        /// <param name="payload">从前端传入的请求数据对象。</param>
        /// <returns>返回异步响应结果。</returns>
        public static async Task<JToken> Cancel(Miravik.Mix.WebViewUserControl form, dynamic? payload)
        {
                // This outer handler only sees errors raised after the two undo attempts, such as
                // while sending the reply; that path returns failure without sending
                // ApplyResponse.
                try
                {
                    // 1) 优先：撤销 Excel 操作
                    bool excelOk = false;
                    try
                    {
                        // Undoes the last action through the running Excel application; an
                        // exception here is logged and triggers the fallback below rather than
                        // ending the request.
                        ExcelHandler.Instance.xlApp.Undo();
                        excelOk = true;
                    }
                    catch (Exception ex)
                    {
                        Miravik.Common.LogHelper.Error($"Excel 撤销数值精度失败: {ex.Message}", ex);
                    }

                    // 2) 如果 Excel 撤销失败, 回退到数值精度的撤销
                    if (!excelOk)
                    {
                        try
                        {
                            // The fallback is the tool's own reversal of the number-precision
                            // change, and it runs only when Excel's undo threw.
                            ExcelWebPageHelper.NumberToDecimalCancel();
                            excelOk = true;
                        }
                        catch (Exception ex)
                        {
                            Miravik.Common.LogHelper.Error($"公式撤销数值精度失败: {ex.Message}", ex);
                        }
                    }

                    // Success false is reported here only when both attempts failed; the message
                    // points the user at the selection or the undo state.
                    var result = excelOk
                        ? new { success = true, message = "已撤销" }
                        : new { success = false, message = "撤销失败，请检查当前选区或撤销状态" };

                    form.SendSafeMessage("ApplyResponse", result);
                    return JToken.FromObject(result);
                }
                catch (Exception ex)
                {
                    // No ApplyResponse is sent on this path, so the page learns of the error only
                    // from the returned value.
                    var result = new { success = false, message = ex.Message };
                    return JToken.FromObject(result);
                }
           
        }

        /// <summary>
        /// 执行 Apply 请求。
        /// </summary>
        /// <param name="form">参与处理的宿主 WebView 表单。</param>
        /// <param name="payload">从前端传入的请求数据对象。</param>
        /// <returns>返回异步响应结果。</returns>
        public static async Task<JToken> Apply(Miravik.Mix.WebViewUserControl form, dynamic? payload)
        {
                try
                {
                    // Starting state: digits 0 but not yet marked valid, and formula mode on
                    // unless the payload says otherwise.
                    int digits = 0;
                    bool hasDigits = false;
                    bool useFormula = true;
                    if (payload != null)
                    {
                        // The digits field wins, and text is read only when digits is missing or
                        // not an integer; for example, digits "abc" with text "2" gives 2 decimal
                        // places.
                        if (payload["digits"] != null) hasDigits = int.TryParse(payload["digits"].ToString(), out digits);
                        if (!hasDigits && payload["text"] != null) hasDigits = int.TryParse(payload["text"].ToString(), out digits);
                        // bool.TryParse writes false when parsing fails, so a present but
                        // unreadable value such as "yes" turns formula mode off; only an absent
                        // field keeps the default of true.
                        if (payload["useFormula"] != null) bool.TryParse(payload["useFormula"].ToString(), out useFormula);
                    }

                    // Requests with no usable integer are rejected before any range lookup, with
                    // the error both sent to the page and returned.
                    if (!hasDigits)
                    {
                        var bad = new { success = false, message = "参数错误：缺少有效的小数位数" };
                        form.SendSafeMessage("ApplyResponse", bad);
                        return JToken.FromObject(bad);
                    }

                    // The bounds are inclusive, so both 0 and MAX_DECIMAL_PLACES itself are
                    // accepted.
                    if (digits < 0 || digits > MAX_DECIMAL_PLACES)
                    {
                        var bad = new { success = false, message = $"小数位数必须在 0 到 {MAX_DECIMAL_PLACES} 之间" };
                        form.SendSafeMessage("ApplyResponse", bad);
                        return JToken.FromObject(bad);
                    }

                    Microsoft.Office.Interop.Excel.Range targetRange = null;
                    // A null range means no usable target was found, and that case is answered
                    // before any undo bookkeeping starts.
                    targetRange = ResolveNumberToDecimalRange();

                    if (targetRange == null)
                    {
                        var noSelection = new { success = false, message = "请先选择要处理的有效单元格区域" };
                        form.SendSafeMessage("ApplyResponse", noSelection);
                        return JToken.FromObject(noSelection);
                    }

                    // Ranges above 100,000 cells are skipped: 400 rows by 300 columns gives
                    // 120,000 cells and is refused, while exactly 100,000 is allowed.
                    if (GetRangeCellCount(targetRange) > 100000L)
                    {
                        var tooLarge = new { success = false, message = "目标区域过大，已跳过数值精度处理" };
                        form.SendSafeMessage("ApplyResponse", tooLarge);
                        return JToken.FromObject(tooLarge);
                    }

                    // Opens an undo transaction before any cell is touched, so every exit from
                    // here on must either commit or abort this token.
                    string token = Miravik.Mix.Common.UnDoManager.Begin("IxmeZo");
                    // The token is also written to the shared static UnDoManager.token field,
                    // where it stays after this method returns because nothing here clears it.
                    Miravik.Mix.Common.UnDoManager.token = token;
                    bool undoAdded = false;
                    try
                    {
                        // The snapshot is taken before any cell changes, and undoAdded records
                        // that a saved state now exists and is worth committing.
                        SnapshotTargetRange(targetRange);
                        undoAdded = true;

                        // The transaction is committed only when at least one cell was processed;
                        // a count of 0 aborts it instead.
                        int processedCells = NumberToDecimalApply(targetRange, digits, useFormula);
                        if (processedCells > 0)
                        {
                            Miravik.Mix.Common.UnDoManager.Commit(token, "撤销 数值精度 操作");
                        }
                        else
                        {
                            Miravik.Mix.Common.UnDoManager.Abort(token);
                        }
                    }
                    catch
                    {
                        // If the failure comes after the snapshot, the transaction is still
                        // committed under a label marking it unfinished, so the partial change can
                        // be undone. If the snapshot itself failed, there is nothing to restore
                        // and the token is aborted.
                        if (undoAdded)
                        {
                            Miravik.Mix.Common.UnDoManager.Commit(token, "撤销 未完成的数值精度 操作");
                        }
                        else
                        {
                            Miravik.Mix.Common.UnDoManager.Abort(token);
                        }
                        // Rethrowing hands the error to the outer handler, which returns failure
                        // without sending an ApplyResponse message.
                        throw;
                    }

                    var ok = new { success = true, message = "应用成功" };
                    form.SendSafeMessage("ApplyResponse", ok);
                    return JToken.FromObject(ok);
                }
                catch (Exception ex)
                {
                    var result = new { success = false, message = ex.Message };
                    return JToken.FromObject(result);
                }
           
        }







        /// <summary>
        /// 执行 DeleteRows 请求。
        /// </summary>
        /// <param name="form">参与处理的宿主 WebView 表单。</param>
        /// <param name="payload">从前端传入的请求数据对象。</param>
        /// <returns>返回异步响应结果。</returns>
        public static async Task<JToken> DeleteRows(Miravik.Mix.WebViewUserControl form, dynamic? payload)
        {
                try
                {
                    // Replies with a fixed success result on the RowAdderResponse channel without
                    // reading the payload or touching the workbook.
                    var setting = new { success = true, message = "清除成功" };
                    form.SendSafeMessage("RowAdderResponse", setting);
                    return JToken.FromObject(setting);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("清除操作失败: " + ex.Message, ex);
                    // On error the message is shown to the user in a dialog as well as sent to the
                    // page.
                    Miravik.Mix.Controls.InfoBox.ShowError("清除失败：" + ex.Message);
                    var result = new { success = false, message = ex.Message };
                    form.SendSafeMessage("RowAdderResponse", result);
                    return JToken.FromObject(result);
                }
           
        }

        /// <summary>
        /// 执行 DeleteRow 请求。
        /// </summary>
        /// <param name="form">参与处理的宿主 WebView 表单。</param>
        /// <param name="payload">从前端传入的请求数据对象。</param>
        /// <returns>返回异步响应结果。</returns>
        public static async Task<JToken> DeleteRow(Miravik.Mix.WebViewUserControl form, dynamic? payload)
        {
                try
                {
                    // Same fixed success reply, sent on the DeleteRowResponse channel; unlike
                    // DeleteRows, its error path neither shows a dialog nor messages the page.
                    var setting = new { success = true, message = "清除成功" };
                    form.SendSafeMessage("DeleteRowResponse", setting);
                    return JToken.FromObject(setting);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("清除操作失败: " + ex.Message, ex);
                    var result = new { success = false, message = ex.Message };
                    return JToken.FromObject(result);
                }
           
        }

        /// <summary>
        /// 执行 LoadSettings 请求。
        /// </summary>
        /// <param name="form">参与处理的宿主 WebView 表单。</param>
        /// <param name="payload">从前端传入的请求数据对象。</param>
        /// <returns>返回异步响应结果。</returns>
        public static async Task<JToken> LoadSettings(Miravik.Mix.WebViewUserControl form, dynamic? payload)
        {
                try
                {
                    // Returns fixed row-adder settings of one row placed below, not values read
                    // from storage.
                    var setting = new { success = true, count = 1, position = "below" };
                    form.SendSafeMessage("RowAdderResponse", setting);
                    return JToken.FromObject(setting);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("加载设置失败: " + ex.Message, ex);
                    var result = new { success = false, message = ex.Message };
                    form.SendSafeMessage("RowAdderResponse", result);
                    return JToken.FromObject(result);
                }

        }


        /// <summary>
        /// 加载数据排序配置
        /// </summary>
        public static async Task<JToken> LoadDataSortConfig(Miravik.Mix.WebViewUserControl form, dynamic? payload)
        {
            try
            {
                LogHelper.Info("=== LoadDataSortConfig 开始处理 ===");
                
                // Follows the same load pattern as LoadCommentConfig: it reads the DataSortConfig
                // setting and falls back to GetDefaultDataSortSettings when the string is empty or
                // cannot be parsed.
                string configJson = Miravik.Excel.Properties.Settings.Default.DataSortConfig ?? "";
                
                dynamic settings;
                if (!string.IsNullOrEmpty(configJson))
                {
                    try
                    {
                        settings = Newtonsoft.Json.JsonConvert.DeserializeObject(configJson);
                        LogHelper.Info("成功加载已保存的数据排序配置");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"JSON配置解析失败: {ex.Message}", ex);
                        settings = GetDefaultDataSortSettings();
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的数据排序配置，使用默认配置");
                    settings = GetDefaultDataSortSettings();
                }
                
                var result = new { success = true, config = settings, message = "配置加载成功" };
                
                form.SendSafeMessage("ConfigLoaded", result);
                return JToken.FromObject(result);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);
                // A failure still reports success true with the defaults, so the page gets a
                // usable sort configuration either way.
                var result = new { success = true, config = GetDefaultDataSortSettings(), message = "配置加载失败，使用默认配置" };
                form.SendSafeMessage("ConfigLoaded", result);
                return JToken.FromObject(result);
            }
        }
        
        /// <summary>
        /// 保存数据排序配置
        /// </summary>
        public static async Task<JToken> SaveDataSortConfig(Miravik.Mix.WebViewUserControl form, JToken? payload)
        {
            try
            {
                LogHelper.Info("=== SaveDataSortConfig 开始处理 ===");
                LogHelper.Info($"收到的payload: {payload}");

                // A null payload makes this indexer throw, and the outer catch turns that into a
                // failure carrying the exception message; a payload without a config field gets
                // the explicit empty-data failure instead.
                JToken? configToken = payload["config"];
                if (configToken == null)
                {
                    LogHelper.Error("配置数据为空");
                    return JToken.FromObject(new { success = false, message = "配置数据为空" });
                }

                // Persisting is delegated to SaveDataSortSettingsAsJson; this handler only returns
                // the outcome and sends nothing to the page.
                SaveDataSortSettingsAsJson(configToken);

                return JToken.FromObject(new { success = true, message = "配置保存成功" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存配置失败: {ex.Message}", ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }
        /// <summary>
        /// 加载行列转置配置
        /// </summary>
        public static async Task<JToken> LoadRowColumnChangeConfig(Miravik.Mix.WebViewUserControl form, dynamic? payload)
        {
            try
            {
                LogHelper.Info("=== LoadRowColumnChangeConfig 开始处理 ===");
                
                // Same load pattern for the RowColumnChangeConfig setting, with
                // GetDefaultRowColumnChangeSettings as the fallback for empty, unparsable or
                // failed loads.
                string configJson = Miravik.Excel.Properties.Settings.Default.RowColumnChangeConfig ?? "";
                
                dynamic settings;
                if (!string.IsNullOrEmpty(configJson))
                {
                    try
                    {
                        settings = Newtonsoft.Json.JsonConvert.DeserializeObject(configJson);
                        LogHelper.Info("成功加载已保存的行列转置配置");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"JSON配置解析失败: {ex.Message}", ex);
                        settings = GetDefaultRowColumnChangeSettings();
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的行列转置配置，使用默认配置");
                    settings = GetDefaultRowColumnChangeSettings();
                }
                
                var result = new { success = true, config = settings, message = "配置加载成功" };
                
                form.SendSafeMessage("ConfigLoaded", result);
                return JToken.FromObject(result);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);
                // As with the other loaders, the failure path keeps success true and hands the
                // page the defaults.
                var result = new { success = true, config = GetDefaultRowColumnChangeSettings(), message = "配置加载失败，使用默认配置" };
                form.SendSafeMessage("ConfigLoaded", result);
                return JToken.FromObject(result);
            }
        }
        
        /// <summary>
        /// 保存行列转置配置
        /// </summary>
        public static async Task<JToken> SaveRowColumnChangeConfig(Miravik.Mix.WebViewUserControl form, JToken? payload)
        {
            try
            {
                LogHelper.Info("=== SaveRowColumnChangeConfig 开始处理 ===");
                LogHelper.Info($"收到的payload: {payload}");
                
                // Same checks as SaveDataSortConfig: a null payload fails through the outer catch,
                // and a missing config field fails explicitly.
                JToken? configToken = payload["config"];
                if (configToken == null)
                {
                    LogHelper.Error("配置数据为空");
                    return JToken.FromObject(new { success = false, message = "配置数据为空" });
                }

                // Storage is delegated to SaveRowColumnChangeSettingsAsJson, and success is
                // reported only if that call returns without throwing.
                SaveRowColumnChangeSettingsAsJson(configToken);

                return JToken.FromObject(new { success = true, message = "配置保存成功" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存配置失败: {ex.Message}", ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 处理 SaveSettings 请求。
        /// </summary>
        /// <param name="form">宿主 WebView 表单。</param>
        /// <param name="payload">前端传入的请求数据。</param>
        /// <returns>异步操作结果。</returns>
        public static async Task<JToken> SaveSettings(Miravik.Mix.WebViewUserControl form, dynamic? payload)
        {
            try
            {
                // Acknowledges with a fixed success message without reading the payload or storing
                // anything.
                var result = new { success = true, message = "设置已保存" };
                form.SendSafeMessage("RowAdderResponse", result);
                return JToken.FromObject(result);
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存设置失败: " + ex.Message, ex);
                var result = new { success = false, message = ex.Message };
                form.SendSafeMessage("RowAdderResponse", result);
                return JToken.FromObject(result);
            }
        }
    }
}
