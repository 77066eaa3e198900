/*
 * Reports whether a grouped shape holds a text box by testing each member of its 1-based
 * GroupItems with IsTextBoxShape and stopping at the first hit; the count is read once, and any
 * COM failure yields false.
 */
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Typesetting.AutoFormat.Common
{
    public static partial class TextBoxShapeClassifier
    {
        /// <summary>
        /// 组合图形中是否有文本框（逐个检查组内图形，嵌套组合递归检查）。读取失败时返回 false。
        /// </summary>
        private static bool GroupContainsTextBox(Shape group)
        {
            try
            {
                GroupShapes items = group.GroupItems;
                int count = items.Count;
                for (int i = 1; i <= count; i++)
                {
                    if (IsTextBoxShape(items[i]))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
