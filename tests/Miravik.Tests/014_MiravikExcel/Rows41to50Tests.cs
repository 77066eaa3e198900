/*
 * Tests worksheet jobs 41 to 50 in two classes. The direct class calls RFunction methods on a
 * prepared sheet and checks the cells and the single message each call shows. Input boxes are
 * answered in advance with AnswerInputBox. The pane class runs every fact body on one shared STA
 * thread, prepared like the add-in's Excel thread and fed through a blocking queue. A fact's body
 * is handed to that thread, the caller blocks until it finishes, and any exception is rethrown on
 * the caller with its original stack. Panes come from public factories, or, for non-public types,
 * from a factory method found by reflection.
 */
extern alias MiravikExcel;
using System;
using System.Linq;
using MiravikExcel::Miravik.Excel.Controls;
using Miravik.Tests.Controls;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.ExcelJobs
{
    /// <summary>IxmeZo jobs 41–50, direct actions, run behind the licence gate by calling the RFunction worker.</summary>
    [Collection("MiravikControls")]
    public class Rows41to50DirectTests
    {
        [Fact]
        public void Row44_MoveCurrentSheetDataToB2_InsertsARowAndAColumn()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "名称", "数量" }, new object[] { "甲", 3.0 });

                // The data moves one row down and one column right: A1 ends empty, the header goes
                // to B2, and the 3 moves from B2 to C3.
                RFunction.MoveCurrentSheetDataToB2();

                Assert.Null(ControlsUi.V(ws, "A1"));
                Assert.Equal("名称", ControlsUi.V(ws, "B2"));
                Assert.Equal(3.0, ControlsUi.V(ws, "C3"));
                Assert.Equal("已将当前工作表数据整体移动到 B2 起始位置。", ui.Messages.Single());
            }
        }

        [Fact]
        public void Row44_MoveCurrentSheetDataToB2_SkipsDataNotStartingAtA1()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet();
                // The only value is x at C3, so the data does not start at A1.
                ControlsUi.Fill(ws, 3, 3, new object[] { "x" });

                RFunction.MoveCurrentSheetDataToB2();

                // The data stays where it was, and the message gives the reason.
                Assert.Equal("x", ControlsUi.V(ws, "C3"));
                Assert.StartsWith("当前工作表数据不是从 A1 开始", ui.Messages.Single());
            }
        }

        [Fact]
        public void Row45_ShowBatchAddData_FillsBlanksFromTheRowAbove()
        {
            using (var ui = new ControlsUi())
            {
                // A2 and B3 are the blanks inside the selected range.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "甲", 1.0 }, new object[] { null, 2.0 }, new object[] { "乙", null });
                ws.Range["A1:B3"].Select();

                RFunction.ShowBatchAddData();

                // Each blank takes the value above it (A2 gets the first row's text and B3 gets
                // 2.0), which is where the count of 2 in the message comes from.
                Assert.Equal("甲", ControlsUi.V(ws, "A2"));
                Assert.Equal(2.0, ControlsUi.V(ws, "B3"));
                Assert.Equal("乙", ControlsUi.V(ws, "A3"));
                Assert.Equal("批量增加数据完成，已填充 2 个空白单元格。", ui.Messages.Single());
            }
        }

        [Fact]
        public void Row47_MoveWholeLine_MovesTheSelectedRowUp()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a", 1.0 }, new object[] { "b", 2.0 }, new object[] { "c", 3.0 });
                ws.Range["A2:B2"].Select();

                RFunction.MoveWholeLine("up");

                // Moving row 2 up swaps it with row 1, and row 3 is not touched.
                Assert.Equal("b", ControlsUi.V(ws, "A1"));
                Assert.Equal(2.0, ControlsUi.V(ws, "B1"));
                Assert.Equal("a", ControlsUi.V(ws, "A2"));
                Assert.Equal("c", ControlsUi.V(ws, "A3"));
            }
        }

        [Fact]
        public void Row47_MoveWholeLine_RefusesUpFromTheFirstRow()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a" }, new object[] { "b" });
                ws.Range["A1"].Select();

                RFunction.MoveWholeLine("up");

                // A selection already in row 1 cannot move up, so the data stays as it was and the
                // message explains why.
                Assert.Equal("a", ControlsUi.V(ws, "A1"));
                Assert.Equal("当前选区已在第一行，无法继续上移。", ui.Messages.Single());
            }
        }

        [Fact]
        public void Row46_GetDeleteRow_DeletesRowsWhoseFirstColumnContainsTheValue()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "保留1", 1.0 }, new object[] { "删除2", 2.0 }, new object[] { "保留3", 3.0 });
                ws.Range["A1:B3"].Select();
                // Two answers are supplied in order; the second is the text that the first column
                // is searched for.
                ui.AnswerInputBox("5");
                ui.AnswerInputBox("删除");

                RFunction.GetDeleteRow();

                Assert.Equal("保留1", ControlsUi.V(ws, "A1"));
                // The deleted row 2 closes up: row 3 moves to row 2, and A3 ends empty.
                Assert.Equal("保留3", ControlsUi.V(ws, "A2"));
                Assert.Equal(3.0, ControlsUi.V(ws, "B2"));
                Assert.Null(ControlsUi.V(ws, "A3"));
                Assert.Equal("执行成功，共删除 1 行", ui.Messages.Single());
            }
        }
    }
}

