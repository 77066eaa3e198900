using Miravik.Common;

namespace Miravik.Word
{
    /// <summary>
    /// 宿主判断（Word 版）：当前加载项运行在哪个文字处理程序中。
    /// </summary>
    public static class Local
    {
        /// <summary>
        /// 是否运行在 Microsoft Office Word 中（不是 WPS 文字）。宿主信息由加载项启动时设置的 MiravikInfo 宿主提供。
        /// </summary>
        public static bool IsRunningInOfficeWord()
        {
            return !MiravikInfo.IsWps();
        }
    }
}
