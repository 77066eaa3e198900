using System;
using System.Linq;
using MelraTec.Component;
using Xunit;

namespace Miravik.Tests.CostJobs
{
    public class MelraTecTests
    {
        [Fact]
        public void ChargeStandardFeeIsChargedBracketByBracket()
        {
            var data = ChargeStandardBuiltInData.CreateZjx2013();
            var item = data.Items.First(i => i.Code == "CONCEPT_ESTIMATE");
            var factor = data.Factors.First(f => f.Code == "ROAD");
            var brackets = data.Brackets.Where(b => b.ItemCode == item.Code).OrderBy(b => b.SortNo).ToList();

            var result = ChargeStandardRules.Calculate(data.Standard, item, factor, brackets, 10000000, "元", "万元", 3, 0.8);

            Assert.Equal(3, result.Steps.Count);
            Assert.Equal(2.35, result.BaseFeeWan, 6);
            Assert.Equal(1.88, result.AdjustedFeeWan, 6);
            Assert.Equal("1.504", result.DiscountedFeeText);
            Assert.Equal("500＜X≤2000", result.HitRangeText);
            Assert.Throws<InvalidOperationException>(() =>
                ChargeStandardRules.Calculate(data.Standard, item, factor, brackets, -1, "万元", "万元", 3, 1));
        }
    }
}
