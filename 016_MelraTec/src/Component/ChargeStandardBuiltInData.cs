/*
 * Builds the in-memory dataset for the ZJX_2013_35 standard. It holds a header copied from the
 * catalog definition plus fixed defaults, eight consulting items with six rate brackets each,
 * thirteen professional factors and two addons. ChargeStandardData is only a container whose lists
 * start empty, so the helpers can append to them straight away. Every helper stamps its rows with
 * data.Standard.Code, so the Standard header must be assigned before the first Add call.
 */
using System.Collections.Generic;

namespace MelraTec.Component
{
    /// <summary>
    /// Container for one standard's full dataset. Items, Factors, Addons and Brackets are linked
    /// only by matching StandardCode and item codes, not by object references.
    /// </summary>
    public sealed class ChargeStandardData
    {
        public ChargeStandard Standard { get; set; }
        public List<ChargeConsultingItem> Items { get; set; } = new List<ChargeConsultingItem>();
        public List<ChargeProfessionalFactor> Factors { get; set; } = new List<ChargeProfessionalFactor>();
        public List<ChargeAddon> Addons { get; set; } = new List<ChargeAddon>();
        public List<ChargeRateBracket> Brackets { get; set; } = new List<ChargeRateBracket>();
    }

    public static class ChargeStandardBuiltInData
    {
        /// <summary>
        /// Builds a new dataset on each call, so callers may edit the lists without affecting later
        /// calls.
        /// </summary>
        public static ChargeStandardData CreateZjx2013()
        {
            // Depends on the catalog holding this code: Find returns null otherwise, and the
            // property reads below would throw.
            var definition = ChargeStandardCatalog.Find("ZJX_2013_35");
            var data = new ChargeStandardData
            {
                Standard = new ChargeStandard
                {
                    Code = definition.Code,
                    Name = definition.Name,
                    Basis = definition.Basis,
                    TemplatePath = definition.TemplatePath,
                    CalculationMode = "ProgressiveRate",
                    FactorSelectionLabel = "专业工程",
                    DefaultBaseUnit = "万元",
                    DefaultResultUnit = "万元",
                    DefaultDecimals = 3,
                    DefaultItemCode = "DISPUTE_APPRAISAL",
                    DefaultProfessionalFactorCode = "ROAD",
                    DefaultBaseValue = 220000,
                    DefaultDiscountFactor = 0.8,
                    SortNo = 10
                }
            };
            // Each rate array lists six per-mille rates in bracket order, from X≤200 up to
            // X＞50000. AddItem pairs them by index with its fixed bounds.
            AddItem(data, "CONCEPT_ESTIMATE", "工程概算编制", "依据初步设计文件计算工程量，套用概算定额，编制工程概算", "建安工程费用", 10, new[] { 3d, 2.5, 2d, 1.8, 1.6, 1.5 });
            AddItem(data, "BOQ_PREPARATION", "工程量清单编制", "依据施工图设计计算工程量，按工程量清单计价规范编制工程量清单，包括工程量和特征描述", "建安工程费用", 20, new[] { 5d, 4d, 3d, 2.2, 1.8, 1.5 });
            AddItem(data, "CONTROL_PRICE", "招标控制价编制", "依据发布的工程量清单，编制招标控制价", "建安工程费用", 30, new[] { 2d, 1.8, 1.6, 1.4, 1.2, 1d });
            AddItem(data, "BUDGET_PREPARATION", "工程预算编制", "依据施工图设计计算工程量，套用预算定额，编制工程预算", "建安工程费用", 40, new[] { 4d, 3.5, 3d, 2.5, 2d, 1.5 });
            AddItem(data, "SETTLEMENT_REVIEW", "工程结算审查", "依据发承包合同，进行工程量价调整，确定工程结算金额", "建安工程费用", 50, new[] { 8d, 7d, 6d, 5d, 4d, 3d });
            // The zero rates still produce brackets, so WHOLE_PROCESS gets six bracket rows whose
            // first three carry a rate of 0.
            AddItem(data, "WHOLE_PROCESS", "全过程造价咨询", "编制工程量清单、招标控制价、施工过程造价管理、进行工程结算审查", "建安工程费用", 60, new[] { 0d, 0d, 0d, 12d, 10d, 8d });
            AddItem(data, "FINAL_ACCOUNT", "竣工决算编制", "依据工程结算成果文件和财务资料编制竣工决算", "建安工程费用", 70, new[] { 2d, 1.5, 1.2, 1d, 0.8, 0.6 });
            // This is the header's DefaultItemCode; unlike the other items, its base name is the
            // appraisal subject amount rather than construction cost.
            AddItem(data, "DISPUTE_APPRAISAL", "工程造价纠纷鉴定", "对纠纷项目的工程造价以及由此延伸而引起的经济问题，进行鉴别和判断并提供鉴定意见", "鉴定标的额", 80, new[] { 12d, 10d, 8d, 6d, 5d, 4d });
            AddFactor(data, "MUNICIPAL", "市政工程", 0.8, 10);
            AddFactor(data, "HYDRO_POWER", "水利电力工程", 0.9, 20);
            AddFactor(data, "AIRPORT", "机场场道工程", 0.7, 30);
            // ROAD is the header's DefaultProfessionalFactorCode, which gives a default factor of
            // 0.8.
            AddFactor(data, "ROAD", "公路、道路工程", 0.8, 40);
            AddFactor(data, "RAIL_TRANSIT", "城市轨道工程", 0.8, 50);
            AddFactor(data, "BRIDGE_TUNNEL", "桥梁、隧道工程", 0.7, 60);
            AddFactor(data, "PORT", "港口工程", 0.8, 70);
            AddFactor(data, "MINE", "井巷矿山工程", 1.1, 80);
            AddFactor(data, "LANDSCAPE", "园林绿化工程", 1.1, 90);
            AddFactor(data, "DECORATION", "装饰装修工程", 1.2, 100);
            AddFactor(data, "ANTIQUE", "仿古建筑工程", 1.2, 110);
            AddFactor(data, "INSTALLATION", "安装工程", 1.2, 120);
            AddFactor(data, "OTHER", "其他工程", 1d, 130);
            // Addon prices are per unit of rebar weight, for example 12 per tonne (元/吨).
            AddAddon(data, "BOQ_REBAR_DETAIL", "工程量清单钢筋精细计量", "钢筋重量", 12d, "元/吨", 10);
            AddAddon(data, "SETTLEMENT_REBAR_DETAIL", "结算审查钢筋精细计量", "钢筋重量", 18d, "元/吨", 20);
            return data;
        }

