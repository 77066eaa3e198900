// Stands in for Excel-DNA's XlCall and ExcelDnaUtil (ExcelDna.Integration, not served here): the C API
// calls the add-in makes (xlfCaller, xlSheetNm, xlfCell "filename", xlCoerce) answered from the Office
// stand-in's Application, which the host sets together with the add-in's path and the calling cell.
using System;
using System.IO;

namespace ExcelDna.Integration
{
    public static class ExcelDnaUtil
    {
        /// <summary>The host's Excel Application (set by the host).</summary>
        public static object Application { get; set; }

        /// <summary>Full path of the .xll the add-in was loaded from (set by the host).</summary>
        public static string XllPath { get; set; }
    }

    public static class XlCall
    {
        public const int xlCoerce = 2 | 0x4000;
        public const int xlSheetNm = 5 | 0x4000;
        public const int xlfCaller = 89;
        public const int xlfCell = 125;

        /// <summary>The cell whose formula is being calculated (set by the host).</summary>
        public static ExcelReference Caller { get; set; }

        public static object Excel(int xlFunction, params object[] parameters)
        {
            switch (xlFunction)
            {
                case xlfCaller:
                    return Caller;
                case xlSheetNm:
                    return "[" + Book().Name + "]" + Sheet(parameters[0]).Name;
                case xlfCell:
                    dynamic wb = Book();
                    string path = wb.Path;
                    if (!string.IsNullOrEmpty(path) && !path.EndsWith(Path.DirectorySeparatorChar.ToString())) path += Path.DirectorySeparatorChar;
                    return path + "[" + wb.Name + "]" + Sheet(parameters[1]).Name;
                case xlCoerce:
                    var r = (ExcelReference)parameters[0];
                    dynamic ws = Sheet(r);
                    var values = new object[r.RowLast - r.RowFirst + 1, r.ColumnLast - r.ColumnFirst + 1];
                    for (int i = 0; i < values.GetLength(0); i++)
                        for (int j = 0; j < values.GetLength(1); j++)
                            values[i, j] = (object)ws.Cells[r.RowFirst + i + 1, r.ColumnFirst + j + 1].Value2 ?? ExcelEmpty.Value;
                    return values.Length == 1 ? values[0, 0] : values;
                default:
                    throw new NotSupportedException("XlCall " + xlFunction);
            }
        }

        private static dynamic Book() => ((dynamic)ExcelDnaUtil.Application).ActiveWorkbook;

        private static dynamic Sheet(object reference)
        {
            string name = (reference as ExcelReference)?.SheetName;
            return string.IsNullOrEmpty(name) ? ((dynamic)ExcelDnaUtil.Application).ActiveSheet : Book().Worksheets[name];
        }
    }
}
