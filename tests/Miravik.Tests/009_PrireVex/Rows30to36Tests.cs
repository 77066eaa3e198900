/*
 * Runs several PrireVex pane rows in-process against a Word document from WordThread, and the
 * sign-in, history and ribbon rows in OfficeHost. Each in-process test opens ControlsUi and builds
 * paragraphs and tables with NewDocument and AddTable. It then calls TableTools or RFunction
 * workers directly, or posts pane actions through Post, which installs ThisThreadContext so that
 * awaited continuations return to the test thread. Workers running on Word's STA thread are
 * awaited with Pump so that their modal notices get answered. Tests that change stored settings or
 * favourites put them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Tests.Controls;
using Miravik.Tests.ExcelJobs;
using Miravik.Word.Component;
using Newtonsoft.Json.Linq;
using Xunit;
using WordRF = Miravik.Word.Controls.RFunction;

namespace Miravik.Tests.PrireVex
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// PrireVex rows 30–36 (我的功能, account, help, settings, history, ribbon getters) and the pane rows 4, 6, 11 and 13's
    /// list numbering, run behind the gate on a stand-in Word document; the ribbon-level rows run in OfficeHost.
    /// Row 1's worker is an inline lambda that needs Globals.ThisAddIn: its test is in Rows01to29Tests.
    /// </summary>
    [Collection("MiravikControls")]
    public class Rows30to36Tests : IDisposable
    {
        // An add-in started by an earlier test leaves its UI anchor here, on a thread that no longer pumps;
        // the panes' notices then wait on it, so these tests show them on their own thread.
        private readonly Control _uiInvoker = WindowTask.UiInvoker;

        /// <summary>
        /// xUnit builds one instance per test, so each test starts with no anchor and Dispose puts
        /// back the one saved in the field.
        /// </summary>
        public Rows30to36Tests() => WindowTask.UiInvoker = null;

        public void Dispose() => WindowTask.UiInvoker = _uiInvoker;

        /// <summary>
        /// Keeps task panes in a plain list. Row30 installs it as WindowTask.TaskPaneHost before
        /// GetFastCollection creates the 我的功能 pane, which is then found through WindowTask.tasks.
        /// </summary>
        private sealed class PaneHost : ITaskPaneHost
        {
            private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();
            /// <summary>
            /// Panes are only recorded, never shown; RemoveTaskPane takes one out by reference.
            /// </summary>
            public CustomTaskPane AddTaskPane(UserControl control, string title) { var pane = new CustomTaskPane(control, title); _panes.Add(pane); return pane; }
            public void RemoveTaskPane(CustomTaskPane taskPane) => _panes.Remove(taskPane);
            public IEnumerable<CustomTaskPane> GetAllTaskPanes() => _panes;
        }

        private static Word.Document NewDocument(params string[] paragraphs)
        {
            // StartedWord starts Word's STA thread again if its loop has ended, so each test gets
            // a running Word.
            Word.Application app = WordThread.StartedWord();
            Word.Document doc = app.Documents.Add();
            // Joining with \r gives one paragraph per string; a trailing "" leaves an empty last
            // paragraph.
            doc.Content.Text = string.Join("\r", paragraphs);
            return doc;
        }

        private static Word.Table AddTable(Word.Document doc, int columns, params string[] cells)
        {
            // Collapsing the whole content to its end puts the new table after the last paragraph.
            Word.Range end = doc.Content;
            end.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            Word.Table t = doc.Tables.Add(end, cells.Length / columns, columns);
            // Cells fill the table row by row: index i goes to row i / columns + 1 and column i %
            // columns + 1. With 4 columns, index 5 (12.5) lands in row 2, column 2.
            for (int i = 0; i < cells.Length; i++) t.Cell(i / columns + 1, i % columns + 1).Range.Text = cells[i];
            return t;
        }

        /// <summary>
        /// A cell's Range.Text ends with the end-of-cell mark \r\a; trimming both characters leaves
        /// only the typed text.
        /// </summary>
        private static string Cell(Word.Table t, int r, int c) => t.Cell(r, c).Range.Text.TrimEnd('\r', '\a');

        /// <summary>
        /// Posts as the page would, with the handlers' awaits coming back to this thread as to the add-in's UI thread.
        /// (Mono's WindowsFormsSynchronizationContext posts to one control made on whichever thread first used it.)
        /// </summary>
        private static JToken Post(Control pane, string action, object payload)
        {
            // The previous context is restored in finally, so a failing post still leaves the test
            // thread as it was.
            SynchronizationContext saved = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(ThisThreadContext.ForThisThread);
            try
            {
                return Rows61to82PaneTests.Post(pane, action, payload);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(saved);
            }
        }



        /// <summary>
        /// Waits for a worker on Word's STA thread while this thread pumps, so ControlsUi's timer answers its modal notices
        /// (a blocked wait hangs when the box opens after the last Idle).
        /// </summary>
        private static void Pump(System.Threading.Tasks.Task task) => WordThread.Pump(task);

        /// <summary>
        /// Gives the list prefix Word shows for a paragraph, such as 1. or 一、, and "" for a
        /// paragraph in no list.
        /// </summary>
        private static string ListString(Word.Document doc, int paragraph) => doc.Paragraphs[paragraph].Range.ListFormat.ListString;

        /// <summary>
        /// Row 4's pane posts "compute"; its column and cell modes reach these workers (called here directly, without the
        /// pane's reply thread).
        /// </summary>
        [Fact]
        public void Row04_TableCalculator_ComputesAColumnFromTwoOthers_AndTheSelectedCell()
        {
            using (new ControlsUi())
            {
                Word.Document doc = NewDocument("成本", "");
                Word.Table t = AddTable(doc, 4, "项目", "单价", "数量", "金额", "甲", "12.5", "4", "", "乙", "1000", "1,200", "旧");

                doc.Paragraphs[1].Range.Select();
                // With the cursor outside any table the worker returns -1 and writes nothing.
                Assert.Equal(-1, TableTools.ComputeColumnsInCurrentTable("multiply", 2, 3, 2, 4, 2, true));

                t.Cell(2, 1).Range.Select();
                Assert.Equal(2, TableTools.ComputeColumnsInCurrentTable("multiply", 2, 3, 2, 4, 2, true));
                // 12.5 × 4 gives 50.00 and 1000 × 1,200 gives 1,200,000.00, so 1,200 is read with
                // its thousands separator and 旧 is overwritten; the header 金额 is left alone.
                Assert.Equal(new[] { "金额", "50.00", "1,200,000.00" }, new[] { Cell(t, 1, 4), Cell(t, 2, 4), Cell(t, 3, 4) });

                t.Cell(2, 2).Range.Select();
                // The selected cell 12.5 divided by 4 is 3.125, written here as 3.1; the
                // unselected cell below keeps 1000.
                TableTools.ComputeSelectedCells(doc, "divide", 4, 1, false);
                Assert.Equal("3.1", Cell(t, 2, 2));
                Assert.Equal("1000", Cell(t, 3, 2));
            }
        }

        [Fact]
        public void Row06_TableNumbering_FillsTheSelectedCellsFromTheStartNumber_AndRefusesTextOutsideTables()
        {
            using (new ControlsUi())
            {
                Word.Document doc = NewDocument("名单", "");
                Word.Table t = AddTable(doc, 1, "", "", "");
                UserControl pane = WordWebPageHelper.TableNumbering();

                doc.Paragraphs[1].Range.Select();
                // The first post has the cursor in 名单, outside the table, and fails. The second
                // selects the whole table and numbers its three cells 3, 4 and 5 from startNumber
                // 3.
                JToken outside = Post(pane, "NumberTables", new { numberingType = "Arabic", startNumber = 3 });
                t.Range.Select();
                JToken reply = Post(pane, "NumberTables", new { numberingType = "Arabic", startNumber = 3 });

                Assert.False((bool)outside["success"]);
                Assert.True((bool)reply["success"], reply.ToString());
                Assert.Equal(new[] { "3", "4", "5" }, new[] { Cell(t, 1, 1), Cell(t, 2, 1), Cell(t, 3, 1) });
            }
        }

        [Fact]
        public void Row11_CodeLibrary_AddsNumberingToTheSelectedParagraphs()
        {
            using (new ControlsUi())
            {
                Word.Document doc = NewDocument("前言", "第一项", "第二项");
                // The selection spans only paragraphs 2 and 3, so 前言 stays outside the list and
                // the list starts at 1.
                doc.Range(doc.Paragraphs[2].Range.Start, doc.Paragraphs[3].Range.End).Select();
                UserControl pane = WordWebPageHelper.VBAUserControl();

                JToken reply = Post(pane, "addNumberingList", new { type = "number" });

                Assert.True((bool)reply["success"], reply.ToString());
                Assert.Equal("", ListString(doc, 1));
                Assert.Equal("1.", ListString(doc, 2));
                Assert.Equal("2.", ListString(doc, 3));
            }
        }

        [Fact]
        public void Row13_TextToNumbering_NumbersEachRunAsOneList_AndBackToText()
        {
            using (var ui = new ControlsUi())
            {
                Word.Document doc = NewDocument("一、总则", "二、范围", "正文", "1. 甲", "说明", "2. 乙");
                doc.Content.Select();

                Pump(WordRF.ConvertTextToNumbering());

                // The four numbered paragraphs become list items and lose their typed prefix, as
                // 范围 shows. 一、/二、 form one list and 1./2. another, continuing across 说明, which
                // stays unnumbered.
                Assert.Contains("文字转编号完成：处理 4 段。", ui.Messages);
                Assert.Equal(new[] { "一、", "二、", "", "1.", "", "2." }, Enumerable.Range(1, 6).Select(i => ListString(doc, i)).ToArray());
                Assert.Equal("范围", doc.Paragraphs[2].Range.Text.TrimEnd('\r'));

                doc.Content.Select();
                // Converting back writes each list prefix into the text again: 范围 becomes 二、范围 and
                // 乙 becomes 2. 乙.
                Pump(WordRF.ConvertNumberingToText());

                Assert.Equal("二、范围", doc.Paragraphs[2].Range.Text.TrimEnd('\r'));
                Assert.Equal("2. 乙", doc.Paragraphs[6].Range.Text.TrimEnd('\r'));
            }
        }

        [Fact]
        public void Row30_FastCollection_RunsAFavouriteOnTheSelectionAndRemovesIt()
        {
            // The task-pane host and the RFunction type provider are set process-wide before the
            // pane is opened.
            WindowTask.TaskPaneHost = new PaneHost();
            ReflectionFunction.SetProvider(new Miravik.Word.Controls.WordRFunctionTypeProvider());
            // The GUID keeps this favourite apart from any stored ones. LoadFeatures later shows
            // that toggling added it, tied to the ConvertNumbersToThousand worker.
            string key = "btnTest" + Guid.NewGuid().ToString("N");
            ReflectionFunction.ReflectionJson_Toggle(new Feature { KeyID = key, name = "表格千分位", FunctionName = "ConvertNumbersToThousand" }, null);
            using (new ControlsUi())
            {
                Word.Document doc = NewDocument("报表");
                Word.Table t = AddTable(doc, 2, "项目", "金额", "甲", "1234567");
                t.Cell(2, 2).Range.Select();
                try
                {
                    WordRF.GetFastCollection();
                    // GetFastCollection adds the 我的功能 pane through PaneHost, and its control is
                    // found by pane name.
                    Control pane = WindowTask.tasks.First(p => p.Name == "我的功能").Task.Control;

                    Assert.Contains(Post(pane, "LoadFeatures", new { })["data"], f => (string)f["keyID"] == key);
                    Assert.True((bool)Post(pane, "ExecuteFeature", new { keyID = key })["success"]);
                    // Executing the favourite runs the thousands conversion on the selected cell,
                    // so 1234567 becomes 1,234,567; an empty keyID is refused with its message.
                    Assert.Equal("1,234,567", Cell(t, 2, 2));
                    Assert.Equal("KeyID 不能为空", (string)Post(pane, "ExecuteFeature", new { keyID = "" })["message"]);
                    Assert.True((bool)Post(pane, "DeleteFeature", new { keyID = key })["success"]);
                    // After DeleteFeature the favourite can no longer be looked up by its key.
                    Assert.Null(ReflectionFunction.ReflectionJson_GetByKeyID(key, null));
                }
                finally
                {
                    // Runs even when an assert fails, so the stored favourite does not outlive the
                    // test.
                    ReflectionFunction.ReflectionJson_Delete(key);
                }
            }
        }

        [Fact]
        public void Row32_LibraryAsksForSignIn_AndTheAIAssistantIsUnavailable()
        {
            using (var ui = new ControlsUi())
            {
                bool loginAsked = false;

                // Library.Show gets a sign-in callback; the test checks only that it is invoked.
                Library.Show(() => loginAsked = true);
                Miravik.Mix.AI.MiravikWorkflow.ShowOfficeWorkflowPanel();

                Assert.True(loginAsked);
                Assert.Contains("AI助手暂不可用", ui.Messages);
            }
        }

        [Fact]
        public void Row33_WordSettings_SaveTheHighlightColour_AndKeepItWhenTheFieldIsBlank()
        {
            // The stored settings are read first and written back in finally, because the test
            // saves over them.
            JObject before = NumberHighlighter.LoadSettings();
            JToken loaded = null;
            // ShowWord blocks in a modal dialog. A 50 ms WinForms timer on this thread therefore
            // finds the visible 设置 form, stops itself, posts to the form, and closes it so that
            // ShowWord returns.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                WebViewForm form = Application.OpenForms.OfType<WebViewForm>().FirstOrDefault(f => f.Text == "设置" && f.Visible);
                if (form == null) return;
                timer.Stop();
                Post(form, "SaveSettings", new { settings = new { numberHighlightColor = "0,0,255", numberHighlightIncludeHeadings = true } });
                // The second save sends a blank colour. The reload shows that 0,0,255 was kept,
                // while numberHighlightIncludeHeadings, absent from that save, reads back false.
                Post(form, "SaveSettings", new { settings = new { numberHighlightColor = "" } });
                loaded = Post(form, "LoadSettings", new { });
                form.Close();
            };
            try
            {
                timer.Start();
                AppSettingsDialog.ShowWord(NumberHighlighter.LoadSettings, NumberHighlighter.SaveSettings);

                Assert.Equal("0,0,255", (string)loaded["numberHighlightColor"]);
                Assert.False((bool)loaded["numberHighlightIncludeHeadings"]);
            }
            finally
            {
                timer.Dispose();
                NumberHighlighter.SaveSettings(before);
            }
        }

        [Fact]
        public void Rows31_34_36_InOfficeHost_SignInRefuses_HistoryReRuns_AndTheRibbonShowsLabelsAndTips()
        {
            // Clicks sign-in and the AI assistant with no account, converts # and ## lines as
            // Markdown, runs history on paragraphs 2–3, and then dumps the labels, visibility and
            // tips of the named ribbon controls.
            string[] commands =
            {
                "click btnLogin", "click btnAIAssistant", "call Miravik.Mix.UserInfoMsg.Show",
                "type # 第一章", "selectpara 1", "click btnMarkdownConverter",
                "type ## 第二节", "type - 要点", "selectpara 2-3", "click btnHistoryMain", "wait 1500",
                "ribbon historyItem0 historyItem1 historyItem7 btnFastCollection btnSwitchAccount btnUser", "print", "panes",
            };
            // The sign-in centre is asked on the loopback, where nothing answers.
            string output = OfficeHostScript.Run("009_PrireVex/bin/Debug/PrireVex.dll", commands, new Dictionary<string, string>
            {
                ["MIRAVIK_BROWSER_AUTH_BASE_URL"] = "http://127.0.0.1:9/app",
                ["MIRAVIK_ALLOW_INSECURE_ACCOUNT_TEST"] = "1",
            });

            // The ## line becomes a 标题 2 paragraph, found on the printed line that holds 第二节.
            Assert.Contains("[标题 2]", output.Split('\n').First(l => l.Contains("\"第二节\"")));
            // Sign-in fails because nothing answers on the loopback port; features that need an
            // account show the sign-in prompt.
            Assert.Contains("登录失败", output);
            Assert.Contains("登录后即可畅享此功能", output);
            Assert.Contains("form \"个人中心\"", output);
            // historyItem0 holds Markdown转Word and historyItem1 holds 登录; an unused slot such as
            // historyItem7 is hidden and has no label.
            Assert.Contains("historyItem0: 标签=\"Markdown转Word\" 可见=True", output);
            Assert.Contains("historyItem1: 标签=\"登录\" 可见=True", output);
            Assert.Contains("historyItem7: 标签=\"\" 可见=False", output);
            Assert.Contains("btnFastCollection: 标签=\"快速收藏\" 可见=True 图标=无 提示=\"快速收藏 ", output);
            // With no account signed in, 切换账号 is hidden and btnUser shows 登录.
            Assert.Contains("btnSwitchAccount: 标签=\"切换账号\" 可见=False", output);
            Assert.Contains("btnUser: 标签=\"登录\"", output);
        }
    }
}
