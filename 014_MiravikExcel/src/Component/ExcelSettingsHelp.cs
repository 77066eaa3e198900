/*
 * Builds the Excel settings task pane as a web page and keeps every open copy in step with Excel.
 * ExcelSettings creates the page, adds it to a shared static list and wires a message handler that
 * reads or writes Excel options through ExcelCOM and adds two custom fill lists. The sheet and
 * workbook activation handlers share one 100 ms debounce timestamp, and each push sends the
 * current settings to every control in the list. When a pane closes, its control is removed, and
 * the Excel event handlers are unhooked only once the list is empty.
 */
using Miravik.Controls;
using Miravik.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;

namespace Miravik.Excel.Component
{
    public partial class ExcelSettingsHelp
    {
        // 列表支持多个设置页面实例
        private static List<WebViewUserControl> activeSettingsControls = new List<WebViewUserControl>();
        /// <summary>
        /// The delegate instance is kept so the same object can be passed to -= later;
        /// unsubscribing needs a delegate equal to the one that was added.
        /// </summary>
        private static AppEvents_WorkbookActivateEventHandler workbookActivateHandler;
        private static AppEvents_SheetActivateEventHandler sheetActivateHandler;
        /// <summary>
        /// Shared by both activation handlers, so a workbook switch and the sheet activation that
        /// follows it within 100 ms produce a single push.
        /// </summary>
        private static DateTime lastRefreshTime = DateTime.MinValue;
        /// <summary>
        /// Reset to false by UnregisterExcelEvents; UnregisterControlAndCleanupEvents reads it to
        /// decide whether any unhooking is needed.
        /// </summary>
        private static bool eventsRegistered = false; // 防止重复注册

        /// <summary>
        /// Turns a loosely typed front-end value into a bool: JSON booleans and strings
        /// "true"/"false" in any case parse directly, integer text maps non-zero to true, and
        /// anything else falls back to defaultValue. Examples: {"value":"0"} gives false,
        /// {"value":5} gives true, {"value":"yes"} gives defaultValue.
        /// </summary>
        private static bool ReadBool(JToken payload, string key, bool defaultValue)
        {
            // A null payload or a missing key gives a null token, so both cases fall through to
            // defaultValue.
            var token = payload == null ? null : payload[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            // The token's invariant-culture text is tried as a bool first; a JSON true becomes
            // "True", which bool.TryParse accepts because it ignores case.
            if (bool.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), out bool boolValue))
            {
                return boolValue;
            }

            // Only whole numbers parse here; "1.5" fails both attempts and returns defaultValue.
            if (int.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue))
            {
                return intValue != 0;
            }

