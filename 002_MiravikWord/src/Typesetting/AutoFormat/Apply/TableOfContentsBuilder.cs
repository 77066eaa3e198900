/*
 * Decides, for the table-of-contents step, whether to refresh native TOC fields, keep a manual
 * text TOC, or only run front-matter section and blank-line cleanup, and logs that choice. The
 * main overload reads the TablesOfContents count once and exits early when the structure is known
 * to lack front matter. It then probes the first 50 paragraphs for a manual TOC header, locates a
 * TOC range, and asks whether front-matter cleanup applies. Native TOCs are updated only when
 * UpdateExistingAutoToc is set; otherwise the summary gets a warning. Manual TOCs stay in place.
 * Cleanup runs after that decision, and a final diagnostic records the outcome.
 */
using System;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Models = Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 目录重建(默认安全策略)
    ///
    /// 历史:曾经走过 Legacy 六步流程(UpdateTocField → CollectFieldDemotions ×4 →
    /// ReplaceTocFieldWithHandmade → ApplySimpleParagraphIndentTemplate)把手工目录
    /// 替换为手式 TOC{N} 段落。该流程脆弱且近期导致目录整体消失(表现为「带缩进没了」),
    /// 已停用。
    ///
    /// 当前测试版仅做两件无风险的事:
    ///   1) 存在原生自动目录(TablesOfContents.Count &gt; 0)时 —
    ///      UpdateExistingAutoToc=true 则刷新一次(LowerHeadingLevel=MaxHeadingLevel 后 Update);
    ///      默认 false 则跳过刷新,只给出告警提示用户按 F9 / 右键"更新域";
    ///      无论哪种都不动域本身、不动段落、不动页码。
    ///   2) 仅存在手工文本目录时 — 保留原文目录(AllowManualTocReplacement 已忽略),
    ///      原章节编号、标题、页码、列表字段位置全部不动,仅由上游 PreserveManualTocPipeline
    ///      做对齐/占位符等轻量处理。
    /// 两条路径都不会替换、删除、重建任何章节条目或页码域,用户手里的原文目录始终是唯一真相。
    /// 如需自动目录,由用户在「目录」菜单手动插入原生目录(本类不再承担该职责)。
    /// </summary>
    public static class TableOfContentsBuilder
    {
        /// <summary>
        /// Returns true only when a native TOC was updated or the front-matter step changed
        /// sections or deleted blank lines.
        /// </summary>
        public static bool RebuildExistingTableOfContents(
            Word.Document doc,
            Models.FormatTemplate template,
            Models.DocumentStructure structure,
            Models.FormatOptions options,
            Models.FormatSummary summary)
        {
            if (doc == null)
            {
                return false;
            }

            if (options == null)
            {
                // A null options object is replaced by defaults, so the option reads below cannot
                // throw.
                options = new Models.FormatOptions();
            }

            bool rebuilt = false;
            bool autoTocCountRead = false;
            // autoTocCountRead tells "read zero" apart from "COM probe failed". Both return 0, but
            // only a real read may trigger the early exit below.
            int autoTocCountFast = SafeGetAutoTocCount(doc, out autoTocCountRead);

            System.Diagnostics.Trace.WriteLine(
                "[AutoFormat.TOC] 决策起点 | AutoToc=" + autoTocCountFast +
                " | CountRead=" + autoTocCountRead +
                " | HasCoverPage=" + (structure?.HasCoverPage ?? false) +
                " | HasCoverBlock=" + (structure?.HasCoverBlock ?? false) +
                " | CoverDecision=" + (structure?.CoverDecision.ToString() ?? "无结构") +
                " | TitleIdx=" + (structure?.TitleParagraphIndex ?? -1));

            // 不使用 TryShouldRunFrontMatterSectionAndCleanup：可编辑图片 + 缺横切分 + 手工目录会误触发正文图片嵌入。
            if (autoTocCountRead &&
                DocumentSectionBreakHelper.IsKnownWithoutFrontMatter(structure, options, autoTocCountFast))
            {
                // This exit comes before the manual-TOC scan and the front-matter probe, and it
                // also skips the final LogTocRebuildDecision call.
                LogHelper.Info("[Perf][AutoFormat.TOC] 原结构无封面或目录，跳过目录和前辅文定位");
                System.Diagnostics.Trace.WriteLine("[AutoFormat.TOC] 原结构确认无前辅文，提前结束");
                return false;
            }

            System.Diagnostics.Stopwatch tocSw = System.Diagnostics.Stopwatch.StartNew();
            // The 50-paragraph header scan runs only when no native TOC was counted; when a native
            // TOC exists, hasCandidate stays false.
            bool hasCandidate = autoTocCountFast == 0 && HasLikelyManualToc(doc);
            System.Diagnostics.Trace.WriteLine(
                "[AutoFormat.TOC] 手工目录探测=" + hasCandidate + " | 耗时=" + tocSw.ElapsedMilliseconds + "ms");

            tocSw.Restart();
            int manualTocRangeStart = 0;
            int manualTocRangeEnd = 0;
            // With a native TOC, the range comes from the analysed TOC paragraphs and is only
            // logged. Without one, the manual detector's result also decides whether the
            // manual-TOC branch below runs.
            bool manualRangeKnown = autoTocCountFast > 0
                ? TryGetStructureTocRangeForDiagnostics(structure, out manualTocRangeStart, out manualTocRangeEnd)
                : TryLocateManualTocRange(doc, structure, out manualTocRangeStart, out manualTocRangeEnd);

            System.Diagnostics.Trace.WriteLine(
                "[AutoFormat.TOC] 手工范围定位=" + manualRangeKnown + " | 耗时=" + tocSw.ElapsedMilliseconds + "ms");

            tocSw.Restart();
            // This is evaluated before the try block and does not depend on the TOC outcome. A
            // null structure always gives false, so the overloads without a structure never run
            // front-matter cleanup.
            bool hasFrontMatterCandidate =
                structure != null && DocumentSectionBreakHelper.TryShouldRunFrontMatterSectionAndCleanup(doc, structure, options);
            System.Diagnostics.Trace.WriteLine(
                "[AutoFormat.TOC] ShouldFrontMatter=" + hasFrontMatterCandidate + " | 耗时=" + tocSw.ElapsedMilliseconds + "ms");

            // "未处理" is a sentinel. Each branch replaces it when nothing has been recorded yet, and
            // otherwise appends a suffix joined with "·".
            string resultText = "未处理";
            try
            {
                LogHelper.Info("[Perf][AutoFormat.TOC] 检测到自动目录数量=" + autoTocCountFast);
                AutoFormatDiagnostics.TocDetail(
                    "开始 | 自动目录数=" + autoTocCountFast + " | 疑似手工=" + hasCandidate + " | 手工范围已定位=" +
                    manualRangeKnown + " | 前辅文分节删空=" + hasFrontMatterCandidate);

                // Nothing applies here: there is no native TOC, no located manual range and no
                // front-matter condition. This is the only path inside the try that logs the
                // decision and returns, and rebuilt is still false.
                if (autoTocCountFast == 0 && !manualRangeKnown && !hasFrontMatterCandidate)
                {
                    resultText = "未检测到目录且无封面+正文标题,不处理";
                    AutoFormatDiagnostics.CoverSectionBreakInfo("未执行 | 无目录且无前辅文删空条件");
                    LogHelper.Info(
                        "[Perf][AutoFormat.TOC] 未检测到自动/手工目录,且无封面+正文标题,跳过目录步骤");
                    AutoFormatDiagnostics.LogTocRebuildDecision(
                        autoTocCountFast, options.AllowManualTocReplacement, options.UpdateExistingAutoToc, hasCandidate,
                        manualRangeKnown, manualTocRangeStart, manualTocRangeEnd, rebuilt, resultText);
                    return rebuilt;
                }

                // This only sets the result text; the cleanup itself runs after the try block.
                if (autoTocCountFast == 0 && !manualRangeKnown && hasFrontMatterCandidate)
                {
                    resultText = "无目录·仅封面+正文标题前辅文";
                    LogHelper.Info("[Perf][AutoFormat.TOC] 无目录,将仅执行封面+正文标题前辅文分节删空");
                }

                if (autoTocCountFast > 0)
                {
                    if (options.UpdateExistingAutoToc)
                    {
                        LogHelper.Info("[Perf][AutoFormat.TOC] 开始刷新 " + autoTocCountFast + " 个自动目录(可能较慢)");
                        System.Diagnostics.Stopwatch tocUpdateSw = System.Diagnostics.Stopwatch.StartNew();
                        // With an analysed structure and AnalyzeExistingOutline set, 0 is passed.
                        // UpdateAllAutomaticToc treats 0 as out of range and leaves each TOC's
                        // LowerHeadingLevel as it is. Otherwise MaxHeadingLevel, for example 3, is
                        // written before Update.
                        int tocMaxLevel = (structure != null && options.AnalyzeExistingOutline) ? 0 : options.MaxHeadingLevel;
                        bool updated = UpdateAllAutomaticToc(doc, tocMaxLevel);
                        tocUpdateSw.Stop();
                        LogHelper.Info(
                            "[Perf][AutoFormat.TOC] 自动目录刷新 耗时 " + tocUpdateSw.ElapsedMilliseconds + " ms,更新=" + updated);
                        // rebuilt is only ever raised here, never cleared.
                        rebuilt = updated || rebuilt;
                        if (resultText == "未处理")
                        {
                            resultText = "刷新自动目录";
                        }
                        else
                        {
                            resultText += "·刷新自动目录";
                        }
                    }
                    else
                    {
                        if (resultText == "未处理")
                        {
                            resultText = "跳过自动目录刷新(UpdateExistingAutoToc=false)";
                        }
                        else
                        {
                            resultText += "·跳过自动目录刷新";
                        }

                        LogHelper.Info(
                            "[Perf][AutoFormat.TOC] 跳过自动目录刷新(默认安全策略;检测到 " + autoTocCountFast +
                            " 个自动目录)");
                        // The skipped refresh reaches the user as a warning only when a summary
                        // was supplied; no field is touched on this path.
                        if (summary != null)
                        {
                            summary.Warnings.Add(
                                "检测到 " + autoTocCountFast +
                                " 个目录,排版已完成,目录未自动刷新。请在 Word 中点击目录,按 F9 或右键 → 更新域 完成刷新。");
                        }
                    }
                }

                // This branch is reached only without a native TOC, so the range came from the
                // manual detector. The TOC text is left as it is; only diagnostics and a warning
                // are produced.
                if (autoTocCountFast == 0 && manualRangeKnown)
                {
                    LogHelper.Info(
                        "[Perf][AutoFormat.TOC] 保留手工目录(本版本不替换为自动TOC) | AllowManualTocReplacement=" +
                        options.AllowManualTocReplacement + "(开关已忽略)");
                    AutoFormatDiagnostics.CoverSectionBreakInfo(
                        "进入手工目录分节 | 手工Range=[" + manualTocRangeStart + "," + manualTocRangeEnd + ")");
                    if (resultText == "未处理")
                    {
                        resultText = "保留手工目录(不替换域)";
                    }
                    else
                    {
                        resultText += "·保留手工目录";
                    }

                    if (summary != null)
                    {
                        summary.Warnings.Add("检测到手工目录,本版本保留原文目录,未替换为自动目录。分节与删空见目录步骤末尾统一处理。");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and folded into resultText. Execution then continues to
                // the front-matter step instead of leaving the method.
                LogHelper.Warning("AutoFormat 重建目录失败:" + ex.Message, ex);
                resultText = "异常:" + ex.Message;
            }

            if (hasFrontMatterCandidate)
            {
                bool frontSectionChanged;
                bool frontCleanupSectionChanged;
                // Returns the number of deleted blank lines and reports through the two out flags
                // whether sections changed; any of the three marks the step as rebuilt.
                int deletedBlankCount = DocumentSectionBreakHelper.EnsureFrontMatterSectionsAndCleanupEmptyLines(
                    doc,
                    structure,
                    options,
                    out frontSectionChanged,
                    out frontCleanupSectionChanged,
                    "目录步骤");

                if (frontSectionChanged || frontCleanupSectionChanged || deletedBlankCount > 0)
                {
                    rebuilt = true;
                }

                if (deletedBlankCount > 0)
                {
                    // The IndexOf checks stop a suffix from being added when the text already
                    // mentions 删空 or 分节. An ordinal comparison avoids culture-dependent matching.
                    if (resultText.IndexOf("删空", StringComparison.Ordinal) < 0)
                    {
                        resultText = resultText + "·前辅文删空" + deletedBlankCount;
                    }
                }
                else if ((frontSectionChanged || frontCleanupSectionChanged) &&
                         resultText.IndexOf("分节", StringComparison.Ordinal) < 0)
                {
                    resultText += "·前辅文分节";
                }
            }

            // The count is read again here, so the logged value reflects the document after
            // refresh and cleanup, not autoTocCountFast.
            AutoFormatDiagnostics.LogTocRebuildDecision(
                SafeGetAutoTocCount(doc), options.AllowManualTocReplacement, options.UpdateExistingAutoToc, hasCandidate,
                manualRangeKnown, manualTocRangeStart, manualTocRangeEnd, rebuilt, resultText);
            return rebuilt;
        }

        /// <summary>
        /// Delegates with a null structure. This also turns off the front-matter branch, because
        /// hasFrontMatterCandidate needs a structure.
        /// </summary>
        public static bool RebuildExistingTableOfContents(
            Word.Document doc,
            Models.FormatTemplate template,
            Models.FormatOptions options,
            Models.FormatSummary summary)
        {
            return RebuildExistingTableOfContents(doc, template, null, options, summary);
        }

        /// <summary>
        /// 保留自动目录刷新入口(兼容 InspectMode 调用)。
        /// 与主入口一致:存在原生自动目录时按 maxHeadingLevel 触发 TablesOfContents.Update()。
        /// </summary>
        public static bool RebuildExistingTableOfContents(Word.Document doc, int maxHeadingLevel)
        {
            // Wraps maxHeadingLevel in fresh options and a throwaway summary, so any warnings
            // added along the way are discarded. Whether Update runs still depends on the default
            // UpdateExistingAutoToc value.
            return RebuildExistingTableOfContents(
                doc,
                null,
                new Models.FormatOptions { MaxHeadingLevel = maxHeadingLevel },
                new Models.FormatSummary());
        }

        /// <summary>
        /// A convenience form that drops the read flag; it is used for the final diagnostic count.
        /// </summary>
        private static int SafeGetAutoTocCount(Word.Document doc)
        {
            bool read;
            return SafeGetAutoTocCount(doc, out read);
        }

        /// <summary>
        /// 安全读取当前文档自动目录(TablesOfContents)数量。
        /// Range 搜索有机会把域结果摊平而误读到 0；TablesOfContents 为判断唯一可靠来源。
        /// read=false 表示 COM 探测异常，不得与「读到 0」等同。
        /// </summary>
        private static int SafeGetAutoTocCount(Word.Document doc, out bool read)
        {
            read = false;
            if (doc == null)
            {
                return 0;
            }

            try
            {
                Word.TablesOfContents tables = doc.TablesOfContents;
                if (tables == null)
                {
                    return 0;
                }

                // read is set only after Count returns, so a null collection and an exception both
                // leave it false.
                int count = tables.Count;
                read = true;
                return count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 仅在文档前若干段落滑窗探测手工目录特征,避免全文循环。
        /// </summary>
        private static bool HasLikelyManualToc(Word.Document doc)
        {
            if (doc == null)
            {
                return false;
            }

            try
            {
                // The scan stops at the 51st paragraph or at the first header match. An exception
                // during the scan is logged and yields false.
                int rangeLimit = 50; // 只检查前50个段落
                int checkedCount = 0;

                foreach (Word.Paragraph para in doc.Paragraphs)
                {
                    checkedCount++;
                    if (checkedCount > rangeLimit)
                    {
                        break;
                    }

                    string text = SafeTrimText(para);
                    if (ManualTableOfContentsDetector.IsManualTocHeader(text))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat.TOC 探测手工目录失败:" + ex.Message, ex);
            }

            return false;
        }

        /// <summary>
        /// 刷新所有自动 TOC(TablesOfContents 枚举)。
        /// 设置 LowerHeadingLevel 为 maxHeadingLevel 后 Update,让 Word 根据样式表重新布局。
        /// 由上游严格决策(检测到原生 TablesOfContents.Count &gt; 0 且 UpdateExistingAutoToc=true)触发。
        ///
        /// !! 改动历史 !!
        /// 1. 曾经按 soft/hard/paged/page 逐种做 Update,造成显著耗时。
        /// 2. 曾经在更新前探测 maxExistingLevel 用来决定 LowerHeadingLevel; 探测在某些域结构下会
        ///    反而把目录降级(原本 1-3 级被压成 1-2 级),导致原文目录层级错乱 — 现在固定设
        ///    LowerHeadingLevel = 预设 MaxHeadingLevel(默认 3),绝不让原有多级目录塌缩。
        /// 3. 刷新只触发单个域的 Update,不动段落、不动序号;用户原有页码、章节号保留。
        /// </summary>
        public static bool UpdateAllAutomaticToc(Word.Document doc, int maxHeadingLevel)
        {
            if (doc == null)
            {
                return false;
            }

            bool anyUpdated = false;
            try
            {
                Word.TablesOfContents tables = doc.TablesOfContents;
                if (tables == null)
                {
                    return false;
                }

                foreach (Word.TableOfContents toc in tables)
                {
                    try
                    {
                        // Levels outside 1 to 9, including 0, skip the assignment so the TOC keeps
                        // its current lower level; Update still runs.
                        if (maxHeadingLevel >= 1 && maxHeadingLevel <= 9)
                        {
                            toc.LowerHeadingLevel = maxHeadingLevel;
                        }

                        toc.Update();
                        // A failing TOC is logged and the loop moves on. The result is true if at
                        // least one Update succeeded.
                        anyUpdated = true;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning("AutoFormat 更新单个 TOC 失败:" + ex.Message, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 遍历 TablesOfContents 失败:" + ex.Message, ex);
            }

            return anyUpdated;
        }

        /// <summary>
        /// 兼容旧调用:直接替换目录已移除。如需自动目录请由用户在「目录」菜单手动插入;
        /// 本加载项版本不再做 Legacy 六步 TOC 域操作。
        /// </summary>
        public static bool ReplaceManualTocWithAutomatic(
            Word.Document doc,
            Models.FormatTemplate template,
            Models.DocumentStructure structure,
            Models.FormatOptions options,
            int maxHeadingLevel)
        {
            // The parameters are not read; the method always returns false after logging.
            LogHelper.Info("[AutoFormat.TOC] 本版本不替换手工目录为自动TOC(已停用 Legacy 六步流程)");
            return false;
        }

        /// <summary>
        /// 由上游 PreserveManualTocPipeline 调用以探测手工目录范围。
        /// 严格:仅当 structure 中已有 TableOfContents 段落时才返回范围;
        /// 不做独立的 hasHeader+hasEntry 猜测,避免误把正文当作手工目录。
        /// </summary>
        private static bool TryLocateManualTocRange(
            Word.Document doc,
            Models.DocumentStructure structure,
            out int startIndex,
            out int endIndex)
        {
            startIndex = 0;
            endIndex = 0;
            if (doc == null)
            {
                return false;
            }

            // Only doc is checked here; structure is passed through as given, possibly null.
            return ManualTableOfContentsDetector.TryLocateManualTocRangeInDocument(doc, structure, out startIndex, out endIndex);
        }

        /// <summary>
        /// 兼容名:框线、对齐、编号占位符均只读/轻量改,不删条目。
        /// 保留方法名是为了不打断 PreserveManualTocPipeline 的调用约定。
        /// </summary>
        private static bool TryLocateManualTocDeleteRange(
            Word.Document doc,
            Models.DocumentStructure structure,
            out int startIndex,
            out int endIndex)
        {
            return TryLocateManualTocRange(doc, structure, out startIndex, out endIndex);
        }

        private static bool IsManualTocHeader(string text)
        {
            return ManualTableOfContentsDetector.IsManualTocHeader(text);
        }

        private static bool IsManualTocEntry(string text)
        {
            return ManualTableOfContentsDetector.IsManualTocEntry(text);
        }

        private static string SafeTrimText(Word.Paragraph paragraph)
        {
            return ManualTableOfContentsDetector.SafeTrimParagraphText(paragraph);
        }

        /// <summary>
        /// Builds a character range for logging. The start is the first positive RangeStart among
        /// TableOfContents paragraphs before the analyser's TOC end, and the end is the largest
        /// RangeEnd. The end is then extended to the body-title anchor or the title paragraph's
        /// start when that lies further on. Example: TOC paragraphs at [120,140) and [140,175) with
        /// the title starting at 300 give [120,300).
        /// </summary>
        private static bool TryGetStructureTocRangeForDiagnostics(
            Models.DocumentStructure structure,
            out int rangeStartInclusive,
            out int rangeEndExclusive)
        {
            rangeStartInclusive = 0;
            rangeEndExclusive = 0;
            if (structure?.Paragraphs == null)
            {
                return false;
            }

            int scanEnd = DocumentStructureAnalyzer.GetTableOfContentsEndExclusiveIndex(structure);
            if (scanEnd <= 0)
            {
                return false;
            }

            for (int i = 0; i < scanEnd && i < structure.Paragraphs.Count; i++)
            {
                Models.ParagraphAnalysis a = structure.Paragraphs[i];
                if (a == null || a.Role != Models.ParagraphRole.TableOfContents)
                {
                    continue;
                }

                // A paragraph starting at 0 never sets the start, so a TOC at the very beginning
                // of the document makes the final check return false.
                if (rangeStartInclusive <= 0 && a.RangeStart > 0)
                {
                    rangeStartInclusive = a.RangeStart;
                }

                // A RangeEnd of 0 or less falls back to RangeStart.
                int end = a.RangeEnd > 0 ? a.RangeEnd : a.RangeStart;
                if (end > rangeEndExclusive)
                {
                    rangeEndExclusive = end;
                }
            }

            // The title paragraph is consulted only when the live anchor does not already lie
            // beyond the collected end.
            if (structure.BodyTitleLiveAnchorRangeStart > rangeEndExclusive)
            {
                rangeEndExclusive = structure.BodyTitleLiveAnchorRangeStart;
            }
            else if (structure.TitleParagraphIndex >= 0 && structure.TitleParagraphIndex < structure.Paragraphs.Count)
            {
                Models.ParagraphAnalysis title = structure.Paragraphs[structure.TitleParagraphIndex];
                if (title != null && title.RangeStart > rangeEndExclusive)
                {
                    rangeEndExclusive = title.RangeStart;
                }
            }

            return rangeEndExclusive > rangeStartInclusive && rangeStartInclusive > 0;
        }
    }
}
