/*
 * Hosts an HTML formula editor in a docked pane and relays its requests to the active workbook.
 * HandleRequestAsync dispatches each page action by name, runs the Excel work through OnExcelAsync
 * on the STA dispatcher thread, and both returns the JObject result and posts it back as a message
 * named after the action plus "Response". Selection changes reach the page through
 * ScheduleSelectionRefresh, which Excel event handlers, visibility changes and a 900 ms timer all
 * call, and it sends only when the captured selection JSON differs from the last one sent. Writes
 * go through ValidateSelection, so they land only on the cell the page last saw. DisposePane sets
 * _closing, which later steps check, and detaches the timer, Excel events and page handler.
 */
using Miravik;
using Miravik.Common;
using Miravik.Excel.Component;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Component;
using Miravik.Mix.Controls;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Excel
{
    /// <summary>
    /// 录入计算表格公式的常驻窗格。公式录入使用 HTML 宿主实现编辑操作。
    /// Excel 交互通过 ExcelStaDispatcher 在 STA 线程上执行。窗格关闭时只卸载挂载在本窗格实例上的 Excel 事件，不影响本插件的其他功能。
    /// </summary>
    public partial class EnterFormulaForm : UserControl
    {
        // 核心宿主
        private readonly IRibbonUI _ribbon;
        /// <summary>
        /// Always "Cost" or "Excel" after the constructor's normalisation; picks which settings
        /// dialog OpenFormulaSettings opens.
        /// </summary>
        private readonly string _productKey;
        /// <summary>
        /// May be null, in which case ReadConfig falls back to NormalizeConfig defaults.
        /// </summary>
        private readonly Func<string> _loadConfig;
        /// <summary>
        /// May be null; the page is told through canSaveConfig, and SaveFormulaPaneConfig then does
        /// nothing but still reports success.
        /// </summary>
        private readonly Action<string> _saveConfig;
        private readonly Miravik.Mix.WebViewUserControl _page;
        /// <summary>
        /// Created as a WinForms timer, so Tick runs on the control's UI thread.
        /// </summary>
        private readonly Timer _selectionTimer;

        // Excel 状态：仅在 STA 线程上创建、使用和释放 COM 对象
        private Microsoft.Office.Interop.Excel.Application _application;
        private AppEvents_SheetSelectionChangeEventHandler _selectionHandler;
        private AppEvents_SheetActivateEventHandler _activateHandler;
        private AppEvents_WorkbookActivateEventHandler _workbookHandler;
        private AppEvents_SheetChangeEventHandler _changeHandler;
        /// <summary>
        /// Set only after InitializeFormulaPane has answered; until then the timer and
        /// ScheduleSelectionRefresh push nothing to the page.
        /// </summary>
        private bool _pageReady;
        /// <summary>
        /// Once true it stays true: DisposePane sets it first so that pending async continuations
        /// and new requests stop touching Excel or the page.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Keeps at most one selection capture in flight; extra refresh calls while one is pending
        /// are dropped, not queued.
        /// </summary>
        private bool _refreshPending;
        /// <summary>
        /// True only while Apply is writing a cell, which blocks timer refreshes and a second
        /// Apply.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// Incremented once per PreviewFormula request; a preview whose number is no longer the
        /// latest is returned as cancelled.
        /// </summary>
        private int _previewRevision;
        /// <summary>
        /// Compact JSON of the last selection sent, compared ordinally to suppress identical
        /// SelectionChanged messages.
        /// </summary>
        private string _lastSelectionJson;
        /// <summary>
        /// Cached colours; ReadFormulaColors hands out copies and keeps this one on read failures.
        /// </summary>
        private JObject _formulaColors;
        /// <summary>
        /// Starts at MinValue, so the first timer tick always counts as at least 2 seconds since
        /// the last read and re-reads the colours.
        /// </summary>
        private DateTime _colorsReadAt = DateTime.MinValue;

        /// <summary>保持旧签名兼容旧宿主；为录入窗格提供设置面板需要的运行环境和持久化能力。</summary>
        /// <param name="ribbon">Ribbon 宿主，用于在设置保存后刷新功能区状态。</param>
        public EnterFormulaForm(IRibbonUI ribbon) : this(ribbon, License.License.productKey == License.StorageKey.Rate ? "Cost" : "Excel", null, null) { }

        /// <param name="ribbon">Ribbon 宿主，用于在设置保存后刷新功能区状态。</param>
        /// <param name="productKey">产品配置键，决定打开哪一套 AppSettings。</param>
        /// <param name="loadConfig">读取前端录入界面配置的回调。</param>
        /// <param name="saveConfig">保存前端录入界面配置的回调。</param>
        public EnterFormulaForm(IRibbonUI ribbon, string productKey, Func<string> loadConfig, Action<string> saveConfig)
        {
            InitializeComponent();
            // Any key other than "Cost", compared case-insensitively, including null, becomes
            // "Excel".
            _ribbon = ribbon; _productKey = string.Equals(productKey, "Cost", StringComparison.OrdinalIgnoreCase) ? "Cost" : "Excel";
            _loadConfig = loadConfig; _saveConfig = saveConfig;
            _page = new WebViewUserControl(MiravikInfo.GetLocalUrl("PublishHtml\\CalculationFormula.html")) { Dock = DockStyle.Fill };
            // Every request from the page enters through HandleRequestAsync.
            _page.RegisterHandler(HandleRequestAsync);
            Controls.Add(_page);
            // 900 ms polling; see SelectionTimer_Tick for what each tick does.
            _selectionTimer = new Timer { Interval = 900 };
            _selectionTimer.Tick += SelectionTimer_Tick;
            Load += Pane_Load;
            VisibleChanged += Pane_VisibleChanged;
        }

        private async void Pane_Load(object sender, EventArgs e)
        {
            try
            {
                // Gets the application and binds events on the STA thread; the bool result only
                // lets the call fit OnExcelAsync<T>.
                await OnExcelAsync(() =>
                {
                    if (_closing) return false;
                    _application = ExcelStaDispatcher.Instance.GetApplication();
                    BindEvents();
                    return true;
                });
                // The timer is started only after binding succeeded; an exception skips it and
                // shows the error instead.
                if (!_closing) { _selectionTimer.Start(); }
            }
            catch (Exception ex)
            {
                LogHelper.Error("初始化计算表格录入窗格失败: " + ex.Message, ex);
                InfoBox.ShowError("无法读取当前表格，请重新打开录入公式窗格。");
            }
        }

        /// <summary>
        /// Runs one event subscription change in its own try, so a failure is logged with its name
        /// and the remaining ones still run.
        /// </summary>
        private static void TryBind(Action action, string name)
        {
            try { action(); } catch (Exception ex) { LogHelper.Info("录入公式事件 " + name + " 不可用: " + ex.Message); }
        }

        // 每 0.9 秒轮询一次：WPS 下刷新当前选区，Excel 下只检查公式着色设置是否变化
        private void SelectionTimer_Tick(object sender, EventArgs e)
        {
            // Ticks are skipped while hidden, before the page is initialised, or during a write.
            if (!Visible || !_pageReady || _applying) return;
            // Colours are re-read at most about every 2 seconds: with reads at 0 s, ticks at 0.9 s
            // and 1.8 s reuse the cache and the tick at 2.7 s re-reads.
            bool refreshColors = (DateTime.UtcNow - _colorsReadAt).TotalSeconds >= 2;
            // When MiravikInfo.IsWps returns true, the tick does a full selection refresh and
            // passes the colour flag through to it; otherwise only colours are checked.
            if (MiravikInfo.IsWps()) { ScheduleSelectionRefresh(refreshColors); return; }

            if (refreshColors)
            {
                // The before and after colours are compared as compact JSON, so a message goes out
                // only when a value actually changed.
                string beforeJson = _formulaColors?.ToString(Formatting.None);
                JObject after = ReadFormulaColors(true);
                if (after.ToString(Formatting.None) != beforeJson)
                    _page.SendSafeMessage("FormulaColorsChanged", after);
            }
        }

        private void Pane_VisibleChanged(object sender, EventArgs e)
        {
            if (Visible) ScheduleSelectionRefresh();
        }

        private async void ScheduleSelectionRefresh(bool refreshColors = true)
        {
            // Every guard returns silently; a refresh asked for while one is pending is lost, not
            // deferred.
            if (_closing || !_pageReady || _refreshPending || _applying || !Visible) return;
            // Cleared in finally, so a failed capture does not block later refreshes.
            _refreshPending = true;
            try
            {
                // The capture runs through the dispatcher; _closing is checked again afterwards
                // because the pane may have closed while awaiting.
                JObject selection = await ExcelStaDispatcher.Instance.InvokeAsync(() => CaptureSelection(refreshColors));
                if (_closing) return;
                string json = selection.ToString(Formatting.None);
                // Ordinal comparison of the whole JSON, so any change in sheet, address, text,
                // result, status or colours causes a push.
                if (!string.Equals(json, _lastSelectionJson, StringComparison.Ordinal))
                {
                    _lastSelectionJson = json;
                    _page.SendSafeMessage("SelectionChanged", selection);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("刷新录入公式选区失败: " + ex.Message);
            }
            finally { _refreshPending = false; }
        }

        // 所有 Excel 调用必须经过这个助手：在拥有 Excel 对象的 STA 线程上直接执行，
        // 在其他线程上通过共享消息循环封送。
        private static Task<T> OnExcelAsync<T>(Func<T> action)
        {
            // Both paths return a Task, so callers can await the same way whether or not they
            // already run on the STA thread.
            ExcelStaDispatcher dispatcher = ExcelStaDispatcher.Instance;
            if (dispatcher.IsOnDispatcherThread)
            {
                // On the dispatcher thread the action runs synchronously, and its exception is
                // carried in a faulted task instead of being thrown from this call.
                try { return Task.FromResult(action()); }
                catch (Exception ex) { return Task.FromException<T>(ex); }
            }
            return dispatcher.InvokeAsync(action);
        }

        // ---- HTML 与 C# 之间的请求协议 ---------------------------------
        private async Task<JToken> HandleRequestAsync(string action, JObject payload, string id)
        {
            JObject result;
            try
            {
                // After close, every action answers a bare failure and nothing is sent to the
                // page.
                if (_closing) return new JObject { ["success"] = false };
                switch (action)
                {
                    case "InitializeFormulaPane":
                        result = await OnExcelAsync(() =>
                        {
                            _application = _application ?? ExcelStaDispatcher.Instance.GetApplication();
                            BindEvents();
                            return new JObject { ["success"] = true, ["selection"] = CaptureSelection(true), ["config"] = ReadConfig(), ["functions"] = LoadFunctions(), ["canSaveConfig"] = _saveConfig != null };
                        });
                        // Set only when initialisation did not throw, so a failed initialise
                        // leaves the timer and event refreshes inactive.
                        _pageReady = true;
                        break;

                    case "RefreshFormulaSelection":
                        result = await OnExcelAsync(() => new JObject { ["success"] = true, ["selection"] = CaptureSelection(true) });
                        break;

                    case "PreviewFormula":
                        // Incremented before switching to the STA thread, so a later request
                        // raises the number before an earlier one runs and the earlier one comes
                        // back cancelled.
                        int revision = System.Threading.Interlocked.Increment(ref _previewRevision);
                        result = await OnExcelAsync(() => Preview(payload, revision));
                        break;

                    case "LoadFormulaCodes":
                        result = await OnExcelAsync(() => LoadCodes(payload));
                        break;

                    case "ApplyFormula":
                        result = await OnExcelAsync(() => Apply(payload));
                        break;

                    case "RecalculateFormulaSheet":
                        result = await OnExcelAsync(() =>
                        {
                            JObject current = CaptureSelection(false);
                            // Recalculation requires the active sheet to be a calculation sheet
                            // and to match the sheetKey the page sent, for example "Book1|Calc".
                            if (!(current["isCalculation"]?.Value<bool>() ?? false)) throw new InvalidOperationException("请先激活需要重新计算的计算表格。");
                            if (!string.Equals((string)current["sheetKey"], (string)payload["sheetKey"], StringComparison.Ordinal))
                                throw new InvalidOperationException("当前工作表已变化，请核对目标后再重新计算。");
                            Worksheet sheet = (_application ?? ExcelStaDispatcher.Instance.GetApplication()).ActiveSheet as Worksheet;
                            if (sheet == null) throw new InvalidOperationException("当前没有可重新计算的工作表。");
                            CalculationSheetRuntime.Recalculate(sheet);
                            return new JObject { ["success"] = true, ["selection"] = CaptureSelection(false) };
                        });
                        break;

                    case "OpenFormulaSettings":
                        // 设置保存后由 C# 读取 Excel 当前状态并推送，不让 HTML 线程直接访问 Excel。
                        result = await OnExcelAsync(() =>
                        {
                            // Passed to the settings dialog so that saving settings leads to a
                            // fresh selection push from C#.
                            Action refreshSelection = () => ScheduleSelectionRefresh();
                            if (_productKey == "Cost") AppSettingsDialog.ShowCost(_ribbon, "calculationSheet", refreshSelection);
                            else AppSettingsDialog.ShowExcel(_ribbon, "calculationSheet", refreshSelection);
                            return new JObject { ["success"] = true, ["selection"] = CaptureSelection(false) };
                        });
                        break;

                    case "SaveFormulaPaneConfig":
                        result = await OnExcelAsync(() =>
                        {
                            // The config is normalised before it is saved, so stored values are
                            // always within the ranges NormalizeConfig enforces.
                            _saveConfig?.Invoke(NormalizeConfig(payload["config"] as JObject).ToString(Formatting.None));
                            return new JObject { ["success"] = true };
                        });
                        break;

                    default:
                        result = new JObject { ["success"] = false, ["message"] = "未识别的操作。" };
                        break;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("录入公式 " + action + " 失败: " + ex.Message, ex);
            // Failures echo requestId and selectionKey so the page can match the error to its
            // request.
            result = new JObject { ["success"] = false, ["message"] = ex.Message, ["requestId"] = payload["requestId"], ["selectionKey"] = payload["selectionKey"] };
            // Preview, refresh and code-loading failures are reported only through the response;
            // other actions also show an error dialog.
            if (action != "PreviewFormula" && action != "RefreshFormulaSelection" && action != "LoadFormulaCodes") InfoBox.ShowError(ex.Message);
            }
            // The result is both posted as "<action>Response" and returned to the page host.
            if (!_closing) _page.SendSafeMessage(action + "Response", result);
            return result;
        }

        // ---- Excel 相关操作（均在 STA 中执行） --------------------------
        private JObject CaptureSelection(bool refreshColors = false)
        {
            // Defaults describe an invalid selection; each early return below leaves the fields
            // not yet filled at these values.
            var info = new JObject
            {
                ["valid"] = false,
                ["isCalculation"] = false,
                ["sheetKey"] = "",
                ["key"] = "",
                ["sheet"] = "请选择计算表格",
                ["address"] = "",
                ["text"] = "",
                ["result"] = "",
                ["status"] = "",
                ["message"] = "在计算表格中选择一个计算公式单元格。"
            };
            // Returns before reading colours or touching Excel once the pane is closing.
            if (_closing) return info;
            // Colours are included even when nothing valid is selected.
            info["colors"] = ReadFormulaColors(refreshColors);

            Microsoft.Office.Interop.Excel.Application application = _application ?? ExcelStaDispatcher.Instance.GetApplication();
            Worksheet sheet = application.ActiveSheet as Worksheet;
            if (sheet == null) return info;
            info["sheet"] = sheet.Name;
            Workbook workbook = sheet.Parent as Workbook;
            string workbookFullName = workbook == null ? "" : workbook.FullName;
            // Identifies the sheet as workbook full name, a bar and sheet name; an unsaved or
            // parentless workbook gives an empty first part.
            info["sheetKey"] = workbookFullName + "|" + sheet.Name;
            bool isCalc = MiravikSheet.IsCalculationSheet(sheet);
            info["isCalculation"] = isCalc;
            if (isCalc) info["status"] = MiravikSheet.GetCalculationStatus(sheet);

            Range selection = application.Selection as Range;
            // Only a single cell in a single area qualifies; a multi-area or multi-cell selection
            // keeps address and key empty.
            if (selection == null || selection.Areas.Count != 1 || ExcelRangeMetrics.GetCellCount(selection) != 1L) return info;
            Range cell = selection;
            string address = cell.get_Address(false, false, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            info["address"] = address;
            // The selection key adds the A1 address without dollar signs, for example
            // "Book1|Calc|D7"; ValidateSelection compares it before writes.
            info["key"] = workbookFullName + "|" + sheet.Name + "|" + address;
            if (!isCalc) return info;

            // Layout comes from names defined on the sheet; a missing or unreadable name gives 0
            // and the sheet is reported as malformed.
            int commentColumn = ReadNamedIndex(sheet, "ColumnCalculationFormula", true);
            int resultColumn = ReadNamedIndex(sheet, "ColumnResult", true);
            int rowTitle = ReadNamedIndex(sheet, "RowNumberTitle", false);
            if (commentColumn <= 0 || resultColumn <= 0 || rowTitle <= 0)
            {
                info["message"] = "计算表格缺少必要列，请检查表格结构。";
                return info;
            }
            // Valid only in the formula column below the title row: with that column at 4 and the
            // title row at 3, D5 is valid while D3 and E5 are not.
            if (cell.Column != commentColumn || cell.Row <= rowTitle) return info;
            // Text and result are converted with the current culture, so numbers appear as the
            // user's locale formats them.
            info["text"] = Convert.ToString(cell.Value2, CultureInfo.CurrentCulture) ?? "";
            info["result"] = Convert.ToString(((Range)sheet.Cells[cell.Row, resultColumn]).Value2, CultureInfo.CurrentCulture) ?? "";
            info["valid"] = true;
            info["message"] = "";
            return info;
        }

        private JObject ReadFormulaColors(bool refresh)
        {
            // Without refresh the cached colours are reused; the first call always loads them.
            if (_formulaColors == null || refresh)
            {
                _colorsReadAt = DateTime.UtcNow;
                try
                {
                    CalculationSheetConfiguration configuration = CalculationSheetTemplateService.LoadConfiguration();
                    _formulaColors = new JObject { ["commentColor"] = configuration.CommentColor, ["codeColor"] = configuration.CodeColor };
                }
                catch (Exception ex)
                {
                    LogHelper.Info("读取公式着色设置失败，保留已有颜色: " + ex.Message);
                    // Defaults are used only when no colours were ever loaded; otherwise the last
                    // good values stay.
                    if (_formulaColors == null) _formulaColors = new JObject { ["commentColor"] = "#0000FF", ["codeColor"] = "#FF0000" };
                }
            }
            // Returns a copy, so callers can place it into other objects without altering the
            // cache.
            return (JObject)_formulaColors.DeepClone();
        }

        private static int ReadNamedIndex(Worksheet sheet, string name, bool column)
        {
            try
            {
                // Reads the sheet-level name's RefersTo formula and turns it into a column or row
                // number; any exception, including a missing name, yields 0.
                string reference = Convert.ToString(sheet.Names.Item(name).RefersTo, CultureInfo.InvariantCulture);
                return column ? CalculationSheetPart.GetColumnNumberFromFormula(sheet, reference)
                    : CalculationSheetPart.GetRowNumberFromFormula(sheet, reference);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Re-captures the selection on the STA thread, requires it to be a valid formula cell
        /// matching the page's selectionKey, and only then hands out the active sheet and cell.
        /// </summary>
        private JObject ValidateSelection(JObject payload, out Worksheet sheet, out Range cell)
        {
            if (_closing) throw new InvalidOperationException("录入窗格已关闭。");
            JObject current = CaptureSelection();
            if (!(bool)current["valid"]) throw new InvalidOperationException((string)current["message"]);
            // Rejects the request if the user selected another cell after the page last read it,
            // so the operation never hits a different cell.
            if (!string.Equals((string)payload["selectionKey"], (string)current["key"], StringComparison.Ordinal))
                throw new InvalidOperationException("当前选区已变化，请在窗格确认目标单元格后再写入。");
            Microsoft.Office.Interop.Excel.Application application = _application ?? ExcelStaDispatcher.Instance.GetApplication();
            sheet = (Worksheet)application.ActiveSheet;
            cell = (Range)application.Selection;
            return current;
        }

        private JObject Preview(JObject payload, int revision)
        {
            var response = new JObject { ["success"] = true, ["requestId"] = payload["requestId"], ["selectionKey"] = payload["selectionKey"] };
            // A newer preview request has been made, so Excel is not touched and the page is told
            // this one was cancelled.
            if (revision != _previewRevision) { response["cancelled"] = true; return response; }
            ValidateSelection(payload, out Worksheet sheet, out Range cell);
            string text = (string)payload["text"] ?? "";
            // 32767 is the Excel per-cell character limit; longer text is refused before
            // evaluation.
            if (text.Length > 32767) throw new InvalidOperationException("公式内容超过单元格可容纳的长度。");
            CalculationFormulaResult result = MiravikSheet.PreviewFormula(sheet, cell, text);
            response["state"] = result.State.ToString();
            // Value is sent as null when the preview produced no numeric value.
            response["value"] = result.Value.HasValue ? new JValue(result.Value.Value) : JValue.CreateNull();
            response["message"] = result.Error ?? "";
            return response;
        }

        private JObject LoadCodes(JObject payload)
        {
            ValidateSelection(payload, out Worksheet sheet, out Range cell);
            Dictionary<string, string> codes = MiravikSheet.GetFormulaCodes(sheet);
            return new JObject
            {
                ["success"] = true,
                ["selectionKey"] = payload["selectionKey"],
                ["codes"] = new JArray(codes.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(pair => new JObject { ["code"] = pair.Key, ["value"] = pair.Value }))
            };
        }

        private JObject Apply(JObject payload)
        {
            // Checked on the STA thread, so a second Apply reaching it during a write fails rather
            // than writing twice.
            if (_applying) throw new InvalidOperationException("正在写入，请稍候。");
            var current = ValidateSelection(payload, out Worksheet sheet, out Range cell);
            // The page must send the text it originally loaded; if the cell now holds something
            // else, the write is refused so edits made in the sheet are not overwritten.
            if (!string.Equals((string)payload["originalText"] ?? "", (string)current["text"], StringComparison.Ordinal))
                throw new InvalidOperationException("单元格内容已在表格中修改。请先重新读取，核对后再写入。");
            string text = (string)payload["text"] ?? "";
            if (text.Length > 32767) throw new InvalidOperationException("公式内容超过单元格可容纳的长度。");
            // The flag is raised only after all validation, and finally always clears it.
            _applying = true;
            try
            {
                // Windows line breaks are reduced to LF before the text is written.
                CalculationFormulaBatch result = MiravikSheet.ApplyFormulaToCell(sheet, cell, text.Replace("\r\n", "\n"));

                // Moves down unless nextRow is explicitly false; a missing value counts as true.
                if ((bool?)payload["nextRow"] != false)
                {
                    try
                    {
                        int row = cell.Row;
                        // Moves only while the row is below the sheet's last row; a failed move is
                        // logged and the write still counts as done.
                        if (row < ExcelRangeMetrics.GetRowCount(sheet.Rows)) ((Range)sheet.Cells[row + 1, cell.Column]).Select();
                    }
                    catch (Exception ex) { LogHelper.Info("公式已写入，移动下一行失败: " + ex.Message); }
                }

                JObject selection = CaptureSelection();
                // Records the post-write selection as already sent, so the event-driven refresh
                // that follows does not push it again.
                _lastSelectionJson = selection.ToString(Formatting.None);
                if (result.HasErrors)
                    InfoBox.ShowWarning("公式已写入，" + MiravikSheet.GetCalculationStatus(sheet));
                else InfoBox.ShowInfo("已写入公式。");
                return new JObject { ["success"] = true, ["appliedKey"] = current["key"], ["selection"] = selection };
            }
            finally { _applying = false; }
        }

        private JObject ReadConfig()
        {
            try
            {
                string text = _loadConfig?.Invoke();
                // Empty, whitespace, null or unparsable config all end at the defaults.
                return NormalizeConfig(string.IsNullOrWhiteSpace(text) ? null : JObject.Parse(text));
            }
            catch (Exception ex)
            {
                LogHelper.Info("录入公式设置无法读取，采用默认值: " + ex.Message);
                return NormalizeConfig(null);
            }
        }

        private static JObject NormalizeConfig(JObject source)
        {
            // A null source gives the full default config.
            source = source ?? new JObject();
            string commentShortcut = (string)source["commentShortcut"];
            string submitShortcut = (string)source["submitShortcut"];
            string[] validComments = { "Space", "PageUp", "PageDown", "Off" };
            JObject collapsed = source["collapsed"] as JObject ?? new JObject();
            // Only known values pass: an unknown comment shortcut becomes Space, any submit
            // shortcut but Enter becomes CtrlEnter, and fontSize is clamped to 14–20 with 16 as
            // default, so 25 gives 20 and 10 gives 14.
            return new JObject
            {
                ["version"] = 1,
                ["commentShortcut"] = validComments.Contains(commentShortcut) ? commentShortcut : "Space",
                ["submitShortcut"] = submitShortcut == "Enter" ? "Enter" : "CtrlEnter",
                ["fontSize"] = Math.Max(14, Math.Min(20, source["fontSize"]?.Value<int?>() ?? 16)),
                ["collapsed"] = new JObject
                {
                    ["editor"] = collapsed["editor"]?.Value<bool?>() ?? false,
                    ["tools"] = collapsed["tools"]?.Value<bool?>() ?? true,
                    ["help"] = collapsed["help"]?.Value<bool?>() ?? true
                }
            };
        }

        private static JArray LoadFunctions()
        {
            // Built-in entries are always offered, even if loading the extension fails.
            List<string> names = new List<string> { "ABS(数值)", "SQRT(数值)", "ROUND(数值,小数位)", "SUM(数值1,数值2)", "MAX(数值1,数值2)", "MIN(数值1,数值2)" };
            try
            {
                // The extension type is first looked up among loaded assemblies and only loaded
                // from the add-in's base directory when that lookup fails.
                Type extension = Type.GetType("ClipWiseUDF.ClipWiseUDF, ClipWiseUDF");
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClipWiseUDF.dll");
                if (extension == null && File.Exists(path))
                    extension = Assembly.LoadFrom(path).GetType("ClipWiseUDF.ClipWiseUDF");
                if (extension != null)
                {
                    // Lists public static and instance methods declared on the type itself,
                    // skipping special names such as property accessors, as "Name(param1,param2)".
                    names.AddRange(extension.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .Where(method => !method.IsSpecialName)
                        .Select(method => method.Name + "(" + string.Join(",", method.GetParameters().Select(parameter => parameter.Name)) + ")"));
                }
            }
            catch (Exception ex) { LogHelper.Info("读取计算函数列表失败: " + ex.Message); }
            // Duplicates are removed by the whole signature string, ignoring case, so "Sum(x,y)"
            // and "SUM(数值1,数值2)" both stay; the result is sorted ignoring case.
            return new JArray(names.Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
        }

        private void DisposePane()
        {
            // Idempotent: a second call returns at once because _closing is already set.
            if (_closing) return;
            _closing = true;
            _pageReady = false;
            Load -= Pane_Load;
            VisibleChanged -= Pane_VisibleChanged;
            if (_selectionTimer != null) { _selectionTimer.Stop(); _selectionTimer.Tick -= SelectionTimer_Tick; _selectionTimer.Dispose(); }
            if (_application != null)
            {
                // Each removal uses the stored delegate instance and its own try, so one failing
                // removal does not stop the others.
                TryBind(() => _application.SheetSelectionChange -= _selectionHandler, "移除 SheetSelectionChange");
                TryBind(() => _application.SheetActivate -= _activateHandler, "移除 SheetActivate");
                TryBind(() => _application.WorkbookActivate -= _workbookHandler, "移除 WorkbookActivate");
                TryBind(() => _application.SheetChange -= _changeHandler, "移除 SheetChange");
            }
            _application = null;
            // Detaches the page's request handler, so late page messages no longer reach this
            // pane.
            _page?.RegisterHandler(null);
        }

        protected override void Dispose(bool disposing)
        {
            // Pane cleanup runs only on explicit disposal, not from a finalizer.
            if (disposing) DisposePane();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.Dpi;
            Dock = DockStyle.Fill;
            Name = "EnterFormulaForm";
            Size = new System.Drawing.Size(380, 650);
            ResumeLayout(false);
        }

        // Excel 事件在 STA 上触发；这些处理方法只登记刷新，具体读取统一回到 STA 执行
        private void OnSheetSelectionChange(object sheet, Range target) => ScheduleSelectionRefresh();
        private void OnSheetActivate(object sheet) => ScheduleSelectionRefresh();
        private void OnWorkbookActivate(Workbook workbook) => ScheduleSelectionRefresh();
        private void OnSheetChange(object sheet, Range target) => ScheduleSelectionRefresh();
        /// <summary>
        /// Adds the stored handler field; DisposePane removes the same field, so the field must
        /// still hold the subscribed delegate for removal to take effect.
        /// </summary>
        private void AttachSheetSelectionChange()
        {
            _application.SheetSelectionChange += _selectionHandler;
        }
        private void AttachSheetActivate()
        {
            _application.SheetActivate += _activateHandler;
        }
        private void AttachWorkbookActivate()
        {
            _application.WorkbookActivate += _workbookHandler;
        }
        private void AttachSheetChange()
        {
            _application.SheetChange += _changeHandler;
        }
    }
}
