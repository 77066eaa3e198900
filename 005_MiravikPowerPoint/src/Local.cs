using Miravik.Common;

namespace Miravik.PowerPoint
{
    /// <summary>
    /// PowerPoint 宿主环境判断。
    /// </summary>
    public class Local : Miravik.Controls.Local
    {
        /// <summary>
        /// 判断当前是否在 Office PowerPoint 中启动
        /// </summary>
        /// <returns>True表示在 Office PowerPoint 中启动，False表示在 WPS 演示中启动</returns>
        public static bool IsRunningInOfficePpt()
        {
            // 宿主探测由 MiravikInfo.MiravikInfoHost（宿主名称，兜底进程名）完成
            return !MiravikInfo.IsWps();
        }
    }
}
