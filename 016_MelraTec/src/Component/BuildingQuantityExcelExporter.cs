/*
 * Appends a recalculable worksheet of building quantity estimates to the active Excel or WPS
 * workbook. ExportAsync validates the result and lays out every row and formula in memory through
 * BuildReport, then runs ExportOnSta on the shared STA dispatcher thread. ExportOnSta checks the
 * workbook state, adds a sheet inside an undo transaction, and writes the values, the styles and
 * the print setup in that order. Input values go into column D, and each result cell is a live
 * formula that points back to those input cells. Editing an input therefore recalculates the sheet
 * without running the exporter again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Miravik.Common;
using MelraTec.Common;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;

namespace MelraTec.Component
{
    /// <summary>
    /// 将建筑指标速算结果以可重算的形式追加到当前 Excel/WPS 工作簿。
    /// </summary>
    public static class BuildingQuantityExcelExporter
    {
        /// <summary>
        /// Label that identifies the undo transaction opened around adding the worksheet.
        /// </summary>
        private const string OPERATION_NAME = "生成建筑指标速算计算书";
        /// <summary>
        /// The report starts at sheet row 2 in column B, which leaves row 1 and column A as a
        /// margin; ReportLayout.LastRow and every address depend on this offset.
        /// </summary>
        private const int FIRST_ROW = 2;
        /// <summary>
        /// Every row spans columns B to G, so six slots; ReportLayout.Add rejects rows with more
        /// values.
        /// </summary>
        private const int COLUMN_COUNT = 6;
        /// <summary>
        /// OLE colour integers, computed once because Range colour properties take the OLE form
        /// instead of a Color.
        /// </summary>
        private static readonly int TitleColor = ColorTranslator.ToOle(Color.FromArgb(31, 78, 121));
        private static readonly int InputColor = ColorTranslator.ToOle(Color.FromArgb(235, 245, 255));
        private static readonly int ResultColor = ColorTranslator.ToOle(Color.FromArgb(221, 235, 247));
        private static readonly int BorderColor = ColorTranslator.ToOle(Color.FromArgb(209, 220, 230));
        /// <summary>
        /// Tokenizer for estimate expressions; it matches a {key} placeholder (group 1), an
        /// unsigned decimal such as 12, 1.5 or .5, one of + - * / ( ), or whitespace.
        /// ToExcelFormula requires the matches to cover the whole expression with no gaps.
        /// </summary>
        private static readonly Regex ExpressionToken = new Regex(
            @"\{([A-Za-z][A-Za-z0-9_]*)\}|(?:\d+(?:\.\d*)?|\.\d+)|[+\-*/()]|\s+",
            RegexOptions.Compiled);

        /// <summary>
        /// The report is built on the calling thread, so a malformed result throws straight from
        /// this method instead of surfacing through the returned task.
        /// </summary>
        public static Task<BuildingQuantityExcelExportResult> ExportAsync(BuildingQuantityResult result)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            var report = BuildReport(result);
            var dispatcher = ExcelStaDispatcher.Instance;
            // Already on the dispatcher thread: run inline and wrap the outcome in a completed
            // task instead of queuing work onto the current thread.
            if (dispatcher.IsOnDispatcherThread)
            {
                return Task.FromResult(ExportOnSta(result, report));
            }

            return dispatcher.InvokeAsync(() => ExportOnSta(result, report));
        }

        /// <summary>
        /// Runs on the dispatcher thread. Precondition failures come back as a non-success result,
        /// while failures after the transaction opens are rethrown once the undo state is settled.
        /// The application reference is released in every case.
        /// </summary>
        private static BuildingQuantityExcelExportResult ExportOnSta(
            BuildingQuantityResult result,
            ReportLayout report)
        {
            Excel.Application excel = null;
            // Set by GetApplication; it is passed back to ReleaseApplication to decide how the
            // host is let go.
            var releaseHost = false;
            Excel.Workbook workbook = null;
            Excel.Worksheet worksheet = null;
            Excel.Sheets sheets = null;
            ExcelUndoTransaction transaction = null;
            // These flags record how far the export got, so the catch block can tell whether the
            // sheet collection may already have changed.
            var sheetCollectionChanged = false;
            var worksheetCreated = false;
            var initialSheetCount = 0;

            try
            {
                excel = ExcelApplicationResolver.GetApplication(out releaseHost);
                workbook = excel.ActiveWorkbook;
                // The checks below all return before a transaction exists, so the catch block
                // never has to undo anything for them.
                if (workbook == null)
                {
                    return Failure("请先打开需要接收计算书的 Excel/WPS 工作簿。");
                }

                if (workbook.ProtectStructure)
                {
                    return Failure("当前工作簿的结构受保护，无法新增计算书工作表。请解除结构保护后重试。");
                }

                if (workbook.ReadOnly)
                {
                    return Failure("当前工作簿为只读，请切换到可编辑工作簿后输出计算书。");
                }

                if (!(excel.ActiveSheet is Excel.Worksheet))
                {
                    return Failure("请先切换到普通工作表，再输出建筑指标速算计算书。");
                }

                // The name is chosen before the undo transaction starts, because GetSafeSheetName
                // reads every existing sheet name.
                var sheetName = GetSafeSheetName(workbook, GetReportTitle(result));
                sheets = workbook.Sheets;
                initialSheetCount = sheets.Count;
                // The new sheet goes after the current last sheet. If the count is 0, Type.Missing
                // lets the host pick the position.
                object position = initialSheetCount > 0 ? (object)sheets[initialSheetCount] : Type.Missing;
                transaction = ExcelUndoTransaction.BeginWorksheetCollection(workbook, OPERATION_NAME);
                // This is marked before Add runs, because Add can fail after it has already
                // inserted a sheet; the catch block then compares sheet counts to find out.
                sheetCollectionChanged = true;
                worksheet = sheets.Add(
                    Type.Missing,
                    position,
                    1,
                    Excel.XlSheetType.xlWorksheet) as Excel.Worksheet;
                if (worksheet == null)
                {
                    throw new InvalidOperationException("Excel/WPS 未返回新建的计算书工作表。");
                }

                worksheetCreated = true;
                worksheet.Name = sheetName;

                // Values and formulas are written first, then styling, which merges and sizes the
                // cells that already hold content, then print settings on the final row range.
                WriteReport(worksheet, report);
                StyleReport(worksheet, report);
                ConfigurePrintLayout(worksheet, report.LastRow);

                worksheet.Activate();
                // Hiding gridlines is cosmetic, so a failure here is only logged and the export
                // carries on.
                try
                {
                    var window = excel.ActiveWindow;
                    if (window != null) window.DisplayGridlines = false;
                }
                catch (Exception ex)
                {
                    LogHelper.Info("建筑指标速算计算书隐藏网格线失败，保留宿主默认显示：" + ex.Message);
                }

                // The sheet is recalculated before the commit, so the formula cells show numbers
                // as soon as the sheet is displayed.
                worksheet.Calculate();
                transaction.Commit();

                return new BuildingQuantityExcelExportResult
                {
                    Success = true,
                    Message = "已生成“" + sheetName + "”计算书，可修改浅蓝色输入值重新计算。",
                    SheetName = sheetName,
                };
            }
            catch
            {
                if (transaction != null)
                {
                    // Once a sheet has been created, the transaction cannot simply be aborted, so
                    // the work is committed as incomplete. The same happens when the sheet count
                    // no longer matches the starting count.
                    var newWorksheetRecoveryFailed = worksheetCreated;
                    if (!newWorksheetRecoveryFailed && sheetCollectionChanged)
                    {
                        try
                        {
                            // A changed count after a failed Add means a sheet was inserted
                            // without a usable reference being returned.
                            newWorksheetRecoveryFailed = sheets != null && sheets.Count != initialSheetCount;
                        }
                        catch
                        {
                            // If the count cannot be read, the change is assumed to have happened
                            // and the incomplete commit is used.
                            newWorksheetRecoveryFailed = true;
                        }
                    }

                    if (newWorksheetRecoveryFailed)
                    {
                        transaction.CommitIncomplete();
                    }
                    else
                    {
                        // Abort is reached only when the collection is known to be unchanged.
                        transaction.Abort();
                    }
                }
                throw;
            }
            finally
            {
                ExcelApplicationResolver.ReleaseApplication(excel, releaseHost);
            }
        }

        private static BuildingQuantityExcelExportResult Failure(string message)
        {
            return new BuildingQuantityExcelExportResult { Success = false, Message = message };
        }

        /// <summary>
        /// Converts the estimate into an ordered list of row specs and a list of formula cells.
        /// Each Add returns the sheet row it lands on, which is how input cell addresses and
        /// formula addresses are known before anything touches Excel.
        /// </summary>
        private static ReportLayout BuildReport(BuildingQuantityResult result)
        {
            // An estimate with no inputs or no items cannot produce a meaningful sheet, so it is
            // rejected outright.
            if (result.Inputs == null || result.Inputs.Count == 0 ||
                result.Items == null || result.Items.Count == 0)
            {
                throw new InvalidOperationException("速算结果缺少输入参数或计算明细，请重新计算后输出。");
            }

            var rows = new List<BuildingQuantityResultItem>();
            var report = new ReportLayout();
            foreach (var item in result.Items)
            {
                if (item == null) throw new InvalidOperationException("速算结果包含空明细。");
                // Secondary items are left out of the report entirely. Only the remaining items
                // decide whether the lower/upper range columns appear.
                if (item.Secondary) continue;
                rows.Add(item);
                if (!string.Equals(item.ExpressionLower, item.ExpressionUpper, StringComparison.Ordinal))
                {
                    // One item whose lower and upper expressions differ, compared ordinally,
                    // switches the whole report to the six-column layout with range columns.
                    report.HasRanges = true;
                }
            }

            if (rows.Count == 0)
            {
                throw new InvalidOperationException("速算结果缺少可输出的计算项目。");
            }

            report.Add(RowKind.Title, GetReportTitle(result));
            report.Add(RowKind.Spacer);
            report.Add(RowKind.InputHeader, "输入参数", null, "输入值（可改）", null, null, "单位");
            var inputCells = new Dictionary<string, string>(StringComparer.Ordinal);
            var inputLabels = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var input in result.Inputs)
            {
                // NaN and infinite values are rejected because they would be written as literal
                // cell values that every dependent formula relies on.
                if (input == null || string.IsNullOrWhiteSpace(input.Key) ||
                    double.IsNaN(input.Value) || double.IsInfinity(input.Value))
                {
                    throw new InvalidOperationException("速算输入参数无效，已停止生成计算书。");
                }

                if (inputCells.ContainsKey(input.Key))
                {
                    throw new InvalidOperationException("速算输入参数标识重复：" + input.Key);
                }

                // The input value sits in values slot 2, column D, and the unit in slot 5, column
                // G; the label is in column B, which is later merged with C.
                int inputRow = report.Add(RowKind.Input, input.Label, null, input.Value, null, null, input.Unit);
                // An absolute address such as $D$5 is stored for the key. ToExcelFormula
                // substitutes it for every {key} in the expressions, so all result formulas point
                // at this one editable cell.
                inputCells.Add(input.Key, "$D$" + inputRow.ToString(System.Globalization.CultureInfo.InvariantCulture));
                inputLabels.Add(input.Key, input.Label);
            }

            report.Add(RowKind.Spacer);
            // When ranges are shown, the column D header also names the selection mode after a
            // line break, so that header row is given a taller fixed height later.
            var resultHeader = report.HasRanges
                ? "计算值\n（" + GetSelectionLabel(result.SelectionMode) + "）"
                : "计算值";
            if (report.HasRanges)
            {
                report.Add(RowKind.ResultHeader, "计算项目", "单位", resultHeader,
                           "参考下限", "参考上限", "计算式");
            }
            else
            {
                report.Add(RowKind.ResultHeader, "计算项目", "单位", resultHeader, "计算式");
            }

            foreach (var item in rows)
            {
                // The readable formula text replaces each {key} with its input label; unknown keys
                // stay as written, and ToExcelFormula throws for them in any case. For example,
                // "{area}*0.3" with area labelled Floor area reads "Floor area×0.3".
                var displayFormula = Regex.Replace(
                    item.ExpressionValue ?? string.Empty,
                    @"\{([A-Za-z][A-Za-z0-9_]*)\}",
                    match => inputLabels.ContainsKey(match.Groups[1].Value)
                        ? inputLabels[match.Groups[1].Value]
                        : match.Value);
                displayFormula = displayFormula.Replace("*", "×").Replace("/", "÷");
                var displayLabel = string.IsNullOrWhiteSpace(item.DisplayLabel)
                    ? "计算结果"
                    : item.DisplayLabel;
                // With ranges, the layout is B label, C unit, D value, E lower, F upper, G formula
                // text. Without them, the formula text sits in slot 3, column E, which is later
                // merged across E:G. Slots for computed cells stay null because formulas fill
                // them.
                int row = report.HasRanges
                    ? report.Add(RowKind.Result, displayLabel, item.Unit, null, null, null, displayFormula)
                    : report.Add(RowKind.Result, displayLabel, item.Unit, null, displayFormula);
                // Decimal places are clamped to the range 0 to 8. The value is set on the row spec
                // just added, since Add does not take it.
                report.Rows[report.Rows.Count - 1].Digits = Math.Max(0, Math.Min(8, item.Digits));
                // Formula addresses reuse the row number returned by Add, so the value, lower and
                // upper formulas line up with their row.
                report.Formulas.Add(new FormulaCell
                {
                    Address = "D" + row.ToString(),
                    Formula = ToExcelFormula(item.ExpressionValue, inputCells),
                });
                if (report.HasRanges)
                {
                    report.Formulas.Add(new FormulaCell
                    {
                        Address = "E" + row.ToString(),
                        Formula = ToExcelFormula(item.ExpressionLower, inputCells),
                    });
                    report.Formulas.Add(new FormulaCell
                    {
                        Address = "F" + row.ToString(),
                        Formula = ToExcelFormula(item.ExpressionUpper, inputCells),
                    });
                }
            }

            report.Add(RowKind.Spacer);
            if (result.UserNotes != null)
            {
                foreach (var note in result.UserNotes)
                {
                    if (!string.IsNullOrWhiteSpace(note)) report.Add(RowKind.Note, note);
                }
            }
            // The fixed disclaimer is always the last row, after any non-blank user notes.
            report.Add(RowKind.Note, "仅作指标估算，实际用量按项目条件复核。更换项目或取值方式，请重新生成计算书。");
            return report;
        }

        /// <summary>
        /// The title falls back to a default when blank. A non-blank option name is put in front
        /// with a dash separator. The result names both the title row and the sheet.
        /// </summary>
        private static string GetReportTitle(BuildingQuantityResult result)
        {
            var title = string.IsNullOrWhiteSpace(result.DisplayTitle)
                ? "建筑指标速算"
                : result.DisplayTitle;
            return string.IsNullOrWhiteSpace(result.DisplayOptionName)
                ? title
                : result.DisplayOptionName + " — " + title;
        }

        /// <summary>
        /// Any mode other than "lower" or "upper", including null, gets the third label.
        /// </summary>
        private static string GetSelectionLabel(string mode)
        {
            switch (mode)
            {
                case "lower": return "取下限";
                case "upper": return "取上限";
                default: return "取中值";
            }
        }

        /// <summary>
        /// Turns an expression such as "{a}*(1+0.05)" into "=$D$5*(1+0.05)" when key a maps to
        /// $D$5. Numbers, operators, parentheses and whitespace are copied unchanged.
        /// </summary>
        private static string ToExcelFormula(
            string expression,
            IDictionary<string, string> inputAddresses)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                throw new InvalidOperationException("速算明细缺少可重算表达式。");
            }

            var formula = new StringBuilder("=");
            int consumed = 0;
            foreach (Match match in ExpressionToken.Matches(expression))
            {
                // Regex matches skip characters they cannot match. A gap between the end of the
                // last match and the start of this one means an unsupported character, such as ^
                // in "2^3", so the expression is rejected.
                if (match.Index != consumed)
                {
                    throw new InvalidOperationException("速算表达式含有不支持的字符，已停止生成计算书。");
                }
                consumed += match.Length;
                if (match.Groups[1].Success)
                {
                    string address;
                    if (!inputAddresses.TryGetValue(match.Groups[1].Value, out address))
                    {
                        throw new InvalidOperationException("速算表达式引用了未定义参数：" + match.Groups[1].Value);
                    }
                    formula.Append(address);
                }
                else
                {
                    formula.Append(match.Value);
                }
            }

            // This catches unsupported characters after the final match. For "{a}*2%", the matches
            // end before the % sign, so consumed is shorter than the expression.
            if (consumed != expression.Length)
            {
                throw new InvalidOperationException("速算表达式未通过完整性校验。");
            }
            return formula.ToString();
        }

        /// <summary>
        /// Rows shorter than six values leave nulls in the array, and nulls stay empty on the
        /// sheet. Formulas are written afterwards into the D/E/F slots that were left null.
        /// </summary>
        private static void WriteReport(Excel.Worksheet worksheet, ReportLayout report)
        {
            var data = new object[report.Rows.Count, COLUMN_COUNT];
            for (int row = 0; row < report.Rows.Count; row++)
            {
                for (int column = 0; column < report.Rows[row].Values.Length; column++)
                {
                    data[row, column] = report.Rows[row].Values[column];
                }
            }

            try
            {
                // A single Value2 assignment of the 2D array writes the whole block in one call.
                // The fallback below writes cell by cell if the host rejects the bulk write.
                WithRange(worksheet, "B" + FIRST_ROW + ":G" + report.LastRow, range =>
                    range.Value2 = data);
            }
            catch (COMException ex)
            {
                LogHelper.Info("建筑指标速算计算书批量写入失败，改用逐格写入：" + ex.Message);
                for (int row = 0; row < data.GetLength(0); row++)
                {
                    for (int column = 0; column < COLUMN_COUNT; column++)
                    {
                        var value = data[row, column];
                        if (value == null) continue;
                        // Column index 0 maps to B, so index 5 maps to G; row index 0 maps to
                        // FIRST_ROW.
                        string address = ((char)('B' + column)) + (FIRST_ROW + row).ToString(
                            System.Globalization.CultureInfo.InvariantCulture);
                        WithRange(worksheet, address, cell => cell.Value2 = value);
                    }
                }
            }

            // Formulas go through Range.Formula and not Value2, so the host treats them as
            // formulas and they recalculate when inputs change.
            foreach (var formula in report.Formulas)
            {
                WithRange(worksheet, formula.Address, cell => cell.Formula = formula.Formula);
            }
        }

        /// <summary>
        /// Applies a base style to the whole block first, then overrides it row by row. Later
        /// settings win, so the order of these calls decides the final look.
        /// </summary>
        private static void StyleReport(Excel.Worksheet worksheet, ReportLayout report)
        {
            WithRange(worksheet, "B" + FIRST_ROW + ":G" + report.LastRow, range =>
            {
                range.Font.Name = "微软雅黑";
                range.Font.Size = 10;
                range.Font.Color = ColorTranslator.ToOle(Color.FromArgb(39, 55, 70));
                range.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;
                range.HorizontalAlignment = Excel.XlHAlign.xlHAlignGeneral;
                range.WrapText = true;
                range.Interior.Color = ColorTranslator.ToOle(Color.White);
                range.RowHeight = 27;
            });
            WithRange(worksheet, "A:A", range => range.ColumnWidth = 3);
            WithRange(worksheet, "B:B", range => range.ColumnWidth = 26);
            WithRange(worksheet, "C:C", range => range.ColumnWidth = 8);
            WithRange(worksheet, "D:D", range => range.ColumnWidth = 16);
            WithRange(worksheet, "E:F", range => range.ColumnWidth = 13);
            WithRange(worksheet, "G:G", range => range.ColumnWidth = 42);

            for (int index = 0; index < report.Rows.Count; index++)
            {
                int row = FIRST_ROW + index;
                var spec = report.Rows[index];
                string fullRange = "B" + row + ":G" + row;
                switch (spec.Kind)
                {
                    case RowKind.Title:
                        Merge(worksheet, fullRange);
                        WithRange(worksheet, fullRange, range =>
                        {
                            range.Interior.Color = TitleColor;
                            range.Font.Color = ColorTranslator.ToOle(Color.White);
                            range.Font.Bold = true;
                            range.Font.Size = 18;
                            // The title height grows by 27 for each 34 characters. For example, a
                            // 40-character title gives ceil(40/34) = 2, and 16 + 27 × 2 = 70.
                            range.RowHeight = 16 + 27 * Math.Max(1, Math.Ceiling(Convert.ToString(spec.Values[0]).Length / 34.0));
                            range.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                        });
                        break;
                    case RowKind.InputHeader:
                    case RowKind.Input:
                        // Input and input header rows merge B:C for the label and D:F for the
                        // value, which matches the column D addresses used in the formulas.
                        Merge(worksheet, "B" + row + ":C" + row);
                        Merge(worksheet, "D" + row + ":F" + row);
                        StyleDataRow(worksheet, row, spec);
                        WithRange(worksheet, "G" + row, range =>
                            range.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter);
                        if (spec.Kind == RowKind.Input)
                        {
                            WithRange(worksheet, "D" + row + ":F" + row, range =>
                            {
                                range.Interior.Color = InputColor;
                                range.Font.Color = ColorTranslator.ToOle(Color.FromArgb(0, 102, 204));
                                range.Font.Bold = true;
                                // Three-section number format, positive;negative;zero, that shows
                                // up to eight decimals with no trailing zeros and a dash for zero.
                                range.NumberFormat = "#,##0.########;-#,##0.########;\"-\"";
                                range.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
                            });
                            // For input rows, only the label length sets the row height, at 20
                            // characters per line, limited to between 30 and 80.
                            WithRange(worksheet, "B" + row + ":G" + row, range =>
                                range.RowHeight = TextHeight(
                                    Convert.ToString(spec.Values[0]), 20, 30, 80));
                        }
                        break;
                    case RowKind.ResultHeader:
                    case RowKind.Result:
                        // Without ranges, E holds the formula text, so E:G are merged to give it
                        // room. With ranges, E and F are separate lower and upper cells.
                        if (!report.HasRanges) Merge(worksheet, "E" + row + ":G" + row);
                        StyleDataRow(worksheet, row, spec);
                        if (spec.Kind == RowKind.ResultHeader && report.HasRanges)
                        {
                            // This replaces the header height of 29 set by StyleDataRow, making
                            // room for the two-line value header.
                            WithRange(worksheet, "B" + row + ":G" + row, range => range.RowHeight = 38);
                        }
                        if (spec.Kind == RowKind.Result)
                        {
                            WithRange(worksheet, report.HasRanges
                                ? "D" + row + ":F" + row
                                : "D" + row, range =>
                            {
                                range.NumberFormat = NumberFormat(spec.Digits);
                                range.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
                            });
                            WithRange(worksheet, "D" + row, range =>
                            {
                                range.Interior.Color = ResultColor;
                                range.Font.Color = TitleColor;
                                range.Font.Bold = true;
                                range.Font.Size = 12;
                            });
                            // Slot 5 (column G) holds the formula text when ranges are shown; slot
                            // 3 (column E, merged to G) holds it otherwise. Fewer characters fit
                            // per line in the narrow G column.
                            int formulaIndex = report.HasRanges ? 5 : 3;
                            double formulaHeight = TextHeight(
                                Convert.ToString(spec.Values[formulaIndex]),
                                report.HasRanges ? 24 : 42,
                                34,
                                120);
                            double labelHeight = TextHeight(
                                Convert.ToString(spec.Values[0]), 15, 34, 120);
                            // The row takes the taller of the formula-text height and the label
                            // height, so neither is clipped.
                            WithRange(worksheet, "B" + row + ":G" + row,
                                range => range.RowHeight = Math.Max(formulaHeight, labelHeight));
                            if (report.HasRanges)
                            {
                                WithRange(worksheet, "E" + row + ":F" + row, range =>
                                    range.Font.Color = ColorTranslator.ToOle(Color.FromArgb(96, 112, 128)));
                            }
                        }
                        break;
                    case RowKind.Spacer:
                        WithRange(worksheet, "B" + row + ":G" + row, range => range.RowHeight = 11);
                        break;
                    case RowKind.Note:
                        Merge(worksheet, fullRange);
                        WithRange(worksheet, fullRange, range =>
                        {
                            range.Font.Size = 9;
                            range.Font.Color = ColorTranslator.ToOle(Color.FromArgb(96, 112, 128));
                            range.RowHeight = TextHeight(Convert.ToString(spec.Values[0]), 78, 27, 100);
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// Shared border and header styling for input and result rows. The header branch also sets
        /// a fixed height, which StyleReport may override later.
        /// </summary>
        private static void StyleDataRow(Excel.Worksheet worksheet, int row, RowSpec spec)
        {
            bool header = spec.Kind == RowKind.InputHeader || spec.Kind == RowKind.ResultHeader;
            WithRange(worksheet, "B" + row + ":G" + row, range =>
            {
                range.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                range.Borders.Weight = Excel.XlBorderWeight.xlThin;
                range.Borders.Color = BorderColor;
                if (header)
                {
                    range.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(222, 232, 241));
                    range.Font.Color = TitleColor;
                    range.Font.Bold = true;
                    range.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                    range.RowHeight = 29;
                }
            });
            if (spec.Kind == RowKind.ResultHeader || spec.Kind == RowKind.Result)
            {
                WithRange(worksheet, "C" + row, range =>
                    range.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter);
            }
        }

        /// <summary>
        /// Estimates row height from text length. Each newline-separated part counts as at least
        /// one line, and the total becomes lines × 15 + 12, limited to between minimum and maximum.
        /// Example: 45 characters at 20 per line gives 3 lines, so 57.
        /// </summary>
        private static double TextHeight(string text, int charactersPerLine, double minimum, double maximum)
        {
            int lines = 0;
            foreach (var part in (text ?? string.Empty).Split('\n'))
            {
                lines += Math.Max(1, (int)Math.Ceiling(part.Length / (double)charactersPerLine));
            }
            return Math.Max(minimum, Math.Min(maximum, lines * 15 + 12));
        }

        /// <summary>
        /// For example, digits 2 gives "#,##0.00;-#,##0.00;\"-\"", and digits 0 drops the decimal
        /// point. Zero is shown as a dash.
        /// </summary>
        private static string NumberFormat(int digits)
        {
            string positive = "#,##0" +
                (digits > 0 ? "." + new string('0', digits) : string.Empty);
            return positive + ";-" + positive + ";\"-\"";
        }

        private static void ConfigurePrintLayout(Excel.Worksheet worksheet, int lastRow)
        {
            try
            {
                var page = worksheet.PageSetup;
                page.PrintArea = "$B$2:$G$" + lastRow.ToString(System.Globalization.CultureInfo.InvariantCulture);
                page.Orientation = Excel.XlPageOrientation.xlLandscape;
                // Zoom has to be false for the FitToPages settings to apply. FitToPagesTall =
                // false fits the width to one page and lets the length run over as many pages as
                // needed.
                page.Zoom = false;
                page.FitToPagesWide = 1;
                page.FitToPagesTall = false;
                page.CenterHorizontally = true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("建筑指标速算计算书部分打印设置未应用，保留宿主默认值：" + ex.Message);
            }
        }

        /// <summary>
        /// Removes the characters Excel forbids in sheet names, trims spaces and leading or
        /// trailing apostrophes, and cuts the name to 25 characters. It then adds _1, _2 and so on
        /// until the name differs, ignoring case, from every worksheet and chart sheet name.
        /// </summary>
        private static string GetSafeSheetName(Excel.Workbook workbook, string title)
        {
            var value = string.IsNullOrWhiteSpace(title) ? "建筑指标速算" : title;
            foreach (var invalidChar in new[] { '\\', '/', '?', '*', '[', ']', ':' })
            {
                value = value.Replace(invalidChar.ToString(), string.Empty);
            }

            value = value.Trim().Trim('\'');
            if (value.Length == 0) value = "建筑指标速算";
            if (value.Length > 25) value = value.Substring(0, 25);

            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Excel.Sheets sheets = workbook.Sheets;
            int sheetCount = sheets.Count;
            for (int index = 1; index <= sheetCount; index++)
            {
                var sheet = sheets[index];
                var worksheet = sheet as Excel.Worksheet;
                var chart = sheet as Excel.Chart;
                if (worksheet != null) existing.Add(worksheet.Name);
                else if (chart != null) existing.Add(chart.Name);
            }

            string candidate = value;
            for (int suffix = 1; existing.Contains(candidate); suffix++)
            {
                var tag = "_" + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The base is cut so that base plus tag stays within Excel's 31-character limit. A
                // 25-character base with "_1" keeps all 25 characters, giving 27.
                candidate = value.Substring(0, Math.Min(value.Length, 31 - tag.Length)) + tag;
            }
            return candidate;
        }

        private static void Merge(Excel.Worksheet worksheet, string address)
        {
            WithRange(worksheet, address, range => range.Merge(false));
        }

        /// <summary>
        /// Gets the range, runs the action, then releases the Range COM wrapper even if the action
        /// throws. Errors during release are ignored so they cannot hide the action's own
        /// exception.
        /// </summary>
        private static void WithRange(Excel.Worksheet worksheet, string address, Action<Excel.Range> action)
        {
            Excel.Range range = null;
            try
            {
                range = worksheet.get_Range(address);
                action(range);
            }
            finally
            {
                if (range != null && Marshal.IsComObject(range))
                {
                    try { Marshal.ReleaseComObject(range); } catch { }
                }
            }
        }

        private sealed class RowSpec
        {
            public RowKind Kind { get; set; }
            public object[] Values { get; set; }
            /// <summary>
            /// Decimal places for result rows, used only when styling them.
            /// </summary>
            public int Digits { get; set; }
        }

        private sealed class FormulaCell
        {
            public string Address { get; set; }
            public string Formula { get; set; }
        }

        private sealed class ReportLayout
        {
            public List<RowSpec> Rows { get; } = new List<RowSpec>();
            public List<FormulaCell> Formulas { get; } = new List<FormulaCell>();
            public bool HasRanges { get; set; }
            /// <summary>
            /// The sheet row of the last spec added; with two rows, it is 2 + 2 - 1 = 3.
            /// </summary>
            public int LastRow { get { return FIRST_ROW + Rows.Count - 1; } }

            /// <summary>
            /// Adds a row and returns its sheet row number. Callers rely on this number for cell
            /// addresses before anything is written.
            /// </summary>
            public int Add(RowKind kind, params object[] values)
            {
                if (values.Length > COLUMN_COUNT)
                {
                    throw new ArgumentException("计算书列数超过六列。");
                }
                Rows.Add(new RowSpec { Kind = kind, Values = values });
                return LastRow;
            }
        }

        private enum RowKind
        {
            Title,
            InputHeader,
            Input,
            ResultHeader,
            Result,
            Note,
            Spacer
        }
    }

    /// <summary>Excel 建筑指标速算计算书导出结果。</summary>
    public sealed class BuildingQuantityExcelExportResult
    {
        /// <summary>生成 Excel 计算书是否成功。</summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>成功或失败提示。</summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>已生成的工作表名称。</summary>
        [JsonProperty("sheetName")]
        public string SheetName { get; set; }
    }
}
