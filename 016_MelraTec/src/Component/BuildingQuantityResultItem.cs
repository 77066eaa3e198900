/*
 * Holds one building-quantity result as a plain record that Newtonsoft.Json reads and writes, with
 * each property bound to a fixed camelCase key by its JsonProperty attribute. It has no logic of
 * its own.
 */
using Newtonsoft.Json;

namespace MelraTec.Component
{
    public sealed class BuildingQuantityResultItem
    {
        /// <summary>
        /// The JSON key comes from the attribute string, not the property name, so renaming a
        /// property keeps the format while editing a string changes it.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("displayLabel")]
        public string DisplayLabel { get; set; }

        [JsonProperty("displayBasis")]
        public string DisplayBasis { get; set; }

        [JsonProperty("secondary")]
        public bool Secondary { get; set; }

        [JsonProperty("unit")]
        public string Unit { get; set; }

        /// <summary>
        /// If a number or bool key is absent from the JSON, the property keeps its default of 0 or
        /// false, so a missing bound looks the same as a real zero.
        /// </summary>
        [JsonProperty("lower")]
        public double Lower { get; set; }

        [JsonProperty("upper")]
        public double Upper { get; set; }

        [JsonProperty("value")]
        public double Value { get; set; }

        [JsonProperty("isRange")]
        public bool IsRange { get; set; }

        [JsonProperty("formula")]
        public string Formula { get; set; }

        [JsonProperty("basis")]
        public string Basis { get; set; }

        [JsonProperty("note")]
        public string Note { get; set; }

        [JsonProperty("digits")]
        public int Digits { get; set; }

        [JsonProperty("expressionLower")]
        public string ExpressionLower { get; set; }

        [JsonProperty("expressionUpper")]
        public string ExpressionUpper { get; set; }

        [JsonProperty("expressionValue")]
        public string ExpressionValue { get; set; }
    }
}
