/*
 * Runs BraneRen workers in-process on fresh presentations of the process's PowerPoint and checks
 * the slides, replies and messages they leave. NewPresentation keeps the Application in _app and
 * makes the PptStaHandler singleton dispatch through a control created on the test thread, so work
 * sent through it runs here while the test pumps messages. Pane tests build the page, post an
 * action through Post or PostAndPump, and read the reply payload or the ControlsUi message log.
 * Other tests call RFunction methods or host objects directly. Several tests follow with a second
 * call that should be refused, for example after GotoSlide moves to an empty slide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Miravik.Common;
using Miravik.Mix;
using Miravik.PowerPoint.Component;
using Miravik.PowerPoint.Controls;
using Miravik.Tests.Controls;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Miravik.Tests.BraneRen
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    /// <summary>BraneRen jobs 20–37: the workers behind the gated buttons and the pages' actions, run on a stand-in presentation.</summary>
    // ControlsUi answers every open form of the process, so this runs with the other ControlsUi tests, alone.
    [Collection("MiravikControls")]
    public class Rows20to37Tests
    {
        /// <summary>
        /// Created on the first NewPresentation call and reused by every later test in the class.
        /// </summary>
        private static PowerPoint.Application _app;

        /// <summary>
        /// A new active presentation of the process's PowerPoint (the one PptHandler holds) with the slides asked for.
        /// PptStaHandler runs its work on this test's thread, so the message boxes it shows are answered here.
        /// </summary>
        private static PowerPoint.Presentation NewPresentation(int slides = 1)
        {
            if (_app == null)
            {
                _app = PptHandler.Initialize(new PowerPoint.Application()).pptApp;
            }
            var field = typeof(PptStaHandler).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
            var sta = (PptStaHandler)field.GetValue(null);
            var invoker = typeof(PptStaHandler).GetField("invokerControl", BindingFlags.NonPublic | BindingFlags.Instance);
            // A handler whose invokerControl was created on another thread reports InvokeRequired
            // and would marshal work there. It is replaced by one built with the non-public
            // constructor around _app.
            if (sta == null || ((Control)invoker.GetValue(sta)).InvokeRequired)
            {
                sta = (PptStaHandler)Activator.CreateInstance(typeof(PptStaHandler), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { _app }, null);
                var control = new Control();
                // Reading Handle creates the window handle on this thread, so InvokeRequired is
                // false for calls made from the test thread.
                _ = control.Handle;
                invoker.SetValue(sta, control);
                field.SetValue(null, sta);
            }
            PowerPoint.Presentation p = _app.Presentations.Add();
            // Presentations.Add returns an empty presentation, so the loop adds blank slides 1 up
            // to the requested count; NewPresentation(3) gives three slides.
            for (int i = p.Slides.Count + 1; i <= slides; i++) p.Slides.Add(i, PowerPoint.PpSlideLayout.ppLayoutBlank);
            // Showing slide 1 makes it the target of selection-based workers. Tests move to slide
            // 2 when they want nothing selected.
            _app.ActiveWindow.View.GotoSlide(1);
            return p;
        }

        /// <summary>
        /// Textboxes are always 200 by 40 points at the given position.
        /// </summary>
        private static PowerPoint.Shape Box(PowerPoint.Slide slide, float left, float top, string text) =>
            Text(slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, left, top, 200, 40), text);

        private static PowerPoint.Shape Rect(PowerPoint.Slide slide, float left, float top, float width, float height, string text = null) =>
            Text(slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, left, top, width, height), text);

        private static PowerPoint.Shape Text(PowerPoint.Shape shape, string text)
        {
            // A null text leaves the shape untouched, so a Rect without text is a plain shape.
            if (text != null) shape.TextFrame.TextRange.Text = text;
            return shape;
        }

        private static void Select(params PowerPoint.Shape[] shapes)
        {
            // The first shape replaces the current selection (msoTrue) and the rest are added, so
            // the order given is the selection order.
            for (int i = 0; i < shapes.Length; i++) shapes[i].Select(i == 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse);
        }

        private static string T(PowerPoint.Shape shape) => shape.TextFrame.TextRange.Text;

        /// <summary>Posts { action, id, payload } to a page as the page would and waits for the reply's payload (or the first push of replyType).</summary>
        private static JToken Post(Control pane, string action, object payload, string replyType = null)
        {
            // A WebViewForm dialog exposes its WebView directly, and anything else is cast to
            // WebViewUserControl.
            var web = pane is WebViewForm dialog ? dialog.WebView : ((WebViewUserControl)pane).WebView;
            pane.CreateControl();
            var clock = Stopwatch.StartNew();
            while (web.CoreWebView2 == null && clock.ElapsedMilliseconds < 5000) Application.DoEvents();
            var core = web.CoreWebView2;
            Assert.NotNull(core);
            string id = Guid.NewGuid().ToString("N");
            int before = core.PostedMessages.Count;
            core.SimulateWebMessage(new JObject { ["action"] = action, ["id"] = id, ["payload"] = JToken.FromObject(payload) }.ToString());
            // One stopwatch serves both waits, so the reply must arrive within 10 seconds of the
            // start, including the time spent waiting for CoreWebView2.
            while (clock.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                foreach (string posted in core.PostedMessages.Skip(before))
                {
                    JObject reply = JObject.Parse(posted);
                    // With replyType set, the id is ignored and the first later message of that
                    // type is taken. This catches results the worker pushes after the request
                    // rather than answers to it.
                    if (replyType == null ? (string)reply["id"] == id : (string)reply["type"] == replyType) return reply["payload"];
                }
            }
            throw new TimeoutException("no reply to " + action);
        }

        /// <summary>Posts an action whose handler answers nothing, and lets the UI run until the work is done.</summary>
        private static void PostAndPump(Control pane, string action, object payload)
        {
            // Post throws TimeoutException when no reply arrives, which is expected here. Catching
            // it means each call pumps for about 10 seconds, and that time lets the worker finish.
            try { Post(pane, action, payload); } catch (TimeoutException) { }
        }

        /// <summary>
        /// Pumps for up to 10 seconds. If the task is still running after that, reading Result
        /// blocks until it ends.
        /// </summary>
        private static bool Wait(System.Threading.Tasks.Task<bool> task)
        {
            var clock = Stopwatch.StartNew();
            while (!task.IsCompleted && clock.ElapsedMilliseconds < 10000) Application.DoEvents();
            return task.Result;
        }

        private static string TempDir()
        {
            // A unique folder, so file counts see only this test's output.
            string dir = Path.Combine(Path.GetTempPath(), "braneren-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void Row20_ExportSlides_WritesTheChosenPagesAsOnePresentation_AndAsksForBlankPages()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Presentation p = NewPresentation(3);
                Rect(p.Slides[1], 10, 10, 100, 50, "第一页");
                Rect(p.Slides[3], 10, 10, 100, 50, "第三页");
                string dir = TempDir();
                UserControl pane = ExportSlide.ShowExportSlides();

                // Pages 1 and 3 are written as one presentation named by fileName with .pptx.
                Post(pane, "ExportSlides", new { pageRangeType = "page", fileName = "导出", fileDirectory = dir, pageNumbers = "1,3" });
                // An empty page list only shows the message checked below. Assert.Single shows
                // that no second file was written.
                Post(pane, "ExportSlides", new { pageRangeType = "page", fileName = "导出", fileDirectory = dir, pageNumbers = "" });

                PowerPoint.Presentation written = _app.Presentations.Open(Path.Combine(dir, "导出.pptx"));
                Assert.Equal(2, written.Slides.Count);
                // Slide 2 of the written file holds page 3's text, so page 2 was left out and the
                // page order kept.
                Assert.Equal("第三页", T(written.Slides[2].Shapes[1]));
                Assert.Contains("请输入需要导出的页码", ui.Messages);
                Assert.Single(Directory.GetFiles(dir));
            }
        }

        [Fact]
        public void Row21_MergeSlides_InsertsTheSlidesOfEachFileInOrderAtTheEnd_AndRefusesAnEmptyList()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Presentation source = NewPresentation(2);
                Box(source.Slides[1], 10, 10, "第一页");
                Rect(source.Slides[2], 10, 10, 100, 50, "来源");
                string file = Path.Combine(TempDir(), "来源.pptx");
                source.SaveAs(file);
                PowerPoint.Presentation p = NewPresentation(1);
                Box(p.Slides[1], 10, 10, "原有");
                UserControl pane = MergeSlide.ShowMergeSlides();

                // An empty file list answers with success false and shows the message asserted at
                // the end.
                Assert.False((bool)Post(pane, "MergeSlides", new { filePaths = new string[0], mergeFormatType = "keepFormat" })["success"]);
                // The same file is listed twice. Success arrives as a pushed mergeSlidesResult
                // message, so Post waits on that type.
                JToken done = Post(pane, "MergeSlides", new { filePaths = new[] { file, file }, mergeFormatType = "keepFormat" }, "mergeSlidesResult");

                Assert.True((bool)done["success"]);
                // Each copy's two slides are appended after the existing slide in list order,
                // giving 1 + 2 + 2 = 5 slides.
                Assert.Equal(new[] { "原有", "第一页", "来源", "第一页", "来源" }, p.Slides.Cast<PowerPoint.Slide>().Select(s => T(s.Shapes[1])));
                Assert.Contains("请选择需要合并的文件", ui.Messages);
            }
        }

        [Fact]
        public void Row22_ElementManage_PastesEachSelectedShapeOnANewSlide()
        {
            using (new ControlsUi())
            {
                PowerPoint.Presentation p = NewPresentation(1);
                Select(Rect(p.Slides[1], 10, 10, 100, 50, "甲"), Rect(p.Slides[1], 150, 10, 80, 80, "乙"));

                PostAndPump(ElementManage.ShowElementManage(), "ExecuteElementManage", new { alignmentType = "basic", basicOption = "new" });

                // One new slide per selected shape is added after slide 1, in selection order.
                Assert.Equal(3, p.Slides.Count);
                Assert.Equal("甲", T(p.Slides[2].Shapes[1]));
                Assert.Equal("乙", T(p.Slides[3].Shapes[1]));
                // The shapes are copied, not moved: slide 1 still holds both.
                Assert.Equal(2, p.Slides[1].Shapes.Count);
            }
        }

        [Fact]
        public void Row23_CleanUnusedMasters_DeletesTheLayoutsNoSlideUses_ThenFindsNothing()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Presentation p = NewPresentation(2);
                // The number of layouts under the master before cleaning, used in the expected
                // message.
                int before = p.SlideMaster.CustomLayouts.Count;

                RFunction.CleanUnusedMasters();
                RFunction.CleanUnusedMasters();

                // Only the blank layout that both slides use remains. The first message reports 0
                // masters and before − 1 layouts removed, and the second run finds nothing.
                Assert.Equal(1, p.SlideMaster.CustomLayouts.Count);
                Assert.Equal($"已删除未用母版 0 个、未用母版版式 {before - 1} 个。", ui.Messages[0]);
                Assert.Equal("当前文档没有可删除的未用母版或母版版式。", ui.Messages[1]);
            }
        }

        [Fact]
        public void Row24_SplitOrMergeText_MergesBoxes_SplitsByParagraph_AndAsksForADelimiter()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Presentation p = NewPresentation(1);
                PowerPoint.Slide slide = p.Slides[1];
                Select(Box(slide, 20, 20, "第一段"), Box(slide, 20, 80, "第二段"));
                UserControl pane = PowerPointWebPageHelper.ShowSplitOrMergeText();

                // The two boxes merge into a new third shape, with their texts joined by \r,
                // PowerPoint's paragraph break.
                Post(pane, "ApplySplitOrMergeText", new { featureType = "paragraph", paragraphOptions = new { action = "mergeParagraphs" } });
                Assert.Equal("第一段\r第二段", T(slide.Shapes[3]));
                slide.Shapes[3].Select();
                // The merged shape is split by paragraph, which adds shapes 4 and 5, one per
                // paragraph.
                Post(pane, "ApplySplitOrMergeText", new { featureType = "paragraph", paragraphOptions = new { action = "splitByParagraph" } });
                // An empty delimiter fails with success false and the message asserted below.
                JToken blank = Post(pane, "ApplySplitOrMergeText", new { featureType = "paragraph", paragraphOptions = new { action = "enhancedSplit", splitChar = "" } });

                Assert.Equal(new[] { "第一段", "第二段" }, new[] { T(slide.Shapes[4]), T(slide.Shapes[5]) });
                Assert.False((bool)blank["success"]);
                Assert.Contains("请输入分隔符", ui.Messages);
            }
        }

        [Fact]
        public void Row25_FontColor_SwapsDarkTextToTheLightTarget_AndNeedsASelection()
        {
            using (new ControlsUi())
            {
                PowerPoint.Presentation p = NewPresentation(2);
                PowerPoint.Shape box = Box(p.Slides[1], 20, 20, "黑字");
                Select(box);
                UserControl pane = PowerPointWebPageHelper.ShowFontColor();

                // The textbox's default text is black, and swap turns it into the light target,
                // which reads back as RGB 0xFFFFFF.
                JToken done = Post(pane, "ExecuteFontColor", new { ruleVersion = 2, scope = "selection", mode = "swap", lightTargetColor = "#FFFFFF", darkTargetColor = "#000000", lightThreshold = 200, darkThreshold = 80, changeText = true });
                // Moving to empty slide 2 leaves nothing selected for the next call.
                _app.ActiveWindow.View.GotoSlide(2);
                JToken none = Post(pane, "ExecuteFontColor", new { scope = "selection", mode = "swap" });

                Assert.True((bool)done["success"]);
                Assert.Equal(0xFFFFFF, box.TextFrame.TextRange.Font.Color.RGB);
                Assert.Equal("请先选择形状或文字", (string)none["message"]);
            }
        }

        [Fact]
        public void Row26_CopyText_GathersTheSelectedTextTopToBottom_AndNeedsASelection()
        {
            using (new ControlsUi())
            {
                PowerPoint.Presentation p = NewPresentation(2);
                // The body (top 100) is selected before the title (top 20). topLeft sorting still
                // puts the title first, and the lines are joined with \n.
                Select(Rect(p.Slides[1], 20, 100, 100, 50, "正文"), Box(p.Slides[1], 20, 20, "标题"));
                UserControl pane = PowerPointWebPageHelper.ShowCopyText();

                JToken text = Post(pane, "Extract", new { powerPointSortMode = "topLeft" });
                _app.ActiveWindow.View.GotoSlide(2);
                JToken none = Post(pane, "Extract", new { powerPointSortMode = "topLeft" });

                Assert.Equal("标题\n正文", (string)text["text"]);
                Assert.False((bool)none["success"]);
            }
        }

        [Fact]
        public void Row27_BatchTextReplace_ReplacesInThePresentationAndInAFile()
        {
            PowerPoint.Presentation other = NewPresentation(1);
            Box(other.Slides[1], 20, 20, "旧公司简介");
            string file = Path.Combine(TempDir(), "其他.pptx");
            other.SaveAs(file);
            other.Close();
            PowerPoint.Presentation p = NewPresentation(2);
            PowerPoint.Shape a = Box(p.Slides[1], 20, 20, "旧公司名称");
            PowerPoint.Shape b = Rect(p.Slides[2], 20, 100, 100, 50, "旧公司");
            // The host type is non-public, and CreateInstance with true allows its non-public
            // constructor.
            var host = (Miravik.Mix.Common.IBatchTextReplaceHost)Activator.CreateInstance(typeof(ExportSlide).Assembly.GetType("Miravik.PowerPoint.Component.BatchTextReplaceHost"), true);
            var options = new Miravik.Mix.Common.BatchTextReplaceOptions { FindText = "旧公司", ReplaceText = "新公司", CurrentDocumentScope = "document" };

            // Document scope reaches both slides, not only the one shown.
            host.ReplaceCurrent(options);
            // The saved file was closed earlier and is edited on disk, so reopening it shows the
            // replacement.
            host.ReplaceOfficeFile(file, options);

            Assert.Equal(new[] { "新公司名称", "新公司" }, new[] { T(a), T(b) });
            Assert.Equal("新公司简介", T(_app.Presentations.Open(file).Slides[1].Shapes[1]));
        }

        [Fact]
        public void Row28_RandomContent_FillsTheSelectedTextWithValuesInRange()
        {
            using (new ControlsUi())
            {
                PowerPoint.Presentation p = NewPresentation(1);
                PowerPoint.Shape box = Box(p.Slides[1], 20, 20, "占位");
                Select(box);

                // The comma separator puts the full-width comma between values, and the Split
                // below uses that comma. InRange is inclusive, so 10 and 99 both pass.
                Post(RandomContentTaskPane.Create(), "InsertRandomContent", new { type = "integer", count = 3, min = 10, max = 99, separator = "comma" });

                string[] values = T(box).Split('，');
                Assert.Equal(3, values.Length);
                Assert.All(values, v => Assert.InRange(int.Parse(v), 10, 99));
            }
        }

        [Fact]
        public void Row29_SetDefaultText_ResetsTheSelectedTextToTheThemeFont_AndNeedsASelection()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Presentation p = NewPresentation(2);
                PowerPoint.Shape box = Box(p.Slides[1], 20, 20, "Title");
                box.TextFrame.TextRange.Font.Bold = MsoTriState.msoTrue;
                box.TextFrame.TextRange.Font.Name = "Arial";
                Select(box);

                RFunction.SetDefaultText();
                _app.ActiveWindow.View.GotoSlide(2);
                // Nothing is selected on slide 2, which yields the second message.
                RFunction.SetDefaultText();

                // +mn-lt refers to the theme's minor Latin font, so the explicit Arial gives way
                // to the theme font and Bold is cleared.
                Assert.Equal("+mn-lt", box.TextFrame.TextRange.Font.Name);
                Assert.Equal(MsoTriState.msoFalse, box.TextFrame.TextRange.Font.Bold);
                Assert.Equal(new[] { "已恢复 1 处文字的默认格式", "请先选择文字或形状" }, ui.Messages);
            }
        }

        [Fact]
        public void Row30_TextAdjust_SpacesEveryCharacterOfTheSelectedBoxes()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Presentation p = NewPresentation(1);
                PowerPoint.Shape a = Box(p.Slides[1], 20, 20, "标点，调整。");
                PowerPoint.Shape b = Rect(p.Slides[1], 20, 100, 100, 50, "正文！");
                Select(a, b);

                PostAndPump(PowerPointWebPageHelper.ShowTextAdjust(), "TextAdjust", new { featureType = "original", spacingType = "increase" });

                // A space goes between every pair of characters, full-width punctuation included.
                Assert.Equal("标 点 ， 调 整 。", T(a));
                Assert.Equal("正 文 ！", T(b));
            }
        }

        [Fact]
        public void Row31_Symbols_InsertsAfterTheSelectedShapesText_AndNeedsATarget()
        {
            PowerPoint.Presentation p = NewPresentation(2);
            PowerPoint.Shape box = Box(p.Slides[1], 20, 20, "温度");
            Select(box);
            var host = new Miravik.PowerPoint.Common.PptMiravikSymbolsHost();

            // The symbol is appended after the selected box's text, and Wait returns the task's
            // bool.
            Assert.True(Wait(host.InsertSymbolAsync("℃")));
            _app.ActiveWindow.View.GotoSlide(2);
            // With nothing selected on slide 2 the insert returns false, and the box keeps a
            // single symbol.
            Assert.False(Wait(host.InsertSymbolAsync("★")));
            Assert.Equal("温度℃", T(box));
        }

        [Fact]
        public void Row32_StandardPunctuation_TurnsHalfWidthPunctuationInChineseTextFullWidth()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Presentation p = NewPresentation(1);
                PowerPoint.Shape a = Box(p.Slides[1], 20, 20, "你好,世界!真的?");
                PowerPoint.Shape b = Rect(p.Slides[1], 20, 100, 200, 50, "(注意):好");
                Select(a, b);

                RFunction.StandardPunctuation();

                // Six replacements in all: comma, exclamation and question marks in the first box,
                // and both brackets and the colon in the second. This matches the count that the
                // single message starts with.
                Assert.Equal("你好，世界！真的？", T(a));
                Assert.Equal("（注意）：好", T(b));
                Assert.StartsWith("标点规范完成：替换标点 6 处", ui.Messages.Single());
            }
        }

        [Fact]
        public void Row33_InsertShape_AddsTheChosenShapeCentred_AndAsksForAType()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Presentation p = NewPresentation(1);
                UserControl pane = InsertShape.ShowInsertShape();

                PostAndPump(pane, "InsertShape", new { shapeType = "circle" });
                PostAndPump(pane, "InsertShape", new { shapeType = "" });

                // Single also shows that the empty-type call added no shape.
                PowerPoint.Shape circle = p.Slides[1].Shapes.Cast<PowerPoint.Shape>().Single();
                Assert.Equal(MsoAutoShapeType.msoShapeOval, circle.AutoShapeType);
                // The circle's horizontal centre equals half the slide width, within 1 point.
                Assert.Equal(p.PageSetup.SlideWidth / 2, circle.Left + circle.Width / 2, 1);
                Assert.Contains("请选择要插入的形状类型", ui.Messages);
            }
        }

        [Fact]
        public void Row34_Alignment_LeftAlignsThenStacksTheSelectedShapesEdgeToEdge()
        {
            using (new ControlsUi())
            {
                PowerPoint.Presentation p = NewPresentation(1);
                PowerPoint.Shape a = Rect(p.Slides[1], 10, 10, 100, 50);
                PowerPoint.Shape b = Rect(p.Slides[1], 200, 80, 60, 40);
                PowerPoint.Shape c = Rect(p.Slides[1], 400, 150, 80, 80);
                Select(a, b, c);
                UserControl pane = ShapeAlignment.ShowAlignmentMethod();

                Post(pane, "ExecuteAlignment", new { alignmentType = "basic", basicAlignmentType = "classic", classicAlignmentType = "left" });
                // Left alignment moves every shape to the leftmost left edge, 10.
                Assert.All(new[] { a, b, c }, s => Assert.Equal(10, s.Left));
                Post(pane, "ExecuteAlignment", new { alignmentType = "progressive", progressiveAlignmentType = "edge", edgeAlignmentType = "vertical" });

                // Vertical edge stacking is checked after sorting by top: each shape starts where
                // the one above it ends, within 1 point.
                var byTop = new[] { a, b, c }.OrderBy(s => s.Top).ToArray();
                Assert.Equal(byTop[0].Top + byTop[0].Height, byTop[1].Top, 1);
                Assert.Equal(byTop[1].Top + byTop[1].Height, byTop[2].Top, 1);
            }
        }

        [Fact]
        public void Row35_VertexTools_TurnsTheSelectedShapeIntoAFreeform_AndNeedsAShape()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Presentation p = NewPresentation(2);
                PowerPoint.Shape rect = Rect(p.Slides[1], 100, 100, 200, 100);
                Select(rect);
                UserControl pane = VertexTools.ShowVertexTools();

                PostAndPump(pane, "vertexTools", new { alignmentType = "shape", shapeType = "split", splitType = "rectangle" });
                _app.ActiveWindow.View.GotoSlide(2);
                // Slide 2 has no shape to convert, so the second message is shown.
                PostAndPump(pane, "vertexTools", new { alignmentType = "shape", shapeType = "split", splitType = "triangle" });

                Assert.Equal(MsoShapeType.msoFreeform, p.Slides[1].Shapes[1].Type);
                // A split rectangle becomes a freeform with more nodes than a rectangle's four
                // corners.
                Assert.True(p.Slides[1].Shapes[1].Nodes.Count > 4);
                Assert.Equal(new[] { "成功处理 1 个形状", "请先选中矢量形状" }, ui.Messages);
            }
        }

        [Fact]
        public void Row36_SpecialSelect_SelectsTheShapesSharingTheFillColour()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Presentation p = NewPresentation(2);
                PowerPoint.Shape a = Rect(p.Slides[1], 10, 10, 100, 50);
                PowerPoint.Shape b = Rect(p.Slides[1], 200, 80, 60, 40);
                PowerPoint.Shape c = Rect(p.Slides[1], 400, 150, 80, 80);
                // c gets a fill colour set explicitly, so it differs from the default fill that a
                // and b share.
                c.Fill.ForeColor.RGB = 0x0000FF;
                Select(a);
                UserControl pane = SpecialSelect.ShowSpecialSelect();

                PostAndPump(pane, "ExecuteSpecialSelect", new { alignmentType = "basic", featureCategory = "fill", fillFeatureType = "fillColor" });
                // The selection is read before GotoSlide, which changes it.
                string[] selected = _app.ActiveWindow.Selection.ShapeRange.Cast<PowerPoint.Shape>().Select(s => s.Name).ToArray();
                _app.ActiveWindow.View.GotoSlide(2);
                PostAndPump(pane, "ExecuteSpecialSelect", new { alignmentType = "basic", featureCategory = "fill", fillFeatureType = "fillColor" });

                // The result includes a itself along with b, and leaves c out.
                Assert.Equal(new[] { a.Name, b.Name }, selected.OrderBy(n => n));
                Assert.Contains("请先选中一个形状", ui.Messages);
            }
        }
    }
}
