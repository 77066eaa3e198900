/*
 * Provides static helpers for several web-page tool windows in the Word add-in, plus a reader that
 * labels the columns of the table under the selection. GetCurrentTableHeaders copies cell texts
 * out of Word, releasing each COM wrapper as it goes, and then derives header labels from that
 * copy alone. The table-calculator, sequence-renumbering and segment-by-sequence pieces each pair
 * a loader that fills in built-in defaults when stored values are absent with a saver that writes
 * compact JSON into a string in Word.Properties.Settings.Default and calls Save. The two panel
 * factories create a WebViewUserControl from an HTML file in the WordHtml folder under the base
 * directory and route its named actions through one RegisterHandler switch. The process actions
 * save settings only after the document operation reports success. The Show methods pass
 * WindowTask.Show a title and a factory lambda for the matching control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text;
using System.Threading.Tasks;
using Office = Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miravik.Word.Properties;
using Button = System.Windows.Forms.Button;
using Color = System.Drawing.Color;
using Control = System.Windows.Forms.Control;
using Path = System.IO.Path;
using UserControl = System.Windows.Forms.UserControl;
using System.Media;
using System.ComponentModel;
using Miravik.Common;
using Miravik.Word.Common;
using System.IO.Compression;
using Newtonsoft.Json.Serialization;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using System.Linq.Expressions;
using Microsoft.Office.Interop.Word;
namespace Miravik.Word.Component
{
    public partial class WordWebPageHelper
    {

        /// <summary>
        /// Returns one label per column for the table containing the selection. It returns an empty
        /// array when there is no selection, no table or no readable cell, or when any exception
        /// occurs. Cell texts are first gathered into a (row, column) map. The header rows are
        /// taken to be those above the first row that looks like data. Blanks in each header row
        /// are filled from the left, and the header rows are then joined top to bottom with "-".
        /// </summary>
        private static string[] GetCurrentTableHeaders(Microsoft.Office.Interop.Word.Document doc, Microsoft.Office.Interop.Word.Selection selection)
        {
            Microsoft.Office.Interop.Word.Table table = null;
            // Every failure below is logged and turned into an empty array, and the finally block
            // still releases the table.
            try {
                // A null selection skips the lookup, and a missing table is logged and answered
                // with an empty array.
                table = selection != null ? WordHelper.GetCurrentTable(selection) : null;
                if (table == null) {
                    LogHelper.Info("当前选区未找到表格，返回空表头");
                    return new string[0];
                }

                // Walking the table's Cells collection visits each existing cell once. Grid
                // positions covered by a merge get no key, and the later steps treat a missing key
                // like an empty cell.
                var cellTexts = new Dictionary<(int Row, int Col), string>();
                Microsoft.Office.Interop.Word.Range tableRange = null;
                Microsoft.Office.Interop.Word.Cells cells = null;
                try {
                    tableRange = table.Range;
                    cells = tableRange.Cells;
                    // Each cell and its Range are released inside the loop, so the number of live
                    // COM wrappers does not grow with the table. Release errors are swallowed so
                    // that cleanup cannot abort the read.
                    foreach (Microsoft.Office.Interop.Word.Cell cell in cells) {
                        Microsoft.Office.Interop.Word.Range cellRange = null;
                        try {
                            cellRange = cell.Range;
                            // Word ends cell text with a carriage return and the bell character
                            // (7), which are cut before the ordinary Trim. The indexer assignment
                            // means a repeated position overwrites the earlier text instead of
                            // throwing.
                            cellTexts[(cell.RowIndex, cell.ColumnIndex)] = (cellRange.Text ?? string.Empty)
                                .TrimEnd('\r', (char)7, '\n')
                                .Trim();
                        } catch (Exception cellEx) {
                            // A cell that cannot be read is left out of the map and later counts
                            // as blank.
                            LogHelper.Warn("读取表格表头单元格失败，已跳过: " + cellEx.Message);
                        } finally {
                            try {
                                if (cellRange != null) {
                                    Marshal.ReleaseComObject(cellRange);
                                }
                            } catch {
                            }

                            try {
                                if (cell != null) {
                                    Marshal.ReleaseComObject(cell);
                                }
                            } catch {
                            }
                        }
                    }
                } finally {
                    // The Cells collection and the table Range are released even when enumeration
                    // throws.
                    try {
                        if (cells != null) {
                            Marshal.ReleaseComObject(cells);
                        }
                    } catch {
                    }

                    try {
                        if (tableRange != null) {
                            Marshal.ReleaseComObject(tableRange);
                        }
                    } catch {
                    }
                }
                // The row count comes from the Rows collection, while the column count is the
                // largest column index seen. A table whose widest row has 4 cells therefore gives
                // columnCount 4 even if other rows are shorter.
                int rowCount = 0;
                Microsoft.Office.Interop.Word.Rows rows = null;
                try {
                    rows = table.Rows;
                    rowCount = rows.Count;
                } finally {
                    try {
                        if (rows != null) {
                            Marshal.ReleaseComObject(rows);
                        }
                    } catch {
                    }
                }
                int columnCount = cellTexts.Count == 0 ? 0 : cellTexts.Keys.Select(position => position.Col).Max();
                // No rows or no readable cells means there is nothing to label.
                if (rowCount < 1 || columnCount < 1) {
                    return new string[0];
                }
                // headerRowCount is the number of rows before the first row that both contains a
                // value TableTools.TryParseTableDecimal accepts and has more than columnCount / 2
                // non-empty cells. With 5 columns the threshold is 3 cells. If rows 1 and 2 hold
                // text and row 3 is "A, 10, 20, 30, (blank)", the result is 2. A single-row table,
                // a data-like first row (giving 0) or no data-like row at all each end as 1.
                int headerRowCount = 0;
                if (rowCount == 1) {
                    headerRowCount = 1;
                } else {
                    for (int r = 1; r <= rowCount; r++) {
                        bool containsNumericValue = false;
                        int nonEmptyCellCount = 0;
                        for (int c = 1; c <= columnCount; c++) {
                            string text;
                            if (cellTexts.TryGetValue((r, c), out text) && !string.IsNullOrWhiteSpace(text)) {
                                nonEmptyCellCount++;
                                decimal number;
                                if (TableTools.TryParseTableDecimal(text, out number)) {
                                    containsNumericValue = true;
                                }
                            }
                        }
                        // Integer division means 4 columns need 3 filled cells and 3 columns need
                        // 2.
                        if (containsNumericValue && nonEmptyCellCount > columnCount / 2) {
                            headerRowCount = r - 1;
                            break;
                        }
                    }
                    if (headerRowCount < 1) {
                        headerRowCount = 1;
                    }
                }
                // Within each header row, an empty or missing cell copies the last non-empty text
                // to its left, so a title spanning merged columns labels every column under it.
                // previousValue restarts at "" for each row, so blank leading cells stay blank.
                string[][] headerRows = new string[headerRowCount][];
                for (int headerRowIndex = 1; headerRowIndex <= headerRowCount; headerRowIndex++) {
                    headerRows[headerRowIndex - 1] = new string[columnCount];
                    string previousValue = "";
                    for (int columnIndex = 1; columnIndex <= columnCount; columnIndex++) {
                        string text;
                        if (!cellTexts.TryGetValue((headerRowIndex, columnIndex), out text) || string.IsNullOrWhiteSpace(text)) {
                            text = previousValue;
                        } else {
                            previousValue = text;
                        }
                        headerRows[headerRowIndex - 1][columnIndex - 1] = text;
                    }
                }
                // Each column's non-empty header texts are joined top-down with "-". For example,
                // header rows "Sales, (blank), Cost" over "Q1, Q2, Q1" give "Sales-Q1", "Sales-Q2"
                // and "Cost-Q1". A column with no text in any header row becomes "列" plus its
                // 1-based number, e.g. "列3".
                string[] headers = new string[columnCount];
                for (int columnIndex = 0; columnIndex < columnCount; columnIndex++) {
                    var parts = new StringBuilder();
                    for (int headerRowIndex = 0; headerRowIndex < headerRowCount; headerRowIndex++) {
                        if (!string.IsNullOrEmpty(headerRows[headerRowIndex][columnIndex])) {
                            if (parts.Length > 0) {
                                parts.Append("-");
                            }
                            parts.Append(headerRows[headerRowIndex][columnIndex]);
                        }
                    }
                    string header = parts.ToString();
                    headers[columnIndex] = string.IsNullOrEmpty(header) ? string.Format("列{0}", columnIndex + 1) : header;
                }
                return headers;
            } catch (Exception ex) {
                LogHelper.Error("获取表头信息时发生异常: " + ex.Message, ex);
                return new string[0];
            } finally {
                // Runs after the return value is computed and releases the table wrapper on
                // success and failure alike.
                try {
                    if (table != null) {
                        Marshal.ReleaseComObject(table);
                    }
                } catch {
                }
            }
        }
        /// <summary>
        /// After LoadTableCalcConfig runs, the reply is built from the TableCalcConfig section of
        /// CommonService.GetConfigData, with each of the five keys read separately. A missing
        /// section or key yields that key's built-in default, so stored data holding only cellForm
        /// still returns defaults for the other forms. There is no await, so the returned task is
        /// already complete.
        /// </summary>
        private static async Task<JToken> HandleLoadTableCalcConfig(JToken payload, WebViewUserControl form)
        {
            LoadTableCalcConfig();
            
            var appConfigData = CommonService.GetConfigData();
            
            return new JObject
            {
                ["success"] = true,
                ["activeTab"] = appConfigData["TableCalcConfig"]?["activeTab"] ?? "cell",
                ["cellForm"] = appConfigData["TableCalcConfig"]?["cellForm"] ?? JObject.FromObject(new
                {
                    @operator = "add",
                    operand = 0,
                    decimals = 0,
                    useThousands = false
                }),
                ["columnForm"] = appConfigData["TableCalcConfig"]?["columnForm"] ?? JObject.FromObject(new
                {
                    colA = "",
                    @operator = "add",
                    colB = "",
                    colC = "",
                    decimals = 0,
                    useThousands = false
                }),
                ["statForm"] = appConfigData["TableCalcConfig"]?["statForm"] ?? JObject.FromObject(new
                {
                    scope = "col",
                    targetCol = "",
                    statFunc = "sum",
                    decimals = 0,
                    useThousands = false
                }),
                ["percentageForm"] = appConfigData["TableCalcConfig"]?["percentageForm"] ?? JObject.FromObject(new
                {
                    decimalPlaces = 2
                })
            };
        }

        /// <summary>
        /// 获取默认的表格计算器设置
        /// </summary>
        private static object GetDefaultTableCalcSettings()
        {
            // Builds a fresh JObject on each call, so a caller can modify the result without
            // affecting later calls. The values match the per-key fallbacks used when loading and
            // saving.
            return new JObject
            {
                ["activeTab"] = "cell",
                ["cellForm"] = new JObject
                {
                    ["operator"] = "add",
                    ["operand"] = 0,
                    ["decimals"] = 0,
                    ["useThousands"] = false
                },
                ["columnForm"] = new JObject
                {
                    ["colA"] = "",
                    ["operator"] = "add",
                    ["colB"] = "",
                    ["colC"] = "",
                    ["decimals"] = 0,
                    ["useThousands"] = false
                },
                ["statForm"] = new JObject
                {
                    ["scope"] = "col",
                    ["targetCol"] = "",
                    ["statFunc"] = "sum",
                    ["decimals"] = 0,
                    ["useThousands"] = false
                },
                ["percentageForm"] = new JObject
                {
                    ["decimalPlaces"] = 2
                }
            };
        }

        /// <summary>
        /// 保存表格计算器配置
        /// </summary>
        private static void SaveTableCalcConfig(string activeTab, JObject cellForm, JObject columnForm, JObject statForm, JObject percentageForm)
        {
            // Merges the arguments into what is stored: for each part, a non-null argument wins,
            // otherwise the stored part is kept, otherwise a built-in default is used. For
            // example, with stored activeTab "stat", a call with an empty activeTab and only
            // columnForm non-null keeps "stat", replaces columnForm and keeps the stored cellForm,
            // statForm and percentageForm. All exceptions are caught and logged, so a failed save
            // never reaches the caller.
            try
            {
                // 读取现有配置
                string existingJson = Word.Properties.Settings.Default.TableCalcConfig ?? "";
                JObject existingConfig = null;
                
                if (!string.IsNullOrEmpty(existingJson))
                {
                    // Unreadable stored JSON is ignored silently. existingConfig then stays null,
                    // so every part not given as an argument falls back to its default.
                    try {
                        existingConfig = JsonConvert.DeserializeObject<JObject>(existingJson);
                    } catch { }
                }

                // 构建新配置
                JObject configObj = new JObject();

                // activeTab
                string tab = activeTab;
                // activeTab follows the same precedence with empty counted as absent: the argument
                // first, then the stored value, then "cell".
                if (string.IsNullOrEmpty(tab) && existingConfig != null && existingConfig["activeTab"] != null)
                {
                    tab = existingConfig["activeTab"].ToString();
                }
                if (string.IsNullOrEmpty(tab)) tab = "cell";
                configObj["activeTab"] = tab;

                // cellForm
                if (cellForm != null)
                    configObj["cellForm"] = cellForm;
                else if (existingConfig != null && existingConfig["cellForm"] != null)
                    configObj["cellForm"] = existingConfig["cellForm"];
                else
                    configObj["cellForm"] = JObject.FromObject(new { @operator = "add", operand = 0, decimals = 0, useThousands = false });

                // columnForm
                if (columnForm != null)
                    configObj["columnForm"] = columnForm;
                else if (existingConfig != null && existingConfig["columnForm"] != null)
                    configObj["columnForm"] = existingConfig["columnForm"];
                else
                    configObj["columnForm"] = JObject.FromObject(new { colA = "", @operator = "add", colB = "", colC = "", decimals = 0, useThousands = false });

                // statForm
                if (statForm != null)
                    configObj["statForm"] = statForm;
                else if (existingConfig != null && existingConfig["statForm"] != null)
                    configObj["statForm"] = existingConfig["statForm"];
                else
                    configObj["statForm"] = JObject.FromObject(new { scope = "col", targetCol = "", statFunc = "sum", decimals = 0, useThousands = false });

                // percentageForm
                if (percentageForm != null)
                    configObj["percentageForm"] = percentageForm;
                else if (existingConfig != null && existingConfig["percentageForm"] != null)
                    configObj["percentageForm"] = existingConfig["percentageForm"];
                else
                    configObj["percentageForm"] = JObject.FromObject(new { decimalPlaces = 2 });

                // Formatting.None writes the JSON on one line without indentation, which is also
                // what the log line prints.
                string configJson = configObj.ToString(Formatting.None);

                // Assigning the property changes only the in-memory settings, and Save is what
                // writes them to the user settings store.
                Word.Properties.Settings.Default.TableCalcConfig = configJson;
                Word.Properties.Settings.Default.Save();
                
                LogHelper.Info($"保存表格计算器配置成功: {configJson}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存表格计算器配置失败: {ex.Message}", ex);
            }
        }

        public static void ShowSequenceRenumbering()
        {
            // The lambda leaves building the control to WindowTask.Show, which receives the window
            // title and the factory.
            WindowTask.Show("重编序号", () => SequenceRenumbering());
        }

        public static UserControl SequenceRenumbering()
        {
            // The page is a local file, turned into a file URI through Uri.AbsoluteUri before it
            // is handed to the web view.
            var htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "SequenceRenumbering.html");
            var form = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri)
            {
                Text = "重编序号"
            };
            //统一的主题样式函数
            InitializeWebPageTheme(form);

            // Each request from the page arrives as an action name plus a JSON payload, and the
            // returned JToken is the reply. An unknown action throws.
            form.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    // The stored settings are wrapped under data here, whereas the segment panel's
                    // LoadConfig returns its fields at the top level.
                    case "LoadConfig":
                        return JToken.FromObject(new
                        {
                            success = true,
                            data = LoadSequenceRenumberingConfig()
                        });

                    case "ProcessSequenceRenumbering":
                        // A missing start number defaults to 1, and Math.Max below clamps any
                        // value to at least 1, so 0 and -3 both become 1. Missing formats become
                        // an empty list, and a missing prefix or suffix becomes an empty string.
                        int startNumber = payload["startNumber"] != null ? payload["startNumber"].ToObject<int>() : 1;
                        var enabledFormats = payload["enabledFormats"] == null
                            ? new List<string>()
                            : payload["enabledFormats"].ToObject<List<string>>();
                        var options = new SequenceRenumberingOptions
                        {
                            StartNumber = Math.Max(1, startNumber),
                            EnabledFormats = enabledFormats,
                            CustomPrefix = payload["customPrefix"] == null ? "" : payload["customPrefix"].ToString(),
                            CustomSuffix = payload["customSuffix"] == null ? "" : payload["customSuffix"].ToString()
                        };

                        var result = await WordEdit.ProcessSequenceRenumberingAsync(options);
                        // Settings are persisted only when the result's success flag is true, so a
                        // failed run leaves the previously saved choices in place. A null result
                        // is replaced by a failure object so that the page always gets a reply.
                        if (result?["success"]?.Value<bool>() == true)
                        {
                            SaveSequenceRenumberingConfig(options);
                        }
                        if (result == null)
                        {
                            result = JToken.FromObject(new { success = false, message = "重编序号未返回处理结果。" });
                        }
                        return result;
                    default:
                        throw new Exception("未知操作: " + action);
                }
            });

            return form;
        }

        private static object LoadSequenceRenumberingConfig()
        {
            // Returns the parsed stored JSON when it is present and valid. A blank value, or a
            // parse error after logging, falls back to the defaults. Settings written by
            // SaveSequenceRenumberingConfig use the same four field names as the defaults.
            string configJson = Properties.Settings.Default.SequenceRenumberingConfig ?? "";
            if (!string.IsNullOrWhiteSpace(configJson))
            {
                try
                {
                    return JsonConvert.DeserializeObject(configJson);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("重编序号配置解析失败", ex);
                }
            }
            return GetDefaultSequenceRenumberingSettings();
        }

        private static object GetDefaultSequenceRenumberingSettings()
        {
            // These defaults carry the prefix "第" and the suffix "章", while a save with null
            // options stores an empty prefix and suffix.
            return new
            {
                startNumber = 1,
                enabledFormats = new List<string> { "arabic_dot" },
                customPrefix = "第",
                customSuffix = "章"
            };
        }

        private static void SaveSequenceRenumberingConfig(SequenceRenumberingOptions options)
        {
            try
            {
                // Null options or null fields are replaced, so the stored JSON always has all four
                // fields. Because ?? binds tighter than ?:, the prefix is "" for null options and
                // CustomPrefix ?? "" otherwise. StartNumber is clamped again to at least 1.
                var config = new
                {
                    startNumber = Math.Max(1, options == null ? 1 : options.StartNumber),
                    enabledFormats = options == null || options.EnabledFormats == null ? new List<string>() : options.EnabledFormats,
                    customPrefix = options == null ? "" : options.CustomPrefix ?? "",
                    customSuffix = options == null ? "" : options.CustomSuffix ?? ""
                };
                Word.Properties.Settings.Default.SequenceRenumberingConfig = JsonConvert.SerializeObject(config);
                Word.Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存重编序号配置失败", ex);
            }
        }
        /// <summary>
        /// 显示按序号分段功能
        /// </summary>
        public static void ShowSegmentBySequenceNumber()
        {
            // Uses the same deferred-factory pattern as ShowSequenceRenumbering under its own
            // window title.
            WindowTask.Show("按序号分段显示", () => SegmentBySequenceNumber());
        }

        /// <summary>
        /// 获取按序号分段的UserControl
        /// </summary>
        public static UserControl SegmentBySequenceNumber()
        {
            string htmlPath = System.IO.Path.Combine(
                System.AppDomain.CurrentDomain.BaseDirectory,
                "WordHtml",
                "SegmentBySequenceNumber.html"
            );

            WebViewUserControl form = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri);
            form.Text = "按序号分段显示";
            // Most cases catch their own exceptions and reply with success false and the message.
            // LoadConfig and ProcessSegmentText are not wrapped, so their exceptions leave the
            // handler, as the throw for an unknown action does.
            form.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "LoadConfig":
                        return await HandleLoadSegmentBySequenceConfig(payload, form);

                    case "PreviewSegmentText":
                        try
                        {
                            var settings = new SegmentTextSettings
                            {
                                EnabledFormats = payload["enabledFormats"]?.ToObject<List<string>>() ?? new List<string>(),
                                RemovePunctuation = payload["removePunctuation"]?.ToObject<bool>() ?? false
                            };
                            var previewResult = await WordEdit.GetSegmentTextPreviewNoUiAsync(settings, false, true);
                            // A null, flagless or false preview result is returned as it is, with
                            // null replaced by a failure message. A successful result is wrapped
                            // whole under data with an outer success of true.
                            if (previewResult == null || previewResult["success"] == null || !previewResult.Value<bool>("success"))
                            {
                                return previewResult ?? JToken.FromObject(new { success = false, message = "无法生成预览。" });
                            }
                            return JToken.FromObject(new { success = true, data = previewResult });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("预览按序号分段功能时发生异常: " + ex.Message, ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }
                    case "ProcessSegmentText":
                        // Two parameter sets arrive. enabledFormats and removePunctuation drive
                        // the processing, while the ...Config pair is used only for persistence.
                        // That pair is saved only when the run succeeded and both values were
                        // sent.
                        var enabledFormatsEx = payload["enabledFormats"]?.ToObject<List<string>>() ?? new List<string>();
                        var removePunctuationEx = payload["removePunctuation"]?.ToObject<bool>() ?? false;
                        var enabledFormatsConfig = payload["enabledFormatsConfig"]?.ToObject<List<string>>();
                        var removePunctuationConfig = payload["removePunctuationConfig"]?.ToObject<bool>();

                        LogHelper.Info($"收到ProcessSegmentText请求，参数：enabledFormats={enabledFormatsEx?.Count ?? 0}种, removePunctuation={removePunctuationEx}");

                        // 调用核心处理逻辑
                        var resultJson = await WordEdit.ProcessSegmentTextNoUiAsync(new SegmentTextSettings
                        {
                            EnabledFormats = enabledFormatsEx,
                            RemovePunctuation = removePunctuationEx
                        }, false, true);

                        // 处理成功后保存配置（用于程序重启后恢复）
                        bool ok = resultJson?["success"]?.ToObject<bool>() ?? false;
                        if (ok && enabledFormatsConfig != null && removePunctuationConfig.HasValue)
                        {
                            SaveSegmentBySequenceConfig(enabledFormatsConfig, removePunctuationConfig.Value);
                        }

                        // A message box shows the result's message, or a generic success or
                        // failure text when there is none, before the reply is returned. A null
                        // result therefore shows the failure text and is then replaced by a
                        // failure object.
                        string msg = resultJson?["message"]?.ToString();
                        if (ok)
                            InfoBox.ShowInfo(msg ?? "按序号分段完成");
                        else
                            InfoBox.ShowError(msg ?? "按序号分段失败");

                        LogHelper.Info($"执行按序号分段显示: 启用格式{enabledFormatsEx?.Count ?? 0}种, 去除标点{removePunctuationEx}, success={ok}");
                        if (resultJson == null)
                        {
                            resultJson = JToken.FromObject(new { success = false, message = "按序号分段未返回处理结果。" });
                        }
                        return resultJson;
                        
                    case "getRecentSegmentSettings":
                        try
                        {
                            // On failure the reply still carries an empty settings array, so the
                            // page can handle both replies the same way.
                            var recentSettings = UserDataManager.GetRecentSegmentSettings();
                            LogHelper.Info($"返回序号分段最近使用设置，共 {recentSettings.Count} 个");
                            return JToken.FromObject(new { success = true, settings = recentSettings, count = recentSettings.Count });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("获取序号分段最近使用设置失败: " + ex.Message, ex);
                            return JToken.FromObject(new { success = false, message = ex.Message, settings = Array.Empty<object>() });
                        }
                        
                    case "getFavoriteSegmentSettings":
                        try
                        {
                            var favoriteSettings = UserDataManager.GetFavoriteSegmentSettings();
                            LogHelper.Info($"返回序号分段收藏设置，共 {favoriteSettings.Count} 个");
                            return JToken.FromObject(new { success = true, settings = favoriteSettings, count = favoriteSettings.Count });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("获取序号分段收藏设置失败: " + ex.Message, ex);
                            return JToken.FromObject(new { success = false, message = ex.Message, settings = Array.Empty<object>() });
                        }
                        
                    case "addFavoriteSegmentSettings":
                        try
                        {
                            // name and enabledFormats are declared inside the try block, so the
                            // same names in the remove case do not collide in the shared switch
                            // scope. Adding a favorite needs a non-empty name and at least one
                            // format.
                            string name = payload["name"]?.ToString();
                            var enabledFormats = payload["enabledFormats"]?.ToObject<List<string>>() ?? new List<string>();
                            bool removePunctuation = payload["removePunctuation"]?.ToObject<bool>() ?? false;
                            
                            if (string.IsNullOrEmpty(name) || enabledFormats.Count == 0)
                            {
                                return JToken.FromObject(new { success = false, message = "设置名称和格式不能为空" });
                            }
                            
                            var setting = new SegmentSettings(name, enabledFormats, removePunctuation);
                            UserDataManager.AddFavoriteSegmentSettings(setting);
                            LogHelper.Info($"序号分段设置 '{name}' 已添加到收藏");
                            return JToken.FromObject(new { success = true, message = $"设置 '{name}' 已添加到收藏" });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("添加序号分段收藏设置失败: " + ex.Message, ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }
                        
                    case "removeFavoriteSegmentSettings":
                        try
                        {
                            // Removal checks only the name. The formats and the flag are still
                            // passed in the SegmentSettings built from the payload, as an empty
                            // list and false when absent.
                            string name = payload["name"]?.ToString();
                            var enabledFormats = payload["enabledFormats"]?.ToObject<List<string>>() ?? new List<string>();
                            bool removePunctuation = payload["removePunctuation"]?.ToObject<bool>() ?? false;
                            
                            if (string.IsNullOrEmpty(name))
                            {
                                return JToken.FromObject(new { success = false, message = "设置名称不能为空" });
                            }
                            
                            var setting = new SegmentSettings(name, enabledFormats, removePunctuation);
                            UserDataManager.RemoveFavoriteSegmentSettings(setting);
                            LogHelper.Info($"序号分段设置 '{name}' 已从收藏移除");
                            return JToken.FromObject(new { success = true, message = $"设置 '{name}' 已从收藏移除" });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("移除序号分段收藏设置失败: " + ex.Message, ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }
                        
                    case "clearRecentSegmentSettings":
                        try
                        {
                            UserDataManager.ClearRecentSegmentSettings();
                            LogHelper.Info("序号分段最近使用设置已清空");
                            return JToken.FromObject(new { success = true, message = "最近使用设置已清空" });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("清空序号分段最近使用设置失败: " + ex.Message, ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }
                        
                    case "clearFavoriteSegmentSettings":
                        try
                        {
                            UserDataManager.ClearFavoriteSegmentSettings();
                            LogHelper.Info("序号分段收藏设置已清空");
                            return JToken.FromObject(new { success = true, message = "收藏设置已清空" });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("清空序号分段收藏设置失败: " + ex.Message, ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }
                        
                    default:
                        throw new System.Exception("未知操作: " + action);
                }
            });
            return form;
        }

        /// <summary>
        /// 处理读取按序号分段配置
        /// </summary>
        private static async Task<JToken> HandleLoadSegmentBySequenceConfig(JToken payload, WebViewUserControl form)
        {
            // Uses the same per-key fallback as the table-calculator loader. A missing
            // SegmentBySequenceConfig section or key yields all fourteen formats enabled and
            // removePunctuation false.
            LoadSegmentBySequenceConfig();

            var appConfigData = CommonService.GetConfigData();
            
            return new JObject
            {
                ["success"] = true,
                ["enabledFormats"] = appConfigData["SegmentBySequenceConfig"]?["enabledFormats"] ?? new JArray
                {
                    "arabic_dot",           // 数字.
                    "arabic_comma",         // 数字、
                    "chinese_comma",        // 中文、
                    "chinese_dot",          // 中文.
                    "chinese_bracket",      // 中文（）
                    "arabic_bracket",       // (数字)
                    "chinese_square",       // 中文【】
                    "arabic_square",        // [数字]
                    "alpha_dot",           // 字母.
                    "alpha_bracket",       // (字母)
                    "circle_numbers",      // ①②③
                    "roman_dot",           // 罗马数字.
                    "arabic_dash",         // 数字-
                    "parenthesis_numbers"  // 大（）小()数字
                },
                ["removePunctuation"] = appConfigData["SegmentBySequenceConfig"]?["removePunctuation"] ?? false
            };
        }

        /// <summary>
        /// 获取默认的按序号分段设置
        /// </summary>
        private static object GetDefaultSegmentBySequenceSettings()
        {
            // Returns an anonymous object rather than a JObject. Its enabledFormats list holds the
            // same fourteen identifiers as the load fallback.
            return new
            {
                enabledFormats = new List<string>
                {
                    "arabic_dot",           // 数字.
                    "arabic_comma",         // 数字、
                    "chinese_comma",        // 中文、
                    "chinese_dot",          // 中文.
                    "chinese_bracket",      // 中文（）
                    "arabic_bracket",       // (数字)
                    "chinese_square",       // 中文【】
                    "arabic_square",        // [数字]
                    "alpha_dot",           // 字母.
                    "alpha_bracket",       // (字母)
                    "circle_numbers",      // ①②③
                    "roman_dot",           // 罗马数字.
                    "arabic_dash",         // 数字-
                    "parenthesis_numbers"  // 大（）小()数字
                },
                removePunctuation = false
            };
        }
        /// <summary>
        /// 保存按序号分段配置
        /// </summary>
        private static void SaveSegmentBySequenceConfig(List<string> enabledFormats, bool removePunctuation)
        {
            try
            {
                // A null list is stored as an empty array, so the saved JSON always has the form
                // {"enabledFormats":[...],"removePunctuation":false}. Errors, including those from
                // Save, are logged and not rethrown.
                var config = new 
                {
                    enabledFormats = enabledFormats ?? new List<string>(),
                    removePunctuation = removePunctuation
                };
                string jsonConfig = JsonConvert.SerializeObject(config);

                Word.Properties.Settings.Default.SegmentBySequenceConfig = jsonConfig;
                Word.Properties.Settings.Default.Save();
                LogHelper.Info($"保存按序号分段配置成功: {jsonConfig}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存按序号分段配置失败: {ex.Message}", ex);
            }
        }


        public static void ShowDateUppercaseConverter()
        {
            // Opens the date-conversion window with the control produced by
            // DateToUppercaseConverter, which is built only when WindowTask.Show invokes the
            // lambda.
            WindowTask.Show("日期大写转换", () => DateToUppercaseConverter());
        }
    }
}
