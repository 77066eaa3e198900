/*
 * Lists the numbering styles, each with a Description holding sample text for display. Values
 * start at 1, so default(NumberEnum), which is 0, names no style.
 */
using System.ComponentModel;

namespace Miravik.Model.Enum
{
    /// <summary>
    /// 编号样式（NumberGenerate.FormatNumberText 与编号面板的样式列表）
    /// </summary>
    public enum NumberEnum
    {
        [Description("1. 2. 3.")]
        Num = 1,
        [Description("(1) (2) (3)")]
        Num1 = 2,
        [Description("1) 2) 3)")]
        Num2 = 3,
        [Description("一、二、三、")]
        Chinese = 4,
        [Description("（一）（二）（三）")]
        Chinese1 = 5,
        [Description("1、2、3、")]
        Chinese2 = 6,
        [Description("①②③")]
        Num9 = 7,
        [Description("A. B. C.")]
        En = 8,
        [Description("a. b. c.")]
        En1 = 9,
        [Description("a) b) c)")]
        En2 = 10,
        [Description("I. II. III.")]
        En3 = 11,
        [Description("i. ii. iii.")]
        En4 = 12,
        /// <summary>
        /// For the last two members the Description is only a label, not a sample;
        /// NumberStyleConfig gives both of them no symbols.
        /// </summary>
        [Description("阿拉伯数字")]
        阿拉伯数字 = 13,
        [Description("全角罗马数字")]
        全角罗马数字 = 14
    }
}
