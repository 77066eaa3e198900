/*
 * Exercises the calculation-sheet commands, the formula entry pane, undo of an add-in change and
 * the sheet and file name tools against a live sheet from ControlsUi. NewCalculationSheet builds
 * the calculation layout through MiravikSheet while WithIni points IniFunction at a throwaway
 * file. Later tests write formula text into column E and read results from column F. Pane actions
 * go through a local Post that forwards to Rows61to82PaneTests.
 */
extern alias MiravikExcel;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Miravik.Common;
using MiravikExcel::Miravik.Excel;
using MiravikExcel::Miravik.Excel.Controls;
using Miravik.Mix.Common;
using Miravik.Tests.Controls;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.ExcelJobs
{
    /// <summary>IxmeZo jobs 3, 4, 12, 55: calculation sheet, formula pane, WPS undo, sheet/file names; run behind the licence gate.</summary>
    [Collection("MiravikControls")]
    public class RowsCalcSheetTests
    {
        /// <summary>
        /// Swaps IniFunction.FileName for a unique temp path around body and returns its result;
        /// the finally block restores the old path and deletes the temp file, which File.Delete
        /// allows even if body never created it.
        /// </summary>
        private static T WithIni<T>(Func<T> body)
        {
            string saved = IniFunction.FileName;
            string ini = Path.Combine(Path.GetTempPath(), "miravik-calc-" + Guid.NewGuid().ToString("N") + ".ini");
            IniFunction.FileName = ini;
            try { return body(); }
            finally
            {
                IniFunction.FileName = saved;
                File.Delete(ini);
            }
        }

        private static Excel.Worksheet NewCalculationSheet()
        {
            Excel.Worksheet ws = ControlsUi.NewSheet();
            // Selecting A1 first matches Row03, which expects the header in row 1 from column A.
            ws.Range["A1"].Select();
            // The dummy 0 lets an action-only call use the Func-based WithIni.
            WithIni(() => { new MiravikSheet().CreateAndBeautifySheet("btnCalculationSheet"); return 0; });
            return ws;
        }

        [Fact]
        public void Row03_CalculationSheet_IsLaidOutAndRecalculatedFromFormulaText()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet plain = ControlsUi.NewSheet();
                // Run on a plain sheet first, the command should only report that this is not a
                // calculation sheet.
                RFunction.ShowRecalculateSheet();
                Assert.Contains(ui.Messages, m => m.Contains("不是计算表格"));

                Excel.Worksheet ws = NewCalculationSheet();
                Assert.Equal(new object[] { "序号", "工程名称", "特征描述", "单位", "计算公式", "计算结果", "代号", "备注" },
                    Enumerable.Range(1, 8).Select(c => ((Excel.Range)ws.Cells[1, c]).Value2).ToArray());
                Assert.Equal(true, ws.Range["A1"].Font.Bold);
                Assert.True(MiravikSheet.IsCalculationSheet(ws));

                // Events are off while the formula text is typed, so no change handler computes F2
                // or F3; the results must come from the explicit recalculation below.
                ControlsUi.App.EnableEvents = false;
                ws.Range["E2"].Value2 = "2*(3+4)";
                ws.Range["E3"].Value2 = "10/4";
                ControlsUi.App.EnableEvents = true;
                RFunction.ShowRecalculateSheet();

                // 2*(3+4) gives 14 and 10/4 gives 2.5, each evaluated from the text in column E.
                Assert.Equal(14.0, Convert.ToDouble(ControlsUi.V(ws, "F2")));
                Assert.Equal(2.5, Convert.ToDouble(ControlsUi.V(ws, "F3")));
            }
        }

        [Fact]
        public void Row04_FormulaPane_WritesTheFormulaAndShowsItsResult()
        {
            using (var ui = new ControlsUi())
            {
                ExcelStaDispatcher.Initialize(ControlsUi.App);
                Excel.Worksheet ws = NewCalculationSheet();
                ws.Range["E2"].Select();
                var form = new EnterFormulaForm(null, "Excel", () => null, json => { });
                // The page is a private field of the form, read by name.
                var page = ControlsUi.Field<Miravik.Mix.WebViewUserControl>(form, "_page");

                JToken selection = Post(page, "RefreshFormulaSelection", new { })["selection"];
                Assert.True((bool)selection["valid"]);
                // The selection key ties the later preview and apply calls to this selection of
                // E2.
                string key = (string)selection["key"];

                JToken preview = Post(page, "PreviewFormula", new { selectionKey = key, text = "3*4", requestId = 1 });
                Assert.Equal(12.0, (double)preview["value"]);

                // A key with an extra X no longer matches the current selection, so the apply must
                // be refused.
                JToken stale = Post(page, "ApplyFormula", new { selectionKey = key + "X", originalText = "", text = "3*4" });
                Assert.False((bool)stale["success"]);

                JToken applied = Post(page, "ApplyFormula", new { selectionKey = key, originalText = "", text = "3*4", nextRow = false });
                Assert.True((bool)applied["success"]);
                // E2 keeps the formula text and F2 its evaluated result, 3*4 = 12.
                Assert.Equal("3*4", ControlsUi.V(ws, "E2"));
                Assert.Equal(12.0, Convert.ToDouble(ControlsUi.V(ws, "F2")));
                form.Dispose();
            }
        }

        /// <summary>
        /// This file has no using static for Rows61to82PaneTests, so this wrapper forwards to its
        /// three-argument Post.
        /// </summary>
        private static JToken Post(Control page, string action, object payload) => Rows61to82PaneTests.Post(page, action, payload);

        [Fact]
        public void Row12_WpsUndo_RestoresTheCellsTheLastAddInChangeOverwrote()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "旧" });
                ws.Range["A1"].Select();
                // With A1 selected, the sheet-name listing overwrites the old value with the
                // sheet's name, which gives undo something to restore.
                RFunction.ExtractSheetNames();
                Assert.Equal(ws.Name, ControlsUi.V(ws, "A1"));

                Assert.True(UnDoManager.UnDo("IxmeZo", ControlsUi.App));

                Assert.Equal("旧", ControlsUi.V(ws, "A1"));
            }
        }

        [Fact]
        public void Row55_ExtractNames_ListsSheetsAndFilesAndRenamesFiles()
        {
            string dir = Path.Combine(Path.GetTempPath(), "miravik-rename-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                using (var ui = new ControlsUi())
                {
                    File.WriteAllText(Path.Combine(dir, "a.txt"), "1");
                    File.WriteAllText(Path.Combine(dir, "b.txt"), "2");
                    Excel.Worksheet ws = ControlsUi.NewSheet();
                    ((Excel.Worksheet)ws.Parent.Worksheets.Add(After: ws)).Name = "第二页";
                    // Adding a worksheet makes the new sheet active, so ws is activated again
                    // before the commands that write into the active selection.
                    ws.Activate();

                    ws.Range["D1"].Select();
                    RFunction.ExtractSheetNames();
                    // Names are listed downward from the selected cell, in sheet order.
                    Assert.Equal(ws.Name, ControlsUi.V(ws, "D1"));
                    Assert.Equal("第二页", ControlsUi.V(ws, "D2"));

                    ws.Range["A1"].Select();
                    ui.AnswerFolder(dir);
                    RFunction.ExtractFileNames();
                    Assert.Equal("a.txt", ControlsUi.V(ws, "A1"));
                    Assert.Equal("b.txt", ControlsUi.V(ws, "A2"));

                    ws.Range["B1"].Value2 = "甲.txt";
                    ws.Range["B2"].Value2 = "乙.txt";
                    // The selection pairs current names in column A with new names in column B,
                    // row by row.
                    ws.Range["A1:B2"].Select();
                    ui.AnswerFolder(dir);
                    RFunction.RenameFiles();

                    // Ordinal order compares code points, and 乙 (U+4E59) comes before 甲 (U+7532),
                    // so the expected array is in that order.
                    Assert.Equal(new[] { "乙.txt", "甲.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
                    Assert.Contains(ui.Messages, m => m.Contains("已重命名 2 个文件"));
                }
            }
            finally
            {
                // The folder is deleted recursively here, so it is removed even when an assert
                // fails.
                Directory.Delete(dir, true);
            }
        }
    }
}
