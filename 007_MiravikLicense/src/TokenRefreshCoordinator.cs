/*
 * Keeps a stored login token alive in the background and refreshes it shortly before it expires,
 * sharing that work between several products and processes that use one SQLite database. Start and
 * the Stop variants share one background thread across products, and they count products in a set
 * guarded by LifecycleLock. MonitorLoop sleeps until five minutes before expiry and then calls
 * TryRefreshTokenWithLockAsync. That method claims the newest tokens row through its locked_by and
 * lock_time columns, refreshes the token, writes it back only while it still holds that claim, and
 * then releases the row. RefreshMembershipTokenAsync uses the same row lock for on-demand
 * refreshes. Two stop-version counters let refreshes already in flight see that a stop happened
 * and discard their result.
 */
using Miravik.Common;
using Miravik.Model;
using Miravik.SQLite;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using SQLiteConnection = System.Data.SQLite.SQLiteConnection;
using SQLiteCommand = System.Data.SQLite.SQLiteCommand;
using System.Threading;
using System.Threading.Tasks;

namespace Miravik.License
{

    /// <summary>
    /// 给插件使用的wpf 特殊方法 登录状态维持
    /// </summary>
    public static class TokenRefreshCoordinator
    {
        /// <summary>
        /// 生命周期锁：启动、停止、取消令牌的读写都必须在 lock (LifecycleLock) 内进行，
        /// 防止停止信号与启动信号发生竞争
        /// </summary>
        private static readonly object LifecycleLock = new object();

        /// <summary>
        /// Products that have called Start and not yet stopped. Because it is a set, starting the
        /// same product twice and stopping it once removes it entirely. A non-forced stop only ends
        /// the thread once this set is empty.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<StorageKey> _activeProducts =
            new System.Collections.Generic.HashSet<StorageKey>();

        /// <summary>
        /// Read once and used inside lock-owner strings, together with the product code and a new
        /// GUID, so each refresh attempt writes a distinct locked_by value.
        /// </summary>
        private static readonly int CurrentProcessId = Process.GetCurrentProcess().Id;

        // 数据库路径 - 使用共享路径，与控制台插件保持一致
        private static readonly string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Miravik", "Storage");
        /// <summary>
        /// Every lock, token-row and validation-time query in this class targets this one file
        /// under common application data, so all processes on the machine coordinate through the
        /// same rows.
        /// </summary>
        private static readonly string dbPath = Path.Combine(basePath, "miravik.miravik");

        /// <summary>
        /// Replaced together with _refreshThread under LifecycleLock. A non-null source with a live
        /// thread means the loop is running and Start only registers the product.
        /// </summary>
        private static CancellationTokenSource _cts;
        private static Thread _refreshThread;

        // Token验证防抖间隔
        private static readonly TimeSpan ValidationDebounceInterval = TimeSpan.FromSeconds(30);

        // 锁超时时间（1分钟）
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Incremented by every stop that actually tears down the loop. Refresh paths take a
        /// snapshot before their network call and return null if the value changed in the meantime.
        /// </summary>
        private static long _membershipStopVersion;
        /// <summary>
        /// Incremented only when the stop is not a host release. RotateNativeTokenAsync refuses to
        /// save a rotated token once this changes, so a plain Stop discards in-flight results while
        /// ReleaseHost still lets them be saved.
        /// </summary>
        private static long _identityStopVersion;
        /// <summary>
        /// Number of native rotations between the start of their network request and their finally
        /// block. ReleaseHost waits, up to its time budget, for this to reach zero, and each
        /// decrement pulses LifecycleLock.
        /// </summary>
        private static int _pendingNativeRotations;

        /// <summary>
        /// Uses the product key from License.CurrentProductKey.
        /// </summary>
        public static void Start()
        {
            Start(License.CurrentProductKey);
        }

        /// <summary>
        /// 启动当前进程/应用域的 Token 监听线程（多插件复用）。
        /// 仅保证一个线程服务本进程/应用域；跨进程使用同一数据库串行化。
        /// </summary>
        public static void Start(StorageKey product)
        {
            StorageKey pk = product;
            lock (LifecycleLock)
            {
                // The product is added before the liveness check, so a second product joining a
                // running thread is still counted and a later Stop from the first product does not
                // end the thread.
                _activeProducts.Add(pk);
                // 如果线程已在运行，复用即可
                if (_cts != null && _refreshThread != null && _refreshThread.IsAlive)
                {
                    if (AiDiagnostics.IsTestMode()) LogHelper.Debug("TokenRefreshCoordinator 已运行，activeProducts=" +
                        _activeProducts.Count + "。" + pk.ToString());
                    return;
                }

                // Reached when no live thread exists, for example after MonitorLoop ended with an
                // exception. The old source is disposed and the shared tracking fields are reset,
                // so the new loop starts from database or token expiry instead of stale values.
                _cts?.Dispose();

                _cts = new CancellationTokenSource();
                _expiresAtAfterRefresh = null;
                _lastRefreshFailureReason = null;
                _lastDebounceRemainingTime = null;

                // 捕获当前 cts 变量，确保启动后在锁外也不会遗漏第一个开始
                CancellationTokenSource localCts = _cts;

                // The async loop runs on a dedicated thread that blocks on its task until the loop
                // ends. That blocking call is what the Join in StopInternal waits for.
                _refreshThread = new Thread(() =>
                {
                    try
                    {
                        // Cancellation reaches this point as an OperationCanceledException from
                        // the ThrowIfCancellationRequested calls and is ignored. Any other
                        // exception ends the thread after one debug line, and the next Start
                        // creates a fresh thread.
                        MonitorLoop(localCts.Token).GetAwaiter().GetResult();
                    }
                    catch (System.OperationCanceledException)
                    {
                        // 优雅关闭：不记日志
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Debug($"MonitorLoop 异常退出: {ex.Message}。{pk}");
                    }
                });
                // A background thread does not keep the process alive on exit.
                _refreshThread.IsBackground = true;
                _refreshThread.Start();
            }
        }

        /// <summary>
        /// 停止当前进程/应用域的 Token 监听线程及多产品复用的刷新调度器。
        /// 未关闭时有自动刷新功能的都会关闭
        /// </summary>
        public static void Stop()
        {
            // Uses the product key from License.CurrentProductKey and follows the same reference
            // counting as Stop(product).
            Stop(License.CurrentProductKey);
        }

        /// <summary>
        /// Removes the product and tears the loop down only if no other product remains registered.
        /// </summary>
        public static void Stop(StorageKey product)
        {
            StopInternal(false, product);
        }

        /// <summary>
        /// Same reference counting as Stop, but it keeps _identityStopVersion unchanged and waits
        /// for pending native rotations before joining the thread.
        /// </summary>
        public static void ReleaseHost(StorageKey product)
        {
            StopInternal(false, product, true);
        }

        /// <summary>
        /// force skips the product set, so the loop stops even while other products are still
        /// registered.
        /// </summary>
        public static void StopAll()
        {
            StopInternal(true, License.CurrentProductKey);
        }

