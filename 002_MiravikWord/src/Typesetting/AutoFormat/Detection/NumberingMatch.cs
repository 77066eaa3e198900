/*
 * Holds the result of numbering recognition. It records whether numbering was found, its kind, its
 * literal text, its levels, its pattern id, the text that follows it, and its parsed number parts.
 * HeadingTextQualityFilter reads IsMatch and RestText, and sequence checks compare PatternId and
 * NumberParts.
 */
using Miravik.Word.Typesetting.AutoFormat.Common;

namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    /// <summary>
    /// 识别出的数字编号样式。
    /// </summary>
    public class NumberingMatch
    {
        public bool IsMatch { get; set; }

        public NumberingPatternKind Kind { get; set; }

        public string Literal { get; set; }

        /// <summary>
        /// 编号里可直接体现的层级。
        /// </summary>
        public int Level { get; set; }

        public int EffectiveHeadingLevel { get; set; }

        public string PatternId { get; set; }

        public string RestText { get; set; }

        /// <summary>
        /// 编号里各级数字，如「1.2.3」-> {1,2,3}，「一、」-> {1}。
        /// </summary>
        public int[] NumberParts { get; set; }

        /// <summary>
        /// 编号后的内容既可解读为项目编号内容也可解读为小标题时为 true。
        /// </summary>
        public bool HasAmbiguousContentPrefix { get; set; }
    }
}
