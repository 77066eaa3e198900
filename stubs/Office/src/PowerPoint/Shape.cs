// Stands in for Microsoft PowerPoint's interop Shape (PowerPoint is a Windows host program that is not
// available here): a shape on a slide, layout or master, or inside a group, with its name, id, kind,
// position, size, rotation, flips, fill, line, shadow, 3-D, text, picture, table, chart, nodes and tags,
// all kept in memory. A group's position and size are those of its members; moving or sizing the group
// moves or sizes them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    /// <summary>The shapes of one slide, layout, master or notes page, in z-order (first = back).</summary>
    internal sealed class ShapeTree
    {
        internal readonly List<Shape> Items = new List<Shape>();
        private int _nextId = 2;

        internal ShapeTree(object owner, Presentation presentation)
        {
            Owner = owner;
            Presentation = presentation;
        }

        internal object Owner { get; }
        internal Presentation Presentation { get; set; }
        internal Application Application => Presentation?.Application;
        internal Slide Slide => Owner as Slide;
        internal int NextId() => _nextId++;

        /// <summary>Every shape, group members after their group.</summary>
        internal IEnumerable<Shape> All() => Items.SelectMany(s => new[] { s }.Concat(s.Descendants()));

        /// <summary>A default name as PowerPoint gives one: kind and a number ("矩形 3").</summary>
        internal string DefaultName(string kind, int id) => kind + " " + (id - 1);
    }

    public partial class Shape
    {
        internal ShapeTree Tree;
        internal Shape GroupShape;
        internal List<Shape> Children;
        internal TextBody Body;
        internal FillData FillD = new FillData();
        internal LineData LineD = new LineData();
        internal ShadowData ShadowD = new ShadowData();
        internal ThreeDData ThreeDD = new ThreeDData();
        internal PictureData Picture = new PictureData();
        internal byte[] PictureBytes;
        internal List<NodeData> NodeList = new List<NodeData>();
        internal List<float> AdjustmentValues = new List<float>();
        internal TableData TableD;
        internal Chart ChartObject;
        internal PpPlaceholderType? PlaceholderKind;
        internal string MediaFile;
        internal PpMediaType MediaKind = PpMediaType.ppMediaTypeOther;
        private float _left, _top, _width, _height;
        private TextFrame _textFrame;
        private TextFrame2 _textFrame2;
        private readonly Tags _tags = new Tags();
        private ActionSettings _actions;

        /// <summary>A shape of a tree; a background (counted false) takes no id, so the first shape is "矩形 1" with id 2 as in PowerPoint.</summary>
        internal Shape(ShapeTree tree, MsoShapeType type, float left, float top, float width, float height, string kind, bool counted = true)
        {
            Tree = tree;
            Type = type;
            _left = left; _top = top; _width = width; _height = height;
            Id = counted ? tree.NextId() : 0;
            Name = counted ? tree.DefaultName(kind, Id) : kind;
        }

        public int Id { get; internal set; }
        public int ID => Id;
        public string Name { get; set; }
        public MsoShapeType Type { get; internal set; }
        public MsoAutoShapeType AutoShapeType { get; set; } = MsoAutoShapeType.msoShapeMixed;
        public float Rotation { get; set; }
        public MsoTriState HorizontalFlip { get; internal set; } = MsoTriState.msoFalse;
        public MsoTriState VerticalFlip { get; internal set; } = MsoTriState.msoFalse;
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public MsoTriState LockAspectRatio { get; set; } = MsoTriState.msoFalse;
        public string AlternativeText { get; set; } = "";
        public string Title { get; set; } = "";
        public Application Application => Tree.Application;
        public dynamic Parent => (object)GroupShape ?? Tree.Owner;
        public Tags Tags => _tags;
        public ActionSettings ActionSettings => _actions ?? (_actions = new ActionSettings());

        public float Left
        {
            get => Children != null ? Children.Min(c => c.Left) : _left;
            set
            {
                if (Children != null) { float dx = value - Left; Children.ForEach(c => c.Left += dx); }
                else _left = value;
            }
        }

        public float Top
        {
            get => Children != null ? Children.Min(c => c.Top) : _top;
            set
            {
                if (Children != null) { float dy = value - Top; Children.ForEach(c => c.Top += dy); }
                else _top = value;
            }
        }

        public float Width
        {
            get => Children != null ? Children.Max(c => c.Left + c.Width) - Left : _width;
            set
            {
                if (Children != null)
                {
                    float left = Left, old = Width, k = old == 0 ? 1 : value / old;
                    Children.ForEach(c => { c.Left = left + (c.Left - left) * k; c.Width *= k; });
                }
                else
                {
                    if (LockAspectRatio == MsoTriState.msoTrue && _width > 0) _height *= value / _width;
                    _width = value;
                    TableD?.ScaleColumns(value);
                }
            }
        }

        public float Height
        {
            get => Children != null ? Children.Max(c => c.Top + c.Height) - Top : _height;
            set
            {
                if (Children != null)
                {
                    float top = Top, old = Height, k = old == 0 ? 1 : value / old;
                    Children.ForEach(c => { c.Top = top + (c.Top - top) * k; c.Height *= k; });
                }
                else
                {
                    if (LockAspectRatio == MsoTriState.msoTrue && _height > 0) _width *= value / _height;
                    _height = value;
                    TableD?.ScaleRows(value);
                }
            }
        }

        internal void SetBounds(float left, float top, float width, float height)
        {
            _left = left; _top = top; _width = width; _height = height;
        }

        public FillFormat Fill => new FillFormat(new List<FillData> { FillD });
        public LineFormat Line => new LineFormat(new List<LineData> { LineD });
        public ShadowFormat Shadow => new ShadowFormat(new List<ShadowData> { ShadowD });
        public ThreeDFormat ThreeD => new ThreeDFormat(new List<ThreeDData> { ThreeDD });
        public PictureFormat PictureFormat => new PictureFormat(this);
        public ShapeNodes Nodes => new ShapeNodes(this);
        public Adjustments Adjustments => new Adjustments(AdjustmentValues);

        public MsoTriState HasTextFrame => Body != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public TextFrame TextFrame => Body != null ? _textFrame ?? (_textFrame = new TextFrame(this, Body)) : throw new COMException("此形状没有文本框: " + Name);

        public TextFrame2 TextFrame2 => Body != null
            ? _textFrame2 ?? (_textFrame2 = new TextFrame2(() => Body.Text, t => Body.SetText(t), Body))
            : throw new COMException("此形状没有文本框: " + Name);

        public MsoTriState HasTable => TableD != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public Table Table => TableD != null ? new Table(this) : throw new COMException("此形状不是表格: " + Name);
        public MsoTriState HasChart => ChartObject != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public Chart Chart => ChartObject ?? throw new COMException("此形状不是图表: " + Name);
        /// <summary>
        /// HasSmartArt is fixed at msoFalse in this stub, and SmartArt on the next line always
        /// throws, so no shape ever reports SmartArt, unlike PowerPoint, which gives msoTrue and
        /// the SmartArt object for a SmartArt graphic.
        /// </summary>
        public MsoTriState HasSmartArt => MsoTriState.msoFalse;
        public SmartArt SmartArt => throw new COMException("此形状不是 SmartArt: " + Name);

        public GroupShapes GroupItems => Children != null ? new GroupShapes(this) : throw new COMException("此形状不是组合: " + Name);
        public Shape ParentGroup => GroupShape ?? throw new COMException("此形状不在组合中: " + Name);
        public MsoTriState Child => GroupShape != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public PlaceholderFormat PlaceholderFormat => PlaceholderKind.HasValue ? new PlaceholderFormat(this) : throw new COMException("此形状不是占位符: " + Name);

        public PpMediaType MediaType => Type == MsoShapeType.msoMedia ? MediaKind : throw new COMException("此形状不是媒体: " + Name);

        /// <summary>Vertices of a freeform as a 1-based [n, 2] array (x, y).</summary>
        public dynamic Vertices
        {
            get
            {
                var v = (float[,])Array.CreateInstance(typeof(float), new[] { NodeList.Count, 2 }, new[] { 1, 1 });
                for (int i = 0; i < NodeList.Count; i++) { v[i + 1, 1] = NodeList[i].X; v[i + 1, 2] = NodeList[i].Y; }
                return v;
            }
        }

        /// <summary>1-based place in the z-order of its slide (members count inside their group).</summary>
        public int ZOrderPosition => ContainerList.IndexOf(this) + 1;

        internal List<Shape> ContainerList => GroupShape?.Children ?? Tree.Items;

        internal IEnumerable<Shape> Descendants() => Children == null ? Enumerable.Empty<Shape>() : Children.SelectMany(c => new[] { c }.Concat(c.Descendants()));

        public void Delete()
        {
            ContainerList.Remove(this);
            if (GroupShape != null && GroupShape.Children.Count == 0) GroupShape.Delete();
            Tree.Presentation?.ForgetShape(this);
        }

        public void Select(MsoTriState Replace = MsoTriState.msoTrue)
        {
            Tree.Presentation?.Window?.SelectShapes(new[] { this }, Replace != MsoTriState.msoFalse);
        }

        public void ZOrder(MsoZOrderCmd ZOrderCmd)
        {
            List<Shape> list = ContainerList;
            int at = list.IndexOf(this);
            list.RemoveAt(at);
            switch (ZOrderCmd)
            {
                case MsoZOrderCmd.msoSendToBack: list.Insert(0, this); break;
                case MsoZOrderCmd.msoBringForward: list.Insert(Math.Min(list.Count, at + 1), this); break;
                case MsoZOrderCmd.msoSendBackward: list.Insert(Math.Max(0, at - 1), this); break;
                default: list.Add(this); break;
            }
        }

        public void IncrementLeft(float Increment) => Left += Increment;
        public void IncrementTop(float Increment) => Top += Increment;
        public void IncrementRotation(float Increment) => Rotation = (((Rotation + Increment) % 360) + 360) % 360;

        public void ScaleWidth(float Factor, MsoTriState RelativeToOriginalSize, MsoScaleFrom fScale = MsoScaleFrom.msoScaleFromTopLeft)
        {
            // With RelativeToOriginalSize set to msoTrue on a shape that is not a picture, this
            // stub scales from the current size instead, whereas PowerPoint allows msoTrue only
            // for pictures and OLE objects; the same holds for ScaleHeight below.
            float old = Width, w = RelativeToOriginalSize == MsoTriState.msoTrue && Type == MsoShapeType.msoPicture ? NativeSize().Width * Factor : old * Factor;
            Width = w;
            if (fScale == MsoScaleFrom.msoScaleFromMiddle) Left -= (w - old) / 2;
            else if (fScale == MsoScaleFrom.msoScaleFromBottomRight) Left -= w - old;
        }

        public void ScaleHeight(float Factor, MsoTriState RelativeToOriginalSize, MsoScaleFrom fScale = MsoScaleFrom.msoScaleFromTopLeft)
        {
            float old = Height, h = RelativeToOriginalSize == MsoTriState.msoTrue && Type == MsoShapeType.msoPicture ? NativeSize().Height * Factor : old * Factor;
            Height = h;
            if (fScale == MsoScaleFrom.msoScaleFromMiddle) Top -= (h - old) / 2;
            else if (fScale == MsoScaleFrom.msoScaleFromBottomRight) Top -= h - old;
        }

        /// <summary>The picture's own size in points (pixels at its resolution).</summary>
        internal SizeF NativeSize()
        {
            if (PictureBytes == null) return new SizeF(Width, Height);
            using (var ms = new System.IO.MemoryStream(PictureBytes))
            using (var img = Image.FromStream(ms))
            {
                float dx = img.HorizontalResolution > 0 ? img.HorizontalResolution : 96, dy = img.VerticalResolution > 0 ? img.VerticalResolution : 96;
                return new SizeF(img.Width * 72f / dx, img.Height * 72f / dy);
            }
        }

        public void Flip(MsoFlipCmd FlipCmd)
        {
            if (FlipCmd == MsoFlipCmd.msoFlipHorizontal) HorizontalFlip = HorizontalFlip == MsoTriState.msoTrue ? MsoTriState.msoFalse : MsoTriState.msoTrue;
            else VerticalFlip = VerticalFlip == MsoTriState.msoTrue ? MsoTriState.msoFalse : MsoTriState.msoTrue;
            if (Children != null) MirrorChildren(FlipCmd);
        }

        private void MirrorChildren(MsoFlipCmd cmd)
        {
            float left = Left, top = Top, right = left + Width, bottom = top + Height;
            foreach (Shape c in Children)
            {
                if (cmd == MsoFlipCmd.msoFlipHorizontal) c.Left = left + (right - (c.Left + c.Width));
                else c.Top = top + (bottom - (c.Top + c.Height));
                c.Flip(cmd);
            }
        }

        /// <summary>A copy on the same slide, slightly offset, in front of everything (as Ctrl+D).</summary>
        public ShapeRange Duplicate()
        {
            Shape copy = CloneInto(Tree, null);
            // A default name ("图片 9") is made afresh from the copy's id, as PowerPoint does; a name given by hand stays.
            string number = " " + (Id - 1);
            if (Id > 0 && Name.EndsWith(number)) copy.Name = Tree.DefaultName(Name.Substring(0, Name.Length - number.Length), copy.Id);
            copy.Left = Left + 10;
            copy.Top = Top + 10;
            ContainerList.Add(copy);
            if (GroupShape != null) copy.GroupShape = GroupShape;
            return new ShapeRange(new List<Shape> { copy });
        }

        public void Copy() => Application?.SetShapeClipboard(new[] { this });

        public void Cut()
        {
            Copy();
            Delete();
        }

        /// <summary>Format painter: keeps this shape's fill, line, shadow, 3-D and text font for Apply.</summary>
        public void PickUp() => Application?.SetPickedUpFormat(this);

        public void Apply() => Application?.ApplyPickedUpFormat(this);

        public ShapeRange Ungroup()
        {
            if (Children == null) throw new COMException("此形状不是组合: " + Name);
            List<Shape> list = ContainerList;
            int at = list.IndexOf(this);
            list.Remove(this);
            foreach (Shape c in Children) c.GroupShape = GroupShape;
            list.InsertRange(Math.Max(0, at), Children);
            var members = Children.ToList();
            Children = null;
            return new ShapeRange(members);
        }

        /// <summary>Writes a picture of the shape alone (PNG, JPG, BMP or GIF) at its size in points, or the size given.</summary>
        public void Export(string PathName, PpShapeFormat Filter, int ScaleWidth = 0, int ScaleHeight = 0, PpExportMode ExportMode = PpExportMode.ppRelativeToSlide)
        {
            SlideRenderer.ExportShapes(new[] { this }, PathName, SlideRenderer.FormatOf(Filter), ScaleWidth, ScaleHeight);
        }

        /// <summary>Makes the shape a freeform of its outline (once), so its vertices can be edited.</summary>
        internal void ConvertToFreeform()
        {
            if (Type == MsoShapeType.msoFreeform) return;
            NodeList.Clear();
            foreach (PointF p in SlideRenderer.Outline(this)) NodeList.Add(new NodeData { X = p.X, Y = p.Y });
            if (NodeList.Count > 0) NodeList.Add(new NodeData { X = NodeList[0].X, Y = NodeList[0].Y });
            Type = MsoShapeType.msoFreeform;
            AutoShapeType = MsoAutoShapeType.msoShapeNotPrimitive;
        }

        /// <summary>A freeform's frame is the box around its vertices.</summary>
        internal void FitToNodes()
        {
            if (NodeList.Count == 0) return;
            float x1 = NodeList.Min(n => n.X), y1 = NodeList.Min(n => n.Y);
            SetBounds(x1, y1, NodeList.Max(n => n.X) - x1, NodeList.Max(n => n.Y) - y1);
        }

        /// <summary>A deep copy into another shape tree (another slide, or the clipboard).</summary>
        internal Shape CloneInto(ShapeTree tree, string name)
        {
            var c = (Shape)MemberwiseClone();
            c.Tree = tree;
            c.GroupShape = null;
            c.Id = Id == 0 ? 0 : tree.NextId();
            c.Name = name ?? Name;
            c.Body = Body?.Clone();
            c._textFrame = null;
            c._textFrame2 = null;
            if (_textFrame != null) c.TextFrame.CopyLayoutFrom(_textFrame);
            c.FillD = FillD.Clone();
            c.LineD = LineD.Clone();
            c.ShadowD = ShadowD.Clone();
            c.ThreeDD = ThreeDD.Clone();
            c.Picture = Picture.Clone();
            c.NodeList = NodeList.Select(n => new NodeData { X = n.X, Y = n.Y, Segment = n.Segment, Editing = n.Editing }).ToList();
            c.AdjustmentValues = AdjustmentValues.ToList();
            c.TableD = TableD?.Clone(c);
            c.ChartObject = ChartObject?.CloneFor(c);
            c._actions = null;
            var tags = new Tags();
            tags.CopyFrom(_tags);
            typeof(Shape).GetField("_tags", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(c, tags);
            if (Children != null)
            {
                c.Children = Children.Select(ch => ch.CloneInto(tree, null)).ToList();
                c.Children.ForEach(ch => ch.GroupShape = c);
            }
            return c;
        }

        /// <summary>What kind of shape it is, in words (for the host's display).</summary>
        internal string KindName()
        {
            switch (Type)
            {
                case MsoShapeType.msoAutoShape: return "自选图形(" + AutoShapeType.ToString().Replace("msoShape", "") + ")";
                case MsoShapeType.msoTextBox: return "文本框";
                case MsoShapeType.msoPicture: return "图片";
                case MsoShapeType.msoGroup: return "组合";
                case MsoShapeType.msoTable: return "表格";
                case MsoShapeType.msoLine: return "直线";
                case MsoShapeType.msoFreeform: return "任意多边形";
                case MsoShapeType.msoChart: return "图表";
                case MsoShapeType.msoPlaceholder: return "占位符(" + PlaceholderKind.ToString().Replace("ppPlaceholder", "") + ")";
                case MsoShapeType.msoMedia: return "媒体";
                default: return Type.ToString();
            }
        }
    }

    public partial class PlaceholderFormat
    {
        private readonly Shape _shape;

        internal PlaceholderFormat(Shape shape) { _shape = shape; }

        public PpPlaceholderType Type => _shape.PlaceholderKind ?? PpPlaceholderType.ppPlaceholderMixed;
        /// <summary>
        /// ContainedType is fixed at msoAutoShape in this stub, whatever the placeholder holds,
        /// unlike PowerPoint, which reports the kind of content inside the placeholder, such as
        /// msoPicture for a placeholder filled with a picture.
        /// </summary>
        public MsoShapeType ContainedType => MsoShapeType.msoAutoShape;
        public string Name => _shape.Name;
    }
}
