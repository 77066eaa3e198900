using Miravik.Common;
using Miravik.License;
using System;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 功能区点击的功能归因：把控件 id 与标记（"分组*名称"）交给 Miravik.License.FeatureContext。
    /// </summary>
    public static partial class FeatureInteraction
    {
        /// <summary>
        /// 生成功能上下文；名称取标记中 * 之后的部分（无标记时用控件 id）。
        /// 控件 id 或产品无效时返回 null，不抛出（调用方在 try 之外调用）。
        /// </summary>
        public static FeatureContext Capture(string controlId, string tag, string product)
        {
            try
            {
                string name = string.IsNullOrEmpty(tag) ? controlId : tag.Substring(tag.IndexOf('*') + 1);
                return FeatureContext.Capture(product, controlId, string.IsNullOrEmpty(name) ? controlId : name);
            }
            catch (Exception ex)
            {
                LogHelper.Warn("[FeatureInteraction] 无法记录功能 " + controlId + ": " + ex.Message);
                return null;
            }
        }
    }
}
