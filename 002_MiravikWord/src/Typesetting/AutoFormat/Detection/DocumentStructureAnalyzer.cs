/*
 * Builds a DocumentStructure from a Word document in a fixed sequence. One pass reads every
 * paragraph's text, range offsets, table membership, style and outline level into
 * ParagraphAnalysis entries. Successive detectors then assign roles such as table of contents,
 * cover, title, front matter, headings, signature and captions by writing roles and index fields
 * on that shared structure. Later steps read what earlier ones wrote: table-of-contents roles must
 * exist before the title search start is computed, and the title block must be known before the
 * front-matter and numbered-heading scan starts are resolved. At the end, any paragraph still
 * Unknown that has text and sits outside a table becomes body text, every empty or in-table
 * paragraph becomes Skip, and heading and body totals are tallied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Word;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    /// <summary>
    /// 文档结构分析器:采集段落基础信息,并识别目录、封面、篇名、前辅文、标题、落款与正文等角色。
    /// </summary>
    public static class DocumentStructureAnalyzer
    {
        /// <summary>无封面时：标题顶部判定时正文标题块最大行数（含标题行，含间隔空段）。</summary>
        private const int MaxNonEmptyParagraphsInTitleRegion = 15;

        /// <summary>标题块连续行数上限（主标题 + 副标题等）。</summary>
        private const int MaxBodyTitleBlockLines = 4;

        /// <summary>标题块内允许的最大连续空段数。</summary>
        private const int MaxEmptyGapsInTitleBlock = 1;

        /// <summary>
        /// 无编号章节启发式：段落文本最大字数（不含标点时）。
        /// </summary>
        private const int MaxUnnumberedHeading1Chars = 35;

        /// <summary>节律判定中视为长正文的最少字数。</summary>
        private const int MinRhythmBodyChars = 40;

        /// <summary>全文段数不足落款扫描窗口时,仅扫描的末尾段数。</summary>
        private const int SignatureTailParagraphsWhenDocumentShorterThanWindow = 2;

        /// <summary>
        /// 域标签行判定（共用于签约方块识别与读值）：甲方/乙方/丙方/委托方/受托方/发包方/承包方/建设方/监理方/投资方/供方/需方等
        /// 约定俗成的合同/报告域标签。判定只看"每行开头"的标签+半角/全角冒号，避免误判正文段落。
        /// </summary>
        private static readonly Regex FieldLabelLeadingRegex = new Regex(
            @"^(甲方|乙方|丙方|丁方|委托方|受托方|发包方|承包方|建设方|监理方|投资方|供方|需方|出卖人|买受人|出租人|承租人|建设单位|咨询单位|施工单位|监理单位|设计单位|投资单位|项目名称|工程名称|建设地点|联系人|联系电话|地址|日期|编制单位|审核单位|测评企业|报告编制|报告编制时间|编制时间|编制日期|送审单位|主编单位)\s*[:：]",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches a single Latin letter at line start followed by a full stop, an ideographic
        /// comma or a closing parenthesis, such as A. or b、; such lines are rejected as titles and
        /// as unnumbered chapter names.
        /// </summary>
        private static readonly Regex LetterItemLeadingRegex = new Regex(
            @"^\s*[A-Za-z][\.、\)]\s*",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches a leading circled number from ① to ⑮; like letter items, these count as list
        /// entries rather than headings.
        /// </summary>
        private static readonly Regex CircledNumberLeadingRegex = new Regex(
            @"^\s*[①②③④⑤⑥⑦⑧⑨⑩⑪⑫⑬⑭⑮]\s*",
            RegexOptions.Compiled);

        /// <summary>
        /// Any one of these words makes a line a narrative-sentence candidate in
        /// LooksLikeBodyNarrativeSentence; single-character entries match anywhere in the text, and
        /// that method also requires length or punctuation before it accepts the line.
        /// </summary>
        private static readonly string[] BodyNarrativeKeywords =
        {
            "根据", "依据", "为了", "鉴于", "经", "现", "如下", "应当", "必须", "包括", "负责"
        };

        /// <summary>
        /// Matches clause openers such as 第十二条 or 第3款: Arabic digits or Chinese numerals followed
        /// by 条, 款 or 项, then optional separators.
        /// </summary>
        private static readonly Regex ArticleClauseLeadingRegex = new Regex(
            @"^\s*第[0-9零一二三四五六七八九十百千]+[条款项][、\.。\s]*",
            RegexOptions.Compiled);

        /// <summary>
        /// A front-matter paragraph containing any of these keywords anywhere in its text is a
        /// candidate for the FrontMatterLabel role in DetectFrontMatterZone.
        /// </summary>
        private static readonly string[] FrontMatterLabelKeywords =
        {
            "审核说明", "适用说明", "阅读提示", "重要提示", "编制说明", "送审资料", "资料清单",
            "签约主体", "合同主体", "项目基本信息", "鉴于", "前言", "引言", "摘要", "关键词"
        };

        /// <summary>
        /// Only numbering pattern IDs in this set can mark the first formal Heading 1 that closes
        /// the front-matter zone; matching ignores case.
        /// </summary>
        private static readonly HashSet<string> StrongH1PatternIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "chapter_章",
            "chapter_节",
            "chapter_篇",
            "chapter_部",
            "chapter_条",
            "chinese_ideographic",
            "arabic_nested_1",
        };

        private static readonly HashSet<string> WeakH1PatternIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "chinese_parenthesized",
            "arabic_parenthesized",
            "arabic_trailing",
        };

        /// <summary>
        /// 分析文档结构并返回 <see cref="DocumentStructure"/>。
        /// 依次完成段落基础信息采集、目录/封面/篇名/前辅文/标题/落款/图表题识别,并统计标题与正文段数。
        /// </summary>
        public static DocumentStructure Analyze(Document doc, FormatOptions options)
        {
            // A null document is rejected, while null options fall back to defaults, so every
            // detector below receives a non-null options object.
            if (doc == null)
            {
                throw new ArgumentNullException(nameof(doc));
            }

            if (options == null)
            {
                options = new FormatOptions();
            }

            DocumentStructure structure = new DocumentStructure();

            // All later steps read structure.Paragraphs, so this list must be complete before
            // anything else runs. A paragraph's list index is its position in this list, while
            // ParagraphAnalysis.Index is its 1-based position in doc.Paragraphs.
            ScanParagraphsBasicInfo(doc, structure);
            FormatPipelineSupport.PumpMessagesIfDue();

            // Table-of-contents roles are marked first because the title search start, the
            // numbered-heading scan start and the evaluation-report title check all look for the
            // last TableOfContents paragraph.
            MarkExistingTableOfContentsRanges(doc, structure);

            // Manual table-of-contents detection runs only when Word reports no TOC field, so a
            // document with a real TOC never also gets manually inferred TOC ranges.
            if (!HasAutomaticTableOfContents(doc))
            {
                ManualTableOfContentsDetector.MarkManualTableOfContentsRanges(structure);
            }

            // 只提升"保护节/文稿已具备大纲级别"的段落,
            // 由 HeadingRoleDetector 统一按 OutlineLevel→H1/H2 判角色。
            TitleDetector.PreserveExistingOutline(structure.Paragraphs, options);

            // Cover detection runs before title detection because the title search start depends
            // on HasCoverPage, HasCoverBlock and the cover metadata indexes.
            CoverDetector.Detect(doc, structure, options);
            FormatPipelineSupport.PumpMessagesIfDue();

            DetectDocumentTitleAndSubtitle(structure, options);
            // The evaluation-report path already calls this before it returns; this call also
            // covers lines that the general title scan has just given the Title role.
            CoverDetector.ExcludeTitleLinesFromCoverMetadata(structure);
            // Front-matter detection depends on TitleParagraphIndex, so it must follow title
            // detection; the FrontMatterEndIndex it sets feeds the numbered-heading scan start
            // resolved next.
            DetectFrontMatterZone(structure, options);

            if (options.DetectAppendixAndTailPage)
            {
                BrandPageDetector.Detect(doc, structure, options);
            }

            // The start passed to TitleDetector.Detect is derived from the title block, the
            // front-matter end and the TOC end computed by the steps above, so those steps must
            // finish first.
            int headingNumberingScanStart = ResolveHeadingNumberingScanStartIndex(structure, options);
            TitleDetector.Detect(structure.Paragraphs, options, headingNumberingScanStart);
            FormatPipelineSupport.PumpMessagesIfDue();
            // This step changes only paragraphs that already carry the BodyList role, so it has an
            // effect only after earlier steps have assigned that role.
            PromoteInstructionBodyListToBodyText(structure);

            if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.HeadingDetail("(结构识别) TitleDetector 已完成,继续落款/图题等后续步骤");
            }

            // SignatureDetector runs whenever this point is reached; the dual-column block
            // detector is an optional second pass controlled by its own option.
            SignatureDetector.Detect(structure, options);
            if (options.DetectDualSignatureColumns)
            {
                SignatureBlockDetector.Detect(structure, options);
            }

            // 落款识别可能为稿样日期误打 SignatureUnit 并吞入其后的 Body 段;
            // SignatureDetector/SignatureBlockDetector 对未验证日期只失效 IsSignatureDate,
            // 不清空 SignatureBlock 容器。此处先按容器 Role 失效误判日期,再 ApplyInSignatureBlockRange。
            SignatureDetector.InvalidateSpuriousSignatureDates(structure, options);

            // When signature detection is enabled and a range can be resolved, roles inside that
            // range are applied again. The range comes from SignatureBlock when it is set,
            // otherwise from the spread of signature name and date indexes.
            if (options.DetectSignature &&
                TryResolveSignatureBlockRange(structure, out int sigBlockStartForReconcile, out int sigBlockEndForReconcile))
            {
                SignatureDetector.ApplyInSignatureBlockRange(
                    structure, sigBlockStartForReconcile, sigBlockEndForReconcile);
            }
            // Caption and appendix detection run before the Unknown-to-body fill, so a role set
            // here survives FillRemainingRolesAsBody unless the paragraph is empty or in a table.
            FigureCaptionAndAppendixDetector.Detect(doc, structure, options);
            FormatPipelineSupport.PumpMessagesIfDue();

            // Must run before ComputeCounts, which counts BodyText; until this fill, unlabelled
            // paragraphs are Unknown and would not be counted.
            FillRemainingRolesAsBody(structure);
            AutoFormatDiagnostics.LogTracedParagraphSnapshots(doc, structure.Paragraphs, "结构识别完成");
            ComputeCounts(structure);

            // Summarises the signature block as start..end|layout for the log, or 无 when no block
            // start is set; a block over list indexes 40 to 43 reads 40..43 followed by the layout
            // kind.
            string signatureDiagnostics = "无";
            if (structure.SignatureBlock != null && structure.SignatureBlock.StartListIndex >= 0)
            {
                signatureDiagnostics =
                    structure.SignatureBlock.StartListIndex.ToString() + ".." +
                    structure.SignatureBlock.EndListIndex.ToString() + "|" +
                    structure.SignatureBlock.LayoutKind.ToString();
            }

            // The cover column prefers 有 over 区块 over 疑似. The field count adds one for a project
            // name index, one for a document type index, plus the numbers of drafting units and
            // drafting dates.
            LogHelper.Info(string.Format(
                "AutoFormat 结构识别：段落 {0}，标题 {1}，正文 {2}，落款单位 {3}，落款日期 {4}，封面 {5}(得分 {6}，裁决 {7})，封面字段 {8}，图题 {9}，表题 {10}，附录起点 {11}，尾页起点 {12}，宣传页起点 {13}，篇名Idx {14}，协议稿 {15}，落款区 {16}",
                structure.Paragraphs.Count,
                structure.HeadingCount,
                structure.BodyCount,
                structure.SignatureNameIndexes.Count,
                structure.SignatureDateIndexes.Count,
                structure.HasCoverPage ? "有" : structure.HasCoverBlock ? "区块" : structure.IsPossibleCover ? "疑似" : "无",
                structure.CoverPageScore >= 0 ? structure.CoverPageScore.ToString("F1") : "—",
                structure.CoverDecision,
                (structure.CoverProjectNameIndex >= 0 ? 1 : 0) +
                (structure.CoverDocumentTypeIndex >= 0 ? 1 : 0) +
                structure.CoverDraftingUnitIndexes.Count +
                structure.CoverDraftingDateIndexes.Count,
                structure.FigureCaptionIndexes.Count,
                structure.TableCaptionIndexes.Count,
                structure.AppendixStartIndex,
                structure.TailPageStartIndex,
                structure.BrandPageStartIndex,
                structure.TitleParagraphIndex,
                structure.IsContractAgreementDocument ? "是" : "否",
                signatureDiagnostics));

            AutoFormatDiagnostics.LogStructureSignatureSummary(structure);
            AutoFormatDiagnostics.LogHeadingParagraphSnapshot(structure.Paragraphs, "结构识别完成·待套用");
            return structure;
        }

        /// <summary>
        /// 单段基础信息采集(供分批识别调用)。
        /// </summary>
        public static void ScanParagraphsBasicInfo(Document doc, DocumentStructure structure)
        {
            // Nothing is appended when either argument is null. Otherwise entries are appended to
            // whatever the list already holds, so calling this twice on one structure would list
            // every paragraph twice.
            if (doc == null || structure == null)
            {
                return;
            }

            // Table ranges are read once up front, so each paragraph can test table membership by
            // comparing offsets instead of making a Word table query per paragraph.
            List<int[]> tableBounds = CollectTableBounds(doc);

            Paragraphs paragraphs = doc.Paragraphs;
            int listIndex = 0;
            foreach (Paragraph paragraph in paragraphs)
            {
                FormatPipelineSupport.PumpMessagesIfDue();
                // Incremented before use, so the first paragraph gets Index 1, matching Word's
                // 1-based Paragraphs collection.
                listIndex++;
                ParagraphAnalysis analysis = CreateAnalysisForParagraph(paragraph, listIndex, tableBounds);
                structure.Paragraphs.Add(analysis);
            }
        }

        /// <summary>
        /// Public overload without table bounds: table membership for this single paragraph is then
        /// checked through WordHelper.IsRangeInTable.
        /// </summary>
        public static ParagraphAnalysis CreateAnalysisForParagraph(Paragraph paragraph, int index)
        {
            return CreateAnalysisForParagraph(paragraph, index, null);
        }

        private static ParagraphAnalysis CreateAnalysisForParagraph(
            Paragraph paragraph, int index, List<int[]> tableBounds)
        {
            ParagraphAnalysis analysis = new ParagraphAnalysis();
            analysis.Index = index;
            analysis.Paragraph = paragraph;

            // A null paragraph is recorded as empty and inside a container, which makes later
            // scans skip it and leads FillRemainingRolesAsBody to mark it Skip.
            if (paragraph == null)
            {
                analysis.IsEmpty = true;
                analysis.IsInsideContainer = true;
                return analysis;
            }

            Range range = null;
            try
            {
                range = paragraph.Range;
                if (range != null)
                {
                    analysis.Text = SafeReadTextFromRange(range);
                    // Offsets are read in their own try, so a failure here still keeps the text
                    // just read. Without valid offsets the bounds comparison cannot be used, and
                    // the code asks Word directly instead.
                    bool rangeOffsetsOk = false;
                    try
                    {
                        analysis.RangeStart = range.Start;
                        analysis.RangeEnd = range.End;
                        rangeOffsetsOk = true;
                    }
                    catch
                    {
                    }

                    if (tableBounds != null && rangeOffsetsOk)
                    {
                        // Containment is inclusive at both ends: a paragraph spanning 120 to 140
                        // inside a table spanning 100 to 200 is in the table, while one spanning
                        // 90 to 110 is not.
                        analysis.IsInsideContainer =
                            IsRangeInsideTableBounds(analysis.RangeStart, analysis.RangeEnd, tableBounds);
                    }
                    else
                    {
                        analysis.IsInsideContainer = Miravik.Word.Common.WordHelper.IsRangeInTable(range);
                    }
                }
            }
            catch
            {
                // 读取该段范围失败时保留已采集的默认值
            }

            // These three reads happen even when the range read failed; each helper returns a
            // default instead of throwing. IsEmpty is derived from whatever text was captured, so
            // unreadable text counts as empty.
            analysis.OriginalStyleName = SafeGetParagraphStyleName(paragraph);
            analysis.IsEmpty = string.IsNullOrWhiteSpace(analysis.Text);
            analysis.OriginalOutlineLevel = SafeGetParagraphOutlineLevel(paragraph);

            // 分页符标志延后解析(EnsurePageBreakFlagsResolved),避免每段双 COM 调用。
            return analysis;
        }

        /// <summary>
        /// 段首分页:<see cref="ParagraphFormat.PageBreakBefore"/> 或段首 <c>\f</c>(Range.Text 顶部)。
        /// </summary>
        public static bool ReadHasPageBreakBefore(Paragraph paragraph, Range range)
        {
            // Two independent checks, each in its own try: the paragraph format's PageBreakBefore
            // flag, treated as set when non-zero, and a form feed at the start of the range text.
            // A failure in the first still lets the second run.
            try
            {
                if (paragraph != null && paragraph.Format != null && paragraph.Format.PageBreakBefore != 0)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (range != null && HasLeadingPageBreakChar(range.Text))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>段尾分页:从 Range.Text 末尾向前扫描,判断末字符是否为 <c>\f</c>。</summary>
        public static bool ReadHasTrailingPageBreak(Range range)
        {
            try
            {
                if (range == null)
                {
                    return false;
                }

                return HasTrailingPageBreakChar(range.Text);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>解析并缓存段首/段尾分页符标志(各段仅首次查询 COM)。</summary>
        public static void EnsurePageBreakFlagsResolved(ParagraphAnalysis analysis)
        {
            if (analysis == null || analysis.PageBreakFlagsResolved)
            {
                return;
            }

            // The resolved flag is set and both results cleared before any Word call, so a
            // paragraph whose reads fail is not queried again and simply reports no page breaks.
            analysis.PageBreakFlagsResolved = true;
            analysis.HasPageBreakBefore = false;
            analysis.HasPageBreakAfter = false;

            Paragraph paragraph = analysis.Paragraph;
            if (paragraph == null)
            {
                return;
            }

            Range range = null;
            try
            {
                range = paragraph.Range;
                if (range == null)
                {
                    return;
                }

                analysis.HasPageBreakBefore = ReadHasPageBreakBefore(paragraph, range);
                analysis.HasPageBreakAfter = ReadHasTrailingPageBreak(range);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 段首是否存在 Form Feed(<c>\f</c>)。
        /// 跳过前导空白后,若第一个非空白字符为 <c>\f</c> 判定为段首分页。
        /// </summary>
        public static bool HasLeadingPageBreakChar(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Only spaces and tabs are skipped: a space followed by a form feed returns true,
            // while a letter before the form feed returns false.
            int pos = 0;
            while (pos < text.Length && (text[pos] == ' ' || text[pos] == '\t'))
            {
                pos++;
            }

            return pos < text.Length && text[pos] == '\f';
        }

        /// <summary>段尾分页:从末尾向前跳过空白后,末字符为 <c>\f</c>。</summary>
        public static bool HasTrailingPageBreakChar(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Walks back over carriage returns, line feeds, \a, vertical tabs, spaces and tabs;
            // for text ending in a form feed followed by a paragraph mark, the mark is skipped,
            // the form feed is found and the result is true.
            int end = text.Length;
            while (end > 0)
            {
                char c = text[end - 1];
                if (c != '\r' && c != '\n' && c != '\a' && c != '\v' && c != ' ' && c != '\t')
                {
                    break;
                }

                end--;
            }

            return end > 0 && text[end - 1] == '\f';
        }

        public static string SafeReadTextFromRange(Range range)
        {
            try
            {
                if (range == null)
                {
                    return string.Empty;
                }

                string text = range.Text;
                if (string.IsNullOrEmpty(text))
                {
                    return string.Empty;
                }

                // Strips trailing paragraph marks, line breaks, \a, tabs, spaces and form feeds
                // but keeps leading characters. A paragraph holding only a page break and its
                // paragraph mark therefore comes back empty.
                return text.TrimEnd('\r', '\v', '\a', '\n', '\t', ' ', '\f');
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string SafeGetParagraphText(Paragraph paragraph)
        {
            // Returns an empty string for a null paragraph or a failed read, and otherwise the
            // same trailing-trimmed text as SafeReadTextFromRange.
            try
            {
                if (paragraph == null)
                {
                    return string.Empty;
                }

                return SafeReadTextFromRange(paragraph.Range);
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string SafeGetParagraphStyleName(Paragraph paragraph)
        {
            Style style = null;
            try
            {
                if (paragraph == null)
                {
                    return string.Empty;
                }

                // The style is read with an as-cast; when Word returns something that is not a
                // Style object, the name comes back empty rather than raising an error.
                style = paragraph.Style as Style;
                return style != null ? (style.NameLocal ?? string.Empty) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static int SafeGetParagraphOutlineLevel(Paragraph paragraph)
        {
            try
            {
                if (paragraph == null)
                {
                    // A null or unreadable paragraph reports the body-text outline level, the same
                    // value an ordinary body paragraph has.
                    return (int)WdOutlineLevel.wdOutlineLevelBodyText;
                }

                return (int)paragraph.OutlineLevel;
            }
            catch
            {
                return (int)WdOutlineLevel.wdOutlineLevelBodyText;
            }
        }

        public static bool IsParagraphInsideContainer(Paragraph paragraph)
        {
            Range range = null;
            try
            {
                // Unlike the text helpers, a null paragraph, a missing range or a failed read
                // answers true here, so an unreadable paragraph is treated as inside a container.
                if (paragraph == null)
                {
                    return true;
                }

                range = paragraph.Range;
                if (range == null)
                {
                    return true;
                }

                return Miravik.Word.Common.WordHelper.IsRangeInTable(range);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// 收集文档内所有表格的起止范围,用于无 COM 的段落表格判断。
        /// </summary>
        private static List<int[]> CollectTableBounds(Document doc)
        {
            List<int[]> bounds = new List<int[]>();
            if (doc == null)
            {
                return bounds;
            }

            // Each table is read in its own try, so one bad table drops only its own bounds; a
            // failure while enumerating is logged and leaves the bounds gathered so far.
            try
            {
                foreach (Table table in doc.Tables)
                {
                    FormatPipelineSupport.PumpMessagesIfDue();
                    Range tableRange = null;
                    try
                    {
                        tableRange = table.Range;
                        bounds.Add(new int[] { tableRange.Start, tableRange.End });
                    }
                    catch
                    {
                        // 单个表读取失败时跳过,避免影响整批段落基础信息采集。
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // 记日志便于排查(doc.Tables 枚举异常)。
                LogHelper.Warning(
                    "[AutoFormat] 收集表格边界失败(doc.Tables 枚举异常)，本次将无法识别表格内段落: " + ex.Message,
                    ex);
            }

            return bounds;
        }

        private static bool IsRangeInsideTableBounds(int start, int end, List<int[]> tableBounds)
        {
            if (tableBounds == null)
            {
                return false;
            }

            // Linear search in which entries that are null or shorter than two elements are
            // ignored; the first table containing the whole range answers true.
            for (int i = 0; i < tableBounds.Count; i++)
            {
                int[] b = tableBounds[i];
                if (b != null && b.Length >= 2 && start >= b[0] && end <= b[1])
                {
                    return true;
                }
            }

            return false;
        }

        public static void MarkExistingTableOfContentsRanges(Document doc, DocumentStructure structure)
        {
            if (doc == null || structure == null)
            {
                return;
            }

            try
            {
                int tocCount = 0;
                // The count is read in a try of its own; a failure counts as zero, and then no
                // paragraph is marked.
                try { tocCount = doc.TablesOfContents != null ? doc.TablesOfContents.Count : 0; } catch { }
                if (tocCount == 0)
                {
                    return;
                }

                List<int[]> tocRanges = CollectTableOfContentsBounds(doc);
                if (tocRanges == null || tocRanges.Count == 0)
                {
                    return;
                }

                foreach (ParagraphAnalysis p in structure.Paragraphs)
                {
                    if (p == null)
                    {
                        continue;
                    }

                    // A paragraph becomes TableOfContents only when its whole range lies within
                    // one TOC field's bounds, inclusive: a paragraph spanning 10 to 30 inside a
                    // field spanning 5 to 50 is marked, while one spanning 40 to 60 is not.
                    for (int i = 0; i < tocRanges.Count; i++)
                    {
                        int[] range = tocRanges[i];
                        if (p.RangeStart >= range[0] && p.RangeEnd <= range[1])
                        {
                            p.Role = ParagraphRole.TableOfContents;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 识别失败不影响后续封面/标题识别,但需留痕便于排查目录误判。
                LogHelper.Warning("AutoFormat 识别 TOC 段落失败:" + ex.Message,ex);
            }
        }

        /// <summary>
        /// 文档是否包含 Word 自动目录(TablesOfContents)域。
        /// </summary>
        public static bool HasAutomaticTableOfContents(Document doc)
        {
            if (doc == null)
            {
                return false;
            }

            TablesOfContents tocs = null;
            try
            {
                // Any failure reading the collection is treated as no TOC, which lets Analyze run
                // manual TOC detection instead.
                tocs = doc.TablesOfContents;
                return tocs != null && tocs.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 收集目录(TOC)域覆盖的范围,闭区间 [start, end]。
        /// </summary>
        public static List<int[]> CollectTableOfContentsBounds(Document doc)
        {
            List<int[]> bounds = new List<int[]>();
            if (doc == null)
            {
                return bounds;
            }

            TablesOfContents tocs = null;
            try
            {
                tocs = doc.TablesOfContents;
                if (tocs == null)
                {
                    return bounds;
                }

                // Each field's range is read separately; a failed read is logged and skipped
                // without dropping the ranges already collected.
                foreach (TableOfContents toc in tocs)
                {
                    Range r = null;
                    try
                    {
                        r = toc.Range;
                        if (r == null)
                        {
                            continue;
                        }

                        bounds.Add(new int[] { r.Start, r.End });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning("AutoFormat 读取单个 TOC 范围失败:" + ex.Message,ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 遍历 TablesOfContents 失败:" + ex.Message,ex);
            }

            return bounds;
        }

        /// <summary>
        /// 无目录时根据结构判断是否需要按位置推断文档标题。
        /// </summary>
        public static bool ShouldInferDocumentTitleByPosition(DocumentStructure structure, FormatOptions options)
        {
            // Delegates to the search-start resolver and discards the index. That resolver returns
            // true for any structure with at least one paragraph, so this answers false only for a
            // null or empty structure.
            int scanStart;
            return TryResolveDocumentTitleSearchStartIndex(structure, options, out scanStart);
        }

        /// <summary>
        /// 解析正文标题扫描起点:目录之后 &gt; 封面语义字段之后 &gt; 封面篇名候选/封面区块之后 &gt; 封面区之后 &gt; 文首。
        /// </summary>
        public static bool TryResolveDocumentTitleSearchStartIndex(
            DocumentStructure structure,
            FormatOptions options,
            out int searchStartIndex)
        {
            searchStartIndex = 0;
            if (structure == null || structure.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return false;
            }

            // A TOC wins over every cover signal: with TOC paragraphs at 3 to 7 the search starts
            // at 8 even if a cover was detected.
            int afterTocIndex = GetTableOfContentsEndExclusiveIndex(structure);
            if (afterTocIndex >= 0)
            {
                searchStartIndex = afterTocIndex;
                return true;
            }

            if (options == null)
            {
                options = new FormatOptions();
            }

            // 无封面无目录时,从文首 ListIdx=0 扫描正文标题。
            if (!structure.HasCoverPage && !structure.HasCoverBlock)
            {
                searchStartIndex = 0;
                return true;
            }

            if (structure.HasCoverPage || structure.HasCoverBlock)
            {
                // Within a cover, the end of the cover's semantic fields comes first, then the
                // title candidate start for a full cover page, then the end of a cover block; the
                // last two are checked against the paragraph count.
                int afterCoverMeta = CoverDetector.ResolveCoverMetadataEndExclusiveIndex(structure);
                if (afterCoverMeta > 0)
                {
                    searchStartIndex = afterCoverMeta;
                    return true;
                }

                if (structure.HasCoverPage &&
                    structure.DocumentTitleCandidateStartIndex >= 0 &&
                    structure.DocumentTitleCandidateStartIndex < structure.Paragraphs.Count)
                {
                    searchStartIndex = structure.DocumentTitleCandidateStartIndex;
                    return true;
                }

                if (structure.HasCoverBlock &&
                    structure.CoverBlockEndIndex > 0 &&
                    structure.CoverBlockEndIndex <= structure.Paragraphs.Count)
                {
                    searchStartIndex = structure.CoverBlockEndIndex;
                    return true;
                }
            }

            int regionSearchStart;
            int regionSearchEndExclusive;
            // Reached only when a cover flag is set but none of the cover indexes above gave a
            // start. The end of the located cover region is used, and if that also fails the
            // search falls back to index 0 while still reporting success.
            if (CoverDetector.TryLocateCoverRegion(
                    structure, options, out regionSearchStart, out regionSearchEndExclusive) &&
                regionSearchEndExclusive > 0 &&
                regionSearchEndExclusive <= structure.Paragraphs.Count)
            {
                searchStartIndex = regionSearchEndExclusive;
                return true;
            }

            searchStartIndex = 0;
            return true;
        }

        /// <summary>
        /// 返回文档自动目录(TOC)域之后第一段的索引(不含 TOC 域内部段落),未识别目录时返回 -1。
        /// 由 <see cref="MarkExistingTableOfContentsRanges"/> 把 TOC 域内段落打成
        /// <see cref="ParagraphRole.TableOfContents"/>,此处只需取其最后一个索引 + 1。
        /// </summary>
        public static int GetTableOfContentsEndExclusiveIndex(DocumentStructure structure)
        {
            if (structure?.Paragraphs == null)
            {
                return -1;
            }

            int lastIndex = -1;
            // Scans the whole list and keeps the last TableOfContents index, so TOC paragraphs
            // need not be contiguous: TOC roles at 3 to 7 plus one at 12 give 13.
            for (int i = 0; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis paragraph = structure.Paragraphs[i];
                if (paragraph == null)
                {
                    continue;
                }

                if (paragraph.Role == ParagraphRole.TableOfContents)
                {
                    lastIndex = i;
                }
            }

            if (lastIndex >= 0)
            {
                return lastIndex + 1;
            }

            return -1;
        }

        /// <summary>
        /// 测评报告类正文级标题：无目录时,在封面字段之后、首个章节之前查找「…测评报告」等篇名行。
        /// 返回 true 表示已占用篇名角色,跳过通用 DetectDocumentTitleAndSubtitle。
        /// </summary>
        private static bool TryAssignEvaluationReportBodyTitleFromFrontMatter(
            DocumentStructure structure,
            FormatOptions options,
            out int titleIndex,
            out int subtitleIndex)
        {
            titleIndex = -1;
            subtitleIndex = -1;
            if (structure?.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return false;
            }

            // With a TOC present this path is skipped entirely, and the general title detection
            // decides the title.
            int afterToc = GetTableOfContentsEndExclusiveIndex(structure);
            if (afterToc >= 0)
            {
                if (AutoFormatDiagnostics.IsVerbose)
                {
                    AutoFormatDiagnostics.BodyTitleDetail(
                        "测评报告篇名 | 跳过 | 原因=已识别目录,由目录末正文标题推理 | AfterTocListIdx=" + afterToc);
                }

                return false;
            }

            int scanStart;
            if (!TryResolveDocumentTitleSearchStartIndex(structure, options, out scanStart))
            {
                return false;
            }

            // The region ends at the first body chapter heading found from the scan start. A
            // result at or before the scan start, including any negative value, is treated as no
            // chapter, and the region then extends to the end of the document.
            int firstChapter = CoverDetector.FindFirstBodyChapterHeadingListIndex(
                structure, scanStart);
            if (firstChapter <= scanStart)
            {
                firstChapter = structure.Paragraphs.Count;
            }

            // The scan start moves forward past cover metadata when that end lies later, so cover
            // fields are not examined as title lines.
            int afterCoverMeta = CoverDetector.ResolveCoverMetadataEndExclusiveIndex(structure);
            if (afterCoverMeta > scanStart)
            {
                scanStart = afterCoverMeta;
            }

            // Read before the candidate pass; it decides below which candidate block becomes the
            // title.
            int lastDateListIndex = CoverDetector.GetLastCoverDraftingDateListIndex(structure);

            // A pre-check over the same range: if no line carries an explicit report-title signal
            // or the long descriptive signal, nothing is assigned and the caller falls back to
            // general title detection.
            if (!HasEvaluationReportTitleSignalInRange(structure, scanStart, firstChapter))
            {
                if (AutoFormatDiagnostics.IsVerbose)
                {
                    AutoFormatDiagnostics.BodyTitleDetail(
                        "测评报告篇名 | 跳过 | 原因=无测评/培训篇名关键词,改由 DetectDocumentTitleAndSubtitle");
                }

                return false;
            }

            List<int> candidates = new List<int>();

            for (int i = scanStart; i < firstChapter; i++)
            {
                ParagraphAnalysis paragraph = structure.Paragraphs[i];
                if (paragraph == null || paragraph.IsInsideContainer)
                {
                    continue;
                }

                // A paragraph whose original outline is preserved ends the search, as it also does
                // in the general title scan and in the front-matter scan.
                if (paragraph.PreserveOriginalOutline)
                {
                    break;
                }

                if (paragraph.IsEmpty)
                {
                    continue;
                }

                string text = (paragraph.Text ?? string.Empty).Trim();
                // Field-label lines, dates, numbered lines and TOC lines are never title
                // candidates, whatever other signals they carry.
                if (string.IsNullOrWhiteSpace(text) ||
                    IsFieldLabelLine(text) ||
                    CoverDetector.LooksLikeCoverDraftingDate(text) ||
                    SignatureDetector.IsLikelyDate(text) ||
                    StartsWithBodyHeadingNumbering(text) ||
                    paragraph.Role == ParagraphRole.TableOfContents)
                {
                    continue;
                }

                bool explicitReportSig = BodyTitleCandidateRules.LooksLikeEvaluationReportTitleLine(text);
                // The descriptive signal is accepted only for the first candidate: a line longer
                // than 40 characters that contains both 训前测评 and 报告.
                bool descriptiveReportSig = candidates.Count == 0 &&
                                            text.Length > MinRhythmBodyChars &&
                                            text.IndexOf("训前测评", StringComparison.Ordinal) >= 0 &&
                                            text.IndexOf("报告", StringComparison.Ordinal) >= 0;
                // Without either report signal, a line can still qualify if the cover detector
                // gave it a middle or secondary middle cover block role, provided it also passes
                // the general title-candidate rule.
                if (!explicitReportSig &&
                    !descriptiveReportSig &&
                    paragraph.Role != ParagraphRole.CoverMiddleBlock &&
                    paragraph.Role != ParagraphRole.CoverMiddleSecondaryBlock)
                {
                    continue;
                }

                if (!IsLikelyDocumentTitleCandidate(text) &&
                    !explicitReportSig &&
                    !descriptiveReportSig)
                {
                    continue;
                }

                candidates.Add(i);
            }

            if (candidates.Count == 0)
            {
                return false;
            }

            // Candidates are grouped into blocks whose neighbours are at most 3 list positions
            // apart: candidates 5, 7 and 12 form the blocks [5, 7] and [12].
            candidates.Sort();
            List<List<int>> blocks = new List<List<int>>();
            List<int> current = new List<int> { candidates[0] };
            for (int i = 1; i < candidates.Count; i++)
            {
                int prev = candidates[i - 1];
                int curr = candidates[i];
                if (curr - prev <= 3)
                {
                    current.Add(curr);
                    continue;
                }

                blocks.Add(current);
                current = new List<int> { curr };
            }

            blocks.Add(current);

            // 多块候选时默认取最后一块;存在封面日期时取日期之后的最后一块。
            List<int> titleBlock = blocks[blocks.Count - 1];
            // With a cover drafting date at index 9, the last block whose first index exceeds 9 is
            // chosen, here [12]. If no block starts after the date, the last block stays selected.
            if (lastDateListIndex >= 0)
            {
                for (int b = blocks.Count - 1; b >= 0; b--)
                {
                    if (blocks[b][0] > lastDateListIndex)
                    {
                        titleBlock = blocks[b];
                        break;
                    }
                }
            }

            // The chosen lines become Title and are removed from the three cover block index
            // lists, so cover formatting no longer claims them.
            foreach (int idx in titleBlock)
            {
                ParagraphAnalysis paragraph = structure.Paragraphs[idx];
                if (paragraph == null)
                {
                    continue;
                }

                paragraph.Role = ParagraphRole.Title;
                structure.CoverMiddleBlockIndexes?.Remove(idx);
                structure.CoverMiddleSecondaryBlockIndexes?.Remove(idx);
                structure.CoverTopBlockIndexes?.Remove(idx);
            }

            // The first line of the block is the title and its last line the subtitle: block [5,
            // 7] gives title 5 and subtitle 7, and a one-line block gives subtitle -1. Middle
            // lines of a longer block get the Title role but are recorded in neither index.
            titleIndex = titleBlock[0];
            subtitleIndex = titleBlock.Count > 1 ? titleBlock[titleBlock.Count - 1] : -1;

            if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.BodyTitleDetail(
                    "测评报告篇名 | TitleListIdx=" + titleIndex +
                    " | SubtitleListIdx=" + subtitleIndex +
                    " | FirstChapter=" + firstChapter +
                    " | ScanStart=" + scanStart +
                    " | AfterCoverMeta=" + afterCoverMeta +
                    " | LastDate=" + lastDateListIndex);
            }

            return true;
        }

        private static bool HasEvaluationReportTitleSignalInRange(
            DocumentStructure structure,
            int scanStart,
            int firstChapterExclusive)
        {
            if (structure?.Paragraphs == null)
            {
                return false;
            }

            // A negative end means the whole document, an end past the list is clamped to the
            // count, and the start is clamped at 0.
            int end = firstChapterExclusive < 0
                ? structure.Paragraphs.Count
                : firstChapterExclusive;
            if (end > structure.Paragraphs.Count)
            {
                end = structure.Paragraphs.Count;
            }

            for (int i = Math.Max(0, scanStart); i < end; i++)
            {
                ParagraphAnalysis paragraph = structure.Paragraphs[i];
                if (paragraph == null || paragraph.IsEmpty || paragraph.IsInsideContainer)
                {
                    continue;
                }

                string text = (paragraph.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (BodyTitleCandidateRules.LooksLikeEvaluationReportTitleLine(text))
                {
                    return true;
                }

                if (text.Length > MinRhythmBodyChars &&
                    text.IndexOf("训前测评", StringComparison.Ordinal) >= 0 &&
                    text.IndexOf("报告", StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 在文档顶部附近识别第一篇名与第二篇名。
        /// 无封面/目录时从文档首段起扫,候选判定见 <see cref="IsLikelyDocumentTitleCandidate"/>。
        /// </summary>
        public static void DetectDocumentTitleAndSubtitle(DocumentStructure structure, FormatOptions options)
        {
            if (structure == null || structure.Paragraphs == null)
            {
                return;
            }

            int reportTitleIndex;
            int reportSubtitleIndex;
            // The evaluation-report path takes precedence and is the only path here that sets
            // SubtitleParagraphIndex. The general scan below sets only TitleParagraphIndex and
            // resets SubtitleParagraphIndex to -1 on its second pass.
            if (TryAssignEvaluationReportBodyTitleFromFrontMatter(
                    structure, options, out reportTitleIndex, out reportSubtitleIndex))
            {
                structure.TitleParagraphIndex = reportTitleIndex;
                structure.SubtitleParagraphIndex = reportSubtitleIndex;
                CoverDetector.ExcludeTitleLinesFromCoverMetadata(structure);
                return;
            }

            int searchStart;
            if (!TryResolveDocumentTitleSearchStartIndex(structure, options, out searchStart))
            {
                return;
            }

            // For a document without a cover page or cover block, the resolved start is replaced
            // by 0 even when a TOC end was found. TOC paragraphs are still skipped by the
            // eligibility check.
            bool noCoverDocument = !structure.HasCoverPage && !structure.HasCoverBlock;
            if (noCoverDocument)
            {
                searchStart = 0;
            }

            if (AutoFormatDiagnostics.IsVerbose)
            {
                LogDocumentTitleScanStart(structure, options, searchStart, noCoverDocument);
            }

            int detectedTitleIndex = -1;
            int detectedSubtitleIndex = -1;
            int maxBlockPasses = 1;
            List<int> physicalFirstPageListIndices = null;
            // A no-cover document with known physical first-page paragraphs gets two passes. The
            // first accepts only paragraphs on that page; the second rescans from index 0 without
            // that limit if the first found no title.
            if (noCoverDocument)
            {
                physicalFirstPageListIndices = CoverDetector.CollectPhysicalFirstPageListIndices(structure);
                if (physicalFirstPageListIndices != null && physicalFirstPageListIndices.Count > 0)
                {
                    maxBlockPasses = 2;
                }
            }

            for (int blockPass = 0; blockPass < maxBlockPasses; blockPass++)
            {
                // Pass two clears what pass one might have left. A Title role is written only
                // together with detectedTitleIndex, so reaching this pass means pass one gave no
                // paragraph the Title role.
                if (blockPass == 1)
                {
                    AutoFormatDiagnostics.BodyTitleDetail(
                        "无封面:首页未识别正文篇名,回到文首(ListIdx=0)全篇重扫");
                    detectedTitleIndex = -1;
                    detectedSubtitleIndex = -1;
                    structure.TitleParagraphIndex = -1;
                    structure.SubtitleParagraphIndex = -1;
                    searchStart = 0;
                }

                // Per-pass state: inTitleBlock turns on at the first accepted title line,
                // titleLineCount caps the block at four lines, emptyGapRun counts empties since
                // the last title line, nonEmptyRegionRun counts non-empty paragraphs scanned, and
                // titleBlockEnded records that numbering or body text was seen.
                bool inTitleBlock = false;
                int titleLineCount = 0;
                int emptyGapRun = 0;
                int nonEmptyRegionRun = 0;
                bool titleBlockEnded = false;
                HashSet<int> firstPageAllowList = null;
                if (noCoverDocument && blockPass == 0 &&
                    physicalFirstPageListIndices != null && physicalFirstPageListIndices.Count > 0)
                {
                    firstPageAllowList = new HashSet<int>(physicalFirstPageListIndices);
                }

                // Pass one starts at the resolved start and pass two at 0; for no-cover documents,
                // the only case with two passes, both are 0.
                for (int i = (blockPass == 0 ? searchStart : 0); i < structure.Paragraphs.Count; i++)
                {
                // In pass one, the first paragraph outside the physical first page ends the scan.
                if (firstPageAllowList != null && !firstPageAllowList.Contains(i))
                {
                    if (inTitleBlock || detectedTitleIndex < 0)
                    {
                        break;
                    }

                    // 已在首页上识别出 TitleList 后遇到非首页段落 → 块已结束
                    break;
                }

                ParagraphAnalysis p = structure.Paragraphs[i];
                // A paragraph with a preserved outline ends the scan outright, before the
                // eligibility check would merely skip it.
                if (p != null && p.PreserveOriginalOutline)
                {
                    break;
                }

                // Ineligible paragraphs (in tables, in the TOC or with cover roles) are skipped
                // without ending the scan or counting toward the region cap.
                if (!IsParagraphEligibleForDocumentTitleScan(p))
                {
                    continue;
                }

                // 标题块内允许间隔空段：不再遇空段即停，跳过空段继续；块外首空段仍跳过。
                if (p.IsEmpty)
                {
                    // Empty paragraphs before the block starts are skipped freely. With the title
                    // at 0, an empty at 1, a subtitle at 2 and empties at 3 and 4, indexes 1 and 3
                    // are tolerated gaps and index 4 ends the scan.
                    if (!inTitleBlock)
                    {
                        continue;
                    }

                    emptyGapRun++;
                    if (emptyGapRun <= MaxEmptyGapsInTitleBlock)
                    {
                        continue;
                    }

                    break;
                }

                // Counted before the text checks, so field labels and numbered lines also use up
                // the 15-paragraph budget.
                nonEmptyRegionRun++;
                if (nonEmptyRegionRun > MaxNonEmptyParagraphsInTitleRegion)
                {
                    if (!inTitleBlock)
                    {
                        break;
                    }

                    break;
                }

                string trimmed = (p.Text ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(trimmed))
                {
                    continue;
                }

                // A field-label line ends the scan whether or not a title has been found; only the
                // logging differs.
                if (IsFieldLabelLine(trimmed))
                {
                    if (inTitleBlock)
                    {
                        break;
                    }

                    LogTitleScanStopBeforeBlock(i, "FieldLabel", trimmed);
                    break;
                }

                // Numbered lines, including Word automatic list numbers, also end the scan; a
                // numbered chapter before any title line means this pass takes no title.
                if (HasBodyHeadingNumberingIncludingWordList(p))
                {
                    titleBlockEnded = true;
                    if (inTitleBlock)
                    {
                        break;
                    }

                    LogTitleScanStopBeforeBlock(i, "HeadingNumbering", trimmed);
                    break;
                }

                // Long body paragraphs or narrative sentences end the scan: before the block they
                // are logged as the stop reason, and inside the block they close it.
                if (!inTitleBlock && IsObviousBodyParagraphForTitleBlockEnd(p, trimmed))
                {
                    LogTitleScanStopBeforeBlock(i, "ObviousBody", trimmed);
                    break;
                }

                if (inTitleBlock && IsObviousBodyParagraphForTitleBlockEnd(p, trimmed))
                {
                    titleBlockEnded = true;
                    break;
                }

                // Accepted candidates get the Title role at once. The first one sets
                // TitleParagraphIndex, and later ones only move the local subtitle index, which is
                // used for the diagnostics log.
                if (IsLikelyDocumentTitleCandidate(trimmed))
                {
                    if (titleBlockEnded && !inTitleBlock)
                    {
                        if (AutoFormatDiagnostics.IsVerbose)
                        {
                            AutoFormatDiagnostics.BodyTitleDetail(
                                "篇名跳过 | ListIdx=" + i +
                                " | 原因=篇名区已结束(已遇章节编号),勿将文末短句作第二篇名" +
                                " | Text=" + AutoFormatDiagnostics.PreviewText(trimmed, 48));
                        }

                        continue;
                    }

                    if (inTitleBlock && titleLineCount >= MaxBodyTitleBlockLines)
                    {
                        break;
                    }

                    inTitleBlock = true;
                    emptyGapRun = 0;
                    titleLineCount++;

                    p.Role = ParagraphRole.Title;
                    if (detectedTitleIndex < 0)
                    {
                        detectedTitleIndex = i;
                        structure.TitleParagraphIndex = i;
                    }

                    detectedSubtitleIndex = i;
                    continue;
                }

                // Inside the block, the first non-empty line that is not a candidate closes it.
                if (inTitleBlock)
                {
                    // 已过标题块后遇到非候选文本：标题块结束。
                    titleBlockEnded = true;
                    break;
                }

                // Before any title line, non-candidate text is skipped unless it is a strong
                // boundary. Labels, numbering and obvious body text have already stopped the loop
                // by this point, so the colon and length tests are what can still stop it here.
                if (IsFrontMatterStrongBoundaryBeforeTitleBlock(trimmed, p))
                {
                    LogTitleScanStopBeforeBlock(i, "FrontMatterBoundary", trimmed);
                    break;
                }
            }

                // A title found in pass one stops the pass loop.
                if (detectedTitleIndex >= 0)
                {
                    break;
                }
            }

            if (AutoFormatDiagnostics.IsVerbose)
            {
                LogDocumentTitleDetectResult(structure, searchStart, detectedTitleIndex, detectedSubtitleIndex);
            }
        }

        private static bool IsFrontMatterStrongBoundaryBeforeTitleBlock(
            string trimmed, ParagraphAnalysis paragraph)
        {
            // True for field labels, numbered lines, obvious body text, any line containing a
            // colon or any line longer than 40 characters; a 12-character line ending in a
            // full-width colon therefore returns true.
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return false;
            }

            if (IsFieldLabelLine(trimmed))
            {
                return true;
            }

            if (paragraph != null && HasBodyHeadingNumberingIncludingWordList(paragraph))
            {
                return true;
            }

            if (IsObviousBodyParagraphForTitleBlockEnd(paragraph, trimmed))
            {
                return true;
            }

            if (HeadingTextQualityFilter.ContainsColon(trimmed))
            {
                return true;
            }

            if (trimmed.Length > MinRhythmBodyChars)
            {
                return true;
            }

            return false;
        }

        private static void LogTitleScanStopBeforeBlock(int listIdx, string reasonCode, string text)
        {
            // Writes only in verbose mode; the text preview is cut to 48 characters.
            if (!AutoFormatDiagnostics.IsVerbose)
            {
                return;
            }

            AutoFormatDiagnostics.BodyTitleDetail(
                "篇名扫描终止 | ListIdx=" + listIdx +
                " | 原因=" + reasonCode +
                " | Text=" + AutoFormatDiagnostics.PreviewText(text, 48));
        }

        /// <summary>
        /// 无编号一级：章节区「短标题 + 前后长正文」节律的段落升为一级标题。
        /// </summary>
        public static void DetectUnnumberedHeading1ByRhythm(DocumentStructure structure, FormatOptions options)
        {
            if (structure == null || structure.Paragraphs == null)
            {
                return;
            }

            if (options == null)
            {
                options = new FormatOptions();
            }

            // Starts at the same index as numbered-heading detection, so paragraphs before the end
            // of the title block, front matter or TOC are never upgraded.
            int scanStart = ResolveUnnumberedHeading1ScanStartIndex(structure, options);
            int upgraded = 0;
            for (int i = scanStart; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                // Only non-empty, non-table paragraphs still marked Unknown are considered, so
                // roles assigned by earlier detectors are not overwritten.
                if (!IsParagraphEligibleForUnnumberedHeading1(p))
                {
                    continue;
                }

                string text = (p.Text ?? string.Empty).Trim();
                // A paragraph is upgraded only when it is not a date, does not repeat the body
                // title, has no numbering in its text or Word list label, reads like a short
                // chapter name, and has a long body paragraph directly before or after it.
                if (string.IsNullOrEmpty(text) ||
                    SignatureDetector.IsLikelyDate(text) ||
                    IsTextRelatedToBodyTitleBlock(structure, text) ||
                    HasBodyHeadingNumberingIncludingWordList(p) ||
                    !IsLikelyUnnumberedHeading1Text(text) ||
                    !MatchesUnnumberedHeading1Rhythm(structure.Paragraphs, i))
                {
                    continue;
                }

                p.Role = ParagraphRole.Heading1;
                upgraded++;
                if (AutoFormatDiagnostics.IsDetailVerbose)
                {
                    AutoFormatDiagnostics.HeadingDetail(
                        "无编号H1(短+长节律) | ListIdx=" + i +
                        " | WordIdx=" + p.Index +
                        " | Text=" + AutoFormatDiagnostics.PreviewText(text, 48));
                }
            }

            if (AutoFormatDiagnostics.IsVerbose)
            {
                if (upgraded > 0)
                {
                    AutoFormatDiagnostics.HeadingDetail(
                        "无编号H1 共 " + upgraded + " 段 | 扫描起点 ListIdx=" + scanStart);
                }
                else
                {
                    AutoFormatDiagnostics.HeadingDetail(
                        "无编号H1 未命中 | 扫描起点 ListIdx=" + scanStart);
                }
            }
        }

        /// <summary>
        /// 标题识别已跳过签约块段，但少量场景仍可能把「日期后正文」误判为 Heading。
        /// 在落款块内回写落款角色,并将落款块之后的标题候选降为正文。
        /// </summary>
        private static void ReconcileHeadingRolesAroundSignatureBlock(
            DocumentStructure structure, FormatOptions options)
        {
            if (structure?.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return;
            }

            if (options == null || !options.DetectSignature)
            {
                return;
            }

            if (!TryResolveSignatureBlockRange(structure, out int blockStart, out int blockEnd))
            {
                return;
            }

            SignatureDetector.ApplyInSignatureBlockRange(structure, blockStart, blockEnd);

            for (int i = blockEnd + 1; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty)
                {
                    continue;
                }

                TitleDetector.DemoteHeadingCandidateToBodyText(p, i);
            }

            if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.HeadingDetail(
                    "落款区收尾 | 落款块 ListIdx=" + blockStart + ".." + blockEnd +
                    " | 块后降级起点 ListIdx=" + (blockEnd + 1));
            }
        }

        /// <summary>
        /// 解析文档落款块范围：优先 <see cref="DocumentStructure.SignatureBlock"/>，否则由名称/日期候选合并。
        /// </summary>
        private static bool TryResolveSignatureBlockRange(
            DocumentStructure structure,
            out int blockStart,
            out int blockEnd)
        {
            blockStart = -1;
            blockEnd = -1;
            if (structure == null)
            {
                return false;
            }

            SignatureBlockInfo info = structure.SignatureBlock;
            // An explicit block with a non-negative start and an end not before its start wins.
            if (info != null &&
                info.StartListIndex >= 0 &&
                info.EndListIndex >= info.StartListIndex)
            {
                blockStart = info.StartListIndex;
                blockEnd = info.EndListIndex;
                return true;
            }

            // Otherwise the range spans from the smallest to the largest signature name or date
            // index: names at 40 and 41 with a date at 43 give 40 to 43, including paragraph 42.
            // With no indexes at all, maxIndex stays -1 and false is returned.
            int minIndex = int.MaxValue;
            int maxIndex = -1;

            if (structure.SignatureNameIndexes != null)
            {
                foreach (int idx in structure.SignatureNameIndexes)
                {
                    if (idx < minIndex)
                    {
                        minIndex = idx;
                    }

                    if (idx > maxIndex)
                    {
                        maxIndex = idx;
                    }
                }
            }

            if (structure.SignatureDateIndexes != null)
            {
                foreach (int idx in structure.SignatureDateIndexes)
                {
                    if (idx < minIndex)
                    {
                        minIndex = idx;
                    }

                    if (idx > maxIndex)
                    {
                        maxIndex = idx;
                    }
                }
            }

            if (maxIndex < 0)
            {
                return false;
            }

            blockStart = minIndex;
            blockEnd = maxIndex;
            return true;
        }

        /// <summary>
        /// 编号标题识别的统一扫描起点:
        /// 篇名块之后（含其后的空段）与前辅文之后;若存在目录则不早于目录末段之后。
        /// </summary>
        public static int ResolveHeadingNumberingScanStartIndex(
            DocumentStructure structure, FormatOptions options)
        {
            if (structure?.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return 0;
            }

            // Each step can raise the start: first past the title block, then to
            // FrontMatterEndIndex when that is later and inside the list, then past the TOC.
            int minStart = 0;
            if (structure.TitleParagraphIndex >= 0)
            {
                minStart = GetExclusiveEndOfTitleBlockIndex(structure);
            }

            if (structure.FrontMatterEndIndex > minStart &&
                structure.FrontMatterEndIndex < structure.Paragraphs.Count)
            {
                minStart = structure.FrontMatterEndIndex;
            }

            int tocEndExclusive = GetTableOfContentsEndExclusiveIndex(structure);
            if (tocEndExclusive >= 0)
            {
                // The TOC end applies only when there is no title or the title sits before it. A
                // title at 15 after a TOC ending at 12 keeps the title-block end as the start,
                // while a title at 2 with a TOC end of 12 moves the start to 12.
                if (structure.TitleParagraphIndex < 0 || structure.TitleParagraphIndex < tocEndExclusive)
                {
                    minStart = Math.Max(minStart, tocEndExclusive);
                }
            }

            int titleSearchStart;
            // When nothing above raised the start and no title was found, the title search start,
            // such as the end of a cover region, is used instead of 0.
            if (minStart == 0 && structure.TitleParagraphIndex < 0 &&
                TryResolveDocumentTitleSearchStartIndex(structure, options, out titleSearchStart))
            {
                minStart = Math.Max(minStart, titleSearchStart);
            }

            if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.HeadingDetail(
                    "编号扫描起点 | ListIdx=" + minStart +
                    " | TitleParagraphIndex=" + structure.TitleParagraphIndex +
                    " | AfterTitleBlock=" + (structure.TitleParagraphIndex >= 0
                        ? GetExclusiveEndOfTitleBlockIndex(structure).ToString()
                        : "—") +
                    " | FrontMatterEndIndex=" + structure.FrontMatterEndIndex +
                    " | AfterToc=" + tocEndExclusive);
            }

            return minStart;
        }

        /// <summary>
        /// 主篇名之后的标题块尾闭区间末索引 + 1(含主篇名、副标题及其后的空段)。
        /// </summary>
        internal static int GetExclusiveEndOfTitleBlockIndex(DocumentStructure structure)
        {
            if (structure?.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return 0;
            }

            if (structure.TitleParagraphIndex < 0 || structure.TitleParagraphIndex >= structure.Paragraphs.Count)
            {
                return 0;
            }

            List<ParagraphAnalysis> paragraphs = structure.Paragraphs;
            // The title paragraph is accepted whatever its role; after it, empty paragraphs and
            // Title or Subtitle paragraphs extend the block. With the title at 3, an empty at 4, a
            // subtitle at 5, an empty at 6 and body at 7, the result is 7, the first paragraph
            // after the block and its trailing empties.
            int i = structure.TitleParagraphIndex;
            bool foundTitle = false;
            while (i < paragraphs.Count)
            {
                ParagraphAnalysis p = paragraphs[i];
                if (p == null)
                {
                    i++;
                    continue;
                }

                if (!foundTitle)
                {
                    if (i == structure.TitleParagraphIndex)
                    {
                        foundTitle = true;
                        i++;
                        continue;
                    }
                }

                if (p.IsEmpty)
                {
                    i++;
                    continue;
                }

                if (p.Role != ParagraphRole.Title && p.Role != ParagraphRole.Subtitle)
                {
                    break;
                }

                i++;
            }

            return i;
        }

        private static int ResolveUnnumberedHeading1ScanStartIndex(
            DocumentStructure structure, FormatOptions options)
        {
            return ResolveHeadingNumberingScanStartIndex(structure, options);
        }

        private static bool IsParagraphEligibleForUnnumberedHeading1(ParagraphAnalysis paragraph)
        {
            if (paragraph == null || paragraph.IsInsideContainer)
            {
                return false;
            }

            if (paragraph.IsEmpty)
            {
                return false;
            }
            if (paragraph.Role != ParagraphRole.Unknown)
            {
                return false;
            }

            return true;
        }

        private static bool IsImmediateNextParagraphEmpty(List<ParagraphAnalysis> paragraphs, int index)
        {
            if (paragraphs == null || index < 0)
            {
                return false;
            }

            int next = index + 1;
            if (next >= paragraphs.Count)
            {
                return true;
            }

            ParagraphAnalysis nextP = paragraphs[next];
            if (nextP == null)
            {
                return true;
            }

            if (nextP.IsInsideContainer)
            {
                return false;
            }

            if (nextP.IsEmpty)
            {
                return true;
            }

            return string.IsNullOrWhiteSpace(nextP.Text);
        }

        private static bool IsUnnumberedSectionHeadingRhythm(List<ParagraphAnalysis> paragraphs, int index)
        {
            if (paragraphs == null || index < 0 || index >= paragraphs.Count)
            {
                return false;
            }

            ParagraphAnalysis p = paragraphs[index];
            if (p == null)
            {
                return false;
            }

            string text = (p.Text ?? string.Empty).Trim();
            if (!IsLikelyUnnumberedHeading1Text(text))
            {
                return false;
            }

            // 须后出现长正文。
            return HasLongBodyParagraphAfter(paragraphs, index);
        }

        public static bool MatchesUnnumberedHeading1Rhythm(List<ParagraphAnalysis> paragraphs, int index)
        {
            // Either neighbour suffices: a short line followed by a 60-character paragraph
            // qualifies even when the line before it is another short heading.
            return HasLongBodyParagraphAfter(paragraphs, index)
                || HasLongBodyParagraphBefore(paragraphs, index);
        }

        /// <summary>
        /// 无编号章节名:字数短、非日期、非编号/列项、非域标签、非长叙述句。
        /// </summary>
        public static bool IsLikelyUnnumberedHeading1Text(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            // Rejects, in order, dates, texts over 35 characters, body numbering, letter or
            // circled items, texts caught by the shared non-title filter, field labels and
            // narrative sentences; anything left is accepted.
            if (SignatureDetector.IsLikelyDate(trimmed))
            {
                return false;
            }

            if (trimmed.Length > MaxUnnumberedHeading1Chars)
            {
                return false;
            }

            if (StartsWithBodyHeadingNumbering(trimmed))
            {
                return false;
            }

            if (LetterItemLeadingRegex.IsMatch(trimmed))
            {
                return false;
            }

            if (CircledNumberLeadingRegex.IsMatch(trimmed))
            {
                return false;
            }

            if (HeadingTextQualityFilter.IsLikelyNonTitleText(trimmed, null, MaxUnnumberedHeading1Chars))
            {
                return false;
            }

            if (IsFieldLabelLine(trimmed))
            {
                return false;
            }

            if (LooksLikeBodyNarrativeSentence(trimmed))
            {
                return false;
            }

            return true;
        }

        private static bool IsLongBodyParagraphText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            // An addressee line is never long body. Text of 40 characters or more is body, and a
            // shorter line counts as body only when it fails both the title-candidate and
            // unnumbered-chapter tests, so two adjacent short heading-like lines do not vouch for
            // each other.
            if (LooksLikeDocumentAddresseeLine(trimmed))
            {
                return false;
            }

            if (trimmed.Length >= MinRhythmBodyChars)
            {
                return true;
            }

            // 短句仅当既非篇名候选也非无编号章节名时视为正文
            if (!IsLikelyDocumentTitleCandidate(trimmed)
                && !IsLikelyUnnumberedHeading1Text(trimmed))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 篇名块结束判定用的「明显正文段」:长正文段或正文叙述句。
        /// </summary>
        private static bool IsObviousBodyParagraphForTitleBlockEnd(ParagraphAnalysis p, string trimmed)
        {
            if (p == null || string.IsNullOrWhiteSpace(trimmed))
            {
                return false;
            }

            // Length is judged by the cover detector on the paragraph itself, while the narrative
            // test uses the trimmed text.
            if (CoverDetector.IsLongBodyParagraph(p))
            {
                return true;
            }

            if (LooksLikeBodyNarrativeSentence(trimmed))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 主送/称呼行:短于节律正文字数、以冒号结尾,且含机构后缀或「经理部/指挥部/建设开发」字样。
        /// </summary>
        private static bool LooksLikeDocumentAddresseeLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            // A line under 40 characters that ends in a half- or full-width colon qualifies when
            // it has an organisation suffix or one of the three unit words; a 45-character line
            // ending in a colon never qualifies.
            if (trimmed.Length >= MinRhythmBodyChars)
            {
                return false;
            }

            if (!trimmed.EndsWith("：", StringComparison.Ordinal)
                && !trimmed.EndsWith(":", StringComparison.Ordinal))
            {
                return false;
            }

            if (SignatureDetector.ContainsOrganizationSuffix(trimmed))
            {
                return true;
            }

            return trimmed.IndexOf("经理部", StringComparison.Ordinal) >= 0
                   || trimmed.IndexOf("指挥部", StringComparison.Ordinal) >= 0
                   || trimmed.IndexOf("建设开发", StringComparison.Ordinal) >= 0;
        }

        private static bool HasLongBodyParagraphAfter(List<ParagraphAnalysis> paragraphs, int index)
        {
            // Looks at the next non-empty paragraph outside tables; if that paragraph is numbered
            // in its text or Word list label, it does not count as body and this side of the
            // rhythm fails.
            int next = FindNextNonEmptyParagraphIndex(paragraphs, index + 1);
            if (next < 0)
            {
                return false;
            }

            ParagraphAnalysis nextParagraph = paragraphs[next];
            if (nextParagraph != null && HasBodyHeadingNumberingIncludingWordList(nextParagraph))
            {
                return false;
            }

            return IsLongBodyParagraphText(paragraphs[next].Text);
        }

        private static bool HasLongBodyParagraphBefore(List<ParagraphAnalysis> paragraphs, int index)
        {
            // Unlike the forward check, the previous paragraph is not tested for numbering, only
            // for body length and shape.
            int prev = FindPreviousNonEmptyParagraphIndex(paragraphs, index - 1);
            if (prev < 0)
            {
                return false;
            }

            return IsLongBodyParagraphText(paragraphs[prev].Text);
        }

        private static int FindNextNonEmptyParagraphIndex(List<ParagraphAnalysis> paragraphs, int fromIndex)
        {
            if (paragraphs == null)
            {
                return -1;
            }

            // Table paragraphs are skipped like empty ones, so a table between a heading and its
            // body text does not break the rhythm; -1 means none was found.
            for (int i = fromIndex; i < paragraphs.Count; i++)
            {
                ParagraphAnalysis p = paragraphs[i];
                if (p != null && !p.IsEmpty && !p.IsInsideContainer)
                {
                    return i;
                }
            }

            return -1;
        }

        private static int FindPreviousNonEmptyParagraphIndex(List<ParagraphAnalysis> paragraphs, int fromIndex)
        {
            if (paragraphs == null)
            {
                return -1;
            }

            for (int i = fromIndex; i >= 0; i--)
            {
                ParagraphAnalysis p = paragraphs[i];
                if (p != null && !p.IsEmpty && !p.IsInsideContainer)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// 文末扫描起点:默认最后 N 段（可配）,全文段数不足窗口时退化为仅扫末 2 段,
        /// 避免用「末 N 段窗口」整体左移覆盖标题区。
        /// </summary>
        public static int GetSignatureTailScanStartIndex(int paragraphCount, FormatOptions options)
        {
            // Zero or negative counts return int.MaxValue, so any index range starting here is
            // empty.
            if (paragraphCount <= 0)
            {
                return int.MaxValue;
            }

            int paragraphTotal = paragraphCount;
            // A configured window of 0 or less falls back to 30 paragraphs.
            int window = options != null && options.SignatureScanTailParagraphs > 0
                ? options.SignatureScanTailParagraphs
                : 30;

            // 全文短于滚动窗口:末 N 段（默认 2）。
            if (paragraphTotal <= window)
            {
                // 100 paragraphs with a window of 30 start at 70, 20 paragraphs start at 18, and a
                // single paragraph starts at 0 because the tail is clamped to the paragraph count.
                int tail = SignatureTailParagraphsWhenDocumentShorterThanWindow;
                if (tail > paragraphTotal)
                {
                    tail = paragraphTotal;
                }

                return paragraphTotal - tail;
            }

            return paragraphTotal - window;
        }

        private static int GetSignatureTailScanStartIndex(DocumentStructure structure, FormatOptions options)
        {
            if (structure?.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return int.MaxValue;
            }

            return GetSignatureTailScanStartIndex(structure.Paragraphs.Count, options);
        }

        private static bool IsTextRelatedToBodyTitleBlock(DocumentStructure structure, string text)
        {
            if (structure?.Paragraphs == null || structure.TitleParagraphIndex < 0)
            {
                return false;
            }

            string trimmed = (text ?? string.Empty).Trim();
            // Texts under 4 characters never match.
            if (trimmed.Length < 4)
            {
                return false;
            }

            // Walks the consecutive Title paragraphs from the title index and stops at the first
            // paragraph without that role; an empty gap between title lines, which the title scan
            // does not mark Title, also ends the walk.
            for (int i = structure.TitleParagraphIndex; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.Role != ParagraphRole.Title)
                {
                    break;
                }

                string titleText = (p.Text ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(titleText))
                {
                    continue;
                }

                if (string.Equals(trimmed, titleText, StringComparison.Ordinal))
                {
                    return true;
                }

                // Besides exact equality, texts of 8 or more characters match when either one
                // starts with the other, so a line repeating the title with extra words at the end
                // is caught.
                if (trimmed.Length >= 8 && titleText.Length >= 8)
                {
                    if (trimmed.StartsWith(titleText, StringComparison.Ordinal) ||
                        titleText.StartsWith(trimmed, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 「本实施方案分如下条目，要求认真执行。」下的 「一、……」 ～ 「三、……」 属于范本条款列表,
        /// 不是文档级编号章节。篇名为说明类标题时,把中文序号的 BodyList 退回 BodyText。
        /// </summary>
        private static void PromoteInstructionBodyListToBodyText(DocumentStructure structure)
        {
            if (structure?.Paragraphs == null || structure.TitleParagraphIndex < 0)
            {
                return;
            }

            ParagraphAnalysis title = structure.Paragraphs[structure.TitleParagraphIndex];
            if (title == null
                || !CoverDetector.LooksLikeDocumentInstructionTitle(title.Text))
            {
                return;
            }

            int demoted = 0;
            // Applies to the whole document, not only after the title: every BodyList paragraph
            // whose detected pattern is exactly chinese_ideographic, compared ordinally and
            // case-sensitively, becomes BodyText.
            for (int i = 0; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null
                    || p.Role != ParagraphRole.BodyList
                    || string.IsNullOrEmpty(p.DetectedNumberPattern)
                    || !string.Equals(
                        p.DetectedNumberPattern,
                        "chinese_ideographic",
                        StringComparison.Ordinal))
                {
                    continue;
                }

                p.Role = ParagraphRole.BodyText;
                demoted++;
            }

            if (AutoFormatDiagnostics.IsVerbose && demoted > 0)
            {
                AutoFormatDiagnostics.HeadingDetail(
                    "范本条款 BodyList→BodyText | 段数=" + demoted);
            }
        }

        private static void LogDocumentTitleScanStart(
            DocumentStructure structure,
            FormatOptions options,
            int searchStart,
            bool noCoverDocument)
        {
            string startDiag;
            // Labels where the scan began, following the same order as the start resolution: after
            // a TOC, after cover fields (noting when BodyStartIndex differs from the start used),
            // or after a cover region or from the top of the document.
            if (GetTableOfContentsEndExclusiveIndex(structure) >= 0)
            {
                startDiag = "目录后(ListIdx=" + searchStart + ")";
            }
            else if (!noCoverDocument)
            {
                int metaEnd = CoverDetector.ResolveCoverMetadataEndExclusiveIndex(structure);
                startDiag = "封面语义字段后(ListIdx=" + searchStart +
                    (metaEnd == searchStart ? ",编制日期/单位末" : "") +
                    (structure != null && structure.BodyStartIndex >= 0 && structure.BodyStartIndex != searchStart
                        ? ",BodyStart=" + structure.BodyStartIndex + "未采用"
                        : "") + ")";
            }
            else
            {
                int regionStart;
                int regionEndExclusive;
                if (options != null &&
                    CoverDetector.TryLocateCoverRegion(
                        structure, options, out regionStart, out regionEndExclusive) &&
                    regionEndExclusive > regionStart)
                {
                    startDiag = "封面后(ListIdx=" + searchStart + ")";
                }
                else if (noCoverDocument)
                {
                    startDiag = "文首(无封面,先扫物理首页再全篇,ListIdx=" + searchStart + ")";
                }
                else
                {
                    startDiag = "文首(无目录无封面,ListIdx=" + searchStart + ")";
                }
            }

            AutoFormatDiagnostics.BodyTitleDetail("开始扫描正文标题 | 起点=" + startDiag);
        }

        private static void LogDocumentTitleDetectResult(
            DocumentStructure structure,
            int searchStart,
            int firstTitleIndex,
            int lastTitleIndex)
        {
            if (firstTitleIndex < 0)
            {
                AutoFormatDiagnostics.BodyTitleDetail(
                    "未识别到正文标题 | 自 ListIdx=" + searchStart + " 起扫描");
                return;
            }

            string firstText = string.Empty;
            // The title range is shown as first~last only when the last accepted line comes after
            // the first.
            if (structure.Paragraphs != null && firstTitleIndex < structure.Paragraphs.Count)
            {
                ParagraphAnalysis analysis = structure.Paragraphs[firstTitleIndex];
                if (analysis != null)
                {
                    firstText = analysis.Text ?? string.Empty;
                }
            }

            AutoFormatDiagnostics.BodyTitleDetail(
                "已识别正文标题 | ListIdx=" + firstTitleIndex +
                (lastTitleIndex > firstTitleIndex ? "~" + lastTitleIndex : string.Empty) +
                " | TitleParagraphIndex=" + structure.TitleParagraphIndex +
                " | Text=" + AutoFormatDiagnostics.PreviewText(firstText, 80));
        }

        /// <summary>
        /// 段落是否可参与文档标题扫描:排除表格内、保留原大纲、目录及封面相关角色的段落。
        /// </summary>
        public static bool IsParagraphEligibleForDocumentTitleScan(ParagraphAnalysis paragraph)
        {
            if (paragraph == null || paragraph.IsInsideContainer)
            {
                return false;
            }

            if (paragraph.PreserveOriginalOutline)
            {
                return false;
            }

            if (paragraph.Role == ParagraphRole.TableOfContents)
            {
                return false;
            }

            // Any role the cover detector classes as cover-related excludes the paragraph, which
            // keeps cover metadata out of the body title.
            if (CoverDetector.IsCoverRelatedRole(paragraph.Role))
            {
                return false;
            }

            return true;
        }

        public static bool IsDocumentTitleStyleName(string styleNameLocal)
        {
            if (string.IsNullOrWhiteSpace(styleNameLocal))
            {
                return false;
            }

            string trimmed = styleNameLocal.Trim();
            // Comparison is exact and case-sensitive after trimming: only these four style names
            // match, so a lower-case title does not.
            if (trimmed == "标题" ||
                trimmed == "Title" ||
                trimmed == "正文标题" ||
                trimmed == "BodyDocumentTitle")
            {
                return true;
            }

            return false;
        }

        public static bool IsLikelyDocumentTitleCandidate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();

            // Letter and circled list items are rejected here before the shared candidate rules
            // see the text.
            if (StartsWithNonHeadingListPrefix(trimmed))
            {
                return false;
            }

            return BodyTitleCandidateRules.IsLikelyBodyTitleCandidate(trimmed);
        }

        public static bool StartsWithNonHeadingListPrefix(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            return LetterItemLeadingRegex.IsMatch(trimmed)
                || CircledNumberLeadingRegex.IsMatch(trimmed);
        }

        public static bool LooksLikeBodyNarrativeSentence(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            bool hasKeyword = false;
            // A keyword alone is not enough: 负责人 contains 负责 but has 3 characters and no 。 or ，,
            // so it is not narrative, while a 12-character line containing the keyword is.
            for (int i = 0; i < BodyNarrativeKeywords.Length; i++)
            {
                if (trimmed.IndexOf(BodyNarrativeKeywords[i], StringComparison.Ordinal) >= 0)
                {
                    hasKeyword = true;
                    break;
                }
            }

            if (!hasKeyword)
            {
                return false;
            }

            return trimmed.Length >= 12
                || trimmed.IndexOf('。') >= 0
                || trimmed.IndexOf('，') >= 0;
        }

        /// <summary>
        /// 判断副标题扫描在已识别标题后是否应立即停止:
        /// 域标签行、正文编号、明显正文句,或连续两段字段类段落。
        /// </summary>
        public static bool ShouldStopSubtitleSearchAfterTitle(
            string trimmedText,
            bool previousWasFieldType,
            out bool isFieldType)
        {
            // isFieldType stays false on every early return, including the three immediate stops,
            // so a caller passing it on as previousWasFieldType carries over only lines that
            // reached the field test.
            isFieldType = false;

            if (string.IsNullOrWhiteSpace(trimmedText))
            {
                return false;
            }

            if (IsFieldLabelLine(trimmedText))
            {
                return true;
            }

            if (StartsWithBodyHeadingNumbering(trimmedText))
            {
                return true;
            }

            if (IsObviousBodyParagraphForSubtitleStop(trimmedText))
            {
                return true;
            }

            // Two field-type lines in a row stop the search; the first one is only reported
            // through isFieldType.
            isFieldType = IsFieldTypeParagraph(trimmedText);
            if (isFieldType && previousWasFieldType)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 段首是否为正文编号区（条/项/数字章节/字母列项/圆圈序号），
        /// 不得归入文档大标题或副标题的字段扫描。
        /// </summary>
        public static bool StartsWithBodyHeadingNumbering(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            // The local patterns are tried before the shared NumberingPatternMatcher, so 第三条, A.
            // and ① count as numbered whatever the matcher says.
            if (ArticleClauseLeadingRegex.IsMatch(trimmed)
                || LetterItemLeadingRegex.IsMatch(trimmed)
                || CircledNumberLeadingRegex.IsMatch(trimmed))
            {
                return true;
            }

            return NumberingPatternMatcher.Match(trimmed).IsMatch;
        }

        public static bool HasBodyHeadingNumberingIncludingWordList(ParagraphAnalysis paragraph)
        {
            if (paragraph == null)
            {
                return false;
            }

            string text = paragraph.Text ?? string.Empty;
            if (StartsWithBodyHeadingNumbering(text))
            {
                return true;
            }

            // Word 自动编号不在正文字符里,
            // 退回读段落 ListFormat.ListString(如"三、")拼回再匹配,
            // 避免副标题扫描把真实章节误当副标题带进篇名块。
            string listLabel;
            // The label read is cached on the paragraph, so this fallback costs at most one Word
            // query per paragraph.
            if (!TryReadWordListLabel(paragraph, out listLabel)
                || string.IsNullOrWhiteSpace(listLabel))
            {
                return false;
            }

            return StartsWithBodyHeadingNumbering(
                NumberingPatternMatcher.BuildTextForNumberingMatchFromListLabel(listLabel, text));
        }

        private static bool TryReadWordListLabel(ParagraphAnalysis paragraph, out string listLabel)
        {
            listLabel = null;
            if (paragraph == null)
            {
                return false;
            }

            if (paragraph.WordListLabelResolved)
            {
                listLabel = paragraph.CachedWordListLabel;
                return !string.IsNullOrWhiteSpace(listLabel);
            }

            // Marked resolved before any Word call, so a paragraph without list numbering, or one
            // whose read fails, is not queried again; the label is cached only when ListFormat was
            // readable and the paragraph is numbered.
            paragraph.WordListLabelResolved = true;
            if (paragraph.Paragraph == null)
            {
                return false;
            }

            try
            {
                ListFormat listFormat = paragraph.Paragraph.Range.ListFormat;
                if (listFormat == null || listFormat.ListType == WdListType.wdListNoNumbering)
                {
                    return false;
                }

                try
                {
                    listLabel = listFormat.ListString;
                }
                catch
                {
                    listLabel = null;
                }

                paragraph.CachedWordListLabel = listLabel;
                return !string.IsNullOrWhiteSpace(listLabel);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 含 Word 列表标签的编号匹配。
        /// </summary>
        private static bool TryMatchParagraphNumberingIncludingWordList(
            ParagraphAnalysis paragraph, out NumberingMatch match)
        {
            // A match counts only when it also carries a pattern ID. The text is tried first and
            // the Word list label combined with the text second, and match holds the result of the
            // last attempt made.
            match = NumberingPatternMatcher.Match(paragraph?.Text ?? string.Empty);
            if (match.IsMatch && !string.IsNullOrEmpty(match.PatternId))
            {
                return true;
            }

            string listLabel;
            if (!TryReadWordListLabel(paragraph, out listLabel) || string.IsNullOrWhiteSpace(listLabel))
            {
                return false;
            }

            string combined = NumberingPatternMatcher.BuildTextForNumberingMatchFromListLabel(
                listLabel, paragraph.Text);
            match = NumberingPatternMatcher.Match(combined);
            return match.IsMatch && !string.IsNullOrEmpty(match.PatternId);
        }

        /// <summary>
        /// 副标题扫描遇正文叙述句时立即停止:
        /// 超过 <see cref="MinRhythmBodyChars"/> 字、以句末标点结尾,或 28 字以上且含句号。
        /// </summary>
        public static bool IsObviousBodyParagraphForSubtitleStop(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            // A 41-character line stops the search, as does a 30-character line containing 。; a
            // 20-character line with 。 in its middle stops only if the filter sees a sentence
            // terminator at its end.
            if (trimmed.Length > MinRhythmBodyChars)
            {
                return true;
            }

            if (HeadingTextQualityFilter.EndsWithSentenceTerminator(trimmed))
            {
                return true;
            }

            if (trimmed.Length >= 28 && trimmed.IndexOf('。') >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 疑似“字段类”段落（用于标题后副标题识别）。
        /// </summary>
        public static bool IsFieldTypeParagraph(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();

            if (IsFieldLabelLine(trimmed))
            {
                return true;
            }

            // 只要段落含半角/全角冒号即算字段类。
            return HeadingTextQualityFilter.ContainsColon(trimmed);
        }

        /// <summary>
        /// 仅当为典型标题/副标题短语时才视为文档标题区候选（过滤章节名、正文句）。
        /// </summary>
        public static bool IsLikelyDocumentSubtitleCandidate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();

            // Rejects lines over 40 characters, field labels, lines with any colon or any 、, and
            // lines ending in list punctuation, a sentence terminator or a comma; an enumeration
            // written with 、 is therefore never a subtitle.
            if (trimmed.Length > MinRhythmBodyChars)
            {
                return false;
            }

            if (IsFieldLabelLine(trimmed))
            {
                return false;
            }

            if (HeadingTextQualityFilter.ContainsColon(trimmed))
            {
                return false;
            }

            if (trimmed.IndexOf('、') >= 0)
            {
                return false;
            }

            if (HeadingTextQualityFilter.EndsWithListPunctuation(trimmed))
            {
                return false;
            }

            if (HeadingTextQualityFilter.EndsWithSentenceTerminator(trimmed))
            {
                return false;
            }

            if (HeadingTextQualityFilter.EndsWithComma(trimmed))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 文档首部域标签行：见 <see cref="FieldLabelLeadingRegex"/> 说明。
        /// 命中即视为域字段行(从标题块候选/落款候选中剔除)。
        /// </summary>
        public static bool IsFieldLabelLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // The label must be followed directly by optional whitespace and a colon: 甲方：…
            // matches, but 甲方代表：… does not, because 代表 sits between the label and the colon.
            return FieldLabelLeadingRegex.IsMatch(text.Trim());
        }

        /// <summary>兼容旧调用名。</summary>
        public static bool IsContractPartyLabelLine(string text)
        {
            return IsFieldLabelLine(text);
        }

        /// <summary>
        /// 识别篇名之后的前辅文区域(鉴于/编制依据/工作内容/措施方法)。
        /// 条件:标题识别成功;字数与段数低于配置上限;遇到首个正式 H1 时结束。
        /// </summary>
        internal static void DetectFrontMatterZone(DocumentStructure structure, FormatOptions options)
        {
            if (structure == null || options == null)
            {
                return;
            }

            if (!options.DetectFrontMatterZone)
            {
                return;
            }

            List<ParagraphAnalysis> paragraphs = structure.Paragraphs;
            if (paragraphs == null || paragraphs.Count == 0)
            {
                return;
            }

            int titleIndex = structure.TitleParagraphIndex;
            // A title at the last index leaves nothing to scan, so the zone is skipped; with no
            // title it is skipped as well.
            if (titleIndex < 0 || titleIndex >= paragraphs.Count - 1)
            {
                return;
            }

            // 从篇名块尾部开始扫描(而非固定篇名行),避免将"（施工图设计阶段）"误当作前辅文首段。
            int scanStart = titleIndex;
            int titleBlockCount = 0;
            // Title lines and empties directly after the title move scanStart past them; the first
            // other paragraph ends the walk, and a null entry ends it without advancing.
            for (int i = titleIndex; i < paragraphs.Count; i++)
            {
                ParagraphAnalysis p = paragraphs[i];
                if (p == null)
                {
                    break;
                }

                if (p.Role == ParagraphRole.Title)
                {
                    titleBlockCount++;
                    scanStart = i + 1;
                    continue;
                }

                if (p.IsEmpty)
                {
                    scanStart = i + 1;
                    continue;
                }

                break;
            }

            Miravik.Common.LogHelper.Info(string.Format(
                "[AutoFormat][前辅文] 开始扫描 | TitleIdx={0} | 篇名段数={1} | 扫描起点={2}",
                titleIndex, titleBlockCount, scanStart));

            int cumulativeChineseChars = 0;
            int nonEmptyCount = 0;
            int firstH1PatternIndex = -1;
            int maxMicroHeadings = options.FrontMatterMaxParagraphs;

            // Both budgets count from scanStart: CJK characters summed over non-empty paragraphs
            // against FrontMatterMaxChars, and non-empty paragraphs against
            // FrontMatterMaxParagraphs. Exceeding either ends the search without an H1, which
            // abandons the zone.
            for (int i = scanStart; i < paragraphs.Count; i++)
            {
                ParagraphAnalysis p = paragraphs[i];
                if (p == null || p.IsEmpty)
                {
                    continue;
                }

                nonEmptyCount++;
                if (!string.IsNullOrEmpty(p.Text))
                {
                    cumulativeChineseChars += CountChineseCharacters(p.Text);
                }

                if (cumulativeChineseChars > options.FrontMatterMaxChars ||
                    nonEmptyCount > maxMicroHeadings)
                {
                    break;
                }

                // 保护节(template_fixed)即正式 H1 边界,不依赖编号能否被识别。
                if (p.PreserveOriginalOutline)
                {
                    firstH1PatternIndex = i;
                    break;
                }

                NumberingMatch numberingMatch;
                if (!TryMatchParagraphNumberingIncludingWordList(p, out numberingMatch))
                {
                    continue;
                }

                // A numbered paragraph ends the search only when its pattern is strong and occurs
                // at least twice; weaker or single-use numbering is passed over and stays inside
                // the candidate zone.
                if (IsStrongH1Candidate(paragraphs, i, numberingMatch.PatternId, scanStart))
                {
                    firstH1PatternIndex = i;
                    break;
                }
            }

            // An H1 at the scan start itself would leave an empty zone, so nothing is marked.
            if (firstH1PatternIndex < 0 || firstH1PatternIndex <= scanStart)
            {
                Miravik.Common.LogHelper.Info(string.Format(
                    "[AutoFormat][前辅文] 未找到正式H1 | 扫描非空段={0} | 扫描字数={1} | 放弃前辅文区推理",
                    nonEmptyCount, cumulativeChineseChars));
                return;
            }

            int titleBlockEnd = GetExclusiveEndOfTitleBlockIndex(structure);
            // A second guard against an H1 inside the title block as computed by the shared
            // helper, which, unlike the walk above, also accepts Subtitle roles and skips null
            // entries.
            if (firstH1PatternIndex <= titleBlockEnd)
            {
                Miravik.Common.LogHelper.Info(string.Format(
                    "[AutoFormat][前辅文] H1 边界早于正文标题块末,放弃 | H1Idx={0} | AfterTitleBlock={1}",
                    firstH1PatternIndex, titleBlockEnd));
                return;
            }

            // FrontMatterEndIndex is written only on success;
            // ResolveHeadingNumberingScanStartIndex then starts numbered-heading detection at this
            // H1.
            structure.FrontMatterEndIndex = firstH1PatternIndex;

            // 为篇名块与正式 H1 之间的未识别段落分配前辅文角色。
            for (int i = scanStart; i < firstH1PatternIndex; i++)
            {
                // Only non-empty paragraphs still marked Unknown get front-matter roles: field
                // labels become FrontMatterField, numbered lines FrontMatterList, and lines
                // matching none of the tests FrontMatterBody.
                ParagraphAnalysis p = paragraphs[i];
                if (p == null || p.IsEmpty || p.Role != ParagraphRole.Unknown)
                {
                    continue;
                }

                string trimmed = (p.Text ?? string.Empty).Trim();
                if (IsFieldLabelLine(trimmed))
                {
                    p.Role = ParagraphRole.FrontMatterField;
                    continue;
                }

                if (trimmed.Length <= MaxNonEmptyParagraphsInTitleRegion
                    && IsFrontMatterLabelText(trimmed))
                {
                    p.Role = ParagraphRole.FrontMatterLabel;
                    continue;
                }

                NumberingMatch frontMatterNumbering;
                if (TryMatchParagraphNumberingIncludingWordList(p, out frontMatterNumbering))
                {
                    p.Role = ParagraphRole.FrontMatterList;
                    continue;
                }

                if (IsWhereasClauseStart(trimmed))
                {
                    // 鉴于段同样归为前辅文正文
                    p.Role = ParagraphRole.FrontMatterBody;
                    continue;
                }

                p.Role = ParagraphRole.FrontMatterBody;
            }

            Miravik.Common.LogHelper.Info(string.Format(
                "[AutoFormat][前辅文] 检测到前辅文区 | TitleIdx={0} | H1Idx={1} | 前辅文段数={2}",
                titleIndex, firstH1PatternIndex, firstH1PatternIndex - scanStart));
        }

        private static bool IsStrongH1Candidate(
            List<ParagraphAnalysis> paragraphs, int currentIndex, string patternId, int scanStart)
        {
            if (!StrongH1PatternIds.Contains(patternId))
            {
                return false;
            }

            // 采用保守策略:要求后面至少还有 1 个同编号模式的非空段落(除自身外)。
            int h1Count = 0;
            // Counts matching paragraphs from the current one onward, skipping empty and table
            // paragraphs, and stops at two: 第一章 followed later by 第二章 under the same pattern
            // passes, while a lone 第一章 does not.
            for (int i = currentIndex; i < paragraphs.Count; i++)
            {
                ParagraphAnalysis p = paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer)
                {
                    continue;
                }

                NumberingMatch m;
                if (TryMatchParagraphNumberingIncludingWordList(p, out m) &&
                    m.PatternId == patternId)
                {
                    h1Count++;
                    if (h1Count >= 2)
                    {
                        break;
                    }
                }
            }

            if (h1Count < 2)
            {
                return false;
            }

            return true;
        }

        private static int CountChineseCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            int count = 0;
            string s = text;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Counts only the CJK Unified Ideographs block from U+4E00 to U+9FFF; punctuation,
                // digits, Latin letters and extension ideographs are not counted, so 第1章 Intro
                // counts 2.
                if (c >= 0x4E00 && c <= 0x9FFF)
                {
                    count++;
                }
            }

            return count;
        }

        private static bool IsFrontMatterLabelText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            for (int i = 0; i < FrontMatterLabelKeywords.Length; i++)
            {
                string keyword = FrontMatterLabelKeywords[i];
                if (text.Contains(keyword))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsWhereasClauseStart(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            return trimmed.StartsWith("鉴于") ||
                   trimmed.StartsWith("为") ||
                   trimmed.StartsWith("根据") ||
                   trimmed.StartsWith("依据") ||
                   trimmed.StartsWith("经双方") ||
                   trimmed.StartsWith("经甲乙");
        }

        public static void FillRemainingRolesAsBody(DocumentStructure structure)
        {
            if (structure == null)
            {
                return;
            }

            foreach (ParagraphAnalysis paragraph in structure.Paragraphs)
            {
                if (paragraph == null)
                {
                    continue;
                }

                // Empty and in-table paragraphs become Skip even if an earlier step gave them
                // another role; only Unknown survivors become BodyText, and every other role is
                // left as it is.
                if (paragraph.IsEmpty)
                {
                    paragraph.Role = ParagraphRole.Skip;
                    continue;
                }

                if (paragraph.IsInsideContainer)
                {
                    paragraph.Role = ParagraphRole.Skip;
                    continue;
                }

                if (paragraph.Role == ParagraphRole.Unknown)
                {
                    paragraph.Role = ParagraphRole.BodyText;
                    continue;
                }
            }
        }

        public static void ComputeCounts(DocumentStructure structure)
        {
            if (structure == null)
            {
                return;
            }

            int headingCount = 0;
            int bodyCount = 0;
            foreach (ParagraphAnalysis paragraph in structure.Paragraphs)
            {
                if (paragraph == null)
                {
                    continue;
                }

                // Only BodyText and Heading1 to Heading4 are counted; roles such as BodyList,
                // Title or FrontMatterBody add to neither total.
                switch (paragraph.Role)
                {
                    case ParagraphRole.BodyText:
                        bodyCount++;
                        break;

                    case ParagraphRole.Heading1:
                    case ParagraphRole.Heading2:
                    case ParagraphRole.Heading3:
                    case ParagraphRole.Heading4:
                        headingCount++;
                        break;
                }
            }

            structure.HeadingCount = headingCount;
            structure.BodyCount = bodyCount;
        }
    }
}
