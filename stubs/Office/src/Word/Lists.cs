// Stands in for Microsoft Word's interop list numbering (Word is a Windows host program that is not
// available here): ListTemplate(s) with nine ListLevels, List (one numbered list), and ListFormat of a
// range. A paragraph is numbered by its own list or by its style's (a level linked to the style);
// ListString counts the paragraphs of the same list before it, as Word numbers them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>One numbered list: paragraphs numbered together with one template.</summary>
    internal sealed class ListData
    {
        /// <summary>Marks a paragraph whose numbering was taken off (its style's numbering no longer applies).</summary>
        internal static readonly ListData None = new ListData();

        internal ListTemplate Template;

        private List _wrapper;

        /// <summary>The one List object of this list, as Word hands back the same object for one list each time.</summary>
        internal List WrapperIn(Document doc) => _wrapper ?? (_wrapper = new List(doc, this));
    }

    public partial class ListTemplates : IEnumerable
    {
        private readonly Document _doc;
        internal readonly List<ListTemplate> Items = new List<ListTemplate>();

        internal ListTemplates(Document doc) { _doc = doc; }

        public int Count => Items.Count;

        [IndexerName("_Default")]
        public ListTemplate this[object Index]
        {
            get
            {
                ListTemplate t = Index is string name ? Items.FirstOrDefault(x => x.Name == name) : Items.ElementAtOrDefault(Convert.ToInt32(Index) - 1);
                return t ?? throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
            }
        }

        public ListTemplate Add(object OutlineNumbered = null, object Name = null)
        {
            bool outline = OutlineNumbered is bool b ? b : OutlineNumbered is int i && i != 0;
            var t = new ListTemplate(_doc, outline) { Name = Name as string ?? "" };
            Items.Add(t);
            return t;
        }

        public ListTemplate Add(ref object OutlineNumbered, ref object Name) => Add(OutlineNumbered, Name);

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    public partial class ListTemplate
    {
        private readonly Document _doc;
        internal readonly ListData DefaultList;

        internal ListTemplate(Document doc, bool outline)
        {
            _doc = doc;
            OutlineNumbered = outline;
            DefaultList = new ListData { Template = this };
            var levels = new List<ListLevel>();
            for (int i = 1; i <= 9; i++)
            {
                levels.Add(new ListLevel(this, i)
                {
                    NumberFormat = outline ? string.Join(".", Enumerable.Range(1, i).Select(n => "%" + n)) + "." : "%" + i + ".",
                    NumberPosition = 0f,
                    TextPosition = 21f * i,
                    TabPosition = 21f * i
                });
            }
            ListLevels = new ListLevels(levels);
        }

        internal Document Document => _doc;

        public string Name { get; set; } = "";

        public bool OutlineNumbered { get; set; }

        public ListLevels ListLevels { get; }
    }

    public partial class ListLevels : IEnumerable
    {
        private readonly List<ListLevel> _levels;

        internal ListLevels(List<ListLevel> levels) { _levels = levels; }

        public int Count => _levels.Count;

        [IndexerName("_Default")]
        public ListLevel this[int Index]
        {
            get
            {
                if (Index < 1 || Index > _levels.Count) throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
                return _levels[Index - 1];
            }
        }

        public IEnumerator GetEnumerator() => _levels.GetEnumerator();
    }

    public partial class ListLevel
    {
        private readonly ListTemplate _template;
        private string _linkedStyle = "";

        internal ListLevel(ListTemplate template, int index)
        {
            _template = template;
            Index = index;
        }

        public int Index { get; }

        /// <summary>The level's number text: "%1." shows this level's number, "%1.%2" the higher levels' too.</summary>
        public string NumberFormat { get; set; } = "";

        public WdListNumberStyle NumberStyle { get; set; } = WdListNumberStyle.wdListNumberStyleArabic;

        public WdTrailingCharacter TrailingCharacter { get; set; } = WdTrailingCharacter.wdTrailingTab;

        public WdListLevelAlignment Alignment { get; set; } = WdListLevelAlignment.wdListLevelAlignLeft;

        public float NumberPosition { get; set; }

        public float TextPosition { get; set; }

        public float TabPosition { get; set; }

        public int StartAt { get; set; } = 1;

        /// <summary>The level this one restarts after (Index - 1 by default); 0 = never restarts.</summary>
        public int ResetOnHigher { get; set; } = -1;

        /// <summary>The paragraph style numbered at this level: its paragraphs take the list.</summary>
        public string LinkedStyle
        {
            get => _linkedStyle;
            set
            {
                _linkedStyle = value ?? "";
                if (_linkedStyle.Length == 0) return;
                Style s = _template.Document.Styles.Resolve(_linkedStyle);
                s.ParaData.List = _template.DefaultList;
                s.ParaData.ListLevel = Index;
                s.Changed();
            }
        }

        /// <summary>
        /// ResetOnHigher keeps -1 until it is set, so reading it gives -1 in this stub, where Word
        /// gives the level it restarts after. Only this property turns -1 into Index - 1; for
        /// example, level 3 restarts after level 2.
        /// </summary>
        internal int ResetLevel => ResetOnHigher < 0 ? Index - 1 : ResetOnHigher;
    }

    public partial class Lists : IEnumerable
    {
        private readonly Document _doc;

        internal Lists(Document doc) { _doc = doc; }

        internal List<ListData> Items()
        {
            var list = new List<ListData>();
            Story s = _doc.MainStory;
            foreach (int mark in s.ParagraphEnds(0, s.Length))
            {
                ListData l = Numbering.ListOf(s, mark, out _);
                if (l != null && !list.Contains(l)) list.Add(l);
            }
            return list;
        }

        public int Count => Items().Count;

        /// <summary>A list by its position, or by the name of its template.</summary>
        [IndexerName("_Default")]
        public List this[object Index]
        {
            get
            {
                List<ListData> items = Items();
                ListData l = Index is string name ? items.FirstOrDefault(x => x.Template.Name == name) : items.ElementAtOrDefault(Convert.ToInt32(Index) - 1);
                return l == null ? throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。") : l.WrapperIn(_doc);
            }
        }

        public IEnumerator GetEnumerator() => Items().Select(l => l.WrapperIn(_doc)).ToList().GetEnumerator();
    }

    public partial class List
    {
        private readonly Document _doc;
        internal readonly ListData Data;

        internal List(Document doc, ListData data)
        {
            _doc = doc;
            Data = data;
        }

        private List<int> Marks()
        {
            Story s = _doc.MainStory;
            return s.ParagraphEnds(0, s.Length).Where(m => Numbering.ListOf(s, m, out _) == Data).ToList();
        }

        public ListParagraphs ListParagraphs => new ListParagraphs(_doc.MainStory, Marks());

        public Range Range
        {
            get
            {
                List<int> marks = Marks();
                Story s = _doc.MainStory;
                return marks.Count == 0 ? new Range(s, 0, 0) : new Range(s, s.ParagraphStartAt(marks[0]), marks[marks.Count - 1] + 1);
            }
        }

        public ListTemplate SingleListTemplate => Data.Template;

        /// <summary>Numbers the range's paragraphs in this list (at their current level, else level 1).</summary>
        public void ApplyToRange(Range range)
        {
            foreach (int mark in range.Story.ParagraphEnds(range.Start, range.End))
            {
                ParaFormat p = range.Story.Info[mark].Para;
                p.List = Data;
                if (p.ListLevel < 1) p.ListLevel = 1;
            }
            range.Story.Touch();
        }
    }

    public partial class ListParagraphs : IEnumerable
    {
        private readonly Story _story;
        private readonly List<int> _marks;

        internal ListParagraphs(Story story, List<int> marks)
        {
            _story = story;
            _marks = marks;
        }

        public int Count => _marks.Count;

        [IndexerName("_Default")]
        public Paragraph this[int Index] => new Paragraph(_story, _story.Info[_marks[Index - 1]], _marks[Index - 1]);

        public IEnumerator GetEnumerator() => _marks.Select(m => new Paragraph(_story, _story.Info[m], m)).ToList().GetEnumerator();
    }

    public partial class ListFormat
    {
        private readonly Range _range;

        internal ListFormat(Range range) { _range = range; }

        private Story Story => _range.Story;

        private int FirstMark => Story.ParagraphEndAt(_range.Start);

        public WdListType ListType
        {
            get
            {
                ListData l = Numbering.ListOf(Story, FirstMark, out int level);
                if (l == null) return WdListType.wdListNoNumbering;
                ListLevel lv = l.Template.ListLevels[level];
                if (lv.NumberStyle == WdListNumberStyle.wdListNumberStyleBullet) return WdListType.wdListBullet;
                // A level with no number style and no number field in its format reads as
                // wdListListNumOnly here; Word gives that type for LISTNUM fields in the body of a
                // paragraph.
                if (lv.NumberStyle == WdListNumberStyle.wdListNumberStyleNone && !lv.NumberFormat.Contains("%")) return WdListType.wdListListNumOnly;
                return l.Template.OutlineNumbered ? WdListType.wdListOutlineNumbering : WdListType.wdListSimpleNumbering;
            }
        }

        /// <summary>The number Word shows before the paragraph ("一、", "1.2."), or "" when it has none.</summary>
        public string ListString => Numbering.ListString(Story, FirstMark);

        public int ListLevelNumber
        {
            get
            {
                Numbering.ListOf(Story, FirstMark, out int level);
                return level;
            }
            set
            {
                foreach (int mark in Story.ParagraphEnds(_range.Start, _range.End))
                {
                    ParaFormat p = Story.Info[mark].Para;
                    if (p.List == null)
                    {
                        ListData inherited = Numbering.ListOf(Story, mark, out _);
                        if (inherited == null) continue;
                        p.List = inherited;
                    }
                    p.ListLevel = Math.Max(1, Math.Min(9, value));
                }
                Story.Touch();
            }
        }

        public ListTemplate ListTemplate => Numbering.ListOf(Story, FirstMark, out _)?.Template;

        public List List
        {
            get
            {
                ListData l = Numbering.ListOf(Story, FirstMark, out _);
                return l?.WrapperIn(Story.Doc);
            }
        }

        public void ApplyListTemplate(ListTemplate ListTemplate, object ContinuePreviousList = null, object ApplyTo = null, object DefaultListBehavior = null)
            => ApplyListTemplateWithLevel(ListTemplate, ContinuePreviousList, ApplyTo, DefaultListBehavior, null);

        public void ApplyListTemplate(ListTemplate ListTemplate, ref object ContinuePreviousList, ref object ApplyTo, ref object DefaultListBehavior)
            => ApplyListTemplate(ListTemplate, ContinuePreviousList, ApplyTo, DefaultListBehavior);

        /// <summary>Numbers the range's paragraphs with the template: the list it continues, or a new one when not continuing.</summary>
        public void ApplyListTemplateWithLevel(ListTemplate ListTemplate, object ContinuePreviousList = null, object ApplyTo = null, object DefaultListBehavior = null, object ApplyLevel = null)
        {
            // ApplyTo and DefaultListBehavior are ignored, so only the range's own paragraphs
            // change; Word, given wdListApplyToWholeList, applies the template to the whole list
            // the range is in.
            bool continuing = !(ContinuePreviousList is bool c) || c;
            // Continuing goes on with the nearest list of this template before the range, as Word continues the previous list.
            ListData list = !continuing ? new ListData { Template = ListTemplate }
                : Story.ParagraphEnds(0, Story.Length).Where(m => m < _range.Start).Select(m => Numbering.ListOf(Story, m, out _))
                    .LastOrDefault(l => l?.Template == ListTemplate) ?? ListTemplate.DefaultList;
            int level = ApplyLevel == null || ApplyLevel is System.Reflection.Missing ? 0 : Convert.ToInt32(ApplyLevel);
            foreach (int mark in Story.ParagraphEnds(_range.Start, _range.End))
            {
                ParaFormat p = Story.Info[mark].Para;
                int current = p.List != null ? p.ListLevel : 1;
                p.List = list;
                p.ListLevel = level > 0 ? level : current;
            }
            Story.Touch();
        }

        public void ApplyNumberDefault(object DefaultListBehavior = null) => ApplyDefault(WdListNumberStyle.wdListNumberStyleArabic, "%1.");

        public void ApplyNumberDefault(ref object DefaultListBehavior) => ApplyNumberDefault(DefaultListBehavior);

        public void ApplyBulletDefault(object DefaultListBehavior = null) => ApplyDefault(WdListNumberStyle.wdListNumberStyleBullet, "\u2022");

        public void ApplyBulletDefault(ref object DefaultListBehavior) => ApplyBulletDefault(DefaultListBehavior);

        private void ApplyDefault(WdListNumberStyle style, string format)
        {
            if (ListType != WdListType.wdListNoNumbering)
            {
                RemoveNumbers();
                return;
            }
            ListTemplate t = Story.Doc.ListTemplates.Add(false);
            t.ListLevels[1].NumberStyle = style;
            t.ListLevels[1].NumberFormat = format;
            ApplyListTemplate(t, false);
        }

        /// <summary>Takes the numbering off the range's paragraphs (also numbering that came with their style).</summary>
        public void RemoveNumbers(object NumberType = null)
        {
            // NumberType is ignored here, so all list numbering in the range comes off; Word,
            // given wdNumberListNum, removes only LISTNUM field numbers.
            foreach (int mark in Story.ParagraphEnds(_range.Start, _range.End))
            {
                ParaFormat p = Story.Info[mark].Para;
                p.List = Numbering.ListOf(Story, mark, out _) != null ? ListData.None : null;
            }
            Story.Touch();
        }

        public void RemoveNumbers(ref object NumberType) => RemoveNumbers(NumberType);

        /// <summary>Writes each paragraph's number as text before it and takes the numbering off.</summary>
        public void ConvertNumbersToText(object NumberType = null)
        {
            // NumberType is ignored here, as it is in RemoveNumbers.
            List<int> marks = Story.ParagraphEnds(_range.Start, _range.End);
            var labels = marks.Select(m => new { Info = Story.Info[m], Text = Numbering.ListString(Story, m), Trailing = Numbering.Trailing(Story, m) }).ToList();
            foreach (var l in labels)
            {
                if (l.Text.Length == 0) continue;
                int mark = Story.Info.IndexOf(l.Info);
                l.Info.Para.List = ListData.None;
                Story.Insert(Story.ParagraphStartAt(mark), l.Text + l.Trailing);
            }
            Story.Touch();
        }

        public void ConvertNumbersToText(ref object NumberType) => ConvertNumbersToText(NumberType);
    }

    /// <summary>How Word numbers paragraphs: counts per level along the list, formats by each level's style.</summary>
    internal static class Numbering
    {
        /// <summary>The list a paragraph is numbered in (its own, else its style's) and its level, or null.</summary>
        internal static ListData ListOf(Story s, int mark, out int level)
        {
            level = 1;
            ParaFormat own = s.Info[mark].Para;
            if (own.List == ListData.None) return null;
            if (own.List != null)
            {
                level = own.ListLevel;
                return own.List;
            }
            for (Style st = own.Style; st != null; st = st.BaseStyleData)
            {
                if (st.ParaData.List != null)
                {
                    level = st.ParaData.ListLevel;
                    return st.ParaData.List == ListData.None ? null : st.ParaData.List;
                }
            }
            return null;
        }

        internal static string ListString(Story s, int mark)
        {
            ListData list = ListOf(s, mark, out int level);
            if (list == null) return "";
            ListTemplate t = list.Template;
            var counters = new int[10];
            bool[] seen = new bool[10];
            foreach (int m in s.ParagraphEnds(0, s.Length))
            {
                if (m > mark) break;
                if (ListOf(s, m, out int lv) != list) continue;
                ListLevel def = t.ListLevels[lv];
                counters[lv] = seen[lv] ? counters[lv] + 1 : def.StartAt;
                seen[lv] = true;
                for (int deeper = lv + 1; deeper <= 9; deeper++)
                {
                    if (t.ListLevels[deeper].ResetLevel >= lv && t.ListLevels[deeper].ResetLevel != 0) seen[deeper] = false;
                }
            }
            ListLevel level1 = t.ListLevels[level];
            if (level1.NumberStyle == WdListNumberStyle.wdListNumberStyleBullet) return level1.NumberFormat;
            var sb = new StringBuilder();
            string format = level1.NumberFormat ?? "";
            for (int i = 0; i < format.Length; i++)
            {
                if (format[i] == '%' && i + 1 < format.Length && char.IsDigit(format[i + 1]))
                {
                    int n = format[i + 1] - '0';
                    if (n >= 1 && n <= 9)
                    {
                        int value = seen[n] ? counters[n] : t.ListLevels[n].StartAt;
                        sb.Append(FormatNumber(value, n == level ? level1.NumberStyle : t.ListLevels[n].NumberStyle));
                    }
                    i++;
                    continue;
                }
                sb.Append(format[i]);
            }
            return sb.ToString();
        }

        internal static string Trailing(Story s, int mark)
        {
            ListData list = ListOf(s, mark, out int level);
            if (list == null) return "";
            switch (list.Template.ListLevels[level].TrailingCharacter)
            {
                case WdTrailingCharacter.wdTrailingTab: return "\t";
                case WdTrailingCharacter.wdTrailingSpace: return " ";
                default: return "";
            }
        }

        private const string Digits = "〇一二三四五六七八九";
        private const string FinancialDigits = "零壹贰叁肆伍陆柒捌玖";

        internal static string FormatNumber(int n, WdListNumberStyle style)
        {
            switch (style)
            {
                case WdListNumberStyle.wdListNumberStyleNone:
                    return "";
                case WdListNumberStyle.wdListNumberStyleUppercaseRoman:
                    return Roman(n);
                case WdListNumberStyle.wdListNumberStyleLowercaseRoman:
                    return Roman(n).ToLowerInvariant();
                case WdListNumberStyle.wdListNumberStyleUppercaseLetter:
                    return Letters(n);
                case WdListNumberStyle.wdListNumberStyleLowercaseLetter:
                    return Letters(n).ToLowerInvariant();
                case WdListNumberStyle.wdListNumberStyleNumberInCircle:
                    return n >= 1 && n <= 20 ? ((char)(0x2460 + n - 1)).ToString() : n.ToString(CultureInfo.InvariantCulture);
                case WdListNumberStyle.wdListNumberStyleSimpChinNum1:
                case WdListNumberStyle.wdListNumberStyleSimpChinNum3:
                    return Chinese(n, Digits, "十", "百");
                case WdListNumberStyle.wdListNumberStyleSimpChinNum2:
                    return Chinese(n, FinancialDigits, "拾", "佰");
                default:
                    return n.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string Roman(int n)
        {
            if (n <= 0) return n.ToString(CultureInfo.InvariantCulture);
            int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            string[] symbols = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            var sb = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                while (n >= values[i])
                {
                    sb.Append(symbols[i]);
                    n -= values[i];
                }
            }
            return sb.ToString();
        }

        /// <summary>A, B … Z, AA, BB … as Word letters lists.</summary>
        private static string Letters(int n)
        {
            if (n <= 0) return n.ToString(CultureInfo.InvariantCulture);
            char c = (char)('A' + (n - 1) % 26);
            return new string(c, (n - 1) / 26 + 1);
        }

        private static string Chinese(int n, string digits, string ten, string hundred)
        {
            if (n <= 0 || n >= 1000) return n.ToString(CultureInfo.InvariantCulture);
            int h = n / 100, t = n / 10 % 10, u = n % 10;
            var sb = new StringBuilder();
            if (h > 0) sb.Append(digits[h]).Append(hundred);
            if (t > 0)
            {
                if (!(h == 0 && t == 1)) sb.Append(digits[t]);
                sb.Append(ten);
            }
            else if (h > 0 && u > 0)
            {
                sb.Append(digits[0]);
            }
            if (u > 0) sb.Append(digits[u]);
            return sb.ToString();
        }
    }
}
