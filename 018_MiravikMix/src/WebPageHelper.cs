using Miravik.Common;
using Miravik.License;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Model;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Mix
{
    /// <summary>
    /// 功能区上的网页与程序入口：帮助页、官网、会员、业务网页、关于，以及启动更新程序。
    /// </summary>
    public static partial class WebPageHelper
    {
        /// <summary>更新程序的文件名（在加载项目录中）。</summary>
        public const string UpdaterFileName = "Miravik.Update.exe";

        /// <summary>
        /// 检查更新：启动加载项目录中的更新程序，参数为产品名，silent 时加 --silentWhenNoUpdate（没有更新时不显示窗口）。
        /// </summary>
        public static void UpdateSoft(string productName, bool silent)
        {
            ProcessStartInfo startInfo = CreateUpdaterStartInfo(AppDomain.CurrentDomain.BaseDirectory, productName, silent, IsMono);
            if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpdaterFileName)))
            {
                LogHelper.Warn("[UpdateSoft] 找不到更新程序: " + UpdaterFileName);
                if (!silent) InfoBox.ShowWarning("找不到更新程序 " + UpdaterFileName + "，请重新安装。");
                return;
            }
            try
            {
                Process.Start(startInfo)?.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Error("[UpdateSoft] 启动更新程序失败: " + ex.Message, ex);
                if (!silent) InfoBox.ShowError("启动更新程序失败：" + ex.Message);
            }
        }

        /// <summary>检查更新（当前产品，显示更新窗口）。</summary>
        public static void UpdateSoft()
        {
            UpdateSoft(string.IsNullOrEmpty(MiravikInfo.ProductName) ? "易造价" : MiravikInfo.ProductName, false);
        }

        private static bool IsMono => Type.GetType("Mono.Runtime") != null;

        /// <summary>更新程序的启动参数；Mono 下由 mono 运行该程序。</summary>
        internal static ProcessStartInfo CreateUpdaterStartInfo(string baseDirectory, string productName, bool silent, bool mono)
        {
            string updater = Path.Combine(baseDirectory, UpdaterFileName);
            string arguments = Quote(productName ?? "") + (silent ? " --silentWhenNoUpdate" : "");
            return new ProcessStartInfo
            {
                FileName = mono ? "mono" : updater,
                Arguments = mono ? Quote(updater) + " " + arguments : arguments,
                WorkingDirectory = baseDirectory,
                UseShellExecute = false
            };
        }

        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\"", "") + "\"";
        }

        /// <summary>打开一个帮助页面。</summary>
        public static void ShowHelpPage(string title, string url)
        {
            var form = new WebViewForm(url, WindowSizeType.Standard, false, true, true) { Text = title };
            form.Show();
        }

        /// <summary>打开公共官网。</summary>
        public static void ShowMiravikWeb()
        {
            ShowPage(MiravikInfo.ProductName, MiravikInfo.WebsiteUrl, WindowSizeType.Big);
        }

        /// <summary>打开学院（官网）页面。</summary>
        public static void ShowCostSchool()
        {
            ShowPage("学院", MiravikInfo.WebsiteUrl, WindowSizeType.Big);
        }

        /// <summary>关于：产品名、版本与官网。</summary>
        public static void AboutAuthor()
        {
            InfoBox.ShowInfo((MiravikInfo.ProductName ?? "") + Environment.NewLine
                + "版本：" + MiravikInfo.Version + Environment.NewLine
                + (string.IsNullOrEmpty(MiravikInfo.Slogan) ? "" : MiravikInfo.Slogan + Environment.NewLine)
                + "官网：" + MiravikInfo.WebsiteUrl);
        }

        /// <summary>账号概览（会员中心）；窗口关闭后调用 onChanged 刷新功能区的会员信息。</summary>
        public static void ShowMember(Action onChanged)
        {
            ShowAccountPage("会员中心", MiravikAddress.MenberMain, onChanged);
        }

        /// <summary>会员充值；窗口关闭后调用 onChanged 重新读取会员状态（以服务端结果为准）。</summary>
        public static void ShowMemberPayment(Action onChanged)
        {
            ShowAccountPage("会员充值", MiravikAddress.MemberPayment, onChanged);
        }

        /// <summary>
        /// 打开统一登录站点上的业务页面（如 "user/index.html"）：先经 BrowserIdentityHandoff 准备带登录接续的地址。
        /// </summary>
        public static async Task ShowBusinessWebAsync(string relativePage)
        {
            try
            {
                BrowserIdentityLaunch launch = await BrowserIdentityHandoff.PrepareBusinessPageAsync(relativePage, true);
                ShowPage(MiravikInfo.ProductName, launch.Address.AbsoluteUri, WindowSizeType.Big);
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[WebPageHelper] 业务页面无法打开 " + relativePage + ": " + ex.Message);
                InfoBox.ShowWarning("页面无法打开：" + ex.Message);
            }
        }

        private static void ShowAccountPage(string title, string url, Action onChanged)
        {
            WebViewForm form = ShowPage(title, url, WindowSizeType.Big);
            if (form == null) return;
            form.FormClosed += (sender, e) =>
            {
                try
                {
                    onChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("[WebPageHelper] 刷新会员信息失败: " + ex.Message);
                }
            };
        }

        private static WebViewForm ShowPage(string title, string url, WindowSizeType size)
        {
            try
            {
                var form = new WebViewForm(url, size, true, true, true) { Text = title };
                form.Show();
                return form;
            }
            catch (Exception ex)
            {
                LogHelper.Error("[WebPageHelper] 打开页面失败 " + url + ": " + ex.Message, ex);
                InfoBox.ShowError("页面打开失败：" + ex.Message);
                return null;
            }
        }
    }
}
