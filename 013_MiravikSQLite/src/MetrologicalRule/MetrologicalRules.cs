using System;

namespace Miravik.SQLite.MetrologicalRule
{
    /// <summary>
    /// 静态计量规则数据模型（动态执行规则基类对应的数据）
    /// </summary>
    [Table("MetrologicalRules")]
    public class MetrologicalRules
    {
        /// <summary>
        /// Key marks the identity column; RuleId is a separate value and need not be unique.
        /// </summary>
        [Key]
        public int Id { get; set; }
        /// <summary>
        /// 定额ID
        /// </summary>
        public int RuleId { get; set; }
        /// <summary>
        /// 规则名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime EndEditTime { get; set; }
        /// <summary>
        /// 规则类型
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// 是否已经更新
        /// </summary>
        public bool IsDataUpdated { get; set; }
        /// <summary>
        /// 是否纪律
        /// </summary>
        public bool IsRecord { get; set; }
        /// <summary>
        /// 纪律时间
        /// </summary>
        public DateTime RecordTime { get; set; }
        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 文件密码
        /// </summary>
        public string FilePwd { get; set; }
    }
}
