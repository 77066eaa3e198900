/*
 * Checks Excel add-in features through the same entry points a user reaches. Each test builds a
 * fresh worksheet with ControlsUi, selects a range, and then calls a static RFunction or
 * CollectText entry or posts a page message to the pane that entry opens. It then checks cells,
 * shapes, files and the message boxes ControlsUi recorded. Pane messages go through
 * Rows61to82PaneTests.Post, which returns the JSON reply. Several tests change process-wide
 * statics (the INI file path, the task pane host, the reflection provider, the saved favourites),
 * and they restore or delete what they changed in a finally block.
 */
extern alias MiravikExcel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using MiravikExcel::Miravik.Excel.Component;
using MiravikExcel::Miravik.Excel.Controls;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Tests.Controls;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.ExcelJobs
{
    /// <summary>IxmeZo jobs 13–20 (library, favourites, export, functions, form controls), run behind the licence gate.</summary>
    [Collection("MiravikControls")]
    public class RowsLibraryTests
    {
        /// <summary>
        /// In-memory ITaskPaneHost, so WindowTask can create panes without an Office host.
        /// GetAllTaskPanes returns the panes that were added and not yet removed, in the order they
        /// were added.
        /// </summary>
        private sealed class PaneHost : ITaskPaneHost
        {
            private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();
            public CustomTaskPane AddTaskPane(UserControl control, string title) { var pane = new CustomTaskPane(control, title); _panes.Add(pane); return pane; }
            public void RemoveTaskPane(CustomTaskPane taskPane) => _panes.Remove(taskPane);
            public IEnumerable<CustomTaskPane> GetAllTaskPanes() => _panes;
        }

        [Fact]
        public void Row13_CollectText_SavesTheSelectionAndPastesItBack()
        {
            // The INI path is a process-wide static, so the current value is kept here and put
            // back in the finally block.
            string saved = Miravik.Common.IniFunction.FileName;
            // A unique folder per run means a library file left by an earlier run cannot satisfy
            // the file checks below.
            string root = Path.Combine(Path.GetTempPath(), "miravik-013-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Miravik.Common.IniFunction.FileName = Path.Combine(root, "AppConfig.ini");
            // The config's MaterialLibrary section points LibraryRoot at the temporary folder, so
            // whatever the dialog saves is written there and not into a real library.
            File.WriteAllText(Miravik.Common.IniFunction.FileName, "[MaterialLibrary]\r\nLibraryRoot=" + root + "\r\n");
            // Both STA helpers are bound to the test application before the dialog opens, because
            // the dialog's handlers work on the workbook through them.
            Miravik.Common.ExcelStaHandler.Initialize(ControlsUi.App);
            Miravik.Common.ExcelStaDispatcher.Initialize(ControlsUi.App);
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "名称", "数量" }, new object[] { "钢筋", 12.0 });
                ws.Range["A1:B2"].Select();
                CollectText.ShowMaterialLibraryDialog();
                // The dialog is shown non-modally and is only reachable through the private static
                // field _dialog. Reflection reads that field so messages can be posted to its
                // WebView.
                var dialog = (WebViewForm)typeof(CollectText).GetField("_dialog", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
                // Hidden, so the answering helper does not close the non-modal window.
                dialog.Visible = false;
                try
                {
                    JToken save = Rows61to82PaneTests.Post(dialog, "SaveMaterial", new { title = "表头" });
                    Assert.True((bool)save["success"], save.ToString());
                    // The saved item's id is taken from either "id" or "Id", whichever key the
                    // reply carries.
                    string id = (string)(save["data"]["item"]["id"] ?? save["data"]["item"]["Id"]);
                    // The library file may sit in an ExcelMaterialLibrary subfolder or directly
                    // under the root, and either place passes.
                    Assert.True(File.Exists(Path.Combine(root, "ExcelMaterialLibrary", "materials.json")) || File.Exists(Path.Combine(root, "materials.json")));

                    // The saved 2x2 block is pasted with its top-left cell at D5. Its header row
                    // therefore fills D5:E5 and its second row (钢筋, 12) lands in D6:E6.
                    ws.Range["D5"].Select();
                    JToken insert = Rows61to82PaneTests.Post(dialog, "InsertMaterial", new { id });
                    Assert.True((bool)insert["success"], insert.ToString());
                    // The target sheet is read back from ActiveSheet, since the insertion acts on
                    // whichever sheet is active.
                    Excel.Worksheet target = (Excel.Worksheet)ControlsUi.App.ActiveSheet;
                    Assert.Equal("钢筋", ControlsUi.V(target, "D6"));
                    Assert.Equal(12.0, ControlsUi.V(target, "E6"));
                    Assert.Contains("素材已保存", ui.Messages);
                }
                finally
                {
                    // Closing the dialog and restoring the INI path also run when an assertion
                    // fails, so later tests see the original configuration.
                    dialog.Close();
                    Miravik.Common.IniFunction.FileName = saved;
                }
            }
        }

        [Fact]
        public void Row14_FastCollection_ListsRunsAndDeletesAFavourite()
        {
            // GetFastCollection adds its pane through WindowTask, which needs a host first.
            WindowTask.TaskPaneHost = new PaneHost();
            // ReflectionFunction is switched to the Excel provider before any feature is toggled,
            // listed or run.
            ReflectionFunction.SetProvider(new ExcelRFunctionTypeProvider());
            Miravik.Common.ExcelStaDispatcher.Initialize(ControlsUi.App);
            // A random key cannot clash with a favourite that is already saved, and it lets the
            // cleanup delete only this test's entry.
            string key = "btnTest" + Guid.NewGuid().ToString("N");
            // The key is new, so the toggle adds the feature to the favourites rather than
            // removing it.
            ReflectionFunction.ReflectionJson_Toggle(new Feature { KeyID = key, name = "清除换行", FunctionName = "ClearAltEnter" }, null);
            using (new ControlsUi())
            {
                // The cell holds an embedded line feed, and running the ClearAltEnter feature is
                // expected to leave "甲乙".
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "甲\n乙" });
                ws.Range["A1"].Select();
                try
                {
                    RFunction.GetFastCollection();
                    // The pane is found by its title among WindowTask.tasks. First throws if
                    // GetFastCollection did not add it.
                    Control pane = WindowTask.tasks.First(t => t.Name == "我的功能").Task.Control;

                    JToken list = Rows61to82PaneTests.Post(pane, "LoadFeatures", new { });
                    Assert.Contains(list["data"], f => (string)f["keyID"] == key);

                    JToken run = Rows61to82PaneTests.Post(pane, "ExecuteFeature", new { keyID = key });
                    Assert.True((bool)run["success"], run.ToString());
                    Assert.Equal("甲乙", ControlsUi.V(ws, "A1"));

                    JToken delete = Rows61to82PaneTests.Post(pane, "DeleteFeature", new { keyID = key });
                    Assert.True((bool)delete["success"]);
                    // After the delete, looking the key up returns null.
                    Assert.Null(ReflectionFunction.ReflectionJson_GetByKeyID(key, null));
                }
                finally
                {
                    // The delete is repeated here so a failing assertion cannot leave the
                    // favourite saved for later runs.
                    ReflectionFunction.ReflectionJson_Delete(key);
                }
            }
        }

        [Fact]
        public void Row15_ExportPdf_ShowsTheNotProvidedWarning()
        {
            using (var ui = new ControlsUi())
            {
                RFunction.ShowExportPdf();
                // Only the start of the warning is compared, so any text that follows it does not
                // affect the test.
                Assert.Contains(ui.Messages, m => m.StartsWith("当前版本暂不提供插件批量导出 PDF"));
            }
        }

        [Fact]
        public void Row17_UDFShow_ListsTheFunctionsAndInsertsTheFormula()
        {
            // Quotes in the returned markup are normalised to single quotes, so the tag check
            // passes whichever quote style the markup uses.
            Assert.Contains("tag='自定义函数*拼音'", RFunction.GetUdfMore("大眼夹Excel助手").Replace("\"", "'"));
            using (new ControlsUi())
            {
                // A1 is empty and B1 already holds "已有". The first insert goes into the empty
                // cell, and the second, aimed at B1, meets an existing value.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { null, "已有" });
                ws.Range["A1"].Select();
                UserControl pane = ExcelWebPageHelper.UDFShowUserControl("计算");

                JToken list = Rows61to82PaneTests.Post(pane, "GetCustomFunctions", new { });
                Assert.Equal("计算", (string)list["functionName"]);
                Assert.Contains(list["data"], f => (string)f["name"] == "拼音");

                JToken insert = Rows61to82PaneTests.Post(pane, "InsertFunctionToExcel", new { functionName = "计算", formula = "计算(\"3+5\")" });
                Assert.True((bool)insert["success"], insert.ToString());
                // The page sends the formula without "=", and the cell ends up with it prefixed.
                Assert.Equal("=计算(\"3+5\")", ws.Range["A1"].Formula);

                ws.Range["B1"].Select();
                // Inserting over a non-empty cell is answered with hasConflict, and B1 keeps its
                // value.
                JToken conflict = Rows61to82PaneTests.Post(pane, "InsertFunctionToExcel", new { functionName = "计算", formula = "计算(\"1\")" });
                Assert.True((bool)conflict["hasConflict"]);
                Assert.Equal("已有", ControlsUi.V(ws, "B1"));
            }
        }

        [Fact]
        public void Row18_CheckBoxes_AreAddedToAndRemovedFromTheSelection()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a", "b" }, new object[] { "c", "d" });
                ws.Range["A1:B2"].Select();

                // One check box and one option button go into each cell of the 2x2 selection,
                // hence four of each.
                RFunction.InsertCheckBox();
                RFunction.InsertRadioButton();
                Assert.Equal(4, Count(ws, Excel.XlFormControl.xlCheckBox));
                Assert.Equal(4, Count(ws, Excel.XlFormControl.xlOptionButton));

                // Deleting check boxes leaves the option buttons, so each delete removes only its
                // own control type.
                RFunction.DeleteCheckBox();
                Assert.Equal(0, Count(ws, Excel.XlFormControl.xlCheckBox));
                Assert.Equal(4, Count(ws, Excel.XlFormControl.xlOptionButton));

                RFunction.DeleteRadioButton();
                Assert.Equal(0, Count(ws, Excel.XlFormControl.xlOptionButton));
            }
        }

        /// <summary>
        /// Counts the sheet's shapes whose FormControlType equals the given type.
        /// </summary>
        private static int Count(Excel.Worksheet ws, Excel.XlFormControl type) =>
            ws.Shapes.Cast<Excel.Shape>().Count(s => s.FormControlType == type);
    }
}
