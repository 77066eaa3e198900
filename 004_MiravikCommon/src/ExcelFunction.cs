/*
 * Provides helpers for Excel ranges over COM interop, plus a few string checks and a column-letter
 * conversion. The main path is UsedVisibleRange. It intersects the caller's range with the sheet's
 * UsedRange and refuses results that are over a cell limit or have no areas. It then asks
 * SpecialCellsWithin for the visible cells. If that call throws and nothing is hidden, the plain
 * intersection is returned instead. SelectedVisibleRange and SetThousandSeparatorFormat build on
 * it. Intermediate COM objects are released in finally blocks, and the returned range belongs to
 * the caller, who must release it.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.Zip;
using System.Drawing.Text;
using System.IO.Compression;
using System.Management;
using Miravik.Model;


namespace Miravik.Common
{
    public class ExcelFunction
    {
        // Excel范围操作仍是COM多次往返；超大空白区不再自动全量枚举。
        private const long MaxUsedVisibleRangeCells = 200000;
        /// <summary>
        /// An area count above this value only writes a log line in HasSupportedAreaCount; those
        /// areas are still processed.
        /// </summary>
        private const int LargeUsedVisibleRangeWarningAreas = 1000;

        /// <summary>
        ///是否有中文字符
        /// </summary> 
        /// <param name="value"></param> 
        /// <returns></returns>
        public static bool HasChineseCharacter(string value)
        {
            // Matches when any character in U+4E00 to U+9FBB appears anywhere in value. A null
            // value throws from Regex.
            return Regex.IsMatch(value, "[\u4e00-\u9fbb]+");
        }


        /// <summary>
        ///判断是否是纯数字的字符串
        /// </summary> 
        /// <param name="value"></param> 
        /// <returns></returns>
        public static bool isInteger(string value)
        {
            // Despite its name, this accepts an optional minus sign and an optional fraction. For
            // example, -12.5 matches, but 12. and .5 do not.
            return Regex.IsMatch(value, "^(-){0,1}[0-9]+([.]{1}[0-9]+){0,1}$");
        }

        //判断是否是纯数字
        public static bool IsNumber(String value)
        {
            // Accepts digits only, with no sign and no decimal point. In .NET, \d also matches
            // non-ASCII decimal digits.
            return Regex.IsMatch(value, @"^\d+$");
        }

        public static Microsoft.Office.Interop.Excel.Range SelectedVisibleRange()
        {
            // Returns null when there is no handler or application, or when the selection is not a
            // cell range.
            return UsedVisibleRange(ExcelHandler.Instance?.xlApp?.Selection as Microsoft.Office.Interop.Excel.Range);
        }

        /// <summary>
        /// Returns the cells of cellType clipped to scope, or null for a null scope. SpecialCells
        /// throws when nothing matches, so callers must catch. The raw SpecialCells result is
        /// released unless it is the same object as scope or as the returned range.
        /// </summary>
        public static Microsoft.Office.Interop.Excel.Range SpecialCellsWithin(
            Microsoft.Office.Interop.Excel.Application app,
            Microsoft.Office.Interop.Excel.Range scope,
            Microsoft.Office.Interop.Excel.XlCellType cellType,
            object value = null)
        {
            if (scope == null) return null;
            if (app == null) throw new ArgumentNullException("app");
            Microsoft.Office.Interop.Excel.Range specialCells = null;
            Microsoft.Office.Interop.Excel.Range filtered = null;
            try
            {
                specialCells = scope.SpecialCells(cellType, value ?? Type.Missing);
                if (specialCells == null) return null;

                // 必须显式传递交集：无参 Range.Intersect() 在 Excel 2016 会优先返回
                // special cells 本身，并非官方文档所声明的“当前选区与默认操作对象相交后的单元格区域”。
                filtered = app.Intersect(scope,
                    specialCells, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                return filtered;
            }
            finally
            {
                if (specialCells != null && !object.ReferenceEquals(specialCells, scope) &&
                    !object.ReferenceEquals(specialCells, filtered))
                    ReleaseComObject(specialCells);
            }
        }

        //替代UsedRange,只对非隐藏行和列，大范围请不要使用
        public static Microsoft.Office.Interop.Excel.Range UsedVisibleRange(Microsoft.Office.Interop.Excel.Range rng)
        {
            return UsedVisibleRange(rng, MaxUsedVisibleRangeCells);
        }

        /// <summary>
        /// 将调用者给定的范围收束到当前工作表的 UsedRange。
        /// 当前代码库的调用点包括选区和 Cells；该方法不扫描整张工作表。
        /// </summary>
        public static Microsoft.Office.Interop.Excel.Range UsedVisibleRange(
            Microsoft.Office.Interop.Excel.Range rng,
            long maxCells)
        {
            Microsoft.Office.Interop.Excel.Range usedRange = null;
            Microsoft.Office.Interop.Excel.Range intersectRange = null;
            Microsoft.Office.Interop.Excel.Range visibleRange = null;
            // These flags record which COM objects are handed to the caller. The finally block
            // releases only the objects that are not returned.
            bool returnedIntersection = false;
            bool returnedIntersectionFallback = false;
            try
            {
                if (rng == null)
                    return null;

                // An input with zero areas is skipped before the more costly UsedRange work.
                if (!HasSupportedAreaCount(rng))
                {
                    LogHelper.Info("ExcelFunction 原始选区无有效区域，已跳过 UsedRange 求交。");
                    return null;
                }

                Microsoft.Office.Interop.Excel.Application app = ExcelHandler.Instance?.xlApp;
                if (app == null)
                    return null;

                usedRange = rng.Worksheet?.UsedRange;
                if (usedRange == null)
                    return null;
                intersectRange = app.Intersect(rng,
                    usedRange, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                if (intersectRange == null)
                    return null;

                // If the count fails, Int64.MaxValue is used, which exceeds any positive limit and
                // makes the method return null. For example, with the default limit of 200000, an
                // intersection of 300000 cells is logged and null is returned. A maxCells of zero
                // or less disables the limit.
                long intersectCells = GetRangeCellCount(intersectRange, "ExcelFunction 已用可见区域", Int64.MaxValue);
                if (maxCells > 0 && intersectCells > maxCells)
                {
                    LogHelper.Info(string.Format(
                        "ExcelFunction 已用可见区域过大，已跳过可见单元格枚举: {0} > {1}",
                        intersectCells, maxCells));
                    return null;
                }

                if (!HasSupportedAreaCount(intersectRange))
                {
                    LogHelper.Info("ExcelFunction 已用可见区域无有效区域，已跳过可见单元格枚举。");
                    return null;
                }

                try
                {
                    // SpecialCellsWithin clips the visible-cell result back to intersectRange.
                    visibleRange = SpecialCellsWithin(app, intersectRange,
                        XlCellType.xlCellTypeVisible, null);
                    if (!HasSupportedAreaCount(visibleRange))
                        return null;

                    // SpecialCells 已从 Excel.UsedRange 派生返回：Excel 会重新过滤默认的
                    // xlSkipBlanks，WPS 则保留公式/零值/缩进/边框/字体单元格。
                    // WPS 可能省略 xlSkipBlanks，不能据此重新膨胀回未经 UsedRange 修剪的 intersectRange。
                    returnedIntersection = true;
                    return visibleRange;
                }
                catch (Exception visibleCellsEx)
                {
                    // The whole intersection equals its visible cells only when nothing is hidden.
                    // So any hidden row or column, or any failure to check, returns null instead.
                    LogHelper.Info("ExcelFunction 获取可见区域失败，尝试 WPS 兼容回退: " + visibleCellsEx.Message);
                    if (HasHiddenRowsOrColumns(intersectRange, "ExcelFunction 已用可见区域"))
                    {
                        LogHelper.Info("ExcelFunction 获取可见区域失败且存在隐藏行列，已保守返回空区域。");
                        return null;
                    }

                    visibleRange = intersectRange;
                    // Clearing intersectRange and setting both flags hands this COM object to the
                    // caller instead of releasing it in finally.
                    intersectRange = null;
                    returnedIntersectionFallback = true;
                    returnedIntersection = true;
                    return visibleRange;
                }
            }
            catch (Exception ex)
            {
                // Any COM failure, for example from Areas or UsedRange, is reported as no usable
                // range.
                LogHelper.Info("ExcelFunction 获取已用可见区域失败，按无有效范围处理: " + ex.Message);
                return null;
            }
            finally
            {
                if (!returnedIntersection)
                    ReleaseComObject(visibleRange);
                if (!returnedIntersectionFallback)
                    ReleaseComObject(intersectRange);
            }
        }

        // 千分位
        public static void SetThousandSeparatorFormat(Microsoft.Office.Interop.Excel.Range range)
        {
            // Only the visible used cells of range are formatted. A null result, from an
            // oversized, unused or failing range, leaves the sheet unchanged.
            Microsoft.Office.Interop.Excel.Range visibleRange = UsedVisibleRange(range);
            if (visibleRange == null)
                return;

            try
            {

                string zeroshow = IniFunction.getString("ThousandSeparator", "ZeroShow", "", IniFunction.FileName);
                string showdecimal = IniFunction.getString("ThousandSeparator", "ShowDecimal", "", IniFunction.FileName);

                string format;
                // When ZeroShow is "0", zero shows as 0 and negatives appear in parentheses. Any
                // other value, including a missing setting, selects formats whose third section
                // shows zero as a dash. ShowDecimal "0" drops decimals; anything else shows two
                // decimals.
                if (zeroshow == "0")
                {
                    format = showdecimal == "0" ?
                        "#,##0_);(#,##0)" :
                        "#,##0.00_);(#,##0.00)";
                }
                else
                {
                    format = showdecimal == "0" ?
                        "_(* #,##0_);_(* (#,##0);_(* \"-\"??_);_(@_)" :
                        "_ * #,##0.00_ ;_ * -#,##0.00_ ;_ * \"-\"??_ ;_ @_ ";
                }

                visibleRange.NumberFormatLocal = format;
            }
            finally
            {
                ReleaseComObject(visibleRange);
            }
        }

        /// <summary>
        /// Returns true when there is at least one area. A null range or a null Areas collection
        /// counts as zero. Exceptions from Areas propagate to the caller.
        /// </summary>
        private static bool HasSupportedAreaCount(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
                return false;

            Microsoft.Office.Interop.Excel.Areas areas = null;
            areas = range.Areas;
            var areaCount = areas == null ? 0 : areas.Count;
            if (areaCount > LargeUsedVisibleRangeWarningAreas)
            {
                LogHelper.Info(string.Format(
                    "ExcelFunction 选区包含 {0} 个不连续区域，将按区域顺序处理，执行时间可能较长。",
                    areaCount));
            }

            return areaCount > 0;
        }

        private static long GetRangeCellCount(
            Microsoft.Office.Interop.Excel.Range range,
            string rangeName,
            long fallback)
        {
            // A null range counts as 0 cells. Any exception from ExcelRangeMetrics returns the
            // caller's fallback value.
            if (range == null)
                return 0;

            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("ExcelFunction.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return fallback;
            }
        }

        private static bool HasHiddenRowsOrColumns(Microsoft.Office.Interop.Excel.Range range, string context)
        {
            // Fails conservatively: a null range, an area whose rows or columns are not all
            // visible, or any COM error all count as hidden.
            if (range == null)
                return true;

            Microsoft.Office.Interop.Excel.Areas areas = null;
            try
            {
                areas = range.Areas;
                var areaCount = areas == null ? 0 : areas.Count;
                for (var areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                {
                    Microsoft.Office.Interop.Excel.Range area = null;
                    area = areas[areaIndex];
                    if (RangeDimensionHasHidden(area, true, context) ||
                        RangeDimensionHasHidden(area, false, context))
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Info(context + " 检查隐藏行列失败，按存在隐藏行列处理: " + ex.Message);
                return true;
            }
        }

        private static bool RangeDimensionHasHidden(
            Microsoft.Office.Interop.Excel.Range area,
            bool rows,
            string context)
        {
            if (area == null)
                return true;

            try
            {
                Microsoft.Office.Interop.Excel.Range dimension = rows ? area.Rows : area.Columns;
                object hidden = dimension?.Hidden;
                // A null or DBNull Hidden value, which means there is no single value across the
                // rows or columns, counts as hidden. This catches areas that are only partly
                // hidden.
                if (hidden == null || hidden is DBNull)
                    return true;

                return Convert.ToBoolean(hidden);
            }
            catch (Exception ex)
            {
                LogHelper.Info(context + " 检查" + (rows ? "行" : "列") + "隐藏状态失败，按存在隐藏处理: " + ex.Message);
                return true;
            }
        }

        private static void ReleaseComObject(object comObject)
        {
            try
            {
                // Null and non-COM objects are ignored, and errors are swallowed so that cleanup
                // in finally blocks never replaces the method's result.
                if (comObject != null && Marshal.IsComObject(comObject))
                    Marshal.ReleaseComObject(comObject);
            }
            catch
            {
            }
        }

        public static int ConvertColumnLetterToNumber(string columnLetter)
        {
            int columnNumber = 0;
            int multiplier = 1;

            // Reads the letters right to left in base 26 with A as 1. For example, AB gives 2×1 +
            // 1×26 = 28, and ZZ gives 26 + 26×26 = 702. Only uppercase letters give meaningful
            // results.
            for (int i = columnLetter.Length - 1; i >= 0; i--)
            {
                columnNumber += (columnLetter[i] - 'A' + 1) * multiplier;
                multiplier *= 26;
            }
            return columnNumber;

        }
    }
}
