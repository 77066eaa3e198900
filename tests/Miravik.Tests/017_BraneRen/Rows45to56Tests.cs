/*
 * Drives three web-page panes and one button pane against a PowerPoint slide made on the test
 * thread, checking how each answers a wrong selection or input and what it does to the shapes when
 * given a good one. The web panes are reached only through Post, which plays the page's side of
 * the exchange: it sends an action with a fresh id and pumps the WinForms queue until a reply
 * carrying that id shows up. The text-reading pane has no page, so its buttons are clicked by
 * invoking Button.OnClick through reflection. Each test works inside a ControlsUi and reads its
 * Messages, newest last, for what the panes reported.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.PowerPoint.Component;
using Miravik.Tests.Controls;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Miravik.Tests.BraneRen
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;
    using Core = Microsoft.Office.Core;

    /// <summary>BraneRen jobs 45, 53, 55 and 56: the panes behind the gated buttons, run on a stand-in presentation.</summary>
    // ControlsUi answers every open form of the process, so this runs with the other ControlsUi tests, alone.
    [Collection("MiravikControls")]
    public class Rows45to56Tests : PptOnThisThreadTests
    {
        /// <summary>
        /// Adds a square of side width at the given left and always 50 from the top; Rect(slide,
        /// 100, 100) covers 100–200 across and 50–150 down.
        /// </summary>
        private static PowerPoint.Shape Rect(PowerPoint.Slide slide, float left, float width) =>
            slide.Shapes.AddShape(Core.MsoAutoShapeType.msoShapeRectangle, left, 50, width, width);

        /// <summary>
        /// Selects the shapes together through a range built from their names, listed in the order
        /// given here.
        /// </summary>
        private static void Select(PowerPoint.Slide slide, params PowerPoint.Shape[] shapes) => slide.Shapes.Range(shapes.Select(s => (object)s.Name).ToArray()).Select();

        /// <summary>Posts { action, id, payload } to the pane's page as the page would and waits (pumping) for the reply's payload.</summary>
        private static JToken Post(UserControl pane, string action, object payload)
        {
            // Creates the control's handle so the WebView inside can start while this thread pumps
            // below.
            pane.CreateControl();
            var core = ((WebViewUserControl)pane).WebView.CoreWebView2;
            var clock = Stopwatch.StartNew();
            // Pumps for up to 5 s until the pane's CoreWebView2 exists; the same clock then bounds
            // the reply wait, so the whole call gets 10 s from the start, not 10 s after posting.
            while (core == null && clock.ElapsedMilliseconds < 5000) { Application.DoEvents(); core = ((WebViewUserControl)pane).WebView.CoreWebView2; }
            // A fresh id per call tells this request's reply apart from replies to earlier calls
            // that are still among the posted messages.
            string id = Guid.NewGuid().ToString("N");
            core.SimulateWebMessage(new JObject { ["action"] = action, ["id"] = id, ["payload"] = JToken.FromObject(payload) }.ToString());
            while (clock.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                // Every posted message is parsed and searched, so the reply is picked by its id
                // rather than by being the latest.
                JObject reply = core.PostedMessages.Select(JObject.Parse).FirstOrDefault(m => (string)m["id"] == id);
                // Only the payload is returned; callers read success or message from it.
                if (reply != null) return reply["payload"];
            }
            throw new TimeoutException("no reply to " + action);
        }

        [Fact]
        public void Row45_PictureAssist_ScalesFromTheFirstPicturesEdges_RestoresIt_AndNeedsAScaleItem()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                string png = Path.Combine(Path.GetTempPath(), "row45-" + Guid.NewGuid().ToString("N") + ".png");
                // A 40×20 image is enough, since AddPicture below is given its own sizes.
                using (var bitmap = new Bitmap(40, 20)) bitmap.Save(png);
                // Not linked but saved with the document, at 100,100 as 100×50; b goes to 300,100
                // as 80×40.
                PowerPoint.Shape a = slide.Shapes.AddPicture(png, Core.MsoTriState.msoFalse, Core.MsoTriState.msoTrue, 100, 100, 100, 50);
                PowerPoint.Shape b = slide.Shapes.AddPicture(png, Core.MsoTriState.msoFalse, Core.MsoTriState.msoTrue, 300, 100, 80, 40);
                Select(slide, a, b);
                UserControl pane = PictureManager.ShowPictureAssist();

                // Reads the first picture's size, 100×50, which the restore at the end puts back.
                Post(pane, "ReadPictureSize", new { });
                // With neither scale box ticked the pane only answers with a message, and a keeps
                // its width of 100.
                JToken none = Post(pane, "MultiplyScalePicture", new { multiple = "2", scaleHeight = false, scaleWidth = false });
                Assert.Equal("请至少勾选一个缩放项目", (string)none["message"]);
                Assert.Equal(100f, a.Width);

                Assert.True((bool)Post(pane, "MultiplyScalePicture", new { multiple = "2", scaleHeight = true, scaleWidth = true })["success"]);
                // Doubled; each ends on the first picture's (new) bottom edge and starts at its left edge.
                Assert.Equal(new[] { 200f, 100f, 100f, 50f }, new[] { a.Width, a.Height, a.Left, a.Top });
                // b doubles to 160×80, moves to a's left of 100 and keeps a's old bottom of 150:
                // its top is 150 − 80 = 70, just as a's is 150 − 100 = 50.
                Assert.Equal(new[] { 160f, 80f, 100f, 70f }, new[] { b.Width, b.Height, b.Left, b.Top });

                // Restore gives every selected picture the size read from the first one.
                Post(pane, "ReadRestore", new { });
                // b too becomes 100×50, though its own size was 80×40.
                Assert.Equal(new[] { 100f, 50f, 100f, 50f }, new[] { a.Width, a.Height, b.Width, b.Height });
            }
        }

        [Fact]
        public void Row53_3DCopy_MakesCopiesTurnedStepByStepOnARing_AndNeedsOneShape()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                // face is 100×100 at 100,50; other is there only to make the first run a two-shape
                // selection.
                PowerPoint.Shape face = Rect(slide, 100, 100), other = Rect(slide, 300, 50);
                // No bevel and a depth of 10, so the depth is the only thing added to the ring's
                // inradius below.
                face.ThreeD.BevelTopDepth = 0;
                face.ThreeD.BevelBottomDepth = 0;
                face.ThreeD.Depth = 10;
                UserControl pane = ThreeDCopy.Show3DCopy();
                // Four copies a quarter turn apart about Y; the numbers go as strings, as the page
                // sends them.
                var payload = new { count = "4", progressionAngle = "90", isEdgeAligned = true, direction = "Y" };

                Select(slide, face, other);
                Post(pane, "Execute3DCopy", payload);
                Assert.Equal("请选择单个图形", ui.Messages.Last());
                // The two-shape run stopped at its message and added nothing: only face and other
                // are on the slide.
                Assert.Equal(2, slide.Shapes.Count);

                Select(slide, face);
                Post(pane, "Execute3DCopy", payload);
                Assert.Equal("已创建 4 个副本", ui.Messages.Last());
                // The copies go to the back one after another, each turned one more step about Y, all on the face's spot.
                var copies = slide.Shapes.Cast<PowerPoint.Shape>().Take(4).ToList();
                Assert.Equal(new[] { 0f, 90f, 180f, 270f }, copies.Select(c => c.ThreeD.RotationY));
                Assert.All(copies, c => Assert.Equal(new[] { 100f, 50f }, new[] { c.Left, c.Top }));
                // Pushed out by the ring's inradius: (100 / 2) / tan(45°) + depth 10.
                Assert.All(copies.Append(face), c => Assert.Equal(60f, c.ThreeD.Z, 3));
            }
        }

        [Fact]
        public void Row55_3DHelp_FoldsThreeSquaresIntoACube_AndRefusesFour()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                // Four 100-wide squares at lefts 50, 200, 350 and 500, all 50 from the top.
                PowerPoint.Shape[] faces = { Rect(slide, 50, 100), Rect(slide, 200, 100), Rect(slide, 350, 100), Rect(slide, 500, 100) };
                UserControl pane = ThreeDHelper.Show3DHelp();

                Select(slide, faces);
                Post(pane, "process3DShape", new { shapeEffect = "ripple-cube" });
                Assert.Contains("沙漪立方拼需要6个或3个正方形", ui.Messages);
                // Four squares get the message and none of them moves.
                Assert.Equal(new[] { 50f, 200f, 350f, 500f }, faces.Select(f => f.Left));

                Select(slide, faces.Take(3).ToArray());
                Assert.True((bool)Post(pane, "process3DShape", new { shapeEffect = "ripple-cube" })["success"]);
                // Centred on one another, then front, top and side faces turned about X and Y and pushed out by half a side.
                Assert.All(faces.Take(3), f => Assert.Equal(new[] { 200f, 50f, 50f }, new[] { f.Left, f.Top, f.ThreeD.Z }));
                Assert.Equal(new[] { 0f, 90f, 0f }, faces.Take(3).Select(f => f.ThreeD.RotationX));
                Assert.Equal(new[] { 0f, 0f, 270f }, faces.Take(3).Select(f => f.ThreeD.RotationY));
                // Shapes[1] is the backmost, so the third square ends behind the other two.
                Assert.Equal(faces[2].Name, slide.Shapes[1].Name);
                Assert.Equal("已应用沙漪立方拼效果", ui.Messages.Last());
            }
        }

        [Fact]
        public void Row56_ReadTexts_GathersTheSelectedText_AndStopsAtTheSynthesizer_OrAsksForText()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                UserControl pane = PptTextReader.ShowReadTexts();
                // Button.OnClick is protected; invoking it raises Click without showing the pane
                // or moving a mouse.
                MethodInfo click = typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
                // Finds a button by its caption in the pane's single FlowLayoutPanel; Single fails
                // the test if the caption is missing or repeated.
                Button Button(string text) => pane.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == text);
                TextBox box = pane.Controls.OfType<TextBox>().Single();

                // An empty slide has nothing to read.
                click.Invoke(Button("朗读"), new object[] { EventArgs.Empty });
                Assert.Equal("没有可朗读的文字", ui.Messages.Last());

                var first = slide.Shapes.AddTextbox(Core.MsoTextOrientation.msoTextOrientationHorizontal, 50, 50, 300, 40);
                first.TextFrame.TextRange.Text = "第一段文字";
                var second = slide.Shapes.AddTextbox(Core.MsoTextOrientation.msoTextOrientationHorizontal, 50, 150, 300, 40);
                second.TextFrame.TextRange.Text = "第二段文字";
                Select(slide, first, second);
                click.Invoke(Button("获取文本"), new object[] { EventArgs.Empty });
                // The two boxes' texts are joined with Environment.NewLine, in the order they were
                // selected.
                Assert.Equal("第一段文字" + Environment.NewLine + "第二段文字", box.Text);

                // Off Windows the System.Speech package's synthesizer throws: reading stops with the pane's own message.
                click.Invoke(Button("朗读"), new object[] { EventArgs.Empty });
                Assert.StartsWith("朗读失败", ui.Messages.Last());
                pane.Dispose();
            }
        }
    }
}
