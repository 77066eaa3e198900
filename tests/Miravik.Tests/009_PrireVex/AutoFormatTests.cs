/*
 * Runs the PrireVex typesetting functions on documents in a Word application and checks the styles
 * and fonts they leave behind. It covers the full auto-format pipeline, heading detection, manual
 * heading styles, the style group and the quick font setter, then the numbering rules the
 * detection uses. One Word instance is created on first use and handed to the dispatchers. Each
 * test adds a new document whose paragraphs are the given lines. Pipeline runs go through a
 * separate STA thread, the other calls run on the test thread, and ControlsUi collects the
 * messages some of them show.
 */
extern alias MiravikWord;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using MiravikWord::Miravik.Word.Components;
using MiravikWord::Miravik.Word.Controls.ChineseGovDocs;
using MiravikWord::Miravik.Word.Typesetting;
using MiravikWord::Miravik.Word.Typesetting.AutoFormat;
using MiravikWord::Miravik.Word.Typesetting.AutoFormat.Detection;
using MiravikWord::Miravik.Word.Typesetting.AutoFormat.Models;
using Miravik.Common;
using Miravik.Tests.Controls;
using Xunit;
using WordI = Microsoft.Office.Interop.Word;

namespace Miravik.Tests.PrireVex
{
    /// <summary>
    /// PrireVex rows 20–23 and 27 (一键排版, 排版分步, 手动套用样式, 样式组, 公文范式), run behind the licence gate
    /// on the worker each button hands to HandleButtonClick, on a stand-in Word document; then the rules they rest on.
    /// </summary>
    [Collection("MiravikControls")]
    public class AutoFormatTests
    {
        /// <summary>
        /// Shared by every test in the class; it is null until App is first read.
        /// </summary>
        private static WordI.Application _app;

        /// <summary>The process's Word application, given to the dispatchers the workers take it from (they keep the first).</summary>
        private static WordI.Application App
        {
            get
            {
                if (_app != null) return _app;
                _app = new WordI.Application();
                WordHandler.Initialize(_app);
                WordStaHandler.Initialize(_app);
                WordStaDispatcher.Initialize(_app);
                return _app;
            }
        }

        private static WordI.Document NewDoc(params string[] lines)
        {
            WordI.Document doc = App.Documents.Add();
            // Lines are joined with carriage returns, Word's paragraph mark, so each line becomes
            // one paragraph and the 1-based Paragraphs[1] is the first line.
            doc.Content.Text = string.Join("\r", lines);
            return doc;
        }

        /// <summary>The pipeline runs only on an STA thread, as Word's host thread is.</summary>
        private static FormatSummary ApplyOnSta(string template)
        {
            FormatSummary summary = null;
            // Apply receives only options, not a document; summary is written on the worker, and
            // Join makes it visible before it is returned.
            var thread = new Thread(() => summary = AutoFormatPipeline.Apply(new FormatOptions { TemplateName = template }));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return summary;
        }

        private static WordI.Paragraph P(WordI.Document doc, int i) => doc.Paragraphs[i];

        /// <summary>
        /// Range.Text ends with the paragraph mark, which is trimmed so the text compares equal to
        /// the line given to NewDoc.
        /// </summary>
        private static string Text(WordI.Document doc, int i) => P(doc, i).Range.Text.TrimEnd('\r');

        /// <summary>
        /// get_Style returns an object that is cast to Style; NameLocal is the localised name, so
        /// the checks use names such as 标题 1 and 正文.
        /// </summary>
        private static string StyleName(WordI.Document doc, int i) => ((WordI.Style)P(doc, i).Range.get_Style()).NameLocal;

