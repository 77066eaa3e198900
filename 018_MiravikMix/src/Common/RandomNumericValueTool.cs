/*
 * Hosts a local web page in a task pane and answers its "Generate" message by filling the current
 * Excel selection with random numbers. Each reply is a z built from a bool and a message.
 * Exceptions are caught and sent back as the message instead of reaching the page. Fill writes
 * each area of the selection as one array, inside an UnDoManager token opened before the first
 * write and committed at the end.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix.Controls;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// “生成随机数值”任务窗格（本地页面 Resources\html\RandomNumericValue.html）。
    /// 消息 Generate { min, max, decimals }：给选区每个单元格写入 [min, max] 之间的随机数（保留 decimals 位小数）。
    /// </summary>
    public static class RandomNumericValueTool
    {
        private static readonly Random Random = new Random();

        public static UserControl GetRandomNumericValue()
        {
            var uc = new WebViewUserControl(MiravikInfo.GetLocalUrl("Resources/html/RandomNumericValue.html"));
            uc.RegisterHandler((action, payload, id) =>
            {
                // Any other action gets a failure reply that names it.
                if (action != "Generate")
                    return Task.FromResult<JToken>(JToken.FromObject(new z<bool, string>(false, "未知操作: " + action)));
                try
                {
                    // Missing values default to min 0, max 100 and 0 decimals. Decimals are
                    // clamped to 0–10.
                    double min = payload?["min"]?.Value<double?>() ?? 0;
                    double max = payload?["max"]?.Value<double?>() ?? 100;
                    int decimals = Math.Max(0, Math.Min(10, payload?["decimals"]?.Value<int?>() ?? 0));
                    int count = Fill(min, max, decimals);
                    return Task.FromResult<JToken>(JToken.FromObject(new z<bool, string>(true, "已生成 " + count + " 个随机数值")));
                }
                catch (Exception ex)
                {
                    return Task.FromResult<JToken>(JToken.FromObject(new z<bool, string>(false, ex.Message)));
                }
            });
            return uc;
        }

        private static int Fill(double min, double max, int decimals)
        {
            if (max < min) throw new ArgumentException("最大值不能小于最小值");
            var app = ExcelHelper.Application ?? throw new InvalidOperationException("未找到Excel应用程序");
            var selection = app.Selection as Excel.Range ?? throw new InvalidOperationException("请先选择一个单元格范围");
            // Selections of more than a million cells are refused before anything is written.
            if (Convert.ToInt64(selection.CountLarge) > 1000000L) throw new InvalidOperationException("目标区域过大，请缩小选区");

            string token = UnDoManager.Begin(null);
            int total = 0;
            try
            {
                foreach (Excel.Range area in selection.Areas)
                {
                    // Each area is snapshotted before it is overwritten. The areas of a multi-area
                    // selection are handled one at a time.
                    UnDoManager.SnapshotRange(token, area.Worksheet.Name, area);
                    int rows = area.Rows.Count, cols = area.Columns.Count;
                    var values = new object[rows, cols];
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < cols; c++)
                            values[r, c] = Math.Round(min + Random.NextDouble() * (max - min), decimals, MidpointRounding.AwayFromZero);
                    // A single cell gets a scalar value rather than a 1×1 array.
                    if (rows == 1 && cols == 1) area.Value2 = values[0, 0];
                    else area.Value2 = values;
                    total += rows * cols;
                }
            }
            finally
            {
                // Committed in finally, so the snapshots taken for areas already written are still
                // committed when a later area throws.
                UnDoManager.Commit(token, "撤销 生成随机数值 操作");
            }
            return total;
        }
    }
}
