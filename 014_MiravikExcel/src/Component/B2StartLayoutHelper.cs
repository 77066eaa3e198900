/*
 * Shifts the active worksheet's content so it starts at B2 instead of A1, by inserting a blank
 * column and a blank row in front of it and then narrowing the new column and shortening the new
 * row. MoveCurrentSheetDataToB2 gets the Excel application and active sheet, and checks protection
 * and the used range. It then reads whether row 1 or column 1 holds values and lets
 * B2StartLayoutRules.Decide choose the action. Only the insert path changes the sheet, and it runs
 * inside an undo session that must first confirm it can restore exactly. The temporary Range
 * objects it obtains are released as COM objects in the finally block.
 */
using System;
using System.Runtime.InteropServices;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Component
{
    public static class B2StartLayoutHelper
    {
        /// <summary>
        /// Width given to the inserted blank column A.
        /// </summary>
        private const double FirstColumnWidth = 2.2;
        /// <summary>
        /// Height, in points, given to the inserted blank row 1.
        /// </summary>
        private const double FirstRowHeight = 18;
        /// <summary>
        /// Threshold checked by IsUsedRangeTooLarge; going over it is logged, not rejected.
        /// </summary>
        private const long MaxLayoutCells = 200000;

        public static void MoveCurrentSheetDataToB2()
        {
            // Undo bookkeeping read by the catch block: sessionId is set once a session begins,
            // committedBefore once the snapshots are confirmed restorable, and committed once the
            // normal commit has run.
            string sessionId = null;
            var committed = false;
            var committedBefore = false;
            // The temporary ranges declared here are released in finally, in reverse order of
            // acquisition.
            Worksheet worksheet = null;
            Range usedRange = null;
            Range firstRow = null;
            Range firstColumn = null;
            Range insertColumn = null;
            Range insertRow = null;
            Range firstColumnAfterInsert = null;
            Range firstRowAfterInsert = null;

            try
            {
                var app = GetExcelApp();
                worksheet = GetActiveWorksheet(app);
                if (worksheet == null)
                {
                    InfoBox.ShowWarning("请先打开并激活一个工作表。");
                    return;
                }

                if (!CanModifyWorksheet(worksheet))
                {
                    return;
                }

                usedRange = worksheet.UsedRange;
                if (usedRange == null)
                {
                    InfoBox.ShowWarning("当前工作表没有可处理的数据。");
                    return;
                }

                var usedRow = usedRange.Row;
                var usedColumn = usedRange.Column;
                // Only a null range or a failed count stops the command here; a count above
                // MaxLayoutCells is logged and processing continues.
                if (IsUsedRangeTooLarge(usedRange))
                {
                    InfoBox.ShowWarning(string.Format("当前工作表已用区域过大，请先清理多余格式或缩小到 {0} 个单元格以内。", MaxLayoutCells));
                    return;
                }

                // Row 1 and column 1 of the used range are read only when the range starts there;
                // otherwise Decide returns SkipNonA1Start whatever the data flags are.
                firstRow = usedRow == 1 ? GetRangeRow(usedRange, 1) : null;
                firstColumn = usedColumn == 1 ? GetRangeColumn(usedRange, 1) : null;
                var firstRowHasData = firstRow != null && HasData(firstRow);
                var firstColumnHasData = firstColumn != null && HasData(firstColumn);
                var decision = B2StartLayoutRules.Decide(usedRow, usedColumn, firstRowHasData, firstColumnHasData);

                switch (decision.Action)
                {
                    case B2StartLayoutAction.InsertRowAndColumn:
                        // Whole worksheet column 1 and row 1 are used, not just the used-range
                        // part, so every row and column of the sheet shifts together.
                        insertColumn = GetWorksheetColumn(worksheet, 1);
                        insertRow = GetWorksheetRow(worksheet, 1);
                        if (insertColumn == null || insertRow == null)
                        {
                            InfoBox.ShowWarning("无法定位当前工作表的第 1 行或第 1 列，已跳过处理。");
                            return;
                        }

                        // 必须在列插入前整页快照 used range：Excel 原生行列插入会块状移动格式，不能只撤销插入结构
                        sessionId = UnDoManager.Begin("IxmeZo");
                        UnDoManager.token = sessionId;
                        UnDoManager.SnapshotRange(sessionId, worksheet.Name, usedRange, UnDoOperationType.PlainTable, null, false, true, true, true, true, true, false, false, false, true, true, false, false, false);
                        // Two structure snapshots at position 1, differing only in their third
                        // argument, are taken before any insert so the session records the
                        // original layout.
                        UnDoManager.SnapshotStructure(sessionId, worksheet.Name, false, 1, 1, true);
                        UnDoManager.SnapshotStructure(sessionId, worksheet.Name, true, 1, 1, true);
                        // Throwing here reaches the catch block with committedBefore still false,
                        // so the session is aborted and the sheet is never touched.
                        if (!UnDoManager.CanRestoreExactly(sessionId, out var unsupportedReason))
                        {
                            throw new InvalidOperationException("无法建立完整撤销快照，已取消表格布局调整：" + unsupportedReason);
                        }
                        // From here on the sheet may change, so a failure must commit the partial
                        // session to keep it undoable instead of aborting it.
                        committedBefore = true;

                        // Column first, then row: after both inserts the former A1 content sits at
                        // B2, e.g. a table in A1:D10 ends up in B2:E11.
                        insertColumn.Insert(XlInsertShiftDirection.xlShiftToRight);
                        insertRow.Insert(XlInsertShiftDirection.xlShiftDown);

                        // Column 1 and row 1 are looked up again after the inserts so the width
                        // and height go to the new blank column and row.
                        firstColumnAfterInsert = GetWorksheetColumn(worksheet, 1);
                        firstRowAfterInsert = GetWorksheetRow(worksheet, 1);
                        firstColumnAfterInsert.ColumnWidth = FirstColumnWidth;
                        firstRowAfterInsert.RowHeight = FirstRowHeight;
                        UnDoManager.Commit(sessionId, "撤销 表格从 B2 开始 操作");
                        committed = true;
                        // Success is reported only after the undo commit has recorded the change.
                        InfoBox.ShowInfo(decision.Message);
                        break;
                    // These actions only show Decide's message and leave the sheet unchanged.
                    case B2StartLayoutAction.NoData:
                    case B2StartLayoutAction.SkipNonA1Start:
                        InfoBox.ShowWarning(decision.Message);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Cleanup runs only if a session started and its normal commit did not happen:
                // before the snapshots were confirmed it is aborted, and afterwards it is
                // committed under a separate label so partial inserts can still be undone.
                if (!committed && !string.IsNullOrEmpty(sessionId))
                {
                    if (committedBefore)
                    {
                        UnDoManager.Commit(sessionId, "撤销 未完成的表格从 B2 开始 操作");
                    }
                    else
                    {
                        UnDoManager.Abort(sessionId);
                    }

                    committed = true;
                }
                LogHelper.Error(string.Format("表格从 B2 开始处理失败: {0}", ex.Message), ex);
                InfoBox.ShowError(string.Format("表格从 B2 开始处理失败：{0}", ex.Message));
            }
            finally
            {
                ReleaseRange(firstRowAfterInsert);
                ReleaseRange(firstColumnAfterInsert);
                ReleaseRange(insertRow);
                ReleaseRange(insertColumn);
                ReleaseRange(firstColumn);
                ReleaseRange(firstRow);
            }
        }

        /// <summary>
        /// Prefers the application from ExcelStaHandler; a null result or a logged exception falls
        /// back to ExcelHandler's xlApp, and null is returned when neither instance exists.
        /// </summary>
        private static Application GetExcelApp()
        {
            try
            {
                var staApp = ExcelStaHandler.Instance == null ? null : ExcelStaHandler.Instance.GetApplication();
                if (staApp != null)
                {
                    return staApp;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning(string.Format("通过 ExcelStaHandler 获取 Excel 应用失败: {0}", ex.Message));
            }

            return ExcelHandler.Instance == null ? null : ExcelHandler.Instance.xlApp;
        }

        /// <summary>
        /// Returns null when there is no app, when the active sheet is not a Worksheet (for example
        /// a chart sheet), or when reading it throws.
        /// </summary>
        private static Worksheet GetActiveWorksheet(Application app)
        {
            try
            {
                return app == null ? null : app.ActiveSheet as Worksheet;
            }
            catch (Exception ex)
            {
                LogHelper.Warning(string.Format("B2 start layout failed to get active worksheet: {0}", ex.Message));
                return null;
            }
        }

        /// <summary>
        /// A protected sheet or an unreadable protection state shows a warning and returns false; a
        /// null worksheet returns false with no message.
        /// </summary>
        private static bool CanModifyWorksheet(Worksheet worksheet)
        {
            try
            {
                if (worksheet != null && worksheet.ProtectContents)
                {
                    InfoBox.ShowWarning("当前工作表已保护，无法插入行列。");
                    return false;
                }

                return worksheet != null;
            }
            catch (Exception ex)
            {
                LogHelper.Warning(string.Format("B2 start layout failed to read worksheet protection state: {0}", ex.Message));
                InfoBox.ShowWarning("无法确认当前工作表保护状态，已跳过表格布局调整。");
                return false;
            }
        }

        /// <summary>
        /// Searches values for the "*" wildcard with a partial match, so any cell with a non-empty
        /// value counts and formatting-only cells do not; the found cell is released either way.
        /// </summary>
        private static bool HasData(Range range)
        {
            if (range == null)
            {
                return false;
            }

            Range firstCell = null;
            try
            {
                firstCell = range.Find("*", Type.Missing, XlFindLookIn.xlValues, XlLookAt.xlPart, XlSearchOrder.xlByRows, XlSearchDirection.xlNext, false);
                return firstCell != null;
            }
            finally
            {
                ReleaseRange(firstCell);
            }
        }

        /// <summary>
        /// Returns true only for a null range or when counting throws; a count that fails inside
        /// GetRangeCellCount comes back as long.MaxValue and is only logged.
        /// </summary>
        private static bool IsUsedRangeTooLarge(Range usedRange)
        {
            try
            {
                if (usedRange == null)
                {
                    return true;
                }

                var cellCount = GetRangeCellCount(usedRange);
                if (cellCount > MaxLayoutCells)
                {
                    LogHelper.Info(string.Format("B2 起始布局区域包含 {0:N0} 个单元格，超过提示阈值 {1:N0}，将继续处理。", cellCount, MaxLayoutCells));
                }

                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Warning(string.Format("B2 start layout failed to count used range, skip as large range: {0}", ex.Message));
                return true;
            }
        }

        /// <summary>
        /// A null range or a failed metric read yields long.MaxValue, which is always above
        /// MaxLayoutCells.
        /// </summary>
        private static long GetRangeCellCount(Range range)
        {
            if (range == null)
            {
                return long.MaxValue;
            }
            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info("B2StartLayoutHelper.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Rows[index] on a range counts from the range's own top row, so index 1 is the used
        /// range's first row, limited to its columns.
        /// </summary>
        private static Range GetRangeRow(Range range, int rowIndex)
        {
            return range.Rows[rowIndex, Type.Missing] as Range;
        }

        private static Range GetRangeColumn(Range range, int columnIndex)
        {
            return range.Columns[columnIndex, Type.Missing] as Range;
        }

        /// <summary>
        /// Unlike GetRangeRow and GetRangeColumn, these return entire worksheet rows and columns,
        /// which Insert needs in order to shift the whole sheet.
        /// </summary>
        private static Range GetWorksheetRow(Worksheet worksheet, int rowIndex)
        {
            return worksheet.Rows[rowIndex, Type.Missing] as Range;
        }

        private static Range GetWorksheetColumn(Worksheet worksheet, int columnIndex)
        {
            return worksheet.Columns[columnIndex, Type.Missing] as Range;
        }

        /// <summary>
        /// Nulls and non-COM objects are skipped, and a failed release is only logged so it does
        /// not stop the remaining releases in finally.
        /// </summary>
        private static void ReleaseRange(Range range)
        {
            if (range == null || !Marshal.IsComObject(range))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info(string.Format("B2 start layout release temporary range failed, ignored: {0}", ex.Message));
            }
        }
    }
}
