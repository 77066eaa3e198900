/*
 * Holds the inputs, intermediate values and formatted texts of one grid power price calculation,
 * with numeric values paired with string versions for display.
 */
namespace MelraTec.Component
{
    public class WaterConservancyGridPowerPriceResult
    {
        public double BasicElectricityPrice { get; set; }
        public double HighVoltageLossRatePercent { get; set; }
        public double LowVoltageLossRatePercent { get; set; }
        public double MaintenanceAmortizationFee { get; set; }
        public int Decimals { get; set; }
        public double HighVoltageDenominator { get; set; }
        public double LowVoltageDenominator { get; set; }
        public double PriceBeforeMaintenance { get; set; }
        public double GridPowerPrice { get; set; }
        public string BasicElectricityPriceText { get; set; }
        public string HighVoltageLossRateText { get; set; }
        public string LowVoltageLossRateText { get; set; }
        public string MaintenanceAmortizationFeeText { get; set; }
        public string PriceBeforeMaintenanceText { get; set; }
        public string GridPowerPriceText { get; set; }
        /// <summary>
        /// The class only stores values; nothing here computes GridPowerPrice or checks it against
        /// the other fields.
        /// </summary>
        public string FormulaText { get; set; }
    }
}
