/*
 * WordTaskPaneHost sends add, remove and enumerate calls to Globals.ThisAddIn.CustomTaskPanes, so
 * ThisAddIn must be initialized before any of them is used. WordMiravikInfoHost decides whether
 * the host is WPS. It first checks the application name and, unless that already says WPS, falls
 * back to the current process name. The first answer is cached for all later reads.
 */
using Miravik.Common;
using Miravik.Mix.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using CustomTaskPane = Microsoft.Office.Tools.CustomTaskPane;

namespace PrireVex
{
    /// <summary>
    /// Word 宿主的侧边栏宿主
    /// </summary>
    public class WordTaskPaneHost : ITaskPaneHost
    {
        #region ITaskPaneHost 实现

        public CustomTaskPane AddTaskPane(UserControl control, string title)
        {
            return Globals.ThisAddIn.CustomTaskPanes.Add(control, title);
        }

        public void RemoveTaskPane(CustomTaskPane taskPane)
        {
            Globals.ThisAddIn.CustomTaskPanes.Remove(taskPane);
        }

        public IEnumerable<CustomTaskPane> GetAllTaskPanes()
        {
            // Cast is lazy, so the pane collection is read only when the caller enumerates the
            // result.
            return Globals.ThisAddIn.CustomTaskPanes.Cast<CustomTaskPane>();
        }

        #endregion
    }

    /// <summary>
    /// Word/WPS 文字宿主的运行环境探测实现
    ///
    /// 探测链：
    ///   1. 优先读宿主名称字符串
    ///   2. 兜底进程名
    /// </summary>
    public class WordMiravikInfoHost : IMiravikInfo
    {
        /// <summary>
        /// Null means detection has not run yet.
        /// </summary>
        private bool? _isWps;

        public bool IsWps
        {
            get
            {
                // Detection runs once, on first read; after that the cached answer is returned.
                if (_isWps == null)
                {
                    _isWps = DetectWps();
                }
                return _isWps.Value;
            }
        }

        private bool DetectWps()
        {
            // 1) 宿主名称探测
            try
            {
                // If ThisAddIn or Application is still null, appName is null and the check falls
                // through to the process name. A failure while reading Name is logged and also
                // falls through.
                var appName = Globals.ThisAddIn?.Application?.Name?.ToUpperInvariant();
                if (!string.IsNullOrEmpty(appName) && appName.Contains("WPS"))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"读取宿主名称判断WPS失败，改用进程名判断: {ex.Message}");
            }

            // 2) 进程名兜底 —— WPS 文字的进程名为 wps
            var processName = Process.GetCurrentProcess().ProcessName.ToUpperInvariant();
            // Both sides are upper-cased, so a process named "wps" matches.
            return processName.Contains("WPS");
        }
    }
}
