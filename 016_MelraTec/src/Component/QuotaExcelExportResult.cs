/*
 * Holds the outcome of an export as a success flag, a message text and a sheet name.
 */
namespace MelraTec.Component
{
    public sealed class QuotaExcelExportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string SheetName { get; set; }
    }
}
