/*
 * Holds settings for one cost item as plain properties with no behaviour: identifiers and title, a
 * calculation type string, a default base value and unit, a result unit, a default decimal count,
 * a rate, and help strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miravik.Mix;
using Miravik.Excel;

namespace MelraTec.Component
{
    public class HighwayOtherCostConfig
    {
        public string ControlId { get; set; }
        public string Code { get; set; }
        public string Title { get; set; }

        public string CalculationType { get; set; }

        public string PageFile { get; set; }
        public string Basis { get; set; }
        public string BaseName { get; set; }

        public double DefaultBaseValue { get; set; }
        public string DefaultBaseUnit { get; set; }

        public string DefaultResultUnit { get; set; }

        public int DefaultDecimals { get; set; }
        /// <summary>
        /// Rate and RateText are set independently, and nothing here keeps the text in step with
        /// the number.
        /// </summary>
        public double Rate { get; set; }
        public string RateText { get; set; }

        public string[] HelpItems { get; set; }
    }
}
