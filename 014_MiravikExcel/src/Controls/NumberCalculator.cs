/*
 * Applies one arithmetic operation (add, subtract, multiply, divide or percentage) to the numeric
 * cells of an Excel selection, driven either by messages from a WebView2 page or by a direct
 * string-returning call. Both entry points validate the operation type, narrow the selection
 * through ExcelCommon.UsedVisibleRange, start an undo session and snapshot the target before any
 * write, then dispatch to one Execute method and commit the undo session whether or not any cell
 * changed. Each Execute method reads every visible area into arrays, combines masks for numeric,
 * non-formula and writable cells, transforms a copy and writes back only masked cells. The undo
 * token lives in the static UnDoManager.token, so EnsureUndoToken must run before
 * SnapshotTargetRange and the commit. Web requests are moved onto the Excel STA dispatcher before
 * they touch COM objects.
 */
using Miravik.Common;
using Miravik.Controls;
using Miravik.Excel;
using Miravik.Excel.RangeEngine;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Application = Microsoft.Office.Interop.Excel.Application;
using Range = Microsoft.Office.Interop.Excel.Range;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace Miravik.Excel.Controls
{
    /// <summary>
    /// 数值计算控件类
    /// </summary>
    internal class NumberCalculator
    {
        /// <summary>
        /// Cell cap handed to ExcelUtil.TryVisible and used by IsRangeTooLarge as a threshold that
        /// is only logged; going over it does not stop the calculation.
        /// </summary>
        private const long MAX_NUMBER_CALCULATOR_CELLS = 100000;
        private const int MAX_NUMBER_CALCULATOR_AREAS = 1000;
        /// <summary>
        /// Upper bound for the rounding digits read from the form; GetDecimalPlaces clamps requests
        /// into 0 through this value, so a request for 15 becomes 10.
        /// </summary>
        private const int MAX_CALC_DECIMAL_PLACES = 10;

        /// <summary>
        /// Reads an optional numeric option from the JSON payload; a missing key, a JSON null, text
        /// that parses in neither culture, or any exception yields defaultValue, so callers never
        /// see a parse failure.
        /// </summary>
        private static decimal ReadDecimal(JToken payload, string name, decimal defaultValue)
        {
            try
            {
                JToken value = payload?[name];
                if (value == null || value.Type == JTokenType.Null) return defaultValue;

                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                // The invariant culture is tried first so a value sent as 2.5 parses the same on
                // every machine; the current culture is consulted only when that fails, for input
                // typed with a local decimal separator.
                if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal invariantResult))
                {
                    return invariantResult;
                }

                if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal currentResult))
                {
                    return currentResult;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"NumberCalculator read decimal option failed, use default. option={name}, default={defaultValue}, error={ex.Message}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Reads an optional integer option and always clamps the result into minValue..maxValue,
        /// so with min 0 and max 10 an input of 15 returns 10, -3 returns 0, and unparsable text
        /// returns the default after clamping.
        /// </summary>
        private static int ReadInt(JToken payload, string name, int defaultValue, int minValue, int maxValue)
        {
            int value = defaultValue;
            try
            {
                JToken token = payload?[name];
                if (token != null &&
                    token.Type != JTokenType.Null &&
                    !int.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    // int.TryParse writes 0 to value on failure, so the default has to be restored
                    // here; without it "abc" would silently become 0 instead of the default.
                    value = defaultValue;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"NumberCalculator read int option failed, use default. option={name}, default={defaultValue}, error={ex.Message}");
                value = defaultValue;
            }

            // Clamping also applies to defaultValue itself, so a default outside the range is
            // pulled into it.
            if (value < minValue) return minValue;
            if (value > maxValue) return maxValue;
            return value;
        }

        /// <summary>
        /// Reads an optional flag that accepts either a boolean word or an integer: "true" or
        /// "False" parse directly, "1" or "-2" become true, "0" becomes false, and anything else
        /// such as "yes" falls back to defaultValue.
        /// </summary>
        private static bool ReadBool(JToken payload, string name, bool defaultValue)
        {
            try
            {
                JToken value = payload?[name];
                if (value == null || value.Type == JTokenType.Null) return defaultValue;

                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (bool.TryParse(text, out bool boolResult))
                {
                    return boolResult;
                }

                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intResult))
                {
                    return intResult != 0;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"NumberCalculator read bool option failed, use default. option={name}, default={defaultValue}, error={ex.Message}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns an A1 address without dollar signs, e.g. $A$1:$B$3 becomes A1:B3; a null range
        /// gives the fallback, or an empty string when the fallback is null.
        /// </summary>
        private static string GetSafeRangeAddress(Range range, string fallback = "")
        {
            if (range == null) return fallback ?? string.Empty;
            try
            {
                // Asks for the address in A1 notation; the absolute markers it contains are
                // stripped on the next line.
                object address = range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                if (address != null)
                {
                    return Convert.ToString(address).Replace("$", string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("数值计算获取区域地址失败，使用行列兜底: " + ex.Message);
            }

            // Fallback when get_Address fails: only the top-left cell is rebuilt from Row and
            // Column, so a multi-cell range collapses to a single-cell address here.
            try
            {
                return BuildCellAddress(range.Row, range.Column);
            }
            catch
            {
                return fallback ?? string.Empty;
            }
        }

        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26; the decrement before
        /// each digit maps 1..26 to A..Z. For 28: 27 gives B and leaves 1, then 0 gives A, result
        /// AB; for 26 the result is Z; zero or a negative number yields an empty string.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            string text = string.Empty;
            while (column > 0)
            {
                column--;
                text = ((char)('A' + (column % 26))) + text;
                column /= 26;
            }

            return text;
        }

        /// <summary>
        /// Returns row and column counts of an area, with 0 for either when the area or its
        /// Rows/Columns is null, so callers can skip the area with a single zero test.
        /// </summary>
        private static (int Rows, int Columns) GetAreaDimensions(Range area)
        {
            Range rows = area?.Rows;
            Range columns = area?.Columns;
            return (rows == null ? 0 : rows.Count, columns == null ? 0 : columns.Count);
        }

        /// <summary>
        /// String-returning entry point for an AI caller: uses rangeAddress when it resolves,
        /// otherwise the current selection, and reports each outcome as a message instead of
        /// showing dialogs. Validation failures return before any undo session starts; once the
        /// snapshot succeeds, undoStarted makes sure the session is committed on every path,
        /// including exceptions.
        /// </summary>
        internal static string ExecuteNumberCalculationForAi(string calcType, string formDataJson, string rangeAddress)
        {
            bool undoStarted = false;
            try
            {
                if (string.IsNullOrWhiteSpace(calcType)) return "未指定计算类型";
                // Rejecting unknown types here, before the undo session starts, means the default
                // branch of the switch below is never reached with an open session.
                if (calcType != "add" && calcType != "subtract" && calcType != "multiply" && calcType != "divide" && calcType != "percentage")
                {
                    return "未知的计算类型: " + calcType;
                }

                Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null) return "Excel 应用程序未初始化";

                Range selectedRange = null;
                if (!string.IsNullOrWhiteSpace(rangeAddress))
                {
                    try
                    {
                        // A bad or unresolvable address is swallowed and treated as absent, so the
                        // call falls back to whatever is selected rather than failing.
                        selectedRange = ExcelRangeHelper.GetRangeFromAddress(xlApp, rangeAddress);
                    }
                    catch
                    {
                        selectedRange = null;
                    }
                }

                if (selectedRange == null)
                {
                    selectedRange = xlApp.Selection as Range;
                }
                // The narrowed range, not the raw selection, is what is snapshotted and
                // calculated, so the undo snapshot covers the cells the Execute methods read.
                selectedRange = ResolveNumberCalculationRange(selectedRange);
                if (selectedRange == null) return "请先选择要计算的单元格区域";
                // Because IsRangeTooLarge returns true only for a range with no areas or one it
                // cannot read, a large but valid selection still goes ahead here.
                if (IsRangeTooLarge(selectedRange)) return "目标区域过大，已跳过数值计算";

                // An empty formDataJson becomes an empty object so every option falls back to its
                // default; malformed JSON throws here and the outer catch returns the parser
                // message with no undo session open.
                JToken formData = string.IsNullOrWhiteSpace(formDataJson) ? JToken.Parse("{}") : JToken.Parse(formDataJson);
                // The default of 1 means a missing coefficient never trips this check; only an
                // explicit zero is rejected, and that happens before any snapshot is taken.
                if (calcType == "divide" && ReadDecimal(formData, "coefficient", 1m) == 0m)
                {
                    return "除数不能为0，请重新输入";
                }

                // Order matters: the token must exist before SnapshotTargetRange, which reads
                // UnDoManager.token; undoStarted is set only after the snapshot succeeds, because
                // a failed snapshot aborts the token itself and throws.
                EnsureUndoToken();
                SnapshotTargetRange(selectedRange);
                undoStarted = true;

                bool calculationResult;
                switch (calcType)
                {
                    case "add":
                        calculationResult = ExecuteAddCalculation(selectedRange, formData);
                        break;
                    case "subtract":
                        calculationResult = ExecuteSubtractCalculation(selectedRange, formData);
                        break;
                    case "multiply":
                        calculationResult = ExecuteMultiplyCalculation(selectedRange, formData);
                        break;
                    case "divide":
                        calculationResult = ExecuteDivideCalculation(selectedRange, formData);
                        break;
                    case "percentage":
                        calculationResult = ExecutePercentageCalculation(selectedRange, formData);
                        break;
                    default:
                        return "未知的计算类型: " + calcType;
                }

                // The session is committed even when nothing changed, with a different label, so
                // the open token is always closed; a right-side percentage run has added extra
                // snapshots to this same session.
                UnDoPack.Commit(calculationResult ? "撤销 数值计算 的操作" : "撤销 未完成的数值计算 操作");
                undoStarted = false;
                return calculationResult ? "执行成功" : "未处理任何单元格，请确认选区包含可编辑的普通数值单元格";
            }
            catch (Exception ex)
            {
                // Committing the session here keeps any cells already written before the exception
                // undoable as one step.
                if (undoStarted)
                {
                    UnDoPack.Commit("撤销 未完成的数值计算 操作");
                }

                return ex.Message;
            }
        }

        // ==============================================
        // WebViewUserControl 方法实现：主入口
        // ==============================================
        internal static UserControl GetNumberCalculator(string activeSection = null)
        {
            // 1. 获取本地 HTML 路径
            string localHtmlPath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "ExcelHtml", "NumberCalculator.html"
            );
            string url = new Uri(localHtmlPath).AbsoluteUri;

            // 2. 创建 WebView 控件
            var form = new WebViewUserControl(url);

            // 添加异步消息处理器
            form.RegisterHandler(async (action, payload, id) =>
            {
                // Any exception from dispatching, including an unknown action, is reported twice:
                // pushed to the page as a NumberCalculatorResponse message and returned as the
                // reply token, both with success false.
                try
                {
                    return await HandleWebMessage(action, payload, id, form);
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"数值计算操作失败: {ex.Message}", ex);
                    form.SendSafeMessage("NumberCalculatorResponse", new
                    {
                        success = false,
                        message = ex.Message
                    });
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });

            // 3. 处理 section 参数（通过 JavaScript 消息设置）
            if (!string.IsNullOrEmpty(activeSection))
            {
                // 在页面加载完成后发送消息设置 section
                form.AddOnReadyActionAsync(async (webView) =>
                {
                    // 延迟一点让页面完全初始化
                    await Task.Delay(100);
                    // Runs once the WebView is ready, plus a 100 ms delay, and tells the page
                    // which section to open; when activeSection is empty no message is sent.
                    form.SendSafeMessage("RefreshView", new { action = "setActiveSection", activeSection = activeSection });
                });
            }

            return form;  // 只返回控件，不 Show
        }

        // ==============================================
        // WebView2 消息处理方法（JavaScript-C# 通讯）
        // ==============================================
        private static async Task<JToken> HandleWebMessage(string action, JToken payload, string id, WebViewUserControl form)
        {
            // Routes a page message by action name; only executeNumberCalculation touches Excel,
            // the other three just return a success token, and an unknown action throws so the
            // handler registered in GetNumberCalculator reports it.
            switch (action)
            {
                case "executeNumberCalculation":
                    return await HandleExecuteNumberCalculation(payload, form);

                case "setActiveSection":
                    return await HandleSetActiveSection(payload);

                case "setFormData":
                    return await HandleSetFormData(payload);

                case "resetForm":
                    return await HandleResetForm(payload);

                default:
                    throw new Exception($"未知操作: {action}");
            }
        }

        // 数值计算操作处理
        private static Task<JToken> HandleExecuteNumberCalculation(JToken payload, WebViewUserControl form)
        {
            // Excel COM calls have to run on the Excel STA thread, so the whole request,
            // validation included, goes through RunOnExcelStaAsync.
            return RunOnExcelStaAsync(() => HandleExecuteNumberCalculationOnSta(payload, form));
        }

        /// <summary>
        /// Page-facing version of the calculation: same validation and undo order as
        /// ExecuteNumberCalculationForAi, but it always uses the live selection, shows an InfoBox
        /// for each outcome and returns a {success, message} token. Validation failures only return
        /// the token; calculation outcomes and exceptions are also pushed to the page as
        /// NumberCalculatorResponse.
        /// </summary>
        private static JToken HandleExecuteNumberCalculationOnSta(JToken payload, WebViewUserControl form)
        {
            bool undoStarted = false;
            try
            {
                // A null payload makes this indexer throw, which lands in the outer catch and is
                // reported as a failed request.
                string calcType = payload["calcType"]?.ToString();
                var formData = payload["data"];

                // 参数验证
                if (string.IsNullOrEmpty(calcType))
                {
                    InfoBox.ShowError("未指定计算类型");
                    return JToken.FromObject(new { success = false, message = "未指定计算类型" });
                }

                if (calcType != "add" && calcType != "subtract" && calcType != "multiply" &&
                    calcType != "divide" && calcType != "percentage")
                {
                    InfoBox.ShowError($"未知的计算类型: {calcType}");
                    return JToken.FromObject(new { success = false, message = $"未知的计算类型: {calcType}" });
                }

                Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    InfoBox.ShowError("Excel 应用程序未初始化");
                    return JToken.FromObject(new { success = false, message = "Excel 应用程序未初始化" });
                }

                // 获取当前选择的范围
                Range selectedRange = ResolveNumberCalculationRange(xlApp.Selection as Range);

                if (selectedRange == null)
                {
                    InfoBox.ShowError("请先选择要计算的单元格区域");
                    return JToken.FromObject(new { success = false, message = "请先选择要计算的单元格区域" });
                }
                if (IsRangeTooLarge(selectedRange))
                {
                    InfoBox.ShowError("目标区域过大，已跳过数值计算");
                    return JToken.FromObject(new { success = false, message = "目标区域过大，已跳过数值计算" });
                }

                if (calcType == "divide" && ReadDecimal(formData, "coefficient", 1m) == 0m)
                {
                    InfoBox.ShowError("除数不能为0，请重新输入");
                    return JToken.FromObject(new { success = false, message = "除数不能为0，请重新输入" });
                }

                // Same required order as the AI entry point: create the token, snapshot the
                // target, and only then mark the session as started.
                EnsureUndoToken();
                SnapshotTargetRange(selectedRange);
                undoStarted = true;

                // The inner try handles failures during calculation by committing the open session
                // and clearing the flag; clearing it stops the outer catch from committing a
                // second time.
                try
                {
                    bool result;
                    string message;

                    // 执行计算
                    switch (calcType)
                    {
                        case "add":
                            result = ExecuteAddCalculation(selectedRange, formData);
                            message = "加法计算完成";
                            break;
                        case "subtract":
                            result = ExecuteSubtractCalculation(selectedRange, formData);
                            message = "减法计算完成";
                            break;
                        case "multiply":
                            result = ExecuteMultiplyCalculation(selectedRange, formData);
                            message = "乘法计算完成";
                            break;
                        case "divide":
                            result = ExecuteDivideCalculation(selectedRange, formData);
                            message = "除法计算完成";
                            break;
                        case "percentage":
                            result = ExecutePercentageCalculation(selectedRange, formData);
                            message = "百分比计算完成";
                            break;
                        default:
                            InfoBox.ShowError($"未知的计算类型: {calcType}");
                            return JToken.FromObject(new { success = false, message = $"未知的计算类型: {calcType}" });
                    }

                    // The commit happens before the InfoBox and the page message, so the undo step
                    // exists even if showing the result fails.
                    UnDoPack.Commit(result ? "撤销 数值计算 的操作" : "撤销 未完成的数值计算 操作");
                    undoStarted = false;
                    if (!result)
                    {
                        // The failure text names the cell kinds the masks skip: formulas, text and
                        // protected cells.
                        message = "未处理任何单元格，请确认选区包含可编辑的普通数值单元格（公式、文本、受保护单元格会跳过）";
                    }

                    var response = new { success = result, message = message };

                    if (result)
                    {
                        InfoBox.ShowInfo(message);
                    }
                    else
                    {
                        InfoBox.ShowError(message ?? "计算失败");
                    }

                    // The same anonymous object is both pushed to the page and returned as the
                    // reply token, so the two always agree.
                    form.SendSafeMessage("NumberCalculatorResponse", response);
                    return JToken.FromObject(response);
                }
                catch (Exception ex)
                {
                    if (undoStarted)
                    {
                        UnDoPack.Commit("撤销 未完成的数值计算 操作");
                        undoStarted = false;
                    }
                    LogHelper.Error($"数值计算执行失败: {ex.Message}", ex);
                    InfoBox.ShowError($"数值计算失败：{ex.Message}");
                    var response = new { success = false, message = ex.Message };
                    form.SendSafeMessage("NumberCalculatorResponse", response);
                    return JToken.FromObject(response);
                }
            }
            catch (Exception ex)
            {
                // Reached when an exception escapes outside the inner calculation block; the
                // session is committed only if it was opened and the inner block has not already
                // closed it.
                if (undoStarted)
                {
                    UnDoPack.Commit("撤销 未完成的数值计算 操作");
                }
                LogHelper.Error($"处理数值计算请求失败: {ex.Message}", ex);
                InfoBox.ShowError($"处理数值计算请求失败：{ex.Message}");
                var response = new { success = false, message = ex.Message };
                form.SendSafeMessage("NumberCalculatorResponse", response);
                return JToken.FromObject(response);
            }
        }

        // 设置当前显示的 Section
        private static async Task<JToken> HandleSetActiveSection(JToken payload)
        {
            // 这个操作主要用于页面加载时，设置默认显示的 section
            // 但我们已经在初始化时处理了这个逻辑，所以这里只是返回成功
            return JToken.FromObject(new { success = true, message = "Section设置成功" });
        }

        // 设置表单数据
        private static async Task<JToken> HandleSetFormData(JToken payload)
        {
            // 这个方法主要用于前端数据管理，后端不需要特殊处理
            return JToken.FromObject(new { success = true, message = "表单数据设置成功" });
        }

        // 重置表单
        private static async Task<JToken> HandleResetForm(JToken payload)
        {
            // 这个方法主要用于前端数据管理，后端不需要特殊处理
            return JToken.FromObject(new { success = true, message = "表单重置成功" });
        }


        /// <summary>
        /// 执行加法运算
        /// </summary>
        private static bool ExecuteAddCalculation(Range selectedRange, JToken formData)
        {
            // Adds coefficient (default 0) to every visible cell that holds a number, is not a
            // formula and is writable, then rounds to the requested digits. Math.Round on decimal
            // rounds halves to even: with coefficient 1.005 and 2 digits, 2 becomes 3.005 and then
            // 3.00. Returns true when at least one cell was counted as modified.
            try
            {
                decimal coefficient = ReadDecimal(formData, "coefficient", 0m);
                int digits = GetDecimalPlaces(formData);

                var xlApp = ExcelHandler.Instance.xlApp;

                int modified = 0;
                using (new ExcelAppContext(xlApp))
                {
                    var ws = selectedRange.Worksheet;

                    // TryVisible narrows the target to visible cells, capped by
                    // MAX_NUMBER_CALCULATOR_CELLS; a null result means there is nothing to process
                    // and the method reports no change.
                    var visible = ExcelUtil.TryVisible(selectedRange, MAX_NUMBER_CALCULATOR_CELLS);
                    if (visible == null) return false;
                    if (IsRangeTooLarge(visible)) return false;

                    var RR = new RangeReader(ws);
                    var RW = new RangeWriter(ws);
                    // One probe cache is shared across all areas, so EditabilityMask.Build can
                    // reuse lock probing done for earlier areas on later ones.
                    var probeCache = new SamplingLockedProbe(16);

                    // 按区域处理，保留多选区的布局，不产生额外的空列
                    var areas = visible.Areas;
                    // Areas are processed one at a time because a multi-area selection cannot be
                    // read as one rectangular array; each area keeps its own position and shape.
                    int areaCount = areas == null ? 0 : areas.Count;
                    for (int ai = 1; ai <= areaCount; ai++)
                    {
                        Range area = null;
                        area = areas[ai];
                        var dims = GetAreaDimensions(area);
                        int rows = dims.Rows;
                        int cols = dims.Columns;
                        if (rows == 0 || cols == 0) continue;

                        // Values and formulas are read separately for the same area, giving arrays
                        // of the same shape that the masks below index with the same [i, j].
                        var values = RR.ReadValues(area);
                        var formulas = RR.ReadFormulas(area);

                        // 构建掩码：仅数值类型、非公式、且可编辑
                        var maskNumberLike = MaskComposer.FromPredicate(values, v => FormatterHelper.IsNumeric(v));
                        // A formula cell reports its computed value as numeric, so this second
                        // mask, built from the formula text, is what keeps formulas such as =A1*2
                        // from being overwritten with constants.
                        var maskNotFormula = MaskComposer.FromPredicate(formulas, f => !(f is string f1 && f1.Length > 0 && f1[0] == '='));
                        var maskCanWrite = EditabilityMask.Build(area, false, probeCache);

                        // A cell is written only when all three masks agree; the count of true
                        // entries feeds the modified total, even though the write happens
                        // afterwards.
                        var finalMask = MaskComposer.And(maskNumberLike, maskNotFormula, maskCanWrite);
                        int masked = CountMask(finalMask);
                        if (masked == 0) continue;

                        modified += masked;

                        // The transform works on a copy, so the values array read from Excel is
                        // left untouched while the masked copy is built.
                        var target = (object[,])values.Clone();
                        ApplyNumericTransform(target, finalMask, (v, i, j) =>
                            finalMask[i, j] && FormatterHelper.IsNumeric(v) ? Math.Round(Convert.ToDecimal(v) + coefficient, digits) : v);

                        // 直接写值，保留现有格式与保护状态
                        RW.WriteByMask(area, finalMask, target, true);
                    }
                }
                // True only when some area had at least one masked cell; a selection of only text,
                // formulas or locked cells yields false.
                return modified > 0;
            }
            catch (InvalidOperationException ex)
            {
                LogHelper.Error("加法计算失败: " + ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Error("加法计算失败: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// 执行减法运算
        /// </summary>
        private static bool ExecuteSubtractCalculation(Range selectedRange, JToken formData)
        {
            // Same area-by-area pipeline as ExecuteAddCalculation, but subtracts coefficient
            // (default 0) from each masked cell before rounding; 10 with coefficient 2.345 and 2
            // digits gives 7.655, then 7.66 under half-to-even rounding.
            try
            {
                decimal coefficient = ReadDecimal(formData, "coefficient", 0m);
                int digits = GetDecimalPlaces(formData);

                var xlApp = ExcelHandler.Instance.xlApp;

                int modified = 0;
                using (new ExcelAppContext(xlApp))
                {
                    var ws = selectedRange.Worksheet;

                    var visible = ExcelUtil.TryVisible(selectedRange, MAX_NUMBER_CALCULATOR_CELLS);
                    if (visible == null) return false;
                    if (IsRangeTooLarge(visible)) return false;

                    var RR = new RangeReader(ws);
                    var RW = new RangeWriter(ws);
                    var probeCache = new SamplingLockedProbe(16);

                    // 按区域处理，保留多选区的布局，不产生额外的空列
                    var areas = visible.Areas;
                    int areaCount = areas == null ? 0 : areas.Count;
                    for (int ai = 1; ai <= areaCount; ai++)
                    {
                        Range area = null;
                        area = areas[ai];
                        var dims = GetAreaDimensions(area);
                        int rows = dims.Rows;
                        int cols = dims.Columns;
                        if (rows == 0 || cols == 0) continue;

                        var values = RR.ReadValues(area);
                        var formulas = RR.ReadFormulas(area);

                        // 构建掩码：仅数值类型、非公式、且可编辑
                        var maskNumberLike = MaskComposer.FromPredicate(values, v => FormatterHelper.IsNumeric(v));
                        var maskNotFormula = MaskComposer.FromPredicate(formulas, f => !(f is string f1 && f1.Length > 0 && f1[0] == '='));
                        var maskCanWrite = EditabilityMask.Build(area, false, probeCache);

                        var finalMask = MaskComposer.And(maskNumberLike, maskNotFormula, maskCanWrite);
                        int masked = CountMask(finalMask);
                        if (masked == 0) continue;

                        modified += masked;

                        var target = (object[,])values.Clone();
                        ApplyNumericTransform(target, finalMask, (v, i, j) =>
                            finalMask[i, j] && FormatterHelper.IsNumeric(v) ? Math.Round(Convert.ToDecimal(v) - coefficient, digits) : v);

                        // 直接写值，保留现有格式与保护状态
                        RW.WriteByMask(area, finalMask, target, true);
                    }
                }
                return modified > 0;
            }
            catch (InvalidOperationException ex)
            {
                LogHelper.Error("减法计算失败: " + ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Error("减法计算失败: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// 执行乘法运算
        /// </summary>
        private static bool ExecuteMultiplyCalculation(Range selectedRange, JToken formData)
        {
            // Same pipeline, multiplying each masked cell by coefficient. The default here is 1,
            // so a missing coefficient leaves values unchanged apart from rounding: 2.345 with 2
            // digits becomes 2.34 under half-to-even rounding.
            try
            {
                decimal coefficient = ReadDecimal(formData, "coefficient", 1m);
                int digits = GetDecimalPlaces(formData);

                var xlApp = ExcelHandler.Instance.xlApp;

                int modified = 0;
                using (new ExcelAppContext(xlApp))
                {
                    var ws = selectedRange.Worksheet;

                    var visible = ExcelUtil.TryVisible(selectedRange, MAX_NUMBER_CALCULATOR_CELLS);
                    if (visible == null) return false;
                    if (IsRangeTooLarge(visible)) return false;

                    var RR = new RangeReader(ws);
                    var RW = new RangeWriter(ws);
                    var probeCache = new SamplingLockedProbe(16);

                    // 按区域处理，保留多选区的布局，不产生额外的空列
                    var areas = visible.Areas;
                    int areaCount = areas == null ? 0 : areas.Count;
                    for (int ai = 1; ai <= areaCount; ai++)
                    {
                        Range area = null;
                        area = areas[ai];
                        var dims = GetAreaDimensions(area);
                        int rows = dims.Rows;
                        int cols = dims.Columns;
                        if (rows == 0 || cols == 0) continue;

                        var values = RR.ReadValues(area);
                        var formulas = RR.ReadFormulas(area);

                        // 构建掩码：仅数值类型、非公式、且可编辑
                        var maskNumberLike = MaskComposer.FromPredicate(values, v => FormatterHelper.IsNumeric(v));
                        var maskNotFormula = MaskComposer.FromPredicate(formulas, f => !(f is string f1 && f1.Length > 0 && f1[0] == '='));
                        var maskCanWrite = EditabilityMask.Build(area, false, probeCache);

                        var finalMask = MaskComposer.And(maskNumberLike, maskNotFormula, maskCanWrite);
                        int masked = CountMask(finalMask);
                        if (masked == 0) continue;

                        modified += masked;

                        var target = (object[,])values.Clone();
                        ApplyNumericTransform(target, finalMask, (v, i, j) =>
                            finalMask[i, j] && FormatterHelper.IsNumeric(v) ? Math.Round(Convert.ToDecimal(v) * coefficient, digits) : v);

                        // 直接写值，保留现有格式与保护状态
                        RW.WriteByMask(area, finalMask, target, true);
                    }
                }
                return modified > 0;
            }
            catch (InvalidOperationException ex)
            {
                LogHelper.Error("乘法计算失败: " + ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Error("乘法计算失败: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// 执行除法运算
        /// </summary>
        private static bool ExecuteDivideCalculation(Range selectedRange, JToken formData)
        {
            // Same pipeline, dividing each masked cell by coefficient (default 1) and rounding; 10
            // divided by 3 with 2 digits gives 3.33.
            try
            {
                decimal coefficient = ReadDecimal(formData, "coefficient", 1m);
                int digits = GetDecimalPlaces(formData);

                // Callers already reject an explicit zero; this second check throws a plain
                // Exception, which the general catch below logs and turns into false rather than
                // passing it up.
                if (coefficient == 0)
                {
                    throw new Exception("除数不能为0，请重新输入");
                }

                var xlApp = ExcelHandler.Instance.xlApp;

                int modified = 0;
                using (new ExcelAppContext(xlApp))
                {
                    var ws = selectedRange.Worksheet;

                    var visible = ExcelUtil.TryVisible(selectedRange, MAX_NUMBER_CALCULATOR_CELLS);
                    if (visible == null) return false;
                    if (IsRangeTooLarge(visible)) return false;

                    var RR = new RangeReader(ws);
                    var RW = new RangeWriter(ws);
                    var probeCache = new SamplingLockedProbe(16);

                    // 按区域处理，保留多选区的布局，不产生额外的空列
                    var areas = visible.Areas;
                    int areaCount = areas == null ? 0 : areas.Count;
                    for (int ai = 1; ai <= areaCount; ai++)
                    {
                        Range area = null;
                        area = areas[ai];
                        var dims = GetAreaDimensions(area);
                        int rows = dims.Rows;
                        int cols = dims.Columns;
                        if (rows == 0 || cols == 0) continue;

                        var values = RR.ReadValues(area);
                        var formulas = RR.ReadFormulas(area);

                        // 构建掩码：仅数值类型、非公式、且可编辑
                        var maskNumberLike = MaskComposer.FromPredicate(values, v => FormatterHelper.IsNumeric(v));
                        var maskNotFormula = MaskComposer.FromPredicate(formulas, f => !(f is string f1 && f1.Length > 0 && f1[0] == '='));
                        var maskCanWrite = EditabilityMask.Build(area, false, probeCache);

                        var finalMask = MaskComposer.And(maskNumberLike, maskNotFormula, maskCanWrite);
                        int masked = CountMask(finalMask);
                        if (masked == 0) continue;

                        modified += masked;

                        var target = (object[,])values.Clone();
                        ApplyNumericTransform(target, finalMask, (v, i, j) =>
                            finalMask[i, j] && FormatterHelper.IsNumeric(v) ? Math.Round(Convert.ToDecimal(v) / coefficient, digits) : v);

                        // 直接写值，保留现有格式与保护状态
                        RW.WriteByMask(area, finalMask, target, true);
                    }
                }
                return modified > 0;
            }
            catch (InvalidOperationException ex)
            {
                LogHelper.Error("除法计算失败: " + ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Error("除法计算失败: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// 执行百分比运算
        /// </summary>
        private static bool ExecutePercentageCalculation(Range selectedRange, JToken formData)
        {
            // Converts numbers to shares of a total in one of two ways, chosen by the rightSide
            // flag (default true). With rightSide, each numeric cell gets a live formula in the
            // block immediately to its right that divides it by SUM of the whole visible
            // selection; otherwise each masked cell is replaced in place by its value divided by
            // the total of all numeric cells. Both paths apply a 0.00% number format to what they
            // write.
            Worksheet ws = null;
            Range rows = null;
            Range cols = null;
            Range visible = null;
            int modified = 0;
            try
            {
                // ReadBool accepts true/false or an integer, so a page sending 0 selects the
                // in-place branch.
                bool rightSide = ReadBool(formData, "rightSide", true);

                var xlApp = ExcelHandler.Instance.xlApp;
                using (new ExcelAppContext(xlApp))
                {
                    ws = selectedRange.Worksheet;
                    if (ws == null) return false;
                    // The worksheet-wide Rows and Columns ranges are fetched to learn the sheet's
                    // row and column limits for the boundary checks below.
                    rows = ws.Rows;
                    cols = ws.Columns;

                    visible = ExcelUtil.TryVisible(selectedRange, MAX_NUMBER_CALCULATOR_CELLS);
                    if (visible == null) return false;
                    if (IsRangeTooLarge(visible)) return false;

                    if (rightSide)
                    {
                        var RR = new RangeReader(ws);
                        var RW = new RangeWriter(ws);
                        var probeCache = new SamplingLockedProbe(16);

                        // The address of the whole visible selection, which Excel gives as
                        // comma-separated areas when there are several, becomes the denominator of
                        // every formula, e.g. SUM(A1:A3,C1:C3), so each share is relative to all
                        // areas together.
                        string selAddr = GetSafeRangeAddress(visible);
                        // An address that cannot be built at all stops the branch before any
                        // output is written.
                        if (string.IsNullOrWhiteSpace(selAddr)) return false;

                        var areas = visible.Areas;
                        long maxRows = GetWorksheetDimensionCount(rows, "行");
                        long maxCols = GetWorksheetDimensionCount(cols, "列");
                        int areaCount = areas == null ? 0 : areas.Count;
                        for (int ai = 1; ai <= areaCount; ai++)
                        {
                            Range area = null;
                            Range rightRange = null;
                            try
                            {
                                area = areas[ai];
                                var dims = GetAreaDimensions(area);
                                int areaRows = dims.Rows;
                                int areaCols = dims.Columns;
                                if (areaRows == 0 || areaCols == 0) continue;

                                var values = RR.ReadValues(area);
                                var maskNumberLike = MaskComposer.FromPredicate(values, v => FormatterHelper.IsNumeric(v));

                                int firstRow = area.Row;
                                int firstCol = area.Column;
                                // The output keeps the source rows, so this check fails only when
                                // the row limit could not be read and came back as 0.
                                if ((long)firstRow + areaRows - 1 > maxRows)
                                {
                                    InfoBox.ShowError("右侧输出区域超出工作表边界。");
                                    return false;
                                }
                                // The output block starts one column past the area's last column
                                // and has the same width: area A1:B2 writes into C1:D2. Returning
                                // false here stops all remaining areas, while formulas already
                                // written for earlier areas stay in place.
                                int outputFirstCol = firstCol + areaCols;
                                if ((long)outputFirstCol + areaCols - 1 > maxCols)
                                {
                                    InfoBox.ShowError("右侧输出区域超出工作表边界。");
                                    return false;
                                }

                                bool wroteAnyFormula = false;

                                try
                                {
                                    // The output address is built from column letters and row
                                    // numbers; if building the range fails, the failure is logged
                                    // and the area is skipped.
                                    string topLeft = ExcelUtil.ColLetters(outputFirstCol) + firstRow.ToString(CultureInfo.InvariantCulture);
                                    string bottomRight = ExcelUtil.ColLetters(outputFirstCol + areaCols - 1) +
                                        (firstRow + areaRows - 1).ToString(CultureInfo.InvariantCulture);
                                    rightRange = ws.get_Range(topLeft + ":" + bottomRight, Type.Missing);
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Info("创建右侧列范围失败: " + ex.Message);
                                }

                                if (rightRange == null) continue;
                                // The output block is snapshotted into the same undo session
                                // before any formula is written, because it lies outside the range
                                // the caller snapshotted; a snapshot that cannot restore exactly
                                // throws InvalidOperationException, which is rethrown to the
                                // caller.
                                SnapshotTargetRange(rightRange);

                                // The numeric mask comes from the source area while editability
                                // comes from the output block; both have the same shape, so [i, j]
                                // pairs a source cell with the output cell to its right. Formula
                                // cells in the source still count as numeric on this path.
                                var editable = EditabilityMask.Build(rightRange, false, probeCache);
                                var finalMask = MaskComposer.And(maskNumberLike, editable);
                                if (CountMask(finalMask) == 0) continue;

                                for (int i = 0; i < areaRows; i++)
                                {
                                    for (int j = 0; j < areaCols; j++)
                                    {
                                        if (finalMask[i, j] && FormatterHelper.IsNumeric(values[i, j]))
                                        {
                                            try
                                            {
                                                string colLetter = ExcelUtil.ColLetters(firstCol + j);
                                                string cellAddress = colLetter + (firstRow + i).ToString();
                                                // Each formula uses a relative reference to the
                                                // source cell, e.g. a value in A2 gives
                                                // =A2/SUM(A1:A3) in B2; a failure on one cell is
                                                // logged and the loop moves on to the next.
                                                GetWorksheetCell(ws, firstRow + i, outputFirstCol + j).Formula =
                                                    $"={cellAddress}/SUM({selAddr})";
                                                wroteAnyFormula = true;
                                                modified++;
                                            }
                                            catch (Exception ex)
                                            {
                                                LogHelper.Info($"写入公式失败 [{firstRow + i}, {outputFirstCol + j}]: {ex.Message}");
                                            }
                                        }
                                    }
                                }

                                // The format is applied only to masked output cells, and only if
                                // at least one formula went in; if the masked call fails, the
                                // whole output block is formatted instead, and a second failure is
                                // only logged.
                                if (wroteAnyFormula && rightRange != null)
                                {
                                    try
                                    {
                                        RW.ApplyFormatByMask(rightRange, finalMask, r =>
                                        {
                                            r.NumberFormatLocal = "0.00%";
                                        }, false);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogHelper.Info("数值计算批量设置百分比格式失败，尝试整块范围格式: " + ex.Message);
                                        try
                                        {
                                            rightRange.NumberFormatLocal = "0.00%";
                                        }
                                        catch (Exception formatEx)
                                        {
                                            LogHelper.Info("数值计算整块设置百分比格式失败，已跳过: " + formatEx.Message);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // The finally runs even when continue or return leaves the try, so
                                // every output range built here is released.
                                if (rightRange != null)
                                {
                                    ReleaseComObjectSafely(rightRange);
                                }
                            }
                        }
                    }
                    else
                    {
                        var RR = new RangeReader(ws);
                        var RW = new RangeWriter(ws);
                        var probeCache = new SamplingLockedProbe(16);

                        // The in-place branch needs the grand total before any cell changes, so a
                        // first pass over all areas sums every numeric value, including values
                        // produced by formulas.
                        decimal total = 0m;
                        var areas0 = visible.Areas;
                        int a0 = areas0 == null ? 0 : areas0.Count;
                        for (int i = 1; i <= a0; i++)
                        {
                            Range ai = null;
                            ai = areas0[i];
                            var vals0 = RR.ReadValues(ai);
                            var mask0 = MaskComposer.FromPredicate(vals0, v => FormatterHelper.IsNumeric(v));
                            for (int r = 0; r < vals0.GetLength(0); r++)
                            {
                                for (int c = 0; c < vals0.GetLength(1); c++)
                                {
                                    if (mask0[r, c] && FormatterHelper.IsNumeric(vals0[r, c]))
                                    {
                                        total += Convert.ToDecimal(vals0[r, c]);
                                    }
                                }
                            }
                        }

                        // A total within 0.0001 of zero is rejected with a dialog, which keeps the
                        // division below away from zero; values 5 and -5 give a total of 0 and
                        // stop here with no changes.
                        if (Math.Abs(total) < 1e-4m)
                        {
                            InfoBox.ShowError("数值总和为0，无法计算百分比");
                            return false;
                        }

                        // 对每个连续区域分别计算百分比
                        var areas = visible.Areas;
                        int areaCount = areas == null ? 0 : areas.Count;
                        for (int ai = 1; ai <= areaCount; ai++)
                        {
                            Range area = null;
                            area = areas[ai];
                            var dims = GetAreaDimensions(area);
                            int rows2 = dims.Rows;
                            int cols2 = dims.Columns;
                            if (rows2 == 0 || cols2 == 0) continue;

                            var values = RR.ReadValues(area);
                            var formulas = RR.ReadFormulas(area);

                            var maskNumberLike = MaskComposer.FromPredicate(values, v => FormatterHelper.IsNumeric(v));
                            var maskNotFormula = MaskComposer.FromPredicate(formulas, f => !(f is string f1 && f1.Length > 0 && f1[0] == '='));
                            var maskCanWrite = EditabilityMask.Build(area, false, probeCache);

                            var finalMask = MaskComposer.And(maskNumberLike, maskNotFormula, maskCanWrite);
                            int masked = CountMask(finalMask);
                            if (masked == 0) continue;

                            modified += masked;

                            var target = (object[,])values.Clone();
                            // No rounding is applied, so the full decimal share is stored and the
                            // 0.00% format controls display: values 20, 30 and 50 give a total of
                            // 100 and become 0.2, 0.3 and 0.5, shown as 20.00%, 30.00% and 50.00%.
                            ApplyNumericTransform(target, finalMask, (v, i, j) =>
                                finalMask[i, j] && FormatterHelper.IsNumeric(v) ? Convert.ToDecimal(v) / total : v);

                            // 写值并设置占用列的百分比格式（原地替换，不新建列）
                            RW.WriteByMask(area, finalMask, target, true);
                            try
                            {
                                RW.ApplyFormatByMask(area, finalMask, r =>
                                {
                                    r.NumberFormatLocal = "0.00%";
                                }, true);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Info("数值计算批量设置百分比格式失败，已跳过: " + ex.Message);
                            }
                        }
                    }
                }
                // True when any formula was written or any in-place cell was counted; the early
                // returns after dialogs report false.
                return modified > 0;
            }
            catch (InvalidOperationException ex)
            {
                LogHelper.Error("百分比计算失败: " + ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Error("百分比计算失败: " + ex.Message, ex);
                return false;
            }
            finally
            {
                // The visible range built by TryVisible is released whichever way the method
                // exits, including after exceptions.
                if (visible != null)
                {
                    ReleaseComObjectSafely(visible);
                }
            }
        }

        /// <summary>
        /// Null stays null so callers can show their select-a-range message; otherwise the range is
        /// narrowed by ExcelCommon.UsedVisibleRange before any check or snapshot.
        /// </summary>
        private static Range ResolveNumberCalculationRange(Range source)
        {
            if (source == null) return null;

            return ExcelCommon.UsedVisibleRange(source, 0L);
        }

        /// <summary>
        /// Returns true only when the range has no areas or when reading it throws; a cell count
        /// above MAX_NUMBER_CALCULATOR_CELLS is only logged and the calculation goes on.
        /// </summary>
        private static bool IsRangeTooLarge(Range range)
        {
            Areas areas = null;

            try
            {
                // GetRangeCellCount reports long.MaxValue for a null range or a failed count,
                // which here only triggers the log line; a null range then throws on range.Areas
                // and the catch returns true.
                long cellCount = GetRangeCellCount(range);
                if (cellCount > MAX_NUMBER_CALCULATOR_CELLS)
                {
                    LogHelper.Info($"数值计算选区包含 {cellCount:N0} 个单元格，超过提示阈值 {MAX_NUMBER_CALCULATOR_CELLS:N0}，将继续执行。");
                }

                areas = range.Areas;
                return (areas == null ? 0 : areas.Count) == 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("数值计算统计选区大小失败，按超大范围处理: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Gets the cell count through ExcelRangeMetrics; a null range or a failed count returns
        /// long.MaxValue, so any comparison against a cap treats the range as oversized.
        /// </summary>
        private static long GetRangeCellCount(Range range)
        {
            if (range == null) return long.MaxValue;

            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("NumberCalculator.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Begins a new undo session and stores its token in the shared static UnDoManager.token,
        /// which SnapshotTargetRange reads; it must run before every snapshot of a calculation.
        /// </summary>
        private static void EnsureUndoToken()
        {
            UnDoManager.token = UnDoManager.Begin("IxmeZo");
        }

        /// <summary>
        /// Records the range's current state under the open undo token and refuses to continue
        /// unless UnDoManager confirms it can restore it exactly. Every failure is raised as
        /// InvalidOperationException, which the Execute methods pass up instead of swallowing.
        /// </summary>
        private static void SnapshotTargetRange(Range range)
        {
            if (range == null)
            {
                throw new InvalidOperationException("无法建立数值计算撤销快照：目标区域为空");
            }

            Worksheet ws = null;
            ws = range.Worksheet;
            if (ws == null)
            {
                throw new InvalidOperationException("无法建立数值计算撤销快照：无法获取目标工作表");
            }

            UnDoManager.SnapshotRangeLite(
                UnDoManager.token,
                ws.Name,
                range,
                UnDoOperationType.ManualOperation,
                null,
                false,
                false);

            string reason;
            // When exact restore is impossible, the session is aborted before throwing; for the
            // caller's first snapshot this happens before any cell has been written.
            if (!UnDoManager.CanRestoreExactly(UnDoManager.token, out reason))
            {
                string token = UnDoManager.token;
                UnDoManager.Abort(token);
                // The static token is cleared only if it still holds the aborted token, so a token
                // already replaced during Abort is not wiped.
                if (UnDoManager.token == token)
                {
                    UnDoManager.token = null;
                }

                throw new InvalidOperationException("无法建立完整撤销快照，已取消数值计算：" + reason);
            }
        }

        /// <summary>
        /// Returns the worksheet's row or column count, trying ExcelWorksheetDimension first and
        /// the plain Count property second; dimensionName is used only in log text. A null range or
        /// two failures yield 0, which makes every right-side percentage boundary check fail.
        /// </summary>
        private static long GetWorksheetDimensionCount(Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null) return 0;
            try
            {
                return ExcelWorksheetDimension.GetCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info("数值计算统计工作表" + dimensionName + "数 CountLarge失败，尝试WPS兼容Count: " + ex.Message);
            }

            try
            {
                // Fallback when the first count fails; Count is converted to long so both paths
                // return the same type.
                return Convert.ToInt64(dimensionRange.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info("数值计算统计工作表" + dimensionName + "数失败，按不可写区域处理: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// The cast to _Worksheet reaches the Cells indexer, which returns object and has to be
        /// cast back to Range.
        /// </summary>
        private static Range GetWorksheetCell(Worksheet worksheet, int row, int column)
        {
            return ((_Worksheet)worksheet).Cells[row, column] as Range;
        }

        // 读取小数位数（失败时使用默认值）
        private static int GetDecimalPlaces(JToken formData, int defaultValue = 2)
        {
            // decimalPlaces wins over digits when both keys exist; either is clamped into
            // 0..MAX_CALC_DECIMAL_PLACES, so {"digits": "4"} gives 4 and {"decimalPlaces": 12}
            // gives 10.
            try
            {
                // A key holding JSON null is a token, not a C# null, so it still reaches ReadInt,
                // which returns the default.
                if (formData?["decimalPlaces"] != null)
                {
                    return ReadInt(formData, "decimalPlaces", defaultValue, 0, MAX_CALC_DECIMAL_PLACES);
                }
                if (formData?["digits"] != null)
                {
                    return ReadInt(formData, "digits", defaultValue, 0, MAX_CALC_DECIMAL_PLACES);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("获取小数位数失败: " + ex.Message);
            }

            // With no key, or after an exception such as indexing a payload that is not an object,
            // the default itself is clamped, so the usual result is 2.
            if (defaultValue < 0) return 0;
            if (defaultValue > MAX_CALC_DECIMAL_PLACES) return MAX_CALC_DECIMAL_PLACES;
            return defaultValue;
        }

        // 将转换应用到由 mask 指定的二维数组中
        private static void ApplyNumericTransform(object[,] arr, bool[,] mask, Func<object, int, int, object> map)
        {
            // arr and mask must have the same dimensions; map receives the current value and its
            // indices, and its result replaces the element in place, while unmasked elements are
            // never passed to map.
            int rows = arr.GetLength(0);
            int cols = arr.GetLength(1);

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    if (mask[i, j])
                    {
                        arr[i, j] = map(arr[i, j], i, j);
                    }
                }
            }
        }

        // 统计 mask 中为 true 的数量
        private static int CountMask(bool[,] mask)
        {
            // A null mask counts as zero, so callers skip the area.
            if (mask == null) return 0;
            int count = 0;
            int rows = mask.GetLength(0);
            int cols = mask.GetLength(1);
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    if (mask[i, j]) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Runs action on the Excel STA dispatcher thread. When already on that thread it runs
        /// inline and wraps the result in a completed task, so an exception from action is thrown
        /// from this call rather than stored in the returned task.
        /// </summary>
        private static Task<JToken> RunOnExcelStaAsync(Func<JToken> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            var dispatcher = ExcelStaDispatcher.Instance;
            if (dispatcher.IsOnDispatcherThread)
            {
                return Task.FromResult(action());
            }

            return dispatcher.InvokeAsync(action);
        }

        /// <summary>
        /// Releases a runtime-callable wrapper once if the object is a COM object; null and non-COM
        /// objects are ignored, and any failure from the release is swallowed.
        /// </summary>
        private static void ReleaseComObjectSafely(object comObject)
        {
            if (comObject == null)
            {
                return;
            }

            try
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(comObject))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
            }
        }
    }
}
