namespace Miravik.Model.Api
{
    /// <summary>
    /// 网页（WebView2）发给宿主的一条消息：{ msg, action, data }，data 为字符串。
    /// </summary>
    public class MessageData
    {
        /// <summary>消息内容</summary>
        public string msg { get; set; }

        /// <summary>消息动作</summary>
        public string action { get; set; }

        /// <summary>消息数据</summary>
        public string data { get; set; }
    }
}
