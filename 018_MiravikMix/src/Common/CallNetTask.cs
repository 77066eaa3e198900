using Newtonsoft.Json;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 发回页面的回复：{ success, data, message }。
    /// </summary>
    public class CallNetTask
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("data")]
        public object Data { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        public CallNetTask(bool success, object data, string message = "")
        {
            Success = success;
            Data = data;
            Message = message;
        }
    }
}
