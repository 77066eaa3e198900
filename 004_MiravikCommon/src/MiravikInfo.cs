/*
 * Holds process-wide product settings as static members: version strings, local data folders, the
 * service domain and a host hook. Domain and CurrentPath are computed once, when the class is
 * first used. WebsiteUrl, BrowserAuthBaseUrl and the two local data folder properties are computed
 * again on every read, so an environment-variable override takes effect at read time.
 * BrowserAuthBaseUrl falls back to Domain's fixed value. The const members are copied into any
 * assembly compiled against them, unlike the mutable Version field.
 */
namespace Miravik.Common
{
    public class MiravikInfo
    {
        // ======= 基础信息 =======
        /// <summary>产品名称（如：易造价Excel助手 / 易造价PPT助手 / 易造价Word助手）</summary>
        public static string ProductName;

        /// <summary>易造价当前版本号</summary>
        public static string Version = "7.1.0.1";

        /// <summary>易造价发布版本。</summary>
        public const string ReleaseVersion = "7.1.0.1";

        /// <summary>菜单和新建文件名默认显示的版本号（带 V）。</summary>
        public const string DisplayVersion = "V7.1.0.1";

        /// <summary>软件更新暂停时的提示信息。</summary>
        public const string SoftwareUpdatePausedMessage = "V7.0.1测试版暂时关闭软件更新。";

        /// <summary>是否启用当前构建的软件更新能力。</summary>
        public static bool SoftwareUpdatesEnabled => true;

        /// <summary>WebView2 登录与页面数据目录。</summary>
        public static string WebViewUserDataFolder => System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Miravik", "WebView2");

        /// <summary>桌面端跨域 CORS bridge 专用 WebView2 数据目录；不得复用主网站目录。</summary>
        public static string WebViewCorsDataFolder => System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Miravik",
            "WebView2Cors");

        /// <summary>易造价客户端宿主信息注入点（WPS / VSTO 启动时填充）。</summary>
        public static IMiravikInfo MiravikInfoHost { get; set; }

        /// <summary>易造价当前路径(AppDomain.CurrentDomain.BaseDirectory)</summary>
        public static string CurrentPath =
            System.AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Resolves a path relative to the application base directory into a file URI; if url is
        /// already absolute, Path.Combine returns it unchanged.
        /// </summary>
        public static string GetLocalUrl(string url)
        {
            return new System.Uri(System.IO.Path.Combine(CurrentPath, url)).AbsoluteUri;
        }

        /// <summary>易造价当前域名</summary>
        public static string Domain = BrowserIdentityPolicy.GetConfiguredPlatformBaseUrl(
            "https://www.costsoft.example/app");

        /// <summary>公共网站地址，不参与网站端登录浏览器接续。</summary>
        public static string WebsiteUrl =>
            System.Environment.GetEnvironmentVariable("MIRAVIK_PUBLIC_WEBSITE_URL")
            ?? "https://www.costsoft.example/";

        /// <summary>桌面端打开网页登录自己的入口；可通过环境变量覆盖。</summary>
        public static string BrowserAuthBaseUrl =>
            System.Environment.GetEnvironmentVariable("MIRAVIK_BROWSER_AUTH_BASE_URL")
            ?? Domain;

        /// <summary>易造价大图标（通常由 WPS/VSTO 初始化）</summary>
        public static System.Drawing.Icon logo = null;

        /// <summary>易造价口号</summary>
        public static string Slogan;

        /// <summary>判断环境</summary>
        public static bool IsWps()
        {
            // Returns false until a host has been assigned to MiravikInfoHost.
            return MiravikInfoHost?.IsWps ?? false;
        }

        public static string CozeToken;
        public static string CozeWorkflowId;

        public static string GetTypeStr()
        {
            // The cases compare exactly, so a product name must match character for character; a
            // null or unlisted name falls to the default "Cost".
            switch (ProductName)
            {
                case "大眼夹Excel助手"://表格
                    return "Table";
                case "大眼夹Word助手"://Word
                    return "Word";
                case "大眼夹PPT助手":
                    return "PPT";
                default:
                    return "Cost";
                    
            }
        }
    }
}
