/*
 * Holds the advanced-search filters for several query kinds as static fields, so a value set by
 * one screen is seen by every later reader until it is changed. Each default value means no
 * filtering. The inventory class also turns its construction-time choice into a "start,end"
 * date-range string measured back from the current clock.
 */
using System;

namespace Miravik.Mix.Common
{
    // 查询的高级检索条件：所选条件保存在静态字段中，查询时读取；默认值表示不加筛选。

    /// <summary>定额高级检索：所选定额标准（"0" 为全部标准）。</summary>
    public class AdvancedQuery_Quota
    {
        public static string ENodeID = "0";
    }

    /// <summary>名词高级检索：所选名词类别（9999 为全部类别）。</summary>
    public class AdvancedQuery_Noun
    {
        public static object ENode = 9999;
    }

    /// <summary>材料价格高级检索：地区（"全部地区" 为不限）、城市和发布日期区间（未选为 DateTime.MinValue）。</summary>
    public class AdvancedQuery_material
    {
        public static string province = "全部地区";
        public static string city = string.Empty;
        public static DateTime start = DateTime.MinValue;
        public static DateTime end = DateTime.MinValue;
    }

    /// <summary>清单单价高级检索：工程所在地、项目类别、工程类型（"0" 为不限）和建设时间。</summary>
    public class AdvancedQuery_Inventory
    {
        public static string province = "全部地区";
        public static string Category = string.Empty;
        public static string RoadClass = "0";
        public static string ConstructionTime = string.Empty;

        /// <summary>建设时间区间 "起,止"（yyyy-MM-dd；未选建设时间时两端为空）。</summary>
        public string Inventory()
        {
            // An empty choice yields ",", so both ends split out as empty strings.
            if (string.IsNullOrEmpty(ConstructionTime)) return ",";
            DateTime now = DateTime.Now;
            if (ConstructionTime == "10年以前项目")
                return "," + now.AddYears(-10).ToString("yyyy-MM-dd");
            int years;
            // A number of years N gives the date N years ago, a comma, then today. For example,
            // "3" yields the date three years back followed by today. Any other text also falls
            // back to ",".
            return int.TryParse(ConstructionTime, out years)
                ? now.AddYears(-years).ToString("yyyy-MM-dd") + "," + now.ToString("yyyy-MM-dd")
                : ",";
        }
    }
}
