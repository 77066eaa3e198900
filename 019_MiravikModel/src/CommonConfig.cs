namespace Miravik.Model
{
    /// <summary>
    /// 公共配置
    /// </summary>
    public static class CommonConfig
    {
        /// <summary>
        /// 站点编码（批注作者的最后兜底值），"0" 表示未设置
        /// </summary>
        public static string StationCode = "0";
    }
}
