namespace Miravik.Model.Api
{
    /// <summary>
    /// 智慧算量模型参数：名称 | 说明 | 默认参数值 | 默认单元格。
    /// </summary>
    public class ModelParams
    {
        /// <summary>名称</summary>
        public string name { get; set; }

        /// <summary>别名（原始键，如 Parameter1）</summary>
        public string tag { get; set; }

        /// <summary>说明</summary>
        public string desc { get; set; }

        /// <summary>参数值</summary>
        public string value { get; set; }

        /// <summary>单元格（地址或公式）</summary>
        public string cell { get; set; }

        /// <summary>参数公式</summary>
        public string formula { get; set; }
    }
}
