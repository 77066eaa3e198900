/*
 * Shared helpers for the RFunction partials: undo-token setup, null-tolerant area counting and
 * sizing, COM range and worksheet release, sheet lookup by name, and row-by-row value and
 * number-format writes for WPS. The text/number conversions read each area through RangeReader,
 * build a per-cell mask or value array, set the number format, then write back through
 * WriteMaskedValueRects or WriteValuesWpsSafe, whose range-write failures are logged rather than
 * thrown. Undo state is shared through the static UnDoManager.token, which both EnsureUndoToken
 * and the protection removal set.
 */
using Miravik.Common;
using Miravik.Excel.RangeEngine;
using Miravik.Mix.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using _Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Controls
{
    /// <summary>
    /// RFunction 各分部共用的私有辅助方法（撤销令牌、多区域、WPS 安全写入、工作表查找等）。
    /// </summary>
    public static partial class RFunction
    {
        #region 撤销

        /// <summary>
        /// 确保存在一个打开的撤销事务：已有令牌时沿用，否则新开一个并记为当前令牌。
        /// </summary>
        private static void EnsureUndoToken()
        {
            // An open token is kept, so repeated calls within one operation do not begin a second
            // transaction; the begin argument matches the one RemoveExcelPasswordExecute uses.
            if (string.IsNullOrEmpty(UnDoManager.token))
            {
                UnDoManager.token = UnDoManager.Begin("IxmeZo");
            }
        }

        /// <summary>
        /// captureRowHeight 为 false 时只做轻量快照（不含行高列宽）。
        /// </summary>
        private static void SnapshotTargetRange(_Excel.Range range, bool captureRowHeight)
        {
            // Conditional-formatting restoration is never requested through this overload;
            // captureRowHeight true gives lite false, a full snapshot.
            SnapshotTargetRange(range, needRestoreConditionalFormatting: false, lite: !captureRowHeight);
        }

        private static bool IsStructureOperationTooLarge(_Excel.Range range, bool isColumn)
        {
            return IsStructureOperationTooLarge(range, isColumn, 1);
        }

        /// <summary>
        /// 读取失败时按 0 处理，调用方据此拒绝越界的目标区域。
        /// </summary>
        private static long GetRangeDimensionCountForAi(_Excel.Range range, string dimensionName)
        {
            return GetRangeDimensionCountForAi(range, dimensionName, 0L);
        }

        #endregion

        #region 区域

        /// <summary>
        /// A null range or null Areas counts as zero areas, so this returns false instead of
        /// throwing.
        /// </summary>
        private static bool HasMultipleAreas(_Excel.Range range)
            => (range?.Areas?.Count ?? 0) > 1;

        /// <summary>
        /// The nullable comparison turns a null range or null Areas into false rather than an
        /// exception.
        /// </summary>
        private static bool HasSingleArea(_Excel.Range range)
            => range?.Areas?.Count == 1;

        private static int GetAreaCount(_Excel.Range range)
            => range?.Areas?.Count ?? 0;

        /// <summary>
        /// Excel area indexes start at 1, which is why callers loop from 1 to GetAreaCount; a null
        /// range yields null.
        /// </summary>
        private static _Excel.Range GetArea(_Excel.Range range, int areaIndex)
            => range?.Areas?[areaIndex];

        /// <summary>
        /// 空区域返回 0 行 0 列。
        /// </summary>
        private static (int rows, int cols) GetAreaDimensions(_Excel.Range area)
        {
            // Example: area B2:D5 gives (4, 3); a null area gives (0, 0), which the callers skip.
            _Excel.Range rows = area?.Rows;
            _Excel.Range columns = area?.Columns;
            return (rows == null ? 0 : rows.Count, columns == null ? 0 : columns.Count);
        }

        /// <summary>
        /// 整个区域全部合并或全部未合并时返回对应值，混合状态返回 null。
        /// </summary>
        private static bool? TryReadUniformMergeCells(_Excel.Range range)
        {
            try
            {
                // Excel returns a boolean only when every cell shares the same merge state; the
                // non-boolean it returns for a mix maps to null here, as does any read error.
                object mergeCells = range.MergeCells;
                return mergeCells is bool ? (bool)mergeCells : (bool?)null;
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取合并单元格状态失败，按混合状态处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 释放区域对象；与任一“所有者”是同一引用时不释放。
        /// </summary>
        private static void ReleaseRangeIfFresh(_Excel.Range range, params _Excel.Range[] owners)
        {
            if (range == null) return;
            // Reference equality is used, not the range address, so only the identical object
            // passed as an owner is spared.
            if (owners != null && owners.Any(owner => object.ReferenceEquals(owner, range))) return;
            ReleaseComObject(range);
        }

        #endregion

        #region 工作表

        private static void ReleaseAiWorksheet(_Excel.Worksheet worksheet)
        {
            ReleaseComObject(worksheet);
        }

        /// <summary>
        /// 按名称查找工作表（先精确匹配，再忽略大小写）；未找到返回 null。
        /// </summary>
        private static _Excel.Worksheet FindAiWorksheetByName(_Excel.Sheets sheets, string name)
        {
            // The name is trimmed before comparing; a null collection or blank name returns null
            // without enumerating.
            if (sheets == null || string.IsNullOrWhiteSpace(name)) return null;
            string trimmed = name.Trim();
            _Excel.Worksheet caseInsensitive = null;
            foreach (object item in sheets)
            {
                _Excel.Worksheet ws = item as _Excel.Worksheet;
                if (ws == null) continue;
                // An exact, case-sensitive match wins at once; any earlier case-insensitive
                // candidate is released first so it is not left held.
                if (string.Equals(ws.Name, trimmed, StringComparison.Ordinal))
                {
                    if (caseInsensitive != null) ReleaseAiWorksheet(caseInsensitive);
                    return ws;
                }
                // Only the first case-insensitive match is kept, skipping its release. With sheets
                // Data then data, searching data returns data, while searching DATA keeps Data,
                // releases data and returns Data.
                if (caseInsensitive == null && string.Equals(ws.Name, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    caseInsensitive = ws;
                    continue;
                }
                ReleaseAiWorksheet(ws);
            }
            return caseInsensitive;
        }

        /// <summary>
        /// 隐藏给定名称的工作表后是否一个可见工作表都不剩。
        /// </summary>
        private static bool WouldHideEveryVisibleWorksheet(_Excel.Sheets sheets, IEnumerable<string> sheetNamesToHide)
        {
            if (sheets == null || sheetNamesToHide == null) return false;
            // Blank names are dropped and comparison is Ordinal, so a name differing only in case
            // does not count as hidden.
            var selectedNames = new HashSet<string>(sheetNamesToHide.Where(n => !string.IsNullOrWhiteSpace(n)), StringComparer.Ordinal);
            // With nothing selected to hide, the answer is false.
            if (selectedNames.Count == 0) return false;

            foreach (object item in sheets)
            {
                _Excel.Worksheet ws = item as _Excel.Worksheet;
                // Hidden and very-hidden sheets and items that are not worksheets are not counted;
                // the loop stops at the first visible worksheet outside the set. Example: visible
                // A and B, hiding {A} gives false, hiding {A, B} gives true.
                if (ws != null
                    && (int)ws.Visible == (int)_Excel.XlSheetVisibility.xlSheetVisible
                    && !selectedNames.Contains(ws.Name))
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        #region WPS 安全写入

        /// <summary>
        /// WPS 下逐行设置数字格式（整块设置在 WPS 中容易失败），某行失败时改为逐格设置。
        /// </summary>
        private static void SetNumberFormatWpsSafe(_Excel.Worksheet worksheet, int rowCount, int colCount, int startRow, int startCol, string format, bool useLocal, string moduleName)
        {
            // Each row is one range from startCol to startCol + colCount - 1; with startRow 3,
            // startCol 2 and colCount 4 the rows are B3:E3, B4:E4 and onward.
            if (worksheet == null || rowCount <= 0 || colCount <= 0) return;
            for (int r = 0; r < rowCount; r++)
            {
                _Excel.Range rowRange = null;
                try
                {
                    rowRange = worksheet.Range[worksheet.Cells[startRow + r, startCol], worksheet.Cells[startRow + r, startCol + colCount - 1]];
                    // useLocal selects NumberFormatLocal, which takes the format in the user's
                    // locale, instead of NumberFormat.
                    if (useLocal) rowRange.NumberFormatLocal = format; else rowRange.NumberFormat = format;
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"{moduleName}：第 {startRow + r} 行设置格式失败，改为逐格设置: {ex.Message}");
                    // Only the failing row is redone cell by cell; a cell that still fails is
                    // logged and skipped, so one bad cell does not stop the remaining cells or
                    // rows.
                    for (int c = 0; c < colCount; c++)
                    {
                        _Excel.Range cell = null;
                        try
                        {
                            cell = worksheet.Cells[startRow + r, startCol + c] as _Excel.Range;
                            if (useLocal) cell.NumberFormatLocal = format; else cell.NumberFormat = format;
                        }
                        catch (Exception cellEx)
                        {
                            LogHelper.Info($"{moduleName}：单元格设置格式失败: {cellEx.Message}");
                        }
                        finally
                        {
                            ReleaseComObject(cell);
                        }
                    }
                }
                finally
                {
                    ReleaseComObject(rowRange);
                }
            }
        }

        /// <summary>
        /// WPS 下逐行写入值；isValue2 为 true 写 Value2，否则写 Value。
        /// </summary>
        private static void WriteValuesWpsSafe(_Excel.Worksheet worksheet, object[,] values, int startRow, int startCol, bool isValue2, string moduleName)
        {
            if (worksheet == null || values == null) return;
            // Lower bounds are read because arrays returned by Excel are 1-based while arrays
            // built in code are 0-based; indexing relative to them handles both.
            int rowLower = values.GetLowerBound(0);
            int colLower = values.GetLowerBound(1);
            int rowCount = values.GetLength(0);
            int colCount = values.GetLength(1);
            for (int r = 0; r < rowCount; r++)
            {
                // Each row is copied into a new 1 x colCount array so the assigned array matches
                // the shape of the one-row target range.
                object[,] rowValues = new object[1, colCount];
                for (int c = 0; c < colCount; c++)
                {
                    rowValues[0, c] = values[rowLower + r, colLower + c];
                }
                _Excel.Range rowRange = null;
                try
                {
                    rowRange = worksheet.Range[worksheet.Cells[startRow + r, startCol], worksheet.Cells[startRow + r, startCol + colCount - 1]];
                    if (isValue2) rowRange.Value2 = rowValues; else rowRange.Value = rowValues;
                }
                catch (Exception ex)
                {
                    // Unlike SetNumberFormatWpsSafe there is no per-cell retry: a failed row is
                    // logged and left unwritten while later rows continue.
                    LogHelper.Info($"{moduleName}：第 {startRow + r} 行写入失败: {ex.Message}");
                }
                finally
                {
                    ReleaseComObject(rowRange);
                }
            }
        }

        /// <summary>
        /// 只把掩码为 true 的单元格写回：掩码先压缩为矩形，再按合并区域切分，每个矩形写一次。
        /// values 与掩码按区域左上角的偏移对齐。
        /// </summary>
        private static void WriteMaskedValueRects(_Excel.Worksheet worksheet, _Excel.Range area, bool[,] mask, object[,] values, int areaRow, int areaCol, bool isValue2, string moduleName)
        {
            if (worksheet == null || mask == null || values == null) return;
            List<Rect> rects = AreaCompactor.Compress(mask, areaRow, areaCol);
            rects = MergeGuard.SliceByMerge(worksheet, rects);
            int rowLower = values.GetLowerBound(0);
            int colLower = values.GetLowerBound(1);
            foreach (Rect rect in rects)
            {
                // Rect bounds are inclusive sheet coordinates, so R1 equal to R2 is one row.
                int rows = rect.R2 - rect.R1 + 1;
                int cols = rect.C2 - rect.C1 + 1;
                object[,] slice = new object[rows, cols];
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        // Sheet coordinates map back into values by subtracting the area's
                        // top-left. Example: area at row 5, column 2 and a rect starting at row 6,
                        // column 3 reads values[rowLower + 1, colLower + 1].
                        slice[r, c] = values[rowLower + rect.R1 - areaRow + r, colLower + rect.C1 - areaCol + c];
                    }
                }
                // Under WPS each rectangle goes through WriteValuesWpsSafe and is written row by
                // row instead of as one block.
                if (MiravikInfo.IsWps())
                {
                    WriteValuesWpsSafe(worksheet, slice, rect.R1, rect.C1, isValue2, moduleName);
                    continue;
                }
                _Excel.Range sub = null;
                try
                {
                    sub = worksheet.Range[worksheet.Cells[rect.R1, rect.C1], worksheet.Cells[rect.R2, rect.C2]];
                    if (isValue2) sub.Value2 = slice; else sub.Value = slice;
                }
                catch (Exception ex)
                {
                    // A failed rectangle is logged and the remaining rectangles are still written.
                    LogHelper.Info($"{moduleName}：写入区域失败: {ex.Message}");
                }
                finally
                {
                    ReleaseComObject(sub);
                }
            }
        }

        /// <summary>
        /// WPS 下的文本转数值：逐区域读取公式文本，跳过公式与日期文本，把能解析为数字的文本写回为数值。
        /// </summary>
        private static void ConvertTextToNumberWpsSafe(_Excel.Range targetRange)
        {
            _Excel.Worksheet worksheet = targetRange.Worksheet;
            RangeReader reader = new RangeReader(worksheet);
            int areaCount = GetAreaCount(targetRange);
            for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
            {
                _Excel.Range area = GetArea(targetRange, areaIndex);
                // Formulas are read rather than values so a cell holding a formula can be
                // recognised by its leading '=' and left as is.
                object[,] formulas = reader.ReadFormulas(area);
                (int rowCount, int colCount) = GetAreaDimensions(area);
                if (rowCount <= 0 || colCount <= 0) continue;

                bool[,] mask = new bool[rowCount, colCount];
                object[,] numbers = new object[rowCount, colCount];
                bool any = false;
                for (int r = 0; r < rowCount; r++)
                {
                    for (int c = 0; c < colCount; c++)
                    {
                        string text = Convert.ToString(formulas[formulas.GetLowerBound(0) + r, formulas.GetLowerBound(1) + c])?.Trim();
                        // Empty cells, formulas and date-like text keep a false mask entry, so
                        // they are not rewritten.
                        if (string.IsNullOrEmpty(text) || text.StartsWith("=")) continue;
                        if (FormatterHelper.IsDateTime(text) || FormatterHelper.IsDateTimeText(text)) continue;
                        double number;
                        // NumberStyles.Any accepts signs, thousands separators, exponents and the
                        // culture's currency symbol; the current culture is tried before the
                        // invariant one.
                        if (double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out number)
                            || double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out number))
                        {
                            numbers[r, c] = number;
                            mask[r, c] = true;
                            any = true;
                        }
                    }
                }
                // An area with no convertible cell gets neither a format change nor a write.
                if (!any) continue;
                // General is set on the whole area before the masked cells are written as numbers
                // with Value2; cells outside the mask keep their values but also get General.
                SetNumberFormatWpsSafe(worksheet, rowCount, colCount, area.Row, area.Column, "General", false, "文本转数值");
                WriteMaskedValueRects(worksheet, area, mask, numbers, area.Row, area.Column, true, "文本转数值");
            }
        }

        /// <summary>
        /// WPS 下的数值转文本：先设文本格式，再把每个非空值按字符串写回。
        /// </summary>
        private static void ConvertNumberToTextWpsSafe(_Excel.Range targetRange)
        {
            _Excel.Worksheet worksheet = targetRange.Worksheet;
            RangeReader reader = new RangeReader(worksheet);
            int areaCount = GetAreaCount(targetRange);
            for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
            {
                _Excel.Range area = GetArea(targetRange, areaIndex);
                // Values rather than formulas are read, so a formula cell's result is turned into
                // text and written back over the formula.
                object[,] values = reader.ReadValues(area);
                (int rowCount, int colCount) = GetAreaDimensions(area);
                if (rowCount <= 0 || colCount <= 0) continue;

                object[,] strValues = new object[rowCount, colCount];
                for (int r = 0; r < rowCount; r++)
                {
                    for (int c = 0; c < colCount; c++)
                    {
                        object val = values[values.GetLowerBound(0) + r, values.GetLowerBound(1) + c];
                        // Empty cells stay null and remain empty; anything else goes through
                        // Convert.ToString with the current culture, e.g. 12.5 becomes "12.5"
                        // where '.' is the decimal separator.
                        strValues[r, c] = val == null ? null : Convert.ToString(val);
                    }
                }
                // The text format '@' is applied first through NumberFormatLocal, then every cell
                // of the area is written with Value, without a mask.
                SetNumberFormatWpsSafe(worksheet, rowCount, colCount, area.Row, area.Column, "@", true, "数值转文本");
                WriteValuesWpsSafe(worksheet, strValues, area.Row, area.Column, false, "数值转文本");
            }
        }

        #endregion

        #region 批量增加数据

        /// <summary>
        /// 用上一行同列的值填充空白单元格（公式单元格不动），返回填充的单元格数。
        /// 区域首行的空白取区域上方一行的值；连续空白会依次向下延续。
        /// </summary>
        private static int FillBlankCellsFromPreviousRow(_Excel.Application app, _Excel.Range range)
        {
            if (range == null) return 0;
            _Excel.Worksheet worksheet = range.Worksheet;
            int filled = 0;
            int areaCount = GetAreaCount(range);
            for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
            {
                _Excel.Range area = GetArea(range, areaIndex);
                (int rowCount, int colCount) = GetAreaDimensions(area);
                if (rowCount <= 0 || colCount <= 0) continue;
                int top = area.Row;
                int left = area.Column;

                for (int c = 0; c < colCount; c++)
                {
                    // The carry value resets for every column, so values never flow sideways
                    // between columns.
                    object previous = null;
                    // The cell above the area seeds the carry value; when the area starts in row 1
                    // there is nothing above, so leading blanks stay blank.
                    if (top > 1)
                    {
                        _Excel.Range above = worksheet.Cells[top - 1, left + c] as _Excel.Range;
                        previous = above?.Value2;
                        ReleaseComObject(above);
                    }
                    for (int r = 0; r < rowCount; r++)
                    {
                        _Excel.Range cell = worksheet.Cells[top + r, left + c] as _Excel.Range;
                        try
                        {
                            object value = cell.Value2;
                            // HasFormula is only trusted when Excel returns it as a bool.
                            bool hasFormula = cell.HasFormula is bool && (bool)cell.HasFormula;
                            bool blank = value == null || (value is string && ((string)value).Length == 0);
                            // Formula cells fall to the else branch, so even a blank formula
                            // result becomes the carry value, and an empty-string carry is never
                            // written. Example: a column 5, blank, blank, 7, blank becomes 5, 5,
                            // 5, 7, 7 and adds 3 to the count.
                            if (blank && !hasFormula)
                            {
                                if (previous != null && !(previous is string && ((string)previous).Length == 0))
                                {
                                    cell.Value2 = previous;
                                    filled++;
                                }
                            }
                            else
                            {
                                previous = value;
                            }
                        }
                        finally
                        {
                            ReleaseComObject(cell);
                        }
                    }
                }
            }
            return filled;
        }

        #endregion
            #region 智能编号 / 删除Excel密码

        /// <summary>
        /// 对当前选区执行智能编号：mode 为 fillNumber（添加）、modifyNumber（修改）、deleteNumber（删除），
        /// 整个操作作为一次撤销；返回执行结果文字。
        /// </summary>
        private static string SmartTextNumberingExecute(string mode, int startNumber, int interval, string prefix, string suffix,
            bool skipEmpty, string resetCondition, string resetText, int resetStartNumber, bool addSpaceAfterNumber, string style)
        {
            try
            {
                // errorMsg starts as an empty string so it has a value even if the delegate never
                // runs; each lambda writes its out result into this captured local.
                string errorMsg = "";
                string undoError;
                // The cell-form flag is read from the static field on
                // SmartTextNumberingUserControl at call time, so whatever that control last stored
                // applies.
                bool cellForm = SmartTextNumberingUserControl.cellForm;
                var smart = Miravik.Mix.Controls.SmartFunctions.Instance;
                bool succeeded;
                switch (mode)
                {
                    case "fillNumber":
                        succeeded = SmartTextNumberingUserControl.ExecuteUndoableOperation(
                            () => smart.AddTextNumberingAdvanced(startNumber, style, interval, prefix, suffix, skipEmpty, resetCondition, resetText, resetStartNumber, addSpaceAfterNumber, out errorMsg, cellForm),
                            "撤销 智能填充序号 操作",
                            "撤销 未完成的智能填充序号 操作",
                            out undoError);
                        break;
                    case "modifyNumber":
                        succeeded = SmartTextNumberingUserControl.ExecuteUndoableOperation(
                            () => smart.ModifySerialnumberAdvanced(startNumber, style, interval, prefix, suffix, skipEmpty, resetCondition, resetText, resetStartNumber, addSpaceAfterNumber, out errorMsg, cellForm),
                            "撤销 修改序号文本 操作",
                            "撤销 未完成的修改序号文本 操作",
                            out undoError);
                        break;
                    case "deleteNumber":
                        // Deleting uses only prefix and suffix; the numbering parameters play no
                        // part in this mode.
                        succeeded = SmartTextNumberingUserControl.ExecuteUndoableOperation(
                            () => smart.DelSerialnumberAdvanced(prefix, suffix, out errorMsg),
                            "撤销 删除序号 操作",
                            "撤销 未完成的删除序号 操作",
                            out undoError);
                        break;
                    default:
                        // An unknown mode returns before any operation or undo step runs.
                        return "未知的编号操作：" + mode;
                }

                if (succeeded) return "执行成功";
                // On failure an undo error, when present, is reported ahead of the operation's own
                // message.
                return string.IsNullOrWhiteSpace(undoError) ? errorMsg : undoError;
            }
            catch (Exception ex)
            {
                LogHelper.Error("智能编号执行失败", ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// 删除工作表保护（scope：activeSheet 当前工作表，allSheets 全部工作表）。
        /// 只能解除未设密码（空密码）的保护；每个被解除的保护先记入撤销快照。
        /// </summary>
        private static string RemoveExcelPasswordExecute(string scope)
        {
            string token = null;
            try
            {
                _Excel.Application app = ExcelHandler.Instance.xlApp;
                _Excel.Workbook wb = app?.ActiveWorkbook;
                if (wb == null) return "未找到当前工作簿";

                var targets = new List<_Excel.Worksheet>();
                // Any scope other than allSheets, including null, targets the active sheet; an
                // active sheet that is not a worksheet leaves no target.
                if (scope == "allSheets")
                {
                    foreach (object item in wb.Worksheets)
                    {
                        if (item is _Excel.Worksheet ws) targets.Add(ws);
                    }
                }
                else
                {
                    if (app.ActiveSheet is _Excel.Worksheet active) targets.Add(active);
                }
                if (targets.Count == 0) return "未找到工作表";

                int unlocked = 0;
                var failed = new List<string>();
                foreach (_Excel.Worksheet ws in targets)
                {
                    // Unprotected sheets are skipped, and the undo token is begun only at the
                    // first protected sheet, so a workbook without protection leaves no undo
                    // entry.
                    if (!ws.ProtectContents) continue;
                    if (token == null)
                    {
                        token = UnDoManager.Begin("IxmeZo");
                        UnDoManager.token = token;
                    }
                    try
                    {
                        // The protection state is snapshotted before Unprotect so the undo step
                        // can bring it back; Unprotect with an empty password only works on sheets
                        // protected without one, and the others throw and are listed as failed.
                        UnDoManager.SnapshotWorksheetProtection(token, ws, "", false);
                        ws.Unprotect("");
                        unlocked++;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("解除工作表保护失败：" + ws.Name + " " + ex.Message);
                        failed.Add(ws.Name);
                    }
                }

                if (token != null)
                {
                    // The token is committed even if some sheets failed, so the sheets that were
                    // unlocked can still be undone together.
                    UnDoManager.Commit(token, "撤销 删除Excel密码 操作");
                }
                // Example: two sheets unlocked and one named Data failing gives the count 2, then
                // the failure count 1 followed by Data.
                if (unlocked == 0 && failed.Count == 0) return "工作表未设置保护";
                string message = $"已解除 {unlocked} 个工作表的保护";
                if (failed.Count > 0) message += $"，{failed.Count} 个工作表设有密码未能解除：" + string.Join("、", failed);
                return message;
            }
            catch (Exception ex)
            {
                // If an exception escapes after the token was begun, the partial work is committed
                // under the unfinished label before the message is returned.
                if (!string.IsNullOrEmpty(token))
                {
                    UnDoManager.Commit(token, "撤销 未完成的删除Excel密码 操作");
                }
                LogHelper.Error("删除Excel密码失败", ex);
                return ex.Message;
            }
        }

        #endregion
    }
}
