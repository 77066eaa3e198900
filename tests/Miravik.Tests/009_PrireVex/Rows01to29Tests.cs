/*
 * Drives PrireVex ribbon workers and web-pane actions inside the test process, and checks what
 * they write to Word, to disk or back to the page. The constructor clears WindowTask.UiInvoker and
 * installs a list-backed pane host, and Dispose removes the panes these tests open and restores
 * both saved values. Worker loads the add-in assembly, builds its ThisAddIn once through
 * reflection with a Host that hands out the started Word, and returns a call into the lambda
 * behind a ribbon callback. Post sends a page action to a pane with this thread's synchronization
 * context installed, so the handlers' replies come back here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Tests.Controls;
using Miravik.Tests.ExcelJobs;
using Miravik.Word.Component;
using Miravik.Word.Components;
using Newtonsoft.Json.Linq;
using Xunit;
using WordRF = Miravik.Word.Controls.RFunction;

namespace Miravik.Tests.PrireVex
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// PrireVex rows 1 (导出TXT副本), 15 (复制文本, 随机数据), 16 (脱敏), 17 (文本翻译) and 29 (文档阅读器), run behind the
    /// gate on a stand-in Word document: the inline workers the callbacks hand to HandleButtonClick (with the add-in's
    /// Globals.ThisAddIn made as VSTO makes it), and the panes' page actions.
    /// </summary>
    [Collection("MiravikControls")]
    public class Rows01to29Tests : IDisposable
    {
        // An add-in started by an earlier test leaves its UI anchor here, on a thread that no longer pumps.
        private readonly Control _uiInvoker = WindowTask.UiInvoker;
        /// <summary>
        /// The pane host is saved alongside the invoker so that Dispose can restore whatever an
        /// earlier test left.
        /// </summary>
        private readonly ITaskPaneHost _paneHost = WindowTask.TaskPaneHost;

        public Rows01to29Tests()
        {
            // Cleared so this class's tests do not run against the anchor an earlier test left.
            WindowTask.UiInvoker = null;
            WindowTask.TaskPaneHost = new PaneHost();
        }

        public void Dispose()
        {
            // Removes by title the panes that Row17 and Row29 open, so Pane() in a later test
            // cannot pick up a leftover with the same title.
            WindowTask.tasks.RemoveAll(t => t.Name == "文本翻译" || t.Name == "文档阅读器");
            WindowTask.TaskPaneHost = _paneHost;
            WindowTask.UiInvoker = _uiInvoker;
        }

        /// <summary>
        /// Keeps added panes in insertion order. RemoveTaskPane drops one, and GetAllTaskPanes
        /// returns the live list itself.
        /// </summary>
        private sealed class PaneHost : ITaskPaneHost
        {
            private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();
            public CustomTaskPane AddTaskPane(UserControl control, string title) { var pane = new CustomTaskPane(control, title); _panes.Add(pane); return pane; }
            public void RemoveTaskPane(CustomTaskPane taskPane) => _panes.Remove(taskPane);
            public IEnumerable<CustomTaskPane> GetAllTaskPanes() => _panes;
        }

        private sealed class Host : IServiceProvider
        {
            /// <summary>
            /// Answers only requests for Word.Application, with the Word that WordThread has
            /// started. Any other service type gets null.
            /// </summary>
            public object GetService(Type serviceType) => serviceType == typeof(Word.Application) ? WordThread.StartedWord() : null;
        }

        /// <summary>The add-in as Office loads it from its folder.</summary>
        private static readonly Assembly AddIn = Assembly.LoadFrom(Path.Combine(OfficeHostScript.Root, "009_PrireVex", "bin", "Debug", "PrireVex.dll"));

        /// <summary>
        /// The worker a ribbon callback hands to HandleButtonClick (a lambda of RibbonUI that captures nothing), as a
        /// call. The add-in's Globals.ThisAddIn is made once per process, as VSTO does, on the Word the handlers hold.
        /// </summary>
        private static Action Worker(string callback)
        {
            PropertyInfo current = AddIn.GetType("PrireVex.Globals", true).GetProperty("ThisAddIn", BindingFlags.Static | BindingFlags.NonPublic);
            // ThisAddIn is a non-public static property of Globals, and null means no add-in
            // object has been built in this process yet.
            if (current.GetValue(null) == null)
            {
                Type addInType = AddIn.GetType("PrireVex.ThisAddIn", true);
                object created = Activator.CreateInstance(addInType, new Microsoft.Office.Tools.Word.StubApplicationFactory(), new Host());
                // The constructor gets a factory and the Host as service provider, and the
                // non-public Initialize then runs on the new object.
                addInType.GetMethod("Initialize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(created, null);
            }
            Type closures = AddIn.GetType("PrireVex.RibbonUI", true).GetNestedType("<>c", BindingFlags.NonPublic);
            // Picks the one method whose name starts with "<" + callback + ">", for example
            // "<btnOrganizeTxtFiles_Click>". Single throws if none or several match.
            MethodInfo worker = closures.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).Single(m => m.Name.StartsWith("<" + callback + ">"));
            // "<>9" is the static instance the parameterless instance methods of that nested type
            // are invoked on.
            object target = closures.GetField("<>9").GetValue(null);
            // Every call of the returned action invokes the worker anew, which lets Row01 export
            // three times.
            return () => worker.Invoke(target, null);
        }

        /// <summary>A new active document of <paramref name="app"/> with the paragraphs typed.</summary>
        private static Word.Document NewDocument(Word.Application app, params string[] paragraphs)
        {
            Word.Document doc = app.Documents.Add();
            doc.Content.Text = string.Join("\r", paragraphs);
            return doc;
        }

        /// <summary>The Word the panes that read WordHandler work on (the first one given to it).</summary>
        private static Word.Application HandlerWord() => WordHandler.Initialize(WordThread.StartedWord()).wordApp;

        /// <summary>A one-row table in the document's last paragraph, which must be empty.</summary>
        private static Word.Table AddTable(Word.Document doc, params string[] cells)
        {
            Word.Table t = doc.Tables.Add(doc.Paragraphs.Last.Range, 1, cells.Length);
            // Cells go left to right in one row, so two values give a 1x2 table.
            for (int i = 0; i < cells.Length; i++) t.Cell(1, i + 1).Range.Text = cells[i];
            return t;
        }

        /// <summary>
        /// Drops only the trailing paragraph mark, keeping any other characters in the text.
        /// </summary>
        private static string Text(Word.Document doc, int paragraph) => doc.Paragraphs[paragraph].Range.Text.TrimEnd('\r');

        /// <summary>Posts as the page would, the handlers' awaits coming back to this thread (see Rows30to36Tests).</summary>
        private static JToken Post(Control pane, string action, object payload, string replyType = null)
        {
            SynchronizationContext saved = SynchronizationContext.Current;
            // The previous context is saved and restored in finally, so this thread's context is
            // unchanged even when Post throws.
            SynchronizationContext.SetSynchronizationContext(ThisThreadContext.ForThisThread);
            try
            {
                // replyType is passed through unchanged and is null unless a test names the reply
                // it waits for.
                return Rows61to82PaneTests.Post(pane, action, payload, replyType);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(saved);
            }
        }



        /// <summary>
        /// Last takes the newest task with that title, in case several are registered.
        /// </summary>
        private static Control Pane(string title) => WindowTask.tasks.Last(t => t.Name == title).Task.Control;

        [Fact]
        public void Row01_TxtCopy_WritesTheTextBesideEarlierCopies_AndCancelWritesNothing()
        {
            // A unique temp folder per run keeps unrelated files out of the file count asserted
            // below.
            string folder = Path.Combine(Path.GetTempPath(), "txt-copy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Action export = Worker("btnOrganizeTxtFiles_Click");
            try
            {
                using (var ui = new ControlsUi())
                {
                    Word.Document doc = NewDocument(WordThread.StartedWord(), "第一章 总则", "本办法适用于全体员工。");
                    // The first export is expected at the document name plus "(txt改).txt", and the
                    // second beside it with "(1)" added.
                    string first = Path.Combine(folder, doc.Name + "(txt改).txt"), second = Path.Combine(folder, doc.Name + "(txt改)(1).txt");

                    ui.AnswerFolder(folder);
                    export();
                    ui.AnswerFolder(folder);
                    export();
                    // This third export gets no folder answer and must write nothing, so exactly
                    // two files remain.
                    export();

                    Assert.Equal("第一章 总则\r本办法适用于全体员工。\r", File.ReadAllText(first));
                    Assert.True(File.Exists(second));
                    Assert.Equal(2, Directory.GetFiles(folder).Length);
                    // The last message shown names the second file's full path.
                    Assert.Equal("TXT 副本已导出到 " + second, ui.Messages.Last());
                }
            }
            finally
            {
                // Deleted recursively in finally, so the folder is removed even when an assertion
                // fails.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Row15_CopyText_ExtractsParagraphsAndTheTableGridInOrder_AndAsksForASelection()
        {
            using (new ControlsUi())
            {
                Word.Document doc = NewDocument(HandlerWord(), "甲方：北京示例公司", "", "尾注");
                // The table takes the empty second paragraph, which puts its grid between the two
                // texts.
                Word.Table t = doc.Tables.Add(doc.Paragraphs[2].Range, 1, 2);
                t.Cell(1, 1).Range.Text = "项目";
                t.Cell(1, 2).Range.Text = "金额";
                UserControl pane = WordWebPageHelper.CopyText();

                // A collapsed selection at position 0 must be refused with a prompt to select
                // content first.
                doc.Range(0, 0).Select();
                JToken none = Post(pane, "Extract", new { });
                doc.Content.Select();
                JToken reply = Post(pane, "Extract", new { });

                Assert.Equal("请先选择要复制的内容。", (string)none["message"]);
                Assert.True((bool)reply["success"], reply.ToString());
                // Paragraphs and table rows are joined by "\n", and cells within a row by "\t", in
                // document order.
                Assert.Equal("甲方：北京示例公司\n项目\t金额\n尾注", (string)reply["text"]);
            }
        }

        [Fact]
        public void Row15_RandomContent_PreviewsAndInsertsAtTheCursor_AndRefusesAProtectedDocument()
        {
            using (var ui = new ControlsUi())
            {
                Word.Document doc = NewDocument(HandlerWord(), "电话：", "尾");
                UserControl pane = RandomContentTaskPane.Create();
                var phones = new { type = "phone", count = 2, separator = "comma" };

                JToken preview = Post(pane, "PreviewRandomContent", phones);
                // Range(3, 3) is the cursor just after "电话：", the three characters of paragraph 1.
                doc.Range(3, 3).Select();
                JToken inserted = Post(pane, "InsertRandomContent", phones);
                // With read-only protection the insert must be refused, both in the reply and as a
                // shown message. Unprotect then lets the text be read.
                doc.Protect(Word.WdProtectionType.wdAllowOnlyReading);
                JToken refused = Post(pane, "InsertRandomContent", phones);
                doc.Unprotect();

                Assert.Equal(2, preview["lines"].Count());
                Assert.True((bool)inserted["ok"], inserted.ToString());
                // Two phone numbers, each a 1 followed by 10 digits, joined by a full-width comma
                // for the separator "comma".
                Assert.Matches(new Regex("^电话：1\\d{10}，1\\d{10}$"), Text(doc, 1));
                Assert.Equal("尾", Text(doc, 2));
                Assert.Equal("文档受保护，无法插入随机内容。", (string)refused["message"]);
                Assert.Contains("文档受保护，无法插入随机内容。", ui.Messages);
            }
        }

        [Fact]
        public void Row16_Desensitization_PreviewsThenMasksEachItem_AndRefusesToRunWithoutAPreview()
        {
            using (new ControlsUi())
            {
                Word.Document doc = NewDocument(HandlerWord(), "联系人：张三丰，手机13812345678", "住址南京市玄武区，身份证号110101199003071234", "");
                // Each end-of-cell mark reads "\r\a" but is one position: matches after a table keep their places.
                Word.Table table = AddTable(doc, "座机021-55501234", "甲");
                // Inserted into the last paragraph, after the table, so this contact ends up as
                // the document's final paragraph.
                doc.Paragraphs.Last.Range.InsertBefore("联系人：赵四海，电话13700001111");
                UserControl pane = DesensitizationTaskPaneHelper.ShowDesensitizationTaskPane();

                // Executing before any preview must fail and ask for a new preview.
                JToken early = Post(pane, "ExecuteDesensitization", new { });
                JToken preview = Post(pane, "PreviewDesensitization", new { });
                JToken done = Post(pane, "ExecuteDesensitization", new { });

                Assert.False((bool)early["Success"]);
                Assert.Contains("请重新预览后再执行", (string)early["Message"]);
                Assert.Equal(new[] { "138****5678", "110101********1234", "XX", "XX", "021-5550****", "137****1111" }.OrderBy(v => v),
                    preview["BasicItems"].Select(i => (string)i["DesensitizedValue"]).OrderBy(v => v));
                Assert.Equal(new[] { "张**", "赵**" }.OrderBy(v => v), preview["ReviewItems"].Select(i => (string)i["DesensitizedValue"]).OrderBy(v => v));
                // Eight replacements: the six basic items plus the two names flagged for review.
                Assert.Equal("已完成 8 处脱敏替换。", (string)done["Message"]);
                Assert.Equal("联系人：张**，手机138****5678", Text(doc, 1));
                Assert.Equal("住址XXXX，身份证号110101********1234", Text(doc, 2));
                // Compared untrimmed, so the cell still ends with its own "\r\a" mark after
                // masking.
                Assert.Equal("座机021-5550****\r\a", table.Cell(1, 1).Range.Text);
                Assert.Equal("联系人：赵**，电话137****1111", doc.Paragraphs.Last.Range.Text.TrimEnd('\r'));
            }
        }

        [Fact]
        public void Row17_Translator_ChoosesTheTargetFromTheSelection_ExtractsBodyParagraphs_AndStopsAtTheSignInToken()
        {
            using (new ControlsUi())
            {
                Word.Document doc = NewDocument(WordThread.StartedWord(), "第一章 总则", "", "Scope of this policy", "");
                AddTable(doc, "项目", "金额");
                // The English paragraph is selected, and the defaults are expected to offer
                // Chinese as the target.
                doc.Paragraphs[3].Range.Select();

                Worker("btnTextTranslator_Click")();
                Control pane = Pane("文本翻译");
                JToken defaults = Post(pane, "GetDefaultSettings", new { });
                JToken blank = Post(pane, "TranslateSelection", new { sourceLanguage = "en", targetLanguage = "" });
                JToken full = Post(pane, "TranslateFullDocument", new { sourceLanguage = "en", targetLanguage = "zh" });
                // Read directly as well: only the non-empty body paragraphs, table cells left out,
                // with their paragraph numbers 1 and 3.
                var (content, indexes, _) = TextTranslator.ExtractFullDocumentText(doc);

                Assert.Equal("zh", (string)defaults["defaultTargetLanguage"]);
                Assert.True((bool)defaults["autoTranslateSelection"]);
                Assert.Equal("请选择原始语言和目标语言", (string)blank["message"]);
                Assert.Equal("第一章 总则\nScope of this policy", content);
                Assert.Equal(new[] { 1, 3 }, indexes);
                // No one is signed in, so the request is not sent: the business token is missing.
                Assert.False((bool)full["success"]);
                // Either message is accepted, since both stop the request before anything is
                // translated.
                Assert.Contains((string)full["message"], new[] { "当前登录已失效或账号已切换，请重新登录后同步。", "联网功能暂不可用，请检查网络或稍后重试。本机登录和本地功能保持可用。" });
            }
        }

        [Fact]
        public void Row29_Reader_PaneLoads_ReadingStopsAtTheSynthesizer_AndAnEmptyDocumentIsRefused()
        {
            using (new ControlsUi())
            {
                // Starts from an empty document, so the first PlayText has nothing to read.
                NewDocument(WordThread.StartedWord(), "");

                WordRF.ShowReadTexts();
                // Actions go to the WebViewUserControl inside the pane rather than to the pane
                // control itself.
                Control pane = Pane("文档阅读器").Controls.OfType<WebViewUserControl>().Single();
                var play = new { engine = "Microsoft Huihui Desktop", speed = 1.0, volume = 60 };
                // "PlayTextResult" is the reply type these PlayText posts wait for.
                JToken empty = Post(pane, "PlayText", play, "PlayTextResult");
                NewDocument(WordThread.StartedWord(), "第一章 总则", "本办法适用于全体员工。");
                JToken engines = Post(pane, "GetAvailableEngines", new { });
                JToken read = Post(pane, "PlayText", play, "PlayTextResult");
                JToken status = Post(pane, "GetSpeechStatus", new { });

                Assert.Equal("没有选中文字或当前段落为空，请先选中需要朗读的文本", (string)empty["message"]);
                // Mono has no speech engine: System.Speech throws where the synthesizer starts.
                Assert.False((bool)engines["success"]);
                Assert.Equal("发生错误，所选的声音包无法使用，请切换其他语音引擎", (string)read["message"]);
                // After the failed start, the status still reports that nothing is being spoken.
                Assert.False((bool)status["isSpeaking"]);
            }
        }
    }
}
