/*
 * Builds and maintains calculation tables on Excel worksheets through COM interop, and colours
 * characters inside their cells. Creation runs a chain of validation overloads that check the
 * start cell, sheet protection, free space, reserved names and blank target columns. Only then
 * does it write the header, formats and borders, followed by the hidden worksheet names that mark
 * each column's role. Character highlighting is a two-step protocol: TryPrepareHighlight tokenises
 * a cell's text into comment and code runs and records the cell's identity, then
 * TryApplyHighlightPlan rechecks that identity before writing and verifying each colour.
 * AutoCalculation evaluates each line of an expression through the cell's own formula engine and
 * stores the summed value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Miravik.Common;
using Miravik.Model;
using Miravik.Mix.Common;
using Miravik.Mix.Component;
using DrawingColor = System.Drawing.Color;
using ColorTranslator = System.Drawing.ColorTranslator;
using COMException = System.Runtime.InteropServices.COMException;
using ExcelApp = Microsoft.Office.Interop.Excel.Application;
using ExcelWorkbook = Microsoft.Office.Interop.Excel.Workbook;
using ExcelBorders = Microsoft.Office.Interop.Excel.Borders;
using ExcelCellFormat = Microsoft.Office.Interop.Excel.Range;
using ExcelCharacters = Microsoft.Office.Interop.Excel.Characters;
using ExcelAreas = Microsoft.Office.Interop.Excel.Areas;
using ExcelColorIndex = Microsoft.Office.Interop.Excel.XlColorIndex;
using ExcelDynamicFilterCriteria = Microsoft.Office.Interop.Excel.XlDynamicFilterCriteria;
using ExcelFont = Microsoft.Office.Interop.Excel.Font;
using ExcelInterior = Microsoft.Office.Interop.Excel.Interior;
using ExcelLineStyle = Microsoft.Office.Interop.Excel.XlLineStyle;
using ExcelName = Microsoft.Office.Interop.Excel.Name;
using ExcelNames = Microsoft.Office.Interop.Excel.Names;
using ExcelOperator = Microsoft.Office.Interop.Excel.XlAutoFilterOperator;
using ExcelRange = Microsoft.Office.Interop.Excel.Range;
using ExcelReferenceStyle = Microsoft.Office.Interop.Excel.XlReferenceStyle;
using ExcelSheet = Microsoft.Office.Interop.Excel.Worksheet;
using ExcelTextAlign = Microsoft.Office.Interop.Excel.XlHAlign;
using ExcelWindow = Microsoft.Office.Interop.Excel.Window;
using ExcelWindowState = Microsoft.Office.Interop.Excel.XlWindowState;
using ExcelXlWindowState = Microsoft.Office.Interop.Excel.XlWindowState;
using XlBorderWeight = Microsoft.Office.Interop.Excel.XlBorderWeight;
using XlRgbColor = Microsoft.Office.Interop.Excel.XlRgbColor;
using Marshal = System.Runtime.InteropServices.Marshal;

namespace Miravik.Excel
{
    /// <summary>
    /// Stateless helper class: every member is static, and the COM objects it creates are released
    /// in finally blocks through ReleaseExcelComObject.
    /// </summary>
    public class CalculationSheetPart
    {
        // 判断单元格是否包含错误值
        public static bool IsError(string cellText)
        {
            // Null and empty text are never errors, so blank cells pass straight through.
            if (string.IsNullOrEmpty(cellText)) return false;
            // The list is rebuilt on every call, and only an exact match counts, so "#N/A extra"
            // is not an error.
            List<string> excelErrors = new List<string>
            {
                "#DIV/0!",  // 除零错误
                "#N/A",     // 无效值
                "#NAME?",   // 公式名称错误
                "#NULL!",   // 空值错误
                "#NUM!",    // 数值错误
                "#REF!",    // 引用错误
                "#VALUE!",  // 值错误
                "#CALC!",   // 计算错误（Excel 2019+）
                "#SPILL!",  // 动态数组溢出错误（Office 365/Excel 2021+）
                "#UNKNOWN!" ,// 未知错误（Excel 2021+）
                "#GETTING_DATA!" // 获取数据错误（Excel 2021+）
            };
            // The comparison ignores case, so "#n/a" matches "#N/A".
            return excelErrors.Any(errorCode => cellText.Equals(errorCode, StringComparison.OrdinalIgnoreCase));
        }
        //解析数据
        public static string ExtractFormula(string textExpression)
        {
            // Delegates to the formula engine, so the normalisation rules live there rather than
            // here.
            return CalculationFormulaEngine.NormalizeExpression(textExpression);
        }
        /// <summary>
        /// 将数字转换为EXCEL列名
        /// </summary>
        /// <param name="columnIndex"></param>
        /// <returns></returns>
        public static string ExcelColumnNameFromIndex(int columnIndex)
        {
            // Bijective base-26 conversion with no zero digit, so 26 maps to "Z" and 27 to "AA".
            // Zero or a negative index skips the loop and returns an empty string.
            int dividend = columnIndex;
            string columnName = String.Empty;

            // Each pass peels off the last letter and prepends it to the result.
            while (dividend > 0)
            {
                // Subtracting 1 first maps remainders onto 0..25 for A..Z. For 28, (28-1)%26 = 1
                // gives 'B'.
                int modulo = (dividend - 1) % 26;
                // Code 65 is 'A', so the modulo is added to it to get the letter.
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                // Continuing the example of 28: (28-1)/26 = 1, the next pass gives 'A', and the
                // result is "AB".
                dividend = (dividend - modulo) / 26;
            }
            return columnName;
        }

        /// <summary>
        /// 把色值转换为excel颜色
        /// </summary>
        /// <param name="colorString"></param>
        /// <returns></returns>
        public static int ConvertToExcelColor(string colorString)
        {
            // The parsing rules belong to ColorFunction.TryParseRgb. This method only repacks the
            // parsed channels.
            if (ColorFunction.TryParseRgb(colorString, out DrawingColor colorValue))
            {
                // Excel expects colours packed as B*65536 + G*256 + R. Pure red (255,0,0) becomes
                // 255, and pure blue (0,0,255) becomes 16711680.
                return colorValue.B * 256 * 256 + colorValue.G * 256 + colorValue.R;
            }
            // When parsing fails, 0 is returned, which Excel reads as black.
            return 0;
        }



        /// <summary>
        /// The known codes and the colours used for one highlighting pass.
        /// </summary>
        public sealed class HighlightContext
        {
            /// <summary>
            /// Case-insensitive set of codes that passed validation. BuildHighlightRuns looks up
            /// each bare identifier here.
            /// </summary>
            internal readonly HashSet<string> Codes;
            /// <summary>
            /// OLE colour value for bracketed comment runs.
            /// </summary>
            public int CommentColor { get; private set; }
            public int CodeColor { get; private set; }

            internal HighlightContext(HashSet<string> codes, int commentColor, int codeColor)
            {
                // The set is stored by reference. CreateHighlightContext builds a fresh one for
                // each pass.
                Codes = codes;
                CommentColor = commentColor;
                CodeColor = codeColor;
            }
        }

        /// <summary>
        /// Represents a contiguous character run with one colour.
        /// Start/Length use one-based character positions, matching Range.Characters.
        /// </summary>
        public sealed class HighlightRun
        {
            /// <summary>
            /// One-based character position, ready to pass straight to Range.Characters.
            /// </summary>
            public int Start { get; private set; }
            public int Length { get; private set; }
            public int Color { get; private set; }
            public bool IsComment { get; private set; }

            internal HighlightRun(int start, int length, int color, bool isComment)
            {
                Start = start;
                Length = length;
                Color = color;
                IsComment = isComment;
            }
        }

        /// <summary>
        /// A colouring plan for one cell, prepared before any character
        /// colour is written.
        /// </summary>
        public sealed class CellHighlightPlan
        {
            /// <summary>
            /// The cell text captured at preparation time. TryApplyHighlightPlan compares the live
            /// text against it before writing.
            /// </summary>
            public string Text { get; private set; }
            public IReadOnlyList<HighlightRun> Runs { get; private set; }
            /// <summary>
            /// A plan with no runs is applied as an immediate success without touching the cell.
            /// </summary>
            public bool NeedsHighlighting { get { return Runs.Count > 0; } }

            /// <summary>
            /// Row, Column, SheetName and WorkbookName are set by TryPrepareHighlight after
            /// construction. TryApplyHighlightPlan compares them with the target cell to detect a
            /// moved or different cell.
            /// </summary>
            internal int Row;
            internal int Column;
            internal string SheetName;
            internal string WorkbookName;

            internal CellHighlightPlan(string text, List<HighlightRun> runs)
            {
                Text = text;
                // The caller's list is wrapped rather than exposed, so Runs cannot be modified
                // through the plan.
                Runs = runs.AsReadOnly();
            }
        }

        /// <summary>
        /// Builds the set of valid codes and the colours for one highlighting
        /// pass.  The configuration is loaded when none is supplied.
        /// </summary>
        public static HighlightContext CreateHighlightContext(
            IEnumerable<string> knownCodes,
            CalculationSheetConfiguration configuration = null)
        {
            // A null configuration makes this method load the stored configuration itself.
            CalculationSheetConfiguration options = configuration
                ?? CalculationSheetTemplateService.LoadConfiguration();
            // Codes are matched regardless of case, so "ab" in the text finds the known code "AB".
            HashSet<string> codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null sequence of known codes produces an empty set, so only comments will ever be
            // highlighted.
            foreach (string code in knownCodes ?? Enumerable.Empty<string>())
            {
                // Null entries become empty strings and surrounding whitespace is removed before
                // validation.
                string trimmedCode = (code ?? "").Trim();
                // An entry is kept only when it is non-empty and ValidateCode returns null for it.
                // Any other result drops the entry silently.
                if (trimmedCode.Length > 0 &&
                    CalculationFormulaEngine.ValidateCode(trimmedCode) == null)
                {
                    codes.Add(trimmedCode);
                }
            }

            // The comment and code colours are configured as HTML colour strings, and
            // ColorTranslator turns them into OLE integers for Excel.
            return new HighlightContext(
                codes,
                ColorTranslator.ToOle(ColorTranslator.FromHtml(options.CommentColor)),
                ColorTranslator.ToOle(ColorTranslator.FromHtml(options.CodeColor)));
        }

        /// <summary>
        /// Single-pass scanner that produces one-based runs: a comment run for each bracketed
        /// section and a code run for each bare identifier found in context.Codes. Example with
        /// known code "L" and the text "2xL+[note]": '2' lets the following x act as
        /// multiplication, x is stepped over, and "L" yields Start 3, Length 1. "[note]" yields a
        /// comment run with Start 5, Length 6.
        /// </summary>
        public static IReadOnlyList<HighlightRun> BuildHighlightRuns(
            string text, HighlightContext context)
        {
            // A null context is rejected up front. Null text is treated as empty and returns no
            // runs.
            if (context == null) throw new ArgumentNullException("context");
            text = text ?? "";
            // Runs are added in text order, so a later run never starts before an earlier one.
            List<HighlightRun> result = new List<HighlightRun>();
            // True when the last significant token was a value (a digit, a closing bracket, an
            // identifier or a quoted string). Only then can a following x be read as a
            // multiplication sign.
            bool previousAllowsSheetName = false;
            // Index of the identifier that starts right after a consumed x. Such an identifier is
            // exempt from the rule that suppresses identifiers glued to a preceding letter or
            // digit.
            int sheetNameConsumedUntil = -1;
            int index = 0;

            // The index only moves forward, and every branch advances it at least one character,
            // so the loop always ends.
            while (index < text.Length)
            {
                char character = text[index];
                // Text in single or double quotes is skipped as a whole and never coloured.
                if (character == '\'' || character == '"')
                {
                    char quote = character;
                    // Moves past the opening quote before searching for the closing one.
                    ++index;
                    // If no closing quote is found, everything up to the end of the text is
                    // treated as quoted.
                    while (index < text.Length)
                    {
                        char section = text[index];
                        ++index;
                        // A doubled quote character is an escaped quote and does not close the
                        // section, so 'it''s' is skipped as one unit.
                        if (section == quote)
                        {
                            if (index >= text.Length || text[index] != quote) break;
                            ++index;
                        }
                    }
                    // A quoted section counts as a value, so an x straight after it may be read as
                    // multiplication.
                    previousAllowsSheetName = true;
                    continue;
                }

                // Bracketed text is a comment. Nested brackets are counted so that "[a[b]c]" forms
                // a single run.
                if (character == '[')
                {
                    int start = index;
                    ++index;
                    // The depth starts at 1 for the opening bracket already consumed.
                    int nestedLevel = 1;
                    // An unclosed bracket extends the comment to the end of the text.
                    while (index < text.Length && nestedLevel > 0)
                    {
                        char section = text[index];
                        ++index;
                        if (section == '[') ++nestedLevel;
                        else if (section == ']') --nestedLevel;
                    }
                    // The run covers both brackets. Converting to one-based gives start + 1, and
                    // the length is the number of characters consumed.
                    result.Add(new HighlightRun(
                        start + 1, index - start, context.CommentColor, true));
                    continue;
                }

                // An x/X following a value is treated as a multiplication sign,
                // so the identifier right after it may still be a code.
                if ((character == 'x' || character == 'X') && previousAllowsSheetName)
                {
                    // Looks past any spaces for the token after the x, so "2 x L" also qualifies.
                    int numberStart = index + 1;
                    while (numberStart < text.Length &&
                        char.IsWhiteSpace(text[numberStart])) ++numberStart;
                    // Uses '\0' when x is the first character, so there is no previous character
                    // to read.
                    char previous = index > 0 ? text[index - 1] : '\0';
                    // The x must not be the tail of a longer word. It may follow a digit ("3x") or
                    // a non-identifier character, but not a letter, as in "Max".
                    bool boundedPrefix = index == 0 ||
                        !IsHighlightIdentifierPart(previous) ||
                        char.IsDigit(previous);
                    // If nothing follows the x, the character falls through to the identifier
                    // branch and is scanned as an ordinary name.
                    if (boundedPrefix && numberStart < text.Length)
                    {
                        char numberStartCharacter = text[numberStart];
                        // The x counts as multiplication only when something multiplicable follows
                        // it: a digit, a letter, an underscore, an opening bracket (ASCII or
                        // full-width), a brace, a dot or a '$'.
                        if (char.IsDigit(numberStartCharacter) ||
                            char.IsLetter(numberStartCharacter) ||
                            numberStartCharacter == '_' ||
                            "(（{.$".IndexOf(numberStartCharacter) >= 0)
                        {
                            // Records where the next identifier begins so that suppressedBareX
                            // will not reject it.
                            sheetNameConsumedUntil = numberStart;
                            // Resetting this flag stops a second x directly after the first from
                            // also being read as multiplication.
                            previousAllowsSheetName = false;
                            ++index;
                            continue;
                        }
                    }
                }

                // Identifiers start with a letter or underscore and continue with letters, digits
                // or underscores.
                if (char.IsLetter(character) || character == '_')
                {
                    int start = index;
                    ++index;
                    while (index < text.Length &&
                        IsHighlightIdentifierPart(text[index])) ++index;

                    // Whitespace on both sides of the name is skipped so its neighbours can be
                    // checked.
                    string name = text.Substring(start, index - start);
                    // Walks backwards over whitespace to find the previous significant character,
                    // or -1 if there is none.
                    int previousIndex = start - 1;
                    int nextIndex = index;
                    while (previousIndex >= 0 &&
                        char.IsWhiteSpace(text[previousIndex])) --previousIndex;
                    // NextHighlightToken also skips bracketed comments, so "SUM [note] (" is still
                    // seen as a function call.
                    nextIndex = NextHighlightToken(text, nextIndex);

                    // A name followed by an opening bracket (ASCII or full-width) or a brace is a
                    // function, never a code.
                    bool isFunction = nextIndex < text.Length &&
                        (text[nextIndex] == '(' || text[nextIndex] == '（' ||
                         text[nextIndex] == '{');
                    // A name next to a '$', '!', ':' or '.' (or preceded by a quote) is part of a
                    // reference such as "Sheet1!A1" and is not highlighted.
                    bool isQualified = (previousIndex >= 0 &&
                        "$!:.'".IndexOf(text[previousIndex]) >= 0) ||
                        (nextIndex < text.Length &&
                        "$!:.".IndexOf(text[nextIndex]) >= 0);
                    // An identifier glued to a preceding letter or digit, such as the L in "2L",
                    // is not highlighted unless it follows a consumed x.
                    bool suppressedBareX = start != sheetNameConsumedUntil && start > 0 &&
                        IsHighlightIdentifierPart(text[start - 1]);

                    // A code run is added only when all three exclusions fail and the exact name
                    // is a known code.
                    if (!isFunction && !isQualified && !suppressedBareX &&
                        context.Codes.Contains(name))
                    {
                        result.Add(new HighlightRun(
                            start + 1, index - start, context.CodeColor, false));
                    }
                    // Every identifier, highlighted or not, counts as a value for a following x.
                    previousAllowsSheetName = true;
                    continue;
                }

                // Whitespace leaves the flag as it was, so "2 x L" still treats x as
                // multiplication.
                if (!char.IsWhiteSpace(character))
                {
                    // After any other symbol, only a digit or a closing bracket or brace allows a
                    // following x. Operators such as '+' clear the flag.
                    previousAllowsSheetName = char.IsDigit(character) ||
                        ")）}".IndexOf(character) >= 0;
                }
                // Operators, digits and whitespace produce no run and just advance by one.
                ++index;
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Letter, digit or underscore, using Unicode classification, so CJK letters count as
        /// identifier characters.
        /// </summary>
        private static bool IsHighlightIdentifierPart(char value)
        {
            return char.IsLetterOrDigit(value) || value == '_';
        }

        // Skips whitespace and bracketed comments to find the next token.
        private static int NextHighlightToken(string text, int index)
        {
            // Returns text.Length when only whitespace and comments remain. An unclosed bracket
            // also runs to the end.
            while (index < text.Length)
            {
                // Whitespace is skipped before each check for another comment.
                if (char.IsWhiteSpace(text[index])) { ++index; continue; }
                // Stops at the first character that is neither whitespace nor the start of a
                // comment.
                if (text[index] != '[') break;
                // Consumes the comment with nesting, in the same way as the comment branch of
                // BuildHighlightRuns.
                int level = 1;
                ++index;
                while (index < text.Length && level > 0)
                {
                    char value = text[index++];
                    if (value == '[') ++level;
                    else if (value == ']') --level;
                }
            }
            return index;
        }

        /// <summary>
        /// First half of the highlight protocol. It computes the desired runs and keeps only those
        /// whose colour is not yet present. Any exception, including the explicit rejections below,
        /// is turned into a logged reason and a false result instead of propagating.
        /// </summary>
        public static bool TryPrepareHighlight(
            ExcelCellFormat cell, HighlightContext context, out CellHighlightPlan plan, out string reason)
        {
            plan = null;
            reason = null;
            try
            {
                // Multi-cell or multi-area ranges are rejected, because character positions apply
                // to exactly one cell's text.
                if (!IsSingleCellRange(cell))
                {
                    throw new InvalidOperationException("字符高亮只支持单个单元格。");
                }

                // Non-string values such as numbers or dates are treated as empty text and produce
                // no runs.
                string text = cell.Value2 as string ?? "";
                List<HighlightRun> additions = new List<HighlightRun>();
                // The check for a native formula comes after tokenising, so a formula cell with
                // nothing to colour still succeeds.
                IReadOnlyList<HighlightRun> desiredRuns = BuildHighlightRuns(text, context);
                // A cell holding an Excel formula displays its result, not the tokenised text, so
                // character positions would not match.
                if (desiredRuns.Count > 0 && Convert.ToBoolean(cell.HasFormula))
                {
                    throw new InvalidOperationException(
                        "Excel 原生公式的显示结果不支持按字符高亮，请将计算式保存在计算公式文本列。");
                }
                // Runs already coloured correctly are left out, so reapplying to the same cell
                // leads to a plan with no runs.
                foreach (HighlightRun run in desiredRuns)
                {
                    if (!HasHighlightColor(cell, run)) additions.Add(run);
                }

                // The plan stores the text and the cell's position, sheet and workbook.
                // TryApplyHighlightPlan refuses to write if any of them has changed.
                plan = new CellHighlightPlan(text, additions);
                plan.Row = cell.Row;
                plan.Column = cell.Column;
                plan.SheetName = cell.Worksheet.Name;
                plan.WorkbookName = ((ExcelWorkbook)cell.Worksheet.Parent).FullName;
                return true;
            }
            catch (Exception ex)
            {
                // The stage label identifies this as the read step in the logged message.
                reason = ReportHighlightFailure(cell, "读取字符颜色", ex);
                return false;
            }
        }

        /// <summary>
        /// 按高亮计划写入字符字体颜色，写入后复核 Excel 的实际字体结果。
        /// 目标单元格或内容已变化时停止并报告失败。
        /// </summary>
        public static bool TryApplyHighlightPlan(
            ExcelCellFormat cell, CellHighlightPlan plan,
            out bool changed, out string reason)
        {
            // Outputs are reset first so every return path leaves them defined.
            changed = false;
            reason = null;

            try
            {
                // A null plan is caught below and reported as a failure instead of propagating.
                if (plan == null) throw new ArgumentNullException("plan");
                // An empty plan succeeds without reading the cell at all.
                if (!plan.NeedsHighlighting) return true;
                // The cell must be the same single cell, on the same sheet and workbook, with
                // identical text. Otherwise the stored character positions could colour the wrong
                // characters.
                if (!IsSingleCellRange(cell) || cell.Row != plan.Row ||
                    cell.Column != plan.Column ||
                    cell.Worksheet.Name != plan.SheetName ||
                    ((ExcelWorkbook)cell.Worksheet.Parent).FullName != plan.WorkbookName ||
                    (cell.Value2 as string ?? "") != plan.Text)
                {
                    throw new InvalidOperationException(
                        "目标单元格或内容已变化，已停止应用旧的高亮计划。");
                }
                // Runs are applied in text order. The first failure stops the loop, leaving the
                // earlier runs already coloured.
                foreach (HighlightRun run in plan.Runs)
                {
                    // Rechecked on each run, so runs coloured since preparation are skipped and
                    // not written again.
                    if (HasHighlightColor(cell, run)) continue;
                    // Characters takes a one-based start and a length, which is the form
                    // HighlightRun stores.
                    ExcelCharacters additionRange = cell.Characters[run.Start, run.Length];
                    if (additionRange == null)
                    {
                        throw new InvalidOperationException("宿主未返回有效的 Characters 对象。");
                    }
                    ExcelFont additionFont = additionRange.Font;
                    if (additionFont == null)
                    {
                        throw new InvalidOperationException("宿主未返回有效的字符字体。");
                    }
                    // Set before the write, so a failure during or after it still tells the caller
                    // that the cell may have changed.
                    changed = true;
                    // Only the font colour is changed. Other formatting of the characters is left
                    // as it is.
                    additionFont.Color = run.Color;
                    // The colour is read back after writing. If it differs, the run counts as
                    // failed.
                    if (!HasHighlightColor(cell, run))
                    {
                        throw new InvalidOperationException(
                            "宿主未保留指定字符颜色（起点 " + run.Start +
                            "，长度 " + run.Length + "）。");
                    }
                }
                // True means every run now carries its colour. The changed flag reports whether
                // anything was written.
                return true;
            }
            catch (Exception ex)
            {
                reason = ReportHighlightFailure(cell, "应用字符颜色", ex);
                return false;
            }
        }

        /// <summary>
        /// Throws when the font cannot be read, which the calling Try methods turn into a failure
        /// reason.
        /// </summary>
        private static bool HasHighlightColor(ExcelCellFormat cell, HighlightRun run)
        {
            // 目标颜色为 0（黑色）且区段多于一个字符时，逐个字符复核颜色。
            ExcelCharacters range = cell.Characters[run.Start, run.Length];
            if (range == null || range.Font == null)
            {
                throw new InvalidOperationException("宿主无法读取字符字体。");
            }
            // For a multi-character range with mixed colours, the value does not match a single
            // colour. Null and DBNull are treated as "not coloured".
            object value = range.Font.Color;
            // The comparison uses Int64 with the invariant culture, so any numeric COM type
            // returned for the colour compares correctly.
            if (value == null || value == DBNull.Value ||
                Convert.ToInt64(value, CultureInfo.InvariantCulture) != run.Color)
            {
                return false;
            }
            // This loop is reached only after the range-level value already equals 0.
            if (run.Color == 0 && run.Length > 1)
            {
                for (int offset = 0; offset < run.Length; ++offset)
                {
                    object characterValue = cell.Characters[
                        run.Start + offset, 1]?.Font?.Color;
                    if (characterValue == null || characterValue == DBNull.Value ||
                        Convert.ToInt64(characterValue, CultureInfo.InvariantCulture) != 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a message of the form stage, failure, sheet!address, exception text and HRESULT,
        /// then writes it to the log as a warning.
        /// </summary>
        private static string ReportHighlightFailure(
            ExcelCellFormat cell, string stage, Exception exception)
        {
            // Default location used when the cell is null or its address cannot be read.
            string location = "未知单元格";
            try
            {
                if (cell != null)
                {
                    location = cell.Worksheet.Name +
                        "!" + BuildCellAddress(cell.Row, cell.Column);
                }
            }
            catch { }
            // The HRESULT is shown as eight hexadecimal digits, such as 0x80020009, after the
            // exception message.
            string reason = stage + "失败：" + location +
                "，" + exception.Message + "（0x" +
                exception.HResult.ToString("X8") + "）";
            // Logged as well as returned, so the failure is recorded even if the caller ignores
            // the reason.
            LogHelper.Warning("计算表格高亮：" + reason);
            return reason;
        }

        /// <summary>
        /// Highlights comments and known codes in one cell; throws when
        /// highlighting fails.
        /// </summary>
        public static void HighlightCommentsAndCodes(
            ExcelCellFormat cell, Dictionary<string, double> codeNameResults)
        {
            // The dictionary keys become the known codes, and a null dictionary means only
            // comments are coloured. The configuration is loaded on every call.
            HighlightContext context = CreateHighlightContext(
                codeNameResults == null ? null : codeNameResults.Keys);
            CellHighlightPlan plan;
            string reason;
            bool changed;
            // Preparation runs first. Application is skipped when preparation fails, and the
            // reason from whichever step failed is thrown.
            if (!TryPrepareHighlight(cell, context, out plan, out reason) ||
                !TryApplyHighlightPlan(cell, plan, out changed, out reason))
            {
                throw new InvalidOperationException(reason);
            }
        }
        /// <summary>
        /// Adds one hidden worksheet-level name whose value is a constant text formula, with a
        /// comment attached.
        /// </summary>
        public static void AddFingerprint(ref ExcelSheet worksheet)
        {
            string slogan = "=\"易造价在手，下班就能走\"";
            ExcelName fingerprint = null;
            try
            {
                // A formula of the form ="..." makes the name evaluate to that text.
                fingerprint = worksheet.Names.Add("MiravikSlogan", slogan);
                // Hidden names do not appear in Excel's Name Manager list.
                fingerprint.Visible = false;
                fingerprint.Comment = "不要删除此名称，否则计算失效";
            }
            finally
            {
                ReleaseExcelComObject(fingerprint);
            }
        }
        /// <summary>
        /// 设置起始列
        /// </summary>
        /// <param name="worksheet"></param>
        /// <param name="columnsNumber"></param>
        /// <param name="rowNumber"></param>
        public static void DefineStyleColumns(ref ExcelSheet worksheet, string columnsNumber, int rowNumber)
        {
            // Accepts a single column number, optionally followed by commas, such as "3,".
            // Non-numeric values, zero, negative values or a null string throw an
            // ArgumentException.
            int firstColumn;
            if (!int.TryParse((columnsNumber ?? "").TrimEnd(','), out firstColumn) || firstColumn < 1)
            {
                throw new ArgumentException("计算表起始列配置无效");
            }
            // Passing null lets the template service choose the selected template without an
            // explicit configuration.
            CalculationSheetTemplate template =
                CalculationSheetTemplateService.GetSelectedTemplate(null);
            // Uses the same writer as table creation, so refreshing the names gives the same
            // definitions.
            DefineTemplateColumns(worksheet, template, firstColumn, rowNumber);
        }

        /// <summary>
        /// Initializes reserved names for the columns produced by the supplied
        /// validated template. Creation, repair and configuration refresh use
        /// this one writer without changing column widths or contents.
        /// </summary>
        private static void DefineTemplateColumns(
            ExcelSheet worksheet, CalculationSheetTemplate template,
            int firstColumn, int titleRow)
        {
            // Validation runs before any name is added, so an invalid template leaves the sheet
            // untouched.
            CalculationSheetTemplateService.ValidateTemplate(template);
            // The sheet name is quoted so that the formulas in the names still parse when it
            // contains spaces or quotes.
            string sheetReference = GetSheetReferenceName(worksheet.Name);
            var names = worksheet.Names;
            // ROW of column A at the title row always evaluates to the title row number, and the
            // name moves with the row if rows are inserted above it.
            AddTemplateName(names, "RowNumberTitle",
                "=ROW(" + sheetReference + "!A$" + titleRow.ToString() + ")",
                "标题行的行号");

            // These stay 0 when the template has no column with that role, and the 0 is passed on
            // to DefineColumnRanges.
            int calculationColumn = 0;
            int resultColumn = 0;
            int codeColumn = 0;
            // Each template column uses one sheet column, even when its role is skipped below, so
            // column positions stay aligned with the template order.
            for (int offset = 0; offset < template.Columns.Count; ++offset)
            {
                // With firstColumn 2 and roles code, formula and result, the columns are 2, 3 and
                // 4, written as $B, $C and $D.
                int column = firstColumn + offset;
                string reservedName;
                // Roles are matched exactly and case-sensitively. Only "formula", "result" and
                // "code" get names.
                switch (template.Columns[offset].Role)
                {
                    case "formula":
                        reservedName = "ColumnCalculationFormula";
                        calculationColumn = column;
                        break;
                    case "result":
                        reservedName = "ColumnResult";
                        resultColumn = column;
                        break;
                    case "code":
                        reservedName = "ColumnCodeName";
                        codeColumn = column;
                        break;
                    // Columns with any other role get no reserved name but still occupy their
                    // column.
                    default:
                        continue;
                }
                // COLUMN of a row-1 cell in that column returns the column number, for example
                // =COLUMN('Sheet'!$C1) gives 3.
                AddTemplateName(names, reservedName,
                    "=COLUMN(" + sheetReference + "!$" +
                    IntToString(column) + "1)",
                    "计算表格列用途");
            }
            // 读取工作表总行数以确定数据行范围。
            long totalRows = ExcelRangeMetrics.GetRowCount(worksheet.Rows);
            // There must be at least one row below the title, and the count must fit in an int for
            // the cast below.
            if (totalRows <= titleRow || totalRows > int.MaxValue)
            {
                throw new InvalidOperationException("无法确定计算表格的数据行范围。");
            }
            // The column ranges span from the title row to the last worksheet row.
            new CalculationColumnNameManager(worksheet).DefineColumnRanges(
                codeColumn, calculationColumn, resultColumn, titleRow, (int)totalRows);
        }

        /// <summary>
        /// Adds one hidden, commented name and releases its COM wrapper, even if setting the
        /// properties throws.
        /// </summary>
        private static void AddTemplateName(
            ExcelNames names, string name, string refersTo, string comment)
        {
            ExcelName target = null;
            try
            {
                // A failure in Names.Add propagates to the caller. The finally block then has
                // nothing to release.
                target = names.Add(name, refersTo);
                target.Visible = false;
                target.Comment = comment;
            }
            finally
            {
                ReleaseExcelComObject(target);
            }
        }
        /// <summary>
        /// 把数字转换为 26 进制excel列名
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public static string IntToString(int number)
        {
            // Same bijective base-26 algorithm as ExcelColumnNameFromIndex: 1 gives "A", 26 gives
            // "Z", 52 gives "AZ", and values of zero or below give an empty string.
            int dividend = number;
            string columnName = string.Empty;

            // Letters are prepended, so the most significant letter ends up first.
            while (dividend > 0)
            {
                int modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (dividend - modulo) / 26;
            }
            return columnName;
        }

        /// <summary>
        /// 工作表名称统一加单引号并转义其中的单引号，以支持空格或中文名称。
        /// </summary>
        private static string GetSheetReferenceName(string sheetName)
        {
            // Null or empty names are returned unchanged without quotes.
            if (string.IsNullOrEmpty(sheetName))
            {
                return sheetName;
            }

            // Inner single quotes are doubled, so Q1's becomes 'Q1''s'.
            return "'" + sheetName.Replace("'", "''") + "'";
        }

        /// <summary>
        /// 仅当区域为单个单元格且只有一个 Areas 时返回 true。
        /// </summary>
        private static bool IsSingleCellRange(ExcelCellFormat range)
        {
            // A missing range is treated as unsupported.
            if (range == null || GetRangeCount(range, "单元格") != 1L) return false;

            // A single cell also has exactly one area. The areas check is redundant once the count
            // is 1, but it is kept as part of the rule.
            ExcelAreas areas = null;
            // Read only after the count check passes.
            areas = range.Areas;
            // A null Areas object makes the range unsupported.
            return areas != null && areas.Count == 1L;
        }

        /// <summary>
        /// Returns the worksheet range spanning the given corner cells.
        /// </summary>
        private static ExcelRange CreateWorksheetRange(
            ExcelSheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            // Builds an A1-style address: rows 2 to 22 and columns 3 to 6 give "C2:F22".
            string address = BuildCellAddress(startRow, startColumn) + ":" +
                BuildCellAddress(endRow, endColumn);
            // Range[] resolves the address relative to this worksheet, so no sheet prefix is
            // needed.
            return worksheet.Range[address];
        }

        /// <summary>
        /// Column letters followed by the row number, formatted with the invariant culture so no
        /// locale digit grouping appears.
        /// </summary>
        private static string BuildCellAddress(int row, int column)
        {
            // For row 5 and column 28 the result is "AB5".
            return BuildColumnAddress(column) +
                row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Equivalent to IntToString but decrements before dividing. Zero or a negative column
        /// gives an empty string.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            // The address is built from right to left.
            string address = string.Empty;
            // The loop stops once every digit has been consumed.
            while (column > 0)
            {
                // Decrementing shifts to a zero-based digit, so column 27 becomes 26: the first
                // letter is 'A', then 26/26 = 1 leads to another 'A', giving "AA".
                column -= 1;
                // The remainder 0..25 maps onto 'A'..'Z'.
                address = ((char)('A' + column % 26)) + address;
                column /= 26;
            }
            return address;
        }

        /// <summary>
        /// 获取区域中指定位置的单元格；区域为空时返回 null。
        /// </summary>
        private static ExcelCellFormat GetRangeCell(ExcelCellFormat range, int row, int column)
        {
            // Cells of a range are indexed relative to the range, starting at 1, so (1,1) is its
            // top-left cell.
            ExcelRange typedRange = range?.Cells;
            // A null range makes the whole chain return null rather than throw.
            object cell = typedRange?[row, column];
            return cell as ExcelRange;
        }

        /// <summary>
        /// Returns the number of cells in the range, or 0 when it cannot be read.
        /// </summary>
        private static long GetRangeCount(ExcelCellFormat range, string rangeName)
        {
            // A null range counts as zero cells, which IsSingleCellRange reads as "not a single
            // cell".
            if (range == null) return 0L;
            try
            {
                // The counting itself is done by ExcelRangeMetrics.
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                // Read failures are logged at information level and return 0, so callers see an
                // unsupported range instead of an exception.
                LogHelper.Info("CalculationSheetPart.GetRangeCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return 0L;
            }
        }

        /// <summary>
        /// Column index relative to the range, so 1 is the range's first column and not worksheet
        /// column A.
        /// </summary>
        private static ExcelRange GetRangeColumn(ExcelCellFormat range, int column)
        {
            // A null range gives null instead of throwing.
            ExcelRange typedRange = range?.Columns;
            // Type.Missing leaves out the second index of the Columns collection.
            object columnRange = typedRange?[column, Type.Missing];
            return columnRange as ExcelRange;
        }

        /// <summary>
        /// Column index relative to the worksheet, so 1 is column A.
        /// </summary>
        private static ExcelRange GetWorksheetColumn(ExcelSheet worksheet, int column)
        {
            // A null worksheet gives null instead of throwing.
            ExcelRange typedRange = worksheet?.Columns;
            object columnRange = typedRange?[column, Type.Missing];
            return columnRange as ExcelRange;
        }

        /// <summary>
        /// 先通过 ExcelStaHandler、再通过 ExcelHandler 获取 Excel Application，
        /// 均失败时返回 null。
        /// </summary>
        private static ExcelApp GetExcelApplication(ExcelRange fallbackRange = null)
        {
            // Each source is tried in its own try block, so a failure in the first still allows
            // the second attempt.
            try
            {
                // The STA handler is preferred, and only a non-null application from it is
                // returned.
                ExcelApp app = ExcelStaHandler.Instance?.GetApplication();
                if (app != null) return app;
            }
            catch (Exception ex)
            {
                LogHelper.Info("计算表通过 ExcelStaHandler 获取宿主失败: " + ex.Message);
            }

            try
            {
                // Fallback when the STA handler yields nothing or throws.
                ExcelApp app = ExcelHandler.Instance?.xlApp;
                if (app != null) return app;
            }
            catch (Exception ex)
            {
                LogHelper.Info("计算表通过 ExcelHandler 获取宿主失败: " + ex.Message);
            }

            // Callers treat null as "no host available" and skip their Excel work.
            return null;
        }

        /// <summary>
        /// Recalculates through the Application object. If no application is found, nothing is
        /// recalculated and no error is raised.
        /// </summary>
        private static void CalculateWorkbook(ExcelRange fallbackRange)
        {
            // The fallback range argument is passed through unchanged.
            ExcelApp app = GetExcelApplication(fallbackRange);
            if (app == null) return;
            // Application.Calculate recalculates all open workbooks, not just the one holding the
            // range.
            app.Calculate();
        }

        /// <summary>
        /// 冻结标题行。ThisAddIn 当前文档不一定仍处于激活状态，或当前宿主处在编辑态，
        /// Excel 会在设置 Window 冻结属性前抛出 COM 异常。冻结仅是可选体验，
        /// 不能因此放弃已经创建成功的计算表格并把用户转入错误分支。
        /// </summary>
        private static void FreezeActiveWindow(int splitRow)
        {
            // When no application is found, freezing is skipped without any log entry.
            ExcelApp app = GetExcelApplication();
            if (app == null) return;
            Microsoft.Office.Interop.Excel.Window window = null;
            try
            {
                // Uses whichever window is active at this moment, not necessarily the one showing
                // the new table.
                window = app.ActiveWindow;
                if (window == null) return;
                // The split is set before freezing, so the freeze happens at that split.
                window.SplitRow = splitRow;
                // A COM exception here is logged and swallowed, as the summary explains.
                window.FreezePanes = true;
            }
            catch (Exception ex)
            {
                LogHelper.Info("计算表冻结窗格失败，已跳过: " + ex.Message);
            }
        }
        /// <summary>
        /// 在选定位置创建计算表格
        /// </summary>
        /// <param name="xlWorksheet"></param>
        /// <param name="rangeValue"></param>
        public static void CreateAndBeautifySheet(ref ExcelSheet xlWorksheet, string controlid, ExcelRange rangeValue)
        {
            // Convenience overload that loads the stored configuration and then runs the full
            // creation.
            CreateAndBeautifySheet(ref xlWorksheet, controlid, rangeValue,
                CalculationSheetTemplateService.LoadConfiguration());
        }

        /// <summary>
        /// Creates a header row plus 20 data rows, one column per template column, starting at the
        /// chosen cell. All checks run before the first write, so a rejected request leaves the
        /// sheet unchanged.
        /// </summary>
        public static void CreateAndBeautifySheet(ref ExcelSheet xlWorksheet, string controlid, ExcelRange rangeValue, CalculationSheetConfiguration config)
        {
            // The configuration is validated first because the template and the header colours
            // below come from it.
            CalculationSheetTemplateService.ValidateConfiguration(config);
            CalculationSheetTemplate template =
                CalculationSheetTemplateService.GetSelectedTemplate(config);
            // Throws for a wrong selection, protection, lack of space, existing reserved names,
            // merged cells or non-blank target cells.
            ValidateCreation(xlWorksheet, controlid, rangeValue, template);
            // A non-empty control id switches to the layout that keeps existing column widths, row
            // heights and window panes.
            bool showPaymentInfo = !string.IsNullOrEmpty(controlid);
            // The selected cell becomes the top-left header cell.
            int firstRow = rangeValue.Row;
            int firstColumn = rangeValue.Column;
            // With a start column of 3 and 5 template columns, the last column is 7.
            int lastColumn = firstColumn + template.Columns.Count - 1;
            // The header row plus 20 data rows. ValidateCreation checks the same lastRow.
            int lastRow = firstRow + 20;
            ExcelCellFormat fullRange = null;
            ExcelCellFormat headerRange = null;
            try
            {
                // The full range covers the header and all data rows. The header range covers only
                // the first row.
                fullRange = CreateWorksheetRange(
                    xlWorksheet, firstRow, firstColumn, lastRow, lastColumn);
                // Header cells are addressed relative to this range, so index + 1 moves one column
                // to the right for each template column.
                headerRange = CreateWorksheetRange(
                    xlWorksheet, firstRow, firstColumn, firstRow, lastColumn);

                // Template order matches sheet column order, starting at firstColumn.
                for (int index = 0; index < template.Columns.Count; index++)
                {
                    var column = template.Columns[index];

                    // Header cell for this template column, taken from the first row of the header
                    // range.
                    ExcelCellFormat headerCell =
                        GetRangeCell(headerRange, 1, index + 1);
                    headerCell.NumberFormat = "@"; // 声明文本格式，防止 Excel 把 "@" 当成数字格式指令。
                    headerCell.Value2 = column.Title;

                    // 宽度和对齐均以模板设置为准。显式 Width 只在未选择支付信息列时生效。
                    ExcelCellFormat columnRange = GetRangeColumn(fullRange, index + 1);
                    // "左" selects left alignment and "右" right alignment. Any other value,
                    // including empty, centres the column.
                    columnRange.HorizontalAlignment = column.Alignment == "左" ?
                        ExcelTextAlign.xlHAlignLeft :
                        column.Alignment == "右" ?
                            ExcelTextAlign.xlHAlignRight : ExcelTextAlign.xlHAlignCenter;
                    // Formula columns wrap so that long expressions remain visible within the
                    // cell.
                    if (column.Role == "formula")
                    {
                        columnRange.WrapText = true;
                    }
                    // The width is applied to the whole worksheet column, not just the 21 rows of
                    // the table.
                    if (!showPaymentInfo)
                    {
                        // The template width is applied only when no control id is supplied.
                        headerCell.EntireColumn.ColumnWidth = column.Width;
                    }

                    // 业务编码列按文本写入；公式/结果按数值计算，不能全列设为文本。
                    if (column.Role == "formula" || column.Role == "code")
                    {
                        // Only the data rows below the header get text format. The header already
                        // has it.
                        ExcelCellFormat contentRange = null;
                        try
                        {
                            // The range for this template column spans from the first data row to
                            // lastRow.
                            contentRange = CreateWorksheetRange(
                                xlWorksheet, firstRow + 1, firstColumn + index,
                                lastRow, firstColumn + index);
                            contentRange.NumberFormat = "@";
                        }
                        finally
                        {
                            ReleaseExcelComObject(contentRange);
                        }
                    }
                }

                // The font is applied to the whole table, header included.
                fullRange.Font.Name = "宋体";
                // 添加全框线
                fullRange.Borders.LineStyle = ExcelLineStyle.xlContinuous;
                // 设置边框宽度
                fullRange.Borders.Weight = XlBorderWeight.xlHairline;
                // 装饰区域
                // 设置表头背景色
                headerRange.Interior.Color = ColorTranslator.ToOle(
                    ColorTranslator.FromHtml(config.BackgroundColor));
                // 设置表头字体color
                headerRange.Font.Color = ColorTranslator.ToOle(
                    ColorTranslator.FromHtml(config.FontColor));
                // 加粗表头
                headerRange.Font.Bold = true;
                // 表头居中
                headerRange.HorizontalAlignment = ExcelTextAlign.xlHAlignCenter;

                // 不自动添加过滤器：自动筛选是保存后持久化到工作簿的
                // 会话状态。新建计算表必须保持“已保存工作区”干净，用户确实需要
                // 筛选时可在保存前自行使用 Excel 的筛选按钮。

                // 设置行高并冻结标题行。
                if (!showPaymentInfo)
                {
                    // A fixed height of 30 is used for all 21 rows when no control id is supplied.
                    fullRange.RowHeight = 30;
                    // Freezing is best effort and never makes creation fail.
                    FreezeActiveWindow(firstRow);
                }

                // The reserved names are written after the formatting, so they only exist for a
                // fully formatted table.
                DefineTemplateColumns(xlWorksheet, template, firstColumn, firstRow);
                // The hidden name is added last, after the column names have succeeded.
                AddFingerprint(ref xlWorksheet);
            }
            finally
            {
                // Both ranges are released even when a formatting step throws.
                ReleaseExcelComObject(headerRange);
                ReleaseExcelComObject(fullRange);
            }
        }
        /// <summary>
        /// 创建计算表格前检查所选位置、工作表保护状态、剩余空间、
        /// 已有的保留名称以及目标区域是否空白。
        /// </summary>
        public static void ValidateCreation(
            ExcelSheet worksheet, string controlid, ExcelRange rangeValue)
        {
            // Convenience overload that loads the stored configuration before validating.
            ValidateCreation(worksheet, controlid, rangeValue,
                CalculationSheetTemplateService.LoadConfiguration());
        }

        /// <summary>
        /// The configuration is validated before the template is taken from it.
        /// </summary>
        public static void ValidateCreation(ExcelSheet worksheet, string controlid,
            ExcelRange rangeValue, CalculationSheetConfiguration config)
        {
            // Throws before any worksheet access if the configuration is invalid.
            CalculationSheetTemplateService.ValidateConfiguration(config);
            ValidateCreation(worksheet, controlid, rangeValue,
                CalculationSheetTemplateService.GetSelectedTemplate(config));
        }

        /// <summary>
        /// Makes no changes. Each failed check throws, and the first failure stops the rest.
        /// </summary>
        private static void ValidateCreation(ExcelSheet worksheet, string controlid,
            ExcelRange rangeValue, CalculationSheetTemplate template)
        {
            // The template is checked first because its column count sizes every bound below.
            CalculationSheetTemplateService.ValidateTemplate(template);
            // A null worksheet and a selection other than one single cell give the same message.
            if (worksheet == null || !IsSingleCellRange(rangeValue))
            {
                throw new ArgumentException("请选择一个单元格作为计算表格起点。");
            }
            // The selected cell must belong to the worksheet passed in.
            if (!Equals(rangeValue.Worksheet, worksheet))
            {
                throw new ArgumentException("所选位置不在当前工作表，请切换到目标工作表后重新插入。");
            }
            // Only content protection is checked here.
            if (worksheet.ProtectContents)
            {
                throw new InvalidOperationException("当前工作表受保护，请解除保护后再创建计算表格。");
            }

            // The table's top-left cell, also used as the start of the collision scan.
            int firstRow = rangeValue.Row;
            int firstColumn = rangeValue.Column;
            // 读取工作表的行列总数以判断写入边界。
            long worksheetRows = ExcelRangeMetrics.GetRowCount(worksheet.Rows);
            long worksheetColumns = ExcelRangeMetrics.GetColumnCount(worksheet.Columns);
            // Same 21-row extent as CreateAndBeautifySheet uses.
            int lastRow = firstRow + 20;
            // Both dimensions must fit: with a start column of 3 and 5 template columns, the sheet
            // needs at least 7 columns.
            if (worksheetRows < lastRow ||
                worksheetColumns < firstColumn + template.Columns.Count - 1)
            {
                throw new ArgumentException("插入位置剩余空间不足，请预留表头及 20 行、" +
                    template.Columns.Count + " 列。");
            }

            // Case-insensitive set of names that show a table or column marker already exists on
            // this sheet.
            HashSet<string> reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "RowNumberTitle", "ColumnCalculationFormula", "ColumnResult",
                "ColumnCodeName", "MiravikCalcColumn", "MiravikResultColumn",
                "MiravikCodeColumn"
            };
            // Worksheet-level names only. Workbook-level names are not checked.
            ExcelNames names = worksheet.Names;
            // The Names collection is indexed from 1.
            for (int nameIndex = 1; nameIndex <= names.Count; nameIndex++)
            {
                // A null name is read as an empty string, which never matches a reserved name.
                string name = names.Item(nameIndex, Type.Missing, Type.Missing).Name ?? "";
                // Worksheet-level names come back as "Sheet!Name". Only the part after the last
                // '!' is compared, so "'My Sheet'!ColumnResult" matches.
                int sheetSeparator = name.LastIndexOf('!');
                if (sheetSeparator >= 0) name = name.Substring(sheetSeparator + 1);
                // Any reserved name, even a single one, blocks creation.
                if (reserved.Contains(name))
                {
                    throw new InvalidOperationException(
                        "当前工作表已包含计算表格或其列标记，请使用新的工作表，避免覆盖原表设置。");
                }
            }

            // Bound the whole downward collision query to the target columns.
            // This is O(pages), independent of the number of occupied cells, and
            // it still detects an occupied cell anywhere in those columns.
            ExcelRange usedRange = null;
            // Last row of the used range, calculated in long and checked so the cast cannot
            // overflow.
            int dataBottom;
            // UsedRange can extend far below the real data when cells were only formatted, which
            // is why the size limit below exists.
            usedRange = worksheet.UsedRange;
            // A non-positive count or one too large for an int makes the used range unreliable,
            // and creation stops.
            long usedRows = ExcelRangeMetrics.GetRowCount(usedRange);
            if (usedRows <= 0L || usedRows > int.MaxValue)
            {
                throw new InvalidOperationException("无法确认工作表已用范围，已停止插入。");
            }
            // A used range starting at row 5 with 100 rows gives a data bottom of 104.
            dataBottom = checked((int)((long)usedRange.Row + usedRows - 1L));
            // The scan reaches either the bottom of the table or the last used row, whichever is
            // lower on the sheet, so data far below the table is also found.
            int verificationBottom = Math.Max(lastRow, dataBottom);
            // Caps the scan at 2,000,000 cells. With 6 template columns that allows about 333,333
            // rows from the start row.
            if ((long)(verificationBottom - firstRow + 1) *
                    template.Columns.Count > 2000000L)
            {
                throw new InvalidOperationException(
                    "目标列已有范围过大，无法快速确认空白区域，请清理多余格式或在新工作表中创建计算表格。");
            }

            // Scans in blocks of 512 rows: starting at row 10 with bottom 1100 gives blocks
            // 10–521, 522–1033 and 1034–1100.
            for (int pageStart = firstRow; pageStart <= verificationBottom;
                    pageStart += 512)
            {
                ExcelCellFormat block = null;
                try
                {
                    // The last block is cut short at verificationBottom.
                    int pageEnd = Math.Min(verificationBottom, pageStart + 512 - 1);
                    // Each block covers only the template's columns.
                    block = CreateWorksheetRange(
                        worksheet, pageStart, firstColumn, pageEnd,
                        firstColumn + template.Columns.Count - 1);
                    // MergeCells returns a bool only when the block is uniform. A mixed result is
                    // not a bool.
                    object merged = block.MergeCells;
                    // Anything other than false, including a mixed result, counts as merged and
                    // stops creation.
                    if (!(merged is bool) || (bool)merged)
                    {
                        throw new InvalidOperationException(
                            "目标列下方存在合并单元格，请选择完全空白且未合并的区域。");
                    }
                    // The expected shape is passed so that the bulk read can be checked against
                    // the block size.
                    EnsureCreationRangeBlank(block, pageEnd - pageStart + 1, template.Columns.Count);
                }
                finally
                {
                    // Each block is released before the next one is created.
                    ReleaseExcelComObject(block);
                }
            }
        }

        /// <summary>
        /// 检查区域内是否存在数据或公式：优先整体读取 Formula 数组，
        /// 读取结果不是预期大小的二维数组时逐个单元格检查。
        /// </summary>
        private static void EnsureCreationRangeBlank(
            ExcelCellFormat block, int rows, int columns)
        {
            // Formula returns the stored formula or the constant for each cell. For multi-cell
            // blocks it is a two-dimensional array.
            Array values = block.Formula as Array;
            // The bulk path is used only when the array has exactly the block's shape. A
            // single-cell block returns a scalar and falls through to the loop.
            if (values != null && values.Rank == 2 &&
                values.GetLength(0) == rows && values.GetLength(1) == columns)
            {
                // Any cell whose text is non-empty, whether a value or a formula, makes the block
                // non-blank.
                foreach (object value in values)
                {
                    // Null and empty strings count as blank.
                    if (value != null && !string.IsNullOrEmpty(
                            Convert.ToString(value, CultureInfo.InvariantCulture)))
                    {
                        throw new InvalidOperationException(
                            "目标列从表头位置向下存在数据或公式，请另选空白区域，原数据未改动。");
                    }
                }
                // The whole block was blank, so the per-cell check is skipped.
                return;
            }

            // Fallback that reads each cell separately. The indices are one-based and relative to
            // the block.
            for (int row = 1; row <= rows; row++)
            {
                for (int column = 1; column <= columns; column++)
                {
                    // A null cell from GetRangeCell would throw here rather than count as blank.
                    object formula = GetRangeCell(block, row, column).Formula;
                    if (formula != null && !string.IsNullOrEmpty(
                            Convert.ToString(formula, CultureInfo.InvariantCulture)))
                    {
                        throw new InvalidOperationException(
                            "目标列从表头位置向下存在数据或公式，请另选空白区域，原数据未改动。");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the last row of the used range, or 1 when there is none or its row count cannot
        /// be read.
        /// </summary>
        private static int GetLastUsedRow(ExcelSheet worksheet)
        {
            ExcelRange usedRange = null;
            usedRange = worksheet.UsedRange;
            // A missing used range is read as row 1.
            if (usedRange == null) return 1;
            // The 0L argument is passed to GetDimensionCount, and a result of 0 or less leads to
            // row 1.
            long rowCount = ExcelRangeMetrics.GetDimensionCount(
                usedRange.Rows, "行数", 0L);
            if (rowCount <= 0L) return 1;
            // Calculated in long so a large used range cannot overflow before the clamp.
            long lastRow = (long)usedRange.Row + rowCount - 1L;
            // Excel normally bounds UsedRange, but the result is still
            // clamped to a valid worksheet row.
            if (lastRow <= int.MaxValue) return (int)lastRow;
            // Values above int.MaxValue are clamped to int.MaxValue.
            return int.MaxValue;
        }
        // 从目标单元格横向偏移指定列数后，仅修改单元格内部填充色
        private static void SetOffsetInteriorColor(
            ExcelCellFormat targetCell,
            int columnOffset,
            object color = null,
            object colorIndex = null)
        {
            // Colours the cell columnOffset columns to the side of the target cell and leaves its
            // contents untouched.
            ExcelInterior interior = null;
            // Offset 可能返回 null，需要先判断
            interior = targetCell.Offset[0, columnOffset]?.Interior;
            // With no interior to change, the method returns silently.
            if (interior == null)
            {
                return;
            }

            // When both are given, the colour index wins and the colour argument is ignored.
            if (colorIndex != null)
            {
                interior.ColorIndex = colorIndex;
            }
            else
            {
                // Without a colour index, the RGB colour is written, even when it is null.
                interior.Color = color;
            }
        }

        //计算和保存计算器输入的结果
        public static void AutoCalculation(
            ExcelCellFormat targetCell,
            string textExpression,
            int NcalculationFormula,
            int Nresult,
            int NcodeName)
        {
            // 先把变量直接替换为文本再计算
            string cleandFormula = CalculationSheetPart.ExtractFormula(textExpression);
            // 检测原始提取的公式（即您最终要放进Excel的公式）
            if (!string.IsNullOrWhiteSpace(cleandFormula))
            {
                // CRLF and lone CR are both normalised to LF, and empty lines are dropped. Each
                // line is evaluated separately and the results are added up.
                var expressionLines = cleandFormula
                    .Replace("\r\n", "\n")
                    .Replace('\r', '\n')
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Running sum of the line results. It is written to the cell only if every line
                // succeeds.
                double expressionTotal = 0;
                // Set by the first failing line. The loop then stops, and the remaining lines are
                // not evaluated.
                bool expressionHasError = false;
                // Each line is evaluated in the target cell itself, overwriting whatever the
                // previous line left there.
                foreach (string expressionLine in expressionLines)
                {
                    string expressionText = expressionLine.Trim();
                    if (string.IsNullOrWhiteSpace(expressionText)) continue;
                    try
                    {
                        // The line becomes an Excel formula so that Excel evaluates it. "2*3"
                        // becomes "=2*3".
                        targetCell.Formula = "=" + expressionText;
                        // Recalculates so that Text and Value2 below show this line's result.
                        CalculateWorkbook(targetCell);
                        // The displayed text is checked because Excel error values appear there as
                        // strings such as "#DIV/0!".
                        string calculatedText = targetCell.Text?.ToString();
                        // An error display, or the text "-2.147E+09", marks the line as failed.
                        if (IsError(calculatedText) || calculatedText == "-2.147E+09")
                        {
                            expressionHasError = true;
                            LogHelper.Info("计算表格公式计算失败，单元格显示错误。公式: " +
                                expressionText + ", 显示值: " + calculatedText);
                            break;
                        }
                        // Value2 is read first. Value[] is only used when Value2 is null.
                        object result = targetCell.Value2 ?? targetCell.Value[System.Type.Missing];
                        double lineTotal;
                        // Non-numeric, NaN or infinite results count as failures.
                        if (!TryConvertToDouble(result, out lineTotal))
                        {
                            expressionHasError = true;
                            LogHelper.Info(string.Format(
                                "计算表格公式结果不是有效数值。公式: {0}, 结果: {1}",
                                expressionText, result));
                            break;
                        }
                        // Lines "2*3" and "4" give a total of 10.
                        expressionTotal += lineTotal;
                    }
                    catch (Exception ex)
                    {
                        // A COM rejection of the formula, for example a syntax error, is also
                        // treated as a line failure.
                        expressionHasError = true;
                        LogHelper.Info("计算表格公式写入或计算失败。公式: " +
                            expressionText + ", 错误: " + ex.Message);
                        break;
                    }
                }
                // On failure, the sum is discarded and the cell is left empty.
                if (expressionHasError)
                {
                    // The offset of NcalculationFormula - Nresult points from the result column to
                    // the formula column in the same row. With a formula column of 3 and a result
                    // column of 5, the yellow cell is two columns to the left.
                    SetOffsetInteriorColor(
                        targetCell,
                        NcalculationFormula - Nresult,
                        color: XlRgbColor.rgbYellow);
                    // Clears the formula left behind by the last line attempted.
                    targetCell.ClearContents();
                    return;
                }
                // Only the total is stored, as a plain value. The individual line formulas are no
                // longer in the cell.
                targetCell.Value[System.Type.Missing] = expressionTotal;
                // Recalculates once more so the displayed text reflects the stored total.
                CalculateWorkbook(targetCell);
                // The stored total is checked against the same error displays as each line.
                if (IsError((string)targetCell.Text) || (string)targetCell.Text == "-2.147E+09")
                {
                    SetOffsetInteriorColor(
                        targetCell,
                        NcalculationFormula - Nresult,
                        color: XlRgbColor.rgbYellow);
                    targetCell.ClearContents();
                }
                else
                {
                    // On success, the formula-column cell's colour index is set to 0, replacing
                    // any earlier yellow failure mark.
                    SetOffsetInteriorColor(
                        targetCell,
                        NcalculationFormula - Nresult,
                        colorIndex: 0);
                    // 计算成功，导入计算器计算过后要把公式转换为数值
                    targetCell.Value2 = targetCell.Value[System.Type.Missing]; // 重要！把公式转为值
                }
            }
            else
            {
                // An empty or whitespace-only normalised expression leaves the cell and colours
                // unchanged and is only logged.
                LogHelper.Info("计算表格提取公式为空或无效，原始表达式: " + textExpression);
            }
        }

        /// <summary>
        /// Outputs 0 and returns false for null, unconvertible, NaN or infinite values.
        /// </summary>
        private static bool TryConvertToDouble(object value, out double result)
        {
            result = 0;
            if (value == null) return false;
            try
            {
                result = Convert.ToDouble(value);
                // Finite values only. NaN and both infinities are rejected even though the
                // conversion succeeded.
                return !double.IsNaN(result) && !double.IsInfinity(result);
            }
            catch (Exception ex)
            {
                LogHelper.Info(string.Format(
                    "计算表格公式结果转换数值失败，按计算失败处理。结果: {0}, 错误: {1}", value, ex.Message));
                return false;
            }
        }
        /// <summary>
        /// True only for a minus sign followed by more than 10 digits and nothing else:
        /// "-12345678901" (11 digits) is true, "-1234567890" (10 digits) is false.
        /// </summary>
        public static bool IsNegativeBillionNumber(string s)
        {
            // 1. 判断是否以负号开头
            if (!s.StartsWith("-") || s.Length <= 1)
            {
                // Strings without a leading minus, and a lone "-", are rejected.
                return false;
            }

            // 2. 去掉负号，判断剩余部分是否全是数字
            string numberPart = s.Substring(1);
            // Any character other than a digit after the minus, such as a decimal point or
            // exponent, gives false.
            if (!IsAllDigits(numberPart))
            {
                return false;
            }

            // 3. 长度判断：超过10位返回 true
            if (numberPart.Length > 10)
            {
                // Only the digit count is checked, not the numeric value.
                return true;
            }

            // Digit strings of 10 or fewer characters end here.
            return false;
        }

        // 辅助：检查字符串是否全是数字
        private static bool IsAllDigits(string s)
        {
            // An empty string passes, but the length check in the caller makes that case
            // impossible there.
            foreach (char c in s)
            {
                // char.IsDigit accepts any Unicode decimal digit, not just 0–9.
                if (!char.IsDigit(c))
                {
                    return false;
                }
            }
            return true;
        }
        //为编码名称上色
        public static void SetCodeColumn(ExcelCellFormat cell)
        {
            // Cells that display nothing are left uncoloured.
            if (string.IsNullOrEmpty(cell.Text.ToString()))
            {
                return;
            }

            // The code colour is read from the "CalculationSheetStyle" section of the ini file,
            // with "0,128,0" as the default. ColorFunction parses the value.
            DrawingColor colorValue = ColorFunction.ParseColorFromString(
                IniFunction.getString("CalculationSheetStyle", "CodeColor", "0,128,0", IniFunction.FileName));
            // Same BGR packing as ConvertToExcelColor, done with shifts: (0,128,0) becomes 32768.
            long color = (long)colorValue.B << 16 | (long)colorValue.G << 8 | colorValue.R;

            // Colours the whole cell's font, not individual characters.
            cell.Font.Color = color;
        }

        // 将成对符号覆盖的字符设置为指定颜色
        private static void HighlightPattern(ExcelCellFormat cell, string cellText, char startChar, char endChar, long color)
        {
            // Pairs are found left to right without nesting. After each pair the search resumes
            // past its closing character.
            int startIndex = 0;
            // Each pass finds the next opening character at or after startIndex.
            while ((startIndex = cellText.IndexOf(startChar, startIndex)) != -1)
            {
                // The closing character is searched for only after the opening one. For "a(b)c(d",
                // "(b)" is coloured and the unmatched "(" stops the loop.
                int endIndex = cellText.IndexOf(endChar, startIndex + 1);

                // 如果没有找到结尾符号，跳出循环
                if (endIndex == -1)
                {
                    // An opening character without a closing one ends the scan. Earlier pairs stay
                    // coloured.
                    break;
                }

                // 计算需要覆盖的字符位置
                int overlayStartPosition = startIndex + 1;
                // The length includes both delimiters. For "(b)" at index 1, the start position is
                // 2 and the length is 3.
                int overlayLength = endIndex - startIndex + 1;

                // 设置需要覆盖的字符颜色
                TrySetCharactersFontColor(cell, overlayStartPosition, overlayLength, color);

                // 更新起始位置
                startIndex = endIndex + 1;
            }
        }

        /// <summary>
        /// Best-effort whole-cell font colour. A null cell is ignored and a COM error is logged and
        /// skipped.
        /// </summary>
        private static void TrySetCellFontColor(ExcelCellFormat cell, object color)
        {
            // Returns without logging when there is no cell.
            if (cell == null) return;
            try
            {
                // The colour object is passed to Excel unchanged.
                cell.Font.Color = color;
            }
            catch (Exception ex)
            {
                LogHelper.Info("计算表设置单元格字体颜色失败，已跳过: " + ex.Message);
            }
        }

        /// <summary>
        /// Best-effort colour for part of a cell, using one-based positions. Invalid positions are
        /// ignored and errors are only logged.
        /// </summary>
        private static void TrySetCharactersFontColor(
            ExcelCellFormat cell, int start, int length, object color)
        {
            // A non-positive start or length returns without calling Excel.
            if (cell == null || start <= 0 || length <= 0) return;
            try
            {
                // The start is one-based, as Range.Characters requires.
                ExcelCharacters characters = cell.Characters[start, length];
                // A null Characters result leaves the cell unchanged.
                if (characters != null) characters.Font.Color = color;
            }
            catch (Exception ex)
            {
                LogHelper.Info(string.Format("计算表局部字符着色失败，已跳过: start={0}, length={1}, {2}",
                    start, length, ex.Message));
            }
        }
        /// <summary>
        /// Replacement of codes by their values is done entirely by the formula engine.
        /// </summary>
        public static string ReplaceCodeNamesWithValues(string textExpression, Dictionary<string, double> codeNameResults)
        {
            // The dictionary maps code names to the values put in their place.
            return CalculationFormulaEngine.ReplaceCodes(textExpression, codeNameResults);
        }
        // 修改与当前框体所在列的左边一格的单元格关联的名称
        public static void UpdateNameForLeftCell(ExcelCellFormat cell, int NcalculationFormula, int Nresult, int NcodeName)
        {
            // The COM references used below. Only the Name objects are explicitly released.
            ExcelSheet worksheet = null;
            ExcelCellFormat leftCell = null;
            ExcelNames names = null;
            // A null cell or an empty value leaves all names unchanged.
            if (cell != null && cell.Value2 != null)
            {
                // Names are looked up on the cell's own worksheet.
                worksheet = (ExcelSheet)cell.Worksheet;
                // The target cell lies Nresult - NcodeName columns from the cell. With a code
                // column of 2 and a result column of 4, a cell in B points to D in the same row.
                leftCell = cell.Offset[0, Nresult - NcodeName];

                // The cell's value becomes the name to define.
                string newValue = cell.Value2.ToString();

                // 查找名称
                names = worksheet.Names;
                // Matching names are collected first and deleted after the loop, because deleting
                // during the scan would shift the one-based indices.
                var toDelete = new List<ExcelName>();

                // The count is read once before the scan, and the collection is not changed until
                // the loop has finished.
                int n = names.Count;
                // Names are visited by their one-based index.
                for (int i = 1; i <= n; i++)
                {
                    ExcelName nm = null;
                    bool holdName = false;
                    ExcelCellFormat refRange = null;
                    try
                    {
                        // Each Name object is released in the finally block unless it is kept for
                        // deletion.
                        nm = names.Item(i, Type.Missing, Type.Missing);
                        if (nm == null) continue;

                        // Names that do not refer to a range throw a COMException here and are
                        // skipped.
                        refRange = nm.RefersToRange;
                        // The absolute A1 addresses are compared without sheet names, so only the
                        // cell position is checked.
                        if (refRange != null &&
                            refRange.get_Address(
                                ReferenceStyle: ExcelReferenceStyle.xlA1) ==
                            leftCell.get_Address(
                                ReferenceStyle: ExcelReferenceStyle.xlA1))
                        {
                            // Every name pointing at the target cell is removed, so the cell ends
                            // up with just the new name.
                            toDelete.Add(nm);
                            // Kept alive here so that it can still be deleted after the loop,
                            // which then releases it.
                            holdName = true;
                        }
                    }
                    catch (COMException ex)
                    {
                        // Only COM errors are caught, and only that name is skipped. Other
                        // exceptions propagate.
                        LogHelper.Info("解析工作表自定义名称失败，跳过该名称: " + ex.Message);
                    }
                    finally
                    {
                        // The referenced range is released on every path, matched or not.
                        ReleaseExcelComObject(refRange);
                        // Names kept for deletion are released after Delete instead.
                        if (!holdName) ReleaseExcelComObject(nm);
                    }
                }

                // Each collected name is deleted and released, even if Delete throws.
                foreach (var nm in toDelete)
                {
                    try
                    {
                        // Deleting here, after the scan, leaves the indices used during the scan
                        // unchanged.
                        nm.Delete();
                    }
                    finally
                    {
                        ReleaseExcelComObject(nm);
                    }
                }

                // A unique name is chosen by appending _1, _2 and so on: if "L" exists, "L_1" is
                // tried next, then "L_2".
                string safeName = newValue;
		int suffix = 1;
		// The existence check is case-sensitive.
		while (WorksheetNameExists(names, safeName))
			safeName = string.Format("{0}_{1}",
				newValue, suffix++);

		// Only the name's COM wrapper is released. The definition stays in the workbook.
		ExcelName createdName = null;
		try
		{
			// The name refers to the target cell's local A1 address, with the worksheet name
			// placed in front without quotes.
			createdName = names.Add(safeName,
				"=" + worksheet.Name + "!" +
				leftCell.get_AddressLocal(
					ReferenceStyle:
						ExcelReferenceStyle.xlA1));
		}
		finally
		{
			// Released whether or not Names.Add succeeded.
			ReleaseExcelComObject(createdName);
		}
            }
        }

        /// <summary>
        /// Linear, case-sensitive scan of the collection by one-based index.
        /// </summary>
        private static bool WorksheetNameExists(ExcelNames names, string nameValue)
        {
            // A null collection means no name exists.
            if (names == null) return false;
            int count = names.Count;
            for (int index = 1; index <= count; index++)
            {
                ExcelName item = null;
                try
                {
                    item = names.Item(index, Type.Missing, Type.Missing);
                    if (item == null) continue;
                    // The comparison uses the full name as Excel reports it, including any sheet
                    // prefix for worksheet-level names.
                    if (string.Equals(item.Name, nameValue, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
                finally
                {
                    // Each item is released before moving on, including the one that matched.
                    ReleaseExcelComObject(item);
                }
            }
            return false;
        }

        /// <summary>
        /// Releases a runtime-callable wrapper once. Null, non-COM objects and release errors are
        /// all ignored.
        /// </summary>
        private static void ReleaseExcelComObject(object comObject)
        {
            if (comObject == null) return;
            try
            {
                // Marshal.ReleaseComObject lowers the wrapper's reference count by one. Using the
                // object afterwards through the same wrapper fails.
                if (Marshal.IsComObject(comObject)) Marshal.ReleaseComObject(comObject);
            }
            catch { }
        }
        //获取公式中的从第几列开始
        /// <summary>
        /// 从公式中获取列号
        /// </summary>
        /// <param name="sh">工作表</param>
        /// <param name="formula">公式文本</param>
        /// <returns>列号，失败返回0</returns>
        public static int GetColumnNumberFromFormula(ExcelSheet sh, string formula)
        {
            // 使用正则表达式提取列字母
            System.Text.RegularExpressions.Match match =
                System.Text.RegularExpressions.Regex.Match(formula, @"\$(\w+?)\d+");
            // Takes the first '$' whose shortest following run of word characters is followed by
            // digits. For "=Sheet1!$B1" the group is "B".
            if (match.Success)
            {
                // The letters are converted by ExcelFunction.ConvertColumnLetterToNumber.
                string colLetter = match.Groups[1].Value;
                // If there is no match, 0 is returned.
                return ExcelFunction.ConvertColumnLetterToNumber(colLetter);
            }
            return 0;
        }

        //获取公式中的从第几行开始
        /// <summary>
        /// 从公式中获取计算式起始行号
        /// 支持: =DSLSXM1!$A$80 或 =DSLSXM1$A$80 或 =Sheet1$A$80
        /// </summary>
        public static int GetRowNumberFromFormula(ExcelSheet sh, string formula)
        {
            // 正则: 匹配第一个 $数字 形式，提取行号数字
            System.Text.RegularExpressions.Match match =
                System.Text.RegularExpressions.Regex.Match(formula, @"\$(\d+)");
            // The first '$' followed directly by digits gives the row. For "=Sheet1!$A$80", "$A"
            // does not match and "$80" gives 80.
            if (match.Success)
            {
                // The digits are parsed as an int.
                return int.Parse(match.Groups[1].Value);
            }
            return 0;
        }


        /// <summary>
        /// 编码名称有效性检测
        /// </summary>
        /// <param name="cell"></param>
        /// <returns></returns>
        public static bool IsSuitableCodeName(ExcelCellFormat cell)
        {
            // A missing cell or an empty value counts as suitable, so blank code cells pass.
            if (cell == null || cell.Value2 == null)
                return true;

            // Non-string values are checked through their string form.
            string name = cell.Value2.ToString();
            return !IsInvalidCodeName(name);
        }

        /// <summary>
        /// Returns true when the name breaks any listed rule. An empty name is not considered
        /// invalid.
        /// </summary>
        public static bool IsInvalidCodeName(string name)
        {
            // Null or empty names return false before any rule is checked.
            if (string.IsNullOrEmpty(name))
                return false;

            // 1. 检查阿拉伯数字开头
            if (char.IsDigit(name.FirstOrDefault()))
                return true;

            // 2. 检查特殊字符
            if (name.Contains("[") || name.Contains("]") ||
                name.Contains(".") || name.Contains(" "))
                return true;

            // 3. 检查运算符
            if (new[] { '+', '-', '*', '/', '=', '<', '>' }.Any(op => name.Contains(op)))
                return true;

            // 4. 检查长度
            if (name.Length > 255)
                return true;

            // 5. 检查保留字
            if (new[] { "TRUE", "FALSE", "NULL", "AND", "OR" }.Contains(name.ToUpper()))
                return true;

            // A name that passes every rule, such as "L_1", is valid.
            return false;
        }
    }
}
