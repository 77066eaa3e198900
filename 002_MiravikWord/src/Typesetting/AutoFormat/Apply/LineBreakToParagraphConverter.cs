/*
 * Turns manual line breaks (U+000B) in the main text story into real paragraph marks. Scanning
 * splits the range at simple tables, meaning tables with no fields or hyperlinks, where breaks are
 * only counted as preserved. Elsewhere it walks paragraphs character by character and collects the
 * absolute position of each break. Conversion then handles those positions from last to first, so
 * deleting one character and inserting a paragraph mark never shifts a position still waiting.
 * Breaks in tables, in outline-level or list paragraphs, or covered by fields or hyperlinks are
 * kept and counted as preserved, and temporary COM objects are released explicitly.
 */
using System;
using System.Collections.Generic;
using Miravik.Common;
using Miravik.Word.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Microsoft.Office.Interop.Word;
using System.Runtime.InteropServices;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    public static class LineBreakToParagraphConverter
    {
        /// <summary>
        /// Uses the whole document content. If reading it throws, an empty result is returned and
        /// the summary is not touched.
        /// </summary>
        public static AbnormalLineBreakResult ConvertDocumentMainParagraphs(Document doc, FormatSummary summary = null)
        {
            AbnormalLineBreakResult result = new AbnormalLineBreakResult();
            if (doc == null)
                return result;

            Range content;
            try
            {
                content = doc.Content;
            }
            catch
            {
                return result;
            }

            result = ConvertRangeMainParagraphs(content);
            result.ApplyToSummary(summary);
            return result;
        }

        public static AbnormalLineBreakResult ConvertRangeMainParagraphs(Range range)
        {
            AbnormalLineBreakResult result = new AbnormalLineBreakResult();
            // Headers, footers, footnotes and other stories are skipped entirely and return zero
            // counts.
            if (!IsMainTextRange(range))
                return result;

            int preservedTableBreaks;
            List<int> positions = FindManualLineBreakPositions(range, out preservedTableBreaks);
            // Breaks in simple tables count as preserved even when no convertible break exists.
            result.Preserved = preservedTableBreaks;
            if (positions.Count == 0)
                return result;

            // The positions are sorted in descending order. For breaks at 10 and 50, position 50
            // is converted first, so the break at 10 still addresses the same character
            // afterwards.
            positions.Sort(delegate(int a, int b) { return b.CompareTo(a); });
            foreach (int position in positions)
            {
                FormatPipelineSupport.PumpMessagesIfDue();
                Paragraph paragraph = TryResolveParagraph(range.Document, position);
                if (paragraph == null)
                    continue;

                // Levels 1 to 9 are Word's outline levels and body text lies outside that range,
                // so only paragraphs without an outline level are split.
                int outlineLevel = DocumentStructureAnalyzer.SafeGetParagraphOutlineLevel(paragraph);
                if (IsInTable(paragraph) || (outlineLevel >= 1 && outlineLevel <= 9))
                {
                    result.Preserved++;
                    continue;
                }

                // Refusals inside the conversion, such as list paragraphs or fields, also count as
                // preserved. Converted plus Preserved therefore covers the counted table breaks
                // and every collected position that resolved to a paragraph.
                if (TryConvertOneLineBreak(paragraph, position))
                    result.ConvertedToParagraph++;
                else
                    result.Preserved++;
            }

            return result;
        }

        private static bool IsMainTextRange(Range range)
        {
            if (range == null)
                return false;
            try
            {
                return range.StoryType == WdStoryType.wdMainTextStory;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This overload is for callers that want positions only; the table-break count is
        /// discarded.
        /// </summary>
        internal static List<int> FindManualLineBreakPositions(Range scope)
        {
            int ignoredTableBreaks;
            return FindManualLineBreakPositions(scope, out ignoredTableBreaks);
        }

        /// <summary>
        /// Returns the absolute document positions of candidate breaks in ascending scan order, and
        /// reports breaks inside simple tables through the out count. A quick text check avoids all
        /// per-paragraph walking when the scope has no break. Scanning alternates between three
        /// kinds of segment: the gap before each merged table span as normal text, the span itself
        /// as a simple table, and the remainder after the last span. Cancellation is rethrown;
        /// other errors are logged and whatever positions were gathered so far are returned.
        /// </summary>
        internal static List<int> FindManualLineBreakPositions(Range scope, out int preservedTableBreaks)
        {
            preservedTableBreaks = 0;
            List<int> positions = new List<int>();
            if (scope == null)
                return positions;

            try
            {
                string scopeText = scope.Text ?? string.Empty;
                if (scopeText.IndexOf('\u000B') < 0)
                    return positions;

                int scopeStart = scope.Start;
                int scopeEnd = scope.End;
                int nextNormalStart = scopeStart;

                foreach (int[] tableRange in CollectSimpleTableRanges(scope, scopeStart, scopeEnd))
                {
                    if (nextNormalStart < tableRange[0])
                        ScanRange(scope, nextNormalStart, tableRange[0], false, positions, ref preservedTableBreaks);

                    ScanRange(scope, tableRange[0], tableRange[1], true, positions, ref preservedTableBreaks);
                    nextNormalStart = tableRange[1];
                }

                if (nextNormalStart < scopeEnd)
                    ScanRange(scope, nextNormalStart, scopeEnd, false, positions, ref preservedTableBreaks);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 换行符转回车扫描失败:" + ex.Message, ex);
            }

            return positions;
        }

        /// <summary>
        /// Collects table spans clipped to the scope, keeping only tables whose range has no fields
        /// and no hyperlinks; a table that throws is skipped and does not stop the collection.
        /// Spans are sorted by start, and overlapping or touching spans are merged so the caller
        /// can walk them as disjoint segments. For example, [100,200] and [180,260] become
        /// [100,260], while [300,400] stays separate.
        /// </summary>
        private static List<int[]> CollectSimpleTableRanges(Range scope, int scopeStart, int scopeEnd)
        {
            List<int[]> tableRanges = new List<int[]>();
            try
            {
                Tables tables = scope.Tables;
                foreach (Table table in tables)
                {
                    FormatPipelineSupport.PumpMessagesIfDue();
                    try
                    {
                        Range tableRange = table.Range;
                        int start = Math.Max(scopeStart, tableRange.Start);
                        int end = Math.Min(scopeEnd, tableRange.End);
                        if (start < end && tableRange.Fields.Count == 0 && tableRange.Hyperlinks.Count == 0)
                            tableRanges.Add(new int[] { start, end });
                    }
                    catch
                    {
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }

            tableRanges.Sort(delegate(int[] left, int[] right) { return left[0].CompareTo(right[0]); });
            List<int[]> merged = new List<int[]>();
            foreach (int[] secondTableRange in tableRanges)
            {
                if (merged.Count > 0 && secondTableRange[0] <= merged[merged.Count - 1][1])
                    merged[merged.Count - 1][1] = Math.Max(merged[merged.Count - 1][1], secondTableRange[1]);
                else
                    merged.Add(secondTableRange);
            }

            return merged;
        }

        private static void ScanRange(Range scope, int scopeStart, int scopeEnd, bool simpleTable, List<int> positions, ref int preservedTableBreaks)
        {
            // Works on a copy so the caller's scope range never moves; the copy is released in the
            // finally block.
            Range scopeSlice = scope.Duplicate;
            try
            {
                scopeSlice.SetRange(scopeStart, scopeEnd);

                // Inside a simple table span, breaks are only counted and never collected for
                // conversion.
                if (simpleTable)
                {
                    preservedTableBreaks += CountManualLineBreaks(scopeSlice.Text);
                    return;
                }

                foreach (Paragraph paragraph in scopeSlice.Paragraphs)
                {
                    FormatPipelineSupport.PumpMessagesIfDue();
                    Range paragraphRange = null;
                    try
                    {
                        paragraphRange = paragraph.Range.Duplicate;
                        string paragraphText = paragraphRange.Text ?? string.Empty;
                        if (paragraphText.IndexOf('\u000B') < 0)
                            continue;

                        int paragraphStart = paragraphRange.Start;
                        int paragraphEnd = paragraphRange.End;
                        // A paragraph can extend past the slice, for example one that starts in a
                        // gap and runs on into a table span. It is clipped to the slice and its
                        // text is read again, because the part outside the slice is scanned with
                        // the neighbouring segment.
                        int slicedStart = Math.Max(scopeStart, paragraphStart);
                        int slicedEnd = Math.Min(scopeEnd, paragraphEnd);
                        if (slicedStart >= slicedEnd)
                            continue;

                        if (slicedStart != paragraphStart || slicedEnd != paragraphEnd)
                        {
                            paragraphRange.SetRange(slicedStart, slicedEnd);
                            paragraphText = paragraphRange.Text ?? string.Empty;
                        }
                        if (paragraphText.IndexOf('\u000B') < 0)
                            continue;

                        // A table paragraph with no fields or hyperlinks of its own is counted
                        // like a simple table, even when its table was excluded earlier. Table
                        // paragraphs that do have fields or hyperlinks fall through and are
                        // collected, and the in-table check during conversion later keeps them.
                        bool simpleTableParagraph = false;
                        try
                        {
                            simpleTableParagraph = WordHelper.IsRangeInTable(paragraphRange) &&
                                paragraphRange.Fields.Count == 0 &&
                                paragraphRange.Hyperlinks.Count == 0;
                        }
                        catch
                        {
                        }
                        if (simpleTableParagraph)
                        {
                            preservedTableBreaks += CountManualLineBreaks(paragraphText);
                            continue;
                        }

                        foreach (Range chars in paragraphRange.Characters)
                        {
                            FormatPipelineSupport.PumpMessagesIfDue();
                            if (chars.Text != "\u000B")
                                continue;

                            int absolutePosition = chars.Start;
                            // Only breaks wholly inside the clipped slice are recorded, so no
                            // position is collected twice across segments.
                            if (absolutePosition < slicedStart || chars.End > slicedEnd)
                                continue;

                            positions.Add(absolutePosition);
                        }
                    }
                    finally
                    {
                        ReleaseOwnedComObject(paragraphRange);
                    }
                }
            }
            finally
            {
                ReleaseOwnedComObject(scopeSlice);
            }
        }

        /// <summary>
        /// Counts U+000B characters; null text counts as zero.
        /// </summary>
        internal static int CountManualLineBreaks(string text)
        {
            int count = 0;
            string safeText = text ?? string.Empty;
            for (int index = 0; index < safeText.Length; index++)
            {
                if (safeText[index] == '\u000B')
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Resolves the paragraph that contains the one-character range at the position. It returns
        /// null when the position is out of range or Word throws, and only the temporary range is
        /// released, so the returned paragraph remains usable.
        /// </summary>
        private static Paragraph TryResolveParagraph(Document doc, int absolutePosition)
        {
            if (doc == null)
                return null;

            Range pointRange = null;
            try
            {
                object start = absolutePosition;
                object end = absolutePosition + 1;
                pointRange = doc.Range(ref start, ref end);
                return pointRange.Paragraphs[1];
            }
            catch
            {
                return null;
            }
            finally
            {
                ReleaseOwnedComObject(pointRange);
            }
        }

        private static bool IsInTable(Paragraph paragraph)
        {
            if (paragraph == null)
                return false;

            try
            {
                return WordHelper.IsRangeInTable(paragraph.Range);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the single break at the position with a paragraph mark. The character is
        /// deleted, the range is collapsed to where it was, and a paragraph mark is inserted there,
        /// so the text after the break starts a new paragraph. List paragraphs and breaks covered
        /// by a field or hyperlink are left alone and reported as not converted.
        /// </summary>
        private static bool TryConvertOneLineBreak(Paragraph paragraph, int absolutePosition)
        {
            if (paragraph == null)
                return false;

            if (StyleApplier.ParagraphParticipatesInWordList(paragraph))
                return false;

            Range scopedRange = null;
            Fields fields = null;
            Hyperlinks hyperlinks = null;
            try
            {
                scopedRange = paragraph.Range.Duplicate;
                scopedRange.SetRange(absolutePosition, absolutePosition + 1);
                fields = scopedRange.Fields;
                hyperlinks = scopedRange.Hyperlinks;
                if (fields.Count > 0 || hyperlinks.Count > 0)
                    return false;

                object missing = System.Type.Missing;
                scopedRange.Delete(ref missing, ref missing);
                object collapseStart = WdCollapseDirection.wdCollapseStart;
                scopedRange.Collapse(ref collapseStart);
                scopedRange.InsertParagraphAfter();
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 换行符转回车失败:" + ex.Message, ex);
                return false;
            }
            finally
            {
                ReleaseOwnedComObject(scopedRange);
            }
        }

        /// <summary>
        /// Release failures are swallowed so that cleanup never masks the caller's result.
        /// </summary>
        private static void ReleaseOwnedComObject(object value)
        {
            if (value == null)
                return;

            try
            {
                Marshal.ReleaseComObject(value);
            }
            catch
            {
            }
        }
    }
}
