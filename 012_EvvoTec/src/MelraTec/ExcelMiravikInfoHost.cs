/*
 * Tells whether the Excel host is WPS, detecting it on the first read of IsWps and caching the
 * answer for all later reads.
 */
using Miravik.Common;
using EvvoTec;
using System;
using System.Diagnostics;

namespace MelraTec
{
    /// <summary>
    /// Excel 环境下的应用上下文信息提供器
    /// </summary>
    public class ExcelMiravikInfoHost : IMiravikInfo
    {
        /// <summary>
        /// Null until IsWps is first read, so detection runs at most once per instance.
        /// </summary>
        private bool? _isWps;

        /// <summary>
        /// 当前是否运行在 WPS 中
        /// </summary>
        public bool IsWps
        {
            get
            {
                if (!_isWps.HasValue)
                {
                    _isWps = DetectWps();
                }
                return _isWps.Value;
            }
        }

        /// <summary>
        /// 检测当前 Excel 宿主是否为 WPS
        /// </summary>
        private bool DetectWps()
        {
            try
            {
                // Upper-cased so the WPS test ignores case; a null Application or Name gives null
                // and falls through to the process check.
                var applicationName = Globals.ThisAddIn.Application?.Name?.ToString().ToUpperInvariant();
                if (!string.IsNullOrEmpty(applicationName) && applicationName.Contains("WPS"))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取宿主名称判断WPS失败，改用进程名判断: " + ex.Message);
            }

            // Fallback when the host name lacks WPS or could not be read: the upper-cased process
            // name is matched on substrings, so a process named et matches.
            var processName = Process.GetCurrentProcess().ProcessName.ToUpperInvariant();
            return processName.Contains("ET") || processName.Contains("KW") || processName.Contains("WPS");
        }
    }
}
