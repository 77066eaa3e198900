using System.Linq;
using Miravik.Mix.Common;
using Xunit;

namespace Miravik.Tests.Mix
{
    public class StandardPunctuationNormalizerTests
    {
        private static string Apply(string text, StandardPunctuationPlan plan)
        {
            char[] chars = text.ToCharArray();
            foreach (StandardTextEdit edit in plan.Edits)
            {
                Assert.Equal(1, edit.Length);
                chars[edit.Start] = edit.Replacement[0];
            }
            return new string(chars);
        }

        [Fact]
        public void ChineseSentence_GetsFullWidthPunctuation()
        {
            const string text = "项目名称(一期),面积3.5万;完成了吗?是的.";
            StandardPunctuationPlan plan = StandardPunctuationNormalizer.CreatePlan(text);
            Assert.True(plan.HasChanges);
            Assert.Equal("项目名称（一期），面积3.5万；完成了吗？是的。", Apply(text, plan));
        }

        [Fact]
        public void EnglishText_IsUnchanged()
        {
            StandardPunctuationPlan plan = StandardPunctuationNormalizer.CreatePlan("Hello, world (test). Version 3.5; ok? Yes!");
            Assert.False(plan.HasChanges);
        }

        [Fact]
        public void UnitExponent_GetsSuperscript()
        {
            StandardPunctuationPlan plan = StandardPunctuationNormalizer.CreatePlan("面积120m2，体积5cm3，编号item2");
            Assert.Empty(plan.Edits);
            Assert.Equal(new[] { 6, 13 }, plan.Superscripts.Select(s => s.Start).ToArray());
            Assert.All(plan.Superscripts, s => Assert.Equal(1, s.Length));

            var result = new StandardPunctuationResult { ReplacementCount = 2, SuperscriptCount = 1 };
            Assert.Contains("替换标点 2 处", result.ToSummaryText());
        }
    }
}
