/*
 * Tests the text and number tools in two groups. The first covers direct RFunction actions that
 * work on the current selection and report through a message box or the clipboard. The second
 * covers pane tools: a page message is posted to the control a factory builds, and both the JSON
 * reply and the changed cells are checked. Each test starts from a new ControlsUi sheet and
 * selects its range first, because the tools read the selection. Factories that are not public are
 * invoked through reflection with a null section argument. Panes that announce an auto-detected
 * range are waited on, so their notice is consumed by the test that opened them.
 */
extern alias MiravikExcel;
using System;
using System.Linq;
using System.Windows.Forms;
using MiravikExcel::Miravik.Excel.Controls;
using Miravik.Tests.Controls;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.ExcelJobs
{
    /// <summary>IxmeZo jobs 24–39 (text and number tools), direct actions run behind the licence gate.</summary>
    [Collection("MiravikControls")]
    public class RowsTextNumberDirectTests
    {
        [Fact]
        public void Row33_SelectionSum_PutsASumFormulaOnTheClipboard()
        {
            using (var ui = new ControlsUi())
            {
                // A1:B2 holds 1.5, "x", 2 and 3. The text cell is skipped and the numbers are
                // joined in row order, so the expected formula is =1.5+2+3, with 2.0 written as
                // "2".
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.5, "x" }, new object[] { 2.0, 3.0 });
                ws.Range["A1:B2"].Select();

                RFunction.SelectionSum();

                // Single also proves that exactly one message box was shown.
                Assert.Equal("已将求和公式添加到剪贴板中", ui.Messages.Single());
                Assert.Equal("=1.5+2+3", Clipboard.GetText());
            }
        }

        [Fact]
        public void Row33_SelectionSum_RefusesASingleCell()
        {
            using (var ui = new ControlsUi())
            {
                // A single selected cell is refused with the no-data message, even though it holds
                // a number.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0 });
                ws.Range["A1"].Select();

                RFunction.SelectionSum();

                Assert.Equal("所选区域无数据，请重新选择", ui.Messages.Single());
            }
        }

        [Fact]
        public void Row34_FormulaToNumeric_ReplacesFormulasByTheirValues()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 2.0, 3.0, null });
                // C1 computes 2+3. After the conversion C1 holds the constant 5 and HasFormula is
                // false.
                ws.Range["C1"].Formula = "=A1+B1";
                ws.Range["A1:C1"].Select();

                RFunction.FormulaToNumeric();

                Assert.Equal(5.0, ControlsUi.V(ws, "C1"));
                Assert.False((bool)ws.Range["C1"].HasFormula);
            }
        }

        [Fact]
        public void Row34_FormulaToNumericText_ReplacesFormulasByTheirText()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 2.0, 3.0, null });
                // C1 computes 2*3. The text variant stores the string "6" and gives the cell the
                // "@" text format.
                ws.Range["C1"].Formula = "=A1*B1";
                ws.Range["A1:C1"].Select();

                RFunction.FormulaToNumericText();

                Assert.Equal("6", ControlsUi.V(ws, "C1"));
                Assert.Equal("@", (string)ws.Range["C1"].NumberFormat);
            }
        }
    }
}

namespace Miravik.Tests.ExcelJobs
{
    using MiravikExcel::Miravik.Excel.Component;
    using MiravikExcel::Miravik.Excel.Controls;
    using Newtonsoft.Json.Linq;

    /// <summary>IxmeZo jobs 24–39, pane rows: the page's message is posted to the pane the factory creates.</summary>
    [Collection("MiravikControls")]
    public class RowsTextNumberPaneTests
    {
        /// <summary>The internal pane factories (activeSection null), as the RFunction entry calls them.</summary>
        private static Control Internal(string type, string factory) =>
            (Control)typeof(RFunction).Assembly.GetType("Miravik.Excel.Controls." + type).GetMethod(factory, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { null });

        /// <summary>
        /// Both cells of the selection hold text, so both receive the note and addedCount is 2.
        /// </summary>
        [Fact]
        public void Row24_CommentTool_AddComment_NotesTheUsedCellsOfTheSelection()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a", "b" });
                ws.Range["A1:B1"].Select();

                JToken reply = Rows61to82PaneTests.Post(ExcelWebPageHelper.CommentToolUserControl(), "AddComment", new { commentText = "核对" });

