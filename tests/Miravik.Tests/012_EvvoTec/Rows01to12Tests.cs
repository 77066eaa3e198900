/*
 * Runs the add-in's jobs 1–12 in-process, calling the worker that a ribbon button reaches. A test
 * either opens a template workbook through an undo transaction, or opens a WebView pane or form
 * and posts page actions to it with the shared Post helper. It then reads the cells or the JSON
 * replies. Boxes answers message boxes on a 50 ms UI timer so that workers showing them do not
 * block, and Pump runs the message loop for pages that load asynchronously. Tests that touch files
 * in user folders record their state first and put it back afterwards.
 */
extern alias MiravikExcel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MelraTec.Common;
using MelraTec.Component;
using MelraTec.Controls;
using Miravik.Common;
using Miravik.Controls.CalcQuantity;
using Miravik.Controls.Menu;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Knowledge;
using Miravik.Tests.Controls;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using MiravikExcel::Miravik.Excel;

namespace Miravik.Tests.CostJobs
{
    /// <summary>
    /// 易造价 jobs 1–12 (job list cost-evvotec.md), run behind the sign-in gate by calling the worker each
    /// callback hands to HandleButtonClick, on stand-in workbooks; then the rule and quota look-up rules.
    /// </summary>
    [Collection("MiravikControls")]
    public class Rows01to12Tests
    {
        /// <summary>
        /// Four levels up from the test binary folder is taken as the repository root.
        /// CostResources is the Resources folder of the 012_EvvoTec project there, which holds the
        /// template files opened below.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        private static readonly string CostResources = Path.Combine(Root, "012_EvvoTec", "Resources");

        /// <summary>Confirms the message boxes a worker shows (and keeps their text), leaving its windows open.</summary>
        private sealed class Boxes : IDisposable
        {
            /// <summary>
            /// Text of each answered box, in the order the timer closed them. Tests search it for
            /// expected warnings.
            /// </summary>
            public readonly List<string> Messages = new List<string>();
            /// <summary>
            /// This is a Windows Forms timer, so it ticks only on the UI thread while a message
            /// loop runs, such as inside a worker's ShowDialog or during Pump. A box shown while no
            /// loop runs is not answered.
            /// </summary>
            private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 50 };

            public Boxes()
            {
                _timer.Tick += (s, e) =>
                {
                    // ToList takes a snapshot first, because closing a box changes
                    // Application.OpenForms during enumeration. The DialogResult.None check skips
                    // a box already answered but not yet gone, so its text is recorded once. Only
                    // forms whose type name is MessageBoxForm are touched.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible && f.DialogResult == DialogResult.None).ToList())
                    {
                        // The message text is read from the form's msgbox_text field through
                        // ControlsUi.Field.
                        Messages.Add(ControlsUi.Field<string>(box, "msgbox_text"));
                        // For a form shown with ShowDialog, setting DialogResult ends the modal
                        // loop, and the worker goes on as if OK had been pressed.
                        box.DialogResult = DialogResult.OK;
                    }
                };
                _timer.Start();
            }

            /// <summary>
            /// Disposing stops further ticks; boxes answered so far stay in Messages.
            /// </summary>
            public void Dispose() => _timer.Dispose();
        }

        /// <summary>
        /// replyType is passed on unchanged. Callers here give it for rule pages, such as
        /// MetrologicalRulesChildrenResponse, and leave it null elsewhere.
        /// </summary>
        private static JToken Post(Control page, string action, object payload, string replyType = null) =>
            Miravik.Tests.ExcelJobs.Rows61to82PaneTests.Post(page, action, payload, replyType);

        /// <summary>
        /// Takes the last match in Application.OpenForms with this title that is not disposed. Last
        /// throws InvalidOperationException when none is open, which fails the test at once.
        /// </summary>
        private static T OpenForm<T>(string title) where T : Form =>
            Application.OpenForms.OfType<T>().Last(f => f.Text == title && !f.IsDisposed);

