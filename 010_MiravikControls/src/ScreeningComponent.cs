/*
 * Marks duplicate values in a contiguous range by attaching a custom COUNTIF data validation rule
 * and asking Excel to circle the cells that break it, and removes those circles again.
 * CircleRepeatValue narrows the current selection, or takes a supplied range as is, and checks
 * that it is one area within MAX_SCREENING_CELLS. It then builds the formula from the range's
 * absolute address and the first cell's relative address, applies it, and circles invalid cells on
 * the active sheet. ClearCircleRepeateValue estimates the marks removed from the change in the
 * sheet's shape count. Both use the Application taken from ExcelHandler.Instance at construction.
 */
using Miravik.Common;
using System;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Controls
{
    /// <summary>
    /// 筛选功能
    /// </summary>
    public class ScreeningComponent
    {
        /// <summary>
        /// Cell limit for duplicate marking: going over it makes CircleRepeatValue stop with a
        /// message. It is also passed to ExcelFunction.UsedVisibleRange when the selection is
        /// narrowed.
        /// </summary>
        private const long MAX_SCREENING_CELLS = 200000;

        private Microsoft.Office.Interop.Excel.Application xlApp;
        public ScreeningComponent()
        {
            this.xlApp = ExcelHandler.Instance.xlApp;
        }

        /// <summary>
        /// Returns the A1 address, with $ signs stripped when removeDollar is true, e.g. $B$2:$B$20
        /// or B2. If Address fails, it builds text from Row and Column instead: R{row}C{column}
        /// when removeDollar is true, otherwise the absolute top-left cell such as $AB$3. fallback
        /// is used for a null range or when that also fails.
        /// </summary>
        private static string GetSafeRangeAddress(Microsoft.Office.Interop.Excel.Range range, bool removeDollar, string fallback = "")
        {
            if (range == null)
            {
                return fallback ?? string.Empty;
            }

            try
            {
                var address = range.Address[Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
                if (address != null)
                {
                    var addressText = Convert.ToString(address);
                    return removeDollar ? addressText.Replace("$", string.Empty) : addressText;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("重复值筛选获取区域地址失败，使用行列兜底: " + ex.Message);
            }

            try
            {
                return removeDollar
                    ? "R" + range.Row + "C" + range.Column
                    : "$" + BuildColumnAddress(range.Column) + "$" + range.Row;
            }
            catch
            {
                return fallback ?? string.Empty;
            }
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26; decrementing before
        /// each digit avoids a zero digit. Example 28: 27 gives 'B' and leaves 1, then 0 gives 'A',
        /// so "AB"; 26 gives "Z". Non-positive input throws, which GetSafeRangeAddress catches.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            if (column <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(column));
            }

            string address = string.Empty;
            while (column > 0)
            {
                column--;
                address = (char)('A' + column % 26) + address;
                column /= 26;
            }

            return address;
        }

        /// <summary>
        /// Tries CountLarge, then Count, then returns long.MaxValue, so an unreadable count exceeds
        /// MAX_SCREENING_CELLS and the marking is skipped; a null range counts as 0.
        /// </summary>
        private static long GetRangeCellCount(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                return Convert.ToInt64(range.CountLarge);
            }
            catch (Exception ex)
            {
                LogHelper.Info("ScreeningComponent CountLarge failed, try Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(range.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info("ScreeningComponent Count failed, treat as large range: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// 重复值筛选并圈出重复值
        /// </summary>
        public void CircleRepeatValue()
        {
            CircleRepeatValue(null);
        }

        /// <summary>
        /// A supplied sourceRange is used directly and never released here; only a range produced
        /// by UsedVisibleRange is owned and released in the finally block.
        /// </summary>
        public void CircleRepeatValue(Microsoft.Office.Interop.Excel.Range sourceRange)
        {
            Microsoft.Office.Interop.Excel.Range rg = null;
            Microsoft.Office.Interop.Excel.Range usedRange = null;
            Microsoft.Office.Interop.Excel.Range firstRange = null;
            bool ownsUsedRange = false;

            try
            {
                rg = sourceRange ?? this.xlApp.Selection as Microsoft.Office.Interop.Excel.Range;
                if (rg == null)
                {
                    return;
                }

                usedRange = sourceRange ?? ExcelFunction.UsedVisibleRange(rg, MAX_SCREENING_CELLS);
                ownsUsedRange = sourceRange == null && usedRange != null;
                // A null narrowed range ends the method without a message.
                if (usedRange != null)
                {
                    if (!TryHasSingleArea(usedRange, out var hasSingleArea))
                    {
                        MessageBox.Show("当前环境无法识别选区结构，请缩小选区或改用连续区域后再执行。", MiravikInfo.ProductName);
                        return;
                    }

                    if (!hasSingleArea)
                    {
                        MessageBox.Show("重复值标记暂不支持不连续区域，请选择连续区域后再执行");
                        return;
                    }

                    if (GetRangeCellCount(usedRange) > MAX_SCREENING_CELLS)
                    {
                        MessageBox.Show("目标区域过大，已跳过重复值标记");
                        return;
                    }

                    firstRange = TryGetFirstCell(usedRange);
                    if (firstRange == null)
                    {
                        return;
                    }

                    // Example: for $A$1:$A$10 the rule is =COUNTIF($A$1:$A$10,A1)=1. Validation
                    // formulas are relative to the range's top-left cell, so for A5 it checks
                    // COUNTIF($A$1:$A$10,A5)=1; a value that appears twice fails in both cells,
                    // and both get circled.
                    var rangeAddress = GetSafeRangeAddress(usedRange, false, "");
                    var firstRangeAddress = GetSafeRangeAddress(firstRange, true);
                    if (!TryApplyDuplicateValidation(usedRange, rangeAddress, firstRangeAddress))
                    {
                        MessageBox.Show("当前环境无法设置重复值验证规则，请缩小选区或使用 Office/WPS 自带功能检查重复值。", MiravikInfo.ProductName);
                        return;
                    }

                    TryCircleInvalid(this.xlApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet);
                }
            }
            finally
            {
                if (ownsUsedRange && usedRange != null)
                {
                    try
                    {
                        if (System.Runtime.InteropServices.Marshal.IsComObject(usedRange))
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(usedRange);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the area count cannot be determined (null Areas, zero areas, or an
        /// exception); otherwise returns true and sets hasSingleArea only for exactly one area.
        /// </summary>
        private static bool TryHasSingleArea(Microsoft.Office.Interop.Excel.Range range, out bool hasSingleArea)
        {
            hasSingleArea = false;

            try
            {
                var areas = range?.Areas;
                var areaCount = areas == null ? 0 : Convert.ToInt32(areas.Count);
                hasSingleArea = areaCount == 1;
                return areaCount > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("重复值筛选读取选区分块失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Item[1] is the range's top-left cell; a failure is logged and gives null, which stops
        /// the marking without a message.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range TryGetFirstCell(Microsoft.Office.Interop.Excel.Range range)
        {
            try
            {
                return range?.Item[1, Type.Missing] as Microsoft.Office.Interop.Excel.Range;
            }
            catch (Exception ex)
            {
                LogHelper.Info("重复值筛选读取首个单元格失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Existing validation on the range is deleted before Add. ShowError false lets duplicates
        /// be typed without an alert, and IgnoreBlank true keeps empty cells out of the check. Any
        /// failure returns false so the caller can report it.
        /// </summary>
        private static bool TryApplyDuplicateValidation(Microsoft.Office.Interop.Excel.Range range, string rangeAddress, string firstCellAddress)
        {
            try
            {
                range.Validation.Delete();
                range.Validation.Add(Microsoft.Office.Interop.Excel.XlDVType.xlValidateCustom, Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertStop, Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlBetween, "=COUNTIF(" + rangeAddress + "," + firstCellAddress + ")=1", Type.Missing);
                range.Validation.IgnoreBlank = true;
                range.Validation.InCellDropdown = true;
                range.Validation.InputTitle = string.Empty;
                range.Validation.ErrorTitle = string.Empty;
                range.Validation.InputMessage = string.Empty;
                range.Validation.ErrorMessage = string.Empty;
                range.Validation.ShowInput = true;
                range.Validation.ShowError = false;
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("重复值筛选设置数据验证失败: " + ex.Message);
                return false;
            }
        }

        private static void TryCircleInvalid(Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            if (sheet == null)
            {
                return;
            }

            try
            {
                sheet.CircleInvalid();
            }
            catch (Exception ex)
            {
                LogHelper.Info("重复值筛选圈出无效数据失败: " + ex.Message);
                MessageBox.Show("当前环境无法圈出重复值标记，请使用 Office/WPS 自带数据验证检查。", MiravikInfo.ProductName);
            }
        }

        /// <summary>
        /// 清除重复值标记
        /// </summary>
        /// <returns>清除的重复值标记数量</returns>
        public int ClearCircleRepeateValue()
        {
            // Returns the drop in the sheet's Shapes count across ClearCircles, never negative; if
            // either count cannot be read it returns 1. A missing worksheet or a failed
            // ClearCircles returns 0.
            Microsoft.Office.Interop.Excel.Worksheet sheet = this.xlApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;

            if (sheet == null)
            {
                return 0;
            }

            var beforeShapeCount = GetShapeCount(sheet);

            try
            {
                sheet.ClearCircles();
            }
            catch (Exception ex)
            {
                LogHelper.Info("清除重复值标记失败: " + ex.Message);
                MessageBox.Show("当前环境无法清除重复值标记，请使用 Office/WPS 自带数据验证清除功能。", MiravikInfo.ProductName);
                return 0;
            }

            var afterShapeCount = GetShapeCount(sheet);
            if (beforeShapeCount < 0 || afterShapeCount < 0)
            {
                return 1;
            }

            return Math.Max(0, beforeShapeCount - afterShapeCount);
        }

        /// <summary>
        /// -1 marks an unreadable count so the caller can tell it apart from a sheet with no
        /// shapes.
        /// </summary>
        private static int GetShapeCount(Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            try
            {
                return sheet?.Shapes == null ? -1 : Convert.ToInt32(sheet.Shapes.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info("获取工作表 Shape 数量失败: " + ex.Message);
                return -1;
            }
        }
    }
}
