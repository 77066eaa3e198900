/*
 * Cleans up a worksheet range in several ways: it deletes checkbox or option-button controls, and
 * it clears conditional formats, zero values, non-numeric values and error values. The cell
 * operations share one path. They first narrow the scope to its visible cells under a cell cap.
 * Then, for each area, they build a row-by-column boolean mask of target cells and AND it with an
 * editability mask. The mask is compressed into rectangles, sliced or expanded around merged
 * cells, and only then are the contents cleared. The non-numeric and error cleaners snapshot old
 * values and formulas for undo before anything is cleared, and they report whether any cell was
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Miravik.Common;
using Miravik.Controls;
using Miravik.Mix.Common;
using static Miravik.Mix.Common.UnDoManager;

namespace Miravik.Excel.RangeEngine
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Stateless helpers; each public entry point returns at once when the application or the scope
    /// is null.
    /// </summary>
    public static class CleanerPipelines
    {
        /// <summary>
        /// Cell cap shared by the visible-range lookup, the size check in GetSupportedCleanupRange,
        /// ForEachBoundedCell and the error-cell scan; a larger range is skipped, not partly
        /// processed.
        /// </summary>
        private const long MaxBulkCleanupCells = 200000;
        /// <summary>
        /// Area count above which a log line is written; areas beyond it are still processed one
        /// after another, so this value only controls logging.
        /// </summary>
        private const int MaxBulkCleanupAreas = 1000;

        /// <summary>
        /// Returns the visible part of scope when it can be counted and holds at most
        /// MaxBulkCleanupCells cells; otherwise it logs the reason and returns null, which every
        /// caller treats as "do nothing".
        /// </summary>
        private static Excel.Range GetSupportedCleanupRange(Excel.Range scope, string operationName)
        {
            // TryVisible is given the same cap, so a null here covers both "nothing visible" and
            // whatever limit that helper applies.
            var visible = ExcelUtil.TryVisible(scope, MaxBulkCleanupCells);
            if (visible == null) return null;
            var areaCount = visible.Areas?.Count ?? 0;
            // A high area count is only logged here; it does not reject the range.
            if (areaCount > MaxBulkCleanupAreas)
                LogHelper.Info($"RangeEngineer {operationName} has {areaCount} visible areas and will be processed sequentially.");
            try
            {
                // The count is taken again on the visible range because hidden rows and columns
                // can make it far smaller than the original scope.
                if (RangeMetrics.GetRangeCellCount(visible) <= MaxBulkCleanupCells)
                    return visible;
                LogHelper.Info($"RangeEngineer {operationName}区域过大，已跳过。当前上限为 {MaxBulkCleanupCells} 个单元格");
            }
            catch (Exception ex)
            {
                // A counting failure is logged and treated like an oversize range, so the caller
                // gets null instead of an exception.
                LogHelper.Info($"RangeEngineer {operationName}统计区域大小失败，已跳过: {ex.Message}");
            }
            return null;
        }

        private static bool HasSupportedAreaCount(Excel.Range range)
            => (range?.Areas?.Count ?? 0) > 0;

        private static bool HasSingleArea(Excel.Range range)
            => range?.Areas?.Count == 1;

        /// <summary>
        /// Null-tolerant area count; a null range yields 0, so loops over areas simply do not run.
        /// </summary>
        private static int GetAreaCount(Excel.Range range)
            => range?.Areas?.Count ?? 0;

        /// <summary>
        /// Areas is indexed from 1, which is why every caller loops ai from 1 to the count
        /// inclusive.
        /// </summary>
        private static Excel.Range GetArea(Excel.Range range, int areaIndex)
            => range?.Areas?[areaIndex];

        /// <summary>
        /// Turns a rectangle of 1-based row and column bounds into an A1 range such as "B3:D7" and
        /// resolves it on the given sheet.
        /// </summary>
        private static Excel.Range GetWorksheetRange(Excel.Worksheet worksheet, Rect rect)
        {
            string address = BuildRangeEngineerCellAddress(rect.R1, rect.C1) + ":" + BuildRangeEngineerCellAddress(rect.R2, rect.C2);
            return worksheet.Range[address];
        }

        private static string BuildRangeEngineerCellAddress(int row, int column)
            => BuildRangeEngineerColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Converts a 1-based column number into letters using bijective base 26. For example, 28
        /// becomes 27 after the decrement, 27 % 26 = 1 gives 'B', 27 / 26 = 1, then 0 gives 'A', so
        /// the result is "AB". A column of 0 or below returns an empty string.
        /// </summary>
        private static string BuildRangeEngineerColumnAddress(int column)
        {
            var address = string.Empty;
            while (column > 0)
            {
                // The decrement before taking the remainder is what maps 26 to "Z" instead of to
                // "A@" or "BA": 25 % 26 = 25 gives 'Z' and 25 / 26 = 0 ends the loop.
                column--;
                address = (char)('A' + (column % 26)) + address;
                column /= 26;
            }
            return address;
        }

        /// <summary>
        /// Calls action once per cell of range in linear order, but only when the cell count is
        /// between 1 and MaxBulkCleanupCells; otherwise it logs and does nothing. A null range or
        /// action is a silent no-op.
        /// </summary>
        private static void ForEachBoundedCell(Excel.Range range, Action<Excel.Range> action)
        {
            if (range == null || action == null) return;
            var cells = range.Cells;
            var count = RangeMetrics.GetRangeCellCount(cells);
            if (count <= 0 || count > MaxBulkCleanupCells)
            {
                LogHelper.Info($"RangeEngineer 逐格处理区域过大或无法统计，已跳过。当前上限为 {MaxBulkCleanupCells} 个单元格。");
                return;
            }
            // Cells is indexed linearly from 1; the index is a long to match the count type.
            for (long cellIndex = 1; cellIndex <= count; cellIndex++)
            {
                var cell = (Excel.Range)cells[cellIndex];
                action(cell);
            }
        }

        /// <summary>
        /// 删除区域内的复选框或选项按钮控件
        /// <para>kind = 1 删除复选框；kind = 2 删除选项按钮及疑似分组框</para>
        /// </summary>
        /// <param name="kind">要删除的控件类别</param>
        public static void DeleteBinaryControls(Excel.Application app, Excel.Range scope, int kind)
        {
            // Deletes controls that overlap the visible cells of scope. For kind 2 it also deletes
            // OLE objects whose underlying type name contains "OptionButton". Shapes are then
            // checked for every kind, but only kinds 1 and 2 delete anything, so any other value
            // leaves the sheet unchanged.
            if (app == null || scope == null) return;

            // The four application settings are saved before being changed, and the finally block
            // restores them on both normal exit and exceptions.
            var calcBefore = app.Calculation;
            var screenBefore = app.ScreenUpdating;
            var eventsBefore = app.EnableEvents;
            var alertsBefore = app.DisplayAlerts;

            Excel.Range visibleRange = null;

            try
            {
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.DisplayAlerts = false;
                // Manual calculation, disabled events and no alerts keep each deletion from
                // triggering recalculation, event handlers or confirmation prompts while the loops
                // run.
                app.Calculation = Excel.XlCalculation.xlCalculationManual;

                var ws = scope.Worksheet;

                // 只处理可见区域
                visibleRange = ExcelUtil.TryVisible(scope, MaxBulkCleanupCells);
                // An early return still passes through the finally block, so the saved settings
                // are restored.
                if (visibleRange == null) return;

                int areaCount = GetAreaCount(visibleRange);
                if (areaCount > MaxBulkCleanupAreas)
                    LogHelper.Info($"RangeEngineer delete binary controls has {areaCount} visible areas and will be processed sequentially.");

                // The whole sheet's OLE objects and shapes are scanned once per visible area; a
                // control is only considered when its bounding box overlaps the current area's
                // box.
                for (int ai = 1; ai <= areaCount; ai++)
                {
                    Excel.Range area = GetArea(visibleRange, ai);

                    // 目标区域（Excel 点）
                    var regionFRect = new FRect((float)area.Left, (float)area.Top, (float)area.Width, (float)area.Height);

                    // Positions of the area and of each control are in points, so the overlap test
                    // compares like units.
                    if (kind == 2)
                    {
                        // —— 删除 OLE OptionButton（ActiveX开发工具里那种）——
                        Excel.OLEObjects? oles = null;
                        try
                        {
                            // OLE objects are scanned only for kind 2; checkboxes from kind 1 are
                            // found only through the Shapes pass below.
                            oles = ws.OLEObjects() as Excel.OLEObjects;
                            int oleCount = oles?.Count ?? 0;
                            // Iterating from the last index down means a deletion never shifts the
                            // index of an item not yet visited.
                            for (int i = oleCount; i >= 1; i--)
                            {
                                Excel.OLEObject? ole = null;
                                try
                                {
                                    ole = oles!.Item(i) as Excel.OLEObject;
                                    if (ole == null) continue;

                                    var fr = new FRect((float)ole.Left, (float)ole.Top, (float)ole.Width, (float)ole.Height);
                                    // The overlap test is strict, so a control that only touches
                                    // the area's edge is skipped.
                                    if (!fr.Intersects(regionFRect)) continue;

                                    // 只删控件，不碰图片/文本框/箭头等
                                    bool isOptionButton = Try(() =>
                                        (ole.Object?.GetType()?.FullName ?? "")
                                        .IndexOf("OptionButton", StringComparison.OrdinalIgnoreCase) >= 0, false);

                                    // 如需同时删 checkbox 控件，可并入 kind==1 的命名规则
                                    if (isOptionButton)
                                        ole.Delete();
                                }
                                catch (Exception ex) { LogHelper.Info("RangeEngineer delete OLE control failed, continue next control: " + ex.Message); }
                                finally
                                {
                                    // Each item is released in its own finally so a failed
                                    // deletion still frees its COM reference before moving to the
                                    // next index.
                                    if (ole != null) RangeEngineer.ReleaseComObject(ole);
                                }
                            }
                        }
                        finally
                        {
                            if (oles != null) RangeEngineer.ReleaseComObject(oles);
                        }
                    }

                    // —— 删除 Forms/ActiveX 控件在 Shapes 里对应的 Shape ——
                    var shapes = ws.Shapes;
                    int count = shapes?.Count ?? 0;
                    // Same backward iteration as the OLE pass, for the same reason: Delete removes
                    // the item and would shift later indexes.
                    for (int i = count; i >= 1; i--)
                    {
                        Excel.Shape? shp = null;
                        try
                        {
                            shp = shapes!.Item(i);
                            if (shp == null) continue;

                            var fr = new FRect((float)shp.Left, (float)shp.Top, (float)shp.Width, (float)shp.Height);
                            if (!fr.Intersects(regionFRect)) continue;

                            // Only Forms controls can qualify through LooksLikeCheckbox,
                            // LooksLikeOptionButton or the group-box test; any shape, including a
                            // picture, qualifies through a matching name prefix.
                            bool isFormControl = shp.Type == Microsoft.Office.Core.MsoShapeType.msoFormControl;
                            string name = shp.Name ?? "";

                            /*常规判定命名*/
                            bool isChkName = name.StartsWith("chk_", StringComparison.OrdinalIgnoreCase);
                            bool isOptName = name.StartsWith("opt_", StringComparison.OrdinalIgnoreCase);

                            /*某些自制方框判定*/
                            bool isMaybeGroupBox =
                                                    isFormControl
                                                 && IsMaybeGroupBox(shp)          // 根据Name/类型做弱判断
                                                 && IsHiddenLinesOrFill(shp)      // 无线/无填充/透明
                                                 && string.IsNullOrWhiteSpace(GetShapeTextSafe(shp)); // 无文字避免误杀真正的图形

                            // Kind 1 deletes a shape whose name starts with chk_, ignoring case.
                            // Because LooksLikeCheckbox also requires that prefix, a Forms control
                            // without it is never deleted here. Kind 2 deletes opt_ shapes,
                            // opt_-named Forms controls that pass LooksLikeOptionButton, and
                            // suspected group boxes.
                            if (kind == 1)
                            {
                                // 删除 checkbox：按名称前缀 chk_，或 Forms 控件且形态像 checkbox
                                if (isChkName || (isFormControl && LooksLikeCheckbox(shp)))
                                        shp.Delete();
                            }
                            else if (kind == 2)
                            {
                                // 删除 optionbutton：按名称前缀 opt_，或 Forms 控件且形态像 optionbutton，或疑似分组框
                                if (isOptName || ((isFormControl && LooksLikeOptionButton(shp))) || isMaybeGroupBox)
                                        shp.Delete();
                            }
                        }
                        catch (Exception ex) { LogHelper.Info("RangeEngineer delete shape control failed, continue next shape: " + ex.Message); }
                        finally
                        {
                            if (shp != null) RangeEngineer.ReleaseComObject(shp);
                        }
                    }
                }
            }
            finally
            {
                // The visible range is released before the settings are restored; the per-area
                // ranges from GetArea are not released here.
                if (visibleRange != null) RangeEngineer.ReleaseComObject(visibleRange);
                app.Calculation = calcBefore;
                app.DisplayAlerts = alertsBefore;
                app.EnableEvents = eventsBefore;
                app.ScreenUpdating = screenBefore;
            }
        }

        /// <summary>
        /// Runs f and returns its result; any exception is logged and replaced by fallback. The
        /// property probes below use it so that a missing COM property reads as a plain false or
        /// empty string.
        /// </summary>
        private static T Try<T>(Func<T> f, T fallback)
        {
            try { return f(); }
            catch (Exception ex) { LogHelper.Info("RangeEngineer safe fallback used: " + ex.Message); return fallback; }
        }

        // 兼容 .NET Framework 4.x 的简易矩形
        private readonly struct FRect
        {
            public readonly float L, T, W, H;
            public FRect(float l, float t, float w, float h) { L = l; T = t; W = w; H = h; }
            public float R => L + W;
            public float B => T + H;
            /// <summary>
            /// Strict overlap: boxes that only share an edge do not intersect. For example, L=0,
            /// W=10 gives R=10, and another box with L=10 fails because R &lt;= o.L.
            /// </summary>
            public bool Intersects(FRect o) => !(R <= o.L || o.R <= L || B <= o.T || o.B <= T);
        }

        /// <summary>
        /// Weak name-only test: true when the shape name contains "group" in any case, or contains
        /// 组. The shape type is not inspected.
        /// </summary>
        private static bool IsMaybeGroupBox(Excel.Shape shp)
        {
            var name = shp.Name ?? "";
            // 自制“分组框”常见做法：msoAutoShape（可能是矩形/圆角矩形）
            if (name.IndexOf("group", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("组",     StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Returns the shape's text, or "" when none can be read. TextFrame2 is used when it
        /// reports text; otherwise TextFrame.Characters is tried. Every failure falls back to "".
        /// </summary>
        private static string GetShapeTextSafe(Excel.Shape shp)
        {
            // 优先 TextFrame2
            if (Try(() => shp.TextFrame2.HasText == Microsoft.Office.Core.MsoTriState.msoTrue, false))
                return Try(() => shp.TextFrame2.TextRange.Text ?? "", "");
            return Try(() =>
            {
                var chars = shp.TextFrame.Characters(Type.Missing, Type.Missing);
                if (chars is null) return "";
                return chars.Text ?? "";
            }, "");
        }

        /// <summary>
        /// True when either the outline or the fill is explicitly invisible. A property that throws
        /// counts as visible, so shapes with unreadable formatting are not treated as hidden.
        /// </summary>
        private static bool IsHiddenLinesOrFill(Excel.Shape shp)
        {
            bool noLine = Try(() => shp.Line.Visible == Microsoft.Office.Core.MsoTriState.msoFalse, false);
            bool noFill = Try(() => shp.Fill.Visible == Microsoft.Office.Core.MsoTriState.msoFalse, false);
            return noLine || noFill;
        }

        /// <summary>
        /// These probes only test whether reading the property throws: hasLink means LinkedCell is
        /// readable, and hasRange means DropDownLines is readable, which is true for list-style
        /// controls.
        /// </summary>
        private static bool LooksLikeCheckbox(Excel.Shape shp)
        {
            bool hasLink  = Try(() => { _ = shp.ControlFormat.LinkedCell;   return true;  }, false);
            bool hasRange = Try(() => { _ = shp.ControlFormat.DropDownLines; return true; }, false);

            // 体型经验：checkbox 常高 14~18pt，宽 20~30pt
            bool sizeOk = shp.Height >= 12 && shp.Height <= 24 && shp.Width >= 12 && shp.Width <= 40;

            // 只有 LinkedCell、没有 DropDownLines，且体型像checkbox 且 名称前缀是chk 再判
            return hasLink && !hasRange && sizeOk && shp.Name.StartsWith("chk_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same probes and size window as LooksLikeCheckbox; the only difference is the required
        /// opt_ name prefix.
        /// </summary>
        private static bool LooksLikeOptionButton(Excel.Shape shp)
        {
            bool hasLink  = Try(() => { _ = shp.ControlFormat.LinkedCell;   return true;  }, false);
            bool hasRange = Try(() => { _ = shp.ControlFormat.DropDownLines; return true; }, false);
            bool sizeOk   = shp.Height >= 12 && shp.Height <= 24 && shp.Width >= 12 && shp.Width <= 40;
            // 只有 LinkedCell、没有 DropDownLines，且体型像OptionButton 且 名称前缀是opt 再判
            return hasLink && !hasRange && sizeOk && shp.Name.StartsWith("opt_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears all conditional formats from the editable visible cells of scope. It first tries
        /// one delete on the whole visible range, then per area, and only when both fail does it
        /// build a cell mask.
        /// </summary>
        public static void ClearConditionalFormatting_All(Excel.Application app,Excel.Range scope,bool strictProtection = false)
        {
            if (app == null || scope == null) return;

            using (new ExcelAppContext(app))
            {
                var ws = scope.Worksheet;

                // The visible range comes from GetSupportedCleanupRange, so an oversized or
                // uncountable scope ends the method here with nothing changed.
                var visible = GetSupportedCleanupRange(scope, "删除条件格式");
                if (visible == null) return;

                // 先对整个可见区域一次性删除，失败再按区块处理
                try
                {
                    // A successful bulk delete returns at once and skips all per-area work.
                    visible.FormatConditions.Delete();
                    return;
                }
                catch (Exception ex)
                {
                    LogHelper.Info("RangeEngineer delete visible conditional formats failed, fallback to area processing: " + ex.Message);
                }

                int areaCount = GetAreaCount(visible);

                // One sampling probe with step 16 is shared by every area's editability mask.
                var probe = new SamplingLockedProbe(step: 16);

                for (int ai = 1; ai <= areaCount; ai++)
                {
                    Excel.Range area = null;
                    area = GetArea(visible, ai);

                    // 区块尺寸
                    var (rows, cols) = GetAreaDimensions(area);
                    // An area reporting zero rows or columns has nothing to mask and is skipped.
                    if (rows == 0 || cols == 0) continue;

                    // 按“每一格”判断该格是否存在条件格式
                    var cfMask = new bool[rows, cols];

                    // 先整块删除该区块的条件格式，失败时再读取命中单元格按可编辑区块删除
                    try
                    {
                        // Deleting per area succeeds in most cases; the mask path below runs only
                        // for an area whose delete threw.
                        area.FormatConditions.Delete();
                        continue;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("RangeEngineer条件格式区域删除失败，开始读取命中单元格。区域: "
                            + RangeEngineCom.GetSafeRangeAddress(area) + ", 错误: " + ex.Message, ex);
                    }

                    Excel.Range affected = null;
                    try
                    {
                        // SpecialCells raises an exception when no cell matches, so a throw here
                        // is treated as "nothing to do in this area".
                        affected = area.SpecialCells(Excel.XlCellType.xlCellTypeAllFormatConditions);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("RangeEngineer get conditional format cells failed, skip current area: " + ex.Message);
                        continue;
                    }

                    // This check only rejects a null result or one with no areas; any positive
                    // area count proceeds.
                    if (!HasSupportedAreaCount(affected))
                    {
                        LogHelper.Info($"RangeEngineer condition format cells have too many areas, skip current area. Limit: {MaxBulkCleanupAreas}");
                        continue;
                    }

                    try
                    {
                            // 填充掩码：格里有 FormatConditions 就算命中
                                ForEachBoundedCell(affected, cell =>
                                {
                                    // Converts sheet coordinates to mask offsets: an area starting
                                    // at row 5, column 3 puts cell (7, 4) at [2, 1]. Cells outside
                                    // the area's bounds are ignored.
                                    int rr = cell.Row - area.Row;
                                    int cc = cell.Column - area.Column;
                                    if (rr >= 0 && rr < rows && cc >= 0 && cc < cols) cfMask[rr, cc] = true;
                                });

                        // 可编辑掩码
                        var protMask = EditabilityMask.Build(area, strictProtection, probe);

                        // A cell is targeted only when it has a conditional format and the
                        // editability mask allows writing.
                        var mask = MaskComposer.And(cfMask, protMask);
                        // Rectangles are built from mask offsets plus the area's top-left corner,
                        // so they are in sheet coordinates ready for GetWorksheetRange.
                        var rects = AreaCompactor.Compress(mask, area.Row, area.Column);
                        if (rects == null || rects.Count == 0) continue;
                        // Rectangles are re-cut around merged cells before any delete, and an
                        // empty result skips the area.
                        rects = MergeGuard.SliceByMerge(ws, rects);
                        if (rects == null || rects.Count == 0) continue;

                        foreach (var r in rects)
                        {
                            Excel.Range block = null;
                            try
                            {
                                // Each rectangle gets its own range object, released right after
                                // the delete or in the catch, so a failed block does not stop
                                // later ones.
                                block = GetWorksheetRange(ws, r);
                                block.FormatConditions.Delete();
                                RangeEngineer.ReleaseComObject(block);
                                block = null;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Info("RangeEngineer delete conditional format block failed, continue next block: " + ex.Message);
                                if (block != null) RangeEngineer.ReleaseComObject(block);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while building masks or rectangles falls back to checking
                        // each matched cell and deleting only where Count is above zero; this
                        // fallback ignores the editability mask.
                        LogHelper.Info("RangeEngineer batch delete conditional format blocks failed, fallback to cell processing: " + ex.Message);
                            ForEachBoundedCell(affected, cell =>
                            {
                                try
                                {
                                    if (cell.FormatConditions.Count > 0)
                                        cell.FormatConditions.Delete();                // 删除该格全部条件格式
                                }
                                catch (Exception cellEx)
                                {
                                    LogHelper.Info("RangeEngineer delete conditional format cell failed, continue next cell: " + cellEx.Message);
                                }
                            });
                        }
                    }


                // An empty undo action is registered under the operation name once the area
                // processing is finished.
                UndoHelper.RegisterManagedUndo(app, "删除条件格式", () => { });
            }
        }

        /// <summary>
        /// Clears cells whose value is zero within zeroTolerance in the editable visible part of
        /// scope. When includeFormulaZeros is false, cells whose formula text starts with "=" are
        /// kept. No undo data is recorded.
        /// </summary>
        public static void ClearZeros_OnePassAddr(
            Excel.Application app,
            Excel.Range scope,
            // 公式为 0 是否清除（勾选后：公式算出的 0 会被清）
            bool includeFormulaZeros = true,
            double zeroTolerance = 1e-9,
            bool strictProtection = false
            )
        {
            if (app == null || scope == null) return;

            using (new ExcelAppContext(app))
            {
                try
                {
                        var ws = scope.Worksheet;

                    // ========= 只处理可见内容（自动过滤隐藏行/列）=========
                    var visible = GetSupportedCleanupRange(scope, "清除零值");
                    if (visible == null) return;
                    
                    // Every area is scanned and its addresses collected before anything is
                    // cleared, so masks are built from the values as they were before the
                    // operation.
                    int areasCount = visible.Areas.Count;

                    // ========= 收集所有区块 =========
                    var allAreas = new List<string>();

                    // 一个探针跨所有Area复用
                    var probe = new SamplingLockedProbe(step: 16);

                    // 一套读取区域值与公式的服务
                    var reader = new RangeReader(ws);

                    for (int ai = 1; ai <= areasCount; ai++)
                    {
                        Excel.Range area = null;
                        area = GetArea(visible, ai);


                        // 区块尺寸
                        var (rows, cols) = GetAreaDimensions(area);
                        if (rows == 0 || cols == 0) continue;

                        object[,] vals = reader.ReadValues(area);

                        object [,]? formulas = null;

                        // Formulas are read only when they are needed to exclude formula cells
                        // from the zero mask.
                        if (!includeFormulaZeros)
                        {
                            // 这里要区分单值或者数组，简单区块为单值类型
                            object f = area.Formula;

                            // Formula returns a 2-D array for a multi-cell area but a single value
                            // for one cell, so the single value is wrapped into a 1 by 1 array to
                            // match the mask shape.
                            if (f is object[,] arr2D) formulas = reader.ReadFormulas(area);
                            else { formulas = new object[1, 1]; formulas[0, 0] = f; }

                        }

                        // 归一为 2D 再走掩码
                        vals = reader.Ensure2D(vals, rows, cols);

                        // BuildZeroMask applies the tolerance and, when formula zeros are
                        // excluded, removes formula cells.
                        var valMask = BuildZeroMask(vals, formulas, includeFormulaZeros, zeroTolerance);

                        // 可编辑掩码（锁定/未锁定，是锁定的就不清除内容）
                        var protMask = EditabilityMask.Build(area, strictProtection, probe);

                        // Zero cells that are not editable are dropped by the AND before
                        // rectangles are built.
                        var rects = AreaCompactor.Compress(MaskComposer.And(valMask, protMask), area.Row, area.Column);
                        if (rects == null || rects.Count == 0) continue;
                        rects = MergeGuard.SliceByMerge(ws, rects);
                        if (rects == null || rects.Count == 0) continue;

                        for (int i = 0; i < rects.Count; i++)
                            allAreas.Add(ExcelUtil.RectToA1(rects[i]));
                    }

                    // Nothing matched in any area, so the method returns without touching the
                    // sheet.
                    if (allAreas.Count == 0) return;

                    // 合并单元格外扩：保证合并格原点被清空
                    allAreas = MergeGuard.ExpandToMergeAreas(ws, allAreas);

                    // Blocks are cleared one at a time with their COM references released; an
                    // exception here jumps to the catch below and stops the remaining blocks.
                    foreach (var addr in allAreas)
                    {
                        Excel.Range block = null;
                        try
                        {
                            block = ws.Range[addr];
                            block.ClearContents();
                        }
                        finally
                        {
                            if (block != null) RangeEngineer.ReleaseComObject(block);
                        }
                    }

                    return;
                }
                catch (Exception ex)
                {
                    // Any exception in the whole operation is logged and swallowed, so callers
                    // never see a failure from this method.
                    LogHelper.Info("RangeEngineer delete blank cells force recalculate failed: " + ex.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Clears editable visible cells that do not count as numbers and returns true only when at
        /// least one cleared cell was recorded for undo. With treatNumericTextAsNumber, text that
        /// reads as a number is kept. With includeFormulaNumbers false, formula cells are cleared
        /// even when their result is numeric.
        /// </summary>
        public static bool ClearNonNumeric(
            Excel.Application app,
            Excel.Range scope,
            // 公式计算结果为数字是否保留
            bool includeFormulaNumbers = true,
            //Text字符串是数字型是否视为数字保留
            bool treatNumericTextAsNumber = false,
            bool strictProtection = false
            )
        {
            if (app == null || scope == null) return false;


            using (new ExcelAppContext(app))
            {
                var ws = scope.Worksheet;

                var visible = GetSupportedCleanupRange(scope, "清除非数字");
                if (visible == null) return false;

                var reader = new RangeReader(ws);

                var allAreas = new List<string>();
                var undoEntriesAll = new List<UnDoDiffEntry>();

                var probe = new SamplingLockedProbe(step: 16);

                int areaCount = visible.Areas.Count;
                for (int ai = 1; ai <= areaCount; ai++)
                {
                        Excel.Range area = null;
                        area = GetArea(visible, ai);

                        // 区块尺寸
                        var (rows, cols) = GetAreaDimensions(area);
                        if (rows == 0 || cols == 0) continue;

                        object[,] vals = reader.ReadValues(area);

                        // 归一为“数值命中=true”的掩码
                        var numberMask = MaskComposer.IsNumber(vals, treatNumericTextAsNumber);

                        // Formulas are always read here because the undo entries below need the
                        // old formula text.
                        object[,] formulas = reader.ReadFormulas(area);

                        // 公式数值是否保留：
                        // 不保留时，公式单元格不算数字（仅当 !includeFormulaNumbers 才参与）
                        if (!includeFormulaNumbers)
                        {
                            // 命中“公式”的单元格
                            bool[,] formulaNumMask = MaskComposer.FromPredicate(formulas, f =>
                            {
                                string fs = f as string;
                                return !string.IsNullOrEmpty(fs) && fs[0] == '=';
                            });

                            // Removing formula cells from the number mask makes them invalid, so
                            // they are cleared whatever their result.
                            numberMask = MaskComposer.And(numberMask, MaskComposer.Not(formulaNumMask));
                        }

                        // 被删除的条件：(不是数字型) 且 可编辑(EditabilityMask)
                        bool[,] invalidMask = MaskComposer.Not(numberMask);      // 不是数字型
                        // The same strictProtection flag and shared probe govern editability for
                        // every area.
                        bool[,] protMask = EditabilityMask.Build(area, strictProtection, probe); // 可编辑 与该参数保持一致
                        bool[,] valMask = MaskComposer.And(invalidMask, protMask);                  // 与

                        int r0 = area.Row;
                        int c0 = area.Column;

                        int R = valMask.GetLength(0);
                        int C = valMask.GetLength(1);

                        for (int r = 0; r < R; r++)
                        {
                            for (int c = 0; c < C; c++)
                            {
                                // Undo entries are taken from valMask cell by cell before any
                                // clearing, with sheet coordinates found by adding the area's
                                // top-left row and column to the mask offsets.
                                if (!valMask[r, c]) continue;

                                object oldValue = vals[r, c];
                                object oldFormula = null;
                                // Only a string starting with "=" is kept as the old formula; for
                                // constants oldFormula stays null and oldValue alone restores the
                                // cell.
                                if (formulas != null && formulas[r, c] is string fs && fs.StartsWith("="))
                                    oldFormula = fs;

                                undoEntriesAll.Add(new UnDoDiffEntry(
                                    r: r0 + r,
                                    c: c0 + c,
                                    oldValue: oldValue,
                                    oldFormula: oldFormula
                                ));
                            }
                        }

                        // When no rectangle results, the area's undo entries are still kept, but
                        // it adds no addresses to clear.
                        var rects = AreaCompactor.Compress(valMask, area.Row, area.Column);
                        if (rects == null || rects.Count == 0) continue;
                        rects = MergeGuard.SliceByMerge(ws, rects);

                        for (int i = 0; i < rects.Count; i++)
                            allAreas.Add(ExcelUtil.RectToA1(rects[i]));
                }

                // A false result here means nothing was cleared, even if undo entries were
                // collected.
                if (allAreas.Count == 0) return false;

                // 合并单元格外扩：保证合并格原点被清空
                allAreas = MergeGuard.ExpandToMergeAreas(ws, allAreas);
                
                // The snapshot is taken once for all areas and before any ClearContents, so it
                // holds the values from before the operation.
                if (undoEntriesAll.Count > 0)
                    UnDoPack.SnapshotDiff(ws.Name, undoEntriesAll);
                
                foreach (var addr in allAreas)
                {
                    Excel.Range block = null;
                    try
                    {
                        block = ws.Range[addr];
                        block.ClearContents();
                    }
                    finally
                    {
                        if (block != null) RangeEngineer.ReleaseComObject(block);
                    }
                }
                    
                // Clearing errors are not caught in this method and propagate to the caller after
                // the snapshot has been stored.
                return undoEntriesAll.Count > 0;

            }

        }


        /// <summary>
        /// Clears editable visible cells that hold an error value, either as a constant or, when
        /// includeFormulaErrors is true, as a formula result. It returns true only when undo
        /// entries were recorded. Addresses are collected for all areas first, then cleared block
        /// by block, with a failing block logged and skipped.
        /// </summary>
        public static bool ClearErrors_OnePassAddr(
            Excel.Application app,
            Excel.Range scope,
            bool includeFormulaErrors = true,
            bool strictProtection = false
            )
        {
            if (app == null || scope == null) return false;


            using (new ExcelAppContext(app))
            {
                var ws = scope.Worksheet;

                var visible = GetSupportedCleanupRange(scope, "清除错误值");
                if (visible == null) return false;
                int areaCount = visible.Areas.Count;

                var probe = new SamplingLockedProbe(step: 16);
                var allAreas = new List<string>();

                var undoEntriesAll = new List<UnDoDiffEntry>();

                for (int ai = 1; ai <= areaCount; ai++)
                {
                        Excel.Range area = null;
                        area = GetArea(visible, ai);


                        var (rows, cols) = GetAreaDimensions(area);
                        if (rows == 0 || cols == 0) continue;

                        Excel.Range errCell = null;
                        Excel.Range errFormula = null;
                        Excel.Range errAll = null;


                        try
                        {
                            // SpecialCells throws when no cell matches, which is why a failure
                            // here is logged as "no error constants" and not treated as fatal.
                            errCell = area.SpecialCells(
                                Excel.XlCellType.xlCellTypeConstants,
                                Excel.XlSpecialCellsValue.xlErrors
                            );
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Info("RangeEngineer读取错误常量单元格失败，按无错误常量处理: " + ex.Message);
                        }

                        // When formula errors are excluded, errFormula stays null and only
                        // constant errors are collected.
                        if (includeFormulaErrors)
                        {
                            try
                            {
                                errFormula = area.SpecialCells(
                                    Excel.XlCellType.xlCellTypeFormulas,
                                    Excel.XlSpecialCellsValue.xlErrors
                                );
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Info("RangeEngineer读取错误公式单元格失败，按无错误公式处理: " + ex.Message);
                            }
                        }

                        // A result with no areas skips this area after releasing both ranges, so
                        // no reference leaks on the skip path.
                        if ((errCell != null && !HasSupportedAreaCount(errCell)) ||
                            (errFormula != null && !HasSupportedAreaCount(errFormula)))
                        {
                            LogHelper.Info($"RangeEngineer error cells have too many areas, skip current area. Limit: {MaxBulkCleanupAreas}");
                            if (errCell != null) RangeEngineer.ReleaseComObject(errCell);
                            if (errFormula != null) RangeEngineer.ReleaseComObject(errFormula);
                            continue;
                        }

                        bool hasErrors = false;
                        if (errCell != null || errFormula != null)
                        {
                            hasErrors = true;

                            if (errCell != null && errFormula != null)
                            {
                                // Union is only needed when both kinds exist; with one kind
                                // present, errAll is that same object, which matters for the
                                // release logic below.
                                errAll = app.Union(errCell, errFormula);
                            }
                            else
                            {
                                errAll = errCell ?? errFormula;
                            }

                            if (!HasSupportedAreaCount(errAll))
                            {
                                LogHelper.Info($"RangeEngineer error cells have too many areas, skip current area. Limit: {MaxBulkCleanupAreas}");
                                hasErrors = false;
                            }
                        }
                        else
                        {
                            hasErrors = false;
                        }

                        // 错误值掩码：只落“公式结果 or 常量”为错误
                        var errMask = new bool[rows, cols];
                        // The mask is filled from errAll's own cells and offset against the area's
                        // top-left corner, the same mapping as in the conditional-format cleaner.
                        if (hasErrors && errAll != null)
                        {
                            try
                            {
                                Excel.Range errCells = errAll.Cells;
                                long cellCount = RangeMetrics.GetRangeCellCount(errCells);
                                // An oversize or uncountable error set throws into the catch
                                // below, which resets the mask and sets hasErrors to false, so the
                                // area is left untouched.
                                if (cellCount <= 0 || cellCount > MaxBulkCleanupCells)
                                    throw new InvalidOperationException($"错误值区域过大或无法统计，当前上限为 {MaxBulkCleanupCells} 个单元格。");

                                for (long cellIndex = 1; cellIndex <= cellCount; cellIndex++)
                                {
                                    var cell = errCells[cellIndex] as Excel.Range;
                                    if (cell == null) continue;
                                    // Offsets outside the area are ignored; a cell at row 10 in an
                                    // area starting at row 8 maps to row offset 2.
                                    int rr = cell.Row - area.Row;
                                    int cc = cell.Column - area.Column;
                                    if (rr >= 0 && rr < rows && cc >= 0 && cc < cols)
                                        errMask[rr, cc] = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Info("RangeEngineer build error value mask failed, fallback to address processing: " + ex.Message);
                                errMask = new bool[rows, cols];
                                hasErrors = false;
                            }
                            finally
                            {
                                if (errCell != null) RangeEngineer.ReleaseComObject(errCell);
                                if (errFormula != null) RangeEngineer.ReleaseComObject(errFormula);
                                // errAll is released only when it is a separate union object; when
                                // it aliases errCell or errFormula it was already released, and
                                // releasing again would double-release.
                                if (errAll != null && errAll != errCell && errAll != errFormula)
                                    RangeEngineer.ReleaseComObject(errAll);
                            }

                        }


                        // Areas without errors skip the editability read and add nothing to the
                        // undo list or the address list.
                        if (hasErrors)
                        {
                            // 可编辑掩码（未锁定可写 / 已锁定不写）
                            bool[,] protMask = EditabilityMask.Build(area, strictProtection, probe);
                            // 只删“错误 且 可编辑”
                            bool[,] valMask = MaskComposer.And(errMask, protMask);

                            // AddDiffEntriesForMask rereads the whole area and throws on a size
                            // mismatch. That exception propagates out of the method before
                            // anything has been cleared, because all clearing happens after this
                            // loop.
                            AddDiffEntriesForMask(ws, area, valMask, undoEntriesAll);

                            var rects = AreaCompactor.Compress(valMask, area.Row, area.Column);
                            if (rects != null && rects.Count > 0)
                            {
                                rects = MergeGuard.SliceByMerge(ws, rects);
                                for (int i = 0; i < rects.Count; i++)
                                    allAreas.Add(ExcelUtil.RectToA1(rects[i]));
                            }
                        }
                }
                
                // No addresses means nothing is cleared and false is returned, even if the
                // collection loop ran.
                if (allAreas.Count == 0) return false;
                
                if (undoEntriesAll.Count > 0)
                    UnDoPack.SnapshotDiff(ws.Name, undoEntriesAll);

                foreach (var addr in allAreas)
                {
                    // Each block has its own try, so one failed ClearContents is logged with its
                    // address and the remaining blocks are still cleared.
                    try
                    {
                        Excel.Range block = null;
                        try
                        {
                            block = ws.Range[addr];
                            block.ClearContents();
                        }
                        finally
                        {
                            if (block != null) RangeEngineer.ReleaseComObject(block);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"RangeEngineer清除错误值区域失败，已跳过该区域。地址: {addr}, 错误: {ex.Message}", ex);
                    }
                }

                // The return reflects recorded entries, not how many blocks were cleared
                // successfully.
                return undoEntriesAll.Count > 0;
            }
        }

        /// <summary>
        /// Returns the area's row and column counts, or (0, 0) for a null area; callers skip any
        /// area with a zero dimension.
        /// </summary>
        private static (int rows, int cols) GetAreaDimensions(Excel.Range area)
        {
            // 行列数统一经度量工具取得，区域为空时按 0 处理
            Excel.Range rowsRange = area?.Rows;
            Excel.Range colsRange = area?.Columns;
            // The checked cast throws OverflowException instead of wrapping when a count exceeds
            // int range.
            int rows = rowsRange == null ? 0 : checked((int)ExcelRangeMetrics.GetDimensionCount(rowsRange, "行数"));
            int cols = colsRange == null ? 0 : checked((int)ExcelRangeMetrics.GetDimensionCount(colsRange, "列数"));
            return (rows, cols);
        }


        /// <summary>
        /// Appends one undo entry per true cell of writeMask, holding the cell's sheet row and
        /// column, its old value and, when it starts with "=", its old formula. The mask must have
        /// the same shape as the area.
        /// </summary>
        private static void AddDiffEntriesForMask(
            Excel.Worksheet ws,
            Excel.Range area,
            bool[,] writeMask,
            List<UnDoDiffEntry> diffEntries)
        {
            if (ws == null || area == null || writeMask == null || diffEntries == null) return;

            int rows = writeMask.GetLength(0);
            int cols = writeMask.GetLength(1);
            int r0 = area.Row;
            int c0 = area.Column;

            var reader = new RangeReader(ws);

            // 记录清除前的值与公式
            object[,] valsBefore = reader.ReadValues(area);
            object[,] formBefore = reader.ReadFormulas(area);

            // The read-back arrays must match the mask exactly; otherwise it throws, so a partial
            // read never produces misplaced undo entries.
            if (valsBefore.GetLength(0) != rows || valsBefore.GetLength(1) != cols || formBefore.GetLength(0) != rows || formBefore.GetLength(1) != cols)
            {
                throw new InvalidOperationException("错误值区域的旧值或公式读取不完整，已停止清除操作");
            }

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (!writeMask[r, c]) continue;

                    object oldValue = valsBefore[r, c];

                    object oldFormula = formBefore[r, c];
                    // Non-string or non-"=" formula content is stored as null, so constant cells
                    // are restored from oldValue alone.
                    if (!(oldFormula is string fs) || !fs.StartsWith("=")) oldFormula = null;

                    diffEntries.Add(new UnDoDiffEntry(
                        r: r0 + r,
                        c: c0 + c,
                        oldValue: oldValue,
                        oldFormula: oldFormula));
                }
            }
        }


        // ---------- 零值掩码 ----------
        private static bool[,] BuildZeroMask(object[,] vals, object[,] formulas, bool includeFormulas, double tol)
        {
            // 先是否为“零值”
            var isZero = MaskComposer.IsZero(vals, tol);

            if (includeFormulas) return isZero;

            // 不处理公式单元格 => 仅保留“非公式”的零值
            var isFormulaMask = MaskComposer.FromPredicate(formulas, x =>
            {
                // A null or empty entry, or one not starting with "=", is treated as a non-formula
                // cell.
                string fs = x as string;
                return !string.IsNullOrEmpty(fs) && fs[0] == '=';
            });

            // Not then And turns "zero" into "zero and not a formula", cell by cell, with the same
            // shape as the value mask.
            var nonFormulaMask = MaskComposer.Not(isFormulaMask);
            return MaskComposer.And(isZero, nonFormulaMask);
        }

    }
}
