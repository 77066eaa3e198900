/*
 * Runs text-cleanup and comment-removal commands on an Excel selection as part of the ExcelPlus
 * partial class. The two text commands share one pipeline: narrow the scope to used visible cells,
 * then to cells holding text constants or text formula results, and build a SelectionContext. Each
 * area's values and formulas are then read once, masked to editable text cells, compressed into
 * rectangles, and each string is transformed in memory. An undo diff of every changed cell is
 * snapshotted before any rectangle is written back, and all intermediate ranges and pending writes
 * are released in finally blocks. The comment commands turn off screen updating, events and
 * alerts, try a bulk clear, fall back to deleting cell by cell, and restore the saved application
 * state.
 */
using Miravik.Common;
using Miravik.Excel.Common;
using Miravik.Mix.Common;
using static Miravik.Mix.Common.UnDoManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Component
{
    internal partial class ExcelPlus
    {
        private const long MAX_COMMENT_INSERT_CELLS = 50000L;

        private const long MAX_COMMENT_SCAN_CELLS = 200000L;

        private const long MAX_TEXT_CLEAN_CELLS = 200000L;

        private const int MAX_RANGE_AREAS = 1000;

        private const int MAX_COMMENT_SHAPE_TYPE = 22;

        private const double MIN_COMMENT_SIZE_MULTIPLIER = 0.1;

        private const double MAX_COMMENT_SIZE_MULTIPLIER = 5.0;

        /// <summary>
        /// Removes whitespace-only lines inside text cells and joins the remaining lines with "\n".
        /// Returns true only if at least one cell was rewritten. It returns false on null
        /// arguments, when UsedVisibleRange yields nothing, when no text cells are found, or when
        /// the context has no non-empty areas. strictProtection is only forwarded to the
        /// editability mask.
        /// </summary>
        public static bool ClearBlankRowInRange(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Range scope, bool strictProtection = false)
        {
            if (app == null || scope == null)
            {
                return false;
            }
            // range keeps the caller's original scope, because scope itself is reassigned below;
            // the finally block pairs each derived range with the range it came from.
            Microsoft.Office.Interop.Excel.Range range = scope;
            Microsoft.Office.Interop.Excel.Range range2 = null;
            Microsoft.Office.Interop.Excel.Range range3 = null;
            // Declared outside the try so the finally block can release the pending write ranges
            // even if an exception occurs while they are being collected.
            List<Tuple<Microsoft.Office.Interop.Excel.Range, object[,]>> list = null;
            try
            {
                range2 = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(range, 0L);
                if (range2 == null)
                {
                    return false;
                }

                scope = range2;
                // The 200000-cell threshold only produces a log entry; processing is never cut
                // short here.
                if (GetRangeCellCount(scope) > 200000)
                {
                    Miravik.Common.LogHelper.Info($"清除单元格内空行源选区超过提示阈值 {200000L:N0} 个单元格，将继续分段处理。");
                }

                // Narrows to text constants plus formulas with text results, e.g. a block A1:C3
                // where only A1 and B2 hold text becomes A1,B2; on lookup failure the whole scope
                // comes back and the mask below does the filtering.
                range3 = GetTextCellsRange(app, scope);
                if (range3 == null)
                {
                    return false;
                }
                scope = range3;

                // The using declaration disposes the context when the try block is left, before
                // the finally block runs.
                using var ctx = global::Miravik.Excel.Common.SelectionContext.FromRange("ClearBlankRowInRange", app, scope);
                if (ctx.NonEmpty == null || ctx.AreaCount == 0)
                {
                    return false;
                }

                if (ctx.TotalCellCount > 200000)
                {
                    Miravik.Common.LogHelper.Info($"清除单元格内空行目标区域包含 {ctx.TotalCellCount:N0} 个单元格，将继续分段处理。");
                }

                Microsoft.Office.Interop.Excel.Worksheet worksheet = ctx.Worksheet;
                global::Miravik.Excel.RangeEngine.RangeReader rangeReader = new(worksheet);
                int num = 0;
                int num2 = 0;
                int num3 = 0;
                // One diff entry is added per changed cell, so num3 and list2.Count stay equal;
                // num2 counts rewritten rectangles and num counts areas with at least one change.
                List<UnDoDiffEntry> list2 = new();
                list = new List<Tuple<Microsoft.Office.Interop.Excel.Range, object[,]>>();

                foreach (Microsoft.Office.Interop.Excel.Range item in ctx.Areas)
                {
                    (int rows, int cols) = GetAreaDimensions(item);
                    if (rows == 0 || cols == 0)
                    {
                        continue;
                    }

                    // Values and formulas are read once per area; every later step works on these
                    // arrays rather than calling Excel again.
                    object[,] values = rangeReader.ReadValues(item);
                    object[,] formulas = rangeReader.ReadFormulas(item);
                    int r1 = item.Row;
                    int c1 = item.Column;

                    // Whitespace-only strings are left out, so a cell holding only "\n\n" is never
                    // cleaned to an empty string and stays as it is.
                    bool[,] textMask = global::Miravik.Excel.RangeEngine.MaskComposer.FromPredicate(values, (object v) =>
                    {
                        return v is string sv && !string.IsNullOrWhiteSpace(sv);
                    });
                    if (textMask == null)
                    {
                        continue;
                    }

                    bool[,] editMask = ctx.EditabilityMaskFor(item, strictProtection);
                    // A cell is targeted only if it holds text and the editability mask allows it,
                    // so cells rejected by the protection check are never rewritten.
                    bool[,] targetMask = global::Miravik.Excel.RangeEngine.MaskComposer.And(textMask, editMask);

                    // Passing r1 and c1 makes the rectangles use sheet coordinates, which is why
                    // the indexes below subtract r1 and c1 to get back to array positions.
                    List<global::Miravik.Excel.RangeEngine.Rect> rects = global::Miravik.Excel.RangeEngine.AreaCompactor.Compress(targetMask, r1, c1);
                    if (rects == null || rects.Count == 0)
                    {
                        continue;
                    }

                    // The rectangles are re-split by MergeGuard.SliceByMerge before any slice is
                    // taken, so each write below follows its output.
                    rects = global::Miravik.Excel.RangeEngine.MergeGuard.SliceByMerge(worksheet, rects);

                    bool hasChanges = false;
                    foreach (global::Miravik.Excel.RangeEngine.Rect rect in rects)
                    {
                        // The slice is cut from the values already read, not read again, and is
                        // edited in place to become the write buffer; unchanged cells inside the
                        // rectangle are written back with the value read earlier.
                        object[,] cachedSlice = global::Miravik.Excel.RangeEngine.RangeReader.SliceFromCached(values, r1, c1, rect);
                        int height = cachedSlice.GetLength(0);
                        int width = cachedSlice.GetLength(1);
                        bool patchChanged = false;

                        for (int row = 0; row < height; row++)
                        {
                            for (int col = 0; col < width; col++)
                            {
                                if (cachedSlice[row, col] is not string oldText)
                                {
                                    continue;
                                }

                                // Example: "a\r\n\r\n  \nb" splits into "a", "", "  ", "b" and
                                // becomes "a\nb"; "a\r\nb" also changes, to "a\nb", because breaks
                                // are rejoined with "\n".
                                string cleanText = CleanBlankLines(oldText);
                                // The ordinal comparison means a cell counts as changed only when
                                // at least one character differs.
                                if (cleanText == oldText || string.Equals(cleanText, oldText, StringComparison.Ordinal))
                                {
                                    continue;
                                }

                                // Converts sheet coordinates back to a 0-based index into the area
                                // arrays; for an area starting at row 5 and a rectangle starting
                                // at row 7, row 0 maps to index 2.
                                object existingFormula = formulas[rect.R1 - r1 + row, rect.C1 - c1 + col];
                                // Only formula text starting with "=" is kept as the old formula,
                                // and null is recorded for constants; writing the cleaned value
                                // replaces a text formula with constant text.
                                object text = existingFormula is string formulaStr && formulaStr.StartsWith("=") ? existingFormula : null;

                                // UNDO 快照：直接传递实体文本和旧公式
                                list2.Add(new UnDoDiffEntry(rect.R1 + row, rect.C1 + col, oldText, text, null));

                                // The edit goes straight into the buffer that is written back
                                // later; nothing reaches the sheet inside this loop.
                                cachedSlice[row, col] = cleanText;
                                patchChanged = true;
                                num3++;
                            }
                        }

                        if (!patchChanged)
                        {
                            continue;
                        }

                        // Throwing here happens before any write or undo snapshot, so a failure
                        // leaves the sheet unchanged.
                        var subRange = global::Miravik.Excel.RangeEngine.ExcelUtil.MakeSubRange(worksheet, item, rect);
                        if (subRange == null) throw new InvalidOperationException("无法创建清理空白行的写入区域。");

                        list.Add(Tuple.Create(subRange, cachedSlice));
                        num2++;
                        hasChanges = true;
                    }

                    if (hasChanges) { num++; }
                }

                // Summary counts in the form cells / rectangles / areas / diff entries; the first
                // and last are always equal.
                ctx.ExtraInfo = $"改动单元格 {num3} / 矩形 {num2} / 区 {num} / diff={list2.Count}";
                // The snapshot is taken before any write so the undo data holds the pre-change
                // text; it is skipped when nothing changed.
                if (list2.Count > 0)
                {
                    UnDoPack.SnapshotDiff(((Microsoft.Office.Interop.Excel.Worksheet)worksheet).Name, list2);
                }
                // Each rectangle is written with a single Value2 assignment of its buffered array;
                // if one write throws, rectangles written before it stay changed.
                foreach (Tuple<Microsoft.Office.Interop.Excel.Range, object[,]> item2 in list)
                {
                    item2.Item1.Value2 = item2.Item2;
                }

                return list2.Count > 0;
            }
            finally
                {
                    // Releases run in reverse order of creation, each derived range paired with
                    // its source.
                    ReleasePendingWrites(list);
                    ReleaseDistinctRange(range3, range2);
                    ReleaseDistinctRange(range2, range);
                }
        }

        /// <summary>
        /// Keeps every line with a visible character unchanged, including its leading spaces, and
        /// drops empty or whitespace-only lines, including leading and trailing ones. Null or empty
        /// input is returned as is; an input made only of blank lines yields "".
        /// </summary>
        private static string CleanBlankLines(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            // "\r\n" is listed before "\r" so a CRLF pair is matched as one separator.
            string[] array = input.Split(new[]
                {
                    "\r\n",
                    "\r",
                    "\n"
                }, StringSplitOptions.None);
            List<string> list = new();
            
            foreach (string text in array)
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    list.Add(text);
                }
            }

            // Lines are always rejoined with "\n", whatever break style the input used.
            return string.Join("\n", list);
        }

        /// <summary>
        /// Returns the text-constant and text-formula cells of range as one range, or null if there
        /// are none. If either lookup throws, it returns a range over the whole input and leaves
        /// the filtering to the caller's text mask. The caller owns the returned range.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetTextCellsRange(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Range range)
        {
            if (app == null || range == null || !HasSupportedAreaCount(range))
            {
                return null;
            }

            Microsoft.Office.Interop.Excel.Range range2 = null;
            Microsoft.Office.Interop.Excel.Range range3 = null;
            Microsoft.Office.Interop.Excel.Range range4 = null;
            Microsoft.Office.Interop.Excel.Range range5 = null;
            // Set when either lookup throws; a result with an unsupported area count is treated as
            // absent, not as a failure.
            bool flag = false;
            try
            {
                range3 = Miravik.Common.ExcelFunction.SpecialCellsWithin(app, range, XlCellType.xlCellTypeConstants, XlSpecialCellsValue.xlTextValues);
                // An over-fragmented result is dropped as if no such cells existed, and the second
                // lookup still runs.
                if (!HasSupportedAreaCount(range3))
                {
                    ReleaseRange(range3);
                    range3 = null;
                }
            }
            catch (Exception ex)
            {
                flag = true;
                Miravik.Common.LogHelper.Info("获取文本常量单元格失败，回退限定范围的文本掩码: " + ex.Message);
                ReleaseRange(range3);
                range3 = null;
            }

            try
            {
                range4 = Miravik.Common.ExcelFunction.SpecialCellsWithin(app, range, XlCellType.xlCellTypeFormulas, XlSpecialCellsValue.xlTextValues);
                if (!HasSupportedAreaCount(range4))
                {
                    ReleaseRange(range4);
                    range4 = null;
                }
            }
            catch (Exception ex2)
            {
                flag = true;
                Miravik.Common.LogHelper.Info("获取文本公式单元格失败，回退限定范围的文本掩码: " + ex2.Message);
                ReleaseRange(range4);
                range4 = null;
            }

            try
            {
                if (flag)
                {
                    // Intersecting range with itself gives a separate Range over the same cells,
                    // so the caller can release it without touching its own scope; any range
                    // already obtained is released in finally.
                    return app.Intersect(range, range);
                }

                // When both lookups succeed, they are combined only if the union passes the
                // area-count check; otherwise range2 stays null and null is returned.
                if (range3 != null && range4 != null)
                {
                    range5 = app.Union(range3, range4);
                    if (HasSupportedAreaCount(range5))
                    {
                        // Nulling the source variable after the hand-off keeps the finally block
                        // from releasing the range being returned.
                        range2 = range5;
                        range5 = null;
                    }
                }
                else if (range3 != null)
                {
                    range2 = range3;
                    range3 = null;
                }
                else if (range4 != null)
                {
                    range2 = range4;
                    range4 = null;
                }

                // Null here means neither lookup found usable text cells, and the caller then
                // returns false.
                return range2;
            }
            finally
            {
                // Releases whatever was not handed to the caller, including a rejected union.
                ReleaseRange(range3);
                ReleaseRange(range4);
                ReleaseRange(range5);
            }
        }

        /// <summary>
        /// Uses the same pipeline as ClearBlankRowInRange but removes every line break. Returns
        /// true only when at least one cell changed.
        /// </summary>
        public static bool ClearAltEnter(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Range scope, bool strictProtection = false)
        {
            if (app == null || scope == null)
            {
                return false;
            }
            Microsoft.Office.Interop.Excel.Range range = scope;
            Microsoft.Office.Interop.Excel.Range range2 = null;
            Microsoft.Office.Interop.Excel.Range range3 = null;
            List<Tuple<Microsoft.Office.Interop.Excel.Range, object[,]>> list = null;
            try
            {
                range2 = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(range, 0L);
                if (range2 == null)
                {
                    return false;
                }

                scope = range2;
                if (GetRangeCellCount(scope) > 200000)
                {
                    Miravik.Common.LogHelper.Info($"删除所有换行符源选区超过提示阈值 {200000L:N0} 个单元格，将继续分段处理。");
                }

                range3 = GetTextCellsRange(app, scope);
                if (range3 == null)
                {
                    return false;
                }
                scope = range3;

                using var ctx = global::Miravik.Excel.Common.SelectionContext.FromRange("ClearAltEnter", app, scope);
                if (ctx.NonEmpty == null || ctx.AreaCount == 0)
                {
                    return false;
                }

                if (ctx.TotalCellCount > 200000)
                {
                    Miravik.Common.LogHelper.Info($"删除所有换行符目标区域包含 {ctx.TotalCellCount:N0} 个单元格，将继续分段处理。");
                }

                Microsoft.Office.Interop.Excel.Worksheet worksheet = ctx.Worksheet;
                global::Miravik.Excel.RangeEngine.RangeReader rangeReader = new(worksheet);
                int num = 0;
                int num2 = 0;
                int num3 = 0;
                List<UnDoDiffEntry> list2 = new();
                list = new List<Tuple<Microsoft.Office.Interop.Excel.Range, object[,]>>();

                foreach (Microsoft.Office.Interop.Excel.Range item in ctx.Areas)
                {
                    (int rows, int cols) = GetAreaDimensions(item);
                    if (rows == 0 || cols == 0)
                    {
                        continue;
                    }

                    object[,] values = rangeReader.ReadValues(item);
                    object[,] formulas = rangeReader.ReadFormulas(item);
                    int r1 = item.Row;
                    int c1 = item.Column;

                    bool[,] textMask = global::Miravik.Excel.RangeEngine.MaskComposer.FromPredicate(values, (object v) =>
                    {
                        // Unlike the blank-line cleanup, whitespace-only strings are included, so
                        // a cell holding just "\n" is cleaned to an empty string.
                        return v is string sv && !string.IsNullOrEmpty(sv);
                    });
                    if (textMask == null)
                    {
                        continue;
                    }

                    bool[,] editMask = ctx.EditabilityMaskFor(item, strictProtection);
                    bool[,] targetMask = global::Miravik.Excel.RangeEngine.MaskComposer.And(textMask, editMask);

                    List<global::Miravik.Excel.RangeEngine.Rect> rects = global::Miravik.Excel.RangeEngine.AreaCompactor.Compress(targetMask, r1, c1);
                    if (rects == null || rects.Count == 0)
                    {
                        continue;
                    }

                    rects = global::Miravik.Excel.RangeEngine.MergeGuard.SliceByMerge(worksheet, rects);

                    bool hasChanges = false;
                    foreach (global::Miravik.Excel.RangeEngine.Rect rect in rects)
                    {
                        object[,] cachedSlice = global::Miravik.Excel.RangeEngine.RangeReader.SliceFromCached(values, r1, c1, rect);
                        int height = cachedSlice.GetLength(0);
                        int width = cachedSlice.GetLength(1);
                        bool patchChanged = false;

                        for (int row = 0; row < height; row++)
                        {
                            for (int col = 0; col < width; col++)
                            {
                                if (cachedSlice[row, col] is not string oldText)
                                {
                                    continue;
                                }

                                // Example: "a\r\nb\nc" becomes "abc"; no space or other separator
                                // is put in where a break was.
                                string cleanText = RemoveAllLineBreaks(oldText);
                                if (string.Equals(cleanText, oldText, StringComparison.Ordinal))
                                {
                                    continue;
                                }

                                // Same translation from sheet coordinates to array index as in the
                                // blank-line cleanup.
                                object existingFormula = formulas[rect.R1 - r1 + row, rect.C1 - c1 + col];
                                object text = existingFormula is string formulaStr && formulaStr.StartsWith("=") ? existingFormula : null;

                                // UNDO 快照：直接传递实体文本和旧公式
                                list2.Add(new UnDoDiffEntry(rect.R1 + row, rect.C1 + col, oldText, text, null));

                                cachedSlice[row, col] = cleanText;
                                patchChanged = true;
                                num3++;
                            }
                        }

                        if (!patchChanged)
                        {
                            continue;
                        }

                        var subRange = global::Miravik.Excel.RangeEngine.ExcelUtil.MakeSubRange(worksheet, item, rect);
                        if (subRange == null) throw new InvalidOperationException("无法创建清除换行的写入区域。");

                        list.Add(Tuple.Create(subRange, cachedSlice));
                        num2++;
                        hasChanges = true;
                    }

                    if (hasChanges) { num++; }
                }

                ctx.ExtraInfo = $"改动单元格 {num3} / 矩形 {num2} / 区 {num} / diff={list2.Count}";
                if (list2.Count > 0)
                {
                    // Snapshot before writing, so undo restores the text as it was with its line
                    // breaks.
                    UnDoPack.SnapshotDiff(((Microsoft.Office.Interop.Excel.Worksheet)worksheet).Name, list2);
                }
                foreach (Tuple<Microsoft.Office.Interop.Excel.Range, object[,]> item2 in list)
                {
                    item2.Item1.Value2 = item2.Item2;
                }

                return list2.Count > 0;
            }
            finally
                {
                    ReleasePendingWrites(list);
                    ReleaseDistinctRange(range3, range2);
                    ReleaseDistinctRange(range2, range);
                }
        }

        /// <summary>
        /// Removes every CRLF, LF and CR with nothing put in their place. Null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string RemoveAllLineBreaks(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            return input.Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
        }

        /// <summary>
        /// Deletes legacy notes within the used visible part of rng. It tries one bulk ClearNotes
        /// first and falls back to per-cell deletion on failure. Ranges larger than 200000 cells
        /// are skipped with a log entry; strictProtection is not used here.
        /// </summary>
        public static void DeleteLegacyComments(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Range rng, bool strictProtection = false)
        {
            if (app == null || rng == null)
            {
                return;
            }

            Microsoft.Office.Interop.Excel.Range rng2 = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(rng, 200000L);
            if (rng2 == null)
            {
                return;
            }

            // The limit check comes before any application state is changed, so skipping needs no
            // restore.
            if (IsRangeCellCountOverLimit(rng2, 200000L))
            {
                Miravik.Common.LogHelper.Info($"删除旧版批注区域过大，已跳过。当前上限为 {200000L} 个单元格");
                // This early return is outside the try/finally, so the derived range has to be
                // released here.
                ReleaseDistinctRange(rng2, rng);
                return;
            }

            // The current settings are saved so the finally block can put them back even when
            // deletion fails.
            bool screenUpdating = app.ScreenUpdating;
            bool enableEvents = app.EnableEvents;
            bool displayAlerts = app.DisplayAlerts;
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.DisplayAlerts = false;
                try
                {
                    rng2.ClearNotes();
                    // Returning from inside the try still runs the finally block, which restores
                    // the state and releases the ranges.
                    return;
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Info("批量清除旧版批注失败，切换逐格删除: " + ex.Message);
                }

                // The fallback only runs when the bulk clear threw; GetCommentCells returning null
                // means there is nothing to delete.
                range = GetCommentCells(rng2);
                if (range == null)
                {
                    return;
                }

                // Each cell is handled by DeleteCommentIfExists, with the label used for its log
                // messages.
                ForEachBoundedCell(range, delegate (Microsoft.Office.Interop.Excel.Range cell)
                {
                    DeleteCommentIfExists(cell, "删除旧版批注");
                });
            }
            finally
            {
                // Runs on every path after the state was changed, including the successful bulk
                // clear and any exception.
                RestoreExcelState(app, screenUpdating, enableEvents, displayAlerts, "删除旧版批注");
                ReleaseDistinctRange(range, rng2);
                ReleaseDistinctRange(rng2, rng);
            }
        }

        /// <summary>
        /// Clears legacy notes, then threaded comments, within the used visible part of rng, with
        /// the same 200000-cell skip as the legacy-only command. A failed note clear is logged and
        /// processing goes on, and a failed threaded clear falls back to per-cell deletion.
        /// </summary>
        public static void DeleteNotesAndComments(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Range rng, bool strictProtection = false)
        {
            if (app == null || rng == null)
            {
                return;
            }

            Microsoft.Office.Interop.Excel.Range rng2 = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(rng, 200000L);
            if (rng2 == null)
            {
                return;
            }

            if (IsRangeCellCountOverLimit(rng2, 200000L))
            {
                Miravik.Common.LogHelper.Info($"删除注释和批注区域过大，已跳过。当前上限为 {200000L} 个单元格");
                ReleaseDistinctRange(rng2, rng);
                return;
            }

            bool screenUpdating = app.ScreenUpdating;
            bool enableEvents = app.EnableEvents;
            bool displayAlerts = app.DisplayAlerts;
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.DisplayAlerts = false;
                try
                {
                    // A failure here is not fatal, because the threaded-comment step and its
                    // fallbacks still run.
                    rng2.ClearNotes();
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Info("清除旧版批注失败，继续尝试线程批注/逐格清理: " + ex.Message);
                }

                try
                {
                    // ClearCommentsThreaded is looked up by name through reflection on the
                    // wrapper's runtime type. When found, it is invoked with no arguments;
                    // otherwise only per-cell deletion is attempted.
                    System.Reflection.MethodInfo method = rng2.GetType().GetMethod("ClearCommentsThreaded");
                    if (method != null)
                    {
                        method.Invoke(rng2, null);
                    }
                    else
                    {
                        range = GetCommentCells(rng2);
                        if (range == null)
                        {
                            // No comment cells to visit; the finally block still restores the
                            // state.
                            return;
                        }

                        ForEachBoundedCell(range, delegate (Microsoft.Office.Interop.Excel.Range cell)
                        {
                            DeleteCommentIfExists(cell, "删除注释和批注");
                        });
                    }

                    return;
                }
                catch (Exception ex2)
                {
                    // Any exception from the invoke or the per-cell path ends up here, and
                    // per-cell deletion is tried again under a different log label.
                    Miravik.Common.LogHelper.Info("清除线程批注失败，切换逐格旧版批注清理: " + ex2.Message);
                    range = GetCommentCells(rng2);
                    if (range != null)
                    {
                        ForEachBoundedCell(range, delegate (Microsoft.Office.Interop.Excel.Range cell)
                        {
                            DeleteCommentIfExists(cell, "线程批注回退清理");
                        });
                    }
                }
            }
            finally
            {
                // Restores the saved application state and releases the comment-cell range and the
                // narrowed range in every case.
                RestoreExcelState(app, screenUpdating, enableEvents, displayAlerts, "删除注释和批注");
                ReleaseDistinctRange(range, rng2);
                ReleaseDistinctRange(rng2, rng);
            }
        }
    }
}
