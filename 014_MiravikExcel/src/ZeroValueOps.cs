/*
 * Finds cells that hold or show zero in an Excel range, then clears them, selects them, or changes
 * how they display through number formats. Each public operation narrows the scope to its visible
 * part and works area by area. For each area it builds boolean masks for numeric zeros, formula
 * results of zero and text that reads as zero. These masks are ORed into a hit mask, and that is
 * ANDed with an editability mask to get the writable cells. The masks are compressed into
 * rectangles, split around merged cells, and turned into A1 addresses or sub-ranges for the Excel
 * calls. COM Range objects made along the way are released in finally blocks, except the range
 * LocateZeros returns, which passes to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;

using Miravik.Common;

using Miravik.Excel.RangeEngine;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;

namespace Miravik.Excel
{
    // 零值识别/删除；独立实现，不依赖 VBA
    // 基于 RangeEngine：RangeReader 读值/公式，MaskComposer 组装命中掩码，EditabilityMask 交集可编辑，AreaCompactor 压成若干矩形，格式 NumberFormat 隐藏
    public sealed class ZeroValueOps
    {
        /// <summary>
        /// Crossing this cell count only writes a log line in GetSupportedVisibleRange; processing
        /// still continues over the whole range.
        /// </summary>
        private const long MaxZeroValueCells = 200000;
        /// <summary>
        /// Area-count threshold used only for logging; a scope with more areas is still processed
        /// one area at a time.
        /// </summary>
        private const int MaxZeroValueAreas = 1000;
        /// <summary>
        /// Threshold on the number of A1 fragments in LocateZeros; exceeding it only logs that the
        /// union is built in more batches.
        /// </summary>
        private const int MaxZeroValueLocateAreas = 1000;

        /// <summary>
        /// Matching options for every operation. All three Include flags default to true, and a
        /// cell matches when any enabled test matches.
        /// </summary>
        public sealed class ZeroCriteria
        {
            /// <summary>
            /// Passed straight to EditabilityMask.Build, so its effect on which cells count as
            /// writable is decided there.
            /// </summary>
            public bool StrictProtection;
            public bool IncludeFormulaZeros = true;
            public bool IncludeDisplayZeros = true;
            public bool IncludeNumericZeros = true;
            /// <summary>
            /// Absolute tolerance handed to MaskComposer.IsZero and written into the display-only
            /// number format as the boundary value.
            /// </summary>
            public double ZeroTolerance = 1e-9;
            /// <summary>
            /// Cell-count ceiling for reading each cell's Text one by one; null turns per-cell
            /// probing off and always uses the value-based approximation.
            /// </summary>
            public int? DisplayProbeLimit = 5000;
        }

        /// <summary>
        /// 将JSON字符串反序列化为ZeroCriteria对象
        /// </summary>
        /// <param name="json">包含零值判定条件的JSON字符串数组</param>
        /// <returns>根据JSON转换得到的ZeroCriteria对象，解析失败时返回默认配置实例</returns>
        public static ZeroCriteria FromJsonString(string json)
        {
            // Starts from the defaults, so a null result, an empty array or any exception leaves
            // all three Include flags true.
            ZeroCriteria crit = new ZeroCriteria();
            try
            {
                string[] arr = JsonConvert.DeserializeObject<string[]>(json);
                // A non-empty array replaces all three flags at once: a label that is absent
                // switches its test off. An array with none of the labels therefore disables every
                // test, and BuildHitMask then returns null for each area.
                if (arr != null && arr.Length > 0)
                {
                    // Labels must match exactly, including the space before 0; any other strings
                    // in the array are ignored.
                    crit.IncludeFormulaZeros = arr.Contains("公式为 0");
                    crit.IncludeDisplayZeros = arr.Contains("显示为 0");
                    crit.IncludeNumericZeros = arr.Contains("数值为 0");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("解析 ZeroCriteria 出错，使用默认值: " + ex.Message);
            }
            return crit;
        }

        /// <summary>
        /// 获取Range对象的区域尺寸（行数、列数）
        /// </summary>
        /// <param name="area">需要获取尺寸的Excel区域对象</param>
        /// <returns>包含区域行数与列数的元组（行数, 列数），可用于替代Worksheet或Range的UsedRange获取操作</returns>
        private static (int rows, int cols) GetAreaDimensions(Range area)
        {
            // A null area yields (0, 0), which BuildHitMask treats as nothing to do.
            Range rows = area?.Rows;
            Range cols = area?.Columns;

            return (
                rows == null ? 0 : GetDimensionCount(rows, "行数"),
                cols == null ? 0 : GetDimensionCount(cols, "列数"));
        }

        private static int GetDimensionCount(Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
            {
                return 0;
            }

            try
            {
                // The checked cast turns an over-large count into an OverflowException, which the
                // catch below maps to the same protective value as a read failure.
                return checked((int)ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName));
            }
            catch (Exception ex)
            {
                LogHelper.Info("ZeroValueOps.GetDimensionCount 读取选区大小失败，按保护值处理: " + ex.Message);
                // int.MaxValue stands for "size unknown or too large" rather than a real count;
                // callers that loop up to this value rely on their own caps, such as the 64-cell
                // sample in GuessCommonDecimals.
                return int.MaxValue;
            }
        }

        /// <summary>
        /// Clamps a 64-bit size to int: zero or negative gives 0, values that fit pass through, and
        /// anything larger is logged and returned as int.MaxValue.
        /// </summary>
        private static int ToSafeDimension(long value, string dimensionName)
        {
            if (value <= 0)
            {
                return 0;
            }

            if (value <= int.MaxValue)
            {
                return Convert.ToInt32(value);
            }

            LogHelper.Info(string.Format("零值操作{0}过大，已按不可处理区域跳过: {1}", dimensionName, value));
            return int.MaxValue;
        }

        private static int GetAreaCount(Range range)
        {
            // Null range or null Areas gives 0, so the 1-based loops in the public methods do not
            // run.
            return range?.Areas?.Count ?? 0;
        }


        private static Range GetArea(Range range, int index)
        {
            // Excel's Areas collection is 1-based, which is why callers loop from 1 to
            // GetAreaCount inclusive.
            return range?.Areas?[index];
        }

        /// <summary>
        /// Returns long.MaxValue for a null range or a failed read. This pushes the value past
        /// MaxZeroValueCells, so it shows up in the log instead of passing silently.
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
                LogHelper.Info("ZeroValueOps.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// row and column are 1-based offsets inside range. The cell is found by absolute A1
        /// address on the worksheet rather than by indexing the range.
        /// </summary>
        private static Range GetRangeCell(Range range, int row, int column)
        {
            Worksheet ws = range?.Worksheet;
            if (ws == null)
            {
                return null;
            }

            // Example: range starting at C5 (row 5, column 3), offset (2, 3) gives row 6, column
            // 5, that is address E6.
            int absoluteRow = range.Row + row - 1;
            int absoluteColumn = range.Column + column - 1;
            string address = BuildCellAddress(absoluteRow, absoluteColumn);
            return ws.Range[address];
        }

        private static Worksheet GetWorksheet(Range range, string operationName)
        {
            try
            {
                return range?.Worksheet;
            }
            catch (Exception ex)
            {
                LogHelper.Info(operationName + "获取工作表失败，已跳过: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Joins the column letters with the row number formatted in the invariant culture, so the
        /// address is not affected by locale digit formatting.
        /// </summary>
        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. Zero or negative
        /// returns an empty string.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            string address = string.Empty;
            while (column > 0)
            {
                // Decrementing first makes 26 map to Z rather than carrying. Trace for 28: 27
                // gives B and leaves 1, then 0 gives A, so the result is AB.
                column--;
                address = ((char)('A' + (column % 26))) + address;
                column /= 26;
            }

            return address;
        }


        // 删除零值：清除可编辑的命中单元格内容，返回清除数量
        public int DeleteZeros(Microsoft.Office.Interop.Excel.Application app, Range scope, ZeroCriteria criteria)
        {
            // Any missing argument returns 0 before any Excel state is touched or the app context
            // is entered.
            if (app == null || scope == null || criteria == null) return 0;

            int deletedCount = 0;

            using (new ExcelAppContext(app))
            {
                Worksheet ws = null;
                Range visibleScope = null;
                try
                {
                    ws = GetWorksheet(scope, "删除零值");
                    if (ws == null)
                    {
                        return 0;
                    }

                    // The caller owns the returned visible range and releases it in the finally
                    // block below. A null result means the visible part could not be obtained or
                    // measured.
                    visibleScope = GetSupportedVisibleRange(scope, "删除零值");
                    if (visibleScope == null)
                    {
                        return 0;
                    }

                    List<string> addresses = new List<string>();
                    RangeReader reader = new RangeReader(ws);
                    int areaCount = GetAreaCount(visibleScope);
                    // Each area is masked on its own, so rectangle coordinates are offset by that
                    // area's own Row and Column.
                    for (int idx = 1; idx <= areaCount; idx++)
                    {
                        Range area = GetArea(visibleScope, idx);
                        // A null context means the area is empty or every test is disabled.
                        // WriteMask excludes cells that are not editable, so protected zeros are
                        // counted but never cleared.
                        MaskContext mc = BuildHitMask(area, reader, criteria);
                        if (mc == null || mc.WriteMask == null)
                        {
                            continue;
                        }

                        // The count comes from the write mask before rectangles are widened to
                        // merged areas, so it reflects matched cells rather than every cell
                        // ClearContents touches.
                        deletedCount += CountTrue(mc.WriteMask);
                        List<Rect> rects = AreaCompactor.Compress(mc.WriteMask, area.Row, area.Column);
                        if (rects == null || rects.Count == 0)
                        {
                            continue;
                        }

                        // Rectangles are split along merged-cell boundaries before being turned
                        // into addresses, so a merge is not cut by a partial address.
                        rects = MergeGuard.SliceByMerge(ws, rects);
                        for (int ri = 0; ri < rects.Count; ri++)
                        {
                            addresses.Add(ExcelUtil.RectToA1(rects[ri]));
                        }
                    }

                    if (addresses.Count == 0)
                    {
                        return 0;
                    }

                    // Addresses are adjusted to whole merged areas only after all areas are
                    // collected, just before clearing.
                    addresses = MergeGuard.ExpandToMergeAreas(ws, addresses);
                    foreach (string address in addresses)
                    {
                        Range totalArea = null;
                        try
                        {
                            totalArea = ws.Range[address];
                            // ClearContents removes values and formulas but keeps formats. Each
                            // address gets its own Range, which is released even if clearing
                            // fails.
                            totalArea.ClearContents();
                        }
                        finally { ReleaseRange(totalArea); }
                    }
                }
                finally
                {
                    ReleaseRange(visibleScope);
                }
            }

            return deletedCount;
        }

        // 定位零值：选中并返回命中区域与 filter 的交集；未命中时返回 null
        public Range LocateZeros(Microsoft.Office.Interop.Excel.Application app, Range scope, ZeroCriteria criteria, Range filter)
        {
            // filter is required as well, because the located union is always intersected with it
            // before selection.
            if (app == null || scope == null || criteria == null || filter == null) return null;

            using (new ExcelAppContext(app))
            {
                Worksheet ws = null;
                Range visibleScope = null;
                Range totalUnion = null;
                Range result = null;
                List<Range> temporaryUnions = null;
                HashSet<int> temporaryUnionIds = null;
                bool resultOwned = false;
                try
                {
                    ws = GetWorksheet(scope, "定位零值");
                    if (ws == null)
                    {
                        return null;
                    }

                    visibleScope = GetSupportedVisibleRange(scope, "定位零值");
                    if (visibleScope == null)
                    {
                        return null;
                    }

                    List<string> addresses = new List<string>();
                    RangeReader reader = new RangeReader(ws);
                    int areaCount = GetAreaCount(visibleScope);
                    for (int idx = 1; idx <= areaCount; idx++)
                    {
                        Range area = GetArea(visibleScope, idx);
                        MaskContext mc = BuildHitMask(area, reader, criteria);
                        if (null == mc)
                        {
                            continue;
                        }

                        // Uses HitMask rather than WriteMask, so locked or protected zero cells
                        // are still located and selected even though other operations would not
                        // modify them.
                        List<Rect> rects = AreaCompactor.Compress(mc.HitMask, area.Row, area.Column);
                        if (rects == null || rects.Count == 0)
                        {
                            continue;
                        }

                        rects = MergeGuard.SliceByMerge(ws, rects);
                        for (int ri = 0; ri < rects.Count; ri++)
                        {
                            addresses.Add(ExcelUtil.RectToA1(rects[ri]));
                        }
                    }

                    if (addresses.Count == 0)
                    {
                        return null;
                    }

                    addresses = MergeGuard.ExpandToMergeAreas(ws, addresses);
                    // Exceeding the threshold only logs a warning; the loop below still processes
                    // every address.
                    if (addresses.Count > MaxZeroValueLocateAreas)
                    {
                        LogHelper.Info(string.Format(
                            "定位零值命中区域包含 {0} 个碎片，将分批回选，执行时间可能较长。",
                            addresses.Count));
                    }

                    // Builds the union from comma-joined address strings, at most 256 fragments
                    // per string. Example: 600 addresses give batches of 256, 256 and 88.
                    const int UnionBatchSize = 256;
                    for (int start = 0; start < addresses.Count; start += UnionBatchSize)
                    {
                        int count = Math.Min(UnionBatchSize, addresses.Count - start);
                        string batch = string.Join(",", addresses.GetRange(start, count).ToArray());
                        Range chunk = ws.Range[batch];
                        // Every chunk and every intermediate union is recorded so the finally
                        // block can release it. Intermediate unions replaced in later iterations
                        // are released there too.
                        AddOwnedUnionRange(chunk, ref temporaryUnions, ref temporaryUnionIds);
                        Range candidate = totalUnion == null
                            ? chunk
                            : app.Union(totalUnion, chunk);
                        // On the first batch candidate is the same object as chunk. The identity
                        // set in AddOwnedUnionRange keeps it from being recorded, and so released,
                        // twice.
                        AddOwnedUnionRange(candidate, ref temporaryUnions, ref temporaryUnionIds);
                        totalUnion = candidate;
                        // A union whose area count is zero or cannot be read stops the whole
                        // locate and returns null, rather than selecting a partial result.
                        if (!HasSupportedAreaCount(totalUnion))
                        {
                            return null;
                        }
                    }
                    if (totalUnion == null)
                    {
                        return null;
                    }

                    // Intersect returns null when the hits and filter do not overlap, which is the
                    // not-found result.
                    result = app.Intersect(totalUnion, filter);
                    if (result == null || !HasSupportedAreaCount(result))
                    {
                        return null;
                    }

                    result.Select();
                    // Marks the result as handed over to the caller, so the finally block does not
                    // release the range that is being returned.
                    resultOwned = true;
                    return result;
                }
                finally
                {
                    if (!resultOwned)
                    {
                        ReleaseRange(result);
                    }

                    // Owned unions are released after the result. The result comes from a separate
                    // Intersect call and is not in this list.
                    ReleaseOwnedUnionRanges(temporaryUnions);
                    ReleaseRange(visibleScope);
                }
            }
        }

        // 修改零值显示：将可编辑的零值命中格显示为指定文本（仅通过数字格式，不改数值）
        public int UpdateZeroDisplay(Microsoft.Office.Interop.Excel.Application app, Range scope, ZeroCriteria criteria, string displayText)
        {
            // Unlike LocateZeros, displayText may be null; the format builders then use a format
            // without a text zero section.
            if (app == null || scope == null || criteria == null) return 0;

            int modifiedCount = 0;

            using (new ExcelAppContext(app))
            {
                Worksheet ws = null;
                Range visibleScope = null;
                try
                {
                    ws = GetWorksheet(scope, "修改零值显示");
                    if (ws == null)
                    {
                        return 0;
                    }

                    visibleScope = GetSupportedVisibleRange(scope, "修改零值显示");
                    if (visibleScope == null)
                    {
                        return 0;
                    }

                    RangeReader reader = new RangeReader(ws);
                    RangeWriter writer = new RangeWriter(ws);
                    int areaCount = GetAreaCount(visibleScope);
                    for (int idx = 1; idx <= areaCount; idx++)
                    {
                        Range area = GetArea(visibleScope, idx);
                        MaskContext mc = BuildHitMask(area, reader, criteria);
                        if (mc == null || mc.WriteMask == null)
                        {
                            continue;
                        }

                        int hits = CountTrue(mc.WriteMask);
                        if (hits == 0)
                        {
                            continue;
                        }

                        bool applied = false;
                        // The number-format paths are used whenever numeric or formula zeros are
                        // enabled. The masked writer is tried first, and a per-rectangle fallback
                        // is used only if it throws.
                        if (criteria.IncludeNumericZeros || criteria.IncludeFormulaZeros)
                        {
                            applied = TryApplyZeroDisplayByNumberFormat(writer, area, mc.WriteMask, displayText);
                            if (applied)
                            {
                                modifiedCount += hits;
                                continue;
                            }

                            // Fallback that sets formats rectangle by rectangle and keeps the
                            // area's most common decimal count. It succeeds if at least one
                            // rectangle took a format.
                            applied = TryApplyZeroDisplayPerRectByNumberFormat(ws, area, mc.WriteMask, displayText);
                        }

                        // The tolerance-based display format is used only when display zeros are
                        // the sole enabled test.
                        if (!applied && criteria.IncludeDisplayZeros && !criteria.IncludeNumericZeros && !criteria.IncludeFormulaZeros)
                        {
                            applied = TryApplyDisplayZeroFormat(writer, area, mc.WriteMask, displayText, criteria);
                        }

                        // Counts every hit in the area even when the per-rectangle path formatted
                        // only some rectangles.
                        if (applied)
                        {
                            modifiedCount += hits;
                        }
                    }
                }
                finally
                {
                    ReleaseRange(visibleScope);
                }
            }

            return modifiedCount;
        }

        // 统计和并集都要求 AreaCount；不可投影的联合区中止该零值操作。
        private static Range GetSupportedVisibleRange(Range scope, string operationName)
        {
            // ExcelUtil.TryVisible supplies the range actually processed; when it yields null the
            // operation stops with nothing done.
            Range visibleScope = ExcelUtil.TryVisible(scope);
            if (visibleScope == null)
            {
                return null;
            }

            // Tracks whether ownership passed to the caller. If reading counts throws, the finally
            // block releases the visible range so it does not leak.
            bool returned = false;
            try
            {
                // The area count read here also serves as a probe: a failure lands in the catch
                // below and aborts the operation.
                int areaCount = GetAreaCount(visibleScope);
                if (areaCount > MaxZeroValueAreas)
                {
                    LogHelper.Info(string.Format(
                        "{0} visible range has {1} areas and will be processed sequentially.",
                        operationName,
                        areaCount));
                }

                // The cell count is only compared against the log threshold; large ranges continue
                // to be processed.
                long cellCount = GetRangeCellCount(visibleScope);
                if (cellCount > MaxZeroValueCells)
                {
                    LogHelper.Info(string.Format(
                        "{0}区域包含 {1:N0} 个单元格，超过提示阈值 {2:N0}，将继续顺序处理。",
                        operationName,
                        cellCount,
                        MaxZeroValueCells));
                }

                returned = true;
                return visibleScope;
            }
            catch (Exception ex)
            {
                LogHelper.Info(operationName + "统计区域大小失败，已跳过: " + ex.Message);
                return null;
            }
            finally
            {
                if (!returned)
                {
                    ReleaseRange(visibleScope);
                }
            }
        }

        private static bool HasSupportedAreaCount(Range range)
        {
            try
            {
                // Zero areas are treated like a failure, so an empty union or intersection is
                // never selected.
                return GetAreaCount(range) > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("统计零值区域数量失败，已跳过操作: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates the list and set on first use; that is why they are passed by ref from
        /// LocateZeros, which starts them as null.
        /// </summary>
        private static void AddOwnedUnionRange(Range range, ref List<Range> ranges, ref HashSet<int> rangeIds)
        {
            if (range == null)
            {
                return;
            }

            if (ranges == null)
            {
                ranges = new List<Range>();
            }

            if (rangeIds == null)
            {
                rangeIds = new HashSet<int>();
            }

            // RuntimeHelpers.GetHashCode gives an identity hash that ignores any Equals override.
            // It keys the object reference itself, not the cells it covers.
            int rangeId = RuntimeHelpers.GetHashCode(range);
            if (rangeIds.Add(rangeId))
            {
                ranges.Add(range);
            }
        }

        private static void ReleaseOwnedUnionRanges(List<Range> ranges)
        {
            if (ranges == null)
            {
                return;
            }

            // Releases from newest to oldest. Each release is wrapped separately, so one failure
            // does not stop the rest.
            for (int idx = ranges.Count - 1; idx >= 0; idx--)
            {
                try
                {
                    ReleaseRange(ranges[idx]);
                }
                catch (Exception ex)
                {
                    LogHelper.Info("释放定位零值临时区域失败: " + ex.Message);
                }
            }
        }

        private static void ReleaseRange(Range range)
        {
            // Skips nulls and objects that are not COM wrappers, so ReleaseComObject is only
            // called on runtime-callable wrappers.
            if (range == null || !Marshal.IsComObject(range))
            {
                return;
            }

            try
            {
                // Decrements the wrapper's reference count; a failure is logged and swallowed so
                // release never interrupts the calling operation.
                Marshal.ReleaseComObject(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("释放零值操作临时区域失败: " + ex.Message);
            }
        }

        private bool TryApplyZeroDisplayPerRectByNumberFormat(Worksheet ws, Range area, bool[,] writeMask, string displayText)
        {
            if (ws == null || area == null || writeMask == null)
            {
                return false;
            }

            string escapedText;
            bool hasDisplayText;
            // Null display text yields a format with no zero section. An empty string still counts
            // as display text and becomes an empty quoted literal, so zeros appear blank.
            if (displayText == null)
            {
                escapedText = "";
                hasDisplayText = false;
            }
            else
            {
                // Wraps the text in double quotes and doubles any quote inside it. Example: Zero
                // becomes "Zero" in the format string.
                escapedText = "\"" + displayText.Replace("\"", "\"\"") + "\"";
                hasDisplayText = true;
            }

            // Keeps the area's prevailing decimal places in the positive and negative sections.
            // Example: decimals 2 and text N/A give 0.00;-0.00;"N/A".
            int decimals = GuessCommonDecimals(area);
            string decimalPart = decimals > 0 ? ("." + new string('0', decimals)) : "";
            string zeroPart = decimals > 0 ? ("0" + decimalPart) : "0";
            string posPart = zeroPart;
            string negPart = "-" + zeroPart;

            // Sections are positive;negative;zero, so only zero values pick up the text and
            // nonzero values stay numeric.
            string fmt = hasDisplayText
                ? (posPart + ";" + negPart + ";" + escapedText)
                : (posPart + ";@");

            try
            {
                int baseRow = area.Row;
                int baseCol = area.Column;
                // Rebuilds rectangles from the write mask relative to the area's top-left cell,
                // then splits them at merges like the other paths.
                List<Rect> rects = AreaCompactor.Compress(writeMask, baseRow, baseCol);
                rects = MergeGuard.SliceByMerge(ws, rects);

                int applied = 0;
                foreach (Rect r in rects)
                {
                    Range sub = null;
                    try
                    {
                        // A null sub-range skips the rectangle. The finally block still runs on
                        // continue, so every sub-range obtained is released.
                        sub = ExcelUtil.MakeSubRange(ws, area, r);
                        if (sub == null)
                        {
                            continue;
                        }

                        // First attempt uses NumberFormat. On failure the block below tries
                        // NumberFormat once more and then NumberFormatLocal, and logs each
                        // failure.
                        try
                        {
                            sub.NumberFormat = fmt;
                            applied++;
                            continue;
                        }
                        catch (Exception ex1)
                        {
                            LogHelper.Info("零值格式设置 NumberFormat 失败，继续尝试本地格式: " + ex1.Message);
                        }

                        try
                        {
                            try
                            {
                                sub.NumberFormat = fmt;
                                applied++;
                                continue;
                            }
                            catch (Exception ex1)
                            {
                                LogHelper.Info("零值格式设置 NumberFormat 重试失败，继续尝试 NumberFormatLocal: " + ex1.Message);
                            }

                            try
                            {
                                sub.NumberFormatLocal = fmt;
                                applied++;
                                continue;
                            }
                            catch (Exception ex2)
                            {
                                LogHelper.Error("零值格式设置 NumberFormatLocal 失败: " + ex2.Message, ex2);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("零值格式设置分片失败: " + ex.Message, ex);
                        }
                    }
                    catch (Exception inner)
                    {
                        LogHelper.Info("零值格式设置单片失败，继续处理: " + inner.Message);
                    }
                    finally
                    {
                        ReleaseRange(sub);
                    }
                }

                // Reports success when at least one rectangle took the format. Failed rectangles
                // keep their old format.
                return applied > 0;
            }
            catch (Exception outer)
            {
                LogHelper.Info("零值格式设置失败: " + outer.Message);
                return false;
            }
        }

        private int GuessCommonDecimals(Range area)
        {
            Dictionary<int, int> hist = new Dictionary<int, int>();
            int cells = 0;
            // Reads NumberFormatLocal, not NumberFormat, so decimal detection runs on the local
            // form of each format.
            var (rows, cols) = GetAreaDimensions(area);
            for (int rr = 1; rr <= rows && cells < 64; rr++)
            {
                // Samples at most 64 cells in row-major order; cells is checked in both loop
                // conditions. Example: with 10 columns, rows 1 to 6 give 60 cells and row 7 gives
                // 4 more.
                for (int cc = 1; cc <= cols && cells < 64; cc++, cells++)
                {
                    string nf = null;
                    Range cell = null;
                    try
                    {
                        cell = GetRangeCell(area, rr, cc);
                        nf = Convert.ToString(cell?.NumberFormatLocal);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("零值小数位格式抽样失败，按默认小数位处理: " + ex.Message);
                        nf = null;
                    }
                    finally
                    {
                        ReleaseRange(cell);
                    }

                    // A cell whose format could not be read gives null, and ParseDecimals then
                    // counts it as zero decimals.
                    int d = ParseDecimals(nf);
                    if (!hist.ContainsKey(d)) hist[d] = 0;
                    hist[d]++;
                }
            }
            if (hist.Count == 0) return 0;
            // Picks the most frequent decimal count in the sample; with no sampled cells, such as
            // a zero-size area, the result is 0.
            return hist.OrderByDescending(kv => kv.Value).First().Key;
        }

        private int ParseDecimals(string numberFormatLocal)
        {
            if (string.IsNullOrEmpty(numberFormatLocal)) return 0;
            // Looks for a 0 followed directly by a period and counts the zeros after it. Example:
            // #,##0.00 gives 2, 0.### gives 0, and General gives 0.
            int idx = numberFormatLocal.IndexOf('0');

            // Keep searching for a decimal separator after the integer placeholder.
            while (idx >= 0 && idx + 1 < numberFormatLocal.Length)
            {
                int i = idx;
                // Only an ASCII period is treated as the separator; a 0.# pattern counts nothing
                // here and the search moves to the next 0.
                if (i + 1 < numberFormatLocal.Length && numberFormatLocal[i + 1] == '.')
                {
                    int j = i + 2, cnt = 0;
                    while (j < numberFormatLocal.Length && numberFormatLocal[j] == '0') { cnt++; j++; }
                    if (cnt > 0) return cnt;
                }

                idx = numberFormatLocal.IndexOf('0', idx + 1);
            }
            return 0;
        }

        /// <summary>
        /// HitMask holds every matched cell; EditMask is the editability mask; WriteMask is their
        /// intersection. Used for selection, blocking writes, and clearing or formatting.
        /// </summary>
        private sealed class MaskContext
        {
            public bool[,] HitMask;
            public bool[,] EditMask;
            public bool[,] WriteMask;
        }

        // 按分量（当前区域地址）分别构造掩码，不做列重建，也不依赖外部处理
        private MaskContext BuildHitMask(Range area, RangeReader reader, ZeroCriteria criteria)
        {
            // A zero-size area returns null, so callers skip it and nothing is read from Excel.
            var (rows, cols) = GetAreaDimensions(area);
            if (rows == 0 || cols == 0) return null;

            // The values are read once and reused by the numeric, formula and display tests.
            object[,] vals = reader.ReadValues(area);
            object[,] fmls = null;  // 按需读取公式，避免无谓 COM 开销

            List<bool[,]> orTerms = new List<bool[,]>();

            if (criteria.IncludeNumericZeros)
            {
                bool[,] mNum = MaskComposer.IsZero(vals, criteria.ZeroTolerance);
                orTerms.Add(mNum);
            }

            if (criteria.IncludeFormulaZeros)
            {
                fmls = reader.ReadFormulas(area);
                // A formula zero needs both a value within tolerance and formula text that starts
                // with an equals sign. A typed constant 0, whose formula text is just 0, fails the
                // second test.
                bool[,] isZero = MaskComposer.IsZero(vals, criteria.ZeroTolerance);
                bool[,] fml = MaskComposer.FromPredicate(fmls, delegate (object v) {
                    string s = v as string;
                    return !string.IsNullOrEmpty(s) && s.Length > 0 && s[0] == '=';
                });
                // Formula zeros are a subset of numeric zeros; the two terms overlap when both
                // flags are on, and the OR below absorbs the overlap.
                bool[,] mFmlZero = MaskComposer.And(new bool[][,] { isZero, fml });
                orTerms.Add(mFmlZero);
            }

            if (criteria.IncludeDisplayZeros)
            {
                bool[,] mDisplay = BuildDisplayZeroMask(area, vals, criteria);
                if (mDisplay != null)
                {
                    orTerms.Add(mDisplay);
                }
            }

            // With every Include flag off there is nothing to match, and the area is skipped
            // rather than given an all-false mask.
            if (orTerms.Count == 0) return null;

            bool[,] m0 = MaskComposer.Or(orTerms.ToArray());

            // 可编辑交集（StrictProtection 时包含锁定判断）
            bool[,] mEditable = BuildEditableMask(area, rows, cols, criteria);
            // Cells that cannot be edited drop out of WriteMask but stay in HitMask.
            bool[,] mWritable = MaskComposer.And(m0, mEditable);

            return new MaskContext
            {
                HitMask = m0,
                EditMask = mEditable,
                WriteMask = mWritable
            };
        }

        private static bool[,] BuildEditableMask(Range area, int rows, int cols, ZeroCriteria criteria)
        {
            try
            {
                return EditabilityMask.Build(
                    area,
                    criteria.StrictProtection,
                    new SamplingLockedProbe(16));
            }
            catch (Exception ex)
            {
                LogHelper.Info("零值操作读取保护或锁定状态失败，已禁止写入但保留定位结果: " + ex.Message);
                // On failure an all-false mask of the area's size is returned. No cell becomes
                // writable, while HitMask-based locating still works; Math.Max keeps the array
                // size non-negative.
                return new bool[Math.Max(rows, 0), Math.Max(cols, 0)];
            }
        }

        private bool[,] BuildDisplayZeroMask(Range area, object[,] vals, ZeroCriteria criteria)
        {
            int rows = vals.GetLength(0);
            int cols = vals.GetLength(1);

            // 仅在区域不超过探测上限时逐格读取 Text，以免影响性能。
            long totalCells = Convert.ToInt64(rows) * Convert.ToInt64(cols);
            // The area is multiplied as 64-bit to avoid overflow. Example: 100 rows by 60 columns
            // gives 6000 cells, over the default 5000, so the value-based approximation is used
            // instead.
            if (criteria.DisplayProbeLimit != null && totalCells <= criteria.DisplayProbeLimit.Value)
            {
                bool[,] mask = new bool[rows, cols];
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        Range cell = null;
                        try
                        {
                            // Reads one cell at a time so the shown text reflects that cell's own
                            // format; a failure marks only that cell as not matched.
                            cell = GetRangeCell(area, r + 1, c + 1);
                            string t = Convert.ToString(cell.Text);
                            mask[r, c] = IsVisualZeroText(t);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Info("零值显示文本探测失败，按未命中处理: " + ex.Message);
                            mask[r, c] = false;
                        }
                        finally
                        {
                            ReleaseRange(cell);
                        }
                    }
                }
                return mask;
            }

            // 回退： 对大区域只用 IsZero(vals) 近似
            return MaskComposer.IsZero(vals, criteria.ZeroTolerance);
        }

        /// <summary>
        /// Decides whether shown text reads as zero: after normalising, no digit 1 to 9 may remain
        /// and at least one 0 must. Example: $ 0.00 and (0) match, 0.05 does not.
        /// </summary>
        private static bool IsVisualZeroText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Non-breaking, figure and narrow non-breaking spaces become ordinary spaces so Trim
            // removes them too.
            string normalized = text
                .Replace('\u00A0', ' ')
                .Replace('\u2007', ' ')
                .Replace('\u202F', ' ');
            normalized = normalized.Trim();

            // A lone hyphen, en dash or em dash counts as a shown zero.
            if (normalized == "-" || normalized == "–" || normalized == "—")
            {
                return true;
            }

            var digits = new StringBuilder(normalized.Length);
            foreach (char raw in normalized)
            {
                char ch = raw;
                // Full-width digits are mapped to ASCII so full-width text follows the same digit
                // rules.
                if (ch >= '０' && ch <= '９')
                {
                    ch = (char)('0' + (ch - '０'));
                }

                // Whitespace, separators, percent, parentheses, plus sign, full-width comma and
                // period, and any currency symbol are skipped and never decide the result.
                if (char.IsWhiteSpace(ch) ||
                    ch == ',' || ch == '.' || ch == '%' || ch == '(' || ch == ')' ||
                    ch == '+' || ch == '，' || ch == '．' ||
                    char.GetUnicodeCategory(ch) == UnicodeCategory.CurrencySymbol)
                {
                    continue;
                }

                // Any nonzero digit means the shown value is not zero, and the check stops at
                // once.
                if (ch >= '1' && ch <= '9')
                {
                    return false;
                }

                // Other characters, such as letters, are kept but not judged, so the result turns
                // only on whether a 0 remains.
                digits.Append(ch);
            }

            return digits.ToString().IndexOf('0') >= 0;
        }

        /// <summary>
        /// Counts set cells in a mask; null counts as 0, so callers can add the result without a
        /// null check.
        /// </summary>
        private static int CountTrue(bool[,] mask)
        {
            if (mask == null)
            {
                return 0;
            }

            int rows = mask.GetLength(0);
            int cols = mask.GetLength(1);
            int count = 0;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (mask[r, c]) count++;
                }
            }

            return count;
        }

        private bool TryApplyZeroDisplayByNumberFormat(RangeWriter writer, Range area, bool[,] writeMask, string displayText)
        {
            // 本方法不会通过文本值覆盖命中的零值区域。

            string escapedText;
            // Null text gives the format 0;@ with no zero section. Any other text, including
            // empty, becomes a quoted third section.
            bool hasDisplayText;
            if (displayText == null)
            {
                escapedText = "";
                hasDisplayText = false;
            }
            else
            {
                escapedText = "\"" + displayText.Replace("\"", "\"\"") + "\"";
                hasDisplayText = true;
            }

            // The positive and negative sections are fixed at whole numbers here; the
            // per-rectangle fallback keeps the area's decimals instead.
            string fmt = hasDisplayText
                ? ("0;-0;" + escapedText)
                : "0;@";

            try
            {
                // Only cells selected by the write mask are formatted, through the writer. Any
                // exception makes the caller try the per-rectangle fallback.
                writer.ApplyFormatByMask(area, writeMask, delegate (Range r) {
                    r.NumberFormatLocal = fmt;
                });

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("零值隐藏格式应用失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a rows by columns matrix filled with the same text, with null turned into an
        /// empty string; a zero-size area yields an empty matrix.
        /// </summary>
        private static object[,] MakeUniformTextMatrix(Range area, string text)
        {
            var (rows, cols) = GetAreaDimensions(area);
            object[,] m = new object[rows, cols];
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    m[r, c] = text == null ? "" : text;
                }
            }
            return m;
        }

        private bool TryApplyDisplayZeroFormat(RangeWriter writer, Range area, bool[,] writeMask, string displayText, ZeroCriteria criteria)
        {
            if (writer == null || area == null || writeMask == null || criteria == null)
            {
                return false;
            }

            // Null and empty text are treated alike here, both giving an empty quoted literal so
            // matching zeros show as blank.
            string escapedText = string.IsNullOrEmpty(displayText)
                ? "\"\""
                : "\"" + displayText.Replace("\"", "\"\"") + "\"";

            GuessCommonDecimals(area);

            double tolerance = criteria.ZeroTolerance;
            // Conditional sections: values at or below minus tolerance keep the local general
            // format, values below tolerance show the text, and the final section holds the same
            // text. The tolerance is formatted with the current culture.
            string fmt = string.Format(
                "[<=-{0}]G/通用格式;[<{1}]{2};{3}",
                tolerance,
                tolerance,
                escapedText,
                escapedText);

            try
            {
                // 只隐藏零值/视觉零，不改单元格值，也不覆盖现有文本
                writer.ApplyFormatByMask(area, writeMask, delegate (Range r) {
                    // Sets NumberFormatLocal because the format uses the local general-format
                    // keyword.
                    r.NumberFormatLocal = fmt;
                });
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("零值显示格式应用失败: " + ex.Message);
                return false;
            }
        }
    }
}
