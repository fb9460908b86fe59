// Stand-in for the Excel and Office enumerations that SelneZo uses, with Excel's numeric values.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlReferenceStyle { xlA1 = 1 }
    public enum XlInsertShiftDirection { xlShiftDown = -4121, xlShiftToRight = -4161 }
    public enum XlInsertFormatOrigin { xlFormatFromLeftOrAbove = 0 }
    public enum XlDeleteShiftDirection { xlShiftToLeft = -4159, xlShiftUp = -4162 }
    public enum XlLineStyle { xlContinuous = 1, xlLineStyleNone = -4142 }
    public enum XlBorderWeight { xlThin = 2 }
    public enum XlVAlign { xlVAlignCenter = -4108 }
    public enum XlHAlign { xlHAlignCenter = -4108, xlHAlignLeft = -4131, xlHAlignRight = -4152 }
    public enum XlBordersIndex { xlEdgeLeft = 7, xlEdgeTop = 8, xlEdgeBottom = 9, xlEdgeRight = 10, xlInsideVertical = 11, xlInsideHorizontal = 12 }
    public enum XlColorIndex { xlColorIndexNone = -4142 }
    public enum XlFileFormat { xlCSV = 6, xlWorkbookNormal = -4143, xlOpenXMLWorkbook = 51, xlExcel8 = 56 }
    public enum XlFixedFormatType { xlTypePDF = 0 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlCellType { xlCellTypeFormulas = -4123 }
    public enum XlFormatConditionType { xlCellValue = 1, xlExpression = 2 }
    public enum XlFormatConditionOperator { xlBetween = 1, xlEqual = 3, xlGreater = 5, xlLess = 6, xlGreaterEqual = 7, xlLessEqual = 8 }
    /// <summary>
    /// Only the visible state is declared, whereas Excel's XlSheetVisibility also has xlSheetHidden
    /// and xlSheetVeryHidden.
    /// </summary>
    public enum XlSheetVisibility { xlSheetVisible = -1 }
    public enum XlDVType { xlValidateWholeNumber = 1, xlValidateDecimal = 2, xlValidateList = 3, xlValidateDate = 4, xlValidateTextLength = 6, xlValidateCustom = 7 }
    public enum XlDVAlertStyle { xlValidAlertStop = 1, xlValidAlertInformation = 3 }
    public enum XlPageOrientation { xlPortrait = 1, xlLandscape = 2 }
    public enum XlPictureAppearance { xlScreen = 1 }
    public enum XlCopyPictureFormat { xlBitmap = 2 }
    public enum XlCutCopyMode { xlCopy = 1 }
    public enum XlAutoFilterOperator { xlAnd = 1 }
    public enum XlSortOrder { xlAscending = 1, xlDescending = 2 }
    public enum XlYesNoGuess { xlYes = 1, xlNo = 2 }
    public enum XlTextParsingType { xlDelimited = 1 }
    public enum XlTextQualifier { xlTextQualifierDoubleQuote = 1 }
    public enum XlUnderlineStyle { xlUnderlineStyleNone = -4142, xlUnderlineStyleSingle = 2 }
}

namespace Microsoft.Office.Core
{
    /// <summary>
    /// Only two states are declared, whereas the library's MsoTriState also has msoCTrue,
    /// msoTriStateToggle and msoTriStateMixed.
    /// </summary>
    public enum MsoTriState { msoTrue = -1, msoFalse = 0 }
    public enum MsoShapeType { msoComment = 4, msoFormControl = 8, msoPicture = 13, msoTextEffect = 15 }
    public enum MsoPresetTextEffect { msoTextEffect1 = 0 }
    public enum MsoZOrderCmd { msoSendToBack = 1 }
}
