/*
 * Turns a JSON request payload and a computed standard result into report settings, header
 * metadata and the shape of a tier row. ChargeReportOptions.FromPayload normalizes the output
 * target and addon mode, reads the metadata object, and maps the addonItems array to addon inputs.
 * It passes these inputs to the rules to get priced selections, sums their amounts, and then
 * checks the result's fee figures for consistency. The addon text properties read the mode, total
 * and selections set there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using MelraTec;
using MelraTec.Component;
using Miravik.Common;
using Miravik.Excel;
using Newtonsoft.Json.Linq;
using WinForms = System.Windows.Forms;

namespace MelraTec.Component
{
    internal class ChargeStandardContext
    {
        public string StandardCode { get; set; }
        public string Title { get; set; }
        public string[] HelpItems { get; set; }
    }

    internal class ChargeReportOptions
    {
        public string OutputTarget { get; set; }
        public string AddonMode { get; set; }
        public ChargeReportMetadata Metadata { get; set; }
        public List<ChargeAddonSelection> SelectedAddons { get; set; }
        public double AddonAmountWan { get; set; }
        public bool CheckPassed { get; set; }

        /// <summary>
        /// True only for mode "included" with a positive addon total; a zero total counts as not
        /// included.
        /// </summary>
        public bool IsAddonIncluded
        {
            get { return string.Equals(AddonMode, "included", StringComparison.OrdinalIgnoreCase) && AddonAmountWan > 0; }
        }

        /// <summary>
        /// Any positive total under a mode other than "none" counts, so "separate" with an amount
        /// gives true here but false for IsAddonIncluded.
        /// </summary>
        public bool HasAddonAmount
        {
            get { return AddonAmountWan > 0 && !string.Equals(AddonMode, "none", StringComparison.OrdinalIgnoreCase); }
        }

        public string AddonScopeText
        {
            // Picks one of three phrases: no addon amount, an amount included in the fee, or an
            // amount charged separately.
            get { return HasAddonAmount ? (IsAddonIncluded ? "含附加收费" : "附加收费另计") : "不含附加收费"; }
        }

        public string AddonCalculationText
        {
            get
            {
                // SelectedAddons is only enumerated past this check, so it must be non-null
                // whenever HasAddonAmount is true.
                if (!HasAddonAmount)
                {
                    return "未计取附加收费";
                }

                // Invariant culture keeps '.' as the decimal point. Quantity shows up to three
                // decimals and price up to two, so quantity 2.5 and price 300 print as "2.5 ×
                // 300".
                var lines = SelectedAddons.Select(x => x.Name + "：" + x.Quantity.ToString("0.###", CultureInfo.InvariantCulture)
                    + " × " + x.Price.ToString("0.##", CultureInfo.InvariantCulture) + " " + x.Unit);
                // The total uses thousands separators and three decimals, e.g. 1234.5 becomes
                // "1,234.500".
                return string.Join("；", lines) + " = " + AddonAmountWan.ToString("#,##0.000", CultureInfo.InvariantCulture) + " 万元";
            }
        }

        public static ChargeReportOptions FromPayload(JToken payload, ChargeStandardResult result)
        {
            // Null when the payload is not a JSON object; metadata then gets defaults and there
            // are no addon inputs.
            var root = payload as JObject;
            var options = new ChargeReportOptions
            {
                OutputTarget = ChargeStandardCalculation.ReadString(payload, "outputTarget", null) == "workbook"
                    ? "workbook" : "sheet",
                AddonMode = NormalizeAddonMode(ChargeStandardCalculation.ReadString(payload, "addonMode", null)),
                Metadata = ChargeReportMetadata.FromPayload(root == null ? null : root["metadata"]),
                SelectedAddons = new List<ChargeAddonSelection>()
            };

            // Requires result and result.Standard to be non-null.
            var addons = ChargeStandardCalculation.GetAddons(result.Standard.Code);
            var addonItems = root == null ? null : root["addonItems"] as JArray;
            // Deferred Select, so items are read only when the rules enumerate them; the inputs
            // stay null when addonItems is missing or not an array.
            var addonInputs = addonItems == null ? null : addonItems.Select(item => new ChargeAddonInput
            {
                Code = ChargeStandardCalculation.ReadString(item, "code", null),
                Quantity = ChargeStandardCalculation.ReadDouble(item, "quantity", 0)
            });
            options.SelectedAddons = ChargeStandardRules.CalculateAddonSelections(addons, options.AddonMode, addonInputs);
            options.AddonAmountWan = options.SelectedAddons.Sum(item => item.AmountWan);
            // Runs last because the check reads AddonAmountWan, which is set on the line above.
            options.CheckPassed = ValidateReportNumbers(result, options);
            return options;
        }

        /// <summary>
        /// Matching ignores case; null, empty or unknown values fall back to "none".
        /// </summary>
        private static string NormalizeAddonMode(string value)
        {
            if (string.Equals(value, "separate", StringComparison.OrdinalIgnoreCase))
            {
                return "separate";
            }

            if (string.Equals(value, "included", StringComparison.OrdinalIgnoreCase))
            {
                return "included";
            }

            return "none";
        }

        /// <summary>
        /// After rejecting NaN or infinite fees, recomputes adjusted = base × factor and discounted
        /// = adjusted × discount. Base 10, factor 1.2 and discount 0.9 give 12 and 10.8. Each
        /// stored value must be within 0.0001 of these, and the addon total must not be negative.
        /// </summary>
        private static bool ValidateReportNumbers(ChargeStandardResult result, ChargeReportOptions options)
        {
            if (double.IsNaN(result.BaseFeeWan) || double.IsInfinity(result.BaseFeeWan))
            {
                return false;
            }

            if (double.IsNaN(result.AdjustedFeeWan) || double.IsInfinity(result.AdjustedFeeWan))
            {
                return false;
            }

            if (double.IsNaN(result.DiscountedFeeWan) || double.IsInfinity(result.DiscountedFeeWan))
            {
                return false;
            }

            var expectedAdjusted = result.BaseFeeWan * result.Factor.Factor;
            var expectedDiscounted = expectedAdjusted * result.DiscountFactor;
            return Math.Abs(expectedAdjusted - result.AdjustedFeeWan) < 0.0001
                && Math.Abs(expectedDiscounted - result.DiscountedFeeWan) < 0.0001
                && options.AddonAmountWan >= 0;
        }
    }

    internal class ChargeReportMetadata
    {
        public string ProjectName { get; set; }
        public string CompileDate { get; set; }
        public string CompanyName { get; set; }
        public string Compiler { get; set; }
        public string Version { get; set; }

        public static ChargeReportMetadata FromPayload(JToken payload)
        {
            return new ChargeReportMetadata
            {
                ProjectName = GetText(payload, "projectName"),
                CompileDate = string.IsNullOrWhiteSpace(GetText(payload, "compileDate")) ? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : GetText(payload, "compileDate"),
                CompanyName = GetText(payload, "companyName"),
                Compiler = GetText(payload, "compiler"),
                Version = string.IsNullOrWhiteSpace(GetText(payload, "version")) ? "V1.0" : GetText(payload, "version")
            };
        }

        /// <summary>
        /// Missing or blank fields come back as a single space and other values are trimmed, so the
        /// IsNullOrWhiteSpace checks above still detect them.
        /// </summary>
        private static string GetText(JToken payload, string name)
        {
            var value = ChargeStandardCalculation.ReadString(payload, name, " ");
            return string.IsNullOrWhiteSpace(value) ? " " : value.Trim();
        }
    }

    internal class ChargeReportTierRow
    {
        public string RangeText { get; set; }
        public double Rate { get; set; }
        public string RateUnit { get; set; }
        public double SegmentBase { get; set; }
        public double SegmentAmount { get; set; }
        public double AccumulatedAmount { get; set; }
        public string Formula { get; set; }
    }
}
