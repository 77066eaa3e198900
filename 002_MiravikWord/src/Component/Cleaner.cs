/*
 * Provides one-click cleanup commands for a Word document through Office interop: header bottom
 * borders, header or footer text, leading and inner spaces, empty paragraphs, Markdown markers,
 * blank pages after tables, and page or section breaks. Every public command first returns on a
 * null document and refuses a protected one. Before editing, it saves the user's ScreenUpdating
 * value, opens a custom undo record so its edits undo as one step, and turns screen updating off.
 * The edits run over sections or paragraphs inside per-item try blocks that log or skip failures
 * and release each COM object in finally. Afterwards screen updating is restored and the undo
 * record closed, commands that track the selection put it back at its saved offsets, and an
 * InfoBox reports the result.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.Word.Common;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    public static partial class Cleaner
    {
        /// <summary>
        /// Clears the bottom border of every paragraph in the primary, first-page and even-page
        /// headers of every section, then reports how many borders were turned off.
        /// </summary>
        public static void RemoveHeaderBottomBorder(Word.Document doc)
        {
            if (doc == null)
            {
                return;
            }

            // Checked before any Word state is touched, so the early return leaves nothing to
            // restore.
            if (doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法删除页眉横线。", "yellow", 2000);
                return;
            }

            var app = doc.Application;
            // All three header slots are visited in each section; a slot that yields no range or
            // no paragraphs is skipped below.
            var headerRanges = new[]
            {
                Word.WdHeaderFooterIndex.wdHeaderFooterPrimary,
                Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage,
                Word.WdHeaderFooterIndex.wdHeaderFooterEvenPages,
            };

            // Keys of header stories already processed, in the form StoryType:Start:End, for
            // example wdPrimaryHeaderStory:0:15; ordinal comparison suffices because the keys are
            // built from enum names and integers.
            var processed = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            int removedCount = 0;
            // UndoRecord is fetched once so the same object starts and ends the custom record.
            var undoRecord = app.UndoRecord;
            bool customUndoStarted = false;
            // Defaults to true, so if reading ScreenUpdating fails, the finally block turns screen
            // updating back on rather than leaving it off.
            bool originalScreenUpdating = true;

            Word.Sections sections = null;

            try
            {
                // Each setup step has its own empty catch so that a failure in one step does not
                // block the others or the cleanup itself.
                try
                {
                    originalScreenUpdating = app.ScreenUpdating;
                }
                catch
                {
                }

                // Groups every border change into one undo entry named after this command;
                // customUndoStarted is set only after the call succeeds, so EndCustomRecord is
                // called only for a record that was actually opened.
                try
                {
                    undoRecord.StartCustomRecord("删除页眉下划线");
                    customUndoStarted = true;
                }
                catch
                {
                }

                // Turned off only after the original value is saved, so the finally block can put
                // it back; hiding redraws avoids a repaint for each border change.
                try
                {
                    app.ScreenUpdating = false;
                }
                catch
                {
                }

                // Sections is kept in a variable so the finally block can release it; Word
                // collections are one-based, hence the loop from 1 to Count.
                sections = doc.Sections;
                int sectionCount = sections.Count;
                for (int sectionIndex = 1; sectionIndex <= sectionCount; sectionIndex++)
                {
                    Word.Section section = null;

                    try
                    {
                        section = sections[sectionIndex];

                        foreach (var rangeIndex in headerRanges)
                        {
                            Word.HeaderFooter hf = null;
                            Word.Range range = null;
                            Word.Paragraphs paragraphs = null;

                            try
                            {
                                hf = section.Headers[rangeIndex];
                                // The null-conditional access guards a null HeaderFooter from the
                                // indexer, in which case the slot is skipped like one with no
                                // range.
                                range = hf?.Range;
                                if (range == null)
                                {
                                    continue;
                                }

                                paragraphs = range.Paragraphs;
                                if (paragraphs == null || paragraphs.Count == 0)
                                {
                                    continue;
                                }

                                // A header whose story type and span match one already seen is
                                // skipped, so identical stories reached through several sections
                                // or slots are walked only once.
                                string rangeKey = range.StoryType + ":" + range.Start + ":" + range.End;
                                if (!processed.Add(rangeKey))
                                {
                                    continue;
                                }

                                // Count is read once before the loop; only border properties
                                // change inside it, so the paragraph list keeps its length.
                                int paragraphCount = paragraphs.Count;
                                for (int i = 1; i <= paragraphCount; i++)
                                {
                                    Word.Paragraph paragraph = null;
                                    Word.Border border = null;

                                    try
                                    {
                                        paragraph = paragraphs[i];
                                        // Only the bottom border is read and cleared; top, left
                                        // and right borders stay as they are.
                                        border = paragraph.Format.Borders[Word.WdBorderType.wdBorderBottom];
                                        // Paragraphs without a bottom line are skipped without
                                        // counting, so removedCount counts only borders that this
                                        // call actually turned off.
                                        if (border == null || border.LineStyle == Word.WdLineStyle.wdLineStyleNone)
                                        {
                                            continue;
                                        }

                                        border.LineStyle = Word.WdLineStyle.wdLineStyleNone;
                                        removedCount++;
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure on one paragraph is logged, and the loop moves
                                        // on to the next paragraph of the same header.
                                        LogHelper.Warn("删除页眉横线时跳过一个段落：" + ex.Message);
                                    }
                                    finally
                                    {
                                        // Border is released before paragraph, each in its own
                                        // try, so one failed release does not skip the other.
                                        try
                                        {
                                            if (border != null)
                                            {
                                                System.Runtime.InteropServices.Marshal.ReleaseComObject(border);
                                            }
                                        }
                                        catch
                                        {
                                        }

                                        try
                                        {
                                            if (paragraph != null)
                                            {
                                                System.Runtime.InteropServices.Marshal.ReleaseComObject(paragraph);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure while reading a header slot skips only that slot; the
                                // remaining slots and sections still run.
                                LogHelper.Warn("删除页眉横线时跳过一个页眉范围：" + ex.Message);
                            }
                            finally
                            {
                                // Paragraphs, range and header are released in reverse order of
                                // acquisition, whether the slot was processed, left by continue,
                                // or failed.
                                try
                                {
                                    if (paragraphs != null)
                                    {
                                        System.Runtime.InteropServices.Marshal.ReleaseComObject(paragraphs);
                                    }
                                }
                                catch
                                {
                                }

                                try
                                {
                                    if (range != null)
                                    {
                                        System.Runtime.InteropServices.Marshal.ReleaseComObject(range);
                                    }
                                }
                                catch
                                {
                                }

                                try
                                {
                                    if (hf != null)
                                    {
                                        System.Runtime.InteropServices.Marshal.ReleaseComObject(hf);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Releases the section after its three slots on every path out of the
                        // section body.
                        try
                        {
                            if (section != null)
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(section);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    // Restores the value saved at the start, or true if reading it failed.
                    app.ScreenUpdating = originalScreenUpdating;
                }
                catch
                {
                }

                // Closes the record only if it was opened, so all border changes made so far undo
                // in one step even if the loop ended early.
                if (customUndoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    if (sections != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(sections);
                    }
                }
                catch
                {
                }
            }

            // removedCount sums changed paragraphs across all headers of all sections.
            if (removedCount > 0)
            {
                InfoBox.ShowInfoBox(string.Format("已删除 {0} 条页眉横线。", removedCount), "blue", 2000);
            }
            else
            {
                InfoBox.ShowInfoBox("未发现可删除的页眉横线。", "blue", 2000);
            }
        }

        /// <summary>
        /// Empties the text of every distinct, non-blank footer story in the document and reports
        /// how many were cleared.
        /// </summary>
        public static void RemoveAllFooters(Word.Document doc)
        {
            if (doc == null)
            {
                return;
            }

            if (doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法删除页脚。", "yellow", 2000);
                return;
            }

            // Protection is already checked above so the user gets a message; the helper checks
            // again and would return 0 silently.
            int removedCount = ClearAllHeaderFooters(doc, false, "删除所有页脚");
            InfoBox.ShowInfoBox(string.Format("已清除 {0} 个页脚内容。", removedCount), "blue", 2000);
        }

        /// <summary>
        /// Header counterpart of RemoveAllFooters; the same helper runs with isHeader set to true.
        /// </summary>
        public static void RemoveAllHeaders(Word.Document doc)
        {
            if (doc == null)
            {
                return;
            }

            if (doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法删除页眉。", "yellow", 2000);
                return;
            }

            int removedCount = ClearAllHeaderFooters(doc, true, "删除所有页眉");
            InfoBox.ShowInfoBox(string.Format("已清除 {0} 个页眉内容。", removedCount), "blue", 2000);
        }

        /// <summary>
        /// Sets the text of each distinct, non-blank header or footer story to an empty string and
        /// returns how many were cleared. isHeader picks Headers or Footers, and undoName labels
        /// the single undo entry. Returns 0 for a null or protected document without showing a
        /// message.
        /// </summary>
        private static int ClearAllHeaderFooters(Word.Document doc, bool isHeader, string undoName)
        {
            if (doc == null || doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                return 0;
            }

            var app = doc.Application;
            int removedCount = 0;
            // Keys of stories already cleared, built as StoryType:Start:End, so a story reached
            // through more than one section or slot is cleared and counted once.
            var processed = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            var headerFooterIndexes = new[]
            {
                Word.WdHeaderFooterIndex.wdHeaderFooterPrimary,
                Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage,
                Word.WdHeaderFooterIndex.wdHeaderFooterEvenPages,
            };

            var undoRecord = app.UndoRecord;
            bool customUndoStarted = false;
            bool originalScreenUpdating = true;

            try
            {
                try
                {
                    originalScreenUpdating = app.ScreenUpdating;
                }
                catch
                {
                }

                try
                {
                    undoRecord.StartCustomRecord(undoName);
                    customUndoStarted = true;
                }
                catch
                {
                }

                try
                {
                    app.ScreenUpdating = false;
                }
                catch
                {
                }

                // doc.Sections is read for Count and again for each index; the loop covers
                // sections 1 through Count.
                int sectionCount = doc.Sections.Count;
                for (int sectionIndex = 1; sectionIndex <= sectionCount; sectionIndex++)
                {
                    Word.Section section = null;
                    try
                    {
                        section = doc.Sections[sectionIndex];
                        foreach (var index in headerFooterIndexes)
                        {
                            Word.HeaderFooter target = null;
                            Word.Range range = null;

                            try
                            {
                                // Both collections are indexed by the same three slot values, so
                                // one loop serves both headers and footers.
                                target = isHeader ? section.Headers[index] : section.Footers[index];
                                range = target?.Range;
                                // Whitespace-only text, such as a lone paragraph mark, is treated
                                // as empty, so an already blank slot adds nothing to the count.
                                if (range == null || string.IsNullOrWhiteSpace(range.Text))
                                {
                                    continue;
                                }

                                string rangeKey = range.StoryType + ":" + range.Start + ":" + range.End;
                                if (!processed.Add(rangeKey))
                                {
                                    continue;
                                }

                                // Assigning an empty string replaces the whole story text; the
                                // count rises only if the assignment does not throw.
                                range.Text = string.Empty;
                                removedCount++;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warn("清除" + (isHeader ? "页眉" : "页脚") + "时跳过一个范围：" + ex.Message);
                            }
                            finally
                            {
                                try
                                {
                                    if (range != null)
                                    {
                                        System.Runtime.InteropServices.Marshal.ReleaseComObject(range);
                                    }
                                }
                                catch
                                {
                                }

                                try
                                {
                                    if (target != null)
                                    {
                                        System.Runtime.InteropServices.Marshal.ReleaseComObject(target);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    finally
                    {
                        try
                        {
                            if (section != null)
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(section);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    app.ScreenUpdating = originalScreenUpdating;
                }
                catch
                {
                }

                if (customUndoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }
            }

            // The count covers stories whose text assignment succeeded; slots that failed are
            // logged and not counted.
            return removedCount;
        }

        /// <summary>
        /// Strips runs of ASCII, ideographic and no-break spaces from the start of each paragraph,
        /// or from the start of its selected part when a real selection exists. Afterwards it
        /// restores the original selection and reports how many paragraphs changed.
        /// </summary>
        public static void RemoveLeadingSpaces(Word.Document doc)
        {
            if (doc == null)
            {
                return;
            }

            if (doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法删除段落前空格。", "yellow", 2000);
                return;
            }

            var app = doc.Application;
            // A Selection is required even without a real selection, because its offsets are saved
            // and restored around the edits.
            if (app == null || app.Selection == null)
            {
                return;
            }

            var selection = app.Selection;
            // Start and end are saved before any edit because replacing range text can move or
            // collapse the selection; they are reapplied in the finally block.
            int originalSelectionStart = selection.Start;
            int originalSelectionEnd = selection.End;
            // hasRealSelection decides which paragraphs are visited and whether each one is
            // clipped to the selection.
            bool hasRealSelection = WordOperators.HasRealSelection(selection);
            Word.Range selectionRange = null;
            Word.Paragraphs paragraphs = null;

            // With a selection, only the paragraphs of the selected range are visited; otherwise
            // every paragraph of the main text is.
            if (hasRealSelection)
            {
                selectionRange = selection.Range;
                paragraphs = selectionRange.Paragraphs;
            }
            else
            {
                paragraphs = doc.Paragraphs;
            }

            int modifiedCount = 0;
            var undoRecord = app.UndoRecord;
            bool customUndoStarted = false;
            bool originalScreenUpdating = true;

            try
            {
                try
                {
                    originalScreenUpdating = app.ScreenUpdating;
                }
                catch
                {
                }

                try
                {
                    undoRecord.StartCustomRecord("删除段落前空格");
                    customUndoStarted = true;
                }
                catch
                {
                }

                try
                {
                    app.ScreenUpdating = false;
                }
                catch
                {
                }

                // Count is read once; the cleaned text keeps each paragraph mark, so the index
                // goes on pointing at the same paragraph after earlier paragraphs are edited.
                int paragraphCount = paragraphs.Count;
                for (int i = 1; i <= paragraphCount; i++)
                {
                    Word.Paragraph paragraph = null;
                    Word.Range workingRange = null;

                    try
                    {
                        paragraph = paragraphs[i];
                        // The working range is the whole paragraph or its overlap with the
                        // selection; null means the paragraph lies outside the selection and is
                        // skipped.
                        workingRange = GetParagraphWorkingRange(paragraph, selection, hasRealSelection);
                        if (workingRange == null)
                        {
                            continue;
                        }

                        // Paragraphs for which WordHelper reports a table, fields or hyperlinks
                        // are left as they are.
                        if (WordHelper.IsRangeInTable(workingRange) || WordHelper.RangeContainsFieldsOrHyperlinks(workingRange))
                        {
                            continue;
                        }

                        string text = workingRange.Text;
                        // Only a run at the very start of the working range is removed, and tabs
                        // are not part of the class. For example, two ideographic spaces before
                        // Text and a paragraph mark leave just Text and the mark. When the
                        // selection starts mid-paragraph, the anchor is the selection start, not
                        // the paragraph start.
                        string cleaned = Regex.Replace(text, @"^[\u0020\u3000\u00A0]+", "");
                        // A paragraph counts only if its text changed and
                        // WordHelper.TryReplaceRangeText reports success.
                        if (cleaned != text && WordHelper.TryReplaceRangeText(workingRange, cleaned))
                        {
                            modifiedCount++;
                        }
                    }
                    finally
                    {
                        // The working range is a fresh duplicate owned by this loop, so it is
                        // released here along with the paragraph.
                        try
                        {
                            if (workingRange != null)
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(workingRange);
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (paragraph != null)
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(paragraph);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    app.ScreenUpdating = originalScreenUpdating;
                }
                catch
                {
                }

                if (customUndoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // Puts the selection back at the saved character offsets; they are not shifted
                    // to account for characters removed before them.
                    selection.SetRange(originalSelectionStart, originalSelectionEnd);
                }
                catch
                {
                }

                try
                {
                    if (selectionRange != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(selectionRange);
                    }
                }
                catch
                {
                }

                try
                {
                    if (paragraphs != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(paragraphs);
                    }
                }
                catch
                {
                }
            }

            // The count is shown even when it is zero.
            InfoBox.ShowInfoBox(string.Format("已删除 {0} 个段落前的空格，建议使用“首行缩进”代替空格缩进。", modifiedCount), "blue", 2500);
        }

        /// <summary>
        /// Removes runs of ASCII, ideographic and no-break spaces that do not sit next to an ASCII
        /// letter, within each target paragraph or its selected part, and reports how many
        /// paragraphs changed.
        /// </summary>
        public static void RemoveInnerSpaces(Word.Document doc)
        {
            if (doc == null)
            {
                return;
            }

            if (doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法删除段落内部空格。", "yellow", 2000);
                return;
            }

            var app = doc.Application;
            if (app == null)
            {
                return;
            }

            var sel = app.Selection;
            if (sel == null)
            {
                return;
            }

            int originalSelectionStart = sel.Start;
            int originalSelectionEnd = sel.End;
            // Paragraphs come from WordHelper.GetTargetParagraphs in both cases; hasRealSelection
            // is still used below to clip each paragraph to the selection.
            var selectedParagraphs = WordHelper.GetTargetParagraphs(doc, sel);
            bool hasRealSelection = WordOperators.HasRealSelection(sel);
            int modifiedCount = 0;
            var undoRecord = app.UndoRecord;
            bool customUndoStarted = false;
            bool originalScreenUpdating = true;

            try
            {
                try
                {
                    originalScreenUpdating = app.ScreenUpdating;
                }
                catch
                {
                }

                try
                {
                    undoRecord.StartCustomRecord("删除段落内部空格");
                    customUndoStarted = true;
                }
                catch
                {
                }

                try
                {
                    app.ScreenUpdating = false;
                }
                catch
                {
                }

                int paraCount = selectedParagraphs.Count;
                for (int pi = 1; pi <= paraCount; pi++)
                {
                    Word.Paragraph para = null;
                    Word.Range workingRange = null;

                    try
                    {
                        para = selectedParagraphs[pi];
                        workingRange = GetParagraphWorkingRange(para, sel, hasRealSelection);
                        if (workingRange == null)
                        {
                            continue;
                        }

                        if (WordHelper.IsRangeInTable(workingRange) || WordHelper.RangeContainsFieldsOrHyperlinks(workingRange))
                        {
                            continue;
                        }

                        string text = workingRange.Text;
                        // A run is removed when neither the character before it nor the character
                        // after it is an ASCII letter, so gaps between English words stay. For
                        // example, 中 文 English words becomes 中文 English words: the space between 中
                        // and 文 goes, while the space before E and the one after h stay. Digits
                        // are not letters, so 1 2 becomes 12, and spaces at the start of the range
                        // are removed as well.
                        string cleaned = Regex.Replace(
                            text,
                            @"(?<![A-Za-z])[\u0020\u3000\u00A0]+(?![A-Za-z])",
                            "");
                        if (cleaned != text && WordHelper.TryReplaceRangeText(workingRange, cleaned))
                        {
                            modifiedCount++;
                        }
                    }
                    finally
                    {
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(workingRange);
                        }
                        catch
                        {
                        }
                        try
                        {
                            if (para != null)
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(para);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    app.ScreenUpdating = originalScreenUpdating;
                }
                catch
                {
                }

                if (customUndoStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    if (selectedParagraphs != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(selectedParagraphs);
                    }
                }
                catch
                {
                }
            }

            try
            {
                // Placed after the try/finally, so it runs only when no exception left the loop.
                sel.SetRange(originalSelectionStart, originalSelectionEnd);
            }
            catch
            {
            }

            InfoBox.ShowInfoBox(string.Format("已处理 {0} 个段落中的非英文间空格。", modifiedCount), "blue", 2500);
        }

        /// <summary>
        /// Returns a new Range over the paragraph, clipped to its overlap with the selection when
        /// hasRealSelection is true. Returns null when the paragraph is null, when there is no
        /// overlap, or when any COM call fails. The caller owns the returned range and releases it.
        /// </summary>
        private static Word.Range GetParagraphWorkingRange(Word.Paragraph paragraph, Word.Selection selection, bool hasRealSelection)
        {
            if (paragraph == null)
            {
                return null;
            }

            Word.Range paragraphRange = null;
            Word.Range workingRange = null;

            try
            {
                paragraphRange = paragraph.Range;
                // Duplicate gives an independent range, so SetRange below moves only the working
                // copy, and paragraphRange can be released on its own.
                workingRange = paragraphRange.Duplicate;

                if (hasRealSelection)
                {
                    // Overlap of the two spans: paragraph 10 to 30 with selection 25 to 50 gives
                    // 25 to 30, while selection 40 to 50 gives start 40 and end 30.
                    int start = Math.Max(paragraphRange.Start, selection.Start);
                    int end = Math.Min(paragraphRange.End, selection.End);
                    // An empty or negative overlap, including a paragraph that only touches the
                    // selection edge, leaves nothing to edit, so the copy is released and null
                    // returned.
                    if (end <= start)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(workingRange);
                        return null;
                    }

                    workingRange.SetRange(start, end);
                }

                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(paragraphRange);
                }
                catch
                {
                }

                paragraphRange = null;
                return workingRange;
            }
            catch
            {
                // On failure, any partly obtained ranges are released and null is returned, so
                // callers treat an error like a paragraph outside the selection.
                if (paragraphRange != null)
                {
                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(paragraphRange);
                    }
                    catch
                    {
                    }
                }

                if (workingRange != null)
                {
                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(workingRange);
                    }
                    catch
                    {
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// True only when the hyperlink range lies inside the selection, bounds inclusive:
        /// selection 10 to 40 contains a link at 12 to 20 but not one at 35 to 45. Null arguments
        /// or any COM error give false.
        /// </summary>
        private static bool IsHyperlinkFullyContainedInSelection(Word.Hyperlink hyperlink, Word.Selection selection)
        {
            if (hyperlink == null || selection == null)
            {
                return false;
            }

            Word.Range hyperlinkRange = null;
            try
            {
                hyperlinkRange = hyperlink.Range;
                return hyperlinkRange != null &&
                       selection.Start <= hyperlinkRange.Start &&
                       selection.End >= hyperlinkRange.End;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (hyperlinkRange != null)
                {
                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(hyperlinkRange);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Deletes paragraphs whose text is only whitespace, in the target paragraphs or the whole
        /// document. It leaves paragraphs in tables, paragraphs with fields or hyperlinks, and the
        /// final paragraph alone, then reports how many were deleted.
        /// </summary>
        public static void RemoveEmptyParagraphs(Word.Document doc)
        {
            if (doc == null)
            {
                return;
            }

            if (doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法删除空白段落。", "yellow", 2000);
                return;
            }

            var app = doc.Application;
            if (app == null)
            {
                return;
            }

            var sel = app.Selection;
            if (sel == null)
            {
                return;
            }

            int originalSelectionStart = sel.Start;
            int originalSelectionEnd = sel.End;
            // Without a real selection, every paragraph of the main text is considered.
            Word.Paragraphs paras = WordOperators.HasRealSelection(sel)
                ? WordHelper.GetTargetParagraphs(doc, sel)
                : doc.Paragraphs;

            int deletedCount = 0;
            bool customUndoStarted = false;
            bool originalScreenUpdating = true;

            try
            {
                try
                {
                    originalScreenUpdating = app.ScreenUpdating;
                }
                catch
                {
                }

                try
                {
                    app.UndoRecord.StartCustomRecord("删除空白段落");
                    customUndoStarted = true;
                }
                catch
                {
                }

                try
                {
                    app.ScreenUpdating = false;
                }
                catch
                {
                }

                // Count and contentEnd are both taken before any deletion; the backward walk keeps
                // them valid for the paragraphs not yet visited.
                int paraCount = paras.Count;
                int contentEnd;
                Word.Range contentRange = null;
                try
                {
                    // doc.Content spans the main story, so its End is where the final paragraph
                    // ends.
                    contentRange = doc.Content;
                    contentEnd = contentRange.End;
                }
                finally
                {
                    if (contentRange != null)
                    {
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(contentRange);
                        }
                        catch
                        {
                        }
                    }
                }

                // Iterates from last to first so that deleting paragraph pi does not shift the
                // indexes or positions of paragraphs 1 to pi minus 1, which are still to be
                // checked.
                for (int pi = paraCount; pi >= 1; pi--)
                {
                    Word.Paragraph para = null;
                    Word.Range paraRange = null;

                    try
                    {
                        para = paras[pi];
                        paraRange = para.Range;
                        if (WordHelper.IsRangeInTable(paraRange) || WordHelper.RangeContainsFieldsOrHyperlinks(paraRange))
                        {
                            continue;
                        }

                        if (paraRange.End >= contentEnd)
                        {
                            // 跳过文档末尾永保存在的 end-of-story 段落
                            continue;
                        }

                        string pt = paraRange.Text;
                        // Matches text made only of whitespace and an optional carriage return,
                        // such as a space before the paragraph mark or a bare mark; .NET \s
                        // already covers ideographic and no-break spaces, so any other character
                        // keeps the paragraph.
                        if (Regex.IsMatch(pt, @"^[\s\u3000\u00A0]*\r?$"))
                        {
                            // Deleting the whole paragraph range removes its mark too; the count
                            // rises only if Delete does not throw.
                            paraRange.Delete();
                            deletedCount++;
                        }
                    }
                    finally
                    {
                        if (paraRange != null)
                        {
                            try
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(paraRange);
                            }
                            catch
                            {
                            }
                        }

                        try
                        {
                            if (para != null)
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(para);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    app.ScreenUpdating = originalScreenUpdating;
                }
                catch
                {
                }

                if (customUndoStarted)
                {
                    try
                    {
                        app.UndoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    if (paras != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(paras);
                    }
                }
                catch
                {
                }
            }

            try
            {
                sel.SetRange(originalSelectionStart, originalSelectionEnd);
            }
            catch
            {
            }

            InfoBox.ShowInfoBox(string.Format("已删除 {0} 个空白段落。", deletedCount), "blue", 2000);
        }

        /// <summary>
        /// Strips common Markdown syntax from each target paragraph or its selected part: heading
        /// hashes, list bullets, code-fence lines, inline code backticks, and bold and italic
        /// asterisks. Reports how many paragraphs changed.
        /// </summary>
        public static void RemoveMarkdownMarkers(Word.Document doc)
        {
            if (doc == null)
            {
                return;
            }

            if (doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法删除 Markdown 标记。", "yellow", 2000);
                return;
            }

            var app = doc.Application;
            // Without an application or selection, nothing runs and no message is shown.
            var sel = app == null ? null : app.Selection;
            if (sel == null)
            {
                return;
            }

            int originalSelectionStart = sel.Start;
            int originalSelectionEnd = sel.End;
            bool hasRealSelection = WordOperators.HasRealSelection(sel);
            // Same choice as in RemoveEmptyParagraphs: the helper's target paragraphs with a
            // selection, the whole main text otherwise.
            Word.Paragraphs paraList = hasRealSelection
                ? WordHelper.GetTargetParagraphs(doc, sel)
                : doc.Paragraphs;

            int modifiedCount = 0;
            bool customUndoStarted = false;
            bool originalScreenUpdating = true;

            try
            {
                try
                {
                    originalScreenUpdating = app.ScreenUpdating;
                }
                catch
                {
                }

                try
                {
                    app.UndoRecord.StartCustomRecord("删除 Markdown 标记");
                    customUndoStarted = true;
                }
                catch
                {
                }

                try
                {
                    app.ScreenUpdating = false;
                }
                catch
                {
                }

                int paraCount = paraList.Count;
                for (int pi = 1; pi <= paraCount; pi++)
                {
                    Word.Paragraph para = null;
                    Word.Range workingRange = null;

                    try
                    {
                        para = paraList[pi];
                        workingRange = GetParagraphWorkingRange(para, sel, hasRealSelection);
                        if (workingRange == null)
                        {
                            continue;
                        }

                        if (WordHelper.IsRangeInTable(workingRange) || WordHelper.RangeContainsFieldsOrHyperlinks(workingRange))
                        {
                            continue;
                        }

                        string original = workingRange.Text;
                        string cleaned = original;

                        // Heading marker: up to six leading hashes and the whitespace after them,
                        // so ## Title becomes Title. With (?m), ^ also matches after a line feed
                        // inside the range text.
                        cleaned = Regex.Replace(cleaned, @"(?m)^\s{0,}#{1,6}\s*", "");
                        // List bullet: a leading -, * or + is removed only when whitespace follows
                        // it, so - item becomes item but -5 stays.
                        cleaned = Regex.Replace(cleaned, @"(?m)^\s*[-\*\+]\s+", "");
                        // Code fence: a line of ``` with an optional tag is removed along with its
                        // carriage return, so a paragraph holding only ```csharp becomes an empty
                        // string.
                        cleaned = Regex.Replace(cleaned, @"(?m)^\s*```[^\r\n]*\r?$", "");
                        // Inline code: the backticks go and the text between them stays, so `x =
                        // 1` becomes x = 1.
                        cleaned = Regex.Replace(cleaned, @"`([^`]*)`", "$1");
                        // Bold is handled before italic; the lazy match pairs each ** with the
                        // nearest following one, so **a** and **b** becomes a and b.
                        cleaned = Regex.Replace(cleaned, @"\*\*(.*?)\*\*", "$1");
                        // Italic: remaining single asterisks are paired lazily, so *it* becomes
                        // it, while a lone asterisk with no partner stays.
                        cleaned = Regex.Replace(cleaned, @"\*(.*?)\*", "$1");

                        // Ordinal comparison detects any change; the count rises only if
                        // TryReplaceRangeText also reports success.
                        if (!string.Equals(cleaned, original, StringComparison.Ordinal) &&
                            WordHelper.TryReplaceRangeText(workingRange, cleaned))
                        {
                            modifiedCount++;
                        }
                    }
                    finally
                    {
                        try
                        {
                            if (workingRange != null)
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(workingRange);
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (para != null)
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(para);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    app.ScreenUpdating = originalScreenUpdating;
                }
                catch
                {
                }

                if (customUndoStarted)
                {
                    try
                    {
                        app.UndoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    sel.SetRange(originalSelectionStart, originalSelectionEnd);
                }
                catch
                {
                }

                try
                {
                    if (paraList != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(paraList);
                    }
                }
                catch
                {
                }
            }

            InfoBox.ShowInfoBox("已删除 " + modifiedCount + " 个段落中的 Markdown 标记。", "blue", 2000);
        }

        /// <summary>
        /// Counts the tables first and, if there are any, calls TrailingBlankPageCleaner.Clean
        /// inside one undo entry, then reports how many clean-up operations it made. Errors from
        /// reading the tables or from the cleaner are logged and shown rather than thrown. After
        /// the null checks, the selection is restored on every path.
        /// </summary>
        public static void RemoveBlankPageAfterTable(Word.Document doc)
        {
            if (doc == null)
            {
                return;
            }

            if (doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法删除表后空白页。", "yellow", 2000);
                return;
            }

            var app = doc.Application;
            if (app == null)
            {
                return;
            }

            var sel = app.Selection;
            if (sel == null)
            {
                return;
            }

            int originalSelectionStart = sel.Start;
            int originalSelectionEnd = sel.End;

            try
            {
                // Tables is needed only for its count and is released before any editing starts.
                Word.Tables tables = null;
                bool hasTables = false;
                try
                {
                    tables = doc.Tables;
                    hasTables = tables.Count > 0;
                }
                finally
                {
                    try
                    {
                        if (tables != null)
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(tables);
                        }
                    }
                    catch
                    {
                    }
                }

                // This return still passes through the outer finally, so the selection is
                // restored, but no undo record has been opened.
                if (!hasTables)
                {
                    InfoBox.ShowInfoBox("文档中无表格，无需删除空白页。", "blue", 2000);
                    return;
                }

                bool customUndoStarted = false;
                bool originalScreenUpdating = true;

                try
                {
                    try
                    {
                        originalScreenUpdating = app.ScreenUpdating;
                    }
                    catch
                    {
                    }

                    try
                    {
                        app.UndoRecord.StartCustomRecord("删除表后空白页");
                        customUndoStarted = true;
                    }
                    catch
                    {
                    }

                    try
                    {
                        app.ScreenUpdating = false;
                    }
                    catch
                    {
                    }

                    // All editing is delegated to TrailingBlankPageCleaner.Clean; its return value
                    // chooses only the message text and colour.
                    int modifiedCount = Miravik.Word.Typesetting.AutoFormat.Apply.TrailingBlankPageCleaner.Clean(doc);

                    InfoBox.ShowInfoBox(
                        modifiedCount > 0
                            ? "已清理表格后的文末空白页，清理操作 " + modifiedCount + " 处。"
                            : "未发现需要清理的表格后空白页。",
                        modifiedCount > 0 ? "blue" : "yellow",
                        3000);
                }
                finally
                {
                    try
                    {
                        app.ScreenUpdating = originalScreenUpdating;
                    }
                    catch
                    {
                    }

                    if (customUndoStarted)
                    {
                        try
                        {
                            app.UndoRecord.EndCustomRecord();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached after the inner finally has already restored screen updating and closed
                // the undo record.
                Miravik.Common.LogHelper.Warn("删除表后空白页失败: " + ex.Message);
                InfoBox.ShowInfoBox("删除表后空白页失败：" + ex.Message, "red", 3000);
            }
            finally
            {
                try
                {
                    sel.SetRange(originalSelectionStart, originalSelectionEnd);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// ^m is Word's Find code for a manual page break; every occurrence is replaced with
        /// nothing.
        /// </summary>
        public static void RemovePageBreaks(Word.Document doc)
        {
            if (doc == null)
            {
                return;
            }

            RemoveAllBreaks(doc, "^m", "删除分页符", "已删除文档中的所有分页符。");
        }

        /// <summary>
        /// ^b is Word's Find code for a section break; every occurrence is replaced with nothing.
        /// </summary>
        public static void RemoveSectionBreaks(Word.Document doc)
        {
            if (doc == null)
            {
                return;
            }

            RemoveAllBreaks(doc, "^b", "删除分节符", "已删除文档中的所有分节符。");
        }

        /// <summary>
        /// Replaces every match of a Word Find code in the main text with an empty string in one
        /// ReplaceAll, inside one undo entry, and shows successMessage once the replace returns.
        /// undoName also prefixes the failure messages.
        /// </summary>
        private static void RemoveAllBreaks(Word.Document doc, string findText, string undoName, string successMessage)
        {
            if (doc == null || doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法删除分页符或分节符。", "yellow", 2000);
                return;
            }

            var app = doc.Application;
            var sel = app == null ? null : app.Selection;
            if (app == null || sel == null)
            {
                InfoBox.ShowInfoBox("未检测到活动 Word 窗口。", "yellow", 2000);
                return;
            }

            int originalSelectionStart = sel.Start;
            int originalSelectionEnd = sel.End;

            try
            {
                bool customUndoStarted = false;
                bool originalScreenUpdating = true;

                try
                {
                    try
                    {
                        originalScreenUpdating = app.ScreenUpdating;
                    }
                    catch
                    {
                    }

                    try
                    {
                        app.UndoRecord.StartCustomRecord(undoName);
                        customUndoStarted = true;
                    }
                    catch
                    {
                    }

                    try
                    {
                        app.ScreenUpdating = false;
                    }
                    catch
                    {
                    }

                    Word.Range rng = null;
                    Word.Range searchRange = null;
                    try
                    {
                        rng = doc.Content;
                        // Find runs on a duplicate, so any change Find makes to the searched range
                        // leaves rng spanning the full content.
                        searchRange = rng.Duplicate;
                        var f = searchRange.Find;
                        try
                        {
                            // Formatting criteria are cleared on both sides so that Find settings
                            // left over in the Word session do not narrow the match or restyle the
                            // replacement.
                            f.ClearFormatting();
                            f.Text = findText;
                            f.Replacement.ClearFormatting();
                            f.Replacement.Text = string.Empty;
                            // Every argument except Replace is Type.Missing, so Word uses the Text
                            // and Replacement.Text set above; wdReplaceAll replaces every
                            // occurrence in one call.
                            f.Execute(
                                FindText: Type.Missing,
                                MatchCase: Type.Missing,
                                MatchWholeWord: Type.Missing,
                                MatchWildcards: Type.Missing,
                                MatchSoundsLike: Type.Missing,
                                MatchAllWordForms: Type.Missing,
                                Forward: Type.Missing,
                                Wrap: Type.Missing,
                                Format: Type.Missing,
                                ReplaceWith: Type.Missing,
                                Replace: Word.WdReplace.wdReplaceAll);
                        }
                        finally
                        {
                            try
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(f);
                            }
                            catch
                            {
                            }
                        }
                    }
                    finally
                    {
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(searchRange);
                        }
                        catch
                        {
                        }

                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(rng);
                        }
                        catch
                        {
                        }
                    }
                }
                finally
                {
                    try
                    {
                        app.ScreenUpdating = originalScreenUpdating;
                    }
                    catch
                    {
                    }

                    if (customUndoStarted)
                    {
                        try
                        {
                            app.UndoRecord.EndCustomRecord();
                        }
                        catch
                        {
                        }
                    }
                }

                // Shown once Execute returns without an exception; the number of replacements is
                // not read.
                InfoBox.ShowInfoBox(successMessage, "blue", 2000);
            }
            catch (Exception ex)
            {
                // undoName also serves as the operation name in the log entry and the red message.
                Miravik.Common.LogHelper.Warn(undoName + "失败: " + ex.Message);
                InfoBox.ShowInfoBox(undoName + "失败：" + ex.Message, "red", 3000);
            }
            finally
            {
                try
                {
                    sel.SetRange(originalSelectionStart, originalSelectionEnd);
                }
                catch
                {
                }
            }
        }
    }
}
