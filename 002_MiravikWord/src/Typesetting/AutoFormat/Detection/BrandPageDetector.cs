/*
 * Finds a promotional page at the end of a Word document and marks its paragraphs with
 * ParagraphRole.BrandPage so later formatting skips them. Detect builds keywords from cover
 * metadata, collects the last page's paragraphs from Word page numbers, and scores them for
 * images, centring, large font and keyword fragments. It then picks a start paragraph with
 * ResolveBrandPageStartListIndex and passes it to MarkBrandPageRange. That method writes
 * structure.BrandPageStartIndex, which IsInBrandPageRange and ShouldSkipStyleApply read, so those
 * checks only see a brand page after Detect has marked one. Interop reads go through Safe/Try
 * helpers that turn exceptions into 0, left alignment or false.
 */
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;

namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    /// <summary>
    /// 识别文档末页(通常是最后一页)的宣传页。
    /// 条件 1(首选):末页段落文字是封面 CoverMeta 中【项目名称】或【编制单位】出现过的关键字连续片段,
    ///                 且末页带图片,并有不少于 2 个居中段或大字号段 → 判定为宣传页。
    ///                 典型 OCR 排版:Logo 在"XX 单位宣传介绍"上方。
    /// 条件 2(回退):末页字数较少(&lt; MaxWordsForBrandPageWithoutKeyword)且末页中有带图片段落、但没有任何关键字匹配 → 判定为宣传页(纯图页)。
    /// 任一条件命中且成功推导宣传页起始段落 → 自起始段至文末整段标记 BrandPage,跳过段落/表格/图片排版。
    /// </summary>
    public static class BrandPageDetector
    {
        /// <summary>末页字数阈值,低于此值即视为可能的纯图宣传页(条件 2)。中文字符按 1 计。</summary>
        public const int MaxWordsForBrandPageWithoutKeyword = 200;

        /// <summary>"大字号"判定阈值(points)。Word 字体大小大于等于该值视为大字号。</summary>
        public const float LargeFontSizeThresholdPt = 12.0f;

        /// <summary>宣传标语段落的最大文字长度。</summary>
        public const int MaxBrandSloganTextLength = 80;

        /// <summary>越过末页首段向前吸收宣传页前导段时的最大扫描段数。</summary>
        public const int MaxBrandTailLeadingScanParagraphs = 30;

        /// <summary>
        /// 识别末页宣传页,命中时标记其段落范围。
        /// </summary>
        public static void Detect(Document doc, DocumentStructure structure, FormatOptions options)
        {
            if (doc == null || structure == null || structure.Paragraphs == null || structure.Paragraphs.Count == 0) return;
            if (options == null) options = new FormatOptions();
            if (!options.DetectAppendixAndTailPage) return;

            try
            {
                var companyKeywords = ExtractCompanyKeywords(structure);
                // Rule 2 depends on this too: a document with no cover project name, drafting unit
                // or suffixed bottom-block text is never checked for an image-only tail page.
                if (companyKeywords.Count == 0)
                {
                    LogHelper.Info("[AutoFormat][宣传页] 未找到封面元数据关键词,跳过宣传页推理");
                    return;
                }

                var lastPageListIndexes = GetLastPageParagraphListIndexes(doc, structure);
                if (lastPageListIndexes.Count == 0)
                {
                    LogHelper.Info("[AutoFormat][宣传页] 未找到最后一页段落,跳过宣传页推理");
                    return;
                }

                int brandPageAnchorListIndex = -1;
                bool hasImage = false;
                int centerAlignedCount = 0;
                int largeFontCount = 0;
                int keywordMatchCount = 0;
                int totalWords = 0;

                // Single pass over the last page. Images are detected on every paragraph.
                // Character count, centring, large font and keyword matches are counted only for
                // non-blank paragraphs.
                foreach (var listIndex in lastPageListIndexes)
                {
                    var p = structure.Paragraphs[listIndex];
                    if (p == null || p.Paragraph == null) continue;

                    Range range = null;
                    try { range = p.Paragraph.Range; } catch { }

                    if (ParagraphHasInlineImage(range)) hasImage = true;

                    var text = p.Text;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        // Characters are summed, not words, so each CJK character and each Latin
                        // letter counts 1.
                        totalWords += text.Length;

                        if (SafeGetParagraphAlignment(p.Paragraph) == WdParagraphAlignment.wdAlignParagraphCenter)
                            centerAlignedCount++;

                        if (SafeGetParagraphFontSize(range) >= LargeFontSizeThresholdPt)
                            largeFontCount++;

                        foreach (var kw in companyKeywords)
                        {
                            if (string.IsNullOrEmpty(kw)) continue;
                            // The paragraph text, untrimmed, must be a substring of a keyword, so
                            // a line like "XX 电力" matches the cover name "XX 电力客户服务中心" but not the
                            // other way round. Each paragraph counts once at most, and the first
                            // match in page order becomes the anchor.
                            if (kw.Contains(text))
                            {
                                keywordMatchCount++;
                                if (brandPageAnchorListIndex < 0)
                                    brandPageAnchorListIndex = listIndex;
                                break;
                            }
                        }
                    }
                }

                int keywordBrandPageAnchor = brandPageAnchorListIndex;
                bool keywordHit = false;
                int brandPageStart = -1;
                string matchedRule = string.Empty;

                // Rule 2 is tried only when nothing matched. If keywords matched but rule 1 fails,
                // nothing is marked and rule 2 is not tried. Rule 1 fails when there is no image,
                // or when fewer than two paragraphs are centred and fewer than two have large
                // font.
                if (keywordMatchCount > 0)
                {
                    keywordHit = hasImage && (centerAlignedCount >= 2 || largeFontCount >= 2);
                    if (keywordHit && keywordBrandPageAnchor >= 0)
                    {
                        brandPageStart = ResolveBrandPageStartListIndex(structure, lastPageListIndexes, keywordBrandPageAnchor);
                        matchedRule = "条件1(封面关键词+图片+居中/大字号)";
                    }
                }
                else if (totalWords < MaxWordsForBrandPageWithoutKeyword && hasImage)
                {
                    keywordHit = true;
                    // With no keyword anchor, the start is resolved from the last page's first
                    // paragraph, so the whole last page plus any absorbed leading paragraphs is
                    // marked.
                    brandPageStart = ResolveBrandPageStartListIndex(
                        structure, lastPageListIndexes, lastPageListIndexes[0]);
                    matchedRule = "条件2(末页少字+图片,无关键词匹配)";
                }

                if (!keywordHit || brandPageStart < 0)
                {
                    LogHelper.Info($"[AutoFormat][宣传页] 未命中 | 关键词匹配={keywordMatchCount} | 居中段={centerAlignedCount} | 大字号段={largeFontCount} | 有图片={hasImage} | 末页非空字数={totalWords}");
                    AutoFormatDiagnostics.CoverDetail($"宣传页判定 | 命中=false | 关键词匹配={keywordMatchCount} | 居中段={centerAlignedCount} | 大字号段={largeFontCount} | 有图片={hasImage} | 末页非空字数={totalWords}");
                    return;
                }

                // Under rule 2 there is no keyword anchor, so the anchor passed on for logging
                // falls back to the last page's first paragraph.
                int anchor = brandPageAnchorListIndex >= 0
                    ? brandPageAnchorListIndex
                    : (lastPageListIndexes.Count > 0 ? lastPageListIndexes[0] : brandPageStart);

                AutoFormatDiagnostics.CoverDetail($"宣传页判定 | 命中=true | 规则={matchedRule} | 起始ListIdx={brandPageStart} | 锚点ListIdx={anchor} | 关键词匹配={keywordMatchCount} | 居中段={centerAlignedCount} | 大字号段={largeFontCount} | 有图片={hasImage} | 末页非空字数={totalWords}");

                MarkBrandPageRange(
                    structure, brandPageStart, anchor, matchedRule,
                    keywordMatchCount, centerAlignedCount, largeFontCount, hasImage, totalWords,
                    lastPageListIndexes);
            }
            catch (Exception ex)
            {
                // Any failure while reading the document aborts detection and is only logged.
                LogHelper.Warning("[AutoFormat][宣传页] 推理出错: " + ex.Message, ex);
            }
        }

        public static void MarkBrandPageRange(
            DocumentStructure structure,
            int startListIndex,
            int anchorListIndex,
            string matchedRule,
            int keywordMatchCount,
            int centerAlignedCount,
            int largeFontCount,
            bool hasImage,
            int totalWords,
            List<int> lastPageListIndexes)
        {
            if (structure == null || startListIndex < 0) return;

            // If any paragraph from the start to the end of the document must keep its original
            // outline, nothing is marked and BrandPageStartIndex is left unchanged.
            for (int i = startListIndex; i < structure.Paragraphs.Count; i++)
            {
                if (structure.Paragraphs[i]?.PreserveOriginalOutline == true)
                    return;
            }

            // Set before marking, so container and table-of-contents paragraphs that keep their
            // role are still covered by IsInBrandPageRange.
            structure.BrandPageStartIndex = startListIndex;

            int marked = 0;
            for (int i = startListIndex; i < structure.Paragraphs.Count; i++)
            {
                var para = structure.Paragraphs[i];
                if (para == null) continue;
                if (para.IsInsideContainer) continue;
                if (para.Role == ParagraphRole.TableOfContents) continue;
                para.Role = ParagraphRole.BrandPage;
                marked++;
            }

            LogHelper.Info($"[AutoFormat][宣传页] 已标记 | 规则={matchedRule} | 起始ListIdx={startListIndex} | 锚点ListIdx={anchorListIndex} | 标记段数={marked} | 末页段数={lastPageListIndexes?.Count ?? 0} | 关键词={keywordMatchCount} | 居中={centerAlignedCount} | 大字号={largeFontCount} | 有图片={hasImage} | 末页字数={totalWords}");
        }

        /// <summary>
        /// 从 Structure 中提取可作为宣传页关键词的文本:
        /// 项目名称 / 编制单位完整文本 + 编制单位名片段 + 项目名称片段 + 编制单位短文段落
        /// (含组织后缀,如 XX 电力 + 客户服务中心)。
        /// </summary>
        public static HashSet<string> ExtractCompanyKeywords(DocumentStructure structure)
        {
            // Ordinal comparison, so keywords are compared as exact character sequences.
            var keywords = new HashSet<string>(StringComparer.Ordinal);
            if (structure == null) return keywords;

            AddKeywordText(structure, structure.CoverProjectNameIndex, keywords);
            if (structure.CoverDraftingUnitIndexes != null)
                foreach (var idx in structure.CoverDraftingUnitIndexes)
                    AddKeywordText(structure, idx, keywords);

            // 宣传页上常见「XX 电力」与「客户服务中心」两行,虽属尾部块但应可作后续关键词
            if (structure.CoverBottomBlockIndexes != null)
            {
                foreach (var idx in structure.CoverBottomBlockIndexes)
                {
                    var p = GetParagraphAt(structure, idx);
                    if (p == null || string.IsNullOrWhiteSpace(p.Text)) continue;
                    var t = p.Text.Trim();
                    // Bottom-block paragraphs join the keywords only when they carry an
                    // organisation suffix.
                    if (SignatureDetector.ContainsOrganizationSuffix(t))
                        keywords.Add(t);
                }
            }

            // 再从每段复合名片段反推子键(编制单位 = X + 组织后缀;项目名称 = X + 工作)
            var snapshot = new List<string>();
            // Derived short names go into a separate list and are added after the loop, because
            // adding to a HashSet while enumerating it throws InvalidOperationException. Short
            // names already in the set are not queued again.
            foreach (var k in keywords)
            {
                var orgShort = CoverDetector.ExtractOrganizationDisplayName(k);
                if (!string.IsNullOrWhiteSpace(orgShort) && !keywords.Contains(orgShort))
                    snapshot.Add(orgShort);

                var projShort = CoverDetector.ExtractProjectDisplayName(k);
                if (!string.IsNullOrWhiteSpace(projShort) && !keywords.Contains(projShort))
                    snapshot.Add(projShort);
            }
            foreach (var s in snapshot)
                keywords.Add(s);

            return keywords;
        }

        /// <summary>
        /// 取最后一页段落 listIndex。
        /// 优先用段落的页码回溯,定位页码等于总页数的连续末尾段落。
        /// 兜底:若总页数不足 2 或未定位到末页段落,退回"末尾同页数"启发式。
        /// </summary>
        public static List<int> GetLastPageParagraphListIndexes(Document doc, DocumentStructure structure)
        {
            var indexes = new List<int>();
            if (structure == null || structure.Paragraphs == null || structure.Paragraphs.Count == 0) return indexes;

            // A missing document or a failed page count gives 0. Like a one-page document, that
            // sends the lookup to the trailing-page fallback.
            int totalPages = TryGetDocumentTotalPages(doc);
            int resolvedFrom = -1;
            if (totalPages >= 2)
            {
                resolvedFrom = ResolveLastPageFirstListIndexBackward(structure, totalPages);
            }

            if (resolvedFrom < 0)
            {
                return GetLastPageParagraphListIndexesByTrailingPage(structure);
            }

            // Every non-null entry from the resolved start to the end is included, even one whose
            // Word paragraph is null.
            for (int i = resolvedFrom; i < structure.Paragraphs.Count; i++)
            {
                if (structure.Paragraphs[i] == null) continue;
                indexes.Add(i);
            }
            return indexes;
        }

        /// <summary>按段落页码从尾部回溯登记末页(旧逻辑,保留用于兜底)。</summary>
        public static List<int> GetLastPageParagraphListIndexesByTrailingPage(DocumentStructure structure)
        {
            var indexes = new List<int>();
            if (structure == null || structure.Paragraphs == null || structure.Paragraphs.Count == 0) return indexes;

            int count = structure.Paragraphs.Count;
            int lastPageNo = -1;

            // Walks backward and skips paragraphs whose page number can't be read (0). The first
            // readable page becomes the target, and the first paragraph on a different page stops
            // the scan. Reverse restores document order.
            for (int i = count - 1; i >= 0; i--)
            {
                var p = structure.Paragraphs[i];
                if (p == null || p.Paragraph == null) continue;
                int pageNo = SafeGetPageNumber(p.Paragraph);
                if (pageNo <= 0) continue;

                if (lastPageNo < 0) lastPageNo = pageNo;

                if (pageNo != lastPageNo) break;

                indexes.Add(i);
            }

            indexes.Reverse();
            return indexes;
        }

        /// <summary>
        /// 以锚点为末页末段,向文首延长至连续末页首段(①);
        /// 再自末页首段之前向文首吸收至多 MaxBrandTailLeadingScanParagraphs 个空白/图片/标语段(②)。
        /// </summary>
        public static int ResolveBrandPageStartListIndex(
            DocumentStructure structure,
            List<int> lastPageListIndexes,
            int anchorListIndex)
        {
            if (structure == null || lastPageListIndexes == null || lastPageListIndexes.Count == 0)
                return anchorListIndex;
            if (anchorListIndex < 0)
                return lastPageListIndexes[0];

            // Step 1 moves back from the anchor over blank or image paragraphs, never past the
            // last page's first paragraph. For example, with a last page of 40–50, anchor 45, 44
            // and 43 blank and 42 text, brandStart becomes 43.
            int lastPageFirst = lastPageListIndexes[0];
            int brandStart = anchorListIndex;

            for (int i = brandStart - 1; i >= lastPageFirst; i--)
            {
                if (!IsBrandPageLeadingParagraph(GetParagraphAt(structure, i)))
                    break;
                brandStart = i;
            }

            // Step 2 always starts just before the last page, at 39 in that example, whatever step
            // 1 reached. It moves brandStart back over up to 30 blank, image or slogan paragraphs
            // and stops at the first other one.
            int scanned = 0;
            for (int i = lastPageFirst - 1; i >= 0 && scanned < MaxBrandTailLeadingScanParagraphs; i--, scanned++)
            {
                if (!IsBrandPageTailLeadingParagraph(GetParagraphAt(structure, i)))
                    break;
                brandStart = i;
            }

            return brandStart;
        }

        /// <summary>是否为锚点向前扫描时可合并的空白/图片段(Enter、纯图片等)。</summary>
        public static bool IsBrandPageLeadingParagraph(ParagraphAnalysis p)
        {
            if (p == null || p.IsInsideContainer) return false;
            // Signature name and date paragraphs stop both backward scans, so a signature block is
            // never absorbed into the brand page.
            if (p.Role == ParagraphRole.SignatureName || p.Role == ParagraphRole.SignatureDate) return false;

            if (p.IsEmpty) return true;

            if (p.Paragraph != null && ParagraphHasInlineImage(p.Paragraph))
                return true;

            return false;
        }

        /// <summary>末页之前可并入宣传页的段落:空白/图片段或宣传标语段。</summary>
        public static bool IsBrandPageTailLeadingParagraph(ParagraphAnalysis p)
        {
            if (IsBrandPageLeadingParagraph(p)) return true;
            return IsBrandPageSloganParagraph(p);
        }

        /// <summary>是否为宣传标语段:短文本、居中且大字号。</summary>
        public static bool IsBrandPageSloganParagraph(ParagraphAnalysis p)
        {
            if (p == null || p.IsInsideContainer) return false;
            if (p.Role == ParagraphRole.SignatureName || p.Role == ParagraphRole.SignatureDate) return false;
            if (string.IsNullOrWhiteSpace(p.Text)) return false;
            // A slogan needs all three: at most 80 trimmed characters, centred alignment, and a
            // font size of at least 12 pt.
            if (p.Text.Trim().Length > MaxBrandSloganTextLength) return false;
            if (p.Paragraph == null) return false;
            if (SafeGetParagraphAlignment(p.Paragraph) != WdParagraphAlignment.wdAlignParagraphCenter) return false;
            if (SafeGetParagraphFontSize(p.Paragraph) < LargeFontSizeThresholdPt) return false;
            return true;
        }

        /// <summary>是否位于宣传页范围内。</summary>
        public static bool IsInBrandPageRange(DocumentStructure structure, int listIndex)
        {
            if (structure == null || structure.BrandPageStartIndex < 0) return false;
            // A negative start index means no brand page has been marked.
            return listIndex >= structure.BrandPageStartIndex;
        }

        /// <summary>是否为宣传页段落。</summary>
        public static bool IsBrandPageRole(ParagraphRole role)
        {
            return role == ParagraphRole.BrandPage;
        }

        /// <summary>判定是否应跳过排版(宣传页区域)。</summary>
        public static bool ShouldSkipStyleApply(DocumentStructure structure, int listIndex, ParagraphRole role)
        {
            // Either the role or the position is enough; the position test also covers container
            // and table-of-contents paragraphs that MarkBrandPageRange left with their own role.
            if (IsBrandPageRole(role)) return true;
            return IsInBrandPageRange(structure, listIndex);
        }

        /// <summary>
        /// 反向回溯:在 0 ≤ idx &lt; count 上找「合理末页首段」。
        /// 规则:
        ///   - 页码 == totalPages 的段全部纳入候选;
        ///   - 一旦遇到页码 &lt; totalPages 的段,中止;
        ///   - 取最小索引作结果(同页连续段集合的最前段)。
        /// </summary>
        private static int ResolveLastPageFirstListIndexBackward(DocumentStructure structure, int totalPages)
        {
            // Unreadable page numbers (0) and numbers above totalPages are passed over. Each
            // paragraph on the final page moves the result back, and the first paragraph on an
            // earlier page ends the scan. With 5 pages and trailing pages 4, 5, 0, 5, 5, the
            // result is the index of the first 5.
            if (structure == null || structure.Paragraphs == null || totalPages < 2) return -1;

            int resolvedIndex = -1;
            for (int i = structure.Paragraphs.Count - 1; i >= 0; i--)
            {
                var p = structure.Paragraphs[i];
                if (p == null || p.Paragraph == null) continue;
                int pageNo = SafeGetPageNumber(p.Paragraph);
                if (pageNo == totalPages)
                {
                    resolvedIndex = i;
                    continue;
                }
                if (pageNo > 0 && pageNo < totalPages)
                {
                    break;
                }
            }
            return resolvedIndex;
        }

        private static int TryGetDocumentTotalPages(Document doc)
        {
            try
            {
                if (doc == null) return 0;
                object missing = Type.Missing;
                return doc.ComputeStatistics(WdStatistic.wdStatisticPages, ref missing);
            }
            catch
            {
                return 0;
            }
        }

        private static void AddKeywordText(DocumentStructure structure, int listIndex, HashSet<string> keywords)
        {
            var p = GetParagraphAt(structure, listIndex);
            if (p == null || string.IsNullOrWhiteSpace(p.Text)) return;
            keywords.Add(p.Text.Trim());
        }

        private static ParagraphAnalysis GetParagraphAt(DocumentStructure structure, int listIndex)
        {
            if (structure == null || listIndex < 0 || listIndex >= structure.Paragraphs.Count) return null;
            return structure.Paragraphs[listIndex];
        }

        private static int SafeGetPageNumber(Paragraph paragraph)
        {
            try
            {
                if (paragraph == null) return 0;
                var range = paragraph.Range;
                if (range == null) return 0;
                // wdActiveEndPageNumber gives the page of the range's end, so a paragraph that
                // spans two pages counts as being on the later one.
                var v = range.get_Information(WdInformation.wdActiveEndPageNumber);
                return (int)v;
            }
            catch
            {
                return 0;
            }
        }

        private static bool ParagraphHasInlineImage(Paragraph paragraph)
        {
            if (paragraph == null) return false;
            try
            {
                return ParagraphHasInlineImage(paragraph.Range);
            }
            catch
            {
                return false;
            }
        }

        private static bool ParagraphHasInlineImage(Range range)
        {
            try
            {
                // Only inline shapes are counted; floating shapes anchored in the paragraph do not
                // make this true.
                return range != null && range.InlineShapes != null && range.InlineShapes.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        private static WdParagraphAlignment SafeGetParagraphAlignment(Paragraph paragraph)
        {
            try
            {
                if (paragraph == null) return WdParagraphAlignment.wdAlignParagraphLeft;
                // Read failures report left alignment, so a paragraph whose alignment can't be
                // read never counts as centred.
                return paragraph.Alignment;
            }
            catch
            {
                return WdParagraphAlignment.wdAlignParagraphLeft;
            }
        }

        private static float SafeGetParagraphFontSize(Paragraph paragraph)
        {
            if (paragraph == null) return 0;
            try
            {
                return SafeGetParagraphFontSize(paragraph.Range);
            }
            catch
            {
                return 0;
            }
        }

        private static float SafeGetParagraphFontSize(Range range)
        {
            try
            {
                if (range == null || range.Font == null) return 0;
                // Font.Size is read into an object so that a null or non-numeric result can be
                // handled before conversion.
                object sizeVar = range.Font.Size;
                if (sizeVar == null) return 0;
                float size = Convert.ToSingle(sizeVar);
                // Sizes outside 0 < size <= 1638 read as 0, so such a range never counts as large
                // font.
                if (size <= 0 || size > 1638) return 0;
                return size;
            }
            catch
            {
                return 0;
            }
        }
    }
}
