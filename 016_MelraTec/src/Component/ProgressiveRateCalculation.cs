/*
 * Computes a progressive fee: the base, in 万元, is cut into consecutive brackets, each slice is
 * charged at its bracket's percentage rate, and the amounts are summed. Rate tables are read from
 * a JSON seed file beside the application whenever they are needed. FindTable picks a table by
 * code, and CheckBrackets sorts and validates its brackets before Calculate walks them. The pane's
 * Load returns the table and help text, and Calculate uses the table named in the request or the
 * pane's own. Ribbon control ids carry the table code after a known prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
    /// <summary>
    /// 累进费率计算：计费基数（万元）按费率表逐档计费，各档金额 = 落在该档的基数 × 费率（%），累加得收费额。
    /// 费率表取自 Resources\data\ProgressiveRateSeed.json：
    /// {tables:[{code, profession, tableNo, name, basis, baseName, defaultBaseUnit, defaultResultUnit, defaultDecimals,
    /// brackets:[{lowerBound, upperBound, rangeText, rate, exampleBase, exampleFormula, exampleResult}]}]}（分档边界以万元计）。
    /// </summary>
    public static class ProgressiveRateCalculation
    {
        public const string ButtonId = "btnProgressiveRateCalculation";
        public const string DefaultTitle = "累进费率计算";
        private const string HtmlName = "ProgressiveRateCalculation.html";
        private const string SeedFileName = "ProgressiveRateSeed.json";
        private static readonly string[] ControlIdPrefixes = { ButtonId + "_", "btnProgressiveRate_" };

        /// <summary>
        /// Resolved against the application base directory, not the current working directory.
        /// </summary>
        internal static string SeedPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "data", SeedFileName);

        /// <summary>
        /// 功能区按钮 id 对应的费率表代码：btnProgressiveRateCalculation_{代码}（或 btnProgressiveRate_{代码}）；
        /// 其他 id 为空，窗格打开第一张表。
        /// </summary>
        public static string GetTableCode(string controlId)
        {
            if (string.IsNullOrWhiteSpace(controlId)) return string.Empty;
            foreach (var prefix in ControlIdPrefixes)
            {
                // The code is whatever follows a matching prefix, compared case-insensitively;
                // e.g. btnProgressiveRate_A1 gives A1.
                if (controlId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return controlId.Substring(prefix.Length);
            }
            return string.Empty;
        }

        /// <summary>窗口标题：费率表名称；没有数据或找不到表时为“累进费率计算”。</summary>
        public static string GetWindowTitle(string controlId)
        {
            // Any failure, including a missing or malformed seed file, falls back to the default
            // title so the window can still open.
            try
            {
                var detail = FindTable(LoadSeed(), GetTableCode(controlId));
                return string.IsNullOrWhiteSpace(detail?.Table?.Name) ? DefaultTitle : detail.Table.Name;
            }
            catch (Exception)
            {
                return DefaultTitle;
            }
        }

        public static UserControl CreateTaskPane(string tableCode)
        {
            return CostCalculatorPane.Create(HtmlName, "ProgressiveRate", ButtonId, DefaultTitle, (name, payload) =>
            {
                switch (name)
                {
                    case "Load":
                        var detail = RequireTable(tableCode);
                        return CostCalculatorPane.Handled(new ProgressiveRateStartup
                        {
                            Title = detail.Table.Name,
                            Table = detail.Table,
                            Brackets = detail.Brackets,
                            HelpItems = new[]
                            {
                                "依据：" + detail.Table.Basis,
                                "计费基数按分档累进计算：各档金额 = 落在该档内的基数 × 该档费率，各档相加。"
                            }
                        });
                    case "Calculate":
                        // A tableCode in the request overrides the one the pane was opened with; a
                        // blank one means the pane's own code is used.
                        var table = RequireTable(string.IsNullOrWhiteSpace((string)payload?["tableCode"]) ? tableCode : (string)payload["tableCode"]);
                        return CostCalculatorPane.Handled(Calculate(table,
                            CostCalculatorPane.ReadDouble(payload, "baseValue", double.NaN),
                            (string)payload?["baseUnit"] ?? table.Table.DefaultBaseUnit,
                            (string)payload?["resultUnit"] ?? table.Table.DefaultResultUnit,
                            CostCalculatorPane.ReadDecimals(payload, table.Table.DefaultDecimals)));
                    default:
                        return CostCalculatorPane.NotHandled();
                }
            });
        }

        /// <summary>
        /// 逐档累进计费。分档须从 0 起首尾相接，只有最后一档可不设上限；基数单位、结果单位为“元”或“万元”。
        /// </summary>
        internal static ProgressiveRateResult Calculate(ProgressiveRateTableDetail detail, double baseValue, string baseUnit, string resultUnit, int decimals)
        {
            if (double.IsNaN(baseValue)) throw new ArgumentException("请填写计费基数。");
            if (double.IsInfinity(baseValue) || baseValue < 0) throw new ArgumentException("计费基数不能为负数。");
            var brackets = CheckBrackets(detail);
            baseUnit = NormalizeUnit(baseUnit);
            resultUnit = NormalizeUnit(resultUnit);
            decimals = Math.Max(0, Math.Min(6, decimals));
            // Bracket bounds are in 万元, so a base given in 元 is divided by 10000 first.
            double baseWan = baseUnit == "元" ? baseValue / 10000d : baseValue;

            var steps = new List<ProgressiveRateStep>();
            double total = 0;
            string hit = string.Empty;
            foreach (var bracket in brackets)
            {
                // The brackets are sorted, so once the base does not exceed a bracket's lower
                // bound, no later bracket can receive any of it.
                if (baseWan <= bracket.LowerBound) break;
                double upper = bracket.UpperBound ?? double.PositiveInfinity;
                // Worked example: brackets 0–100 at 1% and 100 upward at 0.5%; a base of 150 gives
                // 100 × 1% = 1 plus 50 × 0.5% = 0.25, for a total of 1.25 万元.
                double segment = Math.Min(baseWan, upper) - bracket.LowerBound;
                double amount = segment * bracket.Rate / 100d;
                total += amount;
                // hit ends as the bracket that contains the base; a base exactly on an upper bound
                // belongs to the lower bracket, and a base of 0 leaves hit empty with no steps.
                if (baseWan <= upper) hit = RangeText(bracket);
                steps.Add(new ProgressiveRateStep
                {
                    SortNo = steps.Count + 1,
                    RangeText = RangeText(bracket),
                    Rate = bracket.Rate,
                    SegmentBase = segment,
                    SegmentAmount = amount,
                    AccumulatedAmount = total,
                    Formula = FormatNumber(segment) + " × " + FormatNumber(bracket.Rate) + "% = " + FormatNumber(amount)
                });
            }

            // total is in 万元; a result in 元 multiplies it by 10000.
            double result = resultUnit == "元" ? total * 10000d : total;
            return new ProgressiveRateResult
            {
                Table = detail.Table,
                BaseValue = baseValue,
                BaseUnit = baseUnit,
                BaseValueWan = baseWan,
                ResultUnit = resultUnit,
                Decimals = decimals,
                ResultValue = result,
                ResultText = CostCalculatorPane.Format(result, decimals) + " " + resultUnit,
                HitRangeText = hit,
                Steps = steps
            };
        }

        internal static List<ProgressiveRateBracket> CheckBrackets(ProgressiveRateTableDetail detail)
        {
            // Sorted by lower bound first, so the seed may list brackets in any order.
            var brackets = (detail?.Brackets ?? new List<ProgressiveRateBracket>()).OrderBy(x => x.LowerBound).ToList();
            if (brackets.Count == 0) throw new InvalidOperationException("费率表尚未配置分档。");
            double expected = 0;
            for (int i = 0; i < brackets.Count; i++)
            {
                var b = brackets[i];
                bool last = i == brackets.Count - 1;
                // Each lower bound must equal the previous upper bound within 0.000001, starting
                // at 0, and only the last bracket may be open-ended; e.g. 0–100 then 100 upward
                // passes, while 0–100 then 120–200 fails.
                if (Math.Abs(b.LowerBound - expected) > 0.000001 || b.Rate < 0
                    || (b.UpperBound.HasValue && b.UpperBound.Value <= b.LowerBound)
                    || (!b.UpperBound.HasValue && !last))
                    throw new InvalidOperationException("费率分档存在空缺、重叠或异常，请核实费率表。");
                // After an open last bracket, expected becomes infinity, but the loop ends there
                // anyway.
                expected = b.UpperBound ?? double.PositiveInfinity;
            }
            return brackets;
        }

        internal static JObject LoadSeed()
        {
            // The seed is re-read and parsed on every call, so edits to the file take effect on
            // the next calculation.
            if (!File.Exists(SeedPath)) throw new FileNotFoundException("未找到累进费率表数据文件", SeedPath);
            return JObject.Parse(File.ReadAllText(SeedPath));
        }

        /// <summary>按代码找费率表（代码为空时取第一张）；找不到返回 null。</summary>
        internal static ProgressiveRateTableDetail FindTable(JObject seed, string tableCode)
        {
            // Code matching is case-insensitive and the first match wins; non-object entries in
            // tables are ignored.
            var tables = (seed?["tables"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            JObject table = string.IsNullOrWhiteSpace(tableCode)
                ? tables.FirstOrDefault()
                : tables.FirstOrDefault(t => string.Equals((string)t["code"], tableCode, StringComparison.OrdinalIgnoreCase));
            if (table == null) return null;
            var detail = new ProgressiveRateTableDetail
            {
                Table = table.ToObject<ProgressiveRateTable>(),
                Brackets = (table["brackets"] as JArray ?? new JArray()).OfType<JObject>().Select(b => b.ToObject<ProgressiveRateBracket>()).ToList()
            };
            // Each bracket is tagged with its table's code, and a bracket without a SortNo gets
            // its position in file order, counting every bracket; e.g. the third gets 3 even if
            // the first two had their own numbers.
            int sortNo = 1;
            foreach (var b in detail.Brackets)
            {
                b.TableCode = detail.Table.Code;
                if (b.SortNo == 0) b.SortNo = sortNo;
                sortNo++;
            }
            // Blank default units fall back to 万元, matching the unit NormalizeUnit chooses for
            // anything that is not 元.
            if (string.IsNullOrWhiteSpace(detail.Table.DefaultBaseUnit)) detail.Table.DefaultBaseUnit = "万元";
            if (string.IsNullOrWhiteSpace(detail.Table.DefaultResultUnit)) detail.Table.DefaultResultUnit = "万元";
            return detail;
        }

        internal static ProgressiveRateTableDetail RequireTable(string tableCode)
        {
            var detail = FindTable(LoadSeed(), tableCode);
            if (detail == null) throw new InvalidOperationException("未找到费率表：" + tableCode);
            return detail;
        }

        private static string NormalizeUnit(string unit)
        {
            // Only the exact text 元 after trimming selects yuan; anything else, null included,
            // means 万元.
            return string.Equals(unit?.Trim(), "元", StringComparison.Ordinal) ? "元" : "万元";
        }

        private static string RangeText(ProgressiveRateBracket bracket)
        {
            // A bracket's own range text wins; otherwise it is built from the bounds, e.g.
            // 100～500万元, or 500万元以上 when the top is open.
            if (!string.IsNullOrWhiteSpace(bracket.RangeText)) return bracket.RangeText;
            return bracket.UpperBound.HasValue
                ? FormatNumber(bracket.LowerBound) + "～" + FormatNumber(bracket.UpperBound.Value) + "万元"
                : FormatNumber(bracket.LowerBound) + "万元以上";
        }

        private static string FormatNumber(double value)
        {
            // Prints up to six decimals with trailing zeros dropped, e.g. 0.25 stays 0.25 and 100
            // prints as 100.
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
