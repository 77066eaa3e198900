using Miravik.Common;
using Miravik.Excel.Properties;
using Microsoft.Office.Interop.Excel;
using Miravik.Mix;
using Miravik.Mix.Controls;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace Miravik.Excel.Component
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static partial class AutoOutlineHelper
    {
        private sealed class ExcelStateSnapshot
        {
            public bool HasScreenUpdating { get; set; }
            public bool ScreenUpdating { get; set; }
            public bool HasEnableEvents { get; set; }
            public bool EnableEvents { get; set; }
            public bool HasCalculation { get; set; }
            public XlCalculation Calculation { get; set; }
        }
        private const int LargeRangeConfirmThreshold = 5000;
        private const int MaxOutlineRows = 100000;
        private const long MaxOutlineCells = 200000;

        private static string GetSafeRangeAddress(Excel.Range range, string fallback = "")
        {
            if (range == null)
                return fallback ?? string.Empty;

            try
            {
                object address = range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                if (address != null)
                    return Convert.ToString(address).Replace("$", string.Empty);
            }
            catch (Exception ex)
            {
                LogHelper.Info("自动分级获取区域地址失败，使用行列兜底: " + ex.Message);
            }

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
        /// 自动分组 UserControl
        /// </summary>
        public static UserControl AutoOutlineUserControl()
        {
            var htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "AutoOutline.html");
            var view = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri);
            RangeSelectionInfo currentRange = null;

            view.RegisterHandler(async (action, payload, id) =>
            {
                return await RunOnExcelStaAsync(() =>
                {
                    try
                    {
                        switch (action)
                        {
                            case "GetInitialState":
                                currentRange = CaptureDefaultRange();
                                return Newtonsoft.Json.Linq.JToken.FromObject(new 
                                { 
                                    isExistsPartWorkbook = true, 
                                    config = LoadConfig(), 
                                    defaultRange = currentRange 
                                });

                            case "SelectRange":
                                currentRange = SelectRangeWithInputBox();
                                return Newtonsoft.Json.Linq.JToken.FromObject(new 
                                { 
                                    success = currentRange != null, 
                                    range = currentRange, 
                                    message = currentRange == null ? "未选择有效范围" : "范围已选择" 
                                });

                            case "SelectBasisColumn":
                            {
                                currentRange = ResolveRangeFromPayload(payload, currentRange);
                                return Newtonsoft.Json.Linq.JToken.FromObject(SelectBasisColumn(currentRange));
                            }

                            case "BuildOutlineTree":
                            {
                                currentRange = ResolveRangeFromPayload(payload, currentRange);
                                var config = ParseConfig(payload);
                                return Newtonsoft.Json.Linq.JToken.FromObject(BuildOutlineTree(currentRange, config));
                            }

                            case "SaveConfig":
                                SaveConfig(payload["config"]);
                                return Newtonsoft.Json.Linq.JToken.FromObject(new { success = true, message = "配置已保存" });

                            case "ApplyOutlineTree":
                            {
                                currentRange = ResolveRangeFromPayload(payload, currentRange);
                                var result = ApplyOutlineTree(currentRange, payload);
                                if (result.Success)
                                    InfoBox.ShowInfo(result.Message);
                                else
                                    InfoBox.ShowWarning(result.Message);
                                return Newtonsoft.Json.Linq.JToken.FromObject(result);
                            }

                            case "ClearOutlineGroups":
                            {
                                currentRange = ResolveRangeFromPayload(payload, currentRange);
                                var config = ParseConfig(payload);
                                var result = ClearOutlineGroups(currentRange, config);
                                if (result.Success)
                                    InfoBox.ShowInfo(result.Message);
                                else
                                    InfoBox.ShowWarning(result.Message);
                                return Newtonsoft.Json.Linq.JToken.FromObject(result);
                            }

                            case "OpenFeedback":
                                InfoBox.ShowInfo("自动分组的问题反馈入口暂未配置。");
                                return Newtonsoft.Json.Linq.JToken.FromObject(new { success = true });

                            case "ToggleFavorite":
                                InfoBox.ShowInfo("自动分组收藏入口暂未配置。");
                                return Newtonsoft.Json.Linq.JToken.FromObject(new { success = true });

                            case "OpenHelp":
                                InfoBox.ShowInfo("自动分组帮助文档暂未配置。");
                                return Newtonsoft.Json.Linq.JToken.FromObject(new { success = true });

                            default:
                                return Newtonsoft.Json.Linq.JToken.FromObject(new { success = false, message = "未知操作：" + action });
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("自动分组操作失败：" + ex.Message, ex);
                        InfoBox.ShowError("自动分组失败：" + ex.Message);
                        return Newtonsoft.Json.Linq.JToken.FromObject(new { success = false, message = ex.Message });
                    }
                });
            });

            return view;
        }

        private static RangeSelectionInfo CaptureDefaultRange()
        {
            var app = GetExcelApp();
            if (app == null)
                return null;
            Excel.Range selection = null;
            Excel.Range selectedRange = null;
            bool ownsSelection = false;
            try
            {
                selection = NormalizeOutlineRange(app.Selection as Excel.Range);
                selectedRange = selection;
                ownsSelection = selection != null;
                if (selection == null || GetCellCount(selection) <= 1)
                {
                    ReleaseComObject(selection);
                    selection = null;
                    ownsSelection = false;
                    selectedRange = GetActiveWorksheet(app, "自动分组获取默认范围")?.UsedRange;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("自动分组获取默认范围失败：" + ex.Message, ex);
                selectedRange = null;
            }
            try
            {
                return BuildRangeInfo(selectedRange);
            }
            finally
            {
                if (ownsSelection)
                    ReleaseComObject(selectedRange);
            }
        }

        private static RangeSelectionInfo SelectRangeWithInputBox()
        {
            var app = GetExcelApp();
            if (app == null)
                return null;
            Excel.Range selectedRange = null;
            try
            {
                selectedRange = NormalizeOutlineRange(app.InputBox(
                    "请选择要自动分组的表格区域",
                    "自动分组",
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    8) as Excel.Range);
                return BuildRangeInfo(selectedRange);
            }
            catch (Exception ex)
            {
                LogHelper.Info("自动分组选择范围被取消或失败：" + ex.Message);
                return null;
            }
            finally
            {
                ReleaseComObject(selectedRange);
            }
        }

        private static object SelectBasisColumn(RangeSelectionInfo rangeInfo)
        {
            var app = GetExcelApp();
            if (app == null)
                return new { success = false, message = "无法获取 Excel 应用程序" };

            var outlineRange = ResolveRange(app, rangeInfo);
            if (outlineRange == null)
                return new { success = false, message = "请先选择操作范围" };

            Excel.Range selectedRange = null;
            Excel.Worksheet outlineSheet = null;
            Excel.Worksheet selectedSheet = null;
            Excel.Workbook outlineWorkbook = null;
            Excel.Workbook selectedWorkbook = null;
            try
            {
                selectedRange = NormalizeOutlineRange(app.InputBox(
                    "请选择作为分组依据的一列",
                    "自动分组 - 依据列",
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    8) as Excel.Range);
                if (selectedRange == null)
                    return new { success = false, message = "未选择有效依据列" };
                if (GetDimensionCount(selectedRange.Columns, "依据列列数", long.MaxValue) != 1)
                    return new { success = false, message = "依据列只能选择单列" };

                outlineSheet = outlineRange.Worksheet;
                selectedSheet = selectedRange.Worksheet;
                outlineWorkbook = outlineSheet == null ? null : outlineSheet.Parent as Excel.Workbook;
                selectedWorkbook = selectedSheet == null ? null : selectedSheet.Parent as Excel.Workbook;
                if (outlineSheet == null
                    || selectedSheet == null
                    || outlineWorkbook == null
                    || selectedWorkbook == null
                    || !string.Equals(outlineWorkbook.Name, selectedWorkbook.Name, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(outlineSheet.Name, selectedSheet.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return new { success = false, message = "依据列必须在当前操作范围所在工作表内" };
                }

                int basisColumnIndex = Convert.ToInt32(selectedRange.Column) - Convert.ToInt32(outlineRange.Column) + 1;
                long outlineColumnCount = GetDimensionCount(outlineRange.Columns, "操作范围列数", long.MaxValue);
                if (basisColumnIndex < 1 || basisColumnIndex > outlineColumnCount)
                    return new { success = false, message = "依据列必须在当前操作范围内" };

                return new
                {
                    success = true,
                    message = "依据列已选择",
                    basisColumnIndex = basisColumnIndex
                };
            }
            catch (Exception ex)
            {
                LogHelper.Info("AutoOutline select basis column cancelled or failed: " + ex.Message);
                return new { success = false, message = "未选择有效依据列" };
            }
            finally
            {
                ReleaseComObject(selectedRange);
                ReleaseComObject(outlineRange);
            }
        }

        private static RangeSelectionInfo BuildRangeInfo(Excel.Range range)
        {
            if (range == null)
                return null;
            Excel.Range normalizedRange = null;
            Excel.Worksheet worksheet = null;
            Excel.Workbook workbook = null;
            try
            {
                normalizedRange = NormalizeOutlineRange(range);
                range = normalizedRange;
                if (range == null)
                    return null;
                worksheet = range.Worksheet;
                if (worksheet == null)
                    return null;
                workbook = worksheet.Parent as Excel.Workbook;
                Excel.Range rows = null;
                Excel.Range columns = null;
                rows = range.Rows;
                columns = range.Columns;
                int rowCount = ToIntDimension(
                    GetDimensionCount(rows, "选区行数", 0),
                    "选区行数");
                int colCount = ToIntDimension(
                    GetDimensionCount(columns, "选区列数", 0),
                    "选区列数");
                return new RangeSelectionInfo
                {
                    WorkbookName = workbook == null ? string.Empty : workbook.Name,
                    WorksheetName = worksheet.Name,
                    Address = GetSafeRangeAddress(range),
                    RowCount = rowCount,
                    ColumnCount = colCount
                };
            }
            finally
            {
                ReleaseComObject(normalizedRange);
            }
        }

        private static RangeSelectionInfo ResolveRangeFromPayload(Newtonsoft.Json.Linq.JToken payload, RangeSelectionInfo fallback)
        {
            var token = payload["range"];
            if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                return fallback ?? CaptureDefaultRange();
            var info = token.ToObject<RangeSelectionInfo>();
            if (!string.IsNullOrWhiteSpace(info?.Address))
                return info;
            return fallback;
        }

        private static Excel.Range ResolveRange(Excel.Application app, RangeSelectionInfo info)
        {
            if (app == null || info == null)
                return null;

            Excel.Workbooks workbooks = null;
            Excel.Workbook workbook = null;
            Excel.Sheets sheets = null;
            Excel.Worksheet worksheet = null;
            Excel.Range range = null;
            try
            {
                workbooks = app.Workbooks;
                int workbookCount = workbooks.Count;
                for (int i = 1; i <= workbookCount; i++)
                {
                    Excel.Workbook maybe = null;
                    maybe = workbooks[i];
                    if (string.Equals(maybe.Name, info.WorkbookName, StringComparison.OrdinalIgnoreCase))
                    {
                        workbook = maybe;
                        maybe = null;
                        break;
                    }
                }
                if (workbook == null)
                    workbook = GetActiveWorkbook(app, "自动分组解析范围");
                if (workbook == null)
                    return null;

                sheets = workbook.Worksheets;
                int worksheetCount = sheets.Count;
                for (int i = 1; i <= worksheetCount; i++)
                {
                    Excel.Worksheet maybe = null;
                    maybe = sheets[i] as Excel.Worksheet;
                    if (string.Equals(maybe.Name, info.WorksheetName, StringComparison.OrdinalIgnoreCase))
                    {
                        worksheet = maybe;
                        maybe = null;
                        break;
                    }
                }
                if (worksheet == null)
                    worksheet = GetActiveWorksheet(app, "自动分组解析范围");
                if (worksheet == null)
                    return null;

                range = worksheet.Range[info.Address];
                var resolvedRange = NormalizeOutlineRange(range);
                ReleaseComObject(range);
                range = null;
                return resolvedRange;
            }
            catch (Exception ex)
            {
                LogHelper.Info("自动分组解析范围失败，按无有效范围处理: " + ex.Message);
                return null;
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        private static Excel.Range NormalizeOutlineRange(Excel.Range range)
        {
            bool normalizationRequired = false;
            Excel.Worksheet worksheet = null;
            Excel.Range rows = null;
            Excel.Range columns = null;
            Excel.Range usedRange = null;
            Excel.Range intersection = null;
            Excel.Areas areas = null;
            try
            {
                if (range == null)
                    return null;
                areas = range.Areas;
                if (areas == null || areas.Count != 1)
                {
                    LogHelper.Info("自动分组暂不支持不连续选区，已跳过整行整列范围收缩。");
                    return null;
                }

                worksheet = range.Worksheet;
                if (worksheet == null)
                    return DuplicateRangeForReturn(range);

                rows = worksheet.Rows;
                columns = worksheet.Columns;
                long selectedRows = GetDimensionCount(range.Rows, "选区行数", long.MaxValue);
                long selectedColumns = GetDimensionCount(range.Columns, "选区列数", long.MaxValue);
                long worksheetRows = GetDimensionCount(rows, "工作表行数", 0);
                long worksheetColumns = GetDimensionCount(columns, "工作表列数", 0);
                if (selectedRows <= 0 || selectedColumns <= 0 || worksheetRows <= 0 || worksheetColumns <= 0)
                {
                    LogHelper.Info("自动分组选区或工作表维度不可用，已按无有效选区处理。");
                    return null;
                }

                bool selectsWholeRows = selectedRows >= worksheetRows;
                bool selectsWholeColumns = selectedColumns >= worksheetColumns;
                normalizationRequired = selectsWholeRows || selectsWholeColumns;
                if (normalizationRequired)
                {
                    usedRange = worksheet.UsedRange;
                    var excelApp = GetExcelApp();
                    intersection = excelApp == null ? null : excelApp.Intersect(range, usedRange);
                    if (intersection == null)
                        return null;
                    range = intersection;
                }
                return DuplicateRangeForReturn(range);
            }
            catch (Exception ex)
            {
                LogHelper.Error("自动分组收缩整行整列选区失败：" + ex.Message, ex);
                return normalizationRequired ? null : DuplicateRangeForReturn(range);
            }
            finally
            {
                ReleaseComObject(intersection);
            }
        }

        private static Excel.Range DuplicateRangeForReturn(Excel.Range range)
        {
            if (range == null)
                return null;
            try
            {
                return range.Worksheet?.Range[range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing)];
            }
            catch (Exception ex)
            {
                LogHelper.Info("自动分组复制范围失败，按无有效范围处理: " + ex.Message);
                return null;
            }
        }

        private static bool CanModifyWorksheet(Excel.Worksheet worksheet, out string message)
        {
            message = string.Empty;
            if (worksheet == null)
            {
                message = "无法定位当前工作表";
                return false;
            }
            try
            {
                if (worksheet.ProtectContents)
                {
                    message = "当前工作表已保护，无法自动分组";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("自动分组读取工作表保护状态失败，已停止操作: " + ex.Message);
                message = "无法确认当前工作表保护状态，已停止自动分组操作。";
                return false;
            }
        }

        private static Excel.Workbook GetActiveWorkbook(Excel.Application app, string context)
        {
            try
            {
                return app?.ActiveWorkbook;
            }
            catch (Exception ex)
            {
                LogHelper.Info(context + "获取活动工作簿失败: " + ex.Message);
                return null;
            }
        }

        private static Excel.Worksheet GetActiveWorksheet(Excel.Application app, string context)
        {
            try
            {
                return app?.ActiveSheet as Excel.Worksheet;
            }
            catch (Exception ex)
            {
                LogHelper.Info(context + "获取活动工作表失败: " + ex.Message);
                return null;
            }
        }

        private static ExcelStateSnapshot CaptureExcelState(Excel.Application app)
        {
            var snapshot = new ExcelStateSnapshot();
            if (app == null)
                return snapshot;
            try
            {
                snapshot.ScreenUpdating = app.ScreenUpdating;
                snapshot.HasScreenUpdating = true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("自动分组读取 ScreenUpdating 失败: " + ex.Message);
            }
            try
            {
                snapshot.EnableEvents = app.EnableEvents;
                snapshot.HasEnableEvents = true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("自动分组读取 EnableEvents 失败: " + ex.Message);
            }
            try
            {
                snapshot.Calculation = app.Calculation;
                snapshot.HasCalculation = true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("自动分组读取 Calculation 失败: " + ex.Message);
            }
            return snapshot;
        }

        private static void SetExcelBatchState(Excel.Application app, string context)
        {
            if (app == null)
                return;
            TrySetExcelState(() => app.ScreenUpdating = false, context, "ScreenUpdating");
            TrySetExcelState(() => app.EnableEvents = false, context, "EnableEvents");
            TrySetExcelState(() => app.Calculation = XlCalculation.xlCalculationManual, context, "Calculation");
        }

        private static void RestoreExcelState(Excel.Application app, ExcelStateSnapshot state)
        {
            if (app == null)
                return;
            if (state == null)
                return;
            if (state.HasScreenUpdating)
                TrySetExcelState(() => app.ScreenUpdating = state.ScreenUpdating, "恢复自动分组", "ScreenUpdating");
            if (state.HasEnableEvents)
                TrySetExcelState(() => app.EnableEvents = state.EnableEvents, "恢复自动分组", "EnableEvents");
            if (state.HasCalculation)
                TrySetExcelState(() => app.Calculation = state.Calculation, "恢复自动分组", "Calculation");
        }

        private static void TrySetExcelState(Action action, string context, string stateName)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                LogHelper.Info(context + "设置" + stateName + "失败: " + ex.Message);
            }
        }

        private static void SetSummaryRowAbove(Excel.Worksheet worksheet)
        {
            Excel.Outline outline = null;
            outline = worksheet?.Outline;
            if (outline != null)
                outline.SummaryRow = XlSummaryRow.xlSummaryAbove;
        }

        private static Excel.Range GetWorksheetRow(Excel.Worksheet worksheet, int rowIndex)
        {
            return worksheet.Rows[rowIndex] as Excel.Range;
        }

        private static void WithInterior(Excel.Range range, Action<Excel.Interior> action)
        {
            Excel.Interior interior = null;
            interior = range.Interior;
            action(interior);
        }

        private static void ReleaseComObject(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject))
                return;
            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch (Exception ex)
            {
                LogHelper.Info("自动分组释放临时 COM 对象失败，已忽略: " + ex.Message);
            }
        }

        /// <summary>
        /// 自动分组只支持连续区域。
        /// </summary>
        private static string ValidateOutlineRange(Excel.Range range)
        {
            if (range == null)
                return "请先选择有效范围";
            Excel.Areas areas = null;
            areas = range.Areas;
            if (areas == null || areas.Count > 1)
                return "自动分组暂不支持不连续区域，请选择连续区域后再执行。";
            long rows = GetRowCount(range);
            long cells = GetCellCount(range);
            if (rows > MaxOutlineRows || cells > MaxOutlineCells)
                LogHelper.Info(string.Format("自动分组选区较大（{0:N0} 行、{1:N0} 单元格），将继续按顺序处理。", rows, cells));
            return string.Empty;
        }

        private static long GetRowCount(Excel.Range range)
        {
            try
            {
                return GetDimensionCount(range == null ? null : range.Rows, "行数", 0);
            }
            catch (Exception ex)
            {
                LogHelper.Error("自动分组统计行数失败: " + ex.Message, ex);
                return long.MaxValue;
            }
        }

        private static long GetDimensionCount(Excel.Range dimensionRange, string dimensionName, long fallback)
        {
            if (dimensionRange == null)
                return fallback;
            try
            {
                return ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info("自动分组统计" + dimensionName + "失败，按兜底值处理: " + ex.Message);
                return fallback;
            }
        }

        private static long ReadRangeCountWithFallback(Excel.Range range)
        {
            if (range == null)
                return 0;
            return ExcelRangeMetrics.GetCellCount(range);
        }

        private static int ToIntDimension(long count, string dimensionName)
        {
            if (count <= 0 || count > int.MaxValue)
                throw new InvalidOperationException(dimensionName + "超出可处理范围。");
            return (int)count;
        }

        private static bool ReadComBool(object value, bool defaultValue)
        {
            if (value == null)
                return defaultValue;
            if (value is bool)
                return (bool)value;

            try
            {
                string text = Convert.ToString(value);
                bool parsed;
                if (bool.TryParse(text, out parsed))
                    return parsed;
                int numeric;
                if (int.TryParse(text, out numeric))
                    return numeric != 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info(string.Format("自动分组读取布尔COM属性失败，使用默认值 {0}: {1}", defaultValue, ex.Message));
            }
            return defaultValue;
        }

        private static long GetCellCount(Excel.Range range)
        {
            try
            {
                if (range == null)
                    return 0;
                long count = ReadRangeCountWithFallback(range);
                if (count <= 0)
                {
                    LogHelper.Info(string.Format("自动分组统计单元格数量超出可处理范围，按超大范围处理: {0}", count));
                    return long.MaxValue;
                }
                return count;
            }
            catch (Exception ex)
            {
                LogHelper.Error("自动分组统计单元格数量失败: " + ex.Message, ex);
                return long.MaxValue;
            }
        }

        private static AutoOutlineConfig ParseConfig(Newtonsoft.Json.Linq.JToken payload)
        {
            try
            {
                var tok = payload["config"];
                if (tok != null && tok.Type != Newtonsoft.Json.Linq.JTokenType.Null)
                {
                    var config = tok.ToObject<AutoOutlineConfig>();
                    ApplyConfigDefaults(config, tok);
                    return NormalizeConfig(config);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("AutoOutline parse config payload failed, use saved config: " + ex.Message);
            }
            return LoadConfig();
        }

        private static AutoOutlineConfig LoadConfig()
        {
            string json = Settings.Default.AutoOutlineConfig ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    var token = Newtonsoft.Json.Linq.JToken.Parse(json);
                    var config = token.ToObject<AutoOutlineConfig>();
                    ApplyConfigDefaults(config, token);
                    return NormalizeConfig(config);
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("自动分组配置解析失败：" + ex.Message);
                }
            }
            return AutoOutlineConfig.Default();
        }

        private static void ApplyConfigDefaults(AutoOutlineConfig config, Newtonsoft.Json.Linq.JToken token)
        {
            if (config == null)
                return;
            if (token == null || (token["applyShading"] == null && token["ApplyShading"] == null))
                config.ApplyShading = true;
        }

        private static void SaveConfig(Newtonsoft.Json.Linq.JToken configToken)
        {
            if (configToken == null)
                return;
            var config = NormalizeConfig(configToken.ToObject<AutoOutlineConfig>());
            Settings.Default.AutoOutlineConfig = Newtonsoft.Json.JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.None);
            Settings.Default.Save();
        }

        private static AutoOutlineConfig NormalizeConfig(AutoOutlineConfig config)
        {
            var normalized = config ?? AutoOutlineConfig.Default();
            if (string.IsNullOrWhiteSpace(normalized.RecognitionMode))
                normalized.RecognitionMode = "auto";
            if (!string.Equals(normalized.RecognitionMode, "auto", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized.RecognitionMode, "singleSerial", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized.RecognitionMode, "multiSerial", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized.RecognitionMode, "serial", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized.RecognitionMode, "numericLength", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized.RecognitionMode, "hyphen", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized.RecognitionMode, "hyphenNumber", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized.RecognitionMode, "chinese", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(normalized.RecognitionMode, "dotted", StringComparison.OrdinalIgnoreCase))
                normalized.RecognitionMode = "auto";
            if (normalized.BasisColumnIndex < 1)
                normalized.BasisColumnIndex = 1;
            if (normalized.ExcludePrefixText == null)
                normalized.ExcludePrefixText = string.Empty;
            if (string.IsNullOrWhiteSpace(normalized.ApplyMode))
                normalized.ApplyMode = "rebuild";
            if (normalized.MaxTreeDepth < 1 || normalized.MaxTreeDepth > 8)
                normalized.MaxTreeDepth = AutoOutlineConfig.Default().MaxTreeDepth;
            return normalized;
        }

        private static System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JToken> RunOnExcelStaAsync(Func<Newtonsoft.Json.Linq.JToken> action)
        {
            if (action == null)
                throw new ArgumentNullException("action");
            var dispatcher = ExcelStaDispatcher.Instance;
            if (dispatcher.IsOnDispatcherThread)
                return System.Threading.Tasks.Task.FromResult(action());
            return dispatcher.InvokeAsync(action);
        }

        private static Excel.Application GetExcelApp()
        {
            try
            {
                if (ExcelStaHandler.Instance != null)
                {
                    var app = ExcelStaHandler.Instance.GetApplication();
                    if (app != null)
                        return app;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("通过 ExcelStaHandler 获取 Excel 失败：" + ex.Message);
            }

            return ExcelHandler.Instance?.xlApp;
        }

        public class RangeSelectionInfo
        {
            public string WorkbookName { get; set; }
            public string WorksheetName { get; set; }
            public string Address { get; set; }
            public int RowCount { get; set; }
            public int ColumnCount { get; set; }
        }

        public class ApplyOutlineResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int GroupCount { get; set; }

            public static ApplyOutlineResult Ok(string message, int groupCount)
            {
                return new ApplyOutlineResult { Success = true, Message = message, GroupCount = groupCount };
            }

            public static ApplyOutlineResult Fail(string message)
            {
                return new ApplyOutlineResult { Success = false, Message = message, GroupCount = 0 };
            }
        }
    }
}
