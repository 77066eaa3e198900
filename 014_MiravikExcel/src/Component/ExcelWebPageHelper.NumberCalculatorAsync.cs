/*
 * Serves requests from a web page, each an action name with a JSON payload, and answers every one
 * with a JSON object that carries a success flag. The calculation action takes the current Excel
 * selection and reads and validates the operation, operand and display options from the payload.
 * It then hands them to NumberCalculator.PerformCalculation and shows the outcome in a message
 * box. Two actions save and reload the operand text and formula flag through Properties.Settings,
 * so the values one saves are what the other returns. A second dispatcher handles settings-page
 * actions, including a confirmation dialog, and neither method awaits anything, so each runs to
 * completion on the calling thread before its task is returned.
 */
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.Excel.RangeEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Resources;
using System.Threading.Tasks;

namespace Miravik.Excel.Component
{
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// 异步调用数值运算工具的方法并处理返回的JSON响应
        /// </summary>
        /// <param name="action">要调用的方法名</param>
        /// <param name="payload">传递给方法的数据</param>
        /// <returns>解析后的响应数据</returns>
        async Task<JToken> ProcessNumberCalculatorActionAsync(string action, JObject payload, string id)
        {
            // Any exception thrown in the branches below, whether from Excel interop or from a
            // malformed payload, lands in the final catch. That catch shows the error in a box and
            // returns it as a failure reply, so the page always gets JSON back.
            try
            {
                switch (action)
                {
                    case "PerformCalculation":
                        {
                            LogHelper.WriteLog($"=== PerformCalculation 开始处理 ===");
                            LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");
                            
                            // Reads the selection from the shared Excel application; a null result
                            // stops the action before any payload field is parsed.
                            Microsoft.Office.Interop.Excel.Range targetRange = GetCurrentUsedVisibleSelection(ExcelHandler.Instance.xlApp, 100000);
                            if (targetRange == null)
                            {
                                LogHelper.Error("当前选择不是Range对象");
                                Miravik.Mix.Controls.InfoBox.ShowError("请先选择一个单元格范围");
                                return JToken.FromObject(new { success = false, message = "请先选择一个单元格范围" });
                            }
                            LogHelper.Info($"选中范围: {targetRange.get_Address()}");

                            // A missing operation becomes an empty string, which the check further
                            // down rejects. Only the value "divide" is inspected in this method;
                            // every other operation name is forwarded to the calculator unchanged.
                            string operation = Convert.ToString(payload["operation"] ?? "");
                            // The operand is checked before the operation, so a payload with both
                            // a bad operand and an empty operation gets the number message rather
                            // than the operation message. A missing operand is passed the default
                            // 0 here, and the zero checks below decide whether that is acceptable.
                            if (!TryReadFiniteDouble(payload, "operand", 0.0, out double operand))
                            {
                                Miravik.Mix.Controls.InfoBox.ShowError("请输入有效的数值");
                                return JToken.FromObject(new { success = false, message = "请输入有效的数值" });
                            }

                            bool useFormula = ReadBool(payload, "useFormula", false);
                            // Precision is passed a default of 2 and the bounds 0 and
                            // MAX_DECIMAL_PLACES; the display mode on the next line defaults to
                            // "replace" and is forwarded as plain text.
                            int precision = ReadBoundedInt(payload, "precision", 2, 0, MAX_DECIMAL_PLACES);
                            string resultDisplay = Convert.ToString(payload["resultDisplay"] ?? "replace");

                            LogHelper.Info($"参数解析: operation={operation}, operand={operand}, useFormula={useFormula}, precision={precision}, resultDisplay={resultDisplay}");

                            if (string.IsNullOrEmpty(operation))
                            {
                                LogHelper.Error("运算类型为空");
                                Miravik.Mix.Controls.InfoBox.ShowError("运算类型不能为空");
                                return JToken.FromObject(new { success = false, message = "运算类型不能为空" });
                            }

                            if (!string.IsNullOrEmpty(operation))
                            {
                                if (double.IsNaN(operand) || double.IsInfinity(operand))
                                {
                                    Miravik.Mix.Controls.InfoBox.ShowError("请输入有效的数值");
                                    return JToken.FromObject(new { success = false, message = "请输入有效的数值" });
                                }
                                else if (operation != "divide" && operand == 0 )
                                {
                                    // For any operation other than divide, a zero operand is
                                    // accepted only when the raw field holds text. For example,
                                    // {"operand":0} gives "0" and continues, while a missing field
                                    // (null) or an empty string means the 0 came from the default,
                                    // so the user is asked to enter a number.
                                    string operandText = (payload["operand"])?.ToString();
                                    if (string.IsNullOrEmpty(operandText))        // 默认值0
                                    {
                                        Miravik.Mix.Controls.InfoBox.ShowError("请先输入运算数");
                                        return JToken.FromObject(new { success = false, message = "请先输入运算数" });
                                    }
                                }

                                // Division by zero is rejected here whether the zero was typed or
                                // came from the default, because the branch above skips divide.
                                if (operation == "divide" && operand == 0)
                                {
                                    LogHelper.Error("除法运算的除数不能为0");
                                    Miravik.Mix.Controls.InfoBox.ShowError("除数不能为0");
                                    return JToken.FromObject(new { success = false, message = "除法运算的除数不能为0" });
                                }
                            }

                            // The shared application, the selection and the parsed parameters go
                            // to the calculator, whose result supplies the success flag, message
                            // and processed cell count returned below.
                            var result = NumberCalculator.PerformCalculation(
                                ExcelHandler.Instance.xlApp,
                                targetRange,
                                operation,
                                operand,
                                useFormula,
                                precision,
                                resultDisplay,
                                false
                            );
                            
                            LogHelper.Info($"数值运算完成，结果: {JsonConvert.SerializeObject(result)}");
                            // The calculator's message is shown in an info or error box and also
                            // returned, so the dialog and the page report the same text.
                            if (result.Success)
                            {
                                Miravik.Mix.Controls.InfoBox.ShowInfo(result.Message);
                            }
                            else
                            {
                                Miravik.Mix.Controls.InfoBox.ShowError(result.Message);
                            }

                            return JToken.FromObject(new
                            {
                                success = result.Success,
                                message = result.Message,
                                processedCells = result.ProcessedCells
                            });
                        }

                    case "SaveCalculatorSettings":
                        {
                            LogHelper.WriteLog($"=== SaveCalculatorSettings 开始处理 ===");
                            LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");
                            
                            // If the payload has no settings object, indexing it throws and the
                            // outer catch returns a failure. A missing operandValue is stored as
                            // the text "0".
                            var settings = payload["settings"];
                            string operandValue = Convert.ToString(settings["operandValue"] ?? "0");
                            bool useFormula = ReadBool(settings, "useFormula", false);
                            
                            LogHelper.Info($"设置参数: operandValue={operandValue}, useFormula={useFormula}");
                            
                            // 保存到Excel设置
                            Miravik.Excel.Properties.Settings.Default.btnAddSubMultDivisionOperandValue = operandValue;
                            Miravik.Excel.Properties.Settings.Default.btnAddSubMultDivisionUseFormula = useFormula;
                            // Save writes both values to the user settings store so that
                            // LoadCalculatorSettings can return them in a later session; without
                            // it the change stays in memory for the current process only.
                            Miravik.Excel.Properties.Settings.Default.Save();

                            LogHelper.Info("计算器设置保存成功");
                            return JToken.FromObject(new { success = true, message = "设置保存成功" });
                        }

                    case "LoadCalculatorSettings":
                        {
                            LogHelper.WriteLog($"=== LoadCalculatorSettings 开始处理 ===");
                            LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");
                            
                            // Returns what SaveCalculatorSettings stored, sending the operand back
                            // as text rather than a number; a null stored text is reported as "0",
                            // matching the save default.
                            string operandValue = Miravik.Excel.Properties.Settings.Default.btnAddSubMultDivisionOperandValue ?? "0";
                            bool useFormula = Miravik.Excel.Properties.Settings.Default.btnAddSubMultDivisionUseFormula;
                            
                            LogHelper.Info($"读取到的设置: operandValue={operandValue}, useFormula={useFormula}");
                            
                            return JToken.FromObject(new
                            {
                                success = true,
                                settings = new
                                {
                                    operandValue = operandValue,
                                    useFormula = useFormula
                                },
                                message = "设置加载成功"
                            });
                        }

                    // Unrecognised actions are logged, shown in an error box and answered with a
                    // failure that names the action.
                    default:
                        LogHelper.WriteLog($"未知的数值运算工具操作请求: {action}");
                        Miravik.Mix.Controls.InfoBox.ShowError($"未知的操作请求: {action}");
                        return JToken.FromObject(new { success = false, message = $"未知的操作请求: {action}" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"数值运算工具操作失败: {ex.Message}", ex);
                Miravik.Mix.Controls.InfoBox.ShowError($"数值运算工具操作失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = $"{ex.Message}" });
            }
        }

        /// <summary>
        /// Dispatches settings-page actions in the same shape as the calculator method: switch on
        /// the action, always answer with a JSON object, and turn exceptions into failure replies.
        /// Unlike the calculator method, its unknown-action branch and outer catch only log and
        /// show no error box.
        /// </summary>
        async Task<JToken> ProcessExcelSettingsActionAsync(string action, JObject payload, string id)
        {
            try
            {
                // Logging happens before dispatch, so every request, including unknown actions,
                // leaves its action name and full payload in the log.
                LogHelper.WriteLog($"=== ExcelSettingsV2 {action} 开始处理 ===");
                LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");
                
                switch (action)
                {
                    case "GetExcelSettings":
                        {
                            // Returns a fixed object built from constants; no Excel state or saved
                            // setting is read to produce it.
                            var settings = new
                            {
                                success = false,
                                authenticasuccess = true
                            };
                            LogHelper.Info($"返回Excel设置: {Newtonsoft.Json.JsonConvert.SerializeObject(settings)}");
                            return JToken.FromObject(settings);
                        }
                    case "UpdatePrecisionAsDisplayed":
                        {
                            bool value = ReadBool(payload, "value", false);
                            LogHelper.Info($"更新精度设置: {value}");
                            return JToken.FromObject(new { success = true, message = "精度设置已更新" });
                        }
                    case "AddToCustomList":
                        {
                            LogHelper.Info("添加到自定义序列");
                            return JToken.FromObject(new { success = true, message = "已添加到自定义序列" });
                        }
                    case "ShowConfirmDialog":
                        {
                            LogHelper.WriteLog($"=== ShowConfirmDialog 开始处理 ===");
                            LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");
                            
                            // A missing message becomes an empty string and a missing title falls
                            // back to "确认".
                            string message = Convert.ToString(payload["message"] ?? "");
                            string title = Convert.ToString(payload["title"] ?? "确认");
                            
                            LogHelper.Info($"确认对话框参数: title='{title}', message='{message}'");
                            
                            // This inner try keeps a dialog failure inside this branch. The reply
                            // then carries success=false with confirmed=false, so the page can
                            // tell a failed dialog apart from a user who cancelled (success=true,
                            // confirmed=false).
                            try
                            {
                                LogHelper.Info("开始调用InfoBox.ShowConfirmDialog");
                                bool result = Miravik.Mix.Controls.InfoBox.ShowConfirmDialog(message, title);
                                LogHelper.Info($"确认对话框结果: {result}");
                                
                                var response = new
                                {
                                    success = true,
                                    confirmed = result,
                                    message = result ? "用户确认" : "用户取消"
                                };
                                
                                LogHelper.Info($"返回响应: {JsonConvert.SerializeObject(response)}");
                                return JToken.FromObject(response);
                            }
                            catch (Exception dialogEx)
                            {
                                LogHelper.Error($"确认对话框显示失败: {dialogEx.Message}", dialogEx);
                                var errorResponse = new
                                {
                                    success = false,
                                    confirmed = false,
                                    message = $"确认对话框显示失败: {dialogEx.Message}"
                                };
                                LogHelper.Info($"返回错误响应: {JsonConvert.SerializeObject(errorResponse)}");
                                return JToken.FromObject(errorResponse);
                            }
                        }

                    // Unknown settings actions get a failure reply naming the action, without a
                    // dialog.
                    default:
                        LogHelper.WriteLog($"未知的Excel设置操作请求: {action}");
                        return JToken.FromObject(new { success = false, message = $"未知的操作请求: {action}" });
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and only its message is returned to the page.
                LogHelper.Error($"Excel设置操作失败: {ex.Message}", ex);
                return JToken.FromObject(new { success = false, message = $"{ex.Message}" });
            }
        }
    }
}