        [Fact]
        public void Row20_AutoFormat_RunsEveryStepAndStylesTitleHeadingsAndBody()
        {
            WordI.Document doc = NewDoc("年度工程造价报告", "一、项目概况", "本项目位于城区，总投资五千万元。", "（一）建设规模", "建筑面积一万平方米。", "二、编制依据", "依据国家现行计价规范编制。");

            FormatSummary summary = ApplyOnSta("cost_report");

            Assert.True(summary.Success, string.Join("; ", summary.Errors));
            // At least 18 step timings are expected, and the recorded step names are printed if
            // there are fewer.
            Assert.True(summary.StepElapsedMilliseconds.Count >= 18, string.Join(",", summary.StepElapsedMilliseconds.Keys));
            Assert.Equal("BodyDocumentTitle", StyleName(doc, 1));
            Assert.Equal(22f, P(doc, 1).Range.Font.Size);
            // Three numbered paragraphs (一、, （一） and 二、) count as headings; the first level is set
            // at 16 pt and the second at 15 pt.
            Assert.Equal(3, summary.HeadingCount);
            Assert.Equal(16f, P(doc, 2).Range.Font.Size);
            Assert.Equal(15f, P(doc, 4).Range.Font.Size);
            Assert.Equal("宋体", P(doc, 3).Range.Font.NameFarEast);
        }

        [Fact]
        public void Row20_AutoFormat_UnknownTemplateFailsWithoutTouchingTheDocument()
        {
            WordI.Document doc = NewDoc("报告", "一、概况", "正文。");

            FormatSummary summary = ApplyOnSta("没有这个模板");

            Assert.False(summary.Success);
            Assert.Contains("没有这个模板", summary.ToUserBriefText());
            // The heading keeps its numbering prefix and gets no 标题 1 style, which shows the
            // failed run left the document unchanged.
            Assert.Equal("一、概况", Text(doc, 2));
            Assert.NotEqual("标题 1", StyleName(doc, 2));
        }

        [Fact]
        public void Row21_DetectHeadingStructure_StylesNumberedParagraphsAsHeadings()
        {
            using (var ui = new ControlsUi())
            {
                WordI.Document doc = NewDoc("关于开展安全检查的通知", "一、检查范围", "全市所有在建工程。", "二、检查时间", "2024年6月。");

                TypesettingFunctions.DetectHeadingStructureInDocument();

                // The two 一、 paragraphs produce a message counting two level-one paragraphs, while
                // the body between them stays 正文.
                Assert.Contains(ui.Messages, m => m.Contains("一级 2 段"));
                Assert.Equal("标题 1", StyleName(doc, 2));
                Assert.Equal("标题 1", StyleName(doc, 4));
                Assert.Equal("正文", StyleName(doc, 3));
            }
        }

        [Fact]
        public void Row22_ManualStyle_SelectionTakesTheRoleStyleAndTablesAreSkipped()
        {
            WordI.Document doc = NewDoc("造价咨询报告", "工程概况", "计价说明");
            P(doc, 2).Range.Select();

            // ApplyHeading1 returns its outcome as text; here paragraph 2 becomes 标题 1 at 16 pt.
            Assert.Equal("已套用样式：一级标题。", TypesettingFunctions.ApplyHeading1());
            Assert.Equal("标题 1", StyleName(doc, 2));
            Assert.Equal(16f, P(doc, 2).Range.Font.Size);

            WordI.Table table = doc.Tables.Add(P(doc, 3).Range, 1, 2);
            table.Cell(1, 1).Range.Select();
            // With the selection inside a table cell, ApplyHeading2 finds no body paragraph to
            // style and reports that instead.
            Assert.StartsWith("当前范围内没有可套用样式的正文段落", TypesettingFunctions.ApplyHeading2());
        }