        /// <summary>
        /// Runs the message loop in 10 ms steps for the full time given; it never ends early. This
        /// lets WebView navigation, posted callbacks and Boxes ticks happen while the test waits.
        /// </summary>
        private static void Pump(int milliseconds)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>
        /// The active workbook is read before the template opens, so the transaction records the
        /// workbook the user was on as the owner. Callers here Commit the returned transaction
        /// before checking the new workbook or undoing.
        /// </summary>
        private static Excel.Workbook OpenTemplate(string relative, out ExcelUndoTransaction transaction)
        {
            Excel.Workbook owner = ControlsUi.App.ActiveWorkbook;
            Excel.Workbook created = ExcelUndoTransaction.OpenWorkbookFromTemplate(ControlsUi.App, Path.Combine(CostResources, relative));
            transaction = ExcelUndoTransaction.BeginCreatedWorkbook(owner, created, "打开计量规范模板");
            return created;
        }

        [Fact]
        public void Row01_BundledSpecificationTemplate_OpensAsOneUndoableNewWorkbook_MissingFileAsksToSignIn()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet mine = ControlsUi.NewSheet(new object[] { "原表" });
                // The template must add exactly one workbook, and undo must take it away again.
                int before = ControlsUi.App.Workbooks.Count;

                Excel.Workbook created = OpenTemplate(@"易造价2013房屋建筑与装饰工程计量规范清单\1.土石方工程.xltx", out ExcelUndoTransaction transaction);
                transaction.Commit();

                var sheet = (Excel.Worksheet)created.Worksheets[1];
                Assert.Equal(before + 1, ControlsUi.App.Workbooks.Count);
                Assert.Equal("010101001", ControlsUi.V(sheet, "A2"));
                Assert.Equal("按设计图示尺寸以建筑物首层建筑面积计算", ControlsUi.V(sheet, "E2"));

                // Undo under the MelraTec name must succeed and close the workbook the transaction
                // created, so the count returns to its earlier value.
                Assert.True(UnDoManager.UnDo("MelraTec", ControlsUi.App));
                Assert.Equal(before, ControlsUi.App.Workbooks.Count);

