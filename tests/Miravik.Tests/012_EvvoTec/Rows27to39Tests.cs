/*
 * Exercises ribbon rows 27 to 39 of the add-in against the Excel object that ControlsUi supplies.
 * AddInApp builds the add-in once per process through reflection so that its Application field is
 * ControlsUi.App, and Sheet checks that binding before each new worksheet. Several tests open a
 * ControlsUi scope, build a sheet from Row and Blank arrays, call a ribbon handler or formatter
 * directly, then read cells and the messages ControlsUi collected. Window tests drive WebView
 * pages through the shared Post helper, and the server-page test runs a command script through
 * OfficeHostScript. Tests that change the INI path or XDG_CONFIG_HOME put the old value back in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EvvoTec.Component;
using MelraTec.Controls;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Tests.Controls;
using Miravik.Tests.ExcelJobs;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using IRibbonControl = Microsoft.Office.Core.IRibbonControl;

namespace Miravik.Tests.EvvoTec
{
    /// <summary>
    /// 易造价 jobs 27–39 run behind the licence gate on the tests' stand-in Excel: the add-in is
    /// started as VSTO does (its Globals.ThisAddIn.Application is that Excel) and the worker a
    /// callback hands to HandleButtonClick is called directly.
    /// </summary>
    [Collection("MiravikControls")]
    public class Rows27to39Tests
    {
        /// <summary>
        /// Minimal ribbon control handed to click handlers: carries only the Id and Tag they read,
        /// and Context is always null.
        /// </summary>
        private sealed class Control : IRibbonControl
        {
            public Control(string id, string tag = "") { Id = id; Tag = tag; }
            public string Id { get; }
            public string Tag { get; }
            public dynamic Context => null;
        }

        /// <summary>
        /// Given to the ThisAddIn constructor; it answers only requests for Excel.Application, with
        /// ControlsUi.App, so the add-in binds to the tests' Excel.
        /// </summary>
        private sealed class Host : IServiceProvider
        {
            public object GetService(Type serviceType) => serviceType == typeof(Excel.Application) ? ControlsUi.App : null;
        }

        /// <summary>The add-in's Application (Globals.ThisAddIn, made once per process as VSTO does).</summary>
        private static Excel.Application AddInApp
        {
            // Globals.ThisAddIn and ThisAddIn.Application are non-public, so both are read by
            // reflection; the null check means the add-in is built only on first use and every
            // later test reuses it.
            get
            {
                Assembly addIn = typeof(global::EvvoTec.RibbonUI).Assembly;
                PropertyInfo current = addIn.GetType("EvvoTec.Globals").GetProperty("ThisAddIn", BindingFlags.Static | BindingFlags.NonPublic);
                if (current.GetValue(null) == null)
                {
                    // The second read of Globals.ThisAddIn below expects construction plus
                    // Initialize to have filled it; if they did not, GetValue on null throws
                    // there.
                    var created = new global::EvvoTec.ThisAddIn(new Microsoft.Office.Tools.Excel.StubApplicationFactory(), new Host());
                    typeof(global::EvvoTec.ThisAddIn).GetMethod("Initialize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(created, null);
                }
                return (Excel.Application)typeof(global::EvvoTec.ThisAddIn).GetField("Application", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(current.GetValue(null));
            }
        }

        private static Excel.Worksheet Sheet(params object[][] rows)
        {
            // Fails early if the add-in ended up bound to a different Excel object than the one
            // the sheet is created in.
            Assert.Same(ControlsUi.App, AddInApp);
            return ControlsUi.NewSheet(rows);
        }

        /// <summary>
        /// Each array is one sheet row, read left to right from column A; null leaves a cell empty.
        /// </summary>
        private static object[] Row(params object[] cells) => cells;

        /// <summary>
        /// An all-null row, one cell wide unless a width is given.
        /// </summary>
        private static object[] Blank(int columns = 1) => new object[columns];

        [Fact]
        public void Row27_SquareTable_MakesUsedCells3cmSquare_Row37_UndoRestoresThem()
        {
            using (new ControlsUi())
            {
                // A1 and C3 are the only filled cells, so the used range is A1:C3 and D1 lies
                // outside it.
                Excel.Worksheet ws = Sheet(Row(1.0, null, null), Blank(), Row(null, null, "x"));
                double before = ws.Range["A1"].ColumnWidth;

                new global::EvvoTec.RibbonUI().btnCreateSquareTable_Click(new Control("btnCreateSquareTable"));

                Assert.Equal(11.34, (double)ws.Range["C3"].ColumnWidth, 2);
                Assert.Equal(85.05, (double)ws.Range["A1"].RowHeight, 2);
                // D1 keeps its width, showing only the used columns are resized.
                Assert.Equal(before, (double)ws.Range["D1"].ColumnWidth);

                // 撤销 (WPS) hands UnDoManager.UnDo the last snapshot of the product.
                Assert.True(UnDoManager.UnDo("MelraTec", AddInApp));
                Assert.Equal(before, (double)ws.Range["C3"].ColumnWidth);
                // Only checks that the 3 cm height is gone, not that the original height came
                // back.
                Assert.NotEqual(85.05, (double)ws.Range["A1"].RowHeight);
            }
        }

        /// <summary>
        /// Rows whose pages live on the product's own servers (calculators 28, bid pricing 29, admin
        /// data pages 35) and the account/help rows (31–33), started from OfficeHost as README says:
        /// not signed in, each business page opens the account centre's sign-in page that returns to it.
        /// </summary>
        [Fact]
        public void Rows28to35_ServerPagesOpenTheirSignInAddress_GatedClicksAskToSignIn_HelpWindowsOpen()
        {
            // The "N" Guid format gives 32 hex digits without hyphens, so each run writes to a
            // fresh folder.
            string config = Path.Combine(Path.GetTempPath(), "cost-host-" + Guid.NewGuid().ToString("N"));
            string[] commands =
            {
                "call Miravik.Mix.BusinessCalculatorTaskPane.Show \"钢筋计算\" Reinforcement",
                "call Miravik.Mix.BusinessCalculatorTaskPane.ShowDataPage \"易造价名词数据管理\" Noun 固定右侧",
                "call MelraTec.Component.BidPricingWindow.Show",
                "wait 1500",
                "click btnFeeCALC", "click btnUpgradeMember", "click btnLogin", "click btnFeedback", "click btnLiveHelp",
                "panes",
            };
            string output;
            try
            {
                // The recent-functions list the clicks write goes to a folder of the test's own.
                output = OfficeHostScript.Run("012_EvvoTec/bin/Debug/EvvoTec.dll", commands, new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = config });
            }
            finally
            {
                // Runs even when the script throws, so no temporary folder is left behind.
                if (Directory.Exists(config)) Directory.Delete(config, true);
            }

            // Starts at the last echoed "> panes" command so the asserts see only the final
            // listing; if that echo is absent, LastIndexOf gives -1 and Substring throws.
            string panes = output.Substring(output.LastIndexOf("> panes", StringComparison.Ordinal));
            // Each pane or form line must be followed by its page line; the return address is
            // URL-encoded, %2F standing for '/'.
            Assert.Matches("pane \"钢筋计算\"[^\\n]*\\n\\s*page: [^\\n]*/account/login\\.html\\?returnUrl=[^\\n]*apps%2Fcalculator%2Freinforcement%2Findex\\.html", panes);
            Assert.Matches("pane \"易造价名词数据管理\"[^\\n]*\\n\\s*page: [^\\n]*returnUrl=[^\\n]*apps%2Fdata%2Fnoun%2Findex\\.html", panes);
            Assert.Matches("form \"易造价·投标报价测算\"[^\\n]*\\n\\s*page: [^\\n]*returnUrl=[^\\n]*apps%2Fbid-pricing%2Findex\\.html", panes);
            Assert.Contains("form \"易造价 - 登录\"", panes);
            Assert.Matches("form \"意见反馈\"[^\\n]*\\n\\s*page: file://[^\\n]*/Resources/html/Feedback\\.html", panes);
            Assert.Matches("pane \"易造价客服\"[^\\n]*\\n\\s*page: file://[^\\n]*/PublishHtml/LiveHelp\\.html", panes);
            // 智慧算价检验 (L+L) and 升级会员 (login only) stop at the sign-in.
            Assert.Equal(2, output.Split(new[] { "登录后即可畅享此功能" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void Row30_BookLibrary_ListsTheBundledBookTreeAndDetail_AndRefusesABookNotDownloaded()
        {
            // No ControlsUi here: it would close the book window as a stray form.
            Books.ShowBooksForm("BookDatabase-GL_CLJG_BOOK", null);
            // Last picks the newest window with this title; it throws if none was opened.
            WebViewForm form = Application.OpenForms.OfType<WebViewForm>().Last(f => f.Text == "易造价书库");
            try
            {
                // Post is the helper shared with the pane tests; each call sends one named request
                // to the page and returns its JSON reply.
                JToken books = Rows61to82PaneTests.Post(form, "GetBooksData", new { });
                JToken tree = Rows61to82PaneTests.Post(form, "GetBooksMenuTree", new { bookKey = "GL_CLJG_BOOK" });
                JToken detail = Rows61to82PaneTests.Post(form, "GetBookDetail", new { bookKey = "GL_CLJG_BOOK", KeyID = "2" });
                JToken missing = Rows61to82PaneTests.Post(form, "GetBooksMenuTree", new { bookKey = "NO_SUCH_BOOK" });

                Assert.Equal(new[] { "GL_CLJG_BOOK", "JX_DBFYDGYY_BOOK" }, books.Select(b => (string)b["key"]));
                Assert.Equal(new[] { "钢材", "水泥" }, tree["data"].Select(n => (string)n["Name"]));
                Assert.Equal(new[] { "热轧带肋钢筋", "热轧光圆钢筋" }, tree["data"][0]["SubData"].Select(n => (string)n["Name"]));
                Assert.Equal("HRB400、HRB500", (string)detail["data"]["types"][0]);
                Assert.StartsWith("<div class='detail-section-title'>详细说明</div>", (string)detail["data"]["content"]);
                // An unknown book key gets a message reply, not a tree.
                Assert.Equal("数据库文件不存在", (string)missing["message"]);
            }
            finally
            {
                // Closed in finally because no ControlsUi scope closes it.
                form.Close();
            }
        }

        [Fact]
        public void Row34_CostSettings_LoadsAndSavesAppConfigIniSections()
        {
            // Saved so the INI path used by other tests is restored afterwards.
            string saved = IniFunction.FileName;
            string ini = Path.Combine(Path.GetTempPath(), "cost-settings-" + Guid.NewGuid().ToString("N") + ".ini");
            // chkEnterRightMove is not in the save request, so its lowercase "false" must survive
            // the save untouched.
            File.WriteAllText(ini, "[ChkSetUp]\nchkShowZero=True\nchkEnterRightMove=false\n[ExcelStyle]\nStyle=green\n");
            IniFunction.FileName = ini;
            JToken loaded = null, reply = null;
            // The asserts after ShowCost read values set in this tick, so they rely on ShowCost
            // returning only after the tick has closed the form; the timer polls every 50 ms until
            // the window is visible.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                WebViewForm form = Application.OpenForms.OfType<WebViewForm>().FirstOrDefault(f => f.Text == "设置" && f.Visible);
                // Returning leaves the timer running, so it tries again on the next tick.
                if (form == null) return;
                // Stopped first so a later tick cannot post to the window a second time.
                timer.Stop();
                loaded = Rows61to82PaneTests.Post(form, "LoadSettings", new { });
                // A section given as a plain value (not { 键: 值 }) is skipped.
                reply = Rows61to82PaneTests.Post(form, "SaveSettings", new { settings = new { ChkSetUp = new { chkShowZero = "False" }, ExcelStyle = "blue" } });
                form.Close();
            };
            try
            {
                timer.Start();
                AppSettingsDialog.ShowCost(null, "Node4");

                Assert.Equal("True", (string)loaded["ChkSetUp"]["chkShowZero"]);
                Assert.Equal("green", (string)loaded["ExcelStyle"]["Style"]);
                Assert.True((bool)reply["success"]);
                // Read straight from the file to prove the save reached disk; Style stays green
                // because the plain-value ExcelStyle section is skipped.
                Assert.Equal("False", IniFunction.getString("ChkSetUp", "chkShowZero", "", ini));
                Assert.Equal("false", IniFunction.getString("ChkSetUp", "chkEnterRightMove", "", ini));
                Assert.Equal("green", IniFunction.getString("ExcelStyle", "Style", "", ini));
            }
            finally
            {
                // Restored in this order so the file is removed only after the original path is
                // back.
                timer.Dispose();
                IniFunction.FileName = saved;
                File.Delete(ini);
            }
        }

        [Fact]
        public void Row35_InventoryDataManagement_ListsTheBundledBoqListsNewestFirst_AndFiltersByName()
        {
            // No ControlsUi here: it would close the list window as a stray form.
            using (var form = new global::EvvoTec.QD_InventoryDataManagementList())
            {
                // DoEvents lets the form's load work run before the grid is read.
                form.Show();
                Application.DoEvents();
                var grid = ControlsUi.Field<DataGridView>(form, "grid");
                var status = ControlsUi.Field<System.Windows.Forms.Label>(form, "lblStatus");
                // Returns one column's cell values in grid row order.
                Func<string, object[]> column = name => grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[name].Value).ToArray();

                Assert.Equal("共 3 条清单", status.Text);
                Assert.Equal(new object[] { "第2合同段", "第1合同段", "A标段" }, column("标段名称"));
                // The counts are boxed longs, so 2 and 2L would not compare equal.
                Assert.Equal(new object[] { 2L, 3L, 1L }, column("子目数"));
                Assert.Equal("河南省", column("工程所在地")[0]);

                ControlsUi.SetText(form, "txtKeyword", "国道");
                ControlsUi.Field<Button>(form, "btnSearch").PerformClick();
                Assert.Equal(new object[] { "示例国道改建工程" }, column("项目名称"));

                ControlsUi.SetText(form, "txtKeyword", "隧道");
                ControlsUi.Field<Button>(form, "btnSearch").PerformClick();
                // A keyword with no match empties the grid and the status reads 0.
                Assert.Equal("共 0 条清单", status.Text);
            }
        }

        [Fact]
        public void Row36_RecentFunctions_ListTheLastUngatedClickAndRunItAgain()
        {
            // Saved so the process environment is restored in finally.
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string folder = Path.Combine(Path.GetTempPath(), "cost-history-" + Guid.NewGuid().ToString("N"));
            // Points the recent-functions store at an empty folder, so the list starts blank.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            try
            {
                using (var ui = new ControlsUi())
                {
                    Assert.Same(ControlsUi.App, AddInApp);
                    var ribbon = new global::EvvoTec.RibbonUI();
                    Assert.False(ribbon.GetHistoryItemVisible(new Control("historyItem0")));

                    ribbon.btnWpsUndoLastOperation_Click(new Control("btnWpsUndoLastOperation", "造价工具*撤销"));
                    // Re-runs the newest history entry, which is the click just made.
                    ribbon.OnHistoryRecordLatestClick(new Control("btnHistoryMain"));

                    Assert.True(ribbon.GetHistoryItemVisible(new Control("historyItem0")));
                    // Exactly one entry exists after one click and one re-run.
                    Assert.False(ribbon.GetHistoryItemVisible(new Control("historyItem1")));
                    // Excel keeps its own Ctrl+Z: the WPS undo refuses, once per click and once re-run.
                    Assert.Equal(2, ui.Messages.Count(m => m == "此撤销入口仅用于 WPS；Excel 请使用 Ctrl+Z。"));
                }
            }
            finally
            {
                // Clears cached history as well, so a later test does not see this click.
                HistoryRecordHandler.ClearHistoryCache(null);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Row39_Toone2008Table01_IsRoutedToItsCase_AndAWrongTableIsLeftAlone()
        {
            using (var ui = new ControlsUi())
            {
                // B2 does not hold the expected table title, so Toone refuses and the sheet stays
                // as it was.
                Excel.Worksheet wrong = Sheet(Blank(), Row(null, "其它表"));
                new CostTableFomatterComponent(AddInApp).Toone("btnTW01");
                Assert.Equal("其它表", ControlsUi.V(wrong, "B2"));

                // Traced: deleting row 1 and column A moves B2 to A1 and F5 to E4; row 6 becomes
                // row 5, and row 9 becomes row 6 once rows 7 and 8 also go.
                Excel.Worksheet ws = Sheet(Blank(), Row(null, "总概算表"), Blank(), Blank(),
                    Row(null, null, null, null, null, "工程或费用名称"),
                    Row(1.0, null, null, null, null, "临时工程", 100.0),
                    Row(null, null, null, null, null, "工程或费用名称"),
                    Blank(),
                    Row(2.0, null, null, null, null, "路基工程", 200.0));
                new CostTableFomatterComponent(AddInApp).Toone("btnTW01");

                // Rows 7 and 8 (repeated header, blank) and row 1 are gone; columns A and G too.
                Assert.Equal("总概算表", ControlsUi.V(ws, "A1"));
                Assert.Equal("工程或费用名称", ControlsUi.V(ws, "E4"));
                Assert.Equal("临时工程", ControlsUi.V(ws, "E5"));
                Assert.Equal("路基工程", ControlsUi.V(ws, "E6"));
                Assert.Null(ControlsUi.V(ws, "E7"));
                // Messages from both calls, in order: the refusal, then the success.
                Assert.Equal(new[] { "请选择正确的表格！", "01表整理完毕！" }, ui.Messages);
            }
        }

        [Fact]
        public void Row39_Toone2009Table01_DropsEmptyColumnsRepeatedHeadersAndSignatureRows()
        {
            using (new ControlsUi())
            {
                // Index 13 puts the label in column N of row 4.
                var label = new object[15];
                label[13] = "01表";
                Excel.Worksheet ws = Sheet(Row("总概算表"), Row(null, "示例公路"), Row(null, "建设项目名称：示例公路"), label,
                    Row(null, "项", "工程或费用名称"), Row(null, "一", "临时工程"), Blank(),
                    Row(null, "项", "工程或费用名称"), Row(null, "二", "路基工程"), Row(null, "编制：王五"));

                new CostTableFomatterComponent(AddInApp).Toone("btnTW9-01");

                // Columns D to M hold nothing and are removed, so N (14) moves to D (4); A to C
                // keep their places.
                Assert.Equal("01表", ControlsUi.V(ws, "D4"));
                Assert.Equal(new object[] { "一", "临时工程" }, new[] { ControlsUi.V(ws, "B6"), ControlsUi.V(ws, "C6") });
                Assert.Equal(new object[] { "二", "路基工程" }, new[] { ControlsUi.V(ws, "B7"), ControlsUi.V(ws, "C7") });
                // The signature row, which after the two deletions would sit at row 8, is gone.
                Assert.Null(ControlsUi.V(ws, "B8"));
            }
        }

        [Fact]
        public void Row39_SmartCostAndXjtw01_DeleteBlankRepeatedHeaderAndSignatureRows()
        {
            using (var ui = new ControlsUi())
            {
                // Rows 2 and 3 are blank too, yet C5 stays put, so only blanks below the header
                // are removed.
                Excel.Worksheet smart = Sheet(Row("总 概 算 表"), Blank(), Blank(), Row(null, null, "工程或费用名称"),
                    Row(1.0, null, "临时工程"), Blank(), Row(null, null, "工程或费用名称"), Row(2.0, null, "路基工程"), Blank(), Row(null, null, "编制:张三"));
                new CostTableFomatterComponent(AddInApp).SmartCost("btnZH01");

                Excel.Worksheet xjtw = Sheet(Blank(), Blank(), Blank(), Row("项", "目", "节", null, "工程或费用名称"),
                    Row("一", null, null, null, "临时工程"), Row(null, null, null, null, "工程或费用名称"), Row("二", null, null, null, "路基工程"), Row(null, null, null, null, "编制：李四"));
                new CostTableFomatterComponent(AddInApp).XJTW("btnXJTW01");

                // The repeated header and the blank rows after each data row go, leaving the two
                // items in rows 5 and 6 and nothing in row 7.
                Assert.Equal(new object[] { "临时工程", "路基工程", null }, new[] { ControlsUi.V(smart, "C5"), ControlsUi.V(smart, "C6"), ControlsUi.V(smart, "C7") });
                Assert.Equal(new object[] { "临时工程", "路基工程", null }, new[] { ControlsUi.V(xjtw, "E5"), ControlsUi.V(xjtw, "E6"), ControlsUi.V(xjtw, "E7") });
                Assert.Equal(new[] { "01表整理完毕！", "XJTW2008软件01表整理完毕！" }, ui.Messages);
            }
        }

        [Fact]
        public void Row39_OneClickOrganization_FindsTheHeader_DeletesRepeatsAndPageLines_FormatsAmounts()
        {
            using (var ui = new ControlsUi())
            {
                // The header sits in row 4 under three title lines; the data in rows 5 and 8 is
                // split by a blank row and a repeated header, and C9 holds a page line.
                Excel.Worksheet ws = Sheet(Row("项目：示例公路"), Row("单位：示例单位"), Row("编制范围：K0+000~K1+000"),
                    Row("序号", "工程或费用名称", "单位", "数量", "金额"), Row(1.0, "临时工程", "km", 1.0, 100.5), Blank(),
                    Row("序号", "工程或费用名称"), Row(2.0, "路基工程", "km", 2.0, 2000.0), Row(null, null, "第 1 页 共 1 页"));

                new ReportCleanupManager(AddInApp).OneClickOrganization();

                // Row 8 moves up to row 6 once rows 6 and 7 go; the page line leaves row 9 empty.
                Assert.Equal("临时工程", ControlsUi.V(ws, "B5"));
                Assert.Equal("路基工程", ControlsUi.V(ws, "B6"));
                Assert.Null(ControlsUi.V(ws, "B7"));
                Assert.Null(ControlsUi.V(ws, "C9"));
                // E6 now holds the 2000 amount from row 8, given the accounting format.
                Assert.Equal("_(* #,##0.00_);_(* (#,##0.00);_(* \"-\"??_);_(@_)", (string)ws.Range["E6"].NumberFormatLocal);
                // Single asserts exactly one message, which begins with the A1 title text.
                Assert.StartsWith("项目：示例公路整理完毕！", ui.Messages.Single());
            }
        }

        [Fact]
        public void Row39_BoqSubItems_NumberTheSelectionRowByRow()
        {
            using (new ControlsUi())
            {
                // Two rows of three empty cells, of which only A1:B2 is passed in.
                Excel.Worksheet ws = Sheet(Blank(3), Blank(3));
                // FillBoqSubItems is private static, so it is reached by reflection with the range
                // as its only argument.
                typeof(global::EvvoTec.RibbonUI).GetMethod("FillBoqSubItems", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { ws.Range["A1:B2"] });

                // Letters run across each row before moving down: A1, B1, then A2, B2.
                Assert.Equal(new object[] { "-a", "-b", "-c", "-d" }, new[] { "A1", "B1", "A2", "B2" }.Select(a => ControlsUi.V(ws, a)));
            }
        }

        [Fact]
        public void Row39_BoqNumberFormatter_CompletesRelativeCodesIntoANewColumn_AndRefusesABadColumnName()
        {
            using (var ui = new ControlsUi())
            {
                // Exported codes are text (a typed "-002" would become the number -2).
                Excel.Worksheet ws = Sheet();
                // Set before filling so the cells keep their text form.
                ws.Range["A1:A7"].NumberFormat = "@";
                // Row 3 begins with a full-width dash, which the expected B3 shows is read like
                // "-".
                ControlsUi.Fill(ws, 1, 1, Row("010101-001 挖土方"), Row("-002"), Row("－A"), Row("-1"), Row("-B"), Row("020101"), Row("-003"));
                // The formatter works on the current selection, so A1:A7 is selected first.
                ws.Range["A1:A7"].Select();
                var pane = (UserControl)BOQFomatter.ShowForm();
                try
                {
                    // "1A" is not a valid column name, so the request is refused before any cell
                    // changes.
                    JToken bad = Rows61to82PaneTests.Post(pane, "FormatBoq", new { style = 5, column = "1A" });
                    // No column is given, so the codes go into column B, next to the source.
                    JToken done = Rows61to82PaneTests.Post(pane, "FormatBoq", new { style = 2 });

                    Assert.Equal("输入的列名不合法", (string)bad["msg"]);
                    Assert.Equal("已整理 7 条清单编号。", (string)done["msg"]);
                    // Numeric relatives extend the last full code, a letter becomes the base of the
                    // numbers under it, a new letter is its sibling, and a one-part code keeps the suffix.
                    Assert.Equal(new object[] { "010101-001", "010101-001-002", "010101-001-A", "010101-001-A-1", "010101-001-B", "020101", "020101-001-003" },
                        Enumerable.Range(1, 7).Select(r => ControlsUi.V(ws, "B" + r)));
                    // The source column keeps its text; A1's name after the space is dropped only
                    // from the code in B1.
                    Assert.Equal("010101-001 挖土方", ControlsUi.V(ws, "A1"));
                }
                finally
                {
                    // Disposed in finally so the pane does not outlive the test.
                    pane.Dispose();
                }
            }
        }
    }
}
