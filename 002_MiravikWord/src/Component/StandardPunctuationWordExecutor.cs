/*
 * Normalizes punctuation in the active Word document, limited to the current selection when there
 * is one and otherwise covering every story range. Execute checks the document and its protection,
 * opens one custom undo record and turns off screen updating, then hands each target range to
 * ProcessRange. ProcessRange handles paragraphs outside tables first and then table cells,
 * clipping each to the target range and applying the edits and superscripts planned by
 * StandardPunctuationNormalizer. Only the whole-document path also rewrites Arabic list number
 * formats that use "、". One shared StandardPunctuationResult collects the counts shown at the end,
 * and COM wrappers obtained along the way are released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Word.Common;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Component
{
    /// <summary>
    /// 在 Word 当前选区或整篇文档执行标点规范化。
    /// </summary>
    public static class StandardPunctuationWordExecutor
    {
        public static void Execute()
        {
            // If WordHandler.Instance is null the null-conditional gives a null wordApp, which the
            // next check turns into a warning.
            Microsoft.Office.Interop.Word.Application wordApp = WordHandler.Instance?.wordApp;
            if (wordApp == null || wordApp.ActiveDocument == null)
            {
                InfoBox.ShowWarning("当前没有可处理的 Word 文档。");
                return;
            }

            // A protected document is refused before any undo record is opened or screen updating
            // is touched, so there is nothing to restore.
            if (wordApp.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowWarning("文档受保护，无法规范标点符号。");
                return;
            }

            StandardPunctuationResult result = new StandardPunctuationResult();
            Selection selection = wordApp.Selection;
            if (selection == null)
            {
                InfoBox.ShowWarning("未检测到活动 Word 选区。");
                return;
            }

            // This flag picks the mode: when true only the selected span is processed, and list
            // templates are left alone; when false every story range of the document is processed.
            bool hadRealSelection = WordOperators.HasRealSelection(selection);
            // These are raw character positions taken before any edit, so finally reselects the
            // same positions even if replacements have changed the text length before them.
            int originalStart = hadRealSelection ? selection.Start : 0;
            int originalEnd = hadRealSelection ? selection.End : 0;
            UndoRecord undoRecord = wordApp.UndoRecord;
            bool customRecordStarted = false;
            // Defaults to true so that if reading ScreenUpdating fails, finally still switches
            // updating back on.
            bool originalScreenUpdating = true;

            try
            {
                // Each setup step has its own try so that one failing step does not stop the
                // others or the processing.
                try
                {
                    originalScreenUpdating = wordApp.ScreenUpdating;
                }
                catch
                {
                }

                try
                {
                    // All edits of the run go into one undo entry, so a single Undo reverts them;
                    // customRecordStarted makes sure EndCustomRecord is only called for a record
                    // that was opened.
                    undoRecord.StartCustomRecord("规范标点符号");
                    customRecordStarted = true;
                }
                catch
                {
                }

                try
                {
                    wordApp.ScreenUpdating = false;
                }
                catch
                {
                }

                if (hadRealSelection)
                {
                    Range targetRange = null;
                    Range selectedRange = null;
                    try
                    {
                        selectedRange = selection.Range;
                        // Processing a duplicate keeps the Selection itself from being moved by
                        // the edits; both wrappers are released even if processing throws.
                        targetRange = selectedRange?.Duplicate;
                        ProcessRange(targetRange, result, false);
                    }
                    finally
                    {
                        if (targetRange != null) try { Marshal.ReleaseComObject(targetRange); } catch { }
                        if (selectedRange != null) try { Marshal.ReleaseComObject(selectedRange); } catch { }
                    }
                }
                else
                {
                    // The enumerator reads each NextStoryRange before yielding, so releasing the
                    // yielded range here does not break the walk to the next one.
                    foreach (Range storyRange in EnumerateStoryRanges(wordApp.ActiveDocument))
                    {
                        try
                        {
                            ProcessRange(storyRange, result, true);
                        }
                        finally
                        {
                            try { Marshal.ReleaseComObject(storyRange); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception that escapes is counted as one failure and reported, but finally
                // still restores the state and the summary below is still shown.
                result.FailedCount++;
                InfoBox.ShowError("规范标点符号失败：" + ex.Message);
            }
            finally
            {
                try
                {
                    // Restore order is screen updating, then the undo record, then the selection,
                    // and each step is guarded on its own so a failure in one does not skip the
                    // rest.
                    wordApp.ScreenUpdating = originalScreenUpdating;
                }
                catch
                {
                }

                if (customRecordStarted)
                {
                    try { undoRecord.EndCustomRecord(); } catch { }
                }

                if (hadRealSelection)
                {
                    try { selection.SetRange(originalStart, originalEnd); } catch { }
                }
            }

            // Runs after an error too, so the summary includes whatever was done before the
            // failure.
            InfoBox.ShowInfo(result.ToSummaryText());
        }

        /// <summary>
        /// 一次性枚举所有故事范围及其后续范围，避免反复从 Document 访问同一个 COM 集合。
        /// </summary>
        private static IEnumerable<Range> EnumerateStoryRanges(Document document)
        {
            // StoryRanges gives the first range of each story type; the inner loop follows
            // NextStoryRange to reach later ranges of the same type, such as headers of further
            // sections.
            foreach (Range current in document.StoryRanges)
            {
                Range storyRange = current;
                while (storyRange != null)
                {
                    Range next = null;
                    try
                    {
                        // The next link is read before yielding because the caller releases the
                        // yielded range once it is done with it; if reading it throws, the chain
                        // for this story type ends after the current range.
                        next = storyRange.NextStoryRange;
                    }
                    catch
                    {
                        next = null;
                    }

                    yield return storyRange;
                    storyRange = next;
                }
            }
        }

        /// <summary>
        /// Works in two passes over the same scope: non-table paragraphs, then the cells of every
        /// table that meets the scope, so table text is handled only by the cell pass.
        /// </summary>
        private static void ProcessRange(Range range, StandardPunctuationResult result, bool allowListTemplateChanges)
        {
            if (range == null) return;

            // True only on the whole-document path; list formats are normalized before any text
            // edits.
            if (allowListTemplateChanges)
            {
                NormalizeListNumberFormats(range, result);
            }

            Paragraphs paragraphs = null;
            try
            {
                paragraphs = range.Paragraphs;
                foreach (Paragraph p in paragraphs)
                {
                    Range pr = null;
                    try
                    {
                        pr = p.Range;
                        // Table paragraphs are skipped here so that each cell is edited once, by
                        // the cell pass with knownTableCell set.
                        if (!IsParagraphRangeInTable(pr))
                        {
                            ProcessIntersectingRange(range, pr, result, false);
                        }
                    }
                    catch
                    {
                        // A failing paragraph is counted and the loop moves on to the next one.
                        result.FailedCount++;
                    }
                    finally
                    {
                        if (pr != null) try { Marshal.ReleaseComObject(pr); } catch { }
                        if (p != null) try { Marshal.ReleaseComObject(p); } catch { }
                    }
                }
            }
            finally
            {
                if (paragraphs != null) try { Marshal.ReleaseComObject(paragraphs); } catch { }
            }

            // The collected tables stay alive for the whole cell pass and are released in the
            // outer finally, even if that pass throws.
            IList<Table> tablesToProcess = GetIntersectingTables(range);
            // Keyed by the trimmed cell's start and end positions, so a cell span met more than
            // once, whichever table led to it, is processed only the first time.
            HashSet<string> processedCellKeys = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                foreach (Table table in tablesToProcess)
                {
                    Range tableRange = null;
                    Cells cells = null;
                    try
                    {
                        tableRange = table.Range;
                        cells = tableRange.Cells;
                        foreach (Cell cell in cells)
                        {
                            try
                            {
                                // A duplicate is used so trimming its end does not change the
                                // cell's own range.
                                Range cellContentRange = cell.Range.Duplicate;
                                try
                                {
                                    // A cell range ends with the end-of-cell marker, one position
                                    // (its text reads "\r\a"). Trimming it keeps edits off the
                                    // marker. A range of one position is an empty cell and is left whole.
                                    if (cellContentRange.End - cellContentRange.Start > 1)
                                    {
                                        cellContentRange.End = cellContentRange.End - 1;
                                    }

                                    string cellKey = cellContentRange.Start + ":" + cellContentRange.End;
                                    // Continue still runs the inner finally, so the duplicate is
                                    // released for skipped cells too.
                                    if (!processedCellKeys.Add(cellKey)) continue;
                                    // Cell edits are clipped to the scope like paragraphs, and
                                    // knownTableCell routes them through TryReplaceKnownCellText.
                                    ProcessIntersectingRange(range, cellContentRange, result, true);
                                }
                                finally
                                {
                                    try { Marshal.ReleaseComObject(cellContentRange); } catch { }
                                }
                            }
                            catch
                            {
                                result.FailedCount++;
                            }
                            finally
                            {
                                if (cell != null) try { Marshal.ReleaseComObject(cell); } catch { }
                            }
                        }
                    }
                    finally
                    {
                        if (cells != null) try { Marshal.ReleaseComObject(cells); } catch { }
                        if (tableRange != null) try { Marshal.ReleaseComObject(tableRange); } catch { }
                    }
                }
            }
            finally
            {
                foreach (Table table in tablesToProcess)
                {
                    if (table != null)
                    {
                        try { Marshal.ReleaseComObject(table); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// 收集与当前范围相交的独立表格。
        /// </summary>
        private static IList<Table> GetIntersectingTables(Range range)
        {
            // Builds the list in two lookups, Range.Tables and then a position-overlap scan of
            // document.Tables; the caller owns and releases every table returned.
            List<Table> tables = new List<Table>();
            if (range == null) return tables;

            Tables rangeTables = null;
            try
            {
                rangeTables = range.Tables;
                for (int i = 1; i <= rangeTables.Count; i++)
                {
                    Table table = rangeTables[i];
                    // A table already in the list has its extra wrapper released right away so
                    // that only one reference per listed entry remains.
                    if (table != null && !tables.Contains(table))
                    {
                        tables.Add(table);
                    }
                    else if (table != null)
                    {
                        try { Marshal.ReleaseComObject(table); } catch { }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (rangeTables != null) try { Marshal.ReleaseComObject(rangeTables); } catch { }
            }

            // 补一层相交判断，以覆盖个别 Range.Tables 不返回但实际与当前范围相交的表格。
            try
            {
                Document document = range.Document;
                // Returning here keeps the tables found by the first lookup.
                if (document == null) return tables;

                Tables documentTables = null;
                try
                {
                    documentTables = document.Tables;
                    for (int i = 1; i <= documentTables.Count; i++)
                    {
                        Table table = documentTables[i];
                        Range tableRange = null;
                        try
                        {
                            tableRange = table.Range;
                            // Overlap test: for range 10–20 a table spanning 15–40 is added (10 <
                            // 40 and 20 > 15), while one spanning 20–30 only touches the range end
                            // (20 > 20 is false) and is not.
                            if (range.Start < tableRange.End && range.End > tableRange.Start && !tables.Contains(table))
                            {
                                tables.Add(table);
                            }
                            else
                            {
                                // Tables that do not overlap, or are already listed, are released
                                // at once because the list will not release them.
                                try { Marshal.ReleaseComObject(table); } catch { }
                            }
                        }
                        finally
                        {
                            if (tableRange != null) try { Marshal.ReleaseComObject(tableRange); } catch { }
                        }
                    }
                }
                finally
                {
                    if (documentTables != null) try { Marshal.ReleaseComObject(documentTables); } catch { }
                }
            }
            catch
            {
            }

            return tables;
        }

        /// <summary>
        /// 段落是否位于表格 Cell 内。优先使用 Range.Information(wdWithInTable)，以兼容文档级段落枚举得到的表格段落。
        /// </summary>
        private static bool IsParagraphRangeInTable(Range range)
        {
            // Asks Word first; if that throws or reports false, WordHelper.IsRangeInTable decides.
            if (range == null) return false;

            try
            {
                object inTable = range.Information[WdInformation.wdWithInTable];
                if (Convert.ToBoolean(inTable)) return true;
            }
            catch
            {
            }

            return WordHelper.IsRangeInTable(range);
        }

        private static void ProcessIntersectingRange(Range scope, Range target, StandardPunctuationResult result, bool knownTableCell = false)
        {
            // Clips the target to the scope: scope 100–200 and paragraph 180–260 give 180–200,
            // while a paragraph starting at 200 gives an empty span and is skipped.
            int start = Math.Max(scope.Start, target.Start);
            int end = Math.Min(scope.End, target.End);
            if (end <= start) return;

            // A duplicate is clipped so the caller's target range keeps its own bounds.
            Range subRange = target.Duplicate;
            try
            {
                subRange.SetRange(start, end);
                ProcessTextRange(subRange, result, knownTableCell);
            }
            finally
            {
                try { Marshal.ReleaseComObject(subRange); } catch { }
            }
        }

        private static void ProcessTextRange(Range range, StandardPunctuationResult result, bool knownTableCell = false)
        {
            if (range == null) return;

            // The text is read once; the plan's offsets are relative to the start of this string.
            string original = range.Text;
            if (string.IsNullOrEmpty(original))
            {
                result.SkippedCount++;
                return;
            }

            // A plan with no changes counts the whole range as one skip, as does an empty range.
            StandardPunctuationPlan plan = StandardPunctuationNormalizer.CreatePlan(original);
            if (!plan.HasChanges)
            {
                result.SkippedCount++;
                return;
            }

            foreach (StandardTextEdit edit in plan.Edits)
            {
                Range target = null;
                try
                {
                    target = range.Duplicate;
                    // Offsets are mapped onto the document by adding them to range.Start: with
                    // range.Start 50, an edit at Start 3 with Length 1 covers 53–54.
                    target.SetRange(range.Start + edit.Start, range.Start + edit.Start + edit.Length);
                    bool replaced = knownTableCell
                        ? TryReplaceKnownCellText(target, range, edit.Replacement)
                        : WordHelper.TryReplaceRangeText(target, edit.Replacement);
                    // A replacement refused by the helper counts as skipped, while an exception
                    // counts as failed.
                    if (replaced)
                        result.ReplacementCount++;
                    else
                        result.SkippedCount++;
                }
                catch
                {
                    result.FailedCount++;
                }
                finally
                {
                    if (target != null) try { Marshal.ReleaseComObject(target); } catch { }
                }
            }

            // Superscripts are applied after all text edits, with the same offset arithmetic.
            foreach (StandardSuperscriptRange superscript in plan.Superscripts)
            {
                Range target = null;
                Font font = null;
                try
                {
                    target = range.Duplicate;
                    target.SetRange(range.Start + superscript.Start, range.Start + superscript.Start + superscript.Length);
                    font = target.Font;
                    // Only a span whose Superscript reads 0 is set and counted, so
                    // already-superscripted or mixed spans are left alone.
                    if (font.Superscript == 0)
                    {
                        font.Superscript = 1;
                        result.SuperscriptCount++;
                    }
                }
                catch
                {
                    result.FailedCount++;
                }
                finally
                {
                    if (font != null) try { Marshal.ReleaseComObject(font); } catch { }
                    if (target != null) try { Marshal.ReleaseComObject(target); } catch { }
                }
            }
        }

        /// <summary>
        /// 匹配阿拉伯数字自动编号（如“1、”）的 ListString。
        /// </summary>
        private static readonly Regex ArabicListStringRegex = new Regex(@"^\d+、$", RegexOptions.Compiled);

        /// <summary>
        /// Edits only a target lying inside the trimmed cell range, and only when that cell
        /// contains no fields or hyperlinks according to WordHelper; every other case returns false
        /// and is counted as a skip.
        /// </summary>
        private static bool TryReplaceKnownCellText(Range target, Range cellContentRange, string replacement)
        {
            if (target == null || cellContentRange == null) return false;
            try
            {
                if (target.Start < cellContentRange.Start || target.End > cellContentRange.End) return false;
                if (WordHelper.RangeContainsFieldsOrHyperlinks(cellContentRange)) return false;
                // A null replacement becomes an empty string, which deletes the target span.
                target.Text = replacement ?? string.Empty;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rewrites the number format of the list level used by each paragraph whose list string is
        /// Arabic digits followed by "、"; each paragraph is fetched by index from one Paragraphs
        /// collection.
        /// </summary>
        private static void NormalizeListNumberFormats(Range range, StandardPunctuationResult result)
        {
            Paragraphs paragraphs = null;
            try
            {
                paragraphs = range.Paragraphs;
                int count = paragraphs == null ? 0 : paragraphs.Count;
                for (int i = 1; i <= count; i++)
                {
                    Paragraph paragraph = null;
                    Range paragraphRange = null;
                    ListFormat listFormat = null;
                    ListTemplate template = null;
                    ListLevel level = null;
                    try
                    {
                        paragraph = paragraphs[i];
                        paragraphRange = paragraph.Range;
                        listFormat = paragraphRange.ListFormat;

                        // 非空 Text 不等于合法 ListFormat；须先校验 ListString，再 ListTemplate。
                        string listString = listFormat == null ? null : listFormat.ListString;
                        // "12、" matches; "一、", "1." and paragraphs without numbering do not, so
                        // only Arabic numbering reaches the template.
                        if (string.IsNullOrEmpty(listString) || !ArabicListStringRegex.IsMatch(listString))
                        {
                            continue;
                        }

                        template = listFormat.ListTemplate;
                        // The level is taken from the paragraph's template at the paragraph's own
                        // level number.
                        level = template.ListLevels[listFormat.ListLevelNumber];

                        // 只有阿拉伯数字编号需要从“1、”规范为“1.”。
                        // 不要按 ListFormat.ListString.Contains("、") 判断，否则会把其他正文段落的自动编号也改掉。
                        if (level != null && !string.IsNullOrEmpty(level.NumberFormat) && level.NumberFormat.Contains("、"))
                        {
                            // The change is made on the list level, not on the paragraph: "%1、"
                            // becomes "%1.", and a later paragraph on the same level no longer
                            // contains "、", so it is not counted again.
                            level.NumberFormat = level.NumberFormat.Replace("、", ".");
                            result.ReplacementCount++;
                        }
                    }
                    catch
                    {
                        // A failing paragraph is counted and the loop continues with the next
                        // index.
                        result.FailedCount++;
                    }
                    finally
                    {
                        // Wrappers are released in the reverse order of their acquisition, each
                        // guarded so one failed release does not skip the rest.
                        if (level != null) try { Marshal.ReleaseComObject(level); } catch { }
                        if (template != null) try { Marshal.ReleaseComObject(template); } catch { }
                        if (listFormat != null) try { Marshal.ReleaseComObject(listFormat); } catch { }
                        if (paragraphRange != null) try { Marshal.ReleaseComObject(paragraphRange); } catch { }
                        if (paragraph != null) try { Marshal.ReleaseComObject(paragraph); } catch { }
                    }
                }
            }
            catch
            {
                result.FailedCount++;
            }
            finally
            {
                if (paragraphs != null) try { Marshal.ReleaseComObject(paragraphs); } catch { }
            }
        }
    }
}
