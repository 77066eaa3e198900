/*
 * Builds a WebView-hosted panel that adds, changes and removes text sequence numbers in the
 * selected Excel cells, and routes the messages its HTML page posts to handlers. Fill, modify and
 * delete requests read payload fields through the defaulting helpers, then move onto the Excel STA
 * thread. There ExecuteUndoableOperation narrows the selection to its used visible cells, enforces
 * a size cap, snapshots the cells for undo and runs the matching SmartFunctions call. The static
 * cellForm flag is set from the page and passed into fill and modify, while the chosen style is
 * stored in the INI file and sent back when the page loads its config.
 */
using Miravik.Common;
using Miravik.Model.Enum;
using Miravik.Mix;
using Miravik.Mix.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using excel = Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
namespace Miravik.Excel.Controls
{
    /// <summary>
    /// 智能文本序号用户控件
    /// </summary>
    public class SmartTextNumberingUserControl
    {

        /// <summary>
        /// Shared by every control this class creates. It is changed only by "CellFormChanged"
        /// messages and is read when fill or modify runs and when config is loaded.
        /// </summary>
        public static bool cellForm = false;

        /// <summary>
        /// 允许处理的最大单元格数量
        /// </summary>
        private const long MaxCellCount = 50000L;

        /// <summary>
        /// Returns the operation's own result. It returns false with errorMsg set when the
        /// selection, size or snapshot checks fail, and in those cases the operation never runs.
        /// When the operation itself returns false, errorMsg stays empty so callers can fall back
        /// to the operation's message.
        /// </summary>
        internal static bool ExecuteUndoableOperation(Func<bool> operation, string undoTitle, string incompleteUndoTitle, out string errorMsg)
        {
            errorMsg = "";

            // The selection is read from the application instead of being passed in, so the
            // snapshot covers whatever the operation will act on when it reads the selection
            // itself.
            excel.Range selection = ((excel._Application)ExcelHandler.Instance.xlApp).Selection as excel.Range;
            if (selection == null)
            {
                errorMsg = "请选择单元格范围。";
                return false;
            }

            // Cuts the selection down to used visible cells, using MaxCellCount as the limit. A
            // null result means nothing is left to process.
            excel.Range targetRange = ExcelCommon.UsedVisibleRange(selection, MaxCellCount);
            if (targetRange == null)
            {
                errorMsg = "选区内没有可处理的已用可见单元格。";
                return false;
            }

            long cellCount;
            try
            {
                // GetRangeCellCount turns read errors into long.MaxValue, so an unreadable size is
                // caught by the size check below rather than here.
                cellCount = GetRangeCellCount(targetRange);
            }
            catch (Exception countEx)
            {
                LogHelper.Info("统计智能文本序号选区大小失败，已跳过处理: " + countEx.Message);
                errorMsg = "无法确认选区大小，请缩小选区后重试。";
                // The range is released by hand on these early returns because the try/finally
                // that releases it has not started yet.
                ReleaseRange(targetRange);
                return false;
            }

            // The cap is inclusive: 50,000 cells pass, while 50,001 are rejected with the count
            // formatted with separators. A long.MaxValue count from a failed read lands here too.
            if (cellCount > MaxCellCount)
            {
                errorMsg = string.Format("段落编号处理区域过大（{0:N0} 个单元格），请缩小选区后重试。", cellCount);
                ReleaseRange(targetRange);
                return false;
            }

            // Opens an undo session. Every path below ends it with exactly one Commit or Abort.
            string undoId = UnDoManager.Begin("IxmeZo");
            bool snapshotPrepared = false;
            try
            {
                excel.Worksheet worksheet = targetRange.Worksheet;
                if (worksheet == null)
                {
                    UnDoManager.Abort(undoId);
                    errorMsg = "无法获取当前工作表，请重新选择单元格后重试。";
                    return false;
                }

                // The snapshot is taken before the operation runs so that the undo entry holds the
                // original cell contents.
                UnDoManager.SnapshotRangeLite(undoId, worksheet.Name, targetRange, UnDoOperationType.Complex, null, false, false);
                string snapshotReason;
                // If the snapshot cannot restore the range exactly, the session is aborted and the
                // operation is skipped, so no edit is made without a full undo.
                if (!UnDoManager.CanRestoreExactly(undoId, out snapshotReason))
                {
                    UnDoManager.Abort(undoId);
                    errorMsg = "无法创建完整的文本编号撤销快照：" + snapshotReason;
                    return false;
                }

                snapshotPrepared = true;
                // The operation returns true only when it completed. A false result aborts the
                // session, leaving no undo entry for a run its own checks refused.
                bool operationCompleted = operation();
                if (operationCompleted)
                {
                    UnDoManager.Commit(undoId, undoTitle);
                }
                else
                {
                    UnDoManager.Abort(undoId);
                }
                return operationCompleted;
            }
            catch
            {
                // Once the snapshot exists, the throwing operation may already have changed cells,
                // so the entry is committed under the "incomplete" title to keep a way back. The
                // exception is still rethrown to the caller.
                if (snapshotPrepared)
                {
                    UnDoManager.Commit(undoId, incompleteUndoTitle);
                }
                else
                {
                    UnDoManager.Abort(undoId);
                }
                throw;
            }
            finally
            {
                // Runs on every exit after the try begins, including the null-worksheet return, so
                // the narrowed range is released exactly once.
                ReleaseRange(targetRange);
            }
        }

