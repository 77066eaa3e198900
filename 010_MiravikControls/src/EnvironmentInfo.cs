/*
 * Gathers the Excel version, whether the code runs inside Excel, and the operating system version
 * once, when an instance is built. A failure is logged and leaves the properties not yet filled at
 * their defaults. PluginVersion is not filled here and is left for callers to set.
 */
using Miravik.Common;
using System;
namespace Miravik.Controls

{
    [Serializable]

    public class EnvironmentInfo
    {
        /// <summary>
        /// Excel版本
        /// </summary>
        public string ExcelVersion { get; private set; }

        /// <summary>
        /// 插件版本号
        /// </summary>
        public string PluginVersion { get; set; }

        /// <summary>
        /// 操作系统版本
        /// </summary>
        public string OSVersion { get; private set; }

        /// <summary>
        /// 如果是Excel环境标签属性为True,否则为False
        /// </summary>
        public bool IsExcelEnvironment { get; set; }

        public EnvironmentInfo()
        {
            Initialize();
        }

        private void Initialize()
        {
            try
            {
                // The steps run in this order, so if reading the Excel application throws,
                // IsExcelEnvironment stays false and OSVersion stays null.
                ExcelVersion = ExcelHandler.Instance.xlApp.Version;
                IsExcelEnvironment = Local.IsRunningInExcel();
                OSVersion = Environment.OSVersion.ToString();
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info($"获取环境信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 通过检查当前应用程序的活动窗口是否为Excel窗口来判断是否为WPS环境
        /// </summary>
        /// <returns></returns>
        private bool IsExcelApplication()
        {
            try
            {
                // Only whether reading ActiveWindow succeeds matters; a COMException gives false,
                // and any other exception is logged and treated as true.
                var _ = ExcelHandler.Instance.xlApp.ActiveWindow;
                return true; // 如果能够访问活动窗口，则可能是Excel
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false; // 不是Excel环境
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info($"判断 WPS/Excel 环境失败，按 Excel 处理: {ex.Message}");
                return true;
            }
        }
    }
}
