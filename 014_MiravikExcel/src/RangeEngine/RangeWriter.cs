/*
 * Writes values or applies formatting to the cells of a target range chosen by a boolean mask,
 * with mask [0,0] matching the target's top-left cell. Under Excel, the mask is compressed into
 * rectangles in sheet coordinates, optionally reshaped against merged cells, and each rectangle is
 * handled in one COM call. Under WPS, each selected cell is handled on its own, and cells of a
 * merged block other than its top-left one are skipped. Whole-row and whole-column formatting
 * builds A1 addresses from the used range plus a margin. Sub-ranges and row or column ranges are
 * released in finally blocks.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Miravik.Excel.RangeEngine
{
    using Excel = Microsoft.Office.Interop.Excel;

    public sealed partial class RangeWriter
    {
        /// <summary>
        /// Above this many rectangles a slowness warning is logged; the count never limits the
        /// work.
        /// </summary>
        private const int LargeWriteWarningRects = 1000;

        private readonly Worksheet _ws;

        public RangeWriter(Worksheet ws)
        {
            this._ws = ws ?? throw new ArgumentNullException(nameof (ws));
        }

        /// <summary>
        /// The mask returned by ApplyWriteOptions for the overwrite and clearContentsIfNull
        /// settings replaces the caller's mask before either path runs, and newValues must follow
        /// the mask's layout.
        /// </summary>
        public void WriteByMask(Range target, bool[,] writeMask, object[,] newValues, bool alignMerge = true, bool overwrite = true, bool clearContentsIfNull = true)
        {
            if (newValues == null)
                throw new ArgumentNullException(nameof (newValues));
            writeMask = RangeWriter.ApplyWriteOptions(target, writeMask, newValues, overwrite, clearContentsIfNull);
            if (MiravikInfo.IsWps())
            {
                this.WriteByMaskWpsSafe(target, writeMask, newValues, alignMerge);
            }
            else
            {
                // Rectangles use absolute sheet rows and columns because the target's origin is
                // passed in; Slice2D converts them back to offsets into newValues.
                List<Rect> rects = AreaCompactor.Compress(writeMask, target.Row, target.Column);
                // With alignMerge, MergeGuard.SliceByMerge reshapes the rectangles against the
                // sheet's merged cells before any write.
                if (alignMerge)
                    rects = MergeGuard.SliceByMerge(this._ws, rects);
                RangeWriter.LogLongRunningWrite(rects, "批量写入");
                foreach (Rect rect in rects)
                {
                    Excel.Range subRange = (Excel.Range) null;
                    try
                    {
                        subRange = ExcelUtil.MakeSubRange(this._ws, target, rect);
                        if (subRange != null)
                        {
                            object[,] slice = RangeWriter.Slice2D(newValues, rect, target.Row, target.Column);
                            // One Value2 assignment writes a rectangle's whole block at once.
                            subRange.Value2 = (object) slice;
                        }
                    }
                    finally
                    {
                        RangeWriter.ReleaseComObject((object) subRange);
                    }
                }
            }
        }

        public void ApplyFormatByMask(Range target, bool[,] writeMask, Action<Excel.Range> fmtAction, bool alignMerge = true)
        {
            if (MiravikInfo.IsWps())
            {
                this.ApplyFormatByMaskWpsSafe(target, writeMask, fmtAction, alignMerge);
            }
            else
            {
                List<Rect> rects = AreaCompactor.Compress(writeMask, target.Row, target.Column);
                if (alignMerge)
                    rects = MergeGuard.SliceByMerge(this._ws, rects);
                RangeWriter.LogLongRunningWrite(rects, "批量格式设置");
                foreach (Rect rect in rects)
                {
                    Excel.Range subRange = (Excel.Range) null;
                    try
                    {
                        subRange = ExcelUtil.MakeSubRange(this._ws, target, rect);
                        if (subRange != null)
                        {
                            // A null fmtAction skips every rectangle; continue still runs the
                            // finally block, so the sub-range is released.
                            if (fmtAction == null)
                                continue;
                            fmtAction(subRange);
                        }
                    }
                    finally
                    {
                        RangeWriter.ReleaseComObject((object) subRange);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one cell at a time. An exception is logged with the failing row and column and
        /// rethrown, so cells already written keep their new values and the remaining cells are not
        /// written.
        /// </summary>
        private void WriteByMaskWpsSafe(Range target, bool[,] writeMask, object[,] newValues, bool alignMerge)
        {
            int rowCount = writeMask.GetLength(0);
            int columnCount = writeMask.GetLength(1);
            int row = target.Row;
            int column = target.Column;
            for (int rowOffset = 0; rowOffset < rowCount; ++rowOffset)
            {
                for (int columnOffset = 0; columnOffset < columnCount; ++columnOffset)
                {
                    if (writeMask[rowOffset, columnOffset])
                    {
                        Excel.Range cell = (Excel.Range) null;
                        Excel.Range mergeArea = (Excel.Range) null;
                        try
                        {
                            cell = RangeWriter.GetWorksheetCell(this._ws, row + rowOffset, column + columnOffset);
                            if (alignMerge)
                            {
                                mergeArea = ExcelUtil.MergeAreaOrSelf(cell);
                                if (mergeArea != null)
                                {
                                    // A cell inside a merged block but not at its top-left is
                                    // skipped; e.g. with B2:C3 merged, only the mask entry for B2
                                    // is written, and the entries for C2, B3 and C3 are ignored.
                                    if (mergeArea.Row != row + rowOffset || mergeArea.Column != column + columnOffset)
                                        continue;
                                }
                            }
                            cell.Value2 = newValues[rowOffset, columnOffset];
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Info(string.Format("RangeWriter WPS 单元格写入失败，已停止 {0},{1}: {2}", (object) (row + rowOffset), (object) (column + columnOffset), (object) ex.Message));
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same cell loop, merge skipping and stop-on-first-error rule as
        /// WriteByMaskWpsSafe, but runs fmtAction on each chosen cell.
        /// </summary>
        private void ApplyFormatByMaskWpsSafe(Range target, bool[,] writeMask, Action<Excel.Range> fmtAction, bool alignMerge)
        {
            int rowCount = writeMask.GetLength(0);
            int columnCount = writeMask.GetLength(1);
            int row = target.Row;
            int column = target.Column;
            for (int rowOffset = 0; rowOffset < rowCount; ++rowOffset)
            {
                for (int columnOffset = 0; columnOffset < columnCount; ++columnOffset)
                {
                    if (writeMask[rowOffset, columnOffset])
                    {
                        Excel.Range cell = (Excel.Range) null;
                        Excel.Range mergeArea = (Excel.Range) null;
                        try
                        {
                            cell = RangeWriter.GetWorksheetCell(this._ws, row + rowOffset, column + columnOffset);
                            if (alignMerge)
                            {
                                mergeArea = ExcelUtil.MergeAreaOrSelf(cell);
                                if (mergeArea != null)
                                {
                                    if (mergeArea.Row != row + rowOffset || mergeArea.Column != column + columnOffset)
                                        continue;
                                }
                            }
                            if (fmtAction != null)
                                fmtAction(cell);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Info(string.Format("RangeWriter WPS 单元格格式设置失败，已停止 {0},{1}: {2}", (object) (row + rowOffset), (object) (column + columnOffset), (object) ex.Message));
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the worksheet or its Cells is null.
        /// </summary>
        private static Excel.Range GetWorksheetCell(Worksheet worksheet, int row, int column)
        {
            Excel.Range cells = worksheet != null ? worksheet.Cells : (Excel.Range) null;
            return cells != null ? cells[(object) row, (object) column] as Excel.Range : (Excel.Range) null;
        }

        /// <summary>
        /// A null list counts as zero; only counts above LargeWriteWarningRects are logged.
        /// </summary>
        private static void LogLongRunningWrite(List<Rect> rects, string operationName)
        {
            int count = rects == null ? 0 : rects.Count;
            if (count <= RangeWriter.LargeWriteWarningRects)
                return;
            LogHelper.Warning(string.Format("{0}区域较为分散（{1} 个区域），将按合并安全小块继续执行，耗时可能较长。", (object) operationName, (object) count));
        }

        /// <summary>
        /// Formats each listed row from column min(minColumn, first used column) to the last used
        /// column plus extendColumns, capped at 16384. For example, with used range C2:H10 and the
        /// defaults, row 5 gets A5:BF5, since 3 + 6 - 1 = 8 and 8 + 50 = 58. Null or empty input
        /// does nothing, and a repeated row number is formatted again.
        /// </summary>
        public void ApplyFormatToEntireRows(IEnumerable<int> rowNumbers, Action<Excel.Range> fmtAction, int minColumn = 1, int extendColumns = 50)
        {
            if (rowNumbers == null || fmtAction == null)
                return;
            List<int> rowList = rowNumbers.ToList<int>();
            if (rowList.Count == 0)
                return;
            Excel.Range columns = (Excel.Range) null;
            Excel.Range usedRange = this._ws.UsedRange;
            columns = usedRange.Columns;
            int column = usedRange.Column;
            int lastUsedColumn = column + ExcelRangeMetrics.GetColumnCount(columns) - 1;
            int startColumn = Math.Min(minColumn, column);
            int endColumn = lastUsedColumn + extendColumns;
            int maxCols = 16384;
            endColumn = Math.Min(endColumn, maxCols);
            foreach (int rowNumber in rowList)
            {
                Excel.Range rowRange = (Excel.Range) null;
                try
                {
                    rowRange = RangeWriter.MakeRange(this._ws, rowNumber, startColumn, rowNumber, endColumn);
                    fmtAction(rowRange);
                }
                finally
                {
                    RangeWriter.ReleaseComObject((object) rowRange);
                }
            }
        }

        /// <summary>
        /// Applies the same scheme to columns: rows run from min(minRow, first used row) to the
        /// last used row plus extendRows, capped at 1048576. For example, used range A1:D20 with
        /// the defaults gives rows 1 to 120.
        /// </summary>
        public void ApplyFormatToEntireColumns(IEnumerable<int> columnNumbers, Action<Excel.Range> fmtAction, int minRow = 1, int extendRows = 100)
        {
            if (columnNumbers == null || fmtAction == null)
                return;
            List<int> columnList = columnNumbers.ToList<int>();
            if (columnList.Count == 0)
                return;
            Excel.Range rows = (Excel.Range) null;
            Excel.Range usedRange = this._ws.UsedRange;
            rows = usedRange.Rows;
            int row = usedRange.Row;
            int lastUsedRow = row + ExcelRangeMetrics.GetRowCount(rows) - 1;
            int startRow = Math.Min(minRow, row);
            int endRow = lastUsedRow + extendRows;
            int maxRows = 1048576;
            endRow = Math.Min(endRow, maxRows);
            foreach (int columnNumber in columnList)
            {
                Excel.Range columnRange = (Excel.Range) null;
                try
                {
                    columnRange = RangeWriter.MakeRange(this._ws, startRow, columnNumber, endRow, columnNumber);
                    fmtAction(columnRange);
                }
                finally
                {
                    RangeWriter.ReleaseComObject((object) columnRange);
                }
            }
        }

        private static Excel.Range MakeRange(
            Worksheet ws,
            int startRow,
            int startColumn,
            int endRow,
            int endColumn)
        {
            string address = RangeWriter.BuildCellAddress(startRow, startColumn) + ":" + RangeWriter.BuildCellAddress(endRow, endColumn);
            return ws.get_Range((object) address, Type.Missing);
        }

        private static string BuildCellAddress(int row, int column)
        {
            return RangeWriter.BuildColumnAddress(column) + row.ToString((IFormatProvider) System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Subtracting one before each base-26 digit gives bijective letters. For example, 58
        /// becomes 57, giving F and a remainder of 2; 2 becomes 1, giving B, so the result is "BF".
        /// Zero or a negative number gives an empty string.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            string address = string.Empty;
            for (; column > 0; column /= 26)
            {
                --column;
                address = ((char) (65 + column % 26)).ToString() + address;
            }
            return address;
        }

        /// <summary>
        /// Ignoring null lets callers release unconditionally in finally.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            if (comObject == null)
                return;
            RangeEngineCom.ReleaseComObject(comObject);
        }

        /// <summary>
        /// Copies the part of src covered by rcAbs into a new zero-based array. Absolute rows and
        /// columns become offsets from baseRow and baseCol, and src's lower bounds are honored, so
        /// a 1-based Value2 array also works. For example, with base (5,3) and a rectangle starting
        /// at (6,4), slice[0,0] comes from src's second row and second column. Positions outside
        /// src stay null.
        /// </summary>
        private static object[,] Slice2D(object[,] src, Rect rcAbs, int baseRow, int baseCol)
        {
            int rowLowerBound = src.GetLowerBound(0);
            int colLowerBound = src.GetLowerBound(1);
            int srcRows = src.GetLength(0);
            int srcCols = src.GetLength(1);
            int rowOffset = rcAbs.R1 - baseRow;
            int colOffset = rcAbs.C1 - baseCol;
            int rows = rcAbs.Rows;
            int cols = rcAbs.Cols;
            object[,] slice = new object[rows, cols];
            for (int r = 0; r < rows; ++r)
            {
                int srcRow = rowOffset + r;
                if (srcRow >= 0 && srcRow < srcRows)
                {
                    for (int c = 0; c < cols; ++c)
                    {
                        int srcCol = colOffset + c;
                        if (srcCol >= 0 && srcCol < srcCols)
                            slice[r, c] = src[rowLowerBound + srcRow, colLowerBound + srcCol];
                    }
                }
            }
            return slice;
        }
    }
}
