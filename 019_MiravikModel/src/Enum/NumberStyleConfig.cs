/*
 * Maps each NumberEnum style to the text placed before and after its number. Get switches on the
 * style and returns a new StyleSymbol, falling back to a "." suffix. The number text itself is not
 * produced here.
 */
namespace Miravik.Model.Enum
{
    /// <summary>
    /// 编号样式的左右符号（与 NumberGenerate.FormatNumberText 的格式一致）
    /// </summary>
    public static class NumberStyleConfig
    {
        /// <summary>
        /// An immutable pair set once in the constructor; null arguments are kept as null.
        /// </summary>
        public class StyleSymbol
        {
            public StyleSymbol(string prefix, string suffix)
            {
                Prefix = prefix;
                Suffix = suffix;
            }

            /// <summary>左侧符号</summary>
            public string Prefix { get; }
            /// <summary>右侧符号</summary>
            public string Suffix { get; }
        }

        /// <summary>
        /// Each call allocates a new StyleSymbol. Styles with no case of their own (Num, En, En1,
        /// En3, En4) and any undefined value such as (NumberEnum)0 fall to the default. For
        /// example, Get(NumberEnum.En) gives an empty prefix and a "." suffix.
        /// </summary>
        public static StyleSymbol Get(NumberEnum style)
        {
            switch (style)
            {
                case NumberEnum.Num1: return new StyleSymbol("(", ")");       // (1)
                case NumberEnum.Num2: return new StyleSymbol("", ")");        // 1)
                case NumberEnum.Num9: return new StyleSymbol("", "");         // ①
                case NumberEnum.Chinese: return new StyleSymbol("", "、");    // 一、
                case NumberEnum.Chinese1: return new StyleSymbol("（", "）"); // （一）
                case NumberEnum.Chinese2: return new StyleSymbol("", "、");   // 1、
                case NumberEnum.En2: return new StyleSymbol("", ")");         // a)
                // Like Num9, these two get no symbols at all, so the number text stands alone.
                case NumberEnum.阿拉伯数字:
                case NumberEnum.全角罗马数字:
                    return new StyleSymbol("", "");
                default: return new StyleSymbol("", ".");                     // 1. A. a. I. i.
            }
        }
    }
}
