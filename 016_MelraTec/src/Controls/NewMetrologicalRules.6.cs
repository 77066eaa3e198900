/*
 * Loads metrological rule records from the rule SQLite database and writes them as a code, name
 * and unit block into the active Excel or WPS worksheet, and also registers small hooks for the
 * hosting WebView page. InsertToListAsync drives the flow: it takes the first cell of the current
 * selection, has AnalyzeListArea locate the list columns from a keyword header row or from
 * code-like cell values, fetches rules in single-node or batch mode, sorts them depth first and
 * builds one parent entry for each selected node. InsertListDataToExcelWithHeader then runs
 * through RunOnExcelStaAsync. It checks the row limit and the write guard, snapshots the target
 * area for undo before touching any cell, inserts rows, fills the three columns, auto-fits them
 * and commits the undo token. All database reads share GetCurrentRuleDatabasePath and FilePwd, and
 * MaxRuleItemsPerExport both caps the output size and sets how far above the selection the column
 * analysis looks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Miravik.Mix;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System.Windows.Forms;
using Miravik.Model;
using MelraTec.Common;
using Miravik.Common;
using Miravik.SQLite;

namespace MelraTec.Controls
{
    /// <summary>
    /// 计量规则管理后端
    /// 功能：插入清单、查询规则、数据渲染
    /// </summary>
    public partial class NewMetrologicalRules
    {
        // ------------------ 获取节点数据 ------------------
        private static Task<List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>> GetSingleNodeDataAsync(string nodeId)
        {
            // Runs synchronously and wraps the result in a completed task. It returns only rows
            // whose KeyId equals nodeId, with no parent or child lookup, and gives an empty list
            // when the database file is missing, the query returns null or any exception is
            // thrown.
            try
            {
                // 从数据库查询，只返回keyId = nodeId的记录
                string dbPath = GetCurrentRuleDatabasePath();

                if (!File.Exists(dbPath))
                {
                    // A missing file gives an empty list instead of an error, so single-node
                    // insert ends with the no-data message rather than an exception.
                    return Task.FromResult(new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>());
                }

                var results = SqliteHelper.SelectByProperty<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>(
                    dbPath,
                    "KeyId",
                    nodeId,
                    FilePwd);

                // A null result from SelectByProperty becomes an empty list, so callers can use
                // Any() without a null check.
                var finalResults = results?.ToList() ?? new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>();
                return Task.FromResult(finalResults);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取单个节点数据失败: {ex.Message}", ex);
                return Task.FromResult(new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>());
            }
        }

        /// <summary>
        /// Collects each listed node together with its children through
        /// GetNodeAndChildrenFromDatabase, one database pass per node in list order, and then
        /// merges the results. A failure here is logged and rethrown, unlike the single-node and
        /// by-Id readers, so InsertToListAsync turns it into a failed result through its outer
        /// catch. An empty nodeIds list skips the loop and returns an empty list.
        /// </summary>
        private static async Task<List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>> GetBatchRuleDataFromDatabaseAsync(List<string> nodeIds, Miravik.Mix.ProgressForm progressForm = null)
        {
            try
            {
                string databasePath = GetCurrentRuleDatabasePath();

                if (!File.Exists(databasePath))
                {
                    LogHelper.Warning($"数据库文件不存在: {databasePath}");
                    return new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>();
                }

                List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData> allRules = new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>();

                for (int i = 0; i < nodeIds.Count; i++)
                {
                    string nodeId = nodeIds[i];
                    // Progress uses integer division and stays below 80; with 5 nodes, for
                    // example, the reported values are 0, 16, 32, 48 and 64.
                    progressForm?.UpdateProgress(
                        (i * 80) / nodeIds.Count,
                        $"正在处理节点 {i + 1}/{nodeIds.Count}: {nodeId}");

                    var rulesForNode = await GetNodeAndChildrenFromDatabase(databasePath, FilePwd, nodeId);
                    if (rulesForNode != null && rulesForNode.Any())
                    {
                        // 只添加当前节点和子节点，不获取父级（避免重复）
                        allRules.AddRange(rulesForNode);
                    }
                }

                // 去重处理：按KeyId去重（保留每组第一条记录），再按Id排序
                var uniqueRules = allRules
                    .GroupBy(r => r.KeyId)
                    .Select(g => g.First())
                    .OrderBy(r => r.Id)
                    .ToList();

                // A child shared by two selected nodes, or a node selected together with its
                // parent, appears only once here. GroupBy keeps the first occurrence in gather
                // order, and the final order is by Id rather than by tree position, so the caller
                // sorts the list again.
                return uniqueRules;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"从数据库批量获取规则数据失败: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Looks up one rule by its Id column, not by KeyId, and returns it preceded by whatever
        /// GetParentNodesFromDatabase returns for its ParentID. A missing file, an unknown Id or an
        /// exception all give an empty list.
        /// </summary>
        private static async Task<List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>> GetRuleDataByRuleIdFromDatabaseAsync(string ruleId)
        {
            try
            {
                string dbPath = GetCurrentRuleDatabasePath();

                if (!File.Exists(dbPath))
                {
                    LogHelper.Warning($"数据库文件不存在: {dbPath}");
                    return new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>();
                }

                List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData> results = new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>();

                var currentRule = SqliteHelper.SelectByProperty<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>(
                    dbPath,
                    "Id",
                    ruleId,
                    FilePwd).FirstOrDefault();

                // An unknown Id returns the empty list rather than null, so callers can test Count
                // directly.
                if (currentRule == null)
                    return results;
                
                // 注意：这里要合并父级和子级
                // 先获取父级（如果有），然后添加当前规则
                if (!string.IsNullOrEmpty(currentRule.ParentID) && currentRule.ParentID != "0" && currentRule.ParentID != ruleId)
                {
                    // An empty ParentID or "0" counts as no parent. A ParentID equal to ruleId is
                    // also skipped, so a row that points to itself does not start a parent lookup
                    // on itself.
                    var parentNodes = await GetParentNodesFromDatabase(dbPath, FilePwd, currentRule.ParentID);
                    // 注意顺序：父级排在前面
                    results.AddRange(parentNodes);
                    // The current rule is appended after the parent rows in both branches; only
                    // the presence of parent rows differs.
                    results.Add(currentRule);
                }
                else
                {
                    results.Add(currentRule);
                }

                LogHelper.Info($"从数据库获取到 {results.Count} 条记录，RuleId: {ruleId}");
                return results;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"从数据库获取规则数据失败: {ex.Message}", ex);
                return new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>();
            }
        }

        /// <summary>
        /// 注册页面事件
        /// </summary>
        private static void RegisterPageEvents(Miravik.Mix.WebViewUserControl form)
        {
            // 注册页面加载完成事件
            RegisterOnReadyAction(form);

            // 注册窗体关闭时事件
            RegisterOnClosingAction(form);
        }

        /// <summary>
        /// 注册页面加载完成事件
        /// </summary>
        private static void RegisterOnReadyAction(Miravik.Mix.WebViewUserControl form)
        {
            // The initial notification is posted from the ready callback, so it is sent only after
            // the page reports that it has loaded.
            form.AddOnReadyActionAsync(
                async (web) =>
                {
                    await SendInitialMessage(form);
                }
                );
        }

        /// <summary>
        /// 注册窗体关闭时事件
        /// </summary>
        private static void RegisterOnClosingAction(Miravik.Mix.WebViewUserControl form)
        {
            form.SetOnClosingCallback(
                (webview) =>
                {
                    // Stops any media playing in the page when the hosting window closes.
                    WebViewJsToolkit.StopAllMediaAsync(webview);
                }
                );
        }

        /// <summary>
        /// 发送初始化消息
        /// </summary>
        private static async Task SendInitialMessage(Miravik.Mix.WebViewUserControl form)
        {
            // Posts a NotifyMessage whose payload object carries only a fixed message field.
            form.SendSafeMessage("NotifyMessage", new
            {
                message = "计量规则管理已初始化"
            });
        }

        /// <summary>
        /// 启动异步任务
        /// </summary>
        private static void StartAsyncTasks(Miravik.Mix.WebViewUserControl form)
        {
        }

        #region 清单插入相关方法

        /// <summary>
        /// 插入清单数据到当前选中位置、当前单元格或新工作表
        /// </summary>
        /// <param name="selectedNodes">选中的节点列表，已按深度优先顺序排序后的数据</param>
        /// <param name="ruleId">规则ID</param>
        /// <param name="useCurrentCell">是否使用当前选中的单元格作为插入起点（默认为false，兼容旧接口）</param>
        /// <param name="isSingleNodeMode">是否为单个节点插入模式（默认为false，表示批量插入模式）</param>
        /// <returns>插入结果</returns>
        private static async Task<OperationResult> InsertToListAsync(List<object> selectedNodes, string ruleId, bool useCurrentCell = false, bool isSingleNodeMode = false)
        {
            // Returns an OperationResult on every path instead of throwing. Each expected failure
            // (no selection, unreadable columns, no rule data, write refused) builds a failure
            // result, and the outer catch turns unexpected exceptions into one. Only the final
            // write is marshalled to the Excel STA thread; the selection read, column analysis and
            // database lookups run on the calling thread.
            try
            {
                // 1. 使用Excel对象模型获取当前选中单元格（Range对象）
                Range selectRange = null;
                try
                {
                    // 通过选择集获取（替代selectRange.Value判断）
                    Range selection = ExcelActiveSelection.Get("0");
                    // An empty selection stops here, before any database or worksheet work, so
                    // nothing is written.
                    if (selection == null || selection.Count == 0)
                    {
                        return new OperationResult
                        {
                            success = false,
                            message = "未选中Excel单元格，请先选择插入位置"
                        };
                    }
                    // Only the top-left cell of the selection is used as the anchor; the rest of a
                    // multi-cell selection is ignored.
                    selectRange = selection.Cells[1, 1] as Range;
                }
                catch (Exception ex)
                {
                    return new OperationResult
                    {
                        success = false,
                        message = "获取选中单元格失败：" + ex.Message
                    };
                }

                // selectRange is set at this point, because both failure paths above return.
                LogHelper.Info($"获取Excel选中单元格成功：{selectRange.Address}");
                LogHelper.Info($"选中节点数量: {selectedNodes.Count}");

                // 记录选中节点信息用于调试
                for (int i = 0; i < selectedNodes.Count; i++)
                {
                    // Nodes arrive as loosely typed objects. Only Dictionary entries are
                    // inspected, and missing keys fall back to empty strings, so a node without
                    // keyId is still logged.
                    if (selectedNodes[i] is Dictionary<string, object> nodeDict)
                    {
                        string keyId = nodeDict.ContainsKey("keyId") ? nodeDict["keyId"]?.ToString() ?? "" : "";
                        string listName = nodeDict.ContainsKey("listName") ? nodeDict["listName"]?.ToString() ?? "" : "";
                        LogHelper.Info($"  节点{i + 1}: keyId={keyId}, listName={listName}");
                    }
                }

                // 2. 分析列区域
                ListAnalysisInfo analysisInfo = null;
                
                var worksheet = ExcelActiveSelection.GetActiveWorksheet();
                // AnalyzeListArea returns null when the sheet size cannot be read, when the
                // analysis range cannot be read as a 2-D array, or when an exception occurs. Any
                // of these stops the insert with a message asking for a sheet with list data.
                analysisInfo = AnalyzeListArea(selectRange, worksheet);
                
                if (analysisInfo == null)
                {
                    return new OperationResult
                    {
                        success = false,
                        message = "无法分析当前工作表的列结构，请确保当前工作表包含清单数据"
                    };
                }

              LogHelper.Info($"列分析成功：编号列{analysisInfo.CodeColumnIndex}，名称列{analysisInfo.NameColumnIndex}，单位列{analysisInfo.UnitColumnIndex}，特征列{analysisInfo.CharacteristicColumnIndex}，工作内容列{analysisInfo.WorkContentColumnIndex}，计量规则列{analysisInfo.MeasurementRuleColumnIndex}");

                // 3. 获取规则数据
                var ruleDataList = new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>();

                // 检查是否为单节点模式
                bool isSingleNode = isSingleNodeMode && selectedNodes.Count == 1;
                LogHelper.Info($"插入模式：{(isSingleNode ? "单节点插入" : "批量插入")}，选中节点数：{selectedNodes.Count}");

                // Single-node mode applies only when the flag is set and exactly one node is
                // selected. If the flag is set and several nodes are selected, the batch path is
                // taken instead.
                if (isSingleNode)
                {
                    // ✅ 单节点插入：只插入这个节点自己的规则，不查询父级和子级
                    var node = selectedNodes[0];
                    if (node is Dictionary<string, object> nodeDict)
                    {
                        string keyId = nodeDict.ContainsKey("keyId") ? nodeDict["keyId"]?.ToString() ?? "" : "";

                        // In single-node mode an empty or missing keyId leaves ruleDataList empty,
                        // which ends in the no-data failure below.
                        if (!string.IsNullOrEmpty(keyId))
                        {
                            LogHelper.Info($"单节点插入：只插入节点 {keyId} 自己的规则");

                            // 只查询这个节点的规则，不包含父级和子级
                            var singleNodeData = await GetSingleNodeDataAsync(keyId);
                            if (singleNodeData != null && singleNodeData.Any())
                            {
                                ruleDataList.AddRange(singleNodeData);
                                LogHelper.Info($"单节点插入：节点 {keyId} 数据 {singleNodeData.Count} 条");
                            }
                        }
                    }
                }
                else
                {
                    // ✅ 批量插入：包含当前节点及其子级
                    var nodeIds = selectedNodes
                        .Select(node =>
                        {
                            if (node is Dictionary<string, object> nodeDict)
                            {
                                string keyId = nodeDict.ContainsKey("keyId") ? nodeDict["keyId"]?.ToString() ?? "" : "";
                                string listName = nodeDict.ContainsKey("listName") ? nodeDict["listName"]?.ToString() ?? "" : "";
                                string ruleCode = nodeDict.ContainsKey("ruleCode") ? nodeDict["ruleCode"]?.ToString() ?? "" : "";
                                string id = nodeDict.ContainsKey("id") ? nodeDict["id"]?.ToString() ?? "" : "";
                                // Each node supplies one lookup id: the first non-empty value of
                                // keyId, listName, ruleCode and id, in that order. A node with an
                                // empty keyId and listName "A1", for example, queries "A1". Ids
                                // that are empty are dropped and duplicates are removed before
                                // querying.
                                return !string.IsNullOrEmpty(keyId) ? keyId : (!string.IsNullOrEmpty(listName) ? listName : (!string.IsNullOrEmpty(ruleCode) ? ruleCode : id));
                            }
                            return "";
                        })
                        .Where(id => !string.IsNullOrEmpty(id))
                        .Distinct()
                        .ToList();

                    LogHelper.Info($"批量插入：共 {selectedNodes.Count} 个选中节点，{nodeIds.Count} 个有效节点ID");

                    if (nodeIds.Any())
                    {
                        LogHelper.Info($"获取到 {nodeIds.Count} 个节点ID: {string.Join(", ", nodeIds)}");
                        // Progress reporting is skipped by passing null. Any exception from the
                        // batch reader reaches the outer catch of this method.
                        var dbRuleData = await GetBatchRuleDataFromDatabaseAsync(nodeIds, null);
                        if (dbRuleData != null && dbRuleData.Any())
                        {
                            ruleDataList.AddRange(dbRuleData);
                        }
                    }
                }

                if (ruleDataList == null || ruleDataList.Count == 0)
                {
                    return new OperationResult
                    {
                        success = false,
                        message = "未找到规则数据，请确认选中的节点是否有清单数据"
                    };
                }

                // ===== 按深度优先顺序排序规则数据 =====
                var sortedRuleDataList = SortByDepthFirst(ruleDataList);
                LogHelper.Info($"规则数据已重新排序：总数 {sortedRuleDataList.Count} 条");
                // Only the first 20 sorted rows are logged, which bounds log output for large
                // selections.
                for (int i = 0; i < Math.Min(20, sortedRuleDataList.Count); i++) // 打印前20条
                {
                    var rule = sortedRuleDataList[i];
                    LogHelper.Info($"排序后 索引{i}: KeyId={rule.KeyId}, ParentID={rule.ParentID}, ListName={rule.ListName}");
                }

                // 插入数据 - 需要在Excel线程操作
                bool includeHeader = true; // 计量规则始终包含表头

                // 保存分析信息和数据到非空变量，确保Lambda表达式中不会为null
                var analysisInfoForInsert = analysisInfo;
                var ruleDataForInsert = sortedRuleDataList; // 使用重排后的数据
                // Builds one parent entry for each Dictionary node. This is the database row whose
                // KeyId equals the node's ParentID when that row exists, or a placeholder named
                // after the ParentID when it is missing. It is a synthetic entry with KeyId
                // suffixed "_PARENT" when the node has no keyId, has no usable ParentID, the file
                // is missing or a lookup throws. These entries are merged ahead of the rule rows
                // later and count toward MaxRuleItemsPerExport.
                var parentRulesForInsert = selectedNodes.Select(node => {
                    if (node is Dictionary<string, object> nodeDict)
                    {
                        var keyId = nodeDict.ContainsKey("keyId") ? nodeDict["keyId"]?.ToString() : null;

                        // 尝试从数据库获取实际的父级規則
                        if (!string.IsNullOrEmpty(keyId)) {
                            // 这里我们需要检查数据库中是否存在这个keyId对应的规则记录
                            // 并查找其父级
                            string dbPath = GetCurrentRuleDatabasePath();
                            if (File.Exists(dbPath))
                            {
                                try
                                {
                                    // 先获取当前规则的详细信息
                                    var currentRule = SqliteHelper.SelectByProperty<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>(
                                        dbPath,
                                        "KeyId",
                                        keyId,
                                        FilePwd).FirstOrDefault();

                                    // An empty ParentID or "0" counts as no parent. Such a node
                                    // falls through to the synthetic entry below rather than
                                    // producing nothing.
                                    if (currentRule != null && !string.IsNullOrEmpty(currentRule.ParentID) && currentRule.ParentID != "0")
                                    {
                                        // 查找父级規則
                                        var parentRule = SqliteHelper.SelectByProperty<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>(
                                            dbPath,
                                            "KeyId",
                                            currentRule.ParentID,
                                            FilePwd)?.FirstOrDefault();

                                        if (parentRule != null)
                                        {
                                            return parentRule;
                                        }
                                        else
                                        {
                                            // 如果找不到父级的精确记录，创建一个简单的父级对象
                                            return new Miravik.SQLite.MetrologicalRule.MetrologicalRuleData
                                            {
                                                KeyId = currentRule.ParentID,
                                                ListName = currentRule.ParentID + " (无数据)",
                                                Unit = ""
                                            };
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A database error for one node is logged and that node still
                                    // gets the synthetic entry, so one failing lookup does not
                                    // stop the insert.
                                    LogHelper.Error($"查找父级规则失败: {ex.Message}", ex);
                                }
                            }
                        }
                        // 如果无法找到父级，返回一个模拟的父级对象
                        return new Miravik.SQLite.MetrologicalRule.MetrologicalRuleData
                        {
                            KeyId = keyId + "_PARENT", // 使用父级的标识符
                            ListName = "父级: " + nodeDict["listName"]
                        };
                    }
                    // Non-dictionary nodes give null, and the Where filter below drops them.
                    return default(Miravik.SQLite.MetrologicalRule.MetrologicalRuleData);
                }).Where(parent => parent != null && parent.KeyId != null)
                  .ToList();

                
                // The synchronous insert runs inside the lambda, so Task.FromResult does not move
                // the work. All its COM calls run on whichever thread RunOnExcelStaAsync invokes
                // the lambda on.
                var insertSuccess = await RunOnExcelStaAsync(() => Task.FromResult(InsertListDataToExcelWithHeader(selectRange, worksheet, analysisInfoForInsert, ruleDataForInsert, parentRulesForInsert, includeHeader)));

                if (insertSuccess)
                {
                    // The reported count is the number of rule rows passed in; parent entries
                    // merged later and the header row are not included.
                    return new OperationResult
                    {
                        success = true,
                        message = $"计量规则清单插入成功：共 {ruleDataForInsert.Count} 条数据",
                        insertedItems = ruleDataForInsert.Count
                    };
                }
                else
                {
                    return new OperationResult
                    {
                        success = false,
                        message = "计量规则清单插入失败"
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"插入清单数据失败: {ex.Message}", ex);
                return new OperationResult
                {
                    success = false,
                    message = $"计量规则清单插入异常: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 分析清单列区域结构
        /// </summary>
        /// <param name="activeCell">当前活动单元格</param>
        /// <param name="worksheet">对应的工作表</param>
        private static ListAnalysisInfo AnalyzeListArea(Microsoft.Office.Interop.Excel.Range activeCell, Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            Microsoft.Office.Interop.Excel.Range rows = null;
            Microsoft.Office.Interop.Excel.Range columns = null;

            try
            {
                int currentRow = activeCell.Row;
                int currentColumn = activeCell.Column;

                rows = worksheet.Rows;
                columns = worksheet.Columns;
                int rowCount = GetWorksheetDimensionCount(rows, "行", 0);
                int colCount = GetWorksheetDimensionCount(columns, "列", 0);
                if (rowCount <= 0 || colCount <= 0) return null;

                // startRow is passed where a start column is expected, so the analysis window
                // always begins at column 1.
                int startRow = 1;
                int endColumn;
                // 根据当前列位置动态调整检测范围
                if (currentColumn > 5) {
                    // 如果当前列在E列之后，需要检测更多列
                    endColumn = currentColumn + 5;  // 从当前列往右5列
                } else {
                    // 如果当前列在E列或之前，从当前列往右10列
                    endColumn = currentColumn + 10;
                }
                // Examples of the column window: a selection in column 3 scans columns 1 to 13,
                // column 6 scans 1 to 11, and column 8 scans 1 to 13. The end is capped at the
                // sheet's column count.
                endColumn = Math.Min(colCount, endColumn);

                // 检测当前行上方若干行及下方5行的内容
                int searchStartRow = Math.Max(1, currentRow - MaxRuleItemsPerExport);
                // Rows run from MaxRuleItemsPerExport rows above the selection to 5 rows below,
                // clamped to the sheet. Because values is 1-based from searchStartRow, the row
                // index that FindHeaderRow returns is relative to that row and is not a sheet row.
                int searchEndRow = Math.Min(rowCount, currentRow + 5);

                // 读取分析范围的数据
                var values = ReadAnalysisValues(worksheet, searchStartRow, startRow, searchEndRow, endColumn);

                LogHelper.Info($"分析清单区域：行范围[{searchStartRow}-{searchEndRow}]（共{searchEndRow - searchStartRow + 1}行），列范围[{startRow}-{endColumn}]（共{endColumn - startRow + 1}列）");

                // A one-cell window gives a scalar Value2, which the array cast turns into null,
                // so the analysis stops here instead of indexing a non-array.
                if (values == null) return null;

                // 先尝试从表头识别列位置（传入当前列以便处理多列情况）
                int headerRow = FindHeaderRow(values, searchStartRow);

                // When a header row exists, its labels decide the columns. The pattern-based guess
                // is used only when no row in the window has three keyword cells.
                if (headerRow != -1)
                {
                    return ParseHeaderColumns(values, headerRow, searchStartRow, startRow, endColumn, currentColumn);
                }

                // 如果没有表头，则按固定相对位置分析（传入当前列以便正确适配列位置）
                return SmartAnalyzeListArea(values, searchStartRow, startRow, endColumn, currentColumn);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"分析清单区域失败: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the whole window in one COM call through Value2, which returns dates and currency
        /// as plain numbers, and releases the range even if the read throws. The returned array is
        /// 1-based in both dimensions.
        /// </summary>
        private static object[,] ReadAnalysisValues(Microsoft.Office.Interop.Excel.Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = CreateWorksheetRange(worksheet, startRow, startColumn, endRow, endColumn);
                return range.Value2 as object[,];
            }
            finally
            {
                ReleaseExcelComObject(range);
            }
        }

        /// <summary>
        /// 从检测区域中查找表头行
        /// </summary>
        private static int FindHeaderRow(object[,] values, int startRow)
        {
            // Scans from the top of the window down and returns the first row with at least three
            // keyword cells, so a header higher up wins over one nearer the selection.
            int rowCount = values.GetLength(0);
            int colCount = values.GetLength(1);

            // 逐行查找表头
            for (int i = 1; i <= rowCount; i++)
            {
                int headerCount = 0;

                for (int j = 1; j <= colCount; j++)
                {
                    // Each cell counts at most once, because the keyword tests are joined with OR.
                    // A row reading 子目号, 子目名称, 单位 scores 3 and is accepted, while 编号 and 名称 alone
                    // score 2 and are not.
                    string value = values[i, j]?.ToString()?.Trim() ?? "";

                    // 扩展表头识别关键词
                    if (value.Contains("子目号") || value.Contains("编号") ||
                        value.Contains("子目名称") || value.Contains("名称") ||
                        value.Contains("单位") || value.Contains("特征") ||
                        value.Contains("工程量计量") || value.Contains("计量") ||
                        value.Contains("工程内容") || value.Contains("内容"))
                    {
                        headerCount++;
                    }
                }

                // 如果找到3个或以上的表头特征，认为是表头行
                if (headerCount >= 3)
                {
                    return i;
                }
            }

            // -1 makes AnalyzeListArea fall back to SmartAnalyzeListArea.
            return -1; // 没有找到表头
        }

        /// <summary>
        /// Maps header labels to sheet columns; with startColumn 1 the array index j is also the
        /// sheet column. The else-if order settles overlapping labels: a cell containing both 单位
        /// and 计量 becomes the unit column because the unit test comes first, and a cell containing
        /// 编号 is never also read as a name. For unit, characteristic, measurement and work content
        /// the last matching cell wins. Code and name candidates are collected instead and chosen
        /// by their distance to the selection.
        /// </summary>
        private static ListAnalysisInfo ParseHeaderColumns(object[,] values, int headerRow, int startRow, int startColumn, int endColumn, int currentColumn = 0)
        {
            // CharacteristicColumnIndex starts at -1, so it stays -1 when no characteristic header
            // exists. The other indices keep ListAnalysisInfo's defaults when no label matches
            // them.
            var info = new ListAnalysisInfo
            {
                StartColumn = startColumn,
                EndColumn = endColumn,
                CharacteristicColumnIndex = -1
            };

            int colCount = values.GetLength(1);

            // 收集所有可能的编号列和名称列
            var codeColumns = new System.Collections.Generic.List<int>();
            var nameColumns = new System.Collections.Generic.List<int>();


            for (int j = 1; j <= colCount; j++)
            {
                string value = values[headerRow, j]?.ToString()?.Trim() ?? "";
                int actualCol = startColumn + j - 1;

                if (value.Contains("子目号") || value.Contains("编号"))
                {
                    codeColumns.Add(actualCol);
                }
                else if (value.Contains("子目名称") || value.Contains("名称"))
                {
                    nameColumns.Add(actualCol);
                }
                else if (value.Contains("单位"))
                {
                    info.UnitColumnIndex = actualCol;
                }
                else if (value.Contains("特征"))
                {
                    info.CharacteristicColumnIndex = actualCol;
                }
                else if (value.Contains("工程量计量") || value.Contains("计量"))
                {
                    info.MeasurementRuleColumnIndex = actualCol;
                }
                else if (value.Contains("工程内容") || value.Contains("内容"))
                {
                    info.WorkContentColumnIndex = actualCol;
                }
            }

            // 根据用户当前列位置优先选择匹配的编号列
            if (codeColumns.Count > 0)
            {
                // With several code columns, the one nearest the selected column is taken.
                // Candidates 1 and 8 with the selection in column 6 give distances 5 and 2, so
                // column 8 is chosen. OrderBy is stable, so on equal distance the leftmost
                // candidate wins.
                if (currentColumn > 0 && codeColumns.Count > 1)
                {
                    // 找到距离当前列最近的编码列
                    int closestCodeCol = codeColumns
                        .OrderBy(col => Math.Abs(col - currentColumn))
                        .First();
                    info.CodeColumnIndex = closestCodeCol;
                    LogHelper.Info($"表头识别：找到{codeColumns.Count}个编号列{string.Join(",", codeColumns)}，选择离用户列{currentColumn}最近的第{closestCodeCol}列");
                }
                else
                {
                    info.CodeColumnIndex = codeColumns.First();
                    LogHelper.Info($"表头识别：找到编号列第{info.CodeColumnIndex}列");
                }
            }

            // 根据用户当前列位置优先选择匹配的名称列
            if (nameColumns.Count > 0)
            {
                // Name columns are chosen the same way but separately from the chosen code column,
                // so the name column picked need not be next to the code column.
                if (currentColumn > 0 && nameColumns.Count > 1)
                {
                    // 找到距离当前列最近的名称列
                    int closestNameCol = nameColumns
                        .OrderBy(col => Math.Abs(col - currentColumn))
                        .First();
                    info.NameColumnIndex = closestNameCol;
                }
                else
                {
                    info.NameColumnIndex = nameColumns.First();
                }
            }

            return info;
        }

        /// <summary>
        /// Used when no header row exists. It picks the first candidate column whose non-empty
        /// cells in the top 10 rows of the window are mostly code-like. It then places name, unit,
        /// measurement rule and work content in the next four columns to its right, and the
        /// characteristic column stays -1.
        /// </summary>
        private static ListAnalysisInfo SmartAnalyzeListArea(object[,] values, int startRow, int startColumn, int endColumn, int currentColumn = 0)
        {
            var info = new ListAnalysisInfo
            {
                StartColumn = startColumn,
                EndColumn = endColumn,
                CharacteristicColumnIndex = -1
            };

            int rowCount = values.GetLength(0);
            int colCount = values.GetLength(1);

            // 根据用户当前列位置决定检测顺序，支持任意列插入
            System.Collections.Generic.List<int> detectionOrder = new System.Collections.Generic.List<int>();
            int colsToCheck;

            if (currentColumn > 5) // 如果当前列在E列后，扩大检测范围
            {
                // With startColumn 1 this equals currentColumn + 5, capped at the window width; a
                // selection in column 8 checks columns 1 to 13 when the window is that wide.
                colsToCheck = Math.Min(colCount, currentColumn - startColumn + 1 + 5); // 当前列+右侧5列
                LogHelper.Info($"用户在第{currentColumn}列（>E列），检测列范围：A列 到 第{startColumn + colsToCheck - 1}列");
            } else {
                // For selections in the first five columns only columns 1 to 5 are checked. The
                // exception is the selected column's right neighbour, added below, which is column
                // 6 when the selection is in column 5.
                colsToCheck = Math.Min(colCount, 5); // 前5列
                LogHelper.Info($"用户在第{currentColumn}列（≤E列），检测列范围：前{colsToCheck}列");
            }

            // 构建检测顺序：优先检测用户选择列及其相邻列
            if (currentColumn > 0)
            {
                // Candidates are tried in this order: the selected column, its left and right
                // neighbours, then the remaining columns from left to right. A selection in column
                // 3, for example, tries 3, 2, 4, 1, 5.
                int userColRelativeIndex = currentColumn - startColumn + 1;
                if (userColRelativeIndex >= 1 && userColRelativeIndex <= colCount)
                {
                    detectionOrder.Add(userColRelativeIndex); // 用户选择列本身

                    // 前后相邻列优先检测
                    if (userColRelativeIndex > 1) detectionOrder.Add(userColRelativeIndex - 1); // 左一列
                    if (userColRelativeIndex < colCount) detectionOrder.Add(userColRelativeIndex + 1); // 右一列
                }
            }

            // 将检测范围内的其他列按顺序添加到列表中
            for (int j = 1; j <= colsToCheck; j++)
            {
                if (!detectionOrder.Contains(j))
                    detectionOrder.Add(j);
            }

            // Only the first 10 rows of the window are sampled. These are the topmost rows of the
            // window, which lie above the selection whenever the window reaches far enough up.
            int checkRows = Math.Min(rowCount, 10);

            // 按优先顺序检测 - 找到最先满足条件的列作为编号列
            foreach (int col in detectionOrder)
            {
                int codePatternCount = 0;
                int totalChecked = 0;

                for (int i = 1; i <= checkRows; i++)
                {
                    string cellValue = values[i, col]?.ToString()?.Trim() ?? "";
                    // Blank cells are skipped and do not lower the ratio, so a column with a
                    // single code-like value among blanks qualifies.
                    if (string.IsNullOrEmpty(cellValue)) continue;

                    totalChecked++;

                    // 编号模式识别
                    if (IsCodePattern(cellValue))
                    {
                        codePatternCount++;
                    }
                }

                // 如果当前列的检测结果满足条件（超过60%），立即选择这列作为编号列并退出循环
                if (totalChecked > 0 && (double)codePatternCount / totalChecked > 0.6)
                {
                    // The test is strictly greater than 60%. Seven code-like cells out of 10
                    // non-empty cells give 0.7 and pass, while 6 out of 10 give exactly 0.6 and
                    // fail. The first passing column in the candidate order wins.
                    info.CodeColumnIndex = startColumn + col - 1;
                    LogHelper.Info($"智能检测到编号列：第{info.CodeColumnIndex}列（相对位置j={col}），检测前{checkRows}行，符合率={((double)codePatternCount / totalChecked):P0}（{codePatternCount}/{totalChecked}）");
                    break;
                }
            }

            // 基于检测到的编号列位置进行相对定位
            if (info.CodeColumnIndex > 0)
            {
                int relativeCodeIndex = info.CodeColumnIndex - startColumn + 1;

                // 基于编号列位置计算相对位置
                info.NameColumnIndex = startColumn + relativeCodeIndex; // 编号列右侧一列
                // With the code column at c, the layout is name c+1, unit c+2, measurement rule
                // c+3 and work content c+4. A code column of 2, for example, puts names in column
                // 3 and units in column 4.
                info.UnitColumnIndex = startColumn + relativeCodeIndex + 1; // 再右侧一列
                info.MeasurementRuleColumnIndex = startColumn + relativeCodeIndex + 2; // 再右侧一列
                info.WorkContentColumnIndex = startColumn + relativeCodeIndex + 3; // 再右侧一列
            }
            else
            {
                // 如果没有检测到编号列，使用默认顺序
                info.CodeColumnIndex = startColumn; // A列
                // When no column is code-like, the fixed layout of columns 1 to 5 is used, so the
                // insert still proceeds.
                info.NameColumnIndex = startColumn + 1; // B列
                info.UnitColumnIndex = startColumn + 2; // C列
                info.MeasurementRuleColumnIndex = startColumn + 3; // D列
                info.WorkContentColumnIndex = startColumn + 4; // E列
            }

            return info;
        }

        /// <summary>
        /// 判断单元格值是否符合编号模式
        /// </summary>
        private static bool IsCodePattern(string value)
        {
            // Whitespace-only input returns false before any pattern is tried.
            if (string.IsNullOrWhiteSpace(value)) return false;

            // The patterns are tried in order, and any match returns true. In .NET, \w also
            // matches Unicode letters and digits. So pattern 2 accepts leading digits followed by
            // letters of any script, such as 12层, and pattern 3 accepts any word text ending in
            // digits, such as 第3. Pattern 5 covers hyphen-prefixed codes that contain no digit.
            value = value.Trim();

            // 模式1: 纯数字 (如: 010100001)
            if (System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d+$"))
                return true;

            // 模式2: 数字+横线+字母/数字 (如: 010101-a-1, 010101-01-001, 010101-01-001d)
            if (System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d+[-\w]*$"))
                return true;

            // 模式3: 任意字符+数字结尾 (如: A001, Rule001)
            if (System.Text.RegularExpressions.Regex.IsMatch(value, @"^[-\w]*\d+$"))
                return true;

            // 模式4: 含横线且含数字 (如: W-001-A)
            if (value.Contains("-") && System.Text.RegularExpressions.Regex.IsMatch(value, @"\d"))
                return true;

            // 模式5: 特殊规则 (如: -e, -a1, -b2)
            if (System.Text.RegularExpressions.Regex.IsMatch(value, @"^-[a-zA-Z][a-zA-Z0-9]*$"))
                return true;

            return false;
        }

        /// <summary>
        /// 检查指定行是否有数据内容
        /// </summary>
        private static bool CheckRowHasData(Microsoft.Office.Interop.Excel.Worksheet worksheet, int rowIndex, ListAnalysisInfo analysisInfo)
        {
            // Reports whether any cell on the given row holds non-blank text, from column 1 to ten
            // columns past the code column, or to column 11 when the code index is below 1. The
            // end is capped at the sheet width, and an exception is logged and treated as an empty
            // row.
            Microsoft.Office.Interop.Excel.Range checkRange = null;
            try
            {
                // 检查对应的列是否有数据
                int checkStartCol = 1; // 检查从A列开始
                int totalCols = GetWorksheetDimensionCount(worksheet.Columns, "列", 0);
                if (totalCols <= 0) return false;
                int checkEndCol = Math.Min(totalCols, Math.Max(analysisInfo.CodeColumnIndex, 1) + 10); // 检查到编号列后10列

                checkRange = CreateWorksheetRange(worksheet, rowIndex, checkStartCol, rowIndex, checkEndCol);
                var values = checkRange.Value2;

                if (values == null) return false;

                // A one-cell range gives a scalar Value2, which happens only when the sheet
                // reports a single column. That value is tested directly in the else branch.
                object[,] rowValues = values as object[,];
                if (rowValues != null)
                {
                    int colCount = rowValues.GetLength(1);
                    for (int i = 1; i <= colCount; i++)
                    {
                        var cellValue = rowValues[1, i];
                        if (cellValue != null && !string.IsNullOrWhiteSpace(cellValue.ToString()))
                        {
                            return true; // 只要有一个单元格有数据就认为整行有数据
                        }
                    }
                }
                else
                {
                    // 单个单元格的情况
                    return !string.IsNullOrWhiteSpace(values.ToString());
                }

                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"检查行数据失败: {ex.Message}", ex);
                return false;
            }
            finally
            {
                // 释放COM对象
                ReleaseExcelComObject(checkRange);
            }
        }

        /// <summary>
        /// 在Excel 指定位置插入清单数据，包含表头（带撤销快照）
        /// </summary>
        private static bool InsertListDataToExcelWithHeader(Microsoft.Office.Interop.Excel.Range selectRange, Microsoft.Office.Interop.Excel.Worksheet worksheet, ListAnalysisInfo analysisInfo, List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData> ruleDataList, List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData> parentRulesToInsert, bool includeHeader = false)
        {
            // 记录撤销Token
            string undoToken = null;
            bool application_isWPS = false;
            Microsoft.Office.Interop.Excel.Application app = null;

            try
            {
                // 获取当前工作表对应的Excel/WPS宿主
                app = MelraTec.Common.ExcelApplicationResolver.GetApplication(out application_isWPS);
                // The host is resolved before any worksheet check. It is released in the inner
                // finally below, once the cells have been written.
                if (app == null)
                {
                    LogHelper.Warning("计量规则插入清单失败：无法获取当前Excel/WPS宿主");
                    return false;
                }

                // 1. 检测当前行是否有数据
                int currentRow = selectRange.Row;
                // A selection in row 10 with data in the checked columns starts the block at row
                // 11. If row 10 is blank, the block starts on row 10 itself.
                bool currentRowHasData = CheckRowHasData(worksheet, currentRow, analysisInfo);

                // 决定插入起始行
                int insertStartRow = currentRowHasData ? currentRow + 1 : currentRow;

                LogHelper.Info($"当前行 {currentRow} {(currentRowHasData ? "有数据，在下一行" : "无数据，在当前行")}插入（行号：{insertStartRow}）");

                // 2. 准备数据
                var allData = new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>();
                // Parents are added first, so when a parent entry and a rule share a KeyId the
                // parent entry is kept and the rule copy is skipped. Entries with an empty KeyId
                // are dropped in both loops.
                var processedKeys = new HashSet<string>();

                // 添加父规则（如果有）
                if (parentRulesToInsert != null && parentRulesToInsert.Any())
                {
                    foreach (var parent in parentRulesToInsert)
                    {
                        if (!string.IsNullOrEmpty(parent.KeyId) && !processedKeys.Contains(parent.KeyId))
                        {
                            allData.Add(parent);
                            processedKeys.Add(parent.KeyId);
                        }
                    }
                }

                // 添加规则数据
                foreach (var rule in ruleDataList)
                {
                    if (!string.IsNullOrEmpty(rule.KeyId) && !processedKeys.Contains(rule.KeyId))
                    {
                        allData.Add(rule);
                        processedKeys.Add(rule.KeyId);
                    }
                }

                // 3. 按深度优先排序（确保父规则在子规则之前）
                var sortedData = SortByDepthFirst(allData);
                // The limit is checked after parent entries are merged and before any Excel state
                // changes. An oversized or empty block returns false without touching the sheet or
                // the undo history.
                if (sortedData.Count == 0 || sortedData.Count > MaxRuleItemsPerExport)
{
    LogHelper.Warning("计入上级条目后，计量规则清单实际输出数量超出 1 到 20 条限制。");
    return false;
}

                int parentCount = parentRulesToInsert != null ? parentRulesToInsert.Count : 0;
                LogHelper.Info($"准备插入：父级 {parentCount} 条，数据 {ruleDataList.Count} 条，总计 {sortedData.Count} 条（已按深度优先排序）");

                int startDataRow = 0;
                int totalRows = 0;
                // ScreenUpdating and EnableEvents are switched off for the bulk write, so the
                // sheet does not redraw and event handlers do not fire for each cell. Both are
                // restored from the saved values in the finally below, even when writing fails.
                bool oldScreenUpdating = app.ScreenUpdating;
                bool oldEnableEvents = app.EnableEvents;
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                try
                {
                    // 4. 计算插入范围
                    int totalItems = sortedData.Count;
                    // The write area spans only the code, name and unit columns, from the leftmost
                    // to the rightmost of the three, because no other columns are written.
                    int minColumn = Math.Min(analysisInfo.CodeColumnIndex, Math.Min(analysisInfo.NameColumnIndex, analysisInfo.UnitColumnIndex));
                    int maxColumn = Math.Max(analysisInfo.CodeColumnIndex, Math.Max(analysisInfo.NameColumnIndex, analysisInfo.UnitColumnIndex));

                    // With the header the guarded block is totalItems + 1 rows tall; 5 items, for
                    // example, check 6 rows starting at insertStartRow.
                    int protectRows = includeHeader ? totalItems + 1 : Math.Max(totalItems, 1);
                    string writeGuardMessage;
                    // CanWriteRect can refuse the area. This check happens before the undo token
                    // is opened, so a refusal leaves no undo entry behind.
                    if (!CanWriteRect(worksheet, insertStartRow, minColumn, protectRows, maxColumn - minColumn + 1, out writeGuardMessage))
                    {
                        LogHelper.Warning(writeGuardMessage);
                        return false;
                    }

                    if (includeHeader)
                    {
                        // 包含表头：表头放第一行，数据从下一行开始
                        startDataRow = insertStartRow + 1;
                        totalRows = totalItems; // 表头单独处理
                    }
                    else
                    {
                        // 不包含表头：第一行就是数据
                        startDataRow = insertStartRow;
                        totalRows = totalItems;
                    }

                    // Take the header with 5 items. If row 10 is blank, the header goes to row 10
                    // and the data to rows 11 to 15; 4 new rows are inserted at row 12, and the
                    // existing row 11 is reused. If row 10 has data, the header goes to row 11 and
                    // the data to rows 12 to 16, and 5 rows are inserted at row 12. insertFirstRow
                    // and insertRowCount describe exactly these insert calls for the structure
                    // snapshot.
                    int insertRowCount = currentRowHasData ? totalRows : Math.Max(0, totalRows - 1);
                    int insertFirstRow = currentRowHasData ? startDataRow : startDataRow + 1;
                    // capturedLastRow covers the header and data rows as they are before
                    // insertion, and at least one row. In the blank-row example above it is 15.
                    int capturedLastRow = Math.Max(insertStartRow, startDataRow + Math.Max(totalItems, 1) - 1);

                    Microsoft.Office.Interop.Excel.Range captureRange = null;
                    // Begin opens the token, which is also stored in UnDoManager.token. From here
                    // on, the outer catch commits whatever was recorded if an exception escapes.
                    undoToken = Miravik.Mix.Common.UnDoManager.Begin("MelraTec");
                    Miravik.Mix.Common.UnDoManager.token = undoToken;
                    try
                    {
                        captureRange = CreateWorksheetRange(worksheet, insertStartRow, minColumn, capturedLastRow, maxColumn);
                        // The cell snapshot is taken before the header is written and before rows
                        // are inserted, so it holds the original contents of the rows that get
                        // overwritten.
                        Miravik.Mix.Common.UnDoManager.SnapshotRangeLite(
                            undoToken,
                            worksheet.Name,
                            captureRange,
                            Miravik.Mix.Common.UnDoOperationType.Write,
                            null,
                            true,
                            false);
                    }
                    finally
                    {
                        ReleaseExcelComObject(captureRange);
                    }

                    if (insertRowCount > 0)
                    {
                        // Records insertFirstRow and insertRowCount, which match the rows inserted
                        // below. It is skipped when no rows are inserted, for example when one
                        // item is placed on a blank row.
                        Miravik.Mix.Common.UnDoManager.SnapshotStructure(undoToken, worksheet.Name, true, insertFirstRow, insertRowCount, true);
                    }

                    string snapshotObstacle;
                    // If an exact restore is not possible, the token is aborted and cleared so the
                    // outer catch will not commit it. The insert is then abandoned before any cell
                    // changes.
                    if (!Miravik.Mix.Common.UnDoManager.CanRestoreExactly(undoToken, out snapshotObstacle))
                    {
                        Miravik.Mix.Common.UnDoManager.Abort(undoToken);
                        undoToken = null;
                        LogHelper.Warning("无法建立完整撤销快照，已取消插入清单：" + snapshotObstacle);
                        return false;
                    }

                    // 5. 写入表头（如果需要）
                    if (includeHeader)
                    {

                        // 写入表头数据 - 包含编号、名称、单位三列
                        SetWorksheetRangeValue(worksheet, insertStartRow, analysisInfo.CodeColumnIndex, insertStartRow, analysisInfo.CodeColumnIndex, "子目号");
                        // Only these three header cells are written. The characteristic,
                        // measurement rule and work content columns get no header even when they
                        // were detected.
                        SetWorksheetRangeValue(worksheet, insertStartRow, analysisInfo.NameColumnIndex, insertStartRow, analysisInfo.NameColumnIndex, "子目名称");
                        SetWorksheetRangeValue(worksheet, insertStartRow, analysisInfo.UnitColumnIndex, insertStartRow, analysisInfo.UnitColumnIndex, "单位");
                    }

                    // 插入数据行
                    if (currentRowHasData)
                    {
                        // 当前行有数据，需要插入整行
                        if (totalRows > 0)
                        {
                            // Rows are inserted after the header is written. The header sits above
                            // startDataRow, so the insertion does not shift it.
                            InsertWorksheetRows(worksheet, startDataRow, startDataRow + totalRows - 1);
                        }
                        LogHelper.Info($"当前行有数据，批量插入 {totalRows} 行");
                    }
                    else
                    {
                        // 当前行无数据，使用当前行，插入剩余行
                        if (totalRows > 1)
                        {
                            // In the blank-row case insertion starts one row lower. The header
                            // lands on the blank current row, the first data item on the existing
                            // row below it, and only the remaining items get new rows.
                            InsertWorksheetRows(worksheet, startDataRow + 1, startDataRow + totalRows - 1);
                        }
                        LogHelper.Info($"当前行无数据，复用当前行，批量插入 {totalRows - 1} 行");
                    }

                    // 6. 批量填充数据（独占行）
                    int batchSize = sortedData.Count;
                    if (batchSize > 0)
                    {
                        // Each column is filled from an n-by-1 array in one assignment, so there
                        // are three COM writes in total instead of one per cell. Null fields
                        // become empty strings.
                        object[,] codeBatch = new object[batchSize, 1];
                        object[,] nameBatch = new object[batchSize, 1];
                        object[,] unitBatch = new object[batchSize, 1];

                        for (int i = 0; i < batchSize; i++)
                        {
                            var rule = sortedData[i];
                            // The code column receives the ListSubheadings value.
                            codeBatch[i, 0] = rule.ListSubheadings ?? "";
                            nameBatch[i, 0] = rule.ListName ?? "";
                            unitBatch[i, 0] = rule.Unit ?? "";
                        }

                        int endRow = startDataRow + batchSize - 1;

                        // 写入编号、名称和单位数据
                        SetWorksheetRangeValue(worksheet, startDataRow, analysisInfo.CodeColumnIndex, endRow, analysisInfo.CodeColumnIndex, codeBatch);
                        SetWorksheetRangeValue(worksheet, startDataRow, analysisInfo.NameColumnIndex, endRow, analysisInfo.NameColumnIndex, nameBatch);
                        SetWorksheetRangeValue(worksheet, startDataRow, analysisInfo.UnitColumnIndex, endRow, analysisInfo.UnitColumnIndex, unitBatch);

                        // 特征和工作内容留空
                    }
                }
                finally
                {
                    // 7. 恢复Excel状态并释放宿主
                    if (app != null)
                    {
                        app.ScreenUpdating = oldScreenUpdating;
                        app.EnableEvents = oldEnableEvents;
                    }
                    // The host is released once the writes finish. The auto-fit below works only
                    // through the worksheet and a range.
                    MelraTec.Common.ExcelApplicationResolver.ReleaseApplication(app, application_isWPS);
                }

                // 8. 对插入区域做原生单次自动行高列宽，避免大范围区域边界计算阻塞导出。
                int minCol = Math.Min(analysisInfo.CodeColumnIndex, Math.Min(analysisInfo.NameColumnIndex, analysisInfo.UnitColumnIndex));
                int maxCol = Math.Max(analysisInfo.CodeColumnIndex, Math.Max(analysisInfo.NameColumnIndex, analysisInfo.UnitColumnIndex));

                // Auto-fit covers the header row when present and every data row, across the three
                // written columns. For 5 items with the header at row 10, it fits rows 10 to 15.
                int firstAutoFitRow = includeHeader ? insertStartRow : startDataRow;
                int lastAutoFitRow = Math.Max(firstAutoFitRow, startDataRow + sortedData.Count - 1);

                Microsoft.Office.Interop.Excel.Range autoFitRange = null;
                try
                {
                    autoFitRange = CreateWorksheetRange(worksheet, firstAutoFitRow, minCol, lastAutoFitRow, maxCol);
                    // Auto-fit runs after screen updating is restored and before the undo commit.
                    // A failure here therefore reaches the catch, which commits the snapshot under
                    // the incomplete title.
                    MelraTec.Common.ExcelInsertBlockAutoFit.RunAfterInsertOnSta(worksheet, autoFitRange, includeHeader);
                }
                finally
                {
                    ReleaseExcelComObject(autoFitRange);
                }

                Miravik.Mix.Common.UnDoManager.Commit(undoToken, $"撤销 插入计量规则清单 操作");
                // Clearing the token after Commit keeps the catch block from committing the same
                // token a second time if later code throws.
                undoToken = null; // 清除Token防止重复撤销

                LogHelper.Info(includeHeader ?
                    $"清单插入成功：共 {sortedData.Count + 1} 条（含表头），支持 Ctrl+Z 撤销" :
                    $"清单插入成功：共 {sortedData.Count} 条（不含表头），支持 Ctrl+Z 撤销");
                return true;
            }
            catch (Exception ex)
            {
                // 如果已建立撤销快照，提交已记录的快照
                if (!string.IsNullOrEmpty(undoToken))
                {
                    // A token that is still set means the snapshot exists but the write did not
                    // finish, so the partial change is committed as its own undo step. A token
                    // cleared after Abort is not committed.
                    Miravik.Mix.Common.UnDoManager.Commit(undoToken, $"撤销 未完成的插入计量规则清单 操作");
                }

                LogHelper.Error($"插入清单数据到Excel失败: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs an Excel operation on the STA dispatcher thread. If reading the dispatcher
        /// singleton throws InvalidOperationException, the operation runs on the current thread. If
        /// the caller is already on the dispatcher thread, it runs inline; otherwise it is queued
        /// with InvokeTaskAsync. A null operation throws ArgumentNullException before any of this.
        /// </summary>
        private static async Task<T> RunOnExcelStaAsync<T>(Func<Task<T>> operation)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            Miravik.Common.ExcelStaDispatcher staDispatcher;
            try { staDispatcher = Miravik.Common.ExcelStaDispatcher.Instance; }
            catch (InvalidOperationException ex)
            {
                LogHelper.Warning("ExcelStaDispatcher 未初始化，计量规则 Excel 操作回退到当前线程: " + ex.Message);
                return await operation().ConfigureAwait(false);
            }
            if (staDispatcher.IsOnDispatcherThread)
            {
                // There is no ConfigureAwait(false) here, so the continuation resumes on the
                // dispatcher thread's captured context, if it has one.
                return await operation();
            }
            return await staDispatcher.InvokeTaskAsync(operation).ConfigureAwait(false);
        }

        /// <summary>
        /// Commits an insert-list undo token on the Excel STA thread, using the same three-way
        /// dispatch as RunOnExcelStaAsync. A null or empty token returns at once without calling
        /// UnDoManager.
        /// </summary>
        private static async System.Threading.Tasks.Task CommitInsertListUndoOnExcelStaAsync(string undoToken, string title)
        {
            if (string.IsNullOrEmpty(undoToken)) return;
            Miravik.Common.ExcelStaDispatcher staDispatcher;
            try { staDispatcher = Miravik.Common.ExcelStaDispatcher.Instance; }
            catch (InvalidOperationException ex)
            {
                LogHelper.Warning("ExcelStaDispatcher 未初始化，插入清单撤销提交回退到当前线程: " + ex.Message);
                Miravik.Mix.Common.UnDoManager.Commit(undoToken, title);
                return;
            }
            if (staDispatcher.IsOnDispatcherThread)
            {
                Miravik.Mix.Common.UnDoManager.Commit(undoToken, title);
                return;
            }
            await staDispatcher.InvokeAsync(() =>
            {
                Miravik.Mix.Common.UnDoManager.Commit(undoToken, title);
            }).ConfigureAwait(false);
        }
        #endregion
    }
}
