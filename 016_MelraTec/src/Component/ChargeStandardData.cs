/*
 * Defines the records that describe a charge standard: header, consulting items, rate brackets,
 * professional factors and addons, plus the startup payload and result shapes. It also holds a
 * static catalog of standard definitions. Lookups go by code, exact and case-sensitive, or by UI
 * button id, case-insensitive with one alternate id rewritten first. Entry derives the region,
 * city, year, category and search aliases from the code's underscore-separated segments, and asks
 * ChargeStandardRules whether the standard can be calculated. The catalog array is private and
 * Definitions hands out a copy, while the definition objects themselves are shared and read-only
 * from outside.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelraTec.Component
{
    /// <summary>
    /// Catalog record whose properties all have private setters, so the values fixed in the
    /// constructor stay the same for every caller sharing an instance.
    /// </summary>
    public class ChargeStandardDefinition
    {
        public ChargeStandardDefinition(
            string code,
            string buttonId,
            string name,
            string basis,
            string templatePath,
            int sortNo)
        {
            Code = code;
            ButtonId = buttonId;
            Name = name;
            Basis = basis;
            TemplatePath = templatePath;
            SortNo = sortNo;
        }

        public string Code { get; private set; }
        /// <summary>
        /// ButtonId ties the definition to a UI command; GetByButtonId matches it
        /// case-insensitively.
        /// </summary>
        public string ButtonId { get; private set; }
        public string Name { get; private set; }
        public string Basis { get; private set; }
        /// <summary>
        /// TemplatePath is a relative path under Model\\ to an .xltx workbook template.
        /// </summary>
        public string TemplatePath { get; private set; }
        public int SortNo { get; private set; }
    }

    /// <summary>
    /// Header row for a standard, holding the defaults a calculation starts from. The built-in ZJX
    /// data sets CalculationMode to ProgressiveRate, decimals to 3 and both units to 万元.
    /// </summary>
    public class ChargeStandard
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Basis { get; set; }
        public string TemplatePath { get; set; }
        public string CalculationMode { get; set; }
        public string FactorSelectionLabel { get; set; }
        public string DefaultBaseUnit { get; set; }
        public string DefaultResultUnit { get; set; }
        public int DefaultDecimals { get; set; }
        public string DefaultItemCode { get; set; }
        public string DefaultProfessionalFactorCode { get; set; }
        /// <summary>
        /// DefaultBaseValue is expressed in DefaultBaseUnit; the built-in data uses 220000 万元.
        /// </summary>
        public double DefaultBaseValue { get; set; }
        public double DefaultDiscountFactor { get; set; }
        public int SortNo { get; set; }
    }

    /// <summary>
    /// One consulting service under a standard. Its Code is what ChargeRateBracket.ItemCode and
    /// DefaultItemCode refer to, and BaseName names the amount the fee is charged on.
    /// </summary>
    public class ChargeConsultingItem
    {
        public int Id { get; set; }
        public string StandardCode { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string WorkContent { get; set; }
        public string BaseName { get; set; }
        public int SortNo { get; set; }
    }

    /// <summary>
    /// One band of a rate table, where a null UpperBound marks the open top band. In the built-in
    /// data the bands read lower-exclusive and upper-inclusive (e.g. 200＜X≤500), and Rate is in ‰,
    /// so 3 means 0.3%.
    /// </summary>
    public class ChargeRateBracket
    {
        public int Id { get; set; }
        public string StandardCode { get; set; }
        public string ItemCode { get; set; }
        /// <summary>
        /// The built-in data never sets FactorCode, so its brackets are not tied to any
        /// professional factor.
        /// </summary>
        public string FactorCode { get; set; }
        public double LowerBound { get; set; }
        public double? UpperBound { get; set; }
        public string RangeText { get; set; }
        public double Rate { get; set; }
        public string RateUnit { get; set; }
        public int SortNo { get; set; }
    }

    /// <summary>
    /// Professional multiplier chosen per project type, for example 0.8 for roads and 1.2 for
    /// installation in the built-in data.
    /// </summary>
    public class ChargeProfessionalFactor
    {
        public int Id { get; set; }
        public string StandardCode { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public double Factor { get; set; }
        public int SortNo { get; set; }
    }

    /// <summary>
    /// Extra charge priced per Unit, for example 12 元/吨 of rebar weight. ChargeAddonSelection
    /// carries the chosen quantity and amount.
    /// </summary>
    public class ChargeAddon
    {
        public int Id { get; set; }
        public string StandardCode { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string BaseName { get; set; }
        public double Price { get; set; }
        public string Unit { get; set; }
        public int SortNo { get; set; }
    }

    /// <summary>
    /// Payload for opening a standard's screen: the header, its lists, the catalog entry and help
    /// text. AvailableFactorsByItem maps an item code to the factor codes offered with it.
    /// </summary>
    public class ChargeStandardStartup
    {
        public string Title { get; set; }
        public string[] HelpItems { get; set; }
        public ChargeStandard Standard { get; set; }
        public List<ChargeConsultingItem> Items { get; set; }
        public List<ChargeProfessionalFactor> Factors { get; set; }
        public List<ChargeAddon> Addons { get; set; }
        public List<ChargeRateBracket> Brackets { get; set; }
        public ChargeStandardCatalogEntry CatalogEntry { get; set; }
        public Dictionary<string, List<string>> AvailableFactorsByItem { get; set; }
    }

    /// <summary>
    /// Outcome of one calculation. Each fee stage (base, adjusted and discounted) is kept in Wan,
    /// Value and Text forms. Steps holds the per-bracket trace, and the Addon and Final fields
    /// together with IsAddonIncluded record the addon part and the overall fee.
    /// </summary>
    public class ChargeStandardResult
    {
        public ChargeStandard Standard { get; set; }
        public ChargeConsultingItem Item { get; set; }
        public ChargeProfessionalFactor Factor { get; set; }
        public List<ChargeRateBracket> Brackets { get; set; }
        public double BaseValue { get; set; }
        public string BaseUnit { get; set; }
        public double BaseValueWan { get; set; }
        public string ResultUnit { get; set; }
        public int Decimals { get; set; }
        public double DiscountFactor { get; set; }
        public double BaseFeeWan { get; set; }
        public double AdjustedFeeWan { get; set; }
        public double DiscountedFeeWan { get; set; }
        public double BaseFeeValue { get; set; }
        public double AdjustedFeeValue { get; set; }
        public double DiscountedFeeValue { get; set; }
        public string BaseFeeText { get; set; }
        public string AdjustedFeeText { get; set; }
        public string DiscountedFeeText { get; set; }
        public string HitRangeText { get; set; }
        public List<ChargeStandardStep> Steps { get; set; }
        public double AddonAmountWan { get; set; }
        public string AddonAmountText { get; set; }
        public double FinalFeeWan { get; set; }
        public string FinalFeeText { get; set; }
        public bool IsAddonIncluded { get; set; }
    }

    /// <summary>
    /// One row of a calculation trace. It carries a bracket's range text and rate, the segment base
    /// and amount, the running AccumulatedAmount and a display Formula.
    /// </summary>
    public class ChargeStandardStep
    {
        public int SortNo { get; set; }
        public string RangeText { get; set; }
        public double Rate { get; set; }
        public string RateUnit { get; set; }
        public double SegmentBase { get; set; }
        public double SegmentAmount { get; set; }
        public double AccumulatedAmount { get; set; }
        public string Formula { get; set; }
    }

    /// <summary>
    /// Search and display record built by ChargeStandardCatalog.Entry from a definition; the
    /// region, year and category are derived from the code rather than stored in the definition.
    /// </summary>
    public sealed class ChargeStandardCatalogEntry
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Basis { get; set; }
        public string RegionCode { get; set; }
        public string RegionName { get; set; }
        public string CityName { get; set; }
        public string RegionLevel { get; set; }
        public int Year { get; set; }
        public string Category { get; set; }
        public int SortNo { get; set; }
        public string Aliases { get; set; }
        public string SourceNotice { get; set; }
        /// <summary>
        /// Entry always sets TemplateAvailable to true. CalculationAvailable is true only when
        /// ChargeStandardRules.ReviewReason returns null, and in that case UnavailableReason is
        /// null too.
        /// </summary>
        public bool TemplateAvailable { get; set; }
        public bool CalculationAvailable { get; set; }
        public string UnavailableReason { get; set; }
    }

    public static class ChargeStandardCatalog
    {
        /// <summary>
        /// Matches the code that ChargeStandardBuiltInData.CreateZjx2013 looks up for its built-in
        /// dataset.
        /// </summary>
        public const string DefaultCode = "ZJX_2013_35";
        /// <summary>
        /// Entry copies this text unchanged into every catalog entry.
        /// </summary>
        public const string SourceNotice = "沿用插件收录的历史收费资料，仅作分档基础费用测算；最低收费、效益收费及其他条款请结合原文件和合同另行核实，未核定现行有效性。";

        /// <summary>
        /// Constructor arguments are code, button id, name, basis, template path and sort number.
        /// Each code begins with a region token before the first underscore, which Entry reads; the
        /// HEBEI, HUBEI and HUNAN tokens are each shared by several standards. SortNo values are
        /// spaced by ten, so 145 and 315 fit between their neighbours.
        /// </summary>
        private static readonly ChargeStandardDefinition[] StandardDefinitions = new[]
        {
            new ChargeStandardDefinition("ZJX_2013_35", "btnZJX2013ChargeCalculation", "中价协[2013]35号文造价咨询收费标准", "中价协[2013]35号《关于规范工程造价咨询服务收费的通知》", "Model\\中价协(2013)35号《收费标准》.xltx", 10),
            new ChargeStandardDefinition("XINJIANG_2002", "btnChargesXingJiangCalculation", "2002年新疆省造价咨询收费标准", "2002年新疆省造价咨询收费标准", "Model\\2002年新疆省造价咨询收费标准.xltx", 20),
            new ChargeStandardDefinition("SHANGHAI_2005", "btnChargesShangHaiCalculation", "2005年上海市造价咨询收费标准", "2005年上海市造价咨询收费标准", "Model\\2005年上海市造价咨询收费标准.xltx", 30),
            new ChargeStandardDefinition("HEBEI_TANGSHAN_2006", "btnChargesHeBeiTangShanCalculation", "2006年河北（唐山）省造价咨询收费标准", "2006年河北（唐山）省造价咨询收费标准", "Model\\2006年河北（唐山）省造价咨询收费标准.xltx", 40),
            new ChargeStandardDefinition("ANHUI_2007", "btnChargesAnHuiCalculation", "2007年安徽省造价咨询收费标准", "2007年安徽省造价咨询收费标准", "Model\\2007年安徽省造价咨询收费标准.xltx", 50),
            new ChargeStandardDefinition("SHANDONG_2007", "btnChargesShanDongCalculation", "2007年山东省造价咨询收费标准", "2007年山东省造价咨询收费标准", "Model\\2007年山东省造价咨询收费标准.xltx", 60),
            new ChargeStandardDefinition("SICHUAN_2008", "btnChargesSIChuanCalculation", "2008年四川省造价咨询收费标准", "2008年四川省造价咨询收费标准", "Model\\2008年四川省造价咨询收费标准.xltx", 70),
            new ChargeStandardDefinition("TIANJIN_2008", "btnChargesTianJinCalculation", "2008年天津市造价咨询收费标准", "2008年天津市造价咨询收费标准", "Model\\2008年天津市造价咨询收费标准.xltx", 80),
            new ChargeStandardDefinition("HENAN_2008", "btnChargesHeNanCalculation", "2008年河南省造价咨询收费标准", "2008年河南省造价咨询收费标准", "Model\\2008年河南省造价咨询收费标准.xltx", 90),
            new ChargeStandardDefinition("ZHEJIANG_2009", "btnChargesZheJiangCalculation", "2009年浙江省造价咨询收费标准", "2009年浙江省造价咨询收费标准", "Model\\2009年浙江省造价咨询收费标准.xltx", 100),
            new ChargeStandardDefinition("GUANGDONG_2011", "btnChargesGuangDongCalculation", "2011年广东省造价咨询收费标准", "2011年广东省造价咨询收费标准", "Model\\2011年广东省造价咨询收费标准.xltx", 110),
            new ChargeStandardDefinition("YUNNAN_2012", "btnChargesYunNanCalculation", "2012年云南省造价咨询收费标准", "2012年云南省造价咨询收费标准", "Model\\2012年云南省造价咨询收费标准.xltx", 120),
            new ChargeStandardDefinition("NINGXIA_2012", "btnChargesNingXiaCalculation", "2012年宁夏自治区造价咨询收费标准", "2012年宁夏自治区造价咨询收费标准", "Model\\2012年宁夏自治区造价咨询收费标准.xltx", 130),
            new ChargeStandardDefinition("HUBEI_2012", "btnChargesHuBeiCalculation", "2012年湖北省造价咨询收费标准", "2012年湖北省造价咨询收费标准", "Model\\2012年湖北省造价咨询收费标准.xltx", 140),
            new ChargeStandardDefinition("HUBEI_2012_149", "btnChargesHuBei149Calculation", "湖北省建筑工程造价咨询服务收费标准", "鄂价工服〔2012〕149号", "Model\\湖北省建设工程造价收费标准（鄂价工服规2012  149）.xltx", 145),
            new ChargeStandardDefinition("GUIZHOU_2012", "btnChargesGuiZhouCalculation", "2012年贵州省造价咨询收费标准", "2012年贵州省造价咨询收费标准", "Model\\2012年贵州省造价咨询收费标准.xltx", 150),
            new ChargeStandardDefinition("LIAONING_2013", "btnChargesLiaoNingCalculation", "2013年辽宁省造价咨询收费标准", "2013年辽宁省造价咨询收费标准", "Model\\2013年辽宁省造价咨询收费标准.xltx", 160),
            new ChargeStandardDefinition("HEILONGJIANG_2013", "btnChargesHeiLongJiangCalculation", "2013年黑龙江造价咨询收费标准", "2013年黑龙江造价咨询收费标准", "Model\\2013年黑龙江造价咨询收费标准.xltx", 170),
            new ChargeStandardDefinition("SHANXI_2014", "btnChargesShanXiCalculation", "2014年山西省造价咨询收费标准", "2014年山西省造价咨询收费标准", "Model\\2014年山西省造价咨询收费标准.xltx", 180),
            new ChargeStandardDefinition("JIANGSU_2014", "btnChargesJiangSuCalculation", "2014年江苏省造价咨询收费标准", "2014年江苏省造价咨询收费标准", "Model\\2014年江苏省造价咨询收费标准.xltx", 190),
            new ChargeStandardDefinition("GANSU_2014", "btnChargesGanSuCalculation", "2014年甘肃造价咨询收费标准", "2014年甘肃造价咨询收费标准", "Model\\2014年甘肃造价咨询收费标准.xltx", 200),
            new ChargeStandardDefinition("SHAANXI_2014", "btnChargesShanXiSCalculation", "2014年陕西省造价咨询收费标准", "2014年陕西省造价咨询收费标准", "Model\\2014年陕西省造价咨询收费标准.xltx", 210),
            new ChargeStandardDefinition("BEIJING_2015", "btnChargesBingJingCalculation", "2015年北京市造价咨询收费标准", "2015年北京市造价咨询收费标准", "Model\\2015年北京市造价咨询收费标准.xltx", 220),
            new ChargeStandardDefinition("JIANGXI_2015", "btnChargesJiangXiCalculation", "2015年江西省造价咨询收费标准", "2015年江西省造价咨询收费标准", "Model\\2015年江西省造价咨询收费标准.xltx", 230),
            new ChargeStandardDefinition("NEIMENG_2016", "btnChargesNeiMengCalculation", "2016年内蒙古造价咨询收费标准", "2016年内蒙古造价咨询收费标准", "Model\\2016年内蒙古造价咨询收费标准.xltx", 240),
            new ChargeStandardDefinition("HEBEI_2017", "btnChargesHeBeiCalculation", "2017年河北省造价咨询收费标准", "2017年河北省造价咨询收费标准", "Model\\2017年河北省造价咨询收费标准.xltx", 250),
            new ChargeStandardDefinition("SHENZHEN_2019", "btnChargesShenZhenCalculation", "2019年深圳市造价咨询收费标准", "2019年深圳市造价咨询收费标准", "Model\\2019年深圳市造价咨询收费标准.xltx", 260),
            new ChargeStandardDefinition("GUANGXI_2019", "btnChargesGuangXiCalculation", "广西建设工程造价咨询服务行业收费参考标准 桂价协字〔2019〕15号", "桂价协字〔2019〕15号", "Model\\广西建设工程造价咨询服务行业收费参考标准 桂价协字〔2019〕15号.xltx", 270),
            new ChargeStandardDefinition("JILIN_2020", "btnChargesJiLinCalculation", "2020年吉林省造价咨询收费标准", "2020年吉林省造价咨询收费标准", "Model\\2020年吉林省造价咨询收费标准.xltx", 280),
            new ChargeStandardDefinition("HAINAN_2020", "btnChargesHaiNanCalculation", "2020年海南省造价咨询收费标准", "2020年海南省造价咨询收费标准", "Model\\2020年海南省造价咨询收费标准.xltx", 290),
            new ChargeStandardDefinition("FUJIAN_2020", "btnChargesFuJianCalculation", "2020年福建省造价咨询收费标准", "2020年福建省造价咨询收费标准", "Model\\2020年福建省造价咨询收费标准.xltx", 300),
            new ChargeStandardDefinition("HUNAN_TRAFFIC_2012", "btnChargesHuNanJaiotaoCalculation", "湖南省交通行业（公路水运）造价文件审查及编制收费标准", "湘交规划〔2012〕84号", "Model\\湖南省交通行业造价文件审查及编制收费计算 湘交规划〔2012〕84号.xltx", 310),
            new ChargeStandardDefinition("HUNAN_2009", "btnChargesHuNan2009Calculation", "湖南省建设工程造价咨询服务收费指导标准", "湘价服〔2009〕81号", "Model\\《湖南省建设工程造价咨询服务收费管理办法》湘价服〔2009〕81号.xltx", 315),
            new ChargeStandardDefinition("HUNAN_CHANGE_2012", "btnChargesHuNanBiangengCalculation", "湖南省公路工程设计变更审查收费标准", "湘交规划〔2012〕84号", "Model\\湖南省交通行业设计变更审查收费标准 湘交规划〔2012〕84号.xltx", 320),
            new ChargeStandardDefinition("HUNAN_LEDGER_2012", "btnChargesHuNanTaiZhangCalculation", "湖南省交通行业台帐编制审查费计算", "湘交规划〔2012〕84号", "Model\\湖南省交通行业台帐编制审查收费标准 湘交规划〔2012〕84号.xltx", 330),
            new ChargeStandardDefinition("CHONGQING_2013", "btnChargesChongQingCalculation", "重庆市工程造价咨询收费计算", "渝价〔2013〕428号", "Model\\重庆市物价局关于工程造价咨询服务收费标准的通知渝价〔2013〕428号.xltx", 340)
        };
        /// <summary>
        /// Returns a fresh array copy on each read, so callers cannot replace or reorder catalog
        /// slots; the definition objects inside are shared.
        /// </summary>
        public static ChargeStandardDefinition[] Definitions { get { return StandardDefinitions.ToArray(); } }

        /// <summary>
        /// Exact, case-sensitive match on Code. Unlike GetByButtonId, it returns null when nothing
        /// matches rather than throwing.
        /// </summary>
        public static ChargeStandardDefinition Find(string code)
        {
            return StandardDefinitions.FirstOrDefault(x => string.Equals(x.Code, code, System.StringComparison.Ordinal));
        }

        public static ChargeStandardDefinition GetByButtonId(string buttonId)
        {
            // Rewrites the alternate id btnChargesHuNan9Calculation to the HUNAN_2009 button id,
            // so both ids resolve to the same definition.
            if (string.Equals(buttonId, "btnChargesHuNan9Calculation", System.StringComparison.OrdinalIgnoreCase))
            {
                buttonId = "btnChargesHuNan2009Calculation";
            }
            // Ids that differ only in letter case still match, and the first match in array order
            // is returned.
            var definition = StandardDefinitions.FirstOrDefault(x => string.Equals(x.ButtonId, buttonId, System.StringComparison.OrdinalIgnoreCase));
            if (definition == null)
            {
                // An unknown id raises ArgumentException naming the buttonId parameter instead of
                // returning null.
                throw new System.ArgumentException("未找到该功能对应的收费标准，请重新选择收费标准。", "buttonId");
            }
            return definition;
        }

        /// <summary>
        /// Derives a catalog entry purely from the definition's code and fields; definition must
        /// not be null.
        /// </summary>
        public static ChargeStandardCatalogEntry Entry(ChargeStandardDefinition definition)
        {
            var region = "";
            var regionName = "";
            var aliasRegion = "";
            // Switches on the code's first underscore segment. HEBEI_TANGSHAN_2006 and HEBEI_2017
            // both map to 13/河北, and SHENZHEN maps to 44/广东, the same as GUANGDONG, with both
            // pinyin aliases. A prefix that matches no case leaves all three values empty.
            switch (definition.Code.Split('_')[0]) { case "ZJX": region = "CN"; regionName = "全国"; aliasRegion = "quanguo"; break; case "XINJIANG": region = "65"; regionName = "新疆"; aliasRegion = "xinjiang"; break; case "SHANGHAI": region = "31"; regionName = "上海"; aliasRegion = "shanghai"; break; case "HEBEI": region = "13"; regionName = "河北"; aliasRegion = "hebei"; break; case "ANHUI": region = "34"; regionName = "安徽"; aliasRegion = "anhui"; break; case "SHANDONG": region = "37"; regionName = "山东"; aliasRegion = "shandong"; break; case "SICHUAN": region = "51"; regionName = "四川"; aliasRegion = "sichuan"; break; case "TIANJIN": region = "12"; regionName = "天津"; aliasRegion = "tianjin"; break; case "HENAN": region = "41"; regionName = "河南"; aliasRegion = "henan"; break; case "ZHEJIANG": region = "33"; regionName = "浙江"; aliasRegion = "zhejiang"; break; case "GUANGDONG": region = "44"; regionName = "广东"; aliasRegion = "guangdong"; break; case "YUNNAN": region = "53"; regionName = "云南"; aliasRegion = "yunnan"; break; case "NINGXIA": region = "64"; regionName = "宁夏"; aliasRegion = "ningxia"; break; case "HUBEI": region = "42"; regionName = "湖北"; aliasRegion = "hubei"; break; case "GUIZHOU": region = "52"; regionName = "贵州"; aliasRegion = "guizhou"; break; case "LIAONING": region = "21"; regionName = "辽宁"; aliasRegion = "liaoning"; break; case "HEILONGJIANG": region = "23"; regionName = "黑龙江"; aliasRegion = "heilongjiang"; break; case "SHANXI": region = "14"; regionName = "山西"; aliasRegion = "shanxi"; break; case "JIANGSU": region = "32"; regionName = "江苏"; aliasRegion = "jiangsu"; break; case "GANSU": region = "62"; regionName = "甘肃"; aliasRegion = "gansu"; break; case "SHAANXI": region = "61"; regionName = "陕西"; aliasRegion = "shaanxi"; break; case "BEIJING": region = "11"; regionName = "北京"; aliasRegion = "beijing"; break; case "JIANGXI": region = "36"; regionName = "江西"; aliasRegion = "jiangxi"; break; case "NEIMENG": region = "15"; regionName = "内蒙古"; aliasRegion = "neimenggu"; break; case "SHENZHEN": region = "44"; regionName = "广东"; aliasRegion = "shenzhen guangdong"; break; case "GUANGXI": region = "45"; regionName = "广西"; aliasRegion = "guangxi"; break; case "JILIN": region = "22"; regionName = "吉林"; aliasRegion = "jilin"; break; case "HAINAN": region = "46"; regionName = "海南"; aliasRegion = "hainan"; break; case "FUJIAN": region = "35"; regionName = "福建"; aliasRegion = "fujian"; break; case "HUNAN": region = "43"; regionName = "湖南"; aliasRegion = "hunan"; break; case "CHONGQING": region = "50"; regionName = "重庆"; aliasRegion = "chongqing"; break; }
            // Only HEBEI_TANGSHAN_2006 and SHENZHEN_2019 get a city; every other code gets an
            // empty city, which also decides RegionLevel below.
            var city = definition.Code == "HEBEI_TANGSHAN_2006" ? "唐山" : definition.Code == "SHENZHEN_2019" ? "深圳" : "";
            // Year is the first segment that parses to a number from 1900 to 2100, otherwise 0.
            // For HUBEI_2012_149 the segments map to 0, 2012 and 0, giving 2012; in ZJX_2013_35
            // the 35 is out of range and ignored.
            var year = definition.Code.Split('_').Select(x => { int value; return int.TryParse(x, out value) && value >= 1900 && value <= 2100 ? value : 0; }).FirstOrDefault(x => x > 0);
            // Only the three Hunan transport codes get a special category; every other code,
            // including HUNAN_2009, falls back to 建设工程.
            var category = definition.Code == "HUNAN_CHANGE_2012" ? "公路设计变更" : definition.Code == "HUNAN_LEDGER_2012" ? "交通台帐" : definition.Code == "HUNAN_TRAFFIC_2012" ? "公路水运" : "建设工程";
            // RegionLevel is national for ZJX, city when a city was set, and province otherwise.
            // Aliases joins its parts with spaces, so an empty city leaves a double space, as in
            // 湖北  hubei HUBEI_2012. ReviewReason is called twice with the same code.
            return new ChargeStandardCatalogEntry { Code = definition.Code, Name = definition.Name, Basis = definition.Basis, RegionCode = region, RegionName = regionName, CityName = city, RegionLevel = definition.Code.Split('_')[0] == "ZJX" ? "national" : city.Length > 0 ? "city" : "province", Year = year, Category = category, SortNo = definition.SortNo, Aliases = regionName + " " + city + " " + aliasRegion + " " + definition.Code, SourceNotice = SourceNotice, TemplateAvailable = true, CalculationAvailable = ChargeStandardRules.ReviewReason(definition.Code) == null, UnavailableReason = ChargeStandardRules.ReviewReason(definition.Code) };
        }
    }
}
