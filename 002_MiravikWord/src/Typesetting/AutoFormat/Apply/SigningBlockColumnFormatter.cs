/*
 * Rebuilds a contract's party signing block as a two-column layout inside its own continuous
 * section, either from the current selection or from a block found near the end of the document.
 * The entry points collect candidate Paragraph objects. FormatParagraphRange filters them to
 * non-empty main-story paragraphs outside tables, in document order. It then turns them into
 * left/right line pairs, first by text parsing and otherwise by the paragraphs' horizontal page
 * positions. RebuildAsTwoColumnBlock pads the pairs so each pair's two sides take the same number
 * of estimated lines, and replaces the original range. The new text has the left rows, a column
 * break and then the right rows, with section breaks on both sides.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Miravik.Word.Common;
using Microsoft.Office.Interop.Word;
using Word = Microsoft.Office.Interop.Word;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    /// <summary>
    /// 检测不含表格边框的甲乙方签署区并重建为两栏。
    /// </summary>
    public static class SigningBlockColumnFormatter
    {
        /// <summary>
        /// Caps how many main-story, non-table paragraphs are gathered from the document end, and
        /// how far back from the last paragraph the structure-based search looks for the final
        /// signing line.
        /// </summary>
        private const int TailScanParagraphLimit = 80;
        /// <summary>
        /// Caps how many paragraphs, counted back from the last signing-like line, can belong to
        /// the block; with that line at index 50 the backward walk covers indices 50 down to 33.
        /// </summary>
        private const int CandidateParagraphLimit = 18;
        /// <summary>
        /// Character inserted between the left and right rows so Word starts the right rows in the
        /// second text column.
        /// </summary>
        private const char ColumnBreakChar = '\u000E';

        /// <summary>
        /// Returns a failure result instead of throwing; any exception is logged and its message is
        /// put into the failure text.
        /// </summary>
        public static SigningBlockColumnFormatResult FormatSelectionOrDetect(Document doc, Selection selection)
        {
            if (doc == null)
            {
                return SigningBlockColumnFormatResult.Fail("未检测到活动 Word 文档。");
            }

            try
            {
                // Checked before resolving paragraphs so that a selection holding only tables,
                // headers or empty lines fails instead of falling back to tail detection.
                bool hasRealSelection = HasRealSelection(selection);
                var selectedParagraphs = ResolveSelectedParagraphs(selection);
                // The resolved paragraphs are owned by this call and are released in the finally
                // block, whether formatting succeeds or throws.
                if (selectedParagraphs.Count > 0)
                {
                    try
                    {
                        return FormatParagraphRange(doc, selectedParagraphs, true);
                    }
                    finally
                    {
                        ReleaseOwnedParagraphs(selectedParagraphs);
                    }
                }

                // An actual selection with nothing usable is reported as a failure, so it never
                // quietly reformats a different part of the document.
                if (hasRealSelection)
                {
                    return SigningBlockColumnFormatResult.Fail("选区中未找到可处理的正文签署区；表格、页眉页脚和对象内容不会被重建为两栏。");
                }

                // No selection: fall back to searching the end of the document for a block that
                // starts with a party line.
                var detected = DetectTailSigningBlockParagraphs(doc);
                if (detected.Count == 0)
                {
                    return SigningBlockColumnFormatResult.Fail("未自动识别到可分栏的甲乙方签署区。");
                }

                return FormatParagraphRange(doc, detected, false);
            }
            catch (Exception ex)
            {
                LogHelper.Error("AutoFormat 签署区分栏失败", ex);
                return SigningBlockColumnFormatResult.Fail("签署区分栏失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Pipeline entry point: returns the number of pairs rebuilt, or 0 when nothing was
        /// detected, parsing failed or an exception occurred. Both outcomes and skips are reported
        /// through summary.Warnings when a summary is given.
        /// </summary>
        public static int FormatDetectedSigningBlock(Document doc, DocumentStructure structure, FormatSummary summary)
        {
            if (doc == null)
            {
                return 0;
            }

            // 流水线调用必须复用检测阶段已经收集好的候选集合，避免重复扫描全部段落。
            try
            {
                // Uses the structure-based overload, which reads each paragraph's text from the
                // analysis rather than from the document.
                var tail = DetectTailSigningBlockParagraphs(structure);
                if (tail.Count == 0)
                {
                    return 0;
                }

                var result = FormatParagraphRange(doc, tail, false);
                if (result.Success)
                {
                    if (summary != null)
                    {
                        summary.Warnings.Add("已执行签署区分栏，处理 " + result.PairCount + " 组成对字段。");
                    }

                    return result.PairCount;
                }

                // A failure result is passed on as a warning only when it carries a message; the
                // method then falls through and returns 0.
                if (summary != null && !string.IsNullOrWhiteSpace(result.Message))
                {
                    summary.Warnings.Add(result.Message);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are downgraded to a warning so the rest of the pipeline can go on.
                LogHelper.Warning("AutoFormat 流水线签署区分栏跳过：" + ex.Message, ex);
                if (summary != null)
                {
                    summary.Warnings.Add("签署区分栏跳过：" + ex.Message);
                }
            }

            return 0;
        }

        /// <summary>
        /// Shared by both entry points; fromSelection only selects which failure message is
        /// returned and is passed on to the success result.
        /// </summary>
        private static SigningBlockColumnFormatResult FormatParagraphRange(
            Document doc,
            List<Paragraph> paragraphs,
            bool fromSelection)
        {
            // Deduplicates and sorts by range start, so the first and last entries bound the block
            // in document order for the rebuild.
            var filtered = FilterMainStoryParagraphs(paragraphs);
            if (filtered.Count == 0)
            {
                return SigningBlockColumnFormatResult.Fail("未找到可处理的正文签署区段落。");
            }

            List<SigningBlockLinePair> pairs;
            var lines = GetVisibleLines(filtered);
            // Text parsing runs first; the position-based parse runs only when it fails, and it
            // overwrites pairs with its own result.
            if (!SigningBlockTextParser.TryParseLines(lines, out pairs)
                && !TryParseExistingColumns(filtered, out pairs))
            {
                return SigningBlockColumnFormatResult.Fail(fromSelection
                    ? "未能可靠解析选中的签署区，请完整选中甲乙方签署区后再执行。"
                    : "文末内容不像可分栏的甲乙方签署区，已跳过。");
            }

            return RebuildAsTwoColumnBlock(doc, filtered, pairs, fromSelection);
        }

        /// <summary>
        /// Order matters: the width, font size and bounds are read from the original paragraphs
        /// before their range is replaced, because the rebuild overwrites that text.
        /// </summary>
        private static SigningBlockColumnFormatResult RebuildAsTwoColumnBlock(
            Document doc,
            List<Paragraph> paragraphs,
            List<SigningBlockLinePair> pairs,
            bool fromSelection)
        {
            if (doc == null || paragraphs == null || paragraphs.Count == 0 || pairs == null || pairs.Count == 0)
            {
                return SigningBlockColumnFormatResult.Fail("未找到可重建的签署区。");
            }

            var firstParagraph = paragraphs[0];
            var lastParagraph = paragraphs[paragraphs.Count - 1];
            float columnWidth = GetEstimatedColumnWidthPoints(firstParagraph);
            float fontSize = GetParagraphFontSize(firstParagraph);

            List<string> leftRows;
            List<string> rightRows;
            // Pads each pair so both sides take the same number of estimated lines, which keeps
            // each pair's left and right rows level on the page.
            BuildBalancedRows(pairs, columnWidth, fontSize, out leftRows, out rightRows);

            int start = firstParagraph.Range.Start;
            int end = lastParagraph.Range.End;
            // Overwriting the range's Text would discard tables, fields, hyperlinks and shapes, so
            // any such content makes the method give up and leave the text as it is.
            if (!CanRebuildRange(doc, start, end))
            {
                return SigningBlockColumnFormatResult.Fail("签署区包含表格、字段或超链接，已保持原文不作分栏重建。");
            }

            string replacement = BuildTwoColumnText(leftRows, rightRows);
            // Returns the range of the inserted text; the column and paragraph settings below are
            // applied through it.
            var rebuiltRange = ReplaceWithIsolatedContinuousSection(doc, start, end, replacement, firstParagraph);
            ApplyTwoColumnPageSetup(rebuiltRange);
            NormalizeRebuiltParagraphs(rebuiltRange);

            return SigningBlockColumnFormatResult.SuccessResult(pairs.Count, fromSelection);
        }

        /// <summary>
        /// Inserts a continuous section break at start, writes the replacement over the shifted
        /// original range and inserts a second continuous break after it. The section that follows
        /// gets the original column count back. Returns the range from just after the first break
        /// to just before the second.
        /// </summary>
        private static Range ReplaceWithIsolatedContinuousSection(
            Document doc,
            int start,
            int end,
            string replacementText,
            Paragraph sourceParagraph)
        {
            // Read before any break is inserted, while the paragraph still sits in its original
            // section.
            int oldColumnCount = GetSectionColumnCount(sourceParagraph);
            Range sectionInputRange = null;
            Range replacementRange = null;
            Range followingRange = null;
            try
            {
                object insertStart = start;
                object insertEnd = start;
                sectionInputRange = doc.Range(ref insertStart, ref insertEnd);
                object sectionBreak = WdBreakType.wdSectionBreakContinuous;
                // The break is inserted at a collapsed range, so it goes in ahead of the block
                // without overwriting text; the range then expands over it.
                sectionInputRange.InsertBreak(ref sectionBreak);

                // If the range did not expand past start, the break is assumed to take one
                // character, clamped to the content end.
                int replaceStart = sectionInputRange.End;
                if (replaceStart <= start)
                {
                    replaceStart = Math.Min(doc.Content.End, start + 1);
                }

                // The break pushes the old block to the right by the break's length; with start
                // 1000, end 1200 and replaceStart 1001, the block now spans 1001 to 1201.
                int adjustedEnd = end + Math.Max(0, replaceStart - start);
                if (adjustedEnd < replaceStart)
                {
                    adjustedEnd = replaceStart;
                }

                object rebuiltStart = replaceStart;
                object rebuiltEnd = adjustedEnd;
                replacementRange = doc.Range(ref rebuiltStart, ref rebuiltEnd);
                replacementRange.Text = replacementText;

                // The end of the new text is worked out from the string length and clamped to the
                // document content end.
                int followingInsertPos = Math.Min(doc.Content.End, replaceStart + replacementText.Length);
                object followingStart = followingInsertPos;
                object followingEnd = followingInsertPos;
                followingRange = doc.Range(ref followingStart, ref followingEnd);
                object followingSectionBreak = WdBreakType.wdSectionBreakContinuous;
                followingRange.InsertBreak(ref followingSectionBreak);

                // The restore position is just past the second break when the range expanded over
                // it, otherwise one character further, clamped to the content end.
                int restoredPos = followingRange.End > followingInsertPos
                    ? followingRange.End
                    : Math.Min(doc.Content.End, followingInsertPos + 1);
                // Gives the section after the block its original column count back, so later
                // content keeps its old layout.
                RestoreFollowingSectionColumnCount(doc, restoredPos, oldColumnCount);

                // The returned range is not released here; only the working ranges in the finally
                // block are released.
                object outputStart = replaceStart;
                object outputEnd = followingInsertPos;
                return doc.Range(ref outputStart, ref outputEnd);
            }
            finally
            {
                if (followingRange != null)
                {
                    try { Marshal.ReleaseComObject(followingRange); } catch { }
                }

                if (replacementRange != null)
                {
                    try { Marshal.ReleaseComObject(replacementRange); } catch { }
                }

                if (sectionInputRange != null)
                {
                    try { Marshal.ReleaseComObject(sectionInputRange); } catch { }
                }
            }
        }

        /// <summary>
        /// For each pair, adds the two texts and then empty rows to whichever side is estimated
        /// shorter. For example, a left side of 2 estimated lines and a right side of 1 adds one
        /// empty row to the right.
        /// </summary>
        private static void BuildBalancedRows(
            List<SigningBlockLinePair> pairs,
            float columnWidth,
            float fontSize,
            out List<string> leftRows,
            out List<string> rightRows)
        {
            leftRows = new List<string>();
            rightRows = new List<string>();

            foreach (var pair in pairs)
            {
                string leftText = pair.LeftText ?? string.Empty;
                string rightText = pair.RightText ?? string.Empty;
                leftRows.Add(leftText);
                rightRows.Add(rightText);

                // A null or blank side still counts as one line, which matches the single row
                // added for it.
                int leftLines = EstimateWrappedLineCount(leftText, columnWidth, fontSize);
                int rightLines = EstimateWrappedLineCount(rightText, columnWidth, fontSize);
                int maxLines = Math.Max(leftLines, rightLines);

                for (int i = leftLines; i < maxLines; i++)
                {
                    leftRows.Add(string.Empty);
                }

                for (int i = rightLines; i < maxLines; i++)
                {
                    rightRows.Add(string.Empty);
                }
            }
        }

        /// <summary>
        /// Estimates wrapped lines by giving each character a width weight and dividing the total
        /// by characters per line. With a 210-point column and a 12-point font, charsPerLine is
        /// 17.5, so 20 non-ASCII characters (20 units) give ceil(1.14) = 2 lines.
        /// </summary>
        private static int EstimateWrappedLineCount(string text, float columnWidth, float fontSize)
        {
            // Blank text still occupies one row in the output.
            if (string.IsNullOrWhiteSpace(text))
            {
                return 1;
            }

            if (columnWidth <= 0)
            {
                columnWidth = StyleApplier.CentimetersToPoints(7.5);
            }

            // Out-of-range font sizes fall back to 12 points, the same bound and default used by
            // GetParagraphFontSize.
            if (fontSize <= 0 || fontSize > 100)
            {
                fontSize = 12f;
            }

            // 按字号估算中文行宽，保证左右列签署行尽量落到同一逻辑行。
            double charsPerLine = Math.Max(4.0, columnWidth / Math.Max(5.5, fontSize));
            // Weights: whitespace 0.35, other ASCII 0.55, anything else one full unit.
            double units = 0;
            foreach (var ch in text)
            {
                if (char.IsWhiteSpace(ch))
                {
                    units += 0.35;
                }
                else if (ch < 128)
                {
                    units += 0.55;
                }
                else
                {
                    units += 1.0;
                }
            }

            // Never returns less than 1.
            return Math.Max(1, (int)Math.Ceiling(units / charsPerLine));
        }

        /// <summary>
        /// Left rows, then the column break, then right rows; left ["A","B"] and right ["C"] give
        /// "A\rB\r" + ColumnBreakChar + "C\r".
        /// </summary>
        private static string BuildTwoColumnText(List<string> leftRows, List<string> rightRows)
        {
            var sb = new StringBuilder();
            AppendRows(sb, leftRows);
            sb.Append(ColumnBreakChar);
            AppendRows(sb, rightRows);
            return sb.ToString();
        }

        private static void AppendRows(StringBuilder sb, List<string> rows)
        {
            if (rows == null)
            {
                return;
            }

            foreach (var row in rows)
            {
                sb.Append(row ?? string.Empty);
                // Each row ends with a paragraph mark, so every row becomes its own paragraph
                // after the text is replaced.
                sb.Append('\r');
            }
        }

        /// <summary>
        /// Sets the section that holds the range to two columns with no dividing line; failures are
        /// logged and not rethrown, so the text is kept without the column layout.
        /// </summary>
        private static void ApplyTwoColumnPageSetup(Range range)
        {
            if (range == null)
            {
                return;
            }

            PageSetup pageSetup = null;
            TextColumns columns = null;

            try
            {
                pageSetup = range.PageSetup;
                columns = pageSetup == null ? null : pageSetup.TextColumns;

                if (columns == null)
                {
                    return;
                }

                columns.SetCount(2);
                // Turning the dividing line off is optional, so a failure here does not undo the
                // column count.
                try { columns.LineBetween = 0; } catch { }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 设置签署区两栏失败：" + ex.Message, ex);
            }
            finally
            {
                if (columns != null)
                {
                    try { Marshal.ReleaseComObject(columns); } catch { }
                }

                if (pageSetup != null)
                {
                    try { Marshal.ReleaseComObject(pageSetup); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns 1 when the paragraph, its range or its sections cannot be read.
        /// </summary>
        private static int GetSectionColumnCount(Paragraph paragraph)
        {
            try
            {
                if (paragraph != null && paragraph.Range != null && paragraph.Range.Sections != null && paragraph.Range.Sections.Count > 0)
                {
                    return paragraph.Range.Sections[1].PageSetup.TextColumns.Count;
                }
            }
            catch { }

            return 1;
        }

        /// <summary>
        /// Sets the column count of the section at the given position, clamped into the document
        /// content; errors are logged.
        /// </summary>
        private static void RestoreFollowingSectionColumnCount(Document doc, int position, int columnCount)
        {
            if (doc == null || columnCount <= 0)
            {
                return;
            }

            try
            {
                // Clamps the position to 0 through Content.End - 1, so a position past the end
                // still finds the last section.
                int adjustedPos = Math.Min(Math.Max(0, position), Math.Max(0, doc.Content.End - 1));
                object checkStart = adjustedPos;
                object checkEnd = adjustedPos;
                var checkRange = doc.Range(ref checkStart, ref checkEnd);
                if (checkRange.Sections != null && checkRange.Sections.Count > 0)
                {
                    checkRange.Sections[1].PageSetup.TextColumns.SetCount(columnCount);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 恢复签署区后续分栏设置失败：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Resets alignment, indents and spacing on every paragraph of the rebuilt range so rows in
        /// both columns start at the same x and have the same vertical spacing.
        /// </summary>
        private static void NormalizeRebuiltParagraphs(Range range)
        {
            if (range == null)
            {
                return;
            }

            try
            {
                foreach (Paragraph paragraph in range.Paragraphs)
                {
                    if (paragraph == null)
                    {
                        continue;
                    }

                    var format = paragraph.Format;
                    format.Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
                    format.LeftIndent = 0f;
                    format.RightIndent = 0f;
                    format.FirstLineIndent = 0f;
                    format.SpaceBefore = 0f;
                    format.SpaceAfter = 0f;
                    // These two settings have their own catch so a failure on them does not abort
                    // the remaining paragraphs; any other failure stops the loop and is logged.
                    try { format.CharacterUnitFirstLineIndent = 0f; } catch { }
                    try { format.OutlineLevel = WdOutlineLevel.wdOutlineLevelBodyText; } catch { }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 规范签署区段落失败：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the selected paragraphs that are in the main story, outside tables and not
        /// blank, and skips the rest, releasing them as it goes. The caller owns the returned
        /// objects and must release them, as FormatSelectionOrDetect does. On an exception the
        /// paragraphs collected so far are returned.
        /// </summary>
        private static List<Paragraph> ResolveSelectedParagraphs(Selection selection)
        {
            var result = new List<Paragraph>();
            if (selection == null)
            {
                return result;
            }

            try
            {
                // A bare insertion point never counts as a selection here.
                if (selection.Type == WdSelectionType.wdSelectionIP)
                {
                    return result;
                }

                // Works on a duplicate so nothing done here can move the user's selection; the
                // duplicate is released in finally.
                Range range = selection.Range.Duplicate;
                if (range == null)
                {
                    return result;
                }

                if (range.End <= range.Start)
                {
                    try { Marshal.ReleaseComObject(range); } catch { }
                    return result;
                }

                Paragraphs paragraphs = null;
                try
                {
                    paragraphs = range.Paragraphs;
                    int count = paragraphs == null ? 0 : paragraphs.Count;
                    for (int i = 1; i <= count; i++)
                    {
                        var paragraph = paragraphs[i];
                        if (paragraph == null || !IsMainStoryParagraph(paragraph) || IsParagraphInTable(paragraph) || IsParagraphEmpty(paragraph))
                        {
                            if (paragraph != null)
                            {
                                try { Marshal.ReleaseComObject(paragraph); } catch { }
                            }

                            continue;
                        }

                        // Kept paragraphs are not released here; ownership passes to the caller.
                        result.Add(paragraph);
                    }
                }
                finally
                {
                    if (paragraphs != null)
                    {
                        try { Marshal.ReleaseComObject(paragraphs); } catch { }
                    }

                    if (range != null)
                    {
                        try { Marshal.ReleaseComObject(range); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 解析签署区选区失败：" + ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// True only for a non-collapsed, non-insertion-point selection; a COM error counts as no
        /// selection.
        /// </summary>
        private static bool HasRealSelection(Selection selection)
        {
            if (selection == null)
            {
                return false;
            }

            try
            {
                return selection.Type != WdSelectionType.wdSelectionIP && selection.End > selection.Start;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Releases each paragraph and empties the list so released objects cannot be used again
        /// through it.
        /// </summary>
        private static void ReleaseOwnedParagraphs(List<Paragraph> paragraphs)
        {
            if (paragraphs == null)
            {
                return;
            }

            foreach (var paragraph in paragraphs)
            {
                if (paragraph != null)
                {
                    try { Marshal.ReleaseComObject(paragraph); } catch { }
                }
            }

            paragraphs.Clear();
        }

        /// <summary>
        /// Collects up to TailScanParagraphLimit main-story, non-table paragraphs from the end,
        /// blank ones included, and restores their document order. It then finds the last
        /// signing-like line and walks back at most CandidateParagraphLimit paragraphs to the
        /// earliest party line. Returns that span when the parser accepts it as a signing block,
        /// otherwise an empty list.
        /// </summary>
        private static List<Paragraph> DetectTailSigningBlockParagraphs(Document doc)
        {
            var result = new List<Paragraph>();
            if (doc == null)
            {
                return result;
            }

            var visibleParagraphs = new List<Paragraph>();
            Paragraphs all;
            try
            {
                all = doc.Paragraphs;
            }
            catch
            {
                return result;
            }

            int count;
            try
            {
                count = all.Count;
            }
            catch
            {
                return result;
            }

            // 为避免误碰表格落款和文档中部正文，只从文档末尾向前扫描少量正文段落。
            for (int i = count; i >= 1 && visibleParagraphs.Count < TailScanParagraphLimit; i--)
            {
                // A paragraph that cannot be fetched is skipped, so one bad index does not end the
                // scan.
                Paragraph p;
                try
                {
                    p = all[i];
                }
                catch
                {
                    continue;
                }

                if (p != null && IsMainStoryParagraph(p) && !IsParagraphInTable(p))
                {
                    visibleParagraphs.Add(p);
                }
            }

            // The paragraphs were gathered from last to first, so this restores document order for
            // the index arithmetic below.
            visibleParagraphs.Reverse();

            int tailSignatureIndex = -1;
            // Here the list already holds at most TailScanParagraphLimit entries, so this floor is
            // always 0 and the whole list is searched.
            int scanFloor = Math.Max(0, visibleParagraphs.Count - TailScanParagraphLimit);
            for (int i = visibleParagraphs.Count - 1; i >= scanFloor; i--)
            {
                string text = GetParagraphVisibleText(visibleParagraphs[i]);
                if (!string.IsNullOrWhiteSpace(text) && IsPotentialSigningLine(text))
                {
                    tailSignatureIndex = i;
                    break;
                }
            }

            if (tailSignatureIndex < 0)
            {
                return result;
            }

            int candidateStart = -1;
            int floor = Math.Max(0, tailSignatureIndex - CandidateParagraphLimit + 1);
            int signLikeCount = 0;
            // Walking backward, blank lines are skipped and a numbered clause stops the walk. Each
            // party line moves candidateStart earlier, and role, seal or date lines only add to
            // the count. A plain line ends the walk only after two signing-like lines; before
            // that, plain lines such as filled-in names are tolerated.
            for (int i = tailSignatureIndex; i >= floor; i--)
            {
                string text = GetParagraphVisibleText(visibleParagraphs[i]);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                // 遇到正文编号条款时说明已经回到正文而非签署区。
                if (SigningBlockTextParser.IsNumberedClauseLine(text))
                {
                    break;
                }

                if (SigningBlockTextParser.IsSigningBlockStartLine(text))
                {
                    signLikeCount++;
                    candidateStart = i;
                }
                else if (IsPotentialSigningLine(text))
                {
                    signLikeCount++;
                }
                else if (signLikeCount >= 2)
                {
                    // With fewer than two signing-like lines seen, plain text is crossed and the
                    // walk goes on.
                    break;
                }
            }

            if (candidateStart < 0)
            {
                return result;
            }

            // The span includes any blank or plain paragraphs between the earliest party line and
            // the last signing-like line.
            for (int i = candidateStart; i <= tailSignatureIndex; i++)
            {
                result.Add(visibleParagraphs[i]);
            }

            // The final check runs on the soft-return-split lines of the whole span.
            if (!SigningBlockTextParser.LooksLikeSigningBlock(GetVisibleLines(result)))
            {
                result.Clear();
            }

            return result;
        }

        /// <summary>
        /// Same search as the Document overload, run on the pipeline's precomputed analyses, whose
        /// trimmed Text stands in for the paragraph text. Main-story and table filtering are left
        /// to FilterMainStoryParagraphs when the block is formatted.
        /// </summary>
        private static List<Paragraph> DetectTailSigningBlockParagraphs(DocumentStructure structure)
        {
            var result = new List<Paragraph>();
            if (structure == null || structure.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return result;
            }

            // Only analyses outside containers and with a Paragraph object are searched; all of
            // them are kept, so the scan floor below matters here.
            var visibleParagraphs = new List<ParagraphAnalysis>();
            foreach (var paragraph in structure.Paragraphs)
            {
                if (paragraph != null && !paragraph.IsInsideContainer && paragraph.Paragraph != null)
                {
                    visibleParagraphs.Add(paragraph);
                }
            }

            int tailSignatureIndex = -1;
            int scanFloor = Math.Max(0, visibleParagraphs.Count - TailScanParagraphLimit);
            for (int i = visibleParagraphs.Count - 1; i >= scanFloor; i--)
            {
                string text = GetAnalysisVisibleText(visibleParagraphs[i]);
                if (!string.IsNullOrWhiteSpace(text) && IsPotentialSigningLine(text))
                {
                    tailSignatureIndex = i;
                    break;
                }
            }

            if (tailSignatureIndex < 0)
            {
                return result;
            }

            int candidateStart = -1;
            int floor = Math.Max(0, tailSignatureIndex - CandidateParagraphLimit + 1);
            int signLikeCount = 0;
            for (int i = tailSignatureIndex; i >= floor; i--)
            {
                string text = GetAnalysisVisibleText(visibleParagraphs[i]);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (SigningBlockTextParser.IsNumberedClauseLine(text))
                {
                    break;
                }

                if (SigningBlockTextParser.IsSigningBlockStartLine(text))
                {
                    signLikeCount++;
                    candidateStart = i;
                }
                else if (IsPotentialSigningLine(text))
                {
                    signLikeCount++;
                }
                else if (signLikeCount >= 2)
                {
                    break;
                }
            }

            if (candidateStart < 0)
            {
                return result;
            }

            // Analyses are kept until the parser accepts the span, so nothing is added to the
            // result if the check fails.
            var selectedAnalyses = new List<ParagraphAnalysis>();
            for (int i = candidateStart; i <= tailSignatureIndex; i++)
            {
                selectedAnalyses.Add(visibleParagraphs[i]);
            }

            if (!SigningBlockTextParser.LooksLikeSigningBlock(GetVisibleLines(selectedAnalyses)))
            {
                return result;
            }

            foreach (var analysis in selectedAnalyses)
            {
                result.Add(analysis.Paragraph);
            }

            return result;
        }

        /// <summary>
        /// Fallback for a block already laid out side by side as separate paragraphs: each
        /// non-blank paragraph is placed in the left or right column by its horizontal page
        /// position. At least two positioned lines are needed, and a single unreadable position
        /// fails the whole parse.
        /// </summary>
        private static bool TryParseExistingColumns(List<Paragraph> paragraphs, out List<SigningBlockLinePair> pairs)
        {
            pairs = new List<SigningBlockLinePair>();
            if (paragraphs == null || paragraphs.Count < 2)
            {
                return false;
            }

            var visibleLines = new List<ColumnLine>();
            foreach (var paragraph in paragraphs)
            {
                string text = GetParagraphVisibleText(paragraph);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                float x;
                // Any paragraph whose position cannot be read makes the layout unreliable, so the
                // parse is abandoned rather than done on partial data.
                if (!TryGetHorizontalPosition(paragraph, out x))
                {
                    return false;
                }

                visibleLines.Add(new ColumnLine
                {
                    Text = text,
                    X = x,
                    Start = paragraph.Range.Start
                });
            }

            if (visibleLines.Count < 2)
            {
                return false;
            }

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            foreach (var line in visibleLines)
            {
                if (line.X < minX)
                {
                    minX = line.X;
                }

                if (line.X > maxX)
                {
                    maxX = line.X;
                }
            }

            // 如果所有段落的横坐标差异很小，认为不存在可可靠识别的左右两列结构。
            if (maxX - minX < StyleApplier.CentimetersToPoints(2.5))
            {
                // Requires the leftmost and rightmost x to differ by at least 2.5 cm; otherwise
                // everything is treated as one column.
                return false;
            }

            // Splits at the midpoint of the extremes; with x values of 90 and 320 points, the
            // divider is 205 and a line at exactly 205 goes left.
            float divider = (minX + maxX) / 2f;
            var leftLines = new List<string>();
            var rightLines = new List<string>();
            // Sorting by range start keeps each column's lines in reading order before they are
            // paired.
            visibleLines.Sort((a, b) => a.Start.CompareTo(b.Start));
            foreach (var line in visibleLines)
            {
                if (line.X <= divider)
                {
                    leftLines.Add(line.Text);
                }
                else
                {
                    rightLines.Add(line.Text);
                }
            }

            return SigningBlockTextParser.TryPairExistingColumns(leftLines, rightLines, out pairs);
        }

        /// <summary>
        /// Reads the range's x position relative to the page; a negative value or a COM error means
        /// no usable position.
        /// </summary>
        private static bool TryGetHorizontalPosition(Paragraph paragraph, out float x)
        {
            x = 0f;
            if (paragraph == null || paragraph.Range == null)
            {
                return false;
            }

            try
            {
                object value = paragraph.Range.get_Information(WdInformation.wdHorizontalPositionRelativeToPage);
                x = Convert.ToSingle(value);
                return x >= 0f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Drops null, unreadable, blank, non-main-story and table paragraphs, removes duplicates
        /// by range start and returns the rest sorted by start.
        /// </summary>
        private static List<Paragraph> FilterMainStoryParagraphs(List<Paragraph> paragraphs)
        {
            var result = new List<Paragraph>();
            var seen = new HashSet<int>();
            var sortable = new List<KeyValuePair<int, Paragraph>>();

            if (paragraphs == null)
            {
                return result;
            }

            foreach (var paragraph in paragraphs)
            {
                if (paragraph == null)
                {
                    continue;
                }

                Range range;
                try
                {
                    range = paragraph.Range;
                }
                catch
                {
                    continue;
                }

                if (range == null || IsParagraphEmpty(range) || !IsMainStoryParagraph(range) || IsParagraphInTable(range))
                {
                    continue;
                }

                int start;
                try
                {
                    start = range.Start;
                }
                catch
                {
                    continue;
                }
                // Two Paragraph objects with the same start are the same paragraph, so only the
                // first is kept.
                if (seen.Contains(start))
                {
                    continue;
                }

                seen.Add(start);
                sortable.Add(new KeyValuePair<int, Paragraph>(start, paragraph));
            }

            sortable.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var item in sortable)
            {
                result.Add(item.Value);
            }

            return result;
        }

        /// <summary>
        /// Splits each paragraph's visible text at soft returns through the parser and keeps only
        /// non-blank lines, in order.
        /// </summary>
        private static List<string> GetVisibleLines(List<Paragraph> paragraphs)
        {
            var lines = new List<string>();
            if (paragraphs == null)
            {
                return lines;
            }

            foreach (var paragraph in paragraphs)
            {
                var paragraphLines = SigningBlockTextParser.SplitSoftReturnLines(GetParagraphVisibleText(paragraph));
                foreach (var line in paragraphLines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        lines.Add(line);
                    }
                }
            }

            return lines;
        }

        /// <summary>
        /// Same as the Paragraph overload, but reads the analyses' stored text.
        /// </summary>
        private static List<string> GetVisibleLines(List<ParagraphAnalysis> paragraphs)
        {
            var lines = new List<string>();
            if (paragraphs == null)
            {
                return lines;
            }

            foreach (var paragraph in paragraphs)
            {
                var paragraphLines = SigningBlockTextParser.SplitSoftReturnLines(GetAnalysisVisibleText(paragraph));
                foreach (var line in paragraphLines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        lines.Add(line);
                    }
                }
            }

            return lines;
        }

        /// <summary>
        /// Null analyses or null text give an empty string.
        /// </summary>
        private static string GetAnalysisVisibleText(ParagraphAnalysis paragraph)
        {
            return paragraph != null && paragraph.Text != null ? paragraph.Text.Trim() : string.Empty;
        }

        /// <summary>
        /// True for a party line, or for a line containing any listed role, signature or seal
        /// keyword, or containing 年, 月 and 日 together.
        /// </summary>
        private static bool IsPotentialSigningLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return SigningBlockTextParser.IsSigningBlockStartLine(text)
                || text.Contains("法定代表人")
                || text.Contains("授权代表")
                || text.Contains("委托代理人")
                || text.Contains("经办人")
                || text.Contains("签字")
                || text.Contains("签章")
                || text.Contains("盖章")
                || text.Contains("公章")
                || (text.Contains("年") && text.Contains("月") && text.Contains("日"));
        }

        /// <summary>
        /// Any COM error counts as not being in the main story.
        /// </summary>
        private static bool IsMainStoryParagraph(Paragraph paragraph)
        {
            try
            {
                return paragraph != null && IsMainStoryParagraph(paragraph.Range);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only the main text story qualifies, so headers, footers, notes and text frames are
        /// excluded.
        /// </summary>
        private static bool IsMainStoryParagraph(Range range)
        {
            try
            {
                return range != null && range.StoryType == WdStoryType.wdMainTextStory;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A COM error counts as not in a table; callers combine this with the main-story check.
        /// </summary>
        private static bool IsParagraphInTable(Paragraph paragraph)
        {
            try
            {
                return paragraph != null && IsParagraphInTable(paragraph.Range);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsParagraphInTable(Range range)
        {
            try
            {
                return range != null && WordHelper.IsRangeInTable(range);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when the whole start–end range is readable and has no table, field, hyperlink,
        /// inline shape or floating shape; any COM error returns false.
        /// </summary>
        private static bool CanRebuildRange(Document doc, int start, int end)
        {
            if (doc == null || start < 0 || end <= start)
            {
                return false;
            }

            Range range = null;
            try
            {
                object rangeStart = start;
                object rangeEnd = end;
                range = doc.Range(ref rangeStart, ref rangeEnd);
                return !WordHelper.IsRangeInTable(range)
                    && range.Fields.Count == 0
                    && range.Hyperlinks.Count == 0
                    && range.InlineShapes.Count == 0
                    && !HasFloatingShapes(range);
            }
            catch
            {
                return false;
            }
            finally
            {
                if (range != null)
                {
                    try { Marshal.ReleaseComObject(range); } catch { }
                }
            }
        }

        /// <summary>
        /// Unlike the other helpers, a null range or an error is treated as having shapes, so it
        /// blocks the rebuild.
        /// </summary>
        private static bool HasFloatingShapes(Range range)
        {
            try
            {
                return range == null || range.ShapeRange.Count > 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Blank means nothing is left after removing paragraph and cell marks and trimming.
        /// </summary>
        private static bool IsParagraphEmpty(Paragraph paragraph)
        {
            return string.IsNullOrWhiteSpace(GetParagraphVisibleText(paragraph));
        }

        private static bool IsParagraphEmpty(Range range)
        {
            return string.IsNullOrWhiteSpace(GetParagraphVisibleText(range));
        }

        private static string GetParagraphVisibleText(Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return string.Empty;
            }

            try
            {
                return GetParagraphVisibleText(paragraph.Range);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Removes paragraph marks and the table cell marker "\a", then trims, so soft returns
        /// inside the text remain for SplitSoftReturnLines.
        /// </summary>
        private static string GetParagraphVisibleText(Range range)
        {
            if (range == null)
            {
                return string.Empty;
            }

            return (range.Text ?? string.Empty)
                .Replace("\r", string.Empty)
                .Replace("\a", string.Empty)
                .Trim();
        }

        /// <summary>
        /// Estimates one column's width: page width minus both margins, less a 0.8 cm gap, halved.
        /// With a 595-point page and 90-point margins this gives (415 - gap) / 2. A missing
        /// section, a gap at least as wide as the text area or an error falls back to 7.5 cm.
        /// </summary>
        private static float GetEstimatedColumnWidthPoints(Paragraph paragraph)
        {
            try
            {
                if (paragraph != null && paragraph.Range != null && paragraph.Range.Sections != null && paragraph.Range.Sections.Count > 0)
                {
                    var pageSetup = paragraph.Range.Sections[1].PageSetup;
                    float contentWidth = pageSetup.PageWidth - pageSetup.LeftMargin - pageSetup.RightMargin;
                    float gap = StyleApplier.CentimetersToPoints(0.8);
                    if (contentWidth > gap)
                    {
                        return (contentWidth - gap) / 2f;
                    }
                }
            }
            catch { }

            return StyleApplier.CentimetersToPoints(7.5);
        }

        /// <summary>
        /// Reads the font size of the first paragraph; an error or a value outside 0–100, such as
        /// the large value Word returns when a range mixes sizes, gives 12 points.
        /// </summary>
        private static float GetParagraphFontSize(Paragraph paragraph)
        {
            try
            {
                float size = paragraph.Range.Font.Size;
                if (size > 0 && size < 100)
                {
                    return size;
                }
            }
            catch { }

            return 12f;
        }

        /// <summary>
        /// One positioned line for TryParseExistingColumns: trimmed text, page x in points and
        /// range start for sorting.
        /// </summary>
        private class ColumnLine
        {
            public string Text
            {
                get;
                set;
            }

            public float X
            {
                get;
                set;
            }

            public int Start
            {
                get;
                set;
            }
        }
    }
}
