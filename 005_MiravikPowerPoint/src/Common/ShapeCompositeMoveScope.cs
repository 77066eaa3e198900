/*
 * Lets a PowerPoint shape selection move as one unit together with the unselected shapes that sit
 * inside each selected shape and above it in z-order. Create snapshots the selection and every
 * slide shape, then works through the selected shapes from largest area down, gathering the shapes
 * each contains. It either groups them through PowerPoint into a temporary group, or records a
 * virtual group when grouping is forced off, not allowed or rejected, and finally selects the
 * resulting working shapes. Callers resolve original names through the shared original-to-working
 * name map, and after moving roots must call ApplyVirtualGroupOffsets so virtual children follow.
 * Dispose ungroups the temporary groups in reverse order and reselects the original names, at most
 * once.
 */
using Miravik.Common;
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace Miravik.PowerPoint.Common
{
    /// <summary>
    /// 图形整体移动范围。可在操作期间把当前选中形状及其内部形状临时组合为一个宿主组合。
    ///
    /// 这里集中恢复选区，并兜底取消只临时生成的宿主组合。
    /// </summary>
    public sealed class ShapeCompositeMoveScope : IDisposable
    {
        /// <summary>
        /// One point of slack, used both as a margin on edges and centers and as a margin on the
        /// area comparison in IsInsideContainer.
        /// </summary>
        private const float ContainmentTolerance = 1f;

        /// <summary>
        /// Names of the groups that Create made with Shapes.Range(...).Group(); Restore ungroups
        /// them from last to first.
        /// </summary>
        private readonly List<string> _temporaryGroupNames = new List<string>();
        /// <summary>
        /// Root and child snapshots whose positions captured at Create time are the baseline that
        /// ApplyVirtualGroupOffsets measures movement from.
        /// </summary>
        private readonly List<VirtualGroup> _virtualGroups = new List<VirtualGroup>();
        /// <summary>
        /// Every named shape in the starting selection, including any not listed as a movable root.
        /// It keeps those shapes from being absorbed as candidates and is what Restore reselects.
        /// </summary>
        private readonly List<string> _originalSelectionNames = new List<string>();
        /// <summary>
        /// Maps an original shape name to the shape that now stands for it: the shape itself, its
        /// temporary group, or its virtual-group root. Names not in the map resolve to themselves.
        /// </summary>
        private readonly Dictionary<string, string> _workingShapeNamesByOriginalName = new Dictionary<string, string>(StringComparer.Ordinal);
        private Slide _slide;
        /// <summary>
        /// Makes Restore run at most once, whether it is reached from a failed Create, from
        /// Dispose, or both.
        /// </summary>
        private bool _isRestored;

        /// <summary>
        /// Becomes false only when Create throws, and ErrorMessage then holds the reason.
        /// </summary>
        public bool CanExecute { get; private set; } = true;

        public string ErrorMessage { get; private set; } = string.Empty;

        public bool HasCompositeShapes => _temporaryGroupNames.Count > 0 || _virtualGroups.Count > 0;

        public bool HasTemporaryGroups => _temporaryGroupNames.Count > 0;

        /// <summary>
        /// Always returns a scope. A missing window, a non-shape selection, an empty range or a
        /// missing slide return early with nothing recorded and CanExecute still true.
        /// </summary>
        public static ShapeCompositeMoveScope Create(
            Application application,
            IEnumerable<string> movableRootNames = null,
            bool forceVirtualGroups = false)
        {
            var scope = new ShapeCompositeMoveScope();
            try
            {
                Selection selection = application?.ActiveWindow?.Selection;
                if (selection == null ||
                    selection.Type != PpSelectionType.ppSelectionShapes)
                    return scope;

                if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out var shapeRange) ||
                    shapeRange.Count < 1)
                    return scope;

                // Early returns before this line leave _slide null, which turns Restore and every
                // lookup into a no-op.
                scope._slide = application.ActiveWindow.View.Slide;
                if (scope._slide == null)
                    return scope;

                // A null list makes every selected shape a root. Otherwise only listed non-blank
                // names count, so an empty list yields no roots while the selection is still
                // remembered for restoring.
                var movableRoots = movableRootNames == null
                    ? null
                    : new HashSet<string>(movableRootNames.Where(name => !string.IsNullOrWhiteSpace(name)), StringComparer.Ordinal);

                var selectedShapes = new List<ShapeSnapshot>();
                // PowerPoint collections are 1-based, hence the loop runs from 1 to Count.
                for (int i = 1; i <= shapeRange.Count; i++)
                {
                    Shape shape = shapeRange[i];
                    if (shape == null || string.IsNullOrEmpty(shape.Name))
                        continue;

                    scope._originalSelectionNames.Add(shape.Name);
                    // 启动后新增的兄弟图形不属于当前选区，不能被当作选区子节点吸附。
                    if (movableRoots == null || movableRoots.Contains(shape.Name))
                        selectedShapes.Add(ShapeSnapshot.Create(shape));
                }

                // All slide shapes, the selected ones included, are captured before any grouping,
                // so these coordinates are the pre-move baseline.
                var slideShapes = new List<ShapeSnapshot>();
                for (int i = 1; i <= scope._slide.Shapes.Count; i++)
                    slideShapes.Add(ShapeSnapshot.Create(scope._slide.Shapes[i]));

                var originalShapeNames = new HashSet<string>(scope._originalSelectionNames, StringComparer.Ordinal);
                // Stops a shape inside two selected containers from joining both. Because larger
                // areas are handled first, an icon inside both a 400x300 panel and a 100x80 card
                // joins the panel.
                var consumedNames = new HashSet<string>(StringComparer.Ordinal);
                var workingSelectionNames = new List<string>();

                // 先处理较大的图形，保证外层背景/面板能包含内部装饰和文字。
                foreach (ShapeSnapshot selectedShape in selectedShapes.OrderByDescending(shape => shape.Width * shape.Height))
                {
                    if (consumedNames.Contains(selectedShape.Name))
                        continue;

                    // Existing groups are moved as they are; nothing is absorbed into them and
                    // they are not marked consumed.
                    if (selectedShape.Type == MsoShapeType.msoGroup)
                    {
                        workingSelectionNames.Add(selectedShape.Name);
                        scope._workingShapeNamesByOriginalName[selectedShape.Name] = selectedShape.Name;
                        continue;
                    }

                    var members = new List<string> { selectedShape.Name };
                    // With forceVirtualGroups this starts false, so any root that finds members
                    // always takes the virtual-group path.
                    bool allMembersCanGroup = !forceVirtualGroups && CanTemporarilyGroup(selectedShape.Type);

                    foreach (ShapeSnapshot candidate in slideShapes)
                    {
                        // Skips the root itself, every originally selected shape, shapes already
                        // claimed by a larger root, and shapes that fail the containment test.
                        if (candidate == null ||
                            candidate.Name == selectedShape.Name ||
                            originalShapeNames.Contains(candidate.Name) ||
                            consumedNames.Contains(candidate.Name) ||
                            !IsInsideContainer(selectedShape, candidate))
                            continue;

                        members.Add(candidate.Name);
                        // A single member of a type that cannot be grouped turns the whole set
                        // into a virtual group.
                        allMembersCanGroup = allMembersCanGroup && CanTemporarilyGroup(candidate.Type);
                    }

                    if (members.Count == 1)
                    {
                        // 没有内部成员，直接移动原形状即可。
                        workingSelectionNames.Add(selectedShape.Name);
                        scope._workingShapeNamesByOriginalName[selectedShape.Name] = selectedShape.Name;
                    }
                    else
                    {
                        try
                        {
                            // Throwing sends the forced and unsupported cases into the same
                            // fallback and log line as a real host rejection.
                            if (!allMembersCanGroup)
                                throw new InvalidOperationException("包含宿主不支持临时组合的对象");

                            // Grouping gives the members a new group name, so every member name is
                            // mapped to that group and a lookup by any of them returns the group.
                            Shape temporaryGroup = scope._slide.Shapes.Range(members.ToArray()).Group();
                            scope._temporaryGroupNames.Add(temporaryGroup.Name);
                            workingSelectionNames.Add(temporaryGroup.Name);
                            foreach (string memberName in members)
                                scope._workingShapeNamesByOriginalName[memberName] = temporaryGroup.Name;
                        }
                        catch (Exception groupException)
                        {
                            // 宿主拒绝组合时改用虚拟组合记录根图形及其内部图形。
                            var memberNameSet = new HashSet<string>(members, StringComparer.Ordinal);
                            // Children come from the snapshots taken before grouping was tried, so
                            // their Left and Top are the offset baseline.
                            var children = slideShapes
                                .Where(shape => shape.Name != selectedShape.Name && memberNameSet.Contains(shape.Name))
                                .ToList();
                            scope._virtualGroups.Add(new VirtualGroup(selectedShape, children));
                            // Only the root is selected; children follow it through
                            // ApplyVirtualGroupOffsets rather than through the host.
                            workingSelectionNames.Add(selectedShape.Name);
                            foreach (string memberName in members)
                                scope._workingShapeNamesByOriginalName[memberName] = selectedShape.Name;
                            LogHelper.Info($"[ShapeCompositeMoveScope] 临时组合被宿主拒绝，已切换为虚拟组合：root={selectedShape.Name}，members={members.Count}，reason={groupException.Message}");
                        }

                        // Members are claimed only when a group, temporary or virtual, was formed.
                        foreach (string memberName in members)
                            consumedNames.Add(memberName);
                    }
                }

                // Replaces the user's selection with the working shapes so that the host moves
                // groups and roots.
                SelectShapes(scope._slide, workingSelectionNames);
                return scope;
            }
            catch (Exception ex)
            {
                // Any failure marks the scope unusable, and Restore ungroups whatever was already
                // created and reselects the originals.
                scope.CanExecute = false;
                scope.ErrorMessage = "无法读取当前图形选区：" + ex.Message;
                LogHelper.Error("准备图形整体移动失败", ex);
                scope.Restore();
                return scope;
            }
        }

        /// <summary>
        /// Names with no mapping fall back to themselves. Returns null when there is no slide, the
        /// name is blank, or the host lookup throws; the failure is logged.
        /// </summary>
        public Shape GetWorkingShape(string originalShapeName)
        {
            if (_slide == null || string.IsNullOrWhiteSpace(originalShapeName))
                return null;

            try
            {
                if (!_workingShapeNamesByOriginalName.TryGetValue(originalShapeName, out string workingShapeName))
                    workingShapeName = originalShapeName;

                return _slide.Shapes[workingShapeName];
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取整体移动目标失败", ex);
                return null;
            }
        }

        /// <summary>
        /// 获取某个节点应参与动画的全部 shape。临时宿主组合会自动包含组合内部所有形状；
        /// 虚拟组合则包含当前吸附到该节点下的启动后内部形状。
        /// </summary>
        public List<Shape> GetVirtualGroupMemberShapes(string originalShapeName)
        {
            var resultList = new List<Shape>();

            if (_slide == null || string.IsNullOrWhiteSpace(originalShapeName))
                return resultList;

            if (!_workingShapeNamesByOriginalName.TryGetValue(originalShapeName, out string rootName))
            {
                rootName = originalShapeName;
            }

            var group = _virtualGroups.FirstOrDefault(g => g.Root.Name == rootName);

            if (group == null)
            {
                var singleShape = GetWorkingShape(originalShapeName);
                if (singleShape != null)
                    resultList.Add(singleShape);

                return resultList;
            }

            var shapeNames = new List<string>
            {
                group.Root.Name
            };

            shapeNames.AddRange(group.Children.Select(child => child.Name));

            foreach (string shapeName in shapeNames)
            {
                try
                {
                    var shape = _slide.Shapes[shapeName];
                    if (shape != null)
                        resultList.Add(shape);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("获取虚拟组合动画成员失败", ex);
                }
            }

            return resultList;
        }

        /// <summary>
        /// 按根图形当前位移同步虚拟组合内部元素的位置。
        /// </summary>
        public void ApplyVirtualGroupOffsets()
        {
            if (_slide == null)
                return;

            foreach (var group in _virtualGroups)
            {
                try
                {
                    Shape root = _slide.Shapes[group.Root.Name];
                    float deltaLeft = root.Left - group.Root.Left;
                    float deltaTop = root.Top - group.Root.Top;
                    foreach (ShapeSnapshot child in group.Children)
                    {
                        Shape shape = _slide.Shapes[child.Name];
                        shape.Left = child.Left + deltaLeft;
                        shape.Top = child.Top + deltaTop;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("同步虚拟组合内部元素失败", ex);
                }
            }
        }

        public void Dispose()
        {
            Restore();
        }

        /// <summary>
        /// Ungrouping comes before reselecting because the original member names exist again only
        /// once their temporary groups are dissolved.
        /// </summary>
        private void Restore()
        {
            if (_isRestored || _slide == null)
                return;

            _isRestored = true;

            // 兜底解散仍存在的临时宿主组合。
            for (int i = _temporaryGroupNames.Count - 1; i >= 0; i--)
            {
                try
                {
                    _slide.Shapes[_temporaryGroupNames[i]].Ungroup();
                }
                catch (Exception ex)
                {
                    LogHelper.Error("恢复临时组合失败", ex);
                }
            }

            // SelectShapes skips names that no longer resolve, so a deleted original does not
            // block the rest.
            if (_originalSelectionNames.Count > 0)
                SelectShapes(_slide, _originalSelectionNames);
        }

        /// <summary>
        /// Tables, SmartArt, charts and embedded or linked OLE objects are excluded from temporary
        /// grouping.
        /// </summary>
        private static bool CanTemporarilyGroup(MsoShapeType shapeType)
        {
            return shapeType != MsoShapeType.msoTable
                && shapeType != MsoShapeType.msoSmartArt
                && shapeType != MsoShapeType.msoChart
                && shapeType != MsoShapeType.msoEmbeddedOLEObject
                && shapeType != MsoShapeType.msoLinkedOLEObject;
        }

        /// <summary>
        /// 只吸附完全或中心点位于父图形范围内、且 Z 序在父图形上的图形。
        /// 允许内部图形稍微超出父容器。
        /// </summary>
        private static bool IsInsideContainer(ShapeSnapshot container, ShapeSnapshot candidate)
        {
            if (candidate.ZOrderPosition <= container.ZOrderPosition)
                return false;

            // Here the tolerance is compared against area, so a candidate of equal size still
            // passes.
            if (candidate.Width * candidate.Height > container.Width * container.Height + ContainmentTolerance)
                return false;

            float candidateRight = candidate.Left + candidate.Width;
            float candidateBottom = candidate.Top + candidate.Height;
            float containerRight = container.Left + container.Width;
            float containerBottom = container.Top + container.Height;

            if (candidate.Left >= container.Left - ContainmentTolerance &&
                candidate.Top >= container.Top - ContainmentTolerance &&
                candidateRight <= containerRight + ContainmentTolerance &&
                candidateBottom <= containerBottom + ContainmentTolerance)
                return true;

            float centerX = candidate.Left + candidate.Width / 2f;
            float centerY = candidate.Top + candidate.Height / 2f;
            return centerX >= container.Left - ContainmentTolerance &&
                   centerX <= containerRight + ContainmentTolerance &&
                   centerY >= container.Top - ContainmentTolerance &&
                   centerY <= containerBottom + ContainmentTolerance;
        }

        /// <summary>
        /// The first name that resolves replaces the selection and later ones are added to it;
        /// duplicates are dropped. Failures are logged as warnings and skipped, so a missing first
        /// name lets the next one do the replacing. If none resolve, the current selection is left
        /// unchanged.
        /// </summary>
        private static void SelectShapes(Slide slide, IEnumerable<string> shapeNames)
        {
            var firstSelectableName = false;
            foreach (string shapeName in shapeNames.Distinct())
            {
                try
                {
                    if (slide.Shapes[shapeName] == null)
                        continue;

                    bool replace = !firstSelectableName;
                    slide.Shapes[shapeName].Select(replace ? MsoTriState.msoTrue : MsoTriState.msoFalse);
                    firstSelectableName = true;
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("恢复图形选区时跳过失效形状 " + shapeName + "：" + ex.Message);
                }
            }
        }

        private sealed class VirtualGroup
        {
            public VirtualGroup(ShapeSnapshot root, List<ShapeSnapshot> children)
            {
                Root = root;
                Children = children;
            }

            public ShapeSnapshot Root { get; }

            public List<ShapeSnapshot> Children { get; }
        }

        /// <summary>
        /// Values are read once at creation and do not follow later moves of the shape.
        /// </summary>
        private sealed class ShapeSnapshot
        {
            public string Name { get; private set; }

            public MsoShapeType Type { get; private set; }

            public float Left { get; private set; }

            public float Top { get; private set; }

            public float Width { get; private set; }

            public float Height { get; private set; }

            public int ZOrderPosition { get; private set; }

            public static ShapeSnapshot Create(Shape shape)
            {
                return new ShapeSnapshot
                {
                    Name = shape.Name,
                    Type = shape.Type,
                    Left = shape.Left,
                    Top = shape.Top,
                    Width = shape.Width,
                    Height = shape.Height,
                    ZOrderPosition = shape.ZOrderPosition
                };
            }
        }
    }
}
