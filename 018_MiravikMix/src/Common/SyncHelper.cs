/*
 * Downloads the product's help-link archive from the configured server and replaces the local JSON
 * that HelpManager reads. It first gets the logged-in token within the product's license context.
 * It then sends the local file's last write time, so the server can answer with an empty body when
 * nothing is newer. A non-empty response is opened as a zip, and one JSON entry is extracted and
 * moved into place. Failures during download and extraction are only logged.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.License;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 同步帮助链接：从服务器下载本产品的 &lt;类型&gt;HelpLinks.zip，解出 Resources\data\&lt;类型&gt;HelpLinks.json（HelpManager 读取）。
    /// 需要已登录的 Token；未登录时直接结束。
    /// </summary>
    public static class SyncHelper
    {
        public static async Task SyncHelp(StorageKey product)
        {
            // RunInProductContext reads the session under the given product, so the token belongs
            // to that product's login.
            Token token = License.License.RunInProductContext(product,
                () => UserSession.IsLoggedIn ? UserSession.CurrentToken : null);
            if (token == null || string.IsNullOrEmpty(token.AccessToken))
            {
                LogHelper.Info("未登录，跳过帮助数据同步");
                return;
            }

            string typeStr = MiravikInfo.GetTypeStr();
            string jsonFile = Path.Combine(MiravikInfo.CurrentPath, "Resources", "data", typeStr + "HelpLinks.json");
            string zipName = typeStr + "HelpLinks.zip";

            // 本地没有文件时发送最小时间，服务器总有更新的数据
            DateTime lastWriteTime = File.Exists(jsonFile) ? new FileInfo(jsonFile).LastWriteTime : DateTime.MinValue;
            // The timestamp is local time formatted to the second and URL-escaped; type is the
            // lower-cased product type string.
            string url = MiravikInfo.Domain + "/serve/FunctionAPI.ashx?action=DownloadHelp&lastWriteTime="
                + Uri.EscapeDataString(lastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"))
                + "&fileName=" + Uri.EscapeDataString(zipName) + "&type=" + typeStr.ToLowerInvariant();

            try
            {
                byte[] zip;
                // The timeout bounds the request at 60 seconds; a timeout or a non-success status
                // throws and ends in the catch below.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
                    using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        zip = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    }
                }

                // 空响应表示没有更新，保留现有文件
                if (zip == null || zip.Length == 0) return;

                using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                {
                    // The exact expected entry name is tried first; otherwise the first .json
                    // entry in archive order is taken.
                    ZipArchiveEntry entry = archive.GetEntry(typeStr + "HelpLinks.json");
                    if (entry == null)
                    {
                        foreach (ZipArchiveEntry e in archive.Entries)
                        {
                            if (e.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) { entry = e; break; }
                        }
                    }
                    if (entry == null)
                    {
                        LogHelper.Warn("帮助数据压缩包中没有 JSON 文件");
                        return;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(jsonFile));
                    // Extracting to a temporary file first means a failed extraction leaves the
                    // existing JSON in place.
                    string temp = jsonFile + ".tmp";
                    entry.ExtractToFile(temp, true);
                    if (File.Exists(jsonFile)) File.Delete(jsonFile);
                    File.Move(temp, jsonFile);
                }
                LogHelper.Info("同步帮助数据成功");
            }
            catch (Exception ex)
            {
                // 网络或服务器错误只记录，继续使用现有帮助链接
                LogHelper.Error("下载帮助数据异常！" + ex.Message);
            }
        }
    }
}
