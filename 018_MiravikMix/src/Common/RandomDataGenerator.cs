/*
 * Writes a list of generated strings down one Excel column with a single Value2 assignment. Digit
 * strings that Excel would otherwise reformat get a text prefix first.
 */
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 随机数据输出。
    /// </summary>
    public static class RandomDataGenerator
    {
        /// <summary>
        /// 从 start 左上角单元格起向下逐行写入 data（一列）。长数字串（身份证号、手机号等）与以 0 开头的数字串按文本写入，
        /// 以免被 Excel 转成科学计数或丢掉前导 0。
        /// </summary>
        public static void PrintToExcel(List<string> data, Excel.Range start)
        {
            // Null or empty data does nothing, even when start is null.
            if (data == null || data.Count == 0) return;
            if (start == null) throw new ArgumentNullException(nameof(start));

            var values = new object[data.Count, 1];
            for (int i = 0; i < data.Count; i++)
            {
                string text = data[i] ?? "";
                values[i, 0] = KeepAsText(text) ? "'" + text : text;
            }

            // Only the top-left cell of start matters. The target is resized to data.Count rows ×
            // 1 column.
            Excel.Range first = (Excel.Range)start.Cells[1, 1];
            Excel.Range target = first.Resize[data.Count, 1];
            target.Value2 = values;
        }

        private static bool KeepAsText(string text)
        {
            if (text.Length < 2) return false;
            foreach (char c in text)
            {
                if (c < '0' || c > '9') return false;
            }
            // Digit-only strings longer than 11 characters or starting with 0 get a leading
            // apostrophe. So "0123" and an 18-digit ID stay text, while "12345" is written as it
            // is.
            return text.Length > 11 || text[0] == '0';
        }
    }
}
