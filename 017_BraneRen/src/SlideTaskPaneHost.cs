/*
 * Connects the shared task-pane interface to the PowerPoint add-in's CustomTaskPanes collection
 * through Globals.ThisAddIn. It also reports whether the host is WPS Presentation. The first read
 * of IsWps checks the host application name, then the process name, and the answer is cached.
 */
using Miravik.Common;
using Miravik.Mix.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using CustomTaskPane = Microsoft.Office.Tools.CustomTaskPane;

namespace BraneRen
{
    /// <summary>
    /// PowerPoint 宿主的侧边栏宿主
    /// </summary>
    public class SlideTaskPaneHost : ITaskPaneHost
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
            // Cast gives a typed sequence that is evaluated lazily over the live collection.
            return Globals.ThisAddIn.CustomTaskPanes.Cast<CustomTaskPane>();
        }

        #endregion
    }

    /// <summary>
    /// PowerPoint/WPS 演示宿主的运行环境探测实现
    ///
    /// 探测链：
    ///   1. 优先读宿主名称字符串
    ///   2. 兜底进程名
    /// </summary>
    public class SlideMiravikInfoHost : IMiravikInfo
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
                // Upper-casing makes the "WPS" match case-insensitive. A failure while reading the
                // name falls through to the process-name check.
                var appName = Globals.ThisAddIn.Application?.Name?.ToString()?.ToUpperInvariant();
                if (!string.IsNullOrEmpty(appName) && appName.Contains("WPS"))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"读取宿主名称判断WPS失败，改用进程名判断: {ex.Message}");
            }

            // 2) 进程名兜底 —— 检查 WPP / WPS
            var processName = Process.GetCurrentProcess().ProcessName.ToUpperInvariant();
            // For example, a process named "wpp" becomes "WPP" and counts as WPS.
            return processName.Contains("WPP") || processName.Contains("WPS");
        }
    }
}
