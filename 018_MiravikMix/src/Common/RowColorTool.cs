/*
 * Colors a sheet area in alternating bands of rows or columns, using a JSON config that comes from
 * a web task pane or from a direct call. The pane handler and both public entry points all go
 * through SpacedColor.Apply. Apply parses the config, resolves the target range and widens it to
 * the bounding rectangle of its used visible areas. It then snapshots that rectangle into a shared
 * undo transaction and paints each line. Every outcome, failure included, comes back as a message
 * string, and callers read success from its prefix.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix.Controls;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 行间隔颜色：按 configJson 给区域各行交替填充两种颜色。
    /// configJson：{ colors: { primary, secondary }（#RRGGBB）, intervals: { primary, secondary }（各连续几行）, styleOptions: ["withBorder"] }。
    /// </summary>
    public static class RowColorTool
    {
        /// <summary>行间隔颜色任务窗格（页面 ExcelHtml\RowColorTool.html，消息 ApplyRowColors { config, rangeAddress }）。</summary>
        public static UserControl GetRowColorTool()
        {
            // The page posts its messages to this handler; any action other than ApplyRowColors is
            // answered with success false and nothing changes.
            var uc = new WebViewUserControl(MiravikInfo.GetLocalUrl("ExcelHtml/RowColorTool.html"));
            uc.RegisterHandler((action, payload, id) =>
            {
                if (action != "ApplyRowColors")
                    return Task.FromResult<JToken>(JToken.FromObject(new { success = false, message = "未知操作: " + action }));
                // The config object is re-serialized to compact JSON because Apply takes a string.
                // A missing config becomes "{}", so every default applies, and a missing
                // rangeAddress means the current selection.
                string message = ApplyRowColorsForAi(payload?["config"]?.ToString(Newtonsoft.Json.Formatting.None) ?? "{}",
                    payload?["rangeAddress"]?.ToString());
                // Success is inferred from the message starting with 执行成功, so the success text
                // built in Apply must keep that prefix.
                return Task.FromResult<JToken>(JToken.FromObject(new { success = message.StartsWith("执行成功"), message }));
            });
            return uc;
        }

        /// <summary>给 rangeAddress（为空时取选区）的行交替着色，返回结果说明。</summary>
        public static string ApplyRowColorsForAi(string configJson, string rangeAddress)
        {
            return SpacedColor.Apply(configJson, rangeAddress, true);
        }
    }

    /// <summary>
    /// 列间隔颜色：与 RowColorTool 相同的配置，按列交替着色。
    /// </summary>
    public static class ColumnColorTool
    {
        public static string ApplyColumnColorsForAi(string configJson, string rangeAddress)
        {
            return SpacedColor.Apply(configJson, rangeAddress, false);
        }
    }

    /// <summary>
    /// Shared worker for row and column banding; byRow decides whether the loop walks the
    /// rectangle's rows or its columns.
    /// </summary>
    internal static class SpacedColor
    {
        /// <summary>
        /// Cell limit handed to ExcelCommon.UsedVisibleRange.
        /// </summary>
        private const long MaxCells = 1000000L;

        internal static string Apply(string configJson, string rangeAddress, bool byRow)
        {
            string what = byRow ? "行隔色" : "列隔色";
            JObject config;
            try
            {
                // A blank config becomes an empty object, so every setting takes its default;
                // malformed JSON returns an error before Excel is touched.
                config = string.IsNullOrWhiteSpace(configJson) ? new JObject() : JObject.Parse(configJson);
            }
            catch (Exception ex)
            {
                return "配置格式错误：" + ex.Message;
            }

            int primaryColor = ToExcelColor(config["colors"]?["primary"]?.ToString(), "#E7F3FF");
            int secondaryColor = ToExcelColor(config["colors"]?["secondary"]?.ToString(), "#FFFFFF");
            // Band lengths below 1, including 0 and negatives, are raised to 1, so the cycle used
            // in the modulo below is never zero.
            int primaryCount = Math.Max(1, config["intervals"]?["primary"]?.Value<int?>() ?? 1);
            int secondaryCount = Math.Max(1, config["intervals"]?["secondary"]?.Value<int?>() ?? 1);
            // Borders are drawn only when styleOptions is an array containing the exact string
            // withBorder.
            bool withBorder = config["styleOptions"] is JArray options && options.Any(o => o.ToString() == "withBorder");

            Excel.Application app = ExcelHelper.Application;
            if (app == null) return "Excel应用程序未初始化";

            Excel.Range target;
            try
            {
                // An explicit address is resolved on the active sheet; a bad address makes Range
                // throw and is reported as invalid.
                target = string.IsNullOrWhiteSpace(rangeAddress)
                    ? app.Selection as Excel.Range
                    : ((Excel.Worksheet)app.ActiveSheet).Range[rangeAddress];
            }
            catch (Exception)
            {
                return "区域地址无效：" + rangeAddress;
            }
            // The selection can be a non-range object such as a shape, in which case the cast
            // yields null.
            if (target == null) return "请先选择一个单元格范围";

            Excel.Range used = ExcelCommon.UsedVisibleRange(target, MaxCells);
            if (used == null) return "当前选区没有可处理的已用可见单元格";
            Excel.Range block = used.Areas[1];
            // 以已用区域的外接矩形着色（隐藏行/列也参与间隔计数，保持间隔规律）
            Excel.Worksheet sheet = block.Worksheet;
            // The bounds start at extremes so the first area sets them. For example, areas B2:C4
            // and E6:F7 give rows 2 to 7 and columns 2 to 6, which is rectangle B2:F7.
            int firstRow = int.MaxValue, firstCol = int.MaxValue, lastRow = 0, lastCol = 0;
            foreach (Excel.Range area in used.Areas)
            {
                firstRow = Math.Min(firstRow, area.Row);
                firstCol = Math.Min(firstCol, area.Column);
                lastRow = Math.Max(lastRow, area.Row + area.Rows.Count - 1);
                lastCol = Math.Max(lastCol, area.Column + area.Columns.Count - 1);
            }
            Excel.Range rect = sheet.Range[sheet.Cells[firstRow, firstCol], sheet.Cells[lastRow, lastCol]];

            // Begin(null) opens a transaction under the shared product key. The whole rectangle is
            // snapshotted before the first color is written, so undo can put it back.
            string token = UnDoManager.Begin(null);
            try
            {
                UnDoManager.SnapshotRange(token, sheet.Name, rect);
                int count = byRow ? lastRow - firstRow + 1 : lastCol - firstCol + 1;
                int cycle = primaryCount + secondaryCount;
                for (int i = 0; i < count; i++)
                {
                    Excel.Range line = byRow
                        ? sheet.Range[sheet.Cells[firstRow + i, firstCol], sheet.Cells[firstRow + i, lastCol]]
                        : sheet.Range[sheet.Cells[firstRow, firstCol + i], sheet.Cells[lastRow, firstCol + i]];
                    line.Interior.Color = i % cycle < primaryCount ? primaryColor : secondaryColor;
                }
                if (withBorder)
                {
                    rect.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                    rect.Borders.Weight = Excel.XlBorderWeight.xlThin;
                }
                UnDoManager.Commit(token, "撤销 " + what + " 操作");
                // Address[false, false] gives a relative address such as B2:F7.
                return "执行成功，已为 " + rect.Address[false, false] + " 应用" + what;
            }
            catch (Exception ex)
            {
                // Commit rather than Abort on failure, so lines already colored before the
                // exception stay undoable as one entry.
                UnDoManager.Commit(token, "撤销 " + what + " 操作");
                LogHelper.Error(what + "失败: " + ex.Message, ex);
                return what + "失败：" + ex.Message;
            }
        }

        /// <summary>#RRGGBB → Excel 颜色值（R + G×256 + B×65536）。</summary>
        private static int ToExcelColor(string html, string fallback)
        {
            Color color;
            try
            {
                color = ColorTranslator.FromHtml(string.IsNullOrWhiteSpace(html) ? fallback : html);
            }
            catch (Exception)
            {
                // Any parse failure of the supplied string falls back to the hard-coded default.
                color = ColorTranslator.FromHtml(fallback);
            }
            // Excel stores red in the low byte: #FF0000 gives 255 and #0000FF gives 255 × 65536 =
            // 16711680.
            return color.R + color.G * 256 + color.B * 65536;
        }
    }
}
