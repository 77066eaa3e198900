/*
 * Runs random data, print borders, duplicate marking, punctuation, QR codes, serial splitting and
 * a set of page-driven panes. Rows61to82DirectTests calls RFunction and helper methods directly.
 * Rows61to82PaneTests holds Post, the shared helper through which every pane test in these files
 * sends its messages, and BindDispatcherToThisThread, which Post calls first so pane Excel work
 * runs on the thread Post pumps. The MergeTablePlus and SumCount classes either reuse Post with a
 * push reply type or call the summary workers and check the returned message string. Post sends a
 * message shaped { action, id, payload } through the WebView2 object and pumps Windows Forms
 * messages until a matching reply is posted back or ten seconds pass.
 */
extern alias MiravikExcel;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using MiravikExcel::Miravik.Excel.Controls;
using Miravik.Tests.Controls;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.ExcelJobs
{
    /// <summary>IxmeZo jobs 62–70 (direct actions), run behind the licence gate by calling the RFunction worker.</summary>
    [Collection("MiravikControls")]
    public class Rows61to82DirectTests
    {
        /// <summary>
        /// The sheet holds 4 rows by 3 columns of "x", and the target is B2:C3. Each of its four
        /// cells must get a phone-style value: "1" followed by 10 digits, 11 digits in all. B4 lies
        /// outside the target and keeps "x". No message may be shown.
        /// </summary>
        [Fact]
        public void Row62_GenerateRandomData_ReplacesEachUsedCellOfAMultiCellTarget()
        {
            using (var ui = new ControlsUi())
            {
                // The target is narrowed to used cells (ResolveTargetRange), so it holds old values.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "x", "x", "x" }, new object[] { "x", "x", "x" }, new object[] { "x", "x", "x" }, new object[] { "x", "x", "x" });

                RFunction.GenerateRandomData("phone", 0, 10, "B2:C3");
                Assert.Empty(ui.Messages);

                foreach (string address in new[] { "B2", "C2", "B3", "C3" })
                    Assert.Matches("^1\\d{10}$", (string)ControlsUi.V(ws, address));
                Assert.Equal("x", ControlsUi.V(ws, "B4"));
            }
        }

        /// <summary>
        /// With no target range, the header goes into the active cell C5 and the third argument is
        /// the value count. A count of 4 fills C6..C9 and leaves C10 empty.
        /// </summary>
        [Fact]
        public void Row62_GenerateRandomData_WritesHeaderAndValuesDownFromTheActiveCell()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet();
                ws.Range["C5"].Select();

                RFunction.GenerateRandomData("province", 0, 4);

                Assert.Equal("省份", ControlsUi.V(ws, "C5"));
                for (int row = 6; row <= 9; row++)
                    Assert.False(string.IsNullOrEmpty(ControlsUi.V(ws, "C" + row) as string));
                Assert.Null(ControlsUi.V(ws, "C10"));
            }
        }

        [Fact]
        public void Row62_GenerateRandomData_RefusesAnUnknownType()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet();
                ws.Range["A1"].Select();

                // An unknown type produces exactly one message and leaves the active cell A1
                // empty.
                RFunction.GenerateRandomData("colour", 0, 3);

                Assert.StartsWith("随机数据类型无效", ui.Messages.Single());
                Assert.Null(ControlsUi.V(ws, "A1"));
            }
        }

        [Fact]
        public void Row63_PrintOperation_SetThinBorder_BordersTheUsedSelection()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a", "b" }, new object[] { 1.0, 2.0 });
                ws.Range["A1:B2"].Select();

                RFunction.PrintOperation("SetThinBorder");

                // B2 is the bottom-right corner of the selection. Its bottom edge is checked;
                // LineStyle comes back as an object, hence Convert.ToInt32.
                Excel.Border bottom = ws.Range["B2"].Borders[Excel.XlBordersIndex.xlEdgeBottom];
                Assert.Equal((int)Excel.XlLineStyle.xlContinuous, System.Convert.ToInt32(bottom.LineStyle));
            }
        }

        [Fact]
        public void Row64_HighlightRepeatValues_CirclesDuplicatesAndClearDataMarkingRemovesThem()
        {
            using (new ControlsUi())
            {
                // Values 1, 2, 2, 3, 1 hold two duplicated values: 1 in rows 1 and 5, and 2 in
                // rows 2 and 3. That gives 4 circled cells and 4 shapes, while the single 3 gets
                // none. ClearDataMarking must then leave no shapes at all.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0 }, new object[] { 2.0 }, new object[] { 2.0 }, new object[] { 3.0 }, new object[] { 1.0 });
                ws.Range["A1:A5"].Select();

                RFunction.HighlightRepeatValues();
                Assert.Equal(4, ws.Shapes.Count);

                RFunction.ClearDataMarking();
                Assert.Equal(0, ws.Shapes.Count);
            }
        }

        [Fact]
        public void Row68_StandardPunctuation_NormalisesTextButNotFormulas()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "你好,世界." });
                // A2 holds a formula whose result contains a half-width comma. The assert checks
                // the formula text is unchanged, while A1's half-width comma and full stop become
                // full-width.
                ws.Range["A2"].Formula = "=\"甲,乙\"";
                ws.Range["A1:A2"].Select();

                RFunction.StandardPunctuation();

                Assert.Equal("你好，世界。", ControlsUi.V(ws, "A1"));
                Assert.Equal("=\"甲,乙\"", ws.Range["A2"].Formula);
            }
        }

        [Fact]
        public void Row78_QRCode_InsertsOnePictureForEachNonEmptyCellFromThePickedCell()
        {
            using (var ui = new ControlsUi())
            {
                // Two of the three selected cells are non-empty, so two pictures are expected. The
                // input-box answer C1 is the cell the pictures start from.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "hello" }, new object[] { null }, new object[] { "world" });
                ws.Range["A1:A3"].Select();
                ui.AnswerInputBox("C1");
                // The folder is opened with explorer.exe: stubs/Explorer stands in for it.
                string stubs = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Explorer"));
                // GetTempFileName creates an empty file. The wait loop below treats any content as
                // the stub having written the opened folder.
                string log = System.IO.Path.GetTempFileName();
                string path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", stubs + System.IO.Path.PathSeparator + path);
                Environment.SetEnvironmentVariable("MIRAVIK_EXPLORER_LOG", log);
                try
                {
                    MiravikExcel::Miravik.Excel.Common.QRCodeExcelHelper.ShowQRCodeInsertDialogAndGenerate();
                }
                finally
                {
                    // Restored in finally so later tests see the real PATH even if the generator
                    // throws.
                    Environment.SetEnvironmentVariable("PATH", path);
                    Environment.SetEnvironmentVariable("MIRAVIK_EXPLORER_LOG", null);
                }

                Assert.Equal(2, ws.Shapes.Count);
                Assert.Contains("二维码批量生成并插入完成！", ui.Messages);
                // Explorer runs as a separate process and can write after the call returns, so the
                // test polls every 50 ms for up to 5 s.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (new System.IO.FileInfo(log).Length == 0 && clock.ElapsedMilliseconds < 5000) System.Threading.Thread.Sleep(50);
                string opened = System.IO.File.ReadAllText(log).Trim();
                System.IO.File.Delete(log);
                // The opened folder must end in QRCodes and contain at least one .png image.
                Assert.EndsWith("QRCodes", opened);
                Assert.NotEmpty(System.IO.Directory.GetFiles(opened, "*.png"));
            }
        }

        [Fact]
        public void Row78_QRCode_SaysSoWhenTheSelectionIsBlank()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "x" });
                // D4:D5 lies outside the only filled cell A1. The selection is therefore blank,
                // and exactly one message is shown with no shapes inserted.
                ws.Range["D4:D5"].Select();

                MiravikExcel::Miravik.Excel.Common.QRCodeExcelHelper.ShowQRCodeInsertDialogAndGenerate();

                Assert.Equal(0, ws.Shapes.Count);
                Assert.Equal(new[] { "请先选择要生成二维码的单元格！" }, ui.Messages);
            }
        }

        [Fact]
        public void Row70_AutoSplitBySerial_BreaksBeforeEachNumberAndCloseSplitJoinsAgain()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "1.甲2.乙" });
                ws.Range["A1"].Select();

                // A line break goes in before the second serial "2.", giving two lines. The split
                // pattern "\r?\n" accepts either CRLF or LF, and WrapText must be switched on.
                RFunction.AutoSplitBySerial();
                string split = (string)ControlsUi.V(ws, "A1");
                Assert.Equal(new[] { "1.甲", "2.乙" }, Regex.Split(split, "\r?\n"));
                Assert.True((bool)ws.Range["A1"].WrapText);

                // Closing the split must restore the original single-line text exactly.
                RFunction.CloseSplitBySerial();
                Assert.Equal("1.甲2.乙", ControlsUi.V(ws, "A1"));
            }
        }
    }
}

