// Stands in for Microsoft Word's page layout (Word is a Windows host program that is not available
// here): there is no layout engine, so pages are estimated — each paragraph's lines from its text
// width (CJK characters one em, others half), font size and the section's text width; its height
// from the line spacing rule and the space before and after; page breaks, next-page section breaks
// and "page break before" start a new page. Page numbers, page counts and positions come from this.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Word
{
    internal sealed class Layout
    {
        private static readonly ConditionalWeakTable<Document, Layout> Cache = new ConditionalWeakTable<Document, Layout>();

        private readonly List<int> _pageStarts = new List<int> { 0 };
        private readonly Dictionary<int, float> _yOfMark = new Dictionary<int, float>();
        private int _version = -1;
        private int _lines;

        internal static Layout Of(Document doc)
        {
            Layout l = Cache.GetValue(doc, d => new Layout());
            if (l._version != doc.MainStory.Version) l.Compute(doc);
            return l;
        }

        internal static void Invalidate(Document doc)
        {
            if (Cache.TryGetValue(doc, out Layout l)) l._version = -1;
        }

        internal int PageCount => _pageStarts.Count;

        internal int LineCount => _lines;

        internal int PageStart(int page) => _pageStarts[Math.Max(0, Math.Min(page, _pageStarts.Count) - 1)];

        internal int PageOf(Story s, int pos)
        {
            if (s != s.Doc?.MainStory) return 1;
            int page = 1;
            for (int i = 1; i < _pageStarts.Count; i++)
            {
                if (_pageStarts[i] <= pos) page = i + 1;
            }
            return page;
        }

        private static float EmWidth(char c) => c >= 0x2E80 ? 1f : c == '\t' ? 2f : 0.5f;

        private static float LineHeight(ParaFormat p, float size)
        {
            float single = size * 1.3f;
            switch (p.LineSpacingRule ?? WdLineSpacing.wdLineSpaceSingle)
            {
                case WdLineSpacing.wdLineSpace1pt5: return single * 1.5f;
                case WdLineSpacing.wdLineSpaceDouble: return single * 2f;
                case WdLineSpacing.wdLineSpaceExactly: return p.LineSpacing ?? single;
                case WdLineSpacing.wdLineSpaceAtLeast: return Math.Max(single, p.LineSpacing ?? single);
                case WdLineSpacing.wdLineSpaceMultiple: return single * (p.LineSpacing ?? 12f) / 12f;
                default: return single;
            }
        }

        private static ParaFormat Resolved(Story s, int mark)
        {
            var r = new ParaFormat();
            foreach (ParaFormat f in s.ParaChain(mark).Reverse()) f.CopySetTo(r);
            return r;
        }

        private static float SizeAt(Story s, int pos)
        {
            foreach (CharFormat f in s.FontChain(pos))
            {
                if (f.Size.HasValue) return f.Size.Value;
            }
            return 10.5f;
        }

        /// <summary>Lines and height of the paragraph ending at mark, in the given width.</summary>
        private static float ParagraphHeight(Story s, int mark, float width, out int lines)
        {
            int start = s.ParagraphStartAt(mark);
            ParaFormat p = Resolved(s, mark);
            float size = SizeAt(s, start < mark ? start : mark);
            float avail = Math.Max(size, width - (p.LeftIndent ?? 0) - (p.RightIndent ?? 0));
            float x = p.FirstLineIndent ?? 0;
            lines = 1;
            for (int i = start; i < mark; i++)
            {
                char c = s.Text[i];
                if (c == '\v')
                {
                    lines++;
                    x = 0;
                    continue;
                }
                x += EmWidth(c) * size;
                if (x > avail)
                {
                    lines++;
                    x = EmWidth(c) * size;
                }
            }
            return lines * LineHeight(p, size) + (p.SpaceBefore ?? 0) + (p.SpaceAfter ?? 0);
        }

        private void Compute(Document doc)
        {
            Story s = doc.MainStory;
            _version = s.Version;
            _pageStarts.Clear();
            _pageStarts.Add(0);
            _yOfMark.Clear();
            _lines = 0;
            float y = 0;
            CellData rowOf = null;
            var cellHeights = new Dictionary<CellData, float>();
            foreach (int mark in s.ParagraphEnds(0, s.Length))
            {
                int start = s.ParagraphStartAt(mark);
                SectionData sec = doc.SectionAt(s, mark);
                float pageBody = sec.PageHeight - sec.TopMargin - sec.BottomMargin;
                CellData cell = s.Info[mark].Cell;
                if (rowOf != null && (cell == null || cell.Row != rowOf.Row))
                {
                    // A finished row adds its tallest cell plus 2 points to y with no page check,
                    // so a table never starts a new page by itself here; Word carries the part
                    // that does not fit onto the next page.
                    y += cellHeights.Values.DefaultIfEmpty(0).Max() + 2f;
                    cellHeights.Clear();
                    rowOf = null;
                }
                for (int i = start; i < mark; i++)
                {
                    if (s.Text[i] == '\f' && s.Info[i].Section == null)
                    {
                        _pageStarts.Add(i + 1);
                        y = 0;
                    }
                }
                ParaFormat p = Resolved(s, mark);
                if ((p.PageBreakBefore ?? 0) != 0 && y > 0 && cell == null)
                {
                    _pageStarts.Add(start);
                    y = 0;
                }
                float width = cell != null ? (cell.Width ?? cell.Column.Width) - cell.LeftPadding - cell.RightPadding : sec.TextWidth / Math.Max(1, sec.TextColumnCount);
                float h = ParagraphHeight(s, mark, width, out int lines);
                _lines += lines;
                if (cell != null)
                {
                    rowOf = cell;
                    cellHeights.TryGetValue(cell, out float ch);
                    cellHeights[cell] = ch + h;
                    _yOfMark[mark] = y;
                    continue;
                }
                if (y > 0 && y + h > pageBody)
                {
                    _pageStarts.Add(start);
                    y = 0;
                }
                _yOfMark[mark] = y;
                y += h;
                while (y > pageBody)
                {
                    _pageStarts.Add(mark);
                    y -= pageBody;
                }
                if (s.Info[mark].Section != null && s.Text[mark] == '\f')
                {
                    SectionData next = doc.SectionAt(s, mark + 1);
                    if (next.SectionStart != WdSectionStart.wdSectionContinuous && mark + 1 < s.Length)
                    {
                        _pageStarts.Add(mark + 1);
                        y = 0;
                    }
                }
            }
        }

        /// <summary>Distance of a character from the page's left edge: margin, indents and the text before it on its line.</summary>
        internal float Horizontal(Story s, int pos)
        {
            Document doc = s.Doc;
            pos = Math.Max(0, Math.Min(pos, s.Length - 1));
            SectionData sec = doc.SectionAt(s, pos);
            int start = s.ParagraphStartAt(pos);
            int mark = s.ParagraphEndAt(pos);
            ParaFormat p = Resolved(s, mark);
            float size = SizeAt(s, pos);
            // This measures against the section's whole text width even inside a table cell or a
            // text column, unlike Word, which measures from the cell's or column's own edges.
            float avail = Math.Max(size, sec.TextWidth - (p.LeftIndent ?? 0) - (p.RightIndent ?? 0));
            float x = p.FirstLineIndent ?? 0;
            for (int i = start; i < pos; i++)
            {
                x += EmWidth(s.Text[i]) * size;
                if (x > avail) x = EmWidth(s.Text[i]) * size;
            }
            float indent = p.LeftIndent ?? 0;
            WdParagraphAlignment align = p.Alignment ?? WdParagraphAlignment.wdAlignParagraphLeft;
            if (start == s.ParagraphStartAt(pos) && (align == WdParagraphAlignment.wdAlignParagraphCenter || align == WdParagraphAlignment.wdAlignParagraphRight))
            {
                float lineWidth = 0;
                for (int i = start; i < mark; i++) lineWidth += EmWidth(s.Text[i]) * size;
                if (lineWidth < avail) indent += align == WdParagraphAlignment.wdAlignParagraphCenter ? (avail - lineWidth) / 2 : avail - lineWidth;
            }
            return sec.LeftMargin + indent + x;
        }

        internal float Vertical(Story s, int pos)
        {
            Document doc = s.Doc;
            SectionData sec = doc.SectionAt(s, pos);
            // Every story other than the main one, footers included, reads as the section's header
            // distance here, unlike Word, which puts footer text near the bottom of the page.
            if (s != doc.MainStory) return sec.HeaderDistance;
            int mark = s.ParagraphEndAt(pos);
            // Each position in a paragraph reads as that paragraph's top, whatever line it falls
            // on, unlike Word, which gives the top of the character's own line.
            _yOfMark.TryGetValue(mark, out float y);
            return sec.TopMargin + y;
        }
    }
}
