/*
 * Plain data holders for a survey and design fee calculation. Two input row types carry per-item
 * parameters and factor lists in. A result type groups per-row results with totals for one stage.
 * Nothing here computes a value; every property is a settable auto-property, so other code reads
 * the inputs and fills the results.
 */
using System.Collections.Generic;

namespace MelraTec.Component
{
    public class SurveyRowInput
    {
        /// <summary>
        /// The constructor makes Enabled true and Coefficients an empty list, so callers can add
        /// factors without a null check; an object initializer that assigns null to Coefficients
        /// replaces that list.
        /// </summary>
        public SurveyRowInput()
        {
            Enabled = true;
            Coefficients = new System.Collections.Generic.List<FactorInput>();
        }
        public string Id { get; set; }
        public string Name { get; set; }
        public string ItemType { get; set; }
        public string Stage { get; set; }
        public string RoadGrade { get; set; }
        public string Complexity { get; set; }
        public double LengthKm { get; set; }
        public double ManualAmountWan { get; set; }
        public bool Enabled { get; set; }
        public System.Collections.Generic.List<FactorInput> Coefficients { get; set; }
    }

    public class DesignRowInput
    {
        public DesignRowInput()
        {
            // Same defaults as the survey row: the row is enabled unless set false, and
            // AdditionalFactors starts as an empty, non-null list.
            Enabled = true;
            AdditionalFactors = new System.Collections.Generic.List<FactorInput>();
        }
        public string Id { get; set; }
        public string Name { get; set; }
        public string ItemType { get; set; }
        /// <summary>
        /// PricingMode is a free string; the row carries both the workload fields and
        /// ChargeAmountWan, and nothing in this type ties either set to a mode.
        /// </summary>
        public string PricingMode { get; set; }

        public string WorkloadCode { get; set; }
        public double WorkloadQuantity { get; set; }
        public string WorkloadUnit { get; set; }
        public string WorkloadComplexity { get; set; }

        public double ChargeAmountWan { get; set; }

        public string ProfessionalFactorCode { get; set; }
        public double ProfessionalFactor { get; set; }

        public string ComplexityFactorCode { get; set; }
        public double ComplexityFactor { get; set; }

        public double StageRatio { get; set; }
        public double BudgetFactor { get; set; }

        public bool Enabled { get; set; }

        public System.Collections.Generic.List<FactorInput> AdditionalFactors { get; set; }
    }

    public class SurveyDesignResult
    {
        public string StageCode { get; set; }
        public string StageName { get; set; }
        /// <summary>
        /// Decimals is a plain int with no range check, so this type accepts zero or negative
        /// values.
        /// </summary>
        public int Decimals { get; set; }

        /// <summary>
        /// SurveyRows and DesignRows have no initializer, so unlike the input lists they stay null
        /// until assigned.
        /// </summary>
        public System.Collections.Generic.List<SurveyRowResult> SurveyRows { get; set; }
        public System.Collections.Generic.List<DesignRowResult> DesignRows { get; set; }

        /// <summary>
        /// The totals are stored separately, and nothing here keeps TotalWan equal to
        /// SurveyTotalWan plus DesignTotalWan, so the code that fills the result must set them
        /// consistently.
        /// </summary>
        public double SurveyTotalWan { get; set; }
        public double DesignTotalWan { get; set; }
        public double TotalWan { get; set; }
        public double TotalYuan { get; set; }
    }

    public class SurveyRowResult
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ItemType { get; set; }
        public string Stage { get; set; }
        public string RoadGrade { get; set; }
        public string Complexity { get; set; }
        public double LengthKm { get; set; }
        public double BasePriceWanPerKm { get; set; }
        /// <summary>
        /// Coefficient holds one number and CoefficientText is a separate string; this class does
        /// not keep the two in step.
        /// </summary>
        public double Coefficient { get; set; }
        public string CoefficientText { get; set; }
        public string Formula { get; set; }
        public string Basis { get; set; }
        public double AmountWan { get; set; }
    }

    public class DesignRowResult
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ItemType { get; set; }
        public string PricingMode { get; set; }

        public string WorkloadCode { get; set; }
        public double WorkloadQuantity { get; set; }
        public string WorkloadUnit { get; set; }
        public string WorkloadComplexity { get; set; }

        public double ChargeAmountWan { get; set; }

        public double BasePriceWan { get; set; }
        public double ProfessionalFactor { get; set; }
        public double ComplexityFactor { get; set; }
        /// <summary>
        /// AdditionalFactor is a single double while the input row holds a list of
        /// AdditionalFactors, so reducing the list to one value happens outside this type.
        /// </summary>
        public double AdditionalFactor { get; set; }
        public string AdditionalFactorText { get; set; }
        public double StageRatio { get; set; }
        public double BudgetFactor { get; set; }

        public string Formula { get; set; }
        public string Basis { get; set; }
        public double AmountWan { get; set; }
    }
}
