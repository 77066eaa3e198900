/*
 * Guards range operations against merged cells in three ways. It widens A1 addresses so that each
 * merged cell is replaced by its whole merge area. It cuts rectangles into pieces that never
 * straddle a merge-area boundary, then rejoins horizontally adjacent pieces of the same height. It
 * also temporarily unmerges a scope while recording each merge shape; disposing the returned
 * UnmergeHandle re-merges every recorded shape, so the work between them belongs in a using block.
 * The address and unmerge paths first run a range-size check that turns null, empty or uncountable
 * ranges into InvalidOperationException.
 */
using Miravik.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
namespace Miravik.Excel.RangeEngine
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// 合并单元格护栏。
    /// - 扩展地址到“合并主区域”；
    /// - 将区域切块为不跨合并区域的矩形。
    /// </summary>
    public static class MergeGuard
    {
        /// <summary>
        /// Both limits only trigger a log message about a long run time; larger ranges are still
        /// processed in full.
        /// </summary>
        private const long LargeMergeGuardWarningCells = 200000;
        private const int LargeMergeGuardWarningAreas = 1000;

        /// <summary>
        /// 将地址集合扩展到包含的合并区域主地址。
        /// 仅处理常规 A1 样式地址，不处理命名区域或结构化引用。
        /// </summary>
        /// <param name="ws">所属工作表。</param>
        /// <param name="addresses">原始 A1 地址集合。</param>
        /// <returns>扩展并去重后的地址列表。</returns>
        public static List<string> ExpandToMergeAreas(Excel.Worksheet ws, IEnumerable<string> addresses)
        {
            if (ws == null) throw new ArgumentNullException(nameof(ws));
            if (addresses == null) return new List<string>();

            // The set is case-insensitive, so an address differing only in letter case is kept
            // once. The returned list follows the set's enumeration order, not the input order.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var addr in addresses)
            {
                if (string.IsNullOrWhiteSpace(addr))
                    continue;

                Excel.Range rng = null;
                try
                {
                    rng = ws.get_Range(addr);
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"跳过非法区域地址 {addr}: {ex.Message}");
                    continue;
                }

                try
                {
                    // An unusable or uncountable range throws InvalidOperationException here. It
                    // is not caught in this method, so it stops the whole expansion; the finally
                    // block still releases the range.
                    EnsureSupportedRangeSize(rng, "扩展合并区域");

                    bool? uniformMergeCells = TryReadUniformMergeCells(rng);
                    // False means no cell in the range is merged, so the address is kept exactly
                    // as given. True and mixed (null) both fall through to the per-cell walk,
                    // because the merge area of a cell in a fully merged range can extend past the
                    // range itself.
                    if (uniformMergeCells == false)
                    {
                        set.Add(addr);
                        continue;
                    }

                    Excel.Range cells = null;
                    cells = rng.Cells;
                    long total = ExcelUtil.GetRangeCellCount(cells, "扩展合并区域", 0);
                    // Every cell is visited, so a merge area covering several cells is produced
                    // once per cell and then collapsed by the set.
                    for (long i = 1; i <= total; i++)
                    {
                        Excel.Range cell = null;
                        Excel.Range merge = null;
                        cell = cells[i] as Excel.Range;
                        try
                        {
                            // A cell that is in no merge returns itself as its merge area, and the
                            // ?? also falls back to the cell if null comes back.
                            merge = cell.MergeArea ?? cell; // 若出异常，退化为自身
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Info($"读取合并区域失败，已回退单元格: {ex.Message}");
                            merge = cell;
                        }

                        string safeAddress = RangeEngineCom.GetSafeRangeAddress(merge, localize: true);
                        if (string.IsNullOrEmpty(safeAddress) == false) set.Add(safeAddress);
                    }
                }
                finally
                {
                    RangeEngineCom.ReleaseComObject(rng);
                }
            }
            return set.ToList();
        }

        private static bool? TryReadUniformMergeCells(Excel.Range rng)
        {
            try
            {
                object mergeCells = rng.MergeCells;
                // Excel reports a plain bool only when the range is uniformly merged or uniformly
                // unmerged; any other value is treated as mixed.
                return mergeCells is bool ? ((bool)mergeCells) : (bool?)null;
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取合并单元格状态失败，按混合状态处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 将矩形集合按合并区域切分成不跨合并区域的矩形集合。
        /// </summary>
        /// <param name="ws">所属工作表。</param>
        /// <param name="rects">原始矩形集合。</param>
        /// <returns>切分后的安全矩形集合。</returns>
        public static List<Rect> SliceByMerge(Excel.Worksheet ws, List<Rect> rects)
        {
            // known caches merge areas that span more than one row. Later rows of the same
            // rectangle, and later rectangles, can then find them without another COM call.
            var outList = new List<Rect>();
            var known = new List<Rect>(); // 已知合并区矩形

            foreach (var rOrig in rects)
            {
                // seenRowFragments is reset for each input rectangle, so a multi-row merge is
                // emitted at most once per rectangle, at the first row where it is met.
                var seenRowFragments = new List<Rect>();
                for (int r = rOrig.R1; r <= rOrig.R2; r++)
                {
                    for (int c = rOrig.C1; c <= rOrig.C2;)
                    {
                        // 先查已知
                        Rect? cover = FindCoveringArea(known, r, c);
                        int r1, c1, r2, c2;
                        if (cover.HasValue)
                        {
                            r1 = cover.Value.R1; c1 = cover.Value.C1; r2 = cover.Value.R2; c2 = cover.Value.C2;
                        }
                        else
                        {
                            Excel.Range cell = null;
                            Excel.Range merge = null;
                            cell = GetCellByCells(ws, r, c);
                            // Resolving a cell to its merge area, or to itself, gives the bounds.
                            // Single-row areas are not cached, because the column jump below
                            // already steps past them.
                            merge = ExcelUtil.MergeAreaOrSelf(cell);

                            r1 = merge.Row;
                            c1 = merge.Column;
                            r2 = r1 + Convert.ToInt32(ExcelUtil.GetRangeDimensionCount(merge, true, "安全合并区域行数", 0)) - 1;
                            c2 = c1 + Convert.ToInt32(ExcelUtil.GetRangeDimensionCount(merge, false, "安全合并区域列数", 0)) - 1;

                            if (r2 > r1) known.Add(new Rect(r1, c1, r2, c2));
                        }

                        bool isMergedRegion = r2 > r1; // 仅跨行合并区才加入 seenRowFragments
                        bool seen = false;
                        if (isMergedRegion)
                        {
                            for (int i = 0; i < seenRowFragments.Count; i++)
                            {
                                var sm = seenRowFragments[i];
                                if (sm.R1 == r1 && sm.C1 == c1 && sm.R2 == r2 && sm.C2 == c2) { seen = true; break; }
                            }
                        }

                        if (!seen)
                        {
                            if (isMergedRegion) seenRowFragments.Add(new Rect(r1, c1, r2, c2));

                            // 与原始矩形求交，产出该段
                            int ir1 = Math.Max(rOrig.R1, r1);
                            int ic1 = Math.Max(rOrig.C1, c1);
                            int ir2 = Math.Min(rOrig.R2, r2);
                            int ic2 = Math.Min(rOrig.C2, c2);

                            var piece = new Rect(ir1, ic1, ir2, ic2);
                            if (piece.IsValid) outList.Add(piece);
                        }

                        // The area always covers column c, so c2 is at least c. The scan therefore
                        // always moves forward, jumping over the rest of the merged width.
                        c = c2 + 1; // 继续行内推进
                    }
                }
            }

            // 对相邻片段进行“行内合并”收口（减少数量，便于打包/提交）
            return Coalesce(outList);
        }

        private static Rect? FindCoveringArea(List<Rect> knownAreas, int r, int c)
        {
            for (int i = 0; i < knownAreas.Count; i++)
            {
                var a = knownAreas[i];
                if (r >= a.R1 && r <= a.R2 && c >= a.C1 && c <= a.C2) return a;
            }
            return null;
        }

        /// <summary>
        /// 简单的“行内相邻合并”，把同一行连续、列相邻的 Rect 合并成一个。
        /// 仅在合并后的矩形完全由原集合构成时允许（避免越界）。
        /// </summary>
        /// <param name="list">待合并的矩形列表。</param>
        /// <returns>合并后的矩形列表。</returns>
        private static List<Rect> Coalesce(List<Rect> list)
        {
            // Sorting by top row, then left column, places horizontally adjacent pieces of the
            // same band next to each other. Each piece is compared only with the last kept one.
            var ordered = list
                .OrderBy(x => x.R1)
                .ThenBy(x => x.C1)
                .ToList();

            var result = new List<Rect>();
            foreach (var cur in ordered)
            {
                if (result.Count == 0)
                {
                    result.Add(cur);
                    continue;
                }

                var last = result[result.Count - 1];
                // Joining needs the same top and bottom rows and touching columns. For example,
                // (1,1)-(1,1) followed by (1,2)-(1,3) becomes (1,1)-(1,3).
                bool canMerge =
                    last.R1 == cur.R1 && last.R2 == cur.R2 &&
                    last.C2 + 1 == cur.C1; // 同一行 & 列相邻

                if (canMerge)
                {
                    last.C2 = cur.C2;
                    // Rect is a value type, so the widened copy has to be written back into the
                    // list.
                    result[result.Count - 1] = last;
                }
                else
                {
                    result.Add(cur);
                }
            }
            return result;
        }

        private static Excel.Range GetCellByCells(Excel.Worksheet worksheet, int row, int column)
        {
            // Row and column are 1-based sheet indices.
            return ((Excel._Worksheet)worksheet).Cells[row, column] as Excel.Range;
        }

        private static Excel.Range GetRangeByCells(Excel.Worksheet worksheet, Rect rect)
        {
            string address = BuildCellAddress(rect.R1, rect.C1) + ":" + BuildCellAddress(rect.R2, rect.C2);
            return ((Excel._Worksheet)worksheet).get_Range(address);
        }

        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        private static string BuildColumnAddress(int column)
        {
            // Converts a 1-based column number to letters in bijective base 26. For 28, the
            // decrement gives 27, which yields 'B' and then 'A', so "AB"; 26 gives "Z". Zero or a
            // negative number gives an empty string.
            string address = string.Empty;
            while (column > 0)
            {
                column--;
                address = (char)('A' + (column % 26)) + address;
                column /= 26;
            }

            return address;
        }

        public static UnmergeHandle UnmergeScope(
            Excel.Worksheet ws,
            Excel.Range scope,
            bool fillValuesToAllCells = false)
        {
            if (ws == null) throw new ArgumentNullException(nameof(ws));
            if (scope == null) throw new ArgumentNullException(nameof(scope));
            EnsureSupportedRangeSize(scope, "临时反合并");

            var shapes = new List<Rect>();
            // Merge areas are keyed by their address, so a merge reached through each of its cells
            // is handled only once.
            var seenMerges = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Excel.Range cells = null;
            cells = scope.Cells;
            long total = ExcelUtil.GetRangeCellCount(cells, "临时反合并", 0);
            for (long cellIndex = 1; cellIndex <= total; cellIndex++)
            {
                Excel.Range cell = null;
                Excel.Range merge = null;
                cell = cells[cellIndex] as Excel.Range;

                try
                {
                    merge = cell.MergeArea;
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"读取临时反合并区域失败，已跳过单元格: {ex.Message}");
                    continue;
                }

                if (merge == null)
                    continue;

                string address;
                try
                {
                    address = RangeEngineCom.GetSafeRangeAddress(merge, localize: false);
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"读取合并区域地址失败，已跳过: {ex.Message}");
                    continue;
                }

                if (seenMerges.Add(address) == false)
                    continue;

                bool isMerged;
                try
                {
                    // A null MergeCells counts as not merged, and a failed read skips the area
                    // without unmerging it.
                    isMerged = merge.MergeCells != null && (bool)merge.MergeCells;
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"读取合并区域状态失败，按未合并处理: {ex.Message}");
                    continue;
                }

                if (isMerged == false)
                    continue;

                long height = ExcelUtil.GetRangeDimensionCount(merge, true, "临时反合并区域行数", 0);
                long width = ExcelUtil.GetRangeDimensionCount(merge, false, "临时反合并区域列数", 0);
                var shape = new Rect(
                    merge.Row,
                    merge.Column,
                    merge.Row + Convert.ToInt32(height) - 1,
                    merge.Column + Convert.ToInt32(width) - 1);
                // The shape is recorded before unmerging, so Dispose will re-merge it even if the
                // unmerge below fails.
                shapes.Add(shape);

                if (fillValuesToAllCells)
                {
                    // The value is read from the top-left cell before unmerging, then written to
                    // every cell of the former merge area.
                    object anchorValue = GetCellByCells(ws, shape.R1, shape.C1).Value2;
                    try
                    {
                        merge.UnMerge();
                        merge.Value2 = anchorValue;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($"临时反合并填充值失败，已继续处理: {ex.Message}");
                    }
                }
                else
                {
                    try
                    {
                        merge.UnMerge();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($"临时反合并失败，已继续处理: {ex.Message}");
                    }
                }
            }

            return new UnmergeHandle(ws, shapes);
        }

        private static void EnsureSupportedRangeSize(Excel.Range range, string operationName)
        {
            Excel.Areas areas = null;

            try
            {
                if (range == null)
                    throw new InvalidOperationException(operationName + "区域无效，请重新选择单元格区域");

                // The counts here only feed the warnings. The exceptions are raised for a null
                // range, zero areas or a failure while counting.
                long total = ExcelUtil.GetRangeCellCount(range, operationName, long.MaxValue);
                if (total > LargeMergeGuardWarningCells)
                {
                    LogHelper.Info($"{operationName}区域较大（{total} 个单元格），将按合并区域顺序处理，执行时间可能较长。");
                }

                areas = range.Areas;
                int count = areas == null ? 0 : areas.Count;
                if (count > LargeMergeGuardWarningAreas)
                {
                    LogHelper.Info($"{operationName}包含 {count} 个不连续区域，将按合并区域顺序处理，执行时间可能较长。");
                }

                if (count == 0)
                    throw new InvalidOperationException(operationName + "区域无效，请重新选择单元格区域");
            }
            catch (InvalidOperationException)
            {
                // Rethrown unchanged so that its own message is not wrapped by the general catch
                // below.
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Info(operationName + "统计区域大小失败，已跳过: " + ex.Message);
                // Any other failure is logged and turned into an InvalidOperationException that
                // carries the original as its inner exception.
                throw new InvalidOperationException("无法确认" + operationName + "区域大小，请缩小选区后重试", ex);
            }
        }

        public sealed class UnmergeHandle : IDisposable
        {
            private readonly Excel.Worksheet _ws;
            public List<Rect> MergedShapes { get; }

            public UnmergeHandle(Excel.Worksheet ws, List<Rect> shapes)
            {
                _ws = ws ?? throw new ArgumentNullException(nameof(ws));
                MergedShapes = shapes ?? new List<Rect>();
            }

            public void Dispose()
            {
                // Each shape is rebuilt from its A1 address and merged again. A failure on one
                // shape is logged and the rest still run, and the range is released either way.
                foreach (var rect in MergedShapes)
                {
                    Excel.Range rng = null;
                    try
                    {
                        rng = MergeGuard.GetRangeByCells(_ws, rect);
                        rng.Merge();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($"还原合并区域失败，已继续处理: {ex.Message}");
                    }
                    finally
                    {
                        if (rng != null)
                            RangeEngineCom.ReleaseComObject(rng);
                    }
                }
            }
        }
    }
}
