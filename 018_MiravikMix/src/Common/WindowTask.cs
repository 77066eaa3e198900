using Miravik.Common;
using Miravik.Model;
using Microsoft.Office.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CustomTaskPane = Microsoft.Office.Tools.CustomTaskPane;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 任务窗格管理：每个 taskId 一个窗格，第一次调用时由工厂创建，之后再调用只重新显示。
    /// </summary>
    public static class WindowTask
    {
        /// <summary>已创建的窗格（名称 = taskId）。</summary>
        public sealed class TaskItem
        {
            public TaskItem(string name, CustomTaskPane task)
            {
                Name = name;
                Task = task;
            }

            public string Name { get; }

            public CustomTaskPane Task { get; internal set; }
        }

        private static readonly object Gate = new object();

        /// <summary>已创建的窗格列表。</summary>
        public static readonly List<TaskItem> tasks = new List<TaskItem>();

        /// <summary>宿主的任务窗格集合（加载项启动时设置）。</summary>
        public static ITaskPaneHost TaskPaneHost { get; set; }

        /// <summary>UI 线程上已创建句柄的控件（加载项启动时设置），其他线程的调用经它转到 UI 线程。</summary>
        public static Control UiInvoker { get; set; }

        /// <summary>显示 taskId 对应的窗格（不存在则用 viewFactory 创建）。</summary>
        public static void Show(string taskId, Func<UserControl> viewFactory,
            TaskPaneSizeType model = TaskPaneSizeType.Wide,
            MsoCTPDockPosition dock = MsoCTPDockPosition.msoCTPDockPositionRight,
            MsoCTPDockPositionRestrict restrict = MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone,
            int width = 0, bool visible = false)
        {
            TriggerAdvancedQuery(taskId, viewFactory, model, dock, restrict, width, visible);
        }

        /// <summary>
        /// 显示 taskId 对应的窗格（不存在则用 viewFactory 创建）。宽度取自尺寸类型，width &gt; 0 时用 width。
        /// 未设置 TaskPaneHost 时抛出 InvalidOperationException；工厂的异常原样抛出。
        /// </summary>
        public static void TriggerAdvancedQuery(string taskId, Func<UserControl> viewFactory,
            TaskPaneSizeType model = TaskPaneSizeType.Wide,
            MsoCTPDockPosition dock = MsoCTPDockPosition.msoCTPDockPositionRight,
            MsoCTPDockPositionRestrict restrict = MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone,
            int width = 0, bool visible = false)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                throw new ArgumentException("任务窗格名称不能为空。", nameof(taskId));
            }
            if (viewFactory == null)
            {
                throw new ArgumentNullException(nameof(viewFactory));
            }
            Control invoker = UiInvoker;
            if (invoker != null && !invoker.IsDisposed && invoker.IsHandleCreated && invoker.InvokeRequired)
            {
                invoker.Invoke(new Action(() => ShowPane(taskId, viewFactory, model, dock, restrict, width)));
                return;
            }
            ShowPane(taskId, viewFactory, model, dock, restrict, width);
        }

        private static void ShowPane(string taskId, Func<UserControl> viewFactory, TaskPaneSizeType model,
            MsoCTPDockPosition dock, MsoCTPDockPositionRestrict restrict, int width)
        {
            ITaskPaneHost host = TaskPaneHost;
            if (host == null)
            {
                throw new InvalidOperationException("未设置任务窗格宿主（WindowTask.TaskPaneHost），无法打开“" + taskId + "”窗格。");
            }

            CustomTaskPane pane;
            lock (Gate)
            {
                TaskItem item = tasks.FirstOrDefault(t => t.Name == taskId);
                pane = item?.Task;
                if (pane != null && !IsAlive(host, pane))
                {
                    tasks.Remove(item);
                    pane = null;
                }
            }

            if (pane == null)
            {
                UserControl view = viewFactory();
                if (view == null)
                {
                    throw new InvalidOperationException("“" + taskId + "”窗格创建失败。");
                }
                pane = host.AddTaskPane(view, taskId);
                if (pane == null)
                {
                    throw new InvalidOperationException("宿主未能创建“" + taskId + "”窗格。");
                }
                lock (Gate)
                {
                    tasks.Add(new TaskItem(taskId, pane));
                }
            }

            if (model == TaskPaneSizeType.原生下)
            {
                dock = MsoCTPDockPosition.msoCTPDockPositionBottom;
            }
            try
            {
                pane.DockPosition = dock;
                pane.DockPositionRestrict = restrict;
                if (dock == MsoCTPDockPosition.msoCTPDockPositionTop || dock == MsoCTPDockPosition.msoCTPDockPositionBottom)
                {
                    pane.Height = width > 0 ? width : GetPaneHeight(model);
                }
                else
                {
                    pane.Width = width > 0 ? width : GetPaneWidth(model);
                }
            }
            catch (Exception ex)
            {
                // 浮动窗格等状态下宿主可能拒绝设置位置或大小，不影响显示。
                LogHelper.Warn("设置任务窗格位置/大小失败: " + taskId + " " + ex.Message);
            }
            pane.Visible = true;
        }

        private static bool IsAlive(ITaskPaneHost host, CustomTaskPane pane)
        {
            try
            {
                if (pane.Control == null || pane.Control.IsDisposed)
                {
                    return false;
                }
                return host.GetAllTaskPanes()?.Contains(pane) ?? true;
            }
            catch (Exception)
            {
                // 已被宿主释放的窗格访问时会抛出异常。
                return false;
            }
        }

        /// <summary>尺寸类型对应的窗格宽度（像素）。</summary>
        public static int GetPaneWidth(TaskPaneSizeType type)
        {
            int screenWidth = WindowSizeHelper.WorkingArea().Width;
            switch (type)
            {
                case TaskPaneSizeType.Minimal: return 240;
                case TaskPaneSizeType.Mini: return 260;
                case TaskPaneSizeType.NarrowPane: return 280;
                case TaskPaneSizeType.Small:
                case TaskPaneSizeType.sizeSmall: return 300;
                case TaskPaneSizeType.SelectSmall: return 320;
                case TaskPaneSizeType.Standard:
                case TaskPaneSizeType.标准2: return 360;
                case TaskPaneSizeType.Medium:
                case TaskPaneSizeType.固定右侧:
                case TaskPaneSizeType.右侧: return 400;
                case TaskPaneSizeType.MiddleHight: return 420;
                case TaskPaneSizeType.Wide: return 460;
                case TaskPaneSizeType.Large:
                case TaskPaneSizeType.Large_Size: return 520;
                case TaskPaneSizeType.ExtraLarge: return 600;
                case TaskPaneSizeType.XGRL: return 640;
                case TaskPaneSizeType.SuperWide: return 700;
                case TaskPaneSizeType.Max: return 760;
                case TaskPaneSizeType.MaxPlus: return 860;
                case TaskPaneSizeType.XXXLarge: return 960;
                case TaskPaneSizeType.Full: return Math.Max(960, screenWidth * 3 / 4);
                case TaskPaneSizeType.QuarterWidth: return Math.Max(240, screenWidth / 4);
                case TaskPaneSizeType.TenthWidth: return Math.Max(200, screenWidth / 10);
                default: return 460;
            }
        }

        private static int GetPaneHeight(TaskPaneSizeType type)
        {
            int screenHeight = WindowSizeHelper.WorkingArea().Height;
            return Math.Max(200, screenHeight / 3);
        }
    }
}