        /// <summary>force 用于跨产品关闭共享进程，正常宿主关闭使用 product 的引用计数。</summary>
        private static void StopInternal(bool force, StorageKey product, bool closingHost = false)
        {
            StorageKey pk = product;
            // A single stopwatch gives a shared five-second budget. For example, if waiting for
            // rotations takes 3200 ms, the thread Join that follows gets 1800 ms.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            CancellationTokenSource cts;
            Thread thread;
            lock (LifecycleLock)
            {
                if (!force)
                {
                    // On a non-forced stop the early return leaves the thread, the source and both
                    // version counters untouched.
                    _activeProducts.Remove(pk);
                    if (_activeProducts.Count > 0)
                    {
                        LogHelper.Debug("TokenRefreshCoordinator 仍有宿主引用，暂不停止 activeProducts=" +
                            _activeProducts.Count + "。" + pk.ToString());
                        return;
                    }
                }
                // The counters change in the same critical section as the cancel, so any refresh
                // that later takes LifecycleLock sees both the new version and the cancelled
                // token.
                _membershipStopVersion++;
                if (!closingHost) _identityStopVersion++;
                _activeProducts.Clear();
                cts = _cts;
                thread = _refreshThread;
                // Cancelling inside the lock makes the loop's lock-guarded
                // ThrowIfCancellationRequested checks fail before it can store a tracked expiry
                // after the stop.
                cts?.Cancel();
                _cts = null;
                _refreshThread = null;
                // Monitor.Wait releases LifecycleLock while waiting, which lets a rotation's
                // finally block take it, decrement the counter and PulseAll. After each wake the
                // remaining budget is recomputed, and the wait ends when it reaches zero.
                while (closingHost && _pendingNativeRotations > 0)
                {
                    int remaining = 5000 - (int)sw.ElapsedMilliseconds;
                    if (remaining <= 0) break;
                    System.Threading.Monitor.Wait(LifecycleLock, remaining);
                }
            }
            // The Join runs outside LifecycleLock because the loop thread takes that lock itself.
            // Joining while holding it could keep the thread blocked until the timeout.
            if (thread != null)
            {
                try
                {
                    // Math.Max clamps an exhausted budget to 0, so Join then only checks whether
                    // the thread has already finished.
                    if (!thread.Join((int)Math.Max(0, 5000 - sw.ElapsedMilliseconds)))
                        LogHelper.Debug("刷新线程 5 秒内未结束。" + pk.ToString());
                }
                catch (Exception ex) { LogHelper.Debug($"等待刷新线程结束时异常: {ex.Message}。{pk}"); }
            }
            // The captured source is disposed only after the Join attempt.
            cts?.Dispose();
        }

        /// <summary>
        /// Each pass reloads the token, backs off while no usable identity or refresh token exists,
        /// picks an expiry, and sleeps until five minutes before it. It then attempts a refresh and
        /// branches on the result. The loop ends on cancellation, either by a break or by an
        /// OperationCanceledException that the thread wrapper swallows.
        /// </summary>
        private static async System.Threading.Tasks.Task MonitorLoop(System.Threading.CancellationToken ct)
        {
            // Counts consecutive passes without a refreshable token and drives the backoff below.
            // A successful load resets it.
            int nullRetry = 0;

            if (AiDiagnostics.IsTestMode())
            {
                LogHelper.Info("MonitorLoop-" + License.CurrentProductKey.ToString() + "（首次立即检测，不再延迟 60 秒）");
            }

            // 循环主体：每次迭代重新读取 token 和计算 remainingTime，
            // 刷新成功后不 return，继续循环以监听下一个 token 的过期时间。
            while (!ct.IsCancellationRequested)
            {
                var token = SecureStorage.Load<Token>(StorageKey.Token);
                // An absolutely expired session invalidates the matching native identity first.
                // HasValidIdentity below then decides whether the loop can continue.
                if (NativeSessionPolicy.IsAbsoluteSessionExpired(token))
                    UserSession.InvalidateMatchingNativeIdentity(token);
                if (!NativeSessionPolicy.HasValidIdentity(token) || token.RefreshToken == null)
                {
                    // RefreshToken 为空时无法刷新，读取时使用指数退避降低日志频率
                    int delaySecs = (int)Math.Min(30, Math.Pow(2, nullRetry));
                    nullRetry++;
                    // Cancelling during a delay breaks out of the loop instead of throwing.
                    try { await Task.Delay(TimeSpan.FromSeconds(delaySecs), ct); }
                    catch (TaskCanceledException) { break; }
                    continue;
                }
                nullRetry = 0;

                // 首次启动（expiresAt == null）用数据库中的 token 初始化；
                // 刷新失败后继续用 expiresAt 追踪旧时间，不从数据库重新读取
                DateTime? pendingExpiresAt;
                // The tracked expiry is read and cleared in one step under the lock, so a value
                // left by a refresh is used for exactly one pass.
                lock (LifecycleLock)
                {
                    ct.ThrowIfCancellationRequested();
                    pendingExpiresAt = _expiresAtAfterRefresh;
                    _expiresAtAfterRefresh = null;
                }
                DateTime expiresAt;
                if (pendingExpiresAt.HasValue)
                {
                    expiresAt = pendingExpiresAt.Value;
                }
                else
                {
                    // The newest database row is preferred while its expiry is still in the
                    // future, because another process may have refreshed it. A failed query (null
                    // state), an empty table or a past expiry falls back to the loaded token's
                    // ExpiresAt.
                    var dbTokenState = GetTokenLockState(GetDatabasePassword());
                    if (dbTokenState != null && dbTokenState.HasRecord && dbTokenState.ExpiresAt > DateTime.Now)
                    {
                        expiresAt = dbTokenState.ExpiresAt;
                    }
                    else
                    {
                        expiresAt = token.ExpiresAt;
                    }
                }
                
                // 计算提前5分钟刷新的睡眠时间
                TimeSpan preRefresh = TimeSpan.FromMinutes(5);
                // For example, with expiry at 10:30 and the time now 10:00, the loop sleeps 25
                // minutes. With expiry at 10:03 the result is negative, so the branch below sleeps
                // 30 seconds, or 60 seconds if the token has already expired.
                TimeSpan remainingTime = expiresAt - preRefresh - DateTime.Now;
                
                // 如果计算出来睡眠时间为负（说明还没到过期时间但小于5分钟），修正睡眠时间
                if (remainingTime < TimeSpan.Zero)
                {
                    TimeSpan trueRemain = expiresAt - DateTime.Now;
                    if (trueRemain.TotalMinutes > 0)
                    {
                        remainingTime = TimeSpan.FromSeconds(30);
                    }
                    else
                    {
                        remainingTime = TimeSpan.FromSeconds(60);
                    }
                }

                if (AiDiagnostics.IsTestMode())
                {
                    if (remainingTime.TotalMinutes >= 1)
                        LogHelper.Info($"将睡眠 {remainingTime.TotalMinutes:F1} 分钟后再检测 Token。{License.CurrentProductKey.ToString()}");
                    else
                        LogHelper.Info($"将睡眠 {remainingTime.TotalSeconds:F0} 秒后再检测 Token。{License.CurrentProductKey.ToString()}");
                }

                try { await Task.Delay(remainingTime, ct); }
                catch (TaskCanceledException) { break; }

                // 重新加载最新 token（可能被其他插件刷新过）
                var latestToken = SecureStorage.Load<Token>(StorageKey.Token);
                // A missing token skips the refresh and returns to the top of the loop, where the
                // backoff path handles it.
                if (latestToken == null)
                {
                    LogHelper.Warn("token 为空，继续等待后续登录。" + License.CurrentProductKey.ToString());
                    continue;
                }

                // True also covers cases where no refresh was needed: expiry more than 10 minutes
                // away, a skipped or passed validation, or the database showing another process
                // already refreshed.
                bool success = await TryRefreshTokenWithLockAsync(latestToken, ct);

                ct.ThrowIfCancellationRequested();

                // Failure is split three ways: the token was deleted, it has already expired, or
                // it is still valid but was not refreshed.
                if (!success)
                {
                    // 刷新失败：区分两种场景
                    var checkToken = SecureStorage.Load<Token>(StorageKey.Token);
                    // A deleted token just ends this pass. The next pass then waits in the backoff
                    // path until a login stores a token again.
                    if (checkToken == null)
                    {
                        LogHelper.Warn("Token 已被删除，继续等待后续登录。" + License.CurrentProductKey.ToString());
                    }
                    else if (DateTime.Now > checkToken.ExpiresAt)
                    {
                        // Token 已过期且刷新失败：30秒后重新读取 token 再重试一次
                        LogHelper.Warn("Token 已过期但刷新失败，等待30秒后重试。" + License.CurrentProductKey.ToString());
                        // An expired token gets one more refresh attempt after 30 seconds, using
                        // whatever token is stored at that moment.
                        try { await Task.Delay(TimeSpan.FromSeconds(30), ct); }
                        catch (TaskCanceledException) { break; }

                        // 30秒后再次尝试刷新
                        var retryToken = SecureStorage.Load<Token>(StorageKey.Token);
                        if (retryToken != null)
                        {
                            bool retrySuccess = await TryRefreshTokenWithLockAsync(retryToken, ct);

                            ct.ThrowIfCancellationRequested();
                            if (!retrySuccess)
                            {
                                // Relogin only starts if, under the lock, the stored token is
                                // still expired and identical in both access and refresh token to
                                // the one just retried. Any change, such as another process
                                // refreshing it or logging out, just continues the loop. Leaving
                                // the lock through continue releases it.
                                lock (LifecycleLock)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    var currentToken = SecureStorage.Load<Token>(StorageKey.Token);
                                    if (currentToken == null || !currentToken.IsExpired ||
                                        !string.Equals(currentToken.AccessToken, retryToken.AccessToken, StringComparison.Ordinal) ||
                                        !string.Equals(currentToken.RefreshToken, retryToken.RefreshToken, StringComparison.Ordinal))
                                        continue;
                                    LogHelper.Warn("Token 刷新重试失败，开始重新登录流程..." + License.CurrentProductKey.ToString());
                                    License.Relogin(MiravikInfo.Version);
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            // The token vanished during the 30-second wait, so the pass ends
                            // without a relogin.
                            LogHelper.Warn("Token 已被删除，继续等待后续登录。" + License.CurrentProductKey.ToString());
                            continue;
                        }
                    }
                    else
                    {
                        // Token 未过期但刷新失败：如果是因为其他产品持锁，需要等待其他产品刷新完成后重新读取
                        string reason = string.IsNullOrEmpty(_lastRefreshFailureReason) ? "未知" : _lastRefreshFailureReason;
                        // The reason comes from _lastRefreshFailureReason. The lock-related texts
                        // set by TryRefreshTokenWithLockAsync all contain both markers that
                        // IsOtherProductLockFailure checks, while "更新时锁已被抢占" does not.
                        if (IsOtherProductLockFailure(reason))
                        {
                            // 等待其他产品的刷新完成（最多等 2 秒）
                            var refreshedToken = await WaitForOtherProductRefreshAsync(latestToken, ct);
                            ct.ThrowIfCancellationRequested();
                            if (refreshedToken != null)
                            {
                                lock (LifecycleLock)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    // The next pass sleeps against the other product's new expiry
                                    // instead of rereading the database.
                                    _expiresAtAfterRefresh = refreshedToken.ExpiresAt;
                                }
                                // 跳过本次 30 秒重试，使用下一轮主循环
                                if (AiDiagnostics.IsTestMode()) LogHelper.Debug($"其他产品已刷新 Token，本产品跳过30秒重试。新过期时间: {refreshedToken.ExpiresAt:yyyy-MM-dd HH:mm:ss}。{License.CurrentProductKey.ToString()}");
                                continue;
                            }
                        }

                        // 刷新失败：固定 30 秒重试（不 return，继续外层循环监听 token 过期）
                        if (AiDiagnostics.IsTestMode()) LogHelper.Debug("本次未刷新成功，30秒后重试。原因：" + reason + "。" + License.CurrentProductKey.ToString());
                        // Reached for non-lock failures, or when the other product did not finish
                        // within the two seconds.
                        try { await Task.Delay(TimeSpan.FromSeconds(30), ct); }
                        catch (TaskCanceledException) { break; }
                    }
                }
                else
                {
                    // 刷新成功：如果防抖窗口使验证被跳过，按返回的剩余时间等待，避免高频回环
                    var remainingDebounce = GetLastDebounceRemainingTime();
                    // After a debounced skip, the loop waits out the remaining debounce window and
                    // never less than one second. For example, 12.5 s remaining waits 12.5 s, and
                    // 0.3 s remaining waits 1 s.
                    if (remainingDebounce.HasValue && remainingDebounce.Value > TimeSpan.Zero)
                    {
                        try { await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(1000, remainingDebounce.Value.TotalMilliseconds)), ct); }
                        catch (TaskCanceledException) { break; }
                    }
                }

