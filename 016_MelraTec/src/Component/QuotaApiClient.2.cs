/*
 * Wraps the quota and rule-book HTTP services. Each public call captures a QuotaRequestContext
 * snapshot of the configured addresses, the signed-in user and the token, then runs its work
 * through RunAuthenticatedOperationAsync, which polls that snapshot every 200 ms and cancels the
 * work once it no longer holds. Requests pass through SendAuthenticatedAsync, which either builds
 * them through the account-center path or adds a bearer token itself, falls back from the V2 to
 * the V1 quota path on 404, and retries once after a 401. JSON reads are unwrapped from a
 * success/data envelope, while downloads stream to a new file with size, progress and SHA-256
 * checks.
 */
using Miravik.Common;
using Miravik.License;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelraTec.Component
{
    /// <summary>
    /// Instances hold no state of their own. The HTTP clients, the LAN token cache and its gate are
    /// static, so all instances share them.
    /// </summary>
    internal sealed class QuotaApiClient
    {
        /// <summary>
        /// Base path for quota reads and downloads when no other API root is given;
        /// SendAuthenticatedAsync tries it first.
        /// </summary>
        private const string ApiPath = "/Api/Quota/V2/";
        /// <summary>
        /// Fallback path, used only when the V2 path answers 404 and the call passed no API root of
        /// its own.
        /// </summary>
        private const string LegacyApiPath = "/Api/Quota/V1/";
        /// <summary>
        /// Root for rule-book reads and downloads. Calls that pass it get no legacy fallback, and
        /// ReadCoreAsync applies a 16 MiB response cap to them.
        /// </summary>
        private const string RuleBookApiPath = "/Api/RuleBooks/V1/";
        /// <summary>
        /// Client for ordinary JSON reads, with a 25-second timeout. Every client here disables
        /// redirects and cookies, so a redirect response reaches the caller as it is and no cookie
        /// state is kept between requests.
        /// </summary>
        private static readonly HttpClient JsonClient = new HttpClient(
            new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }
        ) { Timeout = TimeSpan.FromSeconds(25) };
        /// <summary>
        /// Used by SearchAsync for resource searches, with a 60-second timeout instead of 25.
        /// </summary>
        private static readonly HttpClient ResourceSearchClient = new HttpClient(
            new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }
        ) { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Package, index and rule-book downloads read headers first through this client. Its
        /// 12-minute timeout matches the cap set by RunAuthenticatedOperationAsync.
        /// </summary>
        private static readonly HttpClient PackageClient = new HttpClient(
            new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }
        ) { Timeout = TimeSpan.FromMinutes(12) };
        /// <summary>
        /// Posts the LAN login form in GetLanTokenAsync, with an 8-second timeout.
        /// </summary>
        private static readonly HttpClient LanLoginClient = new HttpClient(
            new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }
        ) { Timeout = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// Lets one LAN cache lookup or login run at a time, so only one caller at a time reads or
        /// writes the static cache fields below.
        /// </summary>
        private static readonly SemaphoreSlim LanLoginGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cached LAN token, together with the origin, account and public token it was issued for.
        /// GetLanTokenAsync reuses it only when all of these match the current request, and
        /// ClearLanToken resets them.
        /// </summary>
        private static string _lanOrigin, _lanAccount, _lanPublicToken, _lanToken;
        /// <summary>
        /// User id of the cached LAN token; it is zero when the cache is empty.
        /// </summary>
        private static int _lanUserId;

        /// <summary>
        /// Snapshot of the service addresses, user and token taken when an operation starts.
        /// EnsureCurrent compares the live state with it and throws once the configuration, the
        /// account or the session has changed; request steps call it before and after their network
        /// work.
        /// </summary>
        private sealed class QuotaRequestContext
        {
            /// <summary>
            /// True when the account center is configured. Requests are then built by
            /// BusinessApiRequest, and the captured token must stay identical.
            /// </summary>
            internal bool Unified;
            /// <summary>
            /// Validated quota service base URI, ending in a slash, from which every request URL is
            /// built.
            /// </summary>
            internal Uri Service;
            /// <summary>
            /// Zero when no user was signed in at capture; in the non-shared case capture then
            /// throws.
            /// </summary>
            internal int UserId;
            /// <summary>
            /// Token captured in the non-shared case. It stays null for a shared account, whose
            /// tokens are fetched per request.
            /// </summary>
            internal string AccessToken;
            /// <summary>
            /// True when the desktop shared account was in use at capture. EnsureCurrent then
            /// checks the shared generation, group and device instead of the token.
            /// </summary>
            internal bool SharedGroup;
            /// <summary>
            /// Shared token loaded at capture; later checks compare its desktop generation, group
            /// and device ids.
            /// </summary>
            private Token _sharedSnapshot;
            /// <summary>
            /// Validated base URI of the configured domain, compared on each check to detect a
            /// domain change.
            /// </summary>
            private Uri _domain;
            /// <summary>
            /// Product whose license context every check and session lookup runs in; capture sets
            /// it to StorageKey.Cost.
            /// </summary>
            private StorageKey _product;
            /// <summary>
            /// Account name at capture. A different stored account fails the check even when the
            /// user id is the same.
            /// </summary>
            private string _account;

            /// <summary>
            /// Runs the capture inside the cost product context, so the user and token lookups read
            /// that product's session.
            /// </summary>
            internal static QuotaRequestContext Capture()
            {
                return Miravik.License.License.RunInProductContext(StorageKey.Cost, CaptureForCost);
            }

            /// <summary>
            /// Fills the snapshot and validates it once before returning, so a caller gets either a
            /// context that passed EnsureCurrent or an exception.
            /// </summary>
            private static QuotaRequestContext CaptureForCost()
            {
                var value = new QuotaRequestContext
                {
                    Unified = BrowserIdentityPolicy.IsAccountCenterConfigured,
                    _product = StorageKey.Cost
                };
                // Both addresses go through ServiceUri, which throws on a malformed value before
                // any request is made.
                value.Service = ServiceUri(QuotaApiEndpoint.BaseUrl);
                value._domain = ServiceUri(MiravikInfo.Domain);
                // With the account center, the quota service and the domain must be the same
                // application. This is checked here at capture and again by every EnsureCurrent.
                if (value.Unified && !BrowserIdentityPolicy.SameApplication(value.Service, value._domain))
                {
                    throw new InvalidOperationException("统一登录中心与业务应用地址不一致，定额查询已停止。");
                }
                // Reload the shared token so the snapshot below is current.
                if (DesktopAccountBridge.UseSharedAccount) UserSession.ReLoadToken();
                // A missing user leaves UserId at 0 and the account null.
                var user = UserSession.CurrentUser;
                value.UserId = user != null ? user.Id : 0;
                value._account = user != null ? user.Account : null;
                if (DesktopAccountBridge.UseSharedAccount)
                {
                    // Capture the generation/group/device snapshot once so
                    // later checks can detect a logout or account change.
                    value.SharedGroup = true;
                    value._sharedSnapshot = SecureStorage.LoadSession(value._product).Token;
                    // Returns without capturing a token or checking the user id. An unsigned or
                    // mismatched shared session is caught by this EnsureCurrent call instead.
                    value.EnsureCurrent();
                    return value;
                }
                // For a non-shared session the token must be present now. In unified mode
                // EnsureCurrent also rejects any later change to it.
                value.AccessToken = UserSession.GetRequestAccessToken(value.UserId);
                if (value.UserId <= 0 || string.IsNullOrWhiteSpace(value.AccessToken))
                {
                    throw new UnauthorizedAccessException("请先登录易造价后查询定额。");
                }
                value.EnsureCurrent();
                return value;
            }

            /// <summary>
            /// Accepts only an absolute http or https address without backslashes, percent escapes,
            /// control characters, user info, a query, a fragment or an empty path segment. It
            /// returns the address with exactly one trailing slash, so relative paths combine under
            /// it; for example '…/app//' is trimmed to '…/app' and becomes '…/app/'.
            /// </summary>
            private static Uri ServiceUri(string raw)
            {
                Uri value;
                if (string.IsNullOrWhiteSpace(raw) || raw.IndexOf('\\') >= 0 || raw.IndexOf('%') >= 0
                    || raw.Any(char.IsControl)
                    || !Uri.TryCreate(raw.Trim().TrimEnd('/') + "/", UriKind.Absolute, out value)
                    || (value.Scheme != Uri.UriSchemeHttp && value.Scheme != Uri.UriSchemeHttps)
                    || !string.IsNullOrEmpty(value.UserInfo) || !string.IsNullOrEmpty(value.Query)
                    || !string.IsNullOrEmpty(value.Fragment)
                    || value.AbsolutePath.IndexOf("//", StringComparison.Ordinal) >= 0)
                {
                    throw new InvalidOperationException("定额业务应用地址无效。");
                }
                return value;
            }

            /// <summary>
            /// Wraps the check in ForProduct, which needs a result, so the lambda returns a dummy
            /// true.
            /// </summary>
            internal void EnsureCurrent()
            {
                ForProduct(() =>
                {
                    EnsureCurrentForProduct();
                    return true;
                });
            }

            /// <summary>
            /// Runs a session lookup in the captured product's license context, so checks and
            /// tokens refer to the same product as at capture.
            /// </summary>
            internal T ForProduct<T>(Func<T> action)
            {
                return Miravik.License.License.RunInProductContext(_product, action);
            }

            /// <summary>
            /// Throws InvalidOperationException when the configuration has changed and
            /// UnauthorizedAccessException when the session has changed. It returns normally only
            /// when every comparison with the snapshot holds.
            /// </summary>
            private void EnsureCurrentForProduct()
            {
                // Any change of the configured addresses, the account or the
                // token stops the request.
                if (Unified != BrowserIdentityPolicy.IsAccountCenterConfigured
                    || !BrowserIdentityPolicy.SameApplication(Service, ServiceUri(QuotaApiEndpoint.BaseUrl))
                    || !BrowserIdentityPolicy.SameApplication(_domain, ServiceUri(MiravikInfo.Domain)))
                {
                    throw new InvalidOperationException("业务服务器配置已变化，定额请求已停止。");
                }
                // In unified mode the quota service must also be the same application as the
                // browser auth base URL, which must parse under the local-HTTP test setting.
                if (Unified)
                {
                    Uri expectedAuth;
                    if (!BrowserIdentityPolicy.TryGetBaseUri(
                        MiravikInfo.BrowserAuthBaseUrl,
                        BrowserIdentityPolicy.AllowLocalHttpTest,
                        out expectedAuth)
                        || !BrowserIdentityPolicy.SameApplication(Service, expectedAuth))
                    {
                        throw new InvalidOperationException("统一登录中心配置已变化，定额请求已停止。");
                    }
                }
                if (SharedGroup)
                {
                    // The shared identity must still match the captured
                    // generation, group and device.
                    Token currentShared;
                    UserInfo currentSharedUser;
                    MiravikAuthority currentSharedAuthority;
                    if (!DesktopAccountBridge.UseSharedAccount
                        || !SecureStorage.TryLoadIdentity(
                            _product, out currentShared, out currentSharedUser, out currentSharedAuthority)
                        || !DesktopAccountBridge.IsShared(currentShared)
                        || !DesktopAccountBridge.IsShared(_sharedSnapshot)
                        || !NativeSessionPolicy.HasValidIdentity(currentShared) || currentSharedUser == null
                        || currentSharedUser.Id != UserId || currentSharedUser.Account != _account
                        || currentShared.DesktopGeneration
                            != _sharedSnapshot.DesktopGeneration
                        || currentShared.DesktopGroupId != _sharedSnapshot.DesktopGroupId
                        || currentShared.DesktopDeviceId != _sharedSnapshot.DesktopDeviceId)
                    {
                        throw new UnauthorizedAccessException("本机账号已退出、换号或产品已变化，定额请求已停止。");
                    }
                    // A shared session is not compared by token, so token refreshes within the
                    // same generation, group and device pass.
                    return;
                }
                // Read from the live session on each check. It only has to be present, except in
                // unified mode, where it must equal the captured token.
                var currentToken = UserSession.GetRequestAccessToken(UserId);
                Token storedToken;
                UserInfo storedUser;
                MiravikAuthority storedAuthority;
                // The stored identity must be unexpired and valid for the same user id and
                // account. For a native token, its OIDC subject must equal the user id as an
                // invariant-culture string, for example subject '42' for Id 42. Outside unified
                // mode the token value is not compared, so a token renewed by the relogin in
                // SendAuthenticatedAsync still passes.
                if (!SecureStorage.TryLoadIdentity(_product, out storedToken, out storedUser, out storedAuthority)
                    || storedToken == null || storedToken.IsExpired
                    || !NativeSessionPolicy.HasValidIdentity(storedToken) || storedUser == null
                    || storedUser.Id != UserId
                    || (NativeSessionPolicy.IsNative(storedToken)
                        && !string.Equals(storedToken.OidcSubject,
                            storedUser.Id.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                    || storedUser.Account != _account
                    || string.IsNullOrWhiteSpace(currentToken)
                    || (Unified && (!string.Equals(storedToken.AccessToken, AccessToken, StringComparison.Ordinal)
                        || !string.Equals(currentToken, AccessToken, StringComparison.Ordinal))))
                {
                    throw new UnauthorizedAccessException("登录已失效、账号或产品已切换，定额请求已停止。");
                }
            }
        }

        /// <summary>
        /// Like PresentationAsync, this passes the caller's cancellation token on; the other quota
        /// reads below pass none.
        /// </summary>
        internal Task<JToken> CatalogsAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return ReadAsync(HttpMethod.Get, "Catalogs", null, cancellationToken);
        }

        // Captures the current identity so later checks can detect a logout
        // or an account change.
        internal static Action CaptureRuleBookIdentity()
        {
            // The returned delegate is bound to this one snapshot, so each call repeats
            // EnsureCurrent against the state captured here and throws once that state has
            // changed.
            return QuotaRequestContext.Capture().EnsureCurrent;
        }

        /// <summary>
        /// Lists rule books under the rule-book root. Like every rule-book read, it gets no V1
        /// fallback and is subject to the 16 MiB response cap.
        /// </summary>
        internal Task<JToken> RuleBooksAsync(CancellationToken cancellationToken)
        {
            return ReadRuleBookAsync("Books", cancellationToken);
        }

        /// <summary>
        /// RuleBookPath throws ArgumentException for an id or revision that is not a plain segment,
        /// before any identity is captured.
        /// </summary>
        internal Task<JToken> RuleBookManifestAsync(string bookId, string revision, CancellationToken cancellationToken)
        {
            return ReadRuleBookAsync(RuleBookPath(bookId, revision) + "/Manifest", cancellationToken);
        }

        internal Task<JToken> RuleBookAssetsAsync(string bookId, string revision, CancellationToken cancellationToken)
        {
            return ReadRuleBookAsync(RuleBookPath(bookId, revision) + "/Assets", cancellationToken);
        }

        /// <summary>
        /// Streams the whole package when assetId is null, or a single asset otherwise, into a new
        /// file at destination, then checks its size and SHA-256 against the manifest values.
        /// Progress runs from 0 to 99 while bytes arrive, and 100 is reported only after the hash
        /// and identity checks pass. The destination must not exist, because the file is opened
        /// with CreateNew.
        /// </summary>
        internal Task DownloadRuleBookAsync(
            string bookId,
            string revision,
            string assetId,
            string destination,
            long expectedBytes,
            string expectedHash,
            Action<int> progress,
            CancellationToken cancellationToken)
        {
            // Asset ids are escaped as one path segment, giving for example
            // Books/b/r/Assets/x.png.
            var path = RuleBookPath(bookId, revision)
                + (assetId == null ? "/Package" : "/Assets/" + Uri.EscapeDataString(assetId));
            // Assets whose ids are not plain path segments are served by the
            // reader image endpoint.
            bool readerImage = assetId != null && !RuleBookSegment(assetId);
            if (assetId != null)
            {
                // Asset ids may be up to 180 characters and, unlike book segments, may contain a
                // colon. Any other character throws before the request.
                bool safeAsset = assetId.Length <= 180 && assetId.All(
                    c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.'
                        || c == ':');
                if (!safeAsset) throw new InvalidDataException("规范图片标识无效。");
            }
            if (readerImage)
            {
                // Reader images carry all three ids in the query, so an id such as 'fig:1', which
                // is not a plain segment, never becomes part of the path.
                path = "Image?bookId=" + Uri.EscapeDataString(bookId)
                    + "&revision=" + Uri.EscapeDataString(revision)
                    + "&assetId=" + Uri.EscapeDataString(assetId);
            }
            var apiRoot = readerImage ? "/Api/RuleBooks/Reader/V1/" : RuleBookApiPath;
            // Packages and single assets have separate size caps.
            long maximum = assetId == null ? 67108864L : 8388608L;
            // The manifest hash must be 64 hex characters, the hex length of a SHA-256 value, and
            // the size must lie between 1 and the cap. Checking here also keeps expectedBytes
            // non-zero for the percent division below.
            if (expectedBytes < 1 || expectedBytes > maximum || expectedHash == null
                || expectedHash.Length != 64 || expectedHash.Any(c => !Uri.IsHexDigit(c)))
            {
                throw new InvalidDataException("计量规则下载清单的大小或校验值无效。");
            }
            // Captured after the argument checks, so an invalid request fails without reading the
            // session.
            var identity = QuotaRequestContext.Capture();
            return RunAuthenticatedOperationAsync(identity, async token =>
            {
                using (var response = await SendAuthenticatedAsync(
                    identity, PackageClient, HttpMethod.Get, path, null,
                    HttpCompletionOption.ResponseHeadersRead, token, apiRoot).ConfigureAwait(false))
                {
                // The error body is read only to build the exception message through Failure.
                if (!response.IsSuccessStatusCode)
                {
                    var status = response.StatusCode;
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw Failure(status, body);
                }
                IEnumerable<string> values;
                // Packages and normal assets must send the hash header; reader images may omit it.
                // When the header is sent, it must equal the manifest hash, ignoring case, and
                // only then is a declared content length compared with expectedBytes.
                bool sentHash = response.Headers.TryGetValues("X-RuleBook-Sha256", out values);
                if ((!readerImage && !sentHash)
                    || (sentHash && (!string.Equals(values.SingleOrDefault(), expectedHash,
                        StringComparison.OrdinalIgnoreCase)
                    || (response.Content.Headers.ContentLength.HasValue
                        && response.Content.Headers.ContentLength.Value != expectedBytes))))
                {
                    throw new InvalidDataException("服务器返回的规范资料与版本清单不一致。");
                }
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(destination, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 64 * 1024, true))
                {
                    var buffer = new byte[64 * 1024];
                    long received = 0;
                    int last = -1;
                    int read;
                    // Each read is cut short by disposing the stream on cancellation, so the
                    // monitor's cancel also stops a stalled body read.
                    while ((read = await ReadWithCancellationAsync(input, buffer, token)
                        .ConfigureAwait(false)) != 0)
                    {
                        received += read;
                        // Stops as soon as more bytes arrive than the manifest declares, so an
                        // oversized body is never fully written.
                        if (received > expectedBytes)
                            throw new InvalidDataException("规范下载超过清单声明的大小。");
                        await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        // Percent is capped at 99. For example, 65536 of 200000 bytes gives
                        // 6553600 / 200000 = 32, and the callback fires only when this whole
                        // number changes.
                        int percent = (int)Math.Min(99, received * 100 / expectedBytes);
                        if (percent != last)
                        {
                            last = percent;
                            progress?.Invoke(percent);
                        }
                    }
                    await output.FlushAsync(token).ConfigureAwait(false);
                    if (received != expectedBytes)
                        throw new InvalidDataException("规范资料下载未完成。");
                }
                using (var stream = File.OpenRead(destination))
                using (var hash = SHA256.Create())
                {
                    // BitConverter gives upper-case hex pairs joined by dashes. Removing the
                    // dashes leaves 64 characters, which are compared with the manifest hash
                    // ignoring case.
                    var actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
                    if (!string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("规范资料下载校验失败。");
                }
                // The identity is re-checked after the file is complete, so a logout during
                // hashing still fails the download before 100 is reported.
                identity.EnsureCurrent();
                progress?.Invoke(100);
                return true;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Builds Books/{id}/{revision} from two validated segments. Escaping changes only
        /// non-ASCII letters or digits, since '-', '_' and '.' are unreserved.
        /// </summary>
        private static string RuleBookPath(string bookId, string revision)
        {
            if (!RuleBookSegment(bookId) || !RuleBookSegment(revision))
                throw new ArgumentException("规范版本标识无效。");
            return "Books/" + Uri.EscapeDataString(bookId) + "/" + Uri.EscapeDataString(revision);
        }

        /// <summary>
        /// A plain segment is 1 to 100 letters, digits, '-', '_' or '.', and is neither '.' nor
        /// '..', so it cannot act as a dot segment in the URL path.
        /// </summary>
        private static bool RuleBookSegment(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length <= 100
                && value != "." && value != ".."
                && value.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.');
        }

        /// <summary>
        /// Uses its own snapshot and the rule-book root, so ReadCoreAsync applies the rule-book
        /// size cap and SendAuthenticatedAsync tries no legacy path.
        /// </summary>
        private Task<JToken> ReadRuleBookAsync(string path, CancellationToken cancellationToken)
        {
            var identity = QuotaRequestContext.Capture();
            return RunAuthenticatedOperationAsync(identity, token =>
                ReadCoreAsync(identity, HttpMethod.Get, path, null, token, RuleBookApiPath),
                cancellationToken);
        }

        /// <summary>
        /// The kind is escaped as a query value; a null kind makes Uri.EscapeDataString throw.
        /// </summary>
        internal Task<JToken> PresentationAsync(
            string kind,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return ReadAsync(HttpMethod.Get,
                "Presentation?kind=" + Uri.EscapeDataString(kind), null, cancellationToken);
        }

        /// <summary>
        /// Passes no cancellation token, so only the 12-minute cap, the client timeout or an
        /// identity change can stop it.
        /// </summary>
        internal Task<JToken> PresentationImageAsync(string kind, string scope, string id)
        {
            return ReadAsync(HttpMethod.Get, "PresentationImageData?kind="
                + Uri.EscapeDataString(kind) + "&scope=" + Uri.EscapeDataString(scope)
                + "&id=" + Uri.EscapeDataString(id), null);
        }

        /// <summary>
        /// Guids use the 'D' format, 32 hex digits in hyphenated groups, as path and query values.
        /// </summary>
        internal Task<JToken> ChaptersAsync(Guid catalogId)
        {
            return ReadAsync(HttpMethod.Get,
                "Chapters?catalogId=" + catalogId.ToString("D"), null);
        }

        /// <summary>
        /// Page values are appended as given; no range is checked here.
        /// </summary>
        internal Task<JToken> ChapterItemsAsync(Guid chapterId, Guid releaseId, int pageIndex, int pageSize)
        {
            return ReadAsync(HttpMethod.Get,
                "Chapters/" + chapterId.ToString("D") + "/Items?releaseId=" + releaseId.ToString("D")
                + "&pageIndex=" + pageIndex + "&pageSize=" + pageSize, null);
        }

        internal Task<JToken> SearchAsync(JObject request)
        {
            // Searches without a catalog that look up resources use the
            // client with the longer timeout.
            bool resourceSearch = string.IsNullOrWhiteSpace(request?.Value<string>("catalogId"))
                && (!string.IsNullOrWhiteSpace(request?.Value<string>("resourceCode"))
                    || !string.IsNullOrWhiteSpace(request?.Value<string>("resourceName"))
                    || (request?.Value<bool?>("includeResourceMatches") != false
                        && !string.IsNullOrWhiteSpace(request?.Value<string>("keyword"))));
            // For example, { keyword: 'pipe' } with no catalogId counts as a resource search,
            // because a missing includeResourceMatches reads as null, which is not false. Adding a
            // catalogId sends the same search through JsonClient. A null request also goes through
            // JsonClient and is posted with no body.
            return ReadAsync(HttpMethod.Post, "Search", request,
                requestClient: resourceSearch ? ResourceSearchClient : JsonClient);
        }

        /// <summary>
        /// Reads one item, and requires the release id in the query.
        /// </summary>
        internal Task<JToken> DetailAsync(Guid itemId, Guid releaseId)
        {
            return ReadAsync(HttpMethod.Get,
                "Items/" + itemId.ToString("D") + "?releaseId=" + releaseId.ToString("D"), null);
        }

        /// <summary>
        /// Same paging form as ChapterItemsAsync, applied to a group's items.
        /// </summary>
        internal Task<JToken> GroupItemsAsync(Guid groupId, Guid releaseId, int pageIndex, int pageSize)
        {
            return ReadAsync(HttpMethod.Get,
                "Groups/" + groupId.ToString("D") + "/Items?releaseId=" + releaseId.ToString("D")
                + "&pageIndex=" + pageIndex + "&pageSize=" + pageSize, null);
        }

        /// <summary>
        /// Default route for quota reads. With no API root, the V2 path is tried with a V1
        /// fallback, and JsonClient is used unless a client is given.
        /// </summary>
        private Task<JToken> ReadAsync(HttpMethod method, string relativePath, JObject request,
            CancellationToken cancellationToken = default(CancellationToken), HttpClient requestClient = null)
        {
            // A read's token, URL path and user/account request must come
            // from one authentication snapshot, so that logout or switching
            // accounts in between cannot mix identities.
            var identity = QuotaRequestContext.Capture();
            return RunAuthenticatedOperationAsync(identity, token =>
                ReadCoreAsync(identity, method, relativePath, request, token,
                    requestClient: requestClient), cancellationToken);
        }

        /// <summary>
        /// Reads the whole response as text, then checks size, cancellation and identity before
        /// looking at the status, so an identity change is reported even when the server also
        /// failed.
        /// </summary>
        private async Task<JToken> ReadCoreAsync(QuotaRequestContext identity, HttpMethod method,
            string relativePath, JObject request, CancellationToken cancellationToken,
            string apiRoot = null, HttpClient requestClient = null)
        {
            using (var response = await SendAuthenticatedAsync(identity, requestClient ?? JsonClient,
                method, relativePath, request, HttpCompletionOption.ResponseContentRead,
                cancellationToken, apiRoot).ConfigureAwait(false))
            {
                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Rule book responses are size-limited before parsing.
                if (apiRoot != null && Encoding.UTF8.GetByteCount(raw) > 16 * 1024 * 1024)
                {
                    throw new InvalidDataException("计量规则目录响应超过大小限制。");
                }
                // Reading the body does not observe the token, so cancellation is checked again
                // once the body is in.
                if (cancellationToken.IsCancellationRequested)
                    cancellationToken.ThrowIfCancellationRequested();
                identity.EnsureCurrent();
                if (!response.IsSuccessStatusCode)
                {
                    throw Failure(response.StatusCode, raw);
                }
                JObject envelope;
                try
                {
                    // Numbers are parsed as decimal rather than double, so values such as 0.1 keep
                    // their exact digits.
                    using (var stringReader = new StringReader(raw))
                    using (var reader = new JsonTextReader(stringReader)
                    {
                        FloatParseHandling = FloatParseHandling.Decimal
                    })
                    {
                        envelope = JObject.Load(reader);
                    }
                }
                catch (JsonException ex)
                {
                    throw new InvalidDataException("定额接口响应不是有效 JSON。", ex);
                }
                // A body that parses but lacks success: true is a failure even with a 2xx status;
                // Failure takes its message field when one is present.
                if (envelope.Value<bool?>("success") != true)
                {
                    throw Failure(response.StatusCode, raw);
                }
                // A missing data member becomes a JSON null token rather than a null reference.
                return envelope["data"] ?? JValue.CreateNull();
            }
        }

        /// <summary>
        /// Runs the release package download under the guarded runner; the bool result only
        /// satisfies the runner's generic type.
        /// </summary>
        internal Task DownloadAsync(Guid releaseId, string destination, long expectedBytes,
            Action<int> reportProgress, CancellationToken cancellationToken)
        {
            var identity = QuotaRequestContext.Capture();
            return RunAuthenticatedOperationAsync(identity, async token =>
            {
                await DownloadCoreAsync(identity, releaseId, destination, expectedBytes,
                    reportProgress, token).ConfigureAwait(false);
                return true;
            }, cancellationToken);
        }

        /// <summary>
        /// Streams the release package to a new file, rejecting sizes outside 1 byte to 2 GiB. It
        /// checks the byte count against expectedBytes and reports progress up to 99.
        /// </summary>
        private async Task DownloadCoreAsync(QuotaRequestContext identity, Guid releaseId, string destination, long expectedBytes,
            Action<int> reportProgress, CancellationToken cancellationToken)
        {
            if (expectedBytes <= 0 || expectedBytes > 2147483648L)
                throw new InvalidDataException("发布包大小不合理。");
            cancellationToken.ThrowIfCancellationRequested();
            using (var response = await SendAuthenticatedAsync(identity, PackageClient, HttpMethod.Get,
                "Packages/" + releaseId.ToString("D"), null,
                HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    var status = response.StatusCode;
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw Failure(status, body);
                }
                long? length = response.Content.Headers.ContentLength;
                // A declared length must equal the manifest size; without one, the count in the
                // loop is the only limit.
                if (length.HasValue && length.Value != expectedBytes)
                    throw new InvalidDataException("服务器返回的包大小与版本清单不符。");
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var buffer = new byte[64 * 1024];
                    long received = 0;
                    int lastPercent = -1, read;
                    while ((read = await ReadWithCancellationAsync(input, buffer, cancellationToken)
                        .ConfigureAwait(false)) != 0)
                    {
                        received += read;
                        // Throws before writing a chunk that would take the total past the
                        // manifest size.
                        if (received > expectedBytes)
                            throw new InvalidDataException("下载数据超过版本清单中的大小。");
                        await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        // Same 99 cap as in the rule-book download; this method never reports 100.
                        int percent = (int)Math.Min(99, received * 100 / expectedBytes);
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            reportProgress?.Invoke(percent);
                        }
                    }
                    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                    if (received != expectedBytes)
                        throw new InvalidDataException("定额包下载未完成。");
                    // Re-checked after the last byte, so a logout during the transfer still fails
                    // the download.
                    identity.EnsureCurrent();
                }
            }
        }

        /// <summary>
        /// Returns the verified SHA-256 of the downloaded index as lower-case hex.
        /// </summary>
        internal Task<string> DownloadIndexAsync(Guid catalogId, Guid releaseId, string destination,
            Action<int> reportProgress, CancellationToken cancellationToken)
        {
            var identity = QuotaRequestContext.Capture();
            return RunAuthenticatedOperationAsync(identity, token =>
                DownloadIndexCoreAsync(identity, catalogId, releaseId, destination,
                    reportProgress, token), cancellationToken);
        }

        /// <summary>
        /// Here the expected hash and schema come from response headers rather than from the
        /// caller. The size is bounded by 32 MiB and, when one is sent, by the declared length.
        /// </summary>
        private async Task<string> DownloadIndexCoreAsync(
            QuotaRequestContext identity,
            Guid catalogId,
            Guid releaseId,
            string destination,
            Action<int> reportProgress,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string path = "Catalogs/" + catalogId.ToString("D")
                + "/Index?releaseId=" + releaseId.ToString("D");
            using (HttpResponseMessage response = await SendAuthenticatedAsync(
                identity, PackageClient, HttpMethod.Get, path, null,
                HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    HttpStatusCode status = response.StatusCode;
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw Failure(status, body);
                }
                IEnumerable<string> hashes;
                IEnumerable<string> schemas;
                // Both headers are required; a response missing either fails before anything is
                // written.
                if (!response.Headers.TryGetValues("X-Quota-Sha256", out hashes)
                    || !response.Headers.TryGetValues("X-Quota-Index-Schema-Version", out schemas))
                    throw new InvalidDataException("定额目录响应缺少完整性信息。");
                string expectedHash = hashes.SingleOrDefault();
                // Only schema version '1' is accepted; any other value fails.
                if (expectedHash == null || expectedHash.Length != 64
                    || expectedHash.Any(c => !Uri.IsHexDigit(c))
                    || schemas.SingleOrDefault() != "1")
                    throw new InvalidDataException("定额目录响应的校验信息无效。");
                long? contentLength = response.Content.Headers.ContentLength;
                // A declared length of zero or above 32 MiB fails at once. A response with no
                // declared length is allowed, and then only the cap bounds the body.
                if (contentLength.HasValue
                    && (contentLength.Value <= 0 || contentLength.Value > 33554432))
                    throw new InvalidDataException("定额目录下载大小超过限制。");

                long received = 0;
                int lastPercent = -1;
                using (Stream input = await response.Content.ReadAsStreamAsync()
                    .ConfigureAwait(false))
                using (var output = new FileStream(destination, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
                {
                    var buffer = new byte[64 * 1024];
                    int read;
                    while ((read = await ReadWithCancellationAsync(input, buffer, cancellationToken)
                        .ConfigureAwait(false)) != 0)
                    {
                        received += read;
                        // Two limits apply to each chunk: the 32 MiB cap and, when sent, the
                        // declared length.
                        if (received > 33554432
                            || (contentLength.HasValue && received > contentLength.Value))
                            throw new InvalidDataException("定额目录下载数据超过声明的大小。");
                        await output.WriteAsync(buffer, 0, read, cancellationToken)
                            .ConfigureAwait(false);
                        // Without a declared length there is nothing to divide by, so no progress
                        // is reported until the final 100.
                        if (contentLength.HasValue)
                        {
                            int percent = (int)Math.Min(99,
                                received * 100 / contentLength.Value);
                            if (percent != lastPercent)
                            {
                                lastPercent = percent;
                                reportProgress?.Invoke(percent);
                            }
                        }
                    }
                    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
                // An empty body fails even when no length was declared.
                if (received == 0 || (contentLength.HasValue && received != contentLength.Value))
                    throw new InvalidDataException("定额目录下载未完成。");

                string actualHash;
                using (var stream = File.OpenRead(destination))
                using (var sha = SHA256.Create())
                    actualHash = BitConverter.ToString(sha.ComputeHash(stream))
                        .Replace("-", "").ToLowerInvariant();
                if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("定额目录下载校验失败。");
                identity.EnsureCurrent();
                reportProgress?.Invoke(100);
                return actualHash;
            }
        }

        /// <summary>
        /// Returns a response that the caller must dispose. Any response it does not return is
        /// disposed before it throws or retries, and the identity is checked before the URL is
        /// built and after every send.
        /// </summary>
        private static async Task<HttpResponseMessage> SendAuthenticatedAsync(
            QuotaRequestContext identity,
            HttpClient client, HttpMethod method, string relativePath, JObject body,
            HttpCompletionOption completion,
            CancellationToken cancellationToken = default(CancellationToken),
            string apiRoot = null)
        {
            if (cancellationToken.IsCancellationRequested)
                cancellationToken.ThrowIfCancellationRequested();
            identity.EnsureCurrent();
            // Pin the complete request target from the captured snapshot.
            var serviceUri = identity.Service;
            // Combining with the slash-ended service URI appends to its path: a service path /app/
            // with relative path Catalogs gives /app/Api/Quota/V2/Catalogs.
            var uri = new Uri(serviceUri, (apiRoot ?? ApiPath).TrimStart('/') + relativePath);
            // Older deployments only serve the legacy path.
            var legacyUri = apiRoot == null
                ? new Uri(serviceUri, LegacyApiPath.TrimStart('/') + relativePath)
                : null;
            // Account-center requests get a single retry, on the legacy path after a 404; a 401 is
            // returned to the caller here without renewing the token.
            if (identity.Unified)
            {
                var centerResponse = await SendCenterRequestAsync(identity, client, method, uri, body,
                    completion, cancellationToken).ConfigureAwait(false);
                if (centerResponse.StatusCode != HttpStatusCode.NotFound || legacyUri == null)
                    return centerResponse;
                centerResponse.Dispose();
                return await SendCenterRequestAsync(identity, client, method, legacyUri, body,
                    completion, cancellationToken).ConfigureAwait(false);
            }
            Uri configured;
            // The non-unified path reads the live domain, not the snapshot. When SameApplication
            // does not match the service with this domain, a LAN token is required.
            var domain = (MiravikInfo.Domain ?? string.Empty).Trim().TrimEnd('/');
            if (!Uri.TryCreate(domain + "/", UriKind.Absolute, out configured))
                throw new InvalidOperationException("登录服务地址未配置。");
            bool separateSite = !BrowserIdentityPolicy.SameApplication(serviceUri, configured);
            // Two attempts: the first 401 triggers a renewal and a second send, whose response is
            // returned whatever its status.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                identity.EnsureCurrent();
                // The token and user are read fresh on each attempt, so the second attempt uses
                // whatever the renewal stored.
                var publicToken = identity.ForProduct(() =>
                    UserSession.GetRequestAccessToken(identity.UserId));
                var user = identity.ForProduct(() => UserSession.CurrentUser);
                if (string.IsNullOrWhiteSpace(publicToken) || user == null)
                    throw new QuotaApiException("请先登录易造价。", HttpStatusCode.Unauthorized);

                // For a separate site the public token is exchanged for the LAN token; otherwise
                // it is sent as it is.
                string token = separateSite
                    ? await GetLanTokenAsync(identity, serviceUri, user, publicToken, null,
                        cancellationToken).ConfigureAwait(false)
                    : publicToken;
                using (var request = new HttpRequestMessage(method, uri))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // The body is serialised without indentation and sent as UTF-8 JSON.
                    if (body != null)
                        request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    var firstResponse = await client.SendAsync(request, completion, cancellationToken)
                        .ConfigureAwait(false);
                    // A response already received is disposed when the identity changed during the
                    // send, so its connection is not kept.
                    try
                    {
                        identity.EnsureCurrent();
                    }
                    catch
                    {
                        firstResponse.Dispose();
                        throw;
                    }
                    var response = firstResponse;
                    if (response.StatusCode == HttpStatusCode.NotFound && legacyUri != null)
                    {
                        // Fall back to the legacy path on older deployments.
                        response.Dispose();
                        // The retry builds a new message with the same token and body, because an
                        // HttpRequestMessage cannot be sent twice.
                        using (var legacyRequest = new HttpRequestMessage(method, legacyUri))
                        {
                            legacyRequest.Headers.Authorization =
                                new AuthenticationHeaderValue("Bearer", token);
                            if (body != null)
                                legacyRequest.Content = new StringContent(
                                    body.ToString(Formatting.None), Encoding.UTF8,
                                    "application/json");
                            response = await client.SendAsync(legacyRequest, completion,
                                cancellationToken).ConfigureAwait(false);
                            try
                            {
                                identity.EnsureCurrent();
                            }
                            catch
                            {
                                response.Dispose();
                                throw;
                            }
                        }
                    }
                    // A 401 from the legacy fallback counts too; on the second attempt any status
                    // is returned.
                    if (response.StatusCode != HttpStatusCode.Unauthorized || attempt == 1)
                        return response;
                    response.Dispose();
                }
                // Renew the rejected token before the second attempt.
                if (separateSite)
                {
                    // Passing the rejected token forces a new LAN login even when the cache still
                    // holds that token. The new token is cached and picked up by the next
                    // attempt's call.
                    await GetLanTokenAsync(identity, serviceUri, user, publicToken, token,
                        cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // The relogin must report success; the session is then reloaded in the
                    // captured product context before the next attempt reads the token again.
                    bool refreshed = await Miravik.License.License.Relogin(MiravikInfo.Version).ConfigureAwait(false);
                    if (cancellationToken.IsCancellationRequested)
                        cancellationToken.ThrowIfCancellationRequested();
                    if (!refreshed)
                        throw new QuotaApiException("登录状态已失效，请重新登录后再试。", HttpStatusCode.Unauthorized);
                    identity.ForProduct(() =>
                    {
                        UserSession.ReLoad();
                        return true;
                    });
                }
            }
            throw new QuotaApiException("登录状态已失效。", HttpStatusCode.Unauthorized);
        }

        /// <summary>
        /// Builds the request through BusinessApiRequest in the product context for the captured
        /// user. The identity is checked before building, before sending and after the response
        /// arrives.
        /// </summary>
        private static async Task<HttpResponseMessage> SendCenterRequestAsync(
            QuotaRequestContext identity,
            HttpClient client,
            HttpMethod method,
            Uri uri,
            JObject body,
            HttpCompletionOption completion,
            CancellationToken cancellationToken)
        {
            identity.EnsureCurrent();
            if (identity.SharedGroup)
            {
                // For a shared account a usable token must be obtainable first. If it is not, the
                // error is reported as 503 and the local login stays in place.
                var grant = await identity.ForProduct(() =>
                    UserSession.GetRequestAccessTokenAsync(identity.UserId)).ConfigureAwait(false);
                // Token refresh can wait; re-check the identity right after it.
                if (string.IsNullOrWhiteSpace(grant))
                    throw new QuotaApiException("联网凭据暂不可用，请检查网络或稍后重试。本机登录保持有效。", HttpStatusCode.ServiceUnavailable);
                identity.EnsureCurrent();
            }
            using (var request = identity.ForProduct(() =>
                BusinessApiRequest.Create(method, uri.AbsoluteUri, identity.UserId)))
            {
                if (!identity.SharedGroup)
                {
                    // Without a shared account, the header set by BusinessApiRequest must carry
                    // exactly the captured token, so a token changed since capture stops the
                    // request.
                    if (!string.Equals(request.Headers.Authorization?.Parameter,
                        identity.AccessToken, StringComparison.Ordinal))
                    {
                        throw new UnauthorizedAccessException("登录凭据已变化，请重试定额查询。");
                    }
                }
                if (body != null)
                    request.Content = new StringContent(body.ToString(Formatting.None),
                        Encoding.UTF8, "application/json");
                identity.EnsureCurrent();
                var response = await client.SendAsync(request, completion, cancellationToken).ConfigureAwait(false);
                // The response is disposed when the final check throws, and is returned undisposed
                // otherwise.
                try
                {
                    identity.EnsureCurrent();
                    return response;
                }
                catch
                {
                    response.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Disposes the stream when the token is cancelled, so a read on a stream that does not
        /// observe the token also ends. Whatever failure follows becomes OperationCanceledException
        /// whenever cancellation was requested.
        /// </summary>
        private static async Task<int> ReadWithCancellationAsync(
            Stream input, byte[] buffer, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (cancellationToken.Register(() =>
            {
                // An IOException from the disposal is ignored, because the read is being abandoned
                // anyway.
                try { input.Dispose(); }
                catch (IOException) { }
            }))
            {
                try
                {
                    return await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // Errors raised after cancellation surface as cancellation; other errors pass
                    // through unchanged.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs action under a token that the caller, a 12-minute cap or the identity monitor can
        /// cancel. The snapshot is checked before starting and again after a result, and the
        /// finally block stops and awaits the monitor before returning.
        /// </summary>
        private static async Task<T> RunAuthenticatedOperationAsync<T>(
            QuotaRequestContext identity,
            Func<CancellationToken, Task<T>> action,
            CancellationToken cancellationToken)
        {
            identity.EnsureCurrent();
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(TimeSpan.FromMinutes(12));
                using (var stop = new CancellationTokenSource())
                {
                    Exception changed = null;
                    // Only the first identity error is kept; CompareExchange leaves later ones
                    // out.
                    var monitor = MonitorIdentityAsync(
                        identity, timeout, stop.Token, error =>
                            Interlocked.CompareExchange(ref changed, error, null));
                    try
                    {
                        var result = await action(timeout.Token).ConfigureAwait(false);
                        // A result that arrives after cancellation is discarded and reported as
                        // cancellation.
                        timeout.Token.ThrowIfCancellationRequested();
                        identity.EnsureCurrent();
                        return result;
                    }
                    catch when (changed != null)
                    {
                        // An identity change is reported before the failure it
                        // caused.
                        throw changed;
                    }
                    catch
                    {
                        // Other failures become OperationCanceledException when the caller or the
                        // cap cancelled, and pass through otherwise.
                        timeout.Token.ThrowIfCancellationRequested();
                        throw;
                    }
                    finally
                    {
                        stop.Cancel();
                        await monitor.ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Polls EnsureCurrent every 200 ms until stopped. On the first failure it hands the error
        /// to changed, cancels the transfer and ends. The runner awaits this task before disposing
        /// transfer, so this Cancel never meets a disposed source.
        /// </summary>
        private static async Task MonitorIdentityAsync(
            QuotaRequestContext identity,
            CancellationTokenSource transfer,
            CancellationToken stop,
            Action<Exception> changed)
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    // Delay observes stop, so stopping ends the wait at once with
                    // OperationCanceledException, which is caught below.
                    await Task.Delay(200, stop).ConfigureAwait(false);
                    try
                    {
                        identity.EnsureCurrent();
                    }
                    catch (Exception ex)
                    {
                        changed(ex);
                        transfer.Cancel();
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // The owning guard ended normally.
            }
        }

        /// <summary>
        /// Returns a LAN token for the current user, either from the cache or by posting the user's
        /// account and password to the service's login handler. The whole lookup runs inside
        /// LanLoginGate, which the finally block releases, so concurrent callers wait and then find
        /// the token cached by the first.
        /// </summary>
        private static async Task<string> GetLanTokenAsync(
            QuotaRequestContext identity,
            Uri serviceUri,
            UserInfo user,
            string publicToken,
            string rejectedToken,
            CancellationToken cancellationToken)
        {
            await LanLoginGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                identity.EnsureCurrent();
                // SessionMatches compares against the live session, so a sign-in change made since
                // the caller read the user and token stops the lookup here.
                if (!SessionMatches(user, publicToken))
                    throw new QuotaApiException("登录账号已切换，请重试定额查询。", HttpStatusCode.Unauthorized);
                var origin = serviceUri.AbsoluteUri.TrimEnd('/');
                // The cache is used only for the same origin, user id, account and public token,
                // and never when its token is the one just rejected; a new public token therefore
                // forces a new login.
                if (string.Equals(_lanOrigin, origin, StringComparison.OrdinalIgnoreCase)
                    && _lanUserId == user.Id && string.Equals(_lanAccount, user.Account, StringComparison.Ordinal)
                    && string.Equals(_lanPublicToken, publicToken, StringComparison.Ordinal)
                    && !string.IsNullOrWhiteSpace(_lanToken)
                    && (rejectedToken == null || !string.Equals(_lanToken, rejectedToken, StringComparison.Ordinal)))
                    return _lanToken;

                // Cleared before logging in, so a failed login leaves no stale token behind.
                ClearLanToken();
                if (string.IsNullOrWhiteSpace(user.Account) || string.IsNullOrWhiteSpace(user.Password))
                    throw new QuotaApiException("定额服务需要重新验证登录；请先在易造价重新登录。", HttpStatusCode.Unauthorized);

                // Resolved against the slash-ended service root; for example, a service at /app/
                // gives /app/serve/AuthAPI.ashx?action=user_login.
                var loginUri = new Uri(new Uri(serviceUri.AbsoluteUri.TrimEnd('/') + "/"), "serve/AuthAPI.ashx?action=user_login");
                using (var request = new HttpRequestMessage(HttpMethod.Post, loginUri))
                {
                    // Besides the credentials, the form sends the machine name, the value of
                    // Users.GetMac, the version and the fixed product 'cost'.
                    request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["username"] = user.Account,
                        ["password"] = user.Password,
                        ["DeviceName"] = Environment.MachineName,
                        ["ComputerMac"] = Users.GetMac(),
                        ["Version"] = MiravikInfo.Version ?? string.Empty,
                        ["Product"] = "cost"
                    });
                    identity.EnsureCurrent();
                    using (var response = await LanLoginClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new QuotaApiException("定额服务登录失败（HTTP " + (int)response.StatusCode + "）。", response.StatusCode);
                        }
                        var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (cancellationToken.IsCancellationRequested)
                            cancellationToken.ThrowIfCancellationRequested();
                        identity.EnsureCurrent();
                        JObject body;
                        try { body = JObject.Parse(raw); }
                        catch (JsonException ex) { throw new InvalidDataException("定额服务登录响应不是有效 JSON。", ex); }
                        // The login body must report status 0; any other status, or none, fails as
                        // 401.
                        if (body.Value<int?>("status") != 0)
                        {
                            throw new QuotaApiException("定额服务登录失败，请检查内网账号状态。", HttpStatusCode.Unauthorized);
                        }
                        var data = body["data"];
                        var returnedId = data?.Value<int?>("Id");
                        var returnedAccount = data?.Value<string>("Account");
                        var accessToken = data?["UnifiedAuthToken"]?.Value<string>("AccessToken");
                        // The returned user must be the same one: equal id, equal account compared
                        // ignoring case, and a non-empty token under
                        // data.UnifiedAuthToken.AccessToken.
                        if (returnedId != user.Id || !string.Equals(returnedAccount, user.Account, StringComparison.OrdinalIgnoreCase)
                            || string.IsNullOrWhiteSpace(accessToken))
                            throw new QuotaApiException("定额服务账号与当前易造价账号不一致，请检查内网用户数据。", HttpStatusCode.Unauthorized);
                        // Checked again after the awaits, so a token for a user who signed out
                        // meanwhile is neither cached nor returned.
                        if (!SessionMatches(user, publicToken))
                            throw new QuotaApiException("登录账号已切换，请重试定额查询。", HttpStatusCode.Unauthorized);
                        // The cache is written only after every check has passed.
                        _lanOrigin = origin; _lanAccount = user.Account; _lanUserId = user.Id;
                        _lanPublicToken = publicToken; _lanToken = accessToken;
                        return accessToken;
                    }
                }
            }
            finally { LanLoginGate.Release(); }
        }

        /// <summary>
        /// In this class it is called only while LanLoginGate is held.
        /// </summary>
        private static void ClearLanToken()
        {
            _lanOrigin = null; _lanAccount = null; _lanUserId = 0;
            _lanPublicToken = null; _lanToken = null;
        }

        /// <summary>
        /// Compares the live user and token with the values the request started from; a missing
        /// current user fails the match.
        /// </summary>
        private static bool SessionMatches(UserInfo user, string publicToken)
        {
            var currentUser = UserSession.CurrentUser;
            return currentUser != null && currentUser.Id == user.Id
                && string.Equals(currentUser.Account, user.Account, StringComparison.Ordinal)
                && string.Equals(UserSession.CurrentToken?.AccessToken, publicToken, StringComparison.Ordinal);
        }

        /// <summary>
        /// Prefers the message field of a JSON body. An empty, null or non-JSON body falls back to
        /// a text chosen by status; for example, status 500 gives a message containing 'HTTP 500'.
        /// </summary>
        private static QuotaApiException Failure(HttpStatusCode status, string body)
        {
            string message = null;
            // Any parse error is ignored and leaves message null.
            try { message = JObject.Parse(body).Value<string>("message"); }
            catch { }
            if (string.IsNullOrWhiteSpace(message))
            {
                if (status == HttpStatusCode.Forbidden) message = "当前账户没有易造价查询权限。";
                else if (status == HttpStatusCode.NotFound) message = "所请求的定额版本不存在。";
                else if (status == HttpStatusCode.Unauthorized) message = "登录状态已失效，请重新登录。";
                else message = "定额服务请求失败（HTTP " + (int)status + "）。";
            }
            return new QuotaApiException(message, status);
        }
    }
}
