/*
 * Tests worksheet jobs 21 to 40 in two classes that share the MiravikControls collection, so xUnit
 * runs them one after another with the other classes of that collection. In the direct class, each
 * fact builds a sheet with ControlsUi.NewSheet, usually selects a range, calls one RFunction
 * method, and checks the cells, number format or the single message that is left. In the pane
 * class, each fact creates a pane from an ExcelWebPageHelper factory and posts a named page action
 * with an anonymous payload through Rows61to82PaneTests.Post. It then checks both the reply and
 * the sheet. Every fact wraps its work in a ControlsUi, which is disposed when the fact ends.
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
    /// <summary>IxmeZo jobs 21–40, direct actions, run behind the licence gate by calling the RFunction worker.</summary>
    [Collection("MiravikControls")]
    public class Rows21to40DirectTests
    {
        [Fact]
        public void Row22_ClearNonNumeric_KeepsOnlyNumbers()
        {
            using (new ControlsUi())
            {
                // A 2x2 grid with numbers on the diagonal and text everywhere else.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.5, "abc" }, new object[] { "x", 7.0 });
                ws.Range["A1:B2"].Select();

                // Works on the selection: the text cells B1 and A2 are cleared, while the numbers
                // 1.5 and 7 stay where they are.
                RFunction.ClearNonNumeric();

                Assert.Equal(1.5, ControlsUi.V(ws, "A1"));
                Assert.Null(ControlsUi.V(ws, "B1"));
                Assert.Null(ControlsUi.V(ws, "A2"));
                Assert.Equal(7.0, ControlsUi.V(ws, "B2"));
            }
        }

        [Fact]
        public void Row22_ClearAltEnter_RemovesLineBreaks()
        {
            using (new ControlsUi())
            {
                // "\n" is the in-cell line break that Alt+Enter types; B1 holds a number, so the
                // job has a non-text cell to leave alone.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "甲\n乙", 3.0 });
                ws.Range["A1:B1"].Select();

                RFunction.ClearAltEnter();

                Assert.Equal("甲乙", ControlsUi.V(ws, "A1"));
                Assert.Equal(3.0, ControlsUi.V(ws, "B1"));
            }
        }

        [Fact]
        public void Row22_ClearBlankRowInRange_RemovesEmptyLinesInsideCells()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "甲\n\n乙", "丙" });
                ws.Range["A1:B1"].Select();

                RFunction.ClearBlankRowInRange();

                // Only the empty line between the two characters goes; the single break that
                // separates them stays.
                Assert.Equal("甲\n乙", ControlsUi.V(ws, "A1"));
                Assert.Equal("丙", ControlsUi.V(ws, "B1"));
            }
        }

        [Fact]
        public void Row23_RunAllModulesTest_RoundsAndMarksCells()
        {
            using (new ControlsUi())
            {
                // A1 holds a zero and B1 a fraction with five decimals.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 0.0, 1.23456 });
                ws.Range["A1:B1"].Select();

                RFunction.RunAllModulesTest();

                // Only empty/zero cells are worked on: A1 is marked bold, B1 keeps its value and font.
                Assert.Equal(true, ws.Range["A1"].Font.Bold);
                // B1 keeps its full five decimals.
                Assert.Equal(1.23456, ControlsUi.V(ws, "B1"));
                Assert.NotEqual(true, ws.Range["B1"].Font.Bold);
            }
        }

        [Fact]
        public void Row27_TransposeRange_TurnsRowsIntoColumns()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0, 2.0, 3.0 });
                ws.Range["A1:C1"].Select();
                // E1 is supplied as the input box answer, and the transposed output starts there.
                ui.AnswerInputBox("E1");

                RFunction.TransposeRange();

                // The 1x3 row A1:C1 comes out as the 3x1 column E1:E3.
                Assert.Equal(1.0, ControlsUi.V(ws, "E1"));
                Assert.Equal(2.0, ControlsUi.V(ws, "E2"));
                Assert.Equal(3.0, ControlsUi.V(ws, "E3"));
            }
        }

        [Fact]
        public void Row32_ProcessCeil_RoundsUpToTwoDecimals()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.231, -1.239 });

                // ProcessCeil takes the number of decimals and an address string, so no selection
                // is needed.
                RFunction.ProcessCeil(2, "A1:B1");

                // Rounding 1.231 up at two decimals gives 1.24; the precision of 6 decimal places
                // absorbs floating-point error.
                Assert.Equal(1.24, Convert.ToDouble(ControlsUi.V(ws, "A1")), 6);
            }
        }

        [Fact]
        public void Row35_TextToNumber_ConvertsNumericText()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "12.5", "abc" });
                ws.Range["A1:B1"].Select();

                RFunction.TextToNumber();

                // The numeric text "12.5" becomes the number 12.5, while "abc" is left as text.
                Assert.Equal(12.5, ControlsUi.V(ws, "A1"));
                Assert.Equal("abc", ControlsUi.V(ws, "B1"));
            }
        }

        [Fact]
        public void Row35_NumberToText_ConvertsNumbers()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 42.0, 1.5 });
                ws.Range["A1:B1"].Select();

                RFunction.NumberToText();

                // The whole number 42 becomes "42" rather than "42.0"; the cast with as yields
                // null if the cell still holds a number, so the assertion fails in that case.
                Assert.Equal("42", ControlsUi.V(ws, "A1") as string);
                Assert.Equal("1.5", ControlsUi.V(ws, "B1") as string);
            }
        }
            [Fact]
        public void Row35_FormatAsWan_ShowsNumbersIn10k()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 123456.0, "abc" });
                ws.Range["A1:B1"].Select();

                RFunction.FormatAsWan();

                // In this format, the trailing comma divides the shown value by 1000 and the
                // literal dot falls before the last digit. So 123456 displays as 12.3万.
                Assert.Equal("0!.0,\"万\"", (string)ws.Range["A1"].NumberFormat);
                // Only the display changes: the stored value stays 123456.
                Assert.Equal(123456.0, ControlsUi.V(ws, "A1"));
            }
        }

        [Fact]
        public void Row27_TransposeRange_RefusesASingleCell()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0 });
                ws.Range["A1"].Select();

                RFunction.TransposeRange();

                // A single cell is refused with exactly one message, and no input box answer is
                // supplied.
                Assert.Equal("请选择多个单元格进行转置操作！", ui.Messages.Single());
            }
        }
    }
}

namespace Miravik.Tests.ExcelJobs
{
    using MiravikExcel::Miravik.Excel.Component;
    using Miravik.Mix;
    using Newtonsoft.Json.Linq;

    /// <summary>IxmeZo jobs 21–40, pane rows: the page's message is posted to the pane the factory creates.</summary>
    [Collection("MiravikControls")]
    public class Rows21to40PaneTests
    {
        [Fact]
        public void Row40_RowColumnChange_ExecuteTranspose_WritesTheTransposedValues()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0, 2.0, 3.0 });
                ui.AnswerInputBox("E1");

                // The pane takes its source from mergeRange and its target from the input box
                // answer, and it writes the row out as a column from E1 down.
                JToken reply = Rows61to82PaneTests.Post(ExcelWebPageHelper.RowColumnChangeUserControl(), "ExecuteTranspose",
                    new { mergeRange = "A1:C1", transposeType = "行列转置", preserveOption = "仅保留数值" }, "TransposeResponse");

                Assert.True((bool)reply["success"], (string)reply["message"]);
                Assert.Equal(1.0, ControlsUi.V(ws, "E1"));
                Assert.Equal(2.0, ControlsUi.V(ws, "E2"));
                Assert.Equal(3.0, ControlsUi.V(ws, "E3"));
            }
        }

        [Fact]
        public void Row40_RowColumnChange_ExecuteTranspose_RefusesAnEmptyRange()
        {
            using (new ControlsUi())
            {
                ControlsUi.NewSheet(new object[] { 1.0 });

                JToken reply = Rows61to82PaneTests.Post(ExcelWebPageHelper.RowColumnChangeUserControl(), "ExecuteTranspose",
                    new { mergeRange = "", transposeType = "行列转置", preserveOption = "仅保留数值" }, "TransposeResponse");

                // An empty mergeRange is refused in the reply itself, with a message asking for a
                // range to be chosen first.
                Assert.False((bool)reply["success"]);
                Assert.Equal("请先选择待转置区域", (string)reply["message"]);
            }
        }
            [Fact]
        public void Row38_DataSort_ExecuteSort_SortsEachColumnDescending()
        {
            using (new ControlsUi())
            {
                // Column A holds 1, 3, 2 and column B holds 5, 4, 6.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0, 5.0 }, new object[] { 3.0, 4.0 }, new object[] { 2.0, 6.0 });

                // Sorting within each column, in descending numeric order, turns A into 3, 2, 1
                // and B into 6, 5, 4.
                Rows61to82PaneTests.Post(ExcelWebPageHelper.DataSortUserControl(), "ExecuteSort",
                    new { mergeRange = "A1:B3", sortCategory = "列内排序", sortMethod = "数值", sortOrder = "降序" });

                Assert.Equal(3.0, ControlsUi.V(ws, "A1"));
                Assert.Equal(2.0, ControlsUi.V(ws, "A2"));
                Assert.Equal(1.0, ControlsUi.V(ws, "A3"));
                Assert.Equal(6.0, ControlsUi.V(ws, "B1"));
                Assert.Equal(4.0, ControlsUi.V(ws, "B3"));
            }
        }
            [Fact]
        public void Row37_RangeSort_PageActions_SelectColumnThenExecuteSort()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "x", 3.0 }, new object[] { "y", 1.0 }, new object[] { "z", 2.0 });
                ws.Range["B1:B3"].Select();
                var pane = ExcelWebPageHelper.RangeSortUserControl();

                // The reply to SelectColumn carries the column letter of the current selection
                // B1:B3, and that letter is fed straight into ExecuteSort.
                JToken column = Rows61to82PaneTests.Post(pane, "SelectColumn", new { });
                JToken reply = Rows61to82PaneTests.Post(pane, "ExecuteSort",
                    new { sortRange = "A1:B3", sortColumn = (string)column["columnLetter"], sortType = "number", sortOrder = "descending" });

                Assert.True((bool)reply["success"], (string)reply["message"]);
                // Sorting A1:B3 by column B in descending order gives the rows 3, 2, 1, so column
                // A becomes x, z, y.
                Assert.Equal(new object[] { "x", "z", "y" }, new[] { "A1", "A2", "A3" }.Select(a => ControlsUi.V(ws, a)));
            }
        }
            [Fact]
        public void Row37_RangeSort_Sort_OrdersRowsByTheChosenColumn()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "x", 3.0 }, new object[] { "y", 1.0 }, new object[] { "z", 2.0 });

                // The action named "sort" replies with a bare boolean, unlike ExecuteSort, which
                // replies with an object holding success.
                JToken reply = Rows61to82PaneTests.Post(ExcelWebPageHelper.RangeSortUserControl(), "sort",
                    new { sortRange = "A1:B3", sortColumn = "B", sortType = "number", sortOrder = "ascending" });

                Assert.Equal(true, (bool)reply);
                // In ascending order of B (1, 2, 3), the rows come out as y, z, x.
                Assert.Equal("y", ControlsUi.V(ws, "A1"));
                Assert.Equal("z", ControlsUi.V(ws, "A2"));
                Assert.Equal("x", ControlsUi.V(ws, "A3"));
                Assert.Equal(3.0, ControlsUi.V(ws, "B3"));
            }
        }
            [Fact]
        public void Row37_RangeSort_ExecuteSort_MovesMergedBlockWithoutHidingRows()
        {
            using (new ControlsUi())
            {
                // Row 1 is a header outside the sort range; A2:A3 is merged into one region with
                // two amounts, 50 and 70.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "区域", "金额" }, new object[] { "华东", 50.0 }, new object[] { null, 70.0 },
                    new object[] { "华南", 200.0 }, new object[] { "西北", 10.0 });
                ws.Range["A2:A3"].Merge();

                // Sorting by row count in ascending order puts the two one-row regions first, in
                // their original order, and the two-row merged block last.
                JToken reply = Rows61to82PaneTests.Post(ExcelWebPageHelper.RangeSortUserControl(), "ExecuteSort",
                    new { sortRange = "A2:B5", sortColumn = "A", sortType = "rowCount", sortOrder = "ascending" });

                Assert.True((bool)reply["success"], (string)reply["message"]);
                Assert.Equal(new object[] { "华南", 200.0, "西北", 10.0, "华东", 50.0, 70.0 },
                    new[] { "A2", "B2", "A3", "B3", "A4", "B4", "B5" }.Select(a => ControlsUi.V(ws, a)));
                // The merge moves with its block: A2:A3 is no longer merged, and A4:A5 now is.
                Assert.Equal(false, ws.Range["A2:A3"].MergeCells);
                Assert.Equal("$A$4:$A$5", ws.Range["A4"].MergeArea.Address);
            }
        }
            [Fact]
        public void Row21_ZeroValueOps_DeleteZero_ClearsNumericZeros()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 0.0, 5.0 }, new object[] { "a", 0.0 });
                ws.Range["A1:B2"].Select();

                // selectedTypesArr is a JSON array inside a string, and the single type it picks
                // covers numeric zeros only.
                Rows61to82PaneTests.Post(ExcelWebPageHelper.DeleteZeroUserControl(), "DeleteZero",
                    new { selectedTypesArr = "[\"数值为 0\"]" });

                Assert.Null(ControlsUi.V(ws, "A1"));
                Assert.Null(ControlsUi.V(ws, "B2"));
                // Nonzero numbers and text are kept.
                Assert.Equal(5.0, ControlsUi.V(ws, "B1"));
                Assert.Equal("a", ControlsUi.V(ws, "A2"));
            }
        }
    }
}
