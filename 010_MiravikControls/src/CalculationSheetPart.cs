/*
 * Builds and maintains a calculation table inside an Excel worksheet through COM interop.
 * CreateAndBeautifySheet reads the column layout from the "CalculationSheet" ini section, where
 * each ColumnN entry holds name, width, alignment and type separated by commas, and styles the
 * header and body. It then calls AddFingerprint and DefineStyleColumns, which store the header row
 * and the key column positions as hidden worksheet names. AutoCalculation evaluates cleaned
 * expression lines by writing each one as a formula into the result cell and summing the values.
 * UpdateNameForLeftCell binds a code name to a cell through a worksheet name, and the highlight
 * and replace helpers work on dictionaries keyed by code names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;

using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Miravik.Common;
using Miravik.Model;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Miravik.Controls
{
    public class CalculationSheetPart
    {
        /// <summary>
        /// Returns true only when the whole display text equals one of the listed error codes,
        /// ignoring case; text that merely contains a code, such as "x#N/A", does not count.
        /// </summary>
        public static bool IsError(string cellText)
        {
            // 扩展错误代码检查
            return new List<string>
            {
                "#DIV/0!","#N/A", "#NAME?", "#NULL!", "#NUM!", "#REF!", "#VALUE!", 
                "#CALC!","#SPILL!", "#UNKNOWN!","#GETTING_DATA!"
            }.Any(errorCode => cellText.Equals(errorCode, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// 清洗表达式
        /// </summary>
        /// <param name="textExpression"></param>
        /// <returns></returns>
        public static string ExtractFormula(string textExpression)
        {
            // Bracketed notes are removed first, then full-width and typographic operators become
            // Excel operators, π becomes PI(), braces become parentheses and ‰ becomes /1000.
            // Example: "[width]2×3＋{1+1}" gives "2*3+(1+1)", and "5‰" gives "5/1000". Every letter
            // x or X is turned into "*".
            return Regex.Replace(textExpression, @"\[.*?\]", string.Empty).Replace("＋", "+").Replace("－", "-").Replace("×", "*").Replace("X", "*").Replace("x", "*").Replace("÷", "/").Replace("／", "/").Replace("π", "PI()").Replace("Π", "PI()").Replace("{", "(").
             Replace("}", ")").Replace("‰", "/1000").Trim();
        }
        /// <summary>
        /// 将列号转换成列名
        /// </summary>
        /// <param name="columnIndex"></param>
        /// <returns></returns>
        public static String ExcelColumnNameFromIndex(int columnIndex)
        {
            // Bijective base-26 conversion with 1 meaning "A". For 28: modulo is 1, giving "B",
            // and dividend becomes 1; then modulo is 0, giving "A", so the result is "AB". For 26:
            // modulo is 25, giving "Z", and dividend becomes 0. Zero or negative input returns an
            // empty string.
            int dividend = columnIndex;
            String columnName = String.Empty;
            while (dividend > 0)
            {
                int modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (int)((dividend - modulo) / 26);
            }
            return columnName;
        }

        /// <summary>
        /// Expects "R,G,B" and packs it with red in the low byte, the order Excel's Color property
        /// uses. Example: "255,0,0" gives 255 and "0,128,0" gives 32768. int.Parse throws on a
        /// non-numeric part.
        /// </summary>
        public static int ConvertToExcelColor(string colorString)
        {
            string[] parts = colorString.Split(',');
            if (parts.Length == 3)
            {
                int red = int.Parse(parts[0]);
                int green = int.Parse(parts[1]);
                int blue = int.Parse(parts[2]);

                //计算Excel颜色代码
                int colorCode = blue * 256 * 256 + green * 256 + red;
                return colorCode;
            }

            // 默认返回黑色
            return Color.Black.ToArgb();
        }
        /// <summary>
        /// 高亮注释及代码名
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="codeNameResults"></param>
        public static void HighlightCommentsAndCodes(Microsoft.Office.Interop.Excel.Range cell, Dictionary<string, double> codeNameResults)
        {

            // Regex positions are taken from the displayed text, so they line up with the
            // character runs only while Text shows the same characters as the cell's content.
            string cellText = cell.Text.ToString();
            // 获取注释颜色
            string commentColorStr = IniFunction.getString("CalculationSheetStyle", "CommentColor", "255,0,0", IniFunction.FileName);
            string codeColorStr = IniFunction.getString("CalculationSheetStyle", "CodeColor", "0,128,0", IniFunction.FileName);
            // 解析颜色字符串并转换为Excel颜色值
            Color commentColor = ColorFunction.ParseColorFromString(commentColorStr);
            // Same red-low-byte packing as ConvertToExcelColor, but done on the parsed Color. For
            // the default "255,0,0" this gives 255.
            long commentExcelColor = (long)commentColor.B << 16 | (long)commentColor.G << 8 | commentColor.R;
            Color codeColor = ColorFunction.ParseColorFromString(codeColorStr);
            long codeExcelColor = (long)codeColor.B << 16 | (long)codeColor.G << 8 | codeColor.R;
            // 将全部字符颜色设置成黑色
            cell.get_Characters(Type.Missing, Type.Missing).Font.Color = "00000000";
            // 高亮显示注释（中括号内的内容）
            foreach (Match match in Regex.Matches(cellText, @"\[.*?\]"))
            {
                // Characters uses 1-based start positions, hence Index + 1. The lazy match covers
                // each bracket pair together with its brackets.
                cell.get_Characters(match.Index + 1, match.Length).Font.Color = commentExcelColor;
            }
            // 高亮显示代号名及所做的操作符
            foreach (string result in codeNameResults.Keys)
            {
                // 匹配在操作符前的代号名
                string patternBefore = @"(?<=\+|\-|\*|\/|\^|\()(" + Regex.Escape(result) + @")";
                // Highlights occurrences that directly follow an operator or "(". A name at the
                // very start of the text is not matched here; it is caught by the pattern below
                // when an operator follows it.
                foreach (Match match in Regex.Matches(cellText, patternBefore))
                {
                    cell.get_Characters(match.Index + 1, match.Length).Font.Color = codeExcelColor;
                }
                // 匹配在操作符后的代号名
                string patternAfter = @"(" + Regex.Escape(result) + @")(?=\+|\-|\*|\/|\^|\)|%|$|×|÷)";
                // Highlights occurrences followed by an operator, ")", "%", the end of the text,
                // or the characters × and ÷. Both passes can color the same run, which has no
                // extra effect.
                foreach (Match match in Regex.Matches(cellText, patternAfter))
                {
                    cell.get_Characters(match.Index + 1, match.Length).Font.Color = codeExcelColor;
                }
            }
        }
        /// <summary>
        /// 系统代码防止被篡改的指纹
        /// </summary>
        /// <param name="worksheet"></param>
        public static void AddFingerprint(ref Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {


            // The name refers to a string constant rather than a range, so it has no
            // RefersToRange; UpdateNameForLeftCell relies on that lookup failing for such names.
            string Fingerprint = $"=\"易造价在手，下班就能走\"";
            Microsoft.Office.Interop.Excel.Name names = null;
            try
            {
                // A name that already exists is redefined by Names.Add instead of being
                // duplicated, so repeated calls keep a single entry.
                names = worksheet.Names.Add(
                    Name: "MiravikSlogan",
                    RefersTo: Fingerprint
                );
                names.Visible = false;
                names.Comment = "不要删除此名称，否则计算失效";
            }
            finally
            {
                if (names != null)
                {
                    ReleaseComObject(names);
                }
            }


        }
        /// <summary>
        /// 定义标题行号，隐藏名称定义
        /// </summary>
        /// <param name="worksheet"></param>
        public static void DefineStyleColumns(ref Microsoft.Office.Interop.Excel.Worksheet worksheet, string ColumnsNumberStr, int rowNumber)
        {
            // 获取当前工作表的名称
            string worksheetName = worksheet.Name;
            // 动态构建公式
            string rowFormula = $@"=ROW({worksheetName}!A${rowNumber})";
            // 定义一个隐藏的标题行
            Microsoft.Office.Interop.Excel.Name RowNumberTitle = null;
            try
            {
                // RowNumberTitle resolves to the header row through ROW() on column A with an
                // absolute row, so it keeps following that row when rows above it are inserted or
                // deleted.
                RowNumberTitle = worksheet.Names.Add(
                    Name: "RowNumberTitle",
                    RefersTo: rowFormula
                );
                RowNumberTitle.Visible = false;
                RowNumberTitle.Comment = "标题行的行号";
            }
            finally
            {
                if (RowNumberTitle != null)
                {
                    ReleaseComObject(RowNumberTitle);
                }
            }
            // 定义一个隐藏的列
            int start_column = 0;
            // A comma in ColumnsNumberStr marks the compacted layout that CreateAndBeautifySheet
            // produces after deleting non-key columns. Only the part before the first comma is
            // used as the start column.
            if (ColumnsNumberStr.IndexOf(",") > -1)
            {
                start_column = int.Parse(ColumnsNumberStr.Split(',')[0]);
            }
            else
            {
                start_column = int.Parse(ColumnsNumberStr);
            }

            int MaxConlumnNumber = 100;
            // Scans Column1 to Column100 and stops at the first empty entry. A Column entry with
            // fewer than four parts is skipped, but it still uses up an index i.
            for (int i = 1; i <= MaxConlumnNumber; i++)
            {
                string currentConfig = IniFunction.getString("CalculationSheet", string.Format("Column{0}", i), "", IniFunction.FileName);
                if (string.IsNullOrEmpty(currentConfig))
                {
                    break;
                }

                string[] configParts = currentConfig.Split(',');
                if (configParts.Length >= 4)
                {
                    string columnType = configParts[3];
                    if (!string.IsNullOrEmpty(columnType))
                    {
                        // 根据列类型确定名称
                        string rangeName = string.Empty;
                        string comment = string.Empty;

                        // Only the three key types get a name; any other type leaves rangeName
                        // empty and defines nothing.
                        switch (columnType)
                        {
                            case "计算式":
                                rangeName = "ColumnCalculationFormula";
                                comment = "列的[计算式]列号";
                                break;
                            case "结果":
                                rangeName = "ColumnResult";
                                comment = "列的[结果]列号";
                                break;
                            case "代号":
                                rangeName = "ColumnCodeName";
                                comment = "列的[代号名称]列号";
                                break;
                            default:
                                break;
                        }
                        if (!string.IsNullOrEmpty(rangeName))
                        {
                            // 动态构建公式
                            string columnFormula = string.Empty;
                            if (ColumnsNumberStr.IndexOf(",") > -1)
                            {
                                // In the compacted layout, key columns sit side by side from the
                                // start column in config order. If "代号" and "结果" are the only
                                // keyed entries and the start column is 3, they map to C and D,
                                // whatever their config indexes are.
                                columnFormula = $@"=COLUMN({worksheetName}!${ExcelColumnNameFromIndex(start_column)}1)";
                                start_column++;

                            }
                            else
                            {
                                // Without compaction, each config index keeps its own offset. For
                                // example, Column2 with start column 3 maps to column 4, "D".
                                columnFormula = $@"=COLUMN({worksheetName}!${ExcelColumnNameFromIndex(i + start_column - 1)}1)";
                            }
                            // 定义一个隐藏的列
                            Microsoft.Office.Interop.Excel.Name HiddenColumn = null;
                            try
                            {
                                HiddenColumn = worksheet.Names.Add(
                                    Name: rangeName,
                                    RefersTo: columnFormula
                                );
                                HiddenColumn.Visible = false;
                                HiddenColumn.Comment = comment;
                            }
                            finally
                            {
                                if (HiddenColumn != null)
                                {
                                    ReleaseComObject(HiddenColumn);
                                }
                            }
                        }

                    }
                }
            }
            //将列类型为【计算式】的列设置为文本格式
            Microsoft.Office.Interop.Excel.Name columnCalculationFormula = null;
            Microsoft.Office.Interop.Excel.Range formulaRange = null;
            try
            {
                // This lookup depends on the loop above having defined ColumnCalculationFormula,
                // so the configuration needs a column of type "计算式".
                columnCalculationFormula = worksheet.Names.Item("ColumnCalculationFormula");
                string IntToStringColNum = IntToString(GetColumnNumberFromFormula(worksheet, (string)columnCalculationFormula.RefersTo));
                // Rows 1 to 600 of the formula column get the text format "@", so expressions
                // typed there stay as text instead of being evaluated by Excel.
                formulaRange = worksheet.Range[IntToStringColNum + "1", IntToStringColNum + "600"];
                formulaRange.NumberFormatLocal = "@";
            }
            finally
            {
                if (formulaRange != null)
                {
                    ReleaseComObject(formulaRange);
                }
                if (columnCalculationFormula != null)
                {
                    ReleaseComObject(columnCalculationFormula);
                }
            }

        }
        /// <summary>
        /// 将整数转换为工作表的列名
        /// </summary>
        /// <param name="number">列号</param>
        /// <returns>转成功的列名</returns>
        public static string IntToString(int number)
        {
            // Same bijective base-26 algorithm as ExcelColumnNameFromIndex: 1 gives "A", 27 gives
            // "AA", and 0 gives an empty string.
            int dividend = number;
            string columnName = string.Empty;

            while (dividend > 0)
            {
                int modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (int)((dividend - modulo) / 26);
            }

            return columnName;
        }

        private static bool IsSingleCellRange(Range range)
        {
            // A failed count comes back from GetRangeCellCount as long.MaxValue, so a range that
            // cannot be counted is rejected here.
            if (range == null || GetRangeCellCount(range, "single cell range") != 1L)
            {
                return false;
            }

            Areas areas = null;
            areas = range.Areas;
            // Checking Areas rules out multi-area selections, even though the cell count test
            // above already demands exactly one cell.
            return areas != null && areas.Count == 1;
        }

        private static Range CreateWorksheetRange(Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            // Builds an A1 address string such as "C5:H20". The invariant culture keeps the row
            // digits in plain ASCII form.
            string startCell = ExcelColumnNameFromIndex(startColumn) + startRow.ToString(CultureInfo.InvariantCulture);
            string endCell = ExcelColumnNameFromIndex(endColumn) + endRow.ToString(CultureInfo.InvariantCulture);
            return worksheet.Range[startCell + ":" + endCell];
        }

        private static Range GetRangeCell(Range range, int row, int column)
        {
            Range cells = range?.Cells;
            // Indexes are 1-based and relative to the range's top-left cell, not to the worksheet.
            return cells?[row, column] as Range;
        }

        private static long GetRangeCount(Range range, string rangeName)
        {
            if (range == null)
            {
                return 0L;
            }

            try
            {
                // CountLarge is tried first because Range.Count can overflow on very large ranges.
                // Count is kept as a fallback.
                return Convert.ToInt64(range.CountLarge);
            }
            catch (Exception ex)
            {
                LogHelper.Info("CalculationSheetPart CountLarge failed for " + rangeName + ", try Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(range.Count);
            }
            catch (Exception ex2)
            {
                LogHelper.Info("CalculationSheetPart Count failed for " + rangeName + ", treat as unavailable range: " + ex2.Message);
                // A count that cannot be read is reported as 0. In CreateAndBeautifySheet this
                // makes the fit check fail, which is the opposite of GetRangeCellCount, where a
                // failed count is reported as long.MaxValue.
                return 0L;
            }
        }

        private static Range GetRangeColumn(Range range, int column)
        {
            Range columns = range?.Columns;
            return columns?[column] as Range;
        }

        private static Range GetWorksheetColumn(Worksheet worksheet, int column)
        {
            Range columns = worksheet?.Columns;
            return columns?[column] as Range;
        }

        private static bool WorksheetNameExists(Worksheet worksheet, string nameToFind)
        {
            Names names = null;
            names = worksheet?.Names;
            if (names == null)
            {
                return false;
            }

            int count = names.Count;
            // Names uses 1-based indexes. The count is read once, before the loop starts.
            for (int index = 1; index <= count; index++)
            {
                Name name = null;
                try
                {
                    name = names.Item(index);
                    if (name == null)
                    {
                        continue;
                    }

                    // The comparison ignores case, matching how Excel itself treats name
                    // uniqueness.
                    if (string.Equals(name.Name, nameToFind, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                finally
                {
                    if (name != null)
                    {
                        // Each Name is released in finally, also on the early return true, so no
                        // reference is left behind.
                        ReleaseComObject(name);
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// 创建并美化计算表格表头
        /// </summary>
        public static void CreateAndBeautifySheet(ref Worksheet xlWorksheet, string controlid, Range RangeValue)
        {
            // Both null inputs and a non-single-cell target are rejected with ArgumentException
            // before anything is written to the sheet.
            if (xlWorksheet == null || RangeValue == null)
            {
                throw new ArgumentException("计算表插入位置无效");
            }
            if (!IsSingleCellRange(RangeValue))
            {
                throw new ArgumentException("计算表插入位置必须是一个单元格");
            }

            int startrow = RangeValue.Row;
            int startcolumn = RangeValue.Column;
            string startcolumnName = ExcelColumnNameFromIndex(startcolumn);
            int MaximumConfigColumn = 99;
            int configColumns = 0;
            // Counts consecutive ini entries Column1 to Column99 and stops at the first empty one,
            // so a gap ends the layout. DefineStyleColumns scans up to 100 entries.
            for (int i = 1; i <= MaximumConfigColumn; i++)
            {
                if (string.IsNullOrEmpty(IniFunction.getString("CalculationSheet", string.Format("Column{0}", i), "", IniFunction.FileName)))
                {
                    break;
                }
                else
                {
                    configColumns++;
                }
            }

            long availableColumns = GetRangeCount(xlWorksheet.Columns, "worksheet columns");
            long requiredLastColumn = (long)startcolumn + configColumns - 1;
            // The table must fit to the right of the insertion cell. With 16384 sheet columns and
            // 6 configured entries, starting at column 16380 needs column 16385 and is rejected.
            // An empty configuration is rejected too.
            if (configColumns == 0 || requiredLastColumn > availableColumns)
            {
                throw new ArgumentException("计算表插入位置剩余列数不足");
            }


            Range HeaderWholeRange = null;
            Range HeaderTitleRows = null;
            try
            {
                // The styled area runs from the insertion row down to the last used row of the
                // sheet. It is never shorter than the header row.
                int beautifyLastRow = Math.Max(RangeValue.Row, GetLastUsedRow(xlWorksheet));
                HeaderWholeRange = CreateWorksheetRange(xlWorksheet, RangeValue.Row, startcolumn, beautifyLastRow, configColumns + startcolumn - 1);//确定要美化的区域
                for (int i = 1; i <= configColumns; i++)
                {
                    #region 设置标题行，并调整宽度
                    string currentConfig = IniFunction.getString("CalculationSheet", string.Format("Column{0}", i), "", IniFunction.FileName);
                    string[] configParts = currentConfig.Split(',');
                    if (configParts.Length >= 4)
                    {
                        Range CellObject = null;
                        string Name = configParts[0];
                        // A width that does not parse as an integer falls back to 10.
                        int Width = int.TryParse(configParts[1], out int tempWidth) ? tempWidth : 10;
                        string Align = configParts[2];
                        XlHAlign xlHAlign = XlHAlign.xlHAlignGeneral;
                        //将值写入表头首行
                        CellObject = GetRangeCell(RangeValue, 1, i);//因为是美化区域的第一行
                        CellObject.Value2 = Name;
                        //调整宽度
                        CellObject.EntireColumn.ColumnWidth = Width;//设置宽度
                        //设置对齐
                        switch (Align)
                        {
                            case "居中":
                                xlHAlign = XlHAlign.xlHAlignCenter;
                                break;
                            case "左":
                                xlHAlign = XlHAlign.xlHAlignLeft;
                                break;
                            case "右":
                                xlHAlign = XlHAlign.xlHAlignRight;
                                break;
                            default:
                                break;
                        }
                        // Alignment and wrapping apply to the whole column of the styled area, not
                        // only to the header cell.
                        CellObject = GetRangeColumn(HeaderWholeRange, i);
                        // Wrap is chosen by the header name, not by the type field in the fourth
                        // part.
                        if (Name == "计算公式")
                        {
                            CellObject.WrapText = true;
                        }
                        CellObject.HorizontalAlignment = xlHAlign;

                        #endregion
                    }

                }
                //美化标题行
                HeaderTitleRows = CreateWorksheetRange(xlWorksheet, RangeValue.Row, startcolumn, RangeValue.Row, configColumns + startcolumn - 1);
                string fontColorStr = IniFunction.getString("CalculationSheetStyle", "FontColor", "255,255,255", IniFunction.FileName);
                string backgroundColorStr = IniFunction.getString("CalculationSheetStyle", "BackgroundColor", "0,128,0", IniFunction.FileName);
                int excelFontColor = ConvertToExcelColor(fontColorStr);
                int excelBackgroundColor = ConvertToExcelColor(backgroundColorStr);
                //设置颜色,背景色和字体色
                HeaderTitleRows.Interior.Color = excelBackgroundColor;
                HeaderTitleRows.Font.Color = excelFontColor;
                HeaderTitleRows.HorizontalAlignment = XlHAlign.xlHAlignCenter;

                // Row height, hairline borders and the font apply to every row of the styled area,
                // including existing data rows below the header.
                HeaderWholeRange.RowHeight = 30;//设置行高
                HeaderWholeRange.Borders.LineStyle = XlLineStyle.xlContinuous;//设置表格线
                HeaderWholeRange.Borders.Weight = XlBorderWeight.xlHairline;//表格线粗细

                Microsoft.Office.Interop.Excel.Window window = ExcelHandler.Instance?.xlApp?.ActiveWindow;//窗口冻结
                if (window != null)
                {
                    // SplitRow is the number of rows above the split, so setting it to the header
                    // row freezes every row up to and including the header.
                    window.SplitRow = startrow;
                    window.FreezePanes = true;                   //冻结窗口
                }

                HeaderWholeRange.Cells.Font.Name = "宋体"; // 设置字体为宋体

                #region 执行美化后的动作

                AddFingerprint(ref xlWorksheet); //添加指纹
                string ColumnsNumberStr = string.Empty;
                // When a control ID is given, only columns whose header is "计算公式", "计算结果" or "代号"
                // are kept. The trailing comma in ColumnsNumberStr then tells DefineStyleColumns
                // to use the compacted layout.
                if (!string.IsNullOrEmpty(controlid))
                {//根据控件ID做删除美化列动作，因为假如仅有一列是序号，那么删除的答案就有问题，故做特殊处理
                    // The start column's number comes from
                    // TemplateTable.GetColumnNumberFromExcelColumn applied to its letter name, not
                    // from startcolumn directly.
                    int COLINIndex = TemplateTable.GetColumnNumberFromExcelColumn(startcolumnName);                
                    ColumnsNumberStr = COLINIndex.ToString() + ",".ToString();
                    //操作集合，先确定要删除哪些列号
                    List<int> delColnum = new List<int>();
                    Range colCount = null;
                    colCount = HeaderTitleRows.Columns;
                    for (int colIndex = 1; colIndex <= colCount.Count; colIndex++)
                    {
                        Range testRange = null;
                        testRange = GetRangeCell(HeaderTitleRows, 1, colIndex);
                        string headerText = Convert.ToString(testRange.Text);
                        // Header text is read back from the sheet through Text, so the comparison
                        // uses the displayed value.
                        if (!(headerText == "计算公式" || headerText == "计算结果" || headerText == "代号"))
                        {
                            // 将删除的列号添加到集合中
                            delColnum.Add(colIndex + startcolumn - 1);
                        }
                    }
                    //删除列
                    for (int deletingIndex = delColnum.Count - 1; deletingIndex >= 0; deletingIndex--)
                    {
                        Range deletingRange = GetWorksheetColumn(xlWorksheet, delColnum[deletingIndex]);
                        if (deletingRange == null)
                        {
                            continue;
                        }
                        _ = deletingRange.Delete();
                    }


                }
                else
                {
                    // Without a control ID no column is removed, and the plain start column
                    // selects the per-index mapping in DefineStyleColumns.
                    ColumnsNumberStr = startcolumn.ToString();
                }
                // 定义名称框里的名称
                DefineStyleColumns(ref xlWorksheet, ColumnsNumberStr, startrow);

                #endregion
            }
            finally
            {
                if (HeaderTitleRows != null)
                {
                    ReleaseComObject(HeaderTitleRows);
                    HeaderTitleRows = null;
                }
                if (HeaderWholeRange != null)
                {
                    ReleaseComObject(HeaderWholeRange);
                    HeaderWholeRange = null;
                }
            }

        }

        /// <summary>
        /// Returns the sheet row of the used range's bottom edge. For a used range of B3:D10 that
        /// is 3 + 8 - 1 = 10. A null used range gives 1.
        /// </summary>
        private static int GetLastUsedRow(Worksheet worksheet)
        {
            Range usedRange = null;
            usedRange = worksheet.UsedRange;
            if (usedRange == null)
            {
                return 1;
            }

            Range rows = null;
            rows = usedRange.Rows;
            return usedRange.Row + Convert.ToInt32(GetRangeCellCount(rows, "used rows")) - 1;
        }

        /// <summary>
        /// Same fallback order as GetRangeCount, but a failed count is reported as long.MaxValue
        /// instead of 0.
        /// </summary>
        private static long GetRangeCellCount(Range range, string rangeName)
        {
            try
            {
                return Convert.ToInt64(range.CountLarge);
            }
            catch (Exception ex)
            {
                LogHelper.Info("CalculationSheetPart CountLarge failed for " + rangeName + ", try Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(range.Count);
            }
            catch (Exception ex2)
            {
                LogHelper.Info("CalculationSheetPart Count failed for " + rangeName + ", treat as large range: " + ex2.Message);
                return long.MaxValue;
            }
        }

        private static void SetOffsetInteriorColor(Range targetCell, int columnOffset, object color = null, object colorIndex = null)
        {
            Range offsetCell = null;
            Interior interior = null;
            // The painted cell sits on the same row, columnOffset columns away from targetCell.
            offsetCell = targetCell.Offset[0, columnOffset];
            interior = offsetCell?.Interior;
            if (interior == null)
            {
                return;
            }

            // When colorIndex is given it wins, and color is ignored.
            if (colorIndex != null)
            {
                interior.ColorIndex = colorIndex;
            }
            else
            {
                interior.Color = color;
            }
        }

        /// <summary>
        /// 自动调整计算
        /// </summary>
        /// <param name="targetCell"></param>
        /// <param name="textExpression"></param>
        /// <param name="NcalculationFormula"></param>
        /// <param name="Nresult"></param>
        /// <param name="NcodeName"></param>
        public static void AutoCalculation(Range targetCell, string textExpression, int NcalculationFormula, int Nresult, int NcodeName)
        {
            // Each non-empty line of the cleaned expression is evaluated separately, and the
            // results are added up. Lines "2*3" and "4" give 10.
            string formula = ExtractFormula(textExpression);
            if (!string.IsNullOrWhiteSpace(formula))
            {
                string[] expressions = formula
                    .Replace("\r\n", "\n")
                    .Replace('\r', '\n')
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                double totalResult = 0;
                bool calculationFailed = false;

                foreach (string expression in expressions)
                {
                    string currentFormula = expression.Trim();
                    if (string.IsNullOrWhiteSpace(currentFormula))
                    {
                        continue;
                    }

                    try
                    {
                        // The cell itself serves as the evaluator. Each line is written as a
                        // formula and the whole application is recalculated, so the cell's earlier
                        // contents are overwritten.
                        targetCell.Formula = "=" + currentFormula;
                        ExcelHandler.Instance?.xlApp?.Calculate();

                        string displayText = targetCell.Text?.ToString();
                        // The literal display text "-2.147E+09" is treated as a failure, the same
                        // as an Excel error code.
                        if (IsError(displayText) || displayText == "-2.147E+09")
                        {
                            calculationFailed = true;
                            LogHelper.Info($"计算表格公式计算失败，单元格显示错误。公式: {currentFormula}, 显示值: {displayText}");
                            // The first failing line stops evaluation, so later lines are not
                            // tried.
                            break;
                        }

                        // Value2 is preferred; Value is read only when Value2 is null.
                        object calculatedValue = targetCell.Value2 ?? targetCell.Value;
                        if (!TryConvertToDouble(calculatedValue, out double numValue))
                        {
                            calculationFailed = true;
                            LogHelper.Info($"计算表格公式结果不是有效数值。公式: {currentFormula}, 结果: {calculatedValue}");
                            break;
                        }

                        totalResult += numValue;
                    }
                    catch (Exception ex)
                    {
                        calculationFailed = true;
                        LogHelper.Info($"计算表格公式写入或计算失败。公式: {currentFormula}, 错误: {ex.Message}");
                        break;
                    }
                }

                if (calculationFailed)
                {
                    // The offset NcalculationFormula - Nresult goes from the result column to the
                    // formula column, so the expression cell is marked yellow. With the formula in
                    // column 3 and the result in column 4 the offset is -1.
                    SetOffsetInteriorColor(targetCell, NcalculationFormula - Nresult, XlRgbColor.rgbYellow);
                    targetCell.ClearContents();
                }
                else
                {
                    // The summed number replaces the last line's formula, so the result cell ends
                    // up holding a constant instead of a formula.
                    targetCell.Value = totalResult;
                    ExcelHandler.Instance?.xlApp?.Calculate();

                    string resultText = (string)targetCell.Text;
                    if (IsError(resultText) || resultText == "-2.147E+09")
                    {
                        SetOffsetInteriorColor(targetCell, NcalculationFormula - Nresult, XlRgbColor.rgbYellow);
                        targetCell.ClearContents();
                    }
                    else
                    {
                        // On success the formula cell's fill is set through ColorIndex, replacing
                        // any earlier yellow marking.
                        SetOffsetInteriorColor(targetCell, NcalculationFormula - Nresult, colorIndex: 0);
                        // Reading Value and writing it to Value2 stores the displayed result back
                        // as a plain value.
                        targetCell.Value2 = targetCell.Value;
                    }
                }
            }
            else
            {
                LogHelper.Info("计算表格表达式为空或无法提取，跳过自动计算");
            }
        }

        private static bool TryConvertToDouble(object value, out double result)
        {
            result = 0;
            if (value == null)
            {
                return false;
            }

            try
            {
                result = Convert.ToDouble(value);
                return !double.IsNaN(result) && !double.IsInfinity(result);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"计算表格公式结果转换数值失败，按计算失败处理。结果: {value}, 错误: {ex.Message}");
                return false;
            }
        }

        // 检查是否为负十亿整数
        public static bool IsNegativeBillionNumber(string s)
        {
            // 判断是否以负号开头
            if (!s.StartsWith("-") || s.Length <= 1)
                return false;

            // 去除负号判断剩余部分是否为数字
            string numberPart = s.Substring(1);

            // 确保数字部分是纯数字
            if (!IsAllDigits(numberPart))
                return false;
            // 检查是否为负十亿级别（10-11位数字）
            if (numberPart.Length > 10)
            {
                return true;
            }
            return false;
        }

        // 私有辅助方法：检查字符串是否全为数字
        private static bool IsAllDigits(string s)
        {
            foreach (char c in s)
            {
                // char.IsDigit also accepts Unicode decimal digits from other scripts, not only
                // 0-9.
                if (!char.IsDigit(c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// 设置计算式的字体颜色，按变量颜色高亮显示
        /// </summary>
        /// <param name="cell"></param>
        public static void SetCodeColumn(Range cell)
        {
            // 如果单元格为空，直接返回
            if (string.IsNullOrEmpty(cell.Text.ToString()))
                return;
            // 获取代号片段颜色
            string codeColorStr = IniFunction.getString("CalculationSheetStyle", "CodeColor", "0,128,0", IniFunction.FileName);
            Color codeColor = ColorFunction.ParseColorFromString(codeColorStr);
            // Red goes in the low byte, so "0,128,0" gives 32768.
            long codeExcelColor = (long)codeColor.B << 16 | (long)codeColor.G << 8 | codeColor.R;
            // 高亮显示代号名
            cell.Font.Color = codeExcelColor;



        }

        /// <summary>
        /// 高亮特定模式的文本
        /// </summary>
        /// <param name="cell">Excel单元格</param>
        /// <param name="cellText">单元格文本内容</param>
        /// <param name="startChar">起始字符</param>
        /// <param name="endChar">结束字符</param>
        /// <param name="color">高亮颜色</param>
        private static void HighlightPattern(Range cell, string cellText, char startChar, char endChar, long color)
        {
            int startIndex = 0;

            // Scans for each start character and its next end character. An unmatched start
            // character ends the scan.
            while ((startIndex = cellText.IndexOf(startChar, startIndex)) != -1)
            {
                int endIndex = cellText.IndexOf(endChar, startIndex + 1);

                // 如果找不到结束字符，跳出循环
                if (endIndex == -1)
                    break;

                // 计算开始位置和长度（含边界字符）
                int contentStartIndex = startIndex + 1;
                // Start is 1-based and the length covers both boundary characters. In "a[b]c", '['
                // sits at index 1 and ']' at index 3, which gives Characters(2, 3) over "[b]".
                int contentLength = endIndex - startIndex + 1;

                // 高亮显示内容
                cell.get_Characters(contentStartIndex, contentLength).Font.Color = color;


                // The scan resumes after the end character, so pairs never overlap and nested
                // pairs are not found.
                startIndex = endIndex + 1;
            }
        }
        /// <summary>
        /// 替换代号名为对应的数值，确保替换的正确性
        /// </summary>
        /// <param name="textExpression"></param>
        /// <param name="codeNameResults"></param>
        /// <returns></returns>
        public static string ReplaceCodeNamesWithValues(string textExpression, Dictionary<string, double> codeNameResults)
        {
            // Full-width parentheses are normalized first, so the ")" and "(" lookarounds also
            // match them.
            textExpression = textExpression.Replace("（", "(").Replace("）", ")");
            // Longest names go first. With {"A":1, "BA":2} and "BA+1", replacing "A" first would
            // give "B1+1"; this order gives "2+1" instead.
            foreach (var item in codeNameResults.OrderByDescending(item => item.Key.Length)) // 按长度降序排序，避免子串替换问题
            {
                // 使用完整的正则表达式来确保代号名是作为独立的部分被替换
                // 这将确保替换仅针对代号名本身，而不是包含该代号名的部分
                string pattern = @"(?<=\+|\-|\*|\/|\()(" + Regex.Escape(item.Key) + @")(?=\+|\-|\*|\/|\^|\)|%|$)" +
                                 @"|(" +
                                 Regex.Escape(item.Key) + @")(?=\+|\-|\*|\/|\^|\)|%|$)";

                textExpression = Regex.Replace(textExpression, pattern, match =>
                {
                    if (codeNameResults.ContainsKey(match.Value))
                    {
                        // The number is written with double.ToString, which uses the current
                        // culture.
                        return codeNameResults[match.Value].ToString(); // 将代号名替换为其数值
                    }
                    return match.Value; // 如果没有找到，则保留原始值
                });
            }

            return textExpression;
        }


        /// <summary>
        /// 删除跟当前选中单元格处于相同行的左侧单元格的名称定义，并赋给新名称
        /// </summary>
        /// <param name="cell"></param>
        public static void UpdateNameForLeftCell(Range cell, int NcalculationFormula, int Nresult, int NcodeName)
        {
            if (cell != null && cell.Value2 != null)
            {
                Worksheet sh = cell.Worksheet;
                Range leftCell = null;
                // The offset Nresult - NcodeName moves from the code-name cell to the result
                // column on the same row. That result cell is the one the name will point to.
                leftCell = cell.Offset[0, Nresult - NcodeName];
                string CodeName = cell.Value2.ToString();

                List<Name> toDelete = new List<Name>();
                Names names = null;
                names = sh.Names;
                // The name count is read once, and matches are only collected here. Deleting
                // inside the loop would shift the 1-based indexes.
                for (int i = names.Count, j = 1; j <= i; j++)
                {
                    Name name = null;
                    Range refersToRange = null;
                    bool keepName = false;
                    try
                    {
                        name = names.Item(j);
                        if (name == null)
                        {
                            continue;
                        }

                        // A name that refers to a constant or formula instead of a range throws a
                        // COMException on RefersToRange, and the empty catch skips it.
                        refersToRange = name.RefersToRange;
                        // Both addresses use the default absolute A1 form, such as "$D$5", so a
                        // name matches only if it covers exactly that one address.
                        if (refersToRange != null && refersToRange.get_Address(ReferenceStyle: XlReferenceStyle.xlA1) == leftCell.get_Address(ReferenceStyle: XlReferenceStyle.xlA1))
                        {
                            toDelete.Add(name);
                            // A matched Name is kept alive for deletion below, and the finally
                            // block does not release it here.
                            keepName = true;
                        }
                    }
                    catch (COMException)
                    {
                    }
                    finally
                    {
                        if (refersToRange != null)
                        {
                            ReleaseComObject(refersToRange);
                        }
                        if (!keepName && name != null)
                        {
                            ReleaseComObject(name);
                        }
                    }
                }
                foreach (Name name in toDelete)
                {
                    try
                    {
                        name.Delete();
                    }
                    finally
                    {
                        if (name != null)
                        {
                            ReleaseComObject(name);
                        }
                    }
                }
                string uniqueCodeName = CodeName;
                int renameIndex = 1;
                // A name still in use gets a suffix: if "L" and "L_1" exist, the result is "L_2".
                // The names deleted above no longer count.
                while (WorksheetNameExists(sh, uniqueCodeName))
                {
                    uniqueCodeName = string.Format("{0}_{1}", CodeName, renameIndex++);
                }

                Name addedName = null;
                try
                {
                    // The new name points at the result cell through the sheet name and its
                    // local-format A1 address.
                    addedName = sh.Names.Add(uniqueCodeName, "=" + sh.Name + "!" + leftCell.get_AddressLocal(ReferenceStyle: XlReferenceStyle.xlA1));
                }
                finally
                {
                    if (addedName != null)
                    {
                        ReleaseComObject(addedName);
                    }
                }
            }
        }
        /// <summary>
        /// 获取列号从公式字符串中
        /// </summary>
        /// <param name="sh"></param>
        /// <returns></returns>
        public static int GetColumnNumberFromFormula(Microsoft.Office.Interop.Excel.Worksheet sh, string formula)
        {
            // Takes the letters between the first "$" and a following digit. "=COLUMN(Sheet1!$C1)"
            // yields "C", which ConvertColumnLetterToNumber turns into a number. No match returns
            // 0.
            var matches = Regex.Match(formula, @"\$(\w+?)\d+");
            if (matches.Success)
            {
                return Miravik.Common.ExcelFunction.ConvertColumnLetterToNumber(matches.Groups[1].Value);
            }
            return 0;
        }
        /// <summary>
        /// 获取行号从公式字符串中
        /// </summary>
        /// <param name="sh"></param>
        /// <returns></returns>
        public static int GetRowNumberFromFormula(Microsoft.Office.Interop.Excel.Worksheet sh, string formula)
        {
            // Returns the first run of digits right after a "$". "=ROW(Sheet1!A$5)" gives 5, and
            // no match gives 0.
            var matches = Regex.Match(formula, @"\$(\d+)");
            if (matches.Success)
            {
                return int.Parse(matches.Groups[1].Value);
            }
            return 0;
        }
        /// <summary>
        /// 检测代号名是否合法
        /// </summary>
        /// <param name="cell"></param>
        /// <returns></returns>
        public static bool IsSuitableCodeName(Range cell)
        {
            // An empty cell counts as suitable, so blank code-name cells pass validation.
            if (cell == null || cell.Value2 == null)
                return true; 

            return !IsInvalidCodeName(cell.Value2.ToString());
        }
        /// <summary>
        /// 代号名是否错误
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool IsInvalidCodeName(string name)
        {
            // An empty name counts as valid here, which matches IsSuitableCodeName's handling of
            // empty cells.
            if (string.IsNullOrEmpty(name))
            {
                return false; 
            }

            // 判断是否包含数字开头
            if (Char.IsDigit(name.FirstOrDefault()))
            {
                return true; // 数字开头的名称不允许
            }

            // 判断是否包含不允许的字符
            if (name.Contains("[") || name.Contains("]") || name.Contains(".") || name.Contains(" "))
            {
                return true; // 包含无效字符
            }

            // 判断是否包含不合法符号
            if (new[] { '+', '-', '*', '/', '=', '<', '>' }.Any(op => name.Contains(op)))
            {
                return true; // 包含无效符号
            }

            // 判断是否过长
            if (name.Length > 255)
            {
                return true; // 名称超出最大长度
            }

            // 检查名称是否是 Excel 预定义的名称
            if (new[] { "TRUE", "FALSE", "NULL", "AND", "OR" }.Contains(name.ToUpper()))
            {
                return true; // 这些是 Excel 的保留关键字
            }

            return false; // 符合规范
        }
        /// <summary>
        /// Releases one reference of a COM wrapper. Null and non-COM objects are ignored, and any
        /// exception from the release is swallowed.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            if (comObject == null)
            {
                return;
            }

            try
            {
                if (Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
            }
        }

    }
}
