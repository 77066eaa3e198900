/*
 * Static command handlers that run edits on the active Excel workbook through COM interop.
 * MoveWholeLine cuts the full-width rows of the selection and inserts them one row above or below.
 * It takes full workbook and worksheet undo snapshots before the cut. AutoSplitBySerial and
 * CloseSplitBySerial share one pipeline: they clip the selection to one visible area, snapshot it
 * for undo, read it into an array, rewrite the text of each editable visible cell, write the array
 * back through an editability mask and refit row heights with AutoFitRowsSafely. Every editing
 * command opens an undo block with UnDoManager.Begin before changing anything and commits it
 * afterwards, or on failure once changes may already exist. The remaining commands delegate to
 * other components and route any exception to ExceptionHandler instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Miravik.Mix.Controls;
using Miravik.Mix.Common;
using Miravik.Controls;
using Miravik.Common;
using Microsoft.Office.Interop.Excel;

using Application = Microsoft.Office.Interop.Excel.Application;

namespace Miravik.Excel.Controls
{
    public static partial class RFunction
    {
        /// <summary>
        /// Accepts "up" or "down" in any letter case and moves the whole rows covered by the
        /// visible part of the selection by one row. Errors are logged and never rethrown to the
        /// caller. On success the moved rows become the new selection, so calling it again keeps
        /// moving the same block.
        /// </summary>
        public static void MoveWholeLine(string direction)
        {
            // undoToken is non-null only between UnDoManager.Begin and a successful Commit, which
            // tells the catch block whether an undo block is still open. moveStarted tells whether
            // the Cut was reached.
            string undoToken = null;
            bool moveStarted = false;
            Microsoft.Office.Interop.Excel.Range? selectedRange = null;
            Microsoft.Office.Interop.Excel.Range? usedVisibleRange = null;
            Microsoft.Office.Interop.Excel.Worksheet? sheet = null;
            Microsoft.Office.Interop.Excel.Range? rows = null;
            Microsoft.Office.Interop.Excel.Range? columns = null;
            Microsoft.Office.Interop.Excel.Workbook? workbook = null;
            // sourceMoveRange and selectRange are the two ranges this method builds itself, and
            // the finally block releases them.
            Microsoft.Office.Interop.Excel.Range? sourceMoveRange = null;
            Microsoft.Office.Interop.Excel.Range? selectRange = null;
            string worksheetName;
            try
            {
                Miravik.Common.ExcelHandler? handler = Miravik.Common.ExcelHandler.Instance;
                Microsoft.Office.Interop.Excel.Application excelApp = handler.xlApp;
                if (excelApp == null)
                {
                    return;
                }

                // If the active sheet is not a Worksheet, for example a chart sheet, the cast
                // yields null and the `?? false` lets execution continue to the later checks.
                Worksheet? activeSheet = excelApp.ActiveSheet as Worksheet;
                if (activeSheet?.ProtectContents ?? false)
                {
                    InfoBox.ShowError("工作表已保护，无法移动整行。");
                    return;
                }

                selectedRange = excelApp.Selection as Microsoft.Office.Interop.Excel.Range;
                // 移动整行是行操作，用行数而不是区域面积做保护。像 A1:Y239、列数很宽的选区
                // 面积很大但只有 239 行；若按面积挡住会直接绕过功能。仍保留行数上限，
                // 因为本功能需要按行划分源区和目的区。
                if (GetRangeAreaRowCount(selectedRange) > MAX_MOVE_WHOLE_LINE_ROWS)
                {
                    InfoBox.ShowWarning("选中行数过多，已跳过整行移动。");
                    return;
                }
                // A null result means there is nothing usable to move, and the method returns
                // without a message.
                usedVisibleRange = ExcelCommon.UsedVisibleRange(selectedRange, 200000); // 即时计算，避免长期引用COM对象
                if (usedVisibleRange == null) { return; }
                // The move computes a single start row and a single row count, so a selection made
                // of several areas cannot be described and is rejected.
                if (HasMultipleAreas(usedVisibleRange))
                {
                    InfoBox.ShowWarning("整行移动不支持不连续选区，请选择连续区域。");
                    return;
                }

                int startRow = usedVisibleRange.Row;
                // A failed count read returns long.MaxValue, which the next check rejects as too
                // many rows, so a read failure is never treated as a small selection.
                long selectedRowCountLong = GetRFunctionDimensionCount(usedVisibleRange.Rows, "整行移动选区行数", long.MaxValue);
                if (selectedRowCountLong <= 0L || selectedRowCountLong > int.MaxValue)
                {
                    InfoBox.ShowWarning("选中行数过多，已跳过整行移动。");
                    return;
                }

                int selectedRowCount = (int)selectedRowCountLong;
                sheet = usedVisibleRange.Worksheet;
                // The count is already known to be positive here, so this check mainly stops a
                // range that reports no worksheet.
                if (sheet == null || selectedRowCount <= 0) { return; }
                rows = sheet.Rows;
                columns = sheet.Columns;

                // These reads fall back to 0 instead of a large value, so a failure is caught by
                // the `<= 0` test and the user is told the sheet bounds are unreadable.
                long worksheetRowCountLong = GetRFunctionDimensionCount(rows, "工作表行数", 0L);
                long worksheetColumnCountLong = GetRFunctionDimensionCount(columns, "工作表列数", 0L);
                if (worksheetRowCountLong <= 0L
                    || worksheetColumnCountLong <= 0L
                    || worksheetRowCountLong > int.MaxValue
                    || worksheetColumnCountLong > int.MaxValue)
                {
                    InfoBox.ShowWarning("无法读取工作表边界，已跳过整行移动。");
                    return;
                }

                int worksheetRowCount = (int)worksheetRowCountLong;
                int worksheetColumnCount = (int)worksheetColumnCountLong;
                // The raw selection was checked earlier, but the clipped visible range can differ
                // from it, so the same row limit is applied again to the range that is actually
                // moved.
                if (selectedRowCount > MAX_MOVE_WHOLE_LINE_ROWS)
                {
                    InfoBox.ShowWarning("选中行数过多，已跳过整行移动。");
                    return;
                }

                // A null direction becomes an empty string. It passes both boundary checks and is
                // then rejected as an unknown direction.
                string normalizedDirection = (direction ?? string.Empty).ToLowerInvariant();
                if (normalizedDirection == "up" && startRow <= 1)
                {
                    InfoBox.ShowWarning("当前选区已在第一行，无法继续上移。");
                    return;
                }
                // The insert point for a downward move is the row two below the block, counted
                // before the cut rows leave. For example, with 10 sheet rows and rows 5..7
                // selected, 5+3+1 = 9 is allowed; with rows 7..9 selected, 7+3+1 = 11 is rejected.
                if (normalizedDirection == "down" && startRow + selectedRowCount + 1 > worksheetRowCount)
                {
                    InfoBox.ShowWarning("当前选区已接近最后一行，无法继续下移。");
                    return;
                }
                if (normalizedDirection != "up" && normalizedDirection != "down")
                {
                    InfoBox.ShowWarning("未知的整行移动方向。");
                    return;
                }

                // The workbook is needed for the snapshots and for finding the sheet by name again
                // after a restore, so the method fails here rather than continuing without it.
                workbook = sheet.Parent as Microsoft.Office.Interop.Excel.Workbook;
                if (workbook == null)
                {
                    throw new InvalidOperationException("无法定位整行移动所在的工作簿");
                }
                // The sheet name is kept as a string so the rebind callback can look the sheet up
                // in the workbook at the moment it runs, instead of holding this COM sheet object.
                worksheetName = sheet.Name;

                // The token is also stored in UnDoManager.token. All snapshots below are taken
                // under it before any cell is touched.
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                // After an undo restore, this looks up the sheet by name and rebinds its change
                // event only if it is a calculation sheet. Any failure is swallowed so the restore
                // itself does not fail. The same delegate is passed as both callback arguments of
                // SnapshotCallback.
                Action rebindSheetEvents = () =>
                {
                    try
                    {
                        Microsoft.Office.Interop.Excel.Worksheet? restoredSheet =
                            workbook.Worksheets[worksheetName] as Microsoft.Office.Interop.Excel.Worksheet;
                        if (restoredSheet != null && MiravikSheet.IsCalculationSheet(restoredSheet))
                        {
                            MiravikSheet.BindSheetChangeEvent(restoredSheet);
                        }
                    }
                    catch
                    {
                        // 恢复后重新绑定失败时忽略
                    }
                };
                UnDoManager.SnapshotCallback(undoToken, workbook, rebindSheetEvents, "重新绑定恢复后的工程计算表", rebindSheetEvents);
                UnDoManager.SnapshotWindowView(undoToken, excelApp);

                UnDoManager.SnapshotWorksheetNames(undoToken, sheet);
                UnDoManager.SnapshotWorkbookNames(undoToken, workbook);
                UnDoManager.SnapshotWorkbookContents(undoToken, workbook);
                // A full replacement copy of the one sheet is required. Failing here throws before
                // moveStarted is set, so the catch block aborts the undo block instead of
                // committing it.
                if (!UnDoManager.SnapshotWorksheetReplacements(
                    undoToken,
                    workbook,
                    new[] { sheet }))
                {
                    throw new InvalidOperationException(
                        "无法创建整行移动所需的完整工作表备份，操作已取消");
                }
                // This is the last gate before the sheet changes. The reason from UnDoManager is
                // appended to the exception message, which reaches the error log through the catch
                // block.
                if (!UnDoManager.CanRestoreExactly(undoToken, out string restoreBlockReason))
                {
                    throw new InvalidOperationException(
                        "无法创建整行移动所需的完整工作表备份，操作已取消：" + restoreBlockReason);
                }

                // Columns 1 through worksheetColumnCount make the source span entire rows, so
                // cells outside the selected columns move with their rows.
                sourceMoveRange = CreateRFunctionWorksheetRange(
                    sheet,
                    startRow,
                    1,
                    startRow + selectedRowCount - 1,
                    worksheetColumnCount);
                // Set just before Cut so that any exception from the cut onward commits the
                // partial change as an undoable step instead of aborting.
                moveStarted = true;
                // While the rows are in cut mode, Range.Insert inserts the cut cells at the target
                // row and closes the gap they leave, which is what moves the block.
                sourceMoveRange.Cut();
                // The direction was validated earlier, so there is no default branch. For any
                // other value, selectRange would stay null and nothing would be selected.
                switch (normalizedDirection)
                {
                    case "up":
                        // Upward: rows 5..7 inserted at row 4 end up as rows 4..6, and the old row
                        // 4 shifts to row 7. The new selection is startRow-1 to startRow+count-2,
                        // which gives 4..6.
                        GetRFunctionWorksheetRow(sheet, startRow - 1)
                            .Insert(XlInsertShiftDirection.xlShiftDown, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                        selectRange = CreateRFunctionWorksheetRange(
                            sheet,
                            startRow - 1,
                            1,
                            startRow + selectedRowCount - 2,
                            worksheetColumnCount);
                        break;
                    case "down":
                        // Downward: rows 5..7 inserted at row 9 end up as rows 6..8, because the
                        // old row 8 moves up into row 5 once the cut rows leave. The new selection
                        // is startRow+1 to startRow+count, which gives 6..8, and it is why the
                        // insert row is count+1 below the start.
                        GetRFunctionWorksheetRow(sheet, startRow + selectedRowCount + 1)
                            .EntireRow
                            .Insert(XlInsertShiftDirection.xlShiftDown, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                        selectRange = CreateRFunctionWorksheetRange(
                            sheet,
                            startRow + 1,
                            1,
                            startRow + selectedRowCount,
                            worksheetColumnCount);
                        break;
                }

                selectRange?.Select();

                // Clearing the token after Commit marks the undo block as closed, so the catch
                // path does not touch it again.
                UnDoManager.Commit(undoToken, "撤销 整行移动 操作");
                undoToken = null;
            }
            catch (Exception ex)
            {
                // A token is present only if Begin ran and the block was not yet committed.
                // Failures before the Cut abort the block, and later failures commit it so the
                // user can undo a half-finished move in one step.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    if (moveStarted)
                    {
                        // 剪切已经触达原区域，提交撤销记录以便整体还原。
                        UnDoManager.Commit(undoToken, "撤销 未完成的整行移动 操作");
                    }
                    else
                    {
                        // 操作尚未触达原区域时取消当前预备块。
                        UnDoManager.Abort(undoToken);
                    }
                }

                try
                {
                    // Cut mode stays active if the insert failed, which would leave the source
                    // rows marked for a later paste. Setting CutCopyMode to 0 clears it, and a
                    // failure here is only logged.
                    Miravik.Common.ExcelHandler.Instance.xlApp.CutCopyMode = 0;
                }
                catch (Exception clearEx)
                {
                    LogHelper.Error($"清理复制状态失败: {clearEx.Message}", clearEx);
                }

                // The error is logged and swallowed, so callers of MoveWholeLine never see an
                // exception.
                ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "MoveWholeLine",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "整行移动",
                });
            }
            finally
            {
                if (selectRange != null)
                {
                    ReleaseComObject(selectRange);
                }

                if (sourceMoveRange != null)
                {
                    ReleaseComObject(sourceMoveRange);
                }
            }
        }

        /// <summary>
        /// Returns the caller's fallback when the range is null or ExcelRangeMetrics throws. Each
        /// caller picks a fallback that its own check rejects, either long.MaxValue for "too large"
        /// or 0 for "unreadable". dimensionName is passed only to ExcelRangeMetrics.
        /// </summary>
        private static long GetRFunctionDimensionCount(
            Microsoft.Office.Interop.Excel.Range? dimensionRange,
            string dimensionName,
            long fallback)
        {
            if (dimensionRange == null)
            {
                return fallback;
            }

            try
            {
                return Miravik.Common.ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"RFunction.GetRFunctionDimensionCount 读取选区大小失败，按保护值处理: {ex.Message}");
                return fallback;
            }
        }

        /// <summary>
        /// Returns the cell count from ExcelRangeMetrics, or the fallback on a null range or an
        /// exception. AutoFitRowsSafely passes 0, so a failed read makes its per-cell loop run zero
        /// times.
        /// </summary>
        private static long GetRFunctionRangeCellCount(Microsoft.Office.Interop.Excel.Range? range, string operationName, long fallback)
        {
            if (range == null)
            {
                return fallback;
            }

            try
            {
                return Miravik.Common.ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"RFunction.GetRFunctionRangeCellCount 读取选区大小失败，按保护值处理: {ex.Message}");
                return fallback;
            }
        }
        /// <summary>
        /// Takes a 1-based row and column. The result is cast with `as`, so a non-Range value
        /// yields null instead of throwing.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range? GetRFunctionWorksheetCell(
            Microsoft.Office.Interop.Excel.Worksheet worksheet,
            int row,
            int column)
        {
            return worksheet.Cells[row, column] as Microsoft.Office.Interop.Excel.Range;
        }

        /// <summary>
        /// Returns one entire worksheet row, which MoveWholeLine uses as the insert point for the
        /// cut rows.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range? GetRFunctionWorksheetRow(
            Microsoft.Office.Interop.Excel.Worksheet worksheet,
            int row)
        {
            // 使用 (int, Type.Missing) 重载获取单行区域。
            return worksheet.Rows[row, System.Type.Missing] as Microsoft.Office.Interop.Excel.Range;
        }

        /// <summary>
        /// Turns a COM property value into a bool. Null gives the default and a real bool is
        /// returned as it is. Other values are formatted with the invariant culture, then parsed as
        /// "True"/"False" in any case, or as an integer where nonzero is true. For example, "1"
        /// gives true, 0 gives false, and "yes" gives the default.
        /// </summary>
        private static bool ReadRFunctionComBool(object? value, bool defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }

            if (value is bool directBool)
            {
                return directBool;
            }

            try
            {
                string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                if (bool.TryParse(text, out bool parsedBool))
                {
                    return parsedBool;
                }

                if (int.TryParse(text, out int parsedInt))
                {
                    return parsedInt != 0;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"RFunction 读取布尔COM属性失败，使用默认值 {defaultValue}: {ex.Message}");
            }

            return defaultValue;
        }
        /// <summary>
        /// Inserts a line break before each numbered-list marker found in the text of the visible
        /// selected cells. It skips hidden rows and cells the editability mask excludes. Errors are
        /// logged and not rethrown.
        /// </summary>
        public static void AutoSplitBySerial()
        {
            string undoToken = null;
            Microsoft.Office.Interop.Excel.Range? selectedRange = null;
            Microsoft.Office.Interop.Excel.Range? usedVisibleRange = null;
            Microsoft.Office.Interop.Excel.Range? finalTargetRange = null;
            Microsoft.Office.Interop.Excel.Worksheet? sheet = null;

            try
            {
                Miravik.Common.ExcelHandler? handler = Miravik.Common.ExcelHandler.Instance;

                Microsoft.Office.Interop.Excel.Application excelApp = handler?.xlApp;
                if (excelApp == null)
                {
                    return;
                }

                // A selection that is not a cell range, such as a shape, gets a modal message and
                // nothing else happens.
                selectedRange = excelApp.Selection as Microsoft.Office.Interop.Excel.Range;
                if (selectedRange == null)
                {
                    MessageBox.Show(
                        "当前选中的不是单元格区域。\n\n" +
                        "请先选中一个或多个单元格，再执行此操作。",
                        MiravikInfo.ProductName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation
                    );
                    return;
                }

                // The row count of the raw selection is checked before the visible range is
                // computed. The same 20000 limit is rechecked after each clipping step, because
                // each step can return a different range.
                if (GetRangeAreaRowCount(selectedRange) > 20000)
                {
                    InfoBox.ShowWarning("目标行数过多，已跳过序号文本自动换行"); return;
                }
                usedVisibleRange = ExcelCommon.UsedVisibleRange(selectedRange, 50000); // 即时计算，避免长期引用COM对象
                if (usedVisibleRange == null) { return; }
                // The visible range can pass the row limit and still be too wide, so its overall
                // size is checked against 50000 as well.
                if (IsRangeTooLarge(usedVisibleRange, 50000))
                {
                    InfoBox.ShowWarning("目标区域过大，已跳过序号文本自动换行");
                    return;
                }

                // Only a single contiguous visible area is supported. Filtered selections that
                // break into several areas stop here.
                if (!HasSingleArea(usedVisibleRange))
                {
                    InfoBox.ShowWarning("序号文本自动换行暂不支持筛选后的不连续选区，请选择连续区域后再执行");
                    return;
                }
                if (GetRangeAreaRowCount(usedVisibleRange) > 20000)
                {
                    InfoBox.ShowWarning("目标行数过多，已跳过序号文本自动换行"); return;
                }

                // The context object is disposed at the end of this block, before the undo commit
                // below runs.
                using (new Miravik.Excel.RangeEngine.ExcelAppContext(excelApp))
                {
                    string targetWorksheetName;
                    // The worksheet and its name come from the range's own sheet first and the
                    // active sheet second. A blank name means no target, and the method returns
                    // before any undo block is opened.
                    sheet = GetWorksheetForTextLineOperation(excelApp, usedVisibleRange, out targetWorksheetName);
                    if (sheet == null || string.IsNullOrWhiteSpace(targetWorksheetName))
                    {
                        return;
                    }

                    Microsoft.Office.Interop.Excel.Worksheet targetSheet = sheet;
                    // TryVisible is applied again to get the range that is actually read and
                    // written. A null result returns before any undo block exists.
                    finalTargetRange = Miravik.Excel.RangeEngine.ExcelUtil.TryVisible(usedVisibleRange, 50000);
                    Microsoft.Office.Interop.Excel.Range targetRange = finalTargetRange;
                    if (targetRange == null) { return; }
                    if (GetRangeAreaRowCount(targetRange) > 20000)
                    {
                        InfoBox.ShowWarning("目标行数过多，已跳过序号文本自动换行");
                        return;
                    }

                    // No early return follows Begin, so every path from here either commits
                    // normally or commits in the catch block.
                    undoToken = UnDoManager.Begin("IxmeZo");
                    UnDoManager.token = undoToken;
                    UnDoManager.SnapshotRangeLite(undoToken, targetWorksheetName, targetRange, UnDoOperationType.RangeFmtWithValues, restoreHiddenRows: true, restoreHiddenColumns: true);
                    // 必须在 COM 操作发生前生成回滚脚本

                    Miravik.Excel.RangeEngine.RangeReader reader = new(targetSheet);
                    // The loops below index values and allowed from 0 up to GetLength, so
                    // ReadValues and EditabilityMask.Build must return zero-based arrays with the
                    // same shape.
                    object[,] values = reader.ReadValues(targetRange);
                    bool[,] allowed = Miravik.Excel.RangeEngine.EditabilityMask.Build(targetRange, false);

                    int startRow = targetRange.Row;
                    int startCol = targetRange.Column;
                    int rowCount = values.GetLength(0);
                    int colCount = values.GetLength(1);

                    // The lookbehind requires the start of text, whitespace or a line break, a CJK
                    // ideograph, or a closing bracket or Chinese punctuation before the marker.
                    // The marker is 1–3 digits or Chinese numerals followed by . 、 : ： or -, or an
                    // enclosed-number character with an optional separator. The lookaheads reject
                    // decimals and version strings: "3.5" and "版本1.2.3" stay unchanged, while
                    // "要求1.材料2.工艺" becomes "要求\r\n1.材料\r\n2.工艺".
                    string updatedRegexPattern = @"(?<=^|[\r\n\s]|[\u4e00-\u9fa5]|[\]\)，。；：、])((?:\d{1,3}|[一二三四五六七八九十]{1,3})[\.、:：-]|[\u2460-\u2473\u24EB-\u24FF\u2776-\u277F][\.、:：-]?)(?!\d+\.)(?![-\d])";
                    string replacement = "\r\n$1";

                    object[,] updatedValues = new object[rowCount, colCount];

                    // Entries default to false, so a row whose hidden state cannot be read is
                    // treated as visible and gets processed.
                    bool[] isRowHidden = new bool[rowCount];

                    // Each row's hidden state is read once, from its cell in the first column of
                    // the range, instead of once per cell.
                    for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
                    {
                        Microsoft.Office.Interop.Excel.Range? row = null;
                        try
                        {
                            row = GetRFunctionWorksheetCell(targetSheet, startRow + rowIndex, startCol);
                            isRowHidden[rowIndex] = IsRangeRowHidden(row);
                        }
                        catch (Exception rowCheckEx)
                        {
                            LogHelper.Info($"检测第 {startRow + rowIndex} 行隐藏状态失败，按可见处理: {rowCheckEx.Message}");
                        }
                    }

                    for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
                    {
                        for (int colIndex = 0; colIndex < colCount; colIndex++)
                        {
                            // Cells the mask does not allow keep their original value in the
                            // output array.
                            if (!allowed[rowIndex, colIndex])
                            {
                                updatedValues[rowIndex, colIndex] = values[rowIndex, colIndex];
                                continue;
                            }

                            object? oldValue = values[rowIndex, colIndex];
                            // Empty cells stay null, and the writer is told to clear contents
                            // where the value is null.
                            if (oldValue == null)
                            {
                                updatedValues[rowIndex, colIndex] = null;
                                continue;
                            }

                            string? oldText = Convert.ToString(oldValue);
                            if (string.IsNullOrEmpty(oldText))
                            {
                                updatedValues[rowIndex, colIndex] = oldValue;
                                continue;
                            }

                            int currentRow = startRow + rowIndex;
                            int currentCol = startCol + colIndex;

                            try
                            {
                                // Hidden rows inside the range keep their values, so rows hidden
                                // by a filter are not rewritten.
                                if (isRowHidden[rowIndex])
                                {
                                    updatedValues[rowIndex, colIndex] = oldValue;
                                    continue;
                                }

                                string? newText = System.Text.RegularExpressions.Regex.Replace(oldText, updatedRegexPattern, replacement);
                                // A marker already at a line start gets a second break, so
                                // "a\r\n1.b" becomes "a\r\n\r\n1.b". RemoveEmptyLines then
                                // collapses it back to "a\r\n1.b" and drops the break inserted
                                // before a marker at the very start.
                                newText = RemoveEmptyLines(newText);

                                updatedValues[rowIndex, colIndex] = newText;
                            }
                            catch (Exception innerEx)
                            {
                                // A failure in one cell is logged and leaves that cell's original
                                // value, so one bad cell does not stop the others.
                                LogHelper.Info($"处理单元格 ({currentRow}, {currentCol}) 时出错: {innerEx.Message}");
                                updatedValues[rowIndex, colIndex] = oldValue;
                            }
                        }
                    }

                    Miravik.Excel.RangeEngine.RangeWriter writer = new(targetSheet);
                    writer.WriteByMask(targetRange, allowed, updatedValues, clearContentsIfNull: true);
                    // Row heights are refit after the write, because the number of lines in the
                    // cells changed.
                    AutoFitRowsSafely(targetRange);
                }

                UnDoManager.Commit(undoToken, "撤销 序号文本自动换行 操作");
            }
            catch (Exception ex)
            {
                // The snapshot comes before any write, so any failure after Begin commits the
                // block. Whatever was written can then be undone in one step.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的序号文本自动换行 操作");
                }

                ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "AutoSplitBySerial",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "序号文本自动换行",
                });
            }
            finally
            {
                // usedVisibleRange is released separately right after this call, whatever the
                // helper does with finalTargetRange.
                ReleaseDistinctComObject(finalTargetRange, usedVisibleRange);

                if (usedVisibleRange != null)
                {
                    ReleaseComObject(usedVisibleRange);
                }
            }
        }
        /// <summary>
        /// Uses the same guards, snapshot and read/write pipeline as AutoSplitBySerial. The one
        /// difference is the cell transform: NormalizeCloseSplitText removes every line break, so
        /// it undoes what AutoSplitBySerial inserts.
        /// </summary>
        public static void CloseSplitBySerial()
        {
            string undoToken = null;
            Microsoft.Office.Interop.Excel.Range? selectedRange = null;
            Microsoft.Office.Interop.Excel.Range? usedVisibleRange = null;
            Microsoft.Office.Interop.Excel.Range? finalTargetRange = null;
            Microsoft.Office.Interop.Excel.Worksheet? sheet = null;

            try
            {
                Miravik.Common.ExcelHandler? handler = Miravik.Common.ExcelHandler.Instance;

                Microsoft.Office.Interop.Excel.Application excelApp = handler?.xlApp;
                if (excelApp == null)
                {
                    return;
                }

                selectedRange = excelApp.Selection as Microsoft.Office.Interop.Excel.Range;
                if (selectedRange == null)
                {
                    MessageBox.Show(
                        "当前选中的不是单元格区域。\n\n" +
                        "请先选中一个或多个单元格，再执行此操作。",
                        MiravikInfo.ProductName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation
                    );
                    return;
                }

                // Same limits as AutoSplitBySerial: 20000 rows on the selection and on each
                // clipped range, and 50000 for the visible-range size.
                if (GetRangeAreaRowCount(selectedRange) > 20000)
                {
                    InfoBox.ShowWarning("目标行数过多，已跳过文本取消换行"); return;
                }
                usedVisibleRange = ExcelCommon.UsedVisibleRange(selectedRange, 50000); // 即时计算，避免长期引用COM对象
                if (usedVisibleRange == null) { return; }
                if (IsRangeTooLarge(usedVisibleRange, 50000))
                {
                    InfoBox.ShowWarning("目标区域过大，已跳过文本取消换行");
                    return;
                }

                if (!HasSingleArea(usedVisibleRange))
                {
                    InfoBox.ShowWarning("文本取消换行暂不支持筛选后的不连续选区，请选择连续区域后再执行");
                    return;
                }
                if (GetRangeAreaRowCount(usedVisibleRange) > 20000)
                {
                    InfoBox.ShowWarning("目标行数过多，已跳过文本取消换行"); return;
                }

                using (new Miravik.Excel.RangeEngine.ExcelAppContext(excelApp))
                {
                    string targetWorksheetName;
                    sheet = GetWorksheetForTextLineOperation(excelApp, usedVisibleRange, out targetWorksheetName);
                    if (sheet == null || string.IsNullOrWhiteSpace(targetWorksheetName))
                    {
                        return;
                    }

                    Microsoft.Office.Interop.Excel.Worksheet targetSheet = sheet;
                    finalTargetRange = Miravik.Excel.RangeEngine.ExcelUtil.TryVisible(usedVisibleRange, 50000);
                    Microsoft.Office.Interop.Excel.Range targetRange = finalTargetRange;
                    if (targetRange == null) { return; }
                    if (GetRangeAreaRowCount(targetRange) > 20000)
                    {
                        InfoBox.ShowWarning("目标行数过多，已跳过文本取消换行"); return;
                    }

                    // The values-and-formats snapshot, including hidden row and column state, is
                    // taken under this token before the sheet is read or written.
                    undoToken = UnDoManager.Begin("IxmeZo");
                    UnDoManager.token = undoToken;
                    UnDoManager.SnapshotRangeLite(undoToken, targetWorksheetName, targetRange, UnDoOperationType.RangeFmtWithValues, restoreHiddenRows: true, restoreHiddenColumns: true);
                    // 必须在 COM 操作发生前生成回滚脚本

                    Miravik.Excel.RangeEngine.RangeReader reader = new(targetSheet);
                    object[,] values = reader.ReadValues(targetRange);
                    bool[,] allowed = Miravik.Excel.RangeEngine.EditabilityMask.Build(targetRange, false);

                    int startRow = targetRange.Row;
                    int startCol = targetRange.Column;
                    int rowCount = values.GetLength(0);
                    int colCount = values.GetLength(1);

                    object[,] updatedValues = new object[rowCount, colCount];

                    bool[] isRowHidden = new bool[rowCount];

                    for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
                    {
                        Microsoft.Office.Interop.Excel.Range? row = null;
                        try
                        {
                            row = GetRFunctionWorksheetCell(targetSheet, startRow + rowIndex, startCol);
                            isRowHidden[rowIndex] = IsRangeRowHidden(row);
                        }
                        catch (Exception rowCheckEx)
                        {
                            LogHelper.Info($"检测第 {startRow + rowIndex} 行隐藏状态失败，按可见处理: {rowCheckEx.Message}");
                        }
                    }

                    for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
                    {
                        for (int colIndex = 0; colIndex < colCount; colIndex++)
                        {
                            if (!allowed[rowIndex, colIndex])
                            {
                                updatedValues[rowIndex, colIndex] = values[rowIndex, colIndex];
                                continue;
                            }

                            object? oldValue = values[rowIndex, colIndex];
                            if (oldValue == null)
                            {
                                updatedValues[rowIndex, colIndex] = null;
                                continue;
                            }

                            string? oldText = Convert.ToString(oldValue);
                            if (string.IsNullOrEmpty(oldText))
                            {
                                updatedValues[rowIndex, colIndex] = oldValue;
                                continue;
                            }

                            int currentRow = startRow + rowIndex;
                            int currentCol = startCol + colIndex;

                            try
                            {
                                // Rows hidden at the time of the call keep their text unchanged,
                                // the same as in AutoSplitBySerial.
                                if (isRowHidden[rowIndex])
                                {
                                    updatedValues[rowIndex, colIndex] = oldValue;
                                    continue;
                                }

                                // No RemoveEmptyLines pass is needed here, because the normalizer
                                // already removes every break.
                                string? newText = NormalizeCloseSplitText(oldText);
                                updatedValues[rowIndex, colIndex] = newText;
                            }
                            catch (Exception innerEx)
                            {
                                LogHelper.Info($"处理单元格 ({currentRow}, {currentCol}) 时出错: {innerEx.Message}");
                                updatedValues[rowIndex, colIndex] = oldValue;
                            }
                        }
                    }

                    Miravik.Excel.RangeEngine.RangeWriter writer = new(targetSheet);
                    writer.WriteByMask(targetRange, allowed, updatedValues, clearContentsIfNull: true);
                    AutoFitRowsSafely(targetRange);
                }

                UnDoManager.Commit(undoToken, "撤销 文本取消换行 操作");
            }
            catch (Exception ex)
            {
                // Any failure after Begin commits the block, so partly written cells can still be
                // undone.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的文本取消换行 操作");
                }

                ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "CloseSplitBySerial",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "文本取消换行",
                });
            }
            finally
            {
                ReleaseDistinctComObject(finalTargetRange, usedVisibleRange);

                if (usedVisibleRange != null)
                {
                    ReleaseComObject(usedVisibleRange);
                }
            }
        }

        /// <summary>
        /// The first pass uses Multiline, so `^` matches at the start of each line and every
        /// whitespace-only line is removed, not only leading ones. The second pass turns any
        /// remaining run of two or more breaks into one \r\n, and Trim removes outer whitespace.
        /// For example, "\r\n1.a\r\n\r\n2.b " becomes "1.a\r\n2.b".
        /// </summary>
        private static string RemoveEmptyLines(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            string noLeadingEmpty = System.Text.RegularExpressions.Regex.Replace(
                input,
                @"^\s*\r?\n",
                "",
                System.Text.RegularExpressions.RegexOptions.Multiline);

            string noMultipleEmpty = System.Text.RegularExpressions.Regex.Replace(
                noLeadingEmpty,
                @"(\r?\n){2,}",
                "\r\n");

            return noMultipleEmpty.Trim();
        }

        /// <summary>
        /// Joins all lines with nothing between them and removes the horizontal spaces and tabs
        /// around each break. \p{Zs} also covers no-break and ideographic spaces. For example,
        /// "1.材料 \r\n 2.工艺" becomes "1.材料2.工艺", and "hello\nworld" becomes "helloworld". The first
        /// alternative treats \r\n as one unit, and the second removes runs of any other break
        /// characters.
        /// </summary>
        private static string NormalizeCloseSplitText(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            // 去除所有换行符（\r\n、\r、\n、VT、FF、NEL、LS、PS）及其两侧的空格与制表符。
            string collapsed = System.Text.RegularExpressions.Regex.Replace(
                input,
                @"[\p{Zs}\t]*\r\n[\p{Zs}\t]*|[\p{Zs}\t]*[\r\n\v\f\u0085\u2028\u2029]+[\p{Zs}\t]*",
                "");

            // 清理零宽与 BOM 字符
            collapsed = System.Text.RegularExpressions.Regex.Replace(
                collapsed,
                @"[\u200B-\u200D\uFEFF]",
                "");

            return collapsed.Trim();
        }

        /// <summary>
        /// 使用显式工作表对象读取当前工作表名，失败时回退到活动工作表。
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Worksheet? GetWorksheetForTextLineOperation(
            Microsoft.Office.Interop.Excel.Application? app,
            Microsoft.Office.Interop.Excel.Range? range,
            out string? worksheetName)
        {
            // worksheetName is null on every path that returns null, and the returned sheet is
            // null whenever the name is blank. Callers check both.
            worksheetName = null;
            Microsoft.Office.Interop.Excel.Worksheet? sheet = null;

            try
            {
                // The range's own worksheet is tried first. An exception or a blank name falls
                // through to the active sheet.
                sheet = range?.Worksheet;
                worksheetName = sheet != null ? sheet.Name : null;

                if (!string.IsNullOrWhiteSpace(worksheetName))
                {
                    return sheet;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"获取文本换行操作工作表失败，尝试使用活动工作表: {ex.Message}");
            }

            try
            {
                // If the active sheet is not a Worksheet, the cast gives null, and both the name
                // and the result come back null.
                sheet = app?.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                worksheetName = sheet != null ? sheet.Name : null;
                return string.IsNullOrWhiteSpace(worksheetName) ? null : sheet;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"获取文本换行操作活动工作表失败: {ex.Message}");
                worksheetName = null;
                return null;
            }
        }

        /// <summary>
        /// Turns on text wrap for the range and fits row heights, then fits merged areas one by
        /// one. A protected sheet is only logged and skipped. Any other failure falls back to one
        /// plain wrap-and-fit of the whole range.
        /// </summary>
        internal static void AutoFitRowsSafely(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return;
            }

            Microsoft.Office.Interop.Excel.Worksheet? sheet = null;

            try
            {
                sheet = range.Worksheet;
                if (sheet == null)
                {
                    return;
                }

                if (sheet.ProtectContents)
                {
                    LogHelper.Info("工作表受保护，跳过自动调整行高");
                    return;
                }

                // The batch AutoFit over the whole range always runs first. The per-area work
                // below only fits merged areas again on top of it.
                range.WrapText = true;
                range.Rows.AutoFit();

                // Holds the address key of each merge area already fit, so a merge area spanning
                // many scanned cells is fit only once.
                HashSet<string> processed = new HashSet<string>();

                Microsoft.Office.Interop.Excel.Areas? areas = null;
                areas = range.Areas;
                int areaCount = areas.Count;
                for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                {
                    Microsoft.Office.Interop.Excel.Range area = null;
                    Microsoft.Office.Interop.Excel.Range areaCells = null;
                    area = areas[areaIndex];

                    // A result of false skips the area. True fits only the merge area of the
                    // area's first cell. Null leads to the cell-by-cell scan, or to no scan if the
                    // area has more than 5000 cells.
                    bool? uniformMerged = TryReadUniformMergeCells(area);
                    if (uniformMerged != false)
                    {
                        areaCells = area.Cells;
                        long areaCellCount = GetRFunctionRangeCellCount(areaCells, "自动调整行高", 0);
                        if (uniformMerged == true)
                        {
                            Microsoft.Office.Interop.Excel.Range? firstCell =
                                areaCells[1] as Microsoft.Office.Interop.Excel.Range;
                            Microsoft.Office.Interop.Excel.Range? mergedArea = firstCell?.MergeArea;
                            if (mergedArea != null)
                            {
                                mergedArea.WrapText = true;
                                mergedArea.Rows.AutoFit();
                            }
                        }
                        else if (areaCellCount > 5000)
                        {
                            LogHelper.Info($"自动调整行高跳过混合合并区域的逐格扫描：{areaCellCount} 个单元格超过 5000 个上限，已保留批量 AutoFit 结果。");
                        }
                        else
                        {
                            // COM collections are 1-based, so the loop runs from 1 to the cell
                            // count. An unreadable count of 0 runs no iterations.
                            for (long i = 1; i <= areaCellCount; i++)
                            {
                                Microsoft.Office.Interop.Excel.Range cell = null;
                                Microsoft.Office.Interop.Excel.Range mergedArea = null;
                                try
                                {
                                    cell = areaCells[i] as Microsoft.Office.Interop.Excel.Range;

                                    if (cell.MergeCells != null && (bool)cell.MergeCells)
                                    {
                                        // Merged cells in hidden rows are skipped, which leaves
                                        // the height of a hidden row unchanged.
                                        if ((bool)cell.EntireRow.Hidden)
                                        {
                                            continue;
                                        }

                                        mergedArea = cell.MergeArea;
                                        // The merge area's address from GetSafeRangeAddressForAi
                                        // is the key for finding duplicates. Each cell inside the
                                        // same merge area maps to the same key.
                                        string key = GetSafeRangeAddressForAi(mergedArea);
                                        if (processed.Contains(key))
                                        {
                                            continue;
                                        }

                                        mergedArea.WrapText = true;
                                        mergedArea.Rows.AutoFit();
                                        processed.Add(key);
                                    }
                                }
                                catch (Exception cellEx)
                                {
                                    LogHelper.Info($"调整单元格行高时出错: {cellEx.Message}");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The protected-sheet case returns before this point, so this fallback runs only
                // for unexpected COM errors.
                LogHelper.Info($"自动调整行高整体处理失败，尝试简单方式: {ex.Message}");

                try
                {
                    range.WrapText = true;
                    range.Rows.AutoFit();
                }
                catch (Exception ex2)
                {
                    LogHelper.Info($"自动调整行高失败: {ex2.Message}");
                }
            }
        }
        /// <summary>
        /// Runs MiravikSheet.ExtractSheetName and logs any exception under this command's error
        /// code instead of rethrowing it.
        /// </summary>
        public static void ExtractSheetNames()
        {
            try
            {
                MiravikSheet.ExtractSheetName();
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "ExtractSheetNames",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "提取工作表名",
                });
            }
        }

        /// <summary>
        /// Delegates to Excel_BKHZ.TransposeRange. Exceptions are logged and not rethrown.
        /// </summary>
        public static void TransposeRange()
        {
            try
            {
                Miravik.Controls.Excel_BKHZ.TransposeRange();
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "TransposeRange",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "行列转置",
                });
            }
        }

        /// <summary>
        /// Builds the insert user control once, and the factory lambda returns that same instance
        /// to the task pane. A null control shows nothing. The pane opens large, docked on the
        /// right, with no restriction on docking.
        /// </summary>
        public static void InsertRowsColumns()
        {
            try
            {
                System.Windows.Forms.UserControl? userControl = Miravik.Excel.Component.ExcelWebPageHelper.ExcelInsertRowsColsUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery(
                        "行列数据插入",
                        () => userControl,
                        Model.TaskPaneSizeType.Large,
                        Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight,
                        Microsoft.Office.Core.MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone
                    );
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "InsertRowsColumns",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "行列插入数据",
                });
            }
        }

        /// <summary>
        /// Delegates to MiravikSheet.ExtractFileName and logs any exception instead of rethrowing
        /// it.
        /// </summary>
        public static void ExtractFileNames()
        {
            try
            {
                MiravikSheet.ExtractFileName();
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "ExtractFileNames",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "提取文件名",
                });
            }
        }

        /// <summary>
        /// Delegates to MiravikSheet.FileRename. Exceptions are logged under the RenameFiles code
        /// and not rethrown.
        /// </summary>
        public static void RenameFiles()
        {
            try
            {
                MiravikSheet.FileRename();
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "RenameFiles",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "文件重命名",
                });
            }
        }
    }
}
