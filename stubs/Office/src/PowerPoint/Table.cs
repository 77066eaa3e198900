// Stands in for Microsoft PowerPoint's interop tables (PowerPoint is a Windows host program that is not
// available here): a table shape's rows and columns with their heights and widths, cells with text, fill
// and six borders each, merged areas; a cell's Shape has the frame of its (merged) area on the slide.
// New tables look like PowerPoint's default style (blue header row, banded rows, white grid lines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    internal sealed class CellData
    {
        public Shape Shape;
        public CellData Root;
        public LineData[] Borders = Enumerable.Range(0, 6).Select(i => new LineData { Fore = new ColorData(ColorData.Pack(255, 255, 255)), Weight = 1, Visible = i < 4 }).ToArray();
        public bool Selected;

        public CellData Clone(ShapeTree tree)
        {
            var c = new CellData { Shape = Shape.CloneInto(tree, Shape.Name), Borders = Borders.Select(b => b.Clone()).ToArray() };
            return c;
        }
    }

    internal sealed class TableData
    {
        internal Shape Owner;
        internal readonly List<float> Heights = new List<float>();
        internal readonly List<float> Widths = new List<float>();
        internal readonly List<List<CellData>> Cells = new List<List<CellData>>();
        internal bool FirstRow = true, HorizBanding = true, FirstCol, LastRow, LastCol, VertBanding;
        internal string StyleId = "{5C22544A-7EE6-4342-B048-85BDC9FD1C3A}";

        private TableData() { }

        internal TableData(Shape owner, int rows, int cols, float width, float height)
        {
            Owner = owner;
            for (int c = 0; c < cols; c++) Widths.Add(width / cols);
            for (int r = 0; r < rows; r++)
            {
                Heights.Add(height / rows);
                Cells.Add(Enumerable.Range(0, cols).Select(c => NewCell(r)).ToList());
            }
        }

        internal CellData NewCell(int row)
        {
            var s = new Shape(Owner.Tree, MsoShapeType.msoAutoShape, 0, 0, 0, 0, "单元格", false) { AutoShapeType = MsoAutoShapeType.msoShapeRectangle, Body = new TextBody() };
            s.LineD.Visible = false;
            s.FillD.Fore.SetRgb(row == 0 ? ColorData.Pack(0x44, 0x72, 0xC4) : row % 2 == 1 ? ColorData.Pack(0xCF, 0xD5, 0xEA) : ColorData.Pack(0xE9, 0xEB, 0xF5));
            s.Body.Default.Color.SetRgb(row == 0 ? ColorData.Pack(255, 255, 255) : 0);
            s.Body.Default.Bold = row == 0;
            return new CellData { Shape = s };
        }

        internal TableData Clone(Shape owner)
        {
            var t = new TableData { Owner = owner, FirstRow = FirstRow, HorizBanding = HorizBanding, FirstCol = FirstCol, LastRow = LastRow, LastCol = LastCol, VertBanding = VertBanding, StyleId = StyleId };
            t.Heights.AddRange(Heights);
            t.Widths.AddRange(Widths);
            var map = new Dictionary<CellData, CellData>();
            foreach (var row in Cells) t.Cells.Add(row.Select(c => map[c] = c.Clone(owner.Tree)).ToList());
            foreach (var pair in map) if (pair.Key.Root != null) pair.Value.Root = map[pair.Key.Root];
            return t;
        }

        internal CellData At(int row, int col)
        {
            if (row < 1 || row > Cells.Count || col < 1 || col > Widths.Count) throw new COMException("单元格超出表格范围: (" + row + ", " + col + ")");
            return Cells[row - 1][col - 1];
        }

        internal (int r1, int c1, int r2, int c2) AreaOf(CellData root)
        {
            int r1 = int.MaxValue, c1 = int.MaxValue, r2 = -1, c2 = -1;
            for (int r = 0; r < Cells.Count; r++)
                for (int c = 0; c < Widths.Count; c++)
                    if (Cells[r][c] == root || Cells[r][c].Root == root) { r1 = Math.Min(r1, r); c1 = Math.Min(c1, c); r2 = Math.Max(r2, r); c2 = Math.Max(c2, c); }
            return (r1, c1, r2, c2);
        }

        /// <summary>Puts each cell's shape on the frame of its (merged) area.</summary>
        internal void Layout()
        {
            float top = Owner.Top;
            for (int r = 0; r < Cells.Count; r++)
            {
                float left = Owner.Left;
                for (int c = 0; c < Widths.Count; c++)
                {
                    CellData cell = Cells[r][c];
                    if (cell.Root == null)
                    {
                        var a = AreaOf(cell);
                        cell.Shape.SetBounds(left, top, Widths.Skip(a.c1).Take(a.c2 - a.c1 + 1).Sum(), Heights.Skip(a.r1).Take(a.r2 - a.r1 + 1).Sum());
                    }
                    left += Widths[c];
                }
                top += Heights[r];
            }
        }

        internal void Resize() => Owner.SetBounds(Owner.Left, Owner.Top, Widths.Sum(), Heights.Sum());

        internal void ScaleColumns(float width)
        {
            float old = Widths.Sum();
            if (old <= 0) return;
            for (int i = 0; i < Widths.Count; i++) Widths[i] *= width / old;
        }

        internal void ScaleRows(float height)
        {
            float old = Heights.Sum();
            if (old <= 0) return;
            for (int i = 0; i < Heights.Count; i++) Heights[i] *= height / old;
        }
    }

    public partial class Table
    {
        private readonly Shape _shape;

        internal Table(Shape shape) { _shape = shape; }

        private TableData T => _shape.TableD;

        public Rows Rows => new Rows(_shape);
        public Columns Columns => new Columns(_shape);
        public dynamic Parent => _shape;
        public Application Application => _shape.Application;

        public Cell Cell(int Row, int Column)
        {
            T.At(Row, Column);
            return new Cell(_shape, Row, Column);
        }

        /// <summary>
        /// These six flags are only stored: cells keep the colours NewCell gave them by row. In
        /// PowerPoint, switching header-row or banding options changes how the table's cells are
        /// formatted.
        /// </summary>
        public bool FirstRow { get => T.FirstRow; set => T.FirstRow = value; }
        public bool LastRow { get => T.LastRow; set => T.LastRow = value; }
        public bool FirstCol { get => T.FirstCol; set => T.FirstCol = value; }
        public bool LastCol { get => T.LastCol; set => T.LastCol = value; }
        public bool HorizBanding { get => T.HorizBanding; set => T.HorizBanding = value; }
        public bool VertBanding { get => T.VertBanding; set => T.VertBanding = value; }
        public TableStyle Style => new TableStyle(T.StyleId);

        /// <summary>
        /// Only the style id is recorded, and SaveFormatting is ignored, so cell fills and text
        /// colours stay as they are. PowerPoint reformats the table with the chosen style.
        /// </summary>
        public void ApplyStyle(string StyleID = "", bool SaveFormatting = false) => T.StyleId = StyleID;

        public void ScaleProportionally(float scale)
        {
            for (int i = 0; i < T.Widths.Count; i++) T.Widths[i] *= scale;
            for (int i = 0; i < T.Heights.Count; i++) T.Heights[i] *= scale;
            T.Resize();
        }
    }

    public partial class TableStyle
    {
        internal TableStyle(string id) { Id = id; }

        public string Id { get; }
        /// <summary>
        /// Name returns the style id. PowerPoint reports the style's display name here.
        /// </summary>
        public string Name => Id;
    }

    public partial class Rows : IEnumerable
    {
        private readonly Shape _shape;

        internal Rows(Shape shape) { _shape = shape; }

        private TableData T => _shape.TableD;

        public int Count => T.Cells.Count;

        [IndexerName("_Default")]
        public Row this[int Index] => Item(Index);

        public Row Item(int Index)
        {
            if (Index < 1 || Index > Count) throw new COMException("行超出表格范围: " + Index);
            return new Row(_shape, Index);
        }

        /// <summary>Adds a row before BeforeRow (-1 = at the end), formatted like the row it follows.</summary>
        public Row Add(int BeforeRow = -1)
        {
            int at = BeforeRow < 1 || BeforeRow > Count ? Count : BeforeRow - 1;
            int model = Math.Max(0, at - 1);
            T.Heights.Insert(at, T.Heights[model]);
            T.Cells.Insert(at, T.Cells[model].Select(c => c.Clone(_shape.Tree)).ToList());
            T.Cells[at].ForEach(c => { c.Root = null; c.Shape.Body.Replace(0, c.Shape.Body.Text.Length, ""); });
            T.Resize();
            return new Row(_shape, at + 1);
        }

        public IEnumerator GetEnumerator() => Enumerable.Range(1, Count).Select(i => new Row(_shape, i)).ToList().GetEnumerator();
    }

    public partial class Row
    {
        private readonly Shape _shape;
        private readonly int _index;

        internal Row(Shape shape, int index) { _shape = shape; _index = index; }

        private TableData T => _shape.TableD;

        public float Height
        {
            get => T.Heights[_index - 1];
            set
            {
                T.Heights[_index - 1] = value;
                T.Resize();
            }
        }

        public CellRange Cells => new CellRange(_shape, Enumerable.Range(1, T.Widths.Count).Select(c => (_index, c)).ToList());

        public void Delete()
        {
            T.Heights.RemoveAt(_index - 1);
            T.Cells.RemoveAt(_index - 1);
            T.Resize();
            if (T.Cells.Count == 0) _shape.Delete();
        }

        public void Select() => Cells.Cast<Cell>().ToList().ForEach(c => c.Select());
    }

    public partial class Columns : IEnumerable
    {
        private readonly Shape _shape;

        internal Columns(Shape shape) { _shape = shape; }

        private TableData T => _shape.TableD;

        public int Count => T.Widths.Count;

        [IndexerName("_Default")]
        public Column this[int Index] => Item(Index);

        public Column Item(int Index)
        {
            if (Index < 1 || Index > Count) throw new COMException("列超出表格范围: " + Index);
            return new Column(_shape, Index);
        }

        public Column Add(int BeforeColumn = -1)
        {
            int at = BeforeColumn < 1 || BeforeColumn > Count ? Count : BeforeColumn - 1;
            int model = Math.Max(0, at - 1);
            T.Widths.Insert(at, T.Widths[model]);
            foreach (var row in T.Cells)
            {
                CellData c = row[model].Clone(_shape.Tree);
                c.Root = null;
                c.Shape.Body.Replace(0, c.Shape.Body.Text.Length, "");
                row.Insert(at, c);
            }
            T.Resize();
            return new Column(_shape, at + 1);
        }

        public IEnumerator GetEnumerator() => Enumerable.Range(1, Count).Select(i => new Column(_shape, i)).ToList().GetEnumerator();
    }

    public partial class Column
    {
        private readonly Shape _shape;
        private readonly int _index;

        internal Column(Shape shape, int index) { _shape = shape; _index = index; }

        private TableData T => _shape.TableD;

        public float Width
        {
            get => T.Widths[_index - 1];
            set
            {
                T.Widths[_index - 1] = value;
                T.Resize();
            }
        }

        public CellRange Cells => new CellRange(_shape, Enumerable.Range(1, T.Cells.Count).Select(r => (r, _index)).ToList());

        public void Delete()
        {
            T.Widths.RemoveAt(_index - 1);
            T.Cells.ForEach(row => row.RemoveAt(_index - 1));
            T.Resize();
            if (T.Widths.Count == 0) _shape.Delete();
        }

        public void Select() => Cells.Cast<Cell>().ToList().ForEach(c => c.Select());
    }

    public partial class CellRange : IEnumerable
    {
        private readonly Shape _shape;
        private readonly List<(int r, int c)> _cells;

        internal CellRange(Shape shape, List<(int, int)> cells) { _shape = shape; _cells = cells; }

        public int Count => _cells.Count;

        [IndexerName("_Default")]
        public Cell this[int Index] => Item(Index);

        public Cell Item(int Index) => new Cell(_shape, _cells[Index - 1].r, _cells[Index - 1].c);

        public Borders Borders => new Borders(() => _cells.Select(rc => _shape.TableD.At(rc.r, rc.c)).ToList());

        public IEnumerator GetEnumerator() => _cells.Select(rc => new Cell(_shape, rc.r, rc.c)).ToList().GetEnumerator();
    }

    public partial class Cell
    {
        private readonly Shape _table;
        private readonly int _row, _col;

        internal Cell(Shape table, int row, int col) { _table = table; _row = row; _col = col; }

        private TableData T => _table.TableD;
        private CellData Data => T.At(_row, _col);

        /// <summary>The cell's text and fill, framed on its (merged) area.</summary>
        public Shape Shape
        {
            get
            {
                T.Layout();
                return (Data.Root ?? Data).Shape;
            }
        }

        public Borders Borders => new Borders(() => new List<CellData> { Data });
        public bool Selected => Data.Selected;
        public dynamic Parent => _table;

        public void Select()
        {
            Data.Selected = true;
            _table.Select();
        }

        /// <summary>Merges the rectangle spanned by this cell and MergeTo; the texts join into the top-left cell.</summary>
        public void Merge(Cell MergeTo)
        {
            int r1 = Math.Min(_row, MergeTo._row), r2 = Math.Max(_row, MergeTo._row), c1 = Math.Min(_col, MergeTo._col), c2 = Math.Max(_col, MergeTo._col);
            for (bool grown = true; grown;)
            {
                grown = false;
                for (int r = r1; r <= r2; r++)
                    for (int c = c1; c <= c2; c++)
                    {
                        CellData d = T.At(r, c);
                        var a = T.AreaOf(d.Root ?? d);
                        if (a.r1 + 1 < r1 || a.c1 + 1 < c1 || a.r2 + 1 > r2 || a.c2 + 1 > c2)
                        {
                            r1 = Math.Min(r1, a.r1 + 1); c1 = Math.Min(c1, a.c1 + 1); r2 = Math.Max(r2, a.r2 + 1); c2 = Math.Max(c2, a.c2 + 1);
                            grown = true;
                        }
                    }
            }
            CellData root = T.At(r1, c1).Root ?? T.At(r1, c1);
            for (int r = r1; r <= r2; r++)
                for (int c = c1; c <= c2; c++)
                {
                    CellData d = T.At(r, c);
                    if (d == root || d.Root == root) continue;
                    if (d.Root == null && d.Shape.Body.Text.Length > 0)
                    {
                        TextBody body = root.Shape.Body;
                        body.Replace(body.Text.Length, 0, (body.Text.Length > 0 ? "\r" : "") + d.Shape.Body.Text);
                    }
                    d.Root = root;
                }
            for (int r = 0; r < T.Cells.Count; r++)
                for (int c = 0; c < T.Widths.Count; c++)
                    if (T.Cells[r][c].Root != null && T.Cells[r][c].Root.Root != null) T.Cells[r][c].Root = T.Cells[r][c].Root.Root;
        }

        /// <summary>Undoes the merge of the area this cell is in (the text stays in the top-left cell).</summary>
        public void Split(int NumRows, int NumColumns)
        {
            // NumRows and NumColumns are ignored: the cells of the merged area are only made
            // separate again and no cell is divided. PowerPoint splits the cell into NumRows by
            // NumColumns cells.
            CellData root = Data.Root ?? Data;
            foreach (var row in T.Cells) foreach (CellData d in row) if (d.Root == root) d.Root = null;
        }
    }

    /// <summary>The six borders of table cells (top, left, bottom, right, two diagonals).</summary>
    public partial class Borders
    {
        private readonly Func<List<CellData>> _cells;

        internal Borders(Func<List<CellData>> cells) { _cells = cells; }

        [IndexerName("_Default")]
        public LineFormat this[PpBorderType BorderType] => Item(BorderType);

        public LineFormat Item(PpBorderType BorderType) => new LineFormat(_cells().Select(c => c.Borders[(int)BorderType - 1]).ToList());

        public int Count => 6;
    }
}
