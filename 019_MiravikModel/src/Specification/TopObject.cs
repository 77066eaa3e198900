/*
 * Wraps the pinned-record response as a data list of ESTop records; data is null until set.
 */
using System.Collections.Generic;

namespace Miravik.Model.Specification
{
    /// <summary>
    /// 规范置顶接口返回
    /// </summary>
    public class TopObject
    {
        public List<ESTop> data { get; set; }
    }
}
