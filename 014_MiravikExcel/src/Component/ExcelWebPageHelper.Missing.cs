/*
 * Adapters between web-page actions and the workbook: batch-row commands forward to the existing
 * delete, load-settings and save-settings methods, and comment settings are loaded from user
 * settings with a fallback to defaults. Linked formulas are turned into plain values, and the
 * same-value focus, arithmetic and text extract/filter requests are passed to the tools that do
 * the work. Tool messages are wrapped into success/message tokens for the page.
 */
using System;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Excel.Controls;
using Miravik.Mix;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Component
{
    public partial class ExcelWebPageHelper
    {
        /// <summary>COM 可选参数的缺省值</summary>
        private static readonly object missing = Type.Missing;

        #region 批量添加行（RowAdder）

        /// <summary>清除命令：与 DeleteRows 相同</summary>
        private static Task<JToken> HandleClear(JToken payload, WebViewUserControl form)
        {
            return DeleteRows(form, payload);
        }

        /// <summary>加载设置命令：与 LoadSettings 相同</summary>
        private static Task<JToken> HandleLoadSettings(JToken payload, WebViewUserControl form)
        {
            return LoadSettings(form, payload);
        }

        /// <summary>保存设置命令：与 SaveSettings 相同</summary>
        private static Task<JToken> HandleSaveSettings(JToken payload, WebViewUserControl form)
        {
            return SaveSettings(form, payload);
        }

        #endregion

        #region 批注配置

        /// <summary>
        /// 读取批注工具配置：已保存的 CommentConfig（JSON），为空或无法解析时用默认配置。
        /// </summary>
        private static object LoadCommentConfig()
        {
            // An empty or missing setting and one that does not parse as JSON both lead to the
            // default settings, so callers always get a usable object.
            string configJson = Miravik.Excel.Properties.Settings.Default.CommentConfig ?? "";
            if (string.IsNullOrEmpty(configJson))
            {
                return GetDefaultCommentSettings();
            }
            try
            {
                return JToken.Parse(configJson);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"JSON配置解析失败: {ex.Message}", ex);
                return GetDefaultCommentSettings();
            }
        }

        #endregion

        #region 链接转数值

        /// <summary>
        /// 把区域内的链接公式转为数值：引用其他工作簿（含 [ ]）的公式为链接；includeInternalFormulas 时
        /// 引用其他工作表（含 !）的公式也算链接。keepFormula 为 false 时其余公式也一并转为数值。
        /// </summary>
        /// <returns>转换的公式数量</returns>
        private static int ProcessFormulaRange(Range range, bool keepFormula, bool includeInternalFormulas)
        {
            if (range == null) return 0;
            int count = 0;
            // Every area of a multi-area range is scanned cell by cell.
            foreach (Range area in range.Areas)
            {
                int rows = area.Rows.Count, columns = area.Columns.Count;
                for (int r = 1; r <= rows; r++)
                {
                    for (int c = 1; c <= columns; c++)
                    {
                        Range cell = (Range)area.Cells[r, c];
                        string formula = Convert.ToString(cell.Formula);
                        // Constants and empty cells are skipped; only text starting with "="
                        // counts as a formula.
                        if (string.IsNullOrEmpty(formula) || !formula.StartsWith("=")) continue;

                        // The test is a plain character search. "=[Book2.xlsx]Sheet1!A1" is a link
                        // in every mode; "=Sheet2!A1" is a link only when includeInternalFormulas
                        // is true; "=SUM(A1:A3)" is never a link.
                        bool isLink = formula.IndexOf('[') >= 0
                            || (includeInternalFormulas && formula.IndexOf('!') >= 0);
                        // With keepFormula true only links are converted; with keepFormula false
                        // every formula is converted.
                        if (!isLink && keepFormula) continue;

                        // Writing the current value back over the cell replaces the formula with
                        // its last calculated result.
                        cell.Value2 = cell.Value2;
                        count++;
                    }
                }
            }
            return count;
        }

        #endregion

        #region 相同值聚焦 / 加减乘除 / 文本提取及过滤

        /// <summary>相同值聚焦：按页面参数调用 RFunction.FocusSameValueExecute</summary>
        private static Task<JToken> HandleFocusSameValueHighlight(JObject payload)
        {
            // Defaults for missing fields: mode "mark", colour #90EE90, do mark when nothing is
            // found, ignore spaces.
            payload = payload ?? new JObject();
            string message = RFunction.FocusSameValueExecute(
                payload.Value<string>("operationMode") ?? "mark",
                payload.Value<string>("highlightColor") ?? "#90EE90",
                ReadBool(payload, "noMarkWhenNotFound", false),
                ReadBool(payload, "ignoreSpaces", true),
                payload.Value<string>("targetCellAddress"));
            return Task.FromResult(ResultToken(message));
        }

        /// <summary>加减乘除：页面的操作（PerformCalculation、Save/LoadCalculatorSettings）交给数值运算工具</summary>
        private static Task<JToken> HandleAddSubMultDivisionCalculate(string action, JObject payload)
        {
            // The calculator handler is an instance method, so a fresh helper instance is created
            // for each request.
            return new ExcelWebPageHelper().ProcessNumberCalculatorActionAsync(action, payload ?? new JObject(), null);
        }

        /// <summary>文本提取及过滤：mode 为 filter 时过滤，否则提取</summary>
        private static Task<JToken> HandleTextExtractOrFilter(JObject payload)
        {
            payload = payload ?? new JObject();
            // The options array is passed on as compact JSON text. When it is missing or not an
            // array, "[]" is sent.
            string options = (payload["options"] as JArray ?? new JArray()).ToString(Newtonsoft.Json.Formatting.None);
            bool caseSensitive = ReadBool(payload, "caseSensitive", false);
            bool keepSpaces = ReadBool(payload, "keepSpaces", true);
            string source = payload.Value<string>("sourceRangeAddress");
            string target = payload.Value<string>("targetTopLeftAddress");
            // Only "filter" (any case) selects filtering; a missing mode or any other value runs
            // extraction.
            string message = string.Equals(payload.Value<string>("mode"), "filter", StringComparison.OrdinalIgnoreCase)
                ? RFunction.TextFilterExecute(options, caseSensitive, keepSpaces, source, target)
                : RFunction.TextExtractExecute(options, caseSensitive, keepSpaces, source, target);
            return Task.FromResult(ResultToken(message));
        }

        private static JToken ResultToken(string message)
        {
            // The tools report success only through this exact message text; any other message
            // becomes success false, with the message passed on to the page.
            bool success = message == "执行成功";
            return JToken.FromObject(new { success, message });
        }

        #endregion
    }
}
