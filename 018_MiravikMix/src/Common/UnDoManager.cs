/*
 * Keeps an in-memory undo stack for the whole process, holding changes made by the add-in and by
 * shared libraries routed through ExcelUndoBridge. A caller opens a transaction, adds snapshots
 * before writing, and ends it with Commit or Abort. Both go through Take, which removes the
 * transaction from the open set, so each token ends only once. Each snapshot method wraps its
 * capture in Add, which turns capture failures into recorded issues instead of exceptions unless
 * exact restore is required. Committed entries live in a list capped at MaxEntries. All shared
 * collections are guarded by one lock, while Excel calls run outside it.
 */
using Miravik.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 加载项改动的撤销（Excel 与 WPS 共用）。
    /// Begin 为一个产品开启事务并返回 token；各 Snapshot* 在改动前记录原状态；
    /// CanRestoreExactly 说明这些快照能否完整恢复（不能时给出原因）；Commit 把事务压入撤销栈成为一条带标签的记录，
    /// Abort 丢弃事务。UnDo(productKey, app) 撤销该产品（及共享的 "MiravikShared"）最新的一条记录。
    /// 快照按记录顺序的倒序恢复，所以先插入行再写单元格的操作撤销时先还原单元格再删除插入的行。
    /// </summary>
    public static class UnDoManager
    {
        /// <summary>面板与功能区命令共用的产品键（Miravik 各宿主共享的撤销记录）。</summary>
        public const string SharedProductKey = "MiravikShared";

        /// <summary>撤销栈保留的记录数。</summary>
        public const int MaxEntries = 50;

        /// <summary>调用方约定的“当前打开的事务”（UnDoPack 作用于它）；Commit/Abort 该事务时清空。</summary>
        public static string token;

        /// <summary>
        /// A single lock for OpenTransactions, Entries and each transaction's lists; capture and
        /// restore code, which calls into Excel, runs outside it.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Open transactions by token, from Begin until Take removes them on Commit or Abort.
        /// </summary>
        private static readonly Dictionary<string, Transaction> OpenTransactions = new Dictionary<string, Transaction>(StringComparer.Ordinal);
        /// <summary>
        /// Committed entries, oldest first; the end of the list is the most recent.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// The last Excel application seen, taken from bridge setup, a window-view snapshot, UnDo
        /// or a captured workbook; ApplicationFor falls back to it.
        /// </summary>
        private static Application _application;

        /// <summary>
        /// Issues collect the reasons a restore would be inexact; the items are still kept and
        /// committed.
        /// </summary>
        private sealed class Transaction
        {
            internal string Token;
            internal string ProductKey;
            internal readonly List<UnDoItem> Items = new List<UnDoItem>();
            internal readonly List<string> Issues = new List<string>();
        }

        /// <summary>
        /// Items is the committed transaction's own list, assigned by reference at Commit.
        /// </summary>
        private sealed class Entry
        {
            internal string Token;
            internal string ProductKey;
            internal string Label;
            internal List<UnDoItem> Items;
        }

        #region 事务

        /// <summary>为 productKey 开启撤销事务，返回其 token。</summary>
        public static string Begin(string productKey)
        {
            // Tokens are GUIDs written as 32 hex digits without hyphens. An empty product key is
            // stored as the shared key. The public token field is not set here.
            var transaction = new Transaction
            {
                Token = Guid.NewGuid().ToString("N"),
                ProductKey = string.IsNullOrEmpty(productKey) ? SharedProductKey : productKey
            };
            lock (Sync)
            {
                OpenTransactions[transaction.Token] = transaction;
            }
            return transaction.Token;
        }

        /// <summary>把事务压入撤销栈（label 为撤销记录的名称）；没有任何快照的事务直接结束。</summary>
        public static void Commit(string token, string label)
        {
            // Take runs first, so a transaction with no snapshots is still closed; an unknown or
            // already ended token does nothing.
            Transaction transaction = Take(token);
            if (transaction == null) return;
            if (transaction.Items.Count == 0)
            {
                LogHelper.Info("[UnDo] 事务没有快照，不登记撤销记录: " + label);
                return;
            }
            lock (Sync)
            {
                Entries.Add(new Entry { Token = transaction.Token, ProductKey = transaction.ProductKey, Label = label, Items = transaction.Items });
                // Trims from the front: with 51 entries the oldest is dropped, leaving 50.
                if (Entries.Count > MaxEntries) Entries.RemoveRange(0, Entries.Count - MaxEntries);
            }
            // Issues do not block registration; the entry is kept and the reasons are only logged.
            if (transaction.Issues.Count > 0)
                LogHelper.Warn("[UnDo] 已登记但无法完整恢复的撤销记录 " + label + ": " + string.Join("；", transaction.Issues));
        }

        /// <summary>丢弃事务及其快照。</summary>
        public static void Abort(string token)
        {
            Take(token);
        }

        /// <summary>事务的快照能否完整恢复改动前的状态。</summary>
        public static bool CanRestoreExactly(string token)
        {
            return CanRestoreExactly(token, out _);
        }

        /// <summary>事务的快照能否完整恢复改动前的状态；不能时 reason 说明原因。</summary>
        public static bool CanRestoreExactly(string token, out string reason)
        {
            // Also false once the transaction has been committed or aborted, because it is then
            // gone from the open set.
            lock (Sync)
            {
                Transaction transaction;
                if (string.IsNullOrEmpty(token) || !OpenTransactions.TryGetValue(token, out transaction))
                {
                    reason = "撤销事务不存在或已结束";
                    return false;
                }
                reason = transaction.Issues.Count == 0 ? null : string.Join("；", transaction.Issues);
                return transaction.Issues.Count == 0;
            }
        }

        /// <summary>该事务是否已作为撤销记录登记在 workbook 的撤销栈上。</summary>
        public static bool IsOperationCommitted(string token, Workbook workbook)
        {
            lock (Sync)
            {
                // False once the entry has been undone or trimmed off the stack. Items with no
                // workbook match any workbook, and a null workbook accepts any entry with this
                // token.
                Entry entry = Entries.FirstOrDefault(e => e.Token == token);
                if (entry == null) return false;
                return workbook == null || entry.Items.Any(i => i.Workbook == null || UnDoExcel.SameWorkbook(i.Workbook, workbook));
            }
        }

        private static Transaction Take(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (Sync)
            {
                Transaction transaction;
                if (!OpenTransactions.TryGetValue(token, out transaction)) return null;
                OpenTransactions.Remove(token);
                // Clears the public token only when it names this transaction, so a different open
                // transaction held there is left alone.
                if (UnDoManager.token == token) UnDoManager.token = null;
                return transaction;
            }
        }

        private static Transaction Get(string token)
        {
            lock (Sync)
            {
                Transaction transaction;
                if (!string.IsNullOrEmpty(token) && OpenTransactions.TryGetValue(token, out transaction)) return transaction;
            }
            // Throws instead of returning null, so a snapshot on an ended token fails in the
            // caller even when requireExactRestore is false.
            throw new InvalidOperationException("撤销事务不存在或已结束，请先调用 UnDoManager.Begin");
        }

        /// <summary>
        /// 记录一项快照。快照本身失败时记为无法精确恢复的原因；requireExactRestore 时改为抛出。
        /// </summary>
        private static bool Add(string token, Func<List<string>, UnDoItem> capture, bool requireExactRestore = false)
        {
            // Capture runs outside the lock because it reads Excel, and an exception from it
            // becomes an issue and leaves item null. For example, a null range in SnapshotRange
            // records 快照失败 plus the message and returns false, or throws when requireExactRestore
            // is set.
            Transaction transaction = Get(token);
            var issues = new List<string>();
            UnDoItem item = null;
            try
            {
                item = capture(issues);
            }
            catch (Exception ex)
            {
                issues.Add("快照失败：" + ex.Message);
            }
            lock (Sync)
            {
                // Issues are kept even when nothing was captured, so CanRestoreExactly reports the
                // failed snapshot.
                if (item != null) transaction.Items.Add(item);
                transaction.Issues.AddRange(issues);
            }
            if (item?.Workbook != null)
            {
                // Reading Application from a closed workbook can throw; the previous value is then
                // kept.
                try { _application = item.Workbook.Application; } catch (Exception) { }
            }
            if (issues.Count > 0 && requireExactRestore)
                throw new InvalidOperationException("无法创建完整撤销快照：" + string.Join("；", issues));
            // True only when neither the capture nor its own checks reported an issue.
            return issues.Count == 0;
        }

        #endregion

        #region 快照

        /// <summary>
        /// 完整区域快照：值与公式、单元格格式（数字格式、对齐、字体、填充、边框、保护），以及按参数选择的
        /// 合并、批注、超链接、数据验证、行高列宽与行列隐藏。
        /// </summary>
        /// <param name="extraTextMaxChars">文本长度上限：超过的单元格记为无法精确恢复（默认：allowLongText 为 false 时 512，否则不限）。</param>
        /// <param name="valuesOnly">只记录值与公式。</param>
        /// <param name="allowLongText">允许超过 512 个字符的文本（逐格写回）。</param>
        /// <param name="persistSavedState">撤销后把工作簿的“已保存”状态恢复为快照时的状态。</param>
        /// <param name="selectAfterRestore">撤销后选中该区域。</param>
        /// <param name="useSimpleRangeMirrorFallback">单元格太多时只保留值与整块一致的格式，不记为无法精确恢复。</param>
        /// <param name="requireExactRestore">快照不能完整恢复时直接抛出异常。</param>
        /// <param name="activateSheetAfterRestore">撤销后激活该工作表。</param>
        public static void SnapshotRange(string token, string sheetName, Range range, UnDoOperationType type = UnDoOperationType.Change,
            int? extraTextMaxChars = null, bool valuesOnly = false, bool includeMerges = true, bool includeComments = true,
            bool includeHyperlinks = true, bool includeValidation = true, bool allowLongText = true, bool persistSavedState = false,
            bool selectAfterRestore = false, bool restoreHiddenRows = true, bool includeSizes = true, bool restoreHiddenColumns = true,
            bool useSimpleRangeMirrorFallback = false, bool requireExactRestore = false, bool activateSheetAfterRestore = false)
        {
            // For TextMaxChars, an explicit limit wins. Otherwise the value is 0 when long text is
            // allowed and 512 when it is not, and 0 stands for no limit.
            var options = new UnDoRangeOptions
            {
                ValuesOnly = valuesOnly,
                IncludeMerges = includeMerges,
                IncludeComments = includeComments,
                IncludeHyperlinks = includeHyperlinks,
                IncludeValidation = includeValidation,
                IncludeSizes = includeSizes,
                RestoreHiddenRows = restoreHiddenRows,
                RestoreHiddenColumns = restoreHiddenColumns,
                UseSimpleRangeMirrorFallback = useSimpleRangeMirrorFallback,
                PersistSavedState = persistSavedState,
                SelectAfterRestore = selectAfterRestore,
                ActivateSheetAfterRestore = activateSheetAfterRestore,
                TextMaxChars = extraTextMaxChars ?? (allowLongText ? 0 : 512)
            };
            SnapshotRange(token, sheetName, range, type, options, requireExactRestore);
        }

        /// <summary>
        /// 轻量区域快照：值与公式、单元格格式；合并、超链接、行列隐藏按参数选择（不含批注、数据验证、行高列宽）。
        /// </summary>
        public static void SnapshotRangeLite(string token, string sheetName, Range range, UnDoOperationType type = UnDoOperationType.Change,
            int? extraTextMaxChars = null, bool includeMerges = false, bool includeHyperlinks = false, bool restoreHiddenRows = false,
            bool restoreHiddenColumns = false, bool useSimpleRangeMirrorFallback = true, bool requireExactRestore = false)
        {
            // Only these options are set; the rest keep UnDoRangeOptions' own defaults, and the
            // text limit is the explicit value or else 0.
            var options = new UnDoRangeOptions
            {
                IncludeMerges = includeMerges,
                IncludeHyperlinks = includeHyperlinks,
                RestoreHiddenRows = restoreHiddenRows,
                RestoreHiddenColumns = restoreHiddenColumns,
                UseSimpleRangeMirrorFallback = useSimpleRangeMirrorFallback,
                TextMaxChars = extraTextMaxChars ?? 0
            };
            SnapshotRange(token, sheetName, range, type, options, requireExactRestore);
        }

        private static void SnapshotRange(string token, string sheetName, Range range, UnDoOperationType type, UnDoRangeOptions options, bool requireExactRestore)
        {
            Add(token, issues =>
            {
                // The null check sits inside the capture, so a missing range becomes an issue
                // rather than an exception.
                if (range == null) throw new ArgumentNullException(nameof(range), "区域为空");
                return UnDoRangeState.Capture(sheetName, range, options, issues);
            }, requireExactRestore);
        }

        /// <summary>
        /// 插入或删除行列之前调用。isInsert：将在 startIndex 插入 count 行（列），撤销时删除它们；
        /// 否则将删除这些行（列），撤销时在原处重新插入，其内容须已由此前的区域快照记录。
        /// </summary>
        public static void SnapshotStructure(string token, string sheetName, bool isRow, int startIndex, int count, bool isInsert)
        {
            Add(token, issues =>
            {
                // The sheet is looked up before the position check; an unknown sheet name or a bad
                // position is recorded as an issue.
                Worksheet ws = FindSheetForToken(token, sheetName);
                if (startIndex < 1 || count < 1) throw new ArgumentOutOfRangeException(nameof(count), "行列位置无效");
                // Only deletions need coverage. Their content must already be in a range snapshot
                // taken earlier in this same transaction, so SnapshotRange has to be called first.
                if (!isInsert) CheckDeletedContentCovered(token, ws, isRow, startIndex, count, issues);
                return new UnDoStructureState(ws, sheetName, isRow, startIndex, count, isInsert);
            });
        }

        /// <summary>活动工作簿的工作表集合（顺序、名称、可见性、活动表）；persistSavedState 时撤销后恢复“已保存”状态。</summary>
        public static void SnapshotWorksheetCollection(string token, bool persistSavedState = false)
        {
            Add(token, issues =>
            {
                // Uses the application tied to the token's latest workbook, or else the remembered
                // one; having no active workbook becomes an issue.
                Workbook workbook = ApplicationFor(token)?.ActiveWorkbook;
                if (workbook == null) throw new InvalidOperationException("没有活动工作簿");
                return new UnDoWorkbookSheetsState(workbook, persistSavedState);
            });
        }

        /// <summary>工作簿的工作表集合（顺序、名称、可见性、活动表）。</summary>
        public static void SnapshotWorkbookContents(string token, Workbook workbook)
        {
            Add(token, issues =>
            {
                if (workbook == null) throw new ArgumentNullException(nameof(workbook), "工作簿为空");
                return new UnDoWorkbookSheetsState(workbook, false);
            });
        }

        /// <summary>工作簿级定义的名称。</summary>
        public static void SnapshotWorkbookNames(string token, Workbook workbook)
        {
            Add(token, issues =>
            {
                if (workbook == null) throw new ArgumentNullException(nameof(workbook), "工作簿为空");
                // The names collection is read through a delegate when needed rather than held.
                return new UnDoNamesState(workbook, () => workbook.Names, workbook.Name);
            });
        }

        /// <summary>工作表级定义的名称。</summary>
        public static void SnapshotWorksheetNames(string token, Worksheet worksheet)
        {
            Add(token, issues =>
            {
                if (worksheet == null) throw new ArgumentNullException(nameof(worksheet), "工作表为空");
                var sheet = new UnDoSheetRef(worksheet, worksheet.Name);
                // The sheet's names are reached through sheet.Resolve() inside the delegate, not
                // through the Worksheet object passed in.
                return new UnDoNamesState(sheet.Workbook, () => sheet.Resolve().Names, worksheet.Name);
            });
        }

        /// <summary>整张工作表的完整备份（撤销时整体替换回来，被删除的表会重建）；不能完整备份时返回 false。</summary>
        public static bool SnapshotWorksheetReplacements(string token, Workbook workbook, IEnumerable<Worksheet> worksheets)
        {
            bool complete = true;
            // &= still runs Add for every sheet after one fails; a null sequence returns true with
            // no snapshots taken.
            foreach (Worksheet ws in worksheets ?? Enumerable.Empty<Worksheet>())
            {
                complete &= Add(token, issues =>
                {
                    if (ws == null) throw new ArgumentNullException(nameof(worksheets), "工作表为空");
                    return UnDoWorksheetReplacementState.Capture(ws, issues);
                });
            }
            return complete;
        }

        /// <summary>窗口视图：活动工作簿、工作表、选区、活动单元格与滚动位置。</summary>
        public static void SnapshotWindowView(string token, Application app)
        {
            // Remembered before Add, so ApplicationFor can use it even if the capture fails.
            if (app != null) _application = app;
            Add(token, issues =>
            {
                if (app == null) throw new ArgumentNullException(nameof(app), "Excel 应用为空");
                return new UnDoWindowViewState(app);
            });
        }

        /// <summary>同 SnapshotWindowView，失败时返回 false。</summary>
        public static bool TrySnapshotWindowView(string token, Application app)
        {
            try
            {
                SnapshotWindowView(token, app);
                // Reflects the whole transaction, so an issue from an earlier snapshot also gives
                // false.
                return CanRestoreExactly(token);
            }
            catch (Exception ex)
            {
                // An ended token throws from Get and ends up here as false.
                LogHelper.Warn("[UnDo] 窗口视图快照失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>登记新建的工作簿：撤销时不保存关闭它并回到 before。</summary>
        public static void SnapshotCreatedWorkbook(string token, Workbook before, Workbook created)
        {
            // before may be null; only created is checked.
            Add(token, issues =>
            {
                if (created == null) throw new ArgumentNullException(nameof(created), "新建工作簿为空");
                return new UnDoCreatedWorkbookState(before, created);
            });
        }

        /// <summary>工作表上的形状（撤销时删除新加的形状，恢复原有形状的位置与大小）。</summary>
        public static void SnapshotWorksheetShapes(string token, Worksheet worksheet)
        {
            Add(token, issues =>
            {
                if (worksheet == null) throw new ArgumentNullException(nameof(worksheet), "工作表为空");
                return new UnDoShapesState(worksheet);
            });
        }

        /// <summary>工作表保护状态；撤销时用 password 保护或取消保护。</summary>
        public static void SnapshotWorksheetProtection(string token, Worksheet worksheet, string password, bool userInterfaceOnly)
        {
            Add(token, issues =>
            {
                if (worksheet == null) throw new ArgumentNullException(nameof(worksheet), "工作表为空");
                return new UnDoProtectionState(worksheet, password, userInterfaceOnly);
            });
        }

        /// <summary>分级显示设置；失败时返回 false。</summary>
        public static bool TrySnapshotWorksheetOutlineSettings(string token, Worksheet worksheet)
        {
            try
            {
                // A Get failure for an ended token is also caught below.
                return Add(token, issues =>
                {
                    if (worksheet == null) throw new ArgumentNullException(nameof(worksheet), "工作表为空");
                    return new UnDoOutlineSettingsState(worksheet);
                });
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[UnDo] 分级显示设置快照失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 撤销时调用 undo（调用方借此刷新缓存）。本管理器不做重做，redo 不会被调用。
        /// </summary>
        public static void SnapshotCallback(string token, Workbook workbook, Action undo, string label, Action redo)
        {
            // redo is accepted but ignored; this capture itself cannot fail, though Get can still
            // throw for an ended token.
            Add(token, issues => new UnDoCallbackState(workbook, undo, label));
        }

        /// <summary>单元格级差异快照（UnDoPack.SnapshotDiff）。</summary>
        internal static void SnapshotDiff(string token, string sheetName, List<UnDoDiffEntry> entries)
        {
            Add(token, issues =>
            {
                // A null or empty entry list becomes an issue.
                if (entries == null || entries.Count == 0) throw new ArgumentException("没有需要记录的单元格", nameof(entries));
                Worksheet ws = FindSheetForToken(token, sheetName);
                return new UnDoDiffState(ws, sheetName, entries);
            });
        }

        /// <summary>已删除的行列中有内容的部分必须被同一事务中此前的区域快照覆盖，否则撤销只能插回空行列。</summary>
        private static void CheckDeletedContentCovered(string token, Worksheet ws, bool isRow, int startIndex, int count, List<string> issues)
        {
            // Rectangles are [firstRow, firstCol, lastRow, lastCol]; 16384 and 1048576 are Excel's
            // last column and row, so the deleted lines span the whole sheet.
            int[] used = UnDoExcel.RectOf(ws.UsedRange);
            int end = startIndex + count - 1;
            int[] lines = isRow ? new[] { startIndex, 1, end, 16384 } : new[] { 1, startIndex, 1048576, end };
            // For example, deleting rows 5–7 with used range A1:D10 gives content A5:D7. That
            // content is covered only by a single earlier range snapshot on this sheet whose
            // rectangle contains rows 5–7 and columns 1–4; two partial rectangles do not count.
            int[] content = UnDoExcel.Intersect(lines, used);
            if (content == null) return;
            // An empty sheet reports A1 as its used range, so an empty A1 means there is nothing
            // to lose.
            if (UnDoExcel.Address(content) == "A1" && Convert.ToString(UnDoExcel.Cell(ws, 1, 1).Value2) == "") return;
            List<UnDoItem> items;
            // The items are copied under the lock so the search runs on a stable list; Get takes
            // the same lock again, which Monitor allows on one thread.
            lock (Sync) items = Get(token).Items.ToList();
            bool covered = items.OfType<UnDoRangeState>()
                .Where(r => string.Equals(r.SheetName, ws.Name, StringComparison.OrdinalIgnoreCase))
                .SelectMany(r => r.Rects)
                .Any(rect => rect[0] <= content[0] && rect[1] <= content[1] && rect[2] >= content[2] && rect[3] >= content[3]);
            if (!covered) issues.Add("将删除的" + (isRow ? "行" : "列") + "含有内容（" + UnDoExcel.Address(content) + "），但没有先记录区域快照");
        }

        /// <summary>按名称找事务涉及的工作簿（或活动工作簿）中的工作表。</summary>
        private static Worksheet FindSheetForToken(string token, string sheetName)
        {
            var workbooks = new List<Workbook>();
            lock (Sync)
            {
                // Search order is the active workbook first, then the workbooks of the items from
                // newest back.
                workbooks.AddRange(Get(token).Items.Select(i => i.Workbook).Where(w => w != null).Reverse());
            }
            Workbook active = ApplicationFor(token)?.ActiveWorkbook;
            if (active != null) workbooks.Insert(0, active);
            foreach (Workbook wb in workbooks)
            {
                Worksheet ws = UnDoExcel.FindSheet(wb, sheetName);
                if (ws != null) return ws;
            }
            // Called inside captures, so this surfaces as a recorded issue.
            throw new InvalidOperationException("找不到工作表“" + sheetName + "”");
        }

        private static Application ApplicationFor(string token)
        {
            lock (Sync)
            {
                Transaction transaction;
                if (!string.IsNullOrEmpty(token) && OpenTransactions.TryGetValue(token, out transaction))
                {
                    // The newest item whose workbook still answers wins; a closed workbook throws
                    // and is skipped.
                    foreach (UnDoItem item in Enumerable.Reverse(transaction.Items))
                    {
                        try
                        {
                            if (item.Workbook != null) return item.Workbook.Application;
                        }
                        catch (Exception)
                        {
                            // 工作簿已关闭
                        }
                    }
                }
            }
            // May be null when no application has been seen yet.
            return _application;
        }

        #endregion

        #region 撤销

        /// <summary>
        /// 撤销 productKey（或共享记录）最新的一条记录：按快照的倒序恢复。返回是否撤销了记录。
        /// WPS 的撤销按钮与 VBA 回调（AutomationService.UnDoFuntion）调用它。
        /// </summary>
        public static bool UnDo(string productKey, Application app)
        {
            Entry entry;
            lock (Sync)
            {
                // An entry with the given key or with the shared key qualifies, newest first. It
                // is removed before restoring, so a failed undo cannot be retried.
                entry = Entries.LastOrDefault(e => e.ProductKey == productKey || e.ProductKey == SharedProductKey);
                if (entry != null) Entries.Remove(entry);
            }
            if (entry == null)
            {
                InfoBox.ShowInfoBox("没有可撤销的操作", "yellow", 2000);
                return false;
            }
            if (app != null) _application = app;
            List<string> failures = Restore(entry, app);
            if (failures.Count == 0)
            {
                InfoBox.ShowInfoBox("已" + (entry.Label ?? "撤销"), "blue", 2000);
            }
            else
            {
                LogHelper.Warn("[UnDo] 撤销未完全恢复 " + entry.Label + ": " + string.Join("；", failures));
                InfoBox.ShowWarning("撤销未完全恢复：" + Environment.NewLine + string.Join(Environment.NewLine, failures));
            }
            // True whenever an entry was taken, even if some items failed.
            return true;
        }

        private static List<string> Restore(Entry entry, Application app)
        {
            var failures = new List<string>();
            bool screenUpdating = true, enableEvents = true, displayAlerts = true;
            if (app != null)
            {
                screenUpdating = app.ScreenUpdating;
                enableEvents = app.EnableEvents;
                displayAlerts = app.DisplayAlerts;
                // Screen updating, events and alerts stay off for the whole restore and are put
                // back in finally.
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.DisplayAlerts = false;
            }
            try
            {
                for (int i = entry.Items.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        // Each item is tried on its own; a failure is noted with its Describe text
                        // and the earlier items are still restored.
                        entry.Items[i].Restore();
                    }
                    catch (Exception ex)
                    {
                        failures.Add(entry.Items[i].Describe + "：" + ex.Message);
                    }
                }
            }
            finally
            {
                if (app != null)
                {
                    app.ScreenUpdating = screenUpdating;
                    app.EnableEvents = enableEvents;
                    app.DisplayAlerts = displayAlerts;
                }
            }
            return failures;
        }

        #endregion

        #region 原生撤销桥

        /// <summary>
        /// 功能区加载时调用：记住 Excel 应用，并把 Miravik.Common.ExcelUndoBridge 中宿主未设置的处理程序接到本管理器，
        /// 使公共库（Miravik.Controls 等）的写入也进入同一撤销栈（产品键 "MiravikShared"）。宿主已设置的处理程序保持不变。
        /// 返回撤销桥是否可用。
        /// </summary>
        public static bool PrepareNativeUndoBridge(Application app)
        {
            // Without an application nothing is wired and false is returned; otherwise the result
            // is true.
            if (app == null) return false;
            _application = app;
            // Each handler is set only when it is null, so handlers set by the host, or by an
            // earlier call, are kept.
            if (ExcelUndoBridge.BeginRangeUndoHandler == null)
                ExcelUndoBridge.BeginRangeUndoHandler = (range, description) => BeginBridgeRange(range, true);
            if (ExcelUndoBridge.BeginFullRangeUndoHandler == null)
                ExcelUndoBridge.BeginFullRangeUndoHandler = (range, description) => BeginBridgeRange(range, false);
            if (ExcelUndoBridge.BeginWorksheetUndoHandler == null)
                ExcelUndoBridge.BeginWorksheetUndoHandler = (worksheet, description) => BeginBridgeWorksheet(worksheet as Worksheet);
            if (ExcelUndoBridge.BeginWorksheetCollectionUndoHandler == null)
                ExcelUndoBridge.BeginWorksheetCollectionUndoHandler = (workbook, description) => BeginBridge(t => SnapshotWorkbookContents(t, workbook as Workbook));
            if (ExcelUndoBridge.BeginCreatedWorkbookUndoHandler == null)
                ExcelUndoBridge.BeginCreatedWorkbookUndoHandler = (owner, created, description) => BeginBridge(t => SnapshotCreatedWorkbook(t, owner as Workbook, created as Workbook));
            if (ExcelUndoBridge.CompleteUndoHandler == null)
                ExcelUndoBridge.CompleteUndoHandler = (t, description, writeStarted) =>
                {
                    // A write that never started leaves no entry; otherwise the bridge's
                    // description becomes the undo label.
                    if (writeStarted) Commit(t, description);
                    else Abort(t);
                };
            return true;
        }

        private static string BeginBridgeRange(object rangeObject, bool lite)
        {
            Range range = rangeObject as Range;
            if (range == null) throw new InvalidOperationException("无法识别需要建立撤销快照的 Excel 区域。");
            // The sheet name is read before any transaction exists, so a failure here opens
            // nothing.
            string sheetName = range.Worksheet.Name;
            return BeginBridge(t =>
            {
                // Bridge range snapshots are tagged as Format operations.
                if (lite) SnapshotRangeLite(t, sheetName, range, UnDoOperationType.Format);
                else SnapshotRange(t, sheetName, range, UnDoOperationType.Format);
            });
        }

        private static string BeginBridgeWorksheet(Worksheet worksheet)
        {
            Workbook workbook = worksheet?.Parent as Workbook;
            if (workbook == null) throw new InvalidOperationException("无法识别需要建立完整撤销快照的 Excel 工作表。");
            // Restore runs in reverse, so the sheet replacement comes back first, then the sheet
            // collection, then workbook names and sheet names.
            return BeginBridge(t =>
            {
                SnapshotWorksheetNames(t, worksheet);
                SnapshotWorkbookNames(t, workbook);
                SnapshotWorkbookContents(t, workbook);
                SnapshotWorksheetReplacements(t, workbook, new[] { worksheet });
            });
        }

        /// <summary>开启共享事务并记录快照；不能完整恢复时放弃事务并抛出，写入不会开始。</summary>
        private static string BeginBridge(Action<string> snapshot)
        {
            // Any snapshot issue or exception aborts the transaction and rethrows. The bridge
            // therefore never returns a token for an incomplete snapshot, and the write does not
            // start.
            string t = Begin(SharedProductKey);
            try
            {
                snapshot(t);
                string reason;
                if (!CanRestoreExactly(t, out reason)) throw new InvalidOperationException("无法创建完整撤销快照：" + reason);
                return t;
            }
            catch
            {
                Abort(t);
                throw;
            }
        }

        #endregion
    }
}
