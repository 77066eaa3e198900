// Stands in for Microsoft Excel's interop enumerations (Office is a Windows host program that is not
// available here); values are those of the Excel type library.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlCellType
    {
        xlCellTypeAllFormatConditions = -4172,
        xlCellTypeAllValidation = -4174,
        xlCellTypeBlanks = 4,
        xlCellTypeComments = -4144,
        xlCellTypeConstants = 2,
        xlCellTypeFormulas = -4123,
        xlCellTypeLastCell = 11,
        xlCellTypeSameFormatConditions = -4173,
        xlCellTypeSameValidation = -4175,
        xlCellTypeVisible = 12,
    }
    public enum XlSpecialCellsValue
    {
        xlErrors = 16,
        xlLogical = 4,
        xlNumbers = 1,
        xlTextValues = 2,
    }
    public enum XlReferenceStyle
    {
        xlA1 = 1,
        xlR1C1 = -4150,
    }
    public enum XlHAlign
    {
        xlHAlignCenter = -4108,
        xlHAlignCenterAcrossSelection = 7,
        xlHAlignDistributed = -4117,
        xlHAlignFill = 5,
        xlHAlignGeneral = 1,
        xlHAlignJustify = -4130,
        xlHAlignLeft = -4131,
        xlHAlignRight = -4152,
    }
    public enum XlVAlign
    {
        xlVAlignBottom = -4107,
        xlVAlignCenter = -4108,
        xlVAlignDistributed = -4117,
        xlVAlignJustify = -4130,
        xlVAlignTop = -4160,
    }
    public enum XlBordersIndex
    {
        xlDiagonalDown = 5,
        xlDiagonalUp = 6,
        xlEdgeBottom = 9,
        xlEdgeLeft = 7,
        xlEdgeRight = 10,
        xlEdgeTop = 8,
        xlInsideHorizontal = 12,
        xlInsideVertical = 11,
    }
    public enum XlLineStyle
    {
        xlContinuous = 1,
        xlDash = -4115,
        xlDashDot = 4,
        xlDashDotDot = 5,
        xlDot = -4118,
        xlDouble = -4119,
        xlSlantDashDot = 13,
        xlLineStyleNone = -4142,
    }
    public enum XlBorderWeight
    {
        xlHairline = 1,
        xlMedium = -4138,
        xlThick = 4,
        xlThin = 2,
    }
    public enum XlPattern
    {
        xlPatternAutomatic = -4105,
        xlPatternChecker = 9,
        xlPatternCrissCross = 16,
        xlPatternDown = -4121,
        xlPatternGray16 = 17,
        xlPatternGray25 = -4124,
        xlPatternGray50 = -4125,
        xlPatternGray75 = -4126,
        xlPatternGray8 = 18,
        xlPatternGrid = 15,
        xlPatternHorizontal = -4128,
        xlPatternLightDown = 13,
        xlPatternLightHorizontal = 11,
        xlPatternLightUp = 14,
        xlPatternLightVertical = 12,
        xlPatternNone = -4142,
        xlPatternSemiGray75 = 10,
        xlPatternSolid = 1,
        xlPatternUp = -4162,
        xlPatternVertical = -4166,
        xlPatternLinearGradient = 4000,
        xlPatternRectangularGradient = 4001,
    }
    public enum XlColorIndex
    {
        xlColorIndexAutomatic = -4105,
        xlColorIndexNone = -4142,
    }
    public enum XlDirection
    {
        xlDown = -4121,
        xlToLeft = -4159,
        xlToRight = -4161,
        xlUp = -4162,
    }
    public enum XlInsertShiftDirection
    {
        xlShiftDown = -4121,
        xlShiftToRight = -4161,
    }
    public enum XlDeleteShiftDirection
    {
        xlShiftToLeft = -4159,
        xlShiftUp = -4162,
    }
    public enum XlInsertFormatOrigin
    {
        xlFormatFromLeftOrAbove = 0,
        xlFormatFromRightOrBelow = 1,
    }
    public enum XlPasteType
    {
        xlPasteAll = -4104,
        xlPasteAllExceptBorders = 7,
        xlPasteAllUsingSourceTheme = 13,
        xlPasteColumnWidths = 8,
        xlPasteComments = -4144,
        xlPasteFormats = -4122,
        xlPasteFormulas = -4123,
        xlPasteFormulasAndNumberFormats = 11,
        xlPasteValidation = 6,
        xlPasteValues = -4163,
        xlPasteValuesAndNumberFormats = 12,
        xlPasteAllMergingConditionalFormats = 14,
    }
    public enum XlPasteSpecialOperation
    {
        xlPasteSpecialOperationAdd = 2,
        xlPasteSpecialOperationDivide = 5,
        xlPasteSpecialOperationMultiply = 4,
        xlPasteSpecialOperationNone = -4142,
        xlPasteSpecialOperationSubtract = 3,
    }
    public enum XlSheetVisibility
    {
        xlSheetHidden = 0,
        xlSheetVeryHidden = 2,
        xlSheetVisible = -1,
    }
    public enum XlCalculation
    {
        xlCalculationAutomatic = -4105,
        xlCalculationManual = -4135,
        xlCalculationSemiautomatic = 2,
    }
    /// <summary>
    /// Excel's XlFileFormat also lists older and platform-specific formats, such as the Macintosh
    /// and MS-DOS text and CSV variants, which this stub does not declare.
    /// </summary>
    public enum XlFileFormat
    {
        xlAddIn = 18,
        xlAddIn8 = 18,
        xlCSV = 6,
        xlCSVUTF8 = 62,
        xlCurrentPlatformText = -4158,
        xlExcel12 = 50,
        xlExcel8 = 56,
        xlExcel9795 = 43,
        xlHtml = 44,
        xlOpenDocumentSpreadsheet = 60,
        xlOpenXMLAddIn = 55,
        xlOpenXMLStrictWorkbook = 61,
        xlOpenXMLTemplate = 54,
        xlOpenXMLTemplateMacroEnabled = 53,
        xlOpenXMLWorkbook = 51,
        xlOpenXMLWorkbookMacroEnabled = 52,
        xlTemplate = 17,
        xlTextWindows = 20,
        xlUnicodeText = 42,
        xlWorkbookDefault = 51,
        xlWorkbookNormal = -4143,
        xlXMLSpreadsheet = 46,
    }
    public enum XlFixedFormatType
    {
        xlTypePDF = 0,
        xlTypeXPS = 1,
    }
    public enum XlSaveAsAccessMode
    {
        xlExclusive = 3,
        xlNoChange = 1,
        xlShared = 2,
    }
    public enum XlSortOrder
    {
        xlAscending = 1,
        xlDescending = 2,
    }
    public enum XlYesNoGuess
    {
        xlGuess = 0,
        xlNo = 2,
        xlYes = 1,
    }
    public enum XlSortOrientation
    {
        xlSortColumns = 1,
        xlSortRows = 2,
    }
    public enum XlSortMethod
    {
        xlPinYin = 1,
        xlStroke = 2,
    }
    public enum XlSortDataOption
    {
        xlSortNormal = 0,
        xlSortTextAsNumbers = 1,
    }
    public enum XlFindLookIn
    {
        xlComments = -4144,
        xlFormulas = -4123,
        xlValues = -4163,
        xlCommentsThreaded = -4184,
        xlFormulas2 = -4185,
    }
    public enum XlLookAt
    {
        xlPart = 2,
        xlWhole = 1,
    }
    public enum XlSearchOrder
    {
        xlByColumns = 2,
        xlByRows = 1,
    }
    public enum XlSearchDirection
    {
        xlNext = 1,
        xlPrevious = 2,
    }
    public enum XlUnderlineStyle
    {
        xlUnderlineStyleDouble = -4119,
        xlUnderlineStyleDoubleAccounting = 5,
        xlUnderlineStyleNone = -4142,
        xlUnderlineStyleSingle = 2,
        xlUnderlineStyleSingleAccounting = 4,
    }
    public enum XlDVType
    {
        xlValidateInputOnly = 0,
        xlValidateWholeNumber = 1,
        xlValidateDecimal = 2,
        xlValidateList = 3,
        xlValidateDate = 4,
        xlValidateTime = 5,
        xlValidateTextLength = 6,
        xlValidateCustom = 7,
    }
    public enum XlDVAlertStyle
    {
        xlValidAlertStop = 1,
        xlValidAlertWarning = 2,
        xlValidAlertInformation = 3,
    }
    public enum XlFormatConditionOperator
    {
        xlBetween = 1,
        xlNotBetween = 2,
        xlEqual = 3,
        xlNotEqual = 4,
        xlGreater = 5,
        xlLess = 6,
        xlGreaterEqual = 7,
        xlLessEqual = 8,
    }
    public enum XlFormatConditionType
    {
        xlCellValue = 1,
        xlExpression = 2,
        xlColorScale = 3,
        xlDatabar = 4,
        xlTop10 = 5,
        xlIconSets = 6,
        xlUniqueValues = 8,
        xlTextString = 9,
        xlBlanksCondition = 10,
        xlTimePeriod = 11,
        xlAboveAverageCondition = 12,
        xlNoBlanksCondition = 13,
        xlErrorsCondition = 16,
        xlNoErrorsCondition = 17,
    }
    public enum XlWindowState
    {
        xlMaximized = -4137,
        xlMinimized = -4140,
        xlNormal = -4143,
    }
    public enum XlPageOrientation
    {
        xlLandscape = 2,
        xlPortrait = 1,
    }
    /// <summary>
    /// Only seven paper sizes are declared here, while Excel's XlPaperSize has many more, so code
    /// that names any other size compiles against the Excel interop assembly but not against this
    /// stub.
    /// </summary>
    public enum XlPaperSize
    {
        xlPaperA3 = 8,
        xlPaperA4 = 9,
        xlPaperA5 = 11,
        xlPaperB4 = 12,
        xlPaperB5 = 13,
        xlPaperLetter = 1,
        xlPaperLegal = 5,
    }
    public enum XlSheetType
    {
        xlChart = -4109,
        xlDialogSheet = -4116,
        xlExcel4IntlMacroSheet = 4,
        xlExcel4MacroSheet = 3,
        xlWorksheet = -4167,
    }
    public enum XlWBATemplate
    {
        xlWBATChart = -4109,
        xlWBATExcel4IntlMacroSheet = 4,
        xlWBATExcel4MacroSheet = 3,
        xlWBATWorksheet = -4167,
    }
    public enum XlCutCopyMode
    {
        xlCopy = 1,
        xlCut = 2,
    }
    public enum XlOrientation
    {
        xlDownward = -4170,
        xlHorizontal = -4128,
        xlUpward = -4171,
        xlVertical = -4166,
    }
    public enum XlAutoFilterOperator
    {
        xlAnd = 1,
        xlBottom10Items = 4,
        xlBottom10Percent = 6,
        xlOr = 2,
        xlTop10Items = 3,
        xlTop10Percent = 5,
        xlFilterValues = 7,
        xlFilterCellColor = 8,
        xlFilterFontColor = 9,
        xlFilterIcon = 10,
        xlFilterDynamic = 11,
    }
    public enum XlWindowView
    {
        xlNormalView = 1,
        xlPageBreakPreview = 2,
        xlPageLayoutView = 3,
    }
    public enum XlEnableSelection
    {
        xlNoRestrictions = 0,
        xlNoSelection = -4142,
        xlUnlockedCells = 1,
    }
    public enum XlPageBreak
    {
        xlPageBreakAutomatic = -4105,
        xlPageBreakManual = -4135,
        xlPageBreakNone = -4142,
    }
    public enum XlSummaryRow
    {
        xlSummaryAbove = 0,
        xlSummaryBelow = 1,
    }
    public enum XlSummaryColumn
    {
        xlSummaryOnLeft = -4131,
        xlSummaryOnRight = -4152,
    }
    public enum XlPlacement
    {
        xlFreeFloating = 3,
        xlMove = 2,
        xlMoveAndSize = 1,
    }
    /// <summary>
    /// Just ten chart types are declared, while Excel's XlChartType also has 3-D, stock, surface
    /// and bubble charts and more, none of which can be named against this stub.
    /// </summary>
    public enum XlChartType
    {
        xlColumnClustered = 51,
        xlColumnStacked = 52,
        xlBarClustered = 57,
        xlLine = 4,
        xlLineMarkers = 65,
        xlPie = 5,
        xlXYScatter = -4169,
        xlArea = 1,
        xlDoughnut = -4120,
        xlRadar = -4151,
    }
    public enum XlPictureAppearance
    {
        xlPrinter = 2,
        xlScreen = 1,
    }
    public enum XlCopyPictureFormat
    {
        xlBitmap = 2,
        xlPicture = -4147,
    }
    public enum XlListObjectSourceType
    {
        xlSrcExternal = 0,
        xlSrcRange = 1,
        xlSrcXml = 2,
        xlSrcQuery = 3,
        xlSrcModel = 4,
    }
    /// <summary>
    /// Only six colours are declared, whereas Excel's XlRgbColor names many more colours.
    /// </summary>
    public enum XlRgbColor
    {
        rgbBlack = 0,
        rgbWhite = 16777215,
        rgbRed = 255,
        rgbYellow = 65535,
        rgbBlue = 16711680,
        rgbGreen = 32768,
    }
    public enum XlFormControl
    {
        xlButtonControl = 0,
        xlCheckBox = 1,
        xlDropDown = 2,
        xlEditBox = 3,
        xlGroupBox = 4,
        xlLabel = 5,
        xlListBox = 6,
        xlOptionButton = 7,
        xlScrollBar = 8,
        xlSpinner = 9,
    }
    public enum XlOrder
    {
        xlDownThenOver = 1,
        xlOverThenDown = 2,
    }
    /// <summary>
    /// Excel's Constants enumeration holds many more members than this list, so only the names
    /// shown here can be used against this stub.
    /// </summary>
    public enum Constants
    {
        xlAll = -4104, xlAutomatic = -4105, xlBoth = 1, xlBottom = -4107, xlCenter = -4108, xlChecker = 9,
        xlCircle = 8, xlContext = -5002, xlCorner = 2, xlCrissCross = 16, xlCross = 4, xlCustom = -4114,
        xlDistributed = -4117, xlDown = -4121, xlFixedValue = 1, xlFormats = -4122, xlGeneral = 1,
        xlGray16 = 17, xlGray25 = -4124, xlGray50 = -4125, xlGray75 = -4126, xlGray8 = 18, xlGrid = 15,
        xlHigh = -4127, xlInside = 2, xlJustify = -4130, xlLeft = -4131, xlLightDown = 13, xlLow = -4134,
        xlManual = -4135, xlMaximum = 2, xlMinimum = 4, xlNone = -4142, xlNotes = -4144, xlOff = -4146,
        xlOn = 1, xlOutside = 3, xlRight = -4152, xlSemiGray75 = 10, xlSingle = 2, xlSolid = 1, xlSquare = 1,
        xlTop = -4160, xlTriangle = 3, xlUpdateState = 4,
        xlFirst = 0, xlLast = 1, xlNext = 1, xlPrevious = 2, xlVisible = 12
    }
}

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Only the day, week and average criteria are declared; Excel's XlDynamicFilterCriteria also
    /// has month, quarter, year and year-to-date criteria that this stub lacks.
    /// </summary>
    public enum XlDynamicFilterCriteria
    {
        xlFilterToday = 1, xlFilterYesterday = 2, xlFilterTomorrow = 3, xlFilterThisWeek = 4, xlFilterLastWeek = 5, xlFilterNextWeek = 6,
        xlFilterAboveAverage = 33, xlFilterBelowAverage = 34
    }
}
