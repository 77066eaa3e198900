namespace Miravik.SQLite.MetrologicalRule
{
    /// <summary>
    /// 静态计量规则数据模型
    /// </summary>
    [Table("MetrologicalRuleData")]
    public class MetrologicalRuleData
    {
        /// <summary>
        /// Key marks the row identity used by the helper's id-based lookups.
        /// </summary>
        [Key]
        public int Id { get; set; }
        /// <summary>
        /// 定额ID
        /// </summary>
        public string RuleId { get; set; }

        /// <summary>
        /// 关键字
        /// </summary>
        public string KeyId { get; set; }

        /// <summary>
        /// 父级ID
        /// </summary>
        public string ParentID { get; set; }

        /// <summary>
        /// 清单章节名称列 
        /// </summary>
        public string ListSubheadings { get; set; }

        /// <summary>
        /// 定额单位列表
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// 清单名称列表
        /// 比如[路灯]根据backId查询
        /// </summary>
        public string ListName { get; set; }

        /// <summary>
        /// 定额全称列表 
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// 计量规则清单列 
        /// </summary>
        public string MeasurementRule { get; set; }

        /// <summary>
        /// 计量规则列表 
        /// </summary>
        public string WorkContentList { get; set; }

        /// <summary>
        /// 项目特征值列表 
        /// </summary>
        public string Characteristic { get; set; }

        /// <summary>
        /// 工作内容列表 
        /// </summary>
        public string WorkContent { get; set; }
    }
}
