using System.Collections.Generic;

namespace Miravik.Word.Component
{
    /// <summary>
    /// 文本分割设置
    /// </summary>
    public class SegmentTextSettings
    {
        /// <summary>
        /// 选择性分割格式
        /// </summary>
        public List<string> EnabledFormats { get; set; } = new List<string>();

        /// <summary>
        /// 跨段到一段时删除标点
        /// </summary>
        public bool RemovePunctuation { get; set; }
    }
}
