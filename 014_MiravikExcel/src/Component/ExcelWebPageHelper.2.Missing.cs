/*
 * Colour and border helpers for inserting rows or columns. A range counts as a column band only
 * when it covers every row but not every column; anything else is treated as rows.
 * GetPrevNoEnoughtRange finds the strip before an area, and CopyColorNoAffectCurrentArea paints
 * that strip from the area's first row or column. The Set*Border helpers draw a thin line where
 * the strip starts. The extension class fills a band's colour line by line and inserts rows or
 * columns at the sheet start when too few lie before an area. Every colour and border write is
 * limited to the part that overlaps the sheet's used range.
 */
using Microsoft.Office.Interop.Excel;
using System;

namespace Miravik.Excel.Component
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// 插入行/列（ExcelInsertRowsColsUserControl 的 InsertRows/InsertCols）用到的颜色辅助：
    /// 行（列）底色按条带写实、行列不够时补足、前一段条带沿用当前区域的底色并画出分隔边框
    /// </summary>
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// 取区域之前（行区域取上方，列区域取左侧）的 count 行（列）；前面不足 count 时取现有的部分，
        /// 区域已在第 1 行（列）时返回 null
        /// </summary>
        private static Excel.Range GetPrevNoEnoughtRange(Excel.Range area, int count)
        {
            // Example: a row area starting at row 10 with count 3 gives rows 7 to 9 across the
            // area's columns. Starting at row 2, it gives only row 1, and starting at row 1 it
            // gives null.
            if (area == null || count < 1) return null;
            Excel.Worksheet ws = area.Worksheet;
            if (IsColumnArea(area))
            {
                // For a column area at column C with count 5, only columns A and B exist before
                // it, so available is 2 and the strip is A:B over the area's rows.
                int available = Math.Min(count, area.Column - 1);
                if (available < 1) return null;
                return ws.Range[ws.Cells[area.Row, area.Column - available], ws.Cells[area.Row + area.Rows.Count - 1, area.Column - 1]];
            }

            int rowsAbove = Math.Min(count, area.Row - 1);
            if (rowsAbove < 1) return null;
            return ws.Range[ws.Cells[area.Row - rowsAbove, area.Column], ws.Cells[area.Row - 1, area.Column + area.Columns.Count - 1]];
        }

        /// <summary>
        /// 把当前区域首行（列）的底色逐格复制到前一段条带，当前区域本身不改动
        /// </summary>
        private static void CopyColorNoAffectCurrentArea(Excel.Range prevRange, Excel.Range currentArea)
        {
            if (prevRange == null || currentArea == null) return;
            bool byColumn = IsColumnArea(currentArea);
            // Only the first row (or column) of the current area is read as the colour source, so
            // the area itself is never written.
            Excel.Range source = byColumn ? (Excel.Range)currentArea.Columns[1] : (Excel.Range)currentArea.Rows[1];
            Excel.Range used = ExcelWebPageHelperColorExtensions.UsedPart(source);
            if (used == null) return;

            // Each used source cell colours one whole line of the strip. In column mode that line
            // runs across the strip's columns on the cell's row; in row mode it runs down the
            // strip's rows in the cell's column.
            foreach (Excel.Range cell in used.Cells)
            {
                object colorIndex = cell.Interior.ColorIndex;
                // ColorIndex is checked first because an unfilled cell still reports a Color
                // value. Copying Color alone would turn "no fill" into a solid fill.
                bool noFill = colorIndex is int index && index == (int)XlColorIndex.xlColorIndexNone;
                Excel.Range line = byColumn
                    ? prevRange.Worksheet.Range[prevRange.Worksheet.Cells[cell.Row, prevRange.Column], prevRange.Worksheet.Cells[cell.Row, prevRange.Column + prevRange.Columns.Count - 1]]
                    : prevRange.Worksheet.Range[prevRange.Worksheet.Cells[prevRange.Row, cell.Column], prevRange.Worksheet.Cells[prevRange.Row + prevRange.Rows.Count - 1, cell.Column]];
                if (noFill)
                {
                    line.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
                }
                else
                {
                    line.Interior.Color = cell.Interior.Color;
                }
            }
        }

        /// <summary>
        /// 在区域上方 count 行构成的条带顶部画细实线；上方不够 count 行时画在区域自身顶部
        /// </summary>
        private static void SetTopNEnoughtBorder(Excel.Range area, int count)
        {
            Excel.Range band = GetPrevNoEnoughtRange(area, count);
            // The strip is used only when it really has count rows. Example: an area at row 3 with
            // count 5 has just 2 rows above it, so the line goes on the area's own top edge.
            Excel.Range target = band != null && band.Rows.Count >= count ? band : area;
            SetEdge(target.EntireRow, XlBordersIndex.xlEdgeTop);
        }

        /// <summary>
        /// 在区域左侧 count 列构成的条带左边画细实线；左侧不够 count 列时画在区域自身左边
        /// </summary>
        private static void SetLeftNEnoughtBorder(Excel.Range area, int count)
        {
            Excel.Range band = GetPrevNoEnoughtRange(area, count);
            // Same rule for columns: if fewer than count columns lie to the left, the line goes on
            // the area's own left edge.
            Excel.Range target = band != null && band.Columns.Count >= count ? band : area;
            SetEdge(target.EntireColumn, XlBordersIndex.xlEdgeLeft);
        }

        private static void SetEdge(Excel.Range range, XlBordersIndex edge)
        {
            // Limiting the entire row or column to the used range keeps the border off empty
            // cells. When there is no overlap, the whole range gets the border.
            Excel.Range used = ExcelWebPageHelperColorExtensions.UsedPart(range) ?? range;
            Border border = used.Borders[edge];
            border.LineStyle = XlLineStyle.xlContinuous;
            border.Weight = XlBorderWeight.xlThin;
        }

        /// <summary>整列区域（或比宽度更高的列选区）按列处理，其余按行处理</summary>
        private static bool IsColumnArea(Excel.Range area)
        {
            Excel.Worksheet ws = area.Worksheet;
            // A whole-sheet selection covers every column, so it is handled as rows even though it
            // also covers every row.
            if (area.Columns.Count == ws.Columns.Count) return false;
            return area.Rows.Count == ws.Rows.Count;
        }
    }

    /// <summary>
    /// 行/列条带的颜色扩展
    /// </summary>
    internal static class ExcelWebPageHelperColorExtensions
    {
        /// <summary>
        /// 把条带的底色写实：singleColor 为 true 时整块取首格底色；否则每行（整列区域为每列）取其首格底色铺满该行（列）。
        /// 只处理与已用区域相交的部分
        /// </summary>
        public static void ApplyColor(this Excel.Range band, bool singleColor)
        {
            // When the band does not touch the used range, nothing is coloured.
            Excel.Range used = UsedPart(band);
            if (used == null) return;

            foreach (Excel.Range area in used.Areas)
            {
                // In single-colour mode each area of the intersection takes its own first cell's
                // colour, so areas that are not contiguous can end up with different colours.
                if (singleColor)
                {
                    CopyFirstCellColor((Excel.Range)area.Cells[1, 1], area);
                    continue;
                }

                // This repeats IsColumnArea's rule on the band itself: column mode only when the
                // band covers every row but not every column.
                bool byColumn = band.Rows.Count == band.Worksheet.Rows.Count && band.Columns.Count != band.Worksheet.Columns.Count;
                foreach (Excel.Range line in byColumn ? area.Columns : area.Rows)
                {
                    CopyFirstCellColor((Excel.Range)line.Cells[1, 1], line);
                }
            }
        }

        /// <summary>
        /// 区域上方不足 count 行时，在最上方补插行，使区域上方至少有 count 行（插几行影响几行）
        /// </summary>
        public static void EnsureRowCount(this Excel.Range rows, int count)
        {
            // missing counts the rows still needed above the range. Example: range at row 3 with
            // count 5 gives 5 − 2 = 3, so rows 1 to 3 are inserted. At row 6 or lower the result
            // is below 1 and nothing is inserted.
            int missing = count - (rows.Row - 1);
            if (missing < 1) return;
            Excel.Worksheet ws = rows.Worksheet;
            // New rows go in at the top of the sheet, so everything below shifts down. Their
            // format is taken from the rows below them.
            ws.Range[ws.Rows[1], ws.Rows[missing]].EntireRow.Insert(XlInsertShiftDirection.xlShiftDown, XlInsertFormatOrigin.xlFormatFromRightOrBelow);
        }

        /// <summary>
        /// 区域左侧不足 count 列时，在最左侧补插列，使区域左侧至少有 count 列
        /// </summary>
        public static void EnsureColCount(this Excel.Range cols, int count)
        {
            // Column version of the same count: a range in column B with count 3 gives 3 − 1 = 2,
            // so columns A and B are inserted and the existing ones shift right.
            int missing = count - (cols.Column - 1);
            if (missing < 1) return;
            Excel.Worksheet ws = cols.Worksheet;
            ws.Range[ws.Columns[1], ws.Columns[missing]].EntireColumn.Insert(XlInsertShiftDirection.xlShiftToRight, XlInsertFormatOrigin.xlFormatFromRightOrBelow);
        }

        internal static Excel.Range UsedPart(Excel.Range range)
        {
            Excel.Worksheet ws = range.Worksheet;
            // Application.Intersect returns null when the range and the used range do not overlap.
            // Callers use that null to skip work.
            return ws.Application.Intersect(range, ws.UsedRange);
        }

        private static void CopyFirstCellColor(Excel.Range first, Excel.Range target)
        {
            object colorIndex = first.Interior.ColorIndex;
            // No fill is copied as an explicit xlColorIndexNone rather than as a Color value, so
            // unfilled source cells stay unfilled in the target.
            if (colorIndex is int index && index == (int)XlColorIndex.xlColorIndexNone)
            {
                target.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
                return;
            }
            target.Interior.Color = first.Interior.Color;
        }
    }
}
