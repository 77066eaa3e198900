/*
 * Links each product's login state to a shared desktop account client, so that a stored token
 * reflects the client's live identity instead of holding its own credentials. Per-product clients
 * are created on first use and cached, and every identity they report is copied into secure
 * storage. Online access tokens are fetched through at most one pending task per product and
 * cached until they expire. Login and logout drive the client, synchronize storage, reload the
 * session and raise the token-changed notification; after login, permissions are fetched from the
 * account API and saved with the membership. The Gate lock guards the three dictionaries.
 */
using Miravik.Common;
using Miravik.DesktopAccount;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Miravik.License
{
    /// <summary>把 CLIPWISE / COST 与共享网页账户服务生命周期绑定</summary>
    public static class DesktopAccountBridge
    {
        /// <summary>
        /// Marks the tokens built by LocalToken; IsShared compares AuthenticationProtocol against
        /// this value with ordinary string equality.
        /// </summary>
        private const string Protocol = "desktop-group";
        /// <summary>
        /// Guards Clients, Online and Flights; the continuation in OnlineTokenAsync also takes it
        /// when it removes a finished flight.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// One client per product name ("cost" or "clipwise"), created by Client and never removed
        /// here.
        /// </summary>
        private static readonly Dictionary<string, DesktopAccountClient> Clients =
            new Dictionary<string, DesktopAccountClient>();
        /// <summary>
        /// Last accepted online token result per product name; only FetchOnlineTokenAsync writes
        /// it, and LogoutAsync clears all entries.
        /// </summary>
        private static readonly Dictionary<string, DesktopAccountResult> Online =
            new Dictionary<string, DesktopAccountResult>();
        /// <summary>
        /// Pending token fetches per product name, so concurrent callers share one request; an
        /// entry is removed when its task completes.
        /// </summary>
        private static readonly Dictionary<string, Task<DesktopAccountResult>> Flights =
            new Dictionary<string, Task<DesktopAccountResult>>();

        /// <summary>
        /// Evaluated on each access for the current product, and it may create that product's
        /// client as a side effect.
        /// </summary>
        public static bool UseSharedAccount => UseSharedAccountFor(License.CurrentProductKey);

        /// <summary>
        /// Requires the handoff to report the expected auth base first. Otherwise the answer is
        /// false and no client is created.
        /// </summary>
        public static bool UseSharedAccountFor(StorageKey product)
        {
            if (!BrowserIdentityHandoff.TryGetAuthBase(out var authBase)
                    || authBase.AbsoluteUri != "https://account.example/app/")
                return false;
            var flag = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Miravik", "SharedAccount", "client-v1.enabled");
            var installedHost = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Miravik", "AccountHost", "Miravik.AccountHost.exe");
            var packagedHost = Path.Combine(
                Path.GetDirectoryName(typeof(DesktopAccountClient).Assembly.Location),
                "AccountHost", "Miravik.AccountHost.exe");
            lock (Gate)
            {
                // The file probe runs only while no client exists yet. Once any product has a
                // client, later calls skip it and go to Client, which creates a client for this
                // product too.
                if (Clients.Count == 0 && !File.Exists(flag)
                    && !File.Exists(installedHost)
                    && !File.Exists(packagedHost))
                    return false;
            }
            var client = Client(product);
            // A client that does not yet report shared use gets one Read before the flag is
            // returned, so the answer can reflect a state the client has just loaded.
            if (!client.UseSharedAccount) client.Read();
            return client.UseSharedAccount;
        }

        public static bool IsShared(Token token) =>
            token != null && token.AuthenticationProtocol == Protocol;

        /// <summary>
        /// Every key other than Cost maps to "clipwise". This string is both the dictionary key and
        /// the client name.
        /// </summary>
        private static string Product(StorageKey product) =>
            product == StorageKey.Cost ? "cost" : "clipwise";

        /// <summary>
        /// Returns the cached client or creates one under the lock. The Changed handler stores each
        /// available identity and notifies listeners only when that store succeeds, so an
        /// unavailable identity leaves stored tokens and listeners alone.
        /// </summary>
        private static DesktopAccountClient Client(StorageKey product)
        {
            var productName = Product(product);
            lock (Gate)
            {
                if (Clients.TryGetValue(productName, out var existing)) return existing;
                var client = new DesktopAccountClient(productName);
                client.Changed += identity =>
                {
                    if (identity.IsAvailable &&
                        SecureStorageSQLite.TrySynchronizeDesktopIdentity(identity, out _))
                    {
                        TokenChangedNotifier.NotifyTokenChanged();
                    }
                };
                Clients.Add(productName, client);
                return client;
            }
        }

        /// <summary>
        /// Reads and stores the current identity. If an available identity cannot be stored, a new
        /// unavailable identity carrying the failure reason is returned instead. An identity that
        /// is already unavailable is returned as read, without a storage attempt.
        /// </summary>
        internal static DesktopIdentity Synchronize(StorageKey product)
        {
            var identity = Client(product).Read();
            return identity.IsAvailable
                && !SecureStorageSQLite.TrySynchronizeDesktopIdentity(identity, out var reason)
                    ? new DesktopIdentity { Status = "unavailable", Message = reason }
                    : identity;
        }

        internal static bool Matches(Token token)
        {
            // Cheap token-only checks run first, so the client is not read for a token that can
            // never match, such as a logged-out one or one with generation 0.
            if (!IsShared(token) || !token.DesktopIsLoggedIn
                    || token.DesktopGeneration <= 0 || string.IsNullOrEmpty(token.OidcSubject))
                return false;
            var identity = Client(License.CurrentProductKey).Read();
            return Matches(token, identity);
        }

        /// <summary>
        /// A match needs an available, logged-in identity whose generation, group, device and
        /// invariant-culture user id all equal the token's values; any differing generation fails
        /// the match.
        /// </summary>
        internal static bool Matches(Token token, DesktopIdentity identity)
        {
            return IsShared(token) && token.DesktopIsLoggedIn && identity != null
                && identity.IsAvailable && identity.IsLoggedIn
                && identity.Generation == token.DesktopGeneration
                && identity.GroupId == token.DesktopGroupId
                && identity.DeviceId == token.DesktopDeviceId
                && identity.UserId.ToString(CultureInfo.InvariantCulture) == token.OidcSubject;
        }

        /// <summary>
        /// Builds the stored form of an identity without an access token. The subject is set only
        /// when logged in, and ExpiresAt is DateTime.MinValue until WithCachedOnlineToken supplies
        /// an online expiry.
        /// </summary>
        internal static Token LocalToken(DesktopIdentity identity)
        {
            return new Token
            {
                AuthenticationProtocol = Protocol,
                OidcIssuer = "https://account.example/app/",
                OidcSubject = identity.IsLoggedIn ? identity.UserId.ToString(CultureInfo.InvariantCulture) : null,
                DesktopIsLoggedIn = identity.IsLoggedIn,
                DesktopGroupId = identity.GroupId,
                DesktopDeviceId = identity.DeviceId,
                DesktopGeneration = identity.Generation,
                RememberSession = true,
                ExpiresAt = DateTime.MinValue
            };
        }

        /// <summary>
        /// Non-shared tokens pass through unchanged. A shared token is deep-copied through a JSON
        /// round trip, so the caller's instance stays untouched.
        /// </summary>
        internal static Token WithCachedOnlineToken(Token local, StorageKey product)
        {
            if (!IsShared(local)) return local;
            var copy = JsonConvert.DeserializeObject<Token>(JsonConvert.SerializeObject(local));
            lock (Gate)
            {
                // The copy gets the cached access token and its expiry, converted to local time,
                // only when the cache entry is unexpired and its identity matches the token.
                if (Online.TryGetValue(Product(product), out var online)
                        && online.ExpiresUtc > DateTimeOffset.UtcNow
                        && Matches(local, online.Identity))
                {
                    copy.AccessToken = online.AccessToken;
                    copy.ExpiresAt = online.ExpiresUtc.Value.LocalDateTime;
                }
            }
            return copy;
        }

        public static Task<bool> LoginAsync(bool selectAccount, string screen)
        {
            return LoginAsync(selectAccount, screen, License.CurrentProductKey);
        }

        public static async Task<bool> LoginAsync(bool selectAccount, string screen, StorageKey product)
        {
            // selectAccount takes precedence over screen, and any screen other than "register" or
            // "reset" becomes "login".
            var mode = selectAccount ? "select_account"
                : screen == "register" ? "register" : screen == "reset" ? "reset" : "login";
            var identity = await Task.Run(() => Client(product).BeginLogin(mode))
                .ConfigureAwait(false);
            var started = DateTime.UtcNow;
            // Polls every 250 ms while the client reports busy, for at most five minutes. A login
            // still busy after that is cancelled and then fails the status check below.
            while (identity.Status == "busy" && DateTime.UtcNow - started < TimeSpan.FromMinutes(5))
            {
                await Task.Delay(250).ConfigureAwait(false);
                identity = await Task.Run(() => Client(product).Read()).ConfigureAwait(false);
            }
            if (identity.Status == "busy") Client(product).CancelLogin();
            if (!identity.IsLoggedIn || !identity.IsAvailable || identity.Status != "ok") return false;
            if (!SecureStorageSQLite.TrySynchronizeDesktopIdentity(identity, out _)) return false;
            // Storage is synchronized before the session reload and the notification, and
            // permissions are refreshed after them. The result depends only on a fresh synchronize
            // still showing the same account, so a failed permission refresh does not fail the
            // login.
            License.ReloadLoginSession(product);
            TokenChangedNotifier.NotifyTokenChanged();
            await RefreshPermissionsAsync(product, identity.UserId).ConfigureAwait(false);
            return Synchronize(product).SameAccount(identity);
        }

        public static async Task<bool> LogoutAsync()
        {
            var product = License.CurrentProductKey;
            var identity = await Task.Run(() => Client(product).Logout()).ConfigureAwait(false);
            // Logout counts only if the client is available and no longer logged in and storage
            // accepts the new identity. The online tokens of every product are then dropped before
            // the session reload.
            if (!identity.IsAvailable || identity.IsLoggedIn) return false;
            if (!SecureStorageSQLite.TrySynchronizeDesktopIdentity(identity, out _)) return false;
            lock (Gate) Online.Clear();
            UserSession.ReLoadForIdentityChange();
            TokenChangedNotifier.NotifyTokenChanged();
            return identity.Status == "ok";
        }

        /// <summary>
        /// A second caller for the same product receives the pending task. The continuation removes
        /// the entry only if it still refers to this task.
        /// </summary>
        internal static Task<DesktopAccountResult> OnlineTokenAsync(StorageKey product)
        {
            var key = Product(product);
            Task<DesktopAccountResult> flight;
            lock (Gate)
            {
                if (Flights.TryGetValue(key, out flight)) return flight;
                flight = FetchOnlineTokenAsync(product);
                Flights[key] = flight;
                flight.ContinueWith(_ =>
                {
                    lock (Gate)
                    {
                        if (Flights.TryGetValue(key, out var current) && ReferenceEquals(current, flight))
                            Flights.Remove(key);
                    }
                });
                return flight;
            }
        }

        /// <summary>
        /// Caches a result only when it succeeded, is logged in, is unexpired, its identity was
        /// stored and it matches what the client reads now. Any other result is still returned, so
        /// callers must check Success themselves.
        /// </summary>
        private static async Task<DesktopAccountResult> FetchOnlineTokenAsync(StorageKey product)
        {
            var result = await Client(product).GetAccessTokenAsync().ConfigureAwait(false);
            if (result.Success && result.Identity.IsLoggedIn
                    && result.ExpiresUtc > DateTimeOffset.UtcNow
                    && SecureStorageSQLite.TrySynchronizeDesktopIdentity(result.Identity, out _)
                    && result.Identity.SameAccount(Client(product).Read()))
            {
                lock (Gate) Online[Product(product)] = result;
            }
            return result;
        }

        /// <summary>
        /// Returns a bearer token or null. An expectedUserId of 0 or less skips the user check.
        /// </summary>
        internal static string RequestAccessToken(
            int expectedUserId, StorageKey? requestedProduct = null)
        {
            // 全局 API 仍使用当前产品；构建在 CLIPWISE 的 COST 组件必须显式传入自己的清单。
            var product = requestedProduct ?? License.CurrentProductKey;
            var identity = Synchronize(product);
            if (!identity.IsLoggedIn || !identity.IsAvailable
                || (expectedUserId > 0 && identity.UserId != expectedUserId))
                return null;
            lock (Gate)
            {
                // A cached token is reused only with more than 20 seconds left; for example, one
                // expiring in 15 seconds triggers a new fetch.
                if (Online.TryGetValue(Product(product), out var cached) && identity.SameAccount(cached.Identity)
                        && cached.ExpiresUtc > DateTimeOffset.UtcNow.AddSeconds(20))
                    return cached.AccessToken;
            }
            // On a WinForms UI thread the fetch is started but not awaited, and null is returned;
            // a later call can then find the cached token.
            if (System.Threading.SynchronizationContext.Current is
                System.Windows.Forms.WindowsFormsSynchronizationContext)
            {
                // 棋盘/文件窗口只触发后台刷新，不能放进 UI 消息泵 GetResult 等待响应。
                OnlineTokenAsync(product);
                return null;
            }
            // Elsewhere the call blocks until the shared fetch completes. The token is returned
            // only if both the fetch result and a fresh client read show the same account as the
            // synchronized identity.
            var result = OnlineTokenAsync(product).GetAwaiter().GetResult();
            return result.Success && identity.SameAccount(result.Identity)
                    && identity.SameAccount(Client(product).Read())
                ? result.AccessToken : null;
        }

        /// <summary>
        /// Fetches the account profile with the online token, validates it, then fetches
        /// permissions and saves them together with the membership. Returns true only when that
        /// save succeeds; any exception is logged by type name and gives false.
        /// </summary>
        internal static async Task<bool> RefreshPermissionsAsync(StorageKey product, int userId)
        {
            var identity = Synchronize(product);
            if (!identity.IsLoggedIn || identity.UserId != userId) return false;
            try
            {
                var result = await OnlineTokenAsync(product).ConfigureAwait(false);
                if (!result.Success || !identity.SameAccount(result.Identity)) return false;
                // Redirects and cookies are disabled, the timeout is 20 seconds, and a response
                // larger than 64 KiB fails.
                using (var client = new HttpClient(new HttpClientHandler
                {
                    AllowAutoRedirect = false, UseCookies = false
                }))
                {
                    client.Timeout = TimeSpan.FromSeconds(20);
                    client.MaxResponseContentBufferSize = 64 * 1024;
                    using (var request = new HttpRequestMessage(
                        HttpMethod.Get, "https://account.example/app/api/account/me"))
                    {
                        request.Headers.Authorization =
                            new AuthenticationHeaderValue("Bearer", result.AccessToken);
                        using (var response = await client
                            .SendAsync(request).ConfigureAwait(false))
                        {
                            if (!response.IsSuccessStatusCode) return false;
                            var body = JObject.Parse(
                                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                            var data = body["data"] as JObject;
                            // The profile comes from data.nativeUserInfo, falling back to
                            // data.user, and each field is read under its PascalCase or camelCase
                            // name.
                            var info = (data?["nativeUserInfo"] as JObject) ?? (data?["user"] as JObject);
                            if (!(body.Value<bool?>("success") ?? false) || info == null) return false;
                            var parent = info["ParentId"] ?? info["parentId"];
                            var id = info.Value<int?>("Id") ?? info.Value<int?>("id") ?? 0;
                            var account = info.Value<string>("Account") ?? info.Value<string>("account");
                            // Rejects a profile whose id differs from userId, whose parent id is
                            // missing, non-integer or negative, or whose account is blank.
                            if (id != userId || parent?.Type != JTokenType.Integer
                                || parent.Value<int>() < 0 || string.IsNullOrWhiteSpace(account))
                                return false;
                            // The role number is cast to byte before the enum cast, a missing
                            // display name falls back to the account, and the password is left
                            // empty.
                            var user = new UserInfo
                            {
                                Id = id,
                                Account = account,
                                ParentId = parent.Value<int>(),
                                UserName = info.Value<string>("UserName")
                                    ?? info.Value<string>("displayName") ?? account,
                                UserRole = (UserRole)(byte)(
                                    info.Value<int?>("UserRole")
                                    ?? info.Value<int?>("userRole") ?? 0),
                                ExperienceTime = (info["ExperienceTime"]
                                    ?? info["experienceTime"])?.ToObject<DateTime?>(),
                                Wx_headimgurl = info.Value<string>("Wx_headimgurl")
                                    ?? info.Value<string>("avatar"),
                                Password = string.Empty,
                                IsRememberPwd = 0,
                                IsAutoLogin = 1
                            };
                            // The product is passed lowercased; for example, Cost becomes "cost".
                            var authority = await AuthApi.GetAndStorePermissionsAsyncWithError(
                                result.AccessToken, product.ToString().ToLowerInvariant())
                                .ConfigureAwait(false);
                            // 产品策略按 commit 成功：单独持久化权限绝不会被误当作授权生效。
                            return authority != null
                                && !string.IsNullOrEmpty(authority.GroupCode)
                                && !string.IsNullOrEmpty(authority.GroupName)
                                && identity.SameAccount(Client(product).Read())
                                && SecureStorageSQLite.TrySaveDesktopMembership(
                                    identity, product, user, authority, out _);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[DesktopAccount] 产品权限同步暂不可用：" + ex.GetType().Name);
            }
            return false;
        }
    }
}
