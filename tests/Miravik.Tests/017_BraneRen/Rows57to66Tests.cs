/*
 * Calls the workers behind BraneRen's page actions, and one ribbon click, directly on slides made
 * on the test thread, checking both the warning each gives for missing input and what it changes
 * in the presentation or on disk. Page handlers return tasks whose awaits come back to this
 * thread, so Run installs this thread's context, invokes the worker by reflection and pumps the
 * WinForms queue until the task ends. SaveInTemp and NewFolder give each test a folder of its own,
 * which the recorder, splitter and print-copy tests need because they write beside a file. Colours
 * are compared as PowerPoint RGB integers, which keep red in the low byte, so 0x0000FF is pure
 * red.
 */
extern alias MiravikPowerPoint;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Tests.Controls;
using Newtonsoft.Json.Linq;
using Xunit;
using PptComponent = MiravikPowerPoint::Miravik.PowerPoint.Component;
using PptControls = MiravikPowerPoint::Miravik.PowerPoint.Controls;
using PptBraneRen = MiravikPowerPoint::BraneRen.Component;

namespace Miravik.Tests.BraneRen
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    /// <summary>BraneRen jobs 57–66: the workers behind the gated buttons and page actions, run on a stand-in presentation.</summary>
    // ControlsUi answers every open form of the process, so this runs with the other ControlsUi tests, alone.
    [Collection("MiravikControls")]
    public class Rows57to66Tests : PptOnThisThreadTests
    {
        private static PowerPoint.Shape Rect(PowerPoint.Slide slide, float left, string text)
        {
            // A 100×80 rectangle at the given left, 50 from the top, holding text so that text
            // colour and content can be read back.
            PowerPoint.Shape s = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, left, 50, 100, 80);
            s.TextFrame.TextRange.Text = text;
            return s;
        }

        /// <summary>
        /// Runs a page handler's private worker as the pane's message loop does. A handler's await resumes through this thread's
        /// WinForms context (a control made here installs one): blocking on the task would wait for ever, so this thread pumps
        /// until the task ends (20 s at most).
        /// </summary>
        private static T Run<T>(Type type, string method, params object[] args)
        {
            // The worker's awaits come back to this thread, as to a pane's UI thread.
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(ThisThreadContext.ForThisThread);
            try
            {
                // Finds a static method of any visibility by name; an overloaded name would make
                // GetMethod throw, and a worker that does not return a Task fails the cast.
                var task = (Task)type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
                var clock = Stopwatch.StartNew();
                while (!task.IsCompleted)
                {
                    // Fails after 20 s instead of pumping for ever.
                    if (clock.ElapsedMilliseconds > 20000) throw new TimeoutException(method + " did not finish");
                    Application.DoEvents();
                    // The short sleep keeps the loop from spinning at full speed between pumps.
                    Thread.Sleep(1);
                }
                // Rethrows the worker's own exception rather than an AggregateException, so a
                // failing worker fails the test with its real error.
                task.GetAwaiter().GetResult();
                // A result comes back only when the task is exactly a Task<T>; a plain Task or a
                // Task of another result type gives default(T), so Run<object> expects workers
                // that return Task<object>.
                return task is Task<T> result ? result.Result : default(T);
            }
            finally
            {
                // Put back even when the worker throws, so later code on this thread keeps its
                // earlier context.
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>Saves the slide's presentation as name.pptx in a new temporary folder and returns that folder.</summary>
        private static string SaveInTemp(PowerPoint.Slide slide, string name)
        {
            string dir = NewFolder();
            ((PowerPoint.Presentation)slide.Parent).SaveAs(Path.Combine(dir, name + ".pptx"));
            return dir;
        }

        /// <summary>
        /// Each call makes a new folder under the temp path with a GUID in its name, so tests never
        /// share files.
        /// </summary>
        private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rows57-" + Guid.NewGuid().ToString("N"))).FullName;

        private static void Select(PowerPoint.Slide slide, params PowerPoint.Shape[] shapes) => slide.Shapes.Range(shapes.Select(s => (object)s.Name).ToArray()).Select();

        private static PowerPoint.Sequence Sequence(PowerPoint.Slide slide) => slide.TimeLine.MainSequence;

        [Fact]
        public void Row62_ColorTransfer_FillColourBecomesTextColourOfEachSelectedShape()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                PowerPoint.Shape a = Rect(slide, 50, "甲"), b = Rect(slide, 200, "乙");
                // In PowerPoint's byte order a is red and b is green.
                a.Fill.ForeColor.RGB = 0x0000FF;
                b.Fill.ForeColor.RGB = 0x00FF00;
                slide.Shapes.Range(new object[] { a.Name, b.Name }).Select();

                // The payload asks for each shape's fill colour to become its text colour.
                Run<object>(typeof(PptComponent.ShaperColorTransfer), "ExecuteColorTransfer", JObject.Parse("{fromType:'fill',toType:'text'}"));

                Assert.Equal(0x0000FF, a.TextFrame.TextRange.Font.Color.RGB);
                Assert.Equal(0x00FF00, b.TextFrame.TextRange.Font.Color.RGB);
                Assert.Contains("成功处理 2 个形状的颜色转移", ui.Messages.Last());
            }
        }

        [Fact]
        public void Row62_ColorTransfer_NothingSelectedOnlyWarns()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                PowerPoint.Shape a = Rect(slide, 50, "甲");
                a.Fill.ForeColor.RGB = 0x0000FF;

                Run<object>(typeof(PptComponent.ShaperColorTransfer), "ExecuteColorTransfer", JObject.Parse("{fromType:'fill',toType:'text'}"));

                // Without a selection a's text does not take the red of its fill.
                Assert.NotEqual(0x0000FF, a.TextFrame.TextRange.Font.Color.RGB);
                Assert.Contains("请先选中形状对象", ui.Messages.Last());
            }
        }

        [Fact]
        public void Row63_DefaultAnimation_AddsAWipeFromTheLeftToTheFirstSelectedShape()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                PowerPoint.Shape a = Rect(slide, 50, "甲"), b = Rect(slide, 200, "乙");
                // The click's action, behind the licence gate, on a RibbonUI that Ribbon_Load gave the application.
                string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
                // The BraneRen assembly is loaded from its Debug build folder, found four folders
                // above the test's base directory.
                Type ribbon = Assembly.LoadFrom(Path.Combine(root, "017_BraneRen", "bin", "Debug", "BraneRen.dll")).GetType("BraneRen.RibbonUI");
                object rui = Activator.CreateInstance(ribbon);
                // Made with its parameterless constructor, so the PowerPoint application is
                // written into the private pptApp field by hand.
                ribbon.GetField("pptApp", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(rui, slide.Application);
                // The action is the only private instance method whose name starts with
                // <btnDefaultAnime_Click>; it takes no arguments, hence the null when it is
                // invoked.
                MethodInfo action = ribbon.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).Single(m => m.Name.StartsWith("<btnDefaultAnime_Click>"));

                slide.Application.ActiveWindow.Selection.Unselect();
                action.Invoke(rui, null);
                // With nothing selected no effect is added to the main sequence.
                Assert.Equal(0, Sequence(slide).Count);
                // Nothing selected: reading the shape range throws, and the error is shown.
                Assert.StartsWith("发生错误", ui.Messages.Last());

                // b is listed first, so it is the first shape of the selection and the one that
                // gets the effect.
                slide.Shapes.Range(new object[] { b.Name, a.Name }).Select();
                action.Invoke(rui, null);
                // Exactly one effect: a, second in the selection, gets none.
                PowerPoint.Effect e = Assert.Single(Sequence(slide).Cast<PowerPoint.Effect>());
                Assert.Equal(b.Name, e.Shape.Name);
                Assert.Equal(PowerPoint.MsoAnimEffect.msoAnimEffectWipe, e.EffectType);
                Assert.Equal(PowerPoint.MsoAnimDirection.msoAnimDirectionLeft, e.EffectParameters.Direction);
            }
        }

        [Fact]
        public void Row64_DesignTemplate_AppliesTheSizeAndRestoresTheOriginal()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                PowerPoint.PageSetup setup = ((PowerPoint.Presentation)slide.Parent).PageSetup;
                // The size before any change, which the restore must bring back.
                float w0 = setup.SlideWidth, h0 = setup.SlideHeight;
                Type panel = typeof(PptControls.DesignTemplatePanel);
                // The page asks for the current size when it loads; that size is the one restored.
                Run<JToken>(panel, "HandleGetCurrentSlideSize");

                // The page leaves a blank field out of the payload.
                JToken bad = Run<JToken>(panel, "HandleApplySlideSize", JObject.Parse("{height:405}"), null);
                Assert.False((bool)bad["success"]);
                Assert.Equal(w0, setup.SlideWidth);

                // 720×405 points, a 16:9 page.
                Run<JToken>(panel, "HandleApplySlideSize", JObject.Parse("{width:720,height:405}"), null);
                Assert.Equal(720f, setup.SlideWidth);
                Assert.Equal(405f, setup.SlideHeight);

                // The null goes inside an array: passed alone it would reach Run's params as a
                // null array instead of one null argument.
                Run<JToken>(panel, "HandleRestoreSlideSize", new object[] { null });
                Assert.Equal(w0, setup.SlideWidth);
                Assert.Equal(h0, setup.SlideHeight);
            }
        }

        [Fact]
        public void Row57_AudioRecorder_SavesThePagesRecordingsInTheRecordingFolder()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                // The presentation's file name is what the recordings folder below is named after.
                string dir = SaveInTemp(slide, "讲稿");
                // Eight bytes starting with RIFF; the test only checks that they come back
                // unchanged.
                byte[] wav = { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 1, 2, 3, 4 };
                Type rec = typeof(PptComponent.AudioRecorder);

                // Without audioData the save reports failure.
                JObject empty = JObject.FromObject(Run<object>(rec, "SaveRecordingFile", JObject.Parse("{fileName:'空.wav'}")));
                Assert.False((bool)empty["success"]);

                foreach (string name in new[] { "一.wav", "二.wav" })
                    Run<object>(rec, "SaveRecordingFile", new JObject { ["audioData"] = Convert.ToBase64String(wav), ["fileName"] = name });

                // The folder sits beside the saved file and is named after the presentation with a
                // suffix.
                string folder = Path.Combine(dir, "讲稿 的录音");
                // Ordering by whether the name is 二.wav puts 一.wav first, whatever order the file
                // system lists them in.
                Assert.Equal(new[] { "一.wav", "二.wav" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n == "二.wav"));
                Assert.Equal(wav, File.ReadAllBytes(Path.Combine(folder, "二.wav")));
            }
        }

        [Fact]
        public void Row58_AudioSplit_CutsTheWavAtEachTimeLabel()
        {
            using (new ControlsUi())
            {
                string dir = NewFolder();
                string wav = Path.Combine(dir, "朗读.wav");
                // 3 s of silence, 8 kHz 16-bit mono.
                using (var w = new NAudio.Wave.WaveFileWriter(wav, new NAudio.Wave.WaveFormat(8000, 16, 1)))
                    w.Write(new byte[48000], 0, 48000);
                Type split = typeof(PptComponent.AudioSplit);

                JToken none = Run<JToken>(split, "SplitAudio", JObject.Parse("{timeLabels:['00:00:01']}"));
                // No input file has been chosen yet, so the split fails.
                Assert.False((bool)none["success"]);

                // The static inputname field is where the chosen file is kept between actions;
                // setting it here takes the place of picking the file.
                split.GetField("inputname", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, wav);
                // The labels come out of order; parts of 2 s and 1 s show the cuts are made at 0
                // and 2 s in time order, leaving 0–2 s and 2–3 s.
                Run<JToken>(split, "SplitAudio", JObject.Parse("{timeLabels:['00:00:02','00:00:00']}"));

                // The parts go into a folder named after the WAV, beside it, as name_1 and name_2.
                string[] parts = Directory.GetFiles(Path.Combine(dir, "朗读")).OrderBy(f => f).ToArray();
                Assert.Equal(new[] { "朗读_1.wav", "朗读_2.wav" }, parts.Select(Path.GetFileName));
                using (var first = new NAudio.Wave.WaveFileReader(parts[0]))
                using (var second = new NAudio.Wave.WaveFileReader(parts[1]))
                {
                    Assert.Equal(2, (int)Math.Round(first.TotalTime.TotalSeconds));
                    Assert.Equal(1, (int)Math.Round(second.TotalTime.TotalSeconds));
                }
            }
        }

        [Fact]
        public void Row60_MatchColors_ShowsEachSelectedShapesFillAsHex()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                PowerPoint.Shape a = Rect(slide, 50, "甲"), b = Rect(slide, 200, "乙");
                a.Fill.ForeColor.RGB = 0x0000FF;
                b.Fill.ForeColor.RGB = 0x00FF00;
                slide.Shapes.Range(new object[] { a.Name, b.Name }).Select();

                // Asks for each fill as a hex value, which is written into that shape's own text.
                Run<object>(typeof(PptComponent.ShapeColorManager), "ExecuteColorMatch", JObject.Parse("{functionType:'colorValue',subType:'hex'}"));

                // 0x0000FF in PowerPoint's order is red, so it reads #FF0000; 0x00FF00 is green in
                // either order.
                Assert.Equal("#FF0000", a.TextFrame.TextRange.Text);
                Assert.Equal("#00FF00", b.TextFrame.TextRange.Text);
            }
        }

        [Fact]
        public void Row65_PrintVersion_SavesABlackOnWhiteCopyBesideTheFile()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                PowerPoint.Shape a = Rect(slide, 50, "甲");
                a.TextFrame.TextRange.Font.Color.RGB = 0x00FFFF;
                var printer = new PptBraneRen.PrintVersion();

                printer.ChangeToPrintVersion((PowerPoint.Presentation)slide.Parent);
                // The presentation has no path yet, so the worker only asks for it to be saved.
                Assert.Contains("请先保存当前演示文稿", ui.Messages.Last());

                string dir = SaveInTemp(slide, "汇报");
                printer.ChangeToPrintVersion((PowerPoint.Presentation)slide.Parent);

                // The assertion's message lists every message shown, separated by |, so a failure
                // shows what the worker reported.
                Assert.True(File.Exists(Path.Combine(dir, "汇报_打印版.pptx")), string.Join("|", ui.Messages));
                // The copy is opened and becomes the active presentation, so its slides can be
                // read straight away.
                PowerPoint.Presentation copy = slide.Application.ActivePresentation;
                Assert.Equal("汇报_打印版.pptx", copy.Name);
                // The copy's text is black, 0, while the original keeps its yellow 0x00FFFF, red
                // plus green.
                Assert.Equal(0, copy.Slides[1].Shapes[1].TextFrame.TextRange.Font.Color.RGB);
                Assert.Equal(0x00FFFF, a.TextFrame.TextRange.Font.Color.RGB);
            }
        }

        [Fact]
        public void Row59_AudioConvert_AsksForAFormat()
        {
            // A chosen WAV stops at Media Foundation (Windows' codec layer), which Mono lacks (run in OfficeHost, see README).
            using (new ControlsUi())
            {
                JObject blank = JObject.FromObject(Run<object>(typeof(PptComponent.AudioConvert), "ExecuteAudioConvert", JObject.Parse("{convertType:''}")));
                // An empty convertType gets only a request to pick a format.
                Assert.Equal("请选择转换格式", (string)blank["message"]);
            }
        }

        [Fact]
        public void Row61_ColorAperture_SolidsBecomeOneGradient_WhoseStopsAreEvenedReversedSplitAndRemoved()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                Type aperture = typeof(PptComponent.ShapeColorAperture);
                // One empty payload serves every aperture action; they work on the selection.
                var payload = new JObject();
                slide.Application.ActiveWindow.Selection.Unselect();
                JObject none = JObject.FromObject(Run<object>(aperture, "ExecuteSolidToGradient", payload));
                // With nothing selected the solid-to-gradient action refuses with its message.
                Assert.Equal("请选择至少两个纯色矢量形状", (string)none["message"]);

                PowerPoint.Shape red = Rect(slide, 50, "甲"), green = Rect(slide, 200, "乙"), blue = Rect(slide, 350, "丙");
                red.Fill.ForeColor.RGB = 0x0000FF;
                green.Fill.ForeColor.RGB = 0x00FF00;
                // Red, green and blue in PowerPoint's order.
                blue.Fill.ForeColor.RGB = 0xFF0000;
                Select(slide, red, green, blue);
                Run<object>(aperture, "ExecuteSolidToGradient", payload);

                // A new rectangle carries the selected colours as stops, evenly from 0 to 1.
                PowerPoint.Shape gradient = slide.Shapes[4];
                Func<float[]> positions = () => gradient.Fill.GradientStops.Cast<GradientStop>().Select(s => s.Position).ToArray();
                Assert.Equal(new[] { 0x0000FF, 0x00FF00, 0xFF0000 }, gradient.Fill.GradientStops.Cast<GradientStop>().Select(s => s.Color.RGB));
                // Three stops spaced evenly: 0, 1/2 and 1.
                Assert.Equal(new[] { 0f, 0.5f, 1f }, positions());

                // Moves the middle stop to 0.2 so the evening has something to undo.
                gradient.Fill.GradientStops[2].Position = 0.2f;
                // From here on the gradient is the selection that each remaining action works on.
                Select(slide, gradient);
                Run<object>(aperture, "ExecuteApertureEqual", payload);
                Assert.Equal(new[] { 0f, 0.5f, 1f }, positions());

                // The colours keep their indexes and take the positions in reverse.
                Run<object>(aperture, "ExecuteApertureReverse", payload);
                // Stop 1 now sits at 1 and stop 3 at 0, each keeping its colour.
                Assert.Equal(new[] { 1f, 0.5f, 0f }, positions());

                // One solid rectangle per stop.
                Run<object>(aperture, "ExecuteGradientToSolid", payload);
                // Shapes 5 to 7 are the new solids, in stop index order.
                Assert.Equal(new[] { 0x0000FF, 0x00FF00, 0xFF0000 }, Enumerable.Range(5, 3).Select(i => slide.Shapes[i].Fill.ForeColor.RGB));

                // Removing the stops leaves the colour of the one at position 0.
                Run<object>(aperture, "ExecuteApertureRemove", payload);
                Assert.Equal(MsoFillType.msoFillSolid, gradient.Fill.Type);
                // Stop 3, blue 0xFF0000, is at position 0 after the reversal.
                Assert.Equal(0xFF0000, gradient.Fill.ForeColor.RGB);
            }
        }

        [Fact]
        public void Row66_SplitLines_HalvesTheSelectedShapeWithDashedLines_AndRemovesThemFromTheSlide()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                // box spans 100–200 across and 50–130 down.
                PowerPoint.Shape box = Rect(slide, 100, "甲");
                Type helper = typeof(PptComponent.PowerPointWebPageHelper);
                Select(slide, box);

                // No direction chosen for the thirds: nothing is drawn.
                Run<object>(helper, "ExecuteSplitLines", JObject.Parse("{featureType:'circular',thirdDirection:''}"));
                // A circular split with an empty third direction draws nothing, so box is still
                // the only shape.
                Assert.Equal(1, slide.Shapes.Count);

                Run<object>(helper, "ExecuteSplitLines", JObject.Parse("{featureType:'original'}"));
                // Both lines carry the name line01, which is how they are found.
                PowerPoint.Shape[] lines = slide.Shapes.Cast<PowerPoint.Shape>().Where(s => s.Name == "line01").ToArray();
                Assert.Equal(2, lines.Length);
                // The vertical line is at 100 + 100 / 2 = 150 and runs the box's full 80; the
                // horizontal one is at 50 + 80 / 2 = 90 and runs its 100.
                Assert.Contains(lines, l => l.Left == 150 && l.Top == 50 && l.Height == 80);
                Assert.Contains(lines, l => l.Left == 100 && l.Top == 90 && l.Width == 100);
                Assert.All(lines, l => Assert.Equal(MsoLineDashStyle.msoLineDash, l.Line.DashStyle));

                slide.Application.ActiveWindow.Selection.Unselect();
                Run<object>(helper, "ExecuteSplitLines", JObject.Parse("{featureType:'size'}"));
                // With nothing selected the size action leaves box alone on the slide.
                Assert.Equal(new[] { box.Name }, slide.Shapes.Cast<PowerPoint.Shape>().Select(s => s.Name));
            }
        }
    }
}
