/*
 * Adds PowerPoint animations through the interop object model. One group of static methods puts a
 * preset directional motion-path effect on a shape or a list of shapes, translating direction and
 * trigger words into interop enums and throwing on any other word. A second group builds a staged
 * rise-in: CalculateShapePositions gives each shape's fractional offset along the line from the
 * first to the last selected shape at step m. ApplySequentialRiseAnimation runs on the PowerPoint
 * STA thread, hides the application, moves the selection step by step to those offsets and adds a
 * rise-up entrance for each new shape and path effects for the earlier ones. AddCompositeEffect
 * repeats each effect on the other members of the shape's virtual group held by a
 * ShapeCompositeMoveScope.
 */
using Miravik.Common;
using Miravik.PowerPoint.Common;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Miravik.Mix.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Miravik.PowerPoint.Component.Motion
{
    /// <summary>
    /// 动画处理类，负责处理PowerPoint中的路径动画
    /// </summary>
    public class PathAnimation
    {
        /// <summary>
        /// 为形状添加动作路径动画
        /// </summary>
        /// <param name="shape">要添加动画的形状</param>
        /// <param name="slide">幻灯片</param>
        /// <param name="duration">动画时长（秒）</param>
        /// <param name="delay">触发延迟（秒）</param>
        /// <param name="direction">运动方向：left, right, up, down</param>
        /// <param name="trigger">触发类型：onclick, withprevious, afterprevious</param>
        /// <returns>添加的动画效果对象</returns>
        public static Microsoft.Office.Interop.PowerPoint.Effect AddMotionPathAnimation(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            float duration,
            float delay,
            string direction,
            string trigger)
        {
            // Both objects are checked before any interop call, so a null shape or slide throws
            // ArgumentNullException and nothing is added to the timeline.
            if (shape == null)
                throw new ArgumentNullException(nameof(shape), "形状不能为空");
            
            if (slide == null)
                throw new ArgumentNullException(nameof(slide), "幻灯片不能为空");

            // Effects go into the slide's main sequence. A null direction or trigger fails inside
            // the mapping helpers with NullReferenceException from ToLower, and an unknown word
            // fails with ArgumentException; both happen before AddEffect runs, because the trigger
            // is mapped while the call's arguments are evaluated.
            var sequence = slide.TimeLine.MainSequence;
            
            // 使用预设动画效果（更可靠）
            // msoAnimEffectPathLeft = 120
            // msoAnimEffectPathRight = 149
            // msoAnimEffectPathUp = 148
            // msoAnimEffectPathDown = 127
            MsoAnimEffect animationEffect = GetPresetPathEffect(direction);
            
            // 添加动画
            var effect = sequence.AddEffect(shape,
                animationEffect,
                MsoAnimateByLevel.msoAnimateLevelNone,
                GetTriggerType(trigger));
            
            // 设置动画属性
            effect.Timing.Duration = duration;
            // Duration and delay are in seconds and are written through with no range check, so
            // zero or negative values reach PowerPoint unchanged.
            effect.Timing.TriggerDelayTime = delay;

            // 验证效果类型
            var actualType = effect.EffectType;
            // The type is read back from the created effect. If it is none of the four path
            // presets, the mismatch is only logged; the effect stays in the sequence and is still
            // returned.
            if (actualType != MsoAnimEffect.msoAnimEffectPathLeft && 
                actualType != MsoAnimEffect.msoAnimEffectPathRight &&
                actualType != MsoAnimEffect.msoAnimEffectPathUp &&
                actualType != MsoAnimEffect.msoAnimEffectPathDown)
            {
                LogHelper.Warning($"预期创建动作路径动画，但实际效果类型为: {actualType}");
            }
            
            return effect;
        }

        /// <summary>
        /// 为形状添加动作路径动画（直接方式，不强制验证）
        /// </summary>
        public static Microsoft.Office.Interop.PowerPoint.Effect AddMotionPathAnimationDirect(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            float duration,
            float delay,
            string direction,
            string trigger)
        {
            // This method repeats the argument checks, mapping, timing and read-back warning of
            // AddMotionPathAnimation step for step, so both leave the same effect in the main
            // sequence.
            if (shape == null)
                throw new ArgumentNullException(nameof(shape), "形状不能为空");
            
            if (slide == null)
                throw new ArgumentNullException(nameof(slide), "幻灯片不能为空");

            var sequence = slide.TimeLine.MainSequence;
            
            // 使用预设动画效果（更可靠）
            // msoAnimEffectPathLeft = 120
            // msoAnimEffectPathRight = 149
            // msoAnimEffectPathUp = 148
            // msoAnimEffectPathDown = 127
            MsoAnimEffect animationEffect = GetPresetPathEffect(direction);
            
            // 添加动画
            var effect = sequence.AddEffect(shape,
                animationEffect,
                MsoAnimateByLevel.msoAnimateLevelNone,
                GetTriggerType(trigger));
            
            // 设置动画属性
            effect.Timing.Duration = duration;
            effect.Timing.TriggerDelayTime = delay;

            // 验证效果类型
            var actualType = effect.EffectType;
            // As in the first method, a read-back mismatch only produces a warning and never
            // removes or replaces the effect.
            if (actualType != MsoAnimEffect.msoAnimEffectPathLeft && 
                actualType != MsoAnimEffect.msoAnimEffectPathRight &&
                actualType != MsoAnimEffect.msoAnimEffectPathUp &&
                actualType != MsoAnimEffect.msoAnimEffectPathDown)
            {
                LogHelper.Warning($"预期创建动作路径动画，但实际效果类型为: {actualType}");
            }
            
            return effect;
        }

        /// <summary>
        /// 获取预设路径动画效果
        /// </summary>
        private static MsoAnimEffect GetPresetPathEffect(string direction)
        {
            // ToLower makes the match case-insensitive, so "Left" and "LEFT" both give the left
            // preset. ToLower follows the current culture, and any word outside the four throws
            // ArgumentException naming the direction parameter.
            switch (direction.ToLower())
            {
                case "left":
                    return MsoAnimEffect.msoAnimEffectPathLeft;
                case "right":
                    return MsoAnimEffect.msoAnimEffectPathRight;
                case "up":
                    return MsoAnimEffect.msoAnimEffectPathUp;
                case "down":
                    return MsoAnimEffect.msoAnimEffectPathDown;
                default:
                    throw new ArgumentException($"无效的方向参数: {direction}。请选择 'left'、'right'、'up' 或 'down'。", nameof(direction));
            }
        }

        /// <summary>
        /// 获取预设路径动画名称（已弃用）
        /// </summary>
        private static string GetPresetPathName(string direction)
        {
            // Each case returns a straight path in move/line syntax, starting at the origin and
            // ending 1000 units away along one axis, negative for left and up. It accepts the same
            // four words, with the same case folding and the same exception, as
            // GetPresetPathEffect.
            switch (direction.ToLower())
            {
                case "left":
                    return "M 0,0 L -1000,0";
                case "right":
                    return "M 0,0 L 1000,0";
                case "up":
                    return "M 0,0 L 0,-1000";
                case "down":
                    return "M 0,0 L 0,1000";
                default:
                    throw new ArgumentException($"无效的方向参数: {direction}。请选择 'left'、'right'、'up' 或 'down'。", nameof(direction));
            }
        }

        /// <summary>
        /// 获取触发类型
        /// </summary>
        private static MsoAnimTriggerType GetTriggerType(string trigger)
        {
            // The case folding matches the direction mapping. The three accepted words map to page
            // click, with previous and after previous; any other value throws with the trigger
            // parameter named.
            switch (trigger.ToLower())
            {
                case "onclick":
                    return MsoAnimTriggerType.msoAnimTriggerOnPageClick;
                case "withprevious":
                    return MsoAnimTriggerType.msoAnimTriggerWithPrevious;
                case "afterprevious":
                    return MsoAnimTriggerType.msoAnimTriggerAfterPrevious;
                default:
                    throw new ArgumentException($"无效的触发类型: {trigger}。请选择 'onclick'、'withprevious' 或 'afterprevious'。", nameof(trigger));
            }
        }

        /// <summary>
        /// 为多个形状批量添加动作路径动画
        /// </summary>
        /// <param name="shapes">形状列表</param>
        /// <param name="slide">幻灯片</param>
        /// <param name="duration">动画时长（秒）</param>
        /// <param name="delay">延迟时间（秒，仅对第二个及后续形状生效）</param>
        /// <param name="direction">运动方向</param>
        /// <param name="firstTrigger">第一个形状的触发类型（默认：onclick）</param>
        /// <param name="subsequentTrigger">后续形状的触发类型（默认：afterprevious）</param>
        /// <returns>成功添加的动画数量</returns>
        public static int AddMotionPathAnimationBatch(
            List<Microsoft.Office.Interop.PowerPoint.Shape> shapes,
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            float duration,
            float delay,
            string direction,
            string firstTrigger = "onclick",
            string subsequentTrigger = "afterprevious")
        {
            // A null or empty list returns 0 before the slide is checked, so a null slide throws
            // only when at least one shape is passed.
            if (shapes == null || shapes.Count == 0)
                return 0;

            if (slide == null)
                throw new ArgumentNullException(nameof(slide), "幻灯片不能为空");

            int successCount = 0;
            // Shapes are processed in list order, and that order becomes their order in the main
            // sequence.
            for (int i = 0; i < shapes.Count; i++)
            {
                try
                {
                    var shape = shapes[i];
                    // Only index 0 gets firstTrigger and a zero delay; every later shape gets
                    // subsequentTrigger and the shared delay. For example, three shapes with delay
                    // 0.2 get delays 0, 0.2 and 0.2.
                    string trigger = i == 0 ? firstTrigger : subsequentTrigger;
                    float currentDelay = i == 0 ? 0 : delay;
                    
                    // Each shape has its own try, so any exception, including an ArgumentException
                    // from a bad direction or trigger word, is logged and the loop goes on. With a
                    // bad direction every shape fails, and the method returns 0 without throwing.
                    AddMotionPathAnimation(shape, slide, duration, currentDelay, direction, trigger);
                    successCount++;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"为形状 {i + 1} 添加动作路径动画失败", ex);
                }
            }

            // The count covers calls that returned without an exception, including effects whose
            // read-back type only produced a warning.
            return successCount;
        }

        /// <summary>
        /// 根据公式计算展示对象的位置
        /// 共 n 个展示对象，第 m 步（m 从 1 到 n）时第 k 个（k 从 1 到 m）展示对象的位置：
        /// 横向：横向 k/(m+1)；纵向：纵向 k/(m+1)
        /// 特殊情况：m=n，横向 (k-1)/(n-1)，纵向 (k-1)/(n-1)
        /// </summary>
        /// <param name="horizontalDistance">横向移动距离（从左侧刺孔顶点移动到右侧刺孔顶点）</param>
        /// <param name="verticalDistance">纵向移动距离（从左侧刺孔顶点移动到右侧刺孔顶点）</param>
        /// <param name="m">当前展示对象序号（从 1 开始）</param>
        /// <param name="n">展示对象总数</param>
        /// <returns>返回包含横向和纵向坐标的元组列表，每个元素表示从参考点开始的偏移量</returns>
        public static List<(float x, float y)> CalculateShapePositions(
            float horizontalDistance,
            float verticalDistance,
            int m,
            int n)
        {
            // The valid range is 1 ≤ m ≤ n; anything else throws before any position is built.
            if (m < 1 || m > n)
                throw new ArgumentException($"m 必须在 1 到 n 之间。当前值: m={m}, n={n}");
            
            if (n <= 0)
                throw new ArgumentException($"n 必须大于 0。当前值: n={n}");

            // The list gets n entries when m equals n and m entries otherwise, one per shape shown
            // so far. Each entry is an offset from the reference point, found by scaling both the
            // horizontal and the vertical distance by the same fraction.
            var positions = new List<(float x, float y)>();

            if (m == n)
            {
                // 特殊情况：m == n 时（最后一个形状）
                // 最后一个形状回到相对右侧位置
                // 当 m = n = 1 时，返回 (0, 0) 作为默认值
                for (int k = 0; k < n; k++)
                {
                    // 当 n = 1 时，使用 (0, 0) 作为默认值，避免除以零
                    // 当 n > 1 时，使用公式 (k-1)/(n-1) 计算
                    float fraction = n > 1 ? (float)k / (n - 1) : 0;
                    // At the last step the offsets spread evenly from 0 to the full distance. With
                    // n = 3 and horizontalDistance 300, k/(n-1) gives 0, 0.5 and 1, so x is 0, 150
                    // and 300. With n = 1 the single entry is (0, 0).
                    float x = horizontalDistance * fraction;
                    float y = verticalDistance * fraction;
                    positions.Add((x, y));
                }
            }
            else
            {
                // 一般情况：1 <= m < n 时
                // 计算交叉刺的位置
                for (int k = 0; k < m; k++)
                {
                    // 横向和纵向都使用 k/(m+1) 的比例系数
                    // k 从 0 开始，需要转换为从 1 开始的索引
                    float fraction = m > 1 ? (float)(k + 1) / (m + 1) : 0.5f;
                    // Before the last step the m shapes sit at (k+1)/(m+1) of the distance and
                    // never on either end. With m = 2 and distance 300, x is 100 and 200; m = 1
                    // uses 0.5, the same value the general formula gives.
                    float x = horizontalDistance * fraction;
                    float y = verticalDistance * fraction;
                    positions.Add((x, y));
                }
            }

            return positions;
        }

        /// <summary>
        /// 计算两个位置对之间的距离
        /// </summary>
        /// <param name="pos1">第一个位置 (x, y)</param>
        /// <param name="pos2">第二个位置 (x, y)</param>
        /// <returns>两个位置之间的欧几里得距离</returns>
        public static float CalculateDistance((float x, float y) pos1, (float x, float y) pos2)
        {
            // This is the Euclidean distance between the two offsets; for example, (0,0) to (3,4)
            // gives 5.
            float dx = pos2.x - pos1.x;
            float dy = pos2.y - pos1.y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        private static Microsoft.Office.Interop.PowerPoint.Effect AddCompositeEffect(
            Microsoft.Office.Interop.PowerPoint.Sequence sequence,
            Microsoft.Office.Interop.PowerPoint.Shape rootShape,
            MsoAnimEffect animationEffect,
            MsoAnimTriggerType triggerType,
            float duration,
            ShapeCompositeMoveScope compositeScope)
        {
            // Only the root shape's effect uses the caller's trigger, so it is the effect that
            // starts on the click or after the previous effect. Its delay is always set to 0 here.
            var effect = sequence.AddEffect(
                rootShape,
                animationEffect,
                MsoAnimateByLevel.msoAnimateLevelNone,
                triggerType);

            if (effect != null)
            {
                effect.Timing.Duration = duration;
                effect.Timing.TriggerDelayTime = 0;
            }

            // Without a scope the method acts like a single AddEffect on the root, with the timing
            // set.
            if (compositeScope == null)
            {
                return effect;
            }

            // The first member the scope lists for the root's name is skipped. Each remaining
            // member gets the same preset and duration with a with-previous trigger, so it starts
            // together with the root's effect. Only the root's effect is returned, so timing
            // changes the caller makes afterwards touch the root alone.
            foreach (var memberShape in compositeScope.GetVirtualGroupMemberShapes(rootShape.Name).Skip(1))
            {
                try
                {
                    var memberEffect = sequence.AddEffect(
                        memberShape,
                        animationEffect,
                        MsoAnimateByLevel.msoAnimateLevelNone,
                        MsoAnimTriggerType.msoAnimTriggerWithPrevious);
                    if (memberEffect != null)
                    {
                        memberEffect.Timing.Duration = duration;
                        memberEffect.Timing.TriggerDelayTime = 0;
                    }
                }
                catch (Exception ex)
                {
                    // A member failure is logged and the remaining members still get effects, so a
                    // group can end up with only some members animated.
                    LogHelper.Error("为虚拟组合成员创建同步动画失败：" + memberShape.Name, ex);
                }
            }

            return effect;
        }

        /// <summary>
        /// 应用依次升起动画
        /// </summary>
        public static void ApplySequentialRiseAnimation()
        {
            // 在PowerPoint STA线程上执行所有操作以避免线程异常
            PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                // Each check below reports through InfoBox and returns before any shape is
                // touched. The outer catch turns every other exception into a log entry and a
                // message box, because nothing awaits the STA callback's result here.
                try
                {
                    var app = PptStaHandler.Instance.GetApplication();
                    if (app == null || app.ActivePresentation == null)
                    {
                        InfoBox.ShowInfo("PowerPoint未初始化");
                        return;
                    }

                    var window = app.ActiveWindow;
                    // Both the window and its view are needed: the selection comes from the window
                    // and the slide comes from the view.
                    if (window == null || window.View == null)
                    {
                        InfoBox.ShowInfo("没有活动窗口");
                        return;
                    }

                    var selection = window.Selection;
                    // The selection type is checked before the slide and shape range are read, so
                    // a text or slide selection stops here.
                    if (selection.Type != PpSelectionType.ppSelectionShapes)
                    {
                        InfoBox.ShowInfo("请先选中要应用动画的对象");
                        return;
                    }

                    var slide = (Slide)window.View.Slide;
                    if (slide == null)
                    {
                        InfoBox.ShowInfo("没有当前幻灯片");
                        return;
                    }

                    // The guard's try pattern reads the shape range from the selection; a false
                    // return stops with a message instead of an exception.
                    if (!PowerPointSelectionGuard.TryGetShapeRange(
                        selection,
                        out ShapeRange selectedShapeRange))
                    {
                        InfoBox.ShowInfo("无法读取当前图形选区，请重新选择图形后再试");
                        return;
                    }

                    // An empty range and a single shape get different messages, but both stop
                    // before any change is made.
                    if (selectedShapeRange.Count == 0)
                    {
                        InfoBox.ShowInfo("请先选中要应用动画的对象");
                        return;
                    }

                    var rangeCount = selectedShapeRange.Count;

                    // At least two shapes are needed because the first and last centers define the
                    // line along which every step is spread.
                    if (rangeCount < 2)
                    {
                        InfoBox.ShowInfo("至少需要选中2个对象");
                        return;
                    }

                    // The default msoTrue is what the finally block restores if reading Visible
                    // fails.
                    MsoTriState originalVisible = MsoTriState.msoTrue;
                    ShapeCompositeMoveScope compositeScope = null;
                    try
                    {
                        // PowerPoint is hidden while shapes are moved and effects are added. A
                        // failure to read or set visibility is swallowed, so the animation still
                        // runs.
                        originalVisible = app.Visible;
                        app.Visible = MsoTriState.msoFalse;
                    }
                    catch { }

                    // Every return inside this try still passes through the finally, so visibility
                    // is restored and the scope is disposed on early exits too.
                    try
                    {
                        // 获取幻灯片大小
                        var slideWidth = slide.Master.Width;
                        // The master's width and height set both the off-screen shift and the
                        // clamping bounds used below.
                        var slideHeight = slide.Master.Height;

                        // 预先获取所有形状的引用和原始位置（使用枚举器方式访问）
                        var originalPositions = new List<(float x, float y)>();
                        var shapeReferences = new List<Shape>();
                        
                        // 通过索引访问 PowerPoint 集合对象
                        for (int idx = 1; idx <= rangeCount; idx++)
                        {
                            try
                            {
                                // ShapeRange is indexed from 1, so idx runs from 1 to Count. A
                                // shape that throws while being read is logged and left out, so
                                // both lists can end up shorter than the selection.
                                Shape shape = selectedShapeRange[idx];
                                if (shape == null)
                                {
                                    LogHelper.Warning($"形状 {idx} 为空，跳过");
                                    continue;
                                }

                                // Positions are kept as centers, Left plus half of Width, so
                                // shapes of different sizes line up by their middles.
                                float centerX = shape.Left + shape.Width / 2;
                                float centerY = shape.Top + shape.Height / 2;
                                originalPositions.Add((centerX, centerY));
                                shapeReferences.Add(shape);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"获取形状 {idx} 位置失败", ex);
                            }
                        }

                        if (shapeReferences.Count == 0)
                        {
                            InfoBox.ShowInfo("无法获取有效的形状");
                            return;
                        }

                        // The scope is built from the selected shapes' names with
                        // forceVirtualGroups set. If it reports it cannot run, its ErrorMessage is
                        // thrown; the finally block runs first, then the outer catch logs the
                        // error and shows it.
                        compositeScope = ShapeCompositeMoveScope.Create(
                            app,
                            shapeReferences.Select(shape => shape.Name).ToList(),
                            forceVirtualGroups: true);
                        if (!compositeScope.CanExecute)
                        {
                            throw new InvalidOperationException(compositeScope.ErrorMessage);
                        }

                        // Each name is swapped for the scope's working shape and nulls are
                        // dropped. Shapes that resolve to the same name are kept once, in
                        // first-seen order. Centers are then recomputed from the working shapes,
                        // and rangeCount now counts these merged shapes rather than the raw
                        // selection.
                        shapeReferences = shapeReferences
                            .Select(shape => compositeScope.GetWorkingShape(shape.Name))
                            .Where(shape => shape != null)
                            .GroupBy(shape => shape.Name, StringComparer.Ordinal)
                            .Select(group => group.First())
                            .ToList();
                        originalPositions = shapeReferences
                            .Select(shape => (shape.Left + shape.Width / 2, shape.Top + shape.Height / 2))
                            .ToList();
                        rangeCount = shapeReferences.Count;
                        // The two-shape rule is checked again because dropping and merging can
                        // leave fewer shapes than were selected.
                        if (originalPositions.Count < 2)
                        {
                            InfoBox.ShowInfo("至少需要选中2个对象");
                            return;
                        }

                        // 计算横向和纵向移动距离（最左侧刺孔中心到最右侧刺孔中心）
                        var firstPos = originalPositions[0];
                        // "First" and "last" are the first and last entries in merged selection
                        // order, not the leftmost and rightmost on the slide. For example, centers
                        // (100,200) and (700,260) give distances of 600 and 60.
                        var lastPos = originalPositions[originalPositions.Count - 1];
                        float horizontalDistance = lastPos.x - firstPos.x;
                        float verticalDistance = lastPos.y - firstPos.y;

                        // 所有形状移动到页面左外侧（相对下一个形状展示的位置）
                        // 移动距离为 2 倍页面宽度，确保完全移出页面
                        float offscreenOffset = -slideWidth * 2;
                        
                        // Every shape keeps its top but moves left by twice the slide width, so on
                        // a 960-point slide each shape lands 1920 points left of its original
                        // spot.
                        for (int i = 0; i < shapeReferences.Count; i++)
                        {
                            try
                            {
                                var shape = shapeReferences[i];
                                if (shape == null) continue;

                                var orig = originalPositions[i];
                                // 将形状中心移到页面左外侧
                                shape.Left = orig.x - shape.Width / 2 + offscreenOffset;
                                shape.Top = orig.y - shape.Height / 2;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"移动形状 {i + 1} 到页面外失败", ex);
                            }
                        }

                        // ApplyVirtualGroupOffsets is called after every batch of position changes
                        // and before any effect is added for those shapes; the steps below keep
                        // this order.
                        compositeScope.ApplyVirtualGroupOffsets();

                        var sequence = slide.TimeLine.MainSequence;
                        // Shapes have already been moved off-screen when this check runs, and a
                        // return here leaves them at those positions.
                        if (sequence == null)
                        {
                            InfoBox.ShowInfo("无法获取时间线序列");
                            return;
                        }

                        var animationEffects = new Dictionary<int, Microsoft.Office.Interop.PowerPoint.Effect>();

                        // 为每个形状创建动画（从 m=1 到 m=rangeCount）
                        // 第1个形状：进入动画
                        // 第2个及后续形状：进入动画，之前的形状添加路径动画
                        // 最后一个形状：路径动画回到原始位置
                        for (int m = 1; m <= rangeCount; m++)
                        {
                            try
                            {
                                // 计算目标位置偏移量（使用 m 作为当前形状序号）
                                var targetPositions = CalculateShapePositions(horizontalDistance, verticalDistance, m, rangeCount);

                                // At step 1 the only shape is the first, and because rangeCount is
                                // at least 2 its offset is half the distance. In the 600 × 60
                                // example its center goes to (400, 230).
                                if (m == 1)
                                {
                                    // 第一个形状（m=1）：进入动画
                                    var shape = shapeReferences[0];
                                    if (shape == null)
                                    {
                                        LogHelper.Warning("第一个形状为空，跳过");
                                        continue;
                                    }

                                    var targetOffset = targetPositions[0];
                                    
                                    // 计算目标位置（相对于当前位置）
                                    // targetOffset.x 和 targetOffset.y 是相对于第一个形状位置的偏移量
                                    float newLeft = firstPos.x + targetOffset.x - shape.Width / 2;
                                    float newTop = firstPos.y + targetOffset.y - shape.Height / 2;

                                    // 确保形状在幻灯片范围内
                                    if (newLeft < -slideWidth || newLeft > slideWidth * 2 ||
                                        newTop < -slideHeight || newTop > slideHeight * 2)
                                    {
                                        LogHelper.Warning($"形状 {m} 的目标位置超出幻灯片范围，已调整");
                                        // Clamping applies only when Left or Top falls outside the
                                        // band from minus one slide size to twice the slide size.
                                        // The value is then pulled into 0 to slide size minus
                                        // shape size, so a Left of -1200 on a 960-point slide
                                        // becomes 0.
                                        newLeft = Math.Max(0, Math.Min(newLeft, slideWidth - shape.Width));
                                        newTop = Math.Max(0, Math.Min(newTop, slideHeight - shape.Height));
                                    }

                                    // The position is set, and group offsets applied, before the
                                    // entrance effect is added.
                                    shape.Left = newLeft;
                                    shape.Top = newTop;
                                    compositeScope.ApplyVirtualGroupOffsets();

                                    // 添加进入动画（上升效果）
                                    var entranceEffect = AddCompositeEffect(
                                        sequence,
                                        shape,
                                        MsoAnimEffect.msoAnimEffectRiseUp,
                                        MsoAnimTriggerType.msoAnimTriggerOnPageClick,
                                        0.5f,
                                        compositeScope);
                                    // Every entrance effect uses a page-click trigger, so each new
                                    // shape needs its own click.
                                    if (entranceEffect != null)
                                    {
                                        entranceEffect.Timing.Duration = 0.5f;
                                        entranceEffect.Timing.TriggerDelayTime = 0;
                                        animationEffects[0] = entranceEffect;
                                    }
                                }
                                else
                                {
                                    // 第2个及后续形状：进入动画 + 之前形状的路径动画
                                    if (m - 1 >= shapeReferences.Count)
                                    {
                                        LogHelper.Warning($"形状索引 {m - 1} 超出范围");
                                        continue;
                                    }
                                    // At step m the newly shown shape is index m-1, and it takes
                                    // entry m-1 of this step's offsets.
                                    var shape = shapeReferences[m - 1];
                                    if (shape == null)
                                    {
                                        LogHelper.Warning($"形状 {m} 为空，跳过");
                                        continue;
                                    }

                                    // 计算目标位置偏移量
                                    // m 从 1 到 rangeCount，需要转换为索引 (m-1)
                                    var targetOffset = targetPositions[m - 1];
                                    
                                    // 计算目标位置（相对于当前位置）
                                    float newLeft = firstPos.x + targetOffset.x - shape.Width / 2;
                                    // The position is measured from the first shape's original
                                    // center, not from where this shape currently sits off-screen.
                                    float newTop = firstPos.y + targetOffset.y - shape.Height / 2;

                                    // 确保形状在幻灯片范围内
                                    if (newLeft < -slideWidth || newLeft > slideWidth * 2 ||
                                        newTop < -slideHeight || newTop > slideHeight * 2)
                                    {
                                        LogHelper.Warning($"形状 {m} 的目标位置超出幻灯片范围，已调整");
                                        newLeft = Math.Max(0, Math.Min(newLeft, slideWidth - shape.Width));
                                        newTop = Math.Max(0, Math.Min(newTop, slideHeight - shape.Height));
                                    }

                                    // 先将当前形状移动到目标位置，然后播放进入动画
                                    shape.Left = newLeft;
                                    shape.Top = newTop;
                                    compositeScope.ApplyVirtualGroupOffsets();

                                    // 添加进入动画（上升效果）
                                    var entranceEffect = AddCompositeEffect(
                                        sequence,
                                        shape,
                                        MsoAnimEffect.msoAnimEffectRiseUp,
                                        MsoAnimTriggerType.msoAnimTriggerOnPageClick,
                                        0.5f,
                                        compositeScope);
                                    // The duration and zero delay are written again on the
                                    // returned root effect; AddCompositeEffect already set them on
                                    // the root and on its group members.
                                    if (entranceEffect != null)
                                    {
                                        entranceEffect.Timing.Duration = 0.5f;
                                        entranceEffect.Timing.TriggerDelayTime = 0;
                                        animationEffects[m - 1] = entranceEffect;
                                    }

                                    // 添加路径动画
                                    for (int i = 0; i < m - 1; i++)
                                    {
                                        try
                                        {
                                            // Each earlier shape i is moved to entry i+1 of this
                                            // step's offsets. At step 3 of 3, for instance, shapes
                                            // 0 and 1 go to 0.5 and 1 of the distance.
                                            if (i >= shapeReferences.Count || i + 1 >= targetPositions.Count)
                                            {
                                                LogHelper.Warning($"索引超出范围: i={i}, shapes.Count={shapeReferences.Count}, targetPositions.Count={targetPositions.Count}");
                                                continue;
                                            }

                                            var prevShape = shapeReferences[i];
                                            if (prevShape == null)
                                            {
                                                LogHelper.Warning($"前一个形状 {i + 1} 为空，跳过");
                                                continue;
                                            }

                                            // 计算形状的当前目标位置和下一个目标位置
                                            var currentTargetOffset = targetPositions[i];
                                            var nextTargetOffset = targetPositions[i + 1];
                                            
                                            // 计算形状的新位置（相对于参考点）
                                            var nextTargetLeft = firstPos.x + nextTargetOffset.x - prevShape.Width / 2;
                                            var nextTargetTop = firstPos.y + nextTargetOffset.y - prevShape.Height / 2;

                                            // 确保形状在幻灯片范围内
                                            if (nextTargetLeft < -slideWidth || nextTargetLeft > slideWidth * 2 ||
                                                nextTargetTop < -slideHeight || nextTargetTop > slideHeight * 2)
                                            {
                                                LogHelper.Warning($"形状 {i + 1} 的新位置超出幻灯片范围，已调整");
                                                nextTargetLeft = Math.Max(0, Math.Min(nextTargetLeft, slideWidth - prevShape.Width));
                                                nextTargetTop = Math.Max(0, Math.Min(nextTargetTop, slideHeight - prevShape.Height));
                                            }

                                            // 移动形状到下一个目标位置
                                            prevShape.Left = nextTargetLeft;
                                            prevShape.Top = nextTargetTop;
                                            compositeScope.ApplyVirtualGroupOffsets();

                                            // 添加路径动画
                                            var pathEffect = AddCompositeEffect(
                                                sequence,
                                                prevShape,
                                                MsoAnimEffect.msoAnimEffectPathLeft,
                                                MsoAnimTriggerType.msoAnimTriggerAfterPrevious,
                                                0.5f,
                                                compositeScope);
                                            if (pathEffect != null)
                                            {
                                                pathEffect.Timing.Duration = 0.5f;
                                                pathEffect.Timing.TriggerDelayTime = 0;
                                                animationEffects[i] = pathEffect;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogHelper.Error($"为形状 {i + 1} 添加路径动画失败", ex);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure at one step is logged and the next step still runs,
                                // starting from whatever positions were already set.
                                LogHelper.Error($"处理 m={m} 的动画失败", ex);
                            }
                        }

                        // 最后添加最后一个形状回到原始位置的动画
                        try
                        {
                            // 检查是否有足够的形状和位置数据
                            if (shapeReferences.Count == 0 || rangeCount - 1 >= shapeReferences.Count ||
                                rangeCount - 1 >= originalPositions.Count)
                            {
                                LogHelper.Warning("无法获取最后一个形状或原始位置");
                            }
                            else
                            {
                                var lastShape = shapeReferences[rangeCount - 1];
                                if (lastShape == null)
                                {
                                    LogHelper.Warning("最后一个形状为空");
                                }
                                else
                                {
                                    // 计算最终位置（原始位置）
                                    var finalPositions = CalculateShapePositions(horizontalDistance, verticalDistance, rangeCount, rangeCount);
                                    if (rangeCount - 1 >= finalPositions.Count)
                                    {
                                        LogHelper.Warning("最终位置索引超出范围");
                                    }
                                    else
                                    {
                                        var lastOrig = originalPositions[rangeCount - 1];
                                        // The original center is turned back into Left and Top by
                                        // subtracting half of the width and half of the height.
                                        float finalLeft = lastOrig.x - lastShape.Width / 2;
                                        float finalTop = lastOrig.y - lastShape.Height / 2;

                                        // 确保位置在幻灯片范围内
                                        if (finalLeft < -slideWidth || finalLeft > slideWidth * 2 ||
                                            finalTop < -slideHeight || finalTop > slideHeight * 2)
                                        {
                                            LogHelper.Warning($"原始位置超出幻灯片范围，已调整");
                                            finalLeft = Math.Max(0, Math.Min(finalLeft, slideWidth - lastShape.Width));
                                            finalTop = Math.Max(0, Math.Min(finalTop, slideHeight - lastShape.Height));
                                        }

                                        // 先设置最后一个形状的位置
                                        lastShape.Left = finalLeft;
                                        lastShape.Top = finalTop;
                                        compositeScope.ApplyVirtualGroupOffsets();

                                        // 然后添加动画
                                        var returnEffect = AddCompositeEffect(
                                            sequence,
                                            lastShape,
                                            MsoAnimEffect.msoAnimEffectPathLeft,
                                            MsoAnimTriggerType.msoAnimTriggerAfterPrevious,
                                            0.25f,
                                            compositeScope);
                                        // This return effect runs after the previous one and takes
                                        // 0.25 seconds, half of each step's 0.5 seconds.
                                        if (returnEffect != null)
                                        {
                                            returnEffect.Timing.Duration = 0.25f;
                                            returnEffect.Timing.TriggerDelayTime = 0;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"添加最后一个形状返回动画失败", ex);
                        }

                        // The count in the message is the number of merged working shapes,
                        // including any whose step failed and was only logged.
                        InfoBox.ShowInfo($"成功为 {rangeCount} 个对象应用依次升起动画");
                    }
                    finally
                    {
                        try
                        {
                            // The visibility read before the work, or msoTrue if that read failed,
                            // is written back, and any failure is swallowed.
                            app.Visible = originalVisible;
                        }
                        catch { }

                        try
                        {
                            // Disposal runs after visibility is restored. Its failure is only
                            // logged, so an exception already leaving the try still reaches the
                            // outer catch.
                            compositeScope?.Dispose();
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("恢复动画虚拟组合选区失败", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the scope check and from the steps that are not caught
                    // locally end here, after the finally block has run, and the message box shows
                    // their text.
                    LogHelper.Error("应用依次升起动画失败", ex);
                    InfoBox.ShowInfo("应用动画失败: " + ex.Message);
                }
            });
        }
    }
}
