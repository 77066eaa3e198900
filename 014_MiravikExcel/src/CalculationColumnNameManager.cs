/*
 * Gives the code, formula and result columns of a calculation worksheet hidden, sheet-level Excel
 * names, so those columns can later be found by role instead of by position. DefineColumnRanges
 * builds one absolute single-column reference per role, replaces any earlier name of the same
 * text, and adds the name to the worksheet. GetColumnRange, GetCell and HasColumnNames resolve
 * those names back into Range objects through GetColumnNameByType. GetColumnIndex instead reads a
 * second set of names and turns their formulas into column numbers. Every Name or Range fetched
 * for internal use is released in a finally block, and most lookup failures are logged and
 * reported as null or 0 rather than thrown.
 */
using System;
using System.Collections.Generic;
using Miravik.Common;
using Microsoft.Office.Interop.Excel;

using System.Runtime.InteropServices;
namespace Miravik.Excel
{
    /// <summary>
    /// 计算表格名称管理器 - 用于为工作表列定义有意义的名称
    /// </summary>
    public class CalculationColumnNameManager
    {
        private readonly Worksheet _worksheet;
        /// <summary>
        /// Maps each Excel name to the RefersTo text it was last given; an entry is written only
        /// after Names.Add succeeds.
        /// </summary>
        private readonly Dictionary<string, string> _columnNames;

        // 列名称常量
        private const string CODE_COLUMN_NAME = "MiravikCodeColumn";
        private const string CALC_COLUMN_NAME = "MiravikCalcColumn";
        private const string RESULT_COLUMN_NAME = "MiravikResultColumn";
        /// <summary>
        /// These three names are only read, by GetColumnIndex; DefineColumnRanges never creates
        /// them, so they are not the same as the range names above.
        /// </summary>
        private const string CODE_COLUMN_INDEX_NAME = "ColumnCodeName";
        private const string CALC_COLUMN_INDEX_NAME = "ColumnCalculationFormula";
        private const string RESULT_COLUMN_INDEX_NAME = "ColumnResult";

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="worksheet">工作表对象</param>
        public CalculationColumnNameManager(Worksheet worksheet)
        {
            if (worksheet == null) throw new ArgumentNullException(nameof(worksheet));
            _worksheet = worksheet;
            _columnNames = new Dictionary<string, string>();
        }

        /// <summary>
        /// 定义列范围名称
        /// </summary>
        /// <param name="codeColumnIndex">代号列索引（从1开始）</param>
        /// <param name="calcColumnIndex">计算式列索引（从1开始）</param>
        /// <param name="resultColumnIndex">结果列索引（从1开始）</param>
        /// <param name="titleRow">标题行（数据从该行的下一行开始定义）</param>
        /// <param name="maxDataRow">数据最大行数（默认600行）</param>
        public void DefineColumnRanges(int codeColumnIndex, int calcColumnIndex, int resultColumnIndex, int titleRow, int maxDataRow = 600)
        {
            try
            {
                string sheetName = _worksheet.Name;
                // The first data row sits just under the title, while maxDataRow is an absolute
                // end row rather than a row count: titleRow 2 with the default covers rows 3 to
                // 600.
                int dataStartRow = titleRow + 1;

                DefineColumnRange(CODE_COLUMN_NAME, codeColumnIndex, dataStartRow, maxDataRow,
                    "代号列数据范围");
                DefineColumnRange(CALC_COLUMN_NAME, calcColumnIndex, dataStartRow, maxDataRow,
                    "计算式列数据范围");
                DefineColumnRange(RESULT_COLUMN_NAME, resultColumnIndex, dataStartRow, maxDataRow,
                    "结果列数据范围");

                LogHelper.Info($"计算表格列名称定义完成：代号列={codeColumnIndex}, 计算式列={calcColumnIndex}, 结果列={resultColumnIndex}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"定义列范围名称失败: {ex.Message}", ex);
                // The failure is logged and then rethrown, so a caller never gets a partly defined
                // set of names without also getting an exception.
                throw;
            }
        }

        /// <summary>
        /// 定义单个列的范围名称
        /// </summary>
        private void DefineColumnRange(string name, int columnIndex, int startRow, int endRow, string comment)
        {
            Name nameRef = null;
            try
            {
                // 删除已存在的名称
                DeleteNameIfExists(name);

                // 构建整列数据区域的引用
                string sheetName = GetSheetReferenceName(_worksheet.Name);
                string columnLetter = CalculationSheetPart.ExcelColumnNameFromIndex(columnIndex);
                // For column 3 on a sheet named Data with rows 3 to 600, this gives
                // ='Data'!$C$3:$C$600; the absolute references keep the name fixed to those cells.
                string refersTo = $"={sheetName}!${columnLetter}${startRow}:${columnLetter}${endRow}";

                nameRef = _worksheet.Names.Add(
                    Name: name,
                    RefersTo: refersTo
                );

                // 设置为不可见（用户不需要在Excel中看到）
                nameRef.Visible = false;
                nameRef.Comment = comment;
                _columnNames[name] = refersTo;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"定义列范围名称 {name} 失败: {ex.Message}", ex);
                throw;
            }
            finally
            {
                // Runs on success and on failure, so the Name returned by Names.Add is always
                // released.
                ReleaseComObject(nameRef);
            }
        }

