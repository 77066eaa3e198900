/*
 * Declares how shared code adds, removes and lists a host's custom task panes. It also declares an
 * empty marker interface that a host implements to show it has the WebView2 focus fix.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using CustomTaskPane = Microsoft.Office.Tools.CustomTaskPane;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 宿主（Excel/Word/PowerPoint 加载项）提供的任务窗格集合，WindowTask 通过它创建窗格。
    /// </summary>
    public interface ITaskPaneHost
    {
        CustomTaskPane AddTaskPane(UserControl control, string title);

        void RemoveTaskPane(CustomTaskPane taskPane);

        IEnumerable<CustomTaskPane> GetAllTaskPanes();
    }

    /// <summary>
    /// 标记宿主带有 WebView2 焦点修复（任务窗格里的页面拿走焦点后把焦点还给文档）。
    /// </summary>
    public interface IWebView2FocusFixHost
    {
    }
}
