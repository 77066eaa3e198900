/*
 * Tears down the WebView2 focus workaround when the add-in closes. The selection-change handler is
 * unsubscribed only if the workaround was enabled, and a failure is logged rather than thrown.
 */
using Miravik.Common;
using System;

namespace IxmeZo
{
    public partial class ExcelTaskPaneHost
    {
        /// <summary>
        /// 关闭 WebView2 焦点修复：退订选区变化事件，清空窗口 → 侧栏的跟踪表（加载项关闭时调用）。
        /// </summary>
        public void ResetWebView2FocusFix()
        {
            try
            {
                // 事件只在焦点修复启用时订阅过，未启用时不用退订
                if (isWebView2FocusFixEnabled && Globals.ThisAddIn.Application != null)
                {
                    Globals.ThisAddIn.Application.SheetSelectionChange -= Application_SheetSelectionChange;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("ExcelTaskPaneHost: 退订 SheetSelectionChange 失败", ex);
            }
            finally
            {
                // This runs in finally, so a failed unsubscribe still leaves the flag off and both
                // per-window tracking tables empty.
                isWebView2FocusFixEnabled = false;
                windowTaskPanes.Clear();
                windowVisibleTaskPaneCount.Clear();
            }
        }
    }
}
