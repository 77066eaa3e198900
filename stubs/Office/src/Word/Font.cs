// Stands in for Microsoft Word's interop Font (Word is a Windows host program that is not available
// here): the character formatting of a range, a style, or a Find/Replacement pattern. Reading a
// range whose characters differ gives Word's "undefined" (9999999, or "" for a name).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>Where a Font reads and writes: the characters of a range, a style's formatting, or a free pattern.</summary>
    internal sealed class FontTarget
    {
        private Func<IEnumerable<IEnumerable<CharFormat>>> _chains;
        private Action<Action<CharFormat>> _set;

        internal static FontTarget ForRange(Range r)
        {
            Story s = r.Story;
            int start = r.StartPos, end = r.EndPos;
            return new FontTarget
            {
                _chains = () => Positions(s, start, end).Select(s.FontChain),
                _set = change =>
                {
                    var copies = new Dictionary<CharFormat, CharFormat>();
                    int from = start, to = end;
                    if (to <= from) return;
                    for (int i = from; i < to && i < s.Length; i++)
                    {
                        CharInfo ci = s.Info[i];
                        if (!copies.TryGetValue(ci.Font, out CharFormat copy))
                        {
                            copy = ci.Font.Clone();
                            change(copy);
                            copies[ci.Font] = copy;
                        }
                        ci.Font = copy;
                    }
                    s.Touch();
                }
            };
        }

        /// <summary>The characters read for a range: its text without paragraph marks, or the character at a collapsed range.</summary>
        private static IEnumerable<int> Positions(Story s, int start, int end)
        {
            if (end <= start)
            {
                int p = start > 0 && !s.IsMark(start - 1) ? start - 1 : Math.Min(start, s.Length - 1);
                return new[] { p };
            }
            var list = new List<int>();
            for (int i = start; i < end && i < s.Length; i++)
            {
                if (!s.IsMark(i)) list.Add(i);
            }
            if (list.Count == 0) list.Add(Math.Min(start, s.Length - 1));
            return list;
        }

        internal static FontTarget ForStyle(Style style)
        {
            return new FontTarget
            {
                _chains = () => new[] { style.FontChain() },
                _set = change =>
                {
                    change(style.CharData);
                    style.Changed();
                }
            };
        }

        /// <summary>A free set of values (Find.Font, Replacement.Font, a new Font object): unset members read as undefined.</summary>
        internal static FontTarget ForPattern(CharFormat pattern)
        {
            return new FontTarget
            {
                _chains = () => new[] { new[] { pattern } },
                _set = change => change(pattern)
            };
        }

        internal T Get<T>(Func<CharFormat, T?> pick, T undefined) where T : struct
        {
            bool first = true;
            T value = undefined;
            foreach (IEnumerable<CharFormat> chain in _chains())
            {
                T? v = null;
                foreach (CharFormat f in chain)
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

        internal string GetName(Func<CharFormat, string> pick)
        {
            string value = null;
            foreach (IEnumerable<CharFormat> chain in _chains())
            {
                string v = chain.Select(pick).FirstOrDefault(x => x != null);
                if (v == null) return "";
                if (value == null) value = v;
                else if (value != v) return "";
            }
            return value ?? "";
        }

        internal void Set(Action<CharFormat> change) => _set(change);

        /// <summary>The resolved values of the first character (for copying a Font onto another).</summary>
        internal CharFormat Resolved()
        {
            var result = new CharFormat();
            IEnumerable<CharFormat> chain = _chains().FirstOrDefault() ?? Enumerable.Empty<CharFormat>();
            foreach (CharFormat f in chain.Reverse()) f.CopySetTo(result);
            return result;
        }
    }

    public partial class Font
    {
        private const int Undefined = (int)WdConstants.wdUndefined;
        private readonly FontTarget _t;

        internal Font(FontTarget target) { _t = target; }

        /// <summary>A free Font object (as Font.Duplicate gives) that can be assigned to a range.</summary>
        public Font() : this(FontTarget.ForPattern(new CharFormat())) { }

        internal CharFormat Snapshot() => _t.Resolved();

        private static int WordBool(int value, int current)
        {
            if (value == (int)WdConstants.wdToggle) return current == -1 ? 0 : -1;
            return value != 0 ? -1 : 0;
        }

        public string Name
        {
            get => _t.GetName(f => f.Name);
            set => _t.Set(f => f.Name = value);
        }

        public string NameFarEast
        {
            get => _t.GetName(f => f.NameFarEast);
            set => _t.Set(f => f.NameFarEast = value);
        }

        public string NameAscii
        {
            // NameAscii reads and writes Name in this stub, unlike Word, which keeps a separate
            // ASCII font that can differ from Name and NameFarEast.
            get => Name;
            set => Name = value;
        }

        public float Size
        {
            get => _t.Get(f => f.Size, (float)Undefined);
            set => _t.Set(f => f.Size = value);
        }

        public int Bold
        {
            get => _t.Get(f => f.Bold, Undefined);
            set
            {
                int current = Bold;
                _t.Set(f => f.Bold = WordBool(value, current));
            }
        }

        public int Italic
        {
            get => _t.Get(f => f.Italic, Undefined);
            set
            {
                int current = Italic;
                _t.Set(f => f.Italic = WordBool(value, current));
            }
        }

        public int Superscript
        {
            get => _t.Get(f => f.Superscript, Undefined);
            set => _t.Set(f =>
            {
                // The current value is taken as 0 here, so wdToggle always turns superscript on,
                // unlike Word, which turns it off when it is already on.
                f.Superscript = WordBool(value, 0);
                if (f.Superscript != 0) f.Subscript = 0;
            });
        }

        public int Subscript
        {
            get => _t.Get(f => f.Subscript, Undefined);
            set => _t.Set(f =>
            {
                // As with Superscript, wdToggle always turns subscript on here, where Word would
                // turn it off when it is already on.
                f.Subscript = WordBool(value, 0);
                if (f.Subscript != 0) f.Superscript = 0;
            });
        }

        public int StrikeThrough
        {
            get => _t.Get(f => f.StrikeThrough, Undefined);
            // wdToggle always turns strikethrough on in this stub, unlike Word, which flips the
            // current value.
            set => _t.Set(f => f.StrikeThrough = WordBool(value, 0));
        }

        public int Hidden
        {
            get => _t.Get(f => f.Hidden, Undefined);
            // wdToggle always hides the text here, unlike Word, which flips the current value.
            set => _t.Set(f => f.Hidden = WordBool(value, 0));
        }

        public WdColor Color
        {
            get => _t.Get(f => f.Color, (WdColor)Undefined);
            set => _t.Set(f => f.Color = value);
        }

        public WdUnderline Underline
        {
            get => _t.Get(f => f.Underline, (WdUnderline)Undefined);
            set => _t.Set(f => f.Underline = value);
        }

        public WdEmphasisMark EmphasisMark
        {
            get => _t.Get(f => f.EmphasisMark, (WdEmphasisMark)Undefined);
            set => _t.Set(f => f.EmphasisMark = value);
        }

        public float Spacing
        {
            get => _t.Get(f => f.Spacing, (float)Undefined);
            set => _t.Set(f => f.Spacing = value);
        }

        /// <summary>A detached copy of the resolved values.</summary>
        public Font Duplicate => new Font(FontTarget.ForPattern(_t.Resolved()));

        /// <summary>Removes direct character formatting (back to the style's).</summary>
        public void Reset() => _t.Set(f =>
        {
            f.Name = f.NameFarEast = null;
            f.Size = null;
            f.Bold = f.Italic = f.Superscript = f.Subscript = f.StrikeThrough = f.Hidden = null;
            f.Color = null;
            f.Underline = null;
            f.EmphasisMark = null;
            f.Spacing = null;
        });
    }
}
