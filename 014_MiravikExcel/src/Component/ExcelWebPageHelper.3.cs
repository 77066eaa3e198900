/*
 * Builds the WebView2-hosted tool panels that the add-in opens inside Excel, and holds the
 * Excel-side work behind several of them. Each panel factory loads a local HTML page from the
 * ExcelHtml folder under the application base directory and, for most panels, registers one
 * callback that receives every page message as an action name, a JSON payload and an id. The
 * callbacks either forward to another helper or do the work against the current selection.
 * Commands that change cells or row heights open an undo transaction, snapshot the target, run the
 * change inside ExcelAppContext, then commit or abort. Row-height and row-adder handlers reply
 * twice: a message pushed to the page and a returned JToken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Excel.Controls;
using Miravik.Excel.RangeEngine;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miravik.Excel.Component
{
    /// <summary>
    /// Excel帮助器
    /// </summary>
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// UDF自定义函数控制台
        /// </summary>
        public static UserControl UDFShowUserControl(string functionName = null)
        {
            // The page path is turned into a file URI through Uri.AbsoluteUri, so spaces and
            // non-ASCII folder names in the install path come out percent-encoded and the WebView
            // can load it.
            WebViewUserControl form = new WebViewUserControl(
                new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "UDFShow.html")).AbsoluteUri);
            // Every message creates a fresh ExcelWebPageHelper and passes it the form, the action,
            // the payload and the id, plus the functionName captured when the panel was built, so
            // no instance state survives from one message to the next.
            form.RegisterHandler(async (action, payload, id) =>
            {
                return await new ExcelWebPageHelper().ProcessWebMessageAsync(form, functionName, action, payload, id);
            });
            return form;
        }

        /// <summary>
        /// 从Resources文件夹加载函数元数据
        /// </summary>
        private static List<object> LoadCustomFunctionsFromMetadata()
        {
            // Looks for function_metadata.json in a fixed order: Resources under the base
            // directory first, then Resources one, two and three folders above it, and uses the
            // first file that exists. A missing file, a file that deserializes to null, or any
            // exception gives an empty list, so callers never receive null.
            try
            {
                // 获取应用程序目录（加载项目录）
                string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string metadataPath = Path.Combine(appDirectory, "Resources", "function_metadata.json");

                LogHelper.WriteLog($"应用程序目录: {appDirectory}");
                LogHelper.WriteLog($"元数据文件路径: {metadataPath}");
                LogHelper.WriteLog($"文件是否存在: {File.Exists(metadataPath)}");

                // Only the first location is checked at this point; the parent folders are tried
                // only if it is missing.
                if (!File.Exists(metadataPath))
                {
                    // 如果直接路径不存在，尝试其他可能的路径
                    var alternativePaths = new[]
                    {
                        Path.Combine(appDirectory, "..", "Resources", "function_metadata.json"),
                        Path.Combine(appDirectory, "..", "..", "Resources", "function_metadata.json"),
                        Path.Combine(appDirectory, "..", "..", "..", "Resources", "function_metadata.json")
                    };

                    foreach (var path in alternativePaths)
                    {
                        // GetFullPath collapses the ".." segments, so the log and metadataPath
                        // hold a plain absolute path instead of a path such as base\..\Resources.
                        var fullPath = Path.GetFullPath(path);
                        LogHelper.WriteLog($"尝试路径: {fullPath}, 存在: {File.Exists(fullPath)}");
                        if (File.Exists(fullPath))
                        {
                            metadataPath = fullPath;
                            LogHelper.WriteLog($"找到文件: {metadataPath}");
                            break;
                        }
                    }

                    // Checked again because the loop may end without a match, which leaves
                    // metadataPath pointing at the original missing path.
                    if (!File.Exists(metadataPath))
                    {
                        LogHelper.WriteLog($"函数元数据文件不存在: {metadataPath}");
                        return new List<object>();
                    }
                }

                var json = File.ReadAllText(metadataPath, Encoding.UTF8);
                LogHelper.WriteLog($"文件内容长度: {json.Length}");

                // The target type is List of object, so Json.NET gives each entry as a JObject (or
                // a JValue for a bare value) and keeps the file's fields without mapping them to a
                // typed class. JSON whose top level is not an array throws and ends up in the
                // catch below.
                var functions = JsonConvert.DeserializeObject<List<object>>(json);
                LogHelper.WriteLog($"成功加载 {functions?.Count ?? 0} 个自定义函数");

                // 记录函数详情
                if (functions != null && functions.Count > 0)
                {
                    // Only the first entry is written to the log, so the log stays short even for
                    // a large file but still shows the shape of the data.
                    LogHelper.WriteLog($"第一个函数: {JsonConvert.SerializeObject(functions[0])}");
                }

                return functions ?? new List<object>();
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"加载函数元数据失败: {ex.Message}");
                LogHelper.WriteLog($"异常堆栈: {ex.StackTrace}");
                return new List<object>();
            }
        }

        /// <summary>
        /// 批注工具控件
        /// </summary>
        /// <returns></returns>
        public static UserControl CommentToolUserControl()
        {
            // Comment tool panel: one action is handled here and every other action goes to the
            // general comment handler.
            var indexUrl = new Uri(
                Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "ExcelHtml",
                    "ExcelCommentV3.html"
                )
            ).AbsoluteUri;

            WebViewUserControl form;

            form = new WebViewUserControl(indexUrl);
            form.RegisterHandler(async (action, payload, id) =>
            {
                // "LoadCommentConfig" is checked before the general handler runs, so
                // HandleCommentToolAction never receives it.
                if (action == "LoadCommentConfig")
                {
                    return await HandleLoadCommentConfig(payload, form);
                }

                return await HandleCommentToolAction(action, payload, form);
            });
            return form;
        }

        /// <summary>
        /// 加载批注配置命令
        /// </summary>
        private static async Task<JToken> HandleLoadCommentConfig(JToken payload, WebViewUserControl form)
        {
            // LoadCommentConfig runs on a thread-pool thread through Task.Run, and the message
            // callback awaits it instead of waiting for it inline.
            var configData = await Task.Run(() => LoadCommentConfig());

            // 发送配置数据到前端
            if (configData != null)
            {
                // The config goes back to the page as a separate "CommentConfigData" message, not
                // as the callback's return value. When LoadCommentConfig returns null, nothing is
                // sent and the page keeps what it has.
                form.SendSafeMessage(
                    "CommentConfigData",
                    configData
                );
            }

            // Returning null means the reply to the request carries no data; the page receives the
            // config only through the message above.
            return null;
        }

        /// <summary>
        /// 获取默认批注设置（C#版本）
        /// </summary>
        private static object GetDefaultCommentSettings()
        {
            // Returns an anonymous object whose property names and nesting become the JSON keys
            // when Json.NET serializes it, so renaming a property changes the key the page reads.
            // Values are the out-of-the-box choices: current selection as the range, shape locking
            // on, every other operation off, and 12-point black text.
            return new
            {
                textSegments = new
                {
                    content = "",
                    customId = 0,
                    register = false
                },
                author = new
                {
                    useCustomAuthor = false,
                    displayMode = "newSheet"
                },
                watermark = new
                {
                    type = "",
                    content = ""
                },
                textSettings = new
                {
                    font = "宋体",
                    fontSize = 12,
                    fontColor = "#000000",
                    fontAlign = 0,
                    underline = false,
                    lineSpace = 1.0,          // 行距
                    signature = "大眼夹Excel助手",
                    separator = "add"
                },
                range = new
                {
                    type = "currentSelection"
                },
                operations = new
                {
                    resizeShape = false,
                    moveShape = false,
                    changeCell = false,
                    changeSheet = false,
                    deleteSheet = false,
                    includeFormulas = false,
                    lockShape = true,
                    showTextFrame = false
                }
            };
        }

        /// <summary>
        /// 保存批注工具设置（C#版本）
        /// </summary>
        private static void SaveCommentConfig(JToken configData)
        {
            // Stores the whole config as one compact JSON string in the user setting CommentConfig
            // and saves the settings at once. A null config is stored as an empty string. Any
            // failure is logged and swallowed, so the caller cannot tell whether the save worked.
            try
            {
                LogHelper.Info("=== SaveCommentConfig 开始保存 ===");

                // 序列化配置数据
                var configJson = configData?.ToString(Formatting.None) ?? "";

                // 保存到Settings
                Miravik.Excel.Properties.Settings.Default.CommentConfig = configJson;
                // Save writes the setting to the user's settings store; without it the assignment
                // above lasts only for the current session.
                Miravik.Excel.Properties.Settings.Default.Save();

                LogHelper.Info($"批注工具设置保存成功，配置长度: {configJson.Length} 字符");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存批注工具设置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Excel设置控件V2
        /// </summary>
        public static UserControl ExcelSettingsV2UserControl()
        {
            var indexUrl = new Uri(
                Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "ExcelHtml",
                    "ExcelSettingsV2.html"
                )
            ).AbsoluteUri;

            // Settings page: the registered callback returns null for every message and does no
            // work on the Excel side.
            WebViewUserControl form = new WebViewUserControl(indexUrl);

            // 注册通用消息处理
            form.RegisterHandler(async (action, payload, id) =>
            {
                
                return null;
            });

            return form;
        }

        /// <summary>
        /// 合并加法
        /// </summary>
        /// <returns></returns>
        public static UserControl MergePlusUserControl()
        {
            var indexUrl = new Uri(
                Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "ExcelHtml",
                    "MergeRangePlus.html"
                )
            ).AbsoluteUri;

           // The merge page is created with no message handler registered.
           return new WebViewUserControl(indexUrl);
            
        }


        /// <summary>
        /// 清理0值
        /// </summary>
        public static UserControl DeleteZeroUserControl()
        {
            var indexUrl = new Uri(
                Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "ExcelHtml",
                    "ZeroValueOps.html"
                )
            ).AbsoluteUri;

             // Zero-value page: the callback parses the chosen criteria, resolves the target
             // range, then runs "DeleteZero", "Locate" or "UpdateDisplay" on it.
             WebViewUserControl form = new WebViewUserControl(indexUrl);

            // 注册通用消息处理
            form.RegisterHandler(async (action, payload, id) =>
            {

                // The criteria are parsed from payload["selectedTypesArr"] before the range
                // checks, so they are built even when the command ends early for a bad or
                // oversized selection.
                ZeroValueOps.ZeroCriteria criteria = ZeroValueOps.FromJsonString(Convert.ToString(payload["selectedTypesArr"]));

                Range targetRange = null;

                try
                {
                    // The range comes from the current selection through
                    // GetCurrentUsedVisibleSelection; a null result means nothing usable is
                    // selected.
                    targetRange = GetCurrentUsedVisibleSelection(ExcelHandler.Instance.xlApp);

                    if (targetRange == null)
                    {
                        InfoBox.ShowWarning("请先选择一个有效区域");
                        return null;
                    }

                    // Ranges with more than 200000 cells are refused with a warning before any
                    // undo transaction opens, so an oversized request leaves nothing in the undo
                    // history.
                    if (GetRangeCellCount(targetRange) > 200000)
                    {
                        InfoBox.ShowWarning($"目标区域过大，已跳过删除0值操作。当前上限为 {200000} 个单元格");
                        return null;
                    }

                    ZeroValueOps zeroValueOps = new ZeroValueOps();

                    switch (action)
                    {
                        case "DeleteZero":

                            // An undo transaction is opened and its id is stored in
                            // UnDoManager.token before the snapshot, so the snapshot and the later
                            // edits belong to this transaction.
                            string transactionId = Miravik.Mix.Common.UnDoManager.Begin("IxmeZo");
                            Miravik.Mix.Common.UnDoManager.token = transactionId;
                            // completed turns true only after the snapshot succeeds. If an error
                            // occurs after that point, the catch commits so the user can undo any
                            // cells already changed. If it occurs before, the catch aborts because
                            // there is nothing to restore.
                            bool completed = false;
                            try
                            {
                                SnapshotTargetRange(targetRange);
                                completed = true;

                                int removedCount = zeroValueOps.DeleteZeros(ExcelHandler.Instance.xlApp, targetRange, criteria);
                                // Commits only when at least one cell was removed. A run that
                                // changes nothing is aborted, so it adds no empty step to the undo
                                // history.
                                if (removedCount > 0)
                                {
                                    Miravik.Mix.Common.UnDoManager.Commit(transactionId, "撤销 删除0值 操作");
                                }
                                else
                                {
                                    Miravik.Mix.Common.UnDoManager.Abort(transactionId);
                                }
                            }
                            catch
                            {
                                if (completed)
                                {
                                    Miravik.Mix.Common.UnDoManager.Commit(transactionId, "撤销 未完成的删除0值 操作");
                                }
                                else
                                {
                                    Miravik.Mix.Common.UnDoManager.Abort(transactionId);
                                }
                                // The exception is rethrown after the transaction is settled, so
                                // the caller still sees the failure.
                                throw;
                            }
                            break;
                        case "Locate":
                            // Locating only marks cells and does not change them, so it opens no
                            // undo transaction. The target range is passed both as the range to
                            // search and as the last argument.
                            zeroValueOps.LocateZeros(ExcelHandler.Instance.xlApp, targetRange, criteria, targetRange);
                            break;
                        case "UpdateDisplay":
                            // displayText is the replacement text for zero values and is read only
                            // for this action.
                            var displayText = Convert.ToString(payload["displayText"]);

                            // Follows the same undo pattern as DeleteZero: open the transaction,
                            // snapshot, apply, then commit only when at least one cell changed.
                            string updateTransactionId = Miravik.Mix.Common.UnDoManager.Begin("IxmeZo");
                            Miravik.Mix.Common.UnDoManager.token = updateTransactionId;
                            bool updateCompleted = false;
                            try
                            {
                                SnapshotTargetRange(targetRange);
                                updateCompleted = true;

                                int updatedCount = zeroValueOps.UpdateZeroDisplay(ExcelHandler.Instance.xlApp, targetRange, criteria, displayText);
                                if (updatedCount > 0)
                                {
                                    Miravik.Mix.Common.UnDoManager.Commit(updateTransactionId, "撤销 修改0值显示 操作");
                                }
                                else
                                {
                                    Miravik.Mix.Common.UnDoManager.Abort(updateTransactionId);
                                }
                            }
                            catch
                            {
                                if (updateCompleted)
                                {
                                    Miravik.Mix.Common.UnDoManager.Commit(updateTransactionId, "撤销 未完成的修改0值显示 操作");
                                }
                                else
                                {
                                    Miravik.Mix.Common.UnDoManager.Abort(updateTransactionId);
                                }
                                throw;
                            }
                            break;
                        default:
                            // Unknown actions are only logged with their payload; the callback
                            // still returns null and nothing in Excel changes.
                            LogHelper.WriteLog("未知操作请求: " + action + "," + payload.ToString());
                            break;
                    }
                    return null;
                }
                finally
                {
                    if (targetRange != null)
                    {
                        // The finally block releases the range's COM reference on every exit,
                        // including early returns and rethrown errors.
                        ReleaseComObject(targetRange);
                    }
                }
            });

            return form;
        }

        /// <summary>
        /// 数值精度
        /// </summary>
        public static UserControl NumberToDecimalUserControl()
        {
            var indexUrl = new Uri(
                Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "ExcelHtml",
                    "NumberToDecimal.html"
                )
            ).AbsoluteUri;

             // Precision page: "Apply" and "Cancel" go to their own handlers, and any other action
             // gets a null reply.
             WebViewUserControl form = new WebViewUserControl(indexUrl);

            // 注册通用消息处理
            form.RegisterHandler(async (action, payload, id) =>
            {
                if (action == "Apply") return await Apply(form, payload);
                if (action == "Cancel") return await Cancel(form, payload);
                return null;
            });

            return form;
        }

        #region NumberToDecimal

        /// <summary>
        /// Resolves the target for the precision tool. It returns null when the selection is not a
        /// Range, for example when a shape is selected, and also returns null when resolving
        /// throws. Otherwise it passes the selection and a limit of 100000 to
        /// ExcelCommon.UsedVisibleRange.
        /// </summary>
        private static Range ResolveNumberToDecimalRange()
        {
            Range targetRange = null;
            try
            {
                var app = ExcelHandler.Instance.xlApp;
                targetRange = app.Selection as Range;
                if (targetRange == null)
                {
                    return null;
                }

                return Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(targetRange, 100000);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"解析数值精度目标区域失败: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// Rounds each numeric cell in every area of visibleRange to num decimal places and returns
        /// how many cells it changed. Each area is read into value and formula arrays in one call,
        /// and only cells flagged in changeMask are written back, so text and blank cells are left
        /// as they are. A failure is logged and rethrown.
        /// </summary>
        private static int NumberToDecimalApply(Range visibleRange, int num, bool useFormula)
        {
            Worksheet worksheet = null;
            Areas areas = null;
            var count = 0;
            try
            {
                var app = ExcelHandler.Instance.xlApp;
                if (visibleRange == null)
                {
                    return 0;
                }

                // ExcelAppContext wraps all reads and writes, so every area is processed under the
                // same application state.
                using (new ExcelAppContext(app))
                {
                    worksheet = visibleRange.Worksheet;
                    if (worksheet == null)
                    {
                        return 0;
                    }

                    var reader = new RangeReader(worksheet);
                    var writer = new RangeWriter(worksheet);
                    areas = visibleRange.Areas;
                    var areaCount = areas.Count;

                    // Areas is a COM collection and starts at 1, so the loop runs from 1 to Count
                    // inclusive.
                    for (var a = 1; a <= areaCount; a++)
                    {
                        Range area = null;
                        area = (Range)areas[a];
                        var values = reader.ReadValues(area);
                        var formulas = reader.ReadFormulas(area);
                        var rows = values.GetLength(0);
                        var cols = values.GetLength(1);
                        // writeValues starts as a copy of the values, so cells left out of the
                        // mask keep their original content in the array that is written back.
                        var writeValues = (object[,])values.Clone();
                        var changeMask = new bool[rows, cols];

                        for (var r = 0; r < rows; r++)
                        {
                            for (var c = 0; c < cols; c++)
                            {
                                var value = values[r, c];
                                if (!FormatterHelper.IsNumeric(value))
                                {
                                    continue;
                                }

                                changeMask[r, c] = true;
                                // count is raised here and lowered again below if the value then
                                // fails to parse as a double, so it ends up counting only the
                                // cells actually written.
                                count++;
                                if (useFormula)
                                {
                                    var formula = Convert.ToString(formulas[r, c]);
                                    // In formula mode an existing formula is wrapped as it is:
                                    // "=A1*2" with num 2 becomes "=ROUND(A1*2,2)". A cell with no
                                    // leading "=" is wrapped from its value written in invariant
                                    // culture, so 3.14159 becomes "=ROUND(3.14159,2)" with a dot
                                    // decimal separator, whatever the user's locale.
                                    if (!string.IsNullOrEmpty(formula) && formula.StartsWith("="))
                                    {
                                        formula = formula.Substring(1);
                                    }
                                    else
                                    {
                                        formula = Convert.ToString(value, CultureInfo.InvariantCulture);
                                    }

                                    // num is joined into the formula with default string
                                    // conversion. Cancel later takes the text between "=ROUND("
                                    // and the last comma to recover the original.
                                    writeValues[r, c] = "=ROUND(" + formula + "," + num + ")";
                                }
                                else
                                {
                                    double double_value;
                                    // The value is tried as invariant-culture text first and then
                                    // as current-culture text. A cell that fails both is dropped
                                    // from the mask and not counted.
                                    if (!double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double_value) &&
                                        !double.TryParse(Convert.ToString(value, CultureInfo.CurrentCulture), NumberStyles.Any, CultureInfo.CurrentCulture, out double_value))
                                    {
                                        changeMask[r, c] = false;
                                        count--;
                                        continue;
                                    }

                                    // AwayFromZero rounds halves outward: with num 0, 2.5 becomes
                                    // 3 and -2.5 becomes -3, where the default banker's rounding
                                    // would give 2 and -2.
                                    writeValues[r, c] = Math.Round(double_value, num, MidpointRounding.AwayFromZero);
                                }
                            }
                        }

                        // The number format of the changed cells is set to General before the
                        // values are written, so an existing format does not show the result with
                        // more or fewer decimals than num.
                        writer.ApplyFormatByMask(area, changeMask, r => r.NumberFormat = "General", true);
                        writer.WriteByMask(area, changeMask, writeValues, true);
                    }

                    // The processed range is selected again after writing, so the user sees which
                    // cells were affected.
                    visibleRange.Select();
                }

            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用数值精度失败: {ex.Message}", ex);
                throw;
            }

            return count;
        }

        /// <summary>
        /// Undoes the formula mode of the precision tool. Every cell whose formula has the form
        /// =ROUND(inner,digits) gets back the inner part. The target is found from the current
        /// selection with the same 100000 limit as the apply step. A failure is logged and
        /// rethrown.
        /// </summary>
        private static void NumberToDecimalCancel()
        {
            Range selection = null;
            Range visibleRange = null;
            Worksheet worksheet = null;
            try
            {
                var app = ExcelHandler.Instance.xlApp;
                selection = app.Selection as Range;
                if (selection == null)
                {
                    return;
                }

                visibleRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(selection, 100000);
                if (visibleRange == null)
                {
                    return;
                }

                using (new ExcelAppContext(app))
                {
                    worksheet = visibleRange.Worksheet;
                    if (worksheet == null)
                    {
                        return;
                    }

                    var reader = new RangeReader(worksheet);
                    var writer = new RangeWriter(worksheet);
                    var areaCount = GetAreaCount(visibleRange);

                    for (var a = 1; a <= areaCount; a++)
                    {
                        Range area = null;
                        area = GetArea(visibleRange, a);
                        var values = reader.ReadValues(area);
                        var formulas = reader.ReadFormulas(area);
                        var rows = values.GetLength(0);
                        var cols = values.GetLength(1);
                        var writeValues = (object[,])values.Clone();
                        var changeMask = new bool[rows, cols];

                        for (var r = 0; r < rows; r++)
                        {
                            for (var c = 0; c < cols; c++)
                            {
                                var formula = Convert.ToString(formulas[r, c]);
                                // A cell is skipped unless its value is numeric and its formula
                                // starts with "=ROUND(" and ends with ")". Cells rounded in value
                                // mode hold plain numbers and no formula, so they cannot be
                                // restored here.
                                if (!FormatterHelper.IsNumeric(values[r, c]) || string.IsNullOrEmpty(formula) ||
                                    !formula.StartsWith("=ROUND(") || !formula.EndsWith(")"))
                                {
                                    continue;
                                }

                                // LastIndexOf takes the comma before the digits argument, so
                                // commas inside the wrapped expression stay in it:
                                // "=ROUND(SUM(A1,B1),2)" gives back "SUM(A1,B1)".
                                var last_comma_pos = formula.LastIndexOf(",");
                                // The text "=ROUND(" is 7 characters long, so the inner part
                                // starts at index 7. A value of -1 means there is no comma, and 7
                                // means the inner part is empty; both are skipped.
                                if (last_comma_pos <= 7)
                                {
                                    continue;
                                }

                                // For "=ROUND(A1*2,2)" the last comma is at index 11, so
                                // Substring(7, 4) gives "A1*2".
                                var origin_num = formula.Substring(7, last_comma_pos - 7);
                                if (!FormatterHelper.IsNumeric(origin_num))
                                {
                                    // A non-numeric inner part is treated as a formula and gets
                                    // its "=" back, so "A1*2" is written as "=A1*2". A numeric
                                    // inner part such as "3.14159" is written as a plain value.
                                    origin_num = "=" + origin_num;
                                }

                                changeMask[r, c] = true;
                                writeValues[r, c] = origin_num;
                            }
                        }

                        writer.WriteByMask(area, changeMask, writeValues, true);
                    }

                    visibleRange.Select();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"撤销数值精度失败: {ex.Message}", ex);
                throw;
            }
            finally
            {
                if (visibleRange != null)
                {
                    // Only visibleRange is released here; selection and worksheet are not released
                    // in this method.
                    ReleaseComObject(visibleRange);
                }
            }
        }
        #endregion
        
        /// <summary>
        /// 随机数据控件
        /// </summary>
        public static UserControl RandomDataUserControl()
        {
            // The random-data panel is built entirely by RandomModelTool; this method only returns
            // it.
            return RandomModelTool.RandomDataUserControl();
        }

        #region 行高调整工具

        /// <summary>
        /// 行高调整控件
        /// </summary>
        public static UserControl RowHeightAdjustmentUserControl()
        {
            var indexUrl = new Uri(
               Path.Combine(
                   AppDomain.CurrentDomain.BaseDirectory,
                   "ExcelHtml",
                   "RowHeightAdjustmentV2.html"
               )
           ).AbsoluteUri;

            // Row-height page: every message goes to HandleRowHeightAdjustment.
            WebViewUserControl form = new WebViewUserControl(indexUrl);

            // 注册通用消息处理
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    return await HandleRowHeightAdjustment(action, payload, form);
                }
                catch (Exception ex)
                {
                    // If an exception escapes the handler, it is logged and answered with the same
                    // success/error shape the handler uses, both as a
                    // "RowHeightAdjustmentResponse" message and as the return value, so the page
                    // needs only one format.
                    LogHelper.Error($"行高调整操作失败: {ex.Message}", ex);
                    form.SendSafeMessage(
                        "RowHeightAdjustmentResponse",
                        new { success = false, error = ex.Message }
                    );
                    return JToken.FromObject(new { success = false, error = ex.Message });
                }
            });

            return form;
        }

        /// <summary>
        /// 行高调整命令
        /// </summary>
        private static async Task<JToken> HandleRowHeightAdjustment(string action, JToken payload, WebViewUserControl form)
        {
            // These flags record how far the undo work got: transactionStarted means a transaction
            // is open and not yet settled, and recordingStarted means row heights may already have
            // changed. The catch block reads them to choose between commit and abort.
            bool transactionStarted = false;
            bool recordingStarted = false;
            string transactionId = null;
            Range workingRange = null;
            Range usedRange = null;
            Worksheet worksheet = null;

            try
            {
                // Only the increase and decrease actions read "height" from the payload, with a
                // default of 0. "AutoHeight" and any other action leave it at 0.
                var height = 0;

                switch (action)
                {
                    case "IncreaseLineHeight":
                    case "DecreaseLineHeight":
                        height = ReadInt(payload, "height", 0);
                        break;
                    case "AutoHeight":
                        height = 0;
                        break;
                    default:
                        break;
                }

                switch (action)
                {
                    case "IncreaseLineHeight":
                    case "DecreaseLineHeight":
                    case "AutoHeight":

                        var excelApp = ExcelHandler.Instance.xlApp;
                        // The scope is taken from the current selection through
                        // GetCurrentRowHeightAdjustmentScope. Each early exit below shows an error
                        // box, pushes the reason to the page and returns the same object.
                        workingRange = GetCurrentRowHeightAdjustmentScope(excelApp);
                        if (workingRange == null)
                        {
                            InfoBox.ShowError("请选择需要调整行高的有效区域");
                            var invalidRangeResult = new { success = false, error = "请选择需要调整行高的有效区域" };
                            form.SendSafeMessage("RowHeightAdjustmentResponse", invalidRangeResult);
                            return JToken.FromObject(invalidRangeResult);
                        }

                        // Scopes with more than 20000 rows or more than 200000 cells are refused
                        // before any undo transaction opens.
                        if (GetRangeRowCount(workingRange) > 20000 || GetRangeCellCount(workingRange) > 200000)
                        {
                            InfoBox.ShowError("目标区域过大，已跳过行高调整");
                            var oversizedRangeResult = new { success = false, error = "目标区域过大，已跳过行高调整" };
                            form.SendSafeMessage("RowHeightAdjustmentResponse", oversizedRangeResult);
                            return JToken.FromObject(oversizedRangeResult);
                        }

                        usedRange = workingRange;

                        if (usedRange == null)
                        {
                            InfoBox.ShowError("请选择需要调整行高的有效区域");
                            var invalidRangeResult = new { success = false, error = "请选择需要调整行高的有效区域" };
                            form.SendSafeMessage("RowHeightAdjustmentResponse", invalidRangeResult);
                            return JToken.FromObject(invalidRangeResult);
                        }

                        worksheet = usedRange.Worksheet;
                        if (worksheet == null)
                        {
                            InfoBox.ShowError("无法获取当前工作表，请重新选择区域后再试");
                            var missingSheetResult = new { success = false, error = "无法获取当前工作表，请重新选择区域后再试" };
                            form.SendSafeMessage("RowHeightAdjustmentResponse", missingSheetResult);
                            return JToken.FromObject(missingSheetResult);
                        }

                        // A sheet with protected contents is refused here, before the snapshot, so
                        // a protected sheet never opens an undo transaction.
                        if (worksheet.ProtectContents)
                        {
                            InfoBox.ShowError("工作表已保护，无法调整行高");
                            var protectedSheetResult = new { success = false, error = "工作表已保护，无法调整行高" };
                            form.SendSafeMessage("RowHeightAdjustmentResponse", protectedSheetResult);
                            return JToken.FromObject(protectedSheetResult);
                        }

                        // The transaction is opened and marked as started before the snapshot, so
                        // a failure while snapshotting is aborted by the catch block.
                        transactionId = Miravik.Mix.Common.UnDoManager.Begin("IxmeZo");
                        transactionStarted = true;
                        // The snapshot is keyed by the sheet name and typed as a row-height
                        // operation. The boolean arguments pick which parts of the range are
                        // captured, so changing them changes what undo restores.
                        Miravik.Mix.Common.UnDoManager.SnapshotRange(
                            transactionId,
                            worksheet.Name,
                            usedRange,
                            Miravik.Mix.Common.UnDoOperationType.RowHeight,
                            null,
                            false,
                            true,
                            true,
                            true,
                            true,
                            true,
                            false,
                            false,
                            false,
                            true,
                            true,
                            false,
                            false,
                            false);
                        // If the manager reports that the snapshot cannot be restored exactly, the
                        // transaction is aborted and the flag cleared before throwing. The catch
                        // then only reports the error and does not try to settle the transaction a
                        // second time.
                        if (!Miravik.Mix.Common.UnDoManager.CanRestoreExactly(
                            transactionId,
                            out var row_height_snapshot_limitation))
                        {
                            Miravik.Mix.Common.UnDoManager.Abort(transactionId);
                            transactionStarted = false;
                            throw new InvalidOperationException("无法建立完整撤销快照，已取消行高调整：" + row_height_snapshot_limitation);
                        }
                        var result = 0;
                        using (new ExcelAppContext(excelApp))
                        {
                            // recordingStarted is set just before heights change. From this point
                            // a failure commits whatever was changed so it can be undone, while
                            // earlier failures abort.
                            recordingStarted = true;
                            result = RowHeightAdjustment(action, height, workingRange);
                        }
                        // Commit runs after the ExcelAppContext block has been disposed, that is,
                        // after the adjustment has finished.
                        Miravik.Mix.Common.UnDoManager.Commit(transactionId, "撤销 行高调整 的操作");
                        transactionStarted = false;

                        InfoBox.ShowInfo("行高调整完成！");
                        var successResult = new
                        {
                            success = true,
                            message = $"行高调整完成，已处理 {result} 行"
                        };
                        form.SendSafeMessage("RowHeightAdjustmentResponse", successResult);
                        return JToken.FromObject(successResult);

                    default:
                        InfoBox.ShowError("未知的操作类型");
                        var unknownResult = new { success = false, error = "未知的操作类型" };
                        form.SendSafeMessage("RowHeightAdjustmentResponse", unknownResult);
                        return JToken.FromObject(unknownResult);
                }
            }
            catch (Exception ex)
            {
                // Settles a transaction that is still open: commit if heights may already have
                // changed, abort otherwise. Then the error is logged, shown and sent to the page.
                if (transactionStarted && !string.IsNullOrEmpty(transactionId))
                {
                    if (recordingStarted)
                    {
                        Miravik.Mix.Common.UnDoManager.Commit(transactionId, "撤销 未完成的行高调整 操作");
                    }
                    else
                    {
                        Miravik.Mix.Common.UnDoManager.Abort(transactionId);
                    }
                    transactionStarted = false;
                }
                LogHelper.Error($"行高调整操作失败: {ex.Message}", ex);
                InfoBox.ShowError("行高调整失败：" + ex.Message);
                var errorResult = new { success = false, error = ex.Message };
                form.SendSafeMessage("RowHeightAdjustmentResponse", errorResult);
                return JToken.FromObject(errorResult);
            }
        }

        /// <summary>
        /// 调整行高核心逻辑
        /// </summary>
        /// <param name="action">操作类型</param>
        /// <param name="startNumber">起始数值</param>
        private static int RowHeightAdjustment(string action, int startNumber, Range range)
        {
            // Changes the height of each distinct row touched by the range's areas and returns how
            // many rows were processed. "DecreaseLineHeight" subtracts startNumber from the
            // height, "AutoHeight" auto-fits, and any other action adds startNumber.
            if (range == null)
            {
                return 0;
            }

            var changedCount = 0;
            // processedRows makes sure a row shared by overlapping or stacked areas is changed
            // only once. For areas A1:A5 and C3:C8, rows 1 to 8 are each handled once and the
            // count is 8, where looping the areas alone would handle 11 rows.
            var processedRows = new HashSet<int>();
            var worksheet = range.Worksheet;
            if (worksheet == null)
            {
                return 0;
            }

            var useAutoHeight = action == "AutoHeight";
            if (useAutoHeight)
            {
                // Auto-fit runs once for the whole range before the loop. In that mode the loop
                // only counts rows and does not set any heights.
                Miravik.Excel.Controls.RFunction.AutoFitRowsSafely(range);
            }

            Areas areas = null;
            areas = range.Areas;
            var areaCount = areas.Count;
            for (var ai = 1; ai <= areaCount; ai++)
            {
                Range rows = null;
                Range area = null;
                area = (Range)areas[ai];
                rows = area.Rows;
                // Row numbers are worked out from the area's first row plus an offset. This is why
                // the code can address whole rows on the sheet, not rows inside the area.
                var firstRow = area.Row;
                var rowCount = rows.Count;
                for (var i = 0; i < rowCount; i++)
                {
                    var rowNumber = firstRow + i;
                    if (!processedRows.Add(rowNumber))
                    {
                        continue;
                    }

                    Range row = null;
                    try
                    {
                        // Builds an address such as "5:5" in invariant culture, so the whole sheet
                        // row is changed, not only the cells inside the selection.
                        var rowAddress = rowNumber.ToString(CultureInfo.InvariantCulture) + ":" +
                            rowNumber.ToString(CultureInfo.InvariantCulture);
                        row = (Range)worksheet.Range[rowAddress];
                        if (row == null)
                        {
                            continue;
                        }

                        if (!useAutoHeight)
                        {
                            double currentHeight = Convert.ToDouble(row.RowHeight);
                            // Decreasing never goes below zero: a 15-point row with a step of 20
                            // becomes 0, not -5. A step of 0 leaves heights as they are but still
                            // counts the rows.
                            double newHeight = action == "DecreaseLineHeight"
                                ? Math.Max(0, currentHeight - startNumber)
                                : currentHeight + startNumber;
                            row.RowHeight = newHeight;
                        }

                        changedCount++;
                    }
                    catch (Exception ex)
                    {
                        // A row that fails is logged as a warning and skipped. It is not counted,
                        // and the loop moves on to the next row.
                        LogHelper.Warning($"行高调整跳过第 {rowNumber} 行: {ex.Message}");
                    }
                    finally
                    {
                        if (row != null)
                        {
                            ReleaseComObject(row);
                        }
                    }
                }
            }

            return changedCount;
        }

        #endregion


        /// <summary>
        /// 批量添加行控件
        /// </summary>
        public static UserControl RowAdderUserControl()
        {

            var indexUrl = new Uri(
               Path.Combine(
                   AppDomain.CurrentDomain.BaseDirectory,
                   "ExcelHtml",
                   "RowAdder.html"
               )
           ).AbsoluteUri;

            // Row-adder page: every message goes to HandleRowAdder, and exceptions that escape it
            // are answered in the same success/error shape as a "RowAdderResponse" message and as
            // the return value.
            WebViewUserControl form = new WebViewUserControl(indexUrl);
            // 注册通用消息处理
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    return await HandleRowAdder(action, payload, form);
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"批量添加行操作失败: {ex.Message}", ex);
                    form.SendSafeMessage(
                        "RowAdderResponse",
                        new { success = false, error = ex.Message }
                    );
                    return JToken.FromObject(new { success = false, error = ex.Message });
                }
            });

            return form;
        }

        /// <summary>
        /// 批量添加行命令
        /// </summary>
        private static async Task<JToken> HandleRowAdder(string action, JToken payload, WebViewUserControl form)
        {
            try
            {
                // Sends "AddRows", "Clear", "LoadSettings" and "SaveSettings" to their own
                // handlers and returns what they return. Any other action shows an error and gets
                // an "unknown action" reply.
                switch (action)
                {
                    case "AddRows":
                        return await HandleAddRows(payload, form);
                    case "Clear":
                        return await HandleClear(payload, form);
                    case "LoadSettings":
                        return await HandleLoadSettings(payload, form);
                    case "SaveSettings":
                        return await HandleSaveSettings(payload, form);
                    default:
                        InfoBox.ShowError("未知的操作类型");
                        var unknownResult = new { success = false, error = "未知的操作类型" };
                        form.SendSafeMessage("RowAdderResponse", unknownResult);
                        return JToken.FromObject(unknownResult);
                }
            }
            catch (Exception ex)
            {
                // Failures in any of the four handlers are logged, shown to the user and sent back
                // to the page as a "RowAdderResponse" with success set to false.
                LogHelper.Error($"批量添加行操作失败: {ex.Message}", ex);
                InfoBox.ShowError("批量添加行失败：" + ex.Message);
                var errorResult = new { success = false, error = ex.Message };
                form.SendSafeMessage("RowAdderResponse", errorResult);
                return JToken.FromObject(errorResult);
            }
        }
    }
}
