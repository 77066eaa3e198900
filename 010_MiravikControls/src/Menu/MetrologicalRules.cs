/*
 * Keeps a short list of recently visited rules, stores it in an INI section, mirrors it to a
 * remote service and renders it as an Office ribbon dynamic menu. GetMetrologicalRulesContent
 * reloads the list through LoadRules. When the section is empty, LoadRules starts a throttled
 * background fetch that writes at most MaxQueueSize entries and then refreshes the ribbon. AddRule
 * moves a rule to the newest end, rewrites the section and posts the comma-joined list in the
 * background, one upload at a time. The singleton holds the queue and throttling state that these
 * calls share.
 */
using Miravik.Common;
using Miravik.License;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Miravik.Controls.Menu
{

    public class MetrologicalRules
    {
        /// <summary>
        /// Set under _recentRulesLoadSync while a background fetch runs, so a second fetch cannot
        /// start alongside it.
        /// </summary>
        private bool _recentRulesLoadInProgress;
        private static readonly TimeSpan RecentRulesRetryDelay = TimeSpan.FromMinutes(5);

        public static MetrologicalRules _instance;
        public static MetrologicalRules Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MetrologicalRules();
                }
                return _instance;
            }
        }

        private readonly object _recentRulesLoadSync = new object();
        /// <summary>
        /// Earliest time a new fetch may start. It moves 5 minutes ahead when a fetch begins, or 15
        /// seconds ahead when no user is signed in.
        /// </summary>
        private DateTime _nextRecentRulesLoadUtc = DateTime.MinValue;
        /// <summary>
        /// Lets only one upload run at a time, so posts from quick successive AddRule calls do not
        /// overlap.
        /// </summary>
        private readonly SemaphoreSlim _recentRulesUploadGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The oldest rule sits at the head and the newest at the tail, and INI key index 0 holds
        /// the head.
        /// </summary>
        public Queue<string> RecentlyRulesQueue = new Queue<string>();

        /// <summary>
        /// Also caps how many INI keys are read and how many fetched rules are written.
        /// </summary>
        public int MaxQueueSize = 5;

        public MetrologicalRules()
        {
        }
        public string GetMetrologicalRulesContent(string id)
        {
            LoadRules();
            string content = "";
            // Each entry is prepended, so the menu lists the newest first: for queue [A,B,C] the
            // output shows C, B, A with ids RecentlyVisitedRules2, 1, 0.
            int index = 0;
            using (Queue<string>.Enumerator enumerator = RecentlyRulesQueue.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    string rule = enumerator.Current;
                    // The label is the text before the first '@', XML-escaped so it can sit inside
                    // the attribute.
                    var name = System.Security.SecurityElement.Escape(rule.Split('@')[0]) ?? "";
                    content = $"<button id=\"RecentlyVisitedRules{index}\" " + "label=\"" + name + "\" onAction=\"BtnDomesticStandardList_Click\" tag=\"公路造价*最近访问\" />\n" + content;
                    index++;
                }
            }
            // An empty queue yields a single disabled placeholder, so the menu is never blank.
            if (index == 0)
            {
                content = "<button id=\"btnRecentRulesUnavailable\" label=\"目录暂不可用\" enabled=\"false\" />";
            }
            content = "<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>" + content;
            content += "</menu>";
            return content;
        }
        public void LoadRules()
        {
            // Rebuilds the queue from the INI file on every call. Reading stops at the first
            // missing or blank key, so any keys after a gap are ignored.
            RecentlyRulesQueue.Clear();
            for (int i = 0; i < MaxQueueSize; i++)
            {
                var recentlyRules = IniFunction.getString("RecentlyVisitedRules", $"RecentlyVisitedRules{i}", null, IniFunction.FileName);
                if (string.IsNullOrWhiteSpace(recentlyRules)) break;
                RecentlyRulesQueue.Enqueue(recentlyRules);
            }

            if (RecentlyRulesQueue.Count == 0)
            {
                // Returns at once; until the fetch writes keys and refreshes the ribbon, the menu
                // shows the placeholder.
                WarmUpRecentRulesAsync();
            }
        }

        public void WarmUpRecentRulesAsync()
        {
            lock (_recentRulesLoadSync)
            {
                // Skips the fetch if one is running or the retry window has not passed, for
                // example within 5 minutes of the last start.
                if (_recentRulesLoadInProgress || DateTime.UtcNow < _nextRecentRulesLoadUtc)
                {
                    return;
                }

                _recentRulesLoadInProgress = true;
                _nextRecentRulesLoadUtc = DateTime.UtcNow.Add(RecentRulesRetryDelay);
            }

            Task.Run(() =>
            {
                try
                {
                    // 本地文件已有缓存时不再请求远端。
                    if (!string.IsNullOrWhiteSpace(IniFunction.getString("RecentlyVisitedRules", "RecentlyVisitedRules0", null, IniFunction.FileName)))
                    {
                        return;
                    }

                    UserInfo user = UserSession.CurrentUser;
                    if (user == null)
                    {
                        lock (_recentRulesLoadSync)
                        {
                            // No user yet, so a retry is allowed after 15 seconds instead of the
                            // full delay.
                            _nextRecentRulesLoadUtc = DateTime.UtcNow.AddSeconds(15);
                        }
                        return;
                    }

                    int userId = user.Id;
                    string url = MiravikInfo.Domain + $"/serve/MetrologicalRulesAPI.ashx?action=Get_UserRecentlyVisitedRules&UserID={userId}";
                    // Redirects are off and the timeout is 5 seconds. The blocking GetResult calls
                    // run on a pool thread, not on the caller's.
                    using (HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
                    {
                        Timeout = TimeSpan.FromSeconds(5)
                    })
                    using (HttpRequestMessage request = BusinessApiRequest.Create(HttpMethod.Get, url, userId))
                    using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult())
                    {
                        response.EnsureSuccessStatusCode();
                        string files = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // Discards the result if the user changed during the request; the next
                        // check also discards it if local entries appeared meanwhile, so those are
                        // not overwritten.
                        if (UserSession.CurrentUser?.Id != userId)
                        {
                            return;
                        }
                        if (!string.IsNullOrWhiteSpace(IniFunction.getString("RecentlyVisitedRules", "RecentlyVisitedRules0", null, IniFunction.FileName)))
                        {
                            return;
                        }

                        int cacheIndex = 0;
                        // The response is comma-separated, and blanks are skipped: "A,,B," writes
                        // A to key 0 and B to key 1, with at most MaxQueueSize keys written.
                        foreach (string rule in files.Split(','))
                        {
                            if (string.IsNullOrWhiteSpace(rule))
                            {
                                continue;
                            }
                            if (cacheIndex >= MaxQueueSize)
                            {
                                break;
                            }
                            IniFunction.writeString("RecentlyVisitedRules", $"RecentlyVisitedRules{cacheIndex++}", rule, IniFunction.FileName);
                        }

                        if (cacheIndex > 0)
                        {
                            // Refreshes only when something was written, so the menu can be
                            // rebuilt from the new keys.
                            ExcelInterface.GetInstance().RefreshMenu();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // 规则中心仅是补充快捷入口，远端慢/失败不能增加插件启动成本。
                    LogHelper.Info($"MetrologicalRules remote recent rules load failed, use local empty rule list: {ex.Message}");
                }
                finally
                {
                    lock (_recentRulesLoadSync)
                    {
                        // Cleared in finally so a failure cannot block later fetches; the time
                        // window still applies.
                        _recentRulesLoadInProgress = false;
                    }
                }
            });
        }

        public void AddRule(string WindowTaskName)
        {

            // 检查元素是否已存在于队列中，如果存在则将其移到末尾
            // 如果队列长度超过限制，请删除first元素
            RemoveIfExists(RecentlyRulesQueue, WindowTaskName);
            RecentlyRulesQueue.Enqueue(WindowTaskName);
            // Trimming after the enqueue keeps at most MaxQueueSize entries. With A–E queued,
            // adding F drops A, while adding C again just moves C to the tail.
            if (RecentlyRulesQueue != null && RecentlyRulesQueue.Count > MaxQueueSize)
            {
                RecentlyRulesQueue.Dequeue();
            }
            int index = 0;
            string files = "";
            // Deletes the whole section first so keys beyond the new count do not linger.
            IniFunction.deleteSection("RecentlyVisitedRules", IniFunction.FileName);

            // 将队列中的元素写入本地文件
            foreach (string item in RecentlyRulesQueue)
            {
                // The list ends with a trailing comma, for example "A,B,", and the fetch path
                // skips the empty piece.
                files += item + ",";
                IniFunction.writeString("RecentlyVisitedRules", string.Format("RecentlyVisitedRules{0}", index.ToString()), item, IniFunction.FileName);
                index++;
            }
            UserInfo user = UserSession.CurrentUser;
            if (user == null)
            {
                // Without a signed-in user the change stays local only.
                return;
            }
            int userId = user.Id;
            string url = MiravikInfo.Domain + $"/serve/MetrologicalRulesAPI.ashx?action=Update_UserRecentlyVisitedRules&UserID={userId}";

            // 最近访问记录只是本地快捷入口，远端保存必须在后台执行，不能阻塞单位库加载。
            Task.Run(async () =>
            {
                await _recentRulesUploadGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    UserInfo currentUser = UserSession.CurrentUser;
                    // Skips the upload if the user changed before the gate was acquired.
                    if (currentUser == null || currentUser.Id != userId)
                    {
                        return;
                    }

                    using (HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
                    {
                        Timeout = TimeSpan.FromSeconds(5)
                    })
                    using (HttpRequestMessage request = BusinessApiRequest.Create(HttpMethod.Post, url, userId))
                    using (StringContent content = new StringContent(files, Encoding.UTF8, "application/x-www-form-urlencoded"))
                    {
                        request.Content = content;
                        using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"MetrologicalRules remote recent rules sync failed, local records retained: {ex.Message}");
                }
                finally
                {
                    // Released in finally so a failed upload does not block later ones.
                    _recentRulesUploadGate.Release();
                }
            });
        }

        /// <summary>
        /// Rotates the queue once through, dropping only the first match while the others keep
        /// their order: removing A from [A,B,A] gives [B,A].
        /// </summary>
        public static void RemoveIfExists(Queue<string> queue, string element)
        {
            int count = queue.Count;
            bool found = false;

            for (int i = 0; i < count; i++)
            {
                string dequeued = queue.Dequeue();

                if (dequeued == element && !found)
                {
                    found = true; // 如果找到了元素，则将found标记设置为true，不再重新加入队列
                }
                else
                {
                    queue.Enqueue(dequeued); // 如果元素不匹配，或者已经找到了目标元素，则重新加入队列
                }
            }
        }

    }

    public class MetrologicalRulesJson
    {
        [JsonProperty("TYPE")]
        public string Type { get; set; }

        [JsonProperty("btnid")]
        public string BtnId { get; set; }

        [JsonProperty("supertip")]
        public string SuperTip { get; set; }

        [JsonProperty("Label")]
        public string Label { get; set; }

        [JsonProperty("tag")]
        public string Tag { get; set; }

        [JsonProperty("onaction")]
        public string OnAction { get; set; }

        [JsonProperty("WindowTaskName")]
        public string WindowTaskName { get; set; }

        [JsonProperty("Region_txt")]
        public string RegionTxt { get; set; }

        [JsonProperty("IsGoToHttp")]
        public string IsGoToHttp { get; set; }
    }

}
