/*
 * Tests three Excel helpers against a real Excel application driven through interop: the visible
 * part of a used range, the thousand-separator number format and the one-step table beautifier.
 * Each test builds a fresh workbook with NewSheet. The format tests point the static
 * IniFunction.FileName at an AppConfig.ini that UseIni writes into the test's own folder, so the
 * helpers read the settings the test chose. Dispose clears that file name and deletes the folder,
 * so a later test in the shared collection never reads a deleted ini.
 */
using System;
using System.IO;
using Miravik.Common;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.Common
{
    /// <summary>004's Excel jobs on a stand-in workbook: visible used range, thousand separator, one-step beautify.</summary>
    [Collection("MiravikControls")]
    public class ExcelHelpersTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string _dir = CommonRulesTests.NewDir();

        public void Dispose()
        {
            // FileName is static and outlives this instance; the folder holding the ini is deleted
            // on the next line.
            IniFunction.FileName = null;
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Each use of App calls ExcelHandler.Initialize on a new Application and takes its xlApp.
        /// </summary>
        private static Excel.Application App => ExcelHandler.Initialize(new Excel.Application()).xlApp;

        private static Excel.Worksheet NewSheet(params object[][] rows)
        {
            Excel.Workbook wb = App.Workbooks.Add();
            // The cast goes through object to turn the untyped Worksheets item into a Worksheet.
            Excel.Worksheet ws = (Excel.Worksheet)(object)wb.Worksheets[1];
            // The row arrays are 0-based and Excel cells are 1-based, hence r + 1 and c + 1; rows
            // may differ in length.
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    ws.Cells[r + 1, c + 1] = rows[r][c];
            return ws;
        }

        private string UseIni(string text)
        {
            string ini = Path.Combine(_dir, "AppConfig.ini");
            File.WriteAllText(ini, text);
            // Calling UseIni again overwrites the same file, so the second format case in a test
            // replaces the first one's settings.
            IniFunction.FileName = ini;
            return ini;
        }

        [Fact]
        public void UsedVisibleRange_ClipsToUsedCellsAndSkipsHiddenRows()
        {
            Excel.Worksheet ws = NewSheet(
                new object[] { "a", 1.0, 2.0 }, new object[] { "b", 3.0, 4.0 },
                new object[] { "c", 5.0, 6.0 }, new object[] { "d", 7.0, 8.0 });
            // With row 3 hidden, the expected address splits into two areas, rows 1–2 and row 4.
            ws.Range["3:3"].Hidden = true;

            // The whole sheet's Cells go in, and the result is clipped to the used cells A1:C4.
            Excel.Range visible = ExcelFunction.UsedVisibleRange(ws.Cells);

            Assert.Equal("$A$1:$C$2,$A$4:$C$4", visible.get_Address());
            Assert.Null(ExcelFunction.UsedVisibleRange(null));
            // With a second argument of 5, the call returns null for A1:C4.
            Assert.Null(ExcelFunction.UsedVisibleRange(ws.Range["A1:C4"], 5));
        }

        [Fact]
        public void SetThousandSeparatorFormat_PicksTheFormatFromTheIni()
        {
            Excel.Worksheet ws = NewSheet(new object[] { 1234567.0, 0.0 });
            // Both keys set to 0 give a format with no decimals; its trailing "_)" pads a space
            // after positive numbers, which is why A1 shows "1,234,567 ".
            UseIni("[ThousandSeparator]\r\nZeroShow=0\r\nShowDecimal=0\r\n");
            ExcelFunction.SetThousandSeparatorFormat(ws.Range["A1:B1"]);
            Assert.Equal("#,##0_);(#,##0)", (string)(object)ws.Range["A1"].NumberFormat);
            Assert.Equal("1,234,567 ", (string)(object)ws.Range["A1"].Text);

            // The second ini has ShowDecimal=1 and no ZeroShow key; B1 holds 0, so it checks the
            // format's zero section ("-").
            UseIni("[ThousandSeparator]\r\nShowDecimal=1\r\n");
            ExcelFunction.SetThousandSeparatorFormat(ws.Range["A1:B1"]);
            Assert.Equal("_ * #,##0.00_ ;_ * -#,##0.00_ ;_ * \"-\"??_ ;_ @_ ", (string)(object)ws.Range["B1"].NumberFormat);
        }

        [Fact]
        public void OneStepBeautify_StylesHeaderAndBodyAndFormatsColumns()
        {
            Excel.Worksheet ws = NewSheet(
                new object[] { "序号", "名称", "金额" },
                new object[] { 1.0, "钢筋", 1234.5 },
                new object[] { 2.0, "混凝土", 88.125 },
                new object[] { 3.0, "模板", 10.0 });
            UseIni("[TableBeautiful]\r\n");
            // Run receives the application but no range, so the table is selected first.
            ws.Range["A1:C4"].Select();
            bool succeeded = false;

            // The arguments are the application, a factory for the default config, a callback that
            // sets succeeded, a flag and a caption.
            IniOneStepExcelTableBeautify.Run(App, () => BeautifulTableConfig.CreateDefault(), () => succeeded = true, true, "提示");

            Assert.True(succeeded);
            Assert.Equal("1", IniFunction.getString("TableBeautiful", "Style", "", IniFunction.FileName));
            Excel.Range header = ws.Range["A1:C1"];
            Assert.Equal(13998939.0, Convert.ToDouble((object)header.Interior.Color));
            Assert.Equal(16777215.0, Convert.ToDouble((object)header.Font.Color));
            Assert.Equal(12632256.0, Convert.ToDouble((object)header.Borders.Color));
            Assert.Equal((int)Excel.XlHAlign.xlHAlignCenter, Convert.ToInt32((object)header.HorizontalAlignment));
            Excel.Range body = ws.Range["A2:C4"];
            Assert.Equal(16760576.0, Convert.ToDouble((object)body.Borders[Excel.XlBordersIndex.xlInsideHorizontal].Color));
            Assert.Equal((int)Excel.XlLineStyle.xlContinuous, Convert.ToInt32((object)body.Borders[Excel.XlBordersIndex.xlEdgeBottom].LineStyle));
            Assert.Equal((int)Excel.XlHAlign.xlHAlignRight, Convert.ToInt32((object)ws.Range["C2:C4"].HorizontalAlignment));
            Assert.Equal("#,##0.00", (string)(object)ws.Range["C2:C4"].NumberFormat);
            // The amount cells become a ROUND formula to two places around the original value:
            // 88.125 turns into =ROUND(88.125,2) and shows as 88.13 under #,##0.00.
            Assert.Equal("=ROUND(88.125,2)", (string)(object)ws.Range["C3"].Formula);
            Assert.Equal("88.13", (string)(object)ws.Range["C3"].Text);
            Assert.Equal((int)Excel.XlHAlign.xlHAlignCenter, Convert.ToInt32((object)ws.Range["A2:A4"].HorizontalAlignment));
            Assert.True(Convert.ToDouble((object)ws.Range["C1"].ColumnWidth) != Excel.Worksheet.DefaultColumnWidth);
            // ScreenUpdating is true again once Run has returned.
            Assert.True(App.ScreenUpdating);
        }
    }
}