namespace Miravik.Tests.ExcelJobs
{
    using System.Reflection;
    using System.Windows.Forms;
    using MiravikExcel::Miravik.Excel.Component;
    using Newtonsoft.Json.Linq;

    /// <summary>IxmeZo jobs 41–50, pane rows: the page's message is posted to the pane the factory creates.</summary>
    [Collection("MiravikControls")]
    public class Rows41to50PaneTests
    {
        /// <summary>
        /// Being static, the field starts the thread once for the class, and every fact in it
        /// shares that thread.
        /// </summary>
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> ExcelThreadWork = StartExcelThread();

        /// <summary>
        /// Excel's STA thread as ThisAddIn sets it up (ExcelStaDispatcher, the undo manager's
        /// application); the pane tests run there, so the workers' Excel-thread calls run inline.
        /// </summary>
        private static System.Collections.Concurrent.BlockingCollection<Action> StartExcelThread()
        {
            // The queue outlives every fact, and the thread blocks on it whenever no work is
            // waiting.
            var work = new System.Collections.Concurrent.BlockingCollection<Action>();
            var thread = new System.Threading.Thread(() =>
            {
                // Both setup calls run on the new thread before it takes any work, so that thread
                // is the one they are prepared with.
                Miravik.Common.ExcelStaDispatcher.Initialize(ControlsUi.App);
                Miravik.Mix.Common.UnDoManager.PrepareNativeUndoBridge(ControlsUi.App);
                foreach (Action body in work.GetConsumingEnumerable()) body();
            }) { IsBackground = true };
            // The apartment state can only be set before Start, so it is set here.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            return work;
        }

        private static void OnExcelThread(Action body)
        {
            // The wrapped body records any exception in failure, and finally always sets done so
            // the caller never waits forever on a failed body.
            Exception failure = null;
            var done = new System.Threading.ManualResetEventSlim();
            ExcelThreadWork.Add(() => { try { body(); } catch (Exception ex) { failure = ex; } finally { done.Set(); } });
            // Blocks the calling test thread until the body has finished on the STA thread.
            done.Wait();
            // ExceptionDispatchInfo rethrows the exception with the stack it had on the STA
            // thread, so a failed assertion is reported as it happened.
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Finds the type in the RFunction assembly by full name and calls its static factory,
        /// public or not, with no arguments. If either name fails to match, a null lookup result
        /// makes the call throw.
        /// </summary>
        private static UserControl Internal(string typeName, string factory) =>
            (UserControl)typeof(RFunction).Assembly.GetType(typeName)
                .GetMethod(factory, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, null);

        [Fact]
        public void Row41_SlashHeader_Apply_WritesBothTitlesAndTheDiagonal() => OnExcelThread(() =>
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet();
                ws.Range["A1"].Select();

                // Style 0 and a line height of 9 are sent along with the two titles for the header
                // cell.
                Rows61to82PaneTests.Post(Internal("Miravik.Excel.Controls.SlashTableHeaderCreator", "GetSlashTableHeaderCreator"), "Apply",
                    new { style = 0, lineHeight = 9, title1 = "科目", title2 = "月份" });

                string text = (string)ControlsUi.V(ws, "A1");
                // The cell text must contain the first title and end with the second, and a
                // continuous down-diagonal border must split the cell.
                Assert.Contains("科目", text);
                Assert.EndsWith("月份", text);
                Assert.Equal((int)Excel.XlLineStyle.xlContinuous, Convert.ToInt32(ws.Range["A1"].Borders[Excel.XlBordersIndex.xlDiagonalDown].LineStyle));
            }
        });

