/*
 * Two Excel worksheet functions, registered through Excel-DNA, sum or count the cells whose fill
 * colour equals that of one reference cell, reading colours through the Excel COM object model.
 * Each function turns its arguments into Range objects with RefToRange, trims the range to the
 * sheet's used range and narrows it to visible cells. It then visits each cell of each area and
 * compares Interior.Color with the reference colour. The sum first keeps only cells holding
 * numbers, whether typed constants or formula results. Cell caps bound the work, and the Range
 * objects each function creates are passed to Release in finally blocks.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System;
using System.Runtime.InteropServices;
using XlCall = ExcelDna.Integration.XlCall;

namespace ClipWiseUDF
{
    public static class EasyTableFunctions
    {
        // ---- 上限（避免超大选区卡死/内存暴涨） ----
        private const long MAX_NUMERIC_CELLS = 200_000;
        private const long MAX_COLOR_COUNT_CELLS = 300_000;

        /// <summary>
        /// Reads the Excel-DNA host object and casts it to the interop Application on each access.
        /// </summary>
        private static Application App => (Application)ExcelDnaUtil.Application;

        // ---------- 只读：颜色求和 ----------
        [ExcelFunction(
            Name = "颜色求和",
            Description = "对求和区内与参照单元格填充颜色相同的单元格求和，仅统计数值；默认仅可见单元格。",
            Category = "大眼夹",
            HelpTopic = "https://help.example/udf/color-sum")]
        public static object 颜色求和(
            [ExcelArgument(Description = "参照颜色（单个单元格）。", Name = "参照颜色", AllowReference = true)] object refColor,
            [ExcelArgument(Description = "要求和的单元格区域（可多区域；仅统计数值）。", Name = "求和区", AllowReference = true)] object sumRange)
        {
            // Declared outside the try so that the finally block can release whichever ranges were
            // assigned before a failure.
            Range rRef = null, rSum = null, used = null;
            try
            {
                var xlApp = App;
                rRef = RefToRange(refColor);
                rSum = RefToRange(sumRange);
                if (rRef == null || rSum == null) return ExcelError.ExcelErrorRef;

                // The reference must be exactly one cell, otherwise #VALUE! is returned.
                if (rRef.CountLarge != 1) return ExcelError.ExcelErrorValue;
                double target = (double)rRef.Interior.Color;

                rSum = IntersectWithUsed(rSum);
                used = GetNumericCells(rSum);
                // Null means SpecialCells found no numeric constants and no numeric formula
                // results, so the total is 0.
                if (used == null) return 0d;
                used = TryVisibleOnly(used);

                // The cap applies to the numeric visible cells, not to the raw selection. For
                // example, a whole column holding 50 numbers passes.
                if ((long)used.CountLarge > MAX_NUMERIC_CELLS)
                    return ExcelError.ExcelErrorNA;

                double sum = 0;
                foreach (Range area in used.Areas)
                {
                    // Value2 of a one-cell area is a scalar rather than an array, so that case is
                    // handled just below.
                    object raw = area.Value2;
                    var vals = raw as object[,];
                    if (vals == null)
                    {
                        if (raw is double dVal)
                        {
                            double ic;
                            // Reading the colour may throw. NaN then makes the match fail, so the
                            // cell is skipped.
                            try { ic = (double)area.Interior.Color; } catch { ic = double.NaN; }
                            if (!double.IsNaN(ic) && ic == target) sum += dVal;
                        }
                        Release(area);
                        continue;
                    }

                    int rows = area.Rows.Count;
                    int cols = area.Columns.Count;
                    // Cells are reached by offsetting from the top-left cell, where array index
                    // (r, c) maps to offset (r-1, c-1). For example, vals[2,3] is one row down and
                    // two columns right.
                    Range topLeft = area.Cells[1, 1];
                    try
                    {
                        for (int r = 1; r <= rows; r++)
                            for (int c = 1; c <= cols; c++)
                            {
                                var v = vals[r, c];
                                // Any value that is not a double is skipped, and its colour is
                                // never read.
                                if (!(v is double vd)) continue;
                                Range cell = null;
                                try
                                {
                                    cell = topLeft.get_Offset(r - 1, c - 1);
                                    if ((double)cell.Interior.Color == target)
                                        sum += vd;
                                }
                                finally { if (cell != null) Release(cell); }
                            }
                    }
                    finally
                    {
                        if (topLeft != null) Release(topLeft);
                        Release(area);
                    }
                }
                return sum;
            }
            catch (COMException) { return ExcelError.ExcelErrorNA; }
            catch { return ExcelError.ExcelErrorValue; }
            finally
            {
                if (used != null) Release(used);
                if (rSum != null) Release(rSum);
                if (rRef != null) Release(rRef);
            }
        }

        // ---------- 只读：颜色计数 ----------
        [ExcelFunction(
            Name = "颜色计数",
            Description = "统计区域内与参照单元格填充颜色相同的单元格数量；默认仅可见单元格。",
            Category = "大眼夹",
            HelpTopic = "https://help.example/udf/color-count")]
        public static object 颜色计数(
            [ExcelArgument(Description = "参照颜色（单个单元格）。", Name = "参照颜色", AllowReference = true)] object refColor,
            [ExcelArgument(Description = "统计的单元格区域（可多区域）。", Name = "统计区", AllowReference = true)] object countRange)
        {
            // Same flow as the sum, minus the numeric filter, so empty or text cells with a
            // matching fill are counted too.
            Range rRef = null, rCount = null;
            try
            {
                var xlApp = App;
                rRef = RefToRange(refColor);
                rCount = RefToRange(countRange);
                if (rRef == null || rCount == null) return ExcelError.ExcelErrorRef;

                if (rRef.CountLarge != 1) return ExcelError.ExcelErrorValue;
                double target = (double)rRef.Interior.Color;

                rCount = IntersectWithUsed(rCount);
                rCount = TryVisibleOnly(rCount);

                // The cap is higher than the sum's, because no cell values are read here.
                if ((long)rCount.CountLarge > MAX_COLOR_COUNT_CELLS)
                    return ExcelError.ExcelErrorNA;

                long count = 0;
                foreach (Range area in rCount.Areas)
                {
                    int rows = area.Rows.Count;
                    int cols = area.Columns.Count;

                    Range topLeft = area.Cells[1, 1];
                    try
                    {
                        for (int r = 1; r <= rows; r++)
                            for (int c = 1; c <= cols; c++)
                            {
                                Range cell = null;
                                try
                                {
                                    cell = topLeft.get_Offset(r - 1, c - 1);
                                    // Each cell gets its own COM Range and colour read, so the
                                    // cost grows with the cell count.
                                    if ((double)cell.Interior.Color == target) count++;
                                }
                                finally { if (cell != null) Release(cell); }
                            }
                    }
                    finally
                    {
                        if (topLeft != null) Release(topLeft);
                        Release(area);
                    }
                }
                // Returned as a double because Excel holds numbers as doubles.
                return (double)count;
            }
            catch (COMException) { return ExcelError.ExcelErrorNA; }
            catch { return ExcelError.ExcelErrorValue; }
            finally
            {
                if (rCount != null) Release(rCount);
                if (rRef != null) Release(rRef);
            }
        }

        // ---------- helpers ----------
        private static void Release(object o)
        {
            // Drops the runtime wrapper's reference to the COM object. Values that are not COM
            // objects are ignored.
            if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
        }

        /// <summary>
        /// A null result tells callers the argument could not be turned into a range, and they then
        /// return #REF!.
        /// </summary>
        private static Range RefToRange(object arg)
        {
            if (arg == null || arg is ExcelMissing || arg is ExcelEmpty) return null;
            if (arg is Range rng) return rng;

            if (arg is ExcelReference xr)
            {
                var ws = ResolveWorksheet(App, xr);
                // ExcelReference indices are zero-based while Cells is one-based, so 1 is added.
                // For example, RowFirst 0 becomes row 1.
                int r1 = xr.RowFirst + 1, r2 = xr.RowLast + 1;
                int c1 = xr.ColumnFirst + 1, c2 = xr.ColumnLast + 1;
                return ws.Range[ws.Cells[r1, c1], ws.Cells[r2, c2]];
            }

            if (arg is string s && !string.IsNullOrWhiteSpace(s))
            {
                // A non-blank string is treated as an address for Application.Range. If it does
                // not resolve, null is returned.
                try { return App.Range[s]; } catch { return null; }
            }
            return null;
        }

        private static Worksheet ResolveWorksheet(Application xlApp, ExcelReference xr)
        {
            try
            {
                // The sheet name may carry a bracketed workbook prefix and surrounding single
                // quotes. Both are stripped to leave the bare name used for lookup.
                var addr = Convert.ToString(XlCall.Excel(XlCall.xlSheetNm, xr)) ?? string.Empty;
                int lb = addr.LastIndexOf(']');
                if (lb >= 0 && lb < addr.Length - 1) addr = addr.Substring(lb + 1);
                if (addr.Length >= 2 && addr[0] == '\'' && addr[addr.Length - 1] == '\'')
                    addr = addr.Substring(1, addr.Length - 2);

                // The active workbook is tried first, then each open workbook in turn. The first
                // one with a sheet of that name wins.
                try { return xlApp.ActiveWorkbook.Worksheets[addr] as Worksheet; } catch { /* 忽略 */ }

                foreach (Workbook wb in xlApp.Workbooks)
                {
                    try { var ws = wb.Worksheets[addr] as Worksheet; if (ws != null) return ws; } catch { }
                }
            }
            catch { }

            // When no workbook has the name, or anything above throws, the active sheet is used
            // instead.
            return (Worksheet)xlApp.ActiveSheet;
        }

        private static Range IntersectWithUsed(Range r)
        {
            try
            {
                var ws = r.Worksheet;
                var used = ws.UsedRange;
                // Intersect gives null when the two ranges do not overlap, and the untrimmed range
                // is then kept.
                var inter = App.Intersect(r, used);
                return inter ?? r;
            }
            catch { return r; }
        }

        private static Range GetNumericCells(Range r)
        {
            Range vals = null;
            // SpecialCells throws when nothing matches, so each lookup is guarded separately. A
            // failed lookup simply contributes no cells.
            try { vals = r.SpecialCells(XlCellType.xlCellTypeConstants, XlSpecialCellsValue.xlNumbers); } catch { }
            try
            {
                var forms = r.SpecialCells(XlCellType.xlCellTypeFormulas, XlSpecialCellsValue.xlNumbers);
                // The union merges numeric constants and numeric formula results into one
                // multi-area range.
                vals = vals == null ? forms : App.Union(vals, forms);
            }
            catch { }
            return vals;
        }

        private static Range TryVisibleOnly(Range r)
        {
            try
            {
                // Drops cells in hidden rows or columns. On failure the full range comes back, so
                // hidden cells are then included.
                var vis = r.SpecialCells(XlCellType.xlCellTypeVisible);
                return vis ?? r;
            }
            catch { return r; }
        }
    }
}
