using System;
using System.Collections.Generic;
using Miravik.Common;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Controls.Excel
{
    /// <summary>
    /// 间隔插入行/列：记录表头、表格、表尾区域（取当前选区），按间隔把表头/表尾插到表格数据之间，
    /// 生成预览或写入新工作表。
    /// </summary>
    public static partial class ExcelInsertHelper
    {
        /// <summary>表头区域地址（无 $）</summary>
        public static string HeaderRangeStr { get; private set; }

        /// <summary>表格区域地址（无 $）</summary>
        public static string TableRangeStr { get; private set; }

        /// <summary>表尾区域地址（无 $）</summary>
        public static string FooterRangeStr { get; private set; }

        /// <summary>表头内容（行×列），未设置时为 null</summary>
        public static object[,] HeaderData { get; private set; }

        /// <summary>表格内容（行×列），未设置时为 null</summary>
        public static object[,] TableData { get; private set; }

        /// <summary>表尾内容（行×列），未设置时为 null</summary>
        public static object[,] FooterData { get; private set; }

        /// <summary>
        /// 以当前选区为表头区域；表格区域未设置时，自动取表头下方到已用区域末行、与表头同列的区域。
        /// </summary>
        /// <returns>表头区域地址</returns>
        public static string SetHeaderRange()
        {
            Range header = GetSelection();
            HeaderRangeStr = Address(header);
            HeaderData = ReadValues(header);

            if (TableData == null)
            {
                Worksheet sheet = header.Worksheet;
                Range used = sheet.UsedRange;
                int firstRow = header.Row + header.Rows.Count;
                int lastRow = used.Row + used.Rows.Count - 1;
                if (lastRow >= firstRow)
                {
                    Range table = sheet.Range[sheet.Cells[firstRow, header.Column], sheet.Cells[lastRow, header.Column + header.Columns.Count - 1]];
                    TableRangeStr = Address(table);
                    TableData = ReadValues(table);
                }
            }
            return HeaderRangeStr;
        }

        /// <summary>
        /// 以当前选区为表格区域；表头未设置且表格上方有一行时，自动取上方一行、与表格同列为表头。
        /// </summary>
        /// <returns>表格区域地址</returns>
        public static string SetTableRange()
        {
            Range table = GetSelection();
            TableRangeStr = Address(table);
            TableData = ReadValues(table);

            if (HeaderData == null && table.Row > 1)
            {
                Worksheet sheet = table.Worksheet;
                Range header = sheet.Range[sheet.Cells[table.Row - 1, table.Column], sheet.Cells[table.Row - 1, table.Column + table.Columns.Count - 1]];
                HeaderRangeStr = Address(header);
                HeaderData = ReadValues(header);
            }
            return TableRangeStr;
        }

        /// <summary>
        /// 以当前选区为表尾区域。
        /// </summary>
        /// <returns>表尾区域地址</returns>
        public static string SetFooterRange()
        {
            Range footer = GetSelection();
            FooterRangeStr = Address(footer);
            FooterData = ReadValues(footer);
            return FooterRangeStr;
        }

        /// <summary>
        /// 生成预览：每 interval 行（列）表格数据为一组，组前加表头、组后加表尾。
        /// 每组以行的列表给出（行模式：表头行、数据行、表尾行；列模式：表头列、数据列、表尾列并排）。
        /// </summary>
        public static List<List<List<object>>> GeneratePreview(int interval, bool isRowMode)
        {
            if (TableData == null) throw new InvalidOperationException("请先选择表格区域");
            interval = Math.Max(1, interval);
            var groups = new List<List<List<object>>>();
            int count = isRowMode ? TableData.GetLength(0) : TableData.GetLength(1);
            for (int start = 0; start < count; start += interval)
            {
                int take = Math.Min(interval, count - start);
                var group = new List<List<object>>();
                if (isRowMode)
                {
                    AppendRows(group, HeaderData, 0, HeaderData?.GetLength(0) ?? 0);
                    AppendRows(group, TableData, start, take);
                    AppendRows(group, FooterData, 0, FooterData?.GetLength(0) ?? 0);
                }
                else
                {
                    var blocks = new List<(object[,] Data, int Start, int Count)>
                    {
                        (HeaderData, 0, HeaderData?.GetLength(1) ?? 0),
                        (TableData, start, take),
                        (FooterData, 0, FooterData?.GetLength(1) ?? 0)
                    };
                    int height = 0;
                    foreach (var block in blocks)
                        if (block.Data != null) height = Math.Max(height, block.Data.GetLength(0));
                    for (int r = 0; r < height; r++)
                    {
                        var row = new List<object>();
                        foreach (var block in blocks)
                        {
                            if (block.Data == null) continue;
                            for (int c = block.Start; c < block.Start + block.Count; c++)
                                row.Add(r < block.Data.GetLength(0) ? block.Data[r, c] : null);
                        }
                        group.Add(row);
                    }
                }
                groups.Add(group);
            }
            return groups;
        }

        /// <summary>
        /// 在活动工作表后新建工作表，写入按间隔插入表头/表尾后的结果（行模式上下相接，列模式左右相接）。
        /// </summary>
        public static void GenerateSheet(int interval, bool isRowMode)
        {
            var groups = GeneratePreview(interval, isRowMode);
            var rows = new List<List<object>>();
            foreach (var group in groups)
            {
                if (isRowMode)
                {
                    rows.AddRange(group);
                }
                else
                {
                    for (int r = 0; r < group.Count; r++)
                    {
                        if (rows.Count <= r) rows.Add(new List<object>());
                        rows[r].AddRange(group[r]);
                    }
                }
            }
            int width = 0;
            foreach (var row in rows) width = Math.Max(width, row.Count);
            if (rows.Count == 0 || width == 0) return;

            object[,] values = new object[rows.Count, width];
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Count; c++)
                    values[r, c] = rows[r][c];

            Microsoft.Office.Interop.Excel.Application app = ExcelHandler.Instance.xlApp;
            Workbook workbook = app.ActiveWorkbook;
            Worksheet active = app.ActiveSheet as Worksheet;
            Worksheet sheet = (Worksheet)(active != null ? workbook.Worksheets.Add(After: active) : workbook.Worksheets.Add());
            Range target = sheet.Range[sheet.Cells[1, 1], sheet.Cells[rows.Count, width]];
            target.Value2 = values;
        }

        private static Range GetSelection()
        {
            Range selection = ExcelHandler.Instance.xlApp?.Selection as Range;
            if (selection == null) throw new InvalidOperationException("请先选择单元格区域");
            return selection.Areas.Count > 1 ? selection.Areas[1] : selection;
        }

        private static string Address(Range range)
        {
            return Convert.ToString(range.get_Address(false, false, XlReferenceStyle.xlA1));
        }

        /// <summary>区域的值，转为从 0 开始的 行×列 数组</summary>
        private static object[,] ReadValues(Range range)
        {
            object raw = range.Value2;
            int rows = range.Rows.Count, columns = range.Columns.Count;
            var result = new object[rows, columns];
            if (raw is object[,] array)
            {
                int r0 = array.GetLowerBound(0), c0 = array.GetLowerBound(1);
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < columns; c++)
                        result[r, c] = array[r0 + r, c0 + c];
            }
            else
            {
                result[0, 0] = raw;
            }
            return result;
        }

        private static void AppendRows(List<List<object>> group, object[,] data, int start, int count)
        {
            if (data == null) return;
            for (int r = start; r < start + count; r++)
            {
                var row = new List<object>();
                for (int c = 0; c < data.GetLength(1); c++) row.Add(data[r, c]);
                group.Add(row);
            }
        }
    }
}
