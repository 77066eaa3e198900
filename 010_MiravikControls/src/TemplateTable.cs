/*
 * Styles a contiguous Excel selection as a table. The first row becomes a dark green header with
 * white bold text, and every cell gets borders, centred 12-pt wrapped text and auto-fit rows. A
 * first pass counts cells, rows and columns and asks for confirmation above set limits. It aborts
 * on multi-area selections or when counting fails. The styling pass switches off screen updating
 * and alerts, restores them in a finally block, and widens data columns whose header text contains
 * a keyword. Helper methods convert between column numbers and letters and release the COM
 * wrappers created along the way.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Miravik.Controls
{
    public class TemplateTable
    {
        /// <summary>
        /// Above any one of these three limits, the user must confirm before styling starts. Row
        /// and column limits are checked separately from the cell total, so a single 1001-column
        /// row also triggers the prompt.
        /// </summary>
        private const long MaxTemplateTableCells = 200000;
        private const long MaxTemplateTableRows = 20000;
        private const long MaxTemplateTableColumns = 1000;

        /// <summary>
        /// Returns false for null or for a selection made of several areas, such as a Ctrl-click
        /// multi-selection.
        /// </summary>
        private static bool HasSingleArea(Range range)
        {
            if (range == null)
                return false;
            Areas areas = null;
            areas = range.Areas;
            return areas != null && areas.Count == 1;
        }

        // 模板明细太复杂，先只开放连续矩形区域美化
        public static void BeautifyAndProcessTable(Range range)
        {
            if (range == null)
                return;
            try
            {
                // These Rows and Columns collections exist only for counting in this first pass.
                // The styling pass fetches its own.
                Range rowRange = null;
                Range columnRange = null;
                rowRange = range.Rows;
                columnRange = range.Columns;
                if (!HasSingleArea(range))
                {
                    MessageBox.Show("表格美化暂不支持不连续区域，请选择连续区域后再执行。", "提示");
                    return;
                }
                // 统计行列数用 long，避免超范围时报错
                long cellCount = GetRangeCellCount(range, "range");
                // When counting fails completely, GetRangeCellCount returns long.MaxValue. That
                // always exceeds the limits, so the user is asked rather than the code aborting.
                long rowCount = GetRangeCellCount(rowRange, "rows");
                long columnCount = GetRangeCellCount(columnRange, "columns");
                if (cellCount > MaxTemplateTableCells || rowCount > MaxTemplateTableRows || columnCount > MaxTemplateTableColumns)
                {
                    // 超阈值时先确认是否继续
                    var confirm = MessageBox.Show("表格美化区域较大，执行及撤销可能耗时较长，是否继续？", "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
                    // Button2 (No) is the default, so pressing Enter cancels.
                    if (confirm != DialogResult.Yes)
                        return;
                }
            }
            catch (Exception ex)
            {
                // 统计失败就直接中止
                LogHelper.Info("模板表格美化统计选区失败，已跳过: " + ex.Message);
                MessageBox.Show("无法统计表格美化区域大小，请缩小选区后重试。", "提示");
                return;
            }

            // The Excel application comes from the shared ExcelHandler singleton. Its flags are
            // changed and restored, not those of range.Application.
            var excelApplication = Miravik.Common.ExcelHandler.Instance.xlApp;
            // 先保存状态，finally 里统一恢复
            var screenUpdating = excelApplication.ScreenUpdating;
            var displayAlerts = excelApplication.DisplayAlerts;
            Range rows = null;
            Range columns = null;
            Range contentRange = null;
            Range contentResizeSource = null;
            Worksheet ws = null;
            bool releaseContentRange = false;

            try
            {
                excelApplication.ScreenUpdating = false;
                excelApplication.DisplayAlerts = false;
                // 后面按列内容调整，先整块选中区美化
                string[] columns_name = ParseRangeToColumns(range.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, 0]);
                rows = range.Rows;
                columns = range.Columns;
                long rowCount = GetRangeCellCount(rows, "range rows");
                long columnCount = GetRangeCellCount(columns, "range columns");

                // The content range covers every row below the header. For B3:D10 the source cell
                // is B4, resized to 7 rows by 3 columns, giving B4:D10.
                if (rowCount > 1)
                {
                    ws = range.Worksheet;
                    // Uses BuildCellAddress rather than an offset, so the address is plain A1 text
                    // on the same worksheet.
                    contentResizeSource = ws?.Range[BuildCellAddress(range.Row + 1, range.Column)];
                    if (contentResizeSource == null)
                    {
                        MessageBox.Show("无法定位表格内容区域，请重新选择表格范围后再执行。", "提示");
                        return;
                    }
                    // Convert.ToInt32 throws OverflowException when a count exceeds int range.
                    contentRange = contentResizeSource.Resize[Convert.ToInt32(rowCount - 1), Convert.ToInt32(columnCount)];
                    // Marks the range for release only when it was created here by Resize. The
                    // caller's own range is never released.
                    releaseContentRange = contentRange != null;
                }
                else
                {
                    // With a single row there is no body, so the selection itself stands in as the
                    // content range. ws stays null here.
                    contentRange = range;
                    releaseContentRange = false;
                }

                // 先只做基础边框和文字样式
                range.Borders.Color = ColorTranslator.FromHtml("#064420").ToArgb();
                range.Borders.LineStyle = (int)XlLineStyle.xlContinuous;
                range.Borders[XlBordersIndex.xlInsideVertical].LineStyle = XlLineStyle.xlContinuous;
                range.Borders[XlBordersIndex.xlInsideHorizontal].LineStyle = XlLineStyle.xlContinuous;
                range.Font.Color = Color.Black;
                range.Font.Size = 12;
                range.HorizontalAlignment = (int)XlHAlign.xlHAlignCenter;
                range.VerticalAlignment = (int)XlVAlign.xlVAlignCenter;
                range.WrapText = true;
                // Runs after WrapText so that row heights grow to fit the wrapped lines.
                range.Rows.AutoFit();

                // 首行单独做表头样式
                Range titleRange = (rows[1] as Range);
                titleRange.Interior.Color = ColorTranslator.FromHtml("#064420").ToArgb();
                titleRange.Font.Color = Color.White;
                titleRange.HorizontalAlignment = (int)XlHAlign.xlHAlignCenter;
                titleRange.Font.Bold = true;

                // 几个内容列通常信息量更大，默认更宽一些
                string[] key_words = new string[] { "特征", "内容", "工程", "名称" };

                // columns_name only provides the column count. Its values are not read inside the
                // loop.
                for (int index = 0; index < columns_name.Length; index++)
                {
                    Range titleCell = null;
                    Range contentColumn = null;
                    try
                    {
                        // When the selection has a single row, ws is null. titleCell is then null
                        // and titleName is empty, so no keyword matches and no column width
                        // changes.
                        titleCell = ws?.Range[BuildCellAddress(range.Row, range.Column + index)] as Range;
                        string titleName = Convert.ToString(titleCell?.Text ?? string.Empty);
                        contentColumn = contentRange.Columns[index + 1] as Range;
                        // A header containing any keyword sets width 32 and left alignment on the
                        // body cells of that column only. The header cell keeps its centred
                        // alignment.
                        if (key_words.Any(keyword => titleName.Contains(keyword)))
                        {
                            // 重点信息列
                            contentColumn.ColumnWidth = 32;
                            contentColumn.HorizontalAlignment = (int)XlHAlign.xlHAlignLeft;
                        }
                        else if (titleName.Contains("名称"))
                        {
                            // 名称单独收窄一点
                            contentColumn.ColumnWidth = 22;
                        }
                    }
                    catch
                    {
                        // 单列调不动不影响整体美化
                    }
                    finally
                    {
                        // Only titleCell is released here. contentColumn is left to the runtime.
                        ReleaseComObject(titleCell);
                    }
                }
            }
            finally
            {
                // Releases in reverse order of creation and restores Excel state last, even after
                // an early return or an exception.
                if (releaseContentRange && contentRange != null)
                    ReleaseComObject(contentRange);
                ReleaseComObject(contentResizeSource);
                RestoreExcelState(excelApplication, screenUpdating, displayAlerts);
            }
        }

        /// <summary>
        /// For example, row 4 and column 2 give "B4". Invariant culture keeps the row digits free
        /// of locale formatting.
        /// </summary>
        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. Tracing 28: it becomes
        /// 27, 27 % 26 = 1 gives 'B', and 27 / 26 = 1. Then 1 becomes 0, giving 'A', and the loop
        /// ends with "AB". Zero or a negative number throws.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            if (column <= 0)
                throw new ArgumentOutOfRangeException(nameof(column));

            string address = string.Empty;
            while (column > 0)
            {
                column -= 1;
                address = ((char)('A' + column % 26)) + address;
                column /= 26;
            }

            return address;
        }

        /// <summary>
        /// Tries CountLarge first and then Count, logging each failure. If both fail it returns
        /// long.MaxValue, so callers treat an uncountable range as oversized. The name parameter is
        /// used only in log text.
        /// </summary>
        private static long GetRangeCellCount(Range range, string rangeName)
        {
            try
            {
                // 优先 CountLarge，统计大选区时更稳一些
                return Convert.ToInt64(range.CountLarge);
            }
            catch (Exception ex)
            {
                LogHelper.Info("TemplateTable CountLarge failed for " + rangeName + ", try Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(range.Count);
            }
            catch (Exception ex)
            {
                // 两种统计都失败就按超大区域处理
                LogHelper.Info("TemplateTable Count failed for " + rangeName + ", treat as large range: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Does nothing for null or for non-COM objects, and ignores errors from a wrapper that has
        /// already been released.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            if (comObject == null || !System.Runtime.InteropServices.Marshal.IsComObject(comObject))
                return;

            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
            }
            catch
            {
                // 已被外部释放就跳过
            }
        }

        /// <summary>
        /// Logs instead of throwing so that a restore failure inside a finally block does not hide
        /// the exception that got there first.
        /// </summary>
        private static void RestoreExcelState(Microsoft.Office.Interop.Excel.Application app, bool screenUpdating, bool displayAlerts)
        {
            try
            {
                if (app == null)
                    return;
                app.DisplayAlerts = displayAlerts;
                app.ScreenUpdating = screenUpdating;
            }
            catch (Exception ex)
            {
                // 异常中断也要把刷新状态放回去
                LogHelper.Error("恢复模板表格美化 Excel 状态失败: " + ex.Message, ex);
            }
        }

        // 列标转数字A=1 Z=26 AA=27 AB=28 依次类推
        public static int GetColumnNumberFromExcelColumn(string columnName)
        {
            int columnNumber = 0;
            int column = 1;

            for (int i = columnName.Length - 1; i >= 0; i--)
            {
                char c = columnName[i];
                columnNumber += ((int)c - (int)'A' + 1) * column;
                column *= 26;
            }

            return columnNumber;
        }

        /// <summary>
        /// Expects an absolute A1 range such as "$B$3:$D$10" and returns one entry per column from
        /// start to end. Here that is columns 2 to 4, so three entries, each converted by
        /// CalculationSheetPart.IntToString. Input without the "$col$row:$col$row" shape throws
        /// ArgumentException.
        /// </summary>
        public static string[] ParseRangeToColumns(string range)
        {
            Regex regex = new Regex(@"\$([A-Z]+)\$\d+:\$([A-Z]+)\$\d+");
            Match match = regex.Match(range);

            if (!match.Success || match.Groups.Count < 3)
            {
                throw new ArgumentException("Invalid range format.");
            }

            string startColumn = match.Groups[1].Value;
            string endColumn = match.Groups[2].Value;

            int startColumnNumber = GetColumnNumberFromExcelColumn(startColumn);
            int endColumnNumber = GetColumnNumberFromExcelColumn(endColumn);

            // If the end column precedes the start column, the array size is negative and array
            // creation throws.
            string[] columnNumbers = new string[endColumnNumber - startColumnNumber + 1];
            for (int i = startColumnNumber; i <= endColumnNumber; i++)
            {
                columnNumbers[i - startColumnNumber] = CalculationSheetPart.IntToString(i);
            }
            return columnNumbers;
        }
    }
}
