// Stands in for Microsoft.Office.Core (office.dll, part of the Office host program, not available here):
// what PowerPoint's shapes need beyond Excel's from TextFrame2/TextRange2 (their font and paragraph
// formats read and write the text of the PowerPoint shape they belong to), the font's fill, and the
// drawing enumerations the PowerPoint add-in names.
using System;

namespace Microsoft.Office.Core
{
    /// <summary>Where a shape's TextFrame2 keeps its character and paragraph formats (PowerPoint's text body).</summary>
    internal interface ITextStyleSource
    {
        Font2 FontFor(TextRange2 range);
        ParagraphFormat2 ParagraphFor(TextRange2 range);
    }

    public partial class TextFrame2
    {
        /// <summary>A text frame whose ranges take their formats from the shape's own text (PowerPoint).</summary>
        internal TextFrame2(Func<string> get, Action<string> set, ITextStyleSource style) : this(get, set)
        {
            TextRange.Bind(style);
        }

        /// <summary>
        /// Orientation is only a stored value here; nothing in this stub lays the text out by it.
        /// </summary>
        public MsoTextOrientation Orientation { get; set; } = MsoTextOrientation.msoTextOrientationHorizontal;
    }

    public partial class TextRange2
    {
        private ITextStyleSource _style;

        internal void Bind(ITextStyleSource style)
        {
            _style = style;
            if (style == null) return;
            Font = style.FontFor(this);
            ParagraphFormat = style.ParagraphFor(this);
        }

        private TextRange2 Derived(TextRange2 child)
        {
            child.Bind(_style);
            return child;
        }

        /// <summary>
        /// Count is fixed at 1 in this stub, unlike Office, where TextRange2.Count gives the number
        /// of ranges in the collection (for example, the paragraphs of Paragraphs).
        /// </summary>
        public int Count => 1;
    }

    public partial class Font2
    {
        private TextFillFormat _fill;

        /// <summary>The colour of the characters.</summary>
        public virtual TextFillFormat Fill => _fill ?? (_fill = new TextFillFormat(() => _rgb, v => _rgb = v, () => _transparency, v => _transparency = v));
        private int _rgb;
        private float _transparency;
    }

    /// <summary>
    /// The fill of text (Font2.Fill): its colour and transparency. office.dll calls this type FillFormat (and its colour
    /// ColorFormat); it is named apart here because PowerPoint's own FillFormat and ColorFormat share those names and the
    /// add-in names them unqualified beside "using Microsoft.Office.Core".
    /// </summary>
    public partial class TextFillFormat
    {
        private readonly Func<float> _getTransparency;
        private readonly Action<float> _setTransparency;

        internal TextFillFormat(Func<int> getRgb, Action<int> setRgb, Func<float> getTransparency, Action<float> setTransparency)
        {
            ForeColor = new TextColorFormat(getRgb, setRgb);
            _getTransparency = getTransparency;
            _setTransparency = setTransparency;
        }

        public TextColorFormat ForeColor { get; }
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public MsoFillType Type { get; private set; } = MsoFillType.msoFillSolid;
        public float Transparency { get => _getTransparency(); set => _setTransparency(value); }

        public void Solid()
        {
            Type = MsoFillType.msoFillSolid;
            Visible = MsoTriState.msoTrue;
        }
    }

    /// <summary>A colour as Office keeps it: RGB packed as red + green*256 + blue*65536.</summary>
    public partial class TextColorFormat
    {
        private readonly Func<int> _get;
        private readonly Action<int> _set;

        internal TextColorFormat(Func<int> get, Action<int> set)
        {
            _get = get;
            _set = set;
        }

        public int RGB { get => _get(); set => _set(value); }
        /// <summary>
        /// ObjectThemeColor, Brightness and TintAndShade are only kept in this stub and never
        /// change RGB, unlike Office, where choosing a theme colour or adjusting it changes the
        /// colour RGB reads back.
        /// </summary>
        public MsoThemeColorIndex ObjectThemeColor { get; set; } = MsoThemeColorIndex.msoNotThemeColor;
        public float Brightness { get; set; }
        public float TintAndShade { get; set; }
    }

    public enum MsoFillType
    {
        msoFillMixed = -2, msoFillSolid = 1, msoFillPatterned = 2, msoFillGradient = 3, msoFillTextured = 4, msoFillBackground = 5, msoFillPicture = 6
    }

    public enum MsoGradientStyle
    {
        msoGradientMixed = -2, msoGradientHorizontal = 1, msoGradientVertical = 2, msoGradientDiagonalUp = 3, msoGradientDiagonalDown = 4,
        msoGradientFromCorner = 5, msoGradientFromTitle = 6, msoGradientFromCenter = 7
    }

