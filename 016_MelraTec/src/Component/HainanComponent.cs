/*
 * Plain data holders with only auto-properties and no logic: a startup set bundling a rate table,
 * its brackets, coefficient options, a minimum amount and a default base value, and a result
 * record keeping each intermediate figure of a calculation with its steps.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Miravik.Mix;

namespace MelraTec.Component {
    public class HainanStartup {
        public string Title { get; set; }
        public ProgressiveRateTable Table { get; set; }
        public List<ProgressiveRateBracket> Brackets { get; set; }
        public List<HainanCoefficientOption> CoefficientOptions { get; set; }
        public double MinimumAmountWan { get; set; }
        public double DefaultBaseValue { get; set; }
        public string[] HelpItems { get; set; }
    }

    /// <summary>
    /// Pairs a Label and Description with the numeric Value of one coefficient choice.
    /// </summary>
    public class HainanCoefficientOption {
        public string Label { get; set; }
        public double Value { get; set; }
        public string Description { get; set; }
    }

    public class HainanResult {
        public ProgressiveRateTable Table { get; set; }
        public double BaseValue { get; set; }
        public string BaseUnit { get; set; }
        public double BaseValueWan { get; set; }
        public string ResultUnit { get; set; }
        public int Decimals { get; set; }
        public double Coefficient { get; set; }
        public string CoefficientName { get; set; }
        /// <summary>
        /// Base, adjusted, minimum and final amounts are separate settable fields, and no code here
        /// keeps them consistent with each other.
        /// </summary>
        public double BaseAmountWan { get; set; }
        public double AdjustedAmountWan { get; set; }
        public double MinimumAmountWan { get; set; }
        public double FinalAmountWan { get; set; }
        public double FinalResult { get; set; }
        public string FinalResultText { get; set; }
        public string HitRangeText { get; set; }
        public List<ProgressiveRateStep> Steps { get; set; }
    }
}
