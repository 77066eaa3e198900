/*
 * Defines data shapes for the values handed out at startup and for a computed result. The startup
 * type repeats the configuration fields and adds a default head count, a default standard amount
 * and three row lists. The result type reports a final amount, a final result with its text, a
 * summary and the acceptance rows used. Each acceptance row extends the rate item type with
 * quantity, lanes, factors and an amount. None of these types contain logic, so any relation among
 * their values holds only if the code that sets them keeps it.
 */
using System.Collections.Generic;

namespace MelraTec.Component
{
    public class HighwayOtherCostStartup
    {
        public string Code { get; set; }
        public string Title { get; set; }
        public string Basis { get; set; }

        public string CalculationType { get; set; }

        public string BaseName { get; set; }

        public double DefaultBaseValue { get; set; }
        public string DefaultBaseUnit { get; set; }

        public string DefaultResultUnit { get; set; }

        public int DefaultDecimals { get; set; }
        public double Rate { get; set; }
        public string RateText { get; set; }

        public int DefaultHeadCount { get; set; }
        public double DefaultStandardYuan { get; set; }

        public string[] HelpItems { get; set; }

        /// <summary>
        /// These lists have no initializer, so each stays null until assigned.
        /// </summary>
        public List<AcceptanceRateItem> AcceptanceRows { get; set; }
        public List<FurnitureRegion> FurnitureRegions { get; set; }
        public List<FurnitureRateItem> FurnitureItems { get; set; }
    }

    public class HighwayOtherCostResult
    {
        public string Code { get; set; }
        public string Title { get; set; }
        public string ResultUnit { get; set; }
        public int Decimals { get; set; }
        public double FinalAmountWan { get; set; }

        public double FinalResult { get; set; }
        public string FinalResultText { get; set; }
        public string Summary { get; set; }

        public List<AcceptanceCalculationRow> AcceptanceResultRows { get; set; }
    }

    public class AcceptanceCalculationRow : AcceptanceRateItem
    {
        public double Quantity { get; set; }
        public int Lanes { get; set; }
        public double LaneFactor { get; set; }
        /// <summary>
        /// The flag and DiscountFactor are separate properties, and nothing here derives one from
        /// the other.
        /// </summary>
        public bool Discount40 { get; set; }
        public double DiscountFactor { get; set; }

        public double AmountYuan { get; set; }
    }

    public class FurnitureRegion
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
