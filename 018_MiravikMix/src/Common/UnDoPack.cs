/*
 * Static shortcuts that pass UnDoManager.token to the matching UnDoManager calls. They work on
 * whichever transaction is current, so a snapshot, commit or abort made before Begin has set the
 * token acts on whatever token was last stored.
 */
using System.Collections.Generic;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 作用于当前撤销事务（UnDoManager.token）的简写：单元格级差异快照、提交与放弃。
    /// 调用方先用 UnDoManager.Begin 开启事务并写入 UnDoManager.token。
    /// </summary>
    public static class UnDoPack
    {
        /// <summary>记录一张工作表上若干单元格改动前的值/公式（在写入前调用）。</summary>
        public static void SnapshotDiff(string sheetName, List<UnDoDiffEntry> entries)
        {
            // Call this once per sheet before writing the new values, so the recorded entries
            // still hold the old contents.
            UnDoManager.SnapshotDiff(UnDoManager.token, sheetName, entries);
        }

        /// <summary>提交当前事务为一条撤销记录。</summary>
        public static void Commit(string label)
        {
            UnDoManager.Commit(UnDoManager.token, label);
        }

        /// <summary>放弃当前事务。</summary>
        public static void Abort()
        {
            UnDoManager.Abort(UnDoManager.token);
        }
    }
}
