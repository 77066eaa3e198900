/*
 * Turns an Excel selection into one contiguous, bounded range, then runs header detection and the
 * column-rule, column-format, autofit and web-style beautify steps on it. Each public entry point
 * first fills in missing arguments from the running Excel application, such as the active sheet,
 * the current selection and a stored or default config. It then normalizes the selection through
 * ExcelTableBeautifyRangeHelper and detects a header partition when none is given. Finally it
 * hands row and column bounds to the shared beautify routines. Normalization creates a derived COM
 * range, and each entry point releases it in a finally block so the release also runs on early
 * return or exception.
 */
using Miravik.Common;
using Miravik.Excel.Controls;
using System;
using System.Runtime.InteropServices;

namespace Miravik.Excel.Component
{
    /// <summary>
    /// Bounds and checks selections and turns COM counts into longs. Any count it cannot obtain
    /// becomes long.MaxValue, so a failed count always lands on the "too large" side of every
    /// check.
    /// </summary>
    internal static class ExcelTableBeautifyRangeHelper
    {
        /// <summary>
        /// Soft limits. MaxBeautifyCells is also passed to UsedVisibleRange, but together these
        /// three limits only decide whether a large-selection message is logged; going over them
        /// does not stop processing.
        /// </summary>
        private const long MaxBeautifyCells = 200000;
        private const long MaxBeautifyRows = 20000;
        private const long MaxBeautifyColumns = 1000;

        /// <summary>
        /// Returns the usable visible part of range when it forms a single area, otherwise null.
        /// The caller owns a non-null result and must release it through ReleaseDerivedRange.
        /// </summary>
        internal static Microsoft.Office.Interop.Excel.Range NormalizeSelectionRange(Microsoft.Office.Interop.Excel.Range range)
        {
            Microsoft.Office.Interop.Excel.Range usableRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(range, MaxBeautifyCells);
            Microsoft.Office.Interop.Excel.Range mixRows = null;
            Microsoft.Office.Interop.Excel.Range mixColumns = null;
            Microsoft.Office.Interop.Excel.Areas mixAreas = null;
            // A null reduction ends the method before any COM property is read, so there is
            // nothing to release.
            if (usableRange == null)
            {
                return null;
            }

            try
            {
                mixAreas = usableRange.Areas;
                // A selection made of several areas, for example A1:B5 plus D1:E5, is rejected and
                // the derived range is released before returning null. The row and column bounds
                // computed later can describe only one rectangle.
                if (mixAreas == null || mixAreas.Count != 1)
                {
                    LogHelper.Info("表格美化暂不支持不连续选区，已跳过。");
                    ReleaseDerivedRange(usableRange, range);
                    return null;
                }

                mixRows = usableRange.Rows;
                mixColumns = usableRange.Columns;
                // A count that fails or is not positive comes back as long.MaxValue. It then trips
                // the size check below and is logged as a large selection, but the range is still
                // returned.
                long cellCount = GetRangeCellCount(usableRange);
                long rowCount = GetRangeDimensionCount(mixRows, "行");
                long columnCount = GetRangeDimensionCount(mixColumns, "列");
                // Example: 300 rows by 800 columns is 240000 cells, which is above 200000, so the
                // message is logged with 240000, 300 and 800 and processing continues.
                if (cellCount > MaxBeautifyCells || rowCount > MaxBeautifyRows || columnCount > MaxBeautifyColumns)
                {
                    LogHelper.Info(string.Format(
                        "表格美化选区较大（{0} 个单元格，{1} 行，{2} 列），将继续处理，执行时间可能较长。",
                        cellCount,
                        rowCount,
                        columnCount));
                }

                return usableRange;
            }
            catch (Exception ex)
            {
                // Any exception from reading Areas, Rows or Columns ends up here, and control then
                // falls through to release the derived range and return null.
                LogHelper.Info("表格美化统计选区大小失败，按超大选区跳过: " + ex.Message);
            }
            // Reached only after the catch, because every path through the try returns.
            LogHelper.Info("表格美化无法统计选区大小，已跳过。");
            ReleaseDerivedRange(usableRange, range);
            return null;
        }

