// Stands in for Microsoft Word's interop Table(s), Row(s), Column(s) and Cell(s) (Word is a Windows
// host program that is not available here): a table is a run of cells in a story, each cell its text
// and end-of-cell mark, with rows, columns, borders, shading and widths kept beside it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Word
{
    public partial class Tables : IEnumerable
    {
        private readonly Story _story;
        private readonly int _start;
        private readonly int _end;

        internal Tables(Story story, int start, int end)
        {
            _story = story;
            _start = start;
            _end = end;
        }

        private List<Table> Items() => _story.TablesIn(_start, Math.Max(_end, _start + 1)).Select(t => new Table(_story, t)).ToList();

        public int Count => Items().Count;

        [IndexerName("_Default")]
        public Table this[int Index]
        {
            get
            {
                List<Table> items = Items();
                if (Index < 1 || Index > items.Count) throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
                return items[Index - 1];
            }
        }

        public Table Item(int Index) => this[Index];

        /// <summary>Adds a NumRows × NumColumns table in place of the range (before its paragraph when collapsed).</summary>
        public Table Add(Range Range, int NumRows, int NumColumns, object DefaultTableBehavior = null, object AutoFitBehavior = null)
        {
            if (NumRows < 1 || NumColumns < 1 || NumColumns > 63) throw new System.Runtime.InteropServices.COMException("数值超出范围。");
            if (Range.End > Range.Start) Range.Text = "";
            Story s = Range.Story;
            // Word can add a table inside a cell of another table, giving a nested table; this
            // stub throws a COMException instead whenever the insertion point lies in a cell.
            if (s.Info[Math.Min(Range.Start, s.Length - 1)].Cell != null) throw new System.Runtime.InteropServices.COMException("此替身不支持嵌套表格。");
            Document doc = s.Doc;
            float width = doc == null ? 415f : doc.PageSetupAt(s, Range.Start).TextWidth;
            // The table goes before the range's paragraph, which follows it.
            int pos = s.ParagraphStartAt(Range.Start);
            TableData t = s.InsertTable(pos, NumRows, NumColumns, width);
            // DefaultTableBehavior is ignored here, whereas in Word it chooses whether the new
            // table has AutoFit turned on. Only AutoFitBehavior is kept, and only when it is given
            // and is not Missing.
            if (AutoFitBehavior != null && !(AutoFitBehavior is System.Reflection.Missing)) t.AutoFit = (WdAutoFitBehavior)Convert.ToInt32(AutoFitBehavior);
            int tableStart = s.TableStart(t);
            Range.SetRange(tableStart, tableStart);
            return new Table(s, t);
        }

        public Table Add(Range Range, int NumRows, int NumColumns, ref object DefaultTableBehavior, ref object AutoFitBehavior)
            => Add(Range, NumRows, NumColumns, DefaultTableBehavior, AutoFitBehavior);

        public IEnumerator GetEnumerator() => Items().GetEnumerator();
    }

    public partial class Table
    {
        internal readonly Story Story;
        internal readonly TableData Data;

        internal Table(Story story, TableData data)
        {
            Story = story;
            Data = data;
        }

        // One table, one object, as interop hands back one wrapper per COM object.
        public override bool Equals(object obj) => obj is Table t && t.Data == Data;

        public override int GetHashCode() => Data.GetHashCode();

        private void Check()
        {
            if (Story.TableStart(Data) < 0) throw new System.Runtime.InteropServices.COMException("对象已被删除。");
        }

        public Range Range
        {
            get
            {
                Check();
                return new Range(Story, Story.TableStart(Data), Story.TableEnd(Data));
            }
        }

        public Application Application => Story.Doc?.Application;

        public Rows Rows => new Rows(this);

        public Columns Columns => new Columns(this);

        public Cell Cell(int Row, int Column)
        {
            Check();
            CellData c = Story.CellsOf(Data).FirstOrDefault(x => Data.Rows.IndexOf(x.Row) == Row - 1 && Data.Columns.IndexOf(x.Column) == Column - 1);
            if (c == null) throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
            return new Cell(Story, c);
        }

        public Borders Borders => new Borders(() => new List<BorderSet> { Data.Borders }, Story);

        public Shading Shading => new Shading(
            () => Story.CellsOf(Data).Select(c => c.Shading).Distinct().Count() == 1 ? Story.CellsOf(Data)[0].Shading : WdColor.wdColorAutomatic,
            v =>
            {
                foreach (CellData c in Story.CellsOf(Data)) c.Shading = v;
                Story.Touch();
            });

        public bool AllowAutoFit
        {
            get => Data.AllowAutoFit;
            set => Data.AllowAutoFit = value;
        }

        /// <summary>Fits columns to the window (full text width) or to the content (width by the longest text of each column).</summary>
        public void AutoFitBehavior(WdAutoFitBehavior Behavior)
        {
            Data.AutoFit = Behavior;
            float total = Story.Doc == null ? 415f : Story.Doc.PageSetupAt(Story, Story.TableStart(Data)).TextWidth;
            if (Behavior == WdAutoFitBehavior.wdAutoFitWindow)
            {
                foreach (ColumnData c in Data.Columns) c.Width = total / Data.Columns.Count;
                Data.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPercent;
                Data.PreferredWidth = 100f;
            }
            else if (Behavior == WdAutoFitBehavior.wdAutoFitContent)
            {
                List<CellData> cells = Story.CellsOf(Data);
                foreach (ColumnData col in Data.Columns)
                {
                    double widest = cells.Where(c => c.Column == col)
                        .Select(c => Excel.StubNumberFormat.TextWidth(Story.Slice(Story.CellStart(c), Story.CellEnd(c), false)))
                        .DefaultIfEmpty(0).Max();
                    // Word measures the laid-out text, but this stub estimates each column's width
                    // from its widest cell. For example, a widest TextWidth of 10 gives 10 × 5.25
                    // + 10.8 = 63.3 points. The result is never below 20 and never above the text
                    // width.
                    col.Width = (float)Math.Min(total, Math.Max(20, widest * 5.25 + 10.8));
                }
            }
            Story.Touch();
        }

        public float PreferredWidth
        {
            get => Data.PreferredWidth;
            set => Data.PreferredWidth = value;
        }

        public WdPreferredWidthType PreferredWidthType
        {
            get => Data.PreferredWidthType;
            set => Data.PreferredWidthType = value;
        }

        /// <summary>The table style (a Style or its name); setting it takes over the style's borders.</summary>
        public object Style
        {
            get => Data.Style;
            set
            {
                // Setting a style here copies only the table borders and the first-row condition
                // (borders, shading, font) onto the cells. Word also applies the style's other
                // conditional formats, such as last row, first column and banded rows.
                Style s = Story.Doc.Styles.Resolve(value);
                Data.Style = s;
                foreach (var kv in s.TableData.Borders.Lines) Data.Borders.Lines[kv.Key] = kv.Value.Clone();
                if (s.Conditions.TryGetValue(WdConditionCode.wdFirstRow, out TableData header) && Data.Rows.Count > 0)
                {
                    foreach (CellData c in Story.CellsOf(Data).Where(c => c.Row == Data.Rows[0]))
                    {
                        foreach (var kv in header.Borders.Lines) c.Borders.Lines[kv.Key] = kv.Value.Clone();
                        if (header.Shading != WdColor.wdColorAutomatic) c.Shading = header.Shading;
                        if (!header.Font.IsEmpty)
                        {
                            int cs = Story.CellStart(c), ce = Story.CellEnd(c);
                            FontTarget.ForRange(new Range(Story, cs, ce)).Set(f => header.Font.CopySetTo(f));
                        }
                    }
                }
                Story.Touch();
            }
        }

        public void Delete()
        {
            Check();
            Story.Delete(Story.TableStart(Data), Story.TableEnd(Data));
        }

        public void Select() => Range.Select();
    }

    public partial class Rows : IEnumerable
    {
        private readonly Table _table;

        internal Rows(Table table) { _table = table; }

        private TableData Data => _table.Data;

        public int Count => Data.Rows.Count;

        [IndexerName("_Default")]
        public Row this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Data.Rows.Count) throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
                return new Row(_table, Data.Rows[Index - 1]);
            }
        }

        public Row First => this[1];

        public Row Last => this[Count];

        public Row Add(object BeforeRow = null)
        {
            RowData before = BeforeRow is Row r ? r.Data : null;
            return new Row(_table, _table.Story.InsertRow(Data, before));
        }

        private void All(Action<RowData> change)
        {
            foreach (RowData r in Data.Rows) change(r);
            _table.Story.Touch();
        }

        public WdRowAlignment Alignment
        {
            get => Data.Alignment;
            set
            {
                Data.Alignment = value;
                _table.Story.Touch();
            }
        }

        public int AllowBreakAcrossPages
        {
            get => Data.Rows.All(r => r.AllowBreakAcrossPages != 0) ? -1 : 0;
            set => All(r => r.AllowBreakAcrossPages = value != 0 ? -1 : 0);
        }

        public int HeadingFormat
        {
            get => Data.Rows.Count > 0 && Data.Rows.All(r => r.HeadingFormat != 0) ? -1 : 0;
            set => All(r => r.HeadingFormat = value != 0 ? -1 : 0);
        }

        public float Height
        {
            get => Data.Rows.Select(r => r.Height).Distinct().Count() == 1 ? Data.Rows[0].Height : (float)WdConstants.wdUndefined;
            set => All(r => r.Height = value);
        }

        public WdRowHeightRule HeightRule
        {
            get => Data.Rows.Count > 0 ? Data.Rows[0].HeightRule : WdRowHeightRule.wdRowHeightAuto;
            set => All(r => r.HeightRule = value);
        }

        /// <summary>Position of a floating table; this stand-in keeps tables in line, so these are only kept.</summary>
        public WdRelativeVerticalPosition RelativeVerticalPosition { get; set; } = WdRelativeVerticalPosition.wdRelativeVerticalPositionParagraph;

        public float VerticalPosition { get; set; }

        public IEnumerator GetEnumerator() => Data.Rows.Select(r => new Row(_table, r)).ToList().GetEnumerator();
    }

    public partial class Row
    {
        private readonly Table _table;
        internal readonly RowData Data;

        internal Row(Table table, RowData data)
        {
            _table = table;
            Data = data;
        }

        private List<CellData> CellList => _table.Story.CellsOf(_table.Data).Where(c => c.Row == Data).ToList();

        public int Index => _table.Data.Rows.IndexOf(Data) + 1;

        public Range Range
        {
            get
            {
                List<CellData> cells = CellList;
                return new Range(_table.Story, _table.Story.CellStart(cells[0]), _table.Story.CellEnd(cells[cells.Count - 1]) + 1);
            }
        }

        public Cells Cells => new Cells(_table.Story, CellList);

        public Borders Borders => Cells.Borders;

        public Shading Shading => Cells.Shading;

        public int HeadingFormat
        {
            get => Data.HeadingFormat;
            set => Data.HeadingFormat = value != 0 ? -1 : 0;
        }

        public float Height
        {
            get => Data.Height;
            set => Data.Height = value;
        }

        public WdRowHeightRule HeightRule
        {
            get => Data.HeightRule;
            set => Data.HeightRule = value;
        }

        public void Delete() => _table.Story.DeleteRow(_table.Data, Data);
    }

    public partial class Columns : IEnumerable
    {
        private readonly Table _table;

        internal Columns(Table table) { _table = table; }

        public int Count => _table.Data.Columns.Count;

        [IndexerName("_Default")]
        public Column this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Count) throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
                return new Column(_table, _table.Data.Columns[Index - 1]);
            }
        }

        public Column First => this[1];

        public Column Last => this[Count];

        /// <summary>
        /// BeforeColumn is ignored here, whereas Word inserts the new column before the given one.
        /// </summary>
        public Column Add(object BeforeColumn = null) => new Column(_table, _table.Story.AddColumn(_table.Data));

        /// <summary>Fits each column to its content.</summary>
        public void AutoFit() => _table.AutoFitBehavior(WdAutoFitBehavior.wdAutoFitContent);

        public IEnumerator GetEnumerator() => _table.Data.Columns.Select(c => new Column(_table, c)).ToList().GetEnumerator();
    }

    public partial class Column
    {
        private readonly Table _table;
        private readonly ColumnData _data;

        internal Column(Table table, ColumnData data)
        {
            _table = table;
            _data = data;
        }

        public int Index => _table.Data.Columns.IndexOf(_data) + 1;

        public Cells Cells => new Cells(_table.Story, _table.Story.CellsOf(_table.Data).Where(c => c.Column == _data).ToList());

        public float Width
        {
            get => _data.Width;
            set
            {
                _data.Width = value;
                _table.Story.Touch();
            }
        }

        public float PreferredWidth
        {
            get => _data.PreferredWidth;
            set => _data.PreferredWidth = value;
        }

        public WdPreferredWidthType PreferredWidthType
        {
            get => _data.PreferredWidthType;
            set => _data.PreferredWidthType = value;
        }

        public void Delete() => _table.Story.DeleteColumn(_table.Data, _data);
    }

    public partial class Cells : IEnumerable
    {
        private readonly Story _story;
        private readonly List<CellData> _cells;

        internal Cells(Story story, List<CellData> cells)
        {
            _story = story;
            _cells = cells;
        }

        public int Count => _cells.Count;

        [IndexerName("_Default")]
        public Cell this[int Index]
        {
            get
            {
                if (Index < 1 || Index > _cells.Count) throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
                return new Cell(_story, _cells[Index - 1]);
            }
        }

        public Cell Item(int Index) => this[Index];

        public WdCellVerticalAlignment VerticalAlignment
        {
            get => _cells.Select(c => c.VerticalAlignment).Distinct().Count() == 1 ? _cells[0].VerticalAlignment : (WdCellVerticalAlignment)WdConstants.wdUndefined;
            set
            {
                foreach (CellData c in _cells) c.VerticalAlignment = value;
                _story.Touch();
            }
        }

        public Borders Borders => new Borders(() => _cells.Select(c => c.Borders).ToList(), _story);

        public Shading Shading => new Shading(
            () => _cells.Count > 0 && _cells.All(c => c.Shading == _cells[0].Shading) ? _cells[0].Shading : (WdColor)WdConstants.wdUndefined,
            v =>
            {
                foreach (CellData c in _cells) c.Shading = v;
                _story.Touch();
            });

        public IEnumerator GetEnumerator() => _cells.Select(c => new Cell(_story, c)).ToList().GetEnumerator();
    }

    public partial class Cell
    {
        private readonly Story _story;
        internal readonly CellData Data;

        internal Cell(Story story, CellData data)
        {
            _story = story;
            Data = data;
        }

        public Range Range
        {
            get
            {
                int end = _story.CellEnd(Data);
                if (end < 0) throw new System.Runtime.InteropServices.COMException("对象已被删除。");
                return new Range(_story, _story.CellStart(Data), end + 1);
            }
        }

        public int RowIndex => Data.Table.Rows.IndexOf(Data.Row) + 1;

        public int ColumnIndex => Data.Table.Columns.IndexOf(Data.Column) + 1;

        public Row Row => new Row(new Table(_story, Data.Table), Data.Row);

        public Column Column => new Column(new Table(_story, Data.Table), Data.Column);

        public Cell Next
        {
            get
            {
                List<CellData> cells = _story.CellsOf(Data.Table);
                int i = cells.IndexOf(Data);
                return i >= 0 && i + 1 < cells.Count ? new Cell(_story, cells[i + 1]) : null;
            }
        }

        public Borders Borders => new Borders(() => new List<BorderSet> { Data.Borders }, _story);

        public Shading Shading => new Shading(() => Data.Shading, v =>
        {
            Data.Shading = v;
            _story.Touch();
        });

        public WdCellVerticalAlignment VerticalAlignment
        {
            get => Data.VerticalAlignment;
            set => Data.VerticalAlignment = value;
        }

        public float Width
        {
            get => Data.Width ?? Data.Column.Width;
            set => Data.Width = value;
        }

        public float Height
        {
            get => Data.Row.Height;
            set => Data.Row.Height = value;
        }

        public float TopPadding
        {
            get => Data.TopPadding;
            set => Data.TopPadding = value;
        }

        public float BottomPadding
        {
            get => Data.BottomPadding;
            set => Data.BottomPadding = value;
        }

        public float LeftPadding
        {
            get => Data.LeftPadding;
            set => Data.LeftPadding = value;
        }

        public float RightPadding
        {
            get => Data.RightPadding;
            set => Data.RightPadding = value;
        }

        public void Select() => Range.Select();
    }
}
