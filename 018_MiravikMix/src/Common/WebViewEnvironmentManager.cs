using Miravik.Common;
using Microsoft.Web.WebView2.Core;
using System;
using System.Threading.Tasks;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 共享的 WebView2 运行环境：所有窗格与窗体共用一个用户数据目录（MiravikInfo.WebViewUserDataFolder），
    /// 加载项启动时 Prewarm 提前创建，首次打开页面时不再等待。
    /// </summary>
    public static class WebViewEnvironmentManager
    {
        private static readonly object Gate = new object();
        private static Task<CoreWebView2Environment> _environment;

        /// <summary>
        /// 提前创建共享环境；失败只记日志，下次取用时重新创建。
        /// </summary>
        public static void Prewarm()
        {
            _ = GetEnvironmentAsync().ContinueWith(t =>
                LogHelper.Warn("WebView2 环境预热失败: " + t.Exception?.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// 取共享环境；创建失败的任务不会被缓存。
        /// </summary>
        public static Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            lock (Gate)
            {
                if (_environment == null || _environment.IsFaulted || _environment.IsCanceled)
                {
                    _environment = CreateAsync();
                }
                return _environment;
            }
        }

        private static async Task<CoreWebView2Environment> CreateAsync()
        {
            string folder = MiravikInfo.WebViewUserDataFolder;
            try
            {
                System.IO.Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                LogHelper.Warn("创建 WebView2 数据目录失败: " + folder, ex);
            }
            return await CoreWebView2Environment.CreateAsync(null, folder).ConfigureAwait(false);
        }
    }
}
