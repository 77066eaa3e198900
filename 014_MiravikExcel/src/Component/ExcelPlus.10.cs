/*
 * Finds, within each area of a selection, the cells whose right-hand neighbour holds a constant or
 * a formula. It does this by shifting each area one column right, asking Excel for special cells
 * there, shifting the hits back and intersecting them with the area. Per-area results are unioned
 * into one Range, and each intermediate COM range is released in a finally block unless it is the
 * caller's range, the current area or the running result. If any step throws, the whole selection
 * is returned so the caller can check cell by cell. Smaller helpers check column bounds, delete
 * comments, release COM objects tolerantly and read addresses, and two plain classes carry comment
 * statistics and operation outcomes.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Miravik.Common;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Application = Microsoft.Office.Interop.Excel.Application;
using File = System.IO.File;
using Path = System.IO.Path;
using InteropExcel = Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Component
{
    internal partial class ExcelPlus
    {
        /// <summary>
        /// Flag mask passed to both special-cell queries, so constants and formulas match whatever
        /// their value type: numbers, text, logicals or errors.
        /// </summary>
        private const int AllSpecialCellsValues = (int)(InteropExcel.XlSpecialCellsValue.xlNumbers |
                                                        InteropExcel.XlSpecialCellsValue.xlTextValues |
                                                        InteropExcel.XlSpecialCellsValue.xlLogical |
                                                        InteropExcel.XlSpecialCellsValue.xlErrors);

        /// <summary>
        /// Returns null when an input is null, the area count is unsupported or no area has a
        /// match, and returns the whole range when any step fails.
        /// </summary>
        private static InteropExcel.Range GetCellsWithRightContent(InteropExcel.Application app,
            InteropExcel.Range range)
        {
            if (app == null || range == null || !HasSupportedAreaCount(range))
            {
                return null;
            }

            InteropExcel.Range result = null;

            try
            {
                int areaCount = GetAreaCount(range);

                for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                {
                    InteropExcel.Range area = GetArea(range, areaIndex);
                    InteropExcel.Range targetRange = null;
                    InteropExcel.Range notEmptyRange = null;
                    InteropExcel.Range nonDimensionalRange = null;
                    InteropExcel.Range itemCells = null;
                    InteropExcel.Range resultTarget = null;
                    InteropExcel.Range intersectedRange = null;
                    InteropExcel.Range previousResult = null;

                    try
                    {
                        // An area whose shifted columns would fall outside the worksheet has no
                        // right neighbour to inspect, so it is skipped rather than offset past the
                        // sheet edge.
                        if (!CanOffsetColumns(area, 1))
                        {
                            continue;
                        }

                        targetRange = area.get_Offset(0, 1);
                        notEmptyRange = ExcelFunction.SpecialCellsWithin(app, targetRange,
                            InteropExcel.XlCellType.xlCellTypeConstants, AllSpecialCellsValues);
                        nonDimensionalRange = ExcelFunction.SpecialCellsWithin(app, targetRange,
                            InteropExcel.XlCellType.xlCellTypeFormulas, AllSpecialCellsValues);

                        InteropExcel.Range searchRange;
                        // Either query may find nothing and give null, and Union needs two ranges,
                        // so it is called only when both found cells.
                        if (notEmptyRange == null || nonDimensionalRange == null)
                        {
                            searchRange = notEmptyRange ?? nonDimensionalRange;
                        }
                        else
                        {
                            searchRange = app.Union(notEmptyRange, nonDimensionalRange);
                        }

                        itemCells = searchRange;
                        if (itemCells == null)
                        {
                            // A non-null query result at this point means Union itself returned
                            // null; throwing sends control to the catch, which falls back to the
                            // whole selection.
                            if (notEmptyRange != null || nonDimensionalRange != null)
                            {
                                throw new InvalidOperationException("无法合并右侧内容查询结果。");
                            }

                            continue;
                        }

                        if (!HasSupportedAreaCount(itemCells))
                        {
                            throw new InvalidOperationException("无法完整读取右侧内容区域。");
                        }

                        // Shifting the hits one column left turns cells with content into cells
                        // whose right neighbour has content; for example, a constant in D5 maps to
                        // C5.
                        resultTarget = itemCells.get_Offset(0, -1);
                        // Keeps only cells of the current area, so hits are never added for cells
                        // outside it.
                        intersectedRange = app.Intersect(resultTarget, area);
                        if (intersectedRange == null)
                        {
                            continue;
                        }

                        // The old result is kept so the finally block can release it once Union
                        // has produced a new object; on the first hit, result simply becomes
                        // intersectedRange, which the finally block then skips.
                        previousResult = result;
                        result = previousResult == null
                            ? intersectedRange
                            : app.Union(previousResult, intersectedRange);

                        if (result == null || !HasSupportedAreaCount(result))
                        {
                            throw new InvalidOperationException("无法完整合并右侧内容目标区域。");
                        }
                    }
                    finally
                    {
                        // The same object can appear twice here; for example, when no formulas are
                        // found, itemCells is the same reference as notEmptyRange, hence the
                        // duplicate check below.
                        InteropExcel.Range[] rangesToRelease =
                        {
                            previousResult,
                            intersectedRange,
                            resultTarget,
                            itemCells,
                            nonDimensionalRange,
                            notEmptyRange,
                            targetRange
                        };

                        for (int rangeIndex = 0; rangeIndex < rangesToRelease.Length; rangeIndex++)
                        {
                            InteropExcel.Range releaseRange = rangesToRelease[rangeIndex];
                            // The caller's range, the area still being processed and the result
                            // that will be returned must stay alive, so they are never released
                            // here.
                            if (ReferenceEquals(releaseRange, null) ||
                                ReferenceEquals(releaseRange, range) ||
                                ReferenceEquals(releaseRange, area) ||
                                ReferenceEquals(releaseRange, result))
                            {
                                continue;
                            }

                            bool duplicate = false;
                            for (int duplicateCheckIndex = 0;
                                 duplicateCheckIndex < rangeIndex;
                                 duplicateCheckIndex++)
                            {
                                if (ReferenceEquals(releaseRange, rangesToRelease[duplicateCheckIndex]))
                                {
                                    duplicate = true;
                                    break;
                                }
                            }

                            if (!duplicate)
                            {
                                ReleaseRange(releaseRange);
                            }
                        }
                    }
                }

                return result;
            }
            catch (Exception exception)
            {
                // The partial result is released first, and Intersect of range with itself yields
                // a new Range covering the full selection, so the caller gets every original cell
                // instead of a possibly incomplete set.
                LogHelper.Info($"获取右侧内容区域失败，将按原选区逐格检查: {exception.Message}");
                ReleaseDistinctRange(result, range);
                return app.Intersect(range, range);
            }
        }

        /// <summary>
        /// Tells whether the area, moved by columnOffset, still lies inside the worksheet; any read
        /// failure counts as not movable.
        /// </summary>
        private static bool CanOffsetColumns(InteropExcel.Range area, int columnOffset)
        {
            if (area == null)
            {
                return false;
            }

            try
            {
                var areaDimensions = GetAreaDimensions(area);
                if (areaDimensions.Item2 <= 0)
                {
                    return false;
                }

                // Long arithmetic avoids overflow. For example, an area starting at column 3 and 2
                // columns wide with offset 1 gives firstColumn 4 and lastColumn 5.
                long firstColumn = Convert.ToInt64(area.Column) + columnOffset;
                long lastColumn = Convert.ToInt64(area.Column) + areaDimensions.Item2 - 1L + columnOffset;

                // A negative offset that moves the area left of column 1 fails here.
                if (firstColumn < 1L || lastColumn < firstColumn)
                {
                    return false;
                }

                // The move passes only when lastColumn does not exceed the sheet's column count; a
                // count of 0 means it could not be read and also fails.
                long worksheetColumnCount = GetWorksheetColumnCount(area);
                return worksheetColumnCount > 0L && lastColumn <= worksheetColumnCount;
            }
            catch (Exception exception)
            {
                LogHelper.Info($"检查右侧内容区域边界失败，已跳过当前区域: {exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gives 0 when the worksheet or its columns cannot be read, which makes CanOffsetColumns
        /// refuse the offset.
        /// </summary>
        private static long GetWorksheetColumnCount(InteropExcel.Range area)
        {
            InteropExcel.Range columns = null;

            try
            {
                columns = area?.Worksheet?.Columns as InteropExcel.Range;
                if (columns == null)
                {
                    return 0L;
                }

                return ExcelRangeMetrics.GetColumnCount(columns);
            }
            catch (Exception exception)
            {
                LogHelper.Info($"统计工作表列数失败，按不可偏移处理: {exception.Message}");
                return 0L;
            }
        }

        /// <summary>
        /// Failures are logged with the action name and the cell address rather than thrown, and
        /// the Comment COM object is released whether or not Delete succeeded.
        /// </summary>
        private static void DeleteCommentIfExists(InteropExcel.Range cell, string actionName)
        {
            InteropExcel.Comment comment = null;

            try
            {
                comment = cell?.Comment as InteropExcel.Comment;
                if (comment != null)
                {
                    comment.Delete();
                }
            }
            catch (Exception exception)
            {
                LogHelper.Error($"{actionName}失败，单元格 {GetSafeAddress(cell)}: {exception.Message}", exception);
            }
            finally
            {
                if (comment != null)
                {
                    ReleaseComObjectSafely(comment);
                }
            }
        }

        /// <summary>
        /// Releases only real COM objects and swallows any error, so it can run in cleanup paths
        /// without hiding the original exception.
        /// </summary>
        private static void ReleaseComObjectSafely(object comObject)
        {
            if (comObject == null)
            {
                return;
            }

            try
            {
                if (Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Used for log text; gives an empty string for a null cell or when reading the address
        /// throws.
        /// </summary>
        private static string GetSafeAddress(InteropExcel.Range cell)
        {
            try
            {
                return cell?.get_Address() ?? string.Empty;
            }
            catch (Exception exception)
            {
                LogHelper.Info($"读取单元格地址失败，使用空地址: {exception.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Comment counts for a set of cells; the coverage percentage is stored as set, not
        /// computed by this class.
        /// </summary>
        public class CommentStatistics
        {
            public int TotalCells { get; set; }
            public int CellsWithComments { get; set; }
            public int CellsWithoutComments { get; set; }
            public double CommentCoveragePercentage { get; set; }
        }

        /// <summary>
        /// Outcome of a comment operation: a success flag, a message and the number of cells
        /// touched.
        /// </summary>
        public class CommentOperationResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int AffectedCells { get; set; }
        }
    }
}
