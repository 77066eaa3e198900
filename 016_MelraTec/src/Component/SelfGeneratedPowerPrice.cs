/*
 * Builds a calculator task pane through CostCalculatorPane.Create and answers its messages by
 * name. "Load" returns the coefficient. "Calculate" turns the payload's generator rows into
 * GeneratorInput objects and passes them, with the decimal count, to Calculate. Any other name is
 * reported as not handled. Calculate checks the rows, sums price and power weighted by unit count,
 * and returns rounded totals, the unit price and a readable formula.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
    /// <summary>
    /// 自发电单价（公路工程概预算编制办法）：A = 0.24 × K ÷ N，
    /// K 为发电机组台班单价之和（元），N 为发电机组总功率（kW），A 为每千瓦时电价（元）。
    /// 页面传 generators: [{ name, shiftPrice, powerKw, count }]。
    /// </summary>
    public static class SelfGeneratedPowerPrice
    {
        public const string ButtonId = "btnSelfGeneratedPowerPrice";
        public const string Title = "自发电单价";
        private const string HtmlName = "SelfGeneratedPowerPrice.html";
        private const double Coefficient = 0.24;
        private const int MaxGenerators = 50;

        public static UserControl CreateTaskPane()
        {
            return CostCalculatorPane.Create(HtmlName, "SelfGeneratedPowerPrice", ButtonId, Title, (name, payload) =>
            {
                switch (name)
                {
                    case "Load":
                        return CostCalculatorPane.Handled(new { coefficient = Coefficient });
                    case "Calculate":
                        // A missing or non-array "generators" node becomes an empty list, which
                        // Calculate then rejects. Entries that are not objects are dropped. A
                        // missing count counts as 1 unit, and a missing price or power counts as
                        // 0.
                        var list = (payload?["generators"] as JArray ?? new JArray()).OfType<JObject>()
                            .Select(g => new GeneratorInput
                            {
                                Name = (string)g["name"],
                                ShiftPrice = CostCalculatorPane.ReadDouble(g, "shiftPrice", 0),
                                PowerKw = CostCalculatorPane.ReadDouble(g, "powerKw", 0),
                                Count = CostCalculatorPane.ReadDouble(g, "count", 1)
                            }).ToList();
                        // The 3 is passed as the default decimal count for the unit price.
                        return CostCalculatorPane.Handled(Calculate(list, CostCalculatorPane.ReadDecimals(payload, 3)));
                    default:
                        return CostCalculatorPane.NotHandled();
                }
            });
        }

        internal class GeneratorInput
        {
            public string Name { get; set; }
            public double ShiftPrice { get; set; }
            public double PowerKw { get; set; }
            public double Count { get; set; }
        }

        /// <summary>
        /// Worked example: two units at shiftPrice 500 and powerKw 100 in one row give K = 1000 and
        /// N = 200, so the price is 0.24 × 1000 ÷ 200 = 1.2.
        /// </summary>
        internal static object Calculate(List<GeneratorInput> generators, int decimals)
        {
            if (generators == null || generators.Count == 0) throw new ArgumentException("请至少填写一台发电机组。");
            if (generators.Count > MaxGenerators) throw new ArgumentException("发电机组最多 " + MaxGenerators + " 行。");
            foreach (var g in generators)
            {
                // Count is a double, so fractional counts pass. A zero in any field is allowed,
                // and such a row simply adds nothing to the sums.
                if (g.ShiftPrice < 0 || g.PowerKw < 0 || g.Count < 0)
                    throw new ArgumentException("台班单价、功率和台数不能为负数。");
            }
            double k = generators.Sum(g => g.ShiftPrice * g.Count);
            double n = generators.Sum(g => g.PowerKw * g.Count);
            // N is checked before the division, because a zero total power would make the price
            // infinite or NaN.
            if (n <= 0) throw new ArgumentException("发电机组总功率须大于0。");
            if (k <= 0) throw new ArgumentException("请填写发电机组台班单价。");
            double price = Coefficient * k / n;
            // The totals use fixed rounding, 2 places for price and 4 for power. Only the unit
            // price follows the requested decimals, and the formula text shows N with 2 places
            // even though totalPowerKw keeps 4.
            return new
            {
                totalShiftPrice = Math.Round(k, 2, MidpointRounding.AwayFromZero),
                totalPowerKw = Math.Round(n, 4, MidpointRounding.AwayFromZero),
                unitPrice = Math.Round(price, decimals, MidpointRounding.AwayFromZero),
                unitPriceText = CostCalculatorPane.Format(price, decimals) + " 元/kW·h",
                formula = "0.24 × " + CostCalculatorPane.Format(k, 2) + " ÷ " + CostCalculatorPane.Format(n, 2) + " = " + CostCalculatorPane.Format(price, decimals)
            };
        }
    }
}
