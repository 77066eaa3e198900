/*
 * Finds a hand-typed table of contents: a header paragraph followed by entry lines, as opposed to
 * Word's field-based TablesOfContents. It does this either over the analysed paragraph list of a
 * DocumentStructure, by index, to mark roles, or over live Word paragraphs reached through
 * Paragraph.Next. Both scans look for a header near the start, pass over blank lines and front
 * matter until the first entry-shaped line, then collect entries until a blank line after entries,
 * a heading-style stop or a non-entry line, capped at DefaultEntryScanLimit. A further path
 * computes a character range to delete, from the header start up to, but not including, the body
 * title, preferring a title resolved from the structure analysis. The text predicates for headers
 * and entries are shared by every path, and most interop reads turn COM failures into empty text
 * or false.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Miravik.Word.Typesetting.AutoFormat.Apply;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;
using WordInterop = Microsoft.Office.Interop.Word;

namespace Miravik.Word.Typesetting.AutoFormat.Detection {
    /// <summary>
    /// 识别手工「目录」标题（非 Word 域目录 TablesOfContents）及其后的条目段落，
    /// 供文档结构标记为 <see cref="ParagraphRole.TableOfContents"/>，与 <see cref="DocumentStructureAnalyzer"/> 判定一致。
    /// </summary>
    public static class ManualTableOfContentsDetector {
        /// <summary>
        /// Returned by BuildFangYuanTocTitleDisplayText and compared in
        /// IsFangYuanTocTitleParagraph; IsManualTocHeader also accepts it, because collapsing the
        /// inner spaces leaves the two-character header word.
        /// </summary>
        public const string FangYuanTocTitleDisplayText = "目    录";
        /// <summary>
        /// In the structure path this counts only non-empty, non-container paragraphs; in the
        /// interop paths it counts every paragraph visited, blank ones included.
        /// </summary>
        public const int DefaultHeaderScanLimit = 50;
        /// <summary>
        /// Counts every paragraph examined after the header, blank and null ones included, so a
        /// long run of blank lines can use up the budget before any entry is seen.
        /// </summary>
        public const int DefaultEntryScanLimit = 200;

        /// <summary>
        /// Matches a trailing page number: a run of tabs, no-break spaces, spaces or dot runs of
        /// two or more, then 1 to 4 digits at the end. For example "Scope\t12" matches on "\t12",
        /// but so does any short line ending in a space and a number.
        /// </summary>
        private static readonly Regex TrailingPageNumberRegex = new Regex(
            @"(?:[\t\u00A0\u0020]|\.{2,})+\d{1,4}\s*$",
            RegexOptions.Compiled);
        /// <summary>
        /// Stricter dot-leader form: two or more dots, optional whitespace, then 1 to 4 digits at
        /// the end, e.g. "Scope......3".
        /// </summary>
        private static readonly Regex DotLeaderPageRegex = new Regex(
            @"\.{2,}\s*\d{1,4}\s*$",
            RegexOptions.Compiled);
        /// <summary>
        /// Cover-form labels followed by a full- or half-width colon; a line such as "label: value"
        /// on a cover page is therefore never taken as a plain entry.
        /// </summary>
        private static readonly Regex CoverFieldLabelPrefixRegex = new Regex(
            @"^\s*(项目名称|课题名称|工程名称|编制单位|编制\s*单位|编制日期|编制\s*日期|建设单位|建设单位负责人|建设单位财务负责人)\s*[：:]",
            RegexOptions.Compiled);

        /// <summary>
        /// Three or more trailing tabs, spaces, no-break or ideographic spaces; this only works on
        /// untrimmed text such as SafeRawParagraphText returns.
        /// </summary>
        private static readonly Regex ManualTocTrailingPaddingRegex = new Regex(
            @"[\t \u00A0\u3000]{3,}\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// 标构阶段补标：目录标题及后续条目段落为 <see cref="ParagraphRole.TableOfContents"/>（跳过 Word 原生 TOC 容器内段落）。
        /// </summary>
        public static bool MarkManualTableOfContentsRanges(DocumentStructure structure) {
            // Returns false without touching any role when the structure or its list is missing,
            // or when no header with at least one entry is located.
            if (structure == null || structure.Paragraphs == null) {
                return false;
            }

            int headerIndex;
            int lastEntryIndex;
            List<int> entryIndices;
            if (!TryLocateManualTocParagraphIndices(
                    structure.Paragraphs,
                    out headerIndex,
                    out lastEntryIndex,
                    out entryIndices)) {
                return false;
            }

            // The header index comes from FindManualTocHeaderIndex, which skips container
            // paragraphs, so the container check here is defensive; roles of paragraphs inside
            // containers are never overwritten.
            ParagraphAnalysis headerAnalysis = structure.Paragraphs[headerIndex];
            if (headerAnalysis != null && !headerAnalysis.IsInsideContainer) {
                headerAnalysis.Role = ParagraphRole.TableOfContents;
            }

            for (int i = 0; i < entryIndices.Count; i++) {
                int idx = entryIndices[i];
                // Indices come from the locator and lie within range; the bounds check guards
                // against the list being changed in between.
                if (idx < 0 || idx >= structure.Paragraphs.Count) {
                    continue;
                }

                ParagraphAnalysis analysis = structure.Paragraphs[idx];
                if (analysis != null && !analysis.IsInsideContainer) {
                    analysis.Role = ParagraphRole.TableOfContents;
                }
            }

            return true;
        }

        /// <summary>
        /// 在结构段落列表中定位手工目录标题行与末条条目下标（含 <paramref name="entryIndices"/> 全部条目）。
        /// </summary>
        public static bool TryLocateManualTocParagraphIndices(
            List<ParagraphAnalysis> paragraphs,
            out int headerIndex,
            out int lastEntryIndex,
            out List<int> entryIndices) {
            // Outputs are set before any return, so on failure callers see -1 indices and an
            // empty, non-null list.
            headerIndex = -1;
            lastEntryIndex = -1;
            entryIndices = new List<int>();
            if (paragraphs == null || paragraphs.Count == 0) {
                return false;
            }

            headerIndex = FindManualTocHeaderIndex(paragraphs, DefaultHeaderScanLimit);
            if (headerIndex < 0) {
                return false;
            }

            // Becomes true once the first entry-shaped line is seen; only before that point may
            // front matter be passed over.
            bool enteredListArea = false;
            int scanned = 0;
            for (int scanIndex = headerIndex + 1;
                 scanIndex < paragraphs.Count && scanned < DefaultEntryScanLimit;
                 scanIndex++) {
                scanned++;
                ParagraphAnalysis paragraph = paragraphs[scanIndex];
                if (paragraph == null) {
                    continue;
                }

                // Entries must be a contiguous run of body paragraphs, so reaching a container
                // paragraph ends the list.
                if (paragraph.IsInsideContainer) {
                    break;
                }

                // Blank lines between the header and the first entry are passed over; a blank line
                // after at least one entry ends the list.
                if (paragraph.IsEmpty) {
                    if (entryIndices.Count > 0) {
                        break;
                    }

                    continue;
                }

                // Title and subtitle roles, title styles and body-heading styles end the scan; see
                // the ParagraphAnalysis overload for the heading exception.
                if (ShouldStopManualTocEntryScan(paragraph)) {
                    break;
                }

                string entryText = (paragraph.Text ?? string.Empty).Trim();
                if (!enteredListArea) {
                    // The first entry-shaped line sets the flag and falls through to the check
                    // below, which it always passes because this same predicate is one of its
                    // alternatives.
                    if (LooksLikeFangYuanManualTocListItem(entryText)) {
                        enteredListArea = true;
                    }
                    else if (ShouldSkipFrontMatterAfterTocHeader(
                                 entryText,
                                 paragraph.OriginalStyleName,
                                 paragraph.Role)) {
                        // Front matter carrying body heading numbering, including Word list
                        // numbering, counts as the first entry instead of being passed over.
                        if (!DocumentStructureAnalyzer.HasBodyHeadingNumberingIncludingWordList(paragraph)) {
                            continue;
                        }

                        enteredListArea = true;
                        entryIndices.Add(scanIndex);
                        lastEntryIndex = scanIndex;
                        continue;
                    }
                    else {
                        // A line that is neither an entry nor front matter ends the scan before
                        // any entry is taken, so the method returns false.
                        break;
                    }
                }

                // Because IsPlainManualTocEntry accepts most lines of 2 to 60 characters without a
                // page number, the list in practice runs on until a blank line, a stop style, a
                // line over 60 characters, a cover label or a page-numbered line that
                // IsManualTocEntry rejects.
                if (!IsManualTocEntry(entryText)
                    && !IsPlainManualTocEntry(entryText)
                    && !LooksLikeFangYuanManualTocListItem(entryText)) {
                    break;
                }

                entryIndices.Add(scanIndex);
                lastEntryIndex = scanIndex;
            }

            if (entryIndices.Count == 0) {
                return false;
            }

            return true;
        }

        /// <summary>兼容旧调用：仅返回标题与末条条目下标。</summary>
        public static bool TryLocateManualTocParagraphIndices(
            List<ParagraphAnalysis> paragraphs,
            out int headerIndex,
            out int lastEntryIndex) {
            // Same search; the entry list is discarded.
            List<int> ignored;
            return TryLocateManualTocParagraphIndices(
                paragraphs, out headerIndex, out lastEntryIndex, out ignored);
        }

        public static int FindManualTocHeaderIndex(List<ParagraphAnalysis> paragraphs, int maxParagraphs) {
            if (paragraphs == null) {
                return -1;
            }

            // A non-positive limit falls back to DefaultHeaderScanLimit.
            int limit = maxParagraphs <= 0 ? DefaultHeaderScanLimit : maxParagraphs;
            int nonEmptyCount = 0;
            for (int i = 0; i < paragraphs.Count; i++) {
                ParagraphAnalysis paragraph = paragraphs[i];
                // Null, empty and container paragraphs are neither tested nor counted toward the
                // limit.
                if (paragraph == null || paragraph.IsEmpty || paragraph.IsInsideContainer) {
                    continue;
                }

                nonEmptyCount++;
                // With limit 50, the search stops at the 51st counted paragraph even if that
                // paragraph is a header.
                if (nonEmptyCount > limit) {
                    break;
                }

                if (IsManualTocHeader(paragraph.Text)) {
                    return i;
                }
            }

            return -1;
        }

        public static bool IsManualTocHeader(string text) {
            if (string.IsNullOrWhiteSpace(text)) {
                return false;
            }

            string trimmed = text.Trim();
            // Exact matches are tried first; the English form is compared ignoring case.
            if (string.Equals(trimmed, "目录", StringComparison.Ordinal)) {
                return true;
            }

            if (string.Equals(trimmed, "目次", StringComparison.Ordinal)) {
                return true;
            }

            if (string.Equals(trimmed, "CONTENTS", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            // Removing all whitespace, including no-break and ideographic spaces, lets spaced
            // forms such as FangYuanTocTitleDisplayText match. The English word is not collapsed,
            // so a spaced-out English form does not match.
            string collapsed = Regex.Replace(trimmed, @"[\s\u00A0\u3000]+", string.Empty);
            return string.Equals(collapsed, "目录", StringComparison.Ordinal)
                   || string.Equals(collapsed, "目次", StringComparison.Ordinal);
        }

        public static bool IsManualTocEntry(string text) {
            if (string.IsNullOrWhiteSpace(text)) {
                return false;
            }

            string trimmed = text.Trim();
            // Lines over 80 characters are treated as body text.
            if (trimmed.Length > 80) {
                return false;
            }

            // The header itself never counts as an entry.
            if (IsManualTocHeader(trimmed)) {
                return false;
            }

            // A dot leader with a page number is enough on its own.
            if (DotLeaderPageRegex.IsMatch(trimmed)) {
                return true;
            }

            if (TrailingPageNumberRegex.IsMatch(trimmed)) {
                // After stripping the page number, what is left must be 1 to 70 characters and
                // start with a pattern NumberingPatternMatcher accepts. Failing the length test
                // returns false at once, without trying the fallback below.
                string withoutPage = TrailingPageNumberRegex.Replace(trimmed, string.Empty).Trim();
                if (withoutPage.Length == 0 || withoutPage.Length > 70) {
                    return false;
                }

                if (NumberingPatternMatcher.Match(withoutPage).IsMatch) {
                    return true;
                }
            }

            // Fallback: at most 40 characters with no dot anywhere, whitespace and a 1 to 4 digit
            // number at the end. "Introduction 3" passes; "1.2 Scope 3" fails here because of its
            // dot, so it is accepted only through the numbering check above.
            if (trimmed.Length <= 40
                && Regex.IsMatch(trimmed, @"^[^\.]+\s+\d{1,4}\s*$")) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 方圆模板手工目录条目：标准条目/前附页名，或「段首 + 行尾大量空白」类仿目录行
        ///（如「封面 │ 往来明细表   │ 目」）。须在 <see cref="IsManualTocHeader"/> 为 false 后调用。
        /// </summary>
        public static bool LooksLikeFangYuanManualTocListItem(string trimmedText, string rawParagraphText = null) {
            if (string.IsNullOrWhiteSpace(trimmedText)) {
                return false;
            }

            string trimmed = trimmedText.Trim();
            // Every dot-leader or page-numbered entry counts. The literal and suffix checks below
            // do not exclude header text, which is why callers must rule out the header first.
            if (IsManualTocEntry(trimmed)) {
                return true;
            }

            if (string.Equals(trimmed, "封面", StringComparison.Ordinal)) {
                return true;
            }

            if (string.Equals(trimmed, "往来明细表", StringComparison.Ordinal)) {
                return true;
            }

            // 附表/附图类条目常以「表」收尾（附表1-1、单位基本信息表）
            if (trimmed.EndsWith("表", StringComparison.Ordinal) && trimmed.Length >= 3 && trimmed.Length <= 40) {
                return true;
            }

            // 方圆「封面/往来明细表/目」行尾大量空白 + 「目」（数据库段落在「目」后已无制表符）
            if (!string.IsNullOrEmpty(rawParagraphText)
                && ManualTocTrailingPaddingRegex.IsMatch(rawParagraphText)
                && IsPlainManualTocEntry(trimmed)) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 「目录」标题之后、手工目录条目之前：文档题/副标题/书名页，或短词＋正文样式
        ///（「建安工程部分总计表」等），应跳过而非止于首条。
        /// </summary>
        public static bool ShouldSkipFrontMatterAfterTocHeader(
            string trimmedText,
            string styleNameLocal,
            ParagraphRole role) {
            if (string.IsNullOrWhiteSpace(trimmedText)) {
                return false;
            }

            // The role test works only in the structure path; the interop overload passes
            // ParagraphRole.Unknown, so there the style and text tests decide.
            if (role == ParagraphRole.Title || role == ParagraphRole.Subtitle) {
                return true;
            }

            if (DocumentStructureAnalyzer.IsDocumentTitleStyleName(styleNameLocal)) {
                return true;
            }

            if (DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(trimmedText)) {
                return true;
            }

            // A short line in a built-in heading style without body heading numbering is treated
            // as front matter, e.g. a heading-styled document name above the entry list.
            if (StyleApplier.IsBuiltInHeadingStyleLocalName(styleNameLocal)
                && !DocumentStructureAnalyzer.StartsWithBodyHeadingNumbering(trimmedText)
                && trimmedText.Length <= 40) {
                return true;
            }

            return false;
        }

        public static bool ShouldSkipFrontMatterAfterTocHeader(WordInterop.Paragraph paragraph) {
            if (paragraph == null) {
                return false;
            }

            // Text and style are read through the COM-failure-tolerant helpers, so an unreadable
            // paragraph yields empty text and is never skipped.
            string trimmed = SafeTrimParagraphText(paragraph);
            string style = TryGetParagraphStyleNameLocal(paragraph);
            return ShouldSkipFrontMatterAfterTocHeader(trimmed, style, ParagraphRole.Unknown);
        }

        private static string TryGetParagraphStyleNameLocal(WordInterop.Paragraph paragraph) {
            if (paragraph == null) {
                return string.Empty;
            }

            try {
                // Paragraph.Style is typed as object; a value that is not a Style, or any COM
                // failure, gives an empty name. An empty name makes the string overload of
                // ShouldStopManualTocEntryScan return false.
                WordInterop.Style style = paragraph.Style as WordInterop.Style;
                return style?.NameLocal ?? string.Empty;
            }
            catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// In the interop header searches, a paragraph with one of these style names counts as the
        /// header whatever its text.
        /// </summary>
        private static bool IsTocTitleStyleNameLocal(string styleNameLocal) {
            if (string.IsNullOrWhiteSpace(styleNameLocal)) {
                return false;
            }

            string name = styleNameLocal.Trim();
            return string.Equals(name, "目录标题", StringComparison.Ordinal)
                || string.Equals(name, "TocTitle", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>段落原始文本（保留方圆底部制表符 padding），供前置导航判定。</summary>
        public static string SafeRawParagraphText(WordInterop.Paragraph paragraph) {
            try {
                if (paragraph == null || paragraph.Range == null) {
                    return string.Empty;
                }

                // Strips only the trailing paragraph mark, vertical tab, cell-end mark and
                // newline, keeping spaces and tabs so ManualTocTrailingPaddingRegex can see the
                // padding.
                return (paragraph.Range.Text ?? string.Empty).TrimEnd('\r', '\u000B', '\u0007', '\n');
            }
            catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// 方圆「封面/往来明细表/目」等条目常为短词、无页码、无前导点，需在 Heading1 已命中后仍归类为目录行。
        /// </summary>
        public static bool IsPlainManualTocEntry(string text) {
            if (string.IsNullOrWhiteSpace(text)) {
                return false;
            }

            string trimmed = text.Trim();
            // Length 2 to 60 after trimming; for example "Cover" passes and a one-character line
            // does not.
            if (trimmed.Length < 2 || trimmed.Length > 60) {
                return false;
            }

            if (IsManualTocHeader(trimmed)) {
                return false;
            }

            if (CoverFieldLabelPrefixRegex.IsMatch(trimmed)) {
                return false;
            }

            // Lines with a page number are rejected here, so page-numbered lines are judged only
            // by IsManualTocEntry.
            if (DotLeaderPageRegex.IsMatch(trimmed) || TrailingPageNumberRegex.IsMatch(trimmed)) {
                return false;
            }

            return true;
        }

        public static bool TryLocateManualTocRangeInDocument(
            WordInterop.Document doc,
            out int startIndex,
            out int endIndex) {
            // Positions are character offsets from the delete range. endIndex is exclusive and
            // stops at the body title's start.
            return TryLocateManualTocRangeInDocument(doc, null, out startIndex, out endIndex);
        }

        public static bool TryLocateManualTocRangeInDocument(
            WordInterop.Document doc,
            DocumentStructure structure,
            out int startIndex,
            out int endIndex) {
            // The delete-range call overwrites startIndex; endIndex is copied from its exclusive
            // end only on success.
            startIndex = 0;
            endIndex = 0;

            WordInterop.Paragraph header;
            WordInterop.Paragraph bodyTitle;
            int deleteEnd;
            if (!TryLocateManualTocDeleteRange(doc, structure, out header, out bodyTitle, out startIndex, out deleteEnd)) {
                return false;
            }

            endIndex = deleteEnd;
            return true;
        }

        /// <summary>
        /// 按正文顺序定位手工目录区段落：先找近段首「目录」标题，再沿正文向下收集目录条目，
        /// 遇空段（若已有条目）或非目录形态即停，避免深扫到前辅文/描述段。
        /// </summary>
        public static bool TryLocateManualTocEntryParagraphs(
            WordInterop.Document doc,
            out WordInterop.Paragraph headerParagraph,
            out List<WordInterop.Paragraph> entryParagraphs,
            out string stopReason) {
            // Searches for the header from the start of the document.
            return TryLocateManualTocEntryParagraphs(doc, null, out headerParagraph, out entryParagraphs, out stopReason);
        }

        /// <summary>
        /// 与 <see cref="TryLocateManualTocEntryParagraphs(WordInterop.Document,out WordInterop.Paragraph,out List{WordInterop.Paragraph},out string)"/>
        /// 相同，但须在 <paramref name="searchAfterParagraph"/> 之后查找「目录」标题（编制日期 → 目录 → 目录条目 → 正文标题）。
        /// </summary>
        public static bool TryLocateManualTocEntryParagraphs(
            WordInterop.Document doc,
            WordInterop.Paragraph searchAfterParagraph,
            out WordInterop.Paragraph headerParagraph,
            out List<WordInterop.Paragraph> entryParagraphs,
            out string stopReason) {
            headerParagraph = null;
            entryParagraphs = new List<WordInterop.Paragraph>();
            // Stays at its initial value when the loop ends by reaching the document end or the
            // scan limit.
            stopReason = "未找到条目";

            if (doc == null) {
                return false;
            }

            if (!TryFindManualTocHeaderParagraph(doc, searchAfterParagraph, out headerParagraph)) {
                stopReason = searchAfterParagraph != null ? "编制日期后未找到目录标题" : "未找到目录标题";
                return false;
            }

            // Paragraph.Next returns null past the last paragraph, which ends the loop.
            WordInterop.Paragraph current = headerParagraph.Next(Type.Missing);
            int scanned = 0;
            bool enteredListArea = false;

            while (current != null && scanned < DefaultEntryScanLimit) {
                scanned++;
                string text = SafeTrimParagraphText(current);
                string rawText = SafeRawParagraphText(current);

                // Blank lines cost one unit of the scan budget even while being passed over.
                if (string.IsNullOrEmpty(text)) {
                    if (entryParagraphs.Count > 0) {
                        stopReason = "条目后遇空段";
                        break;
                    }

                    current = current.Next(Type.Missing);
                    continue;
                }

                string styleLocal = TryGetParagraphStyleNameLocal(current);
                // Unlike the structure path, there is no role or container check here; only the
                // style and text decide whether to stop.
                if (ShouldStopManualTocEntryScan(text, styleLocal)) {
                    stopReason = "命中正文标题样式终止:" + PreviewTextForLog(text);
                    break;
                }

                if (!enteredListArea) {
                    // Passing the raw text turns on the trailing-padding rule that the structure
                    // path cannot use.
                    if (LooksLikeFangYuanManualTocListItem(text, rawText)) {
                        enteredListArea = true;
                    }
                    else if (ShouldSkipFrontMatterAfterTocHeader(text, styleLocal, ParagraphRole.Unknown)) {
                        AutoFormatDiagnostics.LogManualTocFrontMatterSkip(text, "目录后前辅文");
                        current = current.Next(Type.Missing);
                        continue;
                    }
                    else {
                        stopReason = "未进入手工目录列表区:" + PreviewTextForLog(text);
                        break;
                    }
                }

                // Same three-way acceptance as the structure path, but with raw text available to
                // the list-item test.
                if (IsManualTocEntry(text)
                    || IsPlainManualTocEntry(text)
                    || LooksLikeFangYuanManualTocListItem(text, rawText)) {
                    entryParagraphs.Add(current);
                    current = current.Next(Type.Missing);
                    continue;
                }

                stopReason = "非目录条目形态:" + PreviewTextForLog(text);
                break;
            }

            if (entryParagraphs.Count == 0) {
                return false;
            }

            // Re-reading the text of every entry is for the diagnostic log only.
            var texts = new List<string>();
            foreach (WordInterop.Paragraph entry in entryParagraphs) {
                texts.Add(SafeTrimParagraphText(entry));
            }

            AutoFormatDiagnostics.LogManualTocEntryList(texts);

            WordInterop.Paragraph last = entryParagraphs[entryParagraphs.Count - 1];
            // The Range reads here are not guarded, unlike most interop reads in this class.
            AutoFormatDiagnostics.LogManualTocLocate(
                SafeTrimParagraphText(headerParagraph),
                headerParagraph.Range.Start,
                headerParagraph.Range.End,
                SafeTrimParagraphText(last),
                last.Range.Start,
                last.Range.End,
                stopReason);
            return true;
        }

        public static bool TryFindManualTocHeaderParagraph(WordInterop.Document doc, out WordInterop.Paragraph headerParagraph) {
            return TryFindManualTocHeaderParagraph(doc, null, out headerParagraph);
        }

        /// <summary>
        /// 在 <paramref name="searchAfterParagraph"/> 之后查找「目录」标题（目录标题样式，或目录前批注/空段间隙）。
        /// </summary>
        public static bool TryFindManualTocHeaderParagraph(
            WordInterop.Document doc,
            WordInterop.Paragraph searchAfterParagraph,
            out WordInterop.Paragraph headerParagraph) {
            headerParagraph = null;
            if (doc == null) {
                return false;
            }

            if (searchAfterParagraph == null) {
                return TryFindManualTocHeaderParagraphFromDocumentStart(doc, out headerParagraph);
            }

            int afterEnd;
            try {
                // If the anchor's end cannot be read, the search gives up.
                afterEnd = searchAfterParagraph.Range.End;
            }
            catch {
                return false;
            }

            WordInterop.Paragraph current = searchAfterParagraph.Next(Type.Missing);
            int scanned = 0;
            while (current != null && scanned < DefaultHeaderScanLimit) {
                scanned++;
                string text = SafeTrimParagraphText(current);
                string styleLocal = TryGetParagraphStyleNameLocal(current);

                // A paragraph counts as the header either by its text or by a contents-title style
                // name.
                if (IsManualTocHeader(text) || IsTocTitleStyleNameLocal(styleLocal)) {
                    try {
                        // A candidate starting before the anchor's end is passed over. If its
                        // start cannot be read, the empty catch lets it be accepted.
                        if (current.Range.Start < afterEnd) {
                            current = current.Next(Type.Missing);
                            continue;
                        }
                    }
                    catch {
                    }

                    headerParagraph = current;
                    return true;
                }

                // Blank gaps and entry-shaped lines are passed over; any other non-empty text ends
                // the search, so the header must follow the anchor after only such lines.
                if (!IsSkippableGapBeforeManualTocHeader(text)) {
                    if (!string.IsNullOrEmpty(text) && !IsManualTocEntry(text)) {
                        break;
                    }
                }

                current = current.Next(Type.Missing);
            }

            return false;
        }

        private static bool TryFindManualTocHeaderParagraphFromDocumentStart(WordInterop.Document doc, out WordInterop.Paragraph headerParagraph) {
            headerParagraph = null;
            if (doc == null) {
                return false;
            }

            int paragraphCount = 0;
            try {
                // If the count cannot be read, the limit becomes 0 and the loop stops on its first
                // paragraph, returning false.
                paragraphCount = doc.Paragraphs.Count;
            }
            catch {
                paragraphCount = 0;
            }

            int limit = Math.Min(paragraphCount, DefaultHeaderScanLimit);
            int scanned = 0;
            // The whole paragraph collection is enumerated, but the loop breaks once scanned
            // exceeds the limit.
            foreach (WordInterop.Paragraph paragraph in doc.Paragraphs) {
                scanned++;
                if (scanned > limit) {
                    break;
                }

                string text = SafeTrimParagraphText(paragraph);
                string styleLocal = TryGetParagraphStyleNameLocal(paragraph);
                if (IsManualTocHeader(text) || IsTocTitleStyleNameLocal(styleLocal)) {
                    headerParagraph = paragraph;
                    return true;
                }
            }

            return false;
        }

        private static bool IsSkippableGapBeforeManualTocHeader(string trimmedText) {
            if (string.IsNullOrEmpty(trimmedText)) {
                return true;
            }

            string collapsed = Regex.Replace(trimmedText, @"[\s\u00A0\u3000]+", string.Empty);
            // With already-trimmed text this is true only for empty or all-whitespace strings.
            return collapsed.Length == 0;
        }

        /// <summary>
        /// 导出目录域「更新」：删除目录标题起至正文「第一个标题」（或 <paramref name="bodyTitleParagraph"/>）止，
        /// 不含正文标题；目录条目为正文目录页码。
        /// </summary>
        public static bool TryLocateManualTocDeleteRange(
            WordInterop.Document doc,
            DocumentStructure structure,
            out WordInterop.Paragraph headerParagraph,
            out WordInterop.Paragraph bodyTitleParagraph,
            out int deleteStart,
            out int deleteEndExclusive) {
            headerParagraph = null;
            bodyTitleParagraph = null;
            deleteStart = 0;
            deleteEndExclusive = 0;

            if (doc == null) {
                return false;
            }

            // The header is always searched from the document start here, with no anchor
            // paragraph.
            if (!TryFindManualTocHeaderParagraph(doc, out headerParagraph)) {
                return false;
            }

            // The title resolved from the structure comes first; only when none is accepted is the
            // region after the header scanned.
            bodyTitleParagraph = TryResolveBodyTitleParagraphForManualTocReplace(doc, structure);
            if (bodyTitleParagraph == null) {
                if (!TryFindBodyTitleParagraphForTocReplace(doc, headerParagraph, structure, out bodyTitleParagraph)) {
                    return false;
                }
            }

            try {
                deleteStart = headerParagraph.Range.Start;
                // The end is the title's start, so the title paragraph itself survives the
                // deletion.
                deleteEndExclusive = bodyTitleParagraph.Range.Start;
            }
            catch {
                return false;
            }

            // Rejects a title at or before the header. For example, a title resolved from a cover
            // page above the contents gives an end below the start.
            if (deleteEndExclusive <= deleteStart) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 用解析阶段已确认的正文「第一个标题」（与 Heading1 名称、章节层级一致）作为替换结束边界，
        /// 优先于重新扫描目录区（避免部分方圆文档仅 Heading1 层级化、样式名非标准 Heading 导致误判）。
        /// </summary>
        public static WordInterop.Paragraph TryResolveBodyTitleParagraphForManualTocReplace(WordInterop.Document doc, DocumentStructure structure) {
            if (doc == null) {
                return null;
            }

            // The resolver works in three tiers, each checked by
            // IsAcceptableBodyTitleAnchorParagraph: the structure's TitleParagraphIndex, then any
            // Title-role paragraph that is a title candidate in document order, then Heading1
            // paragraphs after the analysed contents.
            if (structure != null && structure.TitleParagraphIndex >= 0
                && structure.TitleParagraphIndex < structure.Paragraphs.Count) {
                WordInterop.Paragraph live = ResolveLiveParagraphFromAnalysis(doc, structure.Paragraphs[structure.TitleParagraphIndex]);
                if (IsAcceptableBodyTitleAnchorParagraph(doc, structure, live)) {
                    return live;
                }
            }

            if (structure?.Paragraphs != null) {
                for (int i = 0; i < structure.Paragraphs.Count; i++) {
                    ParagraphAnalysis analysis = structure.Paragraphs[i];
                    if (analysis == null || analysis.IsEmpty || analysis.Role != ParagraphRole.Title) {
                        continue;
                    }

                    if (!DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(analysis.Text)) {
                        continue;
                    }

                    WordInterop.Paragraph live = ResolveLiveParagraphFromAnalysis(doc, analysis);
                    if (IsAcceptableBodyTitleAnchorParagraph(doc, structure, live)) {
                        return live;
                    }
                }
            }

            if (structure?.Paragraphs != null) {
                // A negative contents end means none was found, and the Heading1 search then
                // starts at index 0.
                int tocEnd = DocumentStructureAnalyzer.GetTableOfContentsEndExclusiveIndex(structure);
                if (tocEnd < 0) {
                    tocEnd = 0;
                }

                for (int i = tocEnd; i < structure.Paragraphs.Count; i++) {
                    ParagraphAnalysis analysis = structure.Paragraphs[i];
                    if (analysis == null || analysis.IsEmpty || analysis.Role != ParagraphRole.Heading1) {
                        continue;
                    }

                    if (!DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(analysis.Text)) {
                        continue;
                    }

                    WordInterop.Paragraph live = ResolveLiveParagraphFromAnalysis(doc, analysis);
                    if (IsAcceptableBodyTitleAnchorParagraph(doc, structure, live)) {
                        return live;
                    }
                }
            }

            return null;
        }

        private static bool IsAcceptableBodyTitleAnchorParagraph(WordInterop.Document doc, DocumentStructure structure, WordInterop.Paragraph paragraph) {
            if (paragraph == null) {
                return false;
            }

            // A paragraph inside a Word field contents cannot serve as the body boundary.
            if (IsParagraphInsideAutoTableOfContents(doc, paragraph)) {
                return false;
            }

            string text = SafeTrimParagraphText(paragraph);
            if (string.IsNullOrEmpty(text)) {
                return false;
            }

            // Entry-shaped text is rejected before the title-text match, so an entry-like line
            // never becomes the boundary even if it equals the structure title.
            if (LooksLikeFangYuanManualTocListItem(text, SafeRawParagraphText(paragraph))) {
                return false;
            }

            if (structure != null && structure.TitleParagraphIndex >= 0
                && structure.TitleParagraphIndex < structure.Paragraphs.Count) {
                ParagraphAnalysis sa = structure.Paragraphs[structure.TitleParagraphIndex];
                // Compared with the trimmed analysed title text, ordinally.
                if (sa != null && !string.IsNullOrWhiteSpace(sa.Text)
                    && string.Equals(text, sa.Text.Trim(), StringComparison.Ordinal)) {
                    return true;
                }
            }

            if (DocumentStructureAnalyzer.IsDocumentTitleStyleName(TryGetParagraphStyleNameLocal(paragraph))) {
                return true;
            }

            // Last resort: a title candidate that does not begin with body heading numbering.
            return DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(text)
                   && !DocumentStructureAnalyzer.StartsWithBodyHeadingNumbering(text);
        }

        private static WordInterop.Paragraph ResolveLiveParagraphFromAnalysis(WordInterop.Document doc, ParagraphAnalysis analysis) {
            if (doc == null || analysis == null) {
                return null;
            }

            // RangeStart is an offset recorded during analysis; a value of 0, as for the first
            // paragraph, skips the proximity search.
            if (analysis.RangeStart > 0) {
                WordInterop.Paragraph best = null;
                int bestDist = int.MaxValue;
                try {
                    foreach (WordInterop.Paragraph p in doc.Paragraphs) {
                        int start;
                        try {
                            start = p.Range.Start;
                        }
                        catch {
                            continue;
                        }

                        // Takes the live paragraph whose start is nearest, within 8 characters, so
                        // small edits since analysis are tolerated. For RangeStart 120 with starts
                        // at 115 and 126, the distances are 5 and 6, so 115 wins; ties keep the
                        // earlier paragraph because the test is strict.
                        int dist = Math.Abs(start - analysis.RangeStart);
                        if (dist <= 8 && dist < bestDist) {
                            bestDist = dist;
                            best = p;
                        }
                    }
                }
                catch {
                }

                if (best != null) {
                    return best;
                }
            }

            // Otherwise it looks the paragraph up by analysed index, then falls back to the
            // Paragraph object kept in the analysis.
            return StyleApplier.TryGetLiveParagraph(doc, analysis.Index) ?? analysis.Paragraph;
        }

        public static bool TryFindBodyTitleParagraphForTocReplace(
            WordInterop.Document doc,
            WordInterop.Paragraph headerParagraph,
            DocumentStructure structure,
            out WordInterop.Paragraph bodyTitleParagraph) {
            bodyTitleParagraph = null;
            if (doc == null || headerParagraph == null) {
                return false;
            }

            WordInterop.Paragraph anchored = TryResolveBodyTitleParagraphForManualTocReplace(doc, structure);
            // The anchored result is checked again before it is accepted.
            if (anchored != null && IsAcceptableBodyTitleAnchorParagraph(doc, structure, anchored)) {
                bodyTitleParagraph = anchored;
                AutoFormatDiagnostics.LogManualTocFrontMatterSkip(SafeTrimParagraphText(bodyTitleParagraph), "正文标题(活锚点/结构Title)");
                return true;
            }

            WordInterop.Paragraph current = headerParagraph.Next(Type.Missing);
            int scanned = 0;

            while (current != null && scanned < DefaultEntryScanLimit) {
                scanned++;
                string text = SafeTrimParagraphText(current);
                // Blank lines are passed over without a stop test.
                if (string.IsNullOrEmpty(text)) {
                    current = current.Next(Type.Missing);
                    continue;
                }

                string rawText = SafeRawParagraphText(current);
                string styleLocal = TryGetParagraphStyleNameLocal(current);
                // The title test runs before the stop test, so a heading-styled title candidate is
                // taken as the boundary rather than ending the scan.
                if (IsBodyTitleParagraphForTocReplace(current, text, rawText, styleLocal, doc, structure)) {
                    bodyTitleParagraph = current;
                    AutoFormatDiagnostics.LogManualTocFrontMatterSkip(text, "正文标题(目录区结束边界)");
                    return true;
                }

                // Reaching the appendix or a built-in heading style that was not taken as the
                // title makes the method fail, rather than treating that paragraph as the
                // boundary.
                if (ShouldStopManualTocForwardScanForBodyBoundary(current, styleLocal, doc, structure)) {
                    AutoFormatDiagnostics.LogManualTocFrontMatterSkip(text, "手工目录扫描终止(遇正文标题/附录)");
                    return false;
                }

                // Every other non-blank line between the header and the title is logged as part of
                // the region to delete.
                AutoFormatDiagnostics.LogManualTocFrontMatterSkip(text, "手工目录区(将删除)");
                current = current.Next(Type.Missing);
            }

            return false;
        }

        private static bool IsBodyTitleParagraphForTocReplace(
            WordInterop.Paragraph paragraph,
            string text,
            string rawText,
            string styleLocal,
            WordInterop.Document doc,
            DocumentStructure structure) {
            if (paragraph == null) {
                return false;
            }

            if (IsParagraphInsideAutoTableOfContents(doc, paragraph)) {
                return false;
            }

            if (string.IsNullOrEmpty(text)) {
                return false;
            }

            // Checks run in order: title style, exact match with the structure title, a title
            // candidate that is neither heading-styled nor entry-shaped, then a heading-styled
            // title candidate.
            if (DocumentStructureAnalyzer.IsDocumentTitleStyleName(styleLocal)) {
                return true;
            }

            if (TryMatchStructureTitleParagraph(paragraph, text, doc, structure)) {
                return true;
            }

            if (DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(text)
                && !StyleApplier.IsBuiltInHeadingStyleLocalName(styleLocal)
                && !LooksLikeFangYuanManualTocListItem(text, rawText)) {
                return true;
            }

            // Heading-styled title candidates are accepted even when entry-shaped, unlike the
            // non-heading case above.
            if (StyleApplier.IsBuiltInHeadingStyleLocalName(styleLocal)
                && DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(text)) {
                return true;
            }

            return false;
        }

        private static bool ShouldStopManualTocForwardScanForBodyBoundary(
            WordInterop.Paragraph paragraph,
            string styleLocal,
            WordInterop.Document doc,
            DocumentStructure structure) {
            if (paragraph == null) {
                return false;
            }

            if (structure != null
                && structure.AppendixStartIndex >= 0
                && structure.Paragraphs != null
                && structure.AppendixStartIndex < structure.Paragraphs.Count) {
                ParagraphAnalysis appendix = structure.Paragraphs[structure.AppendixStartIndex];
                if (appendix != null && appendix.RangeStart > 0) {
                    try {
                        // Compares a live offset with the offset recorded in the analysis;
                        // paragraphs at or past the appendix start end the scan.
                        if (paragraph.Range.Start >= appendix.RangeStart) {
                            return true;
                        }
                    }
                    catch {
                    }
                }
            }

            try {
                if (StyleApplier.IsBuiltInHeadingStyleLocalName(styleLocal)) {
                    return true;
                }
            }
            catch {
            }

            return false;
        }

        private static bool TryMatchStructureTitleParagraph(
            WordInterop.Paragraph paragraph,
            string actualText,
            WordInterop.Document doc,
            DocumentStructure structure) {
            if (paragraph == null || doc == null || structure?.Paragraphs == null || structure.TitleParagraphIndex < 0) {
                return false;
            }

            if (IsParagraphInsideAutoTableOfContents(doc, paragraph)) {
                return false;
            }

            // The analysed title must have the Title role, be non-empty and pass the
            // title-candidate test before its text is compared.
            ParagraphAnalysis metadata = structure.Paragraphs[structure.TitleParagraphIndex];
            if (metadata == null || metadata.Role != ParagraphRole.Title || metadata.IsEmpty) {
                return false;
            }

            if (!DocumentStructureAnalyzer.IsLikelyDocumentTitleCandidate(metadata.Text)) {
                return false;
            }

            string expected = metadata.Text != null ? metadata.Text.Trim() : string.Empty;
            if (string.IsNullOrEmpty(expected) || !string.Equals(expected, actualText, StringComparison.Ordinal)) {
                return false;
            }

            // When field contents exist, lying after the end of the last one is enough. Otherwise
            // the paragraph must start exactly where the live paragraph of the analysed title
            // starts.
            if (doc.TablesOfContents != null && doc.TablesOfContents.Count > 0) {
                int tocEnd = GetAutoTableOfContentsEndExclusive(doc);
                if (tocEnd > 0) {
                    try {
                        return paragraph.Range.Start >= tocEnd;
                    }
                    catch {
                        return false;
                    }
                }
            }

            WordInterop.Paragraph live = StyleApplier.TryGetLiveParagraph(doc, metadata.Index) ?? metadata.Paragraph;
            if (live == null) {
                return false;
            }

            try {
                return live.Range.Start == paragraph.Range.Start;
            }
            catch {
                // If offsets cannot be read, the comparison falls back to the two interop
                // references.
                return ReferenceEquals(live, paragraph);
            }
        }

        private static bool IsParagraphInsideAutoTableOfContents(WordInterop.Document doc, WordInterop.Paragraph paragraph) {
            if (doc == null || paragraph == null) {
                return false;
            }

            if (doc.TablesOfContents == null || doc.TablesOfContents.Count == 0) {
                return false;
            }

            try {
                int start = paragraph.Range.Start;
                // TablesOfContents is a 1-based COM collection; the paragraph is inside when its
                // start lies in [Range.Start, Range.End).
                for (int i = 1; i <= doc.TablesOfContents.Count; i++) {
                    WordInterop.TableOfContents toc = doc.TablesOfContents[i];
                    if (toc != null && start >= toc.Range.Start && start < toc.Range.End) {
                        return true;
                    }
                }
            }
            catch {
            }

            return false;
        }

        private static int GetAutoTableOfContentsEndExclusive(WordInterop.Document doc) {
            if (doc?.TablesOfContents == null || doc.TablesOfContents.Count == 0) {
                return 0;
            }

            // Takes the largest end offset over all field contents; it is 0 when there are none,
            // or when reading fails before any end has been seen.
            int maxEnd = 0;
            try {
                for (int i = 1; i <= doc.TablesOfContents.Count; i++) {
                    WordInterop.TableOfContents toc = doc.TablesOfContents[i];
                    if (toc == null) {
                        continue;
                    }

                    if (toc.Range.End > maxEnd) {
                        maxEnd = toc.Range.End;
                    }
                }
            }
            catch {
            }

            return maxEnd;
        }

        private static bool IsParagraphAfter(WordInterop.Paragraph paragraph, int positionExclusive) {
            if (paragraph == null) {
                return false;
            }

            try {
                // Strictly after the position; an unreadable range gives false.
                return paragraph.Range.Start > positionExclusive;
            }
            catch {
                return false;
            }
        }

        public static bool IsFangYuanTocTitleParagraph(WordInterop.Paragraph paragraph) {
            if (paragraph == null) {
                return false;
            }

            string text = SafeTrimParagraphText(paragraph);
            if (IsManualTocHeader(text)) {
                return true;
            }

            // Also compares the text with the spaced display constant.
            string normalized = BuildFangYuanTocTitleDisplayText();
            return string.Equals(text, normalized, StringComparison.Ordinal);
        }

        public static bool TryLocateManualTocPartsInDocument(
            WordInterop.Document doc,
            out WordInterop.Paragraph headerParagraph,
            out WordInterop.Paragraph lastEntryParagraph) {
            return TryLocateManualTocPartsInDocument(doc, null, out headerParagraph, out lastEntryParagraph);
        }

        public static bool TryLocateManualTocPartsInDocument(
            WordInterop.Document doc,
            WordInterop.Paragraph searchAfterParagraph,
            out WordInterop.Paragraph headerParagraph,
            out WordInterop.Paragraph lastEntryParagraph) {
            headerParagraph = null;
            lastEntryParagraph = null;

            List<WordInterop.Paragraph> entries;
            string stopReason;
            if (!TryLocateManualTocEntryParagraphs(doc, searchAfterParagraph, out headerParagraph, out entries, out stopReason)) {
                return false;
            }

            // Success guarantees a non-empty list, so the last element exists.
            lastEntryParagraph = entries[entries.Count - 1];
            return true;
        }

        public static bool TryLocateManualTocPartsInDocument(
            WordInterop.Document doc,
            out WordInterop.Paragraph headerParagraph,
            out int lastEntryRangeEnd) {
            lastEntryRangeEnd = 0;
            WordInterop.Paragraph last;
            if (!TryLocateManualTocPartsInDocument(doc, out headerParagraph, out last)) {
                return false;
            }

            // End offset of the last entry, found by searching from the document start with no
            // anchor.
            lastEntryRangeEnd = last.Range.End;
            return true;
        }

        private static string PreviewTextForLog(string text) {
            // The log preview is limited to 40 characters.
            return AutoFormatDiagnostics.PreviewText(text, 40);
        }

        /// <summary>
        /// 是否应停止扫描「目录」标题之后的手工目录条目（遇正文标题或命中标题样式）。
        /// </summary>
        public static bool ShouldStopManualTocEntryScan(ParagraphAnalysis paragraph) {
            if (paragraph == null) {
                // A null paragraph stops the scan, although the index scan skips nulls before
                // calling this.
                return true;
            }

            if (paragraph.Role == ParagraphRole.Title || paragraph.Role == ParagraphRole.Subtitle) {
                return true;
            }

            if (DocumentStructureAnalyzer.IsDocumentTitleStyleName(paragraph.OriginalStyleName)) {
                return true;
            }

            string text = paragraph.Text ?? string.Empty;
            // A built-in heading style stops the scan unless the text is entry-shaped and has no
            // body heading numbering. For example, a Heading 1 paragraph reading "Cover" continues
            // the list.
            if (StyleApplier.IsBuiltInHeadingStyleLocalName(paragraph.OriginalStyleName)) {
                if (IsPlainManualTocEntry(text) || IsManualTocEntry(text)) {
                    if (!DocumentStructureAnalyzer.StartsWithBodyHeadingNumbering(text)) {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        public static bool ShouldStopManualTocEntryScan(WordInterop.Paragraph paragraph) {
            if (paragraph == null) {
                return true;
            }

            string text = SafeTrimParagraphText(paragraph);
            string styleLocal = TryGetParagraphStyleNameLocal(paragraph);
            // Unlike the ParagraphAnalysis overload, roles are not consulted; only the style and
            // text decide.
            return ShouldStopManualTocEntryScan(text, styleLocal);
        }

        private static bool ShouldStopManualTocEntryScan(string text, string styleNameLocal) {
            // A paragraph whose style name is empty or unreadable never stops the scan.
            if (string.IsNullOrEmpty(styleNameLocal)) {
                return false;
            }

            try {
                if (DocumentStructureAnalyzer.IsDocumentTitleStyleName(styleNameLocal)) {
                    return true;
                }

                if (StyleApplier.IsBuiltInHeadingStyleLocalName(styleNameLocal)) {
                    if (IsPlainManualTocEntry(text) || IsManualTocEntry(text)) {
                        if (!DocumentStructureAnalyzer.StartsWithBodyHeadingNumbering(text)) {
                            return false;
                        }
                    }

                    return true;
                }
            }
            catch {
            }

            return false;
        }

        public static string BuildFangYuanTocTitleDisplayText() {
            // Returns the spaced title constant unchanged.
            return FangYuanTocTitleDisplayText;
        }

        public static string SafeTrimParagraphText(WordInterop.Paragraph paragraph) {
            try {
                if (paragraph == null || paragraph.Range == null) {
                    return string.Empty;
                }

                string raw = paragraph.Range.Text ?? string.Empty;
                // Strips trailing Word control marks, then trims all surrounding whitespace; a
                // null or unreadable paragraph yields empty text, which callers treat as a blank
                // line.
                return raw.TrimEnd('\r', '\u000B', '\u0007', '\n').Trim();
            }
            catch {
                return string.Empty;
            }
        }
    }
}
