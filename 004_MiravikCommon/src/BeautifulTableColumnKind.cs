/*
 * Lists the column kinds a table-formatting step can assign from header text or sampled values;
 * several members are close variants of one another (Text and String, Amount and AmountMoney, the
 * Quantity and Date forms), and Default is the zero value, so an unset field reads as Default.
 */
namespace Miravik.Common
{
    /// <summary>
    /// 表格美化时按表头或样本推断出的列类型
    /// </summary>
    public enum BeautifulTableColumnKind
    {
        Default,
        Unknown,
        /// <summary>不处理的列</summary>
        Ignore,
        /// <summary>序号列：居中</summary>
        SerialCenter,
        /// <summary>文本列：居中</summary>
        TextCenter,
        /// <summary>文本列：左对齐</summary>
        TextLeft,
        Text,
        String,
        /// <summary>金额列</summary>
        Amount,
        AmountMoney,
        /// <summary>数量列</summary>
        Quantity,
        QuantityNumeric,
        QuantityInferred,
        QuantityOrInteger,
        NumbersGeneric,
        NumbersWithThousands,
        Percentage,
        Date,
        DateYmd,
        DateSlash,
        Time,
        /// <summary>按样本推断为数值</summary>
        InferredNumeric,
        /// <summary>按样本推断为文本</summary>
        InferredText,
        DataTextFallback
    }
}