    public enum MsoGradientColorType { msoGradientColorMixed = -2, msoGradientOneColor = 1, msoGradientTwoColors = 2, msoGradientPresetColors = 3, msoGradientMultiColor = 4 }

    public enum MsoTextureType { msoTextureTypeMixed = -2, msoTexturePreset = 1, msoTextureUserDefined = 2 }

    public enum MsoPresetTexture
    {
        msoPresetTextureMixed = -2, msoTexturePapyrus = 1, msoTextureCanvas = 2, msoTextureDenim = 3, msoTextureWovenMat = 4,
        msoTextureWaterDroplets = 5, msoTexturePaperBag = 6, msoTextureFishFossil = 7, msoTextureSand = 8, msoTextureGreenMarble = 9,
        msoTextureWhiteMarble = 10, msoTextureBrownMarble = 11, msoTextureGranite = 12, msoTextureNewsprint = 13,
        msoTextureRecycledPaper = 14, msoTextureParchment = 15, msoTextureStationery = 16, msoTextureBlueTissuePaper = 17,
        msoTexturePinkTissuePaper = 18, msoTexturePurpleMesh = 19, msoTextureBouquet = 20, msoTextureCork = 21, msoTextureWalnut = 22,
        msoTextureOak = 23, msoTextureMediumWood = 24
    }

    public enum MsoTextureAlignment
    {
        msoTextureAlignmentMixed = -2, msoTextureTopLeft = 0, msoTextureTop = 1, msoTextureTopRight = 2, msoTextureLeft = 3,
        msoTextureCenter = 4, msoTextureRight = 5, msoTextureBottomLeft = 6, msoTextureBottom = 7, msoTextureBottomRight = 8
    }

    public enum MsoPatternType
    {
        msoPatternMixed = -2, msoPattern5Percent = 1, msoPattern10Percent = 2, msoPattern20Percent = 3, msoPattern25Percent = 4,
        msoPattern30Percent = 5, msoPattern40Percent = 6, msoPattern50Percent = 7, msoPatternLightHorizontal = 13,
        msoPatternLightVertical = 14, msoPatternHorizontal = 49, msoPatternVertical = 50, msoPatternCross = 51
    }

    public enum MsoColorType { msoColorTypeMixed = -2, msoColorTypeRGB = 1, msoColorTypeScheme = 2, msoColorTypeCMYK = 3, msoColorTypeCMS = 4, msoColorTypeInk = 5 }

    public enum MsoAlignCmd
    {
        msoAlignLefts = 0, msoAlignCenters = 1, msoAlignRights = 2, msoAlignTops = 3, msoAlignMiddles = 4, msoAlignBottoms = 5
    }

    public enum MsoDistributeCmd { msoDistributeHorizontally = 0, msoDistributeVertically = 1 }

    public enum MsoFlipCmd { msoFlipHorizontal = 0, msoFlipVertical = 1 }

    public enum MsoSegmentType { msoSegmentLine = 0, msoSegmentCurve = 1 }

    public enum MsoEditingType { msoEditingAuto = 0, msoEditingCorner = 1, msoEditingSmooth = 2, msoEditingSymmetric = 3 }

    public enum MsoPictureEffectType
    {
        msoEffectBackgroundRemoval = 1, msoEffectBlur = 2, msoEffectBrightnessContrast = 3, msoEffectCement = 4, msoEffectCrisscrossEtching = 5,
        msoEffectChalkSketch = 6, msoEffectColorTemperature = 7, msoEffectCutout = 8, msoEffectFilmGrain = 9, msoEffectGlass = 10,
        msoEffectGlowDiffused = 11, msoEffectGlowEdges = 12, msoEffectLightScreen = 13, msoEffectLineDrawing = 14,
        msoEffectMarker = 15, msoEffectMosiaicBubbles = 16, msoEffectPaintBrush = 17, msoEffectPaintStrokes = 18,
        msoEffectPastelsSmooth = 19, msoEffectPencilGrayscale = 20, msoEffectPencilSketch = 21, msoEffectPhotocopy = 22,
        msoEffectPlasticWrap = 23, msoEffectSaturation = 24, msoEffectSharpenSoften = 25, msoEffectTexturizer = 26, msoEffectWatercolorSponge = 27
    }

    public enum MsoPresetCamera
    {
        msoPresetCameraMixed = -2, msoCameraOrthographicFront = 1, msoCameraIsometricTopUp = 2, msoCameraPerspectiveFront = 45,
        msoCameraPerspectiveLeft = 46, msoCameraPerspectiveRight = 47, msoCameraPerspectiveBelow = 48, msoCameraPerspectiveAbove = 49
    }

