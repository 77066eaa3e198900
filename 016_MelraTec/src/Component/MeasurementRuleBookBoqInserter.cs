/*
 * Inserts bill-of-quantities rows (code, name, unit) taken from selected measurement-rule rows
 * into the active Excel/WPS worksheet at a cell the user picks. InsertAsync checks and converts
 * the selections, then runs InsertOnSta on the ExcelStaDispatcher thread. InsertOnSta finds the
 * code, name and unit columns from a nearby header row, or falls back to the picked column and the
 * two to its right. It decides whether to write into a blank picked row or to insert new rows
 * below it, and takes UnDoManager snapshots before changing anything. It then writes one column at
 * a time and commits the undo operation, putting the three touched cells back by hand when a
 * single-row write cannot be registered for undo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using Miravik.Common;
using MelraTec.Common;
using Miravik.Mix.Common;

namespace MelraTec.Component
{
    public static class MeasurementRuleBookBoqInserter
    {
        /// <summary>
        /// Label placed in the undo descriptions passed to UnDoManager.Commit.
        /// </summary>
        private const string OperationName = "插入计量规则清单";
        /// <summary>
        /// Besides the upward header search depth, this value of 20 also caps the number of
        /// selections and rows per call, and sets the column limit in HasRowContent.
        /// </summary>
        private const int HeaderSearchRows = 20;
        /// <summary>
        /// Header search reaches 8 columns left of the picked column and 10 to its right; the 10
        /// also caps the code-to-unit span in TryMatchHeaderRow.
        /// </summary>
        private const int HeaderSearchColumnsBefore = 8;
        private const int HeaderSearchColumnsAfter = 10;

        /// <summary>
        /// Fails without touching Excel when there are no selections or more than 20. A null entry
        /// fails the whole call, entries whose Kind is not exactly "ruleRow" are skipped silently,
        /// and a rule row with a blank code or title fails the call. Code and title are trimmed and
        /// the unit is normalized before they reach the worksheet.
        /// </summary>
        public static Task<MeasurementRuleBookExportResult> InsertAsync(
            IReadOnlyList<MeasurementRuleBookSelection> selections)
        {
            if (selections == null || selections.Count == 0 || selections.Count > HeaderSearchRows)
                return Task.FromResult(Failure("每次只能选择 1 至 20 项内容插入清单。"));

            var rows = new List<BoqRow>();
            foreach (var selection in selections)
            {
                if (selection == null)
                    return Task.FromResult(Failure("选入项无效，请刷新规范后重试。"));
                if (!string.Equals(selection.Kind, "ruleRow", StringComparison.Ordinal))
                    continue;
                if (string.IsNullOrWhiteSpace(selection.Code) || string.IsNullOrWhiteSpace(selection.Title))
                    return Task.FromResult(Failure("所选规则行缺少清单编号或项目名称，无法插入清单。"));
                rows.Add(new BoqRow(selection.Code.Trim(), selection.Title.Trim(), NormalizeUnit(selection.Unit)));
            }

            if (rows.Count == 0)
                return Task.FromResult(Failure("所选内容没有可插入的清单行，请勾选具体规则行。"));
            if (rows.Count > HeaderSearchRows)
                return Task.FromResult(Failure("每次最多插入 20 条清单。"));

            // Workbook access runs through the dispatcher: off its thread the work is queued with
            // InvokeAsync, on it the work runs inline and the result is wrapped in a completed
            // task.
            var dispatcher = ExcelStaDispatcher.Instance;
            if (!dispatcher.IsOnDispatcherThread)
            {
                return dispatcher.InvokeAsync(() => InsertOnSta(rows));
            }

            return Task.FromResult(InsertOnSta(rows));
        }

        /// <summary>
        /// The locals are declared before the try so the catch and finally blocks can see how far
        /// the run got. modificationStarted separates aborting a clean undo operation from
        /// committing a partial one. The screenChanged and eventsChanged flags let RestoreHostFlags
        /// undo only the host settings that were really switched off. singleRowStates backs up
        /// cells for manual restore when no rows are inserted.
        /// </summary>
        private static MeasurementRuleBookExportResult InsertOnSta(IReadOnlyList<BoqRow> rows)
        {
            Application application = null;
            Workbook workbook = null;
            Worksheet sheet = null;
            Range selected = null;
            string undoToken = null;
            bool ownsApplication = false;
            bool modificationStarted = false;
            bool screenChanged = false;
            bool eventsChanged = false;
            bool oldScreenUpdating = true;
            bool oldEnableEvents = true;
            int structurePosition = 0;
            int structureRows = 0;
            int firstRow = 0;
            int codeColumn = 0;
            int nameColumn = 0;
            int unitColumn = 0;
            CellState[] singleRowStates = null;

            try
            {
                // ownsApplication is handed back to ReleaseApplication in the finally block so the
                // resolver decides how to release what it returned.
                application = ExcelApplicationResolver.GetApplication(out ownsApplication);
                if (application == null || application.ActiveWorkbook == null)
                    return Failure("请先打开需要接收清单的 Excel/WPS 工作簿。");
                if (!(application.ActiveSheet is Worksheet))
                    return Failure("请先切换到普通工作表，再插入清单。");

                // Prefills the prompt with the active cell in A1 style; if reading it throws or
                // returns null, the fallback "B2" stays.
                string defaultAddress = "B2";
                try
                {
                    defaultAddress = application.ActiveCell?.Address[
                        Type.Missing,
                        Type.Missing,
                        XlReferenceStyle.xlA1,
                        Type.Missing,
                        Type.Missing] ?? defaultAddress;
                }
                catch
                {
                }

                // Type 8 makes Excel's InputBox return a Range reference. Cancelling returns the
                // boolean False, which is reported below as a successful run with Count 0 rather
                // than as a failure.
                object returned = application.InputBox(
                    "请选择清单编号列的一个单元格作为插入起点。若表头无法识别，名称、单位须紧邻编号列右侧（不加表头）。",
                    "易造价",
                    defaultAddress,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    8);
                if (returned is bool && !(bool)returned)
                    return new MeasurementRuleBookExportResult
                    {
                        Success = true,
                        Count = 0,
                        Message = "已取消"
                    };

                selected = returned as Range;
                if (selected == null)
                    return Failure("请选择一个单元格作为清单插入起点。");
                if (!IsSingleCell(selected))
                    return Failure("清单插入起点必须是单个、连续且未合并的单元格。");

                // The target sheet and workbook come from the picked range, not from the active
                // sheet, so picking a cell on another sheet in the prompt redirects the insert
                // there.
                sheet = selected.Worksheet;
                workbook = sheet?.Parent as Workbook;
                if (sheet == null || workbook == null)
                    return Failure("无法确定清单插入位置所属的工作表。");
                if (workbook.ReadOnly)
                    return Failure("目标工作簿只读，请切换到可编辑工作簿。");
                if (sheet.ProtectContents)
                    return Failure("目标工作表受保护，无法插入清单行。");

                int selectedRow = selected.Row;
                int selectedColumn = selected.Column;
                int maxRows = sheet.Rows.Count;
                int maxColumns = sheet.Columns.Count;
                // Can throw InvalidOperationException when a header exists but does not match the
                // picked column; the outer catch turns that into a failure message before any undo
                // operation has begun.
                ResolveColumns(
                    sheet,
                    selectedRow,
                    selectedColumn,
                    maxColumns,
                    out codeColumn,
                    out nameColumn,
                    out unitColumn);
                if (codeColumn < 1 || nameColumn > maxColumns || unitColumn > maxColumns
                    || codeColumn == nameColumn || codeColumn == unitColumn || nameColumn == unitColumn)
                {
                    return Failure("清单的编号、名称、单位列超出工作表范围，请选择更靠左的起点。");
                }

                // A target row with any content means the list starts on the next row and all rows
                // are inserted as new sheet rows. A blank target row is reused as the first row
                // and only the remaining rows are inserted beneath it. For example, picking row 10
                // with 3 rows: if row 10 has content, rows 11–13 are inserted and written. If it
                // is blank, rows 11–12 are inserted and rows 10–12 are written.
                bool targetHasContent = HasRowContent(sheet, selectedRow, codeColumn, unitColumn, maxColumns);
                firstRow = targetHasContent ? selectedRow + 1 : selectedRow;
                bool usesBlankTargetRow = !targetHasContent;
                structurePosition = targetHasContent ? firstRow : firstRow + 1;
                structureRows = targetHasContent ? rows.Count : rows.Count - 1;
                // The sums are done in long arithmetic so the bounds check against the sheet's row
                // count cannot overflow int.
                if (firstRow + rows.Count - 1L > maxRows
                    || (structureRows > 0 && structurePosition + structureRows - 1L > maxRows))
                {
                    return Failure("插入清单将超出工作表最大行数，请选择更靠上的位置。");
                }
                // Only a reused blank row is checked for merges here; inserted rows are checked
                // after the insert, at the write step.
                if (usesBlankTargetRow && HasMergedCell(sheet, firstRow, firstRow, codeColumn, unitColumn))
                    return Failure("当前空白行的清单列有合并单元格，请选择普通数据行。");
                // With no structural insert (one row into a blank target), the three cells are
                // backed up so they can be restored by hand if undo registration fails.
                if (structureRows == 0)
                {
                    singleRowStates = CaptureCellStates(sheet, firstRow, codeColumn, nameColumn, unitColumn);
                }

                undoToken = UnDoManager.Begin("MelraTec");
                UnDoManager.token = undoToken;
                // The cell snapshot spans from the leftmost to the rightmost of the three columns
                // over every row that will be written, and is taken before any rows are inserted.
                Range cellSnapshot = null;
                try
                {
                    int left = Math.Min(codeColumn, Math.Min(nameColumn, unitColumn));
                    int right = Math.Max(codeColumn, Math.Max(nameColumn, unitColumn));
                    cellSnapshot = GetRange(sheet, firstRow, left, firstRow + rows.Count - 1, right);
                    UnDoManager.SnapshotRangeLite(
                        undoToken,
                        sheet.Name,
                        cellSnapshot,
                        UnDoOperationType.Change);
                }
                finally
                {
                    ReleaseOwnedRange(cellSnapshot);
                }
                if (structureRows > 0)
                {
                    UnDoManager.SnapshotStructure(
                        undoToken,
                        sheet.Name,
                        isRow: true,
                        startIndex: structurePosition,
                        count: structureRows,
                        isInsert: true);
                }
                // Everything up to this check leaves the sheet untouched, so returning here only
                // needs the finally block to abort the open undo token.
                string undoDefect;
                if (!UnDoManager.CanRestoreExactly(undoToken, out undoDefect))
                {
                    return Failure("无法建立完整撤销快照，已取消插入清单：" + undoDefect);
                }

                // Turning off screen updating and events is best effort; a failure is logged and
                // the insert goes on with the setting unchanged and its flag left false.
                try
                {
                    oldScreenUpdating = application.ScreenUpdating;
                    application.ScreenUpdating = false;
                    screenChanged = true;
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"关闭屏幕更新失败，继续插入清单：{ex.Message}");
                }
                try
                {
                    oldEnableEvents = application.EnableEvents;
                    application.EnableEvents = false;
                    eventsChanged = true;
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"关闭事件失败，继续插入清单：{ex.Message}");
                }
                // From here on the sheet may change, so any exception is treated as a partial
                // modification in the catch block.
                modificationStarted = true;
                if (structureRows > 0)
                {
                    Range inserted = null;
                    try
                    {
                        // A whole-row address such as "11:12" is built with invariant digits, and
                        // the insert shifts existing rows down.
                        inserted = sheet.Range[
                            $"{structurePosition.ToString(CultureInfo.InvariantCulture)}:{(structurePosition + structureRows - 1).ToString(CultureInfo.InvariantCulture)}"];
                        inserted.Insert(XlInsertShiftDirection.xlShiftDown);
                    }
                    finally
                    {
                        ReleaseOwnedRange(inserted);
                    }
                }

                // Checked again over every row to be written, now including the inserted rows;
                // throwing here goes through the partial-modification path because
                // modificationStarted is already set.
                if (HasMergedCell(sheet, firstRow, firstRow + rows.Count - 1, codeColumn, unitColumn))
                    throw new InvalidOperationException("目标清单列包含合并单元格，无法安全写入。");

                WriteColumn(sheet, firstRow, codeColumn, rows.Select(row => row.Code).ToArray());
                WriteColumn(sheet, firstRow, nameColumn, rows.Select(row => row.Name).ToArray());
                WriteColumn(sheet, firstRow, unitColumn, rows.Select(row => row.Unit).ToArray());

                // Host flags are restored before Commit; the later calls in the finally block then
                // do nothing because the flags were cleared by reference.
                RestoreHostFlags(application, ref eventsChanged, oldEnableEvents, ref screenChanged, oldScreenUpdating);
                UnDoManager.Commit(undoToken, $"撤销 {OperationName} 操作");
                bool credited = UnDoManager.IsOperationCommitted(undoToken, workbook);
                // The token is cleared once Commit has been called so the finally block does not
                // abort an operation already handed to UnDoManager.
                undoToken = null;
                if (!credited)
                {
                    // If the commit was not credited to the workbook, the message depends on what
                    // could be put back: restoring by hand is only tried in the no-insert case,
                    // and inserted rows are left in place.
                    return Failure(structureRows == 0 && TryRestoreSingleRow(sheet, firstRow, singleRowStates)
                        ? "撤销登记失败，已恢复本次写入的单元格；请核对工作簿。"
                        : structureRows > 0
                            ? "撤销登记失败，插入操作可能留下部分行；已保留现场，请检查工作簿。"
                            : "撤销登记失败，无法完整恢复本次写入的单元格；请检查工作簿。");
                }
                return new MeasurementRuleBookExportResult
                {
                    Success = true,
                    Count = rows.Count,
                    SheetName = sheet.Name,
                    Message = $"已插入 {rows.Count} 条清单（编号、名称、单位，无表头）。"
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error("新版计量规则插入清单失败", ex);
                RestoreHostFlags(application, ref eventsChanged, oldEnableEvents, ref screenChanged, oldScreenUpdating);
                // With no modification yet the undo operation is aborted. Otherwise whatever was
                // changed is committed as an unfinished operation, and if the workbook credits it
                // the user is told to undo from there.
                if (undoToken != null)
                {
                    if (!modificationStarted)
                    {
                        UnDoManager.Abort(undoToken);
                        undoToken = null;
                    }
                    else
                    {
                        try
                        {
                            UnDoManager.Commit(undoToken, $"撤销 未完成的 {OperationName} 操作");
                            bool credited = workbook != null
                                && UnDoManager.IsOperationCommitted(undoToken, workbook);
                            undoToken = null;
                            if (credited)
                                return Failure($"插入中断，部分内容可通过易造价撤销。原因：{ex.Message}");
                        }
                        catch (Exception undoEx)
                        {
                            LogHelper.Error("计量规则未完成操作的撤销登记失败", undoEx);
                            undoToken = null;
                        }
                    }
                }
                // When the partial commit was not credited or itself threw, the no-insert case
                // tries a manual restore. The message prefix reflects whether changes began and
                // whether rows were inserted, and the exception text is appended.
                return Failure((modificationStarted && sheet != null && structureRows == 0 && TryRestoreSingleRow(sheet, firstRow, singleRowStates)
                    ? "插入中断，已恢复本次写入的单元格；请核对工作簿。原因："
                    : modificationStarted
                        ? structureRows > 0
                            ? "插入中断且撤销未登记，插入操作可能留下部分行；已保留现场，请检查工作簿。原因："
                            : "插入中断且撤销未登记，无法完整恢复本次写入；请检查工作簿。原因："
                        : "插入失败：") + ex.Message);
            }
            finally
            {
                // Catches any early return between Begin and Commit, such as the CanRestoreExactly
                // failure, so no undo operation is left open.
                if (undoToken != null)
                    UnDoManager.Abort(undoToken);
                RestoreHostFlags(application, ref eventsChanged, oldEnableEvents, ref screenChanged, oldScreenUpdating);
                ExcelApplicationResolver.ReleaseApplication(application, ownsApplication);
            }
        }

        /// <summary>
        /// Accepts only one area holding one cell whose MergeCells reads as the boolean false; any
        /// COM error also counts as not a single cell.
        /// </summary>
        private static bool IsSingleCell(Range range)
        {
            try
            {
                if (range.Areas.Count != 1 || range.Count != 1)
                    return false;
                object merged = range.MergeCells;
                return merged is bool mergedValue && !mergedValue;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Defaults are the picked column and the next two. The first search covers up to 20 rows
        /// above the picked row plus the row itself, from 8 columns left to 10 right. If nothing
        /// matches, rows 1 to at most 20 are searched in the same columns. For row 50, column 3,
        /// that is rows 30–50 then rows 1–20, over columns 1–13. A header that exists but does not
        /// fit the picked column ends the insert with an exception instead of falling back.
        /// </summary>
        private static void ResolveColumns(
            Worksheet sheet,
            int row,
            int selectedColumn,
            int maxColumns,
            out int code,
            out int name,
            out int unit)
        {
            code = selectedColumn;
            name = selectedColumn + 1;
            unit = selectedColumn + 2;
            bool foundHeader = false;
            int upperRow = Math.Max(1, row - HeaderSearchRows);
            int leftColumn = Math.Max(1, selectedColumn - HeaderSearchColumnsBefore);
            int rightColumn = Math.Min(maxColumns, selectedColumn + HeaderSearchColumnsAfter);

            if (TryFindHeaderColumns(
                sheet,
                firstRow: upperRow,
                lastRow: row,
                firstColumn: leftColumn,
                lastColumn: rightColumn,
                selectedColumn: selectedColumn,
                foundHeader: ref foundHeader,
                code: out code,
                name: out name,
                unit: out unit))
            {
                return;
            }

            if (upperRow > 1)
            {
                int aboveLastRow = Math.Min(HeaderSearchRows, upperRow - 1);
                if (TryFindHeaderColumns(
                    sheet,
                    firstRow: 1,
                    lastRow: aboveLastRow,
                    firstColumn: leftColumn,
                    lastColumn: rightColumn,
                    selectedColumn: selectedColumn,
                    foundHeader: ref foundHeader,
                    code: out code,
                    name: out name,
                    unit: out unit))
                {
                    return;
                }
            }

            if (foundHeader)
                throw new InvalidOperationException("已找到清单表头，但所选单元格不是对应的编号列，或名称、单位列不完整；请重新选择编号列。");

            code = selectedColumn;
            name = selectedColumn + 1;
            unit = selectedColumn + 2;
            LogHelper.Info("计量规则清单未找到表头，按用户所选编号列及右侧相邻两列插入。");
        }

        /// <summary>
        /// Reads the block in one Value2 call and falls back to per-cell reads when that throws or
        /// gives an array of the wrong shape. Rows are tried from the bottom up, so the header
        /// nearest the picked row wins. Any other error is rethrown as InvalidOperationException so
        /// the insert stops instead of writing into guessed columns.
        /// </summary>
        private static bool TryFindHeaderColumns(
            Worksheet sheet,
            int firstRow,
            int lastRow,
            int firstColumn,
            int lastColumn,
            int selectedColumn,
            ref bool foundHeader,
            out int code,
            out int name,
            out int unit)
        {
            code = name = unit = 0;
            Range range = null;
            try
            {
                range = GetRange(sheet, firstRow, firstColumn, lastRow, lastColumn);
                object[,] values = null;
                try
                {
                    values = range.Value2 as object[,];
                }
                catch (Exception exception)
                {
                    LogHelper.Info($"计量规则表头批量读取失败，逐格识别：{exception.Message}");
                }

                int rowCount = lastRow - firstRow + 1;
                int columnCount = lastColumn - firstColumn + 1;
                bool valuesUsable = values != null
                    && values.GetLength(0) == rowCount
                    && values.GetLength(1) == columnCount;
                for (int offset = rowCount - 1; offset >= 0; offset--)
                {
                    var labels = new string[columnCount];
                    for (int column = 0; column < columnCount; column++)
                    {
                        object value;
                        if (valuesUsable)
                        {
                            // Indexes through GetLowerBound so the 1-based arrays Excel returns
                            // are read correctly whatever their base.
                            value = values[values.GetLowerBound(0) + offset, values.GetLowerBound(1) + column];
                        }
                        else
                        {
                            Range cell = null;
                            try
                            {
                                cell = GetRange(sheet, firstRow + offset, firstColumn + column, firstRow + offset, firstColumn + column);
                                value = cell.Value2;
                            }
                            finally { ReleaseOwnedRange(cell); }
                        }
                        labels[column] = NormalizeHeader(Convert.ToString(value, CultureInfo.CurrentCulture));
                    }
                    if (TryMatchHeaderRow(labels, firstColumn, selectedColumn, ref foundHeader, out code, out name, out unit))
                        return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("读取清单表头失败，已停止插入以避免写错列；请检查工作表后重试。", ex);
            }
            finally
            {
                ReleaseOwnedRange(range);
            }
        }

        /// <summary>
        /// Each label is classified as code, name or unit in that order of precedence, by exact
        /// match after NormalizeHeader. For each code column from left to right, the nearest name
        /// column to its right and then the nearest unit column right of that name are taken. The
        /// triple is kept only if the unit lies at most 10 columns past the code. For example, code
        /// at 4, name at 5 and unit at 7 with column 4 picked returns (4, 5, 7). With column 6
        /// picked, a complete triple still sets foundHeader and makes ResolveColumns throw.
        /// </summary>
        private static bool TryMatchHeaderRow(
            string[] labels,
            int firstColumn,
            int selectedColumn,
            ref bool foundHeader,
            out int code,
            out int name,
            out int unit)
        {
            code = name = unit = 0;
            var codeHeaders = new List<int>();
            var nameHeaders = new List<int>();
            var unitHeaders = new List<int>();

            for (int index = 0; index < labels.Length; index++)
            {
                string label = labels[index];
                int column = firstColumn + index;
                if (IsHeader(label, "编号", "清单编号", "项目编号", "项目编码", "子目号", "子目编号"))
                    codeHeaders.Add(column);
                else if (IsHeader(label, "名称", "项目名称", "清单名称", "子目名称"))
                    nameHeaders.Add(column);
                else if (IsHeader(label, "单位", "计量单位", "工程量单位"))
                    unitHeaders.Add(column);
            }

            foreach (int candidateCode in codeHeaders)
            {
                // A code header sitting on the picked column marks a header as found even if its
                // name or unit is missing, so an incomplete header is rejected rather than
                // ignored.
                if (candidateCode == selectedColumn)
                    foundHeader = true;
                // DefaultIfEmpty(0) makes a missing name or unit come out as 0, which the check
                // below rejects.
                int candidateName = nameHeaders
                    .Where(column => column > candidateCode)
                    .DefaultIfEmpty(0)
                    .Min();
                int candidateUnit = unitHeaders
                    .Where(column => column > candidateName)
                    .DefaultIfEmpty(0)
                    .Min();
                if (candidateName <= 0 || candidateUnit <= 0
                    || candidateUnit - candidateCode > HeaderSearchColumnsAfter)
                {
                    continue;
                }

                foundHeader = true;
                if (candidateCode != selectedColumn)
                    continue;
                code = candidateCode;
                name = candidateName;
                unit = candidateUnit;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Strips all whitespace and both full-width and ASCII colons, so a label such as "单位："
        /// compares equal to "单位".
        /// </summary>
        private static string NormalizeHeader(string value)
        {
            return new string((value ?? "").Where(c => !char.IsWhiteSpace(c) && c != '：' && c != ':').ToArray());
        }

        private static bool IsHeader(string value, params string[] labels)
        {
            return labels.Any(label => string.Equals(value, label, StringComparison.Ordinal));
        }

        /// <summary>
        /// Scans from column 1 when the code column is 20 or less, otherwise from three columns
        /// left of it, up to 10 columns past the rightmost of code and unit. For code 5 and unit 7
        /// that is columns 1–17. Formula is read so both constants and formulas count, and a read
        /// failure is treated as content so the list goes below the row.
        /// </summary>
        private static bool HasRowContent(Worksheet sheet, int row, int codeColumn, int unitColumn, int maxColumns)
        {
            int left = codeColumn <= HeaderSearchRows
                ? 1
                : Math.Max(1, codeColumn - 3);
            int right = Math.Min(maxColumns, Math.Max(codeColumn, unitColumn) + HeaderSearchColumnsAfter);
            Range range = null;
            try
            {
                range = GetRange(sheet, row, left, row, right);
                try
                {
                    return HasAnyContent(range.Formula);
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"无法确认目标行公式，保守在下一行插入清单：{ex.Message}");
                    return true;
                }
            }
            finally
            {
                ReleaseOwnedRange(range);
            }
        }

        /// <summary>
        /// A multi-cell read comes back as object[,] and a single cell as a scalar; content means
        /// any item whose string form is non-empty.
        /// </summary>
        private static bool HasAnyContent(object value)
        {
            if (value is object[,] values)
            {
                foreach (object item in values)
                {
                    if (item != null && !string.IsNullOrEmpty(Convert.ToString(item, CultureInfo.CurrentCulture)))
                        return true;
                }
                return false;
            }
            return value != null && !string.IsNullOrEmpty(Convert.ToString(value, CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// MergeCells returns a non-boolean when the range is partly merged, so anything other than
        /// the boolean false counts as merged.
        /// </summary>
        private static bool HasMergedCell(Worksheet sheet, int firstRow, int lastRow, int codeColumn, int unitColumn)
        {
            Range range = null;
            try
            {
                range = GetRange(sheet, firstRow, Math.Min(codeColumn, unitColumn), lastRow, Math.Max(codeColumn, unitColumn));
                object merged = range.MergeCells;
                return !(merged is bool mergedValue) || mergedValue;
            }
            finally
            {
                ReleaseOwnedRange(range);
            }
        }

        /// <summary>
        /// The text number format "@" is set before writing so codes such as "010203" are not
        /// converted to numbers. Values go in one 2D write of n rows by 1 column, with a per-cell
        /// write as the fallback if that throws.
        /// </summary>
        private static void WriteColumn(Worksheet sheet, int firstRow, int column, string[] values)
        {
            Range range = null;
            try
            {
                range = GetRange(sheet, firstRow, column, firstRow + values.Length - 1, column);
                range.NumberFormat = "@";
                var matrix = new object[values.Length, 1];
                for (int i = 0; i < values.Length; i++)
                    matrix[i, 0] = values[i];
                try
                {
                    range.Value2 = matrix;
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"清单批量写入回退到逐格写入：{ex.Message}");
                    for (int i = 0; i < values.Length; i++)
                    {
                        Range cell = null;
                        try
                        {
                            cell = GetRange(sheet, firstRow + i, column, firstRow + i, column);
                            cell.Value2 = values[i];
                        }
                        finally { ReleaseOwnedRange(cell); }
                    }
                }
            }
            finally
            {
                ReleaseOwnedRange(range);
            }
        }

        /// <summary>
        /// Keeps Value2, Formula and NumberFormat for each of the three cells, in code, name and
        /// unit order.
        /// </summary>
        private static CellState[] CaptureCellStates(Worksheet sheet, int row, int codeColumn, int nameColumn, int unitColumn)
        {
            var states = new List<CellState>(3);
            foreach (int column in new[] { codeColumn, nameColumn, unitColumn })
            {
                Range range = null;
                try
                {
                    range = GetRange(sheet, row, column, row, column);
                    states.Add(new CellState(column, range.Value2, range.Formula, range.NumberFormat));
                }
                finally { ReleaseOwnedRange(range); }
            }
            return states.ToArray();
        }

        /// <summary>
        /// Needs exactly three saved states. A saved formula starting with "=" is written back as a
        /// formula, an empty value clears the cell, and anything else is written as Value2. The
        /// number format is reapplied in each case. A failure on one cell is logged and the rest
        /// are still tried, but the result is then false.
        /// </summary>
        private static bool TryRestoreSingleRow(Worksheet sheet, int row, CellState[] states)
        {
            if (states == null || states.Length != 3)
                return false;
            bool success = true;
            foreach (var state in states)
            {
                Range range = null;
                try
                {
                    range = GetRange(sheet, row, state.Column, row, state.Column);
                    if (state.Formula is string formula && !string.IsNullOrEmpty(formula) && formula.StartsWith("=", StringComparison.Ordinal))
                        range.Formula = state.Formula;
                    else if (state.Value == null)
                        range.ClearContents();
                    else
                        range.Value2 = state.Value;
                    range.NumberFormat = state.NumberFormat;
                }
                catch (Exception ex)
                {
                    success = false;
                    LogHelper.Error("恢复未登记撤销的清单单元格失败", ex);
                }
                finally { ReleaseOwnedRange(range); }
            }
            return success;
        }

        /// <summary>
        /// Each setting is restored only if its flag says it was changed, and the flag is cleared
        /// by reference on success. That lets the success, catch and finally paths all call this
        /// without restoring twice.
        /// </summary>
        private static void RestoreHostFlags(
            Application app,
            ref bool eventsChanged,
            bool oldEvents,
            ref bool screenChanged,
            bool oldScreen)
        {
            if (app == null) return;
            if (eventsChanged)
            {
                try
                {
                    app.EnableEvents = oldEvents;
                    eventsChanged = false;
                }
                catch (Exception ex)
                {
                    LogHelper.Warning($"恢复 Excel/WPS 事件状态失败：{ex.Message}");
                }
            }
            if (screenChanged)
            {
                try
                {
                    app.ScreenUpdating = oldScreen;
                    screenChanged = false;
                }
                catch (Exception ex)
                {
                    LogHelper.Warning($"恢复 Excel/WPS 屏幕更新失败：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// Builds an A1 address such as "B3:D7" from 1-based indexes.
        /// </summary>
        private static Range GetRange(Worksheet sheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            string address =
                ColumnLetter(firstColumn) + firstRow.ToString(CultureInfo.InvariantCulture) +
                ":" + ColumnLetter(lastColumn) + lastRow.ToString(CultureInfo.InvariantCulture);
            return sheet.Range[address];
        }

        /// <summary>
        /// Bijective base 26: column 28 becomes 27, giving 'B' and then 1, which gives 'A', so the
        /// result is "AB". Column 26 gives "Z", and 0 or less gives an empty string.
        /// </summary>
        private static string ColumnLetter(int column)
        {
            var result = "";
            while (column > 0)
            {
                column--;
                result = ((char)('A' + column % 26)) + result;
                column /= 26;
            }
            return result;
        }

        /// <summary>
        /// Trims, turns null into an empty string, and maps "m2"/"m3" in any case to the
        /// superscript forms "m²"/"m³".
        /// </summary>
        private static string NormalizeUnit(string value)
        {
            string unit = (value ?? "").Trim();
            if (string.Equals(unit, "m2", StringComparison.OrdinalIgnoreCase)) return "m²";
            if (string.Equals(unit, "m3", StringComparison.OrdinalIgnoreCase)) return "m³";
            return unit;
        }

        /// <summary>
        /// Releases only real COM objects and ignores release errors; every Range this class
        /// obtains goes through here in a finally block.
        /// </summary>
        private static void ReleaseOwnedRange(Range range)
        {
            if (range == null || !System.Runtime.InteropServices.Marshal.IsComObject(range)) return;
            try { System.Runtime.InteropServices.Marshal.ReleaseComObject(range); } catch { }
        }

        private static MeasurementRuleBookExportResult Failure(string message)
        {
            return new MeasurementRuleBookExportResult { Success = false, Message = message };
        }

        /// <summary>
        /// One list row to write: trimmed code, trimmed title used as the name, and normalized
        /// unit.
        /// </summary>
        private sealed class BoqRow
        {
            internal BoqRow(string code, string name, string unit)
            {
                Code = code;
                Name = name;
                Unit = unit;
            }

            internal string Code { get; }
            internal string Name { get; }
            internal string Unit { get; }
        }

        /// <summary>
        /// Saved contents of one cell in the target row, used by TryRestoreSingleRow when undo
        /// registration fails.
        /// </summary>
        private sealed class CellState
        {
            internal CellState(int column, object value, object formula, object numberFormat)
            {
                Column = column;
                Value = value;
                Formula = formula;
                NumberFormat = numberFormat;
            }

            internal int Column { get; }
            internal object Value { get; }
            internal object Formula { get; }
            internal object NumberFormat { get; }
        }
    }
}
