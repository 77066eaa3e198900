/*
 * Applies bulk text edits to Excel cells, started either by messages from a WebView2 form page or
 * by a section name from an AI path. Both entry points resolve a target range, stop when it
 * reports no areas, snapshot it with UnDoManager, dispatch to one of eight editors, and then
 * commit or abort the undo entry. Each editor walks the range area by area and builds masks from
 * content, formula text and editability; the mix varies by editor. It transforms a cloned value
 * array only where the mask is true and writes it back through RangeWriter.WriteByMask. Form
 * messages run on the Excel STA dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Excel.RangeEngine;
using Miravik.Mix;
using Miravik.Mix.Common;
using WinFormsApp = System.Windows.Forms.Application;
using Newtonsoft.Json.Linq;


namespace Miravik.Excel.Common
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// TextEitor 文字编辑主类
    /// 负责生成WebView2表单界面，处理所有文字编辑操作
    /// </summary>
    public class TextEitor
    {
        /// <summary>
        /// Cell count above which the form path asks the user to confirm before editing.
        /// ConfirmLargeTextEdit compares with &lt;=, so exactly 200,000 cells proceeds silently
        /// while 200,001 prompts. The AI path never consults this value.
        /// </summary>
        private const long LARGE_TEXT_EDIT_WARNING_CELLS = 200000;
        /// <summary>
        /// Upper clamp for every position and count option that ReadInt reads in the insert and cut
        /// editors. For example, a requested offset of 250000 is treated as 100000.
        /// </summary>
        private const int MAX_TEXT_POSITION = 100000;
        /// <summary>
        /// Upper bound for calcDecimalPlaces. Rounding and the F format both use the clamped value,
        /// so a request for 15 places yields 10.
        /// </summary>
        private const int MAX_CALC_DECIMAL_PLACES = 10;

        /// <summary>
        /// Returns true only when the range's Areas collection is null or empty, or when reading it
        /// throws; no cell count is taken. Both entry points use it as a gate and return a skip
        /// message when it is true.
        /// </summary>
        private static bool IsRangeTooLarge(Excel.Range range)
        {
            Excel.Areas areas = null;

            try
            {
                areas = range.Areas;
                return areas == null || areas.Count == 0;
            }
            catch (Exception ex)
            {
                // Any COM failure while reading Areas counts as a reason to skip, so the caller
                // returns its skip message instead of editing.
                LogHelper.Info("TextEitor CountLarge failed, treat as large range: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Takes the cell count from ExcelRangeMetrics and substitutes long.MaxValue for a null
        /// range or a failed read. That substitute exceeds LARGE_TEXT_EDIT_WARNING_CELLS, so
        /// ConfirmLargeTextEdit prompts instead of proceeding silently when the size cannot be
        /// read.
        /// </summary>
        private static long GetRangeCellCount(Excel.Range range)
        {
            if (range == null) return long.MaxValue;

            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("TextEitor.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Area count for a possibly multi-area selection. A null range or null Areas yields 0,
        /// which makes each editor's area loop run zero times.
        /// </summary>
        private static int GetAreaCount(Excel.Range range)
        {
            Excel.Areas areas = null;

            areas = range?.Areas;
            return areas?.Count ?? 0;
        }

        /// <summary>
        /// Releases a runtime-callable wrapper once. Null and non-COM objects are ignored, and a
        /// failed release is only logged. Callers invoke it in finally blocks, so range wrappers
        /// obtained during an edit are dropped even when the edit throws.
        /// </summary>
        private static void ReleaseRangeIfNeeded(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject)) return;

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch (Exception ex)
            {
                LogHelper.Info("TextEitor release temporary range failed, ignored: " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches one area by index. Excel's Areas collection is 1-based, which is why every
        /// editor loops areaIndex from 1 to GetAreaCount inclusive.
        /// </summary>
        private static Excel.Range GetArea(Excel.Range range, int index)
        {
            Excel.Areas areas = null;

            areas = range?.Areas;
            return (Excel.Range)areas?[index];
        }

        /// <summary>
        /// Reads an integer option with invariant-culture parsing. It falls back to defaultValue
        /// when the key is missing, null or not an integer, and then clamps the result to
        /// [minValue, maxValue]. Example with range 0..100000 and default 1: "-3" becomes 0, "abc"
        /// becomes 1, and "250000" becomes 100000.
        /// </summary>
        private static int ReadInt(JToken payload, string name, int defaultValue, int minValue, int maxValue)
        {
            int value = defaultValue;
            try
            {
                var token = payload?[name];
                if (token != null && token.Type != JTokenType.Null &&
                    !int.TryParse(Convert.ToString(token, System.Globalization.CultureInfo.InvariantCulture),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out value))
                {
                    // int.TryParse writes 0 into value when it fails, so the default has to be put
                    // back here. Without this line a malformed option would silently become 0.
                    value = defaultValue;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"TextEitor read int option failed, use default. option={name}, default={defaultValue}, error={ex.Message}");
                value = defaultValue;
            }

            if (value < minValue) return minValue;
            if (value > maxValue) return maxValue;
            return value;
        }

        /// <summary>
        /// Tries invariant parsing first and the current culture second. A dot-decimal value from
        /// the page is therefore read the same way on any machine, and a locally formatted value
        /// still gets a second chance. A missing, null or unparseable token returns defaultValue,
        /// and so does an exception.
        /// </summary>
        private static decimal ReadDecimal(JToken payload, string name, decimal defaultValue)
        {
            try
            {
                var token = payload?[name];
                if (token == null || token.Type == JTokenType.Null) return defaultValue;

                var text = Convert.ToString(token, System.Globalization.CultureInfo.InvariantCulture);
                if (decimal.TryParse(text,
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var invariantValue))
                {
                    return invariantValue;
                }

                if (decimal.TryParse(text,
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.CurrentCulture,
                        out var currentCultureValue))
                {
                    return currentCultureValue;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"TextEitor read decimal option failed, use default. option={name}, default={defaultValue}, error={ex.Message}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Accepts a JSON boolean, which is stringified as True/False and read by bool.TryParse
        /// ignoring case. It also accepts the strings true/false, or an integer where any non-zero
        /// value is true: 1 or -1 give true, 0 gives false. Anything else, including a null
        /// payload, yields defaultValue. The symbol converters rely on this to treat an absent
        /// symbols object as all switches off.
        /// </summary>
        private static bool ReadBool(JToken payload, string name, bool defaultValue)
        {
            try
            {
                var token = payload?[name];
                if (token == null || token.Type == JTokenType.Null) return defaultValue;

                var text = Convert.ToString(token, System.Globalization.CultureInfo.InvariantCulture);
                if (bool.TryParse(text, out var boolValue)) return boolValue;

                if (int.TryParse(text,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var intValue))
                {
                    return intValue != 0;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"TextEitor read bool option failed, use default. option={name}, default={defaultValue}, error={ex.Message}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Opens an undo session, stores its token in UnDoManager.token, and takes a lite snapshot
        /// of the range on its worksheet tagged as a text edit, all before any cell changes. If
        /// UnDoManager reports it cannot restore that snapshot exactly, the session is aborted and
        /// an exception is thrown, so no editing follows. Returns null for a null range. Otherwise
        /// it returns the token, which the caller must later Commit or Abort.
        /// </summary>
        private static string SnapshotTargetRange(Excel.Range range)
        {
            if (range == null) return null;

            var undoToken = UnDoManager.Begin("IxmeZo");
            UnDoManager.token = undoToken;
            var worksheet = range.Worksheet;
            // The snapshot is keyed by worksheet name, so a range without a worksheet cannot be
            // snapshotted and the edit stops here.
            if (worksheet == null) throw new InvalidOperationException("无法获取文字编辑目标区域所在工作表。");

            UnDoManager.SnapshotRangeLite(
                undoToken,
                worksheet.Name,
                range,
                UnDoOperationType.TextEdit);

            if (!UnDoManager.CanRestoreExactly(undoToken, out var undoCapabilityReason))
            {
                UnDoManager.Abort(undoToken);
                throw new InvalidOperationException("Text edit undo snapshot is incomplete: " + undoCapabilityReason);
            }

            return undoToken;
        }

        /// <summary>
        /// 执行文字编辑（AI 调用）
        /// </summary>
        internal static string ExecuteTextEditForAi(string section, string formDataJson, string rangeAddress)
        {
            // Entry point for callers outside the web form; it returns a plain status string
            // instead of JSON. The range comes from rangeAddress when that parses, otherwise from
            // the current selection, and no large-range confirmation dialog is shown. The token
            // and both ranges are declared outside the try so the catch and finally blocks can
            // commit the undo entry and release wrappers whichever step failed.
            string undoToken = null;
            Excel.Range selectedRange = null;
            Excel.Range workingRange = null;
            // Marks that selectedRange came from xlApp.Selection. The finally block then skips
            // releasing it and releases only a range this method resolved from an address.
            bool usedSelectionFallback = false;

            try
            {
                if (string.IsNullOrWhiteSpace(section))
                {
                    return "未指定操作类型";
                }

                Excel.Application xlApp = ExcelHandler.Instance.xlApp;

                // 如果传了 rangeAddress，先解析并选中该区域
                if (!string.IsNullOrWhiteSpace(rangeAddress))
                {
                    try
                    {
                        // A bad address is not fatal. The failure is logged and control falls
                        // through to the current selection, so the edit then targets the selection
                        // instead of the requested address.
                        selectedRange = ExcelRangeHelper.GetRangeFromAddress(xlApp, rangeAddress);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("TextEitor AI range address parse failed, use current selection: " + ex.Message);
                        selectedRange = null;
                    }
                }

                // 如果没有传 rangeAddress 或解析失败，用当前选区
                if (selectedRange == null)
                {
                    // Selection is cast with as, so a selection that is not a range, such as a
                    // shape, gives null and leads to the "select a range first" message below.
                    selectedRange = xlApp.Selection as Excel.Range;
                    usedSelectionFallback = selectedRange != null;
                }

                // UsedVisibleRange narrows the target. A null result ends the call before any undo
                // session exists.
                workingRange = ExcelCommon.UsedVisibleRange(selectedRange);
                if (workingRange == null)
                {
                    return "请先选择要编辑的单元格区域";
                }

                // This gate only catches a range with no readable areas; on this path no size
                // limit or confirmation applies.
                if (IsRangeTooLarge(workingRange))
                {
                    return "目标区域过大，已跳过文字编辑";
                }

                // An empty or whitespace payload becomes an empty JSON object. Each editor then
                // reads all its options as missing and uses its defaults; for example,
                // caseConversion falls back to title case. Malformed JSON throws here, before the
                // snapshot, and the outer catch returns the exception message.
                JToken formData = string.IsNullOrWhiteSpace(formDataJson)
                    ? JToken.Parse("{}")
                    : JToken.Parse(formDataJson);

                // The snapshot is taken after all validation and before dispatch, so every early
                // return above leaves no undo session behind. From here on, each exit path must
                // Commit or Abort this token.
                undoToken = SnapshotTargetRange(workingRange);

                try
                {
                    bool success;
                    switch (section)
                    {
                        case "caseConversion":
                            success = ExecuteCaseConversion(workingRange, formData);
                            break;
                        case "angleConversion":
                            success = ExecuteAngleConversion(workingRange, formData);
                            break;
                        case "insertFunction":
                            success = ExecuteInsertFunction(workingRange, formData);
                            break;
                        case "cutFunction":
                            success = ExecuteCutFunction(workingRange, formData);
                            break;
                        case "deleteFunction":
                            success = ExecuteDeleteFunction(workingRange, formData);
                            break;
                        case "calculateFunction":
                            success = ExecuteCalculateFunction(workingRange, formData);
                            break;
                        case "symbolConversion":
                            success = ExecuteSymbolConversion(workingRange, formData);
                            break;
                        case "capsLock":
                            success = ExecuteCapsLock(workingRange, formData);
                            break;
                        default:
                            // An unknown section changed nothing, so the session is aborted rather
                            // than committed. The token is cleared so the outer catch cannot
                            // commit it.
                            UnDoManager.Abort(undoToken);
                            undoToken = null;
                            return $"未知的操作类型: {section}";
                    }

                    // The entry is committed on both outcomes. The editors catch their own
                    // exceptions and return false, possibly after some areas were already written.
                    // The "unfinished edit" label still gives the user an undo step for those
                    // partial writes.
                    UnDoManager.Commit(undoToken, success ? "撤销 文字编辑 的操作" : "撤销 未完成的文字编辑 操作");
                    // Cleared so that no later handler commits the same token a second time.
                    undoToken = null;

                    return success ? "执行成功" : "执行失败";
                }
                catch (Exception ex)
                {
                    // Reached when an exception escapes after the snapshot. The session is
                    // committed under the unfinished label so any cells already written can be
                    // undone.
                    if (!string.IsNullOrEmpty(undoToken))
                    {
                        UnDoManager.Commit(undoToken, "撤销 未完成的文字编辑 操作");
                        undoToken = null;
                    }
                    return ex.Message;
                }
            }
            catch (Exception ex)
            {
                // Handles failures outside the dispatch block, such as JSON parsing or snapshot
                // errors. undoToken is non-null here only when the inner block had not already
                // committed or aborted it.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的文字编辑 操作");
                }
                return ex.Message;
            }
            finally
            {
                ReleaseRangeIfNeeded(workingRange);
                if (!usedSelectionFallback)
                {
                    ReleaseRangeIfNeeded(selectedRange);
                }
            }
        }

        /// <summary>
        /// 获取 WebView2 表单用户控件（文字编辑）
        /// </summary>
        /// <param name="activeSection">可选：打开窗口时直接激活的功能分区（如 "capsLock"、"calculateFunction"）</param>
        internal static UserControl GetTextEitor(string activeSection = null)
        {
            // Creates the WebView2 control for the text editing form and wires one handler for all
            // page messages. Each message runs on the Excel STA thread through RunOnExcelStaAsync,
            // and its JSON result goes back to the page. The page path is a file URI built from
            // the application base directory at call time, so ExcelHtml/TextEitor.html must be
            // present beside the binaries.
            var htmlPath = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "TextEitor.html")).AbsoluteUri;
            var form = new WebViewUserControl(htmlPath);

            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    // HandleWebMessage can reach Excel COM objects through HandleExecuteTextEdit,
                    // so it is sent to the Excel STA dispatcher while this callback awaits the
                    // result.
                    var result = await RunOnExcelStaAsync(() => HandleWebMessage(action, payload, id));
                    // executeTextEdit results go out twice: pushed as a TextEditResponse message
                    // and returned as the handler result. The page can therefore react through
                    // either channel.
                    if (action == "executeTextEdit")
                    {
                        form.SendSafeMessage("TextEditResponse", result);
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"文字编辑操作失败: {ex.Message}", ex);
                    // Exceptions from any action, including unknown action names thrown by
                    // HandleWebMessage, become a success=false object. It carries the section when
                    // the payload has one, so the page receives an answer instead of a fault.
                    var errorResult = new { success = false, message = ex.Message, section = payload?["section"]?.ToString() };
                    if (action == "executeTextEdit")
                    {
                        form.SendSafeMessage("TextEditResponse", errorResult);
                    }

                    return JToken.FromObject(errorResult);
                }
            });

            // 如果传入了 activeSection，在页面就绪后自动跳转到对应分区
            if (!string.IsNullOrEmpty(activeSection))
            {
                // With an activeSection, the switch is requested only after the page reports
                // ready. A further 100 ms passes before the RefreshView message of type
                // setActiveSection is sent.
                form.AddOnReadyActionAsync(async webView =>
                {
                    // 延迟 100ms 后再通知页面切换分区
                    await Task.Delay(100);
                    form.SendSafeMessage("RefreshView", new { type = "setActiveSection", data = activeSection });
                });
            }

            return form;
        }

        /// <summary>
        /// When already on the dispatcher thread, the action runs inline and its result is wrapped
        /// in a completed task. Otherwise the action is queued with InvokeAsync. A null action is
        /// rejected before either path.
        /// </summary>
        private static Task<JToken> RunOnExcelStaAsync(Func<JToken> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            var dispatcher = ExcelStaDispatcher.Instance;
            if (dispatcher.IsOnDispatcherThread)
            {
                return Task.FromResult(action());
            }

            return dispatcher.InvokeAsync(action);
        }

        /// <summary>
        /// Maps page action names to handlers. Only executeTextEdit touches the workbook; the other
        /// three simply acknowledge, and the id argument is not consulted. Unknown names throw, and
        /// the handler registered in GetTextEitor turns that into an error result.
        /// </summary>
        private static JToken HandleWebMessage(string action, JToken payload, string id)
        {
            switch (action)
            {
                case "executeTextEdit":
                    return HandleExecuteTextEdit(payload);
                case "setActiveSection":
                    return HandleSetActiveSection(payload);
                case "setFormData":
                    return HandleSetFormData(payload);
                case "resetForm":
                    return HandleResetForm(payload);
                default:
                    throw new Exception($"未知操作: {action}");
            }
        }

        #region 各种操作处理

        /// <summary>
        /// 处理执行文字编辑操作
        /// </summary>
        private static JToken HandleExecuteTextEdit(JToken payload)
        {
            // Form-driven counterpart of ExecuteTextEditForAi. It always uses the current
            // selection, asks for confirmation above LARGE_TEXT_EDIT_WARNING_CELLS cells, and
            // returns a JSON object with success, message and section. Undo handling matches the
            // AI path: snapshot after validation, abort on an unknown section, otherwise commit
            // under a success or unfinished label.
            string undoToken = null;
            Excel.Range selectedRange = null;
            // The section is read before the try so that every result below, including error
            // results, can echo it back to the page.
            var section = payload["section"]?.ToString();

            try
            {
                var formData = payload["data"];

                if (string.IsNullOrEmpty(section))
                {
                    return JToken.FromObject(new { success = false, message = "未指定操作类型", section });
                }

                Excel.Application xlApp = ExcelHandler.Instance.xlApp;

                // 获取当前选区
                selectedRange = ExcelCommon.UsedVisibleRange(xlApp.Selection as Excel.Range);
                if (selectedRange == null)
                {
                    return JToken.FromObject(new { success = false, message = "请先选择要编辑的单元格区域", section });
                }

                if (IsRangeTooLarge(selectedRange))
                {
                    return JToken.FromObject(new { success = false, message = "目标区域过大，已跳过文字编辑", section });
                }

                // The dialog is modal and appears on the STA thread. Answering No returns before
                // any undo session is opened.
                if (!ConfirmLargeTextEdit(selectedRange))
                {
                    return JToken.FromObject(new { success = false, message = "已取消大数据量文字编辑", section });
                }

                // 执行操作
                undoToken = SnapshotTargetRange(selectedRange);

                try
                {
                    bool success = false;
                    string resultMessage = "";

                    switch (section)
                    {
                        case "caseConversion":
                            success = ExecuteCaseConversion(selectedRange, formData);
                            resultMessage = "大小写转换完成";
                            break;

                        case "angleConversion":
                            success = ExecuteAngleConversion(selectedRange, formData);
                            resultMessage = "全半角转换完成";
                            break;

                        case "insertFunction":
                            success = ExecuteInsertFunction(selectedRange, formData);
                            resultMessage = "插入操作完成";
                            break;

                        case "cutFunction":
                            success = ExecuteCutFunction(selectedRange, formData);
                            resultMessage = "剪切操作完成";
                            break;

                        case "deleteFunction":
                            success = ExecuteDeleteFunction(selectedRange, formData);
                            resultMessage = "删除操作完成";
                            break;

                        case "calculateFunction":
                            success = ExecuteCalculateFunction(selectedRange, formData);
                            resultMessage = "计算操作完成";
                            break;

                        case "symbolConversion":
                            success = ExecuteSymbolConversion(selectedRange, formData);
                            resultMessage = "符号转换完成";
                            break;

                        case "capsLock":
                            success = ExecuteCapsLock(selectedRange, formData);
                            resultMessage = "数字大写转换完成";
                            break;

                        default:
                            UnDoManager.Abort(undoToken);
                            undoToken = null;
                            return JToken.FromObject(new { success = false, message = $"未知的操作类型: {section}", section });
                    }

                    // Same rule as the AI path: a false result is still committed under the
                    // unfinished label, because some areas may already have been written.
                    UnDoManager.Commit(undoToken, success ? "撤销 文字编辑 的操作" : "撤销 未完成的文字编辑 操作");
                    undoToken = null;

                    return JToken.FromObject(new
                    {
                        success = success,
                        message = resultMessage,
                        section = section
                    });
                }
                catch (Exception ex)
                {
                    if (!string.IsNullOrEmpty(undoToken))
                    {
                        UnDoManager.Commit(undoToken, "撤销 未完成的文字编辑 操作");
                        undoToken = null;
                    }
                    LogHelper.Error($"文字编辑执行失败: {ex.Message}", ex);
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = ex.Message,
                        section = section
                    });
                }
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的文字编辑 操作");
                }
                LogHelper.Error($"处理文字编辑请求失败: {ex.Message}", ex);
                return JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message,
                    section = section
                });
            }
            finally
            {
                // The selection wrapper obtained for this request is released on every exit path.
                ReleaseRangeIfNeeded(selectedRange);
            }
        }

        /// <summary>
        /// 处理设置活动Section
        /// </summary>
        private static JToken HandleSetActiveSection(JToken payload)
        {
            // Returns success without reading the payload or touching Excel.
            return JToken.FromObject(new { success = true, message = "Section设置成功" });
        }

        /// <summary>
        /// 处理设置表单数据
        /// </summary>
        private static JToken HandleSetFormData(JToken payload)
        {
            // 表单数据设置成功，实际的数据回显由前端JavaScript处理
            return JToken.FromObject(new { success = true, message = "表单数据设置成功" });
        }

        /// <summary>
        /// 处理重置表单
        /// </summary>
        private static JToken HandleResetForm(JToken payload)
        {
            // 表单重置成功，实际的重置操作由前端JavaScript处理
            return JToken.FromObject(new { success = true, message = "表单重置成功" });
        }

        #endregion

        #region 各种操作实现

        /// <summary>
        /// 获取连续区域的行数和列数。
        /// </summary>
        private static (int rows, int columns) GetAreaDimensions(Excel.Range area)
        {
            // Returns (0, 0) when the area is null. Editors skip such areas with their rows == 0
            // || columns == 0 check before reading any arrays.
            Excel.Range rows = null;
            Excel.Range columns = null;

            rows = area?.Rows;
            columns = area?.Columns;
            return (rows?.Count ?? 0, columns?.Count ?? 0);
        }

        private static void WriteTextEditByMask(
            RangeWriter writer,
            Excel.Range area,
            bool[,] writeMask,
            object[,] values)
        {
            // Single funnel for all editor writes. The writer receives the same mask that gated
            // the transform, together with the full cloned array, whose unmasked entries still
            // hold their original values.
            writer.WriteByMask(area, writeMask, values);
        }

        /// <summary>
        /// Example: a 500 × 500 selection has 250,000 cells, which is above 200,000, so a Yes/No
        /// warning shows that count formatted with N0, and only Yes continues. If the count cannot
        /// be read, GetRangeCellCount's long.MaxValue is shown and the same choice applies.
        /// </summary>
        private static bool ConfirmLargeTextEdit(Excel.Range range)
        {
            long cellCount = GetRangeCellCount(range);
            if (cellCount <= LARGE_TEXT_EDIT_WARNING_CELLS) return true;

            return MessageBox.Show(
                $"当前将处理 {cellCount:N0} 个单元格，执行及撤销可能耗时较长。是否继续？",
                "文字编辑",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        /// <summary>
        /// 执行大小写转换
        /// </summary>
        private static bool ExecuteCaseConversion(Excel.Range selectedRange, JToken formData)
        {
            // Changes the letter case of non-empty text cells that hold no formula and pass the
            // editability mask. caseType selects upper, lower or title, and title is the default
            // when the option is missing. Any other value maps text to itself, so the write still
            // happens with unchanged text. All conversions use the current thread culture.
            Excel.Range usedRange = null;

            try
            {
                string caseType = formData["caseType"]?.ToString() ?? "title";
                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    Excel.Worksheet ws = selectedRange.Worksheet;
                    // TryVisible narrows the selection further. A null result means nothing is
                    // left to edit, and the editor returns false, which the callers commit as an
                    // unfinished edit.
                    usedRange = selectedRange.TryVisible();
                    if (usedRange == null)
                    {
                        return false;
                    }

                    RangeReader reader = new RangeReader(ws);
                    RangeWriter writer = new RangeWriter(ws);
                    // One probe instance is shared by every area of this edit and passed to
                    // EditabilityMask.Build for each one.
                    SamplingLockedProbe probe = new SamplingLockedProbe();

                    int areaCount = GetAreaCount(usedRange);
                    for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                    {
                        Excel.Range area = null;

                        area = GetArea(usedRange, areaIndex);
                        var (rows, columns) = GetAreaDimensions(area);
                        if (rows == 0 || columns == 0) continue;

                        // Values and formulas are read for the same area, so the two arrays line
                        // up cell for cell when their masks are combined.
                        object[,] values = reader.ReadValues(area);
                        object[,] formulas = reader.ReadFormulas(area);
                        // Only non-empty strings qualify here, so numbers, dates and booleans are
                        // left untouched by case conversion.
                        bool[,] textMask = MaskComposer.FromPredicate(
                            values,
                            value => value is string text && text.Length > 0);
                        // A cell counts as a formula when its formula text starts with '='. Typed
                        // text passes this mask; text produced by a formula does not.
                        bool[,] nonFormulaMask = MaskComposer.FromPredicate(
                            formulas,
                            formula => !(formula is string text && text.Length > 0 && text[0] == '='));
                        bool[,] predicateMask = MaskComposer.And(textMask, nonFormulaMask);
                        // The editability mask is ANDed in last, so cells that
                        // EditabilityMask.Build marks false are neither transformed nor handed
                        // over for writing.
                        bool[,] editabilityMask = EditabilityMask.Build(area, false, probe);
                        bool[,] finalMask = MaskComposer.And(predicateMask, editabilityMask);

                        // The transform works on a copy, so entries outside the mask keep the
                        // values just read when the whole array is passed to the writer.
                        object[,] newArr = (object[,])values.Clone();

                        Func<object, string> mapper;
                        switch (caseType)
                        {
                            case "upper":
                                mapper = s => ((string)s).ToUpper(System.Threading.Thread.CurrentThread.CurrentCulture);
                                break;
                            case "lower":
                                mapper = s => ((string)s).ToLower(System.Threading.Thread.CurrentThread.CurrentCulture);
                                break;
                            case "title":
                                // ToTitleCase leaves words that are entirely upper case unchanged,
                                // so the text is lowered first. For example, "HELLO world" becomes
                                // "Hello World". The parameterless ToLower also uses the current
                                // culture.
                                mapper = s => System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(((string)s).ToLower());
                                break;
                            default:
                                mapper = s => (string)s;
                                break;
                        }

                        ApplyStringTransform(newArr, finalMask, mapper);
                        WriteTextEditByMask(writer, area, finalMask, newArr);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception ends the edit with false. Areas already written stay written, and
                // the caller's commit keeps them undoable.
                LogHelper.Error($"大小写转换失败: {ex.Message}", ex);
                return false;
            }
            finally
            {
                ReleaseRangeIfNeeded(usedRange);
            }
        }

        /// <summary>
        /// 执行全半角转换
        /// </summary>
        private static bool ExecuteAngleConversion(Excel.Range selectedRange, JToken formData)
        {
            // Converts non-empty text constants between full-width and half-width forms. ToDBC
            // handles "half", which is the default, and ToSBC handles "full"; any other angleType
            // leaves the text as it is. Masks and area handling match case conversion.
            Excel.Range usedRange = null;

            try
            {
                string angleType = formData["angleType"]?.ToString() ?? "half";
                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    Excel.Worksheet ws = selectedRange.Worksheet;
                    usedRange = selectedRange.TryVisible();
                    if (usedRange == null)
                    {
                        return false;
                    }

                    RangeReader reader = new RangeReader(ws);
                    RangeWriter writer = new RangeWriter(ws);
                    SamplingLockedProbe probe = new SamplingLockedProbe();

                    int areaCount = GetAreaCount(usedRange);
                    for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                    {
                        Excel.Range area = null;

                        area = GetArea(usedRange, areaIndex);
                        var (rows, columns) = GetAreaDimensions(area);
                        if (rows == 0 || columns == 0) continue;

                        object[,] values = reader.ReadValues(area);
                        object[,] formulas = reader.ReadFormulas(area);
                        bool[,] textMask = MaskComposer.FromPredicate(
                            values,
                            value => value is string text && text.Length > 0);
                        bool[,] nonFormulaMask = MaskComposer.FromPredicate(
                            formulas,
                            formula => !(formula is string text && text.Length > 0 && text[0] == '='));
                        bool[,] predicateMask = MaskComposer.And(textMask, nonFormulaMask);
                        bool[,] editabilityMask = EditabilityMask.Build(area, false, probe);
                        bool[,] finalMask = MaskComposer.And(predicateMask, editabilityMask);

                        object[,] newArr = (object[,])values.Clone();

                        Func<object, string> mapper;
                        switch (angleType)
                        {
                            case "half":
                                mapper = v => ToDBC((string)v);
                                break;
                            case "full":
                                mapper = v => ToSBC((string)v);
                                break;
                            default:
                                mapper = v => (string)v;
                                break;
                        }

                        ApplyStringTransform(newArr, finalMask, mapper);
                        WriteTextEditByMask(writer, area, finalMask, newArr);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"全半角转换失败: {ex.Message}", ex);
                return false;
            }
            finally
            {
                ReleaseRangeIfNeeded(usedRange);
            }
        }

        /// <summary>
        /// 执行插入功能
        /// </summary>
        private static bool ExecuteInsertFunction(Excel.Range selectedRange, JToken formData)
        {
            // Inserts insertText at the left, at the right, or at a 0-based character offset in
            // each non-empty, non-formula, editable cell. Unlike the text-only editors, any
            // non-null value qualifies, including numbers, dates and booleans. Such values are
            // converted with the current culture first, so the mapped entry is a string. An empty
            // insertText leaves each cell's text unchanged.
            Excel.Range usedRange = null;

            try
            {
                string insertText = formData["insertText"]?.ToString() ?? "";
                string position = formData["insertPosition"]?.ToString() ?? "left";
                // The offset defaults to 1 and is clamped to 0..MAX_TEXT_POSITION.
                int insertOffset = ReadInt(formData, "insertOffset", 1, 0, MAX_TEXT_POSITION);

                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    Excel.Worksheet ws = selectedRange.Worksheet;
                    usedRange = selectedRange.TryVisible();
                    if (usedRange == null)
                    {
                        return false;
                    }

                    RangeReader reader = new RangeReader(ws);
                    RangeWriter writer = new RangeWriter(ws);
                    SamplingLockedProbe probe = new SamplingLockedProbe();

                    int areaCount = GetAreaCount(usedRange);
                    for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                    {
                        Excel.Range area = null;

                        area = GetArea(usedRange, areaIndex);
                        var (rows, columns) = GetAreaDimensions(area);
                        if (rows == 0 || columns == 0) continue;

                        object[,] values = reader.ReadValues(area);
                        object[,] formulas = reader.ReadFormulas(area);
                        // Accepts any non-null value except the empty string, so numeric cells are
                        // included; the formula mask still excludes computed cells.
                        bool[,] textMask = MaskComposer.FromPredicate(values, value => value != null
                                                         && (!(value is string text) || text.Length > 0));
                        bool[,] nonFormulaMask = MaskComposer.FromPredicate(
                            formulas,
                            formula => !(formula is string text && text.Length > 0 && text[0] == '='));
                        bool[,] predicateMask = MaskComposer.And(textMask, nonFormulaMask);
                        bool[,] editabilityMask = EditabilityMask.Build(area, false, probe);
                        bool[,] finalMask = MaskComposer.And(new[]
                        {
                            predicateMask,
                            editabilityMask
                        });

                        object[,] newArr = (object[,])values.Clone();

                        Func<object, string> mapper;
                        switch (position)
                        {
                            case "left":
                                mapper = v => insertText + ((v as string) ?? Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty);
                                break;
                            case "right":
                                mapper = v => ((v as string) ?? Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty) + insertText;
                                break;
                            case "offset":
                                // Offset example: "abcdef" with offset 2 and insertText "-" gives
                                // "ab-cdef", and offset 0 prepends. An offset at or beyond the
                                // length, such as 6 or 10, appends and gives "abcdef-".
                                mapper = v => {
                                    string text = (v as string) ?? Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
                                    int offset = insertOffset < 0 ? 0 : insertOffset;
                                    return offset < text.Length
                                        ? text.Substring(0, offset) + insertText + text.Substring(offset)
                                        : text + insertText;
                                };
                                break;
                            // An unrecognised position rewrites the cell with its own text form,
                            // which turns a non-string value into a string.
                            default:
                                mapper = v => (v as string) ?? Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
                                break;
                        }

                        ApplyStringTransform(newArr, finalMask, mapper);
                        WriteTextEditByMask(writer, area, finalMask, newArr);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"插入功能执行失败: {ex.Message}", ex);
                return false;
            }
            finally
            {
                ReleaseRangeIfNeeded(usedRange);
            }
        }

        /// <summary>
        /// 执行剪切功能
        /// </summary>
        private static bool ExecuteCutFunction(Excel.Range selectedRange, JToken formData)
        {
            // Trims or cuts characters in each non-empty, non-formula, editable cell. cutType
            // selects one of seven modes, with leftTrim as the default. Non-string values are
            // converted with the current culture first, so every result is a string.
            Excel.Range usedRange = null;

            try
            {
                string cutType = formData["cutType"]?.ToString() ?? "leftTrim";
                // Counts accept 0..MAX_TEXT_POSITION, while positions are 1-based and start at 1.
                // All four options default to 1.
                int cutLeftCount = ReadInt(formData, "cutLeftCount", 1, 0, MAX_TEXT_POSITION);
                int cutRightCount = ReadInt(formData, "cutRightCount", 1, 0, MAX_TEXT_POSITION);
                int cutStartPos = ReadInt(formData, "cutStartPos", 1, 1, MAX_TEXT_POSITION);
                int cutEndPos = ReadInt(formData, "cutEndPos", 1, 1, MAX_TEXT_POSITION);

                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    Excel.Worksheet ws = selectedRange.Worksheet;
                    usedRange = selectedRange.TryVisible();
                    if (usedRange == null)
                    {
                        return false;
                    }

                    RangeReader reader = new RangeReader(ws);
                    RangeWriter writer = new RangeWriter(ws);
                    SamplingLockedProbe probe = new SamplingLockedProbe();

                    int areaCount = GetAreaCount(usedRange);
                    for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                    {
                        Excel.Range area = null;

                        area = GetArea(usedRange, areaIndex);
                        var (rows, columns) = GetAreaDimensions(area);
                        if (rows == 0 || columns == 0) continue;

                        object[,] values = reader.ReadValues(area);
                        object[,] formulas = reader.ReadFormulas(area);
                        bool[,] textMask = MaskComposer.FromPredicate(values, value => value != null
                                                         && (!(value is string text) || text.Length > 0));
                        bool[,] nonFormulaMask = MaskComposer.FromPredicate(
                            formulas,
                            formula => !(formula is string text && text.Length > 0 && text[0] == '='));
                        bool[,] predicateMask = MaskComposer.And(textMask, nonFormulaMask);
                        bool[,] editabilityMask = EditabilityMask.Build(area, false, probe);
                        bool[,] finalMask = MaskComposer.And(predicateMask, editabilityMask);

                        object[,] newArr = (object[,])values.Clone();

                        Func<object, string> mapper;
                        switch (cutType)
                        {
                            case "leftTrim":
                                // TrimStart and TrimEnd remove every leading or trailing character
                                // that .NET classes as white space, not just U+0020.
                                mapper = v => ((v as string) ?? Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty).TrimStart();
                                break;
                            case "rightTrim":
                                mapper = v => ((v as string) ?? Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty).TrimEnd();
                                break;
                            case "allTrim":
                                // allTrim removes only U+0020 spaces, so tabs and full-width
                                // spaces remain. For example, "a b  c" becomes "abc".
                                mapper = v => ((v as string) ?? Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty).Replace(" ", "");
                                break;
                            case "extraTrim":
                                // extraTrim collapses every run of U+0020 spaces to one, repeating
                                // until no double space is left, and then trims both ends. For
                                // example, "  a   b " becomes "a b".
                                mapper = v => {
                                    string s = (v as string) ?? Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
                                    while (s.Contains("  "))
                                        s = s.Replace("  ", " ");
                                    return s.Trim();
                                };
                                break;
                            case "leftCut":
                                // leftCut drops the first cutLeftCount characters, capped at the
                                // length. "abcdef" with 2 gives "cdef", and with 10 gives "". A
                                // count of 0 leaves the text alone.
                                mapper = v => {
                                    string s = (v as string) ?? Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
                                    if (cutLeftCount <= 0) return s;
                                    int cut = cutLeftCount > s.Length ? s.Length : cutLeftCount;
                                    return s.Substring(cut);
                                };
                                break;
                            case "rightCut":
                                // rightCut drops the last cutRightCount characters, capped at the
                                // length. "abcdef" with 2 gives "abcd", and with 10 gives "".
                                mapper = v => {
                                    string s = (v as string) ?? Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
                                    if (cutRightCount <= 0) return s;
                                    int cut = cutRightCount > s.Length ? s.Length : cutRightCount;
                                    return s.Substring(0, s.Length - cut);
                                };
                                break;
                            case "rangeCut":
                                // rangeCut removes the 1-based inclusive span
                                // cutStartPos..cutEndPos. For "abcdef" with 2..4, start is 1 and
                                // end is 4, giving "a" + "ef" = "aef". An end past the text counts
                                // as the end, so 3..99 yields "ab". An end before the start leaves
                                // the text unchanged.
                                mapper = v => {
                                    string s = (v as string) ?? Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
                                    int start = cutStartPos - 1;
                                    if (start > s.Length) return s; // 起始位置超出字符串长度，不处理
                                    int end = cutEndPos > s.Length ? s.Length : cutEndPos; // 连字符后的数字为空或结束位置超出字符串长度时，将连字符后的数字认为是字符串结尾
                                    if (start < 0) return s;
                                    if (end < start) return s; // 截取字符数为负值，不处理
                                    return s.Substring(0, start) + s.Substring(end);
                                };
                                break;
                            default:
                                mapper = v => (v as string) ?? Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
                                break;
                        }

                        ApplyStringTransform(newArr, finalMask, mapper);
                        WriteTextEditByMask(writer, area, finalMask, newArr);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"剪切功能执行失败: {ex.Message}", ex);
                return false;
            }
            finally
            {
                ReleaseRangeIfNeeded(usedRange);
            }
        }

        /// <summary>
        /// 执行删除功能
        /// </summary>
        private static bool ExecuteDeleteFunction(Excel.Range selectedRange, JToken formData)
        {
            // Removes every occurrence of deleteText from each non-empty, editable cell. Matching
            // uses the invariant culture and ignores case unless caseSensitive is set. An empty
            // deleteText returns false before any cell is read, and the callers still commit that
            // as an unfinished edit. This mask is built from values and editability only, and
            // formulas are not read.
            Excel.Range usedRange = null;

            try
            {
                string deleteText = formData["deleteText"]?.ToString() ?? "";
                bool caseSensitive = ReadBool(formData, "caseSensitive", false);
                if (string.IsNullOrEmpty(deleteText))
                {
                    return false;
                }

                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    Excel.Worksheet ws = selectedRange.Worksheet;
                    usedRange = selectedRange.TryVisible();
                    if (usedRange == null)
                    {
                        return false;
                    }

                    RangeReader reader = new RangeReader(ws);
                    RangeWriter writer = new RangeWriter(ws);
                    SamplingLockedProbe probe = new SamplingLockedProbe();

                    int areaCount = GetAreaCount(usedRange);
                    for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                    {
                        Excel.Range area = null;

                        area = GetArea(usedRange, areaIndex);
                        var (rows, columns) = GetAreaDimensions(area);
                        if (rows == 0 || columns == 0) continue;

                        object[,] values = reader.ReadValues(area);
                        bool[,] predicateMask = MaskComposer.FromPredicate(
                            values,
                            value => value != null && (!(value is string text) || text.Length > 0));
                        bool[,] editabilityMask = EditabilityMask.Build(area, false, probe);
                        bool[,] finalMask = MaskComposer.And(predicateMask, editabilityMask);

                        object[,] newArr = (object[,])values.Clone();
                        // Each value, string or not, is converted with the current culture before
                        // removal. For example, the number 1200 with deleteText "0" becomes the
                        // string "12".
                        ApplyStringTransform(newArr, finalMask, v => Remove(Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty, deleteText, caseSensitive));
                        WriteTextEditByMask(writer, area, finalMask, newArr);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"删除功能执行失败: {ex.Message}", ex);
                return false;
            }
            finally
            {
                ReleaseRangeIfNeeded(usedRange);
            }
        }

        /// <summary>
        /// 执行计算功能
        /// </summary>
        private static bool ExecuteCalculateFunction(Excel.Range selectedRange, JToken formData)
        {
            // Applies arithmetic to the number found in each cell's text, or in natural mode
            // numbers the editable cells 1, 2, 3 and so on. calcValue defaults to 1, and decimal
            // places default to 2 within 0..10. Results are rounded away from zero and formatted
            // with the current culture. They are then spliced back in place of the digits, so the
            // surrounding text is kept.
            Excel.Range usedRange = null;

            try
            {
                string calcType = formData["calcType"]?.ToString() ?? "add";
                decimal calcValue = ReadDecimal(formData, "calcValue", 1m);
                int decimalPlaces = ReadInt(formData, "calcDecimalPlaces", 2, 0, MAX_CALC_DECIMAL_PLACES);
                decimalPlaces = Math.Max(0, Math.Min(MAX_CALC_DECIMAL_PLACES, decimalPlaces));
                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    Excel.Worksheet ws = selectedRange.Worksheet;
                    usedRange = selectedRange.TryVisible();
                    if (usedRange == null)
                    {
                        return false;
                    }

                    RangeReader reader = new RangeReader(ws);
                    RangeWriter writer = new RangeWriter(ws);
                    SamplingLockedProbe probe = new SamplingLockedProbe();

                    // Natural mode ignores cell content: every editable cell without a formula,
                    // blank ones included, gets the next number. The counter sits outside the area
                    // loop, so numbering continues across areas, and each area is visited row by
                    // row. For example, a 2×2 area receives 1, 2 in its first row and 3, 4 in its
                    // second.
                    if (calcType == "natural")
                    {
                        decimal order = 1m;

                        int areaCount = GetAreaCount(usedRange);
                        for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                        {
                            Excel.Range area = null;

                            area = GetArea(usedRange, areaIndex);
                            var (rows, columns) = GetAreaDimensions(area);
                            if (rows == 0 || columns == 0) continue;

                            object[,] values = reader.ReadValues(area);
                            object[,] formulas = reader.ReadFormulas(area);
                            bool[,] editabilityMask = EditabilityMask.Build(area, false, probe);
                            bool[,] nonFormulaMask = MaskComposer.FromPredicate(
                                formulas,
                                formula => !(formula is string text && text.Length > 0 && text[0] == '='));
                            bool[,] finalMask = MaskComposer.And(editabilityMask, nonFormulaMask);

                            object[,] newArr = (object[,])values.Clone();
                            ApplyNumericTransform(newArr, finalMask, (_, i, j) =>
                            {
                                if (!finalMask[i, j]) return values[i, j];

                                decimal current = order;
                                order++;
                                return current;
                            });
                            WriteTextEditByMask(writer, area, finalMask, newArr);
                        }
                    }
                    else
                    {
                        int areaCount = GetAreaCount(usedRange);
                        for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                        {
                            Excel.Range area = null;

                            area = GetArea(usedRange, areaIndex);
                            var (rows, columns) = GetAreaDimensions(area);
                            if (rows == 0 || columns == 0) continue;

                            object[,] values = reader.ReadValues(area);
                            object[,] formulas = reader.ReadFormulas(area);
                            bool[,] textMask = MaskComposer.FromPredicate(values, value => value != null
                                                            && (!(value is string text) || text.Length > 0));
                            bool[,] nonFormulaMask = MaskComposer.FromPredicate(
                                formulas,
                                formula => !(formula is string text && text.Length > 0 && text[0] == '='));
                            bool[,] predicateMask = MaskComposer.And(textMask, nonFormulaMask);
                            bool[,] editabilityMask = EditabilityMask.Build(area, false, probe);
                            bool[,] finalMask = MaskComposer.And(predicateMask, editabilityMask);

                            object[,] newArr = (object[,])values.Clone();
                            // Steps: gather the digits with GetNumbiersString and parse them,
                            // negated when the text starts with '-'. Apply calcType, round,
                            // format, and pad for add or subtract. Finally rebuild the text as
                            // prefix + result + suffix. A failed parse, an unknown calcType or a
                            // division by zero returns the cell unchanged.
                            ApplyNumericTransform(newArr, finalMask, (v, i, j) =>
                            {
                                if (!finalMask[i, j]) return v;

                                // 提取数字字符串，计算后重新填入其原始索引（起始位置）
                                string text = Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
                                if (text.Length == 0) return v;
                                // GetNumbiersString joins every character IsNumeric accepts and
                                // reports where the first one sits. The suffix below starts
                                // numbers.Length characters after that index.
                                string numbers = GetNumbiersString(text, out int? startIndex);
                                if (string.IsNullOrEmpty(numbers) || !startIndex.HasValue) return v;
                                // Only a '-' in the very first character marks the number as
                                // negative.
                                bool isNegative = text.IndexOf('-', 0, 1) != -1;
                                // The leading '-' is prefixed to the collected digits before
                                // parsing with NumberStyles.Number in the current culture. If
                                // parsing fails, the cell keeps its value.
                                if (!decimal.TryParse(isNegative ? "-" + numbers : numbers,
                                        System.Globalization.NumberStyles.Number,
                                        System.Globalization.CultureInfo.CurrentCulture,
                                        out var number1))
                                {
                                    return v;
                                }

                                switch (calcType)
                                {
                                    case "add":
                                        number1 += calcValue;
                                        break;
                                    case "subtract":
                                        number1 -= calcValue;
                                        break;
                                    case "multiply":
                                        number1 *= calcValue;
                                        break;
                                    case "divide":
                                        // Division by zero leaves the cell unchanged instead of
                                        // throwing.
                                        if (calcValue == 0m) return v;
                                        number1 /= calcValue;
                                        break;
                                    default:
                                        return v;
                                }

                                // Example with 2 places: 2.345 rounds away from zero to 2.35 and
                                // formats as "2.35" under a culture that uses '.'. With 0 places
                                // it rounds to 2, and the F0 format gives "2".
                                number1 = Math.Round(number1, decimalPlaces, MidpointRounding.AwayFromZero);
                                string format = decimalPlaces > 0 ? "F" + decimalPlaces : "F0";
                                string str1 = number1.ToString(format, System.Globalization.CultureInfo.CurrentCulture);

                                // 因加载或减的值，有可能存在小数点位置变化，为能正确重新插值，修复变化的数字。
                                if (calcType == "add" || calcType == "subtract")
                                {
                                    // For add and subtract, the integer width of the result is
                                    // compared with the original digits, and the result is
                                    // left-padded with zeros to keep that width. If IsNumeric
                                    // accepts the digits, "A100" minus 95 with 0 places gives "5":
                                    // idot1 = 1, idot2 = 3, idot3 = 2. That pads to "005", and the
                                    // cell reads "A005". With a leading '-', the padding goes
                                    // after the sign.
                                    int idot1 = str1.Contains(".") ? str1.IndexOf('.') : str1.Length;
                                    int idot2 = numbers.Contains(".") ? numbers.IndexOf('.') : numbers.Length;
                                    if (str1.StartsWith("-")) idot1 -= 1;
                                    int idot3 = idot2 - idot1;
                                    if (idot3 > 0)
                                    {
                                        str1 = str1.StartsWith("-")
                                            ? "-" + str1.Substring(1).PadLeft(str1.Length - 1 + idot3, '0')
                                            : str1.PadLeft(str1.Length + idot3, '0');
                                    }
                                }

                                // Rebuild: str2 is the text before the first digit, without a
                                // leading '-' when negative. str4 is the text after the digit run,
                                // and str1 sits between them. For example, "Item12" plus 5 with 2
                                // places gives "Item" + "17.00" + "" = "Item17.00".
                                int tmpiStart = startIndex.Value;
                                string str2 = isNegative ? text.Substring(1, Math.Max(0, tmpiStart - 1)) : text.Substring(0, tmpiStart);
                                int str3 = tmpiStart + numbers.Length - (isNegative ? 1 : 0);
                                if (!isNegative) str3 = tmpiStart + numbers.Length;
                                string str4 = (str3 >= 0 && str3 <= text.Length) ? text.Substring(str3) : string.Empty;
                                string str5 = str2 + str1 + str4;
                                // Deletes the first '-' found after index 0 of the rebuilt string.
                                int idot4 = str5.IndexOf('-', 1);
                                if (idot4 > 0) str5 = str5.Remove(idot4, 1);

                                return str5;
                            });
                            WriteTextEditByMask(writer, area, finalMask, newArr);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"计算功能执行失败: {ex.Message}", ex);
                return false;
            }
            finally
            {
                ReleaseRangeIfNeeded(usedRange);
            }
        }

        /// <summary>
        /// 执行符号转换
        /// </summary>
        private static bool ExecuteSymbolConversion(Excel.Range selectedRange, JToken formData)
        {
            // Swaps selected punctuation between ASCII and Chinese forms in non-empty text
            // constants, with chineseToEnglish as the default mode. symbols is a JSON object of
            // per-symbol switches read by ReadBool. If it is missing, every switch reads false and
            // the text is written back unchanged.
            Excel.Range usedRange = null;

            try
            {
                string symbolMode = formData["symbolMode"]?.ToString() ?? "chineseToEnglish";
                var symbols = formData["symbols"];

                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    Excel.Worksheet ws = selectedRange.Worksheet;
                    usedRange = selectedRange.TryVisible();
                    if (usedRange == null)
                    {
                        return false;
                    }

                    RangeReader reader = new RangeReader(ws);
                    RangeWriter writer = new RangeWriter(ws);
                    SamplingLockedProbe probe = new SamplingLockedProbe();

                    int areaCount = GetAreaCount(usedRange);
                    for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                    {
                        Excel.Range area = null;

                        area = GetArea(usedRange, areaIndex);
                        var (rows, columns) = GetAreaDimensions(area);
                        if (rows == 0 || columns == 0) continue;

                        object[,] values = reader.ReadValues(area);
                        object[,] formulas = reader.ReadFormulas(area);
                        bool[,] textMask = MaskComposer.FromPredicate(
                            values,
                            value => value is string text && text.Length > 0);
                        bool[,] nonFormulaMask = MaskComposer.FromPredicate(
                            formulas,
                            formula => !(formula is string text && text.Length > 0 && text[0] == '='));
                        bool[,] predicateMask = MaskComposer.And(textMask, nonFormulaMask);
                        bool[,] editabilityMask = EditabilityMask.Build(area, false, probe);
                        bool[,] finalMask = MaskComposer.And(predicateMask, editabilityMask);

                        object[,] newArr = (object[,])values.Clone();

                        Func<object, string> mapper;
                        switch (symbolMode)
                        {
                            case "englishToChinese":
                                mapper = v => ConvertSymbolsToChinese(v as string ?? string.Empty, symbols);
                                break;
                            case "chineseToEnglish":
                                mapper = v => ConvertSymbolsToEnglish(v as string ?? string.Empty, symbols);
                                break;
                            default:
                                mapper = v => v as string ?? string.Empty;
                                break;
                        }

                        ApplyStringTransform(newArr, finalMask, mapper);
                        WriteTextEditByMask(writer, area, finalMask, newArr);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"符号转换执行失败: {ex.Message}", ex);
                return false;
            }
            finally
            {
                ReleaseRangeIfNeeded(usedRange);
            }
        }

        /// <summary>
        /// 执行数字大写转换
        /// </summary>
        private static bool ExecuteCapsLock(Excel.Range selectedRange, JToken formData)
        {
            // Converts between Arabic numbers and Chinese capital numerals. numberToUpper, the
            // default mode, parses each non-empty value. It writes the money form when
            // capsLockType is "amount", also the default, and the plain numeral form otherwise.
            // Any other mode parses capital numerals back to digits.
            Excel.Range usedRange = null;

            try
            {
                string capsLockMode = formData["capsLockMode"]?.ToString() ?? "numberToUpper";
                string capsLockType = formData["capsLockType"]?.ToString() ?? "amount";

                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    Excel.Worksheet ws = selectedRange.Worksheet;
                    usedRange = selectedRange.TryVisible();
                    if (usedRange == null)
                    {
                        return false;
                    }

                    RangeReader reader = new RangeReader(ws);
                    RangeWriter writer = new RangeWriter(ws);
                    SamplingLockedProbe probe = new SamplingLockedProbe();

                    int areaCount = GetAreaCount(usedRange);
                    for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                    {
                        Excel.Range area = null;

                        area = GetArea(usedRange, areaIndex);
                        var (rows, columns) = GetAreaDimensions(area);
                        if (rows == 0 || columns == 0) continue;

                        object[,] values = reader.ReadValues(area);
                        object[,] formulas = reader.ReadFormulas(area);
                        bool[,] textMask = MaskComposer.FromPredicate(values, value => value != null
                                                         && (!(value is string text) || text.Length > 0));
                        bool[,] nonFormulaMask = MaskComposer.FromPredicate(
                            formulas,
                            formula => !(formula is string text && text.Length > 0 && text[0] == '='));
                        bool[,] predicateMask = MaskComposer.And(textMask, nonFormulaMask);
                        bool[,] editabilityMask = EditabilityMask.Build(area, false, probe);
                        bool[,] finalMask = MaskComposer.And(predicateMask, editabilityMask);

                        object[,] newArr = (object[,])values.Clone();

                        Func<object, string> mapper;
                        if (capsLockMode == "numberToUpper")
                        {
                            mapper = v => ConvertNumberToUpper(v, capsLockType == "amount");
                        }
                        else
                        {
                            mapper = v => ConvertUpperToNumber(v as string ?? Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty);
                        }

                        ApplyStringTransform(newArr, finalMask, mapper);
                        WriteTextEditByMask(writer, area, finalMask, newArr);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"数字大写转换执行失败: {ex.Message}", ex);
                return false;
            }
            finally
            {
                ReleaseRangeIfNeeded(usedRange);
            }
        }

        /// <summary>
        /// 仅对掩码内的单元格应用字符串转换。
        /// </summary>
        private static void ApplyStringTransform(object[,] arr, bool[,] mask, Func<object, string> map)
        {
            // Loops 0-based over GetLength, so arr and mask must be zero-based and the same shape.
            // The mapper runs only for masked cells, and its string replaces the entry in place.
            int rows = arr.GetLength(0);
            int cols = arr.GetLength(1);

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (mask[r, c])
                    {
                        arr[r, c] = map(arr[r, c]);
                    }
                }
            }
        }

        /// <summary>
        /// 仅对掩码内的单元格应用数值转换。
        /// </summary>
        private static void ApplyNumericTransform(object[,] arr, bool[,] mask, Func<object, int, int, object> map)
        {
            // Same walk as ApplyStringTransform, but the mapper also receives the row and column
            // indexes and may return any object. Natural numbering uses this to emit decimals, and
            // the arithmetic mapper uses it to return the untouched value.
            int rows = arr.GetLength(0);
            int cols = arr.GetLength(1);

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (mask[r, c])
                    {
                        arr[r, c] = map(arr[r, c], r, c);
                    }
                }
            }
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 迭代删除目标字符串中的所有指定子串（按大小写敏感/不敏感）
        /// </summary>
        private static string Remove(string text, string delete, bool caseSensitive = false)
        {
            // Finds the first match with the invariant CompareInfo, removes it, and recurses on
            // the shortened text until no match remains; the result comes from the deepest call.
            // Matching restarts on the joined text, so removals can cascade: "aabb" with "ab"
            // becomes "ab" and then "". Recursion depth equals the number of removals, and the
            // only caller rejects an empty delete string.
            string flag = text;
            int? num;

            if (caseSensitive)
            {
                num = System.Globalization.CultureInfo.InvariantCulture.CompareInfo.IndexOf(text, delete);
            }
            else
            {
                num = System.Globalization.CultureInfo.InvariantCulture.CompareInfo.IndexOf(text, delete, System.Globalization.CompareOptions.IgnoreCase);
            }

            if (num != -1)
            {
                text = text.Remove(Convert.ToInt32(num), delete.Length);
                flag = Remove(text, delete, caseSensitive);
            }
            return flag;
        }

        /// <summary>
        /// 提取字符串中的数字
        /// </summary>
        private static string GetNumbiersString(string str, out int? startIndex)
        {
            // Collects, in order, every character that FormatterHelper.IsNumeric accepts anywhere
            // in the string, and sets startIndex to the position of the first one. startIndex
            // stays null when no character qualifies. Characters separated by other text are
            // joined, so "a1b2" gives "12" with startIndex 1 if IsNumeric accepts digits.
            startIndex = null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (var item in str)
            {
                if (FormatterHelper.IsNumeric(item))
                {
                    sb.Append(item.ToString());
                    if (!startIndex.HasValue)
                        startIndex = str.IndexOf(item);
                }
            }
            return sb.ToString();
        }

       // 转成全角
        private static string ToSBC(string input)
        {
            // Full-width conversion: U+0020 becomes the ideographic space U+3000, and each other
            // character below U+007F is shifted up by 65248. For example, 'A' (U+0041) becomes
            // U+FF21 and '?' becomes U+FF1F. Characters at or above U+007F pass through unchanged.
            char[] array = input.ToCharArray();
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] == 32)
                {
                    array[i] = '　';
                }
                else if (array[i] < '\u007f')
                {
                    array[i] = (char)(array[i] + 65248);
                }
            }
            return new string(array);
        }

        // 转成半角
        private static string ToDBC(string input)
        {
            // Inverse of ToSBC: U+3000 becomes a space, and U+FF01..U+FF5E are shifted down by
            // 65248, so U+FF21 turns back into 'A'. All other characters, including ones that are
            // already half-width, are unchanged.
            char[] array = input.ToCharArray();
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] == 12288)
                {
                    array[i] = ' ';
                }
                else if (array[i] > 65280 && array[i] < 65375)
                {
                    array[i] = (char)(array[i] - 65248);
                }
            }
            return new string(array);
        }

        /// <summary>
        /// Each enabled switch replaces ASCII punctuation. ? , ; ! : ~ go through ToSBC to their
        /// full-width forms. Parentheses become full-width parentheses, &lt; and &gt; become 《 and
        /// 》, and * becomes ×. The multiplicationSign switch replaces every letter x and X, so
        /// "box" becomes "bo×". Null or empty text is returned as it is.
        /// </summary>
        private static string ConvertSymbolsToChinese(string text, JToken symbols)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string s = text;

            if (ReadBool(symbols, "questionMark", false)) s = s.Replace("?", ToSBC("?"));
            if (ReadBool(symbols, "comma", false)) s = s.Replace(",", ToSBC(","));
            if (ReadBool(symbols, "semicolon", false)) s = s.Replace(";", ToSBC(";"));
            if (ReadBool(symbols, "exclamationMark", false)) s = s.Replace("!", ToSBC("!"));
            if (ReadBool(symbols, "colon", false)) s = s.Replace(":", ToSBC(":"));
            if (ReadBool(symbols, "wave", false)) s = s.Replace("~", ToSBC("~"));
            if (ReadBool(symbols, "brackets", false))
            {
                s = s.Replace("(", "（");
                s = s.Replace(")", "）");
            }
            if (ReadBool(symbols, "angleBracket", false))
            {
                s = s.Replace("<", "《");
                s = s.Replace(">", "》");
            }
            if (ReadBool(symbols, "asterisk", false)) s = s.Replace("*", "×");
            if (ReadBool(symbols, "multiplicationSign", false))
            {
                s = s.Replace("x", "×").Replace("X", "×");
            }

            return s;
        }

        /// <summary>
        /// Reverse direction, replacing literal full-width characters with ASCII. Both asterisk and
        /// multiplicationSign map ×, and asterisk is applied first. With both switches on, every ×
        /// becomes '*' and none is left to become 'x'.
        /// </summary>
        private static string ConvertSymbolsToEnglish(string text, JToken symbols)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string s = text;

            if (ReadBool(symbols, "questionMark", false)) s = s.Replace("？", "?");
            if (ReadBool(symbols, "comma", false)) s = s.Replace("，", ",");
            if (ReadBool(symbols, "semicolon", false)) s = s.Replace("；", ";");
            if (ReadBool(symbols, "exclamationMark", false)) s = s.Replace("！", "!");
            if (ReadBool(symbols, "colon", false)) s = s.Replace("：", ":");
            if (ReadBool(symbols, "wave", false)) s = s.Replace("～", "~");
            if (ReadBool(symbols, "brackets", false))
            {
                s = s.Replace("（", "(");
                s = s.Replace("）", ")");
            }
            if (ReadBool(symbols, "angleBracket", false))
            {
                s = s.Replace("《", "<");
                s = s.Replace("》", ">");
            }
            if (ReadBool(symbols, "asterisk", false)) s = s.Replace("×", "*");
            if (ReadBool(symbols, "multiplicationSign", false)) s = s.Replace("×", "x");

            return s;
        }

        /// <summary>
        /// Strips commas and spaces, parses with the current culture, and routes the number to the
        /// money or plain converter. Text that does not parse comes back in its stripped form, so
        /// "12 ab" returns "12ab". An exception returns the original value's text form.
        /// </summary>
        private static string ConvertNumberToUpper(object value, bool isAmount)
        {
            try
            {
                string s = value as string ?? Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(s)) return s;

                s = s.Replace(",", "").Replace(" ", "").Trim();

                if (!decimal.TryParse(s,
                        System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.CurrentCulture,
                        out var number))
                {
                    // 若无法解析为数值则返回该字符串
                    return s;
                }

                return isAmount ? ConvertAmountToUpper(number) : ConvertNumberToUpperString(number);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"TextEitor number to upper conversion failed, keep original value: {ex.Message}");
                return value as string ?? Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
            }
        }

        private static string ConvertAmountToUpper(decimal amount)
        {
            // 处理金额（保留两位小数）
            amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);

            // 提取整数部分和小数部分
            string[] parts = amount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture).Split('.');
            // The amount has already been rounded to two places away from zero. Formatting it
            // invariantly as F2 means parts[1] always has two digits, one for jiao and one for
            // fen. Example 1005.07: "1005" becomes 壹仟零伍 followed by 元. Jiao is 0 and the integer
            // part is non-zero, so 零 comes before 柒分, giving 壹仟零伍元零柒分. 12.00 gives 壹拾贰元整.
            string integerPart = parts[0];
            int jiao = parts[1][0] - '0'; // 角
            int fen = parts[1][1] - '0';  // 分

            // 转换整数部分
            string yuan = ConvertIntegralPart(integerPart);

            // 构建结果
            StringBuilder result = new StringBuilder();
            result.Append(yuan).Append("元");

            // 处理角分
            if (jiao == 0 && fen == 0)
            {
                result.Append("整");
            }
            else
            {
                // When jiao is zero and there is a yuan part, 零 bridges to the fen digit. For 0.05
                // the integer part is "0", so no bridge is added and the result is 零元伍分.
                if (jiao > 0)
                {
                    result.Append(GetChineseDigit(jiao)).Append("角");
                }
                else if (integerPart != "0")
                {
                    // 角为0但有分
                    result.Append("零");
                }

                if (fen > 0)
                {
                    result.Append(GetChineseDigit(fen)).Append("分");
                }
            }

            return result.ToString();
        }

        private static string ConvertNumberToUpperString(decimal number)
        {
            // Plain numeral form: zero is 零, and a negative number gets 负 before recursing on its
            // absolute value. F2 rounds to two decimals, trailing zeros of the fraction are
            // dropped, and each remaining digit is spelled after 点. So 3.05 gives 叁点零伍 and 0.5
            // gives 零点伍, while 0.001 rounds to 0.00 and gives just 零.
            if (number == 0) return "零";

            // 处理负数
            if (number < 0)
            {
                return "负" + ConvertNumberToUpperString(-number);
            }

            // 分离整数部分和小数部分
            string[] parts = number.ToString("F2", System.Globalization.CultureInfo.InvariantCulture).Split('.');
            string integerPart = parts[0];
            string decimalPart = parts.Length > 1 ? parts[1] : "00";

            // 转换整数部分
            string result = ConvertIntegralPart(integerPart);

            // 处理小数部分
            if (decimalPart != "00")
            {
                result += "点";
                foreach (char c in decimalPart.TrimEnd('0')) // 前导零也要保留（如0.01→零点零一），末尾零去掉
                {
                    result += GetChineseDigit(c - '0');
                }
            }

            return result;
        }

        // 转换金额的整数部分（处理元、万、亿等单位）
        private static string ConvertIntegralPart(string intPart)
        {
            // Spells an unsigned digit string, using 拾/佰/仟 inside each group of four and 万/亿/兆 at
            // group boundaries. A non-zero digit is written with its unit, preceded by one 零 when
            // zeros were skipped. Example "1005": 壹仟, then two skipped zeros, then 零伍, giving
            // 壹仟零伍.
            if (string.IsNullOrEmpty(intPart) || intPart == "0")
                return "零";

            int len = intPart.Length;
            StringBuilder builder = new StringBuilder();
            bool zeroPending = false;

            for (int i = 0; i < len; i++)
            {
                int digit = intPart[i] - '0';
                int unitPos = len - i - 1; // 当前位的单位位置（0=个位，1=十位，2=百位...）

                if (digit != 0)
                {
                    if (zeroPending)
                    {
                        builder.Append("零");
                    }
                    builder.Append(GetChineseDigit(digit));
                    builder.Append(GetUnit(unitPos));
                    zeroPending = false;
                }
                else
                {
                    // 处理"万"、"亿"等分段的零：当前位为0但下一段非零时保留零
                    if (unitPos == 4 || unitPos == 8 || unitPos == 12)
                    {
                        // A zero at position 4, 8 or 12 still appends that group's unit unless the
                        // output already ends in one. Example "100000": the 1 at position 5 gives
                        // 壹拾, because GetUnit returns only 拾 there. The zero at position 4 then
                        // appends 万, and the remaining zeros only set zeroPending, giving 壹拾万. For
                        // "150000", GetUnit(4) supplies 万 after the 伍 directly.
                        if (builder.Length > 0 &&
                            !builder.ToString().EndsWith("万") &&
                            !builder.ToString().EndsWith("亿") &&
                            !builder.ToString().EndsWith("兆"))
                        {
                            builder.Append(GetUnit(unitPos));
                        }
                        // zeroPending is reset at each group boundary, so only zeros seen below
                        // that boundary can produce a 零.
                        zeroPending = false;
                    }
                    else if (unitPos > 0)
                    {
                        zeroPending = true;
                    }
                }
            }

            // 删除末尾多余的零，并处理重复的零
            string result = System.Text.RegularExpressions.Regex.Replace(builder.ToString(), "零+", "零");
            // Any run of 零 has been collapsed to one; here a 零 at the end of the result is
            // dropped.
            return result.TrimEnd('零');
        }

        // 获取数字对应的中文大写（1-9）
        private static string GetChineseDigit(int digit)
        {
            // Index 0 is 零. Values outside 0..9 give an empty string rather than throwing.
            string[] digits = { "零", "壹", "贰", "叁", "肆", "伍", "陆", "柒", "捌", "玖" };
            return digit >= 0 && digit <= 9 ? digits[digit] : "";
        }

        // 获取单位（个、十、百、千、万、亿、兆）
        private static string GetUnit(int position)
        {
            // position is the digit's power of ten. Within a group of four, remainders 1..3 give
            // 拾, 佰 and 仟. At a group start the group's big unit is returned instead, and position
            // 0 gives "". For example, 5 is group 1 remainder 1, giving 拾; 8 is group 2 remainder
            // 0, giving 亿.
            int group = position / 4; // 分组（个位组、万位组、亿位组）
            position = position % 4; // 每4个单位一轮

            string[] units = { "", "拾", "佰", "仟" };
            string[] bigUnits = { "", "万", "亿", "兆" };

            string unit = "";
            if (position > 0) unit = units[position];
            if (group > 0 && position == 0) unit = bigUnits[group];

            return unit;
        }

        private static string ConvertUpperToNumber(string text)
        {
            try
            {
                // Any 元, 角, 分 or 整 in the text selects the money parser, which always yields two
                // decimals; otherwise the plain parser is used. Failures are logged and the text
                // is returned unchanged.
                if (string.IsNullOrWhiteSpace(text)) return text;

                // 检查是否是金额格式
                bool isAmount = text.Contains("元") || text.Contains("角") || text.Contains("分") || text.Contains("整");

                if (isAmount)
                {
                    return ConvertAmountUpperToNumber(text);
                }
                else
                {
                    return ConvertNumberUpperToNumber(text);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"TextEitor upper number to number conversion failed, keep original text: {ex.Message}");
                return text;
            }
        }

        /// <summary>
        /// 将金额大写转换为阿拉伯数字（2位小数）
        /// </summary>
        private static string ConvertAmountUpperToNumber(string text)
        {
            // 移除可能的"整"字
            text = text.Replace("整", "");

            // 提取整数部分、角、分
            string integerPart = "";
            // Splits the text at 元, then 角, then 分. Each piece before its marker is read with
            // ConvertChineseToNumber and scaled by 1, 1/10 or 1/100. Example 壹仟零伍元零柒分: 壹仟零伍 is
            // 1005, there is no 角, and 零柒 is 7, giving 0.07 and "1005.07". A missing marker leaves
            // its part empty, which counts as 0.
            string angPart = "";
            string fenPart = "";

            // 提取元
            int yuanIndex = text.IndexOf("元");
            if (yuanIndex >= 0)
            {
                integerPart = text.Substring(0, yuanIndex);
                text = text.Substring(yuanIndex + 1);
            }

            // 提取角
            int angIndex = text.IndexOf("角");
            if (angIndex >= 0)
            {
                angPart = text.Substring(0, angIndex);
                text = text.Substring(angIndex + 1);
            }

            // 提取分
            int fenIndex = text.IndexOf("分");
            if (fenIndex >= 0)
            {
                fenPart = text.Substring(0, fenIndex);
            }

            // 转换整数部分
            decimal integerValue = ConvertChineseToNumber(integerPart);

            // 转换角（如果有）
            decimal angValue = ConvertChineseToNumber(angPart) / 10m;

            // 转换分（如果有）
            decimal fenValue = ConvertChineseToNumber(fenPart) / 100m;

            // 合并所有部分
            decimal totalValue = integerValue + angValue + fenValue;

            // 返回2位小数格式
            return totalValue.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 将普通数字大写转换为阿拉伯数字
        /// </summary>
        private static string ConvertNumberUpperToNumber(string text)
        {
            // 检查是否包含小数点
            int dotIndex = text.IndexOf("点");

            // With 点, the part before it is read by ConvertChineseToNumber. Each later character
            // that is a digit is appended as a decimal digit, and other characters are skipped. So
            // 叁点零伍 gives 3 + 0.05 = "3.05". Without 点, the whole text is read as an integer.
            if (dotIndex >= 0)
            {
                string integerPart = text.Substring(0, dotIndex);
                string decimalPart = text.Substring(dotIndex + 1);

                // 转换整数部分
                decimal integerValue = ConvertChineseToNumber(integerPart);

                // 转换小数部分
                string decimalStr = "";
                foreach (char c in decimalPart)
                {
                    int digit = ConvertChineseDigitToNumber(c);
                    if (digit >= 0)
                    {
                        decimalStr += digit.ToString();
                    }
                }

                // 组合整数和小数
                if (string.IsNullOrEmpty(decimalStr)) decimalStr = "0";
                decimal totalValue = integerValue + decimal.Parse("0." + decimalStr, System.Globalization.CultureInfo.InvariantCulture);
                return totalValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                // 只有整数部分
                decimal value = ConvertChineseToNumber(text);
                return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// 将中文数字转换为数值
        /// </summary>
        private static decimal ConvertChineseToNumber(string text)
        {
            // Drops every 零 first, then scans left to right. A digit is held in number, and 拾/佰/仟
            // or their ordinary forms multiply it into the current section. 万/亿/兆 fold section
            // plus number into total times the unit. Example 壹拾万: section becomes 10, then 万 adds
            // 10 × 10000 = 100000. 壹亿贰仟万 gives 100000000 + 2000 × 10000 = 120000000.
            if (string.IsNullOrWhiteSpace(text)) return 0;

            // 移除可能的"零"字
            text = text.Replace("零", "").Trim();

            if (string.IsNullOrEmpty(text)) return 0;

            // 处理大数（万、亿、兆）
            decimal total = 0;
            decimal section = 0;
            decimal number = 0;

            foreach (char c in text)
            {
                int digit = ConvertChineseDigitToNumber(c);
                if (digit >= 0)
                {
                    number = digit;
                }
                else
                {
                    // GetUnitValue returns 1 for an unrecognised character, so the branch below
                    // adds the pending digit to the section and clears it.
                    decimal unit = GetUnitValue(c);
                    if (unit >= 10000)
                    {
                        // 万级及以上单位（万、亿、兆）
                        section += number;
                        total += section * unit;
                        section = 0;
                        number = 0;
                    }
                    else if (unit > 0)
                    {
                        // 十、百、千
                        section += number * unit;
                        number = 0;
                    }
                }
            }

            // Whatever remains after the last unit is added here. For example, the 伍 in 壹仟伍 gives
            // 1000 + 5 = 1005.
            total += section + number;
            return total;
        }

        /// <summary>
        /// 将单个中文数字转换为数值
        /// </summary>
        private static int ConvertChineseDigitToNumber(char c)
        {
            // Accepts both the ordinary and capital forms of 1..9, plus 零. A return of -1 tells
            // callers the character is not a digit.
            switch (c)
            {
                case '零': return 0;
                case '一':
                case '壹': return 1;
                case '二':
                case '贰': return 2;
                case '三':
                case '叁': return 3;
                case '四':
                case '肆': return 4;
                case '五':
                case '伍': return 5;
                case '六':
                case '陆': return 6;
                case '七':
                case '柒': return 7;
                case '八':
                case '捌': return 8;
                case '九':
                case '玖': return 9;
                default: return -1;
            }
        }

        /// <summary>
        /// 获取单位对应的数值
        /// </summary>
        private static decimal GetUnitValue(char c)
        {
            // Maps the ordinary and capital forms of ten, hundred and thousand, plus 万, 亿 and 兆 as
            // 10^4, 10^8 and 10^12. The default of 1 rather than 0 means an unknown character
            // still takes the unit > 0 branch in ConvertChineseToNumber.
            switch (c)
            {
                case '十':
                case '拾': return 10m;
                case '佰':
                case '百': return 100m;
                case '仟':
                case '千': return 1000m;
                case '万': return 10000m;
                case '亿': return 100000000m;
                case '兆': return 1000000000000m;
                default: return 1m;
            }
        }
        #endregion
    }
}
