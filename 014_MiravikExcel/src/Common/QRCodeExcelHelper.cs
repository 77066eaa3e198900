/*
 * Turns the visible, non-empty cells of the current Excel selection into QR code pictures, placing
 * each picture on a user-chosen sheet at the same row and column offset that its source cell has
 * from the selection's top-left cell. The entry method checks size and fragmentation limits, finds
 * the non-empty cells, asks for a start cell and computes every placement before it touches the
 * sheet. It then takes an undo snapshot of the sheet's shapes, inserts one picture per placement
 * sized to its target cell, and commits the undo step. Helper methods build A1 addresses, count
 * cells and areas defensively, and release the COM objects they create.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix.Common;
using Microsoft.Office.Core;
using System.Linq;

namespace Miravik.Excel.Common
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static class QRCodeExcelHelper
    {
        /// <summary>
        /// Caps the number of pictures in one run. The entry method checks it up front, and the
        /// placement loop checks it again for the fallback path where no count was taken in
        /// advance.
        /// </summary>
        private const long MAX_QR_CODE_CELLS = 5000;
        /// <summary>
        /// Caps how many visible used cells are scanned. It is also the largest range that may be
        /// scanned cell by cell when the fast non-empty lookup fails.
        /// </summary>
        private const long MAX_QR_CODE_SOURCE_CELLS = 100000;
        /// <summary>
        /// Caps the number of separate areas a range may have. Each area is walked on its own, so a
        /// very fragmented selection would mean many COM calls.
        /// </summary>
        private const int MAX_QR_CODE_AREAS = 1000;

        public static void ShowQRCodeInsertDialogAndGenerate()
        {
            var app = ExcelHandler.Instance?.xlApp;
            if (app == null)
            {
                MessageBox.Show("Excel应用程序未初始化，无法生成二维码。", "提示");
                return;
            }

            Excel.Range selectedRange = null;
            Excel.Range sourceCells = null;
            Excel.Range nonEmptyCells = null;
            // Set by GetNonEmptyCells when it could not query constants and formulas and returned
            // the source range itself. In that case the non-empty count below is not meaningful,
            // and the cell cap is enforced during placement collection instead.
            bool ownsNonEmptyCells = false;
            Excel.Range insertStartCell = null;
            Excel.Worksheet targetWorksheet = null;
            Excel.Range targetRows = null;
            Excel.Range targetColumns = null;
            string undoToken = null;
            int imageCount = 0;
            // Set before the first picture is inserted. If anything fails after this point, the
            // finally block commits the undo step, so the pictures already added can still be
            // undone instead of the snapshot being thrown away.
            bool imageInsertionStarted = false;

            try
            {
                selectedRange = app.Selection as Excel.Range;
                // Narrows the selection to its used, visible part, bounded by the source limit, so
                // hidden rows and the empty rest of whole-column selections are not scanned.
                sourceCells = ExcelCommon.UsedVisibleRange(selectedRange, MAX_QR_CODE_SOURCE_CELLS);

                if (sourceCells == null)
                {
                    MessageBox.Show("请先选择要生成二维码的单元格！", "提示");
                    return;
                }

                // An unreadable size comes back as long.MaxValue, so a range whose size cannot be
                // read is refused here as too large.
                if (GetRangeCellCount(sourceCells) > MAX_QR_CODE_SOURCE_CELLS)
                {
                    MessageBox.Show($"当前可见选区过大，请缩小到 {MAX_QR_CODE_SOURCE_CELLS:N0} 个单元格以内后再生成二维码。", "提示");
                    return;
                }

                if (!HasSupportedAreaCount(sourceCells))
                {
                    MessageBox.Show("当前可见选区包含过多不连续区域，请缩小选区后再生成二维码。", "提示");
                    return;
                }

                nonEmptyCells = GetNonEmptyCells(app, sourceCells, out ownsNonEmptyCells);
                if (nonEmptyCells == null)
                {
                    MessageBox.Show("当前选区没有可生成二维码的内容。", "提示");
                    return;
                }

                long nonEmptyCount = GetRangeCellCount(nonEmptyCells);
                // The count is only trusted when it describes real non-empty cells. When the
                // source range was returned as a fallback, this check is skipped, and
                // CollectQRCodePlacements throws once it would exceed the cap.
                if (!ownsNonEmptyCells && nonEmptyCount > MAX_QR_CODE_CELLS)
                {
                    MessageBox.Show($"当前选区有 {nonEmptyCount} 个非空单元格，超过上限 {MAX_QR_CODE_CELLS}，请缩小选区后再试。", "提示");
                    return;
                }

                if (!HasSupportedAreaCount(nonEmptyCells))
                {
                    MessageBox.Show("可生成二维码的单元格包含过多不连续区域，请缩小选区后再试。", "提示");
                    return;
                }

                insertStartCell = PromptUserForInsertCell(app);
                if (insertStartCell == null)
                {
                    return;
                }

                targetWorksheet = GetWorksheet(insertStartCell, "二维码插入起始单元格");
                if (targetWorksheet == null)
                {
                    return;
                }

                // Refuses protected sheets before any undo snapshot exists, so the user gets a
                // message and no undo entry is left behind.
                if (!CanInsertQRCodeShapes(targetWorksheet))
                {
                    return;
                }

                targetRows = targetWorksheet.Rows;
                targetColumns = targetWorksheet.Columns;
                // If the sheet's row or column count cannot be read, it falls back to 0. Every
                // computed target then fails the bounds check, and the user sees the out-of-bounds
                // message instead of getting a partial insert.
                long worksheetRows = GetRangeDimensionCount(targetRows, "工作表行");
                long worksheetColumns = GetRangeDimensionCount(targetColumns, "工作表列");
                var qrCodePlacements = new List<(long Row, long Column, string Content)>();

                // All placements are computed and bounds-checked before anything is drawn. An
                // out-of-range target therefore cancels the whole batch rather than leaving half
                // of it inserted.
                if (!CollectQRCodePlacements(
                    nonEmptyCells,
                    sourceCells,
                    insertStartCell,
                    worksheetRows,
                    worksheetColumns,
                    qrCodePlacements))
                {
                    MessageBox.Show("二维码插入区域超出工作表边界，请重新选择插入起始单元格。", "提示");
                    return;
                }

                // The token is also stored on UnDoManager itself. The snapshot must be verified as
                // restorable before any shape is added; otherwise the run is aborted with the
                // sheet unchanged.
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                UnDoManager.SnapshotWorksheetShapes(undoToken, targetWorksheet);
                if (!UnDoManager.CanRestoreExactly(undoToken, out string undoFailure))
                {
                    UnDoManager.Abort(undoToken);
                    undoToken = null;
                    MessageBox.Show("无法建立完整撤销快照，已取消二维码生成：" + undoFailure, "提示");
                    return;
                }

                // Pictures are inserted in the order the placements were collected, which is area
                // by area and then row by row within each area.
                foreach (var placement in qrCodePlacements)
                {
                    var qrResult = QRCodeHelper.GenerateAndSaveQRCode(placement.Content, 10);

                    var targetCell = GetWorksheetCell(targetWorksheet, placement.Row, placement.Column);
                    try
                    {
                        imageInsertionStarted = true;
                        InsertImageToCell(targetCell, qrResult.FilePath);
                    }
                    finally
                    {
                        // Each target cell is released right after use, so a long batch does not
                        // build up live Range objects.
                        ReleaseOwnedComObject(targetCell, "二维码目标单元格");
                    }
                    imageCount++;
                }

                // Reached only when no placement was collected. Since no picture was inserted in
                // that case, the finally block aborts the undo token.
                if (imageCount == 0)
                {
                    MessageBox.Show("当前选区没有可生成二维码的内容。", "提示");
                    return;
                }

                string qrCodesFolder = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "QRCodes");
                Process.Start("explorer.exe", qrCodesFolder);
                // Commit comes after the folder is opened, and clearing the token stops the
                // finally block from committing a second time.
                UnDoManager.Commit(undoToken, "撤销 批量插入二维码 操作");
                undoToken = null;
                MessageBox.Show("二维码批量生成并插入完成！", "提示");
            }
            finally
            {
                // A token that is still set means the run ended early or threw. It is committed
                // when some pictures may already exist, and aborted when none could have been
                // drawn.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    if (imageInsertionStarted)
                    {
                        UnDoManager.Commit(undoToken, "撤销 未完成的批量插入二维码 操作");
                    }
                    else
                    {
                        UnDoManager.Abort(undoToken);
                    }
                }

                // The non-empty range is released only when this method created it separately. A
                // range that is the source or the selection itself is released elsewhere or not at
                // all.
                if (nonEmptyCells != null
                    && !ownsNonEmptyCells
                    && !ReferenceEquals(nonEmptyCells, sourceCells)
                    && !ReferenceEquals(nonEmptyCells, selectedRange))
                {
                    ReleaseOwnedComObject(nonEmptyCells, "二维码非空单元格区域");
                }

                if (sourceCells != null && !ReferenceEquals(sourceCells, selectedRange))
                {
                    ReleaseOwnedComObject(sourceCells, "二维码选区");
                }
            }
        }

        /// <summary>
        /// Maps every non-empty cell to a target cell using offsets measured from the source
        /// range's top-left cell. For example, with the source starting at B3 (row 3, column 2),
        /// source cell D5 (row 5, column 4) and start cell F10 (row 10, column 6), the target is
        /// row 10+5−3=12, column 6+4−2=8, which is H12. The method returns false when an area's
        /// size is unreadable or a target falls outside the sheet, and throws when the picture cap
        /// is exceeded.
        /// </summary>
        private static bool CollectQRCodePlacements(
            Excel.Range nonEmptyCells,
            Excel.Range selectedRange,
            Excel.Range insertStartCell,
            long maxRow,
            long maxColumn,
            List<(long Row, long Column, string Content)> placements)
        {
            Excel.Areas nonEmptyAreas = null;
            Excel.Range nonEmptyArea = null;
            Excel.Range areaRows = null;
            Excel.Range areaColumns = null;
            Excel.Range sourceCell = null;

            try
            {
                nonEmptyAreas = nonEmptyCells?.Areas;
                if (nonEmptyAreas == null)
                {
                    return false;
                }

                for (int areaIndex = 1; areaIndex <= nonEmptyAreas.Count; areaIndex++)
                {
                    nonEmptyArea = nonEmptyAreas[areaIndex];
                    if (nonEmptyArea == null)
                    {
                        continue;
                    }

                    areaRows = nonEmptyArea.Rows;
                    areaColumns = nonEmptyArea.Columns;
                    // A dimension that cannot be read comes back as 0. That makes the method
                    // return false below, so the whole run stops instead of skipping cells.
                    int areaRowCount = GetBoundedAreaDimension(areaRows, "生成区域行");
                    int areaColumnCount = GetBoundedAreaDimension(areaColumns, "生成区域列");

                    if (areaRowCount <= 0 || areaColumnCount <= 0)
                    {
                        return false;
                    }

                    object[,] areaValues = null;
                    try
                    {
                        // Reads the whole area's values in one call to avoid a COM round trip per
                        // empty cell. The array is used only if its shape matches the area. A
                        // single-cell area does not give a 2-D array, so such cells are always
                        // checked one by one through their Text.
                        if (nonEmptyArea.Value2 is object[,] batchValues
                            && batchValues.GetLength(0) == areaRowCount
                            && batchValues.GetLength(1) == areaColumnCount)
                        {
                            areaValues = batchValues;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("二维码源数据批量读取失败，将逐格检查限定区域: " + ex.Message);
                    }

                    for (int row = 1; row <= areaRowCount; row++)
                    {
                        for (int column = 1; column <= areaColumnCount; column++)
                        {
                            if (areaValues != null)
                            {
                                // The lower bounds are added rather than assumed to be 1, so the
                                // indexing stays correct whatever base the returned array uses.
                                object rawValue = areaValues[
                                    row - 1 + areaValues.GetLowerBound(0),
                                    column - 1 + areaValues.GetLowerBound(1)];
                                if (rawValue == null
                                    || rawValue is string rawText && rawText.Length == 0)
                                {
                                    continue;
                                }
                            }

                            sourceCell = GetRangeCell(nonEmptyArea, row, column);
                            try
                            {
                                // The QR content is the cell's displayed text, not its raw value,
                                // so number formats and formula results appear as the user sees
                                // them. Cells that display nothing are skipped.
                                string content = (sourceCell?.Text?.ToString() ?? "");
                                if (string.IsNullOrEmpty(content))
                                {
                                    continue;
                                }
                                // selectedRange.Row and Column give the top-left cell of the
                                // source range, which serves as the origin for every offset.
                                long insertRow = insertStartCell.Row + sourceCell.Row - selectedRange.Row;
                                long insertColumn = insertStartCell.Column + sourceCell.Column - selectedRange.Column;

                                if (insertRow < 1
                                    || insertColumn < 1
                                    || insertRow > maxRow
                                    || insertColumn > maxColumn)
                                {
                                    return false;
                                }

                                // The cap is checked before adding, so at most MAX_QR_CODE_CELLS
                                // placements are collected. The exception propagates to the entry
                                // method, where no undo token has been started yet.
                                if (placements.Count >= MAX_QR_CODE_CELLS)
                                {
                                    throw new InvalidOperationException(
                                        $"非空内容超过 {MAX_QR_CODE_CELLS} 个，已取消二维码生成，请缩小选区后重试。");
                                }

                                placements.Add((insertRow, insertColumn, content));
                            }
                            finally
                            {
                                ReleaseOwnedComObject(sourceCell, "二维码源单元格");
                                sourceCell = null;
                            }
                        }
                    }

                    // Only the references are cleared here; the next area overwrites them on the
                    // next pass.
                    areaRows = null;
                    areaColumns = null;
                    nonEmptyArea = null;
                }

                return true;
            }
            finally
            {
                ReleaseOwnedComObject(sourceCell, "二维码源单元格");
            }
        }

        /// <summary>
        /// Opens Excel's InputBox with type 8, which makes the user pick a cell reference.
        /// Cancelling returns a non-Range value and yields null, and an exception from the dialog
        /// is logged and treated the same way. The method accepts only a single-area, single-cell
        /// choice.
        /// </summary>
        private static Excel.Range PromptUserForInsertCell(Excel.Application app)
        {
            object value = null;
            try
            {
                value = app.InputBox(
                    "请选择二维码插入的起始单元格",
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    8);
            }
            catch (Exception ex)
            {
                LogHelper.Info("二维码插入选择起始单元格失败或已取消: " + ex.Message);
                return null;
            }

            var range = value as Excel.Range;
            if (range == null)
            {
                return null;
            }

            Excel.Areas selectedAreas = null;
            selectedAreas = range.Areas;
            if (!(selectedAreas != null
                && selectedAreas.Count == 1
                && GetRangeCellCount(range) == 1))
            {
                MessageBox.Show("请选择一个单元格作为二维码插入的起始位置。", "提示");
                return null;
            }

            return range;
        }

        /// <summary>
        /// Turns 1-based offsets inside an area into an absolute A1 address on the area's sheet.
        /// For example, area C4 with row 2 and column 3 gives row 4+2−1=5 and column 3+3−1=5, which
        /// is E5.
        /// </summary>
        private static Excel.Range GetRangeCell(Excel.Range range, int row, int column)
        {
            Excel.Worksheet worksheet = null;
            worksheet = GetWorksheet(range, "二维码读取源单元格");
            if (worksheet == null)
            {
                return null;
            }

            long absoluteRow = Convert.ToInt64(range.Row) + row - 1;
            long absoluteColumn = Convert.ToInt64(range.Column) + column - 1;
            return worksheet.Range[BuildCellAddress(absoluteRow, absoluteColumn)];
        }

        private static Excel.Range GetWorksheetCell(Excel.Worksheet worksheet, long row, long column)
        {
            if (worksheet == null)
            {
                return null;
            }

            return worksheet.Range[BuildCellAddress(row, column)];
        }

        private static Excel.Worksheet GetWorksheet(Excel.Range range, string context)
        {
            try
            {
                return range?.Worksheet;
            }
            catch (Exception ex)
            {
                LogHelper.Info(context + "获取工作表失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns true only for a readable, unprotected sheet. Protection of either contents or
        /// drawing objects is refused, and a failure while reading the protection state also counts
        /// as a refusal.
        /// </summary>
        private static bool CanInsertQRCodeShapes(Excel.Worksheet worksheet)
        {
            try
            {
                if (worksheet != null
                    && (worksheet.ProtectContents || worksheet.ProtectDrawingObjects))
                {
                    MessageBox.Show("当前工作表已保护，无法插入二维码图片。", "提示");
                    return false;
                }

                return worksheet != null;
            }
            catch (Exception ex)
            {
                LogHelper.Info("二维码插入读取工作表保护状态失败，已停止插入: " + ex.Message);
                MessageBox.Show("无法确认当前工作表保护状态，已取消二维码插入。", "提示");
                return false;
            }
        }

        private static string BuildCellAddress(long row, long column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters using base 26 with no zero digit. Each step
        /// decrements before taking the remainder. For 28: 27%26=1 gives B, 27/26=1; then 0%26=0
        /// gives A, so the result is "AB". For 26: 25 gives Z and then stops, so the result is "Z".
        /// Any value of 0 or below returns "A".
        /// </summary>
        private static string BuildColumnAddress(long column)
        {
            if (column <= 0)
            {
                return "A";
            }

            string address = string.Empty;
            while (column > 0)
            {
                column--;
                address = Convert.ToChar('A' + column % 26) + address;
                column /= 26;
            }
            return address;
        }

        /// <summary>
        /// Finds the constant and formula cells inside the range and returns their union. The out
        /// flag is true only when a lookup threw and the input range is returned as is for
        /// cell-by-cell checking. Ownership of the returned range passes to the caller, and every
        /// intermediate range is released in the finally block.
        /// </summary>
        private static Excel.Range GetNonEmptyCells(
            Excel.Application app,
            Excel.Range range,
            out bool borrowedFromInputRange)
        {
            borrowedFromInputRange = false;

            if (app == null || range == null || !HasSupportedAreaCount(range))
            {
                return null;
            }

            Excel.Range constantCells = null;
            Excel.Range formulaCells = null;
            Excel.Range nonEmptyCells = null;
            bool returnedOwnedCells = false;
            bool anyLookupFailed = false;

            try
            {
                // SpecialCellsWithin 只查询用户显式限制的选区，避免全表非空扫描。
                try
                {
                    constantCells = ExcelFunction.SpecialCellsWithin(
                        app,
                        range,
                        Excel.XlCellType.xlCellTypeConstants);
                }
                catch (Exception ex)
                {
                    anyLookupFailed = true;
                    LogHelper.Info("二维码插入读取常量单元格失败，将检查限定选区: " + ex.Message);
                }

                try
                {
                    formulaCells = ExcelFunction.SpecialCellsWithin(
                        app,
                        range,
                        Excel.XlCellType.xlCellTypeFormulas);
                }
                catch (Exception ex)
                {
                    anyLookupFailed = true;
                    LogHelper.Info("二维码插入读取公式单元格失败，将检查限定选区: " + ex.Message);
                }

                // Falling back to the input range is allowed only within the source-cell limit; a
                // larger range is refused with an exception instead of being scanned slowly.
                if (anyLookupFailed)
                {
                    long sourceCellCount = GetRangeCellCount(range);
                    if (sourceCellCount > 0 && sourceCellCount <= MAX_QR_CODE_SOURCE_CELLS)
                    {
                        LogHelper.Info("二维码插入非空查询未完整成功，已回退为逐格扫描当前可见选区。");
                        borrowedFromInputRange = true;
                        return range;
                    }

                    throw new InvalidOperationException(
                        $"无法完整查询非空单元格，请将可见选区缩小到 {MAX_QR_CODE_SOURCE_CELLS} 个单元格以内后重试。");
                }

                if ((constantCells != null && !HasSupportedAreaCount(constantCells))
                    || (formulaCells != null && !HasSupportedAreaCount(formulaCells)))
                {
                    LogHelper.Info("二维码插入非空单元格区域过于碎片，已跳过合并。");
                    return null;
                }
                // The two ranges are merged only when both were found. If the merge fails, the run
                // is cancelled rather than continuing with just one kind of cell.
                if (constantCells != null && formulaCells != null)
                {
                    try
                    {
                        nonEmptyCells = app.Union(constantCells, formulaCells);
                        if (nonEmptyCells == null)
                        {
                            throw new InvalidOperationException("合并非空单元格返回空区域。");
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException(
                            "无法完整合并常量和公式区域，已取消二维码生成，请缩小选区后重试。",
                            ex);
                    }
                }

                if (nonEmptyCells == null)
                {
                    // Moving the single found range into nonEmptyCells and clearing the original
                    // variable keeps the finally block from releasing the range that is returned.
                    if (constantCells != null)
                    {
                        nonEmptyCells = constantCells;
                        constantCells = null;
                    }
                    else if (formulaCells != null)
                    {
                        nonEmptyCells = formulaCells;
                        formulaCells = null;
                    }
                }

                // If neither kind of cell was found, nonEmptyCells is still null here. The area
                // check then fails and null is returned, which the caller reports as nothing to
                // generate.
                if (HasSupportedAreaCount(nonEmptyCells))
                {
                    returnedOwnedCells = true;
                    return nonEmptyCells;
                }

                return null;
            }
            finally
            {
                if (nonEmptyCells != null
                    && !returnedOwnedCells
                    && !ReferenceEquals(nonEmptyCells, range))
                {
                    ReleaseOwnedComObject(nonEmptyCells, "二维码插入非空结果区域");
                }
                if (constantCells != null
                    && !ReferenceEquals(constantCells, nonEmptyCells)
                    && !ReferenceEquals(constantCells, range))
                {
                    ReleaseOwnedComObject(constantCells, "二维码插入常量区域");
                }
                if (formulaCells != null
                    && !ReferenceEquals(formulaCells, nonEmptyCells)
                    && !ReferenceEquals(formulaCells, constantCells)
                    && !ReferenceEquals(formulaCells, range))
                {
                    ReleaseOwnedComObject(formulaCells, "二维码插入公式区域");
                }
            }
        }

        private static long GetRangeCellCount(Excel.Range range)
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
                LogHelper.Info("QRCodeExcelHelper.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        private static long GetRangeDimensionCount(Excel.Range dimensionRange, string dimensionName, long fallback = 0)
        {
            if (dimensionRange == null)
            {
                return fallback;
            }

            try
            {
                return ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info("QRCodeExcelHelper.GetRangeDimensionCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return fallback;
            }
        }

        /// <summary>
        /// Returns a dimension as a positive int, or 0 when it is unreadable, zero, negative or too
        /// big for an int. A fallback of −1 is passed so that a failed read cannot look like a
        /// valid count.
        /// </summary>
        private static int GetBoundedAreaDimension(
            Excel.Range dimensionRange,
            string dimensionName)
        {
            long count = GetRangeDimensionCount(dimensionRange, dimensionName, -1);
            if (count <= 0 || count > int.MaxValue)
            {
                LogHelper.Info($"二维码插入{dimensionName}数不可用，已跳过该区域。");
                return 0;
            }
            return (int)count;
        }

        /// <summary>
        /// Accepts a range with between 1 and MAX_QR_CODE_AREAS areas. Null ranges, ranges with no
        /// readable areas and failed reads all count as unsupported.
        /// </summary>
        private static bool HasSupportedAreaCount(Excel.Range range)
        {
            if (range == null)
            {
                return false;
            }

            Excel.Areas areas = null;
            try
            {
                areas = range.Areas;
                int areaCount = areas == null ? 0 : areas.Count;
                if (areaCount > MAX_QR_CODE_AREAS)
                {
                    LogHelper.Info($"二维码选区包含 {areaCount} 个不连续区域，超过上限，已停止生成。");
                }
                return areaCount > 0 && areaCount <= MAX_QR_CODE_AREAS;
            }
            catch (Exception ex)
            {
                LogHelper.Error("统计二维码选区的 Area 数量失败，已取消生成", ex);
                return false;
            }
        }

        /// <summary>
        /// Embeds the picture rather than linking it, so the workbook does not depend on the image
        /// file afterwards. The picture's box starts out as the cell's position and size in points,
        /// and position and size are applied again once the aspect ratio is locked.
        /// </summary>
        private static void InsertImageToCell(Excel.Range cell, string imagePath)
        {
            if (cell == null || string.IsNullOrEmpty(imagePath))
            {
                throw new InvalidOperationException("无法获取二维码图片或目标单元格。");
            }

            Excel.Shape shape = null;
            try
            {
                var worksheet = cell.Worksheet;
                if (worksheet == null)
                {
                    throw new InvalidOperationException("无法获取二维码目标工作表。");
                }

                // 获取单元格的位置和尺寸
                float cellLeft = (float)cell.Left;
                float cellTop = (float)cell.Top;
                float cellWidth = (float)cell.Width;
                float cellHeight = (float)cell.Height;

                // 按单元格位置和尺寸插入图片
                shape = worksheet.Shapes.AddPicture(
                    imagePath,
                    MsoTriState.msoFalse,     // LinkToFile
                    MsoTriState.msoCTrue,     // SaveWithDocument
                    cellLeft,
                    cellTop,
                    cellWidth,
                    cellHeight);

                // 设置图片随单元格移动和缩放
                shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                shape.Top = (float)(cellTop);
                shape.Left = (float)(cellLeft);
                shape.Width = (float)(cellWidth);
                shape.Height = (float)(cellHeight);
                // With xlMoveAndSize, the picture follows the cell when rows or columns are
                // inserted or resized.
                shape.Placement = Excel.XlPlacement.xlMoveAndSize;
            }
            finally
            {
                if (shape != null)
                {
                    ReleaseOwnedComObject(shape, "二维码插入图片对象");
                }
            }
        }

        /// <summary>
        /// Releases only runtime-callable wrappers; plain .NET objects and nulls are ignored. A
        /// failed release is logged and swallowed, so cleanup inside finally blocks cannot hide the
        /// original exception.
        /// </summary>
        private static void ReleaseOwnedComObject(object comObject, string context)
        {
            if (comObject == null || !Marshal.IsComObject(comObject))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch (Exception ex)
            {
                LogHelper.Info(context + "释放失败，已忽略: " + ex.Message);
            }
        }
    }
}