namespace Miravik.Tests.ExcelJobs
{
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;
    using MiravikExcel::Miravik.Excel.Component;
    using Miravik.Mix;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// IxmeZo jobs 65, 69, 80, 82 (pane rows): the pane's WebViewUserControl is created by its factory and the
    /// page's message is posted through the WebView2 stand-in; the reply is read from what C# posts back.
    /// </summary>
    [Collection("MiravikControls")]
    public class Rows61to82PaneTests
    {
        /// <summary>Posts { action, id, payload } as the page would and waits for the reply's payload.</summary>
        /// <summary>Panes run their Excel work through ExcelStaDispatcher, which must belong to the thread that pumps (this test's).</summary>
        internal static void BindDispatcherToThisThread()
        {
            // Reads the private static _instance field by reflection. The current dispatcher is
            // kept only when it already runs on this thread.
            var field = typeof(Miravik.Common.ExcelStaDispatcher).GetField("_instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var dispatcher = (Miravik.Common.ExcelStaDispatcher)field.GetValue(null);
            if (dispatcher != null && dispatcher.IsOnDispatcherThread) return;
            // Clears the field before Initialize, so the instance set up from this call belongs to
            // the thread that Post pumps with Application.DoEvents.
            field.SetValue(null, null);
            Miravik.Common.ExcelStaDispatcher.Initialize(ControlsUi.App);
        }

        /// <summary>
        /// Returns the payload of the first posted message that matches, which can be null when the
        /// reply has no payload. The 10-second budget is counted from before the WebView wait, so
        /// up to 5 s of it can go on waiting for CoreWebView2. When it runs out, a TimeoutException
        /// names the action.
        /// </summary>
        internal static JToken Post(Control pane, string action, object payload, string replyType = null)
        {
            BindDispatcherToThisThread();
            // WebViewForm dialogs and WebViewUserControl panes both expose WebView. Any other
            // control type causes an InvalidCastException here.
            var web = pane is WebViewForm dialog ? dialog.WebView : ((WebViewUserControl)pane).WebView;
            // Forces the control and its children to be created, so CoreWebView2 can become
            // available while DoEvents pumps.
            pane.CreateControl();
            var clock = Stopwatch.StartNew();
            while (web.CoreWebView2 == null && clock.ElapsedMilliseconds < 5000) Application.DoEvents();
            var core = web.CoreWebView2;
            // Fails fast when the web view never initialised within 5 s.
            Assert.NotNull(core);
            string id = Guid.NewGuid().ToString("N");
            // Messages posted before this point are skipped, so replies from an earlier Post to
            // the same pane are never taken for this one.
            int before = core.PostedMessages.Count;
            // The fresh GUID id lets the loop tell this request's reply apart from others.
            core.SimulateWebMessage(new JObject { ["action"] = action, ["id"] = id, ["payload"] = JToken.FromObject(payload) }.ToString());
            while (clock.ElapsedMilliseconds < 10000)
            {
                // Pumping lets the message handlers and the dispatcher's queued Excel work run on
                // this thread.
                Application.DoEvents();
                // The answer is the reply to the id, or for pages answered by a push, the first message of replyType.
                foreach (string posted in core.PostedMessages.Skip(before))
                {
                    JObject reply = JObject.Parse(posted);
                    // Without replyType, a reply matches by id. With replyType, it matches a push
                    // of that type that carries no id. Every posted message is parsed as JSON.
                    if (replyType == null ? (string)reply["id"] == id : (string)reply["type"] == replyType && reply["id"] == null) return reply["payload"];
                }
            }
            throw new TimeoutException("no reply to " + action);
        }

        [Fact]
        public void Row62_RandomNumericValue_FillsTheSelectionWithinTheBounds()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet();
                ws.Range["A1:B2"].Select();

                // Bounds 5..7 with 0 decimals on the four selected cells should report 4 values.
                // Each cell is then checked to be in range and equal to its own rounded value.
                JToken reply = Post(Miravik.Mix.Common.RandomNumericValueTool.GetRandomNumericValue(), "Generate", new { min = 5, max = 7, decimals = 0 });
                Assert.Equal("已生成 4 个随机数值", (string)reply["message"]);

                foreach (string address in new[] { "A1", "B1", "A2", "B2" })
                {
                    double value = Convert.ToDouble(ControlsUi.V(ws, address));
                    Assert.InRange(value, 5, 7);
                    Assert.Equal(Math.Round(value), value);
                }
            }
        }

