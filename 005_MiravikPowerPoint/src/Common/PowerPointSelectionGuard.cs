/*
 * Static helpers that read and set PowerPoint selections defensively. Each one wraps its COM calls
 * in try/catch and reports failure as false, null or an empty list instead of throwing. The shape
 * helpers prefer ChildShapeRange, so shapes picked inside a group are used rather than the whole
 * group. TryGetSingleTextShape and GetSelectedShapeNames build on TryGetShapeRange, and
 * TrySelectShapes reselects shapes by the names GetSelectedShapeNames returns. GetRandomValue is a
 * separate helper that picks random whole numbers.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;

namespace Miravik.PowerPoint.Common
{
    public static class PowerPointSelectionGuard
    {
        /// <summary>
        /// 安全获取形状选区：优先使用 ChildShapeRange（组合内选中状态）。
        /// </summary>
        public static bool TryGetShapeRange(Selection selection, out ShapeRange range)
        {
            // Range is cleared first so that it is null on every path that returns false.
            range = null;

            if (selection == null || selection.Type != PpSelectionType.ppSelectionShapes)
            {
                return false;
            }

            try
            {
                range = selection.HasChildShapeRange ? selection.ChildShapeRange : selection.ShapeRange;
                // A range with no shapes counts as no selection.
                return range != null && range.Count > 0;
            }
            catch (System.Exception)
            {
                range = null;
                return false;
            }
        }

        /// <summary>
        /// 判断当前形状选区是否来自组合子形状。
        /// </summary>
        public static bool HasChildShapeRange(Selection selection)
        {
            if (selection == null || selection.Type != PpSelectionType.ppSelectionShapes)
            {
                return false;
            }

            try
            {
                return selection.HasChildShapeRange;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 获取文本或形状选区。
        /// </summary>
        public static bool TryGetTextOrShapeRange(Selection selection, out ShapeRange range)
        {
            range = null;

            if (selection == null ||
                (selection.Type != PpSelectionType.ppSelectionShapes &&
                 selection.Type != PpSelectionType.ppSelectionText))
            {
                return false;
            }

            try
            {
                // The child range is considered only for shape selections; for a text selection
                // selection.ShapeRange is used.
                range = selection.Type == PpSelectionType.ppSelectionShapes && selection.HasChildShapeRange
                    ? selection.ChildShapeRange
                    : selection.ShapeRange;
                return range != null && range.Count > 0;
            }
            catch (System.Exception)
            {
                range = null;
                return false;
            }
        }

        /// <summary>
        /// 判断当前是否选中了单个包含文本框的形状。
        /// </summary>
        public static bool TryGetSingleTextShape(Selection selection, out Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            shape = null;

            if (!TryGetShapeRange(selection, out var range) || range.Count != 1)
            {
                return false;
            }

            try
            {
                // COM collections are 1-based, so index 1 is the only shape in the range.
                shape = range[1];
                // The shape needs both a text frame and non-empty text; for an empty text box
                // false is returned but shape stays assigned.
                return shape != null &&
                       shape.HasTextFrame == MsoTriState.msoTrue &&
                       shape.TextFrame != null &&
                       shape.TextFrame.HasText == MsoTriState.msoTrue;
            }
            catch (System.Exception)
            {
                shape = null;
                return false;
            }
        }

        /// <summary>
        /// 判断当前选区是否可视为可编辑文本目标。
        /// </summary>
        public static bool IsTextSelection(Selection selection)
        {
            // A text cursor selection counts directly; a shape selection counts only when it is a
            // single shape with non-empty text.
            return selection != null &&
                   (selection.Type == PpSelectionType.ppSelectionText || TryGetSingleTextShape(selection, out _));
        }

        /// <summary>
        /// 在指定区间内取随机整数值。
        /// </summary>
        public static float GetRandomValue(System.Random random, float minValue, float maxValue)
        {
            if (random == null || maxValue <= minValue)
            {
                return minValue;
            }

            // The result is a whole number in [ceil(min), floor(max)) because Random.Next excludes
            // its upper bound: with 1.5 and 4.2 it returns 2 or 3, while with 2.2 and 2.8 the
            // bounds become 3 and 2 and minValue 2.2 is returned unchanged.
            int min = (int)System.Math.Ceiling(minValue);
            int max = (int)System.Math.Floor(maxValue);
            if (max <= min)
            {
                return minValue;
            }

            return random.Next(min, max);
        }

        /// <summary>
        /// 按名称逐个选中形状，单个形状失败不会影响其他可选中的形状。
        /// </summary>
        public static bool TrySelectShapes(Slide slide, IEnumerable<string> shapeNames)
        {
            if (slide == null || shapeNames == null)
            {
                return false;
            }

            bool hasSelection = false;
            // Blank names are skipped and duplicates are removed so no name is selected twice.
            foreach (string shapeName in shapeNames.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct())
            {
                try
                {
                    // The first successful Select replaces the current selection and later ones
                    // add to it; a name that fails is skipped without using up the replace step,
                    // so the next name that works still replaces.
                    slide.Shapes[shapeName].Select(hasSelection ? MsoTriState.msoFalse : MsoTriState.msoTrue);
                    hasSelection = true;
                }
                catch (System.Exception)
                {
                }
            }

            return hasSelection;
        }

        /// <summary>
        /// 从当前形状选区中提取选中的形状名称，供历史恢复时跨对象类型选择。
        /// </summary>
        public static List<string> GetSelectedShapeNames(Selection selection)
        {
            var shapeNames = new List<string>();
            if (!TryGetShapeRange(selection, out ShapeRange range))
            {
                return shapeNames;
            }

            for (int i = 1; i <= range.Count; i++)
            {
                try
                {
                    var shape = range[i];
                    if (shape != null && !string.IsNullOrWhiteSpace(shape.Name))
                    {
                        shapeNames.Add(shape.Name);
                    }
                }
                catch (System.Exception)
                {
                }
            }

            // Repeated names collapse to one, matching TrySelectShapes, which selects each name
            // once.
            return shapeNames.Distinct().ToList();
        }
    }
}
