// Stands in for the enumerations of Microsoft Word's interop assembly (Word is a Windows host program
// that is not available here): the members the add-ins use, with Word's values.
namespace Microsoft.Office.Interop.Word
{
    public enum WdAlertLevel { wdAlertsNone = 0, wdAlertsMessageBox = -2, wdAlertsAll = -1 }

    public enum WdAutoFitBehavior { wdAutoFitFixed = 0, wdAutoFitContent = 1, wdAutoFitWindow = 2 }

    public enum WdBorderType
    {
        wdBorderTop = -1, wdBorderLeft = -2, wdBorderBottom = -3, wdBorderRight = -4, wdBorderHorizontal = -5,
        wdBorderVertical = -6, wdBorderDiagonalDown = -7, wdBorderDiagonalUp = -8
    }

    public enum WdBreakType
    {
        wdSectionBreakNextPage = 2, wdSectionBreakContinuous = 3, wdSectionBreakEvenPage = 4, wdSectionBreakOddPage = 5,
        wdLineBreak = 6, wdPageBreak = 7, wdColumnBreak = 8
    }

    public enum WdBuiltinStyle
    {
        wdStyleNormal = -1, wdStyleHeading1 = -2, wdStyleHeading2 = -3, wdStyleHeading3 = -4, wdStyleHeading4 = -5,
        wdStyleHeading5 = -6, wdStyleHeading6 = -7, wdStyleHeading7 = -8, wdStyleHeading8 = -9, wdStyleHeading9 = -10,
        wdStyleHeader = -32, wdStyleFooter = -33, wdStyleTitle = -63, wdStyleDefaultParagraphFont = -66, wdStyleSubtitle = -75
    }

    public enum WdCellVerticalAlignment { wdCellAlignVerticalTop = 0, wdCellAlignVerticalCenter = 1, wdCellAlignVerticalBottom = 3 }

    public enum WdCollapseDirection { wdCollapseEnd = 0, wdCollapseStart = 1 }

    public enum WdColor
    {
        wdColorAutomatic = -16777216, wdColorBlack = 0, wdColorRed = 255, wdColorGray80 = 3355443, wdColorGray50 = 8421504,
        wdColorGray10 = 15132390, wdColorGray05 = 15987699, wdColorWhite = 16777215
    }

    public enum WdConditionCode
    {
        wdFirstRow = 0, wdLastRow = 1, wdOddRowBanding = 2, wdEvenRowBanding = 3, wdFirstColumn = 4, wdLastColumn = 5,
        wdOddColumnBanding = 6, wdEvenColumnBanding = 7
    }

    public enum WdConstants { wdUndefined = 9999999, wdToggle = 9999998 }

    public enum WdDefaultListBehavior { wdWord8ListBehavior = 0, wdWord9ListBehavior = 1, wdWord10ListBehavior = 2 }

    public enum WdEmphasisMark { wdEmphasisMarkNone = 0, wdEmphasisMarkOverSolidCircle = 1, wdEmphasisMarkUnderSolidCircle = 4 }

    public enum WdExportCreateBookmarks { wdExportCreateNoBookmarks = 0, wdExportCreateHeadingBookmarks = 1, wdExportCreateWordBookmarks = 2 }

    public enum WdExportFormat { wdExportFormatPDF = 17, wdExportFormatXPS = 18 }

    public enum WdExportItem { wdExportDocumentContent = 0, wdExportDocumentWithMarkup = 7 }

    public enum WdExportOptimizeFor { wdExportOptimizeForPrint = 0, wdExportOptimizeForOnScreen = 1 }

    public enum WdExportRange { wdExportAllDocument = 0, wdExportSelection = 1, wdExportCurrentPage = 2, wdExportFromTo = 3 }

    public enum WdFieldType { wdFieldEmpty = -1, wdFieldTOC = 13, wdFieldNumPages = 26, wdFieldPage = 33, wdFieldSectionPages = 47, wdFieldHyperlink = 88 }

    public enum WdFindWrap { wdFindStop = 0, wdFindContinue = 1, wdFindAsk = 2 }

    /// <summary>
    /// Word also defines wdGoToRelative with the value 2, which this stub leaves out.
    /// </summary>
    public enum WdGoToDirection { wdGoToFirst = 1, wdGoToLast = -1, wdGoToNext = 2, wdGoToPrevious = 3, wdGoToAbsolute = 1 }

    public enum WdGoToItem { wdGoToSection = 0, wdGoToPage = 1, wdGoToTable = 2, wdGoToLine = 3 }

    public enum WdGutterStyle { wdGutterPosLeft = 0, wdGutterPosTop = 1, wdGutterPosRight = 2 }

