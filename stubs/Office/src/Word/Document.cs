// Stands in for Microsoft Word's interop Document (Word is a Windows host program that is not
// available here): the in-memory document: its main story, sections with their headers and footers,
// styles, lists, shapes, protection, and the ranges and collections over them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Word
{
    public partial class Document
    {
        private Styles _styles;
        private Story _main;
        private ListTemplates _listTemplates;
        private Selection _selection;
        private Window _window;
        internal SectionData LastSection = new SectionData();
        internal readonly List<ShapeData> ShapeList = new List<ShapeData>();
        private string _password = "";

        public Styles Styles => _styles ?? (_styles = new Styles(this));

        internal Story MainStory => _main ?? (_main = new Story(this, WdStoryType.wdMainTextStory));

        internal Selection SelectionObject => _selection ?? (_selection = new Selection(this));

        public Window ActiveWindow => _window ?? (_window = new Window(this));

        public Range Content => MainStory.Whole();

        public Range Range(object Start = null, object End = null)
        {
            int s = Start == null || Start is Missing ? 0 : Convert.ToInt32(Start);
            int e = End == null || End is Missing ? MainStory.Length : Convert.ToInt32(End);
            if (s < 0 || e < s || e > MainStory.Length) throw new System.Runtime.InteropServices.COMException("数值超出范围。");
            return new Range(MainStory, s, e);
        }

        public Range Range(ref object Start, ref object End) => Range(Start, End);

        public Paragraphs Paragraphs => new Paragraphs(MainStory, 0, MainStory.Length);

        public Tables Tables => new Tables(MainStory, 0, MainStory.Length);

        public Sections Sections => new Sections(this);

        public Characters Characters => Content.Characters;

        public Words Words => Content.Words;

        public Fields Fields => Content.Fields;

        public Hyperlinks Hyperlinks => Content.Hyperlinks;

        public InlineShapes InlineShapes => new InlineShapes(MainStory, 0, MainStory.Length);

        public Shapes Shapes => new Shapes(this);

        public TablesOfContents TablesOfContents => new TablesOfContents(MainStory);

        public ListTemplates ListTemplates => _listTemplates ?? (_listTemplates = new ListTemplates(this));

        public Lists Lists => new Lists(this);

        public StoryRanges StoryRanges => new StoryRanges(this);

        /// <summary>The first section's page setup (setting members sets every section's, as Word does for the document).</summary>
        public PageSetup PageSetup => new PageSetup(this, SectionList()[0]);

        // ---- protection ----

        public WdProtectionType ProtectionType { get; private set; } = WdProtectionType.wdNoProtection;

        public void Protect(WdProtectionType Type, object NoReset = null, object Password = null, object UseIRM = null, object EnforceStyleLock = null)
        {
            if (ProtectionType != WdProtectionType.wdNoProtection) throw new System.Runtime.InteropServices.COMException("文档已受保护。");
            // NoReset, UseIRM and EnforceStyleLock are ignored; only the type and the password are
            // kept.
            ProtectionType = Type;
            _password = Password as string ?? "";
        }

        public void Unprotect(object Password = null)
        {
            if (ProtectionType == WdProtectionType.wdNoProtection) return;
            string given = Password as string ?? "";
            if (given != _password) throw new System.Runtime.InteropServices.COMException("密码不正确。");
            ProtectionType = WdProtectionType.wdNoProtection;
            _password = "";
        }

        public void Unprotect(ref object Password) => Unprotect(Password);

        public bool ReadOnly { get; internal set; }

        public string Password
        {
            set => OpenPassword = value ?? "";
        }

        public string WritePassword
        {
            set => WritePasswordValue = value ?? "";
        }

        public bool HasPassword => OpenPassword.Length > 0;

        public bool WriteReserved => WritePasswordValue.Length > 0;

        internal string OpenPassword = "";
        internal string WritePasswordValue = "";

        // ---- layout ----

        /// <summary>Recomputes the estimated page layout (this stand-in lays pages out by an estimate of line heights).</summary>
        public void Repaginate() => Layout.Invalidate(this);

        /// <summary>
        /// IncludeFootnotesAndEndnotes is ignored. The count always covers only the main text,
        /// where Word can add footnote and endnote text.
        /// </summary>
        public int ComputeStatistics(WdStatistic Statistic, object IncludeFootnotesAndEndnotes = null) => Statistics.Of(Content, Statistic);

        public int ComputeStatistics(WdStatistic Statistic, ref object IncludeFootnotesAndEndnotes) => ComputeStatistics(Statistic, IncludeFootnotesAndEndnotes);

        /// <summary>Goes to a page (absolute number, or next/previous): the range of the page's first character.</summary>
        public Range GoTo(object What = null, object Which = null, object Count = null, object Name = null)
        {
            WdGoToItem what = What == null || What is Missing ? WdGoToItem.wdGoToPage : (WdGoToItem)Convert.ToInt32(What);
            int count = Count == null || Count is Missing ? 1 : Convert.ToInt32(Count);
            if (what != WdGoToItem.wdGoToPage) throw new System.Runtime.InteropServices.COMException("此替身只能定位到页。");
            // Which and Name are ignored, so count is always taken as an absolute page number. For
            // example, GoTo(wdGoToPage, wdGoToNext, 2) lands at the start of page 2. In Word,
            // wdGoToNext counts from the selection instead.
            int pos = Layout.Of(this).PageStart(count);
            return new Range(MainStory, pos, pos);
        }

        public Range GoTo(ref object What, ref object Which, ref object Count, ref object Name) => GoTo(What, Which, Count, Name);

        // ---- internals: stories, sections, shapes ----

        internal IEnumerable<Story> AllStories()
        {
            yield return MainStory;
            foreach (SectionData s in SectionList())
            {
                foreach (Story h in s.Stories.Values) yield return h;
            }
            foreach (ShapeData d in ShapeList)
            {
                if (d.Text != null) yield return d.Text;
            }
        }

        /// <summary>The sections in order: those ended by section breaks, then the last one.</summary>
        internal List<SectionData> SectionList()
        {
            var list = new List<SectionData>();
            Story s = MainStory;
            for (int i = 0; i < s.Length; i++)
            {
                if (s.Info[i].Section != null) list.Add(s.Info[i].Section);
            }
            list.Add(LastSection);
            return list;
        }

        internal void SectionBounds(SectionData data, out int start, out int end)
        {
            Story s = MainStory;
            start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s.Info[i].Section == null) continue;
                if (s.Info[i].Section == data)
                {
                    end = i + 1;
                    return;
                }
                start = i + 1;
            }
            end = s.Length;
        }

        internal SectionData SectionAt(Story story, int pos)
        {
            if (story != MainStory) return SectionList()[0];
            for (int i = Math.Max(0, pos); i < MainStory.Length; i++)
            {
                if (MainStory.Info[i].Section != null) return MainStory.Info[i].Section;
            }
            return LastSection;
        }

        internal int SectionIndexAt(Story story, int pos) => SectionList().IndexOf(SectionAt(story, pos)) + 1;

        internal PageSetup PageSetupAt(Story story, int pos) => new PageSetup(this, SectionAt(story, pos));

        /// <summary>
        /// Inserts a section break at pos: the text before it keeps the section's setup and headers,
        /// the text after it is a new section with the same setup, headers linked to the previous.
        /// </summary>
        internal void InsertSectionBreak(int pos, WdBreakType type)
        {
            SectionData current = SectionAt(MainStory, pos);
            SectionData next = current.CloneSetup();
            next.SectionStart = type == WdBreakType.wdSectionBreakContinuous ? WdSectionStart.wdSectionContinuous
                : type == WdBreakType.wdSectionBreakEvenPage ? WdSectionStart.wdSectionEvenPage
                : type == WdBreakType.wdSectionBreakOddPage ? WdSectionStart.wdSectionOddPage : WdSectionStart.wdSectionNewPage;
            if (current == LastSection) LastSection = next;
            else
            {
                for (int i = 0; i < MainStory.Length; i++)
                {
                    if (MainStory.Info[i].Section == current) MainStory.Info[i].Section = next;
                }
            }
            MainStory.InsertSpecial(pos, '\f', new CharInfo { Section = current });
        }

        private static WdStoryType StoryTypeOf(bool footer, WdHeaderFooterIndex index)
        {
            switch (index)
            {
                case WdHeaderFooterIndex.wdHeaderFooterFirstPage: return footer ? WdStoryType.wdFirstPageFooterStory : WdStoryType.wdFirstPageHeaderStory;
                case WdHeaderFooterIndex.wdHeaderFooterEvenPages: return footer ? WdStoryType.wdEvenPagesFooterStory : WdStoryType.wdEvenPagesHeaderStory;
                default: return footer ? WdStoryType.wdPrimaryFooterStory : WdStoryType.wdPrimaryHeaderStory;
            }
        }

        /// <summary>The story a header or footer shows: the section's own, or the previous section's while linked.</summary>
        internal Story HeaderFooterStory(SectionData section, bool footer, WdHeaderFooterIndex index)
        {
            List<SectionData> list = SectionList();
            int i = list.IndexOf(section);
            while (i > 0 && !list[i].Unlinked.Contains((footer, index))) i--;
            SectionData owner = list[Math.Max(0, i)];
            if (!owner.Stories.TryGetValue((footer, index), out Story story))
            {
                story = new Story(this, StoryTypeOf(footer, index));
                story.Info[0].Para.Style = Styles.Resolve(footer ? WdBuiltinStyle.wdStyleFooter : WdBuiltinStyle.wdStyleHeader);
                owner.Stories[(footer, index)] = story;
            }
            return story;
        }

        internal void SetLinkToPrevious(SectionData section, bool footer, WdHeaderFooterIndex index, bool link)
        {
            List<SectionData> list = SectionList();
            if (list.IndexOf(section) <= 0) return;
            bool linked = !section.Unlinked.Contains((footer, index));
            if (link == linked) return;
            if (!link)
            {
                Story shown = HeaderFooterStory(section, footer, index);
                var own = new Story(this, shown.Type);
                Fragment.Copy(shown, 0, shown.Length - 1).PasteInto(own, 0);
                own.Info[own.Length - 1].Para = shown.Info[shown.Length - 1].Para.Clone();
                section.Stories[(footer, index)] = own;
                section.Unlinked.Add((footer, index));
            }
            else
            {
                section.Stories.Remove((footer, index));
                section.Unlinked.Remove((footer, index));
            }
            MainStory.Touch();
        }

        /// <summary>The header or footer a story belongs to, or null.</summary>
        internal HeaderFooter HeaderFooterOf(Story story)
        {
            foreach (SectionData s in SectionList())
            {
                foreach (var kv in s.Stories)
                {
                    if (kv.Value == story) return new HeaderFooter(this, s, kv.Key.footer, kv.Key.index);
                }
            }
            return null;
        }

        /// <summary>The next story of the same kind (the next section's own header of that kind), or null.</summary>
        internal Story NextStory(Story story)
        {
            if (story == MainStory) return null;
            List<SectionData> list = SectionList();
            bool found = false;
            foreach (SectionData s in list)
            {
                foreach (var kv in s.Stories)
                {
                    if (found && kv.Value.Type == story.Type) return kv.Value;
                    if (kv.Value == story) found = true;
                }
            }
            return null;
        }

        internal ShapeData AddShape(Microsoft.Office.Core.MsoShapeType type, string baseName, Range anchor)
        {
            Story story = anchor?.Story ?? MainStory;
            int pos = anchor == null ? 0 : story.ParagraphStartAt(Math.Min(anchor.Start, story.Length - 1));
            var d = new ShapeData { Type = type, AnchorStory = story, Anchor = story.Info[pos], Name = baseName + " " + (ShapeList.Count + 1) };
            ShapeList.Add(d);
            story.Touch();
            return d;
        }

        internal List<Shape> ShapesAnchoredIn(Range r)
        {
            var list = new List<Shape>();
            foreach (ShapeData d in ShapeList)
            {
                if ((d.AnchorStory ?? MainStory) != r.Story) continue;
                int pos = r.Story.Info.IndexOf(d.Anchor);
                if (pos >= r.Start && (pos < r.End || (r.End == r.Start && pos == r.Start))) list.Add(new Shape(this, d));
            }
            return list;
        }
    }

    /// <summary>Word's statistics of a range, counted as Word counts them (a CJK character is a word).</summary>
    internal static class Statistics
    {
        internal static int Of(Range r, WdStatistic statistic)
        {
            Story s = r.Story;
            string text = s.Slice(r.Start, r.End, false);
            switch (statistic)
            {
                // A range outside the main story counts as one page here, whatever its length.
                case WdStatistic.wdStatisticPages:
                    return s.Doc == null || s != s.Doc.MainStory ? 1
                        : Layout.Of(s.Doc).PageOf(s, Math.Max(r.Start, r.End - 1)) - Layout.Of(s.Doc).PageOf(s, r.Start) + 1;
                case WdStatistic.wdStatisticParagraphs:
                    return s.ParagraphEnds(r.Start, r.End).Count(m => s.ParagraphStartAt(m) < m);
                case WdStatistic.wdStatisticCharacters:
                    return text.Count(c => !char.IsWhiteSpace(c) && c >= ' ');
                case WdStatistic.wdStatisticCharactersWithSpaces:
                    return text.Count(c => c >= ' ' || c == '\t');
                // Gives the estimated line count of the whole document for any range. Word's count
                // covers only the range's own lines.
                case WdStatistic.wdStatisticLines:
                    return s.Doc == null ? 1 : Layout.Of(s.Doc).LineCount;
                default:
                    int words = 0;
                    bool inWord = false;
                    foreach (char c in text)
                    {
                        if (c >= 0x2E80 && char.IsLetter(c))
                        {
                            words++;
                            inWord = false;
                        }
                        else if (char.IsLetterOrDigit(c))
                        {
                            if (!inWord) words++;
                            inWord = true;
                        }
                        else if (char.IsWhiteSpace(c) || c < ' ')
                        {
                            inWord = false;
                        }
                    }
                    return words;
            }
        }
    }

    /// <summary>The document's stories: the main text and each header and footer kind that has text.</summary>
    public partial class StoryRanges : IEnumerable
    {
        private readonly Document _doc;

        internal StoryRanges(Document doc) { _doc = doc; }

        private List<Story> Firsts()
        {
            var list = new List<Story>();
            foreach (Story s in _doc.AllStories())
            {
                if (s.Type != WdStoryType.wdMainTextStory && s == _doc.MainStory) continue;
                if (!list.Any(x => x.Type == s.Type)) list.Add(s);
            }
            return list;
        }

        public int Count => Firsts().Count;

        [IndexerName("_Default")]
        public Range this[WdStoryType Index]
        {
            get
            {
                Story s = Firsts().FirstOrDefault(x => x.Type == Index);
                return s == null ? throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。") : s.Whole();
            }
        }

        public IEnumerator GetEnumerator() => Firsts().Select(s => s.Whole()).ToList().GetEnumerator();
    }
}