                // A document not bundled is fetched only for a signed-in user.
                var error = Assert.Throws<UnauthorizedAccessException>(() => BusinessSharedFileDownload.DownloadAsync(
                    CostResources, "易造价2013房屋建筑与装饰工程计量规范清单/2.地基处理与边坡支护工程.xltx", CancellationToken.None).GetAwaiter().GetResult());
                // Assert.Throws matched the type because GetAwaiter().GetResult() rethrows the
                // task's own exception instead of wrapping it in an AggregateException. The
                // message is then compared exactly.
                Assert.Equal("请先登录后下载资料。", error.Message);
            }
        }

        [Fact]
        public void Row02_ChapterTemplate_BringsTheChapterItemsIntoTheNewWorkbook()
        {
            using (new ControlsUi())
            {
                ControlsUi.NewSheet();
                Excel.Workbook created = OpenTemplate(@"2018公路工程清单计量规范表\2018公路工程第200章清单计量规范表.xltx", out ExcelUndoTransaction transaction);
                transaction.Commit();

                var sheet = (Excel.Worksheet)created.Worksheets[1];
                // The chapter template names its first sheet after the chapter and carries its
                // items from row 5, here 203-1-a with its name and unit.
                Assert.Equal("第200章", sheet.Name);
                Assert.Equal(new object[] { "203-1-a", "挖土方", "m3" }, new[] { "A5", "B5", "C5" }.Select(a => ControlsUi.V(sheet, a)).ToArray());
            }
        }

        [Fact]
        public void Row03_SmartPricing_OpensTheServerPageInAWindow()
        {
            using (new Boxes())
            {
                WebPageHelper.ShowTemplate("智慧组价", "http://127.0.0.1:9/app/admin/EvvoTecWeb/EasySearchCloud.aspx", Miravik.Model.WindowSizeType.ExtraLargerScreen);
                WebViewForm form = OpenForm<WebViewForm>("智慧组价");
                // The wait gives the WebView time to start and navigate. Source can be null until
                // then, and ?. turns that into a failed comparison rather than a
                // NullReferenceException.
                Pump(300);
                Assert.Equal("http://127.0.0.1:9/app/admin/EvvoTecWeb/EasySearchCloud.aspx", form.WebView.Source?.AbsoluteUri);
                form.Close();
            }
        }

        [Fact]
        public void Row04_SmartQuantity_WindowRoutesTheHelpActionsOfItsPage()
        {
            using (var boxes = new Boxes())
            {
                var quantity = new ucCalcQuantityHtml();
                // Attach must set HelpActionHandler; the control is then shown in a BaseForm shell
                // as the worker would show it.
                SmartQuantityHelpActions.Attach(quantity);
                var shell = new BaseForm(Miravik.Model.WindowSizeType.ExtraLargerScreen) { Text = "智慧算量" };
                quantity.Dock = DockStyle.Fill;
                shell.Controls.Add(quantity);
                shell.Show();

                Assert.NotNull(quantity.HelpActionHandler);
                // An action name the handler does not know gives a reply whose success is false.
                // JObject.FromObject makes the reply readable whatever type the handler returns.
                Assert.False((bool)JObject.FromObject(quantity.HelpActionHandler("NoSuchAction"))["success"]);
                shell.Close();
            }
        }

        [Fact]
        public void Row05_EngineeringModel_KeepsOnlyTheKnownPreferences()
        {
            // Traced: theme "dark" and the bool labels are kept. grid arrives as the string
            // "true", not a bool, and comes out false. ground is added as false, and script is
            // dropped.
            JObject clean = EngineeringModelPolicy.CleanPreferences(JObject.Parse("{\"theme\":\"dark\",\"labels\":true,\"grid\":\"true\",\"script\":\"x\"}"));

            Assert.Equal("{\"theme\":\"dark\",\"labels\":true,\"grid\":false,\"ground\":false}", clean.ToString(Newtonsoft.Json.Formatting.None));
            // A theme outside the known values comes back as "light".
            Assert.Equal("light", (string)EngineeringModelPolicy.CleanPreferences(JObject.Parse("{\"theme\":\"blue\"}"))["theme"]);
            // The model library is a page of the sign-in centre: without one it is not opened anywhere else.
            Assert.False(EngineeringModelPolicy.IsOwnPage("http://models.example:88/ModelLibrary/"));
        }

        [Fact]
        public void Row06_CalculationSheet_ComputesResultsAndNamesTheRowOfAFaultyFormula()
        {
            using (var ui = new ControlsUi())
            {
                string saved = IniFunction.FileName;
                // Points the settings file at a fresh temporary ini so that creating the
                // calculation sheet does not write to the real one. The finally block deletes the
                // file and restores the old name.
                IniFunction.FileName = Path.Combine(Path.GetTempPath(), "evvo-calc-" + Guid.NewGuid().ToString("N") + ".ini");
                try
                {
                    Excel.Worksheet ws = ControlsUi.NewSheet();
                    Excel.Worksheet sheet = ws;
                    CalculationSheetPart.CreateAndBeautifySheet(ref sheet, "btnCalculationSheet", ws.Range["A1"]);
                    // Events are off while the expressions are typed, so sheet handlers do not
                    // react to each cell. Recalculation is then started once, by hand.
                    ControlsUi.App.EnableEvents = false;
                    ws.Range["E2"].Value2 = "2*(3+4)";
                    ws.Range["E3"].Value2 = "12.5*(2";
                    ControlsUi.App.EnableEvents = true;

                    // Evaluates the expressions in column E into column F. 2*(3+4) gives 14 in F2,
                    // while the unbalanced 12.5*(2 leaves F3 empty.
                    MiravikSheet.RecalculateSheetSheet();

                    Assert.Equal(14.0, Convert.ToDouble(ControlsUi.V(ws, "F2")));
                    Assert.Null(ControlsUi.V(ws, "F3"));
                    // The messages collected by ControlsUi must name row 3 and the missing right
                    // bracket.
                    Assert.Contains(ui.Messages, m => m.Contains("第3行") && m.Contains("缺少右括号"));
                }
                finally
                {
                    File.Delete(IniFunction.FileName);
                    IniFunction.FileName = saved;
                }
            }
        }

        [Fact]
        public void Row07_EngineeringMaterials_PageGetsTheTreeAndRefusesANodeWithoutId()
        {
            using (new Boxes())
            {
                // Called with an empty string; the test only needs the form it opens, found by its
                // title.
                EngineeringMaterials.ShowEngineeringMaterialsForm("");
                WebViewForm form = OpenForm<WebViewForm>("易造价工程资料库");

                // The catalogue comes from the server only with a signed-in token: the tree is empty.
                JToken tree = Post(form, "GetEngineeringMaterialsTree", new { });
                Assert.True((bool)tree["success"]);
                // The reply still reports success, with an empty tree array rather than an error.
                Assert.Empty((JArray)tree["tree"]);
                // A node given only a nodeUrl is refused, with the exact error text about the
                // empty node ID.
                Assert.Equal("节点ID不能为空", (string)Post(form, "GetNodeContent", new { nodeUrl = "x" })["error"]);
                form.Close();
            }
        }

        [Fact]
        public void Row08_MeasurementRules_TreeFromTheBundledDatabase_ChosenRulesWrittenInSixColumns()
        {
            using (var boxes = new Boxes())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet();
                // A2 is the active cell, so the generated table starts on row 2.
                ws.Range["A2"].Select();
                WebViewUserControl pane = NewMetrologicalRules.ShowMetrologicalRulesForm("MaterialList_State=3");

                // Children of A.1 come from the bundled database, as code-and-name strings in code
                // order.
                JToken children = Post(pane, "GetMetrologicalRulesChildren", new { parentKeyId = "A.1" }, "MetrologicalRulesChildrenResponse");
                Assert.Equal(new[] { "010101001 平整场地", "010101002 挖一般土方", "010101003 挖沟槽土方" }, children["data"].Select(n => (string)n["name"]));

                JToken generated = Post(pane, "GenerateRules", new { selectedNodes = new[] { "010101001", "010101002" } }, "GenerateRulesResponse");

                Assert.True((bool)generated["success"]);
                // The six header cells fill A2:F2 at the active cell. The two chosen rules follow
                // on rows 3 and 4.
                Assert.Equal(new object[] { "子目号", "子目名称", "单位", "特征", "工程量计量", "工程内容" },
                    new[] { "A2", "B2", "C2", "D2", "E2", "F2" }.Select(a => ControlsUi.V(ws, a)).ToArray());
                Assert.Equal("平整场地", ControlsUi.V(ws, "B3"));
                Assert.Equal("按设计图示尺寸以体积计算", ControlsUi.V(ws, "E4"));
                // 子目号 stays text with its leading 0, not the number 10101001.
                Assert.Equal(new object[] { "010101001", "010101002" }, new[] { "A3", "A4" }.Select(a => ControlsUi.V(ws, a)).ToArray());
                // Text, the shown string, must also keep the leading zero, so the cell is not a
                // number formatted to look like one.
                Assert.Equal("010101001", (string)ws.Range["A3"].Text);
            }
        }

        [Fact]
        public void Row09_SyncWithoutSignIn_LeavesTheBundledRuleListAndItsMenu()
        {
            string json = Path.Combine(MiravikInfo.CurrentPath, "Resources", "MetrologicalRules.json");
            // The bundled MetrologicalRules.json must keep its last-write time, so the sync run
            // without a sign-in may not rewrite it.
            DateTime written = File.GetLastWriteTimeUtc(json);

            MetrologicalRulesService.SyncRulesJson();
            MetrologicalRulesService.ForceRefreshData();
            // The loop below waits up to 10 s for MetrologicalRules to fill after the refresh,
            // then goes on whether or not it has.
            var until = DateTime.UtcNow.AddSeconds(10);
            while (MetrologicalRulesService.MetrologicalRules.Count == 0 && DateTime.UtcNow < until) Thread.Sleep(50);

            Assert.Equal(written, File.GetLastWriteTimeUtc(json));
            string menu = MetrologicalRulesService.GetMetrologicalRules("menuSpbtnMetrologicalRulesGL1", false);
            // Detail_1 must appear before Detail_2 in the menu XML, and Detail_3 must be present,
            // so the menu lists the bundled rules in order.
            Assert.True(menu.IndexOf("btnMetrologicalRuleDetail_1", StringComparison.Ordinal) < menu.IndexOf("btnMetrologicalRuleDetail_2", StringComparison.Ordinal));
            Assert.Contains("btnMetrologicalRuleDetail_3", menu);
        }

        [Fact]
        public void Row10_RuleBooks_MenuListsTheBundledBooks_ReadingStopsAtSignIn()
        {
            using (var boxes = new Boxes())
            {
                JArray books = MeasurementRuleBookWindow.ListMenuBooks();
                // The bundled books are grouped by category, with 公路 listed before 房建.
                Assert.Equal(new[] { "公路", "房建" }, books.Select(b => (string)b["category"]));

                string saved = null;
                // The getter returns null, so no stored configuration exists, and the setter
                // captures what the pane saves.
                WebViewUserControl pane = MeasurementRuleBookWindow.Show("jtg-boq-2018", () => null, value => saved = value);
                // With nothing stored, navWidth comes back as the default 260.
                Assert.Equal(260, (int)Post(pane, "LoadBookConfig", new { })["data"]["navWidth"]);
                Assert.True((bool)Post(pane, "SaveBookConfig", new { config = new { navWidth = 900, helpCollapsed = false } })["success"]);
                // Saving a navWidth of 900 stores 600, so the width is capped. The saved JSON
                // lists helpCollapsed before navWidth.
                Assert.Equal("{\"helpCollapsed\":false,\"navWidth\":600}", saved);

                JToken outline = Post(pane, "GetBookOutline", new { requestId = 1 });
                // The outline needs a signed-in account: the reply is a failure whose message asks
                // the user to sign in before querying quotas.
                Assert.False((bool)outline["success"]);
                Assert.Contains("请先登录易造价后查询定额。", (string)outline["message"]);

                // The catalogue opens a listed book (the ribbon's OpenMeasurementRuleBook) and refuses one it does not list.
                string opened = null;
                // The first delegate receives the id of the book to open, as the ribbon's
                // OpenMeasurementRuleBook would.
                WebViewUserControl catalog = MeasurementRuleBookCatalogWindow.Show(id => opened = id, () => null, value => { });
                Assert.True((bool)Post(catalog, "OpenRuleBook", new { bookId = "gb50854-2013" })["success"]);
                // The delegate has run once the message loop has been pumped, so opened is checked
                // after Pump rather than straight after the reply.
                Pump(200);
                Assert.Equal("gb50854-2013", opened);
                Assert.False((bool)Post(catalog, "OpenRuleBook", new { bookId = "gb99999" })["success"]);
                // The unlisted id gives success false and a message box, which Boxes answered and
                // recorded.
                Assert.Contains(boxes.Messages, m => m.Contains("所选规范版本已不存在，请刷新目录。"));
            }
        }

        [Fact]
        public void Row11_MunicipalStandardReader_ShowsTheBundledDocumentAndSavesItsSettings()
        {
            string saved = null;
            // The config getter returns fontSize 14 and the setter captures what is saved.
            Control reader = KnowledgeReaderPage.Create("gbt50857-2024", "市政工程工程量计算标准", "btnMunicipalQuantityStandard", "Cost", () => "{\"fontSize\":14}", v => saved = v);

            JToken document = Post(reader, "GetDocument", new { });
            // GetDocument hands the stored config back as the same string, alongside the document.
            // The first item of the first section carries code 040101001.
            Assert.Equal("{\"fontSize\":14}", (string)document["config"]);
            Assert.Equal("040101001", (string)document["document"]["sections"][0]["items"][0]["code"]);
            Assert.True((bool)Post(reader, "SaveConfig", new { config = "{\"fontSize\":16}" })["success"]);
            Assert.Equal("{\"fontSize\":16}", saved);

            // Both delegates are null here. An unknown document id is answered with a message that
            // names the title passed in.
            Control missing = KnowledgeReaderPage.Create("no-such-doc", "无此文档", "x", "Cost", null, null);
            Assert.Equal("未找到文档：无此文档", (string)Post(missing, "GetDocument", new { })["message"]);
        }

        [Fact]
        public void Row12_QuotaQuery_KeepsItsLayoutButRefusesDataWithoutTheQueryPermission()
        {
            // The window's local quota store makes its cache folder; a run that found none leaves none.
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Miravik", "QuotaCatalog");
            // Taken before the window opens, so the final delete removes the cache folder only
            // when this run created it.
            bool hadCache = Directory.Exists(cache);
            using (var boxes = new Boxes())
            {
                string saved = null;
                QuotaCatalogWindow.Show(() => saved, value => saved = value);
                WebViewForm form = OpenForm<WebViewForm>("易造价 · 定额查询");

                // Out-of-range values are replaced before saving: scope "everything" becomes
                // "current", leftWidth 900 becomes 650, and topRatio 10 becomes 25.
                Post(form, "SaveQuotaConfig", new { config = new { scope = "everything", leftWidth = 900, topRatio = 10 } });
                JObject config = JObject.Parse(saved);
                Assert.Equal("current", (string)config["scope"]);
                Assert.Equal(650, (int)config["leftWidth"]);
                Assert.Equal(25, (int)config["topRatio"]);
                // The getter reads the same saved variable, so loading gives back the adjusted
                // width 650, not 900.
                Assert.Equal(650, (int)Post(form, "LoadQuotaConfig", new { })["config"]["leftWidth"]);

                // The layout works without an account, but the catalogue needs query permission
                // and is refused with that message.
                JToken catalog = Post(form, "LoadQuotaCatalog", new { requestId = 7 });
                Assert.False((bool)catalog["success"]);
                Assert.Equal("当前账户没有有效的易造价查询权限。", (string)catalog["message"]);
                form.Close();
            }
            if (!hadCache && Directory.Exists(cache)) Directory.Delete(cache, true);
        }

        [Fact]
        public void Rules_RuleSearch_KeepsTheRootsOfMatchesAndEveryKeywordMustMatch()
        {
            // Opened on the gl2018-rules set; the other arguments are passed as given.
            WebViewUserControl pane = NewMetrologicalRules.ShowMetrologicalRulesForm("1", false, "1", "gl2018-rules");

            // Space-separated keywords must all match. Matches are returned as their root nodes,
            // here only 200.
            JToken found = Post(pane, "SearchMetrologicalRulesTree", new { keyword = "挖 石方", requestId = 1 }, "MetrologicalRulesTreeResponse");
            Assert.Equal(new[] { "200" }, found["data"].Select(n => (string)n["keyId"]));
            // 挖 matches but 桥梁 does not, so no root is returned.
            JToken none = Post(pane, "SearchMetrologicalRulesTree", new { keyword = "挖 桥梁", requestId = 2 }, "MetrologicalRulesTreeResponse");
            Assert.Empty((JArray)none["data"]);
            JToken detail = Post(pane, "GetNodeDetail", new { nodeId = "204-1-a" }, "MetrologicalRulesNodeDetailResponse");
            // fullPath joins the node's ancestors and the node itself with "/".
            Assert.Equal("路基/填方路基/路基填筑/利用土方", (string)detail["data"]["fullPath"]);
        }

        [Fact]
        public void Rules_InsertToList_AddsTheMissingParentAboveTheChosenItems_AndAtMostTwentyAreGenerated()
        {
            using (var boxes = new Boxes())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "子目号", "子目名称", "单位" }, new object[] { "200", "路基" });
                // The sheet has a header row and the chapter row 200 路基, with A3 active.
                ws.Range["A3"].Select();
                WebViewUserControl pane = NewMetrologicalRules.ShowMetrologicalRulesForm("MaterialList_State=1");

                JToken inserted = Post(pane, "InsertToList", new { selectedNodes = new[] { new { keyId = "203-1-a" }, new { keyId = "203-1-b" } } }, "InsertToListResponse");
                Assert.True((bool)inserted["success"]);
                // The parent 203-1 is not on the sheet yet, so it is written above its two chosen
                // children on rows 4 to 6. C5 carries the first child's unit.
                Assert.Equal(new object[] { "203-1", "203-1-a", "203-1-b" }, new[] { "A4", "A5", "A6" }.Select(a => ControlsUi.V(ws, a)).ToArray());
                Assert.Equal("m3", ControlsUi.V(ws, "C5"));

                // Twenty-one keys exceed the limit of 20. The reply is the count message even
                // though k1 to k21 name no rules.
                JToken tooMany = Post(pane, "GenerateRules", new { selectedNodes = Enumerable.Range(1, 21).Select(i => "k" + i).ToArray() }, "GenerateRulesResponse");
                Assert.Equal("选择数量超过 20 条", (string)tooMany["message"]);
            }
        }

        [Fact]
        public void Rules_IndicatorHistory_DropsBlankAndRepeatedSearches_AndKeepsOldSingleTypes()
        {
            string history = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Miravik", "IndicatorPriceQueryV2", "anonymous.json");
            // Files for the user without a sign-in are kept in anonymous.json. Its bytes are saved
            // first so that the finally block can restore the file, or delete it if none existed.
            byte[] kept = File.Exists(history) ? File.ReadAllBytes(history) : null;
            using (new Boxes())
            {
                try
                {
                    IndicatorPriceQueryV2.Show();
                    WebViewForm form = OpenForm<WebViewForm>("易造价指标价格");
                    // The four entries cover a keyword with spaces, the same keyword repeated, a
                    // blank keyword, and an entry in the old shape with a single indicator type.
                    Post(form, "SaveIndicatorPriceQueryV2History", new
                    {
                        history = new object[]
                        {
                            new { keyword = " 住宅 ", engineeringTypeKeyId = "E1" },
                            new { keyword = "住宅", engineeringTypeKeyId = "E1" },
                            new { keyword = "  " },
                            new { keyword = "办公楼", indicatorTypeKeyId = "I1", indicatorTypeName = "造价指标" }
                        }
                    });

                    JArray loaded = (JArray)Post(form, "LoadIndicatorPriceQueryV2History", new { })["history"];
                    // " 住宅 " is trimmed, and the repeat 住宅 then matches it, so one entry stays.
                    // The blank entry is dropped, which leaves two entries. Loaded property names
                    // use Pascal case.
                    Assert.Equal(new[] { "住宅", "办公楼" }, loaded.Select(h => (string)h["Keyword"]));
                    // The single indicatorTypeKeyId of the old shape comes back as the first
                    // element of an IndicatorTypes array.
                    Assert.Equal("I1", (string)loaded[1]["IndicatorTypes"][0]["KeyId"]);
                    // The prices themselves come from the server only with a signed-in token.
                    Assert.False((bool)Post(form, "LoadIndicatorPriceQueryV2Data", new { keyword = "住宅" })["success"]);
                    form.Close();
                }
                finally
                {
                    // The history file is put back even when an assertion failed.
                    if (kept != null) File.WriteAllBytes(history, kept);
                    else if (File.Exists(history)) File.Delete(history);
                }
            }
        }
    }
}
