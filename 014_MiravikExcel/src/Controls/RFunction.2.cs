/*
 * Formatting commands for a worksheet range. Each is a public static method of RFunction that
 * returns a status string instead of throwing. Every command follows one sequence: resolve the
 * target with GetTargetRange, reject a null or oversized range, validate its arguments, call
 * SnapshotTargetRange, write to the range, then call UnDoPack.Commit. Any exception instead calls
 * CommitIncompleteBasicOperation, logs, and returns the exception message. The finally block
 * releases the resolved range on every path, including the early returns.
 * AutoAlignColumnsByContent and QuickNormalizeTable also sample cell values per column to pick a
 * horizontal alignment, and QuickNormalizeTable picks number formats from header keywords as well.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Miravik.Excel;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Excel.RangeEngine;
using Newtonsoft.Json;
using Miravik.Controls;
using Miravik.Excel.Controls;


namespace Miravik.Excel.Controls
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static partial class RFunction
    {
        /// <summary>
        /// [按内容自动对齐列]
        /// 
        /// 说明：
        ///   根据每一列的表头关键字以及数据类型对齐列
        ///   - 金额列：右对齐
        ///   - 数值为主的列：右对齐
        ///   - 文本为主的列：左对齐
        ///   - 其余：默认对齐方式
        ///   
        /// 参数：hasHeader表示首行是表头，defaultHorizontal默认对齐方式：left（左对齐），center（居中），right（右对齐，justify（两端对齐）),
        ///         sampleRows抽样行数（避免超大表全量扫描耗时，仅抽样前N行判断类型），为 0 则全量扫描
        ///         rangeAddress表示需要操作的单元格区域
        /// </summary>
        public static string AutoAlignColumnsByContent(
            bool hasHeader = true,
            string defaultHorizontal = "center",   // center/left/right/justify
            int sampleRows = 30,
            string rangeAddress = null)
        {	
		// The range is declared outside the try so the finally block can release it whether the
		// method returns early, succeeds or throws.
		Excel.Range range = null;
            try
            {
                // A null rangeAddress is passed through unchanged, so GetTargetRange decides how
                // to resolve it; a null result ends the method with a prompt before anything is
                // written.
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                // The size check runs before SnapshotTargetRange, so an oversized selection
                // returns with no snapshot taken and nothing committed.
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过操作"; }

                // Column and row counts come from the GetBasicOpsRange helpers, and every later
                // row and column index is 1-based relative to the range, not to the sheet.
                int totalCols = GetBasicOpsRangeColumnCount(range);
                int totalRows = GetBasicOpsRangeRowCount(range);
                if (totalCols <= 0 || totalRows <= 0) { return "选区无效"; }

                // Any defaultHorizontal text that ParseHAlignOrDefault does not recognize falls
                // back to the center value given here.
                var defaultHAlign = ParseHAlignOrDefault(defaultHorizontal, Excel.XlHAlign.xlHAlignCenter);

                // The snapshot is taken after all validation and before the first write, so none
                // of the early returns above leaves a snapshot behind.
                SnapshotTargetRange(range, false, false);

                // The using block is disposed before the outer catch runs, so a write that throws
                // in the middle of the loop still ends this context first.
                using (new ExcelAppContext(Miravik.Common.ExcelHandler.Instance.xlApp))
                {
                    for (int c = 1; c <= totalCols; c++)
                    {
                        // A column that cannot be fetched is skipped silently; the remaining
                        // columns are still processed.
                        Excel.Range currentColumn = null;
                        try { currentColumn = GetBasicOpsRangeColumn(range, c); }
                        catch { currentColumn = null; }
                        if (currentColumn == null) { continue; }

                        string headerText = null;
                        // Without a header, headerText stays null. Convert.ToString on a null
                        // Value2 gives an empty string. In either case the header keyword checks
                        // below decide on empty or absent text.
                        if (hasHeader && totalRows >= 1)
                        {
                            try
                            {
                                Excel.Range headerCell = null;
                                headerCell = GetBasicOpsRangeCell(range, 1, c);
                                headerText = headerCell == null ? null : Convert.ToString(headerCell.Value2);
                            }
                            catch { headerText = null; }
                        }
                        // A money-like header forces right alignment and skips sampling entirely,
                        // so such a column is right-aligned even when its cells hold text.
                        if (HeaderLooksLikeMoney(headerText))
                        {
                            currentColumn.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
                            continue;
                        }

                        // Row 1 is left out of sampling when it is the header. A range with a
                        // header and only one row has no data rows, so that column gets the
                        // default alignment.
                        int startRow = hasHeader ? 2 : 1;
                        if (startRow > totalRows)
                        {
                            currentColumn.HorizontalAlignment = defaultHAlign;
                            continue;
                        }

                        int endRow = totalRows;
                        // Sampling covers at most sampleRows data rows. Example: with a header,
                        // sampleRows 30 and totalRows 100, the sample is rows 2 to 31, exactly 30
                        // rows. With totalRows 10 it stops at row 10. If sampleRows is 0 or
                        // negative, every row is scanned.
                        if (sampleRows > 0) { endRow = Math.Min(totalRows, startRow + sampleRows - 1); }

                        int numericCount = 0;
                        int textCount = 0;
                        int nonEmptyCount = 0;

                        for (int r = startRow; r <= endRow; r++)
                        {
                            // A cell whose read throws is treated like an empty cell and is not
                            // counted at all.
                            object v = null;
                            try
                            {
                                var cell = GetBasicOpsRangeCell(range, r, c);
                                v = cell == null ? null : cell.Value2;
                            }
                            catch { v = null; }
                            if (v == null) { continue; }

                            // Blank or whitespace-only strings are skipped and do not count
                            // towards nonEmptyCount.
                            if (v is string s)
                            {
                                if (!string.IsNullOrWhiteSpace(s)) { nonEmptyCount++; textCount++; }
                            }
                            else if (v is double || v is float || v is int || v is long || v is decimal)
                            {
                                // Value2 returns date cells as doubles, so dates count as numeric
                                // here and push a date column towards right alignment.
                                nonEmptyCount++; numericCount++;
                            }
                            else
                            {
                                // Any other non-null value, such as a Boolean, counts as text.
                                nonEmptyCount++; textCount++;
                            }
                        }

                        // A column whose sampled cells are all empty or blank gets the default
                        // alignment, as does one whose cell reads all failed.
                        if (nonEmptyCount == 0)
                        {
                            currentColumn.HorizontalAlignment = defaultHAlign;
                            continue;
                        }

                        // Every non-empty cell raises exactly one of numericCount and textCount,
                        // so the two ratios sum to 1 and at most one of them can reach 0.70.
                        // Example: 7 numbers and 3 texts give 0.70, which means right alignment. 6
                        // numbers and 4 texts give 0.60 and 0.40, so the default alignment
                        // applies.
                        double numRatio = numericCount * 1.0 / nonEmptyCount;
                        double textRatio = textCount * 1.0 / nonEmptyCount;

                        if (numRatio >= 0.70)
                        {
                            currentColumn.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
                        }
                        else if (textRatio >= 0.70)
                        {
                            currentColumn.HorizontalAlignment = Excel.XlHAlign.xlHAlignLeft;
                        }
                        else
                        {
                            currentColumn.HorizontalAlignment = defaultHAlign;
                        }
                    }
                }

                // Reached only after every column has been handled, so a single commit with this
                // label covers the whole range.
                UnDoPack.Commit("撤销 按内容自动对齐");
                return "执行成功";
            }
            catch (Exception ex)
            {
                // Any exception lands here, including one raised before the snapshot was taken,
                // and the caller receives the raw exception message as the result string.
                CommitIncompleteBasicOperation("按内容对齐列");
                LogHelper.Error("AutoAlignColumnsByContent失败", ex);
                return ex.Message;
            }
            finally
            {
                // Also runs after each early return inside the try, so the range obtained above is
                // released exactly once on every path.
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [表格快速规范化]
        /// 
        /// 说明：
        ///   根据每一列的数据类型以及表头关键字设置对齐方式，设置单元格千分位分隔符格式、百分比格式、货币格式、日期格式，
        ///   并可垂直居中、自动调整行高、删除超链接
        ///   
        /// 参数：hasHeader表示首行是表头，defaultHorizontal默认对齐方式：left（左对齐），center（居中），right（右对齐，justify（两端对齐），
        ///     sampleRows抽样行数（避免超大表全量扫描耗时，仅抽样前N行判断类型），为 0 则全量扫描，autoFitRows表示是否自动调整行高，
        ///     verticalCenter表示垂直居中，removeHyperlinks删除超链接，currencySymbol表示货币符号，currencyDecimals表示货币小数位数，percentDecimals表示百分比小数位数，
        ///     dateFormatLocal日期格式，thousandDecimals千分位小数位数
        ///     rangeAddress表示需要操作的单元格区域
        /// </summary>
        public static string QuickNormalizeTable(
            bool hasHeader = true,
            string defaultHorizontal = "center",   // center/left/right/justify
            int sampleRows = 30,                   // 抽样行数（避免全量扫描耗时）
            bool autoFitRows = true,
            bool verticalCenter = true,
            bool removeHyperlinks = false,
            string currencySymbol = "¥",
            int currencyDecimals = 2,
            int percentDecimals = 0,
            string dateFormatLocal = "yyyy-mm-dd",
            int thousandDecimals = 0,
            string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                // The application object is read once and reused for the ExcelAppContext below.
                var app = Miravik.Common.ExcelHandler.Instance.xlApp;
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过操作"; }

                int totalCols = GetBasicOpsRangeColumnCount(range);
                int totalRows = GetBasicOpsRangeRowCount(range);
                if (totalCols <= 0 || totalRows <= 0) { return "选区无效"; }
                // Whether to auto-fit is decided before any write. With more than 20000 rows,
                // auto-fit is logged and skipped at the end, while alignment and number formats
                // are still applied. AutoFitRows, by contrast, only logs above the same threshold
                // and carries on.
                bool skipAutoFit = autoFitRows && GetRangeAreaRowCount(range) > 20000;
                if (skipAutoFit) { LogHelper.Info($"快速规范化目标行数超过 {20000}，已跳过自动行高"); }

                var defaultHAlign = ParseHAlignOrDefault(defaultHorizontal, Excel.XlHAlign.xlHAlignCenter);

                // 参数兜底
                if (currencyDecimals < 0) currencyDecimals = 0;
                // Negative decimal counts are clamped to 0 here because new string('0', n) throws
                // for a negative n. A blank symbol or date pattern falls back to the defaults.
                if (percentDecimals < 0) percentDecimals = 0;
                if (thousandDecimals < 0) thousandDecimals = 0;
                if (string.IsNullOrWhiteSpace(currencySymbol)) currencySymbol = "¥";
                if (string.IsNullOrWhiteSpace(dateFormatLocal)) dateFormatLocal = "yyyy-mm-dd";

                // With a header, data starts at row 2. If the range holds only the header row,
                // startDataRow falls back to 1. That row is then sampled for alignment and also
                // receives the number format chosen from its own text.
                int startDataRow = hasHeader ? 2 : 1;
                if (startDataRow > totalRows) { startDataRow = 1; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过表格快速规范化"; }

                // The snapshot precedes the hyperlink deletion as well as the per-column writes.
                SnapshotTargetRange(range, false, false);

                using (new ExcelAppContext(app))
                {
                    if (removeHyperlinks)
                    {
                        // Deleting hyperlinks is best effort: a failure is logged and the rest of
                        // the normalization still runs.
                        try { range.Hyperlinks.Delete(); }
                        catch (Exception ex) { LogHelper.Error("快速规范化删除超链接失败: " + ex.Message, ex); }
                    }

                    // 按列处理：对齐 + 数字格式（千分位/百分比/货币/日期）
                    for (int c = 1; c <= totalCols; c++)
                    {
                        Excel.Range currentColumn = null;
                        try { currentColumn = GetBasicOpsRangeColumn(range, c); }
                        catch { currentColumn = null; }
                        if (currentColumn == null) { continue; }

                        // 读取列头（第 1 行）文本
                        string headerText = null;
                        if (hasHeader && totalRows >= 1)
                        {
                            try
                            {
                                Excel.Range headerCell = null;
                                headerCell = GetBasicOpsRangeCell(range, 1, c);
                                headerText = headerCell == null ? null : Convert.ToString(headerCell.Value2);
                            }
                            catch { headerText = null; }
                        }

                        // 1) 先按“内容数据类型”推断对齐
                        if (HeaderLooksLikeMoney(headerText))
                        {
                            // Unlike AutoAlignColumnsByContent there is no continue here. The
                            // money branch only sets alignment, and the number-format step below
                            // still runs for this column.
                            currentColumn.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
                        }
                        else
                        {
                            int endRow = totalRows;
                            // Same window formula as in AutoAlignColumnsByContent, but it starts
                            // from startDataRow, which is 1 in the header-only case described
                            // above.
                            if (sampleRows > 0) { endRow = Math.Min(totalRows, startDataRow + sampleRows - 1); }

                            int numericCount = 0, textCount = 0, nonEmptyCount = 0;

                            for (int r = startDataRow; r <= endRow; r++)
                            {
                                object v = null;
                                try
                                {
                                    var cell = GetBasicOpsRangeCell(range, r, c);
                                    v = cell == null ? null : cell.Value2;
                                }
                                catch { v = null; }
                                // Failed reads, nulls and blank strings are all left out of the
                                // counts, exactly as in AutoAlignColumnsByContent.
                                if (v == null) { continue; }

                                if (v is string s)
                                {
                                    if (!string.IsNullOrWhiteSpace(s)) { nonEmptyCount++; textCount++; }
                                }
                                else if (v is double || v is float || v is int || v is long || v is decimal)
                                {
                                    nonEmptyCount++; numericCount++;
                                }
                                else { nonEmptyCount++; textCount++; }
                            }

                            if (nonEmptyCount == 0)
                            {
                                currentColumn.HorizontalAlignment = defaultHAlign;
                            }
                            else
                            {
                                // The ratios sum to 1, so at most one can reach 0.70, and the
                                // numeric test is checked first.
                                double numRatio = numericCount * 1.0 / nonEmptyCount;
                                double textRatio = textCount * 1.0 / nonEmptyCount;

                                if (numRatio >= 0.70) { currentColumn.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight; }
                                else if (textRatio >= 0.70) { currentColumn.HorizontalAlignment = Excel.XlHAlign.xlHAlignLeft; }
                                else { currentColumn.HorizontalAlignment = defaultHAlign; }
                            }
                        }

                        // 2) 再按“表头语义”设置数字格式（千分位/百分比/货币/日期）
                        //    注意：只对数据行（表头下面）设置，避免把表头本身设成数字格式
                        if (totalRows >= startDataRow)
                        {
                            // The body spans every row from startDataRow to totalRows in column c,
                            // not only the sampled rows, so the format reaches rows that were
                            // never inspected.
                            Excel.Range colBody = null;
                            // If the body range cannot be built, number formatting is skipped for
                            // this column only, and the alignment already set stays.
                            try { colBody = CreateBasicOpsRangeFromRangeCells(range, startDataRow, c, totalRows, c); }
                            catch { colBody = null; }

                            if (colBody != null)
                            {
                                try
                                {
                                    // Header keywords are tested in a fixed order, money, percent,
                                    // date, then quantity, and the first match wins. A header
                                    // matching none of them leaves the column's existing number
                                    // format untouched.
                                    if (HeaderLooksLikeMoney(headerText))
                                    {
                                        // Example: currencyDecimals 2 with symbol ¥ gives
                                        // ¥#,##0.00, and 0 decimals give ¥#,##0. NumberFormatLocal
                                        // reads the string in the user's locale format syntax.
                                        string moneyFmt = "#,##0" + (currencyDecimals == 0 ? "" : "." + new string('0', currencyDecimals));
                                        colBody.NumberFormatLocal = currencySymbol + moneyFmt;
                                    }
                                    else if (HeaderLooksLikePercent(headerText))
                                    {
                                        // Example: percentDecimals 1 gives 0.0%, and 0 gives 0%.
                                        colBody.NumberFormatLocal = percentDecimals == 0
                                            ? "0%"
                                            : "0." + new string('0', percentDecimals) + "%";
                                    }
                                    else if (HeaderLooksLikeDate(headerText))
                                    {
                                        // The date pattern is trimmed but otherwise passed to
                                        // Excel as given.
                                        colBody.NumberFormatLocal = dateFormatLocal.Trim();
                                    }
                                    else if (HeaderLooksLikeQuantity(headerText))
                                    {
                                        // Example: thousandDecimals 3 gives #,##0.000, and 0 gives
                                        // #,##0.
                                        colBody.NumberFormatLocal = thousandDecimals == 0
                                            ? "#,##0"
                                            : "#,##0." + new string('0', thousandDecimals);
                                    }
                                }
                                finally
                                {
                                    // The body range is released right after use, even when
                                    // setting the format throws, so no temporary column range
                                    // outlives its loop pass.
                                    ReleaseComObject(colBody);
                                    colBody = null;
                                }
                            }
                        }

                        if (currentColumn != null) { currentColumn = null; }
                    }

                    // 垂直居中（整体区域）
                    if (verticalCenter)
                    {
                        // Vertical centering and row auto-fit apply to the whole range once all
                        // columns are done. Each failure is logged and does not stop the command
                        // or prevent the commit.
                        try { range.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter; }
                        catch (Exception ex) { LogHelper.Error("快速规范化设置垂直居中失败: " + ex.Message, ex); }
                    }

                    // 自动调整行高（整体区域）
                    if (autoFitRows && !skipAutoFit)
                    {
                        // EntireRow widens the auto-fit to every cell of the touched rows,
                        // including columns outside the range.
                        try { range.EntireRow.AutoFit(); }
                        catch (Exception ex) { LogHelper.Error("快速规范化自动行高失败: " + ex.Message, ex); }
                    }
                }

                UnDoPack.Commit("撤销 表格快速规范化");
                return "执行成功";
            }
            catch (Exception ex)
            {
                // Hyperlink, vertical-centering and auto-fit failures are caught locally, so an
                // exception reaching here comes from elsewhere, such as an alignment assignment or
                // a helper call.
                CommitIncompleteBasicOperation("快速规范化表格");
                LogHelper.Error("QuickNormalizeTable失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [设置边框]
        /// 
        /// 说明：
        ///   设置选定区域或指定区域的边框样式、线型与线宽
        ///   颜色支持 #RRGGBB；具体区域由调用方决定
        /// 
        /// 参数：lineStyle边框线型，weight边框线宽，colorHex表示边框颜色，
        ///     rangeAddress表示需要操作的单元格区域
        /// </summary>
        public static string SetBorders(
            string lineStyle = "continuous",
            string weight = "thin",
            string colorHex = "#D3D3D3",
            string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过操作"; }
                Excel.XlLineStyle line;
                // The lookup ignores case and surrounding spaces. A null or unrecognized name
                // falls back to continuous. Example: " DASH " selects xlDash, while "solid"
                // selects xlContinuous.
                switch ((lineStyle ?? "continuous").Trim().ToLowerInvariant()) { case "none": line = Excel.XlLineStyle.xlLineStyleNone; break; case "dash": line = Excel.XlLineStyle.xlDash; break; case "dot": line = Excel.XlLineStyle.xlDot; break; default: line = Excel.XlLineStyle.xlContinuous; break; }
                Excel.XlBorderWeight bw;
                // Same lookup for weight: only hairline, medium and thick are recognized, and
                // anything else, including null, gives thin.
                switch ((weight ?? "thin").Trim().ToLowerInvariant()) { case "hairline": bw = Excel.XlBorderWeight.xlHairline; break; case "medium": bw = Excel.XlBorderWeight.xlMedium; break; case "thick": bw = Excel.XlBorderWeight.xlThick; break; default: bw = Excel.XlBorderWeight.xlThin; break; }

                // The default colour is also passed as the fallback, and ToOleColorFromHex decides
                // how a malformed hex string is treated.
                int oleColor = ToOleColorFromHex(colorHex, "#D3D3D3");

                SnapshotTargetRange(range, false, false);
                using (new ExcelAppContext(Miravik.Common.ExcelHandler.Instance.xlApp))
                {
                    // The three properties are set on the range's Borders collection as a whole
                    // rather than on individual edges.
                    var borders = range.Borders;
                    borders.LineStyle = line;
                    borders.Weight = bw;
                    borders.Color = oleColor;
                }

                UnDoPack.Commit("撤销 设置边框");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置边框");
                LogHelper.Error("SetBorders失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [设置数字格式]
        /// 
        /// 说明：
        ///   将选区设置为指定的数字格式
        ///   
        /// 参数：numberFormatLocal数字格式（如千分位、货币、小数位数等），
        ///     rangeAddress表示需要操作的单元格区域
        /// </summary>
        public static string SetNumberFormat(string numberFormatLocal = "0.00", string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过操作"; }
                // The format is checked only after the range checks, so no selection is reported
                // before an empty format. A non-blank string goes to Excel unchanged, and one
                // Excel rejects surfaces through the catch as its message.
                if (string.IsNullOrWhiteSpace(numberFormatLocal)) { return "数字格式不能为空"; }
                SnapshotTargetRange(range, false, false);
                range.NumberFormatLocal = numberFormatLocal;
                UnDoPack.Commit("撤销 设置数字格式");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置数字格式");
                LogHelper.Error("SetNumberFormat失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [区域合并]
        /// 合并区域为一个单元格（Across=false）或按行合并（Across=true）
        /// </summary>
        public static string RangeMerge(bool mergeAcross = false, string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }    
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过操作"; }
                SnapshotTargetRange(range, false, false);
                // Merge(true) merges each row of the range into its own cell, while Merge(false)
                // merges the entire range into one cell.
                range.Merge(mergeAcross);

                UnDoPack.Commit("撤销 合并单元格");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("合并区域");
                LogHelper.Error("RangeMerge失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [取消合并]
        /// 取消合并当前选区中已经合并的单元格。
        /// </summary>
        public static string RangeUnMerge(string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过操作"; }
                SnapshotTargetRange(range, false, false);
                // UnMerge splits the merged areas in the range, and the snapshot above is taken
                // first so the merged state is captured before it is split.
                range.UnMerge();

                UnDoPack.Commit("撤销 取消合并");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("取消合并区域");
                LogHelper.Error("RangeUnMerge失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [区域清除]
        /// 对区域进行清除操作，范围可为内容 / 格式 / 全部
        /// </summary>
        public static string RangeClear(string mode = "contents", string rangeAddress = null)
        {
            // mode: contents | formats | all
            Excel.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过操作"; }
                SnapshotTargetRange(range, false, false);

                // The mode is matched case-insensitively after trimming. "all" removes contents
                // and formats, "formats" keeps values but drops formatting, and null or any other
                // text clears contents only.
                switch ((mode ?? "contents").Trim().ToLowerInvariant())
                {
                    case "all": range.Clear(); break;
                    case "formats": range.ClearFormats(); break;
                    default: range.ClearContents(); break;
                }

                UnDoPack.Commit("撤销 清除");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("清除区域");
                LogHelper.Error("RangeClear失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [设置行高]
        /// 对整行设置指定的行高值（rowHeight）。
        /// </summary>
        public static string SetRowHeight(double? rowHeight = null, string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过操作"; }
                // In this file the false flag goes with row operations and true with column
                // operations. This guard runs before the argument check, so an oversized selection
                // is reported even if rowHeight is also invalid.
                if (IsStructureOperationTooLarge(range, false, 1)) { return "目标行数过多，已跳过设置行高"; }
                // Null, zero and negative heights are rejected before the snapshot, so nothing is
                // recorded for them.
                if (!rowHeight.HasValue || rowHeight.Value <= 0) { return "rowHeight 必须大于 0"; }
                SnapshotTargetRange(range, false, false);
                // The height applies to the entire rows of the range, across every column of the
                // sheet, not only the selected cells.
                range.EntireRow.RowHeight = rowHeight.Value;

                UnDoPack.Commit("撤销 设置行高");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置行高");
                LogHelper.Error("SetRowHeight失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [设置列宽]
        /// 对所有列设置指定的列宽值（columnWidth）
        /// </summary>
        public static string SetColumnWidth(double? columnWidth = null, string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过操作"; }
                // Column-count guard, run before the width check for the same reason as in
                // SetRowHeight.
                if (IsStructureOperationTooLarge(range, true, 1)) { return "目标列数过多，已跳过设置列宽"; }
                if (!columnWidth.HasValue || columnWidth.Value <= 0) { return "columnWidth 必须大于 0"; }
                SnapshotTargetRange(range, false, false);
                // The width applies to entire columns, so rows outside the selection change too.
                range.EntireColumn.ColumnWidth = columnWidth.Value;

                UnDoPack.Commit("撤销 设置列宽");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置列宽");
                LogHelper.Error("SetColumnWidth失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [自动列宽]
        /// 设置所有列的自动调整列宽（autoFit=true）功能
        /// </summary>
        public static string AutoFitColumns(string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过自动列宽"; }
                // Above 20000 rows this only logs and continues, unlike QuickNormalizeTable, which
                // skips auto-fit past the same count.
                if (GetRangeAreaRowCount(range) > 20000)
                {
                    // 不阻断自动列宽，仅记录行数较大的提示。
                    LogHelper.Info($"自动列宽目标行数超过提示阈值 {20000:N0}，将继续执行。");
                }
                // The column-count guard comes after the informational log, so the log can appear
                // even when the command then returns early.
                if (IsStructureOperationTooLarge(range, true, 1)) { return "目标列数过多，已跳过自动列宽"; }
                SnapshotTargetRange(range, false, false);
                // EntireColumn makes the auto-fit measure every cell in those columns, not only
                // the selected rows.
                range.EntireColumn.AutoFit();

                UnDoPack.Commit("撤销 自动列宽");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("自动调整列宽");
                LogHelper.Error("AutoFitColumns失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [自动行高]
        /// 设置所有行的自动调整行高（autoFit=true）功能
        /// </summary>
        public static string AutoFitRows(string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过自动行高"; }
                if (GetRangeAreaRowCount(range) > 20000)
                {
                    // 不阻断自动行高，仅记录行数较大的提示。
                    LogHelper.Info($"自动行高目标行数超过提示阈值 {20000:N0}，将继续执行。");
                }
                // Row-count guard for the row variant; the false flag matches the other row
                // operations.
                if (IsStructureOperationTooLarge(range, false, 1)) { return "目标行数过多，已跳过自动行高"; }
                SnapshotTargetRange(range, false, false);
                // EntireRow auto-fit sizes each touched row to its tallest content across the
                // whole row.
                range.EntireRow.AutoFit();

                UnDoPack.Commit("撤销 自动行高");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("自动调整行高");
                LogHelper.Error("AutoFitRows失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [千分位格式]
        /// 将单元格格式设置为千分位分隔（thousands separator）显示 
        /// </summary>
        public static string SetThousandSeparatorFormat(int decimals = 0, bool enable = true, string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                // Clamped before new string is called. Example: decimals -2 becomes 0, giving
                // #,##0 or 0.
                if (decimals < 0) decimals = 0;
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过千分位格式设置"; }
                string fmt;
                // Example: enable true with decimals 2 gives #,##0.00, and enable false with
                // decimals 2 gives 0.00.
                if (enable)
                {
                    // 千分位 + 自定义小数位数
                    fmt = decimals == 0 ? "#,##0" : "#,##0." + new string('0', decimals);
                }
                else
                {
                    // 关闭千分位，仅显示数字本身（不使用任何千分位符号）
                    fmt = decimals == 0 ? "0" : "0." + new string('0', decimals);
                }
                SnapshotTargetRange(range, false, false);
                range.NumberFormatLocal = fmt;

                UnDoPack.Commit("撤销 设置千分位");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置千分位格式");
                LogHelper.Error("SetThousandSeparatorFormat失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [百分比格式]
        /// 将单元格格式设置为百分比显示，位数（decimals）由函数入参控制
        /// </summary>
        public static string SetPercentFormat(int decimals = 0, string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                if (decimals < 0) decimals = 0;
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过百分比格式设置"; }
                // Example: decimals 2 gives 0.00%, and 0 gives 0%.
                string fmt = decimals == 0 ? "0%" : "0." + new string('0', decimals) + "%";
                SnapshotTargetRange(range, false, false);
                range.NumberFormatLocal = fmt;

                UnDoPack.Commit("撤销 设置百分比格式");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置百分比格式");
                LogHelper.Error("SetPercentFormat失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [货币格式]
        /// 将单元格格式设置为货币格式，货币符号可自由输入（如 ¥、$、€... ），小数位数 decimals 可调
        /// </summary>
        public static string SetCurrencyFormat(string symbol = "¥", int decimals = 2,
                                               bool useThousandSeparator = true, string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                if (decimals < 0) decimals = 0;
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过货币格式设置"; }
                // A blank symbol falls back to ¥. Any other symbol is prepended as is, so Excel
                // reads its characters as part of the format code.
                if (string.IsNullOrWhiteSpace(symbol)) { symbol = "¥"; }

                // 数值部分
                string numPart = useThousandSeparator
                    ? (decimals == 0 ? "#,##0" : "#,##0." + new string('0', decimals))
                    : (decimals == 0 ? "0" : "0." + new string('0', decimals));

                // Example: symbol $ with decimals 2 gives $#,##0.00 with the separator and $0.00
                // without it.
                string fmt = symbol + numPart;
                SnapshotTargetRange(range, false, false);
                range.NumberFormatLocal = fmt;

                UnDoPack.Commit("撤销 设置货币格式");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置货币格式");
                LogHelper.Error("SetCurrencyFormat失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [日期格式]
        /// 设置区域单元格的日期显示格式（字符串格式化模式（如 yyyy-mm-dd, yyyy/m/d, m月d日...））
        /// </summary>
        public static string SetDateFormat(string dateFormatLocal = "yyyy-mm-dd", string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过日期格式设置"; }
                // A blank pattern is refused with a message before any snapshot. Any other pattern
                // is trimmed and then handed to Excel.
                if (string.IsNullOrWhiteSpace(dateFormatLocal)) { return "日期格式不能为空"; }
                SnapshotTargetRange(range, false, false);
                range.NumberFormatLocal = dateFormatLocal.Trim();

                UnDoPack.Commit("撤销 设置日期格式");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置日期格式");
                LogHelper.Error("SetDateFormat失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }


        /// <summary>
        /// [行隐藏/取消隐藏]
        /// 按需在相应选区执行
        /// </summary>
        public static string SetRowsHidden(bool hidden = true, string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过隐藏行操作"; }
                if (IsStructureOperationTooLarge(range, false, 1)) { return "目标行数过多，已跳过隐藏行操作"; }
                SnapshotTargetRange(range, false, false);
                // Hidden is set on the entire rows of the range. Passing false unhides them, and
                // the undo label below follows the same flag.
                range.EntireRow.Hidden = hidden;

                UnDoPack.Commit(hidden ? "撤销 隐藏行" : "撤销 取消隐藏行");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置行隐藏");
                LogHelper.Error("SetRowsHidden失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }

        /// <summary>
        /// [列隐藏/取消隐藏]
        /// 按需在相应选区执行
        /// </summary>
        public static string SetColumnsHidden(bool hidden = true, string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过隐藏列操作"; }
                if (IsStructureOperationTooLarge(range, true, 1)) { return "目标列数过多，已跳过隐藏列操作"; }
                SnapshotTargetRange(range, false, false);
                // Hidden is set on the entire columns of the range. Passing false unhides them,
                // and the undo label follows the flag.
                range.EntireColumn.Hidden = hidden;

                UnDoPack.Commit(hidden ? "撤销 隐藏列" : "撤销 取消隐藏列");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置列隐藏");
                LogHelper.Error("SetColumnsHidden失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }            
        }

        /// <summary>
        /// [设置锁定状态]
        /// 对某区域的单元格设置锁定或解锁状态（Locked 属性）
        /// </summary>
        public static string SetCellsLocked(bool locked = true, string rangeAddress = null)
        {
            Excel.Range range = null;
            try
            {
                range = GetTargetRange(rangeAddress);
                if (range == null) { return "请先选择一个单元格范围"; }
                if (IsRangeTooLarge(range, 200000)) { return "目标区域过大，已跳过锁定状态设置"; }
                SnapshotTargetRange(range, false, false);
                // Excel stores Locked here either way, but it only restricts editing once the
                // worksheet is protected.
                range.Locked = locked;

                UnDoPack.Commit(locked ? "撤销 锁定单元格" : "撤销 解锁单元格");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置单元格锁定");
                LogHelper.Error("SetCellsLocked失败", ex);
                return ex.Message;
            }
            finally
            {
                if (range != null) { ReleaseComObject(range); }
            }
        }
    }

}
