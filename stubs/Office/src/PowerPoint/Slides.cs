// Stands in for Microsoft PowerPoint's interop slides (PowerPoint is a Windows host program that is not
// available here): a presentation's slides with their shapes, layout, design and master, notes page,
// background, animation time line and tags; SlideRange (several slides); the slide master with its
// layouts, designs, page setup and sections, all in memory. A new presentation has the "Office 主题"
// design with PowerPoint's eleven layouts; a new slide gets the placeholders of its layout.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public partial class Slides : IEnumerable
    {
        private readonly Presentation _p;

        internal Slides(Presentation p) { _p = p; }

        internal List<Slide> List => _p.SlideList;

        public int Count => List.Count;
        public dynamic Parent => _p;
        public Application Application => _p.Application;

        [IndexerName("_Default")]
        public Slide this[object Index] => Item(Index);

        public Slide Item(object Index) => Find(Index);

        private Slide Find(object index)
        {
            Slide s = index is string name
                ? List.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                : List.ElementAtOrDefault(Convert.ToInt32(index, CultureInfo.InvariantCulture) - 1);
            return s ?? throw new COMException("集合中所需的成员不存在: " + index);
        }

        public Slide FindBySlideID(int SlideID) => List.FirstOrDefault(s => s.SlideID == SlideID) ?? throw new COMException("没有 ID 为 " + SlideID + " 的幻灯片。");

        /// <summary>Slides by index, name or an array of them; none given = all.</summary>
        public SlideRange Range(object Index = null)
        {
            if (Index == null || Index == Type.Missing) return new SlideRange(List.ToList());
            if (Index is string || !(Index is IEnumerable items)) return new SlideRange(new List<Slide> { Find(Index) });
            return new SlideRange(items.Cast<object>().Select(Find).ToList());
        }

        public Slide Add(int Index, PpSlideLayout Layout) => AddSlide(Index, _p.LayoutFor(Layout));

        /// <summary>A new slide at Index (1-based) with the placeholders of the layout.</summary>
        public Slide AddSlide(int Index, CustomLayout pCustomLayout)
        {
            var slide = new Slide(_p, pCustomLayout ?? _p.LayoutFor(PpSlideLayout.ppLayoutBlank));
            // An Index below 1 or above Count + 1 is clamped here to the start or the end of the
            // list, whereas PowerPoint rejects such an index with an out-of-bounds error.
            List.Insert(Math.Max(0, Math.Min(Index - 1, List.Count)), slide);
            slide.AddLayoutPlaceholders();
            return slide;
        }

        /// <summary>Inserts slides SlideStart..SlideEnd of a saved presentation after slide Index; returns how many.</summary>
        public int InsertFromFile(string FileName, int Index, int SlideStart = 1, int SlideEnd = -1)
        {
            Presentation source = PresentationFile.Read(_p.Application, FileName);
            int end = SlideEnd < 1 ? source.SlideList.Count : Math.Min(SlideEnd, source.SlideList.Count);
            int at = Math.Max(0, Math.Min(Index, List.Count));
            int n = 0;
            for (int i = Math.Max(1, SlideStart); i <= end; i++, n++) List.Insert(at + n, source.SlideList[i - 1].CloneInto(_p, _p.LayoutFor(PpSlideLayout.ppLayoutBlank)));
            return n;
        }

        /// <summary>Pastes slides copied with Slide.Copy (at the end when Index is -1).</summary>
        public SlideRange Paste(int Index = -1)
        {
            List<Slide> copied = _p.Application.ClipboardSlides ?? throw new COMException("剪贴板中没有幻灯片。");
            int at = Index < 1 ? List.Count : Index - 1;
            at = Math.Max(0, Math.Min(at, List.Count));
            var pasted = copied.Select(s => s.CloneInto(_p, _p.LayoutFor(PpSlideLayout.ppLayoutBlank))).ToList();
            List.InsertRange(at, pasted);
            return new SlideRange(pasted);
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public partial class Slide : _Slide
    {
        internal readonly ShapeTree Tree;
        internal Presentation Presentation;
        private CustomLayout _layout;
        private readonly Tags _tags = new Tags();
        internal Shape BackgroundShape;
        private Slide _notes;
        private readonly bool _isNotes;
        internal readonly List<Effect> Effects = new List<Effect>();

        internal Slide(Presentation p, CustomLayout layout, bool notes = false)
        {
            Presentation = p;
            _layout = layout;
            _isNotes = notes;
            Tree = new ShapeTree(this, p);
            SlideID = notes ? 0 : p.NextSlideId();
            BackgroundShape = new Shape(Tree, MsoShapeType.msoAutoShape, 0, 0, 0, 0, "背景", false) { AutoShapeType = MsoAutoShapeType.msoShapeRectangle };
            BackgroundShape.FillD.Fore.SetRgb(ColorData.Pack(255, 255, 255));
            BackgroundShape.LineD.Visible = false;
        }

        public int SlideID { get; private set; }
        public int SlideIndex => Presentation.SlideList.IndexOf(this) + 1;
        public int SlideNumber => SlideIndex + Presentation.PageSetup.FirstSlideNumber - 1;
        public string Name { get; set; }
        public Shapes Shapes => new Shapes(Tree);
        public Application Application => Presentation.Application;
        public dynamic Parent => Presentation;
        public Tags Tags => _tags;
        public TimeLine TimeLine => new TimeLine(this);
        public MsoTriState FollowMasterBackground { get; set; } = MsoTriState.msoTrue;
        public MsoTriState DisplayMasterShapes { get; set; } = MsoTriState.msoTrue;
        public SlideShowTransition SlideShowTransition { get; private set; } = new SlideShowTransition();
        public ColorScheme ColorScheme { get; set; } = new ColorScheme();

        /// <summary>The background (its fill is used once FollowMasterBackground is off).</summary>
        public ShapeRange Background => new ShapeRange(new List<Shape> { BackgroundShape });

        public CustomLayout CustomLayout { get => _layout; set => _layout = value ?? throw new COMException("版式不能为空。"); }
        public PpSlideLayout Layout { get => _layout?.Kind ?? PpSlideLayout.ppLayoutBlank; set => _layout = Presentation.LayoutFor(value); }
        /// <summary>The slide's design; setting it takes the layout of the same name in that design (else its first).</summary>
        public Design Design
        {
            get => _layout?.Design ?? Presentation.Designs.List[0];
            set
            {
                if (value == null) throw new COMException("设计不能为空。");
                Design design = value.Presentation == Presentation ? value : Presentation.Designs.List.FirstOrDefault(d => d.Name == value.Name) ?? Presentation.Designs.Adopt(value);
                _layout = design.SlideMaster.CustomLayoutList.FirstOrDefault(l => l.Name == _layout?.Name) ?? design.SlideMaster.CustomLayoutList.FirstOrDefault();
            }
        }
        public Master Master => Design.SlideMaster;

        public int sectionIndex => Presentation.Sections.IndexOfSlide(this);

        /// <summary>The notes page: placeholder 1 is the slide image, placeholder 2 the notes text.</summary>
        public SlideRange NotesPage
        {
            get
            {
                if (_isNotes) throw new COMException("备注页没有备注页。");
                if (_notes == null)
                {
                    _notes = new Slide(Presentation, null, true) { Name = "备注页" };
                    var shapes = new Shapes(_notes.Tree);
                    Shape image = shapes.AddPlaceholder(PpPlaceholderType.ppPlaceholderTitle, 90, 60, 360, 203);
                    image.Body = null;
                    image.Name = "幻灯片图像占位符 1";
                    shapes.AddPlaceholder(PpPlaceholderType.ppPlaceholderBody, 54, 290, 432, 240).Name = "备注占位符 2";
                }
                return new SlideRange(new List<Slide> { _notes });
            }
        }

        internal string NotesText => _notes?.Tree.Items.FirstOrDefault(s => s.PlaceholderKind == PpPlaceholderType.ppPlaceholderBody)?.Body?.Text ?? "";

        internal void AddLayoutPlaceholders()
        {
            if (_layout == null) return;
            var shapes = new Shapes(Tree);
            foreach (Shape ph in _layout.Tree.Items.Where(s => s.PlaceholderKind.HasValue))
                shapes.AddPlaceholder(ph.PlaceholderKind.Value, ph.Left, ph.Top, ph.Width, ph.Height);
        }

        /// <summary>A copy of the slide (shapes, background, notes, tags, effects) in a presentation.</summary>
        internal Slide CloneInto(Presentation p, CustomLayout fallback)
        {
            CustomLayout layout = p == Presentation ? _layout : p.Designs.List[0].SlideMaster.CustomLayoutList.FirstOrDefault(l => l.Name == _layout?.Name) ?? fallback;
            var s = new Slide(p, layout) { Name = Name, FollowMasterBackground = FollowMasterBackground, DisplayMasterShapes = DisplayMasterShapes, ColorScheme = ColorScheme };
            var map = new Dictionary<Shape, Shape>();
            foreach (Shape sh in Tree.Items)
            {
                Shape c = sh.CloneInto(s.Tree, sh.Name);
                s.Tree.Items.Add(c);
                map[sh] = c;
            }
            s.BackgroundShape = BackgroundShape.CloneInto(s.Tree, BackgroundShape.Name);
            s._tags.CopyFrom(_tags);
            if (_notes != null) s.NotesPage[1].Shapes.Placeholders[2].TextFrame.TextRange.Text = NotesText;
            foreach (Effect e in Effects.Where(e => map.ContainsKey(e.ShapeObject))) s.Effects.Add(e.CloneFor(s, map[e.ShapeObject]));
            s.SlideShowTransition = SlideShowTransition.Clone();
            return s;
        }

        public void Delete()
        {
            Presentation.SlideList.Remove(this);
            Presentation.Window?.ForgetSlide(this);
        }

        public SlideRange Duplicate()
        {
            Slide copy = CloneInto(Presentation, _layout);
            Presentation.SlideList.Insert(SlideIndex, copy);
            return new SlideRange(new List<Slide> { copy });
        }

        public void MoveTo(int toPos)
        {
            Presentation.SlideList.Remove(this);
            Presentation.SlideList.Insert(Math.Max(0, Math.Min(toPos - 1, Presentation.SlideList.Count)), this);
        }

        public void Select() => Presentation.Window?.SelectSlides(new List<Slide> { this }, true);

        public void Copy() => Application.ClipboardSlides = new List<Slide> { CloneInto(Presentation, _layout) };

        public void Cut()
        {
            Copy();
            Delete();
        }

        /// <summary>Writes a picture of the slide (PNG, JPG, BMP or GIF by FilterName); sizes 0 = the slide's size at 96 dpi.</summary>
        public void Export(string FileName, string FilterName, int ScaleWidth = 0, int ScaleHeight = 0) =>
            SlideRenderer.ExportSlide(this, FileName, FilterName, ScaleWidth, ScaleHeight);

        public void ApplyTemplate(string FileName) => Presentation.ApplyTemplate(FileName);
    }

    public partial class SlideShowTransition
    {
        public MsoTriState Hidden { get; set; } = MsoTriState.msoFalse;
        public float Duration { get; set; }
        public MsoTriState AdvanceOnTime { get; set; } = MsoTriState.msoFalse;
        public float AdvanceTime { get; set; }

        internal SlideShowTransition Clone() => (SlideShowTransition)MemberwiseClone();
    }

    /// <summary>The colour scheme of a slide (eight colours, as older PowerPoint versions kept them).</summary>
    public partial class ColorScheme
    {
        private readonly ColorData[] _colors =
        {
            new ColorData(ColorData.Pack(255, 255, 255)), new ColorData(0), new ColorData(ColorData.Pack(0x80, 0x80, 0x80)), new ColorData(0),
            new ColorData(ColorData.Pack(0x44, 0x72, 0xC4)), new ColorData(ColorData.Pack(0xED, 0x7D, 0x31)), new ColorData(ColorData.Pack(0xA5, 0xA5, 0xA5)), new ColorData(ColorData.Pack(0xFF, 0xC0, 0x00))
        };

        public int Count => 8;
        public RGBColor Colors(PpColorSchemeIndex SchemeColor) => new RGBColor(_colors[Math.Max(1, Math.Min(8, (int)SchemeColor)) - 1]);
    }

    public partial class RGBColor
    {
        private readonly ColorData _c;

        internal RGBColor(ColorData c) { _c = c; }

        public int RGB { get => _c.RGB; set => _c.SetRgb(value); }
    }

    /// <summary>Several slides at once: reading gives the first slide's value, Delete/Copy/Select work on all.</summary>
    public partial class SlideRange : IEnumerable
    {
        internal readonly List<Slide> List;

        internal SlideRange(List<Slide> slides) { List = slides; }

        public int Count => List.Count;

        [IndexerName("_Default")]
        public Slide this[object Index] => Item(Index);

        public Slide Item(object Index)
        {
            Slide s = Index is string name ? List.FirstOrDefault(x => x.Name == name) : List.ElementAtOrDefault(Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1);
            return s ?? throw new COMException("集合中所需的成员不存在: " + Index);
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();

        private Slide First => List.Count > 0 ? List[0] : throw new COMException("幻灯片区域为空。");

        public int SlideIndex => First.SlideIndex;
        public int SlideID => First.SlideID;
        public int SlideNumber => First.SlideNumber;
        public string Name { get => First.Name; set => First.Name = value; }
        public Shapes Shapes => First.Shapes;
        public Application Application => First.Application;
        public dynamic Parent => First.Parent;
        public Tags Tags => First.Tags;
        public TimeLine TimeLine => First.TimeLine;
        public ShapeRange Background => First.Background;
        public MsoTriState FollowMasterBackground { get => First.FollowMasterBackground; set => List.ForEach(s => s.FollowMasterBackground = value); }
        public MsoTriState DisplayMasterShapes { get => First.DisplayMasterShapes; set => List.ForEach(s => s.DisplayMasterShapes = value); }
        public CustomLayout CustomLayout { get => First.CustomLayout; set => List.ForEach(s => s.CustomLayout = value); }
        public PpSlideLayout Layout { get => First.Layout; set => List.ForEach(s => s.Layout = value); }
        public Design Design => First.Design;
        public Master Master => First.Master;
        public SlideRange NotesPage => First.NotesPage;
        public SlideShowTransition SlideShowTransition => First.SlideShowTransition;
        public ColorScheme ColorScheme { get => First.ColorScheme; set => List.ForEach(s => s.ColorScheme = value); }
        public int sectionIndex => First.sectionIndex;

        public void Delete() => List.ToList().ForEach(s => s.Delete());
        public SlideRange Duplicate() => new SlideRange(List.SelectMany(s => s.Duplicate().List).ToList());
        public void Select() => First.Presentation.Window?.SelectSlides(List, true);
        public void MoveTo(int toPos) => Enumerable.Reverse(List).ToList().ForEach(s => s.MoveTo(toPos));
        public void Copy() => First.Application.ClipboardSlides = List.Select(s => s.CloneInto(s.Presentation, s.CustomLayout)).ToList();

        public void Cut()
        {
            Copy();
            Delete();
        }

        public void Export(string FileName, string FilterName, int ScaleWidth = 0, int ScaleHeight = 0) => First.Export(FileName, FilterName, ScaleWidth, ScaleHeight);
    }

    /// <summary>A design (theme) with its slide master.</summary>
    public partial class Design
    {
        internal readonly Presentation Presentation;

        internal Design(Presentation p, string name)
        {
            Presentation = p;
            Name = name;
            SlideMaster = new Master(this);
        }

        public string Name { get; set; }
        public Master SlideMaster { get; }
        public int Index => Presentation.Designs.List.IndexOf(this) + 1;
        public MsoTriState Preserved { get; set; } = MsoTriState.msoFalse;
        public dynamic Parent => Presentation;

        /// <summary>Deletes the design; refused while a slide uses it or when it is the last one.</summary>
        public void Delete()
        {
            if (Presentation.SlideList.Any(s => s.Design == this)) throw new COMException("有幻灯片正在使用此设计，不能删除: " + Name);
            if (Presentation.Designs.List.Count <= 1) throw new COMException("演示文稿至少需要一个设计。");
            Presentation.Designs.List.Remove(this);
        }
    }

    public partial class Designs : IEnumerable
    {
        internal readonly List<Design> List = new List<Design>();
        private readonly Presentation _p;

        internal Designs(Presentation p) { _p = p; }

        public int Count => List.Count;

        [IndexerName("_Default")]
        public Design this[object Index] => Item(Index);

        public Design Item(object Index)
        {
            Design d = Index is string name ? List.FirstOrDefault(x => x.Name == name) : List.ElementAtOrDefault(Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1);
            return d ?? throw new COMException("集合中所需的成员不存在: " + Index);
        }

        /// <summary>A copy of another presentation's design (name and master background) added to this one.</summary>
        internal Design Adopt(Design other)
        {
            Design d = Add(other.Name);
            d.SlideMaster.BackgroundShape.FillD = other.SlideMaster.BackgroundShape.FillD.Clone();
            return d;
        }

        public Design Add(string designName, int Index = -1)
        {
            var d = new Design(_p, designName);
            d.SlideMaster.AddStandardLayouts();
            List.Insert(Index < 1 || Index > List.Count ? List.Count : Index - 1, d);
            return d;
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    /// <summary>A slide master: its own shapes, background and layouts.</summary>
    public partial class Master
    {
        internal readonly ShapeTree Tree;
        internal readonly List<CustomLayout> CustomLayoutList = new List<CustomLayout>();
        internal readonly Shape BackgroundShape;

        internal Master(Design design)
        {
            Design = design;
            Tree = new ShapeTree(this, design.Presentation);
            BackgroundShape = new Shape(Tree, MsoShapeType.msoAutoShape, 0, 0, 0, 0, "背景", false) { AutoShapeType = MsoAutoShapeType.msoShapeRectangle };
            BackgroundShape.FillD.Fore.SetRgb(ColorData.Pack(255, 255, 255));
            BackgroundShape.LineD.Visible = false;
        }

        public Design Design { get; }
        public string Name { get => Design.Name; set => Design.Name = value; }
        public Shapes Shapes => new Shapes(Tree);
        public CustomLayouts CustomLayouts => new CustomLayouts(this);
        public ShapeRange Background => new ShapeRange(new List<Shape> { BackgroundShape });
        public float Width => Design.Presentation.PageSetup.SlideWidth;
        public float Height => Design.Presentation.PageSetup.SlideHeight;
        public dynamic Parent => Design.Presentation;
        public Application Application => Design.Presentation.Application;

        public void Delete() => Design.Delete();

        private static readonly (string name, PpSlideLayout kind)[] Standard =
        {
            ("标题幻灯片", PpSlideLayout.ppLayoutTitle), ("标题和内容", PpSlideLayout.ppLayoutText), ("节标题", PpSlideLayout.ppLayoutCustom),
            ("两栏内容", PpSlideLayout.ppLayoutTwoColumnText), ("比较", PpSlideLayout.ppLayoutCustom), ("仅标题", PpSlideLayout.ppLayoutTitleOnly),
            ("空白", PpSlideLayout.ppLayoutBlank), ("内容与标题", PpSlideLayout.ppLayoutCustom), ("图片与标题", PpSlideLayout.ppLayoutCustom),
            ("标题和竖排文字", PpSlideLayout.ppLayoutCustom), ("竖排标题与文本", PpSlideLayout.ppLayoutCustom)
        };

        /// <summary>PowerPoint's eleven layouts with their title and body placeholders.</summary>
        internal void AddStandardLayouts()
        {
            float w = Width, h = Height;
            foreach (var (name, kind) in Standard)
            {
                var layout = new CustomLayout(this, name, kind);
                var shapes = new Shapes(layout.Tree);
                if (kind == PpSlideLayout.ppLayoutTitle)
                {
                    shapes.AddPlaceholder(PpPlaceholderType.ppPlaceholderCenterTitle, w * 0.125f, h * 0.16f, w * 0.75f, h * 0.35f);
                    shapes.AddPlaceholder(PpPlaceholderType.ppPlaceholderSubtitle, w * 0.125f, h * 0.53f, w * 0.75f, h * 0.24f);
                }
                else if (kind != PpSlideLayout.ppLayoutBlank)
                {
                    shapes.AddPlaceholder(PpPlaceholderType.ppPlaceholderTitle, w * 0.069f, h * 0.053f, w * 0.862f, h * 0.194f);
                    if (kind == PpSlideLayout.ppLayoutTwoColumnText)
                    {
                        shapes.AddPlaceholder(PpPlaceholderType.ppPlaceholderBody, w * 0.069f, h * 0.266f, w * 0.425f, h * 0.635f);
                        shapes.AddPlaceholder(PpPlaceholderType.ppPlaceholderBody, w * 0.506f, h * 0.266f, w * 0.425f, h * 0.635f);
                    }
                    else if (kind != PpSlideLayout.ppLayoutTitleOnly)
                    {
                        shapes.AddPlaceholder(PpPlaceholderType.ppPlaceholderBody, w * 0.069f, h * 0.266f, w * 0.862f, h * 0.635f);
                    }
                }
                CustomLayoutList.Add(layout);
            }
        }
    }

    public partial class CustomLayouts : IEnumerable
    {
        private readonly Master _master;

        internal CustomLayouts(Master master) { _master = master; }

        public int Count => _master.CustomLayoutList.Count;

        [IndexerName("_Default")]
        public CustomLayout this[int Index] => Item(Index);

        public CustomLayout Item(int Index) => _master.CustomLayoutList.ElementAtOrDefault(Index - 1) ?? throw new COMException("没有第 " + Index + " 个版式。");

        public CustomLayout Add(int Index)
        {
            var layout = new CustomLayout(_master, "自定义版式", PpSlideLayout.ppLayoutCustom);
            _master.CustomLayoutList.Insert(Math.Max(0, Math.Min(Index - 1, _master.CustomLayoutList.Count)), layout);
            return layout;
        }

        public IEnumerator GetEnumerator() => _master.CustomLayoutList.ToList().GetEnumerator();
    }

    public partial class CustomLayout
    {
        internal readonly ShapeTree Tree;
        internal readonly Master Master;
        internal readonly PpSlideLayout Kind;
        internal readonly Shape BackgroundShape;

        internal CustomLayout(Master master, string name, PpSlideLayout kind)
        {
            Master = master;
            Name = name;
            Kind = kind;
            Tree = new ShapeTree(this, master.Design.Presentation);
            BackgroundShape = new Shape(Tree, MsoShapeType.msoAutoShape, 0, 0, 0, 0, "背景", false) { AutoShapeType = MsoAutoShapeType.msoShapeRectangle };
            BackgroundShape.FillD.Fore.SetRgb(ColorData.Pack(255, 255, 255));
            BackgroundShape.LineD.Visible = false;
        }

        public string Name { get; set; }
        public string MatchingName => Name;
        public Shapes Shapes => new Shapes(Tree);
        public Design Design => Master.Design;
        public int Index => Master.CustomLayoutList.IndexOf(this) + 1;
        public ShapeRange Background => new ShapeRange(new List<Shape> { BackgroundShape });
        public MsoTriState FollowMasterBackground { get; set; } = MsoTriState.msoTrue;
        public MsoTriState DisplayMasterShapes { get; set; } = MsoTriState.msoTrue;
        public float Width => Master.Width;
        public float Height => Master.Height;
        public dynamic Parent => Master;

        /// <summary>Deletes the layout; refused while a slide uses it.</summary>
        public void Delete()
        {
            if (Master.Design.Presentation.SlideList.Any(s => s.CustomLayout == this)) throw new COMException("有幻灯片正在使用此版式，不能删除: " + Name);
            Master.CustomLayoutList.Remove(this);
        }
    }

    public partial class PageSetup
    {
        public float SlideWidth { get; set; } = 960;
        public float SlideHeight { get; set; } = 540;
        public int FirstSlideNumber { get; set; } = 1;
        public MsoOrientation SlideOrientation => SlideWidth >= SlideHeight ? MsoOrientation.msoOrientationHorizontal : MsoOrientation.msoOrientationVertical;

        public PpSlideSizeType SlideSize
        {
            // Only 960 by 540 and 720 by 540 are recognised here, so once SlideSize is set to
            // ppSlideSizeA4Paper this stub reads back ppSlideSizeCustom, whereas PowerPoint reads
            // back the A4 size type.
            get => SlideWidth == 960 && SlideHeight == 540 ? PpSlideSizeType.ppSlideSizeOnScreen16x9 : SlideWidth == 720 && SlideHeight == 540 ? PpSlideSizeType.ppSlideSizeOnScreen : PpSlideSizeType.ppSlideSizeCustom;
            set
            {
                // Size types other than these three are ignored and leave the width and height
                // unchanged, whereas PowerPoint resizes the slide for each preset size, such as
                // letter paper.
                if (value == PpSlideSizeType.ppSlideSizeOnScreen16x9) { SlideWidth = 960; SlideHeight = 540; }
                else if (value == PpSlideSizeType.ppSlideSizeOnScreen) { SlideWidth = 720; SlideHeight = 540; }
                else if (value == PpSlideSizeType.ppSlideSizeA4Paper) { SlideWidth = 780; SlideHeight = 540; }
            }
        }
    }

    /// <summary>Sections of a presentation: each starts at a slide and runs to the next section.</summary>
    public partial class SectionProperties
    {
        private readonly Presentation _p;
        internal readonly List<(string name, int firstSlideId)> List = new List<(string, int)>();

        internal SectionProperties(Presentation p) { _p = p; }

        public int Count => List.Count;

        private int StartIndex(int section)
        {
            var slide = _p.SlideList.FirstOrDefault(s => s.SlideID == List[section - 1].firstSlideId);
            return slide?.SlideIndex ?? _p.SlideList.Count + 1;
        }

        public string Name(int sectionIndex) => List[sectionIndex - 1].name;
        public int FirstSlide(int sectionIndex) => StartIndex(sectionIndex) <= _p.SlideList.Count ? StartIndex(sectionIndex) : -1;
        public int SlidesCount(int sectionIndex) => (sectionIndex < List.Count ? StartIndex(sectionIndex + 1) : _p.SlideList.Count + 1) - StartIndex(sectionIndex);

        public int AddBeforeSlide(int SlideIndex, string sectionName)
        {
            int id = _p.SlideList[SlideIndex - 1].SlideID;
            int at = List.Count(s => (_p.SlideList.FirstOrDefault(x => x.SlideID == s.firstSlideId)?.SlideIndex ?? int.MaxValue) < SlideIndex);
            List.Insert(at, (sectionName, id));
            return at + 1;
        }

        public int AddSection(int sectionIndex, string sectionName = "")
        {
            int first = sectionIndex <= List.Count ? List[sectionIndex - 1].firstSlideId : -1;
            List.Insert(Math.Max(0, Math.Min(sectionIndex - 1, List.Count)), (sectionName, first));
            return sectionIndex;
        }

        public void Rename(int sectionIndex, string sectionName) => List[sectionIndex - 1] = (sectionName, List[sectionIndex - 1].firstSlideId);

        public void Delete(int sectionIndex, bool deleteSlides)
        {
            if (deleteSlides)
            {
                int first = StartIndex(sectionIndex), count = SlidesCount(sectionIndex);
                _p.SlideList.Skip(first - 1).Take(count).ToList().ForEach(s => s.Delete());
            }
            List.RemoveAt(sectionIndex - 1);
        }

        internal int IndexOfSlide(Slide slide)
        {
            for (int i = List.Count; i >= 1; i--) if (StartIndex(i) <= slide.SlideIndex) return i;
            return List.Count == 0 ? 0 : 1;
        }
    }
}
