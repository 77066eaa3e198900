/*
 * Turns an address string, optionally prefixed with a sheet name and '!', into a Range on that
 * sheet or on the active sheet. Under WPS, an A1 address is parsed into row and column numbers by
 * TryParseA1Range and TryParseA1Cell, and the range is built from its two corner cells. Any
 * address they cannot parse, and every address under Excel, goes straight to Worksheet.get_Range.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using System;

namespace Miravik.Excel.RangeEngine
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static class ExcelRangeHelper
    {
        /// <summary>
        /// Throws only for a null application. A blank address, an empty sheet or address part, or
        /// a lookup that yields no Worksheet returns null.
        /// </summary>
        public static Excel.Range GetRangeFromAddress(Application app, string address)
        {
            if (app == null)
                throw new ArgumentNullException(nameof (app));
            if (string.IsNullOrWhiteSpace(address))
                return (Excel.Range) null;
            Worksheet worksheet;
            string rangeAddress;
            int firstRow;
            int firstColumn;
            int lastRow;
            int lastColumn;
            if (address.Contains("!"))
            {
                // Splitting into at most two parts keeps everything after the first '!' as the
                // address. Trim then strips the surrounding quotes, e.g. "'My Sheet'!B2:C4" gives
                // sheet My Sheet and address B2:C4.
                string[] parts = address.Split(new char[1]
                {
                    '!'
                }, 2);
                if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
                    return (Excel.Range) null;
                string sheetName = parts[0].Trim('\'');
                rangeAddress = parts[1];
                worksheet = app.Worksheets[(object) sheetName] as Worksheet;
            }
            else
            {
                worksheet = app.ActiveSheet as Worksheet;
                rangeAddress = address;
            }
            if (worksheet == null)
                return (Excel.Range) null;
            if (MiravikInfo.IsWps() && ExcelRangeHelper.TryParseA1Range(rangeAddress, out firstRow, out firstColumn, out lastRow, out lastColumn))
            {
                Excel.Range firstCell = worksheet.Cells[(object) firstRow, (object) firstColumn] as Excel.Range;
                Excel.Range lastCell = worksheet.Cells[(object) lastRow, (object) lastColumn] as Excel.Range;
                if (firstCell != null && lastCell != null)
                    return worksheet.get_Range((object) firstCell, (object) lastCell);
                return (Excel.Range) null;
            }
            return worksheet.get_Range((object) rangeAddress, Type.Missing);
        }

        /// <summary>
        /// Accepts one cell or a two-cell span after removing $ signs, e.g. "$A$1:$C$3" gives rows
        /// 1 to 3 and columns 1 to 3. A reversed span such as "C3:A1", or more than one colon,
        /// fails, so the caller falls back to get_Range.
        /// </summary>
        private static bool TryParseA1Range(
            string address,
            out int firstRow,
            out int firstColumn,
            out int lastRow,
            out int lastColumn)
        {
            firstRow = firstColumn = lastRow = lastColumn = 0;
            if (string.IsNullOrWhiteSpace(address))
                return false;
            string[] parts = address.Trim().Replace("$", string.Empty).Split(':');
            if (parts.Length < 1 || parts.Length > 2 || !ExcelRangeHelper.TryParseA1Cell(parts[0], out firstRow, out firstColumn))
                return false;
            if (parts.Length == 1)
            {
                lastRow = firstRow;
                lastColumn = firstColumn;
                return true;
            }
            return ExcelRangeHelper.TryParseA1Cell(parts[1], out lastRow, out lastColumn) && lastRow >= firstRow && lastColumn >= firstColumn;
        }

        /// <summary>
        /// Reads the leading letters as a base-26 column and the rest as the row; e.g. "ab12" gives
        /// column 28 (A=1, then 1*26+2) and row 12. Input with no letters, no digits after the
        /// letters, or a non-numeric row part fails.
        /// </summary>
        private static bool TryParseA1Cell(string address, out int row, out int column)
        {
            row = column = 0;
            if (string.IsNullOrWhiteSpace(address))
                return false;
            string text = address.Trim().ToUpperInvariant();
            int position = 0;
            for (; position < text.Length && text[position] >= 'A' && text[position] <= 'Z'; ++position)
            {
                // Once the running value exceeds 702, any further letter fails: AAA reaches 703,
                // so AAAA is rejected.
                if (column > 702)
                    return false;
                column = column * 26 + (int) text[position] - 65 + 1;
            }
            return position > 0 && position < text.Length && int.TryParse(text.Substring(position), out row) && row > 0 && column > 0;
        }
    }
}
