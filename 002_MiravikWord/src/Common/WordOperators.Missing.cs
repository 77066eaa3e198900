/*
 * Deletes floating shapes and inline images in Word; null or empty input does nothing.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Common
{
    public partial class WordOperators
    {
        /// <summary>
        /// 删除 ShapeRange 中的全部浮动对象。
        /// </summary>
        public static void FormShapeRangeDel(ShapeRange shapeRange)
        {
            if (shapeRange == null || shapeRange.Count == 0)
            {
                return;
            }

            // All shapes in the range are removed with a single Delete call.
            shapeRange.Delete();
        }

        /// <summary>
        /// 删除集合中的全部嵌入式图片；从后往前删，删除不会打乱尚未处理的下标。
        /// </summary>
        public static void FormInlineShapesDel(InlineShapes inlineShapes)
        {
            if (inlineShapes == null)
            {
                return;
            }

            for (int i = inlineShapes.Count; i >= 1; i--)
            {
                InlineShape shape = inlineShapes[i];
                try
                {
                    shape.Delete();
                }
                finally
                {
                    // Each image's COM reference is released even when Delete throws; the
                    // exception still propagates and stops the remaining deletions.
                    if (Marshal.IsComObject(shape))
                    {
                        try { Marshal.ReleaseComObject(shape); } catch { }
                    }
                }
            }
        }
    }
}
