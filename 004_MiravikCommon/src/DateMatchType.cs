using System;

namespace Miravik.Common
{
    /// <summary>
    /// 日期匹配类型（可组合）
    /// </summary>
    [Flags]
    public enum DateMatchType
    {
        /// <summary>中文日期，如 2024年1月2日</summary>
        Chinese = 1,
        /// <summary>数字日期，如 2024-01-02、2024/1/2</summary>
        Numeric = 2,
        /// <summary>英文日期，如 Jan 2, 2024</summary>
        English = 4,
        /// <summary>中文和数字日期</summary>
        ChineseAndNumeric = Chinese | Numeric,
        /// <summary>全部类型</summary>
        All = Chinese | Numeric | English
    }
}
