using System;
using System.Collections.Generic;

namespace Miravik.Excel.RangeEngine
{
    /// <summary>
    /// Sort comparison options.
    /// </summary>
    public sealed class SortOptions
    {
        /// <summary>
        /// How sortable values should be compared.
        /// </summary>
        public SortType Type { get; set; } = SortType.ByNumber;

        /// <summary>
        /// Output order.
        /// </summary>
        public SortOrder Order { get; set; }

        /// <summary>
        /// When comparing strings, controls case sensitivity.
        /// </summary>
        public bool CaseSensitive { get; set; }

        /// <summary>
        /// If true, strings that look like numbers are compared numerically.
        /// </summary>
        public bool TreatNumericTextAsNumber { get; set; }
    }

    /// <summary>
    /// Block-level model for merge mode.
    /// </summary>
    public sealed class MergeBlockInfo
    {
        public string BlockId { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new block can be appended to without a null check; the
        /// setter can still replace it with null.
        /// </summary>
        public List<MergeRowData> Rows { get; set; } = new List<MergeRowData>();
        public List<MergedCellInfo> MergedCells { get; set; } = new List<MergedCellInfo>();
        /// <summary>
        /// Typed as object so one field can hold a number or text; how two keys compare is governed
        /// by SortOptions.
        /// </summary>
        public object SortKey { get; set; }
        public Rect BlockRect { get; set; }
        public int MergeLevel { get; set; }
    }

    /// <summary>
    /// Row model used when building merge output.
    /// </summary>
    public sealed class MergeRowData
    {
        public int OriginalRowIndex { get; set; }
        /// <summary>
        /// Kept two-dimensional so a row keeps the same shape as a range's cell values.
        /// </summary>
        public object[,] RowValues { get; set; }
        public string ParentBlockId { get; set; }
        public List<MergedCellInfo> RowMergedCells { get; set; } = new List<MergedCellInfo>();
    }

    /// <summary>
    /// Row model used when sorting in place.
    /// </summary>
    public sealed class SortRowData
    {
        /// <summary>
        /// Keeps the row's position before sorting, since the list order changes once rows are
        /// sorted.
        /// </summary>
        public int OriginalRowIndex { get; set; }
        public object[,] RowValues { get; set; }
        public object SortKey { get; set; }
        /// <summary>
        /// Starts empty, so a row with no merged cells needs no null check.
        /// </summary>
        public List<MergedCellInfo> MergedCells { get; set; } = new List<MergedCellInfo>();
    }
}
