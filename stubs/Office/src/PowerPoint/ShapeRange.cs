// Stands in for Microsoft PowerPoint's interop ShapeRange (PowerPoint is a Windows host program that is not
// available here): several shapes handled at once. Reading a property gives the first shape's value,
// writing it sets every shape's; Align, Distribute, Group and the rest work on all of them together.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public partial class ShapeRange : IEnumerable
    {
        internal readonly List<Shape> List;

        internal ShapeRange(List<Shape> shapes) { List = shapes; }

        public int Count => List.Count;

        [IndexerName("_Default")]
        public Shape this[object Index] => Item(Index);

        public Shape Item(object Index) => Shapes.Find(List, Index);

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();

        private Shape First => List.Count > 0 ? List[0] : throw new COMException("形状区域为空。");

        public Application Application => First.Application;
        public dynamic Parent => First.Parent;
        public string Name { get => First.Name; set => List.ForEach(s => s.Name = value); }
        public int Id => First.Id;
        public MsoShapeType Type => List.Select(s => s.Type).Distinct().Count() == 1 ? First.Type : MsoShapeType.msoShapeTypeMixed;
        public MsoAutoShapeType AutoShapeType { get => First.AutoShapeType; set => List.ForEach(s => s.AutoShapeType = value); }
        public float Left { get => First.Left; set => List.ForEach(s => s.Left = value); }
        public float Top { get => First.Top; set => List.ForEach(s => s.Top = value); }
        public float Width { get => First.Width; set => List.ForEach(s => s.Width = value); }
        public float Height { get => First.Height; set => List.ForEach(s => s.Height = value); }
        public float Rotation { get => First.Rotation; set => List.ForEach(s => s.Rotation = value); }
        public MsoTriState Visible { get => First.Visible; set => List.ForEach(s => s.Visible = value); }
        public MsoTriState LockAspectRatio { get => First.LockAspectRatio; set => List.ForEach(s => s.LockAspectRatio = value); }
        public MsoTriState HorizontalFlip => First.HorizontalFlip;
        public MsoTriState VerticalFlip => First.VerticalFlip;
        public string AlternativeText { get => First.AlternativeText; set => List.ForEach(s => s.AlternativeText = value); }
        public int ZOrderPosition => First.ZOrderPosition;
        public Tags Tags => First.Tags;
        public ActionSettings ActionSettings => First.ActionSettings;
        public Adjustments Adjustments => First.Adjustments;
        public ShapeNodes Nodes => First.Nodes;
        public dynamic Vertices => First.Vertices;

        public FillFormat Fill => new FillFormat(List.Select(s => s.FillD).ToList());
        public LineFormat Line => new LineFormat(List.Select(s => s.LineD).ToList());
        public ShadowFormat Shadow => new ShadowFormat(List.Select(s => s.ShadowD).ToList());
        public ThreeDFormat ThreeD => new ThreeDFormat(List.Select(s => s.ThreeDD).ToList());
        public PictureFormat PictureFormat => First.PictureFormat;
        public MsoTriState HasTextFrame => List.All(s => s.HasTextFrame == MsoTriState.msoTrue) ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public TextFrame TextFrame => First.TextFrame;
        public TextFrame2 TextFrame2 => First.TextFrame2;
        public MsoTriState HasTable => First.HasTable;
        public Table Table => First.Table;
        public MsoTriState HasChart => First.HasChart;
        public Chart Chart => First.Chart;
        /// <summary>
        /// Always msoFalse in this stub, unlike PowerPoint, where HasSmartArt reports msoTrue when
        /// the shape holds a SmartArt graphic.
        /// </summary>
        public MsoTriState HasSmartArt => MsoTriState.msoFalse;
        public GroupShapes GroupItems => First.GroupItems;
        public Shape ParentGroup => First.ParentGroup;
        public MsoTriState Child => First.Child;
        public PlaceholderFormat PlaceholderFormat => First.PlaceholderFormat;
        public PpMediaType MediaType => First.MediaType;

        public void Select(MsoTriState Replace = MsoTriState.msoTrue)
        {
            if (List.Count > 0) First.Tree.Presentation?.Window?.SelectShapes(List, Replace != MsoTriState.msoFalse);
        }

        public void Delete() => List.ToList().ForEach(s => s.Delete());
        public void ZOrder(MsoZOrderCmd ZOrderCmd) => (ZOrderCmd == MsoZOrderCmd.msoSendToBack || ZOrderCmd == MsoZOrderCmd.msoBringForward ? Enumerable.Reverse(List) : List).ToList().ForEach(s => s.ZOrder(ZOrderCmd));
        public void IncrementLeft(float Increment) => List.ForEach(s => s.IncrementLeft(Increment));
        public void IncrementTop(float Increment) => List.ForEach(s => s.IncrementTop(Increment));
        public void IncrementRotation(float Increment) => List.ForEach(s => s.IncrementRotation(Increment));
        public void ScaleWidth(float Factor, MsoTriState RelativeToOriginalSize, MsoScaleFrom fScale = MsoScaleFrom.msoScaleFromTopLeft) => List.ForEach(s => s.ScaleWidth(Factor, RelativeToOriginalSize, fScale));
        public void ScaleHeight(float Factor, MsoTriState RelativeToOriginalSize, MsoScaleFrom fScale = MsoScaleFrom.msoScaleFromTopLeft) => List.ForEach(s => s.ScaleHeight(Factor, RelativeToOriginalSize, fScale));
        public void Flip(MsoFlipCmd FlipCmd) => List.ForEach(s => s.Flip(FlipCmd));
        public void PickUp() => First.PickUp();
        public void Apply() => List.ForEach(s => s.Apply());

        public ShapeRange Duplicate() => new ShapeRange(List.SelectMany(s => s.Duplicate().List).ToList());

        /// <summary>
        /// Puts the shapes on the application's own in-memory clipboard, unlike PowerPoint, which
        /// places copied shapes on the Windows clipboard, where other programs can read them.
        /// </summary>
        public void Copy() => First.Application?.SetShapeClipboard(List);

        public void Cut()
        {
            Copy();
            Delete();
        }

        /// <summary>Groups the shapes (all on one slide, top level) into a new group where the frontmost of them was.</summary>
        public Shape Group()
        {
            if (List.Count < 2) throw new COMException("组合需要至少两个形状。");
            ShapeTree tree = First.Tree;
            List<Shape> container = First.ContainerList;
            var members = List.OrderBy(s => container.IndexOf(s)).ToList();
            int at = container.IndexOf(members[members.Count - 1]) - (members.Count - 1);
            var group = new Shape(tree, MsoShapeType.msoGroup, 0, 0, 0, 0, "组合") { Children = members };
            group.FillD.Visible = false;
            group.LineD.Visible = false;
            foreach (Shape m in members)
            {
                container.Remove(m);
                m.GroupShape = group;
            }
            group.GroupShape = First.GroupShape == null ? null : members[0].GroupShape;
            container.Insert(Math.Max(0, Math.Min(at, container.Count)), group);
            return group;
        }

        /// <summary>
        /// Builds a new group from the current range in this stub, unlike PowerPoint's Regroup,
        /// which restores the group these shapes belonged to before they were ungrouped.
        /// </summary>
        public Shape Regroup() => Group();

        public ShapeRange Ungroup() => new ShapeRange(List.SelectMany(s => s.Ungroup().List).ToList());

        /// <summary>Aligns the shapes to each other's edges, or to the slide when RelativeTo is true.</summary>
        public void Align(MsoAlignCmd AlignCmd, MsoTriState RelativeTo)
        {
            float left, top, right, bottom;
            if (RelativeTo == MsoTriState.msoTrue)
            {
                PageSetup page = First.Tree.Presentation.PageSetup;
                left = 0; top = 0; right = page.SlideWidth; bottom = page.SlideHeight;
            }
            else
            {
                left = List.Min(s => s.Left); top = List.Min(s => s.Top);
                right = List.Max(s => s.Left + s.Width); bottom = List.Max(s => s.Top + s.Height);
            }
            foreach (Shape s in List)
            {
                switch (AlignCmd)
                {
                    case MsoAlignCmd.msoAlignLefts: s.Left = left; break;
                    case MsoAlignCmd.msoAlignRights: s.Left = right - s.Width; break;
                    case MsoAlignCmd.msoAlignCenters: s.Left = (left + right) / 2 - s.Width / 2; break;
                    case MsoAlignCmd.msoAlignTops: s.Top = top; break;
                    case MsoAlignCmd.msoAlignBottoms: s.Top = bottom - s.Height; break;
                    case MsoAlignCmd.msoAlignMiddles: s.Top = (top + bottom) / 2 - s.Height / 2; break;
                }
            }
        }

        /// <summary>Spaces the shapes evenly between the outermost two (or across the slide).</summary>
        public void Distribute(MsoDistributeCmd DistributeCmd, MsoTriState RelativeTo)
        {
            bool horizontal = DistributeCmd == MsoDistributeCmd.msoDistributeHorizontally;
            var ordered = List.OrderBy(s => horizontal ? s.Left : s.Top).ToList();
            if (ordered.Count < 2) return;
            PageSetup page = First.Tree.Presentation.PageSetup;
            float start = RelativeTo == MsoTriState.msoTrue ? 0 : horizontal ? ordered[0].Left : ordered[0].Top;
            float end = RelativeTo == MsoTriState.msoTrue ? (horizontal ? page.SlideWidth : page.SlideHeight)
                : ordered.Max(s => horizontal ? s.Left + s.Width : s.Top + s.Height);
            float total = ordered.Sum(s => horizontal ? s.Width : s.Height);
            float gap = (end - start - total) / (ordered.Count - (RelativeTo == MsoTriState.msoTrue ? -1 : 1));
            float at = start + (RelativeTo == MsoTriState.msoTrue ? gap : 0);
            foreach (Shape s in ordered)
            {
                if (horizontal) { s.Left = at; at += s.Width + gap; }
                else { s.Top = at; at += s.Height + gap; }
            }
        }

        /// <summary>Writes one picture of all the shapes together.</summary>
        public void Export(string PathName, PpShapeFormat Filter, int ScaleWidth = 0, int ScaleHeight = 0, PpExportMode ExportMode = PpExportMode.ppRelativeToSlide)
        {
            SlideRenderer.ExportShapes(List, PathName, SlideRenderer.FormatOf(Filter), ScaleWidth, ScaleHeight);
        }
    }
}
