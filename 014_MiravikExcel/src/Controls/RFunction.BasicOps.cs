/*
 * Wraps common Excel edits as methods that report a status string instead of throwing: hyperlinks,
 * legacy comments, duplicate removal, transposed paste, concatenation, find/replace, value and
 * formula writes, panes, and the active worksheet's name, tab color, visibility and protection.
 * Most range-based methods follow the same path: resolve a range with GetTargetRange, reject it
 * with IsRangeTooLarge, snapshot only the cells that will change with SnapshotTargetRange, make
 * the edit, then call UnDoPack.Commit. Window and worksheet methods instead open an UnDoManager
 * token, store it in the shared UnDoManager.token, snapshot the window view, worksheet collection
 * or protection state, and commit that token. On an exception, both paths call
 * CommitIncompleteBasicOperation and return the exception message. Finally blocks release the COM
 * ranges each method obtained, guided by per-method ownership flags.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Model;
using Miravik.Mix.Common;
using Miravik.Excel.RangeEngine;
using ExcelInterop = Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Controls
{
    public static partial class RFunction
    {
        // 基础表格写操作完成 UndoPack 打包后立即提交。
        // 原因：工作簿对齐、工作簿级公式填充等操作会临时切换活动工作簿，
        // 如果在这里继续复用旧 UndoToken，会把写操作留在 pending 状态，
        // 外层 Finally 误判为“未完成操作”后执行 Undo，从而出现“操作被撤销”的现象。
        public static string AddHyperlink(string address, string textToDisplay = null, string rangeAddress = null)
        {
            ExcelInterop.Range range = null;
            ExcelInterop.Range targetRange = null;
            // Set only when GetNonEmptyCellsRange returned an object other than range, so the
            // finally block can release targetRange separately without releasing range a second
            // time.
            bool ownNonEmptyRange = false;

            try
            {
                // Checked before any range is resolved, so a blank address returns without
                // touching Excel or creating a snapshot.
                if (string.IsNullOrWhiteSpace(address))
                {
                    return "超链接地址不能为空";
                }

                // The 50000 passed here matches the IsRangeTooLarge cap below; methods that loop
                // cell by cell use 50000, while single bulk calls elsewhere in the class allow
                // 200000.
                range = GetTargetRange(rangeAddress, 50000);
                if (range == null)
                {
                    return "请先选择一个单元格范围";
                }

                var app = ExcelHandler.Instance.xlApp;
                // Without explicit display text, each cell's own value becomes its label, so the
                // work narrows to non-empty cells. If none are found, the whole selection is used,
                // and those blank cells fall back to showing the address.
                if (string.IsNullOrWhiteSpace(textToDisplay))
                {
                    targetRange = GetNonEmptyCellsRange(app, range);
                    ownNonEmptyRange = targetRange != null && !ReferenceEquals(targetRange, range);
                    if (targetRange == null)
                    {
                        targetRange = range;
                    }
                }
                else
                {
                    targetRange = range;
                }

                // Checked again on targetRange because it can be a different range from the one
                // validated in GetTargetRange.
                if (IsRangeTooLarge(targetRange, 50000))
                {
                    return "目标区域过大，已跳过添加超链接";
                }

                // 超链接写操作只快照当前受控区域，避免重建整个工作簿或遍历超大范围。
                SnapshotTargetRange(targetRange, false, false);
                using (new ExcelAppContext(app))
                {
                    ForEachBoundedCell(targetRange, delegate (ExcelInterop.Range cell)
                    {
                        if (cell == null)
                        {
                            return;
                        }

                        try
                        {
                            // The display text is resolved in this order: textToDisplay, then the
                            // cell's Value2 as text, then the address itself. For example, a blank
                            // cell with no textToDisplay shows the link address.
                            string display = textToDisplay;
                            if (string.IsNullOrWhiteSpace(display))
                            {
                                try
                                {
                                    display = Convert.ToString(cell.Value2) ?? "";
                                }
                                catch (Exception ex) { LogHelper.Error("读取超链接显示文本失败: " + ex.Message, ex); display = ""; }

                                if (string.IsNullOrWhiteSpace(display))
                                {
                                    display = address;
                                }
                            }

                            // A failure on one cell is only logged and the loop moves on, so some
                            // cells can get links while others do not, and the method still
                            // reports success.
                            _ = cell.Hyperlinks.Add(cell, address, Type.Missing, Type.Missing, display);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("添加超链接失败: " + ex.Message, ex);
                        }
                    });
                }
                UnDoPack.Commit("撤销 添加超链接");
                return "执行成功";
            }
            catch (Exception ex)
            {
                // The catch hands the unfinished operation to CommitIncompleteBasicOperation under
                // a label, then logs it and returns ex.Message as the status, so callers receive a
                // string instead of an exception.
                CommitIncompleteBasicOperation("添加超链接");
                LogHelper.Error("AddHyperlink失败", ex);
                return ex.Message;
            }
            finally
            {
                // When targetRange is the same object as range, the flag is false and only the
                // range release below runs.
                if (targetRange != null && ownNonEmptyRange)
                {
                    ReleaseComObject(targetRange);
                }
                if (range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }


        /// <summary>
        /// Removes all hyperlinks in the range with one Hyperlinks.Delete call rather than a
        /// per-cell loop, and uses the larger 200000-cell cap.
        /// </summary>
        public static string RemoveHyperlinks(string rangeAddress = null)
        {
            ExcelInterop.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null)
                {
                    return "请先选择一个单元格范围";
                }

                if (IsRangeTooLarge(range, 200000))
                {
                    return "目标区域过大，已跳过删除超链接";
                }

                SnapshotTargetRange(range, false, false);

                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    try
                    {
                        // A failed Delete is logged but not rethrown, so the snapshot is still
                        // committed and the method reports success.
                        range.Hyperlinks.Delete();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("删除超链接失败: " + ex.Message, ex);
                    }
                }
                UnDoPack.Commit("撤销 删除超链接");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("删除超链接");
                LogHelper.Error("RemoveHyperlinks失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        /// <summary>
        /// Shows or hides only legacy comments. The selection is narrowed to cells that carry one,
        /// so cells without comments are never snapshotted or touched.
        /// </summary>
        public static string SetLegacyCommentsVisible(bool visible = true, string rangeAddress = null)
        {
            ExcelInterop.Range range = null;
            ExcelInterop.Range targetRange = null;
            try
            {
                range = GetTargetRange(rangeAddress, 50000);
                if (range == null)
                {
                    return "请先选择一个单元格范围";
                }

                if (IsRangeTooLarge(range, 50000))
                {
                    return "目标区域过大，已跳过显示传统批注";
                }

                // A null result means the selection holds no legacy comments, and the method
                // returns before any snapshot is taken.
                targetRange = TrySpecialCells(range, ExcelInterop.XlCellType.xlCellTypeComments, null);
                if (targetRange == null)
                {
                    return "选区内没有传统批注";
                }

                // The comment cells are re-checked because the narrowed range is a new object that
                // can be scattered across several areas.
                if (IsRangeTooLarge(targetRange, 50000))
                {
                    return "批注数量过多，已跳过显示状态设置";
                }

                SnapshotTargetRange(targetRange, false, false);

                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    ForEachBoundedCell(targetRange, delegate (ExcelInterop.Range cell)
                    {
                        if (cell == null)
                        {
                            return;
                        }

                        ExcelInterop.Comment comment = null;
                        try
                        {
                            // The null check keeps a cell without a comment from throwing, and any
                            // COM error is logged per cell so the remaining comments are still
                            // processed.
                            comment = cell.Comment;
                            if (comment != null)
                            {
                                comment.Visible = visible;
                            }
                        }
                        catch (Exception ex) { LogHelper.Error("设置传统批注显示状态失败: " + ex.Message, ex); }
                    });
                }

                // The undo label follows the requested state, so undo history reads as either
                // showing or hiding comments.
                UnDoPack.Commit(visible ? "撤销 显示批注" : "撤销 隐藏批注");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置批注显示");
                LogHelper.Error("SetLegacyCommentsVisible失败", ex);
                return ex.Message;
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
                if (range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        /// <summary>
        /// Removes duplicate rows inside the range. columnIndexesCsv lists 1-based column positions
        /// within the range that decide whether two rows match.
        /// </summary>
        public static string RemoveDuplicates(string columnIndexesCsv = null, bool hasHeader = true, string rangeAddress = null)
        {
            ExcelInterop.Range range = null;

            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null)
                {
                    return "请先选择一个单元格范围";
                }

                if (IsRangeTooLarge(range, 200000))
                {
                    return "目标区域过大，已跳过去重";
                }

                object columnArray = Type.Missing;
                if (!string.IsNullOrWhiteSpace(columnIndexesCsv))
                {
                    // Accepts ASCII and full-width commas and semicolons, and spaces, as
                    // separators. For example, "1，3; x 0" splits into "1", "3", "x", "0"; only 1
                    // and 3 are positive integers, so the compared columns are {1, 3}.
                    string[] parts = columnIndexesCsv.Split(new[] { ',', '，', ';', '；', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts != null && parts.Length > 0)
                    {
                        int[] columnIndexes = new int[parts.Length];
                        int validCount = 0;
                        foreach (string part in parts)
                        {
                            int columnIndex;
                            if (int.TryParse(part.Trim(), out columnIndex) && columnIndex > 0)
                            {
                                columnIndexes[validCount++] = columnIndex;
                            }
                        }

                        // If no entry parses as a positive integer, columnArray stays Type.Missing
                        // and the text list is ignored entirely.
                        if (validCount > 0)
                        {
                            // The array was sized for every part, so it is cut to the valid count
                            // to avoid passing trailing zeros to Excel as column indexes.
                            if (validCount != columnIndexes.Length)
                            {
                                int[] trimmed = new int[validCount];
                                Array.Copy(columnIndexes, trimmed, validCount);
                                columnIndexes = trimmed;
                            }
                            columnArray = columnIndexes;
                        }
                    }
                }

                SnapshotTargetRange(range, false, false);
                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    // hasHeader maps only to xlYes or xlNo, so Excel is never asked to guess
                    // whether the first row is a header.
                    range.RemoveDuplicates(columnArray, hasHeader ? ExcelInterop.XlYesNoGuess.xlYes : ExcelInterop.XlYesNoGuess.xlNo);
                }
                UnDoPack.Commit("撤销 删除重复项");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("删除重复项");
                LogHelper.Error("RemoveDuplicates失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        /// <summary>
        /// Copies the source and pastes it transposed at one destination cell. The pasted block has
        /// as many rows as the source has columns and as many columns as the source has rows.
        /// </summary>
        public static string PasteTranspose(string sourceRangeAddress = null, string destinationTopLeftAddress = null)
        {
            ExcelInterop.Range sourceRange = null;
            ExcelInterop.Range destinationTopLeft = null;
            ExcelInterop.Range rangeToSnapshot = null;
            ExcelInterop.Worksheet targetSheet = null;
            ExcelInterop.Range sheetRows = null;
            ExcelInterop.Range sheetColumns = null;
            ExcelInterop.Range sourceRows = null;
            bool ownDestinationTopLeft = false;

            try
            {
                var app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                sourceRange = GetTargetRange(sourceRangeAddress);
                if (sourceRange == null)
                {
                    return "请先选择一个单元格范围";
                }
                if (IsRangeTooLarge(sourceRange, 200000))
                {
                    return "源区域过大，已跳过转置粘贴";
                }

                // Without an address, the active cell is the anchor. ownDestinationTopLeft then
                // becomes true, and the finally block leaves that object unreleased.
                if (string.IsNullOrWhiteSpace(destinationTopLeftAddress))
                {
                    destinationTopLeft = app.ActiveCell as ExcelInterop.Range;
                    ownDestinationTopLeft = true;
                }
                else
                {
                    destinationTopLeft = ResolveTargetRange(app, destinationTopLeftAddress, false);
                    if (!IsSingleCellOutputRange(destinationTopLeft))
                    {
                        return "目标位置必须是单个单元格";
                    }
                }
                // This second check also covers the active-cell path, including a null ActiveCell
                // or a selection that is not a single cell.
                if (!IsSingleCellOutputRange(destinationTopLeft))
                {
                    return "未找到有效的目标单元格";
                }

                targetSheet = destinationTopLeft.Worksheet as ExcelInterop.Worksheet;
                if (targetSheet == null)
                {
                    return "未找到目标工作表";
                }

                sheetRows = targetSheet.Rows;
                sheetColumns = targetSheet.Columns;
                sourceRows = sourceRange.Rows;
                int sourceColumnCount = GetBasicOpsRangeDimensionCount(sourceRange.Columns, "源区域列");
                int sourceRowCount = GetBasicOpsRangeDimensionCount(sourceRows, "源区域行");
                if (sourceColumnCount <= 0 || sourceRowCount <= 0)
                {
                    return "源区域无效，已跳过转置粘贴";
                }

                long sheetRowCount = GetBasicOpsWorksheetDimensionCount(sheetRows, "行");
                long sheetColumnCount = GetBasicOpsWorksheetDimensionCount(sheetColumns, "列");
                // The sums are done in long before comparing them with the sheet size. For
                // example, a source of B2:D3 (3 columns, 2 rows) pasted at F10 gives bottom = 10 +
                // 3 - 1 = 12 and right = 6 + 2 - 1 = 7, so the output block is F10:G12.
                long destinationBottom = (long)destinationTopLeft.Row + sourceColumnCount - 1L;
                long destinationRight = (long)destinationTopLeft.Column + sourceRowCount - 1L;
                if (destinationBottom > sheetRowCount || destinationRight > sheetColumnCount)
                {
                    return "目标区域超出工作表范围，请选择更靠左上方的目标单元格";
                }

                // The snapshot covers exactly the block the transposed paste will fill, from the
                // anchor to the computed bottom-right corner.
                rangeToSnapshot = CreateBasicOpsWorksheetRange(targetSheet, destinationTopLeft.Row, destinationTopLeft.Column, (int)destinationBottom, (int)destinationRight);
                if (IsRangeTooLarge(rangeToSnapshot, 200000))
                {
                    return "目标区域过大，已跳过转置粘贴";
                }

                // 转置目标区域会动态扩展；执行前只保存将要变化的目标区域，
                // 避免导出整个工作簿来恢复潜在变化。
                SnapshotTargetRange(rangeToSnapshot, false, false);

                using (new ExcelAppContext(app))
                {
                    // The copy goes through the clipboard. In PasteSpecial, the third argument
                    // false leaves SkipBlanks off and the fourth argument true turns on Transpose.
                    // Setting CutCopyMode to 0 afterwards ends Excel's copy mode.
                    sourceRange.Copy(Type.Missing);
                    destinationTopLeft.PasteSpecial(
                        ExcelInterop.XlPasteType.xlPasteAll,
                        ExcelInterop.XlPasteSpecialOperation.xlPasteSpecialOperationNone,
                        false,
                        true);
                    app.CutCopyMode = 0;
                }
                UnDoPack.Commit("撤销 转置粘贴");

                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("转置粘贴");
                LogHelper.Error("PasteTranspose失败", ex);
                return ex.Message;
            }
            finally
            {
                // The sheet, rows and columns objects fetched above are not released here; only
                // the three ranges are.
                if (rangeToSnapshot != null)
                {
                    ReleaseComObject(rangeToSnapshot);
                }
                // The active-cell anchor is skipped here (flag true), while an anchor resolved
                // from an address is released.
                if (destinationTopLeft != null && !ownDestinationTopLeft)
                {
                    ReleaseComObject(destinationTopLeft);
                }
                if (sourceRange != null)
                {
                    ReleaseComObject(sourceRange);
                }
            }
        }

        /// <summary>
        /// Joins the text of cells in a range into one string and writes it to a single cell. By
        /// default, the target is the range's top-left cell.
        /// </summary>
        public static string ConcatenateCells(string delimiter = "", string targetCellAddress = null, bool skipEmpty = true, string rangeAddress = null)
        {
            ExcelInterop.Range sourceRange = null;
            ExcelInterop.Range destinationRange = null;
            ExcelInterop.Range cellsToRead = null;
            bool ownDestinationRange = false;
            bool ownCellsToRead = false;

            try
            {
                var app = ExcelHandler.Instance.xlApp;
                sourceRange = GetTargetRange(rangeAddress, 50000);
                if (sourceRange == null)
                {
                    return "请先选择一个单元格范围";
                }
                if (IsRangeTooLarge(sourceRange, 50000))
                {
                    return "目标区域过大，已跳过合并内容";
                }

                if (string.IsNullOrWhiteSpace(targetCellAddress))
                {
                    // When the top-left cell is taken from sourceRange, ownDestinationRange is
                    // set, and the finally block releases destinationRange only when this flag is
                    // false.
                    destinationRange = sourceRange.Cells[1, 1] as ExcelInterop.Range;
                    ownDestinationRange = destinationRange != null;
                }
                else
                {
                    destinationRange = ResolveTargetRange(app, targetCellAddress, false);
                    if (!IsSingleCellOutputRange(destinationRange))
                    {
                        return "目标位置必须是单个单元格";
                    }
                }
                if (!IsSingleCellOutputRange(destinationRange))
                {
                    return "未找到有效的目标单元格";
                }

                if (delimiter == null)
                {
                    delimiter = "";
                }
                StringBuilder sb = new StringBuilder();
                // When skipEmpty is on, only non-empty cells are read. If GetNonEmptyCellsRange
                // returns null, no cell is read and an empty string is written to the destination.
                if (skipEmpty)
                {
                    cellsToRead = GetNonEmptyCellsRange(app, sourceRange);
                    ownCellsToRead = cellsToRead != null && !ReferenceEquals(cellsToRead, sourceRange);
                }
                else
                {
                    cellsToRead = sourceRange;
                }

                if (cellsToRead != null)
                {
                    // The narrowed range can be split into many areas, so its size is checked
                    // again before the per-cell loop.
                    if (IsRangeTooLarge(cellsToRead, 50000))
                    {
                        return "目标区域过大，已跳过合并内容";
                    }
                    ForEachBoundedCell(cellsToRead, delegate (ExcelInterop.Range cell)
                    {
                        if (cell == null)
                        {
                            return;
                        }

                        string text;
                        try
                        {
                            text = Convert.ToString(cell.Value2);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("合并单元格内容读取单元格值失败，已按空值处理: " + ex.Message, ex);
                            text = null;
                        }

                        // The delimiter is added only once sb already holds text. With delimiter
                        // "-", the cells "a", "", "b" give "a-b" when skipEmpty is true and "a--b"
                        // when it is false. Leading empty cells add no delimiter in either case.
                        if (skipEmpty && string.IsNullOrEmpty(text))
                        {
                            return;
                        }

                        if (sb.Length > 0)
                        {
                            sb.Append(delimiter);
                        }
                        sb.Append(text ?? "");
                    });
                }

                // All reads finish before this write, so a destination inside the source, such as
                // the default top-left cell, is read with its old value before it is overwritten.
                SnapshotTargetRange(destinationRange, false, true);
                destinationRange.Value2 = sb.ToString();
                UnDoPack.Commit("撤销 合并单元格内容");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("合并单元格内容");
                LogHelper.Error("ConcatenateCells失败", ex);
                return ex.Message;
            }
            finally
            {
                if (cellsToRead != null && ownCellsToRead)
                {
                    ReleaseComObject(cellsToRead);
                }
                if (destinationRange != null && !ownDestinationRange)
                {
                    ReleaseComObject(destinationRange);
                }
                if (sourceRange != null)
                {
                    ReleaseComObject(sourceRange);
                }
            }
        }

        /// <summary>
        /// Accepts only a range that counts as exactly one cell and has a single area, so null,
        /// multi-cell and multi-area targets are all rejected.
        /// </summary>
        private static bool IsSingleCellOutputRange(ExcelInterop.Range range)
        {
            if (range == null || GetBasicOpsRangeCellCount(range) != 1)
            {
                return false;
            }

            ExcelInterop.Areas areas = null;
            areas = range.Areas;
            return areas != null && areas.Count == 1;
        }

        /// <summary>
        /// Runs Excel's own Replace over the range. matchEntireCell chooses whole-cell or partial
        /// matching, and the search goes by rows.
        /// </summary>
        public static string RangeReplace(string findText, string replaceText = "", bool matchCase = false, bool matchEntireCell = false, string rangeAddress = null)
        {
            ExcelInterop.Range range = null;
            try
            {
                // A null findText is turned into an empty string before the call, and a null
                // replaceText is turned into an empty string in the call itself.
                if (findText == null)
                {
                    findText = "";
                }

                range = GetTargetRange(rangeAddress);
                if (range == null)
                {
                    return "请先选择一个单元格范围";
                }
                if (IsRangeTooLarge(range, 200000))
                {
                    return "目标区域过大，已跳过查找替换";
                }

                SnapshotTargetRange(range, false, true);
                // After matchCase, Type.Missing is passed for MatchByte, and the two false values
                // turn off format-based search and format-based replacement.
                range.Replace(findText, replaceText ?? "", matchEntireCell ? ExcelInterop.XlLookAt.xlWhole : ExcelInterop.XlLookAt.xlPart, ExcelInterop.XlSearchOrder.xlByRows, matchCase, Type.Missing, false, false);
                UnDoPack.Commit("撤销 查找替换");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("区域替换");
                LogHelper.Error("RangeReplace失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        /// <summary>
        /// Writes the same string to every cell of the range through Value2, within the 200000-cell
        /// cap.
        /// </summary>
        public static string SetValue2(string value, string rangeAddress = null)
        {
            ExcelInterop.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null)
                {
                    return "请先选择一个单元格范围";
                }
                if (IsRangeTooLarge(range, 200000))
                {
                    return "目标区域过大，已跳过写入";
                }

                SnapshotTargetRange(range, false, true);
                range.Value2 = value;
                UnDoPack.Commit("撤销 写入值");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置单元格值");
                LogHelper.Error("SetValue2失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        public static string SetFormula(string formula, string rangeAddress = null, bool ensureLeadingEqual = true)
        {
            ExcelInterop.Range range = null;
            try
            {
                if (formula == null)
                {
                    formula = "";
                }
                // Prefixes "=" only when the text lacks one. For example, "SUM(A1:A3)" becomes
                // "=SUM(A1:A3)", and a null formula becomes "=" when ensureLeadingEqual is true.
                if (ensureLeadingEqual && !formula.StartsWith("="))
                {
                    formula = "=" + formula;
                }

                range = GetTargetRange(rangeAddress);
                if (range == null)
                {
                    return "请先选择一个单元格范围";
                }
                if (IsRangeTooLarge(range, 200000))
                {
                    return "目标区域过大，已跳过写入";
                }

                SnapshotTargetRange(range, false, true);
                // Assigning Formula to a multi-cell range puts the formula in each cell, with
                // Excel adjusting relative references per cell.
                range.Formula = formula;
                UnDoPack.Commit("撤销 写入公式");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置公式");
                LogHelper.Error("SetFormula失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        /// <summary>
        /// Adds the same legacy comment text to each cell of the range, one cell at a time, under
        /// the 50000-cell cap.
        /// </summary>
        public static string AddLegacyComment(string commentText, bool overwrite = true, string rangeAddress = null)
        {
            ExcelInterop.Range range = null;
            try
            {
                if (string.IsNullOrWhiteSpace(commentText))
                {
                    return "批注内容不能为空";
                }

                range = GetTargetRange(rangeAddress, 50000);
                if (range == null)
                {
                    return "请先选择一个单元格范围";
                }
                if (IsRangeTooLarge(range, 50000))
                {
                    return "目标区域过大，已跳过添加批注";
                }

                SnapshotTargetRange(range, false, false);
                ForEachBoundedCell(range, delegate (ExcelInterop.Range cell)
                {
                    try
                    {
                        if (cell == null)
                        {
                            return;
                        }

                        // When overwrite is false, a cell that already has a legacy comment makes
                        // AddComment fail. That failure is logged in the outer catch and the loop
                        // moves to the next cell.
                        if (overwrite)
                        {
                            try { cell.ClearComments(); }
                            catch (Exception ex) { LogHelper.Error("清除旧批注失败: " + ex.Message, ex); }
                        }

                        cell.AddComment(commentText);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("添加批注失败: " + ex.Message, ex);
                    }
                });
                UnDoPack.Commit("撤销 添加批注");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("添加批注");
                LogHelper.Error("AddLegacyComment失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null)
                {
                    ReleaseComObject(range);
                }
            }
        }

        /// <summary>
        /// Read-only, so no snapshot or undo commit is made. Every failure returns an empty string
        /// instead of a message.
        /// </summary>
        public static string GetUsedRangeAddress(string sheetName = null)
        {
            try
            {
                var app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "";
                }

                ExcelInterop.Worksheet sheet = null;
                // A sheet name that cannot be found falls back to the active sheet rather than
                // failing.
                if (!string.IsNullOrWhiteSpace(sheetName))
                {
                    try
                    {
                        sheet = app.Worksheets[sheetName] as ExcelInterop.Worksheet;
                    }
                    catch { sheet = null; }
                }

                if (sheet == null)
                {
                    sheet = app.ActiveSheet as ExcelInterop.Worksheet;
                }
                if (sheet == null)
                {
                    return "";
                }

                ExcelInterop.Range usedRange = sheet.UsedRange;
                if (usedRange == null)
                {
                    return "";
                }

                return GetSafeRangeAddressForAi(usedRange, "");
            }
            catch (Exception ex)
            {
                LogHelper.Error("GetUsedRangeAddress失败", ex);
                return "";
            }
        }

        /// <summary>
        /// Freezes panes at the given cell on the active sheet. The undo snapshot records the
        /// window view rather than cell contents.
        /// </summary>
        public static string FreezePanes(string freezeCellAddress = "A2")
        {
            string undoToken = null;
            ExcelInterop.Worksheet sheet = null;
            ExcelInterop.Range range = null;

            try
            {
                var app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                sheet = app.ActiveSheet as ExcelInterop.Worksheet;
                if (sheet == null)
                {
                    return "未找到当前工作表";
                }

                // An address that the sheet cannot parse is caught here, and the method returns
                // before any undo token is opened.
                try
                {
                    range = sheet.get_Range(freezeCellAddress);
                }
                catch
                {
                    range = null;
                }
                if (range == null)
                {
                    return "冻结点地址无效";
                }

                // The token is kept locally for the catch block and also stored in
                // UnDoManager.token as the current token.
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                UnDoManager.SnapshotWindowView(undoToken, app);

                var window = app.ActiveWindow;
                if (window == null)
                {
                    // Thrown after Begin on purpose of flow: the catch below sees a non-empty
                    // token and commits it.
                    throw new InvalidOperationException("Active Excel window not found");
                }

                // Existing panes are cleared first, then Goto selects the cell, so freezing splits
                // at that cell. The default A2 keeps row 1 fixed.
                window.FreezePanes = false;
                app.Goto(range, Type.Missing);
                window.FreezePanes = true;

                UnDoManager.Commit(undoToken, "撤销 冻结窗格 操作");
                return "执行成功";
            }
            catch (Exception ex)
            {
                // On failure, the open token is committed under an "incomplete" label, and
                // CommitIncompleteBasicOperation is called as well.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的冻结窗格 操作");
                }

                CommitIncompleteBasicOperation("冻结窗格");
                LogHelper.Error("FreezePanes失败", ex);
                return ex.Message;
            }
        }

        public static string RenameActiveWorksheet(string newName, bool allowAutoFix = true)
        {
            string undoToken = null;
            ExcelInterop.Worksheet sheet = null;

            try
            {
                if (string.IsNullOrWhiteSpace(newName))
                {
                    return "新名称不能为空";
                }

                sheet = ExcelHandler.Instance.xlApp?.ActiveSheet as ExcelInterop.Worksheet;
                if (sheet == null)
                {
                    return "未找到当前工作表";
                }

                // Auto-fix replaces the characters : \ / ? * [ ] with underscores and cuts the
                // name to Excel's 31-character limit. For example, "Q1/Q2: sales?" becomes "Q1_Q2_
                // sales_".
                string safeName = newName.Trim();
                if (allowAutoFix)
                {
                    foreach (char c in new[] { ':', '\\', '/', '?', '*', '[', ']' })
                    {
                        safeName = safeName.Replace(c, '_');
                    }
                    if (safeName.Length > 31)
                    {
                        safeName = safeName.Substring(0, 31);
                    }
                }

                // With allowAutoFix off, the trimmed name goes to Excel unchanged. If Excel
                // rejects it, the assignment throws and the catch commits the open token.
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                UnDoManager.SnapshotWorksheetCollection(undoToken, false);
                sheet.Name = safeName;
                UnDoManager.Commit(undoToken, "撤销 工作表重命名 操作");
                return "执行成功";
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的工作表重命名 操作");
                }

                CommitIncompleteBasicOperation("重命名工作表");
                LogHelper.Error("RenameActiveWorksheet失败", ex);
                return ex.Message;
            }
        }

        public static string SetActiveWorksheetTabColor(string tabColorHex = "#3B82F6")
        {
            string undoToken = null;
            ExcelInterop.Worksheet sheet = null;

            try
            {
                sheet = ExcelHandler.Instance.xlApp?.ActiveSheet as ExcelInterop.Worksheet;
                if (sheet == null)
                {
                    return "未找到当前工作表";
                }

                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                UnDoManager.SnapshotWorksheetCollection(undoToken, false);

                // The same default hex is passed as the second argument to ToOleColorFromHex
                // alongside the caller's value, and the resulting integer is assigned directly to
                // Tab.Color.
                int rgb = ToOleColorFromHex(tabColorHex, "#3B82F6");
                sheet.Tab.Color = rgb;

                UnDoManager.Commit(undoToken, "撤销 设置工作表标签颜色 操作");
                return "执行成功";
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的工作表标签颜色 操作");
                }

                CommitIncompleteBasicOperation("设置工作表标签颜色");
                LogHelper.Error("SetActiveWorksheetTabColor失败", ex);
                return ex.Message;
            }
        }

        public static string SetActiveWorksheetVisible(string visible = "visible")
        {
            string undoToken = null;
            ExcelInterop.Worksheet sheet = null;

            try
            {
                sheet = ExcelHandler.Instance.xlApp?.ActiveSheet as ExcelInterop.Worksheet;
                if (sheet == null)
                {
                    return "未找到当前工作表";
                }

                ExcelInterop.XlSheetVisibility targetVisible;
                // Matching ignores case and surrounding spaces. "Very-Hidden" becomes
                // "very-hidden" and maps to xlSheetVeryHidden, while null or any unrecognized
                // word, such as "show", maps to visible.
                switch ((visible ?? "visible").Trim().ToLowerInvariant())
                {
                    case "hidden":
                        targetVisible = ExcelInterop.XlSheetVisibility.xlSheetHidden;
                        break;
                    case "veryhidden":
                    case "very_hidden":
                    case "very-hidden":
                        targetVisible = ExcelInterop.XlSheetVisibility.xlSheetVeryHidden;
                        break;
                    default:
                        targetVisible = ExcelInterop.XlSheetVisibility.xlSheetVisible;
                        break;
                }

                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                UnDoManager.SnapshotWorksheetCollection(undoToken, false);
                sheet.Visible = targetVisible;
                UnDoManager.Commit(undoToken, "撤销 设置工作表可见性 操作");
                return "执行成功";
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的工作表可见性 操作");
                }

                CommitIncompleteBasicOperation("设置工作表可见性");
                LogHelper.Error("SetActiveWorksheetVisible失败", ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Works on the active window alone, so it needs no worksheet. Like FreezePanes, it
        /// snapshots the window view before changing it.
        /// </summary>
        public static string UnfreezePanes()
        {
            string undoToken = null;

            try
            {
                var app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                UnDoManager.SnapshotWindowView(undoToken, app);

                var window = app.ActiveWindow;
                if (window == null)
                {
                    throw new InvalidOperationException("Active Excel window not found");
                }

                window.FreezePanes = false;

                UnDoManager.Commit(undoToken, "撤销 取消冻结窗格 操作");
                return "执行成功";
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的取消冻结窗格 操作");
                }

                CommitIncompleteBasicOperation("取消冻结窗格");
                LogHelper.Error("UnfreezePanes失败", ex);
                return ex.Message;
            }
        }

        public static string ProtectActiveWorksheet(string password = "")
        {
            string undoToken = null;
            ExcelInterop.Worksheet sheet = null;

            try
            {
                sheet = ExcelHandler.Instance.xlApp?.ActiveSheet as ExcelInterop.Worksheet;
                if (sheet == null)
                {
                    return "未找到当前工作表";
                }

                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                // The password is normalized once and passed unchanged to both the protection
                // snapshot and Protect, so both calls see the same value.
                UnDoManager.SnapshotWorksheetProtection(undoToken, sheet, password ?? "", false);

                sheet.Protect(password ?? "");

                UnDoManager.Commit(undoToken, "撤销 保护工作表 操作");
                return "执行成功";
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的保护工作表 操作");
                }

                CommitIncompleteBasicOperation("保护工作表");
                LogHelper.Error("ProtectActiveWorksheet失败", ex);
                return ex.Message;
            }
        }


    }
}