                Assert.True((bool)reply["success"], (string)reply["message"]);
                Assert.Equal(2, (int)reply["addedCount"]);
                Assert.Equal("核对", ws.Range["A1"].Comment.Text());
                Assert.Equal("核对", ws.Range["B1"].Comment.Text());
            }
        }

        [Fact]
        public void Row24_CommentTool_AddComment_AsksForText()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a" });
                ws.Range["A1"].Select();

                // An empty commentText is answered with an error message, and A1 gets no comment,
                // so Comment stays null.
                JToken reply = Rows61to82PaneTests.Post(ExcelWebPageHelper.CommentToolUserControl(), "AddComment", new { commentText = "" });

                Assert.Equal("批注内容不能为空", (string)reply["message"]);
                Assert.Null(ws.Range["A1"].Comment);
            }
        }

        [Fact]
        public void Row39_AutoOutline_BuildsAndAppliesGroupsByTheNumbering()
        {
            using (new ControlsUi())
            {
                // Column A carries the numbering "1", "1.1", "1.2", "2", "2.1". Whole numbers
                // become level 1 and numbers with one dot become level 2, which gives the levels
                // 1, 2, 2, 1, 2 checked below.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "1", "甲" }, new object[] { "1.1", "乙" }, new object[] { "1.2", "丙" },
                    new object[] { "2", "丁" }, new object[] { "2.1", "戊" });
                ws.Range["A1:B5"].Select();
                // BasisColumnIndex 1 points at column A. SkipHeader is false, so row 1 is part of
                // the tree rather than taken as a header.
                var config = new { RecognitionMode = "auto", ApplyMode = "rebuild", BasisColumnIndex = 1, MaxTreeDepth = 6, SkipHeader = false,
                    SkipEmptyRows = true, SkipHiddenRows = true, ApplyShading = false };
                Control pane = AutoOutlineHelper.AutoOutlineUserControl();

                // The nodes returned by the build step are passed back unchanged to
                // ApplyOutlineTree, which needs both the tree and the same config.
                JToken tree = Rows61to82PaneTests.Post(pane, "BuildOutlineTree", new { config });
                Assert.True((bool)tree["success"], (string)tree["message"]);
                JToken reply = Rows61to82PaneTests.Post(pane, "ApplyOutlineTree", new { config, tree = tree["nodes"] });

                // The apply reply uses the capitalised keys Success and Message, unlike the build
                // reply.
                Assert.True((bool)reply["Success"], (string)reply["Message"]);
                // Each row's OutlineLevel comes back as a COM variant and is converted to int
                // before the arrays are compared.
                Assert.Equal(new[] { 1, 2, 2, 1, 2 }, Enumerable.Range(1, 5).Select(r => (int)Convert.ToInt32(((Excel.Range)ws.Rows[r]).OutlineLevel)).ToArray());
            }
        }

        [Fact]
        public void Row29_MiravikSymbols_InsertsTheClickedSymbolAndRemembersIt()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "面积" });
                ws.Range["A1"].Select();
                // The recent-symbols file is deleted first, so its appearance marks the click as
                // recorded and its content can only be this one symbol.
                string recent = System.IO.Path.Combine(Miravik.Common.MiravikInfo.CurrentPath, "Data", "RecentMiravikSymbols.Excel.json");
                System.IO.File.Delete(recent);
                Control pane = Miravik.Mix.Controls.MiravikSymbols.MiravikSymbolsPane.Create(new MiravikExcel::Miravik.Excel.Common.ExcelMiravikSymbolsHost());

                // The symbol button may be nested at any depth, so it is found by its text among
                // all descendants.
                Button square = Descendants(pane).OfType<Button>().First(b => b.Text == "㎡");
                square.PerformClick();
                // Events are pumped for at most five seconds until the recent file exists. The
                // wait ends either way, and ReadAllText then throws if the file never appeared.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (!System.IO.File.Exists(recent) && clock.ElapsedMilliseconds < 5000) Application.DoEvents();

                // The symbol is appended to the cell's existing text instead of replacing it.
                Assert.Equal("面积㎡", ControlsUi.V(ws, "A1"));
                Assert.Equal("[\"㎡\"]", System.IO.File.ReadAllText(recent));
            }
        }

        /// <summary>
        /// Flattens the control tree depth-first, yielding each control before its own children.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        [Fact]
        public void Row30_NumberCalculator_MultipliesTheSelectedNumbers()
        {
            using (new ControlsUi())
            {
                // A1=2, B1="a", A2=1.25, B2=4, each multiplied by 3 to two decimals. That gives 6,
                // 3.75 and 12, while the text cell is left as it was.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 2.0, "a" }, new object[] { 1.25, 4.0 });
                ws.Range["A1:B2"].Select();

                JToken reply = Rows61to82PaneTests.Post(Internal("NumberCalculator", "GetNumberCalculator"), "executeNumberCalculation",
                    new { calcType = "multiply", data = new { coefficient = 3, decimalPlaces = 2 } });

                Assert.True((bool)reply["success"], (string)reply["message"]);
                // Results are compared as doubles to six decimal places.
                Assert.Equal(6.0, Convert.ToDouble(ControlsUi.V(ws, "A1")), 6);
                Assert.Equal(3.75, Convert.ToDouble(ControlsUi.V(ws, "A2")), 6);
                Assert.Equal(12.0, Convert.ToDouble(ControlsUi.V(ws, "B2")), 6);
                Assert.Equal("a", ControlsUi.V(ws, "B1"));
            }
        }

        [Fact]
        public void Row30_NumberCalculator_RefusesDivisionByZero()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 2.0, 4.0 });
                ws.Range["A1:B1"].Select();

                // A division by a coefficient of 0 is refused before any cell is touched, so A1
                // still holds 2.
                JToken reply = Rows61to82PaneTests.Post(Internal("NumberCalculator", "GetNumberCalculator"), "executeNumberCalculation",
                    new { calcType = "divide", data = new { coefficient = 0 } });

                Assert.False((bool)reply["success"]);
                Assert.Equal("除数不能为0，请重新输入", (string)reply["message"]);
                Assert.Equal(2.0, ControlsUi.V(ws, "A1"));
            }
        }

        [Fact]
        public void Row31_NumberToDecimal_Apply_RoundsTheSelectionToTheGivenDigits()
        {
            using (new ControlsUi())
            {
                // With two digits, 1.23456 becomes 1.23 and 2.5 stays 2.5. Because useFormula is
                // false, plain values are written rather than rounding formulas.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.23456, 2.5 });
                ws.Range["A1:B1"].Select();

                JToken reply = Rows61to82PaneTests.Post(ExcelWebPageHelper.NumberToDecimalUserControl(), "Apply",
                    new { digits = 2, useFormula = false });

                Assert.True((bool)reply["success"], (string)reply["message"]);
                Assert.Equal(1.23, Convert.ToDouble(ControlsUi.V(ws, "A1")), 6);
                Assert.Equal(2.5, Convert.ToDouble(ControlsUi.V(ws, "B1")), 6);
            }
        }

        [Fact]
        public void Row31_NumberToDecimal_Apply_AsksForTheDigits()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.23456 });
                ws.Range["A1"].Select();

                // The digits field is left out entirely, and the reply names the missing decimal
                // count.
                JToken reply = Rows61to82PaneTests.Post(ExcelWebPageHelper.NumberToDecimalUserControl(), "Apply", new { useFormula = false });

                Assert.False((bool)reply["success"]);
                Assert.Equal("参数错误：缺少有效的小数位数", (string)reply["message"]);
            }
        }

        [Fact]
        public void Row36_GlobalRangeSelector_CurrentSheet_WithoutKeepFormula_TurnsEveryFormulaIntoItsValue()
        {
            using (new ControlsUi())
            {
                // B1 computes 4*2=8. Converting the whole sheet with keepFormula false should
                // leave the constant 8 in B1.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 4.0, null });
                ws.Range["B1"].Formula = "=A1*2";

                JToken reply = Rows61to82PaneTests.Post(ExcelWebPageHelper.ShowGlobalRangeSelector(), "currentSheet",
                    new { keepFormula = false, includeInternalFormulas = false });

                // This handler replies with a bare number rather than an object, and the test
                // expects 1.
                Assert.Equal(1, (int)reply);
                Assert.False((bool)ws.Range["B1"].HasFormula);
                Assert.Equal(8.0, ControlsUi.V(ws, "B1"));
            }
        }

        [Fact]
        public void Row28_CharacterExtraction_WritesTheMatchedNumbersToTheTarget()
        {
            using (var ui = new ControlsUi())
            {
                // A1 yields 123. A2 has no digits, so B2 stays empty. A3 yields 45. Results start
                // at B1 with one row per source row.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "编号123号" }, new object[] { "无" }, new object[] { "x45y" });

                JToken reply = Rows61to82PaneTests.Post(Internal("CharacterExtraction", "GetCharacterExtraction"), "executeExtraction",
                    new { originalRange = "A1:A3", targetRange = "B1", rule = new { type = "common", pattern = "\\d+" } });

                Assert.True((bool)reply["success"], (string)reply["message"]);
                Assert.Equal("123", Convert.ToString(ControlsUi.V(ws, "B1")));
                Assert.Null(ControlsUi.V(ws, "B2"));
                Assert.Equal("45", Convert.ToString(ControlsUi.V(ws, "B3")));
                // The pane's auto-detect notice arrives after the reply, so it is waited for
                // before ControlsUi is disposed.
                WaitForAutoDetect(ui);
            }
        }

        [Fact]
        public void Row28_CharacterExtraction_AsksForTheTargetRange()
        {
            using (var ui = new ControlsUi())
            {
                ControlsUi.NewSheet(new object[] { "a1" });

                // An empty targetRange is rejected with a message before any extraction.
                JToken reply = Rows61to82PaneTests.Post(Internal("CharacterExtraction", "GetCharacterExtraction"), "executeExtraction",
                    new { originalRange = "A1", targetRange = "", rule = new { type = "common", pattern = "\\d+" } });

                Assert.False((bool)reply["success"]);
                Assert.Equal("目标区域不能为空", (string)reply["message"]);
                WaitForAutoDetect(ui);
            }
        }

        /// <summary>The pane detects the selected range half a second after it is ready; that notice is taken here, not by a later test.</summary>
        private static void WaitForAutoDetect(ControlsUi ui)
        {
            // Pumps events until the notice is recorded or 1.5 seconds pass; no assertion fails if
            // it never comes.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!ui.Messages.Contains("已自动检测区域") && clock.ElapsedMilliseconds < 1500) Application.DoEvents();
        }
    }
}