    public enum WdHeaderFooterIndex { wdHeaderFooterPrimary = 1, wdHeaderFooterFirstPage = 2, wdHeaderFooterEvenPages = 3 }

    public enum WdInformation
    {
        wdActiveEndAdjustedPageNumber = 1, wdActiveEndSectionNumber = 2, wdActiveEndPageNumber = 3, wdNumberOfPagesInDocument = 4,
        wdHorizontalPositionRelativeToPage = 5, wdVerticalPositionRelativeToPage = 6, wdWithInTable = 12
    }

    public enum WdInlineShapeType
    {
        wdInlineShapeEmbeddedOLEObject = 1, wdInlineShapeLinkedOLEObject = 2, wdInlineShapePicture = 3, wdInlineShapeLinkedPicture = 4,
        wdInlineShapeChart = 12
    }

    public enum WdKey { wdKey0 = 48, wdNoKey = 255, wdKeyShift = 256, wdKeyControl = 512, wdKeyAlt = 1024 }

    public enum WdKeyCategory { wdKeyCategoryNil = -1, wdKeyCategoryDisable = 0, wdKeyCategoryCommand = 1, wdKeyCategoryStyle = 5 }

    public enum WdLineSpacing
    {
        wdLineSpaceSingle = 0, wdLineSpace1pt5 = 1, wdLineSpaceDouble = 2, wdLineSpaceAtLeast = 3, wdLineSpaceExactly = 4, wdLineSpaceMultiple = 5
    }

    public enum WdLineStyle { wdLineStyleNone = 0, wdLineStyleSingle = 1, wdLineStyleDot = 2, wdLineStyleDouble = 7 }

    public enum WdLineWidth
    {
        wdLineWidth025pt = 2, wdLineWidth050pt = 4, wdLineWidth075pt = 6, wdLineWidth100pt = 8, wdLineWidth150pt = 12,
        wdLineWidth225pt = 18, wdLineWidth300pt = 24, wdLineWidth450pt = 36, wdLineWidth600pt = 48
    }

    public enum WdListApplyTo { wdListApplyToWholeList = 0, wdListApplyToThisPointForward = 2, wdListApplyToSelection = 4 }

    public enum WdListLevelAlignment { wdListLevelAlignLeft = 0, wdListLevelAlignCenter = 1, wdListLevelAlignRight = 2 }

    public enum WdListNumberStyle
    {
        wdListNumberStyleArabic = 0, wdListNumberStyleUppercaseRoman = 1, wdListNumberStyleLowercaseRoman = 2,
        wdListNumberStyleUppercaseLetter = 3, wdListNumberStyleLowercaseLetter = 4, wdListNumberStyleNumberInCircle = 18,
        wdListNumberStyleBullet = 23, wdListNumberStyleSimpChinNum1 = 37, wdListNumberStyleSimpChinNum2 = 38,
        wdListNumberStyleSimpChinNum3 = 39, wdListNumberStyleNone = 255
    }

    public enum WdListType
    {
        wdListNoNumbering = 0, wdListListNumOnly = 1, wdListBullet = 2, wdListSimpleNumbering = 3, wdListOutlineNumbering = 4,
        wdListMixedNumbering = 5
    }

    public enum WdNumberType { wdNumberParagraph = 1, wdNumberListNum = 2, wdNumberAllNumbers = 3 }

    public enum WdOrientation { wdOrientPortrait = 0, wdOrientLandscape = 1 }

    public enum WdOutlineLevel
    {
        wdOutlineLevel1 = 1, wdOutlineLevel2 = 2, wdOutlineLevel3 = 3, wdOutlineLevel4 = 4, wdOutlineLevel5 = 5,
        wdOutlineLevel6 = 6, wdOutlineLevel7 = 7, wdOutlineLevel8 = 8, wdOutlineLevel9 = 9, wdOutlineLevelBodyText = 10
    }

    public enum WdPageNumberAlignment { wdAlignPageNumberLeft = 0, wdAlignPageNumberCenter = 1, wdAlignPageNumberRight = 2 }

    public enum WdPageNumberStyle
    {
        wdPageNumberStyleArabic = 0, wdPageNumberStyleUppercaseRoman = 1, wdPageNumberStyleLowercaseRoman = 2,
        wdPageNumberStyleUppercaseLetter = 3, wdPageNumberStyleLowercaseLetter = 4, wdPageNumberStyleNumberInDash = 57
    }

    public enum WdPaperSize { wdPaperLetter = 2, wdPaperA4 = 7 }

    public enum WdParagraphAlignment
    {
        wdAlignParagraphLeft = 0, wdAlignParagraphCenter = 1, wdAlignParagraphRight = 2, wdAlignParagraphJustify = 3,
        wdAlignParagraphDistribute = 4
    }

