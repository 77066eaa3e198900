using Miravik.Common;
using Miravik.License;
using Miravik.Model;
using System;
using System.Text;

namespace Miravik.Mix
{
    /// <summary>
    /// 构件库：在窗口中打开构件库站点（MiravikAddress.Library）；未登录时交给调用方登录。
    /// 放在 Miravik.Mix（而非 Miravik.Mix.Components）：ExcelWebPageHelper.11 只引用 Miravik.Mix / .Common / .Controls 也要用到它。
    /// </summary>
    public static class Library
    {
        public static void Show(Action onLoginRequired)
        {
            if (!UserSession.IsLoggedIn)
            {
                onLoginRequired?.Invoke();
                return;
            }
            var form = new WebViewForm(MiravikAddress.Library, WindowSizeType.Big, true, true, true) { Text = "构件库" };
            form.Show();
        }

        /// <summary>
        /// 网页错误提示文本：“操作失败（错误码）：消息”，已转义为可直接放进 JavaScript 单引号或双引号字符串的内容。
        /// </summary>
        public static string WebErrorParse(string code, string message)
        {
            string text = "操作失败" + (string.IsNullOrEmpty(code) ? "" : "（" + code + "）") + "：" + (message ?? "未知错误");
            var escaped = new StringBuilder(text.Length + 16);
            foreach (char ch in text)
            {
                switch (ch)
                {
                    case '\\': escaped.Append("\\\\"); break;
                    case '\'': escaped.Append("\\'"); break;
                    case '"': escaped.Append("\\\""); break;
                    case '\r': escaped.Append("\\r"); break;
                    case '\n': escaped.Append("\\n"); break;
                    case '\t': escaped.Append("\\t"); break;
                    case '<': escaped.Append("\\u003c"); break;
                    case '>': escaped.Append("\\u003e"); break;
                    case '\u2028': escaped.Append("\\u2028"); break;
                    case '\u2029': escaped.Append("\\u2029"); break;
                    default:
                        if (ch < ' ') escaped.Append("\\u").Append(((int)ch).ToString("x4"));
                        else escaped.Append(ch);
                        break;
                }
            }
            return escaped.ToString();
        }
    }
}
