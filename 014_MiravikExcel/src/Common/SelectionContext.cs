/*
 * Builds a one-time snapshot of a worksheet selection for a single operation, so later code uses
 * these captured ranges instead of reading the selection again. BuildCore first bounds the
 * selection by intersecting it with UsedRange. It then derives the visible cells and, from those,
 * the non-empty cells (the union of constants and formulas). It reads the sheet's protection state
 * and allow-edit rectangles, and finally enumerates areas and totals their cells. Failures at any
 * stage shrink the snapshot to null Visible/NonEmpty with no areas instead of throwing.
 * EditabilityMaskFor relies on the captured protection data, and Dispose releases the owned COM
 * references and logs the elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using Miravik.Excel.RangeEngine;

namespace Miravik.Excel.Common
{
    /// <summary>
    /// Application 和选区快照的廉价请求作用域
    /// 捕获 raw 选区 可见选区 非空单元格和允许编辑矩形 后续 API 不再自行读取选区
    /// </summary>
    public sealed class SelectionContext : IDisposable
    {
        /// <summary>
        /// 启动前性能保护阈值
        /// WPS 不支持 SpecialCells 时避免全列全行遍历
        /// </summary>
        private const long MaxContextCells = 200000;
        /// <summary>
        /// Areas 碎片阈值 常规跨列选区通常只产生少量区域 影响实际性能的是区域数和总耗时 不是区域总面积
        /// </summary>
        private const int MaxContextAreas = 1000;
        /// <summary>
        /// Upper bound on how many rows or columns of one area RangeDimensionHasHidden checks one
        /// by one; anything larger is treated as possibly hidden, which disables the WPS
        /// visible-cell fallback.
        /// </summary>
        private const int MaxHiddenDimensionScan = 5000;

        /// <summary>
        /// Created from the application in the constructor and disposed first in Dispose, before
        /// the COM references are released.
        /// </summary>
        private readonly ExcelAppContext _appCtx;
        /// <summary>
        /// Started in the constructor, which runs only after BuildCore has done all its COM reads,
        /// so the logged time covers the context's lifetime, not snapshot building.
        /// </summary>
        private readonly Stopwatch _sw;
        private readonly string _opName;
        /// <summary>
        /// A true flag means Dispose releases that property's COM reference; false means the caller
        /// or another property still holds the same object, for example NonEmpty pointing at the
        /// Visible range.
        /// </summary>
        private readonly bool _ownsRaw;
        private readonly bool _ownsVisible;
        private readonly bool _ownsNonEmpty;
        /// <summary>
        /// Created lazily by SharedLockedProbe and reused for every EditabilityMaskFor call on this
        /// snapshot.
        /// </summary>
        private ILockedProbe _sharedProbe;
        private bool _disposed;

        public Application App { get; }
        public Range Raw { get; }
        public Range Visible { get; }
        public Range NonEmpty { get; }
        public Worksheet Worksheet { get; }
        public bool IsProtected { get; }
        public IReadOnlyList<Rect> AllowEditRects { get; }
        /// <summary>
        /// Fixed at construction from Areas.Count, so it stays 0 whenever area enumeration was
        /// skipped or failed.
        /// </summary>
        public int AreaCount { get; }
        public IReadOnlyList<Range> Areas { get; }
        /// <summary>
        /// Sum of cell counts over Areas; 0 when enumeration was skipped, failed or the selection
        /// was empty.
        /// </summary>
        public long TotalCellCount { get; }
        /// <summary>
        /// With the default threshold of 5, a 2x2 selection (4 cells) counts as small, and so does
        /// an empty snapshot with 0 cells.
        /// </summary>
        public bool IsSmall(int threshold = 5) { return TotalCellCount <= threshold; }
        /// <summary>
        /// When set, it is appended after " | " to the performance line written in Dispose.
        /// </summary>
        public string ExtraInfo { get; set; }

        /// <summary>
        /// Null lists are replaced with empty ones, so Areas and AllowEditRects are never null for
        /// callers.
        /// </summary>
        private SelectionContext(string operationName, Application app, Range raw, Range visible, Range nonEmpty,
            Worksheet ws, bool isProtected, IReadOnlyList<Rect> allowEditRects, IReadOnlyList<Range> areas, long totalCells,
            bool ownsRaw, bool ownsVisible, bool ownsNonEmpty)
        {
            _opName = operationName ?? "Op";
            _sw = Stopwatch.StartNew();
            _ownsRaw = ownsRaw; _ownsVisible = ownsVisible; _ownsNonEmpty = ownsNonEmpty;
            _appCtx = new ExcelAppContext(app);
            App = app;
            Raw = raw;
            Visible = visible;
            NonEmpty = nonEmpty;
            Worksheet = ws;
            IsProtected = isProtected;
            AllowEditRects = allowEditRects ?? new List<Rect>();
            Areas = areas ?? new List<Range>();
            AreaCount = Areas.Count;
            TotalCellCount = totalCells;
        }

        /// <summary>获取当前选区快照 需在调用方持有应用和选区对象的完整请求内使用</summary>
        public static SelectionContext Begin(string operationName, Application app)
        {
            if (app == null) { throw new ArgumentNullException("app"); }
            // The cast yields null when the selection is not a range; BuildCore then skips all
            // work and returns a snapshot with null ranges and zero cells.
            Range raw = app.Selection as Range;
            // Passing false keeps the selection owned by the caller, so Dispose never releases Raw
            // for contexts built here.
            return BuildCore(operationName, app, raw, false);
        }

        /// <summary>
        /// 为指定区域生成快照 需与用于操作的区域处于同一请求范围
        /// </summary>
        public static SelectionContext FromRange(string operationName, Application app, Range target)
        {
            if (app == null) { throw new ArgumentNullException("app"); }
            return BuildCore(operationName, app, target, false);
        }

        /// <summary>
        /// Pipeline: bound raw to UsedRange, derive Visible, derive NonEmpty, read protection, then
        /// enumerate areas from NonEmpty or Visible. Each ownsX flag tracks which locals must be
        /// released, and ownership moves whenever one local is reassigned into another.
        /// </summary>
        private static SelectionContext BuildCore(string operationName, Application app, Range raw, bool ownsRaw)
        {
            Range visible = null;
            Range nonEmpty = null;
            Worksheet ws = null;
            bool isProtected = false;
            bool protectionConfirmed = false;
            bool ownsVisible = false;
            bool ownsNonEmpty = false;
            // Stays true unless the non-empty set could not be fully built; a false value makes
            // the later geometry check discard both Visible and NonEmpty.
            bool nonEmptyComplete = true;
            List<Rect> rects = new List<Rect>();
            List<Range> areas = new List<Range>();
            long totalCells = 0;

            if (raw != null)
            {
                ws = raw.Worksheet;
                // Early return when raw has no areas or they cannot be read: Worksheet is kept,
                // but protection is never read, so IsProtected is false and no rectangles are
                // captured.
                if (!HasSupportedAreaCount(raw))
                {
                    LogHelper.Info("SelectionContext 原始选区无有效区域，已跳过 UsedRange 求交和后续处理。");
                    return new SelectionContext(operationName, app, raw, null, null, ws, false, rects, areas, 0, ownsRaw, false, false);
                }
                Range usedRange = null;
                Range intersection = null;
                try
                {
                    // 先与 UsedRange 求交 使后续计数有界
                    usedRange = ws != null ? ws.UsedRange : null;
                    // Intersect returns null when the selection lies entirely outside the used
                    // range, which leaves nothing to enumerate.
                    intersection = usedRange == null ? null : app.Intersect(raw, usedRange);
                }
                catch (Exception intersectEx)
                {
                    LogHelper.Info("SelectionContext narrow selection to UsedRange failed, treat as empty selection: " + intersectEx.Message);
                }
                if (intersection != null)
                {
                    try
                    {
                        // The long.MaxValue fallback makes an unreadable count exceed the limit.
                        // For example, column A against a used range of A1:C300000 gives 300000
                        // cells, which is over 200000, so enumeration is skipped.
                        if (GetRangeCellCount(intersection, "SelectionContext 统计已用选区大小", long.MaxValue) > MaxContextCells
                            || !HasSupportedAreaCount(intersection))
                        {
                            LogHelper.Info("SelectionContext 已用选区过大，跳过可见和非空单元格枚举。当前上限为 " + MaxContextCells + " 个单元格");
                            ReleaseComObject(intersection);
                            intersection = null;
                        }
                    }
                    catch (Exception interEx)
                    {
                        LogHelper.Info("SelectionContext 统计已用选区大小失败，跳过可见和非空单元格枚举: " + interEx.Message);
                        ReleaseComObject(intersection);
                        intersection = null;
                    }
                }
                try
                {
                    // With intersection dropped for size or failure, Visible stays null and every
                    // later stage is skipped.
                    visible = intersection == null
                        ? null
                        : ExcelFunction.SpecialCellsWithin(
                            app,
                            intersection,
                            XlCellType.xlCellTypeVisible,
                            null);
                    ownsVisible = visible != null;
                }
                catch (Exception ex)
                {
                    // WPS 不支持此类过滤 SpecialCellsWithin 参数绑定会直接异常
                    // 无隐藏行列时已用选区本身即为可见区域
                    LogHelper.Info("SelectionContext get visible cells failed, try WPS fallback: " + ex.Message);
                    // If no row or column of the intersection is hidden, the intersection itself
                    // is the visible set. Setting intersection to null hands its ownership to
                    // visible, so the final release does not free it twice.
                    if (intersection != null && !HasHiddenRowsOrColumns(intersection, "SelectionContext"))
                    {
                        visible = intersection;
                        ownsVisible = true;
                        intersection = null;
                    }
                    else
                    {
                        visible = null;
                    }
                }
                if (visible != null && HasSupportedAreaCount(visible))
                {
                    // Excel 支持从可见区域直接枚举内容和公式 非空集合等于这两组非空单元格的并集 避免分别扫描已用矩形
                    Range visibleRange = visible;
                    Range nonEmptyConstant = null;
                    Range nonEmptyFormula = null;
                    // Set when either special-cell filter throws; one failure is enough to abandon
                    // both filtered results.
                    bool useVisibleContentMask = false;
                    try
                    {
                        try
                        {
                            nonEmptyConstant = ExcelFunction.SpecialCellsWithin(
                                app,
                                visibleRange,
                                XlCellType.xlCellTypeConstants,
                                (int)(XlSpecialCellsValue.xlNumbers | XlSpecialCellsValue.xlTextValues | XlSpecialCellsValue.xlLogical | XlSpecialCellsValue.xlErrors));
                        }
                        catch (Exception constEx)
                        {
                            useVisibleContentMask = true;
                            LogHelper.Info("SelectionContext 常量筛选不可用，回退限定可见范围的内容掩码: " + constEx.Message);
                        }

                        try
                        {
                            nonEmptyFormula = ExcelFunction.SpecialCellsWithin(
                                app,
                                visibleRange,
                                XlCellType.xlCellTypeFormulas,
                                (int)(XlSpecialCellsValue.xlNumbers | XlSpecialCellsValue.xlTextValues | XlSpecialCellsValue.xlLogical | XlSpecialCellsValue.xlErrors));
                        }
                        catch (Exception formulaEx)
                        {
                            useVisibleContentMask = true;
                            LogHelper.Info("SelectionContext 公式筛选不可用，回退限定可见范围的内容掩码: " + formulaEx.Message);
                        }

                        // The visible range is used as a superset of the non-empty cells. It is
                        // not owned here because Visible already owns the same object.
                        if (useVisibleContentMask)
                        {
                            nonEmpty = visibleRange;
                            ownsNonEmpty = false;
                        }
                        else
                        {
                            // A filtered result whose areas are unreadable or empty marks NonEmpty
                            // incomplete, which later discards the whole geometry.
                            if ((nonEmptyConstant != null && !HasSupportedAreaCount(nonEmptyConstant))
                                || (nonEmptyFormula != null && !HasSupportedAreaCount(nonEmptyFormula)))
                            {
                                LogHelper.Info("SelectionContext non-empty cells have too many areas, skip union and enumeration.");
                                nonEmpty = null;
                                nonEmptyComplete = false;
                            }
                            // 常量和公式两组非空区域并集 结果是完整非空单元格集合
                            else if (nonEmptyConstant != null && nonEmptyFormula != null)
                            {
                                try
                                {
                                    // Union creates a new range, so both filtered parts are still
                                    // released in the finally block below.
                                    nonEmpty = app.Union(nonEmptyConstant, nonEmptyFormula);
                                }
                                catch (Exception unionEx)
                                {
                                    // 并集失败后回退单项可能漏掉某类非空内容 直接按保守语义停止处理
                                    LogHelper.Info("SelectionContext 合并非空区域失败，已停止处理整个选区: " + unionEx.Message);
                                    nonEmptyComplete = false;
                                }
                                ownsNonEmpty = nonEmpty != null;
                                nonEmptyComplete = nonEmpty != null;
                            }
                            else if (nonEmptyConstant != null)
                            {
                                nonEmpty = nonEmptyConstant;
                                // Nulling the local moves ownership into nonEmpty, so the finally
                                // block does not release the range now stored in NonEmpty.
                                nonEmptyConstant = null;
                                ownsNonEmpty = true;
                            }
                            else if (nonEmptyFormula != null)
                            {
                                nonEmpty = nonEmptyFormula;
                                nonEmptyFormula = null;
                                ownsNonEmpty = true;
                            }
                            else
                            {
                                // When neither filter returned a range, NonEmpty falls back to the
                                // visible range, shared with Visible and therefore not owned.
                                nonEmpty = visibleRange;
                                ownsNonEmpty = false;
                            }
                        }
                    }
                    finally
                    {
                        // Releases only the filtered ranges that were not moved into nonEmpty.
                        if (nonEmptyConstant != null) { ReleaseComObject(nonEmptyConstant); }
                        if (nonEmptyFormula != null) { ReleaseComObject(nonEmptyFormula); }
                    }
                }
                else if (visible != null)
                {
                    // 可见区域 Areas 读取失败或没有区域时 释放已捕获的 COM 引用
                    ReleaseComObject(visible);
                    visible = null;
                }

                try
                {
                    // protectionConfirmed is set right after this read, so a later failure while
                    // reading allow-edit ranges keeps the state that was already read.
                    isProtected = ws.ProtectContents;
                    protectionConfirmed = true;
                    if (isProtected)
                    {
                        AllowEditRanges allowEdits = null;
                        allowEdits = ws.Protection?.AllowEditRanges;
                        int n = allowEdits == null ? 0 : allowEdits.Count;
                        // AllowEditRanges is a 1-based COM collection.
                        for (int i = 1; i <= n; i++)
                        {
                            Range r = null;
                            Range rangeRows = null;
                            Range rangeColumns = null;
                            try
                            {
                                r = allowEdits[i]?.Range;
                                if (r == null) { continue; }
                                rangeRows = r.Rows;
                                rangeColumns = r.Columns;
                                // Rectangles are inclusive. For B3:D7: Row 3, Column 2, 5 rows and
                                // 3 columns give Rect(3, 2, 7, 4).
                                rects.Add(new Rect(r.Row, r.Column, r.Row + ExcelRangeMetrics.GetRowCount(rangeRows) - 1, r.Column + ExcelRangeMetrics.GetColumnCount(rangeColumns) - 1));
                            }
                            catch (Exception rectEx)
                            {
                                // A failing entry is skipped, and the rectangles already collected
                                // are kept.
                                LogHelper.Info("SelectionContext read AllowEditRange failed, continue next range: " + rectEx.Message);
                            }
                        }
                    }
                }
                catch (Exception protEx)
                {
                    // If the protection state itself cannot be read, the sheet is treated as
                    // protected with no rectangles, and the geometry check below then discards the
                    // selection.
                    if (!protectionConfirmed)
                    {
                        isProtected = true;
                        LogHelper.Info("SelectionContext 无法确认工作表保护状态，已停止处理选区: " + protEx.Message);
                    }
                    else
                    {
                        LogHelper.Info("SelectionContext 读取允许编辑区域失败，仅按已确认的保护状态处理: " + protEx.Message);
                    }
                }

                // Prefers NonEmpty so that areas and cell counts reflect only cells with content
                // when that set is available.
                Range geometryRange = nonEmpty ?? visible;
                if (geometryRange != null)
                {
                    // Any of these three conditions (unconfirmed protection, incomplete non-empty
                    // set, unusable areas) drops both ranges, which leaves Areas empty and
                    // TotalCellCount at 0.
                    if (!protectionConfirmed
                        || !nonEmptyComplete
                        || !HasSupportedAreaCount(geometryRange))
                    {
                        if (ownsNonEmpty && nonEmpty != null) { ReleaseComObject(nonEmpty); }
                        if (ownsVisible && visible != null) { ReleaseComObject(visible); }
                        nonEmpty = null;
                        visible = null;
                        ownsNonEmpty = false;
                        ownsVisible = false;
                        geometryRange = null;
                    }
                }

                if (geometryRange != null)
                {
                    Areas enumeratedAreas = null;
                    try
                    {
                        enumeratedAreas = geometryRange.Areas;
                        int areaCount = enumeratedAreas == null ? 0 : enumeratedAreas.Count;
                        if (areaCount <= 0)
                        {
                            throw new InvalidOperationException("选区没有可确认的连续区域。");
                        }

                        // The Areas collection is 1-based; any null area or bad count aborts the
                        // whole enumeration.
                        for (int index = 1; index <= areaCount; index++)
                        {
                            Range area = enumeratedAreas[index];
                            if (area == null)
                            {
                                throw new InvalidOperationException("无法读取完整选区区域列表。");
                            }
                            long areaCellCount = GetRangeCellCount(area, "SelectionContext 统计 Area 单元格数量", long.MaxValue);
                            // Rejects a zero count, the fallback sentinel, and any sum that would
                            // overflow. For example, a total of long.MaxValue - 10 plus an area of
                            // 20 cells throws.
                            if (areaCellCount <= 0
                                || areaCellCount == long.MaxValue
                                || totalCells > long.MaxValue - areaCellCount)
                            {
                                throw new InvalidOperationException("无法确认全部选区区域的单元格数量。");
                            }
                            totalCells += areaCellCount;
                            areas.Add(area);
                        }
                    }
                    catch (Exception areaEx)
                    {
                        // All or nothing: a partial area list is cleared, and the ranges it came
                        // from are released so callers see an empty snapshot.
                        LogHelper.Error("SelectionContext 无法完整读取 Areas，已停止处理整个选区: " + areaEx.Message, areaEx);
                        areas.Clear();
                        totalCells = 0;
                        if (ownsNonEmpty && nonEmpty != null) { ReleaseComObject(nonEmpty); }
                        if (ownsVisible && visible != null) { ReleaseComObject(visible); }
                        nonEmpty = null;
                        visible = null;
                        ownsNonEmpty = false;
                        ownsVisible = false;
                    }
                }
                // 继续保留 raw 选区的 COM 引用以确保写入历史能够记录原始范围
                if (intersection != null) { ReleaseComObject(intersection); }
            }

            return new SelectionContext(operationName, app, raw, visible, nonEmpty, ws, isProtected, rects, areas, totalCells,
                ownsRaw, ownsVisible, ownsNonEmpty);
        }

        /// <summary>
        /// Returns true exactly when Areas.Count is positive. A count above MaxContextAreas is only
        /// logged, and a read failure returns false.
        /// </summary>
        private static bool HasSupportedAreaCount(Range range)
        {
            if (range == null)
            {
                return false;
            }
            try
            {
                int count = range.Areas.Count;
                if (count > MaxContextAreas)
                {
                    LogHelper.Info("SelectionContext 包含 " + count + " 个不连续区域，将按区域顺序处理，执行时间可能较长。");
                }
                return count > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("SelectionContext 统计选区 Area 失败，按超碎片范围处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Any doubt answers true: a null range, an unreadable Areas collection, or a hidden or
        /// unreadable row or column in any area.
        /// </summary>
        private static bool HasHiddenRowsOrColumns(Range range, string context)
        {
            if (range == null)
            {
                return true;
            }

            Areas areas = null;
            try
            {
                areas = range.Areas;
                int areaCount = areas == null ? 0 : areas.Count;
                for (int a = 1; a <= areaCount; a++)
                {
                    Range area = null;
                    area = areas[a];
                    if (RangeDimensionHasHidden(area, true, context)
                        || RangeDimensionHasHidden(area, false, context))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Info(context + " 检测隐藏行列失败，保守跳过WPS可见区域回退: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Reads Hidden for each row (rows true) or each column of one area; a null area, an
        /// oversized dimension or any error returns true.
        /// </summary>
        private static bool RangeDimensionHasHidden(Range area, bool rows, string context)
        {
            Range dimension = null;
            try
            {
                if (area == null)
                {
                    return true;
                }
                dimension = rows ? area.Rows : area.Columns;
                if (dimension == null)
                {
                    return true;
                }
                long count = ExcelRangeMetrics.GetDimensionCount(dimension, rows ? "行数" : "列数", long.MaxValue);
                if (count == long.MaxValue || count > MaxHiddenDimensionScan)
                {
                    LogHelper.Info(context + " 检测隐藏" + (rows ? "行" : "列") + "数量过大，保守跳过WPS可见区域回退。");
                    return true;
                }

                for (int i = 1; i <= count; i++)
                {
                    Range item = null;
                    // Indexing the Rows or Columns collection with one index returns the i-th
                    // whole row or column of the area.
                    item = dimension[i, Type.Missing] as Range;
                    // An unreadable Hidden value defaults to true, so it counts as hidden.
                    if (item == null || ReadComBool(item.Hidden, true))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Info(context + " 检测隐藏" + (rows ? "行" : "列") + "失败，保守跳过WPS可见区域回退: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Converts a COM variant to bool, returning defaultValue for null or for values that
        /// Convert.ToBoolean rejects.
        /// </summary>
        private static bool ReadComBool(object value, bool defaultValue)
        {
            try
            {
                if (value == null)
                {
                    return defaultValue;
                }
                return Convert.ToBoolean(value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>选区级共享探针 首次访问时创建 同一快照内的后续判断复用同一实例</summary>
        public ILockedProbe SharedLockedProbe
        {
            get
            {
                if (_sharedProbe == null)
                {
                    // Built once per snapshot, so every mask computed from this context shares one
                    // probe instance.
                    _sharedProbe = new SamplingLockedProbe(16);
                }
                return _sharedProbe;
            }
        }

        /// <summary>
        /// 返回指定区域的可编辑掩码
        /// 1 AllowEditRanges 命中 2 无保护 3 受保护非严格模式 未锁定单元格 4 受保护严格模式 没有命中 AllowEditRange
        /// 非严格模式只要任意单元格仍可能可编辑 批量操作必须继续放行
        /// </summary>
        public bool[,] EditabilityMaskFor(Range area, bool strictMode)
        {
            if (area == null) { throw new ArgumentNullException("area"); }
            Range rows = null; Range cols = null;
            rows = area.Rows; cols = area.Columns;
            int rowCount = ExcelRangeMetrics.GetRowCount(rows);
            int colCount = ExcelRangeMetrics.GetColumnCount(cols);
            // The mask is indexed relative to the area's top-left cell: [0, 0] is area.Row,
            // area.Column.
            bool[,] mask = new bool[rowCount, colCount];

            // Without protection every cell is editable, and AllowEditRects is not consulted.
            if (!IsProtected)
            {
                for (int r = 0; r < rowCount; r++)
                    for (int c = 0; c < colCount; c++)
                        mask[r, c] = true;
                return mask;
            }

            int topLeftRow = area.Row;
            int topLeftColumn = area.Column;
            // Each cell is tested against every rectangle, so the cost is rows × columns ×
            // rectangles.
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    int absRow = topLeftRow + r;
                    int absCol = topLeftColumn + c;
                    bool hit = false;
                    foreach (Rect ar in AllowEditRects)
                    {
                        // For example, with the area starting at C5, the cell r=1, c=2 is at row
                        // 6, column 5; against Rect(3, 2, 7, 4) the column 5 is past C2 = 4, so it
                        // misses.
                        if (absRow >= ar.R1 && absRow <= ar.R2 && absCol >= ar.C1 && absCol <= ar.C2) { hit = true; break; }
                    }
                    mask[r, c] = hit;
                }
            }
            // Strict mode counts only allow-edit hits as editable, whatever the cells' lock state.
            if (strictMode) { return mask; }

            // Non-strict mode also marks unlocked cells as editable; the locked map is read with
            // the same [r, c] offsets as the mask.
            bool[,] lockedMap = SharedLockedProbe.GetLockedMap(area);
            for (int r = 0; r < rowCount; r++)
                for (int c = 0; c < colCount; c++)
                    if (!mask[r, c]) { mask[r, c] = !lockedMap[r, c]; }
            return mask;
        }

        public void Dispose()
        {
            // Repeat calls do nothing, so owned ranges are released only once.
            if (_disposed) { return; }
            _disposed = true;
            try
            {
                ExcelAppContext appCtx = _appCtx;
                // Returning here still runs the finally block, so owned ranges are released and
                // the log line is written.
                if (appCtx == null) { return; }
                appCtx.Dispose();
            }
            finally
            {
                ReleaseOwnedComObjects();
                _sw.Stop();
                try
                {
                    // An empty ExtraInfo adds nothing, and a set one is appended after " | ".
                    string extra = string.IsNullOrEmpty(ExtraInfo) ? "" : " | " + ExtraInfo;
                    LogHelper.Info(string.Format("[Perf][Range] {0} 完成：耗时 {1}ms，选区 {2} cell / {3} 区，保护={4}{5}",
                        _opName, _sw.ElapsedMilliseconds, TotalCellCount, AreaCount, IsProtected, extra));
                }
                catch (Exception perfEx)
                {
                    LogHelper.Info("SelectionContext write perf log failed: " + perfEx.Message);
                }
            }
        }

        /// <summary>
        /// Shared objects are released once, because whenever NonEmpty is the same object as
        /// Visible, only _ownsVisible is set.
        /// </summary>
        private void ReleaseOwnedComObjects()
        {
            if (_ownsNonEmpty)
            {
                ReleaseComObject(NonEmpty);
            }
            if (_ownsVisible)
            {
                ReleaseComObject(Visible);
            }
            if (_ownsRaw)
            {
                ReleaseComObject(Raw);
            }
        }

        /// <summary>
        /// Returns the fallback both for a null range and when the count cannot be read; callers
        /// pass long.MaxValue so that failures look oversized.
        /// </summary>
        private static long GetRangeCellCount(Range range, string operationName, long fallback)
        {
            if (range == null)
            {
                return fallback;
            }
            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("SelectionContext.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return fallback;
            }
        }

        private static void ReleaseComObject(object comObject)
        {
            if (comObject == null)
            {
                return;
            }
            // Objects that are not COM wrappers are ignored rather than passed to
            // ReleaseComObject.
            if (System.Runtime.InteropServices.Marshal.IsComObject(comObject))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
            }
        }
    }
}
