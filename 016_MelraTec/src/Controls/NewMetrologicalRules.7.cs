/*
 * Builds and maintains the parent–child tree of metrological rule records held in a local
 * password-protected SQLite file, alongside a few small shared helpers and data holders. Parent
 * lookups read rows by KeyId from the database named by FileName and opened with FilePwd, so both
 * statics must be set before any of these methods run. GetAllAncestorRules climbs the ParentID
 * chain level by level, while GetParentRulesToInsertForRange fetches only direct parents and drops
 * those whose code already appears in the sheet rows above the selection. SortByDepthFirst turns a
 * flat list into parent-then-children order, and CreateDatabaseAndSaveRuleData replaces the whole
 * table contents with a new list.
 */
#region 命名空间和依赖项

using Miravik.Common;
using Miravik.SQLite;
using Miravik.SQLite.MetrologicalRule;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using DataTable = System.Data.DataTable;
using Directory = System.IO.Directory;
using File = System.IO.File;
using hWnd = System.IntPtr;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Path = System.IO.Path;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using Miravik.License;
using Miravik.Excel;
using Miravik.Mix;
using Point = System.Drawing.Point;
using Microsoft.Web.WebView2.WinForms;
using System.Threading;

#endregion

namespace MelraTec.Controls
{
    public partial class NewMetrologicalRules
    {
        /// <summary>
        /// Base name of the database file; GetParentRulesFromDatabase opens
        /// StartupPath/Data/{FileName}.db, so an empty value points at a file named ".db".
        /// </summary>
        public static string FileName = "";
        /// <summary>
        /// Password passed with FileName to every SQLite call made by GetParentRulesFromDatabase.
        /// </summary>
        public static string FilePwd = "";
        public static string RegionId = "";
        static Miravik.Mix.WebViewUserControl _currentForm = null;
        /// <summary>
        /// One semaphore per key, with keys compared ignoring case, so "ABC" and "abc" share the
        /// same gate.
        /// </summary>
        static readonly ConcurrentDictionary<string, SemaphoreSlim> RuleLoadGates =
    new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        #region 深度优先排序和父级处理方法

        /// <summary>
        /// 对数据列表进行深度优先排序（父级在上，子级在下，兄弟节点按顺序排列）
        /// </summary>
        /// <param name="ruleDataList">原始数据列表</param>
        /// <returns>深度优先排序后的数据列表</returns>
        private static List<MetrologicalRuleData> SortByDepthFirst(List<MetrologicalRuleData> ruleDataList)
        {
            // A null or empty input gives a new empty list, not the same reference.
            if (ruleDataList == null || !ruleDataList.Any())
            {
                return new List<MetrologicalRuleData>();
            }

            // 1. 创建ID到数据的映射，便于查找
            var idToDataMap = ruleDataList.ToDictionary(r => r.KeyId, r => r);

            // 2. 构建父子关系映射
            var parentToChildren = new Dictionary<string, List<MetrologicalRuleData>>();
            var rootNodes = new List<MetrologicalRuleData>();

            foreach (var item in ruleDataList)
            {
                var parentId = item.ParentID;

                // 如果ParentID为空或在当前数据集中找不到父节点，则是根节点
                if (string.IsNullOrEmpty(parentId) || !idToDataMap.ContainsKey(parentId))
                {
                    rootNodes.Add(item);
                }
                else
                {
                    // 添加到父节点的子节点列表中
                    if (!parentToChildren.ContainsKey(parentId))
                    {
                        parentToChildren[parentId] = new List<MetrologicalRuleData>();
                    }
                    parentToChildren[parentId].Add(item);
                }
            }

            // 3. 对所有子节点列表按ListSubheadings排序
            foreach (var childrenList in parentToChildren.Values)
            {
                // Ordinal comparison is by character code, not number, so "1.10" sorts before
                // "1.2" because '1' comes before '2'.
                childrenList.Sort((a, b) => string.Compare(a.ListSubheadings, b.ListSubheadings, StringComparison.Ordinal));
            }

            // 4. 对根节点按ListSubheadings排序
            rootNodes.Sort((a, b) => string.Compare(a.ListSubheadings, b.ListSubheadings, StringComparison.Ordinal));

            // 5. 深度优先遍历构建结果
            var result = new List<MetrologicalRuleData>();
            // Records each KeyId once it is emitted, so a node reachable twice is output only on
            // its first visit and recursion cannot loop forever.
            var visited = new HashSet<string>();

            // 深度优先遍历函数
            void DepthFirstSearch(MetrologicalRuleData node)
            {
                // Stops on null nodes and already-emitted ids; a node is appended before its
                // children, which gives the parent-above-child order.
                if (node == null || visited.Contains(node.KeyId))
                {
                    return;
                }

                visited.Add(node.KeyId);
                result.Add(node);

                // 递归处理所有子节点
                if (parentToChildren.ContainsKey(node.KeyId))
                {
                    foreach (var child in parentToChildren[node.KeyId])
                    {
                        DepthFirstSearch(child);
                    }
                }
            }

            // 从根节点开始深度优先遍历
            foreach (var root in rootNodes)
            {
                DepthFirstSearch(root);
            }

            LogHelper.Info($"深度优先排序完成：{result.Count} 条数据");
            return result;
        }



