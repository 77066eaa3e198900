/*
 * Checks PrintComponent's page-aware printing through the print jobs the application records in
 * PrintLog. Each test notes the log's length first, because the application is shared and earlier
 * tests leave jobs in it.
 */
using System.Linq;
using Miravik.Controls;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.Controls
{
    /// <summary>Job 34: 打印 (014 RFunction.8 → PrintComponent); the stand-in Excel records print jobs.</summary>
    [Collection("MiravikControls")]
    public class PrintComponentTests
    {
        /// <summary>
        /// Ninety filled rows with breaks before rows 31 and 61 give three pages: rows 1–30, 31–60
        /// and 61–90.
        /// </summary>
        private static Excel.Worksheet ThreePages()
        {
            Excel.Worksheet ws = ControlsUi.NewSheet();
            ((Excel.Range)ws.Range["A1:A90"]).Value2 = 1.0;
            ws.HPageBreaks.Add(ws.Range["A31"]);
            ws.HPageBreaks.Add(ws.Range["A61"]);
            return ws;
        }

        /// <summary>
        /// A45 lies in rows 31–60, so the prompt names page 2 and the single new job prints pages 2
        /// to 2, one copy.
        /// </summary>
        [Fact]
        public void PrintCurrentPage_PrintsThePageOfTheActiveCell()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ThreePages();
                ws.Range["A45"].Select();
                int printed = ControlsUi.App.PrintLog.Count;

                new PrintComponent(ControlsUi.App).PrintCurrentPage();

                Assert.Equal("当前单元格在本工作表中处于\n第2页\n是否打印当前页？", ui.Messages.Single());
                Assert.EndsWith("页 2-2 份数 1", ControlsUi.App.PrintLog.Skip(printed).Single());
            }
        }

        /// <summary>
        /// Odd pages 1 and 3 print first, then the paper prompt, then page 2; the substring keeps
        /// the five characters from "页", such as "页 1-1".
        /// </summary>
        [Fact]
        public void ManualDoubleSidedPrint_PrintsOddPagesThenEvenPages()
        {
            using (var ui = new ControlsUi())
            {
                ThreePages();
                int printed = ControlsUi.App.PrintLog.Count;

                new PrintComponent(ControlsUi.App).ManualDoubleSidedPrint();

                Assert.Equal(new[] { "页 1-1", "页 3-3", "页 2-2" },
                    ControlsUi.App.PrintLog.Skip(printed).Select(job => job.Substring(job.IndexOf('页'), 5)));
                Assert.Contains("请将打印纸反向装入打印机中\n开始打印另一面!", ui.Messages);
            }
        }
    }
}
