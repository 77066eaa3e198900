// Stands in for Microsoft Word's interop Shape(s), ShapeRange, InlineShape(s), TextFrame, WrapFormat
// and LineFormat (Word is a Windows host program that is not available here): a floating shape is
// kept in the document's list with its position, size, wrapping and the paragraph it is anchored to
// (a text box has a story of its own); an inline picture is one character of the text. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Keeps floating shapes as ShapeData in the document's shape list, whose order is their
    /// back-to-front order, and inline pictures as InlineShapeData attached to one character of a
    /// story. Shape, ShapeRange, TextFrame, WrapFormat and LineFormat read and write that data. The
    /// convert methods move a picture between the list and the text, anchored to the paragraph it
    /// stood in.
    /// </summary>
    internal sealed class InlineShapeData
    {
        internal WdInlineShapeType Type = WdInlineShapeType.wdInlineShapePicture;
        internal string Path;
        internal float Width;
        internal float Height;
    }

    internal sealed class ShapeData
    {
        internal MsoShapeType Type;
        internal string Name;
        internal float Left, Top, Width, Height, Rotation;
        internal WdWrapType Wrap = WdWrapType.wdWrapFront;
        internal Story AnchorStory;
        /// <summary>The first character of the paragraph the shape is anchored to.</summary>
        internal CharInfo Anchor;
        internal Story Text;
        internal string PicturePath;
        internal float LineWeight = 0.75f;
        internal int LineColor;
        internal bool LineVisible = true;
        internal readonly List<ShapeData> Children = new List<ShapeData>();
    }

    public partial class Shapes : IEnumerable
    {
        private readonly Document _doc;

        internal Shapes(Document doc) { _doc = doc; }

        public int Count => _doc.ShapeList.Count;

        [IndexerName("_Default")]
        public Shape this[object Index]
        {
            get
            {
                ShapeData d = Index is string name ? _doc.ShapeList.FirstOrDefault(s => s.Name == name) : _doc.ShapeList.ElementAtOrDefault(Convert.ToInt32(Index) - 1);
                return d == null ? throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。") : new Shape(_doc, d);
            }
        }

        /// <summary>Adds a line from (BeginX, BeginY) to (EndX, EndY), anchored to the given range or the first paragraph.</summary>
        public Shape AddLine(float BeginX, float BeginY, float EndX, float EndY, object Anchor = null)
        {
            var d = _doc.AddShape(MsoShapeType.msoLine, "直接连接符", Anchor as Range);
            d.Left = Math.Min(BeginX, EndX);
            d.Top = Math.Min(BeginY, EndY);
            d.Width = Math.Abs(EndX - BeginX);
            d.Height = Math.Abs(EndY - BeginY);
            return new Shape(_doc, d);
        }

        /// <summary>
        /// LinkToFile and SaveWithDocument are ignored in this stub, so the picture is only kept by
        /// its path; Word links the picture to the file when LinkToFile is true.
        /// </summary>
        public Shape AddPicture(string FileName, object LinkToFile = null, object SaveWithDocument = null, object Left = null, object Top = null,
            object Width = null, object Height = null, object Anchor = null)
        {
            var d = _doc.AddShape(MsoShapeType.msoPicture, "图片", Anchor as Range);
            d.PicturePath = FileName;
            PictureSize(FileName, out float w, out float h);
            d.Left = Left is float || Left is double || Left is int ? Convert.ToSingle(Left) : 0f;
            d.Top = Top is float || Top is double || Top is int ? Convert.ToSingle(Top) : 0f;
            d.Width = Width is float || Width is double || Width is int ? Convert.ToSingle(Width) : w;
            d.Height = Height is float || Height is double || Height is int ? Convert.ToSingle(Height) : h;
            return new Shape(_doc, d);
        }

        public IEnumerator GetEnumerator() => _doc.ShapeList.Select(d => new Shape(_doc, d)).ToList().GetEnumerator();

        /// <summary>A picture's size in points from its file (96 dpi when the file gives none).</summary>
        internal static void PictureSize(string path, out float width, out float height)
        {
            width = height = 72f;
            try
            {
                using (var img = System.Drawing.Image.FromFile(path))
                {
                    float dx = img.HorizontalResolution > 0 ? img.HorizontalResolution : 96f;
                    float dy = img.VerticalResolution > 0 ? img.VerticalResolution : 96f;
                    width = img.Width * 72f / dx;
                    height = img.Height * 72f / dy;
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is OutOfMemoryException || ex is ArgumentException || ex is UnauthorizedAccessException)
            {
                throw new System.Runtime.InteropServices.COMException("无法插入图片: " + path + " (" + ex.Message + ")");
            }
        }
    }

    public partial class Shape
    {
        private readonly Document _doc;
        internal readonly ShapeData Data;

        internal Shape(Document doc, ShapeData data)
        {
            _doc = doc;
            Data = data;
        }

        public MsoShapeType Type => Data.Type;

        public string Name
        {
            get => Data.Name;
            set => Data.Name = value;
        }

        public float Left { get => Data.Left; set { Data.Left = value; _doc.MainStory.Touch(); } }
        public float Top { get => Data.Top; set { Data.Top = value; _doc.MainStory.Touch(); } }
        public float Width { get => Data.Width; set { Data.Width = value; _doc.MainStory.Touch(); } }
        public float Height { get => Data.Height; set { Data.Height = value; _doc.MainStory.Touch(); } }
        public float Rotation { get => Data.Rotation; set => Data.Rotation = value; }

        /// <summary>The start of the paragraph the shape is anchored to.</summary>
        public Range Anchor
        {
            get
            {
                Story s = Data.AnchorStory ?? _doc.MainStory;
                int pos = Data.Anchor == null ? -1 : s.Info.IndexOf(Data.Anchor);
                if (pos < 0) pos = 0;
                int start = s.ParagraphStartAt(pos);
                return new Range(s, start, start + 1);
            }
        }

        public TextFrame TextFrame => new TextFrame(this);

        public WrapFormat WrapFormat => new WrapFormat(Data);

        public LineFormat Line => new LineFormat(Data);

        /// <summary>The shapes of a group.</summary>
        public GroupShapes GroupItems => Data.Type == MsoShapeType.msoGroup
            ? new GroupShapes(Data.Children.Select(c => new Shape(_doc, c)).ToList())
            : throw new System.Runtime.InteropServices.COMException("此形状不是组合。");

        /// <summary>Changes the order of shapes; bringing a shape in front of the text also makes it float above it.</summary>
        public void ZOrder(MsoZOrderCmd ZOrderCmd)
        {
            List<ShapeData> list = _doc.ShapeList;
            list.Remove(Data);
            switch (ZOrderCmd)
            {
                case MsoZOrderCmd.msoSendToBack:
                case MsoZOrderCmd.msoSendBehindText:
                    list.Insert(0, Data);
                    if (ZOrderCmd == MsoZOrderCmd.msoSendBehindText) Data.Wrap = WdWrapType.wdWrapBehind;
                    break;
                // BringForward, SendBackward and BringToFront all land here and move the shape to
                // the very front in this stub, whereas Word moves the shape only one step forward
                // for BringForward and one step back for SendBackward.
                default:
                    list.Add(Data);
                    if (ZOrderCmd == MsoZOrderCmd.msoBringInFrontOfText) Data.Wrap = WdWrapType.wdWrapFront;
                    break;
            }
        }

        /// <summary>
        /// Replace is ignored in this stub; in Word, false adds the shape to the current selection
        /// instead of replacing it.
        /// </summary>
        public void Select(object Replace = null) => _doc.Application?.SelectShape(_doc, Data);

        public void Delete()
        {
            _doc.ShapeList.Remove(Data);
            _doc.MainStory.Touch();
        }

        /// <summary>Puts the shape back into the text as an inline picture at its anchor.</summary>
        public InlineShape ConvertToInlineShape()
        {
            Range anchor = Anchor;
            _doc.ShapeList.Remove(Data);
            var data = new InlineShapeData { Path = Data.PicturePath, Width = Data.Width, Height = Data.Height };
            anchor.Story.InsertSpecial(anchor.Start, '\u0001', new CharInfo { Picture = data });
            return new InlineShape(anchor.Story, data);
        }
    }

    public partial class ShapeRange : IEnumerable
    {
        private readonly List<Shape> _shapes;

        internal ShapeRange(List<Shape> shapes) { _shapes = shapes; }

        public int Count => _shapes.Count;

        [IndexerName("_Default")]
        public Shape this[object Index] => _shapes[Convert.ToInt32(Index) - 1];

        public void Delete()
        {
            foreach (Shape s in _shapes) s.Delete();
        }

        public IEnumerator GetEnumerator() => _shapes.GetEnumerator();
    }

    public partial class GroupShapes : IEnumerable
    {
        private readonly List<Shape> _shapes;

        internal GroupShapes(List<Shape> shapes) { _shapes = shapes; }

        public int Count => _shapes.Count;

        [IndexerName("_Default")]
        public Shape this[object Index] => _shapes[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator() => _shapes.GetEnumerator();
    }

    public partial class TextFrame
    {
        private readonly Shape _shape;

        internal TextFrame(Shape shape) { _shape = shape; }

        public int HasText => _shape.Data.Text != null && _shape.Data.Text.Length > 1 ? -1 : 0;

        /// <summary>The text of a text box (its own story); shapes without text have none.</summary>
        public Range TextRange
        {
            get
            {
                if (_shape.Data.Text == null) throw new System.Runtime.InteropServices.COMException("此形状不含文本框。");
                return _shape.Data.Text.Whole();
            }
        }
    }

    public partial class WrapFormat
    {
        private readonly ShapeData _d;

        internal WrapFormat(ShapeData d) { _d = d; }

        public WdWrapType Type
        {
            get => _d.Wrap;
            set => _d.Wrap = value;
        }
    }

    public partial class LineFormat
    {
        private readonly ShapeData _d;

        internal LineFormat(ShapeData d) { _d = d; }

        public float Weight
        {
            get => _d.LineWeight;
            set => _d.LineWeight = value;
        }

        public MsoTriState Visible
        {
            get => _d.LineVisible ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            set => _d.LineVisible = value != MsoTriState.msoFalse;
        }

        public ColorFormat ForeColor => new ColorFormat(() => _d.LineColor, v => _d.LineColor = v);
    }

    public partial class ColorFormat
    {
        private readonly Func<int> _get;
        private readonly Action<int> _set;

        internal ColorFormat(Func<int> get, Action<int> set)
        {
            _get = get;
            _set = set;
        }

        public int RGB
        {
            get => _get();
            set => _set(value);
        }
    }

    public partial class InlineShapes : IEnumerable
    {
        private readonly Story _story;
        private readonly int _start;
        private readonly int _end;

        internal InlineShapes(Range range) : this(range.Story, range.Start, range.End) { }

        internal InlineShapes(Story story, int start, int end)
        {
            _story = story;
            _start = start;
            _end = end;
        }

        private List<InlineShape> Items()
        {
            var list = new List<InlineShape>();
            for (int i = Math.Max(0, _start); i < Math.Min(_story.Length, _end); i++)
            {
                InlineShapeData p = _story.Info[i].Picture;
                if (p != null) list.Add(new InlineShape(_story, p));
            }
            return list;
        }

        public int Count => Items().Count;

        [IndexerName("_Default")]
        public InlineShape this[int Index]
        {
            get
            {
                List<InlineShape> items = Items();
                if (Index < 1 || Index > items.Count) throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
                return items[Index - 1];
            }
        }

        /// <summary>Inserts a picture from a file in place of the range (at the start of this collection's range when none is given).</summary>
        public InlineShape AddPicture(string FileName, object LinkToFile = null, object SaveWithDocument = null, object Range = null)
        {
            Shapes.PictureSize(FileName, out float w, out float h);
            var data = new InlineShapeData
            {
                Path = FileName,
                Width = w,
                Height = h,
                Type = LinkToFile is bool link && link ? WdInlineShapeType.wdInlineShapeLinkedPicture : WdInlineShapeType.wdInlineShapePicture
            };
            Range target = Range as Range;
            int at = target?.Start ?? _start;
            if (target != null && target.End > target.Start) target.Text = "";
            _story.InsertSpecial(Math.Min(at, _story.Length - 1), '\u0001', new CharInfo { Picture = data });
            return new InlineShape(_story, data);
        }

        public InlineShape AddPicture(string FileName, ref object LinkToFile, ref object SaveWithDocument, ref object Range)
            => AddPicture(FileName, LinkToFile, SaveWithDocument, Range);

        public IEnumerator GetEnumerator() => Items().GetEnumerator();
    }

    public partial class InlineShape
    {
        private readonly Story _story;
        internal readonly InlineShapeData Data;

        internal InlineShape(Story story, InlineShapeData data)
        {
            _story = story;
            Data = data;
        }

        private int Pos
        {
            get
            {
                for (int i = 0; i < _story.Length; i++) if (_story.Info[i].Picture == Data) return i;
                throw new System.Runtime.InteropServices.COMException("对象已被删除。");
            }
        }

        public WdInlineShapeType Type => Data.Type;

        public Range Range
        {
            get
            {
                int p = Pos;
                return new Range(_story, p, p + 1);
            }
        }

        public float Width { get => Data.Width; set => Data.Width = value; }
        public float Height { get => Data.Height; set => Data.Height = value; }

        /// <summary>Takes the picture out of the text and makes it a floating shape anchored to its paragraph.</summary>
        public Shape ConvertToShape()
        {
            int p = Pos;
            Document doc = _story.Doc;
            var d = doc.AddShape(MsoShapeType.msoPicture, "图片", new Range(_story, p, p));
            d.PicturePath = Data.Path;
            d.Width = Data.Width;
            d.Height = Data.Height;
            d.Wrap = WdWrapType.wdWrapSquare;
            doc.PageSetupAt(_story, p);
            d.Left = (float)Layout.Of(doc).Horizontal(_story, p) - doc.PageSetupAt(_story, p).LeftMargin;
            _story.Info[p].Picture = null;
            new Range(_story, p, p + 1).Text = "";
            return new Shape(doc, d);
        }

        public void Delete() => new Range(_story, Pos, Pos + 1).Text = "";
    }
}
