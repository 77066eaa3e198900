/*
 * Chooses a default translation direction from the share of Chinese characters and collects a
 * document's translatable paragraphs as one line each. It also posts text to the business server's
 * translate endpoint. ExtractFullDocumentText returns the joined lines together with the paragraph
 * numbers they came from, so a reply that keeps line order can be written back paragraph by
 * paragraph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Miravik.License;
using Miravik.Word.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Components
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 文本翻译：判断默认目标语言、提取全文段落、调用业务服务器的翻译接口。
    /// </summary>
    public static class TextTranslator
    {
        /// <summary>翻译接口（业务服务器，需登录）。</summary>
        private const string TranslateApiPath = "/serve/TranslateApi.ashx?action=Translate";

        /// <summary>
        /// 文字以中文为主时默认译为英文（en），否则译为中文（zh）。
        /// </summary>
        public static string DetermineDefaultTargetLanguage(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "en";
            }

            // Characters in U+4E00–U+9FA5 count as Chinese, and the else keeps them out of the
            // letter count. A tie goes to en: 你好 hi (2 and 2) gives en, while Hello 世界 (2 and 5)
            // gives zh.
            int chinese = 0;
            int letters = 0;
            foreach (char c in text)
            {
                if (c >= '\u4e00' && c <= '\u9fa5')
                {
                    chinese++;
                }
                else if (char.IsLetter(c))
                {
                    letters++;
                }
            }

            return chinese >= letters ? "en" : "zh";
        }

        /// <summary>
        /// 按文档正文判断默认目标语言。
        /// </summary>
        public static string DetermineDefaultTargetLanguage(Word.Document doc)
        {
            return doc == null ? "en" : DetermineDefaultTargetLanguage(doc.Content.Text);
        }

        /// <summary>
        /// 提取全文中需要翻译的段落（非空、不在表格内、不含域或超链接）：
        /// 返回（逐段一行的正文, 段落序号（从 1 起）, 各段去首尾空白后的原文）。
        /// </summary>
        public static (string content, List<int> indexes, List<string> original) ExtractFullDocumentText(Word.Document doc)
        {
            if (doc == null)
            {
                throw new InvalidOperationException("未检测到活动文档。");
            }

            var indexes = new List<int>();
            var original = new List<string>();
            Word.Paragraphs paragraphs = doc.Paragraphs;
            // Count is read once, and i follows Word's 1-based paragraph numbering, so indexes[k]
            // is the paragraph for line k of the joined content.
            int count = paragraphs.Count;
            for (int i = 1; i <= count; i++)
            {
                Word.Range range = paragraphs[i].Range;
                // Trim also drops the trailing paragraph mark \r, so a paragraph holding only its
                // mark is skipped as empty.
                string text = (range.Text ?? string.Empty).Trim();
                if (text.Length == 0 || WordHelper.IsRangeInTable(range) || WordHelper.RangeContainsFieldsOrHyperlinks(range))
                {
                    continue;
                }

                // A paragraph holding a line break would become two lines and shift every later
                // translation, so its breaks are joined with spaces.
                text = text.Replace("\v", " ").Replace("\n", " ");
                indexes.Add(i);
                original.Add(text);
            }

            return (string.Join("\n", original), indexes, original);
        }

        /// <summary>
        /// 把 text 从 sourceLanguage 译为 targetLanguage（逐行对应）。服务器不可用或拒绝时抛出异常，消息说明原因。
        /// </summary>
        public static async Task<string> TranslateSelectedText(string sourceLanguage, string targetLanguage, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Without a signed-in user, the request is sent with id 0.
            int userId = UserSession.CurrentUser?.Id ?? 0;
            string body = JsonConvert.SerializeObject(new { sourceLanguage, targetLanguage, text });
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
            using (var request = BusinessApiRequest.Create(HttpMethod.Post, TranslateApiPath, userId))
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using (var response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    // The body is read before the status check. After ConfigureAwait(false) the
                    // rest of this method may run on a pool thread, and it touches no Word
                    // objects.
                    string reply = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException($"翻译服务不可用（{(int)response.StatusCode}）。");
                    }

                    JObject data = JObject.Parse(reply);
                    // A missing Success counts as failure, and the server's Message becomes the
                    // exception text. A reply that is not JSON makes JObject.Parse throw.
                    if (data.Value<bool?>("Success") != true)
                    {
                        throw new InvalidOperationException(data.Value<string>("Message") ?? "翻译失败。");
                    }

                    return data.Value<string>("Data") ?? string.Empty;
                }
            }
        }
    }
}
