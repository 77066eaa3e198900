/*
 * Inserts the selected measurement rule items into an Excel worksheet and reports the outcome as
 * an OperationResult rather than throwing. InsertWorkItemNodeAsync first loads the rule data: one
 * node in single-node mode, or a batch load plus all ancestor rows otherwise. It rejects the
 * insert when the selected rows, or the rows after de-duplicating together with their ancestors,
 * exceed MaxRuleItemsPerExport. It then gets Excel, takes the start cell from the active cell or
 * from a range InputBox, and detects the column layout, falling back to three fixed columns. The
 * rows are written without a header, and the Excel application is always released in the finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using Miravik.Controls;
using Miravik.Common;
using Miravik.Excel;
using Miravik.SQLite;
using Newtonsoft.Json;
using Directory = System.IO.Directory;
using DirectoryInfo = System.IO.DirectoryInfo;
using File = System.IO.File;
using FileInfo = System.IO.FileInfo;
using StreamReader = System.IO.StreamReader;
using Path = System.IO.Path;
using Application = Microsoft.Office.Interop.Excel.Application;
using Environment = System.Environment;
using Exception = System.Exception;
using Thread = System.Threading.Thread;
using Type = System.Type;
using Convert = System.Convert;
using StringBuilder = System.Text.StringBuilder;
using Range = Microsoft.Office.Interop.Excel.Range;
using MetrologicalRule = Miravik.SQLite.MetrologicalRule;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Excel = Microsoft.Office.Interop.Excel;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

// 不使用 using System.Windows.Forms;
// 避免与 Excel 的 Application、Range 等类型产生歧义。

namespace MelraTec.Controls
{
    #region 计量规则插入（基于Excel插入逻辑改造）
    /// <summary>
    /// 计量规则窗口
    /// </summary>
    public partial class NewMetrologicalRules
    {
        #region 公共方法

        /// <summary>
        /// 异步执行插入工作量节点（支持单节点模式和批量模式）
        /// </summary>
        /// <param name="selectedNodes">选中的节点ID列表或单个节点数据对象</param>
        /// <param name="isSingleNodeMode">是否为单节点模式（true=单节点模式只插入当前数据，false=批量模式插入当前数据和所有父级）</param>
        /// <param name="useCurrentCell">
        /// true 表示使用插件侧栏当前选中的 Excel 单元格作为起点；
        /// false 维持历史行为，先弹 InputBox 让用户点选插入点
        /// </param>
        /// <returns>操作结果</returns>
        private async Task<OperationResult> InsertWorkItemNodeAsync(
            System.Collections.Generic.List<object> selectedNodes,
            bool isSingleNodeMode = false,
            bool useCurrentCell = false)
        {
            // Both values come from the resolver and are handed back to ReleaseApplication in
            // finally, on every exit path.
            Application miravik = null;
            bool createdByUs = false;
            try
            {
                if (selectedNodes == null || selectedNodes.Count == 0)
                {
                    LogHelper.Warning("全部插入功能已禁用，请选择要插入的节点");
                    return new OperationResult { Success = false, IsCancelled = false, Message = "请选择要插入的节点" };
                }

                // Each node is turned into its string code; single-node mode uses only the first
                // code.
                var selectedCodes = selectedNodes.Select(x => x.ToString()).ToList();
                var includeParentRows = !isSingleNodeMode;

                // 根据模式决定数据获取方式
                List<MetrologicalRule.MetrologicalRuleData> list;

                if (isSingleNodeMode)
                {
                    // 单节点模式（双击）：只插入当前数据，不递归添加父级
                    var currentNodeData = await GetSingleNodeDataAsync(selectedCodes[0]);
                    list = currentNodeData;
                    LogHelper.Info("单节点模式（双击）：只插入当前数据，不获取父级");
                }
                else
                {
                    // 多节点模式（按钮）：从数据库批量获取所选数据
                    list = await GetBatchRuleDataFromDatabaseAsync(selectedCodes);
                    LogHelper.Info("多节点模式（按钮）：插入当前数据及所有递归父级");
                }

                if (list == null || !list.Any())
                {
                    LogHelper.Warning("未找到要插入的清单数据");
                    return new OperationResult { Success = false, IsCancelled = false, Message = "未找到要插入的清单数据" };
                }
                // The selected rows are checked against the limit before the ancestors are
                // fetched, so an oversized batch never triggers the parent lookup.
                if (list.Count > MaxRuleItemsPerExport)
                {
                    return new OperationResult
                    {
                        Success = false,
                        IsCancelled = false,
                        Message = "每次最多插入 20 条计量规则，请逐项选择。"
                    };
                }

                // 获取所有数据的父级数据（包括递归父级）
                List<MetrologicalRule.MetrologicalRuleData> parentList = new List<MetrologicalRule.MetrologicalRuleData>();

                // 多节点模式（按钮）：获取所有数据的父级
                if (includeParentRows)
                {
                    // Ancestors are loaded only in batch mode; in single-node mode parentList
                    // stays empty.
                    parentList = await GetAllParentRulesForData(list);
                }
                // 单节点模式（双击）：不获取父级

                if (list.Concat(parentList).GroupBy(r => string.IsNullOrEmpty(r.KeyId) ? "row:" + r.Id : r.KeyId).Count() > MaxRuleItemsPerExport)
                {
                    return new OperationResult
                    {
                        Success = false,
                        IsCancelled = false,
                        Message = "计入上级条目后超过 20 条，请减少选择。"
                    };
                }

                // Excel is reached only after all data checks have passed.
                miravik = MelraTec.Common.ExcelApplicationResolver.GetApplication(out createdByUs);

                Range startCell;
                Worksheet worksheet;
                if (useCurrentCell)
                {
                    // 使用 Excel 当前活动单元格做起点（支持连续插入）。
                    string message;
                    // An unusable active cell returns the resolver's message as a failure.
                    startCell = ResolveInsertStartCell(miravik.ActiveCell, out message);
                    if (startCell == null)
                    {
                        LogHelper.Warning(message);
                        return new OperationResult { Success = false, IsCancelled = false, Message = message };
                    }

                    worksheet = startCell.Worksheet;
                    LogHelper.Info($"使用当前选中单元格：{startCell.Address[Type.Missing, Type.Missing]}");
                }
                else
                {
                    // 历史行为：弹出 InputBox 让用户点选插入区域
                    miravik.Range["B2"].Select();

                    // Type 8 makes Excel's InputBox return a Range reference; when the user
                    // cancels it returns the boolean False, which is handled next as a successful
                    // cancellation.
                    object objSelectRange = miravik.InputBox(
                        "请选择清单插入位置（将在此位置生成表头和数据）",
                        MiravikInfo.ProductName,
                        GetCurrentSelectionAddress(miravik),
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, 8);
                    if (objSelectRange is bool)
                    {
                        return new OperationResult { Success = true, IsCancelled = true, Message = "用户取消操作" };
                    }

                    string selectionMessage;
                    // The as cast passes null when the result is not a Range.
                    startCell = ResolveInsertStartCell(
                        objSelectRange as Range, out selectionMessage);
                    if (startCell == null)
                    {
                        LogHelper.Warning(selectionMessage);
                        return new OperationResult { Success = false, IsCancelled = false, Message = selectionMessage };
                    }

                    worksheet = startCell.Worksheet;
                }

                // 分析现有清单区域
                ListAnalysisInfo analysisInfo = AnalyzeListArea(startCell, worksheet);

                // 如果分析失败，使用默认三列
                if (analysisInfo == null)
                {
                    // Fallback layout: code, name and unit sit in three adjacent columns starting
                    // at the start cell, and -1 marks each absent column. For example, a start in
                    // column 3 gives columns 3, 4 and 5, with StartColumn 3 and EndColumn 5.
                    analysisInfo = new ListAnalysisInfo
                    {
                        CodeColumnIndex = startCell.Column,
                        NameColumnIndex = startCell.Column + 1,
                        UnitColumnIndex = startCell.Column + 2,
                        CharacteristicColumnIndex = -1,
                        MeasurementRuleColumnIndex = -1,
                        WorkContentColumnIndex = -1,
                        StartColumn = startCell.Column,
                        EndColumn = startCell.Column + 2
                    };
                    LogHelper.Info("智能检测失败，使用固定三列模式");
                }

                // 插入数据
                if (InsertListDataToExcelWithHeader(
                        startCell, worksheet, analysisInfo, list, parentList, includeHeader: false))
                {
                    // 连续插入时，将选择移到起始单元格的下一行，便于追加下一条规则
                    if (useCurrentCell)
                    {
                        // A failure to move the selection is only logged and does not change the
                        // successful result.
                        try
                        {
                            Range next = null;
                            try
                            {
                                // A single cell directly below the start cell, so a start at C10
                                // selects C11; the COM reference is released even if Select
                                // throws.
                                next = CreateWorksheetRange(
                                    worksheet,
                                    startCell.Row + 1,
                                    startCell.Column,
                                    startCell.Row + 1,
                                    startCell.Column);
                                next.Select();
                            }
                            finally { if (next != null) ReleaseExcelComObject(next); }
                        }
                        catch (Exception moveEx)
                        {
                            LogHelper.Warning($"插入后移动光标失败: {moveEx.Message}");
                        }
                    }
                    return new OperationResult { Success = true, IsCancelled = false, Message = "清单插入成功" };
                }
                else
                {
                    return new OperationResult { Success = false, IsCancelled = false, Message = "清单插入失败" };
                }
            }
            catch (Exception ex)
            {
                // The exception's message is returned to the caller as the result message.
                LogHelper.Error($"插入清单失败: {ex.Message}", ex);
                return new OperationResult { Success = false, IsCancelled = false, Message = ex.Message };
            }
            finally
            {
                MelraTec.Common.ExcelApplicationResolver.ReleaseApplication(miravik, createdByUs);
            }
        }

        #endregion
    }
    #endregion
}
