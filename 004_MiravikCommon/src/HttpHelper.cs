/*
 * Wraps HttpWebRequest for blocking GET and POST calls that return the response body as text, and
 * for an asynchronous download to a file. Every request is built by CreateRequest, which applies
 * the same timeout to connecting and to reading or writing and copies caller headers, while
 * AppendQuery encodes optional query parameters onto the URL. Network errors and non-success
 * statuses are not caught here and reach the caller as exceptions from the framework.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Miravik.Common
{
    /// <summary>
    /// 简单的 HTTP 请求帮助类（同步 GET/POST 与文件下载）
    /// </summary>
    public static class HttpHelper
    {
        /// <summary>
        /// Milliseconds; used for both Timeout and ReadWriteTimeout, so a stalled body transfer
        /// fails after the same 30 s as a stalled connect.
        /// </summary>
        private const int DefaultTimeout = 30000;

        /// <summary>
        /// GET 请求，返回响应文本
        /// </summary>
        /// <param name="url">地址</param>
        /// <param name="parameters">附加到地址的查询参数（可为 null）</param>
        /// <param name="headers">请求头（可为 null）</param>
        /// <param name="encoding">响应编码，null 为 UTF-8</param>
        public static string Get(string url, Dictionary<string, string> parameters = null, Dictionary<string, string> headers = null, Encoding encoding = null)
        {
            var request = CreateRequest(AppendQuery(url, parameters), "GET", headers);
            return ReadResponse(request, encoding);
        }

        /// <summary>
        /// POST 请求，返回响应文本
        /// </summary>
        /// <param name="url">地址</param>
        /// <param name="body">请求体</param>
        /// <param name="parameters">附加到地址的查询参数（可为 null）</param>
        /// <param name="isJson">true 以 application/json 发送，否则以表单发送</param>
        /// <param name="encoding">请求与响应编码，null 为 UTF-8</param>
        /// <param name="headers">请求头（可为 null）</param>
        public static string HttpPost(string url, string body, Dictionary<string, string> parameters = null, bool isJson = true, Encoding encoding = null, Dictionary<string, string> headers = null)
        {
            encoding = encoding ?? Encoding.UTF8;
            var request = CreateRequest(AppendQuery(url, parameters), "POST", headers);
            // Set after CreateRequest, so this value replaces any Content-Type the caller passed
            // in headers; the charset names the same encoding used for the body bytes and for
            // reading the reply.
            request.ContentType = (isJson ? "application/json" : "application/x-www-form-urlencoded") + "; charset=" + encoding.WebName;
            byte[] data = encoding.GetBytes(body ?? "");
            // ContentLength has to be set before the request stream is opened; a null body is sent
            // as zero bytes.
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            return ReadResponse(request, encoding);
        }

        /// <summary>
        /// 下载二进制文件到本地路径
        /// </summary>
        public static async Task DownloadBinaryFileAsync(string url, string localPath, Dictionary<string, string> headers = null)
        {
            var request = CreateRequest(url, "GET", headers);
            string directory = Path.GetDirectoryName(localPath);
            // The parent folder is created before the request is sent; FileMode.Create then
            // truncates any existing file at localPath.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
            using (Stream input = response.GetResponseStream())
            using (var output = new FileStream(localPath, FileMode.Create, FileAccess.Write))
            {
                await input.CopyToAsync(output).ConfigureAwait(false);
            }
        }

        private static string AppendQuery(string url, Dictionary<string, string> parameters)
        {
            if (parameters == null || parameters.Count == 0)
                return url;
            string query = string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
            // Example: url "/api?x=1" with {q: "a b"} becomes "/api?x=1&q=a%20b"; a null value
            // becomes an empty string after '='.
            return url + (url.Contains("?") ? "&" : "?") + query;
        }

        private static HttpWebRequest CreateRequest(string url, string method, Dictionary<string, string> headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = DefaultTimeout;
            request.ReadWriteTimeout = DefaultTimeout;
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    if (string.IsNullOrEmpty(header.Key) || header.Value == null) continue;
                    // Content-Type, Accept and User-Agent are restricted headers that
                    // HttpWebRequest refuses through its Headers collection, so they go to the
                    // matching properties; entries with an empty name or null value are skipped.
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        request.ContentType = header.Value;
                    else if (string.Equals(header.Key, "Accept", StringComparison.OrdinalIgnoreCase))
                        request.Accept = header.Value;
                    else if (string.Equals(header.Key, "User-Agent", StringComparison.OrdinalIgnoreCase))
                        request.UserAgent = header.Value;
                    else
                        request.Headers[header.Key] = header.Value;
                }
            }
            return request;
        }

        private static string ReadResponse(HttpWebRequest request, Encoding encoding)
        {
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), encoding ?? Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
