/*
 * One pinned or visited specification record. TopState and Visits are strings, so a count in
 * Visits has to be parsed by the reader. FOTime defaults to DateTime.MinValue when never set.
 */
using System;

namespace Miravik.Model.Specification
{
    /// <summary>
    /// 规范置顶/访问记录
    /// </summary>
    public class ESTop
    {
        public int ESId { get; set; }
        public string ESName { get; set; }
        public string ESUrl { get; set; }
        public string WorksCategory { get; set; }
        public string TopState { get; set; }
        public string Visits { get; set; }
        public DateTime FOTime { get; set; }
    }
}
