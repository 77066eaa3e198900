using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Newtonsoft.Json.Linq;

namespace Miravik.Mix.Knowledge
{
    /// <summary>知识库阅读任务窗格：页面按 docId 打开文档，阅读设置经 load/save 保存在加载项设置中。</summary>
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
                        return Task.FromResult<JToken>(new JObject
                        {
                            ["docId"] = docId, ["title"] = title, ["controlId"] = controlId,
                            ["product"] = productKey, ["config"] = loadConfig?.Invoke() ?? ""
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
