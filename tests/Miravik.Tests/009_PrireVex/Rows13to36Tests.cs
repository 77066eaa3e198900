/*
 * Drives the PrireVex add-in through OfficeHostScript for two rows, then calls two of its rules
 * directly. Each script types paragraphs, selects some, and calls the worker that opens a pane. It
 * then posts JSON actions to that pane by its title, and prints the document and the pane replies.
 * The assertions search that combined output for quoted paragraph texts and messages. The
 * renumbering test loads Miravik.Word.dll from the add-in's Debug folder and reaches the options
 * and engine types by reflection; the capitals theory calls RMBHelper.GetCnString directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Miravik.Common;
using Xunit;

namespace Miravik.Tests.PrireVex
{
    /// <summary>
    /// PrireVex rows 13–36: each row's worker run in OfficeHost on a typed document through the page its button opens
    /// (the gate refuses the click, so the pane is opened by calling the RFunction member the click hands over);
    /// then the rules the rows rest on: renumbering and numbers in Chinese capitals.
    /// </summary>
    [Collection("Registry")]
    public class Rows13to36Tests
    {
        /// <summary>
        /// Assembly.LoadFrom in the renumbering test reads Miravik.Word.dll from this folder, so
        /// that test needs the add-in built in Debug.
        /// </summary>
        private static readonly string AddInFolder = Path.Combine(OfficeHostScript.Root, "009_PrireVex", "bin", "Debug");

        private static string RunScript(params string[] commands) => OfficeHostScript.Run("009_PrireVex/bin/Debug/PrireVex.dll", commands);

        [Fact]
        public void Row13_SequenceRenumberingAndSegmenting_ChangeTheSelectedParagraphs()
        {
            string output = RunScript(
                "type 总则 1.范围；2.对象", "type 3. 第一条", "type 7. 第二条",
                "selectpara 2-3",
                "call Miravik.Word.Controls.RFunction.ShowSequenceRenumbering",
                "post 重编序号 {\"action\":\"ProcessSequenceRenumbering\",\"payload\":{\"startNumber\":1,\"enabledFormats\":[\"arabic_dot\"]}}",
                "post 重编序号 {\"action\":\"ProcessSequenceRenumbering\",\"payload\":{\"enabledFormats\":[]}}",
                "selectpara 1",
                "call Miravik.Word.Controls.RFunction.ShowSegmentBySequenceNumber",
                "post 按序号分段显示 {\"action\":\"ProcessSegmentText\",\"payload\":{\"enabledFormats\":[\"arabic_dot\"],\"removePunctuation\":true}}",
                "print", "panes");

            // The first post renumbers the two selected paragraphs from 1 in the arabic_dot
            // format, so 3. and 7. become 1. and 2. The second post sends an empty format list and
            // is refused with the "choose at least one format" message.
            Assert.Contains("\"1. 第一条\"", output);
            Assert.Contains("\"2. 第二条\"", output);
            Assert.Contains("请至少选择一种序号格式。", output);
            // Segmenting paragraph 1 with removePunctuation splits it at each arabic number into
            // 总则, 1.范围 and 2.对象, and drops the full-width semicolon.
            Assert.Contains("\"总则\"", output);
            Assert.Contains("\"1.范围\"", output);
            Assert.Contains("\"2.对象\"", output);
        }

        [Fact]
        public void Row14_AmountsAndDates_AreWrittenInCapitalsIntoTheDocument()
        {
            string output = RunScript(
                "type 合同金额1234.56元，保证金500元。", "type 签订于2024年3月15日。",
                "selectpara 1",
                "call Miravik.Word.Controls.RFunction.ShowRMBConverter",
                "post 金额转换器 {\"action\":\"PreviewConversionSamples\",\"payload\":{\"conversionType\":\"numberToUpper\",\"originals\":[]}}",
                "post 金额转换器 {\"action\":\"ConvertAmount\",\"payload\":{\"conversionType\":\"numberToUpper\",\"language\":\"zh\",\"mode\":\"replace\",\"onlyWithUnit\":true}}",
                "wait 1500",
                "selectpara 2",
                "call Miravik.Word.Controls.RFunction.ShowDateUppercaseConverter",
                "post 日期大写转换 {\"action\":\"ConvertDate\",\"payload\":{\"zeroFormat\":\"〇\"}}",
                "print", "panes");

            // The preview with an empty originals list is refused. With onlyWithUnit, both amounts
            // followed by 元 are replaced: 1234.56 ends in 元伍角陆分 and the whole 500 ends in 整.
            Assert.Contains("originals 不能为空", output);
            Assert.Contains("合同金额壹仟贰佰叁拾肆元伍角陆分，保证金伍佰元整。", output);
            Assert.Contains("签订于二〇二四年三月十五日。", output);
        }

        [Fact]
        public void Renumbering_CountsEachFormatGroupApart_AndLeavesOtherLinesAlone()
        {
            Assembly word = Assembly.LoadFrom(Path.Combine(AddInFolder, "Miravik.Word.dll"));
            Type optionsType = word.GetType("Miravik.Word.Component.SequenceRenumberingOptions", true);
            object options = Activator.CreateInstance(optionsType);
            // StartNumber 5 applies only to the arabic_dot lines, 9. and 1. becoming 5. and 6. The
            // chinese_comma and circle_numbers groups restart at 1, so 三、 and 七、 become 一、 and 二、,
            // and ② becomes ①.
            optionsType.GetProperty("StartNumber").SetValue(options, 5);
            optionsType.GetProperty("EnabledFormats").SetValue(options, new List<string> { "arabic_dot", "chinese_comma", "circle_numbers" });
            object result = word.GetType("Miravik.Word.Component.SequenceRenumberingEngine", true)
                .GetMethod("RenumberLines").Invoke(null, new object[] { new[] { "三、甲", "9. 乙", "②丙", "正文", "1. 丁", "七、戊" }, options });
            var lines = (List<string>)result.GetType().GetProperty("Lines").GetValue(result);

            // arabic numbers start at StartNumber, other groups at 1; a line without a number stays as it was
            Assert.Equal(new[] { "一、甲", "5. 乙", "①丙", "正文", "6. 丁", "二、戊" }, lines);
        }

        [Theory]
        [InlineData("1234.56", "壹仟贰佰叁拾肆点伍陆")]
        [InlineData("500", "伍佰")]
        [InlineData("100005", "壹拾万零伍")]
        public void NumbersInCapitals_SkipZeroRunsWithOne零_AndReadDecimalsDigitByDigit(string number, string expected)
        {
            // In 100005 the four zeros between 壹拾万 and 伍 become a single 零. A decimal part follows
            // 点 digit by digit, so .56 is 伍陆, with no 角 or 分.
            Assert.Equal(expected, RMBHelper.GetCnString(number));
        }
    }
}
