// Stands in for Microsoft Excel's interop drawing objects and cell comments (Office is a Windows host
// program that is not available here): shapes with position, size, text, fill and line kept in memory on
// their sheet; comments kept on their cells. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Shape
    {
        internal readonly Worksheet _ws;
        internal readonly Dictionary<string, object> _fontBag = new Dictionary<string, object>();

        internal Shape(Worksheet ws, int id, MsoShapeType type, float left, float top, float width, float height)
        {
            _ws = ws;
            ID = id;
            Type = type;
            Left = left; Top = top; Width = width; Height = height;
            Fill = new FillFormat();
            Line = new LineFormat();
            TextFrame = new TextFrame(this);
            TextFrame2 = new TextFrame2(() => Text, t => Text = t);
        }

        internal string Text = "";
        public int ID { get; }
        public string Name { get; set; }
        public MsoShapeType Type { get; }
        public MsoAutoShapeType AutoShapeType { get; set; } = MsoAutoShapeType.msoShapeMixed;
        public XlFormControl? FormControlType { get; internal set; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public float Rotation { get; set; }
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        /// <summary>
        /// LockAspectRatio is only stored here: setting Width or Height, or calling ScaleWidth or
        /// ScaleHeight, changes that one side even when it is msoTrue, unlike Excel, which then
        /// keeps the proportions.
        /// </summary>
        public MsoTriState LockAspectRatio { get; set; } = MsoTriState.msoFalse;
        public dynamic Placement { get; set; } = XlPlacement.xlMoveAndSize;
        public string AlternativeText { get; set; } = "";
        public string OnAction { get; set; } = "";
        public string PictureFile { get; internal set; }
        public FillFormat Fill { get; }
        public LineFormat Line { get; }
        public TextFrame TextFrame { get; }
        public TextFrame2 TextFrame2 { get; }
        public dynamic Parent => _ws;
        public Application Application => _ws.Application;
        public int ZOrderPosition => _ws.ShapeList.IndexOf(this) + 1;

        private ControlFormat _control;
        public ControlFormat ControlFormat => FormControlType.HasValue ? (_control ?? (_control = new ControlFormat())) : throw new COMException("该对象不是窗体控件。");

        private Hyperlink _hyperlink;
        public Hyperlink Hyperlink => _hyperlink ?? throw new COMException("该形状没有超链接。");
        internal void SetHyperlink(Hyperlink h) => _hyperlink = h;

        /// <summary>The cell under the top-left corner, from the column widths and row heights.</summary>
        public Range TopLeftCell => _ws.RangeOf(CellAt(Left, Top));
        public Range BottomRightCell => _ws.RangeOf(CellAt(Left + Width, Top + Height));

        private XlRect CellAt(double x, double y)
        {
            var probe = _ws.RangeOf(new XlRect(1, 1, 1, 1));
            int c = 1; double acc = 0;
            while (c < A1.MaxColumns) { double w = Range.WidthToPoints(probe.ColumnWidthOf(c)); if (acc + w > x) break; acc += w; c++; }
            int r = 1; acc = 0;
            while (r < A1.MaxRows) { double h = probe.RowHeightOf(r); if (acc + h > y) break; acc += h; r++; }
            return new XlRect(r, c, r, c);
        }

        public void Delete() => _ws.ShapeList.Remove(this);

        /// <summary>
        /// The Replace argument is ignored, so this always replaces the current selection with this
        /// shape, unlike Excel, where Replace set to False adds the shape to the existing
        /// selection.
        /// </summary>
        public void Select(object Replace = null)
        {
            _ws.Activate();
            _ws._selectedObject = new ShapeRange(new List<Shape> { this });
        }

        /// <summary>
        /// RelativeToOriginalSize and Scale are ignored, so this always multiplies the current
        /// width, unlike Excel, where msoTrue scales a picture relative to its original size.
        /// </summary>
        public void ScaleWidth(float Factor, MsoTriState RelativeToOriginalSize, object Scale = null) => Width *= Factor;
        public void ScaleHeight(float Factor, MsoTriState RelativeToOriginalSize, object Scale = null) => Height *= Factor;
        public void IncrementLeft(float Increment) => Left += Increment;
        public void IncrementTop(float Increment) => Top += Increment;

        /// <summary>
        /// msoSendBackward and msoBringForward move the shape all the way to the back or front in
        /// this stub, unlike Excel, which moves it one step.
        /// </summary>
        public void ZOrder(MsoZOrderCmd ZOrderCmd)
        {
            _ws.ShapeList.Remove(this);
            if (ZOrderCmd == MsoZOrderCmd.msoSendToBack || ZOrderCmd == MsoZOrderCmd.msoSendBackward) _ws.ShapeList.Insert(0, this);
            else _ws.ShapeList.Add(this);
        }

        /// <summary>Copies the shape to the stand-in clipboard of the application (pasted again by Worksheet.Paste).</summary>
        public void Copy()
        {
            if (Application != null) { Application._shapeClipboardList = new List<Shape> { this }; Application._clipboard = null; }
        }

        /// <summary>
        /// Only type, size, auto-shape type, text, picture file and form-control type carry over.
        /// Fill, line, rotation, font settings and hyperlink start at their defaults, unlike Excel,
        /// whose duplicate keeps the source's formatting.
        /// </summary>
        public Shape Duplicate() => _ws.Shapes.Clone(this, Left + 10, Top + 10);
    }

    public partial class Shapes : IEnumerable
    {
        private readonly Worksheet _ws;
        internal Shapes(Worksheet ws) { _ws = ws; }

        public int Count => _ws.ShapeList.Count;
        public dynamic Parent => _ws;

        [IndexerName("_Default")]
        public Shape this[object Index] => Item(Index);

        public Shape Item(object Index)
        {
            Shape s = Index is string name
                ? _ws.ShapeList.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                : _ws.ShapeList.ElementAtOrDefault(Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1);
            if (s == null) throw new COMException("找不到指定名称的形状: " + Index);
            return s;
        }

        private Shape Add(MsoShapeType type, string baseName, float left, float top, float width, float height)
        {
            int id = ++_ws._shapeCounter;
            var s = new Shape(_ws, id, type, left, top, width, height) { Name = baseName + " " + id };
            _ws.ShapeList.Add(s);
            if (_ws.Workbook != null) _ws.Workbook.Saved = false;
            return s;
        }

        internal Shape Clone(Shape src, float left, float top)
        {
            Shape s = Add(src.Type, src.Name.Split(' ')[0], left, top, src.Width, src.Height);
            s.AutoShapeType = src.AutoShapeType;
            s.Text = src.Text;
            s.PictureFile = src.PictureFile;
            s.FormControlType = src.FormControlType;
            return s;
        }

        public Shape AddShape(MsoAutoShapeType Type, float Left, float Top, float Width, float Height)
        {
            Shape s = Add(MsoShapeType.msoAutoShape, Type == MsoAutoShapeType.msoShapeRectangle ? "Rectangle" : "AutoShape", Left, Top, Width, Height);
            s.AutoShapeType = Type;
            return s;
        }

        /// <summary>
        /// The Orientation argument is ignored and the text frame stays horizontal, unlike Excel,
        /// which applies the given text orientation.
        /// </summary>
        public Shape AddTextbox(MsoTextOrientation Orientation, float Left, float Top, float Width, float Height) =>
            Add(MsoShapeType.msoTextBox, "TextBox", Left, Top, Width, Height);

        public Shape AddLine(float BeginX, float BeginY, float EndX, float EndY) =>
            Add(MsoShapeType.msoLine, "Straight Connector", Math.Min(BeginX, EndX), Math.Min(BeginY, EndY), Math.Abs(EndX - BeginX), Math.Abs(EndY - BeginY));

        /// <summary>Adds a picture from a file; a size of -1 takes the image's own size in points.</summary>
        public Shape AddPicture(string Filename, MsoTriState LinkToFile, MsoTriState SaveWithDocument, float Left, float Top, float Width = -1, float Height = -1)
        {
            if (!System.IO.File.Exists(Filename)) throw new COMException("找不到图片文件: " + Filename);
            if (Width < 0 || Height < 0)
            {
                using (var img = System.Drawing.Image.FromFile(Filename))
                {
                    if (Width < 0) Width = img.Width * 72f / 96f;
                    if (Height < 0) Height = img.Height * 72f / 96f;
                }
            }
            Shape s = Add(MsoShapeType.msoPicture, "Picture", Left, Top, Width, Height);
            s.PictureFile = Filename;
            return s;
        }

        public Shape AddFormControl(XlFormControl Type, int Left, int Top, int Width, int Height)
        {
            // Types other than the four listed are named after the enum member, for example
            // "xlListBox 3", where Excel uses display names such as "List Box 3".
            string name = Type == XlFormControl.xlCheckBox ? "Check Box" : Type == XlFormControl.xlOptionButton ? "Option Button"
                : Type == XlFormControl.xlGroupBox ? "Group Box" : Type == XlFormControl.xlDropDown ? "Drop Down" : Type.ToString();
            Shape s = Add(MsoShapeType.msoFormControl, name, Left, Top, Width, Height);
            s.FormControlType = Type;
            return s;
        }

        public void SelectAll()
        {
            _ws._selectedObject = new ShapeRange(_ws.ShapeList.ToList());
        }

        /// <summary>Shapes by names or indexes (Shapes.Range[...]).</summary>
        public ShapeRange get_Range(object Index)
        {
            var names = Index as IEnumerable;
            var list = new List<Shape>();
            if (Index is string || names == null) list.Add(Item(Index));
            else foreach (object o in names) list.Add(Item(o));
            return new ShapeRange(list);
        }

        public IEnumerator GetEnumerator() => _ws.ShapeList.ToList().GetEnumerator();
    }

    public partial class Worksheet
    {
        internal readonly List<Shape> ShapeList = new List<Shape>();
        internal int _shapeCounter;
        public Shapes Shapes => new Shapes(this);
        public Comments Comments => new Comments(this);

        /// <summary>Draws a circle shape around each cell whose value breaks its data validation rule.</summary>
        public void CircleInvalid()
        {
            foreach (var kv in _cells.ToList())
            {
                if (!kv.Value.Props.TryGetValue("Validation", out object v)) continue;
                int r = KeyRow(kv.Key), c = KeyCol(kv.Key);
                if (StubValidationCheck.IsValid((ValidationData)v, this, r, c)) continue;
                Range cell = RangeOf(new XlRect(r, c, r, c));
                Shape circle = Shapes.AddShape(MsoAutoShapeType.msoShapeOval, (float)(double)cell.Left - 2, (float)(double)cell.Top - 2, (float)(double)cell.Width + 4, (float)(double)cell.Height + 4);
                circle.Name = "ValidationCircle " + circle.ID;
                circle.Fill.Visible = MsoTriState.msoFalse;
                circle.Line.ForeColor.RGB = 255;
            }
        }

        public void ClearCircles() => ShapeList.RemoveAll(s => s.Name != null && s.Name.StartsWith("ValidationCircle ", StringComparison.Ordinal));
    }

    /// <summary>Checks a cell against a validation rule; custom formulas need a formula engine, which the stand-in has not.</summary>
    internal static class StubValidationCheck
    {
        public static bool IsValid(ValidationData d, Worksheet ws, int r, int c)
        {
            object value = ws.TryGetCell(r, c)?.Value;
            if (value == null || value is string s0 && s0.Length == 0) return d.IgnoreBlank;
            switch (d.Type)
            {
                case XlDVType.xlValidateInputOnly:
                    return true;
                case XlDVType.xlValidateList:
                    {
                        string f = d.Formula1.TrimStart('=');
                        Range src = null;
                        try { src = ws.ParseAddress(f); } catch { }
                        IEnumerable<string> items = src != null
                            ? src.Positions().Select(p => Convert.ToString(ws.TryGetCell(p.r, p.c)?.Value, CultureInfo.InvariantCulture))
                            : f.Split(',').Select(x => x.Trim());
                        return items.Contains(Convert.ToString(value, CultureInfo.InvariantCulture));
                    }
                case XlDVType.xlValidateWholeNumber:
                case XlDVType.xlValidateDecimal:
                case XlDVType.xlValidateDate:
                case XlDVType.xlValidateTime:
                case XlDVType.xlValidateTextLength:
                    {
                        double x;
                        if (d.Type == XlDVType.xlValidateTextLength) x = Convert.ToString(value, CultureInfo.InvariantCulture).Length;
                        else if (value is DateTime dt) x = dt.ToOADate();
                        else if (!(value is double)) return false;
                        else x = (double)value;
                        if (d.Type == XlDVType.xlValidateWholeNumber && x != Math.Floor(x)) return false;
                        double a = Number(d.Formula1, ws), b = Number(d.Formula2, ws);
                        switch (d.Operator)
                        {
                            case XlFormatConditionOperator.xlBetween: return x >= a && x <= b;
                            case XlFormatConditionOperator.xlNotBetween: return x < a || x > b;
                            case XlFormatConditionOperator.xlEqual: return x == a;
                            case XlFormatConditionOperator.xlNotEqual: return x != a;
                            case XlFormatConditionOperator.xlGreater: return x > a;
                            case XlFormatConditionOperator.xlLess: return x < a;
                            case XlFormatConditionOperator.xlGreaterEqual: return x >= a;
                            case XlFormatConditionOperator.xlLessEqual: return x <= a;
                        }
                        return true;
                    }
                default:
                    return StubCustomValidation.IsValid(d, ws, r, c);
            }
        }

        private static double Number(string formula, Worksheet ws)
        {
            if (string.IsNullOrEmpty(formula)) return 0;
            object v = ws.Application?.Evaluate(formula);
            return v is double d ? d : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
    }

    public partial class ColorFormat
    {
        public int RGB { get; set; }
        public int SchemeColor { get; set; }
        public MsoThemeColorIndex ObjectThemeColor { get; set; }
        public float TintAndShade { get; set; }
        public float Brightness { get; set; }
    }

    public partial class FillFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public ColorFormat ForeColor { get; } = new ColorFormat { RGB = 16777215 };
        public ColorFormat BackColor { get; } = new ColorFormat { RGB = 16777215 };
        public float Transparency { get; set; }
        public string PictureFile { get; private set; }
        public void Solid() { Visible = MsoTriState.msoTrue; PictureFile = null; }
        public void UserPicture(string PictureFile)
        {
            if (!System.IO.File.Exists(PictureFile)) throw new COMException("找不到图片文件: " + PictureFile);
            this.PictureFile = PictureFile;
            Visible = MsoTriState.msoTrue;
        }
    }

    public partial class LineFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public ColorFormat ForeColor { get; } = new ColorFormat();
        public float Weight { get; set; } = 0.75f;
        public float Transparency { get; set; }
        public MsoLineDashStyle DashStyle { get; set; } = MsoLineDashStyle.msoLineSolid;
    }

    /// <summary>Text of a shape (Excel's TextFrame).</summary>
    public partial class TextFrame
    {
        private readonly Shape _s;
        internal TextFrame(Shape s) { _s = s; }
        public XlHAlign HorizontalAlignment { get; set; } = XlHAlign.xlHAlignLeft;
        public XlVAlign VerticalAlignment { get; set; } = XlVAlign.xlVAlignTop;
        public bool AutoSize { get; set; }
        public XlOrientation Orientation { get; set; } = XlOrientation.xlHorizontal;
        public float MarginLeft { get; set; } = 7.2f;
        public float MarginRight { get; set; } = 7.2f;
        public float MarginTop { get; set; } = 3.6f;
        public float MarginBottom { get; set; } = 3.6f;

        public Characters Characters(object Start = null, object Length = null) =>
            new Characters(() => _s.Text, t => _s.Text = t, _s._fontBag, Start, Length);
    }

    public partial class ControlFormat
    {
        internal readonly List<string> Items = new List<string>();
        public string LinkedCell { get; set; } = "";
        public string ListFillRange { get; set; } = "";
        public int DropDownLines { get; set; } = 8;
        public dynamic Value { get; set; } = -4146;
        public int ListIndex { get; set; }
        public int ListCount => Items.Count;
        public bool Enabled { get; set; } = true;
        public void AddItem(string Text, object Index = null) => Items.Insert(A1.IsMissing(Index) ? Items.Count : Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1, Text);
        public void RemoveAllItems() => Items.Clear();
    }

    /// <summary>A cell comment (note); its Shape holds the box size and fill.</summary>
    public partial class Comment
    {
        internal readonly Worksheet _ws;
        internal XlRect _at;
        internal string _text;

        internal Comment(Worksheet ws, XlRect at, string text)
        {
            _ws = ws;
            _at = at;
            _text = text ?? "";
            Author = ws.Application?.UserName ?? Environment.UserName;
            Range cell = ws.RangeOf(at);
            // The comment's shape is built directly and never added to ShapeList. It uses up a
            // shape ID but is not counted or listed by Shapes, unlike Excel, whose Shapes
            // collection includes comment boxes as msoComment shapes.
            Shape = new Shape(ws, ++ws._shapeCounter, MsoShapeType.msoComment, (float)((double)cell.Left + (double)cell.Width + 10), (float)(double)cell.Top, 108, 59.25f);
            Shape.Name = "Comment " + Shape.ID;
            Shape.Text = _text;
        }

        public string Author { get; set; }
        public bool Visible { get; set; }
        public Shape Shape { get; }
        public dynamic Parent => _ws.RangeOf(_at);

        /// <summary>Reads or changes the text (Start: insert position, Overwrite: replace from there).</summary>
        public string Text(object Text = null, object Start = null, object Overwrite = null)
        {
            if (!A1.IsMissing(Text))
            {
                string t = Convert.ToString(Text, CultureInfo.CurrentCulture);
                if (A1.IsMissing(Start)) _text = t;
                else
                {
                    int s = Math.Max(0, Math.Min(_text.Length, Convert.ToInt32(Start, CultureInfo.InvariantCulture) - 1));
                    bool over = !A1.IsMissing(Overwrite) && Convert.ToBoolean(Overwrite, CultureInfo.InvariantCulture);
                    _text = _text.Substring(0, s) + t + (over ? _text.Substring(Math.Min(_text.Length, s + t.Length)) : _text.Substring(s));
                }
                Shape.Text = _text;
            }
            return _text;
        }

        public void Delete() => _ws.TryGetCell(_at.R1, _at.C1)?.Props.Remove("Comment");
    }

    public partial class Comments : IEnumerable
    {
        private readonly Worksheet _ws;
        internal Comments(Worksheet ws) { _ws = ws; }

        private List<Comment> All() => _ws._cells.Where(kv => kv.Value.Props.ContainsKey("Comment"))
            .OrderBy(kv => Worksheet.KeyRow(kv.Key)).ThenBy(kv => Worksheet.KeyCol(kv.Key))
            .Select(kv => (Comment)kv.Value.Props["Comment"]).ToList();

        public int Count => All().Count;

        [IndexerName("_Default")]
        public Comment this[int Index] => All()[Index - 1];
        public Comment Item(int Index) => this[Index];
        public IEnumerator GetEnumerator() => All().GetEnumerator();
    }

    public partial class Range
    {
        /// <summary>The comment of the top-left cell, or null.</summary>
        public Comment Comment => _ws.TryGetCell(First.R1, First.C1)?.Props.TryGetValue("Comment", out object c) == true ? (Comment)c : null;

        public Comment AddComment(object Text = null)
        {
            if (Comment != null) throw new COMException("单元格已有批注。");
            var c = new Comment(_ws, new XlRect(First.R1, First.C1, First.R1, First.C1), A1.IsMissing(Text) ? "" : Convert.ToString(Text, CultureInfo.CurrentCulture));
            _ws.GetOrCreateCell(First.R1, First.C1).Props["Comment"] = c;
            MarkDirty();
            return c;
        }

        public void ClearComments()
        {
            foreach (XlRect a in _areas)
                foreach (var kv in _ws.StoredCellsIn(a).ToList()) kv.Value.Props.Remove("Comment");
            MarkDirty();
        }
    }

}
