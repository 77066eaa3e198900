// Stands in for Excel-DNA's argument and result values (ExcelDna.Integration, not served here):
// error codes, the missing/empty markers and a reference to a block of cells on a named sheet.
namespace ExcelDna.Integration
{
    public enum ExcelError
    {
        ExcelErrorNull = 0,
        ExcelErrorDiv0 = 7,
        ExcelErrorValue = 15,
        ExcelErrorRef = 23,
        ExcelErrorName = 29,
        ExcelErrorNum = 36,
        ExcelErrorNA = 42
    }

    public sealed class ExcelMissing
    {
        public static readonly ExcelMissing Value = new ExcelMissing();
        private ExcelMissing() { }
    }

    public sealed class ExcelEmpty
    {
        public static readonly ExcelEmpty Value = new ExcelEmpty();
        private ExcelEmpty() { }
    }

    /// <summary>Rows and columns are 0-based, as in Excel-DNA.</summary>
    public class ExcelReference
    {
        public int RowFirst { get; }
        public int RowLast { get; }
        public int ColumnFirst { get; }
        public int ColumnLast { get; }
        public string SheetName { get; }

        public ExcelReference(int rowFirst, int rowLast, int columnFirst, int columnLast, string sheetName)
        {
            RowFirst = rowFirst;
            RowLast = rowLast;
            ColumnFirst = columnFirst;
            ColumnLast = columnLast;
            SheetName = sheetName;
        }
    }
}