            return defaultValue;
        }

        /// <summary>
        /// 获取当前Excel设置状态
        /// </summary>
        /// <returns>设置状态对象</returns>
        private static object GetCurrentExcelSettings()
        {
            // Any exception while reading an option is logged and turned into a null return, so
            // callers must check for null rather than catch.
            try
            {
                LogHelper.Info("开始创建ExcelCOM实例...");
                var excelCom = new ExcelCOM();
                LogHelper.Info("ExcelCOM实例创建成功");

                LogHelper.Info("开始获取各项设置...");
                // DisplayZeros, SingleColorPrint and PrecisionAsDisplayed are read from the new
                // instance, while CalculationAutomatic and EnterRightMove are static members of
                // ExcelCOM.
                var displayZeros = excelCom.DisplayZeros;
                LogHelper.Info($"DisplayZeros: {displayZeros}");

                var singleColorPrint = excelCom.SingleColorPrint;
                LogHelper.Info($"SingleColorPrint: {singleColorPrint}");

                var calculationAutomatic = ExcelCOM.CalculationAutomatic;
                LogHelper.Info($"CalculationAutomatic: {calculationAutomatic}");

                var enterRightMove = ExcelCOM.EnterRightMove;
                LogHelper.Info($"EnterRightMove: {enterRightMove}");

                var precisionAsDisplayed = excelCom.PrecisionAsDisplayed;
                LogHelper.Info($"PrecisionAsDisplayed: {precisionAsDisplayed}");

                // The anonymous object's property names become the JSON keys the page receives,
                // both in the GetExcelSettings reply and in RefreshSettings pushes, so renaming
                // one changes the front-end contract.
                var settings = new
                {
                    displayZeros = displayZeros,
                    singleColorPrint = singleColorPrint,
                    calculationAutomatic = calculationAutomatic,
                    enterRightMove = enterRightMove,
                    precisionAsDisplayed = precisionAsDisplayed
                };
                LogHelper.Info($"获取Excel设置成功: {JsonConvert.SerializeObject(settings)}");
                return settings;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取Excel设置失败: {ex.Message}");
                LogHelper.Error($"异常堆栈: {ex.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// Excel工作表切换事件处理函数
        /// </summary>
        private static void OnExcelSheetActivate(object sh)
        {
            // Every failure is caught and logged so an exception never escapes back into the Excel
            // event source.
            try
            {
                // 防抖：避免频繁事件，100ms内的重复事件将被忽略
                if (DateTime.Now - lastRefreshTime < TimeSpan.FromMilliseconds(100))
                {
                    LogHelper.Info("Excel工作表切换事件被防抖忽略");
                    return;
                }

                // The timestamp is updated before the list is checked, so an event that finds no
                // controls still starts a new 100 ms quiet window.
                lastRefreshTime = DateTime.Now;
                LogHelper.Info("Excel工作表切换事件触发，推送设置更新");
                LogHelper.Info($"currentSettingsControl状态: {(activeSettingsControls.Count > 0 ? "不为空" : "为空")}");

                if (activeSettingsControls.Count > 0)
                {
                    LogHelper.Info("开始获取当前Excel设置...");
                    // Settings are read once and the same object is sent to every control, so all
                    // panes receive identical values.
                    var currentSettings = GetCurrentExcelSettings();
                    LogHelper.Info($"获取设置结果: {(currentSettings != null ? "成功" : "失败")}");

                    if (currentSettings != null)
                    {
                        LogHelper.Info($"准备推送设置: {JsonConvert.SerializeObject(currentSettings)}");
                        LogHelper.Info($"当前活动控件数量: {activeSettingsControls.Count}");

                        // 推送给所有活动控件
                        int successCount = 0;
                        for (int i = 0; i < activeSettingsControls.Count; i++)
                        {
                            var control = activeSettingsControls[i];
                            // Each send has its own try/catch so one failing pane does not stop
                            // the others; successCount counts only the sends that did not throw.
                            try
                            {
                                LogHelper.Info($"开始向控件{i}推送RefreshSettings消息...");
                                control.SendSafeMessage("RefreshSettings", currentSettings);
                                successCount++;
                                LogHelper.Info($"✅ 控件{i}推送成功");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"❌ 控件{i}推送失败: {ex.Message}");
                            }
                        }

                        LogHelper.Info($"📊 推送完成统计: 成功{successCount}/{activeSettingsControls.Count}");
                    }
                    else
                    {
                        LogHelper.Error("获取Excel设置失败，无法推送更新");
                    }
                }
                else
                {
                    LogHelper.Error("currentSettingsControl为空，无法推送设置更新");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Excel工作表切换事件处理异常: {ex.Message}");
                LogHelper.Error($"异常堆栈: {ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// Excel工作簿切换事件处理函数
        /// </summary>
        private static void OnExcelWorkbookActivate(Workbook wb)
        {
            // Same flow as OnExcelSheetActivate and the same lastRefreshTime, so whichever
            // activation event comes first within 100 ms is the one that pushes.
            try
            {
                // 防抖：避免频繁事件，100ms内的重复事件将被忽略
                if (DateTime.Now - lastRefreshTime < TimeSpan.FromMilliseconds(100))
                {
                    // Unlike the sheet handler, a debounced workbook event returns without
                    // logging.
                    return;
                }
                
                lastRefreshTime = DateTime.Now;
                LogHelper.Info("Excel工作簿切换事件触发，推送设置更新");
                LogHelper.Info($"currentSettingsControl状态: {(activeSettingsControls.Count > 0 ? "不为空" : "为空")}");
                
                if (activeSettingsControls.Count > 0)
                {
                    LogHelper.Info("开始获取当前Excel设置（工作簿切换）...");
                    var currentSettings = GetCurrentExcelSettings();
                    LogHelper.Info($"获取设置结果（工作簿切换）: {(currentSettings != null ? "成功" : "失败")}");
                    
                    if (currentSettings != null)
                    {
                        LogHelper.Info($"准备推送设置（工作簿切换）: {JsonConvert.SerializeObject(currentSettings)}");
                        LogHelper.Info($"当前活动控件数量（工作簿切换）: {activeSettingsControls.Count}");

                        // 推送给所有活动控件
                        int successCount = 0;
                        for (int i = 0; i < activeSettingsControls.Count; i++)
                        {
                            var control = activeSettingsControls[i];
                            try
                            {
                                LogHelper.Info($"开始向控件{i}推送RefreshSettings消息（工作簿切换）...");
                                control.SendSafeMessage("RefreshSettings", currentSettings);
                                successCount++;
                                LogHelper.Info($"✅ 控件{i}推送成功（工作簿切换）");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"❌ 控件{i}推送失败（工作簿切换）: {ex.Message}");
                            }
                        }

                        LogHelper.Info($"📊 推送完成统计（工作簿切换）: 成功{successCount}/{activeSettingsControls.Count}");
                    }
                    else
                    {
                        LogHelper.Error("获取Excel设置失败（工作簿切换），无法推送更新");
                    }
                }
                else
                {
                    LogHelper.Info("没有活动控件（工作簿切换），跳过推送");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Excel工作簿切换事件处理异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Each call builds a new pane, so several panes can be open at once, and each one is
        /// tracked in activeSettingsControls until it closes. Returns null, after logging, if
        /// anything in the setup throws.
        /// </summary>
        public static UserControl ExcelSettings()
        {
            try
            {
                // The page is loaded from a local HTML file resolved by MiravikInfo.GetLocalUrl.
                var webviewUrl = MiravikInfo.GetLocalUrl(@"ExcelHtml\ExcelSettingsV2.html");
                var excelWindow = new WebViewUserControl(webviewUrl);

                // 添加控件到活动列表
                activeSettingsControls.Add(excelWindow);
                RegisterExcelEventsIfNeeded();

                // 添加WebView2准备就绪事件处理
                excelWindow.AddOnReadyActionAsync(async (CoreWebView2 webView) =>
                {
                    LogHelper.Info("WebView2已准备就绪，开始注册消息处理器");
                    await Task.CompletedTask;
                }
                );

                // Dispatches on the action string from the page: returning a JToken sends data
                // back, returning null sends nothing, and an exception is logged and rethrown.
                excelWindow.RegisterHandler(async (action, payload, id) =>
                    {
                        LogHelper.Info($"收到前端消息: action={action}, id={id}");

                        try
                        {
                            // A fresh ExcelCOM is created for every message, including actions
                            // that only use its static members or none at all.
                            var excelCom = new ExcelCOM();

                            switch (action)
                            {
                                case "GetExcelSettings":
                                    LogHelper.Info("获取Excel设置");
                                    var settings = GetCurrentExcelSettings();
                                    if (settings != null)
                                    {
                                        LogHelper.Info($"返回设置: {JsonConvert.SerializeObject(settings)}");
                                        return JToken.FromObject(settings);
                                    }
                                    else
                                    {
                                        // A null from GetCurrentExcelSettings is turned into an
                                        // exception here, so the page receives a failure instead
                                        // of an empty result.
                                        throw new Exception("无法获取Excel设置");
                                    }

                                case "UpdateDisplayZeros":
                                    // The defaults passed to ReadBool decide the outcome when the
                                    // page sends no usable value: DisplayZeros and
                                    // CalculationAutomatic default to true, and the other three
                                    // options to false.
                                    var displayZeros = ReadBool(payload, "value", true);
                                    excelCom.DisplayZeros = displayZeros;
                                    LogHelper.Info($"更新零值显示设置: {displayZeros}");
                                    return null;

                                case "UpdateSingleColorPrint":
                                    var singleColorPrint = ReadBool(payload, "value", false);
                                    excelCom.SingleColorPrint = singleColorPrint;
                                    LogHelper.Info($"更新单色打印设置: {singleColorPrint}");
                                    return null;

                                case "UpdateCalculationAutomatic":
                                    var calcAutomatic = ReadBool(payload, "value", true);
                                    ExcelCOM.CalculationAutomatic = calcAutomatic;
                                    LogHelper.Info($"更新自动重算设置: {calcAutomatic}");
                                    return null;

                                case "UpdateEnterRightMove":
                                    var enterRight = ReadBool(payload, "value", false);
                                    ExcelCOM.EnterRightMove = enterRight;
                                    LogHelper.Info($"更新回车右移设置: {enterRight}");
                                    return null;

                                case "UpdatePrecisionAsDisplayed":
                                    var precision = ReadBool(payload, "value", false);
                                    excelCom.PrecisionAsDisplayed = precision;
                                    LogHelper.Info($"更新当前精度设置: {precision}");
                                    return null;

                                // Adds a 256-entry custom list A…IV; an existing list is skipped
                                // inside AddCustomSequenceToExcel, so repeating the request does
                                // not report an error.
                                case "AddLetterSequence":
                                    LogHelper.Info("开始添加字母序号序列");
                                    AddLetterSequenceToExcel();
                                    LogHelper.Info("字母序号序列添加完成");
                                    return null;

                                // Adds a 99-entry custom list from 一 to 九十九, with the same skip
                                // for an existing list.
                                case "AddChineseNumberSequence":
                                    LogHelper.Info("开始添加大写中文数字序号序列到Excel自定义序列 (一～九十九)");
                                    AddChineseNumberSequenceToExcel();
                                    LogHelper.Info("大写中文数字序号序列添加完成");
                                    return null;

                                case "ShowConfirmDialog":
                                    // 显示确认对话框
                                    LogHelper.WriteLog("=== ShowConfirmDialog 开始处理 ===");
                                    LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");
                                    
                                    // The null-coalescing operator supplies a default through
                                    // JToken's implicit conversion from string, so a missing
                                    // message becomes "" and a missing title becomes "确认".
                                    var message = Convert.ToString(payload["message"] ?? "");
                                    var title = Convert.ToString(payload["title"] ?? "确认");
                                    LogHelper.Info($"确认对话框参数: title='{title}', message='{message}'");
                                    
                                    // Dialog failures are caught here and returned as an object
                                    // with success=false, so unlike other failures they reach the
                                    // page as a normal reply with an error text.
                                    try
                                    {
                                        LogHelper.Info("开始调用InfoBox.ShowConfirmDialog");
                                        var confirmResult = InfoBox.ShowConfirmDialog(message, title);
                                        LogHelper.Info($"确认对话框结果: {confirmResult}");
                                        
                                        var confirmResponse = new { 
                                            success = true, 
                                            confirmed = confirmResult,
                                            result = confirmResult ? "用户确认" : "用户取消"
                                        };
                                        
                                        LogHelper.Info($"返回响应: {JsonConvert.SerializeObject(confirmResponse)}");
                                        return JToken.FromObject(confirmResponse);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogHelper.Error($"确认对话框显示失败: {ex.Message}", ex);
                                        
                                        var errorResponse = new { 
                                            success = false, 
                                            confirmed = false,
                                            error = "确认对话框显示失败: " + ex.Message
                                        };
                                        
                                        LogHelper.Info($"返回错误响应: {JsonConvert.SerializeObject(errorResponse)}");
                                        return JToken.FromObject(errorResponse);
                                    }

                                // Unknown actions are only logged and produce a null reply, not an
                                // error.
                                default:
                                    LogHelper.WriteLog($"未知的Excel设置操作: {action}");
                                    return null;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"Excel设置处理异常: action={action}, error={ex.Message}");
                            throw;
                        }
                    }
                );

                // On close, the control is removed and the shared events are released if it was
                // the last pane.
                excelWindow.SetOnClosingCallback((webview) =>
                {
                    LogHelper.Info("Excel设置任务窗格关闭，清理控件注册");
                    // 使用统一的清理方法，确保事件被正确清理
                    UnregisterControlAndCleanupEvents(excelWindow);
                });

                return excelWindow;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"创建Excel设置页面失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 统一的控件注销和事件清理方法
        /// </summary>
        /// <param name="control">要注销的WebView控件</param>
        private static void UnregisterControlAndCleanupEvents(WebViewUserControl control)
        {
            // Exceptions are logged and swallowed so closing a pane never throws.
            try
            {
                LogHelper.Info($"🧹 开始注销控件，当前活动控件数量: {activeSettingsControls.Count}");
                
                // 1. 先移除控件
                var removed = activeSettingsControls.Remove(control);
                LogHelper.Info($"📤 控件移除结果: {(removed ? "成功" : "失败")}，移除后控件数量: {activeSettingsControls.Count}");
                
                // 2. 如果这是最后一个控件，立即清理事件
                if (activeSettingsControls.Count == 0 && eventsRegistered)
                {
                    LogHelper.Info("🎯 条件满足：没有活动控件且事件已注册，开始清理Excel事件");
                    UnregisterExcelEvents();
                    LogHelper.Info("✅ 已清理Excel事件（无活动控件）");
                }
                else if (activeSettingsControls.Count == 0 && !eventsRegistered)
                {
                    LogHelper.Info("ℹ️ 没有活动控件但事件未注册，无需清理");
                }
                else if (activeSettingsControls.Count > 0)
                {
                    LogHelper.Info($"ℹ️ 还有 {activeSettingsControls.Count} 个活动控件，保持事件注册");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"❌ 注销控件并清理事件时发生异常: {ex.Message}");
                LogHelper.Error($"异常堆栈: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// 取消Excel事件注册
        /// </summary>
        private static void UnregisterExcelEvents()
        {
            // Each handler is detached with the stored delegate and its field is set to null, so a
            // second call finds null fields and does nothing more.
            try
            {
                LogHelper.Info($"开始清理Excel事件，当前eventsRegistered状态: {eventsRegistered}");
                
                // 取消工作表切换事件注册
                if (Miravik.Common.ExcelHandler.Instance?.xlApp != null)
                {
                    if (sheetActivateHandler != null)
                    {
                        Miravik.Common.ExcelHandler.Instance.xlApp.SheetActivate -= sheetActivateHandler;
                        sheetActivateHandler = null; // 清理引用
                        LogHelper.Info("✅ 已取消Excel工作表切换事件注册");
                    }
                    else
                    {
                        LogHelper.Info("ℹ️ 工作表切换事件处理器为空，无需清理");
                    }
                    
                    // 取消工作簿切换事件注册
                    if (workbookActivateHandler != null)
                    {
                        Miravik.Common.ExcelHandler.Instance.xlApp.WorkbookActivate -= workbookActivateHandler;
                        workbookActivateHandler = null; // 清理引用
                        LogHelper.Info("✅ 已取消Excel工作簿切换事件注册");
                    }
                    else
                    {
                        LogHelper.Info("ℹ️ 工作簿切换事件处理器为空，无需清理");
                    }
                }
                else
                {
                    LogHelper.Warning("⚠️ Excel应用程序不可用，无法清理事件");
                }
                
                // Runs whether or not Excel was available, leaving eventsRegistered false for any
                // later registration check.
                eventsRegistered = false;
                LogHelper.Info("✅ Excel事件清理完成，eventsRegistered已设置为false");
                LogHelper.Info($"🔍 事件清理后验证: sheetActivateHandler={sheetActivateHandler}, workbookActivateHandler={workbookActivateHandler}, eventsRegistered={eventsRegistered}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"❌ 清理Excel事件时发生异常: {ex.Message}");
                LogHelper.Error($"异常堆栈: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// 添加字母序号序列到Excel自定义序列
        /// </summary>
        private static void AddLetterSequenceToExcel()
        {
            // Exceptions are logged and rethrown, so the message handler's catch logs them again
            // and passes them on.
            try
            {
                // 生成英文大写字母序列：A、B、C...Z，AA、AB，AC...AZ，BA、BB...IV
                var letterSequence = new System.Collections.Generic.List<string>();
                
                // 生成顺序：A~Z
                for (int i = 0; i < 26; i++)
                {
                    letterSequence.Add(((char)('A' + i)).ToString());
                }
                
                // 生成顺序：AA,AB,AC...AZ; BA,BB,BC,...BZ; CA,CB,...CZ; ...,IA,IB,IC,...IV
                // 按照Excel限制，遍历到IV
                for (int firstChar = 0; firstChar < 9; firstChar++) // I 的索引是 8，所以遍历 0~8
                {
                    char first = (char)('A' + firstChar);
                    for (int secondChar = 0; secondChar < 26; secondChar++)
                    {
                        char second = (char)('A' + secondChar);
                        string combination = first.ToString() + second.ToString();
                        
                        letterSequence.Add(combination);
                        
                        // 如果是 IV，就停止
                        if (combination == "IV")
                        {
                            break;
                        }
                    }
                    
                    // 如果已经添加到 IV，就停止外层循环
                    if (letterSequence.Count > 0 && letterSequence.Last() == "IV")
                    {
                        break;
                    }
                }
                
                // The name is used only in log messages; AddCustomList receives just the values.
                AddCustomSequenceToExcel("字母序号(A～IV)", letterSequence);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"添加字母序号序列失败: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 添加大写中文数字序号序列到Excel自定义序列 (一～九十九)
        /// </summary>
        private static void AddChineseNumberSequenceToExcel()
        {
            try
            {
                // 生成大写中文数字序列：一、二、三，十、二十，十一、二十五...九十九
                var chineseSequence = new System.Collections.Generic.List<string>();
                
                // 基础中文数字
                string[] chineseDigits = { "", "一", "二", "三", "四", "五", "六", "七", "八", "九" };
                // tensDigits[1] ("一十") is never read, because the tens == 1 branch writes "十"
                // instead.
                string[] tensDigits = { "", "一十", "二十", "三十", "四十", "五十", "六十", "七十", "八十", "九十" };
                
                // 1-9 的数字
                for (int i = 1; i <= 9; i++)
                {
                    chineseSequence.Add(chineseDigits[i]);
                }
                
                // 10-99 的数字
                for (int tens = 1; tens <= 9; tens++)
                {
                    // Tens 1 gives 十, 十一…十九 (10 entries). Each of tens 2 to 9 adds the bare tens
                    // word plus nine compounds, for example 二十, 二十一…二十九. Total: 9 + 10 + 8 × 10 =
                    // 99 entries, in the order 1 to 99.
                    if (tens == 1)
                    {
                        // 十开头的数字：十、十一、十二...十九
                        chineseSequence.Add("十");
                        for (int ones = 1; ones <= 9; ones++)
                        {
                            chineseSequence.Add("十" + chineseDigits[ones]);
                        }
                    }
                    else
                    {
                        // 二十、二十一...二十九，三十、三十一...
                        chineseSequence.Add(tensDigits[tens]);
                        for (int ones = 1; ones <= 9; ones++)
                        {
                            chineseSequence.Add(tensDigits[tens] + chineseDigits[ones]);
                        }
                    }
                }
                
                AddCustomSequenceToExcel("中文数字序号(一～九十九)", chineseSequence);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"添加中文数字序号序列失败: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 添加自定义序列到Excel应用程序
        /// </summary>
        /// <param name="sequenceName">序列名称（用于日志）</param>
        /// <param name="sequence">序列内容</param>
        private static void AddCustomSequenceToExcel(string sequenceName, System.Collections.Generic.List<string> sequence)
        {
            try
            {
                // A missing ExcelHandler instance or xlApp is turned into an exception, which the
                // outer catch then wraps again.
                if (Miravik.Common.ExcelHandler.Instance?.xlApp == null)
                {
                    throw new Exception("Excel应用程序未初始化");
                }
                
                var xlApp = Miravik.Common.ExcelHandler.Instance.xlApp;
                var sequenceArray = sequence.ToArray();
                
                try
                {
                    // Type.Missing leaves the optional second argument of AddCustomList at its
                    // default.
                    xlApp.AddCustomList(sequenceArray, Type.Missing);
                    
                    LogHelper.Info($"成功添加自定义序列: {sequenceName}，包含 {sequenceArray.Length} 个项目");
                }
                catch (System.Runtime.InteropServices.COMException comEx)
                {
                    // A COMException with this HResult, or one whose message contains "1004", is
                    // logged as an existing list and the method returns normally. Any other COM
                    // error is rethrown to the outer catch.
                    if (comEx.HResult == -2146827284 || comEx.Message.Contains("1004"))
                    {
                        LogHelper.Info($"自定义序列 '{sequenceName}' 已存在，跳过添加");
                        return;
                    }
                    
                    LogHelper.Error($"添加自定义序列时发生COM异常: {comEx.Message}");
                    throw;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"添加自定义序列到Excel失败: {ex.Message}");
                // The new exception's message carries the original message, which the message
                // handler logs before rethrowing.
                throw new Exception($"添加自定义序列失败: {ex.Message}");
            }
        }
    }
}
