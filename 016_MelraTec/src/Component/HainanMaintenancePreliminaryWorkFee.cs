/*
 * Computes the Hainan maintenance-project preliminary work fee. It runs the shared
 * progressive-rate calculation on the base value, multiplies by a chosen adjustment coefficient
 * and raises the product to a minimum charge. GetStartup reads its settings section and the
 * referenced rate table from the seed file on every call, so Load and Calculate both see the
 * current file. Calculate works in 万元 internally and converts to 元 only for the final figure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
    /// <summary>
    /// 海南省养护工程前期工作费：计费基数按费率表逐档累进得基本费用，乘所选调整系数，
    /// 不足最低收费时取最低收费。费率表与系数取自 ProgressiveRateSeed.json 的
    /// hainanMaintenancePreliminaryWorkFee 节：{tableCode, title, coefficientOptions:[{label, value, description}],
    /// minimumAmountWan, defaultBaseValue, helpItems}，分档在 tables 中按 tableCode 查找。
    /// </summary>
    public static class HainanMaintenancePreliminaryWorkFee
    {
        public const string ButtonId = "btnHainanMaintenancePreliminaryWorkFeeCalculation";
        public const string Title = "海南省养护工程前期工作费计算";
        private const string HtmlName = "HainanMaintenancePreliminaryWorkFee.html";
        private const string SectionName = "hainanMaintenancePreliminaryWorkFee";

        public static UserControl CreateTaskPane()
        {
            return CostCalculatorPane.Create(HtmlName, "Hainan", ButtonId, Title, (name, payload) =>
            {
                switch (name)
                {
                    case "Load":
                        return CostCalculatorPane.Handled(GetStartup());
                    case "Calculate":
                        var startup = GetStartup();
                        // A missing baseValue becomes NaN, which the progressive calculation
                        // reports as unfilled; missing units and decimals fall back to the table
                        // defaults.
                        return CostCalculatorPane.Handled(Calculate(startup,
                            CostCalculatorPane.ReadDouble(payload, "baseValue", double.NaN),
                            (string)payload?["baseUnit"] ?? startup.Table.DefaultBaseUnit,
                            (string)payload?["coefficientLabel"],
                            (string)payload?["resultUnit"] ?? startup.Table.DefaultResultUnit,
                            CostCalculatorPane.ReadDecimals(payload, startup.Table.DefaultDecimals)));
                    default:
                        return CostCalculatorPane.NotHandled();
                }
            });
        }

        internal static HainanStartup GetStartup()
        {
            JObject seed = ProgressiveRateCalculation.LoadSeed();
            var section = seed[SectionName] as JObject;
            // A missing section or table is a data error, raised as InvalidOperationException and
            // therefore shown as an error box rather than a warning.
            if (section == null) throw new InvalidOperationException("费率表数据中缺少海南省养护工程前期工作费的设置。");
            var detail = ProgressiveRateCalculation.FindTable(seed, (string)section["tableCode"]);
            if (detail == null) throw new InvalidOperationException("未找到海南省养护工程前期工作费费率表。");
            // Coefficient options are taken from the object entries of the array, skipping any
            // others; a missing minimum or default base reads as 0.
            return new HainanStartup
            {
                Title = (string)section["title"] ?? Title,
                Table = detail.Table,
                Brackets = detail.Brackets,
                CoefficientOptions = (section["coefficientOptions"] as JArray ?? new JArray()).OfType<JObject>()
                    .Select(o => o.ToObject<HainanCoefficientOption>()).ToList(),
                MinimumAmountWan = CostCalculatorPane.ReadDouble(section, "minimumAmountWan", 0),
                DefaultBaseValue = CostCalculatorPane.ReadDouble(section, "defaultBaseValue", 0),
                HelpItems = (section["helpItems"] as JArray ?? new JArray()).Select(x => (string)x).ToArray()
            };
        }

        /// <summary>
        /// 最终费用 = max（累进基本费用 × 调整系数，最低收费）；未选系数或没有系数选项时系数为 1。
        /// </summary>
        internal static HainanResult Calculate(HainanStartup startup, double baseValue, string baseUnit, string coefficientLabel, string resultUnit, int decimals)
        {
            var detail = new ProgressiveRateTableDetail { Table = startup.Table, Brackets = startup.Brackets };
            // The progressive step is always asked for 万元, so the coefficient and the minimum,
            // both in 万元, apply before any unit change.
            var progressive = ProgressiveRateCalculation.Calculate(detail, baseValue, baseUnit, "万元", decimals);
            var options = startup.CoefficientOptions ?? new List<HainanCoefficientOption>();
            HainanCoefficientOption option = null;
            // A named coefficient must match a label exactly; a blank name takes the first option,
            // and with no options at all the coefficient is 1.
            if (!string.IsNullOrWhiteSpace(coefficientLabel))
            {
                option = options.FirstOrDefault(o => string.Equals(o.Label, coefficientLabel, StringComparison.Ordinal));
                if (option == null) throw new ArgumentException("未知的调整系数：" + coefficientLabel);
            }
            else if (options.Count > 0)
            {
                option = options[0];
            }
            double coefficient = option?.Value ?? 1d;
            if (coefficient <= 0) throw new InvalidOperationException("调整系数须大于0。");

            // ResultValue is the progressive total in 万元 because of the result unit passed above.
            double baseAmount = progressive.ResultValue;
            double adjusted = baseAmount * coefficient;
            // Example: a base fee of 0.8 万元 at coefficient 1.2 gives 0.96; with a minimum of 1 万元
            // the final fee is 1 万元, or 10000 元 if 元 is requested.
            double final = Math.Max(adjusted, startup.MinimumAmountWan);
            // Any result unit other than 元 is treated as 万元.
            string unit = string.Equals(resultUnit?.Trim(), "元", StringComparison.Ordinal) ? "元" : "万元";
            double finalResult = unit == "元" ? final * 10000d : final;
            return new HainanResult
            {
                Table = startup.Table,
                BaseValue = progressive.BaseValue,
                BaseUnit = progressive.BaseUnit,
                BaseValueWan = progressive.BaseValueWan,
                ResultUnit = unit,
                Decimals = progressive.Decimals,
                Coefficient = coefficient,
                CoefficientName = option?.Label ?? "无",
                BaseAmountWan = baseAmount,
                AdjustedAmountWan = adjusted,
                MinimumAmountWan = startup.MinimumAmountWan,
                FinalAmountWan = final,
                FinalResult = finalResult,
                FinalResultText = CostCalculatorPane.Format(finalResult, progressive.Decimals) + " " + unit,
                HitRangeText = progressive.HitRangeText,
                Steps = progressive.Steps
            };
        }
    }
}
