// Stands in for Microsoft Word's interop Paragraph(s), ParagraphFormat, Borders and Shading (Word is a
// Windows host program that is not available here): a paragraph is known by its paragraph mark in an
// in-memory story, so it stays the same paragraph while text around it changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Word
{
    public partial class Paragraphs : IEnumerable
    {
        private readonly Story _story;
        private readonly int _start;
        private readonly int _end;

        internal Paragraphs(Story story, int start, int end)
        {
            _story = story;
            _start = start;
            _end = end;
        }

        private List<Paragraph> Items() => _story.ParagraphEnds(_start, _end).Select(m => new Paragraph(_story, _story.Info[m], m)).ToList();

        public int Count => Items().Count;

        public Paragraph First => Items().First();

        public Paragraph Last => Items().Last();

        [IndexerName("_Default")]
        public Paragraph this[int Index]
        {
            get
            {
                List<Paragraph> items = Items();
                if (Index < 1 || Index > items.Count) throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
                return items[Index - 1];
            }
        }

        public Paragraph Item(int Index) => this[Index];

        /// <summary>The format of all these paragraphs (reads give "undefined" where they differ).</summary>
        public ParagraphFormat Format
        {
            get => new ParagraphFormat(ParaTarget.ForRange(new Range(_story, _start, _end)));
            set
            {
                if (value != null) ParaTarget.ForRange(new Range(_story, _start, _end)).Set(p => value.Snapshot().CopySetTo(p));
            }
        }

        /// <summary>Adds an empty paragraph at the end (or before the given range) and returns it.</summary>
        public Paragraph Add(object Range = null)
        {
            int at = Range is Range r ? r.StartPos : _story.Length - 1;
            _story.Insert(at, "\r");
            int mark = Range is Range ? at : _story.Length - 1;
            return new Paragraph(_story, _story.Info[mark], mark);
        }

        public IEnumerator GetEnumerator() => Items().GetEnumerator();
    }

    public partial class Paragraph
    {
        private readonly Story _story;
        private readonly CharInfo _mark;
        private int _hint;

        internal Paragraph(Story story, CharInfo mark, int hint)
        {
            _story = story;
            _mark = mark;
            _hint = hint;
        }

        /// <summary>Index of the paragraph mark now; the paragraph is gone when its mark was deleted.</summary>
        internal int MarkPos
        {
            get
            {
                if (_hint >= 0 && _hint < _story.Length && _story.Info[_hint] == _mark) return _hint;
                _hint = _story.Info.IndexOf(_mark);
                if (_hint < 0) throw new System.Runtime.InteropServices.COMException("对象已被删除。");
                return _hint;
            }
        }

        internal Story Story => _story;

        public Application Application => _story.Doc?.Application;

        public Document Document => _story.Doc;

        public Range Range
        {
            get
            {
                int mark = MarkPos;
                return new Range(_story, _story.ParagraphStartAt(mark), mark + 1);
            }
        }

        public ParagraphFormat Format
        {
            get => new ParagraphFormat(ParaTarget.ForMark(_story, _mark));
            set
            {
                if (value != null) ParaTarget.ForMark(_story, _mark).Set(p => value.Snapshot().CopySetTo(p));
            }
        }

        public object Style
        {
            get => _mark.Para.Style;
            set
            {
                global::Microsoft.Office.Interop.Word.Style.ApplyTo(_story, MarkPos, _story.Doc.Styles.Resolve(value));
                _story.Touch();
            }
        }

        public Paragraph Next(object Count = null)
        {
            int n = Count == null || Count is System.Reflection.Missing ? 1 : Convert.ToInt32(Count);
            int mark = MarkPos;
            for (int i = 0; i < n; i++)
            {
                if (mark + 1 >= _story.Length) return null;
                mark = _story.ParagraphEndAt(mark + 1);
            }
            return new Paragraph(_story, _story.Info[mark], mark);
        }

        public Paragraph Next(ref object Count) => Next(Count);

        public Paragraph Previous(ref object Count) => Previous(Count);

        public Paragraph Previous(object Count = null)
        {
            int n = Count == null || Count is System.Reflection.Missing ? 1 : Convert.ToInt32(Count);
            int start = _story.ParagraphStartAt(MarkPos);
            int mark = -1;
            for (int i = 0; i < n; i++)
            {
                if (start == 0) return null;
                mark = start - 1;
                start = _story.ParagraphStartAt(mark);
            }
            return mark < 0 ? this : new Paragraph(_story, _story.Info[mark], mark);
        }

        public WdParagraphAlignment Alignment
        {
            get => Format.Alignment;
            set => Format.Alignment = value;
        }

        public float FirstLineIndent
        {
            get => Format.FirstLineIndent;
            set => Format.FirstLineIndent = value;
        }

        public float LeftIndent
        {
            get => Format.LeftIndent;
            set => Format.LeftIndent = value;
        }

        public float RightIndent
        {
            get => Format.RightIndent;
            set => Format.RightIndent = value;
        }

        public float CharacterUnitFirstLineIndent
        {
            get => Format.CharacterUnitFirstLineIndent;
            set => Format.CharacterUnitFirstLineIndent = value;
        }

        public float SpaceBefore
        {
            get => Format.SpaceBefore;
            set => Format.SpaceBefore = value;
        }

        public float SpaceAfter
        {
            get => Format.SpaceAfter;
            set => Format.SpaceAfter = value;
        }

        public float LineSpacing
        {
            get => Format.LineSpacing;
            set => Format.LineSpacing = value;
        }

        public WdLineSpacing LineSpacingRule
        {
            get => Format.LineSpacingRule;
            set => Format.LineSpacingRule = value;
        }

        public WdOutlineLevel OutlineLevel
        {
            get => Format.OutlineLevel;
            set => Format.OutlineLevel = value;
        }

        public int PageBreakBefore
        {
            get => Format.PageBreakBefore;
            set => Format.PageBreakBefore = value;
        }

        public Borders Borders => Format.Borders;

        public Shading Shading => Format.Shading;

        /// <summary>
        /// Two Paragraph objects are equal here when they hold the same paragraph mark, and the
        /// hash code follows that mark; Word interop objects keep reference equality, so two
        /// wrappers for one paragraph obtained by separate calls are not expected to compare equal
        /// there.
        /// </summary>
        public override bool Equals(object obj) => obj is Paragraph p && p._mark == _mark;

        public override int GetHashCode() => _mark.GetHashCode();
    }

    /// <summary>Where a ParagraphFormat reads and writes: paragraph marks of a story, a style, or a free set.</summary>
    internal sealed class ParaTarget
    {
        private Func<IEnumerable<IEnumerable<ParaFormat>>> _chains;
        private Action<Action<ParaFormat>> _set;
        private Func<float> _fontSize;

        internal static ParaTarget ForRange(Range r)
        {
            Story s = r.Story;
            int start = r.StartPos, end = r.EndPos;
            return ForMarks(s, () => s.ParagraphEnds(start, end).Select(m => s.Info[m]).ToList());
        }

        internal static ParaTarget ForMark(Story s, CharInfo mark) => ForMarks(s, () => new List<CharInfo> { mark });

        private static ParaTarget ForMarks(Story s, Func<List<CharInfo>> marks)
        {
            return new ParaTarget
            {
                _chains = () => marks().Select(m => s.ParaChain(Math.Max(0, s.Info.IndexOf(m)))),
                _set = change =>
                {
                    foreach (CharInfo m in marks()) change(m.Para);
                    s.Touch();
                },
                _fontSize = () =>
                {
                    CharInfo m = marks().FirstOrDefault();
                    int pos = m == null ? 0 : Math.Max(0, s.Info.IndexOf(m));
                    float size = new Font(FontTarget.ForRange(new Range(s, s.ParagraphStartAt(pos), pos))).Size;
                    return size > 0 && size < 1000 ? size : 10.5f;
                }
            };
        }

        internal static ParaTarget ForStyle(Style style)
        {
            return new ParaTarget
            {
                _chains = () => new[] { style.ParaChain() },
                _set = change =>
                {
                    change(style.ParaData);
                    style.Changed();
                },
                _fontSize = () =>
                {
                    float size = style.Font.Size;
                    return size > 0 && size < 1000 ? size : 10.5f;
                }
            };
        }

        internal static ParaTarget ForPattern(ParaFormat pattern)
        {
            return new ParaTarget
            {
                _chains = () => new[] { new[] { pattern } },
                _set = change => change(pattern),
                _fontSize = () => 10.5f
            };
        }

        internal T Get<T>(Func<ParaFormat, T?> pick, T undefined) where T : struct
        {
            bool first = true;
            T value = undefined;
            foreach (IEnumerable<ParaFormat> chain in _chains())
            {
                T? v = null;
                foreach (ParaFormat f in chain)
                {
                    v = pick(f);
                    if (v.HasValue) break;
                }
                if (!v.HasValue) return undefined;
                if (first)
                {
                    value = v.Value;
                    first = false;
                }
                else if (!EqualityComparer<T>.Default.Equals(value, v.Value))
                {
                    return undefined;
                }
            }
            return value;
        }

        internal void Set(Action<ParaFormat> change) => _set(change);

        internal float FontSize => _fontSize();

        /// <summary>The first paragraph's resolved values.</summary>
        internal ParaFormat Resolved()
        {
            var result = new ParaFormat();
            IEnumerable<ParaFormat> chain = _chains().FirstOrDefault() ?? Enumerable.Empty<ParaFormat>();
            foreach (ParaFormat f in chain.Reverse()) f.CopySetTo(result);
            return result;
        }

        /// <summary>The border sets to write (each paragraph's own, made on first use).</summary>
        internal List<BorderSet> BordersForWrite()
        {
            var sets = new List<BorderSet>();
            _set(p =>
            {
                if (p.Borders == null) p.Borders = new BorderSet();
                sets.Add(p.Borders);
            });
            return sets;
        }

        /// <summary>The border set to read (the first paragraph's, or its style's).</summary>
        internal BorderSet BordersForRead()
        {
            IEnumerable<ParaFormat> chain = _chains().FirstOrDefault() ?? Enumerable.Empty<ParaFormat>();
            return chain.Select(p => p.Borders).FirstOrDefault(b => b != null) ?? new BorderSet();
        }
    }

    public interface _ParagraphFormat
    {
        WdParagraphAlignment Alignment { get; set; }
        float LeftIndent { get; set; }
        float RightIndent { get; set; }
        float FirstLineIndent { get; set; }
    }

    public partial class ParagraphFormat : _ParagraphFormat
    {
        private const int Undefined = (int)WdConstants.wdUndefined;
        private readonly ParaTarget _t;

        internal ParagraphFormat(ParaTarget target) { _t = target; }

        /// <summary>A free ParagraphFormat (as Duplicate gives) that can be assigned to a paragraph.</summary>
        public ParagraphFormat() : this(ParaTarget.ForPattern(new ParaFormat())) { }

        internal ParaFormat Snapshot() => _t.Resolved();

        public ParagraphFormat Duplicate => new ParagraphFormat(ParaTarget.ForPattern(_t.Resolved()));

        public WdParagraphAlignment Alignment
        {
            get => _t.Get(p => p.Alignment, (WdParagraphAlignment)Undefined);
            set => _t.Set(p => p.Alignment = value);
        }

        public float LeftIndent
        {
            get => _t.Get(p => p.LeftIndent, Undefined);
            set => _t.Set(p =>
            {
                p.LeftIndent = value;
                p.CharacterUnitLeftIndent = 0;
            });
        }

        public float RightIndent
        {
            get => _t.Get(p => p.RightIndent, Undefined);
            set => _t.Set(p =>
            {
                p.RightIndent = value;
                p.CharacterUnitRightIndent = 0;
            });
        }

        public float FirstLineIndent
        {
            get => _t.Get(p => p.FirstLineIndent, Undefined);
            set => _t.Set(p =>
            {
                p.FirstLineIndent = value;
                p.CharacterUnitFirstLineIndent = 0;
            });
        }

        /// <summary>Indents in characters: stored as characters and as points at the paragraph's font size.</summary>
        public float CharacterUnitFirstLineIndent
        {
            get => _t.Get(p => p.CharacterUnitFirstLineIndent, 0f);
            set
            {
                float points = value * _t.FontSize;
                _t.Set(p =>
                {
                    p.CharacterUnitFirstLineIndent = value;
                    p.FirstLineIndent = points;
                });
            }
        }

        public float CharacterUnitLeftIndent
        {
            get => _t.Get(p => p.CharacterUnitLeftIndent, 0f);
            set
            {
                float points = value * _t.FontSize;
                _t.Set(p =>
                {
                    p.CharacterUnitLeftIndent = value;
                    p.LeftIndent = points;
                });
            }
        }

        public float CharacterUnitRightIndent
        {
            get => _t.Get(p => p.CharacterUnitRightIndent, 0f);
            set
            {
                float points = value * _t.FontSize;
                _t.Set(p =>
                {
                    p.CharacterUnitRightIndent = value;
                    p.RightIndent = points;
                });
            }
        }

        public WdLineSpacing LineSpacingRule
        {
            get => _t.Get(p => p.LineSpacingRule, (WdLineSpacing)Undefined);
            set => _t.Set(p =>
            {
                p.LineSpacingRule = value;
                if (value == WdLineSpacing.wdLineSpaceSingle) p.LineSpacing = 12f;
                else if (value == WdLineSpacing.wdLineSpace1pt5) p.LineSpacing = 18f;
                else if (value == WdLineSpacing.wdLineSpaceDouble) p.LineSpacing = 24f;
            });
        }

        /// <summary>Line spacing in points (for multiple spacing, 12 points = one line).</summary>
        public float LineSpacing
        {
            get => _t.Get(p => p.LineSpacing, Undefined);
            set => _t.Set(p =>
            {
                p.LineSpacing = value;
                WdLineSpacing rule = p.LineSpacingRule ?? WdLineSpacing.wdLineSpaceSingle;
                if (rule == WdLineSpacing.wdLineSpaceSingle || rule == WdLineSpacing.wdLineSpace1pt5 || rule == WdLineSpacing.wdLineSpaceDouble)
                {
                    p.LineSpacingRule = WdLineSpacing.wdLineSpaceMultiple;
                }
            });
        }

        public float SpaceBefore
        {
            get => _t.Get(p => p.SpaceBefore, Undefined);
            set => _t.Set(p => p.SpaceBefore = value);
        }

        public float SpaceAfter
        {
            get => _t.Get(p => p.SpaceAfter, Undefined);
            set => _t.Set(p => p.SpaceAfter = value);
        }

        /// <summary>-1 when Word chooses the space before itself (HTML-like automatic spacing).</summary>
        public int SpaceBeforeAuto
        {
            get => _t.Get(p => p.SpaceBeforeAuto, 0);
            set => _t.Set(p => p.SpaceBeforeAuto = value != 0 ? -1 : 0);
        }

        /// <summary>Space before in lines (one line = 12 points).</summary>
        public float LineUnitBefore
        {
            get => _t.Get(p => p.LineUnitBefore, 0f);
            set => _t.Set(p =>
            {
                p.LineUnitBefore = value;
                p.SpaceBefore = value * 12f;
            });
        }

        public WdOutlineLevel OutlineLevel
        {
            get => _t.Get(p => p.OutlineLevel, (WdOutlineLevel)Undefined);
            set => _t.Set(p => p.OutlineLevel = value);
        }

        public int PageBreakBefore
        {
            get => _t.Get(p => p.PageBreakBefore, Undefined);
            set => _t.Set(p => p.PageBreakBefore = value != 0 ? -1 : 0);
        }

        public int KeepWithNext
        {
            get => _t.Get(p => p.KeepWithNext, Undefined);
            set => _t.Set(p => p.KeepWithNext = value != 0 ? -1 : 0);
        }

        public int KeepTogether
        {
            get => _t.Get(p => p.KeepTogether, Undefined);
            set => _t.Set(p => p.KeepTogether = value != 0 ? -1 : 0);
        }

        public int WidowControl
        {
            get => _t.Get(p => p.WidowControl, Undefined);
            set => _t.Set(p => p.WidowControl = value != 0 ? -1 : 0);
        }

        public Borders Borders => new Borders(_t.BordersForWrite, _t.BordersForRead, null);

        public Shading Shading => new Shading(_t);

        /// <summary>Removes direct paragraph formatting: the paragraphs look as their style says (list numbering stays).</summary>
        public void Reset() => _t.Set(p =>
        {
            p.Alignment = null;
            p.LeftIndent = p.RightIndent = p.FirstLineIndent = null;
            p.CharacterUnitLeftIndent = p.CharacterUnitRightIndent = p.CharacterUnitFirstLineIndent = null;
            p.LineSpacingRule = null;
            p.LineSpacing = p.SpaceBefore = p.SpaceAfter = p.LineUnitBefore = null;
            p.SpaceBeforeAuto = null;
            p.OutlineLevel = null;
            p.PageBreakBefore = p.KeepWithNext = p.KeepTogether = p.WidowControl = null;
            p.Borders = null;
            p.Shading = null;
        });
    }

    /// <summary>The borders of paragraphs, cells or a table; Borders[WdBorderType] is one side.</summary>
    public partial class Borders : IEnumerable
    {
        private readonly Func<List<BorderSet>> _write;
        private readonly Func<BorderSet> _read;
        private readonly Story _story;

        internal Borders(Func<List<BorderSet>> write, Func<BorderSet> read, Story story)
        {
            _write = write;
            _read = read;
            _story = story;
        }

        internal Borders(Func<List<BorderSet>> write, Story story) : this(write, () => write().FirstOrDefault() ?? new BorderSet(), story) { }

        private static readonly WdBorderType[] Outside = { WdBorderType.wdBorderTop, WdBorderType.wdBorderLeft, WdBorderType.wdBorderBottom, WdBorderType.wdBorderRight };
        private static readonly WdBorderType[] Inside = { WdBorderType.wdBorderHorizontal, WdBorderType.wdBorderVertical };

        [IndexerName("_Default")]
        public Border this[WdBorderType Index] => new Border(this, new[] { Index });

        public Border Item(WdBorderType Index) => this[Index];

        internal BorderLine Read(WdBorderType type) => _read()[type];

        internal void Write(IEnumerable<WdBorderType> types, Action<BorderLine> change)
        {
            foreach (BorderSet set in _write())
            {
                foreach (WdBorderType t in types) change(set[t]);
            }
            _story?.Touch();
        }

        /// <summary>-1 when the outside borders are drawn; setting it draws (single line) or removes all borders.</summary>
        public int Enable
        {
            get => Outside.All(t => Read(t).LineStyle != WdLineStyle.wdLineStyleNone) ? -1 : 0;
            set => Write(Outside.Concat(Inside), l => l.LineStyle = value != 0 ? WdLineStyle.wdLineStyleSingle : WdLineStyle.wdLineStyleNone);
        }

        public WdLineStyle OutsideLineStyle
        {
            get => Read(WdBorderType.wdBorderTop).LineStyle;
            set => Write(Outside, l => l.LineStyle = value);
        }

        public WdLineWidth OutsideLineWidth
        {
            get => Read(WdBorderType.wdBorderTop).LineWidth;
            set => Write(Outside, l => l.LineWidth = value);
        }

        public WdColor OutsideColor
        {
            get => Read(WdBorderType.wdBorderTop).Color;
            set => Write(Outside, l => l.Color = value);
        }

        public WdLineStyle InsideLineStyle
        {
            get => Read(WdBorderType.wdBorderHorizontal).LineStyle;
            set => Write(Inside, l => l.LineStyle = value);
        }

        public WdLineWidth InsideLineWidth
        {
            get => Read(WdBorderType.wdBorderHorizontal).LineWidth;
            set => Write(Inside, l => l.LineWidth = value);
        }

        public WdColor InsideColor
        {
            get => Read(WdBorderType.wdBorderHorizontal).Color;
            set => Write(Inside, l => l.Color = value);
        }

        public IEnumerator GetEnumerator() => Outside.Concat(Inside).Select(t => this[t]).GetEnumerator();
    }

    public partial class Border
    {
        private readonly Borders _owner;
        private readonly WdBorderType[] _types;

        internal Border(Borders owner, WdBorderType[] types)
        {
            _owner = owner;
            _types = types;
        }

        public WdLineStyle LineStyle
        {
            get => _owner.Read(_types[0]).LineStyle;
            set => _owner.Write(_types, l => l.LineStyle = value);
        }

        public WdLineWidth LineWidth
        {
            get => _owner.Read(_types[0]).LineWidth;
            set => _owner.Write(_types, l => l.LineWidth = value);
        }

        public WdColor Color
        {
            get => _owner.Read(_types[0]).Color;
            set => _owner.Write(_types, l => l.Color = value);
        }

        public bool Visible
        {
            get => LineStyle != WdLineStyle.wdLineStyleNone;
            set => LineStyle = value ? WdLineStyle.wdLineStyleSingle : WdLineStyle.wdLineStyleNone;
        }
    }

    /// <summary>Background shading of paragraphs or cells.</summary>
    public partial class Shading
    {
        private readonly Func<WdColor> _get;
        private readonly Action<WdColor> _set;

        internal Shading(Func<WdColor> get, Action<WdColor> set)
        {
            _get = get;
            _set = set;
        }

        internal Shading(ParaTarget t) : this(() => t.Get(p => p.Shading, WdColor.wdColorAutomatic), c => t.Set(p => p.Shading = c)) { }

        public WdColor BackgroundPatternColor
        {
            get => _get();
            set => _set(value);
        }
    }
}
