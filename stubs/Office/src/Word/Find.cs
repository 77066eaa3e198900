// Stands in for Microsoft Word's interop Find and Replacement (Word is a Windows host program that is
// not available here): searches a story's text the way Word's Find does — plain text with Word's
// special codes (^p ^t ^l ^m ^s ^# ^$ ^? ^w ^&), Word wildcards (? * @ [..] [!..] {n,m} < > \n),
// case and whole-word matching, and formatting (Find.Font) — and replaces one or all matches, with
// the replacement's formatting. On success the searched range becomes the match, as in Word.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Word
{
    public partial class Find
    {
        /// <summary>
        /// Execute copies its given arguments into the properties, turns Text into a .NET regular
        /// expression, and collects every match in the scope. It then moves the range to the chosen
        /// match or replaces it. _lastStart and _lastEnd remember that match, so the next Execute
        /// on the same unmoved range continues after it within the scope kept in _scopeStart and
        /// _scopeEnd.
        /// </summary>
        private readonly Range _range;
        private CharFormat _font = new CharFormat();
        private int _scopeStart = -1;
        private int _scopeEnd = -1;
        private int _lastStart = -1;
        private int _lastEnd = -1;

        internal Find(Range range)
        {
            _range = range;
            Replacement = new Replacement();
        }

        public string Text { get; set; } = "";
        public Replacement Replacement { get; }
        public bool Forward { get; set; } = true;
        public WdFindWrap Wrap { get; set; } = WdFindWrap.wdFindStop;
        public bool Format { get; set; }
        public bool MatchCase { get; set; }
        public bool MatchWholeWord { get; set; }
        public bool MatchWildcards { get; set; }
        /// <summary>
        /// This property and MatchAllWordForms are stored but never read by the search here, unlike
        /// Word, which matches sound-alike words and word forms when they are set.
        /// </summary>
        public bool MatchSoundsLike { get; set; }
        public bool MatchAllWordForms { get; set; }
        public bool Found { get; private set; }

        /// <summary>The formatting to look for (used when Format is true).</summary>
        public Font Font
        {
            get => new Font(FontTarget.ForPattern(_font));
            set => _font = value?.Snapshot() ?? new CharFormat();
        }

        public void ClearFormatting() => _font = new CharFormat();

        private static bool Given(object o) => o != null && !(o is Missing);

        /// <summary>
        /// MatchKashida, MatchDiacritics, MatchAlefHamza and MatchControl are accepted and ignored
        /// here, while Word applies them to right-to-left text.
        /// </summary>
        public bool Execute(object FindText = null, object MatchCase = null, object MatchWholeWord = null, object MatchWildcards = null,
            object MatchSoundsLike = null, object MatchAllWordForms = null, object Forward = null, object Wrap = null, object Format = null,
            object ReplaceWith = null, object Replace = null, object MatchKashida = null, object MatchDiacritics = null,
            object MatchAlefHamza = null, object MatchControl = null)
        {
            if (Given(FindText)) Text = Convert.ToString(FindText);
            if (Given(MatchCase)) this.MatchCase = Convert.ToBoolean(MatchCase);
            if (Given(MatchWholeWord)) this.MatchWholeWord = Convert.ToBoolean(MatchWholeWord);
            if (Given(MatchWildcards)) this.MatchWildcards = Convert.ToBoolean(MatchWildcards);
            if (Given(MatchSoundsLike)) this.MatchSoundsLike = Convert.ToBoolean(MatchSoundsLike);
            if (Given(MatchAllWordForms)) this.MatchAllWordForms = Convert.ToBoolean(MatchAllWordForms);
            if (Given(Forward)) this.Forward = Convert.ToBoolean(Forward);
            if (Given(Wrap)) this.Wrap = (WdFindWrap)Convert.ToInt32(Wrap);
            if (Given(Format)) this.Format = Convert.ToBoolean(Format);
            if (Given(ReplaceWith)) Replacement.Text = Convert.ToString(ReplaceWith);
            WdReplace replace = Given(Replace) ? (WdReplace)Convert.ToInt32(Replace) : WdReplace.wdReplaceNone;
            Found = Run(replace);
            return Found;
        }

        public bool Execute(ref object FindText, ref object MatchCase, ref object MatchWholeWord, ref object MatchWildcards,
            ref object MatchSoundsLike, ref object MatchAllWordForms, ref object Forward, ref object Wrap, ref object Format,
            ref object ReplaceWith, ref object Replace, ref object MatchKashida, ref object MatchDiacritics,
            ref object MatchAlefHamza, ref object MatchControl)
            => Execute(FindText, MatchCase, MatchWholeWord, MatchWildcards, MatchSoundsLike, MatchAllWordForms, Forward, Wrap, Format,
                ReplaceWith, Replace, MatchKashida, MatchDiacritics, MatchAlefHamza, MatchControl);

        private bool Run(WdReplace replace)
        {
            Story s = _range.Story;
            bool continuing = _range.Start == _lastStart && _range.End == _lastEnd && _scopeEnd >= 0;
            if (!continuing)
            {
                bool collapsed = _range.End == _range.Start;
                _scopeStart = collapsed && this.Forward ? _range.Start : collapsed ? 0 : _range.Start;
                _scopeEnd = collapsed && !this.Forward ? _range.Start : collapsed ? s.Length : _range.End;
                if (collapsed && Wrap != WdFindWrap.wdFindStop)
                {
                    _scopeStart = 0;
                    _scopeEnd = s.Length;
                }
            }
            Regex regex = BuildRegex();
            List<(int start, int end)> matches = Matches(s, regex, _scopeStart, Math.Min(_scopeEnd, s.Length));
            if (replace == WdReplace.wdReplaceAll)
            {
                if (matches.Count == 0) return false;
                for (int i = matches.Count - 1; i >= 0; i--) ReplaceAt(s, matches[i].start, matches[i].end, regex);
                _lastStart = _lastEnd = -1;
                _scopeEnd = -1;
                return true;
            }
            (int start, int end)? hit = null;
            if (this.Forward)
            {
                int from = continuing ? _range.End : _scopeStart;
                if (!continuing && _range.End == _range.Start) from = _range.Start;
                hit = matches.Where(m => m.start >= from).Cast<(int, int)?>().FirstOrDefault();
                if (hit == null && Wrap == WdFindWrap.wdFindContinue) hit = matches.Cast<(int, int)?>().FirstOrDefault();
            }
            else
            {
                int before = continuing ? _range.Start : _scopeEnd;
                hit = matches.Where(m => m.end <= before).Cast<(int, int)?>().LastOrDefault();
                if (hit == null && Wrap == WdFindWrap.wdFindContinue) hit = matches.Cast<(int, int)?>().LastOrDefault();
            }
            if (hit == null) return false;
            int ms = hit.Value.start, me = hit.Value.end;
            int scopeEndBefore = _scopeEnd;
            if (replace == WdReplace.wdReplaceOne)
            {
                int delta = ReplaceAt(s, ms, me, regex);
                me += delta;
                _scopeEnd = scopeEndBefore + delta;
            }
            _range.SetRange(ms, me);
            _lastStart = ms;
            _lastEnd = me;
            return true;
        }

        /// <summary>Replaces one match; returns how much longer the text got.</summary>
        private int ReplaceAt(Story s, int ms, int me, Regex regex)
        {
            string found = s.Slice(ms, me, false);
            string replacement = ReplacementText(found, regex);
            CharFormat font = s.Info[ms].Font;
            int newEnd = me;
            if (replacement != found)
            {
                int removed = s.Delete(ms, me);
                int kept = (me - ms) - removed;
                int inserted = s.Insert(ms, replacement, font);
                newEnd = ms + inserted + kept;
            }
            if (Format && !Replacement.FontPattern.IsEmpty && newEnd > ms)
            {
                FontTarget.ForRange(new Range(s, ms, newEnd)).Set(f => Replacement.FontPattern.CopySetTo(f));
            }
            return newEnd - me;
        }

        private string ReplacementText(string found, Regex regex)
        {
            string r = Replacement.Text ?? "";
            // Replacing with formatting only (an empty replacement text) keeps the found text.
            if (r.Length == 0 && Format && !Replacement.FontPattern.IsEmpty) return found;
            var sb = new StringBuilder();
            Match m = MatchWildcards ? regex.Match(found) : null;
            for (int i = 0; i < r.Length; i++)
            {
                char c = r[i];
                if (c == '^' && i + 1 < r.Length)
                {
                    char n = r[++i];
                    switch (n)
                    {
                        case '&': sb.Append(found); break;
                        case 'p': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'l': sb.Append('\v'); break;
                        case 'm': sb.Append('\f'); break;
                        case 's': sb.Append('\u00A0'); break;
                        case '^': sb.Append('^'); break;
                        // This gives the clipboard's plain text, whereas Word pastes the clipboard
                        // contents with their formatting.
                        case 'c': sb.Append(WordClipboard.PlainText()); break;
                        default:
                            if (char.IsDigit(n))
                            {
                                int j = i;
                                while (j + 1 < r.Length && char.IsDigit(r[j + 1]) && j - i < 2) j++;
                                sb.Append((char)int.Parse(r.Substring(i, j - i + 1)));
                                i = j;
                            }
                            else sb.Append('^').Append(n);
                            break;
                    }
                }
                else if (c == '\\' && MatchWildcards && i + 1 < r.Length && char.IsDigit(r[i + 1]) && m != null && m.Success)
                {
                    sb.Append(m.Groups[r[++i] - '0'].Value);
                }
                else if (c == '\\' && MatchWildcards && i + 1 < r.Length)
                {
                    sb.Append(r[++i]);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        private List<(int start, int end)> Matches(Story s, Regex regex, int from, int to)
        {
            var list = new List<(int, int)>();
            if (to <= from) return list;
            string text = s.Slice(from, to, false);
            if (regex == null)
            {
                // Formatting only: each run of characters whose formatting matches.
                if (!Format || _font.IsEmpty) return list;
                int runStart = -1;
                for (int i = from; i <= to; i++)
                {
                    bool ok = i < to && !s.IsMark(i) && FontMatches(s, i, i + 1);
                    if (ok && runStart < 0) runStart = i;
                    if (!ok && runStart >= 0)
                    {
                        list.Add((runStart, i));
                        runStart = -1;
                    }
                }
                return list;
            }
            foreach (Match m in regex.Matches(text))
            {
                if (m.Length == 0) continue;
                int ms = from + m.Index, me = ms + m.Length;
                if (Format && !_font.IsEmpty && !FontMatches(s, ms, me)) continue;
                list.Add((ms, me));
            }
            return list;
        }

        /// <summary>
        /// Only name, far-east name, size, bold, italic and color are compared, so other settings
        /// of Find.Font, such as underline, are not checked here, unlike Word.
        /// </summary>
        private bool FontMatches(Story s, int start, int end)
        {
            for (int i = start; i < end; i++)
            {
                var have = new CharFormat();
                foreach (CharFormat f in s.FontChain(i).Reverse()) f.CopySetTo(have);
                if (_font.Name != null && !string.Equals(have.Name, _font.Name, StringComparison.OrdinalIgnoreCase)) return false;
                if (_font.NameFarEast != null && !string.Equals(have.NameFarEast, _font.NameFarEast, StringComparison.OrdinalIgnoreCase)) return false;
                if (_font.Size.HasValue && have.Size != _font.Size) return false;
                if (_font.Bold.HasValue && (have.Bold ?? 0) != _font.Bold) return false;
                if (_font.Italic.HasValue && (have.Italic ?? 0) != _font.Italic) return false;
                if (_font.Color.HasValue && have.Color != _font.Color) return false;
            }
            return true;
        }

        /// <summary>The pattern as a .NET regular expression, or null for a formatting-only search.</summary>
        private Regex BuildRegex()
        {
            string t = Text ?? "";
            if (t.Length == 0) return null;
            string pattern = MatchWildcards ? Wildcards(t) : Plain(t);
            if (MatchWholeWord && !MatchWildcards) pattern = @"(?<![\p{L}\p{N}_])" + pattern + @"(?![\p{L}\p{N}_])";
            var options = RegexOptions.CultureInvariant;
            if (!MatchCase && !MatchWildcards) options |= RegexOptions.IgnoreCase;
            return new Regex(pattern, options);
        }

        private static string Special(char n)
        {
            switch (n)
            {
                case 'p': return "\r";
                case 't': return "\t";
                case 'l': return "\v";
                case 'm': return "\f";
                case 's': return "\u00A0";
                case '#': return @"\d";
                case '$': return @"\p{L}";
                case '?': return @"[^\r\a]";
                case 'w': return @"[ \t\u00A0\u3000]+";
                case '^': return @"\^";
                // Word codes that are not listed, such as ^+ for an em dash or ^= for an en dash,
                // give null. Plain and Wildcards then search for the caret and the following
                // character literally.
                default: return null;
            }
        }

        private static string Plain(string t)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < t.Length; i++)
            {
                if (t[i] == '^' && i + 1 < t.Length)
                {
                    char n = t[i + 1];
                    string sp = Special(n);
                    if (sp != null)
                    {
                        sb.Append(sp.Length == 1 ? Regex.Escape(sp) : sp);
                        i++;
                        continue;
                    }
                    if (char.IsDigit(n))
                    {
                        int j = i + 1;
                        while (j + 1 < t.Length && char.IsDigit(t[j + 1]) && j - i < 3) j++;
                        sb.Append(Regex.Escape(((char)int.Parse(t.Substring(i + 1, j - i))).ToString()));
                        i = j;
                        continue;
                    }
                }
                sb.Append(Regex.Escape(t[i].ToString()));
            }
            return sb.ToString();
        }

        /// <summary>Word wildcards to a regular expression.</summary>
        private static string Wildcards(string t)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                switch (c)
                {
                    case '?': sb.Append(@"[^\r\a]"); break;
                    case '*': sb.Append(@"[^\r\a]*?"); break;
                    case '@': sb.Append('+'); break;
                    case '<': sb.Append(@"(?<![\p{L}\p{N}_])(?=[\p{L}\p{N}_])"); break;
                    case '>': sb.Append(@"(?<=[\p{L}\p{N}_])(?![\p{L}\p{N}_])"); break;
                    case '(':
                    case ')':
                        sb.Append(c);
                        break;
                    case '{':
                        {
                            int close = t.IndexOf('}', i);
                            string body = close > i ? t.Substring(i + 1, close - i - 1).Replace(";", ",") : "";
                            sb.Append('{').Append(body).Append('}');
                            i = close > i ? close : i;
                            break;
                        }
                    case '[':
                        {
                            int close = t.IndexOf(']', i + 1);
                            if (close < 0)
                            {
                                sb.Append(@"\[");
                                break;
                            }
                            string body = t.Substring(i + 1, close - i - 1);
                            bool negate = body.StartsWith("!");
                            if (negate) body = body.Substring(1);
                            var cls = new StringBuilder();
                            for (int k = 0; k < body.Length; k++)
                            {
                                if (body[k] == '^' && k + 1 < body.Length && Special(body[k + 1]) is string sp && sp.Length == 1)
                                {
                                    cls.Append(Regex.Escape(sp));
                                    k++;
                                }
                                else if (body[k] == '-' && k > 0 && k + 1 < body.Length) cls.Append('-');
                                else if (body[k] == '\\' || body[k] == ']' || body[k] == '[' || body[k] == '^') cls.Append('\\').Append(body[k]);
                                else cls.Append(body[k]);
                            }
                            sb.Append('[').Append(negate ? "^" : "").Append(cls).Append(']');
                            i = close;
                            break;
                        }
                    case '\\':
                        if (i + 1 < t.Length)
                        {
                            sb.Append(Regex.Escape(t[++i].ToString()));
                        }
                        break;
                    case '^':
                        if (i + 1 < t.Length)
                        {
                            char n = t[i + 1];
                            string sp = Special(n);
                            if (sp != null)
                            {
                                sb.Append(sp.Length == 1 ? Regex.Escape(sp) : sp);
                                i++;
                                break;
                            }
                            if (char.IsDigit(n))
                            {
                                int j = i + 1;
                                while (j + 1 < t.Length && char.IsDigit(t[j + 1]) && j - i < 3) j++;
                                sb.Append(Regex.Escape(((char)int.Parse(t.Substring(i + 1, j - i))).ToString()));
                                i = j;
                                break;
                            }
                        }
                        sb.Append(@"\^");
                        break;
                    default:
                        sb.Append(Regex.Escape(c.ToString()));
                        break;
                }
            }
            return sb.ToString();
        }
    }

    public partial class Replacement
    {
        internal CharFormat FontPattern = new CharFormat();

        public string Text { get; set; } = "";

        /// <summary>The formatting given to replaced text (used when Find.Format is true).</summary>
        public Font Font
        {
            get => new Font(FontTarget.ForPattern(FontPattern));
            set => FontPattern = value?.Snapshot() ?? new CharFormat();
        }

        public void ClearFormatting() => FontPattern = new CharFormat();
    }
}
