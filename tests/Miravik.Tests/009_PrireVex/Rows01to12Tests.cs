/*
 * Runs PrireVex table, cleanup, Markdown and indent workers against a fresh Word document from the
 * process-wide WordStaHandler, then checks the text or paragraph format they leave behind.
 * NewDocument gets that handler's Word, setting the handler up on first use, and fills a new
 * document with paragraphs. AddTable appends a two-column table after the content, and Cell reads
 * a cell back without its end marks. Each test works inside a ControlsUi scope, selects the range
 * the worker should act on, calls the worker and asserts on the result.
 */
using System;
using System.Reflection;
using System.Threading;
using Miravik.Common;
using Miravik.Tests.Controls;
using Miravik.Word.Component;
using Xunit;

namespace Miravik.Tests.PrireVex
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>PrireVex jobs 1–12: the workers behind the gated buttons, run on a stand-in Word document.</summary>
    // ControlsUi answers every open form of the process, so this runs with the other ControlsUi tests, alone.
    [Collection("MiravikControls")]
    public class Rows01to12Tests
    {
        /// <summary>A new active document of the process's Word (the one WordStaHandler holds) with the paragraphs typed.</summary>
        private static Word.Document NewDocument(params string[] paragraphs)
        {
            Word.Application app;
            try
            {
                // An InvalidOperationException here is taken to mean the handler holds no Word
                // yet, so the catch gives it a new Word.Application.
                app = WordStaHandler.Instance.GetApplication();
            }
            catch (InvalidOperationException)
            {
                WordStaHandler.Initialize(new Word.Application());
                // The handler's message-loop thread must not keep the test process alive.
                ((Thread)typeof(WordStaHandler).GetField("staThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).IsBackground = true;
                // Read back from the handler after Initialize, the same way as in the try branch.
                app = WordStaHandler.Instance.GetApplication();
            }
            Word.Document doc = app.Documents.Add();
            // "\r" is Word's paragraph mark, so each array item becomes one paragraph: ("a", "b")
            // gives two paragraphs.
            doc.Content.Text = string.Join("\r", paragraphs);
            return doc;
        }

        /// <summary>
        /// Cells are given row by row in pairs, so four values fill a 2x2 table.
        /// </summary>
        private static Word.Table AddTable(Word.Document doc, params string[] cells)
        {
            Word.Range end = doc.Content;
            // Collapsing to the end places the table after the existing text rather than over it.
            end.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            Word.Table t = doc.Tables.Add(end, cells.Length / 2, 2);
            // Index i maps to row i / 2 + 1 and column i % 2 + 1: i = 3 gives row 2, column 2.
            for (int i = 0; i < cells.Length; i++) t.Cell(i / 2 + 1, i % 2 + 1).Range.Text = cells[i];
            return t;
        }

        /// <summary>
        /// A cell's text ends with the end-of-cell mark "\r\a". Trimming both leaves only the typed
        /// value.
        /// </summary>
        private static string Cell(Word.Table t, int r, int c) => t.Cell(r, c).Range.Text.TrimEnd('\r', '\a');

        [Fact]
        public void Row02_TableThousands_SeparatesTheSelectedCellsNumber()
        {
            using (new ControlsUi())
            {
                Word.Document doc = NewDocument("报表");
                Word.Table t = AddTable(doc, "项目", "金额", "甲", "1234567.5");
                // The worker acts on the selected cell only, and column 1 is checked below to stay
                // as typed.
                t.Cell(2, 2).Range.Select();

                TableTools.ConvertNumbersToThousand();

                // 1234567.5 grouped by threes before the point gives 1,234,567.5, and the fraction
                // is left as it is.
                Assert.Equal("1,234,567.5", Cell(t, 2, 2));
                Assert.Equal("甲", Cell(t, 2, 1));
            }
        }

        [Fact]
        public void Row05_RoundTableNumbers_RoundsSelectedCellsAndRefusesTextOutsideTables()
        {
            using (new ControlsUi())
            {
                Word.Document doc = NewDocument("表一");
                Word.Table t = AddTable(doc, "甲", "12.3456");
                t.Cell(1, 2).Range.Select();

                // The return value counts the cells rounded. One selected cell gives 1, and
                // 12.3456 at 2 decimals is 12.35.
                Assert.Equal(1, TableTools.RoundSelectedTableNumbers(2));
                Assert.Equal("12.35", Cell(t, 1, 2));

                doc.Paragraphs[1].Range.Select();
                // With the selection in body text outside any table, nothing is rounded and 0
                // comes back.
                Assert.Equal(0, TableTools.RoundSelectedTableNumbers(1));
            }
        }

        [Fact]
        public void Row07_RemovePageBreaks_JoinsThePages()
        {
            using (new ControlsUi())
            {
                // "\f" is a manual page break inside one paragraph, so removing it joins both page
                // texts into paragraph 1.
                Word.Document doc = NewDocument("第一页\f第二页");

                Cleaner.RemovePageBreaks(doc);

                Assert.Equal("第一页第二页", doc.Paragraphs[1].Range.Text.TrimEnd('\r'));
            }
        }

        [Fact]
        public void Row08_RemoveMarkdownMarkers_KeepsTheText()
        {
            using (new ControlsUi())
            {
                Word.Document doc = NewDocument("## 标题 **粗体** 文本");

                Cleaner.RemoveMarkdownMarkers(doc);

                // Trim makes the check indifferent to spaces left at either end once the markers
                // are gone.
                Assert.Equal("标题 粗体 文本", doc.Paragraphs[1].Range.Text.TrimEnd('\r').Trim());
            }
        }

        [Fact]
        public void Row10_MarkdownConverter_TurnsTheSelectionIntoHeadingAndTable()
        {
            using (new ControlsUi())
            {
                // A heading line, a header row, a separator row and one data row, all selected
                // below as the converter's input.
                Word.Document doc = NewDocument("# 项目概况", "| 名称 | 数量 |", "| --- | --- |", "| 钢筋 | 12 |");
                doc.Content.Select();

                MarkdownConverter.ImportMarkdownAsHtml(doc);

                Assert.Equal("项目概况", doc.Paragraphs[1].Range.Text.TrimEnd('\r'));
                Assert.Equal(Word.WdOutlineLevel.wdOutlineLevel1, doc.Paragraphs[1].OutlineLevel);
                // The header becomes row 1, so the first data row is row 2.
                Assert.Equal("钢筋", Cell(doc.Tables[1], 2, 1));
            }
        }

        [Fact]
        public void Row12_FirstLineIndent_IndentsTheSelectedParagraphsTwoCharacters()
        {
            using (new ControlsUi())
            {
                Word.Document doc = NewDocument("正文一", "正文二", "正文三");
                // The range runs from paragraph 1's start to paragraph 2's end, so paragraph 3 is
                // outside the selection.
                doc.Range(doc.Paragraphs[1].Range.Start, doc.Paragraphs[2].Range.End).Select();

                WordEdit.FirstLineIndent2Chars(doc, doc.Application.Selection);

                // Paragraph 2 lies inside the selection and gets 2 character units, while
                // paragraph 3 outside it keeps 0.
                Assert.Equal(2f, doc.Paragraphs[2].Format.CharacterUnitFirstLineIndent);
                Assert.Equal(0f, doc.Paragraphs[3].Format.CharacterUnitFirstLineIndent);
            }
        }
    }
}
