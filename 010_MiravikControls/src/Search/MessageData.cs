using Miravik.Model;

namespace Miravik.Controls.Search
{
    /// <summary>
    /// Carries one message from the browser to the host; action selects the handling, and data may
    /// be null when a message has no payload.
    /// </summary>
    public class MessageData
    {
        /// <summary>
        /// 消息内容：Edge浏览器发来的原始消息
        /// </summary>
        public string msg { get; set; }
        /// <summary>
        /// 消息动作
        /// </summary>
        public string action { get; set; }
        /// <summary>
        /// 消息数据
        /// </summary>
        public TransportData data { get; set; }

    }

    /// <summary>
    /// Payload fields are independent; a missing FileID deserializes as zero.
    /// </summary>
    public class TransportData
    {
        /// <summary>
        /// 发给鹰眼浏览器的密文
        /// </summary>
        public string TransformedCode { get; set; }
        /// <summary>
        /// 目标系统生成的文件编号
        /// </summary>
        public int FileID { get; set; }
        /// <summary>
        /// 目标系统生成的电子表格名称
        /// </summary>
        public string DEZMName { get; set; }
    }
}
