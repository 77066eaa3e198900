/*
 * Serves a web-view panel that numbers the selected cells of the active Excel worksheet in a
 * chosen style, with an optional prefix, suffix and formula form, and stores the panel's settings
 * between sessions. Messages from the page arrive in one handler and are routed by action name:
 * loading and saving settings only touch application settings, while filling runs on the Excel STA
 * dispatcher because it touches COM objects. A fill first narrows the selection to a work range by
 * trimming whole rows or columns to the used range, capping the size and optionally keeping only
 * visible cells. It then takes an undo snapshot of that range, collects the distinct writable
 * top-left cells in row-then-column order and writes consecutive numbers into them. COM ranges
 * that these helpers create are tracked with "owned" flags so that only those are released, never
 * the application's own Selection.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Model;
using Miravik.Model.Enum;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Excel.Controls
{
    using Excel = Microsoft.Office.Interop.Excel;

    internal class NumberTextGenerate
    {
        /// <summary>
        /// Shared size cap: it limits the source selection, the bounding rectangle of the work
        /// range, the visible-cell lookup and each single area during collection, and it appears in
        /// the "too large" messages.
        /// </summary>
        private const long MaxFillNumberCells = 50000;
        private const int MaxFillNumberAreas = 1000;
        /// <summary>
        /// Holds the panel built most recently; each call to GetNumberTextGenerate replaces it.
        /// </summary>
        private static WebViewUserControl _currentForm;

        /// <summary>
        /// Keeps a collected cell as plain data: the sheet-qualified address used for
        /// de-duplication and logging, and the row and column used to fetch the cell again from the
        /// worksheet at write time.
        /// </summary>
        private class FillTarget
        {
            public FillTarget(string address, int row, int column)
            {
                Address = address;
                Row = row;
                Column = column;
            }

            public string Address { get; }

            public int Row { get; }

            public int Column { get; }
        }

        /// <summary>
        /// Get the Excel Application instance from the plugin startup singleton.
        /// </summary>
        private static Excel.Application GetExcelApp()
        {
            // Returns null rather than throwing in every failure case, so each caller must check
            // for null. It refuses to run on any thread other than an STA thread, prefers the STA
            // handler's application and falls back to the other handler's xlApp.
            try
            {
                if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                {
                    LogHelper.Error("Excel COM对象必须在STA线程中访问");
                    return null;
                }

                if (ExcelStaHandler.Instance != null)
                {
                    return ExcelStaHandler.Instance.GetApplication();
                }

                return ExcelHandler.Instance?.xlApp;
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("ExcelHandler未初始化"))
            {
                LogHelper.Error("ExcelHandler未初始化，请确保插件已正确加载", ex);
                return null;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取Excel应用程序失败: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds a cell address without dollar signs, for example "$B$3" becomes "B3". It is used
        /// in de-duplication keys, so every path has to return the same format for the same cell.
        /// </summary>
        private static string GetSafeRangeAddress(Excel.Range range, string fallback = "")
        {
            if (range == null)
            {
                return fallback ?? string.Empty;
            }

            try
            {
                var address = range.Address[
                    Type.Missing,
                    Type.Missing,
                    Excel.XlReferenceStyle.xlA1,
                    Type.Missing,
                    Type.Missing];
                if (address != null)
                {
                    return Convert.ToString(address).Replace("$", string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("填充序号获取区域地址失败，使用行列兜底: " + ex.Message);
            }

            // If Excel cannot give an address, the address is rebuilt from Row and Column. If
            // those cannot be read either, the fallback is returned.
            try
            {
                return BuildCellAddress(range.Row, range.Column);
            }
            catch
            {
                return fallback ?? string.Empty;
            }
        }

        /// <summary>
        /// Joins the column letters to the row number using the invariant culture, for example row
        /// 3 and column 28 give "AB3".
        /// </summary>
        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. Column 0 or a negative
        /// column gives an empty string.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            string address = string.Empty;
            // Trace for 28: 28-1=27, 27%26=1 gives 'B', 27/26=1; then 1-1=0 gives 'A', 0/26=0; the
            // result is "AB". For 26: 25 gives 'Z', and the loop ends with "Z".
            while (column > 0)
            {
                column--;
                address = (char)('A' + column % 26) + address;
                column /= 26;
            }

            return address;
        }

        /// <summary>
        /// 获取生成编号工具界面
        /// </summary>
        internal static UserControl GetNumberTextGenerate()
        {
            // Any failure while building the panel is logged, shown to the user and returned as
            // null, so the caller must expect null.
            try
            {
                // Load the HTML page.
                string htmlPath = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "ExcelHtml",
                    "NumberTextGenerate.html");
                // AbsoluteUri turns the local path into a file: URI and percent-encodes characters
                // such as spaces, which the web view needs.
                string htmlUri = new Uri(htmlPath).AbsoluteUri;
                var form = new WebViewUserControl(htmlUri);
                _currentForm = form;

                // Register the web message callback.
                form.RegisterHandler(async (action, payload, id) =>
                {
                    // Every handler error, including an unknown action, is reported twice: as a
                    // NumberTextGenerateConfigResponse message to the page and as a failure token
                    // returned to the caller.
                    try
                    {
                        return await HandleWebMessage(action, payload, id, form);
                    }
                    catch (Exception ex)
                    {
                        form.SendSafeMessage("NumberTextGenerateConfigResponse",
                            new { Success = false, Message = ex.Message });
                        return JToken.FromObject(new { Success = false, Message = ex.Message });
                    }
                });

                return form;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"创建生成编号工具失败: {ex.Message}", ex);
                Miravik.Mix.Controls.InfoBox.ShowError($"创建生成编号工具失败：{ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 处理 Web 消息
        /// </summary>
        private static async Task<JToken> HandleWebMessage(string action, JToken payload, string id, WebViewUserControl form)
        {
            // Only fillNumber is sent through the STA dispatcher because it reads and writes
            // workbook COM objects. The two config actions run where the message arrives.
            switch (action)
            {
                case "LoadConfig":
                    return await HandleLoadConfig(payload, form);

                case "SaveConfig":
                    return await HandleSaveConfig(payload, form);

                case "fillNumber":
                    return await RunOnExcelStaAsync(() => HandleFillNumber(payload, form));

                default:
                    // The thrown exception is caught by the handler registered in
                    // GetNumberTextGenerate, which reports it back to the page.
                    throw new Exception($"未知操作: {action}");
            }
        }

        /// <summary>
        /// 处理加载配置请求
        /// </summary>
        private static async Task<JToken> HandleLoadConfig(JToken payload, WebViewUserControl form)
        {
            // Reads the stored JSON and maps its camelCase keys to PascalCase fields for the page.
            // Every missing key takes a default, and the response is both posted as ConfigLoaded
            // and returned.
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                LogHelper.Info($"收到的payload: {payload?.ToString()}");

                // Read saved configuration.
                object data;
                // A missing setting becomes an empty string, so it takes the default branch below.
                string configJson = Miravik.Excel.Properties.Settings.Default.NumberTextGenerateConfig ?? "";

                if (!string.IsNullOrEmpty(configJson))
                {
                    try
                    {
                        var json = Newtonsoft.Json.JsonConvert.DeserializeObject(configJson);
                        // startNumber is clamped to at least 1, so a stored 0 or -5 loads as 1.
                        // The style list is built fresh each time and is never stored.
                        data = new
                        {
                            SelectedStyle = (json as Newtonsoft.Json.Linq.JObject)?["selectedStyle"]?.ToString() ?? "1",
                            StartNumber = GetIntValue(json as Newtonsoft.Json.Linq.JObject, "startNumber", 1, 1, int.MaxValue),
                            NumberPrefix = (json as Newtonsoft.Json.Linq.JObject)?["numberPrefix"]?.ToString() ?? "",
                            NumberSuffix = (json as Newtonsoft.Json.Linq.JObject)?["numberSuffix"]?.ToString() ?? "",
                            UseFormula = GetBoolValue(json as Newtonsoft.Json.Linq.JObject, "useFormula", false),
                            SkipHiddenCells = GetBoolValue(json as Newtonsoft.Json.Linq.JObject, "skipHiddenCells", true),
                            RemoveSymbols = GetBoolValue(json as Newtonsoft.Json.Linq.JObject, "removeSymbols", false),
                            NumberStyleOptions = GetNumberStyleOptions()
                        };
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("JSON配置解析失败: " + ex.Message, ex);
                        // Malformed JSON does not fail the load; the page receives the defaults
                        // instead.
                        data = GetDefaultNumberTextGenerateConfigSettings();
                    }
                }
                else
                {
                    data = GetDefaultNumberTextGenerateConfigSettings();
                }

                // 包装成 JavaScript 可以正确解析的格式
                var result = new
                {
                    Success = true,
                    Data = data,
                    Message = "配置加载成功"
                };

                // Send the config message with safe posting.
                form.SendSafeMessage("ConfigLoaded", result);
                return JToken.FromObject(result);
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载配置失败: " + ex.Message, ex);
                // This fallback still reports Success as true, so the page applies the defaults
                // instead of showing an error.
                var result = new
                {
                    Success = true,
                    Data = GetDefaultNumberTextGenerateConfigSettings(),
                    Message = "配置加载失败，使用默认配置"
                };
                form.SendSafeMessage("ConfigLoaded", result);
                return JToken.FromObject(result);
            }
        }

        /// <summary>
        /// The values here match the defaults used by the stored-config path and by
        /// HandleSaveConfig, so a missing key and a missing config give the same result.
        /// </summary>
        private static object GetDefaultNumberTextGenerateConfigSettings()
        {
            return new
            {
                SelectedStyle = "1",
                StartNumber = 1,
                NumberPrefix = "",
                NumberSuffix = "",
                UseFormula = false,
                SkipHiddenCells = true,
                RemoveSymbols = false,
                NumberStyleOptions = GetNumberStyleOptions()
            };
        }

        /// <summary>
        /// Builds one value/text pair per NumberEnum member, using its Description attribute as the
        /// text when it has one and the member name when it does not.
        /// </summary>
        private static List<object> GetNumberStyleOptions()
        {
            var options = new List<object>();
            var enumType = typeof(NumberEnum);

            foreach (NumberEnum value in Enum.GetValues(enumType))
            {
                var field = enumType.GetField(value.ToString());
                if (field != null)
                {
                    var attribute = field.GetCustomAttribute<DescriptionAttribute>();
                    var description = attribute?.Description ?? value.ToString();
                    var intValue = (int)value;

                    // For these two styles only, the "、" mark is removed from the displayed
                    // description.
                    if (value == NumberEnum.阿拉伯数字 || value == NumberEnum.全角罗马数字)
                    {
                        description = description.Replace("、", "");
                    }

                    options.Add(new
                    {
                        value = intValue.ToString(),
                        text = description
                    });
                }
            }

            // Sets the display order: value 4 comes first, then 1, 2, 3, 5 and 6. Any other value
            // sorts by its own number, so a value 7 lands after 6, and an entry without a value
            // property sorts at 999.
            return options
                .OrderBy(x =>
                {
                    var valueProperty = x.GetType().GetProperty("value");
                    if (valueProperty == null)
                    {
                        return 999;
                    }

                    int value = int.Parse(valueProperty.GetValue(x).ToString());

                    if (value == 4) return 1;
                    if (value == 1) return 2;
                    if (value == 2) return 3;
                    if (value == 3) return 4;
                    if (value == 5) return 5;
                    if (value == 6) return 6;

                    return value;
                })
                .ToList();
        }

        /// <summary>
        /// 处理保存配置请求
        /// </summary>
        private static async Task<JToken> HandleSaveConfig(JToken payload, WebViewUserControl form)
        {
            // A null payload saves nothing but still reports success.
            try
            {
                if (payload != null)
                {
                    // Only the setting fields are stored, under camelCase keys, and startNumber is
                    // clamped to at least 1. The style option list is not saved because
                    // HandleLoadConfig rebuilds it.
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        selectedStyle = payload["selectedStyle"]?.ToString() ?? "1",
                        startNumber = GetIntValue(payload, "startNumber", 1, 1, int.MaxValue),
                        numberPrefix = payload["numberPrefix"]?.ToString() ?? "",
                        numberSuffix = payload["numberSuffix"]?.ToString() ?? "",
                        useFormula = GetBoolValue(payload, "useFormula", false),
                        skipHiddenCells = GetBoolValue(payload, "skipHiddenCells", true),
                        removeSymbols = GetBoolValue(payload, "removeSymbols", false)
                    }, Newtonsoft.Json.Formatting.None);

                    Miravik.Excel.Properties.Settings.Default.NumberTextGenerateConfig = json;
                    Miravik.Excel.Properties.Settings.Default.Save();
                    LogHelper.Info("生成编号设置保存成功");
                }

                var result = new { Success = true, Message = "配置保存成功" };
                form.SendSafeMessage("ConfigSaved", result);
                return JToken.FromObject(result);
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存配置失败: " + ex.Message, ex);
                var result = new { Success = false, Message = ex.Message };
                form.SendSafeMessage("ConfigSaved", result);
                return JToken.FromObject(result);
            }
        }

        /// <summary>
        /// 处理生成编号请求
        /// </summary>
        private static JToken HandleFillNumber(JToken payload, WebViewUserControl form)
        {
            // Validates the page's num and data fields, works out the work range, takes an undo
            // snapshot of it, then calls GenerateNumberText. Every early exit goes through
            // FillNumberFailure, so the user sees the message box and the page gets Success false.
            string undoToken = null;
            Excel.Range selectedRange = null;
            Excel.Range workRange = null;
            bool workRangeOwned = false;
            try
            {
                var app = GetExcelApp();
                if (app == null)
                {
                    return FillNumberFailure("无法获取Excel应用程序");
                }

                // A missing num is read as "1". Text that is not a whole number, or one outside
                // the int range, is rejected here instead of being clamped.
                if (!int.TryParse(payload["num"]?.ToString() ?? "1", out int startNumber))
                {
                    return FillNumberFailure("起始编号必须是有效数字");
                }

                if (startNumber <= 0)
                {
                    return FillNumberFailure("起始编号必须大于0");
                }

                // data holds the style as the enum's integer value; a value that no NumberEnum
                // member defines is rejected.
                if (!int.TryParse(payload["data"]?.ToString() ?? "1", out int styleValue)
                    || !Enum.IsDefined(typeof(NumberEnum), styleValue))
                {
                    return FillNumberFailure("编号样式无效");
                }

                var numberStyle = (NumberEnum)styleValue;

                string prefix = payload["prefix"]?.ToString() ?? "";
                string suffix = payload["suffix"]?.ToString() ?? "";
                bool useFormula = GetBoolValue(payload, "useFormula", false);
                bool skipHiddenCells = GetBoolValue(payload, "skipHiddenCells", true);
                bool removeSymbols = GetBoolValue(payload, "removeSymbols", false);

                selectedRange = app.Selection as Excel.Range;
                if (selectedRange == null)
                {
                    return FillNumberFailure("请先选择一个或多个单元格");
                }

                // This range is used only for the size check and the snapshot. GenerateNumberText
                // works it out again from the same selection and flag, so both calls must give the
                // same cells or the snapshot will not cover what gets written.
                workRange = GetWorkRange(app, selectedRange, skipHiddenCells, out bool sourceRangeTooLarge, out workRangeOwned);
                if (workRange == null)
                {
                    return FillNumberFailure(sourceRangeTooLarge
                        ? $"填充序号区域过大，请缩小到 {MaxFillNumberCells} 个单元格以内"
                        : "没有可处理的单元格，请选择表格内的可见单元格；表格外空白区域及隐藏行列不会参与默认填充。");
                }

                // 限制原始选区的包围面积，防止处理超大区域
                if (GetBoundingRangeCellCount(workRange) > MaxFillNumberCells)
                {
                    return FillNumberFailure($"填充序号区域过大，请缩小到 {MaxFillNumberCells} 个单元格以内");
                }

                // The token is also stored on the manager before the snapshot, and it is cleared
                // to null once it has been aborted or committed so the catch block does not commit
                // it a second time.
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                Excel.Worksheet undoWorksheet = null;
                undoWorksheet = workRange.Worksheet;
                if (undoWorksheet == null)
                {
                    UnDoManager.Abort(undoToken);
                    undoToken = null;
                    return FillNumberFailure("无法获取当前工作表，请重新选择单元格后重试。");
                }
                UnDoManager.SnapshotRangeLite(
                    undoToken,
                    undoWorksheet.Name,
                    workRange,
                    UnDoOperationType.Formatting,
                    useSimpleRangeMirrorFallback: false);
                // If the snapshot cannot restore the range exactly, the undo step is dropped and
                // nothing is written.
                if (!UnDoManager.CanRestoreExactly(undoToken, out string undoReason))
                {
                    UnDoManager.Abort(undoToken);
                    undoToken = null;
                    return FillNumberFailure("无法建立完整撤销快照，操作已取消：" + undoReason);
                }

                string errorMsg = "";
                if (GenerateNumberText(app, selectedRange, startNumber, numberStyle, prefix, suffix, useFormula, skipHiddenCells, removeSymbols, out errorMsg))
                {
                    UnDoManager.Commit(undoToken, "撤销 生成编号 操作");
                    undoToken = null;
                    Miravik.Mix.Controls.InfoBox.ShowInfo(errorMsg);
                    return JToken.FromObject(new { Success = true, Message = errorMsg });
                }

                // A failed or partial fill is still committed, so any cells already written before
                // the failure can be undone.
                UnDoManager.Commit(undoToken, "撤销 未完成的生成编号 操作");
                undoToken = null;
                return FillNumberFailure(errorMsg);
            }
            catch (Exception ex)
            {
                // If an exception is thrown after the snapshot, the undo step is committed, so
                // cells already written stay undoable.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的生成编号 操作");
                }

                LogHelper.Error("生成编号失败: " + ex.Message, ex);
                return FillNumberFailure("生成编号失败: " + ex.Message);
            }
            finally
            {
                // Only a range this method created is released. The application's Selection object
                // is left alone.
                if (workRangeOwned)
                {
                    ReleaseComObject(workRange);
                }
            }
        }

        /// <summary>
        /// Shows the message in an error box before returning the same text to the page.
        /// </summary>
        private static JToken FillNumberFailure(string message)
        {
            Miravik.Mix.Controls.InfoBox.ShowError(message);
            return JToken.FromObject(new { Success = false, Message = message });
        }

        /// <summary>
        /// 生成编号主方法
        /// </summary>
        private static bool GenerateNumberText(
            Excel.Application app,
            Excel.Range selectedRange,
            int startNumber,
            NumberEnum numberStyle,
            string prefix,
            string suffix,
            bool useFormula,
            bool skipHiddenCells,
            bool removeSymbols,
            out string errorMsg)
        {
            // On success errorMsg holds the summary text that the caller shows as information. On
            // failure it holds the reason.
            errorMsg = "";
            Excel.Range workRange = null;
            bool workRangeOwned = false;

            try
            {
                // The whole fill runs inside this app context. The work range is worked out again
                // here and released in finally when this method owns it.
                using (new Miravik.Excel.RangeEngine.ExcelAppContext(app))
                {
                    workRange = GetWorkRange(app, selectedRange, skipHiddenCells, out bool sourceRangeTooLarge, out workRangeOwned);
                    if (workRange == null)
                    {
                        errorMsg = sourceRangeTooLarge
                            ? $"填充序号区域过大，请缩小到 {MaxFillNumberCells} 个单元格以内"
                            : "没有可处理的单元格，请选择表格内的可见单元格；表格外空白区域及隐藏行列不会参与默认填充。";
                        return false;
                    }

                    // Here the check uses the actual cell count, while the caller checks the
                    // bounding rectangle. Both limits must pass before any write.
                    if (GetRangeCellCount(workRange) > MaxFillNumberCells)
                    {
                        errorMsg = $"填充序号区域过大，请缩小到 {MaxFillNumberCells} 个单元格以内";
                        return false;
                    }

                    int failedCount;
                    var fillTargets = CollectFillTargets(workRange, skipHiddenCells, out failedCount);
                    if (fillTargets.Count == 0)
                    {
                        errorMsg = failedCount > 0
                            ? "未找到可写入的单元格，可能选区包含无法识别的合并区域"
                            : "没有可处理的单元格";
                        return false;
                    }

                    int currentNumber = startNumber;
                    int fillCount = 0;
                    // The skip count starts with the cells and areas that collection could not
                    // read, so the final summary includes them.
                    int skipCount = failedCount;
                    var worksheet = workRange.Worksheet;

                    // The counter moves on only after a successful write, so skipped cells use no
                    // numbers. Example: start 1, targets A1 (locked), A2, A3 gives A2=1 and A3=2.
                    foreach (var target in fillTargets)
                    {
                        Excel.Range cell = null;
                        try
                        {
                            // The cell is fetched again from the work range's worksheet by row and
                            // column. Every target is therefore written on that single sheet.
                            cell = GetFillTargetCell(worksheet, target);
                            if (cell == null || !CanWriteCell(cell))
                            {
                                skipCount++;
                                continue;
                            }

                            WriteNumberToCell(cell, currentNumber, numberStyle, prefix, suffix, useFormula, removeSymbols);
                            currentNumber++;
                            fillCount++;
                        }
                        catch (Exception ex)
                        {
                            skipCount++;
                            LogHelper.Error($"填充序号跳过单元格 {target.Address}: {ex.Message}", ex);
                        }
                    }

                    if (fillCount == 0)
                    {
                        errorMsg = skipCount > 0
                            ? "未写入任何编号，选区可能受保护、包含不可写单元格或工作表处于筛选隐藏状态"
                            : "没有可处理的单元格";
                        return false;
                    }

                    // Success needs at least one written cell. Skipped cells only change the
                    // wording of the summary.
                    errorMsg = skipCount > 0
                        ? $"生成编号成功，已填充 {fillCount} 个单元格，跳过 {skipCount} 个不可写或不可识别单元格"
                        : $"生成编号成功，已填充 {fillCount} 个单元格";
                    return true;
                }
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
            finally
            {
                if (workRangeOwned)
                {
                    ReleaseComObject(workRange);
                }
            }
        }

        /// <summary>
        /// The ownership flag tells the caller whether to release the returned range. The selection
        /// itself passes through unowned, while any trimmed or visible-only range is owned.
        /// </summary>
        private static Excel.Range GetWorkRange(
            Excel.Application app,
            Excel.Range selectedRange,
            bool skipHiddenCells,
            out bool sourceRangeTooLarge,
            out bool workRangeOwned)
        {
            sourceRangeTooLarge = false;
            workRangeOwned = false;
            // Trimming whole rows or columns comes first, so that selecting an entire column does
            // not fail the size check below.
            selectedRange = LimitFullRowOrColumnSelection(app, selectedRange, out bool selectedRangeOwned);
            if (selectedRange == null)
            {
                return null;
            }

            // Limit source area before enumerating areas and visible cells.
            if (GetRangeCellCount(selectedRange) > MaxFillNumberCells)
            {
                if (selectedRangeOwned)
                {
                    ReleaseComObject(selectedRange);
                }

                sourceRangeTooLarge = true;
                LogHelper.Info($"填充序号源选区超过 {MaxFillNumberCells} 个单元格，已跳过可见区域枚举。");
                return null;
            }

            if (!HasSupportedAreaCount(selectedRange))
            {
                if (selectedRangeOwned)
                {
                    ReleaseComObject(selectedRange);
                }

                LogHelper.Info("填充序号源选区没有有效的不连续区域，已跳过可见区域枚举。");
                return null;
            }

            // When hidden cells are kept, the trimmed selection itself is the work range, and the
            // caller inherits whatever ownership the trimming step gave it.
            if (!skipHiddenCells)
            {
                workRangeOwned = selectedRangeOwned;
                return selectedRange;
            }

            // The same cap is passed to the visible-cell lookup. A null result stops the fill
            // instead of falling back to the full selection, which could include hidden rows.
            var visibleRange = ExcelCommon.UsedVisibleRange(selectedRange, MaxFillNumberCells);
            if (visibleRange == null)
            {
                if (selectedRangeOwned)
                {
                    ReleaseComObject(selectedRange);
                }

                LogHelper.Info("填充序号没有可处理的已用可见单元格，或可见选区识别失败，已跳过写入，避免误处理隐藏行列。");
                return null;
            }

            // The intermediate trimmed range is released once the visible range has been obtained
            // from it, and only the visible range goes back to the caller as owned.
            if (selectedRangeOwned)
            {
                ReleaseComObject(selectedRange);
            }

            workRangeOwned = true;
            return visibleRange;
        }

        /// <summary>
        /// A count that cannot be read becomes long.MaxValue, so every size check that uses it
        /// fails rather than passes.
        /// </summary>
        private static long GetRangeCellCount(Excel.Range range)
        {
            try
            {
                return ReadRangeCountWithFallback(range);
            }
            catch (Exception ex)
            {
                LogHelper.Error("Fill number range CountLarge failed, skip as large range: " + ex.Message, ex);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Returns the fallback when the range is null or the count cannot be read. Callers choose
        /// the fallback to steer the result: long.MaxValue counts as too large, and 0 counts as
        /// unusable.
        /// </summary>
        private static long GetRangeDimensionCount(Excel.Range dimensionRange, string dimensionName, long fallback)
        {
            if (dimensionRange == null)
            {
                return fallback;
            }

            try
            {
                return ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info("填充序号统计" + dimensionName + "失败，按兜底值处理: " + ex.Message);
                return fallback;
            }
        }

        /// <summary>
        /// True only when Areas can be read and holds at least one area. An exception is logged and
        /// counts as unsupported.
        /// </summary>
        private static bool HasSupportedAreaCount(Excel.Range range)
        {
            if (range == null)
            {
                return false;
            }

            Excel.Areas areas = null;
            try
            {
                areas = range.Areas;
                return areas != null && areas.Count > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Error("填充序号统计不连续区域失败，已跳过处理: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// A null range counts as 0 cells. Any exception is left for GetRangeCellCount to handle.
        /// </summary>
        private static long ReadRangeCountWithFallback(Excel.Range range)
        {
            if (range == null)
            {
                return 0;
            }

            return ExcelRangeMetrics.GetCellCount(range);
        }

        /// <summary>
        /// Returns the cell count of the smallest rectangle that covers every area. An unreadable
        /// or zero dimension, or an overflow in the checked arithmetic, gives long.MaxValue so the
        /// fill is refused.
        /// </summary>
        private static long GetBoundingRangeCellCount(Excel.Range range)
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                long minRow = long.MaxValue;
                long minColumn = long.MaxValue;
                long maxRow = 0;
                long maxColumn = 0;
                Excel.Areas areas = null;
                areas = range.Areas;
                int areaCount = areas == null ? 0 : areas.Count;
                for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                {
                    Excel.Range area = null;
                    Excel.Range areaRows = null;
                    Excel.Range areaColumns = null;
                    area = areas[areaIndex];
                    areaRows = area.Rows;
                    areaColumns = area.Columns;
                    var areaRowCount = GetRangeDimensionCount(areaRows, "包围区域行数", long.MaxValue);
                    var areaColumnCount = GetRangeDimensionCount(areaColumns, "包围区域列数", long.MaxValue);
                    if (areaRowCount <= 0 || areaColumnCount <= 0 || areaRowCount == long.MaxValue || areaColumnCount == long.MaxValue)
                    {
                        return long.MaxValue;
                    }

                    long areaRow = area.Row;
                    long areaColumn = area.Column;
                    minRow = Math.Min(minRow, areaRow);
                    minColumn = Math.Min(minColumn, areaColumn);
                    // An area's last row is its first row plus its row count minus one; for
                    // example, an area starting at row 5 with 3 rows ends at row 7.
                    maxRow = Math.Max(maxRow, checked(areaRow + areaRowCount - 1));
                    maxColumn = Math.Max(maxColumn, checked(areaColumn + areaColumnCount - 1));
                }

                // With no areas the minimums keep their starting value, and the count is reported
                // as 0.
                if (minRow == long.MaxValue || minColumn == long.MaxValue)
                {
                    return 0;
                }

                return checked((maxRow - minRow + 1) * (maxColumn - minColumn + 1));
            }
            catch (Exception ex)
            {
                LogHelper.Error("Fill number bounding range calculation failed, skip as large range: " + ex.Message, ex);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Example: selecting all of column B on a sheet whose used range is A1:D20 gives B1:B20. A
        /// selection that covers neither all rows nor all columns is returned unchanged and
        /// unowned.
        /// </summary>
        private static Excel.Range LimitFullRowOrColumnSelection(
            Excel.Application app,
            Excel.Range selectedRange,
            out bool limitedRangeOwned)
        {
            limitedRangeOwned = false;
            if (app == null || selectedRange == null)
            {
                return selectedRange;
            }

            Excel.Range rows = null;
            Excel.Range columns = null;
            Excel.Range selectedColumns = null;
            Excel.Range usedRange = null;
            Excel.Range limitedRange = null;
            bool limitedRangeReturned = false;
            try
            {
                var worksheet = selectedRange.Worksheet;
                usedRange = worksheet?.UsedRange;
                if (worksheet == null || usedRange == null)
                {
                    return selectedRange;
                }

                rows = worksheet.Rows;
                columns = worksheet.Columns;
                var selectedRows = selectedRange.Rows;
                selectedColumns = selectedRange.Columns;
                // An unreadable selection count falls back to long.MaxValue and is treated as
                // covering the whole sheet, so it gets trimmed. An unreadable sheet count falls
                // back to 0 and returns null.
                var selectedRowCount = GetRangeDimensionCount(selectedRows, "选区行数", long.MaxValue);
                var selectedColumnCount = GetRangeDimensionCount(selectedColumns, "选区列数", long.MaxValue);
                var worksheetRowCount = GetRangeDimensionCount(rows, "工作表行数", 0);
                var worksheetColumnCount = GetRangeDimensionCount(columns, "工作表列数", 0);
                if (selectedRowCount <= 0 || selectedColumnCount <= 0 || worksheetRowCount <= 0 || worksheetColumnCount <= 0)
                {
                    LogHelper.Info("填充序号选区或工作表维度不可用，已按无有效选区处理。");
                    return null;
                }

                bool selectedAllRows = selectedRowCount >= worksheetRowCount;
                bool selectedAllColumns = selectedColumnCount >= worksheetColumnCount;
                if (!selectedAllRows && !selectedAllColumns)
                {
                    return selectedRange;
                }

                // The intersection is a new range that belongs to the caller. If an exception is
                // thrown before it is handed over, finally releases it.
                limitedRange = app.Intersect(selectedRange, usedRange);
                if (limitedRange != null)
                {
                    limitedRangeReturned = true;
                    limitedRangeOwned = true;
                    return limitedRange;
                }

                // Intersect may return null when there are no used cells. Do not fallback to the full row or column.
                return null;
            }
            catch (Exception ex)
            {
                LogHelper.Error("收缩整行整列选区失败，按无有效选区处理: " + ex.Message, ex);
                return null;
            }
            finally
            {
                if (!limitedRangeReturned && limitedRange != null)
                {
                    ReleaseComObject(limitedRange);
                }
            }
        }

        /// <summary>
        /// Collects the distinct writable cells across all areas and sorts them by row and then
        /// column. Numbering therefore runs left to right, top to bottom, whatever order the areas
        /// were selected in, for example A1, B1, A2.
        /// </summary>
        private static List<FillTarget> CollectFillTargets(Excel.Range workRange, bool skipHiddenCells, out int failedCount)
        {
            failedCount = 0;
            var targets = new List<FillTarget>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Excel.Areas areas = null;
            areas = workRange.Areas;
            int areaCount = areas.Count;
            for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
            {
                Excel.Range area = null;
                Excel.Range areaCells = null;
                area = areas[areaIndex];
                areaCells = area.Cells;
                var areaCellCount = GetRangeCellCount(areaCells);
                // An area whose count cannot be read or that is over the cap is skipped and
                // counted as failed; the other areas are still collected.
                if (areaCellCount <= 0 || areaCellCount > MaxFillNumberCells)
                {
                    failedCount++;
                    LogHelper.Info("填充序号收集目标区域单元格数量异常或超过上限，已跳过该区域。");
                    continue;
                }

                for (long i = 1; i <= areaCellCount; i++)
                {
                    Excel.Range cell = null;
                    try
                    {
                        // The area's cells are indexed linearly from 1. Each cell is mapped to the
                        // top-left cell of its merged area, so a merged block is written only
                        // once.
                        cell = GetWriteCell((Excel.Range)areaCells[i, System.Type.Missing]);
                        if (cell == null)
                        {
                            continue;
                        }

                        // The hidden check is made on the top-left cell of the merged area, not on
                        // the cell that was selected.
                        if (skipHiddenCells && IsCellHidden(cell))
                        {
                            continue;
                        }

                        string cellKey = GetCellKey(cell);
                        // Keys compare without regard to case. A cell reached twice, through
                        // overlapping areas or through several cells of one merge, is added only
                        // the first time.
                        if (visited.Add(cellKey))
                        {
                            targets.Add(new FillTarget(cellKey, cell.Row, cell.Column));
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("填充序号收集目标单元格失败，已跳过该单元格: " + ex.Message, ex);
                        failedCount++;
                    }
                }
            }

            return targets
                .OrderBy(x => x.Row)
                .ThenBy(x => x.Column)
                .ToList();
        }

        /// <summary>
        /// Returns the first cell of the merged area. For a cell that is not merged this is the
        /// cell itself, and if the merge cannot be read the cell itself is returned.
        /// </summary>
        private static Excel.Range GetWriteCell(Excel.Range cell)
        {
            try
            {
                return cell.MergeArea.Cells?[1, 1] as Excel.Range ?? cell;
            }
            catch (Exception ex)
            {
                LogHelper.Info("填充序号读取合并区域失败，按当前单元格处理: " + ex.Message);
                return cell;
            }
        }

        /// <summary>
        /// A cell counts as hidden when its whole row or whole column is hidden. Any value that
        /// cannot be read counts as hidden, so the cell is left out rather than written.
        /// </summary>
        private static bool IsCellHidden(Excel.Range cell)
        {
            Excel.Range entireColumn = null;
            try
            {
                var entireRow = cell.EntireRow;
                entireColumn = cell.EntireColumn;
                return ReadComBool(entireRow?.Hidden, true)
                    || ReadComBool(entireColumn?.Hidden, true);
            }
            catch (Exception ex)
            {
                LogHelper.Info("填充序号读取隐藏行列状态失败，已跳过该单元格: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// A cell is writable when its sheet's contents are not protected, or the cell is unlocked,
        /// or it falls inside one of the sheet's allow-edit ranges. If a flag cannot be read it is
        /// taken as protected or locked.
        /// </summary>
        private static bool CanWriteCell(Excel.Range cell)
        {
            try
            {
                var worksheet = cell.Worksheet;
                if (worksheet == null)
                {
                    LogHelper.Warning("填充序号无法读取单元格所属工作表，已跳过该单元格。");
                    return false;
                }

                if (!ReadComBool(worksheet.ProtectContents, true))
                {
                    return true;
                }

                if (!ReadComBool(cell.Locked, true))
                {
                    return true;
                }

                try
                {
                    var app = GetExcelApp();
                    Excel.AllowEditRanges allowEditRanges = null;
                    allowEditRanges = worksheet.Protection?.AllowEditRanges;
                    int allowEditCount = allowEditRanges == null ? 0 : allowEditRanges.Count;
                    // Allow-edit ranges are 1-based, and the first one that overlaps the cell
                    // makes it writable. An error while checking them is logged and the cell
                    // counts as not writable.
                    for (int i = 1; i <= allowEditCount; i++)
                    {
                        Excel.Range allowedRange = null;
                        Excel.Range intersected = null;
                        try
                        {
                            allowedRange = allowEditRanges[i]?.Range;
                            intersected = app == null || allowedRange == null
                                ? null
                                : app.Intersect(cell, allowedRange);
                            if (intersected != null)
                            {
                                return true;
                            }
                        }
                        finally
                        {
                            ReleaseComObject(intersected);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("检查允许编辑区域失败: " + ex.Message, ex);
                }

                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Error("检查单元格写入权限失败，已跳过该单元格: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Turns a COM property value into a bool. It accepts a real bool, text that parses as true
        /// or false, or an integer (any non-zero is true). Null or anything else gives the default.
        /// </summary>
        private static bool ReadComBool(object value, bool defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }

            if (value is bool flag)
            {
                return flag;
            }

            try
            {
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (bool.TryParse(text, out bool parsedBool))
                {
                    return parsedBool;
                }

                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedInt))
                {
                    return parsedInt != 0;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"填充序号读取布尔 COM 属性失败，使用默认值 {defaultValue}: {ex.Message}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Writes one number. A plain Arabic number with no prefix or suffix is stored as a real
        /// numeric value, or as a formula such as "=5". Every other case is stored as formatted
        /// text.
        /// </summary>
        private static void WriteNumberToCell(
            Excel.Range cell,
            int currentNumber,
            NumberEnum numberStyle,
            string prefix,
            string suffix,
            bool useFormula,
            bool removeSymbols)
        {
            if (numberStyle == NumberEnum.阿拉伯数字
                && string.IsNullOrEmpty(prefix)
                && string.IsNullOrEmpty(suffix))
            {
                if (useFormula)
                {
                    cell.Formula = "=" + currentNumber.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    cell.Value2 = currentNumber;
                }
                return;
            }

            // The output-symbol flag is always set for the 阿拉伯数字 and 全角罗马数字 styles. For the other
            // styles it follows removeSymbols.
            bool outputSymbol = removeSymbols
                || numberStyle == NumberEnum.阿拉伯数字
                || numberStyle == NumberEnum.全角罗马数字;
            string text = NumberGenerate.FormatNumberText(currentNumber, numberStyle, prefix, suffix, outputSymbol);

            if (useFormula)
            {
                // The text goes in as a string-literal formula, for example No."5" becomes
                // ="No.""5""", with inner quotes doubled.
                cell.Formula = "=\"" + EscapeFormulaText(text) + "\"";
            }
            else
            {
                // The text number format is set before the value so that Excel keeps the string as
                // text and does not convert it.
                cell.NumberFormatLocal = "@";
                cell.Value2 = text;
            }
        }

        /// <summary>
        /// Doubles each double quote for use inside an Excel formula string literal. A null value
        /// becomes an empty string.
        /// </summary>
        private static string EscapeFormulaText(string value)
        {
            return (value ?? string.Empty).Replace("\"", "\"\"");
        }

        /// <summary>
        /// The key has the form sheet name, "!", address without dollar signs, for example
        /// "Sheet1!B3". The sheet name becomes empty if it cannot be read.
        /// </summary>
        private static string GetCellKey(Excel.Range cell)
        {
            string sheetName = GetSheetName(cell);
            string address = GetSafeRangeAddress(cell);
            return sheetName + "!" + address;
        }

        private static string GetSheetName(Excel.Range range)
        {
            try
            {
                return range.Worksheet?.Name ?? "";
            }
            catch (Exception ex)
            {
                LogHelper.Info("填充序号读取工作表名称失败，使用空名称: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Looks the cell up again by its stored row and column. A null worksheet or target gives
        /// null, which the fill loop counts as skipped.
        /// </summary>
        private static Excel.Range GetFillTargetCell(Excel.Worksheet worksheet, FillTarget target)
        {
            if (worksheet == null || target == null)
            {
                return null;
            }

            return worksheet.Cells?[target.Row, target.Column] as Excel.Range;
        }

        /// <summary>
        /// Releases only real COM objects and ignores null. A failed release is logged, and the
        /// exception goes no further.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch (Exception ex)
            {
                LogHelper.Info("Release fill number temporary COM object failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts a JSON boolean, the text "true" or "false" in any case, or an integer where any
        /// non-zero value is true. Anything else, including a missing or null key, gives the
        /// default.
        /// </summary>
        private static bool GetBoolValue(JToken payload, string key, bool defaultValue)
        {
            try
            {
                var token = payload?[key];
                if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                {
                    return defaultValue;
                }

                string text = Convert.ToString(token, CultureInfo.InvariantCulture);
                if (bool.TryParse(text, out bool parsedBool))
                {
                    return parsedBool;
                }

                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedInt))
                {
                    return parsedInt != 0;
                }

                return defaultValue;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"填充序号读取布尔配置失败，使用默认值。配置项: {key}, 默认值: {defaultValue}, 错误: {ex.Message}");
                return defaultValue;
            }
        }

        /// <summary>
        /// Parses the value as an invariant integer and clamps it to the range from minValue to
        /// maxValue. For example, "0" with a minimum of 1 gives 1, and "abc" gives the default,
        /// which is then clamped too.
        /// </summary>
        private static int GetIntValue(JToken payload, string key, int defaultValue, int minValue, int maxValue)
        {
            int result = defaultValue;
            try
            {
                var token = payload?[key];
                if (token != null && token.Type != Newtonsoft.Json.Linq.JTokenType.Null
                    && !int.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                {
                    // A failed TryParse leaves result at 0, so it is set back to the default here.
                    result = defaultValue;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"填充序号读取整数配置失败，使用默认值。配置项: {key}, 默认值: {defaultValue}, 错误: {ex.Message}");
                result = defaultValue;
            }

            if (result < minValue)
            {
                return minValue;
            }

            if (result > maxValue)
            {
                return maxValue;
            }

            return result;
        }

        /// <summary>
        /// 保存用户设置 - 使用Settings.cs
        /// </summary>
        private static void SaveUserSettingsAsJson(JToken configData)
        {
            // Stores the payload exactly as received, in compact form, under the same setting that
            // HandleLoadConfig reads. Errors are logged and go no further.
            try
            {
                LogHelper.Info("=== SaveUserSettingsAsJson 开始保存 ===");
                string jsonSettings = configData?.ToString(Newtonsoft.Json.Formatting.None) ?? "";
                Miravik.Excel.Properties.Settings.Default.NumberTextGenerateConfig = jsonSettings;
                Miravik.Excel.Properties.Settings.Default.Save();
                LogHelper.Info($"生成编号设置保存成功，配置长度: {jsonSettings.Length} 字符");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存生成编号设置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Already on the dispatcher thread, the action runs at once and its result is wrapped in a
        /// completed task. From any other thread it is queued to the dispatcher.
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
    }
}