    public enum WdPreferredWidthType { wdPreferredWidthAuto = 1, wdPreferredWidthPercent = 2, wdPreferredWidthPoints = 3 }

    public enum WdProtectionType
    {
        wdNoProtection = -1, wdAllowOnlyRevisions = 0, wdAllowOnlyComments = 1, wdAllowOnlyFormFields = 2, wdAllowOnlyReading = 3
    }

    public enum WdRecoveryType { wdPasteDefault = 0, wdFormatOriginalFormatting = 16 }

    public enum WdRelativeVerticalPosition
    {
        wdRelativeVerticalPositionMargin = 0, wdRelativeVerticalPositionPage = 1, wdRelativeVerticalPositionParagraph = 2,
        wdRelativeVerticalPositionLine = 3
    }

    public enum WdReplace { wdReplaceNone = 0, wdReplaceOne = 1, wdReplaceAll = 2 }

    public enum WdRowAlignment { wdAlignRowLeft = 0, wdAlignRowCenter = 1, wdAlignRowRight = 2 }

    public enum WdRowHeightRule { wdRowHeightAuto = 0, wdRowHeightAtLeast = 1, wdRowHeightExactly = 2 }

    public enum WdSaveFormat
    {
        wdFormatDocument = 0, wdFormatDocument97 = 0, wdFormatText = 2, wdFormatUnicodeText = 7, wdFormatHTML = 8,
        wdFormatFilteredHTML = 10, wdFormatXMLDocument = 12, wdFormatDocumentDefault = 16, wdFormatPDF = 17
    }

    public enum WdSaveOptions { wdDoNotSaveChanges = 0, wdSaveChanges = -1, wdPromptToSaveChanges = -2 }

    /// <summary>
    /// Only three of Word's seek views are named here. Word's first-page header (2), even-pages
    /// header (3) and its other footer and note views have no member, so code naming them will not
    /// compile against this stub.
    /// </summary>
    public enum WdSeekView { wdSeekMainDocument = 0, wdSeekPrimaryHeader = 1, wdSeekPrimaryFooter = 4 }

    /// <summary>
    /// Word's wdSelectionFrame (3) and wdSelectionBlock (6) are not named here, so a selection of
    /// either kind shows only as its number.
    /// </summary>
    public enum WdSelectionType
    {
        wdNoSelection = 0, wdSelectionIP = 1, wdSelectionNormal = 2, wdSelectionColumn = 4, wdSelectionRow = 5,
        wdSelectionInlineShape = 7, wdSelectionShape = 8
    }

    public enum WdStatistic
    {
        wdStatisticWords = 0, wdStatisticLines = 1, wdStatisticPages = 2, wdStatisticCharacters = 3, wdStatisticParagraphs = 4,
        wdStatisticCharactersWithSpaces = 5
    }

    public enum WdStoryType
    {
        /// <summary>
        /// Word's footnote, endnote, comment and text-frame stories (2 to 5) have no member here.
        /// </summary>
        wdMainTextStory = 1, wdEvenPagesHeaderStory = 6, wdPrimaryHeaderStory = 7, wdEvenPagesFooterStory = 8,
        wdPrimaryFooterStory = 9, wdFirstPageHeaderStory = 10, wdFirstPageFooterStory = 11
    }

    public enum WdTaskPanes { wdTaskPaneFormatting = 0, wdTaskPaneDocumentProtection = 6 }

    public enum WdTCSCConverterDirection { wdTCSCConverterDirectionSCTC = 0, wdTCSCConverterDirectionTCSC = 1, wdTCSCConverterDirectionAuto = 2 }

    public enum WdTrailingCharacter { wdTrailingTab = 0, wdTrailingSpace = 1, wdTrailingNone = 2 }

    public enum WdUnderline { wdUnderlineNone = 0, wdUnderlineSingle = 1 }

    /// <summary>
    /// Word defines more units in the gaps, such as wdScreen (7), wdSection (8), wdRow (10) and
    /// wdWindow (11). Code that names them will not compile against this stub.
    /// </summary>
    public enum WdUnits { wdCharacter = 1, wdWord = 2, wdSentence = 3, wdParagraph = 4, wdLine = 5, wdStory = 6, wdCell = 12, wdTable = 15 }

    public enum WdWordDialog
    {
        wdDialogFilePageSetup = 178, wdDialogToolsProtectDocument = 503, wdDialogToolsOptions = 974, wdDialogToolsOptionsSecurity = 1361
    }

    public enum WdWrapType
    {
        wdWrapSquare = 0, wdWrapTight = 1, wdWrapThrough = 2, wdWrapNone = 3, wdWrapFront = 3, wdWrapTopBottom = 4,
        wdWrapBehind = 5, wdWrapInline = 7
    }
}
