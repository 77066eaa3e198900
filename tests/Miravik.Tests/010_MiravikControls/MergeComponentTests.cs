/*
 * Runs three MergeComponent commands on the selection of a new sheet and checks merged areas and
 * values: summing numeric rows, merging runs of equal cells, and refusing a protected sheet. Each
 * test opens a ControlsUi so any message box the command shows is recorded and confirmed.
 */
using Miravik.Controls;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.Controls
{
    /// <summary>Job 33: 合并单元格 (014 MergeControl → MergeComponent).</summary>
    [Collection("MiravikControls")]
    public class MergeComponentTests
    {
        /// <summary>
        /// A row whose cells all read as numbers, the string "5" included, is summed into its
        /// merged first cell (1 + 2 = 3, 4 + 5 = 9); the row holding "x" is left unmerged.
        /// </summary>
        [Fact]
        public void ConbinByRowDataAdd_SumsNumericRows_LeavesRowsWithText()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(
                    new object[] { 1.0, 2.0 },
                    new object[] { "x", 3.0 },
                    new object[] { 4.0, "5" });
                ws.Range["A1:B3"].Select();

                new MergeComponent(ControlsUi.App).ConbinByRowDataAdd();

                Assert.Equal(3.0, ControlsUi.V(ws, "A1"));
                Assert.True((bool)ws.Range["A1"].MergeCells);
                Assert.Equal("x", ControlsUi.V(ws, "A2"));
                Assert.False((bool)ws.Range["A2"].MergeCells);
                Assert.Equal(9.0, ControlsUi.V(ws, "A3"));
            }
        }

        /// <summary>
        /// Each run of adjacent equal values becomes one merge area, so A2 and A4 report their
        /// whole run.
        /// </summary>
        [Fact]
        public void ConbinSameCell_MergesRunsOfEqualNeighbours()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "甲" }, new object[] { "甲" }, new object[] { "乙" }, new object[] { "乙" }, new object[] { "乙" });
                ws.Range["A1:A5"].Select();

                new MergeComponent(ControlsUi.App).ConbinSameCell();

                Assert.Equal("$A$1:$A$2", ws.Range["A2"].MergeArea.get_Address());
                Assert.Equal("$A$3:$A$5", ws.Range["A4"].MergeArea.get_Address());
            }
        }

        [Fact]
        public void ProtectedSheet_IsRefused()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a", "b" });
                ws.Range["A1:B1"].Select();
                // On a protected sheet the command must show its message and leave A1 unmerged and
                // B1's value in place.
                ws.Protect();

                new MergeComponent(ControlsUi.App).UnionAndCenter();

                Assert.Contains("工作表已保护,本程序拒绝执行！", ui.Messages);
                Assert.False((bool)ws.Range["A1"].MergeCells);
                Assert.Equal("b", ControlsUi.V(ws, "B1"));
            }
        }
    }
}
