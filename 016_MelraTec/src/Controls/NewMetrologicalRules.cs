/*
 * Backs the web-based measurement-rule dialog: a static entry point builds the page control,
 * stores the region, file name and file password in class-wide static fields, and routes every
 * page request through one dispatcher. Tree-style and comment requests are handled on a background
 * task and answered with a separate named response message, while other requests are answered
 * directly. The rule tree comes from a local SQLite file per region; it is downloaded and rebuilt
 * when it is missing or cannot be opened. Loading and searching are serialised per database path
 * by a semaphore, and tree nodes are built lazily: root nodes first, then one level of children
 * per request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Excel;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.Model;
using Miravik.SQLite;
using Miravik.SQLite.MetrologicalRule;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Path = System.IO.Path;

namespace MelraTec.Controls
{
    /// <summary>
    /// 计量规则对话框
    /// </summary>
    public partial class NewMetrologicalRules
    {
        private const long MaxGeneratedRuleCells = 200000;
        private const int MaxRuleItemsPerExport = 20;
        private static ExcelOptimizationSettings _originalSettings;
        #region 公共方法

        /// <summary>
        /// 显示计量规则对话框
        /// </summary>
        /// <param name="regionId">定额库ID</param>
        /// <param name="isAdmin">是否是管理员</param>
        /// <param name="fileName"></param>
        /// <param name="filePwd"></param>
        public static WebViewUserControl ShowMetrologicalRulesForm(string regionId = "", bool isAdmin = false, string fileName = "", string filePwd = "")
        {
            // These statics are shared by every handler and read when each request runs, so a
            // later call with other arguments changes the region and password used by any form
            // still open.
            FileName = fileName;
            FilePwd = filePwd;
            RegionId = regionId;
            var form = CreateMetrologicalRulesForm(regionId, isAdmin);
            // Handlers are attached before the control is returned, so no page message arrives
            // without a dispatcher.
            RegisterMessageHandlers(form);
            RegisterPageEvents(form);
            StartAsyncTasks(form);
            return form;
        }


        #endregion

        #region 私有方法

        private static WebViewUserControl CreateMetrologicalRulesForm(string regionId, bool isAdmin)
        {
            string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CostHtml", "MetrologicalRules.html");
            var form = new WebViewUserControl(htmlPath);
            form.Text = "计量规则管理 - 易造价";

            // 设置初始化数据
            form.AddOnReadyActionAsync(async (webView) =>
            {
                // Waits 300 ms after the page reports ready, then posts the start-up data the page
                // needs to choose its first region and its permissions.
                await Task.Delay(300);
                form.SendSafeMessage("InitializeWithRegion", new
                {
                    regionId = regionId,
                    isAdmin = isAdmin,
                    isDataMaintainer = IsDataMaintainer,
                    domain =MiravikInfo.Domain,
                    userId=UserSession.CurrentUser?.Id??0
                });
                LogHelper.Info($"已发送初始化消息，regionId: {regionId}, isAdmin: {isAdmin}, isDataMaintainer: {IsDataMaintainer}");
            });

            return form;
        }

        /// <summary>
        /// 将请求中的requestId附加到返回结果
        /// </summary>
        private static void AttachRequestIdToResult(JToken result, JObject payload)
        {
            // Nothing is added when either side is null, when requestId is absent, null or
            // undefined, or when the result is not a JSON object, so array or scalar results pass
            // through unchanged.
            if (payload == null || result == null) return;
            var requestId = payload["requestId"];
            if (requestId == null || requestId.Type == JTokenType.Null || requestId.Type == JTokenType.Undefined) return;
            if (result is JObject obj)
            {
                // Overwrites any requestId already in the result. Example: payload
                // {"requestId":"r7"} and result {"success":true} become
                // {"success":true,"requestId":"r7"}.
                obj["requestId"] = requestId;
            }
        }

        /// <summary>
        /// 注册消息处理器
        /// </summary>
        private static void RegisterMessageHandlers(WebViewUserControl form)
        {
            // 保存对话框窗体引用
            _currentForm = form;
            
            // The listed actions are answered in two steps: an immediate acknowledgement, then a
            // named response message carrying the real result. Every other action is awaited here
            // and its result returned directly, so an unknown action's exception reaches the
            // caller of this handler.
            form.RegisterHandler(async (action, payload, id) =>
            {
                if (action == "GetMetrologicalRulesTree" ||
                    action == "SearchMetrologicalRulesTree" ||
                    action == "GenerateRules" ||
                    action == "InsertToList" ||
                    action == "GetMetrologicalRulesChildren" ||
                    action == "GetNodeDetail" ||
                    action == "GetDoubleClickMode" ||
                    action == "GetComments" ||
                    action == "AddComment" ||
                    action == "AuditComment" ||
                    action == "SetHideComment")
                {
                    // Fire-and-forget: all exceptions are caught inside, so a failure still sends
                    // a response with success=false instead of leaving the page waiting.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var result = await HandleWebMessage(action, payload, id);
                            AttachRequestIdToResult(result, payload);
                            // For comment actions the user sees a dialog before the response
                            // message is posted.
                            if (action == "AddComment" || action == "AuditComment" || action == "SetHideComment")
                            {
                                ShowCommentOperationResult(action, result);
                            }
                            // Tree loading and searching share one response name, so the page can
                            // only tell the answers apart through the requestId attached above.
                            if (action == "GetMetrologicalRulesTree" || action == "SearchMetrologicalRulesTree")
                                form.SendSafeMessage("MetrologicalRulesTreeResponse", result);
                            else if (action == "GenerateRules")
                                form.SendSafeMessage("GenerateRulesResponse", result);
                            else if (action == "InsertToList")
                                form.SendSafeMessage("InsertToListResponse", result);
                            else if (action == "GetMetrologicalRulesChildren")
                                form.SendSafeMessage("MetrologicalRulesChildrenResponse", result);
                            else if (action == "GetNodeDetail")
                                form.SendSafeMessage("MetrologicalRulesNodeDetailResponse", result);
                            else if (action == "GetDoubleClickMode")
                                form.SendSafeMessage("MetrologicalRulesDoubleClickModeResponse", result);
                            else if (action == "GetComments")
                                form.SendSafeMessage("MetrologicalRulesCommentsResponse", result);
                            else if (action == "AddComment")
                                form.SendSafeMessage("MetrologicalRulesAddCommentResponse", result);
                            else if (action == "AuditComment")
                                form.SendSafeMessage("MetrologicalRulesAuditCommentResponse", result);
                            else if (action == "SetHideComment")
                                form.SendSafeMessage("MetrologicalRulesSetHideCommentResponse", result);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"异步处理消息失败: {action}, 错误: {ex.Message}", ex);
                            // The error result uses the same response name as a success, with
                            // success=false and the exception text as message.
                            if (action == "AddComment" || action == "AuditComment" || action == "SetHideComment")
                                InfoBox.ShowError("评论操作失败：" + ex.Message);
                            var errorResult = JToken.FromObject(new { success = false, message = ex.Message });
                            AttachRequestIdToResult(errorResult, payload);
                            if (action == "GetMetrologicalRulesTree" || action == "SearchMetrologicalRulesTree")
                                form.SendSafeMessage("MetrologicalRulesTreeResponse", errorResult);
                            else if (action == "GenerateRules")
                                form.SendSafeMessage("GenerateRulesResponse", errorResult);
                            else if (action == "InsertToList")
                                form.SendSafeMessage("InsertToListResponse", errorResult);
                            else if (action == "GetMetrologicalRulesChildren")
                                form.SendSafeMessage("MetrologicalRulesChildrenResponse", errorResult);
                            else if (action == "GetNodeDetail")
                                form.SendSafeMessage("MetrologicalRulesNodeDetailResponse", errorResult);
                            else if (action == "GetDoubleClickMode")
                                form.SendSafeMessage("MetrologicalRulesDoubleClickModeResponse", errorResult);
                            else if (action == "GetComments")
                                form.SendSafeMessage("MetrologicalRulesCommentsResponse", errorResult);
                            else if (action == "AddComment")
                                form.SendSafeMessage("MetrologicalRulesAddCommentResponse", errorResult);
                            else if (action == "AuditComment")
                                form.SendSafeMessage("MetrologicalRulesAuditCommentResponse", errorResult);
                            else if (action == "SetHideComment")
                                form.SendSafeMessage("MetrologicalRulesSetHideCommentResponse", errorResult);
                        }
                    });
                    // This acknowledgement goes back at once; it carries no data and does not mean
                    // the operation succeeded.
                    return JToken.FromObject(new { success = true, message = "处理中..." });
                }
                return await HandleWebMessage(action, payload, id);
            });
        }
        private static void ShowCommentOperationResult(string action, JToken result)
        {
            // Counts as success only when "success" is JSON true. The text is taken from "msg"
            // first, then "message". Example: {"success":false,"msg":""} gives "" from "msg",
            // which is not null, so "message" is never consulted and the default warning is shown.
            var success = result?["success"]?.Value<bool>() == true;
            var message = result?["msg"]?.ToString() ?? result?["message"]?.ToString();
            if (success)
            {
                // Used only when the server returns no usable text; the wording depends on which
                // comment action ran.
                var defaultMessage = action == "AddComment" ? "评论已提交，审核通过后显示。" :
                    action == "AuditComment" ? "评论审核完成。" :
                    "评论显示状态已更新。";
                InfoBox.ShowInfo(string.IsNullOrWhiteSpace(message) ? defaultMessage : message);
                return;
            }

            InfoBox.ShowWarning(string.IsNullOrWhiteSpace(message) ? "评论操作失败，请稍后重试。" : message);
        }

        /// <summary>
        /// 处理Web消息
        /// </summary>
        private static async Task<JToken> HandleWebMessage(string action, JToken payload, string id)
        {

            // The double-click-mode handlers run synchronously and the others are awaited. Any
            // action not listed throws, and that exception becomes the failure reply of whichever
            // path called this.
            switch (action)
            {
                case "GetMetrologicalRulesTree":
                    return await HandleGetMetrologicalRulesTree(payload);

                case "SearchMetrologicalRulesTree":
                    return await HandleSearchMetrologicalRulesTree(payload);

                case "GetMetrologicalRulesChildren":
                    return await HandleGetMetrologicalRulesChildren(payload);
                case "GetNodeDetail":
                    return await HandleGetNodeDetail(payload);
                case "GenerateRules":
                    return await HandleGenerateRules(payload);

                case "InsertToList":
                    return await HandleInsertToList(payload);

                case "SaveDoubleClickMode":
                    return HandleSaveDoubleClickMode(payload);

                case "GetDoubleClickMode":
                    return HandleGetDoubleClickMode(payload);
                case "GetComments":
                    return await HandleGetComments(payload);
                case "AddComment":
                    return await HandleAddComment(payload);
                case "AuditComment":
                    return await HandleAuditComment(payload);
                case "SetHideComment":
                    return await HandleSetHideComment(payload);

                default:
                    throw new Exception($"未知操作: {action}");
            }
        }

        /// <summary>
        /// 处理子节点懒加载请求
        /// </summary>
        private static async Task<JToken> HandleGetMetrologicalRulesChildren(JToken payload)
        {
            try
            {
                var swTotal = Stopwatch.StartNew();
                var regionId = payload["regionId"]?.ToString() ?? "";
                // An empty regionId in the request falls back to the region stored when the dialog
                // was opened.
                if (string.IsNullOrEmpty(regionId)) regionId = RegionId;
                var parentKeyId = payload["parentKeyId"]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(parentKeyId))
                {
                    // A blank parent key is rejected rather than treated as a request for root
                    // nodes.
                    return JToken.FromObject(new { success = false, message = "parentKeyId不能为空" });
                }

                var databasePath = GetDatabasePath(regionId);
                if (!File.Exists(databasePath))
                {
                    // A missing database yields an empty, successful child list; unlike tree
                    // loading, this path does not start a download.
                    return JToken.FromObject(new { success = true, data = new List<object>() });
                }

                var swQuery = Stopwatch.StartNew();
                var children = await Task.Run(() =>
                {
                    // The set of keys that have children is rebuilt from the database on every
                    // expansion, and both queries run off the calling thread.
                    var parentIdsWithChildren = QueryParentIdsWithChildren(databasePath, FilePwd);
                    return QueryRuleChildren(databasePath, FilePwd, parentKeyId, parentIdsWithChildren);
                });
                swQuery.Stop();
                swTotal.Stop();

                // Logs the number of children plus total and query times in milliseconds.
                LogHelper.Info($"计量规则子节点加载耗时: regionId={regionId}, parentKeyId={parentKeyId}, count={children?.Count ?? 0}, msTotal={swTotal.ElapsedMilliseconds}, msQuery={swQuery.ElapsedMilliseconds}");
                return JToken.FromObject(new { success = true, data = children });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"懒加载子节点失败: {ex.Message}", ex);
                return JToken.FromObject(new { success = false, message = ex.Message, data = new List<object>() });
            }
        }
        private static async Task<JToken> HandleSearchMetrologicalRulesTree(JToken payload)
        {
            try
            {
                var regionId = payload[("regionId")]?.ToString() ?? "";
                var requestId = payload[("requestId")]?.ToString() ?? "";
                var keyword = payload[("keyword")]?.ToString() ?? "";
                var password = FilePwd;
                // An empty regionId falls back to the stored region; the requestId is echoed in
                // every reply, including error replies.
                if (string.IsNullOrEmpty(regionId)) regionId = RegionId;

                var databasePath = GetDatabasePath(regionId);
                if (!File.Exists(databasePath))
                {
                    // Loads or downloads the tree before entering the gate below. That method
                    // takes the same non-reentrant semaphore, so calling it while holding the gate
                    // would block forever.
                    var ensureData = await HandleGetMetrologicalRulesTree(payload);
                    // A missing or non-boolean "success" counts as failure, and the loader's
                    // message is passed on when it has one.
                    if (!(ensureData.Value<bool?>("success") ?? false))
                        return JToken.FromObject(new { success = false, message = ensureData.Value<string>("message") ?? "计量规则资料尚未加载，请重试。", requestId = requestId });
                    // Checked again because the load can report success without the file being
                    // present yet.
                    if (!File.Exists(databasePath))
                        return JToken.FromObject(new { success = false, message = "计量规则资料尚未下载完成，请稍后重试。", requestId = requestId });
                }

                // One semaphore per database path, created on first use and shared with tree
                // loading, so a search never reads a file that is being rebuilt.
                var gate = RuleLoadGates.GetOrAdd(databasePath, _ => new SemaphoreSlim(1, 1));
                await gate.WaitAsync();
                try
                {
                    // A blank keyword returns the same lazy root list as a normal tree load.
                    if (string.IsNullOrWhiteSpace(keyword))
                    {
                        var roots = await GetLazyRootNodesFromLocalDatabase(databasePath, password);
                        return JToken.FromObject(new { success = true, data = roots, lazyLoad = true, requestId = requestId });
                    }

                    var data = await Task.Run(() => QueryRootNodesByKeyword(databasePath, password, keyword));
                    return JToken.FromObject(new { success = true, data = data, lazyLoad = true, requestId = requestId });
                }
                finally
                {
                    gate.Release();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"搜索计量规则树失败: {ex.Message}", ex);
                return JToken.FromObject(new { success = false, message = ex.Message, requestId = payload?[("requestId")]?.ToString() ?? "" });
            }
        }

        /// <summary>
        /// 加载文件树数据
        /// </summary>
        private static async Task<JToken> HandleGetMetrologicalRulesTree(JToken payload)
        {
            //构建加载完整树的过程并发时会出现文件锁
            var regionId = payload?["regionId"]?.ToString();
            // Resolves the region only to find the gate key; the core method resolves it again
            // from the payload.
            if (string.IsNullOrEmpty(regionId)) regionId = RegionId;
            var password = FilePwd;
            // The gate is keyed by file path, so different regions load in parallel while requests
            // for the same region queue.
            var gate = RuleLoadGates.GetOrAdd(GetDatabasePath(regionId), _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync();
            try
            {
                return await HandleGetMetrologicalRulesTreeCore(payload, password);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// 加载文件树数据
        /// </summary>
        /// <returns></returns>
        private static async Task<JToken> HandleGetMetrologicalRulesTreeCore(JToken payload, string password)
        {
            var regionId = payload[("regionId")]?.ToString() ?? "";
            // requestId is read before the try block so that the error reply can still echo it.
            var requestId = payload[("requestId")]?.ToString() ?? "";
            if (string.IsNullOrEmpty(regionId)) regionId = RegionId;

            try
            {
                var swTotal = Stopwatch.StartNew();
                var databasePath = GetDatabasePath(regionId);
                var exists = File.Exists(databasePath);
                long fileSize = 0;
                // File size is only logged; if it cannot be read it is recorded as 0 and loading
                // continues.
                try { if (exists) fileSize = new FileInfo(databasePath).Length; } catch (Exception ex) { LogHelper.Info("计量规则数据库文件大小读取失败，按 0 记录: " + ex.Message); }

                List<object> treeData;

                if (File.Exists(databasePath))
                {
                    try
                    {
                        var swRoots = Stopwatch.StartNew();
                        // An existing file is opened as is; the branch below runs only when
                        // reading it throws.
                        treeData = await GetLazyRootNodesFromLocalDatabase(databasePath, password);
                        swRoots.Stop();
                        swTotal.Stop();
                        LogHelper.Info($"计量规则树根节点加载耗时: regionId={regionId}, db={databasePath}, exists={exists}, size={fileSize}, roots={treeData?.Count ?? 0}, msTotal={swTotal.ElapsedMilliseconds}, msRoots={swRoots.ElapsedMilliseconds}");
                    }
                    catch (Exception dbEx)
                    {
                        LogHelper.Error($"本地数据库连接失败: {dbEx.Message}，将重新从API获取数据", dbEx);
                        try
                        {
                            if (File.Exists(databasePath))
                            {
                                // Deletes the file it could not read so the download below starts
                                // from an empty path; if deletion fails the error is logged and
                                // the download is still attempted.
                                File.Delete(databasePath);
                            }
                        }
                        catch (Exception deleteEx)
                        {
                            LogHelper.Error($"删除损坏的数据库文件失败: {deleteEx.Message}", deleteEx);
                        }

                        // 重新下载并加载
                        await GetTreeDataWithProgress(regionId, databasePath, password);
                        treeData = await GetLazyRootNodesFromLocalDatabase(databasePath, password);
                        swTotal.Stop();
                        LogHelper.Info($"计量规则树重建后耗时: regionId={regionId}, db={databasePath}, roots={treeData?.Count ?? 0}, msTotal={swTotal.ElapsedMilliseconds}");
                    }
                }
                else
                {
                    // First use for this region: download, then read the root nodes from the new
                    // file.
                    await GetTreeDataWithProgress(regionId, databasePath, password);
                    treeData = await GetLazyRootNodesFromLocalDatabase(databasePath, password);
                    swTotal.Stop();
                    LogHelper.Info($"计量规则树首次下载后耗时: regionId={regionId}, db={databasePath}, exists={exists}, size={fileSize}, roots={treeData?.Count ?? 0}, msTotal={swTotal.ElapsedMilliseconds}");
                }

                return JToken.FromObject(new
                {
                    success = true,
                    data = treeData,
                    lazyLoad = true,
                    requestId = requestId
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载计量规则树形结构失败: {ex.Message}", ex);
                return JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message,
                    requestId = requestId
                });
            }
        }

        private static async Task<List<object>> GetLazyRootNodesFromLocalDatabase(string databasePath, string password)
        {
            return await Task.Run(() =>
            {
                // A missing file gives an empty list rather than an error.
                if (!File.Exists(databasePath))
                {
                    return new List<object>();
                }

                // Keys that appear as some row's ParentID mark nodes that can be expanded; roots
                // are then read in Id order.
                var parentIdsWithChildren = QueryParentIdsWithChildren(databasePath, password);
                var roots = QueryRuleRootNodes(databasePath, password);
                if (roots == null || roots.Count == 0)
                {
                    return new List<object>();
                }

                var existingIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var fallbackIndex = 0;
                var result = new List<object>(roots.Count);

                foreach (var n in roots)
                {
                    var keyId = n.KeyId?.ToString();
                    var hasChildren = !string.IsNullOrWhiteSpace(keyId) && parentIdsWithChildren.Contains(keyId);
                    var listSubheadings = n.ListSubheadings;
                    var listName = n.ListName;
                    var fullName = n.FullName;

                    // Node ids must be unique for the page. A blank key gets "node_N", and a key
                    // already used (compared ignoring case) gets a numeric suffix. Example with
                    // keys "A", "a", "", "": ids "A", "a_1", "node_2", "node_3", since all share
                    // one counter.
                    var id = !string.IsNullOrWhiteSpace(keyId)
                        ? keyId
                        : $"node_{++fallbackIndex}";
                    while (existingIds.Contains(id))
                    {
                        id = $"{id}_{++fallbackIndex}";
                    }

                    existingIds.Add(id);
                    // Names are joined with a space; NULL columns arrive as empty strings, so a
                    // row with no subheading shows as " name".
                    var displayName = listSubheadings + " " + listName;
                    // keyId keeps the database value even when id was changed, so child requests
                    // still query by the real key.
                    result.Add(new
                    {
                        id = id,
                        keyId = keyId,
                        listSubheadings = listSubheadings,
                        name = displayName,
                        displayName = displayName,
                        fullName = fullName,
                        isLeaf = string.IsNullOrWhiteSpace(keyId) || !hasChildren
                    });
                }

                return result;
            });
        }


        private static HashSet<string> QueryParentIdsWithChildren(string databasePath, string password)
        {
            // The set ignores case, so "ab" and "AB" are treated as the same parent.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // NULL, empty and '0' parents mark top-level rows, so they never count as parents;
                // GROUP BY returns each parent once.
                var sql = @"
SELECT ParentID
FROM MetrologicalRuleData
WHERE ParentID IS NOT NULL AND ParentID <> '' AND ParentID <> '0'
GROUP BY ParentID";
                var dt = SqliteHelper.ExecuteDataTable(databasePath, sql, password);
                foreach (DataRow row in dt.Rows)
                {
                    var v = row[0]?.ToString();
                    if (!string.IsNullOrEmpty(v)) set.Add(v);
                }
            }
            catch (Exception ex)
            {
                // On any failure the set is returned empty or partly filled, and the affected
                // nodes then show as leaves.
                LogHelper.Error($"查询ParentIdsWithChildren失败: {ex.Message}", ex);
            }
            return set;
        }

        private static List<MetrologicalRuleData> QueryRuleRootNodes(string databasePath, string password)
        {
            try
            {
                // A row is a root when its ParentID is NULL, empty or '0', or when no row has a
                // KeyId equal to its ParentID, so orphaned rows still appear at the top level
                // instead of being lost.
                var sql = @"
SELECT
    m.Id, m.RuleId, m.KeyId, m.ParentID, m.ListSubheadings, m.Unit, m.ListName, m.FullName,
    m.MeasurementRule, m.WorkContentList, m.Characteristic, m.WorkContent
FROM MetrologicalRuleData AS m
LEFT JOIN MetrologicalRuleData AS p
    ON p.KeyId = m.ParentID
WHERE
    (m.ParentID IS NULL OR m.ParentID = '' OR m.ParentID = '0')
    OR p.KeyId IS NULL
ORDER BY m.Id";
                var dt = SqliteHelper.ExecuteDataTable(databasePath, sql, password);
                var roots = new List<MetrologicalRuleData>(dt.Rows.Count);
                foreach (DataRow row in dt.Rows)
                {
                    roots.Add(new MetrologicalRuleData
                    {
                        Id = row["Id"] == DBNull.Value ? 0 : Convert.ToInt32(row["Id"]),
                        RuleId = row["RuleId"]?.ToString(),
                        KeyId = row["KeyId"]?.ToString(),
                        ParentID = row["ParentID"]?.ToString(),
                        ListSubheadings = row["ListSubheadings"]?.ToString(),
                        Unit = row["Unit"]?.ToString(),
                        ListName = row["ListName"]?.ToString(),
                        FullName = row["FullName"]?.ToString(),
                        MeasurementRule = row["MeasurementRule"]?.ToString(),
                        WorkContentList = row["WorkContentList"]?.ToString(),
                        Characteristic = row["Characteristic"]?.ToString(),
                        WorkContent = row["WorkContent"]?.ToString()
                    });
                }
                return roots;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"查询顶级节点失败: {ex.Message}", ex);
                // Query errors are logged and turned into an empty root list, which the caller
                // reports as a successful, empty tree.
                return new List<MetrologicalRuleData>();
            }
        }

        private static List<object> QueryRuleChildren(string databasePath, string password, string parentKeyId, HashSet<string> parentIdsWithChildren)
        {
            var result = new List<object>();
            try
            {
                // Reads only the columns needed to build a tree node; the rule text is not loaded
                // at this step.
                var sql = @"
SELECT
    Id, RuleId, KeyId, ParentID, ListSubheadings, ListName, FullName
FROM MetrologicalRuleData
WHERE ParentID = @ParentID
ORDER BY Id";

                // The parent key is passed as a parameter, not spliced into the SQL text.
                var parameters = new[]
                {
                    new SQLiteParameter("@ParentID", parentKeyId)
                };
                var dt = SqliteHelper.ExecuteDataTable(databasePath, sql, password, parameters);

                foreach (DataRow row in dt.Rows)
                {
                    var keyId = row["KeyId"]?.ToString();
                    var hasChildren = !string.IsNullOrWhiteSpace(keyId) && parentIdsWithChildren.Contains(keyId);
                    var listSubheadings = row["ListSubheadings"]?.ToString();
                    var listName = row["ListName"]?.ToString();
                    var fullName = row["FullName"]?.ToString();

                    result.Add(new
                    {
                        id = !string.IsNullOrWhiteSpace(keyId) ? keyId : Guid.NewGuid().ToString("N"),
                        keyId = keyId,
                        listSubheadings = listSubheadings,
                        name = listSubheadings + " " + listName,
                        displayName = listSubheadings + " " + listName,
                        fullName = fullName,
                        isLeaf = string.IsNullOrWhiteSpace(keyId) || !hasChildren
                    });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"查询子节点失败: {ex.Message}", ex);
            }
            // On a query error the rows gathered so far are returned, possibly none, and the
            // caller still reports success.
            return result;
        }
        #endregion
    }
}
