/*
 * Excel interop routines for selection processing. RunAllModulesTest checks a selection against
 * area and cell limits and trims it to the used and visible cells. It then marks unlocked cells
 * holding zero or an empty string, writes rounded values into those cells and applies a fill and
 * bold font. DemoRangeSort turns string options into SortOptions, passes them to
 * RangeSorter.SortRange and reports the outcome in message boxes. RangeMetrics supplies a cell
 * count that reports failure as long.MaxValue, and a case-insensitive worksheet lookup by name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Model;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Miravik.Excel.RangeEngine
{
    /// <summary>
    /// 单元格处理 - 临时直接单文件版
    /// </summary>
    public static class RangeEngineer
    {
        /// <summary>
        /// The same cap applies twice: to the cell count of the used part of the selection and as
        /// the limit passed to TryVisible.
        /// </summary>
        private const long MaxModuleTestCells = 100000;
        /// <summary>
        /// The area count is checked twice, once on the raw selection and once after intersecting
        /// it with the used range.
        /// </summary>
        private const int MaxModuleTestAreas = 1000;

		/// <summary>
		/// Skips null and non-COM objects and swallows every exception, so calls from a finally
		/// block cannot replace the exception already in flight.
		/// </summary>
		internal static void ReleaseComObject(object comObject)
		{
			try
			{
				if (comObject != null && System.Runtime.InteropServices.Marshal.IsComObject(comObject))
				{
					System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
				}
			}
			catch
			{
			}
		}

		public static void RunAllModulesTest(Application app, Range target)
        {
            if (app == null || target == null) return;

            Worksheet worksheet = null;
            Range usedRange = null;
            Range intersection = null;
            Range visibleRange = null;
            try
            {
                // Rejecting a fragmented selection here means no intersection work is attempted on
                // it.
                if (!HasSupportedModuleTestAreaCount(target))
                {
                    LogHelper.Info("RangeEngine 全模块测试选区过于碎片化，已跳过。当前上限为 " + MaxModuleTestAreas + " 个区域");
                    return;
                }

                using (new ExcelAppContext(app))
                {
                    worksheet = target.Worksheet;
                    usedRange = worksheet == null ? null : worksheet.UsedRange;
                    // A null result means the selection and the used range do not overlap. For
                    // example, a selection of A1:Z1000 with a used range of A1:C10 leaves A1:C10.
                    intersection = usedRange == null ? null : (Range)app.Intersect(target, usedRange);
                    if (intersection == null)
                    {
                        return;
                    }

                    if (!HasSupportedModuleTestAreaCount(intersection))
                    {
                        LogHelper.Info("RangeEngine 全模块测试已用选区过于碎片化，已跳过。当前上限为 " + MaxModuleTestAreas + " 个区域");
                        return;
                    }

                    // If the size cannot be read, the count comes back as long.MaxValue, so the
                    // test is skipped.
                    long cellCount = RangeMetrics.GetRangeCellCount(intersection);
                    if (cellCount > MaxModuleTestCells)
                    {
                        LogHelper.Info("RangeEngine 全模块测试选区过大，已跳过：" + cellCount + " 个单元格");
                        return;
                    }

                    visibleRange = ExcelUtil.TryVisible(intersection, MaxModuleTestCells);
                    if (visibleRange == null)
                    {
                        return;
                    }

                    // The masks and the rectangle compression below are built from one block whose
                    // origin is visibleRange.Row and visibleRange.Column, so a result with several
                    // areas cannot be used.
                    if (!HasSingleArea(visibleRange))
                    {
                        LogHelper.Info("RangeEngine 全模块测试暂不支持筛选后的不连续选区，已跳过。");
                        return;
                    }

                    RangeReader reader = new RangeReader(worksheet);
                    object[,] values = reader.ReadValues(visibleRange);
                    reader.ReadNumberFormats(visibleRange);
                    reader.EvaluateMask(visibleRange, "=ISNUMBER({0})");
                    // Matches only empty strings. Cells read as null are not matched.
                    bool[,] textMask = MaskComposer.FromPredicate(values, delegate(object v)
                    {
                        string text = v as string;
                        return text != null && text.Length == 0;
                    });
                    // Matches only boxed doubles. Because double.Epsilon is the smallest positive
                    // double, only 0 and -0 pass; 1e-300 does not.
                    bool[,] zeroMask = MaskComposer.FromPredicate(values, delegate(object v)
                    {
                        if (v is double)
                        {
                            double d = (double)v;
                            return Math.Abs(d) < double.Epsilon;
                        }

                        return false;
                    });
                    bool[,] maskOr = MaskComposer.Or(zeroMask, textMask);
                    bool[,] unlockedMask = EditabilityMask.Build(visibleRange, false, new SamplingLockedProbe(16));
                    // A cell is selected only when it is zero or an empty string and also
                    // unlocked. A locked cell holding 0 stays false.
                    bool[,] combined = MaskComposer.And(maskOr, unlockedMask);

                    CFCompat.GetExpressionFormulas(visibleRange);

                    List<Rect> rects = AreaCompactor.Compress(combined, visibleRange.Row, visibleRange.Column);
                    rects = MergeGuard.SliceByMerge(worksheet, rects);

                    // The formula rounds numeric cells to two decimals and passes other values
                    // through unchanged, e.g. 3.14159 becomes 3.14 and "abc" stays "abc".
                    string addr = RangeEngineCom.GetSafeRangeAddress(visibleRange, true, false);
                    object[,] evaluated;
                    try
                    {
                        evaluated = ExcelUtil.EvaluateArray(worksheet, "=IF(ISNUMBER(" + addr + "),ROUND(" + addr + ",2)," + addr + ")");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("RangeEngine 全模块测试 Evaluate 批量四舍五入失败，已使用原值WPS兼容回退: " + ex.Message);
                        evaluated = reader.ReadValues(visibleRange);
                    }
                    RangeWriter writer = new RangeWriter(worksheet);
                    // Only the cells marked true in the combined mask are written or formatted.
                    writer.WriteByMask(visibleRange, combined, evaluated, true);
                    writer.ApplyFormatByMask(visibleRange, combined, delegate(Range r)
                    {
                        r.Interior.Pattern = XlPattern.xlPatternSolid;
                        r.Interior.Color = 15658734;
                    }, true);
                    // Bold is applied inside an unmerge scope, while the fill above is applied
                    // outside it.
                    using (MergeGuard.UnmergeScope(worksheet, visibleRange))
                    {
                        writer.ApplyFormatByMask(visibleRange, combined, delegate(Range r)
                        {
                            r.Font.Bold = true;
                        }, false);
                    }

                    UndoHelper.RegisterManagedUndo(app, "RangeEngine 全模块测试撤销", delegate
                    {
                        MessageBox.Show("这里应调用您的快照还原逻辑。");
                    });
                }
            }
            finally
            {
                ReleaseComObject(visibleRange);
                ReleaseComObject(intersection);
            }
        }

        /// <summary>
        /// Returns false for a null range, zero areas, more than the cap or any read error. For
        /// example, 1000 areas pass and 1001 do not.
        /// </summary>
        private static bool HasSupportedModuleTestAreaCount(Range range)
        {
            if (range == null)
            {
                return false;
            }

            Microsoft.Office.Interop.Excel.Areas areas = null;
            try
            {
                areas = range.Areas;
                int count = areas == null ? 0 : areas.Count;
                return count > 0 && count <= MaxModuleTestAreas;
            }
            catch (Exception ex)
            {
                LogHelper.Info("RangeEngine 全模块测试统计选区分块失败，已跳过: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 示例：排序功能演示
        /// </summary>
        public static void DemoRangeSort(Application app, Range target, string sortColumn, string sortType = "number", string sortOrder = "ascending")
        {
            if (app == null || target == null) return;

            try
            {
                // 配置排序选项
                SortOptions options = new SortOptions();
                
                // 根据参数设置排序类型
                switch (sortType.ToLower())
                {
                    case "number":
                        options.Type = SortType.ByNumber;
                        break;
                    case "text":
                        options.Type = SortType.ByText;
                        break;
                    case "time":
                        options.Type = SortType.ByTime;
                        break;
                    case "rowcount":
                        options.Type = SortType.ByRowCount;
                        break;
                    default:
                        options.Type = SortType.ByNumber;
                        break;
                }
                
                // Only "descending", in any case, gives a descending sort. Any other value sorts
                // ascending.
                options.Order = sortOrder.ToLower() == "descending" ? SortOrder.Descending : SortOrder.Ascending;
                
                SortResult result = RangeSorter.SortRange(app, target, sortColumn, options);
                
                if (result.Success)
                {
                    MessageBox.Show(
                        string.Format("排序成功！\n处理了 {0} 行数据\n{1}",
                            result.ProcessedRows,
                            result.Message),
                        "排序完成",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(
                        "排序失败：" + result.Message,
                        "排序错误",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }

                // Warnings get a separate box, shown after the success or failure message.
                if (result.Warnings.Count > 0)
                {
                    string warnings = string.Join("\n", result.Warnings);
                    MessageBox.Show(
                        "排序过程中的警告：\n" + warnings,
                        "排序警告",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "排序过程中发生错误：" + ex.Message,
                    "错误",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// True only when the range has exactly one area. Errors are not caught here and reach the
        /// caller's try/finally.
        /// </summary>
        private static bool HasSingleArea(Range range)
        {
            if (range == null)
            {
                return false;
            }

            Areas areas = null;
            areas = range.Areas;
            return areas != null && areas.Count == 1;
        }
    }

    internal static class RangeMetrics
    {
        /// <summary>
        /// Returns 0 for a null range. On any read error it returns long.MaxValue, so callers
        /// comparing against a cap treat an unreadable range as too large.
        /// </summary>
        public static long GetRangeCellCount(Range range)
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("RangeEngineer.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Returns null for a null workbook or a blank name. Otherwise it walks the 1-based
        /// Worksheets collection and returns the first sheet whose name matches ignoring case
        /// ("sheet1" matches "Sheet1"), or null when none does.
        /// </summary>
        public static Worksheet FindWorksheetByName(Workbook workbook, string name)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            Sheets worksheets = null;
            worksheets = workbook.Worksheets;
            int count = worksheets.Count;
            for (int i = 1; i <= count; i++)
            {
                // The as-cast skips items that are not worksheets, and a sheet whose Name cannot
                // be read is passed over by the empty catch.
                Worksheet ws = worksheets[i] as Worksheet;
                if (ws != null)
                {
                    try
                    {
                        if (string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return ws;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return null;
        }
    }
}