                // 继续下一轮循环：重新读取 token，计算新的剩余时间
            }
        }

        /// <summary>
        /// Returns a usable token for this product and user: the current one if it can be reused,
        /// otherwise one rotated under the shared row lock. It returns null when the session
        /// identity no longer matches, a stop happens, the rotation fails, or 35 seconds pass
        /// without getting the lock. No cancellation token is involved, so only the stop versions
        /// can abort it.
        /// </summary>
        internal static async Task<Token?> RefreshMembershipTokenAsync(
            StorageKey product, int userId, Token expected, bool force = false)
        {
            // Only native tokens with a valid identity and a positive user id are handled here.
            if (userId <= 0 || !NativeSessionPolicy.IsNative(expected) ||
                !NativeSessionPolicy.HasValidIdentity(expected))
                return null;
            long stopVersion;
            // Snapshot compared on every retry and passed into the rotation, so a stop at any
            // point turns the result into null.
            lock (LifecycleLock) stopVersion = _membershipStopVersion;
            string owner = product.ToString().ToLowerInvariant() +
                ":" + CurrentProcessId + ":" + Guid.NewGuid().ToString("N");
            var wait = System.Diagnostics.Stopwatch.StartNew();
            while (wait.Elapsed < TimeSpan.FromSeconds(35))
            {
                // Checked before each database read, so a stop during the 250 ms polling also ends
                // the wait.
                lock (LifecycleLock) { if (stopVersion != _membershipStopVersion) return null; }
                var session = SecureStorage.LoadSession(product);
                if (!CanRefreshMembershipSession(session, userId, expected))
                    return null;
                var current = session.Token!;
                // The reuse check runs before trying for the lock, so a token already rotated by
                // someone else is returned without contending.
                if (CanReuseMembershipToken(current, expected, force))
                    return current;
                if (!TryAcquireTokenRefreshLock(owner))
                {
                    // Another owner holds a fresh lock, so the method polls every 250 ms until the
                    // 35-second window runs out.
                    await Task.Delay(250).ConfigureAwait(false);
                    continue;
                }
                Token? rotated;
                try
                {
                    // The session is reloaded after the lock is won, because the previous holder
                    // may have rotated the token between the first check and the claim.
                    session = SecureStorage.LoadSession(product);
                    if (!CanRefreshMembershipSession(session, userId, expected))
                        return null;
                    current = session.Token!;
                    if (CanReuseMembershipToken(current, expected, force))
                        return current;
                    // The row lock is released in the finally block whether the rotation succeeds,
                    // returns null or throws.
                    rotated = await RotateNativeTokenAsync(current, owner, stopVersion, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                finally { ReleaseTokenRefreshLock(owner); }
                // Returns after one rotation attempt even when the rotation gave null. Only lock
                // contention loops.
                return rotated;
            }
            return null;
        }

        /// <summary>
        /// The refresh request is started and the pending count raised inside the lock. A stop
        /// therefore either comes first and is caught by the version check, or sees the pending
        /// rotation and can wait for it. A response is saved only if _identityStopVersion is
        /// unchanged and TrySaveNativeToken accepts it against the previous token and owner. A
        /// membership stop after the save still turns the result into null.
        /// </summary>
        private static async Task<Token?> RotateNativeTokenAsync(
            Token before, string owner, long stopVersion, CancellationToken ct)
        {
            Task<Token?> refresh;
            long identityVersion;
            lock (LifecycleLock)
            {
                if (ct.IsCancellationRequested || stopVersion != _membershipStopVersion) return null;
                identityVersion = _identityStopVersion;
                // The refresh task is obtained under the lock but awaited outside it, so
                // LifecycleLock is not held across the network call.
                refresh = AuthApi.RefreshAsync(before);
                _pendingNativeRotations++;
            }
            try
            {
                var response = await refresh.ConfigureAwait(false);
                lock (LifecycleLock)
                {
                    // A null response, an identity stop, or a save rejected by TrySaveNativeToken
                    // all discard the rotated token.
                    if (response == null || identityVersion != _identityStopVersion ||
                        !SecureStorageSQLite.TrySaveNativeToken(response, before, owner, out _))
                        return null;
                    // At this point the token is already saved. Only the return value is withheld
                    // if the loop was cancelled or a membership stop happened.
                    if (ct.IsCancellationRequested || stopVersion != _membershipStopVersion) return null;
                    UserSession.ReLoadToken();
                    return response;
                }
            }
            finally
            {
                // PulseAll wakes a StopInternal waiting in ReleaseHost so it can re-check the
                // pending count.
                lock (LifecycleLock)
                {
                    _pendingNativeRotations--;
                    System.Threading.Monitor.PulseAll(LifecycleLock);
                }
            }
        }

        /// <summary>
        /// Every condition must hold: same user id, a valid native identity, the same issuer, a
        /// subject equal to the user id in invariant-culture text and to the expected subject, the
        /// same RememberSession flag, and an allowed expiry change. For example, user id 42
        /// requires OidcSubject "42".
        /// </summary>
        private static bool CanRefreshMembershipSession(StoredSession session, int userId, Token expected)
        {
            var t = session.Token;
            return session.UserId == userId
                && NativeSessionPolicy.HasValidIdentity(t)
                && NativeSessionPolicy.IsNative(t)
                && string.Equals(t.OidcIssuer, expected.OidcIssuer, StringComparison.Ordinal)
                && string.Equals(t.OidcSubject, userId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                && string.Equals(t.OidcSubject, expected.OidcSubject, StringComparison.Ordinal)
                && t.RememberSession == expected.RememberSession
                && NativeSessionPolicy.AllowsExpiryChange(expected, t);
        }

        /// <summary>
        /// An expired token is never reused. Without force, any unexpired token is reused. With
        /// force, it is reused only if it already differs from the caller's expected token, which
        /// means someone else rotated it.
        /// </summary>
        private static bool CanReuseMembershipToken(Token current, Token expected, bool force)
        {
            return !current.IsExpired &&
                (!force ||
                 !string.Equals(current.AccessToken, expected.AccessToken, StringComparison.Ordinal) ||
                 !string.Equals(current.RefreshToken, expected.RefreshToken, StringComparison.Ordinal));
        }

        /// <summary>抢锁刷新；成功后本地缓存数据库当前产品的绝对过期时间。</summary>
        private static async Task<bool> TryRefreshTokenWithLockAsync(Token token, CancellationToken ct)
        {
            // True means the token needs no further action right now. False means the caller
            // should retry or escalate, and some of the false paths record a reason in
            // _lastRefreshFailureReason.
            ct.ThrowIfCancellationRequested();
            long stopVersion;
            // Snapshot handed to RotateNativeTokenAsync so a stop during the refresh discards the
            // native result.
            lock (LifecycleLock) stopVersion = _membershipStopVersion;
            if (NativeSessionPolicy.IsAbsoluteSessionExpired(token))
            {
                UserSession.InvalidateMatchingNativeIdentity(token);
                return false;
            }
            if (!NativeSessionPolicy.HasValidIdentity(token))
                return false;
            StorageKey pk = License.CurrentProductKey;
            string productCode = pk.ToString().ToLower();
            // A new owner string per call, in the form product:pid:GUID, so the release and the
            // guarded update only ever match this attempt's claim.
            string lockOwner = productCode + ":" + CurrentProcessId + ":" + Guid.NewGuid().ToString("N");

            try
            {
                // 检查是否已有其他调用正在刷新（状态为1表示正在刷新）
                if (IsTokenRefreshLocked(productCode))
                {
                    // Non-atomic pre-check: a lock younger than LockTimeout held by anyone, or an
                    // unreadable lock state, skips this attempt. The recorded reason lets
                    // MonitorLoop wait for the other holder.
                    LogHelper.Debug("其他产品正在刷新，本产品跳过。" + productCode);
                    _lastRefreshFailureReason = "其他产品持锁中";
                   
                    return false;
                }

                // 如果 token 未过期，先检查在线是否正常
                if (!token.IsExpired)
                {
                    // Remaining time decides the path: more than 10 minutes returns true
                    // untouched, 5 to 10 minutes validates online under a debounce, and 5 minutes
                    // or less goes straight to refreshing.
                    TimeSpan timeUntilExpiry = token.ExpiresAt - DateTime.Now;
                    // 如果过期时间还很远（比如超过10分钟），无需刷新
                    if (timeUntilExpiry.TotalMinutes > 10)
                    {
                        LogHelper.Debug($"Token距离过期还有 {timeUntilExpiry.TotalMinutes:F1} 分钟，无需刷新。{productCode}");
                        return true;
                    }
                    // 5-10 分钟：短期防抖跳过高频验证
                    else if (timeUntilExpiry.TotalMinutes > 5)
                    {
                        // Within this band GetValidationDebounceInterval always returns 60
                        // seconds.
                        TimeSpan dynamicDebounce = GetValidationDebounceInterval(timeUntilExpiry);
                        // A recent validation, stored in the database and so shared across
                        // processes, skips the online check. The remaining window is kept for
                        // MonitorLoop's wait after success.
                        if (ShouldSkipValidationDueToDebounce(timeUntilExpiry, dynamicDebounce))
                        {
                            var remaining = GetLastDebounceRemainingTime();
                            if (remaining.HasValue)
                                LogHelper.Debug($"{pk}-Token验证跳过（防抖：{remaining.Value.TotalSeconds:F1}秒后可用，剩余{timeUntilExpiry.TotalMinutes:F1}分钟）。{productCode}");
                            else
                                LogHelper.Debug($"{pk}-Token验证跳过（防抖：{dynamicDebounce.TotalSeconds}秒内已验证，剩余{timeUntilExpiry.TotalMinutes:F1}分钟）。{productCode}");
                            return true;
                        }

                        // 在线获取实时授权：能取得授权即说明 token 仍然有效
                        try
                        {
                            // Validation only goes ahead for a session with a positive user id
                            // whose stored access token is the one being checked. Otherwise it
                            // returns false without setting a new reason.
                            var validationSession = SecureStorage.LoadSession(pk);
                            if (validationSession.UserId <= 0 ||
                                !string.Equals(validationSession.Token?.AccessToken, token.AccessToken,
                                    StringComparison.Ordinal))
                                return false;
                            // The membership signal's version is read before the permissions
                            // request and passed to the save together with the signal.
                            using var signal =
                                TokenChangedNotifier.OpenMembershipSignal(validationSession.UserId);
                            long version = signal.ReadVersion();
                            var authority = await AuthApi.GetAndStorePermissionsAsyncWithError(
                                token.AccessToken, productCode);

                            ct.ThrowIfCancellationRequested();
                            // A null authority falls through to the refresh flow below, just as an
                            // invalid-token error does.
                            if (authority != null)
                            {
                                // Token 仍然有效，用实时授权覆盖本地缓存，避免吊销后仍显示旧权限。
                                lock (LifecycleLock)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    // A rejected save returns false. The debounce timestamp is
                                    // then not updated, so the next pass validates again.
                                    if (!SecureStorageSQLite.TrySaveMembershipAuthority(
                                        pk, validationSession.UserId, validationSession.Token,
                                        authority, null, signal, version))
                                        return false;
                                    UpdateValidationTimestamp();
                                    LogHelper.Debug($"{pk}-Token未过期且有效（剩余 {timeUntilExpiry.TotalMinutes:F1} 分钟），无需刷新。{productCode}");
                                }
                                return true;
                            }
                            // 未取得授权，进入刷新流程
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                        catch (Exception ex)
                        {
                            // Only error messages containing "无效" or "invalid" (case-sensitive)
                            // continue to a refresh. Other errors, such as network failures,
                            // return false and leave the retry to the loop's 30-second path.
                            ct.ThrowIfCancellationRequested();
                            // Token 失效时进入刷新流程；其他错误（网络问题等）暂不刷新，下一个周期再检查
                            if (ex.Message.Contains("Token 无效") || ex.Message.Contains("无效") || ex.Message.Contains("invalid"))
                            {
                                LogHelper.Info($"Token已失效，需要刷新。{productCode}");
                            }
                            else
                            {
                                LogHelper.Warn($"验证Token时出错：{ex.Message}，暂不刷新。{productCode}");
                                return false;  // 暂时返回false，下一个周期再检查
                            }
                        }
                    }
                    else
                    {
                        // Token 剩余 0-5 分钟（正常预刷新窗口）：跳过预检查，直接进入刷新流程
                        // 即使 token 仍有效，也要提前刷新，确保用户始终在线，不因 token 过期而注销
                        LogHelper.Info($"Token剩余时间 {timeUntilExpiry.TotalMinutes:F1} 分钟，主动刷新。{productCode}");
                    }
                }

                // Checked again after the validation awaits, before the lock is claimed.
                ct.ThrowIfCancellationRequested();

                // 尝试获取刷新权限（原子操作）- 抢锁资格
                if (!TryAcquireTokenRefreshLock(lockOwner))
                {
                    // This is the atomic claim. Losing it despite the pre-check means another
                    // caller won in between, and the reason text again routes MonitorLoop into its
                    // wait.
                    LogHelper.Debug($"其他产品已抢到刷新锁，本产品跳过。{productCode}");
                    _lastRefreshFailureReason = "其他产品已抢到刷新锁";
                   
                    return false;
                }

                try
                {
                    ct.ThrowIfCancellationRequested();

                    // 获取锁后，重新读取 token，判断是否应该刷新
                    var latestToken = SecureStorage.Load<Token>(StorageKey.Token);
                    // The token is reloaded after the claim because another plugin may have
                    // cleared or replaced it while the lock was being acquired.
                    if (latestToken == null)
                    {
                        LogHelper.Warn($"token 为空（可能由其他插件注销）。{productCode}");
                       
                        return false;
                    }

                    // 比较本次刷新 token 是否已被其他进程刷新，避免重复刷新：
                    // 1. 如果 refreshToken 与刷新前一致，说明还没被刷新
                    // 2. 如果已经被刷新（refreshToken 不一致），则跳过本次刷新，避免无限循环
                    if (latestToken.RefreshToken != token.RefreshToken)
                    {
                        // A different refresh token means another process already refreshed it.
                        // This returns false, so MonitorLoop takes its not-expired retry path.
                        LogHelper.Info($"token 已被其他插件刷新，跳过本次刷新。{productCode}");
                        return false;
                    }

                    // 用数据库的 token 状态检查，确保获取锁时的判断基于最新数据
                    // 注意：上面已经通过 refreshToken 判断过，这里是二次确认
                    var currentTokenState = GetTokenLockState(GetDatabasePassword());
                    // If the newest row already expires more than 5 minutes from now, it counts as
                    // refreshed. For example, a row expiring at 11:00 with the time now 10:50
                    // leaves 10 minutes, so the method tracks 11:00 and returns true.
                    if (currentTokenState != null && currentTokenState.HasRecord)
                    {
                        double remaining = (currentTokenState.ExpiresAt - DateTime.Now).TotalMinutes;
                        if (remaining > 5)
                        {
                            LogHelper.Debug($"获取锁后从数据库检测到 token 已被其他进程刷新（剩余 {remaining:F1} 分钟），跳过本次刷新。{productCode}");
                           
                            // 将已刷新的过期时间追踪到 expiresAt
                            lock (LifecycleLock)
                            {
                                ct.ThrowIfCancellationRequested();
                                _expiresAtAfterRefresh = currentTokenState.ExpiresAt;
                            }
                            return true;
                        }
                    }

                    ct.ThrowIfCancellationRequested();
                    // Native tokens are rotated and saved through RotateNativeTokenAsync instead
                    // of the encrypted row update below.
                    if (NativeSessionPolicy.IsNative(token))
                    {
                        var rotated = await RotateNativeTokenAsync(token, lockOwner, stopVersion, ct)
                            .ConfigureAwait(false);
                        if (rotated == null) return false;
                        lock (LifecycleLock)
                        {
                            ct.ThrowIfCancellationRequested();
                            _expiresAtAfterRefresh = rotated.ExpiresAt;
                        }
                        return true;
                    }
                    // Non-native tokens are refreshed here and written with
                    // UpdateTokenWithLockCheck.
                    var refreshed = await AuthApi.RefreshAsync(token);

                    ct.ThrowIfCancellationRequested();
                    if (refreshed != null)
                    {
                        // 刷新后检查锁是否还是自己的，防止持锁超时被抢占后误写入
                        // 这样可以防止:
                        // 1. 持有者A慢，被其他进程抢占
                        // 2. 抢占者读到旧数据，刷新成功
                        // 3. A 刷新完成，但此时锁已被抢占，不能更新
                        var (currentLockedBy, _) = GetCurrentLockInfo();
                        // An unreadable lock state gives a null owner, which also fails this
                        // comparison.
                        if (!string.Equals(currentLockedBy, lockOwner, StringComparison.Ordinal))
                        {
                            LogHelper.Debug($"刷新后锁已被其他产品持有，本产品放弃更新。{productCode}");
                            _lastRefreshFailureReason = "刷新后锁被其他产品持有";
                           
                            return false;
                        }

                        // 更新阶段再校验一次锁，使用带锁条件的原子 SQL 更新，确保只有一个进程能成功更新
                        lock (LifecycleLock)
                        {
                            ct.ThrowIfCancellationRequested();
                            // The guarded write, the session reload and the tracked expiry happen
                            // together under LifecycleLock, so a concurrent stop cannot interleave
                            // between them.
                            if (!UpdateTokenWithLockCheck(refreshed, lockOwner))
                            {
                                LogHelper.Debug($"更新Token时锁已被抢占，放弃。{productCode}");
                                _lastRefreshFailureReason = "更新时锁已被抢占";
                                return false;
                            }
                           
                            UserSession.ReLoadToken();
                            _expiresAtAfterRefresh = refreshed.ExpiresAt;
                        }

                        return true;
                    }
                    else
                    {
                        LogHelper.Error($"刷新接口返回空。{productCode}");
                       
                        _lastRefreshFailureReason = "刷新接口返回空";
                        
                        return false;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // A cancellation propagates, while any other exception becomes false with its
                    // message stored as the reason. The finally block below releases this
                    // attempt's lock in every case.
                    ct.ThrowIfCancellationRequested();
                    LogHelper.Error($"Token 刷新异常: {ex.Message}。{productCode}");
                    
                    _lastRefreshFailureReason = $"异常: {ex.Message}";
                    return false;
                }
                finally
                {
                    // 释放刷新权限（原子操作）
                    ReleaseTokenRefreshLock(lockOwner);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception outerEx)
            {
                // Catches failures outside the locked section, such as in the pre-check or
                // validation code, and turns them into false without setting a reason.
                ct.ThrowIfCancellationRequested();
                LogHelper.Error($"TryRefreshTokenWithLockAsync 异常: {outerEx.Message}。{pk}");
                return false;
            }
        }

        /// <summary>
        /// 判断刷新失败原因是否是因为其他产品持有锁。
        /// 当失败原因同时包含 "其他产品" 和 "锁" 时返回 true。
        /// </summary>
        private static bool IsOtherProductLockFailure(string? reason)
        {
            // Requires both markers. For example, "其他产品持锁中" matches, while "更新时锁已被抢占" does not.
            if (string.IsNullOrEmpty(reason)) return false;
            return reason.IndexOf("其他产品", StringComparison.OrdinalIgnoreCase) >= 0
                   && reason.IndexOf("锁", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// 等待其他产品刷新完成，最多等待 2 秒。
        /// 通过检测 token 是否被刷新（过期时间增加或令牌变化），
        /// 判断其他产品是否已完成刷新。
        /// </summary>
        private static async Task<Token?> WaitForOtherProductRefreshAsync(Token beforeRefresh, CancellationToken ct)
        {
            // 最多等待 20 次，每次 100ms
            for (int i = 0; i < 20; i++)
            {
                // 20 polls 100 ms apart make about two seconds. A cancellation throws out of
                // Task.Delay instead of returning null.
                ct.ThrowIfCancellationRequested();
                var currentToken = SecureStorage.Load<Token>(StorageKey.Token);
                if (WasTokenRefreshedByOtherProduct(beforeRefresh, currentToken))
                {
                    return currentToken;
                }
                await Task.Delay(100, ct);
            }
            return null;
        }

        private static bool WasTokenRefreshedByOtherProduct(Token? beforeRefresh, Token? currentToken)
        {
            // The stored token must expire more than 5 minutes from now. Then any of these counts
            // as a refresh: expiry moved more than 30 seconds later, or either token string
            // changed. For example, an old expiry of 10:04 and a new expiry of 11:00 with the time
            // now 10:00 counts as refreshed.
            if (currentToken == null || currentToken.ExpiresAt <= DateTime.Now.AddMinutes(5))
                return false;
            // Without a reference token, any stored token with enough remaining time counts as
            // refreshed.
            if (beforeRefresh == null) return true;

            return currentToken.ExpiresAt > beforeRefresh.ExpiresAt.AddSeconds(30)
                || !string.Equals(currentToken.AccessToken, beforeRefresh.AccessToken, StringComparison.Ordinal)
                || !string.Equals(currentToken.RefreshToken, beforeRefresh.RefreshToken, StringComparison.Ordinal);
        }

        /// <summary>编辑器用户态下使用 SecureStorageSQLite 的统一密钥</summary>
        private static string GetDatabasePassword()
        {
            // All direct connections in this class use this password, so they open the same
            // encrypted database as SecureStorageSQLite.
            return SecureStorageSQLite.GetDatabasePassword();
        }

        /// <summary>
        /// Token刷新锁诊断结构
        /// </summary>
        private class TokenLockState
        {
            /// <summary>
            /// HasRecord is false when the tokens table has no rows. A query failure gives no state
            /// object at all (null). LockAge is in seconds and RemainingMinutes in minutes, both
            /// measured against local time.
            /// </summary>
            public bool HasRecord { get; set; }
            public string? LockedBy { get; set; }
            public DateTime? LockTime { get; set; }
            public double? LockAge { get; set; }
            public DateTime ExpiresAt { get; set; }
            public double RemainingMinutes { get; set; }
        }

        /// <summary>
        /// 检查 Token 是否已被锁定（用于 TryRefreshTokenWithLockAsync 的非原子预检）
        /// 真正的获取锁通过 TryAcquireTokenRefreshLock 完成。
        /// </summary>
        private static bool IsTokenRefreshLocked(string currentProductCode)
        {
            // Reports locked only when the newest row has an owner and a lock time younger than
            // LockTimeout. An owner with no lock time is treated as unlocked here. A null state or
            // an exception is treated as locked.
            try
            {
                var tokenState = GetTokenLockState(GetDatabasePassword());
                if (tokenState == null) return true; // 查询异常时保守处理：认为已锁定

                if (tokenState.HasRecord && !string.IsNullOrEmpty(tokenState.LockedBy))
                {
                    if (tokenState.LockTime.HasValue)
                    {
                        var timeSinceLock = DateTime.Now - tokenState.LockTime.Value;
                        if (timeSinceLock < LockTimeout)
                        {
                            return true; // 锁未过期
                        }
                    }
                }
                return false; // 未锁定
            }
            catch (Exception ex)
            {
                LogHelper.Error($"检查Token刷新锁失败：{ex.Message}。{currentProductCode}");
                return true;
            }
        }

        /// <summary>
        /// 原子获取Token刷新锁（仅在未锁定或锁已超时时成功）。
        /// </summary>
        private static bool TryAcquireTokenRefreshLock(string lockOwner)
        {
            try
            {
                // Both timestamps are local-time text in one fixed format and are compared with
                // datetime(). For example, at 10:00:30 a lock_time of 09:59:00 is at or before
                // 09:59:30, so it has timed out and can be claimed.
                string password = GetDatabasePassword();
                var now = DateTime.Now;
                string nowStr = now.ToString("yyyy-MM-dd HH:mm:ss");
                string expiredBefore = (now - LockTimeout).ToString("yyyy-MM-dd HH:mm:ss");

                // 最原子的方式：WHERE 条件内包含 未锁定 OR 锁超时，SQL 层保证原子性
                // 注意：SQLite 中 datetime('now') 返回 UTC 时间，而 lock_time 是本地时间，
                // 必须使用参数日期比较，否则时区偏差会导致锁永远不会过期。
                int rows = SqliteHelper.ExecuteNonQuery(dbPath, 
                    @"UPDATE tokens 
                      SET locked_by = @lockOwner, 
                          lock_time = @lockTime
                      WHERE Id = (SELECT Id FROM tokens ORDER BY Id DESC LIMIT 1)
                        AND (
                          locked_by IS NULL 
                          OR (lock_time IS NOT NULL AND datetime(lock_time) <= datetime(@expiredBefore))
                        )", password,
                    new SQLiteParameter("@lockOwner", lockOwner),
                    new SQLiteParameter("@lockTime", nowStr),
                    new SQLiteParameter("@expiredBefore", expiredBefore));

                // One affected row means this owner now holds the newest row's lock. An empty
                // table, a live lock or an exception gives false.
                if (rows > 0)
                {
                    LogHelper.Debug($"持有者{lockOwner}获取Token刷新锁成功");
                    return true;
                }
                else
                {
                    LogHelper.Debug($"未抢到刷新锁，其他调用可能正在刷新。{lockOwner}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取Token刷新锁失败：{ex.Message}。{lockOwner}");
                return false;
            }
        }

        /// <summary>
        /// 释放Token刷新锁：仅当锁的持有者是自己时置为 NULL。
        /// </summary>
        private static void ReleaseTokenRefreshLock(string lockOwner)
        {
            // The owner condition means that a lock which timed out and was claimed by someone
            // else is not cleared by its previous holder. Failures are only logged.
            try
            {
                string password = GetDatabasePassword();
                SqliteHelper.ExecuteNonQuery(dbPath,
                    @"UPDATE tokens 
                      SET locked_by = NULL, 
                          lock_time = NULL
                      WHERE Id = (SELECT Id FROM tokens ORDER BY Id DESC LIMIT 1)
                        AND locked_by = @lockOwner", password,
                    new SQLiteParameter("@lockOwner", lockOwner));
                LogHelper.Debug($"持有者{lockOwner}释放Token刷新锁成功");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"释放Token刷新锁失败：{ex.Message}。{lockOwner}");
            }
        }

        /// <summary>
        /// 获取当前数据库中保存的锁所有者（写锁前的最后一次检查）
        /// </summary>
        private static (string? lockedBy, DateTime? lockTime) GetCurrentLockInfo()
        {
            // A failed state query gives (null, null), so an owner comparison against it never
            // matches.
            var state = GetTokenLockState(GetDatabasePassword());
            return (state?.LockedBy, state?.LockTime);
        }

        /// <summary>
        /// 带锁检查的Token更新：只有 LockedBy 确实是自己时才更新
        /// 实现完全原子的写锁检查并更新（SQL 层保证原子性）
        /// </summary>
        private static bool UpdateTokenWithLockCheck(Token newToken, string lockOwner)
        {
            // The new token is written only if the newest row is still locked by this owner. The
            // check and the write are one UPDATE. Zero affected rows or an exception give false.
            try
            {
                string password = GetDatabasePassword();

                // 序列化 Token 并加密
                var json = JsonConvert.SerializeObject(newToken);
                // The JSON is protected with DPAPI for the current Windows user, so only that user
                // account can unprotect the stored data.
                byte[] encrypted = System.Security.Cryptography.ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json),
                    null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);

                // 明确设置本地时间格式（与 SecureStorageSQLite 保持一致）
                string expiresAt = newToken.ExpiresAt.ToString("yyyy-MM-dd HH:mm:ss");
                // The local-time text format matches the one used for lock_time and the expiry
                // parsed in GetTokenLockState.
                string updateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // 原子更新：WHERE Id 最大 AND locked_by = lockOwner
                // 一步完成"查锁 + 写 token"，没有"先查后写"的竞态窗口
                int rows = SqliteHelper.ExecuteNonQuery(dbPath,
                    @"UPDATE tokens 
                      SET EncryptedData = @encryptedData,
                          ExpiresAt = @expiresAt,
                          UpdateTime = @updateTime
                      WHERE Id = (SELECT Id FROM tokens ORDER BY Id DESC LIMIT 1)
                        AND locked_by = @lockOwner", password,
                    new SQLiteParameter("@encryptedData", encrypted) { DbType = DbType.Binary },
                    new SQLiteParameter("@expiresAt", expiresAt),
                    new SQLiteParameter("@updateTime", updateTime),
                    new SQLiteParameter("@lockOwner", lockOwner));

                return rows > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"原子更新Token失败：{ex.Message}。{lockOwner}");
                return false;
            }
        }

        /// <summary>
        /// Opens its own connection and logs the state of the tokens table step by step. Each query
        /// has its own try block, so one failing query does not stop the later ones.
        /// </summary>
        private static void LogTokenLockDiagnostics(string productCode, string password)
        {
            try
            {
                string connString = string.IsNullOrEmpty(password)
                    ? $"Data Source={dbPath};Version=3;"
                    : $"Data Source={dbPath};Password={password};Version=3;";

                using var conn = new SQLiteConnection(connString);
                conn.Open();

                // 检查 tokens 表是否存在
                object? tableExists = null;
                try
                {
                    using var cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name='tokens'", conn);
                    tableExists = cmd.ExecuteScalar();
                }
                catch (Exception ex1) { LogHelper.Debug($"[诊断-{productCode}] 查询tokens表是否存在 异常: {ex1.GetType().Name}: {ex1.Message}"); }
                LogHelper.Debug($"[诊断-{productCode}] tokens表存在: {(tableExists != null ? "是" : "否")}, 结果值: {tableExists ?? "(null)"}");

                // If the tokens table is missing, the remaining queries would only fail, so
                // diagnostics stop here.
                if (tableExists == null) return;

                // 检查 tokens 表 count
                object? count = null;
                try
                {
                    using var cmd = new SQLiteCommand("SELECT COUNT(*) FROM tokens", conn);
                    count = cmd.ExecuteScalar();
                }
                catch (Exception ex2) { LogHelper.Debug($"[诊断-{productCode}] 查询tokens记录数 异常: {ex2.GetType().Name}: {ex2.Message}"); }
                LogHelper.Debug($"[诊断-{productCode}] tokens表记录数: {count ?? "(null)"}");

                // 查询第一条记录的 Id
                object? idVal = null;
                try
                {
                    using var cmd = new SQLiteCommand("SELECT Id FROM tokens ORDER BY Id ASC LIMIT 1", conn);
                    idVal = cmd.ExecuteScalar();
                }
                catch (Exception ex3) { LogHelper.Debug($"[诊断-{productCode}] 查询第一条Id 异常: {ex3.GetType().Name}: {ex3.Message}"); }
                // The lowest Id is logged next to the lock queries' highest-Id row, so the two
                // rows can be compared.
                LogHelper.Debug($"[诊断-{productCode}] tokens表第一条记录Id: {idVal ?? "(null)"} (当前锁查询使用 ORDER BY Id DESC LIMIT 1)");

                // 原始查询前几行（不读取加密数据）
                try
                {
                    // At most five rows are listed, and the encrypted payload column is not read.
                    using var cmd = new SQLiteCommand("SELECT Id, locked_by, lock_time, ExpiresAt FROM tokens LIMIT 5", conn);
                    using var reader = cmd.ExecuteReader();
                    int rowCount = 0;
                    while (reader.Read())
                    {
                        var id = reader.IsDBNull(0) ? "(null)" : reader.GetValue(0).ToString();
                        var lockedBy = reader.IsDBNull(1) ? "(null)" : reader.GetString(1);
                        var lockTime = reader.IsDBNull(2) ? "(null)" : reader.GetValue(2).ToString();
                        var expiresAt = reader.IsDBNull(3) ? "(null)" : reader.GetValue(3).ToString();
                        LogHelper.Debug($"[诊断-{productCode}] tokens第{rowCount + 1}行: Id={id}, locked_by={lockedBy}, lock_time={lockTime}, ExpiresAt={expiresAt}");
                        rowCount++;
                    }
                    LogHelper.Debug($"[诊断-{productCode}] tokens原始查询返回行数: {rowCount}");
                }
                catch (Exception ex4) { LogHelper.Debug($"[诊断-{productCode}] 原始查询tokens 异常: {ex4.GetType().Name}: {ex4.Message}"); }

                // 查询当前 token 行（与锁查询条件一致）
                try
                {
                    // Uses the same newest-row selection as the lock and update statements.
                    using var cmd = new SQLiteCommand("SELECT Id, locked_by, lock_time, ExpiresAt FROM tokens ORDER BY Id DESC LIMIT 1", conn);
                    using var reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        var id = reader.IsDBNull(0) ? "(null)" : reader.GetValue(0).ToString();
                        var lockedBy = reader.IsDBNull(1) ? "(null)" : reader.GetString(1);
                        var lockTime = reader.IsDBNull(2) ? "(null)" : reader.GetValue(2).ToString();
                        var expiresAt = reader.IsDBNull(3) ? "(null)" : reader.GetValue(3).ToString();
                        LogHelper.Debug($"[诊断-{productCode}] 当前token行 查到一行: Id={id}, locked_by={lockedBy}, lock_time={lockTime}, ExpiresAt={expiresAt}");
                    }
                    else
                    {
                        LogHelper.Debug($"[诊断-{productCode}] 当前token行 未查到任何行");
                    }
                }
                catch (Exception ex5) { LogHelper.Debug($"[诊断-{productCode}] 当前token行查询异常: {ex5.GetType().Name}: {ex5.Message}"); }
            }
            catch (Exception ex6)
            {
                LogHelper.Debug($"[诊断-{productCode}] 诊断过程异常: {ex6.GetType().Name}: {ex6.Message}");
            }
        }

        /// <summary>
        /// Callers read a null result differently. IsTokenRefreshLocked treats it as locked,
        /// MonitorLoop falls back to the token's expiry, the refresh path skips its database check,
        /// and GetCurrentLockInfo yields no owner.
        /// </summary>
        private static TokenLockState? GetTokenLockState(string password)
        {
            try
            {
                // A password is added only when it is non-empty.
                var sb = new SQLiteConnectionStringBuilder { DataSource = dbPath, Version = 3 };
                if (!string.IsNullOrEmpty(password))
                {
                    sb.Password = password;
                }
                using var connection = new SQLiteConnection(sb.ConnectionString);
                connection.Open();

                // 采用与 TryAcquireTokenRefreshLock/ReleaseTokenRefreshLock 相同的查询方式，
                // 保证 SELECT 读取的行与 UPDATE 作用的行一致。
                using var cmd = new SQLiteCommand(
                    "SELECT locked_by, lock_time, ExpiresAt FROM tokens ORDER BY Id DESC LIMIT 1",
                    connection);
                using var reader = cmd.ExecuteReader();

                // A readable but empty table gives HasRecord false instead of null.
                if (!reader.Read())
                {
                    return new TokenLockState { HasRecord = false };
                }

                string? lockedBy = reader.IsDBNull(0) ? null : reader.GetString(0);
                // lock_time may be NULL after a release, in which case LockTime and LockAge stay
                // null.
                DateTime? lockTime = reader.IsDBNull(1) ? null : reader.GetDateTime(1);
                DateTime expiresAt = reader.GetDateTime(2);

                return new TokenLockState
                {
                    HasRecord = true,
                    LockedBy = lockedBy,
                    LockTime = lockTime,
                    LockAge = lockTime.HasValue ? (DateTime.Now - lockTime.Value).TotalSeconds : null,
                    ExpiresAt = expiresAt,
                    RemainingMinutes = (expiresAt - DateTime.Now).TotalMinutes
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"查询Token锁状态失败：{ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 获取上次Token验证时间（从数据库加密存储读取）
        /// </summary>
        private static DateTime? GetLastValidationTime()
        {
            // Reads row Id 1 of token_validation_config. It returns null when the row is missing
            // or on any error, and a null makes the debounce check run validation.
            try
            {
                // 使用统一密钥，与 tokens 表保持一致
                string password = SecureStorageSQLite.GetDatabasePassword();

                string tableSql = "SELECT * FROM token_validation_config WHERE Id = 1";

                var result = SqliteHelper.SelectToSql<TokenValidationConfigEntity>(dbPath, tableSql, password);
                if (result != null && result.Count > 0)
                {
                    return result[0].LastValidationTime;
                }
                return null;
            }
            catch (Exception ex)
            {
                LogHelper.Debug($"读取Token验证时间失败：{ex.Message}。{License.CurrentProductKey.ToString()}");
                return null;
            }
        }

        /// <summary>
        /// 更新Token验证时间（加密存储到数据库）
        /// </summary>
        private static void UpdateLastValidationTime()
        {
            // INSERT OR REPLACE with a fixed Id of 1 keeps a single validation row shared by all
            // processes using the database. Failures are only logged.
            try
            {
                // 使用统一密钥，与 tokens 表保持一致
                string password = SecureStorageSQLite.GetDatabasePassword();

                // 使用显式格式（yyyy-MM-dd HH:mm:ss），确保参数绑定为 TEXT 类型
                DateTime now = DateTime.Now;
                // The same value goes into both columns.
                string formattedTime = now.ToString("yyyy-MM-dd HH:mm:ss");

                // 使用 INSERT OR REPLACE 确保记录存在
                string sql = @"INSERT OR REPLACE INTO token_validation_config (Id, LastValidationTime, UpdateTime)
                      VALUES (1, @LastValidationTime, @UpdateTime)";

                SqliteHelper.ExecuteNonQuery(dbPath, sql, password,
                    new SQLiteParameter("@LastValidationTime", formattedTime),
                    new SQLiteParameter("@UpdateTime", formattedTime)
                );
            }
            catch (Exception ex)
            {
                LogHelper.Debug($"更新Token验证时间失败：{ex.Message}。{License.CurrentProductKey.ToString()}");
            }
        }

        /// <summary>
        /// 根据Token剩余时间返回动态防抖间隔
        /// 剩余5-10分钟：60秒，剩余0-5分钟：30秒
        /// </summary>
        private static TimeSpan GetValidationDebounceInterval(TimeSpan timeUntilExpiry)
        {
            // For example, 7 minutes left gives 60 s and 3 minutes left gives 30 s. Anything above
            // 10 minutes or at or below zero gets the 30-second default.
            if (timeUntilExpiry.TotalMinutes > 5 && timeUntilExpiry.TotalMinutes <= 10)
            {
                return TimeSpan.FromSeconds(60);
            }
            else if (timeUntilExpiry.TotalMinutes > 0 && timeUntilExpiry.TotalMinutes <= 5)
            {
                return TimeSpan.FromSeconds(30);
            }
            return ValidationDebounceInterval;
        }

        /// <summary>
        /// 检查是否应该跳过Token验证（防抖）
        /// </summary>
        private static bool ShouldSkipValidationDueToDebounce(TimeSpan timeUntilExpiry, TimeSpan debounceInterval)
        {
            // Besides deciding, it stores the remaining debounce window for MonitorLoop. For
            // example, with a 60 s interval and the last validation 45 s ago, it skips and stores
            // 15 s. A missing time or an error clears that value and allows validation.
            try
            {
                DateTime? lastValidationTime = GetLastValidationTime();
                if (!lastValidationTime.HasValue)
                {
                    _lastDebounceRemainingTime = null;
                    return false; // 从未验证过，需要验证
                }

                TimeSpan timeSinceLastValidation = DateTime.Now - lastValidationTime.Value;
                if (timeSinceLastValidation < debounceInterval)
                {
                    _lastDebounceRemainingTime = debounceInterval - timeSinceLastValidation;
                    return true; // 在防抖间隔内，跳过验证
                }

                _lastDebounceRemainingTime = null;
                return false; // 已超过防抖间隔，需要验证
            }
            catch (Exception ex)
            {
                _lastDebounceRemainingTime = null;
                LogHelper.Debug($"读取Token验证时间失败：{ex.Message}，继续验证。{License.CurrentProductKey.ToString()}");
                return false; // 获取失败时继续验证
            }
        }

        /// <summary>
        /// 获取上次防抖跳过时的剩余防抖时间（供主循环计算动态等待）
        /// </summary>
        public static TimeSpan? GetLastDebounceRemainingTime()
        {
            // Returns the value left by the most recent ShouldSkipValidationDueToDebounce call, or
            // null after Start resets it.
            return _lastDebounceRemainingTime;
        }

        /// <summary>
        /// Written by ShouldSkipValidationDueToDebounce, read by MonitorLoop after a successful
        /// refresh, and cleared by Start.
        /// </summary>
        private static TimeSpan? _lastDebounceRemainingTime = null;

        /// <summary>
        /// 刷新后追踪的过期时间（用于刷新失败后不从数据库重新读取旧时间）
        /// </summary>
        private static DateTime? _expiresAtAfterRefresh = null;

        /// <summary>
        /// 最近一次刷新失败的原因（用于跨锁边界传递失败分类）
        /// </summary>
        private static string? _lastRefreshFailureReason = null;

        /// <summary>
        /// 更新Token验证时间戳（验证成功后调用）
        /// </summary>
        private static void UpdateValidationTimestamp()
        {
            // UpdateLastValidationTime already logs its own failures, so this catch only covers
            // anything thrown outside it.
            try
            {
                // 更新数据库中的验证时间
                UpdateLastValidationTime();
            }
            catch (Exception ex)
            {
                LogHelper.Debug($"更新Token验证时间戳失败：{ex.Message}。{License.CurrentProductKey.ToString()}");
            }
        }
    }
}
