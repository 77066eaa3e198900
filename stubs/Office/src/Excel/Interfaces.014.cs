// Stands in for Microsoft Excel's interop interfaces _Application and _Workbook (Office is a Windows host
// program that is not available here): 014 reaches ActiveWorkbook and Worksheets through these
// interface types (ExcelMiravikSymbolsHost, ExcelWebPageHelper.4).
namespace Microsoft.Office.Interop.Excel
{
    public partial interface _Application
    {
        Workbook ActiveWorkbook { get; }
    }

    public partial interface _Workbook
    {
        Sheets Worksheets { get; }
    }
}
