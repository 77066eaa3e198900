/*
 * Hosts a web-view task pane and answers its named actions: load the catalog plus saved settings,
 * save settings, calculate, export a calculation sheet to Excel, and open help, feedback or
 * favorites. Every handled action builds a JObject carrying a success flag and either data or a
 * message. Failures are logged, shown in an info box and returned as a failed response rather than
 * rethrown. Saved settings go through the caller's load and save delegates, reduced to a fixed set
 * of keys and capped in length both ways. Each pane has its own flag so only one export runs at a
 * time.
 */
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace MelraTec.Component
{
    /// <summary>建筑指标速算任务窗格与运行时。</summary>
    public static class BuildingQuantityCalc
    {
        public const string ButtonId = "btnBuildingQuantityCalc";
        public const string Title = "建筑指标速算";
        private const string HtmlName = "BuildingQuantityCalc.html";
        /// <summary>
        /// 64 * 1024 = 65536 characters, compared against string Length in both LoadConfig and the
        /// save action.
        /// </summary>
        private const int MAX_CONFIG_LENGTH = 64 * 1024;

        /// <summary>
        /// The null checks sit outside the try, so a missing delegate throws to the caller. Any
        /// failure while building the pane is logged and shown, and null is returned, so callers
        /// must handle a null pane.
        /// </summary>
        public static UserControl CreateTaskPane(Func<string> loadConfig, Action<string> saveConfig)
        {
            if (loadConfig == null) throw new ArgumentNullException("loadConfig");
            if (saveConfig == null) throw new ArgumentNullException("saveConfig");
            try
            {
                var pane = new Miravik.Mix.WebViewUserControl(MiravikInfo.GetLocalUrl("CostHtml\\BuildingQuantityCalc.html"));
                // Captured by the handler closure, so each pane gets its own flag: 0 while idle, 1
                // while an export is running.
                int exporting = 0;
                pane.RegisterHandler(async (action, payload, id) =>
                {
                    JObject resp;
                    try
                    {
                        // Action names not listed fall to the default branch and return null
                        // before any response is built, logged or sent.
                        switch (action)
                        {
                            case "BuildingQuantityLoad":
                                resp = Success(new { catalog = BuildingQuantityCalcEngine.LoadCatalog(), config = LoadConfig(loadConfig) });
                                break;
                            case "BuildingQuantitySaveConfig":
                                // The settings may arrive wrapped under "config" or as the payload
                                // object itself. Only whitelisted keys survive, and they are
                                // serialized compactly before the length check.
                                var options = FilterConfig((payload != null ? payload["config"] as JObject : null) ?? payload).ToString(Formatting.None);
                                // ArgumentException is routed by the catch to a warning instead of
                                // an error, and nothing is saved.
                                if (options.Length > MAX_CONFIG_LENGTH) throw new ArgumentException("保存的参数过多，请减少暂存方案后重试。");
                                saveConfig(options);
                                resp = Success(null);
                                break;
                            case "BuildingQuantityCalculate":
                                resp = Success(BuildingQuantityCalcEngine.Calculate(ReadRequest(payload)));
                                break;
                            case "BuildingQuantityExport":
                                // CompareExchange sets the flag to 1 only if it was 0. A second
                                // export request arriving while ExportAsync is awaited is rejected
                                // here. Because it throws before the try, the finally does not
                                // clear the flag held by the running export.
                                if (Interlocked.CompareExchange(ref exporting, 1, 0) != 0) throw new InvalidOperationException("计算书正在输出，请稍候。");
                                try
                                {
                                    // The calculation is redone from the current payload, so the
                                    // sheet reflects the inputs sent with this request rather than
                                    // any earlier result.
                                    var calculation = BuildingQuantityCalcEngine.Calculate(ReadRequest(payload));
                                    var exported = await BuildingQuantityExcelExporter.ExportAsync(calculation);
                                    if (!exported.Success) throw new InvalidOperationException(exported.Message);
                                    resp = Success(exported);
                                    // Shown only after the exporter reports success and the
                                    // response is set; a failed export throws above with the
                                    // exporter's message.
                                    InfoBox.ShowInfo("已生成计算书「" + exported.SheetName + "」，可按一次 Ctrl+Z 撤销本次输出。");
                                }
                                finally { Interlocked.Exchange(ref exporting, 0); }
                                break;
                            case "BuildingQuantityHelp":
                                resp = JObject.FromObject(CostCalculationHelpActions.OpenHelp(ButtonId, Title, null));
                                break;
                            case "BuildingQuantityFeedback":
                                resp = JObject.FromObject(CostCalculationHelpActions.OpenFeedback(ButtonId, Title));
                                break;
                            case "BuildingQuantityFavorite":
                                resp = JObject.FromObject(CostCalculationHelpActions.ToggleStar(ButtonId, Title, "btnBuildingQuantityCalc_Click", ButtonId, HtmlName));
                                break;
                            default:
                                return null;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("建筑指标速算操作失败：" + action, ex);
                        // Json.NET conversion failures, such as a non-numeric input value, get a
                        // generic message. ArgumentException and JsonException count as input
                        // problems and show as warnings; anything else, such as catalog or file
                        // errors, shows as an error with the tool's title prefixed.
                        var message = ex is JsonException ? "输入参数格式不正确，请检查数值后重试。" : ex.Message;
                        if (ex is ArgumentException || ex is JsonException) InfoBox.ShowWarning(message);
                        else InfoBox.ShowError("建筑指标速算：" + message);
                        resp = new JObject { ["success"] = false, ["message"] = message };
                    }
                    // The requestId is echoed on both success and failure responses so the page
                    // can match replies to its requests.
                    if (payload != null && payload["requestId"] != null) resp["requestId"] = payload["requestId"].DeepClone();
                    // When no id comes with the call, the response is also pushed to the page as
                    // "<action>Response"; it is returned in every case.
                    if (string.IsNullOrEmpty(id)) pane.SendSafeMessage(action + "Response", resp);
                    return resp;
                });
                return pane;
            }
            catch (Exception ex)
            {
                LogHelper.Error("创建建筑指标速算任务窗格失败", ex);
                InfoBox.ShowError("建筑指标速算无法打开：" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A null payload becomes an ArgumentException, which shows as a warning. Otherwise the
        /// whole payload is mapped onto the request, so extra keys such as requestId sit alongside
        /// the request fields.
        /// </summary>
        private static BuildingQuantityRequest ReadRequest(JObject payload)
        {
            if (payload == null) throw new ArgumentException("请先填写计算参数。");
            return payload.ToObject<BuildingQuantityRequest>();
        }

        /// <summary>
        /// A null result still writes an explicit JSON null, so "data" is always present on
        /// success.
        /// </summary>
        private static JObject Success(object data)
        {
            return new JObject
            {
                ["success"] = true,
                ["data"] = data == null ? (JToken)JValue.CreateNull() : JToken.FromObject(data)
            };
        }

        /// <summary>
        /// Blank or over-length text quietly yields an empty object. A throwing delegate, malformed
        /// JSON or a non-object root is logged and also yields an empty object, so loading never
        /// fails the pane.
        /// </summary>
        private static JObject LoadConfig(Func<string> loadConfig)
        {
            try
            {
                var json = loadConfig();
                if (!string.IsNullOrWhiteSpace(json) && json.Length <= MAX_CONFIG_LENGTH) return FilterConfig(JObject.Parse(json));
            }
            catch (Exception ex) { LogHelper.Error("读取建筑指标速算设置失败，使用默认参数", ex); }
            return new JObject();
        }

        private static JObject FilterConfig(JObject config)
        {
            var result = new JObject();
            // Keys outside this list are dropped. Listed keys missing from the input are omitted,
            // not written as null. DeepClone keeps the result independent of the source tokens.
            foreach (var name in new[] { "moduleId", "optionId", "selectionMode", "collapsed", "drafts", "showFormulas", "optionsByModule", "modulesByCategory", "navigationVisible", "expandedNavigation", "presentationVersion" })
            {
                if (config[name] != null) result[name] = config[name].DeepClone();
            }
            return result;
        }
    }
}
