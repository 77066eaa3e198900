// Stands in for Microsoft PowerPoint's interop text objects (PowerPoint is a Windows host program that is
// not available here): a shape's text kept in memory character by character, each character with its own
// font (name, size, bold, italic, underline, colour) and each paragraph with its own alignment and
// spacing; TextRange, Font and ParagraphFormat are views onto a span of it, as in PowerPoint. Paragraphs
// end with "\r" (a "\n" written into the text becomes "\r", as PowerPoint does).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    internal sealed class CharFormat
    {
        public string Name = "等线";
        public string NameFarEast = "等线";
        public float Size = 18;
        public bool Bold, Italic, Underline, Shadow, Emboss;
        public float BaselineOffset;
        public float Transparency;
        public ColorData Color = new ColorData(0);

        public CharFormat Clone()
        {
            var c = (CharFormat)MemberwiseClone();
            c.Color = Color.Clone();
            return c;
        }

        /// <summary>
        /// Shadow and Emboss are not compared, so RunSpans, and with it TextRange.Runs, does not
        /// start a new run where only those differ. PowerPoint starts a new run at any change of
        /// character formatting.
        /// </summary>
        public bool SameAs(CharFormat o) =>
            Name == o.Name && NameFarEast == o.NameFarEast && Size == o.Size && Bold == o.Bold && Italic == o.Italic
            && Underline == o.Underline && BaselineOffset == o.BaselineOffset && Color.RGB == o.Color.RGB && Transparency == o.Transparency;
    }

    internal sealed class ParaFormat
    {
        public PpParagraphAlignment Alignment = PpParagraphAlignment.ppAlignLeft;
        public float SpaceBefore, SpaceAfter;
        public float SpaceWithin = 1;
        public MsoTriState LineRuleWithin = MsoTriState.msoTrue, LineRuleBefore = MsoTriState.msoTrue, LineRuleAfter = MsoTriState.msoTrue;
        public int IndentLevel = 1;
        public float FirstLineIndent, LeftIndent, RightIndent;
        public bool Bullet;
        public int BulletCharacter = 0x2022;

        public ParaFormat Clone() => (ParaFormat)MemberwiseClone();
    }

    /// <summary>The text of one shape or table cell: characters with their formats, paragraphs with theirs.</summary>
    internal sealed class TextBody : ITextStyleSource
    {
        private string _text = "";
        private readonly List<CharFormat> _chars = new List<CharFormat>();
        private readonly List<ParaFormat> _paras = new List<ParaFormat> { new ParaFormat() };

        public TextBody(float defaultSize = 18) { Default = new CharFormat { Size = defaultSize }; }

        /// <summary>The format new text takes when nothing is there to take it from.</summary>
        public CharFormat Default;

        public string Text => _text;

        internal static string Normalize(string s) => (s ?? "").Replace("\r\n", "\r").Replace('\n', '\r');

        public TextBody Clone()
        {
            var b = new TextBody { Default = Default.Clone() };
            b._text = _text;
            b._chars.AddRange(_chars.Select(c => c.Clone()));
            b._paras.Clear();
            b._paras.AddRange(_paras.Select(p => p.Clone()));
            return b;
        }

        /// <summary>Replaces count characters at start (0-based); new characters take the format of the first replaced one, else the one before, else the default.</summary>
        public void Replace(int start, int count, string text)
        {
            text = Normalize(text);
            start = Math.Max(0, Math.Min(start, _text.Length));
            count = Math.Max(0, Math.Min(count, _text.Length - start));
            CharFormat model = count > 0 ? _chars[start] : start > 0 ? _chars[start - 1] : _chars.Count > 0 ? _chars[0] : Default;
            int parasBefore = ParagraphIndexAt(start);
            int removedBreaks = _text.Substring(start, count).Count(ch => ch == '\r');
            _text = _text.Substring(0, start) + text + _text.Substring(start + count);
            _chars.RemoveRange(start, count);
            _chars.InsertRange(start, text.Select(ch => model.Clone()));
            int addedBreaks = text.Count(ch => ch == '\r');
            if (removedBreaks > 0) _paras.RemoveRange(parasBefore + 1, Math.Min(removedBreaks, _paras.Count - parasBefore - 1));
            for (int i = 0; i < addedBreaks; i++) _paras.Insert(parasBefore + 1, _paras[parasBefore].Clone());
            if (_chars.Count == 0 && count > 0) Default = model.Clone();
            while (_paras.Count < _text.Count(ch => ch == '\r') + 1) _paras.Add(_paras[_paras.Count - 1].Clone());
            // As in PowerPoint, ranges taken earlier follow the edit: text put inside a range widens it, text before it moves it.
            _ranges.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in _ranges.ToList())
                if (w.TryGetTarget(out TextRange r)) r.Follow(start, count, text.Length);
        }

        private readonly List<WeakReference<TextRange>> _ranges = new List<WeakReference<TextRange>>();

        internal void Track(TextRange range) => _ranges.Add(new WeakReference<TextRange>(range));

        /// <summary>Sets the whole text, keeping the formats of the characters that stay (only the changed middle is replaced).</summary>
        public void SetText(string text)
        {
            text = Normalize(text);
            int prefix = 0;
            while (prefix < text.Length && prefix < _text.Length && text[prefix] == _text[prefix]) prefix++;
            int suffix = 0;
            while (suffix < text.Length - prefix && suffix < _text.Length - prefix && text[text.Length - 1 - suffix] == _text[_text.Length - 1 - suffix]) suffix++;
            Replace(prefix, _text.Length - prefix - suffix, text.Substring(prefix, text.Length - prefix - suffix));
        }

        /// <summary>Formats of the characters in a span (the default, or the one before the span, when it is empty).</summary>
        public List<CharFormat> FormatsIn(int start, int length)
        {
            start = Math.Max(0, Math.Min(start, _text.Length));
            length = Math.Max(0, Math.Min(length, _text.Length - start));
            if (length > 0) return _chars.GetRange(start, length);
            if (_chars.Count == 0) return new List<CharFormat> { Default };
            return new List<CharFormat> { _chars[Math.Max(0, Math.Min(start, _chars.Count) - 1)] };
        }

        public CharFormat FormatAt(int index) => _chars.Count == 0 ? Default : _chars[Math.Max(0, Math.Min(index, _chars.Count - 1))];

        public int ParagraphIndexAt(int position)
        {
            int n = 0;
            for (int i = 0; i < Math.Min(position, _text.Length); i++) if (_text[i] == '\r') n++;
            return n;
        }

        public List<ParaFormat> ParagraphsIn(int start, int length)
        {
            int first = ParagraphIndexAt(start);
            int last = ParagraphIndexAt(start + Math.Max(0, length - 1));
            if (length > 0 && start + length - 1 < _text.Length && _text[start + length - 1] == '\r') last = Math.Max(first, last);
            return _paras.GetRange(first, Math.Min(_paras.Count, last + 1) - first);
        }

        public ParaFormat ParagraphFormatAt(int paragraph) => _paras[Math.Max(0, Math.Min(paragraph, _paras.Count - 1))];

        /// <summary>Spans (start, length) of the paragraphs, each with its closing "\r".</summary>
        public List<(int start, int length)> ParagraphSpans()
        {
            var spans = new List<(int, int)>();
            int s = 0;
            for (int i = 0; i < _text.Length; i++)
            {
                if (_text[i] == '\r') { spans.Add((s, i - s + 1)); s = i + 1; }
            }
            spans.Add((s, _text.Length - s));
            return spans;
        }

        /// <summary>Spans of runs: characters in a row with the same format.</summary>
        public List<(int start, int length)> RunSpans(int start, int length)
        {
            var spans = new List<(int, int)>();
            int end = Math.Min(_text.Length, start + length);
            int s = start;
            for (int i = start + 1; i <= end; i++)
            {
                if (i == end || !_chars[i].SameAs(_chars[s])) { if (i > s) spans.Add((s, i - s)); s = i; }
            }
            return spans;
        }

        Font2 ITextStyleSource.FontFor(TextRange2 range) => new BodyFont2(this, range);
        ParagraphFormat2 ITextStyleSource.ParagraphFor(TextRange2 range) => new BodyParagraphFormat2(this, range);
    }

    /// <summary>TextFrame2's font over the characters of a PowerPoint text (Office Core's Font2).</summary>
    internal sealed class BodyFont2 : Font2
    {
        private readonly TextBody _body;
        private readonly TextRange2 _range;
        private Microsoft.Office.Core.TextFillFormat _fill;

        public BodyFont2(TextBody body, TextRange2 range) { _body = body; _range = range; }

        private List<CharFormat> Chars => _body.FormatsIn(_range.Start - 1, _range.Length);

        public override MsoTriState Bold { get => Tri(Chars.Select(c => c.Bold)); set => Chars.ForEach(c => c.Bold = value != MsoTriState.msoFalse); }
        public override MsoTriState Italic { get => Tri(Chars.Select(c => c.Italic)); set => Chars.ForEach(c => c.Italic = value != MsoTriState.msoFalse); }
        public override float Size { get => Chars[0].Size; set => Chars.ForEach(c => c.Size = value); }
        public override string Name { get => Chars[0].Name; set => Chars.ForEach(c => c.Name = value); }
        public override string NameFarEast { get => Chars[0].NameFarEast; set => Chars.ForEach(c => c.NameFarEast = value); }

        public override Microsoft.Office.Core.TextFillFormat Fill => _fill ?? (_fill = new Microsoft.Office.Core.TextFillFormat(
            () => Chars[0].Color.RGB, v => Chars.ForEach(c => c.Color.SetRgb(v)),
            () => Chars[0].Transparency, v => Chars.ForEach(c => c.Transparency = v)));

        internal static MsoTriState Tri(IEnumerable<bool> values)
        {
            var distinct = values.Distinct().ToList();
            if (distinct.Count > 1) return MsoTriState.msoTriStateMixed;
            return distinct.FirstOrDefault() ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        }
    }

    internal sealed class BodyParagraphFormat2 : ParagraphFormat2
    {
        private readonly TextBody _body;
        private readonly TextRange2 _range;

        public BodyParagraphFormat2(TextBody body, TextRange2 range) { _body = body; _range = range; }

        public override MsoParagraphAlignment Alignment
        {
            // Reading gives the first touched paragraph's alignment even when the paragraphs
            // differ. Office reports a mixed value in that case.
            get => (MsoParagraphAlignment)(int)_body.ParagraphsIn(_range.Start - 1, _range.Length)[0].Alignment;
            set => _body.ParagraphsIn(_range.Start - 1, _range.Length).ForEach(p => p.Alignment = (PpParagraphAlignment)(int)value);
        }

        private List<ParaFormat> Paras => _body.ParagraphsIn(_range.Start - 1, _range.Length);

        public override float LeftIndent { get => Paras[0].LeftIndent; set => Paras.ForEach(p => p.LeftIndent = value); }
        public override float RightIndent { get => Paras[0].RightIndent; set => Paras.ForEach(p => p.RightIndent = value); }
        public override float FirstLineIndent { get => Paras[0].FirstLineIndent; set => Paras.ForEach(p => p.FirstLineIndent = value); }
    }

    public partial class TextFrame
    {
        internal readonly TextBody Body;
        private readonly Shape _shape;

        internal TextFrame(Shape shape, TextBody body)
        {
            _shape = shape;
            Body = body;
        }

        public MsoTriState HasText => Body.Text.Length > 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public TextRange TextRange => new TextRange(Body, _shape, 0, Body.Text.Length);
        public PpAutoSize AutoSize { get; set; } = PpAutoSize.ppAutoSizeNone;
        public MsoTriState WordWrap { get; set; } = MsoTriState.msoTrue;
        public float MarginLeft { get; set; } = 7.2f;
        public float MarginRight { get; set; } = 7.2f;
        public float MarginTop { get; set; } = 3.6f;
        public float MarginBottom { get; set; } = 3.6f;
        public MsoTextOrientation Orientation { get; set; } = MsoTextOrientation.msoTextOrientationHorizontal;
        public MsoVerticalAnchor VerticalAnchor { get; set; } = MsoVerticalAnchor.msoAnchorTop;
        public MsoHorizontalAnchor HorizontalAnchor { get; set; } = MsoHorizontalAnchor.msoAnchorNone;
        public dynamic Parent => _shape;

        public void DeleteText() => Body.Replace(0, Body.Text.Length, "");

        internal void CopyLayoutFrom(TextFrame o)
        {
            AutoSize = o.AutoSize; WordWrap = o.WordWrap; Orientation = o.Orientation; VerticalAnchor = o.VerticalAnchor;
            MarginLeft = o.MarginLeft; MarginRight = o.MarginRight; MarginTop = o.MarginTop; MarginBottom = o.MarginBottom;
        }
    }

    /// <summary>A span of a shape's text (Start is 1-based as in PowerPoint).</summary>
    public partial class TextRange : System.Collections.IEnumerable
    {
        internal readonly TextBody Body;
        internal readonly Shape Shape;
        internal int S;
        internal int L;
        private readonly List<(int start, int length)> _items;

        internal TextRange(TextBody body, Shape shape, int start, int length, List<(int, int)> items = null)
        {
            Body = body;
            Shape = shape;
            S = Math.Max(0, Math.Min(start, body.Text.Length));
            L = Math.Max(0, Math.Min(length, body.Text.Length - S));
            _items = items;
            body.Track(this);
        }

        /// <summary>Moves or widens the range after count characters at start were replaced by added ones.</summary>
        internal void Follow(int start, int count, int added)
        {
            Func<int, int> map = p => p <= start ? p : p >= start + count ? p + added - count : start;
            int end = start >= S && start + count <= S + L ? S + L + added - count : map(S + L);
            S = map(S);
            L = Math.Max(0, end - S);
        }

        public string Text
        {
            get => Body.Text.Substring(Math.Min(S, Body.Text.Length), Math.Max(0, Math.Min(L, Body.Text.Length - S)));
            set
            {
                string t = TextBody.Normalize(value);
                int s0 = S;
                Body.Replace(S, L, t);
                S = s0;
                L = t.Length;
            }
        }

        public int Start => S + 1;
        public int Length => L;
        /// <summary>How many paragraphs, runs, lines or characters the range was taken as (1 for a plain range).</summary>
        public int Count => _items?.Count ?? 1;
        public Font Font => new Font(Body, S, L);
        public ParagraphFormat ParagraphFormat => new ParagraphFormat(Body, S, L);
        public dynamic Parent => Shape?.TextFrame;
        public Application Application => Shape?.Application;

        public int IndentLevel
        {
            get => Body.ParagraphsIn(S, L)[0].IndentLevel;
            set => Body.ParagraphsIn(S, L).ForEach(p => p.IndentLevel = value);
        }

        private TextRange Sub(int start, int length) => new TextRange(Body, Shape, start, length);

        /// <summary>Items Start..Start+Length-1 of a unit (1-based); no Start = all, no Length = one.</summary>
        private TextRange Pick(List<(int start, int length)> spans, int start, int length)
        {
            if (start <= 0) return new TextRange(Body, Shape, S, L, spans);
            if (spans.Count == 0) return Sub(S + L, 0);
            int first = Math.Min(start, spans.Count) - 1;
            if (length == 0) return Sub(spans[first].start, 0);
            int count = length < 0 ? 1 : Math.Min(length, spans.Count - first);
            var picked = spans.GetRange(first, count);
            return new TextRange(Body, Shape, picked[0].start, picked[count - 1].start + picked[count - 1].length - picked[0].start, picked);
        }

        /// <summary>The whole paragraphs the range touches.</summary>
        public TextRange Paragraphs(int Start = -1, int Length = -1)
        {
            var spans = Body.ParagraphSpans();
            var touched = L == 0
                ? spans.Where(p => S >= p.start && S <= p.start + p.length).Take(1).ToList()
                : spans.Where(p => p.start < S + L && p.start + p.length > S).ToList();
            if (Start <= 0 && touched.Count > 0)
                return new TextRange(Body, Shape, touched[0].start, touched[touched.Count - 1].start + touched[touched.Count - 1].length - touched[0].start, touched);
            return Pick(touched, Start, Length);
        }

        /// <summary>
        /// Each paragraph counts as one line here, however long it is. PowerPoint's Lines follows
        /// the lines as the text wraps inside the shape.
        /// </summary>
        public TextRange Lines(int Start = -1, int Length = -1) => Paragraphs(Start, Length);

        public TextRange Runs(int Start = -1, int Length = -1) => Pick(Body.RunSpans(S, L), Start, Length);

        public TextRange Characters(int Start = -1, int Length = -1) =>
            Pick(Enumerable.Range(S, L).Select(i => (i, 1)).ToList(), Start, Length);

        public TextRange Words(int Start = -1, int Length = -1) => Pick(Spans(ch => char.IsWhiteSpace(ch) || char.IsPunctuation(ch), true), Start, Length);

        public TextRange Sentences(int Start = -1, int Length = -1) => Pick(Spans(ch => "。！？.!?\r".IndexOf(ch) >= 0, false), Start, Length);

        /// <summary>Spans cut after each separator (a word keeps the spaces after it).</summary>
        private List<(int start, int length)> Spans(Func<char, bool> separator, bool words)
        {
            var spans = new List<(int, int)>();
            string t = Text;
            int s = 0;
            for (int i = 0; i < t.Length; i++)
            {
                bool cut = words ? (i + 1 < t.Length && separator(t[i]) && !separator(t[i + 1])) || (t[i] > 0x2E80 && !separator(t[i])) : separator(t[i]);
                if (cut) { spans.Add((S + s, i - s + 1)); s = i + 1; }
            }
            if (s < t.Length) spans.Add((S + s, t.Length - s));
            return spans;
        }

        public TextRange Find(string FindWhat, int After = 0, MsoTriState MatchCase = MsoTriState.msoFalse, MsoTriState WholeWords = MsoTriState.msoFalse)
        {
            int at = IndexOf(FindWhat, After, MatchCase, WholeWords);
            return at < 0 ? null : Sub(S + at, FindWhat.Length);
        }

        /// <summary>Replaces the first occurrence after After (characters into the range); null when there is none.</summary>
        public TextRange Replace(string FindWhat, string ReplaceWhat, int After = 0, MsoTriState MatchCase = MsoTriState.msoFalse, MsoTriState WholeWords = MsoTriState.msoFalse)
        {
            int at = IndexOf(FindWhat, After, MatchCase, WholeWords);
            if (at < 0) return null;
            string with = TextBody.Normalize(ReplaceWhat);
            Body.Replace(S + at, FindWhat.Length, with);
            L += with.Length - FindWhat.Length;
            return Sub(S + at, with.Length);
        }

        private int IndexOf(string what, int after, MsoTriState matchCase, MsoTriState wholeWords)
        {
            if (string.IsNullOrEmpty(what)) return -1;
            string t = Text;
            var comparison = matchCase == MsoTriState.msoTrue ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            for (int at = t.IndexOf(what, Math.Max(0, Math.Min(after, t.Length)), comparison); at >= 0; at = t.IndexOf(what, at + 1, comparison))
            {
                bool whole = (at == 0 || !char.IsLetterOrDigit(t[at - 1])) && (at + what.Length >= t.Length || !char.IsLetterOrDigit(t[at + what.Length]));
                if (wholeWords != MsoTriState.msoTrue || whole) return at;
                if (at + 1 >= t.Length) break;
            }
            return -1;
        }

        public TextRange InsertAfter(string NewText = "")
        {
            string t = TextBody.Normalize(NewText);
            Body.Replace(S + L, 0, t);
            var added = Sub(S + L, t.Length);
            L += t.Length;
            return added;
        }

        public TextRange InsertBefore(string NewText = "")
        {
            string t = TextBody.Normalize(NewText);
            Body.Replace(S, 0, t);
            L += t.Length;
            return Sub(S, t.Length);
        }

        public void Delete()
        {
            Body.Replace(S, L, "");
            L = 0;
        }

        public TextRange TrimText()
        {
            string t = Text;
            int lead = t.Length - t.TrimStart().Length;
            return Sub(S + lead, t.Trim().Length);
        }

        public void ChangeCase(PpChangeCase Type)
        {
            string t = Text;
            switch (Type)
            {
                case PpChangeCase.ppCaseLower: t = t.ToLowerInvariant(); break;
                case PpChangeCase.ppCaseUpper: t = t.ToUpperInvariant(); break;
                case PpChangeCase.ppCaseTitle: t = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(t.ToLowerInvariant()); break;
                case PpChangeCase.ppCaseToggle: t = new string(t.Select(ch => char.IsUpper(ch) ? char.ToLowerInvariant(ch) : char.ToUpperInvariant(ch)).ToArray()); break;
                case PpChangeCase.ppCaseSentence: t = t.Length == 0 ? t : char.ToUpperInvariant(t[0]) + t.Substring(1).ToLowerInvariant(); break;
            }
            for (int i = 0; i < t.Length; i++) if (t[i] != Body.Text[S + i]) Body.Replace(S + i, 1, t[i].ToString());
        }

        /// <summary>Selects the text in the window (the selection becomes this text range).</summary>
        public void Select() => Shape?.Tree.Presentation?.Window?.SelectText(this);

        public void Copy() => Shape?.Application?.SetTextClipboard(this);

        public void Cut()
        {
            Copy();
            Delete();
        }

        /// <summary>
        /// Only plain text comes from ClipboardText, and it takes the formats that Replace gives
        /// new characters. PowerPoint pastes the clipboard content with its formatting.
        /// </summary>
        public TextRange Paste()
        {
            string t = Shape?.Application?.ClipboardText ?? "";
            Text = t;
            return this;
        }

        /// <summary>Where the text sits on the slide, estimated from the shape and the font size (no layout engine here).</summary>
        public float BoundLeft => (Shape?.Left ?? 0) + (Shape?.TextFrame.MarginLeft ?? 0);
        public float BoundTop => (Shape?.Top ?? 0) + (Shape?.TextFrame.MarginTop ?? 0) + Body.ParagraphIndexAt(S) * Font.Size * 1.2f;
        public float BoundWidth => Math.Min(Shape?.Width ?? float.MaxValue, (float)Text.Sum(ch => ch > 0x2E80 ? 1.0 : 0.55) * Font.Size);
        public float BoundHeight => (Text.Count(ch => ch == '\r') + 1) * Font.Size * 1.2f;

        public ActionSettings ActionSettings => _actions ?? (_actions = new ActionSettings());
        private ActionSettings _actions;

        public System.Collections.IEnumerator GetEnumerator() =>
            (_items ?? new List<(int, int)> { (S, L) }).Select(i => Sub(i.start, i.length)).GetEnumerator();
    }

    /// <summary>The font of a span of text: reading gives the first character's, writing sets every character's.</summary>
    public partial class Font
    {
        private readonly TextBody _body;
        private readonly int _start, _length;

        internal Font(TextBody body, int start, int length)
        {
            _body = body;
            _start = start;
            _length = length;
        }

        private List<CharFormat> Chars => _body.FormatsIn(_start, _length);

        private void Set(Action<CharFormat> set)
        {
            Chars.ForEach(set);
            if (_body.Text.Length == 0) set(_body.Default);
        }

        public string Name { get => Chars[0].Name; set => Set(c => c.Name = value); }
        public string NameFarEast { get => Chars[0].NameFarEast; set => Set(c => c.NameFarEast = value); }
        public string NameAscii { get => Chars[0].Name; set => Set(c => c.Name = value); }
        public string NameOther { get => Chars[0].Name; set => Set(c => c.Name = value); }
        /// <summary>
        /// The getter returns the main font Name and the setter discards the value. PowerPoint
        /// keeps a separate complex-script font that can be read and set.
        /// </summary>
        public string NameComplexScript { get => Chars[0].Name; set { } }
        public float Size { get => Chars[0].Size; set => Set(c => c.Size = value); }
        public MsoTriState Bold { get => BodyFont2.Tri(Chars.Select(c => c.Bold)); set => Set(c => c.Bold = value != MsoTriState.msoFalse); }
        public MsoTriState Italic { get => BodyFont2.Tri(Chars.Select(c => c.Italic)); set => Set(c => c.Italic = value != MsoTriState.msoFalse); }
        public MsoTriState Underline { get => BodyFont2.Tri(Chars.Select(c => c.Underline)); set => Set(c => c.Underline = value != MsoTriState.msoFalse); }
        public MsoTriState Shadow { get => BodyFont2.Tri(Chars.Select(c => c.Shadow)); set => Set(c => c.Shadow = value != MsoTriState.msoFalse); }
        public MsoTriState Emboss { get => BodyFont2.Tri(Chars.Select(c => c.Emboss)); set => Set(c => c.Emboss = value != MsoTriState.msoFalse); }
        public float BaselineOffset { get => Chars[0].BaselineOffset; set => Set(c => c.BaselineOffset = value); }
        public MsoTriState Superscript { get => BodyFont2.Tri(Chars.Select(c => c.BaselineOffset > 0)); set => Set(c => c.BaselineOffset = value != MsoTriState.msoFalse ? 0.3f : 0); }
        public MsoTriState Subscript { get => BodyFont2.Tri(Chars.Select(c => c.BaselineOffset < 0)); set => Set(c => c.BaselineOffset = value != MsoTriState.msoFalse ? -0.25f : 0); }
        public ColorFormat Color => new ColorFormat(() => _body.Text.Length == 0 ? new List<ColorData> { _body.Default.Color } : Chars.Select(c => c.Color).ToList());
    }

    /// <summary>The paragraph format of the paragraphs a span touches.</summary>
    public partial class ParagraphFormat
    {
        private readonly TextBody _body;
        private readonly int _start, _length;

        internal ParagraphFormat(TextBody body, int start, int length)
        {
            _body = body;
            _start = start;
            _length = length;
        }

        private List<ParaFormat> Paras => _body.ParagraphsIn(_start, _length);

        /// <summary>
        /// Reading gives the first paragraph's alignment even when the paragraphs differ.
        /// PowerPoint returns ppAlignmentMixed in that case.
        /// </summary>
        public PpParagraphAlignment Alignment { get => Paras[0].Alignment; set => Paras.ForEach(p => p.Alignment = value); }
        public float SpaceBefore { get => Paras[0].SpaceBefore; set => Paras.ForEach(p => p.SpaceBefore = value); }
        public float SpaceAfter { get => Paras[0].SpaceAfter; set => Paras.ForEach(p => p.SpaceAfter = value); }
        public float SpaceWithin { get => Paras[0].SpaceWithin; set => Paras.ForEach(p => p.SpaceWithin = value); }
        public MsoTriState LineRuleWithin { get => Paras[0].LineRuleWithin; set => Paras.ForEach(p => p.LineRuleWithin = value); }
        public MsoTriState LineRuleBefore { get => Paras[0].LineRuleBefore; set => Paras.ForEach(p => p.LineRuleBefore = value); }
        public MsoTriState LineRuleAfter { get => Paras[0].LineRuleAfter; set => Paras.ForEach(p => p.LineRuleAfter = value); }
        public BulletFormat Bullet => new BulletFormat(Paras);
    }

    public partial class BulletFormat
    {
        private readonly List<ParaFormat> _paras;

        internal BulletFormat(List<ParaFormat> paras) { _paras = paras; }

        public MsoTriState Visible { get => _paras[0].Bullet ? MsoTriState.msoTrue : MsoTriState.msoFalse; set => _paras.ForEach(p => p.Bullet = value != MsoTriState.msoFalse); }
        public int Character { get => _paras[0].BulletCharacter; set => _paras.ForEach(p => p.BulletCharacter = value); }
    }
}
