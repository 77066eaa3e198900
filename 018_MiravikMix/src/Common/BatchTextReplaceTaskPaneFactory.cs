/*
 * Opens the batch-replace dialog as a web page and answers all of the page's actions through one
 * handler. Each message is routed by action name to config loading, config saving, file picking,
 * or a scan/replace run. Scan and replace share one path: validate the options, save the request
 * as the new config, then ask the host for an item for the current document (if requested) and one
 * per distinct file. Exceptions are logged and returned as success=false objects, so the page
 * always receives a JSON reply.
 */
using Miravik.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// “批量替换”窗口：页面 &lt;宿主&gt;Html\BatchTextReplace.html，由宿主扫描/替换当前文档与所选文件。
    /// 页面动作：
    ///   LoadConfig → { config }（上次保存的 { options, files, includeCurrent }）；SaveConfig { options, files, includeCurrent }；
    ///   SelectFiles → { files }；
    ///   Scan / Replace { options, files, includeCurrent } → { items, total }（同时保存为 config）。
    /// </summary>
    public static class BatchTextReplaceTaskPaneFactory
    {
        public static WebViewForm CreateDialog(string hostName, IBatchTextReplaceHost host, Func<string> loadConfig, Action<string> saveConfig)
        {
            if (host == null) throw new ArgumentNullException(nameof(host));
            var form = new WebViewForm(HostPages.Url(hostName, "BatchTextReplace.html"), new Size(960, 660), false, true, true)
            {
                Text = "批量替换",
                StartPosition = FormStartPosition.CenterScreen
            };
            // Handle runs synchronously, and its result is wrapped in an already completed Task.
            form.RegisterHandler((action, payload, id) => Task.FromResult(Handle(hostName, host, loadConfig, saveConfig, action, payload)));
            return form;
        }

        internal static JToken Handle(string hostName, IBatchTextReplaceHost host, Func<string> loadConfig, Action<string> saveConfig,
            string action, JObject payload)
        {
            try
            {
                switch (action)
                {
                    case "LoadConfig":
                        return new JObject { ["success"] = true, ["host"] = hostName, ["config"] = ReadConfig(loadConfig) };
                    case "SaveConfig":
                        Save(saveConfig, payload);
                        return new JObject { ["success"] = true, ["message"] = "设置已保存" };
                    case "SelectFiles":
                        return SelectFiles(hostName);
                    case "Scan":
                    case "Replace":
                        return Run(host, saveConfig, payload, action == "Replace");
                    default:
                        return Fail("未知操作：" + action);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("批量替换操作失败：" + action, ex);
                return Fail(ex.Message);
            }
        }

        private static JToken Run(IBatchTextReplaceHost host, Action<string> saveConfig, JObject payload, bool replace)
        {
            // Missing options fall back to the defaults (literal mode, selection scope), which
            // then fail the empty find-text check below.
            BatchTextReplaceOptions options = payload?["options"]?.ToObject<BatchTextReplaceOptions>() ?? new BatchTextReplaceOptions();
            if (string.IsNullOrEmpty(options.FindText))
            {
                return Fail("请先输入查找内容");
            }
            // 正则无效时在这里报出，而不是在每个文档里失败。
            BatchTextReplaceFileService.CreateRegex(options);
            // Saving comes after validation, so an empty or invalid find text never overwrites the
            // stored config. It also comes before any document is processed, so the settings stay
            // saved even if a document later fails.
            Save(saveConfig, payload);

            var items = new List<BatchTextReplaceItem>();
            // A missing or null includeCurrent counts as false.
            if ((bool?)payload?["includeCurrent"] ?? false)
            {
                items.Add(replace ? host.ReplaceCurrent(options) : host.ScanCurrent(options));
            }
            foreach (string path in ReadFiles(payload))
            {
                items.Add(replace ? host.ReplaceOfficeFile(path, options) : host.ScanOfficeFile(path, options));
            }
            if (items.Count == 0)
            {
                return Fail("请选择当前文档或添加要处理的文件");
            }
            items.RemoveAll(item => item == null);
            return new JObject
            {
                ["success"] = true,
                ["items"] = JArray.FromObject(items),
                ["total"] = items.Sum(item => item.MatchCount),
                ["message"] = (replace ? "替换完成：" : "扫描完成：") + items.Count + " 个文档，共 " + items.Sum(item => item.MatchCount) + " 处"
            };
        }

        private static IEnumerable<string> ReadFiles(JObject payload)
        {
            if (!(payload?["files"] is JArray files))
            {
                return Enumerable.Empty<string>();
            }
            // Each entry may be a plain path string or an object with a path field (the shape
            // SelectFiles returns). Blank paths are dropped, and paths that differ only in case
            // are kept once, first occurrence winning. For example, ["C:\\a.xlsx", {"path":"
            // c:\\A.xlsx "}] yields a single path.
            return files.Select(file => file.Type == JTokenType.Object ? (string)file["path"] : (string)file)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => path.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static JToken ReadConfig(Func<string> loadConfig)
        {
            // A null delegate or blank stored text yields JSON null, which the page receives as
            // config: null.
            string json = loadConfig?.Invoke();
            if (string.IsNullOrWhiteSpace(json))
            {
                return JValue.CreateNull();
            }
            try
            {
                return JToken.Parse(json);
            }
            catch (JsonException ex)
            {
                LogHelper.Warn("批量替换设置无法读取，按未保存处理: " + ex.Message);
                return JValue.CreateNull();
            }
        }

        private static void Save(Action<string> saveConfig, JObject payload)
        {
            if (saveConfig == null || payload == null)
            {
                return;
            }
            var config = new JObject();
            // Only these three keys are persisted; other payload fields are dropped. DeepClone
            // detaches the saved values from the incoming payload.
            foreach (string key in new[] { "options", "files", "includeCurrent" })
            {
                if (payload[key] != null) config[key] = payload[key].DeepClone();
            }
            saveConfig(config.ToString(Formatting.None));
        }

        private static JToken SelectFiles(string hostName)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "选择要批量替换的文件";
                dialog.Multiselect = true;
                // The host-specific filter is listed first, so the dialog starts with it selected,
                // and "all files" is the second choice.
                dialog.Filter = FileFilter(hostName) + "|所有文件 (*.*)|*.*";
                // Cancelling is reported as a failure message rather than as an empty file list.
                if (dialog.ShowDialog() != DialogResult.OK || dialog.FileNames.Length == 0)
                {
                    return Fail("未选择文件");
                }
                return new JObject
                {
                    ["success"] = true,
                    ["files"] = new JArray(dialog.FileNames.Select(path => new JObject { ["path"] = path, ["name"] = Path.GetFileName(path) }))
                };
            }
        }

        private static string FileFilter(string hostName)
        {
            // Any folder name other than the Word or PowerPoint one, including an unrecognised
            // host, gets the Excel filter.
            switch (HostPages.Folder(hostName))
            {
                case "WordHtml": return "Word 文档 (*.docx;*.docm;*.doc)|*.docx;*.docm;*.doc";
                case "PPTHtml": return "PowerPoint 演示文稿 (*.pptx;*.pptm;*.ppt)|*.pptx;*.pptm;*.ppt";
                default: return "Excel 工作簿 (*.xlsx;*.xlsm;*.xls)|*.xlsx;*.xlsm;*.xls";
            }
        }

        private static JObject Fail(string message)
        {
            return new JObject { ["success"] = false, ["message"] = message };
        }
    }
}
