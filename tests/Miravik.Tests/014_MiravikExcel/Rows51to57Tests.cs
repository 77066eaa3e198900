/*
 * Runs the merge, unmerge, file-index, sheet-password, sheet-manager and workbook-navigator
 * features against a live Excel workbook. Rows51to57Tests selects cells on a fresh sheet from
 * ControlsUi.NewSheet, calls a static RFunction worker directly, and then checks cell values,
 * merge state or protection. Rows51to57PaneTests builds each pane by reflection on its factory
 * method. It sends the pane page-style messages through Rows61to82PaneTests.Post and asserts on
 * the JSON payload that comes back. Each test does its Excel work inside a ControlsUi using block.
 * The shared collection attribute stops xUnit from running these tests in parallel with others in
 * that collection.
 */
extern alias MiravikExcel;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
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
        /// <summary>
        /// Merge acts on the selection, so A1:B1 is selected first. The assert expects the two
        /// texts joined with no separator, so "甲" and "乙" become "甲乙" in A1.
        /// </summary>
        [Fact]
        public void Row52_MergeAndCenter_JoinsTextIntoOneMergedCell()
        {
            using (new ControlsUi())
            {
                // Each object[] argument is one sheet row starting at A1, so this fills A1 and B1.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "甲", "乙" });
                ws.Range["A1:B1"].Select();

                RFunction.Merge("btnCombinAndCenter");

                Assert.Equal(true, ws.Range["A1:B1"].MergeCells);
                Assert.Equal("甲乙", ControlsUi.V(ws, "A1"));
            }
        }

        /// <summary>
        /// Only the top-left cell of the merged block holds text. After ConbineUnmerge, every
        /// former piece (A1 and A2) is expected to hold that same value.
        /// </summary>
        [Fact]
        public void Row52_ConbineUnmerge_SplitsAndFillsPieces()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "甲", null }, new object[] { null, null });
                ws.Range["A1:A2"].MergeCells = true;
                ws.Range["A1:A2"].Select();

                RFunction.ConbineUnmerge();

                // MergeCells returns an object, so NotEqual(true) is used instead of False. It
                // accepts both false and a null result.
                Assert.NotEqual(true, ws.Range["A1"].MergeCells);
                Assert.Equal("甲", ControlsUi.V(ws, "A1"));
                Assert.Equal("甲", ControlsUi.V(ws, "A2"));
            }
        }

        /// <summary>
        /// The folder name gets a 32-character GUID suffix, so repeated runs never share a folder.
        /// It holds a single file whose name the index sheet must list.
        /// </summary>
        [Fact]
        public void Row56_CreateFileIndex_ListsChosenFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "row56_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The content is not a real workbook; only the file name is checked.
            File.WriteAllText(Path.Combine(dir, "报表.xlsx"), "x");
            try
            {
                using (var ui = new ControlsUi())
                {
                    Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "数据" });
                    // The temp folder is handed to ui.AnswerFolder before the worker runs, so the
                    // folder prompt inside CreateFileIndex gets this directory.
                    ui.AnswerFolder(dir);

                    RFunction.CreateFileIndex();

                    // ws.Parent is the workbook. Indexing Worksheets by a name that does not exist
                    // throws a COMException, which fails the test when no index sheet was created.
                    var index = (Excel.Worksheet)ws.Parent.Worksheets["链接目录工作表"];
                    // Scans rows 3–4 and columns 2–5 (B to E), 8 cells in all, joined with '|'.
                    // The test only needs the file name to appear somewhere in that block, not in
                    // one exact cell. Convert.ToString turns empty cells into "".
                    string text = string.Join("|", Enumerable.Range(3, 2).SelectMany(r => Enumerable.Range(2, 4)
                        .Select(c => Convert.ToString(((Excel.Range)index.Cells[r, c]).Value2))));
                    Assert.Contains("报表.xlsx", text);
                }
            }
            finally
            {
                // Runs in finally with recursive delete, so the folder and its file are removed
                // even when an assert fails.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The two steps must run in this order. The assert after the first call checks that only
        /// the active sheet was unprotected; the all-sheets call then has to clear the second one
        /// too.
        /// </summary>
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
                // Worksheets.Add makes the new sheet active, so ws is activated again before the
                // active-sheet worker runs.
                ws.Activate();

                RFunction.RemoveExcelPasswordActiveSheetExecute();
                Assert.False(ws.ProtectContents);
                Assert.True(second.ProtectContents);

                RFunction.RemoveExcelPasswordAllSheetsExecute();
                Assert.False(second.ProtectContents);
            }
        }
    }

    /// <summary>IxmeZo jobs 51, 53, 54: panes, posted to as their pages would.</summary>
    [Collection("MiravikControls")]
    public class Rows51to57PaneTests
    {
        /// <summary>
        /// Forwards to the shared helper, so replies here are matched by id, or by replyType for
        /// pushed messages, exactly as in the other pane tests.
        /// </summary>
        private static JToken Post(Control pane, string action, object payload, string replyType = null) =>
            Rows61to82PaneTests.Post(pane, action, payload, replyType);

        /// <summary>
        /// Finds the pane type by full name in the assembly that holds RFunction, then invokes its
        /// static factory (public or not) with args. If the type or method is missing, GetType or
        /// GetMethod returns null and the chained call throws a NullReferenceException.
        /// </summary>
        private static Control Pane(string type, string factory, params object[] args) =>
            (Control)typeof(RFunction).Assembly.GetType("Miravik.Excel.Controls." + type)
                .GetMethod(factory, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void Row51_MergeContent_MergesKeepingJoinedText()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "甲", "乙" });
                ws.Range["A1:B1"].Select();

                // Because the argument is already an object[], the params array is that array
                // itself: the factory receives one null argument. The options ask for a merge that
                // keeps the texts separated by a space, so A1 is expected to read "甲 乙".
                Post(Pane("MergeControl", "MergeContentUserControl", new object[] { null }), "Merge", new { mergeOption = "1", separatorOption = "Space" });

                Assert.Equal(true, ws.Range["A1:B1"].MergeCells);
                Assert.Equal("甲 乙", ControlsUi.V(ws, "A1"));
            }
        }

        [Fact]
        public void Row51_UnmergeContent_SplitsTextOverThePieces()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "甲 乙" });
                ws.Range["A1:B1"].MergeCells = true;
                ws.Range["A1:B1"].Select();

                // The text "甲 乙" splits on the space in row-first order, so the first piece goes
                // to A1 and the second to B1.
                Post(Pane("MergeControl", "UnmergeContentUserControl"), "Unmerge", new { orderOption = "rowFirst", separatorOption = "Space" });

                Assert.NotEqual(true, ws.Range["A1"].MergeCells);
                Assert.Equal("甲", ControlsUi.V(ws, "A1"));
                Assert.Equal("乙", ControlsUi.V(ws, "B1"));
            }
        }

        [Fact]
        public void Row51_MergeSame_MergesEqualNeighbours()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a" }, new object[] { "a" }, new object[] { "b" });
                ws.Range["A1:A3"].Select();

                // With direction "column", the equal neighbours A1 and A2 become one merged block
                // while A3 ("b") stays single. The completion message must also appear in
                // ui.Messages.
                Post(Pane("MergeControl", "MergeSameUserControl"), "MergeSameCells", new { direction = "column" });

                Assert.Contains("合并相同单元格完成", ui.Messages);
                Assert.Equal(true, ws.Range["A1:A2"].MergeCells);
                Assert.NotEqual(true, ws.Range["A3"].MergeCells);
                Assert.Equal("a", ControlsUi.V(ws, "A1"));
            }
        }
    
        [Fact]
        public void Row53_SheetManager_AddsAndRenamesSheets()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0 });
                Excel.Workbook wb = (Excel.Workbook)ws.Parent;
                int before = wb.Worksheets.Count;
                Control pane = Pane("SheetManager", "GetSheetManager");

                // A count of 0 is answered with an error message and adds nothing, so the count in
                // before still holds for the next check.
                JToken refused = Post(pane, "AddSheets", new { method = "number", position = "back", count = 0 });
                Assert.Equal("新增数量必须大于0", (string)refused["message"]);

                Post(pane, "AddSheets", new { method = "number", position = "back", count = 2 });
                Assert.Equal(before + 2, wb.Worksheets.Count);

                // Renames the sheet range 1..1 with a prefix. StartsWith is used because the old
                // name follows the prefix.
                Post(pane, "RenameSheets", new { startIndex = 1, endIndex = 1, method = "input", newName = "汇总_", namingMethod = "prefix" });
                Assert.StartsWith("汇总_", ((Excel.Worksheet)wb.Worksheets[1]).Name);
            }
        }
    
        [Fact]
        public void Row54_WorkbookNavigator_ListsSheetsAndActivatesOne()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet first = ControlsUi.NewSheet(new object[] { 1.0 });
                Excel.Workbook wb = (Excel.Workbook)first.Parent;
                var second = (Excel.Worksheet)wb.Worksheets.Add(After: first);
                second.Name = "导航目标";
                first.Activate();
                Control pane = MiravikExcel::Miravik.Excel.Component.ExcelWebPageHelper.WorkbookNavigatorUserControl();

                // The workbook list arrives as a pushed message of type WorkbooksDataResponse with
                // no id, so replyType is given. The ids in that push are then fed back into
                // ActivateWorksheet.
                JToken data = Post(pane, "GetWorkbooks", new { }, "WorkbooksDataResponse");
                // First throws InvalidOperationException when no entry matches, which fails the
                // test if the workbook or sheet is not listed.
                JToken book = data["workbooks"].First(b => (string)b["name"] == wb.Name);
                JToken sheet = book["worksheets"].First(w => (string)w["name"] == "导航目标");

                JToken reply = Post(pane, "ActivateWorksheet", new { workbookId = (string)book["id"], worksheetId = (string)sheet["id"] });

                // This reply uses the capitalised key "Success". JToken indexing is
                // case-sensitive, so the lowercase key used by other panes would not find it here.
                Assert.True((bool)reply["Success"]);
                Assert.Equal("导航目标", ((Excel.Worksheet)ControlsUi.App.ActiveSheet).Name);
            }
        }
    }
}
