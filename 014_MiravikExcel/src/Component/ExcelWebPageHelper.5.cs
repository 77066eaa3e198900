/*
 * Cleans worksheets, builds several WebView tool panels, writes text-extraction output and starts
 * the no-formula data sort. Cleaning starts in ProcessWorksheet, which caps the sheet's used and
 * visible areas at 200,000 cells, snapshots the visible range and then runs each selected step.
 * The steps that rewrite values find their cells through TrySpecialCells and handle them one area
 * at a time, reading a value matrix and writing it back through a mask. COM ranges picked up along
 * the way are released in finally blocks unless they are the caller's own range or are returned to
 * the caller. The sort panel keeps its settings as one JSON string in
 * Settings.Default.DataSortConfig, and PerformDataSort checks the range and turns off screen
 * updating and automatic calculation while it sorts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Excel.Component;
using Miravik.Excel.Properties;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Model;
using WorkflowUnDoOperationType = Miravik.Mix.Common.UnDoOperationType;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miravik.Excel.Component
{
    public partial class ExcelWebPageHelper
    {
        #region 表格清洗功能处理方法

        /// <summary>
        /// 处理单个工作表的数据
        /// </summary>
        /// <param name="worksheet">工作表</param>
        /// <param name="options">清洗选项</param>
        /// <param name="result">结果对象</param>
        /// <returns>处理的单元格数量</returns>
        private static int ProcessWorksheet(Worksheet worksheet, StyleClearOptions options, StyleClearResult result)
        {
            // Stays 0 on every early return, so a sheet skipped for size, or one without a usable
            // range, reports zero processed cells.
            int processedCount = 0;
            Microsoft.Office.Interop.Excel.Range usedRange = null;
            Microsoft.Office.Interop.Excel.Range visibleRange = null;

            try
            {
                usedRange = worksheet.UsedRange;
                if (usedRange == null)
                {
                    return processedCount;
                }

                // The used range is checked first, so an oversized sheet is skipped before
                // TryVisible sees it. The same 200,000 limit is passed to TryVisible and checked
                // again on the visible result.
                if (GetRangeCellCount(usedRange) > 200000)
                {
                    LogHelper.Info($"工作表 {worksheet.Name} 已用区域过大，跳过表格清洗");
                    return processedCount;
                }

                // 处理可见区域，避免处理隐藏的行/列
                visibleRange = RangeEngine.ExcelUtil.TryVisible(usedRange, 200000L);

                // 处理无法获取可见区域的情况
                if (visibleRange == null)
                {
                    return processedCount;
                }

                // The visible part can still be over the limit, for example a 500 x 500 visible
                // block is 250,000 cells, so its count is checked again before anything is
                // written.
                long visibleCellCount = GetRangeCellCount(visibleRange);
                if (visibleCellCount > 200000)
                {
                    LogHelper.Info($"工作表 {worksheet.Name} 可见已用区域过大，跳过表格清洗");
                    return processedCount;
                }

                // 使用可见区域进行处理
                LogHelper.Info($"处理工作表 {worksheet.Name}，范围: {visibleRange.Address[missing, missing, XlReferenceStyle.xlA1]}");
                // Called before any cleaning step touches the range, so whatever it records
                // reflects the sheet as it was before cleaning.
                SnapshotTargetRange(visibleRange);

                // 计算处理的单元格数量（近似值，处理后可能会变化）
                processedCount = (int)Math.Min(visibleCellCount, int.MaxValue);
                // Set before any step runs, so if a step throws partway through, the result still
                // shows that the sheet may have changed. The count above is capped at
                // int.MaxValue, but visibleCellCount is already at most 200,000 here, so it is
                // just the visible cell count, e.g. 150 rows x 20 columns gives 3,000.
                result.MayHaveWritten = true;

                // 根据选项执行清洗操作
                if (options.RemoveFormulas)
                {
                    // Runs before the text-to-number step, so when both options are on, formula
                    // results that were just turned into text constants can be picked up by that
                    // later step.
                    LogHelper.Info("执行去除公式链接");
                    ProcessFormulas(visibleRange);
                }

                // The comment, conditional-format and colour steps only log their own failures.
                // Formula removal, line-break removal and text-to-number rethrow, which sends
                // control to the catch below and skips every step after the one that failed.
                if (options.RemoveComments)
                {
                    LogHelper.Info("执行删除批注");
                    ProcessComments(visibleRange);
                }

                if (options.RemoveFormatting)
                {
                    LogHelper.Info("执行删除条件格式");
                    ProcessFormatting(visibleRange);
                }

                if (options.RemoveRangeColor)
                {
                    LogHelper.Info("执行删除背景颜色");
                    ProcessRangeColor(visibleRange);
                }

                if (options.RemoveTextColor)
                {
                    LogHelper.Info("执行删除字体颜色");
                    ProcessTextColor(visibleRange);
                }

                if (options.RemoveEnter)
                {
                    LogHelper.Info("执行去除回车换行");
                    ProcessEnterCharacters(visibleRange);
                }

                if (options.TextToNumber)
                {
                    LogHelper.Info("执行文本转数值");
                    ProcessTextToNumber(visibleRange);
                }

                LogHelper.Info($"工作表 {worksheet.Name} 处理完成");
            }
            catch (Exception ex)
            {
                // Rethrown after logging, so the caller decides what a failed sheet means for the
                // whole run. The finally block still releases the visible range.
                LogHelper.Error($"处理工作表 {worksheet.Name} 失败: {ex.Message}", ex);
                throw;
            }
            finally
            {
                if (visibleRange != null)
                {
                    // visibleRange came from TryVisible and is released here whether processing
                    // finished, returned early or threw.
                    ReleaseComObject(visibleRange);
                }
            }

            return processedCount;
        }

        /// <summary>
        /// 处理公式链接 - 确保复制粘贴时锁定的内容不变
        /// </summary>
        /// <param name="range">要处理的范围</param>
        private static void ProcessFormulas(Microsoft.Office.Interop.Excel.Range range)
        {
            Microsoft.Office.Interop.Excel.Range formulaCells = null;

            try
            {
                // Value type 23 is the sum of Excel's special-cell value flags for numbers, text,
                // logicals and errors (1 + 2 + 4 + 16), so formulas of every result type are
                // selected.
                formulaCells = TrySpecialCells(
                    range,
                    XlCellType.xlCellTypeFormulas,
                    23);

                // When there are no formula cells, or the lookup failed, the range is left
                // untouched.
                if (formulaCells == null)
                {
                    return;
                }

                Worksheet worksheet = formulaCells.Worksheet;
                RangeEngine.RangeReader rangeReader = new RangeEngine.RangeReader(worksheet);
                RangeEngine.RangeWriter rangeWriter = new RangeEngine.RangeWriter(worksheet);
                int areaCount = GetAreaCount(formulaCells);

                // Areas is indexed from 1, so the loop runs from 1 to areaCount. Each separate
                // block of formula cells is read and written on its own, because Value2 of a
                // multi-area range covers only its first area.
                for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                {
                    Microsoft.Office.Interop.Excel.Range area = null;
                    area = GetArea(formulaCells, areaIndex);
                    object[,] rawValues = rangeReader.ReadValues(area);
                    int rows = rawValues.GetLength(0);
                    int cols = rawValues.GetLength(1);
                    object[,] writeValues = new object[rows, cols];
                    bool[,] alwaysWriteMask = CreateFullMask(rows, cols);

                    for (int row = 0; row < rows; row++)
                    {
                        for (int col = 0; col < cols; col++)
                        {
                            // Convert.ToString turns each current result into text, e.g. a formula
                            // whose value is 12.5 becomes "12.5" and a null becomes an empty
                            // string. Writing these back replaces each formula with a text copy of
                            // its value.
                            writeValues[row, col] = Convert.ToString(rawValues[row, col]);
                        }
                    }

                    // The text format "@" is applied to every cell before the write, so Excel
                    // keeps the strings as text instead of parsing them back into numbers or
                    // dates, e.g. "007" stays "007".
                    rangeWriter.ApplyFormatByMask(
                        area,
                        alwaysWriteMask,
                        r => r.NumberFormatLocal = "@",
                        true);
                    // The full mask writes every cell in the area, and that is what removes each
                    // formula. A partial mask would leave formulas in the cells it skips.
                    rangeWriter.WriteByMask(area, alwaysWriteMask, writeValues, true);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理公式链接失败: {ex.Message}", ex);
                throw;
            }
            finally
            {
                // formulaCells is released unless it is the caller's own range, which stays owned
                // by ProcessWorksheet.
                if (formulaCells != null && !ReferenceEquals(formulaCells, range))
                {
                    ReleaseComObject(formulaCells);
                }
            }
        }

        /// <summary>
        /// 处理批注 - 删除所有批注
        /// </summary>
        /// <param name="range">要处理的范围</param>
        private static void ProcessComments(Microsoft.Office.Interop.Excel.Range range)
        {
            Microsoft.Office.Interop.Excel.Range commentCells = null;

            try
            {
                // No value type is passed, because comment cells are selected whatever they
                // contain.
                commentCells = TrySpecialCells(
                    range,
                    XlCellType.xlCellTypeComments);

                // Nothing is cleared when TrySpecialCells finds nothing or fails. A failure inside
                // ClearComments is only logged, so the worksheet run continues.
                if (commentCells != null)
                {
                    commentCells.ClearComments();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理批注失败: {ex.Message}", ex);
            }
            finally
            {
                if (commentCells != null && !ReferenceEquals(commentCells, range))
                {
                    ReleaseComObject(commentCells);
                }
            }
        }

        /// <summary>
        /// 处理格式 - 删除条件格式
        /// </summary>
        /// <param name="range">要处理的范围</param>
        private static void ProcessFormatting(Microsoft.Office.Interop.Excel.Range range)
        {
            // Only conditional formats are deleted and direct cell formatting is kept. An error is
            // logged without stopping the run.
            try
            {
                // 删除条件格式
                range.FormatConditions.Delete();
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理条件格式失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 处理范围颜色 - 删除背景颜色，设置为白色
        /// </summary>
        /// <param name="range">要处理的范围</param>
        private static void ProcessRangeColor(Microsoft.Office.Interop.Excel.Range range)
        {
            // The fill is set to an explicit white rather than removed, and every border of the
            // range gets the same light grey (220, 220, 220). Errors are logged and not rethrown.
            try
            {
                // 设置背景色为白色
                range.Interior.Color = Color.White.ToArgb();

                // 确保边框为浅色，不产生新的颜色
                range.Borders.Color = Color.FromArgb(220, 220, 220).ToArgb();
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理背景颜色失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 处理文本颜色 - 删除字体颜色，设置为黑色
        /// </summary>
        /// <param name="range">要处理的范围</param>
        private static void ProcessTextColor(Microsoft.Office.Interop.Excel.Range range)
        {
            // Sets every font colour in the range to black with a single assignment. As in the
            // other colour step, an error is logged and not rethrown.
            try
            {
                // 仅设置字体为黑色
                range.Font.Color = Color.Black.ToArgb();
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理字体颜色失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 处理回车换行 - 删除单元格中的所有换行符
        /// </summary>
        /// <param name="range">要处理的范围</param>
        private static void ProcessEnterCharacters(Microsoft.Office.Interop.Excel.Range range)
        {
            Microsoft.Office.Interop.Excel.Range textCells = null;

            try
            {
                // 只处理文本单元格
                textCells = TrySpecialCells(
                    range,
                    XlCellType.xlCellTypeConstants,
                    2);

                // Value type 2 selects text constants only, so numbers, formulas and blanks are
                // never read. A null result means there is no text to clean.
                if (textCells == null)
                {
                    return;
                }

                Worksheet worksheet = textCells.Worksheet;
                RangeEngine.RangeReader rangeReader = new RangeEngine.RangeReader(worksheet);
                RangeEngine.RangeWriter rangeWriter = new RangeEngine.RangeWriter(worksheet);
                int areaCount = GetAreaCount(textCells);

                for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                {
                    Microsoft.Office.Interop.Excel.Range area = null;
                    area = GetArea(textCells, areaIndex);
                    object[,] rawValues = rangeReader.ReadValues(area);
                    int rows = rawValues.GetLength(0);
                    int cols = rawValues.GetLength(1);
                    // The clone keeps every original value in place, so unchanged cells already
                    // hold their own values in the matrix given to WriteByMask.
                    object[,] writeValues = (object[,])rawValues.Clone();
                    bool[,] writeMask = new bool[rows, cols];

                    for (int row = 0; row < rows; row++)
                    {
                        for (int col = 0; col < cols; col++)
                        {
                            // A null value becomes an empty string, which has no line breaks and
                            // so is never marked.
                            string valueText = Convert.ToString(rawValues[row, col]) ?? string.Empty;
                            if (valueText.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                            {
                                // Line breaks are dropped, not replaced with spaces, and "\r\n" is
                                // removed before the single characters: "a\r\nb\nc" becomes "abc".
                                writeValues[row, col] = valueText
                                    .Replace("\r\n", "")
                                    .Replace("\n", "")
                                    .Replace("\r", "");
                                writeMask[row, col] = true;
                            }
                        }
                    }

                    // Only cells that held a line break are marked. In an area with no breaks the
                    // mask is all false.
                    rangeWriter.WriteByMask(area, writeMask, writeValues, true);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理回车换行符失败: {ex.Message}", ex);
                throw;
            }
            finally
            {
                if (textCells != null && !ReferenceEquals(textCells, range))
                {
                    ReleaseComObject(textCells);
                }
            }
        }

        /// <summary>
        /// 处理文本转数值 - 将能转换为数值的文本转为数值
        /// </summary>
        /// <param name="range">要处理的范围</param>
        private static void ProcessTextToNumber(Microsoft.Office.Interop.Excel.Range range)
        {
            Microsoft.Office.Interop.Excel.Range formulaCells = null;
            Microsoft.Office.Interop.Excel.Range textCells = null;

            try
            {
                // ===== 第一阶段：处理包含公式的单元格 =====
                formulaCells = TrySpecialCells(
                    range,
                    XlCellType.xlCellTypeFormulas,
                    23);

                // Formula cells only have their number format set to General. Their formulas are
                // neither read nor rewritten.
                if (formulaCells != null)
                {
                    // 设置所有公式单元格为常规格式
                    formulaCells.NumberFormat = "General";
                }

                // ===== 第二阶段：处理纯文本单元格 =====
                textCells = TrySpecialCells(
                    range,
                    XlCellType.xlCellTypeConstants,
                    2);

                // With no text constants the method ends after the formula phase, and the finally
                // block still releases formulaCells.
                if (textCells == null)
                {
                    return;
                }

                Worksheet worksheet = textCells.Worksheet;
                RangeEngine.RangeReader rangeReader = new RangeEngine.RangeReader(worksheet);
                RangeEngine.RangeWriter rangeWriter = new RangeEngine.RangeWriter(worksheet);
                int areaCount = GetAreaCount(textCells);

                for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
                {
                    Microsoft.Office.Interop.Excel.Range area = null;
                    area = GetArea(textCells, areaIndex);
                    // The cell text is read with ReadFormulas rather than ReadValues, and that
                    // text is what gets written back to the same cells.
                    object[,] rawValues = rangeReader.ReadFormulas(area);
                    int rows = rawValues.GetLength(0);
                    int cols = rawValues.GetLength(1);
                    object[,] writeValues = new object[rows, cols];
                    bool[,] alwaysWriteMask = CreateFullMask(rows, cols);
                    bool[,] writeMask = new bool[rows, cols];

                    for (int row = 0; row < rows; row++)
                    {
                        for (int col = 0; col < cols; col++)
                        {
                            string valueText = Convert.ToString(rawValues[row, col]);
                            // Every cell's text goes into writeValues, but only cells flagged in
                            // writeMask are written back.
                            writeValues[row, col] = valueText;

                            // Text that FormatterHelper recognises as a date or date-time is left
                            // out of the write, so it is not put back into a General cell. For
                            // example "123" is rewritten, while a date-like string keeps its
                            // stored text.
                            if (!FormatterHelper.IsDateTime(valueText) && !FormatterHelper.IsDateTimeText(valueText))
                            {
                                writeMask[row, col] = true;
                            }
                        }
                    }

                    // The General format is applied to every cell of the area, including the
                    // date-like ones left out above, before the write. The rewritten strings
                    // therefore land in General cells, where Excel can store numeric text as a
                    // number.
                    rangeWriter.ApplyFormatByMask(
                        area,
                        alwaysWriteMask,
                        r => r.NumberFormat = "General",
                        true);
                    rangeWriter.WriteByMask(area, writeMask, writeValues, true);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理文本转数值失败: {ex.Message}", ex);
                throw;
            }
            finally
            {
                if (textCells != null && !ReferenceEquals(textCells, range))
                {
                    ReleaseComObject(textCells);
                }

                // formulaCells is skipped when it is the caller's range or the same object as
                // textCells, so one COM object is never released twice here.
                if (formulaCells != null && !ReferenceEquals(formulaCells, range) && !ReferenceEquals(formulaCells, textCells))
                {
                    ReleaseComObject(formulaCells);
                }
            }
        }

        /// <summary>
        /// Builds a rows x cols mask with every entry true, for places where every cell of an area
        /// must be written or formatted. Zero rows or columns give an empty mask.
        /// </summary>
        private static bool[,] CreateFullMask(int rows, int cols)
        {
            bool[,] mask = new bool[rows, cols];
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    mask[row, col] = true;
                }
            }

            return mask;
        }

        /// <summary>
        /// Finds special cells of one type inside range and returns them only when they form at
        /// least one area. A null range, an empty result or any exception gives null, and the
        /// exception is logged at info level, not rethrown. The caller owns a returned range and
        /// must release it unless it is the same object as the input.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range TrySpecialCells(
            Microsoft.Office.Interop.Excel.Range range,
            XlCellType cellType,
            object valueType = null)
        {
            Microsoft.Office.Interop.Excel.Range result = null;
            bool transferred = false;

            try
            {
                if (range == null)
                {
                    return null;
                }

                result = ExcelFunction.SpecialCellsWithin(
                    GetHostApplication(range),
                    range,
                    cellType,
                    valueType);

                // A result with zero areas is dropped here and released by the finally block,
                // because transferred is still false.
                if (!HasSupportedAreaCount(result))
                {
                    return null;
                }

                transferred = true;
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"SpecialCells 读取失败，返回 null。类型: {cellType}, 值类型: {valueType}, 错误: {ex.Message}");
                return null;
            }
            finally
            {
                // Released only when the result is not being returned and is not the caller's own
                // range, which covers the empty and failed paths.
                if (!transferred && result != null && !ReferenceEquals(result, range))
                {
                    ReleaseComObject(result);
                }
            }
        }

        /// <summary>
        /// Reports whether range has at least one area. More than 1,000 areas is only logged as
        /// slow, not rejected, since callers go through the areas one at a time.
        /// </summary>
        private static bool HasSupportedAreaCount(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return false;
            }

            int areaCount = range.Areas.Count;
            if (areaCount > 1000)
            {
                LogHelper.Info($"SpecialCells 结果包含 {areaCount} 个不连续区域，将按区域顺序处理，执行时间可能较长。");
            }

            return areaCount > 0;
        }

        #endregion

        #region 焦点同值单选框处理方法

        /// <summary>
        /// 创建焦点同值高亮UserControl
        /// </summary>
        /// <returns>返回基于WebView的焦点同值高亮用户界面</returns>
        public static UserControl FocusSameValueUserControl()
        {
            // The page is loaded as a file URI from ExcelHtml under the application base
            // directory. Every message from it, whatever the command, is passed to
            // HandleFocusSameValueHighlight with only its payload.
            var form = new WebViewUserControl(new Uri(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "FocusSameValue.html")).AbsoluteUri);
            form.RegisterHandler(async (command, payload, trace) =>
            {
                return await HandleFocusSameValueHighlight(payload);
            });
            return form;
        }
        #endregion

        #region 加减乘除计算处理方法

        /// <summary>
        /// 创建加减乘除计算UserControl
        /// </summary>
        /// <returns>返回基于WebView的加减乘除计算用户界面</returns>
        public static UserControl AddSubMultDivisionUserControl()
        {
            // Unlike the other panels, this one forwards the command along with the payload, so
            // HandleAddSubMultDivisionCalculate can tell the page's commands apart.
            var form = new WebViewUserControl(new Uri(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "AddSubMultDivision.html")).AbsoluteUri);
            form.RegisterHandler(async (command, payload, trace) =>
            {
                return await HandleAddSubMultDivisionCalculate(command, payload);
            });
            return form;
        }

        #endregion

        #region 文本提取及过滤相关方法

        /// <summary>
        /// 创建文本提取及过滤UserControl
        /// </summary>
        /// <returns>返回基于WebView的文本提取及过滤用户界面</returns>
        public static UserControl TextExtractOrFilterUserControl()
        {
            // Every message from the page goes to HandleTextExtractOrFilter with only its payload;
            // the command and trace are ignored.
            var form = new WebViewUserControl(new Uri(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "TextExtractOrFilter.html")).AbsoluteUri);
            form.RegisterHandler(async (command, payload, trace) =>
            {
                return await HandleTextExtractOrFilter(payload);
            });
            return form;
        }

        /// <summary>
        /// 显示范围选择对话框，让用户选择输出起始单元格
        /// </summary>
        /// <param name="message">对话框提示信息</param>
        /// <returns>返回选中的单元格，取消或无效时返回null</returns>
        private static Range ShowRangeSelectionDialog(string message)
        {
            try
            {
                // Uses the shared Excel application from ExcelHandler, so the dialog is shown by
                // the running Excel instance and a typed address is resolved against its active
                // sheet.
                var app = ExcelHandler.Instance.xlApp;

                LogHelper.Info($"开始显示范围选择对话框: {message}");
                var result = app.InputBox(
                    message,
                    "选择范围",
                    Type.Missing,    // Default
                    Type.Missing,    // Left
                    Type.Missing,    // Top
                    Type.Missing,    // HelpFile
                    Type.Missing,    // HelpContextID
                    8);         // Type: 8 表示单元格范围

                LogHelper.Info($"InputBox返回结果类型: {result?.GetType()?.Name ?? "null"}");
                LogHelper.Info($"InputBox返回结果值: {result}");

                // 检查用户是否取消
                if (result == null || result is bool)
                {
                    // Excel's InputBox returns the boolean False on cancel, so any bool result is
                    // treated as a cancellation.
                    LogHelper.Info("用户取消了范围选择操作");
                    return null;
                }

                // A Range result must be one single cell. A multi-cell or multi-area pick, such as
                // B2:C3, shows a warning and returns null.
                var range = result as Range;
                if (range != null)
                {
                    if (!IsSingleCellSelection(range))
                    {
                        InfoBox.ShowWarning("请选择一个单元格作为输出起始位置。");
                        return null;
                    }

                    LogHelper.Info($"成功获取Range对象: {range.Address[missing, missing, XlReferenceStyle.xlA1]}");
                    return range;
                }

                // 如果是字符串，尝试解析为范围
                if (result is string addressString && !string.IsNullOrEmpty(addressString))
                {
                    LogHelper.Info($"尝试解析地址字符串: {addressString}");
                    Range parsedRange = null;
                    bool transferred = false;
                    try
                    {
                        // A string result is resolved as an address on the active sheet. A missing
                        // sheet gives null, which IsSingleCellSelection rejects, and an address
                        // that cannot be parsed throws into the outer catch, which returns null.
                        parsedRange = (app.ActiveSheet as Worksheet)?.get_Range(addressString, missing);
                        if (!IsSingleCellSelection(parsedRange))
                        {
                            InfoBox.ShowWarning("请选择一个单元格作为输出起始位置。");
                            return null;
                        }

                        LogHelper.Info($"成功解析为Range对象: {parsedRange.Address[missing, missing, XlReferenceStyle.xlA1]}");
                        // transferred marks the range as handed to the caller, so the finally
                        // block below does not release it. On every other path out of this block
                        // it is released.
                        transferred = true;
                        return parsedRange;
                    }
                    finally
                    {
                        if (!transferred && parsedRange != null)
                        {
                            ReleaseComObject(parsedRange);
                        }
                    }
                }

                // Any other result type is logged and treated as no selection.
                LogHelper.Warning($"无法解析InputBox返回的结果: {result}");
                return null;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"显示范围选择对话框失败: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// True only when range is not null, its cell count from ReadRangeCountWithFallback is
        /// exactly 1, and it has exactly one area. A COM error while reading these counts gives
        /// false instead of throwing.
        /// </summary>
        private static bool IsSingleCellSelection(Range range)
        {
            Areas areas = null;
            try
            {
                if (range == null || ReadRangeCountWithFallback(range) != 1)
                {
                    return false;
                }

                areas = range.Areas;
                return areas != null && areas.Count == 1;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"检查输出起始单元格失败，按无效选区处理: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A null range, or one whose Areas is null, counts as not having a single area.
        /// </summary>
        private static bool HasSingleArea(Range range)
        {
            Areas areas = null;
            areas = range != null ? range.Areas : null;
            return areas != null && areas.Count == 1;
        }

        /// <summary>
        /// True only for two or more areas; a null range gives false.
        /// </summary>
        private static bool HasMultipleAreas(Range range)
        {
            Areas areas = null;
            areas = range != null ? range.Areas : null;
            return areas != null && areas.Count > 1;
        }

        /// <summary>
        /// Returns 0 for a null range, so the area loops that start at 1 run no iterations.
        /// </summary>
        private static int GetAreaCount(Range range)
        {
            Areas areas = null;
            areas = range != null ? range.Areas : null;
            return areas != null ? areas.Count : 0;
        }

        /// <summary>
        /// areaIndex is 1-based, as in Excel's Areas collection, and callers loop from 1 to
        /// GetAreaCount. A null range gives null.
        /// </summary>
        private static Range GetArea(Range range, int areaIndex)
        {
            Areas areas = null;
            areas = range != null ? range.Areas : null;
            return areas != null ? (Range)areas[areaIndex] : null;
        }

        /// <summary>
        /// 将提取的文本按原选区结构写入目标单元格开始的范围
        /// </summary>
        /// <param name="targetRange">目标单元格起始位置</param>
        /// <param name="extractedMatrix">提取结果矩阵</param>
        /// <param name="originalRange">原始选中范围</param>
        private static void WriteExtractedTextsToRange(Range targetRange, object[,] extractedMatrix, Range originalRange)
        {
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            Microsoft.Office.Interop.Excel.Range targetArea = null;
            Microsoft.Office.Interop.Excel.Range rows = null;
            Microsoft.Office.Interop.Excel.Range columns = null;
            string transactionToken = null;
            bool transactionCommitted = false;

            try
            {
                // A null target or matrix writes nothing and throws nothing; each skip is only
                // logged.
                if (targetRange == null || extractedMatrix == null)
                {
                    LogHelper.Info("提取文本写入已跳过：提取结果或目标单元格无效。");
                    return;
                }

                if (!IsSingleCellSelection(targetRange))
                {
                    LogHelper.Info("提取文本写入已跳过：目标位置必须是一个单元格。");
                    return;
                }

                worksheet = targetRange.Worksheet;
                // The matrix dimensions set the size of the block written from the single target
                // cell, e.g. a 3 x 2 matrix at C5 fills C5:D7.
                int extractedRows = extractedMatrix.GetLength(0);
                int extractedCols = extractedMatrix.GetLength(1);
                if (extractedRows <= 0 || extractedCols <= 0)
                {
                    LogHelper.Info("提取文本写入已跳过：提取结果为空。");
                    return;
                }

                // The end row and column are computed as long so the bounds test cannot overflow.
                // For example, a 10-row matrix starting at row 1,048,570 ends at 1,048,579, which
                // is past a 1,048,576-row sheet, so the write is skipped.
                long endRow = (long)targetRange.Row + extractedRows - 1;
                long endCol = (long)targetRange.Column + extractedCols - 1;

                rows = worksheet.Rows;
                columns = worksheet.Columns;
                long worksheetRows = GetWorksheetDimensionCount(rows, "行数");
                long worksheetCols = GetWorksheetDimensionCount(columns, "列数");
                // A dimension count of zero or less is treated as unusable, so the write is
                // skipped rather than guessing the sheet size.
                if (worksheetRows <= 0 || worksheetCols <= 0 || endRow > worksheetRows || endCol > worksheetCols)
                {
                    LogHelper.Info("提取文本写入已跳过：目标位置不足以容纳提取结果。");
                    return;
                }

                // The target block runs from the anchor cell to the computed end, so its size
                // matches the matrix exactly.
                targetArea = CreateExcelWebPageWorksheetRange(worksheet, targetRange.Row, targetRange.Column, (int)endRow, (int)endCol);
                // The token is also stored in UnDoManager.token, and the target block is
                // snapshotted before any cell changes.
                transactionToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = transactionToken;
                UnDoManager.SnapshotRange(transactionToken, worksheet.Name, targetArea);
                // If the snapshot cannot restore the block exactly, the throw below reaches the
                // catch while transactionCommitted is still false. The transaction is then aborted
                // and no cell is written.
                if (!UnDoManager.CanRestoreExactly(transactionToken, out string undoSnapshotError))
                {
                    throw new InvalidOperationException(
                        "无法创建完整撤销快照，已取消写入提取文本：" + undoSnapshotError);
                }

                // The flag is set just before the write. From here on, a failure is committed in
                // the catch under an "unfinished" label instead of being aborted, so a partly
                // applied write can still be undone.
                transactionCommitted = true;
                // The whole matrix is written with one Value2 assignment rather than cell by cell.
                targetArea.Value2 = extractedMatrix;
                UnDoManager.Commit(transactionToken, "撤销 提取文本写入 操作");
                // Clearing the token stops the catch from committing or aborting a transaction
                // that has already been committed.
                transactionToken = null;
                LogHelper.Info($"成功将提取的文本按原选区结构写入范围 {targetArea.Address[missing, missing, XlReferenceStyle.xlA1]}，大小：{extractedRows}x{extractedCols}");
            }
            catch (Exception ex)
            {
                // Errors end here after logging; nothing is rethrown to the caller.
                if (!string.IsNullOrEmpty(transactionToken))
                {
                    if (transactionCommitted)
                    {
                        UnDoManager.Commit(transactionToken, "撤销 未完成的提取文本写入 操作");
                    }
                    else
                    {
                        UnDoManager.Abort(transactionToken);
                    }
                    transactionToken = null;
                }

                LogHelper.Error($"写入提取文本到范围失败: {ex.Message}", ex);
            }
            finally
            {
                // Only targetArea, which this method created, is released; targetRange belongs to
                // the caller.
                if (targetArea != null) ReleaseComObject(targetArea);
            }
        }

        /// <summary>
        /// 将文本片段写入目标单元格
        /// </summary>
        /// <param name="targetCell">目标单元格</param>
        /// <param name="extractedTexts">提取的文本片段列表</param>
        private static void WriteExtractedTextsToCell(Range targetCell, List<string> extractedTexts)
        {
            try
            {
                // A single fragment is written unchanged, and several are joined with
                // Environment.NewLine, so ["ab", "cd"] puts "ab" and "cd" on two lines. An empty
                // list takes the join branch and writes an empty string. A null list or target
                // ends in the catch, which only logs.
                if (extractedTexts.Count == 1)
                {
                    // 单个片段，直接写入
                    targetCell.Value2 = extractedTexts[0];
                }
                else
                {
                    // 多个片段，用换行符连接
                    var combinedText = string.Join(Environment.NewLine, extractedTexts);
                    targetCell.Value2 = combinedText;
                }

                LogHelper.Info($"成功将 {extractedTexts.Count} 个文本片段写入单元格 {targetCell.Address[missing, missing, XlReferenceStyle.xlA1]}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"写入提取文本到单元格失败: {ex.Message}", ex);
            }
        }

        #endregion

        #region 无公式排序方法

        /// <summary>
        /// 创建数据排序UserControl
        /// </summary>
        /// <returns>返回基于WebView的数据排序用户界面</returns>
        public static UserControl DataSortUserControl()
        {
            var form = new WebViewUserControl(new Uri(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "DataSort.html")).AbsoluteUri);

            // 注册WebView处理器
            form.RegisterHandler(async (command, payload, trace) =>
            {
                // The load and save config commands are handled here. Every other command,
                // including the sort actions, goes to HandleDataSortAction with the trace and the
                // panel itself.
                if (command == "LOAD_DATASORT_CONFIG")
                {
                    return await HandleLoadDataSortConfig(payload, form);
                }
                else if (command == "SAVE_DATASORT_CONFIG")
                {
                    return await HandleSaveDataSortConfig(payload, form);
                }

                return await HandleDataSortAction(command, payload, trace, form);
            });

            return form;
        }

        /// <summary>
        /// 处理加载数据排序设置请求
        /// </summary>
        private static async Task<JToken> HandleLoadDataSortConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== HandleLoadDataSortConfig 开始处理 ===");

                // The whole configuration is one JSON string. An empty string means nothing has
                // been saved yet, so the defaults are sent.
                var settingsJson = Settings.Default.DataSortConfig;
                LogHelper.Info($"原始设置 JSON 长度: {settingsJson?.Length ?? 0} 字符");

                if (string.IsNullOrEmpty(settingsJson))
                {
                    LogHelper.Info("设置为空，使用默认设置");
                    var defaultSettings = GetDefaultDataSortSettings();
                    LogHelper.Info($"默认设置: {JsonConvert.SerializeObject(defaultSettings)}");
                    return JToken.FromObject(new
                    {
                        success = true,
                        config = defaultSettings
                    });
                }

                // Stored JSON is passed through unchanged, so the page receives whatever shape was
                // last saved. A parse error falls into the catch, which also replies with the
                // defaults and success = true.
                var config = JToken.Parse(settingsJson);
                LogHelper.Info($"解析成功的 config: {config.ToString(Formatting.None)}");
                LogHelper.Info($"即将发送给前端的对象: {new { success = true, config }.GetType().FullName}");

                return JToken.FromObject(new
                {
                    success = true,
                    config
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载数据排序设置失败: " + ex.Message, ex);
                // 返回默认设置
                var defaultSettings = GetDefaultDataSortSettings();
                return JToken.FromObject(new
                {
                    success = true,
                    config = defaultSettings
                });
            }
        }

        /// <summary>
        /// 处理保存数据排序设置请求
        /// </summary>
        private static async Task<JToken> HandleSaveDataSortConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                // A missing payload or config key gives null, which SaveDataSortSettingsAsJson
                // stores as an empty string, so the next load falls back to the defaults.
                var configData = payload?["config"];

                // 保存设置到配置文件
                SaveDataSortSettingsAsJson(configData);

                return JToken.FromObject(new { success = true, message = "数据排序设置保存成功" });
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存数据排序设置失败: " + ex.Message, ex);
                return JToken.FromObject(new { success = false, message = "保存设置失败: " + ex.Message });
            }
        }

        /// <summary>
        /// 获取数据排序默认设置
        /// </summary>
        private static object GetDefaultDataSortSettings()
        {
            // The category and order strings match the cases PerformDataSort checks, "区域排序" and
            // "升序", so the defaults choose a region sort in ascending order. targetRange starts
            // empty.
            return new
            {
                targetRange = "",
                sortCategory = "区域排序",
                sortMethod = "数值",
                sortOrder = "升序",
                advancedOptions = new
                {
                    hasHeader = false,
                    ignoreCase = false,
                    ignoreBlank = false,
                    keepFormat = false,
                    expandSelection = false
                }
            };
        }

        /// <summary>
        /// 保存数据排序设置到配置文件（JSON 直接序列化）
        /// </summary>
        private static void SaveDataSortSettingsAsJson(JToken configData)
        {
            try
            {
                LogHelper.Info("=== SaveDataSortSettingsAsJson 开始保存 ===");
                // The config is stored compactly with Formatting.None, and Save writes it at once;
                // failures are only logged.
                string configJson = configData?.ToString(Formatting.None) ?? "";
                Settings.Default.DataSortConfig = configJson;
                Settings.Default.Save();
                LogHelper.Info($"数据排序设置保存成功，配置长度: {configJson.Length} 字符");
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存数据排序设置失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 执行数据排序操作
        /// </summary>
        private static DataSortResult PerformDataSort(Microsoft.Office.Interop.Excel.Range targetRange, string sortCategory, string sortMethod, string sortOrder)
        {
            int processedCells = 0;
            try
            {
                LogHelper.Info($"开始执行数据排序: category={sortCategory}, method={sortMethod}, order={sortOrder}");

                // Checks run in this order: one contiguous area, at most 100,000 cells, then no
                // merged cells. Each failed check returns a result with Success false instead of
                // throwing.
                if (targetRange == null || !HasSingleArea(targetRange))
                {
                    return new DataSortResult
                    {
                        Success = false,
                        Message = "数据排序只支持连续的有效单元格区域",
                        ProcessedCells = 0
                    };
                }

                if (GetRangeCellCount(targetRange) > 100000)
                {
                    return new DataSortResult
                    {
                        Success = false,
                        Message = "排序区域过大，已跳过数据排序",
                        ProcessedCells = 0
                    };
                }

                // The merged-cell check is skipped only for "单元格内排序"; every other category,
                // including unknown ones, must pass it.
                if (sortCategory != "单元格内排序" && RangeContainsMergedCells(targetRange))
                {
                    return new DataSortResult
                    {
                        Success = false,
                        Message = "排序区域内含合并单元格，暂不支持，请先取消合并后再执行",
                        ProcessedCells = 0
                    };
                }

                var application = ExcelHandler.Instance.xlApp;
                // Any order other than exactly "升序" sorts descending.
                bool isAscending = sortOrder == "升序";
                // Screen updating and calculation mode are saved before being turned off. The
                // inner finally restores both through RestoreExcelState whether the sort succeeds
                // or throws.
                bool previousScreenUpdating = application.ScreenUpdating;
                XlCalculation previousCalculation = application.Calculation;
                application.ScreenUpdating = false;
                application.Calculation = XlCalculation.xlCalculationManual;
                try
                {
                    switch (sortCategory)
                    {
                        case "区域排序":
                            processedCells = PerformRegionSort(targetRange, sortMethod, isAscending);
                            break;

                        case "行内排序":
                            processedCells = PerformRowSort(targetRange, sortMethod, isAscending);
                            break;

                        case "列内排序":
                            processedCells = PerformColumnSort(targetRange, sortMethod, isAscending);
                            break;

                        case "单元格内排序":
                            processedCells = PerformCellSort(targetRange, sortMethod, isAscending);
                            break;

                        default:
                            // An unknown category throws inside the try, so the settings are still
                            // restored and the outer catch turns the error into a failed result.
                            throw new System.Exception($"不支持的排序种类: {sortCategory}");
                    }

                    string orderDesc = isAscending ? "升序" : "降序";
                    return new DataSortResult
                    {
                        Success = true,
                        Message = $"{sortCategory}完成，共处理 {processedCells} 个单元格（{sortMethod}，{orderDesc}）",
                        ProcessedCells = processedCells
                    };
                }
                finally
                {
                    RestoreExcelState(application, previousScreenUpdating, previousCalculation, "数据排序");
                }
            }
            catch (Exception ex)
            {
                // processedCells is still 0 if the sort itself threw, because it is only assigned
                // from a finished sort. It can be nonzero here only when a later step, such as
                // restoring the Excel state, fails.
                LogHelper.Error("执行数据排序失败: " + ex.Message, ex);
                return new DataSortResult
                {
                    Success = false,
                    Message = "数据排序失败: " + ex.Message,
                    ProcessedCells = processedCells
                };
            }
        }

        /// <summary>
        /// MergeCells is read for the whole range. Only a plain false counts as unmerged; true,
        /// null or any other value, such as what Excel returns for a partly merged range, counts as
        /// merged, and so does a read error.
        /// </summary>
        private static bool RangeContainsMergedCells(Microsoft.Office.Interop.Excel.Range range)
        {
            object mergedState;

            try
            {
                mergedState = range.MergeCells;
                return mergedState is null ||
                    !(mergedState is bool mergedBoolean) ||
                    mergedBoolean;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"数据排序读取合并单元格状态失败，按含合并处理: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// 区域排序：将整个选区作为一个整体，按数值或字母排序
        /// </summary>
        private static int PerformRegionSort(Microsoft.Office.Interop.Excel.Range targetRange, string sortMethod, bool isAscending)
        {
            LogHelper.Info("执行区域排序");

            // Row and column counts are taken from the range and checked as array sizes. Value2 is
            // then passed through EnsureTwoDimensionalArray with those sizes before being
            // flattened into one list.
            int rows = ToArrayDimension(GetRangeRowCount(targetRange), "排序区域行数");
            int cols = ToArrayDimension(GetRangeColumnCount(targetRange), "排序区域列数");
            var values = FlattenValues(EnsureTwoDimensionalArray(targetRange.Value2, rows, cols));
            // The whole selection is sorted as one list, ignoring row and column boundaries.
            var sortedValues = SortValues(values, sortMethod, isAscending);
            int index = 0;
            var oneBased = new object[rows, cols];
            // Sorted values are placed back row by row: in a 2 x 3 range the first three go into
            // row 1 and the next three into row 2. If the list holds fewer than rows x cols
            // values, the trailing cells are set to null and so cleared.
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    oneBased[r, c] = index < sortedValues.Count ? sortedValues[index++] : null;
                }
            }

            // The zero-based matrix is converted with ToOneBasedArray and then written with one
            // Value2 assignment.
            targetRange.Value2 = ToOneBasedArray(oneBased);
            // The count returned is the number of sorted values, which is smaller than the cell
            // count when the list is shorter than the range.
            return sortedValues.Count;
        }

        #endregion
    }
}
