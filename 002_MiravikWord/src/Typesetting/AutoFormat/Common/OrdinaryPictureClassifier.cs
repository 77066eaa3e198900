/*
 * Recognises ordinary Word pictures, embedded or linked, purely by shape type, with one check for
 * floating shapes and one for inline shapes. An exception while reading the type is swallowed and
 * reported as not a picture.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using System;

namespace Miravik.Word.Typesetting.AutoFormat.Common
{
    /// <summary>
    /// 普通浮动图片识别：仅 <see cref="MsoShapeType.msoPicture"/> / <see cref="MsoShapeType.msoLinkedPicture"/>。
    /// 不含 AutoShape、SmartArt、Chart、Table、OLE、Canvas、Media 等。
    /// </summary>
    public static class OrdinaryPictureClassifier
    {
        /// <summary>
        /// 是否为普通浮动图片（<see cref="Microsoft.Office.Interop.Word.Shape"/>）。
        /// </summary>
        public static bool IsOrdinaryFloatingPicture(Shape shape)
        {
            if (shape == null) return false;

            try
            {
                // Reading Type is a COM call; if it throws, the empty catch falls through to
                // false.
                MsoShapeType type = shape.Type;
                if (type == MsoShapeType.msoPicture || type == MsoShapeType.msoLinkedPicture)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// 是否为普通行内图（图片或链接图片）。
        /// </summary>
        public static bool IsOrdinaryInlinePicture(InlineShape shape)
        {
            if (shape == null) return false;

            try
            {
                WdInlineShapeType type = shape.Type;
                // Inline shapes use their own type enumeration, so the same two picture kinds are
                // matched by different names here.
                return type == WdInlineShapeType.wdInlineShapePicture
                    || type == WdInlineShapeType.wdInlineShapeLinkedPicture;
            }
            catch
            {
            }

            return false;
        }
    }
}
