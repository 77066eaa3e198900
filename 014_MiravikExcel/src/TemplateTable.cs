/*
 * Formats a selected contiguous Excel range as a styled table: a green border with dashed inner
 * lines, centred 12-point black wrapped text, a bold white-on-green first row, and wider columns
 * where the header text contains certain keywords. BeautifyAndProcessTable first rejects
 * multi-area selections and asks for confirmation when the cell, row or column count exceeds a
 * limit. It then turns off screen updating and alerts, applies the styling, and restores both
 * settings in a finally block. ParseRangeToColumns and GetColumnNumberFromExcelColumn turn the A1
 * address into a per-column array whose length drives the column-width loop.
 */
using Miravik.Common;
using Newtonsoft.Json;
using Microsoft.Office.Interop.Excel;
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Miravik.Excel
{
    public class TemplateTable
    {
        /// <summary>
        /// Exceeding any one of these three limits triggers the confirmation prompt; they do not
        /// block the operation.
        /// </summary>
        private const long MaxTemplateTableCells = 200000;
        private const long MaxTemplateTableRows = 20000;
        private const long MaxTemplateTableColumns = 1000;

        /// <summary>
        /// Returns the caller's fallback when the range is null or the count throws, so each caller
        /// decides whether an unreadable size counts as too large or as invalid.
        /// </summary>
        private static long GetRangeCellCount(Microsoft.Office.Interop.Excel.Range range, long fallback)
        {
            if (range == null) return fallback;
            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info("TemplateTable.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return fallback;
            }
        }

        /// <summary>
        /// Works like GetRangeCellCount for one dimension; dimensionName is only passed through to
        /// ExcelRangeMetrics.
        /// </summary>
        private static long GetRangeDimensionCount(Microsoft.Office.Interop.Excel.Range range, string dimensionName, long fallback)
        {
            if (range == null) return fallback;
            try
            {
                return ExcelRangeMetrics.GetDimensionCount(range, dimensionName);
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info("TemplateTable.GetRangeDimensionCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return fallback;
            }
        }

        /// <summary>
        /// A selection made of several separate blocks has more than one area; a null range is
        /// treated as not single.
        /// </summary>
        private static bool HasSingleArea(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null) return false;
            Microsoft.Office.Interop.Excel.Areas areas = null;
            areas = range.Areas;
            return areas != null && areas.Count == 1;
        }

        public static void BeautifyAndProcessTable(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null) return;
            try
            {
                Microsoft.Office.Interop.Excel.Range rangeRows = null;
                Microsoft.Office.Interop.Excel.Range rangeColumns = null;
                // These are fetched inside the try so a COM failure here is caught and reported
                // like any other failure of the size checks.
                rangeRows = range.Rows;
                rangeColumns = range.Columns;

                if (!HasSingleArea(range))
                {
                    MessageBox.Show("表格美化暂不支持不连续区域，请选择连续区域后再执行。", "提示");
                    return;
                }

                // Because the fallback is long.MaxValue, a count that cannot be read is treated as
                // over the limit and prompts. Button2 is the default, so pressing Enter answers No
                // and cancels.
                if (GetRangeCellCount(range, long.MaxValue) > MaxTemplateTableCells ||
                    GetRangeDimensionCount(rangeRows, "行数", long.MaxValue) > MaxTemplateTableRows ||
                    GetRangeDimensionCount(rangeColumns, "列数", long.MaxValue) > MaxTemplateTableColumns)
                {
                    if (MessageBox.Show(
                        "表格美化区域较大，执行及撤销可能耗时较长，是否继续？",
                        "提示",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception during the checks aborts before any formatting is applied.
                Miravik.Common.LogHelper.Info("模板表格美化统计选区失败，已跳过: " + ex.Message);
                MessageBox.Show("无法统计表格美化区域大小，请缩小选区后重试。", "提示");
                return;
            }

            Microsoft.Office.Interop.Excel.Application application = ExcelHandler.Instance.xlApp;
            // Captured before the try so the finally block can put back the user's own settings.
            bool originalScreenUpdating = application.ScreenUpdating;
            bool originalDisplayAlerts = application.DisplayAlerts;
            Microsoft.Office.Interop.Excel.Range titleRows = null;
            Microsoft.Office.Interop.Excel.Range titleColumns = null;
            Microsoft.Office.Interop.Excel.Range firstRow = null;
            Microsoft.Office.Interop.Excel.Range rowsRange = null;
            Microsoft.Office.Interop.Excel.Range titleCells = null;
            Microsoft.Office.Interop.Excel.Range columnsRange = null;
            Microsoft.Office.Interop.Excel.Range headerRow = null;
            Microsoft.Office.Interop.Excel.Range bodyRows = null;
            Microsoft.Office.Interop.Excel.Worksheet sheet = null;
            bool ownsBodyRows = false;
            try
            {
                application.ScreenUpdating = false;
                application.DisplayAlerts = false;
                // The address must match the $A$1:$B$2 form; an address without a colon, such as a
                // single cell $A$1, makes ParseRangeToColumns throw, and that exception leaves the
                // method after finally restores Excel state.
                string[] rangeArray = ParseRangeToColumns(range.get_Address(ReferenceStyle: Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1));
                titleRows = range.Rows;
                titleColumns = range.Columns;
                // A fallback of 0 makes an unreadable count fail the check below; the int.MaxValue
                // bound exists because get_Resize takes int arguments.
                long rowCount = GetRangeDimensionCount(titleRows, "行数", 0);
                long columnCount = GetRangeDimensionCount(titleColumns, "列数", 0);
                if (rowCount <= 0 || columnCount <= 0 || rowCount > int.MaxValue || columnCount > int.MaxValue)
                {
                    MessageBox.Show("无法确认表格美化区域行列数，请缩小选区后重试。", "提示");
                    return;
                }

                // The body starts one row below the selection's top-left cell and spans rowCount-1
                // rows, so A1:D10 gives A2:D10; a one-row selection uses the range itself as the
                // body.
                if (rowCount > 1)
                {
                    sheet = range.Worksheet;
                    if (sheet != null)
                    {
                        firstRow = sheet.Cells[range.Row + 1, range.Column] as Microsoft.Office.Interop.Excel.Range;
                    }
                    if (firstRow == null)
                    {
                        MessageBox.Show("无法定位表格内容区域，请重新选择表格范围后再执行。", "提示");
                        return;
                    }
                    bodyRows = firstRow != null ? firstRow.get_Resize((int)(rowCount - 1), (int)columnCount) : null;
                    // Marks bodyRows as a COM object created here and therefore released here; the
                    // caller's range is never released.
                    ownsBodyRows = bodyRows != null;
                }
                else
                {
                    bodyRows = range;
                }

                // The whole range first gets continuous borders, then the inside horizontal and
                // vertical lines are overridden to dashed.
                range.Borders.Color = ColorTranslator.FromHtml("#064420").ToArgb();
                range.Borders.LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlDash;
                range.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlDash;
                range.Font.Color = Color.Black;
                range.Font.Size = 12;
                range.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter;
                range.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
                range.WrapText = true;
                range.Rows.AutoFit();

                // The header is always the first row of the selection, including when it is the
                // only row.
                headerRow = titleRows[1, Type.Missing] as Microsoft.Office.Interop.Excel.Range;
                headerRow.Interior.Color = ColorTranslator.FromHtml("#064420").ToArgb();
                headerRow.Font.Color = Color.White;
                headerRow.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter;
                headerRow.Font.Bold = true;


                // widthFor32 is tested first, so a header matching a keyword from it gets width 32
                // and left alignment; otherwise a widthFor22 match sets width 22; other columns
                // keep their width.
                String[] widthFor22 = {"名称"};
                String[] widthFor32 = { "特征", "内容", "工程", "名称" };
                titleCells = headerRow.Cells;
                // ColumnWidth applies to whole sheet columns in Excel, so using the body's columns
                // still widens the header cells too.
                columnsRange = bodyRows.Columns;

                // The loop count comes from the address's column span, which for a single area
                // equals columnCount.
                for (int i = 0; i < rangeArray.Length; i++)
                {
                    Microsoft.Office.Interop.Excel.Range cell = null;
                    
                    {
                        cell = titleCells[i + 1, Type.Missing] as Microsoft.Office.Interop.Excel.Range;
                        // Text is the displayed cell text; a null cell gives an empty string,
                        // which matches no keyword.
                        string titleName = Convert.ToString(cell?.Text ?? string.Empty);
                        if (widthFor32.Any(keyword => titleName.Contains(keyword)))
                        {
                            Microsoft.Office.Interop.Excel.Range textColumn = columnsRange[i + 1, Type.Missing] as Microsoft.Office.Interop.Excel.Range;
                            textColumn.ColumnWidth = 32;
                            textColumn.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignLeft;
                        }
                        else if (widthFor22.Any(keyword => titleName.Contains(keyword)))
                        {
                            (columnsRange[i + 1, Type.Missing] as Microsoft.Office.Interop.Excel.Range).ColumnWidth = 22;
                        }
                    }
                }
                columnsRange = null;
                titleCells = null;
                headerRow = null;
                // Releasing here and clearing the flag keeps the finally block from releasing the
                // same object a second time.
                if (ownsBodyRows && bodyRows != null)
                {
                    ReleaseRange(bodyRows);
                    bodyRows = null;
                    ownsBodyRows = false;
                }
                firstRow = null;
                sheet = null;
                titleColumns = null;
                titleRows = null;
            }
            finally
            {
                // Covers early returns and exceptions that skip the release on the normal path.
                if (ownsBodyRows && bodyRows != null)
                {
                    ReleaseRange(bodyRows);
                }
                RestoreExcelState(application, originalScreenUpdating, originalDisplayAlerts);
            }
        }

        /// <summary>
        /// Ignores null and non-COM objects, and swallows any error from the release itself.
        /// </summary>
        private static void ReleaseRange(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject)) return;
            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Errors are logged rather than rethrown, so a failed restore cannot replace an exception
        /// already leaving BeautifyAndProcessTable.
        /// </summary>
        private static void RestoreExcelState(Microsoft.Office.Interop.Excel.Application app, bool screenUpdating, bool displayAlerts)
        {
            try
            {
                if (app == null) return;
                app.DisplayAlerts = displayAlerts;
                app.ScreenUpdating = screenUpdating;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("恢复模板表格美化 Excel 状态失败: " + ex.Message, ex);
            }
        }




        /// <summary>
        /// Reads letters as base-26 digits with A=1 and no zero digit, so AB gives 2*1 + 1*26 = 28.
        /// Only uppercase A-Z give meaningful results; an empty string returns 0.
        /// </summary>
        public static int GetColumnNumberFromExcelColumn(string columnName)
        {
            int number = 0;
            int pow = 1;
            for (int i = columnName.Length - 1; i >= 0; i--)
            {
                char letter = columnName[i];
                number += (letter - 'A' + 1) * pow;
                pow *= 26;
            }
            return number;
        }
        public static string[] ParseRangeToColumns(string range)
        {
            // Both column and row must carry $, which is the absolute form get_Address returns by
            // default; only the first match in the string is used.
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
            // For $B$2:$D$5 the columns run from 2 to 4, giving 3 elements indexed from 0.
            string[] result = new string[endColumnNumber - startColumnNumber + 1];
            for (int i = startColumnNumber; i <= endColumnNumber; i++)
            {
                result[i - startColumnNumber] = Beautify.IntToString(i);
            }
            return result;
        }

    }

    public class MainTable
    {
        

        public MainTable() { }
    }

}
