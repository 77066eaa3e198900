// Stands in for Microsoft.Office.Core (office.dll, part of the Office host program, not available here):
// the shared drawing enumerations and the TextFrame2/TextRange2 text of shapes, kept in memory.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Core
{
    public enum MsoAutoShapeType
    {
        msoShapeMixed = -2, msoShapeRectangle = 1, msoShapeParallelogram = 2, msoShapeTrapezoid = 3, msoShapeDiamond = 4,
        msoShapeRoundedRectangle = 5, msoShapeOctagon = 6, msoShapeIsoscelesTriangle = 7, msoShapeRightTriangle = 8, msoShapeOval = 9,
        msoShapeHexagon = 10, msoShapeCross = 11, msoShapeRegularPentagon = 12, msoShapeCan = 13, msoShapeCube = 14,
        msoShapeFoldedCorner = 16, msoShapeSmileyFace = 17, msoShapeHeart = 21, msoShapePlaque = 28,
        msoShapeRightArrow = 33, msoShapeLeftArrow = 34, msoShapeUpArrow = 35, msoShapeDownArrow = 36,
        msoShapeFlowchartProcess = 61, msoShapeFlowchartDocument = 67, msoShapeFlowchartSequentialAccessStorage = 85,
        msoShape4pointStar = 91, msoShape5pointStar = 92, msoShape8pointStar = 93, msoShape16pointStar = 94, msoShape24pointStar = 95,
        msoShapeVerticalScroll = 101, msoShapeHorizontalScroll = 102, msoShapeWave = 103, msoShapeDoubleWave = 104,
        msoShapeRectangularCallout = 105, msoShapeRoundedRectangularCallout = 106, msoShapeOvalCallout = 107, msoShapeCloudCallout = 108,
        msoShapePentagon = 51, msoShapeChevron = 52, msoShapeNotPrimitive = 138, msoShapeCloud = 179
    }

    public enum MsoShapeType
    {
        msoShapeTypeMixed = -2, msoAutoShape = 1, msoCallout = 2, msoChart = 3, msoComment = 4, msoFreeform = 5, msoGroup = 6,
        msoEmbeddedOLEObject = 7, msoFormControl = 8, msoLine = 9, msoLinkedOLEObject = 10, msoLinkedPicture = 11,
        msoOLEControlObject = 12, msoPicture = 13, msoPlaceholder = 14, msoTextEffect = 15, msoMedia = 16, msoTextBox = 17, msoTable = 19, msoSmartArt = 24
    }

    public enum MsoScaleFrom { msoScaleFromTopLeft = 0, msoScaleFromMiddle = 1, msoScaleFromBottomRight = 2 }

    public enum MsoZOrderCmd { msoBringToFront = 0, msoSendToBack = 1, msoBringForward = 2, msoSendBackward = 3, msoBringInFrontOfText = 4, msoSendBehindText = 5 }

    public enum MsoLineDashStyle
    {
        msoLineDashStyleMixed = -2, msoLineSolid = 1, msoLineSquareDot = 2, msoLineRoundDot = 3, msoLineDash = 4,
        msoLineDashDot = 5, msoLineDashDotDot = 6, msoLineLongDash = 7
    }

    public enum MsoTextOrientation { msoTextOrientationHorizontal = 1, msoTextOrientationUpward = 2, msoTextOrientationDownward = 3, msoTextOrientationVertical = 5 }

    public enum MsoThemeColorIndex
    {
        msoNotThemeColor = 0, msoThemeColorDark1 = 1, msoThemeColorLight1 = 2, msoThemeColorDark2 = 3, msoThemeColorLight2 = 4,
        msoThemeColorAccent1 = 5, msoThemeColorAccent2 = 6, msoThemeColorAccent3 = 7, msoThemeColorAccent4 = 8,
        msoThemeColorAccent5 = 9, msoThemeColorAccent6 = 10
    }

    public enum MsoAutoSize { msoAutoSizeMixed = -2, msoAutoSizeNone = 0, msoAutoSizeShapeToFitText = 1, msoAutoSizeTextToFitShape = 2 }

    public enum MsoVerticalAnchor { msoAnchorTop = 1, msoAnchorTopBaseline = 2, msoAnchorMiddle = 3, msoAnchorBottom = 4, msoAnchorBottomBaseLine = 5 }

    public enum MsoParagraphAlignment
    {
        msoAlignMixed = -2, msoAlignLeft = 1, msoAlignCenter = 2, msoAlignRight = 3, msoAlignJustify = 4, msoAlignDistribute = 5
    }

    /// <summary>Text of a shape (TextFrame2), read and written through the owning shape.</summary>
    public partial class TextFrame2
    {
        private readonly Func<string> _get;
        private readonly Action<string> _set;

        public TextFrame2(Func<string> get, Action<string> set)
        {
            _get = get;
            _set = set;
            TextRange = new TextRange2(get, set, 1, -1);
        }

        public MsoTriState HasText => string.IsNullOrEmpty(_get()) ? MsoTriState.msoFalse : MsoTriState.msoTrue;
        public TextRange2 TextRange { get; }
        public MsoAutoSize AutoSize { get; set; } = MsoAutoSize.msoAutoSizeNone;
        public MsoVerticalAnchor VerticalAnchor { get; set; } = MsoVerticalAnchor.msoAnchorTop;
        public MsoTriState WordWrap { get; set; } = MsoTriState.msoTrue;
        public float MarginLeft { get; set; } = 7.2f;
        public float MarginRight { get; set; } = 7.2f;
        public float MarginTop { get; set; } = 3.6f;
        public float MarginBottom { get; set; } = 3.6f;

        public void DeleteText() => _set("");
    }

    /// <summary>A run of a shape's text (1-based start; length -1 = to the end).</summary>
    public partial class TextRange2
    {
        private readonly Func<string> _get;
        private readonly Action<string> _set;
        private readonly int _start;
        private readonly int _length;

        public TextRange2(Func<string> get, Action<string> set, int start, int length)
        {
            _get = get;
            _set = set;
            _start = Math.Max(1, start);
            _length = length;
        }

        private (int s, int len) Span()
        {
            string t = _get() ?? "";
            int s = Math.Min(_start - 1, t.Length);
            int len = _length < 0 ? t.Length - s : Math.Min(_length, t.Length - s);
            return (s, len);
        }

        public string Text
        {
            get
            {
                var sp = Span();
                return (_get() ?? "").Substring(sp.s, sp.len);
            }
            set
            {
                string t = _get() ?? "";
                var sp = Span();
                _set(t.Substring(0, sp.s) + (value ?? "") + t.Substring(sp.s + sp.len));
            }
        }

        public int Start => _start;
        public int Length => Span().len;
        public Font2 Font { get; internal set; } = new Font2();
        public ParagraphFormat2 ParagraphFormat { get; internal set; } = new ParagraphFormat2();

        public TextRange2 get_Characters(int Start = -1, int Length = -1) =>
            Derived(new TextRange2(_get, _set, _start + Math.Max(1, Start) - 1, Length));

        public TextRange2 InsertAfter(string NewText = "")
        {
            var sp = Span();
            string t = _get() ?? "";
            _set(t.Substring(0, sp.s + sp.len) + NewText + t.Substring(sp.s + sp.len));
            return Derived(new TextRange2(_get, _set, sp.s + sp.len + 1, (NewText ?? "").Length));
        }

        public void Delete() => Text = "";
    }

    public partial class Font2
    {
        /// <summary>
        /// These start from fixed values and keep only what is set on this object; Office's Font2
        /// reports the formatting of the characters in its range.
        /// </summary>
        public virtual MsoTriState Bold { get; set; } = MsoTriState.msoFalse;
        public virtual MsoTriState Italic { get; set; } = MsoTriState.msoFalse;
        public virtual float Size { get; set; } = 11;
        public virtual string Name { get; set; } = "等线";
        public virtual string NameFarEast { get; set; } = "等线";
    }

    public partial class ParagraphFormat2
    {
        public virtual MsoParagraphAlignment Alignment { get; set; } = MsoParagraphAlignment.msoAlignLeft;
    }
}