        /// <summary>
        /// Normalizes range and returns the result only when it lies on worksheet. This means the
        /// same sheet index, the same sheet name and the same workbook full name, with names
        /// compared ordinally and so case-sensitively. A null along the way, a mismatch or an
        /// exception releases the derived range and returns null.
        /// </summary>
        internal static Microsoft.Office.Interop.Excel.Range NormalizeSelectionRangeForWorksheet(Microsoft.Office.Interop.Excel.Worksheet worksheet, Microsoft.Office.Interop.Excel.Range range)
        {
            // Normalization runs before the worksheet null check, so a derived range may already
            // exist when worksheet is null; the early return below releases it.
            Microsoft.Office.Interop.Excel.Range normalizedRange = NormalizeSelectionRange(range);
            Microsoft.Office.Interop.Excel.Worksheet rangeWorksheet = null;
            Microsoft.Office.Interop.Excel.Workbook targetWorkbook = null;
            Microsoft.Office.Interop.Excel.Workbook rangeWorkbook = null;
            if (worksheet == null || normalizedRange == null)
            {
                ReleaseDerivedRange(normalizedRange, range);
                return null;
            }

            try
            {
                rangeWorksheet = normalizedRange.Worksheet;
                targetWorkbook = worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook;
                // The ?. keeps a null Worksheet from throwing; the resulting null fails the
                // condition below and takes the mismatch path.
                rangeWorkbook = rangeWorksheet?.Parent as Microsoft.Office.Interop.Excel.Workbook;
                if (rangeWorksheet != null
                    && targetWorkbook != null
                    && rangeWorkbook != null
                    && worksheet.Index == rangeWorksheet.Index
                    && string.Equals(worksheet.Name, rangeWorksheet.Name, StringComparison.Ordinal)
                    && string.Equals(targetWorkbook.FullName, rangeWorkbook.FullName, StringComparison.Ordinal))
                {
                    return normalizedRange;
                }

                LogHelper.Info("表格美化的目标工作表与选区不一致，已跳过。");
            }
            catch (Exception ex)
            {
                LogHelper.Info("表格美化校验选区所在工作表失败，已跳过: " + ex.Message);
            }
            ReleaseDerivedRange(normalizedRange, range);
            return null;
        }

