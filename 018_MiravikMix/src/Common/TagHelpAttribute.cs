/*
 * Declares a message-channel enum and a repeatable method attribute; neither has behaviour, they
 * only carry values for readers of the metadata.
 */
using System;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 网页消息通道。
    /// </summary>
    public enum WebChannel
    {
        Excel
    }

    /// <summary>
    /// 标注网页处理方法对应的页面动作（仅元数据）。
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class TagHelpAttribute : Attribute
    {
        public string PostAction { get; set; }
        public string ChinaName { get; set; }
        public WebChannel Channel { get; set; }
    }
}
