using System.Collections.Generic;

namespace Miravik.Model.Api
{
    /// <summary>
    /// 智慧算量模型分类：Fl1…，Fl7 为自定义模型。
    /// </summary>
    public class MiravikClass
    {
        /// <summary>分类键，如 Fl1</summary>
        public string key { get; set; }

        /// <summary>分类名称</summary>
        public string name { get; set; }

        /// <summary>别名，与 key 相同</summary>
        public string tag { get; set; }

        /// <summary>分类下的模型</summary>
        public List<CalcQuantityModel> Models { get; set; }
    }
}
