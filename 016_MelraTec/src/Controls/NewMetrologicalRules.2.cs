/*
 * Backs the metrological rules page. It answers front-end messages with JSON envelopes: keyword
 * search over a local SQLite copy of a rule tree, node details, Excel rule generation and list
 * insertion, the saved double-click mode, and comment calls to the server. Server calls go through
 * SendMetrologicalRequestAsync, which picks a browser-identity or legacy-token path. The rule tree
 * is downloaded with progress reports, written to SQLite and checked. That database is then what
 * the search and detail queries read, with its path taken from RegionId (or FileName) by
 * GetDatabasePath.
 */
using Miravik.Common;
using MelraTec.Properties;
using Miravik.Excel;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.Mix.Util;
using Miravik.Model;
using Miravik.SQLite;
using Miravik.SQLite.MetrologicalRule;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using System.Windows.Forms;
using Application = Microsoft.Office.Interop.Excel.Application;
using DataTable = System.Data.DataTable;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace MelraTec.Controls
{
    /// <summary>
    /// 计量规则页面逻辑类
    /// 处理计量规则查询和清单生成功能
    /// </summary>
    public partial class NewMetrologicalRules
    {
        #region 私有方法

        /// <summary>
        /// 按关键词从本地 SQLite 数据库中查询计量规则顶级节点
        /// </summary>
        /// <param name="databasePath">数据库路径</param>
        /// <param name="password">数据库密码</param>
        /// <param name="keyword">搜索关键词，支持多关键词（用 | 分隔）</param>
        /// <returns>顶级节点列表</returns>
        private static List<object> QueryRootNodesByKeyword(
            string databasePath, string password, string keyword)
        {
            // Stays empty when the keyword is blank, the table is empty, nothing matches, or no
            // match leads to a usable top node; database errors are logged and rethrown instead of
            // returning an empty list.
            var result = new List<object>();

            try
            {
                // 多关键词搜索：用 | 分隔关键词组
                string safeKeyword = (keyword ?? "").Trim();
                // Null or whitespace-only input returns an empty list before the database is
                // opened.
                if (string.IsNullOrEmpty(safeKeyword)) return result;

                // 查询全部数据
                DataTable allData = SqliteHelper.ExecuteDataTable(
                    databasePath,
                    "SELECT Id, KeyId, ParentID, ListSubheadings, ListName, FullName FROM MetrologicalRuleData ORDER BY Id",
                    password);

                // The whole table is loaded once and searched in memory, so each search costs one
                // full read of MetrologicalRuleData.
                if (allData == null || allData.Rows.Count == 0) return result;

                // 构建所有数据的列表
                var allList = new List<MetrologicalRuleData>(allData.Rows.Count);
                // Lookup from KeyId to row, used to walk up the tree; matching ignores case and
                // only the first row for a KeyId is kept.
                var nodeMap = new Dictionary<string, MetrologicalRuleData>(StringComparer.OrdinalIgnoreCase);
                // Every ParentID that some row points to; a top node is marked non-leaf exactly
                // when its KeyId is in this set.
                var parentKeyIdsWithChildren = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow row in allData.Rows)
                {
                    // DBNull Id becomes 0; the other columns become null or text through
                    // ToString().
                    var item = new MetrologicalRuleData
                    {
                        Id = row["Id"] == DBNull.Value ? 0 : Convert.ToInt32(row["Id"]),
                        KeyId = row["KeyId"]?.ToString(),
                        ParentID = row["ParentID"]?.ToString(),
                        ListSubheadings = row["ListSubheadings"]?.ToString(),
                        ListName = row["ListName"]?.ToString(),
                        FullName = row["FullName"]?.ToString()
                    };
                    allList.Add(item);
                    // Blank KeyIds are never mapped, so no row can be reached as the parent of
                    // another through an empty key.
                    if (!string.IsNullOrWhiteSpace(item.KeyId) && !nodeMap.ContainsKey(item.KeyId))
                    {
                        nodeMap[item.KeyId] = item;
                    }
                    // ParentID "0" means "no parent", the same rule the upward walk below uses.
                    if (!string.IsNullOrWhiteSpace(item.ParentID) && item.ParentID != "0")
                    {
                        parentKeyIdsWithChildren.Add(item.ParentID);
                    }
                }

                // 拆分关键词组（每组都必须匹配）
                var groups = safeKeyword.Split('|')
                    .Select(k => k.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(g => g.Length > 0)
                    .ToArray();

                // 第1步：在全部数据中找到所有匹配节点（AND 逻辑）
                var matched = allList.Where(i =>
                    groups.All(group => group.All(kw =>
                        (i.ListSubheadings != null && i.ListSubheadings.Contains(kw)) ||
                        (i.ListName != null && i.ListName.Contains(kw)) ||
                        (i.FullName != null && i.FullName.Contains(kw))
                    ))).ToList();

                // Matching has run by now: the keyword is split on '|' into groups and each group
                // on spaces, with empty pieces dropped. Every word from every group must then
                // occur (ordinal, case-sensitive Contains) in ListSubheadings, ListName or
                // FullName, and each word may hit a different field. Example: "水泥 砂浆|墙" gives
                // [["水泥","砂浆"],["墙"]]. A row matches only if it contains all three words.
                if (matched.Count == 0) return result;

                // 第2步：迭代向上查找，直到没有父节点
                var topKeyIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Each match is walked to its top ancestor; the HashSet collapses matches that
                // share an ancestor into one result node.
                foreach (var m in matched)
                {
                    // 从当前节点开始，沿着 ParentID 向上迭代
                    var current = m;
                    // Caps the walk at 100 steps. If a ParentID cycle runs it out, the loop ends
                    // without recording any top node for that match.
                    int maxDepth = 100; // 防止循环引用死循环
                    int depth = 0;

                    // depth++ < maxDepth allows exactly 100 iterations (depth 0 through 99).
                    while (current != null && depth++ < maxDepth)
                    {
                        // ParentID 为空或 0 即视为顶级节点。
                        var parentId = current.ParentID;
                        // An empty or "0" ParentID ends the walk at this node.
                        if (string.IsNullOrWhiteSpace(parentId) || parentId == "0")
                        {
                            // A top node without a KeyId can't be looked up later, so it is not
                            // recorded.
                            if (!string.IsNullOrWhiteSpace(current.KeyId))
                                topKeyIds.Add(current.KeyId);
                            // Rows whose ParentID names a KeyId that is not in nodeMap are treated
                            // as top nodes too (the branch below), so orphans still show up.
                            break;
                        }

                        // 否则找父节点
                        if (!nodeMap.TryGetValue(parentId, out var parent))
                        {
                            // 找不到父节点，当前节点就是顶级节点
                            if (!string.IsNullOrWhiteSpace(current.KeyId))
                                topKeyIds.Add(current.KeyId);
                            break;
                        }
                        current = parent;
                    }
                }

                // Reached when every walk ended on a blank KeyId or hit the depth cap.
                if (topKeyIds.Count == 0) return result;

                // 第3步：按顶级节点的 ParentID 排序后构建树形数据（确保顺序）
                foreach (var item in allList.Where(i => topKeyIds.Contains(i.KeyId))
                    .OrderBy(i => int.TryParse(i.ParentID, out var p) ? p : 999999).ToList())
                {
                    // Result nodes are ordered by ParentID read as an integer; blank or
                    // non-numeric ParentIDs sort as 999999, after the rest. OrderBy is stable, so
                    // ties keep the Id order of the SQL query. Example: ParentIDs "0", "", "0"
                    // come out as the two "0" rows in Id order, then the "" row.
                    var parentKeyId = item.KeyId;
                    bool hasChildren = parentKeyIdsWithChildren.Contains(parentKeyId);

                    // C# treats a null string as empty when concatenating, so two null fields give
                    // " ", which Trim turns into "" and which then falls back to FullName or the
                    // fixed placeholder.
                    var nodeText = (item.ListSubheadings + " " + item.ListName).Trim();
                    if (string.IsNullOrWhiteSpace(nodeText))
                        nodeText = item.FullName ?? "未命名节点";

                    // The front end gets id and keyId with the same value, and text and number
                    // with the same value; leaf tells it whether children can be loaded.
                    result.Add(new
                    {
                        id = parentKeyId,
                        keyId = parentKeyId,
                        title = item.ListSubheadings,
                        text = nodeText,
                        number = nodeText,
                        tooltip = item.FullName,
                        leaf = !hasChildren
                    });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("关键词搜索顶级节点失败: " + ex.Message, ex);
                // Rethrows after logging, so the caller decides what the front end sees.
                throw;
            }

            return result;
        }

        /// <summary>
        /// 处理获取节点详情消息
        /// </summary>
        /// <param name="payload">请求数据</param>
        /// <returns>节点详情</returns>
        private static async Task<JToken> HandleGetNodeDetail(JToken payload)
        {
            try
            {
                // A missing nodeId field and an empty one are treated the same way.
                var nodeId = payload["nodeId"]?.ToString() ?? "";

                if (string.IsNullOrEmpty(nodeId))
                {
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = "节点ID不能为空"
                    });
                }

                // GetNodeDetailDataFromDatabaseAsync handles its own "not found" and error cases
                // by returning placeholder text. Those cases therefore still arrive here as
                // success=true, with the placeholder in data.
                var detail = await GetNodeDetailDataFromDatabaseAsync(nodeId);

                return JToken.FromObject(new
                {
                    success = true,
                    data = detail
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取节点详情失败: " + ex.Message, ex);
                return JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// 处理生成规则消息
        /// </summary>

        private static async Task<JToken> HandleGenerateRules(JToken payload)
        {
            try
            {
                // Defaults to "current" when the front end sends no generationType.
                var generationType = payload["generationType"]?.ToString() ?? "current";
                // selectedNodes stays a list of plain objects. ProcessBatchNodesAsync later turns
                // each element into a node ID with ToString().
                var selectedNodes = payload["selectedNodes"]?.ToObject<List<object>>()
                    ?? new List<object>();
                var nodeId = payload["nodeId"]?.ToString();
                // The payload field is named regionId but holds the rule ID; an empty value falls
                // back to the page's RegionId below.
                var ruleId = payload["regionId"]?.ToString() ?? "";

                // Rejected only when there are neither selected nodes nor a nodeId. The user sees
                // a warning dialog, and the front end gets a failure envelope as well.
                if (selectedNodes.Count == 0 && string.IsNullOrWhiteSpace(nodeId))
                {
                    InfoBox.ShowWarning("请逐项选择要生成的计量规则，每次最多 20 条。");
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = "请选择计量规则"
                    });
                }
                // MaxRuleItemsPerExport is enforced here and again inside
                // GenerateRulesToExcelAsync.
                if (selectedNodes.Count > MaxRuleItemsPerExport)
                {
                    InfoBox.ShowWarning("每次最多生成 20 条计量规则，请减少选择。");
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = "选择数量超过 20 条"
                    });
                }

                if (string.IsNullOrEmpty(ruleId))
                {
                    ruleId = RegionId;
                }

                // The Excel work runs through RunOnExcelStaAsync. A false result covers every
                // failure path inside, which are logged there and not thrown.
                var generationSuccess = await RunOnExcelStaAsync(() =>
                    GenerateRulesToExcelAsync(generationType, selectedNodes, nodeId, ruleId));

                // Success is shown as a dialog here and reported to the front end as well.
                if (generationSuccess)
                {
                    InfoBox.ShowInfo("规则生成成功！");
                    return JToken.FromObject(new
                    {
                        success = true,
                        message = "规则生成成功"
                    });
                }

                return JToken.FromObject(new
                {
                    success = false,
                    message = "规则生成失败"
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error("生成规则失败: " + ex.Message, ex);
                return JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// 处理插入清单消息
        /// </summary>

        private static async Task<JToken> HandleInsertToList(JToken payload)
        {
            try
            {
                // Each selected node is read as a key/value dictionary and then boxed as object
                // for InsertToListAsync. A missing field gives an empty list.
                var selectedNodes = payload["selectedNodes"]?.ToObject<List<Dictionary<string, object>>>()?.Cast<object>().ToList()
                    ?? new List<object>();
                // 优先使用前端传来的计量规则ID，如果没有则使用当前 RegionId
                var ruleId = payload["regionId"]?.ToString() ?? "";
                if (string.IsNullOrEmpty(ruleId))
                {
                    ruleId = RegionId;
                }
                // Both flags default to false when absent; ToObject<bool> throws on a non-boolean
                // value, which lands in the catch below.
                var useCurrentCell = payload["useCurrentCell"]?.ToObject<bool>() ?? false;
                var isSingleNodeMode = payload["isSingleNodeMode"]?.ToObject<bool>() ?? false;

                var insertResult = await RunOnExcelStaAsync(() =>
                    InsertToListAsync(selectedNodes, ruleId, useCurrentCell, isSingleNodeMode));

                // A cancelled insert still counts as success or failure by its Success flag, but
                // no dialog is shown either way. Its Message is still returned to the front end.
                if (insertResult.Success)
                {
                    if (!insertResult.IsCancelled)
                    {
                        InfoBox.ShowInfo("清单插入成功！");
                    }
                    return JToken.FromObject(new
                    {
                        success = true,
                        message = insertResult.Message
                    });
                }
                if (!insertResult.IsCancelled)
                {
                    InfoBox.ShowError(insertResult.Message);
                }
                return JToken.FromObject(new
                {
                    success = false,
                    message = insertResult.Message
                });
            }
            catch (Exception ex)
            {
                // Unexpected errors show an error dialog as well as returning the message, unlike
                // the generate handler, which only returns it.
                LogHelper.Error("插入清单失败: " + ex.Message, ex);
                InfoBox.ShowError("清单插入失败：" + ex.Message);
                return JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// 处理保存双击模式消息
        /// </summary>
        private static JToken HandleSaveDoubleClickMode(JToken payload)
        {
            try
            {
                // A missing "mode" is stored as "insert". Any other string is stored as given,
                // without checking.
                var mode = payload["mode"]?.ToString() ?? "insert";
                Settings.Default.MetrologicalRulesDoubleClickMode = mode;
                // Save() persists the user settings so the mode outlives the session.
                Settings.Default.Save();
                LogHelper.Info("双击模式已保存: " + mode);
                return JToken.FromObject(new
                {
                    success = true,
                    message = "设置已保存"
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存双击模式失败: " + ex.Message, ex);
                return JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// 处理获取双击模式消息
        /// </summary>
        private static JToken HandleGetDoubleClickMode(JToken payload)
        {
            try
            {
                // An empty stored value reads back as "insert", the same default the save handler
                // uses.
                var mode = Settings.Default.MetrologicalRulesDoubleClickMode;
                if (string.IsNullOrEmpty(mode))
                {
                    mode = "insert";
                }
                LogHelper.Info("读取双击模式: " + mode);
                return JToken.FromObject(new
                {
                    success = true,
                    mode = mode
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取双击模式失败: " + ex.Message, ex);
                // Even on failure the reply carries mode "insert", so the front end always gets a
                // usable mode.
                return JToken.FromObject(new
                {
                    success = false,
                    mode = "insert"
                });
            }
        }

        /// <summary>
        /// 获取数据库路径
        /// </summary>
        private static string GetDatabasePath(string regionId)
        {
            // Databases live in a "Data" folder beside the application; the folder is created on
            // first use.
            var dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
            // The name comes from regionId, or from FileName when regionId is null or empty. ".db"
            // is added unless the name already ends with it, ignoring case. Example: "12" gives
            // Data\12.db, while "abc.DB" is used as is.
            var dbName = !string.IsNullOrEmpty(regionId) ? regionId : FileName;
            if (!dbName.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
            {
                dbName += ".db";
            }
            var dbPath = Path.Combine(dataDir, dbName);
            return dbPath;
        }

        /// <summary>
        /// 获取当前计量规则数据库路径
        /// </summary>
        private static string GetCurrentRuleDatabasePath()
        {
            // Turns a null RegionId into "", which GetDatabasePath then replaces with FileName.
            return GetDatabasePath(!string.IsNullOrEmpty(RegionId) ? RegionId : "");
        }

        /// <summary>
        /// 通过入口登录态代理计量接口请求。
        /// </summary>
        private static Task<string> SendMetrologicalRequestAsync(HttpMethod method,
            string url, string jsonBody = null, int expectedUserId = 0, string legacyToken = null)
        {
            // Every metrological server call is run inside License.RunInProductContext for
            // StorageKey.CostEngineering.
            return Miravik.License.License.RunInProductContext(
                StorageKey.CostEngineering,
                () => SendMetrologicalRequestCoreAsync(method, url, jsonBody, expectedUserId, legacyToken));
        }

        /// <summary>
        /// Chooses the transport. If no browser-identity auth base is available, it uses the legacy
        /// HttpHelper path, unless an account center is configured, in which case it fails.
        /// Otherwise it sends through HttpClient with a BusinessApiRequest and checks that the
        /// identity did not change while the request was in flight. It returns the response body as
        /// text.
        /// </summary>
        private static async Task<string> SendMetrologicalRequestCoreAsync(HttpMethod method,
            string url, string jsonBody = null, int expectedUserId = 0, string legacyToken = null)
        {
            Uri authBase;
            // authBase is kept so it can be compared after the response arrives.
            bool usingBrowserIdentity = BrowserIdentityHandoff.TryGetAuthBase(out authBase);
            if (!usingBrowserIdentity && BrowserIdentityPolicy.IsAccountCenterConfigured)
                throw new InvalidOperationException("统一账号中心配置无效，请检查客户端设置。");

            if (!usingBrowserIdentity)
            {
                // The legacy helpers are synchronous and are pushed onto a worker thread. GET
                // carries no Authorization header; POST sends legacyToken as a Bearer token.
                return await Task.Run(() =>
                {
                    if (method == HttpMethod.Get)
                        return HttpHelper.Get(url, null, null, null);
                    return HttpHelper.HttpPost(url, jsonBody, null, true, null,
                        new Dictionary<string, string> { { "Authorization", "Bearer " + legacyToken } });
                });
            }

            // Reloads the session before checking for a token. With a shared account, an empty
            // access token stops the call before anything is sent.
            UserSession.ReLoad();
            if (DesktopAccountBridge.UseSharedAccount &&
                string.IsNullOrEmpty(await UserSession.GetRequestAccessTokenAsync(expectedUserId).ConfigureAwait(false)))
            {
                throw new InvalidOperationException("联网凭据暂不可用，请检查网络或稍后重试；本机登录保持有效。");
            }

            // Redirects are not followed and cookies are not used. EnsureSuccessStatusCode then
            // throws on any 3xx, 4xx or 5xx status, with a 30-second overall timeout.
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }))
            {
                client.Timeout = TimeSpan.FromSeconds(30);
                // The request is built by BusinessApiRequest.Create for expectedUserId.
                // legacyToken is not used on this path.
                using (var request = BusinessApiRequest.Create(method, url, expectedUserId))
                {
                    if (jsonBody != null)
                        request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    using (var response = await client.SendAsync(request).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        Uri authBaseAfter;
                        // If the auth base has gone or now belongs to a different application, the
                        // body is thrown away and an exception is raised instead.
                        if (!BrowserIdentityHandoff.TryGetAuthBase(out authBaseAfter) ||
                            !BrowserIdentityPolicy.SameApplication(authBase, authBaseAfter))
                        {
                            throw new InvalidOperationException("统一账号中心配置已变化，请重新执行。");
                        }
                        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// 处理获取评论列表消息
        /// </summary>
        private static async Task<JToken> HandleGetComments(JToken payload)
        {
            try
            {
                // Like the other comment handlers, falls back to the page's RegionId when the
                // payload has no ruleId.
                var ruleId = payload["ruleId"]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(ruleId))
                {
                    ruleId = RegionId;
                }
                var listSubheadings = payload["listSubheadings"]?.ToString() ?? "";
                // Paging defaults to page 1 with 10 items. A non-integer value throws and is
                // reported through the catch.
                var pageIndex = payload["pageIndex"]?.ToObject<int>() ?? 1;
                var pageSize = payload["pageSize"]?.ToObject<int>() ?? 10;
                // requestId is copied into every reply, error replies included, so each reply can
                // be paired with its request.
                var requestId = payload["requestId"]?.ToString() ?? "";

                // 数据维护人员标识随请求传给服务器
                var isDataMaintainer = UserSession.IsDataMaintainer;

                // The check runs after the RegionId fallback, so it fails only when both the
                // payload and RegionId are blank.
                if (string.IsNullOrWhiteSpace(ruleId) || string.IsNullOrWhiteSpace(listSubheadings))
                {
                    return JToken.FromObject(new { success = false, message = "ruleId 和 listSubheadings 不能为空", requestId });
                }

                // Query values are URI-escaped. bool.ToString() gives "True"/"False", which is
                // lowercased to "true"/"false".
                var url = MiravikInfo.Domain + "/Api/MetrologicalCommentApi/GetListByRuleSubheadings" +
                          $"?ruleId={Uri.EscapeDataString(ruleId)}" +
                          $"&listSubheadings={Uri.EscapeDataString(listSubheadings)}" +
                          $"&pageIndex={pageIndex}&pageSize={pageSize}" +
                          $"&isDataMaintainer={isDataMaintainer.ToString().ToLower()}";

                var response = await SendMetrologicalRequestAsync(HttpMethod.Get, url,
                    expectedUserId: UserSession.CurrentUser?.Id ?? 0);
                // JObject.Parse throws on an array or on non-JSON replies; the catch turns that
                // into a failure envelope.
                var jObj = JObject.Parse(response);
                // The server reply is passed through as is, with only requestId added or
                // overwritten.
                jObj["requestId"] = requestId;
                return jObj;
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取评论列表失败: " + ex.Message, ex);
                var requestId = payload["requestId"]?.ToString() ?? "";
                return JToken.FromObject(new { success = false, message = ex.Message, requestId });
            }
        }

        /// <summary>
        /// 处理发表评论消息
        /// </summary>
        private static async Task<JToken> HandleAddComment(JToken payload)
        {
            try
            {
                var ruleId = payload["ruleId"]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(ruleId))
                {
                    ruleId = RegionId;
                }
                var listSubheadings = payload["listSubheadings"]?.ToString() ?? "";
                var content = payload["content"]?.ToString() ?? "";
                var requestId = payload["requestId"]?.ToString() ?? "";

                if (string.IsNullOrWhiteSpace(ruleId) || string.IsNullOrWhiteSpace(listSubheadings))
                {
                    return JToken.FromObject(new { success = false, message = "ruleId 和 listSubheadings 不能为空", requestId });
                }
                if (string.IsNullOrWhiteSpace(content))
                {
                    return JToken.FromObject(new { success = false, message = "评论内容不能为空", requestId });
                }

                // 昵称和认证由当前桌面登录会话提供，不信任前端传入。
                var user = UserSession.CurrentUser;
                // The nickname is UserName, falling back to Account only when UserName is null. An
                // empty UserName is not replaced and then fails the blank check.
                var nickName = (user?.UserName ?? user?.Account ?? "").Trim();
                if (string.IsNullOrWhiteSpace(nickName))
                {
                    return JToken.FromObject(new { success = false, message = "无法获取当前用户昵称，请重新登录", requestId });
                }
                // The token is fetched before sending. It is passed as legacyToken, which is only
                // used on the legacy POST path.
                var token = await UserSession.GetRequestAccessTokenAsync(user?.Id ?? 0);
                if (string.IsNullOrWhiteSpace(token))
                {
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = DesktopAccountBridge.UseSharedAccount
                            ? "联网凭据暂不可用，请检查网络或稍后重试。"
                            : "未登录或登录已过期",
                        requestId
                    });
                }

                var url = MiravikInfo.Domain + "/Api/MetrologicalCommentApi/AddByRuleSubheadings";
                // A non-numeric ruleId is sent as 0.
                var bodyObj = new
                {
                    ruleId = int.TryParse(ruleId, out var rid) ? rid : 0,
                    listSubheadings,
                    nickName,
                    content
                };
                var requestBody = Newtonsoft.Json.JsonConvert.SerializeObject(bodyObj);
                // 直接调用服务器，不在本地入库
                var response = await SendMetrologicalRequestAsync(HttpMethod.Post, url, requestBody, user?.Id ?? 0, token);
                var jObj = JObject.Parse(response);
                jObj["requestId"] = requestId;
                return jObj;
            }
            catch (Exception ex)
            {
                LogHelper.Error("发表评论失败: " + ex.Message, ex);
                var requestId = payload["requestId"]?.ToString() ?? "";
                return JToken.FromObject(new { success = false, message = ex.Message, requestId });
            }
        }

        /// <summary>
        /// 处理审核评论消息
        /// </summary>
        private static async Task<JToken> HandleAuditComment(JToken payload)
        {
            try
            {
                // A missing id becomes 0 and is rejected; a non-numeric one throws and is reported
                // through the catch.
                var id = payload["id"]?.ToObject<int>() ?? 0;
                var requestId = payload["requestId"]?.ToString() ?? "";

                if (id <= 0)
                {
                    return JToken.FromObject(new { success = false, message = "评论ID无效", requestId });
                }

                var expectedUserId = UserSession.CurrentUser?.Id ?? 0;
                // The same token pre-check as in HandleAddComment, with the same two messages
                // chosen by UseSharedAccount.
                var token = await UserSession.GetRequestAccessTokenAsync(expectedUserId);
                if (string.IsNullOrWhiteSpace(token))
                {
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = DesktopAccountBridge.UseSharedAccount
                            ? "联网凭据暂不可用，请检查网络或稍后重试。"
                            : "未登录或登录已过期",
                        requestId
                    });
                }
                var url = MiravikInfo.Domain + "/Api/MetrologicalCommentApi/Audit";
                // The body has only the comment Id; the audit result comes entirely from the
                // server reply.
                var bodyObj = new { Id = id };
                var requestBody = Newtonsoft.Json.JsonConvert.SerializeObject(bodyObj);
                var response = await SendMetrologicalRequestAsync(HttpMethod.Post, url, requestBody, expectedUserId, token);
                var jObj = JObject.Parse(response);
                jObj["requestId"] = requestId;
                return jObj;
            }
            catch (Exception ex)
            {
                LogHelper.Error("审核评论失败: " + ex.Message, ex);
                var requestId = payload["requestId"]?.ToString() ?? "";
                return JToken.FromObject(new { success = false, message = ex.Message, requestId });
            }
        }

        /// <summary>
        /// 处理设置评论隐藏状态消息
        /// </summary>
        private static async Task<JToken> HandleSetHideComment(JToken payload)
        {
            try
            {
                var id = payload["id"]?.ToObject<int>() ?? 0;
                // isHide is sent as an integer and defaults to 0 when missing.
                var isHide = payload["isHide"]?.ToObject<int>() ?? 0;
                var requestId = payload["requestId"]?.ToString() ?? "";

                if (id <= 0)
                {
                    return JToken.FromObject(new { success = false, message = "评论ID无效", requestId });
                }

                var expectedUserId = UserSession.CurrentUser?.Id ?? 0;
                var token = await UserSession.GetRequestAccessTokenAsync(expectedUserId);
                if (string.IsNullOrWhiteSpace(token))
                {
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = DesktopAccountBridge.UseSharedAccount
                            ? "联网凭据暂不可用，请检查网络或稍后重试。"
                            : "未登录或登录已过期",
                        requestId
                    });
                }
                var url = MiravikInfo.Domain + "/Api/MetrologicalCommentApi/SetHide";
                var bodyObj = new { Id = id, IsHide = isHide };
                var requestBody = Newtonsoft.Json.JsonConvert.SerializeObject(bodyObj);
                var response = await SendMetrologicalRequestAsync(HttpMethod.Post, url, requestBody, expectedUserId, token);
                var jObj = JObject.Parse(response);
                jObj["requestId"] = requestId;
                return jObj;
            }
            catch (Exception ex)
            {
                LogHelper.Error("设置评论隐藏状态失败: " + ex.Message, ex);
                var requestId = payload["requestId"]?.ToString() ?? "";
                return JToken.FromObject(new { success = false, message = ex.Message, requestId });
            }
        }

        /// <summary>
        /// 创建并保存规则数据到数据库
        /// </summary>
        private static async Task CreateAndSaveRuleDataToDatabase(string databasePath,
            string password, List<MetrologicalRuleData> ruleDatas)
        {
            try
            {
                // 按ID升序排序（先赋值，再排序）
                ruleDatas = ruleDatas.OrderBy(r => r.Id).ToList();

                // 这里只转换字段格式，不补造层级或规则内容。
                int subheadingChildren = ruleDatas.Count(r => r.ParentID == "0");
                // The ParentID "0" count is only logged and does not affect the import. The list
                // has already been sorted by Id, so rows are inserted in ascending Id order.
                LogHelper.Info("详情 导入 SQLite: records=" + ruleDatas.Count +
                    "; subheading-like=" + subheadingChildren);

                // 创建数据库
                SqliteHelper.CreateDatabase(databasePath, password);
                // Creates the database file and the MetrologicalRuleData table with the given
                // password before any insert.
                SqliteHelper.CreateMetrologicalRuleDataTable(databasePath, password);

                // Saved so the row count can be checked after the insert.
                var expectedRecordCount = ruleDatas.Count;

                // ===== 批量插入数据到数据库 =====
                // 使用一个连接+事务批量插入
                await Task.Run(() =>
                {
                    // All rows go through one connection and transaction. The first parameter
                    // array is the template and the lambda gives each item's values, cast back
                    // from object.
                    SqliteHelper.ExecuteNonQueryWithTransaction(databasePath,
                        "INSERT INTO MetrologicalRuleData (Id, KeyId, ParentID, ListSubheadings, ListName, FullName) " +
                        "VALUES (@Id, @KeyId, @ParentID, @ListSubheadings, @ListName, @FullName)",
                        ruleDatas.Cast<object>().ToList(),
                        new[] {
                            new SQLiteParameter("@Id", DbType.Int32),
                            new SQLiteParameter("@KeyId", DbType.String),
                            new SQLiteParameter("@ParentID", DbType.String),
                            new SQLiteParameter("@ListSubheadings", DbType.String),
                            new SQLiteParameter("@ListName", DbType.String),
                            new SQLiteParameter("@FullName", DbType.String)
                        },
                        (stm, item) => new[] {
                            new SQLiteParameter("@Id", DbType.Int32) { Value = ((MetrologicalRuleData)item).Id },
                            new SQLiteParameter("@KeyId", DbType.String) { Value = ((MetrologicalRuleData)item).KeyId },
                            new SQLiteParameter("@ParentID", DbType.String) { Value = ((MetrologicalRuleData)item).ParentID },
                            new SQLiteParameter("@ListSubheadings", DbType.String) { Value = ((MetrologicalRuleData)item).ListSubheadings },
                            new SQLiteParameter("@ListName", DbType.String) { Value = ((MetrologicalRuleData)item).ListName },
                            new SQLiteParameter("@FullName", DbType.String) { Value = ((MetrologicalRuleData)item).FullName }
                        }, password
                    );
                });

                // First check: the table must hold exactly as many rows as were downloaded. On a
                // mismatch SafeDeleteDatabase is called and the import fails.
                var countAfterInsert = SqliteHelper.ExecuteScalar(databasePath,
                    "SELECT COUNT(*) FROM MetrologicalRuleData", password);
                if (Convert.ToInt32(countAfterInsert) != expectedRecordCount)
                {
                    SafeDeleteDatabase(databasePath, password);
                    throw new InvalidOperationException("SQLite 校验失败：写入不完整。");
                }
                // Second check: it counts rows with no Id, with a blank KeyID, or whose ParentID
                // is not NULL, not '0' and names no existing KeyID. SQLite column names ignore
                // case, so ID/KeyID match Id/KeyId. An empty-string ParentID fails here, so top
                // nodes must carry NULL or '0'.
                var malformedCount = SqliteHelper.ExecuteScalar(databasePath,
                    @"SELECT COUNT(*) FROM MetrologicalRuleData
WHERE ID IS NULL OR KeyID IS NULL OR KeyID='' OR
(ParentID IS NOT NULL AND ParentID<>'0' AND NOT EXISTS
(SELECT 1 FROM MetrologicalRuleData p WHERE p.KeyID=MetrologicalRuleData.ParentID))", password);
                // Any malformed row makes the database be dropped through SafeDeleteDatabase, and
                // the error is raised, so a database that fails the check is not kept.
                if (Convert.ToInt32(malformedCount) != 0)
                {
                    SafeDeleteDatabase(databasePath, password);
                    throw new InvalidOperationException("SQLite 校验失败：树关系不完整。");
                }

                LogHelper.Info($"计量规则数据保存到本地数据库成功（批量，{expectedRecordCount}条）");
            }
            catch (Exception ex)
            {
                LogHelper.Error("创建和保存规则数据失败: " + ex.Message, ex);
                // Rethrows so GetTreeDataWithProgress can report the failure.
                throw;
            }
        }

        /// <summary>
        /// 带进度的数据获取方法
        /// </summary>
        private static async Task<List<object>> GetTreeDataWithProgress(string regionId, string databasePath, string password)
        {
            try
            {
                // Progress runs 10, 50, 80 and then 100, with 100 also sent on failure.
                SendProgressMessage("开始下载数据...", 10);
                
                // A null regionId is sent as an empty ruleId.
                var url = MiravikInfo.Domain + "/api/Metrological/GetRuleDataList?ruleId=" + Uri.EscapeDataString(regionId ?? string.Empty);
                var response = await SendMetrologicalRequestAsync(HttpMethod.Get, url,
                    expectedUserId: UserSession.CurrentUser?.Id ?? 0);
                var jToken = JToken.Parse(response);
                // Accepts both {"data": [...]} and a bare array. Any other object is passed whole
                // to ToObject and fails to convert to a list.
                var list = (jToken is JObject && jToken["data"] != null) ? jToken["data"] : jToken;
                var ruleDatas = list.ToObject<List<MetrologicalRuleData>>();
                // An empty download is an error, so no empty database is built.
                if (ruleDatas == null || !ruleDatas.Any())
                    throw new InvalidOperationException("所选计量规则暂无可下载资料，请刷新目录或选择其他版本。");

                SendProgressMessage($"数据获取完成，共 {ruleDatas.Count} 条记录，正在创建数据库...", 50);

                // Throws if the insert or either check fails, which skips the root-node load.
                await CreateAndSaveRuleDataToDatabase(databasePath, password, ruleDatas);

                SendProgressMessage("数据库创建完成，正在加载根节点...", 80);

                // After the download, the root nodes are read back from the database that was just
                // written.
                var result = await GetLazyRootNodesFromLocalDatabase(databasePath, password);

                SendProgressMessage("数据加载完成", 100);

                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Error("带进度的数据获取失败: " + ex.Message, ex);
                // The failure is sent as progress 100, which sets completed=true so the front end
                // stops waiting, and then rethrown.
                SendProgressMessage("数据获取失败: " + ex.Message, 100);
                throw;
            }
        }

        /// <summary>
        /// 发送数据加载进度消息到前端（使用SendSafeMessage）
        /// </summary>
        /// <param name="message">进度消息</param>
        /// <param name="progress">进度百分比 (0-100)</param>
        private static void SendProgressMessage(string message, int progress)
        {
            try
            {
                LogHelper.Info($"进度更新: {progress}% - {message}");
                
                // Without an open form, the update is only logged.
                if (_currentForm != null)
                {
                    // completed is true at 100 and above.
                    _currentForm.SendSafeMessage("DataLoadingProgress", new
                    {
                        message = message,
                        progress = progress,
                        completed = progress >= 100
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed progress update never stops the
                // data load.
                LogHelper.Error("发送进度消息失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 从本地数据库获取节点详情
        /// </summary>
        private static async Task<object> GetNodeDetailDataFromDatabaseAsync(string nodeId)
        {
            try
            {
                // Reads the database for the current RegionId; the method has no await and runs
                // synchronously.
                var databasePath = GetCurrentRuleDatabasePath();
                if (string.IsNullOrEmpty(databasePath))
                {
                    throw new Exception("无法获取数据库路径");
                }
                // 与建库及其他查询相同，用打开窗口时传入的数据库密码。
                var password = FilePwd;

                // 查询节点详情
                var detailResult = SqliteHelper.ExecuteDataTable(databasePath,
                    "SELECT * FROM MetrologicalRuleData WHERE KeyId = @KeyId", password,
                    new SQLiteParameter("@KeyId", nodeId));

                // Only the first row for the KeyId is used. A missing node returns an object of
                // the same shape with placeholder text.
                if (detailResult == null || detailResult.Rows.Count == 0)
                {
                    LogHelper.Warning($"未找到节点ID: {nodeId}");
                    return new
                    {
                        nodeId = nodeId,
                        name = "未知错误",
                        description = "无法找到节点数据",
                        title = "未知错误",
                        fullPath = "",
                        subheadName = ""
                    };
                }

                var row = detailResult.Rows[0];
                var listSubheadings = row["ListSubheadings"]?.ToString() ?? "";
                var listName = row["ListName"]?.ToString() ?? "";
                var fullName = row["FullName"]?.ToString() ?? "";

                // name and title are "ListSubheadings ListName" without trimming, so an empty
                // ListName leaves a trailing space (e.g. "010101 ").
                return new
                {
                    nodeId = nodeId,
                    name = listSubheadings + " " + listName,
                    description = fullName,
                    title = listSubheadings + " " + listName,
                    fullPath = fullName,
                    subheadName = listSubheadings
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error("从本地数据库获取节点详情失败: " + ex.Message, ex);
                // Query errors give the same shape with error text instead of throwing, which
                // HandleGetNodeDetail passes on as success=true.
                return new
                {
                    nodeId = nodeId,
                    name = "查询失败",
                    description = "数据库查询失败",
                    title = "数据库错误",
                    fullPath = "",
                    subheadName = ""
                };
            }
        }
        /// <summary>
        /// 使用 Excel COM 对象直接生成规则
        /// </summary>
        private static async Task<bool> GenerateRulesToExcelAsync(string generationType,
            List<object> selectedNodes, string nodeId, string ruleId = "")
        {
            try
            {
                // An empty or null selection returns false without opening Excel.
                if (selectedNodes == null || selectedNodes.Count == 0)
                {
                    return false;
                }
                if (selectedNodes.Count > MaxRuleItemsPerExport)
                {
                    InfoBox.ShowWarning("每次最多生成 20 条计量规则，请减少选择。");
                    return false;
                }

                // Runs against the active Excel window handle. The Excel app is taken from that
                // window, or from the active Excel instance when the window gives none.
                return await RunOnActiveExcelWindowAsync(handle =>
                {
                    bool success;
                    // 多选模式
                    var appInfo = ExcelHelper.GetExcelAppFromWindow(handle) ??
                        ExcelDataImporter.GetActiveExcelApp();
                    // Needs both an application and an open workbook.
                    if (appInfo.App == null || appInfo.ActiveWorkbook == null)
                    {
                        return false;
                    }

                    // The user's current Excel selection is used as the target range for the fill.
                    dynamic selection = appInfo.App.Selection;
                    if (selection == null) return false;
                    // The lambda is synchronous, so the async batch is waited on. GetResult
                    // rethrows the original exception rather than an AggregateException.
                    success = ProcessBatchNodesAsync((Range)selection, selectedNodes).GetAwaiter().GetResult();
                    if (success)
                    {
                        LogHelper.Info($"成功处理 {selectedNodes.Count} 个多选节点");
                    }
                    return success;
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error("Excel COM 生成规则失败: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// 批量处理多个节点（支持递归获取所有子节点）
        /// </summary>
        private static async Task<bool> ProcessBatchNodesAsync(Range selectRange, List<object> selectedNodes)
        {
            try
            {
                // Node IDs are each element's ToString(). A null database path makes
                // GetBatchRuleDataFromDatabaseAsync find or download the database itself.
                var nodeIds = selectedNodes.Select(x => x.ToString()).ToList();
                // 传入NULL让底层自动获取/下载对应数据库
                var batchRuleDatas = await GetBatchRuleDataFromDatabaseAsync(nodeIds, null);
                
                // Null and empty batches count as failure, and nothing is written to Excel.
                if (batchRuleDatas == null || !batchRuleDatas.Any())
                {
                    LogHelper.Warning("批量获取数据为空");
                    return false;
                }
                
                // The result of the fill becomes the result of the whole generation.
                return FillExcelWithRuleData(selectRange, batchRuleDatas);
            }
            catch (Exception ex)
            {
                LogHelper.Error("批量处理节点失败: " + ex.Message, ex);
                // Any error is logged and reported as false, never thrown.
                return false;
            }
        }

        #endregion
    }
}
