/*
 * Adds or removes comma thousands separators in numbers inside the current Word selection. Both
 * public entries share one routine. It checks for an open, unprotected document and a real
 * selection, then scans the selected text with one of two patterns. Each number is rewritten
 * through decimal formatting and replaced in place, last match first. All replacements sit in one
 * custom undo record with screen updating off, and afterwards the selection is reset to cover the
 * changed text.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.Word.Common;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    public static class SelectedTextThousandSeparator
    {
        /// <summary>
        /// Matches a signed integer, plain or comma-grouped, with an optional fraction, not
        /// touching a digit, letter, underscore, comma or dot. So "1234567.5" and "-12" match, but
        /// "A1234" and the parts of "1.2.3" do not.
        /// </summary>
        private static readonly Regex NumberRegex = new Regex(@"(?<![\dA-Za-z_,.])[+-]?(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?(?![\dA-Za-z_,.])", RegexOptions.Compiled);
        /// <summary>
        /// Same boundaries, but requires at least one comma group, so removal only touches numbers
        /// that already have separators, such as "12,345.6".
        /// </summary>
        private static readonly Regex ThousandNumberRegex = new Regex(@"(?<![\dA-Za-z_,.])[+-]?\d{1,3}(?:,\d{3})+(?:\.\d+)?(?![\dA-Za-z_,.])", RegexOptions.Compiled);

        public static void SetThousandsSeparator()
        {
            ConvertSelection(true);
        }

        public static void RemoveThousandsSeparator()
        {
            ConvertSelection(false);
        }

        private static void ConvertSelection(bool setThousandsSeparator)
        {
            Word.Application app = WordStaHandler.Instance.GetApplication();
            if (app == null || app.ActiveDocument == null)
            {
                InfoBox.ShowWarning("请先打开 Word 文档。");
                return;
            }

            if (app.ActiveDocument.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowWarning("文档受保护，无法转换选中文本中的数字。");
                return;
            }

            Word.Selection selection = app.Selection;
            if (!WordOperators.HasRealSelection(selection))
            {
                InfoBox.ShowWarning("请先选中需要转换的文本。");
                return;
            }

            Word.Range selectedRange = null;
            bool undoRecordStarted = false;
            bool originalScreenUpdating = true;
            int changedCount = 0;
            int lengthDelta = 0;

            try
            {
                selectedRange = selection.Range.Duplicate;
                // The original bounds are kept because the replacements change the range's length;
                // the selection is rebuilt from them plus the total length change.
                int selectedStart = selectedRange.Start, selectedEnd = selectedRange.End;
                string selectedText = selectedRange.Text;
                // An empty selected text returns before the undo record is opened.
                if (string.IsNullOrEmpty(selectedText))
                {
                    InfoBox.ShowInfo("选中文本中未找到可转换的数字。");
                    return;
                }

                try { originalScreenUpdating = app.ScreenUpdating; } catch { }
                try
                {
                    app.UndoRecord.StartCustomRecord(setThousandsSeparator ? "文本设置千分位" : "文本取消千分位");
                    undoRecordStarted = true;
                }
                catch { }
                try { app.ScreenUpdating = false; } catch { }

                // Setting uses the broader pattern so numbers that are already grouped are also
                // reformatted; removing only needs the grouped ones.
                Regex regex = setThousandsSeparator ? NumberRegex : ThousandNumberRegex;
                MatchCollection matches = regex.Matches(selectedText);
                // Matches are replaced from last to first, so each earlier match's index into the
                // original text still points at the same document position. Going forward, each
                // replacement's length change would shift the offsets of the later matches.
                for (int i = matches.Count - 1; i >= 0; i--)
                {
                    Match match = matches[i];
                    string replacement;
                    if (!TryConvertNumber(match.Value, setThousandsSeparator, out replacement))
                    {
                        continue;
                    }

                    // Results that equal the input, such as "123" when setting separators, are
                    // skipped and not counted.
                    if (string.Equals(match.Value, replacement, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    Word.Range matchRange = null;
                    try
                    {
                        matchRange = selectedRange.Duplicate;
                        matchRange.SetRange(selectedRange.Start + match.Index, selectedRange.Start + match.Index + match.Length);
                        // Numbers in tables or overlapping fields or hyperlinks are skipped.
                        if (WordHelper.IsRangeInTable(matchRange) || WordHelper.RangeContainsFieldsOrHyperlinks(matchRange))
                        {
                            continue;
                        }

                        if (WordHelper.TryReplaceRangeText(matchRange, replacement))
                        {
                            changedCount++;
                            // Tracks the net length change: setting separators on "1234" and
                            // "56789" adds one comma to each, so the selection end grows by 2.
                            lengthDelta += replacement.Length - match.Length;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning("文本千分位转换跳过匹配项: " + ex.Message, ex);
                    }
                    finally
                    {
                        if (matchRange != null)
                        {
                            try { Marshal.ReleaseComObject(matchRange); } catch { }
                        }
                    }
                }

                try
                {
                    // The selection is restored over the converted text, from the bounds taken before
                    // the replacements. A failure here does not undo the conversion.
                    selection.SetRange(selectedStart, selectedEnd + lengthDelta);
                }
                catch { }
                string action = setThousandsSeparator ? "设置为千分位" : "取消千分位";
                InfoBox.ShowInfo(changedCount > 0
                    ? $"已{action} {changedCount} 处数字。"
                    : "选中文本中未找到可转换的数字。");
            }
            catch (Exception ex)
            {
                LogHelper.Error("文本千分位转换失败", ex);
                InfoBox.ShowError("文本千分位转换失败：" + ex.Message);
            }
            finally
            {
                try { app.ScreenUpdating = originalScreenUpdating; } catch { }
                if (undoRecordStarted)
                {
                    try { app.UndoRecord.EndCustomRecord(); } catch { }
                }
                if (selectedRange != null)
                {
                    try { Marshal.ReleaseComObject(selectedRange); } catch { }
                }
            }
        }

        /// <summary>
        /// Reformats through decimal and keeps the original count of fraction digits. "1234.50" has
        /// two, so the format is "#,##0.00" and the result is "1,234.50"; removing from "12,345.6"
        /// uses "0.0" and gives "12345.6". Leading zeros are not kept, so "007" becomes "7".
        /// </summary>
        private static bool TryConvertNumber(string text, bool setThousandsSeparator, out string replacement)
        {
            replacement = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            decimal value;
            // The invariant culture fixes ',' as the group separator and '.' as the decimal point
            // whatever the user's locale; values beyond decimal's range fail to parse and are
            // skipped.
            if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }

            bool hasExplicitPositiveSign = text.StartsWith("+", StringComparison.Ordinal);
            int decimalPointIndex = text.IndexOf('.');
            int decimalDigits = decimalPointIndex >= 0 ? text.Length - decimalPointIndex - 1 : 0;
            string format = (setThousandsSeparator ? "#,##0" : "0") + (decimalDigits > 0 ? "." + new string('0', decimalDigits) : string.Empty);
            replacement = value.ToString(format, CultureInfo.InvariantCulture);
            // Formatting drops a leading '+', so it is put back when the input had one; the minus
            // sign comes from the formatting itself.
            if (hasExplicitPositiveSign && value >= 0m)
            {
                replacement = "+" + replacement;
            }
            return true;
        }
    }
}
