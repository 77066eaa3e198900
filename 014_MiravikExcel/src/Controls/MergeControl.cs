/*
 * Builds three web-view panels for merging, unmerging and merging identical cells in Excel, plus
 * two direct commands that unmerge and refill cells. Each panel loads a local HTML page and
 * registers one handler that receives an action name and a JSON payload. The handler runs the work
 * through RunOnExcelStaAsync on the Excel dispatcher thread and returns a JToken, often null, to
 * the page. Editing actions follow one order: resolve the range, trim it to its used visible part,
 * check its size and contiguity, snapshot it for undo, do the work inside an ExcelAppContext, then
 * commit the undo pack and report through InfoBox. SnapshotRange keeps its undo token in the
 * static UnDoManager.token, which every handler shares.
 */
using Miravik.Common;
using Miravik.Controls;
using Miravik.Excel.Properties;
using Miravik.Excel.RangeEngine;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using static Miravik.Mix.Common.ExcelCommon;
using static Miravik.Mix.Common.UnDoManager;
using static Newtonsoft.Json.JsonConvert;
using static System.Runtime.InteropServices.Marshal;
using Application = Microsoft.Office.Interop.Excel.Application;
using DataTable = System.Data.DataTable;
using Range = Microsoft.Office.Interop.Excel.Range;
using Type = System.Type;

namespace Miravik.Excel.Controls
{
    /// <summary>
    /// Holds no instance state, and every member is static. The only mutable state it touches lives
    /// elsewhere: UnDoManager.token and the saved unmerge settings.
    /// </summary>
    internal class MergeControl
    {
        /// <summary>
        /// Cell limits. The target limit is the default for range preparation and the hard cap in
        /// ForEachBoundedCell. The content limit is used by Merge, Unmerge and UnionCopy. The
        /// same-cells limit is used by both condition merges and MergeSameCells. The union-cancel
        /// limit bounds the two unmerge-and-fill commands.
        /// </summary>
        const long MAX_MERGE_TARGET_CELLS = 200000;
        const long MAX_MERGE_CONTENT_CELLS = 100000;
        const long MAX_MERGE_SAME_CELLS = 50000;
        const long MAX_UNION_CANCEL_CELLS = 50000;

