/*
 * Answers demo requests from a WebView2 page by action name and returns a JSON reply. echo and
 * getHostTime reply at once without touching Word. getDocumentInfo reads the active Word document
 * on the STA thread and awaits the result. Any other action yields a failure that names the
 * action.
 */
using System;
using System.Threading.Tasks;
using Miravik.Common;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Component
{
    /// <summary>
    /// WebView2 交互参考页（PublishHtml\webview-demo.html）的消息处理：
    /// 演示页面发请求、宿主回复，以及宿主读取 Word 文档后把结果交回页面。
    /// </summary>
    public static class WordWebViewDemo
    {
        public static async Task<JToken> HandleAction(string action, JObject payload, string id)
        {
            switch (action)
            {
                case "echo":
                    // 原样回送，演示请求与回复按 id 对应
                    return JToken.FromObject(new { success = true, id, data = payload ?? new JObject() });

                case "getHostTime":
                    // The host's local time is formatted with a fixed pattern, so the page
                    // receives plain text.
                    return JToken.FromObject(new { success = true, time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });

                case "getDocumentInfo":
                    // All Word access in this lambda runs on the STA thread. Awaiting it returns
                    // the document info in the same reply.
                    return await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                    {
                        var app = WordStaHandler.Instance.GetApplication();
                        if (app == null || app.Documents.Count == 0)
                        {
                            return JToken.FromObject(new { success = false, message = "没有打开的 Word 文档" });
                        }

                        var doc = app.ActiveDocument;
                        // The selection text is sent as Word returns it, and a null Selection
                        // becomes an empty string.
                        return JToken.FromObject(new
                        {
                            success = true,
                            name = doc.Name,
                            paragraphs = doc.Paragraphs.Count,
                            selection = app.Selection?.Text ?? string.Empty
                        });
                    });

                default:
                    // An unknown action still returns a normal reply with success false rather
                    // than throwing.
                    return JToken.FromObject(new { success = false, message = "未知操作: " + action });
            }
        }
    }
}
