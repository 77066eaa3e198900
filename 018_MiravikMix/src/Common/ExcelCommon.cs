using Miravik.Common;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// Excel 区域的公用操作：实现在 Miravik.Common.ExcelFunction，这里按 Mix 的调用名转给它。
    /// </summary>
    public static class ExcelCommon
    {
        /// <summary>区域收束到已用且可见的单元格；为空或超过默认上限时返回 null。</summary>
        public static Range UsedVisibleRange(Range range)
        {
            return ExcelFunction.UsedVisibleRange(range);
        }

        /// <summary>区域收束到已用且可见的单元格；为空或超过 maxCells（≤0 不限）时返回 null。</summary>
        public static Range UsedVisibleRange(Range range, long maxCells)
        {
            return ExcelFunction.UsedVisibleRange(range, maxCells);
        }

        /// <summary>千分位格式。</summary>
        public static void SetThousandSeparatorFormat(Range range)
        {
            ExcelFunction.SetThousandSeparatorFormat(range);
        }
    }
}