        /// <summary>
        /// Releases range when it is a COM wrapper and ignores null and non-COM values. A release
        /// error is logged and swallowed, so cleanup in a finally block cannot replace the caller's
        /// result or exception.
        /// </summary>
        internal static void ReleaseDerivedRange(Microsoft.Office.Interop.Excel.Range range, Microsoft.Office.Interop.Excel.Range owner)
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
                LogHelper.Info("表格美化释放临时选区失败，已忽略: " + ex.Message);
            }
        }

        /// <summary>
        /// Count of range's Rows collection, or long.MaxValue when range is null or counting fails.
        /// </summary>
        internal static long GetRangeRowCount(Microsoft.Office.Interop.Excel.Range range)
        {
            return GetRangeDimensionCount(range?.Rows, "行");
        }

        private static long GetRangeCellCount(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return long.MaxValue;
            }

            return GetComRangeCount(range, "单元格数");
        }

        /// <summary>
        /// A null Rows or Columns collection counts as long.MaxValue; otherwise the label gets its
        /// count suffix and the work is delegated.
        /// </summary>
        private static long GetRangeDimensionCount(Microsoft.Office.Interop.Excel.Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
            {
                return long.MaxValue;
            }

            return GetComRangeCount(dimensionRange, dimensionName + "数");
        }

        /// <summary>
        /// The label both selects the metric and appears in the failure log. The cell-count label
        /// from GetRangeCellCount calls GetCellCount, and the row or column labels built by
        /// GetRangeDimensionCount call GetDimensionCount.
        /// </summary>
        private static long GetComRangeCount(Microsoft.Office.Interop.Excel.Range range, string dimensionName)
        {
            if (range == null)
            {
                return long.MaxValue;
            }

            try
            {
                long count = dimensionName == "单元格数"
                    ? Miravik.Common.ExcelRangeMetrics.GetCellCount(range)
                    : Miravik.Common.ExcelRangeMetrics.GetDimensionCount(range, dimensionName);
                // A zero or negative count is treated like a failure and mapped to long.MaxValue.
                return count > 0 ? count : long.MaxValue;
            }
            catch (Exception ex)
            {
                LogHelper.Info("表格美化统计选区" + dimensionName + "失败，按超大选区跳过: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Computes the sheet row number of range's last row. Example: a range starting at row 5
        /// with 10 rows gives 5 + 10 - 1 = 14. Returns false, with lastRow left at 0, when range is
        /// null, the count is out of int range, or the result is not positive.
        /// </summary>
        internal static bool TryGetRangeLastRow(Microsoft.Office.Interop.Excel.Range range, out int lastRow)
        {
            lastRow = 0;
            if (range == null)
            {
                return false;
            }

            long rowCount = GetRangeRowCount(range);
            // The long.MaxValue failure sentinel is larger than int.MaxValue, so a failed count is
            // rejected here.
            if (rowCount <= 0 || rowCount > int.MaxValue)
            {
                return false;
            }

            long lastRowLong = range.Row + rowCount - 1;
            if (lastRowLong <= 0 || lastRowLong > int.MaxValue)
            {
                return false;
            }

            lastRow = (int)lastRowLong;
            return true;
        }
    }

    /// <summary>
    /// Finds the header and data split for a selection, using the application's current selection
    /// when none is passed.
    /// </summary>
    public static class ExcelTableBeautifyHeaderDetector
    {
        /// <summary>
        /// 无参调用时取**当前选区**。
        /// </summary>
        public static TableBeautifyHeaderPartition Detect(
            Microsoft.Office.Interop.Excel.Range selRange = null,
            bool styleHeaderEnabled = true)
        {
            Microsoft.Office.Interop.Excel.Range originalSelRange = null;
            Microsoft.Office.Interop.Excel.Range boundedSelRange = null;
            try
            {
                // With no range passed, the Excel application's Selection is used. If there is no
                // application, or the selection is not a Range (a chart, for example), selRange
                // stays null.
                if (selRange == null)
                {
                    var app = OneClickBeautification.TryGetExcelAppForAdapt();
                    selRange = app?.Selection as Microsoft.Office.Interop.Excel.Range;
                }
                // The original is kept only for the release call; the bounded range replaces
                // selRange for detection.
                originalSelRange = selRange;
                boundedSelRange = ExcelTableBeautifyRangeHelper.NormalizeSelectionRange(selRange);
                selRange = boundedSelRange;
                // A missing or rejected selection, such as one with several areas or one whose
                // counts cannot be read, surfaces as ArgumentNullException, and the finally block
                // still runs.
                if (selRange == null)
                {
                    throw new ArgumentNullException(nameof(selRange), "请先选择表格区域，或显式传入选区。");
                }
                return OneClickBeautification.DetectTableHeader(selRange, styleHeaderEnabled);
            }
            finally
            {
                // Releases the range that normalization created, on both the return path and the
                // throw path; a null from normalization is simply skipped.
                ExcelTableBeautifyRangeHelper.ReleaseDerivedRange(boundedSelRange, originalSelRange);
            }
        }
    }

    /// <summary>
    /// Applies only column wrapping, column widths and autofit from the config to the selected
    /// table.
    /// </summary>
    public static class ExcelTableBeautifyAdaptColumnRulesOnly
    {
        /// <summary>列折行 / 列宽 / 自适应列宽（<strong>无边框、无斑马、无主题</strong>）。<paramref name="partition"/> 为空时按 <paramref name="selectionRect"/> / styleHeader 内部再探测一次。</summary>
        public static void Apply(
            Microsoft.Office.Interop.Excel.Worksheet sh = null,
            BeautifulTableConfig config = null,
            Microsoft.Office.Interop.Excel.Range selectionRect = null,
            TableBeautifyHeaderPartition partition = null,
            bool? styleHeaderEnabled = null)
        {
            var originalSelectionRect = selectionRect;
            Microsoft.Office.Interop.Excel.Range boundedSelectionRect = null;
            try
            {
                // Without a reachable Excel application nothing is done, even when sh and
                // selectionRect are supplied.
                var app = OneClickBeautification.TryGetExcelAppForAdapt();
                if (app == null)
                {
                    return;
                }

                // Missing arguments fall back to the active sheet and the current selection. The
                // selection must then lie on sh, or normalization returns null and the method
                // exits.
                sh = sh ?? app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                selectionRect = selectionRect ?? app.Selection as Microsoft.Office.Interop.Excel.Range;
                boundedSelectionRect = ExcelTableBeautifyRangeHelper.NormalizeSelectionRangeForWorksheet(sh, selectionRect);
                selectionRect = boundedSelectionRect;
                if (sh == null || selectionRect == null)
                {
                    return;
                }

                // A failing load and a null load both fall back to CreateDefault.
                if (config == null)
                {
                    try
                    {
                        config = BeautifulTableSettingsStore.LoadMerged();
                    }
                    catch (Exception)
                    {
                        config = BeautifulTableConfig.CreateDefault();
                    }
                }
                if (config == null)
                {
                    config = BeautifulTableConfig.CreateDefault();
                }

                // styleHeaderEnabled defaults to true and feeds both header detection and the
                // column-rule call.
                bool sh2 = styleHeaderEnabled ?? true;
                // Detection normalizes the already bounded range again and may throw
                // ArgumentNullException. There is no catch here, so that exception leaves Apply
                // after the finally block has released the range.
                partition = partition ?? ExcelTableBeautifyHeaderDetector.Detect(selectionRect, sh2);
                int lastR;
                // Row bounds come from the bounded range: a selection starting at row 3 with 50
                // rows passes rows 3 to 52. An invalid count ends the call silently.
                if (!ExcelTableBeautifyRangeHelper.TryGetRangeLastRow(selectionRect, out lastR))
                {
                    return;
                }
                // Passes the sheet row span, the partition's header start and end rows, its data
                // start row and its column span.
                IniOneStepExcelTableBeautify.ApplyBeautifulTableColumnRulesAndAutoFit(
                    sh,
                    config,
                    selectionRect.Row,
                    lastR,
                    sh2,
                    partition.HeaderStartRow,
                    partition.HeaderEndRow,
                    partition.DataStartRow,
                    partition.StartColumn,
                    partition.EndColumn);
            }
            finally
            {
                ExcelTableBeautifyRangeHelper.ReleaseDerivedRange(boundedSelectionRect, originalSelectionRect);
            }
        }
    }

    /// <summary>
    /// Applies per-column formats from the config. It resolves arguments, normalizes, detects and
    /// releases in the same order as the column-rules entry point.
    /// </summary>
    public static class ExcelTableBeautifyAdaptColumnFormatsOnly
    {
        /// <summary>按列格式（<strong>无边框、无斑马、无主题</strong>）。</summary>
        public static void Apply(
            Microsoft.Office.Interop.Excel.Worksheet sh = null,
            BeautifulTableConfig config = null,
            Microsoft.Office.Interop.Excel.Range selectionRect = null,
            TableBeautifyHeaderPartition partition = null,
            bool? styleHeaderEnabled = null)
        {
            var originalSelectionRect = selectionRect;
            Microsoft.Office.Interop.Excel.Range boundedSelectionRect = null;
            try
            {
                var app = OneClickBeautification.TryGetExcelAppForAdapt();
                if (app == null)
                {
                    return;
                }

                sh = sh ?? app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                selectionRect = selectionRect ?? app.Selection as Microsoft.Office.Interop.Excel.Range;
                boundedSelectionRect = ExcelTableBeautifyRangeHelper.NormalizeSelectionRangeForWorksheet(sh, selectionRect);
                selectionRect = boundedSelectionRect;
                if (sh == null || selectionRect == null)
                {
                    return;
                }

                if (config == null)
                {
                    try
                    {
                        config = BeautifulTableSettingsStore.LoadMerged();
                    }
                    catch (Exception)
                    {
                        config = BeautifulTableConfig.CreateDefault();
                    }
                }
                if (config == null)
                {
                    config = BeautifulTableConfig.CreateDefault();
                }

                bool sh2 = styleHeaderEnabled ?? true;
                partition = partition ?? ExcelTableBeautifyHeaderDetector.Detect(selectionRect, sh2);
                int lastR;
                if (!ExcelTableBeautifyRangeHelper.TryGetRangeLastRow(selectionRect, out lastR))
                {
                    return;
                }
                // Same arguments as the column-rules call, sent to the formats-only routine.
                IniOneStepExcelTableBeautify.ApplyBeautifulTableColumnFormatsOnly(
                    sh,
                    config,
                    selectionRect.Row,
                    lastR,
                    sh2,
                    partition.HeaderStartRow,
                    partition.HeaderEndRow,
                    partition.DataStartRow,
                    partition.StartColumn,
                    partition.EndColumn);
            }
            finally
            {
                ExcelTableBeautifyRangeHelper.ReleaseDerivedRange(boundedSelectionRect, originalSelectionRect);
            }
        }
    }

    public static class ExcelTableBeautifyAdaptAutoFitOnly
    {
        /// <summary>
        /// <paramref name="respectBeautifulTableAutoFitSetting"/> 为 true 时读取配置并按配置自适应列宽；
        /// 为 false 时不读取配置，直接自适应列宽。
        /// </summary>
        public static void Apply(
            Microsoft.Office.Interop.Excel.Worksheet sh = null,
            BeautifulTableConfig config = null,
            Microsoft.Office.Interop.Excel.Range selectionRect = null,
            TableBeautifyHeaderPartition partition = null,
            bool? styleHeaderEnabled = null,
            bool respectBeautifulTableAutoFitSetting = true)
        {
            var originalSelectionRect = selectionRect;
            Microsoft.Office.Interop.Excel.Range boundedSelectionRect = null;
            try
            {
                var app = OneClickBeautification.TryGetExcelAppForAdapt();
                if (app == null)
                {
                    return;
                }

                sh = sh ?? app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                selectionRect = selectionRect ?? app.Selection as Microsoft.Office.Interop.Excel.Range;
                boundedSelectionRect = ExcelTableBeautifyRangeHelper.NormalizeSelectionRangeForWorksheet(sh, selectionRect);
                selectionRect = boundedSelectionRect;
                if (sh == null || selectionRect == null)
                {
                    return;
                }

                // When the setting is respected, config is resolved with the same
                // load-then-default fallback; otherwise config stays as passed and is never read.
                if (respectBeautifulTableAutoFitSetting)
                {
                    if (config == null)
                    {
                        try
                        {
                            config = BeautifulTableSettingsStore.LoadMerged();
                        }
                        catch (Exception)
                        {
                            config = BeautifulTableConfig.CreateDefault();
                        }
                    }
                    if (config == null)
                    {
                        config = BeautifulTableConfig.CreateDefault();
                    }
                }

                bool sh2 = styleHeaderEnabled ?? true;
                partition = partition ?? ExcelTableBeautifyHeaderDetector.Detect(selectionRect, sh2);
                int lastR;
                if (!ExcelTableBeautifyRangeHelper.TryGetRangeLastRow(selectionRect, out lastR))
                {
                    return;
                }
                // Both autofit routines take the header start row and the data start row but not
                // the header end row; only the config-driven routine receives config.
                if (respectBeautifulTableAutoFitSetting)
                {
                    IniOneStepExcelTableBeautify.ApplyBeautifulTableAutoFitOnly(
                        sh,
                        config,
                        selectionRect.Row,
                        lastR,
                        sh2,
                        partition.HeaderStartRow,
                        partition.DataStartRow,
                        partition.StartColumn,
                        partition.EndColumn);
                }
                else
                {
                    IniOneStepExcelTableBeautify.ApplyBeautifulTableAutoFitBlock(
                        sh,
                        selectionRect.Row,
                        lastR,
                        sh2,
                        partition.HeaderStartRow,
                        partition.DataStartRow,
                        partition.StartColumn,
                        partition.EndColumn);
                }
            }
            finally
            {
                ExcelTableBeautifyRangeHelper.ReleaseDerivedRange(boundedSelectionRect, originalSelectionRect);
            }
        }
    }

    /// <summary>
    /// 按网页样式配置（JSON 的 <see cref="Newtonsoft.Json.Linq.JToken"/>）对选区整表套用样式；
    /// 未传入配置时取上次应用的配置，再退回内置默认配置。
    /// </summary>
    public static class ExcelTableBeautifyAdaptWithWebStyle
    {
        /// <summary>
        /// There is no worksheet argument here, so the selection is only normalized and not matched
        /// against a sheet.
        /// </summary>
        public static void Apply(
            Microsoft.Office.Interop.Excel.Range selection = null,
            Newtonsoft.Json.Linq.JToken styleConfig = null,
            TableBeautifyHeaderPartition partition = null)
        {
            var originalSelection = selection;
            Microsoft.Office.Interop.Excel.Range boundedSelection = null;
            try
            {
                var app = OneClickBeautification.TryGetExcelAppForAdapt();
                if (app == null)
                {
                    return;
                }

                selection = selection ?? app.Selection as Microsoft.Office.Interop.Excel.Range;
                boundedSelection = ExcelTableBeautifyRangeHelper.NormalizeSelectionRange(selection);
                selection = boundedSelection;
                if (selection == null)
                {
                    return;
                }

                // The style config comes from the argument, then the last applied style, then the
                // built-in default; if all are null, the method stops without styling.
                styleConfig = styleConfig ?? OneClickBeautification.GetLastAppliedBeautifulTableStyleConfig() ?? OneClickBeautification.GetBuiltInDefaultBeautifulTableStyleConfig();
                if (styleConfig == null)
                {
                    return;
                }

                // The header flag is read from the web config itself rather than taken as a
                // parameter, so detection agrees with the styling that follows.
                var styleH = OneClickBeautification.GetStyleHeaderEnabledFromWebConfig(styleConfig);
                partition = partition ?? ExcelTableBeautifyHeaderDetector.Detect(selection, styleH);
                OneClickBeautification.ApplyWebStyleFull(selection, styleConfig, partition);
            }
            finally
            {
                ExcelTableBeautifyRangeHelper.ReleaseDerivedRange(boundedSelection, originalSelection);
            }
        }
    }

    /// <summary>
    /// Header and data split of a detected table, held as ranges plus sheet row and column numbers.
    /// The Apply methods here read HeaderStartRow, HeaderEndRow, DataStartRow, StartColumn and
    /// EndColumn from it.
    /// </summary>
    public class TableBeautifyHeaderPartition
    {
        public Microsoft.Office.Interop.Excel.Range HeaderRange { get; set; }
        public Microsoft.Office.Interop.Excel.Range DataRange { get; set; }
        public int HeaderStartRow { get; set; }
        public int HeaderEndRow { get; set; }
        public int DataStartRow { get; set; }
        public int DataEndRow { get; set; }
        public int StartColumn { get; set; }
        public int EndColumn { get; set; }
    }
}