    public enum MsoPresetMaterial
    {
        msoPresetMaterialMixed = -2, msoMaterialMatte = 1, msoMaterialPlastic = 2, msoMaterialMetal = 3, msoMaterialWireFrame = 4,
        msoMaterialMatte2 = 5, msoMaterialPlastic2 = 6, msoMaterialMetal2 = 7, msoMaterialWarmMatte = 8, msoMaterialTranslucentPowder = 9,
        msoMaterialPowder = 10, msoMaterialDarkEdge = 11, msoMaterialSoftEdge = 12, msoMaterialClear = 13, msoMaterialFlat = 14, msoMaterialSoftMetal = 15
    }

    public enum MsoPresetLightingDirection
    {
        msoPresetLightingDirectionMixed = -2, msoLightingTopLeft = 1, msoLightingTop = 2, msoLightingTopRight = 3, msoLightingLeft = 4,
        msoLightingNone = 5, msoLightingRight = 6, msoLightingBottomLeft = 7, msoLightingBottom = 8, msoLightingBottomRight = 9
    }

    public enum MsoLightRigType
    {
        msoLightRigMixed = -2, msoLightRigLegacyFlat1 = 1, msoLightRigThreePoint = 13, msoLightRigBalanced = 14, msoLightRigSoft = 15,
        msoLightRigHarsh = 16, msoLightRigFlood = 17, msoLightRigContrasting = 18, msoLightRigMorning = 19, msoLightRigSunrise = 20,
        msoLightRigSunset = 21, msoLightRigChilly = 22, msoLightRigFreezing = 23, msoLightRigFlat = 24, msoLightRigTwoPoint = 25,
        msoLightRigGlow = 26, msoLightRigBrightRoom = 27
    }

    public enum MsoBevelType
    {
        msoBevelTypeMixed = -2, msoBevelNone = 1, msoBevelRelaxedInset = 2, msoBevelCircle = 3, msoBevelSlope = 4, msoBevelCross = 5,
        msoBevelAngle = 6, msoBevelSoftRound = 7, msoBevelConvex = 8, msoBevelCoolSlant = 9, msoBevelDivot = 10, msoBevelRiblet = 11,
        msoBevelHardEdge = 12, msoBevelArtDeco = 13
    }

    public enum MsoExtrusionColorType { msoExtrusionColorTypeMixed = -2, msoExtrusionColorAutomatic = 1, msoExtrusionColorCustom = 2 }

    public enum MsoShadowType
    {
        msoShadowMixed = -2, msoShadow1 = 1, msoShadow2 = 2, msoShadow3 = 3, msoShadow4 = 4, msoShadow5 = 5, msoShadow6 = 6,
        msoShadow21 = 21, msoShadow22 = 22, msoShadow23 = 23, msoShadow24 = 24, msoShadow25 = 25, msoShadow26 = 26
    }

    public enum MsoShadowStyle { msoShadowStyleMixed = -2, msoShadowStyleInnerShadow = 1, msoShadowStyleOuterShadow = 2 }

    public enum MsoLineStyle
    {
        msoLineStyleMixed = -2, msoLineSingle = 1, msoLineThinThin = 2, msoLineThinThick = 3, msoLineThickThin = 4, msoLineThickBetweenThin = 5
    }

    public enum MsoArrowheadStyle
    {
        msoArrowheadStyleMixed = -2, msoArrowheadNone = 1, msoArrowheadTriangle = 2, msoArrowheadOpen = 3, msoArrowheadStealth = 4,
        msoArrowheadDiamond = 5, msoArrowheadOval = 6
    }

    public enum MsoConnectorType { msoConnectorTypeMixed = -2, msoConnectorStraight = 1, msoConnectorElbow = 2, msoConnectorCurve = 3 }

    public enum MsoMergeCmd { msoMergeUnion = 1, msoMergeCombine = 2, msoMergeIntersect = 3, msoMergeSubtract = 4, msoMergeFragment = 5 }

    public enum MsoPictureColorType { msoPictureMixed = -2, msoPictureAutomatic = 1, msoPictureGrayscale = 2, msoPictureBlackAndWhite = 3, msoPictureWatermark = 4 }

    public enum MsoHorizontalAnchor { msoHorizontalAnchorMixed = -2, msoAnchorNone = 1, msoAnchorCenter = 2 }

    public enum MsoOrientation { msoOrientationMixed = -2, msoOrientationHorizontal = 1, msoOrientationVertical = 2 }

    public enum MsoTextUnderlineType { msoUnderlineMixed = -2, msoNoUnderline = 0, msoUnderlineSingleLine = 2, msoUnderlineDoubleLine = 3 }

    /// <summary>Chart types of Office charts (the PowerPoint add-in names them through Office Core).</summary>
    public enum XlChartType
    {
        xlColumnClustered = 51, xlColumnStacked = 52, xlBarClustered = 57, xlBarStacked = 58, xlLine = 4, xlLineMarkers = 65,
        xlPie = 5, xlDoughnut = -4120, xlArea = 1, xlXYScatter = -4169, xlRadar = -4151
    }
}
