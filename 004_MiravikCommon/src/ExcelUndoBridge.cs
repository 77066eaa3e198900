/*
 * Lets shared code open and close undo transactions without knowing how snapshots are taken: each
 * Begin method forwards to a delegate set by the host, and a non-empty token it returns is
 * recorded in OpenTokens until CompleteUndo is called with it. Callers begin before writing and
 * complete afterwards, saying whether the write started; with no delegate set, Begin yields null
 * and the pair does nothing. IsUndoTransactionActive reports whether any recorded token is still
 * open, and every access to the set goes through one lock.
 */
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Common
{
    /// <summary>
    /// 撤销桥：公共库（Miravik.Controls 等）在写入前登记撤销快照，真正的快照与撤销栈由宿主提供
    /// （IxmeZo ThisAddIn 在启动时设置各 Handler）。未设置 Handler 时不建立撤销，Begin 返回 null，
    /// CompleteUndo(null, …) 什么也不做，写入照常进行。
    /// </summary>
    public static class ExcelUndoBridge
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Ordinal comparison makes tokens match exactly; being a set, a token opened twice is held
        /// once and is cleared by a single completion.
        /// </summary>
        private static readonly HashSet<string> OpenTokens = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>(range, description) → token：轻量区域快照</summary>
        public static Func<object, string, string> BeginRangeUndoHandler { get; set; }

        /// <summary>(range, description) → token：完整区域快照（格式、合并、批注等）</summary>
        public static Func<object, string, string> BeginFullRangeUndoHandler { get; set; }

        /// <summary>(worksheet, description) → token：整张工作表快照</summary>
        public static Func<object, string, string> BeginWorksheetUndoHandler { get; set; }

        /// <summary>(workbook, description) → token：工作表集合快照</summary>
        public static Func<object, string, string> BeginWorksheetCollectionUndoHandler { get; set; }

        /// <summary>(ownerWorkbook, createdWorkbook, description) → token：新建工作簿登记</summary>
        public static Func<object, object, string, string> BeginCreatedWorkbookUndoHandler { get; set; }

        /// <summary>(token, description, writeStarted)：写入已开始则提交，否则放弃</summary>
        public static Action<string, string, bool> CompleteUndoHandler { get; set; }

        /// <summary>
        /// 经本桥开始、尚未完成的撤销事务是否存在。
        /// </summary>
        public static bool IsUndoTransactionActive
        {
            get
            {
                lock (SyncRoot)
                {
                    return OpenTokens.Count > 0;
                }
            }
        }

        public static string BeginRangeUndo(Excel.Range range, string description)
        {
            return Open(BeginRangeUndoHandler?.Invoke(range, description));
        }

        public static string BeginFullRangeUndo(Excel.Range range, string description)
        {
            return Open(BeginFullRangeUndoHandler?.Invoke(range, description));
        }

        public static string BeginCreatedWorkbookUndo(Excel.Workbook ownerWorkbook, Excel.Workbook createdWorkbook, string description)
        {
            return Open(BeginCreatedWorkbookUndoHandler?.Invoke(ownerWorkbook, createdWorkbook, description));
        }

        /// <summary>
        /// 完成撤销事务：token 为空表示没有开始任何事务，直接返回。
        /// </summary>
        public static void CompleteUndo(string token, string description, bool writeStarted)
        {
            if (string.IsNullOrEmpty(token)) return;
            try
            {
                CompleteUndoHandler?.Invoke(token, description, writeStarted);
            }
            finally
            {
                // Runs in finally so the token is released even when the host handler throws;
                // otherwise IsUndoTransactionActive would stay true.
                lock (SyncRoot)
                {
                    OpenTokens.Remove(token);
                }
            }
        }

        private static string Open(string token)
        {
            // An empty string from a handler is turned into null, so callers only ever see null or
            // a token that has been recorded.
            if (string.IsNullOrEmpty(token)) return null;
            lock (SyncRoot)
            {
                OpenTokens.Add(token);
            }
            return token;
        }
    }
}