        /// <summary>
        /// 获取ruleDataList中所有数据的父级数据（包含所有祖先，包括已存在的）
        /// </summary>
        /// <param name="ruleDataList">数据列表</param>
        /// <returns>所有父级数据列表</returns>
        private static async Task<List<MetrologicalRuleData>> GetAllParentRulesForData(List<MetrologicalRuleData> ruleDataList)
        {
            try
            {
                // 收集所有需要查找的父级ID
                var allParentIds = new HashSet<string>();
                // Only the direct ParentID of each record is gathered here; the climb to higher
                // ancestors is done by GetAllAncestorRules.
                foreach (var ruleData in ruleDataList)
                {
                    if (!string.IsNullOrEmpty(ruleData.ParentID))
                    {
                        allParentIds.Add(ruleData.ParentID);
                    }
                }

                // Records with no ParentID at all are top-level, so there is nothing to fetch and
                // no database call is made.
                if (!allParentIds.Any())
                {
                    LogHelper.Info("没有找到父级ID，返回空列表");
                    return new List<MetrologicalRuleData>();
                }

                // 递归获取所有祖先数据（包括已存在的）
                var allParents = await GetAllAncestorRules(allParentIds.ToList());

                if (allParents == null || !allParents.Any())
                {
                    LogHelper.Info("未找到任何父级数据");
                    return new List<MetrologicalRuleData>();
                }

                LogHelper.Info($"获取到 {allParents.Count} 个父级数据（包含所有祖先）");
                return allParents;
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取所有父级数据失败: " + ex.Message, ex);
                // Failures are logged and turned into an empty list, so callers cannot tell an
                // error from "no parents".
                return new List<MetrologicalRuleData>();
            }
        }

        /// <summary>
        /// 递归获取所有祖先数据（包括已存在的）
        /// </summary>
        /// <param name="parentIds">直接父级ID列表</param>
        /// <returns>所有祖先数据列表</returns>
        private static async Task<List<MetrologicalRuleData>> GetAllAncestorRules(List<string> parentIds)
        {
            try
            {
                var allAncestors = new List<MetrologicalRuleData>();
                var processedIds = new HashSet<string>();

                // 将直接父级ID加入队列
                var parentIdQueue = new Queue<string>(parentIds.Distinct().Where(id => !string.IsNullOrEmpty(id)));

                // The queue is never dequeued; it keeps every id ever added, and each pass takes
                // only those not yet in processedIds, so termination comes from the break below
                // once all queued ids are processed.
                while (parentIdQueue.Count > 0)
                {
                    // 批量获取当前父级
                    var currentParentIds = parentIdQueue.Where(id => !processedIds.Contains(id)).ToList();

                    if (!currentParentIds.Any())
                        break;

                    // 标记为已处理
                    foreach (var id in currentParentIds)
                    {
                        // Ids are marked before the query so that an id whose row is missing from
                        // the database is still not asked for again.
                        processedIds.Add(id);
                    }

                    // 从数据库获取这些父级数据
                    var parentDatas = await GetParentRulesFromDatabase(currentParentIds);

                    // 添加所有父级（包括已存在的）
                    allAncestors.AddRange(parentDatas);

                    // 收集这些父级数据的父级ID（祖先）
                    var grandParentIds = parentDatas
                        .Select(r => r.ParentID)
                        .Where(pid => !string.IsNullOrEmpty(pid) && !processedIds.Contains(pid))
                        .Distinct()
                        .ToList();

                    // 将祖先ID加入队列
                    foreach (var gpId in grandParentIds)
                    {
                        parentIdQueue.Enqueue(gpId);
                    }
                }

                return allAncestors;
            }
            catch (Exception ex)
            {
                LogHelper.Error("递归获取所有祖先数据失败: " + ex.Message, ex);
                return new List<MetrologicalRuleData>();
            }
        }

