/*
 * Keeps a list of rule records for a ribbon menu in a local password-protected SQLite file,
 * refreshes it from an online API when an INI timestamp is 48 hours old or older, and builds
 * ribbon menu XML from that list or from a separate JSON file of button links. WarmUpMenuAsync
 * gates background loads with interlocked tick and flag fields; LoadRulesList then reads the
 * database first and goes online when the database is empty or the cache is stale.
 * CompareAndMarkDataUpdates merges online records with local ones, carrying over file names, file
 * passwords and access records, and SaveToLocalDatabase replaces the table contents. Recent access
 * is tracked per Type on the in-memory objects, capped at five per Type, and written row by row
 * through UpdateRuleInDatabase. The JSON branch is filled by LoadJson or WarmUpLegacyJsonAsync,
 * and SyncRulesJson downloads and unpacks a newer copy of that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.License;
using Miravik.SQLite;
using Miravik.SQLite.MetrologicalRule;
using Newtonsoft.Json;
using static Miravik.Common.MiravikInfo;

namespace Miravik.Controls.Menu
{
    /// <summary>
    /// All state lives in static fields shared by every caller and by the background tasks that
    /// WarmUpMenuAsync and WarmUpLegacyJsonAsync start, so each public member reads whatever list
    /// the last load published.
    /// </summary>
    public static class MetrologicalRulesService
    {
        /// <summary>
        /// Minimum gap before another menu or JSON load attempt. After a menu load finishes, the
        /// gap becomes this value if the cache is still expired and one hour otherwise.
        /// </summary>
        private static readonly TimeSpan MenuRetryDelay = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Stays null until LoadJson deserializes the file successfully. The menu builders treat
        /// null as "not loaded": they return a placeholder menu and start a load. Readers copy the
        /// reference into a local before use.
        /// </summary>
        public static volatile List<MetrologicalRulesJson> MetrologicalRulesLinks;

        /// <summary>
        /// Lives under CurrentPath\Data. InitializeDatabase creates that directory if it is missing
        /// before the file is opened.
        /// </summary>
        private static readonly string DatabasePath = Path.Combine(CurrentPath, "Data", "MetrologicalRules1.db");
        private static string GetDatabasePassword() => "CHANGE_ME_DB_PASSWORD";
        /// <summary>
        /// INI key, under the section "MetrologicalRulesCache", that holds the local time of the
        /// last successful online sync.
        /// </summary>
        private static readonly string CacheKey = "MetrologicalRules_CacheTime";

        /// <summary>
        /// Compared against the number of hours since the stored sync time; at 48 or more hours the
        /// cache counts as expired.
        /// </summary>
        private static readonly int CacheExpireHours = 48;
        /// <summary>
        /// Loads publish this list by replacing the reference, and it is volatile so the background
        /// thread's assignment is seen by UI callers. The access-record methods change fields on
        /// its items in place.
        /// </summary>
        private static volatile List<Miravik.SQLite.MetrologicalRule.MetrologicalRules> _metrologicalRules;
        /// <summary>
        /// UTC tick values before which no new menu (31) or JSON (32) load may start. They are only
        /// touched through Interlocked so reads and writes of the 64-bit value are atomic.
        /// </summary>
        private static long _nextMenuLoadUtcTicks;
        private static long _nextJsonLoadUtcTicks;
        /// <summary>
        /// 0/1 flags that CompareExchange uses as try-locks, allowing at most one menu load and one
        /// JSON load to run at a time.
        /// </summary>
        private static int _menuLoadInProgress;
        private static int _jsonLoadInProgress;

        /// <summary>
        /// Single disabled button returned while MetrologicalRulesLinks is null.
        /// GetMetrologicalRulesContentByTypeV3 adds a suffix to its id for each menu.
        /// </summary>
        private const string LegacyJsonUnavailableMenu =
            "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>" +
            "<button id='btnLegacyRuleJsonUnavailable' label='目录暂不可用' enabled='false' />" +
            "</menu>";

        // 访问时触发后台加载，返回当前已加载的数据
        public static List<Miravik.SQLite.MetrologicalRule.MetrologicalRules> MetrologicalRules
        {
            // Each read asks for a background load, subject to the throttle, and returns an empty
            // list rather than null before the first load has finished.
            get
            {
                WarmUpMenuAsync();
                return _metrologicalRules ?? new List<Miravik.SQLite.MetrologicalRule.MetrologicalRules>();
            }
        }

        /// <summary>
        /// Returns at once and never blocks. A load starts only when the retry time has passed and
        /// no other load holds the flag. Example: a call at time T sets the next allowed time to
        /// T+5 min; if the task ends two seconds later with a fresh cache, the next allowed time
        /// becomes T+2 s+1 h.
        /// </summary>
        public static void WarmUpMenuAsync()
        {
            // Cheap time check first, so frequent ribbon callbacks skip the CompareExchange until
            // the retry time arrives.
            if (DateTime.UtcNow.Ticks < Interlocked.Read(ref _nextMenuLoadUtcTicks))
                return;

            // Only the caller that swaps the flag from 0 to 1 goes on; concurrent callers see 1
            // and return.
            if (Interlocked.CompareExchange(ref _menuLoadInProgress, 1, 0) != 0)
                return;

            // The next allowed time is pushed forward before the task is queued, so a caller that
            // arrives between here and the finally block is throttled even after the flag is
            // released.
            Interlocked.Exchange(ref _nextMenuLoadUtcTicks, DateTime.UtcNow.Add(MenuRetryDelay).Ticks);
            Task.Run(() =>
            {
                try
                {
                    LoadRulesList();
                }
                catch (Exception ex)
                {
                    LogHelper.Error("计量规则后台目录加载失败: " + ex.Message, ex);
                }
                finally
                {
                    // A stale cache here usually means the online fetch failed, so the next
                    // attempt comes after five minutes; with a fresh cache the next check waits
                    // one hour.
                    var nextDelay = IsCacheExpired()
                        ? DateTime.UtcNow.Add(MenuRetryDelay)
                        : DateTime.UtcNow.AddHours(1);
                    Interlocked.Exchange(ref _nextMenuLoadUtcTicks, nextDelay.Ticks);
                    // The flag is released last, after the new retry time is stored, so the next
                    // caller sees both values consistently.
                    Interlocked.Exchange(ref _menuLoadInProgress, 0);
                }
            });
        }


        /// <summary>
        /// Asks the ribbon to re-query its dynamic menus so they pick up the newly published data.
        /// Failures are only logged at Info level and never reach the loader.
        /// </summary>
        private static void NotifyRibbonMenuChanged()
        {
            try
            {
                ExcelInterface.GetInstance().RefreshMenu();
            }
            catch (Exception ex)
            {
                LogHelper.Info("通知刷新计量规则菜单失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Called at the start of every database operation. Exceptions are logged and swallowed, so
        /// callers go on to their own queries, which raise or return their own errors.
        /// </summary>
        private static void InitializeDatabase()
        {
            try
            {
                // 确保Data目录存在
                var dataDirectory = Path.GetDirectoryName(DatabasePath);
                if (!Directory.Exists(dataDirectory))
                {
                    Directory.CreateDirectory(dataDirectory);
                }

                // Creates the file and table if needed, and rebuilds the file when it cannot be
                // read with the password.
                EnsureEncryptedDatabaseAndSchema(GetDatabasePassword());

            }
            catch (Exception ex)
            {
                LogHelper.Info("初始化数据库失败: " + ex.Message);
            }
        }

        /// <summary>
        /// The SelectAll call acts as a read probe: any exception in the first block deletes the
        /// file and recreates it empty, which also discards stored access records. The rebuild
        /// steps are not wrapped, so their exceptions go to InitializeDatabase's handler.
        /// </summary>
        private static void EnsureEncryptedDatabaseAndSchema(string password)
        {
            try
            {
                // 创建加密数据库
                SqliteHelper.CreateEncryptedDatabaseIfNotExists(DatabasePath, password);
                SqliteHelper.CreateTableIfNotExists<Miravik.SQLite.MetrologicalRule.MetrologicalRules>(DatabasePath, password);

                // The result is discarded; the call only serves to throw when the existing file
                // cannot be opened or read with this password.
                var _ = SqliteHelper.SelectAll<Miravik.SQLite.MetrologicalRule.MetrologicalRules>(DatabasePath, password);

                // 检查并添加新字段（如果表已存在）
                EnsureTableColumnsExist(password);
            }
            catch (Exception ex)
            {
                // 如果数据库文件损坏或密码不匹配，删除旧文件并重新创建
                LogHelper.Info($"初始化数据库失败: {ex.Message}，将删除后重建");
                try
                {
                    if (File.Exists(DatabasePath))
                    {
                        File.Delete(DatabasePath);
                    }
                }
                catch (Exception deleteEx)
                {
                    LogHelper.Info($"删除损坏数据库失败: {deleteEx.Message}");
                }

                // 重新创建加密数据库
                SqliteHelper.CreateEncryptedDatabaseIfNotExists(DatabasePath, password);
                SqliteHelper.CreateTableIfNotExists<Miravik.SQLite.MetrologicalRule.MetrologicalRules>(DatabasePath, password);
                EnsureTableColumnsExist(password);
            }
        }

        /// <summary>
        /// Migrates tables that predate the IsRecord and RecordTime columns by adding whichever of
        /// the two is missing. Every failure is logged and swallowed, so a failed migration shows
        /// up later as query errors.
        /// </summary>
        private static void EnsureTableColumnsExist(string password)
        {
            try
            {
                // The Password key is left out of the connection string when no password is given,
                // which opens the file without encryption.
                using (var conn = new System.Data.SQLite.SQLiteConnection(string.IsNullOrEmpty(password) ? $"Data Source={DatabasePath};Version=3;" : $"Data Source={DatabasePath};Password={password};Version=3;"))
                {
                    conn.Open();

                    // 检查表是否存在
                    using (var tableExists = new System.Data.SQLite.SQLiteCommand(
                        "SELECT name FROM sqlite_master WHERE type='table' AND name='MetrologicalRules'", conn))
                    {
                        // ExecuteScalar returns null when sqlite_master has no row for the table.
                        if (tableExists.ExecuteScalar() == null)
                        {
                            // 如果表不存在，创建表
                            SqliteHelper.CreateTableIfNotExists<Miravik.SQLite.MetrologicalRule.MetrologicalRules>(DatabasePath, password);

                            // 再次检查表是否创建成功
                            using (var tableCheck = new System.Data.SQLite.SQLiteCommand(
                                "SELECT name FROM sqlite_master WHERE type='table' AND name='MetrologicalRules'", conn))
                            {
                                if (tableCheck.ExecuteScalar() == null)
                                {
                                    throw new Exception("MetrologicalRules 表创建失败");
                                }
                            }
                        }
                    }

                    // 查询现有表结构
                    var columns = new HashSet<string>();
                    using (var cmd = new System.Data.SQLite.SQLiteCommand("PRAGMA table_info(MetrologicalRules)", conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            columns.Add(reader.GetString(1)); // 列名在第2列（索引1）
                        }
                    }

                    // 检查并添加 IsRecord 字段
                    if (!columns.Contains("IsRecord"))
                    {
                        // Existing rows get IsRecord 0 here and RecordTime '1970-01-01 00:00:00'
                        // below, so they count as not recorded and sort last by RecordTime.
                        SqliteHelper.ExecuteNonQuery(DatabasePath,
                            "ALTER TABLE MetrologicalRules ADD COLUMN IsRecord INTEGER DEFAULT 0", password);
                        LogHelper.Info("已添加 IsRecord 字段到 MetrologicalRules 表");
                    }

                    // 检查并添加 RecordTime 字段
                    if (!columns.Contains("RecordTime"))
                    {
                        SqliteHelper.ExecuteNonQuery(DatabasePath,
                            "ALTER TABLE MetrologicalRules ADD COLUMN RecordTime DATETIME DEFAULT '1970-01-01 00:00:00'", password);
                        LogHelper.Info("已添加 RecordTime 字段到 MetrologicalRules 表");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("检查表字段失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when the key is missing, when its text cannot be parsed, or when reading
        /// throws, so every doubtful case triggers an online refresh. Example: a sync 47 hours ago
        /// gives false; one 48 hours ago gives true.
        /// </summary>
        private static bool IsCacheExpired()
        {
            try
            {
                var lastCacheTimeStr = IniFunction.getString("MetrologicalRulesCache", CacheKey, null, IniFunction.FileName);
                if (string.IsNullOrEmpty(lastCacheTimeStr))
                    return true;

                if (DateTime.TryParse(lastCacheTimeStr, out DateTime lastCacheTime))
                {
                    // Uses local time, which matches the local time that UpdateCacheTime writes.
                    return DateTime.Now.Subtract(lastCacheTime).TotalHours >= CacheExpireHours;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("计量规则缓存时间检查失败，按已过期处理: " + ex.Message);
                return true;
            }
        }


        /// <summary>
        /// Called only after a successful online fetch has been saved. The "yyyy-MM-dd HH:mm:ss"
        /// format is one that DateTime.TryParse in IsCacheExpired reads back.
        /// </summary>
        private static void UpdateCacheTime()
        {
            try
            {
                IniFunction.writeString("MetrologicalRulesCache", CacheKey, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), IniFunction.FileName);
            }
            catch (Exception ex)
            {
                LogHelper.Info("更新缓存时间失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns an empty list when the read fails, so callers cannot tell an empty table from an
        /// error. Either case sends LoadRulesList to the online API.
        /// </summary>
        private static List<Miravik.SQLite.MetrologicalRule.MetrologicalRules> LoadFromLocalDatabase()
        {
            try
            {
                InitializeDatabase();
                var password = GetDatabasePassword();
                var result = SqliteHelper.SelectAll<Miravik.SQLite.MetrologicalRule.MetrologicalRules>(DatabasePath, password);
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Info("从本地数据库加载数据失败: " + ex.Message);
                return new List<Miravik.SQLite.MetrologicalRule.MetrologicalRules>();
            }
        }

        /// <summary>
        /// Replaces the whole table with the given rules while keeping access records already
        /// stored. Rows whose stored IsRecord is true have their IsRecord and RecordTime copied
        /// onto the incoming rule with the same RuleId, which changes the caller's objects.
        /// Example: stored rule 7 recorded at time X and incoming rule 7 not recorded gives a saved
        /// rule 7 recorded at X; incoming values are kept when the stored row was not recorded.
        /// </summary>
        private static void SaveToLocalDatabase(
     List<Miravik.SQLite.MetrologicalRule.MetrologicalRules> rules)
        {
            try
            {
                InitializeDatabase();

                // 清空原有数据
                var password = GetDatabasePassword();

                // 加载本地数据，用于保留访问记录
                var localData = LoadFromLocalDatabase();

                // 创建字典用于快速查找本地数据的访问记录
                var localRecordDict = new Dictionary<int, (bool IsRecord, DateTime RecordTime)>();
                if (localData != null && localData.Count > 0)
                {
                    foreach (var localRule in localData)
                    {
                        // 只保存有访问记录的规则
                        if (localRule.IsRecord)
                        {
                            // The indexer assignment means that for duplicate RuleId values the
                            // last stored row wins instead of throwing.
                            localRecordDict[localRule.RuleId] = (localRule.IsRecord, localRule.RecordTime);
                        }
                    }
                }

                // The access records were captured above before this delete; doing the delete
                // first would leave nothing to carry over.
                var deleteSql = "DELETE FROM MetrologicalRules";
                SqliteHelper.ExecuteNonQuery(DatabasePath, deleteSql, password);

                // 插入新数据，合并访问记录
                if (rules != null && rules.Count > 0)
                {
                    foreach (var rule in rules)
                    {
                        if (localRecordDict.TryGetValue(rule.RuleId, out var recordInfo))
                        {
                            rule.IsRecord = recordInfo.Item1;
                            rule.RecordTime = recordInfo.Item2;
                        }
                    }

                    // Runs only when rules is non-empty, so an empty or null input leaves the
                    // table empty after the delete.
                    SqliteHelper.InsertBatch(DatabasePath, rules, password);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("保存数据到本地数据库失败: " + ex.Message);
            }
        }


        /// <summary>
        /// Writes one rule by RuleId: it tries an UPDATE, and when no row matched it inserts the
        /// rule. Every access-record change goes through here. Errors are logged with the stack
        /// trace and never rethrown, so the in-memory change stays even when the write fails.
        /// </summary>
        private static void UpdateRuleInDatabase(Miravik.SQLite.MetrologicalRule.MetrologicalRules rule)
        {
            try
            {
                InitializeDatabase();
                var password = GetDatabasePassword();

                // 确保表结构支持新字段
                EnsureTableColumnsExist(password);

                // 先尝试更新，如果更新失败（没有找到记录），则插入
                var updateSql = @"UPDATE MetrologicalRules 
                                   SET Name = @Name, 
                                       EndEditTime = @EndEditTime, 
                                       Type = @Type, 
                                       IsDataUpdated = @IsDataUpdated, 
                                       IsRecord = @IsRecord, 
                                       RecordTime = @RecordTime,
                                       FileName = @FileName,
                                       FilePwd = @FilePwd
                                   WHERE RuleId = @RuleId";
                // Null strings are stored as empty strings and booleans as 0/1, matching the
                // INTEGER IsRecord column added by EnsureTableColumnsExist.
                var paras = new Dictionary<string, object>
                {
                    { "@Name", rule.Name ?? "" },
                    { "@EndEditTime", rule.EndEditTime },
                    { "@Type", rule.Type ?? "" },
                    { "@IsDataUpdated", rule.IsDataUpdated ? 1 : 0 },
                    { "@IsRecord", rule.IsRecord ? 1 : 0 },
                    { "@RecordTime", rule.RecordTime },
                    { "@FileName", rule.FileName ?? "" },
                    { "@FilePwd", rule.FilePwd ?? "" },
                    { "@RuleId", rule.RuleId }
                };

                var rowsAffected = SqliteHelper.UpdateToSql(DatabasePath, updateSql, password, paras);

                // Zero affected rows means no row had this RuleId, for example after the table was
                // rebuilt empty.
                if (rowsAffected == 0)
                {
                    // 如果没有更新任何行，说明记录不存在，尝试插入
                    LogHelper.Info($"更新规则失败（RuleId={rule.RuleId}），尝试插入新记录");
                    SqliteHelper.Insert(DatabasePath, rule, password);
                }
                else
                {
                    LogHelper.Info($"成功更新规则到数据库（RuleId={rule.RuleId}, IsRecord={rule.IsRecord}, RecordTime={rule.RecordTime}）");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"更新规则到数据库失败（RuleId={rule?.RuleId}）: {ex.Message}");
                LogHelper.Info($"异常堆栈: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Blocking GET with a 5-second timeout and redirects disabled, run on the calling thread.
        /// Any failure, a non-success status or null data gives an empty list, which callers treat
        /// the same as "no online data".
        /// </summary>
        private static List<Miravik.SQLite.MetrologicalRule.MetrologicalRules> LoadFromOnlineApi()
        {
            try
            {
                string url = MiravikInfo.Domain + "/api/Metrological/GetRulesList";
                using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    ReturnData result;

                    using (var request = BusinessApiRequest.Create(HttpMethod.Get, url, 0))
                    using (var response = client.SendAsync(request).GetAwaiter().GetResult())
                    {
                        response.EnsureSuccessStatusCode();
                        result = JsonConvert.DeserializeObject<ReturnData>(
                            response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                    }
                    var onlineData = result?.data ?? new List<Miravik.SQLite.MetrologicalRule.MetrologicalRules>();

                    // 为每个规则生成唯一的文件名和密码
                    foreach (var rule in onlineData)
                    {
                        // Fills in a file name and file password where the API left them empty.
                        // CompareAndMarkDataUpdates later replaces these with the local values
                        // when a stored row already has them.
                        if (string.IsNullOrEmpty(rule.FileName))
                        {
                            rule.FileName = RandomHelper.GenerateUniqueId(10, false, true);
                        }
                        if (string.IsNullOrEmpty(rule.FilePwd))
                        {
                            rule.FilePwd = RandomHelper.GenerateUniqueId(7, true, true);
                        }
                    }

                    return onlineData;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("从线上接口获取数据失败: " + ex.Message);
                return new List<Miravik.SQLite.MetrologicalRule.MetrologicalRules>();
            }
        }
        /// <summary>
        /// Mutates and returns onlineData. A rule is marked IsDataUpdated when it has no local row
        /// or when its online EndEditTime is later than the local one; an equal or earlier time
        /// gives false. Local FileName, FilePwd, IsRecord and RecordTime are carried onto matching
        /// online items, so a rule keeps its file and access history across syncs. Local rules
        /// missing online are dropped from the result.
        /// </summary>
        private static List<Miravik.SQLite.MetrologicalRule.MetrologicalRules> CompareAndMarkDataUpdates(
    List<Miravik.SQLite.MetrologicalRule.MetrologicalRules> onlineData, List<Miravik.SQLite.MetrologicalRule.MetrologicalRules> localData)
        {
            // Null online data becomes an empty list; an empty list is returned unchanged.
            if (onlineData == null || onlineData.Count == 0)
                return onlineData ?? new List<Miravik.SQLite.MetrologicalRule.MetrologicalRules>();

            if (localData == null || localData.Count == 0)
            {
                // 本地没有数据，所有线上数据都标记为需要更新
                foreach (var item in onlineData)
                {
                    item.IsDataUpdated = true;
                }
                return onlineData;
            }

            // 创建本地数据字典以快速查找
            var localDict = localData.ToDictionary(x => x.RuleId, x => x);

            // 比较每个线上数据项
            foreach (var onlineItem in onlineData)
            {
                if (localDict.TryGetValue(onlineItem.RuleId, out var localItem))
                {
                    // 比较截止时间，线上时间 > 本地时间 = 需要更新
                    onlineItem.IsDataUpdated = onlineItem.EndEditTime > localItem.EndEditTime;

                    // 保留原有的文件名和密码（如果本地已有）
                    if (!string.IsNullOrEmpty(localItem.FileName))
                    {
                        onlineItem.FileName = localItem.FileName;
                    }
                    else if (string.IsNullOrEmpty(onlineItem.FileName))
                    {
                        onlineItem.FileName = RandomHelper.GenerateRandomFilename(10);
                    }

                    if (!string.IsNullOrEmpty(localItem.FilePwd))
                    {
                        onlineItem.FilePwd = localItem.FilePwd;
                    }
                    else if (string.IsNullOrEmpty(onlineItem.FilePwd))
                    {
                        onlineItem.FilePwd = RandomHelper.GenerateUniqueId(7, true, true);
                    }

                    // 保留本地的访问记录和访问时间
                    onlineItem.IsRecord = localItem.IsRecord;
                    onlineItem.RecordTime = localItem.RecordTime;
                }
                else
                {
                    // 本地没有此数据，标记为需要更新
                    onlineItem.IsDataUpdated = true;

                    // 新数据需要生成文件名和密码
                    if (string.IsNullOrEmpty(onlineItem.FileName))
                    {
                        onlineItem.FileName = RandomHelper.GenerateRandomFilename(10);
                    }
                    if (string.IsNullOrEmpty(onlineItem.FilePwd))
                    {
                        onlineItem.FilePwd = RandomHelper.GenerateUniqueId(7, true, true);
                    }
                }
            }

            return onlineData;
        }

        // 获取当前更新的数据数量
        private static int GetUpdatedDataCount(List<Miravik.SQLite.MetrologicalRule.MetrologicalRules> data)
        {
            // A null list counts as zero.
            return data?.Count(x => x.IsDataUpdated) ?? 0;
        }

        // 获取当前规则列表中有数据更新的数量
        public static int GetCurrentUpdatedDataCount()
        {
            // Counts over the list most recently published, which may be replaced by a background
            // load at any moment.
            return GetUpdatedDataCount(_metrologicalRules);
        }


        // 获取当前规则列表中所有有数据更新的条目
        public static List<Miravik.SQLite.MetrologicalRule.MetrologicalRules> GetUpdatedDataList()
        {
            // Returns a new list, so callers can enumerate it while the shared list is replaced.
            return _metrologicalRules?.Where(x => x.IsDataUpdated).ToList() ?? new List<Miravik.SQLite.MetrologicalRule.MetrologicalRules>();
        }

        // 检查是否有任何数据更新
        public static bool HasDataUpdates()
        {
            return GetCurrentUpdatedDataCount() > 0;
        }


        // 访问记录管理方法

        // 记录规则最近访问（按Type分组，每组最多5个）
        public static void RecordRecentAccess(int ruleId)
        {
            try
            {
                if (_metrologicalRules == null || _metrologicalRules.Count == 0)
                {
                    LogHelper.Info($"记录最近访问失败：规则列表为空（RuleId={ruleId}）");
                    return;
                }

                // The first rule with a matching RuleId is the one that gets marked.
                var rule = _metrologicalRules.FirstOrDefault(r => r.RuleId == ruleId);
                if (rule == null)
                {
                    LogHelper.Info($"记录最近访问失败：未找到规则（RuleId={ruleId}）");
                    return;
                }

                LogHelper.Info($"开始记录最近访问（RuleId={ruleId}, Type={rule.Type}, Name={rule.Name}）");

                // 更新当前规则的访问记录
                rule.IsRecord = true;
                // Setting Now before sorting makes the current rule first in recentItems, so the
                // trimming below never removes it.
                rule.RecordTime = DateTime.Now;

                // 按Type分组，获取同类型的访问记录，处理超出5个的情况
                var recentItems = _metrologicalRules
                    .Where(r => r.IsRecord && r.Type == rule.Type)
                    .OrderByDescending(r => r.RecordTime)
                    .ToList();

                LogHelper.Info($"当前Type分组（{rule.Type}）的最近访问规则数量：{recentItems.Count}");

                // 如果超过5个，清除最早的
                if (recentItems.Count > 5)
                {
                    // Skip(5) keeps the five newest and clears the rest; they are persisted before
                    // the current rule.
                    foreach (var item in recentItems.Skip(5))
                    {
                        LogHelper.Info($"移除最近访问标记（RuleId={item.RuleId}, Type={item.Type}）");
                        item.IsRecord = false;
                        UpdateRuleInDatabase(item);
                    }
                }

                LogHelper.Info($"更新当前规则到数据库（RuleId={rule.RuleId}, IsRecord={rule.IsRecord}, RecordTime={rule.RecordTime}）");
                UpdateRuleInDatabase(rule);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"记录最近访问失败（RuleId={ruleId}）: {ex.Message}");
                LogHelper.Info($"异常堆栈: {ex.StackTrace}");
            }
        }

        // 获取最近访问的规则（按时间排序）
        public static List<Miravik.SQLite.MetrologicalRule.MetrologicalRules> GetRecentAccessRules(string type = null)
        {
            if (_metrologicalRules == null || _metrologicalRules.Count == 0)
                return new List<Miravik.SQLite.MetrologicalRule.MetrologicalRules>();

            var query = _metrologicalRules.Where(r => r.IsRecord);

            if (!string.IsNullOrEmpty(type))
            {
                query = query.Where(r => r.Type == type);
            }

            return query
                .OrderByDescending(r => r.RecordTime)
                .ToList();
        }

        // 获取所有Type的最近访问规则
        public static Dictionary<string, List<Miravik.SQLite.MetrologicalRule.MetrologicalRules>> GetRecentAccessRulesByType()
        {
            if (_metrologicalRules == null || _metrologicalRules.Count == 0)
                return new Dictionary<string, List<Miravik.SQLite.MetrologicalRule.MetrologicalRules>>();

            var result = new Dictionary<string, List<Miravik.SQLite.MetrologicalRule.MetrologicalRules>>();

            // Dictionary keys cannot be null, so a recorded rule with a null Type makes
            // ToDictionary throw here.
            var groupedByType = _metrologicalRules
                .Where(r => r.IsRecord)
                .GroupBy(r => r.Type)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.RecordTime).ToList());

            foreach (var kvp in groupedByType)
            {
                // 每个类型只返回最近5个访问记录
                result[kvp.Key] = kvp.Value.Take(5).ToList();
            }

            return result;
        }

        // 清除访问记录
        public static void ClearRecentAccess(string type = null)
        {
            try
            {
                if (_metrologicalRules == null || _metrologicalRules.Count == 0)
                    return;

                var itemsToClear = _metrologicalRules.Where(r => r.IsRecord);
                if (!string.IsNullOrEmpty(type))
                {
                    itemsToClear = itemsToClear.Where(r => r.Type == type);
                }

                // ToList takes the set of rules before their flags change, because the Where
                // filter reads IsRecord lazily.
                foreach (var item in itemsToClear.ToList())
                {
                    item.IsRecord = false;
                    item.RecordTime = DateTime.MinValue;
                    UpdateRuleInDatabase(item);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("清除最近访问记录失败: " + ex.Message);
            }
        }

        // 获取访问统计
        public static Dictionary<string, int> GetRecentAccessStatistics()
        {
            if (_metrologicalRules == null || _metrologicalRules.Count == 0)
                return new Dictionary<string, int>();

            return _metrologicalRules
                .Where(r => r.IsRecord)
                .GroupBy(r => r.Type)
                .ToDictionary(g => g.Key, g => g.Count());
        }

        // 在按钮点击事件中调用的方法
        public static void HandleButtonClick(string tag)
        {
            try
            {
                if (string.IsNullOrEmpty(tag))
                {
                    LogHelper.Info("按钮tag为空，无法记录访问");
                    return;
                }

                // 解析tag，格式为 "ruleId*type*name"
                var parts = tag.Split('*');
                if (parts.Length >= 1 && int.TryParse(parts[0], out int ruleId))
                {
                    RecordRecentAccess(ruleId);
                }
                else
                {
                    LogHelper.Info("无法解析按钮tag: " + tag);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("处理按钮点击事件失败: " + ex.Message);
            }
        }


        /// <summary>
        /// Deletes the file and recreates an empty schema. The in-memory list and the INI cache
        /// time are left as they are, so the next LoadRulesList finds an empty table and fetches
        /// online.
        /// </summary>
        public static void ForceRecreateDatabase()
        {
            try
            {
                if (File.Exists(DatabasePath))
                {
                    File.Delete(DatabasePath);
                }
                InitializeDatabase();
            }
            catch (Exception ex)
            {
                LogHelper.Info("强制重新创建数据库失败: " + ex.Message);
            }
        }


        /// <summary>
        /// Returns true when reading all rows does not throw. InitializeDatabase may already have
        /// deleted and rebuilt the file before the read, so true can mean an empty new database.
        /// </summary>
        public static bool TestDatabaseConnection()
        {
            try
            {
                InitializeDatabase();
                var password = GetDatabasePassword();
                var testData = SqliteHelper.SelectAll<Miravik.SQLite.MetrologicalRule.MetrologicalRules>(DatabasePath, password);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("数据库连接测试失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Synchronous read of Resources\MetrologicalRules.json. On failure MetrologicalRulesLinks
        /// keeps its previous value, which is null until the first success.
        /// </summary>
        public static void LoadJson()
        {

            try
            {
                string jsonFileName = @"MetrologicalRules.json";
                string filePath = Path.Combine(MiravikInfo.CurrentPath, "Resources", jsonFileName);
                MetrologicalRulesLinks = JsonConvert.DeserializeObject<List<MetrologicalRulesJson>>(File.ReadAllText(filePath));
            }
            catch (Exception ex)
            {
                LogHelper.Info("Error loading MetrologicalRulesJson: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the JSON in the background only while MetrologicalRulesLinks is null, at most once
        /// per five minutes and one load at a time. Unlike WarmUpMenuAsync, the finally block does
        /// not move the retry time, so a failed load is retried five minutes after it started.
        /// </summary>
        public static void WarmUpLegacyJsonAsync()
        {
            if (MetrologicalRulesLinks != null ||
                DateTime.UtcNow.Ticks < Interlocked.Read(ref _nextJsonLoadUtcTicks) ||
                Interlocked.CompareExchange(ref _jsonLoadInProgress, 1, 0) != 0)
                return;

            Interlocked.Exchange(ref _nextJsonLoadUtcTicks, DateTime.UtcNow.Add(MenuRetryDelay).Ticks);
            Task.Run(() =>
            {
                try
                {
                    LoadJson();
                    // The ribbon is asked to refresh only after a successful load, so it
                    // re-queries the menus that returned the placeholder.
                    if (MetrologicalRulesLinks != null)
                        NotifyRibbonMenuChanged();
                }
                catch (Exception ex)
                {
                    LogHelper.Info("计量规则 JSON 目录后台加载失败: " + ex.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref _jsonLoadInProgress, 0);
                }
            });
        }

        /// <summary>
        /// Builds menu text from the JSON links whose Type matches, ignoring case. It returns the
        /// placeholder while the JSON is not loaded and an empty string when no link matches. Each
        /// pass puts "&lt;button id=" and the id in front of the text built so far and appends the
        /// label, onAction and tag parts after it.
        /// </summary>
        public static string GetMetrologicalRulesContentByTypeV2(string type)
        {
            var links = MetrologicalRulesLinks;
            if (links == null)
            {
                WarmUpLegacyJsonAsync();
                return LegacyJsonUnavailableMenu;
            }

            string content = "";
            var rulesList = links
                           .Where(r => string.Equals(r.Type, type, StringComparison.OrdinalIgnoreCase))
                           .ToList();

            if (!rulesList.Any())
            {
                LogHelper.Info($"未找到类型为 \"{type}\" 的任何规则。");
                return "";
            }

            foreach (var rule in rulesList)
            {
                content = $"<button id=" + rule.BtnId + content;
                content = content + $" Label=" + rule.Label;
                content = content + $" onAction=" + rule.OnAction;
                content = content + $" tag=" + rule.Tag + "/> /n";
            }

            content = $"<menu id=" + type + "V2" + $" Label=" + type + ">" + content;
            content += $"</menu>";

            return content;
        }

        /// <summary>
        /// Builds a ribbon menu from JSON links whose Type matches, ignoring case, in file order.
        /// Each button id gets the suffix "V2". It returns the placeholder while the JSON is not
        /// loaded and an empty string when no link matches.
        /// </summary>
        public static string GetMetrologicalRulesContentByType(string type)
        {
            var links = MetrologicalRulesLinks;
            if (links == null)
            {
                WarmUpLegacyJsonAsync();
                return LegacyJsonUnavailableMenu;
            }

            var rulesList = links
                           .Where(r => string.Equals(r.Type, type, StringComparison.OrdinalIgnoreCase))
                           .ToList();

            if (!rulesList.Any())
            {
                LogHelper.Info($"未找到类型为 \"{type}\" 的任何规则。");
                return string.Empty;
            }

            var sb = new StringBuilder();

            foreach (var rule in rulesList)
            {
                // 对某些属性进行转义（防止XML/HTML注入）
                var escapedLabel = rule.Label?.Replace("\"", "&quot;") ?? "";
                var escapedSuperTip = rule.SuperTip?.Replace("\"", "&quot;") ?? "";
                var escapedTag = rule.Tag?.Replace("\"", "&quot;") ?? "";

                sb.AppendFormat(@"<button 
    id=""{0}"" 
    supertip=""{1}"" 
    label=""{2}"" 
    tag=""{3}"" 
    onAction=""{4}"" />",
                    rule.BtnId + "V2", escapedSuperTip, escapedLabel, escapedTag, rule.OnAction);

                sb.AppendLine(); // 换行
            }

            var content = sb.ToString();
            content = "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>" + content;
            content += $"</menu>";

            return content;
        }

        /// <summary>
        /// Maps a ribbon control id to the Type text stored in the JSON and builds that menu.
        /// Example: "menuSpbtnMetrologicalRulesFJ" gives the placeholder id
        /// "btnLegacyRuleJsonUnavailableFJ" and the Type "房建". Any other id ends its placeholder id
        /// in "SZ" and is used as the Type unchanged.
        /// </summary>
        public static string GetMetrologicalRulesContentByTypeV3(string type)
        {
            // Each of the three menus gets its own placeholder button id instead of sharing one
            // id.
            var emptyMenu = LegacyJsonUnavailableMenu.Replace(
                "btnLegacyRuleJsonUnavailable",
                "btnLegacyRuleJsonUnavailable" + (type == "menuSpbtnMetrologicalRulesGL" ? "GL" : type == "menuSpbtnMetrologicalRulesFJ" ? "FJ" : "SZ"));
            // Ribbon菜单名称
            switch (type)
            {
                case "menuSpbtnMetrologicalRulesGL":
                    type = "公路";
                    break;
                case "menuSpbtnMetrologicalRulesFJ":
                    type = "房建";
                    break;
                case "menuSpbtnMetrologicalRulesSZ":
                    type = "市政";
                    break;
            }

            var links = MetrologicalRulesLinks;
            if (links == null)
            {
                WarmUpLegacyJsonAsync();
                return emptyMenu;
            }

            // 过滤指定 Type 的规则列表
            var rulesList = links
                           .Where(r => string.Equals(r.Type, type, StringComparison.OrdinalIgnoreCase))
                           .ToList();

            if (!rulesList.Any())
            {
                LogHelper.Info($"未找到类型为 \"{type}\" 的任何规则。");
                // Unlike the other builders, no matching rule gives the disabled placeholder
                // rather than an empty string.
                return emptyMenu;
            }

            string content = "";
            foreach (var rule in rulesList)
            {
                // SecurityElement.Escape encodes XML special characters in all four attributes.
                // Prepending each button reverses the JSON order in the finished menu.
                content = "<button id=\"" + System.Security.SecurityElement.Escape(rule.BtnId) + "\" label=\"" + System.Security.SecurityElement.Escape(rule.Label) + "\" onAction=\"" + System.Security.SecurityElement.Escape(rule.OnAction) + "\" tag=\"" + System.Security.SecurityElement.Escape(rule.Tag) + "\" />\n" + content;
            }

            content = "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>" + content;
            content += $"</menu>";

            return content;
        }

        /// <summary>
        /// Looks up a link by BtnId, ignoring case, and returns its RegionTxt. A blank id, JSON not
        /// loaded, no match or a null RegionTxt all give an empty string.
        /// </summary>
        public static string GetRegionTxtByBtnId(string btnId)
        {
            if (string.IsNullOrWhiteSpace(btnId) || MetrologicalRulesLinks == null)
                return string.Empty;

            return MetrologicalRulesLinks.FirstOrDefault(item =>
                       string.Equals(item.BtnId, btnId, StringComparison.OrdinalIgnoreCase))?.RegionTxt
                   ?? string.Empty;
        }

        /// <summary>
        /// Same case-insensitive BtnId lookup as GetRegionTxtByBtnId, returning the whole link or
        /// null.
        /// </summary>
        public static MetrologicalRulesJson GetRuleByBtnId(string btnId)
        {
            if (string.IsNullOrWhiteSpace(btnId) || MetrologicalRulesLinks == null || MetrologicalRulesLinks.Count == 0)
                return null;

            return MetrologicalRulesLinks.FirstOrDefault(item =>
                string.Equals(item.BtnId, btnId, StringComparison.OrdinalIgnoreCase));
        }



        /// <summary>
        /// Blocking download of a zipped MetrologicalRules.json for the logged-in user, skipped
        /// when nobody is logged in. It sends the local file's last write time (DateTime.MinValue
        /// when the file is missing) and unpacks a non-empty reply over the local JSON. It does not
        /// reload MetrologicalRulesLinks; LoadJson has to run afterwards for the new content to
        /// appear.
        /// </summary>
        public static void SyncRulesJson()
        {
            UserInfo user = UserSession.CurrentUser;
            if (user == null)
            {
                return;
            }

            int sessionUserId = user.Id;
            string xmlName = "MetrologicalRules.json";
            string fileName = xmlName.Replace(".json", ".zip");

            string localFilePath = Path.Combine(MiravikInfo.CurrentPath, "Resources", xmlName);
            string zipDest = Path.Combine(MiravikInfo.CurrentPath, "Resources", fileName);

            // Removes a zip left over from an earlier run, so the size check below only sees this
            // download.
            if (File.Exists(zipDest))
            {
                File.Delete(zipDest);
            }

            DateTime lastWriteTime = DateTime.MinValue;
            if (File.Exists(localFilePath))
            {
                var fileInfo = new FileInfo(localFilePath);
                lastWriteTime = fileInfo.LastWriteTime;
            }

            // Both query values are escaped with Uri.EscapeDataString because the timestamp
            // contains a space and colons.
            string url = $"{MiravikInfo.Domain}/serve/FunctionAPI.ashx?action=DownloadRuleJson&lastWriteTime={Uri.EscapeDataString(lastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"))}&fileName={Uri.EscapeDataString(fileName)}";
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                client.Timeout = TimeSpan.FromSeconds(30);

                try
                {
                    using (var request = BusinessApiRequest.Create(HttpMethod.Get, url, sessionUserId))
                    using (var response = client.SendAsync(request).GetAwaiter().GetResult())
                    {
                        response.EnsureSuccessStatusCode();

                        using (var stream = File.Create(zipDest))
                        {
                            response.Content.CopyToAsync(stream).GetAwaiter().GetResult();
                        }
                    }

                    // The user id was captured before the request. If the session changed or ended
                    // during the download, the file is not unpacked; a logout makes the left side
                    // null, which also differs.
                    if (UserSession.CurrentUser?.Id != sessionUserId)
                    {
                        return;
                    }

                    // An empty response body leaves a zero-length zip, which is not unpacked.
                    if (File.Exists(zipDest) && new FileInfo(zipDest).Length > 0)
                    {
                        try
                        {
                            ZipHelper.Decompress(zipDest, localFilePath);
                            LogHelper.Error("同步计量规则数据成功");
                        }
                        catch (Exception exception)
                        {
                            LogHelper.Error("下载 计量规则 解压 失败！<br/>" + exception.Message);
                        }
                    }
                }
                catch (Exception exception)
                {
                    LogHelper.Error("下载  计量规则 异常！<br/>" + exception.Message);
                }
            }
        }

        /// <summary>
        /// Runs on the WarmUpMenuAsync background thread. A non-empty local table is published and
        /// shown at once, and an online sync follows only when the cache is expired. An empty table
        /// leads to a blocking online fetch instead. When both give nothing, an empty list is
        /// published only if no list exists, so an earlier list is never replaced by an empty one.
        /// </summary>
        private static void LoadRulesList()
        {
            try
            {
                // 先从本地数据库加载，确保菜单立即可用
                var localData = LoadFromLocalDatabase();

                if (localData != null && localData.Count > 0)
                {
                    _metrologicalRules = localData;
                    NotifyRibbonMenuChanged();

                    if (IsCacheExpired())
                    {
                        // Runs synchronously on this same thread, so WarmUpMenuAsync's in-progress
                        // flag stays set until the online sync ends.
                        UpdateDataInBackground();
                    }
                }
                else
                {
                    var onlineData = LoadFromOnlineApi();
                    if (onlineData != null && onlineData.Count > 0)
                    {
                        // localData is empty on this branch, so every online rule comes back
                        // marked IsDataUpdated.
                        var updatedData = CompareAndMarkDataUpdates(onlineData, localData);
                        GetUpdatedDataCount(updatedData);

                        SaveToLocalDatabase(updatedData);
                        UpdateCacheTime();
                        _metrologicalRules = updatedData;
                        NotifyRibbonMenuChanged();
                    }
                    else if (_metrologicalRules == null)
                    {
                        _metrologicalRules = new List<Miravik.SQLite.MetrologicalRule.MetrologicalRules>();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("加载计量规则数据失败: " + ex.Message);
                if (_metrologicalRules == null)
                    _metrologicalRules = new List<Miravik.SQLite.MetrologicalRule.MetrologicalRules>();
            }
        }

        /// <summary>
        /// Online sync used when the local table already has data. It merges with stored rows,
        /// deletes per-rule files of changed rules, carries over newer in-memory access records,
        /// saves, stamps the cache time, publishes the list and refreshes the ribbon. An empty
        /// online result changes nothing, so the local data stays in use.
        /// </summary>
        private static void UpdateDataInBackground()
        {
            try
            {
                var onlineData = LoadFromOnlineApi();
                if (onlineData != null && onlineData.Count > 0)
                {
                    // 先获取本地数据进行差异比较
                    var localData = LoadFromLocalDatabase();
                    var updatedData = CompareAndMarkDataUpdates(onlineData, localData);

                    // 检查并删除有更新的数据库文件
                    if (GetUpdatedDataCount(updatedData) > 0)
                    {
                        // Removes Data\<FileName>.db for each rule that is new or whose
                        // EndEditTime moved forward.
                        DeleteUpdatedRuleDatabaseFiles(updatedData);
                    }

                    // 保留当前内存中`_metrologicalRules`的访问记录
                    if (_metrologicalRules != null && _metrologicalRules.Count > 0)
                    {
                        // Duplicate RuleId values in the in-memory list make ToDictionary throw,
                        // which ends this sync through the outer handler.
                        var recordDict = _metrologicalRules
                            .ToDictionary(x => x.RuleId, x => x);

                        foreach (var updatedRule in updatedData)
                        {
                            if (recordDict.TryGetValue(updatedRule.RuleId, out var memoryRecord))
                            {
                                // 只有当本地真的有记录时才保留
                                if (memoryRecord.RecordTime > updatedRule.RecordTime)
                                {
                                    updatedRule.IsRecord = memoryRecord.IsRecord;
                                    updatedRule.RecordTime = memoryRecord.RecordTime;
                                }
                            }
                        }
                    }

                    // 保存数据（SaveToLocalDatabase会再次合并访问记录）
                    SaveToLocalDatabase(updatedData);
                    UpdateCacheTime();
                    // The list is published only after it has been saved, so the database already
                    // holds what the menu shows.
                    _metrologicalRules = updatedData;

                    // 刷新菜单显示
                    try
                    {
                        // Calls RefreshMenu directly, and failures are logged at Error level
                        // instead of the Info level used by NotifyRibbonMenuChanged.
                        ExcelInterface.GetInstance().RefreshMenu();
                    }
                    catch (Exception menuEx)
                    {
                        LogHelper.Error("刷新菜单失败: " + menuEx.Message, menuEx);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("后台更新数据失败: " + ex.Message, ex);
            }
        }

        // 删除已更新的规则对应的本地数据库文件
        private static void DeleteUpdatedRuleDatabaseFiles(List<Miravik.SQLite.MetrologicalRule.MetrologicalRules> rules)
        {
            try
            {
                var dataDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                var dataRoot = Path.GetFullPath(dataDirectory);
                // The trailing separator keeps the prefix test from matching a sibling folder such
                // as "Data2" against "Data".
                if (!dataRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    dataRoot += Path.DirectorySeparatorChar;
                }

                var rulesToDelete = rules.Where(r => r.IsDataUpdated && !string.IsNullOrEmpty(r.FileName)).ToList();

                foreach (var rule in rulesToDelete)
                {
                    try
                    {
                        var fileName = rule.FileName;
                        if (!fileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                        {
                            fileName += ".db";
                        }

                        // GetFullPath resolves ".." parts and rooted names before the prefix test.
                        // Example: "abc" resolves to Data\abc.db and is deleted; "..\abc" resolves
                        // above Data and is skipped.
                        var filePath = Path.GetFullPath(Path.Combine(dataDirectory, fileName));
                        if (!filePath.StartsWith(dataRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            LogHelper.Info($"跳过数据目录之外的文件，规则ID: {rule.RuleId}, 文件名: {rule.FileName}");
                            continue;
                        }

                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"删除过期数据库文件失败，规则ID: {rule.RuleId}, 文件名: {rule.FileName}, 错误: {ex.Message}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"删除过期数据库文件失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Unconditional sync on the caller's thread, bypassing the WarmUpMenuAsync throttle and
        /// flag, and not refreshing the ribbon. Here the newer in-memory access records are merged
        /// after saving, so they reach only the published list and not the saved rows.
        /// </summary>
        public static void ForceRefreshData()
        {
            try
            {
                var onlineData = LoadFromOnlineApi();
                if (onlineData != null && onlineData.Count > 0)
                {
                    var localData = LoadFromLocalDatabase();
                    var updatedData = CompareAndMarkDataUpdates(onlineData, localData);

                    // 检查并删除有更新的数据库文件
                    if (GetUpdatedDataCount(updatedData) > 0)
                    {
                        DeleteUpdatedRuleDatabaseFiles(updatedData);
                    }

                    SaveToLocalDatabase(updatedData);
                    UpdateCacheTime();

                    // 保留内存中的访问记录
                    if (_metrologicalRules != null && _metrologicalRules.Count > 0)
                    {
                        var recordDict = _metrologicalRules
                            .ToDictionary(x => x.RuleId, x => x);

                        foreach (var updatedRule in updatedData)
                        {
                            if (recordDict.TryGetValue(updatedRule.RuleId, out var memoryRecord))
                            {
                                if (memoryRecord.RecordTime > updatedRule.RecordTime)
                                {
                                    updatedRule.IsRecord = memoryRecord.IsRecord;
                                    updatedRule.RecordTime = memoryRecord.RecordTime;
                                }
                            }
                        }
                    }

                    _metrologicalRules = updatedData;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("强制刷新数据失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Starts a throttled background load and builds the grouped menu from the current
        /// snapshot. The type and isRecord arguments do not affect the result. Before any data is
        /// loaded it returns a disabled placeholder.
        /// </summary>
        public static string GetMetrologicalRules(string type, bool isRecord)
        {
            WarmUpMenuAsync();

            // A local copy keeps the whole build on one list even if a background load publishes a
            // new one meanwhile.
            var rules = _metrologicalRules;
            if (rules == null || rules.Count == 0)
            {
                return "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>" +
                       "<button id='btnLegacyRulesUnavailable' label='目录暂不可用' enabled='false' />" +
                       "</menu>";
            }

            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>");

            GenerateGroupedMenuWithRecentPriority(stringBuilder, rules);

            stringBuilder.AppendLine("</menu>");
            return stringBuilder.ToString();
        }

        // 生成按分组显示的菜单，公路组优先，最近访问项目优先显示
        private static void GenerateGroupedMenuWithRecentPriority(StringBuilder stringBuilder, List<Miravik.SQLite.MetrologicalRule.MetrologicalRules> rules)
        {
            // 按类型分组，公路类型优先
            var groupedRules = rules
                .GroupBy(r => r.Type)
                .OrderBy(g => g.Key == "公路" ? 0 : 1) // 公路优先排序
                .ThenBy(g => g.Key)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var group in groupedRules)
            {
                var typeName = group.Key;
                var groupRules = group.Value;
                // Newest EndEditTime first; this order is used for filling up the section and for
                // the submenu.
                var orderedRules = groupRules.OrderByDescending(r => r.EndEditTime).ToList();

                // 获取最近访问的规则（最多5个）
                var recentRules = orderedRules
                    .Where(r => r.IsRecord)
                    .OrderByDescending(r => r.RecordTime)
                    .Take(5)
                    .ToList();
                var recentRuleIds = recentRules.Select(r => r.RuleId).ToHashSet();

                var displayedRules = new List<Miravik.SQLite.MetrologicalRule.MetrologicalRules>();
                var moreRules = new List<Miravik.SQLite.MetrologicalRule.MetrologicalRules>();

                // 首先添加最近访问的规则
                displayedRules.AddRange(recentRules);

                // 如果数量不足5个，从同类型中添加最新更新的规则来补足
                if (orderedRules.Count <= 5)
                {
                    // 总数不足5个，全部显示
                    displayedRules = orderedRules;
                }
                else
                {
                    // 总数超过5个，从未访问的规则中按更新时间补足
                    var additionalRules = orderedRules
                        .Where(r => !recentRuleIds.Contains(r.RuleId))
                        .Take(5 - displayedRules.Count)
                        .ToList();

                    displayedRules.AddRange(additionalRules);

                    // 准备"更多"菜单中的规则
                    var displayRuleIds = displayedRules.Select(r => r.RuleId).ToHashSet();
                    // Everything not shown directly goes to the submenu, still ordered by
                    // EndEditTime.
                    moreRules = orderedRules.Where(r => !displayRuleIds.Contains(r.RuleId)).ToList();
                }

                if (displayedRules.Any())
                {
                    // The id is random on every build; the title shows the Type text.
                    stringBuilder.AppendLine($"<menuSeparator id=\"{RandomHelper.GenerateUniqueId(9, false, true)}\" title=\"{typeName}\"/>");

                    // 直接显示的规则（最近访问的或更新的）
                    foreach (var rule in displayedRules)
                    {
                        stringBuilder.AppendLine($@"<button id=""btnMetrologicalRuleDetail_{rule.RuleId}"" ");
                        stringBuilder.AppendLine($@"label=""{rule.Name}"" ");
                        stringBuilder.AppendLine($@"onAction=""btnMetrologicalRuleDetail"" ");
                        // The tag is later split on '*' by HandleButtonClick, which reads the
                        // RuleId in front. The button id is built from the RuleId, so each id is
                        // tied to one rule.
                        stringBuilder.AppendLine($@"tag=""{rule.RuleId}*{rule.Type}*{rule.Name}"" />" + "\n");
                    }

                    // 如果有更多规则，添加"更多"菜单
                    if (moreRules.Any())
                    {
                        // The submenu id is random on every build, like the separator id.
                        stringBuilder.AppendLine($@"<menu id='{RandomHelper.GenerateUniqueId(9, false, true)}' label='更多'> ");

                        foreach (var rule in moreRules)
                        {
                            stringBuilder.AppendLine($@"<button id=""btnMetrologicalRuleDetail_{rule.RuleId}"" ");
                            stringBuilder.AppendLine($@"label=""{rule.Name}"" ");
                            stringBuilder.AppendLine($@"onAction=""btnMetrologicalRuleDetail"" ");
                            stringBuilder.AppendLine($@"tag=""{rule.RuleId}*{rule.Type}*{rule.Name}"" />" + "\n");
                        }

                        stringBuilder.AppendLine($@"</menu> ");
                    }
                }
            }

        }

        // 生成单个类型的菜单（用于加载更多）
        private static void GenerateTypeMenu(StringBuilder stringBuilder, string type)
        {
            var typeRules = MetrologicalRules
                .Where(r => string.Equals(r.Type, type, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (!typeRules.Any())
            {
                LogHelper.Info("未找到任何规则。");
                return;
            }

            stringBuilder.AppendLine($"<menuSeparator id=\"{RandomHelper.GenerateUniqueId(6, false, true)}\" title=\"{type}\"/>");

            foreach (var rule in typeRules)
            {
                stringBuilder.AppendLine($@"<button id=""btnMetrologicalRuleDetail_{rule.RuleId}"" ");
                stringBuilder.AppendLine($@"label=""{rule.Name}"" ");
                stringBuilder.AppendLine($@"onAction=""btnMetrologicalRuleDetail"" ");
                stringBuilder.AppendLine($@"tag=""{rule.RuleId}*{rule.Type}*{rule.Name}"" />" + "\n");
            }
        }

        // 获取菜单显示的中文名称
        private static string GetCNTypeName(string type)
        {
            switch (type)
            {
                case "menuSpbtnMetrologicalRulesGL1":
                    type = "公路";
                    break;
                case "menuSpbtnMetrologicalRulesFJ1":
                    type = "房建";
                    break;
                case "menuSpbtnMetrologicalRulesSZ1":
                    type = "市政";
                    break;
            }

            return type;
        }
    }
}
