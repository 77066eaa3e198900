// Stands in for Microsoft Word's interop Selection (Word is a Windows host program that is not
// available here): the selected stretch of the active document (a range that follows edits), the
// selected cells of a column, or a selected floating shape.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Office.Interop.Word
{
    public partial class Selection
    {
        private readonly Document _doc;

        internal Selection(Document doc)
        {
            _doc = doc;
            R = new Range(doc.MainStory, 0, 0);
        }

        /// <summary>The selected stretch; a new range when the selection moves to another story.</summary>
        internal Range R;

        /// <summary>Cells chosen by SelectColumn (a column is no contiguous stretch of text).</summary>
        internal List<CellData> ColumnCells;

        internal ShapeData SelectedShape;

        internal void Set(Range r)
        {
            R = r.Story == R.Story ? R : new Range(r.Story, 0, 0);
            R.SetRange(r.Start, r.End);
            ColumnCells = null;
            SelectedShape = null;
        }

        public Application Application => _doc.Application;

        public Document Document => _doc;

        public Range Range => R.Duplicate;

        public int Start
        {
            get => R.Start;
            set
            {
                R.Start = value;
                ColumnCells = null;
            }
        }

        public int End
        {
            get => R.End;
            set
            {
                R.End = value;
                ColumnCells = null;
            }
        }

        public void SetRange(int Start, int End)
        {
            R.SetRange(Start, End);
            ColumnCells = null;
            SelectedShape = null;
        }

        public string Text
        {
            get => R.Text;
            set => R.Text = value;
        }

        public WdSelectionType Type
        {
            get
            {
                if (SelectedShape != null) return WdSelectionType.wdSelectionShape;
                if (ColumnCells != null) return WdSelectionType.wdSelectionColumn;
                if (R.End == R.Start) return WdSelectionType.wdSelectionIP;
                if (R.End - R.Start == 1 && R.Story.Info[R.Start].Picture != null) return WdSelectionType.wdSelectionInlineShape;
                return WdSelectionType.wdSelectionNormal;
            }
        }

        public WdStoryType StoryType => R.StoryType;

        public Font Font
        {
            get => R.Font;
            set => R.Font = value;
        }

        public ParagraphFormat ParagraphFormat
        {
            get => R.ParagraphFormat;
            set => R.ParagraphFormat = value;
        }

        public Paragraphs Paragraphs => R.Paragraphs;

        public Tables Tables => R.Tables;

        public Cells Cells => ColumnCells != null ? new Cells(R.Story, ColumnCells) : R.Cells;

        public Sections Sections => R.Sections;

        public InlineShapes InlineShapes => R.InlineShapes;

        public Characters Characters => R.Characters;

        public Fields Fields => R.Fields;

        public Hyperlinks Hyperlinks => R.Hyperlinks;

        public Find Find => R.Find;

        public PageSetup PageSetup => R.PageSetup;

        /// <summary>The selected shape, else the shapes anchored in the selected text.</summary>
        public ShapeRange ShapeRange => SelectedShape != null
            ? new ShapeRange(new List<Shape> { new Shape(_doc, SelectedShape) })
            : R.ShapeRange;

        /// <summary>The header or footer the selection is in.</summary>
        public HeaderFooter HeaderFooter => _doc.HeaderFooterOf(R.Story) ?? throw new System.Runtime.InteropServices.COMException("所选内容不在页眉或页脚中。");

        public RangeInformation Information => R.Information;

        public object get_Information(WdInformation Type) => R.get_Information(Type);

        public void Collapse(object Direction = null)
        {
            R.Collapse(Direction);
            ColumnCells = null;
        }

        public void Collapse(ref object Direction) => Collapse(Direction);

        public void InsertAfter(string Text) => R.InsertAfter(Text);

        public void InsertBefore(string Text) => R.InsertBefore(Text);

        public void InsertBreak(object Type = null) => R.InsertBreak(Type);

        public void InsertBreak(ref object Type) => R.InsertBreak(Type);

        /// <summary>Types text as the user would: it replaces the selection and the cursor ends after it.</summary>
        public void TypeText(string Text)
        {
            R.Text = Text;
            R.Collapse(WdCollapseDirection.wdCollapseEnd);
        }

        public void TypeParagraph() => TypeText("\r");

        public void WholeStory()
        {
            R.SetRange(0, R.Story.Length);
            ColumnCells = null;
        }

        /// <summary>Selects the column of the cell the selection starts in.</summary>
        public void SelectColumn()
        {
            CellData cell = R.Story.Info[Math.Min(R.Start, R.Story.Length - 1)].Cell
                ?? throw new System.Runtime.InteropServices.COMException("此命令无效，因为所选内容不在表格中。");
            ColumnCells = R.Story.CellsOf(cell.Table).Where(c => c.Column == cell.Column).ToList();
            R.SetRange(R.Story.CellStart(ColumnCells[0]), R.Story.CellEnd(ColumnCells[ColumnCells.Count - 1]) + 1);
        }

        public void Copy() => R.Copy();

        public void Paste() => R.Paste();

        public int Delete(object Unit = null, object Count = null) => R.Delete(Unit, Count);

        public void Select() { }
    }
}
