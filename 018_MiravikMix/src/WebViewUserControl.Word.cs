using System.Threading.Tasks;

namespace Miravik.Mix
{
    public partial class WebViewUserControl
    {
        /// <summary>向页面推送一个事件 { type: eventName, payload: data }。</summary>
        public Task SendEventToPage(string eventName, object data)
        {
            return SendSafeMessage(eventName, data);
        }
    }
}