        /// <summary>
        /// 获取选择范围内的父级数据（需要插入的，即不存在的）
        /// </summary>
        /// <param name="selectRange">选择的Excel区域</param>
        /// <param name="worksheet">工作表对象</param>
        /// <param name="analysisInfo">表头分析信息</param>
        /// <param name="ruleDataList">数据列表</param>
        /// <returns>需要插入的父级数据列表</returns>
        private static async Task<List<MetrologicalRuleData>> GetParentRulesToInsertForRange(
            Range selectRange, Worksheet worksheet, ListAnalysisInfo analysisInfo, List<MetrologicalRuleData> ruleDataList)
        {
            try
            {
                // 检查表格上方已存在的编号（往上10行）
                var existingCodes = GetExistingCodesAbove(selectRange, worksheet, analysisInfo, 10);

                // 收集所有需要查找的父级ID
                var allParentIds = new HashSet<string>();
                foreach (var ruleData in ruleDataList)
                {
                    if (!string.IsNullOrEmpty(ruleData.ParentID))
                    {
                        allParentIds.Add(ruleData.ParentID);
                    }
                }

                if (!allParentIds.Any())
                {
                    return new List<MetrologicalRuleData>();
                }

                // 从数据库获取直接父级数据
                var allParents = await GetParentRulesFromDatabase(allParentIds.ToList());
                if (allParents == null || !allParents.Any())
                {
                    return new List<MetrologicalRuleData>();
                }

                // 过滤出需要插入的父级（不在已存在编号中，且未重复加入）
                var parentsToInsert = new List<MetrologicalRuleData>();
                foreach (var parentRule in allParents)
                {
                    // Codes are trimmed on both sides because GetExistingCodesAbove also trims the
                    // cell text, so " 1.2 " in the sheet matches "1.2" from the database.
                    var code = parentRule.ListSubheadings?.Trim();

                    // 如果编号为空或已存在，跳过
                    if (string.IsNullOrEmpty(code) || existingCodes.Contains(code))
                    {
                        continue;
                    }

                    // 如果这个父级已经加入待插入列表，跳过
                    if (parentsToInsert.Any(r => r.KeyId == parentRule.KeyId))
                    {
                        continue;
                    }

                    parentsToInsert.Add(parentRule);
                }

                if (!parentsToInsert.Any())
                {
                    return new List<MetrologicalRuleData>();
                }

                LogHelper.Info($"需要插入 {parentsToInsert.Count} 个父级");
                return parentsToInsert;
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取需要插入的父级数据失败: " + ex.Message, ex);
                return new List<MetrologicalRuleData>();
            }
        }