        [Fact]
        public void Row42_RowHeightAdjustment_Increase_AddsTheStepToEachRow() => OnExcelThread(() =>
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a" }, new object[] { "b" });
                // Both rows start at height 15.
                ws.Range["A1:A2"].RowHeight = 15;
                ws.Range["A1:A2"].Select();

                JToken reply = Rows61to82PaneTests.Post(ExcelWebPageHelper.RowHeightAdjustmentUserControl(), "IncreaseLineHeight", new { height = 5 });

                Assert.True((bool)reply["success"], (string)reply["error"]);
                // The step of 5 is added to each row, so 15 becomes 20 for both.
                Assert.Equal(20.0, Convert.ToDouble(ws.Range["A1"].RowHeight));
                Assert.Equal(20.0, Convert.ToDouble(ws.Range["A2"].RowHeight));
            }
        });

        [Fact]
        public void Row43_RangeSizeClone_ExecuteCloneSize_CopiesColumnWidths() => OnExcelThread(() =>
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a", "b", null, "c", "d" });
                ws.Range["A1"].ColumnWidth = 20;
                ws.Range["B1"].ColumnWidth = 5;
                // The pane works in column-width mode, and each capture reads whatever is selected
                // at that moment, so the selection is set just before each capture.
                UserControl pane = RangeSizeCloneHelper.RangeSizeCloneUserControl("columnWidth");

                ws.Range["A1:B1"].Select();
                Rows61to82PaneTests.Post(pane, "CaptureSourceRange", new { mode = "columnWidth" });
                ws.Range["D1:E1"].Select();
                Rows61to82PaneTests.Post(pane, "CaptureTargetRange", new { mode = "columnWidth" });
                JToken reply = Rows61to82PaneTests.Post(pane, "ExecuteCloneSize", new { mode = "columnWidth" });

                Assert.True((bool)reply["success"], (string)reply["message"]);
                // Widths are copied position by position: A to D becomes 20 and B to E becomes 5.
                Assert.Equal(20.0, Convert.ToDouble(ws.Range["D1"].ColumnWidth));
                Assert.Equal(5.0, Convert.ToDouble(ws.Range["E1"].ColumnWidth));
            }
        });

        [Fact]
        public void Row45_RowAdder_AddRows_InsertsBlankRowsBelowEachRow() => OnExcelThread(() =>
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a" }, new object[] { "b" });
                ws.Range["A1:A2"].Select();

                // Two blank rows go below each selected row, so the column reads a, blank, blank,
                // b.
                JToken reply = Rows61to82PaneTests.Post(ExcelWebPageHelper.RowAdderUserControl(), "AddRows", new { rowCount = 2, position = "below" });

                Assert.True((bool)reply["success"], (string)reply["message"]);
                Assert.Equal("a", ControlsUi.V(ws, "A1"));
                Assert.Null(ControlsUi.V(ws, "A2"));
                Assert.Null(ControlsUi.V(ws, "A3"));
                Assert.Equal("b", ControlsUi.V(ws, "A4"));
            }
        });

        [Fact]
        public void Row45_RowAdder_AddRows_RefusesMoreThan100Rows() => OnExcelThread(() =>
        {
            using (new ControlsUi())
            {
                ControlsUi.NewSheet(new object[] { "a" }).Range["A1"].Select();

                // 101 is one more than the allowed maximum of 100.
                JToken reply = Rows61to82PaneTests.Post(ExcelWebPageHelper.RowAdderUserControl(), "AddRows", new { rowCount = 101, position = "below" });

                Assert.False((bool)reply["success"]);
                Assert.Equal("插入行数必须在0-100之间", (string)reply["message"]);
            }
        });
        [Fact]
        public void Row48_InsertRowsCols_GenerateSheet_RepeatsTheHeaderEveryTwoRows() => OnExcelThread(() =>
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "姓名" }, new object[] { "甲" }, new object[] { "乙" }, new object[] { "丙" });
                UserControl pane = ExcelWebPageHelper.ExcelInsertRowsColsUserControl();
                ws.Range["A1"].Select();
                // GetHeaderRange and GetTableRange take the current selection, so A1 and then
                // A2:A4 are selected first.
                Rows61to82PaneTests.Post(pane, "GetHeaderRange", new { });
                ws.Range["A2:A4"].Select();
                Rows61to82PaneTests.Post(pane, "GetTableRange", new { });

                // With an interval of 2, the header is repeated before every two data rows, giving
                // header, 甲, 乙, header, 丙 on a new sheet.
                JToken reply = Rows61to82PaneTests.Post(pane, "GenerateSheet", new { mode = "row", interval = 2 });

                Assert.True((bool)reply["success"], (string)reply["message"]);
                // ws.Parent is the workbook, and the new sheet is found by the name the reply
                // reports.
                var added = (Excel.Worksheet)ws.Parent.Worksheets[(string)reply["sheetName"]];
                Assert.Equal(new object[] { "姓名", "甲", "乙", "姓名", "丙" },
                    Enumerable.Range(1, 5).Select(r => ControlsUi.V(added, "A" + r)).ToArray());
            }
        });

        [Fact]
        public void Row49_SmartTextNumbering_FillNumber_PutsCircledNumbersBeforeTheTexts() => OnExcelThread(() =>
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "苹果" }, new object[] { "香蕉" });
                ws.Range["A1:A2"].Select();

                // The circled numbers are written with no space after them, because
                // addSpaceAfterNumber is false.
                Rows61to82PaneTests.Post(MiravikExcel::Miravik.Excel.Controls.SmartTextNumberingUserControl.CreateControl(), "fillNumber",
                    new { num = "1", data = "7", interval = 1, addSpaceAfterNumber = false });

                Assert.Equal("①苹果", ControlsUi.V(ws, "A1"));
                Assert.Equal("②香蕉", ControlsUi.V(ws, "A2"));
            }
        });

        [Fact]
        public void Row50_NumberTextGenerate_FillNumber_WritesSerialTextsDown() => OnExcelThread(() =>
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a", null, "x" }, new object[] { "b", null, "y" }, new object[] { "c", null, "z" });
                ws.Range["B1:B3"].Select();

                // The pane comes from a non-public factory; the columns on both sides of B hold
                // text, while B1:B3 is blank and selected.
                JToken reply = Rows61to82PaneTests.Post(Internal("Miravik.Excel.Controls.NumberTextGenerate", "GetNumberTextGenerate"), "fillNumber",
                    new { num = "2", data = "6", prefix = "第", suffix = "" });

                // This reply uses the keys Success and Message, with capital letters, unlike the
                // other panes.
                Assert.True((bool)reply["Success"], (string)reply["Message"]);
                // Counting starts at 2 with the prefix 第, and each text ends with 、, so the column
                // reads 第2、, 第3、, 第4、.
                Assert.Equal(new object[] { "第2、", "第3、", "第4、" }, new[] { "B1", "B2", "B3" }.Select(a => ControlsUi.V(ws, a)).ToArray());
            }
        });
    }
}
