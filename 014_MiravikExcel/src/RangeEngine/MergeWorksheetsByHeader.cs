/*
 * Merges data rows from several worksheets of the active workbook into one result sheet, lining up
 * columns by header text. Each entry point first reads a header row into a string array, passing
 * the user's range through NormalizeHeaderRange so that only a single-row, single-area range of at
 * most MaxHeaderColumns cells is read. MergeWorksheets then takes an undo snapshot, clears the
 * result sheet and writes the header in row 1. For each source sheet it takes the used range minus
 * its first row and maps every source column, by the text in that first row, either to a header
 * index or to an appended extra column. The non-blank rows are written in one block, and a single
 * currentRow counter passed by ref carries the next free result row from sheet to sheet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Miravik.Mix.Common;
using Miravik.Common;
using System.Globalization;

namespace Miravik.Excel.RangeEngine
{
    /// <summary>
    /// 合并工作表按表头匹配功能
    /// </summary>
    public static class MergeWorksheetsByHeader
    {
        /// <summary>
        /// Header width limit shared by NormalizeHeaderRange, the header readers and
        /// MergeWorksheets; wider selections are first trimmed to the used range and refused if
        /// they are still wider.
        /// </summary>
        private const int MaxHeaderColumns = 500;
        private const int MaxHeaderAreas = 1000;
        /// <summary>
        /// Largest data block, in cells, that MergeSheetData will read from one sheet; for example
        /// 300 rows by 700 columns (210000 cells) is refused.
        /// </summary>
        private const long MaxSourceSheetCells = 200000;
        /// <summary>
        /// Cap on data rows across all source sheets together, because currentRow keeps counting
        /// from one sheet to the next.
        /// </summary>
        private const int MaxMergedRows = 100000;
        /// <summary>
        /// Cap on output width for one sheet: the header's usable names plus that sheet's unmatched
        /// source columns.
        /// </summary>
        private const int MaxOutputColumns = 1000;

        /// <summary>
        /// 通用方法：获取所有工作表（可排除指定名称）
        /// </summary>
        private static List<string> GetWorksheetNames(Workbook workbook, string excludedName = null)
        {
            // Walks the Worksheets collection by its 1-based index and collects each worksheet
            // name, skipping the excluded name by case-insensitive comparison; a null workbook
            // gives an empty list, not null.
            List<string> worksheetNameList = new List<string>();
            Sheets sheets = null;
            sheets = workbook != null ? workbook.Worksheets : null;
            if (sheets == null)
            {
                return worksheetNameList;
            }
            int count = sheets.Count;
            for (int i = 1; i <= count; i++)
            {
                if (!(sheets[i] is Worksheet sheet))
                    continue;
                string sheetName = sheet.Name;
                // A blank excludedName excludes nothing, so every worksheet is listed.
                if (!string.IsNullOrWhiteSpace(excludedName) &&
                    string.Equals(sheetName, excludedName, StringComparison.OrdinalIgnoreCase))
                    continue;
                worksheetNameList.Add(sheetName);
            }

            return worksheetNameList;
        }

        /// <summary>
        /// Row and column counts come from ExcelRangeMetrics.GetDimensionCount with no upper limit;
        /// a null range, or a null Rows or Columns object, counts as 0.
        /// </summary>
        private static (long Rows, long Columns) GetRangeDimensions(Range range)
        {
            Range rows = null;
            Range columns = null;
            rows = range != null ? range.Rows : null;
            columns = range != null ? range.Columns : null;
            return (
                rows == null ? 0L : ExcelRangeMetrics.GetDimensionCount(rows, "行数", long.MaxValue),
                columns == null ? 0L : ExcelRangeMetrics.GetDimensionCount(columns, "列数", long.MaxValue));
        }

        /// <summary>
        /// 从当前选中区域读取表头数据
        /// </summary>
        public static string[] GetHeaderDataFromSelection(Application app, Range rng)
        {
            // A null app is a caller error and throws; every other failure, including a range that
            // doesn't reduce to one row, yields null.
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            Range normalizedRange = null;
            Worksheet ws = null;

            try
            {
                // NormalizeHeaderRange returns its own Range reference, which the finally block
                // releases; rng itself stays with the caller.
                normalizedRange = NormalizeHeaderRange(app, rng);
                if (normalizedRange == null)
                {
                    return null;
                }

                var dimensions = GetRangeDimensions(normalizedRange);
                // This variant tells the user with a message box before returning null, while the
                // address and sheet variants return null silently.
                if (dimensions.Rows != 1)
                {
                    System.Windows.Forms.MessageBox.Show(@"请选择单行区域！");
                    return null;
                }

                if (dimensions.Columns > MaxHeaderColumns)
                {
                    System.Windows.Forms.MessageBox.Show($"表头列数过多，请缩小到 {MaxHeaderColumns} 列以内。");
                    return null;
                }

                ws = normalizedRange.Worksheet;
                if (ws == null)
                {
                    return null;
                }

                var reader = new RangeReader(ws);
                object[,] readHeaderValues = reader.ReadValues(normalizedRange);

                // One string per column of the single row; a null cell becomes an empty string, so
                // the array keeps the header's column positions, e.g. cells Name, empty, Age give
                // ["Name", "", "Age"].
                string[] headerData = new string[readHeaderValues.GetLength(1)];
                for (int i = 0; i < headerData.Length; i++)
                {
                    headerData[i] = readHeaderValues[0, i]?.ToString() ?? "";
                }

                return headerData;
            }
            catch (Exception ex)
            {
                // COM or read failures are logged and reported as null, the same result as an
                // invalid selection.
                LogHelper.Info("RangeEngineer get header data failed, return null: " + ex.Message);
                return null;
            }
            finally
            {
                if (normalizedRange != null) RangeEngineer.ReleaseComObject(normalizedRange);
            }
        }

        /// <summary>
        /// 从指定地址读取表头数据
        /// </summary>
        public static string[] GetHeaderDataFromRange(Application app, string rangeAddress)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            // A blank address returns null before any COM call is made.
            if (string.IsNullOrWhiteSpace(rangeAddress))
            {
                return null;
            }

            Range rng = null;
            Range rngVisible = null;

            try
            {
                // The address is resolved by ExcelRangeHelper.GetRangeFromAddress rather than
                // against a particular sheet; both this range and the normalized one are released
                // in finally.
                rng = ExcelRangeHelper.GetRangeFromAddress(app, rangeAddress);
                if (rng == null)
                {
                    return null;
                }

                rngVisible = NormalizeHeaderRange(app, rng);
                if (rngVisible == null)
                {
                    return null;
                }

                var dimensions = GetRangeDimensions(rngVisible);
                // The normalized range must be exactly one row and at most MaxHeaderColumns wide,
                // otherwise null.
                if (dimensions.Rows != 1 || dimensions.Columns > MaxHeaderColumns)
                {
                    return null;
                }

                var reader = new RangeReader(rngVisible.Worksheet);
                object[,] readHeaderValues = reader.ReadValues(rngVisible);

                string[] headerData = new string[readHeaderValues.GetLength(1)];
                for (int i = 0; i < headerData.Length; i++)
                {
                    headerData[i] = readHeaderValues[0, i]?.ToString() ?? "";
                }

                return headerData;
            }
            catch (Exception ex)
            {
                LogHelper.Info("RangeEngineer get header data from range failed, return null: " + ex.Message);
                return null;
            }
            finally
            {
                if (rngVisible != null) RangeEngineer.ReleaseComObject(rngVisible);
                if (rng != null) RangeEngineer.ReleaseComObject(rng);
            }
        }

        /// <summary>
        /// 从指定工作表读取表头数据
        /// </summary>
        public static string[] GetHeaderDataFromSheet(Application app, string sheetName, string rangeAddress)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            if (string.IsNullOrWhiteSpace(sheetName))
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(rangeAddress))
            {
                return null;
            }

            Workbook wb = null;
            Worksheet ws = null;
            Range rng = null;
            Range normalizedRange = null;

            try
            {
                // The sheet is looked up only in the active workbook; a missing workbook or sheet
                // gives null.
                wb = app.ActiveWorkbook;
                if (wb == null) return null;

                ws = RangeMetrics.FindWorksheetByName(wb, sheetName);
                if (ws == null) return null;

                // rangeAddress is resolved on the found sheet, so a plain address such as A1:F1
                // reads that sheet's cells whichever sheet is active.
                rng = ws.Range[rangeAddress];
                if (rng == null)
                {
                    return null;
                }

                normalizedRange = NormalizeHeaderRange(app, rng);
                if (normalizedRange == null)
                {
                    return null;
                }

                var dimensions = GetRangeDimensions(normalizedRange);
                if (dimensions.Rows != 1 || dimensions.Columns > MaxHeaderColumns)
                {
                    return null;
                }

                var reader = new RangeReader(ws);
                object[,] readHeaderValues = reader.ReadValues(normalizedRange);

                string[] headerData = new string[readHeaderValues.GetLength(1)];
                for (int i = 0; i < headerData.Length; i++)
                {
                    headerData[i] = readHeaderValues[0, i]?.ToString() ?? "";
                }

                return headerData;
            }
            catch (Exception ex)
            {
                LogHelper.Info("RangeEngineer read header range failed, return null: " + ex.Message);
                return null;
            }
            finally
            {
                if (normalizedRange != null) RangeEngineer.ReleaseComObject(normalizedRange);
                if (rng != null) RangeEngineer.ReleaseComObject(rng);
            }
        }

        /// <summary>
        /// 获取选区的单行可见表头区域；整行、整列或过宽的选区先与 UsedRange 求交集。
        /// </summary>
        private static Range NormalizeHeaderRange(Application app, Range range)
        {
            // Steps run in a fixed order: the raw size is compared with the sheet size, the range
            // is possibly intersected with UsedRange, the single-row test is applied, then
            // visible-cell narrowing, and finally a separate reference is returned that the caller
            // releases on its own.
            if (app == null || range == null)
            {
                return null;
            }
            if (!HasSupportedHeaderAreaCount(range))
            {
                return null;
            }

            Worksheet sheet = null;
            Range rows = null;
            Range usedRange = null;
            // candidate starts as the caller's range, which this method doesn't own; ownsCandidate
            // turns true only once candidate is replaced by a range created here, and only then
            // does finally release it.
            Range candidate = range;
            Range visibleAndNonEmpty = null;
            bool ownsCandidate = false;

            try
            {
                sheet = range.Worksheet;
                if (sheet == null)
                {
                    return null;
                }

                var originalDimensions = GetRangeDimensions(range);
                long originalRows = originalDimensions.Rows;
                long originalColumns = originalDimensions.Columns;
                rows = sheet.Rows;
                Range columns = sheet.Columns;
                var sheetRowDimensions = GetRangeDimensions(rows);
                var sheetColumnDimensions = GetRangeDimensions(columns);
                long sheetRows = sheetRowDimensions.Rows;
                long sheetColumns = sheetColumnDimensions.Columns;
                // Intersection with UsedRange happens when the sheet size can't be read, when the
                // selection spans every row or every column (a whole row 1 selection has as many
                // columns as the sheet), or when it is wider than MaxHeaderColumns. Example:
                // selecting row 1 on a sheet whose used range is A1:H40 narrows to A1:H1.
                if (sheetRows <= 0 || sheetColumns <= 0 ||
                    originalRows >= sheetRows || originalColumns >= sheetColumns ||
                    originalColumns > MaxHeaderColumns)
                {
                    usedRange = sheet.UsedRange;
                    candidate = app.Intersect(
                        range,
                        usedRange,
                        System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                        System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                        System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                        System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                        System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                        System.Type.Missing, System.Type.Missing, System.Type.Missing
                    );
                    ownsCandidate = true;
                    // Intersect gives null when the selection and the used range share no cell,
                    // e.g. selecting row 50 when the used range ends at row 40.
                    if (candidate == null)
                    {
                        return null;
                    }
                }

                var candidateDimensions = GetRangeDimensions(candidate);
                // After narrowing, anything other than one row, or more than MaxHeaderColumns
                // columns, is refused.
                if (candidateDimensions.Rows != 1 || candidateDimensions.Columns > MaxHeaderColumns)
                {
                    return null;
                }

                // The range from ExcelUtil.TryVisible is adopted only when it exists and is a
                // single area; otherwise candidate stays as it was.
                visibleAndNonEmpty = ExcelUtil.TryVisible(candidate, MaxHeaderColumns);

                if (visibleAndNonEmpty != null && HasSingleHeaderArea(visibleAndNonEmpty))
                {
                    // The previous candidate is released only if it was created here, never the
                    // caller's range; visibleAndNonEmpty is then set to null so finally doesn't
                    // release the range now held as candidate.
                    if (ownsCandidate && candidate != null)
                    {
                        RangeEngineer.ReleaseComObject(candidate);
                    }
                    candidate = visibleAndNonEmpty;
                    ownsCandidate = true;
                    visibleAndNonEmpty = null;
                }

                // A multi-area candidate yields null. A single area is returned as a fresh
                // reference from DuplicateHeaderRangeForReturn, because finally releases candidate
                // whenever it is owned.
                return HasSingleHeaderArea(candidate)
                    ? DuplicateHeaderRangeForReturn(app, candidate)
                    : null;
            }
            catch (Exception ex)
            {
                LogHelper.Info("RangeEngineer get single used range failed, return null: " + ex.Message);
                return null;
            }
            finally
            {
                if (visibleAndNonEmpty != null) RangeEngineer.ReleaseComObject(visibleAndNonEmpty);
                if (ownsCandidate && candidate != null) RangeEngineer.ReleaseComObject(candidate);
            }
        }

        private static bool HasSupportedHeaderAreaCount(Range range)
        {
            Areas areas = null;
            try
            {
                // Acts as a gate before other work: a range whose Areas can't be read, or that
                // reports no areas, makes NormalizeHeaderRange return null.
                if (range == null) return false;
                areas = range.Areas;
                return areas != null && areas.Count > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("RangeEngineer 统计表头选区 Area 失败，已跳过表头读取: " + ex.Message);
                return false;
            }
        }

        private static Range DuplicateHeaderRangeForReturn(Application app, Range range)
        {
            // Intersecting a range with itself gives a range over the same cells as a separate
            // reference for the caller to own and release; a failure is logged and gives null.
            if (app == null || range == null)
            {
                return null;
            }

            try
            {
                return app.Intersect(
                    range,
                    range,
                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing,
                    System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"RangeEngineer duplicate header range failed: {ex.Message}");
                return null;
            }
        }

        private static bool HasSingleHeaderArea(Range range)
        {
            Areas areas = null;
            // True only for exactly one area, so a selection such as A1:C1 together with E1:F1 is
            // rejected by NormalizeHeaderRange.
            if (range == null)
            {
                return false;
            }

            areas = range.Areas;
            return areas != null && areas.Count == 1;
        }

        /// <summary>
        /// 合并所有工作表（入口方法）- 使用UnDo快照包装
        /// </summary>
        public static MergeResult MergeAllWorksheets(Application app, string[] headerData)
        {
            // A null app or an empty header throws here, before the try block.
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            if (headerData == null || headerData.Length == 0)
            {
                throw new ArgumentException("表头数据不能为空", nameof(headerData));
            }

            Workbook wb = null;

            try
            {
                wb = app.ActiveWorkbook;
                if (wb == null)
                {
                    return new MergeResult { Success = false, Message = "没有活动工作簿" };
                }

                // If the workbook holds only the result sheet, this list is empty; the argument
                // exception MergeWorksheets then throws is caught below and returned as a failed
                // result.
                var sheetNames = GetWorksheetNames(wb, "合并结果");
                return MergeWorksheets(app, headerData, sheetNames.ToArray(), "合并结果");
            }
            catch (Exception ex)
            {
                return new MergeResult { Success = false, Message = $"合并过程中发生错误: {ex.Message}" };
            }
        }

        /// <summary>
        /// 按表头合并多个工作表 - 带快照功能
        /// </summary>
        public static MergeResult MergeWorksheets(
            Application app,
            string[] headerData,
            string[] sourceSheetNames,
            string resultSheetName = "合并结果")
        {
            // Argument problems throw; every later problem is reported through the returned
            // MergeResult.
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            if (headerData == null || headerData.Length == 0)
            {
                throw new ArgumentException("表头数据不能为空", nameof(headerData));
            }

            if (sourceSheetNames == null || sourceSheetNames.Length == 0)
            {
                throw new ArgumentException("源工作表列表不能为空", nameof(sourceSheetNames));
            }

            // Starts as a failure; Success is set only after every source sheet has been visited,
            // so an early return or an outer exception leaves it false.
            MergeResult result = new MergeResult
            {
                Success = false,
                Message = "",
                MergedRowsCount = 0,
                ProcessedSheets = new List<string>()
            };

            string token = null;
            bool snapshotSucceeded = false;

            Workbook wb = null;
            Worksheet resultSheet = null;
            Worksheet resultSheetForSnapshot = null;

            using (new ExcelAppContext(app))
            {
                try
                {
                    wb = app.ActiveWorkbook;
                    if (wb == null)
                    {
                        result.Message = "没有活动工作簿";
                        return result;
                    }

                    // The mapping is built before the snapshot, so an oversized header returns
                    // without opening an undo token.
                    var headerMapping = CreateHeaderMapping(headerData);
                    if (headerMapping.Count > MaxHeaderColumns)
                    {
                        result.Message = $"表头列数过多，请缩小到 {MaxHeaderColumns} 列以内";
                        return result;
                    }
                    // Whether the result sheet exists decides the snapshot kind. For an existing
                    // sheet, its names, the workbook names and contents, and a replacement copy
                    // are recorded. For a missing sheet, the sheet collection is recorded so the
                    // sheet added later can be undone.
                    resultSheetForSnapshot = GetWorksheetByName(wb, resultSheetName);
                    // From here on the finally block must close the token, with Commit or Abort.
                    token = UnDoManager.Begin("IxmeZo");
                    UnDoManager.token = token;
                    UnDoManager.SnapshotWindowView(token, app);

                    // 创建快照
                    if (resultSheetForSnapshot == null)
                    {
                        UnDoManager.SnapshotWorksheetCollection(token, false);
                    }
                    else
                    {
                        UnDoManager.SnapshotWorksheetNames(token, resultSheetForSnapshot);
                        UnDoManager.SnapshotWorkbookNames(token, wb);
                        UnDoManager.SnapshotWorkbookContents(token, wb);
                        // If the replacement copy can't be made, the throw skips
                        // snapshotSucceeded, so finally aborts the token before any sheet has been
                        // changed.
                        if (!UnDoManager.SnapshotWorksheetReplacements(
                                token,
                                wb,
                                new[] { resultSheetForSnapshot }))
                        {
                            throw new InvalidOperationException("无法创建合并结果工作表的完整备份，操作已取消");
                        }
                    }
                    // Last gate before any change: unless UnDoManager reports that the snapshot
                    // can be restored exactly, the merge is cancelled and the reason it gives is
                    // shown.
                    if (!UnDoManager.CanRestoreExactly(token, out var snapshotGapReason))
                    {
                        throw new InvalidOperationException("无法创建合并工作表的完整撤销快照：" + snapshotGapReason);
                    }
                    snapshotSucceeded = true;
                    // An existing sheet is reused; otherwise the sheet is created only now, after
                    // the collection snapshot that covers its creation.
                    resultSheet = resultSheetForSnapshot ?? GetOrCreateResultSheet(wb, resultSheetName);
                    if (resultSheet == null)
                    {
                        result.Message = "无法创建结果工作表";
                        return result;
                    }

                    // 清空结果工作表并写入表头
                    ClearAndWriteHeader(resultSheet, headerData);

                    // 当前合并位置（从第2行开始）
                    int currentRow = 2;
                    // totalMergedRows adds up what MergeSheetData returns, while MergeSheetData
                    // advances currentRow itself through ref; data starts below the header written
                    // in row 1.
                    int totalMergedRows = 0;

                    // Each source sheet is handled on its own. A missing sheet, a sheet with no
                    // data rows, or an exception adds a labelled entry to ProcessedSheets and the
                    // loop moves on. Rows already written for earlier sheets stay in place.
                    foreach (var sheetName in sourceSheetNames)
                    {
                        Worksheet ws = null;
                        Range dataRange = null;

                        try
                        {
                            ws = GetWorksheetByName(wb, sheetName);
                            if (ws == null)
                            {
                                result.ProcessedSheets.Add(sheetName + " (未找到)");
                                continue;
                            }

                            // 获取实际数据范围（已使用区域）
                            dataRange = GetUsedDataRange(ws);
                            // null means the used range has at most one row, so there is nothing
                            // below the sheet's header row.
                            if (dataRange == null)
                            {
                                result.ProcessedSheets.Add(sheetName + " (无数据)");
                                continue;
                            }

                            // 合并该工作表的数据
                            int mergedCount = MergeSheetData(
                                app,
                                resultSheet,
                                ws,
                                dataRange,
                                headerMapping,
                                ref currentRow);

                            totalMergedRows += mergedCount;
                            result.ProcessedSheets.Add($"{sheetName} ({mergedCount}行)");
                        }
                        catch (Exception ex)
                        {
                            result.ProcessedSheets.Add(sheetName + " (错误: " + ex.Message + ")");
                        }
                        finally
                        {
                            if (dataRange != null) RangeEngineer.ReleaseComObject(dataRange);
                        }
                    }

                    // Success is true even when some sheets were missing or failed; those show up
                    // only as labels in ProcessedSheets, and the sheet count in Message includes
                    // them.
                    result.Success = true;

                    result.MergedRowsCount = totalMergedRows;
                    result.Message = $"成功合并 {result.ProcessedSheets.Count} 个工作表，共 {totalMergedRows} 行数据";
                }
                catch (Exception ex)
                {
                    result.Message = "合并过程中发生错误: " + ex.Message;
                }
                finally
                {
                    // When the snapshot was complete, the token is committed even after a failure,
                    // under a different undo label, so partial writes can be undone; when the
                    // snapshot step failed, Abort discards it.
                    if (!string.IsNullOrEmpty(token))
                    {
                        if (snapshotSucceeded)
                        {
                            UnDoManager.Commit(token, result.Success
                                ? "撤销 合并工作表 操作"
                                : "撤销 未完成的合并工作表 操作");
                        }
                        else
                        {
                            UnDoManager.Abort(token);
                        }
                        token = null;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 获取或创建结果工作表
        /// </summary>
        private static Worksheet GetOrCreateResultSheet(Workbook workbook, string sheetName)
        {
            // Returns the existing sheet with that name, or adds one worksheet and renames it. Any
            // exception, such as a name Excel rejects, is logged and becomes null, which
            // MergeWorksheets reports as a failure.
            try
            {
                // 查找已存在的工作表
                Worksheet sheet = GetWorksheetByName(workbook, sheetName);

                if (sheet != null)
                {
                    return sheet;
                }

                // 创建新工作表
                Worksheet newSheet = workbook.Worksheets.Add(Type.Missing, Type.Missing, 1, XlSheetType.xlWorksheet) as Worksheet;

                if (newSheet == null)
                {
                    throw new InvalidOperationException("无法创建合并结果工作表。");
                }

                newSheet.Name = sheetName;
                return newSheet;
            }
            catch (Exception ex)
            {
                LogHelper.Info("RangeEngineer create result worksheet failed, return null: " + ex.Message);
                return null;
            }
        }

        private static Range GetWorksheetRangeByCells(
            Worksheet worksheet,
            int startRow,
            int startColumn,
            long endRow,
            int endColumn)
        {
            // Builds an A1-style address such as B4:E10 from row and column numbers and resolves
            // it on the given worksheet, so the range belongs to that sheet rather than to the
            // active one.
            string rangeAddress = BuildDataRangeCellAddress(startRow, startColumn) +
                                  ":" +
                                  BuildDataRangeCellAddress(endRow, endColumn);
            return worksheet.Range[rangeAddress];
        }

        private static string BuildDataRangeCellAddress(long row, int column)
        {
            return BuildDataRangeColumnAddress(column) +
                   row.ToString(CultureInfo.InvariantCulture);
        }

        private static string BuildDataRangeColumnAddress(int column)
        {
            // Turns a 1-based column number into letters in bijective base 26; the decrement makes
            // 1 map to A and 26 to Z. For 28: column becomes 27, 27 % 26 = 1 gives B and 27 / 26 =
            // 1; then 0 % 26 gives A, so the result is AB. Zero or a negative number yields an
            // empty string.
            string address = string.Empty;
            while (column > 0)
            {
                column--;
                address = (char)('A' + (column % 26)) + address;
                column /= 26;
            }
            return address;
        }

        /// <summary>
        /// 清空并写入表头
        /// </summary>
        private static void ClearAndWriteHeader(Worksheet sheet, string[] headerData)
        {
            Range headerRange = null;

            try
            {
                // Clears the values and formatting of every cell, so output from an earlier merge
                // is gone before row 1 is rewritten.
                sheet.Cells.Clear();

                // 写入表头
                object[,] headerArray = new object[1, headerData.Length];
                for (int i = 0; i < headerData.Length; i++)
                {
                    headerArray[0, i] = headerData[i];
                }

                // The header fills row 1 from column A for headerData.Length columns, blank
                // entries included, which keeps the positions that the mapping's indexes refer to.
                // Extra source columns appended later get no header text here.
                headerRange = GetWorksheetRangeByCells(sheet, 1, 1, 1, headerData.Length);
                headerRange.Value2 = headerArray;

                // 设置表头样式
                headerRange.Font.Bold = true;
                headerRange.Interior.Color = 13421772; // 浅灰色背景
            }
            catch (Exception ex)
            {
                // The rethrown exception reaches the outer catch in MergeWorksheets, so no source
                // sheet is merged.
                throw new Exception("写入表头失败: " + ex.Message, ex);
            }
            finally
            {
                if (headerRange != null) RangeEngineer.ReleaseComObject(headerRange);
            }
        }

        /// <summary>
        /// 创建表头映射（表头名称 -> 列索引）
        /// </summary>
        private static Dictionary<string, int> CreateHeaderMapping(string[] headerData)
        {
            // Keys are trimmed and compared case-insensitively; blank entries get no key, and a
            // repeated name keeps its last index. Example: ["Name", " name ", "", "Age"] gives
            // Name -> 1 and Age -> 3, so Count is 2 while the header has 4 entries.
            var mapping = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < headerData.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(headerData[i]))
                {
                    mapping[headerData[i].Trim()] = i;
                }
            }

            return mapping;
        }

        /// <summary>
        /// 根据名称查找工作表
        /// </summary>
        private static Worksheet GetWorksheetByName(Workbook workbook, string sheetName)
        {
            // Linear scan by 1-based index with a case-insensitive name comparison. The first
            // match is returned; a null workbook or any COM error gives null.
            Sheets sheets = null;
            try
            {
                sheets = workbook != null ? workbook.Worksheets : null;
                if (sheets == null)
                {
                    return null;
                }

                for (int i = 1; i <= sheets.Count; i++)
                {
                    if (sheets[i] is Worksheet sheet &&
                        string.Equals(sheet.Name, sheetName, StringComparison.OrdinalIgnoreCase))
                    {
                        return sheet;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                LogHelper.Info("RangeEngineer get worksheet by name failed, return null: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 获取工作表的已使用区域（实际数据范围）
        /// </summary>
        private static Range GetUsedDataRange(Worksheet sheet)
        {
            // The first row of UsedRange is taken as the sheet's header, and the returned range
            // covers the rows below it across the same columns.
            Range usedRange = null;

            try
            {
                usedRange = sheet.UsedRange;
                var dimensions = GetRangeDimensions(usedRange);

                // 如果只有表头或没有数据，返回null
                if (usedRange == null || dimensions.Rows <= 1 || dimensions.Columns <= 0)
                {
                    return null;
                }

                // Example: a used range of B3:E10 has 8 rows and 4 columns, so endRow is 3 + 8 - 1
                // = 10 and endColumn is 2 + 4 - 1 = 5, and B4:E10 is returned; MergeSheetData
                // later reads row 3 as this sheet's header.
                int startRow = usedRange.Row;
                int startColumn = usedRange.Column;
                long endRow = startRow + dimensions.Rows - 1;
                long endColumn = startColumn + dimensions.Columns - 1;
                // The bounds are computed as long and checked here so that the cast of endColumn
                // to int can't wrap.
                if (endRow > int.MaxValue || endColumn > int.MaxValue)
                {
                    return null;
                }

                return GetWorksheetRangeByCells(sheet, startRow + 1, startColumn, endRow, (int)endColumn);
            }
            catch (Exception ex)
            {
                LogHelper.Info("RangeEngineer get worksheet data range failed, return null: " + ex.Message);
                return null;
            }
        }

        private static long GetRangeCellCount(Range range)
        {
            // A null range counts as 0 cells. If the count can't be read, long.MaxValue is
            // returned, so the MaxSourceSheetCells check in MergeSheetData refuses the sheet
            // instead of reading it.
            if (range == null)
            {
                return 0;
            }

            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("RangeEngineer.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// 合并单个工作表的数据
        /// </summary>
        private static int MergeSheetData(
            Application app,
            Worksheet resultSheet,
            Worksheet sourceSheet,
            Range dataRange,
            Dictionary<string, int> headerMapping,
            ref int currentRow)
        {
            // Reads the data block and the row just above it and maps source columns to output
            // columns. It keeps the non-blank rows, writes them as one block at currentRow and
            // advances currentRow by the count written. It returns that count; any failure is
            // rethrown with the sheet name for MergeWorksheets to record.
            Range columnsRng = null;

            try
            {
                long sourceCellCount = GetRangeCellCount(dataRange);
                // Checked before any values are read, so an oversized sheet is refused without a
                // read.
                if (sourceCellCount > MaxSourceSheetCells)
                {
                    throw new Exception($"源数据区域过大（{sourceCellCount} 个单元格），请先缩小工作表已用区域或分批合并");
                }

                var reader = new RangeReader(sourceSheet);
                // 读取数据
                object[,] readDataValues = reader.ReadValues(dataRange);
                int dataRows = readDataValues.GetLength(0);
                int dataColumns = readDataValues.GetLength(1);

                // 读取源表头（dataRange第一行对应的表头）
                int headerRow = dataRange.Row - 1;
                // dataRange from GetUsedDataRange starts one row below the used range, so
                // headerRow is at least 1 and is the used range's first row; the header is read
                // across the same dataColumns columns.
                int startCol = dataRange.Column;
                Range sourceHeaderRange = GetWorksheetRangeByCells(
                    sourceSheet,
                    headerRow,
                    startCol,
                    headerRow,
                    startCol + dataColumns - 1);
                object[,] readSourceHeaderValues = reader.ReadValues(sourceHeaderRange);
                string[] sourceHeaders = new string[dataColumns];
                for (int i = 0; i < dataColumns; i++)
                {
                    // An empty source header never matches, because CreateHeaderMapping adds no
                    // key for blank entries.
                    sourceHeaders[i] = readSourceHeaderValues[0, i]?.ToString() ?? "";
                }
                RangeEngineer.ReleaseComObject(sourceHeaderRange);
                sourceHeaderRange = null;

                // 创建列映射：源列索引 -> 目标列索引
                int[] columnMapping = CreateColumnMapping(sourceHeaders, headerMapping);

                // 新表头中属于原表的列保持在前 headerCount 列；源表中的额外列追加到右侧。
                int matchedHeaderCount = columnMapping.Count(index => index < 0);
                int resultHeaderCount = headerMapping.Count + matchedHeaderCount;
                // Zero only when the header has no usable names and no source columns were read;
                // nothing is written and 0 rows are reported.
                if (resultHeaderCount <= 0)
                {
                    return 0;
                }
                if (resultHeaderCount > MaxOutputColumns)
                {
                    throw new Exception($"输出列数过多（{resultHeaderCount} 列），请缩小源表列数或表头范围");
                }

                // 匹配并提取数据
                var matchedRows = new System.Collections.Generic.List<object[]>();

                for (int i = 0; i < dataRows; i++)
                {
                    // A row counts only if some cell holds text other than whitespace; fully blank
                    // rows in the used range are skipped and take no output row.
                    bool rowHasData = false;
                    for (int j = 0; j < dataColumns; j++)
                    {
                        if (readDataValues[i, j] != null && !string.IsNullOrWhiteSpace(readDataValues[i, j].ToString()))
                        {
                            rowHasData = true;
                            break;
                        }
                    }

                    if (!rowHasData) continue;

                    // currentRow + matchedRows.Count is the result row this row would occupy. Rows
                    // 2 through MaxMergedRows + 1 are allowed, which is MaxMergedRows data rows
                    // over all sheets. Example: with currentRow 2 and 100000 rows already
                    // collected, the next row would land on 100002 and the merge stops.
                    if (currentRow + matchedRows.Count > MaxMergedRows + 1)
                    {
                        throw new Exception(
                            $"合并结果超过 {MaxMergedRows} 行，请分批合并");
                    }

                    // 匹配表头的列保持初始表头顺序；额外列随后追加，避免部分源顺序改变输出顺序。
                    object[] rowData = new object[resultHeaderCount];
                    // A matched value goes to the output position taken from headerMapping, which
                    // is that name's index in the original header.
                    for (int j = 0; j < dataColumns; j++)
                    {
                        if (columnMapping[j] >= 0)
                        {
                            rowData[columnMapping[j]] = readDataValues[i, j];
                        }
                    }

                    // Unmatched non-blank values are packed from index headerMapping.Count
                    // rightward in source order, and blank unmatched cells are skipped. In the
                    // example above, row 30, Sales, Ann, empty becomes Ann, 30, null, Sales, null,
                    // and a row with a blank Dept puts its Note value where Dept would have gone.
                    int extraColumnIndex = headerMapping.Count;
                    for (int j = 0; j < dataColumns; j++)
                    {
                        if (columnMapping[j] >= 0 || readDataValues[i, j] == null ||
                            string.IsNullOrWhiteSpace(readDataValues[i, j].ToString()))
                        {
                            continue;
                        }
                        // Stops the row before a write past the end of rowData.
                        if (extraColumnIndex >= resultHeaderCount)
                        {
                            throw new Exception(
                                $"输出列数超过 {MaxOutputColumns} 列，请缩小源表列数");
                        }
                        rowData[extraColumnIndex] = readDataValues[i, j];
                        extraColumnIndex++;
                    }

                    matchedRows.Add(rowData);
                }

                // A sheet without non-blank rows writes nothing and leaves currentRow unchanged.
                if (matchedRows.Count == 0) return 0;

                // 批量写入（一次性写入多行）
                object[,] writeArray = new object[matchedRows.Count, resultHeaderCount];
                // Copied into a 2-D array so the whole block is written with one Value2 assignment
                // instead of cell by cell.
                for (int i = 0; i < matchedRows.Count; i++)
                {
                    for (int j = 0; j < resultHeaderCount; j++)
                    {
                        writeArray[i, j] = matchedRows[i][j];
                    }
                }

                columnsRng = resultSheet.Columns;
                // Computed as long so the bound check below can't overflow before anything is
                // written.
                long targetEndRow = (long)currentRow + matchedRows.Count - 1;
                var targetRowDimensions = GetRangeDimensions(resultSheet.Rows);
                var targetColumnDimensions = GetRangeDimensions(columnsRng);
                long sheetRows = targetRowDimensions.Rows;
                long sheetColumns = targetColumnDimensions.Columns;
                // The block has to fit within the result sheet's row and column counts; otherwise
                // this sheet fails before any write.
                if (sheetRows <= 0 || sheetColumns <= 0 ||
                    targetEndRow > sheetRows || resultHeaderCount > sheetColumns)
                {
                    throw new Exception("合并结果超出工作表边界，请分批合并或缩小输出列数");
                }
                // Output starts at column A, so each sheet's block runs from A to column
                // resultHeaderCount, and that width can differ from sheet to sheet.
                Range targetRange = GetWorksheetRangeByCells(
                    resultSheet,
                    currentRow,
                    1,
                    targetEndRow,
                    resultHeaderCount);
                targetRange.Value2 = writeArray;
                RangeEngineer.ReleaseComObject(targetRange);
                columnsRng = null;

                // Advancing the shared counter here is what places the next sheet's rows directly
                // below this block.
                currentRow += matchedRows.Count;
                return matchedRows.Count;
            }
            catch (Exception ex)
            {
                // This message is what MergeWorksheets shows next to the sheet name in
                // ProcessedSheets.
                throw new Exception($"合并工作表 {sourceSheet.Name} 数据失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 创建列映射
        /// </summary>
        private static int[] CreateColumnMapping(string[] sourceHeaders, Dictionary<string, int> headerMapping)
        {
            // Gives one entry per source column: the header index for a trimmed, case-insensitive
            // match, or -1. A null source header is treated as empty and so maps to -1.
            int[] mapping = new int[sourceHeaders.Length];

            for (int i = 0; i < sourceHeaders.Length; i++)
            {
                string header = sourceHeaders[i]?.Trim() ?? "";
                if (headerMapping.ContainsKey(header))
                {
                    mapping[i] = headerMapping[header];
                }
                else
                {
                    mapping[i] = -1; // -1表示不匹配
                }
            }

            return mapping;
        }

        /// <summary>
        /// 合并所有工作表（根据指定区域作为表头）- 使用UnDo快照包装
        /// </summary>
        public static MergeResult MergeAllSheetsBySelectedHeader(
            Application app,
            string headerRange,
            string resultSheetName = "合并结果")
        {
            // Resolves and normalizes the header range, reads it as strings, and merges every
            // worksheet of the active workbook except resultSheetName, including the sheet that
            // holds the header.
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            if (string.IsNullOrWhiteSpace(headerRange))
            {
                throw new ArgumentException("表头区域不能为空", nameof(headerRange));
            }

            Range headerRng = null;
            Range normalizedRange = null;

            try
            {
                // The address goes through ExcelRangeHelper.GetRangeFromAddress; both references
                // are released in finally, after the merge has returned.
                headerRng = ExcelRangeHelper.GetRangeFromAddress(app, headerRange);
                if (headerRng == null)
                {
                    return new MergeResult { Success = false, Message = "无法获取表头区域" };
                }

                normalizedRange = NormalizeHeaderRange(app, headerRng);
                if (normalizedRange == null)
                {
                    return new MergeResult { Success = false, Message = $"请选择单行且不超过 {MaxHeaderColumns} 列的表头区域" };
                }

                // Repeats the single-row and width check on the normalized range, reporting a
                // failure as a result instead of null.
                var dimensions = GetRangeDimensions(normalizedRange);
                if (dimensions.Rows != 1 || dimensions.Columns > MaxHeaderColumns)
                {
                    return new MergeResult { Success = false, Message = $"请选择单行且不超过 {MaxHeaderColumns} 列的表头区域" };
                }

                var reader = new RangeReader(normalizedRange.Worksheet);
                // 读取表头数据
                object[,] readHeaderValues = reader.ReadValues(normalizedRange);

                string[] headerData = new string[readHeaderValues.GetLength(1)];
                for (int i = 0; i < headerData.Length; i++)
                {
                    headerData[i] = readHeaderValues[0, i]?.ToString() ?? "";
                }

                // 获取所有工作表名称
                List<string> sheetNameArray = GetWorksheetNames(app.ActiveWorkbook, resultSheetName);

                // Failures inside the merge are already turned into a result by MergeWorksheets;
                // the catch here covers reading the header and the argument exception raised for
                // an empty sheet list.
                return MergeWorksheets(app, headerData.ToArray(), sheetNameArray.ToArray(), resultSheetName);
            }
            catch (Exception ex)
            {
                return new MergeResult { Success = false, Message = "获取表头数据失败: " + ex.Message };
            }
            finally
            {
                if (normalizedRange != null) RangeEngineer.ReleaseComObject(normalizedRange);
                if (headerRng != null) RangeEngineer.ReleaseComObject(headerRng);
            }
        }

        /// <summary>
        /// 合并多个工作表并匹配表头 - 支持从指定工作表读取表头
        /// </summary>
        public static MergeResult MergeSheetsByHeaderFromSheet(
            Application app,
            string headerSheetName,
            string headerRange,
            string[] sourceSheetNames,
            string resultSheetName = "合并结果")
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            if (string.IsNullOrWhiteSpace(headerSheetName))
            {
                throw new ArgumentException("表头工作表名称不能为空", nameof(headerSheetName));
            }

            if (string.IsNullOrWhiteSpace(headerRange))
            {
                throw new ArgumentException("表头区域不能为空", nameof(headerRange));
            }

            Worksheet headerSheet = null;
            Range headerRng = null;

            try
            {
                // The header sheet is looked up in the active workbook, the same workbook the
                // source sheets are later taken from.
                headerSheet = GetWorksheetByName(app.ActiveWorkbook, headerSheetName);
                if (headerSheet == null)
                {
                    return new MergeResult { Success = false, Message = $"未找到工作表: {headerSheetName}" };
                }

                // The address is resolved on the header sheet, so A1:F1 means that sheet's cells
                // whichever sheet is active.
                headerRng = (Range)headerSheet.Range[headerRange];
                var normalizedRange = NormalizeHeaderRange(app, headerRng);
                if (normalizedRange == null)
                {
                    return new MergeResult { Success = false, Message = $"请选择单行且不超过 {MaxHeaderColumns} 列的表头区域" };
                }

                // This inner block releases the normalized reference once the merge has run, while
                // the outer finally releases headerRng.
                try
                {
                    var dimensions = GetRangeDimensions(normalizedRange);
                    if (dimensions.Rows != 1 || dimensions.Columns > MaxHeaderColumns)
                    {
                        return new MergeResult { Success = false, Message = $"请选择单行且不超过 {MaxHeaderColumns} 列的表头区域" };
                    }

                    // 读取表头数据
                    var reader = new RangeReader(headerSheet);
                    object[,] readHeaderValues = reader.ReadValues(normalizedRange);

                    string[] headerData = new string[readHeaderValues.GetLength(1)];
                    for (int i = 0; i < headerData.Length; i++)
                    {
                        headerData[i] = readHeaderValues[0, i]?.ToString() ?? "";
                    }

                    // sourceSheetNames is passed on unchanged, so a null or empty list surfaces as
                    // the argument exception from MergeWorksheets, caught below and returned as a
                    // failed result.
                    return MergeWorksheets(app, headerData, sourceSheetNames, resultSheetName);
                }
                finally
                {
                    if (normalizedRange != null) RangeEngineer.ReleaseComObject(normalizedRange);
                }
            }
            catch (Exception ex)
            {
                return new MergeResult { Success = false, Message = $"获取表头数据失败: {ex.Message}" };
            }
            finally
            {
                if (headerRng != null) RangeEngineer.ReleaseComObject(headerRng);
            }
        }
    }
}
