/*
 * Gives each Miravik Excel change one undo token from UnDoManager. Each Begin factory opens a
 * token, also stores it in UnDoManager.token, records snapshots of what the operation will touch
 * plus the window view, and checks CanRestoreExactly. Any failure aborts the token and rethrows,
 * so callers get either a fully snapshotted transaction or an exception. The caller then makes its
 * changes and ends the transaction once, with a Commit variant or Abort, and the _finished flag
 * stops any later ending from reaching UnDoManager again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Miravik.Mix.Common;
using B = Miravik.License.BusinessOperation;

namespace MelraTec.Common
{
    /// <summary>
    /// Miravik 对外统一的 Excel 撤销事务门面。
    /// 业务代码只表达“改哪些区域 / 整本工作表 / 新建工作簿”的意图；
    /// 实际的原生撤销快照、栈登记、原子提交与危险状态兜底全部由底层
    /// <see cref="Miravik.Mix.Common.UnDoManager"/> 负责，保证“对 Miravik 造成的变更都能撤销”。
    /// </summary>
    public sealed class ExcelUndoTransaction
    {
        /// <summary>
        /// Key passed to every UnDoManager call for this transaction.
        /// </summary>
        private readonly string _token;
        private readonly string _operationName;
        /// <summary>
        /// Set by every ending. After that, Commit, CommitIncomplete and Abort return silently,
        /// while CommitAndVerify and TrackCreatedWorkbook throw.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Value of B.Current at construction. The commit methods call Record on it with
        /// "succeeded" or "failed" and skip it when it is null; Abort never records.
        /// </summary>
        private readonly B _telemetryOperation;

        /// <summary>
        /// Private so that a transaction exists only through a Begin factory, after its token is
        /// opened.
        /// </summary>
        private ExcelUndoTransaction(string token, string operationName)
        {
            _token = token;
            _operationName = operationName;
            _telemetryOperation = B.Current;
        }

        public static ExcelUndoTransaction BeginRange(Microsoft.Office.Interop.Excel.Range range, string operationName)
        {
            if (range == null)
            {
                throw new ArgumentNullException(nameof(range));
            }

            string token = UnDoManager.Begin("MelraTec");
            // The static field is overwritten on each Begin, so once another transaction begins it
            // holds that newer token rather than this one.
            UnDoManager.token = token;
            var transaction = new ExcelUndoTransaction(token, operationName);
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            Microsoft.Office.Interop.Excel.Application application = null;

            try
            {
                worksheet = range.Worksheet;
                application = GetHostApplication(range);
                // Only the given range is snapshotted, keyed by the name of its worksheet.
                UnDoManager.SnapshotRange(token, worksheet.Name, range);
                UnDoManager.SnapshotWindowView(token, application);
                if (!UnDoManager.CanRestoreExactly(token))
                {
                    throw new InvalidOperationException("无法创建可完整恢复的 Excel 撤销快照");
                }

                return transaction;
            }
            catch
            {
                // Abort releases the token and marks the transaction finished before the original
                // exception is rethrown unchanged.
                transaction.Abort();
                throw;
            }
        }

        public static ExcelUndoTransaction BeginWorksheetCollection(Microsoft.Office.Interop.Excel.Workbook workbook, string operationName)
        {
            if (workbook == null)
            {
                throw new ArgumentNullException(nameof(workbook));
            }

            string token = UnDoManager.Begin("MelraTec");
            UnDoManager.token = token;
            var transaction = new ExcelUndoTransaction(token, operationName);
            Microsoft.Office.Interop.Excel.Application application = null;

            try
            {
                application = GetHostApplication(workbook);
                // The workbook is activated before SnapshotWorksheetCollection, which receives
                // only the token and no workbook.
                workbook.Activate();
                UnDoManager.SnapshotWorksheetCollection(token);
                UnDoManager.SnapshotWindowView(token, application);
                if (!UnDoManager.CanRestoreExactly(token))
                {
                    throw new InvalidOperationException("无法创建可完整恢复的工作表集合撤销快照");
                }

                return transaction;
            }
            catch
            {
                transaction.Abort();
                throw;
            }
        }

        public static ExcelUndoTransaction BeginWorksheetState(Microsoft.Office.Interop.Excel.Worksheet worksheet, string operationName)
        {
            if (worksheet == null)
            {
                throw new ArgumentNullException(nameof(worksheet));
            }

            string token = UnDoManager.Begin("MelraTec");
            UnDoManager.token = token;
            var transaction = new ExcelUndoTransaction(token, operationName);
            Microsoft.Office.Interop.Excel.Workbook workbook = null;
            Microsoft.Office.Interop.Excel.Application application = null;
            Microsoft.Office.Interop.Excel.Sheets sheets = null;
            var originalSheets = new List<Microsoft.Office.Interop.Excel.Worksheet>();
            try
            {
                workbook = worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook;
                application = GetHostApplication(worksheet);
                if (workbook != null)
                {
                    workbook.Activate();
                }

                worksheet.Activate();
                // Contents, workbook names, this sheet's names, window view and sheet collection
                // are all captured before the per-sheet backups below.
                UnDoManager.SnapshotWorkbookContents(token, workbook);
                UnDoManager.SnapshotWorkbookNames(token, workbook);
                UnDoManager.SnapshotWorksheetNames(token, worksheet);
                UnDoManager.SnapshotWindowView(token, application);
                UnDoManager.SnapshotWorksheetCollection(token);

                sheets = workbook.Worksheets;
                // Excel collections are 1-based, so the loop runs from 1 to Count inclusive; the
                // pattern match skips any item that is not a Worksheet.
                for (int index = 1; index <= sheets.Count; index++)
                {
                    if (sheets[index] is Microsoft.Office.Interop.Excel.Worksheet originalSheet)
                    {
                        originalSheets.Add(originalSheet);
                    }
                }

                // A false result means the sheet backups could not be made, which fails the whole
                // Begin.
                if (!UnDoManager.SnapshotWorksheetReplacements(token, workbook, originalSheets))
                {
                    throw new InvalidOperationException("无法创建可完整恢复的工作表备份");
                }

                // The reason from UnDoManager is appended to the message so that the failed check
                // can be identified.
                if (!UnDoManager.CanRestoreExactly(token, out string reason))
                {
                    throw new InvalidOperationException("无法创建可完整恢复的工作表撤销快照：" + reason);
                }

                return transaction;
            }
            catch
            {
                transaction.Abort();
                throw;
            }
        }

        /// <summary>
        /// ownerWorkbook may be null; only createdWorkbook is required.
        /// </summary>
        public static ExcelUndoTransaction BeginCreatedWorkbook(
            Microsoft.Office.Interop.Excel.Workbook ownerWorkbook,
            Microsoft.Office.Interop.Excel.Workbook createdWorkbook,
            string operationName)
        {
            if (createdWorkbook == null)
            {
                throw new ArgumentNullException(nameof(createdWorkbook));
            }

            string token = UnDoManager.Begin("MelraTec");
            UnDoManager.token = token;
            var transaction = new ExcelUndoTransaction(token, operationName);
            Microsoft.Office.Interop.Excel.Application application = null;

            try
            {
                application = GetHostApplication(createdWorkbook);
                UnDoManager.SnapshotCreatedWorkbook(token, ownerWorkbook, createdWorkbook);
                UnDoManager.SnapshotWindowView(token, application);
                if (!UnDoManager.CanRestoreExactly(token))
                {
                    throw new InvalidOperationException("无法创建新建工作簿撤销快照");
                }

                return transaction;
            }
            catch
            {
                // On failure the new workbook is closed without saving and the owner is
                // reactivated. Each step has its own empty catch, so a failure there neither skips
                // the Abort nor replaces the original exception.
                try { createdWorkbook.Close(false); } catch { }
                try { ownerWorkbook?.Activate(); } catch { }
                transaction.Abort();
                throw;
            }
        }

        /// <summary>通过模板创建工作簿，并保持模板文件本身不被改写。</summary>
        public static Microsoft.Office.Interop.Excel.Workbook OpenWorkbookFromTemplate(
            Microsoft.Office.Interop.Excel.Application app,
            string filePath)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("模板文件路径不能为空", nameof(filePath));
            }

            try
            {
                // Workbooks.Add with a file name creates a new workbook based on that file,
                // leaving the file itself untouched.
                return app.Workbooks.Add(filePath);
            }
            catch
            {
                // Any failure of Add falls back to opening the file read-only; an exception from
                // Open reaches the caller.
                return app.Workbooks.Open(
                    Filename: filePath,
                    ReadOnly: true);
            }
        }

        public void Commit()
        {
            if (_finished) return;
            // _finished is set only after UnDoManager.Commit returns, so if Commit throws, the
            // transaction is still open and Abort can still run.
            UnDoManager.Commit(_token, $"撤销 {_operationName} 操作");
            _finished = true;
            _telemetryOperation?.Record("succeeded");
        }

        /// <summary>提交 Excel 撤销并确认登记在目标工作簿的本线程原生撤销栈顶。</summary>
        public bool CommitVerified(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            var completed = CommitAndVerify(workbook, $"撤销 {_operationName} 操作");
            // Success is recorded only when the commit is verified; a false result records
            // nothing.
            if (completed) _telemetryOperation?.Record("succeeded");
            return completed;
        }

        public bool CommitIncompleteVerified(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            var committed = CommitAndVerify(workbook, $"撤销 未完成的 {_operationName} 操作");
            // Failure is recorded whatever the verification returns.
            _telemetryOperation?.Record("failed");
            return committed;
        }

        private bool CommitAndVerify(Microsoft.Office.Interop.Excel.Workbook workbook, string title)
        {
            if (workbook == null) throw new ArgumentNullException(nameof(workbook));
            // Unlike Commit, a second ending here throws instead of returning.
            if (_finished) throw new InvalidOperationException("撤销事务已经结束，无法再次登记。");
            try
            {
                UnDoManager.Commit(_token, title);
                // True only if UnDoManager reports the token as committed for this workbook.
                return UnDoManager.IsOperationCommitted(_token, workbook);
            }
            finally
            {
                // The flag is set even when Commit or the check throws, so the token is never
                // committed twice.
                _finished = true;
            }
        }

        public void TrackCreatedWorkbook(
            Microsoft.Office.Interop.Excel.Workbook ownerWorkbook,
            Microsoft.Office.Interop.Excel.Workbook createdWorkbook)
        {
            // A created workbook can only be added while the transaction is open.
            if (_finished)
            {
                throw new InvalidOperationException("撤销事务已经结束");
            }
            if (createdWorkbook == null)
            {
                return;
            }

            UnDoManager.SnapshotCreatedWorkbook(_token, ownerWorkbook, createdWorkbook);
            // A failed check throws without aborting; the transaction stays open and the caller
            // must still end it.
            if (!UnDoManager.CanRestoreExactly(_token, out var reason))
            {
                throw new InvalidOperationException("无法登记新建工作簿的完整撤销状态：" + reason);
            }
        }

        public void CommitIncomplete()
        {
            if (_finished) return;
            // Same path as Commit, with an undo title that marks the operation unfinished, and
            // failure recorded.
            UnDoManager.Commit(_token, $"撤销 未完成的 {_operationName} 操作");
            _finished = true;
            _telemetryOperation?.Record("failed");
        }

        public void Abort()
        {
            // Repeated calls, and calls after a commit, do nothing; no telemetry is recorded.
            if (_finished) return;
            UnDoManager.Abort(_token);
            _finished = true;
        }

        private static Microsoft.Office.Interop.Excel.Application GetHostApplication(object fallbackHost)
        {
            try
            {
                // The host comes only from ExcelApplicationResolver. A null result and an
                // exception both end in InvalidOperationException, with the exception kept as the
                // inner exception.
                var application = ExcelApplicationResolver.GetApplication(out _);
                if (application != null)
                {
                    return application;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("无法获取当前 Excel/WPS 表格宿主，已停止创建撤销快照。", ex);
            }

            throw new InvalidOperationException("无法获取当前 Excel/WPS 表格宿主，已停止创建撤销快照。");
        }

        private static void ReleaseCom(object comObject)
        {
            // Null and non-COM objects are ignored, and release errors are swallowed.
            if (comObject == null || !Marshal.IsComObject(comObject)) return;
            try { Marshal.ReleaseComObject(comObject); } catch { }
        }
    }
}
