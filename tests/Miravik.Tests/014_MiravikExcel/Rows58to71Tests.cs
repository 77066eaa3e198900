/*
 * Runs the sheet-solidify, text case-conversion, ribbon history, VBA menu, VBA import and
 * VBA-project unlock features. Pane tests post page messages through Rows61to82PaneTests.Post;
 * other tests call RFunction workers or helper classes directly. The history and VBA-menu tests
 * change state outside the workbook: a history JSON file under ApplicationData and the ini path in
 * IniFunction.FileName. Their finally blocks put that state back. PaneHost, FakeRibbon and
 * RibbonControl give the code under test objects to call back into: a task-pane host, a target for
 * _Click callbacks, and ribbon controls that carry only an id.
 */
extern alias MiravikExcel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using MiravikExcel::Miravik.Excel.Component;
using MiravikExcel::Miravik.Excel.Controls;
using Miravik.Mix.Common;
using Miravik.Tests.Controls;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.ExcelJobs
{
    /// <summary>IxmeZo jobs 58–71, run behind the licence gate by calling the worker the ribbon callback hands on.</summary>
    [Collection("MiravikControls")]
    public class Rows58to71Tests
    {
        /// <summary>
        /// Holds the task panes in a plain list. Row66 installs it as WindowTask.TaskPaneHost so
        /// that TextEditor has a host to add its pane to.
        /// </summary>
        private sealed class PaneHost : ITaskPaneHost
        {
            private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();
            public CustomTaskPane AddTaskPane(UserControl control, string title) { var pane = new CustomTaskPane(control, title); _panes.Add(pane); return pane; }
            /// <summary>
            /// List.Remove deletes only the first matching entry and returns false, without
            /// throwing, when the pane is not there.
            /// </summary>
            public void RemoveTaskPane(CustomTaskPane taskPane) => _panes.Remove(taskPane);
            public IEnumerable<CustomTaskPane> GetAllTaskPanes() => _panes;
        }

        /// <summary>
        /// The steps build on each other. Applying with no unlock range is refused and leaves the
        /// sheet unprotected. Registering B2:B3 from the selection then lets a second apply with
        /// password "pw" protect the sheet while leaving exactly those cells unlocked.
        /// </summary>
        [Fact]
        public void Row58_SolidifyWorksheet_ProtectsTheSheetExceptTheChosenRange()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "名称", "数量" }, new object[] { "钢筋", 1.0 }, new object[] { "水泥", 2.0 });
                UserControl pane = SolidifyWorksheetHelper.SolidifyWorksheetUserControl();
                // The same options object serves the refused apply and SelectUnlockRange.
                // SelectUnlockRange works on the selection made just before it.
                var options = new { password = "", autoUnlockByLeftNumeric = false, onlyVisibleCells = false, onlyUsedRange = false };

                JToken refused = Rows61to82PaneTests.Post(pane, "ApplySolidifyWorksheet", options);
                Assert.False((bool)refused["Success"]);
                Assert.False(ws.ProtectContents);

                ws.Range["B2:B3"].Select();
                JToken added = Rows61to82PaneTests.Post(pane, "SelectUnlockRange", options);
                // This reply uses the lowercase key "success", while the apply replies use
                // "Success". JToken lookup is case-sensitive, so swapping the keys would make the
                // bool cast fail.
                Assert.True((bool)added["success"], added.ToString());

                JToken applied = Rows61to82PaneTests.Post(pane, "ApplySolidifyWorksheet", new { password = "pw", autoUnlockByLeftNumeric = false, onlyVisibleCells = false, onlyUsedRange = false });
                Assert.True((bool)applied["Success"], applied.ToString());
                Assert.True(ws.ProtectContents);
                Assert.False((bool)ws.Range["B2"].Locked);
                Assert.False((bool)ws.Range["B3"].Locked);
                Assert.True((bool)ws.Range["A2"].Locked);
                // Unprotects with the same password so the sheet is not left protected after the
                // test.
                ws.Unprotect("pw");
            }
        }

        [Fact]
        public void Row66_TextEditor_ConvertsTheCaseOfTheSelectedTexts()
        {
            // Set before the pane is opened because TextEditor adds its pane through this static
            // host. The host is not reset after the test.
            WindowTask.TaskPaneHost = new PaneHost();
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "hello world", 3.0 }, new object[] { "Abc", "x" });
                RFunction.TextEditor("caseConversion");
                // Last picks the most recently added pane named "文本编辑", so a pane left from an
                // earlier call with the same name is not used.
                Control pane = WindowTask.tasks.Last(t => t.Name == "文本编辑").Task.Control;

                JToken blank = Rows61to82PaneTests.Post(pane, "executeTextEdit", new { section = "", data = new { } });
                Assert.Equal("未指定操作类型", (string)blank["message"]);

                // Only A1:A2 is selected, so B2 ("x") lies outside the selection and must stay
                // lowercase. That shows the conversion touched only the selection.
                ws.Range["A1:A2"].Select();
                JToken done = Rows61to82PaneTests.Post(pane, "executeTextEdit", new { section = "caseConversion", data = new { caseType = "upper" } });
                Assert.True((bool)done["success"], done.ToString());
                Assert.Equal("HELLO WORLD", ControlsUi.V(ws, "A1"));
                Assert.Equal("ABC", ControlsUi.V(ws, "A2"));
                Assert.Equal("x", ControlsUi.V(ws, "B2"));
            }
        }

        /// <summary>Stands in for the ribbon: history items are run through its &lt;id&gt;_Click callbacks.</summary>
        public sealed class FakeRibbon
        {
            /// <summary>
            /// Records the Id of each control whose callback runs. The method name must stay
            /// btnHistoryProbe_Click to match the id the history entry stores.
            /// </summary>
            public readonly List<string> Clicked = new List<string>();
            public void btnHistoryProbe_Click(IRibbonControl control) => Clicked.Add(control.Id);
        }

        /// <summary>
        /// A minimal IRibbonControl in which only Id carries data; Context is null and Tag is
        /// empty.
        /// </summary>
        private sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id) { Id = id; }
            public string Id { get; }
            public dynamic Context => null;
            public string Tag => "";
        }

        [Fact]
        public void Row61_HistoryRecord_ListsTheLatestFeatureAndRunsItAgain()
        {
            // The history file's name comes from MiravikInfo.GetTypeStr(). Its current text is
            // saved so the finally block can restore it, or delete the file if it did not exist.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Miravik", "History", Miravik.Common.MiravikInfo.GetTypeStr() + ".json");
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                new HistoryRecordHandler("btnHistoryProbe").AddToHistory();
                HistoryRecordHandler.ClearHistoryCache("btnHistoryProbe");

                // historyItem0 is expected to show the entry just added, labelled with its id.
                Assert.Equal("btnHistoryProbe", HistoryRecordHandler.GetHistoryItemLabel(new RibbonControl("historyItem0")));
                Assert.True(HistoryRecordHandler.GetHistoryItemVisible(new RibbonControl("historyItem0")));
                Assert.False(HistoryRecordHandler.GetHistoryItemVisible(new RibbonControl("historyItem7")));

                var ribbon = new FakeRibbon();
                // The latest-item call and the historyItem0 call both resolve to btnHistoryProbe,
                // so Clicked must hold that id twice, in call order.
                HistoryRecordHandler.ExecuteLatestHistoryItem(new RibbonControl("btnHistoryMain"), ribbon);
                HistoryRecordHandler.ExecuteHistoryItem(new RibbonControl("historyItem0"), ribbon);
                Assert.Equal(new[] { "btnHistoryProbe", "btnHistoryProbe" }, ribbon.Clicked);
            }
            finally
            {
                if (saved == null) File.Delete(file); else File.WriteAllText(file, saved);
                HistoryRecordHandler.ClearHistoryCache(null);
            }
        }

        /// <summary>
        /// Points IniFunction at a temp ini whose VBADirectory is a fresh folder with one .bas file
        /// and one .txt file. Only the .bas file may become a button: its label is the file name
        /// without extension and its tag is the full path.
        /// </summary>
        [Fact]
        public void Row59_VBAMenu_ListsTheBasFilesOfTheVBADirectory()
        {
            string saved = Miravik.Common.IniFunction.FileName;
            string root = Path.Combine(Path.GetTempPath(), "miravik-059-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string bas = Path.Combine(root, "Hello.bas");
            File.WriteAllText(bas, "Attribute VB_Name = \"Hello\"\r\nSub Hello()\r\nEnd Sub\r\n");
            // Single() throws if this .txt file also produced a button with the BtnVBA_Click
            // action.
            File.WriteAllText(Path.Combine(root, "notes.txt"), "");
            Miravik.Common.IniFunction.FileName = Path.Combine(root, "AppConfig.ini");
            // The ini text holds the section and key that the menu reads to find the folder.
            File.WriteAllText(Miravik.Common.IniFunction.FileName, "[MiravikGeneralSetting]\r\nVBADirectory=" + root + "\r\n");
            try
            {
                var menu = System.Xml.Linq.XElement.Parse(Miravik.Controls.MenuHelper.GetVBAMenu());
                var buttons = menu.Elements().Where(e => (string)e.Attribute("onAction") == "BtnVBA_Click").ToList();
                Assert.Equal("Hello", (string)buttons.Single().Attribute("label"));
                Assert.Equal(bas, (string)buttons.Single().Attribute("tag"));
            }
            finally
            {
                Miravik.Common.IniFunction.FileName = saved;
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void Row59_ImportVBAFile_RefusesAMissingFile()
        {
            using (var ui = new ControlsUi())
            {
                ControlsUi.NewSheet();
                // The path carries a new GUID, so the file cannot exist. The import must report
                // exactly one message and do nothing else.
                new Miravik.Controls.VBAHelper(ControlsUi.App).ImportVBAFile(Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid().ToString("N") + ".bas"));
                Assert.Equal("VBA bas文件不存在，请联系技术人员处理。", ui.Messages.Single());
            }
        }

        [Fact]
        public void Row60_UnprotectVbaProject_ReportsTheProjectAndOpensTheEditor()
        {
            using (var ui = new ControlsUi())
            {
                ControlsUi.NewSheet();
                // The worker must report a message containing "可访问" and show the VBA editor
                // window. The test hides that window again afterwards.
                RFunction.UnprotectVbaProject();
                Assert.Contains("可访问", ui.Messages.Single());
                Assert.True(ControlsUi.App.VBE.MainWindow.Visible);
                ControlsUi.App.VBE.MainWindow.Visible = false;
            }
        }
    }
}
