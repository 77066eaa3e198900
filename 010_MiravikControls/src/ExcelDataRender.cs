/*
 * Writes a DataTable into a worksheet block in one Range.Value2 assignment of an object[,] holding
 * each cell's string form. The top-left cell is at row startX, column startY. When isYCopy is true
 * the table keeps its layout; when false it is transposed, so source rows become sheet columns.
 * ToNumberSystem26 and System26ToNumber convert between 1-based column numbers and Excel's letter
 * names.
 */
using System;
using System.Data;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Controls
{
    /// <summary>
    /// 易造价——Excel DataTable输出类
    /// </summary>
    public class ExcelDataRender
    {

        /// <summary>
        /// 渲染数据到Excel
        /// </summary>
        /// <param name="sheet">Excel工作表</param>
        /// <param name="dt">数据源</param>
        /// <param name="startX">行</param>
        /// <param name="startY">列</param>
        /// <param name="isYCopy">是否转置</param>
        public static void Rrender(Worksheet sheet, System.Data.DataTable dt, int startX, int startY, bool isYCopy)
        {
            // Empty tables, null arguments and positions before row 1 or column 1 write nothing
            // and raise no error.
            if (sheet == null || dt == null || dt.Rows.Count == 0 || dt.Columns.Count == 0 || startX < 1 || startY < 1)
            {
                return;
            }

            int srcRows = dt.Rows.Count; //DataTable的行数
            int srcColumns = dt.Columns.Count; //DataTable的列数

            //表示写入到Excel的行数
            int expRows = isYCopy ? srcRows : srcColumns;

            //表示写入到Excel的列数
            int expColumns = isYCopy ? srcColumns : srcRows;

            // The whole block must fit on the sheet; otherwise nothing is written, not even part
            // of it.
            if (!CanWriteResult(sheet, startX, startY, expRows, expColumns))
            {
                return;
            }

            //表示要输出到Excel的数据，Excel整体对于object[,] ，即Excel表格中C5:P10
            //其中，C5对应[0,0]；C6对应[1,0]；C7对应[2,0]...依次游标加1；D5对应[0,1]
            //注意是从0开始计算的。
            object[,] outArr = new object[expRows, expColumns];

            if (isYCopy)
            {
                outArr = new object[expRows, expColumns];
                for (int i = 0; i < srcRows; i++)
                {
                    for (int j = 0; j < srcColumns; j++)
                    {
                        outArr[i, j] = dt.Rows[i][j].ToString();
                    }
                }
            }
            else
            {
                outArr = new object[expRows, expColumns];
                for (int i = 0; i < srcRows; i++)
                {
                    for (int j = 0; j < srcColumns; j++)
                    {
                        // Swapping the indexes transposes: source row i becomes sheet column i.
                        // DBNull values become empty strings through ToString.
                        outArr[j, i] = dt.Rows[i][j].ToString();
                    }
                }
            }

            // For a 3-row, 2-column table at startX 5, startY 3 with isYCopy false, expRows is 2
            // and expColumns is 3, giving "C5:E6".
            string address = ToNumberSystem26(startY) + startX.ToString() + ":" + ToNumberSystem26(startY + expColumns - 1) + (startX + expRows - 1);
            (sheet.get_Range(address, Type.Missing)).Value2 = outArr;
        }

        private static bool CanWriteResult(Worksheet sheet, int startRow, int startColumn, int rowCount, int columnCount)
        {
            if (sheet == null || startRow < 1 || startColumn < 1 || rowCount < 1 || columnCount < 1)
            {
                return false;
            }

            try
            {
                int maxRows = sheet.Rows.Count;
                int maxColumns = sheet.Columns.Count;
                // Comparing counts against the space left, max - start + 1, avoids adding start
                // and count; one row at the last row still fits. A COM failure reading the limits
                // counts as no room.
                return startRow <= maxRows
                    && startColumn <= maxColumns
                    && rowCount <= maxRows - startRow + 1
                    && columnCount <= maxColumns - startColumn + 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 转换为26字母数
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public static string ToNumberSystem26(int n)
        {
            string s = string.Empty;
            while (n > 0)
            {
                // Letters run 1 to 26 with no zero digit, so a remainder of 0 stands for Z and is
                // taken off before dividing; 28 gives B then A, "AB", and 26 gives "Z". Zero or
                // negative input gives an empty string.
                int m = n % 26;
                if (m == 0) m = 26;
                s = ((char)(m + 64)).ToString() + s;
                n = (n - m) / 26;
            }
            return s;
        }

        ///<summary>
        ///字母转换数字标记
        ///</summary>
        ///<param name="s">输入字符串</param>
        public static int System26ToNumber(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;

            int num = 0;
            int power = 1;

            for (int i = s.Length - 1; i >= 0; i--)
            {
                char c = char.ToUpper(s[i]);
                // Any character outside A to Z after upper-casing makes the whole result 0, as for
                // empty input; "ab" reads as 28.
                if (c < 'A' || c > 'Z') return 0; // 无效字符
                num += (c - 'A' + 1) * power;
                power *= 26;
            }

            return num;
        }
    }
}
