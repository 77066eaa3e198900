/*
 * Captures a snapshot of the runtime environment as soon as an instance is built. It stores the
 * version string from MiravikInfo.Version and the operating system description. It also records
 * whether the host process is a WPS process whose main window is not WPS Writer. If reading the
 * version throws, the error goes to the console and the properties not yet assigned keep their
 * defaults.
 */
using System;
using Miravik.Common;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Miravik.PowerPoint.Common
{
    [Serializable]
    public class EnvironmentInfo
    {
        // 属性
        public string ExcelVersion { get; private set; }
        public string PluginVersion { get; set; }
        public string OSVersion { get; private set; }
        public bool IsExcelEnvironment { get; set; }
        public EnvironmentInfo()
        {
            // The constructor runs the capture immediately, so each new instance is filled without
            // a separate call.
            Initialize();
        }
        //初始化
        private void Initialize()
        {
            try
            {
                // 获取版本
                ExcelVersion = MiravikInfo.Version;
                // IsExcelApplication catches every exception itself, so a failure in this block
                // can only come from the version read; IsExcelEnvironment and OSVersion then stay
                // false and null.
                IsExcelEnvironment = IsExcelApplication();
                // 获取操作系统信息
                OSVersion = Environment.OSVersion.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"获取环境信息时出错: {ex.Message}");
            }
        }
        /// <summary>
        /// 判断当前进程是否为 WPS（排除 WPS 文字）
        /// </summary>
        private bool IsExcelApplication()
        {
            try
            {
                string processName = System.Diagnostics.Process.GetCurrentProcess().ProcessName.ToUpperInvariant();

                // The name is upper-cased with the invariant culture, so any casing of "wps"
                // matches; every other process name returns false at once.
                if (processName != "WPS")
                {
                    return false;
                }

                // 从主窗口标题区分，排除 WPS 文字
                string title = System.Diagnostics.Process.GetCurrentProcess().MainWindowTitle;
                // Both the Chinese and the English writer titles are excluded; any other title,
                // including an empty one, returns true.
                if (title.Contains("WPS文字") || title.Contains("WPS Writer"))
                {
                    return false;
                }

                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

}
