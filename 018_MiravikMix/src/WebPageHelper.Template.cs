using Miravik.Common;
using Miravik.Model;
using System;

namespace Miravik.Mix
{
    public static partial class WebPageHelper
    {
        /// <summary>帮助站点登录后由加载项刷新功能区。</summary>
        public static Action HelpSiteLoginReload { get; set; }

        /// <summary>在窗口中打开一个网页模板。</summary>
        public static void ShowTemplate(string title, string url, WindowSizeType size)
        {
            ShowPage(title, url, size);
        }

        /// <summary>打开 WebView 演示页。</summary>
        public static void ShowDemo2()
        {
            ShowPage("WebView 演示", MiravikAddress.WebViewDemo, WindowSizeType.Big);
        }
    }
}
