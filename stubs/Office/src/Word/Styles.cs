// Stands in for Microsoft Word's interop Style(s) (Word is a Windows host program that is not available
// here): a document's styles with Word's built-in ones under their Chinese names (English names work
// as aliases, as in a Chinese Word). A paragraph's formatting is its own, laid over its style's, over
// the base style's, down to the document defaults; a style changed later changes its paragraphs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Keeps a document's styles in one list, seeded with a few built-in paragraph, character and
    /// table styles. A style is found by Style object, by local or English name (ignoring case), by
    /// built-in id or by one-based index, and a COMException is thrown when none matches or the
    /// match is deleted. Each Style holds its own character, paragraph and table data; FontChain
    /// and ParaChain follow the base-style links and end at the document defaults, and Changed
    /// bumps the Version of every story. ApplyTo puts the bare style on a paragraph mark, keeping
    /// its list and level. For seven font properties set on more than half of the paragraph's
    /// characters, it clears them on cloned fonts and leaves the original font objects unchanged.
    /// </summary>
    public enum WdStyleType { wdStyleTypeParagraph = 1, wdStyleTypeCharacter = 2, wdStyleTypeTable = 3, wdStyleTypeList = 4 }

    public partial class Styles : IEnumerable
    {
        private readonly Document _doc;
        private readonly List<Style> _list = new List<Style>();

        /// <summary>
        /// Only the styles added below exist here, so resolving any other WdBuiltinStyle or
        /// built-in name throws, while Word finds every one of its built-in styles.
        /// </summary>
        internal Styles(Document doc)
        {
            _doc = doc;
            Normal = AddBuiltIn(WdBuiltinStyle.wdStyleNormal, "正文", "Normal", null, WdStyleType.wdStyleTypeParagraph);
            float[] sizes = { 22f, 16f, 16f, 14f, 14f, 12f, 12f, 12f, 10.5f };
            for (int level = 1; level <= 9; level++)
            {
                Style h = AddBuiltIn((WdBuiltinStyle)(-1 - level), "标题 " + level, "Heading " + level, Normal, WdStyleType.wdStyleTypeParagraph);
                h.CharData.Bold = -1;
                h.CharData.Size = sizes[level - 1];
                h.ParaData.OutlineLevel = (WdOutlineLevel)level;
                h.ParaData.KeepWithNext = -1;
                h.ParaData.SpaceBefore = level == 1 ? 17f : 13f;
                h.ParaData.SpaceAfter = level == 1 ? 16.5f : 13f;
                h.NextStyle = Normal;
            }
            Style title = AddBuiltIn(WdBuiltinStyle.wdStyleTitle, "标题", "Title", Normal, WdStyleType.wdStyleTypeParagraph);
            title.CharData.Bold = -1;
            title.CharData.Size = 16f;
            title.ParaData.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            title.ParaData.OutlineLevel = WdOutlineLevel.wdOutlineLevel1;
            Style subtitle = AddBuiltIn(WdBuiltinStyle.wdStyleSubtitle, "副标题", "Subtitle", Normal, WdStyleType.wdStyleTypeParagraph);
            subtitle.CharData.Bold = -1;
            subtitle.CharData.Size = 16f;
            subtitle.ParaData.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            Style header = AddBuiltIn(WdBuiltinStyle.wdStyleHeader, "页眉", "Header", Normal, WdStyleType.wdStyleTypeParagraph);
            header.CharData.Size = 9f;
            header.ParaData.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            header.ParaData.Borders = new BorderSet();
            header.ParaData.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleSingle;
            header.ParaData.Borders[WdBorderType.wdBorderBottom].LineWidth = WdLineWidth.wdLineWidth075pt;
            Style footer = AddBuiltIn(WdBuiltinStyle.wdStyleFooter, "页脚", "Footer", Normal, WdStyleType.wdStyleTypeParagraph);
            footer.CharData.Size = 9f;
            footer.ParaData.Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
            AddBuiltIn(WdBuiltinStyle.wdStyleDefaultParagraphFont, "默认段落字体", "Default Paragraph Font", null, WdStyleType.wdStyleTypeCharacter);
            // Table Grid gets no built-in id here, so its BuiltIn reads false, while Word reports
            // it as a built-in style.
            Style grid = AddBuiltIn(null, "网格型", "Table Grid", null, WdStyleType.wdStyleTypeTable);
            foreach (WdBorderType t in new[] { WdBorderType.wdBorderTop, WdBorderType.wdBorderLeft, WdBorderType.wdBorderBottom, WdBorderType.wdBorderRight, WdBorderType.wdBorderHorizontal, WdBorderType.wdBorderVertical })
            {
                grid.TableData.Borders[t].LineStyle = WdLineStyle.wdLineStyleSingle;
            }
        }

        /// <summary>The document defaults under every style (Word's Chinese defaults: 等线 10.5 pt, justified, single spacing).</summary>
        internal readonly CharFormat DefaultFont = new CharFormat
        {
            Name = "等线", NameFarEast = "等线", Size = 10.5f, Bold = 0, Italic = 0, Superscript = 0, Subscript = 0, Color = WdColor.wdColorAutomatic,
            Underline = WdUnderline.wdUnderlineNone, EmphasisMark = WdEmphasisMark.wdEmphasisMarkNone, Spacing = 0f, Hidden = 0, StrikeThrough = 0
        };

        internal readonly ParaFormat DefaultPara = new ParaFormat
        {
            Alignment = WdParagraphAlignment.wdAlignParagraphJustify, LeftIndent = 0f, RightIndent = 0f, FirstLineIndent = 0f,
            CharacterUnitLeftIndent = 0f, CharacterUnitRightIndent = 0f, CharacterUnitFirstLineIndent = 0f,
            LineSpacingRule = WdLineSpacing.wdLineSpaceSingle, LineSpacing = 12f, SpaceBefore = 0f, SpaceAfter = 0f,
            OutlineLevel = WdOutlineLevel.wdOutlineLevelBodyText, PageBreakBefore = 0, KeepWithNext = 0, KeepTogether = 0, WidowControl = -1,
            Shading = WdColor.wdColorAutomatic
        };

        internal Style Normal { get; }

        private Style AddBuiltIn(WdBuiltinStyle? id, string local, string english, Style baseStyle, WdStyleType type)
        {
            var s = new Style(_doc, local, type) { BuiltInId = id, EnglishName = english, BaseStyleData = baseStyle };
            _list.Add(s);
            return s;
        }

        public int Count => _list.Count;

        public Document Parent => _doc;

        [IndexerName("_Default")]
        public Style this[object Index] => Resolve(Index);

        /// <summary>A style from a Style, its name (local or English) or a WdBuiltinStyle.</summary>
        internal Style Resolve(object index)
        {
            Style found = null;
            if (index is Style s) found = s;
            else if (index is WdBuiltinStyle b) found = _list.FirstOrDefault(x => x.BuiltInId == b);
            else if (index is string name)
            {
                found = _list.FirstOrDefault(x => string.Equals(x.NameLocal, name, StringComparison.OrdinalIgnoreCase))
                    ?? _list.FirstOrDefault(x => string.Equals(x.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            }
            else if (index is int i)
            {
                found = i < 0 ? _list.FirstOrDefault(x => (int?)x.BuiltInId == i) : _list.ElementAtOrDefault(i - 1);
            }
            if (found == null || found.Deleted) throw new System.Runtime.InteropServices.COMException("集合中所需的成员不存在。");
            return found;
        }

        public Style Add(string Name, object Type = null)
        {
            if (_list.Any(x => !x.Deleted && string.Equals(x.NameLocal, Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new System.Runtime.InteropServices.COMException("该样式名已存在或被保留给内置样式。");
            }
            WdStyleType type = Type == null || Type is System.Reflection.Missing ? WdStyleType.wdStyleTypeParagraph : (WdStyleType)Convert.ToInt32(Type);
            var style = new Style(_doc, Name, type) { BaseStyleData = type == WdStyleType.wdStyleTypeParagraph ? Normal : null };
            _list.Add(style);
            return style;
        }

        internal void Remove(Style s) => _list.Remove(s);

        public IEnumerator GetEnumerator() => _list.Where(s => !s.Deleted).ToList().GetEnumerator();
    }

    public partial class Style
    {
        private readonly Document _doc;

        internal Style(Document doc, string name, WdStyleType type)
        {
            _doc = doc;
            NameLocal = name;
            Type = type;
        }

        internal WdBuiltinStyle? BuiltInId;
        internal string EnglishName;
        internal Style BaseStyleData;
        internal Style NextStyle;
        internal bool Deleted;
        internal readonly CharFormat CharData = new CharFormat();
        internal readonly ParaFormat ParaData = new ParaFormat();
        internal readonly TableData TableData = new TableData();
        internal readonly Dictionary<WdConditionCode, TableData> Conditions = new Dictionary<WdConditionCode, TableData>();

        public string NameLocal { get; set; }

        public WdStyleType Type { get; }

        public bool BuiltIn => BuiltInId.HasValue;

        public Document Parent => _doc;

        public Font Font
        {
            get => new Font(FontTarget.ForStyle(this));
            set
            {
                if (value != null) FontTarget.ForStyle(this).Set(f => value.Snapshot().CopySetTo(f));
            }
        }

        public ParagraphFormat ParagraphFormat
        {
            get => new ParagraphFormat(ParaTarget.ForStyle(this));
            set
            {
                if (value != null) ParaTarget.ForStyle(this).Set(p => value.Snapshot().CopySetTo(p));
            }
        }

        /// <summary>The style this one is based on (get: a Style or ""; set: a Style, a name, a WdBuiltinStyle or "").</summary>
        public object BaseStyle
        {
            get => (object)BaseStyleData ?? "";
            set
            {
                BaseStyleData = value == null || (value is string s && s.Length == 0) ? null : _doc.Styles.Resolve(value);
                Changed();
            }
        }

        public object NextParagraphStyle
        {
            get => NextStyle ?? this;
            set => NextStyle = _doc.Styles.Resolve(value);
        }

        /// <summary>Numbers the paragraphs of this style at a level of the template (as ListLevel.LinkedStyle does).</summary>
        public void LinkToListTemplate(ListTemplate ListTemplate, object ListLevelNumber = null)
        {
            int level = ListLevelNumber == null || ListLevelNumber is System.Reflection.Missing ? 1 : Convert.ToInt32(ListLevelNumber);
            ListTemplate.ListLevels[level].LinkedStyle = NameLocal;
        }

        /// <summary>The table part of a table style.</summary>
        public TableStyle Table => Type == WdStyleType.wdStyleTypeTable ? new TableStyle(this) : null;

        public void Delete()
        {
            if (BuiltIn) throw new System.Runtime.InteropServices.COMException("无法删除内置样式。");
            Deleted = true;
            _doc.Styles.Remove(this);
            foreach (Story story in _doc.AllStories())
            {
                for (int i = 0; i < story.Length; i++)
                {
                    ParaFormat p = story.Info[i].Para;
                    if (p != null && p.Style == this) p.Style = _doc.Styles.Normal;
                }
            }
        }

        internal IEnumerable<CharFormat> FontChain()
        {
            for (Style s = this; s != null; s = s.BaseStyleData) yield return s.CharData;
            yield return _doc.Styles.DefaultFont;
        }

        internal IEnumerable<ParaFormat> ParaChain()
        {
            for (Style s = this; s != null; s = s.BaseStyleData) yield return s.ParaData;
            yield return _doc.Styles.DefaultPara;
        }

        internal void Changed()
        {
            foreach (Story story in _doc.AllStories()) story.Touch();
        }

        /// <summary>
        /// Applies a paragraph style as Word does: the paragraph's own formatting goes (its list
        /// numbering stays), and a character format set on most of its text goes too.
        /// </summary>
        internal static void ApplyTo(Story story, int mark, Style style)
        {
            if (style.Type == WdStyleType.wdStyleTypeTable) return;
            ParaFormat old = story.Info[mark].Para;
            story.Info[mark].Para = new ParaFormat { Style = style, List = old.List, ListLevel = old.ListLevel };
            int start = story.ParagraphStartAt(mark);
            int count = mark - start;
            if (count <= 0) return;
            var clearers = new List<Action<CharFormat>>();
            void Check(Func<CharFormat, bool> isSet, Action<CharFormat> clear)
            {
                int set = 0;
                for (int i = start; i < mark; i++) if (isSet(story.Info[i].Font)) set++;
                if (set * 2 > count) clearers.Add(clear);
            }
            Check(f => f.Name != null, f => f.Name = null);
            Check(f => f.NameFarEast != null, f => f.NameFarEast = null);
            Check(f => f.Size.HasValue, f => f.Size = null);
            Check(f => f.Bold.HasValue, f => f.Bold = null);
            Check(f => f.Italic.HasValue, f => f.Italic = null);
            Check(f => f.Color.HasValue, f => f.Color = null);
            Check(f => f.Underline.HasValue, f => f.Underline = null);
            if (clearers.Count == 0) return;
            var copies = new Dictionary<CharFormat, CharFormat>();
            for (int i = start; i <= mark; i++)
            {
                CharFormat f = story.Info[i].Font;
                if (!copies.TryGetValue(f, out CharFormat copy))
                {
                    copy = f.Clone();
                    foreach (Action<CharFormat> c in clearers) c(copy);
                    copies[f] = copy;
                }
                story.Info[i].Font = copy;
            }
        }

        public override string ToString() => NameLocal;
    }

    /// <summary>The table part of a table style: its borders and the conditional formats (first row, banding…).</summary>
    public partial class TableStyle
    {
        private readonly Style _style;

        internal TableStyle(Style style) { _style = style; }

        public Borders Borders => new Borders(() => new List<BorderSet> { _style.TableData.Borders }, null);

        public ConditionalStyle Condition(WdConditionCode ConditionCode)
        {
            if (!_style.Conditions.TryGetValue(ConditionCode, out TableData data)) _style.Conditions[ConditionCode] = data = new TableData();
            return new ConditionalStyle(data);
        }
    }

    public partial class ConditionalStyle
    {
        private readonly TableData _data;

        internal ConditionalStyle(TableData data) { _data = data; }

        public Borders Borders => new Borders(() => new List<BorderSet> { _data.Borders }, null);

        public Font Font => new Font(FontTarget.ForPattern(_data.Font));

        public Shading Shading => new Shading(() => _data.Shading, v => _data.Shading = v);
    }
}
