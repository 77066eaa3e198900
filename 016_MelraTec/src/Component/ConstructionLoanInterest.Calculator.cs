/*
 * Computes interest accrued on a construction loan year by year, assuming each year's draw is
 * taken at midyear, and serves it through a web task pane. Load returns the saved parameters,
 * SaveConfig stores them in the user settings as compact JSON, and Calculate validates a config
 * and builds one row per year plus totals. Interest compounds: each year's interest joins the
 * balance on which the next year's interest is charged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MelraTec.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
    /// <summary>
    /// 建设期贷款利息：各年贷款按年中支用，
    /// 当年利息 =（年初贷款本息累计 + 当年贷款 ÷ 2）× 年利率。
    /// 贷款额直接给出（Mode = "amount"），或按 投资额 × 贷款比例 求得（Mode = "ratio"）。
    /// </summary>
    public static class ConstructionLoanInterest
    {
        public const string ButtonId = "btnConstructionLoanInterest";
        public const string Title = "建设期贷款利息";
        private const string HtmlName = "ConstructionLoanInterest.html";
        private const int MaxYears = 50;
        /// <summary>
        /// Cap, in characters, on the stored config JSON; it applies both when saving and when
        /// loading, and longer stored text is treated as no config at all.
        /// </summary>
        private const int MaxConfigLength = 16 * 1024;

        public static UserControl CreateTaskPane()
        {
            return CostCalculatorPane.Create(HtmlName, "ConstructionLoanInterest", ButtonId, Title, (name, payload) =>
            {
                switch (name)
                {
                    case "Load":
                        return CostCalculatorPane.Handled(new { config = LoadConfig() });
                    case "SaveConfig":
                        // The page may wrap the parameters in a config property or send them at
                        // the top level; both forms are accepted.
                        var config = ReadConfig((payload?["config"] as JObject) ?? payload);
                        string json = JsonConvert.SerializeObject(config, Formatting.None);
                        if (json.Length > MaxConfigLength) throw new ArgumentException("保存的参数过多。");
                        Settings.Default.ConstructionLoanInterestConfig = json;
                        Settings.Default.Save();
                        return CostCalculatorPane.Handled(null);
                    case "Calculate":
                        return CostCalculatorPane.Handled(Calculate(ReadConfig(payload)));
                    default:
                        return CostCalculatorPane.NotHandled();
                }
            });
        }

        internal static ConstructionLoanInterestResult Calculate(ConstructionLoanInterestConfig config)
        {
            if (config == null) throw new ArgumentException("请先填写计算参数。");
            if (config.Years < 1 || config.Years > MaxYears)
                throw new ArgumentException("建设期年数应为 1–" + MaxYears + " 年。");
            var distributions = config.Distributions ?? new List<double>();
            if (distributions.Count != config.Years)
                throw new ArgumentException("请为建设期每一年填写贷款比例（共 " + config.Years + " 年）。");
            if (distributions.Any(x => x < 0 || double.IsNaN(x) || double.IsInfinity(x)))
                throw new ArgumentException("各年贷款比例不能为负数。");
            double totalDistribution = distributions.Sum();
            // The shares must total 100 within 0.0001 to absorb floating-point error, e.g. 33.33 +
            // 33.33 + 33.34.
            if (Math.Abs(totalDistribution - 100d) > 0.0001)
                throw new ArgumentException("各年贷款比例合计应为 100%，当前为 " + CostCalculatorPane.Format(totalDistribution, 4) + "%。");
            if (config.AnnualRatePercent < 0)
                throw new ArgumentException("年利率不能为负数。");

            bool byRatio = string.Equals(config.Mode, "ratio", StringComparison.OrdinalIgnoreCase);
            double loan = byRatio ? config.BudgetAmount * config.LoanRatioPercent / 100d : config.LoanAmount;
            // Written as !(loan > 0) so that NaN is rejected along with zero and negative amounts.
            if (!(loan > 0))
                throw new ArgumentException(byRatio ? "请填写投资额和贷款比例，贷款额须大于0。" : "请填写贷款额，须大于0。");

            // Clamped to 0–6 places and used only for the display text; the numeric fields stay
            // unrounded.
            int decimals = Math.Max(0, Math.Min(6, config.Decimals));
            double rate = config.AnnualRatePercent / 100d;
            double accumulated = 0;
            double totalInterest = 0;
            var rows = new List<ConstructionLoanInterestYearRow>();
            for (int i = 0; i < config.Years; i++)
            {
                double annualLoan = loan * distributions[i] / 100d;
                // Worked example: a loan of 1000 split 40/60 at 5%; year 1 has base 0 + 400/2 =
                // 200 and interest 10; year 2 has base 410 + 600/2 = 710 and interest 35.5; the
                // total is 45.5.
                double interestBase = accumulated + annualLoan / 2d;
                double interest = interestBase * rate;
                rows.Add(new ConstructionLoanInterestYearRow
                {
                    YearIndex = i + 1,
                    Ratio = distributions[i],
                    AnnualLoan = annualLoan,
                    InterestBase = interestBase,
                    Interest = interest
                });
                // Interest is added to the running balance, so later years pay interest on earlier
                // interest.
                accumulated += annualLoan + interest;
                totalInterest += interest;
            }

            // With no budget amount, the actual loan ratio is reported as 0 instead of dividing by
            // zero.
            double actualRatio = config.BudgetAmount > 0 ? loan / config.BudgetAmount * 100d : 0;
            // UnitInterestCoefficient is the total interest per unit of loan; loan is positive by
            // this point, so the division is defined.
            return new ConstructionLoanInterestResult
            {
                Success = true,
                Mode = byRatio ? "ratio" : "amount",
                Years = config.Years,
                LoanAmount = loan,
                BudgetAmount = config.BudgetAmount,
                AnnualRate = rate,
                LoanRatio = config.LoanRatioPercent / 100d,
                UnitInterestCoefficient = totalInterest / loan,
                ActualLoanRatio = actualRatio,
                TotalInterest = totalInterest,
                TotalDistribution = totalDistribution,
                Decimals = decimals,
                LoanAmountText = CostCalculatorPane.Format(loan, decimals),
                TotalInterestText = CostCalculatorPane.Format(totalInterest, decimals),
                ActualLoanRatioText = CostCalculatorPane.Format(actualRatio, 2) + "%",
                Rows = rows
            };
        }

        private static ConstructionLoanInterestConfig ReadConfig(JObject payload)
        {
            // A missing payload raises an ArgumentException, which the pane shows as a warning
            // rather than an error.
            if (payload == null) throw new ArgumentException("请先填写计算参数。");
            return payload.ToObject<ConstructionLoanInterestConfig>();
        }

        private static JToken LoadConfig()
        {
            string json = Settings.Default.ConstructionLoanInterestConfig;
            // Empty, oversized or unparseable stored text yields a JSON null, so the page starts
            // with no saved config.
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaxConfigLength) return JValue.CreateNull();
            try { return JObject.Parse(json); }
            catch (JsonException) { return JValue.CreateNull(); }
        }
    }
}