        /// <summary>
        /// 获取指定列的范围对象（按列类型）
        /// </summary>
        /// <param name="columnType">列类型（Code/Calc/Result）</param>
        /// <returns>列的范围对象，如果失败则返回null</returns>
        public Range GetColumnRange(string columnType)
        {
            Name nameRef = null;
            try
            {
                var excelName = GetColumnNameByType(columnType);
                if (string.IsNullOrEmpty(excelName))
                    return null;

                // A name that is not defined ends in either this null check or the catch block,
                // and both paths return null.
                nameRef = _worksheet.Names.Item(excelName);
                if (nameRef == null)
                    return null;

                // The Range returned here belongs to the caller, who must release it; only the
                // Name wrapper is released in the finally block.
                return nameRef.RefersToRange;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"计算表格获取列范围失败，按未定义处理。列类型: {columnType}, 错误: {ex.Message}");
                return null;
            }
            finally
            {
                ReleaseComObject(nameRef);
            }
        }

        /// <summary>
        /// 获取指定列的列号（从1开始）
        /// </summary>
        /// <param name="columnType">列类型（Code/Calc/Result）</param>
        public int GetColumnIndex(string columnType)
        {
            Name nameRef = null;
            try
            {
                var excelName = GetColumnIndexNameByType(columnType);
                if (string.IsNullOrEmpty(excelName))
                    return 0;

                nameRef = _worksheet.Names.Item(excelName);
                if (nameRef == null)
                    return 0;

                // The column number is taken from the name's RefersTo formula text by
                // CalculationSheetPart, not from a Range.
                return CalculationSheetPart.GetColumnNumberFromFormula(_worksheet, (string)nameRef.RefersTo);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"计算表格获取列号失败，按 0 处理。列类型: {columnType}, 错误: {ex.Message}");
                return 0;
            }
            finally
            {
                ReleaseComObject(nameRef);
            }
        }

        /// <summary>
        /// 获取指定列和行的单元格
        /// </summary>
        /// <param name="columnType">列类型（Code/Calc/Result）</param>
        /// <param name="row">行号（相对于数据范围，从1开始）</param>
        /// <returns>单元格对象，若不存在返回 null</returns>
        public Range GetCell(string columnType, int row)
        {
            Range columnRange = null;
            Range rows = null;
            try
            {
                columnRange = GetColumnRange(columnType);
                if (columnRange == null) return null;

                // 相对于数据范围的行偏移
                int dataStartRow = columnRange.Row;
                // The row is relative to the named range: if the range starts at row 3, row 1 maps
                // to sheet row 3 and row 598 maps to row 600.
                int actualRow = dataStartRow + row - 1;

                // 检查是否在范围内
                rows = columnRange.Rows;
                // With a range of 3 to 600, row 599 maps to sheet row 601, which is outside the
                // range, so the method returns null; row 0 or a negative row is also rejected.
                if (actualRow < dataStartRow || actualRow > dataStartRow + rows.Count - 1)
                    return null;

                // The cell is taken from the worksheet at the named column, and the caller owns
                // the returned Range.
                return _worksheet.Cells[actualRow, columnRange.Column] as Range;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"计算表格获取指定行单元格失败，返回 null。列类型: {columnType}, 行: {row}, 错误: {ex.Message}");
                return null;
            }
            finally
            {
                // The column Range was used only to find the cell's position, so it is released
                // before the method returns.
                ReleaseComObject(columnRange);
            }
        }

        /// <summary>
        /// 根据列类型获取Excel中的名称
        /// </summary>
        private string GetColumnNameByType(string columnType)
        {
            // The match ignores case, so "code" and "Code" both work. A null columnType throws
            // here, and the calling methods catch that and return null.
            switch (columnType.ToUpper())
            {
                case "CODE": return CODE_COLUMN_NAME;
                case "CALC":
                case "CALCULATION":
                case "FORMULA": return CALC_COLUMN_NAME;
                case "RESULT": return RESULT_COLUMN_NAME;
                default: return null;
            }
        }

        private string GetColumnIndexNameByType(string columnType)
        {
            switch (columnType.ToUpper())
            {
                case "CODE": return CODE_COLUMN_INDEX_NAME;
                case "CALC":
                case "CALCULATION":
                case "FORMULA": return CALC_COLUMN_INDEX_NAME;
                case "RESULT": return RESULT_COLUMN_INDEX_NAME;
                default: return null;
            }
        }

        /// <summary>
        /// 如果名称已存在则删除
        /// </summary>
        private void DeleteNameIfExists(string name)
        {
            Names names = null;
            try
            {
                names = _worksheet.Names;
                int count = names == null ? 0 : names.Count;
                // The Names collection is 1-based, so the loop runs from 1 to Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    Name item = null;
                    try
                    {
                        item = names.Item(i);
                        if (item.Name == name)
                        {
                            item.Delete();
                            // Stops after the first exact match: deleting an item changes the
                            // collection, so the stored count no longer holds.
                            break;
                        }
                    }
                    finally
                    {
                        ReleaseComObject(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is swallowed on purpose so that Names.Add still runs; if the old name
                // really remained, Names.Add then either replaces it or fails and is logged by the
                // caller.
                LogHelper.Info($"计算表格删除旧列名称失败，继续重新定义。名称: {name}, 错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 更新列范围定义（在表格结构变化时调用）
        /// </summary>
        public void UpdateColumnRanges(int codeColumnIndex, int calcColumnIndex, int resultColumnIndex, int titleRow, int maxDataRow = 600)
        {
            // Redefines all three names; each one is deleted and then added again, not edited in
            // place.
            DefineColumnRanges(codeColumnIndex, calcColumnIndex, resultColumnIndex, titleRow, maxDataRow);
        }

        /// <summary>
        /// 检查列名称是否已定义
        /// </summary>
        public bool HasColumnNames()
        {
            Range codeRange = null;
            Range calcRange = null;
            Range resultRange = null;
            try
            {
                codeRange = GetColumnRange("Code");
                calcRange = GetColumnRange("Calc");
                resultRange = GetColumnRange("Result");

                bool hasCode = codeRange != null;
                bool hasCalc = calcRange != null;
                bool hasResult = resultRange != null;

                // All three roles must resolve for a true result; a single missing name gives
                // false.
                return hasCode && hasCalc && hasResult;
            }
            catch (Exception ex)
            {
                LogHelper.Info($"计算表格检查列名称失败，按未定义处理: {ex.Message}");
                return false;
            }
            finally
            {
                // The lookups only check that the names exist, so every Range obtained is
                // released, including when an exception occurs.
                ReleaseComObject(resultRange);
                ReleaseComObject(calcRange);
                ReleaseComObject(codeRange);
            }
        }

        private static void ReleaseComObject(object value)
        {
            // Only runtime-callable wrappers are released, so plain .NET objects and null pass
            // through unchanged.
            if (value != null && Marshal.IsComObject(value))
            {
                try
                {
                    Marshal.ReleaseComObject(value);
                }
                catch (Exception ex)
                {
                    // Release errors are logged and not thrown, so a finally block never replaces
                    // the exception that is already propagating.
                    LogHelper.Info($"计算表格释放 COM 对象失败: {ex.Message}");
                }
            }
        }

        private static string GetSheetReferenceName(string sheetName)
        {
            if (string.IsNullOrEmpty(sheetName))
            {
                return sheetName;
            }
            // A sheet name is quoted and any embedded apostrophe is doubled, as Excel references
            // require: a sheet named Bob's becomes 'Bob''s'. An empty or null name is returned
            // unchanged.
            return "'" + sheetName.Replace("'", "''") + "'";
        }
    }
}
