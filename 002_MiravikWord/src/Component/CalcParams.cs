using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;
using Forms_WebBrowser = System.Windows.Forms.WebBrowser;
using Miravik.Word.Controls;

namespace Miravik.Word.Component
{
    /// <summary>
    /// 计算参数基类
    /// </summary>
    public class CalcParams
    {
        /// <summary>
        /// 运算符
        /// </summary>
        public string op { get; set; }

        /// <summary>
        /// 操作数
        /// </summary>
        public double operand { get; set; }

        /// <summary>
        /// 小数位数
        /// </summary>
        public int decimals { get; set; }

        /// <summary>
        /// 是否使用千分位
        /// </summary>
        public bool useThousands { get; set; }
    }

    /// <summary>
    /// 单元格计算参数
    /// </summary>
    public class CellCalcParams
    {
        /// <summary>
        /// 计算模式
        /// </summary>
        public string mode { get; set; }

        /// <summary>
        /// 运算符（operand模式使用）
        /// </summary>
        public string op { get; set; }

        /// <summary>
        /// 操作数（operand模式使用）
        /// </summary>
        public double operand { get; set; }

        /// <summary>
        /// 小数位数
        /// </summary>
        public int decimals { get; set; }

        /// <summary>
        /// 是否使用千分位
        /// </summary>
        public bool useThousands { get; set; }
    }

    /// <summary>
    /// 列计算参数
    /// </summary>
    public class ColumnCalcParams : CalcParams
    {
        /// <summary>
        /// 左操作数列索引
        /// </summary>
        public int colA { get; set; }

        /// <summary>
        /// 右操作数列索引
        /// </summary>
        public int colB { get; set; }

        /// <summary>
        /// 结果列索引
        /// </summary>
        public int colC { get; set; }
    }

    /// <summary>
    /// 统计计算参数
    /// </summary>
    public class StatCalcParams
    {
        /// <summary>
        /// 范围
        /// </summary>
        public string range { get; set; }

        /// <summary>
        /// 列索引
        /// </summary>
        public int? col { get; set; }

        /// <summary>
        /// 统计函数
        /// </summary>
        public string func { get; set; }

        /// <summary>
        /// 小数位数
        /// </summary>
        public int decimals { get; set; }

        /// <summary>
        /// 是否使用千分位
        /// </summary>
        public bool useThousands { get; set; }
    }
}
