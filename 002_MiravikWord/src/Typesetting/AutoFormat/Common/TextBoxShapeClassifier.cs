/*
 * Decides whether a floating Word shape counts as a text box, for labelling and counting in the
 * anchor diagnostics. Genuine text boxes match directly, and groups are delegated to
 * GroupContainsTextBox. A fixed list of picture, chart, OLE, line, media and comment types is
 * rejected. Any other shape counts when it exposes a TextFrame.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using System;

namespace Miravik.Word.Typesetting.AutoFormat.Common
{
    /// <summary>
    /// 浮动文本框识别：以文本框类型为主判据，其余形状按是否具备 TextFrame 兜底。
    /// </summary>
    public static partial class TextBoxShapeClassifier
    {
        /// <summary>
        /// 文档对象模型中的浮动文本框类型（MsoShapeType.msoTextBox）。
        /// </summary>
        private const MsoShapeType MSO_TEXT_BOX = MsoShapeType.msoTextBox;

        /// <summary>
        /// 判断形状是否为浮动文本框。
        /// </summary>
        public static bool IsTextBoxShape(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                // Order matters: groups take their answer from GroupContainsTextBox and never
                // reach the fallback, and listed types are rejected before the fallback even if
                // they expose a TextFrame.
                if (shape.Type == MSO_TEXT_BOX)
                {
                    return true;
                }

                if (shape.Type == MsoShapeType.msoGroup)
                {
                    return GroupContainsTextBox(shape);
                }

                if (IsNonTextBoxFloatingObjectType(shape.Type))
                {
                    return false;
                }

                return HasTextFrameCapability(shape);
            }
            catch
            {
                // Any exception from the COM reads means not a text box.
                return false;
            }
        }

        private static bool HasTextFrameCapability(Shape shape)
        {
            try
            {
                // This fallback lets a shape of any unlisted type count as a text box whenever its
                // TextFrame is non-null.
                return shape.TextFrame != null;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsNonTextBoxFloatingObjectType(MsoShapeType type)
        {
            // Types rejected before the TextFrame fallback; both embedded and linked pictures are
            // listed, so pictures never count as text boxes.
            switch (type)
            {
                case MsoShapeType.msoChart:
                case MsoShapeType.msoComment:
                case MsoShapeType.msoEmbeddedOLEObject:
                case MsoShapeType.msoLine:
                case MsoShapeType.msoLinkedOLEObject:
                case MsoShapeType.msoLinkedPicture:
                case MsoShapeType.msoOLEControlObject:
                case MsoShapeType.msoPicture:
                case MsoShapeType.msoMedia:
                    return true;
                default:
                    return false;
            }
        }
    }
}
