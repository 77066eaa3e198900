/*
 * Writes diagnostic logs about cached permission snapshots, focused on GroupCode and GroupName
 * getting out of step. Warnings for a split group pair or for an in-memory/stored mismatch are
 * always written, while the detailed Info lines appear only when AiDiagnostics reports test mode.
 * The logging hooks cover API deserialization, storage load and save, a reload right after
 * fetch-and-save, session reload and the no-permission dialog. They read
 * UserSession.CurrentAuthority, UserSession.GetPermissionDiagnostics and License.productKey.
 */
using Miravik.Common;
using Miravik.DesktopAccount;
using Miravik.Model;
using System;
using System.Windows.Forms;

namespace Miravik.License
{
    public class AuthorityManage
    {
    }

    public static class AuthorityDiagnostics
    {
        public static bool IsVerboseEnabled
        {
            // Checked again on every access rather than cached.
            get { return AiDiagnostics.IsTestMode(); }
        }

        public static bool IsGroupFieldSplit(MiravikAuthority auth)
        {
            if (auth == null) return false;
            // True when exactly one of the two is empty, with null and "" treated alike. For
            // example, GroupCode "A" with GroupName null gives true. A null authority gives false.
            return string.IsNullOrEmpty(auth.GroupCode) != string.IsNullOrEmpty(auth.GroupName);
        }

        public static bool IsGroupCodePresentNameMissing(MiravikAuthority auth)
        {
            // Covers only one direction of the split: code present, name missing.
            return auth != null
                && !string.IsNullOrEmpty(auth.GroupCode)
                && string.IsNullOrEmpty(auth.GroupName);
        }

        /// <summary>
        /// GroupCode 与 GroupName 一个为空、一个非空时记录警告。
        /// 无论是否开启 AI 详测模式，有异常就写日志。
        /// </summary>
        public static void LogGroupCodeNameAnomalyAlways(string tag, MiravikAuthority auth, string source, string extra = null)
        {
            if (auth == null) return;
            // Writes nothing unless exactly one group field is empty. Authoritys is logged as a
            // count or "null".
            if (!IsGroupFieldSplit(auth)) return;
            var gc = auth.GroupCode;
            var gn = auth.GroupName;
            var tail = string.IsNullOrEmpty(extra) ? "" : " " + extra;
            LogHelper.Warn(string.Format(
                "[AuthorityGroup] tag={0} source={1} productKey={2} GroupCode={3} GroupName={4} Authoritys={5} ExpireTime={6:yyyy-MM-dd HH:mm:ss}{7}",
                tag,
                source ?? "?",
                License.productKey,
                Quote(gc),
                Quote(gn),
                auth.Authoritys == null ? "null" : auth.Authoritys.Count.ToString(),
                auth.ExpireTime,
                tail));
        }

        /// <summary>
        /// 无产品权限弹窗：强制记录当前缓存权威快照（不依赖测试模式）。
        /// </summary>
        public static void LogNoPermissionDialog(string productTag, string functionCode)
        {
            var auth = UserSession.CurrentAuthority;
            LogHelper.Warn(string.Format("[NoPermission][{0}] function={1} {2}",
                productTag,
                functionCode ?? "(null)",
                UserSession.GetPermissionDiagnostics(functionCode)));
            // This call returns silently for a null authority, so the branch below logs that case
            // on its own.
            LogGroupCodeNameAnomalyAlways(productTag + "/NoPermissionDialog", auth, "CurrentAuthority", "func=" + (functionCode ?? "(null)"));
            if (auth == null)
            {
                LogHelper.Warn(string.Format("[AuthorityGroup] tag={0}/NoPermissionDialog source=CurrentAuthority productKey={1} CurrentAuthority=null func={2} — 拼接 GroupName 也会显示【】",
                    productTag, License.productKey, functionCode ?? "(null)"));
            }
            if (IsVerboseEnabled)
            {
                // The full snapshot is written only in test mode, while the warnings above are
                // always written.
                LogSnapshot(productTag + "/NoPermissionDialog", functionCode);
            }
        }

        /// <summary>
        /// API 解析后记录权威（含原始 JSON）。
        /// </summary>
        public static void LogAfterApiDeserialize(string productCode, string json, MiravikAuthority auth)
        {
            // The anomaly check runs before the test-mode gate, so it is logged in every mode.
            LogGroupCodeNameAnomalyAlways("ApiDeserialize", auth, "getpermissions", "product=" + productCode);
            if (!IsVerboseEnabled) return;
            var gc = auth?.GroupCode;
            var gn = auth?.GroupName;
            var n = auth?.Authoritys == null ? "null" : auth.Authoritys.Count.ToString();
            // Bodies longer than 500 characters are cut to their first 500 plus "...". A
            // 1200-character body logs 500 characters.
            var bodyPreview = string.IsNullOrEmpty(json)
                ? "(empty)"
                : json.Length > 500 ? json.Substring(0, 500) + "..." : json;
            LogHelper.Info("[AuthorityDiag][Api] product=" + productCode
                + " GroupCode=" + Quote(gc)
                + " GroupName=" + Quote(gn)
                + " Authoritys=" + n
                + " json=" + bodyPreview);
        }

