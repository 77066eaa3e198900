/*
 * Plain data classes for a construction-loan interest calculation: the input parameters, the
 * computed result and one row per year for the calculation sheet. They contain no logic. The input
 * amounts carry a Percent suffix while the matching result properties do not.
 */
namespace MelraTec.Component
{
    /// <summary>建设项目贷款利息计算输入参数。</summary>
    public class ConstructionLoanInterestConfig
    {
        public string Mode { get; set; }
        public int Years { get; set; }
        public double LoanAmount { get; set; }
        public double BudgetAmount { get; set; }
        public double AnnualRatePercent { get; set; }
        public double LoanRatioPercent { get; set; }
        public int Decimals { get; set; }
        /// <summary>
        /// No initializer, unlike the catalog classes, so it stays null until assigned.
        /// </summary>
        public System.Collections.Generic.List<double> Distributions { get; set; }
    }

    /// <summary>建设项目贷款利息计算结果。</summary>
    public class ConstructionLoanInterestResult
    {
        public bool Success { get; set; }
        public string Mode { get; set; }
        public int Years { get; set; }
        public double LoanAmount { get; set; }
        public double BudgetAmount { get; set; }
        public double AnnualRate { get; set; }
        public double LoanRatio { get; set; }
        public double UnitInterestCoefficient { get; set; }
        public double ActualLoanRatio { get; set; }
        public double TotalInterest { get; set; }
        public double TotalDistribution { get; set; }
        public int Decimals { get; set; }
        public string LoanAmountText { get; set; }
        public string TotalInterestText { get; set; }
        public string ActualLoanRatioText { get; set; }
        /// <summary>
        /// Also null until assigned, since no initializer creates the list.
        /// </summary>
        public System.Collections.Generic.List<ConstructionLoanInterestYearRow> Rows { get; set; }
    }

    /// <summary>计算书中的单年利息行。</summary>
    public class ConstructionLoanInterestYearRow
    {
        public int YearIndex { get; set; }
        public double Ratio { get; set; }
        public double AnnualLoan { get; set; }
        public double InterestBase { get; set; }
        public double Interest { get; set; }
    }
}
