// Stands in for Microsoft Word's interop Window, Pane(s), View and Pages (Word is a Windows host
// program that is not available here): the document's window with its view settings; positions on
// screen come from the estimated layout (96 pixels per inch, the page at the window's origin).
// Pages are counted, not laid out: a page's picture (EnhMetaFileBits) is a plain drawing of its text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Word
{
    public partial class Window
    {
        private readonly Document _doc;

        internal Window(Document doc)
        {
            _doc = doc;
            View = new View();
        }

        public Document Document => _doc;

        public Selection Selection => _doc.SelectionObject;

        public View View { get; }

        public Pane ActivePane => new Pane(_doc, View);

        public Panes Panes => new Panes(_doc, View);

        public bool Visible { get; set; } = true;

        public void Activate() => _doc.Activate();

        /// <summary>Where a range starts on the screen, in pixels: its position on the estimated page, its line height, its width.</summary>
        public void GetPoint(out int ScreenPixelsLeft, out int ScreenPixelsTop, out int ScreenPixelsWidth, out int ScreenPixelsHeight, object obj)
        {
            Range r = obj as Range ?? (obj as Selection)?.Range ?? throw new System.Runtime.InteropServices.COMException("参数无效。");
            Layout layout = Layout.Of(_doc);
            float left = layout.Horizontal(r.Story, r.Start);
            float right = r.End > r.Start ? layout.Horizontal(r.Story, r.End - 1) + new Font(FontTarget.ForRange(r)).Size : left;
            float size = new Font(FontTarget.ForRange(r)).Size;
            if (size <= 0 || size > 1000) size = 10.5f;
            ScreenPixelsLeft = (int)Math.Round(left * 96f / 72f);
            ScreenPixelsTop = (int)Math.Round(layout.Vertical(r.Story, r.Start) * 96f / 72f);
            ScreenPixelsWidth = (int)Math.Round(Math.Max(0, right - left) * 96f / 72f);
            ScreenPixelsHeight = (int)Math.Round(size * 1.3f * 96f / 72f);
        }

        /// <summary>Scrolling has nothing to move here: the range is checked and kept as the one in view.</summary>
        public void ScrollIntoView(object obj, object Start = null)
        {
            if (!(obj is Range) && !(obj is Selection) && !(obj is Shape)) throw new System.Runtime.InteropServices.COMException("参数无效。");
        }

        public void ScrollIntoView(object obj, ref object Start) => ScrollIntoView(obj, Start);
    }

    public partial class View
    {
        public WdSeekView SeekView { get; set; } = WdSeekView.wdSeekMainDocument;

        public bool ShowHiddenText { get; set; }

        public bool ShowAll { get; set; }
    }

    public partial class Panes : IEnumerable
    {
        private readonly Document _doc;
        private readonly View _view;

        internal Panes(Document doc, View view)
        {
            _doc = doc;
            _view = view;
        }

        public int Count => 1;

        [IndexerName("_Default")]
        public Pane this[int Index] => Index == 1 ? new Pane(_doc, _view) : throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");

        public IEnumerator GetEnumerator()
        {
            yield return this[1];
        }
    }

    public partial class Pane
    {
        private readonly Document _doc;

        internal Pane(Document doc, View view)
        {
            _doc = doc;
            View = view;
        }

        public View View { get; }

        public Pages Pages => new Pages(_doc);
    }

    public partial class Pages : IEnumerable
    {
        private readonly Document _doc;

        internal Pages(Document doc) { _doc = doc; }

        public int Count => Layout.Of(_doc).PageCount;

        [IndexerName("_Default")]
        public Page this[int Index] => Index >= 1 && Index <= Count ? new Page(_doc, Index) : throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");

        public IEnumerator GetEnumerator() => Enumerable.Range(1, Count).Select(i => new Page(_doc, i)).ToList().GetEnumerator();
    }

    public partial class Page
    {
        private readonly Document _doc;

        internal Page(Document doc, int index)
        {
            _doc = doc;
            PageIndex = index;
        }

        public int PageIndex { get; }

        /// <summary>
        /// The page's picture, drawn plainly (there is no renderer): a white page of its section's size at
        /// 96 dpi with the page's text wrapped inside the margins, as PNG bytes.
        /// </summary>
        public object EnhMetaFileBits
        {
            get
            {
                Layout layout = Layout.Of(_doc);
                Story s = _doc.MainStory;
                int start = layout.PageStart(PageIndex);
                int end = PageIndex < layout.PageCount ? layout.PageStart(PageIndex + 1) : s.Length;
                SectionData d = _doc.SectionAt(s, start);
                const float px = 96f / 72f;
                using (var page = new System.Drawing.Bitmap((int)(d.PageWidth * px), (int)(d.PageHeight * px)))
                using (var g = System.Drawing.Graphics.FromImage(page))
                using (var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 10.5f * px, System.Drawing.GraphicsUnit.Pixel))
                using (var png = new System.IO.MemoryStream())
                {
                    g.Clear(System.Drawing.Color.White);
                    string text = s.Slice(start, Math.Max(start, end), false).Replace('\a', '\r').Replace('\v', '\n').Replace("\r", "\n");
                    var box = new System.Drawing.RectangleF(d.LeftMargin * px, d.TopMargin * px,
                        (d.PageWidth - d.LeftMargin - d.RightMargin) * px, (d.PageHeight - d.TopMargin - d.BottomMargin) * px);
                    g.DrawString(text, font, System.Drawing.Brushes.Black, box);
                    page.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    return png.ToArray();
                }
            }
        }
    }
}
