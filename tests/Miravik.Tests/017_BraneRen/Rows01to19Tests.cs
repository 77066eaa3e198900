/*
 * Tests BraneRen's PowerPoint workers and page handlers on presentations created in one shared
 * PowerPoint application held by PptHandler. NewSlide binds PptStaHandler to the test thread
 * before each use. Post drives a WebView page by simulating the page's JSON message and pumping
 * events until a matching reply is posted back. Tests then check shapes, fonts, files and the
 * messages ControlsUi recorded, reaching internal methods through reflection where needed. Files
 * and history changed outside the temp folder are deleted or restored in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.PowerPoint.Controls;
using Miravik.Tests.Controls;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Miravik.Tests.BraneRen
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    /// <summary>BraneRen jobs 8–19: the workers behind the gated buttons and the pages' handlers, run on a stand-in presentation.</summary>
    // ControlsUi answers every open form of the process, so this runs with the other ControlsUi tests, alone.
    [Collection("MiravikControls")]
    public class Rows01to19Tests
    {
        /// <summary>
        /// Four levels up from the test output folder, then into the add-in project's bin/Debug,
        /// where BraneRen.dll is loaded from.
        /// </summary>
        private static readonly string AddInFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "017_BraneRen", "bin", "Debug"));

        /// <summary>
        /// One application is shared by every test in the class and created on the first NewSlide.
        /// </summary>
        private static PowerPoint.Application _app;

        /// <summary>A new active presentation of the process's PowerPoint (the one PptHandler and PptStaHandler hold) with one blank slide.</summary>
        private static PowerPoint.Slide NewSlide()
        {
            // Initialize runs only once. Later calls reuse the same application, so every
            // presentation belongs to it.
            _app = _app ?? PptHandler.Initialize(new PowerPoint.Application()).pptApp;
            BindStaHandlerToThisThread();
            PowerPoint.Presentation p = _app.Presentations.Add();
            PowerPoint.Slide slide = p.Slides.Add(1, PowerPoint.PpSlideLayout.ppLayoutBlank);
            // Selecting the slide makes it the current one for features that act on the active
            // slide.
            slide.Select();
            return slide;
        }

        /// <summary>
        /// PptStaHandler's work runs on the test's thread (which pumps while a page message is answered): a second message loop
        /// of its own would take the X events (clipboard, message boxes) of the tests that follow.
        /// </summary>
        private static void BindStaHandlerToThisThread()
        {
            Type type = typeof(PptStaHandler);
            FieldInfo thread = type.GetField("staThread", BindingFlags.NonPublic | BindingFlags.Static);
            // If the handler is already bound to this thread, nothing is replaced, so repeated
            // NewSlide calls keep the same handler.
            if (thread.GetValue(null) == Thread.CurrentThread) return;
            // The handler is built through its non-public constructor, which takes the
            // application.
            var handler = (PptStaHandler)Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { _app }, null);
            var invoker = new Control();
            // Reading Handle creates the window handle on this thread, so calls marshalled through
            // invokerControl run here while the test pumps events.
            _ = invoker.Handle;
            // The invoker is set on the handler before the handler is published as the static
            // instance.
            type.GetField("invokerControl", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(handler, invoker);
            type.GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, handler);
            thread.SetValue(null, Thread.CurrentThread);
        }

        private static PowerPoint.Shape Box(PowerPoint.Slide slide, float left, string text)
        {
            // A 200x100 rectangle at the given left and top 100. The tests space boxes 300 points
            // apart so they do not overlap.
            PowerPoint.Shape s = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, left, 100, 200, 100);
            s.TextFrame.TextRange.Text = text;
            return s;
        }

        /// <summary>Posts { action, id, payload } as the page would and waits for the reply to the id, or the first push of replyType.</summary>
        private static JToken Post(Control page, string action, object payload, string replyType = null)
        {
            // The page must be a WebViewForm or a WebViewUserControl; any other control makes the
            // cast throw.
            var web = page is WebViewForm dialog ? dialog.WebView : ((WebViewUserControl)page).WebView;
            // Creating the control starts the WebView. Events are pumped for up to five seconds
            // until CoreWebView2 exists.
            page.CreateControl();
            var clock = Stopwatch.StartNew();
            while (web.CoreWebView2 == null && clock.ElapsedMilliseconds < 5000) Application.DoEvents();
            var core = web.CoreWebView2;
            string id = Guid.NewGuid().ToString("N");
            // Messages already posted are counted first, so only replies that arrive after this
            // message are examined.
            int before = core.PostedMessages.Count;
            core.SimulateWebMessage(new JObject { ["action"] = action, ["id"] = id, ["payload"] = JToken.FromObject(payload) }.ToString());
            // The same clock keeps running, so the ten-second limit includes the initialisation
            // wait.
            while (clock.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                // Every pass rescans all newer messages. The reply matches by id, or by type when
                // replyType is given, and its payload is returned.
                foreach (string posted in core.PostedMessages.Skip(before))
                {
                    JObject reply = JObject.Parse(posted);
                    if (replyType == null ? (string)reply["id"] == id : (string)reply["type"] == replyType) return reply["payload"];
                }
            }
            throw new TimeoutException("no reply to " + action);
        }

        /// <summary>
        /// Minimal IRibbonControl carrying only an Id, which is all the history calls below read.
        /// </summary>
        private sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id) { Id = id; }
            public string Id { get; }
            public dynamic Context => null;
            public string Tag => "";
        }

        [Fact]
        public void Row07_Library_SignedOutHandsOverToTheLogin()
        {
            bool loginAsked = false;

            // When signed out, Show calls the login callback instead of opening the library
            // window.
            Miravik.Mix.Library.Show(() => loginAsked = true);

            Assert.True(loginAsked);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Text == "构件库");
        }

        [Fact]
        public void Row08_OcrTable_HtmlCellsKeepTheirSpans()
        {
            // The recognised HTML (the stand-in OCR server gives none) is parsed into a grid; a spanned cell covers its slots.
            Type ribbon = Assembly.LoadFrom(Path.Combine(AddInFolder, "BraneRen.dll")).GetType("BraneRen.RibbonUI", true);
            object ui = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(ribbon);
            var grid = (Array)ribbon.GetMethod("ParseHtmlTable", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(ui, new object[] { "<table><tr><td colspan=\"2\">标题</td></tr><tr><td>甲</td><td>1</td></tr></table>" });

            // The colspan-2 title fills both slots of row 0, so two rows give a 2x2 grid.
            Assert.Equal(new[] { 2, 2 }, new[] { grid.GetLength(0), grid.GetLength(1) });
            dynamic head = grid.GetValue(0, 0), second = grid.GetValue(1, 1);
            Assert.Equal("标题", (string)head.Value);
            Assert.Equal(2, (int)head.ColSpan);
            Assert.Equal("1", (string)second.Value);
        }

        [Fact]
        public void Row10_DefaultTableStyle_StylesTheTablesOfTheCurrentSlide()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                // A 2x2 table with text in row 2, column 1, so a body cell can be checked against
                // the header row.
                PowerPoint.Table table = slide.Shapes.AddTable(2, 2).Table;
                table.Cell(2, 1).Shape.TextFrame.TextRange.Text = "甲";

                RFunction.SetDefaultTableStyle();

                PowerPoint.TextRange text = table.Cell(2, 1).Shape.TextFrame.TextRange;
                // The expected font is read from the same DefaultTable/FontName INI key, with
                // Calibri when it is missing.
                Assert.Equal(IniFunction.getString("DefaultTable", "FontName", "Calibri", IniFunction.FileName), text.Font.Name);
                // The header and body cells end up with different fill colours.
                Assert.NotEqual(table.Cell(1, 1).Shape.Fill.ForeColor.RGB, table.Cell(2, 1).Shape.Fill.ForeColor.RGB);
                Assert.Contains("共处理 1 个表格", ui.Messages.Last());
            }
        }

        [Fact]
        public void Row12_FontUnify_StylesTheSelectedShapesText_AndAsksForAFontName()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                Box(slide, 100, "甲");
                Box(slide, 400, "乙");
                PowerPoint.Shape untouched = Box(slide, 700, "丙");
                // Only the first two boxes are selected; the third must keep its original font.
                slide.Shapes.Range(new object[] { 1, 2 }).Select();
                UserControl page = TextStyleLibrarySidebar.ShowFontUnifyForm();

                // ApplyFont with no fontName is refused with a message.
                Assert.Equal("字体名称不能为空", (string)Post(page, "ApplyFont", new { })["message"]);
                Assert.True((bool)Post(page, "ApplyStyle", new { styleName = "标题", fontName = "楷体", fontSize = 28, fontWeight = "bold", color = "#FF0000" })["success"]);

                foreach (int i in new[] { 1, 2 })
                {
                    PowerPoint.Font font = slide.Shapes[i].TextFrame.TextRange.Font;
                    Assert.Equal("楷体", font.Name);
                    Assert.Equal(28f, font.Size);
                    Assert.Equal(MsoTriState.msoTrue, font.Bold);
                    // #FF0000 is red: Office keeps red in the low byte.
                    Assert.Equal(0x0000FF, font.Color.RGB);
                }
                Assert.NotEqual("楷体", untouched.TextFrame.TextRange.Font.Name);
            }
        }

        [Fact]
        public void Row13_SlideTemplate_ListsTemplateFiles_AppliesOne_AndRecordsItAsRecent()
        {
            using (new ControlsUi())
            {
                // Template files are listed from Documents/MiravikPowerPoint/Templates, so the
                // test saves one there.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MiravikPowerPoint", "Templates");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "行测试模板.pptx");
                // The template comes from its own new presentation with a slide width of 720. A
                // second new presentation becomes the target.
                PowerPoint.Presentation template = (PowerPoint.Presentation)NewSlide().Parent;
                template.PageSetup.SlideWidth = 720;
                template.SaveAs(file);
                PowerPoint.Slide slide = NewSlide();
                try
                {
                    UserControl page = SlideTemplatePanel.ShowSlideTemplate();
                    // The listed entry is found by file path, and its Id is what ApplyTemplate and
                    // the recent list use.
                    JToken listed = Post(page, "GetAvailableTemplates", new { })["templates"].First(t => (string)t["FilePath"] == file);
                    Assert.Equal("模板不存在", (string)Post(page, "ApplyTemplate", new { templateId = "无" })["message"]);

                    Assert.True((bool)Post(page, "ApplyTemplate", new { templateId = (string)listed["Id"] })["success"]);

                    // Applying the template carries its 720-point slide width into the target
                    // presentation.
                    Assert.Equal(720f, ((PowerPoint.Presentation)slide.Parent).PageSetup.SlideWidth);
                    // The template just applied comes first in the recent list.
                    Assert.Equal((string)listed["Id"], (string)Post(page, "GetRecentTemplates", new { })["recentTemplates"][0]);
                }
                finally
                {
                    // The template file is removed so later runs and other listings do not see it.
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void Row14_ChartBuilder_AddsTheChart_ThenUpdatesIt()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                UserControl page = ChartBuilderPanel.ShowChartBuilder();
                var data = new
                {
                    chartType = "column",
                    title = "销售额",
                    categories = new[] { new { name = "一月" }, new { name = "二月" } },
                    series = new[] { new { name = "甲", data = new[] { 1.0, 2.0 } } }
                };

                // A chart with no categories and no series is refused.
                Assert.False((bool)Post(page, "CreateChart", new { chartType = "column", categories = new object[0], series = new object[0] })["success"]);
                Assert.True((bool)Post(page, "CreateChart", data)["success"]);
                // Single proves exactly one chart shape was added, and the same shape is checked
                // after the update.
                PowerPoint.Shape chart = slide.Shapes.Cast<PowerPoint.Shape>().Single(s => s.HasChart == MsoTriState.msoTrue);
                Assert.Equal("销售额", chart.Chart.ChartTitle.Text);

                // The update changes the type to line and the title to 利润 on the existing chart
                // shape.
                Assert.True((bool)Post(page, "UpdateExistingChart", new { chartType = "line", title = "利润", data.categories, data.series })["success"]);
                Assert.Equal("利润", chart.Chart.ChartTitle.Text);
            }
        }

        [Fact]
        public void Row15_CollectText_SavesTheSelection_AndInsertsItBack()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                Box(slide, 100, "甲");
                Box(slide, 400, "乙");
                slide.Shapes.Range(new object[] { 1, 2 }).Select();
                var library = new Miravik.PowerPoint.Component.MaterialLibrary.PptMaterialLibraryService();

                // Saving two selected shapes gives an entry of type "object" with ObjectCount 2.
                var saved = library.SaveMaterial(new Miravik.PowerPoint.Component.MaterialLibrary.PptMaterialCaptureOptions { Title = "两个形状" });
                try
                {
                    Assert.Equal(new object[] { "object", 2 }, new object[] { saved.Type, saved.ObjectCount });
                    // A blank id is rejected with ArgumentException.
                    Assert.Throws<ArgumentException>(() => library.UpdateMaterial(" ", null));

                    // The originals are deleted first, so the two shapes found afterwards can only
                    // come from the inserted material, in the same order.
                    slide.Shapes.Range(new object[] { 1, 2 }).Delete();
                    library.InsertMaterial(saved.Id);

                    Assert.Equal(new[] { "甲", "乙" }, slide.Shapes.Cast<PowerPoint.Shape>().Select(s => s.TextFrame.TextRange.Text));
                }
                finally
                {
                    // The saved material is removed even when an assertion fails.
                    library.DeleteMaterial(saved.Id);
                }
            }
        }

        [Fact]
        public void Row16_VbaLibrary_AddsTheModuleAndRemovesIt_WhenTheHostCannotRunIt()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                // The page's "Apply" hands code and entry to this worker.
                var helper = new Miravik.PowerPoint.Component.VBAHelperV2();

                // Blank code is rejected with ArgumentException before any module is added.
                Assert.Throws<ArgumentException>(() => helper.ExecuteVbaFromString(" ", "VBAEntryMacro"));
                // Running real code fails with a COMException, which is followed by the check that
                // the temporary module was removed.
                Assert.ThrowsAny<System.Runtime.InteropServices.COMException>(() => helper.ExecuteVbaFromString("Sub VBAEntryMacro()\nEnd Sub", "VBAEntryMacro"));

                // The stand-in has no VBA runtime: the run fails and the temporary module is gone again.
                Assert.Equal(0, ((PowerPoint.Presentation)slide.Parent).VBProject.VBComponents.Count);
            }
        }

        [Fact]
        public void Row17_UnprotectVba_OpensTheEditorOfAnAccessibleProject()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();

                // When the project is accessible, the editor window is shown and a message
                // confirms it.
                RFunction.UnprotectVbaProject();

                Assert.True(slide.Application.VBE.MainWindow.Visible);
                Assert.Contains("已打开VBA编辑器", ui.Messages.Last());
            }
        }

        [Fact]
        public void Row18_FastCollection_RunsAFavouriteFeature_AndDeletesIt()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                PowerPoint.Shape box = Box(slide, 100, "甲");
                // The box is made bold and selected, and the SetDefaultText feature is expected to
                // clear the bold.
                box.TextFrame.TextRange.Font.Bold = MsoTriState.msoTrue;
                box.Select();
                ReflectionFunction.SetProvider(new PptRFunctionTypeProvider());
                // The key is not yet a favourite, so the toggle adds it.
                ReflectionFunction.ReflectionJson_Toggle(new Feature { KeyID = "btnDefaultText", name = "恢复默认文本", FunctionName = "SetDefaultText" }, null);
                // FastCollection is internal to the add-in: its page factory is reached as RFunction.GetFastCollection reaches it.
                var page = (UserControl)typeof(RFunction).Assembly.GetType("Miravik.PowerPoint.Controls.FastCollection", true)
                    .GetMethod("GetFastCollection", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

                Assert.Contains(Post(page, "LoadFeatures", new { })["data"], f => (string)f["keyID"] == "btnDefaultText");
                // An empty keyID is refused.
                Assert.False((bool)Post(page, "ExecuteFeature", new { keyID = "" })["success"]);
                Assert.True((bool)Post(page, "ExecuteFeature", new { keyID = "btnDefaultText" })["success"]);
                Assert.Equal(MsoTriState.msoFalse, box.TextFrame.TextRange.Font.Bold);

                Assert.True((bool)Post(page, "DeleteFeature", new { keyID = "btnDefaultText" })["success"]);
                // After the delete the key appears nowhere in the saved favourites.
                Assert.DoesNotContain(ReflectionFunction.ReflectionJson_GetAll(), f => f.KeyID == "btnDefaultText");
            }
        }

        /// <summary>Stands for RibbonUI: a history click calls the recorded control's callback.</summary>
        private sealed class Ribbon
        {
            /// <summary>
            /// Each click handler records the id of the control it was called with.
            /// </summary>
            public readonly System.Collections.Generic.List<string> Clicked = new System.Collections.Generic.List<string>();
            public void btnRowA_Click(IRibbonControl control) => Clicked.Add(control.Id);
            public void btnRowB_Click(IRibbonControl control) => Clicked.Add(control.Id);
        }

        [Fact]
        public void Row19_History_ListsTheLatestFirst_AndRunsAnItemAgain()
        {
            // History is kept per add-in type in AppData/Miravik/History, so the current file is
            // saved and restored afterwards.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Miravik", "History", MiravikInfo.GetTypeStr() + ".json");
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                new HistoryRecordHandler("btnRowA").AddToHistory();
                new HistoryRecordHandler("btnRowB").AddToHistory();
                // The last add uses a history item's own id. The label check below shows it does
                // not become the newest entry, since item 0 is still btnRowB.
                new HistoryRecordHandler("historyItem0").AddToHistory();
                var ribbon = new Ribbon();

                Assert.Equal("btnRowB", HistoryRecordHandler.GetHistoryItemLabel(new RibbonControl("historyItem0")));
                // Item 1 is btnRowA, the older of the two, and running it calls btnRowA_Click on
                // the object passed in.
                HistoryRecordHandler.ExecuteHistoryItem(new RibbonControl("historyItem1"), ribbon);

                Assert.Equal(new[] { "btnRowA" }, ribbon.Clicked);
            }
            finally
            {
                // Restores the previous history file, or deletes it if none existed before.
                if (saved == null) File.Delete(file); else File.WriteAllText(file, saved);
                // Clearing the cache stops the in-memory history from keeping this test's entries
                // after the file is restored.
                HistoryRecordHandler.ClearHistoryCache(null);
            }
        }
    }
}
