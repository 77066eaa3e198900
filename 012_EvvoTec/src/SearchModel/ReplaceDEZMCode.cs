using System.ComponentModel;

namespace EvvoTec.SearchModel
{
    /// <summary>
    /// DEZMCode统一处置方式
    /// </summary>
    public enum ReplaceDEZMCode
    {
        /// <summary>
        /// 替换1123
        /// </summary>
        [Description("替换1123")]
        Replace1123,
        /// <summary>
        /// 替换1223
        /// </summary>
        [Description("替换1223")]
        Replace1223,
        /// <summary>
        /// 替换123
        /// </summary>
        [Description("替换123")]
        Replace123,
        /// <summary>
        /// 替换133
        /// </summary>
        [Description("替换133")]
        Replace133,
        /// <summary>
        /// 替换13
        /// </summary>
        [Description("替换13")]
        Replace13,
        /// <summary>
        /// 无需替换
        /// </summary>
        [Description("无需替换")]
        NotReplace,
        /// <summary>
        /// 用1333|133替换
        /// </summary>
        [Description("使用DEZMCode")]
        Replace1333OR133
    }
}
