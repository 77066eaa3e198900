using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

namespace Miravik.Word.Component
{
    /// <summary>
    /// 百分比转换参数类
    /// </summary>
    public class PercentageConversionParams
    {
        /// <summary>
        /// 转换模式：number2percent 或 percent2number
        /// </summary>
        public string mode { get; set; }

        /// <summary>
        /// 转换位置：before 或 after
        /// </summary>
        public string position { get; set; }

        /// <summary>
        /// 前缀字符（仅当 position 为 before 时有效）
        /// </summary>
        public string prefix { get; set; }

        /// <summary>
        /// 后缀字符（仅当 position 为 after 时有效）
        /// </summary>
        public string suffix { get; set; }

        /// <summary>
        /// 小数位数
        /// </summary>
        public int decimalPlaces { get; set; }

        /// <summary>
        /// 是否除以100（true=除以100, false=乘以100）
        /// </summary>
        public bool divideBy100 { get; set; }

    }
}