        [Fact]
        public void Row23_StyleGroup_RestylesTitleAndHeadingsAndDropsTheirManualNumbers()
        {
            WordI.Document doc = NewDoc("关于加强工程管理的通知", "为规范管理，现通知如下。", "一、总体要求", "严格执行规范。", "二、工作安排", "按期完成。");
            AutoFormatHandler.LoadParams();
            // The second argument is the level limit; parsed also carries the skipped and valid
            // paragraphs, which the styling call receives back.
            var parsed = AutoFormatHandler.ParseParagraphsFromWord(doc, 4);

            AutoFormatHandler.ApplyGlobalAndParagraphStyles(doc, parsed.paragraphs, "公文", false, 4, parsed.skipped, parsed.validParagraphs);

            Assert.Equal("标题 8", StyleName(doc, 1));
            Assert.Equal("方正小标宋简体", P(doc, 1).Range.Font.Name);
            // Styling paragraph 3 as a heading strips its 一、 prefix; the title goes to 标题 8 and
            // the body to 仿宋_GB2312.
            Assert.Equal("总体要求", Text(doc, 3));
            Assert.Equal("标题 1", StyleName(doc, 3));
            Assert.Equal("仿宋_GB2312", P(doc, 4).Range.Font.Name);
        }

        [Fact]
        public void Row27_OfficialFonts_QuickHeiTiSize3SetsTheSelection()
        {
            using (var ui = new ControlsUi())
            {
                WordI.Document doc = NewDoc("一、编制原则", "坚持量入为出。");
                P(doc, 1).Range.Select();

                // Wait blocks the test thread until the async font setter finishes.
                FontManager.QuickSetHeiTiSize3().Wait();

                Assert.Equal("黑体", P(doc, 1).Range.Font.Name);
                Assert.Equal(16f, P(doc, 1).Range.Font.Size);
                // Only the selected paragraph changes, so paragraph 2 keeps a size other than 16
                // pt.
                Assert.NotEqual(16f, P(doc, 2).Range.Font.Size);
            }
        }

        /// <summary>Heading levels go to numbering types in order of first appearance; bare numbers need a Chinese character after them; types past maxLevels stay body text.</summary>
        [Fact]
        public void HeadingDetection_LevelsFollowFirstAppearanceAndLimits()
        {
            WordI.Document doc = NewDoc("（一）先出现的括号编号", "正文一段。", "一、后出现的中文编号", "3 kg 的材料", "1.1 两级编号", "甲、第四种编号");
            AutoFormatHandler.LoadParams();

            // With a limit of 3: （一） appears first and takes level 1, 一、 takes 2 and 1.1 takes 3;
            // 甲、 would be a fourth type, so it gets 8 like body text, as does 3 kg, which has no
            // Chinese character after its number.
            List<AutoFormatHandler.ParagraphStructure> paragraphs = AutoFormatHandler.ParseParagraphsFromWord(doc, 3).paragraphs;

            Dictionary<string, int> levels = paragraphs.ToDictionary(p => p.Text.TrimEnd('\r'), p => p.Level);
            Assert.Equal(1, levels["（一）先出现的括号编号"]);
            Assert.Equal(2, levels["一、后出现的中文编号"]);
            Assert.Equal(8, levels["3 kg 的材料"]);
            Assert.Equal(3, levels["1.1 两级编号"]);
            Assert.Equal(8, levels["甲、第四种编号"]);
        }

        /// <summary>Numbering prefixes the structure detection reads: Chinese, bracketed and nested Arabic numbers, and plain text.</summary>
        [Fact]
        public void NumberingPatterns_RecogniseHeadingPrefixes()
        {
            NumberingMatch chinese = NumberingPatternMatcher.Match("一、项目概况");
            NumberingMatch bracket = NumberingPatternMatcher.Match("（二）建设规模");
            NumberingMatch nested = NumberingPatternMatcher.Match("1.2.3 计价依据");
            NumberingMatch plain = NumberingPatternMatcher.Match("本项目位于城区");

            Assert.True(chinese.IsMatch && bracket.IsMatch && nested.IsMatch);
            // NumberParts splits 1.2.3 into its three numbers, and RestText is the text after the
            // prefix.
            Assert.Equal(new[] { 1, 2, 3 }, nested.NumberParts);
            Assert.Equal("计价依据", nested.RestText.Trim());
            // Nested Arabic and Chinese numbering must differ in level or kind, so they are never
            // read as the same heading type.
            Assert.True(nested.Level > chinese.Level || nested.Kind != chinese.Kind);
            Assert.False(plain.IsMatch);
        }
    }
}
