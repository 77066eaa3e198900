/*
 * Links the add-in's Excel task panes to a shared pane host, and on each sheet selection change
 * gives keyboard focus back to Excel if a pane in the active window has flagged itself as
 * previously active. windowTaskPanes maps window handles to the panes open in that window. The
 * selection handler reads and then clears each pane's public TaskPaneWasActive field through
 * reflection. A second class decides once, lazily, whether the host is WPS by checking the
 * application name and then the process name.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using CustomTaskPane = Microsoft.Office.Tools.CustomTaskPane;

namespace IxmeZo
{
    /// <summary>
    /// Excel 宿主的侧边栏宿主 & WebView2 焦点修复宿主
    /// </summary>
    public partial class ExcelTaskPaneHost : ITaskPaneHost, IWebView2FocusFixHost
    {
        private bool isWebView2FocusFixEnabled;

        #region ITaskPaneHost 实现

        public CustomTaskPane AddTaskPane(UserControl control, string title)
        {
            // Panes are created through the add-in's CustomTaskPanes collection, so the returned
            // pane belongs to that collection.
            return Globals.ThisAddIn.CustomTaskPanes.Add(control, title);
        }

        public void RemoveTaskPane(CustomTaskPane taskPane)
        {
            Globals.ThisAddIn.CustomTaskPanes.Remove(taskPane);
        }

        public IEnumerable<CustomTaskPane> GetAllTaskPanes()
        {
            // Cast is lazy, so enumeration reflects the collection's contents at the time the
            // caller iterates.
            return Globals.ThisAddIn.CustomTaskPanes.Cast<CustomTaskPane>();
        }

        #endregion

        #region IWebView2FocusFixHost 实现

        // 窗口句柄 → 当前窗口内已打开的侧栏列表
        private Dictionary<IntPtr, List<UserControl>> windowTaskPanes = new Dictionary<IntPtr, List<UserControl>>();

        // 窗口句柄 → 可见侧栏计数
        private Dictionary<IntPtr, int> windowVisibleTaskPaneCount = new Dictionary<IntPtr, int>();

        private void Application_SheetSelectionChange(object Sh, Excel.Range Target)
        {
            try
            {
                // With no application or active window there is no handle to look up, so nothing
                // is done.
                if (Globals.ThisAddIn.Application == null || Globals.ThisAddIn.Application.ActiveWindow == null)
                {
                    return;
                }

                // 使用跨平台helper获取当前活动窗口句柄
                IntPtr currentWindowHandle = IntPtr.Zero;
                try
                {
                    currentWindowHandle = OfficeWindowHelper.GetActiveWindowHandle();
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("ExcelTaskPaneHost: 获取当前窗口句柄失败", ex);
                    // Stops without any focus change, because the handle is the key into
                    // windowTaskPanes.
                    return;
                }

                // 检查是否有为该窗口打开的侧边栏
                if (!windowTaskPanes.ContainsKey(currentWindowHandle) || windowTaskPanes[currentWindowHandle] == null || windowTaskPanes[currentWindowHandle].Count == 0)
                {
                    // 当前窗口没有打开侧边栏
                    return;
                }

                // 清理已经被 Dispose 的脏 UserControl，
                // 避免后续 TaskPaneWasActive 反射查找对 null 或已销毁对象触发 ObjectDisposedException。
                windowTaskPanes[currentWindowHandle].RemoveAll(p => p == null || p.IsDisposed);
                // Pruning can empty the list, in which case there is nothing to inspect.
                if (windowTaskPanes[currentWindowHandle].Count == 0)
                {
                    return;
                }

                // 遍历当前句柄对应的侧边栏，检查标志位
                UserControl panelToFocus = null;
                foreach (UserControl panel in windowTaskPanes[currentWindowHandle])
                {
                    if (panel != null)
                    {
                        // Only a public instance field is found, so a panel exposing
                        // TaskPaneWasActive as a property or non-public field is skipped.
                        FieldInfo fi = panel.GetType().GetField("TaskPaneWasActive", BindingFlags.Public | BindingFlags.Instance);
                        if (fi != null)
                        {
                            // The as bool? cast turns a null or non-bool value into false instead
                            // of throwing.
                            bool taskPaneWasActive = fi.GetValue(panel) as bool? ?? false;
                            if (taskPaneWasActive)
                            {
                                panelToFocus = panel;
                                // Only the first flagged panel in list order is handled, and any
                                // later flagged panel keeps its flag until a later selection
                                // change.
                                break;
                            }
                        }
                    }
                }

                // 没有需要聚焦的侧栏，直接返回
                if (panelToFocus == null)
                {
                    return;
                }

                // 使用 FocusHelper 进行焦点返还
                FocusHelper.FocusBackToExcel(Globals.ThisAddIn.Application);

                // 重置该侧栏的标志位
                FieldInfo resetField = panelToFocus.GetType().GetField("TaskPaneWasActive", BindingFlags.Public | BindingFlags.Instance);
                if (resetField != null)
                {
                    // Clearing happens after focus is returned, so if FocusBackToExcel throws, the
                    // flag stays true and the outer catch logs the error.
                    resetField.SetValue(panelToFocus, false);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so no exception leaves this event handler.
                LogHelper.Error("ExcelTaskPaneHost: SheetSelectionChange 处理失败", ex);
            }
        }

        #endregion
    }

    /// <summary>
    /// Excel/WPS 宿主的运行环境探测实现
    ///
    /// 探测链：
    ///   1. 优先读宿主名称字符串
    ///   2. 兜底进程名
    /// </summary>
    public class ExcelMiravikInfoHost : IMiravikInfo
    {
        /// <summary>
        /// Null means detection has not run yet, and the first IsWps read fills it.
        /// </summary>
        private bool? _isWps;

        public bool IsWps
        {
            get
            {
                // Detection runs once, and its result is reused even when it came from the
                // process-name fallback.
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
                // The null-conditional chain gives null when Application or Name is null, which
                // falls through to the process check.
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

            // 2) 进程名兜底 —— 检查 ET / KW / WPS
            var processName = Process.GetCurrentProcess().ProcessName.ToUpperInvariant();
            // Substring tests on the upper-cased name: for example, a process named "wps" becomes
            // "WPS" and returns true.
            return processName.Contains("ET") || processName.Contains("KW") || processName.Contains("WPS");
        }
    }
}
