/*
 * Builds quota (定额) item reports from JSON detail objects and writes them as a new, styled
 * worksheet appended to the active Excel/WPS workbook. A report is either one item or a
 * side-by-side comparison of up to four items per block. The public methods pass a builder
 * delegate to ExportAsync. ExportAsync first builds the in-memory Report, a padded list of typed
 * rows, and then runs ExportOnSta on the ExcelStaDispatcher thread. ExportOnSta writes the values,
 * styles and print setup inside an ExcelUndoTransaction, and on failure either registers the
 * partial sheet for undo or deletes it. Row number N on the sheet always corresponds to
 * Report.Rows[N - FirstRow], and every range and selected-cell address is derived from that
 * mapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Miravik.Common;
using MelraTec.Common;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DataTable = System.Data.DataTable;
using Application = Microsoft.Office.Interop.Excel.Application;
using Color = System.Drawing.Color;
using Environment = System.Environment;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;

namespace MelraTec.Component
{
    /// <summary>
    /// Stateless static exporter. The only static data are the readonly colour values and the
    /// shared CodeComparer, so concurrent callers share nothing mutable. Each export builds its own
    /// Report and COM references.
    /// </summary>
    public static class QuotaExcelExporter
    {
        private const int FirstRow = 2;
        private const int FirstColumn = 2;
        private const int MaxColumnCount = 8;
        private const int CompareBlockSize = 4;

        /// <summary>
        /// Exports one item detail as a six-column report (B to G). The catalog argument is
        /// accepted but is not read by the report builder.
        /// </summary>
        public static Task<QuotaExcelExportResult> ExportItemAsync(
            JObject detail,
            JObject catalog)
        {
            return ExportAsync(
                () => BuildItemReport(detail, catalog),
                "定额子目详情");
        }

        /// <summary>
        /// Exports several item details from the same release and group as comparison blocks.
        /// selectedItemId must match one of the items, and the cell holding its code is selected
        /// after the export.
        /// </summary>
        public static Task<QuotaExcelExportResult> ExportComparisonAsync(
            IReadOnlyList<JObject> details,
            JObject catalog,
            Guid selectedItemId)
        {
            return ExportAsync(
                () => BuildComparisonReport(details, catalog, selectedItemId),
                "批量导出定额");
        }

        /// <summary>
        /// Runs the builder and then the Excel work, and turns every exception into a failed
        /// QuotaExcelExportResult instead of letting it reach the caller. The operationName is used
        /// both as the log prefix and as the undo transaction's name.
        /// </summary>
        private static async Task<QuotaExcelExportResult> ExportAsync(
            Func<Report> build,
            string operationName)
        {
            Report report;
            try
            {
                // The report is built on the calling thread before any Excel access. Malformed
                // JSON, such as a missing item id, therefore fails here and never opens a
                // transaction or touches the workbook.
                report = build();
                var dispatcher = ExcelStaDispatcher.Instance;
                // When the caller already runs on the dispatcher thread, the export runs inline
                // rather than being queued onto the thread the caller is occupying.
                if (dispatcher.IsOnDispatcherThread)
                    return ExportOnSta(report, operationName);
                return await dispatcher.InvokeAsync(
                    () => ExportOnSta(report, operationName)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // This catch receives builder exceptions, dispatcher exceptions and anything
                // ExportOnSta rethrows. ExportOnSta rethrows only when no workbook change needs
                // tracking, so the message here is the original error text.
                LogHelper.Error(operationName + "失败", ex);
                return Failure("输出失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Performs every COM call for one export. It checks the preconditions, appends the sheet,
        /// fills it, commits the undo transaction, and handles the failure cases. Every path that
        /// has changed the workbook returns a Failure or success result rather than throwing.
        /// </summary>
        private static QuotaExcelExportResult ExportOnSta(Report report, string operationName)
        {
            Application app = null;
            Workbook workbook = null;
            Sheets sheets = null;
            Worksheet createdSheet = null;
            Worksheet originalWorksheet = null;
            Range originalSelection = null;
            ExcelUndoTransaction transaction = null;
            // These flags record how far the export got, so the catch block can tell "nothing
            // happened yet" (abort and rethrow) from "the sheet collection may have changed"
            // (register the partial result or delete the sheet). The saved selection, sheet and
            // gridline state are used only when the new sheet is deleted again.
            var suppressedAlerts = false;
            var operationStarted = false;
            var sheetMutationStarted = false;
            var originalSheetCount = 0;
            bool? originalGridlines = null;
            try
            {
                // suppressedAlerts is an output of the resolver and is handed back unchanged in
                // the finally block, so each resolve is paired with exactly one release.
                app = ExcelApplicationResolver.GetApplication(out suppressedAlerts);
                workbook = app.ActiveWorkbook;
                // These checks return before the transaction exists. A closed, structure-protected
                // or read-only workbook, or an active non-worksheet, therefore produces a plain
                // failure with no cleanup work.
                if (workbook == null)
                    return Failure("请先打开一个 Excel/WPS 工作簿，再输出定额查询结果。");
                if (workbook.ProtectStructure)
                    return Failure("当前工作簿结构受保护，无法新建定额查询工作表。");
                if (workbook.ReadOnly)
                    return Failure("当前工作簿为只读，请在可编辑工作簿中输出。");
                originalWorksheet = app.ActiveSheet as Worksheet;
                if (originalWorksheet == null)
                    return Failure("请先切换到普通工作表，再输出定额查询结果。");
                // Capturing the selection and the gridline state is best effort. A chart selection
                // or a missing window leaves them null, and the later restore step skips null
                // values.
                try { originalSelection = app.Selection as Range; }
                catch { /* 宿主可能返回图表等非 Range 选区；后续只在 Range 可恢复时恢复 */ }
                try { originalGridlines = app.ActiveWindow?.DisplayGridlines; }
                catch { /* 网格线是视图偏好，不能为设置展示效果阻断主报告 */ }

                // The sheet name is made unique against the current sheets before the transaction
                // starts, so the rename after Add is not expected to collide.
                var sheetName = SafeSheetName(workbook, report.SheetName);
                sheets = workbook.Sheets;
                originalSheetCount = sheets.Count;
                var workbookWorksheets = workbook.Worksheets;
                // Sheets counts chart sheets as well, but Worksheets does not. Any difference
                // means the workbook contains non-worksheet sheets, and the export refuses because
                // the undo path handles only worksheet collections.
                if (workbookWorksheets == null || workbookWorksheets.Count != originalSheetCount)
                    return Failure("当前工作簿包含图表等非普通工作表，无法完整撤销定额导出。请换用普通工作表工作簿。");
                // The new sheet goes after the current last sheet. Type.Missing is passed only
                // when the count is zero. Putting the sheet at index originalSheetCount + 1 is
                // also what TryRemoveUnregisteredSheet checks later.
                object after = originalSheetCount > 0 ? sheets[originalSheetCount] : Type.Missing;
                // operationStarted is set just after the transaction begins. If Add then throws,
                // the catch compares the sheet count to find out whether a sheet appeared anyway.
                transaction = ExcelUndoTransaction.BeginWorksheetCollection(workbook, operationName);
                operationStarted = true;
                createdSheet = sheets.Add(Type.Missing, after, 1, XlSheetType.xlWorksheet)
                    as Worksheet;
                if (createdSheet == null)
                    throw new InvalidOperationException("Excel/WPS 未返回新建的定额查询工作表。");
                // Once Add has returned a worksheet, the workbook has definitely changed, so every
                // later failure goes through the commit-incomplete path instead of being rethrown.
                sheetMutationStarted = true;
                createdSheet.Name = sheetName;
                // Values are written first, then formatting, then page setup. ConfigurePrint
                // catches and logs its own errors, so only failures in WriteValues, StyleReport,
                // Activate or Select reach the catch block as interrupted writes.
                WriteValues(createdSheet, report);
                StyleReport(createdSheet, report);
                ConfigurePrint(createdSheet, report);
                // The new sheet must be active before SelectedCell can be selected. SelectedCell
                // is set only by the comparison builder, so single-item exports leave the default
                // selection.
                createdSheet.Activate();
                if (!string.IsNullOrEmpty(report.SelectedCell))
                    WithRange(createdSheet, report.SelectedCell, range => range.Select());
                bool registered;
                try
                {
                    // Gridlines are hidden before the commit, so this view change falls within the
                    // registered operation. A failure here is only logged, so the report still
                    // succeeds.
                    var window = app.ActiveWindow;
                    if (window != null) window.DisplayGridlines = false;
                }
                catch (Exception presentationEx)
                {
                    // 网格线是表格可读性展示；不能影响已校验的报告内容与撤销边界。
                    LogHelper.Info("定额查询结果隐藏网格线失败，保留宿主默认显示：" + presentationEx.Message);
                }

                // An exception from CommitVerified is treated the same as a false result. Either
                // way the export falls into the cleanup branch instead of reporting success.
                try { registered = transaction.CommitVerified(workbook); }
                catch (Exception commitEx)
                {
                    LogHelper.Error(operationName + "撤销登记异常", commitEx);
                    registered = false;
                }
                // Without an undo registration the new sheet would stay behind untracked. The code
                // tries to delete it, and the message says whether deletion worked or the user
                // must remove the named sheet by hand.
                if (!registered)
                {
                    var cleanup = TryRemoveUnregisteredSheet(
                        app, workbook, sheets, createdSheet, originalSheetCount,
                        originalWorksheet, originalSelection, originalGridlines)
                        ? "撤销登记失败，已删除本次新建的定额工作表。"
                        : "工作表“" + sheetName + "”可能已经生成，但撤销未登记。请检查并删除本次新建的工作表。";
                    LogHelper.Info(operationName + "：" + cleanup);
                    return Failure(cleanup);
                }
                // Success is returned only after the transaction reports a verified commit.
                // SheetName is the final name after SafeSheetName's cleanup and any numeric
                // suffix.
                return new QuotaExcelExportResult
                {
                    Success = true,
                    Message = "已生成“" + sheetName + "”工作表。",
                    SheetName = sheetName
                };
            }
            catch (Exception ex)
            {
                // If the transaction never began, nothing was changed under it, so the original
                // exception propagates to ExportAsync unchanged.
                if (transaction == null) throw;
                // needsTracking decides whether the workbook may have changed. It is true once Add
                // returned a sheet. Before that, a sheet count different from the original count
                // also counts as a change, and if reading the count fails the code assumes a
                // change.
                var needsTracking = sheetMutationStarted;
                if (!needsTracking && operationStarted)
                {
                    try { needsTracking = !ReferenceEquals(sheets, null)
                        && sheets.Count != originalSheetCount; }
                    catch { needsTracking = true; }
                }
                // 仍未对宿主工作簿发生写入时保留原始错误，避免误报。
                if (!needsTracking)
                {
                    // No change was detected, so the transaction is abandoned and the original
                    // error is rethrown for ExportAsync to report.
                    transaction.Abort();
                    throw;
                }
                LogHelper.Error(operationName + "写入中断", ex);
                bool registered;
                // The partially written sheet is committed as an incomplete operation, so the user
                // can undo it instead of having a half-filled sheet left behind with no record.
                try { registered = transaction.CommitIncompleteVerified(workbook); }
                catch (Exception commitEx)
                {
                    LogHelper.Error(operationName + "未完成操作撤销登记异常", commitEx);
                    registered = false;
                }
                if (registered)
                {
                    // A generic sheet label is used when reading the created sheet's name fails.
                    // The name is only used in the message, to help the user find the sheet.
                    var sheetName = "本次新建的工作表";
                    try { if (createdSheet != null) sheetName = "工作表“" + createdSheet.Name + "”"; }
                    catch { /* 工作表可能已经由宿主清理；只影响人工查找名称 */ }
                    // The undo hint depends on the host. Under WPS the message points to a toolbar
                    // undo button; otherwise it suggests Ctrl+Z.
                    var undoHint = MiravikInfo.IsWps() ? "可用易造价工具栏的“撤销”按钮恢复。" : "可按 Ctrl+Z 恢复。";
                    return Failure("导出中断，" + sheetName + "包含部分结果，已登记撤销。" + undoHint + "原因：" + ex.Message);
                }
                // The last fallback: nothing could be registered, so the code tries to delete the
                // sheet. Both messages keep the original exception text as the reason.
                return Failure(TryRemoveUnregisteredSheet(app, workbook, sheets, createdSheet,
                    originalSheetCount, originalWorksheet, originalSelection, originalGridlines)
                    ? "导出中断且撤销未登记，已删除本次新建的工作表。原因：" + ex.Message
                    : "导出中断且撤销未登记，本次新建的工作表可能仍在。请检查并手动删除。原因：" + ex.Message);
            }
            finally
            {
                // Runs on every exit, including the early returns and rethrows, so the application
                // obtained from the resolver is always released together with its alert flag.
                ExcelApplicationResolver.ReleaseApplication(app, suppressedAlerts);
            }
        }

        /// <summary>
        /// Deletes the created sheet only when the workbook still looks exactly as the export left
        /// it. Afterwards it restores the user's sheet, selection and gridlines as far as they can
        /// be restored. It returns false whenever deletion is not attempted or cannot be confirmed.
        /// </summary>
        private static bool TryRemoveUnregisteredSheet(
            Application app,
            Workbook workbook,
            Sheets sheets,
            Worksheet createdSheet,
            int originalSheetCount,
            Worksheet originalWorksheet,
            Range originalSelection,
            bool? originalGridlines)
        {
            try
            {
                // Deletion requires exactly one more sheet than before, that sheet sitting at the
                // last index, and that sheet belonging to the same workbook (compared by name,
                // case-insensitively). For example, with 3 original sheets, the count must be 4
                // and createdSheet.Index must be 4. Anything else means the collection changed in
                // an unexpected way, and nothing is deleted.
                if (createdSheet == null || sheets == null
                    || sheets.Count != originalSheetCount + 1
                    || createdSheet.Index != originalSheetCount + 1
                    || !string.Equals((createdSheet.Parent as Workbook)?.Name,
                        workbook?.Name, StringComparison.OrdinalIgnoreCase))
                    return false;
                // Worksheet.Delete normally asks for confirmation, so alerts are turned off around
                // the call. The previous setting is restored in the finally block even if Delete
                // throws.
                var previousAlerts = app.DisplayAlerts;
                try
                {
                    app.DisplayAlerts = false;
                    createdSheet.Delete();
                }
                finally { app.DisplayAlerts = previousAlerts; }
                // The deletion counts as done only if the sheet count is back to the original
                // number. The view restore steps below cannot change the result.
                if (sheets.Count != originalSheetCount) return false;
                // Each restore step is wrapped separately, so a stale Range or a closed sheet does
                // not stop the steps that follow and does not turn a completed deletion into a
                // failure.
                try { if (originalWorksheet != null) originalWorksheet.Activate(); }
                catch { /* 原始工作表可能已由宿主关闭或隐藏；静默跳过 */ }
                try { if (originalSelection != null) originalSelection.Select(); }
                catch { /* 原始选区 Range 可能已经失效；不影响已恢复的数据结构 */ }
                try { if (originalGridlines.HasValue && app.ActiveWindow != null) app.ActiveWindow.DisplayGridlines = originalGridlines.Value; }
                catch { /* 视图状态恢复是体验保护，禁止覆盖原始失败 */ }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("撤销未登记后删除本次新建的定额工作表失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the single-item layout in this order: title, then scope, work content and method
        /// text, then the unit, the consumption table, the base price row, the direct-consumption
        /// and composition blocks, the resource compositions, the notes, and finally the chapter
        /// descriptions. Missing code or name fall back to placeholder text in the title and sheet
        /// name.
        /// </summary>
        private static Report BuildItemReport(JObject detail, JObject catalog)
        {
            var item = RequireItem(detail);
            var code = Text(item, "code") ?? "未编号";
            var name = Text(item, "name") ?? "未命名子目";
            // Six columns (B to G) match the widest single-item table, which has sequence, code,
            // name, unit, price and quantity. The sheet name is cleaned up and truncated later by
            // SafeSheetName.
            var report = BeginReport(Pair(code, name), "定额_" + code + "_" + name, 6);
            report.IsSingleItem = true;
            var unit = Text(item, "unitRaw");
            var basePrice = DecimalText(item, "basePrice");
            // sourceText is parsed only if it looks like a JSON object. Free text or invalid JSON
            // yields null, and every FirstSourceText lookup on it then returns null.
            var itemSource = ParseSourceObject(Text(item, "sourceText"));
            // When chapter descriptions exist, AppendChapterDescriptions prints them at the end.
            // The chapter-level work content and note fallbacks below are then skipped so the same
            // text does not appear twice.
            var hasChapterDescriptions = HasChapterDescriptions(detail);
            // The parsed item field wins. The source object is consulted only when that field is
            // null or blank, trying the listed keys in order and taking the first non-blank value.
            var scope = Text(item, "scopeText")
                ?? FirstSourceText(itemSource, "适用范围", "DE_FANWEI");
            if (scope != null)
                AddWrappedRows(
                    report,
                    RowKind.Body,
                    WithLabel(scope, "适用范围", "适用范围"));
            // Work content falls back from the item field to the source keys, and then to the
            // chapter's work content only when neither is present and no chapter descriptions will
            // be printed.
            var workContent = Text(item, "workContentText")
                ?? FirstSourceText(itemSource, "workContent", "DE_NEIRONG", "工作内容", "定额内容");
            if (workContent != null)
                AddWrappedRows(
                    report,
                    RowKind.Body,
                    WithLabel(workContent, "工作内容", "工作内容", "工程内容"));
            else if (!hasChapterDescriptions)
            {
                var chapterWorkContent = Text(detail, "chapterWorkContentText");
                if (chapterWorkContent != null)
                    AddWrappedRows(report, RowKind.Body, chapterWorkContent);
            }
            var method = Text(item, "methodText")
                ?? FirstSourceText(itemSource, "施工方法");
            if (method != null)
                AddWrappedRows(
                    report,
                    RowKind.Body,
                    WithLabel(method, "施工方法", "施工方法"));
            // The unit text goes into the sixth cell (column G). StyleReport merges F:G for Unit
            // rows and right-aligns them.
            if (unit != null)
                report.Add(RowKind.Unit, null, null, null, null, "定额单位：" + unit);

            // itemComponents lists the sub-items this item is composed of. An absent array becomes
            // empty, so the composition section below is skipped.
            var composition = detail["itemComponents"] as JArray ?? new JArray();
            // The resources array is preferred and consumptions is the fallback. A non-empty
            // result means the item has consumption of its own besides its components.
            var hasSelfResources = detail["resources"] as JArray ?? detail["consumptions"] as JArray;
            var hasSelfConsumption = hasSelfResources != null && hasSelfResources.Count > 0;
            report.Add(RowKind.Section, "工料机消耗量");
            report.Add(
                RowKind.Header,
                "序号", "工料机编号", "工料机名称", "单位", "材料价格", "消耗量");
            // Records the sheet row of the first consumption data row. The header has just been
            // added, so FirstRow + Rows.Count is the row the next Add will occupy.
            report.ConsumptionFirstRow = FirstRow + report.Rows.Count;
            var resourceIndex = 0;
            foreach (var row in ResourceRows(detail))
            {
                resourceIndex++;
                report.Add(
                    RowKind.Data,
                    resourceIndex.ToString(CultureInfo.InvariantCulture),
                    Text(row, "resourceCode"),
                    Text(row, "resourceName"),
                    Text(row, "unitRaw"),
                    DecimalText(row, "price"),
                    QuantityText(row, "quantity"));
            }

            // The base price row reuses the data columns: the label goes in the name column (D)
            // and the value in the quantity column (G). It is added only when DecimalText returns
            // a non-zero number.
            if (basePrice != null)
                report.Add(
                    RowKind.Data,
                    null, null, "基价", "元", null, basePrice);
            // If the last row added is a data row, the consumption range ends there. Otherwise
            // there were no resource rows and no base price, and the end is set to
            // ConsumptionFirstRow - 1, giving an empty range. For example, a header on row 9 gives
            // a first row of 10 and a last row of 9.
            report.ConsumptionLastRow = report.Rows[report.Rows.Count - 1].Kind == RowKind.Data
                ? FirstRow + report.Rows.Count - 1
                : report.ConsumptionFirstRow - 1;

            // Composite items get an optional direct-consumption table, then one sub-block per
            // component showing its factor and its raw and converted quantities.
            if (composition.Count > 0)
            {
                if (hasSelfConsumption)
                {
                    // The direct-consumption table is added only when the item has consumption of
                    // its own and composedResources is non-empty. The rows it lists come from
                    // resources or consumptions, sorted like the main table.
                    var directRows = detail["composedResources"] as JArray;
                    if (directRows != null && directRows.Count > 0)
                    {
                        report.Add(RowKind.Section, "子目直接消耗");
                        report.Add(
                            RowKind.Header,
                            "序号", "工料机编号", "工料机名称", "单位", "材料价格", "消耗量");
                        var directIndex = 0;
                        foreach (var row in SortResourceRows(
                            detail["resources"] as JArray ?? detail["consumptions"] as JArray))
                            report.Add(
                                RowKind.Data,
                                (++directIndex).ToString(CultureInfo.InvariantCulture),
                                Text(row, "resourceCode"),
                                Text(row, "resourceName"),
                                Text(row, "unitRaw"),
                                DecimalText(row, "price"),
                                QuantityText(row, "quantity"));
                    }
                }

                report.Add(RowKind.Section, "定额组成");
                foreach (var link in composition.OfType<JObject>())
                {
                    var linkName = Pair(Text(link, "code"), Text(link, "name")) ?? "未命名子目";
                    var factor = QuantityText(link, "factor") ?? "—";
                    report.Add(RowKind.Section, linkName + "\u3000× " + factor);
                    var linkWorkContent = Text(link, "workContentText");
                    if (linkWorkContent != null)
                        AddWrappedRows(
                            report,
                            RowKind.Body,
                            WithLabel(linkWorkContent, "工作内容", "工作内容", "工程内容"));
                    // A component without consumptions keeps its title and work content but gets
                    // no table header, so no empty table appears.
                    var linkResources = link["consumptions"] as JArray
                        ?? new JArray();
                    if (linkResources.Count == 0)
                        continue;
                    report.Add(
                        RowKind.Header,
                        "序号", "工料机编号", "工料机名称", "单位", "原始量", "折算量");
                    var consumptionIndex = 0;
                    foreach (var row in SortResourceRows(linkResources))
                        report.Add(
                            RowKind.Data,
                            (++consumptionIndex).ToString(CultureInfo.InvariantCulture),
                            Text(row, "resourceCode"),
                            Text(row, "resourceName"),
                            Text(row, "unitRaw"),
                            QuantityText(row, "quantity"),
                            QuantityText(row, "effectiveQuantity"));
                }
            }
            // Resource compositions come after the consumption blocks. Passing a null title gives
            // the section header without an item suffix.
            AppendResourceCompositions(report, detail, null);
            // Notes collect the item's known note fields, the noteText (possibly again), and the
            // chapter note unless chapter descriptions will be printed. NoteBody then strips a
            // leading note label, drops blanks, and removes exact duplicates while keeping the
            // first occurrence.
            var notes = ItemNotes(item, itemSource);
            var note = Text(item, "noteText");
            if (note != null) notes.Add(note);
            var chapterNote = hasChapterDescriptions ? null : Text(detail, "chapterNoteText");
            if (chapterNote != null)
                notes.Add(chapterNote);
            notes = notes.Select(NoteBody)
                         .Where(x => x != null)
                         .Distinct(StringComparer.Ordinal)
                         .ToList();
            if (notes.Count > 0)
            {
                // The note label row is added only when at least one note survives the filtering,
                // so there is never an empty heading.
                report.Add(RowKind.NoteLabel, "注");
                foreach (string text in notes)
                    AddWrappedRows(report, RowKind.Body, text);
            }
            // Chapter descriptions are always appended last. They are deduplicated against the
            // same chapter by signature inside AppendChapterDescriptions.
            AppendChapterDescriptions(report, new[] { detail });
            return report;
        }

        /// <summary>
        /// Builds comparison blocks of up to CompareBlockSize items each. Each block has
        /// descriptions, then code, name and unit label rows, a merged consumption table, an
        /// optional direct-consumption table, and the composition summaries. Per-item resource
        /// compositions, notes and chapter descriptions follow after all the blocks.
        /// </summary>
        private static Report BuildComparisonReport(
            IReadOnlyList<JObject> details,
            JObject catalog,
            Guid selectedItemId)
        {
            // The validations throw, and ExportAsync turns the exception into a failure message
            // before Excel is touched. Every item needs an itemId (checked by RequireItem), and
            // all items must share the first item's releaseId and groupId, compared
            // case-insensitively.
            if (details == null || details.Count == 0)
                throw new InvalidOperationException("同项目对照没有可输出的子目。");
            var items = details.Select(RequireItem).ToList();
            var releaseId = Text(items[0], "releaseId");
            var groupId = Text(items[0], "groupId");
            if (string.IsNullOrWhiteSpace(releaseId) || string.IsNullOrWhiteSpace(groupId))
                throw new InvalidOperationException("定额子目缺少发布版本或项目标识，无法生成同项目对照。");
            if (items.Any(x => !string.Equals(Text(x, "releaseId"), releaseId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Text(x, "groupId"), groupId, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("同项目对照只能包含同一发布版本、同一项目的子目。");
            // Duplicate itemIds, compared case-insensitively, are rejected. This keeps each
            // quantity column tied to one distinct item.
            if (items.Select(x => Text(x, "itemId")).Distinct(StringComparer.OrdinalIgnoreCase).Count() != items.Count)
                throw new InvalidOperationException("同项目对照中含重复子目。");
            // The selected id must parse as a Guid and equal one item's itemId. Otherwise the
            // selected-cell step would have nothing to select.
            if (!items.Any(x => Guid.TryParse(Text(x, "itemId"), out var id) && id == selectedItemId))
                throw new InvalidOperationException("当前选中的子目不在批量导出范围内。");

            // The column count is 4 label columns plus the widest block. For example, 6 items give
            // min(4, 6) = 4 and 8 columns (B to I), while 2 items give 6 columns (B to G).
            var group = details[0]["group"] as JObject;
            var maxDataColumns = Math.Min(CompareBlockSize, details.Count);
            var report = BeginReport(
                Pair(Text(group, "code"), Text(group, "name")) ?? "定额批量导出",
                "定额_" + (Text(group, "code") ?? "项目") + "_" + (Text(group, "name") ?? "批量"),
                4 + maxDataColumns);
            // The group's work content is printed once at the top only when no detail has chapter
            // descriptions and every detail has the same chapterWorkContentText. If all of them
            // are null, there is one distinct value, the text is null, and nothing is printed.
            var commonGroupContent = details.Any(HasChapterDescriptions) ? null : details
                .Select(x => Text(x, "chapterWorkContentText"))
                .Distinct(StringComparer.Ordinal)
                .Count() == 1
                ? Text(details[0], "chapterWorkContentText")
                : null;
            if (commonGroupContent != null)
                AddWrappedRows(report, RowKind.Body, commonGroupContent);

            // Items are processed in blocks of four. For example, 6 items give offsets 0 and 4
            // with block sizes 4 and 2, so the second block fills only the first two quantity
            // columns (F and G).
            for (var offset = 0; offset < details.Count; offset += CompareBlockSize)
            {
                var blockSize = Math.Min(CompareBlockSize, details.Count - offset);
                var scopes = new List<Tuple<string, string>>();
                var workContents = new List<Tuple<string, string>>();
                var methods = new List<Tuple<string, string>>();
                for (var index = 0; index < blockSize; index++)
                {
                    var item = items[offset + index];
                    var source = ParseSourceObject(Text(item, "sourceText"));
                    // The code is used as the prefix in the description text. An item without a
                    // code is named by its 1-based position in the whole list, not in the block.
                    var code = Text(item, "code") ?? "第" + (offset + index + 1) + "项";
                    var scope = Text(item, "scopeText")
                        ?? FirstSourceText(source, "适用范围", "DE_FANWEI");
                    if (scope != null)
                        scopes.Add(Tuple.Create(
                            code,
                            WithLabel(scope, "适用范围", "适用范围")));
                    var workContent = Text(item, "workContentText")
                        ?? FirstSourceText(source, "workContent", "DE_NEIRONG", "工作内容", "定额内容");
                    if (workContent != null)
                        workContents.Add(Tuple.Create(
                            code,
                            WithLabel(workContent, "工作内容", "工作内容", "工程内容")));
                    else if (!HasChapterDescriptions(details[offset + index]) && commonGroupContent == null)
                    {
                        // A per-item chapter fallback is used only when that detail has no chapter
                        // descriptions and no shared group content was already printed at the top.
                        var chapterWorkContent = Text(details[offset + index], "chapterWorkContentText");
                        if (chapterWorkContent != null)
                            workContents.Add(Tuple.Create(code, chapterWorkContent));
                    }
                    var method = Text(item, "methodText")
                        ?? FirstSourceText(source, "施工方法");
                    if (method != null)
                        methods.Add(Tuple.Create(
                            code,
                            WithLabel(method, "施工方法", "施工方法")));
                }
                // Scope, work content and method are printed as separate groups, in that order.
                // Within each group, items with identical text are merged under one prefix by
                // AddComparisonDescriptions.
                AddComparisonDescriptions(report, scopes);
                AddComparisonDescriptions(report, workContents);
                AddComparisonDescriptions(report, methods);

                // The block range is appended to the section title only when there is more than
                // one block, for example "（子目 5—6）" for the second block of six items.
                report.Add(
                    RowKind.Section,
                    "工料机消耗量" + (details.Count > CompareBlockSize ? "（子目 " + (offset + 1) + "—" + (offset + blockSize) + "）" : String.Empty));
                // The label text sits in the first cell, and the item values start at index
                // CompareBlockSize (column F). StyleReport merges B:E on these rows so the label
                // spans the four label columns.
                var codeRow = new string[report.ColumnCount];
                var nameRow = new string[report.ColumnCount];
                var unitRow = new string[report.ColumnCount];
                codeRow[0] = "定额编号";
                nameRow[0] = "定额名称";
                unitRow[0] = "定额单位";
                // This is captured before the code row is added, so it is the sheet row the code
                // row will occupy.
                var compareCodeRow = FirstRow + report.Rows.Count;
                for (var index = 0; index < blockSize; index++)
                {
                    var item = items[offset + index];
                    codeRow[CompareBlockSize + index] = Text(item, "code") ?? "未编号";
                    nameRow[CompareBlockSize + index] = Text(item, "name") ?? "未命名子目";
                    unitRow[CompareBlockSize + index] = Text(item, "unitRaw");
                    // The selected item's code cell is recorded as an A1 address. For example, at
                    // block index 1 with compareCodeRow 7, the column is ColumnName(2 + 4 + 1) = G
                    // and the address is G7.
                    if (Guid.TryParse(Text(item, "itemId"), out var id) && id == selectedItemId)
                        report.SelectedCell = ColumnName(FirstColumn + CompareBlockSize + index)
                            + (compareCodeRow).ToString(CultureInfo.InvariantCulture);
                }
                report.Add(RowKind.CompareCode, codeRow);
                report.Add(RowKind.CompareName, nameRow);
                report.Add(RowKind.CompareUnit, unitRow);
                var header = new string[report.ColumnCount];
                header[0] = "工料机编号";
                header[1] = "工料机名称";
                header[2] = "单位";
                header[3] = "材料价格";
                for (var index = 0; index < blockSize; index++)
                    header[CompareBlockSize + index] = "消耗量";
                report.Add(RowKind.Header, header);

                // This is the sheet row of the first data row of this block's merged table,
                // recorded after the header row was added.
                var compareHeaderRow = FirstRow + report.Rows.Count;
                // union merges the resource rows of all items in the block under one identity
                // each, so one sheet row shows every item's quantity for the same resource. order
                // keeps the first-seen insertion sequence before sorting.
                var union = new Dictionary<string, ComparisonRow>(StringComparer.Ordinal);
                var order = new List<string>();
                for (var index = 0; index < blockSize; index++)
                {
                    // A repeated resource within one item gets an occurrence suffix. For example,
                    // resource X listed twice gives identities X#0 and X#1. A second item with a
                    // single X fills only the X#0 row, so repeated lines are paired by occurrence
                    // instead of being added together.
                    var seenResourceCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                    foreach (var row in ResourceRows(details[offset + index]))
                    {
                        var baseIdentity = ResourceIdentity(row);
                        int seen;
                        seenResourceCounts.TryGetValue(baseIdentity, out seen);
                        seenResourceCounts[baseIdentity] = seen + 1;
                        var identity = baseIdentity + "#" + seen.ToString(CultureInfo.InvariantCulture);
                        ComparisonRow comparison;
                        if (!union.TryGetValue(identity, out comparison))
                        {
                            // The first item that brings an identity supplies the resource code,
                            // name and unit. Quantities has one slot per item in the block, and
                            // slots for items without this resource stay null.
                            comparison = new ComparisonRow { Resource = row, Quantities = new string[blockSize] };
                            union.Add(identity, comparison);
                            order.Add(identity);
                        }
                        // Only the first non-zero price seen for the identity is kept. DecimalText
                        // returns null for zero or unparsable values, so a later item can still
                        // supply a price.
                        if (comparison.Price == null) comparison.Price = DecimalText(row, "price");
                        comparison.Quantities[index] = QuantityText(row, "quantity");
                    }
                }
                // Rows are ordered by resource code with the natural comparer. Rows with equal
                // codes keep their first-seen order, because OrderBy is stable.
                foreach (var identity in order
                    .OrderBy(x => Text(union[x].Resource, "resourceCode"),
                             CodeComparer))
                {
                    var row = union[identity];
                    var values = new string[report.ColumnCount];
                    values[0] = Text(row.Resource, "resourceCode");
                    values[1] = Text(row.Resource, "resourceName");
                    values[2] = Text(row.Resource, "unitRaw");
                    values[3] = row.Price;
                    // The quantities are copied into the columns starting at CompareBlockSize
                    // (column F onward). The copy length is the block size, so a partial block
                    // leaves the trailing columns empty.
                    Array.Copy(row.Quantities, 0, values, CompareBlockSize, row.Quantities.Length);
                    report.Add(RowKind.Data, values);
                }
                // The base price row puts its labels in the name and unit columns and one price
                // per item in the quantity columns. It is added only when at least one item has a
                // non-zero base price.
                var compareBasePrices = new string[report.ColumnCount];
                compareBasePrices[1] = "基价";
                compareBasePrices[2] = "元";
                for (var index = 0; index < blockSize; index++)
                    compareBasePrices[CompareBlockSize + index] = DecimalText(items[offset + index], "basePrice");
                if (compareBasePrices.Skip(CompareBlockSize).Any(x => x != null))
                    report.Add(RowKind.Data, compareBasePrices);
                // The range is recorded only if at least one data row followed the header.
                // StyleReport uses it to center the code and unit columns and right-align the
                // numbers.
                if (FirstRow + report.Rows.Count > compareHeaderRow)
                    report.ConsumptionRanges.Add(Tuple.Create(
                        compareHeaderRow,
                        FirstRow + report.Rows.Count - 1));

                // 直接消耗仍然按来源契约分离，批量表把多个子目放到同一块里纵向对照。
                if (Enumerable.Range(0, blockSize).Any(index =>
                    (details[offset + index]["composedResources"] as JArray)?.Count > 0
                    && (details[offset + index]["resources"] as JArray)?.Count > 0))
                {
                    // This section appears when any item in the block has both composedResources
                    // and resources. The header array is shared with the main table. Only items
                    // with composedResources contribute rows, and the others leave their columns
                    // blank.
                    report.Add(RowKind.Section, "子目直接消耗");
                    report.Add(RowKind.Header, header);
                    var directHeaderRow = FirstRow + report.Rows.Count;
                    var directUnion = new Dictionary<string, ComparisonRow>(StringComparer.Ordinal);
                    var directOrder = new List<string>();
                    for (var index = 0; index < blockSize; index++)
                    {
                        var detail = details[offset + index];
                        // Items without composedResources are skipped here but keep their index.
                        // Their column in the direct table therefore stays empty instead of
                        // shifting the other items' columns.
                        if (((detail["composedResources"] as JArray)?.Count ?? 0) == 0) continue;
                        var seenDirectCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                        // The same occurrence-suffix identity and first-price rule as in the main
                        // table apply here, but only the resources array is read, not the display
                        // or consumption fallbacks.
                        foreach (var row in SortResourceRows(
                            detail["resources"] as JArray))
                        {
                            var baseIdentity = ResourceIdentity(row);
                            int seen;
                            seenDirectCounts.TryGetValue(baseIdentity, out seen);
                            seenDirectCounts[baseIdentity] = seen + 1;
                            var identity = baseIdentity + "#" + seen.ToString(CultureInfo.InvariantCulture);
                            ComparisonRow comparison;
                            if (!directUnion.TryGetValue(identity, out comparison))
                            {
                                comparison = new ComparisonRow
                                {
                                    Resource = row,
                                    Quantities = new string[blockSize]
                                };
                                directUnion.Add(identity, comparison);
                                directOrder.Add(identity);
                            }
                            if (comparison.Price == null) comparison.Price = DecimalText(row, "price");
                            comparison.Quantities[index] = QuantityText(row, "quantity");
                        }
                    }
                    foreach (var identity in directOrder
                        .OrderBy(x => Text(directUnion[x].Resource, "resourceCode"),
                                 CodeComparer))
                    {
                        var row = directUnion[identity];
                        var values = new string[report.ColumnCount];
                        values[0] = Text(row.Resource, "resourceCode");
                        values[1] = Text(row.Resource, "resourceName");
                        values[2] = Text(row.Resource, "unitRaw");
                        values[3] = row.Price;
                        Array.Copy(row.Quantities, 0, values, CompareBlockSize, row.Quantities.Length);
                        report.Add(RowKind.Data, values);
                    }
                    if (FirstRow + report.Rows.Count > directHeaderRow)
                        report.ConsumptionRanges.Add(Tuple.Create(
                            directHeaderRow,
                            FirstRow + report.Rows.Count - 1));
                }

                // Composite items get a one-line summary of their components. For example,
                // components A at factor 2 and B at 0.5 give "组成：A × 2、B × 0.5". Identical
                // summaries from several items are merged by AddComparisonDescriptions.
                var descriptions = new List<Tuple<string, string>>();
                for (var index = 0; index < blockSize; index++)
                {
                    var links = details[offset + index]["itemComponents"] as JArray;
                    if (links == null || links.Count == 0) continue;
                    var code = Text(items[offset + index], "code") ?? "第" + (offset + index + 1) + "项";
                    var desc = string.Join("、", links.OfType<JObject>()
                        .Select(link =>
                            (Text(link, "code") ?? "未编号") + " × "
                            + (QuantityText(link, "factor") ?? "—")));
                    descriptions.Add(Tuple.Create(code, "组成：" + desc));
                }
                AddComparisonDescriptions(report, descriptions);
            }
            // Resource compositions are appended per item after all the blocks, each under a
            // section title carrying that item's code and name.
            for (var index = 0; index < details.Count; index++)
                AppendResourceCompositions(report, details[index], Pair(Text(items[index], "code"), Text(items[index], "name")));

            // Each note is prefixed with the item's code (or its position) and an ideographic
            // space, so notes stay attributable after all items are merged into one list.
            var notes = new List<string>();
            for (var index = 0; index < items.Count; index++)
            {
                var item = items[index];
                foreach (var note in ItemNotes(item, ParseSourceObject(Text(item, "sourceText"))))
                    notes.Add((Text(item, "code") ?? "第" + (index + 1) + "项") + "\u3000" + NoteBody(note));
                var itemNote = Text(item, "noteText");
                if (itemNote != null)
                    notes.Add((Text(item, "code") ?? "第" + (index + 1) + "项") + "\u3000" + NoteBody(itemNote));
            }
            // Chapter notes are added without a prefix, once per distinct text, and only from
            // details that have no chapter descriptions.
            foreach (var note in details.Where(x => !HasChapterDescriptions(x))
                .Select(x => Text(x, "chapterNoteText"))
                .Where(x => x != null)
                .Distinct(StringComparer.Ordinal)
                .ToList())
                notes.Add(NoteBody(note));
            // Exact duplicates are removed at the end. This covers an item whose noteText was
            // already added through ItemNotes and now appears twice with the same prefix.
            notes = notes.Distinct(StringComparer.Ordinal).ToList();
            if (notes.Count > 0)
            {
                report.Add(RowKind.NoteLabel, "注");
                foreach (var note in notes)
                    AddWrappedRows(report, RowKind.Body, note);
            }
            AppendChapterDescriptions(report, details);
            return report;
        }

        /// <summary>
        /// Returns the chapter texts in order: descriptionText first, then notesText (or notes)
        /// unless it repeats the first. Source-object fields are added only for a kind the contract
        /// fields left empty. Each source text is skipped when it matches an existing text or one
        /// of its blank-line-separated paragraphs.
        /// </summary>
        private static List<string> ChapterDescriptionTexts(JObject chapter)
        {
            // 优先使用专门的章节契约；缺失时再从定额原文中安全提取同性质说明，
            // 避免把协议包装字段或无关短句当成可输出附注。
            var orderedTexts = new List<string>();
            var described = Text(chapter, "descriptionText");
            var notes = Text(chapter, "notesText") ?? Text(chapter, "notes");
            if (!string.IsNullOrWhiteSpace(described)) orderedTexts.Add(described);
            if (!string.IsNullOrWhiteSpace(notes) && !orderedTexts.Contains(notes, StringComparer.Ordinal)) orderedTexts.Add(notes);
            var source = ParseSourceObject(Text(chapter, "sourceText"));
            if (source != null)
            {
                // 该列表是当前可追溯的说明字段白名单：只接受已经被捕获的同性质附注，
                // 不扫描来源对象中任意自由文本或价格/时间等包装字段。
                var descriptionKeys = new HashSet<string>(new[] { "description", "章节说明", "REAMRK" }, StringComparer.Ordinal);
                var noteKeys = new HashSet<string>(new[] { "附注", "注", "备注", "REMARK", "notes", "Notes" }, StringComparer.Ordinal);
                foreach (var property in source.Properties())
                {
                    var isDescription = descriptionKeys.Contains(property.Name);
                    var isNote = noteKeys.Contains(property.Name);
                    // A property is read only if its key is whitelisted, and only when the
                    // contract field of the same kind is blank. If descriptionText is present, the
                    // source description keys are ignored, while source note keys can still add a
                    // note.
                    if (!isDescription && !isNote || isDescription && !string.IsNullOrWhiteSpace(described)
                        || isNote && !string.IsNullOrWhiteSpace(notes)) continue;
                    var text = SourcePlainText(Text(source, property.Name));
                    // The paragraph check splits existing texts on a blank line. For example, an
                    // existing "A\n\nB" already covers a source text "B", which is then not added
                    // again.
                    if (!string.IsNullOrWhiteSpace(text) && !orderedTexts.Any(existing =>
                        string.Equals(existing, text, StringComparison.Ordinal)
                        || existing.Split(new[] { "\n\n" }, StringSplitOptions.None)
                            .Contains(text, StringComparer.Ordinal)))
                        orderedTexts.Add(text);
                }
            }
            return orderedTexts;
        }

        /// <summary>
        /// Turns HTML-ish source text into plain lines. A br tag or a closing p, div, li or tr tag
        /// becomes a newline, other tags are removed, entities are decoded, and non-breaking spaces
        /// become spaces. Runs of spaces and tabs collapse, spaces around newlines are trimmed, and
        /// three or more newlines become two. For example,
        /// "&lt;p&gt;A&amp;amp;B&lt;/p&gt;&lt;p&gt;C&lt;/p&gt;" becomes "A&amp;B\nC". Blank input
        /// returns null.
        /// </summary>
        private static string SourcePlainText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // 来源文本可能带 UI 需要的 Markdown/HTML。导出是给人读的表格，只保留可读文本。
            var withLineBreaks = Regex.Replace(value, @"(?i)<\s*br\b[^>]*>|</\s*(?:p|div|li|tr)\s*>", "\n");
            var plain = Regex.Replace(withLineBreaks, @"<[^>]*>", string.Empty);
            plain = WebUtility.HtmlDecode(plain).Replace('\u00a0', ' ')
                .Replace("\r\n", "\n").Replace('\r', '\n');
            plain = Regex.Replace(plain, @"[\t ]+", " ");
            plain = Regex.Replace(plain, @" *\n *", "\n");
            return Regex.Replace(plain, @"\n{3,}", "\n\n").Trim();
        }

        /// <summary>
        /// True when any chapter in chapterNotes yields at least one text. One empty chapter does
        /// not hide another chapter's descriptions, and a null detail or a missing array counts as
        /// false.
        /// </summary>
        private static bool HasChapterDescriptions(JObject detail)
        {
            // 所有有资格的后代共用相同契约；单个空章节不能压制另一个明确的章节说明来源。
            return (detail?["chapterNotes"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Any(chapter => ChapterDescriptionTexts(chapter).Count > 0);
        }

        /// <summary>
        /// Appends a single chapter-description section header before the first non-empty chapter,
        /// then each chapter's title and wrapped texts. seen spans all details, so a chapter shared
        /// by several comparison items is printed once.
        /// </summary>
        private static void AppendChapterDescriptions(Report report, IEnumerable<JObject> details)
        {
            var added = false;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var detail in details)
            {
                foreach (var chapter in (detail?["chapterNotes"] as JArray ?? new JArray())
                    .OfType<JObject>())
                {
                    var texts = ChapterDescriptionTexts(chapter);
                    if (texts.Count == 0) continue;
                    // The signature joins the chapter id, or else code and name, or else an empty
                    // string, with every text, using control-character separators. Two entries for
                    // the same chapter with different texts therefore both print.
                    var signature = (Text(chapter, "chapterId")
                        ?? Pair(Text(chapter, "code"), Text(chapter, "name")) ?? String.Empty)
                        + "\u001F" + String.Join("\u001E", texts);
                    if (!seen.Add(signature)) continue;
                    if (!added)
                    {
                        report.Add(RowKind.Section, "章节说明");
                        added = true;
                    }
                    var title = Pair(Text(chapter, "code"), Text(chapter, "name"));
                    if (!string.IsNullOrWhiteSpace(title)) report.Add(RowKind.Section, title);
                    foreach (var text in texts) AddWrappedRows(report, RowKind.Body, text);
                }
            }
        }

        /// <summary>
        /// Every report starts with its title in the first row. That row maps to sheet row 2 and is
        /// merged and styled as the banner by StyleReport.
        /// </summary>
        private static Report BeginReport(string title, string sheetName, int columnCount)
        {
            var report = new Report { SheetName = sheetName, ColumnCount = columnCount };
            report.Add(RowKind.Title, title);
            return report;
        }

        /// <summary>
        /// Groups the per-item descriptions by identical text, keeping the order in which each text
        /// first appears. If the block has only one distinct text, it is printed bare. Otherwise
        /// each text is prefixed with the codes sharing it, joined by the enumeration comma, for
        /// example "A、B  text".
        /// </summary>
        private static void AddComparisonDescriptions(
            Report report,
            IList<Tuple<string, string>> descriptions)
        {
            var grouped = descriptions
                .Where(x => !string.IsNullOrWhiteSpace(x.Item2))
                .GroupBy(x => x.Item2, StringComparer.Ordinal)
                .ToList();
            foreach (var group in grouped)
            {
                // 同块公共说明两次导出应保持输入顺序，而不是按详情页生成的键枚举顺序。
                var prefix = grouped.Count == 1
                    ? group.Key
                    : Pair(string.Join("、", group.Select(x => x.Item1).Distinct(StringComparer.Ordinal)), group.Key);
                AddWrappedRows(report, RowKind.Body, prefix);
            }
        }

        /// <summary>
        /// Returns the first value that is not blank among the keys, in the order given, or null
        /// when the source is null or no key has a value.
        /// </summary>
        private static string FirstSourceText(JObject original, params string[] keys)
        {
            if (original == null) return null;
            foreach (var key in keys)
            {
                var value = Text(original, key);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return null;
        }

        /// <summary>
        /// Adds a label prefix unless the text already starts with one of the accepted labels
        /// followed by a full-width or ASCII colon. For example, "X" becomes "label：X", and text
        /// already starting with an accepted label is returned trimmed and unchanged. Blank input
        /// returns null.
        /// </summary>
        private static string WithLabel(string value, string label, params string[] existingLabels)
        {
            var text = value?.Trim();
            if (string.IsNullOrWhiteSpace(text)) return null;
            foreach (var existing in existingLabels)
                if (text.StartsWith(existing + "：", StringComparison.Ordinal)
                    || text.StartsWith(existing + ":", StringComparison.Ordinal))
                    return text;
            return label + "：" + text;
        }

        /// <summary>
        /// Strips a leading note label followed by a full-width or ASCII colon (two characters) and
        /// the whitespace after it. Other text is only trimmed, and blank text returns null.
        /// </summary>
        private static string NoteBody(string value)
        {
            var text = value?.Trim();
            if (string.IsNullOrWhiteSpace(text)) return null;
            return text.StartsWith("注：", StringComparison.Ordinal)
                || text.StartsWith("注:", StringComparison.Ordinal)
                ? text.Substring(2).TrimStart()
                : text;
        }

        private static void AddSourceNote(
            List<string> notes,
            JObject original,
            string label,
            string key)
        {
            if (original == null) return;
            var value = Text(original, key);
            if (!string.IsNullOrWhiteSpace(value))
                notes.Add(value.StartsWith(label + "：", StringComparison.Ordinal)
                    ? value
                    : label + "：" + value);
        }

        /// <summary>
        /// When the item has noteText, that is the only base note. Otherwise every whitelisted note
        /// key in the source object is converted to plain text and added. In both cases the item's
        /// notes field is appended unless IsConversionNote treats it as a placeholder, and exact
        /// duplicates are removed.
        /// </summary>
        private static List<string> ItemNotes(JObject item, JObject original)
        {
            var notes = new List<string>();
            var itemNote = Text(item, "noteText");
            if (!string.IsNullOrWhiteSpace(itemNote)) notes.Add(itemNote);
            else if (original != null)
            {
                // 未缓存解析结果时，退回来源原始字段。不同类型的来源对象共享这些
                // 注释字段；遍历属性可以保留定额本位“8000元以上机械安拆增加2.5工日”
                // 这类说明，同时只读取已知说明键，避免把任意自由文本当成规则。
                var noteKeys = new HashSet<string>(new[] { "附注", "注", "备注", "REMARK", "description", "notes", "Notes" }, StringComparer.Ordinal);
                foreach (var property in original.Properties())
                {
                    if (!noteKeys.Contains(property.Name)) continue;
                    var value = SourcePlainText(Text(original, property.Name));
                    if (!string.IsNullOrWhiteSpace(value)) notes.Add(value);
                }
            }
            // Unit_XS 取 0、空等同样来自定额算法矩阵：一个没有可见注释的 0 不能制造“注”；
            // 但 1 或其他值在前端 NoteText 本来就为空时必须可追溯输出。
            var conversion = Text(item, "notes");
            // IsConversionNote returns true for blank values and the two fixed placeholder texts,
            // so only other values of notes are added.
            if (!IsConversionNote(conversion)) notes.Add(conversion);
            return notes.Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Placeholder detection uses exact ordinal matches against two fixed sentences plus blank
        /// values. Any change to the wording of those sentences upstream would let them through as
        /// notes.
        /// </summary>
        private static bool IsConversionNote(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                || value == "来源保存基价；配合比、计价参与关系未核验。"
                || value == "来源 Unit_XS 原值保存在 SourceRecord；0/空按未定义处理，换算系数留空。来源价非现价。";
        }

        /// <summary>
        /// Splits long text into rows of 900 characters each, after normalizing line endings and
        /// trimming. For example, 2000 characters give rows of 900, 900 and 200. A split can fall
        /// in the middle of a word or line, and blank text adds no rows.
        /// </summary>
        private static void AddWrappedRows(Report report, RowKind kind, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var text = value.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            const int chunkLength = 900;
            for (var offset = 0; offset < text.Length; offset += chunkLength)
            {
                var length = Math.Min(chunkLength, text.Length - offset);
                report.Add(kind, text.Substring(offset, length));
            }
        }

        /// <summary>
        /// Returns null unless the text starts with a brace or bracket. Parse failures reported as
        /// JsonException also give null, so free-text sources never raise an error here.
        /// </summary>
        private static JObject ParseSourceObject(string source)
        {
            if (!LooksLikeJson(source)) return null;
            try { return JObject.Parse(source); } catch (JsonException) { return null; }
        }

        private static bool LooksLikeJson(string source)
        {
            if (string.IsNullOrWhiteSpace(source)) return false;
            var text = source.TrimStart();
            // 附注可以是自由文本；只有明确像 JSON 的来源才交给反序列化器，
            // 这样正文中的书名号、括号等承插短文本不会触发异常判断。
            return text.StartsWith("{", StringComparison.Ordinal)
                || text.StartsWith("[", StringComparison.Ordinal);
        }

        /// <summary>
        /// The itemId check is the one hard requirement on a detail. Both builders and
        /// AppendResourceCompositions rely on it, and a missing id aborts the export with a message
        /// before Excel is touched.
        /// </summary>
        private static JObject RequireItem(JObject detail)
        {
            var item = detail?["item"] as JObject;
            if (item == null || string.IsNullOrWhiteSpace(Text(item, "itemId")))
                throw new InvalidOperationException("定额详情缺少有效的子目标识，已停止输出。");
            return item;
        }

        /// <summary>
        /// The identity is resourceId when present. Otherwise it is the joined code, name, type,
        /// unit and source key. If all of those are empty, a "missing:" key is built from
        /// consumptionId or a fresh GUID, which never matches anything and so keeps such rows
        /// separate.
        /// </summary>
        private static string ResourceIdentity(JObject row)
        {
            // “同一工料机”必须沿用后端已验证的标识层级；只有历史行确实没有标识时，
            // 才退化为携带用途和价格来源的来源键合并显示文本重复行。
            var id = Text(row, "resourceId");
            if (!string.IsNullOrWhiteSpace(id)) return "id:" + id;
            var source = string.Join("\u001F", new[]
            {
                Text(row, "resourceCode"),
                Text(row, "resourceName"),
                Text(row, "resourceType"),
                Text(row, "unitRaw"),
                Text(row, "sourceKey")
            }.Select(x => x ?? String.Empty));
            if (!string.IsNullOrWhiteSpace(source.Replace("\u001F", String.Empty)))
                return "source:" + source;
            return "missing:" + (Text(row, "consumptionId") ?? Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// One merged comparison line: Resource supplies the display columns, Price holds the first
        /// non-zero price found, and Quantities holds one slot per item in the block.
        /// </summary>
        private sealed class ComparisonRow
        {
            public JObject Resource;
            public string Price;
            public string[] Quantities;
        }

        /// <summary>
        /// Groups resourceCompositions by owner item and parent resource. Each group becomes a
        /// section with its own header and data rows, and the data rows are recorded in
        /// ResourceCompositionRanges for styling. Does nothing when the array is missing or empty.
        /// </summary>
        private static void AppendResourceCompositions(
            Report report,
            JObject detail,
            string quotaTitle)
        {
            var rows = detail?["resourceCompositions"] as JArray;
            if (rows == null || rows.Count == 0) return;
            var item = RequireItem(detail);
            var ownerOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var ownerLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var targetItemId = Text(item, "itemId");
            // The item itself gets order 0. Each child component gets 1, 2, … in itemComponents
            // order, with its code and name as the label. Owners not listed get int.MaxValue and
            // sort last.
            ownerOrder[targetItemId] = 0;
            var nextOwner = 0;
            foreach (var link in (detail["itemComponents"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var childId = Text(link, "childItemId");
                if (childId != null && !ownerOrder.ContainsKey(childId))
                {
                    ownerOrder[childId] = ++nextOwner;
                    ownerLabels[childId] = Pair(Text(link, "code"), Text(link, "name"));
                }
            }

            var groupedRows = new Dictionary<string, ResourceCompositionGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows.OfType<JObject>())
            {
                // A row without an owner belongs to the item itself. A row without a parent id
                // falls back to the parent code, and then to an empty key, so such rows share one
                // group per owner.
                var ownerId = Text(row, "ownerItemId") ?? targetItemId;
                var parentId = Text(row, "parentResourceId") ?? Text(row, "parentResourceCode") ?? String.Empty;
                var key = ownerId + "\u001F" + parentId;
                ResourceCompositionGroup group;
                if (!groupedRows.TryGetValue(key, out group))
                {
                    int order;
                    string ownerLabel;
                    ownerOrder.TryGetValue(ownerId, out order);
                    ownerLabels.TryGetValue(ownerId, out ownerLabel);
                    // Sequence is the number of groups that existed when this group was created,
                    // so groups with the same owner and parent code keep their first-seen order.
                    group = new ResourceCompositionGroup
                    {
                        OwnerOrder = ownerOrder.ContainsKey(ownerId) ? order : int.MaxValue,
                        OwnerLabel = ownerLabel,
                        ParentCode = Text(row, "parentResourceCode"),
                        ParentName = Text(row, "parentResourceName"),
                        Sequence = groupedRows.Count
                    };
                    groupedRows.Add(key, group);
                }
                group.Rows.Add(row);
            }
            // This also covers an array holding only non-object tokens, where no group gets
            // created.
            if (groupedRows.Count == 0) return;
            report.Add(
                RowKind.Section,
                quotaTitle == null ? "资源组成（原始量）" : "资源组成（原始量）：" + quotaTitle);
            // Groups are sorted by owner order, then naturally by parent code, then by creation
            // sequence. The item's own compositions therefore come before its children's.
            foreach (var group in groupedRows.Values.OrderBy(x => x.OwnerOrder)
                .ThenBy(x => x.ParentCode, CodeComparer).ThenBy(x => x.Sequence))
            {
                var prefix = Pair(group.ParentCode, group.ParentName) ?? "未编号资源";
                if (group.OwnerLabel != null) prefix = group.OwnerLabel + "\u3000" + prefix;
                report.Add(RowKind.Section, prefix);
                // Single-item reports add a sequence column, giving five header cells (B to F).
                // Comparison reports use four (B to E). StyleReport applies the same width when
                // styling the header and data rows.
                if (report.IsSingleItem)
                    report.Add(
                        RowKind.ResourceCompositionHeader,
                        "序号", "组成编号", "组成资源名称", "单位", "组成量");
                else
                    report.Add(
                        RowKind.ResourceCompositionHeader,
                        "组成编号", "组成资源名称", "单位", "组成量");
                var firstDataRow = FirstRow + report.Rows.Count;
                var componentIndex = 0;
                foreach (var row in group.Rows.OrderBy(x => Text(x, "childCode"), CodeComparer))
                {
                    var code = Text(row, "childCode");
                    var name = Text(row, "childName");
                    var unit = Text(row, "unitRaw");
                    var quantity = QuantityText(row, "quantity");
                    if (report.IsSingleItem)
                        report.Add(
                            RowKind.ResourceCompositionData,
                            (++componentIndex).ToString(CultureInfo.InvariantCulture),
                            code, name, unit, quantity);
                    else
                        report.Add(
                            RowKind.ResourceCompositionData,
                            code, name, unit, quantity);
                }
                // The data row range runs from the first row after the header to the last row
                // added. With an empty group it would end one row above its start.
                report.ResourceCompositionRanges.Add(Tuple.Create(
                    firstDataRow,
                    FirstRow + report.Rows.Count - 1));
            }
        }

        /// <summary>
        /// The sort keys and the collected rows for one owner and parent pair. Rows is filled in
        /// input order and sorted by child code when written.
        /// </summary>
        private sealed class ResourceCompositionGroup
        {
            public int OwnerOrder;
            public string OwnerLabel;
            public string ParentCode;
            public string ParentName;
            public int Sequence;
            public readonly List<JObject> Rows = new List<JObject>();
        }

        /// <summary>
        /// displayResources is preferred over resources, and resources over consumptions. Only the
        /// first array present is used, and the result is sorted by code.
        /// </summary>
        private static IEnumerable<JObject> ResourceRows(JObject detail)
        {
            var source = detail?["displayResources"] as JArray
                ?? detail?["resources"] as JArray
                ?? detail?["consumptions"] as JArray;
            return SortResourceRows(source);
        }

        /// <summary>
        /// Sorts by resource code with the natural comparer, then by name ordinally. A null array
        /// yields an empty sequence instead of throwing.
        /// </summary>
        private static IEnumerable<JObject> SortResourceRows(JArray rows)
        {
            var items = rows?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
            return items.OrderBy(row => Text(row, "resourceCode"), CodeComparer)
                .ThenBy(row => Text(row, "resourceName"), StringComparer.Ordinal);
        }

        private sealed class ReportRow
        {
            public RowKind Kind;
            public string[] Values;
        }

        /// <summary>
        /// The in-memory report. Rows map one-to-one onto sheet rows starting at FirstRow. The
        /// range lists hold absolute sheet row pairs (first, last) that StyleReport applies extra
        /// alignment to. SelectedCell is an A1 address or null.
        /// </summary>
        private sealed class Report
        {
            public string SheetName { get; set; }
            public string SelectedCell { get; set; }
            public int ColumnCount { get; set; }
            public bool IsSingleItem { get; set; }
            public readonly List<Tuple<int, int>> ConsumptionRanges =
                new List<Tuple<int, int>>();
            public readonly List<Tuple<int, int>> ResourceCompositionRanges =
                new List<Tuple<int, int>>();
            public readonly List<ReportRow> Rows = new List<ReportRow>();
            public int ConsumptionFirstRow { get; set; }
            public int ConsumptionLastRow { get; set; }

            /// <summary>
            /// The sheet row of the last report row. For example, 10 rows give 2 + 10 - 1 = 11.
            /// </summary>
            public int LastRow { get { return FirstRow + Rows.Count - 1; } }

            /// <summary>
            /// Pads each row to ColumnCount cells with nulls, so every row has the same width for
            /// the 2-D write. It throws if ColumnCount is outside 1 to 8 or if more values are
            /// passed than there are columns.
            /// </summary>
            public void Add(RowKind kind, params string[] values)
            {
                if (ColumnCount < 1 || ColumnCount > MaxColumnCount
                    || values.Length > ColumnCount)
                    throw new InvalidOperationException("定额报表列数超过限制。");
                var fixedValues = new string[ColumnCount];
                Array.Copy(values, fixedValues, values.Length);
                Rows.Add(new ReportRow { Kind = kind, Values = fixedValues });
            }
        }

        /// <summary>
        /// Returns a JValue's value converted with the invariant culture, or compact JSON for
        /// objects and arrays. The result is trimmed, and null, undefined, missing or blank values
        /// all return null. For example, the number 1.5 gives "1.5" and the array [1,2] gives
        /// "[1,2]".
        /// </summary>
        private static string Text(JObject row, string key)
        {
            var value = row?[key];
            if (value == null || value.Type == JTokenType.Null
                || value.Type == JTokenType.Undefined) return null;
            var text = value is JValue jValue
                ? Convert.ToString(jValue.Value, CultureInfo.InvariantCulture)
                : value.ToString(Formatting.None);
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        /// <summary>
        /// Parses as an invariant decimal with exponents allowed and prints it without trailing
        /// zeros. For example, "12.50" gives "12.5" and "1E-3" gives "0.001". Zero and unparsable
        /// values return null, which is why a zero price leaves its cell empty.
        /// </summary>
        private static string DecimalText(JObject row, string key)
        {
            var text = Text(row, key);
            if (text == null) return null;
            if (!decimal.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value)) return null;
            return value == decimal.Zero
                ? null
                : value.ToString("0.############################",
                    CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same formatting as DecimalText, except that zero is kept as "0", so a zero consumption
        /// still shows in the table.
        /// </summary>
        private static string QuantityText(JObject row, string key)
        {
            var text = Text(row, key);
            if (text == null) return null;
            if (!decimal.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value)) return null;
            return value.ToString("0.############################", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Joins two parts with two spaces. When one side is blank, the other side is returned as
        /// is, which can be null.
        /// </summary>
        private static string Pair(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left)) return right;
            if (string.IsNullOrWhiteSpace(right)) return left;
            return left + "  " + right;
        }

        /// <summary>
        /// Writes every report cell into the block from B2 to the last column and last row, in one
        /// 2-D Value2 assignment. If the host rejects that with a COMException, it writes cell by
        /// cell, skipping null cells.
        /// </summary>
        private static void WriteValues(Worksheet worksheet, Report report)
        {
            var lastColumn = ColumnName(FirstColumn + report.ColumnCount - 1);
            var address = "B2:" + lastColumn + report.LastRow.ToString(CultureInfo.InvariantCulture);
            // The whole block is set to text format before writing. Codes such as 0701 and the
            // decimal strings then stay as written instead of being converted by the host.
            WithRange(worksheet, address, range => range.NumberFormat = "@");
            var data = new object[report.Rows.Count, report.ColumnCount];
            for (var rowIndex = 0; rowIndex < report.Rows.Count; rowIndex++)
                for (var columnIndex = 0; columnIndex < report.ColumnCount; columnIndex++)
                    data[rowIndex, columnIndex] = SafeExcelText(report.Rows[rowIndex].Values[columnIndex]);
            try
            {
                WithRange(worksheet, address, range => range.Value2 = data);
            }
            catch (COMException batchEx)
            {
                // 极少数宿主会拒绝二维写入；逐格写入仍保持在已锁定的单个撤销边界内。
                LogHelper.Info("定额查询结果批量写入失败，转为逐格写入：" + batchEx.Message);
                for (var row = 0; row < report.Rows.Count; row++)
                    for (var column = 0; column < report.ColumnCount; column++)
                    {
                        var value = data[row, column];
                        if (value == null) continue;
                        var cell = ColumnName(FirstColumn + column)
                            + (FirstRow + row).ToString(CultureInfo.InvariantCulture);
                        WithRange(worksheet, cell, range => range.Value2 = value);
                    }
            }
        }

        /// <summary>
        /// Values starting with =, +, - or @ get a leading apostrophe, so the host stores them as
        /// text rather than reading a formula. This applies to negative quantities as well, for
        /// example "-0.5".
        /// </summary>
        private static string SafeExcelText(string value)
        {
            if (value == null) return null;
            return value.Length > 0 && "=+-@".IndexOf(value[0]) >= 0
                ? "'" + value
                : value;
        }

        /// <summary>
        /// Applies the base font and layout to the whole block, then the column widths for the
        /// chosen layout, then borders and alignment on each run of consecutive Data rows. Next
        /// come the per-row styles by RowKind, and last the alignment of the recorded consumption
        /// and composition ranges. Later steps overwrite the row heights and alignments set by
        /// earlier ones.
        /// </summary>
        private static void StyleReport(Worksheet worksheet, Report report)
        {
            var lastColumn = ColumnName(FirstColumn + report.ColumnCount - 1);

            WithRange(worksheet, "B2:" + lastColumn + report.LastRow.ToString(),
                range =>
                {
                    range.Font.Name = "微软雅黑";
                    range.Font.Size = 10;
                    range.Font.Color = Ink;
                    // 多长文本都在同一行内垂直对齐，避免适用范围或附注正文贴在
                    // 单行区域副表头边框附近。
                    range.VerticalAlignment = XlVAlign.xlVAlignCenter;
                    range.HorizontalAlignment = XlHAlign.xlHAlignLeft;
                    range.WrapText = true;
                    range.RowHeight = 27;
                });
            // Column A is a narrow margin. The widths that follow differ by layout: single items
            // need a sequence column B and a wide name column D, while comparisons put code and
            // name in B and C and give each quantity column from F onward a width of 22.
            WithRange(worksheet, "A:A", range => range.ColumnWidth = 3);
            if (report.IsSingleItem)
            {
                WithRange(worksheet, "B:B", range => range.ColumnWidth = 7);
                WithRange(worksheet, "C:C", range => range.ColumnWidth = 18);
                WithRange(worksheet, "D:D", range => range.ColumnWidth = 42);
                WithRange(worksheet, "E:E", range => range.ColumnWidth = 13);
                WithRange(worksheet, "F:F", range => range.ColumnWidth = 15);
                WithRange(worksheet, "G:G", range => range.ColumnWidth = 18);
            }
            else
            {
                WithRange(worksheet, "B:B", range => range.ColumnWidth = 18);
                WithRange(worksheet, "C:C", range => range.ColumnWidth = 40);
                WithRange(worksheet, "D:D", range => range.ColumnWidth = 13);
                WithRange(worksheet, "E:E", range => range.ColumnWidth = 15);
                WithRange(worksheet, "F:" + lastColumn, range => range.ColumnWidth = 22);
            }

            // Scans for runs of consecutive Data rows and styles each run as one bordered block.
            // The loop runs one step past the last row, so a run that reaches the end of the
            // report is still closed and styled.
            var firstData = -1;
            for (var index = 0; index <= report.Rows.Count; index++)
            {
                var isDataRow = index < report.Rows.Count
                    && report.Rows[index].Kind == RowKind.Data;
                if (isDataRow && firstData < 0) firstData = index;
                if ((!isDataRow && firstData >= 0))
                {
                    var first = FirstRow + firstData;
                    var last = FirstRow + index - 1;
                    // 标准区块：表头使用整行浅蓝背景；数据行仅由清晰的单行边框组成。
                    WithRange(worksheet, "B" + first + ":" + lastColumn + last, cells =>
                    {
                        cells.Borders.LineStyle = XlLineStyle.xlContinuous;
                        cells.Borders.Color = Border;
                        cells.RowHeight = 30;
                    });
                    if (report.IsSingleItem)
                    {
                        WithRange(worksheet, "B" + first + ":C" + last,
                            cells => cells.HorizontalAlignment = XlHAlign.xlHAlignCenter);
                        WithRange(worksheet, "E" + first + ":E" + last,
                            cells => cells.HorizontalAlignment = XlHAlign.xlHAlignCenter);
                        WithRange(worksheet, "F" + first + ":G" + last,
                            cells => cells.HorizontalAlignment = XlHAlign.xlHAlignRight);
                    }
                    firstData = -1;
                }
                // The extra final step exists only to close a trailing Data run. No row is styled
                // at that step.
                if (index == report.Rows.Count) break;
                var row = report.Rows[index];
                var rowNumber = FirstRow + index;
                var range = "B" + rowNumber + ":" + lastColumn + rowNumber;
                // Kinds without a case (Data, ResourceCompositionData and Meta) receive no
                // row-specific style here. Data rows get their borders from the run handling
                // above, and composition data rows from ResourceCompositionRanges below.
                switch (row.Kind)
                {
                    case RowKind.Title:
                        Merge(worksheet, range);
                        WithRange(worksheet, range, item =>
                        {
                            item.Interior.Color = Navy;
                            item.Font.Color = ColorTranslator.ToOle(Color.White);
                            item.Font.Bold = true;
                            item.Font.Size = 17;
                            // 子目名称常含较长业务前缀；
                            // 标题必须按内容自动换行，否则会被截断。
                            item.RowHeight = Height(row.Values[0], 70, 42, 70);
                            item.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                        });
                        break;
                    case RowKind.Meta:
                        Merge(worksheet, range);
                        WithRange(worksheet, range, item =>
                        {
                            item.Font.Color = Ink;
                            item.Font.Bold = true;
                            item.Font.Size = 10;
                            item.RowHeight = Height(row.Values[0], 95, 29, 105);
                        });
                        break;
                    case RowKind.Unit:
                        // Only F:G is merged, so the unit text in column G shows right-aligned
                        // across the two rightmost single-item columns.
                        var unitRange = "F" + rowNumber + ":G" + rowNumber;
                        Merge(worksheet, unitRange);
                        WithRange(worksheet, unitRange, item =>
                        {
                            item.Font.Bold = true;
                            item.Font.Color = Navy;
                            item.RowHeight = 30;
                            item.HorizontalAlignment = XlHAlign.xlHAlignRight;
                        });
                        break;
                    case RowKind.Body:
                        Merge(worksheet, range);
                        WithRange(worksheet, range, item =>
                        {
                            item.Font.Color = Ink;
                            item.Font.Size = 10;
                            // 长文本按可见行数估算高度，避免截断业务指标。
                            item.RowHeight = Height(row.Values[0], 105, 35, 230);
                        });
                        break;
                    case RowKind.NoteLabel:
                        Merge(worksheet, range);
                        WithRange(worksheet, range, item =>
                        {
                            item.Font.Color = Ink;
                            item.Font.Bold = true;
                            item.RowHeight = 28;
                        });
                        break;
                    case RowKind.Section:
                        Merge(worksheet, range);
                        WithRange(worksheet, range, item =>
                        {
                            item.Interior.Color = MediumBlue;
                            item.Font.Color = Navy;
                            item.Font.Bold = true;
                            item.RowHeight = 31;
                        });
                        break;
                    case RowKind.Header:
                        WithRange(worksheet, range, item =>
                        {
                            item.Interior.Color = PaleBlue;
                            item.Font.Color = Navy;
                            item.Font.Bold = true;
                            item.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                            item.Borders.LineStyle = XlLineStyle.xlContinuous;
                            item.Borders.Color = Border;
                            item.RowHeight = 32;
                        });
                        break;
                    case RowKind.ResourceCompositionHeader:
                        // This header covers only the composition columns (B to F or B to E), not
                        // the full report width, matching the number of cells the composition rows
                        // fill.
                        var resourceHeaderRange = "B" + rowNumber + ":" +
                            (report.IsSingleItem ? "F" : "E") + rowNumber;
                        WithRange(worksheet, resourceHeaderRange, item =>
                        {
                            item.Interior.Color = PaleBlue;
                            item.Font.Color = Navy;
                            item.Font.Bold = true;
                            item.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                            item.Borders.LineStyle = XlLineStyle.xlContinuous;
                            item.Borders.Color = Border;
                            item.RowHeight = 32;
                        });
                        break;
                    case RowKind.CompareCode:
                    case RowKind.CompareName:
                    case RowKind.CompareUnit:
                        // 同项目对照块的标签合并占用四个基础列。
                        Merge(worksheet, "B" + rowNumber + ":E" + rowNumber);
                        WithRange(worksheet, range, item =>
                        {
                            item.Borders.LineStyle = XlLineStyle.xlContinuous;
                            item.Borders.Color = Border;
                            item.Font.Bold = row.Kind != RowKind.CompareUnit;
                            // The name row height follows the longest item name, estimated at 12
                            // characters per line. For example, a 40-character name gives 4 lines,
                            // 13 × 4 + 12 = 64 points. A row without names stays at 32.
                            item.RowHeight = row.Kind == RowKind.CompareName
                                ? Math.Max(32, row.Values.Skip(CompareBlockSize).Where(cell => cell != null)
                                    .Select(cell => Height(cell, 12, 32, 260)).DefaultIfEmpty(32).Max())
                                : 32;
                            if (row.Kind == RowKind.CompareCode)
                                item.Interior.Color = PaleBlue;
                        });
                        WithRange(worksheet, "B" + rowNumber,
                            item => item.HorizontalAlignment = XlHAlign.xlHAlignLeft);
                        WithRange(worksheet, "F" + rowNumber + ":" + lastColumn + rowNumber,
                            item => item.HorizontalAlignment = row.Kind == RowKind.CompareName
                                ? XlHAlign.xlHAlignLeft : XlHAlign.xlHAlignCenter);
                        break;
                }
            }
            // Consumption ranges center the code column (B) and the unit column (D) and
            // right-align everything from the price column (E) to the last column. In the
            // comparison layout that is the price and all the quantities.
            foreach (var data in report.ConsumptionRanges)
            {
                var first = data.Item1.ToString(CultureInfo.InvariantCulture);
                var last = data.Item2.ToString(CultureInfo.InvariantCulture);
                WithRange(worksheet, "B" + first + ":B" + last,
                    range => range.HorizontalAlignment = XlHAlign.xlHAlignCenter);
                WithRange(worksheet, "D" + first + ":D" + last,
                    range => range.HorizontalAlignment = XlHAlign.xlHAlignCenter);
                WithRange(worksheet, "E" + first + ":" + lastColumn + last,
                    range => range.HorizontalAlignment = XlHAlign.xlHAlignRight);
            }
            foreach (var data in report.ResourceCompositionRanges)
            {
                var first = data.Item1.ToString(CultureInfo.InvariantCulture);
                var last = data.Item2.ToString(CultureInfo.InvariantCulture);
                // 组成编码、名称和单位是文字；序号和数量保持与独立定额表一致。
                var resourceDataColumns = report.IsSingleItem ? "F" : "E";
                WithRange(worksheet, "B" + first + ":" + resourceDataColumns + last,
                    range =>
                    {
                        range.Borders.LineStyle = XlLineStyle.xlContinuous;
                        range.Borders.Color = Border;
                        range.RowHeight = 30;
                    });
                if (report.IsSingleItem)
                {
                    WithRange(worksheet, "B" + first + ":C" + last,
                        range => range.HorizontalAlignment = XlHAlign.xlHAlignCenter);
                    WithRange(worksheet, "E" + first + ":E" + last,
                        range => range.HorizontalAlignment = XlHAlign.xlHAlignCenter);
                    WithRange(worksheet, "F" + first + ":F" + last,
                        range => range.HorizontalAlignment = XlHAlign.xlHAlignRight);
                }
                else
                {
                    WithRange(worksheet, "B" + first + ":B" + last,
                        range => range.HorizontalAlignment = XlHAlign.xlHAlignCenter);
                    WithRange(worksheet, "D" + first + ":D" + last,
                        range => range.HorizontalAlignment = XlHAlign.xlHAlignCenter);
                    WithRange(worksheet, "E" + first + ":E" + last,
                        range => range.HorizontalAlignment = XlHAlign.xlHAlignRight);
                }
            }
        }

        /// <summary>
        /// Limits printing to the report block and fits it to one page wide in landscape, with as
        /// many pages tall as needed. Any failure is logged and ignored, so page setup never fails
        /// an export.
        /// </summary>
        private static void ConfigurePrint(Worksheet worksheet, Report report)
        {
            try
            {
                var page = worksheet.PageSetup;
                page.PrintArea = "$B$2:$" + ColumnName(FirstColumn + report.ColumnCount - 1)
                    + "$" + report.LastRow.ToString(CultureInfo.InvariantCulture);
                // 核对批量对照不是由用户窗口大小决定的视图：固定为横向打印，
                // 并按“横向一页、纵向多页”输出，保持子目列在同一横向区段。
                page.Orientation = XlPageOrientation.xlLandscape;
                // Zoom must be false for FitToPagesWide and FitToPagesTall to take effect.
                // FitToPagesTall set to false leaves the page count down the sheet unlimited.
                page.Zoom = false;
                page.FitToPagesWide = 1;
                page.FitToPagesTall = false;
            }
            catch (Exception ex)
            {
                // 打印设置是辅助报告体验；WPS 的部分宿主可拒绝写 PageSetup。
                // 单子目/对照的完整数据已写入工作表，不能因为打印偏好失败而中止整张导出。
                LogHelper.Info("定额查询结果打印设置未完全应用，保留宿主默认值：" + ex.Message);
            }
        }

        /// <summary>
        /// Estimates the row height from wrapped lines. Each newline-separated line counts as at
        /// least one line, plus one more line per charactersPerLine characters. The height is 13
        /// points per line plus 12, clamped to min and max. For example, one 210-character line at
        /// 105 per line gives 2 lines and 38 points.
        /// </summary>
        private static double Height(string value, int charactersPerLine, double min, double max)
        {
            var lines = (value ?? String.Empty).Split('\n')
                .Sum(line => Math.Max(1, Math.Ceiling((double)line.Length / charactersPerLine)));
            return Math.Max(min, Math.Min(max, 13 * lines + 12));
        }

        /// <summary>
        /// Removes the characters that sheet names cannot contain, control characters, surrounding
        /// spaces and surrounding apostrophes, then truncates to 31 characters. A blank result
        /// falls back to a default name. A clash with any existing sheet name, compared
        /// case-insensitively, adds _1, _2 and so on after shortening the base, so the full name
        /// stays within 31 characters.
        /// </summary>
        private static string SafeSheetName(Workbook workbook, string requested)
        {
            var baseName = string.IsNullOrWhiteSpace(requested) ? "定额查询" : requested;
            foreach (var ch in new[] { '\\', '/', '?', '*', '[', ']', ':' })
                baseName = baseName.Replace(ch.ToString(), string.Empty);
            baseName = new string(baseName.Where(x => !char.IsControl(x)).ToArray()).Trim().Trim('\'');
            if (baseName.Length == 0) baseName = "定额查询";
            if (baseName.Length > 31) baseName = baseName.Substring(0, 31);

            // Names of both worksheets and chart sheets are collected, since a new sheet cannot
            // reuse either kind of name.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sheets = workbook.Sheets;
            for (var index = 1; index <= sheets.Count; index++)
            {
                var sheet = sheets[index];
                if (sheet is Worksheet worksheet) used.Add(worksheet.Name);
                else if (sheet is Chart chart) used.Add(chart.Name);
            }
            var candidate = baseName;
            var suffix = 1;
            // Shows how the suffix fits in the limit. For example, a 31-character base with the
            // tail _1 is cut to 29 characters plus _1. A tail of _10 leaves 28 characters of the
            // base.
            while (used.Contains(candidate))
            {
                var tail = "_" + suffix.ToString(CultureInfo.InvariantCulture);
                candidate = baseName.Substring(0, Math.Min(baseName.Length, 31 - tail.Length)) + tail;
                suffix++;
            }
            return candidate;
        }

        private static void Merge(Worksheet worksheet, string address)
        {
            // Merge(false) merges the whole address into one cell instead of merging each row
            // separately.
            WithRange(worksheet, address, range => range.Merge(false));
        }

        /// <summary>
        /// Resolves an A1 address, runs the action, and releases the Range object in every case.
        /// Release errors are swallowed, so they cannot hide the action's own exception.
        /// </summary>
        private static void WithRange(Worksheet worksheet, string address, Action<Range> action)
        {
            Range range = null;
            try
            {
                range = worksheet.Range[address];
                action(range);
            }
            finally
            {
                if (range != null && Marshal.IsComObject(range))
                    try { Marshal.ReleaseComObject(range); } catch { /* 释放指针不得覆盖真实错误 */ }
            }
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. For example, 2 gives
        /// B, 9 gives I, and 27 gives AA (26 gives A and carries 1, which gives A again). Zero or a
        /// negative number gives an empty string.
        /// </summary>
        private static string ColumnName(int index)
        {
            var result = string.Empty;
            while (index > 0)
            {
                index--;
                result = ((char)('A' + index % 26)) + result;
                index /= 26;
            }
            return result;
        }

        /// <summary>
        /// Failure results carry only the message. SheetName stays unset, even when a partial sheet
        /// was registered for undo.
        /// </summary>
        private static QuotaExcelExportResult Failure(string message)
        {
            return new QuotaExcelExportResult { Success = false, Message = message };
        }

        // 报表本身只使用 Excel/WPS 工作表的固定色板；不吃自定义主题、皮肤或工作簿主题。
        private static readonly int Navy = ColorTranslator.ToOle(Color.FromArgb(31, 78, 121));
        /// <summary>
        /// ToOle turns each colour into the OLE colour value that the Interior, Font and Borders
        /// Color properties accept. The values are computed once per process.
        /// </summary>
        private static readonly int PaleBlue = ColorTranslator.ToOle(Color.FromArgb(223, 235, 247));
        private static readonly int MediumBlue = ColorTranslator.ToOle(Color.FromArgb(207, 225, 242));
        private static readonly int Border = ColorTranslator.ToOle(Color.FromArgb(205, 217, 228));
        private static readonly int Ink = ColorTranslator.ToOle(Color.FromArgb(43, 57, 70));

        // 与前端已存在的工料机排序保持一致：7021 → 7030 → 7040 → 7160。
        // 资源编码不是用于折叠价格、数量的关联键，只是同一份来源内的稳定显示顺序。
        private static readonly IComparer<string> CodeComparer = new NaturalCodeComparer();

        /// <summary>
        /// Compares codes with runs of digits taken as numbers and other characters compared
        /// case-insensitively. For example, "A9" sorts before "A10" because one digit is less than
        /// two, and "7021" before "7160" because '0' is less than '1' at the first digit that
        /// differs.
        /// </summary>
        private sealed class NaturalCodeComparer : IComparer<string>
        {
            public int Compare(string left, string right)
            {
                // Null or empty codes sort after every non-empty code, and two of them compare
                // equal.
                if (string.IsNullOrEmpty(left)) return string.IsNullOrEmpty(right) ? 0 : 1;
                if (string.IsNullOrEmpty(right)) return -1;
                var leftIndex = 0;
                var rightIndex = 0;
                while (leftIndex < left.Length && rightIndex < right.Length)
                {
                    var leftDigit = left[leftIndex] >= '0' && left[leftIndex] <= '9';
                    var rightDigit = right[rightIndex] >= '0' && right[rightIndex] <= '9';
                    if (leftDigit && rightDigit)
                    {
                        var leftEnd = leftIndex;
                        var rightEnd = rightIndex;
                        while (leftEnd < left.Length && left[leftEnd] >= '0' && left[leftEnd] <= '9') leftEnd++;
                        while (rightEnd < right.Length && right[rightEnd] >= '0' && right[rightEnd] <= '9') rightEnd++;
                        var leftStart = leftIndex;
                        var rightStart = rightIndex;
                        while (leftStart < leftEnd && left[leftStart] == '0') leftStart++;
                        while (rightStart < rightEnd && right[rightStart] == '0') rightStart++;
                        // Digit runs are compared by their number of significant digits first,
                        // then digit by digit. This avoids parsing into an integer type and so
                        // cannot overflow on long runs.
                        var digitCount = (leftEnd - leftStart).CompareTo(rightEnd - rightStart);
                        if (digitCount != 0) return digitCount;
                        for (var offset = 0; offset < leftEnd - leftStart; offset++)
                        {
                            var digit = left[leftStart + offset].CompareTo(right[rightStart + offset]);
                            if (digit != 0) return digit;
                        }
                        // Numerically equal runs are ordered by total run length, so runs with
                        // fewer leading zeros come first. For example, "7" sorts before "007".
                        var leadingZeroCount = (leftEnd - leftIndex).CompareTo(rightEnd - rightIndex);
                        if (leadingZeroCount != 0) return leadingZeroCount;
                        leftIndex = leftEnd;
                        rightIndex = rightEnd;
                        continue;
                    }
                    // Characters other than digits are compared after converting them to upper
                    // case with the invariant culture, so "a" and "A" tie at this step.
                    var part = char.ToUpperInvariant(left[leftIndex])
                        .CompareTo(char.ToUpperInvariant(right[rightIndex]));
                    if (part != 0) return part;
                    leftIndex++;
                    rightIndex++;
                }
                // If one code is a prefix of the other, the shorter one comes first. Codes that
                // tie on every step, such as "a1" and "A1", are ordered ordinally, so the
                // comparison is total and repeatable.
                var length = (left.Length - leftIndex).CompareTo(right.Length - rightIndex);
                return length == 0 ? StringComparer.Ordinal.Compare(left, right) : length;
            }
        }

        /// <summary>
        /// The kind of a report row, which drives its styling in StyleReport. Compare* rows are the
        /// label rows of the comparison layout, and ResourceComposition* rows use the narrower
        /// composition column width.
        /// </summary>
        private enum RowKind
        {
            Title,
            Meta,
            Unit,
            Section,
            Header,
            Data,
            ResourceCompositionHeader,
            ResourceCompositionData,
            Body,
            NoteLabel,
            CompareCode,
            CompareName,
            CompareUnit
        }
    }
}
