/*
 * Lays out signature paragraphs at the right side of the page body. SignatureFormatter takes
 * paragraphs either from the user's selection or from the name and date indexes of a
 * DocumentStructure analysis. It drops table, field, hyperlink, picture and blank paragraphs and
 * adjusts the blank paragraphs above the block toward three. It then trims edge whitespace and
 * measures each line with GDI+. Finally it asks SignatureLayoutMath for each left indent, so the
 * longest line ends short of the right margin and shorter lines sit centred under it. Paragraphs
 * gathered from the selection are released by FormatSelectionOrDetect once formatting ends, and
 * each run is reported as a SignatureFormatResult.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Word;
using Miravik.Common;
using Miravik.Word.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    /// <summary>
    /// 落款排版算法：左缩进 = 正文栏宽度 - 最长行文本宽度 - 预留尾部半角空格宽度；
    /// 较短的行在此基础上按与最长行的宽度差居中。
    /// </summary>
    public static class SignatureLayoutMath
    {
        /// <summary>
        /// Indent = content width − longest line − trailingSpaces × character width, clamped to
        /// zero; for example 450 − 200 − 3 × 6 = 232 pt. Returns 0 when the content width is zero
        /// or negative, or when the result is NaN or infinite. Negative inputs are treated as zero,
        /// while NaN inputs pass the &lt; 0 checks and are caught by the final NaN test.
        /// </summary>
        public static float CalculateLeftIndentPoints(
            float contentWidthPoints,
            float maxTextWidthPoints,
            float averageCharacterWidthPoints,
            int trailingSpaces)
        {
            if (contentWidthPoints <= 0f)
                return 0f;

            if (maxTextWidthPoints < 0f)
                maxTextWidthPoints = 0f;

            if (averageCharacterWidthPoints < 0f)
                averageCharacterWidthPoints = 0f;

            if (trailingSpaces < 0)
                trailingSpaces = 0;

            float reservedTrailingSpaceWidth = averageCharacterWidthPoints * trailingSpaces;
            float leftIndent = contentWidthPoints - maxTextWidthPoints - reservedTrailingSpaceWidth;
            if (float.IsNaN(leftIndent) || float.IsInfinity(leftIndent))
                return 0f;

            return Math.Max(0f, leftIndent);
        }

        /// <summary>
        /// Same as the six-argument overload with no no-wrap safety margin.
        /// </summary>
        public static float CalculateCenteredLineLeftIndentPoints(
            float contentWidthPoints,
            float maxTextWidthPoints,
            float lineTextWidthPoints,
            float averageCharacterWidthPoints,
            int trailingSpaces)
        {
            return CalculateCenteredLineLeftIndentPoints(
                contentWidthPoints,
                maxTextWidthPoints,
                lineTextWidthPoints,
                averageCharacterWidthPoints,
                trailingSpaces,
                0f);
        }

        public static float CalculateCenteredLineLeftIndentPoints(
            float contentWidthPoints,
            float maxTextWidthPoints,
            float lineTextWidthPoints,
            float averageCharacterWidthPoints,
            int trailingSpaces,
            float noWrapSafetyWidthPoints)
        {
            if (lineTextWidthPoints < 0f)
                lineTextWidthPoints = 0f;

            if (noWrapSafetyWidthPoints < 0f)
                noWrapSafetyWidthPoints = 0f;

            float baseLeftIndent = CalculateLeftIndentPoints(
                contentWidthPoints,
                maxTextWidthPoints + noWrapSafetyWidthPoints,
                averageCharacterWidthPoints,
                trailingSpaces);
            // The centring offset uses the unpadded longest width; a line wider than that gives a
            // negative offset, which is clamped to zero so the line takes the base indent.
            float visualCenterAdjustment = (maxTextWidthPoints - lineTextWidthPoints) * 0.5f;
            if (float.IsNaN(visualCenterAdjustment) || float.IsInfinity(visualCenterAdjustment))
                visualCenterAdjustment = 0f;

            return Math.Max(0f, baseLeftIndent + Math.Max(0f, visualCenterAdjustment));
        }
    }

    public static class SignatureFormatter
    {
        /// <summary>
        /// Number of blank paragraphs that should separate the signature block from the content
        /// above it.
        /// </summary>
        private const int RequiredBlankParagraphsBeforeSignature = 3;
        /// <summary>
        /// Count of space widths reserved after the longest line; it also scales the no-wrap safety
        /// margin.
        /// </summary>
        private const int TrailingReservedSpaces = 3;

        /// <summary>
        /// Formats the selected paragraphs if any are eligible. Otherwise, when there is no real
        /// selection, it runs a structure analysis with signature, cover and dual-column detection
        /// enabled and formats the detected single signature block. Any exception is logged and
        /// returned as a failed result carrying its message.
        /// </summary>
        public static SignatureFormatResult FormatSelectionOrDetect(Document doc, Selection selection)
        {
            if (doc == null)
                return SignatureFormatResult.Fail("未检测到活动 Word 文档。");

            try
            {
                // Checked up front so that a non-empty selection with no eligible paragraphs can
                // later be told apart from a bare cursor.
                bool hasRealSelection = HasRealSelection(selection);
                List<Paragraph> selectionParagraphs = ResolveSelectedSignatureParagraphs(selection);
                if (selectionParagraphs.Count > 0)
                {
                    try
                    {
                        int formattedCount = FormatSignatureParagraphs(selectionParagraphs, true);
                        return SignatureFormatResult.SuccessResult(formattedCount, true);
                    }
                    finally
                    {
                        // These Paragraph objects came from a Paragraphs collection and belong to
                        // this path, so they are released even if formatting throws.
                        ReleaseOwnedParagraphs(selectionParagraphs);
                    }
                }

                // A real selection that yields nothing ends in failure instead of falling through
                // to whole-document detection, so a selection is never silently replaced by the
                // detected block.
                if (hasRealSelection)
                    return SignatureFormatResult.Fail("选区中未找到可处理的正文落款段落；表格、字段、超链接和图片内容不会按落款重排。");

                FormatOptions options = new FormatOptions
                {
                    DetectSignature = true,
                    DetectCover = true,
                    DetectDualSignatureColumns = true
                };

                DocumentStructure structure = DocumentStructureAnalyzer.Analyze(doc, options);
                int detectedCount = FormatDetectedSignatureBlock(doc, structure);
                if (detectedCount <= 0)
                    return SignatureFormatResult.Fail("未自动识别到可排版的普通落款。");

                return SignatureFormatResult.SuccessResult(detectedCount, false);
            }
            catch (Exception ex)
            {
                LogHelper.Error("AutoFormat 落款排版失败", ex);
                return SignatureFormatResult.Fail("落款排版失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Returns 0 without touching the document unless the analysis lists signature name or date
        /// paragraphs and the block's layout kind is None or Single. Candidates from both index
        /// lists are resolved to live paragraphs and filtered before formatting.
        /// </summary>
        public static int FormatDetectedSignatureBlock(Document doc, DocumentStructure structure)
        {
            if (doc == null || structure == null || structure.Paragraphs == null)
                return 0;

            // A missing block or a StartListIndex below zero does not stop formatting; only a
            // located block with any other layout kind does.
            if (structure.SignatureBlock != null
                && structure.SignatureBlock.StartListIndex >= 0
                && structure.SignatureBlock.LayoutKind != SignatureBlockLayoutKind.None
                && structure.SignatureBlock.LayoutKind != SignatureBlockLayoutKind.Single)
            {
                return 0;
            }

            // Name and date indexes are merged without duplicates and sorted; for example names
            // [12, 13] and dates [13, 15] give [12, 13, 15].
            List<int> candidateListIndexes = new List<int>();
            AddIndexes(candidateListIndexes, structure.SignatureNameIndexes);
            AddIndexes(candidateListIndexes, structure.SignatureDateIndexes);
            candidateListIndexes.Sort();

            List<Paragraph> paragraphs = new List<Paragraph>();
            foreach (int listIndex in candidateListIndexes)
            {
                // An out-of-range or unresolvable index gives null, which the eligibility test
                // rejects.
                Paragraph paragraph = ResolveParagraphByListIndex(doc, structure, listIndex);
                if (!IsEligibleSignatureParagraph(paragraph))
                    continue;

                if (IsParagraphEmpty(paragraph))
                    continue;

                paragraphs.Add(paragraph);
            }

            return FormatSignatureParagraphs(paragraphs, true);
        }

        /// <summary>
        /// The first paragraph in document order anchors both the blank-paragraph adjustment and
        /// the page width lookup. Whitespace is trimmed before each start position and width are
        /// recorded, so the measurements reflect the final text. Returns the number of paragraphs
        /// laid out, or 0 for null or all-blank input.
        /// </summary>
        public static int FormatSignatureParagraphs(List<Paragraph> paragraphs, bool ensureThreeBlankParagraphs)
        {
            List<Paragraph> signatureParagraphs = FilterDistinctNonEmptyParagraphs(paragraphs);
            if (signatureParagraphs.Count == 0)
                return 0;

            // Sorting by Range.Start puts the topmost paragraph first whatever order the caller
            // supplied.
            signatureParagraphs.Sort(delegate(Paragraph left, Paragraph right)
            {
                return left.Range.Start.CompareTo(right.Range.Start);
            });

            if (ensureThreeBlankParagraphs)
                EnsureBlankParagraphsBeforeSignature(signatureParagraphs[0], RequiredBlankParagraphsBeforeSignature);

            float contentWidth = GetPageContentWidthPoints(signatureParagraphs[0]);
            // Falls back to 16 cm when page setup can't be read or gives a non-positive width.
            if (contentWidth <= 0f)
                contentWidth = StyleApplier.CentimetersToPoints(16.0);

            int[] starts = new int[signatureParagraphs.Count];
            // Widths are keyed by the post-trim start. Nothing edits the document between the two
            // loops, so the keys stay valid. A paragraph whose visible text is blank gets no entry
            // and later counts as width 0, which gives it the base indent plus half the longest
            // width.
            Dictionary<int, float> lineWidths = new Dictionary<int, float>();
            float maxTextWidth = 0f;
            float averageCharacterWidth = 0f;
            for (int i = 0; i < signatureParagraphs.Count; i++)
            {
                Paragraph paragraph = signatureParagraphs[i];
                TrimParagraphEdgeWhitespace(paragraph);

                int start = paragraph.Range.Start;
                starts[i] = start;

                string visibleText = GetParagraphVisibleText(paragraph);
                if (string.IsNullOrWhiteSpace(visibleText))
                    continue;

                float textWidth = MeasureParagraphTextWidthPoints(paragraph, visibleText);
                lineWidths[start] = textWidth;
                if (textWidth > maxTextWidth)
                    maxTextWidth = textWidth;

                // Width of one space in this paragraph's font; the largest across all lines stands
                // in as the character width for the reserved spaces.
                float characterWidth = MeasureParagraphTextWidthPoints(paragraph, " ");
                if (characterWidth > averageCharacterWidth)
                    averageCharacterWidth = characterWidth;
            }

            // Uses 4 pt when no space could be measured.
            if (averageCharacterWidth <= 0f)
                averageCharacterWidth = 4f;

            // The safety margin is three space widths but at least 12 pt; 6 pt spaces give 18, and
            // 3 pt spaces give 12.
            float noWrapSafetyWidth = Math.Max(12f, averageCharacterWidth * TrailingReservedSpaces);
            int formattedCount = 0;
            for (int i = 0; i < signatureParagraphs.Count; i++)
            {
                float currentLineWidth;
                if (!lineWidths.TryGetValue(starts[i], out currentLineWidth))
                    currentLineWidth = 0f;
                float leftIndent = SignatureLayoutMath.CalculateCenteredLineLeftIndentPoints(
                    contentWidth,
                    maxTextWidth,
                    currentLineWidth,
                    averageCharacterWidth,
                    TrailingReservedSpaces,
                    noWrapSafetyWidth);
                ApplySignatureParagraphLayout(signatureParagraphs[i], leftIndent);
                formattedCount++;
            }

            return formattedCount;
        }

        /// <summary>
        /// Returns eligible, non-blank paragraphs touched by a non-empty selection; partly selected
        /// paragraphs count too, since Range.Paragraphs covers them. Rejected paragraphs are
        /// released here, and returned ones must be released by the caller. On error the problem is
        /// logged and whatever was collected so far is returned.
        /// </summary>
        private static List<Paragraph> ResolveSelectedSignatureParagraphs(Selection selection)
        {
            List<Paragraph> paragraphs = new List<Paragraph>();
            if (selection == null)
                return paragraphs;

            try
            {
                // A bare insertion point never yields paragraphs.
                if (selection.Type == WdSelectionType.wdSelectionIP)
                    return paragraphs;

                Range selectionRange = selection.Range.Duplicate;
                if (selectionRange == null)
                    return paragraphs;

                if (selectionRange.End <= selectionRange.Start)
                {
                    try { Marshal.ReleaseComObject(selectionRange); } catch { }
                    return paragraphs;
                }

                Paragraphs selectedParagraphs = null;
                try
                {
                    selectedParagraphs = selectionRange.Paragraphs;
                    int count = selectedParagraphs == null ? 0 : selectedParagraphs.Count;
                    for (int i = 1; i <= count; i++)
                    {
                        Paragraph paragraph = selectedParagraphs[i];
                        if (paragraph == null)
                            continue;

                        if (!IsEligibleSignatureParagraph(paragraph) || IsParagraphEmpty(paragraph))
                        {
                            try { Marshal.ReleaseComObject(paragraph); } catch { }
                            continue;
                        }

                        paragraphs.Add(paragraph);
                    }
                }
                finally
                {
                    if (selectedParagraphs != null) try { Marshal.ReleaseComObject(selectedParagraphs); } catch { }
                    if (selectionRange != null) try { Marshal.ReleaseComObject(selectionRange); } catch { }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 解析落款选区失败：" + ex.Message, ex);
            }

            return paragraphs;
        }

        /// <summary>
        /// True only for a non-insertion-point selection spanning at least one character; a COM
        /// error counts as no selection.
        /// </summary>
        private static bool HasRealSelection(Selection selection)
        {
            if (selection == null)
                return false;

            try
            {
                return selection.Type != WdSelectionType.wdSelectionIP
                    && selection.End > selection.Start;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Releases each paragraph and empties the list so the same objects can't be released twice
        /// through it.
        /// </summary>
        private static void ReleaseOwnedParagraphs(List<Paragraph> paragraphs)
        {
            if (paragraphs == null)
                return;

            foreach (Paragraph paragraph in paragraphs)
            {
                if (paragraph == null)
                    continue;

                try { Marshal.ReleaseComObject(paragraph); } catch { }
            }

            paragraphs.Clear();
        }

        /// <summary>
        /// Drops nulls and blank paragraphs and keeps only the first paragraph seen at each
        /// Range.Start, so a paragraph reached twice is formatted once.
        /// </summary>
        private static List<Paragraph> FilterDistinctNonEmptyParagraphs(List<Paragraph> paragraphs)
        {
            List<Paragraph> results = new List<Paragraph>();
            if (paragraphs == null)
                return results;

            HashSet<int> seenStarts = new HashSet<int>();
            foreach (Paragraph paragraph in paragraphs)
            {
                if (paragraph == null || IsParagraphEmpty(paragraph))
                    continue;

                int start = paragraph.Range.Start;
                if (seenStarts.Contains(start))
                    continue;

                seenStarts.Add(start);
                results.Add(paragraph);
            }

            return results;
        }

        private static void AddIndexes(List<int> target, List<int> source)
        {
            if (target == null || source == null)
                return;

            foreach (int value in source)
            {
                if (!target.Contains(value))
                    target.Add(value);
            }
        }

        /// <summary>
        /// Prefers the Paragraph cached in the analysis. Otherwise it looks up the live paragraph
        /// by its 1-based Index, and returns null when that index is below 1.
        /// </summary>
        private static Paragraph ResolveParagraphByListIndex(Document doc, DocumentStructure structure, int listIndex)
        {
            if (structure == null || structure.Paragraphs == null
                || listIndex < 0
                || listIndex >= structure.Paragraphs.Count)
            {
                return null;
            }

            ParagraphAnalysis analysis = structure.Paragraphs[listIndex];
            if (analysis == null)
                return null;

            if (analysis.Paragraph != null)
                return analysis.Paragraph;

            return analysis.Index >= 1 ? StyleApplier.TryGetLiveParagraph(doc, analysis.Index) : null;
        }

        private static bool IsParagraphEmpty(Paragraph paragraph)
        {
            return string.IsNullOrWhiteSpace(GetParagraphVisibleText(paragraph));
        }

        private static string GetParagraphVisibleText(Paragraph paragraph)
        {
            if (paragraph == null)
                return string.Empty;

            Range range = null;
            try
            {
                range = paragraph.Range;
                string text = range == null ? string.Empty : (range.Text ?? string.Empty);
                return text.Replace("\r", string.Empty)
                    .Replace("\u0007", string.Empty)
                    .Replace("\u000B", string.Empty)
                    .Trim();
            }
            finally
            {
                if (range != null) try { Marshal.ReleaseComObject(range); } catch { }
            }
        }

        /// <summary>
        /// Deletes whitespace at both ends of the paragraph text, leaving the final paragraph mark
        /// alone; failures are logged, not thrown.
        /// </summary>
        private static void TrimParagraphEdgeWhitespace(Paragraph paragraph)
        {
            if (paragraph == null)
                return;

            Range paragraphRange = null;
            Range editableRange = null;
            Range leadingRange = null;
            Range trailingRange = null;
            try
            {
                paragraphRange = paragraph.Range;
                editableRange = paragraphRange == null ? null : paragraphRange.Duplicate;
                if (editableRange == null)
                    return;

                // Leaving the paragraph mark out keeps it from being counted or deleted as
                // trailing whitespace.
                if (editableRange.End > editableRange.Start)
                    editableRange.MoveEnd(WdUnits.wdCharacter, -1);

                if (editableRange.End <= editableRange.Start)
                    return;

                string text = editableRange.Text ?? string.Empty;
                if (text.Length == 0)
                    return;

                int leading = 0;
                while (leading < text.Length && char.IsWhiteSpace(text[leading]))
                    leading++;

                // For all-whitespace text this loop stops at once, so the leading deletion removes
                // everything.
                int trailingEnd = text.Length - 1;
                while (trailingEnd >= leading && char.IsWhiteSpace(text[trailingEnd]))
                    trailingEnd--;

                // Trailing whitespace goes first, because deleting the leading part first would
                // shift the text under the trailing offset. Example: "  Name " gives leading 2 and
                // trailingEnd 5, so offset 6 is deleted, then offsets 0–1.
                if (trailingEnd < text.Length - 1)
                {
                    trailingRange = editableRange.Duplicate;
                    trailingRange.Start = editableRange.Start + trailingEnd + 1;
                    WordHelper.TryReplaceRangeText(trailingRange, string.Empty);
                }

                if (leading > 0)
                {
                    leadingRange = editableRange.Duplicate;
                    leadingRange.End = editableRange.Start + leading;
                    WordHelper.TryReplaceRangeText(leadingRange, string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 清理落款段首尾空白失败：" + ex.Message, ex);
            }
            finally
            {
                if (leadingRange != null) try { Marshal.ReleaseComObject(leadingRange); } catch { }
                if (trailingRange != null) try { Marshal.ReleaseComObject(trailingRange); } catch { }
                if (editableRange != null) try { Marshal.ReleaseComObject(editableRange); } catch { }
                if (paragraphRange != null) try { Marshal.ReleaseComObject(paragraphRange); } catch { }
            }
        }

        /// <summary>
        /// Left-aligns the paragraph at the computed indent in points, clears the right and
        /// first-line indents and sets the body-text outline level; failures are logged, not
        /// thrown.
        /// </summary>
        private static void ApplySignatureParagraphLayout(Paragraph paragraph, float leftIndent)
        {
            if (paragraph == null)
                return;

            ParagraphFormat paragraphFormat = null;
            try
            {
                paragraphFormat = paragraph.Format;
                paragraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
                paragraphFormat.LeftIndent = leftIndent;
                paragraphFormat.RightIndent = 0f;
                paragraphFormat.FirstLineIndent = 0f;
                // In its own try so that a failure here doesn't stop the outline level from being
                // written.
                try { paragraphFormat.CharacterUnitFirstLineIndent = 0f; } catch { }
                paragraphFormat.OutlineLevel = WdOutlineLevel.wdOutlineLevelBodyText;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 写入落款段落位置失败：" + ex.Message, ex);
            }
            finally
            {
                if (paragraphFormat != null) try { Marshal.ReleaseComObject(paragraphFormat); } catch { }
            }
        }

        /// <summary>
        /// A paragraph qualifies only when it lies outside tables and holds no fields, hyperlinks
        /// or inline shapes; null input or a COM error gives false.
        /// </summary>
        private static bool IsEligibleSignatureParagraph(Paragraph paragraph)
        {
            if (paragraph == null)
                return false;

            Range range = null;
            try
            {
                range = paragraph.Range;
                if (range == null)
                    return false;

                return !WordHelper.IsRangeInTable(range)
                    && range.Fields.Count == 0
                    && range.Hyperlinks.Count == 0
                    && range.InlineShapes.Count == 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (range != null) try { Marshal.ReleaseComObject(range); } catch { }
            }
        }

        /// <summary>
        /// Counts eligible blank paragraphs directly above the first signature paragraph and
        /// deletes the farthest while there are more than requiredCount. It then inserts paragraph
        /// marks before the signature to make up any shortfall. Skipped when the signature is the
        /// first paragraph or its ordinal isn't found. Cancellation is rethrown; other failures are
        /// only logged.
        /// </summary>
        private static void EnsureBlankParagraphsBeforeSignature(Paragraph firstSignatureParagraph, int requiredCount)
        {
            if (firstSignatureParagraph == null || requiredCount < 0)
                return;

            Range firstSignatureRange = null;
            Range insertionRange = null;
            try
            {
                firstSignatureRange = firstSignatureParagraph.Range;
                Document doc = firstSignatureRange == null ? null : firstSignatureRange.Document;
                if (doc == null)
                    return;

                int firstOrdinal = ResolveParagraphOrdinal(doc, firstSignatureParagraph);
                if (firstOrdinal <= 1)
                    return;

                int currentBlankCount = CountBlankParagraphsBefore(doc, firstOrdinal);
                while (currentBlankCount > requiredCount)
                {
                    // The farthest blank paragraph goes each time. Example: signature at ordinal
                    // 10 with blanks at 5–9 (count 5): delete 5, so the signature is 9 with blanks
                    // 5–8; delete 5 again, so it is 8 with blanks 5–7, count 3, stop.
                    int ordinalToDelete = firstOrdinal - currentBlankCount;
                    Paragraph candidate = doc.Paragraphs[ordinalToDelete];
                    try
                    {
                        if (!IsEligibleSignatureParagraph(candidate))
                            break;

                        Range deleteRange = null;
                        try
                        {
                            deleteRange = candidate.Range;
                            deleteRange.Delete();
                        }
                        finally
                        {
                            if (deleteRange != null) try { Marshal.ReleaseComObject(deleteRange); } catch { }
                        }
                    }
                    finally
                    {
                        if (candidate != null) try { Marshal.ReleaseComObject(candidate); } catch { }
                    }

                    // The deletion moved the signature up one ordinal, so both counters drop
                    // together.
                    currentBlankCount--;
                    firstOrdinal--;
                }

                // For example, one blank found leads to two paragraph marks inserted at the start
                // of the signature range, giving three empty paragraphs directly above it.
                if (currentBlankCount < requiredCount)
                {
                    int missingCount = requiredCount - currentBlankCount;
                    insertionRange = firstSignatureRange.Duplicate;
                    insertionRange.Collapse(WdCollapseDirection.wdCollapseStart);
                    insertionRange.InsertBefore(new string('\r', missingCount));
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 调整落款前空段失败：" + ex.Message, ex);
            }
            finally
            {
                if (insertionRange != null) try { Marshal.ReleaseComObject(insertionRange); } catch { }
                if (firstSignatureRange != null) try { Marshal.ReleaseComObject(firstSignatureRange); } catch { }
            }
        }

        /// <summary>
        /// Walks upward from just above firstOrdinal and stops at the first paragraph that is
        /// ineligible or has visible text, so a blank paragraph inside a table ends the run.
        /// </summary>
        private static int CountBlankParagraphsBefore(Document doc, int firstOrdinal)
        {
            int count = 0;
            for (int ordinal = firstOrdinal - 1; ordinal >= 1; ordinal--)
            {
                Paragraph paragraph = doc.Paragraphs[ordinal];
                try
                {
                    if (!IsEligibleSignatureParagraph(paragraph))
                        break;

                    if (!IsParagraphEmpty(paragraph))
                        break;

                    count++;
                }
                finally
                {
                    if (paragraph != null) try { Marshal.ReleaseComObject(paragraph); } catch { }
                }
            }

            return count;
        }

        /// <summary>
        /// Finds the 1-based ordinal by scanning the document's paragraphs for one with the same
        /// Range.Start, pumping messages on each step; returns -1 if none matches.
        /// </summary>
        private static int ResolveParagraphOrdinal(Document doc, Paragraph target)
        {
            if (doc == null || target == null)
                return -1;

            int targetStart = target.Range.Start;
            int ordinal = 0;
            foreach (Paragraph paragraph in doc.Paragraphs)
            {
                FormatPipelineSupport.PumpMessagesIfDue();
                ordinal++;
                if (paragraph.Range.Start == targetStart)
                    return ordinal;
            }

            return -1;
        }

        /// <summary>
        /// Page width minus the left and right margins of the first section of the paragraph's
        /// range, e.g. 595 − 79 − 74 = 442 pt. Returns 0 when unavailable so the caller falls back.
        /// </summary>
        private static float GetPageContentWidthPoints(Paragraph paragraph)
        {
            Range range = null;
            Sections sections = null;
            Section section = null;
            PageSetup pageSetup = null;
            try
            {
                if (paragraph == null)
                    return 0f;

                range = paragraph.Range;
                sections = range == null ? null : range.Sections;
                if (sections != null && sections.Count > 0)
                {
                    section = sections[1];
                    pageSetup = section.PageSetup;
                    float width = pageSetup.PageWidth - pageSetup.LeftMargin - pageSetup.RightMargin;
                    if (width > 0f)
                        return width;
                }
            }
            catch
            {
            }
            finally
            {
                if (pageSetup != null) try { Marshal.ReleaseComObject(pageSetup); } catch { }
                if (section != null) try { Marshal.ReleaseComObject(section); } catch { }
                if (sections != null) try { Marshal.ReleaseComObject(sections); } catch { }
                if (range != null) try { Marshal.ReleaseComObject(range); } catch { }
            }

            return 0f;
        }

        /// <summary>
        /// Measures text width in points with GDI+ from the paragraph's East Asian font name (then
        /// Name, then a fixed default), its size and its bold state. Sizes outside (0, 100] become
        /// 12 pt.
        /// </summary>
        private static float MeasureParagraphTextWidthPoints(Paragraph paragraph, string text)
        {
            if (paragraph == null || string.IsNullOrEmpty(text))
                return 0f;

            Range range = null;
            Microsoft.Office.Interop.Word.Font font = null;
            try
            {
                range = paragraph.Range;
                font = range == null ? null : range.Font;
                if (font == null)
                    return 0f;

                string fontName = font.NameFarEast;
                if (string.IsNullOrWhiteSpace(fontName))
                    fontName = font.Name;
                if (string.IsNullOrWhiteSpace(fontName))
                    fontName = "宋体";

                float fontSize = (float)font.Size;
                if (fontSize <= 0f || fontSize > 100f)
                    fontSize = 12f;

                bool bold = false;
                // Any nonzero Bold value from Word is treated as bold.
                try { bold = font.Bold != 0; } catch { }
                FontStyle style = bold ? FontStyle.Bold : FontStyle.Regular;

                using (Bitmap bitmap = new Bitmap(1, 1))
                using (Graphics graphics = Graphics.FromImage(bitmap))
                using (System.Drawing.Font measureFont = new System.Drawing.Font(fontName, fontSize, style, GraphicsUnit.Point))
                {
                    // The point page unit gives widths in points to match Word, GenericTypographic
                    // drops the default GDI+ padding, and the 100000 layout width keeps the text
                    // on one line.
                    graphics.PageUnit = GraphicsUnit.Point;
                    SizeF size = graphics.MeasureString(text, measureFont, 100000, StringFormat.GenericTypographic);
                    return size.Width;
                }
            }
            catch
            {
                float fallbackFontSize = 12f;
                Range fallbackRange = null;
                Microsoft.Office.Interop.Word.Font fallbackFont = null;
                try
                {
                    try
                    {
                        fallbackRange = paragraph.Range;
                        fallbackFont = fallbackRange == null ? null : fallbackRange.Font;
                        fallbackFontSize = fallbackFont == null ? 12f : (float)fallbackFont.Size;
                        if (fallbackFontSize <= 0f || fallbackFontSize > 100f)
                            fallbackFontSize = 12f;
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    if (fallbackFont != null) try { Marshal.ReleaseComObject(fallbackFont); } catch { }
                    if (fallbackRange != null) try { Marshal.ReleaseComObject(fallbackRange); } catch { }
                }

                // If GDI+ or the font lookup fails, each character is taken as one font size wide;
                // for example 10 characters at 16 pt give 160 pt.
                return text.Length * fallbackFontSize;
            }
            finally
            {
                if (font != null) try { Marshal.ReleaseComObject(font); } catch { }
                if (range != null) try { Marshal.ReleaseComObject(range); } catch { }
            }
        }
    }

    /// <summary>
    /// Outcome of a signature formatting run; failed results keep FromSelection false and a zero
    /// count.
    /// </summary>
    public class SignatureFormatResult
    {
        public bool Success { get; set; }
        public bool FromSelection { get; set; }
        public int FormattedParagraphCount { get; set; }
        public string Message { get; set; }

        public static SignatureFormatResult SuccessResult(int count, bool fromSelection)
        {
            return new SignatureFormatResult
            {
                Success = true,
                FromSelection = fromSelection,
                FormattedParagraphCount = count,
                Message = "已完成落款排版，共处理 " + count + " 段。"
            };
        }

        public static SignatureFormatResult Fail(string message)
        {
            return new SignatureFormatResult
            {
                Success = false,
                Message = message
            };
        }
    }
}