        /// <summary>
        /// 释放临时区域的 COM 对象
        /// </summary>
        private static void ReleaseRange(excel.Range range)
        {
            // Null or non-COM values are skipped. Release errors are only logged so that cleanup
            // cannot replace the caller's result.
            if (range == null || !Marshal.IsComObject(range))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("释放智能文本序号临时区域失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 在 Excel STA 线程执行（自动封送）
        /// </summary>
        private static Task<T> RunOnExcelStaAsync<T>(Func<T> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            ExcelStaDispatcher dispatcher = ExcelStaDispatcher.Instance;
            // Already on the dispatcher thread, the action runs inline and its result is wrapped,
            // so the thread never waits on itself. Otherwise InvokeAsync marshals the action
            // there.
            if (dispatcher.IsOnDispatcherThread)
            {
                return Task.FromResult(action());
            }

            return dispatcher.InvokeAsync(action);
        }

        /// <summary>
        /// 获取区域的单元格数量，读取失败时按最大值处理
        /// </summary>
        private static long GetRangeCellCount(excel.Range range)
        {
            // A null or unreadable range counts as long.MaxValue, so the caller's limit check
            // rejects it rather than processing a range of unknown size.
            if (range == null)
            {
                return long.MaxValue;
            }

            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("SmartTextNumberingUserControl.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// 创建智能文本序号用户控件
        /// </summary>
        /// <returns>返回WebView用户控件</returns>
        public static UserControl CreateControl()
        {
            // The page is loaded as a file URI from the ExcelHtml folder under the application
            // base directory.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var filePath = Path.Combine(baseDir, "ExcelHtml", "SmartTextNumberingV3.html");
            var url = new Uri(filePath).AbsoluteUri;
            var form = new WebViewUserControl(url);

            // Each message returns a JToken reply to the page, and null means no payload. Any
            // exception, including ones rethrown by ExecuteUndoableOperation, becomes an object
            // with success false and the exception message.
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    string errorMsg = "";
                    // startNumber and errorMsg are captured by the fill and modify lambdas. The
                    // inner SmartFunctions calls write errorMsg on the Excel thread, and it is
                    // read after the await.
                    int startNumber = 0;
                    switch (action)
                    {
                        case "CallForStyle":
                            return null;

                        case "LoadConfig":
                            return await HandleLoadConfig(form);

                        case "ChangeSelectedValue":
                            comboBoxStyle_SelectedIndexChanged(payload["data"].ToString());
                            return null;
                        case "CellFormChanged":
                            // Keeps the current value when "data" is missing or does not parse as
                            // a bool.
                            cellForm = GetBoolValue(payload, "data", cellForm);
                            return null;
                        case "fillNumber":
                            // 获取参数
                            string numText = payload["num"]?.ToString() ?? "";

                            // 验证数字
                            if (!int.TryParse(numText, out startNumber))
                            {
                                // A start number that is not an integer, such as "3a" or "", gets
                                // a text reply and Excel is not touched.
                                return JToken.FromObject("请输入有效数字");
                            }
                            // Defaults when a field is missing or invalid: interval 1, empty
                            // prefix and suffix, and skipEmpty false.
                            var interval = GetIntValue(payload, "interval", 1);
                            var prefix = payload["prefix"]?.ToString() ?? "";
                            var suffix = payload["suffix"]?.ToString() ?? "";
                            var skipEmpty = GetBoolValue(payload, "skipEmpty", false);

                            // 获取新参数
                            var resetCondition = payload["resetCondition"]?.ToString() ?? "none";
                            var resetText = payload["resetText"]?.ToString() ?? "";
                            // resetCondition defaults to "none", resetStartNumber to 1, and
                            // addSpaceAfterNumber to true.
                            var resetStartNumber = GetIntValue(payload, "resetStartNumber", 1);
                            var addSpaceAfterNumber = GetBoolValue(payload, "addSpaceAfterNumber", true);
                            string fillUndoError = "";
                            // The whole undo wrapper runs on the Excel STA thread, and the number
                            // is filled from the "data" style value plus the current cellForm.
                            bool fillSucceeded = await RunOnExcelStaAsync(() =>
                                ExecuteUndoableOperation(
                                    () => Miravik.Mix.Controls.SmartFunctions.Instance.AddTextNumberingAdvanced(startNumber, payload["data"].ToString(), interval, prefix, suffix, skipEmpty, resetCondition, resetText, resetStartNumber, addSpaceAfterNumber, out errorMsg, cellForm),
                                    "撤销 智能填充序号 操作",
                                    "撤销 未完成的智能填充序号 操作",
                                    out fillUndoError));

                            if (!fillSucceeded)
                            {
                                // The wrapper's own message, covering selection, size or snapshot
                                // problems, takes priority. Otherwise the message from
                                // SmartFunctions is shown. For example, having no range selected
                                // shows the "please select a cell range" text.
                                string fillMessageText = string.IsNullOrWhiteSpace(fillUndoError) ? errorMsg : fillUndoError;
                                System.Windows.Forms.MessageBox.Show(fillMessageText);
                            }
                            return null;
                        // Deleting needs only the prefix and suffix. It does no number parsing and
                        // ignores cellForm.
                        case "deleteNumber":
                            var deletePrefix = payload["prefix"]?.ToString() ?? "";
                            var deleteSuffix = payload["suffix"]?.ToString() ?? "";
                            string deleteUndoError = "";
                            bool deleteSucceeded = await RunOnExcelStaAsync(() =>
                                ExecuteUndoableOperation(
                                    () => Miravik.Mix.Controls.SmartFunctions.Instance.DelSerialnumberAdvanced(deletePrefix, deleteSuffix, out errorMsg),
                                    "撤销 删除序号 操作",
                                    "撤销 未完成的删除序号 操作",
                                    out deleteUndoError));

                            if (!deleteSucceeded)
                            {
                                string deleteMessageText = string.IsNullOrWhiteSpace(deleteUndoError) ? errorMsg : deleteUndoError;
                                System.Windows.Forms.MessageBox.Show(deleteMessageText);
                            }
                            return null;

                        // Mirrors fill with separately named locals, but calls
                        // ModifySerialnumberAdvanced and uses its own undo titles.
                        case "modifyNumber":
                            // 获取参数
                            string modifyNumText = payload["num"]?.ToString() ?? "";
            
                            // 验证数字
                            if (!int.TryParse(modifyNumText, out startNumber))
                            {
                                return JToken.FromObject("请输入有效数字");
                            }
                            var modifyInterval = GetIntValue(payload, "interval", 1);
                            var modifyPrefix = payload["prefix"]?.ToString() ?? "";
                            var modifySuffix = payload["suffix"]?.ToString() ?? "";
                            var modifySkipEmpty = GetBoolValue(payload, "skipEmpty", false);
                            
                            // 获取新参数
                            var modifyResetCondition = payload["resetCondition"]?.ToString() ?? "none";
                            var modifyResetText = payload["resetText"]?.ToString() ?? "";
                            var modifyResetStartNumber = GetIntValue(payload, "resetStartNumber", 1);
                            var modifyAddSpaceAfterNumber = GetBoolValue(payload, "addSpaceAfterNumber", true);
                            string modifyUndoError = "";
                            bool modifySucceeded = await RunOnExcelStaAsync(() =>
                                ExecuteUndoableOperation(
                                    () => Miravik.Mix.Controls.SmartFunctions.Instance.ModifySerialnumberAdvanced(startNumber, payload["data"].ToString(), modifyInterval, modifyPrefix, modifySuffix, modifySkipEmpty, modifyResetCondition, modifyResetText, modifyResetStartNumber, modifyAddSpaceAfterNumber, out errorMsg, cellForm),
                                    "撤销 修改序号文本 操作",
                                    "撤销 未完成的修改序号文本 操作",
                                    out modifyUndoError));

                            if (!modifySucceeded)
                            {
                                string modifyMessageText = string.IsNullOrWhiteSpace(modifyUndoError) ? errorMsg : modifyUndoError;
                                System.Windows.Forms.MessageBox.Show(modifyMessageText);
                            }
                            return null;

                        // Unknown actions, like "CallForStyle", get no reply and change nothing.
                        default:
                            return null;
                    }
                }
                catch (Exception ex)
                {
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });

            return form;
        }



        /// <summary>
        /// 编号样式选择框选中改变事件处理
        /// </summary>
        /// <param name="selectedStyle">选中的样式值</param>
        private static void comboBoxStyle_SelectedIndexChanged(string selectedStyle)
        {
            // 保存选中的样式到配置
            IniFunction.writeString("SmartTextNumbering", "Style", selectedStyle, IniFunction.FileName);
        }

        #region 辅助方法

        /// <summary>
        /// 获取整数值
        /// </summary>
        private static int GetIntValue(JToken payload, string key, int defaultValue)
        {
            // A missing key, a null value or text that is not an integer returns the default, so
            // "2" gives 2 but "2.5" gives defaultValue. Errors from indexing the payload are
            // logged and also fall back to the default.
            try
            {
                var value = payload[key];
                if (value != null && int.TryParse(value.ToString(), out int result))
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"获取整数值失败 {key}: {ex.Message}");
            }
            return defaultValue;
        }

        /// <summary>
        /// 获取布尔值
        /// </summary>
        private static bool GetBoolValue(JToken payload, string key, bool defaultValue)
        {
            try
            {
                var value = payload[key];
                // bool.TryParse accepts "true" or "False" in any case, and a JSON boolean's
                // ToString yields "True" or "False". Anything else falls back to defaultValue.
                if (value != null && bool.TryParse(value.ToString(), out bool result))
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"获取布尔值失败 {key}: {ex.Message}");
            }
            return defaultValue;
        }
        /// <summary>
        /// 处理配置加载请求
        /// </summary>
        private static async Task<JToken> HandleLoadConfig(WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== SmartTextNumbering LoadConfig 开始处理 ===");

                // The stored style defaults to "1" when the INI key is absent. The current
                // cellForm is included so the page can restore its state.
                var config = new
                {
                    selectedStyle = IniFunction.getString("SmartTextNumbering", "Style", "1", IniFunction.FileName),
                    numberStyles = GetNumberStyleOptions(),
                    cellForm
                };  

                var response = new
                {
                    success = true,
                    config = config,
                    message = "配置加载成功"
                };

                // The same response is both pushed as a "ConfigLoaded" message and returned as the
                // reply to the request.
                form.SendSafeMessage("ConfigLoaded", response);
                return JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);

