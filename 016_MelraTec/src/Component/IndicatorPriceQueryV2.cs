/*
 * Opens a web-page window for querying indicator prices and answers the page's requests through
 * one handler keyed by action name. Type-tree and price-data requests become GET calls to this
 * site's API path through one shared HttpClient, and a successful response's JSON goes back to the
 * page unchanged. Failures become a {success=false, message} object. Search history is a per-user
 * JSON file: both what the page sends and what is read from disk pass through NormalizeHistory,
 * which trims, truncates, drops empty entries, removes duplicates and keeps at most 20.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
    /// <summary>
    /// 指标价格 V2 查询入口。
    /// 页面通过 WebView2 交互，数据通过 Api 的 Indicator/V2 页面专用只读接口加载。
    /// </summary>
    public static class IndicatorPriceQueryV2
    {
        /// <summary>
        /// Caps the history list and the indicator types kept per history item, and is also the
        /// default page size when the page sends none.
        /// </summary>
        private const int MaxHistoryCount = 20;
        /// <summary>
        /// Each history string field is trimmed and then cut to this many characters by
        /// NormalizeField.
        /// </summary>
        private const int MaxFieldLength = 200;

        // 查询弹框只需要 V2 的三个页面专用只读接口，保留同站这个转发入口即可。
        private const string IndicatorPriceApiPath = "/Api/Indicator/V2";

        /// <summary>
        /// Built once and reused by every API call from this class, so its handler settings and
        /// timeout apply to all of them.
        /// </summary>
        private static readonly HttpClient IndicatorPriceHttpClient = CreateHttpClient();

        #region 搜索页搜价格调用

        /// <summary>
        /// 打开指标价格 V2 查询页面。页面通过回调读取指标类型、工程类型、价格数据和搜索历史。
        /// </summary>
        public static void Show()
        {
            // This try covers building, wiring and showing the window; errors are logged and
            // reported to the user instead of propagating to the caller.
            try
            {
                var form = new WebViewForm(
                    MiravikInfo.GetLocalUrl("CostHtml\\IndexQueryV2.html"),
                    WindowSizeType.Large,
                    false,
                    true,
                    true)
                {
                    Text = "易造价指标价格"
                };

                // The page calls back with an action name and a JSON payload; every branch returns
                // a JToken, so the page always gets a reply object.
                form.RegisterHandler(async (action, payload, id) =>
                {
                    switch (action)
                    {
                        case "LoadIndicatorPriceQueryV2IndicatorTypes":
                            // The type trees take no query string, so null is passed and no "?" is
                            // appended to the URL.
                            return await LoadIndicatorPriceApiAsync("IndicatorTypes/Tree", null);
                        case "LoadIndicatorPriceQueryV2Data":
                            // The payload's paging and filter fields are turned into query
                            // parameters before the request is sent.
                            return await LoadIndicatorPriceDataAsync(payload);
                        case "LoadIndicatorPriceQueryV2History":
                            // The history is read from disk on each call rather than cached, so it
                            // reflects the most recent save.
                            return JToken.FromObject(new
                            {
                                success = true,
                                history = LoadHistory()
                            });
                        case "SaveIndicatorPriceQueryV2History":
                        {
                            // If the payload has no "history" array, this yields an empty list,
                            // and saving it replaces the file's contents with an empty list.
                            List<IndicatorPriceQueryHistoryItem> history =
                                ParseHistory(payload?["history"] as JArray);
                            SaveHistory(history);
                            // The cleaned list is sent back, so the page can replace its copy with
                            // the deduplicated, truncated version.
                            return JToken.FromObject(new
                            {
                                success = true,
                                history
                            });
                        }
                        case "LoadIndicatorPriceQueryV2EngineeringTypes":
                            return await LoadIndicatorPriceApiAsync("EngineeringTypes/Tree", null);
                        default:
                            // Unknown actions are logged and answered with a failure object in the
                            // same shape ApiError produces.
                            LogHelper.Warn("指标价格 V2 收到未知页面操作: " + action);
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = "未知页面操作"
                            });
                    }
                });

                ((Control)form).Show();
            }
            catch (Exception e)
            {
                LogHelper.Error("打开指标价格 V2 页面失败", e);
                InfoBox.ShowError("打开指标价格页面失败：" + e.Message);
            }
        }

        #endregion

        #region 指标价格接口

        /// <summary>
        /// Redirects are not followed, so a 3xx reply reaches the non-success branch; cookies are
        /// not stored between requests.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            var http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            });
            // When this limit is exceeded, SendAsync throws TaskCanceledException, which is
            // reported as a timeout.
            http.Timeout = TimeSpan.FromSeconds(30);
            return http;
        }

        /// <summary>
        /// 加载指标价格弹框数据。
        /// </summary>
        private static async Task<JToken> LoadIndicatorPriceDataAsync(JObject payload)
        {
            // Page values are clamped: pageIndex below 1 becomes 1, and pageSize ends up in
            // 1..100. For example, "500" gives 100, and a missing or "abc" value gives 20.
            Dictionary<string, string> query =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["pageIndex"] = ReadInt(payload, "pageIndex", 1, 1, int.MaxValue).ToString(),
                    ["pageSize"] = ReadInt(payload, "pageSize", MaxHistoryCount, 1, 100).ToString()
                };
            // Filters are added only when non-blank and are passed as given, without trimming; an
            // omitted filter sends no parameter at all.
            AddQueryValue(query, "keyword", payload?["keyword"]?.ToString());
            AddQueryValue(query, "engineeringTypeKeyId", payload?["engineeringTypeKeyId"]?.ToString());
            AddQueryValue(query, "indicatorTypeKeyIds", payload?["indicatorTypeKeyIds"]?.ToString());

            // ConfigureAwait(false) means the continuation may run off the UI thread; the method
            // only builds and returns a JToken.
            return await LoadIndicatorPriceApiAsync("Data", query).ConfigureAwait(false);
        }

        private static int ReadInt(JObject payload, string name, int defaultValue, int minValue, int maxValue)
        {
            int value;
            // A missing key yields null, and int.TryParse(null) fails, so absent and non-numeric
            // values both fall back to the default.
            if (!int.TryParse(payload?[name]?.ToString(), out value))
            {
                value = defaultValue;
            }

            // Clamps into [minValue, maxValue]; for example, with range 1..100, a value of 0
            // becomes 1 and 250 becomes 100.
            return Math.Max(minValue, Math.Min(maxValue, value));
        }

        private static void AddQueryValue(IDictionary<string, string> query, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                query[name] = value;
            }
        }

        /// <summary>
        /// 指标价格 V2 独立服务只提供三个同步页面接口，C# 统一经 Api 同站转发。
        /// </summary>
        private static async Task<JToken> LoadIndicatorPriceApiAsync(
            string path,
            IDictionary<string, string> query)
        {
            // Trailing slashes on the domain and the leading slash on path are removed, so exactly
            // one "/" joins each part.
            string baseUrl = (MiravikInfo.Domain ?? string.Empty).TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return ApiError("指标价格服务地址未配置");
            }

            // For example, path "Data" with pageIndex 1 and pageSize 20 gives
            // {domain}/Api/Indicator/V2/Data with the query pageIndex=1&pageSize=20.
            string url = baseUrl + IndicatorPriceApiPath + "/" + path.TrimStart('/');
            if (query != null && query.Count > 0)
            {
                // Both keys and values are escaped with Uri.EscapeDataString, so spaces, "&" or
                // "=" inside a keyword cannot break the query string.
                url += "?" + string.Join(
                    "&",
                    query.Select(item => Uri.EscapeDataString(item.Key) + "=" +
                                         Uri.EscapeDataString(item.Value ?? string.Empty)));
            }

            try
            {
                // The request comes from BusinessApiRequest.Create when the account center is
                // configured; otherwise a plain GET request is used.
                using (var request = BrowserIdentityPolicy.IsAccountCenterConfigured
                    ? BusinessApiRequest.Create(HttpMethod.Get, url)
                    : new HttpRequestMessage(HttpMethod.Get, url))
                using (var response = await IndicatorPriceHttpClient.SendAsync(request).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // On a non-success status, the body is discarded and the page gets a generic
                    // message; only the status code and path are logged.
                    if (!response.IsSuccessStatusCode)
                    {
                        LogHelper.Warn("指标价格 V2 接口请求失败: " + (int)response.StatusCode + " " + path);
                        return ApiError("指标价格服务暂时不可用，请稍后重试");
                    }

                    // A body that is not valid JSON makes Parse throw, and the general catch below
                    // turns that into a failure object.
                    return JToken.Parse(body);
                }
            }
            catch (TaskCanceledException)
            {
                // This catch must stay ahead of the general one so that timeouts get their own
                // message.
                LogHelper.Warn("指标价格 V2 接口请求超时: " + path);
                return ApiError("指标价格服务请求超时，请检查网络后重试");
            }
            catch (Exception e)
            {
                LogHelper.Error("请求指标价格 V2 接口失败: " + path, e);
                return ApiError("指标价格服务请求失败，请检查网络后重试");
            }
        }

        /// <summary>
        /// This is the failure shape shared by every error path here, so the page can always check
        /// "success" first.
        /// </summary>
        private static JToken ApiError(string message)
        {
            return JToken.FromObject(new
            {
                success = false,
                message
            });
        }

        #endregion

        #region 搜索历史

        /// <summary>
        /// 读取当前用户的指标价格搜索历史；无文件时返回空集合。
        /// </summary>
        /// <returns>最多 20 条指标价格搜索历史。</returns>
        private static List<IndicatorPriceQueryHistoryItem> LoadHistory()
        {
            try
            {
                string path = GetHistoryPath();
                // A missing file means no history yet, which is not an error.
                if (!File.Exists(path))
                {
                    return new List<IndicatorPriceQueryHistoryItem>();
                }

                // Deserializing the text "null" yields null, which NormalizeHistory turns into an
                // empty list; malformed JSON or IO errors fall to the catch.
                return NormalizeHistory(
                    JsonConvert.DeserializeObject<List<IndicatorPriceQueryHistoryItem>>(
                        File.ReadAllText(path)));
            }
            catch (Exception e)
            {
                LogHelper.Error("读取指标价格搜索历史失败", e);
                return new List<IndicatorPriceQueryHistoryItem>();
            }
        }

        /// <summary>
        /// 将指标价格搜索历史写入当前用户的本地缓存目录。
        /// </summary>
        /// <param name="history">历史记录列表。</param>
        private static void SaveHistory(List<IndicatorPriceQueryHistoryItem> history)
        {
            try
            {
                string path = GetHistoryPath();
                // Creates the per-user folder the first time; this does nothing if the folder
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Normalizing again before writing keeps the file within the same limits as
                // anything loaded from it.
                string text = JsonConvert.SerializeObject(NormalizeHistory(history), Formatting.None);
                File.WriteAllText(path, text);
            }
            catch (Exception e)
            {
                // Save errors are only logged, so the page's save reply still reports success.
                LogHelper.Error("保存指标价格搜索历史失败", e);
            }
        }

        /// <summary>
        /// 解析页面传入的搜索历史 JSON。
        /// </summary>
        /// <param name="history">页面传入的历史记录数组。</param>
        /// <returns>最多 20 条指标价格搜索历史。</returns>
        private static List<IndicatorPriceQueryHistoryItem> ParseHistory(JArray history)
        {
            // A null array gives an empty list rather than null, so callers can use the result
            // directly.
            if (history == null)
            {
                return new List<IndicatorPriceQueryHistoryItem>();
            }

            // Reads the camelCase keys the page sends; non-object elements are skipped by OfType,
            // and the result is then normalized.
            return NormalizeHistory(history
                .OfType<JObject>()
                .Select(item => new IndicatorPriceQueryHistoryItem
                {
                    Keyword = item["keyword"]?.ToString(),
                    IndicatorTypeKeyId = item["indicatorTypeKeyId"]?.ToString(),
                    IndicatorTypeName = item["indicatorTypeName"]?.ToString(),
                    IndicatorTypes = ParseIndicatorTypes(item["indicatorTypes"] as JArray),
                    EngineeringTypeKeyId = item["engineeringTypeKeyId"]?.ToString(),
                    EngineeringTypeName = item["engineeringTypeName"]?.ToString()
                })
                .ToList());
        }

        private static List<IndicatorPriceQueryHistoryIndicatorType> ParseIndicatorTypes(JArray indicatorTypes)
        {
            // A missing array yields an empty list; entries are not trimmed here, because
            // NormalizeHistory does that later.
            return (indicatorTypes ?? new JArray())
                .OfType<JObject>()
                .Select(item => new IndicatorPriceQueryHistoryIndicatorType
                {
                    KeyId = item["keyId"]?.ToString(),
                    Name = item["name"]?.ToString()
                })
                .ToList();
        }

        /// <summary>
        /// 清理历史记录字段并按关键字、指标类型和工程类型去重，最多保留 20 条。
        /// </summary>
        /// <param name="history">原始历史记录。</param>
        /// <returns>格式化后的历史记录。</returns>
        private static List<IndicatorPriceQueryHistoryItem> NormalizeHistory(
            IEnumerable<IndicatorPriceQueryHistoryItem> history)
        {
            // Each field is trimmed and truncated first. Entries with no keyword, no indicator
            // types and no engineering type are dropped. Duplicates are found by an ordinal key of
            // keyword, comma-joined type KeyIds and engineering KeyId, and the first occurrence
            // wins. So for two entries with "steel", types [A,B] and "E1", both give
            // "steel|A,B|E1", and the earlier one is kept.
            return (history ?? Enumerable.Empty<IndicatorPriceQueryHistoryItem>())
                .Where(item => item != null)
                .Select(item => new IndicatorPriceQueryHistoryItem
                {
                    Keyword = NormalizeField(item.Keyword),
                    IndicatorTypeKeyId = NormalizeField(item.IndicatorTypeKeyId),
                    IndicatorTypeName = NormalizeField(item.IndicatorTypeName),
                    IndicatorTypes = NormalizeIndicatorTypes(
                        item.IndicatorTypes,
                        item.IndicatorTypeKeyId,
                        item.IndicatorTypeName),
                    EngineeringTypeKeyId = NormalizeField(item.EngineeringTypeKeyId),
                    EngineeringTypeName = NormalizeField(item.EngineeringTypeName)
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.Keyword) ||
                               item.IndicatorTypes.Count > 0 ||
                               !string.IsNullOrWhiteSpace(item.EngineeringTypeKeyId))
                .GroupBy(item => string.Join("|",
                    item.Keyword,
                    string.Join(",", item.IndicatorTypes.Select(type => type.KeyId)),
                    item.EngineeringTypeKeyId), StringComparer.Ordinal)
                .Select(group => group.First())
                .Take(MaxHistoryCount)
                .ToList();
        }

        private static List<IndicatorPriceQueryHistoryIndicatorType> NormalizeIndicatorTypes(
            IEnumerable<IndicatorPriceQueryHistoryIndicatorType> indicatorTypes,
            string legacyKeyId,
            string legacyName)
        {
            // Types with a blank KeyId are dropped, and KeyIds that differ only in case count as
            // one, keeping the first.
            List<IndicatorPriceQueryHistoryIndicatorType> result =
                (indicatorTypes ?? Enumerable.Empty<IndicatorPriceQueryHistoryIndicatorType>())
                .Where(type => type != null)
                .Select(type => new IndicatorPriceQueryHistoryIndicatorType
                {
                    KeyId = NormalizeField(type.KeyId),
                    Name = NormalizeField(type.Name)
                })
                .Where(type => !string.IsNullOrWhiteSpace(type.KeyId))
                .GroupBy(type => type.KeyId, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Take(MaxHistoryCount)
                .ToList();

            // When the list is empty, the single-type IndicatorTypeKeyId and IndicatorTypeName
            // fields on the item are used to build a one-entry list.
            if (result.Count == 0 && !string.IsNullOrWhiteSpace(legacyKeyId))
            {
                result.Add(new IndicatorPriceQueryHistoryIndicatorType
                {
                    KeyId = NormalizeField(legacyKeyId),
                    Name = NormalizeField(legacyName)
                });
            }

            return result;
        }

        private static string NormalizeField(string value)
        {
            // Null becomes an empty string, so normalized fields are never null.
            value = (value ?? string.Empty).Trim();
            if (value.Length <= MaxFieldLength)
            {
                return value;
            }

            // For example, a 250-character value, after trimming, keeps its first 200 characters.
            return value.Substring(0, MaxFieldLength);
        }

        private static string GetHistoryPath()
        {
            // Each signed-in user gets a separate file named by their Id; with no user, the
            // history is shared under "anonymous".
            string userId = UserSession.CurrentUser == null
                ? "anonymous"
                : UserSession.CurrentUser.Id.ToString();
            // The file lives under the local application data folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Miravik",
                "IndicatorPriceQueryV2",
                userId + ".json");
        }

        #endregion

        /// <summary>
        /// This is one saved search. It is serialized to and from the history file by Json.NET and
        /// built from page JSON in ParseHistory.
        /// </summary>
        private sealed class IndicatorPriceQueryHistoryItem
        {
            public string Keyword { get; set; }

            /// <summary>
            /// This field and IndicatorTypeName hold a single type; NormalizeIndicatorTypes uses
            /// them only when the IndicatorTypes list is empty.
            /// </summary>
            public string IndicatorTypeKeyId { get; set; }

            public string IndicatorTypeName { get; set; }

            public List<IndicatorPriceQueryHistoryIndicatorType> IndicatorTypes { get; set; }

            public string EngineeringTypeKeyId { get; set; }

            public string EngineeringTypeName { get; set; }
        }

        /// <summary>
        /// This holds one selected indicator type, identified by KeyId, with its display name.
        /// </summary>
        private sealed class IndicatorPriceQueryHistoryIndicatorType
        {
            public string KeyId { get; set; }

            public string Name { get; set; }
        }
    }
}
