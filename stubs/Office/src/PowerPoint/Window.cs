// Stands in for Microsoft PowerPoint's interop window objects (PowerPoint is a Windows host program that
// is not available here): the document window of a presentation with its view (the current slide) and
// its selection (slides, shapes — members of groups as a child range — or a span of text). The host sets
// the selection through the same Select calls an add-in uses; each change raises WindowSelectionChange.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public partial class DocumentWindow
    {
        private Slide _current;
        internal readonly List<Shape> SelectedShapes = new List<Shape>();
        internal readonly List<Slide> SelectedSlides = new List<Slide>();
        internal TextRange SelectedText;

        internal DocumentWindow(Presentation p)
        {
            Presentation = p;
            View = new View(this);
        }

        public Presentation Presentation { get; }
        public Application Application => Presentation.Application;
        public dynamic Parent => Application;
        public View View { get; }
        public Selection Selection => new Selection(this);
        public PpViewType ViewType { get; set; } = PpViewType.ppViewNormal;
        public PpWindowState WindowState { get; set; } = PpWindowState.ppWindowMaximized;
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; } = 1000;
        public float Height { get; set; } = 700;
        public string Caption => Presentation.Name;
        public int HWND => Application.HWND;
        public Panes Panes => new Panes(this);
        /// <summary>
        /// Always the slide pane in this stub, whichever pane was last activated; in PowerPoint,
        /// ActivePane is whichever pane has focus, such as the thumbnails or notes pane.
        /// </summary>
        public Pane ActivePane => Panes.Item(2);
        public MsoTriState Active => Application.Presentations.Active == Presentation ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public void Activate() => Application.Presentations.Active = Presentation;

        /// <summary>The slide shown (the first one when the shown slide went away).</summary>
        internal Slide CurrentSlide
        {
            get
            {
                if (_current == null || !Presentation.SlideList.Contains(_current)) _current = Presentation.SlideList.FirstOrDefault();
                return _current;
            }
        }

        internal void GotoSlide(Slide slide)
        {
            if (slide == _current) return;
            _current = slide;
            SelectedShapes.Clear();
            SelectedText = null;
            SelectedSlides.Clear();
            if (slide != null) SelectedSlides.Add(slide);
            Application.RaiseSelectionChange(this);
        }

        internal void SelectShapes(IEnumerable<Shape> shapes, bool replace)
        {
            var list = shapes.ToList();
            Slide slide = list.Select(s => s.Tree.Slide).FirstOrDefault(s => s != null);
            if (slide != null && slide != _current) { _current = slide; SelectedShapes.Clear(); }
            if (replace) SelectedShapes.Clear();
            foreach (Shape s in list) if (!SelectedShapes.Contains(s)) SelectedShapes.Add(s);
            SelectedText = null;
            SelectedSlides.Clear();
            Application.RaiseSelectionChange(this);
        }

        internal void SelectText(TextRange range)
        {
            Slide slide = range.Shape?.Tree.Slide;
            if (slide != null) _current = slide;
            SelectedShapes.Clear();
            if (range.Shape != null) SelectedShapes.Add(range.Shape);
            SelectedText = range;
            SelectedSlides.Clear();
            Application.RaiseSelectionChange(this);
        }

        internal void SelectSlides(IEnumerable<Slide> slides, bool replace)
        {
            if (replace) SelectedSlides.Clear();
            SelectedSlides.AddRange(slides.Where(s => !SelectedSlides.Contains(s)));
            if (SelectedSlides.Count > 0) _current = SelectedSlides[SelectedSlides.Count - 1];
            SelectedShapes.Clear();
            SelectedText = null;
            Application.RaiseSelectionChange(this);
        }

        internal void Unselect()
        {
            SelectedShapes.Clear();
            SelectedSlides.Clear();
            SelectedText = null;
            Application.RaiseSelectionChange(this);
        }

        internal void ForgetShape(Shape shape)
        {
            SelectedShapes.RemoveAll(s => s == shape || shape.Descendants().Contains(s));
            if (SelectedText?.Shape == shape) SelectedText = null;
        }

        internal void ForgetSlide(Slide slide)
        {
            SelectedSlides.Remove(slide);
            SelectedShapes.RemoveAll(s => s.Tree.Slide == slide);
        }
    }

    public partial class DocumentWindows : IEnumerable
    {
        private readonly List<DocumentWindow> _list;

        internal DocumentWindows(List<DocumentWindow> list) { _list = list; }

        public int Count => _list.Count;

        [IndexerName("_Default")]
        public DocumentWindow this[int Index] => Item(Index);

        public DocumentWindow Item(int Index) => _list.ElementAtOrDefault(Index - 1) ?? throw new COMException("没有第 " + Index + " 个窗口。");

        public IEnumerator GetEnumerator() => _list.GetEnumerator();
    }

    public partial class View
    {
        private readonly DocumentWindow _window;

        internal View(DocumentWindow window) { _window = window; }

        public PpViewType Type => _window.ViewType;
        public int Zoom { get; set; } = 100;
        public MsoTriState ZoomToFit { get; set; } = MsoTriState.msoTrue;

        /// <summary>The slide shown in the window (setting it goes to that slide).</summary>
        public dynamic Slide
        {
            get => _window.CurrentSlide ?? throw new COMException("演示文稿中没有幻灯片。");
            set => _window.GotoSlide((Slide)value);
        }

        public void GotoSlide(int Index) => _window.GotoSlide(_window.Presentation.Slides.Item(Index));

        public void Paste() => _window.CurrentSlide?.Shapes.Paste();

        /// <summary>
        /// Only DataType reaches the paste; DisplayAsIcon, the icon arguments and Link are ignored
        /// in this stub, while PowerPoint uses them when it pastes.
        /// </summary>
        public void PasteSpecial(PpPasteDataType DataType = PpPasteDataType.ppPasteDefault, MsoTriState DisplayAsIcon = MsoTriState.msoFalse,
            string IconFileName = "", int IconIndex = 0, string IconLabel = "", MsoTriState Link = MsoTriState.msoFalse) =>
            _window.CurrentSlide?.Shapes.PasteSpecial(DataType);
    }

    public partial class Panes : IEnumerable
    {
        private readonly DocumentWindow _window;

        internal Panes(DocumentWindow window) { _window = window; }

        public int Count => 3;

        [IndexerName("_Default")]
        public Pane this[int Index] => Item(Index);

        /// <summary>Normal view's panes: 1 thumbnails, 2 slide, 3 notes.</summary>
        public Pane Item(int Index) => new Pane(_window, Index == 1 ? PpViewType.ppViewThumbnails : Index == 3 ? PpViewType.ppViewNotesPage : PpViewType.ppViewSlide);

        public IEnumerator GetEnumerator() => Enumerable.Range(1, 3).Select(Item).GetEnumerator();
    }

    public partial class Pane
    {
        private readonly DocumentWindow _window;

        internal Pane(DocumentWindow window, PpViewType type) { _window = window; ViewType = type; }

        public PpViewType ViewType { get; }
        /// <summary>
        /// Only the slide pane ever reports itself as active here; in PowerPoint, Active follows
        /// the pane that really has focus.
        /// </summary>
        public MsoTriState Active => ViewType == PpViewType.ppViewSlide ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        /// <summary>
        /// Empty in this stub, so activating a pane changes nothing; in PowerPoint, Activate moves
        /// focus to that pane.
        /// </summary>
        public void Activate() { }
    }

    /// <summary>What is selected in a window: slides, shapes or text.</summary>
    public partial class Selection
    {
        private readonly DocumentWindow _window;

        internal Selection(DocumentWindow window) { _window = window; }

        public Application Application => _window.Application;
        public dynamic Parent => _window;

        public PpSelectionType Type =>
            _window.SelectedText != null ? PpSelectionType.ppSelectionText
            : _window.SelectedShapes.Count > 0 ? PpSelectionType.ppSelectionShapes
            : _window.SelectedSlides.Count > 0 ? PpSelectionType.ppSelectionSlides
            : PpSelectionType.ppSelectionNone;

        /// <summary>The selected shapes; members of a group are given as their group (see ChildShapeRange).</summary>
        public ShapeRange ShapeRange
        {
            get
            {
                if (_window.SelectedShapes.Count == 0) throw new COMException("当前没有选中形状。");
                return new ShapeRange(_window.SelectedShapes.Select(Top).Distinct().ToList());
            }
        }

        private static Shape Top(Shape s)
        {
            while (s.GroupShape != null) s = s.GroupShape;
            return s;
        }

        public bool HasChildShapeRange => _window.SelectedShapes.Any(s => s.GroupShape != null);

        public ShapeRange ChildShapeRange => HasChildShapeRange
            ? new ShapeRange(_window.SelectedShapes.Where(s => s.GroupShape != null).ToList())
            : throw new COMException("当前没有选中组合中的形状。");

        /// <summary>The selected slides, else the slide shown.</summary>
        public SlideRange SlideRange
        {
            get
            {
                if (_window.SelectedSlides.Count > 0) return new SlideRange(_window.SelectedSlides.OrderBy(s => s.SlideIndex).ToList());
                Slide current = _window.CurrentSlide ?? throw new COMException("演示文稿中没有幻灯片。");
                return new SlideRange(new List<Slide> { current });
            }
        }

        public TextRange TextRange => _window.SelectedText ?? throw new COMException("当前没有选中文本。");

        public TextRange2 TextRange2
        {
            get
            {
                TextRange t = TextRange;
                return t.Shape.TextFrame2.TextRange.get_Characters(t.Start, t.Length);
            }
        }

        public void Unselect() => _window.Unselect();

        public void Copy()
        {
            if (_window.SelectedText != null) _window.SelectedText.Copy();
            else if (_window.SelectedShapes.Count > 0) ShapeRange.Copy();
            else if (_window.SelectedSlides.Count > 0) SlideRange.Copy();
        }

        public void Cut()
        {
            Copy();
            Delete();
        }

        public void Delete()
        {
            if (_window.SelectedText != null) _window.SelectedText.Delete();
            else if (_window.SelectedShapes.Count > 0) ShapeRange.Delete();
            else if (_window.SelectedSlides.Count > 0) SlideRange.Delete();
        }
    }
}
