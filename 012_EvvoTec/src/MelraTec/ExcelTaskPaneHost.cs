/*
 * Hosts the add-in's custom task panes in Excel, passing add, remove and list calls straight to
 * the add-in's CustomTaskPanes collection. Pane controls are tracked per window in a dictionary
 * keyed by window handle. On a sheet selection change, the handler looks up the controls recorded
 * for the active window's handle and finds one whose public TaskPaneWasActive field is true. It
 * then sends focus back to Excel and clears that flag.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using System.Linq;
using Miravik.Mix.Common;
using Miravik.Common;
using EvvoTec;

namespace MelraTec
{
    /// <summary>
    /// Excel环境下的任务窗格宿主
    /// </summary>
    public class ExcelTaskPaneHost : ITaskPaneHost, IWebView2FocusFixHost
    {
        /// <summary>
        /// 是否启用 WebView2 焦点问题修复
        /// </summary>
        private bool isWebView2FocusFixEnabled = false;

        /// <summary>
        /// 手动跟踪每个窗口句柄对应的任务窗格
        /// </summary>
        private Dictionary<IntPtr, List<UserControl>> windowTaskPanes = new Dictionary<IntPtr, List<UserControl>>();

        /// <summary>
        /// 维护每个窗口中可见任务窗格的数量
        /// </summary>
        private Dictionary<IntPtr, int> windowVisibleTaskPaneCount = new Dictionary<IntPtr, int>();

        /// <summary>
        /// 添加任务窗格
        /// </summary>
        /// <param name="control">要添加的控件</param>
        /// <param name="title">标题</param>
        /// <returns>添加的任务窗格</returns>
        public CustomTaskPane AddTaskPane(UserControl control, string title)
        {
            return Globals.ThisAddIn.CustomTaskPanes.Add(control, title);
        }

        /// <summary>
        /// 移除任务窗格
        /// </summary>
        /// <param name="taskPane">要移除的任务窗格</param>
        public void RemoveTaskPane(CustomTaskPane taskPane)
        {
            Globals.ThisAddIn.CustomTaskPanes.Remove(taskPane);
        }

        /// <summary>
        /// 获取所有任务窗格
        /// </summary>
        /// <returns>任务窗格列表</returns>
        public IEnumerable<CustomTaskPane> GetAllTaskPanes()
        {
            // Cast gives a typed sequence over the untyped collection; it is evaluated lazily, so
            // it reflects the collection when it is enumerated.
            return Globals.ThisAddIn.CustomTaskPanes.Cast<CustomTaskPane>();
        }

        /// <summary>
        /// 选择区域变化事件
        /// </summary>
        /// <param name="Sh">工作表对象</param>
        /// <param name="Target">目标区域</param>
        private void Application_SheetSelectionChange(object Sh, Microsoft.Office.Interop.Excel.Range Target)
        {
            // Exceptions are caught and logged so they do not escape from the selection-change
            // handler.
            try
            {
                // 检查Excel应用程序和活动窗口是否有效
                if (Globals.ThisAddIn.Application == null || Globals.ThisAddIn.Application.ActiveWindow == null)
                {
                    return;
                }

                IntPtr currentHandle = IntPtr.Zero;
                try
                {
                    // If the handle cannot be read, the handler logs a warning and stops, because
                    // the pane lookup needs the handle as its key.
                    currentHandle = OfficeWindowHelper.GetActiveWindowHandle();
                }
                catch (Exception handleEx)
                {
                    LogHelper.Warn("ExcelTaskPaneHost: 获取当前窗口句柄失败", handleEx);
                    return;
                }

                // 检查当前窗口是否有任务窗格
                if (!windowTaskPanes.ContainsKey(currentHandle) || 
                    windowTaskPanes[currentHandle] == null ||
                    windowTaskPanes[currentHandle].Count == 0)
                {
                    return;
                }

                // 清理无效的任务窗格（工作簿关闭时）
                windowTaskPanes[currentHandle].RemoveAll(p => p == null || p.IsDisposed);
                
                // Disposed controls are pruned first so the scan below does not read fields of a
                // dead pane; the list may end up empty, leaving activePane null.
                UserControl activePane = null;
                foreach (var p in windowTaskPanes[currentHandle])
                {
                    if (p != null)
                    {
                        // The flag is read by reflection because the list holds plain UserControl.
                        // A control without a public instance field of this name, or whose value
                        // is not a bool, is skipped, and the first flagged pane is used.
                        var field = p.GetType().GetField("TaskPaneWasActive", 
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        if (field != null && (field.GetValue(p) as bool?) == true)
                        {
                            activePane = p;
                            break;
                        }
                    }
                }

                // No pane was last active, so focus is left where it is.
                if (activePane == null)
                {
                    return;
                }

                FocusHelper.FocusBackToExcel(Globals.ThisAddIn.Application);

                var fieldToReset = activePane.GetType().GetField("TaskPaneWasActive", 
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (fieldToReset != null)
                {
                    // Clearing the flag stops later selection changes from pulling focus again
                    // until the pane sets it back to true.
                    fieldToReset.SetValue(activePane, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("ExcelTaskPaneHost: SheetSelectionChange 处理失败", ex);
            }
        }

    }
}
