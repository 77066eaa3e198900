/*
 * Shares token and membership changes across processes on one machine, and keeps a lock table in
 * the shared database so token refresh runs in one process at a time. TokenChangedNotifier holds
 * per-product callbacks. The first Start records a baseline session fingerprint and starts one
 * background thread that waits on a named manual-reset event. That thread reads the stored session
 * when the event fires or five seconds have passed, and runs callbacks only when the fingerprint
 * changes. It also binds a per-user membership signal whose changes trigger
 * License.RefreshMembershipAsync per product. TokenRefreshLockManager keeps per-process rows in
 * refresh_locks with a five-minute expiry.
 */
using Miravik.Common;
using Miravik.Model;
using Miravik.SQLite;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.License
{
    /// <summary>
    /// 同一登录身份跨进程 Token 变更事件，用于跨产品桩的全局通知。
    /// </summary>
    public static class TokenChangedNotifier
    {
        // 命名事件名称（保持简短避免 Windows 路径长度限制）
        private const string EventName = @"Miravik.Token.Changed.v1";
        /// <summary>
        /// Opened lazily by GetOrCreateEvent and disposed and nulled in StopThread, so a later wait
        /// thread reopens it.
        /// </summary>
        private static EventWaitHandle? _event;
        private static Thread? _waitThread;
        private static CancellationTokenSource? _cts;
        /// <summary>
        /// Set true in Start and false in StopThread; WaitLoop reads it on each iteration to decide
        /// when to leave.
        /// </summary>
        private static bool _running = false;
        private static readonly object _lock = new object();
        /// <summary>
        /// Live subscriptions, possibly several per product; order matters because WaitLoop reads
        /// the session of the first entry's product only.
        /// </summary>
        private static readonly List<Callback> _callbacks = new List<Callback>();
        /// <summary>
        /// In-flight membership refresh task per "userId:product" key; each entry is removed by the
        /// continuation that watches it, so one task is never watched twice.
        /// </summary>
        private static readonly Dictionary<string, Task<bool>> _membershipNotifications =
            new Dictionary<string, Task<bool>>();
        /// <summary>
        /// Rebound through Bind whenever the signalled user changes; TryBegin decides per product
        /// whether a startup-only refresh runs.
        /// </summary>
        private static readonly MembershipStartupGate _startupRefreshes = new MembershipStartupGate();
        /// <summary>
        /// Fingerprint of the session last seen; WaitLoop runs subscribers only when a newly built
        /// fingerprint differs from it.
        /// </summary>
        private static string _lastSessionFingerprint = string.Empty;

        /// <summary>
        /// Pairs a callback with the product context it must run in.
        /// </summary>
        private sealed class Callback
        {
            internal Action? Action;
            internal StorageKey Product;
        }

        /// <summary>
        /// Dispose is idempotent: Interlocked.Exchange lets only the first call, even among
        /// concurrent callers, run the unsubscribe action, and the delegate is dropped afterwards.
        /// </summary>
        private sealed class Subscription : IDisposable
        {
            private Action? _unsubscribe;
            private int _disposed;

            public Subscription(Action unsubscribe) => _unsubscribe = unsubscribe;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                try { _unsubscribe?.Invoke(); }
                finally { _unsubscribe = null; }
            }
        }

        /// <summary>
        /// Invariant formatting makes user 42 always give the suffix ".Membership.42", whatever the
        /// thread culture.
        /// </summary>
        private static string MembershipEventName(int userId) =>
            EventName + ".Membership." + userId.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Returns a new signal that the caller owns and must dispose.
        /// </summary>
        internal static MembershipChangeSignal OpenMembershipSignal(int userId) =>
            new MembershipChangeSignal(MembershipEventName(userId));

        /// <summary>会员写入：唤醒监听同一账户的全部产品桩。</summary>
        public static void NotifyMembershipChanged(int userId)
        {
            // An id of zero or less means no signed-in user, so nothing is published.
            if (userId <= 0) return;
            try
            {
                MembershipChangeSignal signal = new MembershipChangeSignal(MembershipEventName(userId));
                signal.Publish();
                // Disposal is deferred two seconds on a continuation, so the published signal
                // stays open for that window while this method returns at once.
                Task.Delay(2000).ContinueWith(_ => signal.Dispose());
            }
            catch (Exception ex)
            {
                // Only the exception type is logged; callers never see a broadcast failure.
                LogHelper.Warn("[MembershipSync] 广播失败：" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Rebinds WaitLoop's membership listener, whose state lives in WaitLoop's locals and is
        /// passed by ref. Example: user 7 signs out, so currentUserId is 0. The old signal is
        /// disposed, signal stays null, userId becomes 0 and the startup gate is rebound to 0. An
        /// unchanged id returns early and keeps the open signal.
        /// </summary>
        private static void BindMembershipEvent(
            ref MembershipChangeSignal? signal, ref int userId, int currentUserId)
        {
            if (currentUserId == userId) return;
            signal?.Dispose();
            signal = null;
            signal = currentUserId > 0 ? new MembershipChangeSignal(MembershipEventName(currentUserId)) : null;
            userId = currentUserId;
            _startupRefreshes.Bind(currentUserId);
        }

        /// <summary>
        /// Starts one refresh per distinct subscribed product. When the task yields true and
        /// ReloadMembershipSession succeeds, every callback of that product runs. With startupOnly,
        /// products the gate refuses for this user are skipped.
        /// </summary>
        private static void RefreshMembershipSubscribers(int userId, bool startupOnly = false)
        {
            if (userId <= 0) return;
            Callback[] callbacks;
            // Works on a snapshot so callbacks can subscribe or unsubscribe while refreshes are
            // being started.
            lock (_lock) callbacks = _callbacks.ToArray();
            var products = new HashSet<StorageKey>();
            foreach (Callback subscriber in callbacks)
            {
                // Callbacks that share a product trigger one refresh; the later lookup of affected
                // callbacks still reaches all of them.
                if (!products.Add(subscriber.Product)) continue;
                string key = userId + ":" + subscriber.Product;
                if (startupOnly && !_startupRefreshes.TryBegin(subscriber.Product, userId)) continue;
                Task<bool> refresh = License.RefreshMembershipAsync(subscriber.Product, userId);
                lock (_lock)
                {
                    // If RefreshMembershipAsync returned the very task already recorded for this
                    // key, a continuation already watches it, so skipping avoids a second round of
                    // callbacks for the same refresh.
                    if (_membershipNotifications.TryGetValue(key, out Task<bool> previous)
                        && ReferenceEquals(previous, refresh))
                        continue;
                    _membershipNotifications[key] = refresh;
                }
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // A false result or a failed session reload ends the work quietly, with no
                        // callbacks.
                        if (!await refresh.ConfigureAwait(false)
                            || !License.ReloadMembershipSession(subscriber.Product, userId))
                        {
                            return;
                        }
                        Callback[] affected;
                        lock (_lock)
                        {
                            // Re-read after the await, so subscriptions added or removed in the
                            // meantime are respected.
                            affected = _callbacks.FindAll(c => c.Product == subscriber.Product)
                                .ToArray();
                        }
                        // An exception from one callback skips the remaining callbacks of this
                        // product and is logged below.
                        foreach (Callback callback in affected)
                            InvokeSubscriber(callback);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn($"[MembershipSync][{subscriber.Product}] 刷新失败：" +
                            ex.GetType().Name);
                    }
                    finally
                    {
                        lock (_lock)
                        {
                            // Removes the entry only while it still holds this task, so a newer
                            // refresh registered under the same key is not evicted.
                            if (_membershipNotifications.TryGetValue(key, out Task<bool> current)
                                && ReferenceEquals(current, refresh))
                                _membershipNotifications.Remove(key);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Conditional("DEBUG") removes calls and their argument strings from non-DEBUG builds;
        /// DEBUG builds write only in test mode.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void DebugLog(string message)
        {
            if (AiDiagnostics.IsTestMode()) LogHelper.Debug(message);
        }

        /// <summary>通知其他进程 Token 已更新</summary>
        public static void NotifyTokenChanged()
        {
            // Pulses the machine-wide event: every process blocked in WaitAny wakes while it is
            // set. Any exception is logged and never thrown.
            try
            {
                DebugLog($"[TokenSync][{License.CurrentProductKey}] NotifyTokenChanged 调用");
                var evt = GetOrCreateEvent();
                if (evt == null)
                {
                    LogHelper.Warn($"[TokenSync][{License.CurrentProductKey}] NotifyTokenChanged 创建/打开事件失败，无法广播");
                    return;
                }

                // Set 触发所有等待中的 WaitOne，随后 Reset 恢复
                evt.Set();
                DebugLog($"[TokenSync][{License.CurrentProductKey}] NotifyTokenChanged Set 完成");

                // 延迟 Reset，给所有等待进程足够时间响应
                Task.Delay(300).ContinueWith(_ =>
                {
                    try
                    {
                        // Runs on a pool thread after 300 ms. A process that was not waiting
                        // during that window misses the pulse, but its five-second session check
                        // still sees the change.
                        evt.Reset();
                        DebugLog($"[TokenSync][{License.CurrentProductKey}] NotifyTokenChanged Reset 完成");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn($"[TokenSync][{License.CurrentProductKey}] NotifyTokenChanged Reset 异常: {ex.Message}");
                    }
                }, TaskContinuationOptions.None);
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"[TokenSync][{License.CurrentProductKey}] NotifyTokenChanged 异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 订阅全局 Token 变更通知（带全局线程生命周期管理）
        /// </summary>
        /// <param name="onSyncNeeded">Token 变更时的回调</param>
        /// <returns>返回可释放的对象，释放时取消订阅</returns>
        public static IDisposable? Start(Action onSyncNeeded)
        {
            // Subscribes under the ambient current product.
            return Start(License.CurrentProductKey, onSyncNeeded);
        }

        /// <summary>
        /// The first subscription while no thread runs reloads the token in the product's context
        /// and starts WaitLoop. Later subscriptions only join the list. Returns null only for a
        /// null callback.
        /// </summary>
        public static IDisposable? Start(
            StorageKey product, Action onSyncNeeded)
        {
            if (onSyncNeeded == null)
            {
                LogHelper.Warn($"[TokenSync][{License.CurrentProductKey}] Start 传入的 onSyncNeeded 为 null，未注册");
                return null;
            }

            lock (_lock)
            {
                // 加入订阅列表
                var callback = new Callback
                {
                    Action = onSyncNeeded,
                    Product = product
                };
                _callbacks.Add(callback);

                DebugLog($"[TokenSync][{License.CurrentProductKey}] Start 订阅，当前订阅总数 = {_callbacks.Count}，线程状态 = {(_running ? "已运行" : "未启动")}");

                // 如果线程未启动，则启动它
                if (!_running)
                {
                    // The baseline is taken before the thread starts, so an existing session does
                    // not fire callbacks on the first check.
                    License.RunInProductContext(product, () =>
                    {
                        UserSession.ReLoadToken();
                        _lastSessionFingerprint = ReadSessionFingerprint();
                    });

                    _running = true;
                    _cts = new CancellationTokenSource();
                    // A background thread does not keep the process alive on exit.
                    _waitThread = new Thread(WaitLoop) { IsBackground = true };
                    _waitThread.Start();
                    DebugLog($"[TokenSync][{License.CurrentProductKey}] 全局监听线程已启动");
                }

                // 返回可释放的订阅对象
                return new Subscription(() =>
                {
                    // Removing the last callback stops the listener; a later Start launches a
                    // fresh thread with a new baseline.
                    lock (_lock)
                    {
                        _callbacks.Remove(callback);
                        DebugLog($"[TokenSync][{License.CurrentProductKey}] Subscription 已取消订阅，剩余订阅 = {_callbacks.Count}");

                        // 没有订阅者时停止线程
                        if (_callbacks.Count == 0)
                        {
                            StopThread();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Opens or creates the named event, non-signalled and in manual-reset mode, and ignores
        /// whether it was newly created. The handle is cached in _event; on failure the error is
        /// logged and null is returned.
        /// </summary>
        private static EventWaitHandle? GetOrCreateEvent()
        {
            try
            {
                if (_event == null)
                {
                    _event = new EventWaitHandle(false, EventResetMode.ManualReset, EventName, out _);
                    DebugLog($"[TokenSync][{License.CurrentProductKey}] GetOrCreateEvent 已创建事件: {EventName}");
                }
                return _event;
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"[TokenSync][{License.CurrentProductKey}] GetOrCreateEvent 异常: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Clears _running and cancels first, so WaitAny returns through the cancellation handle.
        /// It then joins for up to five seconds; a timeout only logs a warning. Finally it disposes
        /// the token source and the event.
        /// </summary>
        private static void StopThread()
        {
            _running = false;
            _cts?.Cancel();

            if (_waitThread != null)
            {
                try
                {
                    if (!_waitThread.Join(TimeSpan.FromSeconds(5)))
                    {
                        LogHelper.Warn("TokenChangedNotifier 等待线程 5 秒内未结束");
                    }
                }
                catch (Exception ex) { LogHelper.Warn("TokenChangedNotifier 等待线程结束异常: " + ex.Message); }
                _waitThread = null;
            }

            _cts?.Dispose();
            _cts = null;

            try
            {
                _event?.Dispose();
                DebugLog($"[TokenSync][{License.CurrentProductKey}] StopThread 事件已释放");
            }
            catch { }

            _event = null;
            DebugLog($"[TokenSync][{License.CurrentProductKey}] 全局监听 StopThread 完成");
        }

        /// <summary>等待跨进程事件，任一事件触发将所有本地订阅回调都执行一次。</summary>
        private static void WaitLoop()
        {
            // One iteration per wake-up: token event, cancellation or the one-second timeout. The
            // stored session is read on a token event or once five seconds have passed since the
            // last read. The membership signal is checked on every iteration.
            var evt = GetOrCreateEvent();
            if (evt == null) return;

            var ct = _cts!.Token;
            DebugLog($"[TokenSync][{License.CurrentProductKey}] WaitLoop 开始，事件句柄已就绪");

            MembershipChangeSignal? membershipSignal = null;
            int membershipUserId = 0;
            var nextSessionCheck = DateTime.MinValue;
            try
            {
            while (!ct.IsCancellationRequested && _running)
            {
                try
                {
                    // WaitAny(tokenEvent, cancelHandle, timeout)：cancel 信号到达时立即返回
                    int index = WaitHandle.WaitAny(new WaitHandle[] { evt, ct.WaitHandle }, 1000);

                    // Index 1 means cancellation, so this check runs after every wake-up.
                    if (!_running || ct.IsCancellationRequested) return;

                    // Example: with no events, timeouts come once a second, but the session is
                    // read only when five seconds have passed. Token events at 2 s and 3 s each
                    // force a read.
                    if (index == 0 || DateTime.UtcNow >= nextSessionCheck)
                    {
                        StorageKey product;
                        lock (_lock)
                        {
                            if (_callbacks.Count == 0) return;
                            // Only the first subscriber's product is read; its fingerprint decides
                            // for all subscribers.
                            product = _callbacks[0].Product;
                        }

                        StoredSession session = null;
                        string fingerprint = null;
                        License.RunInProductContext(product, () =>
                        {
                            session = SecureStorage.LoadSession(product);
                            fingerprint = BuildSessionFingerprint(session.Token, session.User);
                        });
                        // A session without a valid identity maps to user 0, which unbinds the
                        // membership signal.
                        int signalUserId = string.IsNullOrEmpty(fingerprint) ? 0 : session.UserId;
                        BindMembershipEvent(ref membershipSignal, ref membershipUserId, signalUserId);
                        nextSessionCheck = DateTime.UtcNow.AddSeconds(5);

                        Callback[] callbackSnapshot = null;
                        lock (_lock)
                        {
                            // The compare and update happen together under the lock, so one change
                            // fires callbacks once. When nothing changed, the token is only
                            // reloaded in the first product's context.
                            if (!string.Equals(fingerprint, _lastSessionFingerprint, StringComparison.Ordinal))
                            {
                                _lastSessionFingerprint = fingerprint;
                                callbackSnapshot = _callbacks.ToArray();
                            }
                        }
                        if (callbackSnapshot != null)
                        {
                            foreach (Callback callback in callbackSnapshot)
                            {
                                try { InvokeSubscriber(callback); }
                                catch (Exception ex) { LogHelper.Warn("[TokenSync] UI通知失败：" + ex.GetType().Name); }
                            }
                        }
                        else
                        {
                            License.RunInProductContext(product, UserSession.ReLoadToken);
                        }
                        // Runs on every session read; the startup gate decides per product whether
                        // a refresh actually starts.
                        RefreshMembershipSubscribers(membershipUserId, startupOnly: true);
                    }

                    // A reported membership change triggers a full refresh for every subscribed
                    // product.
                    if (membershipSignal != null && membershipSignal.TryConsumeChange())
                        RefreshMembershipSubscribers(membershipUserId);
                    // The manual-reset event stays set for about 300 ms after a pulse. Pausing 350
                    // ms, or less if cancelled, lets the Reset happen, so one pulse is not handled
                    // again on every loop.
                    if (index == 0) ct.WaitHandle.WaitOne(350);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Pushes the next timed read five seconds out, so an error on the timed path
                    // is retried at the normal pace rather than every second.
                    nextSessionCheck = DateTime.UtcNow.AddSeconds(5);
                    LogHelper.Warn("[MembershipSync] 同步检查失败：" + ex.GetType().Name);
                }
            }
            }
            finally { membershipSignal?.Dispose(); }
        }

        /// <summary>
        /// Reloads identity in the subscriber's product context before calling its action.
        /// Exceptions reach the caller: WaitLoop catches each one, while a membership refresh stops
        /// at the first failure.
        /// </summary>
        private static void InvokeSubscriber(Callback callback) =>
            License.RunInProductContext(callback.Product, () =>
            {
                UserSession.ReLoadForIdentityChange();
                callback.Action();
            });

        /// <summary>
        /// Uses the ambient CurrentProductKey, which is why Start calls it inside
        /// RunInProductContext.
        /// </summary>
        private static string ReadSessionFingerprint()
        {
            StoredSession session = SecureStorage.LoadSession(License.CurrentProductKey);
            return BuildSessionFingerprint(session.Token, session.User);
        }

        /// <summary>
        /// Returns empty when the token lacks a valid identity, the user is missing or
        /// non-positive, or a native token's OidcSubject is not the user id as text. Shared desktop
        /// tokens give "id:group:generation", so a generation bump changes it. Otherwise it hashes
        /// the refresh token, or the access token when there is none, with SHA-256. Example: user
        /// 42 gives "42:" and 44 Base64 characters, never the raw token.
        /// </summary>
        private static string BuildSessionFingerprint(Token token, UserInfo user)
        {
            if (!NativeSessionPolicy.HasValidIdentity(token) || user == null || user.Id <= 0)
                return string.Empty;
            if (NativeSessionPolicy.IsNative(token)
                && !string.Equals(token.OidcSubject,
                    user.Id.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                return string.Empty;
            if (DesktopAccountBridge.IsShared(token))
            {
                return $"{user.Id}:{token.DesktopGroupId}:{token.DesktopGeneration}";
            }
            string proof = string.IsNullOrEmpty(token.RefreshToken) ? token.AccessToken : token.RefreshToken;
            using (var sha = SHA256.Create())
            {
                return (user?.Id ?? 0).ToString(CultureInfo.InvariantCulture) + ":" +
                    Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(proof)));
            }
        }
    }

    /// <summary>Token 刷新锁管理器（防止多进程并发刷新）</summary>
    public static class TokenRefreshLockManager
    {
        /// <summary>
        /// CommonApplicationData is machine-wide, so every user and process sees the same database
        /// file.
        /// </summary>
        private static readonly String basePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Miravik", "Storage");

        private static readonly String dbPath = Path.Combine(basePath, "miravik.miravik");

        /// <summary>检查是否有其他进程正在刷新 Token</summary>
        public static bool IsLocked(int currentProcessId = -1)
        {
            try
            {
                // The password is fetched on every call rather than cached.
                var password = SecureStorageSQLite.GetDatabasePassword();

                // 清理过期锁
                CleanExpiredLocks(password);

                // 查询锁（过期时间必须为 DateTime）
                var locks = SqliteHelper.SelectToSql<RefreshLockEntity>(
                    databasePath: dbPath,
                    sql: "SELECT * FROM refresh_locks WHERE ExpireTime > @Now",
                    password: password,
                    parameters: new Dictionary<string, object>
                    {
                        { "@Now", DateTime.Now }
                    }
                );

                if (locks != null && locks.Count > 0)
                {
                    // 如果指定了进程ID，检查是否是自己的锁
                    if (currentProcessId > 0)
                    {
                        return locks.Any(l => l.ProcessId != currentProcessId);
                    }
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Error("检查刷新锁失败：" + ex.Message);
                return true; // 出错时保守处理，认为已锁定
            }
        }

        /// <summary>尝试获取刷新锁</summary>
        public static bool TryAcquireLock(int processId, string productCode)
        {
            try
            {
                var password = SecureStorageSQLite.GetDatabasePassword();

                // 先检查是否已被锁定（且不是自己的锁）
                if (IsLocked(processId))
                {
                    LogHelper.Debug($"有其他进程正在刷新Token，进程{processId}无法获取锁，{License.productKey.ToString()}");

                    return false;
                }

                // 清理过期锁
                CleanExpiredLocks(password);

                // 再次检查锁
                if (IsLocked(processId))
                {
                    LogHelper.Debug($"清理过期锁后仍有其他进程的锁，进程{processId}无法获取锁，{License.productKey.ToString()}");

                    return false;
                }

                // 查询现有锁
                var existingLocks = SqliteHelper.SelectToSql<RefreshLockEntity>(
                    databasePath: dbPath,
                    sql: "SELECT * FROM refresh_locks WHERE ProcessId = @ProcessId",
                    password: password,
                    parameters: new Dictionary<string, object>
                    {
                        { "@ProcessId", processId }
                    }
                );

                // A process that renews keeps one row: its existing row is updated rather than a
                // duplicate inserted.
                if (existingLocks != null && existingLocks.Count > 0)
                {
                    // 更新现有锁
                    var lockEntity = existingLocks.First();
                    lockEntity.LockTime = DateTime.Now;
                    // Expiry is local time five minutes from now, matching the DateTime.Now
                    // comparisons. A holder that neither renews through UpdateLockStatus nor
                    // releases blocks others for at most that long.
                    lockEntity.ExpireTime = DateTime.Now.AddMinutes(5);
                    lockEntity.ProductCode = productCode;
                    lockEntity.Status = "Locked";

                    SqliteHelper.Update(dbPath, lockEntity, password);
                    LogHelper.Debug($"进程{processId}更新刷新锁成功，{License.productKey.ToString()}");
                }
                else
                {
                    // 创建新锁
                    var lockEntity = new RefreshLockEntity
                    {
                        ProcessId = processId,
                        ProductCode = productCode,
                        LockTime = DateTime.Now,
                        ExpireTime = DateTime.Now.AddMinutes(5),
                        Status = "Locked"
                    };

                    SqliteHelper.Insert(dbPath, lockEntity, password);
                    LogHelper.Debug($"进程{processId}创建刷新锁成功, {License.productKey.ToString()}");
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取刷新锁失败：" + ex.Message + "，" + License.productKey.ToString());
                return false;
            }
        }

        /// <summary>释放刷新锁</summary>
        public static void ReleaseLock(int processId)
        {
            try
            {
                var password = SecureStorageSQLite.GetDatabasePassword();

                SqliteHelper.ExecuteNonQuery(
                    databasePath: dbPath,
                    sql: "DELETE FROM refresh_locks WHERE ProcessId = @ProcessId",
                    password: password,
                    parameters: new System.Data.SQLite.SQLiteParameter("@ProcessId", processId)
                );
            }
            catch (Exception ex)
            {
                LogHelper.Error("释放刷新锁失败：" + ex.Message);
            }
        }

        /// <summary>更新锁状态</summary>
        public static void UpdateLockStatus(int processId, string status)
        {
            try
            {
                var password = SecureStorageSQLite.GetDatabasePassword();

                var locks = SqliteHelper.SelectToSql<RefreshLockEntity>(
                    databasePath: dbPath,
                    sql: "SELECT * FROM refresh_locks WHERE ProcessId = @ProcessId",
                    password: password,
                    parameters: new Dictionary<string, object>
                    {
                        { "@ProcessId", processId }
                    }
                );

                if (locks != null && locks.Count > 0)
                {
                    var lockEntity = locks.First();
                    lockEntity.Status = status;
                    lockEntity.ExpireTime = DateTime.Now.AddMinutes(5); // 刷新过期时间

                    SqliteHelper.Update(dbPath, lockEntity, password);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("更新锁状态失败：" + ex.Message);
            }
        }

        /// <summary>清理过期的刷新锁</summary>
        private static void CleanExpiredLocks(string password)
        {
            try
            {
                SqliteHelper.ExecuteNonQuery(
                    databasePath: dbPath,
                    sql: "DELETE FROM refresh_locks WHERE ExpireTime < @Now",
                    password: password,
                    parameters: new System.Data.SQLite.SQLiteParameter("@Now", DateTime.Now)
                );
            }
            catch (Exception ex)
            {
                LogHelper.Error("清理过期锁失败：" + ex.Message);
            }
        }

        /// <summary>初始化锁表（启动时调用）</summary>
        public static void InitializeLockTable(string password)
        {
            try
            {
                SqliteHelper.CreateTableIfNotExists<RefreshLockEntity>(dbPath, password);
            }
            catch (Exception ex)
            {
                LogHelper.Error("初始化锁表失败：" + ex.Message);
            }
        }
    }

    /// <summary>刷新锁实体</summary>
    [Miravik.SQLite.Table("refresh_locks")]
    public class RefreshLockEntity
    {
        [Miravik.SQLite.Key]
        public int Id { get; set; }
        public int ProcessId { get; set; }
        public string ProductCode { get; set; }
        public DateTime LockTime { get; set; }
        public DateTime ExpireTime { get; set; }
        public string Status { get; set; }
    }
}
