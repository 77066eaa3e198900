/*
 * Colors whole-number tokens in the active Word document with a configured font color, either
 * across the selected text or across the main document story when nothing is selected. The public
 * entry checks the document, wraps the work in one custom undo record with screen updating off,
 * then walks paragraphs, clips each to the scope, regex-scans its text and recolors each match as
 * its own range. Tables are always skipped, headings optionally, and matches overlapping fields or
 * hyperlinks are left alone. The color and heading flag come from application settings, which the
 * two settings methods expose to and accept from a JSON caller; the color string is parsed from
 * rgb(...) or hex form into Word's integer color.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Miravik.Common;
using Miravik.Word.Common;
using Miravik.Word.Properties;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    public static class NumberHighlighter
    {
        /// <summary>
        /// Fallback color in the same "r,g,b" form that ColorToRgb returns; it yields the integer
        /// 255 (pure red) when the stored color is blank or cannot be parsed.
        /// </summary>
        private const string DefaultFontColorRgb = "255,0,0";
        /// <summary>
        /// Matches either comma-grouped integers or plain digit runs, rejecting any that touch
        /// another digit or a comma. In "1,234 and 56" both "1,234" and "56" match; in "12,34"
        /// neither part does, since the grouped form needs three digits after each comma and the
        /// lookarounds reject the halves. A dot is not excluded, so "3.14" yields "3" and "14"
        /// separately, and letters may touch a match, as in "A12".
        /// </summary>
        private static readonly Regex NumberRegex = new Regex(@"(?<![\d,])(?:\d{1,3}(?:,\d{3})+|\d+)(?![\d,])", RegexOptions.Compiled);

        /// <summary>
        /// Shows a warning and returns when no document is open or the document is protected; any
        /// other exception is logged and shown as an error instead of reaching the caller.
        /// </summary>
        public static void HighlightNumbers()
        {
            try
            {
                Word.Application wordApp = WordHandler.Instance?.wordApp;
                if (wordApp == null || wordApp.Documents.Count == 0 || wordApp.ActiveDocument == null)
                {
                    Mix.Controls.InfoBox.ShowWarning("请先打开 Word 文档。");
                    return;
                }

                Word.Document document = wordApp.ActiveDocument;
                if (document.ProtectionType != Word.WdProtectionType.wdNoProtection)
                {
                    Mix.Controls.InfoBox.ShowWarning("文档受保护，无法高亮数字。");
                    return;
                }

                Word.Selection selection = wordApp.Selection;
                // Settings are read once before the undo record starts, so one run uses a single
                // color and a single heading choice throughout.
                int fontColor = LoadFontColor();
                bool includeHeadings = LoadIncludeHeadings();

                bool undoRecordStarted = false;
                // Defaults to true so that screen updating is turned back on if its current value
                // cannot be read.
                bool originalScreenUpdating = true;
                int highlightedCount;
                Word.Range selectedRange = null;
                try
                {
                    try { originalScreenUpdating = wordApp.ScreenUpdating; } catch { }
                    try
                    {
                        // Grouping every color change under one custom undo record lets a single
                        // undo revert the whole run; if starting the record fails, the work still
                        // proceeds without grouping.
                        wordApp.UndoRecord.StartCustomRecord("数字高亮");
                        undoRecordStarted = true;
                    }
                    catch { }
                    // Screen updating is switched off across the many small range edits and
                    // restored in the finally block.
                    try { wordApp.ScreenUpdating = false; } catch { }

                    // With a real selection only the selected text is scanned; otherwise the whole
                    // main text is. The selection's range is duplicated into an owned range that
                    // the finally block releases.
                    if (WordOperators.HasRealSelection(selection))
                    {
                        selectedRange = selection.Range.Duplicate;
                        highlightedCount = HighlightRangeParagraphs(selectedRange, fontColor, includeHeadings);
                    }
                    else
                    {
                        highlightedCount = HighlightDocumentMainText(document, fontColor, includeHeadings);
                    }
                }
                finally
                {
                    // The finally runs even when highlighting throws, so the document is not left
                    // with screen updating off or an undo record still open.
                    if (selectedRange != null)
                    {
                        try { Marshal.ReleaseComObject(selectedRange); } catch { }
                    }
                    try { wordApp.ScreenUpdating = originalScreenUpdating; } catch { }
                    if (undoRecordStarted)
                    {
                        try { wordApp.UndoRecord.EndCustomRecord(); } catch { }
                    }
                }

                // The count covers only matches actually recolored; matches skipped for fields or
                // hyperlinks, and matches that failed, are not included.
                if (highlightedCount > 0)
                {
                    Mix.Controls.InfoBox.ShowInfo($"已高亮 {highlightedCount} 处数字。");
                }
                else
                {
                    Mix.Controls.InfoBox.ShowInfo("未找到可高亮的数字。");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("数字高亮失败: " + ex.Message, ex);
                Mix.Controls.InfoBox.ShowError("数字高亮失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Exposes the two stored settings under the same JSON keys that SaveSettings reads back.
        /// </summary>
        public static JObject LoadSettings()
        {
            JObject json = new JObject();
            json["numberHighlightColor"] = Settings.Default.NumberHighlightColor;
            json["numberHighlightIncludeHeadings"] = Settings.Default.NumberHighlightIncludeHeadings;
            return json;
        }

        /// <summary>
        /// A null object changes nothing. A blank or missing color keeps the stored one, but the
        /// heading flag is always overwritten: a missing key, or a value bool.TryParse rejects,
        /// stores false. A JSON true becomes "True" through ToString, which TryParse accepts.
        /// </summary>
        public static void SaveSettings(JObject settings)
        {
            if (settings == null)
            {
                return;
            }

            string color = settings["numberHighlightColor"]?.ToString();
            if (!string.IsNullOrWhiteSpace(color))
            {
                Settings.Default.NumberHighlightColor = color;
            }

            bool includeHeadings;
            bool.TryParse(settings["numberHighlightIncludeHeadings"]?.ToString(), out includeHeadings);
            Settings.Default.NumberHighlightIncludeHeadings = includeHeadings;

            Settings.Default.Save();
        }

        /// <summary>
        /// doc.Content covers the main text story, so headers, footers and other stories are not
        /// scanned; the content range is released here because this method obtained it.
        /// </summary>
        private static int HighlightDocumentMainText(Word.Document doc, int fontColor, bool includeHeadings)
        {
            if (doc == null)
            {
                return 0;
            }

            Word.Range contentRange = doc.Content;
            try
            {
                return HighlightRangeParagraphs(contentRange, fontColor, includeHeadings);
            }
            finally
            {
                if (contentRange != null)
                {
                    try { Marshal.ReleaseComObject(contentRange); } catch { }
                }
            }
        }

        /// <summary>
        /// Word's Paragraphs collection for a range includes paragraphs that only partly overlap
        /// it, so each paragraph is clipped back to sourceRange before scanning. This keeps a
        /// selection that starts mid-paragraph from recoloring text outside it.
        /// </summary>
        private static int HighlightRangeParagraphs(Word.Range sourceRange, int fontColor, bool includeHeadings)
        {
            if (sourceRange == null)
            {
                return 0;
            }

            int highlightedCount = 0;
            Word.Paragraphs paragraphs = null;
            try
            {
                paragraphs = sourceRange.Paragraphs;
                // Count is read once; recoloring text adds or removes no paragraphs, so the
                // 1-based index stays valid for the whole loop.
                int paragraphCount = paragraphs.Count;
                for (int i = 1; i <= paragraphCount; i++)
                {
                    Word.Paragraph paragraph = null;
                    Word.Range paragraphRange = null;
                    try
                    {
                        paragraph = paragraphs[i];
                        paragraphRange = paragraph.Range;
                        // Paragraphs inside tables are skipped whatever the settings say.
                        if (paragraphRange == null || IsInTable(paragraphRange))
                        {
                            continue;
                        }

                        if (!includeHeadings && IsHeadingParagraph(paragraph))
                        {
                            continue;
                        }

                        // Null means the paragraph and the scope do not overlap, for example a
                        // paragraph that ends exactly where the selection starts.
                        Word.Range scanRange = CreateIntersectingRange(sourceRange, paragraphRange);
                        if (scanRange == null)
                        {
                            continue;
                        }

                        try
                        {
                            highlightedCount += HighlightRangeText(scanRange, fontColor);
                        }
                        finally
                        {
                            try { Marshal.ReleaseComObject(scanRange); } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one paragraph is logged and the loop moves on to the next;
                        // the paragraph and its range are still released in the finally.
                        LogHelper.Warning("数字高亮跳过段落: " + ex.Message, ex);
                    }
                    finally
                    {
                        if (paragraphRange != null)
                        {
                            try { Marshal.ReleaseComObject(paragraphRange); } catch { }
                        }
                        try { Marshal.ReleaseComObject(paragraph); } catch { }
                    }
                }
            }
            finally
            {
                if (paragraphs != null)
                {
                    try { Marshal.ReleaseComObject(paragraphs); } catch { }
                }
            }

            return highlightedCount;
        }

        /// <summary>
        /// Match positions in the range's text become document positions by adding range.Start: for
        /// a range starting at 500, a match at index 7 with length 5 recolors positions 507 to 512.
        /// </summary>
        private static int HighlightRangeText(Word.Range range, int fontColor)
        {
            string text = range?.Text;
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            int highlightedCount = 0;
            MatchCollection matches = NumberRegex.Matches(text);
            for (int index = 0; index < matches.Count; index++)
            {
                Match match = matches[index];
                if (!match.Success || match.Length == 0)
                {
                    continue;
                }

                Word.Range matchRange = null;
                try
                {
                    matchRange = range.Duplicate;
                    matchRange.SetRange(range.Start + match.Index, range.Start + match.Index + match.Length);
                    // Numbers inside fields or hyperlinks are left untouched and are not counted.
                    if (WordHelper.RangeContainsFieldsOrHyperlinks(matchRange))
                    {
                        continue;
                    }

                    // The integer from LoadFontColor is cast to WdColor; Word reads it with red in
                    // the low byte, green in the next byte and blue in the third.
                    matchRange.Font.Color = (Word.WdColor)fontColor;
                    highlightedCount++;
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("数字高亮跳过匹配项: " + ex.Message, ex);
                }
                finally
                {
                    if (matchRange != null)
                    {
                        try { Marshal.ReleaseComObject(matchRange); } catch { }
                    }
                }
            }

            return highlightedCount;
        }

        /// <summary>
        /// Returns the overlap of the two ranges as a new range that the caller owns, or null when
        /// they do not overlap or the range cannot be built. Scope 100–250 with target 80–120 gives
        /// 100–120. Scope 100–250 with target 250–300 gives an end of 250, which is not past the
        /// start of 250, so the result is null.
        /// </summary>
        private static Word.Range CreateIntersectingRange(Word.Range scope, Word.Range target)
        {
            if (scope == null || target == null)
            {
                return null;
            }

            int start = Math.Max(scope.Start, target.Start);
            int end = Math.Min(scope.End, target.End);
            if (end <= start)
            {
                return null;
            }

            Word.Range range = null;
            try
            {
                // The target is duplicated so that setting the bounds does not move the
                // paragraph's own range.
                range = target.Duplicate;
                range.SetRange(start, end);
                return range;
            }
            catch
            {
                if (range != null)
                {
                    try { Marshal.ReleaseComObject(range); } catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Word's own within-table information is tried first; if it reports false or throws, the
        /// helper's table check decides.
        /// </summary>
        private static bool IsInTable(Word.Range range)
        {
            try
            {
                if (Convert.ToBoolean(range.get_Information(Word.WdInformation.wdWithInTable)))
                {
                    return true;
                }
            }
            catch
            {
            }

            return WordHelper.IsRangeInTable(range);
        }

        /// <summary>
        /// Outline levels 1 to 9 count as headings. Body text reports a level outside that span,
        /// and any failure reading the level treats the paragraph as normal text.
        /// </summary>
        private static bool IsHeadingParagraph(Word.Paragraph paragraph)
        {
            try
            {
                int outlineLevel = Convert.ToInt32(paragraph.OutlineLevel);
                return outlineLevel >= 1 && outlineLevel <= 9;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds Word's integer color from the stored setting. For "#00FF00", ColorToRgb gives
        /// "0,255,0", and 0 + (255 &lt;&lt; 8) + (0 &lt;&lt; 16) = 65280; the default "255,0,0"
        /// gives 255.
        /// </summary>
        private static int LoadFontColor()
        {
            string value = ColorToRgb(Settings.Default.NumberHighlightColor, DefaultFontColorRgb);
            string[] parts = value.Split(',');
            int red = parts.Length > 0 ? ClampByte(parts[0]) : 255;
            int green = parts.Length > 1 ? ClampByte(parts[1]) : 0;
            int blue = parts.Length > 2 ? ClampByte(parts[2]) : 0;
            return red + (green << 8) + (blue << 16);
        }

        /// <summary>
        /// Accepts rgb(...) or rgba(...) text, or 6- or 8-digit hex with or without '#', and
        /// returns "r,g,b" in decimal, or defaultRgb when nothing fits.
        /// </summary>
        private static string ColorToRgb(string value, string defaultRgb)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultRgb;
            }

            string text = value.Trim();
            if (text.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
            {
                int start = text.IndexOf('(');
                int end = text.IndexOf(')');
                if (start >= 0 && end > start)
                {
                    // Only the first three components are used, so "rgba(10, 20, 300, 0.5)"
                    // becomes "10,20,255" after clamping; the int.TryParse in ClampByte accepts
                    // the surrounding spaces.
                    string[] parts = text.Substring(start + 1, end - start - 1).Split(',');
                    if (parts.Length >= 3)
                    {
                        int red = ClampByte(parts[0]);
                        int green = ClampByte(parts[1]);
                        int blue = ClampByte(parts[2]);
                        return $"{red},{green},{blue}";
                    }
                }
            }

            string normalized = text.TrimStart('#');
            // An 8-digit value keeps its first six digits, so "#FF000080" is read as FF0000.
            // Three-digit short forms such as "#F00" are not expanded and fall back to the
            // default.
            if (normalized.Length == 8)
            {
                normalized = normalized.Substring(0, 6);
            }
            if (normalized.Length != 6)
            {
                return defaultRgb;
            }

            // Convert.ToInt32 with base 16 throws on characters that are not hex digits, such as
            // "GG", and the catch turns that into the default color.
            try
            {
                int red = Convert.ToInt32(normalized.Substring(0, 2), 16);
                int green = Convert.ToInt32(normalized.Substring(2, 2), 16);
                int blue = Convert.ToInt32(normalized.Substring(4, 2), 16);
                return $"{red},{green},{blue}";
            }
            catch
            {
                return defaultRgb;
            }
        }

        private static bool LoadIncludeHeadings()
        {
            return Settings.Default.NumberHighlightIncludeHeadings;
        }

        /// <summary>
        /// Text that is not a number gives 0, and numbers are clamped to 0–255: "-5" becomes 0 and
        /// "300" becomes 255.
        /// </summary>
        private static int ClampByte(string value)
        {
            int number;
            if (!int.TryParse(value, out number))
            {
                return 0;
            }
            return Math.Max(0, Math.Min(255, number));
        }
    }
}
