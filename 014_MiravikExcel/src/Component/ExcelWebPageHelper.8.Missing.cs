/*
 * Opens the table-clean, rounding and merge-sheets pages as web panes and routes each page action
 * to the static method whose TagHelp attribute has the same PostAction. The shared form field
 * points at the pane that sent the latest message, so handlers can push replies back to it. The
 * file also stores the last rounding settings in user settings and runs table cleaning over the
 * current sheet, the active workbook or every open workbook.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Interop.Excel;
using Miravik.Excel.Properties;

namespace Miravik.Excel.Component
{
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// 当前打开的 [TagHelp] 页面（合并工作表plus、四舍五入、表格清洗）；处理方法通过它向页面推送消息
        /// </summary>
        private static WebViewUserControl form;

        /// <summary>四舍五入的默认设置（已保存的设置覆盖在其上）</summary>
        private static readonly object p = new
        {
            processingType = "round",
            decimalPlaces = 2,
            includeFormula = true
        };

        #region 页面

        /// <summary>表格清洗</summary>
        public static UserControl TableStyleClear()
        {
            return CreateTagHelpPage("TableStyleClear.html");
        }

        /// <summary>四舍五入</summary>
        public static UserControl RoundingUserControl()
        {
            return CreateTagHelpPage("Rounding.html");
        }

        /// <summary>合并工作表plus</summary>
        public static UserControl MergeTablePlusUserControl()
        {
            return CreateTagHelpPage("MergeTablePlus.html");
        }

        /// <summary>
        /// 打开 ExcelHtml 下的页面，页面动作交给 PostAction 与之相同的 [TagHelp] 处理方法
        /// </summary>
        private static UserControl CreateTagHelpPage(string page)
        {
            var url = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", page)).AbsoluteUri;
            var uc = new WebViewUserControl(url);
            form = uc;
            uc.RegisterHandler(async (action, payload, id) =>
            {
                // Reassigned on each message so that, with several panes open, the handler replies
                // to the pane that actually sent the action.
                form = uc;
                // Public and non-public static methods are searched, and the first one whose
                // TagHelp PostAction equals the action wins. Duplicate PostAction values would
                // leave the later method unreachable.
                var handler = typeof(ExcelWebPageHelper)
                    .GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                    .FirstOrDefault(m => m.GetCustomAttributes<TagHelpAttribute>().Any(t => t.PostAction == action));
                if (handler == null)
                {
                    return JToken.FromObject(new { success = false, message = $"未知的操作请求: {action}" });
                }
                // The handler must take (string, JObject, string) and return Task<JToken>; a
                // different signature fails when it is invoked or cast. A null payload is replaced
                // by an empty JObject.
                return await (Task<JToken>)handler.Invoke(null, new object[] { action, payload ?? new JObject(), id });
            });
            return uc;
        }

        #endregion

        #region 数字处理

        [TagHelp(PostAction = "CancelProcessing", ChinaName = "取消处理", Channel = WebChannel.Excel)]
        private static Task<JToken> CancelProcessing(string action, JObject payload, string id)
        {
            // Cancelling goes through the same number-processing entry point, which tells the
            // request apart by its action name.
            return ProcessNumbersAsync(action, payload, id);
        }

        /// <summary>
        /// 记下本次处理所用的设置（类型、小数位、是否含公式），下次加载配置时回填
        /// </summary>
        private static void UpdateProcessingFeedback(string processingType, int decimalPlaces, bool includeFormula)
        {
            try
            {
                // The three values are saved together as one JSON string in the
                // btnRoundingIncludeFormula setting.
                Settings.Default.btnRoundingIncludeFormula = JsonConvert.SerializeObject(new
                {
                    processingType,
                    decimalPlaces,
                    includeFormula
                });
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                // A failed save is only logged, so the processing result reported to the page is
                // not affected.
                LogHelper.Error("保存 btnRoundingIncludeFormula 失败: " + ex.Message, ex);
            }
        }

        #endregion

        #region 表格清洗

        /// <summary>是否至少选了一项清理</summary>
        private static bool HasStyleClearOperation(StyleClearOptions options)
        {
            return options != null && (options.RemoveFormulas || options.RemoveComments || options.RemoveRangeColor
                || options.RemoveTextColor || options.RemoveFormatting || options.TextToNumber || options.RemoveEnter);
        }

        /// <summary>
        /// 按范围清洗：current = 当前工作表，workbook = 当前工作簿所有工作表，all = 所有打开工作簿的工作表
        /// </summary>
        private static StyleClearResult ExecuteStyleClear(string rangeType, StyleClearOptions options)
        {
            var result = new StyleClearResult();
            try
            {
                var app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    result.Message = "Excel应用程序未初始化";
                    return result;
                }

                var sheets = new System.Collections.Generic.List<Worksheet>();
                // A null or unknown range type falls back to the current sheet. Matching ignores
                // case, so "Workbook" and "allWorkbooks" both work.
                switch ((rangeType ?? "current").ToLowerInvariant())
                {
                    case "workbook":
                    case "currentworkbook":
                        // Only real worksheets are collected; chart sheets in Worksheets are
                        // skipped by the type check.
                        foreach (var sheet in app.ActiveWorkbook.Worksheets)
                            if (sheet is Worksheet ws) sheets.Add(ws);
                        break;
                    case "all":
                    case "allworkbooks":
                        foreach (Workbook wb in app.Workbooks)
                            foreach (var sheet in wb.Worksheets)
                                if (sheet is Worksheet ws) sheets.Add(ws);
                        break;
                    default:
                        if (app.ActiveSheet is Worksheet active) sheets.Add(active);
                        break;
                }

                foreach (var ws in sheets)
                {
                    // Protected sheets are skipped and not counted in ProcessedSheets.
                    if (ws.ProtectContents)
                    {
                        LogHelper.Info($"工作表 {ws.Name} 受保护，跳过表格清洗");
                        continue;
                    }
                    // ProcessWorksheet also receives result, so it can add to the result beyond
                    // the cell count it returns.
                    result.ProcessedCells += ProcessWorksheet(ws, options, result);
                    result.ProcessedSheets++;
                }

                // Success is true even when no sheet was processed; only the message tells the
                // page that nothing was cleaned.
                result.Success = true;
                result.Message = result.ProcessedSheets > 0
                    ? $"清理完成，共处理 {result.ProcessedSheets} 个工作表"
                    : "没有可清理的工作表";
            }
            catch (Exception ex)
            {
                // Any failure, including a missing active workbook, ends the run with Success
                // false and the exception message. Sheets cleaned earlier keep their changes.
                LogHelper.Error($"表格清洗失败: {ex.Message}", ex);
                result.Success = false;
                result.Message = ex.Message;
            }
            return result;
        }

        #endregion
    }
}
