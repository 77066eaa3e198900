/*
 * Drives three BraneRen pane workers in-process against a live PowerPoint, and job 11 through a
 * scripted OfficeHost session. The constructor puts the stubs/Explorer folder first on PATH and
 * names a log file for it, while Dispose puts PATH back and clears the STA thread that SavedSlide
 * set. SavedSlide saves a fresh presentation in a unique temporary folder, so workers that write
 * beside the presentation start with an empty folder. Post sends a page message and waits for the
 * reply carrying the same id, and OpenedFolder reads which folder was opened. The host test splits
 * its printed output at the reset post and checks each half.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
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

    /// <summary>
    /// BraneRen jobs 37, 42 and 46: the pane workers that write pictures beside a saved presentation (slide puzzles, picture blends,
    /// GIFs), run on a stand-in presentation by posting the page's action.
    /// </summary>
    // ControlsUi answers every open form of the process, so this runs with the other ControlsUi tests, alone.
    [Collection("MiravikControls")]
    public class Rows11to46Tests : IDisposable
    {
        /// <summary>
        /// SavedSlide points staThread at the test thread and Dispose clears it, so the setting
        /// does not outlive one test.
        /// </summary>
        private static readonly FieldInfo StaThread = typeof(PptStaHandler).GetField("staThread", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// Goes four levels up from the test output folder to stubs/Explorer, and is resolved once
        /// when the class loads.
        /// </summary>
        private static readonly string Explorer = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Explorer"));
        /// <summary>
        /// Captured per instance before the constructor edits PATH, so Dispose can restore the
        /// exact previous value.
        /// </summary>
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// GetTempFileName creates the file empty, and OpenedFolder relies on that: a length of
        /// zero means nothing has been logged yet.
        /// </summary>
        private readonly string _explorerLog = Path.GetTempFileName();

        /// <summary>The jobs open their output folder with Explorer.exe: stubs/Explorer stands in for it and logs the folder.</summary>
        public Rows11to46Tests()
        {
            // Prepending the folder makes its Explorer.exe win the PATH search over the system
            // one.
            Environment.SetEnvironmentVariable("PATH", Explorer + Path.PathSeparator + _path);
            Environment.SetEnvironmentVariable("MIRAVIK_EXPLORER_LOG", _explorerLog);
        }

        /// <summary>
        /// Undoes the constructor and the staThread setting. The PptStaHandler instance that
        /// SavedSlide may create stays in place and is reused by later calls.
        /// </summary>
        public void Dispose()
        {
            StaThread.SetValue(null, null);
            Environment.SetEnvironmentVariable("PATH", _path);
            Environment.SetEnvironmentVariable("MIRAVIK_EXPLORER_LOG", null);
            File.Delete(_explorerLog);
        }

        /// <summary>The process's PowerPoint with a new presentation of one blank slide, saved as name.pptx in a new folder; STA work runs on this thread.</summary>
        private static PowerPoint.Slide SavedSlide(string name)
        {
            // Initialize is handed a new Application object, and the app it returns through pptApp
            // is the one used from here on.
            PowerPoint.Application app = PptHandler.Initialize(new PowerPoint.Application()).pptApp;
            FieldInfo instance = typeof(PptStaHandler).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
            // A handler is only created when none exists. GetUninitializedObject skips the
            // constructor, so the handler carries only the pptApp set here.
            if (instance.GetValue(null) == null)
            {
                var handler = (PptStaHandler)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(PptStaHandler));
                handler.pptApp = app;
                instance.SetValue(null, handler);
            }
            // Setting staThread to the calling thread is what lets STA work run on this thread, as
            // the summary says.
            StaThread.SetValue(null, Thread.CurrentThread);
            PowerPoint.Presentation p = app.Presentations.Add();
            PowerPoint.Slide slide = p.Slides.Add(1, PowerPoint.PpSlideLayout.ppLayoutBlank);
            // A GUID folder per call gives each presentation its own Path, so Directory.GetFiles
            // on an output folder beside it counts only this run's files.
            string dir = Path.Combine(Path.GetTempPath(), "ppt-rows37-46-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            p.SaveAs(Path.Combine(dir, name + ".pptx"));
            return slide;
        }

        /// <summary>
        /// Sends a message shaped like the page's { action, id, payload } and returns the payload
        /// of the first later message with the same id. One stopwatch covers both waits: up to 5
        /// seconds for CoreWebView2 to appear, and the reply must arrive within 10 seconds of the
        /// start. DoEvents keeps the UI thread pumping so the worker and the WebView can run
        /// meanwhile.
        /// </summary>
        private static JToken Post(UserControl pane, string action, object payload)
        {
            var web = ((WebViewUserControl)pane).WebView;
            pane.CreateControl();
            var clock = Stopwatch.StartNew();
            while (web.CoreWebView2 == null && clock.ElapsedMilliseconds < 5000) Application.DoEvents();
            var core = web.CoreWebView2;
            string id = Guid.NewGuid().ToString("N");
            // Messages posted before this one are skipped, so an older reply cannot match.
            int before = core.PostedMessages.Count;
            core.SimulateWebMessage(new JObject { ["action"] = action, ["id"] = id, ["payload"] = JToken.FromObject(payload) }.ToString());
            while (clock.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                JObject reply = core.PostedMessages.Skip(before).Select(JObject.Parse).FirstOrDefault(m => (string)m["id"] == id);
                if (reply != null) return reply["payload"];
            }
            throw new TimeoutException("no reply to " + action);
        }

        /// <summary>
        /// Polls every 50 ms for up to 5 seconds until the log has content, then returns the
        /// content trimmed. After the timeout it returns whatever is there, which may be empty.
        /// </summary>
        private string OpenedFolder()
        {
            var clock = Stopwatch.StartNew();
            while (new FileInfo(_explorerLog).Length == 0 && clock.ElapsedMilliseconds < 5000) Thread.Sleep(50);
            return File.ReadAllText(_explorerLog).Trim();
        }

        /// <summary>
        /// Draws a 100 by 100 solid-colour PNG and adds it at the given left, top 100, at 100 by
        /// 100 points. The picture is embedded (link false, save with document true), so the temp
        /// file can be deleted right after.
        /// </summary>
        private static PowerPoint.Shape Picture(PowerPoint.Slide slide, Color color, float left)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new Bitmap(100, 100))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(color);
                bmp.Save(file, ImageFormat.Png);
            }
            PowerPoint.Shape pic = slide.Shapes.AddPicture(file, Core.MsoTriState.msoFalse, Core.MsoTriState.msoTrue, left, 100, 100, 100);
            File.Delete(file);
            return pic;
        }

        [Fact]
        public void Row37_ExportPictures_StacksTheSelectedSlidesInOnePicture_AndChecksTheColumns()
        {
            using (var ui = new ControlsUi())
            {
                // The presentation name is reused in the expected folder name and picture name
                // below.
                PowerPoint.Slide first = SavedSlide("拼图");
                PowerPoint.Presentation p = (PowerPoint.Presentation)first.Parent;
                p.Slides.Add(2, PowerPoint.PpSlideLayout.ppLayoutBlank);
                // Both slides are selected, and the worker stacks them into a single picture.
                p.Slides.Range(new[] { 1, 2 }).Select();
                UserControl pane = ExportPicture.ShowExportPictures();
                string folder = Path.Combine(p.Path, "拼图 的幻灯片");

                // A column count of 0 is refused with the message asserted below, before any
                // output folder is created.
                Post(pane, "ExecuteExportPictures", new { deleteType = "text", parameters = new { imageColumns = "0" } });
                Assert.Contains("水平宽度/列数必须是正整数，间隔大小必须是非负整数", ui.Messages);
                Assert.False(Directory.Exists(folder));

                // With dpi 96 this call writes exactly one JPEG with suffix _1 and opens its
                // folder. The logged folder path ends with a directory separator.
                Post(pane, "ExecuteExportPictures", new { deleteType = "shape", parameters = new { dpi = "96" } });
                using (var image = Image.FromFile(Path.Combine(folder, "拼图_1.jpg")))
                    Assert.Equal(new Size(720, 810), image.Size);
                Assert.Single(Directory.GetFiles(folder));
                Assert.Equal(folder + Path.DirectorySeparatorChar, OpenedFolder());
            }
        }

        [Fact]
        public void Row42_PictureMix_MultipliesTheOverlapIntoANewPicture_AndNeedsTwoPictures()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = SavedSlide("混合");
                // The under picture spans x 100 to 200 and the over picture spans 150 to 250, so
                // they overlap on 150 to 200, the left half of the over picture.
                PowerPoint.Shape under = Picture(slide, Color.FromArgb(255, 0, 0), 100);
                PowerPoint.Shape over = Picture(slide, Color.FromArgb(100, 200, 50), 150);
                UserControl pane = PictureMerge.ShowPictureMix();

                under.Select();
                // With only one picture selected, the worker answers with a message instead of a
                // result.
                Assert.Equal("至少选择两张图片", (string)Post(pane, "processMatrixEffect", new { matrixEffect = "multiply" })["message"]);

                slide.Shapes.Range(new object[] { 1, 2 }).Select();
                JToken reply = Post(pane, "processMatrixEffect", new { matrixEffect = "multiply" });

                Assert.True((bool)reply["success"], reply.ToString());
                // There are still two shapes, and the result is not the over picture but takes its
                // left of 150 and width of 100. So the over picture is replaced and the under
                // picture stays.
                Assert.Equal(2, slide.Shapes.Count);
                PowerPoint.Shape mixed = slide.Shapes[2];
                Assert.NotSame(over, mixed);
                Assert.Equal(new[] { 150f, 100f }, new[] { mixed.Left, mixed.Width });
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
                mixed.Export(file, PowerPoint.PpShapeFormat.ppShapeFormatPNG);
                using (var bmp = new Bitmap(file))
                {
                    // The pixel at width/4 lies in the overlap and the one at 3/4 lies outside it.
                    // Multiply works per channel, giving (255·100/255, 0·200/255, 0·50/255) =
                    // (100, 0, 0). Outside the overlap the over picture keeps its own (100, 200,
                    // 50).
                    Color overlap = bmp.GetPixel(bmp.Width / 4, bmp.Height / 2), rest = bmp.GetPixel(bmp.Width * 3 / 4, bmp.Height / 2);
                    Assert.Equal(new[] { 100, 0, 0 }, new int[] { overlap.R, overlap.G, overlap.B });
                    Assert.Equal(new[] { 100, 200, 50 }, new int[] { rest.R, rest.G, rest.B });
                }
                File.Delete(file);
            }
        }

        [Fact]
        public void Row46_GifProcessing_MakesTheSelectedShapesAGifBesideThePresentation_AndRefusesAShortFrameTime()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = SavedSlide("动画");
                slide.Shapes.AddShape(Core.MsoAutoShapeType.msoShapeRectangle, 50, 50, 200, 100);
                slide.Shapes.AddShape(Core.MsoAutoShapeType.msoShapeOval, 300, 100, 150, 150);
                // Both auto shapes are selected, and they become the GIF's two frames asserted
                // below.
                slide.Shapes.Range(new object[] { 1, 2 }).Select();

                // A 50 ms frame time is refused with a message, and no merge runs.
                JToken refused = Post(PictureManager.ShowGIFProcessing(), "ExecuteGIFProcessing", new { featureType = "text", gifOptions = new { frameTime = 50 } });
                Assert.Equal("帧时间不能小于100毫秒", (string)refused["message"]);

                // The page starts the merge in the background; its worker for "text" is run here.
                MethodInfo merge = typeof(PictureManager).GetMethod("ExecuteGIFMerge", BindingFlags.NonPublic | BindingFlags.Static);
                // With onlyInPPT false, this run writes the GIF into a folder beside the
                // presentation and opens that folder. DoEvents pumps until the task completes.
                var task = (Task<object>)merge.Invoke(null, new object[] { JObject.FromObject(new { frameTime = 200, onlyInPPT = false }) });
                while (!task.IsCompleted) Application.DoEvents();

                string folder = Path.Combine(((PowerPoint.Presentation)slide.Parent).Path, "动画 的GIF图");
                string gif = Assert.Single(Directory.GetFiles(folder));
                Assert.Equal("动画_1.gif", Path.GetFileName(gif));
                using (var image = Image.FromFile(gif))
                    Assert.Equal(2, image.GetFrameCount(FrameDimension.Time));
                Assert.Equal(folder + Path.DirectorySeparatorChar, OpenedFolder());

                // Slides: the GIF of the selected slides goes onto the first of them, left of the slide, and its file away.
                PowerPoint.Presentation p = (PowerPoint.Presentation)slide.Parent;
                p.Slides.Add(2, PowerPoint.PpSlideLayout.ppLayoutBlank);
                p.Slides.Range(new[] { 1, 2 }).Select();
                task = (Task<object>)merge.Invoke(null, new object[] { JObject.FromObject(new { frameTime = 200 }) });
                while (!task.IsCompleted) Application.DoEvents();
                // Index 3 follows the rectangle and the oval. The picture goes onto slide 1 at
                // left -800, outside the slide area, with a height of 450.
                PowerPoint.Shape pic = slide.Shapes[3];
                Assert.Equal(Core.MsoShapeType.msoPicture, pic.Type);
                Assert.Equal(new[] { -800f, 450f }, new[] { pic.Left, pic.Height });
                // The folder still holds only the first GIF, so this run leaves no file of its own
                // there.
                Assert.Equal(new[] { gif }, Directory.GetFiles(folder));
            }
        }
    }

    /// <summary>BraneRen job 11 in OfficeHost as README starts it: 渐变遮罩 covers the selection in the template's colours, and its Reset sends Ctrl+Z to PowerPoint's window, which undoes the overlay.</summary>
    [Collection("Registry")]
    public class Row11HostTests
    {
        [Fact]
        public void Row11_GradientOverlay_ResetUndoesTheOverlayItAdded()
        {
            // The script adds two shapes, selects both by name and opens the sidebar. It then
            // posts apply and prints, posts reset and prints again, and finally lists the panes.
            string output = OfficeHostScript.Run("017_BraneRen/bin/Debug/BraneRen.dll", new[]
            {
                "shape rect 100 100 200 100 甲", "shape oval 400 150 100 100 乙", "selectshapes 矩形 1,椭圆 2",
                "call Miravik.PowerPoint.Controls.GradientOverlaySidebar.ShowGradientOverlay",
                "post GradientOverlaySidebar {\"action\":\"ApplyGradientOverlay\",\"payload\":{\"template\":\"蓝色渐变\",\"opacity\":40},\"id\":\"1\"}",
                "wait 500", "print",
                "post GradientOverlaySidebar {\"action\":\"ResetGradientOverlay\",\"payload\":{},\"id\":\"2\"}",
                "wait 500", "print", "panes",
            });

            // The echo of the reset post splits the output: before holds the first print, and
            // after holds the second print and the pane list.
            int reset = output.IndexOf("\"ResetGradientOverlay\"", StringComparison.Ordinal);
            string before = output.Substring(0, reset), after = output.Substring(reset);
            // x=100 y=100 w=400 h=150 is the union of the selection: the rectangle covers 100 to
            // 300 by 100 to 200, and the oval covers 400 to 500 by 150 to 250.
            Assert.Contains("自选图形:Rectangle  x=100 y=100 w=400 h=150  fill=渐变(#2277FF@0,", before);
            Assert.Contains("已执行撤销操作", after);
            // No indented GradientOverlay entry is left after the reset, while the oval is still
            // listed, so the undo removed what apply added and kept the rest.
            Assert.DoesNotContain("    GradientOverlay", after);
            Assert.Contains("椭圆 2", after);
        }
    }
}
