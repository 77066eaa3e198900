using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Newtonsoft.Json.Linq;

namespace Miravik.Mix.Knowledge
{
    /// <summary>
    /// 知识库阅读任务窗格：页面按 docId 打开随插件发布的文档（PublishHtml\Knowledge\{docId}.json，章节与条目），
    /// 阅读设置经 load/save 保存在加载项设置中。
    /// </summary>
    public static class KnowledgeReaderPage
    {
        public static UserControl Create(string docId, string title, string controlId, string productKey,
            Func<string> loadConfig, Action<string> saveConfig)
        {
            var view = new WebViewUserControl(MiravikInfo.GetLocalUrl("PublishHtml\\KnowledgeReader.html"));
            view.RegisterHandler((string action, JObject payload, string id) =>
            {
                switch (action)
                {
                    case "GetDocument":
                        string path = Path.Combine(MiravikInfo.CurrentPath, "PublishHtml", "Knowledge", docId + ".json");
                        if (!File.Exists(path))
                        {
                            return Task.FromResult<JToken>(new JObject { ["success"] = false, ["message"] = "未找到文档：" + title });
                        }
                        return Task.FromResult<JToken>(new JObject
                        {
                            ["success"] = true,
                            ["docId"] = docId, ["title"] = title, ["controlId"] = controlId,
                            ["product"] = productKey, ["config"] = loadConfig?.Invoke() ?? "",
                            ["document"] = JObject.Parse(File.ReadAllText(path))
                        });
                    case "SaveConfig":
                        saveConfig?.Invoke(payload?["config"]?.ToString() ?? "");
                        return Task.FromResult<JToken>(new JObject { ["success"] = true });
                    default:
                        return Task.FromResult<JToken>(null);
                }
            });
            return view;
        }
    }
}
