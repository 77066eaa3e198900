/*
 * Connects the shared symbols control to Excel. It checks that Excel can take input, stores
 * recently used symbols as a UTF-8 JSON text file, and inserts a chosen symbol into the active
 * cell. Insertion runs on the Excel dispatcher thread, either inline when already there or through
 * InvokeAsync. Its outcome is reported through a TaskCompletionSource set by the delegate or by
 * the dispatch failure handler. When Excel is ready, the symbol is appended to the cell value
 * under an UnDoManager snapshot; otherwise it is typed into the cell with SendKeys.
 */
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Mix.Controls.MiravikSymbols;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Excel.Common
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>Excel 常用符号的宿主实现。</summary>
    public class ExcelMiravikSymbolsHost : IMiravikSymbolsHost
    {
        /// <summary>
        /// Resolves to Data\RecentMiravikSymbols.Excel.json under MiravikInfo.CurrentPath and
        /// creates the Data folder on every read, so loading and saving can assume the folder
        /// exists.
        /// </summary>
        private static string RecentFilePath
        {
            get
            {
                string currentPath = MiravikInfo.CurrentPath;
                string text = Path.Combine(currentPath, "Data");
                Directory.CreateDirectory(text);
                return Path.Combine(text, "RecentMiravikSymbols.Excel.json");
            }
        }

        /// <summary>
        /// Ready only on the dispatcher thread with an active workbook. The cast to _Application is
        /// used to reach ActiveWorkbook, and any exception becomes false with its message.
        /// </summary>
        public bool IsReady(out string errorMessage)
        {
            try
            {
                ExcelStaDispatcher dispatcher = ExcelStaDispatcher.Instance;
                if (!dispatcher.IsOnDispatcherThread)
                {
                    errorMessage = "请在 Excel 主窗口中打开特殊符号工具";
                    return false;
                }

                Excel.Application app = dispatcher.GetApplication();
                if (app == null || (app as Excel._Application).ActiveWorkbook == null)
                {
                    errorMessage = "Excel应用程序或工作簿未初始化";
                    return false;
                }

                errorMessage = null;
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A missing file and a read error both yield an empty string, so the caller starts with no
        /// recent symbols instead of failing.
        /// </summary>
        public string LoadRecentSymbolsJson()
        {
            try
            {
                if (!File.Exists(RecentFilePath))
                    return "";
                return File.ReadAllText(RecentFilePath, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取最近使用符号失败(Excel)，按空记录处理: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// A null argument writes an empty file. Write errors are logged and not rethrown, so
        /// losing the recent list never interrupts the user.
        /// </summary>
        public void SaveRecentSymbolsJson(string json)
        {
            try
            {
                File.WriteAllText(RecentFilePath, json ?? "", Encoding.UTF8);
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存最近使用符号失败(Excel): " + ex.Message, ex);
            }
        }

        /// <summary>
        /// A null or empty symbol returns false without touching Excel. The result comes from tcs,
        /// not from the dispatch call, and TrySetResult keeps only the first outcome set.
        /// </summary>
        public async Task<bool> InsertSymbolAsync(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
                return false;

            var tcs = new TaskCompletionSource<bool>();
            try
            {
                var dispatcher = ExcelStaDispatcher.Instance;
                var invokeDelegate = new Action(() =>
                {
                    Excel.Range activeCell = null;
                    Excel.Worksheet worksheet = null;
                    string undoToken = null;
                    bool mutationAttempted = false;
                    bool undoFinalized = false;
                    try
                    {
                        var app = dispatcher.GetApplication();
                        activeCell = app.ActiveCell;
                        if (activeCell == null)
                        {
                            tcs.TrySetResult(false);
                            return;
                        }
                        // When Excel reports it is not ready, the window and cell are activated
                        // and the symbol is sent as escaped keystrokes. This path takes no undo
                        // snapshot and reports true once the keys are sent.
                        if (!app.Ready)
                        {
                            app.ActiveWindow?.Activate();
                            activeCell.Activate();
                            System.Windows.Forms.SendKeys.SendWait(EscapeForSendKeys(symbol));
                            tcs.TrySetResult(true);
                            return;
                        }

                        // The new value is the old value's text with the symbol appended; e.g. a
                        // cell holding 12 with symbol × becomes the text "12×", and an empty cell
                        // gets just the symbol.
                        object oldValue = activeCell.Value2;
                        string oldText = oldValue == null ? "" : oldValue.ToString();
                        undoToken = UnDoManager.Begin("IxmeZo");
                        worksheet = activeCell.Worksheet;
                        if (worksheet == null)
                            throw new InvalidOperationException("无法获取插入符号目标单元格所在工作表。");
                        // Only the active cell is recorded, and the write goes ahead only if
                        // UnDoManager confirms it can restore that cell exactly.
                        UnDoManager.SnapshotRangeLite(undoToken, worksheet.Name, activeCell, UnDoOperationType.单元格内容设置);
                        if (!UnDoManager.CanRestoreExactly(undoToken, out string restoreIssue))
                        {
                            // The entry is aborted and marked finalized here, so the outer catch
                            // only logs the failure and reports false.
                            UnDoManager.Abort(undoToken);
                            undoFinalized = true;
                            throw new InvalidOperationException("Symbol insert undo snapshot is incomplete: " + restoreIssue);
                        }
                        // The inner catch settles the undo entry and rethrows. It commits when the
                        // write may have partly happened and aborts otherwise; the outer catch
                        // then sees undoFinalized set and only logs and reports false.
                        try
                        {
                            mutationAttempted = true;
                            activeCell.Value2 = oldText + symbol;
                            UnDoManager.Commit(undoToken, "撤销 插入特殊符号 操作");
                            undoFinalized = true;
                            tcs.TrySetResult(true);
                        }
                        catch
                        {
                            if (!undoFinalized && !string.IsNullOrEmpty(undoToken))
                            {
                                if (mutationAttempted)
                                    UnDoManager.Commit(undoToken, "撤销 未完成的插入特殊符号 操作");
                                else
                                    UnDoManager.Abort(undoToken);
                                undoFinalized = true;
                            }
                            throw;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures outside the inner try, such as a missing worksheet
                        // after Begin, and settles the undo entry with the same commit-or-abort
                        // rule.
                        if (!undoFinalized && !string.IsNullOrEmpty(undoToken))
                        {
                            if (mutationAttempted)
                                UnDoManager.Commit(undoToken, "撤销 未完成的插入特殊符号 操作");
                            else
                                UnDoManager.Abort(undoToken);
                            undoFinalized = true;
                        }
                        LogHelper.Error("Excel 插入特殊符号失败: " + ex.Message, ex);
                        tcs.TrySetResult(false);
                    }
                });

                // Inline on the dispatcher thread, otherwise marshalled there; a dispatch failure
                // is caught below, logged and reported as false.
                if (dispatcher.IsOnDispatcherThread)
                    invokeDelegate();
                else
                    await dispatcher.InvokeAsync(invokeDelegate).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Error("Excel 主线程符号插入调度失败: " + ex.Message, ex);
                tcs.TrySetResult(false);
            }

            return await tcs.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Wraps each SendKeys control character in braces so it is typed literally, e.g. "50%+1"
        /// becomes "50{%}{+}1"; other characters pass through unchanged.
        /// </summary>
        private static string EscapeForSendKeys(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            var escaped = new StringBuilder(text.Length);
            foreach (var ch in text)
            {
                switch (ch)
                {
                    case '%': case '+': case '^': case '~': case '(': case ')': case '[': case ']': case '{': case '}':
                        escaped.Append('{').Append(ch).Append('}');
                        break;
                    default:
                        escaped.Append(ch);
                        break;
                }
            }
            return escaped.ToString();
        }
    }
}
