/*
 * Provides the extraction flow behind a range-picking UI. SelectRange lets the user pick a source
 * or target range through Excel's InputBox and returns its address string. PreviewExtraction and
 * ExecuteExtraction resolve those strings on the active sheet, and both validate the source
 * through ValidateExtractionRange, which rejects whole rows or columns and rebuilds split
 * selections into one rectangle. Each method reads the cell values into a 2-D array and passes
 * every text through ExtractTextByRule, which dispatches on the rule's type to fixed regex
 * patterns, a left/right delimiter cut or a caller-supplied pattern. Preview returns up to 100
 * before/after pairs, while Execute snapshots the destination for undo, writes the array in one
 * assignment from the target's top-left cell, then commits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Model;

namespace Miravik.Excel
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// 字符提取服务
    /// </summary>
    public class CharacterExtractionService
    {
        /// <summary>
        /// Soft threshold only: a source above this many cells is logged in
        /// ValidateExtractionRange, never rejected.
        /// </summary>
        private const long MaxExtractionCells = 50000;
        /// <summary>
        /// Also only a logging threshold; a multi-area selection of any count still goes through
        /// rectangle reconciliation and is rejected only if its areas don't tile a rectangle.
        /// </summary>
        private const int MaxExtractionAreas = 1000;

        /// <summary>
        /// 构造函数
        /// </summary>
        public CharacterExtractionService()
        {
        }

        /// <summary>
        /// 选择Excel区域
        /// </summary>
        /// <param name="rangeType">区域类型："original" 或 "target"</param>
        /// <returns>选择结果</returns>
        public dynamic SelectRange(string rangeType)
        {
            Excel.Range selectedRange = null;
            try
            {
                // The prompt is chosen by an exact, case-sensitive match on "original", while the
                // checks below compare case-insensitively; any other value gets the target prompt.
                string message = rangeType == "original" ? "请选择要提取的区域" : "请选择存放提取结果的区域";

                Excel.Application app = GetExcelApp();
                if (app == null)
                {
                    return new { success = false, message = "无法获取Excel应用程序", silent = true };
                }

                // Type 8 makes InputBox return a Range reference; on Cancel it returns false,
                // which the as-cast turns into null and routes to the cancel branch.
                selectedRange = app.InputBox(
                    message,
                    Miravik.Common.MiravikInfo.ProductName,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    8) as Excel.Range;

                if (selectedRange != null)
                {
                    Excel.Range validatedRange = selectedRange;
                    // Source selections get full validation, which may substitute a rebuilt
                    // single-area range; target selections only need to be one area, and any other
                    // rangeType value is accepted unchecked.
                    if (string.Equals(rangeType, "original", StringComparison.OrdinalIgnoreCase))
                    {
                        validatedRange = ValidateExtractionRange(selectedRange, "原始");
                    }
                    else if (string.Equals(rangeType, "target", StringComparison.OrdinalIgnoreCase) &&
                             !IsContiguousTargetRange(selectedRange))
                    {
                        return new
                        {
                            success = false,
                            message = "请选择一个单元格或连续区域作为目标，结果将从左上角开始写入。",
                            silent = true
                        };
                    }

                    // The address comes from the validated range with dollar signs removed, e.g. a
                    // split selection rebuilt to $A$1:$B$3 is returned as A1:B3 for Preview and
                    // Execute to resolve later.
                    string address = GetSafeRangeAddress(validatedRange);
                    LogHelper.Info($"用户选择了{rangeType}区域: {address}");
                    return new
                    {
                        success = true,
                        address = address,
                        rangeType = rangeType
                    };
                }
                else
                {
                    LogHelper.Info($"用户取消了{rangeType}区域选择");
                    return new
                    {
                        success = false,
                        message = "用户取消了区域选择",
                        silent = true
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("选择区域时发生错误: " + ex.Message);
                // As on the other failure paths here, silent is set to true; the exception text
                // goes to the log and the message field.
                return new
                {
                    success = false,
                    message = ex.Message,
                    silent = true
                };
            }
        }

        /// <summary>
        /// 预览字符提取结果
        /// </summary>
        /// <param name="originalRange">原始区域</param>
        /// <param name="extractionRule">提取规则</param>
        /// <returns>预览结果</returns>
        public dynamic PreviewExtraction(string originalRange, object extractionRule)
        {
            Excel.Range sourceRange = null;
            try
            {
                Excel.Application app = GetExcelApp();
                if (app == null)
                {
                    return new { success = false, message = "无法获取Excel应用程序" };
                }

                Excel.Worksheet sheet = app.ActiveSheet as Excel.Worksheet;
                // The address is resolved against whichever sheet is active now, so it only refers
                // to the selected cells while the sheet used in SelectRange is still active.
                sourceRange = sheet.Range[originalRange];

                // 验证原始区域
                sourceRange = ValidateExtractionRange(sourceRange, "原始");

                var previewData = new List<object>();
                // previewCount is both the 1-based index of each entry and the stop condition:
                // scanning row by row, both loops end once 100 entries exist, so a 20x10 source
                // yields only its first 10 rows.
                int previewCount = 1;
                int changedCount = 0;
                int unchangedCount = 0;

                var dimensions = GetRangeDimensions(sourceRange);
                int rows = dimensions.rows;
                int columns = dimensions.columns;
                // Reads Value rather than Value2, so date and currency cells are rendered through
                // their typed ToString here, while ExecuteExtraction works on Value2's raw numbers
                // (dates as serial numbers); preview text can differ from what is written.
                object[,] sourceValues = ReadRangeValuesGrid(sheet, sourceRange.Row, sourceRange.Column, rows, columns, useValue2: false);

                for (int i = 0; i < rows && previewCount <= 100; i++) // 限制预览100行
                {
                    for (int j = 0; j < columns && previewCount <= 100; j++)
                    {
                        // Empty cells become "" and the extractor returns "" for them, so they
                        // count as unchanged.
                        string originalValue = sourceValues[i, j]?.ToString() ?? "";
                        string extractedValue = ExtractTextByRule(originalValue, extractionRule);
                        // An empty result counts as unchanged even though execution writes "" into
                        // that non-empty cell; a result equal to the input also counts as
                        // unchanged.
                        bool changed = !string.IsNullOrEmpty(extractedValue) && extractedValue != originalValue;

                        if (changed)
                        {
                            changedCount++;
                        }
                        else
                        {
                            unchangedCount++;
                        }

                        previewData.Add(new
                        {
                            index = previewCount++,
                            originalValue = originalValue,
                            extractedValue = extractedValue,
                            changed = changed
                        });
                    }
                }

                return new
                {
                    success = true,
                    previewData = previewData,
                    totalCount = previewData.Count,
                    changedCount = changedCount,
                    unchangedCount = unchangedCount
                };
            }
            catch (Exception ex)
            {
                LogHelper.LogError("预览提取时发生错误: " + ex.Message);
                return new { success = false, message = ex.Message };
            }
            finally
            {
                ReleaseRange(sourceRange);
            }
        }

        /// <summary>
        /// 执行字符提取
        /// </summary>
        /// <param name="originalRange">原始区域</param>
        /// <param name="targetRange">目标区域</param>
        /// <param name="extractionRule">提取规则</param>
        /// <returns>执行结果</returns>
        public dynamic ExecuteExtraction(string originalRange, string targetRange, object extractionRule)
        {
            // Each COM range held here is tracked so the finally block can release it once.
            Excel.Worksheet targetSheet = null;
            Excel.Range sourceRange = null;
            Excel.Range targetBaseRange = null;
            Excel.Range resultRange = null;
            Excel.Range rowsRange = null;
            Excel.Range columnsRange = null;
            string undoToken = null;
            // Set only after the snapshot passes the exactness check; the catch block uses it to
            // choose between committing the snapshot and aborting the undo entry.
            bool undoSnapshotCreated = false;

            try
            {
                Excel.Application app = GetExcelApp();
                if (app == null)
                {
                    return new { success = false, message = "无法获取Excel应用程序" };
                }

                targetSheet = app.ActiveSheet as Excel.Worksheet;
                sourceRange = targetSheet.Range[originalRange];

                // 验证原始区域
                sourceRange = ValidateExtractionRange(sourceRange, "原始");

                targetBaseRange = targetSheet.Range[targetRange];
                // The target only needs to be one area; its size is ignored because the result is
                // sized from the source and anchored at the target's top-left cell.
                if (!IsContiguousTargetRange(targetBaseRange))
                {
                    throw new InvalidOperationException("请选择一个单元格或连续区域作为目标，结果将从左上角开始写入。");
                }

                // 字符提取仅支持选中区域左上角起始的连续结果区域，不再隐式复制目标内容。
                // 这样 WPS 的全行/全列光标、右键菜单与 Excel 执行路径会得到一致的结果。
                Excel.Range targetBase = targetBaseRange;
                var sourceDimensions = GetRangeDimensions(sourceRange);
                int sourceRows = sourceDimensions.rows;
                int sourceColumns = sourceDimensions.columns;
                // End coordinates are computed in long so a far-right or far-bottom anchor can't
                // overflow before the bounds check; e.g. anchor row 1,048,570 with 10 source rows
                // needs row 1,048,579, which exceeds a 1,048,576-row sheet and throws.
                long requiredEndRow = (long)targetBase.Row + sourceRows - 1;
                long requiredEndColumn = (long)targetBase.Column + sourceColumns - 1;
                rowsRange = targetSheet.Rows;
                columnsRange = targetSheet.Columns;
                long maxRows = GetWorksheetDimensionCount(rowsRange, "行");
                // A count that can't be read comes back as 0, so every required end exceeds it and
                // the extraction is refused.
                long maxColumns = GetWorksheetDimensionCount(columnsRange, "列");

                if (requiredEndRow > maxRows || requiredEndColumn > maxColumns)
                {
                    throw new InvalidOperationException("提取结果区域超出工作表边界，请选择更靠左上方的目标单元格。");
                }

                // The int casts are only reached after the bounds check; the result always has the
                // source's shape, e.g. a 3x2 source anchored at C5 becomes C5:D7.
                resultRange = CreateWorksheetRange(targetSheet, targetBase.Row, targetBase.Column, (int)requiredEndRow, (int)requiredEndColumn);

                int extractedCount = 0;

                // One array is read, rewritten in place and written back in a single assignment;
                // null entries from empty source cells stay null, so those destination cells end
                // up empty.
                object[,] sourceValues = ReadRangeValuesGrid(targetSheet, sourceRange.Row, sourceRange.Column, sourceRows, sourceColumns, useValue2: true);

                for (int i = 0; i < sourceRows; i++)
                {
                    for (int j = 0; j < sourceColumns; j++)
                    {
                        object originalValue = sourceValues[i, j];
                        // Only non-empty cells are transformed and counted, so extractedCount
                        // counts processed cells, not changed ones, and a rule that matches
                        // nothing writes "" into the cell.
                        if (originalValue != null && !string.IsNullOrEmpty(Convert.ToString(originalValue)))
                        {
                            string extractedValue = ExtractTextByRule(Convert.ToString(originalValue), extractionRule);
                            sourceValues[i, j] = extractedValue;
                            extractedCount++;
                        }
                    }
                }

                // The undo steps run in order: open a token, publish it on UnDoManager.token,
                // snapshot the destination before anything is written, then check that the
                // snapshot can restore exactly; the write happens only after all four.
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                UnDoManager.SnapshotRangeLite(undoToken, targetSheet.Name, resultRange);
                if (!UnDoManager.CanRestoreExactly(undoToken, out string undoCoverageError))
                {
                    // On an inexact snapshot the token is aborted and cleared before throwing, so
                    // the catch block finds no token and leaves the undo list alone.
                    UnDoManager.Abort(undoToken);
                    undoToken = null;
                    throw new InvalidOperationException("无法建立字符提取结果区域的完整撤销快照：" + undoCoverageError);
                }
                undoSnapshotCreated = true;

                // A one-cell destination gets the scalar element rather than the 1x1 array.
                resultRange.Value2 = sourceRows == 1 && sourceColumns == 1
                    ? sourceValues[0, 0]
                    : sourceValues;

                UnDoManager.Commit(undoToken, "撤销 字符提取 操作");
                undoToken = null;

                return new
                {
                    success = true,
                    message = $"提取完成，已处理 {extractedCount} 个单元格",
                    extractedCount = extractedCount
                };
            }
            catch (Exception ex)
            {
                // A token still set here means the failure came after Begin and before the final
                // Commit.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    // 只有已经生成可执行撤销快照时，才将快照挂到当前撤销操作上。
                    // 否则用户会在 Excel 的撤销列表中看到一个实际无法撤销的空项目。
                    if (undoSnapshotCreated)
                    {
                        // With a valid snapshot the write may already have partly happened, so
                        // committing keeps a way to restore the destination's earlier contents.
                        UnDoManager.Commit(undoToken, "撤销 未完成的字符提取 操作");
                    }
                    else
                    {
                        UnDoManager.Abort(undoToken);
                    }
                    undoToken = null;
                }
                LogHelper.LogError("执行提取时发生错误: " + ex.Message);
                return new { success = false, message = ex.Message };
            }
            finally
            {
                ReleaseRange(resultRange);
                // sourceRange, targetBaseRange and resultRange may refer to the same COM object,
                // so these identity checks keep any one object from being released twice.
                if (!ReferenceEquals(targetBaseRange, resultRange))
                {
                    ReleaseRange(targetBaseRange);
                }
                if (!ReferenceEquals(sourceRange, resultRange) && !ReferenceEquals(sourceRange, targetBaseRange))
                {
                    ReleaseRange(sourceRange);
                }
            }
        }

        /// <summary>
        /// 释放临时 Excel.Range；不要释放 InputBox 返回值或 sheet.Range 返回值，
        /// 那些对象由宿主 Excel 持有，过早释放会导致后续操作失败或崩溃。
        /// </summary>
        private static void ReleaseRange(Excel.Range range)
        {
            // Null and non-COM references are skipped because ReleaseComObject accepts only COM
            // wrappers.
            if (range == null || !System.Runtime.InteropServices.Marshal.IsComObject(range))
            {
                return;
            }

            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(range);
            }
            catch (Exception releaseEx)
            {
                // Release failures are only logged so cleanup inside a finally block can't replace
                // the caller's result with a new exception.
                LogHelper.Info("释放字符提取临时区域失败: " + releaseEx.Message);
            }
        }

        #region 私有方法

        /// <summary>
        /// 获取Excel应用程序，优先复用Controller已经初始化好的STA句柄，
        /// 避免WebView/RPC线程直接访问或释放Excel.Range导致不稳定。
        /// </summary>
        private static Excel.Application GetExcelApp()
        {
            try
            {
                // ExcelStaHandler is used whenever its instance exists; ExcelHandler is only the
                // fallback, and any exception becomes null, which every caller reports as a
                // failure to get the application.
                if (ExcelStaHandler.Instance != null)
                {
                    return ExcelStaHandler.Instance.GetApplication();
                }

                return ExcelHandler.Instance?.xlApp;
            }
            catch (Exception ex)
            {
                LogHelper.LogError("获取Excel应用程序失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 安全地获取区域地址
        /// </summary>
        private static string GetSafeRangeAddress(Excel.Range range)
        {
            if (range == null)
            {
                return string.Empty;
            }

            try
            {
                // A1 style with the default absolute references, then every "$" is removed, e.g.
                // "$B$2:$D$9" becomes "B2:D9".
                return (Convert.ToString(range.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing)) ?? string.Empty)
                    .Replace("$", string.Empty);
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取字符提取区域地址失败: " + ex.Message);
                return string.Empty;
            }
        }

        private static Excel.Range CreateWorksheetRange(Excel.Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            // Builds an A1 address string and resolves it with Range[...], e.g. (2, 1, 4, 3) gives
            // "A2:C4".
            string address = BuildCellAddress(startRow, startColumn) + ":" + BuildCellAddress(endRow, endColumn);
            return worksheet.Range[address];
        }

        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        private static string BuildColumnAddress(int column)
        {
            string address = string.Empty;
            // Bijective base-26: decrementing before each digit maps 1 to A and 26 to Z with no
            // zero digit; e.g. 28 becomes 27, giving 'B', then 27/26 = 1, minus 1 is 0, giving
            // 'A', so "AB". Columns of 0 or less give "".
            while (column > 0)
            {
                column--;
                address = (char)('A' + (column % 26)) + address;
                column /= 26;
            }

            return address;
        }

        /// <summary>
        /// 根据规则提取文本
        /// </summary>
        private string ExtractTextByRule(string text, dynamic rule)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            try
            {
                // rule is bound dynamically, so a missing member or an index that can't become an
                // int throws at runtime and is caught below as ""; an unknown or missing type
                // returns the text unchanged.
                string type = rule.type?.ToString();

                switch (type)
                {
                    case "common":
                        int ruleIndex = (int)rule.index;
                        return ExtractByCommonRule(text, ruleIndex);

                    case "custom":
                        string leftChar = rule.leftChar?.ToString();
                        string rightChar = rule.rightChar?.ToString();
                        return ExtractBetween(text, leftChar, rightChar);

                    case "regex":
                        string pattern = rule.pattern?.ToString();
                        return GetSpecifiedText(text, pattern);

                    default:
                        return text;
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("提取文本时发生错误: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// 验证字符提取区域的大小是否安全
        /// </summary>
        /// <param name="range">要验证的区域</param>
        /// <param name="rangeName">区域名称，用于错误信息</param>
        /// <exception cref="InvalidOperationException">当区域过大时抛出</exception>
        private Excel.Range ValidateExtractionRange(Excel.Range range, string rangeName)
        {
            // Callers must use the returned range: when the input has several areas it is replaced
            // by a rebuilt rectangle, otherwise the input itself comes back.
            if (range == null)
            {
                throw new InvalidOperationException($"{rangeName}区域无效。");
            }

            Excel.Worksheet worksheet = range.Worksheet;
            if (worksheet == null)
            {
                throw new InvalidOperationException($"无法识别{rangeName}区域所在工作表。");
            }

            int areaCount = GetAreaCount(range);

            if (areaCount > MaxExtractionAreas)
            {
                LogHelper.Info($"字符提取：{rangeName}包含 {areaCount} 个不连续区域，将尝试重建连续区域后继续处理。");
            }

            // Both several areas and an area count of 0 go to reconciliation; with no areas the
            // bounds stay at their initial extremes and the selection is rejected.
            if (areaCount != 1)
            {
                Excel.Range reconciledRange = TryReconcileRectangularRange(worksheet, range);
                if (reconciledRange == null)
                {
                    throw new InvalidOperationException($"{rangeName}区域暂不支持不连续选区。");
                }

                LogHelper.Info($"字符提取：{rangeName}区域被拆分为 {areaCount} 个区域（WPS 常见现象），已重建为单一连续区域 {GetSafeRangeAddress(reconciledRange)}。");
                range = reconciledRange;
            }

            Excel.Range rows = null;
            Excel.Range columns = null;

            var dimensions = GetRangeDimensions(range);
            long rangeRows = dimensions.rows;
            long rangeColumns = dimensions.columns;

            rows = worksheet.Rows;
            columns = worksheet.Columns;

            long maxRows = GetWorksheetDimensionCount(rows, "行");
            long maxColumns = GetWorksheetDimensionCount(columns, "列");

            // Using >= rejects a selection that spans every row or every column; if the sheet size
            // can't be read it is 0, and any range fails here.
            if (rangeRows >= maxRows || rangeColumns >= maxColumns)
            {
                throw new InvalidOperationException($"{rangeName}区域不能使用整行或整列，请选择实际数据区域。");
            }

            // A failed count returns long.MaxValue, which here only triggers the log line.
            long cellCount = GetRangeCellCount(range);

            if (cellCount > MaxExtractionCells)
            {
                LogHelper.Info($"字符提取：{rangeName}区域包含 {cellCount:N0} 个单元格，超过提示阈值 {MaxExtractionCells:N0}，将继续分段处理。");
            }

            return range;
        }

        private static Excel.Range TryReconcileRectangularRange(Excel.Worksheet worksheet, Excel.Range range)
        {
            try
            {
                Excel.Areas areas = range.Areas;
                int areaCount = areas.Count;
                int minRow = int.MaxValue;
                int minColumn = int.MaxValue;
                int maxRow = int.MinValue;
                int maxColumn = int.MinValue;
                long totalCells = 0;

                // The Areas collection is indexed from 1.
                for (int i = 1; i <= areaCount; i++)
                {
                    Excel.Range area = areas[i];
                    if (area == null)
                    {
                        return null;
                    }

                    var dimensions = GetRangeDimensions(area);
                    int areaRows = (int)dimensions.rows;
                    int areaColumns = (int)dimensions.columns;
                    if (areaRows <= 0 || areaColumns <= 0)
                    {
                        return null;
                    }

                    int top = area.Row;
                    int left = area.Column;
                    minRow = Math.Min(minRow, top);
                    minColumn = Math.Min(minColumn, left);
                    maxRow = Math.Max(maxRow, top + areaRows - 1);
                    maxColumn = Math.Max(maxColumn, left + areaColumns - 1);
                    // Area sizes are summed to compare with the bounding box: A1:B2 (4) plus A3:B3
                    // (2) is 6, matching bounding A1:B3 (3x2), so it is accepted; A1:A2 plus A4:A5
                    // sums to 4 against a bounding 5, so null is returned.
                    totalCells += (long)areaRows * areaColumns;
                }

                // True only when the loop saw no areas and the initial extremes remain.
                if (minRow > maxRow || minColumn > maxColumn)
                {
                    return null;
                }

                long boundingCells = ((long)(maxRow - minRow + 1)) * (maxColumn - minColumn + 1);
                if (totalCells != boundingCells)
                {
                    return null;
                }

                return CreateWorksheetRange(worksheet, minRow, minColumn, maxRow, maxColumn);
            }
            catch (Exception ex)
            {
                LogHelper.Info("字符提取重建连续区域失败: " + ex.Message);
                return null;
            }
        }

        private static object[,] ReadRangeValuesGrid(Excel.Worksheet worksheet, int topRow, int topColumn, int rows, int columns, bool useValue2)
        {
            // Each cell is read separately through Worksheet.Cells, so the cost grows with the
            // cell count; a (0, 0) shape yields an empty array.
            var values = new object[rows, columns];
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    Excel.Range cell = worksheet.Cells[topRow + i, topColumn + j] as Excel.Range;
                    // Value[Type.Missing] is the parameterized Value property; Value2 returns
                    // dates and currency as plain numbers.
                    values[i, j] = useValue2 ? cell?.Value2 : cell?.Value[Type.Missing];
                }
            }

            return values;
        }

        private static (int rows, int columns) GetRangeDimensions(Excel.Range range)
        {
            Excel.Range rows = null;
            Excel.Range columns = null;

            rows = range == null ? null : range.Rows;
            columns = range == null ? null : range.Columns;

            long rowCount = GetRangeDimensionCount(rows, "行");
            long columnCount = GetRangeDimensionCount(columns, "列");

            // Counts of 0 or less, or counts beyond int range, collapse to (0, 0) so callers get
            // an empty shape instead of an exception.
            if (rowCount <= 0 || columnCount <= 0 || rowCount > int.MaxValue || columnCount > int.MaxValue)
            {
                return (0, 0);
            }

            return ((int)rowCount, (int)columnCount);
        }

        private static long GetRangeDimensionCount(Excel.Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
            {
                return 0;
            }

            try
            {
                // Any read failure below becomes 0 instead of an exception.
                return ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info("CharacterExtractionService.GetRangeDimensionCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return 0;
            }
        }

        private static bool IsContiguousTargetRange(Excel.Range range)
        {
            // A null range has 0 areas, so it is never contiguous.
            return range != null && GetAreaCount(range) == 1;
        }

        private static long GetRangeCellCount(Excel.Range range)
        {
            if (range == null)
            {
                // long.MaxValue on null or failure exceeds any threshold it is compared with.
                return long.MaxValue;
            }

            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("CharacterExtractionService.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        private static long GetWorksheetDimensionCount(Excel.Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
            {
                return 0;
            }

            try
            {
                // ExcelWorksheetDimension is tried first, then the range's Count; if both fail, 0
                // is returned.
                return ExcelWorksheetDimension.GetCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"字符提取统计工作表{dimensionName}数 CountLarge失败，尝试WPS兼容Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(dimensionRange.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"字符提取统计工作表{dimensionName}数失败，按不可用区域处理: " + ex.Message);
                return 0;
            }
        }

        private static int GetAreaCount(Excel.Range range)
        {
            Excel.Areas areas = null;

            // A null range gives 0 areas instead of throwing; a COM error from Areas itself is not
            // caught here.
            areas = range == null ? null : range.Areas;

            return areas == null ? 0 : areas.Count;
        }

        /// <summary>
        /// 根据通用规则提取文本
        /// </summary>
        private string ExtractByCommonRule(string text, int ruleIndex)
        {
            // Indexes 0 to 9 pick fixed patterns; GetSpecifiedText joins every match with no
            // separator, and any other index returns the text as it is.
            switch (ruleIndex)
            {
                case 0: // 检索尺寸
                    // E.g. "Box 30*40x50" gives "30*40x50"; the separators are *, X, x or ×.
                    return GetSpecifiedText(text, @"\d+([\*Xx×]\d+)+");

                case 1: // 检索数值
                    // "a1.5b22" gives "1.522" because both matches are joined.
                    return GetSpecifiedText(text, @"\d+(\.\d+)?");

                case 2: // 检索中文
                    // Matches runs of characters in the CJK Unified Ideographs range U+4E00 to
                    // U+9FA5.
                    return GetSpecifiedText(text, @"[\u4e00-\u9fa5]+");

                case 3: // 检索英文
                    return GetSpecifiedText(text, @"[a-zA-Z]+");

                case 4: // 检索英文+数值
                    // Letters followed by digit groups, each group optionally preceded by
                    // separators, e.g. "id AB-12_3 x" gives "AB-12_3".
                    return GetSpecifiedText(text, @"[a-zA-Z]+([-~_～\*]*[\d]+)+");

                case 5: // 检索末尾尺寸
                    // Anchored at the end, so only a trailing run of digits, dots, x, X, ×, * or +
                    // is kept, e.g. "Box 10x20" gives "10x20".
                    return GetSpecifiedText(text, @"[\d.xX×\*\+]+$");

                case 6: // 检索括号信息
                    // The lookarounds keep only the text inside ASCII parentheses, without the
                    // brackets, e.g. "a(b)c(d)" gives "bd"; full-width parentheses are not
                    // matched.
                    return GetSpecifiedText(text, @"(?<=\()[^()]+(?=\))");

                case 7: // 检索括号左边
                    // Takes every run of non-"(" text that directly precedes an ASCII "(", e.g.
                    // "Item(x)" gives "Item".
                    return GetSpecifiedText(text, @"[^(]+(?=\()");

                case 8: // 删除序号
                    // The joined matches are removed as one string: "1.abc" matches "1." and
                    // returns "abc", but in "1.abc2" the matches join to "1.2", which isn't in the
                    // text, so the input comes back unchanged; with no match the text is returned
                    // whole.
                    string serialText = GetSpecifiedText(text, @"[(（]?[0-9.一二三四五六七八九十①②③④⑤⑥⑦⑧⑨⑩]+[)）、]?");
                    return string.IsNullOrEmpty(serialText) ? text : text.Replace(serialText, "");

                case 9: // 提取序号后的文本
                    // Keeps everything from the first digit run followed by ".", "、" or a half- or
                    // full-width ")" to the end of the line, e.g. "Note 2) text" gives "2) text".
                    return GetSpecifiedText(text, @"\d+[.、)）].+");

                default:
                    return text;
            }
        }

        /// <summary>
        /// 提取两个字符之间的文本
        /// </summary>
        private string ExtractBetween(string text, string leftChar, string rightChar)
        {
            // With no left delimiter the text is returned unchanged; if the left delimiter doesn't
            // occur, the result is "".
            if (string.IsNullOrEmpty(leftChar))
                return text;

            int leftIndex = text.IndexOf(leftChar);
            if (leftIndex == -1)
                return "";

            int start = leftIndex + leftChar.Length;

            if (string.IsNullOrEmpty(rightChar))
                return text.Substring(start);

            // The right delimiter is searched only after the left one; if it is missing or empty,
            // the rest of the text is returned, e.g. "ab[cd]ef" with "[" and "]" gives "cd", and
            // with only "[" gives "cd]ef".
            int rightIndex = text.IndexOf(rightChar, start);
            if (rightIndex == -1)
                return text.Substring(start);

            return text.Substring(start, rightIndex - start);
        }

        /// <summary>
        /// 使用正则表达式提取文本
        /// </summary>
        private string GetSpecifiedText(string str, string regex)
        {
            if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(regex))
                return "";

            try
            {
                // The pattern is compiled on every call, and an invalid custom pattern throws,
                // which is caught below as "".
                Regex reg = new Regex(regex);
                MatchCollection mc = reg.Matches(str);

                string result = "";
                foreach (Match m in mc)
                {
                    // Matches are appended in order with no separator between them.
                    result += m.Value;
                }

                return result;
            }
            catch (Exception ex)
            {
                LogHelper.LogError("正则表达式执行错误: " + ex.Message);
                return "";
            }
        }

        #endregion
    }
}
