/*
 * Keeps the login state of the current product (token, user profile and authority) in static
 * fields guarded by one lock, loading them from secure storage and reloading when the current
 * product key changes or no token is cached. Every reader calls EnsureCurrentSnapshot first, so a
 * product switch is picked up on the next read. The user role is fetched from the server in the
 * background, and a generation counter drops replies that arrive after the identity has changed.
 * Permission checks apply lifetime, Cost-inherited, VIP and explicit feature-list rules in a fixed
 * order. Logout and identity changes clear the fields, bump the generation, reload and notify
 * token listeners.
 */
using Miravik.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Miravik.License
{
    /// <summary>
    /// 用户当前会话（登录后的全局状态）
    /// </summary>
    public static class UserSession
    {
        /// <summary>
        /// Cached profile for the loaded product; the public readers return it only while the token
        /// still has a valid identity.
        /// </summary>
        private static UserInfo _profile;
        /// <summary>
        /// Cached token, or null when storage holds no usable identity; a null value makes
        /// EnsureCurrentSnapshot reload on every read.
        /// </summary>
        private static Token _token;
        /// <summary>
        /// Cached authority; left null for a shared desktop token whose profile is not ready, so
        /// permission checks deny.
        /// </summary>
        private static MiravikAuthority _auth;
        /// <summary>
        /// Product key the snapshot was loaded for; null forces a reload on the next read.
        /// </summary>
        private static StorageKey? _loadedProduct;
        /// <summary>
        /// Guards every static field here; Monitor locks are reentrant, so properties that lock
        /// again can be called while the lock is already held.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Registers the authorization header source for BookTitlesManager when the class is first
        /// used, before any session read.
        /// </summary>
        static UserSession()
        {
            BookTitlesManager.AuthorizationHeaderProvider = url =>
                BusinessApiRequest.GetAuthorizationValue(url);
        }
        /// <summary>
        /// Calls are removed from non-DEBUG builds, and even in DEBUG builds the message is logged
        /// only in test mode.
        /// </summary>
        [Conditional("DEBUG")]
        private static void DebugLog(string message)
        {
            if (AiDiagnostics.IsTestMode())
                LogHelper.Debug(message);
        }
        #region 用户角色（权威）

        /// <summary>
        /// 服务端按 Token 解析的角色（与登录态绑定）。未拉取到时回退为本地用户信息中的角色。
        /// </summary>
        private static UserRole? _remoteRole;
        /// <summary>
        /// True while a background role fetch is running; it stops a second fetch from starting.
        /// </summary>
        private static bool _remoteRoleFetching;
        /// <summary>
        /// Start time of the last role fetch; MinValue means both throttle windows have already
        /// passed.
        /// </summary>
        private static DateTime _remoteRoleLastAttemptUtc = DateTime.MinValue;
        /// <summary>
        /// Incremented on every identity change; a background fetch captures it and discards its
        /// result if it no longer matches.
        /// </summary>
        private static long _roleRequestGeneration;

        #endregion
        /// <summary>
        /// Rebuilds the cached fields for the current product; the caller must hold _lock. When the
        /// shared desktop account is in use but cannot be synchronized, everything is cleared and
        /// only the product is recorded.
        /// </summary>
        private static void LoadSnapshot()
        {
            var product = License.CurrentProductKey;

            if (DesktopAccountBridge.UseSharedAccountFor(product) &&
                !DesktopAccountBridge.Synchronize(product).IsAvailable)
            {
                _token = null;
                _profile = null;
                _auth = null;
                _loadedProduct = product;
                return;
            }

            // A stored identity counts only with a positive user id and a valid token; for native
            // tokens the OIDC subject must also equal the user id as invariant text, so user 42
            // needs subject "42", and "042" fails the ordinal comparison.
            var stored = SecureStorage.LoadSession(product);
            bool hasCenterIdentity = stored.UserId > 0 &&
                NativeSessionPolicy.HasValidIdentity(stored.Token) &&
                (!NativeSessionPolicy.IsNative(stored.Token) ||
                 string.Equals(stored.Token.OidcSubject,
                     stored.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                     StringComparison.Ordinal));
            // Profile id 0 stands for no identity, so a first load without an identity (null
            // profile, 0 == 0) does not reset the role state.
            int expectedUserId = hasCenterIdentity ? stored.UserId : 0;
            // A different user, or a changed desktop generation or group on a shared token, resets
            // the role state and bumps the generation, so a fetch still in flight for the old
            // identity is ignored.
            if ((_profile?.Id ?? 0) != expectedUserId ||
                (DesktopAccountBridge.IsShared(stored.Token) &&
                 (_token?.DesktopGeneration != stored.Token.DesktopGeneration ||
                  _token?.DesktopGroupId != stored.Token.DesktopGroupId)))
            {
                _remoteRole = null;
                _remoteRoleFetching = false;
                _remoteRoleLastAttemptUtc = DateTime.MinValue;
                _roleRequestGeneration++;
            }
            _token = hasCenterIdentity
                ? DesktopAccountBridge.WithCachedOnlineToken(stored.Token, product)
                : null;
            _profile = hasCenterIdentity ? stored.User : null;
            // A shared token yields an authority only once its desktop profile is ready.
            _auth = hasCenterIdentity &&
                    (!DesktopAccountBridge.IsShared(stored.Token) || stored.Token.DesktopProfileReady)
                ? stored.Authority
                : null;
            _loadedProduct = product;
            // Gives the profile a reference to the same token object held in _token.
            if (_profile != null)
                _profile.UnifiedAuthToken = _token;
        }

        /// <summary>
        /// Reloads when the product changed or no token is cached; while logged out this reads
        /// storage on every call. The caller must hold _lock.
        /// </summary>
        private static void EnsureCurrentSnapshot()
        {
            if (_loadedProduct != License.CurrentProductKey || _token == null)
                LoadSnapshot();
        }



        /// <summary>
        /// 当前用户登录 Token
        /// </summary>
        public static Token CurrentToken
        {
            get
            {
                lock (_lock)
                {
                    EnsureCurrentSnapshot();
                    return _token;
                }
            }
        }

        /// <summary>
        /// 在请求创建前复制网络请求绑定的产品级访问令牌。
        /// </summary>
        public static Task<string> GetRequestAccessTokenAsync(int expectedUserId = 0)
        {
            // The product is captured on the calling thread, so the token is requested for the
            // product that was current when the call was made, even if it changes before the task
            // runs.
            var product = License.CurrentProductKey;
            return Task.Run(() => DesktopAccountBridge.UseSharedAccountFor(product)
                ? DesktopAccountBridge.RequestAccessToken(expectedUserId, product)
                : GetRequestAccessToken(expectedUserId, product));
        }

        public static string GetRequestAccessToken(int expectedUserId = 0)
        {
            return GetRequestAccessToken(expectedUserId, null);
        }

        /// <summary>
        /// Returns the access token only when the in-memory identity and the stored identity agree;
        /// any mismatch, expiry or product change returns null.
        /// </summary>
        public static string GetRequestAccessToken(int expectedUserId, StorageKey? requestedProduct)
        {
            var product = requestedProduct ?? License.CurrentProductKey;
            if (DesktopAccountBridge.UseSharedAccountFor(product))
                return DesktopAccountBridge.RequestAccessToken(expectedUserId, product);
            lock (_lock)
            {
                // A product other than the current one is never served from this cache.
                if (License.CurrentProductKey != product)
                    return null;
                var token = CurrentToken;
                var user = CurrentUser;
                // An expectedUserId of 0 accepts any logged-in user; a positive value must match
                // the current user id.
                if (!NativeSessionPolicy.HasValidIdentity(token) || token.IsExpired ||
                    user == null || user.Id <= 0 ||
                    (expectedUserId > 0 && user.Id != expectedUserId))
                    return null;

                Token stored;
                UserInfo storedUser;
                MiravikAuthority storedAuthority;
                // Access token, refresh token and issuer are compared ordinally with the in-memory
                // token. If storage changed after the last load, the result is null until the
                // snapshot is reloaded.
                if (!SecureStorage.TryLoadIdentity(product, out stored, out storedUser, out storedAuthority) ||
                    !NativeSessionPolicy.HasValidIdentity(stored) || stored.IsExpired ||
                    storedUser == null || storedUser.Id != user.Id ||
                    !string.Equals(stored.AccessToken, token.AccessToken, StringComparison.Ordinal) ||
                    !string.Equals(stored.RefreshToken, token.RefreshToken, StringComparison.Ordinal) ||
                    !string.Equals(stored.OidcIssuer, token.OidcIssuer, StringComparison.Ordinal) ||
                    (NativeSessionPolicy.IsNative(stored) &&
                     !string.Equals(stored.OidcSubject, storedUser.Id.ToString(
                         System.Globalization.CultureInfo.InvariantCulture),
                         StringComparison.Ordinal)) ||
                    License.CurrentProductKey != product)
                    return null;
                // Returns the stored value, which the checks above have shown to be equal to the
                // in-memory access token.
                return stored.AccessToken;
            }
        }
        /// <summary>
        /// 当前登录用户信息
        /// </summary>
        public static UserInfo CurrentUser
        {
            get
            {
                lock (_lock)
                {
                    EnsureCurrentSnapshot();
                    // A cached profile is hidden when the token has no valid identity.
                    return NativeSessionPolicy.HasValidIdentity(_token) ? _profile : null;
                }
            }
        }

        /// <summary>
        /// 是否具有指定角色（权威：服务端 GetUserRole → 本地 UserInfo）
        /// </summary>
        public static bool HasRole(UserRole role)
        {
            // A server role takes precedence over the local profile. Every bit of role must be
            // set, so a server role of 0b0110 grants 0b0010 but not 0b0011.
            lock (_lock)
            {
                if (!IsLoggedIn) return false;

                if (_remoteRole.HasValue)
                    return (_remoteRole.Value & role) == role;

                // Falls back to the role stored in the local profile when no server role has been
                // fetched yet.
                var ui = CurrentUser;
                return ui != null && ui.HasRole(role);
            }
        }



        /// <summary>
        /// 按 Token 拉取角色并回写 UserInfo。
        /// </summary>
        public static void RefreshRoleFromServerAsync()
        {
            // Returns at once and does the work on a pool thread. With a known role it refetches
            // at most every 5 minutes; without one it retries after 30 seconds, so a call 20
            // seconds after a failed attempt returns, and a call after 31 seconds starts a new
            // fetch.
            string accessToken;
            int userId;
            long generation;
            lock (_lock)
            {
                EnsureCurrentSnapshot();
                if (_remoteRoleFetching) return;
                if (!NativeSessionPolicy.HasValidIdentity(_token) || _token.IsExpired)
                    return;
                // Token, user id and generation are copied under the lock, so the background work
                // uses one consistent snapshot.
                var sinceLast = DateTime.UtcNow - _remoteRoleLastAttemptUtc;
                if (_remoteRole.HasValue && sinceLast < TimeSpan.FromMinutes(5))
                    return;
                if (!_remoteRole.HasValue && sinceLast < TimeSpan.FromSeconds(30))
                    return;

                // The attempt time is set before the request, so a failed fetch also counts
                // towards the throttle.
                _remoteRoleLastAttemptUtc = DateTime.UtcNow;
                _remoteRoleFetching = true;
                accessToken = _token.AccessToken;
                userId = _profile?.Id ?? 0;
                generation = _roleRequestGeneration;
            }

            Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(accessToken)) return;
                    string url = MiravikInfo.Domain + "/Api/UserInfo/GetUserRole";
                    var headers = new Dictionary<string, string>
                    {
                        { "Authorization", "Bearer " + accessToken }
                    };
                    var text = HttpHelper.Get(url, null, headers);
                    if (string.IsNullOrWhiteSpace(text)) return;

                    var jo = Newtonsoft.Json.Linq.JObject.Parse(text);
                    // A missing or false "success" field ends the fetch without changing anything.
                    if (!(jo["success"]?.ToObject<bool>() ?? false)) return;

                    var roleI = jo["data"]?["UserRole"]?.ToObject<int?>();
                    if (!roleI.HasValue) return;

                    // In the default unchecked context only the low 8 bits are kept, so 258 would
                    // become 2.
                    UserRole serverRole = (UserRole)(byte)roleI.Value;
                    lock (_lock)
                    {
                        // The result is applied only if the identity is still the one the request
                        // was made for: same generation, same user id, same access token and a
                        // still valid identity.
                        if (generation != _roleRequestGeneration ||
                            _profile?.Id != userId ||
                            _token?.AccessToken != accessToken ||
                            !NativeSessionPolicy.HasValidIdentity(_token))
                            return;
                        if (_profile != null)
                        {
                            // The profile is copied through a JSON round trip, so the cached
                            // object changes only after the copy with the new role has been saved.
                            var padded = JsonConvert.DeserializeObject<UserInfo>(
                                JsonConvert.SerializeObject(_profile));
                            padded.UserRole = serverRole;
                            // When the save fails, neither the profile nor _remoteRole changes,
                            // and the next attempt is allowed after 30 seconds.
                            if (!SecureStorageSQLite.TrySaveUserProfile(padded, accessToken, out _))
                                return;
                            _profile = padded;
                        }
                        _remoteRole = serverRole;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged, and role checks keep using the local profile role.
                    LogHelper.Warning("[UserSession] 服务端角色拉取失败（将使用本地缓存）: " + ex.Message);
                }
                finally
                {
                    lock (_lock)
                    {
                        // The flag is cleared only for the current generation. An identity change
                        // has already reset it, and a newer fetch may have set it again, so
                        // clearing it here would let two fetches overlap.
                        if (generation == _roleRequestGeneration)
                            _remoteRoleFetching = false;
                    }
                }
            });
        }

        /// <summary>
        /// 当前权限信息
        /// </summary>
        public static MiravikAuthority CurrentAuthority
        {
            // Loads again when no authority is cached, so an authority written to storage after
            // the last load is picked up.
            get
            {
                lock (_lock)
                {
                    EnsureCurrentSnapshot();
                    if (_auth == null) LoadSnapshot();
                    return NativeSessionPolicy.HasValidIdentity(_token) ? _auth : null;
                }
            }
        }

        /// <summary>
        /// Stale means the stored authority update time is more than 24 hours behind local time;
        /// for example, 25 hours ago is stale. With no stored time, or when logged out, it is not
        /// stale.
        /// </summary>
        public static bool IsAuthorityStale
        {
            get
            {
                if (!IsLoggedIn) return false;
                var lastUpdate = SecureStorageSQLite.GetAuthorityUpdateTime(License.CurrentProductKey);
                if (!lastUpdate.HasValue) return false;
                return (DateTime.Now - lastUpdate.Value).TotalHours > 24;
            }
        }

        /// <summary>
        /// 是否已登录
        /// </summary>
        public static bool IsLoggedIn
        {
            get
            {
                lock (_lock)
                {
                    EnsureCurrentSnapshot();
                    if (DesktopAccountBridge.UseSharedAccount)
                        LoadSnapshot(); // 共享账号的身份可能在未切换产品时变化。
                    return NativeSessionPolicy.HasValidIdentity(_token);
                }
            }
        }


        /// <summary>
        /// 同步加载（会阻塞，慎用）
        /// </summary>
        public static void Load()
        {
            // The snapshot is loaded under the lock, and the role fetch is started afterwards; the
            // fetch takes the lock itself.
            lock (_lock) LoadSnapshot();
            RefreshRoleFromServerAsync();
        }

        public static void ReLoad()
        {
            lock (_lock)
            {
                LoadSnapshot();
                AuthorityDiagnostics.LogAfterSessionReload(License.CurrentProductKey, _auth, _auth);
            }
            RefreshRoleFromServerAsync();
        }

        /// <summary>刷新登录态但不拉取服务端角色。</summary>
        public static void ReLoadToken()
        {
            lock (_lock) LoadSnapshot();
        }

        /// <summary>
        /// 将内存中的 _profile（含角色）写回 SecureStorage 持久化。
        /// </summary>
        public static void SaveUser()
        {
            // The profile is saved only with a valid identity; the save result is discarded.
            lock (_lock)
            {
                EnsureCurrentSnapshot();
                if (_profile != null && NativeSessionPolicy.HasValidIdentity(_token))
                    SecureStorageSQLite.TrySaveUserProfile(
                        _profile, _token.AccessToken, out _);
            }
        }

        /// <summary>
        /// Clears every field, including the product key so the next read reloads, and bumps the
        /// generation so a fetch in flight is dropped. ReLoad then starts a new fetch at once,
        /// because the last attempt time is MinValue.
        /// </summary>
        public static void ReLoadForIdentityChange()
        {
            lock (_lock)
            {
                _token = null;
                _profile = null;
                _auth = null;
                _loadedProduct = null;
                _remoteRole = null;
                _remoteRoleFetching = false;
                _remoteRoleLastAttemptUtc = DateTime.MinValue;
                _roleRequestGeneration++;
            }
            ReLoad();
        }

        /// <summary>
        /// 判断当前账户是否为体验账户及体验期是否有效
        /// </summary>
        public static bool IsExperience(out bool hasPermission, out string msg)
        {
            // Returns whether the user is a sub-account (ParentId > 0). hasPermission is true only
            // when its experience time lies in the future. For main accounts or when logged out,
            // it returns false with hasPermission false and an empty message.
            msg = "";
            hasPermission = false;
            var user = CurrentUser;
            if (user == null) return false;
            var check = user.ParentId > 0;
            if (check)
            {
                if (user.ExperienceTime.HasValue)
                {
                    hasPermission = user.ExperienceTime.Value > DateTime.Now;
                }
                else
                {
                    hasPermission = false;
                }
                if (!hasPermission)
                {
                    msg = "该账户体验期已结束，请注册新账户购买使用！";
                }
            }
            return check;
        }


        /// <summary>
        /// The deny reason is discarded; GetPermissionDiagnostics exposes it.
        /// </summary>
        public static bool HasPermission(string nameOrCode)
        {
            lock (_lock)
            {
                string denyReason;
                return CheckPermissionInternal(nameOrCode, out denyReason);
            }
        }

        /// <summary>
        /// 仅识别企业/个人永久会员权属，不把 VIP 误认为一辈子会员。
        /// </summary>
        public static bool IsLifetimeAuthority(MiravikAuthority authority)
        {
            // The group code is trimmed and lower-cased first, so " YBZHY " matches; a null
            // authority or a null code gives false.
            if (authority == null) return false;
            var code = (authority.GroupCode ?? string.Empty).Trim().ToLowerInvariant();
            return code == "ybzhy" || code == "elifetime" || code == "wlifetime" ||
                   code == "plifetime";
        }
        /// <summary>
        /// Uses the same trim and lower-case normalization as IsLifetimeAuthority; any code not
        /// listed is not VIP.
        /// </summary>
        public static bool IsVipAuthority(MiravikAuthority authority)
        {
            if (authority == null) return false;
            switch ((authority.GroupCode ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "ffyh":
                case "zyzh":
                case "zyyh":
                case "tyyh":
                case "evip":
                case "wvip":
                case "pvip":
                case "estandard":
                case "wstandard":
                case "pstandard":
                case "epremium":
                case "wpremium":
                case "ppremium":
                case "eguest":
                case "wguest":
                case "pguest":
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// 只识别免费身份，不把 VIP 当作免费入口放行。
        /// </summary>
        public static bool IsOrdinaryAuthority(MiravikAuthority authority)
        {
            // A null authority or code becomes an empty string and is not ordinary.
            var code = (authority?.GroupCode ?? string.Empty).Trim().ToLowerInvariant();
            return code == "zcyh" || code == "efree" || code == "wfree" ||
                   code == "pfree";
        }
        /// <summary>
        /// 按权限信息得出会员显示名称。
        /// </summary>
        public static string GetMembershipDisplayName(MiravikAuthority authority)
        {
            // Checks run in order: lifetime, then VIP (an expired VIP shows the ordinary name),
            // then free groups, then the group name, or the fallback text when the name is null.
            if (authority == null) return "普通会员";
            if (IsLifetimeAuthority(authority)) return "一辈子会员";
            if (IsVipAuthority(authority))
                return authority.ExpireTime > DateTime.Now ? "VIP会员" : "普通会员";
            if (IsFreeAuthorityGroup(authority.GroupCode, authority.GroupName)) return "普通会员";
            return authority.GroupName ?? "未识别会员组";
        }

        /// <summary>
        /// 仅承认主账号当前产品或 Cost 权限携带的一辈子权限，不承认 VIP 推断。
        /// </summary>
        public static bool HasLifetimePermission(string nameOrCode)
        {
            // Sub-accounts and shared tokens whose desktop profile is not ready never get lifetime
            // permission. The current authority is checked first; for the Excel, Word and Ppt
            // keys, the stored Cost authority is checked next.
            lock (_lock)
            {
                EnsureCurrentSnapshot();
                if (string.IsNullOrWhiteSpace(nameOrCode) ||
                    (DesktopAccountBridge.IsShared(_token) && !_token.DesktopProfileReady) ||
                    !IsLoggedIn || _profile == null || _profile.ParentId > 0)
                    return false;
                if (IsLifetimeAuthority(_auth)) return true;
                return IsDayanjiaProduct(License.CurrentProductKey) &&
                    IsLifetimeAuthority(SecureStorage.Load<MiravikAuthority>(StorageKey.Cost));
            }
        }

        /// <summary>
        /// 诊断：当前是否存在可继承的 Cost 付费权限。
        /// </summary>
        public static bool HasCostAuthorityInheritedPermission(string nameOrCode)
        {
            // Uses the same Cost inheritance rules as CheckPermissionInternal, but returns only a
            // yes or no for logging.
            lock (_lock)
            {
                EnsureCurrentSnapshot();
                return !string.IsNullOrWhiteSpace(nameOrCode) &&
                    IsDayanjiaProduct(License.CurrentProductKey) &&
                    CostAuthorityGrantsDayanjiaPermission(out _);
            }
        }

        /// <summary>
        /// 获取权限状态诊断信息（用于日志）
        /// </summary>
        public static string GetPermissionDiagnostics(string functionCode = null)
        {
            // Puts the in-memory state next to what storage holds now. The token is read from the
            // Token key, while the authority is read from the current product key.
            lock (_lock)
            {
                EnsureCurrentSnapshot();
                var storedToken = SecureStorage.Load<Token>(StorageKey.Token);
                var storedAuth = SecureStorage.Load<MiravikAuthority>(License.CurrentProductKey);

                var sb = new System.Text.StringBuilder();
                sb.Append($"productKey={License.CurrentProductKey}");
                sb.Append($"; memToken=" + (_token == null ? "null" : (_token.IsExpired ? "expired" : "valid")));
                if (storedToken == null)
                {
                    sb.Append("; storageToken=null");
                }
                else
                {
                    sb.Append($"; storageToken=ExpiresAt={storedToken.ExpiresAt:yyyy-MM-dd HH:mm:ss} IsExpired={storedToken.IsExpired}");
                }
                sb.Append("; memProfile=" + (_profile != null ? (_profile.Account ?? "(empty)") : "null"));
                sb.Append("; memAuth=" + FormatAuthSummary(_auth));
                sb.Append("; storageAuth=" + FormatAuthSummary(storedAuth));

                if (!string.IsNullOrEmpty(functionCode))
                {
                    string denyReason;
                    var has = CheckPermissionInternal(functionCode, out denyReason);
                    sb.Append($"; func={functionCode} hasPermission={has} reason={denyReason}");
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Writes null collections and codes as readable markers, so the summary never throws on a
        /// partly filled authority.
        /// </summary>
        private static string FormatAuthSummary(MiravikAuthority auth)
        {
            if (auth == null) return "(null)";
            var authCount = auth.Authoritys == null ? "null" : auth.Authoritys.Count.ToString();
            return $"GroupCode={auth.GroupCode ?? "(null)"} GroupName={auth.GroupName ?? "(null)"} Authoritys={authCount} ExpireTime={auth.ExpireTime:yyyy-MM-dd HH:mm:ss}";
        }

        /// <summary>
        /// The caller must hold _lock. Rules apply in this order: empty feature, identity,
        /// shared-account readiness, profile, expired experience, lifetime, Cost inheritance,
        /// current-authority inheritance, VIP, explicit feature list. On success denyReason names
        /// the granting rule, or stays "ok" for a list match.
        /// </summary>
        private static bool CheckPermissionInternal(string nameOrCode, out string denyReason)
        {
            EnsureCurrentSnapshot();
            denyReason = "ok";
            if (string.IsNullOrWhiteSpace(nameOrCode))
            {
                denyReason = "EmptyFeature";
                return false;
            }

            if (!NativeSessionPolicy.HasValidIdentity(_token))
            {
                denyReason = "IdentityExpiredOrUnavailable";
                return false;
            }
            if (DesktopAccountBridge.UseSharedAccount &&
                (!IsLoggedIn || !DesktopAccountBridge.IsShared(_token) ||
                 !_token.DesktopProfileReady))
            {
                denyReason = "DesktopIdentityOrProfileNotReady";
                return false;
            }
            if (_profile == null)
            {
                denyReason = "mem._profile为null";
                return false;
            }

            // An expired sub-account is denied unless its authority is a free group; a free
            // sub-account goes on to the later checks.
            if (IsExpiredExperience() &&
                !IsOrdinaryAuthority(_auth))
            {
                denyReason = "ExperienceExpired";
                return false;
            }

            // 一辈子权限优先于 VIP/到期时间判断。
            if (HasLifetimePermission(nameOrCode))
            {
                denyReason = "LifetimeAuthority";
                return true;
            }

            MiravikAuthority costAuthority;
            // Cost inheritance applies only to the Excel, Word and Ppt product keys.
            if (IsDayanjiaProduct(License.CurrentProductKey) && CostAuthorityGrantsDayanjiaPermission(out costAuthority))
            {
                denyReason = "CostAuthorityInherited(" + costAuthority.GroupCode + "/" + costAuthority.GroupName + ")";
                return true;
            }

            MiravikAuthority currentAuthority;
            if (IsDayanjiaProduct(License.CurrentProductKey) && CurrentAuthorityIsInheritedCostPermission(out currentAuthority))
            {
                denyReason = "CurrentAuthorityInherited(" + currentAuthority.GroupCode + "/" + currentAuthority.GroupName + ")";
                return true;
            }

            if (_auth == null)
            {
                denyReason = "mem._auth为null";
                return false;
            }

            // An expired VIP is denied outright. An active VIP grants any feature to a main
            // account, while a sub-account falls through to the explicit list.
            if (IsVipAuthority(_auth))
            {
                if (_auth.ExpireTime <= DateTime.Now)
                {
                    denyReason = "VipAuthorityExpired";
                    return false;
                }
                if (IsLoggedIn && _profile.ParentId <= 0 && !string.IsNullOrWhiteSpace(nameOrCode))
                {
                    denyReason = "VipAuthority";
                    return true;
                }
            }

            if (_auth.Authoritys == null)
            {
                denyReason = "mem._auth.Authoritys为null";
                return false;
            }

            foreach (var item in _auth.Authoritys)
            {
                // A feature matches on its code or its name, using case-sensitive ordinal
                // equality.
                if (item.Code == nameOrCode || item.Name == nameOrCode)
                {
                    return true;
                }
            }

            denyReason = "Authoritys列表中未匹配";
            return false;
        }

        /// <summary>
        /// True only for the Excel, Word and Ppt storage keys.
        /// </summary>
        private static bool IsDayanjiaProduct(StorageKey key)
        {
            return key == StorageKey.Excel || key == StorageKey.Word || key == StorageKey.Ppt;
        }

        /// <summary>
        /// A lifetime Cost authority is inherited only by main accounts. Otherwise it needs a code
        /// and a name, a non-empty feature list, no past expiry (default ExpireTime means none) and
        /// a group that is not free. An authority that expired yesterday fails.
        /// </summary>
        private static bool CostAuthorityGrantsDayanjiaPermission(out MiravikAuthority costAuth)
        {
            costAuth = null;
            if (!IsLoggedIn || _profile == null || IsExpiredExperience()) return false;

            costAuth = SecureStorage.Load<MiravikAuthority>(StorageKey.Cost);
            if (costAuth == null) return false;
            if (IsLifetimeAuthority(costAuth))
                return IsLoggedIn && _profile != null && _profile.ParentId <= 0;
            if (string.IsNullOrEmpty(costAuth.GroupCode) || string.IsNullOrEmpty(costAuth.GroupName)) return false;
            if (costAuth.Authoritys == null || costAuth.Authoritys.Count == 0) return false;
            if (costAuth.ExpireTime != default(DateTime) && costAuth.ExpireTime < DateTime.Now) return false;

            // 免费权限不继承付费功能。
            return !IsFreeAuthorityGroup(costAuth.GroupCode, costAuth.GroupName);
        }

        /// <summary>
        /// Applies the Cost rules to the current authority, but requires one of the paid group
        /// codes instead of merely a non-free group.
        /// </summary>
        private static bool CurrentAuthorityIsInheritedCostPermission(out MiravikAuthority currentAuth)
        {
            currentAuth = _auth;
            if (!IsLoggedIn || _profile == null || IsExpiredExperience()) return false;
            if (currentAuth == null) return false;
            if (IsLifetimeAuthority(currentAuth))
                return IsLoggedIn && _profile != null && _profile.ParentId <= 0;
            if (string.IsNullOrEmpty(currentAuth.GroupCode) || string.IsNullOrEmpty(currentAuth.GroupName)) return false;
            if (currentAuth.Authoritys == null || currentAuth.Authoritys.Count == 0) return false;
            if (currentAuth.ExpireTime != default(DateTime) && currentAuth.ExpireTime < DateTime.Now) return false;

            return IsCostPaidAuthorityGroup(currentAuth.GroupCode, currentAuth.GroupName);
        }

        /// <summary>
        /// A sub-account without an experience time counts as expired; main accounts never do.
        /// </summary>
        private static bool IsExpiredExperience()
        {
            if (_profile != null && _profile.ParentId > 0)
            {
                return !_profile.ExperienceTime.HasValue || _profile.ExperienceTime.Value <= DateTime.Now;
            }
            return false;
        }

        /// <summary>
        /// The free check runs first, so a group that is free by its name is rejected even with a
        /// listed code; codes are compared ignoring case.
        /// </summary>
        private static bool IsCostPaidAuthorityGroup(string groupCode, string groupName)
        {
            if (IsFreeAuthorityGroup(groupCode, groupName)) return false;
            return string.Equals(groupCode, "ZYZH", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(groupCode, "FFYH", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(groupCode, "ZYYH", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(groupCode, "TYYH", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(groupCode, "YBZHY", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A group is free if its code is ZCYH, its code contains "free" in any case (as in
        /// "EFREE"), or its name contains 免费.
        /// </summary>
        private static bool IsFreeAuthorityGroup(string groupCode, string groupName)
        {
            if (string.Equals(groupCode, "ZCYH", StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrEmpty(groupCode) && groupCode.IndexOf("free", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return !string.IsNullOrEmpty(groupName) && groupName.Contains("免费");
        }


        /// <summary>
        /// Returns true when desktop modules must route logout through the native OIDC end_session endpoint.
        /// </summary>
        public static bool IsNativeSession =>
            DesktopAccountBridge.UseSharedAccount ||
            string.Equals(SecureStorage.Load<Token>(StorageKey.Token)?.AuthenticationProtocol,
                          "oidc", StringComparison.Ordinal);

        /// <summary>
        /// Removes the stored identity only when it matches expected and belongs to the current
        /// center. On any refusal, memory is left untouched; otherwise it reloads and notifies
        /// listeners.
        /// </summary>
        public static bool InvalidateMatchingNativeIdentity(Token expected)
        {
            if (!NativeSessionPolicy.IsCurrentCenter(expected)) return false;
            string error;
            if (!SecureStorage.TryRemoveIdentity(expected, out error)) return false;
            ReLoadForIdentityChange();
            TokenChangedNotifier.NotifyTokenChanged();
            return true;
        }

        /// <summary>
        /// The stored token is read first, then token refresh is stopped before local removal, so
        /// no refresh runs while the identity is cleared. A non-native token needs no server
        /// logout; the result is true only if both steps succeed.
        /// </summary>
        public static async Task<bool> LogoutAllAsync()
        {
            if (DesktopAccountBridge.UseSharedAccount)
                return await DesktopAccountBridge.LogoutAsync().ConfigureAwait(false);
            var token = SecureStorage.Load<Token>(StorageKey.Token);
            await Task.Run(() => TokenRefreshCoordinator.StopAll()).ConfigureAwait(false);
            bool localCleared = LogoutExpectedIdentity(token);
            bool centerCleared = !NativeSessionPolicy.IsNative(token);
            if (!centerCleared)
                centerCleared = await NativeOidcAuthClient.LogoutAllAsync(token).ConfigureAwait(false);
            return localCleared && centerCleared;
        }

        /// <summary>
        /// Follows the same steps as LogoutAllAsync, but ends only this session on the server.
        /// </summary>
        public static async Task<bool> LogoutDeviceAsync()
        {
            if (DesktopAccountBridge.UseSharedAccount)
                return await DesktopAccountBridge.LogoutAsync().ConfigureAwait(false);
            var token = SecureStorage.Load<Token>(StorageKey.Token);
            await Task.Run(() => TokenRefreshCoordinator.StopAll()).ConfigureAwait(false);
            bool localCleared = LogoutExpectedIdentity(token);
            bool centerCleared = !NativeSessionPolicy.IsNative(token);
            if (!centerCleared)
                centerCleared = await NativeOidcAuthClient.LogoutSessionAsync(token).ConfigureAwait(false);
            return localCleared && centerCleared;
        }

        /// <summary>
        /// Blocks on the shared-account logout and only logs a warning if it is not confirmed; the
        /// local removal result is discarded.
        /// </summary>
        public static void Logout()
        {
            if (DesktopAccountBridge.UseSharedAccount)
            {
                if (!DesktopAccountBridge.LogoutAsync().GetAwaiter().GetResult())
                    LogHelper.Warn("[DesktopAccount] 退出尚未完全确认，请检查账号组件和网络。");
                return;
            }
            LogoutExpectedIdentity(SecureStorage.Load<Token>(StorageKey.Token));
        }

        /// <summary>
        /// With no expected token, the logout succeeds only if storage holds no token either.
        /// Memory is reset in every case, but listeners are notified only when removal succeeded.
        /// </summary>
        private static bool LogoutExpectedIdentity(Token expected)
        {
            string error;
            bool removed = expected == null
                ? SecureStorage.Load<Token>(StorageKey.Token) == null
                : SecureStorage.TryRemoveIdentity(expected, out error);
            ReLoadForIdentityChange();
            if (removed) TokenChangedNotifier.NotifyTokenChanged();
            return removed;
        }

        public static bool ActivateInteractiveNativeIdentity(Token expected)
        {
            return ActivateInteractiveNativeIdentity(expected, License.CurrentProductKey);
        }
        /// <summary>
        /// Returns true only when the stored identity for the product is native, has a valid
        /// credential, its subject equals the user id, and it equals expected on access token,
        /// refresh token, issuer, subject, session expiry and remember flag. The cached session
        /// fields are not changed.
        /// </summary>
        public static bool ActivateInteractiveNativeIdentity(Token expected, StorageKey product)
        {
            Token stored;
            UserInfo user;
            MiravikAuthority authority;
            if (!SecureStorage.TryLoadIdentity(product, out stored, out user, out authority) ||
                !NativeSessionPolicy.IsNative(stored) ||
                !NativeSessionPolicy.HasValidCredential(stored) || user == null ||
                (NativeSessionPolicy.IsNative(stored) &&
                 !string.Equals(stored.OidcSubject,
                                user.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                StringComparison.Ordinal)) ||
                expected == null ||
                !string.Equals(stored.AccessToken, expected.AccessToken, StringComparison.Ordinal) ||
                !string.Equals(stored.RefreshToken, expected.RefreshToken, StringComparison.Ordinal) ||
                !string.Equals(stored.OidcIssuer, expected.OidcIssuer, StringComparison.Ordinal) ||
                !string.Equals(stored.OidcSubject, expected.OidcSubject, StringComparison.Ordinal) ||
                stored.SessionExpiresUtc != expected.SessionExpiresUtc ||
                stored.RememberSession != expected.RememberSession)
                return false;
            return true;
        }

        /// <summary>
        /// Goes through HasRole, so a fetched server role overrides the local profile role.
        /// </summary>
        public static bool IsDataMaintainer => HasRole(UserRole.DataMaintainer);

        public static bool IsAgent => HasRole(UserRole.Agent);

    }
}
