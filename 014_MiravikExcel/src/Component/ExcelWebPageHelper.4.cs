/*
 * Serves two web-view panel requests against the running Excel instance: inserting blank rows
 * around each row of the current selection, and converting formula links to values across a sheet,
 * a workbook or every open workbook. Both paths open an undo transaction through UnDoManager,
 * snapshot what they will change and confirm with CanRestoreExactly before writing. On failure the
 * transaction is committed if work was already done, so the partial change can still be undone,
 * and aborted otherwise. The link path shares its transaction through the static
 * UnDoManager.token, which must be set before SnapshotTargetRange runs.
 */
using Miravik.Common;
using Miravik.Excel.RangeEngine;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using static Miravik.Common.ExcelFunction;

namespace Miravik.Excel.Component
{
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// 处理添加行操作
        /// </summary>
        private static async Task<JToken> HandleAddRows(JToken payload, WebViewUserControl form)
        {
            // Tracks whether an undo transaction is open, so the catch block knows whether it must
            // still close it with Commit or Abort.
            bool undoStarted = false;
            // Set by BatchAddRows through ref just before each Insert call; it lets the catch
            // block tell a failure before any row moved from a failure partway through.
            bool writeStarted = false;
            string undoToken = null;
            Microsoft.Office.Interop.Excel.Range selection = null;
            Microsoft.Office.Interop.Excel.Range usedSelection = null;
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;

            try
            {
                // Read with 0 as the fallback; 0 passes validation and ends in the branch further
                // down that only reselects the range.
                var rowCount = ReadInt(payload, "rowCount", 0);
                // A missing or null position defaults to below; any text other than above or below
                // is rejected next.
                var position = payload["position"]?.ToString() ?? "below";

                if (position != "above" && position != "below")
                {
                    InfoBox.ShowError("插入位置参数无效");
                    var invalidPosition = new { success = false, message = "插入位置参数无效" };
                    form.SendSafeMessage("RowAdderResponse", invalidPosition);
                    return JToken.FromObject(invalidPosition);
                }

                // Zero is allowed here and handled later as a reselect-only request, after the
                // selection itself has been checked.
                if (rowCount < 0 || rowCount > 100)
                {
                    InfoBox.ShowError("插入行数必须在0-100之间");
                    var invalidCount = new { success = false, message = "插入行数必须在0-100之间" };
                    form.SendSafeMessage("RowAdderResponse", invalidCount);
                    return JToken.FromObject(invalidCount);
                }

                // 获取当前Excel应用程序和工作表
                var xlApp = ExcelHandler.Instance.xlApp;
                var ws = xlApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;

                // 检查工作表保护
                if (ws?.ProtectContents == true)
                {
                    InfoBox.ShowError("工作表已保护，无法新增行！");
                    var protectedSheet = new { success = false, message = "工作表已保护，无法新增行" };
                    form.SendSafeMessage("RowAdderResponse", protectedSheet);
                    return JToken.FromObject(protectedSheet);
                }

                // A null result means no usable selection; every early exit from here on sends a
                // failure object to the panel and returns that same object.
                selection = GetCurrentUsedSelectionScope(xlApp);
                if (selection == null)
                {
                    InfoBox.ShowError("请先选择要添加行的有效区域");
                    var noSelection = new { success = false, message = "请先选择要添加行的有效区域" };
                    form.SendSafeMessage("RowAdderResponse", noSelection);
                    return JToken.FromObject(noSelection);
                }

                // This first limit check uses the raw selection and only applies when rows will
                // really be inserted. Example: 40 selected rows with rowCount 5 plan 200
                // insertions, which must stay within MAX_BATCH_ADD_ROW_INSERTIONS while 40 must
                // stay within MAX_BATCH_ADD_ROW_SOURCE_ROWS.
                var selectionRowCount = GetRangeAreaRowCount(selection);
                var plannedInsertions = selectionRowCount * rowCount;
                if (rowCount > 0 &&
                    (selectionRowCount > MAX_BATCH_ADD_ROW_SOURCE_ROWS ||
                     plannedInsertions > MAX_BATCH_ADD_ROW_INSERTIONS))
                {
                    InfoBox.ShowError("目标行数过多，已跳过批量增加空白行");
                    var tooMany = new { success = false, message = "目标行数过多，已跳过批量增加空白行" };
                    form.SendSafeMessage("RowAdderResponse", tooMany);
                    return JToken.FromObject(tooMany);
                }

                // Narrows the selection to its used, visible part, passing a limit of 200000; this
                // narrowed range is the one snapshotted and expanded.
                usedSelection = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(selection, 200000L);
                if (usedSelection == null || GetAreaCount(usedSelection) < 1)
                {
                    InfoBox.ShowError("请先选择要添加行的有效区域");
                    var noUsedSelection = new { success = false, message = "请先选择要添加行的有效区域" };
                    form.SendSafeMessage("RowAdderResponse", noUsedSelection);
                    return JToken.FromObject(noUsedSelection);
                }

                // With nothing to insert, the narrowed range is selected and success is reported
                // without opening an undo transaction.
                if (rowCount <= 0)
                {
                    usedSelection.Select();
                    var noneAdded = new { success = true, message = "未插入新行" };
                    form.SendSafeMessage("RowAdderResponse", noneAdded);
                    return JToken.FromObject(noneAdded);
                }

                // The limits are checked again on the narrowed range, because it is the one
                // BatchAddRows walks row by row.
                var usedRowCount = GetRangeAreaRowCount(usedSelection);
                var usedPlannedInsertions = usedRowCount * rowCount;
                if (usedRowCount > MAX_BATCH_ADD_ROW_SOURCE_ROWS ||
                    usedPlannedInsertions > MAX_BATCH_ADD_ROW_INSERTIONS)
                {
                    InfoBox.ShowError("目标行数过多，已跳过批量增加空白行");
                    var tooMany = new { success = false, message = "目标行数过多，已跳过批量增加空白行" };
                    form.SendSafeMessage("RowAdderResponse", tooMany);
                    return JToken.FromObject(tooMany);
                }

                // The sheet name taken from the narrowed range labels the snapshot below.
                worksheet = usedSelection.Worksheet;
                if (worksheet == null)
                {
                    InfoBox.ShowError("无法获取当前工作表，请重新选择区域后再试");
                    var noWorksheet = new { success = false, message = "无法获取当前工作表，请重新选择区域后再试" };
                    form.SendSafeMessage("RowAdderResponse", noWorksheet);
                    return JToken.FromObject(noWorksheet);
                }

                // From here on every exit must close the transaction; undoStarted is set right
                // after Begin so the catch block can find it.
                undoToken = Miravik.Mix.Common.UnDoManager.Begin("IxmeZo");
                undoStarted = true;
                // Takes a formula snapshot of the cells before any structural change and confirms
                // it restores exactly; if not, the transaction is aborted before anything is
                // written and the error reaches the catch block with undoStarted already false.
                Miravik.Mix.Common.UnDoManager.SnapshotRange(undoToken,
                    worksheet.Name,
                    usedSelection,
                    Miravik.Mix.Common.UnDoOperationType.Formula);
                string snapshotReason;
                if (!Miravik.Mix.Common.UnDoManager.CanRestoreExactly(undoToken, out snapshotReason))
                {
                    Miravik.Mix.Common.UnDoManager.Abort(undoToken);
                    undoStarted = false;
                    throw new InvalidOperationException("无法建立完整撤销快照，已取消新增空白行：" + snapshotReason);
                }

                // Returns the number of source rows that received inserted rows, which the message
                // reports as processed rows, not the number of new rows.
                var addedAreas = BatchAddRows(rowCount, position, usedSelection, undoToken, ref writeStarted);
                // Clearing undoStarted after Commit keeps the catch block from closing the same
                // transaction twice if a later step throws.
                Miravik.Mix.Common.UnDoManager.Commit(undoToken, "撤销 批量添加行 的操作");
                undoStarted = false;

                var positionText = position == "above" ? "上方" : "下方";
                InfoBox.ShowInfo($"成功在{positionText}添加 {rowCount} 行！");

                var result = new { success = true, message = $"成功在{positionText}添加 {rowCount} 行，已处理 {addedAreas} 行" };
                form.SendSafeMessage("RowAdderResponse", result);
                return JToken.FromObject(result);
            }
            catch (Exception ex)
            {
                // Only a still-open transaction is closed here. If rows were already inserted it
                // is committed so the partial insert can be undone as one step; otherwise it is
                // aborted and leaves no undo entry.
                if (undoStarted && !string.IsNullOrEmpty(undoToken))
                {
                    if (writeStarted)
                    {
                        Miravik.Mix.Common.UnDoManager.Commit(undoToken, "撤销 未完成的批量添加行 操作");
                    }
                    else
                    {
                        Miravik.Mix.Common.UnDoManager.Abort(undoToken);
                    }
                    undoStarted = false;
                }
                LogHelper.Error("添加行操作失败: " + ex.Message, ex);
                InfoBox.ShowError("添加行失败：" + ex.Message);
                var failure = new { success = false, message = ex.Message };
                form.SendSafeMessage("RowAdderResponse", failure);
                return JToken.FromObject(failure);
            }
        }