        [Fact]
        public void Row64_ValueScreeninger_HidesTheRowsOfRepeatedValues()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a" }, new object[] { "b" }, new object[] { "a" }, new object[] { "c" }, new object[] { "b" });
                ws.Range["A1:A5"].Select();
                UserControl pane = ExcelWebPageHelper.ShowValueScreeninger();

                // The "sort" process type is refused at validation. The refusal text is searched
                // in the whole payload because its key is not fixed here.
                JToken refused = Post(pane, "Apply", new { processType = "sort" });
                Assert.Contains("数据验证失败", refused.ToString());

                Post(pane, "Apply", new { processType = "hide" });

                // For a, b, a, c, b only the later repeats, rows 3 and 5, are hidden; first
                // occurrences stay visible.
                Assert.Equal(new[] { false, false, true, false, true },
                    Enumerable.Range(1, 5).Select(r => (bool)((Excel.Range)ws.Rows[r]).Hidden));
            }
        }

        [Fact]
        public void Row65_FocusSameValue_ColoursTheCellsEqualToTheActiveValue()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "甲", "乙" }, new object[] { "丙", "甲" });
                ws.Range["A1"].Select();

                JToken reply = Post(ExcelWebPageHelper.FocusSameValueUserControl(), "highlight",
                    new { operationMode = "mark", highlightColor = "#90EE90" });

                Assert.Equal("执行成功", (string)reply["message"]);
                // Excel stores colours as R + G·256 + B·65536. #90EE90 therefore reads 0x90EE90
                // (9498256). B2 equals the active value in A1 and gets that colour, while B1 ("乙")
                // must not.
                Assert.Equal(0x90 + (0xEE << 8) + (0x90 << 16), Convert.ToInt32(ws.Range["B2"].Interior.Color));
                Assert.NotEqual(0x90 + (0xEE << 8) + (0x90 << 16), Convert.ToInt32(ws.Range["B1"].Interior.Color));
            }
        }

        [Fact]
        public void Row65_FocusSameValue_RefusesAMultiCellTarget()
        {
            using (new ControlsUi())
            {
                ControlsUi.NewSheet(new object[] { "甲", "乙" });

                // A two-cell target address is refused with success false and a message.
                JToken reply = Post(ExcelWebPageHelper.FocusSameValueUserControl(), "highlight",
                    new { operationMode = "mark", targetCellAddress = "A1:B1" });

                Assert.False((bool)reply["success"]);
                Assert.Equal("目标位置必须是单个单元格", (string)reply["message"]);
            }
        }

        [Fact]
        public void Row69_TextExtract_WritesTheChosenCharacterKindsToTheOutputCell()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "abc123中文" }, new object[] { "x9y8" });

                // Numbers are extracted per source row into consecutive output rows from C1:
                // "abc123中文" gives 123 and "x9y8" gives 98. Convert.ToString makes the check pass
                // whether Excel stored text or a number.
                JToken reply = Post(ExcelWebPageHelper.TextExtractOrFilterUserControl(), "execute",
                    new { mode = "extract", options = new[] { "numbers" }, sourceRangeAddress = "A1:A2", targetTopLeftAddress = "C1" });

                Assert.Equal("执行成功", (string)reply["message"]);
                Assert.Equal("123", Convert.ToString(ControlsUi.V(ws, "C1")));
                Assert.Equal("98", Convert.ToString(ControlsUi.V(ws, "C2")));
            }
        }

        [Fact]
        public void Row69_TextExtract_AsksForAtLeastOneKind()
        {
            using (new ControlsUi())
            {
                ControlsUi.NewSheet(new object[] { "abc" });

                // An empty options array is refused before any output is written.
                JToken reply = Post(ExcelWebPageHelper.TextExtractOrFilterUserControl(), "execute",
                    new { mode = "filter", options = new string[0], sourceRangeAddress = "A1" });

                Assert.Equal("请至少选择一种文本类型", (string)reply["message"]);
            }
        }

        [Fact]
        public void Row67_CopyText_ExtractsTheSelectionAsText()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "甲", "乙" }, new object[] { "丙", "丁" });
                ws.Range["A1:B2"].Select();

                JToken reply = Post(ExcelWebPageHelper.ShowCopyText(), "Extract", new { });

                Assert.True((bool)reply["success"], (string)reply["message"]);
                // The text is split on any whitespace and empty pieces are dropped, so the test
                // does not depend on tab or newline separators. It does require row-by-row order.
                Assert.Equal(new[] { "甲", "乙", "丙", "丁" }, Regex.Split((string)reply["text"], "\\s+").Where(t => t.Length > 0));
            }
        }

        [Fact]
        public void Row67_CopyText_AsksForASelectionOnABlankSheet()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet();
                ws.Range["A1:B2"].Select();

                JToken reply = Post(ExcelWebPageHelper.ShowCopyText(), "Extract", new { });

                Assert.False((bool)reply["success"]);
                // On a blank sheet the reply carries success false and an empty text string.
                Assert.Equal("", (string)reply["text"]);
            }
        }

        [Fact]
        public void Row72_BatchTextReplace_ReplacesInTheSelectionOfTheCurrentWorkbook()
        {
            // No ControlsUi: it would close the non-modal dialog. Ribbon_Load gives the add-in's STA handler the application.
            Miravik.Common.ExcelStaHandler.Initialize(ControlsUi.App);
            Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "苹果汁" }, new object[] { "苹果" }, new object[] { "香蕉" });
            ws.Range["A1:A3"].Select();
            // The opened dialog is not returned, so it is read from the private static field
            // _batchTextReplaceDialog.
            ExcelWebPageHelper.ShowBatchTextReplace();
            var dialog = (WebViewForm)typeof(ExcelWebPageHelper)
                .GetField("_batchTextReplaceDialog", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            try
            {
                // An empty findText is refused with a message before anything is replaced.
                JToken blank = Post(dialog, "Replace", new { options = new { findText = "" }, includeCurrent = true });
                Assert.Equal("请先输入查找内容", (string)blank["message"]);

                // Replacing "苹果" with "梨" turns A1 "苹果汁" into "梨汁" and A2 "苹果" into "梨". A3 has no
                // match and stays unchanged.
                JToken reply = Post(dialog, "Replace", new { options = new { findText = "苹果", replaceText = "梨" }, includeCurrent = true });

                Assert.True((bool)reply["success"], (string)reply["message"]);
                Assert.True("梨汁" == (string)ControlsUi.V(ws, "A1"), reply.ToString());
                Assert.Equal("梨", ControlsUi.V(ws, "A2"));
                Assert.Equal("香蕉", ControlsUi.V(ws, "A3"));
                // Reads the item status under either key casing, because JToken lookup is
                // case-sensitive.
                Assert.Equal("已替换", (string)reply["items"][0]["status"] ?? (string)reply["items"][0]["Status"]);
            }
            finally
            {
                // Closed in finally because this test has no ControlsUi to close the non-modal
                // dialog.
                dialog.Close();
            }
        }

        [Fact]
        public void Row77_ExcelSettings_PageSetsAndReadsTheExcelOptions()
        {
            string saved = Miravik.Common.IniFunction.FileName;
            string ini = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "miravik-014-" + Guid.NewGuid().ToString("N") + ".ini");
            using (new ControlsUi())
            {
                // Points the settings ini at a unique temp file so the pane's writes stay out of
                // the normal ini. The file is deleted in finally.
                Miravik.Common.IniFunction.FileName = ini;
                Excel.Worksheet ws = ControlsUi.NewSheet();
                UserControl pane = ExcelSettingsHelp.ExcelSettings();
                try
                {
                    Post(pane, "UpdateDisplayZeros", new { value = false });
                    Post(pane, "UpdatePrecisionAsDisplayed", new { value = true });

                    Assert.False(ControlsUi.App.ActiveWindow.DisplayZeros);
                    Assert.True(ControlsUi.App.ActiveWorkbook.PrecisionAsDisplayed);
                    // Reads the values back through the page action, to check that the pane
                    // reports what was just applied to Excel.
                    JToken settings = Post(pane, "GetExcelSettings", new { });
                    Assert.False((bool)settings["displayZeros"]);
                    Assert.True((bool)settings["precisionAsDisplayed"]);
                }
                finally
                {
                    // Sets the two options back to true and false before the ini path is restored.
                    Post(pane, "UpdateDisplayZeros", new { value = true });
                    Post(pane, "UpdatePrecisionAsDisplayed", new { value = false });
                    Miravik.Common.IniFunction.FileName = saved;
                    System.IO.File.Delete(ini);
                }
            }
        }

        [Fact]
        public void Row79_RowColorTool_BandsTheRowsOfTheSelection()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0, 2.0 }, new object[] { 3.0, 4.0 }, new object[] { 5.0, 6.0 });
                ws.Range["A1:B3"].Select();

                // Intervals of 1 alternate single rows: primary (red) on rows 1 and 3, secondary
                // (green) on row 2. In Excel's R + G·256 + B·65536 form, #FF0000 reads 0x0000FF.
                JToken reply = Post(Miravik.Mix.Common.RowColorTool.GetRowColorTool(), "ApplyRowColors",
                    new { config = new { colors = new { primary = "#FF0000", secondary = "#00FF00" }, intervals = new { primary = 1, secondary = 1 } } });

                Assert.True((bool)reply["success"], (string)reply["message"]);
                Assert.Equal(0x0000FF, Convert.ToInt32(ws.Range["B1"].Interior.Color));
                Assert.Equal(0x00FF00, Convert.ToInt32(ws.Range["A2"].Interior.Color));
                Assert.Equal(0x0000FF, Convert.ToInt32(ws.Range["A3"].Interior.Color));
            }
        }

        [Fact]
        public void Row79_ApplyColSpacedColors_BandsTheColumnsAndRejectsBadConfig()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0, 2.0, 3.0 });

                // "{" is not valid JSON, so a configuration-error message is returned. The valid
                // config then bands A1:C1 by its address, with no selection needed: #0000FF (blue)
                // reads 0xFF0000 in A and C, and white in B.
                Assert.StartsWith("配置格式错误", RFunction.ApplyColSpacedColors("{", "A1:C1"));
                Assert.StartsWith("执行成功", RFunction.ApplyColSpacedColors("{\"colors\":{\"primary\":\"#0000FF\",\"secondary\":\"#FFFFFF\"}}", "A1:C1"));
                Assert.Equal(0xFF0000, Convert.ToInt32(ws.Range["A1"].Interior.Color));
                Assert.Equal(0xFFFFFF, Convert.ToInt32(ws.Range["B1"].Interior.Color));
                Assert.Equal(0xFF0000, Convert.ToInt32(ws.Range["C1"].Interior.Color));
            }
        }

        [Fact]
        public void Row82_AddSubMultDivision_MultipliesTheSelection()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 2.0, 3.5 });
                ws.Range["A1:B1"].Select();

                // Multiplying by 3 gives 2 → 6 and 3.5 → 10.5. Both stay exact at 2 decimal
                // places.
                JToken reply = Post(ExcelWebPageHelper.AddSubMultDivisionUserControl(), "PerformCalculation",
                    new { operation = "multiply", operand = 3, precision = 2 });

                Assert.True((bool)reply["success"], (string)reply["message"]);
                Assert.Equal(6.0, Convert.ToDouble(ControlsUi.V(ws, "A1")));
                Assert.Equal(10.5, Convert.ToDouble(ControlsUi.V(ws, "B1")));
            }
        }

        [Fact]
        public void Row82_AddSubMultDivision_SavesAndLoadsTheCalculatorSettings()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 2.0 });
                ws.Range["A1"].Select();
                var pane = ExcelWebPageHelper.AddSubMultDivisionUserControl();
                // The stored settings are read first and written back in finally, so the test
                // leaves them as it found them.
                JToken kept = Post(pane, "LoadCalculatorSettings", new { })["settings"];
                try
                {
                    Assert.True((bool)Post(pane, "SaveCalculatorSettings", new { settings = new { operandValue = "7", useFormula = true } })["success"]);

                    JToken loaded = Post(pane, "LoadCalculatorSettings", new { })["settings"];
                    Assert.Equal("7", (string)loaded["operandValue"]);
                    Assert.True((bool)loaded["useFormula"]);
                    // Saving settings must not run a calculation on the selection, so A1 keeps 2.
                    Assert.Equal(2.0, ControlsUi.V(ws, "A1"));
                }
                finally
                {
                    Post(pane, "SaveCalculatorSettings", new { settings = kept });
                }
            }
        }

        [Fact]
        public void Row82_AddSubMultDivision_RefusesDivisionByZero()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 2.0 });
                ws.Range["A1"].Select();

                // Division by 0 is refused with success false, and A1 keeps its value.
                JToken reply = Post(ExcelWebPageHelper.AddSubMultDivisionUserControl(), "PerformCalculation",
                    new { operation = "divide", operand = 0 });

                Assert.False((bool)reply["success"]);
                Assert.Equal(2.0, ControlsUi.V(ws, "A1"));
            }
        }
    }

    /// <summary>IxmeZo job 81: 合并工作表plus page (TagHelp actions SelectHeaderRange / StartMerge).</summary>
    [Collection("MiravikControls")]
    public class Rows61to82MergeTablePlusTests
    {
        /// <summary>
        /// The second sheet has the same headers in the opposite order. The merged sheet must keep
        /// each name with its own score (甲/90, 乙/80, 丙/70), which shows columns are matched by
        /// header text, not by position.
        /// </summary>
        [Fact]
        public void Row81_MergeTablePlus_MergesTheSheetsSharingTheChosenHeader()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet first = ControlsUi.NewSheet(new object[] { "姓名", "分数" }, new object[] { "甲", 90.0 });
                Excel.Workbook wb = (Excel.Workbook)first.Parent;
                Excel.Worksheet second = (Excel.Worksheet)wb.Worksheets.Add(After: first);
                ControlsUi.Fill(second, 1, 1, new object[] { "分数", "姓名" }, new object[] { 80.0, "乙" }, new object[] { 70.0, "丙" });
                first.Activate();
                first.Range["A1:B1"].Select();
                UserControl pane = ExcelWebPageHelper.MergeTablePlusUserControl();

                // Both page actions answer with a push whose type equals the action name, so
                // replyType repeats the action.
                JToken header = Post(pane, "SelectHeaderRange", new { }, "SelectHeaderRange");
                Assert.True((bool)header["success"], (string)header["message"]);
                Assert.Equal(new[] { "姓名", "分数" }, header["headers"].Select(h => (string)h));

                JToken merged = Post(pane, "StartMerge", new { headerRange = first.Name + "!A1:B1" }, "StartMerge");

                Assert.True((bool)merged["success"], (string)merged["message"]);
                Excel.Worksheet result = (Excel.Worksheet)wb.Worksheets["合并结果"];
                // Scans rows 1–4 and columns 1–3 of the result sheet and joins each row with
                // commas. The assert below only needs each name and score pair to share a row.
                var rows = Enumerable.Range(1, 4).Select(r => string.Join(",",
                    Enumerable.Range(1, 3).Select(c => Convert.ToString(((Excel.Range)result.Cells[r, c]).Value2)))).ToList();
                Assert.True(rows.Any(r => r.Contains("乙") && r.Contains("80")) && rows.Any(r => r.Contains("丙") && r.Contains("70"))
                    && rows.Any(r => r.Contains("甲") && r.Contains("90")), string.Join(" | ", rows));
            }
        }

        [Fact]
        public void Row81_MergeTablePlus_RefusesABlankHeaderRange()
        {
            using (new ControlsUi())
            {
                ControlsUi.NewSheet(new object[] { "姓名" });

                // An empty headerRange is refused with a message.
                JToken reply = Post(ExcelWebPageHelper.MergeTablePlusUserControl(), "StartMerge", new { headerRange = "" }, "StartMerge");

                Assert.Equal("表头区域不能为空", (string)reply["message"]);
            }
        }

        /// <summary>
        /// Unlike the other wrappers, replyType is required here because both page actions answer
        /// by push.
        /// </summary>
        private static JToken Post(UserControl pane, string action, object payload, string replyType) =>
            Rows61to82PaneTests.Post(pane, action, payload, replyType);
    }

    /// <summary>IxmeZo job 80: the row/column summary workers the 统计 page calls.</summary>
    [Collection("MiravikControls")]
    public class Rows61to82SumCountTests
    {
        [Fact]
        public void Row80_RowSumCountExecute_WritesEachRowsTotalToTheRight()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a", "b" }, new object[] { 1.0, 2.0 }, new object[] { 3.0, 4.0 });

                // With splitFirst, the first row is treated as the header, so "合计" goes to C1.
                // With useFormula false, the totals are plain values: 1 + 2 = 3 and 3 + 4 = 7.
                string message = RFunction.RowSumCountExecute("A1:B3", "{\"useFormula\":false,\"splitFirst\":true}");

                Assert.Equal("执行成功", message);
                Assert.Equal("合计", ControlsUi.V(ws, "C1"));
                Assert.Equal(3.0, ControlsUi.V(ws, "C2"));
                Assert.Equal(7.0, ControlsUi.V(ws, "C3"));
            }
        }

        [Fact]
        public void Row80_ColSumCountExecute_WritesColumnAveragesBelowAsFormulas()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0, 2.0 }, new object[] { 3.0, 6.0 });

                // Average statistics with 1 decimal place are written as ROUND/IFERROR formulas in
                // row 3, one under each column of A1:B2.
                string message = RFunction.ColSumCountExecute("A1:B2", "{\"statType\":\"avg\",\"decimalPlaces\":1}");

                Assert.Equal("执行成功", message);
                Assert.Equal("=ROUND(IFERROR(AVERAGE(A1:A2),0),1)", ws.Range["A3"].Formula);
                Assert.Equal("=ROUND(IFERROR(AVERAGE(B1:B2),0),1)", ws.Range["B3"].Formula);
            }
        }

        [Fact]
        public void Row80_RowSumCountExecute_AsksForARangeOnABlankSheet()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet();
                ws.Range["B2:C3"].Select();

                // The no-argument overload falls back to the selection. A selection on a blank
                // sheet counts as no range, so only the message string is returned.
                Assert.Equal("请先选择一个单元格范围", RFunction.RowSumCountExecute());
            }
        }
    }
}
