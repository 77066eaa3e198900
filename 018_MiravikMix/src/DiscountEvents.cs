using System;
using Miravik.Common;
using Miravik.Model;

namespace Miravik.Mix
{
    /// <summary>
    /// 优惠活动窗口（本地页面 Resources\html\DiscountEvents.html，带本机 MAC 作为领取标识）。调用方只在已登录时打开。
    /// </summary>
    public class DiscountEvents : WebViewForm
    {
        public DiscountEvents(string mac)
            : base(MiravikInfo.GetLocalUrl("Resources/html/DiscountEvents.html") + "?mac=" + Uri.EscapeDataString(mac ?? ""),
                  WindowSizeType.Standard, false, true, true)
        {
            Text = "优惠活动";
        }
    }
}
