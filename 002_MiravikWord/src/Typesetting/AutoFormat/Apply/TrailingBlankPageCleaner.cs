/*
 * Removes blank pages at the end of a document through
 * `DocumentSectionBreakHelper.RemoveTrailingBlankPages` and turns the returned count into a
 * user-facing message.
 */
namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    public static class TrailingBlankPageCleaner
    {
        public static int Clean(Word.Document doc)
        {
            if (doc == null)
            {
                return 0;
            }

            return DocumentSectionBreakHelper.RemoveTrailingBlankPages(doc);
        }

        public static string CleanAndBuildMessage(Word.Document doc)
        {
            if (doc == null)
            {
                return "未检测到活动 Word 文档。";
            }

            int removed = Clean(doc);
            // Zero or a negative count is reported as nothing to clean.
            if (removed <= 0)
            {
                return "未发现需要清理的文档末尾空白页。";
            }

            return "已清理文档末尾空白页，清理操作 " + removed + " 处。";
        }
    }
}
