using System.Collections.Generic;

namespace Miravik.Model.Api
{
    /// <summary>
    /// 智慧算量模型：名称、计算公式、参数与预览（图片、三维文件）。
    /// </summary>
    public class CalcQuantityModel
    {
        /// <summary>模型键，如 model1（分类内唯一）</summary>
        public string key { get; set; }

        /// <summary>别名，与 key 相同</summary>
        public string tag { get; set; }

        /// <summary>模型名称</summary>
        public string name { get; set; }

        /// <summary>计算公式</summary>
        public string formula { get; set; }

        /// <summary>第一张示意图</summary>
        public string image { get; set; }

        /// <summary>填表内容</summary>
        public string fill { get; set; }

        /// <summary>参数</summary>
        public List<ModelParams> Args { get; set; }

        /// <summary>预览（图片、glb/obj）</summary>
        public List<ModelPreviewAsset> previews { get; set; }
    }
}