        /// <summary>
        /// Returns 0 for a null range, the engine's count when it can be read, and long.MaxValue
        /// when reading throws.
        /// </summary>
        static long GetRangeCellCount(Range range)
        {
            if (range == null) return 0;
            try { return ExcelRangeMetrics.GetCellCount(range); }
            catch (Exception ex)
            {
                LogHelper.Info("MergeControl.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                // On failure, long.MaxValue makes any limit comparison treat the unreadable range
                // as oversized. For example, both TryPrepareUnionCancelRange and
                // ForEachBoundedCell reject it.
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Returns the row count as an int. It returns 0 when the range or its Rows is null, when
        /// the count is not positive or exceeds int.MaxValue, or when reading fails.
        /// UnionCancelRows treats 0 as unknown and skips row splitting.
        /// </summary>
        static int GetRangeRowCount(Range range)
        {
            Range rows = null;
            try
            {
                rows = range?.Rows;
                long rowCount = rows == null ? 0 : ExcelRangeMetrics.GetDimensionCount(rows, "行数", long.MaxValue);
                return rowCount > 0 && rowCount <= int.MaxValue ? (int)rowCount : 0;
            }
            catch (Exception ex)
            {
                LogHelper.Error("Merge range row count failed, skip row split: " + ex.Message, ex);
                return 0;
            }
        }

        /// <summary>
        /// A thin wrapper, so every caller trims through ExcelCommon.UsedVisibleRange with a cell
        /// limit that defaults to the target limit.
        /// </summary>
        static Range GetUsedVisibleRange(Range range, long maxCells = MAX_MERGE_TARGET_CELLS)
            => ExcelCommon.UsedVisibleRange(range, maxCells);

        /// <summary>
        /// Returns the range's A1 address, or null for a null range or when both approaches fail.
        /// It first asks Excel for the address and falls back to building it from the top-left
        /// position and the dimensions.
        /// </summary>
        static string GetSafeRangeAddress(Range range, bool relativeAddress)
        {
            if (range == null) return null;
            try
            {
                // Passing Missing for the absolute-row and absolute-column arguments keeps Excel's
                // default absolute form, for example "$A$1:$B$3". With relativeAddress set, the
                // dollar signs are stripped to give "A1:B3".
                string address = Convert.ToString(range.Address[
                    Missing.Value,
                    Missing.Value,
                    XlReferenceStyle.xlA1,
                    Missing.Value,
                    Missing.Value], CultureInfo.InvariantCulture);
                return relativeAddress ? address?.Replace("$", string.Empty) : address;
            }
            catch (Exception ex)
            {
                LogHelper.Info("Merge range address failed, use row/column fallback: " + ex.Message);
            }

            // Fallback example: Row 2, Column 3, 4 rows and 2 columns give endRow 2+4-1=5 and
            // endColumn 3+2-1=4, so the address is "C2:D5". An invalid column makes
            // BuildColumnAddress throw, and the catch below turns that into null.
            try
            {
                int beginRow = range.Row;
                int beginColumn = range.Column;
                int rows = GetRangeRowCount(range);
                int columns = GetRangeColumnCount(range);
                int endRow = beginRow + rows - 1;
                int endColumn = beginColumn + columns - 1;
                string address = BuildCellAddress(beginRow, beginColumn) + ":" + BuildCellAddress(endRow, endColumn);
                return relativeAddress ? address : address;
            }
            catch { return null; }
        }

        /// <summary>
        /// Mirrors GetRangeRowCount for columns: it returns 0 for a null range, a non-positive or
        /// oversized count, or a read failure.
        /// </summary>
        static int GetRangeColumnCount(Range range)
        {
            Range columns = null;
            try
            {
                columns = range?.Columns;
                long columnCount = columns == null ? 0 : ExcelRangeMetrics.GetDimensionCount(columns, "列数", long.MaxValue);
                return columnCount > 0 && columnCount <= int.MaxValue ? (int)columnCount : 0;
            }
            catch (Exception ex)
            {
                LogHelper.Error("Merge range column count failed, skip address fallback: " + ex.Message, ex);
                return 0;
            }
        }

        /// <summary>
        /// Combines the column letters with the row number, formatted with the invariant culture so
        /// the digits never depend on the user's locale.
        /// </summary>
        static string BuildCellAddress(int row, int column)
            => BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26, where there is no zero
        /// digit. For 28: 27%26=1 gives 'B' and 27/26=1; then 0%26=0 gives 'A', so the result is
        /// "AB". For 26 the result is "Z".
        /// </summary>
        static string BuildColumnAddress(int column)
        {
            // Column numbers of 0 or below have no letter form, so they are rejected.
            if (column <= 0) throw new ArgumentOutOfRangeException(nameof(column));
            string address = string.Empty;
            while (column > 0)
            {
                // Decrementing before taking the remainder maps 1..26 to 'A'..'Z'. This is what
                // makes 26 become "Z" rather than "A@".
                column--;
                address = (char)('A' + column % 26) + address;
                column /= 26;
            }
            return address;
        }

        /// <summary>
        /// Reads a flag from the payload. A missing key or JSON null gives defaultValue. "true" or
        /// "False" parse as booleans; an integer is true when it is not zero, so "0" is false and
        /// "2" is true. Any other text, such as "yes", also gives defaultValue.
        /// </summary>
        static bool ReadBool(JToken payload, string key, bool defaultValue)
        {
            var token = payload?[key];
            if (token == null || token.Type == JTokenType.Null) return defaultValue;
            if (bool.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), out bool value)) return value;
            if (int.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                return number != 0;
            return defaultValue;
        }

        /// <summary>
        /// Returns true only for a null range. A count above maxCells is logged as a notice, and
        /// the range is still accepted.
        /// </summary>
        static bool IsRangeTooLarge(Range range, long maxCells = MAX_MERGE_TARGET_CELLS)
        {
            if (range == null) return true;
            long cells = GetRangeCellCount(range);
            if (cells > maxCells)
                LogHelper.Info($"合并操作选区包含 {cells:N0} 个单元格，超过提示阈值 {maxCells:N0}，将继续执行。");
            return false;
        }

        /// <summary>
        /// True when the range is a union of separate blocks, as with a Ctrl-click selection. A
        /// null range counts as a single area.
        /// </summary>
        static bool HasMultipleAreas(Range range)
        {
            if (range == null) return false;
            return range.Areas.Count > 1;
        }

        /// <summary>
        /// Releases the runtime callable wrapper of a COM range, and ignores null, objects that are
        /// not COM and any error. After the call the object must not be used, which is why callers
        /// set their variable to null after releasing it.
        /// </summary>
        static void ReleaseRange(Range range)
        {
            if (range == null) return;
            try
            {
                if (Marshal.IsComObject(range))
                    Marshal.ReleaseComObject(range);
            }
            catch { }
        }

        /// <summary>
        /// Indices are 1-based and relative to the range's top-left cell, so (1,1) is that corner.
        /// A null range gives null.
        /// </summary>
        static Range GetRangeCell(Range range, int row, int column)
            => range?.Cells[row, column] as Range;

        /// <summary>
        /// The trimmed ranges may be the very objects passed in, so each distinct reference is
        /// released only once. Releasing the same wrapper twice would drop its reference count
        /// twice.
        /// </summary>
        static void ReleaseConditionMergeRanges(Range conditionRange, Range targetRange, Range visibleConditionRange, Range visibleTargetRange)
        {
            ReleaseRange(visibleConditionRange);
            if (!ReferenceEquals(visibleTargetRange, visibleConditionRange))
                ReleaseRange(visibleTargetRange);
            if (!ReferenceEquals(conditionRange, visibleConditionRange) && !ReferenceEquals(conditionRange, visibleTargetRange))
                ReleaseRange(conditionRange);
            if (!ReferenceEquals(targetRange, visibleConditionRange) && !ReferenceEquals(targetRange, visibleTargetRange) && !ReferenceEquals(targetRange, conditionRange))
                ReleaseRange(targetRange);
        }

        /// <summary>
        /// Returns the address of the trimmed range, or null when nothing usable remains. The
        /// trimmed range is released in the finally block; the raw range passed in is not released
        /// here.
        /// </summary>
        static string GetUsedVisibleRangeAddress(Range rawRange, bool relativeAddress)
        {
            Range range = null;
            try
            {
                range = GetUsedVisibleRange(rawRange);
                return range == null ? null : GetSafeRangeAddress(range, relativeAddress);
            }
            finally
            {
                ReleaseRange(range);
            }
        }

        /// <summary>
        /// Rejects a selection with no usable cells, one that is too large or one with several
        /// areas, showing a message and returning false with target null. On success target holds
        /// the trimmed range, its undo snapshot has been taken, and the caller owns the range.
        /// </summary>
        static bool TryPrepareRange(Range rawRange, string actionName, out Range target, long maxCells = MAX_MERGE_TARGET_CELLS)
        {
            target = GetUsedVisibleRange(rawRange, maxCells);
            if (target == null)
            {
                InfoBox.ShowError("未选择有效单元格区域。");
                return false;
            }

            if (IsRangeTooLarge(target, maxCells))
            {
                ReleaseRange(target);
                target = null;
                InfoBox.ShowWarning($"目标区域过大，已跳过{actionName}");
                return false;
            }

            if (HasMultipleAreas(target))
            {
                ReleaseRange(target);
                target = null;
                InfoBox.ShowWarning("暂不支持不连续区域，请选择连续区域后再执行");
                return false;
            }

            // The snapshot is taken last, so a rejected selection never opens an undo token.
            SnapshotRange(target);
            return true;
        }

        /// <summary>
        /// Uses the same checks as TryPrepareRange, but compares the real cell count against the
        /// union-cancel limit and takes no undo snapshot.
        /// </summary>
        static bool TryPrepareUnionCancelRange(Range rawRange, string actionName, out Range target)
        {
            target = GetUsedVisibleRange(rawRange, MAX_UNION_CANCEL_CELLS);
            if (target == null)
            {
                InfoBox.ShowError("未选择有效单元格区域。");
                return false;
            }

            // A count read failure gives long.MaxValue, which is above the limit, so an unreadable
            // range is skipped here.
            if (GetRangeCellCount(target) > MAX_UNION_CANCEL_CELLS)
            {
                ReleaseRange(target);
                target = null;
                InfoBox.ShowWarning($"目标区域过大，已跳过{actionName}");
                return false;
            }

            if (HasMultipleAreas(target))
            {
                ReleaseRange(target);
                target = null;
                InfoBox.ShowWarning("暂不支持不连续区域，请选择连续区域后再执行");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Visits each cell by a 1-based linear index through Cells.Item, which walks row by row.
        /// For B2:C3 the order is B2, C2, B3, C3. A range with a zero or unknown count, or one
        /// above the target limit, is skipped entirely, with only a warning logged.
        /// </summary>
        static void ForEachBoundedCell(Range range, Action<Range> action)
        {
            if (range == null || action == null) return;

            Range cells = null;
            cells = range.Cells;
            long total = GetRangeCellCount(cells);
            if (total <= 0 || total > MAX_MERGE_TARGET_CELLS)
            {
                LogHelper.Warning($"MergeControl 逐格处理区域过大或无法统计，已跳过。当前上限为 {MAX_MERGE_TARGET_CELLS} 个单元格。");
                return;
            }

            for (long index = 1; index <= total; index++)
            {
                Range cell = null;
                cell = (Range)cells.Item[index];
                action(cell);
            }
        }

        /// <summary>
        /// Records the range's current state so the following edit can be undone, and throws if an
        /// exact restore cannot be guaranteed. Each caller runs it inside a try, so the exception
        /// reaches that caller's error message.
        /// </summary>
        static void SnapshotRange(Range range)
        {
            if (range == null) return;

            Worksheet sheet = null;
            sheet = range.Worksheet;
            if (sheet == null)
                throw new InvalidOperationException("无法获取当前工作表，请重新选择单元格后重试。");

            // Begins a new undo token and stores it in the static UnDoManager.token, replacing any
            // earlier value. The snapshot is keyed by the worksheet's name.
            UnDoManager.token = UnDoManager.Begin("IxmeZo");
            UnDoManager.SnapshotRange(UnDoManager.token, sheet.Name, range, UnDoOperationType.Modify, null,
                false, true, true, true, true, true, false, false, false, true, true, false, false, false);
            // If the snapshot cannot restore the range exactly, the token is aborted before
            // throwing. This means no partial snapshot is left behind for a later commit.
            if (!UnDoManager.CanRestoreExactly(UnDoManager.token, out string reason))
            {
                UnDoManager.Abort(UnDoManager.token);
                throw new InvalidOperationException("无法创建完整的合并撤销快照，已取消操作。" + reason);
            }
        }

        /// <summary>
        /// Creates the merge panel. When defaultTab is given, it is sent to the page as a SwitchTab
        /// message after the web view reports ready and a 300 ms wait.
        /// </summary>
        public static UserControl MergeContentUserControl(string defaultTab = null)
        {
            // Converts the page's path under the application base directory into a file URI that
            // the web view can load.
            string htmlPath = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "MergeContent.html")).AbsoluteUri;
            WebViewUserControl form = new WebViewUserControl(htmlPath);
            if (!string.IsNullOrEmpty(defaultTab))
            {
                form.AddOnReadyActionAsync(async (webView) =>
                {
                    await Task.Delay(300);
                    form.SendSafeMessage("SwitchTab", new { tabId = defaultTab });
                });
            }
            // Each request runs on the Excel dispatcher thread. A returned value becomes the reply
            // to the page, and any branch that breaks out of the switch replies with the final
            // null.
            form.RegisterHandler(async (action, payload, id) =>
            {
                return await RunOnExcelStaAsync(() =>
                {
                    var xlApp = Miravik.Common.ExcelHandler.Instance.xlApp;
                    switch (action)
                {
                    // Replies with the absolute address of the used visible part of the continuous
                    // range, or null when nothing usable is selected.
                    case "GetRange":
                        {
                            var range = MergeContentHelper.GetContinuousRange(xlApp);
                            return GetUsedVisibleRangeAddress(range, relativeAddress: false);
                        }
                        // Replies with the relative form, for example "A1:B3", and releases only
                        // the trimmed range it created.
                        case "PickRange":
                        {
                            Range range = null;
                            Range usedRange = null;
                            try
                            {
                                range = MergeContentHelper.GetContinuousRange(xlApp);
                                if (range == null) return null;
                                usedRange = GetUsedVisibleRange(range);
                                if (usedRange == null) return null;
                                return GetSafeRangeAddress(usedRange, relativeAddress: true);
                            }
                            finally
                            {
                                if (usedRange != null) ReleaseRange(usedRange);
                            }
                        }
                    // Parses the merge options from the payload, prepares and snapshots the range,
                    // merges it inside an ExcelAppContext, and then commits the undo pack.
                    case "Merge":
                        {
                            try
                            {
                                var defaultOpts = new MergeOptions();
                                var opts = MergeOptionsParser.ParseMergeOptions(payload);
                                var range = MergeContentHelper.GetContinuousRange(xlApp);
                                if (range == null) return null;
                                // TryPrepareRange replaces range with the trimmed range. On
                                // rejection it has already shown a message, so this returns
                                // without committing anything.
                                if (!TryPrepareRange(range, "合并单元格", out range, MAX_MERGE_CONTENT_CELLS)) return null;
                                using (var ctx = new ExcelAppContext(xlApp))
                                {
                                    MergeContentHelper.MergeContent(xlApp, range, opts);
                                }
                                // The commit runs after the ExcelAppContext is disposed, so the
                                // context covers only the Excel work.
                                UnDoPack.Commit("撤销 合并单元格 操作");
                                InfoBox.ShowInfo("合并单元格完成");
                            }
                            catch (Exception ex)
                            {
                                // The undo pack is committed on failure too, under a label that
                                // marks the operation as incomplete. This way an exception thrown
                                // after SnapshotRange still ends with a commit.
                                UnDoPack.Commit("撤销 未完成的合并单元格 操作");
                                LogHelper.Error("合并单元格失败", ex);
                                InfoBox.ShowError("合并单元格失败：" + ex.Message);
                            }
                            break;
                        }
                    // Merges cells in the target range according to a separate condition range.
                    // Both ranges come from address strings in the payload and are trimmed with
                    // the same-cells limit. Only the target range is snapshotted for undo.
                    case "MergeSameCellsByCondition":
                        {
                            Range conditionRange = null;
                            Range targetRange = null;
                            Range conditionVisibleRange = null;
                            Range targetVisibleRange = null;
                            try
                            {
                                // A payload that is not a JSON object fails this cast, and the
                                // exception is handled by the catch below.
                                string conditionArea = Convert.ToString(((JObject)payload)["conditionRange"]);
                                string targetArea = Convert.ToString(((JObject)payload)["targetRange"]);

                                conditionRange = ExcelRangeHelper.GetRangeFromAddress(xlApp, conditionArea);
                                targetRange = ExcelRangeHelper.GetRangeFromAddress(xlApp, targetArea);
                                if (conditionRange == null || targetRange == null)
                                {
                                    InfoBox.ShowError("条件范围或目标范围无效");
                                    // Breaking here leaves the switch, so the page gets null, and
                                    // the finally block still releases whatever was resolved.
                                    break;
                                }

                                conditionVisibleRange = GetUsedVisibleRange(conditionRange, MAX_MERGE_SAME_CELLS);
                                targetVisibleRange = GetUsedVisibleRange(targetRange, MAX_MERGE_SAME_CELLS);
                                if (conditionVisibleRange == null || targetVisibleRange == null)
                                {
                                    InfoBox.ShowError("条件范围或目标范围无有效数据");
                                    break;
                                }

                                if (IsRangeTooLarge(conditionVisibleRange, MAX_MERGE_SAME_CELLS)
                                    || IsRangeTooLarge(targetVisibleRange, MAX_MERGE_SAME_CELLS))
                                {
                                    InfoBox.ShowWarning("目标区域过大，已跳过条件合并");
                                    break;
                                }

                                if (HasMultipleAreas(conditionVisibleRange) || HasMultipleAreas(targetVisibleRange))
                                {
                                    InfoBox.ShowWarning("条件合并暂不支持不连续区域，请选择连续区域后再执行");
                                    break;
                                }

                                // The snapshot is taken only after every check has passed, so a
                                // rejected request leaves no open undo token.
                                SnapshotRange(targetVisibleRange);
                                using (var ctx = new ExcelAppContext(xlApp))
                                {
                                    MergeContentHelper.MergeSameCellsByCondition(xlApp, conditionVisibleRange, targetVisibleRange);
                                }
                                UnDoPack.Commit("撤销 合并相同单元格(条件) 操作");
                                InfoBox.ShowInfo("条件合并完成");
                            }
                            catch (Exception ex)
                            {
                                UnDoPack.Commit("撤销 未完成的条件合并 操作");
                                LogHelper.Error("条件合并失败", ex);
                                InfoBox.ShowError("条件合并失败：" + ex.Message);
                            }
                            finally
                            {
                                // Releases the raw and trimmed ranges on every path, including
                                // each early break.
                                ReleaseConditionMergeRanges(conditionRange, targetRange, conditionVisibleRange, targetVisibleRange);
                            }
                            break;
                        }
                    // Copies merged content through MergeComponent. No range is prepared here; the
                    // content limit is passed to UnionCopy instead.
                    case "UnionCopy":
                        {
                            try
                            {
                                using (var ctx = new ExcelAppContext(xlApp))
                                {
                                    var uc = new MergeComponent(xlApp);
                                    uc.UnionCopy(MAX_MERGE_CONTENT_CELLS);
                                }

                                InfoBox.ShowInfo("复制合并内容完成");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error("复制合并内容失败", ex);
                                InfoBox.ShowError("复制合并内容失败：" + ex.Message);
                            }
                            break;
                        }
                    // Combines values by row or by column in the current selection. The direction
                    // and the skipNonNumeric flag come from the payload.
                    case "OperationMerge":
                        {
                            try
                            {
                                string direction = Convert.ToString(((JObject)payload)["direction"]);
                                // Defaults to false; it accepts true/false text or 0/1, following
                                // ReadBool.
                                bool skipNonNumeric = ReadBool(payload, "skipNonNumeric", false);
                                Range selectedRange = null;
                                try
                                {
                                    // If preparation fails, this break exits the switch after the
                                    // inner finally runs. The commit and the completion message
                                    // are skipped, and no snapshot was taken on that path.
                                    if (!TryPrepareRange(((Application)xlApp).Selection as Range, "运算合并", out selectedRange, MAX_MERGE_TARGET_CELLS)) break;
                                    // MergeComponent receives only the application, so the trimmed
                                    // range is selected first to make the current selection match
                                    // it.
                                    selectedRange.Select();
                                    using (var ctx = new ExcelAppContext(xlApp))
                                    {
                                        var cxv = new MergeComponent(xlApp);
                                        // A direction other than "row" or "column" runs neither
                                        // method, yet the undo pack is still committed and
                                        // completion is reported.
                                        if (direction == "row")
                                            cxv.ConbinByRowDataAdd(skipNonNumeric);
                                        else if (direction == "column")
                                            cxv.ConbinByColumnDataAdd(skipNonNumeric);
                                    }
                                }
                                finally
                                {
                                    if (selectedRange != null) ReleaseRange(selectedRange);
                                }
                                UnDoPack.Commit("撤销 运算合并 操作");
                                InfoBox.ShowInfo("运算合并完成");
                            }
                            catch (Exception ex)
                            {
                                UnDoPack.Commit("撤销 未完成的运算合并 操作");
                                LogHelper.Error("运算合并失败", ex);
                                InfoBox.ShowError("运算合并失败：" + ex.Message);
                            }
                            break;
                        }
                    // Logs the unknown action together with its payload and replies null.
                    default:
                        LogHelper.WriteLog("未知操作请求: "+ action + "," + ((JObject)payload).ToString());
                        break;
                }
                return null;
                });
            });
            return form;
        }

        /// <summary>
        /// Creates the unmerge panel. Its handler answers three actions: reading the selected
        /// value, loading the saved options and unmerging.
        /// </summary>
        public static UserControl UnmergeContentUserControl()
        {
            string htmlPath = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "UnmergeContent.html")).AbsoluteUri;
            var form = new WebViewUserControl(htmlPath);
            form.RegisterHandler(async (action, payload, id) =>
            {
                return await RunOnExcelStaAsync(() =>
                {
                    var xlApp = Miravik.Common.ExcelHandler.Instance.xlApp;
                    switch (action)
                {
                    // Replies with the text of the top-left cell in the used visible part of the
                    // selection, or an empty string when nothing is selected, nothing is usable or
                    // reading fails.
                    case "GetSelectedCellValue":
                        {
                            Range range = null;
                            Range usedRange = null;
                            try
                            {
                                range = ((Application)xlApp).Selection as Range;
                                if (range == null) return "";
                                usedRange = GetUsedVisibleRange(range);
                                if (usedRange == null) return "";
                                // Value2 returns dates as serial numbers, so a date cell comes
                                // back as its number. Convert.ToString without a culture formats
                                // numbers in the current culture.
                                var cellValue = GetRangeCell(usedRange, 1, 1)?.Value2;
                                return cellValue == null ? "" : Convert.ToString(cellValue);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Info("取消合并读取选中单元格内容失败，返回空值: " + ex.Message);
                                return "";
                            }
                            finally
                            {
                                if (usedRange != null) ReleaseRange(usedRange);
                            }
                        }
                    // Replies with the saved option JSON, or "{}" when nothing is saved or reading
                    // fails. ToJToken wraps the text as a JSON string value, so the page receives
                    // it as text, not as a parsed object.
                    case "GetUnmergeContentState":
                        {
                            try
                            {
                                string savedJson = Miravik.Excel.Properties.Settings.Default.UnmergeContentJson ?? "";
                                if (string.IsNullOrEmpty(savedJson)) return "{}";
                                return savedJson;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Info("取消合并读取历史设置失败，使用空配置: " + ex.Message);
                                return "{}";
                            }
                        }
                    // Reads the unmerge options, with defaults for any missing key: "rowFirst",
                    // "Empty", an empty custom separator and ignoreBlank false. It then unmerges
                    // the prepared range, commits the undo pack and saves the options for the next
                    // GetUnmergeContentState.
                    case "Unmerge":
                        {
                            try
                            {
                                string orderOption = Convert.ToString(((JObject)payload)["orderOption"] ?? (JToken)"rowFirst");
                                string separatorOption = Convert.ToString(((JObject)payload)["separatorOption"] ?? (JToken)"Empty");
                                string customSeparator = Convert.ToString(((JObject)payload)["customSeparator"] ?? (JToken)"");
                                bool ignoreBlank = ReadBool(payload, "ignoreBlank", false);
                                var range = MergeContentHelper.GetContinuousRange(xlApp);
                                if (range == null) return null;
                                // The trimmed range replaces range and is snapshotted. On
                                // rejection the handler returns null without committing.
                                if (!TryPrepareRange(range, "取消合并", out range, MAX_MERGE_CONTENT_CELLS)) return null;
                                using (var ctx = new ExcelAppContext(xlApp))
                                {
                                    MergeContentHelper.UnmergeContent(xlApp, range, orderOption, separatorOption, customSeparator, ignoreBlank);
                                }
                                UnDoPack.Commit("撤销 取消合并单元格 操作");
                                InfoBox.ShowInfo("取消合并完成");
                                // The options are saved only after a successful unmerge. A failed
                                // save is only logged, so a finished unmerge is never reported as
                                // an error.
                                try
                                {
                                    var savedJson = new JObject
                                    {
                                        ["orderOption"] = (JToken)orderOption,
                                        ["separatorOption"] = (JToken)separatorOption,
                                        ["customSeparator"] = (JToken)(customSeparator ?? ""),
                                        ["ignoreBlank"] = (JToken)ignoreBlank
                                    };
                                    // Stores the same four keys that the Unmerge branch reads, so
                                    // the saved JSON can be sent back to the page as it is.
                                    Miravik.Excel.Properties.Settings.Default.UnmergeContentJson = savedJson.ToString();
                                    Miravik.Excel.Properties.Settings.Default.Save();
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error("保存取消合并设置失败", ex);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Commits under an incomplete label, so a failure after the
                                // snapshot still ends with a commit.
                                UnDoPack.Commit("撤销 未完成的取消合并 操作");
                                LogHelper.Error("取消合并失败", ex);
                                InfoBox.ShowError("取消合并失败：" + ex.Message);
                            }
                            break;
                        }
                    default:
                        LogHelper.WriteLog("未知操作请求: " + action + "," + ((JObject)payload).ToString());
                        break;
                }
                return null;
                });
            });
            return form;
        }

        /// <summary>
        /// 取消合并并填充内容
        /// </summary>
        /// <param name="app"></param>
        /// <param name="range"></param>
        /// <returns></returns>
        public static bool UnionCancel(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Range range)
        {
            // Unmerges every merged area in the range and writes the area's value into each of its
            // former cells. It returns true only when at least one merged area was found. Unlike
            // the panel actions, it takes no undo snapshot.
            if (app == null || range == null)
            {
                InfoBox.ShowError("未选择有效单元格区域。");
                return false;
            }

            // On success, range is replaced by the trimmed range. On rejection a message has
            // already been shown.
            if (!TryPrepareUnionCancelRange(range, "取消合并并填充内容", out range)) return false;

            // The current alert setting is saved so the finally block can restore it even when an
            // error is thrown.
            bool originalDisplayAlerts = app.DisplayAlerts;

            try
            {
                bool hasMerged = false;
                // Excel's dialogs are suppressed so the loop runs without prompts.
                app.DisplayAlerts = false;

                // 存储已处理过的合并单元格地址
                HashSet<string> processedAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Every cell of a merged area reports the same area, so its absolute address is
                // the key that keeps an area from being handled twice.
                ForEachBoundedCell(range, item =>
                {
                    if (item.MergeCells)
                    {
                        Range item2 = null;
                        Microsoft.Office.Interop.Excel.Range mergeRange = item.MergeArea;
                        Microsoft.Office.Interop.Excel.Worksheet sheet = mergeRange.Worksheet;
                        // The absolute A1 address serves both as the key for skipping repeats and
                        // as the means of fetching the same cells again after the merge is gone.
                        string address = mergeRange.Address[
                            Missing.Value,
                            Missing.Value,
                            Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1,
                            Missing.Value,
                            Missing.Value];

                        // 检查是否已处理过该合并区域
                        if (processedAddresses.Contains(address))
                            return;

                        processedAddresses.Add(address);
                        // Recorded so the caller can tell a range with no merged cells apart from
                        // a successful run.
                        hasMerged = true;

                        // 先取内容，再解合并
                        object v = item.Value;
                        string text = v == null ? "" : v.ToString();

                        item.UnMerge();

                        // Assigning a single value to a multi-cell range fills each cell. For
                        // example, "$A$1:$A$3" with "x" puts "x" in A1, A2 and A3.
                        item2 = sheet?.Range[address];
                        if (item2 == null)
                            return;

                        // 先解合并再给内容，防止给了内容之后，合并内容在中间
                        item2.Value = text;
                    }
                });

                // A range without merged areas gets an information message instead of a success
                // result.
                if (!hasMerged)
                {
                    InfoBox.ShowInfo("所选区域无合并数据，请重新选择。");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("取消合并(填充拆分)失败", ex);
                InfoBox.ShowError("取消合并失败：" + ex.Message);
                return false;
            }
            finally
            {
                // The alert setting is restored even when the body throws. A failed restore is
                // only logged.
                try { app.DisplayAlerts = originalDisplayAlerts; }
                catch (Exception ex) { LogHelper.Error($"恢复取消合并警告状态失败: {ex.Message}", ex); }
            }
        }

        /// <summary>
        /// 取消合并并按行拆分文本
        /// </summary>
        /// <param name="app"></param>
        /// <param name="range"></param>
        /// <returns></returns>
        public static bool UnionCancelRows(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Range range)
        {
            // Unmerges each merged area in the range. Multi-line text is spread one line per row
            // when the line count matches the area's row count; otherwise the whole text goes into
            // every cell, as in UnionCancel. It returns true only when a merged area was found,
            // and takes no undo snapshot.
            if (app == null || range == null)
            {
                InfoBox.ShowError("未选择有效单元格区域。");
                return false;
            }

            // On success, range is replaced by the trimmed range.
            if (!TryPrepareUnionCancelRange(range, "取消合并并按行填充", out range)) return false;

            bool originalDisplayAlerts = app.DisplayAlerts;

            try
            {
                bool hasMerged = false;
                app.DisplayAlerts = false;

                // 存储已处理过的合并单元格地址
                HashSet<string> processedAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                ForEachBoundedCell(range, item =>
                {
                    if (item.MergeCells)
                    {
                        Range mergeRange = null;
                        Range item2 = null;
                        mergeRange = item.MergeArea;
                        Worksheet sheet = mergeRange.Worksheet;
                        string address = mergeRange.Address[
                            Missing.Value,
                            Missing.Value,
                            XlReferenceStyle.xlA1,
                            Missing.Value,
                            Missing.Value];

                        // 检查是否已处理过该合并区域
                        if (processedAddresses.Contains(address))
                            return;

                        // Marks this area as handled, so any later cell that reports the same
                        // address is skipped.
                        processedAddresses.Add(address);
                        hasMerged = true;

                        // 取单元格内容（保留换行）
                        object v = item.Value;
                        string text = v == null ? "" : v.ToString();

                        // ★ 在 UnMerge 之前把合并区边界读下来
                        int sourceRows = GetRangeRowCount(mergeRange);

                        // sourceRows was read from the merge area before this call, so it reflects
                        // the original block.
                        item.UnMerge();

                        // 按地址重新获取原合并区域
                        item2 = sheet?.Range[address];
                        if (item2 == null)
                            return;

                        // Only text with a line break is considered for splitting. Single-line
                        // text always goes to the fallback fill below.
                        if (text.Contains("\n") || text.Contains("\r"))
                        {
                            // 优先按源区域行数拆分；如果行数异常则退回单格写入。
                            if (sourceRows > 0)
                            {
                                // For "x\r\ny\rz" the lines are "x", "y" and "z". A trailing break
                                // adds an empty last line, so "x\ny\n" counts as 3 lines.
                                String[] lines = SplitMergedTextLines(text);
                                // The lines are split only on an exact match. For A1:A3, "x\ny\nz"
                                // gives A1=x, A2=y and A3=z, while "x\ny" falls through and fills
                                // all three cells with the whole text.
                                if (sourceRows == lines.Length)
                                {
                                    for (int i = 0; i < lines.Length; i++)
                                        GetRangeCell(item2, i + 1, 1).Value = lines[i];
                                    return;
                                }
                            }
                        }
                        // Used when the text has no line break, the row count is unknown or the
                        // line count differs. The whole text fills each cell of the area.
                        item2.Value = text;
                    }
                });

                if (!hasMerged)
                {
                    InfoBox.ShowInfo("所选区域无合并数据，请重新选择。");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("取消合并(按行填充)失败", ex);
                InfoBox.ShowError("取消合并失败：" + ex.Message);
                return false;
            }
            finally
            {
                try { app.DisplayAlerts = originalDisplayAlerts; }
                catch (Exception ex) { LogHelper.Error($"恢复按行拆分警告状态失败: {ex.Message}", ex); }
            }
        }

        /// <summary>
        /// Creates the panel for merging identical cells. It supports picking a range, merging by a
        /// condition range and merging repeated values in the selection.
        /// </summary>
        public static UserControl MergeSameUserControl()
        {
            string htmlPath = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "MergeSame.html")).AbsoluteUri;
            var form = new WebViewUserControl(htmlPath);
            form.RegisterHandler(async (action, payload, id) =>
            {
                return await RunOnExcelStaAsync(() =>
                {
                    var xlApp = Miravik.Common.ExcelHandler.Instance.xlApp;
                    switch (action)
                {
                    // Unlike the merge panel's PickRange, this replies with the absolute address.
                    case "PickRange":
                        {
                            var range = MergeContentHelper.GetContinuousRange(xlApp);
                            return GetUsedVisibleRangeAddress(range, relativeAddress: false);
                        }
                    // Uses the same steps as the merge panel's condition merge: resolve both
                    // addresses, trim with the same-cells limit, check, snapshot the target, merge
                    // and commit.
                    case "MergeSameCellsByCondition":
                        {
                            Range conditionRange = null;
                            Range targetRange = null;
                            Range conditionVisibleRange = null;
                            Range targetVisibleRange = null;
                            try
                            {
                                string conditionArea = Convert.ToString(((JObject)payload)["conditionRange"]);
                                string targetArea = Convert.ToString((payload)["targetRange"]);

                                conditionRange = ExcelRangeHelper.GetRangeFromAddress(xlApp, conditionArea);
                                targetRange = ExcelRangeHelper.GetRangeFromAddress(xlApp, targetArea);
                                if (conditionRange == null || targetRange == null)
                                {
                                    InfoBox.ShowError("条件范围或目标范围无效");
                                    break;
                                }

                                conditionVisibleRange = GetUsedVisibleRange(conditionRange, MAX_MERGE_SAME_CELLS);
                                targetVisibleRange = GetUsedVisibleRange(targetRange, MAX_MERGE_SAME_CELLS);
                                if (conditionVisibleRange == null || targetVisibleRange == null)
                                {
                                    InfoBox.ShowError("条件范围或目标范围无有效数据");
                                    break;
                                }

                                if (IsRangeTooLarge(conditionVisibleRange, MAX_MERGE_SAME_CELLS)
                                    || IsRangeTooLarge(targetVisibleRange, MAX_MERGE_SAME_CELLS))
                                {
                                    InfoBox.ShowWarning("目标区域过大，已跳过条件合并");
                                    break;
                                }

                                if (HasMultipleAreas(conditionVisibleRange) || HasMultipleAreas(targetVisibleRange))
                                {
                                    InfoBox.ShowWarning("条件合并暂不支持不连续区域，请选择连续区域后再执行");
                                    break;
                                }

                                // Only the target range is snapshotted; the condition range is
                                // only read.
                                SnapshotRange(targetVisibleRange);
                                using (var ctx = new ExcelAppContext(xlApp))
                                {
                                    MergeContentHelper.MergeSameCellsByCondition(xlApp, conditionVisibleRange, targetVisibleRange);
                                }
                                UnDoPack.Commit("撤销 合并相同单元格(条件) 操作");
                                InfoBox.ShowInfo("条件合并完成");
                            }
                            catch (Exception ex)
                            {
                                UnDoPack.Commit("撤销 未完成的条件合并 操作");
                                LogHelper.Error("条件合并失败", ex);
                                InfoBox.ShowError("条件合并失败：" + ex.Message);
                            }
                            finally
                            {
                                ReleaseConditionMergeRanges(conditionRange, targetRange, conditionVisibleRange, targetVisibleRange);
                            }
                            break;
                        }
                    // Merges repeated values in the current selection in the direction the payload
                    // gives, after trimming it with the same-cells limit and snapshotting it.
                    case "MergeSameCells":
                        {
                            Range sel = null;
                            try
                            {
                                sel = GetUsedVisibleRange(((Application)xlApp).Selection as Range, MAX_MERGE_SAME_CELLS);
                                if (sel == null)
                                {
                                    InfoBox.ShowError("未选择有效区域");
                                    break;
                                }

                                // The direction string is passed to MergeSameCells unchanged; it
                                // is not checked here.
                                string direction = Convert.ToString((payload)["direction"]);
                                if (IsRangeTooLarge(sel, MAX_MERGE_SAME_CELLS))
                                {
                                    InfoBox.ShowWarning("目标区域过大，已跳过合并相同单元格");
                                    break;
                                }

                                if (HasMultipleAreas(sel))
                                {
                                    InfoBox.ShowWarning("合并相同单元格暂不支持不连续区域，请选择连续区域后再执行");
                                    break;
                                }

                                SnapshotRange(sel);
                                using (var ctx = new ExcelAppContext(xlApp))
                                {
                                    MergeContentHelper.MergeSameCells(xlApp, sel, direction);
                                }
                                UnDoPack.Commit("撤销 合并相同单元格 操作");
                                InfoBox.ShowInfo("合并相同单元格完成");
                            }
                            catch (Exception ex)
                            {
                                UnDoPack.Commit("撤销 未完成的合并相同单元格 操作");
                                LogHelper.Error("合并相同单元格失败", ex);
                                InfoBox.ShowError("合并相同单元格失败：" + ex.Message);
                            }
                            finally { if (sel != null) ReleaseRange(sel); }
                            break;
                        }
                    default:
                        LogHelper.WriteLog("未知操作请求: " + action + "," + ((JObject)payload).ToString());
                        break;
                }
                return null;
                });
            });
            return form;
        }

        /// <summary>
        /// Normalises CRLF and lone CR to LF, splits on LF and cleans each piece. Null gives one
        /// empty line, so callers always get at least one element.
        /// </summary>
        private static string[] SplitMergedTextLines(string value)
        {
            if (value == null) return new[] { string.Empty };
            string[] lines = value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++)
                lines[i] = CleanUnmergedLine(lines[i]);
            return lines;
        }

        private static string CleanUnmergedLine(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value
                .Replace("\u200B", string.Empty)
                .Replace("\u200C", string.Empty)
                .Replace("\u200D", string.Empty)
                .Replace("\uFEFF", string.Empty)
                .Trim(' ', '\t', '\u00A0', '\u3000');
        }

        /// <summary>
        /// Runs the action on ExcelStaDispatcher's thread and converts its result to a JToken. When
        /// the caller is already on that thread, the action runs inline instead of being queued
        /// onto the thread that is currently busy running it.
        /// </summary>
        private static Task<JToken> RunOnExcelStaAsync(Func<object> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var dispatcher = ExcelStaDispatcher.Instance;
            if (dispatcher.IsOnDispatcherThread)
                return Task.FromResult(ToJToken(action()));
            return dispatcher.InvokeAsync(() => ToJToken(action()));
        }

        /// <summary>
        /// Null stays null and a JToken passes through unchanged. Any other value is serialised, so
        /// an address string becomes a JSON string value.
        /// </summary>
        private static JToken ToJToken(object value)
        {
            if (value == null) return null;
            return value as JToken ?? JToken.FromObject(value);
        }
    }
}
