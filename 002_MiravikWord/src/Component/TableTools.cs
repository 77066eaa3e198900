/*
 * Edits, formats and exports tables in the active Word document through COM interop. There are two
 * kinds of public entry point. The UI methods report through InfoBox. The NoUiAsync methods run
 * through WordStaHandler.Instance.InvokeOnSTAAsync and return a JToken built from an h<bool,
 * string>. Most cell editors follow one sequence: check protection, take the complete selected
 * cells, open a custom undo record and turn off ScreenUpdating. Then they rewrite each parsable
 * cell, and in finally blocks restore the screen, close the record and release the owned cells.
 * Number reading goes through TryGetTableCellText and TryParseTableDecimal, and exports copy
 * tables through the clipboard into new Word documents or Excel workbooks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Miravik.Word.Common;
using Miravik.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 表格处理工具集合类 - 提供丰富的表格编辑和导出功能。
    /// 
    /// 主要功能：
    /// 1. 表格导出 - 支持单个Word文档和Excel文件导出
    /// 2. 表格序号 - 支持多种数字格式的自动编号
    /// 3. 数字转换 - 支持金额格式转换和单位转换
    /// 4. 表格样式 - 支持三线表等专业样式设置
    /// 5. 表格边框 - 支持自定义边框样式和粗细
    /// </summary>
    public static partial class TableTools
    {
        /// <summary>
        /// 无界面导出当前文档中的表格。
        ///
        /// exportType 支持：
        /// - word  : 每个表格导出为一个单独 Word 文档（multiple）或合并到单个 Word 文档（single）
        /// - excel : 合并到一个工作表（singleSheet）或每个表格写入不同工作表（multiSheet）
        ///
        /// outputDir 为必传参数，不弹出文件夹对话框。
        /// </summary>
        public static System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JToken> ExportTablesNoUiAsync(string outputDir, string exportType, string exportMode)
        {
            // Queues ExportTablesNoUiCore through WordStaHandler's InvokeOnSTAAsync. The task
            // completes with whatever JToken the core returns; the core catches its own
            // exceptions, so failures arrive as tokens as well.
            return WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                ExportTablesNoUiCore(outputDir, exportType, exportMode));
        }

        /// <summary>
        /// Checks the directory, the Word instance and the table count, then maps exportType and
        /// exportMode onto one of four export methods. Every outcome, including bad arguments and
        /// caught exceptions, is returned as a JToken made from an h&lt;bool, string&gt; rather
        /// than thrown. The first argument is true only on the path where the chosen export method
        /// returned true.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken ExportTablesNoUiCore(string outputDir, string exportType, string exportMode)
        {
            // The directory is checked before any Word object is touched, so a blank or missing
            // path fails fast even when no document is open.
            if (string.IsNullOrWhiteSpace(outputDir) || !System.IO.Directory.Exists(outputDir))
            {
                return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "输出目录不存在：" + outputDir));
            }

            var wordApp = WordStaHandler.Instance.GetApplication();
            if (wordApp == null || wordApp.ActiveDocument == null)
            {
                return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "Word 应用程序或文档未初始化"));
            }
            Word.Document doc = wordApp.ActiveDocument;

            // A null or empty Tables collection ends here. The export methods below check the
            // count again themselves because they are also public entry points.
            if (doc.Tables == null || doc.Tables.Count == 0)
            {
                return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "当前文档中未发现任何表格。"));
            }

            try
            {
                bool exported;
                // Both comparisons ignore case, so "Word" with "SINGLE" takes the same path as
                // "word" with "single". The valid pairs are word+single, word+multiple,
                // excel+singleSheet and excel+multiSheet. Any other type or mode returns a false
                // token naming the unknown value, without exporting anything.
                if (string.Equals(exportType, "word", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(exportMode, "single", StringComparison.OrdinalIgnoreCase))
                    {
                        exported = ExportTablesToSingleWord(outputDir);
                    }
                    else if (string.Equals(exportMode, "multiple", StringComparison.OrdinalIgnoreCase))
                    {
                        exported = ExportEachTableToWord(outputDir);
                    }
                    else
                    {
                        return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "未知的 Word 导出模式：" + exportMode));
                    }
                }
                else if (string.Equals(exportType, "excel", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(exportMode, "singleSheet", StringComparison.OrdinalIgnoreCase))
                    {
                        exported = ExportTablesToSingleExcelSheet(outputDir);
                    }
                    else if (string.Equals(exportMode, "multiSheet", StringComparison.OrdinalIgnoreCase))
                    {
                        exported = ExportTablesToMultiExcelSheets(outputDir);
                    }
                    else
                    {
                        return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "未知的 Excel 导出模式：" + exportMode));
                    }
                }
                else
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "未知的导出类型：" + exportType));
                }

                // Each export method shows its own message and logs details before returning
                // false, so this token only carries a generic hint to look at those.
                if (!exported)
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "表格导出未完成，请查看提示和日志。"));
                }

                return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(true,
                    "表格导出完成：type=" + exportType + "，mode=" + exportMode + "，输出目录=" + outputDir));
            }
            catch (Exception ex)
            {
                // Exceptions that escape an export method are logged with the exception object and
                // turned into a false token carrying ex.Message.
                Miravik.Common.LogHelper.Error("表格导出（无交互）失败", ex);
                return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "表格导出失败：" + ex.Message));
            }
        }

        /// <summary>
        /// 无界面模式下为当前选中的所有完整表格单元格填充序号，从 startIndex 开始。
        /// 要求调用方先在 Word 中拖选好至少一个完整单元格。
        /// type: arabic | chinese | circled | parenthesizedArabic | parenthesizedChinese
        /// </summary>
        public static System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JToken> NumberTablesNoUiAsync(TableNumberingType type, int startIndex = 1)
        {
            // Keeps existing cell content: the three-argument overload is called with
            // clearOriginalData false, so numbers go through WordHelper.TryInsertCellText instead
            // of replacing the cell text.
            return NumberTablesNoUiAsync(type, startIndex, false);
        }

        /// <summary>
        /// Runs the whole numbering job inside one InvokeOnSTAAsync call: check the document and
        /// selection, lock the complete selected cells, number them, restore the selection, then
        /// release the cells. The first argument of the returned token is true only when every
        /// selected cell was filled.
        /// </summary>
        public static System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JToken> NumberTablesNoUiAsync(TableNumberingType type, int startIndex, bool clearOriginalData)
        {
            return WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var wordApp = WordStaHandler.Instance.GetApplication();
                if (wordApp == null || wordApp.ActiveDocument == null)
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "Word 应用程序或文档未初始化"));
                }

                // A protected document is rejected before the selection is read, so nothing is
                // edited or reselected.
                if (wordApp.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "文档受保护，无法填充表格序号。"));
                }

                // Start values below 1 are clamped, so startIndex 0 and -5 both number from 1.
                if (startIndex < 1) startIndex = 1;
                var selection = wordApp.Selection;
                if (selection == null)
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "未检测到活动 Word 选区。"));
                }
                // 重复取值会让 COM 单元格对象混入多个临时引用。
                // 锁定本次操作看到的完整单元格集合，并只释放本操作拥有的对象。
                var targetCells = WordHelper.GetCompleteSelectedTableCells(selection);

                // An empty result is still passed to ReleaseOwnedTableCells. Whatever
                // GetCompleteSelectedTableCells returns is released by this method on every path.
                if (targetCells.Count == 0)
                {
                    WordHelper.ReleaseOwnedTableCells(targetCells);
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false,
                        "请先选中完整的表格单元格再执行此操作。"));
                }
                // Taken before filling so the message can compare it with the filled count. For
                // example, 5 selected cells with 4 filled gives the partial message with "4/5".
                int selectedCellCount = targetCells.Count;

                try
                {
                    // undoStarted records whether StartCustomRecord succeeded, so EndCustomRecord
                    // is called only for a record that was actually opened.
                    bool undoStarted = false;
                    bool oldScreenUpdating = true;
                    try
                    {
                        try
                        {
                            // The current ScreenUpdating value is saved first so the finally block
                            // can put back what the user had, instead of forcing it on. If reading
                            // it fails, the default true is restored.
                            oldScreenUpdating = wordApp.ScreenUpdating;
                        }
                        catch
                        {
                        }
                        try
                        {
                            // All cell edits are grouped into one named custom undo record, so a
                            // single undo reverts the whole numbering. A failure here only loses
                            // the grouping, not the edit.
                            wordApp.UndoRecord.StartCustomRecord("表格序号（无交互）");
                            undoStarted = true;
                        }
                        catch
                        {
                        }
                        try
                        {
                            // Screen updates are switched off for the loop so Word does not redraw
                            // after each cell. A failure is ignored because it only affects speed.
                            wordApp.ScreenUpdating = false;
                        }
                        catch
                        {
                        }

                        // The reported range is derived from startIndex and filled: starting at 5
                        // with 3 filled cells reports 5 到 7. When filled is below
                        // selectedCellCount, the partial message is used and the first token
                        // argument is false.
                        int filled = FillCellsWithNumbers(targetCells, startIndex, type, clearOriginalData);
                        return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(filled == selectedCellCount,
                            filled == selectedCellCount
                                ? string.Format("表格序号已完成：填充 {0} 个单元格，序号从 {1} 到 {2}。", filled, startIndex, startIndex + filled - 1)
                                : string.Format("表格序号仅填充 {0}/{1} 个单元格；字段、超链接或受保护单元格已跳过。", filled, selectedCellCount)));
                    }
                    finally
                    {
                        // The inner finally first restores the selection while targetCells are
                        // still alive, then the screen state, then the undo record. The outer
                        // finally releases the cells only afterwards. Keep this order, because
                        // RestoreNumberingCellSelection reads those same cell objects.
                        RestoreNumberingCellSelection(selection, targetCells);
                        try
                        {
                            wordApp.ScreenUpdating = oldScreenUpdating;
                        }
                        catch
                        {
                        }
                        if (undoStarted)
                        {
                            try
                            {
                                wordApp.UndoRecord.EndCustomRecord();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Error("表格序号（无交互）失败", ex);
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "表格序号失败：" + ex.Message));
                }
                finally
                {
                    // Runs on every path, including the caught-exception return, so the cells
                    // obtained for this call are released here.
                    WordHelper.ReleaseOwnedTableCells(targetCells);
                }
            });
        }

        /// <summary>
        /// Reselects the block of numbered cells, then checks the result by reading the complete
        /// selected cells back and comparing their start offsets. Any failure, including a
        /// mismatch, is caught, falls back to selecting the first listed cell and is logged as a
        /// warning. A restore problem therefore never fails the numbering itself.
        /// </summary>
        private static void RestoreNumberingCellSelection(Word.Selection selection, IList<Word.Cell> cells)
        {
            if (cells == null || cells.Count == 0) return;
            try
            {
                // Sorting by row and then column puts the top-left cell first and the bottom-right
                // cell last, whatever order the list was built in.
                var ordered = System.Linq.Enumerable.ToList(cells
                    .OrderBy(c => c.RowIndex)
                    .ThenBy(c => c.ColumnIndex));
                Word.Cell first = ordered[0];
                Word.Cell last = ordered[ordered.Count - 1];
                // The last cell of the first row marks the block's right edge. For a block over
                // columns 2 to 4 of rows 3 to 5, it is the cell at row 3, column 4.
                Word.Cell firstRowLast = ordered.Last(c => c.RowIndex == first.RowIndex);
                // The steps run in this order: select the first cell, widen to the first row's
                // last cell, call SelectColumn across those columns, then SetRange from the first
                // cell's start to the last cell's end. Whether the host kept the intended block is
                // not assumed; it is checked below.
                first.Select();
                selection.SetRange(first.Range.Start, firstRowLast.Range.End);
                selection.SelectColumn();
                selection.SetRange(first.Range.Start, last.Range.End);

                // The read-back cells are a separate list owned by this method, and the inner
                // finally releases them whether or not the comparison passes.
                var restored = WordHelper.GetCompleteSelectedTableCells(selection);
                try
                {
                    var expectedStarts = System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(ordered, c => c.Range.Start), p => p);
                    var actualStarts = System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(restored, c => c.Range.Start), p => p);
                    // Both sides are sorted start offsets, so the check passes only when the same
                    // number of cells begin at the same positions. An extra or missing cell
                    // throws, which sends control to the fallback below.
                    if (!System.Linq.Enumerable.SequenceEqual(expectedStarts, actualStarts))
                    {
                        throw new InvalidOperationException("宿主恢复的单元格范围与原选区不一致。");
                    }
                }
                finally
                {
                    WordHelper.ReleaseOwnedTableCells(restored);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Best-effort fallback that selects the first cell in the caller's list order,
                    // not the sorted order. A failure here is ignored.
                    cells[0].Select();
                }
                catch
                {
                }
                Miravik.Common.LogHelper.Warn("表格序号恢复原选区失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 无界面模式下将当前选中表格区域中的数字除以一万后写回。
        /// decimalPlaces 取值 0 到 15，决定保留几位小数；useThousands 控制是否输出千分位。
        /// </summary>
        public static System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JToken> ConvertNumbersToWanUnitNoUiAsync(int decimalPlaces = 2, bool useThousands = false)
        {
            return WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                ConvertNumbersToWanUnitNoUiCore(decimalPlaces, useThousands));
        }

        /// <summary>
        /// Divides each parsable selected cell by 10000, rounds half away from zero and writes the
        /// text back. It returns a JToken instead of showing boxes. Screen state, the undo record
        /// and the cell list are restored or released in the finally, including on the early
        /// returns for an empty selection or no changed cell.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken ConvertNumbersToWanUnitNoUiCore(int decimalPlaces, bool useThousands)
        {
            var wordApp = WordStaHandler.Instance.GetApplication();
            if (wordApp == null || wordApp.ActiveDocument == null)
            {
                return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "Word 应用程序或文档未初始化"));
            }
            // The 0 to 15 range matches what Math.Round(double, int) accepts; a larger digit count
            // would make it throw ArgumentOutOfRangeException.
            if (decimalPlaces < 0 || decimalPlaces > 15)
            {
                return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "小数位数仅支持 0 到 15。"));
            }

            Word.Document doc = wordApp.ActiveDocument;
            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            {
                return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "文档受保护，无法转换表格数值。"));
            }

            var undoRecord = wordApp.UndoRecord;
            int modifiedCount = 0;
            bool undoStarted = false;
            bool oldScreenUpdating = true;
            List<Word.Cell> targetCells = null;
            try
            {
                // Cells are taken through the document overload here, while the numbering path
                // passes the Selection. Both results are lists this method must release.
                targetCells = Miravik.Word.Common.WordHelper.GetCompleteSelectedTableCells(doc);
                if (targetCells.Count == 0)
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "请先选中表格单元格。"));
                }

                // TryStartCustomRecord swallows failures and reports them through its return
                // value, so the finally closes the record only when one was opened.
                undoStarted = TryStartCustomRecord(wordApp, "除以一万（无交互）");
                try
                {
                    oldScreenUpdating = wordApp.ScreenUpdating;
                }
                catch
                {
                }
                try
                {
                    wordApp.ScreenUpdating = false;
                }
                catch
                {
                }

                foreach (Word.Cell cell in targetCells)
                {
                    // A cell is converted only when its text reads without a COM error and parses
                    // as a decimal. Text, blanks and unreadable cells are skipped silently and not
                    // counted.
                    if (TryGetTableCellText(cell, out var rawText) && TryParseTableDecimal(rawText, out var sourceValue))
                    {
                        // Worked example: 123456 with 2 places becomes 12.3456 and rounds to
                        // 12.35. 125 with 0 places becomes 0.0125 and rounds to 0. The decimal is
                        // cast to double before dividing.
                        double result = Math.Round((double)sourceValue / 10000d, decimalPlaces, MidpointRounding.AwayFromZero);
                        // "N" adds group separators and "F" does not, both under the invariant
                        // culture. 12345678 with 2 places gives "1,234.57" with thousands on and
                        // "1234.57" with it off.
                        string format = (useThousands ? "N" : "F") + decimalPlaces.ToString(CultureInfo.InvariantCulture);
                        if (WordHelper.TryReplaceCellText(cell, result.ToString(format, CultureInfo.InvariantCulture)))
                        {
                            modifiedCount++;
                        }
                    }
                }

                // A selection with no numeric cell, or one where every write was refused, is
                // reported as a failure.
                if (modifiedCount <= 0)
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "未找到可处理的数值单元格。"));
                }

                return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(true,
                    string.Format("除以一万完成：共处理 {0} 个单元格（小数位={1}，千分位={2}）。", modifiedCount, decimalPlaces, useThousands)));
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("除以一万（无交互）失败", ex);
                return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "除以一万失败：" + ex.Message));
            }
            finally
            {
                try
                {
                    wordApp.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                }
                if (undoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }
                // Released after the undo record closes. targetCells can still be null here when
                // GetCompleteSelectedTableCells threw, so this call may receive null.
                WordHelper.ReleaseOwnedTableCells(targetCells);
            }
        }

        /// <summary>
        /// 将表格选区中的正数转换为负值，保持原有绝对值与小数位数。
        /// </summary>
        public static void ConvertNumbersToNegative()
        {
            // Negates every positive number in the selected cells, keeping its decimal places and,
            // when the text had a comma, its grouping. Unlike the NoUi methods, it throws when
            // Word is not ready and reports everything else through InfoBox.
            var wordApp = WordStaHandler.Instance.GetApplication();
            if (wordApp == null || wordApp.ActiveDocument == null)
            {
                throw new InvalidOperationException("Word 应用程序或文档未初始化");
            }

            Word.Document doc = wordApp.ActiveDocument;
            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法转换表格数值。", "yellow", 2000);
                return;
            }

            Word.Selection originalSelection = wordApp.Selection;
            if (originalSelection == null)
            {
                InfoBox.ShowInfoBox("未检测到活动 Word 选区。", "yellow", 2000);
                return;
            }

            // The selection's start and end offsets are saved before any edit so the finally can
            // set the selection back to them.
            int originalStart = originalSelection.Start;
            int originalEnd = originalSelection.End;
            var undoRecord = wordApp.UndoRecord;
            bool undoStarted = false;
            bool oldScreenUpdating = true;

            try
            {
                oldScreenUpdating = wordApp.ScreenUpdating;
            }
            catch
            {
            }

            int modifiedCount = 0;
            List<Word.Cell> targetCells = null;
            try
            {
                targetCells = WordHelper.GetCompleteSelectedTableCells(doc);
                if (targetCells.Count == 0)
                {
                    InfoBox.ShowInfoBox("请先选中表格单元格。", "blue", 2000);
                    return;
                }

                undoStarted = TryStartCustomRecord(wordApp, "变为负值");
                try
                {
                    wordApp.ScreenUpdating = false;
                }
                catch
                {
                }

                foreach (Word.Cell cell in targetCells)
                {
                    // Only values above zero are touched. Zero, negatives, text and unreadable
                    // cells are left as they are.
                    if (TryGetTableCellText(cell, out var rawText) && TryParseTableDecimal(rawText, out var value) && value > 0m)
                    {
                        string normalized = NormalizeTableNumberText(rawText);
                        string outputText;
                        // When the raw text had an ASCII comma, the output keeps grouping. Trace:
                        // "1,234.5" has its dot at index 5 of 7 characters, so decimalCount is 1,
                        // the format is "#,##0.0" and the output is "-1,234.5".
                        if (rawText.Contains(","))
                        {
                            int decimalCount = rawText.Contains(".") ? rawText.Length - rawText.IndexOf('.') - 1 : 0;
                            string format = "#,##0" + (decimalCount > 0 ? "." + new string('0', decimalCount) : "");
                            outputText = (-value).ToString(format, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // Without a comma, decimals are counted on the normalized text.
                            // "12.30" splits into "12" and "30", giving format "0.00" and output
                            // "-12.30", so trailing zeros survive.
                            int decimalCount = normalized.Contains(".") ? normalized.Split('.')[1].Length : 0;
                            string format = "0" + (decimalCount > 0 ? "." + new string('0', decimalCount) : "");
                            outputText = (-value).ToString(format, CultureInfo.InvariantCulture);
                        }

                        if (WordHelper.TryReplaceCellText(cell, outputText))
                        {
                            modifiedCount++;
                        }
                    }
                }

                // Blue when at least one cell changed, yellow when none did.
                InfoBox.ShowInfoBox(modifiedCount > 0
                    ? string.Format("选中区域中的正数已转换为负值，共处理 {0} 个单元格。", modifiedCount)
                    : "未找到可转换的正数单元格。",
                    modifiedCount > 0 ? "blue" : "yellow", 2000);
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("变为负值转换失败", ex);
                InfoBox.ShowError("转换失败：" + ex.Message);
            }
            finally
            {
                try
                {
                    wordApp.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                }
                if (undoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }
                try
                {
                    // The selection is put back on the saved offsets after the undo record closes.
                    // Failures are ignored so the cell release below still runs.
                    originalSelection.SetRange(originalStart, originalEnd);
                }
                catch
                {
                }
                WordHelper.ReleaseOwnedTableCells(targetCells);
            }
        }

        /// <summary>
        /// 将表格选区中的负数转换为正值，保持原有小数位数。
        /// </summary>
        public static void ConvertNumbersToPositive()
        {
            // Same frame as ConvertNumbersToNegative: save the selection offsets, rewrite cells
            // inside one undo record with screen updates off, then in the finally restore the
            // screen, close the record, reset the selection and release the cells.
            var wordApp = WordStaHandler.Instance.GetApplication();
            if (wordApp == null || wordApp.ActiveDocument == null)
            {
                throw new InvalidOperationException("Word 应用程序或文档未初始化");
            }

            Word.Document doc = wordApp.ActiveDocument;
            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法转换表格数值。", "yellow", 2000);
                return;
            }

            Word.Selection originalSelection = wordApp.Selection;
            if (originalSelection == null)
            {
                InfoBox.ShowInfoBox("未检测到活动 Word 选区。", "yellow", 2000);
                return;
            }

            int originalStart = originalSelection.Start;
            int originalEnd = originalSelection.End;
            var undoRecord = wordApp.UndoRecord;
            bool undoStarted = false;
            bool oldScreenUpdating = true;

            try
            {
                oldScreenUpdating = wordApp.ScreenUpdating;
            }
            catch
            {
            }

            int modifiedCount = 0;
            List<Word.Cell> targetCells = null;
            try
            {
                targetCells = WordHelper.GetCompleteSelectedTableCells(doc);
                if (targetCells.Count == 0)
                {
                    InfoBox.ShowInfoBox("请先选中表格单元格。", "blue", 2000);
                    return;
                }

                undoStarted = TryStartCustomRecord(wordApp, "变为正值");
                try
                {
                    wordApp.ScreenUpdating = false;
                }
                catch
                {
                }

                foreach (Word.Cell cell in targetCells)
                {
                    // Only values below zero are processed. The sign is removed with Math.Abs on
                    // the parsed decimal, not by editing the text.
                    if (TryGetTableCellText(cell, out var rawText) && TryParseTableDecimal(rawText, out var value) && value < 0m)
                    {
                        string normalized = NormalizeTableNumberText(rawText);
                        decimal absolute = Math.Abs(value);
                        // Decimals are counted after the first dot of the normalized text.
                        // "-1,234.50" normalizes to "-1234.50", which gives 2 places, format
                        // "0.00" and output "1234.50". The format has no grouping, so commas are
                        // not carried over.
                        int decimalCount = normalized.Contains(".") ? normalized.Length - normalized.IndexOf('.') - 1 : 0;
                        string format = "0" + (decimalCount > 0 ? "." + new string('0', decimalCount) : "");
                        string outputText = absolute.ToString(format, CultureInfo.InvariantCulture);
                        if (WordHelper.TryReplaceCellText(cell, outputText))
                        {
                            modifiedCount++;
                        }
                    }
                }

                InfoBox.ShowInfoBox(modifiedCount > 0
                    ? string.Format("选中区域中的负数已转换为正值，共处理 {0} 个单元格。", modifiedCount)
                    : "未找到可转换的负数单元格。",
                    modifiedCount > 0 ? "blue" : "yellow", 2000);
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("变为正值转换失败", ex);
                InfoBox.ShowError("转换失败：" + ex.Message);
            }
            finally
            {
                try
                {
                    wordApp.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                }
                if (undoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }
                try
                {
                    originalSelection.SetRange(originalStart, originalEnd);
                }
                catch
                {
                }
                WordHelper.ReleaseOwnedTableCells(targetCells);
            }
        }

        /// <summary>
        /// 将表格选区中的数字转换为带千分位格式显示。
        /// </summary>
        public static void ConvertNumbersToThousand()
        {
            // Regroups every parsable selected number with comma separators while keeping its
            // decimal places. It uses the same undo and selection frame as the sign conversions.
            var wordApp = WordStaHandler.Instance.GetApplication();
            if (wordApp == null || wordApp.ActiveDocument == null)
            {
                throw new InvalidOperationException("Word 应用程序或文档未初始化");
            }

            Word.Document doc = wordApp.ActiveDocument;
            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法转换表格数值。", "yellow", 2000);
                return;
            }

            Word.Selection originalSelection = wordApp.Selection;
            if (originalSelection == null)
            {
                InfoBox.ShowInfoBox("未检测到活动 Word 选区。", "yellow", 2000);
                return;
            }

            int originalStart = originalSelection.Start;
            int originalEnd = originalSelection.End;
            var undoRecord = wordApp.UndoRecord;
            bool undoStarted = false;
            bool oldScreenUpdating = true;

            try
            {
                oldScreenUpdating = wordApp.ScreenUpdating;
            }
            catch
            {
            }

            int modifiedCount = 0;
            List<Word.Cell> targetCells = null;
            try
            {
                targetCells = WordHelper.GetCompleteSelectedTableCells(doc);
                if (targetCells.Count == 0)
                {
                    InfoBox.ShowInfoBox("请先选中表格单元格。", "blue", 2000);
                    return;
                }

                undoStarted = TryStartCustomRecord(wordApp, "转千分位");
                try
                {
                    wordApp.ScreenUpdating = false;
                }
                catch
                {
                }

                foreach (Word.Cell cell in targetCells)
                {
                    if (TryGetTableCellText(cell, out var rawText) && TryParseTableDecimal(rawText, out var value))
                    {
                        string normalized = NormalizeTableNumberText(rawText);
                        // Decimal places come from the part after the dot in the normalized text,
                        // so existing precision is kept. "1234567.8" gives format "#,##0.0" and
                        // output "1,234,567.8"; "-5000" gives "#,##0" and "-5,000". Text that is
                        // already grouped is parsed and regrouped the same way.
                        int decimalCount = normalized.Contains(".") ? normalized.Split('.')[1].Length : 0;
                        string format = "#,##0" + (decimalCount > 0 ? "." + new string('0', decimalCount) : "");
                        string outputText = value.ToString(format, CultureInfo.InvariantCulture);
                        if (WordHelper.TryReplaceCellText(cell, outputText))
                        {
                            modifiedCount++;
                        }
                    }
                }

                InfoBox.ShowInfoBox(modifiedCount > 0
                    ? string.Format("选中区域中的数字已格式化为千分位显示，共处理 {0} 个单元格。", modifiedCount)
                    : "未找到可处理的数值单元格。",
                    modifiedCount > 0 ? "blue" : "yellow", 2000);
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("转千分位失败", ex);
                InfoBox.ShowError("转换失败：" + ex.Message);
            }
            finally
            {
                try
                {
                    wordApp.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                }
                if (undoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }
                try
                {
                    originalSelection.SetRange(originalStart, originalEnd);
                }
                catch
                {
                }
                WordHelper.ReleaseOwnedTableCells(targetCells);
            }
        }

        /// <summary>
        /// 将表格选区中的千分位数字转换回普通数字显示。
        /// </summary>
        public static void ConvertThousandToNumber()
        {
            // Removes grouping from selected cells that contain a comma and parse as numbers,
            // writing the normalized text back inside one undo record.
            var wordApp = WordStaHandler.Instance.GetApplication();
            if (wordApp == null || wordApp.ActiveDocument == null)
            {
                throw new InvalidOperationException("Word 应用程序或文档未初始化");
            }

            Word.Document doc = wordApp.ActiveDocument;
            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法转换表格数值。", "yellow", 2000);
                return;
            }

            Word.Selection originalSelection = wordApp.Selection;
            if (originalSelection == null)
            {
                InfoBox.ShowInfoBox("未检测到活动 Word 选区。", "yellow", 2000);
                return;
            }

            int originalStart = originalSelection.Start;
            int originalEnd = originalSelection.End;
            var undoRecord = wordApp.UndoRecord;
            bool undoStarted = false;
            bool oldScreenUpdating = true;

            try
            {
                oldScreenUpdating = wordApp.ScreenUpdating;
            }
            catch
            {
            }

            int modifiedCount = 0;
            List<Word.Cell> targetCells = null;
            try
            {
                targetCells = WordHelper.GetCompleteSelectedTableCells(doc);
                if (targetCells.Count == 0)
                {
                    InfoBox.ShowInfoBox("请先选中表格单元格。", "blue", 2000);
                    return;
                }

                undoStarted = TryStartCustomRecord(wordApp, "取消千分位");
                try
                {
                    wordApp.ScreenUpdating = false;
                }
                catch
                {
                }

                foreach (Word.Cell cell in targetCells)
                {
                    if (TryGetTableCellText(cell, out var rawText) && !string.IsNullOrEmpty(rawText))
                    {
                        // Only cells containing an ASCII or full-width comma are candidates, so
                        // plain numbers are neither rewritten nor counted.
                        if (rawText.Contains(",") || rawText.Contains("，"))
                        {
                            string normalized = NormalizeTableNumberText(rawText);
                            // The parse check guards the rewrite: a comma inside ordinary text
                            // fails TryParseTableDecimal, and that cell is left alone. The value
                            // written is the normalized text, not a reformatted number, so
                            // "￥1,234.50" becomes "1234.50" with the currency sign and spaces
                            // dropped as well.
                            if (TryParseTableDecimal(rawText, out _) && WordHelper.TryReplaceCellText(cell, normalized))
                            {
                                modifiedCount++;
                            }
                        }
                    }
                }

                InfoBox.ShowInfoBox(modifiedCount > 0
                    ? string.Format("选中区域中的千分位逗号已去除，共处理 {0} 个单元格。", modifiedCount)
                    : "未找到可处理的千分位数值单元格。",
                    modifiedCount > 0 ? "blue" : "yellow", 2000);
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("取消千分位失败", ex);
                InfoBox.ShowError("转换失败：" + ex.Message);
            }
            finally
            {
                try
                {
                    wordApp.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                }
                if (undoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }
                try
                {
                    originalSelection.SetRange(originalStart, originalEnd);
                }
                catch
                {
                }
                WordHelper.ReleaseOwnedTableCells(targetCells);
            }
        }

        // ==================== 数值计算 ====================

        /// <summary>
        /// 将表格选中区域内每个数字单元格除以 10000，并按指定小数位数四舍五入写回。
        /// </summary>
        /// <param name="doc">Word 文档。</param>
        /// <param name="decimalPlaces">保留小数位数，取 0 到 15。</param>
        /// <param name="useThousands">是否按千分位格式输出。</param>
        public static void ConvertNumbersToWanUnit(Document doc, int decimalPlaces, bool useThousands = false)
        {
            // This UI overload works on a document passed in. It returns without any message when
            // the document or its Application is null.
            if (doc == null || doc.Application == null)
            {
                return;
            }

            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法转换表格数值。", "yellow", 2000);
                return;
            }

            if (decimalPlaces < 0 || decimalPlaces > 15)
            {
                InfoBox.ShowInfoBox("小数位数仅支持 0 到 15。", "yellow", 2000);
                return;
            }

            // Cells are taken before the undo record opens, so the empty-selection branch releases
            // them itself; the later try/finally has not been entered yet.
            var targetCells = WordHelper.GetCompleteSelectedTableCells(doc);
            if (targetCells.Count == 0)
            {
                InfoBox.ShowInfoBox("请先选中表格单元格。", "blue", 2000);
                WordHelper.ReleaseOwnedTableCells(targetCells);
                return;
            }

            Word.Application app = doc.Application;
            Word.UndoRecord undoRecord = app.UndoRecord;
            bool undoStarted = false;
            bool oldScreenUpdating = true;
            try
            {
                oldScreenUpdating = app.ScreenUpdating;
            }
            catch
            {
            }

            int modifiedCount = 0;
            try
            {
                undoStarted = TryStartCustomRecord(app, "除以一万");
                try
                {
                    app.ScreenUpdating = false;
                }
                catch
                {
                }

                foreach (Word.Cell cell in targetCells)
                {
                    if (TryGetTableCellText(cell, out var rawText) && TryParseTableDecimal(rawText, out var sourceValue))
                    {
                        // Same rounding as the NoUi core: -987654 with 1 place gives -98.7654 and
                        // then -98.8. A cell is counted only when TryReplaceCellText reports
                        // success.
                        double result = Math.Round((double)sourceValue / 10000d, decimalPlaces, MidpointRounding.AwayFromZero);
                        string format = (useThousands ? "N" : "F") + decimalPlaces.ToString();
                        if (WordHelper.TryReplaceCellText(cell, result.ToString(format, CultureInfo.InvariantCulture)))
                        {
                            modifiedCount++;
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    app.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                }
                if (undoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }
                Miravik.Word.Common.WordHelper.ReleaseOwnedTableCells(targetCells);
            }

            // The message is shown after the finally, so the screen is restored and the undo
            // record closed before the box appears.
            if (modifiedCount > 0)
            {
                InfoBox.ShowInfoBox(string.Format("选中区域中的数值已除以一万并按 {0} 位小数四舍五入，共处理 {1} 个单元格。",
                    decimalPlaces, modifiedCount), "blue", 2000);
                return;
            }
            InfoBox.ShowInfoBox("未找到可处理的数值单元格。", "yellow", 2000);
        }

        /// <summary>
        /// 对表格选区中的数字应用选定运算，并按指定小数位数写回。
        /// </summary>
        public static void ComputeSelectedCells(Document doc, string op, double operand, int decimals, bool useThousands)
        {
            // Applies add, subtract, multiply or divide with one operand to every numeric selected
            // cell and reports the count through InfoBox. Bad arguments return early with a
            // message, before any undo record opens. The per-cell work is shared with the NoUi
            // path through ApplySelectedCellCalculation.
            if (doc == null || doc.Application == null)
            {
                return;
            }

            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法执行表格选区运算。", "yellow", 2000);
                return;
            }

            // op must match one of the four names exactly, including case; anything else stops
            // here.
            if (op != "add" && op != "subtract" && op != "multiply" && op != "divide")
            {
                InfoBox.ShowInfoBox("不支持的运算类型。", "yellow", 2000);
                return;
            }
            if (double.IsNaN(operand) || double.IsInfinity(operand))
            {
                InfoBox.ShowInfoBox("运算数必须是有限数字。", "yellow", 2000);
                return;
            }
            // A divisor whose magnitude is below double.Epsilon, that is zero, is refused up
            // front. Other overflows are handled per cell later.
            if (op == "divide" && Math.Abs(operand) < double.Epsilon)
            {
                InfoBox.ShowInfoBox("除数不能为 0。", "yellow", 2000);
                return;
            }
            // Negative decimals round to tens, hundreds and so on through RoundTableNumber; -2
            // turns 1250 into 1300.
            if (decimals < -15 || decimals > 15)
            {
                InfoBox.ShowInfoBox("小数位数仅支持 -15 到 15。", "yellow", 2000);
                return;
            }

            // An empty selection returns without any message after releasing the list.
            var targetCells = Miravik.Word.Common.WordHelper.GetCompleteSelectedTableCells(doc);
            if (targetCells.Count == 0)
            {
                Miravik.Word.Common.WordHelper.ReleaseOwnedTableCells(targetCells);
                return;
            }

            Word.Selection originalSelection = doc.Application.Selection;
            if (originalSelection == null)
            {
                InfoBox.ShowInfoBox("未检测到活动 Word 选区。", "yellow", 2000);
                Miravik.Word.Common.WordHelper.ReleaseOwnedTableCells(targetCells);
                return;
            }
            int originalStart = originalSelection.Start;
            int originalEnd = originalSelection.End;

            // The invariant number format fixes the output to a dot decimal mark and comma
            // grouping, whatever the user's regional settings.
            NumberFormatInfo numberFormat = CultureInfo.InvariantCulture.NumberFormat;
            Word.Application app = doc.Application;
            Word.UndoRecord undoRecord = app.UndoRecord;
            bool undoStarted = false;
            bool oldScreenUpdating = true;
            try
            {
                oldScreenUpdating = app.ScreenUpdating;
            }
            catch
            {
            }

            int modifiedCount = 0;
            try
            {
                try
                {
                    undoRecord.StartCustomRecord("表格选区运算");
                    undoStarted = true;
                }
                catch
                {
                }
                try
                {
                    app.ScreenUpdating = false;
                }
                catch
                {
                }

                // This method has no catch. If the shared loop throws, the finally still runs and
                // the exception then reaches the caller.
                modifiedCount = ApplySelectedCellCalculation(targetCells, op, operand, decimals, useThousands, numberFormat);
            }
            finally
            {
                try
                {
                    app.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                }
                if (undoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }
                originalSelection.SetRange(originalStart, originalEnd);
                Miravik.Word.Common.WordHelper.ReleaseOwnedTableCells(targetCells);
            }

            InfoBox.ShowInfoBox(modifiedCount > 0
                ? string.Format("选区运算完成，共处理 {0} 个数值单元格。", modifiedCount)
                : "未找到可处理的数值单元格。",
                modifiedCount > 0 ? "blue" : "yellow", 2000);
        }

        /// <summary>
        /// 无界面模式下，按指定运算类型处理当前选区中的数字单元格。
        /// </summary>
        public static System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JToken> ComputeSelectedCellsNoUiAsync(string op, double operand, int decimals = 2, bool useThousands = false)
        {
            // NoUi counterpart of ComputeSelectedCells. The same argument checks return false
            // tokens instead of showing boxes, and an exception during the edit is logged and
            // returned as a token.
            return WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var wordApp = WordStaHandler.Instance.GetApplication();
                if (wordApp == null || wordApp.ActiveDocument == null)
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "Word 应用程序或文档未初始化"));
                }

                Word.Document doc = wordApp.ActiveDocument;
                if (doc.ProtectionType != WdProtectionType.wdNoProtection)
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "文档受保护，无法执行表格选区运算。"));
                }

                if (op != "add" && op != "subtract" && op != "multiply" && op != "divide")
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "不支持的运算类型。"));
                }
                if (double.IsNaN(operand) || double.IsInfinity(operand))
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "运算数必须是有限数字。"));
                }
                if (op == "divide" && Math.Abs(operand) < double.Epsilon)
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "除数不能为 0。"));
                }
                if (decimals < -15 || decimals > 15)
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "小数位数仅支持 -15 到 15。"));
                }

                // The try/finally begins right after the cells are taken, so every return below,
                // including the empty-selection one, releases them.
                var targetCells = WordHelper.GetCompleteSelectedTableCells(doc);
                try
                {
                    if (targetCells.Count == 0)
                    {
                        return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "请先选中表格单元格。"));
                    }

                    // Logs the parameters with the operand in invariant culture, so 0.5 is written
                    // as "0.5" on any locale.
                    LogHelper.Info(string.Format("表格选区运算参数：op={0}, operand={1}, decimals={2}, useThousands={3}, selectedCells={4}",
                        op, operand.ToString(CultureInfo.InvariantCulture), decimals, useThousands, targetCells.Count));

                    var undoRecord = wordApp.UndoRecord;
                    bool undoStarted = false;
                    bool oldScreenUpdating = true;
                    try { oldScreenUpdating = wordApp.ScreenUpdating; } catch {}

                    int modifiedCount = 0;
                    try
                    {
                        try
                        {
                            undoRecord.StartCustomRecord("表格选区运算（无交互）");
                            undoStarted = true;
                        }
                        catch
                        {
                        }
                        try
                        {
                            wordApp.ScreenUpdating = false;
                        }
                        catch
                        {
                        }

                        modifiedCount = ApplySelectedCellCalculation(
                            targetCells, op, operand, decimals, useThousands, CultureInfo.InvariantCulture.NumberFormat);
                    }
                    finally
                    {
                        try
                        {
                            wordApp.ScreenUpdating = oldScreenUpdating;
                        }
                        catch
                        {
                        }
                        if (undoStarted)
                        {
                            try
                            {
                                undoRecord.EndCustomRecord();
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Zero changed cells returns false, with a message listing the kinds of cells
                    // that are skipped.
                    if (modifiedCount <= 0)
                    {
                        return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false,
                            "未找到可处理的数值单元格；文本、字段、超链接或受保护单元格已跳过。"));
                    }

                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(true,
                        string.Format("选区运算完成，共处理 {0} 个数值单元格。", modifiedCount)));
                }
                catch (Exception ex)
                {
                    LogHelper.Error("表格选区运算（无交互）失败", ex);
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "选区运算失败：" + ex.Message));
                }
                finally
                {
                    WordHelper.ReleaseOwnedTableCells(targetCells);
                }
            });
        }

        /// <summary>
        /// 对选区中的每个数值单元格执行运算，按指定小数位保留策略写回，返回成功处理的单元格数。
        /// </summary>
        private static int ApplySelectedCellCalculation(
            IList<Word.Cell> selectedCells,
            string op,
            double operand,
            int decimals,
            bool useThousands,
            NumberFormatInfo numberFormat)
        {
            // Shared by both compute entry points. For each cell whose text reads and parses, the
            // value is cast to double, combined with operand, checked for NaN or infinity, rounded
            // by RoundTableNumber, formatted, and written through TryReplaceCalculatedCellText.
            // Only cells whose written text was confirmed are counted.
            int modifiedCount = 0;
            if (selectedCells == null)
            {
                return modifiedCount;
            }

            foreach (Word.Cell selectedCell in selectedCells)
            {
                if (TryGetTableCellText(selectedCell, out var sourceText) && TryParseTableDecimal(sourceText, out var sourceDecimal))
                {
                    double sourceValue = (double)sourceDecimal;
                    double result = sourceValue;
                    // Callers validate op first. A value matching no case would leave result equal
                    // to the source value.
                    switch (op)
                    {
                        case "add": result = sourceValue + operand; break;
                        case "subtract": result = sourceValue - operand; break;
                        case "multiply": result = sourceValue * operand; break;
                        case "divide": result = sourceValue / operand; break;
                    }
                    // A result that overflows, such as 1e308 multiplied by 10, becomes infinity.
                    // That cell is skipped with a warning, so non-numeric text is never written.
                    if (double.IsNaN(result) || double.IsInfinity(result))
                    {
                        LogHelper.Warn("表格选区运算跳过溢出结果的单元格。");
                        continue;
                    }
                    // Rounding happens before formatting, so negative decimals change the value
                    // while the format below shows no decimal places.
                    result = RoundTableNumber(result, decimals);
                    LogHelper.Info("表格选区运算单元格：原值=" + sourceText + "，运算后=" + result.ToString(CultureInfo.InvariantCulture));

                    // Math.Max clamps negative decimals to 0 for the format. Decimals -2 with 1234
                    // rounds to 1200 and prints "1200"; decimals 2 with thousands on prints
                    // "1,234.00".
                    string formatString = (useThousands ? "N" : "F") + Math.Max(decimals, 0);
                    string outputText = result.ToString(formatString, numberFormat);
                    if (TryReplaceCalculatedCellText(selectedCell, outputText))
                    {
                        modifiedCount++;
                    }
                }
            }
            return modifiedCount;
        }

        /// <summary>
        /// 将表格单元格的数字替换为计算后的结果，并在替换后校验显示文本。
        /// 显示文本不一致时，直接改写单元格结束标记之前的范围。
        /// </summary>
        private static bool TryReplaceCalculatedCellText(Word.Cell cell, string outputText)
        {
            // A null cell returns false without touching Word.
            if (cell == null)
            {
                return false;
            }

            if (!WordHelper.TryReplaceCellText(cell, outputText))
            {
                return false;
            }

            // Success is accepted only when the cell, read back through TryGetTableCellText with
            // its trimming, equals outputText ordinally.
            if (TryGetTableCellText(cell, out var currentText) && string.Equals(currentText, outputText, StringComparison.Ordinal))
            {
                return true;
            }

            Word.Range insertionRange = null;
            try
            {
                // A duplicate range is used so moving its end leaves the cell's own range
                // untouched.
                insertionRange = cell.Range.Duplicate;
                // A zero-length range has nothing before the end-of-cell mark to rewrite, so the
                // method gives up.
                if (insertionRange.End - insertionRange.Start < 1)
                {
                    return false;
                }
                // Shrinking by one character leaves the end-of-cell mark outside the range.
                // Setting Text then replaces only the content.
                insertionRange.End -= 1;
                insertionRange.Text = outputText ?? string.Empty;
                // The second write is verified the same way; a mismatch still returns false.
                return TryGetTableCellText(cell, out currentText) && string.Equals(currentText, outputText, StringComparison.Ordinal);
            }
            catch (Exception ex)
            {
                LogHelper.Warn("表格计算结果校正写回失败: " + ex.Message);
                return false;
            }
            finally
            {
                if (insertionRange != null)
                {
                    try { Marshal.ReleaseComObject(insertionRange); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// 按指定小数位保留策略处理表格数字，负数小数位用于直接处理个位、十位、百位、千位。
        /// 例如 decimals 为 -3 时按千位四舍五入。
        /// </summary>
        private static double RoundTableNumber(double value, int decimals)
        {
            // Non-negative decimals go straight to Math.Round with halves rounded away from zero,
            // so 2.5 with 0 places gives 3 and -2.5 gives -3.
            if (decimals >= 0)
            {
                return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
            }
            // Negative decimals scale first. Decimals -3 gives scale 1000, so 12500 becomes 12.5,
            // rounds to 13 and comes back as 13000.
            double scale = Math.Pow(10, -decimals);
            return Math.Round(value / scale, 0, MidpointRounding.AwayFromZero) * scale;
        }

        /// <summary>
        /// Reads a cell's visible text without throwing. A null cell or a COM error gives false
        /// with text left empty. An empty cell gives true with an empty string, so callers must
        /// still parse. The temporary Range is released in every case.
        /// </summary>
        private static bool TryGetTableCellText(Word.Cell cell, out string text)
        {
            text = string.Empty;
            if (cell == null)
            {
                return false;
            }

            Word.Range range = null;
            try
            {
                range = cell.Range;
                // Cell text ends with paragraph and end-of-cell marks, so trailing \r, \n and \a
                // are cut first and ordinary whitespace after; "12.5 \r\a" becomes "12.5".
                text = (range.Text ?? string.Empty).TrimEnd('\r', '\n', '\a').Trim();
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("读取表格单元格内容失败，已跳过该单元格: " + ex.Message);
                return false;
            }
            finally
            {
                if (range != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(range);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Produces display digits by removing full-width and ASCII commas, both ￥ forms, spaces
        /// and non-breaking spaces, so "￥1，234.50" becomes "1234.50". It does not check that the
        /// result is a number; callers pair it with TryParseTableDecimal.
        /// </summary>
        private static string NormalizeTableNumberText(string text)
        {
            return (text ?? string.Empty)
                .Trim()
                .Replace("，", string.Empty)
                .Replace(",", string.Empty)
                .Replace("￥", string.Empty)
                .Replace("¥", string.Empty)
                .Replace(" ", string.Empty)
                .Replace("\u00A0", string.Empty);
        }

        /// <summary>
        /// Differs from NormalizeTableNumberText in one way: commas are kept, with full-width ones
        /// turned into ASCII. TryParseTableDecimal needs their position to decide whether a comma
        /// is a decimal mark or a group separator.
        /// </summary>
        private static string NormalizeTableNumberForParse(string text)
        {
            return (text ?? string.Empty)
                .Trim()
                .Replace("，", ",")
                .Replace("￥", string.Empty)
                .Replace("¥", string.Empty)
                .Replace(" ", string.Empty)
                .Replace("\u00A0", string.Empty);
        }

        /// <summary>
        /// Parses table text into a decimal using a fixed order of rules. Null, blank or unparsable
        /// text returns false with value 0. The two comma rules run before any culture-based parse,
        /// so their outcome does not depend on regional settings.
        /// </summary>
        public static bool TryParseTableDecimal(string text, out decimal value)
        {
            string normalized = NormalizeTableNumberForParse(text);
            value = 0m;
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            int lastComma = normalized.LastIndexOf(',');
            int lastDot = normalized.LastIndexOf('.');
            // A comma with no dot and other than three digits after it is read as a decimal comma.
            // "1,5" becomes 1.5, and earlier commas are dropped, so "1,234,5" becomes 1234.5.
            // "1,234" has three trailing digits and falls through to the culture parses.
            if (lastComma >= 0 && lastDot < 0 && normalized.Length - lastComma - 1 != 3)
            {
                string decimalStyle = normalized.Substring(0, lastComma).Replace(",", string.Empty) + "." + normalized.Substring(lastComma + 1);
                return decimal.TryParse(decimalStyle, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }
            // A comma after a dot means dot grouping with a decimal comma: "1.234,56" loses its
            // dots and has its comma turned into a dot, giving 1234.56.
            if (lastComma > lastDot && lastDot >= 0)
            {
                return decimal.TryParse(normalized.Replace(".", string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }

            const NumberStyles styles = NumberStyles.AllowLeadingWhite
                | NumberStyles.AllowTrailingWhite
                | NumberStyles.AllowLeadingSign
                | NumberStyles.AllowTrailingSign
                | NumberStyles.AllowDecimalPoint
                | NumberStyles.AllowThousands
                | NumberStyles.AllowExponent;

            // The current culture is tried first, so text such as "1,234" is read with that
            // culture's separators. The styles also allow a sign on either side and an exponent,
            // so "5-" and "1e3" parse.
            if (decimal.TryParse(normalized, styles, CultureInfo.CurrentCulture, out value))
            {
                return true;
            }

            // Invariant culture is the second attempt, for text whose dots and commas the current
            // culture reads differently.
            if (decimal.TryParse(normalized, styles, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            // The last resort strips every comma and uses Float styles, which allow a leading
            // sign, a decimal point and an exponent, but no group separators.
            return decimal.TryParse(normalized.Replace(",", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Wraps TryParseTableDecimal for the double-based callers. The decimal-to-double cast can
        /// drop digits beyond double precision.
        /// </summary>
        private static bool TryParseTableNumber(string text, out double value)
        {
            value = 0d;
            if (!TryParseTableDecimal(text, out decimal decimalValue))
            {
                return false;
            }

            value = (double)decimalValue;
            return true;
        }

        /// <summary>
        /// Output helper for column and statistics results. It does no rounding beyond what the
        /// format does, and negative decimals are clamped to 0. So 1234.567 with -1 prints "1235",
        /// and with 2 and thousands on prints "1,234.57".
        /// </summary>
        private static string FormatTableNumber(double value, int decimals, bool useThousands)
        {
            int safeDecimals = Math.Max(0, decimals);
            return useThousands
                ? value.ToString("N" + safeDecimals, CultureInfo.InvariantCulture)
                : value.ToString("F" + safeDecimals, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes colA op colB into colC for every data row of the table containing the selection,
        /// and returns how many cells were written. A null document, a protected document or no
        /// current table returns -1 without changes. Bad column numbers, op or decimals throw.
        /// </summary>
        public static int ComputeColumns(Document doc, int colA, int colB, int colC, string op, int decimals, bool useThousands)
        {
            if (doc == null || doc.Application == null)
            {
                return -1;
            }

            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            {
                return -1;
            }

            Word.Selection selection = doc.Application.Selection;
            Word.Table table = WordHelper.GetCurrentTable(selection);
            if (table == null)
            {
                return -1;
            }
            // These argument checks run after the table is found, so bad arguments outside a table
            // return -1 instead of throwing.
            if (colA < 1 || colB < 1 || colC < 1)
            {
                throw new ArgumentOutOfRangeException("列号必须大于零。");
            }
            if (op != "add" && op != "subtract" && op != "multiply" && op != "divide")
            {
                throw new ArgumentException("不支持的列运算类型：" + op, nameof(op));
            }
            if (decimals < -15 || decimals > 15)
            {
                throw new ArgumentOutOfRangeException(nameof(decimals), "小数位数仅支持 -15 到 15。");
            }

            // The row count is read once, so rows added while the loop runs are not visited.
            int rowCount = table.Rows.Count;
            int computedCount = 0;
            // Cells are looked up by the RowIndex and ColumnIndex they report themselves. A row
            // where any of the three positions has no cell is skipped rather than failing.
            var cellByPosition = new Dictionary<(int r, int c), Word.Cell>();
            Word.Range tableRange = null;
            Word.Cells tableCells = null;
            try
            {
                tableRange = table.Range;
                tableCells = tableRange.Cells;
                // Each cell either stays in the dictionary, which owns it until the final finally,
                // or is released at once when reading its indexes threw.
                foreach (Word.Cell cell in tableCells)
                {
                    bool retained = false;
                    try
                    {
                        cellByPosition[(cell.RowIndex, cell.ColumnIndex)] = cell;
                        retained = true;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        if (!retained) ReleaseOwnedComObject(cell);
                    }
                }
            }
            finally
            {
                // The Cells collection and the table Range are released as soon as the map is
                // built; the cell objects themselves stay alive.
                ReleaseOwnedComObject(tableCells);
                ReleaseOwnedComObject(tableRange);
            }
            // 保存原始选区，稍后恢复
            int oldStart = selection.Start;
            int oldEnd = selection.End;

            Word.Application wordApp = doc.Application;
            Word.UndoRecord undoRecord = wordApp.UndoRecord;
            bool undoStarted = false;
            bool oldScreenUpdating = true;
            try
            {
                oldScreenUpdating = wordApp.ScreenUpdating;
            }
            catch
            {
            }

            try
            {
                undoStarted = TryStartCustomRecord(wordApp, "表格多列运算");
                try
                {
                    wordApp.ScreenUpdating = false;
                }
                catch
                {
                }

                // Row 1 is treated as a header and never computed; with 5 rows, rows 2 to 5 are
                // processed.
                for (int r = 2; r <= rowCount; r++)
                {
                    // A row is processed only when all three positions exist and both A and B
                    // parse. C's current text is ignored and overwritten. With add and decimals 2,
                    // A "1200" and B "34.5" write "1234.50" into C.
                    if (cellByPosition.TryGetValue((r, colA), out var cellA) && cellByPosition.TryGetValue((r, colB), out var cellB) &&
                        cellByPosition.TryGetValue((r, colC), out var cellC) &&
                        TryGetTableCellText(cellA, out var rawA) && TryParseTableNumber(rawA, out var a) &&
                        TryGetTableCellText(cellB, out var rawB) && TryParseTableNumber(rawB, out var b))
                    {
                        double r2;
                        switch (op)
                        {
                            case "add": r2 = a + b; break;
                            case "subtract": r2 = a - b; break;
                            case "multiply": r2 = a * b; break;
                            case "divide":
                                // A zero divisor skips only that row; the remaining rows still
                                // run.
                                if (Math.Abs(b) < double.Epsilon)
                                {
                                    continue;
                                }
                                r2 = a / b;
                                break;
                            default: continue;
                        }

                        // Overflowing results are skipped too, so C only ever receives a finite
                        // number.
                        if (double.IsNaN(r2) || double.IsInfinity(r2))
                        {
                            continue;
                        }
                        // RoundTableNumber is not called here. decimals only shapes the format,
                        // clamped at 0 by FormatTableNumber.
                        string outStr = FormatTableNumber(r2, decimals, useThousands);
                        try
                        {
                            // A write that throws is swallowed so one bad cell does not stop the
                            // later rows.
                            if (WordHelper.TryReplaceCellText(cellC, outStr))
                            {
                                computedCount++;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    wordApp.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                }
                if (undoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }
                // 恢复原始选区
                try
                {
                    selection.SetRange(oldStart, oldEnd);
                }
                catch
                {
                }
                // The mapped cells are released after the selection is restored, and the table
                // last of all.
                foreach (Word.Cell ownedCell in cellByPosition.Values)
                {
                    ReleaseOwnedComObject(ownedCell);
                }
                cellByPosition.Clear();
                ReleaseOwnedComObject(table);
            }

            return computedCount;
        }

        /// <summary>
        /// Collects numbers from one column (rows 2 and below) or from the selected cells, then
        /// reduces them with sum, max, min or avg. The formatted result goes into the first cell of
        /// the current table whose text is "==" or "＝＝". Returns -1 for unusable input or no table,
        /// 0 when nothing was counted or no placeholder was filled, and 1 when the result was
        /// written.
        /// </summary>
        public static int ComputeStatistics(Document doc, string range, int col, string func, int decimals, bool useThousands)
        {
            if (doc == null || doc.Application == null)
            {
                return -1;
            }

            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法写入表格统计结果。", "yellow", 2000);
                return -1;
            }
            // range and func must match exactly and throw ArgumentException otherwise; col matters
            // only for "col".
            if (range != "col" && range != "sel")
            {
                throw new ArgumentException("不支持的统计范围：" + range, nameof(range));
            }
            if (func != "sum" && func != "max" && func != "min" && func != "avg")
            {
                throw new ArgumentException("不支持的统计方式：" + func, nameof(func));
            }
            if (range == "col" && col < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(col), "统计列号必须大于零。");
            }

            Word.Selection selection = doc.Application.Selection;
            List<double> numbers = new List<double>();

            if (range == "col")
            {
                Word.Table table = WordHelper.GetCurrentTable(selection);
                if (table == null)
                {
                    return -1;
                }
                Word.Range tableRange = null;
                Word.Cells tableCells = null;
                try
                {
                    tableRange = table.Range;
                    tableCells = tableRange.Cells;
                    foreach (Word.Cell cell in tableCells)
                    {
                        try
                        {
                            // The header row and other columns are skipped inside the try, so
                            // their cell objects are still released by the finally.
                            if (cell.RowIndex < 2 || cell.ColumnIndex != col) continue;
                            // The "==" placeholder never parses as a number, so a placeholder in
                            // the counted column does not change the result.
                            if (TryGetTableCellText(cell, out var txt) && TryParseTableNumber(txt, out double n))
                            {
                                numbers.Add(n);
                            }
                        }
                        finally
                        {
                            ReleaseOwnedComObject(cell);
                        }
                    }
                }
                finally
                {
                    ReleaseOwnedComObject(tableCells);
                    ReleaseOwnedComObject(tableRange);
                    ReleaseOwnedComObject(table);
                }
            }
            else // sel
            {
                // For "sel", every complete selected cell is read, header cells included.
                var targetCells = WordHelper.GetCompleteSelectedTableCells(selection);

                if (targetCells.Count == 0)
                {
                    WordHelper.ReleaseOwnedTableCells(targetCells);
                    InfoBox.ShowInfoBox("请先在表格中选中至少一个单元格，再执行统计。", "orange", 2000);
                    return -1;
                }

                try
                {
                    foreach (Word.Cell cell in targetCells)
                    {
                        if (TryGetTableCellText(cell, out var txt) && TryParseTableNumber(txt, out double n))
                        {
                            numbers.Add(n);
                        }
                    }
                }
                finally
                {
                    Miravik.Word.Common.WordHelper.ReleaseOwnedTableCells(targetCells);
                }
            }

            // Finding no numeric cell returns 0, which is distinct from the -1 used for unusable
            // input, and nothing is written.
            if (numbers.Count == 0)
            {
                InfoBox.ShowInfoBox("所选单元格中未包含任何可统计的数字。", "orange", 2000);
                return 0; // Return 0 when no numbers found but operation successful
            }

            double result;
            switch (func)
            {
                // Worked example: numbers 10, 20 and 45 give sum 75, max 45, min 10 and avg 25.
                // With decimals 2 and thousands off, avg is written as "25.00".
                case "sum": result = numbers.Sum(); break;
                case "max": result = numbers.Max(); break;
                case "min": result = numbers.Min(); break;
                case "avg": result = numbers.Average(); break;
                default: return -1;
            }

            string outputText = FormatTableNumber(result, decimals, useThousands);

            bool replaced = false;

            // The selection offsets are saved right before the writing phase and restored in its
            // finally.
            int savedStart = selection.Start;
            int savedEnd = selection.End;

            Word.Application wordApp = doc.Application;
            Word.UndoRecord undoRecord = wordApp.UndoRecord;
            bool undoStarted = false;
            bool oldScreenUpdating = true;
            try
            {
                oldScreenUpdating = wordApp.ScreenUpdating;
            }
            catch
            {
            }

            try
            {
                undoStarted = TryStartCustomRecord(wordApp, "表格统计");
                try
                {
                    wordApp.ScreenUpdating = false;
                }
                catch
                {
                }

                // The table is looked up again from the selection, so the placeholder must be in
                // the table containing the selection, even for the "sel" range.
                Word.Table containerTable = WordHelper.GetCurrentTable(selection);
                if (containerTable != null)
                {
                    Word.Range tableRange = null;
                    Word.Cells tableCells = null;
                    try
                    {
                        tableRange = containerTable.Range;
                        tableCells = tableRange.Cells;
                        foreach (Word.Cell c in tableCells)
                        {
                            try
                            {
                                if (!TryGetTableCellText(c, out var txt)) continue;
                                // Both the ASCII and the full-width placeholder are accepted after
                                // the trimming in TryGetTableCellText. Only the first placeholder
                                // that accepts the write is filled.
                                if (txt == "==" || txt == "＝＝")
                                {
                                    if (WordHelper.TryReplaceCellText(c, outputText))
                                    {
                                        replaced = true;
                                        // break leaves the loop, but the inner finally still
                                        // releases the current cell first.
                                        break;
                                    }
                                }
                            }
                            finally
                            {
                                ReleaseOwnedComObject(c);
                            }
                        }
                    }
                    finally
                    {
                        ReleaseOwnedComObject(tableCells);
                        ReleaseOwnedComObject(tableRange);
                        ReleaseOwnedComObject(containerTable);
                    }
                }
            }
            finally
            {
                try
                {
                    wordApp.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                }
                if (undoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }
                try
                {
                    selection.SetRange(savedStart, savedEnd);
                }
                catch
                {
                }
            }

            if (!replaced)
            {
                InfoBox.ShowInfoBox("未在表格中找到==占位符，无法输出统计结果。", "orange", 2000);
            }
            return replaced ? 1 : 0; // Return 1 if replaced, 0 if no placeholder found
        }

        /// <summary>
        /// Reads the table count only to choose a message; no table is selected in either case. The
        /// Tables collection is released right after Count is read.
        /// </summary>
        public static void SelectAllTables(Document doc)
        {
            if (doc == null)
            {
                InfoBox.ShowInfoBox("未检测到活动文档。", "red", 2000);
                return;
            }

            Word.Tables tables = null;
            int tableCount;
            try
            {
                tables = doc.Tables;
                tableCount = tables.Count;
            }
            finally
            {
                try { if (tables != null) Marshal.ReleaseComObject(tables); } catch { }
            }

            if (tableCount == 0)
            {
                InfoBox.ShowInfoBox("当前文档中未发现表格。", "yellow", 2000);
                return;
            }

            // Word/WPS 的普通表格选区是单个连续 Range，无法同时选中多张表格，仅提示改用批量功能。
            InfoBox.ShowInfoBox("Word/WPS 不支持安全地同时选中多张表格。请使用“表格排版”等批量功能，或先选中单张表格处理。", "yellow", 3000);
        }

        /// <summary>
        /// UI version of the three-line style. It validates Word, protection, the selection and the
        /// table, then runs ApplyThreeLineTableStyle inside one undo record with screen updates
        /// off. The original selection is restored afterwards, and a status message appears only
        /// when styling completed. A styling failure is logged and shown, not thrown.
        /// </summary>
        public static void ApplyThreeLineTable(float outerWidth, float innerWidth)
        {
            Word.Application wordApp = WordStaHandler.Instance.GetApplication();
            if (wordApp == null || wordApp.ActiveDocument == null)
            {
                throw new InvalidOperationException("Word 应用程序或文档未初始化");
            }

            if (wordApp.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowWarning("文档受保护，无法设置三线表格。");
                return;
            }

            Word.Selection originalSelection = wordApp.Selection;
            if (originalSelection == null)
            {
                InfoBox.ShowWarning("未检测到活动 Word 选区。");
                return;
            }
            Word.Range originalSelectionRange = null;
            Word.Range liveOriginalSelectionRange = null;
            try
            {
                // A Duplicate of the selection's range is kept as an independent Range that can be
                // selected again in the finally. The live range is released immediately.
                liveOriginalSelectionRange = originalSelection.Range;
                originalSelectionRange = liveOriginalSelectionRange.Duplicate;
            }
            finally
            {
                try { if (liveOriginalSelectionRange != null) Marshal.ReleaseComObject(liveOriginalSelectionRange); } catch { }
            }

            // The duplicate is also released on the no-table path, because the main finally is not
            // reached from here.
            Word.Table table = WordHelper.GetCurrentTable(originalSelection);
            if (table == null)
            {
                ReleaseOwnedComObject(originalSelectionRange);
                InfoBox.ShowInfoBox("请先将光标定位到表格内或选中一张表格。", "yellow", 2000);
                return;
            }

            Word.UndoRecord undoRecord = wordApp.UndoRecord;
            bool undoStarted = false;
            bool oldScreenUpdating = true;
            try
            {
                oldScreenUpdating = wordApp.ScreenUpdating;
            }
            catch
            {
            }
            bool createdThreeLine = false;
            try
            {
                undoStarted = TryStartCustomRecord(wordApp, "设置三线表格");

                try
                {
                    wordApp.ScreenUpdating = false;
                }
                catch
                {
                }

                // 将磅值转换为Word线宽枚举值
                Word.WdLineWidth outerLineWidth = ConvertPointsToLineWidth(outerWidth);
                // Both widths snap to Word's fixed line widths; 1.2 points becomes 1.5 pt and 0.6
                // becomes 0.75 pt.
                Word.WdLineWidth innerLineWidth = ConvertPointsToLineWidth(innerWidth);

                ApplyThreeLineTableStyle(table, outerLineWidth, innerLineWidth);
                // createdThreeLine is set only after the style call returns, so the status message
                // below is skipped when it threw.
                createdThreeLine = true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("设置三线表格失败", ex);
                InfoBox.ShowError("设置失败：" + ex.Message);
            }
            finally
            {
                try
                {
                    wordApp.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                }
                if (undoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }
                try
                {
                    if (originalSelectionRange != null)
                    {
                        // Selecting the saved duplicate puts the cursor back where the user had
                        // it; failures are ignored.
                        originalSelectionRange.Select();
                    }
                }
                catch
                {
                }
                ReleaseOwnedComObject(originalSelectionRange);
                ReleaseOwnedComObject(table);
            }

            if (createdThreeLine)
            {
                string msg = "已完成";
                // Writes the same text to Word's status bar and to an info box.
                wordApp.StatusBar = msg;
                InfoBox.ShowInfo(msg);
            }
        }

        /// <summary>
        /// 无界面模式下将光标所在表格设为三线表，参数沿用与有界面模式相同的点值。
        /// </summary>
        public static System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JToken> ApplyThreeLineTableNoUiAsync(float outerWidth, float innerWidth)
        {
            // NoUi wrapper. The core throws InvalidOperationException for protection, a missing
            // selection or no table, and this catch turns those and any COM error into a false
            // token carrying the exception's message.
            return WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var wordApp = WordStaHandler.Instance.GetApplication();
                if (wordApp == null || wordApp.ActiveDocument == null)
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "Word 应用程序或文档未初始化"));
                }
                try
                {
                    ApplyThreeLineTableCore(wordApp, outerWidth, innerWidth);
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(true, "三线表已应用完成。"));
                }
                catch (Exception ex)
                {
                    LogHelper.Error("三线表（无交互）失败", ex);
                    return Newtonsoft.Json.Linq.JToken.FromObject(new h<bool, string>(false, "三线表设置失败：" + ex.Message));
                }
            });
        }

        /// <summary>
        /// 在 STA 线程中执行，无弹窗依赖。内部逻辑与 ApplyThreeLineTable 一致。
        /// </summary>
        private static void ApplyThreeLineTableCore(Word.Application app, float outerWidth, float innerWidth)
        {
            // Every precondition here throws instead of showing a box, so the NoUi wrapper can
            // report it as a token.
            if (app.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
            {
                throw new InvalidOperationException("文档受保护，无法设置三线表格。");
            }
            Word.Selection originalSelection = app.Selection;
            if (originalSelection == null)
            {
                throw new InvalidOperationException("未检测到活动 Word 选区。");
            }
            Word.Table table = Miravik.Word.Common.WordHelper.GetCurrentTable(originalSelection);
            if (table == null)
            {
                throw new InvalidOperationException("请先将光标定位到表格内或选中一张表格。");
            }
            Word.UndoRecord undoRecord = app.UndoRecord;
            bool undoStarted = false;
            bool oldScreenUpdating = true;
            try { oldScreenUpdating = app.ScreenUpdating; } catch {}
            try
            {
                undoStarted = TryStartCustomRecord(app, "设置三线表格（无交互）");
                try { app.ScreenUpdating = false; } catch {}
                Word.WdLineWidth outerLineWidth = ConvertPointsToLineWidth(outerWidth);
                Word.WdLineWidth innerLineWidth = ConvertPointsToLineWidth(innerWidth);
                ApplyThreeLineTableStyle(table, outerLineWidth, innerLineWidth);
            }
            finally
            {
                try { app.ScreenUpdating = oldScreenUpdating; } catch { }
                if (undoStarted) { try { undoRecord.EndCustomRecord(); } catch { } }
                ReleaseOwnedComObject(table);
            }
        }

        /// <summary>
        /// Produces a three-line table. All borders are cleared first; then the top edge and the
        /// table's bottom edge get outerLineWidth, and the first row's bottom edge gets
        /// innerLineWidth, all as single lines.
        /// </summary>
        private static void ApplyThreeLineTableStyle(Word.Table table, Word.WdLineWidth outerLineWidth, Word.WdLineWidth innerLineWidth)
        {
            // Every WdBorderType value is set to none, including diagonals and inside lines. A
            // border type the table rejects throws COMException, which is logged and skipped so
            // the rest still clear.
            foreach (Word.WdBorderType borderType in Enum.GetValues(typeof(Word.WdBorderType)))
            {
                Word.Border border = null;
                try
                {
                    border = table.Borders[borderType];
                    border.LineStyle = Word.WdLineStyle.wdLineStyleNone;
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    LogHelper.Warn(string.Format("清除表格边框 {0} 时跳过：{1}", borderType, ex.Message));
                }
                finally
                {
                    ReleaseOwnedComObject(border);
                }
            }

            try
            {
                // AllowAutoFit is turned off before the lines are drawn; a failure is only logged.
                table.AllowAutoFit = false;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                LogHelper.Warn("关闭表格自动调整失败：" + ex.Message);
            }

            // Order: outer top, then the header row's bottom edge with the inner width, then the
            // outer bottom.
            SetTableBorder(table, Word.WdBorderType.wdBorderTop, outerLineWidth);
            if (table.Rows.Count >= 1)
            {
                Word.Row headerRow = null;
                Word.Border headerBottomBorder = null;
                try
                {
                    headerRow = table.Rows[1];
                    // The header line comes from the first row's own Borders, not from the table's
                    // inside horizontal border, so only the line under row 1 is drawn.
                    headerBottomBorder = headerRow.Borders[Word.WdBorderType.wdBorderBottom];
                    headerBottomBorder.LineStyle = Word.WdLineStyle.wdLineStyleSingle;
                    headerBottomBorder.LineWidth = innerLineWidth;
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    LogHelper.Warn("设置表头下边框失败：" + ex.Message);
                }
                finally
                {
                    ReleaseOwnedComObject(headerBottomBorder);
                    ReleaseOwnedComObject(headerRow);
                }
            }
            SetTableBorder(table, Word.WdBorderType.wdBorderBottom, outerLineWidth);
        }

        /// <summary>
        /// Shorthand for a single solid line.
        /// </summary>
        private static void SetTableBorder(Word.Table table, Word.WdBorderType borderType, Word.WdLineWidth lineWidth)
        {
            SetTableBorder(table, borderType, Word.WdLineStyle.wdLineStyleSingle, lineWidth);
        }

        /// <summary>
        /// Sets one table border's style and width. A COMException is logged and swallowed, and the
        /// Border object is released either way.
        /// </summary>
        private static void SetTableBorder(Word.Table table, Word.WdBorderType borderType, Word.WdLineStyle lineStyle, Word.WdLineWidth lineWidth)
        {
            Word.Border border = null;
            try
            {
                border = table.Borders[borderType];
                border.LineStyle = lineStyle;
                border.LineWidth = lineWidth;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                LogHelper.Warn(string.Format("设置表格边框 {0} 失败：{1}", borderType, ex.Message));
            }
            finally
            {
                ReleaseOwnedComObject(border);
            }
        }

        /// <summary>
        /// 表格样式一：去除左右外边框；上下外边框 1.5 磅；内部横线与竖线 0.5 磅。
        /// </summary>
        public static void ApplyTableStyleOne()
        {
            ApplySelectedTableStyle("表格样式", delegate(Word.Table table)
            {
                SetTableBorder(table, Word.WdBorderType.wdBorderLeft, Word.WdLineStyle.wdLineStyleNone, Word.WdLineWidth.wdLineWidth050pt);
                SetTableBorder(table, Word.WdBorderType.wdBorderRight, Word.WdLineStyle.wdLineStyleNone, Word.WdLineWidth.wdLineWidth050pt);
                SetTableBorder(table, Word.WdBorderType.wdBorderTop, Word.WdLineStyle.wdLineStyleSingle, Word.WdLineWidth.wdLineWidth150pt);
                SetTableBorder(table, Word.WdBorderType.wdBorderBottom, Word.WdLineStyle.wdLineStyleSingle, Word.WdLineWidth.wdLineWidth150pt);
                SetTableBorder(table, Word.WdBorderType.wdBorderHorizontal, Word.WdLineStyle.wdLineStyleSingle, Word.WdLineWidth.wdLineWidth050pt);
                SetTableBorder(table, Word.WdBorderType.wdBorderVertical, Word.WdLineStyle.wdLineStyleSingle, Word.WdLineWidth.wdLineWidth050pt);
            });
        }

        /// <summary>
        /// 表格样式二：以 0.5 磅线宽设置表格外边框为实线，内部横线与竖线为点线。
        /// </summary>
        public static void ApplyThinLineTableStyle()
        {
            // Outer edges are single lines and inside lines dotted, all at 0.5 pt.
            ApplySelectedTableStyle("细线表格样式", delegate(Word.Table table)
            {
                SetTableBorder(table, Word.WdBorderType.wdBorderLeft, Word.WdLineStyle.wdLineStyleSingle, Word.WdLineWidth.wdLineWidth050pt);
                SetTableBorder(table, Word.WdBorderType.wdBorderRight, Word.WdLineStyle.wdLineStyleSingle, Word.WdLineWidth.wdLineWidth050pt);
                SetTableBorder(table, Word.WdBorderType.wdBorderTop, Word.WdLineStyle.wdLineStyleSingle, Word.WdLineWidth.wdLineWidth050pt);
                SetTableBorder(table, Word.WdBorderType.wdBorderBottom, Word.WdLineStyle.wdLineStyleSingle, Word.WdLineWidth.wdLineWidth050pt);
                SetTableBorder(table, Word.WdBorderType.wdBorderHorizontal, Word.WdLineStyle.wdLineStyleDot, Word.WdLineWidth.wdLineWidth050pt);
                SetTableBorder(table, Word.WdBorderType.wdBorderVertical, Word.WdLineStyle.wdLineStyleDot, Word.WdLineWidth.wdLineWidth050pt);
            });
        }

        /// <summary>
        /// 在保留光标或选区的前提下，对当前表格应用同一事务内的边框修改。
        /// </summary>
        private static void ApplySelectedTableStyle(string undoName, Action<Word.Table> apply)
        {
            // Common frame for the two fixed styles. It validates Word, protection, the selection
            // and the table, then runs apply between a custom undo record named undoName and a
            // restored ScreenUpdating. Exceptions from apply are not caught here; they reach the
            // caller after the finally releases the table.
            Word.Application wordApp = WordStaHandler.Instance.GetApplication();
            if (wordApp == null || wordApp.ActiveDocument == null)
            {
                throw new InvalidOperationException("Word 应用程序或文档未初始化。");
            }

            if (wordApp.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法设置表格样式。", "yellow", 2000);
                return;
            }

            Word.Selection selection = wordApp.Selection;
            if (selection == null)
            {
                InfoBox.ShowInfoBox("未检测到活动 Word 选区。", "yellow", 2000);
                return;
            }

            Word.Table table = WordHelper.GetCurrentTable(selection);
            if (table == null)
            {
                InfoBox.ShowInfoBox("请先将光标定位到表格内或选中一张表格。", "yellow", 2000);
                return;
            }

            bool undoStarted = false;
            bool oldScreenUpdating = true;
            try
            {
                try
                {
                    oldScreenUpdating = wordApp.ScreenUpdating;
                }
                catch
                {
                }
                try
                {
                    wordApp.UndoRecord.StartCustomRecord(undoName);
                    undoStarted = true;
                }
                catch
                {
                }
                try
                {
                    wordApp.ScreenUpdating = false;
                }
                catch
                {
                }

                apply(table);
            }
            finally
            {
                try
                {
                    wordApp.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                }
                if (undoStarted)
                {
                    try
                    {
                        wordApp.UndoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }
                ReleaseOwnedComObject(table);
            }
        }

        /// <summary>
        /// 对当前选中表格区域中的数字按指定小数位四舍五入，返回成功处理的单元格数。
        /// </summary>
        public static int RoundSelectedTableNumbers(int decimals)
        {
            // Rounds each numeric selected cell with RoundTableNumber, writes it back and returns
            // the number of cells written. A protected document or an empty selection shows a box
            // and returns 0; Word not ready throws.
            Word.Application wordApp = WordStaHandler.Instance.GetApplication();
            if (wordApp == null || wordApp.ActiveDocument == null)
            {
                throw new InvalidOperationException("Word 应用程序或文档未初始化。");
            }

            if (wordApp.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法处理表格数字。", "yellow", 2000);
                return 0;
            }

            var targetCells = WordHelper.GetCompleteSelectedTableCells(wordApp.Selection);
            if (targetCells.Count == 0)
            {
                InfoBox.ShowInfoBox("请先在文档中选中需要处理的表格区域。", "yellow", 2000);
                WordHelper.ReleaseOwnedTableCells(targetCells);
                return 0;
            }

            int modifiedCount = 0;
            bool undoStarted = false;
            bool oldScreenUpdating = true;
            try
            {
                try
                {
                    oldScreenUpdating = wordApp.ScreenUpdating;
                }
                catch
                {
                }
                try
                {
                    wordApp.UndoRecord.StartCustomRecord("表格数字四舍五入");
                    undoStarted = true;
                }
                catch
                {
                }
                try
                {
                    wordApp.ScreenUpdating = false;
                }
                catch
                {
                }

                foreach (Word.Cell cell in targetCells)
                {
                    // The per-cell try means a failing cell is logged and skipped while the loop
                    // continues.
                    try
                    {
                        if (!TryGetTableCellText(cell, out var rawText) || !TryParseTableNumber(rawText, out var value))
                        {
                            continue;
                        }

                        double rounded = RoundTableNumber(value, decimals);
                        // Non-negative decimals keep that many places, so 3.14159 with 2 writes
                        // "3.14" and 7 with 2 writes "7.00". Negative decimals write a whole
                        // number, so 1549 with -2 writes "1500".
                        string outputText = decimals >= 0
                            ? rounded.ToString("F" + decimals, CultureInfo.InvariantCulture)
                            : rounded.ToString("F0", CultureInfo.InvariantCulture);
                        if (WordHelper.TryReplaceCellText(cell, outputText))
                        {
                            modifiedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn("表格数字四舍五入跳过一个无法处理的单元格: " + ex.Message);
                    }
                }
            }
            finally
            {
                try
                {
                    wordApp.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                }
                if (undoStarted)
                {
                    try
                    {
                        wordApp.UndoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }
                WordHelper.ReleaseOwnedTableCells(targetCells);
            }

            return modifiedCount;
        }

        /// <summary>
        /// Snaps a point value up to the next fixed Word line width. 0.3 maps to 0.5 pt, 2.0 to
        /// 2.25 pt, anything over 4.5 to 6 pt, and zero or negative values to 0.25 pt.
        /// </summary>
        private static Word.WdLineWidth ConvertPointsToLineWidth(float points)
        {
            // 将磅值映射到最接近的Word线宽枚举值
            if (points <= 0.25f) return Word.WdLineWidth.wdLineWidth025pt;
            if (points <= 0.5f) return Word.WdLineWidth.wdLineWidth050pt;
            if (points <= 0.75f) return Word.WdLineWidth.wdLineWidth075pt;
            if (points <= 1.0f) return Word.WdLineWidth.wdLineWidth100pt;
            if (points <= 1.5f) return Word.WdLineWidth.wdLineWidth150pt;
            if (points <= 2.25f) return Word.WdLineWidth.wdLineWidth225pt;
            if (points <= 3.0f) return Word.WdLineWidth.wdLineWidth300pt;
            if (points <= 4.5f) return Word.WdLineWidth.wdLineWidth450pt;
            return Word.WdLineWidth.wdLineWidth600pt;
        }

        /// <summary>
        /// 将当前文档中的表格导出为独立 Word 文档并返回是否完整成功。
        /// </summary>
        /// <param name="outputDir">导出文件所在目录，调用方应提前确保该目录可写。</param>
        public static bool ExportEachTable(string outputDir)
        {
            // Saves each table of the active document as its own .docx in outputDir, never
            // overwriting existing files. Each table goes through the clipboard into a new blank
            // document, which is saved, checked on disk and closed without saving. A failure on
            // one table is counted and logged and the loop moves on. The method returns true only
            // when no table failed.
            Word.Application app = WordStaHandler.Instance.GetApplication();
            Word.Document doc = app?.ActiveDocument;
            if (doc == null)
            {
                InfoBox.ShowInfoBox("未检测到活动 Word 文档。", "red", 3000);
                return false;
            }

            if (string.IsNullOrWhiteSpace(outputDir) || !System.IO.Directory.Exists(outputDir))
            {
                InfoBox.ShowInfoBox("导出文件夹不存在，请重新选择。", "red", 3000);
                return false;
            }

            if (doc.Tables.Count == 0)
            {
                InfoBox.ShowInfoBox("当前文档中未发现任何表格。", "yellow", 2500);
                return false;
            }

            try
            {
                // The base name is the document name without its extension, with invalid file-name
                // characters replaced by underscores.
                string baseName = SanitizeExportFileName(System.IO.Path.GetFileNameWithoutExtension(doc.Name));
                int tableCount = doc.Tables.Count;
                int exportedCount = 0;
                int failedCount = 0;
                for (int i = 1; i <= tableCount; i++)
                {
                    // For a document named Report.docx, the third table goes to "Report-表格3.docx".
                    string newDocFileName = $"{baseName}-表格{i}.docx";
                    string newDocPath = System.IO.Path.Combine(outputDir, newDocFileName);
                    // 不覆盖既有文件；同名时自动追加序号
                    if (System.IO.File.Exists(newDocPath))
                    {
                        // On a name clash a counter is inserted before the extension:
                        // "Report-表格3(1).docx", then "(2)", until a free name is found.
                        string nameOnly = System.IO.Path.GetFileNameWithoutExtension(newDocPath);
                        string ext = System.IO.Path.GetExtension(newDocPath);
                        int suffix = 1;
                        string uniquePath;
                        do
                        {
                            string uniqueName = $"{nameOnly}({suffix}){ext}";
                            uniquePath = System.IO.Path.Combine(outputDir, uniqueName);
                            suffix++;
                        } while (System.IO.File.Exists(uniquePath));
                        newDocPath = uniquePath;
                    }

                    Word.Document newDoc = null;
                    Word.Table table = null;
                    Word.Range tableRange = null;
                    Word.Range targetRange = null;
                    try
                    {
                        // Each table is fetched by index from the source document. Copy replaces
                        // the clipboard's contents, and the paste into the new document's Content
                        // follows it.
                        newDoc = doc.Application.Documents.Add();
                        table = doc.Tables[i];
                        tableRange = table.Range;
                        tableRange.Copy();

                        targetRange = newDoc.Content;
                        targetRange.Paste();

                        // IsExportFileReady runs after SaveAs2, so a save that leaves no file or
                        // an empty file throws IOException and is counted as a failure.
                        newDoc.SaveAs2(newDocPath);
                        if (!IsExportFileReady(newDocPath))
                        {
                            throw new System.IO.IOException("表格导出文件未生成：" + newDocPath);
                        }
                        exportedCount++;
                    }
                    catch (Exception ex)
                    {
                        failedCount++;
                        LogHelper.Warn($"导出表格 {i} 失败: {ex.Message}");
                    }
                    finally
                    {
                        ReleaseOwnedComObject(targetRange);
                        ReleaseOwnedComObject(tableRange);
                        ReleaseOwnedComObject(table);
                        // The temporary document is closed with saveChanges false after it has
                        // been saved, and it is released even if Close fails.
                        if (newDoc != null)
                        {
                            try
                            {
                                object saveChanges = false;
                                object originalFormat = Type.Missing;
                                object routeDocument = Type.Missing;
                                newDoc.Close(ref saveChanges, ref originalFormat, ref routeDocument);
                            }
                            catch (Exception closeEx)
                            {
                                LogHelper.Warn("关闭表格导出临时文档失败: " + closeEx.Message);
                            }
                            finally
                            {
                                ReleaseOwnedComObject(newDoc);
                            }
                        }
                    }
                }
                LogHelper.Info($"表格独立导出完成：成功 {exportedCount} 个，失败 {failedCount} 个，目录: {outputDir}");
                if (failedCount == 0)
                {
                    InfoBox.ShowInfoBox($"已成功导出 {exportedCount} 个表格，且不覆盖已有文件。", "blue", 2000);
                }
                else
                {
                    InfoBox.ShowInfoBox($"表格导出完成：成功 {exportedCount} 个，失败 {failedCount} 个，请查看日志。", "yellow", 3000);
                }
                // Partial success returns false, which ExportTablesNoUiCore turns into its generic
                // not-finished token.
                return failedCount == 0;
            }
            catch (Exception ex)
            {
                LogHelper.Error("导出表格为单独Word文档失败: " + ex.Message, ex);
                InfoBox.ShowInfoBox("导出失败: " + ex.Message, "red", 3000);
                return false;
            }
        }

        /// <summary>
        /// 将用户提供的原始名称规范化为可在 Windows 和 WPS 中使用的导出文件名。
        /// </summary>
        private static string SanitizeExportFileName(string fileName)
        {
            // Blank names become "Word文档". Otherwise each character from
            // Path.GetInvalidFileNameChars is replaced with '_', so "a:b?" becomes "a_b_".
            string safeName = string.IsNullOrWhiteSpace(fileName) ? "Word文档" : fileName.Trim();
            foreach (char invalidChar in System.IO.Path.GetInvalidFileNameChars())
            {
                safeName = safeName.Replace(invalidChar, '_');
            }
            return string.IsNullOrWhiteSpace(safeName) ? "Word文档" : safeName;
        }

        /// <summary>
        /// 对当前选定的表格单元格就地填充序号。
        /// </summary>
        public static void NumberTables(TableNumberingType type, int startIndex)
        {
            // UI version of the numbering. It always inserts without clearing content, uses
            // startIndex as given without clamping, and reports a full or partial fill through
            // InfoBox.
            Word.Application wordApp = WordStaHandler.Instance.GetApplication();
            if (wordApp == null || wordApp.ActiveDocument == null)
            {
                throw new InvalidOperationException("Word 应用程序或文档未初始化");
            }

            if (wordApp.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法填充表格序号。", "yellow", 2000);
                return;
            }

            Word.Document doc = wordApp.ActiveDocument;
            var targetCells = WordHelper.GetCompleteSelectedTableCells(wordApp.Selection);
            int selectedCellCount = targetCells.Count;

            if (selectedCellCount == 0)
            {
                InfoBox.ShowInfoBox("未选中任何单元格，请拖动鼠标选中整个单元格。", "yellow", 2000);
                WordHelper.ReleaseOwnedTableCells(targetCells);
                return;
            }

            Word.UndoRecord undoRecord = wordApp.UndoRecord;
            bool undoStarted = false;
            bool oldScreenUpdating = true;
            try
            {
                try { oldScreenUpdating = wordApp.ScreenUpdating; }
                catch { }
                undoStarted = TryStartCustomRecord(wordApp, "表格序号");
                try
                {
                    wordApp.ScreenUpdating = false;
                }
                catch
                {
                }
                // Example: all 4 cells filled from 1 reports 1 到 4 in blue; 3 of 4 filled reports
                // 3/4 in yellow.
                int filled = FillCellsWithNumbers(targetCells, startIndex, type, false);
                InfoBox.ShowInfoBox(filled == selectedCellCount
                        ? string.Format("已填充 {0} 个单元格，序号从 {1} 到 {2}。", filled, startIndex, startIndex + filled - 1)
                        : string.Format("已填充 {0}/{1} 个单元格；字段、超链接或受保护单元格已跳过。", filled, selectedCellCount),
                    filled == selectedCellCount ? "blue" : "yellow", 2000);
            }
            catch (Exception ex)
            {
                LogHelper.Error("填充序号时出错", ex);
                InfoBox.ShowInfoBox("填充序号时出错: " + ex.Message, "red", 3000);
            }
            finally
            {
                try
                {
                    wordApp.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                }
                if (undoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }
                WordHelper.ReleaseOwnedTableCells(targetCells);
            }
        }

        /// <summary>
        /// Builds count consecutive labels from startIndex with FormatNumber. startIndex 9 and
        /// count 3 with Circled gives ⑨, ⑩ and ⑪.
        /// </summary>
        private static string[] GenerateNumberArray(int startIndex, int count, TableNumberingType type)
        {
            string[] numbers = new string[count];
            for (int i = 0; i < count; i++)
            {
                numbers[i] = FormatNumber(startIndex + i, type);
            }
            return numbers;
        }

        /// <summary>
        /// 填充表格序号 - 将生成的序号依次填入对应的表格单元格，返回成功填充的数量。
        /// </summary>
        private static int FillCellsWithNumbers(IList<Word.Cell> cells, int startIndex, TableNumberingType type, bool clearOriginalData = false)
        {
            // Fills cells in list order and returns how many received a number. Each cell runs in
            // its own try, so an exception skips only that cell.
            int filledCount = 0;
            if (cells == null)
            {
                return filledCount;
            }

            for (int i = 0; i < cells.Count; i++)
            {
                try
                {
                    Word.Cell cell = cells[i];
                    // Labels come from startIndex plus filledCount, not the loop index, so a
                    // refused cell does not use up a number. With start 1 and the second of three
                    // cells refused, the others get 1 and 2.
                    string numberText = FormatNumber(startIndex + filledCount, type);
                    // clearOriginalData chooses between replacing the cell content with
                    // TryReplaceNumberingCellText and inserting through
                    // WordHelper.TryInsertCellText.
                    bool wasFilled = clearOriginalData
                        ? TryReplaceNumberingCellText(cell, numberText)
                        : WordHelper.TryInsertCellText(cell, numberText, true);
                    if (wasFilled)
                    {
                        filledCount++;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("填充表格序号时跳过单元格：" + ex.Message);
                }
            }
            return filledCount;
        }

        /// <summary>
        /// Replaces a cell's whole content with numberText. Cells with fields or hyperlinks return
        /// false untouched. Trailing end-of-cell and paragraph marks are trimmed off the range
        /// first, so the write does not cover them.
        /// </summary>
        private static bool TryReplaceNumberingCellText(Word.Cell cell, string numberText)
        {
            Word.Range cellRange = null;
            Word.Range trimRange = null;
            try
            {
                cellRange = cell.Range.Duplicate;
                if (Miravik.Word.Common.WordHelper.RangeContainsFieldsOrHyperlinks(cellRange))
                {
                    return false;
                }
                trimRange = cellRange.Duplicate;
                // Walks back one character at a time while the last character is only \r or \a. A
                // cell holding "12\r\a" ends with the range covering just "12". An empty read also
                // stops the loop.
                while (cellRange.End > cellRange.Start)
                {
                    trimRange.SetRange(cellRange.End - 1, cellRange.End);
                    string trailing = trimRange.Text;
                    if (string.IsNullOrEmpty(trailing) || trailing.Trim('\r', '\a').Length != 0)
                    {
                        break;
                    }
                    cellRange.End = trimRange.Start;
                }
                // Setting Text on the trimmed range replaces all remaining content, earlier
                // paragraphs included, with the number.
                cellRange.Text = numberText;
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("清空并填充表格序号失败: " + ex.Message);
                return false;
            }
            finally
            {
                if (trimRange != null)
                {
                    try { Marshal.ReleaseComObject(trimRange); } catch { }
                }
                if (cellRange != null)
                {
                    try { Marshal.ReleaseComObject(cellRange); } catch { }
                }
            }
        }

        /// <summary>
        /// 格式化数字 - 根据类型将数字转换为相应格式字符串。
        /// 支持多种数字格式：阿拉伯数字、中文数字、圆圈数字等。
        /// </summary>
        private static string FormatNumber(int index, TableNumberingType type)
        {
            // Enum values outside the listed cases fall back to plain digits.
            switch (type)
            {
                case TableNumberingType.Arabic:
                    return index.ToString();
                case TableNumberingType.Chinese:
                    return ToChineseNumeral(index);
                case TableNumberingType.Circled:
                    // Outside 1 to 20 the circled style falls back to digits, so 21 gives "21",
                    // while 3 gives code point 9314.
                    if (index < 1 || index > 20) return index.ToString();
                    // ① ② ③ ... ⑳ 对应数字 9312 ~ 9331
                    return char.ConvertFromUtf32(9312 + index - 1);
                case TableNumberingType.ParenthesizedArabic:
                    // The parentheses are full-width characters, so 7 gives "（7）".
                    return $"（{index}）";
                case TableNumberingType.ParenthesizedChinese:
                    return $"（{ToChineseNumeral(index)}）";
                default:
                    return index.ToString();
            }
        }

        /// <summary>
        /// 将数字转换为中文数字格式
        /// 支持转换为中文数字（如：一、二、三、十、一百等）
        /// </summary>
        private static string ToChineseNumeral(int num)
        {
            // Negative values keep their digits and 0 gives "零". Values of 1000 or more are
            // returned as digits at the end.
            if (num < 0) return num.ToString();
            if (num == 0) return "零";

            string[] cnNumbers = { "", "一", "二", "三", "四", "五", "六", "七", "八", "九" };

            if (num <= 10)
            {
                return num == 10 ? "十" : cnNumbers[num];
            }
            else if (num < 100)
            {
                int ten = num / 10;
                int unit = num % 10;
                // Teens drop the leading one, so 11 gives "十一"; 25 gives "二十五" and 30 gives "三十".
                if (ten == 1) return "十" + (unit > 0 ? cnNumbers[unit] : "");
                return cnNumbers[ten] + "十" + (unit > 0 ? cnNumbers[unit] : "");
            }
            else if (num < 1000) // 扩展支持百
            {
                int hundred = num / 100;
                int rest = num % 100;
                string res = cnNumbers[hundred] + "百";
                if (rest == 0) return res;
                // A single-digit remainder inserts "零", so 105 gives "一百零五". Larger remainders
                // recurse, so 125 gives "一百二十五".
                if (rest < 10) return res + "零" + cnNumbers[rest];
                return res + ToChineseNumeral(rest);
            }
            // 对于千及以上的大数字，直接保留阿拉伯数字
            return num.ToString();
        }

        /// <summary>
        /// 将表格中的金额转换为大写金额格式
        /// </summary>
        public static void ConvertAmountToUpperInTable(Document doc)
        {
            // Rewrites each numeric selected cell with the text RMBHelper.GetCnString returns for
            // the parsed amount, inside one undo record. A caught exception shows an error and
            // returns before the summary. Otherwise the box is blue only when every selected cell
            // was converted.
            if (doc == null || doc.Application == null) return;

            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法转换表格金额。", "yellow", 2000);
                return;
            }

            var targetCells = Miravik.Word.Common.WordHelper.GetCompleteSelectedTableCells(doc);
            
            if (targetCells.Count == 0) 
            {
                InfoBox.ShowInfoBox("请先选中表格单元格。", "blue", 2000);
                Miravik.Word.Common.WordHelper.ReleaseOwnedTableCells(targetCells);
                return;
            }

            Word.Application app = doc.Application;
            Word.UndoRecord undoRecord = app.UndoRecord;
            bool undoStarted = false;

            bool oldScreenUpdating = true;

            try
            {
                oldScreenUpdating = app.ScreenUpdating;
            }
            catch { }

            int modifiedCount = 0;
            try
            {
                undoStarted = TryStartCustomRecord(app, "表格金额转大写");

                // 禁用屏幕更新以提高性能
                try { app.ScreenUpdating = false; } catch { }

                // Each cell is read, parsed with TryParseTableDecimal and passed on as
                // decimal.ToString() text. Cells that fail any step are left unchanged and not
                // counted.
                foreach (Word.Cell cell in targetCells)
                {
                    // 获取单元格文本
                    if (TryGetTableCellText(cell, out var rawText))
                    {
                        // 尝试解析为数字
                        if (TryParseTableDecimal(rawText, out var amount))
                        {
                            // 转换为大写金额
                            string upperAmount = Miravik.Common.RMBHelper.GetCnString(amount.ToString());
                            
                            // 替换单元格内容
                            if (Miravik.Word.Common.WordHelper.TryReplaceCellText(cell, upperAmount))
                            {
                                modifiedCount++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
                LogHelper.Error("表格金额转大写失败: " + ex.Message, ex);
                InfoBox.ShowInfoBox("转换失败: " + ex.Message, "red", 3000);
                return;
            }
            finally
            {
                // 恢复屏幕更新
                try { app.ScreenUpdating = oldScreenUpdating; } catch { }
                if (undoStarted) { try { undoRecord.EndCustomRecord(); } catch { } }
                Miravik.Word.Common.WordHelper.ReleaseOwnedTableCells(targetCells);
            }
            
            // The summary compares against the number of selected cells, so a single non-numeric
            // cell turns the box yellow.
            InfoBox.ShowInfoBox(modifiedCount == targetCells.Count
                ? string.Format("选中单元格中的金额已转换为大写，共处理 {0} 个单元格。", modifiedCount)
                : string.Format("已转换 {0}/{1} 个单元格；非数字、字段、超链接或受保护单元格已跳过。", modifiedCount, targetCells.Count),
                modifiedCount == targetCells.Count ? "blue" : "yellow", 2500);
        }

        /// <summary>
        /// 导出每个表格为单独的Word文档
        /// </summary>
        public static bool ExportEachTableToWord(string outputDir)
        {
            // 调用已有的 ExportEachTable 方法
            return ExportEachTable(outputDir);
        }

        /// <summary>
        /// 导出所有表格到单个Word文档
        /// </summary>
        public static bool ExportTablesToSingleWord(string outputDir)
        {
            // Combines all tables into one new document named after the source plus "-所有表格.docx",
            // with GetUniqueFilePath preventing overwrites. Any failure aborts the whole export
            // and returns false, unlike the per-table counting in ExportEachTable.
            Word.Application app = WordStaHandler.Instance.GetApplication();
            Word.Document doc = app?.ActiveDocument;
            if (doc == null)
            {
                InfoBox.ShowInfoBox("未检测到活动 Word 文档。", "red", 3000);
                return false;
            }

            if (string.IsNullOrWhiteSpace(outputDir) || !System.IO.Directory.Exists(outputDir))
            {
                InfoBox.ShowInfoBox("导出文件夹不存在，请重新选择。", "red", 3000);
                return false;
            }

            int tableCount = doc.Tables.Count;
            if (tableCount == 0)
            {
                InfoBox.ShowInfoBox("当前文档中未发现任何表格。", "yellow", 2500);
                return false;
            }

            try
            {
                // 构建导出文件路径
                string baseName = $"{System.IO.Path.GetFileNameWithoutExtension(doc.Name)}-所有表格.docx";
                string newDocPath = System.IO.Path.Combine(outputDir, baseName);
                newDocPath = GetUniqueFilePath(newDocPath);

                // 创建新文档
                Word.Document newDoc = null;
                try
                {
                    newDoc = app.Documents.Add();

                    for (int i = 1; i <= tableCount; i++)
                    {
                        // 准备文档内容区域
                        Word.Table table = null;
                        Word.Range tableRange = null;
                        Word.Range targetRange = null;
                        Word.Range pasteTarget = null;
                        try
                        {
                            targetRange = newDoc.Content;
                            // From the second table on, two empty paragraphs are appended, so a
                            // paragraph stands between consecutive tables.
                            if (i > 1)
                            {
                                targetRange.InsertParagraphAfter();
                                targetRange.InsertParagraphAfter();
                            }

                            table = doc.Tables[i];
                            tableRange = table.Range;
                            tableRange.Copy();

                            // Pasting at End - 1, just before the document's final paragraph mark,
                            // places each table after the content already there.
                            object pasteStart = targetRange.End - 1;
                            object pasteEnd = targetRange.End - 1;
                            pasteTarget = newDoc.Range(ref pasteStart, ref pasteEnd);
                            pasteTarget.Paste();
                        }
                        finally
                        {
                            ReleaseOwnedComObject(pasteTarget);
                            ReleaseOwnedComObject(targetRange);
                            ReleaseOwnedComObject(tableRange);
                            ReleaseOwnedComObject(table);
                        }
                    }

                    // 保存文档
                    object filePath = newDocPath;
                    object fileFormat = Type.Missing;
                    object lockComments = Type.Missing;
                    object password = Type.Missing;
                    object addToRecentFiles = Type.Missing;
                    object writePassword = Type.Missing;
                    object readOnlyRecommended = Type.Missing;
                    object embedTrueTypeFonts = Type.Missing;
                    object saveNativePictureFormat = Type.Missing;
                    object saveFormsData = Type.Missing;
                    object saveAsAOCELetter = Type.Missing;
                    object encoding = Type.Missing;
                    object insertLineBreaks = Type.Missing;
                    object allowSubstitutions = Type.Missing;
                    object lineEnding = Type.Missing;
                    object addBiDiMarks = Type.Missing;

                    // SaveAs2 uses the ref-object form, with Type.Missing for every option except
                    // the path.
                    newDoc.SaveAs2(ref filePath, ref fileFormat, ref lockComments, ref password,
                        ref addToRecentFiles, ref writePassword, ref readOnlyRecommended,
                        ref embedTrueTypeFonts, ref saveNativePictureFormat, ref saveFormsData,
                        ref saveAsAOCELetter, ref encoding, ref insertLineBreaks,
                        ref allowSubstitutions, ref lineEnding, ref addBiDiMarks);
                    if (!IsExportFileReady(newDocPath))
                    {
                        throw new System.IO.IOException("汇总表格导出文件未生成：" + newDocPath);
                    }
                }
                finally
                {
                    // The temporary document is closed without saving and released even when a
                    // paste or save threw. That exception then reaches the outer catch.
                    if (newDoc != null)
                    {
                        try
                        {
                            object saveChanges = false;
                            object originalFormat = Type.Missing;
                            object routeDocument = Type.Missing;
                            newDoc.Close(ref saveChanges, ref originalFormat, ref routeDocument);
                        }
                        catch (Exception closeEx)
                        {
                            LogHelper.Warn("关闭汇总表格导出临时文档失败: " + closeEx.Message);
                        }
                        finally
                        {
                            ReleaseOwnedComObject(newDoc);
                        }
                    }
                }

                LogHelper.Info($"成功将 {tableCount} 个表格导出到单个Word文档: {newDocPath}");
                InfoBox.ShowInfoBox($"已成功将 {tableCount} 个表格导出到一个Word文档。", "blue", 2000);
                
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("导出表格到单个Word文档失败: " + ex.Message, ex);
                InfoBox.ShowInfoBox("导出失败: " + ex.Message, "red", 3000);
                return false;
            }
        }

        /// <summary>
        /// 导出所有表格到单个Excel工作表
        /// </summary>
        public static bool ExportTablesToSingleExcelSheet(string outputDir)
        {
            // Writes every table onto one sheet named "表格数据" in a hidden spreadsheet application.
            // Tables start at B2 with two blank rows between them, and each gets thin borders. The
            // workbook is saved under a unique name and checked on disk, and the finally always
            // closes it and quits the application.
            Word.Application app = WordStaHandler.Instance.GetApplication();
            Word.Document doc = app?.ActiveDocument;
            if (doc == null)
            {
                InfoBox.ShowInfoBox("未检测到活动 Word 文档。", "red", 3000);
                return false;
            }

            if (string.IsNullOrWhiteSpace(outputDir) || !System.IO.Directory.Exists(outputDir))
            {
                InfoBox.ShowInfoBox("导出文件夹不存在，请重新选择。", "red", 3000);
                return false;
            }

            int tableCount = doc.Tables.Count;
            if (tableCount == 0)
            {
                InfoBox.ShowInfoBox("当前文档中未发现任何表格。", "yellow", 2500);
                return false;
            }

            Microsoft.Office.Interop.Excel.Application excelApp = null;
            Microsoft.Office.Interop.Excel.Workbook workbook = null;
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;

            try
            {
                // A missing spreadsheet component returns false before any workbook exists; the
                // finally still runs with null objects.
                if (!TryCreateExportSpreadsheetApplication(out excelApp))
                {
                    InfoBox.ShowInfoBox("未检测到可用的 Excel 或 WPS 表格组件，无法导出 Excel 文件。", "red", 3000);
                    return false;
                }
                // The application stays hidden and alerts are turned off, so saving and closing do
                // not stop for prompts.
                excelApp.Visible = false;
                excelApp.DisplayAlerts = false;

                // 创建只含一个工作表的新工作簿
                workbook = excelApp.Workbooks.Add(Microsoft.Office.Interop.Excel.XlWBATemplate.xlWBATWorksheet);
                worksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.ActiveSheet;
                // 设置工作表名称
                worksheet.Name = "表格数据";

                // 当前行位置，从第2行开始（保留第1行）
                int currentRow = 2;
                // 记录每个表格的范围以便后续设置边框
                List<(int startRow, int endRow, int startCol, int endCol)> tableRanges = new List<(int, int, int, int)>();

                for (int tableIndex = 1; tableIndex <= tableCount; tableIndex++)
                {
                    Word.Table table = null;
                    try
                    {
                        table = doc.Tables[tableIndex];
                        
                        // 在表格间添加空行分隔（先添加空行，当前行位置正确）
                        if (tableIndex > 1)
                        {
                            // Trace: a 3-row first table fills rows 2 to 4 and returns nextRow 5.
                            // Adding 2 starts the second table at row 7, leaving rows 5 and 6
                            // empty.
                            currentRow += 2; // 添加2行空行
                        }

                        // 导出当前表格到Excel工作表，起始位置：列B（索引2），当前行号
                        int tableStartRow = currentRow;
                        // Column B is fixed, so column A and row 1 stay empty on this sheet.
                        int tableStartCol = 2; // B列
                        (int nextRow, int endCol) = ExportWordTableToExcelSheet(
                            table, worksheet, tableStartCol, currentRow);

                        // 记录表格范围 - 实际写入的最大列
                        tableRanges.Add((tableStartRow, nextRow - 1, tableStartCol, endCol));

                        currentRow = nextRow;

                        LogHelper.Info($"已导出第 {tableIndex} 个表格到Excel工作表，范围：({tableStartRow}, {tableStartCol}) - ({nextRow - 1}, {endCol})");
                    }
                    finally
                    {
                        ReleaseOwnedComObject(table);
                    }
                }

                // 为所有表格设置边框
                foreach (var (startRow, endRow, startCol, endCol) in tableRanges)
                {
                    // Borders are drawn only after all tables are pasted, one rectangle per
                    // recorded range.
                    SetExcelTableBorders(worksheet, startCol, startRow, endRow, endCol);
                }

                // 设置保存路径
                string excelFileName = $"{System.IO.Path.GetFileNameWithoutExtension(doc.Name)}-所有表格.xlsx";
                string excelFilePath = System.IO.Path.Combine(outputDir, excelFileName);

                // 确保文件路径唯一
                excelFilePath = GetUniqueFilePath(excelFilePath);

                // 保存Excel文件
                workbook.SaveAs(excelFilePath, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                // The file check turns a save that left nothing usable into an IOException, which
                // is caught below.
                if (!IsExportFileReady(excelFilePath))
                {
                    throw new System.IO.IOException("Excel 导出文件未生成：" + excelFilePath);
                }

                LogHelper.Info($"成功将 {tableCount} 个表格导出到Excel文件: {excelFilePath}");
                InfoBox.ShowInfoBox($"已成功将 {tableCount} 个表格导出到Excel文件。", "blue", 2000);

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("导出表格到Excel失败: " + ex.Message, ex);
                InfoBox.ShowInfoBox("导出到Excel失败: " + ex.Message, "red", 3000);
                return false;
            }
            finally
            {
                // 清理Excel对象
                CleanupExcelObjects(worksheet, workbook, excelApp);
            }
        }

        /// <summary>
        /// 导出所有表格到Excel多工作表
        /// </summary>
        public static bool ExportTablesToMultiExcelSheets(string outputDir)
        {
            // Puts each table on its own sheet named 表格1, 表格2 and so on, pasted at B2 and bordered
            // right away. One workbook is saved under a unique "-多工作表.xlsx" name.
            Word.Application app = WordStaHandler.Instance.GetApplication();
            Word.Document doc = app?.ActiveDocument;
            if (doc == null)
            {
                InfoBox.ShowInfoBox("未检测到活动 Word 文档。", "red", 3000);
                return false;
            }

            if (string.IsNullOrWhiteSpace(outputDir) || !System.IO.Directory.Exists(outputDir))
            {
                InfoBox.ShowInfoBox("导出文件夹不存在，请重新选择。", "red", 3000);
                return false;
            }

            int tableCount = doc.Tables.Count;
            if (tableCount == 0)
            {
                InfoBox.ShowInfoBox("当前文档中未发现任何表格。", "yellow", 2500);
                return false;
            }

            Microsoft.Office.Interop.Excel.Application excelApp = null;
            Microsoft.Office.Interop.Excel.Workbook workbook = null;

            try
            {
                if (!TryCreateExportSpreadsheetApplication(out excelApp))
                {
                    InfoBox.ShowInfoBox("未检测到可用的 Excel 或 WPS 表格组件，无法导出 Excel 文件。", "red", 3000);
                    return false;
                }
                excelApp.Visible = false;
                excelApp.DisplayAlerts = false;

                // 创建只含一个工作表的新工作簿
                workbook = excelApp.Workbooks.Add(Microsoft.Office.Interop.Excel.XlWBATemplate.xlWBATWorksheet);
                
                // 删除多余的工作表（只保留一个）
                while (workbook.Worksheets.Count > 1)
                {
                    Microsoft.Office.Interop.Excel.Worksheet extraSheet = null;
                    try
                    {
                        // Extra sheets are removed from the end, so the workbook is left with
                        // exactly one sheet.
                        extraSheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Worksheets[workbook.Worksheets.Count];
                        extraSheet.Delete();
                    }
                    finally
                    {
                        ReleaseOwnedComObject(extraSheet);
                    }
                }

                for (int tableIndex = 1; tableIndex <= tableCount; tableIndex++)
                {
                    Word.Table table = null;
                    Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
                    try
                    {
                        table = doc.Tables[tableIndex];
                        // 第一个表格使用现有工作表，其余新建
                        if (tableIndex == 1)
                        {
                            // The first table reuses the active sheet, and later ones call
                            // Worksheets.Add with default arguments. Each sheet object is released
                            // at the end of its iteration.
                            worksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.ActiveSheet;
                        }
                        else
                        {
                            worksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Worksheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        }
                        // Names built from the table index are distinct for every sheet in this
                        // workbook.
                        worksheet.Name = $"表格{tableIndex}";

                        // 导出当前表格到对应的工作表，使用B2(第2行第2列)作为起始
                        (int nextRow, int endCol) = ExportWordTableToExcelSheet(
                            table, worksheet, 2, 2);

                        // 为当前工作表设置边框，范围从第2行开始
                        SetExcelTableBorders(worksheet, 2, 2, nextRow - 1, endCol);

                        LogHelper.Info($"已导出第 {tableIndex} 个表格到工作表: {worksheet.Name}，范围：(2, 2) - ({nextRow - 1}, {endCol})");
                    }
                    finally
                    {
                        ReleaseOwnedComObject(worksheet);
                        ReleaseOwnedComObject(table);
                    }
                }

                // 设置保存路径
                string excelFileName = $"{System.IO.Path.GetFileNameWithoutExtension(doc.Name)}-多工作表.xlsx";
                string excelFilePath = System.IO.Path.Combine(outputDir, excelFileName);

                // 确保文件路径唯一
                excelFilePath = GetUniqueFilePath(excelFilePath);

                // 保存Excel文件
                workbook.SaveAs(excelFilePath, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                if (!IsExportFileReady(excelFilePath))
                {
                    throw new System.IO.IOException("Excel 导出文件未生成：" + excelFilePath);
                }

                LogHelper.Info($"成功将 {tableCount} 个表格导出到Excel多工作表文件: {excelFilePath}");
                InfoBox.ShowInfoBox($"已成功将 {tableCount} 个表格导出到Excel多工作表文件。", "blue", 2000);

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("导出表格到Excel多工作表失败: " + ex.Message, ex);
                InfoBox.ShowInfoBox("导出到Excel失败: " + ex.Message, "red", 3000);
                return false;
            }
            finally
            {
                // 清理Excel对象
                CleanupExcelObjects(null, workbook, excelApp);
            }
        }

        /// <summary>
        /// 尝试开启自定义撤销记录，失败时返回 false，调用方继续执行。
        /// </summary>
        private static bool TryStartCustomRecord(Word.Application app, string recordName)
        {
            // Opens a custom undo record and reports whether it opened. Any exception gives false,
            // and callers then carry on without the grouping.
            try
            {
                app.UndoRecord.StartCustomRecord(recordName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// WPS 通常兼容 Excel 自动化接口，但使用不同 ProgID；优先启动实际可用的组件。
        /// </summary>
        private static bool TryCreateExportSpreadsheetApplication(out Microsoft.Office.Interop.Excel.Application application)
        {
            // Tries three ProgIDs in order and returns the first that both creates and casts to
            // the Excel Application interface. If none does, application stays null and false is
            // returned.
            application = null;
            string[] progIds = { "Excel.Application", "KET.Application", "ET.Application" };
            foreach (string progId in progIds)
            {
                try
                {
                    // GetTypeFromProgID with throwOnError false returns null for an unregistered
                    // ProgID, and the loop moves on to the next one.
                    Type type = Type.GetTypeFromProgID(progId, false);
                    if (type == null)
                    {
                        continue;
                    }
                    object candidate = Activator.CreateInstance(type);
                    // An object that does not cast is released before the next ProgID is tried.
                    // Creation errors are logged at info level.
                    application = candidate as Microsoft.Office.Interop.Excel.Application;
                    if (application != null)
                    {
                        return true;
                    }
                    ReleaseOwnedComObject(candidate);
                }
                catch (Exception ex)
                {
                    LogHelper.Info("启动表格导出进程失败：" + progId + "，" + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// 导出Word表格到Excel工作表 - 采用复制粘贴方式确保图片被导出
        /// </summary>
        private static (int nextRow, int endCol) ExportWordTableToExcelSheet(Word.Table wordTable, Microsoft.Office.Interop.Excel.Worksheet worksheet, int startColumn, int startRow)
        {
            // Copies the Word table through the clipboard and pastes it at (startRow,
            // startColumn). It then reports the row after the table and the table's last column,
            // both computed from the Word table's dimensions. Any exception is logged and handed
            // to the cell-by-cell fallback, which writes text only.
            try
            {
                // 获取表格行列数
                GetWordTableExportDimensions(wordTable, out int rowCount, out int colCount);
                LogHelper.Info($"开始导出Word表格，表格有 {rowCount} 行，{colCount} 列");

                // 复制Word表格
                Word.Range range = null;
                try
                {
                    range = wordTable.Range;
                    // The table range is copied and released before Excel is touched.
                    range.Copy();
                }
                finally
                {
                    ReleaseOwnedComObject(range);
                }
                LogHelper.Info("已复制Word表格到剪贴板");

                Microsoft.Office.Interop.Excel.Range destinationRange = null;
                try
                {
                    // 在Excel中创建目标范围
                    destinationRange = (Microsoft.Office.Interop.Excel.Range)worksheet.Cells[startRow, startColumn];
                    // 执行粘贴操作，不建立链接
                    worksheet.Paste(destinationRange, false);
                }
                finally
                {
                    // The paste target is a single cell, and the pasted table extends from it to
                    // the right and downwards.
                    ReleaseOwnedComObject(destinationRange);
                }

                LogHelper.Info($"已粘贴表格到Excel位置 ({startRow}, {startColumn})");

                // 计算返回的行位置（表格结束后的下一行）和列位置
                int nextRow = startRow + rowCount - 1 + 1; // 表格结束行的下一行
                // Trace: a 3-row, 4-column table pasted at row 2, column 2 gives nextRow 5 and
                // endCol 5. Both come from the Word dimensions, not from what the paste actually
                // covered.
                int endCol = startColumn + colCount - 1; // 表格最右列

                LogHelper.Info($"Word表格导出完成，范围：({startRow}, {startColumn}) - ({startRow + rowCount - 1}, {endCol})");

                return (nextRow, endCol);
            }
            catch (Exception ex)
            {
                LogHelper.Error("使用复制粘贴方式导出Word表格失败: " + ex.Message, ex);
                // 如果复制粘贴失败，则回退到逐单元格写入
                return ExportWordTableToExcelSheetFallback(wordTable, worksheet, startColumn, startRow);
            }
        }

        /// <summary>
        /// Sizes a table for export as the larger of the Rows/Columns counts and the highest
        /// RowIndex/ColumnIndex found on any cell. Each read is guarded, so a COM error keeps the
        /// earlier value. Both results are at least 1, so an unreadable table is still treated as
        /// one cell.
        /// </summary>
        private static void GetWordTableExportDimensions(Word.Table table, out int rowCount, out int columnCount)
        {
            rowCount = 0;
            columnCount = 0;
            if (table == null)
            {
                return;
            }

            try
            {
                rowCount = table.Rows.Count;
            }
            catch
            {
            }

            try
            {
                columnCount = table.Columns.Count;
            }
            catch
            {
            }

            Word.Range range = null;
            Word.Cells cells = null;
            try
            {
                range = table.Range;
                cells = range.Cells;
                int totalCells = cells.Count;
                // Cells are indexed from 1, and each one is released in its own finally.
                for (int i = 1; i <= totalCells; i++)
                {
                    Word.Cell cell = null;
                    try
                    {
                        cell = cells[i];
                        rowCount = Math.Max(rowCount, cell.RowIndex);
                        columnCount = Math.Max(columnCount, cell.ColumnIndex);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        try { if (cell != null) Marshal.ReleaseComObject(cell); }
                        catch { }
                    }
                }
            }
            finally
            {
                try { if (cells != null) Marshal.ReleaseComObject(cells); }
                catch { }
                try { if (range != null) Marshal.ReleaseComObject(range); }
                catch { }
            }

            if (rowCount <= 0) rowCount = 1;
            if (columnCount <= 0) columnCount = 1;
        }

        /// <summary>
        /// 处理单元格内容 - 将单元格文本写入Excel单元格
        /// </summary>
        private static void ProcessCellContent(Word.Cell cell, Microsoft.Office.Interop.Excel.Worksheet worksheet, int excelRow, int excelColumn)
        {
            // Writes a cell's trimmed text into worksheet.Cells[excelRow, excelColumn] as Value2.
            // A cell that cannot be read is skipped, and any error is logged.
            Microsoft.Office.Interop.Excel.Range excelCell = null;
            try
            {
                // 获取单元格文本
                if (!TryGetTableCellText(cell, out var text))
                {
                    return;
                }

                // 设置到Excel单元格
                excelCell = (Microsoft.Office.Interop.Excel.Range)worksheet.Cells[excelRow, excelColumn];
                excelCell.Value2 = text;
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"处理单元格内容时出错: " + ex.Message);
            }
            finally
            {
                ReleaseOwnedComObject(excelCell);
            }
        }

        /// <summary>
        /// 处理单元格图片（当前实现中图片会通过复制粘贴方式自动处理）
        /// </summary>
        private static void ProcessCellImages(Word.Cell cell, Microsoft.Office.Interop.Excel.Worksheet worksheet, int excelRow, int excelColumn)
        {
            // 在复制粘贴方式下，图片会被自动处理
            LogHelper.Info("使用复制粘贴方式时，图片会自动处理");
        }

        /// <summary>
        /// 设置Excel表格边框
        /// </summary>
        private static void SetExcelTableBorders(Microsoft.Office.Interop.Excel.Worksheet worksheet, int startColumn, int startRow, int endRow, int endColumn)
        {
            // Draws thin, continuous, automatic-colour lines on the four edges and the inside
            // lines of the rectangle from (startRow, startColumn) to (endRow, endColumn), then
            // clears both diagonals. An inverted range is logged and skipped, and other errors are
            // logged rather than thrown, so border trouble never fails an export.
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                // 验证参数
                if (endRow < startRow || endColumn < startColumn)
                {
                    LogHelper.Warn($"边框设置参数无效: 起始({startRow}, {startColumn}) 结束({endRow}, {endColumn})");
                    return;
                }

                LogHelper.Info($"设置Excel表格边框，范围：({startRow}, {startColumn}) - ({endRow}, {endColumn})");

                // 设置单个连续范围，只包含B2到末端行列的范围
                Microsoft.Office.Interop.Excel.Range startCell = null;
                Microsoft.Office.Interop.Excel.Range endCell = null;
                try
                {
                    startCell = (Microsoft.Office.Interop.Excel.Range)worksheet.Cells[startRow, startColumn];
                    endCell = (Microsoft.Office.Interop.Excel.Range)worksheet.Cells[endRow, endColumn];
                    // The range is built from its two corner cells, which are released as soon as
                    // the range exists.
                    range = worksheet.get_Range(startCell, endCell);
                }
                finally
                {
                    ReleaseOwnedComObject(endCell);
                    ReleaseOwnedComObject(startCell);
                }
                
                // 设置表格内部边框 - 使用安全的边框常量值
                range.Borders.LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
                // Each edge and inside line gets the same three settings: continuous style, thin
                // weight and automatic colour.
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft].ColorIndex = Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexAutomatic;

                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight].ColorIndex = Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexAutomatic;

                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].ColorIndex = Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexAutomatic;

                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].ColorIndex = Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexAutomatic;

                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].ColorIndex = Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexAutomatic;

                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].ColorIndex = Microsoft.Office.Interop.Excel.XlColorIndex.xlColorIndexAutomatic;

                // 清除斜线（对角线边框）
                try
                {
                    // The diagonals are cleared in their own try, so a failure there is logged and
                    // the edge settings above stay in place.
                    range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlDiagonalDown].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone;
                    range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlDiagonalUp].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone;
                    LogHelper.Info("已清除表格中的斜线");
                }
                catch (Exception diagonalEx)
                {
                    LogHelper.Warn("清除斜线时出错: " + diagonalEx.Message);
                }

                LogHelper.Info("Excel表格边框设置完成（已清除斜线）");
            }
            catch (Exception ex)
            {
                LogHelper.Warn("设置Excel边框时出错: " + ex.Message);
            }
            finally
            {
                ReleaseOwnedComObject(range);
            }
        }

        /// <summary>
        /// 获取Excel工作表中的最大列数
        /// </summary>
        private static int GetMaxColumnUsed(Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            // Returns the last used column as width plus first column minus one, so a used range
            // starting at column 2 and 4 columns wide gives 5. Errors fall back to 10.
            Microsoft.Office.Interop.Excel.Range usedRange = null;
            try
            {
                usedRange = worksheet.UsedRange;
                if (usedRange != null)
                {
                    return usedRange.Columns.Count + usedRange.Column - 1;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("获取最大列数时出错: " + ex.Message);
            }
            finally
            {
                ReleaseOwnedComObject(usedRange);
            }

            return 10; // 默认值
        }

        /// <summary>
        /// 清理Excel对象
        /// </summary>
        private static void CleanupExcelObjects(Microsoft.Office.Interop.Excel.Worksheet worksheet, Microsoft.Office.Interop.Excel.Workbook workbook, Microsoft.Office.Interop.Excel.Application excelApp)
        {
            // Releases in dependency order: the worksheet, then the workbook after closing it
            // without saving, then the application after Quit. Each step logs its own failure and
            // continues.
            if (worksheet != null)
            {
                ReleaseOwnedComObject(worksheet);
            }

            if (workbook != null)
            {
                try
                {
                    workbook.Close(false, Type.Missing, Type.Missing);
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("关闭导出工作簿失败: " + ex.Message);
                }
                finally
                {
                    ReleaseOwnedComObject(workbook);
                }
            }

            if (excelApp != null)
            {
                try
                {
                    excelApp.Quit();
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("退出导出表格进程失败: " + ex.Message);
                }
                finally
                {
                    ReleaseOwnedComObject(excelApp);
                }
            }
        }

        /// <summary>
        /// 释放当前导出流程临时创建的 COM 对象，清理失败不影响已产生的导出结果。
        /// </summary>
        private static void ReleaseOwnedComObject(object comObject)
        {
            // Null and non-COM objects are ignored, so callers can pass whatever they hold.
            // Release errors are logged, not thrown.
            if (comObject == null || !Marshal.IsComObject(comObject))
            {
                return;
            }
            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch (Exception ex)
            {
                LogHelper.Warn("释放导出临时 COM 对象失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 获取唯一的文件路径，如果文件已存在则添加序号
        /// </summary>
        private static string GetUniqueFilePath(string originalPath)
        {
            // Returns the path unchanged when it is free. Otherwise "Report.xlsx" becomes
            // "Report(1).xlsx", then "(2)", until a name is not taken.
            if (!System.IO.File.Exists(originalPath))
                return originalPath;

            string directory = System.IO.Path.GetDirectoryName(originalPath);
            string nameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(originalPath);
            string extension = System.IO.Path.GetExtension(originalPath);

            int counter = 1;
            string newPath;
            do
            {
                string newFileName = $"{nameWithoutExt}({counter}){extension}";
                newPath = System.IO.Path.Combine(directory, newFileName);
                counter++;
            }
            while (System.IO.File.Exists(newPath));

            return newPath;
        }

        /// <summary>
        /// An export counts as ready only when the path is non-blank, the file exists and its
        /// length is above zero. I/O errors give false.
        /// </summary>
        private static bool IsExportFileReady(string path)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(path)
                    && System.IO.File.Exists(path)
                    && new System.IO.FileInfo(path).Length > 0;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("验证导出文件失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 备用导出方法 - 当复制粘贴方式失败时使用
        /// </summary>
        private static (int nextRow, int endCol) ExportWordTableToExcelSheetFallback(Word.Table wordTable, Microsoft.Office.Interop.Excel.Worksheet worksheet, int startColumn, int startRow)
        {
            // Writes each Word cell's text to the Excel cell at startRow + RowIndex - 1 and
            // startColumn + ColumnIndex - 1. finalRow and finalColumn start one before the start
            // and grow with the table dimensions and every cell written. An outer failure is
            // logged and rethrown to the export method.
            int finalRow = startRow - 1;
            int finalColumn = startColumn - 1;
            try
            {
                LogHelper.Info($"使用备用方法导出Word表格");
                GetWordTableExportDimensions(wordTable, out int rowCount, out int colCount);
                // The dimensions are folded in first, so the reported size covers the whole table
                // even when some cells fail to write.
                finalRow = Math.Max(finalRow, startRow + rowCount - 1);
                finalColumn = Math.Max(finalColumn, startColumn + colCount - 1);

                Word.Range range = null;
                Word.Cells cells = null;
                try
                {
                    range = wordTable.Range;
                    cells = range.Cells;
                    int totalCells = cells.Count;

                    for (int cellIndex = 1; cellIndex <= totalCells; cellIndex++)
                    {
                        Word.Cell cell = null;
                        try
                        {
                            cell = cells[cellIndex];
                            int row, col;
                            try
                            {
                                row = cell.RowIndex;
                                col = cell.ColumnIndex;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warn("读取 Word 表格单元格坐标失败，已跳过：" + ex.Message);
                                // A cell whose coordinates cannot be read is skipped; its finally
                                // still releases it.
                                continue;
                            }
                            if (row < 1 || col < 1)
                            {
                                continue;
                            }

                            if (!TryGetTableCellText(cell, out var text))
                            {
                                continue;
                            }

                            Microsoft.Office.Interop.Excel.Range excelCell = null;
                            try
                            {
                                // Trace: Word cell (3, 2) with startRow 2 and startColumn 2 lands
                                // in Excel row 4, column 3.
                                excelCell = (Microsoft.Office.Interop.Excel.Range)worksheet.Cells[startRow + row - 1, startColumn + col - 1];
                                excelCell.Value2 = text;
                                finalRow = Math.Max(finalRow, startRow + row - 1);
                                finalColumn = Math.Max(finalColumn, startColumn + col - 1);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warn($"写入 Excel 单元格失败（第 {row} 行第 {col} 列）：{ex.Message}");
                            }
                            finally
                            {
                                ReleaseOwnedComObject(excelCell);
                            }
                        }
                        finally
                        {
                            ReleaseOwnedComObject(cell);
                        }
                    }
                }
                finally
                {
                    ReleaseOwnedComObject(cells);
                    ReleaseOwnedComObject(range);
                }

                LogHelper.Info($"备用方法导出完成，共导出 {Math.Max(0, finalRow - startRow + 1)} 行");
            }
            catch (Exception ex)
            {
                LogHelper.Error("备用导出方法也失败: " + ex.Message, ex);
                // Rethrowing lets the calling export method catch the failure and return false.
                throw;
            }

            // Returns the row after the last row and the last column, never before the start. A
            // 3-row, 2-column table at (2, 2) returns (5, 3).
            return (Math.Max(startRow, finalRow + 1), Math.Max(startColumn, finalColumn));
        }

        /// <summary>
        /// 表格序号类型枚举
        /// </summary>
        public enum TableNumberingType
        {
            /// <summary>
            /// Plain digits through int.ToString().
            /// </summary>
            Arabic,
            /// <summary>
            /// Chinese numerals through ToChineseNumeral.
            /// </summary>
            Chinese,
            /// <summary>
            /// Circled characters for 1 to 20, digits otherwise.
            /// </summary>
            Circled,
            /// <summary>
            /// Digits inside full-width parentheses.
            /// </summary>
            ParenthesizedArabic,
            /// <summary>
            /// Chinese numerals inside full-width parentheses.
            /// </summary>
            ParenthesizedChinese
        }
    }
}
