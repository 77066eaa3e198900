/*
 * Provides table and number tools for the active Word document: column arithmetic in the table at
 * the cursor, and scaling numbers by a unit factor such as ten thousand. ConvertNumbersByUnit
 * works on fully selected table cells when there are any, and otherwise on numbers found in
 * selected text outside tables. It rounds and formats each value the same way. All replacements
 * share one named undo record, and owned cell objects are released at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Miravik.Common;
using Miravik.Word.Common;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    public static partial class TableTools
    {
        /// <summary>“万”单位的换算系数。</summary>
        public const double factorW = 10000d;

        /// <summary>
        /// Matches an optional minus, digits with optional comma-grouped thousands, and an optional
        /// decimal part. The lookarounds stop a match from starting or ending next to another digit
        /// or a dot. For example, "1,234.5" is one match, while "1.2.3" gives none.
        /// </summary>
        private static readonly Regex UnitNumberRegex = new Regex(@"(?<![\d.])-?\d+(?:,\d{3})*(?:\.\d+)?(?![\d.])", RegexOptions.Compiled);

        /// <summary>
        /// 活动文档当前表格中按列计算：每行（首行为表头）第 colA 列与第 colB 列按 op 运算，结果写入第 colC 列。
        /// firstOperandColumn 是页面再次给出的第一运算列，须与 colA 相同。
        /// 返回写入的单元格数；没有活动文档或光标不在表格中时返回 -1。
        /// </summary>
        public static int ComputeColumnsInCurrentTable(string op, int colA, int colB, int firstOperandColumn, int colC, int decimals, bool useThousands)
        {
            // Throws when the two column values from the page disagree, before any document
            // access.
            if (firstOperandColumn != colA)
            {
                throw new ArgumentException("第一运算列不一致。", nameof(firstOperandColumn));
            }

            var app = WordStaHandler.Instance.GetApplication();
            // Returns -1 when there is no application or no document; the caller sees this
            // distinct from a count of 0.
            if (app == null || app.Documents.Count == 0)
            {
                return -1;
            }

            return ComputeColumns(app.ActiveDocument, colA, colB, colC, op, decimals, useThousands);
        }

        /// <summary>
        /// 按单位换算数值：direction 为 1 时除以 factor（如除以一万），否则乘以 factor。
        /// 选中了完整单元格时逐格换算，否则换算选中文字中的数值。按 decimalPlaces 位小数四舍五入，useThousands 时带千分位。
        /// 返回换算的数值个数（一次撤销）。
        /// </summary>
        public static int ConvertNumbersByUnit(int direction, double factor, int decimalPlaces, bool useThousands)
        {
            // Zero would divide by zero. The 0–15 range is what Math.Round accepts for its digits
            // argument.
            if (factor == 0 || decimalPlaces < 0 || decimalPlaces > 15)
            {
                throw new ArgumentOutOfRangeException(factor == 0 ? nameof(factor) : nameof(decimalPlaces));
            }

            var app = WordStaHandler.Instance.GetApplication();
            if (app == null || app.Documents.Count == 0)
            {
                throw new InvalidOperationException("Word 应用程序或文档未初始化");
            }

            Word.Document doc = app.ActiveDocument;
            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            {
                throw new InvalidOperationException("文档受保护，无法转换数值。");
            }

            // For example, "N2" formats 1234.5 as "1,234.50" and "F2" formats it as "1234.50",
            // both with invariant culture.
            string format = (useThousands ? "N" : "F") + decimalPlaces.ToString(CultureInfo.InvariantCulture);
            Func<decimal, string> convert = value =>
            {
                // Example: direction 1, factor 10000 and value 123456 give 12.3456, which rounds
                // to 12.35 at 2 places.
                double result = direction == 1 ? (double)value / factor : (double)value * factor;
                // Halves round away from zero. For example, 1250 / 10000 = 0.125 becomes 0.13 at 2
                // places.
                result = Math.Round(result, decimalPlaces, MidpointRounding.AwayFromZero);
                return result.ToString(format, CultureInfo.InvariantCulture);
            };

            int count = 0;
            // Fully selected cells take priority over any text selection.
            List<Word.Cell> cells = WordHelper.GetCompleteSelectedTableCells(doc);
            bool undoStarted = TryStartCustomRecord(app, direction == 1 ? "按单位除" : "按单位乘");
            try
            {
                if (cells.Count > 0)
                {
                    foreach (Word.Cell cell in cells)
                    {
                        // A cell is skipped when its text cannot be read, does not parse as a
                        // number, or cannot be replaced.
                        if (TryGetTableCellText(cell, out var rawText) && TryParseTableDecimal(rawText, out var value)
                            && WordHelper.TryReplaceCellText(cell, convert(value)))
                        {
                            count++;
                        }
                    }
                    return count;
                }

                Word.Selection selection = app.Selection;
                // Text mode works only on a real selection outside tables, so a partial selection
                // inside a table converts nothing.
                if (!WordOperators.HasRealSelection(selection) || WordHelper.IsRangeInTable(selection.Range))
                {
                    return 0;
                }

                Word.Range scope = selection.Range.Duplicate;
                string text = scope.Text ?? string.Empty;
                var matches = UnitNumberRegex.Matches(text);
                // Replaces from the last match backwards so a changed length does not shift the
                // offsets of earlier matches. For example, in "5 and 123456" dividing by 10000,
                // "123456" becomes "12.35" first and "5" keeps offset 0.
                for (int i = matches.Count - 1; i >= 0; i--)
                {
                    Match m = matches[i];
                    // Group commas are removed before parsing, so "1,234" is read as 1234.
                    if (!decimal.TryParse(m.Value.Replace(",", string.Empty), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
                    {
                        continue;
                    }

                    Word.Range target = doc.Range(scope.Start + m.Index, scope.Start + m.Index + m.Length);
                    if (WordHelper.TryReplaceRangeText(target, convert(value)))
                    {
                        count++;
                    }
                }
                return count;
            }
            finally
            {
                // The undo record is closed only if it was opened. The cells are released even
                // when an exception escapes.
                if (undoStarted)
                {
                    try { app.UndoRecord.EndCustomRecord(); } catch { }
                }
                WordHelper.ReleaseOwnedTableCells(cells);
            }
        }
    }
}
