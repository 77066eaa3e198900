/*
 * Connects WebView2 task-pane pages with the running Excel instance for four jobs: deleting rows
 * by a condition, a workbook and worksheet navigator, a row and column insertion pane, and a VBA
 * runner. Row deletion first narrows the selection to the used, visible cells of its first column.
 * It then reads the values in bulk, collects the matching row numbers, and deletes them bottom-up
 * in merged blocks. The navigator builds string IDs from names, paths and indexes, and finds
 * workbooks and sheets again by recomputing and comparing those IDs. Each pane factory creates a
 * WebViewUserControl and registers handlers that do their Excel work inside Task.Run and answer
 * with a CallNetTask wrapped in a JToken.
 */
using Miravik.Common;
using Miravik.Excel.RangeEngine;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Model;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Globalization;
using System.Threading;

namespace Miravik.Excel.Component
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Excel WebView2 交互辅助类
    /// 处理WebView2与Excel之间的双向通信
    /// </summary>
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// Returns the part of the selection's first column that lies inside the worksheet's used
        /// range, filtered by UsedVisibleRange. It returns null when an input is missing, the
        /// ranges are too fragmented, the column exceeds maxCells cells, or any step fails. The
        /// area count is checked on the selection and again on the intersected column, because
        /// intersecting with UsedRange can split one column into more areas.
        /// </summary>
        public static Excel.Range GetFirstColumnUsedVisible(
    Excel.Application app,
    Excel.Range selection,
    long maxCells = 200000)
        {

            Excel.Worksheet ws = null;
            Excel.Range used = null;
            Excel.Range col = null;
            Excel.Range firstCol = null;
            Excel.Range visible = null;

            try
            {
                // A non-positive maxCells counts as no cells allowed, so the method returns null
                // before touching the sheet.
                if (selection == null || maxCells <= 0)
                    return null;

                if (!HasSupportedAreaCount(selection))
                {
                    LogHelper.Info($"获取选中首列时区域过于碎片化，已跳过。当前上限为 {SupportedAreaCount.Max} 个区域");
                    return null;
                }

                ws = selection.Worksheet;
                used = ws?.UsedRange;               // ✅ 当前工作表已用区域
                if (ws == null || used == null)
                    return null;

                // ✅ 取选择区域首列（多行选择取Columns(1)；单格取Column(1)）
                if (GetRangeRowCount(selection) > 1)
                    col = selection.Columns[1] as Excel.Range;
                else
                {
                    // A single-row selection is widened to the whole column of its top-left cell,
                    // so the intersection below supplies every used row. For example, C4:E4 with
                    // UsedRange A1:F50 becomes C:C and then C1:C50. A multi-row selection such as
                    // B3:D10 keeps only B3:B10.
                    var seed = ws.Range[BuildCellAddress(selection.Row, selection.Column)];
                    col = seed.EntireColumn;
                }

                // ✅ 3) 把“首列+选中行”限制进已用区域 -> 立刻消灭“有效区域之外”的行
                firstCol = app.Intersect(used, col);
                // Intersect gives null when the column lies wholly outside the used range, for
                // example column H when UsedRange is A1:F50.
                if (firstCol == null)
                    return null;

                if (!HasSupportedAreaCount(firstCol))
                {
                    LogHelper.Info($"选中首列已用范围过于碎片化，已跳过。当前上限为 {SupportedAreaCount.Max} 个区域");
                    return null;
                }

                // 关键：防止超大 firstCol 进入 UsedVisibleRange 造成分钟级卡顿
                if (GetRangeCellCount(firstCol) > maxCells)
                {
                    // The size check runs on the intersected column, not on the raw selection. A
                    // whole-column selection on a sheet with few used rows therefore passes,
                    // because only its used cells are counted.
                    LogHelper.Info($"首列已用区域超过 {maxCells} 个单元格，已跳过可见区域枚举。");
                    return null;
                }

                // ✅ 4) 对这一列做“筛选后Rows.Count”裁剪（RowVisible）
                visible = ExcelCommon.UsedVisibleRange(firstCol, maxCells);
                // The result is taken from DuplicateRangeForReturn because visible itself is
                // released in the finally block below.
                return DuplicateRangeForReturn(visible);
            }
            catch (Exception ex)
            {
                // Any COM or enumeration failure becomes null, which DeleteRowsByCondition reports
                // as a blank-column selection.
                LogHelper.Info("页面回调获取首列已用可见区域失败，返回 null: " + ex.Message);
                return null;
            }
            finally
            {
                // ✅ 中间用过的 COM 都要释放，避免偶发 RCW 问题（非常建议）
                if (firstCol != null) ReleaseComObject(firstCol);
                if (visible != null) ReleaseComObject(visible);
            }
        }

        /// <summary>
        /// Reports whether the used part of the given cell's row holds no value. A null sheet or
        /// cell counts as empty, and so does a row that does not cross UsedRange at all. A null
        /// Application or any exception counts as not empty. For example, with UsedRange B2:F30, a
        /// cell in row 40 has no intersection and returns true, while a cell in row 5 checks only
        /// B5:F5.
        /// </summary>
        public static bool IsUsedRowEmpty(Excel.Application app, Excel.Worksheet sheet, Excel.Range cell)
        {
            Excel.Range rowRange = null;
            Excel.Range usedRowRange = null;
            Excel.Range rowUsedRange = null;

            try
            {
                if (sheet == null || cell == null)
                    return true;

                if (app == null)
                {
                    LogHelper.Info("页面回调判断已用行是否为空时Application为空，按非空处理");
                    return false;
                }

                rowRange = cell.EntireRow;
                usedRowRange = sheet.UsedRange;
                rowUsedRange = app.Intersect(rowRange, usedRowRange);
                if (rowUsedRange == null)
                    return true;

                // 关键：整行已用区域很宽（A:XFD），必须用 Value2 二维内存数组一次批量读取
                return !RangeHasValueByValue2(rowUsedRange);
            }
            catch (Exception ex)
            {
                LogHelper.Info("页面回调判断已用行是否为空失败，按非空处理: " + ex.Message);
                return false;
            }
            finally
            {
                if (rowUsedRange != null)
                    ReleaseComObject(rowUsedRange);
            }
        }

        /// <summary>
        /// Returns true when any cell of the range has a value whose invariant-culture string is
        /// not empty. Value2 yields a scalar for a single cell and a two-dimensional array for
        /// several cells, so both shapes are handled. The loops use the array's own bounds instead
        /// of assuming a start index. A read failure is logged and reported as no value.
        /// </summary>
        private static bool RangeHasValueByValue2(Excel.Range range)
        {
            if (range == null)
                return false;

            try
            {
                object valueObj = range.Value2;
                object[,] valueMatrix = valueObj as object[,];
                if (valueMatrix == null)
                {
                    // A single-cell range ends here. A numeric 0 still counts as a value, because
                    // its string "0" is not empty.
                    return valueObj != null && !string.IsNullOrEmpty(Convert.ToString(valueObj, CultureInfo.InvariantCulture));
                }

                int r1 = valueMatrix.GetLowerBound(0);
                int r2 = valueMatrix.GetUpperBound(0);
                int c1 = valueMatrix.GetLowerBound(1);
                int c2 = valueMatrix.GetUpperBound(1);
                for (int r = r1; r <= r2; r++)
                {
                    for (int c = c1; c <= c2; c++)
                    {
                        object cellValue = valueMatrix[r, c];
                        if (cellValue != null && !string.IsNullOrEmpty(Convert.ToString(cellValue, CultureInfo.InvariantCulture)))
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("页面回调 Value2 判断已用行是否为空失败: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Checks one row of a two-dimensional block, indexing both dimensions from 0 the same way
        /// DeleteRowsByCondition indexes ReadValues results. Null cells and cells whose invariant
        /// string is empty are skipped, and the first other cell ends the scan with true. rowIndex
        /// must lie within the block's first dimension, which the caller checks before calling.
        /// </summary>
        private static bool RowSliceHasValue(object[,] block, int rowIndex)
        {
            int cols = block.GetLength(1);
            for (int j = 0; j < cols; j++)
            {
                object v = block[rowIndex, j];
                if (v == null) continue;
                if (!string.IsNullOrEmpty(Convert.ToString(v, CultureInfo.InvariantCulture)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 按条件删除行的静态方法
        /// </summary>
        /// <param name="xlApp">Excel应用程序对象</param>
        /// <param name="range">要操作的范围</param>
        /// <param name="condition">删除条件：0-值等于0，1-值为空，2-整行为空，3-值等于指定值，4-重复值第二次及以后，5-值包含指定值，6-值不含指定值</param>
        /// <param name="inputValue">当条件为3、5或6时用作目标值的字符串</param>
        /// <returns>操作结果</returns>
        public static DeleteRowResult DeleteRowsByCondition(Excel.Application xlApp, Microsoft.Office.Interop.Excel.Range range, int condition, string inputValue)
        {
            // A missing Application or range fails before any COM call, with no rows touched.
            if (xlApp == null)
            {
                return new DeleteRowResult { Success = false, Message = "Excel应用程序未初始化" };
            }

            if (range == null)
            {
                return new DeleteRowResult { Success = false, Message = "请不要选择空白列" };
            }

            // 首列已用 ∩ 选区
            Excel.Range selectionAnchor = range;
            Excel.Range firstColVis = null;
            try
            {
                // The selection is replaced by the used first-column cells that UsedVisibleRange
                // returns, capped at MAX_DELETE_ROW_COUNT cells, so only those cells' values are
                // compared. A null result covers blank columns, oversized columns, fragmented
                // selections and read errors alike.
                firstColVis = GetFirstColumnUsedVisible(xlApp, selectionAnchor, MAX_DELETE_ROW_COUNT);
                range = firstColVis;
                if (range == null)
                {
                    return new DeleteRowResult { Success = false, Message = "请不要选择空白列" };
                }

                // The row count is checked again on the narrowed range before any values are read.
                if (GetRangeRowCount(range) > MAX_DELETE_ROW_COUNT)
                {
                    return new DeleteRowResult { Success = false, Message = "目标行数过多，已跳过删除行" };
                }

                Excel.Worksheet ws = range.Worksheet;
                RangeReader rangeReader = new RangeReader(ws);

                // Row numbers are kept sorted and unique, so a row reached through two overlapping
                // areas is counted and deleted once. The reverse walk below can then visit the
                // rows from bottom to top.
                SortedSet<int> deleteRows = new SortedSet<int>();
                // Seen values for condition 4 are shared across all areas, so a value first met in
                // an earlier area makes its repeats in later areas deletable. The comparison is
                // ordinal and case-sensitive.
                HashSet<string> seenValues = new HashSet<string>(StringComparer.Ordinal);

                // Areas are visited in the order Excel lists them, using 1-based indexes.
                int areaCount = GetAreaCount(range);
                for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                {
                    Excel.Range area = null;
                    area = GetArea(range, areaIndex);
                    // areaItems is indexed from 0 with a single column, since each area is a slice
                    // of one column; len is its row count.
                    object[,] areaItems = rangeReader.ReadValues(area);
                    int len = areaItems.GetLength(0);

                    // 优化：仅条件2需要整行已用数据判断。
                    // 批量读取一次整行块，用内存判断非空；失败时回退原逐格判断。
                    object[,] rowBlock = null;
                    if (condition == 2 && len > 0)
                    {
                        Excel.Range usedBand = null;
                        Excel.Range rowQuery = null;
                        try
                        {
                            // The block spans every used column for the area's rows. For example,
                            // with UsedRange C5:H20 (first column 3, six columns) and an area of
                            // four rows starting at row 7, rowQuery covers rows 7 to 10 and
                            // columns 3 to 8, and rowBlock row i belongs to sheet row 7 + i.
                            Excel.Range used = ws.UsedRange;
                            usedBand = used.Columns;
                            int minCol = used.Column;
                            int maxCol = minCol + usedBand.Count - 1;
                            int r0 = area.Row;
                            rowQuery = CreateExcelWebPageWorksheetRange(ws, r0, minCol, r0 + len - 1, maxCol);
                            if (rowQuery != null)
                            {
                                rowBlock = rangeReader.ReadValues(rowQuery);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Info("批量读取整行已用数据失败，回退逐行判断: " + ex.Message);
                            rowBlock = null;
                        }
                        finally
                        {
                            if (rowQuery != null) ReleaseComObject(rowQuery);
                        }
                    }

                    for (int index = 0; index < len; index++)
                    {
                        // Only column 0 is read, and str is the plain ToString of the value. A
                        // numeric 0 read as a double gives "0", while text such as "0.0" does not
                        // match condition 0.
                        object val = areaItems[index, 0];
                        string str = val?.ToString() ?? string.Empty;

                        // Area rows are contiguous from area.Row, so index 0 is the area's top
                        // row.
                        int actualRow = area.Row + index;
                        bool shouldDelete;

                        switch (condition)
                        {
                            case 0:
                                // 条件0：含0删除
                                shouldDelete = (str == "0");
                                break;
                            case 1:
                                // 条件1：值为空删除行
                                shouldDelete = string.IsNullOrEmpty(str);
                                break;
                            case 2:
                                // 条件2：整行已用区域为空删除行
                                if (rowBlock != null && index < rowBlock.GetLength(0))
                                {
                                    // With a usable block, emptiness is decided in memory from
                                    // rowBlock, and a row that holds only empty strings counts as
                                    // empty.
                                    shouldDelete = !RowSliceHasValue(rowBlock, index);
                                }
                                else
                                {
                                    Excel.Range cell = null;
                                    try
                                    {
                                        // This fallback for a missing or too-short block builds
                                        // one range per row and asks IsUsedRowEmpty, which still
                                        // honours the used range. When IsUsedRowEmpty fails it
                                        // answers not empty, so that row is kept.
                                        cell = ws.Range[BuildCellAddress(actualRow, area.Column)];
                                        shouldDelete = IsUsedRowEmpty(xlApp, ws, cell);
                                    }
                                    finally
                                    {
                                        if (cell != null) ReleaseComObject(cell);
                                    }
                                }
                                break;
                            case 3:
                                // 条件3：值等于指定值
                                shouldDelete = (str == (inputValue ?? string.Empty));
                                break;
                            case 4:
                                // 条件4：重复值第二次及以后
                                string keyStr = val == null ? string.Empty : Convert.ToString(val);
                                shouldDelete = !seenValues.Add(keyStr);
                                break;
                            case 5:
                                // 条件5：值包含指定值
                                shouldDelete = (!string.IsNullOrEmpty(inputValue) && str.IndexOf(inputValue, StringComparison.Ordinal) >= 0);
                                break;
                            case 6:
                                // 条件6：值不含指定值
                                shouldDelete = (str != (inputValue ?? string.Empty));
                                break;
                            default:
                                // An unknown condition returns from inside the loop, before any
                                // row has been deleted.
                                return new DeleteRowResult { Success = false, Message = "未知的删除条件" };
                        }

                        if (shouldDelete)
                        {
                            deleteRows.Add(actualRow);

                            // The limit is checked while rows are being collected, so an oversized
                            // result ends the call before any deletion starts.
                            if (deleteRows.Count > MAX_DELETE_ROW_COUNT)
                            {
                                return new DeleteRowResult
                                {
                                    Success = false,
                                    Message = "要删除的行数过多，已跳过删除行"
                                };
                            }
                        }
                    }
                }

                // No matching rows counts as success with zero deletions, and the sheet is left
                // unchanged.
                if (deleteRows.Count == 0)
                {
                    return new DeleteRowResult
                    {
                        Success = true,
                        Message = "没有符合条件的行",
                        DeletedCount = 0
                    };
                }

                // 多行删除：连续行合并为一次删除，降低 COM 往返次数。
                List<Tuple<int, int>> deleteRanges = new List<Tuple<int, int>>();
                // Walks the rows from largest to smallest and extends the current block when a row
                // sits directly above the block's top. For example, rows 3, 4, 5 and 9 are visited
                // as 9, 5, 4, 3 and become the blocks 9:9 and 3:5, in that order.
                foreach (var rowIndex in deleteRows.Reverse())
                {
                    if (deleteRanges.Count == 0 || rowIndex != deleteRanges[deleteRanges.Count - 1].Item1 - 1)
                    {
                        deleteRanges.Add(Tuple.Create(rowIndex, rowIndex));
                    }
                    else
                    {
                        var last = deleteRanges[deleteRanges.Count - 1];
                        deleteRanges[deleteRanges.Count - 1] = Tuple.Create(rowIndex, last.Item2);
                    }
                }

                // Called once, after all matching rows are known and before the first deletion.
                PrepareExactRowDeletionUndo(ws);
                // Blocks are deleted bottom-up, so removing rows lower down never shifts the row
                // numbers of blocks still waiting above.
                foreach (var deleteRange in deleteRanges)
                {
                    int top = deleteRange.Item1;
                    int bottom = deleteRange.Item2;
                    Excel.Range rowsRange = null;
                    try
                    {
                        // Builds an A1 row reference such as "3:5" with invariant digits, then
                        // deletes those rows and shifts the cells below up.
                        rowsRange = ws.Range[top.ToString(CultureInfo.InvariantCulture) + ":" + bottom.ToString(CultureInfo.InvariantCulture)];
                        rowsRange.Delete(XlDeleteShiftDirection.xlShiftUp);
                    }
                    finally
                    {
                        if (rowsRange != null) ReleaseComObject(rowsRange);
                    }
                }

                return new DeleteRowResult
                {
                    Success = true,
                    Message = $"删除完成，共删除 {deleteRows.Count} 行",
                    DeletedCount = deleteRows.Count
                };
            }
            finally
            {
                // The narrowed range is released on every exit path, whether the call returns
                // early, succeeds or throws. The caller's original selection, held in
                // selectionAnchor, is not released here.
                if (firstColVis != null)
                    ReleaseComObject(firstColVis);
            }
        }

        /// <summary>
        /// 显示OCRPdf窗体
        /// </summary>
        private static void ShowOCRPdf()
        {
            // Opens the OCR window at the base size returned for WindowSizeType.Big.
            OCRPdf.Show(WindowSizeHelper.GetBaseWindowSize(WindowSizeType.Big));
        }

        /// <summary>
        /// 创建复制文字任务窗格
        /// </summary>
        public static UserControl ShowCopyText()
        {
            // Hands the host name "Excel" and the Excel text extractor to the shared pane factory,
            // which returns the control.
            return CopyTextTaskPaneFactory.Create("Excel", ExcelCopyTextExtractor.Extract);
        }

        /// <summary>
        /// 创建工作簿导航 WinForm 自定义任务窗格。
        /// </summary>
        public static UserControl WorkbookNavigatorUserControl()
        {
            // The page is loaded as a file URI from the ExcelHtml folder under the application's
            // base directory.
            string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "WorkbookNavigator.html");
            string targetUrl = new Uri(htmlPath).AbsoluteUri;

            var UC = new WebViewUserControl(targetUrl);
            // Each case runs its Excel work on a thread-pool thread and wraps the result in a
            // successful CallNetTask. Names not listed get a failed CallNetTask that names the
            // action.
            UC.RegisterHandler(async (name, args, id) =>
            {
                switch (name)
                {
                    case "Workbooks_Worksheets":
                        return await Task.Run(() =>
                        {
                            // Tuple element names exist only at compile time, so any serialized
                            // form of this tuple sees its fields as Item1, Item2 and Item3.
                            var data = GetWorkbooksData();
                            return JToken.FromObject(new CallNetTask(true, data, ""));
                        });
                    case "ActivateWorkbook":
                        return await Task.Run(() =>
                        {
                            // A missing workbookId becomes null, which equals no generated ID, so
                            // the result reports the workbook as not found.
                            string workbookId = args["workbookId"]?.ToString();
                            var result = ActivateWorkbookById(workbookId);
                            return JToken.FromObject(new CallNetTask(true, result, ""));
                        });
                    case "ActivateWorksheet":
                        return await Task.Run(() =>
                        {
                            string workbookId = args["workbookId"]?.ToString();
                            string worksheetId = args["worksheetId"]?.ToString();
                            var result = ActivateWorksheetById(workbookId, worksheetId);
                            return JToken.FromObject(new CallNetTask(true, result, ""));
                        });
                }
                return JToken.FromObject(new CallNetTask(false, null, "未知操作: " + name));
            });
            // The page's fullest handler (GetWorkbooks/RefreshWorkbooks/Activate*) answers in place of the one above.
            UC.RegisterHandler((name, args, id) => ProcessActionMessage(name, args, id, UC));

            return UC;
        }

        /// <summary>
        /// 获取工作簿和工作表数据
        /// </summary>
        private static (List<object> workbooks, string activeWorkbook, string activeWorksheet) GetWorkbooksData()
        {
            // Builds the navigator tree: one entry per open workbook with its worksheets, plus the
            // IDs of the active workbook and active sheet, left empty when nothing matches. The
            // active state is read once up front and compared per item, instead of asking Excel
            // for the active objects inside the loop. A failure on one workbook or sheet drops
            // only that entry. An outer failure returns whatever was collected so far.
            var workbooksList = new List<object>();
            string activeWorkbook = string.Empty;
            string activeWorksheet = string.Empty;
            Excel.Workbooks workbooks = null;
            string cachedActiveWorkbookId;
            string cachedActiveWorksheetName;
            int cachedActiveWorksheetIndex;

            try
            {
                var app = ExcelHandler.Instance.xlApp;
                workbooks = app?.Workbooks;
                CacheActiveWorkbookAndWorksheet(app, out cachedActiveWorkbookId, out cachedActiveWorksheetName, out cachedActiveWorksheetIndex);

                if (workbooks != null && workbooks.Count > 0)
                {
                    // Workbooks and Worksheets are 1-based COM collections.
                    for (int i = 1; i <= workbooks.Count; i++)
                    {
                        var workbook = workbooks[i];
                        if (workbook == null)
                            continue;

                        Excel.Sheets sheets = null;
                        try
                        {
                            string workbookId = GetWorkbookId(workbook);
                            string workbookName = workbook.Name;
                            string workbookFullName = workbook.FullName ?? workbookName;
                            bool isActiveWorkbook = string.Equals(workbookId, cachedActiveWorkbookId, StringComparison.Ordinal);

                            // COM对象直接比较可能不可靠，使用ID比较
                            if (isActiveWorkbook)
                            {
                                activeWorkbook = workbookId;
                            }

                            var worksheetsList = new List<object>();
                            // The Worksheets collection excludes chart sheets, and the as-cast
                            // below also skips anything that is not a Worksheet.
                            sheets = workbook.Worksheets;

                            for (int j = 1; j <= sheets.Count; j++)
                            {
                                var worksheet = sheets[j] as Excel.Worksheet;
                                if (worksheet != null)
                                {
                                    try
                                    {
                                        // The ID uses the workbook name and full name read once
                                        // per workbook, which is exactly what FindWorksheetById
                                        // computes later for the same sheet.
                                        string worksheetId = GetWorksheetId(worksheet, workbookName, workbookFullName);

                                        // COM对象直接比较可能不可靠，使用ID和名称组合比较
                                        // 确保同一个工作簿中的同名工作表也能正确区分
                                        bool isActiveWorksheet = false;
                                        if (worksheet != null)
                                        {
                                            // A sheet is active only when its name and index both
                                            // match the cached active sheet and its workbook is
                                            // the active one. A sheet with the same name and
                                            // position in another workbook is therefore not
                                            // marked.
                                            isActiveWorksheet = worksheet.Name == cachedActiveWorksheetName &&
                                                                  worksheet.Index == cachedActiveWorksheetIndex &&
                                                                  isActiveWorkbook;

                                            LogHelper.Info($"工作表匹配检查: {worksheet.Name}(索引:{worksheet.Index}) vs 活动工作表: {cachedActiveWorksheetName}(索引:{cachedActiveWorksheetIndex}) = {isActiveWorksheet}");
                                        }

                                        if (isActiveWorksheet)
                                        {
                                            activeWorksheet = worksheetId;
                                            LogHelper.Info($"设置当前工作表ID: {activeWorksheet}");
                                        }

                                        // Anonymous objects serialize with these lower-case
                                        // property names.
                                        worksheetsList.Add(new
                                        {
                                            id = worksheetId,
                                            name = worksheet.Name,
                                            type = "worksheet",
                                            workbookId = workbookId,
                                            isActive = isActiveWorksheet
                                        });
                                    }
                                    catch (Exception wsEx)
                                    {
                                        LogHelper.Error($"处理工作表失败: {wsEx.Message}");
                                    }
                                }
                            }

                            workbooksList.Add(new
                            {
                                id = workbookId,
                                name = workbook.Name,
                                type = "workbook",
                                isActive = isActiveWorkbook,
                                worksheets = worksheetsList
                            });
                        }
                        catch (Exception wbEx)
                        {
                            LogHelper.Error($"处理工作簿失败: {wbEx.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取工作簿数据失败: {ex.Message}");
            }

            return (workbooksList, activeWorkbook, activeWorksheet);
        }

        /// <summary>
        /// Reads the active workbook's ID and the active sheet's name and index once. The defaults
        /// are empty strings and -1, which no real sheet matches because sheet indexes start at 1.
        /// An active chart sheet fails the Worksheet cast and keeps those defaults. A failure
        /// partway keeps the values already set and only logs a warning.
        /// </summary>
        private static void CacheActiveWorkbookAndWorksheet(
            Excel.Application app,
            out string activeWorkbookId,
            out string activeWorksheetName,
            out int activeWorksheetIndex)
        {
            activeWorkbookId = string.Empty;
            activeWorksheetName = string.Empty;
            activeWorksheetIndex = -1;

            Excel.Workbook activeWorkbook = null;
            Excel.Worksheet activeWorksheet = null;

            try
            {
                activeWorkbook = app?.ActiveWorkbook;
                if (activeWorkbook != null)
                {
                    activeWorkbookId = GetWorkbookId(activeWorkbook);
                }

                activeWorksheet = app?.ActiveSheet as Excel.Worksheet;
                if (activeWorksheet != null)
                {
                    activeWorksheetName = activeWorksheet.Name;
                    activeWorksheetIndex = activeWorksheet.Index;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("缓存活动工作簿/工作表状态失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 激活指定工作簿
        /// </summary>
        private static object ActivateWorkbookById(string workbookId)
        {
            try
            {
                // The lookup recomputes IDs, so null means no open workbook currently produces
                // this ID.
                var workbook = FindWorkbookById(workbookId);
                if (workbook != null)
                {
                    // The comparison with the active workbook must happen before Activate, since
                    // afterwards the target is always active, and the navigator pane is rebuilt
                    // only when the active workbook really changes. The _Workbook cast selects the
                    // Activate method, because the Workbook interface also exposes an Activate
                    // event of the same name.
                    bool shouldRestoreNavigator = IsDifferentFromActiveWorkbook(workbookId);
                    ((_Workbook)workbook).Activate();
                    if (shouldRestoreNavigator)
                    {
                        ScheduleWorkbookNavigatorPaneRestore();
                    }
                    LogHelper.Info("工作簿已激活: " + ((_Workbook)workbook).Name);
                    return new { Success = true, Message = "工作簿 " + ((_Workbook)workbook).Name + " 已激活" };
                }
                else
                {
                    LogHelper.Error("未找到工作簿: " + workbookId);
                    return new { Success = false, Message = "未找到工作簿: " + workbookId };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("激活工作簿失败: " + ex.Message);
                return new { Success = false, Message = "激活工作簿失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 激活指定工作表
        /// </summary>
        private static object ActivateWorksheetById(string workbookId, string worksheetId)
        {
            try
            {
                // The sheet is searched only inside the workbook found here. The change check is
                // taken before any activation, as in ActivateWorkbookById.
                var workbook = FindWorkbookById(workbookId);
                if (workbook != null)
                {
                    bool shouldRestoreNavigator = IsDifferentFromActiveWorkbook(workbookId);
                    var worksheet = FindWorksheetById(workbook, worksheetId);
                    // The workbook is activated before the sheet, and the _Workbook and _Worksheet
                    // casts select the Activate methods over the same-named events.
                    if (worksheet != null)
                    {
                        ((_Workbook)workbook).Activate();
                        ((_Worksheet)worksheet).Activate();
                        if (shouldRestoreNavigator)
                        {
                            ScheduleWorkbookNavigatorPaneRestore();
                        }
                        LogHelper.Info("工作表已激活: " + ((_Worksheet)worksheet).Name + " (工作簿: " + ((_Workbook)workbook).Name + ")");
                        return new { Success = true, Message = "工作表 " + ((_Worksheet)worksheet).Name + " 已激活" };
                    }
                    else
                    {
                        LogHelper.Error("未找到工作表: " + worksheetId);
                        return new { Success = false, Message = "未找到工作表: " + worksheetId };
                    }
                }
                else
                {
                    LogHelper.Error("未找到工作簿: " + workbookId);
                    return new { Success = false, Message = "未找到工作簿: " + workbookId };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("激活工作表失败: " + ex.Message);
                return new { Success = false, Message = "激活工作表失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 根据ID查找工作簿
        /// </summary>
        private static Excel.Workbook FindWorkbookById(string workbookId)
        {
            // A linear scan recomputes each open workbook's ID and compares it with ==, returning
            // the first match, so with duplicate IDs the lower-indexed workbook wins. An error on
            // one workbook skips it. The method returns null when nothing matches or the
            // collection cannot be read.
            Excel.Workbooks workbooks = null;

            try
            {
                var app = ExcelHandler.Instance.xlApp;
                workbooks = app?.Workbooks;

                if (workbooks != null && workbooks.Count > 0)
                {
                    for (int i = 1; i <= workbooks.Count; i++)
                    {
                        var workbook = workbooks[i];
                        if (workbook != null)
                        {
                            try
                            {
                                string currentId = GetWorkbookId(workbook);

                                if (currentId == workbookId)
                                {
                                    return workbook;
                                }
                            }
                            catch (Exception wbEx)
                            {
                                LogHelper.Error("匹配工作簿失败: " + wbEx.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("查找工作簿失败: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns true only when there is an active workbook and its ID differs from workbookId.
        /// No active workbook, or any error, gives false, so no pane restore is scheduled.
        /// </summary>
        private static bool IsDifferentFromActiveWorkbook(string workbookId)
        {
            try
            {
                var app = ExcelHandler.Instance.xlApp;
                var activeWorkbook = app?.ActiveWorkbook;
                if (activeWorkbook == null)
                {
                    return false;
                }

                return GetWorkbookId(activeWorkbook) != workbookId;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("判断活动工作簿失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the navigator pane restore once, 120 ms later, on a Windows Forms timer. The first
        /// Tick stops and disposes the timer, so it never fires twice. The restore passes the pane
        /// title 工作簿导航 to WindowTask.TriggerAdvancedQuery, with WorkbookNavigatorUserControl as the
        /// factory for a new control. Errors while scheduling or restoring are only logged.
        /// </summary>
        private static void ScheduleWorkbookNavigatorPaneRestore()
        {
            try
            {
                var timer = new System.Windows.Forms.Timer { Interval = 120 };
                timer.Tick += (sender, args) =>
                {
                    timer.Stop();
                    timer.Dispose();

                    try
                    {
                        WindowTask.TriggerAdvancedQuery(
                            "工作簿导航",
                            () => WorkbookNavigatorUserControl());
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("恢复工作簿导航任务窗格失败: " + ex.Message, ex);
                    }
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                LogHelper.Error("安排恢复工作簿导航任务窗格失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 根据ID查找工作表
        /// </summary>
        private static Excel.Worksheet FindWorksheetById(Excel.Workbook workbook, string worksheetId)
        {
            Excel.Sheets sheets = null;

            try
            {
                // Searches only the given workbook's Worksheets, computing each ID with the
                // three-argument GetWorksheetId from the workbook's name and full name, as
                // GetWorkbooksData does. An ID sent by the page therefore finds the same sheet
                // while its name, index and workbook stay unchanged. Renaming or moving the sheet
                // changes its ID.
                LogHelper.Info("查找工作表ID: " + worksheetId + " 在工作簿: " + workbook.Name);

                string workbookName = workbook.Name;
                string workbookFullName = workbook.FullName ?? workbookName;

                sheets = workbook.Worksheets;

                for (int j = 1; j <= sheets.Count; j++)
                {
                    var worksheet = sheets[j] as Excel.Worksheet;
                    if (worksheet != null)
                    {
                        string currentId = GetWorksheetId(worksheet, workbookName, workbookFullName);
                        LogHelper.Info($"对比工作表: {worksheet.Name}(索引:{worksheet.Index}) ID: {currentId}");

                        // 现在有了更可靠的ID生成方式，完全使用ID比较
                        if (currentId == worksheetId)
                        {
                            LogHelper.Info("找到匹配的工作表: " + worksheet.Name);
                            return worksheet;
                        }
                    }
                }

                LogHelper.Error("未找到工作表ID: " + worksheetId);
            }
            catch (Exception ex)
            {
                LogHelper.Error("查找工作表失败: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// 生成工作簿ID
        /// </summary>
        private static string GetWorkbookId(Excel.Workbook workbook)
        {
            try
            {
                // 使用FullName（如果有路径）或Name作为ID的基础
                string path = string.IsNullOrEmpty(workbook.FullName) ? workbook.Name : workbook.FullName;
                // The ID is "wb_", the workbook name, "_", and the hash code of FullName, or of
                // Name when FullName is empty. For example, a workbook named Book1.xlsx gives
                // "wb_Book1.xlsx_" followed by that hash. Saving under a new path changes the ID.
                string id = string.Format("wb_{0}_{1}", workbook.Name, path.GetHashCode());
                LogHelper.Info("生成工作簿ID: " + id + " (工作簿: " + workbook.Name + ", 路径: " + path + ")");
                return id;
            }
            catch (Exception ex)
            {
                LogHelper.Error("生成工作簿ID失败: " + ex.Message);
                // 发生异常时，使用工作簿名称和时间戳生成ID
                string fallbackId = string.Format("wb_{0}_{1}", workbook.Name, DateTime.Now.Ticks);
                LogHelper.Info("使用备用工作簿ID: " + fallbackId);
                return fallbackId;
            }
        }

        /// <summary>
        /// 生成工作表ID
        /// </summary>
        private static string GetWorksheetId(Excel.Worksheet worksheet)
        {
            try
            {
                // Uses the same ID format as the three-argument overload but reads the workbook
                // name and full name from the sheet's Parent. For one sheet, both overloads give
                // equal IDs whenever those values agree.
                var workbook = (Excel.Workbook)worksheet.Parent;
                string workbookName = workbook.Name;
                string workbookFullName = workbook.FullName ?? workbookName;
                string sheetName = worksheet.Name;
                int sheetIndex = worksheet.Index;

                // 使用更多信息生成唯一ID，包括工作簿路径、工作表名称和索引
                string workbookInfo = string.Format("{0}|{1}|{2}",
                    workbookFullName,  // 工作簿完整路径
                    sheetName,          // 工作表名称
                    sheetIndex);         // 工作表索引

                // The layout is "ws_", sheet name, index, workbook name, then the hash of
                // "fullName|sheet|index". For example, Sheet1 at index 2 in Book1.xlsx gives
                // "ws_Sheet1_2_Book1.xlsx_" followed by the hash.
                string id = string.Format("ws_{0}_{1}_{2}_{3}",
                    sheetName,
                    sheetIndex,
                    workbookName,
                    workbookInfo.GetHashCode());

                LogHelper.Info(string.Format("生成工作表ID: {0} (工作表: {1}, 索引: {2}, 工作簿: {3})",
                    id, sheetName, sheetIndex, workbookName));
                return id;
            }
            catch (Exception ex)
            {
                LogHelper.Error("生成工作表ID失败: " + ex.Message);
                // 发生异常时，使用工作表名称、索引和时间戳生成ID
                string fallbackId = string.Format("ws_{0}_{1}_{2}",
                    worksheet.Name,
                    worksheet.Index,
                    DateTime.Now.Ticks);
                LogHelper.Info("使用备用工作表ID: " + fallbackId);
                return fallbackId;
            }
        }

        /// <summary>
        /// 生成工作表ID（带缓存的workbookName和workbookFullName，提高性能）
        /// </summary>
        private static string GetWorksheetId(Excel.Worksheet worksheet, string workbookName, string workbookFullName)
        {
            try
            {
                // The workbook name and full name come from the caller, so a loop over many sheets
                // does not read them again for each sheet. Callers pass FullName falling back to
                // Name, as the one-argument overload does.
                string sheetName = worksheet.Name;
                int sheetIndex = worksheet.Index;

                // 使用更多信息生成唯一ID，包括工作簿路径、工作表名称和索引
                string workbookInfo = string.Format("{0}|{1}|{2}",
                    workbookFullName,  // 工作簿完整路径
                    sheetName,          // 工作表名称
                    sheetIndex);         // 工作表索引

                string id = string.Format("ws_{0}_{1}_{2}_{3}",
                    sheetName,
                    sheetIndex,
                    workbookName,
                    workbookInfo.GetHashCode());

                LogHelper.Info(string.Format("生成工作表ID: {0} (工作表: {1}, 索引: {2}, 工作簿: {3})",
                    id, sheetName, sheetIndex, workbookName));
                return id;
            }
            catch (Exception ex)
            {
                LogHelper.Error("生成工作表ID失败: " + ex.Message);
                // 发生异常时，使用工作表名称、索引和时间戳生成ID
                string fallbackId = string.Format("ws_{0}_{1}_{2}",
                    worksheet.Name,
                    worksheet.Index,
                    DateTime.Now.Ticks);
                LogHelper.Info("使用备用工作表ID: " + fallbackId);
                return fallbackId;
            }
        }
        public static UserControl ExcelInsertRowsColsUserControl()
        {
            {
                // Loads ExcelInsertRowsColsV2.html. The first handler answers WebViewLoaded and
                // WebViewMessage and passes every other name to ProcessInsertRowsColsRequest on a
                // new ExcelWebPageHelper instance.
                string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "ExcelInsertRowsColsV2.html");
                string targetUrl = new Uri(htmlPath).AbsoluteUri;

                var UC = new WebViewUserControl(targetUrl);

                UC.RegisterHandler(async (name, args, id) =>
                {
                    switch (name)
                    {
                        case "WebViewLoaded":

                            return await Task.Run(() =>
                            {
                                // Reports the active cell's address, row and column, plus the row
                                // count of its sheet's UsedRange. For example, active cell D7
                                // gives CelRange "$D$7", CelRow 7 and Col 4.
                                var app = ExcelHandler.Instance.xlApp;
                                Excel.Range activeCell = (Excel.Range)app.ActiveCell;
                                var ws = activeCell.Parent as Worksheet;
                                int row = activeCell.Row; // 当前活动单元格所在行
                                LogHelper.Info($"{activeCell.Address},插入位置（行），{row},插入位置（列）,{activeCell.Column}");
                                Package package = new Package();
                                package.Obj = new { CelRange = activeCell.Address, CelRow = row, Col = activeCell.Column, RowCount = ws.UsedRange.Rows.Count };
                                return JToken.FromObject(new CallNetTask(true, package));
                            });
                        case "WebViewMessage":
                            return await Task.Run(() =>
                            {
                                // CallJsName picks the operation. Any other value throws
                                // InvalidOperationException inside Task.Run, which surfaces
                                // through the await. RowRange or ColRange, Count and Flag must be
                                // present, and int.Parse throws on non-numeric input.
                                var CallJsName = args["CallJsName"].ToString();
                                var Sheet = ExcelHandler.Instance.GetActiveWorksheet();
                                switch (CallJsName)
                                {
                                    case "InsertRows":
                                        var rowRange = Sheet.Range[args["RowRange"].ToString(), Type.Missing];
                                        int count = int.Parse(args["Count"].ToString());
                                        int flag = int.Parse(args["Flag"].ToString());

                                        // Colour is first applied with false to the entire rows of
                                        // the target, before any per-area work.
                                        rowRange.EntireRow.ApplyColor(false);

                                        IList<Range> areas = rowRange.Areas.Cast<Range>().ToList();

                                        // 颜色插入和非颜色保持一致倒序按Top行进行条件处理
                                        var sortedAreas = areas.OrderByDescending(a => a.EntireRow.Row).ToList();
                                        Range lastRange = null;
                                        lastRange = sortedAreas[sortedAreas.Count - 1]; // 最后一个区域为最底部行区域
                                        lastRange.EntireRow.EnsureRowCount(count);  // 好影响几行插入几行

                                        // The loop uses areas in their original order, not
                                        // sortedAreas. For each area, a preceding range from
                                        // GetPrevNoEnoughtRange, when present, gets ApplyColor
                                        // (true only for a single-cell area) and
                                        // CopyColorNoAffectCurrentArea, and SetTopNEnoughtBorder
                                        // always runs.
                                        foreach (Range currentArea in areas)
                                        {
                                            Range prevRange = GetPrevNoEnoughtRange(currentArea, count);
                                            if (prevRange != null)
                                            {
                                                prevRange.EntireRow.ApplyColor(currentArea.Cells.Count == 1);
                                                CopyColorNoAffectCurrentArea(prevRange, currentArea);
                                            }

                                            SetTopNEnoughtBorder(currentArea, count);
                                        }

                                        return JToken.FromObject(new CallNetTask(true, "OK"));
                                    case "InsertCols":
                                        // Columns mirror the row path, using EntireColumn,
                                        // EnsureColCount on the area with the smallest column
                                        // number, and SetLeftNEnoughtBorder. count and flag reuse
                                        // the variables of the InsertRows case, since switch
                                        // sections share one scope.
                                        var colRange = Sheet.Range[args["ColRange"].ToString(), Type.Missing];
                                        count = int.Parse(args["Count"].ToString());
                                        flag = int.Parse(args["Flag"].ToString());

                                        colRange.EntireColumn.ApplyColor(false);
                                        areas = colRange.Areas.Cast<Range>().ToList();

                                        // 颜色插入和非颜色保持一致倒序按Top行进行条件处理
                                        sortedAreas = areas.OrderByDescending(a => a.EntireColumn.Column).ToList();
                                        lastRange = sortedAreas[sortedAreas.Count - 1]; // 最后一个区域为最底部行区域
                                        lastRange.EntireColumn.EnsureColCount(count);  // 好影响几行插入几行

                                        foreach (Range currentArea in areas)
                                        {
                                            Range prevRange = GetPrevNoEnoughtRange(currentArea, count);
                                            if (prevRange != null)
                                            {
                                                prevRange.EntireColumn.ApplyColor(currentArea.Cells.Count == 1);
                                                CopyColorNoAffectCurrentArea(prevRange, currentArea);
                                            }
                                            SetLeftNEnoughtBorder(currentArea, count);
                                        }
                                        return JToken.FromObject(new CallNetTask(true, "OK"));
                                    default:
                                        throw new InvalidOperationException("未定义的TASK");
                                }
                            });
                    }
                    // args is cast with as, so ProcessInsertRowsColsRequest receives null when
                    // args is not a JObject.
                    return await new ExcelWebPageHelper().ProcessInsertRowsColsRequest(UC, name, args as JObject, id);
                });

                return UC;
            }
        }

        public static UserControl VBAUserControl()
        {
            var UC = new WebViewUserControl(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "VBATest20250704ExcelV1.html")).AbsoluteUri);
            {
                UC.RegisterHandler(async (name, args, id) =>
                {
                    // Only ExcuteVBA is handled here, and any other message gets null.
                    if (name == "ExcuteVBA")
                    {
                        string script = args["Script"]?.ToString();

                        return await Task.Run(() =>
                        {

                            try
                            {
                                // Window work runs on the main form's thread through Invoke, which
                                // blocks this pool thread until it finishes. A hidden Excel window
                                // is shown, activation is scheduled for 1200 ms and the page's
                                // executeVBA callback for 600 ms. A visible window is activated at
                                // once, with the callback scheduled for 800 ms. Other visibility
                                // states schedule no callback.
                                GlobalPage.Instance.MainForm.Invoke((Action)(() =>
                                {
                                    var xlWindow = Win32WindowHelper.GetWindowByHandle(GlobalPage.Instance.XlApp.Hwnd);
                                    if (xlWindow.Visibility == System.Windows.Visibility.Hidden)
                                    {
                                        xlWindow.Show();
                                        GlobalPage.Instance.LaunchNarrowBorderIfNoNeed(1, 2);
                                        TimerOnceHelper.Once(1200, () =>
                                        {
                                            Win32WindowHelper.ActiveWindowByHanlder(xlWindow);
                                        });
                                        TimerOnceHelper.Once(600, () =>
                                        {
                                            CallEvalScript("executeVBA", JsonConvert.SerializeObject(JToken.FromObject(new CallNetTask(true, (object)null))));
                                        });
                                    }
                                    else if (xlWindow.Visibility == System.Windows.Visibility.Visible)
                                    {
                                        Win32WindowHelper.ActiveWindowByHanlder(xlWindow);
                                        TimerOnceHelper.Once(800, () =>
                                        {
                                            CallEvalScript("executeVBA", JsonConvert.SerializeObject(JToken.FromObject(new CallNetTask(true, (object)null))));
                                        });
                                    }
                                }));

                                // From here on, any failure lands in the outer catch, and the page
                                // receives a failed CallNetTask with the message "err".
                                dynamic vbaObj = Miravik.Common.ExcelHandler.Instance.xlApp.VBE.ActiveVBProject;
                                try
                                {
                                    // Failures setting these reference properties are swallowed,
                                    // so they never stop the script from running.
                                    vbaObj.ReferencesMissingStatus = 0; // Missing
                                    vbaObj.ReferencesForceUpdate = 2; // Update
                                    vbaObj.ReferencesUpdatePolicy = 1; // UsePrevious

                                }
                                catch
                                {
                                }

                                LogHelper.Info($"\r\n--------------C#执行VBA开始--------------\r\n{script}\r\n--------------C#执行VBA结束--------------\r\n");
                                // A temporary standard module is added, loaded with the script
                                // text, and the macro named VBAEntryMacro is run, so the script
                                // must define a macro of that name. A null script makes
                                // script.ToString() throw, which gives the "err" result.
                                var vbComp = vbaObj.VBComponents.Add(1); // 1 = vbext_ct_StdModule（标准模块）

                                vbComp.CodeModule.AddFromString(script.ToString());

                                Miravik.Common.ExcelHandler.Instance.xlApp.Run("VBAEntryMacro");

                                // The module is removed after the macro returns, and success is
                                // answered with the message "ok".
                                vbaObj.VBComponents.Remove(vbComp);
                                return JToken.FromObject(new CallNetTask(true, (object)null, "ok"));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error("执行VBA代码失败 " + ex.Message, ex);
                                return JToken.FromObject(new CallNetTask(false, (object)null, "err"));
                            }

                        });
                    }

                    return null;
                });
            }
            return UC;
        }
    }
}