        /// <summary>
        /// Adds one item and one bracket per rate, leaving FactorCode unset. rates may have at most
        /// six entries, because the bound and range arrays have six and a longer array would throw
        /// IndexOutOfRangeException.
        /// </summary>
        private static void AddItem(ChargeStandardData data, string code, string name, string content, string baseName, int sortNo, double[] rates)
        {
            data.Items.Add(new ChargeConsultingItem { StandardCode = data.Standard.Code, Code = code, Name = name, WorkContent = content, BaseName = baseName, SortNo = sortNo });
            double[] lower = { 0, 200, 500, 2000, 10000, 50000 };
            // The null upper bound makes the last bracket open-ended. For i = 2 the bracket runs
            // from 500 to 2000 with the text 500＜X≤2000.
            double?[] upper = { 200, 500, 2000, 10000, 50000, null };
            string[] ranges = { "X≤200", "200＜X≤500", "500＜X≤2000", "2000＜X≤10000", "10000＜X≤50000", "X＞50000" };
            for (var i = 0; i < rates.Length; i++)
            {
                // SortNo runs 10, 20, … 60, so brackets sort in range order.
                data.Brackets.Add(new ChargeRateBracket { StandardCode = data.Standard.Code, ItemCode = code, LowerBound = lower[i], UpperBound = upper[i], RangeText = ranges[i], Rate = rates[i], RateUnit = "‰", SortNo = (i + 1) * 10 });
            }
        }

        private static void AddFactor(ChargeStandardData data, string code, string name, double value, int sortNo)
        {
            data.Factors.Add(new ChargeProfessionalFactor { StandardCode = data.Standard.Code, Code = code, Name = name, Factor = value, SortNo = sortNo });
        }

        private static void AddAddon(ChargeStandardData data, string code, string name, string baseName, double value, string unit, int sortNo)
        {
            data.Addons.Add(new ChargeAddon { StandardCode = data.Standard.Code, Code = code, Name = name, BaseName = baseName, Price = value, Unit = unit, SortNo = sortNo });
        }
    }
}
