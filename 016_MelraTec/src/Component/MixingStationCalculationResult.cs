/*
 * Plain data holders for one mixing-station sizing calculation. A result carries the inputs
 * (quantity or volume, density and its source, the production schedule and efficiency), the
 * derived hours and capacity, a nested recommendation, and preformatted text. A recommendation
 * lists items, each a capacity with a unit count. None of these types computes anything; callers
 * set every value.
 */
using System.Collections.Generic;

namespace MelraTec.Component
{
    public class MixingStationCalculationResult
    {
        public string StationType { get; set; }
        public string StationName { get; set; }
        public string InputMode { get; set; }
        public double QuantityVolume { get; set; }
        public double Density { get; set; }
        public string DensityMaterialName { get; set; }
        public string DensitySource { get; set; }
        public double ProductionMonths { get; set; }
        public double WorkDaysPerMonth { get; set; }
        public double WorkHoursPerDay { get; set; }
        public double EfficiencyPercent { get; set; }
        public double EffectiveHours { get; set; }
        public double RequiredCapacity { get; set; }
        public string CapacityUnit { get; set; }

        /// <summary>
        /// Null until assigned; the text properties below are separate strings and do not follow
        /// later changes to the numbers.
        /// </summary>
        public MixingStationRecommendation Recommendation { get; set; }

        public string QuantityVolumeText { get; set; }
        public string RequiredCapacityText { get; set; }
        public string RecommendationText { get; set; }
        public string TotalCapacityText { get; set; }
        public string SurplusCapacityText { get; set; }
        public string FormulaText { get; set; }
    }


    public class MixingStationRecommendation
    {
        public string Unit { get; set; }
        public string EquipmentName { get; set; }
        public double TotalCapacity { get; set; }
        public double SurplusCapacity { get; set; }
        public int EquipmentCount { get; set; }
        /// <summary>
        /// Not initialized, so it stays null until a caller assigns a list.
        /// </summary>
        public List<MixingStationRecommendationItem> Items { get; set; }
        public string Text { get; set; }
    }

    public class MixingStationRecommendationItem
    {
        /// <summary>
        /// An integer, while the recommendation's totals are doubles.
        /// </summary>
        public int Capacity { get; set; }
        public int Count { get; set; }
        public string Unit { get; set; }
        public string EquipmentName { get; set; }
    }
}
