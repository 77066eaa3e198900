/*
 * Helpers that read rule rows from a password-protected SQLite file and write them into Excel. The
 * tree lookups follow KeyId/ParentID links: downward breadth-first from a node, and upward from a
 * parent id to the top. On the Excel side, rules become six-key dictionaries passed to the batch
 * range writer, and the written block is formatted six columns wide from the selection's top-left
 * cell. The work is synchronous and is wrapped in already-completed tasks.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using MelraTec.Common;
using Miravik.Common;
using Miravik.SQLite;
using Miravik.SQLite.MetrologicalRule;

namespace MelraTec.Controls
{
    /// <summary>
    /// 计量规则：本地库查询、写表与格式的补齐部分。
    /// </summary>
    public partial class NewMetrologicalRules
    {
        /// <summary>
        /// 节点本身及其全部下级（逐层按 ParentID 查找，父级在前）。
        /// </summary>
        private static Task<List<MetrologicalRuleData>> GetNodeAndChildrenFromDatabase(string databasePath, string password, string nodeId)
        {
            var result = new List<MetrologicalRuleData>();
            // An empty id or a missing file gives an empty list, not an error.
            if (string.IsNullOrEmpty(nodeId) || !File.Exists(databasePath))
                return Task.FromResult(result);

            var node = SqliteHelper.SelectByProperty<MetrologicalRuleData>(databasePath, "KeyId", nodeId, password).FirstOrDefault();
            if (node == null)
                return Task.FromResult(result);

            // ParentID 形成环时，已处理过的 KeyId 不再展开。
            var visited = new HashSet<string>(StringComparer.Ordinal) { nodeId };
            // Breadth-first order puts the node first, then its children by Id, then
            // grandchildren. For example, if A has children B and C, and B has child D, the result
            // is A, B, C, D.
            var queue = new Queue<MetrologicalRuleData>();
            queue.Enqueue(node);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                result.Add(current);
                // One query runs per dequeued node. A null query result counts as no children.
                var children = SqliteHelper.SelectToSql<MetrologicalRuleData>(databasePath,
                    "SELECT * FROM MetrologicalRuleData WHERE ParentID = @ParentID ORDER BY Id", password,
                    new Dictionary<string, object> { { "@ParentID", current.KeyId } }) ?? new List<MetrologicalRuleData>();
                foreach (var child in children)
                {
                    // Children with an empty KeyId, repeated ids or ids already seen through a
                    // cycle are neither queued nor added to the result.
                    if (!string.IsNullOrEmpty(child.KeyId) && visited.Add(child.KeyId))
                        queue.Enqueue(child);
                }
            }
            return Task.FromResult(result);
        }

        /// <summary>
        /// 从 parentId 起逐级向上的全部父级，顶级在前。
        /// </summary>
        private static Task<List<MetrologicalRuleData>> GetParentNodesFromDatabase(string databasePath, string password, string parentId)
        {
            var parents = new List<MetrologicalRuleData>();
            var visited = new HashSet<string>(StringComparer.Ordinal);
            string currentId = parentId;
            // An empty id or "0" marks the top. The visited set stops a ParentID cycle. For
            // example, parentId "C" with C.ParentID "B" and B.ParentID "0" gives [B, C].
            while (!string.IsNullOrEmpty(currentId) && currentId != "0" && visited.Add(currentId))
            {
                var parent = SqliteHelper.SelectByProperty<MetrologicalRuleData>(databasePath, "KeyId", currentId, password).FirstOrDefault();
                // An id with no row ends the walk, and the chain found so far is returned.
                if (parent == null) break;
                // Inserting at index 0 puts the top-level parent first.
                parents.Insert(0, parent);
                currentId = parent.ParentID;
            }
            return Task.FromResult(parents);
        }

        /// <summary>
        /// 当前计量规则库中的节点及其全部下级。
        /// </summary>
        private static Task<List<MetrologicalRuleData>> GetRuleDataWithChildrenFromDatabaseAsync(string nodeId)
        {
            // Binds the tree lookup to the current rule library path and the class's FilePwd.
            return GetNodeAndChildrenFromDatabase(GetCurrentRuleDatabasePath(), FilePwd, nodeId);
        }

        /// <summary>
        /// 删除校验失败的本地库；先清掉连接池，删除失败只记日志。
        /// </summary>
        private static void SafeDeleteDatabase(string databasePath, string password)
        {
            try
            {
                // Clearing the connection pools first releases pooled connections that could keep
                // the file open and make the delete fail.
                SQLiteConnection.ClearAllPools();
                if (File.Exists(databasePath))
                    File.Delete(databasePath);
            }
            catch (Exception ex)
            {
                LogHelper.Error("删除计量规则数据库失败: " + databasePath + ", " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 取当前 Excel 主窗口句柄，在调用线程上执行 action。
        /// </summary>
        private static Task<bool> RunOnActiveExcelWindowAsync(Func<IntPtr, bool> action)
        {
            bool owned;
            // The owned flag from the resolver is handed back unchanged to ReleaseApplication.
            Application app = ExcelApplicationResolver.GetApplication(out owned);
            IntPtr handle;
            try
            {
                // Hwnd is read inside try so the application is released even if the read throws.
                // The action then runs with only the handle, after the release.
                handle = new IntPtr(app.Hwnd);
            }
            finally
            {
                ExcelApplicationResolver.ReleaseApplication(app, owned);
            }
            // The action runs synchronously on the calling thread, and its result is wrapped in a
            // completed task.
            return Task.FromResult(action(handle));
        }

        /// <summary>
        /// 在 range 处写出表头和规则（6 列：子目号、子目名称、单位、特征、工程量计量、工程内容）并排版。
        /// </summary>
        private static bool FillExcelWithRuleData(Range range, List<MetrologicalRuleData> rules)
        {
            // Nothing is written for a null range or a null or empty rule list.
            if (range == null || rules == null || rules.Count == 0) return false;
            var rows = rules.Select(r => (object)new Dictionary<string, object>
            {
                { "ListSubheadings", r.ListSubheadings },
                { "ListName", r.ListName },
                { "Unit", r.Unit },
                { "Characteristic", r.Characteristic },
                { "MeasurementRule", r.MeasurementRule },
                { "WorkContentList", r.WorkContentList }
            }).ToList();
            // Blocks until the asynchronous batch write finishes. Null is passed for progress
            // reporting.
            return ProcessBatchDataWithRangeEngineAndProgress(range, rows, null).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 全部为 true 的写入掩码。
        /// </summary>
        private static bool[,] CreateWriteMask(int rows, int cols)
        {
            // Every cell is enabled, so the mask never limits a write.
            var mask = new bool[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    mask[r, c] = true;
            return mask;
        }

        /// <summary>
        /// 表头加粗居中、全表细边框、顶端对齐自动换行，列宽自适应。
        /// </summary>
        private static void ApplyTableFormatting(Range selectRange, Application xlApp, int totalRows)
        {
            Worksheet worksheet = selectRange.Worksheet;
            Range table = null, header = null;
            try
            {
                // The table covers totalRows rows (at least 1) and six columns from the
                // selection's top-left cell. For example, B2 with totalRows 3 gives B2:G4.
                table = CreateWorksheetRange(worksheet, selectRange.Row, selectRange.Column,
                    selectRange.Row + Math.Max(1, totalRows) - 1, selectRange.Column + 5);
                header = CreateWorksheetRange(worksheet, selectRange.Row, selectRange.Column, selectRange.Row, selectRange.Column + 5);
                table.Borders.LineStyle = XlLineStyle.xlContinuous;
                table.VerticalAlignment = XlVAlign.xlVAlignTop;
                table.WrapText = true;
                header.Font.Bold = true;
                header.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                // Columns are auto-fitted last, after borders, wrapping and the bold header are
                // applied.
                table.Columns.AutoFit();
            }
            finally
            {
                // Both ranges are released in finally, so they are freed even when a formatting
                // call throws.
                ReleaseExcelComObject(header);
                ReleaseExcelComObject(table);
            }
        }

        /// <summary>
        /// 空、空白或数值为 0 的内容（"0"、"0.00"）不写入单元格。
        /// </summary>
        private static bool IsZeroLike(object value)
        {
            if (value == null) return true;
            // Invariant culture makes "0.00" parse the same way on any system locale.
            string text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
            if (string.IsNullOrEmpty(text)) return true;
            double number;
            // "0.00" and "  0 " count as zero-like. "0.5" and non-numeric text such as "abc" do
            // not, so they are written.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number == 0d;
        }
    }
}
