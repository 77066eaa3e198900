extern alias MiravikExcel;
using System;
using System.IO;
using System.Linq;
using MiravikExcel::Miravik.Excel.Controls;
using Miravik.Tests.Controls;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.ExcelJobs
{
    /// <summary>IxmeZo jobs 51–57, run behind the licence gate by calling the RFunction worker or posting to the pane.</summary>
    [Collection("MiravikControls")]
    public class Rows51to57Tests
    {
        [Fact]
        public void Row52_MergeAndCenter_JoinsTextIntoOneMergedCell()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "甲", "乙" });
                ws.Range["A1:B1"].Select();

                RFunction.Merge("btnCombinAndCenter");

                Assert.Equal(true, ws.Range["A1:B1"].MergeCells);
                Assert.Equal("甲乙", ControlsUi.V(ws, "A1"));
            }
        }

        [Fact]
        public void Row52_ConbineUnmerge_SplitsAndFillsPieces()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "甲", null }, new object[] { null, null });
                ws.Range["A1:A2"].MergeCells = true;
                ws.Range["A1:A2"].Select();

                RFunction.ConbineUnmerge();

                Assert.NotEqual(true, ws.Range["A1"].MergeCells);
                Assert.Equal("甲", ControlsUi.V(ws, "A1"));
                Assert.Equal("甲", ControlsUi.V(ws, "A2"));
            }
        }

        [Fact]
        public void Row56_CreateFileIndex_ListsChosenFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "row56_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "报表.xlsx"), "x");
            try
            {
                using (var ui = new ControlsUi())
                {
                    Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "数据" });
                    ui.AnswerFolder(dir);

                    RFunction.CreateFileIndex();

                    var index = (Excel.Worksheet)ws.Parent.Worksheets["链接目录工作表"];
                    string text = string.Join("|", Enumerable.Range(3, 2).SelectMany(r => Enumerable.Range(2, 4)
                        .Select(c => Convert.ToString(((Excel.Range)index.Cells[r, c]).Value2))));
                    Assert.Contains("报表.xlsx", text);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Row57_RemoveExcelPassword_UnprotectsActiveOrAllSheets()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0 });
                Excel.Workbook wb = (Excel.Workbook)ws.Parent;
                var second = (Excel.Worksheet)wb.Worksheets.Add(After: ws);
                ws.Protect("");
                second.Protect("");
                ws.Activate();

                RFunction.RemoveExcelPasswordActiveSheetExecute();
                Assert.False(ws.ProtectContents);
                Assert.True(second.ProtectContents);

                RFunction.RemoveExcelPasswordAllSheetsExecute();
                Assert.False(second.ProtectContents);
            }
        }
    }
}