                // The fallback still reports success true, with style "1" and the current
                // cellForm, so the page can render its controls.
                var defaultConfig = new
                {
                    success = true,
                    config = new
                    {
                        selectedStyle = "1",
                        numberStyles = GetNumberStyleOptions(),
                        cellForm
                    },
                    message = "配置加载失败，使用默认配置"
                };

                form.SendSafeMessage("ConfigLoaded", defaultConfig);
                return JToken.FromObject(defaultConfig);
            }
        }

        /// <summary>
        /// 获取编号样式选项
        /// 动态从NumberStyle枚举获取描述信息作为显示文本
        /// </summary>
        private static List<object> GetNumberStyleOptions()
        {
            // Builds one entry per enum value. The display text comes from the Description
            // attribute, or from the member name when there is none, and the prefix and suffix
            // come from NumberStyleConfig.
            var options = new List<object>();
            var enumType = typeof(NumberEnum);

            // 遍历枚举的所有值
            foreach (NumberEnum enumValue in Enum.GetValues(enumType))
            {
                // 获取枚举字段信息
                var field = enumType.GetField(enumValue.ToString());
                if (field != null)
                {
                    // 获取Description特性
                    var descriptionAttribute = field.GetCustomAttribute<DescriptionAttribute>();
                    var description = descriptionAttribute?.Description ?? enumValue.ToString();

                    // 获取枚举值的数值
                    var enumNumericValue = (int)enumValue;

                    // 获取样式符号
                    var styleSymbol = NumberStyleConfig.Get(enumValue);

                    options.Add(new
                    {
                        value = enumNumericValue.ToString(), // 将枚举值转换为字符串
                        text = description,     // 显示文本
                        prefix = styleSymbol.Prefix,  // 左侧符号
                        suffix = styleSymbol.Suffix   // 右侧符号
                    });
                }
            }

            // 按枚举值排序
            return options.OrderBy(x => {
                // The entries are anonymous objects in a List<object>, so "value" is read by
                // reflection and sorted numerically. This puts "10" after "2", unlike string
                // order.
                var property = x.GetType().GetProperty("value");
                if (property == null)
                {
                    return 0;
                }
                return int.Parse(property.GetValue(x).ToString());
            }).ToList();
        }
        #endregion
    }
}
