/*
 * Hosts a web-page pane for the table beautification settings and answers its messages. Create
 * loads a local HTML page into a WebViewUserControl and sends every message to Handle. Handle
 * returns the merged stored settings, validates, normalizes and stores submitted settings, or
 * writes the defaults. Every reply is a JSON object carrying a success flag. Exceptions are logged
 * and returned as failure messages instead of reaching the page.
 */
using Miravik.Common;
using Miravik.Mix;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// 「美化设置」侧栏：读取、保存、恢复默认表格美化的参数（Miravik.Common.BeautifulTableSettingsStore，
    /// %AppData%\Miravik\BeautifulTableConfig.json），表格美化按列自适应时读取这些参数。
    /// </summary>
    public static class BeautifulTableSettingsPane
    {
        /// <summary>页面随配置回传的宿主标识</summary>
        private const string Host = "ppt";

        public static UserControl Create()
        {
            // The page is looked up under MiravikInfo.CurrentPath and converted to a file URI for
            // the web view.
            string htmlPath = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "BeautifulTableSettings.html");
            var userControl = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri);
            // Handle is synchronous, so its result is wrapped in an already completed task.
            userControl.RegisterHandler((action, payload, id) => Task.FromResult(Handle(action, payload)));
            return userControl;
        }

        internal static JToken Handle(string action, JObject payload)
        {
            try
            {
                switch (action)
                {
                    case "LoadSettings":
                        // The merged settings are converted to JSON text and parsed back into a
                        // token, so the reply carries them as a nested JSON object next to the
                        // host identifier.
                        return JToken.FromObject(new { success = true, host = Host, config = JToken.Parse(BeautifulTableSettingsStore.LoadMerged().ToJsonString()) });

                    case "SaveSettings":
                        JToken config = payload?["config"];
                        // Only a JSON object is accepted. A missing config or a value of any other
                        // type returns a failure and writes nothing.
                        if (config == null || config.Type != JTokenType.Object)
                        {
                            return JToken.FromObject(new { success = false, message = "没有可保存的设置" });
                        }
                        // The submitted JSON is parsed and its constraints are normalized. The
                        // normalized form, not the raw input, is both saved and sent back, so the
                        // page shows exactly what was stored.
                        BeautifulTableConfig normalized = BeautifulTableConfig.FromJsonOrDefault(config.ToString());
                        normalized.NormalizeConstraints();
                        BeautifulTableSettingsStore.SaveJson(normalized.ToJsonString());
                        return JToken.FromObject(new { success = true, message = "设置保存成功", config = JToken.Parse(normalized.ToJsonString()) });

                    case "ResetSettings":
                        // Reset overwrites the stored settings with a fresh default object and
                        // returns it, so the page can refresh its fields from the reply.
                        BeautifulTableConfig defaults = BeautifulTableConfig.CreateDefault();
                        BeautifulTableSettingsStore.SaveJson(defaults.ToJsonString());
                        return JToken.FromObject(new { success = true, message = "已恢复默认设置", config = JToken.Parse(defaults.ToJsonString()) });

                    default:
                        return JToken.FromObject(new { success = false, message = "未知操作: " + action });
                }
            }
            catch (Exception ex)
            {
                // The message is logged with the exception and also returned to the page as the
                // failure message.
                LogHelper.Error("美化设置处理失败: " + ex.Message, ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }
    }
}
