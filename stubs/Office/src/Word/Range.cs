// Stands in for Microsoft Word's interop Range (Word is a Windows host program that is not available
// here): a stretch [Start, End) of one story of an in-memory document. Reading and writing its text
// and formatting works on the story; the range follows edits made elsewhere, as Word's ranges do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Word = Microsoft.Office.Interop.Word;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Word's Range.Style is a COM property that C# code may also call as set_Style/get_Style; a class
    /// cannot declare those beside its Style property, so they stand in this base of Range.
    /// </summary>
    public abstract class RangeStyleAccessors
    {
        internal abstract object StyleValue { get; set; }

        public object get_Style() => StyleValue;

        public void set_Style(object prop) => StyleValue = prop;
    }

    /// <summary>The value of Information[WdInformation] (an indexed property of Range and Selection).</summary>
    public sealed class RangeInformation
    {
        private readonly Func<WdInformation, object> _get;

        internal RangeInformation(Func<WdInformation, object> get) { _get = get; }

        [IndexerName("_Default")]
        public object this[WdInformation Type] => _get(Type);
    }

    public partial class Range : RangeStyleAccessors
    {
        internal int StartPos;
        internal int EndPos;
        /// <summary>Text inserted at the end grows the range (set while the range itself inserts after).</summary>
        internal bool Growing;

        internal Range(Story story, int start, int end)
        {
            Story = story;
            StartPos = Math.Max(0, Math.Min(start, story.Length));
            EndPos = Math.Max(StartPos, Math.Min(end, story.Length));
            story.Register(this);
        }

        internal Story Story { get; }

        public Document Document => Story.Doc;
        public Application Application => Story.Doc?.Application;

        public int Start
        {
            get => StartPos;
            set
            {
                StartPos = Math.Max(0, Math.Min(value, Story.Length));
                if (EndPos < StartPos) EndPos = StartPos;
            }
        }

        public int End
        {
            get => EndPos;
            set
            {
                EndPos = Math.Max(0, Math.Min(value, Story.Length));
                if (StartPos > EndPos) StartPos = EndPos;
            }
        }

        public WdStoryType StoryType => Story.Type;

        public Range Duplicate => new Range(Story, StartPos, EndPos);

        public void SetRange(int Start, int End)
        {
            StartPos = Math.Max(0, Math.Min(Start, Story.Length));
            EndPos = Math.Max(StartPos, Math.Min(End, Story.Length));
        }

        /// <summary>The text, with each end-of-cell mark shown as "\r\a" as Word shows it.</summary>
        public string Text
        {
            get => Story.Slice(StartPos, EndPos);
            set
            {
                int start = StartPos;
                string text = value ?? "";
                // The story's last paragraph mark and end-of-cell marks are kept: text replaces what is before them.
                int end = EndPos;
                Story.Delete(start, end);
                int inserted = Story.Insert(Math.Min(start, Story.Length - 1), text);
                StartPos = Math.Min(start, Story.Length - 1);
                EndPos = StartPos + inserted;
                SkipKeptMarks();
            }
        }

        /// <summary>After a replacement over kept marks, the range covers the new text only.</summary>
        private void SkipKeptMarks()
        {
            if (EndPos > Story.Length) EndPos = Story.Length;
        }

        public void InsertAfter(string Text)
        {
            if (string.IsNullOrEmpty(Text)) return;
            int at = EndPos;
            if (at >= Story.Length) at = Story.Length - 1;
            bool collapsedBefore = StartPos == EndPos;
            Growing = true;
            try
            {
                int n = Story.Insert(at, Text);
                if (EndPos < at + n) EndPos = at + n;
                if (collapsedBefore) StartPos = at;
            }
            finally
            {
                Growing = false;
            }
        }

        public void InsertBefore(string Text)
        {
            if (string.IsNullOrEmpty(Text)) return;
            int at = Math.Min(StartPos, Story.Length - 1);
            int end = EndPos;
            int n = Story.Insert(at, Text);
            StartPos = at;
            EndPos = Math.Max(end, at + n);
        }

        public void InsertParagraphAfter() => InsertAfter("\r");

        public void InsertParagraphBefore() => InsertBefore("\r");

        public void InsertParagraph() => Text = "\r";

        /// <summary>Deletes the range's text (or Count units from it when collapsed); returns 1, or 0 when nothing went.</summary>
        public int Delete(object Unit = null, object Count = null)
        {
            if (StartPos == EndPos)
            {
                // Unit is ignored here, so Count always counts characters, whereas Word deletes
                // Count units of the kind that Unit names, such as words or paragraphs.
                int n = Count == null || Count is Missing ? 1 : Convert.ToInt32(Count);
                if (n >= 0) EndPos = Math.Min(Story.Length - 1, EndPos + n);
                else StartPos = Math.Max(0, StartPos + n);
            }
            int removed = Story.Delete(StartPos, EndPos);
            EndPos = StartPos + Math.Max(0, (EndPos - StartPos) - removed);
            if (removed > 0 && EndPos > StartPos && Story.Slice(StartPos, EndPos, false).All(c => c == '\a' || c == '\r'))
            {
                EndPos = StartPos;
            }
            return removed > 0 ? 1 : 0;
        }

        public int Delete(ref object Unit, ref object Count) => Delete(Unit, Count);

        public void Collapse(object Direction = null)
        {
            WdCollapseDirection d = Direction == null || Direction is Missing ? WdCollapseDirection.wdCollapseStart
                : (WdCollapseDirection)Convert.ToInt32(Direction);
            if (d == WdCollapseDirection.wdCollapseStart) EndPos = StartPos;
            else
            {
                // Collapsing past the story's last paragraph mark stops before it, as in Word.
                if (EndPos >= Story.Length && Story.Length > 0 && EndPos - StartPos > 0) EndPos = Story.Length - 1;
                StartPos = EndPos;
            }
        }

        public void Collapse(ref object Direction) => Collapse(Direction);

        public int MoveStart(object Unit = null, object Count = null)
        {
            int count = Count == null || Count is Missing ? 1 : Convert.ToInt32(Count);
            int before = StartPos;
            StartPos = Math.Max(0, Math.Min(Story.Length, UnitMove(StartPos, Unit, count)));
            if (EndPos < StartPos) EndPos = StartPos;
            return StartPos - before;
        }

        public int MoveStart(ref object Unit, ref object Count) => MoveStart(Unit, Count);

        public int MoveEnd(object Unit = null, object Count = null)
        {
            int count = Count == null || Count is Missing ? 1 : Convert.ToInt32(Count);
            int before = EndPos;
            EndPos = Math.Max(0, Math.Min(Story.Length, UnitMove(EndPos, Unit, count)));
            if (StartPos > EndPos) StartPos = EndPos;
            return EndPos - before;
        }

        public int MoveEnd(ref object Unit, ref object Count) => MoveEnd(Unit, Count);

        /// <summary>Widens the range to whole units (paragraph, word, sentence, cell, table, story); returns the characters added.</summary>
        public int Expand(object Unit = null)
        {
            WdUnits unit = Unit == null || Unit is Missing ? WdUnits.wdWord : (WdUnits)Convert.ToInt32(Unit);
            int before = EndPos - StartPos;
            switch (unit)
            {
                case WdUnits.wdCharacter:
                    if (EndPos == StartPos) EndPos = Math.Min(Story.Length, EndPos + 1);
                    break;
                case WdUnits.wdParagraph:
                    StartPos = Story.ParagraphStartAt(StartPos);
                    EndPos = Story.ParagraphEndAt(Math.Max(StartPos, EndPos > StartPos ? EndPos - 1 : EndPos)) + 1;
                    break;
                case WdUnits.wdStory:
                    StartPos = 0;
                    EndPos = Story.Length;
                    break;
                case WdUnits.wdCell:
                case WdUnits.wdTable:
                    {
                        CellData cell = Story.Info[Math.Min(StartPos, Story.Length - 1)].Cell;
                        if (cell != null)
                        {
                            if (unit == WdUnits.wdCell)
                            {
                                StartPos = Story.CellStart(cell);
                                EndPos = Story.CellEnd(cell) + 1;
                            }
                            else
                            {
                                StartPos = Story.TableStart(cell.Table);
                                EndPos = Story.TableEnd(cell.Table);
                            }
                        }
                        break;
                    }
                case WdUnits.wdSentence:
                    StartPos = TextUnits.SentenceStart(Story, StartPos);
                    EndPos = TextUnits.SentenceEnd(Story, Math.Max(StartPos, EndPos - (EndPos > StartPos ? 1 : 0)));
                    break;
                // Any unit not listed here, such as a line, expands to word boundaries in this
                // stub, whereas Word expands the range to a whole unit of the kind asked for.
                default:
                    StartPos = TextUnits.WordStart(Story, StartPos);
                    EndPos = TextUnits.WordEnd(Story, Math.Max(StartPos, EndPos - (EndPos > StartPos ? 1 : 0)));
                    break;
            }
            return EndPos - StartPos - before;
        }

        public int Expand(ref object Unit) => Expand(Unit);

        private int UnitMove(int pos, object unit, int count)
        {
            WdUnits u = unit == null || unit is Missing ? WdUnits.wdCharacter : (WdUnits)Convert.ToInt32(unit);
            switch (u)
            {
                case WdUnits.wdParagraph:
                    for (int i = 0; i < Math.Abs(count); i++)
                    {
                        pos = count > 0 ? Story.ParagraphEndAt(pos) + 1 : Story.ParagraphStartAt(Math.Max(0, pos - 1));
                    }
                    return pos;
                case WdUnits.wdStory:
                    return count > 0 ? Story.Length : 0;
                case WdUnits.wdWord:
                    for (int i = 0; i < Math.Abs(count); i++)
                    {
                        pos = count > 0 ? TextUnits.WordEnd(Story, pos) : TextUnits.WordStart(Story, Math.Max(0, pos - 1));
                    }
                    return pos;
                // Sentence, cell, line and other units not listed fall here and move by Count
                // characters, whereas Word moves by whole units of those kinds.
                default:
                    return pos + count;
            }
        }

        // ---- formatting ----

        public Font Font
        {
            get => new Font(FontTarget.ForRange(this));
            set
            {
                if (value != null) FontTarget.ForRange(this).Set(f => value.Snapshot().CopySetTo(f));
            }
        }

        public ParagraphFormat ParagraphFormat
        {
            get => new ParagraphFormat(ParaTarget.ForRange(this));
            set
            {
                if (value != null) ParaTarget.ForRange(this).Set(p => value.Snapshot().CopySetTo(p));
            }
        }

        /// <summary>The paragraph style of the range (the first paragraph's); set: a Style, a name or a WdBuiltinStyle.</summary>
        internal override object StyleValue
        {
            get => Style;
            set => Style = value;
        }

        public object Style
        {
            get => Story.ParaAt(StartPos).Style;
            set
            {
                Style s = Document.Styles.Resolve(value);
                foreach (int mark in Story.ParagraphEnds(StartPos, EndPos)) global::Microsoft.Office.Interop.Word.Style.ApplyTo(Story, mark, s);
                Story.Touch();
            }
        }

        public int Bold
        {
            get => Font.Bold;
            set => Font.Bold = value;
        }

        public int Italic
        {
            get => Font.Italic;
            set => Font.Italic = value;
        }

        public Shading Shading => new Shading(ParaTarget.ForRange(this));

        public Borders Borders => new Borders(() => ParaTarget.ForRange(this).BordersForWrite(), Story);

        public ListFormat ListFormat => new ListFormat(this);

        /// <summary>
        /// The value is only stored in this stub; in Word, setting it changes the spacing so that
        /// the text fits the given width.
        /// </summary>
        public float FitTextWidth
        {
            get => _fitTextWidth;
            set => _fitTextWidth = value;
        }

        private float _fitTextWidth;

        // ---- parts ----

        public Paragraphs Paragraphs => new Paragraphs(Story, StartPos, EndPos);

        public Characters Characters => new Characters(this);

        public Words Words => new Words(this);

        public Tables Tables => new Tables(Story, StartPos, EndPos);

        public Cells Cells
        {
            get
            {
                var cells = new List<CellData>();
                foreach (TableData t in Story.TablesIn(StartPos, EndPos))
                {
                    foreach (CellData c in Story.CellsOf(t))
                    {
                        int cs = Story.CellStart(c), ce = Story.CellEnd(c) + 1;
                        if (cs < Math.Max(EndPos, StartPos + 1) && ce > StartPos) cells.Add(c);
                    }
                }
                if (cells.Count == 0) throw new System.Runtime.InteropServices.COMException("此命令无效，因为所选内容不在表格中。");
                return new Cells(Story, cells);
            }
        }

        public Sections Sections => new Sections(Document, StartPos, EndPos);

        public Fields Fields => new Fields(this);

        public Hyperlinks Hyperlinks => new Hyperlinks(this);

        public InlineShapes InlineShapes => new InlineShapes(this);

        public ShapeRange ShapeRange => new ShapeRange(Document.ShapesAnchoredIn(this));

        /// <summary>
        /// The collection is made without the range in this stub, whereas in Word it holds the
        /// equations found in the range.
        /// </summary>
        public OMaths OMaths => new OMaths();

        public PageSetup PageSetup => Sections.First.PageSetup;

        public Find Find => _find ?? (_find = new Find(this));

        private Find _find;

        /// <summary>The same kind of story in the next section (the next header or footer of that kind), or null.</summary>
        public Range NextStoryRange => Document.NextStory(Story)?.Whole();

        public Range FormattedText
        {
            get => Duplicate;
            set
            {
                if (value == null) return;
                Fragment f = Fragment.Copy(value.Story, value.StartPos, value.EndPos);
                ReplaceWith(f);
            }
        }

        internal void ReplaceWith(Fragment f)
        {
            int start = Math.Min(StartPos, Story.Length - 1);
            Story.Delete(start, EndPos);
            int n = f.PasteInto(Story, start);
            StartPos = start;
            EndPos = start + n;
        }

        // ---- information ----

        /// <summary>Word's indexed property Information[WdInformation].</summary>
        public RangeInformation Information => new RangeInformation(get_Information);

        public object get_Information(WdInformation Type)
        {
            switch (Type)
            {
                case WdInformation.wdWithInTable:
                    return Story.Info[Math.Min(StartPos, Story.Length - 1)].Cell != null;
                case WdInformation.wdActiveEndPageNumber:
                case WdInformation.wdActiveEndAdjustedPageNumber:
                    return Layout.Of(Document).PageOf(Story, Math.Max(StartPos, EndPos - 1));
                case WdInformation.wdNumberOfPagesInDocument:
                    return Layout.Of(Document).PageCount;
                case WdInformation.wdActiveEndSectionNumber:
                    return Document.SectionIndexAt(Story, EndPos);
                case WdInformation.wdHorizontalPositionRelativeToPage:
                    return Layout.Of(Document).Horizontal(Story, StartPos);
                case WdInformation.wdVerticalPositionRelativeToPage:
                    return Layout.Of(Document).Vertical(Story, StartPos);
                // Information types not listed give -1 in this stub, whereas Word computes a value
                // for them.
                default:
                    return -1;
            }
        }

        // ---- clipboard, files, breaks ----

        public void Select()
        {
            Application?.SelectRange(this);
        }

        public void Copy()
        {
            WordClipboard.Copy(Story, StartPos, EndPos);
        }

        public void Paste()
        {
            Fragment f = WordClipboard.Current(Document);
            ReplaceWith(f);
            Collapse(WdCollapseDirection.wdCollapseEnd);
        }

        /// <summary>
        /// Type is ignored here and a plain Paste is done, whereas Word uses it to choose how the
        /// pasted formatting is kept or merged.
        /// </summary>
        public void PasteAndFormat(WdRecoveryType Type) => Paste();

        /// <summary>Inserts a page, line or section break in place of the range.</summary>
        public void InsertBreak(object Type = null)
        {
            WdBreakType t = Type == null || Type is Missing ? WdBreakType.wdPageBreak : (WdBreakType)Convert.ToInt32(Type);
            if (EndPos > StartPos) Text = "";
            int at = Math.Min(StartPos, Story.Length - 1);
            switch (t)
            {
                case WdBreakType.wdLineBreak:
                    Story.Insert(at, "\v");
                    break;
                case WdBreakType.wdSectionBreakNextPage:
                case WdBreakType.wdSectionBreakContinuous:
                case WdBreakType.wdSectionBreakEvenPage:
                case WdBreakType.wdSectionBreakOddPage:
                    Document.InsertSectionBreak(at, t);
                    break;
                default:
                    Story.InsertSpecial(at, '\f', new CharInfo());
                    break;
            }
            StartPos = EndPos = Math.Min(at + 1, Story.Length);
        }

        public void InsertBreak(ref object Type) => InsertBreak(Type);

        /// <summary>Inserts a file's content (.docx written by this stand-in, .html, .txt) in place of the range.</summary>
        public void InsertFile(string FileName, object Range = null, object ConfirmConversions = null, object Link = null, object Attachment = null)
        {
            // Range, ConfirmConversions, Link and Attachment are ignored in this stub; in Word,
            // Range can limit the insert to a bookmark and Link inserts the file as a linked
            // field.
            Fragment f = DocumentFiles.ReadFragment(FileName, Document);
            ReplaceWith(f);
        }

        public void InsertFile(string FileName, ref object Range, ref object ConfirmConversions, ref object Link, ref object Attachment)
            => InsertFile(FileName, Range, ConfirmConversions, Link, Attachment);

        /// <summary>Counts words, characters or paragraphs of the range (pages and lines from the page estimate).</summary>
        public int ComputeStatistics(WdStatistic Statistic) => Statistics.Of(this, Statistic);

        /// <summary>
        /// Converts between simplified and traditional Chinese in place, character by character
        /// (Auto: towards the form the text holds fewer of); formatting stays.
        /// </summary>
        public void TCSCConverter(WdTCSCConverterDirection WdTCSCConverterDirection = WdTCSCConverterDirection.wdTCSCConverterDirectionAuto,
            bool CommonTerms = false, bool UseVariants = false)
        {
            // CommonTerms and UseVariants are ignored in this stub; Word uses them to convert
            // common terms and character variants as well.
            var toTraditional = new Dictionary<char, char>();
            var toSimplified = new Dictionary<char, char>();
            for (int i = 0; i < TcscTable.SimplifiedFrom.Length; i++) toTraditional[TcscTable.SimplifiedFrom[i]] = TcscTable.TraditionalTo[i];
            for (int i = 0; i < TcscTable.TraditionalFrom.Length; i++) toSimplified[TcscTable.TraditionalFrom[i]] = TcscTable.SimplifiedTo[i];
            Word.WdTCSCConverterDirection direction = WdTCSCConverterDirection;
            if (direction == Word.WdTCSCConverterDirection.wdTCSCConverterDirectionAuto)
            {
                int simplified = 0, traditional = 0;
                for (int i = StartPos; i < EndPos; i++)
                {
                    if (toTraditional.ContainsKey(Story.Text[i])) simplified++;
                    if (toSimplified.ContainsKey(Story.Text[i])) traditional++;
                }
                direction = traditional > simplified ? Word.WdTCSCConverterDirection.wdTCSCConverterDirectionTCSC : Word.WdTCSCConverterDirection.wdTCSCConverterDirectionSCTC;
            }
            Dictionary<char, char> map = direction == Word.WdTCSCConverterDirection.wdTCSCConverterDirectionSCTC ? toTraditional : toSimplified;
            bool changed = false;
            for (int i = StartPos; i < EndPos && i < Story.Length; i++)
            {
                if (map.TryGetValue(Story.Text[i], out char c))
                {
                    Story.Text[i] = c;
                    changed = true;
                }
            }
            if (changed) Story.Touch();
        }

        public override string ToString() => Text;
    }

    /// <summary>The characters of a range, each as a one-character Range (1-based).</summary>
    public partial class Characters : IEnumerable
    {
        private readonly Range _range;

        internal Characters(Range range) { _range = range; }

        public int Count => _range.End - _range.Start;

        [IndexerName("_Default")]
        public Range this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Count) throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
                return new Range(_range.Story, _range.Start + Index - 1, _range.Start + Index);
            }
        }

        public Range First => this[1];
        public Range Last => this[Count];

        public IEnumerator GetEnumerator()
        {
            for (int i = 1; i <= Count; i++) yield return this[i];
        }
    }

    /// <summary>The words of a range (a run of letters or digits with the spaces after it, a CJK character, or a mark).</summary>
    public partial class Words : IEnumerable
    {
        private readonly Range _range;

        internal Words(Range range) { _range = range; }

        private List<Range> Items()
        {
            var list = new List<Range>();
            int pos = _range.Start;
            while (pos < _range.End)
            {
                int end = Math.Min(_range.End, TextUnits.WordEnd(_range.Story, pos));
                if (end <= pos) end = pos + 1;
                list.Add(new Range(_range.Story, pos, end));
                pos = end;
            }
            return list;
        }

        public int Count => Items().Count;

        [IndexerName("_Default")]
        public Range this[int Index] => Items()[Index - 1];

        public IEnumerator GetEnumerator() => Items().GetEnumerator();
    }

    /// <summary>Word and sentence boundaries as Word finds them, roughly.</summary>
    internal static class TextUnits
    {
        private static bool IsCjk(char c) => c >= 0x2E80;

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) && !IsCjk(c);

        internal static int WordEnd(Story s, int pos)
        {
            if (pos >= s.Length) return s.Length;
            char c = s.Text[pos];
            int i = pos + 1;
            if (IsWordChar(c))
            {
                while (i < s.Length && IsWordChar(s.Text[i])) i++;
            }
            while (i < s.Length && s.Text[i] == ' ') i++;
            return i;
        }

        internal static int WordStart(Story s, int pos)
        {
            if (pos <= 0) return 0;
            pos = Math.Min(pos, s.Length - 1);
            int i = pos;
            while (i > 0 && s.Text[i] == ' ') i--;
            if (IsWordChar(s.Text[i]))
            {
                while (i > 0 && IsWordChar(s.Text[i - 1])) i--;
            }
            return i;
        }

        private static bool EndsSentence(char c) => c == '.' || c == '。' || c == '!' || c == '！' || c == '?' || c == '？' || Story.IsParagraphEnd(c);

        internal static int SentenceStart(Story s, int pos)
        {
            int i = Math.Min(pos, s.Length - 1);
            while (i > 0 && !EndsSentence(s.Text[i - 1])) i--;
            return i;
        }

        internal static int SentenceEnd(Story s, int pos)
        {
            int i = Math.Max(0, pos);
            while (i < s.Length && !EndsSentence(s.Text[i])) i++;
            return Math.Min(s.Length, i + 1);
        }
    }
}
