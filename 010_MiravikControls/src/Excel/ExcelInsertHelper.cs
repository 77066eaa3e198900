using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using HtmlAgilityPack;
using Miravik.Common;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Controls.Excel
{
    /// <summary>
    /// 把识别结果（HTML 表格或文本）写入活动单元格起始的区域，写入前登记撤销。
    /// </summary>
    public static partial class ExcelInsertHelper
    {
        /// <summary>
        /// 把 HTML 中的表格依次写入活动单元格下方（表与表之间空一行），rowspan/colspan 合并单元格。
        /// </summary>
        /// <param name="html">一个或多个 &lt;table&gt;</param>
        /// <param name="showMessage">是否提示插入结果</param>
        /// <returns>是否写入了表格</returns>
        public static bool InsertTableIntoExcel(string html, bool showMessage)
        {
            var document = new HtmlAgilityPack.HtmlDocument();
            document.LoadHtml(html ?? string.Empty);
            var tables = document.DocumentNode.SelectNodes("//table");
            var cells = new List<(int Row, int Column, string Text)>();
            var merges = new List<(int Row, int Column, int Rows, int Columns)>();
            int top = 0;
            if (tables != null)
            {
                foreach (HtmlNode table in tables)
                {
                    // 嵌套表格只取外层表格自身的行
                    var rows = table.Descendants("tr").Where(tr => tr.Ancestors("table").FirstOrDefault() == table).ToList();
                    var occupied = new HashSet<(int, int)>();
                    int height = 0;
                    for (int r = 0; r < rows.Count; r++)
                    {
                        int c = 0;
                        foreach (HtmlNode cell in rows[r].ChildNodes.Where(n => n.Name == "td" || n.Name == "th"))
                        {
                            while (occupied.Contains((r, c))) c++;
                            int rowSpan = Math.Max(1, cell.GetAttributeValue("rowspan", 1));
                            int colSpan = Math.Max(1, cell.GetAttributeValue("colspan", 1));
                            for (int i = 0; i < rowSpan; i++)
                                for (int j = 0; j < colSpan; j++)
                                    occupied.Add((r + i, c + j));
                            cells.Add((top + r, c, HtmlEntity.DeEntitize(cell.InnerText).Trim()));
                            if (rowSpan > 1 || colSpan > 1) merges.Add((top + r, c, rowSpan, colSpan));
                            height = Math.Max(height, r + rowSpan);
                            c += colSpan;
                        }
                    }
                    if (height > 0) top += height + 1;
                }
            }

            if (cells.Count == 0)
            {
                if (showMessage) MessageBox.Show("未检测到表格，请先识别表格图片！", MiravikInfo.ProductName);
                return false;
            }

            int rowCount = Math.Max(cells.Max(x => x.Row), merges.Count == 0 ? 0 : merges.Max(m => m.Row + m.Rows - 1)) + 1;
            int columnCount = Math.Max(cells.Max(x => x.Column), merges.Count == 0 ? 0 : merges.Max(m => m.Column + m.Columns - 1)) + 1;
            object[,] values = new object[rowCount, columnCount];
            foreach (var cell in cells) values[cell.Row, cell.Column] = cell.Text;

            bool written = WriteBlock(values, "撤销 插入识别表格", (sheet, row, column) =>
            {
                foreach (var merge in merges)
                {
                    Range area = sheet.Range[sheet.Cells[row + merge.Row, column + merge.Column], sheet.Cells[row + merge.Row + merge.Rows - 1, column + merge.Column + merge.Columns - 1]];
                    area.Merge();
                }
            });
            if (written && showMessage) MessageBox.Show("插入完成", MiravikInfo.ProductName);
            return written;
        }

        /// <summary>
        /// 把不含表格的识别内容按行（段落、换行）写入活动单元格下方的一列。
        /// </summary>
        /// <returns>是否写入了内容</returns>
        public static bool InsertHtmlContent(string html)
        {
            var document = new HtmlAgilityPack.HtmlDocument();
            document.LoadHtml((html ?? string.Empty).Replace("<br>", "\n").Replace("<br/>", "\n").Replace("<br />", "\n"));
            var lines = new List<string>();
            foreach (HtmlNode node in document.DocumentNode.ChildNodes)
            {
                string text = HtmlEntity.DeEntitize(node.InnerText);
                lines.AddRange(text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
            }
            if (lines.Count == 0) return false;

            object[,] values = new object[lines.Count, 1];
            for (int i = 0; i < lines.Count; i++) values[i, 0] = lines[i];
            return WriteBlock(values, "撤销 插入识别内容", null);
        }

        private static bool WriteBlock(object[,] values, string undoDescription, Action<Worksheet, int, int> afterWrite)
        {
            Microsoft.Office.Interop.Excel.Application app = ExcelHandler.Instance.xlApp;
            Range start = app.ActiveCell;
            Worksheet sheet = start?.Worksheet;
            if (sheet == null)
            {
                MessageBox.Show("请先选择要插入的单元格。", MiravikInfo.ProductName);
                return false;
            }
            if (sheet.ProtectContents)
            {
                MessageBox.Show("工作表已保护,本程序拒绝执行！", MiravikInfo.ProductName);
                return false;
            }

            int row = start.Row, column = start.Column;
            Range target = sheet.Range[sheet.Cells[row, column], sheet.Cells[row + values.GetLength(0) - 1, column + values.GetLength(1) - 1]];
            string token = ExcelUndoBridge.BeginRangeUndo(target, undoDescription);
            bool writeStarted = false;
            try
            {
                writeStarted = true;
                target.Value2 = values;
                afterWrite?.Invoke(sheet, row, column);
            }
            finally
            {
                ExcelUndoBridge.CompleteUndo(token, undoDescription, writeStarted);
            }
            return true;
        }
    }
}
