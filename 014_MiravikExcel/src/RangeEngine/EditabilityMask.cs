/*
 * Builds a row-by-column boolean grid matching a target range, where true means the cell should
 * end up writable. An unprotected sheet yields all true. On a protected sheet, cells inside the
 * sheet's allow-edit ranges are marked true. Outside strict mode, the remaining cells are then
 * filled from a locked-cell map supplied by an ILockedProbe, which is SamplingLockedProbe unless
 * one is passed in. A failure reading the protection state returns the all-false grid.
 */
using Miravik.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
namespace Miravik.Excel.RangeEngine
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// 构造目标范围的可写矩阵（True 表示该单元格最终应可写）。
    /// 逻辑：
    ///	- 严格模式：未保护工作表视为全可写；保护工作表时按 AllowEditRanges，不读取 Locked，也不弹密码。
    /// </summary>
    public static class EditabilityMask
    {
        /// <summary>
        /// 构造可写矩阵。
        /// </summary>
        /// <param name="target">目标范围。</param>
        /// <param name="strictMode">是否严格模式。</param>
        /// <param name="lockedProbe">兼容用锁定探测器，默认不使用。</param>
        /// <returns>可写矩阵，True 表示单元格可写。</returns>
        public static bool[,] Build(Excel.Range target, bool strictMode, ILockedProbe lockedProbe = null)
        {
            // 维度
            int rows = Convert.ToInt32(ExcelUtil.GetRangeDimensionCount(target, true, "可写矩阵目标行数", 0));
            int cols = Convert.ToInt32(ExcelUtil.GetRangeDimensionCount(target, false, "可写矩阵目标列数", 0));
            // New bool arrays start all false, so any early return below means no cell is
            // writable.
            var mask = new bool[rows, cols];

            var ws = target.Worksheet;

            bool isProtected;
            try
            {
                isProtected = ws != null && ws.ProtectContents;
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取工作表保护状态失败，按不可写处理: " + ex.Message);
                // If the protection flag can't be read, the untouched all-false grid is returned.
                return mask;
            }

            if (isProtected == false)
            {
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                        mask[i, j] = true;
                return mask;
            }

            // 受保护：构造允许编辑矩形列表（AllowEditRanges）
            var allowRects = new List<Rect>();
            Excel.AllowEditRanges arEnum = null;
            try
            {
                arEnum = ws.Protection?.AllowEditRanges;
                int cnt = arEnum == null ? 0 : arEnum.Count;
                for (int i = 1; i <= cnt; i++)
                {
                    Excel.Range r = null;
                    r = arEnum[i]?.Range;
                    if (r != null)
                    {
                        long areaRows = ExcelUtil.GetRangeDimensionCount(r, true, "AllowEditRange 行数", 0);
                        long areaCols = ExcelUtil.GetRangeDimensionCount(r, false, "AllowEditRange 列数", 0);
                        // Each allow-edit range becomes an inclusive sheet-coordinate rectangle
                        // built from its top-left cell plus its row and column counts. For
                        // example, B3:D5 gives row 3, column 2, 3 rows and 3 columns, so Rect(3,
                        // 2, 5, 4). If reading fails partway, the rectangles already added are
                        // kept and used.
                        allowRects.Add(new Rect(
                            r.Row,
                            r.Column,
                            r.Row + Convert.ToInt32(areaRows) - 1,
                            r.Column + Convert.ToInt32(areaCols) - 1));
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取 AllowEditRanges 失败，按无允许编辑区域处理: " + ex.Message);
            }

            int r0 = target.Row, c0 = target.Column;
            var covered = new bool[rows, cols];

            // 第一步：由 AllowEditRanges 覆盖为可写
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    // Grid index (i, j) maps to sheet cell (r0 + i, c0 + j), so a target starting
                    // at row 10, column 3 puts mask[2, 1] at row 12, column 4. Each cell is tested
                    // against every rectangle, so the cost grows with cells times rectangles.
                    int row = r0 + i, col = c0 + j;
                    bool inAllow = allowRects.Any(rc => row >= rc.R1 && row <= rc.R2 && col >= rc.C1 && col <= rc.C2);
                    covered[i, j] = inAllow;
                    mask[i, j] = inAllow;
                }
            }

            // 严格模式下，未覆盖处遵循 Excel 行为：不可写
            if (strictMode) return mask;

            // 非严格：对未被覆盖的位置参考 Locked 做采样（默认不启用）
            var probe = lockedProbe ?? new SamplingLockedProbe(step: 16);
            var lockedMap = probe.GetLockedMap(target);
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    if (!covered[i, j])
                        mask[i, j] = !lockedMap[i, j]; // 已锁定 → false；未锁定 → true

            return mask;
        }

        private static void ReleaseComObject(object comObject)
        {
            // Null and non-COM objects are ignored; only COM wrappers are passed on for release.
            if (comObject == null || Marshal.IsComObject(comObject) == false)
                return;

            RangeEngineCom.ReleaseComObject(comObject);
        }
    }
}
