// Stands in for Microsoft Word's interop Section(s), PageSetup, TextColumns, HeadersFooters,
// HeaderFooter and PageNumbers (Word is a Windows host program that is not available here): a
// section ends at a section break of the main story (the last one at its end) and keeps its page
// setup and its own header and footer stories, which follow the previous section's while linked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Keeps each section's page setup, header and footer links and page-number settings in a
    /// SectionData held by the document. Section, PageSetup, TextColumns, HeadersFooters,
    /// HeaderFooter and PageNumbers are views that read and write that data directly. Changes to
    /// margins, page size or orientation mark the main story as changed. Header and footer text
    /// comes from the document's story for the section, or from the previous section's story while
    /// linked.
    /// </summary>
    public enum WdSectionStart { wdSectionContinuous = 0, wdSectionNewColumn = 1, wdSectionNewPage = 2, wdSectionEvenPage = 3, wdSectionOddPage = 4 }

    /// <summary>A section's page setup, headers and footers, kept on its section break.</summary>
    internal sealed class SectionData
    {
        internal float TopMargin = 72f, BottomMargin = 72f, LeftMargin = 90f, RightMargin = 90f;
        internal float HeaderDistance = 42.55f, FooterDistance = 49.6f;
        internal float PageWidth = 595.3f, PageHeight = 841.9f;
        internal WdOrientation Orientation = WdOrientation.wdOrientPortrait;
        internal WdPaperSize PaperSize = WdPaperSize.wdPaperA4;
        internal WdGutterStyle GutterPos = WdGutterStyle.wdGutterPosLeft;
        internal int MirrorMargins;
        internal int DifferentFirstPage;
        internal int OddAndEvenPages;
        internal int TextColumnCount = 1;
        internal int LineBetween;
        internal float LinesPage = 44f, CharsLine = 39f;
        internal WdSectionStart SectionStart = WdSectionStart.wdSectionNewPage;
        internal bool RestartNumbering;
        internal int StartingNumber = 1;
        internal WdPageNumberStyle NumberStyle = WdPageNumberStyle.wdPageNumberStyleArabic;
        internal Dictionary<(bool footer, WdHeaderFooterIndex index), Story> Stories = new Dictionary<(bool, WdHeaderFooterIndex), Story>();
        internal HashSet<(bool footer, WdHeaderFooterIndex index)> Unlinked = new HashSet<(bool, WdHeaderFooterIndex)>();

        /// <summary>A copy for a new section made by a break: same page setup, headers and footers linked to this one.</summary>
        internal SectionData CloneSetup()
        {
            var c = (SectionData)MemberwiseClone();
            c.Stories = new Dictionary<(bool, WdHeaderFooterIndex), Story>();
            c.Unlinked = new HashSet<(bool, WdHeaderFooterIndex)>();
            c.RestartNumbering = false;
            return c;
        }

        internal float TextWidth => PageWidth - LeftMargin - RightMargin;
    }

    public partial class Sections : IEnumerable
    {
        private readonly Document _doc;
        private readonly int _start;
        private readonly int _end;

        internal Sections(Document doc, int start = 0, int end = int.MaxValue)
        {
            _doc = doc;
            _start = start;
            _end = end;
        }

        private List<Section> Items()
        {
            List<SectionData> all = _doc.SectionList();
            var list = new List<Section>();
            for (int i = 0; i < all.Count; i++)
            {
                var s = new Section(_doc, all[i]);
                Range r = s.Range;
                if (_end == int.MaxValue || (r.Start < Math.Max(_end, _start + 1) && r.End > _start)) list.Add(s);
            }
            return list;
        }

        public int Count => Items().Count;

        public Section First => Items().First();

        public Section Last => Items().Last();

        [IndexerName("_Default")]
        public Section this[int Index]
        {
            get
            {
                List<Section> items = Items();
                if (Index < 1 || Index > items.Count) throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
                return items[Index - 1];
            }
        }

        public IEnumerator GetEnumerator() => Items().GetEnumerator();
    }

    public partial class Section
    {
        private readonly Document _doc;
        internal readonly SectionData Data;

        internal Section(Document doc, SectionData data)
        {
            _doc = doc;
            Data = data;
        }

        public int Index => _doc.SectionList().IndexOf(Data) + 1;

        public Range Range
        {
            get
            {
                _doc.SectionBounds(Data, out int start, out int end);
                return new Range(_doc.MainStory, start, end);
            }
        }

        public PageSetup PageSetup => new PageSetup(_doc, Data);

        public HeadersFooters Headers => new HeadersFooters(_doc, Data, false);

        public HeadersFooters Footers => new HeadersFooters(_doc, Data, true);

        public override bool Equals(object obj) => obj is Section s && s.Data == Data;

        public override int GetHashCode() => Data.GetHashCode();
    }

    public partial class PageSetup
    {
        private readonly Document _doc;
        private readonly SectionData _d;

        internal PageSetup(Document doc, SectionData data)
        {
            _doc = doc;
            _d = data;
        }

        private void Touch() => _doc.MainStory.Touch();

        public float TopMargin { get => _d.TopMargin; set { _d.TopMargin = value; Touch(); } }
        public float BottomMargin { get => _d.BottomMargin; set { _d.BottomMargin = value; Touch(); } }
        public float LeftMargin { get => _d.LeftMargin; set { _d.LeftMargin = value; Touch(); } }
        public float RightMargin { get => _d.RightMargin; set { _d.RightMargin = value; Touch(); } }
        public float HeaderDistance { get => _d.HeaderDistance; set { _d.HeaderDistance = value; Touch(); } }
        public float FooterDistance { get => _d.FooterDistance; set { _d.FooterDistance = value; Touch(); } }
        public float PageWidth { get => _d.PageWidth; set { _d.PageWidth = value; Touch(); } }
        public float PageHeight { get => _d.PageHeight; set { _d.PageHeight = value; Touch(); } }

        /// <summary>Turning the page swaps its width and height, as in Word.</summary>
        public WdOrientation Orientation
        {
            get => _d.Orientation;
            set
            {
                if (value == _d.Orientation) return;
                _d.Orientation = value;
                float w = _d.PageWidth;
                _d.PageWidth = _d.PageHeight;
                _d.PageHeight = w;
                Touch();
            }
        }

        public WdPaperSize PaperSize
        {
            get => _d.PaperSize;
            set
            {
                // Any size other than Letter gets A4's width and height in this stub, unlike Word,
                // which sets each paper size's own dimensions (Legal, for example, is 612 by 1008
                // points).
                _d.PaperSize = value;
                bool landscape = _d.Orientation == WdOrientation.wdOrientLandscape;
                float w = value == WdPaperSize.wdPaperLetter ? 612f : 595.3f, h = value == WdPaperSize.wdPaperLetter ? 792f : 841.9f;
                _d.PageWidth = landscape ? h : w;
                _d.PageHeight = landscape ? w : h;
                Touch();
            }
        }

        public WdGutterStyle GutterPos { get => _d.GutterPos; set => _d.GutterPos = value; }
        public int MirrorMargins { get => _d.MirrorMargins; set => _d.MirrorMargins = value != 0 ? -1 : 0; }
        public int DifferentFirstPageHeaderFooter { get => _d.DifferentFirstPage; set => _d.DifferentFirstPage = value != 0 ? -1 : 0; }
        public int OddAndEvenPagesHeaderFooter { get => _d.OddAndEvenPages; set => _d.OddAndEvenPages = value != 0 ? -1 : 0; }
        public float LinesPage { get => _d.LinesPage; set => _d.LinesPage = value; }
        public float CharsLine { get => _d.CharsLine; set => _d.CharsLine = value; }
        public WdSectionStart SectionStart { get => _d.SectionStart; set => _d.SectionStart = value; }

        public TextColumns TextColumns => new TextColumns(_d);

        internal float TextWidth => _d.TextWidth;
    }

    public partial class TextColumns
    {
        private readonly SectionData _d;

        internal TextColumns(SectionData data) { _d = data; }

        public int Count => _d.TextColumnCount;

        public int LineBetween
        {
            get => _d.LineBetween;
            set => _d.LineBetween = value != 0 ? -1 : 0;
        }

        public void SetCount(int NumColumns)
        {
            if (NumColumns < 1 || NumColumns > 45) throw new System.Runtime.InteropServices.COMException("数值超出范围。");
            _d.TextColumnCount = NumColumns;
        }
    }

    public partial class HeadersFooters : IEnumerable
    {
        private readonly Document _doc;
        private readonly SectionData _section;
        private readonly bool _footer;

        internal HeadersFooters(Document doc, SectionData section, bool footer)
        {
            _doc = doc;
            _section = section;
            _footer = footer;
        }

        public int Count => 3;

        [IndexerName("_Default")]
        public HeaderFooter this[WdHeaderFooterIndex Index] => new HeaderFooter(_doc, _section, _footer, Index);

        public HeaderFooter Item(WdHeaderFooterIndex Index) => this[Index];

        public IEnumerator GetEnumerator()
        {
            foreach (WdHeaderFooterIndex i in new[] { WdHeaderFooterIndex.wdHeaderFooterPrimary, WdHeaderFooterIndex.wdHeaderFooterFirstPage, WdHeaderFooterIndex.wdHeaderFooterEvenPages })
            {
                yield return this[i];
            }
        }
    }

    public partial class HeaderFooter
    {
        private readonly Document _doc;
        private readonly SectionData _section;
        private readonly bool _footer;
        private readonly WdHeaderFooterIndex _index;

        internal HeaderFooter(Document doc, SectionData section, bool footer, WdHeaderFooterIndex index)
        {
            _doc = doc;
            _section = section;
            _footer = footer;
            _index = index;
        }

        public WdHeaderFooterIndex Index => _index;

        public bool IsHeader => !_footer;

        /// <summary>The header's text: its own story, or the previous section's while linked.</summary>
        public Range Range => _doc.HeaderFooterStory(_section, _footer, _index).Whole();

        public bool Exists
        {
            get
            {
                switch (_index)
                {
                    case WdHeaderFooterIndex.wdHeaderFooterFirstPage: return _section.DifferentFirstPage != 0;
                    case WdHeaderFooterIndex.wdHeaderFooterEvenPages: return _section.OddAndEvenPages != 0;
                    default: return true;
                }
            }
            set
            {
                if (_index == WdHeaderFooterIndex.wdHeaderFooterFirstPage) _section.DifferentFirstPage = value ? -1 : 0;
                else if (_index == WdHeaderFooterIndex.wdHeaderFooterEvenPages) _section.OddAndEvenPages = value ? -1 : 0;
            }
        }

        public bool LinkToPrevious
        {
            get => _doc.SectionList().IndexOf(_section) > 0 && !_section.Unlinked.Contains((_footer, _index));
            set => _doc.SetLinkToPrevious(_section, _footer, _index, value);
        }

        public PageNumbers PageNumbers => new PageNumbers(this, _section);

        /// <summary>
        /// This stub gives the document's own shape list, unlike Word, where a header or footer's
        /// Shapes holds the shapes in all of the document's headers and footers.
        /// </summary>
        public Shapes Shapes => _doc.Shapes;
    }

    public partial class PageNumbers : IEnumerable
    {
        private readonly HeaderFooter _owner;
        private readonly SectionData _section;

        internal PageNumbers(HeaderFooter owner, SectionData section)
        {
            _owner = owner;
            _section = section;
        }

        private List<FieldData> Fields()
        {
            Story s = _owner.Range.Story;
            return FieldData.In(s, 0, s.Length).Where(f => f.Type == WdFieldType.wdFieldPage).ToList();
        }

        public int Count => Fields().Count;

        [IndexerName("_Default")]
        public PageNumber this[int Index] => new PageNumber(_owner.Range.Story, Fields()[Index - 1]);

        /// <summary>Adds a PAGE field in its own paragraph of the header or footer, aligned as asked.</summary>
        public PageNumber Add(object PageNumberAlignment = null, object FirstPage = null)
        {
            var alignment = PageNumberAlignment == null || PageNumberAlignment is System.Reflection.Missing
                ? WdPageNumberAlignment.wdAlignPageNumberRight : (WdPageNumberAlignment)Convert.ToInt32(PageNumberAlignment);
            Story s = _owner.Range.Story;
            int at = s.Length - 1;
            if (at > 0)
            {
                s.Insert(at, "\r");
                at = s.Length - 1;
            }
            FieldData f = FieldData.Insert(s, at, WdFieldType.wdFieldPage, "PAGE");
            // Inside and outside alignments become right-aligned paragraphs in this stub, whereas
            // Word places such numbers by the side of each page. The Alignment setter below maps
            // them the same way.
            s.Info[s.Length - 1].Para.Alignment = alignment == WdPageNumberAlignment.wdAlignPageNumberCenter ? WdParagraphAlignment.wdAlignParagraphCenter
                : alignment == WdPageNumberAlignment.wdAlignPageNumberLeft ? WdParagraphAlignment.wdAlignParagraphLeft : WdParagraphAlignment.wdAlignParagraphRight;
            if (FirstPage is bool first && !first) _section.DifferentFirstPage = -1;
            return new PageNumber(s, f);
        }

        public bool RestartNumberingAtSection
        {
            get => _section.RestartNumbering;
            set => _section.RestartNumbering = value;
        }

        public int StartingNumber
        {
            get => _section.StartingNumber;
            set => _section.StartingNumber = value;
        }

        public WdPageNumberStyle NumberStyle
        {
            get => _section.NumberStyle;
            set => _section.NumberStyle = value;
        }

        public IEnumerator GetEnumerator() => Fields().Select(f => new PageNumber(_owner.Range.Story, f)).ToList().GetEnumerator();
    }

    public partial class PageNumber
    {
        private readonly Story _story;
        private readonly FieldData _field;

        internal PageNumber(Story story, FieldData field)
        {
            _story = story;
            _field = field;
        }

        public void Delete() => _field.Delete(_story);

        /// <summary>Where the number stands: the alignment of its paragraph.</summary>
        public WdPageNumberAlignment Alignment
        {
            get
            {
                _field.Bounds(_story, out int start, out _);
                WdParagraphAlignment a = new Range(_story, Math.Max(0, start), Math.Max(0, start)).ParagraphFormat.Alignment;
                return a == WdParagraphAlignment.wdAlignParagraphCenter ? WdPageNumberAlignment.wdAlignPageNumberCenter
                    : a == WdParagraphAlignment.wdAlignParagraphLeft || a == WdParagraphAlignment.wdAlignParagraphJustify ? WdPageNumberAlignment.wdAlignPageNumberLeft
                    : WdPageNumberAlignment.wdAlignPageNumberRight;
            }
            set
            {
                _field.Bounds(_story, out int start, out _);
                new Range(_story, Math.Max(0, start), Math.Max(0, start)).ParagraphFormat.Alignment = value == WdPageNumberAlignment.wdAlignPageNumberCenter
                    ? WdParagraphAlignment.wdAlignParagraphCenter : value == WdPageNumberAlignment.wdAlignPageNumberLeft ? WdParagraphAlignment.wdAlignParagraphLeft
                    : WdParagraphAlignment.wdAlignParagraphRight;
            }
        }
    }
}
