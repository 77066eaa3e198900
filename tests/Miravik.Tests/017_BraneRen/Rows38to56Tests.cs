/*
 * Drives the pane and dialog workers for BraneRen jobs 38 to 56 against a PowerPoint presentation
 * built on the test thread, then checks the slides and replies. NewSlide readies PptHandler and
 * PptStaHandler through reflection so that STA work runs on the calling thread, and Dispose clears
 * that thread again. Pane workers are reached through Post, which sends a JSON message into the
 * pane's web view and pumps Windows messages until a reply with the same id appears. Dialog
 * workers are reached through Dialog, which invokes their private static HandleWebMessage
 * directly. Each test opens a ControlsUi first and reads the messages it records.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.PowerPoint.Component;
using Miravik.Tests.Controls;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Miravik.Tests.BraneRen
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;
    using Core = Microsoft.Office.Core;

    /// <summary>BraneRen jobs 38–56: the pane workers behind the gated buttons, run on a stand-in presentation by posting the page's action.</summary>
    // ControlsUi answers every open form of the process, so this runs with the other ControlsUi tests, alone.
    [Collection("MiravikControls")]
    public class Rows38to56Tests : IDisposable
    {
        /// <summary>
        /// Private static field read through reflection; NewSlide sets it to the test thread and
        /// Dispose resets it to null.
        /// </summary>
        private static readonly FieldInfo StaThread = typeof(PptStaHandler).GetField("staThread", BindingFlags.NonPublic | BindingFlags.Static);

        // Afterwards no thread is PowerPoint's STA thread, so code of other tests is not taken for PowerPoint's STA work.
        public void Dispose() => StaThread.SetValue(null, null);

        /// <summary>
        /// The process's PowerPoint (the one PptHandler holds) with a new active presentation of one blank slide. The workers' STA
        /// calls run on this test's thread.
        /// </summary>
        private static PowerPoint.Slide NewSlide()
        {
            // PptHandler keeps the application it is given, and its pptApp is used for every
            // presentation below.
            PowerPoint.Application app = PptHandler.Initialize(new PowerPoint.Application()).pptApp;
            // A handler without its loop thread (a thread that made a window handle and ended upsets Mono's X11 clipboard for later tests).
            FieldInfo instance = typeof(PptStaHandler).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
            // The handler is built only once per process; later calls reuse it and only refresh
            // the STA thread and the presentation.
            if (instance.GetValue(null) == null)
            {
                // GetUninitializedObject skips every constructor, so no loop thread is started and
                // only pptApp is set by hand.
                var handler = (PptStaHandler)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(PptStaHandler));
                handler.pptApp = app;
                instance.SetValue(null, handler);
            }
            // Each call points the STA thread at the current test thread, because xUnit may run
            // successive tests on different threads.
            StaThread.SetValue(null, Thread.CurrentThread);
            // Presentations.Add makes the new presentation the active one, which is what the
            // workers act on.
            PowerPoint.Presentation p = app.Presentations.Add();
            return p.Slides.Add(1, PowerPoint.PpSlideLayout.ppLayoutBlank);
        }

        private static PowerPoint.Shape Rect(PowerPoint.Slide slide, float left, float top, float width, float height) =>
            slide.Shapes.AddShape(Core.MsoAutoShapeType.msoShapeRectangle, left, top, width, height);

        /// <summary>Posts { action, id, payload } as the page would and waits for the reply's payload.</summary>
        private static JToken Post(UserControl pane, string action, object payload)
        {
            // The cast throws if a worker's Show method returns a pane that is not a
            // WebViewUserControl.
            var web = ((WebViewUserControl)pane).WebView;
            // CreateControl forces the handle to exist, which the web view needs before its
            // CoreWebView2 can appear.
            pane.CreateControl();
            var clock = Stopwatch.StartNew();
            while (web.CoreWebView2 == null && clock.ElapsedMilliseconds < 5000) Application.DoEvents();
            var core = web.CoreWebView2;
            Assert.NotNull(core);
            string id = Guid.NewGuid().ToString("N");
            // Only messages posted after this count are scanned, so replies left over from earlier
            // posts on the same pane are ignored.
            int before = core.PostedMessages.Count;
            // The envelope mirrors the page: payload goes through JToken.FromObject, so
            // anonymous-object property names become the JSON keys the worker reads.
            core.SimulateWebMessage(new JObject { ["action"] = action, ["id"] = id, ["payload"] = JToken.FromObject(payload) }.ToString());
            // The 10000 ms budget counts from the first stopwatch start, so time spent waiting for
            // CoreWebView2 is taken from it.
            while (clock.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                // Every pass rescans all new messages from the start; messages with another id are
                // skipped, and the first reply whose id matches wins.
                foreach (string posted in core.PostedMessages.Skip(before))
                {
                    JObject reply = JObject.Parse(posted);
                    if ((string)reply["id"] == id) return reply["payload"];
                }
            }
            throw new TimeoutException("no reply to " + action);
        }

        /// <summary>Sends a page message to a dialog's handler (ExportImage, ExportPdf: the one HandleWebMessage the dialog registers).</summary>
        private static JToken Dialog(Type worker, string action, object payload)
        {
            // Reflection on a private static method: a rename or signature change makes GetMethod
            // return null and the Invoke throw.
            var handle = worker.GetMethod("HandleWebMessage", BindingFlags.NonPublic | BindingFlags.Static);
            var task = (System.Threading.Tasks.Task<JToken>)handle.Invoke(null, new object[] { action, JObject.FromObject(payload), "1" });
            while (!task.IsCompleted) Application.DoEvents();
            // A faulted task makes Result throw an AggregateException that wraps the worker's
            // exception.
            return task.Result;
        }

        /// <summary>
        /// Two slides, each carrying one text box with different text, so exports have two distinct
        /// pages.
        /// </summary>
        private static PowerPoint.Presentation TwoSlides()
        {
            PowerPoint.Slide first = NewSlide();
            first.Shapes.AddTextbox(Core.MsoTextOrientation.msoTextOrientationHorizontal, 50, 50, 300, 40).TextFrame.TextRange.Text = "第一页";
            // A slide's Parent is its presentation; the cast gives the caller the active
            // presentation.
            PowerPoint.Presentation p = (PowerPoint.Presentation)first.Parent;
            p.Slides.Add(2, PowerPoint.PpSlideLayout.ppLayoutBlank).Shapes.AddTextbox(Core.MsoTextOrientation.msoTextOrientationHorizontal, 50, 50, 300, 40).TextFrame.TextRange.Text = "第二页";
            return p;
        }

        [Fact]
        public void Row38_ExportImage_LongImageStacksThePages_AndKeepsOnlyIt()
        {
            using (new ControlsUi())
            {
                TwoSlides();
                // The folder is never created here, so the single file found below also shows that
                // the job creates its custom folder.
                string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ppt-row38-" + Guid.NewGuid().ToString("N"));

                JToken reply = Dialog(typeof(ExportImage), "ExecuteExportImage", new { config = new { format = "jpg", rangeMode = "all", exportMode = "long", watermarkMode = "text", watermark = "内部", saveLocation = "custom", customFolder = folder } });

                // The reply is passed as the message so that a failure shows the worker's full
                // payload.
                Assert.True((bool)reply["success"], reply.ToString());
                // Single proves that a long-image export leaves one file and no per-page images.
                string file = Assert.Single(System.IO.Directory.GetFiles(folder));
                Assert.EndsWith("_长图.jpg", file);
                using (var image = System.Drawing.Image.FromFile(file))
                    Assert.True(image.Height > image.Width, image.Width + "x" + image.Height);
            }
        }

        [Fact]
        public void Row39_ExportPdf_WritesTheTickedPresentation_AndRefusesNone()
        {
            using (var ui = new ControlsUi())
            {
                TwoSlides();
                string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ppt-row39-" + Guid.NewGuid().ToString("N"));
                var config = new { exportType = "pdf", saveLocation = "custom", customFolder = folder };

                // An empty items list must be refused; this dialog's reply uses the capitalised
                // key Success.
                JToken none = Dialog(typeof(ExportPdf), "ExecuteExportPdf", new { config, items = new object[0] });
                Assert.False((bool)none["Success"]);

                JToken items = Dialog(typeof(ExportPdf), "LoadExportPdfData", new { })["items"];
                // The items come from the dialog's own LoadExportPdfData, and only the first one
                // marked Selected is sent.
                JToken reply = Dialog(typeof(ExportPdf), "ExecuteExportPdf", new { config, items = items.Where(i => (bool)i["Selected"]).Take(1) });
                Assert.True((bool)reply["Success"], reply.ToString());
                Assert.EndsWith(".pdf", Assert.Single(System.IO.Directory.GetFiles(folder)));
            }
        }

        [Fact]
        public void Row48_ContentPaste_PutsTheSelectedText_IntoTheNotes()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                UserControl pane = ContentPaste.ShowContentPaste();
                // Item1 is read from the reply, the shape a serialized tuple takes; nothing is
                // selected yet, so the paste fails.
                Assert.False((bool)Post(pane, "PasteToNotes", new { })["Item1"]);

                slide.Shapes.AddTextbox(Core.MsoTextOrientation.msoTextOrientationHorizontal, 50, 50, 300, 40).TextFrame.TextRange.Text = "第一段讲稿";
                slide.Shapes.AddTextbox(Core.MsoTextOrientation.msoTextOrientationHorizontal, 50, 120, 300, 40).TextFrame.TextRange.Text = "第二段讲稿";
                // Shapes.Range() with no argument covers every shape on the slide, so both text
                // boxes are selected.
                slide.Shapes.Range().Select();
                Assert.True((bool)Post(pane, "PasteToNotes", new { })["Item1"]);

                // Placeholder 2 of a notes page is the notes body, and placeholder 1 is the slide
                // image.
                string notes = slide.NotesPage.Shapes.Placeholders[2].TextFrame.TextRange.Text;
                Assert.Contains("第一段讲稿", notes);
                Assert.Contains("第二段讲稿", notes);
            }
        }

        [Fact]
        public void Row52_Remarks_AddsTheTextToTheSelectedSlidesNotes_AndNeedsText()
        {
            using (new ControlsUi())
            {
                PowerPoint.Presentation p = TwoSlides();
                // Both slides are selected, so the notes text must reach each of them.
                p.Slides.Range().Select();
                UserControl pane = Remarks.ShowRemarksHand();

                // An empty addContent must fail even though slides are selected.
                Assert.False((bool)Post(pane, "ExecuteRemarks", new { remarksType = "add", addContent = "" })["success"]);

                Assert.True((bool)Post(pane, "ExecuteRemarks", new { remarksType = "add", addContent = "讲稿", keepOriginalRemarks = true })["success"]);
                foreach (PowerPoint.Slide slide in p.Slides)
                    Assert.Contains("讲稿", slide.NotesPage.Shapes.Placeholders[2].TextFrame.TextRange.Text);
            }
        }

        [Fact]
        public void Row47_Rotation_SetsTheAngleOfEverySelectedShape_AndNeedsAnAngle()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                Rect(slide, 50, 50, 100, 60);
                Rect(slide, 200, 50, 100, 60);
                slide.Shapes.Range().Select();
                UserControl pane = ShapeRotation.ShowRotationRelated();

                // A blank targetAngle is refused, and the warning recorded by ControlsUi is
                // checked too.
                JToken blank = Post(pane, "ExecuteRotation", new { rotationType = "enhanced", rotationModeType = "angleModify", targetAngle = "" });
                Assert.False((bool)blank["success"]);
                Assert.Contains("请输入有效的目标角度", ui.Messages);

                JToken reply = Post(pane, "ExecuteRotation", new { rotationType = "enhanced", rotationModeType = "angleModify", targetAngle = "30" });
                Assert.True((bool)reply["success"]);
                // Range() returns the shapes in z-order, and every one of them must have the same
                // rotation of 30.
                Assert.All(slide.Shapes.Range().Cast<PowerPoint.Shape>(), s => Assert.Equal(30f, s.Rotation));
            }
        }

        [Fact]
        public void Row49_SizeProgression_GrowsTheShapesFromSmallToLarge()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                Rect(slide, 50, 50, 100, 60);
                Rect(slide, 200, 50, 120, 60);
                // Widths start at 100, 120 and 80 in z-order, so the strictly increasing check can
                // only pass after the job has resized them.
                Rect(slide, 380, 50, 80, 80);
                slide.Shapes.Range().Select();

                Post(ProgressiveSize.ShowAccordingToSize(), "ExecuteSizeProgression", new { alignmentType = "basic", progressionType = "smallToLarge" });

                float[] widths = slide.Shapes.Range().Cast<PowerPoint.Shape>().Select(s => s.Width).ToArray();
                Assert.True(widths[0] < widths[1] && widths[1] < widths[2], string.Join(",", widths));
            }
        }

        [Fact]
        public void Row50_DiverseCopy_MatrixFillsRowsAndColumnsBesideTheShape()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                Rect(slide, 50, 50, 100, 60).Select();

                // A 2 by 2 matrix starting from the selected 100 by 60 rectangle at 50,50.
                JToken reply = Post(DiverseCopy.ShowDiverseCopy(), "MatrixCopy", new { matrixOptions = new { rows = 2, cols = 2 } });

                Assert.True((bool)reply["success"]);
                // The positions are sorted by top and then left, so the check does not depend on
                // the order in which copies were added.
                var boxes = slide.Shapes.Range().Cast<PowerPoint.Shape>().Select(s => (s.Left, s.Top)).OrderBy(b => b.Top).ThenBy(b => b.Left).ToArray();
                // Copies sit edge to edge with no gap: left steps by the width of 100 to 150 and
                // top by the height of 60 to 110; the original counts as the first cell, giving
                // four shapes.
                Assert.Equal(new[] { (50f, 50f), (150f, 50f), (50f, 110f), (150f, 110f) }, boxes);
            }
        }

        [Fact]
        public void Row51_BatchDelete_RemovesAllShapes_AndRefusesAPayloadWithoutAction()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                Rect(slide, 50, 50, 100, 60);
                Rect(slide, 200, 50, 100, 60);
                // No shape is selected; deleteAll works on the whole slide.
                UserControl pane = BatcheDelete.ShowDeleteBatches();

                // Without an action field the worker refuses, and the count of 2 shows nothing was
                // removed.
                JToken missing = Post(pane, "ExecuteDelete", new { deleteType = "shape" });
                Assert.False((bool)missing["Item1"]);
                Assert.Equal(2, slide.Shapes.Count);

                JToken reply = Post(pane, "ExecuteDelete", new { deleteType = "shape", action = "deleteAll" });
                Assert.True((bool)reply["Item1"]);
                Assert.Equal(0, slide.Shapes.Count);
            }
        }

        [Fact]
        public void Row54_3DBrush_CopiesTheFirstShapes3DFormat_AndNeedsIt()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                PowerPoint.Shape source = Rect(slide, 50, 50, 100, 60);
                PowerPoint.Shape target = Rect(slide, 200, 50, 100, 60);
                // Source is created first, so it is the first shape in the selection; the job
                // copies from that shape.
                slide.Shapes.Range().Select();
                UserControl pane = ThreeDBrush.Show3DBrush();

                Post(pane, "Execute3DBrush", new { featureType = "matrix" });
                // Without a 3D format on the source the job only warns, and the recorded message
                // is checked.
                Assert.Contains("第一个图形需设置三维效果", ui.Messages);

                source.ThreeD.Visible = Core.MsoTriState.msoTrue;
                source.ThreeD.RotationX = 40;
                source.ThreeD.Depth = 12;
                // After the source gets a visible 3D format, X rotation 40 and depth 12, the same
                // post copies all three onto the target.
                Post(pane, "Execute3DBrush", new { featureType = "matrix" });
                Assert.Equal(Core.MsoTriState.msoTrue, target.ThreeD.Visible);
                Assert.Equal(40f, target.ThreeD.RotationX);
                Assert.Equal(12f, target.ThreeD.Depth);
            }
        }
    }
}