        /// <summary>
        /// Inserts rowCount blank rows above or below every row of every area in selection, selects
        /// the expanded blocks and returns how many source rows were processed. Rows are walked
        /// from the bottom of each area upward so inserts never move rows not yet visited, and a
        /// structure snapshot is recorded and checked for each row before its inserts. writeStarted
        /// is set right before each Insert so the caller knows whether the sheet changed. Failures
        /// are rethrown with a prefixed message, and stored result ranges are released in finally.
        /// </summary>
        private static int BatchAddRows(int rowCount, string position, Microsoft.Office.Interop.Excel.Range selection, string undoToken, ref bool writeStarted)
        {
            var xlApp = ExcelHandler.Instance.xlApp;
            var processedCount = 0;
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            Microsoft.Office.Interop.Excel.Areas areas = null;
            var resultAreas = new List<Microsoft.Office.Interop.Excel.Range>();

            try
            {
                // The row limit comes from the active sheet's Rows; a count of zero or less stops
                // the run before any change.
                worksheet = (Microsoft.Office.Interop.Excel.Worksheet)xlApp.ActiveSheet;
                var maxRows = GetWorksheetDimensionCount(worksheet.Rows, "行数");
                if (maxRows <= 0)
                {
                    throw new InvalidOperationException("无法获取工作表最大行数，已停止新增空白行。");
                }

                using (new ExcelAppContext(xlApp))
                {
                    areas = selection.Areas;
                    resultAreas = new List<Microsoft.Office.Interop.Excel.Range>(areas.Count);
                    var areaCount = areas.Count;
                    for (int i = 1; i <= areaCount; i++)
                    {
                        Microsoft.Office.Interop.Excel.Range area = areas[i];
                        var firstRow = area.Row;
                        var firstColumn = area.Column;
                        var areaRowCount = ToArrayDimension(GetRangeRowCount(area), "插入源区域行数");
                        var areaColumnCount = ToArrayDimension(GetRangeColumnCount(area), "插入源区域列数");
                        // Each source row ends up with rowCount blank rows beside it, so the area
                        // grows to areaRowCount * (rowCount + 1) rows, multiplied in long.
                        // Example: firstRow 95, 3 rows, rowCount 2 gives 9 rows ending at row 103;
                        // with maxRows 100 this throws before the area is touched.
                        var plannedInsertions = (long)areaRowCount * (rowCount + 1);
                        if (firstRow + plannedInsertions - 1 > maxRows)
                        {
                            throw new InvalidOperationException("插入后会超过工作表最大行数，已停止新增空白行。");
                        }

                        // Above: inserting at the source row pushes it down. Example: rows 5 to 7
                        // with rowCount 2, handled as 7, 6, 5, end as blank, blank, row 5, blank,
                        // blank, row 6, blank, blank, row 7 across rows 5 to 13.
                        if (position == "above")
                        {
                            for (int rowIndex = areaRowCount; rowIndex >= 1; rowIndex--)
                            {
                                var worksheetRow = firstRow + rowIndex - 1;
                                var sourceRow = worksheet.get_Range(worksheetRow + ":" + worksheetRow);
                                try
                                {
                                    if (sourceRow != null)
                                    {
                                        // Records the insertion of rowCount rows at this worksheet
                                        // row in the shared transaction; the check below stops the
                                        // run before Insert if that record cannot be restored
                                        // exactly.
                                        Miravik.Mix.Common.UnDoManager.SnapshotStructure(
                                            undoToken,
                                            worksheet.Name,
                                            true,
                                            firstRow + rowIndex - 1,
                                            rowCount,
                                            true);
                                        string insertSnapshotReason;
                                        if (!Miravik.Mix.Common.UnDoManager.CanRestoreExactly(undoToken, out insertSnapshotReason))
                                        {
                                            throw new InvalidOperationException("无法建立完整撤销快照，已取消新增空白行：" + insertSnapshotReason);
                                        }
                                        // Each Insert at this row adds one blank row above the
                                        // original row; repeated rowCount times they stack into a
                                        // block directly above it.
                                        for (int inserted = 0; inserted < rowCount; inserted++)
                                        {
                                            writeStarted = true;
                                            sourceRow.Insert(XlInsertShiftDirection.xlShiftDown, false);
                                        }
                                        // Counts source rows, not inserted rows.
                                        processedCount++;
                                    }
                                }
                                finally
                                {
                                    // Each row range is released within its iteration, so
                                    // references do not build up over a long selection.
                                    if (sourceRow != null) ReleaseComObject(sourceRow);
                                }
                            }
                        }
                        else
                        {
                            // Below: the insert point is the row right under each source row.
                            // Example: rows 5 to 7 with rowCount 2, handled as 7, 6, 5, end as row
                            // 5, blank, blank, row 6, blank, blank, row 7, blank, blank across
                            // rows 5 to 13.
                            for (int offset = areaRowCount; offset >= 1; offset--)
                            {
                                var originalWorksheetRow = firstRow + offset - 1;
                                var sourceRow = worksheet.get_Range(originalWorksheetRow + ":" + originalWorksheetRow);
                                Microsoft.Office.Interop.Excel.Range insertRow = null;
                                try
                                {
                                    if (sourceRow != null)
                                    {
                                        // A source row on the sheet's last row has no row beneath
                                        // it to insert at, so the whole run stops here.
                                        if (firstRow + offset > maxRows)
                                        {
                                            throw new InvalidOperationException("选区包含最后一行，无法在下方继续插入空白行。");
                                        }
                                        var insertionWorksheetRow = firstRow + offset;
                                        insertRow = worksheet.get_Range(insertionWorksheetRow + ":" + insertionWorksheetRow);
                                        // The structure record is made at the insertion row, one
                                        // below the source row, whereas the above branch records
                                        // at the source row itself.
                                        Miravik.Mix.Common.UnDoManager.SnapshotStructure(
                                            undoToken,
                                            worksheet.Name,
                                            true,
                                            firstRow + offset,
                                            rowCount,
                                            true);
                                        string insertSnapshotReason;
                                        if (!Miravik.Mix.Common.UnDoManager.CanRestoreExactly(undoToken, out insertSnapshotReason))
                                        {
                                            throw new InvalidOperationException("无法建立完整撤销快照，已取消新增空白行：" + insertSnapshotReason);
                                        }
                                        // xlShiftDown 会把原下方区域下移到本次新增行之后
                                        // 因此每轮插入到源行下一行，且必须从最后一行开始处理，避免插入的蔓延
                                        for (int inserted = 0; inserted < rowCount; inserted++)
                                        {
                                            writeStarted = true;
                                            insertRow.Insert(XlInsertShiftDirection.xlShiftDown, false);
                                        }
                                        processedCount++;
                                    }
                                }
                                finally
                                {
                                    if (insertRow != null) ReleaseComObject(insertRow);
                                    if (sourceRow != null) ReleaseComObject(sourceRow);
                                }
                            }
                        }

                        Microsoft.Office.Interop.Excel.Range resultArea = null;
                        try
                        {
                            // The result block keeps the area's columns and spans firstRow through
                            // the last row from plannedInsertions, which is where the area's rows
                            // and their new blanks sit once this area's inserts are done.
                            var firstCell = ExcelUtil.ColLetters(firstColumn) + firstRow.ToString(CultureInfo.InvariantCulture);
                            var lastCell = ExcelUtil.ColLetters(firstColumn + areaColumnCount - 1) +
                                (firstRow + plannedInsertions - 1).ToString(CultureInfo.InvariantCulture);
                            resultArea = worksheet.get_Range(
                                firstCell + ":" + lastCell);
                            resultAreas.Add(resultArea);
                            // 结果区已被保存到可安全访问的区域列表中，避免在循环内因连续 Union 产生额外临时 COM 引用
                            resultArea = null;
                        }
                        finally
                        {
                            // Only reached when Add did not run; once added, the list owns the
                            // range and the outer finally releases it.
                            if (resultArea != null) ReleaseComObject(resultArea);
                        }
                    }

                    // With more than 100 result blocks the new rows are left unselected and only a
                    // log line is written.
                    if (resultAreas.Count > 100)
                    {
                        LogHelper.Info($"新增空白行完成后区域过于碎片化，已跳过重新选中。当前重选上限为 {100} 个区域。");
                    }
                    else if (resultAreas.Count > 0)
                    {
                        // combined starts as a list entry that the outer finally releases, so
                        // combinedOwned stays false until a Union creates a range this code owns;
                        // each intermediate union is released once it is replaced.
                        Microsoft.Office.Interop.Excel.Range combined = resultAreas[0];
                        bool combinedOwned = false;
                        for (int index = 1; index < resultAreas.Count; index++)
                        {
                            Microsoft.Office.Interop.Excel.Range union = xlApp.Union(
                                combined,
                                resultAreas[index],
                                Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                            if (combinedOwned) ReleaseComObject(combined);
                            combined = union;
                            combinedOwned = true;
                        }
                        try
                        {
                            combined.Select();
                        }
                        finally
                        {
                            if (combinedOwned && combined != null) ReleaseComObject(combined);
                        }
                    }
                }

                return processedCount;
            }
            catch (Exception ex)
            {
                // HandleAddRows logs and shows this prefixed message to the user.
                throw new Exception("新增空白行失败：" + ex.Message);
            }
            finally
            {
                // Releases every stored result range, on success or failure.
                foreach (var resultArea in resultAreas)
                {
                    if (resultArea != null) ReleaseComObject(resultArea);
                }
            }
        }


        /// <summary>
        /// 显示全局范围选择器
        /// </summary>
        public static UserControl ShowGlobalRangeSelector()
        {
            // Builds a file URI for the selector page under the ExcelHtml folder of the
            // application's base directory.
            var url = new Uri(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "GlobalRangeSelector.html")
        ).AbsoluteUri;

            // The panel's only handler passes requestType straight through as the range type and
            // does not use the token; a missing keepFormula defaults to true and a missing
            // includeInternalFormulas to false.
            var uc = new WebViewUserControl(url);

            // Each request names the range type; the reply is the number of formulas converted.
            uc.RegisterHandler(
                (requestType, payload, token) => Task.FromResult<JToken>(ConvertLinksToValues(requestType,
                    payload?["keepFormula"]?.Value<bool>() ?? true, payload?["includeInternalFormulas"]?.Value<bool>() ?? false)));
            return uc;
        }

