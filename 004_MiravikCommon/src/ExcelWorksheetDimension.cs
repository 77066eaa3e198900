/*
 * Maps a loose dimension name to the canonical row or column name and passes counting on to
 * ExcelRangeMetrics.GetDimensionCount.
 */
using System;
using Miravik.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Common
{
    public static class ExcelWorksheetDimension
    {
        /// <summary>
        /// 返回某个 Worksheet.Rows / Worksheet.Columns 范围代表的数量。
        /// Excel COM 的 UsedRange.Count 在部分版本/混合引用场景下只返回
        /// 最后一个连续片段（例如末尾 4 行/5 列），因此统一从地址推导数量。
        /// </summary>
        public static long GetCount(Excel.Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null) throw new ArgumentNullException("dimensionRange");
            // Columns are chosen only when the name contains 列; a null, empty or any other name
            // counts rows, so the strict name check downstream always passes.
            bool columns = !string.IsNullOrWhiteSpace(dimensionName) &&
                           dimensionName.IndexOf("列", StringComparison.Ordinal) >= 0;
            return ExcelRangeMetrics.GetDimensionCount(dimensionRange, columns ? "列数" : "行数");
        }
    }
}
