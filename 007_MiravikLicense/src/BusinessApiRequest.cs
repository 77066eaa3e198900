/*
 * Builds authenticated requests to the business platform and downloads shared reference files into
 * a local resources folder. BusinessApiRequest resolves a URL against the configured business
 * domain, refuses targets outside it, and attaches a bearer token from the user session plus
 * operation headers when the current operation belongs to the logged-in user.
 * BusinessSharedFileDownload checks a relative path, records the login and configuration state in
 * a DownloadContext, and streams the file into a uniquely named temporary file while checking its
 * length, hash and header bytes. The file is moved into place only if that recorded state still
 * matches. A background monitor re-checks the state every 200 ms during the transfer and cancels
 * it when something changes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Model;

namespace Miravik.License
{
    public static class BusinessApiRequest
    {
        /// <summary>
        /// The target is resolved before the request object exists, so a bad URL throws with
        /// nothing to dispose; only the header steps after construction need the catch below.
        /// </summary>
        public static HttpRequestMessage Create(HttpMethod method, string url, int expectedUserId = 0)
        {
            var target = GetTarget(url);
            var request = new HttpRequestMessage(method, target);
            try
            {
                // BEARER 认证的 HTTP 协议要求客户端在 Header（Authorization）中发送 Access Token
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetAccessToken(target, expectedUserId));
                // 把本地业务意图用诊断头传给业务服务器。
                var operation = BusinessOperation.Current;
                // Diagnostic headers are sent only when the operation has a positive user id equal
                // to the current user's id, so an operation started under another account adds
                // nothing.
                if (operation != null && operation.UserId > 0 && operation.UserId == UserSession.CurrentUser?.Id)
                {
                    request.Headers.Add("X-Miravik-Operation", operation.OperationId.ToString("D"));
                    request.Headers.Add("X-Miravik-Feature", operation.FeatureId);
                    if (operation.IsExplicitInteraction)
                        request.Headers.Add("X-Miravik-Interaction", "user");
                }

                return request;
            }
            catch
            {
                // If the token lookup throws, the half-built request is disposed here and the
                // caller never receives it.
                request.Dispose();
                throw;
            }
        }

        public static string GetAuthorizationValue(string url, int expectedUserId = 0)
        {
            return GetAuthorizationValue(url, expectedUserId, null);
        }

        /// <summary>
        /// Returns the raw header value for callers that set Authorization themselves; it runs the
        /// same target checks as Create, and product is forwarded to the token lookup.
        /// </summary>
        public static string GetAuthorizationValue(string url, int expectedUserId, StorageKey? product)
        {
            var target = GetTarget(url);
            return "Bearer " + GetAccessToken(target, expectedUserId, product);
        }

        private static Uri GetTarget(string url)
        {
            Uri business;
            if (string.IsNullOrWhiteSpace(MiravikInfo.Domain)
                || !Uri.TryCreate(MiravikInfo.Domain.TrimEnd('/') + "/", UriKind.Absolute, out business)
                || (business.Scheme != Uri.UriSchemeHttp && business.Scheme != Uri.UriSchemeHttps))
                throw new InvalidOperationException("统一业务平台地址无效，请检查登录中心配置。");

            // Mono parses "/serve/x" as an absolute file URI: a file URI is taken as a path under the base too.
            Uri target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out target) || target.IsFile)
                target = new Uri(business, (url ?? string.Empty).TrimStart('/'));

            if (!BrowserIdentityPolicy.SameOrigin(business, target) || !business.IsBaseOf(target)
                || !string.IsNullOrEmpty(target.UserInfo) || !string.IsNullOrEmpty(target.Fragment))
                throw new InvalidOperationException("不能向业务平台以外的地址发送登录凭据。");

            return target;
        }

        /// <summary>
        /// When the session gives no token, the stored session for the product (or the current
        /// product key) picks the message. If it belongs to the expected user (any user when
        /// expectedUserId is zero or less) and has a valid identity, the failure is reported as a
        /// network problem. Otherwise the user is asked to log in again.
        /// </summary>
        private static string GetAccessToken(Uri target, int expectedUserId, StorageKey? product = null)
        {
            var token = UserSession.GetRequestAccessToken(expectedUserId, product);
            if (string.IsNullOrWhiteSpace(token))
            {
                var persisted = SecureStorage.LoadSession(product ?? License.CurrentProductKey);
                throw new UnauthorizedAccessException(persisted.UserId > 0
                    && (expectedUserId <= 0 || persisted.UserId == expectedUserId)
                    && NativeSessionPolicy.HasValidIdentity(persisted.Token)
                    ? "联网功能暂不可用，请检查网络或稍后重试。本机登录和本地功能保持可用。"
                    : "当前登录已失效或账号已切换，请重新登录后同步。");
            }
            return token;
        }
    }

    public static class BusinessSharedFileDownload
    {
        /// <summary>
        /// 256 MiB, which is 268,435,456 bytes; it caps both the declared Content-Length and the
        /// bytes actually received.
        /// </summary>
        private const long MaximumFileBytes = 256L * 1024 * 1024;

        /// <summary>
        /// A snapshot of the download mode, the base URL, user, token and product, taken once per
        /// download; EnsureCurrent compares the live state against it.
        /// </summary>
        private sealed class DownloadContext
        {
            public bool Unified;
            public Uri Center;
            public int UserId;
            private string _token;
            private StorageKey _product;

            /// <summary>
            /// Unified mode requires the browser-auth base and the business domain to parse and
            /// belong to the same application, plus a positive user id with a token. Legacy mode
            /// only requires the domain to be plain http or https without user info, query or
            /// fragment. The closing EnsureCurrent checks the fresh snapshot against stored
            /// identity at once.
            /// </summary>
            public static DownloadContext Capture()
            {
                var context = new DownloadContext
                {
                    Unified = BrowserIdentityPolicy.IsAccountCenterConfigured,
                    _product = License.productKey
                };
                if (context.Unified)
                {
                    Uri business;
                    if (!BrowserIdentityPolicy.TryGetBaseUri(
                            MiravikInfo.BrowserAuthBaseUrl, BrowserIdentityPolicy.AllowLocalHttpTest, out context.Center)
                        || !BrowserIdentityPolicy.TryGetBaseUri(
                            MiravikInfo.Domain, BrowserIdentityPolicy.AllowLocalHttpTest, out business)
                        || !BrowserIdentityPolicy.SameApplication(context.Center, business))
                        throw new InvalidOperationException("统一登录中心地址无效或业务地址不一致，请检查配置。");
                    context.UserId = UserSession.CurrentUser?.Id ?? 0;
                    context._token = UserSession.GetRequestAccessToken(context.UserId);
                    if (context.UserId <= 0 || string.IsNullOrWhiteSpace(context._token))
                        throw new UnauthorizedAccessException("请先登录后下载资料。");
                }
                else
                {
                    if (!Uri.TryCreate((MiravikInfo.Domain ?? string.Empty).TrimEnd('/') + "/",
                            UriKind.Absolute, out context.Center)
                        || (context.Center.Scheme != Uri.UriSchemeHttp && context.Center.Scheme != Uri.UriSchemeHttps)
                        || !string.IsNullOrEmpty(context.Center.UserInfo) || !string.IsNullOrEmpty(context.Center.Query)
                        || !string.IsNullOrEmpty(context.Center.Fragment))
                        throw new InvalidOperationException("资料服务器地址无效。");
                }
                context.EnsureCurrent();
                return context;
            }

            public Uri GetUrl(string relative)
            {
                // Each segment is escaped separately so slashes stay path separators, for example
                // "docs/a b.pdf" becomes "docs/a%20b.pdf".
                var encoded = string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));
                var path = Unified ? "api/businessfiles/shared/" : "Excel_File/";
                return new Uri(Center, path + encoded);
            }

            /// <summary>
            /// Throws InvalidOperationException when the mode or domain no longer matches, and
            /// stops there in legacy mode. In unified mode it throws UnauthorizedAccessException
            /// unless the auth base still matches, the product key is unchanged, and the stored
            /// identity loads with an unexpired token for the same user. Both the stored token and
            /// the session token must also equal the captured one, compared ordinally.
            /// </summary>
            public void EnsureCurrent()
            {
                Uri business;
                if (Unified != BrowserIdentityPolicy.IsAccountCenterConfigured
                    || !Uri.TryCreate((MiravikInfo.Domain ?? string.Empty).TrimEnd('/') + "/", UriKind.Absolute, out business)
                    || !BrowserIdentityPolicy.SameApplication(Center, business))
                    throw new InvalidOperationException("业务服务器配置已变化，资料下载已停止。");
                if (!Unified) return;
                Uri center;
                Token token;
                UserInfo user;
                MiravikAuthority authority;
                if (!BrowserIdentityPolicy.TryGetBaseUri(
                        MiravikInfo.BrowserAuthBaseUrl, BrowserIdentityPolicy.AllowLocalHttpTest, out center)
                    || !BrowserIdentityPolicy.SameApplication(Center, center)
                    || License.productKey != _product
                    || !SecureStorage.TryLoadIdentity(_product, out token, out user, out authority)
                    || token == null || token.IsExpired || user == null || user.Id != UserId
                    || !string.Equals(token.AccessToken, _token, StringComparison.Ordinal)
                    || !string.Equals(UserSession.GetRequestAccessToken(UserId), _token, StringComparison.Ordinal))
                    throw new UnauthorizedAccessException("登录已失效或账号已切换，资料下载已停止。");
            }
        }

        /// <summary>
        /// The root is made absolute, trimmed of trailing separators, and given exactly one back.
        /// The case-insensitive prefix test then rejects a sibling such as "C:\res2\x" for root
        /// "C:\res", as well as ".." escapes after GetFullPath.
        /// </summary>
        public static string GetLocalPath(string resourcesRoot, string relativePath)
        {
            var relative = NormalizePath(relativePath);
            var root = Path.GetFullPath(resourcesRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var rootPrefix = root + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(Path.Combine(rootPrefix, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!target.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("资料路径不属于插件资源目录。", nameof(relativePath));
            return target;
        }

        /// <summary>
        /// Inverse of GetLocalPath: the remainder after the root prefix goes through NormalizePath,
        /// so files outside the root or with an unsupported extension throw.
        /// </summary>
        public static string GetRelativePath(string resourcesRoot, string filePath)
        {
            var root = Path.GetFullPath(resourcesRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var rootPrefix = root + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(filePath);
            if (!target.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("资料路径不属于插件资源目录。", nameof(filePath));
            return NormalizePath(target.Substring(rootPrefix.Length));
        }

        /// <summary>
        /// An existing non-empty file is kept and nothing is downloaded; an existing empty file
        /// throws instead of being overwritten. The temporary name sits in the same directory as
        /// the target, so the final File.Move is a rename there.
        /// </summary>
        public static async Task DownloadAsync(string resourcesRoot, string relativePath, CancellationToken cancellationToken)
        {
            var relative = NormalizePath(relativePath);
            var target = GetLocalPath(resourcesRoot, relative);
            var original = new FileInfo(target);
            if (original.Exists)
            {
                if (original.Length > 0) return;
                throw new InvalidDataException("本地资料为空文件，已保留。请先移走该空文件，再重新打开以下载资料。");
            }
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".download";
            var context = DownloadContext.Capture();
            var uri = context.GetUrl(relative);
            // The directory chain is checked before it is created and the target afterwards, so no
            // level of the path may be a reparse point.
            EnsureNoLinks(Path.GetDirectoryName(target));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            EnsureNoLinks(target);

            try
            {
                // One linked token carries the caller's cancellation, the two-minute limit and the
                // monitor's cancel. That is why HttpClient has an infinite timeout, and redirects
                // and cookies are off.
                using (var fileOperation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                using (var monitorStop = new CancellationTokenSource())
                using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
                {
                    Timeout = Timeout.InfiniteTimeSpan,
                    MaxResponseContentBufferSize = 16384
                })
                using (var request = context.Unified
                    ? BusinessApiRequest.Create(HttpMethod.Get, uri.AbsoluteUri, context.UserId)
                    : new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    fileOperation.CancelAfter(TimeSpan.FromMinutes(2));
                    context.EnsureCurrent();
                    Exception changed = null;
                    // CompareExchange keeps only the first error the monitor reports, and later
                    // ones are dropped.
                    var monitor = MonitorAsync(context, fileOperation, monitorStop.Token, error => Interlocked.CompareExchange(ref changed, error, null));
                    // If the monitor recorded an error, that error is rethrown in place of the
                    // cancellation it caused. A caller or timeout cancellation surfaces as
                    // OperationCanceledException, and the monitor is always stopped and awaited
                    // before leaving.
                    try
                    {
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, fileOperation.Token).ConfigureAwait(false))
                        {
                            if (response.StatusCode != HttpStatusCode.OK)
                                throw new HttpRequestException($"资料下载失败（HTTP {(int)response.StatusCode}），请检查登录状态或资料是否已迁移。");
                            var declared = response.Content.Headers.ContentLength;
                            // declared is a nullable long, and comparisons with null are false. A
                            // missing Content-Length therefore passes in legacy mode but is
                            // rejected in unified mode, while 0 or 268,435,457 is rejected in
                            // both.
                            if (declared <= 0 || declared > MaximumFileBytes || (context.Unified && !declared.HasValue))
                                throw new InvalidDataException("资料长度无效或超过 256 MB。");
                            string expectedHash = null;
                            if (context.Unified)
                            {
                                if (!response.Headers.TryGetValues("X-Miravik-File-Sha256", out var hashHeader))
                                    throw new InvalidDataException("资料响应缺少完整性校验值。");
                                var values = hashHeader.ToArray();
                                // Exactly one header value of 64 hex characters, the length of a
                                // hex-encoded 32-byte SHA-256 digest.
                                if (values.Length != 1 || values[0].Length != 64 || values[0].Any(c => !Uri.IsHexDigit(c)))
                                    throw new InvalidDataException("资料完整性校验值无效。");
                                expectedHash = values[0];
                            }
                            // Rejects HTML, JSON and text media types, so an error or login page
                            // served with status 200 is not saved as a file.
                            var contentType = response.Content.Headers.ContentType?.MediaType;
                            if (string.IsNullOrWhiteSpace(contentType)
                                || contentType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0
                                || contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0
                                || contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("下载结果不是所需资料文件。");

                            using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (fileOperation.Token.Register(source.Dispose))
                            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                            {
                                long received = 0;
                                var buffer = new byte[81920];
                                int read;
                                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, fileOperation.Token).ConfigureAwait(false)) > 0)
                                {
                                    // Every chunk re-checks the snapshot and keeps a running
                                    // total, so an oversize body stops at the first chunk that
                                    // passes either limit.
                                    context.EnsureCurrent();
                                    received += read;
                                    if (received > MaximumFileBytes || (declared.HasValue && received > declared.Value))
                                        throw new InvalidDataException("下载文件超过声明长度或 256 MB。");
                                    await file.WriteAsync(buffer, 0, read, fileOperation.Token).ConfigureAwait(false);
                                }
                                // After the stream ends, the total must be positive and, when a
                                // length was declared, equal to it.
                                if (received <= 0 || (declared.HasValue && received != declared.Value))
                                    throw new InvalidDataException("资料下载不完整，原文件已保留。");
                            }
                            if (expectedHash != null)
                            {
                                using (var sha = SHA256.Create())
                                using (var hashed = File.OpenRead(temporary))
                                {
                                    // BitConverter gives uppercase hex, so it is compared with the
                                    // header case-insensitively.
                                    var actual = BitConverter.ToString(sha.ComputeHash(hashed)).Replace("-", string.Empty);
                                    if (!string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase))
                                        throw new InvalidDataException("资料校验失败，原文件已保留。");
                                }
                            }
                        }
                        // Header bytes are checked against the extension of the requested path,
                        // not the response content type.
                        ValidateFile(temporary, Path.GetExtension(relative));
                        context.EnsureCurrent();
                        fileOperation.Token.ThrowIfCancellationRequested();
                        EnsureNoLinks(target);
                        // Refresh rereads the target, so a file that appeared during the download
                        // is kept and the temporary copy is discarded.
                        original.Refresh();
                        if (original.Exists) throw new IOException("下载期间本地资料已被修改，已保留本地版本。");
                        File.Move(temporary, target);
                    }
                    catch when (changed != null) { throw changed; }
                    catch { fileOperation.Token.ThrowIfCancellationRequested(); throw; }
                    finally { monitorStop.Cancel(); await monitor.ConfigureAwait(false); }
                }
            }
            finally
            {
                // Runs on every exit; after a successful move the temporary file is gone, so this
                // only deletes leftovers from failures.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Polls every 200 ms until stop is signalled. On the first failed check it reports the
        /// error, cancels the operation and returns, and the delay's own cancellation ends it
        /// quietly.
        /// </summary>
        private static async Task MonitorAsync(DownloadContext context, CancellationTokenSource operation, CancellationToken stop, Action<Exception> changed)
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    await Task.Delay(200, stop).ConfigureAwait(false);
                    try { context.EnsureCurrent(); }
                    catch (Exception error) { changed(error); operation.Cancel(); return; }
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Rejects paths that are empty, longer than 512 characters, rooted, or that contain ':',
        /// '%', '?', '#', NUL or control characters. Backslashes become slashes, and each segment
        /// must be non-empty, not "." or "..", without a trailing dot or space or invalid file-name
        /// characters, and not a device name such as "NUL" or "com1.txt". Only five extensions are
        /// accepted.
        /// </summary>
        private static string NormalizePath(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 512 || Path.IsPathRooted(value)
                || value.IndexOfAny(new[] { ':', '%', '?', '#', '\0' }) >= 0 || value.Any(char.IsControl))
                throw new ArgumentException("资料路径无效。", nameof(value));
            var normalized = value.Replace('\\', '/');
            foreach (var segment in normalized.Split('/'))
            {
                if (string.IsNullOrWhiteSpace(segment) || segment == "." || segment == ".."
                    || segment.EndsWith(".", StringComparison.Ordinal) || segment.EndsWith(" ", StringComparison.Ordinal)
                    || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                    || Regex.IsMatch(segment, @"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|\z)", RegexOptions.IgnoreCase))
                    throw new ArgumentException("资料路径不能包含目录跳转或特殊文件名。", nameof(value));
            }
            var extension = Path.GetExtension(normalized);
            if (!new[] { ".pdf", ".exe", ".xlt", ".xltx", ".xlsx" }.Contains(extension, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException("当前资料类型不支持补下载。", nameof(value));
            return normalized;
        }

        /// <summary>
        /// Walks from the full path up to the root. Levels that do not exist yet are skipped, so it
        /// can run before the directory is created.
        /// </summary>
        private static void EnsureNoLinks(string path)
        {
            var current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if ((File.Exists(current) || Directory.Exists(current))
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("资料目录不能包含链接或重定向目录。");
                current = Path.GetDirectoryName(current);
            }
        }

        /// <summary>
        /// Reads eight header bytes and throws if fewer exist. PDF, EXE and XLT files are checked
        /// by fixed leading bytes, and any other allowed extension is opened as a zip that must
        /// contain the content-types part and the workbook part.
        /// </summary>
        private static void ValidateFile(string path, string extension)
        {
            var header = new byte[8];
            using (var file = File.OpenRead(path))
                if (file.Read(header, 0, header.Length) < 8) throw new InvalidDataException("资料文件不完整。");
            bool valid;
            if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                valid = System.Text.Encoding.ASCII.GetString(header, 0, 5) == "%PDF-";
            else if (extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
                valid = header[0] == 0x4D && header[1] == 0x5A;
            else if (extension.Equals(".xlt", StringComparison.OrdinalIgnoreCase))
                valid = header.SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
            else
                using (var archive = ZipFile.OpenRead(path))
                    valid = archive.GetEntry("[Content_Types].xml") != null && archive.GetEntry("xl/workbook.xml") != null;
            if (!valid) throw new InvalidDataException("下载结果不是有效的规范或模板文件。");
        }
    }
}
