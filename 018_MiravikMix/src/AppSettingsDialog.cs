/*
 * Opens a modal web-view settings window whose URL fragment names the host and, optionally, the
 * page. The page's LoadSettings and SaveSettings messages go to optional load and save delegates.
 * Only the cost and Word variants pass delegates, so elsewhere loading returns an empty object and
 * saving only sends back the success reply. After the window closes, the ribbon is invalidated and
 * onChanged runs, whether or not anything was saved.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Office.Core;
using Miravik.Common;
using Miravik.Model;
using Newtonsoft.Json.Linq;

namespace Miravik.Mix
{
    /// <summary>
    /// 各宿主的设置窗口（本地页面 Resources\html\AppSettings.html#&lt;宿主&gt;/&lt;页&gt;）。关闭后刷新功能区并调用 onChanged。
    /// 易造价的设置即 AppConfig.ini 的各节（AppSettingsDialog.Cost.cs）。
    /// </summary>
    public static partial class AppSettingsDialog
    {
        public static void ShowExcel(IRibbonUI ribbon, string page, Action onChanged = null)
        {
            Show("excel", page, ribbon, onChanged, null, null);
        }

        public static void ShowCost(IRibbonUI ribbon, string page, Action onChanged = null)
        {
            Show("cost", page, ribbon, onChanged, LoadCostSettings, SaveCostSettings);
        }

        public static void ShowPowerPoint(IRibbonUI ribbon)
        {
            Show("ppt", null, ribbon, null, null, null);
        }

        /// <summary>Word 设置：页面发 LoadSettings 取 load() 的结果，发 SaveSettings { settings } 交给 save。</summary>
        public static void ShowWord(Func<JObject> load, Action<JObject> save)
        {
            Show("word", null, null, null, load, save);
        }

        private static void Show(string host, string page, IRibbonUI ribbon, Action onChanged, Func<JObject> load, Action<JObject> save)
        {
            // For example, host "cost" with page "a b" gives "…AppSettings.html#cost/a%20b", and
            // an empty page gives just "#cost".
            string url = MiravikInfo.GetLocalUrl("Resources/html/AppSettings.html") + "#" + host
                + (string.IsNullOrEmpty(page) ? "" : "/" + Uri.EscapeDataString(page));
            using (var form = new WebViewForm(url, WindowSizeType.Standard, false, true, true) { Text = "设置" })
            {
                form.RegisterHandler((action, payload, id) =>
                {
                    switch (action)
                    {
                        case "LoadSettings":
                            // With no load delegate, or when it returns null, the page gets an
                            // empty object.
                            return Task.FromResult<JToken>(load?.Invoke() ?? new JObject());
                        case "SaveSettings":
                            // Settings nested under "settings" are used first. Otherwise the whole
                            // payload is passed, or an empty object when there is no payload.
                            save?.Invoke(payload?["settings"] as JObject ?? payload ?? new JObject());
                            // The success reply is sent even when there is no save delegate.
                            return Task.FromResult<JToken>(JToken.FromObject(new { success = true, message = "设置已保存" }));
                        default:
                            return Task.FromResult<JToken>(null);
                    }
                });
                // ShowDialog blocks until the window closes, and the form is disposed before the
                // ribbon refresh.
                form.ShowDialog();
            }
            ribbon?.Invalidate();
            onChanged?.Invoke();
        }
    }
}
