/*
 * Builds three WebView task-pane pages: a percentage converter, a divide-by-ten-thousand converter
 * and a table calculator. It also answers the string actions each page sends through
 * RegisterHandler. Each handler reads its parameters from the JSON payload and validates them. It
 * then does the Word work through WordStaHandler's STA invoker or a WordEdit/TableTools no-UI
 * call, and returns a JToken that in most branches carries success and message. Settings.Default
 * holds each tool's state: a semicolon-packed string for the percentage converter, a JSON string
 * for the ten-thousand converter (with a migration from two older settings), and a table
 * calculator config written by SaveTableCalcConfig. The table calculator also pushes the current
 * table headers to its page after the page loads and after each column or statistics run.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.Mix.Common;
using Miravik.Model;
using Miravik.Word.Common;
using Miravik.Word.Properties;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Task = System.Threading.Tasks.Task;

namespace Miravik.Word.Component
{
    public partial class WordWebPageHelper
    {
        #region 百分比转换器

        /// <summary>
        /// Creates the percentage converter page from WordHtml/PercentageConverter.html under the
        /// application base directory, wires its four actions and returns the control for the
        /// caller to host.
        /// </summary>
        public static UserControl PercentageConverter()
        {
            string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "PercentageConverter.html");
            // The local HTML path becomes a file URI through Uri.AbsoluteUri, which escapes spaces
            // and other characters so the WebView can load it.
            var form = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri) { Text = "百分比转换器" };
            InitializeWebPageTheme(form);

            // The handler receives the action name, the JSON payload and an id; the JToken each
            // case returns is the handler's result for that request.
            form.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "ConvertPercentage":
                        // Fields are read with the null-conditional operator, so a missing key
                        // gives null for the strings and the defaults below for the number and the
                        // flag.
                        var convertMode = payload["mode"]?.ToString();
                        var convertPosition = payload["position"]?.ToString();
                        var convertPrefix = payload["prefix"]?.ToString();
                        var convertSuffix = payload["suffix"]?.ToString();
                        // Missing fields fall back to 2 decimal places and no division by 100; a
                        // present but non-numeric value makes ToObject throw here, before the try
                        // block below.
                        var convertDecimalPlaces = payload["decimalPlaces"]?.ToObject<int>() ?? 2;
                        var convertDivideBy100 = payload["divideBy100"]?.ToObject<bool>() ?? false;

                        LogHelper.Info($"收到ConvertPercentage请求，参数：mode={convertMode}, position={convertPosition}, prefix={convertPrefix}, suffix={convertSuffix}, decimalPlaces={convertDecimalPlaces}, divideBy100={convertDivideBy100}");

                        // The 0 to 15 range is checked before any Word access, so a value such as
                        // 16 returns a failure without touching the document or the saved
                        // settings.
                        if (convertDecimalPlaces < 0 || convertDecimalPlaces > 15)
                        {
                            return JToken.FromObject(new { success = false, message = "小数位数仅支持 0 到 15。" });
                        }

                        try
                        {
                            // The settings update starts without being awaited, so the conversion
                            // below does not wait for it and the chosen mode and decimals are
                            // stored even when the conversion then fails; its errors are only
                            // logged inside UpdatePercentageConverterConfigAsync.
                            _ = Task.Run(async () => { await UpdatePercentageConverterConfigAsync(convertMode, convertDecimalPlaces, convertDivideBy100); });
                            var convertResult = await WordEdit.ConvertToPercentageNoUiAsync(convertMode, convertPosition, convertPrefix, convertSuffix, convertDecimalPlaces, convertDivideBy100, false, true);
                            // A null result is replaced by a failure object so the InfoBox and the
                            // success check below always have a message and a success flag to
                            // read.
                            if (convertResult == null)
                            {
                                convertResult = JToken.FromObject(new { success = false, message = "百分比转换未完成。" });
                            }

                            // The message is shown for 3000 ms, blue on success and orange on
                            // failure, before the result is returned either way.
                            InfoBox.ShowInfoBox(
                                convertResult.Value<string>("message"),
                                convertResult.Value<bool>("success") ? "blue" : "orange",
                                3000);

                            // Both branches return the same object; only a successful conversion
                            // is logged as executed.
                            if (!convertResult.Value<bool>("success"))
                            {
                                return convertResult;
                            }

                            LogHelper.Info($"执行了百分比转换操作: 模式={convertMode}, 小数位={convertDecimalPlaces}, 除以100={convertDivideBy100}");
                            return convertResult;
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from the conversion are logged, shown as an error box and
                            // returned as success false with the exception message.
                            LogHelper.Error($"百分比转换失败: {ex.Message}", ex);
                            InfoBox.ShowError($"转换失败：{ex.Message}");
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "LoadPercentageConverterConfig":
                        // 加载百分比转换页面配置
                        try
                        {
                            // The setting packs four values as
                            // mode;decimals;divideBy100,tableRatioDecimals, and a null setting is
                            // parsed as normal;2;false,2; for example tableRatio;3;true,4 yields
                            // mode tableRatio, 3 decimals, divideBy100 true and 4 table ratio
                            // decimals.
                            var savedConfig = Settings.Default.PercentageConverter ?? "normal;2;false,2";
                            var parts = savedConfig.Split(';');
                            
                            // These defaults stand for any part that is missing or fails to parse,
                            // so a short string such as normal;abc still yields normal, 2, false
                            // and 2.
                            var mode = "normal";
                            var decimalPlaces = 2;
                            var divideBy100 = false;
                            var tableRatioDecimalPlaces = 2;
                            
                            // 压缩解析：第1部分是输入模式（normal 或 tableRatio）
                            if (parts.Length >= 1 && !string.IsNullOrWhiteSpace(parts[0]))
                            {
                                mode = parts[0].Trim(); // 直接使用 normal 或 tableRatio
                            }
                            
                            // 第2部分是 normal 模式的小数位数
                            if (parts.Length >= 2 && int.TryParse(parts[1].Trim(), out int dp))
                            {
                                decimalPlaces = dp;
                            }
                            
                            // 第3、4部分是 normal 的除以100和表格比率的小数位数
                            if (parts.Length >= 3 && !string.IsNullOrWhiteSpace(parts[2]))
                            {
                                // The third semicolon part holds two comma-separated values: the
                                // divide-by-100 flag first, then the table ratio decimal places.
                                var thirdParts = parts[2].Split(',');
                                
                                // bool.TryParse ignores case, so the lower-case true or false
                                // written by the updater parses back.
                                if (thirdParts.Length >= 1 && bool.TryParse(thirdParts[0].Trim(), out bool d100))
                                {
                                    divideBy100 = d100;
                                }
                                if (thirdParts.Length >= 2 && int.TryParse(thirdParts[1].Trim(), out int trDp))
                                {
                                    tableRatioDecimalPlaces = trDp;
                                }
                            }
                            
                            // Both decimal settings go back separately, while the single
                            // divideBy100 flag belongs to the normal mode only.
                            var configResult = new
                            {
                                mode = mode, // 直接使用 normal 或 tableRatio
                                decimalPlaces = decimalPlaces,
                                divideBy100 = divideBy100,
                                tableRatioDecimalPlaces = tableRatioDecimalPlaces
                            };
                            
                            LogHelper.Info($"加载百分比转换配置: {savedConfig}");
                            return JToken.FromObject(new { success = true, data = configResult });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"加载百分比转换配置失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    // Preview takes the same parameters and range check as ConvertPercentage, but
                    // calls GetPercentageConversionPreview instead of the conversion and leaves
                    // the saved settings alone.
                    case "PreviewPercentage":
                        var previewMode = payload["mode"]?.ToString();
                        var previewPosition = payload["position"]?.ToString();
                        var previewPrefix = payload["prefix"]?.ToString();
                        var previewSuffix = payload["suffix"]?.ToString();
                        var previewDecimalPlaces = payload["decimalPlaces"]?.ToObject<int>() ?? 2;
                        var previewDivideBy100 = payload["divideBy100"]?.ToObject<bool>() ?? false;

                        LogHelper.Info($"收到PreviewPercentage请求，参数：mode={previewMode}, position={previewPosition}, prefix={previewPrefix}, suffix={previewSuffix}, decimalPlaces={previewDecimalPlaces}, divideBy100={previewDivideBy100}");
                        
                        if (previewDecimalPlaces < 0 || previewDecimalPlaces > 15)
                        {
                            return JToken.FromObject(new { success = false, message = "小数位数仅支持 0 到 15。" });
                        }

                        try
                        {
                              // The preview is computed through WordStaHandler's STA invoker, and
                              // its result is serialized by Json.NET into the values field.
                              var previewResult = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                              {
                                  return Miravik.Word.Component.WordEdit.GetPercentageConversionPreview(previewMode, previewPosition, previewPrefix, previewSuffix, previewDecimalPlaces, previewDivideBy100);
                              });
                            return JToken.FromObject(new { success = true, values = previewResult });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"预览百分比转换失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "GetDocumentInfo":
                        // Document details are read inside the STA call; with no active document
                        // this returns a failure, otherwise an object with hasSelection,
                        // documentName and wordCount and no success field.
                        return await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                        {
                            var info = WordStaHandler.Instance.GetApplication()?.ActiveDocument;
                            if (info == null)
                                return JToken.FromObject(new { success = false, message = "未检测到活动文档。" });

                            var hasSelection = Common.WordOperators.HasRealSelection(info.Application.Selection);
                            // Words.Count counts Word's word ranges, which include punctuation
                            // marks, so it can be higher than the word statistics Word displays.
                            var wordCountValue = info.Words.Count;
                            return JToken.FromObject(new { hasSelection, documentName = info.Name, wordCount = wordCountValue });
                        });

                    // Any other action name throws, leaving the error to whatever RegisterHandler
                    // does with handler exceptions.
                    default: throw new Exception($"未知操作: {action}");
                }
            });

            // Once the page reports ready, it receives a one-off NotifyMessage with a title and a
            // short description.
            form.AddOnReadyActionAsync(async web =>
            {
                form.SendSafeMessage("NotifyMessage", new { Title = "百分比转换器", Message = "支持数值转百分比显示等功能" });
            });
            return form;
        }

        /// <summary>
        /// Merges the mode and decimals of a conversion into the packed PercentageConverter setting
        /// and saves only when something differs. It parses the stored string with the same
        /// defaults as LoadPercentageConverterConfig, so both parsers must stay in step with the
        /// format written below. Errors are logged and not rethrown, and the method has no real
        /// await, so it runs to completion synchronously on the thread that calls it.
        /// </summary>
        private static async Task UpdatePercentageConverterConfigAsync(string mode, int decimalPlaces, bool divideBy100)
        {
            try
            {
                var currentConfig = Settings.Default.PercentageConverter ?? "normal;2;false,2";
                var parts = currentConfig.Split(';');
                
                // 压缩解析当前配置
                var currentMode = "normal";
                var currentDecimalPlaces = 2;
                var currentDivideBy100 = false;
                var currentTableRatioDecimalPlaces = 2;
                
                // 第1部分：输入模式
                if (parts.Length >= 1 && !string.IsNullOrWhiteSpace(parts[0]))
                {
                    currentMode = parts[0].Trim();
                }
                
                // 第2部分：normal 模式的小数位数
                if (parts.Length >= 2 && int.TryParse(parts[1].Trim(), out int currentDp))
                {
                    currentDecimalPlaces = currentDp;
                }
                
                // 第3、4部分：normal 的除以100和表格比率的小数位数
                if (parts.Length >= 3 && !string.IsNullOrWhiteSpace(parts[2]))
                {
                    var thirdParts = parts[2].Split(',');
                    
                    if (thirdParts.Length >= 1 && bool.TryParse(thirdParts[0].Trim(), out bool currentD100))
                    {
                        currentDivideBy100 = currentD100;
                    }
                    if (thirdParts.Length >= 2 && int.TryParse(thirdParts[1].Trim(), out int currentTrDp))
                    {
                        currentTableRatioDecimalPlaces = currentTrDp;
                    }
                }
                
                // configChanged records whether any stored part differs from the request, so an
                // unchanged request causes no write.
                bool configChanged = false;

                // tableRatio is matched without regard to case, and only the table ratio decimals
                // and the mode change while the normal decimals and divideBy100 stay as stored;
                // from normal;2;false,2, a tableRatio run with 3 decimals gives
                // tableRatio;2;false,3.
                if (string.Equals(mode, "tableRatio", StringComparison.OrdinalIgnoreCase))
                {
                    if (currentTableRatioDecimalPlaces != decimalPlaces)
                    {
                        currentTableRatioDecimalPlaces = decimalPlaces;
                        configChanged = true;
                    }
                    
                    if (!string.Equals(currentMode, "tableRatio", StringComparison.OrdinalIgnoreCase))
                    {
                        currentMode = "tableRatio";
                        configChanged = true;
                    }
                }
                else
                {
                    // Any other mode, null included, counts as normal and updates the mode, the
                    // normal decimals and divideBy100 while keeping the table ratio decimals; from
                    // tableRatio;2;false,3, a normal run with 4 decimals and true gives
                    // normal;4;true,3.
                    if (!string.Equals(currentMode, "normal", StringComparison.OrdinalIgnoreCase))
                    {
                        currentMode = "normal";
                        configChanged = true;
                    }
                    
                    if (currentDecimalPlaces != decimalPlaces)
                    {
                        currentDecimalPlaces = decimalPlaces;
                        configChanged = true;
                    }
                    
                    bool newDivideBy100 = divideBy100;
                    if (currentDivideBy100 != newDivideBy100)
                    {
                        currentDivideBy100 = newDivideBy100;
                        configChanged = true;
                    }
                }

                // Saving is skipped when nothing differs, so repeated conversions with the same
                // options do not rewrite the settings file.
                if (configChanged)
                {
                    // bool.ToString gives True or False, lowered here so the stored text matches
                    // the format of the default string.
                    string newConfig = $"{currentMode};{currentDecimalPlaces};{currentDivideBy100.ToString().ToLower()},{currentTableRatioDecimalPlaces}";
                    Settings.Default.PercentageConverter = newConfig;
                
                Settings.Default.Save();
                    LogHelper.Info($"更新百分比转换配置: {newConfig}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"更新百分比转换配置失败: {ex.Message}", ex);
            }

            await Task.CompletedTask;
        }

        #endregion

        #region 除以一万


        /// <summary>
        /// Opens the divide-by-ten-thousand page in a small task pane through WindowTask.Show,
        /// passing a factory that builds the control.
        /// </summary>
        public static void ShowConvertNumbersToWanUnit()
        {
            WindowTask.Show("除以一万", () => { return ConvertNumbersToWanUnit(); }, TaskPaneSizeType.Small);
        }

        /// <summary>
        /// Builds the ten-thousand page from WordHtml/ConvertNumbersToWanUnit.html and handles its
        /// Convert and LoadConfig actions.
        /// </summary>
        public static UserControl ConvertNumbersToWanUnit()
        {
            string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "ConvertNumbersToWanUnit.html");
            var form = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri) { Text = "除以一万" };
            InitializeWebPageTheme(form);

            form.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "Convert":
                        // Missing fields default to 2 decimal places and no thousands separator;
                        // the range check follows before any Word access.
                        var convertDecimalPlaces = payload["decimalPlaces"]?.ToObject<int>() ?? 2;
                        var useThousands = payload["useThousands"]?.ToObject<bool>() ?? false; // 默认false，不添加千分符

                        // 验证小数位数范围
                        if (convertDecimalPlaces < 0 || convertDecimalPlaces > 15)
                        {
                            return JToken.FromObject(new { success = false, message = "小数位数仅支持 0 到 15。" });
                        }

                        try
                        {
                            LogHelper.Info($"开始除以一万操作：decimalPlaces={convertDecimalPlaces}, useThousands={useThousands}");
                            
                            // The conversion runs through the STA invoker with TableTools.factorW
                            // as the factor and returns how many values it changed.
                            int appliedCount = await WordStaHandler.Instance.InvokeOnSTAAsync(() => TableTools.ConvertNumbersByUnit(1, TableTools.factorW, convertDecimalPlaces, useThousands));
                            
                            LogHelper.Info($"除以一万操作完成，应用到 {appliedCount} 个处理");
                            
                            // Options are saved only after at least one value was converted, so a
                            // run that finds nothing leaves the last successful options stored.
                            if (appliedCount > 0)
                            {
                                SaveConvertNumbersToWanUnitConfig(convertDecimalPlaces, useThousands);
                                LogHelper.Info($"执行了除以一万操作: 处理数量={appliedCount}");
                                return JToken.FromObject(new { success = true, message = $"已将 {appliedCount} 个数值除以1万。" });
                            }
                            else
                            {
                                return JToken.FromObject(new { success = false, message = "未找到可处理的数值，请确认光标位置或选中区域。" });
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"除以一万操作失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "LoadConfig":
                        return await HandleLoadConvertNumbersToWanUnitConfig(payload, form);

                    default: throw new Exception($"未知操作: {action}");
                }
            });

            return form;
        }

        /// <summary>
        /// Returns the stored options together with the custom factor. An empty
        /// ConvertNumbersToWanUnitConfig, or one that is not valid JSON, falls back to
        /// MigrateFromOldConfig. Otherwise the parsed JSON is returned as it stands, without
        /// checking its fields.
        /// </summary>
        private static async Task<JToken> HandleLoadConvertNumbersToWanUnitConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                var configStr = Settings.Default.ConvertNumbersToWanUnitConfig;
                LogHelper.Info($"读取到的原始配置: '{configStr}'");
                
                object convertToWanUnitConfig;
                
                // 判断新配置是否存在
                if (string.IsNullOrEmpty(configStr))
                {
                    // 新配置为空，尝试从旧配置迁移
                    convertToWanUnitConfig = MigrateFromOldConfig();
                }
                else
                {
                    try
                    {
                        // DeserializeObject<dynamic> returns a Json.NET token, so whatever keys
                        // the stored JSON holds are passed to the page unchanged as data.
                        convertToWanUnitConfig = JsonConvert.DeserializeObject<dynamic>(configStr);
                        LogHelper.Info($"使用新配置项: {configStr}");
                    }
                    catch (Exception)
                    {
                        // 反序列化失败，可能是旧格式，尝试迁移
                        LogHelper.Info("新配置格式错误，尝试从旧配置迁移");
                        convertToWanUnitConfig = MigrateFromOldConfig();
                    }
                }
                
                LogHelper.Info($"最终使用的配置: {JsonConvert.SerializeObject(convertToWanUnitConfig)}");
                
                // 加载可选的自定义万单位数值
                var customFactor = Settings.Default.ConvertNumbersToWanUnitCustomFactor;
                // An unset custom factor is reported as the string 10000, and nothing is written
                // back to the settings.
                if (string.IsNullOrEmpty(customFactor))
                {
                    customFactor = "10000"; // 默认值
                }
                
                LogHelper.Info($"加载自定义万单位数值: {customFactor}");
                
                // data carries the options object, and customFactor is sent beside it as a string.
                return JToken.FromObject(new { success = true, data = convertToWanUnitConfig, customFactor = customFactor });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Builds options from the two older settings and stores them as JSON in the new setting.
        /// Old values of 0 decimals and no thousands count as never set and return the defaults
        /// without saving. Otherwise 0 decimals becomes 2: old values 0 and true migrate to
        /// decimalPlaces 2 with useThousands true, while 4 and false migrate unchanged.
        /// </summary>
        private static object MigrateFromOldConfig()
        {
            try
            {
                int oldDecimalPlaces = Settings.Default.btnConvertNumbersToWanUnit_decimal;
                bool oldThousands = Settings.Default.btnConvertNumbersToWanUnit_thousands;
                
                // 只有在至少有一个旧配置存在时才迁移
                if (oldDecimalPlaces != 0 || oldThousands)
                {
                    var migratedConfig = new 
                    {
                        decimalPlaces = oldDecimalPlaces == 0 ? 2 : oldDecimalPlaces, // 防止0值
                        useThousands = oldThousands
                    };
                    
                    var migratedConfigStr = JsonConvert.SerializeObject(migratedConfig);
                    Settings.Default.ConvertNumbersToWanUnitConfig = migratedConfigStr;
                    // Storing the migrated JSON means later loads find a valid new setting and
                    // skip migration.
                    Settings.Default.Save();
                    
                    LogHelper.Info("成功从旧配置项迁移到新配置项");
                    return migratedConfig;
                }
            }
            catch (Exception ex)
            {
                // A failure while reading or saving is logged and falls through to the defaults
                // below.
                LogHelper.Error($"迁移旧配置失败: {ex.Message}", ex);
            }
            
            // 返回默认配置
            return GetDefaultConvertNumbersToWanUnitSettings();
        }

        /// <summary>
        /// The defaults match the Convert handler's fallbacks of 2 decimal places and no thousands
        /// separator.
        /// </summary>
        private static object GetDefaultConvertNumbersToWanUnitSettings()
        {
            return new
            {
                decimalPlaces = 2, // 默认保留2位小数
                useThousands = false
            };
        }

        /// <summary>
        /// Writes the options as JSON in the shape the load path reads back, e.g.
        /// {"decimalPlaces":3,"useThousands":true}; errors are only logged, so a save failure does
        /// not turn a finished conversion into a failed request.
        /// </summary>
        private static void SaveConvertNumbersToWanUnitConfig(int decimalPlaces, bool useThousands)
        {
            try
            {
                var config = new 
                {
                    decimalPlaces = decimalPlaces,
                    useThousands = useThousands
                };
                
                var configStr = JsonConvert.SerializeObject(config);
                Settings.Default.ConvertNumbersToWanUnitConfig = configStr;
                
                Settings.Default.Save();
                
                LogHelper.Info($"保存配置成功: decimalPlaces={decimalPlaces}, useThousands={useThousands}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存配置失败: {ex.Message}", ex);
            }
        }

        #endregion

        #region 表格计算器

        /// <summary>
        /// Builds the table calculator page from WordHtml/TableCalc.html. Its compute action covers
        /// cell arithmetic, column arithmetic and statistics, and the page can also request header
        /// refresh, percentage preview and conversion, and config loading.
        /// </summary>
        public static UserControl TableCalculator()
        {
            string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "TableCalc.html");
            var form = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri) { Text = "表格计算器" };
            InitializeWebPageTheme(form);

            form.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "compute":
                        // The string cast takes mode as sent, and anything other than cell, column
                        // or single is rejected before any other check.
                        var mode = (string)payload["mode"];
                        if (mode != "cell" && mode != "column" && mode != "single")
                        {
                            return JToken.FromObject(new { success = false, message = "不支持的计算模式。" });
                        }
                        var op = payload["op"]?.ToString();
                        // Cell and column modes need one of the four arithmetic operators; single
                        // mode skips this check and is validated by its own func field further
                        // down.
                        if (mode == "cell" || mode == "column")
                        {
                            if (op != "add" && op != "subtract" && op != "multiply" && op != "divide")
                            {
                                InfoBox.ShowInfoBox("请选择有效的加、减、乘、除运算。", "orange", 2000);
                                return JToken.FromObject(new { success = false, message = "不支持的运算类型。" });
                            }
                        }

                        // 为 "多列计算" 参数添加严格校验 
                        if (mode == "column")
                        {
                            // A column counts as empty when it is absent or a blank string; a
                            // number, including 0, passes, because the page sends 0-based column
                            // indices.
                            bool isColAEmpty = payload["colA"] == null || (payload["colA"].Type == JTokenType.String && string.IsNullOrWhiteSpace(payload["colA"].ToString()));
                            bool isColBEmpty = payload["colB"] == null || (payload["colB"].Type == JTokenType.String && string.IsNullOrWhiteSpace(payload["colB"].ToString()));
                            bool isColCEmpty = payload["colC"] == null || (payload["colC"].Type == JTokenType.String && string.IsNullOrWhiteSpace(payload["colC"].ToString()));

                            if (isColAEmpty || isColBEmpty || isColCEmpty)
                            {
                                InfoBox.ShowInfoBox("请选择完整的列信息。", "orange", 2000);
                                return JToken.FromObject(new { success = false, message = "请选择完整的列信息" });
                            }
                        }

                        try
                        {
                            switch (mode)
                            {
                                case "cell":
                                    // Cell mode maps the whole payload to CellCalcParams and
                                    // leaves the work to ComputeSelectedCellsNoUiAsync; a failed
                                    // result is returned as it is, and a success falls through to
                                    // the config save.
                                    var p = ((JToken)payload).ToObject<CellCalcParams>();
                                    
                                    var cellResult = await TableTools.ComputeSelectedCellsNoUiAsync(p.op, p.operand, p.decimals, p.useThousands);
                                    
                                    if (!cellResult.Value<bool>("success"))
                                    {
                                        return cellResult;
                                    }
                                    break;
                                case "column":
                                    var cp = ((JToken)payload).ToObject<ColumnCalcParams>();
                                    // Page indices are 0-based and Word table columns 1-based, so
                                    // a first column sent as 0 becomes column 1.
                                    var colA = cp.colA + 1; // 1-based
                                    var colB = cp.colB + 1;
                                    var colC = cp.colC + 1;
                                    // The column arithmetic runs through the STA invoker and
                                    // returns how many cells it wrote.
                                    var colProcessed = await WordStaHandler.Instance.InvokeOnSTAAsync(() => TableTools.ComputeColumnsInCurrentTable(cp.op, colA, colB, colA, colC, cp.decimals, cp.useThousands));
                                    // A negative count means no table was found at the cursor or
                                    // selection and fails the request; zero still counts as
                                    // success, with a yellow notice naming the kinds of rows that
                                    // were skipped.
                                    if (colProcessed < 0)
                                    {
                                        InfoBox.ShowInfoBox("请先将光标定位到要计算的表格内或选中该表格。", "orange", 2500);
                                        return JToken.FromObject(new { success = false, message = "未找到当前表格" });
                                    }
                                    InfoBox.ShowInfoBox(colProcessed > 0 ? ($"多列计算完成，共处理 {colProcessed} 个单元格。") : "未找到可处理的行；合并单元格、非数值或除数为零的行已跳过。", colProcessed > 0 ? "blue" : "yellow", 2000);
                                    // Headers are read again after the table changed and pushed as
                                    // setHeaders; a failure here is only logged, so it does not
                                    // undo the reported success.
                                    try
                                    {
                                        var headers = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                                        {
                                            var app = WordStaHandler.Instance.GetApplication();
                                            return GetCurrentTableHeaders(app?.ActiveDocument, app?.Selection);
                                        });
                                        form.SendEventToPage("setHeaders", headers);
                                        LogHelper.Info("多列计算完成，自动推送表头");
                                    }
                                    catch (Exception ex)
                                    {
                                        LogHelper.Error($"多列计算后获取表头失败: {ex.Message}", ex);
                                    }
                                    break;
                                case "single":
                                    StatCalcParams p3 = ((JToken)payload).ToObject<StatCalcParams>();
                                    
                                    // range must be col or sel and func one of sum, max, min or
                                    // avg, and the col range also needs a column index.
                                    if (p3.range != "col" && p3.range != "sel")
                                    {
                                        return JToken.FromObject(new { success = false, message = "不支持的统计范围。" });
                                    }
                                    if (p3.func != "sum" && p3.func != "max" && p3.func != "min" && p3.func != "avg")
                                    {
                                        return JToken.FromObject(new { success = false, message = "不支持的统计方式。" });
                                    }
                                    if (p3.range == "col" && !p3.col.HasValue)
                                    {
                                        InfoBox.ShowInfoBox("请选择目标列。", "orange", 2000);
                                        return JToken.FromObject(new { success = false, message = "请选择目标列" });
                                    }
                                    
                                    // For the col range the index moves to 1-based, so column 2
                                    // from the page becomes 3; the sel range passes 0.
                                    int colIndex = p3.range == "col" && p3.col.HasValue ? p3.col.Value + 1 : 0;
                                    var affected = await WordStaHandler.Instance.InvokeOnSTAAsync(() => TableTools.ComputeStatistics(WordStaHandler.Instance.GetApplication()?.ActiveDocument, p3.range, colIndex, p3.func, p3.decimals, p3.useThousands));
                                    // ComputeStatistics reports a negative count when there is no
                                    // table or the document cannot be written, and zero when
                                    // nothing was written, which the message ties to missing
                                    // numbers or == placeholders; both cases fail the request.
                                    if (affected < 0)
                                    {
                                        return JToken.FromObject(new { success = false, message = "未找到可统计的表格或文档不可写。" });
                                    }
                                    if (affected == 0)
                                    {
                                        return JToken.FromObject(new { success = false, message = "未写入统计结果：请确认存在数值和 == 占位符。" });
                                    }
                                    try
                                    {
                                        var headers = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                                        {
                                            var app = WordStaHandler.Instance.GetApplication();
                                            return GetCurrentTableHeaders(app?.ActiveDocument, app?.Selection);
                                        });
                                        form.SendEventToPage("setHeaders", headers);
                                        LogHelper.Info("数值统计完成，自动推送表头");
                                    }
                                    catch (Exception ex)
                                    {
                                        LogHelper.Error($"数值统计后获取表头失败: {ex.Message}", ex);
                                    }
                                    break;
                                default:
                                    LogHelper.Info($"未知的计算模式: {mode}");
                                    break;
                            }

                            LogHelper.Info($"执行了表格计算操作: 模式={mode}");

                            // The tab and all four forms are saved only when the page sent
                            // activeTab, and any form that is missing is passed as null.
                            if (payload["activeTab"] != null)
                            {
                                SaveTableCalcConfig(payload["activeTab"]?.ToString(),
                                    payload["cellForm"]?.ToObject<JObject>(), 
                                    payload["columnForm"]?.ToObject<JObject>(), 
                                    payload["statForm"]?.ToObject<JObject>(),
                                    payload["percentageForm"]?.ToObject<JObject>());
                            }
                            
                            return JToken.FromObject(new { success = true, message = "计算完成" });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"表格计算执行异常: {ex.Message}", ex);
                            // An exception from any compute mode is logged, shown in red for 3000
                            // ms and returned as a failure.
                            InfoBox.ShowInfoBox($"计算失败：{ex.Message}", "red", 3000);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "getHeaders":
                        try
                        {
                            // getHeaders both pushes setHeaders to the page and returns the same
                            // headers in its reply.
                            var headers = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                            {
                                var app = WordStaHandler.Instance.GetApplication();
                                return GetCurrentTableHeaders(app?.ActiveDocument, app?.Selection);
                            });
                            // 推送事件到前端更新头部
                            form.SendEventToPage("setHeaders", headers);
                            LogHelper.Info("响应getHeaders请求，推送表头");
                            return JToken.FromObject(new { success = true, headers = headers});
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"获取表头失败: {ex.Message}", ex);
                            InfoBox.ShowInfoBox($"刷新表头失败：{ex.Message}", "red", 3000);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "PreviewPercentage":
                        try
                        {
                            // Parameters are mapped to PercentageConversionParams instead of being
                            // read field by field, but the same 0 to 15 check applies.
                            var percentageParams = ((JToken)payload).ToObject<PercentageConversionParams>();
                            if (percentageParams.decimalPlaces < 0 || percentageParams.decimalPlaces > 15)
                            {
                                return JToken.FromObject(new { success = false, message = "小数位数仅支持 0 到 15。" });
                            }

                            var percentValues = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                            {
                              return WordEdit.GetPercentageConversionPreview(percentageParams.mode, percentageParams.position, percentageParams.prefix, percentageParams.suffix, percentageParams.decimalPlaces, percentageParams.divideBy100);
                            });
                            
                            // The count is read from the preview result, which is also returned as
                            // values.
                            LogHelper.Info($"预览百分比转换完成，共{percentValues.Count}项");
                            
                            return JToken.FromObject(new { success = true, values = percentValues, message = $"预览完成，共找到 {percentValues.Count} 个数值" });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"预览百分比转换失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "ConvertPercentage":
                        try
                        {
                            var percentageParams = ((JToken)payload).ToObject<PercentageConversionParams>();
                            if (percentageParams.decimalPlaces < 0 || percentageParams.decimalPlaces > 15)
                            {
                                return JToken.FromObject(new { success = false, message = "小数位数仅支持 0 到 15。" });
                            }

                            var convertResult = await WordEdit.ConvertToPercentageNoUiAsync(percentageParams.mode, percentageParams.position, percentageParams.prefix, percentageParams.suffix, percentageParams.decimalPlaces, percentageParams.divideBy100, false, true);
                            // A null or failed result shows its message in orange, or a fixed text
                            // when it has none, and returns the result or a failure built from
                            // that text.
                            if (convertResult == null || !convertResult.Value<bool>("success"))
                            {
                                var convertFailureMessage = convertResult?.Value<string>("message") ?? "百分比转换未完成。";
                                InfoBox.ShowInfoBox(convertFailureMessage, "orange", 3000);
                                return convertResult ?? JToken.FromObject(new { success = false, message = convertFailureMessage });
                            }

                            // Unlike compute, the config save here needs both activeTab and
                            // percentageForm to be present.
                            if (payload["activeTab"] != null && payload["percentageForm"] != null)
                            {
                                SaveTableCalcConfig(payload["activeTab"]?.ToString(), payload["cellForm"]?.ToObject<JObject>(), payload["columnForm"]?.ToObject<JObject>(), payload["statForm"]?.ToObject<JObject>(), payload["percentageForm"]?.ToObject<JObject>());
                            }

                            LogHelper.Info("百分比转换执行完成");
                            // A success is shown in blue for 2000 ms before the result is
                            // returned.
                            InfoBox.ShowInfoBox(convertResult.Value<string>("message"), "blue", 2000);
                            return convertResult;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"百分比转换失败: {ex.Message}", ex);
                            InfoBox.ShowInfoBox($"百分比转换失败：{ex.Message}", "red", 3000);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "LoadConfig":
                        // 加载最近使用的标签页和参数
                        return await HandleLoadTableCalcConfig(payload, form);
                    default: throw new Exception($"未知操作: {action}");

                }
            });

            // 添加 Ready 事件处理程序，页面加载完成后推送表头信息
            form.AddOnReadyActionAsync(async web =>
            {
                // After the page reports ready, this waits 500 ms and then pushes the current
                // table headers; any error is only logged, so the page has no headers until it
                // sends getHeaders.
                try
                {
                    // 延迟一小段时间，确保页面完全加载
                    await Task.Delay(500);
                    
                    // 获取表头信息并推送到前端
                    var headers = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                    {
                        var app = WordStaHandler.Instance.GetApplication();
                        return GetCurrentTableHeaders(app?.ActiveDocument, app?.Selection);
                    });
                    
                    // 推送事件到前端更新头部
                    form.SendEventToPage("setHeaders", headers);
                    LogHelper.Info("表格计算器已加载，表头信息已推送");
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"推送表头信息失败: {ex.Message}", ex);
                }
            });

            return form;
        }
        #endregion
    }
}
