/*
 * Floating pictures anchored in the body region are turned into inline pictures, and their
 * paragraphs are centred. The region's bounds come from the structure's paragraph list. Each shape
 * is tested by TryGetBodyRegionOrdinaryFloatingPictureTarget, which also yields the index of its
 * anchor paragraph. The summary collects the conversion count and the distinct anchor indices for
 * later centring steps.
 */
using System;
using System.Collections.Generic;
using Miravik.Common;
using Models = Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    public static partial class BodyFloatingPictureInliner
    {
        /// <summary>
        /// 把正文区（正文起点到辅文前）锚定的普通浮动图片转为嵌入图片并让所在段落居中；
        /// 记录转换数与锚点段下标，供后面的居中校正步骤复用。选项关闭时不做任何事。
        /// </summary>
        public static void ConvertBodyFloatingPicturesToInline(
            Word.Document doc,
            Models.DocumentStructure structure,
            Models.FormatOptions options,
            Models.FormatSummary summary)
        {
            if (doc == null || structure?.Paragraphs == null)
            {
                return;
            }

            // A null options object counts as enabled. Only an explicit false skips the
            // conversion.
            if (options != null && !options.ConvertBodyFloatingPicturesToInline)
            {
                return;
            }

            int bodyStart = ResolveBodyRegionStartListIndex(structure, options);
            int bodyEndExclusive = ResolveBodyRegionEndExclusiveListIndex(structure);
            // An empty or inverted region does nothing. For example, bodyStart 5 with end 5 leaves
            // no paragraphs to scan.
            if (bodyStart < 0 || bodyEndExclusive <= bodyStart)
            {
                return;
            }

            // The shapes are listed first, since converting one removes it from Document.Shapes.
            var shapes = new List<Word.Shape>();
            foreach (Word.Shape shape in doc.Shapes)
            {
                shapes.Add(shape);
            }

            foreach (Word.Shape shape in shapes)
            {
                FormatPipelineSupport.PumpMessagesIfDue();
                if (!TryGetBodyRegionOrdinaryFloatingPictureTarget(shape, structure, bodyStart, bodyEndExclusive, out int anchorListIdx))
                {
                    continue;
                }

                try
                {
                    Word.InlineShape inline = shape.ConvertToInlineShape();
                    TryCenterInlinePictureParagraph(inline, structure, anchorListIdx);
                    if (summary != null)
                    {
                        summary.BodyFloatingPicturesInlinedCount++;
                        // Two pictures anchored in paragraph 12 raise the count to 2, but index 12
                        // is stored once.
                        if (!summary.BodyFloatingPictureAnchorListIndices.Contains(anchorListIdx))
                        {
                            summary.BodyFloatingPictureAnchorListIndices.Add(anchorListIdx);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged with the shape's name and the loop moves on to the next
                    // shape.
                    LogHelper.Warning("AutoFormat 正文区浮动图片转嵌入失败(" + SafeShapeName(shape) + "):" + ex.Message, ex);
                }
            }
        }
    }
}
