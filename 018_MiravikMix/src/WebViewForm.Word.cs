/*
 * Adds two alias members that forward to SendSafeMessage and SafeExecuteScriptAsync; this
 * SendMessage overload differs from the imported Win32 SendMessage by its parameter types.
 */
using System.Threading.Tasks;

namespace Miravik.Mix
{
    public partial class WebViewForm
    {
        /// <summary>向页面发送消息 { type, payload }（同 SendSafeMessage）。</summary>
        public Task SendMessage(string type, object payload)
        {
            return SendSafeMessage(type, payload);
        }

        /// <summary>在页面中执行脚本；页面未就绪或窗口已关闭时结果为 null。</summary>
        public Task<string> ExecuteScriptAsync(string script)
        {
            return SafeExecuteScriptAsync(script);
        }
    }
}
