/*
 * Defines the shared types for sorting a range: how values compare, the sort direction, the result
 * reported back, one merged cell's position and span, and a probe that returns a lock map shaped
 * like the range.
 */
using System.Collections.Generic;

namespace Miravik.Excel.RangeEngine
{
    /// <summary>
    /// 排序比较方式：按数字、文本、时间或合并块行数。
    /// </summary>
    public enum SortType
    {
        ByNumber,
        ByText,
        ByTime,
        ByRowCount
    }

    public enum SortOrder
    {
        Ascending,
        Descending
    }

    /// <summary>
    /// 排序结果：是否成功、提示文字、处理行数与警告。
    /// </summary>
    public sealed class SortResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int ProcessedRows { get; set; }
        /// <summary>
        /// Starts as an empty list so callers can add warnings without a null check.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// 排序区域内一个合并单元格：原位置、跨行跨列数、值与所属合并块。
    /// </summary>
    public sealed class MergedCellInfo
    {
        public bool IsMerged { get; set; }
        public object Value { get; set; }
        public Rect OriginalRect { get; set; }
        public int RowSpan { get; set; }
        public int ColSpan { get; set; }
        public string MergeBlockId { get; set; }
        public int MergeLevel { get; set; }
    }

    /// <summary>
    /// 锁定单元格探测：返回与区域同形的锁定标记（true = 锁定）。
    /// </summary>
    public interface ILockedProbe
    {
        bool[,] GetLockedMap(Microsoft.Office.Interop.Excel.Range rng);
    }
}
