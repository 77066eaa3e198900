using Miravik.Common;
using Miravik.Mix.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Windows.Forms;

namespace Miravik.Mix
{
    /// <summary>
    /// 功能帮助：按住 Ctrl 点击功能区按钮时显示该功能的帮助而不运行功能。
    /// 各功能的帮助地址在 Resources\data\&lt;产品&gt;HelpLinks.json（{ 功能键: { "text": 文档地址, "video": 视频地址 } }，
    /// 产品为 MiravikInfo.GetTypeStr()：Table / Word / PPT / Cost），由帮助同步下载。
    /// </summary>
    public static partial class HelpManager
    {
        private static readonly object Sync = new object();
        private static JObject _helpLinks;

        /// <summary>当前是否按着 Ctrl 键（读 WinForms 的修饰键状态）。</summary>
        public static bool IsCtrlKeyPressed()
        {
            return (Control.ModifierKeys & Keys.Control) == Keys.Control;
        }

        /// <summary>帮助地址文件的位置。</summary>
        public static string HelpLinksFile =>
            Path.Combine(MiravikInfo.CurrentPath, "Resources", "data", MiravikInfo.GetTypeStr() + "HelpLinks.json");

        /// <summary>重新读取帮助地址；文件不存在或无效时返回 null。</summary>
        public static JObject LoadHelpLinksConfig()
        {
            JObject links = null;
            try
            {
                string file = HelpLinksFile;
                if (File.Exists(file)) links = JObject.Parse(File.ReadAllText(file));
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[Help] 帮助地址读取失败: " + ex.Message);
            }
            lock (Sync)
            {
                _helpLinks = links;
            }
            return links;
        }

        /// <summary>
        /// 显示功能的帮助。key：功能键（功能区控件 id）；title：窗口标题（空时用功能名）；
        /// content：功能标记 "分组*名称"，名称用于标题与提示。有帮助文档（其次视频）时打开它，否则提示暂无帮助。
        /// </summary>
        public static void ShowCtrlHelp(string key, string title, string content)
        {
            string name = string.IsNullOrEmpty(content) ? key : content.Substring(content.IndexOf('*') + 1);
            if (string.IsNullOrEmpty(title)) title = name + " 帮助";
            JObject links;
            lock (Sync)
            {
                links = _helpLinks;
            }
            if (links == null) links = LoadHelpLinksConfig();
            JToken entry = key == null ? null : links?[key];
            string url = entry?["text"]?.ToString();
            if (string.IsNullOrEmpty(url)) url = entry?["video"]?.ToString();
            if (string.IsNullOrEmpty(url) || !(url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                InfoBox.ShowInfo("“" + name + "”暂无帮助文档。");
                return;
            }
            WebPageHelper.ShowHelpPage(title, url);
        }
    }
}
