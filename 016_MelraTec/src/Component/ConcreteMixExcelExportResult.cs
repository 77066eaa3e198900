/*
 * Reports an Excel export's outcome: success flag, message and sheet name.
 */
namespace MelraTec.Component
{
    public sealed class ConcreteMixExcelExportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string SheetName { get; set; }
    }
}
