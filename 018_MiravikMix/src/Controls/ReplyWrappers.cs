/*
 * Defines three generic reply shapes that Json.NET serializes under the lower-case names success,
 * message and data. The type parameters choose the success and message types, and in eg the data
 * type too.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miravik.Mix.Controls
{
    /// <summary>
    /// 发回页面的回复：{ success, message, data }。
    /// </summary>
    public class Response<T1, T2>
    {
        [JsonProperty("success")]
        public T1 Success { get; set; }

        [JsonProperty("message")]
        public T2 Message { get; set; }

        [JsonProperty("data")]
        public JToken Data { get; set; }

        /// <summary>
        /// Data is optional. Left null, it is still written as data: null under Json.NET's default
        /// settings.
        /// </summary>
        public Response(T1 success, T2 message, JToken data = null)
        {
            Success = success;
            Message = message;
            Data = data;
        }
    }

    /// <summary>
    /// 发回页面的回复：{ success, message }。
    /// </summary>
    public class z<T1, T2>
    {
        [JsonProperty("success")]
        public T1 Success { get; set; }

        [JsonProperty("message")]
        public T2 Message { get; set; }

        public z(T1 success, T2 message)
        {
            Success = success;
            Message = message;
        }
    }

    /// <summary>
    /// 发回页面的回复：{ success, data, message }。
    /// </summary>
    public class eg<T1, T2, T3>
    {
        [JsonProperty("success")]
        public T1 Success { get; set; }

        [JsonProperty("data")]
        public T2 Data { get; set; }

        [JsonProperty("message")]
        public T3 Message { get; set; }

        /// <summary>
        /// The argument order is success, data, message, unlike Response, where data comes last.
        /// </summary>
        public eg(T1 success, T2 data, T3 message)
        {
            Success = success;
            Data = data;
            Message = message;
        }
    }
}
