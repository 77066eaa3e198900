/*
 * Serves a tree of engineering-material titles, built from a flat JSON array downloaded from the
 * configured domain. GetEngineeringMaterialsTreeAsync reuses the downloaded list for 30 minutes.
 * Otherwise it calls FetchEngineeringMaterialsFromRemote, stores the list and its timestamp in the
 * shared static fields, and passes it to BuildTreeFromFlatData. The tree is rebuilt on every call,
 * so even a cache hit returns fresh node objects. On any failure it falls back to the last
 * downloaded list, even if stale, or else to an empty list, and ClearCache resets the shared state
 * so the next call downloads again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Miravik.License;
using Newtonsoft.Json.Linq;
using Miravik.Common;

namespace MelraTec.Common
{
    /// <summary>
    /// 工程资料数据管理器
    /// </summary>
    public static class EngineeringMaterialsTitlesManager
    {
        /// <summary>
        /// 获取构建后的工程资料层级结构
        /// </summary>
        public static async Task<List<MaterialsNode>> GetEngineeringMaterialsTreeAsync()
        {
            // The whole body sits in try so that a failed download or malformed JSON never reaches
            // the caller; the catch serves a stale copy instead.
            try
            {
                // 先尝试从缓存获取
                if (_cachedMaterials != null && DateTime.Now - _lastCacheTime < CacheExpiration)
                {
                    LogHelper.Info("使用缓存的工程资料数据");
                    return BuildTreeFromFlatData(_cachedMaterials);
                }

                // 从远程URL获取
                LogHelper.Info("从远程获取工程资料数据");
                List<dynamic> flatData = await FetchEngineeringMaterialsFromRemote();

                // 更新缓存
                _cachedMaterials = flatData;
                // The cache is replaced even when the download returned an empty list, so an empty
                // result is also reused for the full 30 minutes.
                _lastCacheTime = DateTime.Now;

                // 构建层级结构
                List<MaterialsNode> treeData = BuildTreeFromFlatData(flatData);

                LogHelper.Info($"成功获取 {flatData.Count} 个工程资料数据，构建了 {treeData.Count} 个顶级节点");
                return treeData;
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取工程资料数据失败: " + ex.Message, ex);

                // 返回缓存数据（即使过期）
                if (_cachedMaterials != null)
                {
                    // Stale data is preferred over nothing; only when no list was ever stored, or
                    // after ClearCache, does the caller get an empty list.
                    return BuildTreeFromFlatData(_cachedMaterials);
                }

                return new List<MaterialsNode>();
            }
        }

        /// <summary>
        /// 同步方式获取工程资料
        /// </summary>
        public static List<MaterialsNode> GetEngineeringMaterialsTree()
        {
            try
            {
                // Blocks the calling thread until the async method completes;
                // GetAwaiter().GetResult() rethrows the original exception rather than wrapping it
                // in AggregateException.
                return GetEngineeringMaterialsTreeAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取工程资料数据失败: " + ex.Message, ex);
                return new List<MaterialsNode>();
            }
        }



        #region 私有成员

        /// <summary>
        /// Trailing slashes on the domain are trimmed so the path is joined with exactly one slash.
        /// </summary>
        private static string RemoteJsonUrl => MiravikInfo.Domain.TrimEnd('/') + "/json/EngineeringMaterialsTitles.json";

        /// <summary>
        /// Shared by every caller; null means nothing has been downloaded yet, which also disables
        /// the stale fallback.
        /// </summary>
        private static List<dynamic> _cachedMaterials = null;
        private static DateTime _lastCacheTime = DateTime.MinValue;
        private static readonly TimeSpan CacheExpiration = TimeSpan.FromMinutes(30);

        #endregion

        #region 内部类

        /// <summary>
        /// 工程资料节点类
        /// </summary>
        public class MaterialsNode
        {
            /// <summary>
            /// ID
            /// </summary>
            public string id { get; set; }

            /// <summary>
            /// 父级ID
            /// </summary>
            public string parentId { get; set; }

            /// <summary>
            /// 名称
            /// </summary>
            public string name { get; set; }

            /// <summary>
            /// URL地址
            /// </summary>
            public string url { get; set; }

            /// <summary>
            /// 备注
            /// </summary>
            public string remark { get; set; }

            /// <summary>
            /// 子节点集合
            /// </summary>
            public List<MaterialsNode> children { get; set; } = new List<MaterialsNode>();

            /// <summary>
            /// 是否有子节点
            /// </summary>
            public bool hasChildren => children != null && children.Count > 0;
        }

        #endregion

        #region 远程数据处理

        /// <summary>
        /// 从远程URL获取工程资料数据
        /// </summary>
        private static async Task<List<dynamic>> FetchEngineeringMaterialsFromRemote()
        {
            try
            {
                string url = RemoteJsonUrl;
                // The Authorization value is computed from the same URL that is then requested.
                var authHeaders = new Dictionary<string, string>
                {
                    ["Authorization"] = BusinessApiRequest.GetAuthorizationValue(url, 0)
                };

                string jsonContent = HttpHelper.Get(url, null, authHeaders, null);
                // A null or empty body yields an empty list rather than an exception, so this case
                // does not trigger the stale-cache fallback in the caller.
                if (string.IsNullOrEmpty(jsonContent))
                {
                    LogHelper.Warning("从远程获取的JSON内容为空");
                    return new List<dynamic>();
                }

                // 使用Newtonsoft.Json解析JSON
                JArray jsonArray = JArray.Parse(jsonContent);
                // Each array element becomes a dynamic value, so BuildTreeFromFlatData reads
                // fields such as id and parentid by name at run time.
                List<dynamic> result = jsonArray.ToObject<List<dynamic>>();

                if (result == null)
                {
                    LogHelper.Warning("JSON反序列化结果为空");
                    return new List<dynamic>();
                }

                LogHelper.Info($"成功从远程获取 {result.Count} 个工程资料数据");
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Error("从远程获取工程资料数据失败: " + ex.Message, ex);
                // Rethrown so the caller's catch can fall back to the cached list.
                throw;
            }
        }

        /// <summary>
        /// 从扁平化数据构建层级结构
        /// </summary>
        private static List<MaterialsNode> BuildTreeFromFlatData(List<dynamic> flatData)
        {
            // 创建节点字典
            Dictionary<string, MaterialsNode> nodeDict = new Dictionary<string, MaterialsNode>();
            List<MaterialsNode> rootNodes = new List<MaterialsNode>();

            // 首先创建所有节点
            foreach (var item in flatData)
            {
                // Missing fields become empty strings, while a missing parentid becomes "0", which
                // makes the node a root.
                var node = new MaterialsNode
                {
                    id = item.id?.ToString() ?? "",
                    parentId = item.parentid?.ToString() ?? "0",
                    name = item.title?.ToString() ?? "",
                    url = item.url?.ToString() ?? "",
                    remark = item.remark?.ToString() ?? ""
                };
                // Duplicate ids overwrite one another: the last item with a given id wins and
                // earlier ones are dropped, and all items without an id share the key "".
                nodeDict[node.id] = node;
            }

            // 构建父子关系
            foreach (var node in nodeDict.Values)
            {
                // An empty or "0" parentId marks a root; e.g. {id:"5", parentid:"0"} becomes a
                // root and {id:"7", parentid:"5"} goes under it.
                if (string.IsNullOrEmpty(node.parentId) || node.parentId == "0")
                {
                    // 根节点
                    rootNodes.Add(node);
                }
                else
                {
                    // 子节点，添加到父节点
                    if (nodeDict.TryGetValue(node.parentId, out MaterialsNode parentNode))
                    {
                        // Because all nodes were created in the first pass, a child may appear
                        // before its parent in the input and still be attached.
                        parentNode.children.Add(node);
                    }
                    else
                    {
                        // 父节点不存在，作为根节点处理
                        LogHelper.Warning($"找不到父节点 {node.parentId}，将节点 {node.id} 作为根节点");
                        // Orphans whose parent id is not present are promoted to roots so that no
                        // item is lost from the tree.
                        rootNodes.Add(node);
                    }
                }
            }

            return rootNodes;
        }



        #endregion

        #region 辅助方法

        /// <summary>
        /// 根据ID查找节点
        /// </summary>
        public static MaterialsNode FindNodeById(List<MaterialsNode> nodes, string id)
        {
            // Depth-first and pre-order: a node is checked before its children, the first match in
            // that order is returned, and null is returned when nothing matches.
            foreach (var node in nodes)
            {
                if (node.id == id)
                    return node;

                var found = FindNodeById(node.children, id);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// 清除缓存
        /// </summary>
        public static void ClearCache()
        {
            // Resetting both fields forces the next GetEngineeringMaterialsTreeAsync call to
            // download, and leaves no stale copy for its error fallback.
            _cachedMaterials = null;
            _lastCacheTime = DateTime.MinValue;
            LogHelper.Info("工程资料缓存已清除");
        }

        #endregion
    }
}
