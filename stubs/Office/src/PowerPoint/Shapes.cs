// Stands in for Microsoft PowerPoint's interop shape collections (PowerPoint is a Windows host program
// that is not available here): Shapes of a slide with the Add* methods that create autoshapes, text
// boxes, lines, pictures, tables, charts, media and freeforms, Paste/PasteSpecial from the stand-in
// clipboard; ShapeRange (several shapes at once); GroupShapes (the members of a group); Placeholders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public partial class Shapes : IEnumerable
    {
        internal readonly ShapeTree Tree;

        internal Shapes(ShapeTree tree) { Tree = tree; }

        public int Count => Tree.Items.Count;
        public dynamic Parent => Tree.Owner;
        public Application Application => Tree.Application;

        [IndexerName("_Default")]
        public Shape this[object Index] => Item(Index);

        public Shape Item(object Index) => Find(Tree.Items, Index);

        internal static Shape Find(List<Shape> list, object index)
        {
            Shape s = index is string name
                ? list.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                : list.ElementAtOrDefault(Convert.ToInt32(index, CultureInfo.InvariantCulture) - 1);
            return s ?? throw new COMException("集合中所需的成员不存在: " + index);
        }

        /// <summary>Shapes by index, name, or an array of them; none given = all.</summary>
        public ShapeRange Range(object Index = null) => new ShapeRange(Pick(Tree.Items, Index));

        internal static List<Shape> Pick(List<Shape> list, object index)
        {
            if (index == null || index == Type.Missing) return list.ToList();
            if (index is string || !(index is IEnumerable items)) return new List<Shape> { Find(list, index) };
            return items.Cast<object>().Select(i => Find(list, i)).ToList();
        }

        public IEnumerator GetEnumerator() => Tree.Items.ToList().GetEnumerator();

        internal Shape Add(Shape s)
        {
            Tree.Items.Add(s);
            // Undo takes the shape away again (a new slide's placeholders come with the slide, not as a step of their own).
            if (s.Type != MsoShapeType.msoPlaceholder) Tree.Presentation?.UndoSteps.Add(() => { if (s.ContainerList.Contains(s)) s.Delete(); });
            return s;
        }

        public Shape AddShape(MsoAutoShapeType Type, float Left, float Top, float Width, float Height)
        {
            var s = new Shape(Tree, MsoShapeType.msoAutoShape, Left, Top, Width, Height, KindOf(Type)) { AutoShapeType = Type, Body = new TextBody() };
            s.Body.Default.Color.SetRgb(ColorData.Pack(255, 255, 255));
            s.TextFrame.VerticalAnchor = MsoVerticalAnchor.msoAnchorMiddle;
            s.Body.ParagraphFormatAt(0).Alignment = PpParagraphAlignment.ppAlignCenter;
            return Add(s);
        }

        private static string KindOf(MsoAutoShapeType type)
        {
            switch (type)
            {
                case MsoAutoShapeType.msoShapeRectangle: return "矩形";
                case MsoAutoShapeType.msoShapeRoundedRectangle: return "矩形: 圆角";
                case MsoAutoShapeType.msoShapeOval: return "椭圆";
                case MsoAutoShapeType.msoShapeIsoscelesTriangle: return "等腰三角形";
                case MsoAutoShapeType.msoShapeRightTriangle: return "直角三角形";
                case MsoAutoShapeType.msoShapeDiamond: return "菱形";
                case MsoAutoShapeType.msoShapeHexagon: return "六边形";
                case MsoAutoShapeType.msoShapeOctagon: return "八边形";
                case MsoAutoShapeType.msoShapePentagon: return "箭头: 五边形";
                case MsoAutoShapeType.msoShapeRegularPentagon: return "五边形";
                case MsoAutoShapeType.msoShapeParallelogram: return "平行四边形";
                case MsoAutoShapeType.msoShapeHeart: return "心形";
                case MsoAutoShapeType.msoShapeCloud: return "云形";
                case MsoAutoShapeType.msoShape5pointStar: return "星形: 五角";
                case MsoAutoShapeType.msoShapeRightArrow: return "箭头: 右";
                case MsoAutoShapeType.msoShapeLeftArrow: return "箭头: 左";
                case MsoAutoShapeType.msoShapeUpArrow: return "箭头: 上";
                case MsoAutoShapeType.msoShapeDownArrow: return "箭头: 下";
                case MsoAutoShapeType.msoShapeCan: return "圆柱体";
                case MsoAutoShapeType.msoShapeCube: return "立方体";
                case MsoAutoShapeType.msoShapeTrapezoid: return "梯形";
                default: return "任意多边形";
            }
        }

        public Shape AddTextbox(MsoTextOrientation Orientation, float Left, float Top, float Width, float Height)
        {
            var s = new Shape(Tree, MsoShapeType.msoTextBox, Left, Top, Width, Height, "文本框") { AutoShapeType = MsoAutoShapeType.msoShapeRectangle, Body = new TextBody() };
            s.FillD.Visible = false;
            s.LineD.Visible = false;
            s.TextFrame.Orientation = Orientation;
            s.TextFrame.AutoSize = PpAutoSize.ppAutoSizeShapeToFitText;
            return Add(s);
        }

        /// <summary>A straight line; its frame is the box of its ends, flipped to keep the direction.</summary>
        public Shape AddLine(float BeginX, float BeginY, float EndX, float EndY)
        {
            var s = new Shape(Tree, MsoShapeType.msoLine, Math.Min(BeginX, EndX), Math.Min(BeginY, EndY), Math.Abs(EndX - BeginX), Math.Abs(EndY - BeginY), "直接连接符");
            s.FillD.Visible = false;
            if (EndX < BeginX) s.HorizontalFlip = MsoTriState.msoTrue;
            if (EndY < BeginY) s.VerticalFlip = MsoTriState.msoTrue;
            return Add(s);
        }

        /// <summary>
        /// The connector Type is ignored here, so a straight line is always made, whereas
        /// PowerPoint draws elbow or curved connectors for msoConnectorElbow and msoConnectorCurve.
        /// </summary>
        public Shape AddConnector(MsoConnectorType Type, float BeginX, float BeginY, float EndX, float EndY) => AddLine(BeginX, BeginY, EndX, EndY);

        /// <summary>A picture from a file (kept by content); Width/Height -1 = the picture's own size.</summary>
        public Shape AddPicture(string FileName, MsoTriState LinkToFile, MsoTriState SaveWithDocument, float Left, float Top, float Width = -1, float Height = -1)
        {
            if (!File.Exists(FileName)) throw new COMException("找不到图片文件: " + FileName);
            byte[] bytes = File.ReadAllBytes(FileName);
            var s = new Shape(Tree, LinkToFile == MsoTriState.msoTrue && SaveWithDocument == MsoTriState.msoFalse ? MsoShapeType.msoLinkedPicture : MsoShapeType.msoPicture,
                Left, Top, 0, 0, "图片") { PictureBytes = bytes, AutoShapeType = MsoAutoShapeType.msoShapeRectangle };
            s.FillD.Visible = false;
            s.LineD.Visible = false;
            SizeF native = s.NativeSize();
            float w = Width, h = Height;
            if (w < 0 && h < 0) { w = native.Width; h = native.Height; }
            else if (w < 0) w = native.Width * h / native.Height;
            else if (h < 0) h = native.Height * w / native.Width;
            s.SetBounds(Left, Top, w, h);
            s.LockAspectRatio = MsoTriState.msoTrue;
            return Add(s);
        }

        /// <summary>
        /// The compress argument is ignored in this stub, whereas PowerPoint uses it to choose
        /// whether the inserted picture is compressed.
        /// </summary>
        public Shape AddPicture2(string FileName, MsoTriState LinkToFile, MsoTriState SaveWithDocument, float Left, float Top, float Width = -1, float Height = -1, object compress = null) =>
            AddPicture(FileName, LinkToFile, SaveWithDocument, Left, Top, Width, Height);

        /// <summary>A table of rows × columns; without a size it spans the slide's width less margins, 0.4 inch per row.</summary>
        public Shape AddTable(int NumRows, int NumColumns, float Left = -1, float Top = -1, float Width = -1, float Height = -1)
        {
            if (NumRows < 1 || NumColumns < 1) throw new COMException("表格至少需要一行一列。");
            float slideWidth = Tree.Presentation?.PageSetup.SlideWidth ?? 960;
            float w = Width > 0 ? Width : slideWidth - 2 * 48;
            float h = Height > 0 ? Height : NumRows * 28.8f;
            var s = new Shape(Tree, MsoShapeType.msoTable, Left >= 0 ? Left : 48, Top >= 0 ? Top : 100, w, h, "表格");
            s.TableD = new TableData(s, NumRows, NumColumns, w, h);
            return Add(s);
        }

        public Shape AddChart(XlChartType Type = XlChartType.xlColumnClustered, float Left = -1, float Top = -1, float Width = -1, float Height = -1) =>
            AddChart2(-1, Type, Left, Top, Width, Height);

        /// <summary>
        /// Style and NewLayout are ignored in this stub. In PowerPoint, Style picks a built-in
        /// chart style, with -1 giving the default for the chart type, and NewLayout switches on
        /// the newer rules for showing the title and legend.
        /// </summary>
        public Shape AddChart2(int Style = -1, XlChartType Type = XlChartType.xlColumnClustered, float Left = -1, float Top = -1, float Width = -1, float Height = -1, bool NewLayout = true)
        {
            var s = new Shape(Tree, MsoShapeType.msoChart, Left >= 0 ? Left : 120, Top >= 0 ? Top : 80, Width > 0 ? Width : 480, Height > 0 ? Height : 300, "图表");
            s.ChartObject = new Chart(s, Type);
            return Add(s);
        }

        /// <summary>A sound or video from a file.</summary>
        public Shape AddMediaObject2(string FileName, MsoTriState LinkToFile = MsoTriState.msoFalse, MsoTriState SaveWithDocument = MsoTriState.msoTrue,
            float Left = 0, float Top = 0, float Width = -1, float Height = -1)
        {
            if (!File.Exists(FileName)) throw new COMException("找不到媒体文件: " + FileName);
            string ext = Path.GetExtension(FileName).ToLowerInvariant();
            bool sound = new[] { ".wav", ".mp3", ".wma", ".m4a", ".aac", ".mid", ".aiff" }.Contains(ext);
            var s = new Shape(Tree, MsoShapeType.msoMedia, Left, Top, Width > 0 ? Width : sound ? 32 : 320, Height > 0 ? Height : sound ? 32 : 240, sound ? "音频" : "视频")
            {
                MediaFile = FileName,
                MediaKind = sound ? PpMediaType.ppMediaTypeSound : PpMediaType.ppMediaTypeMovie,
                Linked = LinkToFile == MsoTriState.msoTrue
            };
            return Add(s);
        }

        public Shape AddMediaObject(string FileName, float Left = 0, float Top = 0, float Width = -1, float Height = -1) =>
            AddMediaObject2(FileName, MsoTriState.msoFalse, MsoTriState.msoTrue, Left, Top, Width, Height);

        /// <summary>A freeform through the points of a 1-based [n, 2] (or 0-based) array.</summary>
        public Shape AddPolyline(object SafeArrayOfPoints)
        {
            var points = (Array)SafeArrayOfPoints;
            var nodes = new List<NodeData>();
            for (int i = points.GetLowerBound(0); i <= points.GetUpperBound(0); i++)
            {
                int j = points.GetLowerBound(1);
                nodes.Add(new NodeData { X = Convert.ToSingle(points.GetValue(i, j)), Y = Convert.ToSingle(points.GetValue(i, j + 1)) });
            }
            return AddFreeform(nodes);
        }

        internal Shape AddFreeform(List<NodeData> nodes)
        {
            var s = new Shape(Tree, MsoShapeType.msoFreeform, 0, 0, 0, 0, "任意多边形") { AutoShapeType = MsoAutoShapeType.msoShapeNotPrimitive, NodeList = nodes };
            s.Body = new TextBody();
            s.FitToNodes();
            if (nodes.Count > 2 && (nodes[0].X != nodes[nodes.Count - 1].X || nodes[0].Y != nodes[nodes.Count - 1].Y)) s.FillD.Visible = false;
            return Add(s);
        }

        /// <summary>
        /// EditingType is ignored here, so the first node carries no editing type, whereas
        /// PowerPoint records it for the starting vertex.
        /// </summary>
        public FreeformBuilder BuildFreeform(MsoEditingType EditingType, float X1, float Y1) => new FreeformBuilder(this, X1, Y1);

        /// <summary>Pastes the stand-in clipboard (shapes copied with Copy/Cut) onto this slide.</summary>
        public ShapeRange Paste() => Application.PasteShapesInto(this, PpPasteDataType.ppPasteDefault);

        /// <summary>Pastes as shapes (ppPasteShape/default) or as a picture of them (PNG, JPG, bitmap, metafile).</summary>
        public ShapeRange PasteSpecial(PpPasteDataType DataType = PpPasteDataType.ppPasteDefault, MsoTriState DisplayAsIcon = MsoTriState.msoFalse,
            string IconFileName = "", int IconIndex = 0, string IconLabel = "", MsoTriState Link = MsoTriState.msoFalse) =>
            Application.PasteShapesInto(this, DataType);

        public void SelectAll() => Tree.Presentation?.Window?.SelectShapes(Tree.Items, true);

        public Placeholders Placeholders => new Placeholders(Tree);

        public MsoTriState HasTitle => Tree.Items.Any(IsTitle) ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public Shape Title => Tree.Items.FirstOrDefault(IsTitle) ?? throw new COMException("此幻灯片没有标题。");

        private static bool IsTitle(Shape s) => s.PlaceholderKind == PpPlaceholderType.ppPlaceholderTitle || s.PlaceholderKind == PpPlaceholderType.ppPlaceholderCenterTitle;

        /// <summary>A placeholder of a layout (title, body …) as PowerPoint puts it on a new slide.</summary>
        internal Shape AddPlaceholder(PpPlaceholderType kind, float left, float top, float width, float height)
        {
            string name = kind == PpPlaceholderType.ppPlaceholderTitle || kind == PpPlaceholderType.ppPlaceholderCenterTitle ? "标题"
                : kind == PpPlaceholderType.ppPlaceholderSubtitle ? "副标题" : "内容占位符";
            var s = new Shape(Tree, MsoShapeType.msoPlaceholder, left, top, width, height, name)
            {
                PlaceholderKind = kind,
                AutoShapeType = MsoAutoShapeType.msoShapeRectangle,
                Body = new TextBody(kind == PpPlaceholderType.ppPlaceholderTitle || kind == PpPlaceholderType.ppPlaceholderCenterTitle ? 44 : 28)
            };
            s.FillD.Visible = false;
            s.LineD.Visible = false;
            return Add(s);
        }
    }

    public partial class FreeformBuilder
    {
        private readonly Shapes _shapes;
        private readonly List<NodeData> _nodes = new List<NodeData>();

        internal FreeformBuilder(Shapes shapes, float x, float y)
        {
            _shapes = shapes;
            _nodes.Add(new NodeData { X = x, Y = y });
        }

        public void AddNodes(MsoSegmentType SegmentType, MsoEditingType EditingType, float X1, float Y1, float X2 = 0, float Y2 = 0, float X3 = 0, float Y3 = 0)
        {
            // For a corner curve PowerPoint takes X1,Y1 and X2,Y2 as Bézier control points and
            // X3,Y3 as the end point. This stub keeps only the end point and drops the control
            // points.
            bool curve = SegmentType == MsoSegmentType.msoSegmentCurve && EditingType == MsoEditingType.msoEditingCorner;
            _nodes.Add(new NodeData { X = curve ? X3 : X1, Y = curve ? Y3 : Y1, Segment = SegmentType, Editing = EditingType });
        }

        public Shape ConvertToShape() => _shapes.AddFreeform(_nodes.ToList());
    }

    public partial class Placeholders : IEnumerable
    {
        private readonly ShapeTree _tree;

        internal Placeholders(ShapeTree tree) { _tree = tree; }

        private List<Shape> List => _tree.Items.Where(s => s.PlaceholderKind.HasValue).ToList();

        public int Count => List.Count;

        [IndexerName("_Default")]
        public Shape this[int Index] => Item(Index);

        public Shape Item(int Index) => List.ElementAtOrDefault(Index - 1) ?? throw new COMException("没有第 " + Index + " 个占位符。");

        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    /// <summary>The members of a group shape.</summary>
    public partial class GroupShapes : IEnumerable
    {
        private readonly Shape _group;

        internal GroupShapes(Shape group) { _group = group; }

        public int Count => _group.Children.Count;
        public dynamic Parent => _group;

        [IndexerName("_Default")]
        public Shape this[object Index] => Item(Index);

        public Shape Item(object Index) => Shapes.Find(_group.Children, Index);

        public ShapeRange Range(object Index) => new ShapeRange(Shapes.Pick(_group.Children, Index));

        public IEnumerator GetEnumerator() => _group.Children.ToList().GetEnumerator();
    }
}
