/*
 * Loads metrological rule rows from a SQLite database and writes them into an Excel worksheet
 * chosen by the user. The export method takes rows from one of three sources and checks the row
 * count before it touches Excel. It then either writes into the active sheet or opens a new
 * workbook inside an undo session. That session must end in exactly one Commit or Abort. One
 * helper walks a rule's node tree breadth first from one node, and another fetches many rows by
 * KeyId in one parameterised IN query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Miravik.Common;
using MelraTec.Common;
using Miravik.SQLite;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace MelraTec.Controls
{
    #region Controller API

    /// <summary>
    ///  计量规则 - 导航操作
    /// </summary>
    public partial class NewMetrologicalRules
    {

        // 新建导出会话，损坏时直接失败，不回退到旧路径。
        private static async Task<bool> GenerateToExcelWithSessionAsync(List<object> selectedNodes, string nodeId, string ruleId, string generationType)
        {
            // owned is handed back to ReleaseApplication in finally. A non-null session means an
            // undo session is open and still needs a Commit or Abort.
            Excel.Application excelApp = null; bool owned = false; string session = null;
            Workbook sessionWorkbook = null, targetWorkbook = null; Worksheet yangSheet = null; Range insertCell = null;
            try
            {
                List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData> batchRuleData = null;
                // Sources are checked in order: selected nodes first, then nodeId, then ruleId. An
                // empty lookup logs a warning and returns false before Excel is touched.
                if (selectedNodes.Count > 0) { batchRuleData = await GetBatchRuleDataFromDatabaseAsync(selectedNodes.Select(x=>x.ToString()).ToList()); if(batchRuleData==null || !batchRuleData.Any()){LogHelper.Warning("批量获取数据为空");return false;} }
                else if (!string.IsNullOrEmpty(nodeId)) { batchRuleData = await GetRuleDataWithChildrenFromDatabaseAsync(nodeId); if(batchRuleData==null || !batchRuleData.Any()){LogHelper.Warning("未找到节点数据，节点ID: "+nodeId);return false;} }
                else if (!string.IsNullOrEmpty(ruleId)) { batchRuleData = await GetRuleDataByRuleIdFromDatabaseAsync(ruleId); if(batchRuleData==null || !batchRuleData.Any()){LogHelper.Warning("未找到规则数据，规则ID: "+ruleId);return false;} }
                // This check also catches the case where all three inputs are empty, because
                // batchRuleData is then still null.
                if(batchRuleData==null||batchRuleData.Count==0||batchRuleData.Count>MaxRuleItemsPerExport){Miravik.Mix.Controls.InfoBox.ShowWarning("每次只能生成 1 到 20 条计量规则，请逐项选择，不能导出整章或整本。");return false;}

                // owned is set by the resolver and decides in finally how the application
                // reference is released.
                excelApp = ExcelApplicationResolver.GetApplication(out owned);
                Workbook current = excelApp.ActiveWorkbook;
                sessionWorkbook = current;
                // "current" writes straight into the active sheet with no undo session. "new"
                // builds a separate workbook that can be rolled back as a whole.
                if(generationType=="current"){
                    yangSheet = current.ActiveSheet as Worksheet;
                }else if(generationType=="new"){
                    // The steps run in a fixed order: prepare the undo bridge, activate the source
                    // workbook, begin the session and publish its token, add the workbook, then
                    // snapshot it. The snapshot can only record the new workbook against the
                    // original after the session exists.
                    Miravik.Mix.Common.UnDoManager.PrepareNativeUndoBridge(excelApp);
                    try{ sessionWorkbook?.Activate(); }catch{}
                    session = Miravik.Mix.Common.UnDoManager.Begin("MelraTec");
                    Miravik.Mix.Common.UnDoManager.token = session;
                    targetWorkbook = excelApp.Workbooks.Add(XlWBATemplate.xlWBATWorksheet);
                    Miravik.Mix.Common.UnDoManager.SnapshotCreatedWorkbook(session,current,targetWorkbook);
                    // If the snapshot cannot be restored exactly, this throws. The catch block
                    // then closes the new workbook and aborts the session.
                    if(!Miravik.Mix.Common.UnDoManager.CanRestoreExactly(session,out string rollbackIssue)){throw new InvalidOperationException("无法建立新计量规则工作簿的完整撤销快照："+rollbackIssue);}
                    yangSheet = targetWorkbook.ActiveSheet as Worksheet;
                }
                yangSheet.Activate();

                // Selecting B2 first makes it the default address offered in the prompt below.
                excelApp.Range["B2"].Select();
                // Type 8 asks Excel for a range reference. Cancel returns the bool false instead
                // of a Range.
                object beginNodeObj = excelApp.InputBox("请选择单元格区域", MiravikInfo.ProductName, GetCurrentSelectionAddress(excelApp), Type.Missing, Type.Missing, Type.Missing, Type.Missing, 8);
                if (beginNodeObj is bool)
                {
                    // On cancel, a new workbook is closed without saving, the source workbook is
                    // reactivated and the session is aborted. session is cleared so the catch
                    // block cannot abort it a second time.
                    if(targetWorkbook!=null){try{targetWorkbook.Close(false);}catch{} try{sessionWorkbook?.Activate();}catch{} Miravik.Mix.Common.UnDoManager.Abort(session);session=null;}
                    return false;
                }

                // A null start cell takes the same rollback path as a cancel, and resolveErr is
                // logged.
                insertCell = ResolveInsertStartCell(beginNodeObj as Range, out string resolveErr);
                if(insertCell==null){ LogHelper.Warning(resolveErr); if(targetWorkbook!=null){try{targetWorkbook.Close(false);}catch{} try{sessionWorkbook?.Activate();}catch{} Miravik.Mix.Common.UnDoManager.Abort(session);session=null;} return false;} 

                bool fillCompleted = false;
                // fillCompleted stays false unless the fill reports success, and a false value
                // drives the rollback below.
                if(batchRuleData!=null&&batchRuleData.Any()){ fillCompleted = FillExcelWithRuleData(insertCell,batchRuleData); }

                // The session is committed only when the fill succeeded. Otherwise the new
                // workbook is discarded exactly as on cancel.
                if(!string.IsNullOrEmpty(session)){ if(fillCompleted) Miravik.Mix.Common.UnDoManager.Commit(session,"撤销 生成计量规则新工作簿 操作"); else {try{targetWorkbook?.Close(false);}catch{} try{sessionWorkbook?.Activate();}catch{} Miravik.Mix.Common.UnDoManager.Abort(session);} session=null;}

                return fillCompleted;
            }
            catch(Exception ex){ if(!string.IsNullOrEmpty(session)){ try{targetWorkbook?.Close(false);}catch{} try{sessionWorkbook?.Activate();}catch{} Miravik.Mix.Common.UnDoManager.Abort(session);session=null;} LogHelper.Error("生成规则到Excel失败: "+ex.Message,ex); return false;}
            finally{ExcelApplicationResolver.ReleaseApplication(excelApp, owned);}
        }

        /// <summary>
        /// 递归获取节点及其子集（逐层广度优先查询）
        /// </summary>
        /// <param name="nodeId">节点ID</param>
        /// <param name="databasePath">数据库路径</param>
        /// <param name="password">数据库密码</param>
        /// <param name="ruleId">规则ID</param>
        /// <returns>节点及其子集数据</returns>
        private static async Task<List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>> GetNodeWithChildrenRecursivelyAsync(string nodeId, string databasePath, string password, string ruleId)
        {
            // Does a breadth-first walk from nodeId. Each dequeued id is looked up by KeyId, and
            // its direct children are queued by a ParentID query limited to the same RuleId.
            try
            {
                var allNodes = new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>();
                // This set stops cycles and repeated ids from being fetched twice. For example,
                // with A→B and B→A, A is skipped when it comes up again.
                var processedNodeIds = new HashSet<string>(); // 记录已处理的节点ID，避免重复
                var nodesToProcess = new Queue<string>(); // 待处理的节点队列
                
                // 从起始节点开始
                nodesToProcess.Enqueue(nodeId);
                
                // The loop ends once no unprocessed ids are left. Ids are marked as processed
                // before they are queried, so a duplicate already in the queue is skipped later.
                while (nodesToProcess.Count > 0)
                {
                    // 获取当前节点
                    string currentNodeId = nodesToProcess.Dequeue();
                    
                    // 跳过已处理的节点
                    if (string.IsNullOrEmpty(currentNodeId) || processedNodeIds.Contains(currentNodeId))
                        continue;
                    
                    processedNodeIds.Add(currentNodeId);
                    
                    // 获取当前节点数据
                    var currentNodeData = SqliteHelper.SelectByProperty<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>(databasePath, "KeyId", currentNodeId, password);
                    
                    if (currentNodeData != null && currentNodeData.Any())
                    {
                        // Only the first row returned for a KeyId is used. A node whose RuleId
                        // differs is neither added nor expanded, so its whole subtree is cut off.
                        var nodeData = currentNodeData.First();
                        // 确保节点数据属于当前ruleId
                        if (nodeData.RuleId == ruleId)
                        {
                            allNodes.Add(nodeData);
                            
                            // 获取当前节点的所有直接子节点
                            var childNodes = SqliteHelper.SelectToSql<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>(
                                databasePath,
                                "SELECT * FROM MetrologicalRuleData WHERE RuleId = @RuleId AND ParentID = @ParentId",
                                password,
                                new Dictionary<string, object> { { "@RuleId", ruleId }, { "@ParentId", currentNodeId } }
                            );
                            
                            // 将子节点加入队列继续处理
                            if (childNodes != null && childNodes.Any())
                            {
                                foreach (var child in childNodes)
                                {
                                    // Empty child keys are dropped here. Already-processed keys
                                    // are filtered before queuing to keep the queue small.
                                    if (!string.IsNullOrEmpty(child.KeyId) && !processedNodeIds.Contains(child.KeyId))
                                    {
                                        nodesToProcess.Enqueue(child.KeyId);
                                    }
                                }
                            }
                        }
                    }
                }
                
                LogHelper.Info($"递归查询完成，节点 {nodeId} 及其子节点共 {allNodes.Count} 条记录");
                // Rows come back in level order: the start node first, then its children, then
                // their children.
                return allNodes;
            }
            catch (Exception ex)
            {
                LogHelper.Error("递归获取节点及其子集失败: " + ex.Message, ex);
                // Errors are logged and rethrown, so callers see the failure instead of an empty
                // list.
                throw;
            }
        }

        /// <summary>
        /// 从数据库获取父级规则数据（批量查询，一次性获取所有父级数据）
        /// </summary>
        /// <param name="parentIds">父级ID列表</param>
        /// <returns>父级规则数据列表</returns>
        private static async Task<List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>> GetParentsDataFromDatabaseAsync(List<string> parentIds)
        {
            try
            {
                // 获取数据库路径
                string databasePath = GetCurrentRuleDatabasePath();
                
                // A missing database file gives an empty list instead of an error.
                if (!File.Exists(databasePath))
                {
                    LogHelper.Warning("数据库文件不存在: " + databasePath);
                    return new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>();
                }

                // 去重父级ID列表
                var uniqueParentIds = parentIds.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
                
                // If the input is empty, or null and empty strings are all that remain, no query
                // is run.
                if (!uniqueParentIds.Any())
                {
                    return new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>();
                }

                // 构建参数化查询参数
                var parameters = new Dictionary<string, object>();
                // Each distinct id gets its own parameter. For example, ["x","y"] becomes @id0 and
                // @id1, and the SQL reads "KeyId IN (@id0,@id1)".
                for (int i = 0; i < uniqueParentIds.Count; i++)
                {
                    parameters[$"@id{i}"] = uniqueParentIds[i];
                }
                
                string parameterPlaceholders = string.Join(",", parameters.Keys);
                
                // 使用SqliteHelper的SelectToSql方法批量查询父级数据
                var parentsData = SqliteHelper.SelectToSql<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>(
                    databasePath, 
                    $"SELECT * FROM MetrologicalRuleData WHERE KeyId IN ({parameterPlaceholders})", 
                    FilePwd,
                    parameters
                )?? new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>();

                // The fetched count can be lower than the requested count when some ids have no
                // matching row.
                LogHelper.Info($"从数据库获取父级数据：请求 {uniqueParentIds.Count} 个ID，实际获取 {parentsData.Count} 条数据");
                return parentsData;
            }
            catch (Exception ex)
            {
                // Failures are swallowed into an empty list, so callers cannot tell a failed query
                // from a query with no results.
                LogHelper.Error("从数据库获取父级规则数据失败: " + ex.Message, ex);
                return new List<Miravik.SQLite.MetrologicalRule.MetrologicalRuleData>();
            }
        }
    }

    #endregion
}
