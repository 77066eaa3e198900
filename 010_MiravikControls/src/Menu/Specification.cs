/*
 * Builds the dynamic menu XML for electronic specifications, grouped by work category, plus a
 * recent-visits menu, and tracks each user's pinned items and visit counts. A single shared
 * instance keeps a catalog and per-user lists under stateLock. PreloadSpecificationData starts one
 * background refresh at a time. That refresh reloads the user's INI entries and the cached catalog
 * file, fetches the catalog and pinned list from the server, writes a new cache, and pushes local
 * pin changes back. Every background result is tagged with identityGeneration, and results from
 * before a user change are discarded. MenuDataChanged tells the UI to rebuild its menus.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using Sunny.UI;
using Miravik.Common;
using Miravik.Model.Specification;
using Newtonsoft.Json;
using System.Net.Http.Headers;

namespace Miravik.Controls.Menu
{
    /// <summary>
    /// Menu builders and pin or visit handlers read a snapshot under stateLock and do file or
    /// network work outside it. Callers go through the lazy Instance, so one set of state and one
    /// refresh schedule is shared.
    /// </summary>
    public class Specification
    {
        /// <summary>
        /// Catalog endpoint, built once in the constructor from the configured domain.
        /// </summary>
        private readonly string ESURL;

        private const int RequestTimeoutSeconds = 5;
        /// <summary>
        /// Size limit of 20 MiB (20 × 1024 × 1024 = 20,971,520 bytes), applied to the cache file,
        /// to server responses and to serialized catalogs before they are saved.
        /// </summary>
        private const int MaxCatalogCacheBytes = 20 * 1024 * 1024;
        /// <summary>
        /// The next refresh time is pushed out by this amount as soon as a refresh starts, so menu
        /// callbacks that fire repeatedly start at most one attempt a minute while requests fail.
        /// </summary>
        private static readonly TimeSpan FailedRefreshCooldown = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan SuccessfulRefreshInterval = TimeSpan.FromMinutes(10);
        /// <summary>
        /// JSON deeper than 64 levels makes deserialization throw, and the callers' catch blocks
        /// treat that as a failed load.
        /// </summary>
        private static readonly JsonSerializerSettings CatalogJsonSettings = new JsonSerializerSettings
        {
            MaxDepth = 64
        };
        /// <summary>
        /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode and is handled
        /// like any other failed request. The 5-second timeout covers every call made through this
        /// shared client.
        /// </summary>
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds)
        };
        /// <summary>
        /// The last usable catalog. It is replaced only by another catalog that passes
        /// IsUsableCatalog, so a failed fetch keeps the previous menus.
        /// </summary>
        private RootObject resSpecification;
        /// <summary>
        /// Incremented on each user change. Background work captures it at start and discards its
        /// result if the value has changed since.
        /// </summary>
        private long identityGeneration;
        /// <summary>
        /// The user whose INI data is loaded into the lists. It stays 0 after a user change until
        /// LoadConfigForUser finishes, and pin or visit handlers return early while it does not
        /// match the current user.
        /// </summary>
        private int activeUserId;
        /// <summary>
        /// The running refresh, checked together with refreshGeneration so that only one refresh
        /// per generation runs at a time.
        /// </summary>
        private Task refreshTask;
        /// <summary>
        /// UTC time before which PreloadSpecificationData starts no new refresh. MinValue allows an
        /// immediate refresh.
        /// </summary>
        private DateTime nextRefreshUtc;
        private static readonly Lazy<Specification> LazyInstance =
            new Lazy<Specification>(() => new Specification());

        /// <summary>
        /// Raised after data that affects menu content changes. It can be raised from a thread-pool
        /// thread, and subscriber exceptions are logged and swallowed.
        /// </summary>
        public event Action MenuDataChanged;

        public static Specification Instance => LazyInstance.Value;

        //获取最近访问或置顶访问的菜单
        private List<DataItem> recentItems = new List<DataItem>(); // 存储最近最多5个访问的菜单项
        /// <summary>
        /// Mutable entries are changed in place under stateLock. A pin with TopState "0" stays in
        /// the list so its visit count remains.
        /// </summary>
        private List<ESTop> topItems = new List<ESTop>();//存储置顶访问的菜单项
        /// <summary>
        /// Slot i holds the ESId stored under INI key Top{i}. Example: {2, 17, 42} means Top1 is
        /// ESId 17 and Top2 is ESId 42; reserving ESId 55 makes it {3, 17, 42, 55} and returns 3.
        /// </summary>
        private List<int> FlagItem = new List<int> { 0 }; // 索引为0存储总数，后续元素存储ESId(标记规范是否已插入配置文件)
        /// <summary>
        /// Serializes whole config loads. The order is always configLoadLock then stateLock, and
        /// stateLock is never held while configLoadLock is taken.
        /// </summary>
        private readonly object configLoadLock = new object();
        private readonly object stateLock = new object();
        /// <summary>
        /// Generation whose INI data is in memory. Together with activeUserId it lets
        /// LoadConfigForUser skip a repeated load within one generation.
        /// </summary>
        private long loadedGeneration = -1;
        /// <summary>
        /// Generation of refreshTask. A still-running task from an older generation does not block
        /// a refresh for the new user.
        /// </summary>
        private long refreshGeneration = -1;
        public Specification()
        {
            ESURL = MiravikInfo.Domain + "/serve/SpecificationsAPI.ashx?action=Get_Electronic_Specifications";
        }

        /// <summary>
        /// The catalog cache lives under the local application data folder and is shared by all
        /// users of that Windows account. Per-user data goes to the INI file instead.
        /// </summary>
        private static string CatalogCachePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Miravik", "Cache", "ElectronicSpecifications.json");

        /// <summary>
        /// 0 stands for no signed-in user. Every per-user path treats userId ≤ 0 as anonymous and
        /// skips INI reads and writes.
        /// </summary>
        private static int CurrentUserId => Miravik.License.UserSession.CurrentUser?.Id ?? 0;

        /// <summary>
        /// Per-user INI section for recent visits. Example: user 7 gives "RecentlyVisited.User7".
        /// </summary>
        private static string RecentSection(int userId)
        {
            return $"RecentlyVisited.User{userId}";
        }

        private static string TopSection(int userId)
        {
            return $"TopList.User{userId}";
        }

        /// <summary>
        /// The user id goes in the query string, and the same id is also passed to the request
        /// factory in CallCloudServiceApiAsync.
        /// </summary>
        private static string TopUrl(int userId)
        {
            return MiravikInfo.Domain +
                $"/serve/SpecificationsAPI.ashx?action=Get_Specifications_Top&UserId={userId}";
        }

        /// <summary>
        /// Only starts the background refresh and returns at once. The data arrives later through
        /// MenuDataChanged.
        /// </summary>
        public void LoadConfig()
        {
            PreloadSpecificationData();
        }

        /// <summary>
        /// Clears the previous user's lists before anything can read them, and resets
        /// nextRefreshUtc so the refresh for the new user is not held back by the cooldown.
        /// Subscribers are notified first, so the menus rebuild empty, and again once the new data
        /// loads.
        /// </summary>
        public void NotifyUserChanged()
        {
            lock (stateLock)
            {
                identityGeneration++;
                activeUserId = 0;
                recentItems = new List<DataItem>();
                topItems = new List<ESTop>();
                FlagItem = new List<int> { 0 };
                nextRefreshUtc = DateTime.MinValue;
            }
            NotifyMenuDataChanged();
            PreloadSpecificationData();
        }

        /// <summary>
        /// Reads one user's recent and pinned entries from the INI file and the catalog from the
        /// cache file into local lists. It then swaps them in under stateLock only if the
        /// generation and signed-in user are still the same ones it started with.
        /// </summary>
        private void LoadConfigForUser(long generation, int userId)
        {
            bool changed = false;
            lock (configLoadLock)
            {
                lock (stateLock)
                {
                    // Skip if a user change made this call stale, or if this generation's data for
                    // this user is already loaded. Without the second check, every refresh would
                    // reread the INI file.
                    if (generation != identityGeneration ||
                        (loadedGeneration == generation && activeUserId == userId))
                        return;
                }

                try
                {
                    var localRecent = new List<DataItem>();
                    var localTop = new List<ESTop>();
                    var localFlag = new List<int> { 0 };
                    // Anonymous users and a missing INI path leave the lists empty, but the cached
                    // catalog is still read below.
                    if (userId > 0 && !string.IsNullOrEmpty(IniFunction.FileName))
                    {
                        try
                        {
                            for (int i = 0; i < 5; i++)
                            {
                                string visited = IniFunction.getString(
                                    RecentSection(userId), $"Visited{i}", null, IniFunction.FileName);
                                if (string.IsNullOrEmpty(visited))
                                    break;

                                string[] visitedParts = visited.Split(new[] { "/***/" }, StringSplitOptions.None);
                                if (visitedParts.Length >= 4 && int.TryParse(visitedParts[0], out int esId))
                                {
                                    localRecent.Add(new DataItem(visitedParts[3], new List<ChildItem>
                                    {
                                        new ChildItem(esId, visitedParts[1], visitedParts[2])
                                    }));
                                }
                            }

                            // Pins are Top1 upward in the seven-field format written by
                            // PersistTopItem, and the first empty key stops the scan. A malformed
                            // entry is skipped, and its slot keeps 0 in the flag list.
                            for (int i = 1; i <= 1000; i++)
                            {
                                string top = IniFunction.getString(
                                    TopSection(userId), $"Top{i}", null, IniFunction.FileName);
                                if (string.IsNullOrEmpty(top))
                                    break;

                                string[] topParts = top.Split(new[] { "/***/" }, StringSplitOptions.None);
                                if (topParts.Length >= 7 &&
                                    int.TryParse(topParts[0], out int esId) &&
                                    DateTime.TryParse(topParts[6], out DateTime foTime))
                                {
                                    var item = new ESTop
                                    {
                                        ESId = esId,
                                        ESName = topParts[1],
                                        ESUrl = topParts[2],
                                        WorksCategory = topParts[3],
                                        TopState = topParts[4],
                                        Visits = topParts[5],
                                        FOTime = foTime
                                    };
                                    localTop.Add(item);

                                    // Record the slot. Example: valid keys Top1 and Top2 give
                                    // localFlag {2, id1, id2}, so the next new pin reserves Top3.
                                    localFlag[0] = i;
                                    while (localFlag.Count <= i)
                                        localFlag.Add(0);
                                    localFlag[i] = esId;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn("[Specification] 电子规范用户菜单配置读取失败：" + ex.Message);
                        }
                    }

                    RootObject localCatalog = null;
                    if (File.Exists(CatalogCachePath))
                    {
                        try
                        {
                            FileInfo cacheInfo = new FileInfo(CatalogCachePath);
                            // A cache larger than the limit is ignored rather than read, so an
                            // oversized file cannot be loaded into memory.
                            if (cacheInfo.Length <= MaxCatalogCacheBytes)
                            {
                                string raw = File.ReadAllText(CatalogCachePath, Encoding.UTF8);
                                localCatalog = JsonConvert.DeserializeObject<RootObject>(raw, CatalogJsonSettings);
                            }
                            else
                            {
                                LogHelper.Warn("[Specification] 电子规范目录缓存超过大小限制，已忽略。");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn("[Specification] 电子规范目录缓存读取失败：" + ex.Message);
                        }
                    }

                    // The signed-in user can change while the files are read. Such a result is
                    // dropped without updating loadedGeneration, so the new user's refresh loads
                    // again.
                    if (CurrentUserId != userId)
                        return;

                    lock (stateLock)
                    {
                        if (generation != identityGeneration)
                            return;

                        activeUserId = userId;
                        recentItems = localRecent;
                        topItems = localTop;
                        FlagItem = localFlag;
                        // An unusable cached catalog does not replace one already in memory, but
                        // the user lists are still applied.
                        if (IsUsableCatalog(localCatalog))
                            resSpecification = localCatalog;
                        loadedGeneration = generation;
                        changed = true;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("[Specification] 电子规范本地配置加载失败：" + ex.Message);
                }
            }
            // Notify outside both locks so subscribers that call back into the menu builders do
            // not block on stateLock.
            if (changed)
                NotifyMenuDataChanged();
        }

        /// <summary>
        /// Starts a background refresh unless one is already running for this generation or the
        /// cooldown has not passed. The menu builders call it on every request, so it must return
        /// quickly.
        /// </summary>
        public void PreloadSpecificationData()
        {
            long generation;
            lock (stateLock)
            {
                generation = identityGeneration;
                if (refreshTask != null && !refreshTask.IsCompleted && refreshGeneration == generation)
                    return;
                if (DateTime.UtcNow < nextRefreshUtc)
                    return;

                // Set the one-minute cooldown before the task starts. If the process stops
                // mid-refresh, or the refresh throws, the next attempt still waits.
                nextRefreshUtc = DateTime.UtcNow.Add(FailedRefreshCooldown);
                refreshGeneration = generation;
                refreshTask = Task.Run(() => RefreshCatalogAndTopAsync(generation));
            }
        }

        /// <summary>
        /// Load local data first so the menus work offline. Then fetch the catalog and pins
        /// together, cache the catalog, seed or sync the pins, and finally set the next refresh
        /// time.
        /// </summary>
        private async Task RefreshCatalogAndTopAsync(long generation)
        {
            try
            {
                // The user id is read once, so every step of this refresh works for the same user
                // even if the session changes mid-way. IsCurrentUser catches such a change.
                int userId = CurrentUserId;
                LoadConfigForUser(generation, userId);
                if (!IsCurrentUser(generation, userId))
                    return;

                Task<RootObject> catalogTask = CallCloudServiceApiAsync<RootObject>(ESURL);
                // An anonymous user has no pin list, so a completed null task stands in for the
                // request.
                Task<TopObject> topTask = userId > 0
                    ? CallCloudServiceApiAsync<TopObject>(TopUrl(userId), userId)
                    : Task.FromResult<TopObject>(null);
                // CallCloudServiceApiAsync catches its own failures and returns null, so WhenAll
                // does not throw for a failed request and both results are read afterwards.
                await Task.WhenAll(catalogTask, topTask).ConfigureAwait(false);

                RootObject catalog = await catalogTask.ConfigureAwait(false);
                TopObject cloudTop = await topTask.ConfigureAwait(false);
                bool changed = false;
                bool persistTop = false;

                if (IsUsableCatalog(catalog))
                {
                    // The cache is written before the generation check, because the catalog does
                    // not belong to any one user.
                    SaveCatalogCache(catalog);
                    lock (stateLock)
                    {
                        if (generation != identityGeneration)
                            return;
                        resSpecification = catalog;
                    }
                    changed = true;
                }

                if (userId > 0 && cloudTop?.data != null && IsCurrentUser(generation, userId))
                {
                    // Null entries from the server are dropped before they are compared or cloned.
                    var cloudItems = cloudTop.data.Where(item => item != null).ToList();
                    List<ESTop> localSnapshot;
                    lock (stateLock)
                    {
                        if (generation != identityGeneration || activeUserId != userId)
                            return;
                        // Server pins are adopted only when no local pins exist, such as on a new
                        // machine. Otherwise local pins win and are pushed up by SyncTopDataAsync.
                        // The flag list is rebuilt so slot i matches key Top{i}, which
                        // PersistTopItems writes in the same order.
                        if (topItems.Count == 0 && cloudItems.Count > 0)
                        {
                            topItems = cloudItems.Select(CloneTop).ToList();
                            FlagItem = new List<int> { topItems.Count };
                            FlagItem.AddRange(topItems.Select(item => item.ESId));
                            persistTop = true;
                            changed = true;
                        }
                        // A cloned snapshot lets the sync compare values outside the lock while
                        // menu handlers change the live entries.
                        localSnapshot = topItems.Select(CloneTop).ToList();
                    }

                    if (persistTop)
                        PersistTopItems(userId, localSnapshot);
                    if (changed && IsCurrentUser(generation, userId))
                        NotifyMenuDataChanged();
                    // Runs after the notification, so the menus update without waiting for the
                    // one-by-one uploads.
                    await SyncTopDataAsync(generation, userId, localSnapshot, cloudItems).ConfigureAwait(false);
                }
                else if (changed && IsCurrentUser(generation, userId))
                {
                    NotifyMenuDataChanged();
                }

                lock (stateLock)
                {
                    if (generation == identityGeneration)
                    {
                        // Retry in one minute if the catalog was unusable or a signed-in user's
                        // pin fetch failed, and otherwise in ten minutes. Example: catalog fine
                        // and user 7's pins null gives one minute.
                        nextRefreshUtc = DateTime.UtcNow.Add(
                            !IsUsableCatalog(catalog) || (userId != 0 && cloudTop?.data == null)
                                ? FailedRefreshCooldown
                                : SuccessfulRefreshInterval);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a save or INI error, ends this refresh and keeps the
                // one-minute retry.
                LogHelper.Warn("[Specification] 电子规范后台刷新失败：" + ex.Message);
                lock (stateLock)
                {
                    if (generation == identityGeneration)
                        nextRefreshUtc = DateTime.UtcNow.Add(FailedRefreshCooldown);
                }
            }
        }

        /// <summary>
        /// The user id is checked before the lock is taken, so a session change is seen without
        /// waiting on stateLock. It also requires that this generation's config has been loaded for
        /// that user.
        /// </summary>
        private bool IsCurrentUser(long generation, int userId)
        {
            if (CurrentUserId != userId)
                return false;
            lock (stateLock)
            {
                return generation == identityGeneration && activeUserId == userId;
            }
        }

        /// <summary>
        /// Sends a GET through the request factory, with the expected user id for the pin list and
        /// 0 for the catalog. On any failure, including non-success status, oversized or invalid
        /// JSON, the error is logged and default(T) is returned, which is null for the model
        /// classes.
        /// </summary>
        private static async Task<T> CallCloudServiceApiAsync<T>(string apiUrl, int expectedUserId = 0)
        {
            try
            {
                using (HttpRequestMessage request = Miravik.License.BusinessApiRequest.Create(HttpMethod.Get, apiUrl, expectedUserId))
                using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    // ContentLength is null when the header is missing, and the lifted comparison
                    // is then false. The byte count check after reading also covers that case.
                    if (response.Content.Headers.ContentLength > MaxCatalogCacheBytes)
                        throw new InvalidDataException("响应超过目录大小限制");

                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (Encoding.UTF8.GetByteCount(body) > MaxCatalogCacheBytes)
                        throw new InvalidDataException("响应超过目录大小限制");
                    return JsonConvert.DeserializeObject<T>(body, CatalogJsonSettings);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[Specification] 云端请求失败：" + ex.Message);
                return default(T);
            }
        }

        /// <summary>
        /// Writes to a unique temporary file and then replaces or moves it over the cache. A reader
        /// therefore sees either the old file or the complete new one, never a partly written file.
        /// </summary>
        private static void SaveCatalogCache(RootObject catalog)
        {
            string temporaryPath = null;
            try
            {
                string path = CatalogCachePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                string serialized = JsonConvert.SerializeObject(catalog);
                // A catalog that would serialize past the limit is not saved, because
                // LoadConfigForUser would ignore it anyway.
                if (Encoding.UTF8.GetByteCount(serialized) > MaxCatalogCacheBytes)
                    throw new InvalidDataException("目录超过缓存大小限制");
                File.WriteAllText(temporaryPath, serialized, Encoding.UTF8);
                if (File.Exists(path))
                    File.Replace(temporaryPath, path, null);
                else
                    File.Move(temporaryPath, path);
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[Specification] 保存电子规范目录缓存失败：" + ex.Message);
            }
            finally
            {
                try
                {
                    // Removes the temporary file left behind when the write or replace failed.
                    // Errors here are swallowed so they do not hide the logged one.
                    if (temporaryPath != null && File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A field-by-field copy, used for snapshots and persistence so that data written or
        /// compared outside the lock is not changed by concurrent pin or visit updates.
        /// </summary>
        private static ESTop CloneTop(ESTop item)
        {
            return new ESTop
            {
                ESId = item.ESId,
                ESName = item.ESName,
                ESUrl = item.ESUrl,
                WorksCategory = item.WorksCategory,
                TopState = item.TopState,
                Visits = item.Visits,
                FOTime = item.FOTime
            };
        }

        /// <summary>
        /// A catalog counts as usable only if it has at least one non-null category with a
        /// non-blank WorkCategory. An empty or malformed reply therefore never replaces a good
        /// catalog or cache.
        /// </summary>
        private static bool IsUsableCatalog(RootObject catalog)
        {
            return catalog?.data != null &&
                catalog.data.Any(item => item != null &&
                    !string.IsNullOrWhiteSpace(item.WorkCategory));
        }

        /// <summary>
        /// Writes items as Top1, Top2 and so on in order. This matches the flag list built from the
        /// same order, but keys past the item count are not cleared.
        /// </summary>
        private static void PersistTopItems(int userId, IEnumerable<ESTop> items)
        {
            if (userId <= 0 || string.IsNullOrEmpty(IniFunction.FileName))
                return;
            int index = 0;
            foreach (ESTop item in items)
            {
                index++;
                IniFunction.writeString(
                    TopSection(userId), $"Top{index}",
                    $"{item.ESId}/***/{item.ESName}/***/{item.ESUrl}/***/{item.WorksCategory}/***/{item.TopState}/***/{item.Visits}/***/{item.FOTime}",
                    IniFunction.FileName);
            }
        }

        /// <summary>
        /// Exceptions from any subscriber are logged, so they do not end a background refresh or a
        /// menu callback.
        /// </summary>
        private void NotifyMenuDataChanged()
        {
            try
            {
                MenuDataChanged?.Invoke();
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[Specification] Ribbon 刷新通知失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Upload happens as part of the background refresh, so this only triggers one, subject to
        /// the same cooldown and single-run rules.
        /// </summary>
        public void UploadCloudData()
        {
            PreloadSpecificationData();
        }

        //比较本地置顶数据和云端置顶数据
        private async Task SyncTopDataAsync(
            long generation, int userId, List<ESTop> localTop, List<ESTop> cloudTop)
        {
            // Pushes local pins the server lacks (Add) or whose Visits, TopState or FOTime differ
            // (Update), matching by ESId. The user is checked again before each request, so a user
            // change stops the sync part way.
            foreach (var item in localTop)
            {
                if (!IsCurrentUser(generation, userId))
                    return;

                var cloudData = cloudTop.FirstOrDefault(old => old.ESId == item.ESId);
                    
                if (cloudData == null || cloudData.Visits != item.Visits || cloudData.TopState != item.TopState || cloudData.FOTime != item.FOTime)
                {
                    string action = cloudData == null ? "Add_Specifications_Top" : "Update_Specifications_Top";
                    string url = MiravikInfo.Domain + "/serve/SpecificationsAPI.ashx?action=" + action;
                    var fields = new Dictionary<string, string>
                    {
                        { "UserId", userId.ToString() },
                        { "ESId", item.ESId.ToString() },
                        { "TopState", item.TopState ?? "0" },
                        { "Visits", item.Visits ?? "0" },
                        { "FOTime", item.FOTime.ToString("yyyy-MM-dd HH:mm:ss") }
                    };
                    await SendSpecificationTopRequestAsync(url, userId, fields).ConfigureAwait(false);
                }
            }
        }

        private static async Task SendSpecificationTopRequestAsync(
            string url, int userId, Dictionary<string, string> fields)
        {
            try
            {
                using (HttpRequestMessage request = Miravik.License.BusinessApiRequest.Create(HttpMethod.Post, url, userId))
                {
                    request.Content = new FormUrlEncodedContent(fields);
                    using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                        response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[Specification] 同步置顶数据失败：" + ex.Message);
            }
        }
       
        /// <summary>
        /// 动态生成置顶菜单xml
        /// </summary>
        /// <param name="workCategory">工程领域</param>
        /// <returns></returns>
        public string GetMenuXml(string workCategory)
        {
            // The refresh is triggered but not awaited. This call builds from the current snapshot
            // and MenuDataChanged prompts a rebuild later.
            PreloadSpecificationData();
            RootObject catalog;
            List<ESTop> localTopItems;
            lock (stateLock)
            {
                catalog = resSpecification;
                localTopItems = topItems
                    .Where(item => item != null && item.TopState == "1"
                        && item.WorksCategory == workCategory)
                    .Select(CloneTop).ToList();
            }
            // If no catalog is available yet, return one disabled placeholder button. The id
            // suffix from CategorySuffix keeps the ids different across the five category menus.
            if (!IsUsableCatalog(catalog))
                return "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'><button id='specCatalogUnavailable" +
                    CategorySuffix(workCategory) + "' label='目录暂不可用' enabled='false'/></menu>";
            string menuContent = "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>";
            int buttonIndex = 0;
            menuContent += "<menuSeparator id='TopMenu' title='置顶'/>";
            //获取置顶菜单
            List<ESTop> topMenuItems = new List<ESTop>();
            // Only pins with TopState "1" for this category reach this point, filtered in the
            // snapshot above.
            if (localTopItems.Count > 0)
            {
                //使用Linq表达式，对相同ESId、ESUrl和WorksCategory的菜单去重，只保留最近置顶的菜单

                foreach (var group in localTopItems.GroupBy(item => new { item.ESId, item.ESUrl, item.WorksCategory }))
                {
                    // For duplicates of ESId, URL and category, keep the one pinned most recently.
                    // Example: two entries for ESId 12 pinned at 09:00 and 10:00 keep the 10:00
                    // one.
                    var latestItem = group.OrderByDescending(item => item.FOTime).First();
                    topMenuItems.Add(latestItem);
                }
                //创建菜单xml
                foreach (var item in topMenuItems)
                {
                    menuContent += $"<splitButton id='splitTopBtn{workCategory}-{++buttonIndex}'>";
                    menuContent += $"<button id='TopbtnTopUp_{item.ESId}_{workCategory}' getImage='GetImage' label='{XmlAttribute(item.ESName?.Replace("*", ""))}' onAction='OnButtonClick' tag='公路造价*{XmlAttribute(item.ESUrl)}'/>";
                    menuContent += $"<menu id='Topmenu-{buttonIndex}' supertip='顶置菜单'>";
                    menuContent += $"<button id='TopbtnPin_{item.ESId}_{workCategory}' label='取消顶置' supertip='点击取消置顶' onAction='CancelPinButtonClick' tag='公路造价*{XmlAttribute(item.ESUrl)}'/>";
                    menuContent += "</menu>";
                    menuContent += "</splitButton>";
                }
            }
            //获取当前工程领域的规范列表菜单
            DataItem menuItem = catalog.data.FirstOrDefault(i => i?.WorkCategory == workCategory);
            if (menuItem?.children == null)
            {
                return "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'></menu>";
            }
            var highwayChildren = menuItem.children.Where(item => item != null).ToList();
            // For this category, any server "MoreData" entry is replaced by one built here and
            // placed first.
            if (workCategory == "公路")
            {
                highwayChildren.RemoveAll(item => item.ESURL == "MoreData");
                //屏蔽“更多”下拉菜单
                int num = int.MaxValue; //最大的正整数
                // The id is int.MaxValue − 0 − 1 = 2147483646 while the list is empty, which keeps
                // it apart from catalog ids. Each entry is inserted at index 0, so the entry ends
                // up at the head of the list.
                List<ChildItem> childItems = new List<ChildItem>();
                // 添加最后一个菜单项
                childItems.Add(new ChildItem(num - childItems.Count - 1, "更多", "MoreData"));
                childItems.ForEach(item => highwayChildren.Insert(0, item));
            }
            menuContent += "<menuSeparator id='ESMenu' title='规范列表'/>"; //添加分割线
            //创建规范列表菜单
            foreach (var item in highwayChildren)
            {
                
                menuContent += $"<splitButton id='splitESBtn{workCategory}-{++buttonIndex}'>";
                // A leading asterisk marks a starred item: it gets an image and an id with the
                // "ESbtnStar_" prefix, and all asterisks are removed from the label.
                if (item.ESName?.StartsWith("*") ?? false)
                {
                    //创建带有星标的按钮
                    menuContent += $"<button id='ESbtnStar_{item.id}_{workCategory}' getImage='GetImage' label='{XmlAttribute(item.ESName?.Replace("*", ""))}' onAction='OnButtonClick' tag='公路造价*{XmlAttribute(item.ESURL)}'/>";
                }
                else
                {
                    //创建不带星标的按钮
                    menuContent += $"<button id='ESbtn_{item.id}_{workCategory}' label='{XmlAttribute(item.ESName)}' onAction='OnButtonClick' tag='公路造价*{XmlAttribute(item.ESURL)}'/>";
                }

                menuContent += $"<menu id='ESmenu-{buttonIndex}' supertip='顶置菜单'>";
                // An item counts as pinned when its name and URL match a pinned entry, not its
                // ESId, the same key SetPin and CancelPin use. The sub-menu then offers unpin
                // instead of pin.
                if (topMenuItems.Any(top => top.ESName == item.ESName && top.ESUrl == item.ESURL))
                {
                    //取消置顶按钮
                    menuContent += $"<button id='ESbtnPin_{item.id}_{workCategory}' label='取消顶置' supertip='点击取消置顶' onAction='CancelPinButtonClick' tag='公路造价*{XmlAttribute(item.ESURL)}'/>";
                }
                else
                {
                    //置顶按钮
                    menuContent += $"<button id='ESbtnPin_{item.id}_{workCategory}' label='置顶' supertip='点击置顶' onAction='PinButtonClick' tag='公路造价*{XmlAttribute(item.ESURL)}' />";
                }

                menuContent += "</menu>";
                menuContent += "</splitButton>";
            }


            menuContent += "</menu>";//菜单结束
            return menuContent;
        }

        /// <summary>
        /// SecurityElement.Escape escapes &amp;, &lt;, &gt;, quotes and apostrophes, so values are
        /// safe inside the single-quoted attributes. Null becomes an empty string.
        /// </summary>
        private static string XmlAttribute(string value)
        {
            return System.Security.SecurityElement.Escape(value ?? string.Empty);
        }

        /// <summary>
        /// Maps the five known category strings to short codes for placeholder ids. Any other
        /// category gets "Other".
        /// </summary>
        private static string CategorySuffix(string category)
        {
            switch (category)
            {
                case "公路": return "GL";
                case "水利": return "SL";
                case "房建": return "FJ";
                case "土建": return "TJ";
                case "市政": return "SZ";
                default: return "Other";
            }
        }
        //获取菜单内容
        public string GetSpecificationContent(string id)
        {
            // Unknown ids fall through and return this empty string.
            string menuContent = "";
            switch (id)
            {
                case "dynamicMenuGL":
                    return GetMenuXml("公路");
                case "dynamicMenuSL":
                    return GetMenuXml("水利");
                case "dynamicMenuFJ":
                    return GetMenuXml("房建");
                case "dynamicMenuTJ":
                    return GetMenuXml("土建");
                case "dynamicMenuSZ":
                    return GetMenuXml("市政");
                case "dynamicMenuRecent":
                    List<DataItem> recentSnapshot;
                    lock (stateLock) { recentSnapshot = recentItems.ToList(); }
                    menuContent = "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>";
                    int visitIndex = 0;
                    foreach (var item in recentSnapshot)
                    {
                        menuContent += $"<button id='ReVisbtn-{++visitIndex}' label='{XmlAttribute(item.children.First().ESName)}' onAction='OnButtonClick' tag='{item.children.First().id}/***/{XmlAttribute(item.children.First().ESName)}/***/{XmlAttribute(item.children.First().ESURL)}/***/{XmlAttribute(item.WorkCategory)}' />";
                    }
                    // With no visits, a disabled placeholder button keeps the menu from being
                    // empty.
                    if (visitIndex == 0)
                        menuContent += "<button id='specRecentEmpty' label='暂无最近访问' enabled='false' />";
                    menuContent += "</menu>";
                    break;
                default:
                    break;
            }
            return menuContent;

        }

        public bool GetSpecificationVisible(string id)
        {
            // Only the five category menus are shown, and only when the catalog has their
            // category.
            if (id != "dynamicMenuGL" && id != "dynamicMenuSL" && id != "dynamicMenuFJ"
                && id != "dynamicMenuTJ" && id != "dynamicMenuSZ")
                return false;

            PreloadSpecificationData();
            RootObject catalog;
            lock (stateLock) { catalog = resSpecification; }
            // Without a catalog, all five stay visible so they can show the "unavailable"
            // placeholder from GetMenuXml.
            if (!IsUsableCatalog(catalog))
                return true;
            switch (id)
            {
                case "dynamicMenuGL":
                    return catalog.data.Any(i => i?.WorkCategory == "公路");
                case "dynamicMenuSL":
                    return catalog.data.Any(i => i?.WorkCategory == "水利");
                case "dynamicMenuFJ":
                    return catalog.data.Any(i => i?.WorkCategory == "房建");
                case "dynamicMenuTJ":
                    return catalog.data.Any(i => i?.WorkCategory == "土建");
                case "dynamicMenuSZ":
                    return catalog.data.Any(i => i?.WorkCategory == "市政");
                default:
                    return false;
            }
        }
        //置顶菜单添加按钮回调函数
        public void SetPin(string tag)
        {
            if (string.IsNullOrEmpty(tag))
            {
                MessageBox.Show("无法获取到规范信息！");
                return;
            }
            // Expects underscore-separated parts with the id second and the category third, the
            // layout of the pin button ids. Example: "ESbtnPin_12_category" gives id 12. Other
            // input is ignored silently.
            var str = tag.Split('_');
            if (str.Length < 3 || !int.TryParse(str[1], out int esid))
                return;

            int userId = CurrentUserId;
            if (userId <= 0)
                return;
            ESTop persisted;
            int index;
            lock (stateLock)
            {
                // Pins are refused until LoadConfigForUser has loaded this user's data, so a later
                // load cannot overwrite the change in memory.
                if (activeUserId != userId)
                    return;
                string workCategory = str[2];
                var childItem = resSpecification?.data?
                    .FirstOrDefault(i => i?.WorkCategory == workCategory)?
                    .children?.FirstOrDefault(i => i != null && i.id == esid);
                if (childItem == null)
                    return;
                // An existing entry is found by name and URL. Re-pinning it updates its state and
                // time rather than adding a duplicate, and its visit count is kept.
                var existing = topItems.FirstOrDefault(
                    top => top.ESName == childItem.ESName
                    && top.ESUrl == childItem.ESURL);
                if (existing == null)
                {
                    existing = new ESTop
                    {
                        ESId = esid,
                        ESName = childItem.ESName,
                        ESUrl = childItem.ESURL,
                        WorksCategory = workCategory,
                        TopState = "1",
                        Visits = "0",
                        FOTime = DateTime.Now
                    };
                    topItems.Add(existing);
                }
                else
                {
                    existing.TopState = "1";
                    existing.FOTime = DateTime.Now;
                }
                // The INI slot is reserved under the lock so two concurrent pins cannot get the
                // same Top{n}. Only the clone is written afterwards.
                index = FindOrReserveTopIndex(existing.ESId);
                persisted = CloneTop(existing);
            }
            PersistTopItem(userId, index, persisted);
        }

        public void CancelPin(string tag)
        {
            if (string.IsNullOrEmpty(tag))
            {
                MessageBox.Show("无法获取到规范信息！");
                return;
            }
            var str = tag.Split('_');
            if (str.Length < 3 || !int.TryParse(str[1], out int esid))
                return;
            int userId = CurrentUserId;
            if (userId <= 0)
                return;
            ESTop persisted;
            int index;
            lock (stateLock)
            {
                if (activeUserId != userId)
                    return;
                string workCategory = str[2];
                var childItem = resSpecification?.data?
                    .FirstOrDefault(i => i?.WorkCategory == workCategory)?
                    .children?.FirstOrDefault(i => i?.id == esid);
                if (childItem == null) return;
                var existing = topItems.FirstOrDefault(
                    top => top.ESName == childItem.ESName
                    && top.ESUrl == childItem.ESURL);
                // Unpinning something never pinned or visited does nothing. Otherwise the entry
                // stays with TopState "0", so GetMenuXml's filter drops it while its visit count
                // remains.
                if (existing == null) return;
                existing.TopState = "0";
                existing.FOTime = DateTime.Now;
                index = FindOrReserveTopIndex(existing.ESId);
                persisted = CloneTop(existing);
            }
            PersistTopItem(userId, index, persisted);
        }

        /// <summary>
        /// Returns the existing slot for esid, or appends a new one after the highest used slot.
        /// Indices start at 1 because slot 0 holds the count. Example: {2, 17, 42} with 42 returns
        /// 2; with 55 it becomes {3, 17, 42, 55} and returns 3.
        /// </summary>
        private int FindOrReserveTopIndex(int esid)
        {
            int existing = FlagItem.IndexOf(esid);
            if (existing > 0)
                return existing;
            int nextIndex = FlagItem[0] + 1;
            while (FlagItem.Count <= nextIndex)
                FlagItem.Add(0);
            FlagItem[0] = nextIndex;
            FlagItem[nextIndex] = esid;
            return nextIndex;
        }

        /// <summary>
        /// Rewrites only the one key. FOTime uses the default DateTime format, which
        /// LoadConfigForUser reads back with DateTime.TryParse.
        /// </summary>
        private static void PersistTopItem(int userId, int index, ESTop item)
        {
            if (userId <= 0 || string.IsNullOrEmpty(IniFunction.FileName))
                return;
            IniFunction.writeString(
                TopSection(userId), $"Top{index}",
                $"{item.ESId}/***/{item.ESName}/***/{item.ESUrl}/***/{item.WorksCategory}/***/{item.TopState}/***/{item.Visits}/***/{item.FOTime}",
                IniFunction.FileName);
        }

        /// <summary>
        /// Looks up an item's URL and name by the id in parts[1] and the category in parts[2]. For
        /// a loaded signed-in user it also records the visit: recent list, visit count and INI
        /// writes. Returns null if the item is not in the catalog.
        /// </summary>
        public string GetSpecificationAddress(string[] parts, out string name)
        {
            name = string.Empty;
            if (parts == null || parts.Length < 3 || !int.TryParse(parts[1], out int id))
                return null;
            int userId = CurrentUserId;
            ESTop persisted;
            int index;
            List<DataItem> recentSnapshot;
            lock (stateLock)
            {
                string workCategory = parts[2];
                var childItem = resSpecification?.data?
                    .FirstOrDefault(i => i?.WorkCategory == workCategory)?
                    .children?.FirstOrDefault(i => i != null && i.id == id);
                if (childItem == null)
                    return null;
                string itemName = childItem.ESName;
                name = itemName;
                string url = childItem.ESURL;
                // Anonymous users, or users whose data has not loaded yet, still get the URL, but
                // nothing is recorded.
                if (userId <= 0 || activeUserId != userId)
                    return url;

                // Recent visits are matched by name and URL. A repeat visit moves to the front,
                // and a sixth entry pushes out the oldest, so the list holds at most five.
                var existingVisit = recentItems.FirstOrDefault(
                    candidate => candidate.children.First().ESName == itemName
                    && candidate.children.First().ESURL == url);
                if (existingVisit != null)
                    recentItems.Remove(existingVisit);
                else
                    existingVisit = new DataItem(workCategory, new List<ChildItem>
                    {
                        new ChildItem(id, itemName, url)
                    });
                recentItems.Insert(0, existingVisit);
                if (recentItems.Count > 5)
                    recentItems.RemoveAt(recentItems.Count - 1);

                var visit = topItems.FirstOrDefault(
                    existing => existing.ESName == itemName && existing.ESUrl == url);
                if (visit == null)
                {
                    visit = new ESTop
                    {
                        ESId = id,
                        ESName = itemName,
                        ESUrl = url,
                        WorksCategory = workCategory,
                        TopState = "0",
                        Visits = "0",
                        FOTime = DateTime.Now
                    };
                    topItems.Add(visit);
                }
                // A missing or non-numeric count parses as 0, so it becomes "1". Example: "4"
                // becomes "5". The visit time also updates, which makes SyncTopDataAsync send an
                // Update on the next refresh.
                int.TryParse(visit.Visits, out int visits);
                visit.Visits = (visits + 1).ToString();
                visit.FOTime = DateTime.Now;
                index = FindOrReserveTopIndex(visit.ESId);
                persisted = CloneTop(visit);
                recentSnapshot = recentItems.ToList();
            }
            PersistTopItem(userId, index, persisted);
            // Rewrites Visited0 onward from the snapshot in current order. Because the list never
            // shrinks, keys beyond its length do not occur.
            if (!string.IsNullOrEmpty(IniFunction.FileName))
            {
                for (int i = 0; i < recentSnapshot.Count; i++)
                {
                    var child = recentSnapshot[i].children.First();
                    IniFunction.writeString(
                        RecentSection(userId), $"Visited{i}",
                        $"{child.id}/***/{child.ESName}/***/{child.ESURL}/***/{recentSnapshot[i].WorkCategory}",
                        IniFunction.FileName);
                }
            }
            // The URL comes from the cloned pin entry, which matches the catalog URL because
            // entries are found by that URL.
            return persisted.ESUrl;
        }

        /// <summary>
        /// 返回指示的清单名称的字符串文件
        /// </summary>
        /// <param name="resourceName">在程序集清单中指定清单名称</param>
        /// <returns>返回一个包含清单指定清单的文本文件的字符串</returns>
        public string GetResourceText(string resourceName)
        {
            // Resource names are matched without regard to case. The first match is read to the
            // end, and null is returned when no name matches.
            Assembly assem = Assembly.GetExecutingAssembly();
            string[] resourceNames = assem.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(assem.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }
    }
}
