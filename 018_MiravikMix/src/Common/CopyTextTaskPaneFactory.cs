using Miravik.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// “复制文本”任务窗格：页面 &lt;宿主&gt;Html\CopyText.html，宿主提供提取器。
    /// 页面动作：Extract { includeHiddenRowsColumns, powerPointSortMode } → 提取结果与合并文本；
    /// Copy { text } → 把文本放到剪贴板。
    /// </summary>
    public static class CopyTextTaskPaneFactory
    {
        public static UserControl Create(string host, Func<CopyTextOptions, CopyTextExtractionResult> extract)
        {
            if (extract == null) throw new ArgumentNullException(nameof(extract));
            var pane = new WebViewUserControl(HostPages.Url(host, "CopyText.html"));
            pane.RegisterHandler((action, payload, id) => Task.FromResult(Handle(action, payload, extract)));
            return pane;
        }

        internal static JToken Handle(string action, JObject payload, Func<CopyTextOptions, CopyTextExtractionResult> extract)
        {
            switch (action)
            {
                case "Extract":
                    {
                        CopyTextOptions options = payload?.ToObject<CopyTextOptions>() ?? new CopyTextOptions();
                        CopyTextExtractionResult result = extract(options) ?? CopyTextExtractionResult.Fail("没有提取到文本。");
                        JObject reply = JObject.FromObject(result);
                        reply["text"] = JoinBlocks(result);
                        return reply;
                    }
                case "Copy":
                    {
                        string text = (string)payload?["text"];
                        if (string.IsNullOrEmpty(text))
                        {
                            return new JObject { ["success"] = false, ["message"] = "没有可复制的文本。" };
                        }
                        Clipboard.SetText(text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
                        return new JObject { ["success"] = true, ["message"] = "已复制到剪贴板。" };
                    }
                default:
                    LogHelper.Warn("复制文本：未知操作 " + action);
                    return new JObject { ["success"] = false, ["message"] = "未知操作：" + action };
            }
        }

        /// <summary>各段按 Order 排列，以换行相接。</summary>
        internal static string JoinBlocks(CopyTextExtractionResult result)
        {
            if (result == null || !result.Success)
            {
                return string.Empty;
            }
            return string.Join("\n", result.Blocks.Where(b => !string.IsNullOrEmpty(b.Text)).OrderBy(b => b.Order).Select(b => b.Text));
        }
    }
}
