using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Tests.Controls;
using Miravik.Word.Component;
using Miravik.Word.Controls.ChineseGovDocs;
using Xunit;

namespace Miravik.Tests.PrireVex
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// The rules PrireVex rows 3 (选中文本千分位) and 9 (标点/括号/换行/姓名) rest on: what counts as a number, signs and
    /// decimals; punctuation both ways; the selection-or-whole-text scope with tables skipped; two-character names.
    /// </summary>
    [Collection("MiravikControls")]
    public class Rows03And09RuleTests : IDisposable
    {
        // The notices of these workers go to WindowTask.UiInvoker when it is set; an add-in started by an earlier test
        // leaves one there on a thread that no longer pumps.
        private readonly Control _uiInvoker = WindowTask.UiInvoker;

        public Rows03And09RuleTests() => WindowTask.UiInvoker = null;

        public void Dispose() => WindowTask.UiInvoker = _uiInvoker;

        private static Word.Document NewDocument(params string[] paragraphs)
        {
            Word.Application app = WordThread.StartedWord();
            Word.Document doc = app.Documents.Add();
            doc.Content.Text = string.Join("\r", paragraphs);
            return doc;
        }

        /// <summary>A one-row table in the document's last paragraph, which must be empty.</summary>
        private static Word.Table AddTable(Word.Document doc, params string[] cells)
        {
            Word.Table t = doc.Tables.Add(doc.Paragraphs.Last.Range, 1, cells.Length);
            for (int i = 0; i < cells.Length; i++) t.Cell(1, i + 1).Range.Text = cells[i];
            return t;
        }

        /// <summary>
        /// Waits for a worker that runs on Word's STA thread while this thread pumps: its notices are modal boxes on that
        /// thread, which ControlsUi's timer (on this thread) answers.
        /// </summary>
        private static void Pump(Func<Task> worker)
        {
            WordThread.StartedWord();
            WordThread.Pump(worker());
        }

        private static string Text(Word.Document doc, int paragraph) => doc.Paragraphs[paragraph].Range.Text.TrimEnd('\r');

        private static string Cell(Word.Table t, int c) => t.Cell(1, c).Range.Text.TrimEnd('\r', '\a');

        [Fact]
        public void Row03_SetSeparators_KeepsSignsAndWrittenDecimals_AndLeavesIdentifiersVersionsAndGroupedNumbers()
        {
            using (new ControlsUi())
            {
                Word.Document doc = NewDocument("型号A1234，版本1.2.3，收入+1234.50元，亏损-9876543元，已分1,234元，单价0.5", "尾");
                doc.Paragraphs[1].Range.Select();

                SelectedTextThousandSeparator.SetThousandsSeparator();

                Assert.Equal("型号A1234，版本1.2.3，收入+1,234.50元，亏损-9,876,543元，已分1,234元，单价0.5", Text(doc, 1));
                Assert.Equal("尾", Text(doc, 2));
                Assert.Equal(doc.Paragraphs[1].Range.Text, doc.Application.Selection.Text);
            }
        }

        [Fact]
        public void Row03_RemoveSeparators_OnlyFromWellGroupedNumbersOutsideTables_AndAsksForASelection()
        {
            using (var ui = new ControlsUi())
            {
                Word.Document doc = NewDocument("合计1,234,567.80元，编码12,34，旧值1234", "");
                Word.Table t = AddTable(doc, "金额", "5,000");
                doc.Range(0, 0).Select();

                SelectedTextThousandSeparator.RemoveThousandsSeparator();
                doc.Content.Select();
                SelectedTextThousandSeparator.RemoveThousandsSeparator();

                Assert.Contains("请先选中需要转换的文本。", ui.Messages);
                Assert.Equal("合计1234567.80元，编码12,34，旧值1234", Text(doc, 1));
                Assert.Equal("5,000", Cell(t, 2));
            }
        }

        [Fact]
        public void Row09_Punctuation_EnglishToChineseKeepsDecimalPoints_AndChineseToEnglishTurnsItBack()
        {
            using (new ControlsUi())
            {
                const string english = "单价3.14元,共(2)项;对吗?\"是的\"[注]:完.";
                Word.Document doc = NewDocument(english, "另段,不动");
                doc.Paragraphs[1].Range.Select();

                Pump(() => TextProcessor.ConvertPunctuationEnToCn(false));

                Assert.Equal("单价3.14元，共（2）项；对吗？“是的”【注】：完。", Text(doc, 1));
                Assert.Equal("另段,不动", Text(doc, 2));

                doc.Paragraphs[1].Range.Select();
                Pump(() => TextProcessor.ConvertPunctuationCnToEn(false));

                Assert.Equal(english, Text(doc, 1));
            }
        }

        [Fact]
        public void Row09_SoftReturnsTakeOnlyTheSelection_AndNumberBracketsTheWholeTextOutsideTables()
        {
            using (new ControlsUi())
            {
                Word.Document doc = NewDocument("甲\v乙", "丙\v丁", "见(1)与(2023)及(12345)和(a)", "");
                Word.Table t = AddTable(doc, "(3)", "戊\v己");
                doc.Paragraphs[1].Range.Select();

                WordEdit.ReplaceSoftReturns(doc);
                doc.Range(0, 0).Select();
                WordEdit.ReplaceNumberBrackets(doc);

                Assert.Equal(new[] { "甲", "乙", "丙\v丁" }, new[] { Text(doc, 1), Text(doc, 2), Text(doc, 3) });
                Assert.Equal("见（1）与（2023）及(12345)和(a)", Text(doc, 4));
                Assert.Equal("(3)", Cell(t, 1));
                Assert.Equal("戊\v己", Cell(t, 2));
            }
        }

        [Fact]
        public void Row09_StandardPunctuation_ReachesTheLastCharacterOfEachTableCell()
        {
            using (new ControlsUi())
            {
                // The worker reads WordHandler's Word (the first one given to it).
                Word.Document doc = WordHandler.Initialize(WordThread.StartedWord()).wordApp.Documents.Add();
                doc.Content.Text = "说明文字,结束\r";
                Word.Table t = AddTable(doc, "名称,", "单价,元");
                doc.Range(0, 0).Select();

                StandardPunctuationWordExecutor.Execute();

                Assert.Equal("说明文字，结束", Text(doc, 1));
                Assert.Equal(new[] { "名称，", "单价，元" }, new[] { Cell(t, 1), Cell(t, 2) });
            }
        }

        /// <summary>The stand-in Word keeps no character width (FitTextWidth) in the text, so the names are counted.</summary>
        [Fact]
        public void Row09_AlignNames_TakesOnlyTwoCharacterChineseNamesOutsideTables()
        {
            using (var ui = new ControlsUi())
            {
                Word.Document doc = NewDocument("张三 王小明 Li 李四", "赵六", "");
                AddTable(doc, "钱七", "孙八");
                doc.Range(0, 0).Select();

                ChineseNameAligner.AlignTwoCharacterNamesToThreeCharacters(doc);
                doc.Paragraphs[1].Range.Words[3].Select();
                ChineseNameAligner.AlignTwoCharacterNamesToThreeCharacters(doc);

                Assert.Equal(new[] { "已对齐 3 个两个汉字姓名。", "未找到需要处理的两个汉字姓名。" }, ui.Messages);
            }
        }
    }
}
