// Stands in for Microsoft PowerPoint's interop enumerations (PowerPoint is a Windows host program that is
// not available here): the Pp* and MsoAnim* values the add-ins name, with PowerPoint's numbers.
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpSelectionType { ppSelectionNone = 0, ppSelectionSlides = 1, ppSelectionShapes = 2, ppSelectionText = 3 }

    /// <summary>
    /// Only part of PowerPoint's layouts is defined here; names PowerPoint has, such as
    /// ppLayoutLargeObject or ppLayoutTwoObjects, do not compile against this stub.
    /// </summary>
    public enum PpSlideLayout
    {
        ppLayoutMixed = -2, ppLayoutTitle = 1, ppLayoutText = 2, ppLayoutTwoColumnText = 3, ppLayoutTable = 4, ppLayoutTextAndChart = 5,
        ppLayoutChartAndText = 6, ppLayoutOrgchart = 7, ppLayoutChart = 8, ppLayoutTextAndClipart = 9, ppLayoutClipartAndText = 10,
        ppLayoutTitleOnly = 11, ppLayoutBlank = 12, ppLayoutObject = 16, ppLayoutCustom = 32
    }

    public enum PpSaveAsFileType
    {
        ppSaveAsPresentation = 1, ppSaveAsTemplate = 5, ppSaveAsRTF = 6, ppSaveAsShow = 7, ppSaveAsAddIn = 8, ppSaveAsDefault = 11,
        ppSaveAsHTML = 12, ppSaveAsGIF = 16, ppSaveAsJPG = 17, ppSaveAsPNG = 18, ppSaveAsBMP = 19, ppSaveAsTIF = 21, ppSaveAsEMF = 23,
        ppSaveAsOpenXMLPresentation = 24, ppSaveAsOpenXMLPresentationMacroEnabled = 25, ppSaveAsOpenXMLTemplate = 26,
        ppSaveAsOpenXMLTemplateMacroEnabled = 27, ppSaveAsOpenXMLShow = 28, ppSaveAsOpenXMLShowMacroEnabled = 29,
        ppSaveAsPDF = 32, ppSaveAsXPS = 33, ppSaveAsWMV = 37, ppSaveAsMP4 = 39
    }

    public enum PpWindowState { ppWindowNormal = 1, ppWindowMinimized = 2, ppWindowMaximized = 3 }

    public enum PpViewType
    {
        ppViewSlide = 1, ppViewSlideMaster = 2, ppViewNotesPage = 3, ppViewHandoutMaster = 4, ppViewNotesMaster = 5, ppViewOutline = 6,
        ppViewSlideSorter = 7, ppViewTitleMaster = 8, ppViewNormal = 9, ppViewPrintPreview = 10, ppViewThumbnails = 11, ppViewMasterThumbnails = 12
    }

    public enum PpParagraphAlignment
    {
        ppAlignmentMixed = -2, ppAlignLeft = 1, ppAlignCenter = 2, ppAlignRight = 3, ppAlignJustify = 4, ppAlignDistribute = 5,
        ppAlignThaiDistribute = 6, ppAlignJustifyLow = 7
    }

    public enum PpBorderType
    {
        ppBorderTop = 1, ppBorderLeft = 2, ppBorderBottom = 3, ppBorderRight = 4, ppBorderDiagonalDown = 5, ppBorderDiagonalUp = 6
    }

    public enum PpPasteDataType
    {
        ppPasteDefault = 0, ppPasteBitmap = 1, ppPasteEnhancedMetafile = 2, ppPasteMetafilePicture = 3, ppPasteGIF = 4, ppPasteJPG = 5,
        ppPastePNG = 6, ppPasteText = 7, ppPasteHTML = 8, ppPasteRTF = 9, ppPasteOLEObject = 10, ppPasteShape = 11
    }

    public enum PpShapeFormat { ppShapeFormatGIF = 0, ppShapeFormatJPG = 1, ppShapeFormatPNG = 2, ppShapeFormatBMP = 3, ppShapeFormatWMF = 4, ppShapeFormatEMF = 5 }

    public enum PpExportMode { ppRelativeToSlide = 1, ppClipRelativeToSlide = 2, ppScaleToFit = 3, ppScaleXY = 4 }

    public enum PpActionType
    {
        ppActionMixed = -2, ppActionNone = 0, ppActionNextSlide = 1, ppActionPreviousSlide = 2, ppActionFirstSlide = 3,
        ppActionLastSlide = 4, ppActionLastSlideViewed = 5, ppActionEndShow = 6, ppActionHyperlink = 7, ppActionRunMacro = 8,
        ppActionRunProgram = 9, ppActionNamedSlideShow = 10, ppActionOLEVerb = 11, ppActionPlay = 12
    }

    public enum PpMouseActivation { ppMouseClick = 1, ppMouseOver = 2 }

    public enum PpAutoSize { ppAutoSizeMixed = -2, ppAutoSizeNone = 0, ppAutoSizeShapeToFitText = 1 }

    public enum PpMediaType { ppMediaTypeMixed = -2, ppMediaTypeOther = 1, ppMediaTypeSound = 2, ppMediaTypeMovie = 3 }

    public enum PpFixedFormatType { ppFixedFormatTypeXPS = 1, ppFixedFormatTypePDF = 2 }

    public enum PpFixedFormatIntent { ppFixedFormatIntentScreen = 1, ppFixedFormatIntentPrint = 2 }

    public enum PpPrintHandoutOrder { ppPrintHandoutVerticalFirst = 1, ppPrintHandoutHorizontalFirst = 2 }

    public enum PpPrintOutputType
    {
        ppPrintOutputSlides = 1, ppPrintOutputTwoSlideHandouts = 2, ppPrintOutputThreeSlideHandouts = 3, ppPrintOutputSixSlideHandouts = 4,
        ppPrintOutputNotesPages = 5, ppPrintOutputOutline = 6, ppPrintOutputBuildSlides = 7, ppPrintOutputFourSlideHandouts = 8,
        ppPrintOutputNineSlideHandouts = 9, ppPrintOutputOneSlideHandouts = 10
    }

    public enum PpPrintRangeType { ppPrintAll = 1, ppPrintSelection = 2, ppPrintCurrent = 3, ppPrintSlideRange = 4, ppPrintNamedSlideShow = 5 }

    public enum PpPlaceholderType
    {
        ppPlaceholderMixed = -2, ppPlaceholderTitle = 1, ppPlaceholderBody = 2, ppPlaceholderCenterTitle = 3, ppPlaceholderSubtitle = 4,
        ppPlaceholderVerticalTitle = 5, ppPlaceholderVerticalBody = 6, ppPlaceholderObject = 7, ppPlaceholderChart = 8,
        ppPlaceholderBitmap = 9, ppPlaceholderMediaClip = 10, ppPlaceholderOrgChart = 11, ppPlaceholderTable = 12,
        ppPlaceholderSlideNumber = 13, ppPlaceholderHeader = 14, ppPlaceholderFooter = 15, ppPlaceholderDate = 16,
        ppPlaceholderVerticalObject = 17, ppPlaceholderPicture = 18
    }

    public enum PpSlideSizeType
    {
        ppSlideSizeOnScreen = 1, ppSlideSizeLetterPaper = 2, ppSlideSizeA4Paper = 3, ppSlideSize35MM = 4, ppSlideSizeOverhead = 5,
        ppSlideSizeBanner = 6, ppSlideSizeCustom = 7, ppSlideSizeOnScreen16x9 = 15, ppSlideSizeOnScreen16x10 = 16
    }

    public enum PpColorSchemeIndex
    {
        ppSchemeColorMixed = -2, ppNotSchemeColor = 0, ppBackground = 1, ppForeground = 2, ppShadow = 3, ppTitle = 4, ppFill = 5,
        ppAccent1 = 6, ppAccent2 = 7, ppAccent3 = 8
    }

    public enum PpChangeCase { ppCaseSentence = 1, ppCaseLower = 2, ppCaseUpper = 3, ppCaseTitle = 4, ppCaseToggle = 5 }

    public enum PpAlertLevel { ppAlertsNone = 1, ppAlertsAll = 2 }

    /// <summary>
    /// Holds only some of PowerPoint's animation effects; others, such as msoAnimEffectBounce, are
    /// not defined here.
    /// </summary>
    public enum MsoAnimEffect
    {
        msoAnimEffectCustom = 0, msoAnimEffectAppear = 1, msoAnimEffectFly = 2, msoAnimEffectBlinds = 3, msoAnimEffectBox = 4,
        msoAnimEffectCheckerboard = 5, msoAnimEffectCircle = 6, msoAnimEffectCrawl = 7, msoAnimEffectDiamond = 8,
        msoAnimEffectDissolve = 9, msoAnimEffectFade = 10, msoAnimEffectFlashOnce = 11, msoAnimEffectPeek = 12,
        msoAnimEffectPlus = 13, msoAnimEffectRandomBars = 14, msoAnimEffectSpiral = 15, msoAnimEffectSplit = 16,
        msoAnimEffectStretch = 17, msoAnimEffectStrips = 18, msoAnimEffectSwivel = 19, msoAnimEffectWedge = 20,
        msoAnimEffectWheel = 21, msoAnimEffectWipe = 22, msoAnimEffectZoom = 23, msoAnimEffectRiseUp = 34,
        msoAnimEffectGrowShrink = 59, msoAnimEffectSpin = 61, msoAnimEffectTransparency = 62,
        msoAnimEffectPathDown = 127, msoAnimEffectPathLeft = 128, msoAnimEffectPathRight = 129, msoAnimEffectPathUp = 130
    }

    public enum MsoAnimTriggerType
    {
        msoAnimTriggerMixed = -1, msoAnimTriggerNone = 0, msoAnimTriggerOnPageClick = 1, msoAnimTriggerWithPrevious = 2,
        msoAnimTriggerAfterPrevious = 3, msoAnimTriggerOnShapeClick = 4, msoAnimTriggerOnMediaBookmark = 5
    }

    public enum MsoAnimateByLevel
    {
        msoAnimateLevelMixed = -1, msoAnimateLevelNone = 0, msoAnimateTextByAllLevels = 1, msoAnimateTextByFirstLevel = 2,
        msoAnimateTextBySecondLevel = 3, msoAnimateTextByThirdLevel = 4, msoAnimateTextByFourthLevel = 5, msoAnimateTextByFifthLevel = 6,
        msoAnimateChartAllAtOnce = 7
    }

    /// <summary>
    /// PowerPoint also has diagonal and other directions, such as msoAnimDirectionUpLeft, which
    /// this stub leaves out.
    /// </summary>
    public enum MsoAnimDirection
    {
        msoAnimDirectionNone = 0, msoAnimDirectionUp = 1, msoAnimDirectionRight = 2, msoAnimDirectionDown = 3, msoAnimDirectionLeft = 4
    }
}
