/*
 * Builds snapshots of the document's floating shapes, either all of them or only those anchored
 * inside one paragraph, and can split the anchored ones into text boxes and other shapes. Both
 * collectors walk doc.Shapes in order and number shapes from 1, counting shapes that are filtered
 * out or fail to capture, so a snapshot's index matches its position in the Shapes collection. A
 * shape whose capture returns null is skipped, and an exception during the walk ends it quietly,
 * leaving the snapshots gathered so far.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;

namespace Miravik.Word.Typesetting.AutoFormat.Common
{
    public static partial class FloatingShapeAnchorDiagnostics
    {
        /// <summary>
        /// 文档全部浮动图形的快照（按 Shapes 顺序，序号从 1 起）；读取失败时返回已取得的部分。
        /// </summary>
        private static List<FloatingShapeSnapshot> CaptureFloatingShapes(Document doc)
        {
            var result = new List<FloatingShapeSnapshot>();
            if (doc == null) return result;

            try
            {
                int index = 0;
                foreach (Shape shape in doc.Shapes)
                {
                    index++;
                    FloatingShapeSnapshot snapshot = TryCaptureShape(shape, index);
                    if (snapshot != null) result.Add(snapshot);
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// 锚点落在段落内、且通过 filter（null 表示不限）的浮动图形快照。doc 为 null 时取段落所在文档。
        /// </summary>
        private static List<FloatingShapeSnapshot> GetAnchoredShapes(Document doc, Paragraph paragraph, Func<Shape, bool> filter)
        {
            var result = new List<FloatingShapeSnapshot>();
            if (paragraph == null) return result;

            doc = doc ?? TryGetDocument(paragraph);
            if (doc == null) return result;

            int paraStart = SafeRangeStart(paragraph.Range);
            int paraEnd = SafeRangeEnd(paragraph.Range);
            // A negative start is taken as an unreadable paragraph range and yields an empty list;
            // the end is not checked here and is passed on as read.
            if (paraStart < 0) return result;

            try
            {
                int index = 0;
                foreach (Shape shape in doc.Shapes)
                {
                    // Incremented before the filter and anchor tests, so skipped shapes still use
                    // up a number and indices stay aligned with those from CaptureFloatingShapes.
                    index++;
                    if (filter != null && !filter(shape)) continue;
                    if (!IsShapeAnchoredToParagraph(shape, paraStart, paraEnd)) continue;
                    FloatingShapeSnapshot snapshot = TryCaptureShape(shape, index);
                    if (snapshot != null) result.Add(snapshot);
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// 一次遍历把锚定在段落上的浮动图形分为文本框与其他浮动图形。
        /// </summary>
        private static void GetAnchoredShapesSplitByTextBox(Document doc, Paragraph paragraph,
            out List<FloatingShapeSnapshot> textBoxes, out List<FloatingShapeSnapshot> floatings)
        {
            textBoxes = new List<FloatingShapeSnapshot>();
            floatings = new List<FloatingShapeSnapshot>();
            // A null filter takes every anchored shape, so one walk of doc.Shapes fills both
            // output lists.
            foreach (FloatingShapeSnapshot snapshot in GetAnchoredShapes(doc, paragraph, null))
            {
                if (snapshot.IsTextBox) textBoxes.Add(snapshot);
                else floatings.Add(snapshot);
            }
        }
    }
}
