/*
 * Tests for BraneRen's ribbon button workers and the PowerPoint page handlers, run against a real
 * PowerPoint through Interop, with private workers reached by reflection. NewSlide fills
 * PptStaHandler's static instance and staThread fields so the workers' STA calls run on the test
 * thread, and Dispose clears staThread after each test. Panes are WebViewUserControl objects whose
 * CoreWebView2 offers SimulateWebMessage and records PostedMessages. Ready, Post and Reply send
 * page messages, then pump the Windows message loop until a matching reply is posted. Message
 * boxes are captured by ControlsUi and read back through its Messages list.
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
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Tests.Controls;
using Newtonsoft.Json.Linq;
using Xunit;
using PptComponent = MiravikPowerPoint::Miravik.PowerPoint.Component;

namespace Miravik.Tests.BraneRen
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    /// <summary>BraneRen jobs 67–74: the workers behind the ribbon buttons and the pages' handlers, run on a stand-in presentation.</summary>
    // ControlsUi answers every open form of the process, so this runs with the other ControlsUi tests, alone.
    [Collection("MiravikControls")]
    public class Rows67to75Tests : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output folder, then into 017_BraneRen/bin/Debug. Ribbon
        /// loads BraneRen.dll from here, and Row67 copies the countdown program from here.
        /// </summary>
        private static readonly string AddInFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "017_BraneRen", "bin", "Debug"));
        /// <summary>
        /// Private static field of PptStaHandler. NewSlide sets it to the current thread and
        /// Dispose sets it to null. If the field is renamed, GetField returns null and both
        /// SetValue calls throw NullReferenceException.
        /// </summary>
        private static readonly FieldInfo StaThread = typeof(PptStaHandler).GetField("staThread", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// Static, so one PowerPoint application serves every test in the class, and presentations
        /// opened by earlier tests stay open. Row71 closes them first for that reason.
        /// </summary>
        private static PowerPoint.Application _app;

        // Afterwards no thread is PowerPoint's STA thread, so code of other tests is not taken for PowerPoint's STA work.
        public void Dispose() => StaThread.SetValue(null, null);

        /// <summary>
        /// The process's PowerPoint (the one PptHandler holds) with a new active presentation of one blank slide. The workers' STA
        /// calls run on this test's thread: nothing here waits on the handler's own message-loop thread.
        /// </summary>
        private static PowerPoint.Slide NewSlide()
        {
            // Only the first call creates an Application and passes it through
            // PptHandler.Initialize. Later calls reuse the one kept in _app.
            _app = _app ?? PptHandler.Initialize(new PowerPoint.Application()).pptApp;
            FieldInfo instance = typeof(PptStaHandler).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
            if (instance.GetValue(null) == null)
            {
                // GetUninitializedObject builds the handler without running its constructor. Only
                // pptApp is then set, so the handler holds the shared application and nothing
                // else.
                var handler = (PptStaHandler)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(PptStaHandler));
                handler.pptApp = _app;
                instance.SetValue(null, handler);
            }
            // Set on every call, because Dispose clears it after each test and xUnit makes a new
            // class instance per test.
            StaThread.SetValue(null, Thread.CurrentThread);
            // Presentations.Add makes the new presentation the active one, so a second call (as in
            // Row69) moves the workers onto the new slide. Select makes this slide the context
            // that ActiveWindow.Selection refers to.
            PowerPoint.Slide slide = _app.Presentations.Add().Slides.Add(1, PowerPoint.PpSlideLayout.ppLayoutBlank);
            slide.Select();
            return slide;
        }

        private static PowerPoint.Shape Rect(PowerPoint.Slide slide, float left, float top, string text)
        {
            // Each rectangle is 100 by 60 points. The text lets the tests find the shapes again
            // when reading them back from the animation sequence.
            PowerPoint.Shape s = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, left, top, 100, 60);
            s.TextFrame.TextRange.Text = text;
            return s;
        }

        /// <summary>
        /// Items of the main sequence are indexed from 1, in play order.
        /// </summary>
        private static PowerPoint.Sequence Sequence(PowerPoint.Slide slide) => slide.TimeLine.MainSequence;

        /// <summary>Runs a page handler's private worker as the pane's message handler does.</summary>
        private static T Run<T>(Type type, string method, params object[] args)
        {
            // GetMethod returns null for a missing name, which makes Invoke throw
            // NullReferenceException. Exceptions thrown by the worker itself arrive wrapped in
            // TargetInvocationException.
            object r = type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            // GetAwaiter().GetResult() blocks until the task ends and rethrows its exception
            // without an AggregateException wrapper. A plain Task is awaited the same way. Any
            // result that is not a Task is discarded, and default(T) is returned.
            if (r is Task<T> tt) return tt.GetAwaiter().GetResult();
            (r as Task)?.GetAwaiter().GetResult();
            return default(T);
        }

        /// <summary>A pane whose page has loaded (pushes reach CoreWebView2.PostedMessages).</summary>
        private static WebViewUserControl Ready(WebViewUserControl pane)
        {
            // CreateControl forces the handle so the WebView can start. The loop pumps with
            // DoEvents for up to 5 s while CoreWebView2 is still null, and the assert fails the
            // test if it never appears.
            pane.CreateControl();
            var clock = Stopwatch.StartNew();
            while (pane.WebView.CoreWebView2 == null && clock.ElapsedMilliseconds < 5000) Application.DoEvents();
            Assert.NotNull(pane.WebView.CoreWebView2);
            // Sends the message a loaded page sends first.
            pane.WebView.CoreWebView2.SimulateWebMessage("{\"action\":\"ready\"}");
            return pane;
        }

        /// <summary>Pumps (at most 10 s) until the pane posts the first message after <paramref name="before"/> that matches; its payload.</summary>
        private static JToken Reply(WebViewUserControl pane, int before, Func<JObject, bool> match)
        {
            // Every pass pumps messages, then re-parses all messages posted after index before. A
            // posted message that is not JSON makes JObject.Parse throw.
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                // Skip(before) drops messages posted before the request, so an earlier reply that
                // also matches cannot be taken for this one.
                JObject found = pane.WebView.CoreWebView2.PostedMessages.Skip(before).Select(JObject.Parse).FirstOrDefault(match);
                // Returns only the payload property, which is null if the matched message has
                // none.
                if (found != null) return found["payload"];
            }
            throw new TimeoutException("no reply from the pane");
        }

        /// <summary>Posts { action, id, payload } as the page would and waits for the reply to the id.</summary>
        private static JToken Post(WebViewUserControl pane, string action, object payload)
        {
            // A fresh id per request, so the reply is matched by id and not by arrival order.
            string id = Guid.NewGuid().ToString("N");
            // The count is read before sending, so a reply posted during SimulateWebMessage itself
            // is still seen.
            int before = pane.WebView.CoreWebView2.PostedMessages.Count;
            // JToken.FromObject turns anonymous objects into JSON objects, for example new { }
            // into {}.
            pane.WebView.CoreWebView2.SimulateWebMessage(new JObject { ["action"] = action, ["id"] = id, ["payload"] = JToken.FromObject(payload) }.ToString());
            return Reply(pane, before, m => (string)m["id"] == id);
        }

        /// <summary>The add-in's RibbonUI type, as Office loads it from the add-in folder.</summary>
        private static Type Ribbon() => Assembly.LoadFrom(Path.Combine(AddInFolder, "BraneRen.dll")).GetType("BraneRen.RibbonUI", true);

        /// <summary>
        /// Minimal IRibbonControl: only Id carries a value, Context is null and Tag is empty. A
        /// worker that reads Context gets null.
        /// </summary>
        private sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id) { Id = id; }
            public string Id { get; }
            public dynamic Context => null;
            public string Tag => "";
        }

        [Fact]
        public void Row67_Countdown_StartsTheProgramBesideTheAddIn_AndSaysWhenItIsMissing()
        {
            // The worker is the non-public instance method of the nested type <>c whose name
            // starts with <btnHourglass_Click>. Single throws unless exactly one method matches.
            // The static field <>9 holds the instance it is invoked on.
            Type closures = Ribbon().GetNestedType("<>c", BindingFlags.NonPublic);
            MethodInfo worker = closures.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).Single(m => m.Name.StartsWith("<btnHourglass_Click>"));
            object target = closures.GetField("<>9").GetValue(null);
            // The program is placed in the test process's base directory, and the first invoke
            // runs before it is copied there. The test therefore expects the worker to look for it
            // beside the running host.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory, exe = Path.Combine(baseDir, "易睿捷倒计时.exe");
            // A new file name per run, so a log left by an earlier run cannot end the wait early.
            string log = Path.Combine(Path.GetTempPath(), "countdown-" + Guid.NewGuid().ToString("N") + ".log");
            using (var ui = new ControlsUi())
            {
                worker.Invoke(target, null);
                Assert.Equal("未找到易睿捷倒计时程序，请确认已完整安装。", ui.Messages.Last());

                // File.Copy does not overwrite, so a program left in the folder by an interrupted
                // run makes this line throw IOException.
                File.Copy(Path.Combine(AddInFolder, "易睿捷倒计时.exe"), exe);
                // Set on this process before the worker starts the program, so the started process
                // inherits it and knows where to write its log.
                Environment.SetEnvironmentVariable("MIRAVIK_COUNTDOWN_LOG", log);
                try
                {
                    worker.Invoke(target, null);
                    // Polls for up to 10 s. If the log never appears, ReadAllLines throws
                    // FileNotFoundException and the test fails there.
                    var clock = Stopwatch.StartNew();
                    while (!File.Exists(log) && clock.ElapsedMilliseconds < 10000) Thread.Sleep(100);
                    // The stand-in logs its working folder (the add-in's) and its arguments (none).
                    Assert.Equal(baseDir.TrimEnd('/') + "\t", File.ReadAllLines(log).Single());
                }
                finally
                {
                    // Cleared and deleted even on failure, so the next run's missing-program check
                    // and File.Copy start from an empty folder.
                    Environment.SetEnvironmentVariable("MIRAVIK_COUNTDOWN_LOG", null);
                    File.Delete(exe);
                }
            }
        }

        [Fact]
        public void Row68_MotionPresets_SetsTheChosenAnimationsDelaysInSteps_AndNeedsOne()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                // Three rectangles, each with a fade effect, give sequence items 1, 2 and 3.
                foreach (float left in new[] { 50f, 200f, 350f })
                    Sequence(slide).AddEffect(Rect(slide, left, 50, "项"), PowerPoint.MsoAnimEffect.msoAnimEffectFade);
                WebViewUserControl pane = Ready(new WebViewUserControl("about:blank"));
                Type presets = typeof(PptComponent.MotionPresets);

                // An empty animationList only shows the message; no reply is waited for.
                Run<object>(presets, "HandleApplyMotionPresetsAsync", JObject.Parse("{animationList:[]}"), pane);
                Assert.Equal("请至少选择一个动画", ui.Messages.Last());

                // The count comes back on the pool thread; its message box is shown on this thread, which pumps.
                Control invoker = WindowTask.UiInvoker;
                WindowTask.UiInvoker = new Control();
                // Reading Handle creates the control's window on this thread, so calls marshalled
                // through UiInvoker run here while Reply pumps with DoEvents.
                _ = WindowTask.UiInvoker.Handle;
                try
                {
                    int before = pane.WebView.CoreWebView2.PostedMessages.Count;
                    // With timeOption delay and sequenceOption increment, the first chosen entry
                    // (id 3) gets startValue 0.2. The next (id 1) gets 0.2 + 0.3 = 0.5.
                    Run<object>(presets, "HandleApplyMotionPresetsAsync", JObject.Parse("{animationList:[{id:3},{id:1}],timeOption:'delay',sequenceOption:'increment',startValue:0.2,stepValue:0.3}"), pane);
                    // This push carries no id, so it is matched by its type field.
                    JToken done = Reply(pane, before, m => (string)m["type"] == "ApplyMotionPresetsResponse");
                    Assert.Equal("成功应用动画预设，共处理2个动画", (string)done["message"]);
                }
                finally
                {
                    WindowTask.UiInvoker.Dispose();
                    // The original invoker is restored even on failure, so later tests do not
                    // marshal to a disposed control.
                    WindowTask.UiInvoker = invoker;
                }
                // Values follow the order chosen on the page: effect 3 gets the start, effect 1 one step more; effect 2 is left.
                Assert.Equal(0.2f, Sequence(slide)[3].Timing.TriggerDelayTime, 3);
                Assert.Equal(0.5f, Sequence(slide)[1].Timing.TriggerDelayTime, 3);
                // Effect 2 keeps the 0 delay it was created with.
                Assert.Equal(0f, Sequence(slide)[2].Timing.TriggerDelayTime, 3);
            }
        }

        [Fact]
        public void Row69_CombineMotion_BowEntranceInRowOrder_RiseAddsPaths_AndNeedsASelection()
        {
            using (var ui = new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                // A 2-by-2 grid: a top left, b top right, c bottom left, d bottom right.
                PowerPoint.Shape a = Rect(slide, 50, 50, "甲"), b = Rect(slide, 250, 50, "乙"), c = Rect(slide, 50, 250, "丙"), d = Rect(slide, 250, 250, "丁");
                WebViewUserControl pane = Ready(new WebViewUserControl("about:blank"));
                Type combine = typeof(PptComponent.CombineMotion);
                JObject bow = JObject.Parse("{animationType:1,animationName:'S型入场',enterType:'bow',duration:0.5,delay:0.2,flipEvenRows:false,animationTypeValue:'wipe'}");

                // With nothing selected, the worker shows the message and adds no effects.
                _app.ActiveWindow.Selection.Unselect();
                Run<object>(combine, "HandleApplyCombineMotionAsync", bow, pane);
                Assert.Equal("请先选中要应用动画的对象", ui.Messages.Last());
                Assert.Equal(0, Sequence(slide).Count);

                // Selected in the order d, a, c, b, so the order of the effects must come from the
                // shapes' positions, not from the selection.
                slide.Shapes.Range(new object[] { d.Name, a.Name, c.Name, b.Name }).Select();
                Run<object>(combine, "HandleApplyCombineMotionAsync", bow, pane);

                // First row left to right, second right to left; the first waits for a click, the rest follow after the delay.
                PowerPoint.Effect[] effects = Sequence(slide).Cast<PowerPoint.Effect>().ToArray();
                Assert.Equal(new[] { "甲", "乙", "丁", "丙" }, effects.Select(e => e.Shape.TextFrame.TextRange.Text));
                Assert.All(effects, e => Assert.Equal(PowerPoint.MsoAnimEffect.msoAnimEffectWipe, e.EffectType));
                Assert.All(effects, e => Assert.Equal(0.5f, e.Timing.Duration, 3));
                // Rounded to three decimals, because the delays come back as floats that are not
                // exactly 0.2.
                Assert.Equal(new[] { 0f, 0.2f, 0.2f, 0.2f }, effects.Select(e => (float)Math.Round(e.Timing.TriggerDelayTime, 3)));
                Assert.Equal(PowerPoint.MsoAnimTriggerType.msoAnimTriggerOnPageClick, effects[0].Timing.TriggerType);
                Assert.Equal(PowerPoint.MsoAnimTriggerType.msoAnimTriggerAfterPrevious, effects[3].Timing.TriggerType);

                // A new presentation becomes active. Its two shapes share top 300, so they form
                // one row.
                PowerPoint.Slide next = NewSlide();
                PowerPoint.Shape x = Rect(next, 100, 300, "一"), y = Rect(next, 250, 300, "二");
                next.Shapes.Range(new object[] { x.Name, y.Name }).Select();
                // Only animationType and animationName are given here. Each shape gets a rise-up
                // effect, and at least one left motion path is added.
                Run<object>(combine, "HandleApplyCombineMotionAsync", JObject.Parse("{animationType:2,animationName:'依次向上'}"), pane);
                var kinds = Sequence(next).Cast<PowerPoint.Effect>().Select(e => e.EffectType).ToList();
                Assert.Equal(2, kinds.Count(k => k == PowerPoint.MsoAnimEffect.msoAnimEffectRiseUp));
                Assert.Contains(PowerPoint.MsoAnimEffect.msoAnimEffectPathLeft, kinds);
            }
        }

        [Fact]
        public void Row70_OverallMotion_OnlyShowsTheNotice()
        {
            using (var ui = new ControlsUi())
            {
                Type ribbon = Ribbon();
                // A new RibbonUI from its parameterless constructor, clicked with a control whose
                // Id is the button's.
                ribbon.GetMethod("btnOverallMotion_Click").Invoke(Activator.CreateInstance(ribbon), new object[] { new RibbonControl("btnOverallMotion") });
                // Assert.Single also checks that exactly one message was shown.
                Assert.Equal("正在紧急开发中...", Assert.Single(ui.Messages));
            }
        }

        [Fact]
        public void Row71_SaveAndClose_SavesEveryPresentation_ThenClosesThem_AndNeedsASavedFile()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                // The factory's pane for the PowerPoint host, cast so its WebView can be driven.
                WebViewUserControl pane = Ready((WebViewUserControl)SaveAndCloseTaskPaneFactory.Create(SaveAndCloseHost.PowerPoint));
                // Other tests' presentations are closed first, unsaved.
                Assert.True((bool)Post(pane, "CloseAllWithoutSave", new { })["success"]);
                Assert.Equal(0, _app.Presentations.Count);

                slide = NewSlide();
                // The new presentation has never been saved to a file, so SaveAll replies with a
                // failure and a message saying so.
                JToken unsaved = Post(pane, "SaveAll", new { });
                Assert.False((bool)unsaved["success"]);
                Assert.Contains("尚未保存过", (string)unsaved["message"]);

                string file = Path.Combine(Path.GetTempPath(), "ppt-row71-" + Guid.NewGuid().ToString("N") + ".pptx");
                ((PowerPoint.Presentation)slide.Parent).SaveAs(file);
                // The shape is added after SaveAs, so it reaches the file only if SaveAndCloseAll
                // saves again before closing.
                Rect(slide, 50, 50, "后加的形状");
                JToken done = Post(pane, "SaveAndCloseAll", new { });

                Assert.Equal("已处理 1 个文档", (string)done["message"]);
                Assert.Equal(0, _app.Presentations.Count);
                // The slide was empty before the rectangle, so the reopened file's first shape
                // must be that rectangle.
                Assert.Equal("后加的形状", _app.Presentations.Open(file).Slides[1].Shapes[1].TextFrame.TextRange.Text);
            }
        }

        [Fact]
        public void Row73_Beautification_StylesTheSelectedTablesHeaderAndStripes()
        {
            using (new ControlsUi())
            {
                PowerPoint.Slide slide = NewSlide();
                Type beauty = typeof(PptComponent.OneClickBeautification);
                // The pane is never made Ready, because this handler's reply is read from its
                // return value.
                WebViewUserControl pane = new WebViewUserControl("about:blank");
                JObject style = JObject.Parse("{styleConfig:{headerEnabled:true,headerFillColor:'#1F4E79',headerFontColor:'#FFFFFF',dataFillColor:'#FFFFFF',zebraStripeEnabled:true,zebraStripeColor:'#DDEBF7'}}");

                // The new slide has no selected table, so the handler replies with the message.
                JToken none = Run<JToken>(beauty, "HandleApplyStyle", style, pane);
                Assert.Equal("请先选择要美化的表格", (string)none["message"]);

                // A 4-row, 2-column table; row 1 is the header and rows 2 to 4 are data.
                PowerPoint.Shape shape = slide.Shapes.AddTable(4, 2, 50, 50, 300, 160);
                shape.Select();
                JToken done = Run<JToken>(beauty, "HandleApplyStyle", style, pane);

                // The reply's message becomes the failure text if success is false.
                Assert.True((bool)done["success"], (string)done["message"]);
                PowerPoint.Table t = shape.Table;
                // Office colours are BGR: #1F4E79 is 0x794E1F.
                Assert.Equal(0x794E1F, t.Cell(1, 1).Shape.Fill.ForeColor.RGB);
                // Header font colour #FFFFFF is white, which is 0xFFFFFF in BGR as well.
                Assert.Equal(0xFFFFFF, t.Cell(1, 2).Shape.TextFrame.TextRange.Font.Color.RGB);
                // With zebra stripes on, neighbouring data rows get different fills (#FFFFFF and
                // #DDEBF7). Only the difference is checked, not which row gets which colour.
                Assert.NotEqual(t.Cell(2, 1).Shape.Fill.ForeColor.RGB, t.Cell(3, 1).Shape.Fill.ForeColor.RGB);
            }
        }

        [Fact]
        public void Row74_BeautifulTableSettings_SavesOnlyAnObjectAndResetsToTheDefault()
        {
            Type pane = typeof(PptComponent.BeautifulTableSettingsPane);
            // Handle is a private static method that takes the action name and the parsed payload
            // and returns the reply directly.
            Func<string, string, JToken> handle = (action, payload) => (JToken)pane.GetMethod("Handle", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { action, JObject.Parse(payload) });

            // An empty payload holds no settings object, so nothing is saved.
            Assert.Equal("没有可保存的设置", (string)handle("SaveSettings", "{}")["message"]);
            JToken reset = handle("ResetSettings", "{}");
            Assert.True((bool)reset["success"]);
            // Compared as JSON text: loading after the reset must give back exactly the
            // configuration the reset returned.
            Assert.Equal(reset["config"].ToString(), handle("LoadSettings", "{}")["config"].ToString());
        }
    }
}
