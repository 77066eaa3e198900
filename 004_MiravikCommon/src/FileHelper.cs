/*
 * Turns arbitrary text into a usable file name, and extracts a file name from a local path, an
 * absolute URI or a slash-separated key, returning empty text when none is found.
 */
using System;
using System.IO;

namespace Miravik.Common
{
    public class FileHelper
    {
        /// <summary>
        /// 清洗文件名中的非法字符，防止导出路径包含 Windows 非法字符（如 * ? : \ / " < > |）
        /// 导致 JPG/ZIP 保存失败。
        /// </summary>
        public static string CleanFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return "未命名";

            char[] invalidChars = Path.GetInvalidFileNameChars();
            string clean = fileName;

            // Platform-invalid characters become underscores; the explicit replacements below
            // cover the usual Windows characters even where the platform list is shorter.
            foreach (char c in invalidChars)
            {
                clean = clean.Replace(c, '_');
            }

            // 补充清理一些可能的特殊符号
            clean = clean.Replace(":", "_").Replace("*", "_").Replace("?", "_")
                         .Replace("\"", "_").Replace("<", "_").Replace(">", "_")
                         .Replace("|", "_");

            // 防止文件名为空或以点开头
            if (string.IsNullOrWhiteSpace(clean) || clean.StartsWith("."))
            {
                clean = "录音文件_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            }

            // 去除首尾空格
            return clean.Trim();
        }

        /// <summary>
        /// 从录音链接 URL 中提取原始文件名（含扩展名）。
        /// 提取不到时返回空字符串，调用方需统一走兜底命名。
        /// </summary>
        public static string GetFileNameFromUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;

            try
            {
                // 本地路径直接读取
                if (Path.IsPathRooted(url))
                {
                    // Rooted local paths, including ones that start with a slash, return their
                    // last segment directly.
                    return Path.GetFileName(url);
                }

                // 这里需要提取 URL 后面的文件名，支持 http[s] 链接
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                {
                    // LocalPath excludes the query and the fragment, so an absolute URI whose path
                    // ends in /rec/b.mp3 and carries a query gives b.mp3.
                    return Path.GetFileName(uri.LocalPath);
                }
                
                // 非标准 URI 但可能包含路径或带 query（如腾讯 COS Key）
                int lastSlashUnix = url.LastIndexOf('/');
                int lastSlashWin = url.LastIndexOf('\\');
                int lastSlash = Math.Max(lastSlashUnix, lastSlashWin);

                // Needs a separator that is not the last character: "a/b/rec.mp3?sig=1" gives
                // "rec.mp3", while text with no separator or with a trailing one falls through to
                // empty.
                if (lastSlash >= 0 && lastSlash < url.Length - 1)
                {
                    string fileName = url.Substring(lastSlash + 1);
                    int queryIndex = fileName.IndexOf('?');
                    if (queryIndex > 0)
                    {
                        fileName = fileName.Substring(0, queryIndex);
                    }
                    return fileName;
                }
            }
            catch (Exception ex)
            {
                // Failures such as invalid path characters are logged and end in the empty result.
                LogHelper.Error($"提取链接文件名异常，地址 {url} 错误：{ex.Message}");
            }

            return string.Empty;
        }
    }
}
