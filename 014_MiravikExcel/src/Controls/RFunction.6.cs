/*
 * Implements commands over the current selection in Excel or WPS. They convert text to numbers and
 * numbers to text, apply display formats (ten-thousands, thousand separator, hidden content),
 * superscript the digit in "m2"/"m3", open a paste panel, and build a sum formula on the
 * clipboard. Most commands follow one path: resolve the used visible part of the selection under a
 * cell cap, refuse ranges over that cap, snapshot the range for undo, change it area by area
 * inside an ExcelAppContext scope, then commit one undo step. Each command catches its own
 * exceptions, packs them into an ErrorInfo with its own code and logs them. The range it obtained
 * is released in finally. The two conversions hand WPS to separate WpsSafe routines.
 */
using Miravik.Common;
using Miravik.Controls;
using Miravik.Excel.RangeEngine;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using _Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Controls
{
    /// <summary>
    /// 封装各通用功能的类
    /// </summary>
    public static partial class RFunction
    {
        /// <summary>
        /// 文本转数值
        /// </summary>
        public static void TextToNumber()
        {
            // The application comes from the shared ExcelHandler instance. targetRange is declared
            // outside the try so the finally block can release it.
            _Excel.Application xlApp = ExcelHandler.Instance.xlApp;
            _Excel.Range targetRange = null;
            try
            {
                // The same 50000-cell cap is passed to the lookup and to IsRangeTooLarge. A null
                // result means nothing usable was found, and this command then exits without a
                // message, unlike NumberToText.
                targetRange = GetCurrentUsedVisibleRange(xlApp, maxCells: 50000L);
                if (targetRange == null)
                {
                    return;
                }
                // An oversized range is rejected before any snapshot is taken, so a skipped run
                // leaves no undo entry behind.
                if (IsRangeTooLarge(targetRange, maxCells: 50000L))
                {
                    MessageBox.Show(
                        "目标区域过大，已跳过文本转数值",
                        "提示",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
                // The snapshot is taken before any cell changes so that the later UnDoPack.Commit
                // has the original state to restore. Conditional formatting is not captured
                // because this command never touches it.
                SnapshotTargetRange(targetRange, needRestoreConditionalFormatting: false);

                // In WPS the whole conversion is delegated to ConvertTextToNumberWpsSafe, and the
                // per-area loop is never reached. The undo step is still committed before
                // returning.
                if (MiravikInfo.IsWps())
                {
                    ConvertTextToNumberWpsSafe(targetRange);
                    UnDoPack.Commit("撤销文本转数值的操作");
                    return;
                }

                using (new ExcelAppContext(xlApp))
                {
                    _Excel.Worksheet worksheet = targetRange.Worksheet;
                    RangeReader reader = new RangeReader(worksheet);

                    // Areas are numbered from 1, as in Excel's Range.Areas, so the loop runs
                    // 1..areaCount inclusive. A filtered selection can give several disjoint
                    // areas, and each one is read and written on its own.
                    int areaCount = GetAreaCount(targetRange);
                    for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                    {
                        _Excel.Range area = null;
                        area = GetArea(targetRange, areaIndex);
                        // Formulas are read instead of values so that formula cells can be
                        // recognised by their leading "=" and left alone. For a constant cell the
                        // formula text is the entered text, and that is what gets written back.
                        object[,] formulas = reader.ReadFormulas(area);
                        (int rowCount, int colCount) = GetAreaDimensions(area);

                        // The area's top-left sheet coordinates are cached so array index (r, c)
                        // maps to sheet cell (areaRow + r, areaCol + c). Example: area at C5, r =
                        // 1, c = 2 is cell E6.
                        int areaRow = area.Row;
                        int areaCol = area.Column;

                        // The area is set to General before the write, because a cell still in
                        // Text format would keep a written "123" as text. A failure here is only
                        // logged, so the write-back is still attempted.
                        try
                        {
                            if (MiravikInfo.IsWps())
                            {
                                SetNumberFormatWpsSafe(worksheet, rowCount, colCount, areaRow, areaCol, "General", false, "文本转数值");
                            }
                            else
                            {
                                area.NumberFormat = "General";
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Info($"文本转数值批量设置格式失败，继续尝试写回数值: {ex.Message}");
                        }

                        // editableFlags selects the cells that receive a write. Cells left false
                        // keep whatever is already on the sheet.
                        bool[,] editableFlags = new bool[rowCount, colCount];
                        bool hasEditable = false;

                        for (int r = 0; r < rowCount; r++)
                        {
                            for (int c = 0; c < colCount; c++)
                            {
                                object formulaVal = formulas[r, c];
                                // Null entries are blank cells. They stay unmarked, so they are
                                // not written and remain blank.
                                if (formulaVal != null)
                                {
                                    string valStr = Convert.ToString(formulaVal);
                                    // Formula cells are skipped so the write-back cannot replace a
                                    // formula with its own text. Example: "=A1*2" starts with "="
                                    // and is left untouched.
                                    if (!string.IsNullOrEmpty(valStr) && valStr.StartsWith("="))
                                    {
                                        continue;
                                    }

                                    // Text that FormatterHelper reports as a date or date-time is
                                    // not marked and keeps its content. Every other non-empty
                                    // constant is marked, whether or not it looks numeric.
                                    if (!(FormatterHelper.IsDateTime(valStr) || FormatterHelper.IsDateTimeText(valStr)))
                                    {
                                        editableFlags[r, c] = true;
                                        hasEditable = true;
                                    }
                                }
                            }
                        }

                        // The write is skipped when nothing was marked, for example an area
                        // holding only formulas, dates and blanks.
                        if (hasEditable)
                        {
                            // Only marked cells are written, each taking the text at the same
                            // index of the formulas array. The write goes through Value2 into
                            // cells that are now General, and this re-entry is what turns text
                            // such as "123" into the number 123.
                            WriteMaskedValueRects(worksheet, area, editableFlags, formulas, areaRow, areaCol, isValue2: true, moduleName: "文本转数值");
                        }
                    }
                }

                // The commit follows the loop over all areas, so the whole command is undone as
                // one step.
                UnDoPack.Commit("撤销文本转数值的操作");
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "TextToNumber",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "文本转数值"
                };
                ExceptionHandler.LogException(error);
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        /// <summary>
        /// 数值转文本
        /// </summary>
        public static void NumberToText()
        {
            _Excel.Application xlApp = ExcelHandler.Instance.xlApp;
            _Excel.Range targetRange = null;
            try
            {
                // This cap is 100000 cells, twice the cap of TextToNumber. A null result here is
                // reported to the user as an empty sheet.
                targetRange = GetCurrentUsedVisibleRange(xlApp, maxCells: 100000L);
                if (targetRange == null)
                {
                    MessageBox.Show("当前表格为空");
                    return;
                }
                if (IsRangeTooLarge(targetRange, maxCells: 100000L))
                {
                    MessageBox.Show(
                        "目标区域过大，已跳过数值转文本",
                        "提示",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
                // The snapshot precedes every change so the commit at the end can restore the
                // original values and formats.
                SnapshotTargetRange(targetRange, needRestoreConditionalFormatting: false);

                // WPS takes the ConvertNumberToTextWpsSafe path instead of the loop and still
                // commits its own undo step.
                if (MiravikInfo.IsWps())
                {
                    ConvertNumberToTextWpsSafe(targetRange);
                    UnDoPack.Commit("撤销数值转文本的操作");
                    return;
                }

                using (new ExcelAppContext(xlApp))
                {
                    _Excel.Worksheet worksheet = targetRange.Worksheet;
                    RangeReader reader = new RangeReader(worksheet);

                    int areaCount = GetAreaCount(targetRange);
                    for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                    {
                        _Excel.Range area = null;
                        area = GetArea(targetRange, areaIndex);
                        // The whole area is rebuilt from what is read here and written back as one
                        // block. Every cell, a formula cell included, therefore ends up holding
                        // the string form of the value read.
                        object[,] values = reader.ReadValues(area);
                        (int rowCount, int colCount) = GetAreaDimensions(area);

                        object[,] strValues = new object[rowCount, colCount];
                        for (int r = 0; r < rowCount; r++)
                        {
                            for (int c = 0; c < colCount; c++)
                            {
                                object val = values[r, c];
                                // Null stays null so blanks remain blank. Other values go through
                                // Convert.ToString with the current culture, so 1234.5 becomes
                                // "1234.5" or "1234,5" depending on the thread's culture.
                                strValues[r, c] = val == null ? null : Convert.ToString(val);
                            }
                        }

                        // The text format "@" must be set before the write. Writing first would
                        // let the application parse "123" straight back into a number.
                        if (MiravikInfo.IsWps())
                        {
                            SetNumberFormatWpsSafe(worksheet, rowCount, colCount, area.Row, area.Column, "@", true, "数值转文本");
                        }
                        else
                        {
                            area.NumberFormatLocal = "@";
                        }

                        if (MiravikInfo.IsWps())
                        {
                            WriteValuesWpsSafe(worksheet, strValues, area.Row, area.Column, false, "数值转文本");
                        }
                        else
                        {
                            // A 2-D array assigned to Value2 fills the whole area in one call.
                            // strValues has the area's row and column counts, so each element
                            // lands on its own cell.
                            area.Value2 = strValues;
                        }
                    }
                }

                UnDoPack.Commit("撤销数值转文本的操作");
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "NumberToText",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "数值转文本"
                };
                ExceptionHandler.LogException(error);
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        /// <summary>
        /// 显示为万元
        /// </summary>
        public static void FormatAsWan()
        {
            _Excel.Application xlApp = ExcelHandler.Instance.xlApp;
            _Excel.Range targetRange = null;
            _Excel.Worksheet worksheet = null;
            try
            {
                targetRange = GetCurrentUsedVisibleRange(xlApp, maxCells: 50000L);
                if (targetRange == null)
                {
                    return;
                }
                // The cap and the skip message match the other 50000-cell commands. Nothing has
                // been changed at this point.
                if (IsRangeTooLarge(targetRange, maxCells: 50000L))
                {
                    MessageBox.Show(
                        "目标区域过大，已跳过显示为万元",
                        "提示",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
                // Only formats change here; the lite snapshot keeps values and formats.
                SnapshotTargetRange(targetRange, needRestoreConditionalFormatting: false, lite: true);

                using (new ExcelAppContext(xlApp))
                {
                    worksheet = targetRange.Worksheet;
                    // Without a worksheet there is nothing to format, and the method returns
                    // before any area is touched.
                    if (worksheet == null) return;
                    RangeWriter writer = new RangeWriter(worksheet);

                    int areaCount = GetAreaCount(targetRange);
                    for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                    {
                        _Excel.Range area = null;
                        area = GetArea(targetRange, areaIndex);
                        (int rowCount, int colCount) = GetAreaDimensions(area);

                        // An area with no rows or columns has nothing to mark and is skipped.
                        if (rowCount == 0 || colCount == 0) continue;

                        int areaRow = area.Row;
                        int areaCol = area.Column;

                        // Flags select the cells that receive the format. Within a merged block
                        // only its top-left cell is marked.
                        bool[,] editableFlags = new bool[rowCount, colCount];
                        // The helper returns a nullable bool. Only an explicit false marks every
                        // cell at once. True and null both fall through to the slower per-cell
                        // merge check.
                        bool? usesUniformMergeCells = TryReadUniformMergeCells(area);

                        if (usesUniformMergeCells == false)
                        {
                            for (int r = 0; r < rowCount; r++)
                            {
                                for (int c = 0; c < colCount; c++)
                                {
                                    editableFlags[r, c] = true;
                                }
                            }
                        }
                        else
                        {
                            // A cell is marked only when its merge area, or the cell itself if it
                            // is not merged, starts at that same row and column. Example: with
                            // A1:B2 merged, A1 is marked while A2, B1 and B2 are not.
                            for (int r = 0; r < rowCount; r++)
                            {
                                for (int c = 0; c < colCount; c++)
                                {
                                    _Excel.Range cell = null;
                                    try
                                    {
                                        cell = ExcelUtil.MergeAreaOrSelf(GetRFunctionWorksheetCell(worksheet, areaRow + r, areaCol + c));
                                        editableFlags[r, c] = cell.Row == areaRow + r && cell.Column == areaCol + c;
                                    }
                                    catch (Exception ex)
                                    {
                                        // 合并区域判断失败时跳过该单元格，保持旧版异常处理并继续批量操作。
                                        LogHelper.Info($"FormatAsWan 单元格可编辑性检查失败，已跳过: {ex.Message}");
                                        editableFlags[r, c] = false;
                                    }
                                }
                            }
                        }

                        // The writer applies the lambda to the cells picked by the mask. The
                        // lambda's own try/catch keeps one failing cell from stopping the rest of
                        // the area.
                        writer.ApplyFormatByMask(area, editableFlags, f =>
                        {
                            try
                            {
                                // The trailing comma scales the shown value by 1000, and "!."
                                // inserts a literal point, so the stored value is unchanged but
                                // displayed in units of ten thousand. Example: 123456 is scaled to
                                // 123, shown as "12.3" followed by 万.
                                f.NumberFormatLocal = "0!.0,\"万\"";
                                // Locked and FormulaHidden only take effect once the worksheet is
                                // protected. Until then they are stored but not enforced.
                                f.Locked = true;
                                f.FormulaHidden = true;
                            }
                            catch (Exception ex)
                            {
                                // 单元格格式或保护设置失败时跳过该单元格，保持旧版异常处理并继续批量操作。
                                LogHelper.Info($"FormatAsWan 单元格格式设置失败，已跳过: {ex.Message}");
                            }
                        }, false);
                    }
                }

                // A single undo step covers every area. The lite snapshot is enough because no
                // values were written.
                UnDoPack.Commit("撤销显示为万元的操作");
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "FormatAsWan",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "显示为万元"
                };
                ExceptionHandler.LogException(error);
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        /// <summary>
        /// 显示为千分位
        /// </summary>
        public static void FormatThousandSeparator()
        {
            _Excel.Range initialSelection = null;
            _Excel.Range selection = null;
            try
            {
                _Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                // A selection that is not a Range, such as a chart or shape, gives null and the
                // command ends.
                initialSelection = xlApp.Selection as _Excel.Range;
                if (initialSelection == null)
                {
                    return;
                }
                // This command and HideFormulaContent allow up to 200000 cells, the largest cap in
                // this class.
                selection = ExcelCommon.UsedVisibleRange(initialSelection, 200000L);
                if (selection == null)
                {
                    return;
                }
                if (IsRangeTooLarge(selection, maxCells: 200000L))
                {
                    InfoBox.ShowWarning("目标区域过大，已跳过显示为千分位");
                    return;
                }
                using (new ExcelAppContext(xlApp))
                {
                    // Here the snapshot, the format change and the commit all run inside the
                    // ExcelAppContext scope.
                    SnapshotTargetRange(selection, needRestoreConditionalFormatting: false);
                    ExcelCommon.SetThousandSeparatorFormat(selection);
                    UnDoPack.Commit("撤销 显示为千分位 操作");
                }
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "FormatThousandSeparator",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "显示为千分位"
                };
                ExceptionHandler.LogException(error);
            }
            finally
            {
                if (selection != null) ReleaseComObject(selection);
            }
        }

        /// <summary>
        /// 隐藏单元格内容
        /// </summary>
        public static void HideFormulaContent()
        {
            _Excel.Range initialSelection = null;
            _Excel.Range selection = null;
            try
            {
                _Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                initialSelection = xlApp.Selection as _Excel.Range;
                if (initialSelection == null)
                {
                    return;
                }
                selection = ExcelCommon.UsedVisibleRange(initialSelection, 200000L);
                if (selection == null)
                {
                    return;
                }
                if (IsRangeTooLarge(selection, maxCells: 200000L))
                {
                    InfoBox.ShowWarning("目标区域过大，已跳过隐藏单元格内容");
                    return;
                }
                using (new ExcelAppContext(xlApp))
                {
                    // Hiding changes only format and protection flags; the lite snapshot keeps
                    // values and formats.
                    SnapshotTargetRange(selection, needRestoreConditionalFormatting: false, lite: true);
                    // ";;;" leaves the positive, negative, zero and text sections empty, so every
                    // value displays as blank while the stored content stays in the cell.
                    selection.NumberFormatLocal = ";;;";
                    // With Locked and FormulaHidden set, a protected sheet also hides the cell's
                    // content in the formula bar. The lite snapshot above keeps the previous
                    // format for undo.
                    selection.Locked = true;
                    selection.FormulaHidden = true;
                    UnDoPack.Commit("撤销 隐藏单元格内容 操作");
                }
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "HideFormulaContent",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "隐藏单元格内容"
                };
                ExceptionHandler.LogException(error);
            }
            finally
            {
                if (selection != null) ReleaseComObject(selection);
            }
        }

        /// <summary>
        /// m2、m3上标设置
        /// </summary>
        public static void FormatM2M3Superscript()
        {
            string undoToken = null;
            _Excel.Range usedVisibleSelection = null;
            _Excel.Worksheet worksheet = null;
            try
            {
                // The null-conditional access lets the command end quietly when the handler or its
                // application is not available.
                _Excel.Application xlApp = ExcelHandler.Instance?.xlApp;
                if (xlApp == null)
                {
                    return;
                }
                usedVisibleSelection = ExcelCommon.UsedVisibleRange(xlApp.Selection as _Excel.Range, 50000L);
                if (usedVisibleSelection == null)
                {
                    return;
                }
                if (IsRangeTooLarge(usedVisibleSelection, maxCells: 50000L))
                {
                    InfoBox.ShowWarning("目标区域过大，已跳过字符上标");
                    return;
                }
                // A single rectangular area is required because the reader, the mask and the
                // row/column offsets below all assume one block that starts at snapshotRange.Row
                // and snapshotRange.Column.
                if (!HasSingleArea(usedVisibleSelection))
                {
                    InfoBox.ShowWarning("字符上标暂不支持筛选后的不连续选区，请选择连续区域后再执行");
                    return;
                }
                using (new ExcelAppContext(xlApp))
                {
                    string sheetName;
                    // Both the worksheet and its name are needed, since the undo snapshot below is
                    // keyed by the sheet name.
                    worksheet = GetWorksheetForTextLineOperation(xlApp, usedVisibleSelection, out sheetName);
                    if (worksheet == null || string.IsNullOrWhiteSpace(sheetName))
                    {
                        return;
                    }
                    _Excel.Worksheet snapshotWorksheet = worksheet;
                    _Excel.Range snapshotRange = usedVisibleSelection;
                    // A token-based undo session is opened instead of SnapshotTargetRange, and the
                    // token is also stored in UnDoManager.token. From here on, success commits it
                    // at the end and any exception commits it in the catch.
                    undoToken = UnDoManager.Begin("IxmeZo");
                    UnDoManager.token = undoToken;
                    // The snapshot is typed UpdateValuesAndFormulas because cells may be rewritten
                    // as text below, not only reformatted.
                    UnDoManager.SnapshotRange(
                        undoToken,
                        sheetName,
                        snapshotRange,
                        UnDoOperationType.UpdateValuesAndFormulas,
                        null,
                        false,
                        true,
                        true,
                        true,
                        true,
                        true,
                        false,
                        false,
                        false,
                        true,
                        true,
                        false,
                        false,
                        false);

                    RangeReader reader = new RangeReader(snapshotWorksheet);

                    object[,] sheetRange = reader.ReadValues(snapshotRange);
                    // The non-strict mask marks the cells that may be changed. Unmarked cells are
                    // skipped before any per-cell COM call.
                    bool[,] editableFlags = EditabilityMask.Build(snapshotRange, strictMode: false);
                    int startRow = snapshotRange.Row;
                    int startColumn = snapshotRange.Column;
                    // The dimensions come from the array that was read, so the indices stay in
                    // step with both the values and the mask.
                    int rowCount = sheetRange.GetLength(0);
                    int colCount = sheetRange.GetLength(1);
                    // Collects cells that get a background colour after the main loop. A cell with
                    // both "m2" and "m3" after its first character is added twice.
                    List<(int Row, int Col)> editableCells = new List<(int Row, int Col)>();

                    for (int i = 0; i < rowCount; i++)
                    {
                        for (int j = 0; j < colCount; j++)
                        {
                            if (!editableFlags[i, j])
                            {
                                continue;
                            }
                            object cellValue = sheetRange[i, j];
                            if (cellValue == null) continue;

                            int currentRow = startRow + i;
                            int currentCol = startColumn + j;

                            _Excel.Range cell = null;
                            try
                            {
                                cell = GetRFunctionWorksheetCell(snapshotWorksheet, currentRow, currentCol);

                                // 获取单元格的显示文本
                                string displayText = null;
                                try
                                {
                                    // The displayed text is preferred over the stored value so
                                    // that characters added by a number format are included. When
                                    // Text is not a string, the raw Value2 is converted instead.
                                    displayText = cell.Text as string ?? Convert.ToString(cell.Value2);
                                }
                                catch (Exception textEx)
                                {
                                    // 读取单元格显示文本失败时回退到 Value2，保持旧版异常处理并继续批量操作。
                                    LogHelper.Info($"FormatM2M3Superscript 读取单元格显示文本失败，使用 Value2: {textEx.Message}");
                                    displayText = Convert.ToString(cellValue);
                                }

                                if (string.IsNullOrEmpty(displayText)) continue;

                                bool containsM = false;
                                bool containsM2 = false;
                                bool containsM3 = false;

                                int m2Index = -1;
                                int m3Index = -1;

                                // Only the first occurrence of each pattern is found, and the
                                // match is case-sensitive, so "M2" is ignored. Example: in "10m2
                                // or 5m2" only the first "2" is superscripted.
                                m2Index = displayText.IndexOf("m2");
                                if (m2Index != -1)
                                {
                                    containsM2 = true;
                                    containsM = true;
                                }

                                m3Index = displayText.IndexOf("m3");
                                if (m3Index != -1)
                                {
                                    containsM3 = true;
                                    containsM = true;
                                }

                                if (!containsM)
                                {
                                    continue;
                                }

                                // A cell not already in text format is switched to "@" and given
                                // its displayed text, so it holds a literal string whose
                                // characters can be formatted one by one. This replaces any
                                // formula or number in that cell. A text cell is rewritten only
                                // when its stored text differs from the display.
                                object currentFormulaObj = cell.NumberFormat;
                                if (!string.Equals(Convert.ToString(currentFormulaObj), "@", StringComparison.Ordinal))
                                {
                                    cell.NumberFormat = "@";
                                    cell.Value2 = displayText;
                                }
                                else
                                {
                                    string currentCellText = Convert.ToString(cell.Value2);
                                    if (currentCellText != displayText)
                                    {
                                        cell.Value2 = displayText;
                                    }
                                }

                                // The character count is read after the rewrite, so it matches the
                                // text whose characters are formatted below.
                                int charCount = 0;
                                try
                                {
                                    charCount = cell.Characters.Count;
                                }
                                catch (Exception charCountEx)
                                {
                                    // 获取字符数量失败时说明该单元格无法操作，跳过当前单元格。
                                    LogHelper.Info($"FormatM2M3Superscript 获取字符数量失败，已跳过: {charCountEx.Message}");
                                    continue;
                                }

                                if (containsM2 && m2Index >= 0)
                                {
                                    // Characters uses 1-based positions, so the 0-based index of
                                    // "m" plus 2 points at the digit. Example: "10m2" gives
                                    // m2Index 2, so charPos is 4, the fourth character "2".
                                    int charPos = m2Index + 2; // "m2" 中 "2" 的位置
                                    // The upper bound keeps the requested position inside the
                                    // cell's text. A digit beyond charCount is not touched.
                                    if (charPos > 0 && charPos <= charCount)
                                    {
                                        _Excel.Characters chars = null;
                                        try
                                        {
                                            chars = cell.Characters[charPos, 1];
                                            chars.Font.Superscript = true;
                                        }
                                        catch (Exception superscriptEx)
                                        {
                                            // 上标设置失败时继续后续字符和背景色处理，保持旧版容错策略。
                                            LogHelper.Info($"FormatM2M3Superscript 设置 m2 上标失败，继续处理: {superscriptEx.Message}");
                                        }
                                        finally
                                        {
                                            if (chars != null)
                                            {
                                                ReleaseComObject(chars);
                                            }
                                        }
                                    }

                                    // "m2" 前有字符时记录该单元格，稍后设置背景色
                                    if (m2Index > 0)
                                    {
                                        editableCells.Add((currentRow, currentCol));
                                    }
                                }

                                if (containsM3 && m3Index >= 0)
                                {
                                    // The same 1-based offset as for m2 applies. Example: "5m3"
                                    // gives m3Index 1, so charPos is 3.
                                    int charPos = m3Index + 2; // "m3" 中 "3" 的位置
                                    if (charPos > 0 && charPos <= charCount)
                                    {
                                        _Excel.Characters chars = null;
                                        try
                                        {
                                            chars = cell.Characters[charPos, 1];
                                            chars.Font.Superscript = true;
                                        }
                                        catch (Exception superscriptEx)
                                        {
                                            // 上标设置失败时继续后续字符和背景色处理，保持旧版容错策略。
                                            LogHelper.Info($"FormatM2M3Superscript 设置 m3 上标失败，继续处理: {superscriptEx.Message}");
                                        }
                                        finally
                                        {
                                            if (chars != null)
                                            {
                                                ReleaseComObject(chars);
                                            }
                                        }
                                    }

                                    // "m3" 前有字符时记录该单元格，稍后设置背景色
                                    if (m3Index > 0)
                                    {
                                        editableCells.Add((currentRow, currentCol));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Info($"处理单元格 ({currentRow}, {currentCol}) 时出错: {ex.Message}");
                            }
                        }
                    }

                    // Colouring runs only after every cell has been processed. Each recorded cell
                    // is fetched again by sheet row and column.
                    if (editableCells.Count > 0)
                    {
                        foreach (var (row, col) in editableCells)
                        {
                            try
                            {
                                _Excel.Range interiorCell = GetRFunctionWorksheetCell(snapshotWorksheet, row, col);
                                // ColorIndex picks an entry of the workbook's colour palette
                                // rather than an RGB value.
                                interiorCell.Interior.ColorIndex = 8;
                            }
                            catch (Exception colorEx)
                            {
                                // 背景色设置失败时继续后续单元格处理，保持旧版容错策略。
                                LogHelper.Info($"FormatM2M3Superscript 设置提示背景色失败，已跳过: {colorEx.Message}");
                            }
                        }
                    }
                }

                // The whole run, including the text rewrites and colouring, is committed as one
                // undo step.
                UnDoManager.Commit(undoToken, "撤销 字符上标 操作");
            }
            catch (Exception ex)
            {
                // After a failure past Begin, the changes made so far are still committed so they
                // can be undone. A failure before Begin leaves the token null, and nothing is
                // committed.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的字符上标 操作");
                }
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "FormatM2M3Superscript",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "m2、m3上标设置"
                };
                ExceptionHandler.LogException(error);
            }
        }

        #region 粘贴相关

        /// <summary>
        /// Fetches the paste control from CopyPasteManager and hands a lambda returning it to
        /// WindowTask.TriggerAdvancedQuery. When the manager returns null, nothing is shown.
        /// </summary>
        public static void CopyPasteValues()
        {
            try
            {
                UserControl userControl = CopyPasteManager.GetCopyPasteManager();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("加强粘贴表格", () => userControl);
                }
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "CopyPasteValues",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "加强粘贴表格"
                };
                ExceptionHandler.LogException(error);
            }
        }

        #endregion

        #region 选区求和相关
        /// <summary>
        /// Builds a formula "=a+b+..." from the numeric constants in the visible selection and puts
        /// it on the clipboard instead of writing to the sheet.
        /// </summary>
        public static void SelectionSum()
        {
            // The clipboard is cleared first, so every early exit leaves it empty rather than
            // holding older content.
            Clipboard.Clear();
            _Excel.Range selection = null;
            _Excel.Range targetRange = null;
            _Excel.Worksheet worksheet = null;
            try
            {
                selection = ExcelHandler.Instance.xlApp.Selection as _Excel.Range;
                if (selection == null)
                {
                    MessageBox.Show("所选区域无数据，请重新选择", MiravikInfo.ProductName);
                    return;
                }
                targetRange = ExcelCommon.UsedVisibleRange(selection, 100000L);
                // A count of one or less is treated as no data, so a single cell is refused as
                // well as an empty result.
                if (targetRange == null || GetRFunctionRangeCellCount(targetRange, "选区求和可见区域", 0L) <= 1)
                {
                    MessageBox.Show("所选区域无数据，请重新选择", MiravikInfo.ProductName);
                    return;
                }
                if (IsRangeTooLarge(targetRange, maxCells: 100000L))
                {
                    MessageBox.Show("选区过大，已跳过选区求和。", MiravikInfo.ProductName);
                    return;
                }

                // Only reading happens here, so no snapshot or undo step is taken. The sheet is
                // left unchanged.
                worksheet = targetRange.Worksheet;
                if (worksheet == null)
                {
                    return;
                }
                RangeReader reader = new RangeReader(worksheet);

                var sb = new StringBuilder();
                sb.Append("=");
                bool isFirstNum = true;

                int areaCount = GetAreaCount(targetRange);
                for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                {
                    _Excel.Range area = null;
                    area = GetArea(targetRange, areaIndex);
                    object[,] values = reader.ReadValues(area);
                    // The loop bounds come from the array read, so each area's shape is taken as
                    // returned by the reader.
                    int rowCount = values.GetLength(0);
                    int colCount = values.GetLength(1);

                    for (int r = 0; r < rowCount; r++)
                    {
                        for (int c = 0; c < colCount; c++)
                        {
                            object val = values[r, c];
                            // Only values that FormatterHelper.IsNumeric accepts are added. Text,
                            // blanks and anything else are skipped.
                            if (val != null && FormatterHelper.IsNumeric(val))
                            {
                                // The invariant culture keeps a point as the decimal separator.
                                // Example: 1234.5 is written as "1234.5" even where the current
                                // culture uses a comma.
                                string numStr = Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture);

                                // The length is checked before appending. The first number adds
                                // only its own length, and each later one adds one more for "+".
                                // Example: with sb at "=12" (3 characters), adding "7.5" needs 3 +
                                // 1 + 3 = 7 within MAX_SELECTION_SUM_FORMULA_LENGTH. On overflow
                                // the whole command stops and the clipboard stays cleared.
                                int appendLength = (isFirstNum ? 0 : 1) + numStr.Length;
                                if (sb.Length + appendLength > MAX_SELECTION_SUM_FORMULA_LENGTH)
                                {
                                    MessageBox.Show("选区数值过多，生成的公式过长，已跳过选区求和。", MiravikInfo.ProductName);
                                    return;
                                }

                                if (!isFirstNum)
                                {
                                    sb.Append("+");
                                }
                                sb.Append(numStr);
                                isFirstNum = false;
                            }
                        }
                    }
                }

                string formula = sb.ToString();
                // A length of 1 means only "=" was written, so no numeric cell was found.
                if (formula.Length <= 1)
                {
                    MessageBox.Show("所选区域无数值，请重新选择", MiravikInfo.ProductName);
                    return;
                }

                // The formula is only placed on the clipboard. The user pastes it wherever it is
                // wanted.
                Clipboard.SetText(formula);
                MessageBox.Show("已将求和公式添加到剪贴板中", MiravikInfo.ProductName);
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "SelectionSum",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "选区求和"
                };
                ExceptionHandler.LogException(error);
            }
            finally
            {
                // Only the used visible range is released here. The selection it was derived from
                // is left as is.
                if (targetRange != null) ReleaseComObject(targetRange);
            }
        }
        #endregion
    }
}
