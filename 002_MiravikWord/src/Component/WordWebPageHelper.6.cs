/*
 * Routes action names sent from WebView front-end panels to Word-side work: table export, amount
 * and number conversion, percentage previews and division of numbers by ten thousand. Each Handle
 * method switches on the action string, reads its parameters from the JObject payload and throws
 * for an unknown action. Results go back to the page both as the returned JToken and as named
 * messages sent through form.SendSafeMessage. Word objects are reached through the WordStaHandler
 * and WordStaDispatcher singletons, and settings are saved through the Save...Config helpers only
 * after an operation succeeds.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Word.Common;
using Microsoft.Office.Interop.Word;
using Microsoft.Web.WebView2.Core;
using Action = System.Action;
using Task = System.Threading.Tasks.Task;

namespace Miravik.Word.Component
{
    public partial class WordWebPageHelper
    {
        #region 表格转换

        /// <summary>
        /// Handles the table-export panel's ChooseFolder, ExportTables, OpenFolder and LoadConfig
        /// actions. Some branches return a JToken, some return null, and unknown actions throw; the
        /// outer catch logs every exception and rethrows it, so the caller also sees it.
        /// </summary>
        public static async Task<JToken> HandleExportTables(string action, JObject payload, string id, WebViewUserControl form)
        {
            try
            {
                // Every incoming request is logged in full, including the whole payload, before
                // any validation.
                LogHelper.Info("=== 收到前端消息 ===");
                LogHelper.Info("Action: " + action);
                LogHelper.Info("Payload: " + payload);
                LogHelper.Info("ID: " + id);

                switch (action)
                {
                    // Opens a folder picker and returns { success, path }. The page uses that path
                    // later as folderPath for ExportTables.
                    case "ChooseFolder":
                        {
                            using (var folderBrowser = new FolderBrowserDialog())
                            {
                                folderBrowser.Description = "请选择导出表格的目标文件夹";
                                // The starting folder is read inside InvokeOnSTAAsync because it
                                // touches Word's ActiveDocument. A document that has no path yet,
                                // such as one that was never saved, falls back to the Desktop.
                                folderBrowser.SelectedPath = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                                {
                                    var doc = WordStaHandler.Instance.GetApplication()?.ActiveDocument;
                                    if (string.IsNullOrWhiteSpace(doc?.Path))
                                        return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                                    return doc.Path;
                                });
                                if (folderBrowser.ShowDialog() == DialogResult.OK)
                                {
                                    var path = folderBrowser.SelectedPath;
                                    return JToken.FromObject(new { success = true, path = path });
                                }
                                else
                                {
                                    // A cancelled dialog is not an error: it returns success=false
                                    // with an empty path and sends no message.
                                    return JToken.FromObject(new { success = false, path = "" });
                                }
                            }
                        }
                    // Checks folderPath, exportType and exportMode in that order and stops at the
                    // first blank one. Each failure is reported twice: as an ExportTablesError
                    // message and as the return value.
                    case "ExportTables":
                        {
                            // 获取前端传递的参数
                            var folderPath = payload["folderPath"]?.ToString();
                            var exportType = payload["exportType"]?.ToString();
                            var exportMode = payload["exportMode"]?.ToString();

                            // 参数验证
                            if (string.IsNullOrWhiteSpace(folderPath))
                            {
                                LogHelper.Error("导出路径为空");
                                var response2 = JToken.FromObject(new
                                {
                                    success = false,
                                    message = "请选择有效的导出路径。",
                                    exportType = exportType,
                                    exportMode = exportMode
                                });
                                form.SendSafeMessage("ExportTablesError", response2);
                                return response2;
                            }

                            if (string.IsNullOrWhiteSpace(exportType))
                            {
                                LogHelper.Error("导出类型为空");
                                // exportType is reported as "unknown" here because the real value
                                // is blank, so the page still receives a non-empty type.
                                var response3 = JToken.FromObject(new
                                {
                                    success = false,
                                    message = "请选择导出类型。",
                                    exportType = "unknown",
                                    exportMode = exportMode
                                });
                                form.SendSafeMessage("ExportTablesError", response3);
                                return response3;
                            }

                            if (string.IsNullOrWhiteSpace(exportMode))
                            {
                                LogHelper.Error("导出模式为空");
                                var response4 = JToken.FromObject(new
                                {
                                    success = false,
                                    message = "请选择导出模式。",
                                    exportType = exportType,
                                    exportMode = exportMode
                                });
                                form.SendSafeMessage("ExportTablesError", response4);
                                return response4;
                            }

                            // This inner try keeps export failures inside this case. They are
                            // reported as ExportTablesError and return null, so they never reach
                            // the outer rethrow.
                            try
                            {
                                LogHelper.Info($"开始导出表格: 类型={exportType}, 模式={exportMode}, 路径={folderPath}");

                                // 真正调用导出功能（免UI对话框版本）
                                JToken result = await TableTools.ExportTablesNoUiAsync(folderPath, exportType, exportMode);

                                // A null result and success=false are treated the same way. The
                                // message falls back to a generic text, and the raw result, which
                                // may be null, is returned.
                                if (result == null || !result.Value<bool>("success"))
                                {
                                    string msg = result?["message"]?.ToString() ?? "表格导出失败。";
                                    form.SendSafeMessage("ExportTablesError", new
                                    {
                                        success = false,
                                        message = msg,
                                        exportType = exportType,
                                        exportMode = exportMode
                                    });
                                    return result;
                                }

                                // Saving the configuration only happens after a successful export,
                                // so a failed run never replaces the remembered type, mode and
                                // folder.
                                LogHelper.Info($"表格导出完成: 类型={exportType}, 模式={exportMode}");

                                // 保存导出配置
                                SaveTableExportConfig(exportType, exportMode, folderPath);

                                // 发送成功消息到前端
                                form.SendSafeMessage("ExportTablesCompleted", new
                                {
                                    success = true,
                                    message = result["message"]?.ToString(),
                                    exportType = exportType,
                                    exportMode = exportMode,
                                    folderPath = folderPath
                                });

                                // On success the page gets two signals: the ExportTablesCompleted
                                // message, which also carries folderPath, and the result object
                                // returned by ExportTablesNoUiAsync.
                                return result;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error("表格导出失败: " + ex.Message, ex);

                                // 发送错误消息到前端
                                form.SendSafeMessage("ExportTablesError", new
                                {
                                    success = false,
                                    message = ex.Message,
                                    exportType = exportType,
                                    exportMode = exportMode
                                });

                                return null;
                            }
                        }
                    // Opens the export folder without blocking the reply. Task.Run starts the work
                    // and is not awaited, so this case falls through to return null at once.
                    case "OpenFolder":
                        {
                            string folderPath = payload["folderPath"]?.ToString();
                            if (string.IsNullOrWhiteSpace(folderPath))
                            {
                                // With a blank path, only a warning box is shown and nothing is
                                // sent to the page.
                                InfoBox.ShowWarning("导出路径为空，无法打开文件夹");
                                return null;
                            }
                            _ = Task.Run(() =>
                            {
                                try
                                {
                                    // Existence is checked inside the background task, so a
                                    // missing folder or a Process.Start failure shows up only as
                                    // an InfoBox notice and a log entry, never in the return
                                    // value.
                                    if (Directory.Exists(folderPath))
                                    {
                                        System.Diagnostics.Process.Start(folderPath);
                                    }
                                    else
                                    {
                                        InfoBox.ShowWarning("文件夹不存在：" + folderPath);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error("打开文件夹失败: " + ex.Message, ex);
                                    InfoBox.ShowError("打开文件夹失败：" + ex.Message);
                                }
                            });
                            break;
                        }
                    // Reading the saved export settings is left to HandleLoadTableExportConfig,
                    // and its result is passed straight back.
                    case "LoadConfig":
                        {
                            return await HandleLoadTableExportConfig(payload, form);
                        }
                    default:
                        throw new Exception("未知操作: " + action);
                }
                // Only OpenFolder reaches this line; every other case returns or throws inside the
                // switch.
                return null;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"表格导出处理错误: {ex.Message}", ex);
                throw;
            }
        }

        #endregion 表格转换

        #region 词语与数字转换

        /// <summary>
        /// 处理金额转换相关的前端请求
        /// </summary>
        public static async Task<JToken> HandleConvertAmount(string action, JObject payload, WebViewUserControl form)
        {
            // The active document is fetched once for all actions but is only used by
            // GetDocumentInfo.
            var doc = WordStaHandler.Instance.GetApplication()?.ActiveDocument;

            switch (action)
            {
                case "LoadConfig":
                    {
                        return await HandleLoadRMBConverterConfig(payload, form);
                    }
                // Runs a conversion over the selection or the whole document and returns null at
                // once. The outcome reaches the page later as a ConvertAmountResponse message.
                case "ConvertAmount":
                    // These values drive the conversion itself. onlyWithUnit defaults to false and
                    // isAmount to true when missing.
                    string conversionType = payload["conversionType"]?.ToString();
                    string language = payload["language"]?.ToString();
                    string mode = payload["mode"]?.ToString();
                    string position = payload["position"]?.ToString();
                    string prefix = payload["prefix"]?.ToString();
                    string suffix = payload["suffix"]?.ToString();
                    bool onlyWithUnit = payload["onlyWithUnit"]?.ToObject<bool>() ?? false;
                    bool isAmount = payload["isAmount"]?.ToObject<bool>() ?? true;

                    // 捕获需要保存的配置参数（保留原始值用于保存）
                    string conversionDirectionConfig = payload["conversionDirectionConfig"]?.ToString();
                    // The *Config fields are read separately from the run parameters and saved
                    // unchanged. What is remembered for the panel may therefore differ from what
                    // was used to convert.
                    string conversionTypeConfig = payload["conversionTypeConfig"]?.ToString();
                    string languageConfig = payload["languageConfig"]?.ToString();
                    string modeConfig = payload["modeConfig"]?.ToString();
                    string positionConfig = payload["positionConfig"]?.ToString();
                    bool unitOnlyConfig = payload["unitOnlyConfig"]?.ToObject<bool>() ?? false;
                    string prefixConfig = payload["prefixConfig"]?.ToString();
                    string suffixConfig = payload["suffixConfig"]?.ToString();
                    string activePresetConfig = payload["activePresetConfig"]?.ToString() ?? "";

                    LogHelper.Info($"收到ConvertAmount请求（执行转换）：转换方向={conversionType}, 语言={language}, 转换模式={mode}, 插入位置={position}, 前缀={prefix}, 后缀={suffix}, 仅处理带单位的数值={onlyWithUnit}, 转换格式={isAmount}");

                    // Fire-and-forget background task. Exceptions that escape the awaited invokes
                    // end up in the catch at 346, which logs them and sends a failure response.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            bool needConfirmation = false;
                            // The first invoke only inspects the selection. Start equal to End
                            // means nothing is selected, and with numberToUpper that triggers a
                            // whole-document confirmation. Example: the caret sits at position 120
                            // with no selection, so Start=120, End=120 and needConfirmation
                            // becomes true.
                            await WordStaDispatcher.Instance.InvokeAsync(() =>
                            {
                                var app = WordStaDispatcher.Instance.GetApplication();
                                // With no application or no document, no confirmation is
                                // requested. The second invoke below then throws
                                // InvalidOperationException instead.
                                if (app == null || app.ActiveDocument == null) return;
                                var sel = app.Selection;
                                if (sel.Range.Start == sel.Range.End && conversionType == "numberToUpper")
                                {
                                    needConfirmation = true;
                                }
                            });

                            if (needConfirmation)
                            {
                                var confirmResult = await WordStaDispatcher.Instance.InvokeAsync(() =>
                                {
                                    // Button2 makes "No" the default, so pressing Enter does not
                                    // start a whole-document change.
                                    return MessageBox.Show(
                                        "将对全文执行\"数字转大写\"转换，请确认是否继续执行？",
                                        "确认执行",
                                        MessageBoxButtons.YesNo,
                                        MessageBoxIcon.Question,
                                        MessageBoxDefaultButton.Button2);
                                });
                                // Any answer other than Yes sends cancelled=true, which lets the
                                // page tell a user cancellation apart from a failure.
                                if (confirmResult != DialogResult.Yes)
                                {
                                    form.SendSafeMessage("ConvertAmountResponse", new
                                    {
                                        success = false,
                                        message = "用户取消操作",
                                        cancelled = true
                                    });
                                    return;
                                }
                            }

                            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                            {
                                var app = WordStaHandler.Instance.GetApplication();
                                if (app == null || app.ActiveDocument == null)
                                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                                // A protected document is rejected before any undo record or
                                // screen-updating change is made, so this early return has nothing
                                // to restore.
                                if (app.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
                                {
                                    InfoBox.ShowWarning("文档受保护，无法执行金额转换。");
                                    form.SendSafeMessage("ConvertAmountResponse", new { success = false,
                                        message = "文档受保护，无法执行金额转换。" });
                                    return;
                                }
                                var sel = app.Selection;
                                int results = 0;
                                bool customRecordStarted = false;
                                // originalScreenUpdating starts as true so the finally block
                                // restores a sensible state even if reading the current value
                                // fails.
                                bool originalScreenUpdating = true;

                                try
                                {
                                    // Each Word property access is wrapped separately with an
                                    // empty catch, so a failure in one of these setup steps does
                                    // not stop the conversion.
                                    try { originalScreenUpdating = app.ScreenUpdating; } catch { }
                                    try
                                    {
                                        // A custom undo record groups all replacements into one
                                        // undo step named after the operation. customRecordStarted
                                        // ensures EndCustomRecord is only called for a record that
                                        // really began.
                                        app.UndoRecord.StartCustomRecord("金额转换");
                                        customRecordStarted = true;
                                    }
                                    catch { }
                                    try { app.ScreenUpdating = false; } catch { }
                                    // results is the number of places converted. The configuration
                                    // is saved only when it is above zero, so a run that changes
                                    // nothing keeps the previous settings.
                                    results = WordEdit.ConvertAmountInDocument(conversionType, language, mode, position, prefix, suffix, onlyWithUnit, isAmount);
                                    if (results > 0)
                                    {
                                        SaveRMBConverterConfig(conversionDirectionConfig, conversionTypeConfig, languageConfig, modeConfig, positionConfig, unitOnlyConfig, prefixConfig, suffixConfig, activePresetConfig);
                                    }
                                    LogHelper.Info($"金额转换完成: 转换方向={conversionType}, 处理数量={results}");
                                    // success follows the count. For example, results=0 sends
                                    // success=false with the "nothing found" text, yet the status
                                    // bar and the info box still report 0 places processed.
                                    form.SendSafeMessage("ConvertAmountResponse", new { success = results > 0,
                                        message = results > 0 ? "转换完成" : "未找到可转换的金额或数字，请检查选中内容。" });
                                    string statusMsg = $"金额转换完成，共处理 {results} 处。";
                                    app.StatusBar = statusMsg;
                                    InfoBox.ShowInfo(statusMsg);
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error("金额转换执行失败: " + ex.Message, ex);
                                    InfoBox.ShowError(ex.Message);
                                    form.SendSafeMessage("ConvertAmountResponse", new { success = false, message = ex.Message });
                                }
                                finally
                                {
                                    // Runs whether the conversion succeeded or threw: screen
                                    // updating goes back to its earlier value and the undo record
                                    // is closed.
                                    try { app.ScreenUpdating = originalScreenUpdating; } catch { }
                                    if (customRecordStarted)
                                    {
                                        try
                                        {
                                            app.UndoRecord.EndCustomRecord();
                                        }
                                        catch { }
                                    }
                                }
                            });

                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"金额转换异步执行失败: {ex.Message}", ex);
                            form.SendSafeMessage("ConvertAmountResponse", new { success = false, message = ex.Message });
                        }
                    });
                    // 异步执行，立即返回
                    return null;
                // Builds a preview from sample strings without touching the document, and returns
                // synchronously with matching originals and converted lists.
                case "PreviewConversionSamples":
                    {
                        // 前端只传“原始数值字符串”（例如 123, 123.45）
                        // 后端按当前转换参数生成演示转换结果
                        string conversionType2 = payload["conversionType"]?.ToString();
                        string language2 = payload["language"]?.ToString();
                        string mode2 = payload["mode"]?.ToString();
                        string position2 = payload["position"]?.ToString();
                        string prefix2 = payload["prefix"]?.ToString();
                        string suffix2 = payload["suffix"]?.ToString();
                        bool onlyWithUnit2 = payload["onlyWithUnit"]?.ToObject<bool>() ?? false;
                        bool isAmount2 = payload["isAmount"]?.ToObject<bool>() ?? true;

                        List<string> originals = new List<string>();
                        try
                        {
                            // A missing or non-array originals value leaves the list empty. Null
                            // items become empty strings, so positions still line up with the
                            // converted results.
                            var arr = payload["originals"] as JArray;
                            if (arr != null) originals = arr.Select(x => x?.ToString() ?? "").ToList();
                        }
                        catch { originals = new List<string>(); }

                        // An empty sample list is rejected before calling WordEdit. Example:
                        // "originals": [] returns success=false with the "cannot be empty"
                        // message.
                        if (originals == null || originals.Count == 0)
                        {
                            return JToken.FromObject(new { success = false, message = "originals 不能为空" });
                        }

                        try
                        {
                            var results = WordEdit.GetConversionPreviewForSamples(
                                originals,
                                conversionType2,
                                language2,
                                mode2,
                                position2,
                                prefix2,
                                suffix2,
                                onlyWithUnit2,
                                isAmount2);

                            return JToken.FromObject(new { success = true, originals = originals, converted = results });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"演示转换失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }
                    }
                case "GetDocumentInfo":
                    {
                        // hasActiveDoc carries whether there is a real selection, as judged by
                        // HasRealSelection. totalChars carries doc.Words.Count, the size of the
                        // document's Words collection.
                        bool canUpdate = WordOperators.HasRealSelection(doc.Application.Selection);
                        return JToken.FromObject(new
                        {
                            hasActiveDoc = canUpdate,
                            docName = doc.Name,
                            totalChars = doc.Words.Count
                        });
                    }
                default:
                    throw new Exception("未知操作: " + action);
            }
        }

        /// <summary>
        /// Sends one NotifyMessage with a title and text for the amount-converter pane. Nothing is
        /// awaited, so the returned task is already complete.
        /// </summary>
        public static async Task InitWordTaskPane(CoreWebView2 web, WebViewUserControl form)
        {
            form.SendSafeMessage("NotifyMessage", new
            {
                title = "金额转换器",
                text = "支持数值转大写、大写转数值等功能"
            });
        }
        #endregion 词语与数字转换

        #region 百分比转换

        /// <summary>
        /// Passes the arguments straight to WordEdit.GetPercentageConversionPreview and returns its
        /// list unchanged.
        /// </summary>
        public static List<object> GetPercentageConversionPreview(
            string mode, string position, string prefix, string suffix,
            int decimalPlaces, bool divideBy100)
        {
            return WordEdit.GetPercentageConversionPreview(mode, position, prefix, suffix, decimalPlaces, divideBy100);
        }

        #endregion 百分比转换

        #region 数字万元

        /// <summary>处理数字转换为万元单位的请求</summary>
        public static async Task<JToken> HandleConvertNumbersToWan(string action, JObject payload, WebViewUserControl form)
        {
            // Handles the ten-thousand division panel. Its catch logs every exception and rethrows
            // it, so unknown actions and conversion failures both reach the caller.
            try
            {
                switch (action)
                {
                    case "LoadConfig":
                        return await HandleLoadConvertNumbersToWanUnitConfig(payload, form);
                    case "btnConfirm":
                        {
                            // decimalPlaces is taken from value first, then decimalPlaces,
                            // otherwise 2. Example: {"decimalPlaces":1} gives 1,
                            // {"value":3,"decimalPlaces":1} gives 3, and {} gives 2.
                            int decimalPlaces = payload?["value"]?.Value<int?>() ?? payload?["decimalPlaces"]?.Value<int?>() ?? (payload?.Type == JTokenType.Integer ? payload.Value<int>() : 2);
                            // Thousands separators are off unless useThousands is given as true.
                            bool useThousands = payload?["useThousands"]?.Value<bool?>() ?? false;
                            var actionResult = await TableTools.ConvertNumbersToWanUnitNoUiAsync(decimalPlaces, useThousands);
                            // Success is recognised only when the result's success field is
                            // exactly true; a null result or a missing field counts as failure.
                            if (actionResult != null && actionResult["success"]?.Value<bool>() == true)
                            {
                                // Settings are saved only on success, and each outcome shows an
                                // InfoBox with the returned message or a fallback text. The raw
                                // result, possibly null, is returned either way.
                                SaveConvertNumbersToWanUnitConfig(decimalPlaces, useThousands);
                                InfoBox.ShowInfo(actionResult["message"]?.ToString() ?? "除以一万完成");
                            }
                            else
                            {
                                InfoBox.ShowError(actionResult?["message"]?.ToString() ?? "除以一万未完成");
                            }
                            return actionResult;
                        }
                    default:
                        throw new Exception("未知操作: " + action);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理错误: {ex.Message}", ex);
                throw;
            }
        }
        #endregion 数字万元

        /// <summary>
        /// Sends a single NotifyMessage to the form once it is ready. Nothing is awaited, so the
        /// returned task is already complete.
        /// </summary>
        public static async Task InitWebViewForm(CoreWebView2 web, WebViewForm form)
        {
            form.SendSafeMessage("NotifyMessage", new
            {
                message = "异步初始化发送的消息"
            });
        }
    }
}
