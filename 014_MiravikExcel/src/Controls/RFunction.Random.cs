/*
 * Fills cells with random values of one of five types, and supplies helpers for address text, JSON
 * flags, undo titles and restoring Excel application settings. GenerateRandomDataImpl checks the
 * type and resolves the target through ResolveTargetRange, keeping a single cell as is. It then
 * takes one of two paths. A multi-cell target gets one text value per cell, written area by area
 * and row by row. A single cell becomes the top of a column that holds a header followed by the
 * requested number of values. Both paths snapshot exactly the cells to be written, check the
 * snapshot, write and commit, and share the exception-time undo closing on failure.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Controls;
using Miravik.Excel.RangeEngine;
using Miravik.Mix.Common;
using Miravik.Model;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Miravik.Excel.Controls
{
    public static partial class RFunction
    {
        /// <summary>
        /// A null singleCellCount falls back to GetRandomDataCount for the type, and only the
        /// single-cell path uses it. gender is passed through unchanged to GetRandomDataByType.
        /// </summary>
        private static void GenerateRandomDataImpl(string dataType, int gender, int? singleCellCount, string rangeAddress)
        {
            bool undoStarted = false;
            bool workbookWriteStarted = false;
            Range selectedRange = null;
            Range sourceRange = null;
            Worksheet activeSheet = null;
            Range outputRangeStart = null;
            try
            {
                string normalizedDataType = (dataType ?? string.Empty).Trim().ToLowerInvariant();
                if (!IsSupportedRandomDataType(normalizedDataType))
                {
                    MessageBox.Show("随机数据类型无效，请使用 name、phone、id、province 或 education。",
                        "提示",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
                string header = GetHeaderByType(normalizedDataType);

                // 实例化一个随机类
                RandomGenerator random = new RandomGenerator();

                var data = new List<string>();


                var app = ExcelHandler.Instance.xlApp;

                if (string.IsNullOrWhiteSpace(rangeAddress))
                {
                    // Kept only for identity comparison in the finally block, so the selection
                    // object itself is never released here.
                    selectedRange = app.Selection as Range;
                }
                // preserveSingleCell keeps a one-cell selection intact so that it can serve as the
                // start cell of the output column.
                sourceRange = ResolveTargetRange(app, rangeAddress, true);
                if (sourceRange == null)
                {
                    throw new InvalidOperationException("没有可处理的目标区域，请重新选择单元格或检查指定地址。");
                }

                if (sourceRange != null && GetRangeCellCount(sourceRange) > 1)
                {
                    var targetRange = sourceRange;
                    long cellCount = GetRangeCellCount(targetRange);
                    if (cellCount > 200000L)
                    {
                        MessageBox.Show("目标区域过大，已跳过随机数据生成");
                        return;
                    }
                    // The conversion cannot overflow, because the count is at most 200000 here.
                    int count = Convert.ToInt32(cellCount);
                    if (count <= 0)
                    {
                        return;
                    }
                    // Values are generated before the undo session opens, so a generator failure
                    // leaves no session to close.
                    data = GetRandomDataByType(random, normalizedDataType, count, gender);

                    // 手动撤销：只记录本次实际写入的区域，避免 Counter/Selection 等工具误恢复全工作表。
                    UnDoManager.token = UnDoManager.Begin("IxmeZo");
                    undoStarted = true;
                    SnapshotTargetRange(targetRange, false, true);
                    EnsureParameterUndoReady();
                    workbookWriteStarted = true;
                    using (new ExcelAppContext(app))
                    {
                        int writeIndex = 0;
                        Areas areas = null;
                        int areaCount;
                        try
                        {
                            // Only the area count is kept; each area is fetched again by index
                            // inside the loop.
                            areas = targetRange.Areas;
                            areaCount = areas == null ? 0 : areas.Count;
                        }
                        finally
                        {
                            ReleaseComObject(areas);
                        }

                        // Values are written in row-major order within each area, and areas in
                        // order. For example, for B2:C3 indices 0 to 3 land in B2, C2, B3, C3. All
                        // loops stop once every value has been written.
                        for (int a = 1; a <= areaCount && writeIndex < data.Count; a++)
                        {
                            Range area = null;
                            Range areaCells = null;
                            Range areaRows = null;
                            Range areaColumns = null;
                            try
                            {
                                area = targetRange.Areas[a];
                                areaCells = area.Cells;
                                areaRows = area.Rows;
                                areaColumns = area.Columns;
                                int areaRowCount = areaRows.Count;
                                int areaColumnCount = areaColumns.Count;
                                for (int areaRow = 1; areaRow <= areaRowCount && writeIndex < data.Count; areaRow++)
                                {
                                    for (int areaColumn = 1; areaColumn <= areaColumnCount && writeIndex < data.Count; areaColumn++)
                                    {
                                        Range valueCell = areaCells[areaRow, areaColumn] as Range;
                                        // Text format is set before the value so that entries such
                                        // as phone or ID numbers are stored as text rather than
                                        // converted to numbers.
                                        valueCell.NumberFormat = "@";
                                        valueCell.Value2 = data[writeIndex++];
                                    }
                                }
                            }
                            finally
                            {
                                ReleaseRangeIfFresh(areaColumns, area, targetRange);
                                ReleaseRangeIfFresh(areaRows, area, targetRange);
                                ReleaseRangeIfFresh(areaCells, area);
                                ReleaseRangeIfFresh(area, targetRange);
                            }
                        }
                    }
                    UnDoPack.Commit($"撤销 生成随机{header} 操作");
                    undoStarted = false;
                }
                else
                {
                    // A single-cell target becomes the top of an output column that holds the
                    // header plus total values.
                    int total = singleCellCount ?? GetRandomDataCount(normalizedDataType);
                    if (total <= 0)
                    {
                        return;
                    }
                    if (total > 200000L)
                    {
                        MessageBox.Show(string.Format("目标区域过大，已跳过随机数据生成。当前上限为 {0} 条。",
                            200000L),
                            "提示",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        return;
                    }
                    // One extra row holds the header. Example: start row 5 and total 10 give end
                    // row 5 + 11 - 1 = 15, so rows 5 to 15.
                    long outputRows = (long)total + 1L;
                    activeSheet = sourceRange.Worksheet;
                    if (activeSheet == null)
                    {
                        MessageBox.Show("随机数据输出会超出工作表行数，请调整活动单元格或减少生成数量", "提示",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    long outputStartRow = sourceRange.Row;
                    long outputEndRow = outputStartRow + outputRows - 1L;
                    Range sheetRows = activeSheet.Rows;
                    long sheetRowCount = GetRangeDimensionCount(sheetRows, "随机数据输出工作表行数", 0L);
                    // A non-positive sheet row count, or an end row past the sheet's last row,
                    // stops here before any undo session opens.
                    if (sheetRowCount <= 0 || outputEndRow > sheetRowCount)
                    {
                        MessageBox.Show("随机数据输出会超出工作表行数，请调整活动单元格或减少生成数量", "提示",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    data = GetRandomDataByType(random, normalizedDataType, total, gender);
                    data.Insert(0, header);

                    // Both addresses use the column of sourceRange, so the range spans one column
                    // from the start row to outputEndRow, the exact block snapshotted below.
                    string outputStartAddress = ExcelUtil.ColLetters(sourceRange.Column) + sourceRange.Row;
                    string outputEndAddress = ExcelUtil.ColLetters(sourceRange.Column) + outputEndRow;
                    outputRangeStart = activeSheet.Range[$"{outputStartAddress}:{outputEndAddress}"];
                    if (outputRangeStart == null)
                    {
                        MessageBox.Show("随机数据输出目标区域无效，请调整活动单元格后重试", "提示",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // 手动撤销：只记录本次实际写入的区域，避免 Counter/Selection 等工具误恢复全工作表。
                    UnDoManager.token = UnDoManager.Begin("IxmeZo");
                    undoStarted = true;
                    SnapshotTargetRange(outputRangeStart, false, true);
                    EnsureParameterUndoReady();
                    workbookWriteStarted = true;
                    // PrintToExcel receives the header-first list and the start cell.
                    RandomDataGenerator.PrintToExcel(data, sourceRange);
                    UnDoPack.Commit($"撤销 生成随机{header} 操作");
                    undoStarted = false;
                }
            }
            catch (Exception ex)
            {
                // dataType here is the raw input, which GetSafeRandomDataHeader normalises,
                // falling back to the generic header for unsupported values.
                string errorHeader = GetSafeRandomDataHeader(dataType);
                CloseParameterUndoOnException(undoStarted, workbookWriteStarted, "生成随机" + errorHeader);
                ExceptionHandler.LogException(new ErrorInfo()
                {
                    ErrorCode = "GenerateRandomData",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "生成随机" + dataType
                });
                MessageBox.Show("生成失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Ranges are released only when they are not the same object as another range held
                // here, so the selection is never released and no object is released twice.
                if (outputRangeStart != null &&
                    !ReferenceEquals(outputRangeStart, sourceRange) &&
                    !ReferenceEquals(outputRangeStart, selectedRange))
                {
                    ReleaseComObject(outputRangeStart);
                }
                if (sourceRange != null && !ReferenceEquals(sourceRange, selectedRange))
                {
                    ReleaseComObject(sourceRange);
                }
            }
        }

        /// <summary>
        /// Null, JSON null or undefined give defaultValue. Text that parses as a boolean, ignoring
        /// case, decides first; after that an invariant-culture integer counts, with 0 false and
        /// anything else true. Example: "True" gives true, "0" false, "2" true, and "yes" gives
        /// defaultValue.
        /// </summary>
        private static bool ReadJsonBool(JToken token, bool defaultValue = false)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            {
                return defaultValue;
            }

            try
            {
                bool parsedBool;
                if (bool.TryParse(token.ToString(), out parsedBool))
                {
                    return parsedBool;
                }

                int parsedInt;
                if (int.TryParse(token.ToString(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out parsedInt))
                {
                    return parsedInt != 0;
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info("AI JSON bool parse failed: " + ex.Message);
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns the A1 address with every $ removed, e.g. $A$1:$B$3 becomes A1:B3. If reading
        /// the address fails, it falls back to the top-left cell built from Row and Column. If that
        /// also fails, or the range is null, it returns fallback, with a null fallback turned into
        /// an empty string.
        /// </summary>
        private static string GetSafeRangeAddressForAi(Range range, string fallback = "")
        {
            if (range == null)
            {
                return fallback ?? string.Empty;
            }

            try
            {
                object address = range.get_Address(
                    Type.Missing,
                    Type.Missing,
                    XlReferenceStyle.xlA1,
                    Type.Missing,
                    Type.Missing);
                if (address != null)
                {
                    return Convert.ToString(address).Replace("$", string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("AI 获取区域地址失败，使用行列兜底: " + ex.Message);
            }

            try
            {
                return BuildCellAddress(range.Row, range.Column);
            }
            catch
            {
                return fallback ?? string.Empty;
            }
        }

        /// <summary>
        /// Null when there is no app, the address is blank, or the active sheet is not a worksheet.
        /// </summary>
        private static Range GetActiveSheetRange(Application app, string address)
        {
            if (app == null || string.IsNullOrWhiteSpace(address))
            {
                return null;
            }

            Worksheet activeSheet = app.ActiveSheet as Worksheet;
            return activeSheet?.get_Range(address);
        }

        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26; decrementing first
        /// makes 26 map to Z rather than rolling over. Example for 28: 27 % 26 = 1 gives B and 27 /
        /// 26 = 1, then 0 gives A, so the result is AB. Zero or negative input gives an empty
        /// string.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            string address = string.Empty;
            while (column > 0)
            {
                column--;
                address = ((char)('A' + (column % 26))).ToString() + address;
                column /= 26;
            }
            return address;
        }

        /// <summary>
        /// No app, or a selection that is not a range, yields an empty string.
        /// </summary>
        private static string GetCurrentSelectionAddress(Application app)
        {
            return GetSafeRangeAddressForAi(app == null ? null : app.Selection as Range);
        }

        /// <summary>
        /// Resolves the target the way the number operations do and returns its address text,
        /// releasing the resolved range before returning.
        /// </summary>
        private static string GetTargetRangeAddressForAi(Application app, string rangeAddress)
        {
            Range targetRange = null;
            try
            {
                targetRange = ResolveTargetRange(app, rangeAddress);
                return GetSafeRangeAddressForAi(targetRange);
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        /// <summary>
        /// Does nothing without a token. For an incomplete operation the title's "撤销 " text is
        /// rewritten, so "撤销 X" becomes "撤销 未完成的X"; a title without that text is used unchanged.
        /// </summary>
        private static void CommitCommentUndo(string undoToken, bool completed, string title)
        {
            if (string.IsNullOrEmpty(undoToken))
            {
                return;
            }

            UnDoManager.Commit(undoToken, completed ? title : title.Replace("撤销 ", "撤销 未完成的"));
        }

        /// <summary>
        /// Puts back a saved calculation mode. A null app is ignored, and a failure is logged and
        /// swallowed, so this method never throws.
        /// </summary>
        private static void RestoreCalculationState(Application app, XlCalculation calculation, string context)
        {
            try
            {
                if (app == null)
                {
                    return;
                }

                app.Calculation = calculation;
            }
            catch (Exception ex)
            {
                LogHelper.Error("恢复" + context + "计算模式失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Puts back a saved DisplayAlerts setting in the same way: a null app is ignored, and
        /// failures are logged with the given context and never thrown.
        /// </summary>
        private static void RestoreDisplayAlerts(Application app, bool displayAlerts, string context)
        {
            try
            {
                if (app == null)
                {
                    return;
                }

                app.DisplayAlerts = displayAlerts;
            }
            catch (Exception ex)
            {
                LogHelper.Error("恢复" + context + "警告状态失败: " + ex.Message, ex);
            }
        }
    }
}
