/*
 * Generic JSON reply whose two members serialize as success and message. The type parameters
 * choose their types, and the constructor fills both.
 */
using Newtonsoft.Json;

namespace Miravik.Mix.Controls
{
    /// <summary>
    /// 发回页面的回复：{ success, message }（Word 表格工具的无界面调用用它回报结果）。
    /// </summary>
    public class h<T1, T2>
    {
        [JsonProperty("success")]
        public T1 Success { get; set; }

        [JsonProperty("message")]
        public T2 Message { get; set; }

        public h(T1 success, T2 message)
        {
            Success = success;
            Message = message;
        }
    }
}
