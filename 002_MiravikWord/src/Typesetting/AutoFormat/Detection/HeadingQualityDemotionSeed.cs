/*
 * Plain settable data record for one heading paragraph marked for demotion, holding its paragraph
 * index, its rule, pattern and reason identifiers, its heading role and an integer array of number
 * parts, with no behavior of its own.
 */
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    /// <summary>
    /// 标题质量过滤：记录应降级的标题段。
    /// </summary>
    public sealed class HeadingQualityDemotionSeed
    {
        public int ParagraphIndex { get; set; }

        /// <summary>规则 ID。</summary>
        public string RuleId { get; set; }

        /// <summary>原标题角色（FirstLevelHeading / SecondLevelHeading）。</summary>
        public ParagraphRole HeadingRole { get; set; }

        public string PatternId { get; set; }

        public int[] NumberParts { get; set; }

        public string ReasonCode { get; set; }
    }
}