        /// <summary>
        /// 转换链接为值的核心方法
        /// </summary>
        /// <param name="rangeType">范围类型：currentSheet, currentWorkbook, allWorkbooks</param>
        /// <param name="keepFormula">是否保留原始公式</param>
        /// <param name="includeInternalFormulas">是否包含区域内部公式链接</param>
        /// <returns>转换的公式数量</returns>
        private static int ConvertLinksToValues(string rangeType, bool keepFormula, bool includeInternalFormulas)
        {
            // Opens one undo transaction, publishes its token for SnapshotTargetRange and
            // dispatches on rangeType. count stays 0 until the chosen Process method returns, so
            // if the dispatch itself throws, the catch block aborts instead of committing.
            int count = 0;
            var xlApp = ExcelHandler.Instance.xlApp;
            string createdToken = null;

            try
            {
                createdToken = UnDoManager.Begin("IxmeZo");
                // SnapshotTargetRange reads the token from this shared field, so it must be set
                // before any Process call.
                UnDoManager.token = createdToken;
                switch (rangeType)
                {
                    case "currentSheet":
                        count = ProcessCurrentSheet(xlApp, keepFormula, includeInternalFormulas);
                        break;
                    case "currentWorkbook":
                        count = ProcessCurrentWorkbook(xlApp, keepFormula, includeInternalFormulas);
                        break;
                    case "allWorkbooks":
                        count = ProcessAllWorkbooksWithSnapshot(xlApp, keepFormula, includeInternalFormulas);
                        break;
                    default:
                        LogHelper.Info($"未知的范围类型: {rangeType}");
                        break;
                }
                // Commits only when something changed; zero conversions, including an unknown
                // rangeType, abort the transaction so no empty undo entry is left.
                if (count > 0)
                {
                    UnDoManager.Commit(createdToken, "撤销 链接转换 的操作");
                    createdToken = null;
                }
                else
                {
                    UnDoManager.Abort(createdToken);
                    createdToken = null;
                }
            }
            catch (Exception ex)
            {
                // createdToken is nulled after a normal Commit or Abort, so this branch only
                // closes a transaction left open by the exception.
                if (!string.IsNullOrEmpty(createdToken))
                {
                    if (count > 0)
                    {
                        UnDoManager.Commit(createdToken, "撤销 未完成的链接转换 操作");
                    }
                    else
                    {
                        UnDoManager.Abort(createdToken);
                    }
                    createdToken = null;
                }
                LogHelper.Error($"链接转换过程中发生错误: {ex.Message}", ex);
                // Rethrown to the panel's handler after the transaction has been closed.
                throw;
            }

            return count;
        }

