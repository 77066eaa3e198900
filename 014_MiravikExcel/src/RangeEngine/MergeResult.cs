using System.Collections.Generic;

namespace Miravik.Excel.RangeEngine
{
    /// <summary>
    /// Represents the result of executing a merge operation.
    /// </summary>
    public class MergeResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the merge operation completed successfully.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets a human readable status message about the merge operation.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the number of rows merged.
        /// </summary>
        public int MergedRowsCount { get; set; }

        /// <summary>
        /// Gets or sets the worksheet names processed by the merge operation.
        /// </summary>
        public List<string> ProcessedSheets { get; set; } = new List<string>();
    }
}
