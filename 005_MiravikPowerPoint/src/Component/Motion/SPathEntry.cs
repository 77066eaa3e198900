/*
 * Adds a chain of entrance animations to a set of shapes in a serpentine order. SortShapesInSShape
 * groups shapes into rows by their vertical centre. It orders each row by horizontal centre, with
 * the direction switching from row to row, and can flip the shapes in even rows. ApplyAnimation
 * then adds one main-sequence effect per shape in that order: the first starts on click and each
 * later one follows the previous after the given delay. GetAnimationEffect maps the animation name
 * to one of three built-in effects.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace Miravik.PowerPoint.Component.Motion
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    public class SPathEntry
    {
        /// <summary>
        /// 应用S进入动画
        /// </summary>
        /// <param name="shapes">选中的形状列表</param>
        /// <param name="slide">当前幻灯片</param>
        /// <param name="enterType">排序类型：l或s</param>
        /// <param name="duration">动画时长(秒)</param>
        /// <param name="delay">延迟时间(秒)</param>
        /// <param name="flipEvenRows">是否翻转偶数行</param>
        /// <param name="animationType">动画类型</param>
        /// <returns>成功处理的形状数量</returns>
        public static int ApplyAnimation(List<Microsoft.Office.Interop.PowerPoint.Shape> shapes, PowerPoint.Slide slide, string enterType, float duration, float delay, bool flipEvenRows, string animationType)
        {
            // Empty or null input returns 0 before the slide check, so a null slide with no shapes
            // does not throw.
            if (shapes == null || shapes.Count == 0)
                return 0;

            if (slide == null)
                throw new InvalidOperationException("幻灯片不能为空");

            // 按S进入方式排序形状
            var sortedShapes = SortShapesInSShape(shapes, enterType, flipEvenRows);

            // 获取动画集合
            PowerPoint.Sequence mainSequence = slide.TimeLine.MainSequence;

            // 应用动画到排序后的形状
            var effect = GetAnimationEffect(animationType);

            // If flipEvenRows was set, shapes were already flipped while sorting, so an exception
            // from AddEffect leaves those flips and any effects added so far in place.
            for (int i = 0; i < sortedShapes.Count; i++)
            {
                PowerPoint.Shape shape = sortedShapes[i];

                // 添加动画效果 - 第一个开始时间为"单击时"，其他为"上一动画之后"
                PowerPoint.Effect anim = mainSequence.AddEffect(
                    shape,
                    effect,
                    PowerPoint.MsoAnimateByLevel.msoAnimateLevelNone,
                    i == 0 ? PowerPoint.MsoAnimTriggerType.msoAnimTriggerOnPageClick : PowerPoint.MsoAnimTriggerType.msoAnimTriggerAfterPrevious
                );

                // 设置动画持续时间
                if (i == 0)
                {
                    // 第一个动画：延迟为0
                    anim.Timing.TriggerDelayTime = 0;
                    // Both branches set the same duration; only the trigger delay differs, and it
                    // is zero for the first effect.
                    anim.Timing.Duration = duration;
                }
                else
                {
                    // 其他动画：在上一个动画之后，延迟为用户设置的延迟时间
                    anim.Timing.TriggerDelayTime = delay;
                    // Each later effect starts when the previous one ends, plus the delay: with
                    // duration 0.5 and delay 0.2, three shapes start at 0, 0.7 and 1.4 seconds
                    // after the click.
                    anim.Timing.Duration = duration;
                }
            }

            // This equals the input count, because sorting neither drops nor duplicates shapes.
            return sortedShapes.Count;
        }
        /// <summary>
        /// 获取动画效果
        /// </summary>
        /// <param name="animationType">动画类型字符串</param>
        /// <returns>对应的动画效果枚举</returns>
        public static PowerPoint.MsoAnimEffect GetAnimationEffect(string animationType)
        {
            // A null name throws here, and ToLower uses the current culture.
            switch (animationType.ToLower())
            {
                // "flyin" and "cutin" map to Wipe, "floatin" maps to Fade, and any unknown name
                // falls back to Fade.
                case "fade":
                    return PowerPoint.MsoAnimEffect.msoAnimEffectFade;
                case "flyin":
                    return PowerPoint.MsoAnimEffect.msoAnimEffectWipe;
                case "wipe":
                    return PowerPoint.MsoAnimEffect.msoAnimEffectWipe;
                case "appear":
                    return PowerPoint.MsoAnimEffect.msoAnimEffectAppear;
                case "floatin":
                    return PowerPoint.MsoAnimEffect.msoAnimEffectFade;
                case "cutin":
                    return PowerPoint.MsoAnimEffect.msoAnimEffectWipe;
                default:
                    return PowerPoint.MsoAnimEffect.msoAnimEffectFade;
            }
        }
        /// <summary>
        /// 按S进入方式排序形状
        /// </summary>
        /// <param name="shapes">形状列表</param>
        /// <param name="enterType">排序类型：l或s</param>
        /// <param name="flipEvenRows">是否翻转偶数行</param>
        /// <returns>排序后的形状列表</returns>
        public static List<Microsoft.Office.Interop.PowerPoint.Shape> SortShapesInSShape(List<Microsoft.Office.Interop.PowerPoint.Shape> shapes, string enterType, bool flipEvenRows)
        {
            // Empty input returns the same list reference, and null stays null.
            if (shapes == null || shapes.Count == 0)
                return shapes;

            // 计算每个形状的中心坐标
            var shapePositions = new List<(Microsoft.Office.Interop.PowerPoint.Shape Shape, float CenterX, float CenterY)>();
            foreach (var shape in shapes)
            {
                // Centres are measured in slide coordinates from the top-left, so positions that
                // come later in sorting have larger X or Y.
                float centerX = shape.Left + shape.Width / 2;
                float centerY = shape.Top + shape.Height / 2;
                shapePositions.Add((shape, centerX, centerY));
            }

            // 计算所有形状的高度总和，用于计算行之间的间隔阈值
            float totalHeight = 0;
            foreach (var pos in shapePositions)
            {
                totalHeight += pos.Shape.Height;
            }
            // The count is at least 1 thanks to the check above; for heights 40, 40 and 40 the
            // average is 40 and the row threshold becomes 12.
            float averageHeight = totalHeight / shapePositions.Count;
            // 设置行之间的间隔阈值为平均高度的30%
            float rowThreshold = averageHeight * 0.3f;

            // 按Y坐标排序（从上到下）
            shapePositions.Sort((a, b) => a.CenterY.CompareTo(b.CenterY));

            // 将形状分组为不同的行 - 基于Y坐标的间隔
            var rows = new List<List<(Microsoft.Office.Interop.PowerPoint.Shape Shape, float CenterX, float CenterY)>>();
            // The first row starts with the topmost shape, and the loop adds shapes in ascending
            // Y.
            var currentRow = new List<(Microsoft.Office.Interop.PowerPoint.Shape Shape, float CenterX, float CenterY)> { shapePositions[0] };

            for (int i = 1; i < shapePositions.Count; i++)
            {
                // 计算当前形状与当前行的平均Y坐标的差值
                float rowAvgY = 0;
                foreach (var pos in currentRow)
                {
                    rowAvgY += pos.CenterY;
                }
                rowAvgY /= currentRow.Count;

                // The distance is measured to the running mean of the current row; with threshold
                // 12 and centres 100, 108 and 118, the shape at 108 joins (mean becomes 104),
                // while 118 is 14 away and starts a new row; a closed row is never reopened.
                if (Math.Abs(shapePositions[i].CenterY - rowAvgY) <= rowThreshold)
                {
                    currentRow.Add(shapePositions[i]);
                }
                else
                {
                    rows.Add(currentRow);
                    currentRow = new List<(Microsoft.Office.Interop.PowerPoint.Shape Shape, float CenterX, float CenterY)> { shapePositions[i] };
                }
            }

            // 添加最后一行
            rows.Add(currentRow);

            // 按S进入方式排序每行中的形状
            var sortedShapes = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            // Any value other than exactly lowercase "s", including "S" or null, is treated as L
            // mode.
            bool isLeftToRight = enterType != "s";

            for (int i = 0; i < rows.Count; i++)
            {
                // The index is zero-based, so i = 0, 2, 4 are the first, third and fifth rows that
                // the odd-row branch handles.
                var row = rows[i];
                // 注意：每行内部始终按X坐标排序，因为我们已经按Y坐标分好行了
                if ((i + 1) % 2 == 1) // 奇数行（1st, 3rd, 5th...）
                {
                    // 奇数行：L模式从左到右，S模式从右到左
                    if (isLeftToRight)
                    {
                        // List.Sort is not stable, so shapes with equal X centres may come out in
                        // either order.
                        row.Sort((a, b) => a.CenterX.CompareTo(b.CenterX));
                    }
                    else
                    {
                        row.Sort((a, b) => b.CenterX.CompareTo(a.CenterX));
                    }
                }
                else // 偶数行（2nd, 4th, 6th...）
                {
                    // 偶数行：L模式从右到左，S模式从左到右
                    if (isLeftToRight)
                    {
                        row.Sort((a, b) => b.CenterX.CompareTo(a.CenterX));
                    }
                    else
                    {
                        row.Sort((a, b) => a.CenterX.CompareTo(b.CenterX));
                    }

                    // 如果启用了翻转，翻转偶数行的形状
                    if (flipEvenRows)
                    {
                        // Flip toggles each shape's horizontal flip, so sorting the same shapes
                        // twice with flipping enabled flips them back.
                        foreach (var pos in row)
                        {
                            var shape = pos.Shape;
                            try
                            {
                                // 翻转形状（水平翻转）
                                shape.Flip(MsoFlipCmd.msoFlipHorizontal);
                            }
                            catch (Exception ex)
                            {
                                // A failed flip is logged as a warning only; the shape is still
                                // placed in the result.
                                Miravik.Common.LogHelper.Warning($"翻转形状失败: {ex.Message}");
                            }
                        }
                    }
                }

                // 添加排序后的形状到结果列表
                foreach (var item in row)
                {
                    // Rows are appended top to bottom, so the output visits every input shape once
                    // in serpentine order.
                    sortedShapes.Add(item.Shape);
                }
            }

            return sortedShapes;
        }
    }
}
