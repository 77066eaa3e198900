/*
 * Writes parsed Markdown blocks into a Word range one after another, advancing the range end as
 * text is inserted. Before each block it records the start position, so the styling helpers format
 * only the text that block just added. Quote blocks recurse with a deeper depth, and the indent,
 * italic and gray formatting of quotes is applied to the inner blocks. Each helper builds a
 * temporary range from that start to the current end and releases it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Word;
using Range = Microsoft.Office.Interop.Word.Range;

namespace Miravik.Word.Component
{
    public static partial class MarkdownConverter
    {
        /// <summary>每一层引用向右缩进的磅数。</summary>
        private const float QuoteIndentPoints = 18f;

        /// <summary>
        /// 依次把解析出的块写到 range 末尾（range 随写入后移）。
        /// depth 为引用嵌套层数：引用块内的段落按层数缩进并以灰色斜体显示。
        /// </summary>
        private static void RenderBlocks(List<MarkdownBlock> blocks, Range range, ConversionContext context, int depth)
        {
            if (blocks == null) return;

            foreach (MarkdownBlock block in blocks)
            {
                // Taken before anything is written, so start..range.End later spans exactly this
                // block's output.
                int start = range.End;
                if (block is HeadingBlockModel heading)
                {
                    RenderInlineText(heading.Text, range, context, InlineFormat.Default);
                    InsertParagraphMark(range);
                    // The style is set after the paragraph mark is inserted, so the range holds
                    // the complete paragraph.
                    SetParagraphStyle(range, start, GetHeadingStyle(heading.Level));
                }
                else if (block is ParagraphBlockModel paragraph)
                {
                    RenderInlineText(paragraph.Text, range, context, InlineFormat.Default);
                    InsertParagraphMark(range);
                    SetParagraphStyle(range, start, WdBuiltinStyle.wdStyleNormal);
                }
                else if (block is QuoteBlockModel quote)
                {
                    // A quote writes nothing itself; its inner blocks are rendered at depth + 1
                    // and receive the quote formatting there.
                    RenderBlocks(quote.Blocks, range, context, depth + 1);
                }
                else if (block is ListBlockModel list)
                {
                    RenderList(list, range, context);
                }
                else if (block is TableBlockModel table)
                {
                    RenderTable(table, range, context);
                }
                else if (block is CodeBlockModel code)
                {
                    RenderCodeBlock(code, range);
                }
                else if (block is ThematicBreakBlockModel)
                {
                    // A thematic break is an empty Normal paragraph that gets a thin bottom
                    // border.
                    InsertParagraphMark(range);
                    SetParagraphStyle(range, start, WdBuiltinStyle.wdStyleNormal);
                    ApplyThematicBreak(range, start);
                }
                else
                {
                    // Unknown blocks are counted in the context, and continue skips the quote
                    // formatting since nothing was written.
                    context.UnsupportedItems++;
                    continue;
                }

                // Quotes are excluded because their inner blocks already got formatting for the
                // deeper depth. Without this, a nested quote's paragraphs would receive a second
                // indent from the outer level.
                if (depth > 0 && !(block is QuoteBlockModel))
                {
                    ApplyQuoteFormat(range, start, depth);
                }
            }
        }

        private static void SetParagraphStyle(Range range, int start, object style)
        {
            Range written = null;
            try
            {
                written = range.Document.Range(start, range.End);
                written.Style = style;
            }
            finally
            {
                Release(written);
            }
        }

        private static void ApplyQuoteFormat(Range range, int start, int depth)
        {
            Range written = null;
            try
            {
                written = range.Document.Range(start, range.End);
                // Adds to the paragraphs' current left indent rather than replacing it.
                written.ParagraphFormat.LeftIndent = written.ParagraphFormat.LeftIndent + QuoteIndentPoints * depth;
                written.Font.Italic = TrueValue;
                written.Font.Color = WdColor.wdColorGray50;
            }
            finally
            {
                Release(written);
            }
        }

        private static void ApplyThematicBreak(Range range, int start)
        {
            Range written = null;
            try
            {
                written = range.Document.Range(start, range.End);
                Border bottom = written.ParagraphFormat.Borders[WdBorderType.wdBorderBottom];
                bottom.LineStyle = WdLineStyle.wdLineStyleSingle;
                bottom.LineWidth = WdLineWidth.wdLineWidth050pt;
            }
            finally
            {
                Release(written);
            }
        }

        /// <summary>
        /// Null and non-COM objects are ignored, and errors from the release are swallowed, so
        /// callers can use it unconditionally in finally blocks.
        /// </summary>
        private static void Release(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject)) return;
            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch
            {
            }
        }
    }
}
