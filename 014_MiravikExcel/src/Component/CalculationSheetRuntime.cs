/*
 * Keeps the result column of calculation worksheets in step with the expressions in their formula
 * column. It does this from Excel events and from explicit apply, recalculate and preview calls.
 * Start hands out reference-counted leases on one HostSubscription per Application. Each host
 * marshals workbook and sheet events onto the STA dispatcher, which feeds HandleChange. Rows are
 * read into a per-worksheet SheetState cache, evaluated by CalculationFormulaEngine (host cell
 * formulas go through Excel itself), then written back with text highlight colours. Every write
 * path follows the same order: PrepareUndo, a WriteScope that suppresses events, an undo token,
 * snapshots, RequireExact, then writes, and finally Commit or Abort.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.Mix.Common;
using Miravik.Mix.Component;
using static Miravik.Excel.CalculationSheetPart;

namespace Miravik.Excel.Component
{
    public static partial class CalculationSheetRuntime
    {
        /// <summary>
        /// Per-worksheet cache entry. Structure holds the meta NamesHash seen at the last read,
        /// Rows holds the last row list read, and Status holds the text GetStatus returns; a newly
        /// created entry starts with the default status.
        /// </summary>
        private sealed class SheetState
        {
            public string Structure;
            public List<CalculationFormulaRow> Rows;
            public string Status = "待检查并重新计算";
        }

        /// <summary>
        /// Reference-counted handle on a shared host. Disposing it decrements the host's Users
        /// count, and the host is only disposed and dropped from Hosts when the count reaches zero.
        /// </summary>
        private sealed class Lease : IDisposable
        {
            private HostSubscription _host;

            public Lease(HostSubscription host)
            {
                _host = host;
            }

            public void Dispose()
            {
                // Nulling the field first makes a second Dispose a no-op, so one lease can never
                // decrement Users twice.
                var host = _host;
                _host = null;
                if (host != null && --host.Users <= 0)
                {
                    host.Dispose();
                    Hosts.Remove(host);
                }
            }
        }

        private sealed partial class HostSubscription : IDisposable
        {
            public readonly Application App;
            public int Users;
            private bool _applicationChange;
            private volatile bool _disposed;
            private readonly ExcelStaDispatcher _dispatcher;
            private readonly List<Worksheet> _fallbackSheets;

            /// <summary>
            /// Runs event work on the dispatcher thread: inline when already there, otherwise
            /// queued. The disposed flag is checked again inside the wrapper because the host may
            /// be disposed between queueing and running. Exceptions are logged and swallowed so a
            /// failing handler never propagates back into Excel's event call.
            /// </summary>
            private void Dispatch(Action action)
            {
                if (_disposed) return;
                Action wrapped = () =>
                {
                    if (_disposed) return;
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning("计算表格事件处理失败: " + ex.Message);
                    }
                };
                if (_dispatcher.IsOnDispatcherThread) wrapped();
                else _dispatcher.InvokeAsync(wrapped);
            }

            /// <summary>
            /// The _writing check drops events raised by this runtime's own writes, so writing
            /// results cannot trigger another recalculation. HandleChange checks the flag again
            /// when the queued action runs.
            /// </summary>
            private void Changed(object sheet, Range target)
            {
                if (!_writing) Dispatch(() => HandleChange(ResolveSheet(sheet as Worksheet), target));
            }

            /// <summary>
            /// Same path as Changed, for sheet-level change events that deliver only the range, so
            /// the worksheet is taken from target.Worksheet.
            /// </summary>
            private void FallbackChanged(Range target)
            {
                if (!_writing) Dispatch(() => HandleChange(ResolveSheet(target?.Worksheet), target));
            }

            /// <summary>
            /// Looks the worksheet up again by workbook name and sheet name through this host's
            /// App.Workbooks. A sheet whose parent is not a Workbook yields null, and callers treat
            /// null as "nothing to do".
            /// </summary>
            private Worksheet ResolveSheet(Worksheet sheet)
            {
                if (sheet == null) return null;
                Workbook wb = sheet.Parent as Workbook;
                if (wb == null) return null;
                return App.Workbooks[wb.Name].Worksheets[sheet.Name] as Worksheet;
            }

            private void Opened(Workbook workbook)
            {
                Dispatch(() => EnsureWorkbook(workbook));
            }

            /// <summary>
            /// Walks the workbook's sheets with 1-based COM indexing and lets Ensure handle each
            /// one. A failure is logged and stops the walk for this workbook only.
            /// </summary>
            private void EnsureWorkbook(Workbook workbook)
            {
                try
                {
                    Sheets sheets = App.Workbooks[workbook.Name].Worksheets;
                    for (int i = 1; i <= sheets.Count; i++) Ensure(sheets[i] as Worksheet);
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("计算表格打开检查失败: " + ex.Message);
                }
            }

            private void NewSheet(Workbook workbook, object sheet)
            {
                Dispatch(() => Ensure(ResolveSheet(sheet as Worksheet)));
            }

            /// <summary>
            /// Removing the whole state entry, Status included, before Ensure forces a fresh check
            /// every time a sheet is activated.
            /// </summary>
            private void Activated(object value)
            {
                Dispatch(() =>
                {
                    Worksheet sheet = ResolveSheet(value as Worksheet);
                    if (sheet == null) return;
                    States.Remove(sheet);
                    Ensure(sheet);
                });
            }

            /// <summary>
            /// Drops the cached state of every sheet in the closing workbook. The cancel flag is
            /// left untouched. Errors are swallowed because the workbook may already be gone when
            /// the queued action runs.
            /// </summary>
            private void Closing(Workbook workbook, ref bool cancel)
            {
                Dispatch(() =>
                {
                    try
                    {
                        foreach (Worksheet sheet in App.Workbooks[workbook.Name].Worksheets) States.Remove(sheet);
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// A data row paired with the highlight plan computed for its formula cell before any write
        /// takes place.
        /// </summary>
        private sealed class PreparedHighlight
        {
            public int Row;
            public CellHighlightPlan Plan;
        }

        /// <summary>
        /// Marks a write window. It saves EnableEvents and ScreenUpdating, turns both off, and sets
        /// _writing. The previous _writing value is kept so nested scopes restore the outer state
        /// rather than clearing it.
        /// </summary>
        private sealed class WriteScope : IDisposable
        {
            private readonly Application _app;
            private readonly bool _events;
            private readonly bool _screen;
            private readonly bool _previousWriting;

            public WriteScope(Application app)
            {
                _app = app;
                _events = app.EnableEvents;
                _screen = app.ScreenUpdating;
                _previousWriting = _writing;
                _writing = true;
                // If switching events or screen updating off fails, the flags are restored before
                // rethrowing, so a failed constructor leaves no suppressed state behind.
                try
                {
                    app.EnableEvents = false;
                    app.ScreenUpdating = false;
                }
                catch
                {
                    _writing = _previousWriting;
                    try { app.EnableEvents = _events; } catch { }
                    try { app.ScreenUpdating = _screen; } catch { }
                    throw;
                }
            }

            /// <summary>
            /// Each restore is attempted independently, so a failure on one property still restores
            /// the other and resets _writing.
            /// </summary>
            public void Dispose()
            {
                try { _app.EnableEvents = _events; } catch { }
                try { _app.ScreenUpdating = _screen; } catch { }
                _writing = _previousWriting;
            }
        }

        /// <summary>
        /// Upper bound on data rows below the title row. ReadRows, ApplyFormula and Preview enforce
        /// it, and LastRow allows 10000 rows beyond it when probing the used range under WPS.
        /// </summary>
        private const int MAX_DATA_ROWS = 50000;
        /// <summary>
        /// At most one subscription per Application instance. Start matches entries by reference.
        /// </summary>
        private static readonly List<HostSubscription> Hosts = new List<HostSubscription>();
        /// <summary>
        /// Keyed by worksheet object reference. Entries are created on demand by GetOrCreateValue
        /// and go away with their key object.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Worksheet, SheetState> States = new System.Runtime.CompilerServices.ConditionalWeakTable<Worksheet, SheetState>();
        /// <summary>
        /// Static, so it is shared by all hosts. While a WriteScope is open, every change event
        /// from any Application is ignored.
        /// </summary>
        private static volatile bool _writing;

        /// <summary>
        /// Initializes the handler and dispatcher on every call. It then reuses an existing host
        /// for this Application by bumping its Users count, or creates and registers a new one;
        /// both paths return a fresh Lease.
        /// </summary>
        public static IDisposable Start(Application app)
        {
            if (app == null) throw new ArgumentNullException("app");
            ExcelHandler.Initialize(app);
            ExcelStaDispatcher.Initialize(app);
            HostSubscription existing = Hosts.FirstOrDefault(h => h.App == app);
            if (existing != null)
            {
                existing.Users++;
                return new Lease(existing);
            }
            HostSubscription created = new HostSubscription(app);
            Hosts.Add(created);
            return new Lease(created);
        }

        /// <summary>
        /// Asks every registered host to Ensure the sheet. With no hosts registered this does
        /// nothing.
        /// </summary>
        public static void EnsureBound(Worksheet sheet)
        {
            foreach (HostSubscription host in Hosts) host.Ensure(sheet);
        }

        /// <summary>
        /// Removes the whole entry, so the next GetStatus on this sheet returns the default status
        /// again.
        /// </summary>
        public static void Invalidate(Worksheet sheet)
        {
            if (sheet != null) States.Remove(sheet);
        }

        /// <summary>
        /// A sheet with no entry gets one created here, so an unseen sheet reports the SheetState
        /// default status.
        /// </summary>
        public static string GetStatus(Worksheet sheet)
        {
            return sheet != null ? States.GetOrCreateValue(sheet).Status : "请选择计算表";
        }

        private static void SetStatus(Worksheet sheet, string status)
        {
            SheetState state = sheet != null ? States.GetOrCreateValue(sheet) : null;
            if (state != null) state.Status = status;
        }

        /// <summary>
        /// Automatic recalculation after a user edit. It drops the row cache and bails out on
        /// whole-row or whole-column edits. It only continues when the edit touches the formula,
        /// code or result column, or when some expression may reference host cells. A probe
        /// calculation without scratch cells then decides whether anything needs writing, and only
        /// then is the undo machinery started.
        /// </summary>
        public static void HandleChange(Worksheet sheet, Range target)
        {
            if (_writing || sheet == null || target == null) return;
            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                if (!MiravikSheet.IsCalculationSheet(sheet)) return;
                // Cleared first so the reads below never reuse rows cached before this edit.
                InvalidateRows(sheet);
                if (ShouldPreserveNativeUndo(sheet, target)) return;
                MiravikSheet.MiravikMeta meta = RequireMeta(sheet);
                List<CalculationFormulaRow> rows = ReadRows(sheet, meta, null, false);
                if (rows.Count == 0)
                {
                    SetStatus(sheet, "暂无计算式");
                    return;
                }
                bool referenceChanged = IntersectsColumn(target, meta.CalcCol) ||
                    IntersectsColumn(target, meta.CodeCol) ||
                    IntersectsColumn(target, meta.ResultCol);
                // An edit outside the three key columns can only change results when an expression
                // may refer to sheet cells; otherwise nothing can have changed.
                if (!referenceChanged && !rows.Any(r => HasHostDependency(r.Expression))) return;
                CalculationFormulaBatch probe = Calculate(sheet, meta, rows, false);
                List<string> issues = new List<string>();
                HighlightContext context = TryLoadHighlightContext(rows, issues);
                List<PreparedHighlight> preparedHighlights = PrepareHighlights(sheet, meta, rows, context, issues);
                // Nothing to write and no colour change, so status is updated without opening an
                // undo token or touching events.
                if (!probe.HasHostReferences && !probe.Results.Any(r => r.NeedsWrite) && preparedHighlights.Count == 0)
                {
                    UpdateStatus(sheet, probe);
                    AppendColorStatus(sheet, issues);
                    return;
                }
                PrepareUndo(sheet.Application);
                string token = null;
                bool captured = false;
                using (new WriteScope(sheet.Application))
                {
                    try
                    {
                        token = UnDoManager.Begin("MiravikShared");
                        SnapshotResults(token, sheet, meta, rows, probe);
                        preparedHighlights = SnapshotHighlights(sheet, meta, preparedHighlights, issues);
                        // Checked again because SnapshotHighlights can drop plans whose formatting
                        // could not be backed up, which may leave nothing to do.
                        if (!probe.HasHostReferences && !probe.Results.Any(r => r.NeedsWrite) && preparedHighlights.Count == 0)
                        {
                            UpdateStatus(sheet, probe);
                            AppendColorStatus(sheet, issues);
                            return;
                        }
                        RequireExact(token);
                        captured = true;
                        // Host-referencing rows are recalculated with scratch cells allowed only
                        // now, after the result cells are snapshotted, because scratch evaluation
                        // temporarily writes into those cells.
                        CalculationFormulaBatch batch = probe.HasHostReferences ? Calculate(sheet, meta, rows, true) : probe;
                        WriteResults(sheet, meta, batch);
                        ApplyHighlights(sheet, meta, preparedHighlights, issues);
                        UpdateStatus(sheet, batch);
                        AppendColorStatus(sheet, issues);
                        UnDoManager.Commit(token, "撤销 自动计算结果及文字颜色");
                        token = null;
                    }
                    finally
                    {
                        // A non-null token here means an exception occurred. Once snapshots were
                        // verified, the partial work is committed so it stays undoable; before
                        // that, the token is aborted.
                        if (token != null)
                        {
                            if (captured) UnDoManager.Commit(token, "撤销 未完成的自动计算");
                            else UnDoManager.Abort(token);
                        }
                        InvalidateRows(sheet);
                    }
                }
            }
            catch (Exception ex)
            {
                string status = "自动计算未完成：" + ex.Message;
                // Compared before SetStatus overwrites it, so the same failure message is shown to
                // the user only once in a row but still logged every time.
                bool repeatedFailure = GetStatus(sheet) == status;
                InvalidateRows(sheet);
                SetStatus(sheet, status);
                LogHelper.Error("计算表格自动计算失败: " + ex.Message, ex);
                if (!repeatedFailure) InfoBox.ShowWarning(status);
            }
            finally
            {
                if (timer.ElapsedMilliseconds >= 200)
                    LogHelper.Info("计算表格自动计算/着色耗时 " + timer.ElapsedMilliseconds + "ms");
            }
        }

        /// <summary>
        /// Returns true when the edit must be left to Excel's own undo: any area spanning all sheet
        /// rows (a whole column) or all sheet columns (a whole row). For example, selecting and
        /// editing an entire row gives an area whose column count equals the sheet's, which returns
        /// true. Any failure to inspect the areas also returns true and sets a status asking for
        /// manual recalculation.
        /// </summary>
        private static bool ShouldPreserveNativeUndo(Worksheet sheet, Range target)
        {
            try
            {
                int rows = Miravik.Common.ExcelRangeMetrics.GetRowCount(sheet.Rows), columns = Miravik.Common.ExcelRangeMetrics.GetColumnCount(sheet.Columns);
                Areas areas = target.Areas;
                int count = areas == null ? 0 : areas.Count;
                if (count <= 0) throw new InvalidOperationException("无法确认变更区域。");
                for (int index = 1; index <= count; index++)
                {
                    Range area = areas[index];
                    if (Miravik.Common.ExcelRangeMetrics.GetRowCount(area) >= rows || Miravik.Common.ExcelRangeMetrics.GetColumnCount(area) >= columns)
                    {
                        SetStatus(sheet, "检测到整行或整列变更，请检查并重新计算");
                        LogHelper.Info("计算表格检测到整行/整列结构变更，本次保留原生撤销并跳过自动回算");
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                SetStatus(sheet, "无法确认变更范围，已保留原生撤销，请检查并重新计算");
                LogHelper.Warning("计算表格无法确认变更范围，跳过自动回算: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Column test on each area as a half-open span [Column, Column + width). For an area C:E
        /// (columns 3 to 5, width 3), column 5 passes because 5 &lt; 6, and column 6 does not.
        /// </summary>
        private static bool IntersectsColumn(Range target, int column)
        {
            Areas areas = target.Areas;
            for (int index = 1; index <= areas.Count; index++)
            {
                Range area = areas[index];
                if (column >= area.Column && column < area.Column + Miravik.Common.ExcelRangeMetrics.GetColumnCount(area)) return true;
            }
            return false;
        }

        /// <summary>
        /// Treats any "!", ":" or "$", or any word of one to three letters followed by digits such
        /// as "A1" or "AB12", as a possible reference to sheet cells.
        /// </summary>
        private static bool HasHostDependency(string text)
        {
            return Regex.IsMatch(text ?? "", @"[!:$]|\b[A-Za-z]{1,3}[0-9]+\b");
        }

        /// <summary>
        /// Writes one expression into a single formula cell of this sheet and recalculates the
        /// sheet. The cell must be a single cell in the formula column, below the title row and
        /// within MAX_DATA_ROWS. Expressions longer than 32767 characters, the cell text limit, are
        /// refused. Rows are cloned so that substituting the new expression does not alter the
        /// cached list ReadRows returned.
        /// </summary>
        public static CalculationFormulaBatch ApplyFormula(Worksheet sheet, Range cell, string expression)
        {
            MiravikSheet.MiravikMeta meta = RequireMeta(sheet);
            if (cell == null || cell.Worksheet != sheet || cell.Areas.Count != 1 || Count(cell) != 1 ||
                cell.Row <= meta.TitleRow || cell.Row - meta.TitleRow > MAX_DATA_ROWS || cell.Column != meta.CalcCol)
                throw new InvalidOperationException("请选择当前计算表的一个计算公式单元格");
            if ((expression ?? "").Length > 32767) throw new InvalidOperationException("公式超过单元格可容纳的长度");
            RequireWritable(sheet, cell);
            List<CalculationFormulaRow> rows = ReadRows(sheet, meta, null, false)
                .Select(CloneRow).ToList();
            ReplaceInput(rows, cell.Row, meta.ResultCol, expression);
            List<string> issues = new List<string>();
            HighlightContext context = TryLoadHighlightContext(rows, issues);
            string token = null;
            bool captured = false;
            PrepareUndo(sheet.Application);
            using (new WriteScope(sheet.Application))
            {
                try
                {
                    token = UnDoManager.Begin("MiravikShared");
                    // No initial batch is passed, so every data row's result cell is snapshotted.
                    SnapshotResults(token, sheet, meta, rows);
                    // The formula cell's formatting must be fully backed up before writing;
                    // otherwise the whole operation stops before any cell changes.
                    if (!SnapshotFormulaFormatting(sheet, cell, issues))
                        throw new InvalidOperationException("无法完整备份输入格文字格式，已停止公式写入：" + string.Join("；", issues));
                    RequireExact(token);
                    captured = true;
                    // Text number format is set before the value so the expression is stored as
                    // plain text rather than parsed by Excel.
                    cell.NumberFormat = "@";
                    cell.Value2 = expression ?? "";
                    CalculationFormulaBatch batch = Calculate(sheet, meta, rows, true);
                    WriteResults(sheet, meta, batch);
                    // Only the edited cell is recoloured here, unlike the full highlight pass in
                    // HandleChange and Recalculate.
                    if (context != null) ApplyCurrentCellHighlight(cell, context, issues);
                    UpdateStatus(sheet, batch);
                    AppendColorStatus(sheet, issues);
                    UnDoManager.Commit(token, "撤销 录入公式及关联计算");
                    token = null;
                    return batch;
                }
                finally
                {
                    if (token != null)
                    {
                        if (captured) UnDoManager.Commit(token, "撤销 未完成的公式录入");
                        else UnDoManager.Abort(token);
                    }
                    InvalidateRows(sheet);
                }
            }
        }

        /// <summary>
        /// Explicit full recalculation. It binds the sheet, snapshots every result cell and every
        /// highlight to be applied, recalculates with scratch cells allowed, and tells the user the
        /// outcome: a warning when there are errors or colour issues, otherwise an info message.
        /// </summary>
        public static void Recalculate(Worksheet sheet)
        {
            MiravikSheet.MiravikMeta meta = RequireMeta(sheet);
            EnsureBound(sheet);
            List<CalculationFormulaRow> rows = ReadRows(sheet, meta, null, false);
            if (rows.Count == 0) { SetStatus(sheet, "暂无计算式"); return; }
            List<string> issues = new List<string>();
            HighlightContext context = TryLoadHighlightContext(rows, issues);
            List<PreparedHighlight> preparedHighlights = PrepareHighlights(sheet, meta, rows, context, issues);
            string token = null;
            bool captured = false;
            PrepareUndo(sheet.Application);
            using (new WriteScope(sheet.Application))
            {
                try
                {
                    token = UnDoManager.Begin("MiravikShared");
                    SnapshotResults(token, sheet, meta, rows);
                    preparedHighlights = SnapshotHighlights(sheet, meta, preparedHighlights, issues);
                    RequireExact(token);
                    captured = true;
                    CalculationFormulaBatch batch = Calculate(sheet, meta, rows, true);
                    WriteResults(sheet, meta, batch);
                    ApplyHighlights(sheet, meta, preparedHighlights, issues);
                    UpdateStatus(sheet, batch);
                    AppendColorStatus(sheet, issues);
                    UnDoManager.Commit(token, "撤销 检查并重新计算");
                    token = null;
                    if (batch.HasErrors || issues.Count > 0) InfoBox.ShowWarning(GetStatus(sheet));
                    else InfoBox.ShowInfo("计算表格已更新");
                }
                finally
                {
                    if (token != null)
                    {
                        if (captured) UnDoManager.Commit(token, "撤销 未完成的重新计算");
                        else UnDoManager.Abort(token);
                    }
                    InvalidateRows(sheet);
                }
            }
        }

        /// <summary>
        /// Evaluates an expression for one formula cell without writing anything. No host callback
        /// is passed to the engine, so references to sheet cells are not resolved through Excel
        /// here. First throws if the batch holds no result for that row.
        /// </summary>
        public static CalculationFormulaResult Preview(Worksheet sheet, Range cell, string expression)
        {
            MiravikSheet.MiravikMeta meta = RequireMeta(sheet);
            if (cell == null || cell.Worksheet != sheet || cell.Areas.Count != 1 || Count(cell) != 1 || cell.Column != meta.CalcCol ||
                cell.Row <= meta.TitleRow || cell.Row - meta.TitleRow > MAX_DATA_ROWS)
                throw new InvalidOperationException("请选择计算公式单元格");
            List<CalculationFormulaRow> rows = ReadRows(sheet, meta, null, false)
                .Select(CloneRow).ToList();
            ReplaceInput(rows, cell.Row, meta.ResultCol, expression);
            CalculationFormulaEngine engine = new CalculationFormulaEngine();
            CalculationFormulaBatch previewBatch = engine.Calculate(rows, null, null, null);
            return previewBatch.Results.First(r => r.Row == cell.Row);
        }

        /// <summary>
        /// Maps each non-blank code, case-insensitively, to its current result cell value as
        /// culture-formatted text. When codes repeat, the later row wins.
        /// </summary>
        public static Dictionary<string, string> Codes(Worksheet sheet)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (CalculationFormulaRow r in ReadRows(sheet, RequireMeta(sheet), null, false))
                if (!string.IsNullOrWhiteSpace(r.Code)) d[r.Code] = Convert.ToString(r.ExistingResult, CultureInfo.CurrentCulture);
            return d;
        }

        /// <summary>
        /// Substitutes the expression for the given row. A row that is not in the list yet, such as
        /// a cell below the last used row, is appended with its result address.
        /// </summary>
        private static void ReplaceInput(List<CalculationFormulaRow> rows, int row, int resultColumn, string expression)
        {
            CalculationFormulaRow r = rows.FirstOrDefault(x => x.Row == row);
            if (r == null) rows.Add(r = new CalculationFormulaRow { Row = row, ResultAddress = Address(row, resultColumn) });
            r.Expression = expression ?? "";
        }

        private static CalculationFormulaRow CloneRow(CalculationFormulaRow row)
        {
            return new CalculationFormulaRow
            {
                Row = row.Row,
                Code = row.Code,
                Expression = row.Expression,
                ExistingResult = row.ExistingResult,
                ResultAddress = row.ResultAddress
            };
        }

        /// <summary>
        /// Runs the engine with a callback that evaluates host formulas. The callback first tries
        /// sheet.Evaluate, except for ROW, COLUMN, CELL, INDIRECT and OFFSET, whose results depend
        /// on the cell they are evaluated in. If that yields no number and scratch use is allowed,
        /// it evaluates the formula in the row's own result cell.
        /// </summary>
        private static CalculationFormulaBatch Calculate(Worksheet sheet, MiravikSheet.MiravikMeta meta, List<CalculationFormulaRow> rows, bool mayUseScratch)
        {
            return new CalculationFormulaEngine().Calculate(rows, null, null, (row, formula) =>
            {
                double? cheap = null;
                if (!Regex.IsMatch(formula, @"\b(ROW|COLUMN|CELL|INDIRECT|OFFSET)\s*\(", RegexOptions.IgnoreCase))
                {
                    try { cheap = Numeric(sheet.Evaluate(formula)); }
                    catch { }
                }
                if (cheap.HasValue || !mayUseScratch) return cheap;
                double? result = null;
                WithRange(sheet, Address(row, meta.ResultCol), scratch =>
                {
                    RequireWritable(sheet, scratch);
                    // The original formula, value and number format are captured so the finally
                    // block can restore the scratch cell: its formula if it had one, otherwise its
                    // value.
                    object oldFormula = scratch.Formula, oldValue = scratch.Value2, oldFormat = scratch.NumberFormat;
                    bool had = Convert.ToBoolean(scratch.HasFormula);
                    try
                    {
                        // General format is set first so the temporary formula is calculated
                        // instead of being stored as text.
                        scratch.NumberFormat = "General";
                        scratch.Formula = formula;
                        scratch.Calculate();
                        result = Numeric(scratch.Value2);
                    }
                    finally
                    {
                        if (had) scratch.Formula = oldFormula; else scratch.Value2 = oldValue;
                        scratch.NumberFormat = oldFormat;
                    }
                });
                return result;
            });
        }

        /// <summary>
        /// Converts a COM cell value to a finite double, or null. Nulls, error wrappers, booleans,
        /// arrays and int values from 2000 to 2048 are rejected. Anything else is formatted and
        /// parsed with invariant culture, so the string "3.5" gives 3.5, while NaN and infinity
        /// give null.
        /// </summary>
        private static double? Numeric(object value)
        {
            if (value == null || value is ErrorWrapper || value is bool || value is Array || (value is int n && n >= 2000 && n <= 2048)) return null;
            double d;
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out d) && !double.IsNaN(d) && !double.IsInfinity(d) ? d : (double?)null;
        }

        /// <summary>
        /// Refreshes the sheet metadata. It requires a calculation sheet whose title row and three
        /// key columns are at least 1, with the formula, code and result columns all different.
        /// </summary>
        private static MiravikSheet.MiravikMeta RequireMeta(Worksheet sheet)
        {
            MiravikSheet.MiravikMeta meta = MiravikSheet.GetOrRefreshMeta(sheet, true);
            if (meta == null || !meta.IsCalcSheet || meta.CalcCol < 1 || meta.CodeCol < 1 || meta.ResultCol < 1 || meta.TitleRow < 1 ||
                new[] { meta.CalcCol, meta.CodeCol, meta.ResultCol }.Distinct().Count() != 3)
                throw new InvalidOperationException("无法识别计算表结构，请检查计算公式、结果、代号列是否完整");
            return meta;
        }

        /// <summary>
        /// Builds one CalculationFormulaRow per data row from the title row + 1 down to the lowest
        /// last row among the three key columns, and stores that list in the sheet's state. The
        /// returned list is the cached instance itself, so callers that modify rows clone them
        /// first. With useCache false the list is always rebuilt and fully read.
        /// </summary>
        private static List<CalculationFormulaRow> ReadRows(Worksheet sheet, MiravikSheet.MiravikMeta meta, Range edited, bool useCache)
        {
            SheetState state = States.GetOrCreateValue(sheet);
            int last = Math.Max(LastRow(sheet, meta.CalcCol), Math.Max(LastRow(sheet, meta.CodeCol), LastRow(sheet, meta.ResultCol)));
            int first = meta.TitleRow + 1;
            // Zero data rows still refreshes the cache with an empty list and the current
            // structure hash.
            if (last < first) { state.Rows = new List<CalculationFormulaRow>(); state.Structure = meta.NamesHash; return state.Rows; }
            if (last - first + 1 > MAX_DATA_ROWS) throw new InvalidOperationException("计算数据区超过50000行，请拆分计算表后重算");
            bool cacheReady = useCache && state.Rows != null && state.Structure == meta.NamesHash && state.Rows.Count == last - first + 1;
            // The partial range applies only with a ready cache and an edited range, clipped to
            // the data rows. For example, data rows 5 to 100 and an edit of rows 3 to 7 give a
            // read of rows 5 to 7.
            int readFirst = cacheReady && edited != null ? Math.Max(first, edited.Row) : first;
            int readLast = cacheReady && edited != null ? Math.Min(last, edited.Row + Miravik.Common.ExcelRangeMetrics.GetRowCount(edited) - 1) : last;
            if (cacheReady && edited == null) return state.Rows;
            if (!cacheReady)
            {
                state.Rows = Enumerable.Range(first, last - first + 1).Select(r => new CalculationFormulaRow
                {
                    Row = r,
                    ResultAddress = Address(r, meta.ResultCol)
                }).ToList();
            }
            foreach (int col in new[] { meta.CodeCol, meta.CalcCol, meta.ResultCol })
            {
                if (readLast < readFirst) continue;
                object raw = null;
                // One bulk Value2 read per column. A single-cell range returns a scalar rather
                // than an array, which is why the raw value is used directly when the array cast
                // fails.
                WithRange(sheet, Address(readFirst, col) + ":" + Address(readLast, col), range => { raw = range.Value2; });
                object[,] a = raw as object[,];
                for (int r = readFirst; r <= readLast; r++)
                {
                    // Indexes relative to the array's own lower bounds. Row r maps to list index r
                    // - first, so with first = 5, row 7 is state.Rows[2].
                    object value = a == null ? raw : a[r - readFirst + a.GetLowerBound(0), a.GetLowerBound(1)];
                    CalculationFormulaRow row = state.Rows[r - first];
                    if (col == meta.CodeCol) row.Code = Convert.ToString(value)?.Trim();
                    else if (col == meta.CalcCol) row.Expression = Convert.ToString(value) ?? "";
                    else row.ExistingResult = value;
                }
            }
            state.Structure = meta.NamesHash;
            return state.Rows;
        }

        /// <summary>
        /// Finds the last used row of a column with End(xlUp) from the sheet's bottom cell. Under
        /// WPS, a result of 1 or less is checked again by scanning the used range.
        /// </summary>
        private static int LastRow(Worksheet sheet, int column)
        {
            int last = 0;
            WithRange(sheet, Address(Miravik.Common.ExcelRangeMetrics.GetRowCount(sheet.Rows), column), cell => last = cell.get_End(XlDirection.xlUp).Row);
            if (last > 1 || !MiravikInfo.IsWps()) return last;
            // Some WPS versions report A1 for an empty column after End(xlUp);
            // bulk-read only the bounded used-range instead of 50,000 cells.
            Range used = sheet.UsedRange;
            int bottom = used.Row + Miravik.Common.ExcelRangeMetrics.GetRowCount(used) - 1;
            // Refuses to bulk-read more than 60000 rows while probing.
            if (bottom > MAX_DATA_ROWS + 10000) throw new InvalidOperationException("WPS无法确定有效末行，请整理工作表范围后重算");
            WithRange(sheet, Address(1, column) + ":" + Address(Math.Max(1, bottom), column), range =>
            {
                object raw = range.Value2;
                object[,] values = raw as object[,];
                // A single-cell read gives a scalar, so the last row is 1 when it holds anything
                // and 0 otherwise.
                if (values == null) { last = raw != null ? 1 : 0; return; }
                for (int i = values.GetUpperBound(0); i >= values.GetLowerBound(0); i--)
                    if (!string.IsNullOrEmpty(Convert.ToString(values[i, values.GetLowerBound(1)])))
                    { last = i - values.GetLowerBound(0) + 1; break; }
            });
            return last;
        }

        /// <summary>
        /// Under Excel, the native undo bridge must be ready before any write; under WPS this step
        /// is skipped.
        /// </summary>
        private static void PrepareUndo(Application app)
        {
            if (!MiravikInfo.IsWps() && !UnDoManager.PrepareNativeUndoBridge(app))
                throw new InvalidOperationException("Excel 撤销桥未加载，请检查 MiravikUnDo.xla 后再提交公式");
        }

        /// <summary>
        /// Snapshots the result cells that may change. That is every data row when no probe batch
        /// is given or when it has host references, and otherwise only the rows it marks
        /// NeedsWrite. Rows are grouped into contiguous blocks, so rows 5, 6, 7 and 10 become
        /// ranges 5:7 and 10:10.
        /// </summary>
        private static void SnapshotResults(string token, Worksheet sheet, MiravikSheet.MiravikMeta meta, List<CalculationFormulaRow> rows, CalculationFormulaBatch initial = null)
        {
            if (rows.Count == 0) return;
            List<int> changedRows = initial == null || initial.HasHostReferences
                ? rows.Select(r => r.Row).OrderBy(r => r).ToList()
                : initial.Results.Where(r => r.NeedsWrite).Select(r => r.Row).OrderBy(r => r).ToList();
            for (int start = 0; start < changedRows.Count;)
            {
                int first = changedRows[start], last = first;
                while (++start < changedRows.Count && changedRows[start] == last + 1) last = changedRows[start];
                WithRange(sheet, Address(first, meta.ResultCol) + ":" + Address(last, meta.ResultCol), range =>
                {
                    RequireWritable(sheet, range);
                    UnDoManager.SnapshotRangeLite(token, sheet.Name, range, UnDoOperationType.Value, null, false, false);
                });
            }
            // Registers callbacks that clear the row cache when the token is undone or redone, so
            // the next read sees the restored cells.
            UnDoManager.SnapshotCallback(token, sheet.Parent as Workbook, () => InvalidateRows(sheet), "刷新计算表缓存", () => InvalidateRows(sheet));
        }

        /// <summary>
        /// A failure to build the colour context is recorded as an issue and returns null, which
        /// turns highlighting off for this run.
        /// </summary>
        private static HighlightContext TryLoadHighlightContext(List<CalculationFormulaRow> rows, List<string> issues)
        {
            try { return CreateHighlightContext(rows.Select(r => r.Code), null); }
            catch (Exception ex) { AddColorIssue(issues, "颜色设置读取失败：" + ex.Message); return null; }
        }

        /// <summary>
        /// Computes highlight plans before any write. Rows with no expression or no highlight runs
        /// are skipped, preparation failures are recorded as issues, and only plans that actually
        /// need highlighting are kept.
        /// </summary>
        private static List<PreparedHighlight> PrepareHighlights(Worksheet sheet, MiravikSheet.MiravikMeta meta, List<CalculationFormulaRow> rows, HighlightContext context, List<string> issues)
        {
            List<PreparedHighlight> result = new List<PreparedHighlight>();
            if (context == null) return result;
            foreach (CalculationFormulaRow row in rows)
            {
                if (string.IsNullOrEmpty(row.Expression) || BuildHighlightRuns(row.Expression, context).Count == 0) continue;
                WithRange(sheet, Address(row.Row, meta.CalcCol), cell =>
                {
                    CellHighlightPlan plan;
                    string reason;
                    if (!TryPrepareHighlight(cell, context, out plan, out reason)) { AddColorIssue(issues, "第" + row.Row + "行：" + reason); return; }
                    if (plan != null && plan.NeedsHighlighting) result.Add(new PreparedHighlight { Row = row.Row, Plan = plan });
                });
            }
            return result;
        }

        /// <summary>
        /// Keeps only the plans whose formula cell formatting could be snapshotted, so every colour
        /// change that gets applied can also be undone.
        /// </summary>
        private static List<PreparedHighlight> SnapshotHighlights(Worksheet sheet, MiravikSheet.MiravikMeta meta, List<PreparedHighlight> plans, List<string> issues)
        {
            List<PreparedHighlight> ready = new List<PreparedHighlight>();
            foreach (PreparedHighlight plan in plans)
                WithRange(sheet, Address(plan.Row, meta.CalcCol), cell =>
                {
                    if (SnapshotFormulaFormatting(sheet, cell, issues)) ready.Add(plan);
                });
            return ready;
        }

        /// <summary>
        /// Takes a separate undo snapshot of one formula cell's text formatting and commits it
        /// under its own token. Cells with more than 512 characters skip straight to the second
        /// attempt. A failure on the first attempt is swallowed and retried with the differing flag
        /// set. A failure on the second attempt, or a protected or merged cell, is recorded as an
        /// issue and returns false.
        /// </summary>
        private static bool SnapshotFormulaFormatting(Worksheet sheet, Range cell, List<string> issues)
        {
            try
            {
                RequireWritable(sheet, cell);
                for (int attempt = ((Convert.ToString(cell.Value2) ?? "").Length > 512 ? 1 : 0); attempt < 2; attempt++)
                {
                    string token = null;
                    try
                    {
                        token = UnDoManager.Begin("MiravikShared");
                        UnDoManager.SnapshotRange(token, sheet.Name, cell, UnDoOperationType.Value, null,
                            false, false, false, true, true, attempt == 1,
                            false, false, false, false, false, false, false, false);
                        RequireExact(token);
                        UnDoManager.Commit(token, "文字颜色快照");
                        token = null;
                        return true;
                    }
                    catch when (attempt == 0) { }
                    finally { if (token != null) UnDoManager.Abort(token); }
                }
                return false;
            }
            catch (Exception ex)
            {
                AddColorIssue(issues, "第" + cell.Row + "行颜色未改动：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Applies the prepared plans cell by cell. Failures are recorded as issues and do not stop
        /// the remaining rows.
        /// </summary>
        private static void ApplyHighlights(Worksheet sheet, MiravikSheet.MiravikMeta meta, List<PreparedHighlight> plans, List<string> issues)
        {
            foreach (PreparedHighlight item in plans)
                WithRange(sheet, Address(item.Row, meta.CalcCol), cell =>
                {
                    bool changed;
                    string reason;
                    if (!TryApplyHighlightPlan(cell, item.Plan, out changed, out reason)) AddColorIssue(issues, "第" + item.Row + "行：" + reason);
                });
        }

        /// <summary>
        /// Prepares and applies a highlight for one cell in a single step; either failure is
        /// recorded as an issue rather than thrown.
        /// </summary>
        private static void ApplyCurrentCellHighlight(Range cell, HighlightContext context, List<string> issues)
        {
            CellHighlightPlan plan;
            string reason;
            if (!TryPrepareHighlight(cell, context, out plan, out reason)) { AddColorIssue(issues, "第" + cell.Row + "行：" + reason); return; }
            bool changed;
            if (plan != null && plan.NeedsHighlighting && !TryApplyHighlightPlan(cell, plan, out changed, out reason))
                AddColorIssue(issues, "第" + cell.Row + "行：" + reason);
        }

        /// <summary>
        /// Keeps at most four distinct reasons and logs each reason once, when it is added.
        /// </summary>
        private static void AddColorIssue(List<string> issues, string reason)
        {
            if (issues.Count >= 4 || issues.Contains(reason)) return;
            issues.Add(reason);
            LogHelper.Warning("计算表格文字颜色：" + reason);
        }

        /// <summary>
        /// Appends only the first issue to the current status text, so it must run after
        /// UpdateStatus, which replaces the status.
        /// </summary>
        private static void AppendColorStatus(Worksheet sheet, List<string> issues)
        {
            if (issues.Count > 0) SetStatus(sheet, GetStatus(sheet) + "；部分文字颜色未更新：" + issues[0]);
        }

        /// <summary>
        /// Throws while captured is still false, so the caller aborts the token instead of
        /// committing a snapshot that cannot restore exactly.
        /// </summary>
        private static void RequireExact(string token)
        {
            string reason;
            if (!UnDoManager.CanRestoreExactly(token, out reason)) throw new InvalidOperationException("无法建立完整撤销快照：" + reason);
        }

        /// <summary>
        /// Rejects protected sheets. Any MergeCells value other than a boolean false is rejected
        /// too, including the non-boolean value a partly merged range reports.
        /// </summary>
        private static void RequireWritable(Worksheet sheet, Range range)
        {
            if (sheet.ProtectContents) throw new InvalidOperationException("请先取消工作表保护后计算");
            object merged = range.MergeCells;
            if (!(merged is bool) || (bool)merged) throw new InvalidOperationException("计算输入和结果区域不能包含合并单元格");
        }

        /// <summary>
        /// Writes changed results in blocks of consecutive rows, each block capped at 512 cells.
        /// Changes on rows 5 to 600 are written as 5:516 and then 517:600. Under WPS, a failed bulk
        /// write falls back to writing each cell of the block separately.
        /// </summary>
        private static void WriteResults(Worksheet sheet, MiravikSheet.MiravikMeta meta, CalculationFormulaBatch batch)
        {
            List<CalculationFormulaResult> changes = batch.Results.Where(r => r.NeedsWrite).OrderBy(r => r.Row).ToList();
            for (int start = 0; start < changes.Count;)
            {
                int first = start, firstRow = changes[start].Row;
                do ; while (++start < changes.Count && changes[start].Row == changes[start - 1].Row + 1 && start - first < 512);
                int count = start - first;
                object[,] values = new object[count, 1];
                for (int i = 0; i < count; i++) values[i, 0] = changes[first + i].OutputValue;
                WithRange(sheet, Address(firstRow, meta.ResultCol) + ":" + Address(firstRow + count - 1, meta.ResultCol), range =>
                {
                    RequireWritable(sheet, range);
                    try { range.Value2 = values; }
                    catch when (MiravikInfo.IsWps()) { for (int i = 0; i < count; i++) { int item = i; WithRange(sheet, Address(firstRow + item, meta.ResultCol), cell => cell.Value2 = values[item, 0]); } }
                });
            }
        }

        /// <summary>
        /// Counts dependency errors. When there are any, the status names the first error's row and
        /// message; otherwise it notes whether cross-sheet sources may need a manual recalculation.
        /// </summary>
        private static void UpdateStatus(Worksheet sheet, CalculationFormulaBatch batch)
        {
            List<CalculationFormulaResult> errors = batch.Results.Where(r => r.State == CalculationValueState.DependencyError).ToList();
            SetStatus(sheet, errors.Count == 0
                ? batch.HasHostReferences ? "已更新；跨表或跨工作簿来源变化后请重新计算" : "已更新"
                : "存在" + errors.Count + "处错误：第" + errors[0].Row + "行，" + errors[0].Error);
        }

        /// <summary>
        /// Clears only the cached rows and keeps Status, unlike Invalidate.
        /// </summary>
        private static void InvalidateRows(Worksheet sheet)
        {
            if (sheet != null) States.GetOrCreateValue(sheet).Rows = null;
        }

        private static long Count(Range range) { return Miravik.Common.ExcelRangeMetrics.GetCellCount(range); }
        /// <summary>
        /// A1-style address: the column name followed by the row number formatted with invariant
        /// culture.
        /// </summary>
        private static string Address(int row, int column) { return ExcelColumnNameFromIndex(column) + row.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Gets a range by address, runs the action, and releases the COM wrapper afterwards even
        /// when the action throws. The range must not be kept or used after the callback returns.
        /// </summary>
        private static void WithRange(Worksheet sheet, string address, Action<Range> action)
        {
            Range range = null;
            try { range = sheet.get_Range(address); action(range); }
            finally { if (range != null && Marshal.IsComObject(range)) Marshal.ReleaseComObject(range); }
        }
    }
}
