/*
 * Downloads and uploads zipped model files for a signed-in account over HTTP, capping every
 * transfer at 100 MB. A download streams to a uniquely named temporary zip, checks that it holds
 * one .emd entry, extracts that entry to a second temporary file and checks its header line. Only
 * then does it swap the file over the destination, and the temporary files are removed in every
 * case. Both directions take the token from the request built for the expected user, then recheck
 * through EnsureCurrentAccount that the stored session still matches that user and token.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Miravik.License;

namespace Miravik.Controls.CalcQuantity
{
    public static class BusinessModelTransfer
    {
        /// <summary>
        /// Applies to the compressed download, to the declared and actual extracted size, and to
        /// the upload file; 100 × 1024 × 1024 = 104,857,600 bytes.
        /// </summary>
        private const long MaximumModelBytes = 100L * 1024 * 1024;

        public static async Task DownloadAsync(
            string url,
            string destination,
            int expectedUserId,
            CancellationToken cancellationToken)
        {
            string target = Path.GetFullPath(destination);
            // The random 32-hex-digit suffix keeps parallel downloads apart, and
            // FileMode.CreateNew below throws rather than overwrite if the name already exists.
            string temporary = target + "." + Guid.NewGuid().ToString("N") + ".download";
            string extracted = temporary + ".emd";
            // Snapshot of the existing model, taken before any transfer and compared again just
            // before the swap, so a local edit made during the download is not overwritten.
            var original = new FileInfo(target);
            bool originalExists = original.Exists;
            long originalLength = originalExists ? original.Length : 0;
            var originalWrite = originalExists ? original.LastWriteTimeUtc : DateTime.MinValue;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                using (var client = CreateClient())
                using (var request = BusinessApiRequest.Create(HttpMethod.Get, url, expectedUserId))
                {
                    // Bounds the whole sequence, including streaming the body and extracting it,
                    // because with ResponseHeadersRead the client's own Timeout does not bound
                    // reading the streamed body.
                    timeout.CancelAfter(TimeSpan.FromMinutes(2));
                    // The token actually sent is kept so that each later check compares the
                    // session against this exact request.
                    string accessToken = request.Headers.Authorization.Parameter;
                    EnsureCurrentAccount(expectedUserId, accessToken);
                    using (var response = await client.SendAsync(
                               request,
                               HttpCompletionOption.ResponseHeadersRead,
                               timeout.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        // A missing Content-Length makes this comparison false, so such responses
                        // rely on CopyBoundedAsync to enforce the limit.
                        if (response.Content.Headers.ContentLength > MaximumModelBytes)
                            throw new InvalidOperationException("模型压缩包超过 100 MB，不能下载。");
                        using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(
                                   temporary,
                                   FileMode.CreateNew,
                                   FileAccess.Write,
                                   FileShare.None,
                                   81920,
                                   true))
                            await CopyBoundedAsync(source, output, timeout.Token).ConfigureAwait(false);
                    }

                    // Rechecked after the body arrives, so an account switch during the download
                    // stops before anything touches the target.
                    EnsureCurrentAccount(expectedUserId, accessToken);
                    timeout.Token.ThrowIfCancellationRequested();
                    using (var archiveFile = File.OpenRead(temporary))
                    using (var archive = new ZipArchive(archiveFile, ZipArchiveMode.Read))
                    {
                        // The archive must hold exactly one entry ending in .emd, with a declared
                        // uncompressed size of 1 byte to 100 MB; the bounded copy still enforces
                        // the actual size.
                        if (archive.Entries.Count != 1
                            || !archive.Entries[0].Name.EndsWith(".emd", StringComparison.OrdinalIgnoreCase)
                            || archive.Entries[0].Length <= 0
                            || archive.Entries[0].Length > MaximumModelBytes)
                            throw new InvalidOperationException("下载结果不是有效的单文件 EMD 模型压缩包。");
                        using (var source = archive.Entries[0].Open())
                        using (var output = new FileStream(
                                   extracted,
                                   FileMode.CreateNew,
                                   FileAccess.Write,
                                   FileShare.None,
                                   81920,
                                   true))
                            await CopyBoundedAsync(source, output, timeout.Token).ConfigureAwait(false);
                    }
                    // The first line that is not blank and not a # or // comment must be exactly
                    // [MiravikModel]; an empty file yields null and fails.
                    if (!string.Equals(
                            File.ReadLines(extracted)
                                .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line)
                                                        && !line.StartsWith("#", StringComparison.Ordinal)
                                                        && !line.StartsWith("//", StringComparison.Ordinal)),
                            "[MiravikModel]",
                            StringComparison.Ordinal))
                        throw new InvalidOperationException("下载模型缺少 MiravikModel 文件头，原本地模型已保留。");
                    EnsureCurrentAccount(expectedUserId, accessToken);
                    timeout.Token.ThrowIfCancellationRequested();
                    original.Refresh();
                    // Any change in existence, length or UTC write time aborts the swap; the
                    // finally block then deletes both temporary files and the local model stays as
                    // it was.
                    if (original.Exists != originalExists
                        || (originalExists
                            && (original.Length != originalLength || original.LastWriteTimeUtc != originalWrite)))
                        throw new InvalidOperationException("下载期间本地模型已被修改，已保留本地版本。请重新同步。");
                    // When a target exists, File.Replace swaps in the new content, and passing
                    // null means no backup copy is kept; otherwise a plain move is enough.
                    if (File.Exists(target))
                        File.Replace(extracted, target, null);
                    else
                        File.Move(extracted, target);
                }
            }
            finally
            {
                // Runs on both success and failure; after a successful swap the extracted file no
                // longer exists, so only the downloaded zip is removed.
                if (File.Exists(temporary))
                    File.Delete(temporary);
                if (File.Exists(extracted))
                    File.Delete(extracted);
            }
        }

        public static async Task<string> UploadAsync(
            string archivePath,
            string url,
            int expectedUserId,
            CancellationToken cancellationToken)
        {
            var file = new FileInfo(archivePath);
            if (!file.Exists || file.Length <= 0 || file.Length > MaximumModelBytes)
                throw new InvalidOperationException("要上传的模型压缩包不存在或超过 100 MB。");
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (var client = CreateClient())
            using (var request = BusinessApiRequest.Create(HttpMethod.Post, url, expectedUserId))
            {
                timeout.CancelAfter(TimeSpan.FromMinutes(2));
                string accessToken = request.Headers.Authorization.Parameter;
                EnsureCurrentAccount(expectedUserId, accessToken);
                using (var content = new MultipartFormDataContent())
                using (var stream = File.OpenRead(file.FullName))
                {
                    content.Add(new StreamContent(stream), "file", Path.GetFileName(file.Name));
                    request.Content = content;
                    using (var response = await client.SendAsync(request, timeout.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        // ReadAsStringAsync buffers the reply, so MaxResponseContentBufferSize
                        // limits it to 16 KB.
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // The upload has already been sent at this point; the check only decides
                        // whether the reply is returned or an UnauthorizedAccessException is
                        // thrown.
                        EnsureCurrentAccount(expectedUserId, accessToken);
                        return body;
                    }
                }
            }
        }

        private static HttpClient CreateClient()
        {
            // Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode, and no
            // cookie container is used.
            var client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            })
            {
                Timeout = TimeSpan.FromMinutes(2),
                MaxResponseContentBufferSize = 16 * 1024
            };
            return client;
        }

        /// <summary>
        /// Passes only when a session identity loads, its token is present and unexpired, and its
        /// user id equals expectedUserId. Both the stored token and the token UserSession gives for
        /// that user must also equal the one sent.
        /// </summary>
        private static void EnsureCurrentAccount(int expectedUserId, string accessToken)
        {
            if (!SecureStorage.TryLoadIdentity(
                    StorageKey.Session,
                    out Token token,
                    out UserInfo user,
                    out _) ||
                token == null ||
                token.IsExpired ||
                user == null ||
                user.Id != expectedUserId ||
                !string.Equals(token.AccessToken, accessToken, StringComparison.Ordinal) ||
                !string.Equals(
                    UserSession.GetRequestAccessToken(expectedUserId),
                    accessToken,
                    StringComparison.Ordinal))
                throw new UnauthorizedAccessException("登录已失效或账号已切换，模型同步已停止。");
        }

        /// <summary>
        /// Stops before writing the chunk that crosses the limit: exactly 104,857,600 bytes, which
        /// is 1280 full 81,920-byte reads, passes, and one more byte throws.
        /// </summary>
        private static async Task CopyBoundedAsync(Stream source, Stream target, CancellationToken token)
        {
            long total = 0;
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
            {
                total += read;
                if (total > MaximumModelBytes)
                    throw new InvalidOperationException("模型文件超过 100 MB，同步已停止。");
                await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
            }
        }
    }
}