        /// <summary>
        /// 从序列化文件加载后记录权威。
        /// </summary>
        public static void LogAfterStorageLoad(StorageKey key, MiravikAuthority auth)
        {
            LogGroupCodeNameAnomalyAlways("StorageLoad", auth, key.ToString(), null);
            if (!IsVerboseEnabled) return;
            var gc = auth?.GroupCode;
            var gn = auth?.GroupName;
            LogHelper.Info(string.Format("[AuthorityDiag][StorageLoad] key={0} GroupCode={1} GroupName={2} Authoritys={3}",
                key,
                Quote(gc),
                Quote(gn),
                auth?.Authoritys == null ? "null" : auth.Authoritys.Count.ToString()));
        }

        /// <summary>
        /// Save 前记录即将写入的权威。
        /// </summary>
        public static void LogBeforeStorageSave(StorageKey key, MiravikAuthority auth)
        {
            LogGroupCodeNameAnomalyAlways("StorageSave", auth, key.ToString(), null);
            if (!IsVerboseEnabled) return;
            var gc = auth?.GroupCode;
            var gn = auth?.GroupName;
            LogHelper.Info(string.Format("[AuthorityDiag][StorageSave] key={0} GroupCode={1} GroupName={2}",
                key,
                Quote(gc),
                Quote(gn)));
        }

        /// <summary>
        /// 获取权限后：保存前 vs 立刻从磁盘再 Load 一次的对比。
        /// </summary>
        public static void LogAfterFetchAndSave(StorageKey key, string productCode, MiravikAuthority savedAuth, string logPrefix)
        {
            LogGroupCodeNameAnomalyAlways(logPrefix + "/BeforeSave", savedAuth, productCode, null);
            // Loads from disk straight away, so the caller must already have saved. This exposes
            // fields that did not survive the save/load round trip.
            var reloaded = SecureStorage.Load<MiravikAuthority>(key);
            LogGroupCodeNameAnomalyAlways(logPrefix + "/AfterSaveReload", reloaded, key.ToString(), null);
            LogCompareAlways(logPrefix + "/AfterSaveReload", savedAuth, reloaded, key, productCode);
        }

        /// <summary>
        /// UserSession.ReLoad 后：内存缓存 vs 磁盘。
        /// </summary>
        public static void LogAfterSessionReload(StorageKey productKey, MiravikAuthority memAuth, MiravikAuthority storageAuth)
        {
            // Each side is checked for a split group pair on its own before the two are compared.
            LogGroupCodeNameAnomalyAlways("UserSession/ReLoad/mem", memAuth, productKey.ToString(), null);
            LogGroupCodeNameAnomalyAlways("UserSession/ReLoad/storage", storageAuth, productKey.ToString(), null);
            LogCompareAlways("UserSession/ReLoad", memAuth, storageAuth, productKey, null);
        }

        public static void LogSnapshot(string tag, string functionCode = null, string extra = null)
        {
            if (!IsVerboseEnabled) return;
            // Exceptions from building the diagnostics are caught and logged as a warning, so a
            // snapshot never breaks the caller.
            try
            {
                var diag = UserSession.GetPermissionDiagnostics(functionCode);
                LogHelper.Info("[AuthorityDiag] tag=" + tag + " " + diag + (string.IsNullOrEmpty(extra) ? "" : " " + extra));
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[AuthorityDiag] tag=" + tag + " 快照异常: " + ex.Message);
            }
        }

        private static void LogCompareAlways(string tag, MiravikAuthority memOrSaved, MiravikAuthority storage, StorageKey productKey, string productCode)
        {
            var memGc = memOrSaved?.GroupCode;
            var memGn = memOrSaved?.GroupName;
            var stGc = storage?.GroupCode;
            var stGn = storage?.GroupName;
            if (IsVerboseEnabled)
            {
                LogHelper.Info(string.Format("[AuthorityDiag][Compare] tag={0} productKey={1} product={2} mem/saved GroupCode={3} GroupName={4} | storage GroupCode={5} GroupName={6}",
                    tag,
                    productKey,
                    productCode ?? productKey.ToString(),
                    Quote(memGc),
                    Quote(memGn),
                    Quote(stGc),
                    Quote(stGn)));
            }

            // Ordinal comparison where null and "" differ. For example, an empty GroupName in
            // memory against null in storage logs a MISMATCH. The product falls back to the key's
            // text when productCode is null.
            if (!string.Equals(memGc, stGc, StringComparison.Ordinal)
                || !string.Equals(memGn, stGn, StringComparison.Ordinal))
            {
                LogHelper.Warn(string.Format("[AuthorityGroup][MISMATCH] tag={0} productKey={1} mem GroupCode={2} GroupName={3} | storage GroupCode={4} GroupName={5}",
                    tag,
                    productKey,
                    Quote(memGc),
                    Quote(memGn),
                    Quote(stGc),
                    Quote(stGn)));
            }
        }

        private static string Quote(string s)
        {
            // Quoting keeps null ("(null)") apart from an empty string (""), which a plain
            // concatenation would hide.
            return s == null ? "(null)" : "\"" + s + "\"";
        }
    }
}