        /// <summary>
        /// 获取工作表中已存在的上N行编号
        /// </summary>
        /// <param name="activeCell">当前活动单元格</param>
        /// <param name="worksheet">工作表对象</param>
        /// <param name="analysisInfo">表头分析信息</param>
        /// <param name="rowCount">往上查找的行数</param>
        /// <returns>已存在编号集合（不包含空白单元格）</returns>
        private static HashSet<string> GetExistingCodesAbove(
            Range activeCell, Worksheet worksheet, ListAnalysisInfo analysisInfo, int rowCount)
        {
            // Created before the try block so that a failure part-way through still returns the
            // codes collected so far.
            var existingCodes = new HashSet<string>();

            try
            {
                var currentRow = activeCell.Row;
                // 往上rowCount行开始查找
                var startRow = Math.Max(1, currentRow - rowCount);
                var codeColumnIndex = analysisInfo.CodeColumnIndex;

                // 只有当编号列存在时才处理
                if (codeColumnIndex <= 0)
                {
                    return existingCodes;
                }

                var endRow = currentRow - 1;

                // 读取范围内的编号列数据
                if (startRow <= endRow)
                {
                    Range codeRange = null;
                    object codeValues = null;
                    try
                    {
                        codeRange = CreateWorksheetRange(worksheet, startRow, codeColumnIndex, endRow, codeColumnIndex);
                        // Value2 returns a plain managed value, so the Range can be released in
                        // the finally block before the values are examined.
                        codeValues = codeRange.Value2;
                    }
                    finally
                    {
                        ReleaseExcelComObject(codeRange);
                    }

                    // A multi-cell range gives a 1-based object[,] with one column, which is why
                    // the loop runs from 1 to rows and reads column 1.
                    if (codeValues is object[,] codeArray)
                    {
                        var rows = codeArray.GetLength(0);
                        for (int i = 1; i <= rows; i++)
                        {
                            var code = codeArray[i, 1]?.ToString()?.Trim();
                            if (!string.IsNullOrEmpty(code))
                            {
                                existingCodes.Add(code);
                            }
                        }
                    }
                    else if (codeValues != null)
                    {
                        var code = codeValues.ToString().Trim();
                        if (!string.IsNullOrEmpty(code))
                        {
                            existingCodes.Add(code);
                        }
                    }
                }

                if (existingCodes.Any())
                {
                    LogHelper.Info($"往上 {rowCount} 行找到 {existingCodes.Count} 个已存在编号");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; callers then receive whatever codes were found so far,
                // possibly none.
                LogHelper.Error("获取已存在编号失败: " + ex.Message, ex);
            }

            return existingCodes;
        }

        /// <summary>
        /// 从数据库批量获取父级数据
        /// </summary>
        private static async Task<List<MetrologicalRuleData>> GetParentRulesFromDatabase(List<string> parentIds)
        {
            try
            {
                // The file is always under the application's Data folder and named after the
                // static FileName.
                var databasePath = Path.Combine(System.Windows.Forms.Application.StartupPath, $"Data/{FileName}.db");
                var password = FilePwd;
                var parentDatas = new List<MetrologicalRuleData>();

                var sql = @"SELECT * FROM MetrologicalRuleData 
                   WHERE KeyId IN ({0})";

                using (var connection = SqliteHelper.CreateConnection(databasePath, password))
                {
                    await connection.OpenAsync();

                    // 将 List<string> parentIds 转换为 IN 条件字符串（单引号转义）
                    var inClause = string.Join(",", parentIds.Select(id => $"'{id?.Replace("'", "''")}'"));
                    var finalSql = string.Format(sql, inClause);

                    using (var reader = await SqliteHelper.ExecuteReaderAsync(connection, finalSql))
                    {
                        while (reader.Read())
                        {
                            // Each row is mapped into a new MetrologicalRuleData, and rows come
                            // back in whatever order SQLite returns them, not in parentIds order.
                            var MetrologicalRule = SqliteQueryHelper.MapToNetObject<MetrologicalRuleData>(reader);
                            parentDatas.Add(MetrologicalRule);
                        }
                    }
                }



                LogHelper.Info($"从数据库获取到 {parentDatas.Count} 个父级数据");
                return parentDatas;
            }
            catch (Exception ex)
            {
                LogHelper.Error("从数据库获取父级数据失败: " + ex.Message, ex);
                return new List<MetrologicalRuleData>();
            }
        }

        #endregion
        /// <summary>
        /// Read once when the class's static fields are initialized, so the value is taken from
        /// UserSession at that moment.
        /// </summary>
        public static bool IsDataMaintainer = UserSession.IsDataMaintainer;

        /// <summary>
        /// 判断字符串是否包含指定文本（忽略大小写）
        /// </summary>
        /// <param name="source">源字符串</param>
        /// <param name="term">要查找的文本</param>
        /// <returns>源字符串非空且包含该文本时返回true</returns>
        internal static bool ContainsIgnoreCase(string source, string term)
        {
            // A null or empty source gives false; an empty term with a non-empty source gives true
            // because IndexOf of "" returns 0; a null term makes IndexOf throw.
            return !string.IsNullOrEmpty(source) && source.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        #region excel优化设置

        /// <summary>
        /// Excel优化设置结构
        /// </summary>
        private class ExcelOptimizationSettings
        {
            public bool ScreenUpdating { get; set; }
            public bool EnableEvents { get; set; }
            public bool DisplayAlerts { get; set; }
            public XlCalculation Calculation { get; set; }
            public bool PrintCommunication { get; set; }
            public bool StatusBar { get; set; }
        }

        /// <summary>
        /// 批量操作结果
        /// </summary>
        private class OperationResult
        {
            public bool Success { get; set; }
            public bool IsCancelled { get; set; }
            public string Message { get; set; }
            // InsertToListAsync 写作小写字段；与上面同一份结果。
            public bool success { get => Success; set => Success = value; }
            public string message { get => Message; set => Message = value; }
            /// <summary>
            /// Inserted row count; unlike success and message it has no capitalized counterpart.
            /// </summary>
            public int insertedItems { get; set; }
        }

        /// <summary>
        /// 表头分析信息
        /// </summary>
        private class ListAnalysisInfo
        {
            public int CodeColumnIndex { get; set; }
            public int NameColumnIndex { get; set; }
            public int UnitColumnIndex { get; set; }
            public int CharacteristicColumnIndex { get; set; }
            public int MeasurementRuleColumnIndex { get; set; }
            public int WorkContentColumnIndex { get; set; }
            public int StartColumn { get; set; }
            public int EndColumn { get; set; }
        }

        #endregion

        #region 新的计量规则显示方法

        /// <summary>
        /// 创建SQLite数据库并保存规则数据
        /// </summary>
        /// <param name="databasePath">数据库路径</param>
        /// <param name="password">数据库密码</param>
        /// <param name="ruleDatas">规则数据集合</param>
        private static async Task CreateDatabaseAndSaveRuleData(string databasePath, string password, List<MetrologicalRuleData> ruleDatas)
        {
            try
            {
                // 🔥 创建加密数据库（如果不存在才创建，存在时不清除密码）
                SqliteHelper.CreateEncryptedDatabaseIfNotExists(databasePath, password);

                // 🔥 创建表（如果不存在才创建，存在时跳过）
                SqliteHelper.CreateTableIfNotExists<MetrologicalRuleData>(databasePath, password);

                // 🔥 为表创建索引以优化查询性能（忽略已存在的索引）
                try
                {
                    SqliteHelper.ExecuteNonQuery(databasePath,
                        "CREATE INDEX IF NOT EXISTS idx_MetrologicalRuleData_KeyId ON MetrologicalRuleData(KeyId)",
                        password);
                    SqliteHelper.ExecuteNonQuery(databasePath,
                        "CREATE INDEX IF NOT EXISTS idx_MetrologicalRuleData_ParentID ON MetrologicalRuleData(ParentID)",
                        password);
                }
                catch (Exception indexEx)
                {
                    LogHelper.Error("创建索引失败: " + indexEx.Message, indexEx);
                }

                // 先删除旧数据（保留数据库文件和密码）
                SqliteHelper.ExecuteNonQuery(databasePath, "DELETE FROM MetrologicalRuleData", password);

                // 批量插入新数据到本地SQLite
                if (ruleDatas.Any())
                {
                    var insertedCount = SqliteHelper.InsertBatch<MetrologicalRuleData>(
                        databasePath,
                        ruleDatas,
                        password);
                    LogHelper.Info($"成功保存 {insertedCount} 条计量规则数据到本地数据库");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("创建并保存规则数据到数据库失败: " + ex.Message, ex);
                // Rethrows after logging, unlike the lookup methods here, so the caller sees a
                // failed save.
                throw;
            }
        }

        #endregion

    }
}
