/*
 * Counts rows, columns and cells of Excel ranges mainly by parsing the range's absolute A1 address
 * text rather than trusting COM counts. GetCellCount first sums every comma-separated area through
 * TryCountAddress, and falls back to the Areas collection, multiplying GetRowCount by
 * GetColumnCount for each area. Row and column queries parse only the first area through
 * TryParseArea and TryParseCell, take whole-row or whole-column sides from the worksheet's own
 * Rows or Columns address, and use COM Count properties last. Every row or column count read from
 * COM passes ValidateDimension, so zero or values beyond the sheet limits throw instead of being
 * returned.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Common
{
    /// <summary>
    /// Excel 范围规模读取工具。非法地址、不规则断裂区域或缺失 Rows/Columns 都归入回退路径，
    /// 避免 Range.Count 可能的 2147483647 自动化错误被调用方当成真实数量。
    /// </summary>
    public static class ExcelRangeMetrics
    {
        /// <summary>
        /// Upper bounds for parsed cell coordinates and for any row or column count accepted by
        /// ValidateDimension.
        /// </summary>
        private const int MaxRows = 1048576;
        private const int MaxColumns = 16384;

        /// <summary>
        /// 返回范围包含的总单元格数量。单个 A1 地址不依赖 COM 集合直接计算乘积；
        /// 断裂地址仅缓存一次整列/整行尺寸并转换为不重叠的局部区域后逐个求和。
        /// </summary>
        public static long GetCellCount(Excel.Range range)
        {
            if (range == null) throw new ArgumentNullException("range");
            string address = ReadAddress(range);
            long result;
            // For "$A$1:$C$4,$E:$E" the result is 3*4 = 12 plus the sheet's row count times 1; any
            // unparsable part makes TryCountAddress fail, and the Areas loop below is used
            // instead.
            if (TryCountAddress(address, range, out result)) return result;

            Excel.Areas areas = range.Areas;
            int count = areas == null ? 0 : areas.Count;
            // Zero or missing areas throw rather than reporting an empty range.
            if (count <= 0) throw new InvalidOperationException("无法读取选区区域数量。");
            result = 0L;
            for (int i = 1; i <= count; i++)
            {
                Excel.Range area = areas[i];
                // checked makes an overflowing sum throw OverflowException instead of wrapping.
                result = checked(result + (long)GetRowCount(area) * GetColumnCount(area));
            }
            return result;
        }

        /// <summary>
        /// Row count of the first area only: "$B$2:$D$5" gives 4, and whole columns such as "$B:$D"
        /// give the sheet's row count.
        /// </summary>
        public static int GetRowCount(Excel.Range range)
        {
            return GetDimension(range, true, false);
        }

        public static int GetColumnCount(Excel.Range range)
        {
            return GetDimension(range, false, false);
        }

        /// <summary>
        /// 读取 VBA SheetDimension 这类交集维度。公式对象通常已被裁剪到工作表，
        /// 因此只可按对象自身的行数或列数读取；名称必须明确给出但不会用于替换 COM 结果。
        /// </summary>
        public static long GetDimensionCount(Excel.Range dimensionRange, string dimensionName)
        {
            // Exactly one of the row marker 行 or the column marker 列 must appear; a null name, a
            // name with neither, or a name with both throws ArgumentException.
            bool wantsRows = dimensionName != null && dimensionName.IndexOf("行", StringComparison.Ordinal) >= 0;
            bool wantsColumns = dimensionName != null && dimensionName.IndexOf("列", StringComparison.Ordinal) >= 0;
            if (wantsRows == wantsColumns) throw new ArgumentException("计数维度必须明确指定行或列。", "dimensionName");
            // isDimensionRange true lets GetDimension try range.Count before Rows/Columns.Count.
            return GetDimension(dimensionRange, wantsRows, true);
        }

        /// <summary>
        /// 计数失败时返回调用方提供的保护值，并把失败点写入日志。保护值只应由调用方明确传入；
        /// 计数成功时永远返回真实结果。
        /// </summary>
        public static long GetDimensionCount(Excel.Range dimensionRange, string dimensionName, long fallback)
        {
            // A null range returns the fallback without logging; any other failure, including an
            // unclear dimension name, is logged and also yields the fallback.
            if (dimensionRange == null) return fallback;
            try { return GetDimensionCount(dimensionRange, dimensionName); }
            catch (Exception ex)
            {
                LogHelper.Info("读取选区" + dimensionName + "失败，按保护值处理: " + ex.Message);
                return fallback;
            }
        }

        private static int GetDimension(Excel.Range range, bool rows, bool isDimensionRange = false)
        {
            if (range == null) throw new ArgumentNullException("range");
            string address = ReadAddress(range);
            int areaRows, areaColumns;
            // Only the first comma-separated area is parsed; a null address from ReadAddress goes
            // straight to the COM fallbacks.
            if (!string.IsNullOrEmpty(address) && TryParseArea(address.Split(',')[0], out areaRows, out areaColumns))
            {
                // 单个 Range 的维度不能是零；若 COM 地址解析异常，再退回工作表维度。
                int value = rows ? areaRows : areaColumns;
                if (value > 0) return value;
                // A zero here marks a whole-row or whole-column side, so the size comes from the
                // worksheet; if that throws, the COM fallbacks below run.
                try { return GetWorksheetDimension(range, rows); }
                catch { }
            }

            // 交集范围的 Rows/Columns 可表示对象自身尺寸；完整地址解析不到时最后才使用该集合。
            if (isDimensionRange)
            {
                // Count is the range's total cell count, checked against the limit for the
                // requested dimension; if validation throws, Rows/Columns.Count is tried last.
                try { return ValidateDimension(range.Count, rows); }
                catch { }
            }
            return ValidateDimension(rows ? range.Rows.Count : range.Columns.Count, rows);
        }

        private static string ReadAddress(Excel.Range range)
        {
            // Any COM failure while reading the address becomes null, which every caller treats as
            // unparsable.
            try { return range.get_Address(true, true, Excel.XlReferenceStyle.xlA1); }
            catch { return null; }
        }

        private static bool TryCountAddress(string address, Excel.Range range, out long total)
        {
            total = 0L;
            if (string.IsNullOrWhiteSpace(address)) return false;
            // 仅在需要局部全列/全行区域时缓存 Worksheet 维度；多个区域只请求一次。
            int wholeRows = 0, wholeColumns = 0;
            foreach (string part in address.Split(','))
            {
                int rows, columns;
                // One bad part abandons the whole address, and GetCellCount then uses the Areas
                // collection.
                if (!TryParseArea(part, out rows, out columns)) return false;
                if (rows == 0)
                {
                    if (wholeRows == 0)
                    {
                        try { wholeRows = GetWorksheetDimension(range, true); }
                        catch { return false; }
                    }
                    rows = wholeRows;
                }
                if (columns == 0)
                {
                    if (wholeColumns == 0)
                    {
                        try { wholeColumns = GetWorksheetDimension(range, false); }
                        catch { return false; }
                    }
                    columns = wholeColumns;
                }
                total = checked(total + (long)rows * columns);
            }
            // A zero total also reports failure.
            return total > 0L;
        }

        internal static bool TryParseArea(string address, out int rows, out int columns)
        {
            rows = columns = 0;
            if (string.IsNullOrWhiteSpace(address)) return false;
            // A single cell such as "$A$1" gives one part and is counted as 1x1; more than one
            // colon is rejected.
            string[] parts = address.Trim().Split(':');
            if (parts.Length < 1 || parts.Length > 2) return false;
            int firstRow, firstColumn;
            if (!TryParseCell(parts[0], out firstRow, out firstColumn)) return false;
            int lastRow, lastColumn;
            if (!TryParseCell(parts[parts.Length - 1], out lastRow, out lastColumn)) return false;
            // 一边显式省略整行/整列时另一侧也必须省略，避免 A1:Z5 被轻率地当成整列范围。
            if ((firstRow == 0) != (lastRow == 0) || (firstColumn == 0) != (lastColumn == 0)) return false;
            // 禁止反转地址；区域只参与计数而不会扩展 Excel 对象，不能把 D:B 误读成三列。
            if (lastRow < firstRow || lastColumn < firstColumn) return false;
            if (parts.Length == 1 && (firstRow == 0 || firstColumn == 0)) return false; // 整行/整列必须写为两个端点。

            // "$B$2:$D$5" gives 4 rows and 3 columns; "$3:$5" gives 3 rows and 0 columns; "$B:$D"
            // gives 0 rows and 3 columns, where 0 means the side spans the whole sheet.
            rows = firstRow == 0 ? 0 : lastRow - firstRow + 1;
            columns = firstColumn == 0 ? 0 : lastColumn - firstColumn + 1;
            return true;
        }

        private static bool TryParseCell(string address, out int row, out int column)
        {
            row = column = 0;
            // Both groups are optional, so the pattern also matches an empty string; the final
            // zero check rejects that case.
            Match match = A1Part.Match(address);
            if (!match.Success) return false;
            string letters = match.Groups["column"].Value.ToUpperInvariant();
            // Letters form a base-26 number without a zero digit: "AB" = 1*26 + 2 = 28, and "XFD"
            // = 24*676 + 6*26 + 4 = 16384, the column limit.
            for (int i = 0; i < letters.Length; i++) column = column * 26 + (letters[i] - 'A' + 1);
            string rs = match.Groups["row"].Value;
            if (rs.Length > 0 && !int.TryParse(rs, NumberStyles.None, CultureInfo.InvariantCulture, out row)) return false;
            // A missing row or column stays 0, which marks a whole-column or whole-row endpoint.
            return (row > 0 || column > 0) && row <= MaxRows && column <= MaxColumns;
        }

        private static int GetWorksheetDimension(Excel.Range range, bool rows)
        {
            // 从工作表的 Rows/Columns 地址解析，而不是信任 Range.Count；后者对整行/整列的行为不可靠。
            Excel.Worksheet worksheet = range.Worksheet;
            // The sheet's Rows address has the form "$1:$N" and its Columns address "$A:$X", so
            // TryParseArea yields the count on the requested side and 0 on the other.
            Excel.Range dimension = rows ? worksheet.Rows : worksheet.Columns;
            int wholeRows, wholeColumns;
            if (TryParseArea(ReadAddress(dimension), out wholeRows, out wholeColumns))
            {
                int value = rows ? wholeRows : wholeColumns;
                if (value > 0) return ValidateDimension(value, rows);
            }
            // If the address cannot be parsed, the COM Count of the Rows or Columns collection is
            // used, still subject to validation.
            return ValidateDimension(dimension.Count, rows);
        }

        private static int ValidateDimension(int count, bool rows)
        {
            // Rejects zero, negatives and anything above the sheet limit, such as an automation
            // error surfacing as int.MaxValue.
            if (count <= 0 || count > (rows ? MaxRows : MaxColumns))
                throw new InvalidOperationException("无法可靠读取选区" + (rows ? "行数。" : "列数。"));
            return count;
        }

        /// <summary>
        /// A row must start with 1-9 and has at most seven digits; dollar signs are optional on
        /// both parts, and lowercase letters are accepted and uppercased by TryParseCell.
        /// </summary>
        private static readonly Regex A1Part = new Regex(@"^\$?(?<column>[A-Za-z]{1,3})?\$?(?<row>[1-9][0-9]{0,6})?$", RegexOptions.CultureInvariant);
    }
}
