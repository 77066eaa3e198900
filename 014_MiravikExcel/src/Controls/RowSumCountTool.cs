/*
 * Writes a sum, average or count for each row or each column of a selected Excel range, either as
 * worksheet formulas or as computed numbers. SumCountRequest turns a JSON config into settings and
 * supplies both the formula text and the in-memory calculation. The row and column tools read the
 * range once through RangeValues and pick the output column or row from InsertPosition. They then
 * fill each output cell, an optional title cell and an optional total.
 */
using Miravik.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using _Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Controls
{
    /// <summary>
    /// 行/列汇总的参数（来自页面或 AI 的 JSON：range, insertPosition, decimalPlaces, useFormula,
    /// statType(sum/avg/count), includeTotal, splitFirst；布尔值可为 "true"/"false" 字符串）。
    /// </summary>
    internal sealed class SumCountRequest
    {
        public string Range { get; set; }
        public string InsertPosition { get; set; }
        public int DecimalPlaces { get; set; }
        public bool UseFormula { get; set; }
        public string StatType { get; set; }
        public bool IncludeTotal { get; set; }
        public bool SplitFirst { get; set; }

        /// <summary>
        /// Missing keys fall back to defaults: range null, insertPosition set to the caller's
        /// defaultPosition, two decimals, formulas on, statType sum, and both total and header
        /// split off. A null config is treated as empty.
        /// </summary>
        internal static SumCountRequest Parse(JObject config, string defaultPosition)
        {
            config = config ?? new JObject();
            int decimals;
            // Any value that is not an integer string, including a missing key or 2.5, gives 2.
            if (!int.TryParse(Convert.ToString(config["decimalPlaces"], CultureInfo.InvariantCulture), out decimals)) decimals = 2;
            // DecimalPlaces is clamped to 0..10, so 12 becomes 10 and -1 becomes 0; statType is
            // trimmed and lower-cased, so " AVG " matches avg.
            return new SumCountRequest
            {
                Range = config["range"]?.ToString(),
                InsertPosition = config["insertPosition"]?.ToString() ?? defaultPosition,
                DecimalPlaces = Math.Max(0, Math.Min(10, decimals)),
                UseFormula = ReadBool(config["useFormula"], true),
                StatType = (config["statType"]?.ToString() ?? "sum").Trim().ToLowerInvariant(),
                IncludeTotal = ReadBool(config["includeTotal"], false),
                SplitFirst = ReadBool(config["splitFirst"], false)
            };
        }

        /// <summary>
        /// Parses the token's text, so both JSON true and the string "true" in any case work;
        /// anything unparseable, such as "yes", returns the default.
        /// </summary>
        private static bool ReadBool(JToken token, bool defaultValue)
        {
            bool value;
            return token != null && bool.TryParse(token.ToString(), out value) ? value : defaultValue;
        }

        /// <summary>工作表函数名与表头文字。</summary>
        internal string FunctionName => StatType == "avg" ? "AVERAGE" : StatType == "count" ? "COUNT" : "SUM";
        /// <summary>
        /// Any statType other than avg or count, including an unknown one, is treated as sum for
        /// both the function name and the title.
        /// </summary>
        internal string Title => StatType == "avg" ? "平均值" : StatType == "count" ? "计数" : "合计";

        /// <summary>按统计类型计算一组单元格值（只计数值单元格）。</summary>
        internal object Compute(object[,] values, int r1, int c1, int r2, int c2)
        {
            double sum = 0;
            int count = 0;
            for (int r = r1; r <= r2; r++)
            {
                for (int c = c1; c <= c2; c++)
                {
                    object v = values[r, c];
                    // Only boxed numeric values are included; text, booleans and empty cells
                    // affect neither the sum nor the count.
                    if (v is double || v is int || v is decimal || v is long || v is float)
                    {
                        sum += Convert.ToDouble(v, CultureInfo.InvariantCulture);
                        count++;
                    }
                }
            }
            // Example with values 3, "x" and 4.5 and two decimals: count gives 2, avg gives 3.75
            // and sum gives 7.5. Count is returned unrounded, and avg over no numeric cells gives
            // 0.
            if (StatType == "count") return count;
            if (StatType == "avg") return count == 0 ? (object)0d : Math.Round(sum / count, DecimalPlaces);
            return Math.Round(sum, DecimalPlaces);
        }

        /// <summary>
        /// Example for address B2:D2 and two decimals: avg gives
        /// =ROUND(IFERROR(AVERAGE(B2:D2),0),2) and count gives =COUNT(B2:D2). IFERROR keeps an
        /// average over no numbers at 0, matching Compute.
        /// </summary>
        internal string Formula(string address)
        {
            string inner = FunctionName + "(" + address + ")";
            if (StatType == "avg") inner = "IFERROR(" + inner + ",0)";
            return StatType == "count" ? "=" + inner : "=ROUND(" + inner + "," + DecimalPlaces.ToString(CultureInfo.InvariantCulture) + ")";
        }
    }

    /// <summary>行/列汇总的结果（Success, Message）。</summary>
    internal sealed class SumCountResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// 行汇总：在区域右侧一列写出每行的合计/平均值/计数（公式或数值）。
    /// splitFirst 时首行为表头，写入统计名称；includeTotal 时在该列下方再写总计。
    /// </summary>
    internal static class RowSumCountTool
    {
        /// <summary>
        /// Every insertPosition other than the exact text left writes to the right of the range.
        /// </summary>
        private static SumCountRequest ParseSumConfig(JObject config) => SumCountRequest.Parse(config, "right");

        private static SumCountResult ExecuteRowSummary(SumCountRequest request, _Excel.Range range)
        {
            if (request == null || range == null) return new SumCountResult { Success = false, Message = "请先选择一个单元格范围" };
            _Excel.Worksheet ws = range.Worksheet;
            int top = range.Row, left = range.Column;
            int rows = range.Rows.Count, cols = range.Columns.Count;
            object[,] values = RangeValues(range, rows, cols);
            // Example: for B2:D5 the output goes to column E, or to column A with left; a range
            // starting in column A with left has no column to write into and is refused.
            int outCol = request.InsertPosition == "left" ? left - 1 : left + cols;
            if (outCol < 1) return new SumCountResult { Success = false, Message = "区域左侧没有可写入的列" };

            // With splitFirst, the first range row only receives the title and is left out of
            // every row result and of the total.
            int firstDataRow = request.SplitFirst ? 1 : 0;
            if (request.SplitFirst) ((_Excel.Range)ws.Cells[top, outCol]).Value2 = request.Title;
            for (int r = firstDataRow; r < rows; r++)
            {
                _Excel.Range cell = (_Excel.Range)ws.Cells[top + r, outCol];
                if (request.UseFormula)
                {
                    // Each formula refers to its row by relative address, such as B3:D3, so it
                    // recalculates when that row changes.
                    _Excel.Range rowRange = ws.Range[ws.Cells[top + r, left], ws.Cells[top + r, left + cols - 1]];
                    cell.Formula = request.Formula(rowRange.Address[false, false]);
                }
                else
                {
                    cell.Value2 = request.Compute(values, r, 0, r, cols - 1);
                }
            }
            if (request.IncludeTotal && rows > firstDataRow)
            {
                // The total sits directly under the last output cell. Example: B2:D5 with
                // splitFirst writes the title in E2, the row results in E3:E5 and the total in E6
                // over B3:D5.
                _Excel.Range total = (_Excel.Range)ws.Cells[top + rows, outCol];
                // The total covers the whole data block, so avg averages all numeric cells rather
                // than the row averages.
                _Excel.Range column = ws.Range[ws.Cells[top + firstDataRow, left], ws.Cells[top + rows - 1, left + cols - 1]];
                if (request.UseFormula) total.Formula = request.Formula(column.Address[false, false]);
                else total.Value2 = request.Compute(values, firstDataRow, 0, rows - 1, cols - 1);
            }
            return new SumCountResult { Success = true, Message = "执行成功" };
        }

        /// <summary>
        /// Copies Value2 into a 0-based rows by cols array. A multi-cell range gives a 2D array
        /// whose lower bounds are read rather than assumed, while a single cell gives a scalar that
        /// lands in [0,0].
        /// </summary>
        internal static object[,] RangeValues(_Excel.Range range, int rows, int cols)
        {
            object raw = range.Value2;
            var values = new object[rows, cols];
            if (raw is object[,] arr)
            {
                int rl = arr.GetLowerBound(0), cl = arr.GetLowerBound(1);
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        values[r, c] = arr[rl + r, cl + c];
            }
            else if (rows > 0 && cols > 0)
            {
                values[0, 0] = raw;
            }
            return values;
        }
    }

    /// <summary>
    /// 列汇总：在区域下方一行（tail）写出每列的合计/平均值/计数（公式或数值）。
    /// splitFirst 时首列为标签列，写入统计名称；includeTotal 时在该行右侧再写总计。
    /// </summary>
    internal static class ColSumCountTool
    {
        /// <summary>
        /// Only head or top, compared case-sensitively, writes above the range; anything else
        /// writes below it.
        /// </summary>
        private static SumCountRequest ParseSumConfig(JObject config) => SumCountRequest.Parse(config, "tail");

        private static SumCountResult ExecuteColumnSummary(SumCountRequest request, _Excel.Range range)
        {
            if (request == null || range == null) return new SumCountResult { Success = false, Message = "请先选择一个单元格范围" };
            _Excel.Worksheet ws = range.Worksheet;
            int top = range.Row, left = range.Column;
            int rows = range.Rows.Count, cols = range.Columns.Count;
            object[,] values = RowSumCountTool.RangeValues(range, rows, cols);
            // Example: for B2:D5 the output row is 6, or 1 with head; a range starting in row 1
            // with head is refused.
            int outRow = request.InsertPosition == "head" || request.InsertPosition == "top" ? top - 1 : top + rows;
            if (outRow < 1) return new SumCountResult { Success = false, Message = "区域上方没有可写入的行" };

            // With splitFirst, the first range column is a label column: it receives the title in
            // the output row and is left out of every result and of the total.
            int firstDataCol = request.SplitFirst ? 1 : 0;
            if (request.SplitFirst) ((_Excel.Range)ws.Cells[outRow, left]).Value2 = request.Title;
            for (int c = firstDataCol; c < cols; c++)
            {
                _Excel.Range cell = (_Excel.Range)ws.Cells[outRow, left + c];
                if (request.UseFormula)
                {
                    _Excel.Range colRange = ws.Range[ws.Cells[top, left + c], ws.Cells[top + rows - 1, left + c]];
                    cell.Formula = request.Formula(colRange.Address[false, false]);
                }
                else
                {
                    cell.Value2 = request.Compute(values, 0, c, rows - 1, c);
                }
            }
            if (request.IncludeTotal && cols > firstDataCol)
            {
                // The total goes one cell to the right of the last output cell and covers the
                // block minus the label column. For B2:D5 with splitFirst, that is E6 over C2:D5.
                _Excel.Range total = (_Excel.Range)ws.Cells[outRow, left + cols];
                _Excel.Range block = ws.Range[ws.Cells[top, left + firstDataCol], ws.Cells[top + rows - 1, left + cols - 1]];
                if (request.UseFormula) total.Formula = request.Formula(block.Address[false, false]);
                else total.Value2 = request.Compute(values, 0, firstDataCol, rows - 1, cols - 1);
            }
            return new SumCountResult { Success = true, Message = "执行成功" };
        }
    }
}
