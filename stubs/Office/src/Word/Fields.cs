// Stands in for Microsoft Word's interop Field(s), Hyperlink(s), TableOfContents and OMaths (Word is a
// Windows host program that is not available here): a field is the run of characters showing its
// result, marked with the field's code; a hyperlink is the run of characters carrying its address.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Each field and hyperlink is one object shared by reference from the per-character Info of a
    /// story, so every wrapper finds its run by scanning the whole story for that object. Result
    /// and Range throw once no character points to the object any more. Insert gives every type but
    /// PAGE and NUMPAGES a single space as its result, where Word would evaluate fields such as
    /// DATE, and only Update fills a table of contents.
    /// </summary>
    internal sealed class FieldData
    {
        internal WdFieldType Type;
        internal string Code;
        internal int LowerHeadingLevel = 3;
        internal int UpperHeadingLevel = 1;

        /// <summary>The fields whose result touches [start, end), in story order.</summary>
        internal static List<FieldData> In(Story s, int start, int end)
        {
            var list = new List<FieldData>();
            for (int i = Math.Max(0, start); i < Math.Min(s.Length, Math.Max(end, start + 1)); i++)
            {
                FieldData f = s.Info[i].Field;
                if (f != null && !list.Contains(f)) list.Add(f);
            }
            return list;
        }

        internal bool Bounds(Story s, out int start, out int end)
        {
            start = -1;
            end = -1;
            for (int i = 0; i < s.Length; i++)
            {
                if (s.Info[i].Field != this) continue;
                if (start < 0) start = i;
                end = i + 1;
            }
            return start >= 0;
        }

        /// <summary>Inserts a field with its result computed at <paramref name="at"/>.</summary>
        internal static FieldData Insert(Story s, int at, WdFieldType type, string code)
        {
            var f = new FieldData { Type = type, Code = code };
            string result = f.Compute(s, at);
            int n = s.Insert(at, result.Length == 0 ? " " : result);
            for (int i = at; i < at + n; i++)
            {
                CharInfo ci = s.Info[i];
                ci.Field = f;
            }
            return f;
        }

        /// <summary>The result the field shows at a position: page numbers from the estimated layout.</summary>
        internal string Compute(Story s, int at)
        {
            switch (Type)
            {
                case WdFieldType.wdFieldPage:
                    return s.Type == WdStoryType.wdMainTextStory && s.Doc != null
                        ? Layout.Of(s.Doc).PageOf(s, at).ToString(CultureInfo.InvariantCulture) : "1";
                case WdFieldType.wdFieldNumPages:
                    return s.Doc == null ? "1" : Layout.Of(s.Doc).PageCount.ToString(CultureInfo.InvariantCulture);
                default:
                    return "";
            }
        }

        /// <summary>Writes the result anew (a table of contents lists the headings with their pages).</summary>
        internal void Update(Story s)
        {
            if (!Bounds(s, out int start, out int end)) return;
            string result = Type == WdFieldType.wdFieldTOC ? TocText(s) : Compute(s, start);
            if (result.Length == 0) return;
            CharFormat font = s.Info[start].Font;
            for (int i = end - 1; i >= start; i--)
            {
                if (s.IsMark(i)) continue;
                s.Info[i].Field = null;
            }
            var r = new Range(s, start, end);
            while (r.End > r.Start && s.IsMark(r.End - 1)) r.End--;
            r.Text = result.TrimEnd('\r');
            for (int i = r.Start; i < r.End; i++)
            {
                s.Info[i].Field = this;
                s.Info[i].Font = font;
            }
        }

        private string TocText(Story s)
        {
            var lines = new List<string>();
            foreach (int mark in s.ParagraphEnds(0, s.Length))
            {
                if (s.Info[mark].Field == this) continue;
                ParaFormat p = s.Info[mark].Para;
                WdOutlineLevel level = s.ParaChain(mark).Select(x => x.OutlineLevel).FirstOrDefault(x => x.HasValue) ?? WdOutlineLevel.wdOutlineLevelBodyText;
                if ((int)level < UpperHeadingLevel || (int)level > LowerHeadingLevel) continue;
                string text = s.Slice(s.ParagraphStartAt(mark), mark, false).Trim();
                if (text.Length == 0) continue;
                lines.Add(text + "\t" + Layout.Of(s.Doc).PageOf(s, mark));
            }
            return string.Join("\r", lines);
        }

        internal void Delete(Story s)
        {
            if (Bounds(s, out int start, out int end)) s.Delete(start, end);
        }

        internal void Unlink(Story s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (s.Info[i].Field == this) s.Info[i].Field = null;
            }
        }
    }

    public partial class Fields : IEnumerable
    {
        private readonly Range _range;

        internal Fields(Range range) { _range = range; }

        private List<FieldData> Items() => FieldData.In(_range.Story, _range.Start, _range.End).ToList();

        public int Count => Items().Count;

        [IndexerName("_Default")]
        public Field this[int Index] => new Field(_range.Story, Items()[Index - 1]);

        /// <summary>Adds a field (PAGE, NUMPAGES…) in place of the range.</summary>
        public Field Add(Range Range, object Type = null, object Text = null, object PreserveFormatting = null)
        {
            // The Text argument becomes the code only for types other than PAGE and NUMPAGES, and
            // PreserveFormatting is ignored here, whereas Word appends Text, such as a switch,
            // after the field's keyword.
            WdFieldType type = Type == null || Type is System.Reflection.Missing ? WdFieldType.wdFieldEmpty : (WdFieldType)Convert.ToInt32(Type);
            if (Range.End > Range.Start) Range.Text = "";
            string code = type == WdFieldType.wdFieldPage ? "PAGE" : type == WdFieldType.wdFieldNumPages ? "NUMPAGES" : Convert.ToString(Text) ?? "";
            FieldData f = FieldData.Insert(Range.Story, Range.Start, type, code);
            return new Field(Range.Story, f);
        }

        public int Update()
        {
            foreach (FieldData f in Items()) f.Update(_range.Story);
            // Always 0 here; Word returns the index of the first field that failed to update.
            return 0;
        }

        public void Unlink()
        {
            foreach (FieldData f in Items()) f.Unlink(_range.Story);
        }

        public IEnumerator GetEnumerator() => Items().Select(f => new Field(_range.Story, f)).ToList().GetEnumerator();
    }

    public partial class Field
    {
        private readonly Story _story;
        private readonly FieldData _data;

        internal Field(Story story, FieldData data)
        {
            _story = story;
            _data = data;
        }

        public WdFieldType Type => _data.Type;

        /// <summary>The field code (" PAGE "), in a story of its own.</summary>
        public Range Code
        {
            get
            {
                // The range lies in a new detached story, so editing it leaves the field
                // unchanged, whereas in Word Code is the field's code inside the document and
                // setting its text changes the field.
                var code = new Story(null, _story.Type);
                code.Insert(0, " " + _data.Code + " ");
                return new Range(code, 0, code.Length - 1);
            }
        }

        public Range Result
        {
            get
            {
                if (!_data.Bounds(_story, out int start, out int end)) throw new System.Runtime.InteropServices.COMException("对象已被删除。");
                return new Range(_story, start, end);
            }
        }

        public bool Update()
        {
            _data.Update(_story);
            return true;
        }

        public void Unlink() => _data.Unlink(_story);

        public void Delete() => _data.Delete(_story);
    }

    internal sealed class HyperlinkData
    {
        internal string Address;
        internal string SubAddress;
        internal string ScreenTip;
    }

    public partial class Hyperlinks : IEnumerable
    {
        private readonly Story _story;
        private readonly int _start;
        private readonly int _end;

        internal Hyperlinks(Range range) : this(range.Story, range.Start, range.End) { }

        internal Hyperlinks(Story story, int start, int end)
        {
            _story = story;
            _start = start;
            _end = end;
        }

        private List<HyperlinkData> Items()
        {
            var list = new List<HyperlinkData>();
            for (int i = Math.Max(0, _start); i < Math.Min(_story.Length, Math.Max(_end, _start + 1)); i++)
            {
                HyperlinkData h = _story.Info[i].Link;
                if (h != null && !list.Contains(h)) list.Add(h);
            }
            return list;
        }

        public int Count => Items().Count;

        [IndexerName("_Default")]
        public Hyperlink this[object Index] => new Hyperlink(_story, Items()[Convert.ToInt32(Index) - 1]);

        /// <summary>Makes the anchor's text a link (showing TextToDisplay when given).</summary>
        public Hyperlink Add(object Anchor, object Address = null, object SubAddress = null, object ScreenTip = null, object TextToDisplay = null, object Target = null)
        {
            // Only a Range is accepted as the anchor, while Word also takes a graphic. Target is
            // ignored, and an Address, SubAddress or ScreenTip that is not a string is stored as
            // an empty string.
            Range r = Anchor as Range ?? throw new System.Runtime.InteropServices.COMException("参数 Anchor 无效。");
            string display = TextToDisplay is string t && t.Length > 0 ? t : null;
            if (display != null) r.Text = display;
            else if (r.End == r.Start) r.Text = Convert.ToString(Address);
            var data = new HyperlinkData
            {
                Address = Address is string a ? a : "",
                SubAddress = SubAddress is string sa ? sa : "",
                ScreenTip = ScreenTip is string st ? st : ""
            };
            for (int i = r.Start; i < r.End; i++) r.Story.Info[i].Link = data;
            r.Story.Touch();
            return new Hyperlink(r.Story, data);
        }

        public Hyperlink Add(object Anchor, ref object Address, ref object SubAddress, ref object ScreenTip, ref object TextToDisplay, object Target)
            => Add(Anchor, Address, SubAddress, ScreenTip, TextToDisplay, Target);

        public IEnumerator GetEnumerator() => Items().Select(h => new Hyperlink(_story, h)).ToList().GetEnumerator();
    }

    public partial class Hyperlink
    {
        private readonly Story _story;
        private readonly HyperlinkData _data;

        internal Hyperlink(Story story, HyperlinkData data)
        {
            _story = story;
            _data = data;
        }

        public string Address
        {
            get => _data.Address;
            set => _data.Address = value;
        }

        public string SubAddress
        {
            get => _data.SubAddress;
            set => _data.SubAddress = value;
        }

        public Range Range
        {
            get
            {
                int start = -1, end = -1;
                for (int i = 0; i < _story.Length; i++)
                {
                    if (_story.Info[i].Link != _data) continue;
                    if (start < 0) start = i;
                    end = i + 1;
                }
                if (start < 0) throw new System.Runtime.InteropServices.COMException("对象已被删除。");
                return new Range(_story, start, end);
            }
        }

        public string TextToDisplay
        {
            get => Range.Text;
            set
            {
                Range r = Range;
                r.Text = value;
                for (int i = r.Start; i < r.End; i++) _story.Info[i].Link = _data;
            }
        }

        /// <summary>Removes the link; its text stays.</summary>
        public void Delete()
        {
            for (int i = 0; i < _story.Length; i++)
            {
                if (_story.Info[i].Link == _data) _story.Info[i].Link = null;
            }
            _story.Touch();
        }
    }

    public partial class TablesOfContents : IEnumerable
    {
        private readonly Story _story;

        internal TablesOfContents(Story story) { _story = story; }

        private List<FieldData> Items() => FieldData.In(_story, 0, _story.Length).Where(f => f.Type == WdFieldType.wdFieldTOC).ToList();

        public int Count => Items().Count;

        [IndexerName("_Default")]
        public TableOfContents this[int Index] => new TableOfContents(_story, Items()[Index - 1]);

        public IEnumerator GetEnumerator() => Items().Select(f => new TableOfContents(_story, f)).ToList().GetEnumerator();
    }

    public partial class TableOfContents
    {
        private readonly Story _story;
        private readonly FieldData _data;

        internal TableOfContents(Story story, FieldData data)
        {
            _story = story;
            _data = data;
        }

        public Range Range
        {
            get
            {
                if (!_data.Bounds(_story, out int start, out int end)) throw new System.Runtime.InteropServices.COMException("对象已被删除。");
                return new Range(_story, start, end);
            }
        }

        public int LowerHeadingLevel
        {
            get => _data.LowerHeadingLevel;
            set => _data.LowerHeadingLevel = value;
        }

        public int UpperHeadingLevel
        {
            get => _data.UpperHeadingLevel;
            set => _data.UpperHeadingLevel = value;
        }

        public void Update() => _data.Update(_story);

        public void Delete() => _data.Delete(_story);
    }

    /// <summary>Equations in a range; the stand-in keeps none.</summary>
    public partial class OMaths : IEnumerable
    {
        public int Count => 0;

        public IEnumerator GetEnumerator() => Enumerable.Empty<object>().GetEnumerator();
    }
}
