/*
 * Decides whether the signed-in user may use a product's features by keeping a local membership
 * authority (group code, group name and permission list) current for each StorageKey. The current
 * product flows through an AsyncLocal context with a process-wide default. Silent login, relogin
 * and permission fetches all end in FetchAndSavePermissionsAsync, which stores a fetched authority
 * only if the stored session still matches the token used. Refills for missing and expired
 * authority run as one shared task per product and per kind. The UI thread waits on such a task,
 * pumping messages, at most once per product, and later checks read whatever the background task
 * has saved.
 */
using Miravik.Common;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Miravik.License
{
    public static class License
    {
        /// <summary>
        /// EnsureLocalAuthority 第8次优化：
        /// 每个 productKey 在"操作级"（依赖会员权限的调用）生命周期内
        /// 只允许出现一次同步UI等待，另一次走后台模式。
        /// 这样 main.cs 在一个操作里反复调用 IsLicence() 也不会反复卡顿。
        /// </summary>
        public const int FirstAuthorityUiWaitMs = 500;
        public const int DefaultAuthorityPrepareTimeoutMs = FirstAuthorityUiWaitMs;
        /// <summary>
        /// The UI wait loop sleeps this long between checks, so a 500 ms wait makes about 25 polls,
        /// each one preceded by a message pump.
        /// </summary>
        private const int AuthorityWaitPollIntervalMs = 20;
        /// <summary>
        /// A retry prompt within 3 seconds of the last one shown is suppressed. The window is
        /// shared by all products.
        /// </summary>
        private const int AuthorityRetryMessageDebounceSeconds = 3;
        /// <summary>
        /// A failed background permission fetch blocks the same product, product code and token
        /// from fetching again for 30 seconds.
        /// </summary>
        private const int PermissionFetchFailureCooldownSeconds = 30;
        /// <summary>
        /// Tags fetches started by refill flights. FetchAndSavePermissionsAsync compares against it
        /// so that those fetches log their warnings only in diagnostic mode.
        /// </summary>
        private const string AuthorityRefillLogPrefix = "AuthorityRefill";

        private static CancellationTokenSource _refreshTokenCts;
        private static Task _refreshTokenTask;

        /// <summary>
        /// Allows one Relogin at a time across all products. A second caller waits here and then
        /// re-reads the stored session, so it can reuse a token the first caller already renewed.
        /// </summary>
        private static readonly SemaphoreSlim ReloginSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Routes RefreshMembershipAsync to RefreshMembershipCoreAsync. How concurrent requests are
        /// combined is up to the coordinator.
        /// </summary>
        private static readonly MembershipRefreshCoordinator MembershipRefresh =
            new MembershipRefreshCoordinator(RefreshMembershipCoreAsync);
        private static readonly object PermissionFetchCooldownLock = new object();
        /// <summary>
        /// Maps a cooldown key to the UTC time of its last failed fetch. It is only read or written
        /// under PermissionFetchCooldownLock.
        /// </summary>
        private static readonly Dictionary<string, DateTime> PermissionFetchFailureUtc =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Fallback product used whenever no product has been set for the current async flow.
        /// Assigning it changes the default for every thread that has no context of its own.
        /// </summary>
        public static StorageKey productKey = StorageKey.Cost;
        // 设置当前远程调用的产品，避免静默登录/Relogin等覆盖CurrentProductKey
        internal static StorageKey CurrentProductKey
        {
            // Returns the product set for this async flow by RunInProductContext or
            // WithProductKey, or productKey when none is set.
            get => ProductContext.Value ?? productKey;
        }

        /// <summary>
        /// Sets the flow's product for the duration of action and restores the previous value even
        /// if action throws. Because the store is an AsyncLocal, async work started inside action
        /// keeps seeing the product. Unlike WithProductKey, it takes no lock.
        /// </summary>
        internal static void RunInProductContext(StorageKey product, Action action)
        {
            var previous = ProductContext.Value;
            try
            {
                ProductContext.Value = product;
                action();
            }
            finally
            {
                ProductContext.Value = previous;
            }
        }

        /// <summary>Runs action with explicit product (for submodules / COM re-entrancy).</summary>
        public static T RunInProductContext<T>(StorageKey product, Func<T> action)
        {
            // Only the generic public overload rejects a null delegate. The internal one would
            // fail later, when it invokes the delegate.
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            var previous = ProductContext.Value;
            try
            {
                ProductContext.Value = product;
                return action();
            }
            finally
            {
                ProductContext.Value = previous;
            }
        }

        /// <summary>
        /// Holds a nullable key so that "not set" can be told apart from any real product. Each
        /// async flow and thread sees its own value.
        /// </summary>
        private static readonly AsyncLocal<StorageKey?> ProductContext = new AsyncLocal<StorageKey?>();

        /// <summary>
        /// One lock guards the flight maps, the first-wait sets and the missing-permission set.
        /// WithProductKey also holds it, which serializes every product switch made through that
        /// helper. Monitor locks are re-entrant, so nested use on one thread does not block.
        /// </summary>
        private static readonly object _authorityFlightLock = new object();
        /// <summary>
        /// At most one unfinished missing-authority refill task per product. Finished tasks are
        /// pruned when the next caller looks them up.
        /// </summary>
        private static readonly Dictionary<StorageKey, Task<bool>> _authorityEnsureFlights
            = new Dictionary<StorageKey, Task<bool>>();
        /// <summary>
        /// Kept apart from the ensure flights, so an expiry refresh and a missing-authority refill
        /// for the same product do not join each other's tasks.
        /// </summary>
        private static readonly Dictionary<StorageKey, Task<bool>> _authorityExpireFlights
            = new Dictionary<StorageKey, Task<bool>>();
        /// <summary>
        /// Keys of the form "Product|functionCode", for example "Cost|F001". A key is added before
        /// its one forced refill and removed for the whole product after a successful membership
        /// refresh.
        /// </summary>
        private static readonly HashSet<string> _missingPermissionRefreshAttempted
            = new HashSet<string>();
        /// <summary>
        /// Products that have already used their single blocking UI wait in
        /// PrepareAuthorityForPermissionCheck. Nothing in this class removes entries.
        /// </summary>
        private static readonly HashSet<StorageKey> _ensureFirstUiWaitUsed
            = new HashSet<StorageKey>();
        /// <summary>
        /// The same one-time rule as the ensure set, tracked separately for expiry checks, so each
        /// product gets one blocking wait of each kind.
        /// </summary>
        private static readonly HashSet<StorageKey> _expireFirstUiWaitUsed
            = new HashSet<StorageKey>();

        private static readonly object _retryMessageLock = new object();
        /// <summary>
        /// MinValue makes the first retry prompt always pass the debounce check.
        /// </summary>
        private static DateTime _lastAuthorityRetryMessageUtc = DateTime.MinValue;
        /// <summary>
        /// Per-product diagnostic counters. They are printed in full on every refill log line, so
        /// each line shows the session's running totals.
        /// </summary>
        private static readonly Dictionary<StorageKey, AuthorityRefillCounters> _refillCounters
            = new Dictionary<StorageKey, AuthorityRefillCounters>();
        private static readonly object _refillLogLock = new object();

        /// <summary>
        /// Plain counters with no locking of their own. BumpRefillCounter changes them under
        /// _refillLogLock, and only in diagnostic mode.
        /// </summary>
        private sealed class AuthorityRefillCounters
        {
            public int CheckMissing;
            public int FirstUiWait;
            public int SubsequentCheck;
            public int FlightStart;
            public int FlightReuse;
            public int FlightOk;
            public int FlightFail;
            public int ExpireRefresh;
            public int AsyncTrigger;
            public int RetryShown;
            public int RetrySuppressed;
        }

        /// <summary>
        /// Public entry for a full membership refresh of one product and user. It returns the
        /// coordinator's task.
        /// </summary>
        public static Task<bool> RefreshMembershipAsync(StorageKey product, int userId)
            => MembershipRefresh.RefreshAsync(product, userId);

        public static bool IsMembershipSessionCurrent(int userId)
        {
            StoredSession session = SecureStorage.LoadSession(CurrentProductKey);
            // A session is current only when the user id is positive, matches the one stored for
            // CurrentProductKey, and has a valid identity. A native token must also carry the id
            // as its OIDC subject, so user 42 needs the exact ordinal string "42".
            return userId > 0
                && session.UserId == userId
                && NativeSessionPolicy.HasValidIdentity(session.Token)
                && (!NativeSessionPolicy.IsNative(session.Token)
                    || string.Equals(session.Token.OidcSubject,
                        userId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));
        }

        public static bool ReloadMembershipSession(StorageKey product, int userId)
        {
            // The check runs against the ambient product, while the reload below runs under
            // product. The two agree when the caller's context already names that product.
            if (!IsMembershipSessionCurrent(userId))
                return false;
            return WithProductKey(product, () =>
            {
                UserSession.ReLoad();
                UserInfo current = UserSession.CurrentUser;
                return current != null && current.Id == userId;
            });
        }

        /// <summary>
        /// Makes up to three attempts to renew the authority for one product and user. Each attempt
        /// re-reads the stored session, stops with false if the user or identity no longer matches,
        /// renews the token when needed, fetches permissions and saves them. Exceptions are logged
        /// and retried. An invalid authority or a rejected save also moves on to the next attempt.
        /// </summary>
        private static async Task<bool> RefreshMembershipCoreAsync(StorageKey product, int userId)
        {
            // Shared desktop accounts delegate the whole refresh to the bridge, and none of the
            // token logic below runs.
            if (DesktopAccountBridge.UseSharedAccount)
                return await DesktopAccountBridge.RefreshPermissionsAsync(product, userId)
                    .ConfigureAwait(false);
            bool retryWithRefreshedToken = false;
            // The delays between attempts grow as attempt × 1000 ms: 1 s after the first failure,
            // 2 s after the second, and none after the third.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                StoredSession session = SecureStorage.LoadSession(product);
                if (session.UserId != userId)
                    return false;
                Token token = session.Token;
                // The session is re-checked on every attempt because another process or thread may
                // have signed in a different user during the previous delay.
                if (!NativeSessionPolicy.HasValidIdentity(token)
                    || (NativeSessionPolicy.IsNative(token)
                        && !string.Equals(token.OidcSubject,
                            userId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)))
                    return false;
                try
                {
                    using (MembershipChangeSignal signal = TokenChangedNotifier.OpenMembershipSignal(userId))
                    {
                        // The membership version is read before any network call and handed to the
                        // save together with the signal, so the save is tied to the state seen
                        // before the request.
                        long version = signal.ReadVersion();
                        Token renewed = null;
                        // A refresh is forced after a failed permission fetch even if the token
                        // has not expired. The fetch may have failed because the server rejected
                        // the access token.
                        if (token.IsExpired || retryWithRefreshedToken)
                        {
                            // Without a refresh token an expired or rejected session cannot be
                            // renewed, so the method gives up at once instead of retrying.
                            if (string.IsNullOrEmpty(token.RefreshToken))
                                return false;
                            if (NativeSessionPolicy.IsNative(token))
                            {
                                // A native token is replaced in place by the coordinator's result.
                                // A null result ends the refresh with false instead of retrying.
                                token = await TokenRefreshCoordinator
                                    .RefreshMembershipTokenAsync(product, userId, token, retryWithRefreshedToken)
                                    .ConfigureAwait(false);
                                if (token == null)
                                    return false;
                            }
                            else
                            {
                                // A legacy token is renewed into a separate object. The fetch then
                                // uses renewed ?? token, and both old and new are passed to the
                                // save. The exception thrown on failure is caught below and counts
                                // as a failed attempt.
                                renewed = await AuthApi.RefreshAsync(token).ConfigureAwait(false);
                                if (renewed == null || string.IsNullOrEmpty(renewed.AccessToken))
                                    throw new InvalidOperationException("Membership token refresh failed.");
                            }
                        }
                        // Cleared before the fetch, so only a fetch that throws during this
                        // attempt forces a token refresh on the next one.
                        retryWithRefreshedToken = false;
                        MiravikAuthority freshAuthority;
                        try
                        {
                            freshAuthority = await AuthApi
                                .GetAndStorePermissionsAsyncWithError(
                                    (renewed ?? token).AccessToken,
                                    product.ToString().ToLowerInvariant())
                                .ConfigureAwait(false);
                        }
                        catch
                        {
                            // Marks the next attempt to refresh the token and lets the outer catch
                            // log the failure and run the delay.
                            retryWithRefreshedToken = true;
                            throw;
                        }
                        // The save runs only for an authority that passes IsLocalAuthorityValid.
                        // If the authority is invalid or the save returns false, the attempt ends
                        // without an exception and the loop retries with the same token.
                        if (IsLocalAuthorityValid(freshAuthority)
                            && SecureStorageSQLite.TrySaveMembershipAuthority(
                                product, userId, token, freshAuthority, renewed, signal, version))
                        {
                            lock (_authorityFlightLock)
                            {
                                // Clears every "Product|…" missing-permission marker for this
                                // product, so TryRefreshMissingPermissionOnce may force one refill
                                // again for each function code.
                                _missingPermissionRefreshAttempted.RemoveWhere(key =>
                                    key.StartsWith(product.ToString() + "|", StringComparison.Ordinal));
                            }
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warn(string.Format(
                        "[MembershipSync][{0}] 权益刷新第{1}次失败：{2}",
                        product, attempt, ex.GetType().Name));
                }
                if (attempt < 3)
                    await Task.Delay(attempt * 1000).ConfigureAwait(false);
            }
            return false;
        }

        // 异步检查权限，先尝试远程接口，失败则降级到本地缓存权限
        public static async Task<bool> HasPermissionAsync(string functionCode)
        {
            // The product is captured once at the start, so work after each await uses the same
            // product even if the ambient context changes.
            var pk = CurrentProductKey;
            if (string.IsNullOrEmpty(functionCode)) return false;

            if (DesktopAccountBridge.UseSharedAccount)
            {
                // A shared account first checks the local cache. If the cache denies, the bridge
                // refreshes and the cache is checked again. A failed bridge refresh gives false
                // without rechecking.
                if (WithProductKey(pk, () => UserSession.HasPermission(functionCode)))
                    return true;
                if (!await DesktopAccountBridge.RefreshPermissionsAsync(
                        pk, UserSession.CurrentUser?.Id ?? 0).ConfigureAwait(false))
                    return false;
                return WithProductKey(pk, () =>
                {
                    UserSession.ReLoad();
                    return UserSession.HasPermission(functionCode);
                });
            }

            Token token = UserSession.CurrentToken;
            if (token == null || string.IsNullOrEmpty(token.AccessToken))
            {
                LogUserAuthDiag(pk, "RemotePermissionCheck", "HasPermissionAsync", "NoToken",
                    "function=" + functionCode, warn: true);
                return false;
            }

            // A locally held lifetime permission answers at once without a network call. Other
            // cached grants still go to the server.
            if (WithProductKey(pk, () => UserSession.HasLifetimePermission(functionCode)))
                return true;

            try
            {
                var remoteAllowed = await AuthApi.CheckPermissionAsync(token.AccessToken, functionCode, pk);
                LogUserAuthDiag(pk, "RemotePermissionCheck", "HasPermissionAsync",
                    remoteAllowed ? "RemoteAllowed" : "RemoteDenied",
                    "function=" + functionCode, warn: !remoteAllowed);
                // A remote denial is overridden when the local authority grants the function
                // through inheritance from the Cost authority. Such a grant is logged as a
                // warning.
                if (!remoteAllowed && WithProductKey(pk, () => UserSession.HasCostAuthorityInheritedPermission(functionCode)))
                {
                    LogUserAuthDiag(pk, "RemotePermissionCheck", "HasPermissionAsync", "RemoteDeniedCostInherited",
                        "function=" + functionCode + " " + WithProductKey(pk, () => UserSession.GetPermissionDiagnostics(functionCode)),
                        warn: true);
                    return true;
                }
                return remoteAllowed;
            }
            catch (Exception ex)
            {
                LogUserAuthDiag(pk, "RemotePermissionCheck", "HasPermissionAsync", "ExceptionUseCache",
                    "function=" + functionCode + " error=" + ex.Message, warn: true);
                // Network or server errors fall back to the cached permission, which
                // TryUseCachedPermissionWhenAuthorityUnavailable refuses for expired trial
                // accounts.
                return WithProductKey(pk, () => TryUseCachedPermissionWhenAuthorityUnavailable(functionCode, "HasPermissionAsync"));
            }
        }
        #region 会员权益
        /// <summary>
        /// 异步静默登录（从安全存储恢复会话，如果 Token 过期则自动刷新）
        /// </summary>
        /// <param name="version">客户端版本号</param>
        /// <returns>true 表示成功获取有效的 Token 和权限</returns>
        public static async Task<bool> LoginSilentAsync(string version)
        {
            return await LoginSilentAsync(version, CurrentProductKey).ConfigureAwait(false);
        }

        /// <summary>
        /// 异步静默登录（指定产品）
        /// </summary>
        public static async Task<bool> LoginSilentAsync(string version, StorageKey pk)
        {
            try
            {
                // A shared account is synchronized on a pool thread, and success means the bridge
                // reports an available, logged-in identity. The local session is reloaded either
                // way.
                if (DesktopAccountBridge.UseSharedAccountFor(pk))
                {
                    Miravik.DesktopAccount.DesktopIdentity synchronized = await System.Threading.Tasks
                        .Task.Run(() => DesktopAccountBridge.Synchronize(pk))
                        .ConfigureAwait(false);
                    WithProductKey(pk, () => UserSession.ReLoad());
                    return synchronized.IsAvailable && synchronized.IsLoggedIn;
                }

                string productCode = pk.ToString().ToLower();

                StoredSession loginSession = SecureStorage.LoadSession(pk);
                Token token = loginSession.Token;
                // A session past its absolute lifetime is refused even if its refresh token still
                // works, and the matching native identity is invalidated in UserSession.
                if (NativeSessionPolicy.IsAbsoluteSessionExpired(token))
                {
                    UserSession.InvalidateMatchingNativeIdentity(token);
                    return false;
                }
                if (!NativeSessionPolicy.HasValidIdentity(token))
                    return false;

                // An unexpired token is used as it is: a native session is first validated with
                // the server, and a valid cached authority then ends the login without any network
                // fetch.
                if (token != null && !token.IsExpired)
                {
                    if (NativeSessionPolicy.IsNative(token)
                        && !await NativeOidcAuthClient.ValidateSessionAsync(token).ConfigureAwait(false))
                        return false;
                    // The reload and the read happen under the same product switch, so the
                    // authority checked belongs to pk.
                    if (IsLocalAuthorityValid(WithProductKey(pk, () =>
                    {
                        UserSession.ReLoad();
                        return UserSession.CurrentAuthority;
                    })))
                    {
                        return true;
                    }

                    try
                    {
                        // This branch returns false whenever the fetch does not save, including
                        // when the stored session changed meanwhile. The only retry is a Relogin
                        // triggered by the invalid-token message in the catch below.
                        if (await FetchAndSavePermissionsAsync(token.AccessToken, productCode, "SilentLogin", pk))
                        {
                            WithProductKey(pk, () => UserSession.ReLoad());
                            return true;
                        }
                    }
                    catch (Exception getPermEx)
                    {
                        LogHelper.Warn(string.Format(
                            "[SilentLogin][{0}] 拉取权限失败 product={1}：{2}",
                            pk,
                            productCode,
                            getPermEx.Message));
                        // Relogin runs only when the exception message contains the server's
                        // invalid-token text. Other fetch errors end the silent login with false.
                        if (getPermEx.Message.Contains("Token 无效"))
                        {
                            LogHelper.Warn(string.Format(
                                "[SilentLogin][{0}] 拉取权限时 Token 无效，尝试 Relogin product={1}",
                                pk,
                                productCode));
                            if (await Relogin(version))
                                return true;
                            LogHelper.Warn(string.Format(
                                "[SilentLogin][{0}] Relogin 失败 product={1}",
                                pk,
                                productCode));
                        }
                        return false;
                    }
                    return false;
                }
                // An expired token with a refresh token is renewed. A native token goes through
                // the coordinator with the stored user id, and a legacy token through AuthApi. A
                // null result falls back to Relogin.
                if (token != null && token.RefreshToken != null)
                {
                    bool nativeRefresh = NativeSessionPolicy.IsNative(token);
                    // These awaits keep the synchronization context. The rest of the method uses
                    // the pk captured on entry rather than re-reading the ambient product.
                    Token refreshResult = nativeRefresh
                        ? await TokenRefreshCoordinator
                            .RefreshMembershipTokenAsync(pk, loginSession.UserId, token)
                        : await AuthApi.RefreshAsync(token);
                    Token refreshed = refreshResult;
                    if (refreshed == null)
                    {
                        LogHelper.Warn(string.Format(
                            "[SilentLogin][{0}] RefreshAsync 失败，尝试 Relogin product={1}",
                            pk,
                            productCode));
                        if (await Relogin(version))
                            return true;
                        LogHelper.Warn(string.Format(
                            "[SilentLogin][{0}] Relogin 失败 product={1}",
                            pk,
                            productCode));
                    }
                    else
                    {
                        // Only the legacy path replaces the stored token here, passing the old
                        // access token with the new one. A false result ends the login before any
                        // permission fetch.
                        if (!nativeRefresh && !SecureStorageSQLite.TryReplaceSessionToken(
                            loginSession.UserId, token.AccessToken,
                            refreshed, out _))
                        {
                            return false;
                        }
                        // The token is reloaded before the fetch because
                        // FetchAndSavePermissionsAsync accepts only an access token that matches
                        // the stored session.
                        WithProductKey(pk, () => UserSession.ReLoadToken());
                        try
                        {
                            if (await FetchAndSavePermissionsAsync(refreshed.AccessToken, productCode, "SilentLogin", pk))
                            {
                                WithProductKey(pk, () => UserSession.ReLoad());
                                return true;
                            }
                        }
                        catch (Exception getPermEx)
                        {
                            if (getPermEx.Message != null && getPermEx.Message.Contains("Token 无效"))
                            {
                                LogHelper.Warn(string.Format(
                                    "[SilentLogin][{0}] 刷新后Token无效，尝试 Relogin product={1}",
                                    pk,
                                    productCode));
                                if (await Relogin(version))
                                    return true;
                            }
                            else
                                LogHelper.Error("静默登录-刷新后拉取权限异常：" + getPermEx.Message, getPermEx);
                        }
                        return false;
                    }
                }
                else if (token != null && token.IsExpired)
                {
                    LogHelper.Warn(string.Format(
                        "[SilentLogin][{0}] Token已过期且无RefreshToken，无法刷新 product={1}",
                        pk,
                        productCode));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("静默登录 异常：" + ex.Message);
                LogHelper.Error(ex.StackTrace.ToString());
            }
            LogHelper.Warn(string.Format(
                "[SilentLogin][{0}] 静默登录结束：失败 product={1}；{2}",
                CurrentProductKey,
                CurrentProductKey.ToString().ToLower(),
                UserSession.GetPermissionDiagnostics(null)));
            return false;
        }

        public static async Task<Token> TryRestoreLoginAsync(string version, StorageKey product)
        {
            // The login outcome is ignored, and the state after reloading decides. A token is
            // returned only for a logged-in native or shared-account session, so a logged-in
            // legacy session still yields null.
            await LoginSilentAsync(version, product).ConfigureAwait(false);
            return WithProductKey(product, () =>
            {
                UserSession.ReLoad();
                Token session = UserSession.CurrentToken;
                return UserSession.IsLoggedIn
                    && (NativeSessionPolicy.IsNative(session) || DesktopAccountBridge.IsShared(session))
                    ? session
                    : null;
            });
        }

        public static Token ReloadLoginSession(StorageKey product)
        {
            return WithProductKey(product, () =>
            {
                // Uses the identity-change reload instead of ReLoad and returns the token now
                // current for product, which may be null.
                UserSession.ReLoadForIdentityChange();
                return UserSession.CurrentToken;
            });
        }


        /// <summary>
        /// 用存储中的会话重新登录以获取新 Token（使用当前 CurrentProductKey）
        /// </summary>
        public static async Task<bool> Relogin(string version)
        {
            // Works on CurrentProductKey only. A caller that needs another product runs Relogin
            // inside RunInProductContext.
            StorageKey pk = CurrentProductKey;
            string productCode = pk.ToString().ToLower();
            StoredSession sessionBeforeWait = SecureStorage.LoadSession(pk);
            Token legacyAuthAfterWait = sessionBeforeWait.Token;
            // The stored-password relogin is disabled when an account center is configured or the
            // stored token came from OIDC. Those users must sign in again through the login
            // center.
            if (BrowserIdentityPolicy.IsAccountCenterConfigured
                || string.Equals(legacyAuthAfterWait?.AuthenticationProtocol, "oidc", StringComparison.Ordinal))
            {
                LogHelper.Warn(string.Format(
                    "[Relogin][{0}] 请重新进入统一登录中心，已停止旧密码静默重登。", pk));
                return false;
            }
            // The access token seen before waiting is remembered, so that after the semaphore a
            // token renewed by another caller can be detected and reused.
            string accessTokenBeforeWait = legacyAuthAfterWait?.AccessToken;
            System.Diagnostics.Stopwatch waitSw = System.Diagnostics.Stopwatch.StartNew();
            // The wait has no timeout. Waits of 5 s or more are logged afterwards to show
            // contention.
            await ReloginSemaphore.WaitAsync().ConfigureAwait(false);
            waitSw.Stop();
            if (waitSw.ElapsedMilliseconds >= 5000)
                LogHelper.Info(string.Format(
                    "[Relogin][{0}] 等待重登串行锁 {1}ms product={2}",
                    pk, waitSw.ElapsedMilliseconds, productCode));
            try
            {
                StoredSession sessionAfterWait = SecureStorage.LoadSession(pk);
                // The session is re-read after the wait. A different or missing user means another
                // sign-in happened meanwhile, and relogin must not act for them.
                if (sessionAfterWait.UserId != sessionBeforeWait.UserId || sessionAfterWait.UserId <= 0)
                    return false;
                Token legacyAuthAfterReloadWait = sessionAfterWait.Token;
                // A token that changed during the wait and is still valid means another caller
                // already renewed the session. Only this product's permissions are then fetched,
                // and a failed fetch falls through to a full relogin.
                if (legacyAuthAfterReloadWait != null
                    && !legacyAuthAfterReloadWait.IsExpired
                    && !string.IsNullOrEmpty(legacyAuthAfterReloadWait.AccessToken)
                    && !string.Equals(legacyAuthAfterReloadWait.AccessToken, accessTokenBeforeWait, StringComparison.Ordinal))
                {
                    LogHelper.Info(string.Format(
                        "[Relogin][{0}] 复用等待期间已刷新的 Token，仅补拉当前产品权限 product={1}",
                        pk, productCode));
                    if (await FetchAndSavePermissionsAsync(
                            legacyAuthAfterReloadWait.AccessToken, productCode, "ReloginReuseToken", pk).ConfigureAwait(false))
                    {
                        WithProductKey(pk, () => UserSession.ReLoad());
                        return true;
                    }
                    LogHelper.Warn(string.Format(
                        "[Relogin][{0}] 复用 Token 补拉权限失败，继续执行完整重登 product={1}",
                        pk, productCode));
                }
                // The full relogin uses the account and access token from the session read after
                // the wait and asks Users.ReloginSession to sign in again for pk.
                UserInfo account = sessionAfterWait.User;
                if (account != null)
                {
                    string msg = null;
                    Token token = legacyAuthAfterReloadWait;
                    if (Users.ReloginSession(account, token.AccessToken, version, pk, out msg))
                    {
                        WithProductKey(pk, () => UserSession.ReLoad());
                        if (UserSession.CurrentToken == null)
                        {
                            LogHelper.Warn(string.Format(
                                "[Relogin][{0}] Users.Login 成功但 CurrentToken 为空 product={1}",
                                pk,
                                productCode));
                            return false;
                        }
                        // A relogin counts as successful only if the new token's permissions are
                        // also saved. Otherwise the method returns false even though the sign-in
                        // itself worked.
                        if (!await FetchAndSavePermissionsAsync(
                            UserSession.CurrentToken.AccessToken,
                            productCode,
                            "Relogin",
                            pk))
                        {
                            LogHelper.Warn(string.Format(
                                "[Relogin][{0}] 重登成功但权限未写入本地 product={1}；{2}",
                                pk,
                                productCode,
                                WithProductKey(pk, () => UserSession.GetPermissionDiagnostics(null))));
                            return false;
                        }
                        WithProductKey(pk, () => UserSession.ReLoad());
                        return true;
                    }
                    else
                    {
                        LogHelper.Warn(string.Format(
                            "[Relogin][{0}] Users.Login 失败 product={1} msg={2}",
                            pk,
                            productCode,
                            msg));
                    }
                }
                else
                {
                    LogHelper.Warn(string.Format(
                        "[Relogin][{0}] CurrentUser 为空，无法重登 product={1}",
                        pk,
                        productCode));
                }
                return false;
            }
            finally
            {
                ReloginSemaphore.Release();
            }
        }

        /// <summary>
        /// Fetches and stores the current product's authority, then returns whatever UserSession
        /// holds after a reload. A failed fetch therefore still returns the older cached authority,
        /// and only a missing token gives null.
        /// </summary>
        public static async Task<MiravikAuthority> GetAndStorePermissionsAsync()
        {
            StorageKey pk = CurrentProductKey;
            if (DesktopAccountBridge.UseSharedAccount)
            {
                await DesktopAccountBridge.RefreshPermissionsAsync(
                    pk, UserSession.CurrentUser?.Id ?? 0).ConfigureAwait(false);
                return WithProductKey(pk, () =>
                {
                    UserSession.ReLoad();
                    return UserSession.CurrentAuthority;
                });
            }
            Token token = UserSession.CurrentToken;
            if (token == null || string.IsNullOrEmpty(token.AccessToken))
                return null;
            string productCode = pk.ToString().ToLower();
            if (!await FetchAndSavePermissionsAsync(token.AccessToken, productCode, "GetPermissions", pk))
                return WithProductKey(pk, () =>
                {
                    UserSession.ReLoad();
                    return UserSession.CurrentAuthority;
                });
            return WithProductKey(pk, () =>
            {
                UserSession.ReLoad();
                return UserSession.CurrentAuthority;
            });
        }

        private static bool IsAuthorityRefillDiagEnabled()
            => AiDiagnostics.IsTestMode();

        /// <summary>
        /// Key format "Product|productCode|hash", for example "Cost|cost|-12345". Using the token's
        /// hash ties the cooldown to one token, so a renewed token is not blocked by the old one's
        /// failures.
        /// </summary>
        private static string BuildPermissionFetchCooldownKey(StorageKey pk, string productCode, string accessToken)
            => pk.ToString() + "|" + productCode + "|" + (accessToken ?? "").GetHashCode().ToString();

        /// <summary>
        /// Only these triggers use the failure cooldown: an empty trigger, "Background" and
        /// "RibbonLoad". UI-driven refills always go to the server.
        /// </summary>
        private static bool IsBackgroundSilentAuthorityRefill(string trigger)
            => string.IsNullOrEmpty(trigger)
               || string.Equals(trigger, "Background", StringComparison.Ordinal)
               || string.Equals(trigger, "RibbonLoad", StringComparison.Ordinal);

        private static bool IsPermissionFetchInCooldown(string key, StorageKey pk, string logPrefix)
        {
            lock (PermissionFetchCooldownLock)
            {
                if (!PermissionFetchFailureUtc.TryGetValue(key, out DateTime last))
                    return false;

                TimeSpan elapsed = DateTime.UtcNow - last;
                // An expired entry is removed when it is checked. For example, a failure at
                // 12:00:00 blocks until 12:00:30, and a check at 12:00:31 removes the entry and
                // allows the fetch.
                if (elapsed.TotalSeconds >= PermissionFetchFailureCooldownSeconds)
                {
                    PermissionFetchFailureUtc.Remove(key);
                    return false;
                }

                if (IsAuthorityRefillDiagEnabled())
                {
                    LogHelper.Debug(string.Format(
                        "[{0}][{1}] skip getpermissions due to failure cooldown remainingSec={2:F1}",
                        logPrefix,
                        pk,
                        PermissionFetchFailureCooldownSeconds - elapsed.TotalSeconds));
                }
                return true;
            }
        }

        private static void MarkPermissionFetchFailure(string key)
        {
            lock (PermissionFetchCooldownLock)
            {
                // Growth is capped by clearing everything when a new failure is recorded while
                // more than 100 keys are stored. The map then holds only the new key, and older
                // cooldowns end early.
                if (PermissionFetchFailureUtc.Count > 100)
                    PermissionFetchFailureUtc.Clear();
                PermissionFetchFailureUtc[key] = DateTime.UtcNow;
            }
        }


        private static void ClearPermissionFetchFailure(string key)
        {
            lock (PermissionFetchCooldownLock)
            {
                PermissionFetchFailureUtc.Remove(key);
            }
        }

        private static void LogUserAuthDiag(
            StorageKey pk,
            string point,
            string trigger,
            string outcome,
            string detail = null,
            bool warn = true)
        {
            // Both diagnostic loggers return at once outside test mode, so the diagnostics they
            // build cost nothing in normal runs.
            if (!IsAuthorityRefillDiagEnabled())
                return;
            var sb = new System.Text.StringBuilder(256);
            sb.Append("[UserAuthDiag][").Append(pk).Append("] point=").Append(point);
            if (!string.IsNullOrEmpty(trigger))
                sb.Append(" trigger=").Append(trigger);
            if (!string.IsNullOrEmpty(outcome))
                sb.Append(" outcome=").Append(outcome);
            if (!string.IsNullOrEmpty(detail))
                sb.Append(" ").Append(detail);
            if (warn)
                LogHelper.Warn(sb.ToString());
            else
                LogHelper.Info(sb.ToString());
        }

        /// <summary>
        /// Creates a product's counters the first time they are asked for, so a product's stats
        /// line always exists even if nothing was counted yet.
        /// </summary>
        private static AuthorityRefillCounters GetRefillCounters(StorageKey pk)
        {
            lock (_refillLogLock)
            {
                if (!_refillCounters.TryGetValue(pk, out AuthorityRefillCounters c))
                {
                    c = new AuthorityRefillCounters();
                    _refillCounters[pk] = c;
                }
                return c;
            }
        }

        /// <summary>
        /// The lock is taken here and again inside GetRefillCounters. That is allowed because
        /// Monitor locks are re-entrant on one thread.
        /// </summary>
        private static void BumpRefillCounter(StorageKey pk, Action<AuthorityRefillCounters> bump)
        {
            if (!IsAuthorityRefillDiagEnabled())
                return;
            lock (_refillLogLock)
            {
                bump(GetRefillCounters(pk));
            }
        }

        private static string FormatRefillSessionStats(StorageKey pk)
        {
            AuthorityRefillCounters c = GetRefillCounters(pk);
            return $"sessionStats=CheckMissing:{c.CheckMissing} FirstUiWait:{c.FirstUiWait} Subsequent:{c.SubsequentCheck} "
                + $"FlightStart:{c.FlightStart} FlightReuse:{c.FlightReuse} FlightOk:{c.FlightOk} FlightFail:{c.FlightFail} "
                + $"ExpireRefresh:{c.ExpireRefresh} Async:{c.AsyncTrigger} "
                + $"RetryShown:{c.RetryShown} RetrySuppressed:{c.RetrySuppressed}";
        }

        /// <summary>
        /// Writes one Info line per refill event. Optional parts are left out when empty, and
        /// elapsed time is printed only when it is 0 or more, so the default -1 hides it.
        /// </summary>
        private static void LogAuthorityRefill(
            StorageKey pk,
            string action,
            string trigger = null,
            string phase = null,
            string outcome = null,
            long elapsedMs = -1,
            string detail = null)
        {
            if (!IsAuthorityRefillDiagEnabled())
                return;
            var sb = new System.Text.StringBuilder(256);
            sb.Append("[AuthorityRefill][").Append(pk).Append("] action=").Append(action);
            if (!string.IsNullOrEmpty(trigger))
                sb.Append(" trigger=").Append(trigger);
            if (!string.IsNullOrEmpty(phase))
                sb.Append(" phase=").Append(phase);
            if (!string.IsNullOrEmpty(outcome))
                sb.Append(" outcome=").Append(outcome);
            if (elapsedMs >= 0)
                sb.Append(" elapsedMs=").Append(elapsedMs);
            sb.Append(' ').Append(FormatRefillSessionStats(pk));
            if (!string.IsNullOrEmpty(detail))
                sb.Append(' ').Append(detail);
            LogHelper.Info(sb.ToString());
        }

        private static void LogAuthorityRefillError(StorageKey pk, string message, Exception ex = null)
        {
            if (!IsAuthorityRefillDiagEnabled())
                return;
            if (ex != null)
                LogHelper.Error(message, ex);
            else
                LogHelper.Error(message);
        }

        /// <summary>
        /// 只检查 UserSession 当前 product key 缓存的本地 MiravikAuthority，
        /// 不做任何远程权限拉取，避免菜单点击时卡住。
        /// </summary>
        public static bool TryEnsureLocalAuthority()
        {
            // Reads only what UserSession already holds, for whatever product is ambient. It never
            // starts a fetch.
            if (!UserSession.IsLoggedIn)
                return false;

            UserSession.ReLoad();
            return IsLocalAuthorityValid(UserSession.CurrentAuthority);
        }

        /// <summary>
        /// IsLicence() 主入口：先本地权限，缺失时启动刷新，
        /// 会话内首次短暂等待，之后不再卡 UI。
        /// </summary>
        public static AuthorityPrepareResult PrepareAuthorityForPermissionCheck(string trigger = "IsLicence")
        {
            // Answers from the local authority when it is valid. Otherwise it starts or joins the
            // product's refill flight. The first call per product blocks the UI for up to 500 ms
            // while pumping messages, and later calls check the cache once without waiting, so
            // Ready comes only from an authority that is already saved.
            StorageKey pk = CurrentProductKey;
            if (!UserSession.IsLoggedIn)
            {
                LogUserAuthDiag(pk, "PrepareAuthority", trigger, "NotLoggedIn",
                    UserSession.GetPermissionDiagnostics(null), warn: true);
                return AuthorityPrepareResult.NotLoggedIn;
            }

            // The reload runs under pk, but the check below reads CurrentAuthority in the caller's
            // own context, which is the same product.
            WithProductKey(pk, () => UserSession.ReLoad());
            bool localValid = IsLocalAuthorityValid(UserSession.CurrentAuthority);
            if (localValid)
            {
                return AuthorityPrepareResult.Ready;
            }

            BumpRefillCounter(pk, c => c.CheckMissing++);
            LogUserAuthDiag(pk, "PrepareAuthority", trigger, "LocalAuthorityInvalidStartRefill",
                UserSession.GetPermissionDiagnostics(null), warn: true);
            LogAuthorityRefill(pk, "CheckMissing", trigger, null, "NeedRefill",
                -1, UserSession.GetPermissionDiagnostics(null));
            // The flight is started before the wait slot is consumed, so even calls that will not
            // wait still make sure a refill is running.
            Task<bool> ensureTask = GetOrCreateEnsureFlight(pk, startedByUiWait: true, trigger: trigger);

            // 第8次优化：会话级一次短暂UI等待，之后不再重复卡顿。
            bool firstWaitForThisPk = ConsumeFirstUiWaitSlot(_ensureFirstUiWaitUsed, pk);
            if (firstWaitForThisPk)
            {
                BumpRefillCounter(pk, c => c.FirstUiWait++);
                LogAuthorityRefill(pk, "FirstUiWait", trigger, "Start", "Waiting",
                    detail: $"limitMs={FirstAuthorityUiWaitMs}");
                Stopwatch uiWaitSw = Stopwatch.StartNew();
                // A timeout here only ends the wait. The flight keeps running and saves its result
                // for later calls.
                bool completed = TryWaitFlightOnUi(ensureTask, FirstAuthorityUiWaitMs);
                uiWaitSw.Stop();
                if (completed)
                {
                    WithProductKey(pk, () => UserSession.ReLoad());
                    if (IsLocalAuthorityValid(UserSession.CurrentAuthority))
                    {
                        LogAuthorityRefill(pk, "FirstUiWait", trigger, "End", "Ready",
                            uiWaitSw.ElapsedMilliseconds);
                        return AuthorityPrepareResult.Ready;
                    }
                    LogAuthorityRefill(pk, "FirstUiWait", trigger, "End", "StillInvalid",
                        uiWaitSw.ElapsedMilliseconds, UserSession.GetPermissionDiagnostics(null));
                    LogUserAuthDiag(pk, "PrepareAuthority", trigger, "FirstWaitStillInvalid",
                        $"elapsedMs={uiWaitSw.ElapsedMilliseconds} {UserSession.GetPermissionDiagnostics(null)}", warn: true);
                }
                else
                {
                    // Separates a flight that finished within the limit without running to
                    // completion from one still running when the 500 ms ran out.
                    string outcome = ensureTask != null && ensureTask.IsCompleted
                        ? "FlightEndedInvalid"
                        : "Timeout";
                    LogAuthorityRefill(pk, "FirstUiWait", trigger, "End", outcome,
                        uiWaitSw.ElapsedMilliseconds,
                        ensureTask != null && !ensureTask.IsCompleted
                            ? "flightStillRunning=true"
                            : UserSession.GetPermissionDiagnostics(null));
                    LogUserAuthDiag(pk, "PrepareAuthority", trigger, outcome,
                        $"elapsedMs={uiWaitSw.ElapsedMilliseconds} {(ensureTask != null && !ensureTask.IsCompleted ? "flightStillRunning=true" : UserSession.GetPermissionDiagnostics(null))}",
                        warn: true);
                }
                return AuthorityPrepareResult.TimeoutOrFailed;
            }

            BumpRefillCounter(pk, c => c.SubsequentCheck++);
            // 后续权益判断：若刷新尚未结束则继续等待同一 flight，避免误弹「再试一次」
            ensureTask = EnsureEnsureFlightStillRunning(pk, ensureTask, trigger);
            WithProductKey(pk, () => UserSession.ReLoad());
            if (IsLocalAuthorityValid(UserSession.CurrentAuthority))
            {
                LogAuthorityRefill(pk, "SubsequentCheck", trigger, null, "Ready", detail: "localHitAfterBg");
                return AuthorityPrepareResult.Ready;
            }

            LogAuthorityRefill(pk, "SubsequentCheck", trigger, null, "StillMissing",
                detail: UserSession.GetPermissionDiagnostics(null));
            LogUserAuthDiag(pk, "PrepareAuthority", trigger, "SubsequentStillMissing",
                UserSession.GetPermissionDiagnostics(null), warn: true);
            return AuthorityPrepareResult.TimeoutOrFailed;
        }

        /// <summary>
        /// Same as a prepare with the default "IsLicence" trigger, reduced to true for Ready.
        /// </summary>
        public static bool TryEnsureLocalAuthorityForUi()
        {
            return PrepareAuthorityForPermissionCheck() == AuthorityPrepareResult.Ready;
        }

        public static Task<bool> TryEnsureLocalAuthorityAsync(string trigger = "Background")
        {
            return TryEnsureLocalAuthorityAsync(CurrentProductKey, trigger);
        }

        /// <summary>
        /// 前台不阻塞的权限预刷新。
        /// Single-Flight 保证同一产品只跑一次网络/DB 补拉。
        /// </summary>
        public static async Task<bool> TryEnsureLocalAuthorityAsync(StorageKey pk, string trigger = "Background")
        {
            // Checks the cache before and after a reload, so a background caller avoids starting a
            // flight when another thread has already saved the authority.
            if (!WithProductKey(pk, () => UserSession.IsLoggedIn))
            {
                LogUserAuthDiag(pk, "EnsureAuthorityAsync", trigger, "NotLoggedIn",
                    UserSession.GetPermissionDiagnostics(null), warn: true);
                return false;
            }

            if (WithProductKey(pk, () => IsLocalAuthorityValid(UserSession.CurrentAuthority)))
                return true;

            WithProductKey(pk, () => UserSession.ReLoad());
            if (WithProductKey(pk, () => IsLocalAuthorityValid(UserSession.CurrentAuthority)))
                return true;

            BumpRefillCounter(pk, c => c.AsyncTrigger++);
            LogAuthorityRefill(pk, "AsyncRefill", trigger, null, "Start",
                detail: UserSession.GetPermissionDiagnostics(null));
            // Joins or starts the same per-product flight as the UI path, but awaits it with no
            // time limit. The result is the flight's own boolean.
            Task<bool> ensureTask = GetOrCreateEnsureFlight(pk, startedByUiWait: false, trigger: trigger);
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                bool ok = await ensureTask.ConfigureAwait(false);
                sw.Stop();
                LogAuthorityRefill(pk, "AsyncRefill", trigger, null, ok ? "Ready" : "Failed",
                    sw.ElapsedMilliseconds, UserSession.GetPermissionDiagnostics(null));
                if (!ok)
                {
                    LogUserAuthDiag(pk, "EnsureAuthorityAsync", trigger, "Failed",
                        $"elapsedMs={sw.ElapsedMilliseconds} {UserSession.GetPermissionDiagnostics(null)}", warn: true);
                }
                return ok;
            }
            catch (Exception ex)
            {
                sw.Stop();
                LogAuthorityRefill(pk, "AsyncRefill", trigger, null, "Exception",
                    sw.ElapsedMilliseconds, ex.Message);
                LogAuthorityRefillError(pk, $"[AuthorityRefill][{pk}] AsyncRefill 异常 trigger={trigger}", ex);
                LogUserAuthDiag(pk, "EnsureAuthorityAsync", trigger, "Exception",
                    $"elapsedMs={sw.ElapsedMilliseconds} error={ex.Message}", warn: true);
                return false;
            }
        }

        /// <summary>
        /// 供权益过期检查显式调用。
        /// 会话内首次短暂等待从服务器刷新；之后只看已完成的后台刷新结果，不卡 UI。
        /// </summary>
        public static bool RefreshAuthorityIfLocalExpireTimePast(string trigger = "ExpireCheck")
        {
            // Lifetime authorities pass at once. Every other authority, including a missing one,
            // starts or joins an expiry flight that fetches from the server again.
            StorageKey pk = CurrentProductKey;
            if (!UserSession.IsLoggedIn)
            {
                LogUserAuthDiag(pk, "ExpireRefresh", trigger, "NotLoggedIn",
                    UserSession.GetPermissionDiagnostics(null), warn: true);
                return false;
            }

            try
            {
                MiravikAuthority localAuth = UserSession.CurrentAuthority;
                if (UserSession.IsLifetimeAuthority(localAuth))
                    return true;

                BumpRefillCounter(pk, c => c.ExpireRefresh++);
                LogAuthorityRefill(pk, "ExpireRefresh", trigger, null, "Start",
                    detail: $"localExpireTime={localAuth?.ExpireTime:yyyy-MM-dd HH:mm:ss}");
                // The flight starts before the wait slot is consumed, so non-waiting calls still
                // trigger a refresh.
                Task<bool> refreshTask = GetOrCreateExpireFlight(pk, trigger);
                // 第8次优化：过期权益检查同样只在会话级首次卡UI等待，之后不卡。
                Task<bool> waitTask;
                // The first expiry check per product blocks for up to 500 ms. It returns true when
                // the flight ran to completion within that time, whatever the flight's own result.
                if (ConsumeFirstUiWaitSlot(_expireFirstUiWaitUsed, pk))
                {
                    BumpRefillCounter(pk, c => c.FirstUiWait++);
                    LogAuthorityRefill(pk, "ExpireFirstUiWait", trigger, "Start", "Waiting",
                        detail: $"limitMs={FirstAuthorityUiWaitMs}");
                    Stopwatch uiWaitSw = Stopwatch.StartNew();
                    bool completed = TryWaitFlightOnUi(refreshTask, FirstAuthorityUiWaitMs);
                    uiWaitSw.Stop();
                    if (completed)
                    {
                        WithProductKey(pk, () => UserSession.ReLoad());
                        LogAuthorityRefill(pk, "ExpireFirstUiWait", trigger, "End", "Ready",
                            uiWaitSw.ElapsedMilliseconds);
                        return true;
                    }
                    string wOutcome = refreshTask != null && refreshTask.IsCompleted
                        ? "FlightEndedInvalid"
                        : "Timeout";
                    LogAuthorityRefill(pk, "ExpireFirstUiWait", trigger, "End", wOutcome,
                        uiWaitSw.ElapsedMilliseconds,
                        refreshTask != null && !refreshTask.IsCompleted ? "flightStillRunning=true" : null);
                    LogUserAuthDiag(pk, "ExpireRefresh", trigger, wOutcome,
                        $"elapsedMs={uiWaitSw.ElapsedMilliseconds} localExpireTime={localAuth?.ExpireTime:yyyy-MM-dd HH:mm:ss}", warn: true);
                    return false;
                }

                // A later call while the flight is still running does not block and reports false.
                if (!refreshTask.IsCompleted)
                {
                    LogAuthorityRefill(pk, "ExpireSubsequent", trigger, null, "InProgress", detail: "zeroUiWait");
                    LogUserAuthDiag(pk, "ExpireRefresh", trigger, "InProgress",
                        $"localExpireTime={localAuth?.ExpireTime:yyyy-MM-dd HH:mm:ss}", warn: true);
                    return false;
                }

                // Once the flight has finished, it is pruned and a new one is started in the
                // background, so each later check triggers another server refresh while the
                // current answer comes from the cache.
                lock (_authorityFlightLock)
                {
                    PruneCompletedFlight(_authorityExpireFlights, pk);
                }
                refreshTask = GetOrCreateExpireFlight(pk, trigger);
                WithProductKey(pk, () => UserSession.ReLoad());
                MiravikAuthority auth = UserSession.CurrentAuthority;
                // A cached authority passes if it is lifetime or its ExpireTime is at or after the
                // local clock's current time.
                if (auth != null && (UserSession.IsLifetimeAuthority(auth) || auth.ExpireTime >= DateTime.Now))
                {
                    LogAuthorityRefill(pk, "ExpireSubsequent", trigger, null, "Ready", detail: "localHitAfterBg");
                    return true;
                }

                LogAuthorityRefill(pk, "ExpireSubsequent", trigger, null, "StillExpired",
                    detail: $"localExpireTime={auth?.ExpireTime:yyyy-MM-dd HH:mm:ss}");
                LogUserAuthDiag(pk, "ExpireRefresh", trigger, "StillExpired",
                    $"localExpireTime={auth?.ExpireTime:yyyy-MM-dd HH:mm:ss} {UserSession.GetPermissionDiagnostics(null)}", warn: true);
                return false;
            }
            catch (Exception ex)
            {
                LogAuthorityRefill(pk, "ExpireRefresh", trigger, null, "Exception", detail: ex.Message);
                LogAuthorityRefillError(pk, $"[AuthorityRefill][{pk}] ExpireRefresh 异常 trigger={trigger}", ex);
                LogUserAuthDiag(pk, "ExpireRefresh", trigger, "Exception",
                    "error=" + ex.Message + " " + UserSession.GetPermissionDiagnostics(null), warn: true);
                return false;
            }
        }


        /// <summary>
        /// 在显示无权限提示框前显式调用。
        /// 本地权限有效则直接返回；否则走一次带短暂上限的权限准备流程。
        /// </summary>
        public static bool TryRefreshBeforeNoPermissionDialog(string trigger = "NoPermission")
        {
            StorageKey pk = CurrentProductKey;
            WithProductKey(pk, () => UserSession.ReLoad());
            // The diagnostic snapshots are written on every call, before the validity check.
            AuthorityDiagnostics.LogGroupCodeNameAnomalyAlways(
                $"{pk}/TryRefreshBeforeNoPermission",
                UserSession.CurrentAuthority,
                "CurrentAuthority",
                "trigger=" + trigger);
            AuthorityDiagnostics.LogSnapshot($"{pk}/TryRefreshBeforeNoPermission", null, "trigger=" + trigger);

            if (IsLocalAuthorityValid(UserSession.CurrentAuthority))
                return true;

            // Falls back to the full prepare flow. That may use this product's one blocking UI
            // wait if nothing has used it yet.
            return PrepareAuthorityForPermissionCheck(trigger) == AuthorityPrepareResult.Ready;
        }

        /// <summary>
        /// 缺权限时补一次权限拉取，但对同一产品/权限码只做一次。
        /// 这样反复触发时也不会反复请求服务器。
        /// </summary>
        public static MissingPermissionRefreshResult TryRefreshMissingPermissionOnce(
            string functionCode,
            string trigger = "NoPermission")
        {
            // An empty code is reported as refreshed-but-denied, which stops the caller without a
            // server request.
            if (string.IsNullOrWhiteSpace(functionCode))
                return MissingPermissionRefreshResult.RefreshedButDenied;

            StorageKey pk = CurrentProductKey;
            WithProductKey(pk, () => UserSession.ReLoad());
            if (WithProductKey(pk, () => UserSession.HasPermission(functionCode)))
                return MissingPermissionRefreshResult.Granted;

            // The marker is added under the flight lock before any wait, so concurrent or
            // re-entrant calls for the same code get RefreshedButDenied instead of a second forced
            // refill.
            string key = pk.ToString() + "|" + functionCode;
            lock (_authorityFlightLock)
            {
                if (!_missingPermissionRefreshAttempted.Add(key))
                    return MissingPermissionRefreshResult.RefreshedButDenied;
            }

            Task<bool> ensureTask = GetOrCreateEnsureFlight(
                pk,
                startedByUiWait: true,
                trigger: trigger + "/MissingPermission");
            // Unlike the prepare path, each new function code gets its own 500 ms UI wait, because
            // the limit here is per code rather than per product.
            if (!TryWaitFlightOnUi(ensureTask, FirstAuthorityUiWaitMs))
            {
                LogUserAuthDiag(pk, "MissingPermissionRefresh", trigger, "Pending",
                    "function=" + functionCode, warn: true);
                return MissingPermissionRefreshResult.PendingOrFailed;
            }

            bool ok;
            try
            {
                // The task has run to completion at this point, so reading the result does not
                // block. A false result means the fetch did not produce a valid saved authority.
                ok = ensureTask.GetAwaiter().GetResult();
                if (!ok)
                {
                    LogUserAuthDiag(pk, "MissingPermissionRefresh", trigger, "FetchFailed",
                        "function=" + functionCode, warn: true);
                    return MissingPermissionRefreshResult.PendingOrFailed;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn(string.Format("[MissingPermissionRefresh][{0}] 权限补拉异常 function={1}: {2}",
                    pk, functionCode, ex.Message));
                return MissingPermissionRefreshResult.PendingOrFailed;
            }

            // The permission is checked after a reload, so a refill that saved an authority
            // without this code reports RefreshedButDenied.
            bool granted = WithProductKey(pk, () =>
            {
                UserSession.ReLoad();
                return UserSession.HasPermission(functionCode);
            });
            LogUserAuthDiag(pk, "MissingPermissionRefresh", trigger, granted ? "Granted" : "Denied",
                "function=" + functionCode + " " + WithProductKey(pk, () => UserSession.GetPermissionDiagnostics(functionCode)),
                warn: true);
            return granted
                ? MissingPermissionRefreshResult.Granted
                : MissingPermissionRefreshResult.RefreshedButDenied;
        }

        /// <summary>
        /// 权限未就绪时，防抖后再弹「稍后重试」提示。
        /// </summary>
        public static bool TryShowAuthoritySyncRetryMessage(AuthorityPrepareResult result, string trigger = "IsLicence")
        {
            // Only a TimeoutOrFailed result from a logged-in user can show the prompt. Any other
            // result returns false so the caller can handle it.
            if (result != AuthorityPrepareResult.TimeoutOrFailed || !UserSession.IsLoggedIn)
                return false;

            StorageKey pk = CurrentProductKey;
            lock (_retryMessageLock)
            {
                DateTime now = DateTime.UtcNow;
                // Worked example: after a prompt at t = 0, a call at t = 2.5 s is suppressed and
                // returns true, and a call at t = 3.0 s shows the prompt again.
                if ((now - _lastAuthorityRetryMessageUtc).TotalSeconds < AuthorityRetryMessageDebounceSeconds)
                {
                    BumpRefillCounter(pk, c => c.RetrySuppressed++);
                    LogAuthorityRefill(pk, "RetryMessage", trigger, null, "Suppressed",
                        detail: $"debounceSec={AuthorityRetryMessageDebounceSeconds}");
                    return true;
                }

                // The time is updated only when the prompt is shown, so suppressed calls do not
                // extend the 3 s window.
                _lastAuthorityRetryMessageUtc = now;
            }

            BumpRefillCounter(pk, c => c.RetryShown++);
            LogAuthorityRefill(pk, "RetryMessage", trigger, null, "Shown");
            LogUserAuthDiag(pk, "AuthoritySyncRetryMessage", trigger, "Shown",
                UserSession.GetPermissionDiagnostics(null), warn: true);
            // A modal box on the calling thread. The debounce time was already recorded, so
            // re-entrant calls while it is open are suppressed.
            System.Windows.Forms.MessageBox.Show(
                "正在同步会员权限，请稍后重试。",
                "温馨提示",
                System.Windows.Forms.MessageBoxButtons.OK);
            return true;
        }

        /// <summary>
        /// 只读取本地已缓存的功能权限。
        /// 体验账号已过期时不使用本地缓存兜底。
        /// </summary>
        public static bool TryUseCachedPermissionWhenAuthorityUnavailable(string functionCode, string trigger = "IsLicence")
        {
            if (string.IsNullOrEmpty(functionCode))
                return false;

            StorageKey pk = CurrentProductKey;
            try
            {
                return WithProductKey(pk, () =>
                {
                    UserSession.ReLoad();
                    // An expired trial account gets no cached fallback, even if its stored
                    // authority still lists the function.
                    if (UserSession.IsExperience(out bool ok, out string msg) && !ok)
                    {
                        LogHelper.Warn(string.Format(
                            "[AuthorityFallback][{0}] 体验账号已过期，不使用本地缓存权限兜底 trigger={1} function={2} msg={3}",
                            pk, trigger, functionCode, msg));
                        return false;
                    }

                    bool allowed = UserSession.HasPermission(functionCode);
                    if (allowed)
                    {
                        LogUserAuthDiag(pk, "CachedPermissionFallback", trigger, "Allowed",
                            "function=" + functionCode + " " + UserSession.GetPermissionDiagnostics(functionCode), warn: true);
                        return allowed;
                    }
                    LogUserAuthDiag(pk, "CachedPermissionFallback", trigger, "DeniedNoCachedPermission",
                        "function=" + functionCode + " " + UserSession.GetPermissionDiagnostics(functionCode), warn: true);
                    return allowed;
                });
            }
            catch (Exception ex)
            {
                LogHelper.Warn(string.Format(
                    "[AuthorityFallback][{0}] 本地缓存权限兜底失败 trigger={1} function={2}: {3}",
                    pk, trigger, functionCode, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// EnsureLocalAuthority 第8次优化：
        /// 每个 productKey 在"操作级"生命周期内（operation-level）只允许触发一次同步UI等待，
        /// 另一次走后台模式（避免反复卡顿）。
        /// </summary>
        private static bool ConsumeFirstUiWaitSlot(HashSet<StorageKey> consumedSet, StorageKey pk)
        {
            // Returns true exactly once per product for the given set, and false on every later
            // call.
            lock (_authorityFlightLock)
            {
                if (consumedSet.Contains(pk)) return false;
                consumedSet.Add(pk);
                return true;
            }
        }


        private static Task<bool> EnsureEnsureFlightStillRunning(
            StorageKey pk, Task<bool> flight, string trigger)
        {
            // A running flight passed in by the caller is reused at once without taking the lock.
            if (flight != null && !flight.IsCompleted)
                return flight;
            lock (_authorityFlightLock)
            {
                PruneCompletedFlight(_authorityEnsureFlights, pk);
                if (_authorityEnsureFlights.TryGetValue(pk, out Task<bool> active)
                    && !active.IsCompleted)
                    return active;
            }
            // No running flight exists, so a background flight is started to replace the one that
            // finished.
            return GetOrCreateEnsureFlight(pk, startedByUiWait: false, trigger: trigger);
        }


        /// <summary>
        /// 临时设置当前运行域的 productKey（进程级共享会污染其它产品），执行完毕后恢复。
        /// </summary>
        private static void WithProductKey(StorageKey pk, Action action)
        {
            // Holds the flight lock while the action runs, so product switches through these
            // helpers never overlap across threads. The actions must be short and synchronous, and
            // must not wait on work that needs this lock on another thread.
            lock (_authorityFlightLock)
            {
                StorageKey? prev = ProductContext.Value;
                try
                {
                    ProductContext.Value = pk;
                    action();
                }
                finally
                {
                    ProductContext.Value = prev;
                }
            }
        }

        private static T WithProductKey<T>(StorageKey pk, Func<T> action)
        {
            lock (_authorityFlightLock)
            {
                StorageKey? prev = ProductContext.Value;
                try
                {
                    ProductContext.Value = pk;
                    return action();
                }
                finally
                {
                    ProductContext.Value = prev;
                }
            }
        }

        private static Task<bool> GetOrCreateEnsureFlight(
            StorageKey pk,
            bool startedByUiWait,
            string trigger)
        {
            lock (_authorityFlightLock)
            {
                // A finished task is pruned first, so every call either joins a running refill or
                // starts a new one.
                PruneCompletedFlight(_authorityEnsureFlights, pk);
                // Single-Flight：同一 product 只允许一个权限刷新任务，避免重复拉权限
                if (_authorityEnsureFlights.TryGetValue(pk, out Task<bool> existing)
                    && !existing.IsCompleted)
                {
                    BumpRefillCounter(pk, c => c.FlightReuse++);
                    LogAuthorityRefill(pk, "Flight", trigger, startedByUiWait ? "UiWait" : "Bg", "Reuse",
                        detail: "singleFlight");
                    return existing;
                }

                // The core task starts inside the lock, so its synchronous part runs before the
                // task is stored. If it finishes synchronously, its own prune finds nothing, and
                // the finished task stays in the map until the next lookup prunes it.
                Task<bool> task = EnsureLocalAuthorityCoreAsync(pk, trigger);
                _authorityEnsureFlights[pk] = task;
                BumpRefillCounter(pk, c => c.FlightStart++);
                LogAuthorityRefill(pk, "Flight", trigger, startedByUiWait ? "UiWait" : "Bg", "Start",
                    detail: "singleFlight");
                return task;
            }
        }

        private static Task<bool> GetOrCreateExpireFlight(StorageKey pk, string trigger)
        {
            lock (_authorityFlightLock)
            {
                PruneCompletedFlight(_authorityExpireFlights, pk);
                if (_authorityExpireFlights.TryGetValue(pk, out Task<bool> existing)
                    && !existing.IsCompleted)
                {
                    BumpRefillCounter(pk, c => c.FlightReuse++);
                    LogAuthorityRefill(pk, "ExpireFlight", trigger, null, "Reuse", detail: "singleFlight");
                    return existing;
                }

                // The expiry flight follows the same pattern as the ensure flight but calls
                // RefreshExpireAuthorityCoreAsync and records into its own map.
                Task<bool> task = RefreshExpireAuthorityCoreAsync(pk, trigger);
                _authorityExpireFlights[pk] = task;
                BumpRefillCounter(pk, c => c.FlightStart++);
                LogAuthorityRefill(pk, "ExpireFlight", trigger, null, "Start", detail: "singleFlight");
                return task;
            }
        }

        /// <summary>
        /// Removes only a finished task, so an unfinished flight for the product stays shared.
        /// </summary>
        private static void PruneCompletedFlight(Dictionary<StorageKey, Task<bool>> flights, StorageKey pk)
        {
            if (flights.TryGetValue(pk, out Task<bool> task) && task.IsCompleted)
                flights.Remove(pk);
        }

        private static bool TryWaitFlightOnUi(Task task, int timeoutMs)
        {
            if (task == null)
                return false;
            // Success means the task ran to completion. Faulted and cancelled tasks count as
            // failures, and the task's own boolean result is not examined here.
            if (task.IsCompleted)
                return task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion;

            Stopwatch sw = Stopwatch.StartNew();
            // Polls until the time limit and then checks once more. A 500 ms limit can overrun by
            // up to one 20 ms sleep plus the time spent pumping messages.
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (task.IsCompleted)
                    return task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion;
                try
                {
                    // Pumping messages keeps the window responsive during the wait, and also lets
                    // other UI handlers run re-entrantly. An exception thrown from the pump is
                    // logged and the wait continues.
                    System.Windows.Forms.Application.DoEvents();
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("[EnsureAuthority] DoEvents 异常：" + ex.Message);
                }
                Thread.Sleep(AuthorityWaitPollIntervalMs);
            }
            return task.IsCompleted && task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion;
        }

        private static async Task<bool> EnsureLocalAuthorityCoreAsync(StorageKey pk,
            string trigger)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // A shared account for this product refreshes through the bridge, using the user
                // id stored for pk.
                if (DesktopAccountBridge.UseSharedAccountFor(pk))
                {
                    int userId = SecureStorage.LoadSession(pk).UserId;
                    return await DesktopAccountBridge.RefreshPermissionsAsync(pk, userId)
                        .ConfigureAwait(false);
                }
                // The token is read from the process-wide Token slot, not from pk's session. The
                // fetch below accepts it only if pk's stored session holds the same access token.
                Token token = SecureStorage.Load<Token>(StorageKey.Token);
                if (token == null || string.IsNullOrEmpty(token.AccessToken))
                {
                    BumpRefillCounter(pk, c => c.FlightFail++);
                    LogAuthorityRefill(pk, "Flight", trigger, null, "SkipNoToken", sw.ElapsedMilliseconds);
                    return false;
                }

                string productCode = pk.ToString().ToLower();
                // Background-style triggers turn on the failure cooldown, so repeated background
                // refills against a failing server wait 30 s between attempts.
                bool silentRec = IsBackgroundSilentAuthorityRefill(trigger);
                if (!await FetchAndSavePermissionsAsync(
                    token.AccessToken, productCode, AuthorityRefillLogPrefix, pk, silentRec).ConfigureAwait(false))
                {
                    BumpRefillCounter(pk, c => c.FlightFail++);
                    LogAuthorityRefill(pk, "Flight", trigger, null, "FetchFailed",
                        sw.ElapsedMilliseconds, UserSession.GetPermissionDiagnostics(null));
                    return false;
                }

                // The flight reports success only if the authority reloaded for pk passes
                // IsLocalAuthorityValid, not merely because a fetch was saved.
                bool valid = WithProductKey(pk, () =>
                {
                    UserSession.ReLoad();
                    return IsLocalAuthorityValid(UserSession.CurrentAuthority);
                });
                if (valid)
                    BumpRefillCounter(pk, c => c.FlightOk++);
                else
                    BumpRefillCounter(pk, c => c.FlightFail++);
                LogAuthorityRefill(pk, "Flight", trigger, null,
                    valid ? "Ok" : "InvalidAfterSave",
                    sw.ElapsedMilliseconds,
                    WithProductKey(pk, () => UserSession.GetPermissionDiagnostics(null)));
                return valid;
            }
            catch (Exception ex)
            {
                BumpRefillCounter(pk, c => c.FlightFail++);
                LogAuthorityRefill(pk, "Flight", trigger, null, "Exception",
                    sw.ElapsedMilliseconds, ex.Message);
                LogAuthorityRefillError(pk, $"[AuthorityRefill][{pk}] Flight 核心异常 trigger={trigger}", ex);
                return false;
            }
            finally
            {
                // Runs when the task completes. Once the flight has been stored, this prune
                // removes it at that point.
                lock (_authorityFlightLock)
                {
                    PruneCompletedFlight(_authorityEnsureFlights, pk);
                }
            }
        }

        private static async Task<bool> RefreshExpireAuthorityCoreAsync(StorageKey pk, string trigger)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // Uses the global shared-account check and the current user's id instead of the
                // product-specific variants used by the ensure flight.
                if (DesktopAccountBridge.UseSharedAccount)
                {
                    return await DesktopAccountBridge.RefreshPermissionsAsync(
                        pk, UserSession.CurrentUser?.Id ?? 0).ConfigureAwait(false);
                }
                Token token = SecureStorage.Load<Token>(StorageKey.Token);
                if (token == null || string.IsNullOrEmpty(token.AccessToken))
                {
                    BumpRefillCounter(pk, c => c.FlightFail++);
                    LogAuthorityRefill(pk, "ExpireFlight", trigger, null, "SkipNoToken", sw.ElapsedMilliseconds);
                    return false;
                }

                string productCode = pk.ToString().ToLower();
                // Expiry fetches never use the failure cooldown, so each expiry flight contacts
                // the server.
                if (!await FetchAndSavePermissionsAsync(token.AccessToken, productCode, "ExpireGetPermissions", pk).ConfigureAwait(false))
                {
                    BumpRefillCounter(pk, c => c.FlightFail++);
                    LogAuthorityRefill(pk, "ExpireFlight", trigger, null, "FetchFailed",
                        sw.ElapsedMilliseconds, WithProductKey(pk, () => UserSession.GetPermissionDiagnostics(null)));
                    return false;
                }

                // Success here means the fetch was saved. The caller then judges the reloaded
                // ExpireTime itself.
                WithProductKey(pk, () => UserSession.ReLoad());
                BumpRefillCounter(pk, c => c.FlightOk++);
                LogAuthorityRefill(pk, "ExpireFlight", trigger, null, "Ok", sw.ElapsedMilliseconds);
                return true;
            }
            catch (Exception ex)
            {
                BumpRefillCounter(pk, c => c.FlightFail++);
                LogAuthorityRefill(pk, "ExpireFlight", trigger, null, "Exception",
                    sw.ElapsedMilliseconds, ex.Message);
                LogAuthorityRefillError(pk, $"[AuthorityRefill][{pk}] ExpireFlight 核心异常 trigger={trigger}", ex);
                return false;
            }
            finally
            {
                lock (_authorityFlightLock)
                {
                    PruneCompletedFlight(_authorityExpireFlights, pk);
                }
            }
        }

        /// <summary>
        /// A usable authority needs a non-empty group code and group name, and then must be
        /// lifetime, ordinary, or carry at least one permission entry. A group with no entries that
        /// is neither lifetime nor ordinary is treated as missing.
        /// </summary>
        private static bool IsLocalAuthorityValid(MiravikAuthority auth)
        {
            return auth != null
                && !string.IsNullOrEmpty(auth.GroupCode)
                && !string.IsNullOrEmpty(auth.GroupName)
                && (UserSession.IsLifetimeAuthority(auth)
                    || UserSession.IsOrdinaryAuthority(auth)
                    || (auth.Authoritys != null && auth.Authoritys.Count > 0));
        }

        private static async Task<bool> FetchAndSavePermissionsAsync(
            string accessToken,
            string productCode,
            string logPrefix,
            StorageKey saveKey,
            bool useFailureCooldown = false)
        {
            // The shared-account check runs before the cooldown and session checks, so bridge
            // refreshes are never limited by the cooldown.
            if (DesktopAccountBridge.UseSharedAccount)
            {
                return await DesktopAccountBridge.RefreshPermissionsAsync(
                    saveKey, UserSession.CurrentUser?.Id ?? 0).ConfigureAwait(false);
            }
            StorageKey pk = saveKey;
            bool refillDiag = string.Equals(logPrefix, AuthorityRefillLogPrefix, StringComparison.Ordinal);
            // The cooldown key is built even when the cooldown is off, because the success path
            // below clears it either way.
            string cooldownKey = BuildPermissionFetchCooldownKey(pk, productCode, accessToken);
            bool useCooldown = useFailureCooldown;
            if (useCooldown && IsPermissionFetchInCooldown(cooldownKey, pk, logPrefix))
                return false;

            StoredSession requestSession = SecureStorage.LoadSession(saveKey);
            UserInfo requestUser = requestSession.User;
            Token requestToken = requestSession.Token;
            // The fetch is refused if the session for saveKey no longer holds this exact access
            // token, lacks a positive user id or a valid identity, or is a native session whose
            // subject differs from the user id.
            if (requestUser == null || requestUser.Id <= 0 || requestToken == null
                || !string.Equals(requestToken.AccessToken, accessToken, StringComparison.Ordinal)
                || !NativeSessionPolicy.HasValidIdentity(requestToken)
                || (NativeSessionPolicy.IsNative(requestToken)
                    && !string.Equals(requestToken.OidcSubject,
                        requestUser.Id.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)))
            {
                return false;
            }

            using (MembershipChangeSignal membershipSignal =
                TokenChangedNotifier.OpenMembershipSignal(requestUser.Id))
            {
                // The version is read before the request and passed to the save, together with the
                // open signal, so the save is bound to the membership state seen at request time.
                long membershipVersion = membershipSignal.ReadVersion();
                MiravikAuthority auth;
                try
                {
                    auth = await AuthApi
                        .GetAndStorePermissionsAsyncWithError(accessToken, productCode)
                        .ConfigureAwait(false);
                }
                catch
                {
                    // A throwing fetch starts the cooldown when it is enabled and then rethrows,
                    // so callers still see the original exception.
                    if (useCooldown) MarkPermissionFetchFailure(cooldownKey);
                    throw;
                }

                if (!IsLocalAuthorityValid(auth))
                {
                    if (useCooldown) MarkPermissionFetchFailure(cooldownKey);
                    // Refill-flight fetches log only in diagnostic mode. All other log prefixes
                    // always log.
                    if (!refillDiag || IsAuthorityRefillDiagEnabled())
                    {
                        LogHelper.Warn(string.Format(
                            "[{0}][{1}] 拉取权限无效 product={2} GroupCode={3} GroupName={4} Authoritys.Count={5}",
                            logPrefix,
                            pk,
                            productCode,
                            auth?.GroupCode ?? "(null)",
                            auth?.GroupName ?? "(null)",
                            auth?.Authoritys == null ? -1 : auth.Authoritys.Count));
                    }
                    return false;
                }

                // A false result from the save means nothing new is cached. It does not start a
                // cooldown, so the next background refill may try again at once.
                if (!SecureStorageSQLite.TrySaveMembershipAuthority(
                    saveKey, requestUser.Id, requestToken, auth, null, membershipSignal, membershipVersion))
                {
                    if (!refillDiag || IsAuthorityRefillDiagEnabled())
                    {
                        LogHelper.Warn(string.Format(
                            "[{0}][{1}] 权限保存未完成或会话/会员版本已变化 product={2}",
                            logPrefix, pk, productCode));
                    }
                    return false;
                }
                // Success removes any cooldown for this key even if the cooldown was off for this
                // call.
                ClearPermissionFetchFailure(cooldownKey);
                AuthorityDiagnostics.LogAfterFetchAndSave(saveKey, productCode, auth, logPrefix);
                return true;
            }
        }

        private static async Task<bool> FetchAndSavePermissionsAsync(
            string accessToken,
            string productCode,
            string logPrefix)
        {
            return await FetchAndSavePermissionsAsync(
                accessToken, productCode, logPrefix, CurrentProductKey).ConfigureAwait(false);
        }

        #endregion

        public static void StopTokenRefreshMonitor()
        {
            // Cancels the local source if one exists and stops every coordinator refresh.
            _refreshTokenCts?.Cancel();
            TokenRefreshCoordinator.StopAll();
        }

        public static void StartTokenRefreshMonitor()
        {
            LogHelper.Info("StartTokenRefreshMonitor已废弃，请使用TokenRefreshCoordinator.Start()");
        }
    }
}
