/*
 * Moves a saved session from per-key encrypted files under the common application data folder into
 * the SQLite store, at most once. NeedsMigration allows a run only when there is no flag file, no
 * SQLite database yet, and at least one .dat file in the folder. Migrate reads the token, the user
 * and four product authorities through the nested file reader, then passes them together to
 * SecureStorageSQLite.TryImportSession. The flag file is written only after a successful import,
 * so a rejected import or an exception leaves the next call to check again.
 */
using Miravik.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Miravik.License
{
    /// <summary>
    /// 数据迁移服务：从旧文件存储迁移到SQLite数据库
    /// </summary>
    public static class DataMigration
    {
        /// <summary>
        /// Must match the nested reader's folder, or HasOldFileStorage would probe a different
        /// place than Load reads from.
        /// </summary>
        private static readonly string basePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Miravik", "Storage");

        /// <summary>
        /// Only the file's existence is checked; the timestamp written into it is never read back.
        /// </summary>
        private static readonly string migrationFlagFile = Path.Combine(basePath, ".migrated_to_sqlite");

        /// <summary>
        /// 是否需要迁移（存在旧文件且未迁移过）
        /// </summary>
        public static bool NeedsMigration()
        {
            // 如果已有迁移标记，不需要迁移
            if (File.Exists(migrationFlagFile))
                return false;

            // 如果新数据库已存在，不需要迁移
            if (SecureStorageSQLite.DatabaseExists())
                return false;

            // 检查是否有旧文件
            return HasOldFileStorage();
        }

        /// <summary>
        /// 检查是否有旧的文件存储
        /// </summary>
        private static bool HasOldFileStorage()
        {
            // Any I/O or permission error while probing counts as having no old storage, so
            // migration is skipped rather than failing.
            try
            {
                if (!Directory.Exists(basePath))
                    return false;

                // Only .dat files directly in the folder count, because GetFiles without a search
                // option does not look in subfolders.
                var files = Directory.GetFiles(basePath, "*.dat");
                return files.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 执行迁移
        /// </summary>
        public static void Migrate()
        {
            // Repeats the check so callers can invoke Migrate without calling NeedsMigration
            // first.
            if (!NeedsMigration())
            {
                LogHelper.Info("数据迁移：无需迁移，跳过。");
                return;
            }

            try
            {
                LogHelper.Info("开始数据迁移：从文件存储迁移到SQLite数据库...");

                // 1. 读取旧数据
                var oldStorage = new SecureStorageFile();
                var token = oldStorage.Load<Token>(StorageKey.Token);
                var user = oldStorage.Load<UserInfo>(StorageKey.User);

                // 2. 读取权限数据
                var authorities = new Dictionary<StorageKey, MiravikAuthority>();
                // Only these four product keys are carried over.
                var keys = new[] { StorageKey.Cost, StorageKey.Excel, StorageKey.Word, StorageKey.Ppt };
                foreach (var key in keys)
                {
                    var auth = oldStorage.Load<MiravikAuthority>(key);
                    // Load returns null for a missing or unreadable file, so that product is left
                    // out of the dictionary instead of being stored as null. Token and user are
                    // passed on even when null.
                    if (auth != null)
                    {
                        authorities[key] = auth;
                    }
                }

                if (!SecureStorageSQLite.TryImportSession(user, token, authorities, out var migrationError))
                {
                    LogHelper.Warn($"旧会话未导入：{migrationError}");
                    return;
                }

                // 创建迁移标记文件（避免重复迁移）
                File.WriteAllText(migrationFlagFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                LogHelper.Info("数据迁移完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error("数据迁移异常：" + ex.Message);
                // The flag file is written before this point only on success, so a rethrown
                // failure leaves migration pending.
                throw;
            }
        }

        /// <summary>
        /// 旧数据存储服务（临时）
        /// </summary>
        private class SecureStorageFile
        {
            private readonly string basePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Miravik", "Storage");

            public T Load<T>(StorageKey key)
            {
                try
                {
                    var filePath = Path.Combine(this.basePath, key.GetFileName());
                    if (!File.Exists(filePath))
                        return default(T);

                    var encryptedData = File.ReadAllBytes(filePath);
                    // CurrentUser scope means only the Windows account that wrote the file can
                    // decrypt it. For any other account this throws, and Load returns default.
                    var decryptedData = ProtectedData.Unprotect(
                        encryptedData, null, DataProtectionScope.CurrentUser);

                    var json = Encoding.UTF8.GetString(decryptedData);
                    return JsonConvert.DeserializeObject<T>(json);
                }
                catch
                {
                    // Read, decrypt and JSON failures all end here, so callers cannot tell a
                    // corrupt file from a missing one.
                    return default(T);
                }
            }
        }
    }
}
