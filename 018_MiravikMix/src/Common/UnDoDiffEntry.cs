/*
 * Immutable per-cell record of prior state, built by callers and handed in a list to
 * UnDoManager.SnapshotDiff; every value is fixed by the constructor.
 */
namespace Miravik.Mix.Common
{
    /// <summary>
    /// 单元格级撤销记录：改动前的值与公式（公式以 "=" 开头，无公式时为 null）。
    /// </summary>
    public class UnDoDiffEntry
    {
        public UnDoDiffEntry(int r, int c, object oldValue, object oldFormula, object oldNumberFormat = null)
        {
            Row = r;
            Column = c;
            OldValue = oldValue;
            OldFormula = oldFormula;
            OldNumberFormat = oldNumberFormat;
        }

        /// <summary>工作表行号（从 1 开始）。</summary>
        public int Row { get; }

        /// <summary>工作表列号（从 1 开始）。</summary>
        public int Column { get; }

        /// <summary>
        /// Stored as object, so any Excel cell value type fits.
        /// </summary>
        public object OldValue { get; }

        public object OldFormula { get; }

        /// <summary>改动前的数字格式；为 null 时不恢复格式。</summary>
        public object OldNumberFormat { get; }
    }
}
