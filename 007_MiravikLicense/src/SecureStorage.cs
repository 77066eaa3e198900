/*
 * Holds the license session types and the local storage front end. Processes share a membership
 * version counter through a named memory-mapped file guarded by a named mutex. Storage calls all
 * pass through to the SQLite-backed class, and the table entities describe its rows. Token
 * deletion takes a global mutex and raises a global event, and every process's listener thread
 * reacts to that event by stopping its refresh tasks. A separate cache keeps one token in a file
 * encrypted with machine-scope DPAPI.
 */
using Miravik.Common;
using Miravik.SQLite;
using Newtonsoft.Json;
using System;
using System.Dynamic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Miravik.License
{
    public sealed class StoredSession
    {
        public UserInfo User { get; internal set; }
        public Token Token { get; internal set; }
        public MiravikAuthority Authority { get; internal set; }
        /// <summary>
        /// Returns 0 when the token is null, when a non-shared token has an empty access token, or
        /// when a shared token is not logged in on the desktop. Otherwise it returns User.Id, or 0
        /// when User is null.
        /// </summary>
        public int UserId =>
            Token == null
                || (!DesktopAccountBridge.IsShared(Token)
                && string.IsNullOrEmpty(Token.AccessToken))
                || (DesktopAccountBridge.IsShared(Token)
                && !Token.DesktopIsLoggedIn)
                    ? 0
                    : User?.Id ?? 0;
    }

    /// <summary>
    /// Processes that construct this with the same name share one 8-byte counter and one mutex.
    /// Each instance separately remembers the last value it consumed.
    /// </summary>
    internal sealed class MembershipChangeSignal : IDisposable
    {
        private readonly MemoryMappedFile memory;
        private readonly MemoryMappedViewAccessor view;
        private readonly Mutex mutex;
        /// <summary>
        /// Starts at 0, which is also the value a freshly created mapping holds.
        /// </summary>
        private long observedVersion;

        internal MembershipChangeSignal(string name)
        {
            // The 8-byte capacity holds exactly one Int64 at offset 0. A new page-file-backed
            // mapping starts zero-filled.
            memory = MemoryMappedFile.CreateOrOpen(name + ".Version", 8);
            view = memory.CreateViewAccessor();
            mutex = new Mutex(false, name + ".Lock");
        }

        internal void Publish()
        {
            WithLock(() =>
            {
                long current = view.ReadInt64(0);
                // The counter wraps from long.MaxValue to 1 rather than 0, so 0 keeps meaning
                // nothing was published. For example, 41 becomes 42.
                view.Write(0, current == long.MaxValue ? 1L : current + 1L);
                return true;
            });
        }

        internal bool TryConsumeChange()
        {
            return WithLock(() =>
            {
                long current = view.ReadInt64(0);
                // Reports a change only when the counter differs from this instance's last
                // observed value and is non-zero. With observed 0 and counter 3, it returns true
                // and records 3, then returns false until the next Publish.
                if (current == observedVersion)
                {
                    return false;
                }

                observedVersion = current;
                return current != 0;
            });
        }

        internal long ReadVersion()
        {
            long version = 0;
            // WithLock only returns a bool, so the value is captured through the closure.
            WithLock(() =>
            {
                version = view.ReadInt64(0);
                return true;
            });
            return version;
        }

        private bool WithLock(Func<bool> action)
        {
            bool owned = false;
            try
            {
                try
                {
                    // Waits up to one second for the cross-process mutex.
                    owned = mutex.WaitOne(1000);
                }
                catch (AbandonedMutexException)
                {
                    // When a previous owner exited without releasing, WaitOne throws but still
                    // grants ownership to this thread, so the mutex is treated as held and
                    // released in the finally block.
                    owned = true;
                }

                if (!owned)
                {
                    // The timeout propagates to the callers of Publish, TryConsumeChange and
                    // ReadVersion.
                    throw new TimeoutException(
                        "Membership signal is busy.");
                }

                return action();
            }
            finally
            {
                // ReleaseMutex is only valid for the owning thread, so it is called only when the
                // mutex was acquired.
                if (owned)
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        public void Dispose()
        {
            view.Dispose();
            memory.Dispose();
            mutex.Dispose();
        }
    }

    /// <summary>
    /// Row classes map to the tables named in their attributes, with Id as the key. Their payloads
    /// are kept as encrypted byte arrays.
    /// </summary>
    [Table("tokens")]
    public class TokenEntity
    {
        [Key]
        public int Id { get; set; }

        public byte[] EncryptedData { get; set; }

        public DateTime ExpiresAt { get; set; }

        public DateTime CreateTime { get; set; }

        public DateTime UpdateTime { get; set; }

        public string LockedBy { get; set; }

        public DateTime? LockTime { get; set; }
    }

    [Table("user_info")]
    public class UserInfoEntity
    {
        [Key]
        public int Id { get; set; }

        public string Account { get; set; }

        public byte[] EncryptedData { get; set; }

        public DateTime CreateTime { get; set; }

        public DateTime UpdateTime { get; set; }
    }

    [Table("authorities")]
    public class AuthorityEntity
    {
        [Key]
        public int Id { get; set; }

        public string ProductCode { get; set; }

        public byte[] EncryptedData { get; set; }

        public DateTime ExpireTime { get; set; }

        public DateTime CreateTime { get; set; }

        public DateTime UpdateTime { get; set; }
    }

    [Table("token_validation_config")]
    public class TokenValidationConfigEntity
    {
        [Key]
        public int Id { get; set; }

        public DateTime LastValidationTime { get; set; }

        public DateTime UpdateTime { get; set; }
    }

    public static class StorageKeyExtensions
    {
        /// <summary>
        /// 获取 StorageKey 对应的唯一文件名（含扩展名）
        /// 例如：token.dat / user.dat / excel.dat ...
        /// </summary>
        public static string GetFileName(this StorageKey key)
        {
            switch (key)
            {
                case StorageKey.Token:
                    return "token.dat";
                case StorageKey.User:
                    return "user.dat";
                case StorageKey.Cost:
                    return "cost.dat";
                case StorageKey.Excel:
                    return "excel.dat";
                case StorageKey.Word:
                    return "word.dat";
                case StorageKey.Ppt:
                    return "ppt.dat";
                default:
                    // Every key without its own case shares this one fallback name.
                    return "unknow.dat";
            }
        }
    }

    /// <summary>
    /// Each member passes its arguments unchanged to the same-named SecureStorageSQLite method and
    /// returns its result. Handling of missing data, failures and concurrency is therefore decided
    /// there.
    /// </summary>
    public static class SecureStorage
    {
        /// <summary>
        /// 从本地安全加载 token 和用户信息
        /// </summary>
        public static StoredSession LoadSession(StorageKey product)
        {
            return SecureStorageSQLite.LoadSession(product);
        }

        public static bool TrySaveSession(
            UserInfo user, Token token, out string error,
            string expectedAccessToken = null)
        {
            return SecureStorageSQLite.TrySaveSession(
                user, token, out error, expectedAccessToken);
        }

        public static bool TryLoadIdentity(
            StorageKey product, out Token token,
            out UserInfo user, out MiravikAuthority authority)
        {
            return SecureStorageSQLite.TryLoadIdentity(
                product, out token, out user, out authority);
        }

        public static bool TryReplaceIdentity(
            UserInfo user, Token token,
            string expectedAccessToken, out string error)
        {
            return SecureStorageSQLite.TryReplaceIdentity(
                user, token, expectedAccessToken, out error);
        }

        public static bool TryRemoveIdentity(Token expected, out string error)
        {
            return SecureStorageSQLite.TryRemoveIdentity(
                expected, out error);
        }

        public static bool TryReplaceNativeIdentity(
            UserInfo user, Token token, Token expected, out string error)
        {
            return SecureStorageSQLite.TryReplaceNativeIdentity(
                user, token, expected, out error);
        }

        public static bool TrySaveNativeToken(
            Token token, Token expected, out string error)
        {
            return SecureStorageSQLite.TrySaveNativeToken(
                token, expected, out error);
        }

        public static bool TrySaveForToken<T>(StorageKey key, T data,
            string expectedAccessToken, out string error)
        {
            return SecureStorageSQLite.TrySaveForToken(
                key, data, expectedAccessToken, out error);
        }

        /// <summary>
        /// 保存任意对象到本地安全存储
        /// </summary>
        public static void Save<T>(StorageKey key, T data)
        {
            SecureStorageSQLite.Save(key, data);
        }

        public static bool TrySave<T>(StorageKey key, T data, out string error)
        {
            return SecureStorageSQLite.TrySave(key, data, out error);
        }

        /// <summary>
        /// 从本地加载安全数据
        /// </summary>
        public static T Load<T>(StorageKey key)
        {
            return SecureStorageSQLite.Load<T>(key);
        }

        public static bool TryLoad<T>(StorageKey key, out T value, out string error)
        {
            return SecureStorageSQLite.TryLoad(key, out value, out error);
        }

        /// <summary>
        /// 删除本地保存的加密数据
        /// </summary>
        public static void Delete(StorageKey key)
        {
            SecureStorageSQLite.Delete(key);
        }
    }

    public static class TokenDeleteCoordinator
    {
        /// <summary>
        /// The Global prefix places both named objects in the session-wide namespace, so processes
        /// in different sessions share them.
        /// </summary>
        private const string MutexName = "Global\\Miravik_License_Token_Delete_Lock";
        private const string EventName = "Global\\Miravik_License_Token_Delete_Event";
        /// <summary>
        /// This is a manual-reset event, so it stays signalled until a listener calls Reset.
        /// </summary>
        private static EventWaitHandle _deleteEvent;

        static TokenDeleteCoordinator()
        {
            // 创建命名事件对象（其他进程可感知）
            _deleteEvent = new EventWaitHandle(false, EventResetMode.ManualReset, EventName, out bool _);
            // 启动监听线程（异步等待信号）
            ThreadPool.QueueUserWorkItem(_ =>
            {
                while (true)
                {
                    _deleteEvent.WaitOne(); // 阻塞等待信号
                    try
                    {
                        LogHelper.Warn("检测到全局 Token 删除事件，停止刷新任务...");
                        // Failures while stopping are logged and the loop keeps listening.
                        TokenRefreshCoordinator.StopAll();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("停止刷新任务时出错：" + ex.Message);
                    }
                    finally
                    {
                        // Without this reset, the manual-reset event would stay signalled and
                        // WaitOne would return at once on every pass.
                        _deleteEvent.Reset();
                    }
                }
            });
        }

        /// <summary>
        /// 安全删除 Token 文件（跨模块安全）
        /// </summary>
        public static void DeleteTokenFile()
        {
            // This path is under Miravik\Storage, while TokenManager writes under Miravik\License,
            // so this method does not touch the file TokenManager saves.
            string filePath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Miravik\Storage",
                StorageKey.Token.GetFileName()
            );

            // When the file is absent the method returns before taking the mutex, so no stop
            // signal is sent.
            if (!System.IO.File.Exists(filePath))
            {
                LogHelper.Info("Token 文件不存在，无需删除。");
                return;
            }

            // The named mutex makes concurrent deletions across processes run one at a time. After
            // five seconds without it, this attempt is skipped.
            using (var globalMutex = new Mutex(false, MutexName))
            {
                bool acquired = false;
                try
                {
                    // 🔒 等待全局互斥锁
                    acquired = globalMutex.WaitOne(TimeSpan.FromSeconds(5));
                    if (!acquired)
                    {
                        LogHelper.Warn("未能获取删除锁，跳过本次删除。");
                        return;
                    }

                    // 🧨 发送全局信号（所有模块内的刷新任务停止）
                    _deleteEvent.Set();

                    // 🕐 等待短延时，确保所有线程停止（防止文件占用）
                    Thread.Sleep(500);

                    // The file is checked again because it may have been removed while this call
                    // waited for the mutex.
                    if (System.IO.File.Exists(filePath))
                    {
                        System.IO.File.Delete(filePath);
                        LogHelper.Info($"Token 文件已安全删除：{filePath}");
                    }
                }
                catch (System.IO.IOException ex)
                {
                    LogHelper.Error($"删除 Token 文件失败：{ex.Message}");
                }
                finally
                {
                    // Releases only when acquired, because releasing an unowned mutex throws.
                    if (acquired)
                        globalMutex.ReleaseMutex();
                }
            }
        }
    }

    /// <summary>
    /// Caches one token in memory and in a file under the common application data folder.
    /// LocalMachine scope lets any account on the same machine unprotect the data.
    /// </summary>
    internal static class TokenManager
    {
        private static readonly string FilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Miravik\\License",
            Miravik.License.StorageKey.Token.GetFileName()
        );

        /// <summary>
        /// Both SaveToLocal and LoadFromLocal use this path.
        /// </summary>
        private static readonly string TokenFilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Miravik", "License", Miravik.License.StorageKey.Token.GetFileName()
        );

        private static Token _current;

        public static Token Current
        {
            get
            {
                // A null load result is not cached, so every read retries the file while it is
                // missing or unreadable.
                if (_current == null)
                    _current = LoadFromLocal();
                return _current;
            }
        }

        public static void SaveToLocal(Token token)
        {
            // The token is serialized to JSON, encrypted, and then written over the whole file.
            string json = JsonConvert.SerializeObject(token);

            byte[] encrypted = System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(json),
                null,
                System.Security.Cryptography.DataProtectionScope.LocalMachine
            );

            string dir = System.IO.Path.GetDirectoryName(TokenFilePath);
            if (!System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);

            System.IO.File.WriteAllBytes(TokenFilePath, encrypted);
            // The cache changes only after the write succeeds; if the write throws, the old value
            // stays.
            _current = token; // 同步刷新缓存
        }

        public static Token LoadFromLocal()
        {
            // Returns null for a missing file and for any read, decrypt or parse failure. It does
            // not update _current, so only Current and SaveToLocal fill the cache.
            if (!System.IO.File.Exists(TokenFilePath))
                return null;

            try
            {
                byte[] encrypted = System.IO.File.ReadAllBytes(TokenFilePath);
                byte[] decrypted = System.Security.Cryptography.ProtectedData.Unprotect(
                    encrypted, null, System.Security.Cryptography.DataProtectionScope.LocalMachine
                );
                string json = System.Text.Encoding.UTF8.GetString(decrypted);
                return JsonConvert.DeserializeObject<Token>(json);
            }
            catch
            {
                return null;
            }
        }
    }
}
