/*
 * Supports the range-sort page. It takes the used, visible part of the selection (capped at
 * MaxCells), guesses whether its first row is a title row and lists each column's letter and
 * title. It also returns a preview of up to 500 rows of displayed text and finds a worksheet again
 * from a "workbook|sheet" id. For custom-order sorting it lists the distinct values of one column.
 * Only the first area of a multi-area selection is used.
 */
using Miravik.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Miravik.Excel.Component
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// 区域排序页面（RangeSortUserControl）的初始数据：当前选区
    /// </summary>
    internal static class RangeSortBootstrapProvider
    {
        /// <summary>区域排序最多处理的单元格数</summary>
        internal const long MaxCells = 100000L;

        /// <summary>当前选区中已用且可见的部分；没有选中单元格区域时返回 null</summary>
        public static Excel.Range GetSelectedRange()
        {
            // A selected shape or chart is not a Range, so the cast gives null and the method
            // returns null.
            Excel.Range selection = ExcelHandler.Instance.xlApp.Selection as Excel.Range;
            if (selection == null)
            {
                return null;
            }
            return Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(selection, MaxCells);
        }
    }

    /// <summary>
    /// 判断区域首行是否为标题行，并列出各列（列字母、标题）
    /// </summary>
    internal static class RangeSortTitleRowDetector
    {
        public static JToken Build(Excel.Range range)
        {
            if (range == null)
            {
                return JToken.FromObject(new { success = false, message = "未选择有效区域" });
            }

            // Only the first area is examined; other areas of a multi-area selection are ignored.
            Excel.Range area = (Excel.Range)range.Areas[1];
            int rowCount = area.Rows.Count;
            int colCount = area.Columns.Count;
            bool hasTitleRow = DetectTitleRow(area, rowCount, colCount);

            var columns = new JArray();
            for (int c = 1; c <= colCount; c++)
            {
                Excel.Range cell = (Excel.Range)area.Cells[1, c];
                int columnIndex = area.Column + c - 1;
                string letter = ColumnLetter(columnIndex);
                // Without a title row every column is labelled by its letter plus "列", e.g. "C列".
                // A blank title cell gets the same label.
                string title = hasTitleRow ? Convert.ToString(cell.Value2) : null;
                columns.Add(new JObject
                {
                    ["index"] = columnIndex,
                    ["letter"] = letter,
                    ["title"] = string.IsNullOrWhiteSpace(title) ? letter + "列" : title
                });
            }

            return JToken.FromObject(new
            {
                success = true,
                address = area.Address[false, false],
                hasTitleRow,
                titleRowCount = hasTitleRow ? 1 : 0,
                columns
            });
        }

        /// <summary>
        /// 首行非空单元格全是文本，且第二行同一列出现数字，或首行文本在本列其余行中不再出现，即视为标题行
        /// </summary>
        private static bool DetectTitleRow(Excel.Range area, int rowCount, int colCount)
        {
            // A single row cannot be both a header and data.
            if (rowCount < 2)
            {
                return false;
            }

            bool anyText = false;
            for (int c = 1; c <= colCount; c++)
            {
                // Columns are checked left to right and the first decisive column settles the
                // result. Example: A1="Name", B1="Age", A2="Tom", B2=30 returns true at column B.
                // A numeric A1 returns false at once.
                object first = ((Excel.Range)area.Cells[1, c]).Value2;
                if (first == null || first is string s && s.Length == 0)
                {
                    continue;
                }
                if (!(first is string))
                {
                    return false;
                }
                anyText = true;
                object second = ((Excel.Range)area.Cells[2, c]).Value2;
                if (second is double)
                {
                    return true;
                }
            }
            // When no text cell has a number below it, an all-text first row still counts as a
            // title row if the area has at least three rows.
            return anyText && rowCount > 2;
        }

        internal static string ColumnLetter(int columnNumber)
        {
            string letter = string.Empty;
            while (columnNumber > 0)
            {
                // This is bijective base 26. Example: 28 gives modulo 1 → "B", then (28 − 1) / 26
                // = 1 gives "A", so the result is "AB". 26 gives "Z", and 0 or a negative number
                // gives an empty string.
                int modulo = (columnNumber - 1) % 26;
                letter = (char)('A' + modulo) + letter;
                columnNumber = (columnNumber - modulo) / 26;
            }
            return letter;
        }
    }

    /// <summary>
    /// 读取选区的值、取消选区、按页面保存的工作表标识找回工作表
    /// </summary>
    internal static class RangeSortSelectionReader
    {
        /// <summary>页面预览最多回传的行数</summary>
        private const int MaxPreviewRows = 500;

        public static JToken ReadValues()
        {
            Excel.Range range = RangeSortBootstrapProvider.GetSelectedRange();
            if (range == null)
            {
                return JToken.FromObject(new { success = false, message = "未选择有效区域" });
            }

            Excel.Range area = (Excel.Range)range.Areas[1];
            int rowCount = area.Rows.Count;
            int colCount = area.Columns.Count;
            var rows = new JArray();
            // Only the first 500 rows are sent back; rowCount still reports the full height, and
            // truncated marks the cut.
            for (int r = 1; r <= Math.Min(rowCount, MaxPreviewRows); r++)
            {
                var row = new JArray();
                for (int c = 1; c <= colCount; c++)
                {
                    // Text returns what the cell displays (formatted), not the underlying value.
                    row.Add(Convert.ToString(((Excel.Range)area.Cells[r, c]).Text));
                }
                rows.Add(row);
            }

            Excel.Worksheet ws = area.Worksheet;
            return JToken.FromObject(new
            {
                success = true,
                address = area.Address[false, false],
                sheetName = ws.Name,
                workbookName = ((Excel.Workbook)ws.Parent).Name,
                rowCount,
                columnCount = colCount,
                truncated = rowCount > MaxPreviewRows,
                values = rows
            });
        }

        /// <summary>取消多格选区，只保留活动单元格</summary>
        public static void ClearSelection()
        {
            Excel.Range activeCell = ExcelHandler.Instance.xlApp.ActiveCell;
            // Selecting the active cell collapses the selection to that one cell. With no active
            // cell, nothing happens.
            activeCell?.Select();
        }

        /// <summary>
        /// 标识为「工作簿|工作表名」：先在同名工作簿中找，找不到再在活动工作簿、其余打开的工作簿中按表名找
        /// </summary>
        public static Excel.Worksheet ResolveTargetWorksheet(string sheetId)
        {
            if (string.IsNullOrWhiteSpace(sheetId))
            {
                throw new ArgumentException("工作表标识为空");
            }

            // The last '|' splits the id, so a workbook name that contains '|' stays whole.
            // Example: "Book1.xlsx|Sheet1" gives workbook "Book1.xlsx" and sheet "Sheet1". An id
            // without '|' is taken as a bare sheet name.
            int split = sheetId.LastIndexOf('|');
            string workbookName = split >= 0 ? sheetId.Substring(0, split) : string.Empty;
            string sheetName = split >= 0 ? sheetId.Substring(split + 1) : sheetId;
            Excel.Application app = ExcelHandler.Instance.xlApp;

            var candidates = new List<Excel.Workbook>();
            foreach (Excel.Workbook wb in app.Workbooks)
            {
                if (string.Equals(wb.Name, workbookName, StringComparison.OrdinalIgnoreCase))
                {
                    // Workbooks whose name matches are put at the front, so they are searched
                    // before the active workbook and then every open workbook. The list may hold
                    // the same workbook more than once, but only search order depends on it.
                    candidates.Insert(0, wb);
                }
            }
            if (app.ActiveWorkbook != null)
            {
                candidates.Add(app.ActiveWorkbook);
            }
            foreach (Excel.Workbook wb in app.Workbooks)
            {
                candidates.Add(wb);
            }

            foreach (Excel.Workbook wb in candidates)
            {
                foreach (Excel.Worksheet ws in wb.Worksheets)
                {
                    // Sheet names are compared ignoring case. The first match in search order is
                    // returned.
                    if (string.Equals(ws.Name, sheetName, StringComparison.OrdinalIgnoreCase))
                    {
                        return ws;
                    }
                }
            }
            throw new InvalidOperationException("找不到工作表：" + sheetName);
        }
    }

    /// <summary>
    /// 自定义序列排序用的列表：区域中某一列（跳过标题行）的不重复值，按首次出现的顺序
    /// </summary>
    internal static class RangeSortList
    {
        public static Task<JToken> GetListData(JObject payload)
        {
            string address = payload?.Value<string>("address");
            string sheetId = payload?.Value<string>("sheetId");
            string column = payload?.Value<string>("column");
            bool hasTitleRow = payload?.Value<bool?>("hasTitleRow") ?? false;

            Excel.Range range;
            if (!string.IsNullOrWhiteSpace(address))
            {
                // With no sheet id the address is resolved on the active sheet; otherwise the
                // sheet is looked up by id, and an unknown id throws.
                Excel.Worksheet ws = string.IsNullOrWhiteSpace(sheetId)
                    ? (Excel.Worksheet)ExcelHandler.Instance.xlApp.ActiveSheet
                    : RangeSortSelectionReader.ResolveTargetWorksheet(sheetId);
                // The range is cut to its used, visible cells with the same cap as the selection
                // path.
                range = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(ws.Range[address], RangeSortBootstrapProvider.MaxCells);
            }
            else
            {
                range = RangeSortBootstrapProvider.GetSelectedRange();
            }

            if (range == null)
            {
                return Task.FromResult<JToken>(JToken.FromObject(new { success = false, message = "未选择有效区域" }));
            }

            Excel.Range area = (Excel.Range)range.Areas[1];
            int columnOffset = 1;
            if (!string.IsNullOrWhiteSpace(column))
            {
                // The column is given as letters. Example: column "C" on an area starting in
                // column B gives offset 3 − 2 + 1 = 2.
                Excel.Range columnCell = area.Worksheet.Range[column.Trim() + "1"];
                columnOffset = columnCell.Column - area.Column + 1;
                // A column left or right of the area is rejected instead of reading cells outside
                // it.
                if (columnOffset < 1 || columnOffset > area.Columns.Count)
                {
                    return Task.FromResult<JToken>(JToken.FromObject(new { success = false, message = "排序列不在区域内" }));
                }
            }

            var seen = new HashSet<string>();
            var items = new JArray();
            // With a title row, reading starts at the second row so the header is not listed.
            for (int r = hasTitleRow ? 2 : 1; r <= area.Rows.Count; r++)
            {
                string text = Convert.ToString(((Excel.Range)area.Cells[r, columnOffset]).Text);
                // Displayed text is compared exactly and case-sensitively. Empty cells are
                // skipped, and each distinct value is kept in the order it first appears.
                if (!string.IsNullOrEmpty(text) && seen.Add(text))
                {
                    items.Add(text);
                }
            }

            return Task.FromResult<JToken>(JToken.FromObject(new { success = true, items }));
        }
    }
}
