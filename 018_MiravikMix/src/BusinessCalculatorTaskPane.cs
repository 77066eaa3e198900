/*
 * Opens login-site calculator and data pages in a task pane. Each relative path is built from an
 * enum name and passed to BrowserIdentityHandoff for a launch address, which becomes the address
 * of a new web-view control. If preparing the page fails, the failure is logged and a warning is
 * shown instead of the pane.
 */
using System;
using Miravik.Common;
using Miravik.License;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Model;

namespace Miravik.Mix
{
    public enum BusinessCalculatorId { Construction, Geometric, Reinforcement, Pipes, Masonry, Steel, HVAC }

    public enum BusinessDataPage { Indicator, Noun, Material, File }

    /// <summary>
    /// 统一登录站点上的计算器与数据管理页面，在任务窗格中打开。业务页地址只能是不带查询串的相对路径
    /// （BrowserIdentityPolicy.GetBusinessPageUri），所以计算器与数据页的名称放在路径里。
    /// </summary>
    public static class BusinessCalculatorTaskPane
    {
        public static void Show(string title, BusinessCalculatorId id)
        {
            // For example, Reinforcement gives "apps/calculator/reinforcement/index.html".
            Open(title, "apps/calculator/" + id.ToString().ToLowerInvariant() + "/index.html", TaskPaneSizeType.Wide);
        }

        public static void ShowDataPage(string title, BusinessDataPage page, TaskPaneSizeType size)
        {
            Open(title, "apps/data/" + page.ToString().ToLowerInvariant() + "/index.html", size);
        }

        /// <summary>
        /// As an async void method, its exceptions cannot reach callers, so they are handled here.
        /// </summary>
        private static async void Open(string title, string relativePage, TaskPaneSizeType size)
        {
            try
            {
                BrowserIdentityLaunch launch = await BrowserIdentityHandoff.PrepareBusinessPageAsync(relativePage, true);
                // The control is built by a factory lambda from the prepared launch address.
                WindowTask.Show(title, () => new WebViewUserControl(launch.Address.AbsoluteUri, null, null, true), size);
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[BusinessCalculatorTaskPane] " + title + " 无法打开: " + ex.Message);
                InfoBox.ShowWarning(title + "无法打开，请检查统一登录服务与网络连接后重试。");
            }
        }
    }
}
