/*
 * Backs a web-view settings page with three JSON actions: load returns the merged stored config,
 * save normalizes and persists the posted config, and reset writes the defaults. Every reply
 * carries a success flag, and the save and reset replies return the config as stored so the page
 * can redraw from it.
 */
using Miravik.Common;
using Miravik.Mix;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Excel.Component
{
    /// <summary>
    /// 「美化设置」页面：读取、保存、恢复默认一键美化的参数（%AppData%\Miravik\BeautifulTableConfig.json）
    /// </summary>
    public static class BeautifulTableSettingsWebHelper
    {
        /// <param name="host">宿主标识（"excel" 等），随配置一并回传给页面</param>
        public static UserControl CreateUserControl(string host)
        {
            // The page is loaded as a file URI from the ExcelHtml folder under the add-in's base
            // directory.
            string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "BeautifulTableSettings.html");
            var userControl = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri);
            // Handle runs synchronously; Task.FromResult only wraps its reply, and the request id
            // is not used.
            userControl.RegisterHandler((action, payload, id) => Task.FromResult(Handle(host, action, payload)));
            return userControl;
        }

        internal static JToken Handle(string host, string action, JObject payload)
        {
            try
            {
                switch (action)
                {
                    case "LoadSettings":
                        return JToken.FromObject(new { success = true, host, config = JToken.Parse(BeautifulTableSettingsStore.LoadMerged().ToJsonString()) });

                    case "SaveSettings":
                        JToken config = payload?["config"];
                        // A missing config or a non-object value such as an array is rejected
                        // before anything is written.
                        if (config == null || config.Type != JTokenType.Object)
                        {
                            return JToken.FromObject(new { success = false, message = "没有可保存的设置" });
                        }
                        // The config is parsed, normalized and reserialized, so the file holds the
                        // constrained values rather than the raw page input.
                        BeautifulTableConfig normalized = BeautifulTableConfig.FromJsonOrDefault(config.ToString());
                        normalized.NormalizeConstraints();
                        BeautifulTableSettingsStore.SaveJson(normalized.ToJsonString());
                        return JToken.FromObject(new { success = true, message = "设置保存成功", config = JToken.Parse(normalized.ToJsonString()) });

                    case "ResetSettings":
                        BeautifulTableConfig defaults = BeautifulTableConfig.CreateDefault();
                        BeautifulTableSettingsStore.SaveJson(defaults.ToJsonString());
                        return JToken.FromObject(new { success = true, message = "已恢复默认设置", config = JToken.Parse(defaults.ToJsonString()) });

                    default:
                        return JToken.FromObject(new { success = false, message = "未知操作: " + action });
                }
            }
            catch (Exception ex)
            {
                // Any failure in load, save or reset becomes a failed reply carrying the exception
                // message, not an exception in the page bridge.
                LogHelper.Error("美化设置处理失败: " + ex.Message, ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }
    }
}
