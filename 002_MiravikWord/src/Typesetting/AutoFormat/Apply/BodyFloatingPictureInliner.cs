/*
 * Finds ordinary floating pictures anchored in the body region and centres the paragraphs that
 * hold them once they are inline. The body region is a half-open range of paragraph list indices.
 * ResolveBodyRegionStartListIndex gives its start, and ResolveBodyRegionEndExclusiveListIndex cuts
 * it at the earliest brand page, appendix, tail page or signature block. A shape qualifies only if
 * it is classified as ordinary floating, its anchor lies in the main text story, and
 * FindListIndexForRangePosition maps the anchor start into that range. Centring uses the inline
 * shape's own range first and falls back to the anchor paragraph's list index.
 * RecenterConvertedBodyFloatingPictureParagraphs repeats only that fallback for indices stored in
 * the summary.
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
    /// 正文区普通浮动图片：转为新版式(四角+顶部+底部)为主的嵌入行并段落居中。
    /// 范围固定为「正文起点 → 目录末 → 辅文前」，不依赖目录符二次插拨或 Height 阈值；
    /// 落到已被左右锁定表格排乱导致的「顶格/有页边距却被识别为浮动」图也可转嵌入并居中。
    /// 独立于 FigureBoxNormalizer，避免误触图注重建。
    /// </summary>
    public static partial class BodyFloatingPictureInliner
    {
        /// <summary>
        /// 图注抽屉链路末的兜底重跑:对 <see cref="Models.FormatSummary.BodyFloatingPictureAnchorListIndices"/>
        /// 段再调一次居中。覆盖 BrandCover 复位等若在更早 pipeline 阶段被跳过而导致居中丢失的去向,
        /// 不触碰图片对象本身,只设置段落对齐。
        /// </summary>
        public static void RecenterConvertedBodyFloatingPictureParagraphs(Models.DocumentStructure structure, Models.FormatSummary summary)
        {
            if (structure?.Paragraphs == null || summary == null)
            {
                return;
            }

            if (summary.BodyFloatingPictureAnchorListIndices.Count == 0)
            {
                return;
            }

            // Each stored index goes through the bounds-checked helper, so an index that no longer
            // fits the paragraph list is skipped instead of throwing.
            foreach (int anchorListIndex in summary.BodyFloatingPictureAnchorListIndices)
            {
                TryCenterParagraphByListIndex(structure, anchorListIndex);
            }
        }

        private static bool TryGetBodyRegionOrdinaryFloatingPictureTarget(
            Word.Shape shape,
            Models.DocumentStructure structure,
            int bodyStartListIdx,
            int bodyEndExclusiveListIdx,
            out int anchorListIdx)
        {
            // The out value is set before any check, so every false return leaves it at -1; the
            // classifier runs before the COM anchor read.
            anchorListIdx = -1;
            if (shape == null || !OrdinaryPictureClassifier.IsOrdinaryFloatingPicture(shape))
            {
                return false;
            }

            if (!TryGetAnchorListIndex(shape, structure, out anchorListIdx))
            {
                return false;
            }

            // This is a half-open test: with start 12 and end 80, anchors at 12 through 79 pass
            // and an anchor at 80 is rejected.
            if (anchorListIdx < bodyStartListIdx || anchorListIdx >= bodyEndExclusiveListIdx)
            {
                return false;
            }

            if (AutoFormatDiagnostics.IsVerbose)
            {
                LogHelper.Info(
                    "[AutoFormat][正文区普通图片] 转嵌入并居中 | AnchorListIdx=" + anchorListIdx + " | Shape=" + SafeShapeName(shape));
            }

            return true;
        }

        /// <summary>
        /// The inline shape's own range is preferred. If the shape or its range is null, or the COM
        /// call throws, the paragraph is found again through anchorListIdx.
        /// </summary>
        private static void TryCenterInlinePictureParagraph(Word.InlineShape inlineShape, Models.DocumentStructure structure, int anchorListIdx)
        {
            try
            {
                Word.Range range = inlineShape?.Range;
                if (range != null)
                {
                    range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
                    return;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 正文区图片段居中失败(InlineShape):" + ex.Message, ex);
            }

            TryCenterParagraphByListIndex(structure, anchorListIdx);
        }

        private static void TryCenterParagraphByListIndex(Models.DocumentStructure structure, int anchorListIdx)
        {
            try
            {
                // Negative and out-of-range indices return without a warning; only COM failures
                // are logged.
                if (structure?.Paragraphs == null || anchorListIdx < 0 || anchorListIdx >= structure.Paragraphs.Count)
                {
                    return;
                }

                Word.Paragraph paragraph = structure.Paragraphs[anchorListIdx]?.Paragraph;
                if (paragraph == null)
                {
                    return;
                }

                paragraph.Range.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 正文区图片段居中失败(AnchorListIdx=" + anchorListIdx + "):" + ex.Message, ex);
            }
        }

        public static int ResolveBodyRegionStartListIndex(Models.DocumentStructure structure, Models.FormatOptions options)
        {
            // An empty or missing paragraph list gives 0.
            if (structure?.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return 0;
            }

            int start = DocumentStructureAnalyzer.ResolveHeadingNumberingScanStartIndex(structure, options);
            if (start < 0)
            {
                start = 0;
            }

            // The start is clamped to the last paragraph, so for a non-empty list it is always a
            // valid index, even when the analyser reports a start past the end.
            if (start >= structure.Paragraphs.Count)
            {
                start = structure.Paragraphs.Count - 1;
            }

            return start;
        }

        public static int ResolveBodyRegionEndExclusiveListIndex(Models.DocumentStructure structure)
        {
            if (structure?.Paragraphs == null)
            {
                return 0;
            }

            int count = structure.Paragraphs.Count;
            // Each boundary below can only lower end, so the result is the smallest non-negative
            // boundary below the paragraph count. Example: 200 paragraphs, appendix at 150,
            // signature block at 140, no brand or tail page gives 140.
            int end = count;

            if (structure.BrandPageStartIndex >= 0 && structure.BrandPageStartIndex < end)
            {
                end = structure.BrandPageStartIndex;
            }

            if (structure.AppendixStartIndex >= 0 && structure.AppendixStartIndex < end)
            {
                end = structure.AppendixStartIndex;
            }

            if (structure.TailPageStartIndex >= 0 && structure.TailPageStartIndex < end)
            {
                end = Math.Min(end, structure.TailPageStartIndex);
            }

            Models.SignatureBlockInfo sig = structure.SignatureBlock;
            if (sig != null && sig.StartListIndex >= 0 && sig.StartListIndex < end)
            {
                end = sig.StartListIndex;
            }

            return end;
        }

        private static bool TryGetAnchorListIndex(Word.Shape shape, Models.DocumentStructure structure, out int listIndex)
        {
            listIndex = -1;
            if (shape == null || structure?.Paragraphs == null)
            {
                return false;
            }

            Word.Range anchor;
            try
            {
                anchor = shape.Anchor;
                if (anchor == null)
                {
                    return false;
                }

                // Only anchors in the main text story are mapped; anchors in headers, footers and
                // other stories return false.
                if (anchor.StoryType != Word.WdStoryType.wdMainTextStory)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            int position;
            try
            {
                position = anchor.Start;
            }
            catch
            {
                return false;
            }

            // The result is -1 when the position comes before every paragraph, and the bound check
            // turns that into false.
            listIndex = FindListIndexForRangePosition(structure, position);
            return listIndex >= 0 && listIndex < structure.Paragraphs.Count;
        }

        /// <summary>
        /// Returns the first paragraph whose [RangeStart, RangeEnd) contains the position.
        /// Otherwise it returns the last paragraph in list order whose RangeStart is at or before
        /// the position, or -1. Example: with paragraphs [0,10), [10,25) and [30,40), position 27
        /// falls in a gap and gives index 1, and position 50 gives 2.
        /// </summary>
        public static int FindListIndexForRangePosition(Models.DocumentStructure structure, int position)
        {
            if (structure?.Paragraphs == null)
            {
                return -1;
            }

            int lastContaining = -1;
            for (int index = 0; index < structure.Paragraphs.Count; index++)
            {
                Models.ParagraphAnalysis analysis = structure.Paragraphs[index];
                if (analysis == null)
                {
                    continue;
                }

                if (position >= analysis.RangeStart && position < analysis.RangeEnd)
                {
                    return index;
                }

                if (analysis.RangeStart <= position)
                {
                    lastContaining = index;
                }
            }

            return lastContaining;
        }

        /// <summary>
        /// Reading Name through COM can throw; the catch returns "-" so that logging cannot fail.
        /// </summary>
        private static string SafeShapeName(Word.Shape shape)
        {
            try
            {
                return shape?.Name ?? "-";
            }
            catch
            {
                return "-";
            }
        }
    }
}