        /// <summary>
        /// Begins a new transaction with the same label the other paths use and stores it as the
        /// shared token that SnapshotTargetRange reads.
        /// </summary>
        private static void EnsureUndoToken()
        {
            UnDoManager.token = UnDoManager.Begin("IxmeZo");
        }

        /// <summary>
        /// Converts formula links in the active sheet's used range. Visible formula cells are
        /// found, capped at 200000 cells with a warning, snapshotted, then passed to
        /// ProcessFormulaRange, whose result is returned. Any exception, including a failed
        /// snapshot, is logged and swallowed, so the caller gets the count reached so far, which is
        /// 0 if conversion never ran.
        /// </summary>
        private static int ProcessCurrentSheet(Microsoft.Office.Interop.Excel.Application xlApp, bool keepFormula, bool includeInternalFormulas)
        {
            int count = 0;
            Microsoft.Office.Interop.Excel.Range target = null;
            Microsoft.Office.Interop.Excel.Range formulaRange = null;

            try
            {
                using (new ExcelAppContext(xlApp))
                {
                    target = (xlApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet).UsedRange;
                    if (target == null)
                    {
                        return 0;
                    }

                    formulaRange = GetVisibleFormulaRange(xlApp, target);
                    if (formulaRange == null)
                    {
                        return 0;
                    }
                    if (GetRangeCellCount(formulaRange) > 200000L)
                    {
                        InfoBox.ShowWarning("当前工作表公式单元格过多，已跳过链接转换");
                        return 0;
                    }

                    // The snapshot comes first; if it throws, ProcessFormulaRange is never reached
                    // and nothing on the sheet is converted.
                    SnapshotTargetRange(formulaRange);
                    count = ProcessFormulaRange(formulaRange, keepFormula, includeInternalFormulas);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理当前工作表失败: {ex.Message}", ex);
            }
            finally
            {
                if (formulaRange != null)
                {
                    ReleaseComObject(formulaRange);
                }
            }

            return count;
        }

        /// <summary>
        /// Runs the single-sheet steps on each Worksheet of the active workbook by index and sums
        /// the counts. A sheet above 200000 formula cells is skipped with only a log line, and a
        /// failure on one sheet, including a failed snapshot, is logged while the loop moves on.
        /// </summary>
        private static int ProcessCurrentWorkbook(Microsoft.Office.Interop.Excel.Application xlApp, bool keepFormula, bool includeInternalFormulas)
        {
            int totalCount = 0;
            Microsoft.Office.Interop.Excel.Sheets worksheets = null;

            try
            {
                using (new ExcelAppContext(xlApp))
                {
                    worksheets = (xlApp.ActiveWorkbook as Microsoft.Office.Interop.Excel._Workbook)?.Worksheets;
                    if (worksheets == null)
                    {
                        return 0;
                    }

                    var worksheetCount = worksheets.Count;
                    for (int index = 1; index <= worksheetCount; index++)
                    {
                        // Entries of the collection that are not Worksheet are passed over.
                        if (worksheets[index] is Microsoft.Office.Interop.Excel.Worksheet worksheet)
                        {
                            Microsoft.Office.Interop.Excel.Range usedRange = null;
                            Microsoft.Office.Interop.Excel.Range formulaRange = null;
                            try
                            {
                                usedRange = worksheet.UsedRange;
                                if (usedRange == null)
                                {
                                    // continue still runs the finally block, so formulaRange is
                                    // released on every skip.
                                    continue;
                                }
                                formulaRange = GetVisibleFormulaRange(xlApp, usedRange);
                                if (formulaRange == null)
                                {
                                    continue;
                                }
                                if (GetRangeCellCount(formulaRange) > 200000L)
                                {
                                    LogHelper.Info($"工作表 {worksheet.Name} 公式单元格过多，跳过链接转换");
                                    continue;
                                }
                                SnapshotTargetRange(formulaRange);
                                totalCount += ProcessFormulaRange(formulaRange, keepFormula, includeInternalFormulas);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Info($"处理工作表 {worksheet.Name} 失败: {ex.Message}");
                            }
                            finally
                            {
                                if (formulaRange != null)
                                {
                                    ReleaseComObject(formulaRange);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理当前工作簿失败: {ex.Message}", ex);
            }

            return totalCount;
        }

        /// <summary>
        /// Walks every open workbook and each Worksheet in it, activating the workbook and then the
        /// sheet before reading its used range, and sums the counts. Protected sheets, sheets
        /// without visible formulas and sheets above 200000 formula cells are skipped; failures are
        /// logged per sheet or per workbook and processing continues. The workbook active at the
        /// start is activated again in finally, where a failure is only logged.
        /// </summary>
        private static int ProcessAllWorkbooksWithSnapshot(Microsoft.Office.Interop.Excel.Application xlApp, bool keepFormula, bool includeInternalFormulas)
        {
            int totalCount = 0;
            Microsoft.Office.Interop.Excel.Workbook originalWorkbook = null;
            Microsoft.Office.Interop.Excel.Workbooks workbooks = null;

            try
            {
                originalWorkbook = xlApp.ActiveWorkbook;
                workbooks = xlApp.Workbooks;

                var workbookCount = workbooks.Count;
                for (int workbookIndex = 1; workbookIndex <= workbookCount; workbookIndex++)
                {
                    Microsoft.Office.Interop.Excel.Workbook workbook = workbooks[workbookIndex];
                    if (workbook == null)
                    {
                        continue;
                    }

                    Microsoft.Office.Interop.Excel.Sheets worksheets = null;
                    try
                    {
                        workbook.Activate();
                        worksheets = workbook.Worksheets;

                        var worksheetCount = worksheets.Count;
                        for (int index = 1; index <= worksheetCount; index++)
                        {
                            if (worksheets[index] is Microsoft.Office.Interop.Excel.Worksheet worksheet)
                            {
                                Microsoft.Office.Interop.Excel.Range usedRange = null;
                                Microsoft.Office.Interop.Excel.Range formulaRange = null;
                                try
                                {
                                    // Protection is checked before Activate, so a protected sheet
                                    // is neither activated nor changed.
                                    if (worksheet.ProtectContents)
                                    {
                                        LogHelper.Info($"工作表 {worksheet.Name} 在工作簿 {workbook.Name} 中受保护，跳过处理");
                                        continue;
                                    }

                                    worksheet.Activate();
                                    usedRange = worksheet.UsedRange;

                                    if (usedRange != null)
                                    {
                                        formulaRange = GetVisibleFormulaRange(xlApp, usedRange);
                                        if (formulaRange == null)
                                        {
                                            continue;
                                        }
                                        if (GetRangeCellCount(formulaRange) > 200000L)
                                        {
                                            LogHelper.Info($"工作表 {worksheet.Name} 在工作簿 {workbook.Name} 中公式单元格过多，跳过链接转换");
                                            continue;
                                        }
                                        // Each sheet's formula cells join the one shared
                                        // transaction before they are converted.
                                        SnapshotTargetRange(formulaRange);
                                        totalCount += ProcessFormulaRange(formulaRange, keepFormula, includeInternalFormulas);
                                    }
                                }
                                catch (Exception workbookEx)
                                {
                                    LogHelper.Error($"处理工作表 {worksheet.Name} 在工作簿 {workbook.Name} 中失败: {workbookEx.Message}", workbookEx);
                                }
                                finally
                                {
                                    if (formulaRange != null)
                                    {
                                        ReleaseComObject(formulaRange);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"处理工作簿 {workbook.Name} 失败: {ex.Message}", ex);
                    }
                }
            }
            finally
            {
                // Restoring the originally active workbook runs even when the loop throws; that
                // exception still propagates afterwards.
                try
                {
                    if (originalWorkbook != null)
                    {
                        originalWorkbook.Activate();
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"恢复活动工作簿失败: {ex.Message}");
                }
            }

            return totalCount;
        }

        /// <summary>
        /// Returns the visible, used formula cells of source, or null when inputs are null, the
        /// area exceeds 200000 cells, the lookup fails or HasSupportedAreaCount rejects the result.
        /// A non-null result belongs to the caller, who must release it; other intermediate ranges
        /// are released here unless they are the same object as source.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetVisibleFormulaRange(Microsoft.Office.Interop.Excel.Application xlApp, Microsoft.Office.Interop.Excel.Range source)
        {
            Microsoft.Office.Interop.Excel.Range visibleRange = null;
            Microsoft.Office.Interop.Excel.Range formulaRange = null;
            // Marks that formulaRange is handed to the caller, so the finally block must not
            // release it.
            bool returnedOwnedFormulaRange = false;
            try
            {
                if (xlApp == null || source == null)
                {
                    return null;
                }
                visibleRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(source, 200000L);
                if (visibleRange == null)
                {
                    return null;
                }
                // A second check on the narrowed range; an oversize area is logged and treated as
                // having no formula cells.
                if (GetRangeCellCount(visibleRange) > 200000L)
                {
                    LogHelper.Info(string.Format(
                        "公式链接转换源区域过大，跳过公式单元格枚举。当前上限为 {0} 个单元格。",
                        200000L));
                    return null;
                }

                try
                {
                    // The four value flags together cover formulas yielding numbers, text, logical
                    // values and errors, so every formula result type is included; the flags are
                    // OR-ed and cast to int for SpecialCellsWithin.
                    formulaRange = SpecialCellsWithin(
                        xlApp, visibleRange, XlCellType.xlCellTypeFormulas,
                        (int)(XlSpecialCellsValue.xlNumbers |
                        XlSpecialCellsValue.xlTextValues |
                        XlSpecialCellsValue.xlLogical |
                        XlSpecialCellsValue.xlErrors));
                }
                catch (Exception ex)
                {
                    // A lookup failure is treated the same as a range without formulas.
                    LogHelper.Info("获取公式单元格失败，按无公式单元格处理: " + ex.Message);
                    return null;
                }

                // A result with an unsupported area count is not returned and is released in
                // finally.
                if (HasSupportedAreaCount(formulaRange))
                {
                    returnedOwnedFormulaRange = true;
                    return formulaRange;
                }
                return null;
            }
            catch (Exception ex)
            {
                LogHelper.Info("获取公式单元格区域失败，按无公式单元格处理: " + ex.Message);
                return null;
            }
            finally
            {
                // Released only if it is not returned and is not the same object as source or
                // visibleRange, which are handled separately.
                if (!returnedOwnedFormulaRange &&
                    formulaRange != null &&
                    formulaRange != source &&
                    formulaRange != visibleRange)
                {
                    ReleaseComObject(formulaRange);
                }
                // source belongs to the caller and is never released here; visibleRange is
                // released unless it is the very object being returned.
                if (visibleRange != null && visibleRange != source)
                {
                    if (!returnedOwnedFormulaRange || visibleRange != formulaRange)
                    {
                        ReleaseComObject(visibleRange);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a formula snapshot of range to the transaction named by UnDoManager.token and
        /// checks that it restores exactly. A null range does nothing; a missing token, a missing
        /// worksheet or a snapshot that cannot be restored throws, and every error is logged and
        /// rethrown so the caller never reaches the conversion that would follow.
        /// </summary>
        private static void SnapshotTargetRange(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(UnDoManager.token))
            {
                throw new InvalidOperationException("无法创建撤销快照：撤销事务尚未开始。");
            }

            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            try
            {
                worksheet = range.Worksheet;
                if (worksheet == null)
                {
                    throw new InvalidOperationException("无法获取当前工作表，请重新选择区域后再试。");
                }

                UnDoManager.SnapshotRange(UnDoManager.token, worksheet.Name, range, UnDoOperationType.Formula);
                string reason;
                if (!UnDoManager.CanRestoreExactly(UnDoManager.token, out reason))
                {
                    throw new InvalidOperationException("无法建立完整撤销快照，已取消操作：" + reason);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"创建目标区域快照失败: {ex.Message}", ex);
                throw;
            }
        }
    }
}
