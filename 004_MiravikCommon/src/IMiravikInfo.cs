namespace Miravik.Common
{
    /// <summary>
    /// 宿主提供的运行环境信息（由各插件的宿主实现并赋给 MiravikInfo.MiravikInfoHost）
    /// </summary>
    public interface IMiravikInfo
    {
        /// <summary>当前宿主是否为 WPS</summary>
        bool IsWps { get; }
    }
}
