/*
 * A next-page section break is inserted, and the paragraph that carries it is then reset to plain
 * body formatting. The reset uses the Normal style, the body-text outline level, zero indents and
 * zero spacing.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Word;
using System;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    public static partial class DocumentSectionBreakHelper
    {
        /// <summary>
        /// 在 insertLoc 处插入“下一页”分节符，并把承载分节符的新段落整理为普通正文段：
        /// 正文样式、正文大纲级别、无缩进、无段前段后，以免它带着标题样式进入目录或撑出空行。
        /// </summary>
        private static void InsertSectionBreakAndNormalizeNewCarrier(Document doc, Range insertLoc)
        {
            if (doc == null || insertLoc == null)
            {
                return;
            }

            // The start offset is saved before inserting, because InsertBreak changes the
            // document. The paragraph found at that offset afterwards is treated as the carrier.
            int position = insertLoc.Start;
            insertLoc.InsertBreak(WdBreakType.wdSectionBreakNextPage);

            // If the reset fails, the break stays in place and only a warning is logged.
            try
            {
                Paragraph carrier = doc.Range(position, position).Paragraphs[1];
                object normal = WdBuiltinStyle.wdStyleNormal;
                carrier.Style = doc.Styles[normal];
                ParagraphFormat format = carrier.Format;
                format.OutlineLevel = WdOutlineLevel.wdOutlineLevelBodyText;
                format.CharacterUnitFirstLineIndent = 0f;
                format.FirstLineIndent = 0f;
                format.CharacterUnitLeftIndent = 0f;
                format.LeftIndent = 0f;
                format.SpaceBefore = 0f;
                format.SpaceAfter = 0f;
                // PageBreakBefore is cleared so that the next-page section break alone starts the
                // new page, without an extra page.
                format.PageBreakBefore = 0;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 分节符承载段整理失败:" + ex.Message, ex);
            }
        }
    }
}
