/*
 * Splits the last section covered by a recognised dual-column signature block into two text
 * columns, then restyles each paragraph of that block. TryApplySignatureBlockLayout is the gate:
 * it returns false unless the document, structure and options are present, the option is on, the
 * block's list range is valid and its layout kind is DualColumn. ApplyDualColumnSignature maps
 * list indexes to Word paragraphs through ResolveParagraph and picks a name or date style per
 * paragraph through ResolveSignatureStyle. COM failures are logged and reported as false, while
 * cancellation is rethrown.
 */
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;
using System;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    /// <summary>
    /// 落款块专属套用器：
    /// - 当识别链给出的块是「双栏落款」时，把落款区所在的最后一节切为两栏，并逐段套用落款样式；
    /// - 其它落款情形不在此链路处理。
    /// </summary>
    public static class SignatureBlockApplier
    {
        /// <summary>
        /// 尝试把落款块应用到文档（双栏）。
        /// </summary>
        /// <returns>true：已执行双栏版式调整；false：跳过（未启用/非双栏）或套用失败。</returns>
        public static bool TryApplySignatureBlockLayout(
            Microsoft.Office.Interop.Word.Document doc,
            DocumentStructure structure,
            FormatTemplate template,
            FormatOptions options)
        {
            if (doc == null || structure == null || options == null)
            {
                return false;
            }

            if (!options.ApplySignatureBlockLayout)
            {
                return false;
            }

            SignatureBlockInfo block = structure.SignatureBlock;

            // StartListIndex and EndListIndex are inclusive 0-based indexes into
            // structure.Paragraphs; a negative start or an end before the start (for example 5..4)
            // means there is no usable block.
            if (block == null || block.StartListIndex < 0 || block.EndListIndex < block.StartListIndex)
            {
                return false;
            }

            if (block.LayoutKind != SignatureBlockLayoutKind.DualColumn)
            {
                return false;
            }

            // template is not checked here; with a null template every paragraph's style resolves
            // to null, so only the column split runs and the result is still true.
            return ApplyDualColumnSignature(doc, structure, template, block);
        }

        /// <summary>
        /// 双栏落款应用：把落款区最后一节切为两栏，并逐段套用落款样式（字体/字号/右对齐）。
        /// </summary>
        private static bool ApplyDualColumnSignature(
            Microsoft.Office.Interop.Word.Document doc,
            DocumentStructure structure,
            FormatTemplate template,
            SignatureBlockInfo block)
        {
            try
            {
                Microsoft.Office.Interop.Word.Paragraph firstParagraph = ResolveParagraph(doc, structure, block.StartListIndex);
                Microsoft.Office.Interop.Word.Paragraph lastParagraph = ResolveParagraph(doc, structure, block.EndListIndex);

                if (firstParagraph == null || lastParagraph == null)
                {
                    LogHelper.Warning("AutoFormat 双栏落款跳过：无法解析落款区段落");
                    return false;
                }

                // These are Word character positions running from the start of the first paragraph
                // to the end of the last, so a one-paragraph block still gives a non-empty range.
                int startCp = firstParagraph.Range.Start;
                int endCp = lastParagraph.Range.End;

                if (endCp <= startCp)
                {
                    return false;
                }

                object startArg = startCp;
                object endArg = endCp;

                Microsoft.Office.Interop.Word.Range wholeBlock = doc.Range(ref startArg, ref endArg);
                // Sections is 1-based, so indexing by Count picks the last section the block
                // touches. Column count is a section setting, so every paragraph in that section,
                // not only the signature lines, ends up in two columns.
                Microsoft.Office.Interop.Word.Section lastSection = wholeBlock.Sections[wholeBlock.Sections.Count];
                var textCols = lastSection.PageSetup.TextColumns;

                // 在落款区最后一个节上切双栏。
                textCols.SetCount(2);

                // 逐段应用字体/字号/对齐：姓名段与日期段各按其角色写入，复用 SignatureName/SignatureDate 样式。
                for (int i = block.StartListIndex; i <= block.EndListIndex; i++)
                {
                    ParagraphAnalysis pa = structure.Paragraphs[i];
                    if (pa == null || pa.IsEmpty)
                    {
                        continue;
                    }

                    Microsoft.Office.Interop.Word.Paragraph wp = ResolveParagraph(doc, structure, i);
                    if (wp == null)
                    {
                        continue;
                    }

                    FormatStyle signatureStyle = ResolveSignatureStyle(template, pa.Role);
                    if (signatureStyle == null)
                    {
                        continue;
                    }

                    // If the font step throws, the outer catch reports false, but the two-column
                    // split already made stays in the document.
                    StyleApplier.ApplySignatureFontOnly(wp, signatureStyle);

                    // A failed alignment write is ignored, so the remaining paragraphs are still
                    // processed.
                    try
                    {
                        wp.Format.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphRight;
                    }
                    catch
                    {
                    }
                }

                LogHelper.Info(
                    "[AutoFormat][落款区套用] 双栏 TextColumns=2 | Section="
                    + lastSection.Index + " | ListIdx="
                    + block.StartListIndex + ".." + block.EndListIndex
                );

                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on to the caller instead of being logged and turned into
                // false like other errors.
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 双栏落款套用失败：" + ex.Message, ex);
                return false;
            }
        }

        /// <summary>按落款角色取样式（SignatureName 或 SignatureDate），无则退回 SignatureName。</summary>
        private static FormatStyle ResolveSignatureStyle(
            FormatTemplate template,
            ParagraphRole role)
        {
            if (template == null || template.Styles == null)
            {
                return null;
            }

            // Every role other than SignatureDate uses the SignatureName key. For example, a date
            // paragraph in a template without a date style falls back to the SignatureName style
            // below; if that is absent too, the result is null and the caller skips the paragraph.
            string key = StyleApplier.MapRoleToStyleKey(role == ParagraphRole.SignatureDate
                ? ParagraphRole.SignatureDate
                : ParagraphRole.SignatureName);

            if (key != null && template.Styles.TryGetValue(key, out FormatStyle style))
            {
                return style;
            }

            template.Styles.TryGetValue("SignatureName", out style);
            return style;
        }

        private static Microsoft.Office.Interop.Word.Paragraph ResolveParagraph(
            Microsoft.Office.Interop.Word.Document doc,
            DocumentStructure structure,
            int listIndex)
        {
            if (structure?.Paragraphs == null
                || listIndex < 0
                || listIndex >= structure.Paragraphs.Count)
            {
                return null;
            }

            ParagraphAnalysis pa = structure.Paragraphs[listIndex];
            if (pa == null)
            {
                return null;
            }

            // A Word paragraph cached on the analysis is preferred. Otherwise pa.Index is used as
            // a 1-based position in doc.Paragraphs, and any COM error from that lookup gives null.
            if (pa.Paragraph != null)
            {
                return pa.Paragraph;
            }

            if (doc != null && pa.Index >= 1)
            {
                try
                {
                    return doc.Paragraphs[pa.Index];
                }
                catch
                {
                }
            }

            return null;
        }

    }
}
